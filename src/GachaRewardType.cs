/// <summary>
/// Kinds of reward a gacha draw can grant, from operators to inventory items.
/// </summary>
public enum GachaRewardType
{
    Operator,
    OperatorSkin,
    Weapon,
    WeaponSkin,
    InventoryItem
}

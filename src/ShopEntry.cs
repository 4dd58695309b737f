using UnityEngine;

/// <summary>
/// One line of the shop catalogue, edited in the TacticalShopUI inspector lists. Compared by
/// reference, so the same entry can key the shop's quantity table.
/// </summary>
[System.Serializable]
public class ShopEntry
{
    public ItemData itemData;
    [Tooltip("Manual price; used only when overrideAutoPrice is on.")]
    public int price;
    [Tooltip("Tick to charge price instead of the price computed from the item stats.")]
    public bool overrideAutoPrice;
}

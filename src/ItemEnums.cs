/*
 * Item kinds, and equipment slots with None as the first and default value.
 */
using UnityEngine;

public enum ItemType
{
    Weapon,
    Magazine,
    AmmoBox,
    Attachment,
    Misc,
    Medkit,
    Armor,
    Explosive,
    Food,
    Drink,
    Other
}

public enum EquipSlot
{
    None,
    Primary,
    Secondary,
    Helmet,
    Vest,
    Tactical
}

using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One item instance held by a player: in the backpack grid, in an equipment slot, mounted on a
/// weapon or shown from a container. ItemData is the shared asset; everything that changes
/// during play (rounds, inspection, skin, mounted parts) lives here.
/// Not serializable on purpose: Unity leaves the InventoryItem fields of TacticalInventoryUI null,
/// which is what every "slot is empty" check there expects.
/// </summary>
public class InventoryItem
{
    public ItemData data;

    /// <summary>
    /// Top-left cell in the grid that holds the item. -1,-1 means the item is not placed in a grid
    /// (equipped, mounted on a weapon, or a temporary copy).
    /// </summary>
    public int gridX;
    public int gridY;

    /// <summary>
    /// Rounds for magazines, ammo boxes and weapons without a magazine; charges for medkits and
    /// provisions; durability for armor; count for tactical gear.
    /// </summary>
    public int currentAmmo;

    /// <summary>
    /// False until the player has checked the item; the UI hides the exact count until then.
    /// </summary>
    public bool isInspected;

    /// <summary>
    /// The magazine inserted in a magazine-fed weapon, or null when the weapon is empty.
    /// </summary>
    public InventoryItem attachedMagazine;

    /// <summary>
    /// The ammo box type the rounds inside came from. Null means standard rounds (the item's
    /// ammoBoxTemplate).
    /// </summary>
    public ItemData loadedAmmoData;

    public string skinId;

    /// <summary>
    /// Mounted attachments by the weapon's slot index (WeaponData.availableSlots).
    /// </summary>
    public Dictionary<int, InventoryItem> attachments = new Dictionary<int, InventoryItem>();

    /// <summary>
    /// Index into the looted container's item list for items shown from a container; -1 means
    /// the item is not a container item.
    /// </summary>
    public int containerSlotIndex = -1;

    /// <summary>
    /// Index into WeaponData.allowedFireModes.
    /// </summary>
    public int currentFireModeIndex = 0;

    /// <summary>
    /// A magazine-fed weapon comes with its default magazine inserted and full. Callers that know
    /// better (an empty weapon from the shop, a weapon dropped with a partly spent magazine, a
    /// loadout magazine) replace or empty it right after construction.
    /// </summary>
    public InventoryItem(ItemData data, int gridX, int gridY, int currentAmmo = 0, string skinId = "weapon_default")
    {
        this.data = data;
        this.gridX = gridX;
        this.gridY = gridY;
        this.currentAmmo = currentAmmo;
        this.skinId = skinId ?? "";

        if (data is WeaponData wd && !wd.noMagazineRequired && wd.defaultMagazine != null)
        {
            attachedMagazine = new InventoryItem(wd.defaultMagazine, -1, -1, wd.defaultMagazine.maxCapacity, "");
        }
    }
}

/*
 * Inventory state for the backpack grid, hotbar, container looting, queued actions and drop
 * targets, plus two helpers. GetMagFor scans backpackItems for magazines that match the active
 * weapon by caliber or ammo category. It returns the best loaded one, and returns the largest
 * empty one only when the active weapon has no magazine attached. GetPriority maps an item to a
 * sort rank from 1 to 8.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

public partial class TacticalInventoryUI : NetworkBehaviour
{

    /// <summary>Returns a matching magazine for the player's active weapon or given caliber.</summary>
    public InventoryItem GetMagFor(AmmoCaliber c)
    {
        // A null or empty backpack gives null before the active weapon is even looked up.
        if (backpackItems == null || backpackItems.Count == 0) return null;

        InventoryItem activeWeapon = _combat != null ? _combat.GetActiveWeapon() : null;
        AmmoCategory weapCat = AmmoCategory.None;
        // A caliber passed in wins over the weapon's own; the weapon's caliber is used only when c
        // is None.
        AmmoCaliber weapCali = c;

        if (activeWeapon != null && activeWeapon.data is WeaponData wd)
        {
            weapCat = wd.GetEffectiveAmmoCategory();
            if (weapCali == AmmoCaliber.None) weapCali = wd.caliber;
        }

        var candidates = new List<InventoryItem>();
        foreach (var it in backpackItems)
        {
            if (it == null || it.data == null || it.data.type != ItemType.Magazine) continue;
            bool isCompatible = false;
            // Caliber equality decides when both sides know a caliber; a magazine with no caliber
            // falls through to matching the weapon's ammo category instead.
            if (weapCali != AmmoCaliber.None && it.data.caliber != AmmoCaliber.None)
            {
                isCompatible = (it.data.caliber == weapCali);
            }
            else if (weapCat != AmmoCategory.None)
            {
                isCompatible = (it.data.GetEffectiveAmmoCategory() == weapCat);
            }
            else if (c != AmmoCaliber.None)
            {
                isCompatible = (it.data.caliber == c);
            }

            if (isCompatible) candidates.Add(it);
        }

        if (candidates.Count == 0) return null;

        // 1. Prioritize the fullest magazine (has rounds > 0)
        var nonEmpty = candidates.FindAll(m => m.currentAmmo > 0);
        // Loaded magazines sort by most rounds, then larger capacity, then full before partly
        // filled, then shorter reload time. For example, two mags holding 20 rounds with
        // capacities 30 and 20 pick the 30-round mag.
        if (nonEmpty.Count > 0)
        {
            nonEmpty.Sort((a, b) =>
            {
                if (a.currentAmmo != b.currentAmmo)
                    return b.currentAmmo.CompareTo(a.currentAmmo);

                // Capacity comes from MagazineData when present, else from the item's own positive
                // maxCapacity, else defaults to 30.
                int capA = (a.data is MagazineData m1) ? m1.maxCapacity : (a.data.maxCapacity > 0 ? a.data.maxCapacity : 30);
                int capB = (b.data is MagazineData m2) ? m2.maxCapacity : (b.data.maxCapacity > 0 ? b.data.maxCapacity : 30);
                if (capA != capB)
                    return capB.CompareTo(capA);

                bool isFullA = a.currentAmmo >= capA;
                bool isFullB = b.currentAmmo >= capB;
                if (isFullA != isFullB)
                    return isFullB.CompareTo(isFullA);

                // Items that are not MagazineData count as reloading in 2.0 seconds for the
                // tie-break.
                float reloadA = (a.data is MagazineData m3) ? m3.reloadTime : 2.0f;
                float reloadB = (b.data is MagazineData m4) ? m4.reloadTime : 2.0f;
                return reloadA.CompareTo(reloadB);
            });
            return nonEmpty[0];
        }

        // 2. If weapon is empty, prioritize the highest capacity empty mag
        if (activeWeapon != null && activeWeapon.attachedMagazine == null)
        {
            candidates.Sort((a, b) =>
            {
                int capA = (a.data is MagazineData m1) ? m1.maxCapacity : (a.data.maxCapacity > 0 ? a.data.maxCapacity : 30);
                int capB = (b.data is MagazineData m2) ? m2.maxCapacity : (b.data.maxCapacity > 0 ? b.data.maxCapacity : 30);
                return capB.CompareTo(capA);
            });
            return candidates[0];
        }

        // Reached when no candidate has rounds and there is either no active weapon or it already
        // holds a magazine.
        return null;
    }

    [Header("Настройки сетки")]
    public int backpackCols   = 10;
    public int backpackRows   = 5;
    public int cellSize     = 94;
    public List<ItemData> debugItems = new();

    [Header("База данных")]
    public List<ItemData> allGameItems = new();

    // ── Inventory state ───────────────────────────────────────────────────────
    public List<InventoryItem> backpackItems = new();
    /// <summary>
    /// Five hotbar slots; an empty slot is a null entry.
    /// </summary>
    public InventoryItem[] quickHotbars = new InventoryItem[5];

    // ── Container / Crate Looting state ───────────────────────────────────────
    private string _lootingContainerName = "";
    private System.Collections.Generic.List<TacticalInventoryUI.ContainerSlotItem> _containerItems = new System.Collections.Generic.List<TacticalInventoryUI.ContainerSlotItem>();
    private Vector2 _lootingScrollPos = Vector2.zero;

    /// <summary>
    /// One serialized entry of a looted container: the item data, its stack amount, rounds in a
    /// magazine, and attachment and skin strings.
    /// </summary>
    [System.Serializable] public class ContainerSlotItem { 
        public ItemData data; 
        public string itemName; 
        public int amount; 
        public int magAmmo; 
        public string attachments;
        public string skinId;
    }

    [Header("Container Grid Looting")]
    public int containerCols = 10;
    /// <summary>
    /// Crates and corpse packs share the column count but use different row counts.
    /// </summary>
    public int crateRows = 8;
    public int corpsePackRows = 5;
    public List<InventoryItem> _containerGridItems = new List<InventoryItem>();

    // ── Queued inventory actions ──────────────────────────────────────────────
    private enum ActionType { None, Inspect, UnloadWeapon, EmptyMag, LoadMag, InsertMag, UseMedkit, EquipArmor, UnequipArmor }
    private struct QueuedAction {
        public ActionType type;
        public InventoryItem target;
        public InventoryItem source;
        public int dropX;
        public int dropY;
    }

    /// <summary>
    /// -1 means no container item is being dragged.
    /// </summary>
    public int _draggedContainerIndex = -1;

    // ── Armor Swap state ──────────────────────────────────────────────────────
    private int _armorSwapX = -1, _armorSwapY = -1;   // snapshot of the incoming item's grid position
    private string _notification = "";

    // ── Drop Confirmation state ───────────────────────────────────────────────
    private int _targetDropX = -1;
    private int _targetDropY = -1;

    [Tooltip("Дистанция взаимодействия и подбора предметов")]
    public float interactDistance = 2.2f;

    private string _hoveredBtnId = "";
    /// <summary>
    /// Caches one texture per color so repeated lookups of the same color reuse it.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new();

    // ─────────────────────────────────────────────────────────────────────────
    // Item type sorting rank helper
    // ─────────────────────────────────────────────────────────────────────────
    internal static int GetPriority(ItemType type, ItemData data)
    {
        // Checks run in order and the first match wins. An item whose equipSlot is Helmet or Vest
        // ranks 2 even if its type is Magazine, and a Food item in the Tactical slot ranks 6, not
        // 7. data is read for every type except Weapon, so it must be non-null there.
        if (type == ItemType.Weapon) return 1;
        if (type == ItemType.Armor || data.equipSlot == EquipSlot.Helmet || data.equipSlot == EquipSlot.Vest) return 2;
        if (type == ItemType.Magazine) return 3;
        if (type == ItemType.AmmoBox) return 4;
        if (type == ItemType.Medkit) return 5;
        if (type == ItemType.Food || type == ItemType.Drink) return 6;
        if (type == ItemType.Explosive || data.equipSlot == EquipSlot.Tactical || data is ExplosiveData) return 7;
        return 8;
    }
}

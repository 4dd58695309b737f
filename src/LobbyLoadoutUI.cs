/*
 * Runs a pre-mission loadout shop drawn with Unity's immediate-mode GUI. It gathers items from a
 * shop component and from loaded assets, sorts them into catalog groups for the selected tab and
 * sub-filter, and lets the player add chosen quantities to the static SavedLoadout list. Prices
 * come from a static cache filled while the catalog is built, or are computed from item stats on a
 * miss, and are then halved for the loadout. Static helpers total the cost and the backpack cell
 * usage, so other code can check funds and space without an instance. DrawLoadoutModal must run
 * inside OnGUI; it builds styles lazily, scales everything to a 760-unit-high virtual screen, and
 * toggles IsLoadoutConfirmed, which adding or removing entries clears again.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

/// <summary>
/// Awake replaces Instance with the newest component and adds its own AudioSource to the
/// GameObject, so each instance plays its UI sounds through a separate source.
/// </summary>
public class LobbyLoadoutUI : MonoBehaviour
{
    public static LobbyLoadoutUI Instance { get; private set; }
    /// <summary>
    /// Only the close button in DrawLoadoutModal writes this, setting it to false; opening the
    /// modal happens elsewhere.
    /// </summary>
    public static bool IsOpen = false;

    /// <summary>
    /// Static, so the chosen loadout is shared by every instance and stays after this component is
    /// destroyed. AddItemToLoadout merges by ItemData reference, so each item normally has one
    /// entry.
    /// </summary>
    public static List<LoadoutItemEntry> SavedLoadout = new List<LoadoutItemEntry>();
    /// <summary>
    /// Set only by the confirm button, and only when funds and backpack space both pass.
    /// AddItemToLoadout and RemoveItemFromLoadout clear it, so any edit needs a new confirmation.
    /// </summary>
    public static bool IsLoadoutConfirmed = false;
    /// <summary>
    /// The inclusive cell limit for HasEnoughBackpackSpace. GetLoadoutPrice also returns this value
    /// (50) when the item is null.
    /// </summary>
    public const int MAX_BACKPACK_CELLS = 50;

    /// <summary>
    /// Index into _tabNames. GetFilterConfig and GetCategorizedGroupsForTab branch on the literal
    /// values 0 to 6, so the array order below and those branches must stay in step.
    /// </summary>
    private int _currentTab = 0;
    private readonly string[] _tabNames = { "WEAPONS", "AMMO", "MAGAZINES", "ARMOR", "TACTICAL", "MEDS & PROVISIONS", "ATTACHMENTS" };
    /// <summary>
    /// Selected sub-filter slot, 0 to 3. Its meaning depends on the tab (price sort, top stats,
    /// capacity, or a subgroup), and it resets to 0 on every tab switch.
    /// </summary>
    private int _currentFilterIndex = 0;

    private Vector2 _catalogScroll = Vector2.zero;
    private Vector2 _cartScroll = Vector2.zero;
    /// <summary>
    /// Holds group keys. DrawLoadoutModal draws a group's card grid only when its key is in this
    /// set, so every group first shows just its banner. The set is cleared on tab change and on
    /// close.
    /// </summary>
    private HashSet<string> _collapsedGroups = new HashSet<string>();

    /// <summary>
    /// Quantity chosen on each catalog card, keyed by ItemData reference. It persists across
    /// frames, tabs and filters, so a card keeps its picked amount.
    /// </summary>
    private Dictionary<ItemData, int> _selectedQuantities = new Dictionary<ItemData, int>();
    /// <summary>
    /// Static price cache shared by all instances and never pruned. GetAllItemsFromShop overwrites
    /// entries with shop-entry prices on every rebuild, and GetShopExactPrice fills missing entries
    /// with the stat formula.
    /// </summary>
    private static Dictionary<ItemData, int> _shopCachedPrices = new Dictionary<ItemData, int>();

    // ==========================================
    // AUDIO
    // ==========================================
    private AudioSource _audioSource;
    /// <summary>
    /// Optional clips. When a clip is missing, DrawBtn and PlayAudio fall back to the matching
    /// NetworkMenu sound if a NetworkMenu instance exists.
    /// </summary>
    public AudioClip hoverSound;
    public AudioClip clickSound;
    public AudioClip buySound;

    /// <summary>
    /// Keyed by exact Color, so MakeTex hands out one shared texture per color whatever size is
    /// asked for.
    /// </summary>
    private Dictionary<Color, Texture2D> _texCache = new Dictionary<Color, Texture2D>();
    /// <summary>
    /// Id of the button the mouse is over, so the hover sound plays once when the pointer enters a
    /// button and not on every repaint.
    /// </summary>
    private string _hoveredBtnId = "";

    private void Awake()
    {
        Instance = this;

        // Guards against the static list having been set to null by other code before this
        // instance wakes.
        if (SavedLoadout == null) SavedLoadout = new List<LoadoutItemEntry>();

        _audioSource = gameObject.AddComponent<AudioSource>();
        // spatialBlend 0 makes the source fully 2D, so UI sounds keep the same loudness wherever
        // the camera is.
        _audioSource.spatialBlend = 0f;
        _audioSource.playOnAwake = false;
    }

    /// <summary>
    /// Plays a one-shot at a volume built from the profile setting, the clip's normaliser gain
    /// capped at 1, and a 0.35 factor for hover sounds. For example, a hover clip with uiHoverVol
    /// 0.5 and gain 0.6 plays at 0.5 × 0.6 × 0.35 = 0.105; a click with uiVol 0.8 and gain 1.4
    /// plays at 0.8 × 1 = 0.8.
    /// </summary>
    private void PlayAudio(AudioClip clip)
    {
        // A null clip becomes the menu click sound, so callers can pass clickSound without
        // checking whether it was assigned.
        if (clip == null && NetworkMenu.Instance != null)
        {
            clip = NetworkMenu.Instance.menuClickSound;
        }

        if (clip != null && _audioSource != null)
        {
            // Hover is detected by reference equality with either hover clip, which picks
            // uiHoverVol and the 0.35 attenuation.
            bool isHover = (clip == hoverSound) || (NetworkMenu.Instance != null && clip == NetworkMenu.Instance.menuHoverSound);
            float volume = 1.0f;
            if (EconomyManager.Profile != null)
                volume = isHover ? EconomyManager.Profile.uiHoverVol : EconomyManager.Profile.uiVol;

            float gain = AudioNormalizer.GetGain(clip);
            // Random pitch within ±3% on each play. Pitch is a property of the shared source, so
            // it applies to this clip.
            _audioSource.pitch = Random.Range(0.97f, 1.03f);
            // Mathf.Min caps the gain at 1, so the normaliser can only lower a clip, never boost
            // it above the volume setting.
            _audioSource.PlayOneShot(clip, Mathf.Clamp01(volume) * Mathf.Min(gain, 1.0f) * (isHover ? 0.35f : 1.0f));
        }
    }

    /// <summary>
    /// Height of the virtual GUI space. DrawLoadoutModal scales by Screen.height / 760, so a
    /// 1920×1080 screen gives scale ≈ 1.421 and a virtual width of about 1351 units.
    /// </summary>
    private const float REFERENCE_HEIGHT = 760f;

    private GUIStyle _darkenStyle;
    private GUIStyle _laptopCase;
    private GUIStyle _windowStyle;
    private GUIStyle _panelBgStyle;
    private GUIStyle _cardStyle;
    private GUIStyle _cardHeaderStyle;
    private GUIStyle _cardRecStyle;
    private GUIStyle _titleStyle;
    private GUIStyle _subtitleStyle;
    private GUIStyle _textStyle;
    private GUIStyle _descStyle;
    private GUIStyle _priceBadgeStyle;
    private GUIStyle _centerTextStyle;
    private GUIStyle _itemTitleStyle;
    private GUIStyle _btnPrimaryStyle;
    private GUIStyle _btnSecondaryStyle;
    private GUIStyle _backBtnStyle;
    private GUIStyle _tabStyle;
    private GUIStyle _activeTabStyle;
    private GUIStyle _filterBtnStyle;
    private GUIStyle _activeFilterBtnStyle;
    private GUIStyle _disabledFilterBtnStyle;
    private GUIStyle _quantityBtnStyle;
    private GUIStyle _categoryBannerStyle;
    private GUIStyle _categoryBannerActiveStyle;
    private GUIStyle _cartHeaderStyle;
    private GUIStyle _cartSlotStyle;
    private GUIStyle _alertRedStyle;

    /// <summary>
    /// Set at the end of InitStyles. The guard there also checks that the window texture still
    /// exists, so styles are rebuilt if it has been destroyed.
    /// </summary>
    private bool _stylesInit = false;

    // ==========================================
    // REFERENCE SHOP LINK & COST FORMULAS
    // ==========================================
    private TacticalShopUI GetShopSource()
    {
        // Looks for a source in three steps: an active TacticalShopUI in the scene, then the one
        // on the network player prefab, then any loaded instance including inactive objects and
        // assets. The first match wins.
        TacticalShopUI ts = FindFirstObjectByType<TacticalShopUI>();
        if (ts != null) return ts;

        if (NetworkManager.Singleton != null && NetworkManager.Singleton.NetworkConfig != null)
        {
            GameObject prefab = NetworkManager.Singleton.NetworkConfig.PlayerPrefab;
            if (prefab != null)
            {
                ts = prefab.GetComponent<TacticalShopUI>();
                if (ts != null) return ts;
            }
        }

        // FindObjectsOfTypeAll also returns inactive objects and prefab assets. The array's order
        // is not controlled here, so which one is picked is arbitrary when several exist.
        TacticalShopUI[] all = Resources.FindObjectsOfTypeAll<TacticalShopUI>();
        if (all != null && all.Length > 0) return all[0];

        return null;
    }

    /// <summary>
    /// Loadout price is half the shop price, rounded to the nearest integer with at least 1.
    /// Mathf.RoundToInt sends halves to the even integer, so 15 → 7.5 → 8, 25 → 12.5 → 12, and 1 →
    /// 0.5 → 0 → raised to 1.
    /// </summary>
    public static int GetLoadoutPrice(ItemData item)
    {
        if (item == null) return MAX_BACKPACK_CELLS;

        // Read the EXACT marketplace price set in the Operator Preparation station (perfect sync)
        int basePrice = GetShopExactPrice(item);

        // Flat 50% reduction discount for pre-patrol operation prep
        return Mathf.Max(1, Mathf.RoundToInt(basePrice * 0.5f));
    }

    public static int GetShopExactPrice(ItemData item)
    {
        if (item == null) return 100;

        // 1. Check cached entry price if we loaded it directly from the shop lists
        if (_shopCachedPrices.TryGetValue(item, out int cached))
        {
            // A cache hit returns whatever was stored last, which is the shop entry's price if
            // GetAllItemsFromShop has already seen the item.
            return cached;
        }

        // 2. Fallback: compute the price from the item stats and cache it
        int computed = CalculateShopBasePriceStatic(item);
        // Stores the formula result so repeated calls during sorting and drawing don't recompute
        // it. A later catalog rebuild overwrites it with the shop entry's price.
        _shopCachedPrices[item] = computed;
        return computed;
    }

    /// <summary>
    /// Prices an item by its concrete type, checking in this order: ammo type, weapon, magazine,
    /// medkit, armor, explosive, attachment type, then the generic rule. The result is rounded and
    /// held at 15 or more. Because the ammo test comes first, an AmmoBox-typed item is never priced
    /// by a later branch.
    /// </summary>
    private static int CalculateShopBasePriceStatic(ItemData data)
    {
        if (data == null) return 100;

        float basePrice = 100f;
        if (data.type == ItemType.AmmoBox)
        {
            // Uses the caliber's enum index, (index + 1) × 1.2 + 2. Because of the final floor of
            // 15, any index below 11 prices at 15; index 11 gives 16.4 → 16.
            float tierMult = ((int)data.caliber + 1) * 1.2f;
            basePrice = 2f + tierMult;
        }
        else if (data is WeaponData wd)
        {
            // fireRate is treated as seconds per shot, floored at 0.01. Example: fireRate 0.1,
            // damage 30, tier index 1, penetration 0.5, range 50 gives 600 rpm, 30 × 10 = 300
            // damage per second, 500 + 1350 + 75 + 600 = 2525.
            float rpm = 60f / Mathf.Max(0.01f, wd.fireRate);
            float dpm = wd.damage * (rpm / 60f);
            float tierValue = ((int)wd.weaponTier + 1) * 250f;
            float penValue = wd.armorPenetration * 150f;
            float rangeValue = wd.range * 12f;
            basePrice = tierValue + (dpm * 4.5f) + penValue + rangeValue;
        }
        else if (data is MagazineData md)
        {
            // Capacity × 15, plus 150 when reload is under 1.5 s and 50 otherwise; a 30-round
            // magazine reloading in 1.2 s costs 450 + 150 = 600.
            basePrice = (md.maxCapacity * 15f) + (md.reloadTime < 1.5f ? 150f : 50f);
        }
        else if (data is MedkitData mk)
        {
            // Sums capacity × 1.5 and the per-second heal, armor repair, hunger and water rates
            // weighted 10, 12, 8 and 8. Example: capacity 100 and 20 HP/s gives 150 + 200 = 350.
            float healVal = mk.healthPerSecond * 10f;
            float repairVal = mk.armorRepairPerSecond * 12f;
            basePrice = (mk.maxCapacity * 1.5f) + healVal + repairVal + (mk.hungerPerSecond * 8f) + (mk.waterPerSecond * 8f);
        }
        else if (data is ArmorData ad)
        {
            // A negative speed modifier lowers the price: 4 hits to break with −10% speed gives
            // 1000 − 350 = 650.
            float speedVal = ad.speedModifierPercent * 35f;
            basePrice = (ad.hitsToBreak * 250f) + speedVal;
        }
        else if (data is ExplosiveData ed)
        {
            // Example: damage 100, radius 5, armor damage 2 gives 120 + 200 + 160 = 480.
            basePrice = (ed.damage * 1.2f) + (ed.explosionRadius * 40f) + (ed.armorDamage * 80f);
        }
        else if (data.type == ItemType.Attachment)
        {
            // Archetype base price, with 180 for grips and for any archetype not listed. Recoil
            // value is the total reduction below 1 across both axes × 200: vertical 0.8 and
            // horizontal 0.9 give 0.3 × 200 = 60, so a sight costs 220 + 60 = 280. Modifiers above
            // 1 can push recoil value negative, and it is then clamped to 0.
            float archBase = 180f;
            if (data.attachmentArchetype == AttachmentArchetype.Sight) archBase = 220f;
            else if (data.attachmentArchetype == AttachmentArchetype.Muzzle) archBase = 260f;
            else if (data.attachmentArchetype == AttachmentArchetype.Grip) archBase = 180f;
            else if (data.attachmentArchetype == AttachmentArchetype.Laser) archBase = 200f;
            else if (data.attachmentArchetype == AttachmentArchetype.Stock) archBase = 240f;

            float dmgValue = data.damageBonus * 50f;
            float recoilValue = ((1f - data.verticalRecoilModifier) + (1f - data.horizontalRecoilModifier)) * 200f;
            basePrice = archBase + dmgValue + Mathf.Max(0f, recoilValue);
        }
        else
        {
            // Items of any other type cost capacity × 10, with at least 50.
            basePrice = Mathf.Max(50f, data.maxCapacity * 10f);
        }

        // Final floor of 15 applies to every branch.
        return Mathf.Max(15, Mathf.RoundToInt(basePrice));
    }

    private List<ItemData> GetAllItemsFromShop()
    {
        // Rebuilt on every call, and each call rewrites the static price cache for every item it
        // adds. DrawLoadoutModal calls it through GetCategorizedGroupsForTab on every GUI event.
        List<ItemData> allItems = new List<ItemData>();
        HashSet<string> added = new HashSet<string>();

        void TryAdd(ShopEntry se)
        {
            // Deduplicates by itemName, not by reference. The first entry with a given name wins,
            // so list order (weapons, ammo, magazines, armor, attachments, misc, meds, provisions)
            // decides which asset and price survive.
            if (se != null && se.itemData != null && added.Add(se.itemData.itemName))
            {
                allItems.Add(se.itemData);
                // Cache the shop entry's price (override or computed)
                int trustedPrice = se.overrideAutoPrice ? Mathf.Max(1, se.price) : CalculateShopBasePriceStatic(se.itemData);
                // An override price is held at 1 or more; without an override, the cached price
                // equals the stat formula, so GetShopExactPrice would give the same number either
                // way.
                _shopCachedPrices[se.itemData] = trustedPrice;
            }
        }

        TacticalShopUI ts = GetShopSource();
        if (ts != null)
        {
            if (ts.weaponsList != null) foreach (var e in ts.weaponsList) TryAdd(e);
            if (ts.ammoList != null) foreach (var e in ts.ammoList) TryAdd(e);
            if (ts.magazinesList != null) foreach (var e in ts.magazinesList) TryAdd(e);
            if (ts.armorList != null) foreach (var e in ts.armorList) TryAdd(e);
            if (ts.attachmentsList != null) foreach (var e in ts.attachmentsList) TryAdd(e);
            if (ts.miscList != null) foreach (var e in ts.miscList) TryAdd(e);
            if (ts.medsList != null) foreach (var e in ts.medsList) TryAdd(e);
            if (ts.provisionsList != null) foreach (var e in ts.provisionsList) TryAdd(e);
        }

        // Adds every loaded attachment asset, including ones not in any shop list. Those whose
        // names were not already added get formula prices through a temporary entry with no
        // override.
        ItemData[] allSOs = Resources.FindObjectsOfTypeAll<ItemData>();
        if (allSOs != null)
        {
            foreach (var so in allSOs)
            {
                if (so != null && so.type == ItemType.Attachment)
                {
                    TryAdd(new ShopEntry { itemData = so, price = 0, overrideAutoPrice = false });
                }
            }
        }

        return allItems;
    }

    private SkinData GetCurrentSelectedOperator()
    {
        // Clamps the static selected index into range, so an index of 7 with 5 skins picks the
        // last one. It returns null when there is no NetworkMenu or its skin list is empty.
        NetworkMenu nm = FindFirstObjectByType<NetworkMenu>();
        if (nm != null && nm.availableSkins != null && nm.availableSkins.Length > 0)
        {
            int index = Mathf.Clamp(NetworkMenu.SelectedSkinIndex, 0, nm.availableSkins.Length - 1);
            return nm.availableSkins[index];
        }
        return null;
    }

    /// <summary>
    /// When the operator has any masteries, only they decide, and the class switch is skipped.
    /// Without masteries, each of the four listed classes favors a fixed set of categories; other
    /// classes favor nothing.
    /// </summary>
    private bool IsWeaponFavoredByOperator(WeaponData wd, SkinData op)
    {
        if (wd == null || op == null) return false;

        if (op.masteries != null && op.masteries.Length > 0)
        {
            foreach (var m in op.masteries)
            {
                if (m.category == wd.category) return true;
            }
            return false;
        }

        switch (op.operatorClass)
        {
            case OperatorClass.Breacher:
                return wd.category == WeaponCategory.Shotgun || wd.category == WeaponCategory.SMG || wd.category == WeaponCategory.Pistol;
            case OperatorClass.Trooper:
                return wd.category == WeaponCategory.Assault;
            case OperatorClass.Overwatch:
                return wd.category == WeaponCategory.Sniper || wd.category == WeaponCategory.Marksman;
            case OperatorClass.Gunner:
                return wd.category == WeaponCategory.LMG;
        }
        return false;
    }

    /// <summary>
    /// Builds a duplicate-free priority order: ammo categories of weapons in SavedLoadout, in list
    /// order, first; then the categories mapped from the operator's masteries, or the single class
    /// category when there are none. Example: a loadout with one pistol and masteries Assault and
    /// Pistol gives [Pistol, Assault].
    /// </summary>
    private List<AmmoCategory> GetPrioritizedAmmoCategories(SkinData op)
    {
        List<AmmoCategory> order = new List<AmmoCategory>();

        // 0. Always prioritize ammo types of selected weapons in Saved Loadout
        foreach (var entry in SavedLoadout)
        {
            // Null entries are skipped, and only WeaponData entries add categories; None results
            // are dropped.
            if (entry == null) continue;
            if (entry.itemData is WeaponData wd)
            {
                AmmoCategory cat = wd.GetEffectiveAmmoCategory();
                if (cat != AmmoCategory.None && !order.Contains(cat))
                {
                    order.Add(cat);
                }
            }
        }

        // 1. Prioritize ammo types of ALL operator masteries
        if (op != null)
        {
            if (op.masteries != null && op.masteries.Length > 0)
            {
                foreach (var m in op.masteries)
                {
                    // Mastery categories without an ammo mapping come back as None and are
                    // dropped.
                    AmmoCategory cat = MapWeaponToAmmoCategory(m.category);
                    if (cat != AmmoCategory.None && !order.Contains(cat))
                    {
                        order.Add(cat);
                    }
                }
            }
            else
            {
                // Fallback class ammo priority
                AmmoCategory classCat = AmmoCategory.None;
                // Classes not listed leave classCat at None, so nothing is added for them.
                switch (op.operatorClass)
                {
                    case OperatorClass.Breacher: classCat = AmmoCategory.SMG; break;
                    case OperatorClass.Trooper: classCat = AmmoCategory.Assault; break;
                    case OperatorClass.Overwatch: classCat = AmmoCategory.Sniper; break;
                    case OperatorClass.Gunner: classCat = AmmoCategory.LMG; break;
                }
                if (classCat != AmmoCategory.None && !order.Contains(classCat))
                {
                    order.Add(classCat);
                }
            }
        }

        return order;
    }

    /// <summary>
    /// Maps the seven weapon categories one to one onto ammo categories. Any other value gives
    /// None, which callers treat as "no priority".
    /// </summary>
    private AmmoCategory MapWeaponToAmmoCategory(WeaponCategory wc)
    {
        switch (wc)
        {
            case WeaponCategory.Pistol: return AmmoCategory.Pistol;
            case WeaponCategory.SMG: return AmmoCategory.SMG;
            case WeaponCategory.Assault: return AmmoCategory.Assault;
            case WeaponCategory.Marksman: return AmmoCategory.Marksman;
            case WeaponCategory.Sniper: return AmmoCategory.Sniper;
            case WeaponCategory.LMG: return AmmoCategory.LMG;
            case WeaponCategory.Shotgun: return AmmoCategory.Shotgun;
        }
        return AmmoCategory.None;
    }

    // ==========================================
    // BACKPACK GRID CELLS & RUCK ENCUMBRANCE LIMITS
    // ==========================================
    public static int CalculateBackpackCellsUsed()
    {
        bool hasPrimary = false;
        bool hasSecondary = false;
        bool hasSidearm = false;
        bool hasHelmet = false;
        bool hasVest = false;
        bool hasTactical = false;

        int totalCells = 0;

        foreach (var e in SavedLoadout)
        {
            // Entries with zero or negative quantity are ignored, so they cost no cells.
            if (e == null || e.itemData == null || e.quantity <= 0) continue;
            var item = e.itemData;
            // Held at 1 or more, so an item with zero grid size still uses one cell per copy.
            int cellSize = Mathf.Max(1, item.gridWidth * item.gridHeight);

            if (item.type == ItemType.AmmoBox)
            {
                // Ammo packs stack up to magazine capacity per physical inventory cell!
                int packCap = item.maxCapacity > 0 ? item.maxCapacity : 30;
                // Ammo is counted in stacks: 95 rounds with capacity 30 is ceil(3.17) = 4 stacks,
                // times the cell size. A capacity of 0 or less is treated as 30.
                int physicalStacks = Mathf.CeilToInt((float)e.quantity / packCap);
                totalCells += physicalStacks * cellSize;
                continue;
            }

            int remainingQty = e.quantity;

            // Equipped slot totals
            if (item is WeaponData w)
            {
                // A pistol goes to the sidearm slot only while it is free. Once it is taken, a
                // pistol entry falls through to primary or secondary like any other weapon.
                if (w.category == WeaponCategory.Pistol && !hasSidearm)
                {
                    hasSidearm = true;
                    remainingQty -= 1;
                }
                else if (!hasPrimary)
                {
                    hasPrimary = true;
                    remainingQty -= 1;
                }
                else if (!hasSecondary)
                {
                    hasSecondary = true;
                    remainingQty -= 1;
                }
            }
            else if ((item.equipSlot == EquipSlot.Helmet || item.itemName.ToLower().Contains("helmet")) && !hasHelmet)
            {
                hasHelmet = true; remainingQty -= 1;
            }
            else if ((item.equipSlot == EquipSlot.Vest || item.type == ItemType.Armor || item.itemName.ToLower().Contains("vest")) && !hasVest)
            {
                hasVest = true; remainingQty -= 1;
            }
            else if ((item.type == ItemType.Explosive || item.equipSlot == EquipSlot.Tactical) && !hasTactical)
            {
                hasTactical = true; remainingQty -= 1;
            }

            // Remaining copies go to physical backpack inventory grid
            if (remainingQty > 0)
            {
                // Copies that could not take a slot, including all copies after the first of an
                // entry that did, cost their full cell size each.
                totalCells += remainingQty * cellSize;
            }
        }

        return totalCells;
    }

    public static bool HasEnoughBackpackSpace()
    {
        // Inclusive: exactly 50 used cells still passes.
        return CalculateBackpackCellsUsed() <= MAX_BACKPACK_CELLS;
    }

    public static int GetTotalLoadoutCost()
    {
        int total = 0;
        foreach (var e in SavedLoadout)
        {
            if (e != null && e.itemData != null)
            {
                // Quantity is raised to at least 1 here, so an entry of quantity 0 still adds one
                // unit's price. Example: price 8 × qty 3 plus price 100 × qty 0 totals 24 + 100 =
                // 124.
                total += GetLoadoutPrice(e.itemData) * Mathf.Max(1, e.quantity);
            }
        }
        return total;
    }

    public static bool CanAffordLoadout()
    {
        // Without a profile the balance is 0, so only a loadout costing 0, such as an empty one,
        // counts as affordable.
        int balance = EconomyManager.Profile != null ? EconomyManager.Profile.totalMoney : 0;
        return balance >= GetTotalLoadoutCost();
    }

    /// <summary>
    /// Adds to an existing entry for the same ItemData reference, or appends a new one, and always
    /// clears the confirmation first. qty is added exactly as passed.
    /// </summary>
    public static void AddItemToLoadout(ItemData item, int qty = 1)
    {
        if (item == null) return;
        IsLoadoutConfirmed = false;

        LoadoutItemEntry existing = SavedLoadout.Find(x => x != null && x.itemData == item);
        if (existing != null)
        {
            existing.quantity += qty;
        }
        else
        {
            SavedLoadout.Add(new LoadoutItemEntry { itemData = item, quantity = qty });
        }
    }

    public static void RemoveItemFromLoadout(int index)
    {
        // An out-of-range index changes nothing, and the confirmation is kept.
        if (index >= 0 && index < SavedLoadout.Count)
        {
            IsLoadoutConfirmed = false;
            SavedLoadout.RemoveAt(index);
        }
    }

    // Defines sub-filters with clear "[ N/A ]" states for non-applicable categories
    private void GetFilterConfig(out string[] names, out bool[] enabledFlags)
    {
        // Always yields four slots. Slot 0 is the price sort on most tabs and is renamed to an
        // "all" option on tabs 5 and 6; disabled slots are drawn with the disabled style and
        // DrawBtn never reports clicks on them. GetCategorizedGroupsForTab reads the same slot
        // numbers through _currentFilterIndex.
        names = new string[4];
        enabledFlags = new bool[4];

        // 1. PRICE SORTING
        names[0] = "PRICE: LOW TO HIGH";
        enabledFlags[0] = true;

        // 2. WEAPONS: Slot 1 = TOP STATS
        if (_currentTab == 0)
        {
            // Slot 1 on the weapons tab switches SortWeapons to descending damage × rounds per
            // minute.
            names[1] = "TOP STATS";
            enabledFlags[1] = true;
            names[2] = "[ N/A ]";
            enabledFlags[2] = false;
            names[3] = "[ N/A ]";
            enabledFlags[3] = false;
        }
        // 3. AMMO & MAGAZINES: Slots 1-3 = [ N/A ]
        else if (_currentTab == 1 || _currentTab == 2)
        {
            names[1] = "[ N/A ]";
            enabledFlags[1] = false;
            names[2] = "[ N/A ]";
            enabledFlags[2] = false;
            names[3] = "[ N/A ]";
            enabledFlags[3] = false;
        }
        // 4. ARMOR: Slot 1 = CAPACITY (Health)
        else if (_currentTab == 3)
        {
            // Slot 1 on the armor tab makes SortArmor order by maxCapacity, highest first.
            names[1] = "CAPACITY";
            enabledFlags[1] = true;
            names[2] = "[ N/A ]";
            enabledFlags[2] = false;
            names[3] = "[ N/A ]";
            enabledFlags[3] = false;
        }
        // 5. TACTICAL: Slots 1-3 = [ N/A ]
        else if (_currentTab == 4)
        {
            names[1] = "[ N/A ]";
            enabledFlags[1] = false;
            names[2] = "[ N/A ]";
            enabledFlags[2] = false;
            names[3] = "[ N/A ]";
            enabledFlags[3] = false;
        }
        // 6. HEALTH & PROVISIONS: Slot 1 = ALL ITEMS, Slots 2 & 3 = MEDKITS & REPAIR KITS, Slot 4 = PROVISIONS
        else if (_currentTab == 5)
        {
            // Slots map onto the tab-5 groups: 0 shows all three, 1 medkits, 2 repair kits, 3
            // provisions.
            names[0] = "ALL ITEMS";
            enabledFlags[0] = true;
            names[1] = "MEDKITS";
            enabledFlags[1] = true;
            names[2] = "REPAIR KITS";
            enabledFlags[2] = true;
            names[3] = "PROVISIONS";
            enabledFlags[3] = true;
        }
        // 7. ATTACHMENTS: Slot 1 = ALL MODULES, Slots 2-4 = OPTICS, MUZZLES, GRIPS & STOCKS
        else if (_currentTab == 6)
        {
            // Slot 1 keeps only sights, 2 only muzzles, 3 grips and stocks; lasers appear only
            // under slot 0.
            names[0] = "ALL MODULES";
            enabledFlags[0] = true;
            names[1] = "OPTICS & SIGHTS";
            enabledFlags[1] = true;
            names[2] = "MUZZLE DEVICES";
            enabledFlags[2] = true;
            names[3] = "GRIPS & STOCKS";
            enabledFlags[3] = true;
        }
    }

    /// <summary>
    /// One banner with its cards. groupKey is the key in _collapsedGroups and part of the banner's
    /// button id, so it must be unique within a tab; isRecommended switches the banner and card
    /// styles.
    /// </summary>
    public struct CatalogGroup
    {
        public string groupKey;
        public string displayName;
        public bool isRecommended;
        public List<ItemData> items;
    }

    /// <summary>
    /// Rebuilds the groups from the shop on every call, using _currentFilterIndex for sorting and
    /// filtering. Empty groups are never returned, and the group order is the order the banners are
    /// drawn.
    /// </summary>
    public List<CatalogGroup> GetCategorizedGroupsForTab(int tab)
    {
        List<CatalogGroup> groups = new List<CatalogGroup>();
        List<ItemData> allItems = GetAllItemsFromShop();
        SkinData currentOp = GetCurrentSelectedOperator();
        // Falls back to "OPERATIVE" when no operator is selected. Only the weapons tab uses it in
        // a banner.
        string opName = currentOp != null ? currentOp.GetBaseOperatorName().ToUpper() : "OPERATIVE";

        // Weapon sorting: "TOP STATS" = highest damage per minute first, otherwise price low to high
        void SortWeapons(List<ItemData> list)
        {
            // Sorts the given list in place. Filter 1 compares damage × 60 / fireRate (fireRate
            // floored at 0.01), highest first: damage 30 at fireRate 0.1 scores 18000. Any other
            // filter sorts by loadout price, lowest first, and non-weapons score 0.
            list.Sort((a, b) =>
            {
                if (_currentFilterIndex == 1)
                {
                    float dpmA = a is WeaponData wa ? wa.damage * (60f / Mathf.Max(0.01f, wa.fireRate)) : 0f;
                    float dpmB = b is WeaponData wb ? wb.damage * (60f / Mathf.Max(0.01f, wb.fireRate)) : 0f;
                    return dpmB.CompareTo(dpmA);
                }
                return GetLoadoutPrice(a).CompareTo(GetLoadoutPrice(b));
            });
        }

        // 1. WEAPONS TAB: Split into category groups with operator's favored category FIRST
        if (tab == 0)
        {
            List<ItemData> favGroup = new List<ItemData>();
            Dictionary<WeaponCategory, List<ItemData>> catMap = new Dictionary<WeaponCategory, List<ItemData>>();
            // Seeds an empty list for every WeaponCategory, so the catMap[wd.category] lookup
            // below always finds its key.
            foreach (WeaponCategory c in System.Enum.GetValues(typeof(WeaponCategory))) catMap[c] = new List<ItemData>();

            NetworkMenu nm = FindFirstObjectByType<NetworkMenu>();

            foreach (var item in allItems)
            {
                if (item is WeaponData wd)
                {
                    // STRICT PROGRESSION LOCK: Only display armory weapons unlocked on Operator Profile!
                    if (nm != null && !nm.IsWeaponUnlocked(wd))
                        continue;

                    // A favored weapon is added to the recommended group and also to its category
                    // group, so it can appear twice. DrawLoadoutModal gives each card a running
                    // counter, which keeps its button ids distinct.
                    if (IsWeaponFavoredByOperator(wd, currentOp))
                    {
                        favGroup.Add(item);
                    }
                    catMap[wd.category].Add(item);
                }
            }

            // Sort local category groups
            SortWeapons(favGroup);
            foreach (var kvp in catMap)
            {
                SortWeapons(kvp.Value);
            }

            // Add Operator Recommended banner group at the very top
            if (favGroup.Count > 0)
            {
                // The recommended group is added first, so it sits above the category groups. It
                // is non-empty only when an operator exists, because IsWeaponFavoredByOperator
                // returns false for a null operator.
                groups.Add(new CatalogGroup
                {
                    groupKey = "w_rec",
                    displayName = $"★ OPERATIVE SPECIALIZATION // {opName} ({currentOp?.operatorClass.ToString().ToUpper()})",
                    isRecommended = true,
                    items = favGroup
                });
            }

            // Add normal category collapsible banner groups
            foreach (var kvp in catMap)
            {
                if (kvp.Value.Count > 0)
                {
                    groups.Add(new CatalogGroup
                    {
                        groupKey = $"w_{kvp.Key}",
                        displayName = $"{kvp.Key.ToString().ToUpper()} DIVISION",
                        isRecommended = false,
                        items = kvp.Value
                    });
                }
            }
        }
        // 2. AMMUNITION TAB: Split into caliber navy bands with operator-favored rounds at top
        else if (tab == 1)
        {
            // Prioritized ammo categories come first, followed by the rest of the seven standard
            // ones in fixed order, each only once.
            List<AmmoCategory> order = GetPrioritizedAmmoCategories(currentOp);
            // Add remaining ammo categories that were not prioritized
            foreach (var ac in new AmmoCategory[] { AmmoCategory.Pistol, AmmoCategory.SMG, AmmoCategory.Assault, AmmoCategory.Marksman, AmmoCategory.Sniper, AmmoCategory.LMG, AmmoCategory.Shotgun })
            {
                if (!order.Contains(ac)) order.Add(ac);
            }

            foreach (var ac in order)
            {
                List<ItemData> bandItems = new List<ItemData>();
                foreach (var item in allItems)
                {
                    // Matches ammo by effective category, so the same AmmoBox can't fall into two
                    // bands.
                    if (item.type == ItemType.AmmoBox && item.GetEffectiveAmmoCategory() == ac)
                    {
                        bandItems.Add(item);
                    }
                }

                if (bandItems.Count > 0)
                {
                    // Within a band, ammo is sorted by caliber enum order, then by penetration
                    // ascending; the sub-filter has no effect here.
                    bandItems.Sort((a, b) =>
                    {
                        int cmp = a.caliber.CompareTo(b.caliber);
                        if (cmp != 0) return cmp;
                        return a.ammoPenetration.CompareTo(b.ammoPenetration);
                    });

                    // A band is recommended when its category is in the priority list, which
                    // depends on both the saved weapons and the operator.
                    bool isRec = GetPrioritizedAmmoCategories(currentOp).Contains(ac);
                    string title = ac.ToString().ToUpper() + " AMMUNITION";
                    if (isRec) title = "★ LOADOUT & OPERATIVE // " + title;

                    groups.Add(new CatalogGroup
                    {
                        groupKey = $"a_{ac}",
                        displayName = title,
                        isRecommended = isRec,
                        items = bandItems
                    });
                }
            }
        }
        // 3. MAGAZINES TAB: Split into magazine caliber navy bands with operator rifles first
        else if (tab == 2)
        {
            // Same ordering as the ammo tab, so magazine bands and ammo bands appear in matching
            // category order.
            List<AmmoCategory> order = GetPrioritizedAmmoCategories(currentOp);
            foreach (var ac in new AmmoCategory[] { AmmoCategory.Pistol, AmmoCategory.SMG, AmmoCategory.Assault, AmmoCategory.Marksman, AmmoCategory.Sniper, AmmoCategory.LMG, AmmoCategory.Shotgun })
            {
                if (!order.Contains(ac)) order.Add(ac);
            }

            foreach (var ac in order)
            {
                List<ItemData> bandItems = new List<ItemData>();
                foreach (var item in allItems)
                {
                    // Accepts Magazine-typed items and MagazineData instances alike.
                    if (item.type == ItemType.Magazine || item is MagazineData)
                    {
                        if (item.GetEffectiveAmmoCategory() == ac)
                        {
                            bandItems.Add(item);
                        }
                    }
                }

                if (bandItems.Count > 0)
                {
                    // Sorted by capacity, smallest first, whatever the sub-filter.
                    bandItems.Sort((a, b) => a.maxCapacity.CompareTo(b.maxCapacity));

                    bool isRec = GetPrioritizedAmmoCategories(currentOp).Contains(ac);
                    string title = "MAGAZINES // " + ac.ToString().ToUpper() + " DIVISION";
                    if (isRec) title = "★ LOADOUT & OPERATIVE // " + title;

                    groups.Add(new CatalogGroup
                    {
                        groupKey = $"m_{ac}",
                        displayName = title,
                        isRecommended = isRec,
                        items = bandItems
                    });
                }
            }
        }
        // 4. ARMOR TAB: Split by Slot (Helmet vs Vest/Plate)
        else if (tab == 3)
        {
            // Sorts in place: filter 1 by maxCapacity, highest first (the "CAPACITY" option),
            // otherwise by loadout price, lowest first.
            void SortArmor(List<ItemData> list)
            {
                list.Sort((a, b) =>
                {
                    if (_currentFilterIndex == 1) // "CAPACITY" = Durability / Hits to Break highest first
                        return b.maxCapacity.CompareTo(a.maxCapacity);
                    return GetLoadoutPrice(a).CompareTo(GetLoadoutPrice(b));
                });
            }

            List<ItemData> helmets = new List<ItemData>();
            List<ItemData> vests = new List<ItemData>();
            List<ItemData> plates = new List<ItemData>();

            foreach (var item in allItems)
            {
                // Branches are tried in order, so an Armor-typed item whose slot is Helmet or
                // whose name contains "helmet" counts only as a helmet.
                if (item.equipSlot == EquipSlot.Helmet || item.itemName.ToLower().Contains("helmet"))
                {
                    helmets.Add(item);
                }
                else if (item.equipSlot == EquipSlot.Vest || item.type == ItemType.Armor)
                {
                    vests.Add(item);
                }
                else if (item.type == ItemType.Armor)
                {
                    plates.Add(item);
                }
            }

            SortArmor(helmets);
            SortArmor(vests);
            SortArmor(plates);

            if (helmets.Count > 0) groups.Add(new CatalogGroup { groupKey = "arm_h", displayName = "BALLISTIC HELMETS & HEAD PROTECTION", items = helmets });
            if (vests.Count > 0) groups.Add(new CatalogGroup { groupKey = "arm_v", displayName = "TACTICAL BODY ARMOR & VESTS", items = vests });
            if (plates.Count > 0) groups.Add(new CatalogGroup { groupKey = "arm_o", displayName = "BALLISTIC PLATES & DEFENSE", items = plates });
        }
        // 5. TACTICAL EXPLOSIVES: Split by Type
        else if (tab == 4)
        {
            List<ItemData> grenades = new List<ItemData>();
            List<ItemData> mines = new List<ItemData>();
            List<ItemData> shields = new List<ItemData>();

            foreach (var item in allItems)
            {
                // ExplosiveData is split by isMine before isShield, so an item with both flags
                // lands with mines. Other items of Explosive type or Tactical slot count as
                // grenades. Groups keep shop order and are not sorted.
                if (item is ExplosiveData ex)
                {
                    if (ex.isMine) mines.Add(ex);
                    else if (ex.isShield) shields.Add(ex);
                    else grenades.Add(ex);
                }
                else if (item.type == ItemType.Explosive || item.equipSlot == EquipSlot.Tactical)
                {
                    grenades.Add(item);
                }
            }

            if (grenades.Count > 0) groups.Add(new CatalogGroup { groupKey = "tac_g", displayName = "HAND GRENADES & HIGH EXPLOSIVES", items = grenades });
            if (mines.Count > 0) groups.Add(new CatalogGroup { groupKey = "tac_m", displayName = "TACTICAL MINES & SENSOR TRAPS", items = mines });
            if (shields.Count > 0) groups.Add(new CatalogGroup { groupKey = "tac_s", displayName = "BALLISTIC SHIELDS & DEFENSE", items = shields });
        }
        // 6. MEDS & PROVISIONS: Split by Category (ZIP TIES STRICTLY EXCLUDED)
        else if (tab == 5)
        {
            List<ItemData> medkits = new List<ItemData>();
            List<ItemData> repairKits = new List<ItemData>();
            List<ItemData> provisions = new List<ItemData>();

            foreach (var item in allItems)
            {
                // Absolute exclusion of Zip Ties
                if (item.itemName.ToLower().Contains("zip") || item.itemName == "Zip Ties") continue;

                // A MedkitData item is checked for armor repair first, then for provision flag or
                // Food/Drink type, and otherwise counts as a medkit. Groups keep shop order.
                if (item is MedkitData md)
                {
                    if (md.IsArmorRepair) repairKits.Add(md);
                    else if (md.IsProvision || md.type == ItemType.Food || md.type == ItemType.Drink) provisions.Add(md);
                    else medkits.Add(md);
                }
                else if (item.type == ItemType.Food || item.type == ItemType.Drink)
                {
                    provisions.Add(item);
                }
                else if (item.type == ItemType.Medkit)
                {
                    medkits.Add(item);
                }
            }

            // Repair kits show for ALL ITEMS and REPAIR KITS
            if (_currentFilterIndex == 0 || _currentFilterIndex == 2)
            {
                // Repair kits are added before medkits, so under the all-items filter their banner
                // is drawn first.
                if (repairKits.Count > 0)
                    groups.Add(new CatalogGroup { groupKey = "med_r", displayName = "ARMOR REPAIR KITS & FIELD HARDENING", items = repairKits });
            }

            // Medkits show for ALL ITEMS and MEDKITS
            if (_currentFilterIndex == 0 || _currentFilterIndex == 1)
            {
                if (medkits.Count > 0)
                    groups.Add(new CatalogGroup { groupKey = "med_m", displayName = "FIELD MEDICAL & TRAUMA EQUIPMENT", items = medkits });
            }

            if ((_currentFilterIndex == 0 || _currentFilterIndex == 3) && provisions.Count > 0)
            {
                groups.Add(new CatalogGroup { groupKey = "med_f", displayName = "COMBAT RATIONS & HYDRATION", items = provisions });
            }
        }
        // 7. ATTACHMENTS: Split by Archetype navy bands (Optics, Muzzles, Grips)
        else if (tab == 6)
        {
            // Seeds a list for every archetype, so the lookup by item.attachmentArchetype always
            // finds its key.
            Dictionary<AttachmentArchetype, List<ItemData>> groups2 = new Dictionary<AttachmentArchetype, List<ItemData>>();
            foreach (AttachmentArchetype arch in System.Enum.GetValues(typeof(AttachmentArchetype)))
            {
                groups2[arch] = new List<ItemData>();
            }

            foreach (var item in allItems)
            {
                if (item != null && item.type == ItemType.Attachment)
                {
                    groups2[item.attachmentArchetype].Add(item);
                }
            }

            // Enum.GetValues returns values in ascending numeric order, so the bands follow the
            // archetype enum's values and not the title switch below.
            foreach (AttachmentArchetype arch in System.Enum.GetValues(typeof(AttachmentArchetype)))
            {
                List<ItemData> archList = groups2[arch];
                if (archList.Count == 0) continue;

                // Apply targeted sub-filter
                if (_currentFilterIndex == 1 && arch != AttachmentArchetype.Sight) continue;
                // The filter checks come after the empty-list check, so with filter 0 every
                // non-empty archetype becomes a band.
                if (_currentFilterIndex == 2 && arch != AttachmentArchetype.Muzzle) continue;
                if (_currentFilterIndex == 3 && arch != AttachmentArchetype.Grip && arch != AttachmentArchetype.Stock) continue;

                // Sort archetype items by base price
                archList.Sort((a, b) => GetLoadoutPrice(a).CompareTo(GetLoadoutPrice(b)));

                // Archetypes not named in the switch keep the generic "ATTACHMENTS" title.
                string title = "ATTACHMENTS";
                switch (arch)
                {
                    case AttachmentArchetype.Sight: title = "OPTICAL SIGHTS & COMBAT OPTICS"; break;
                    case AttachmentArchetype.Muzzle: title = "BARREL & MUZZLE ATTACHMENTS"; break;
                    case AttachmentArchetype.Grip: title = "FOREGRIPS & UNDERBARREL CONTROLS"; break;
                    case AttachmentArchetype.Laser: title = "TACTICAL LASERS & ILLUMINATORS"; break;
                    case AttachmentArchetype.Stock: title = "TACTICAL STOCKS & CHASSIS"; break;
                }

                groups.Add(new CatalogGroup
                {
                    groupKey = $"att_{arch}",
                    displayName = title,
                    isRecommended = false,
                    items = archList
                });
            }
        }
        return groups;
    }

    // ==========================================
    // RICH & DETAILED STATS FORMATTER
    // ==========================================
    private string FormatItemStats(ItemData data)
    {
        // Builds a two-line rich-text summary for a card, choosing the branch by concrete type in
        // a fixed order: weapon, explosive, armor, medkit, magazine, then ammo and attachment by
        // type, and a generic capacity line otherwise.
        if (data == null) return "";

        // Strips the two prefixes from the caliber enum name and turns underscores into dots, so a
        // member named Caliber_X_Y shows as X.Y; a name of None shows as N/A.
        string calName = data.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
        if (calName == "None") calName = "N/A";

        if (data is WeaponData w)
        {
            // Rounds per minute from seconds per shot: fireRate 0.1 shows RPM 600. The floor here
            // is 0.001.
            float rpm = 60f / Mathf.Max(0.001f, w.fireRate);
            return $"<color=#FFC107>[{w.category.ToString().ToUpper()}]</color> CAL: {calName} | MASS: {w.weightKg:0.0}KG\n" +
                   $"DMG: {w.damage:F0} HP | RPM: {rpm:F0} | RNG: {w.range:F0}M";
        }
        else if (data is ExplosiveData ex)
        {
            if (ex.isMine) return $"<color=#FFC107>[MINE]</color> RADIUS:{ex.explosionRadius:F0}M | DMG:{ex.damage:F0} HP";
            if (ex.isShield) return $"<color=#FFC107>[SHIELD]</color> DEFENSE PROT:{ex.damage:F0} HP";
            return $"<color=#FFC107>[GRENADE]</color> RADIUS:{ex.explosionRadius:F0}M | DMG:{ex.damage:F0} HP";
        }
        else if (data is ArmorData ad)
        {
            // The None slot value is shown as VEST/HELMET.
            string slotStr = ad.equipSlot != EquipSlot.None ? ad.equipSlot.ToString().ToUpper() : "VEST/HELMET";
            // An armor item with slot None is labelled VEST/HELMET. Explosives are checked
            // earlier, so an armor subclass of ExplosiveData would never reach this branch.
            return $"<color=#FFC107>[ARMOR - {slotStr}]</color> DURABILITY: {ad.armorDurability}\n" +
                   $"ABSORB: {ad.damageAbsorptionPercent:F0}% | RICOCHET: {ad.fullBlockChancePercent:F0}%";
        }
        else if (data is MedkitData mk)
        {
            // Lists only rates above zero; an item with none is labelled UTILITY. The label
            // prefers ARMOR REPAIR over PROVISION over MEDICAL, the same order the meds tab uses
            // for grouping.
            List<string> stats = new List<string>();
            if (mk.healthPerSecond > 0f) stats.Add($"HP:+{mk.healthPerSecond:F0}/s");
            if (mk.armorRepairPerSecond > 0f) stats.Add($"ARMOR:+{mk.armorRepairPerSecond:F0}/s");
            if (mk.staminaRestore > 0f) stats.Add($"STM:+{mk.staminaRestore:F0}/s");
            if (mk.hungerPerSecond > 0f) stats.Add($"FOOD:+{mk.hungerPerSecond:F0}/s");
            if (mk.waterPerSecond > 0f) stats.Add($"H2O:+{mk.waterPerSecond:F0}/s");

            string healStr = stats.Count > 0 ? string.Join(" | ", stats) : "UTILITY";
            string typeLabel = mk.IsArmorRepair ? "ARMOR REPAIR" : (mk.IsProvision ? "PROVISION" : "MEDICAL");
            return $"<color=#FFC107>[{typeLabel}]</color> CAPACITY: {mk.maxCapacity}\n{healStr}";
        }
        else if (data is MagazineData mag)
        {
            return $"<color=#FFC107>[MAGAZINE]</color> {data.GetEffectiveAmmoCategory()}\nCAP: {mag.maxCapacity} RND | RELOAD:+{mag.reloadTime:F1}s";
        }
        else if (data.type == ItemType.AmmoBox)
        {
            string ammoType = data.GetEffectiveAmmoCategory().ToString().ToUpper();
            string exactCal = ItemData.GetCaliberDisplayName(data.caliber);
            return $"<color=#FFC107>[AMMO: {ammoType}]</color> {exactCal}\nCAP: {data.maxCapacity} RND | AP {data.ammoPenetration} | DMG: x{data.ammoDamageMultiplier:F2}";
        }
        else if (data.type == ItemType.Attachment)
        {
            List<string> stats = new List<string>();
            // Modifiers below 1 are shown as a percentage reduction: 0.85 shows −15%. Values of 1
            // or more are left out.
            if (data.verticalRecoilModifier < 1f) stats.Add($"V.REC:-{Mathf.RoundToInt((1f - data.verticalRecoilModifier) * 100)}%");
            if (data.horizontalRecoilModifier < 1f) stats.Add($"H.REC:-{Mathf.RoundToInt((1f - data.horizontalRecoilModifier) * 100)}%");
            if (data.spreadModifier < 1f) stats.Add($"ACC:+{Mathf.RoundToInt((1f - data.spreadModifier) * 100)}%");
            if (data.damageBonus > 0f) stats.Add($"DMG:+{data.damageBonus:F0}");

            string modStr = stats.Count > 0 ? string.Join(" | ", stats) : "TACTICAL MODULE";
            return $"<color=#FFC107>[{data.attachmentArchetype.ToString().ToUpper()}]</color>\n{modStr}";
        }

        // Any other item shows only its type and capacity.
        return $"<color=#FFC107>[{data.type.ToString().ToUpper()}]</color>\nCAPACITY: x{data.maxCapacity}";
    }

    /// <summary>
    /// Plays a hover sound once when the pointer enters the button and a click sound on a click,
    /// returning true only for that click. Hover is tracked on Repaint events only, because OnGUI
    /// runs several events per frame. The disabled filter style never plays the hover sound and
    /// never reports a click.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHovering = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            if (isHovering && _hoveredBtnId != id && style != _disabledFilterBtnStyle)
            {
                _hoveredBtnId = id;
                AudioClip hoverClip = (hoverSound != null) ? hoverSound : (NetworkMenu.Instance != null ? NetworkMenu.Instance.menuHoverSound : null);
                if (hoverClip != null) PlayAudio(hoverClip);
            }
            else if (!isHovering && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }

        // Compares styles by reference, so only the exact _disabledFilterBtnStyle instance is
        // treated as disabled. It returns before GUI.Button is reached.
        if (style == _disabledFilterBtnStyle) return false; // Disabled buttons don't trigger clicks

        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            AudioClip clickClip = (clickSound != null) ? clickSound : (NetworkMenu.Instance != null ? NetworkMenu.Instance.menuClickSound : null);
            if (clickClip != null) PlayAudio(clickClip);
            // Marks the clicked button as hovered, so the next repaint does not play the hover
            // sound straight after the click.
            _hoveredBtnId = id;
        }
        return clicked;
    }

    /// <summary>
    /// Draws the whole modal in order: styles, scaled matrix, header, tabs, filters, catalog, cart
    /// and footer, then restores the matrix. Both parameters are unused; the size comes from Screen
    /// and REFERENCE_HEIGHT. It must be called inside OnGUI, and the matrix must be restored on
    /// every path, or later GUI code in the frame draws scaled.
    /// </summary>
    public void DrawLoadoutModal(float ignoredW, float ignoredH)
    {
        InitStyles();

        Matrix4x4 oldMatrix = GUI.matrix;
        // All rects below are in virtual units; a 1080-pixel screen scales them by about 1.421.
        float resScale = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(resScale, resScale, 1));

        // Virtual width follows the screen's aspect ratio while the virtual height stays fixed at
        // 760.
        float sw = Screen.width / resScale;
        float sh = REFERENCE_HEIGHT;

        GUI.Box(new Rect(0, 0, sw, sh), "", _darkenStyle);

        float laptopW = sw - 30f;
        float laptopH = sh - 20f;
        float laptopX = 15f;
        float laptopY = 10f;

        GUI.Box(new Rect(laptopX, laptopY, laptopW, laptopH), "", _laptopCase);

        float thirdW = 15f;
        float topH = 15f;
        float innerW = laptopW - 30f;
        float innerH = laptopH - 30f;

        GUI.Box(new Rect(laptopX + thirdW, laptopY + topH, innerW, innerH), "", _windowStyle);

        // --- HEADER ---
        SkinData currentOp = GetCurrentSelectedOperator();
        string opName = currentOp != null ? (currentOp.GetBaseOperatorName().ToUpper() + " (" + currentOp.operatorClass.ToString().ToUpper() + ")") : "OPERATIVE";
        GUI.Label(new Rect(laptopX + thirdW + 20f, laptopY + topH + 12f, 700, 25f), "OPERATIVE LOADOUT // PROCUREMENT MATRIX (-50%)  [ ACTIVE: " + opName + " ]", _titleStyle);

        int balance = EconomyManager.Profile != null ? EconomyManager.Profile.totalMoney : 0;
        int totalCost = GetTotalLoadoutCost();
        // Affordability and space are computed once, before any cart edit this frame, so a removal
        // is reflected on the next draw.
        bool canAfford = balance >= totalCost;
        bool hasSpace = HasEnoughBackpackSpace();
        string balanceColor = canAfford ? "#5CD65C" : "#FF4444";
        GUI.Label(new Rect(laptopX + thirdW + 20f, laptopY + topH + 36f, 600, 22f), $"FUNDS AVAILABLE: <color=#FFC107>${balance:N0}</color>  |  MANIFEST (-50%): <color={balanceColor}>${totalCost:N0}</color>", _subtitleStyle);

        if (DrawBtn(new Rect(laptopX + thirdW + innerW - 145f, laptopY + topH + 12f, 125f, 32f), "CLOSE [ESC]", _backBtnStyle, "btn_close_ld"))
        {
            // Closing clears the shown-group keys, so the catalog reopens with every group showing
            // only its banner.
            _collapsedGroups.Clear();

            IsOpen = false;
        }

        // --- LEFT SIDEBAR ---
        float sidebarW = 340f;
        float panelX = laptopX + thirdW + 15f;
        float panelY = laptopY + topH + 65f;
        float panelH = innerH - 75f;

        float tabY = panelY;
        // Tabs share the catalog area's width, which is the inner width minus the 340-unit cart
        // sidebar and margins, split over the seven tabs.
        float tabW = (innerW - sidebarW - 45f) / _tabNames.Length;

        for (int i = 0; i < _tabNames.Length; i++)
        {
            bool isSel = _currentTab == i;
            if (DrawBtn(new Rect(panelX + i * tabW, tabY, tabW - 2, 34f), _tabNames[i], isSel ? _activeTabStyle : _tabStyle, $"tab_ld_{i}"))
            {
                // Switching tabs resets filter and scroll, because filter slots mean different
                // things per tab and the old scroll offset would not fit the new content.
                _currentTab = i;
                _currentFilterIndex = 0;
                _catalogScroll = Vector2.zero;
                _collapsedGroups.Clear(); // Reset group states per tab
            }
        }

        // --- DYNAMIC SUB-FILTERS ROW WITH GRAY-OUT N/A BEHAVIOR ---
        string[] filterNames;
        // GetFilterConfig always returns four slots, so the filter row is split into four equal
        // buttons.
        GetFilterConfig(out filterNames, out bool[] filterEnabled);

        float filterBtnW = (innerW - sidebarW - 45f) / filterNames.Length;
        float filterY = tabY + 38f;
        for (int f = 0; f < filterNames.Length; f++)
        {
            GUIStyle style = filterEnabled[f]
                ? (f == _currentFilterIndex ? _activeFilterBtnStyle : _filterBtnStyle)
                : _disabledFilterBtnStyle;

            if (DrawBtn(new Rect(panelX + f * filterBtnW, filterY, filterBtnW - 2, 26f), filterNames[f], style, $"filter_ld_{f}"))
            {
                if (filterEnabled[f])
                {
                    _currentFilterIndex = f;
                    _catalogScroll = Vector2.zero;
                }
            }
        }

        GUI.Box(new Rect(panelX, filterY + 30f, innerW - sidebarW - 45f, panelH - 68f), "", _panelBgStyle);

        // --- GRID CATALOG WITH CATEGORIZED COLLAPSIBLE GROUPS ---
        List<CatalogGroup> groups = GetCategorizedGroupsForTab(_currentTab);

        // At least three columns, plus one per extra 250 units. With a 1351-unit virtual width the
        // area is 886 units, giving floor(3.54) = 3 columns and cards (886 − 16) / 3 = 290 wide.
        int gridCols = Mathf.Max(3, Mathf.FloorToInt((innerW - sidebarW - 65f) / 250f));
        float cardW = (innerW - sidebarW - 65f - (gridCols - 1) * 8f) / gridCols;
        float cardH = 225f;

        // Calculate total virtual viewport height
        float totalScrollH = 10f;
        // Content height repeats the spacing of the draw loop below, so the scroll range covers
        // every drawn card. Only groups whose cards are drawn add their rows.
        foreach (var grp in groups)
        {
            totalScrollH += 36f; // banner height
            bool isCollapsed = _collapsedGroups.Contains(grp.groupKey);
            if (isCollapsed)
            {
                // Example: 7 items in 3 columns is 3 rows, adding 3 × 235 + 12 = 717 units.
                int rows = Mathf.CeilToInt((float)grp.items.Count / gridCols);
                totalScrollH += rows * (cardH + 10f) + 12f;
            }
        }

        // The content rect is narrower than the view, so only vertical scrolling appears. The
        // returned offset is stored so the position survives frames.
        _catalogScroll = GUI.BeginScrollView(
            new Rect(panelX + 10f, panelY + 78f, innerW - sidebarW - 65f, panelH - 88f),
            _catalogScroll,
            new Rect(0, 0, innerW - sidebarW - 80f, totalScrollH)
        );

        float currentY = 0f;
        // Counts cards across all groups, giving each card's buttons a unique id even when the
        // same item appears in two groups.
        int globalCounter = 0;

        foreach (var grp in groups)
        {
            bool isCollapsed = _collapsedGroups.Contains(grp.groupKey);
            string arrowIcon = isCollapsed ? "▼ [ − ]" : "► [ + ]";
            string toggleHint = isCollapsed ? "CLICK TO COLLAPSE" : "CLICK TO EXPAND";
            string bannerText = $"{arrowIcon}  {grp.displayName}  [{grp.items.Count} ITEMS]  <color=#88AA88><size=11>({toggleHint})</size></color>";

            GUIStyle bannerStyle = grp.isRecommended ? _categoryBannerActiveStyle : _categoryBannerStyle;
            Rect bannerRect = new Rect(0, currentY, innerW - sidebarW - 80f, 30f);

            // A banner click adds or removes the group key, switching between banner-only and full
            // grid from the next draw.
            if (DrawBtn(bannerRect, bannerText, bannerStyle, $"cat_ld_{grp.groupKey}"))
            {
                if (isCollapsed) _collapsedGroups.Remove(grp.groupKey);
                else _collapsedGroups.Add(grp.groupKey);
            }

            currentY += 34f;

            // A key present in _collapsedGroups is the case where the cards are drawn; otherwise
            // only the banner takes up space.
            if (isCollapsed)
            {
                for (int i = 0; i < grp.items.Count; i++)
                {
                    ItemData item = grp.items[i];
                    if (item == null) continue;

                    int col = i % gridCols;
                    int row = i / gridCols;

                    float cardX = col * (cardW + 8f);
                    float cardY = currentY + row * (cardH + 10f);

                    DrawCatalogCard(item, cardX, cardY, cardW, cardH, globalCounter, grp.isRecommended);
                    globalCounter++;
                }

                int rows = Mathf.CeilToInt((float)grp.items.Count / gridCols);
                currentY += rows * (cardH + 10f) + 12f;
            }
            else
            {
                currentY += 2f;
            }
        }

        GUI.EndScrollView();

        // --- RIGHT SIDEBAR: LOADOUT CART WITH MANIFEST CONFIRMATION AND BACKPACK VALIDATION ---
        float sideX = laptopX + thirdW + innerW - sidebarW - 15f;
        float sideY = panelY;
        float sideH = panelH;

        GUI.Box(new Rect(sideX, sideY, sidebarW, sideH), "", _panelBgStyle);

        // Header with confirmation state indicator
        string headerText = IsLoadoutConfirmed ? $"MANIFEST LOCKED ({SavedLoadout.Count})" : $"DROP MANIFEST ({SavedLoadout.Count})";
        GUI.Box(new Rect(sideX + 10f, sideY + 10f, sidebarW - 20f, 32f), headerText, _cartHeaderStyle);

        float cartSlotH = 42f;
        // Content height is the number of slots × 48, so the cart scroll range grows with the
        // entry count.
        float cartSlotTotalH = SavedLoadout.Count * (cartSlotH + 6f);
        _cartScroll = GUI.BeginScrollView(new Rect(sideX + 10f, sideY + 48f, sidebarW - 20f, sideH - 180f), _cartScroll, new Rect(0, 0, sidebarW - 35f, cartSlotTotalH));

        // Deleting an entry breaks the loop at once, because RemoveAt shifts the following indices
        // and Count.
        for (int i = 0; i < SavedLoadout.Count; i++)
        {
            LoadoutItemEntry entry = SavedLoadout[i];
            if (entry == null || entry.itemData == null) continue;

            float slotY = i * (cartSlotH + 6f);
            GUI.Box(new Rect(0, slotY, sidebarW - 35f, cartSlotH), "", _cartSlotStyle);

            string itemNameStr = IsLoadoutConfirmed ? ("★ " + entry.itemData.itemName.ToUpper()) : entry.itemData.itemName;
            GUI.Label(new Rect(8f, slotY + 4f, 180f, 18f), itemNameStr, _textStyle);
            GUI.Label(new Rect(8f, slotY + 22f, 120f, 16f), $"QTY: x{entry.quantity}", _descStyle);

            // The slot price uses the raw quantity, while GetTotalLoadoutCost treats quantities
            // below 1 as 1.
            int slotPrice = GetLoadoutPrice(entry.itemData) * entry.quantity;
            GUI.Label(new Rect(sidebarW - 125f, slotY + 12f, 60f, 20f), $"${slotPrice}", _subtitleStyle);

            if (DrawBtn(new Rect(sidebarW - 60f, slotY + 8f, 22f, 24f), "X", _backBtnStyle, $"btn_del_cart_{i}"))
            {
                RemoveItemFromLoadout(i);
                break;
            }
        }
        GUI.EndScrollView();

        // Cart Footer Summary & Total Cost
        GUI.Box(new Rect(sideX + 10f, sideY + sideH - 130f, sidebarW - 20f, 120f), "", _cardHeaderStyle);

        string totalColor = canAfford ? "#FFC107" : "#FF4444";
        GUI.Label(new Rect(sideX + 20f, sideY + sideH - 126f, sidebarW - 40f, 26f), $"TOTAL (-50%): <color={totalColor}>${totalCost:N0}</color>", _titleStyle);

        // Backpack Grid Cells Rucksack Encumbrance Summary (WEAPON SLOT EXEMPTED)
        int cellsUsed = CalculateBackpackCellsUsed();
        string cellsColor = hasSpace ? "#5CD65C" : "#FF4444";
        GUI.Label(new Rect(sideX + 20f, sideY + sideH - 102f, sidebarW - 40f, 20f), $"RUCK CAPACITY: <color={cellsColor}>{cellsUsed} / {MAX_BACKPACK_CELLS} CELLS</color>", _subtitleStyle);

        // Shows one status line with a fixed priority: missing funds, then exceeded space, then
        // confirmed, then ready.
        if (!canAfford)
        {
            GUI.Label(new Rect(sideX + 20f, sideY + sideH - 82f, sidebarW - 40f, 20f), "ERROR: INSUFFICIENT FUNDS!", _alertRedStyle);
        }
        else if (!hasSpace)
        {
            GUI.Label(new Rect(sideX + 20f, sideY + sideH - 82f, sidebarW - 40f, 20f), "ERROR: RUCK CAPACITY EXCEEDED!", _alertRedStyle);
        }
        else if (IsLoadoutConfirmed)
        {
            GUI.Label(new Rect(sideX + 20f, sideY + sideH - 82f, sidebarW - 40f, 20f), "<color=#5CD65C>★ MANIFEST LOCKED & CONFIRMED FOR DROP</color>", _descStyle);
        }
        else
        {
            GUI.Label(new Rect(sideX + 20f, sideY + sideH - 82f, sidebarW - 40f, 20f), "FUNDS & SPACE VERIFIED. CONFIRM BELOW.", _descStyle);
        }

        // Confirmation Button
        if (SavedLoadout.Count > 0)
        {
            // The button toggles the confirmation. Confirming needs both checks from the top of
            // this draw; if either fails, only a click sound plays and the state stays
            // unconfirmed. Unconfirming always succeeds.
            string confirmLabel = IsLoadoutConfirmed ? "★ MANIFEST CONFIRMED [CLICK TO EDIT] ★" : "CONFIRM LOADOUT MANIFEST";
            GUIStyle confirmStyle = IsLoadoutConfirmed ? _categoryBannerActiveStyle : _btnPrimaryStyle;

            if (DrawBtn(new Rect(sideX + 15f, sideY + sideH - 58f, sidebarW - 30f, 40f), confirmLabel, confirmStyle, "btn_toggle_manifest_confirm"))
            {
                if (!IsLoadoutConfirmed)
                {
                    if (canAfford && hasSpace)
                    {
                        IsLoadoutConfirmed = true;
                        PlayAudio(buySound != null ? buySound : clickSound);
                    }
                    else
                    {
                        PlayAudio(clickSound); // Alert click feedback on failure
                    }
                }
                else
                {
                    IsLoadoutConfirmed = false;
                    PlayAudio(clickSound);
                }
            }
        }
        else
        {
            GUI.Box(new Rect(sideX + 15f, sideY + sideH - 58f, sidebarW - 30f, 40f), "LOADOUT IS EMPTY", _cardHeaderStyle);
        }

        // Restores the caller's matrix, which was saved before scaling.
        GUI.matrix = oldMatrix;
    }

    /// <summary>
    /// Draws one fixed-layout card inside a 225-unit height: header, icon, price badge, stats,
    /// quantity controls and the add button. index only makes the button ids unique.
    /// </summary>
    private void DrawCatalogCard(ItemData item, float itemX, float itemY, float cardW, float cardH, int index, bool isRecommended)
    {
        GUI.Box(new Rect(itemX, itemY, cardW, cardH), "", isRecommended ? _cardRecStyle : _cardStyle);

        Rect iconRect = new Rect(itemX + (cardW - 100f) * 0.5f, itemY + 28f, 100f, 70f);
        if (item.icon != null) GUI.DrawTexture(iconRect, item.icon, ScaleMode.ScaleToFit);

        GUI.Box(new Rect(itemX + 4f, itemY + 4f, cardW - 8f, 22f), "", _cardHeaderStyle);
        string fullTitle = isRecommended ? ("★ " + item.itemName.ToUpper()) : item.itemName.ToUpper();
        GUI.Label(new Rect(itemX + 6f, itemY + 6f, cardW - 12f, 18f), fullTitle, _centerTextStyle);

        int price = GetLoadoutPrice(item);
        GUI.Box(new Rect(itemX + cardW - 85f, itemY + 30f, 80f, 22f), $"${price}", _priceBadgeStyle);

        string stats = FormatItemStats(item);
        GUI.Label(new Rect(itemX + 8f, itemY + 102f, cardW - 16f, 42f), stats, _descStyle);

        if (!_selectedQuantities.ContainsKey(item))
        {
            // First sight of an item sets its quantity: an ammo box starts at its capacity (at
            // least 1), anything else at 1.
            _selectedQuantities[item] = (item.type == ItemType.AmmoBox) ? Mathf.Max(1, item.maxCapacity) : 1;
        }
        int qty = _selectedQuantities[item];

        float controlsY = itemY + 148f;
        if (item.type == ItemType.AmmoBox)
        {
            // Decreases are held at 1, so 5 minus 10 becomes 1. Increases have no upper bound.
            if (DrawBtn(new Rect(itemX + 8f, controlsY, 32f, 24f), "-10", _quantityBtnStyle, $"qty_m10_{index}")) qty = Mathf.Max(1, qty - 10);
            if (DrawBtn(new Rect(itemX + 42f, controlsY, 24f, 24f), "-", _quantityBtnStyle, $"qty_m1_{index}")) qty = Mathf.Max(1, qty - 1);
            GUI.Label(new Rect(itemX + 68f, controlsY, cardW - 136f, 24f), $"{qty}", _centerTextStyle);
            if (DrawBtn(new Rect(itemX + cardW - 66f, controlsY, 24f, 24f), "+", _quantityBtnStyle, $"qty_p1_{index}")) qty += 1;
            if (DrawBtn(new Rect(itemX + cardW - 40f, controlsY, 32f, 24f), "+10", _quantityBtnStyle, $"qty_p10_{index}")) qty += 10;
        }
        else
        {
            if (DrawBtn(new Rect(itemX + 15f, controlsY, 30f, 24f), "-", _quantityBtnStyle, $"qty_m1_{index}")) qty = Mathf.Max(1, qty - 1);
            GUI.Label(new Rect(itemX + 48f, controlsY, cardW - 96f, 24f), $"{qty}", _centerTextStyle);
            if (DrawBtn(new Rect(itemX + cardW - 45f, controlsY, 30f, 24f), "+", _quantityBtnStyle, $"qty_p1_{index}")) qty += 1;
        }
        // Writes the edited amount back, so it persists to the next frame.
        _selectedQuantities[item] = qty;

        int totalPrice = qty * price;
        // The label shows quantity × unit loadout price. Clicking merges into an existing entry
        // for the item, and the card's quantity is not reset after adding.
        if (DrawBtn(new Rect(itemX + 8f, itemY + 180f, cardW - 16f, 32f), $"ADD TO LOADOUT (${totalPrice})", _btnPrimaryStyle, $"btn_buy_ld_{index}"))
        {
            AddItemToLoadout(item, qty);
            PlayAudio(buySound != null ? buySound : clickSound);
        }
    }

    /// <summary>
    /// Builds every style from GUI.skin, which is only available during OnGUI, so this runs at the
    /// top of DrawLoadoutModal and not in Awake.
    /// </summary>
    private void InitStyles()
    {
        // Rebuilds when the window texture has been destroyed, since Unity's null comparison is
        // true for destroyed objects.
        if (_stylesInit && _windowStyle != null && _windowStyle.normal.background != null) return;

        // TACTICAL PROFESSIONAL REQUISITION PALETTE - DARK MILITARY & REFLEX ORANGE YELLOW
        Color accentColor = new Color(1f, 0.78f, 0.20f, 1f);       // Reflex Yellow-Orange
        // Shared palette: accent for highlights, muted for secondary text, and dark greens for
        // backgrounds and borders.
        Color accentMuted = new Color(0.92f, 0.82f, 0.55f, 1f);    // Muted Ochre
        Color darkBg      = new Color(0.06f, 0.08f, 0.07f, 0.98f); // Dark slate green
        Color borderColor = new Color(0.20f, 0.28f, 0.20f, 0.90f); // Camo border
        Color slotBg      = new Color(0.11f, 0.14f, 0.12f, 0.95f);
        Color textWhite   = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color textGray    = new Color(0.68f, 0.76f, 0.68f, 1f);

        // Each style copies a built-in skin style and then overrides only the listed fields, so
        // anything not set keeps the skin's defaults.
        _darkenStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.02f, 0.03f, 0.02f, 0.88f)) } };
        _laptopCase = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(16, 16, borderColor, darkBg) } };
        _windowStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.08f, 0.10f, 0.08f, 0.98f)) } };
        _panelBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.09f, 0.12f, 0.09f, 0.95f)) } };

        _cardStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(12, 12, new Color(0.22f, 0.32f, 0.22f, 0.80f), slotBg) }, padding = new RectOffset(6, 6, 6, 6) };
        _cardRecStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(12, 12, accentColor, new Color(0.14f, 0.18f, 0.12f, 0.95f)) }, padding = new RectOffset(6, 6, 6, 6) };
        _cardHeaderStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.15f, 0.20f, 0.15f, 0.90f)) } };

        _categoryBannerStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderTex(8, 8, new Color(0.25f, 0.36f, 0.25f, 0.90f), new Color(0.13f, 0.17f, 0.13f, 0.95f)), textColor = accentMuted },
            hover = { background = MakeBorderTex(8, 8, accentColor, new Color(0.20f, 0.28f, 0.20f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, accentColor), textColor = Color.black },
            fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 4, 4)
        };

        _categoryBannerActiveStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderTex(8, 8, accentColor, new Color(0.18f, 0.26f, 0.18f, 0.98f)), textColor = accentColor },
            hover = { background = MakeBorderTex(8, 8, Color.white, new Color(0.25f, 0.35f, 0.25f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, accentColor), textColor = Color.black },
            fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(12, 12, 4, 4)
        };

        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = accentColor } };
        _subtitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = accentMuted }, richText = true };
        _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = textWhite } };
        _descStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Normal, wordWrap = true, richText = true, normal = { textColor = textGray } };
        _centerTextStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = textWhite } };
        _itemTitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, normal = { textColor = accentMuted } };

        _priceBadgeStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, accentColor), textColor = Color.black }, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

        _btnPrimaryStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, accentColor), textColor = Color.black }, hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _btnSecondaryStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.18f, 0.24f, 0.18f, 0.95f)), textColor = accentMuted }, hover = { background = MakeTex(2, 2, new Color(0.28f, 0.38f, 0.28f, 1f)), textColor = Color.white }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _quantityBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.22f, 0.30f, 0.22f, 0.95f)), textColor = textWhite }, hover = { background = MakeTex(2, 2, accentColor), textColor = Color.black }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _backBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.22f, 0.12f, 0.12f, 0.95f)), textColor = new Color(1f, 0.45f, 0.45f, 1f) }, hover = { background = MakeTex(2, 2, new Color(0.40f, 0.15f, 0.15f, 1f)), textColor = Color.white }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _tabStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 1f)), textColor = textGray }, hover = { background = MakeTex(2, 2, new Color(0.20f, 0.28f, 0.20f, 1f)), textColor = Color.white }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _activeTabStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, accentColor), textColor = Color.black }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _filterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 1f)), textColor = textGray }, hover = { background = MakeTex(2, 2, new Color(0.20f, 0.28f, 0.20f, 1f)), textColor = Color.white }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _activeFilterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.25f, 0.38f, 0.25f, 1f)), textColor = accentColor }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _disabledFilterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.06f, 0.08f, 0.06f, 1f)), textColor = new Color(0.30f, 0.35f, 0.30f, 0.60f) }, fontSize = 11, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter };

        _cartHeaderStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.16f, 0.95f)), textColor = accentColor }, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _cartSlotStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, new Color(0.20f, 0.28f, 0.20f, 0.70f), new Color(0.12f, 0.16f, 0.12f, 0.90f)) } };
        _alertRedStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = new Color(0.95f, 0.25f, 0.25f, 1f) } };

        _stylesInit = true;
    }

    /// <summary>
    /// Returns the cached texture for this exact color when it still exists, ignoring w and h. A
    /// destroyed cached texture compares as null and is created again.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        if (_texCache.TryGetValue(c, out Texture2D cached) && cached != null) return cached;
        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        Texture2D tex = new Texture2D(w, h);
        // Point filtering keeps the tiny texture a flat color when stretched, without blending.
        tex.filterMode = FilterMode.Point;
        tex.SetPixels(pix);
        tex.Apply();
        _texCache[c] = tex;
        return tex;
    }

    /// <summary>
    /// Makes a texture with a one-pixel border and a solid fill. Results are not cached, so each
    /// InitStyles pass creates new ones.
    /// </summary>
    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        // Ensure minimum texture dimensions to avoid NinePatch slicing crashes
        w = Mathf.Max(4, w);
        // Both sides are held at 4 pixels or more, so there is always interior fill inside the
        // border.
        h = Mathf.Max(4, h);

        Color[] pix = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Pixels on the outer row or column are border: an 8×8 texture has 28 border
                // pixels and 36 fill pixels.
                bool isBorder = x == 0 || x == w - 1 || y == 0 || y == h - 1;
                pix[y * w + x] = isBorder ? border : fill;
            }
        }
        Texture2D tex = new Texture2D(w, h);
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }
}

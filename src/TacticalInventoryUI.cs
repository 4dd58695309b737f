/*
 * Builds and manages the local player's starting inventory kit on the owning client. At spawn the
 * component registers itself as LocalInstance, resets the static UI-open flags, caches sibling
 * components and calls InitializeStarterGear. That method takes its items either from a confirmed
 * lobby loadout, charged for when forced, or from GenerateWorstFallbackGear, which picks the
 * weakest items suited to the operator skin. Items that are not equipped are placed into the
 * backpack grid. Backpack magazines are then filled from backpack ammo boxes in the order
 * GetPriorityMagazineList sets and GetCandidateAmmoBoxes ranks, an explosive is moved to the
 * tactical slot, and up to five distinct consumables or grenades are put on the quick hotbars.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;

[RequireComponent(typeof(NetworkObject))]
[RequireComponent(typeof(TacticalShopUI))]
public partial class TacticalInventoryUI : NetworkBehaviour
{
    /// <summary>
    /// Set only on the owning client, in both OnNetworkSpawn and Start. OnDestroy clears it only
    /// while it still points at this instance, so destroying some other instance leaves the current
    /// one in place.
    /// </summary>
    public static TacticalInventoryUI LocalInstance { get; private set; }

    [Header("Дебаг")]
    public bool showDebug = false; 
    public ItemData defaultAmmoBoxData;

    [Header("Содержимое инвентаря")]
    public InventoryItem equippedPrimary;
    public InventoryItem equippedSecondary;
    public InventoryItem equippedPistol;
    public InventoryItem equippedHelmet; 
    public InventoryItem equippedVest;
    public InventoryItem equippedTactical;

    [Header("Авто-функции")]
    public bool autoLoadMags = false;

    /// <summary>
    /// Static, so it is shared by every instance and outlives any single one; OnNetworkSpawn resets
    /// it to false together with the shop, mod and escape-menu flags.
    /// </summary>
    public static bool IsLocalOpen = false;
    private LootContainer _lootingContainer;

    public InventoryItem _corpsePrimary, _corpseSecondary, _corpsePistol, _corpseHelmet, _corpseVest, _corpseTactical;

    private InventoryItem _armorSwapItem;
    private InventoryItem _draggedItem;
    private Vector2 _dragOffset;
    private int _originalX, _originalY, _dragSource;

    private bool _showContext = false;
    private Vector2 _contextPos;
    private InventoryItem _contextTarget;
    private float _notifTimer;
    private const float REFERENCE_HEIGHT = 1080f;

    private ActionType _currentAction = ActionType.None;
    private InventoryItem _actionTargetItem;
    private InventoryItem _actionSourceItem; 
    private float _actionStartTime = 0f;
    private float _actionDuration = 0f;
    private float _visualProgress = 0f;
    private int _roundsToProcessTotal = 1; 
    private int _roundsProcessedCount = 0; 
    private bool _isPackingCycleStarted = false;
    private float _medkitHpAccumulator = 0f;
    private float _hungerActionAccumulator = 0f;
    private float _waterActionAccumulator = 0f;
    private float _staminaActionAccumulator = 0f;
    private float _armorActionAccumulator = 0f;
    private float _ammoActionAccumulator = 0f;
    private float _nextAmmoSoundTime = 0f;
    private PlayerCombat _combat;
    private PlayerWeaponViewModel _viewModel;
    private Camera _cam;
    private PlayerSoundManager _soundManager;
    [Header("Настройки подбора")]
    private PickupItem _hoveredWorldItem;
    private LootContainer _hoveredContainer;
    private EnemyAI _hoveredCivilian;
    public LayerMask pickupLayer;
    private GUIStyle _slotHeaderStyle, _slotSubStyle, _titleGoldStyle, _headerKhakiStyle, _textLightStyle, _textDimStyle, _hpStatusStyle;
    private GUIStyle _btnStyle, _subtleBtnStyle, _subtleActiveBtnStyle, _contextBtnStyle;
    private GUIStyle _contextHeaderStyle, _hbNumberStyle, _hbTagStyle;
    private GUIStyle _tooltipTitleStyle, _tooltipBodyStyle, _tooltipDescStyle;
    private bool _stylesInit;
    private bool _wasGameActive;
    /// <summary>
    /// Guards InitializeStarterGear so an unforced call builds the kit only once per instance.
    /// </summary>
    private bool _starterGearGranted = false;
    
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            LocalInstance = this;
            // Grid sizes are fixed here, before the kit is placed; Start sets the same values, so
            // whichever of the two runs first leaves the same grid.
            containerCols = 10;
            corpsePackRows = 5;
            crateRows = 8;
            // These flags are static and can still hold an open state left by an earlier instance,
            // so clearing them keeps a new spawn from starting with an inventory, shop, mod or
            // escape menu marked open.
            IsLocalOpen = false; 
            TacticalShopUI.IsLocalOpen = false;
            TacticalModUI.IsLocalOpen = false; 
            NetworkMenu.IsEscMenuOpen = false; 
            _combat = GetComponent<PlayerCombat>();
            _viewModel = GetComponent<PlayerWeaponViewModel>();
            _soundManager = GetComponent<PlayerSoundManager>();
            // The search includes inactive children because of the true argument; when the player
            // has no child camera, the shared PlayerController.LocalCamera is used.
            _cam = GetComponentInChildren<Camera>(true);
            if (_cam == null) _cam = PlayerController.LocalCamera;
            // Runs after _combat is cached, so the kit's closing AutoSelectFirstAvailableWeapon
            // call can reach the combat component from here.
            InitializeStarterGear();
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (LocalInstance == this) LocalInstance = null;
    }

    /// <summary>
    /// Repeats the owner setup from OnNetworkSpawn but caches only the view model; the
    /// _starterGearGranted guard keeps the second of the two calls from rebuilding the kit.
    /// </summary>
    void Start()
    {
        if (IsOwner) 
        { 
            LocalInstance = this;
            containerCols = 10; 
            corpsePackRows = 5;
            crateRows = 8;
            _viewModel = GetComponent<PlayerWeaponViewModel>(); 
            InitializeStarterGear();
        }
    }

    /// <summary>
    /// Chooses the skin list from the PlayerSkinManager on this object or, failing that, from the
    /// first NetworkMenu in the scene. The index is tried in order from the menu's static
    /// selection, then the saved profile's operator index, then the manager's networked index.
    /// Example: four skins, SelectedSkinIndex -1 and profile index 2 gives skins[2]; if that entry
    /// is null, skins[0] is returned. Returns null only when no source has any skins.
    /// </summary>
    private SkinData GetSelectedSkinData()
    {
        SkinData[] availableSkins = null;
        PlayerSkinManager manager = GetComponent<PlayerSkinManager>();
        if (manager != null && manager.availableSkins != null && manager.availableSkins.Length > 0)
        {
            availableSkins = manager.availableSkins;
        }
        else
        {
            NetworkMenu menu = FindFirstObjectByType<NetworkMenu>();
            if (menu != null && menu.availableSkins != null && menu.availableSkins.Length > 0)
            {
                availableSkins = menu.availableSkins;
            }
        }

        if (availableSkins != null && availableSkins.Length > 0)
        {
            int activeIndex = NetworkMenu.SelectedSkinIndex;
            
            if (activeIndex < 0 || activeIndex >= availableSkins.Length)
            {
                if (EconomyManager.Profile != null)
                {
                    activeIndex = EconomyManager.Profile.selectedOperatorIndex;
                }
            }
            
            if (activeIndex < 0 || activeIndex >= availableSkins.Length)
            {
                // The manager can be null here when the skin list came from the NetworkMenu
                // instead.
                if (manager != null)
                {
                    activeIndex = manager.currentSkinIndex.Value;
                }
            }
            
            if (activeIndex >= 0 && activeIndex < availableSkins.Length && availableSkins[activeIndex] != null)
            {
                return availableSkins[activeIndex];
            }
            // Element 0 is the fallback even when every index is out of range, and it is not
            // null-checked.
            return availableSkins[0];
        }
        return null;
    }

    public void InitializeStarterGear(bool force = false)
    {
        // Runs once per instance unless forced. Start and OnNetworkSpawn both call this, and the
        // flag keeps the second call from clearing the kit. With force set (the match start),
        // everything is wiped and rebuilt, and a confirmed loadout is charged for that match.
        if (_starterGearGranted && !force) return;
        _starterGearGranted = true;
        
        // All six slots, the backpack and the five hotbars are cleared first so a forced rebuild
        // never mixes old and new items.
        equippedPrimary = null;
        equippedSecondary = null;
        equippedPistol = null;
        equippedHelmet = null;
        equippedVest = null;
        equippedTactical = null;
        backpackItems.Clear();
        for (int i = 0; i < 5; i++) quickHotbars[i] = null;

        List<InventoryItem> unequippedItems = new List<InventoryItem>();

        // The lobby loadout is used only when it is confirmed and holds at least one entry;
        // otherwise the fallback generator supplies the kit.
        if (LobbyLoadoutUI.IsLoadoutConfirmed && LobbyLoadoutUI.SavedLoadout != null && LobbyLoadoutUI.SavedLoadout.Count > 0)
        {
            // 1. Deduct money once per match, at its start (forced)
            int totalCost = LobbyLoadoutUI.GetTotalLoadoutCost();
            if (force && EconomyManager.Instance != null)
            {
                EconomyManager.Instance.RemoveMoneyLocal(totalCost);
            }
            else if (force && EconomyManager.Profile != null)
            {
                // Without an EconomyManager instance the profile is edited directly, and the
                // result is clamped at zero and saved. Example: 500 money against an 800 cost
                // leaves 0, not -300.
                EconomyManager.Profile.totalMoney = Mathf.Max(0, EconomyManager.Profile.totalMoney - totalCost);
                EconomyManager.SaveProfile();
            }

            // 2. Cache selected magazines for perfect caliber matching
            Dictionary<AmmoCategory, ItemData> selectedMags = new Dictionary<AmmoCategory, ItemData>();
            // Only the first magazine entry per ammo category is cached, so when two chosen
            // magazines share a category, weapons get the earlier one attached; the later one is
            // still granted as a loose item.
            foreach (var entry in LobbyLoadoutUI.SavedLoadout)
            {
                if (entry != null && entry.itemData != null)
                {
                    if (entry.itemData.type == ItemType.Magazine || entry.itemData is MagazineData)
                    {
                        AmmoCategory cat = entry.itemData.GetEffectiveAmmoCategory();
                        if (cat != AmmoCategory.None && !selectedMags.ContainsKey(cat))
                        {
                            selectedMags[cat] = entry.itemData;
                        }
                    }
                }
            }

            // 3. Grant all items
            foreach (var entry in LobbyLoadoutUI.SavedLoadout)
            {
                if (entry == null || entry.itemData == null || entry.quantity <= 0) continue;
                ItemData data = entry.itemData;

                // For ammo boxes the entry quantity counts rounds, not boxes: they are split into
                // boxes of at most cap rounds. Example: 70 rounds with maxCapacity 30 gives boxes
                // of 30, 30 and 10; maxCapacity 0 falls back to 30 per box.
                if (data.type == ItemType.AmmoBox)
                {
                    int qty = entry.quantity;
                    int cap = data.maxCapacity > 0 ? data.maxCapacity : 30;
                    while (qty > 0)
                    {
                        int take = Mathf.Min(qty, cap);
                        InventoryItem box = new InventoryItem(data, 0, 0, take, "");
                        box.isInspected = true;
                        unequippedItems.Add(box);
                        qty -= take;
                    }
                    continue;
                }

                // For every other type the quantity counts whole items, each built separately.
                for (int n = 0; n < entry.quantity; n++)
                {
                    // Non-magazine items start at full capacity, or 1 charge when they have none.
                    // Magazines start empty so the later AutoFillMagazinesFromInventory pass loads
                    // them from the granted boxes.
                    int initialCharges = data.maxCapacity > 0 ? data.maxCapacity : 1;
                    if (data.type == ItemType.Magazine || data is MagazineData)
                    {
                        initialCharges = 0;
                    }
                    InventoryItem newItem = new InventoryItem(data, 0, 0, initialCharges, "");
                    newItem.isInspected = true;
                    
                    if (data.type == ItemType.Weapon && data is WeaponData wd)
                    {
                        AmmoCategory wpnCat = wd.GetEffectiveAmmoCategory();
                        ItemData wpnAmmoBoxTemplate = wd.ammoBoxTemplate;
                        
                        // Match selected ammo box from SavedLoadout
                        if (LobbyLoadoutUI.SavedLoadout != null)
                        {
                            // Takes the first ammo-box entry in loadout order whose caliber
                            // matches the weapon's caliber or, for a weapon with no caliber, whose
                            // ammo category matches. With no match, the weapon's own
                            // ammoBoxTemplate is kept.
                            LoadoutItemEntry matchingAmmoEntry = LobbyLoadoutUI.SavedLoadout.Find(e => 
                                e != null && e.itemData != null && e.itemData.type == ItemType.AmmoBox && 
                                ((wd.caliber != AmmoCaliber.None && e.itemData.caliber == wd.caliber) || 
                                 (wd.caliber == AmmoCaliber.None && e.itemData.GetEffectiveAmmoCategory() == wpnCat)));
                            if (matchingAmmoEntry != null)
                            {
                                wpnAmmoBoxTemplate = matchingAmmoEntry.itemData;
                            }
                        }

                        if (!wd.noMagazineRequired)
                        {
                            // Match selected magazine or default
                            ItemData mDef = wd.defaultMagazine;
                            if (selectedMags.TryGetValue(wpnCat, out ItemData chosenMag) && chosenMag != null)
                            {
                                // Verify perfect caliber match or compatibility
                                if (wd.caliber == AmmoCaliber.None || chosenMag.caliber == AmmoCaliber.None || chosenMag.caliber == wd.caliber)
                                {
                                    mDef = chosenMag;
                                }
                            }

                            if (mDef != null)
                            {
                                // The attached magazine sits outside the grid at -1,-1 and starts
                                // full, loaded with the ammo type matched above.
                                newItem.attachedMagazine = new InventoryItem(mDef, -1, -1, mDef.maxCapacity, "");
                                newItem.attachedMagazine.loadedAmmoData = wpnAmmoBoxTemplate;
                                newItem.attachedMagazine.isInspected = true;
                            }
                        }
                        else
                        {
                            // Weapons that need no magazine keep their rounds and ammo type on the
                            // weapon item itself.
                            newItem.attachedMagazine = null;
                            newItem.currentAmmo = wd.maxCapacity;
                            newItem.loadedAmmoData = wpnAmmoBoxTemplate;
                            newItem.isInspected = true;
                        }
                    }

                    bool equipped = false;
                    if (data.type == ItemType.Weapon && data is WeaponData wData)
                    {
                        // A pistol goes to the pistol slot when it is free and otherwise falls
                        // through to primary, then secondary. Example: with the pistol slot
                        // filled, a second pistol becomes the primary if that slot is empty. A
                        // weapon that finds all its slots taken stays unequipped and goes to the
                        // backpack.
                        if (wData.category == WeaponCategory.Pistol && equippedPistol == null) { equippedPistol = newItem; equipped = true; }
                        else if (equippedPrimary == null) { equippedPrimary = newItem; equipped = true; }
                        else if (equippedSecondary == null) { equippedSecondary = newItem; equipped = true; }
                    }
                    else if ((data.equipSlot == EquipSlot.Helmet || data.itemName.ToLower().Contains("helmet")) && equippedHelmet == null)
                    {
                        if (newItem.currentAmmo <= 0 && data.maxCapacity > 0) newItem.currentAmmo = data.maxCapacity; 
                        equippedHelmet = newItem; 
                        equipped = true; 
                    }
                    else if ((data.equipSlot == EquipSlot.Vest || (!data.itemName.ToLower().Contains("helmet") && (data.type == ItemType.Armor || data.itemName.ToLower().Contains("vest") || data.itemName.ToLower().Contains("armor")))) && equippedVest == null)
                    {
                        if (newItem.currentAmmo <= 0 && data.maxCapacity > 0) newItem.currentAmmo = data.maxCapacity; 
                        equippedVest = newItem; 
                        equipped = true; 
                    }
                    else if (data.type == ItemType.Explosive || data.equipSlot == EquipSlot.Tactical || data is ExplosiveData)
                    {
                        // Only the first explosive or tactical item is equipped here; later ones
                        // stay unequipped and go to the backpack.
                        if (equippedTactical == null) 
                        { 
                            equippedTactical = newItem; 
                            equippedTactical.gridX = -1; 
                            equippedTactical.gridY = -1; 
                            equipped = true; 
                        }
                    }

                    if (!equipped)
                    {
                        unequippedItems.Add(newItem);
                    }
                }
            }
        }
        else
        {
            // FALLBACK: Give worst items based on selected skin class
            GenerateWorstFallbackGear(unequippedItems);
        }

        // Now place all unequipped items into the main backpack grid
        foreach (var uItem in unequippedItems)
        {
            if (uItem == null || uItem.data == null) continue;
            uItem.isInspected = true;

            // Items that TryAddExistingItem accepts are taken care of there, and the grid scan is
            // skipped for them.
            if (TryAddExistingItem(uItem)) continue;

            // Find a free spot in the backpack grid
            bool placed = false;
            // Scans rows top to bottom and columns left to right, so each item lands at the first
            // top-left position where it fits. The loop bounds stop an item from crossing the grid
            // edge. An item that fits nowhere is not added to the backpack.
            for (int y = 0; y <= backpackRows - uItem.data.gridHeight && !placed; y++)
            {
                for (int x = 0; x <= backpackCols - uItem.data.gridWidth && !placed; x++)
                {
                    if (CanFit(uItem, x, y, backpackItems, backpackCols, backpackRows))
                    {
                        uItem.gridX = x;
                        uItem.gridY = y;
                        backpackItems.Add(uItem);
                        placed = true;
                    }
                }
            }
        }

        // Fill backpack magazines from backpack ammo boxes
        AutoFillMagazinesFromInventory();

        // Auto-assign an explosive item (like a grenade) to the tactical slot if none is equipped
        if (equippedTactical == null)
        {
            // The fallback generator never fills the tactical slot, so this is where a fallback
            // kit, or a loadout that placed its explosive in the backpack, gets one. The item is
            // removed from the grid and marked with -1,-1.
            InventoryItem explosiveItem = backpackItems.Find(b => b != null && b.data != null && (b.data.type == ItemType.Explosive || b.data is ExplosiveData));
            if (explosiveItem != null)
            {
                backpackItems.Remove(explosiveItem);
                equippedTactical = explosiveItem;
                equippedTactical.gridX = -1;
                equippedTactical.gridY = -1;
            }
        }

        // Assign key items to hotbar/quick slots
        HashSet<string> usedNames = new HashSet<string>();
        int slotIdx = 0;
        foreach (var bItem in backpackItems)
        {
            if (bItem == null || bItem.data == null) continue;
            bItem.isInspected = true;

            if (!usedNames.Contains(bItem.data.itemName))
            {
                bool isGrenade = bItem.data.type == ItemType.Explosive || bItem.data is ExplosiveData || bItem.data.equipSlot == EquipSlot.Tactical;
                bool isMedkit = (bItem.data is MedkitData mk1 && mk1.IsMedical && !bItem.data.itemName.ToLower().Contains("zip")) || 
                                (bItem.data.type == ItemType.Medkit && !bItem.data.itemName.ToLower().Contains("zip"));
                bool isProvision = (bItem.data is MedkitData mk2 && mk2.IsProvision) || 
                                   bItem.data.type == ItemType.Food || 
                                   bItem.data.type == ItemType.Drink;
                bool isStim = bItem.data is MedkitData mk3 && mk3.IsStimulant;
                bool isPatch = bItem.data is MedkitData mk4 && mk4.IsArmorRepair;

                if ((isMedkit || isProvision || isStim || isPatch || isGrenade) && slotIdx < 5)
                {
                    quickHotbars[slotIdx] = bItem;
                    usedNames.Add(bItem.data.itemName);
                    slotIdx++;
                }
            }
        }

        // _combat is cached only in OnNetworkSpawn, so a call that runs before it skips the weapon
        // selection.
        if (_combat != null)
        {
            _combat.AutoSelectFirstAvailableWeapon();
        }
    }

    /// <summary>
    /// Writes the weapon and armour slots directly and adds the spare magazine, ammo boxes and
    /// medical item to the caller's list for grid placement. The item pool is allGameItems followed
    /// by the shop's lists, de-duplicated by itemName, so the first source that registers a name
    /// wins. Returns early when the pool is empty.
    /// </summary>
    public void GenerateWorstFallbackGear(List<InventoryItem> unequippedItems)
    {
        if (unequippedItems == null) return;

        SkinData skin = GetSelectedSkinData();
        
        List<ItemData> allItems = new List<ItemData>();
        HashSet<string> uniqueNames = new HashSet<string>();

        void TryRegisterItem(ItemData d)
        {
            if (d != null && !string.IsNullOrEmpty(d.itemName) && uniqueNames.Add(d.itemName))
            {
                allItems.Add(d);
            }
        }

        if (allGameItems != null)
        {
            foreach (var d in allGameItems) TryRegisterItem(d);
        }

        TacticalShopUI shopRef = GetComponent<TacticalShopUI>();
        if (shopRef != null)
        {
            if (shopRef.weaponsList != null) foreach (var e in shopRef.weaponsList) if (e != null) TryRegisterItem(e.itemData);
            if (shopRef.ammoList != null) foreach (var e in shopRef.ammoList) if (e != null) TryRegisterItem(e.itemData);
            if (shopRef.magazinesList != null) foreach (var e in shopRef.magazinesList) if (e != null) TryRegisterItem(e.itemData);
            if (shopRef.armorList != null) foreach (var e in shopRef.armorList) if (e != null) TryRegisterItem(e.itemData);
            if (shopRef.medsList != null) foreach (var e in shopRef.medsList) if (e != null) TryRegisterItem(e.itemData);
            if (shopRef.provisionsList != null) foreach (var e in shopRef.provisionsList) if (e != null) TryRegisterItem(e.itemData);
            if (shopRef.miscList != null) foreach (var e in shopRef.miscList) if (e != null) TryRegisterItem(e.itemData);
        }

        if (allItems.Count == 0) return;

        // 1. Determine preferred weapon class based on selected skin/class
        WeaponCategory preferredCategory = WeaponCategory.Assault;
        if (skin != null)
        {
            if (skin.masteries != null && skin.masteries.Length > 0)
            {
                // A skin with masteries picks one of their categories at random; otherwise its
                // operator class is mapped to a category. Any other class, or a null skin, keeps
                // Assault.
                preferredCategory = skin.masteries[UnityEngine.Random.Range(0, skin.masteries.Length)].category;
            }
            else
            {
                switch (skin.operatorClass)
                {
                    case OperatorClass.Breacher:  preferredCategory = WeaponCategory.SMG; break;
                    case OperatorClass.Trooper:   preferredCategory = WeaponCategory.Assault; break;
                    case OperatorClass.Overwatch: preferredCategory = WeaponCategory.Sniper; break;
                    case OperatorClass.Gunner:    preferredCategory = WeaponCategory.LMG; break;
                }
            }
        }

        // 2. Gather weapons matching preferred category
        List<WeaponData> availableWeapons = new List<WeaponData>();
        foreach (var d in allItems)
        {
            if (d is WeaponData wd && wd.category == preferredCategory)
            {
                availableWeapons.Add(wd);
            }
        }
        
        // If no weapon of preferred category exists, fallback to ALL weapons
        if (availableWeapons.Count == 0)
        {
            foreach (var d in allItems)
            {
                if (d is WeaponData wd)
                {
                    availableWeapons.Add(wd);
                }
            }
        }

        if (availableWeapons.Count > 0)
        {
            // Sort available weapons from weakest to strongest
            availableWeapons.Sort((a, b) => {
                if (a == null || b == null) return 0;
                // Each weapon is ranked by damage × (60 / fireRate), with fireRate clamped to at
                // least 0.01 to avoid dividing by zero. Example: damage 30 at fireRate 600 gives
                // 3, and damage 50 at 300 gives 10, so the first sorts as weaker.
                float damagePerMagA = a.damage * (60f / Mathf.Max(0.01f, a.fireRate));
                float damagePerMagB = b.damage * (60f / Mathf.Max(0.01f, b.fireRate));
                return damagePerMagA.CompareTo(damagePerMagB);
            });

            // Pick one of the 1st, 2nd, or 3rd weakest weapons
            int choices = Mathf.Min(3, availableWeapons.Count);
            // Random.Range with int arguments excludes its upper bound, so the pick is one of the
            // up to three lowest-ranked weapons.
            WeaponData chosenWeapon = availableWeapons[UnityEngine.Random.Range(0, choices)];

            if (chosenWeapon != null)
            {
                // The weapon's currentAmmo starts at its maxCapacity, or 1 when that is zero.
                int initMags = chosenWeapon.maxCapacity > 0 ? chosenWeapon.maxCapacity : 1;
                InventoryItem wpnItem = new InventoryItem(chosenWeapon, 0, 0, initMags, "");
                wpnItem.isInspected = true;

                if (chosenWeapon.category == WeaponCategory.Pistol)
                {
                    equippedPistol = wpnItem;
                }
                else
                {
                    equippedPrimary = wpnItem;
                }

                // Match ammo boxes under the same caliber (choosing the weakest penetration tier)
                AmmoCategory wpnCat = chosenWeapon.GetEffectiveAmmoCategory();
                ItemData wpnAmmoBoxTemplate = null;
                List<ItemData> ammoBoxes = new List<ItemData>();
                // Boxes are matched by caliber when the weapon has one and by ammo category
                // otherwise. The weapon's ammoBoxTemplate is the fallback, and after sorting the
                // lowest-penetration box is used.
                foreach (var d in allItems)
                {
                    if (d != null && d.type == ItemType.AmmoBox)
                    {
                        if (chosenWeapon.caliber != AmmoCaliber.None)
                        {
                            if (d.caliber == chosenWeapon.caliber) ammoBoxes.Add(d);
                        }
                        else
                        {
                            if (d.GetEffectiveAmmoCategory() == wpnCat) ammoBoxes.Add(d);
                        }
                    }
                }
                if (ammoBoxes.Count == 0 && chosenWeapon.ammoBoxTemplate != null)
                {
                    ammoBoxes.Add(chosenWeapon.ammoBoxTemplate);
                }
                if (ammoBoxes.Count > 0)
                {
                    // Sort by penetration ascending
                    ammoBoxes.Sort((a, b) => a.ammoPenetration.CompareTo(b.ammoPenetration));
                    wpnAmmoBoxTemplate = ammoBoxes[0]; // Weakest penetration rating
                }

                // Issue worst magazine with worst ammo
                if (!chosenWeapon.noMagazineRequired)
                {
                    // The default magazine is listed first, and Contains keeps it from being added
                    // twice when it also matches by caliber or category.
                    List<ItemData> magCandidates = new List<ItemData>();
                    if (chosenWeapon.defaultMagazine != null)
                    {
                        magCandidates.Add(chosenWeapon.defaultMagazine);
                    }
                    foreach (var d in allItems)
                    {
                        if (d != null && (d.type == ItemType.Magazine || d is MagazineData))
                        {
                            bool isMatch = false;
                            if (chosenWeapon.caliber != AmmoCaliber.None)
                            {
                                isMatch = d.caliber == chosenWeapon.caliber || (d.caliber == AmmoCaliber.None && d.GetEffectiveAmmoCategory() == wpnCat);
                            }
                            else
                            {
                                isMatch = d.GetEffectiveAmmoCategory() == wpnCat;
                            }
                            if (isMatch && !magCandidates.Contains(d))
                            {
                                magCandidates.Add(d);
                            }
                        }
                    }
                    if (magCandidates.Count > 0)
                    {
                        // Sort magazines ascending by size
                        magCandidates.Sort((a, b) => a.maxCapacity.CompareTo(b.maxCapacity));
                        // After the ascending sort, one of the two smallest magazines is picked.
                        // Example: capacities 20, 30 and 40 give either 20 or 30.
                        int magChoices = Mathf.Min(2, magCandidates.Count);
                        ItemData wpnMagDef = magCandidates[UnityEngine.Random.Range(0, magChoices)];

                        if (wpnMagDef != null)
                        {
                            // Both the attached and the spare magazine are created full. Because
                            // of that, GetPriorityMagazineList skips them and the later fill pass
                            // leaves them alone.
                            InventoryItem magItem = new InventoryItem(wpnMagDef, 0, 0, wpnMagDef.maxCapacity, "");
                            magItem.loadedAmmoData = wpnAmmoBoxTemplate;
                            magItem.isInspected = true;
                            wpnItem.attachedMagazine = magItem;

                            InventoryItem spareMag = new InventoryItem(wpnMagDef, 0, 0, wpnMagDef.maxCapacity, "");
                            spareMag.loadedAmmoData = wpnAmmoBoxTemplate;
                            spareMag.isInspected = true;
                            unequippedItems.Add(spareMag);
                        }
                    }
                }
                else
                {
                    wpnItem.attachedMagazine = null;
                    wpnItem.currentAmmo = chosenWeapon.maxCapacity;
                    wpnItem.loadedAmmoData = wpnAmmoBoxTemplate;
                    wpnItem.isInspected = true;
                }

                // Issue massive amounts of worst ammo boxes
                if (wpnAmmoBoxTemplate != null)
                {
                    // The 240 rounds are split by box capacity. Example: capacity 60 gives four
                    // boxes; capacity 0 uses 30 per box and gives eight.
                    int totalAmmo = 240; // Large enough ammo for a full raid
                    int capPerBox = wpnAmmoBoxTemplate.maxCapacity > 0 ? wpnAmmoBoxTemplate.maxCapacity : 30;
                    while (totalAmmo > 0)
                    {
                        int take = Mathf.Min(totalAmmo, capPerBox);
                        InventoryItem ammoBox = new InventoryItem(wpnAmmoBoxTemplate, 0, 0, take, "");
                        ammoBox.isInspected = true;
                        unequippedItems.Add(ammoBox);
                        totalAmmo -= take;
                    }
                }
            }
        }

        // 4. Match worst armor (lowest durability/capacity)
        List<ItemData> helmets = new List<ItemData>();
        List<ItemData> vests = new List<ItemData>();
        foreach (var d in allItems)
        {
            if (d == null) continue;
            // An item is a helmet by equip slot or name; otherwise it is a vest by slot, type
            // Armor or "vest" in its name. Each item lands in at most one list.
            if (d.equipSlot == EquipSlot.Helmet || d.itemName.ToLower().Contains("helmet"))
                helmets.Add(d);
            else if (d.equipSlot == EquipSlot.Vest || d.type == ItemType.Armor || d.itemName.ToLower().Contains("vest"))
                vests.Add(d);
        }

        if (helmets.Count > 0)
        {
            // The helmet with the smallest maxCapacity is equipped at full durability, replacing
            // whatever the slot held.
            helmets.Sort((a, b) => a.maxCapacity.CompareTo(b.maxCapacity));
            equippedHelmet = new InventoryItem(helmets[0], 0, 0, helmets[0].maxCapacity, "");
            equippedHelmet.isInspected = true;
        }

        if (vests.Count > 0)
        {
            vests.Sort((a, b) => a.maxCapacity.CompareTo(b.maxCapacity));
            equippedVest = new InventoryItem(vests[0], 0, 0, vests[0].maxCapacity, "");
            equippedVest.isInspected = true;
        }

        // 5. Issue minimal medical supplies
        List<ItemData> basicMedicals = new List<ItemData>();
        foreach (var d in allItems)
        {
            // Medical items whose names contain "zip" are excluded. After the ascending sort the
            // item with the smallest capacity is issued, with 50 charges when its capacity is
            // zero.
            if (d != null && d is MedkitData mk && mk.IsMedical && !d.itemName.ToLower().Contains("zip") && d.itemName != "Zip Ties")
            {
                basicMedicals.Add(d);
            }
        }
        if (basicMedicals.Count > 0)
        {
            // Sort by capacity ascending
            basicMedicals.Sort((a, b) => a.maxCapacity.CompareTo(b.maxCapacity));
            ItemData bestBasicMed = basicMedicals[0];
            if (bestBasicMed != null)
            {
                int cap = bestBasicMed.maxCapacity > 0 ? bestBasicMed.maxCapacity : 50;
                InventoryItem medItem = new InventoryItem(bestBasicMed, 0, 0, cap, "");
                medItem.isInspected = true;
                unequippedItems.Add(medItem);
            }
        }
    }

    /// <summary>
    /// Returns the backpack magazines that are not yet full, in fill priority: those matching the
    /// primary's ammo category, then the secondary's, then the pistol's, then every other magazine.
    /// The registered set places each magazine only once, at its earliest pass. A magazine must be
    /// a MagazineData and have type Magazine to qualify. Attached magazines are not in the backpack
    /// list, so they are never included.
    /// </summary>
    private List<InventoryItem> GetPriorityMagazineList()
    {
        List<InventoryItem> orderedMags = new List<InventoryItem>();
        HashSet<InventoryItem> registered = new HashSet<InventoryItem>();

        void TryRegister(InventoryItem mag)
        {
            if (mag == null || mag.data == null || mag.data.type != ItemType.Magazine) return;
            if (registered.Add(mag))
            {
                // Full magazines are still registered, so later passes skip them without adding
                // them.
                if (mag.currentAmmo < mag.data.maxCapacity)
                {
                    orderedMags.Add(mag);
                }
            }
        }

        // Priority 1: Primary weapon mags
        if (equippedPrimary != null && equippedPrimary.data is WeaponData primaryWpn && !primaryWpn.noMagazineRequired)
        {
            AmmoCategory cat = primaryWpn.GetEffectiveAmmoCategory();
            foreach (var bItem in backpackItems)
            {
                if (bItem != null && bItem.data is MagazineData && bItem.data.GetEffectiveAmmoCategory() == cat)
                    TryRegister(bItem);
            }
        }

        // Priority 2: Secondary weapon mags
        if (equippedSecondary != null && equippedSecondary.data is WeaponData secWpn && !secWpn.noMagazineRequired)
        {
            AmmoCategory cat = secWpn.GetEffectiveAmmoCategory();
            foreach (var bItem in backpackItems)
            {
                if (bItem != null && bItem.data is MagazineData && bItem.data.GetEffectiveAmmoCategory() == cat)
                    TryRegister(bItem);
            }
        }

        // Priority 3: Pistol mags
        if (equippedPistol != null && equippedPistol.data is WeaponData pstWpn && !pstWpn.noMagazineRequired)
        {
            AmmoCategory cat = pstWpn.GetEffectiveAmmoCategory();
            foreach (var bItem in backpackItems)
            {
                if (bItem != null && bItem.data is MagazineData && bItem.data.GetEffectiveAmmoCategory() == cat)
                    TryRegister(bItem);
            }
        }

        // Priority 4: All other mags in backpack
        foreach (var bItem in backpackItems)
        {
            if (bItem != null && bItem.data is MagazineData)
                TryRegister(bItem);
        }

        return orderedMags;
    }

    /// <summary>
    /// Collects non-empty backpack ammo boxes of the given category. The caliber filter applies
    /// only when both the box and the requested caliber are set. When specific ammo is required,
    /// only boxes with that exact data pass.
    /// </summary>
    private List<InventoryItem> GetCandidateAmmoBoxes(AmmoCategory category, ItemData requiredSpecificAmmo = null, AmmoCaliber requiredCaliber = AmmoCaliber.None)
    {
        List<InventoryItem> candidates = new List<InventoryItem>();
        if (backpackItems == null) return candidates;

        foreach (var bItem in backpackItems)
        {
            if (bItem != null && bItem.data != null && bItem.data.type == ItemType.AmmoBox && bItem.currentAmmo > 0)
            {
                if (bItem.data.GetEffectiveAmmoCategory() == category)
                {
                    if (requiredCaliber != AmmoCaliber.None && bItem.data.caliber != AmmoCaliber.None && bItem.data.caliber != requiredCaliber) continue;
                    
                    if (requiredSpecificAmmo != null)
                    {
                        if (bItem.data == requiredSpecificAmmo) candidates.Add(bItem);
                    }
                    else
                    {
                        candidates.Add(bItem);
                    }
                }
            }
        }

        // Priority: 1. AmmoPenetration descending 2. Damage descending 3. AmmoCount descending
        candidates.Sort((a, b) => {
            int cmp = b.data.ammoPenetration.CompareTo(a.data.ammoPenetration);
            if (cmp != 0) return cmp;
            int dmgCmp = b.data.ammoDamageMultiplier.CompareTo(a.data.ammoDamageMultiplier);
            if (dmgCmp != 0) return dmgCmp;
            return b.currentAmmo.CompareTo(a.currentAmmo);
        });

        return candidates;
    }

    private void AutoFillMagazinesFromInventory()
    {
        if (backpackItems == null) return;

        var magsToLoad = GetPriorityMagazineList();

        // Each magazine is filled as far as the boxes allow before the next one is served, so
        // higher-priority magazines take the best boxes first.
        foreach (var mag in magsToLoad)
        {
            AmmoCategory magCategory = mag.data.GetEffectiveAmmoCategory();
            AmmoCaliber magCal = mag.data.caliber;
            
            while (mag.currentAmmo < mag.data.maxCapacity)
            {
                // A magazine that already holds rounds accepts only its current ammo type, so
                // types never mix in one magazine. An empty magazine takes the top-ranked box of
                // any type.
                ItemData requiredAmmo = mag.currentAmmo > 0 ? mag.loadedAmmoData : null;
                var candidates = GetCandidateAmmoBoxes(magCategory, requiredAmmo, magCal);

                if (candidates.Count == 0) break;

                InventoryItem ammoBox = candidates[0];
                // Moves as many rounds as the magazine has room for or the box holds. Example: a
                // 30-round magazine holding 10 and a box of 12 gives taken = 12, leaving 22 in the
                // magazine and an empty box.
                int taken = Mathf.Min(mag.data.maxCapacity - mag.currentAmmo, ammoBox.currentAmmo);

                mag.currentAmmo += taken;
                ammoBox.currentAmmo -= taken;
                mag.loadedAmmoData = ammoBox.data;

                // Emptied boxes are removed from the backpack; GetCandidateAmmoBoxes also skips
                // empty boxes. The loop ends when the magazine is full or no matching box remains.
                if (ammoBox.currentAmmo <= 0)
                {
                    backpackItems.Remove(ammoBox);
                }
            }
        }
    }

    /// <summary>
    /// Flips the flag and reports the new state. The click plays only when the sound manager was
    /// cached, which happens in OnNetworkSpawn.
    /// </summary>
    public void ToggleAutoLoadMags()
    {
        autoLoadMags = !autoLoadMags;
        Notify(autoLoadMags ? "AUTO-MAG RELOAD: ENABLED [2]" : "AUTO-MAG RELOAD: DISABLED [2]");
        if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
    }
}

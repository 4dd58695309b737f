/*
 * Draws a scaled IMGUI shop window for the owning client. Items from eight serialized catalogue
 * lists are priced, grouped into collapsible categories, picked with per-card quantity controls
 * and collected in a cart. CalculateAutoBasePrice derives prices from item stats, and
 * GetDynamicPrice raises them with HighwayManager distance. Lists are sorted once by base price at
 * spawn, so a list position identifies an item. GetActiveList builds a cached, filtered, sorted
 * view of the current tab, GetGroupedActiveList splits it into category groups, and OnGUI lays
 * these out on every pass. Confirming an order charges the local profile and sends parallel index
 * arrays to BuyCartServerRpc, which spawns a networked crate and fills it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;

/// <summary>
/// Needs a NetworkObject because the class is a NetworkBehaviour that checks IsOwner and calls a
/// server RPC.
/// </summary>
[RequireComponent(typeof(NetworkObject))]
public class TacticalShopUI : NetworkBehaviour
{
    /// <summary>
    /// Catalogue lists edited in the inspector. Seven of them back the visible tabs. provisionsList
    /// has no tab of its own and is shown merged with medsList under MEDKITS. SortShopLists
    /// reorders all of them on spawn.
    /// </summary>
    [Header("Каталог магазина (Вкладки)")] public List<ShopEntry> weaponsList = new List<ShopEntry>();
    public List<ShopEntry> ammoList = new List<ShopEntry>();
    public List<ShopEntry> magazinesList = new List<ShopEntry>();
    public List<ShopEntry> medsList = new List<ShopEntry>();
    public List<ShopEntry> armorList = new List<ShopEntry>();
    public List<ShopEntry> attachmentsList = new List<ShopEntry>();
    public List<ShopEntry> miscList = new List<ShopEntry>();
    public List<ShopEntry> provisionsList = new List<ShopEntry>();

    /// <summary>
    /// Prefab spawned on the server for each confirmed order. It must carry a NetworkObject, and it
    /// needs a LootContainer for any items to be added.
    /// </summary>
    [Header("Доставка")] public GameObject deliveryCratePrefab;
    /// <summary>
    /// Static, so one flag covers every instance in the process. OnGUI draws only while it is true,
    /// and the close button clears it.
    /// </summary>
    public static bool IsLocalOpen = false;

    /// <summary>
    /// Lines of the pending order. Each line keeps the tab and the position in the sorted original
    /// list, which the server uses to find the entry again. Adding the same tab and position twice
    /// merges into one line.
    /// </summary>
    private List<CartItem> _cart = new List<CartItem>();
    /// <summary>
    /// Quantity chosen on each card, kept per entry across frames and tabs. It is seeded on first
    /// draw with 1, or with the box capacity for ammo.
    /// </summary>
    private Dictionary<ShopEntry, int> _selectedQuantities = new Dictionary<ShopEntry, int>();
    private Vector2 _scrollPos, _cartScrollPos;
    /// <summary>
    /// Index into _tabNames, 0 to 6. Cart lines can also hold 7, which GetOriginalList maps to
    /// provisionsList.
    /// </summary>
    private int _currentTab = 0;
    /// <summary>
    /// Index into the four filter slots from GetFilterConfig. It resets to 0 when the tab changes
    /// and is set only from enabled slots.
    /// </summary>
    private int _currentFilterIndex = 0;

    /// <summary>
    /// Keys of the groups the player has opened. Keys carry a tab prefix, so they stay distinct
    /// between tabs and survive tab switches. Every group starts collapsed.
    /// </summary>
    private HashSet<string> _expandedCategories = new HashSet<string>();
    /// <summary>
    /// The seven visible tabs, in the order of the tab indices 0 to 6 used throughout the class.
    /// </summary>
    private readonly string[] _tabNames = new string[] { "WEAPONS", "AMMO", "MAGAZINES", "MEDKITS", "ARMOR", "MODS", "TACTICAL" };
    private string _notification = "";

    /// <summary>
    /// Built lazily by InitStyles because GUI.skin is only available inside OnGUI.
    /// </summary>
    private GUIStyle _darkenStyle, _laptopCase, _windowStyle, _panelBgStyle, _cardStyle, _cardHeaderStyle, _titleStyle, _subtitleStyle, _textStyle, _descStyle, _priceBadgeStyle, _centerTextStyle, _btnPrimaryStyle, _btnSecondaryStyle, _backBtnStyle, _tabStyle, _activeTabStyle;
    private GUIStyle _filterBtnStyle, _activeFilterBtnStyle, _disabledFilterBtnStyle;
    private GUIStyle _cartHeaderStyle, _cartSlotStyle, _quantityBtnStyle;
    private GUIStyle _categoryBannerStyle, _categoryBannerActiveStyle;
    private bool _stylesInit = false;
    /// <summary>
    /// Virtual screen height that all layout is written in. OnGUI scales the GUI matrix so these
    /// 760 units fill the real screen height.
    /// </summary>
    private const float REFERENCE_HEIGHT = 760f;

    /// <summary>
    /// Reused result of GetActiveList. It is rebuilt only while _isListDirty is true, which
    /// OnNetworkSpawn and tab or filter clicks set.
    /// </summary>
    private List<ShopEntry> _cachedActiveList = new List<ShopEntry>();
    private bool _isListDirty = true;
    /// <summary>
    /// Time.time until which the notification stays visible. Notify sets it three seconds ahead.
    /// </summary>
    private float _notifTimer = 0f;

    /// <summary>
    /// Id of the button under the mouse, so the hover sound plays once on entry rather than on
    /// every repaint. It is empty when no tracked button is hovered.
    /// </summary>
    private string _hoveredBtnId = "";
    /// <summary>
    /// Looked up only on the owner; other instances keep null, and every sound call checks for it.
    /// </summary>
    private PlayerSoundManager _soundManager;

    /// <summary>
    /// Sorting runs on every instance, owner or not. The server therefore resolves cart positions
    /// against lists sorted by the same rule the client used to build them.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            _soundManager = GetComponent<PlayerSoundManager>();
        }

        SortShopLists();
        _isListDirty = true;
    }

    /// <summary>
    /// Decides whether a weapon appears in the weapons tab, and only its first skin counts.
    /// </summary>
    private bool IsWeaponUnlockedInShop(WeaponData wd)
    {
        if (wd == null) return false;

        // With no skins, or with a first skin id of weapon_default, default or starter, the weapon
        // is always shown.
        string itemSkin = (wd.skins != null && wd.skins.Count > 0) ? wd.skins[0].skinId : "weapon_default";
        if (itemSkin == "weapon_default" || itemSkin == "default" || itemSkin == "starter") return true;

        // Otherwise the profile must list that skin id or the weapon's item name. With no profile
        // loaded, such weapons are hidden.
        return EconomyManager.Profile != null &&
               (EconomyManager.Profile.unlockedSkins.Contains(itemSkin) ||
                EconomyManager.Profile.unlockedSkins.Contains(wd.itemName));
    }

    /// <summary>
    /// Ranking score used only by the TOP STATS filter; it does not affect price. fireRate is read
    /// as seconds per shot, so rpm/60 equals shots per second. Example: damage 30, fireRate 0.1,
    /// range 100, hipSpread 0.05 and 4 kg give dps 300, so 1200 + 250 + 112.5 + 210 = 1772.5.
    /// </summary>
    private float CalculateWeaponPowerScore(WeaponData w)
    {
        if (w == null) return 0f;
        // The 0.01 floor keeps a zero or negative fireRate from dividing by zero, and caps the
        // rate at 6000 rounds per minute.
        float rpm = 60f / Mathf.Max(0.01f, w.fireRate);
        float dps = w.damage * (rpm / 60f);
        float rangeScore = w.range * 2.5f;
        // The accuracy term falls linearly from 150 at zero spread to 0 at a hipSpread of 0.2 or
        // more.
        float accuracyScore = Mathf.Clamp01(1f - w.hipSpread * 5f) * 150f;
        // The handling term is 350 for a weightless gun and drops 35 per kilogram. From 9.5 kg up
        // it bottoms out at 17.5.
        float handlingScore = Mathf.Max(0.5f, 10f - w.weightKg) * 35f;
        return (dps * 4.0f) + rangeScore + accuracyScore + handlingScore;
    }

    /// <summary>
    /// Base price before distance inflation. Null entries or null data cost 100. Every computed
    /// price is rounded and floored at 15.
    /// </summary>
    public int CalculateAutoBasePrice(ShopEntry entry)
    {
        if (entry == null || entry.itemData == null) return 100;
        // With the override set, the inspector price is used as is, but never below 1. This
        // bypasses both the stat formulas and the floor of 15.
        if (entry.overrideAutoPrice) return Mathf.Max(1, entry.price);

        ItemData data = entry.itemData;
        float autoPrice = 100f;

        // The type checks for ammo boxes and attachments run before the subclass checks, so they
        // decide for any data carrying those types.
        if (data.type == ItemType.AmmoBox)
        {
            // Ammo price grows only with the caliber enum position. Position 3 gives 4 × 1.2 + 2 =
            // 6.8, so the floor of 15 applies. Positions up to 10 land at 15, and position 11
            // gives 16.4, which rounds to 16.
            float powerTier = ((int)data.caliber + 1) * 1.2f;
            autoPrice = 2f + powerTier;
        }
        else if (data.type == ItemType.Attachment)
        {
            float archCoef = 120f;
            // Attachment price is 120 plus weighted stat terms, plus the utility term. Modifiers
            // are multipliers where 1 is neutral. Fire rate and zoom count only above 1; recoil,
            // spread and ADS speed count only below 1. Values on the other side of 1 add nothing
            // rather than subtracting. Example: a vertical recoil of 0.8 alone gives 0.2 × 450 =
            // 90, so the price is 210.
            float statScore = (data.damageBonus * 50f)
                              + (data.fireRateModifier > 1.0f ? (data.fireRateModifier - 1.0f) * 250f : 0f)
                              + (Mathf.Max(0f, 1f - data.verticalRecoilModifier) * 450f)
                              + (Mathf.Max(0f, 1f - data.horizontalRecoilModifier) * 350f)
                              + (Mathf.Max(0f, 1f - data.spreadModifier) * 400f)
                              + (Mathf.Max(0f, 1f - data.adsSpeedModifier) * 250f)
                              + (data.adsZoomMultiplier > 1.0f ? (data.adsZoomMultiplier - 1.0f) * 110f : 0f);

            float utilScore = 0f;
            // Only the laser archetype gets a utility term. A flashlight is priced at 3.5 per unit
            // of light range; anything else in that archetype adds a flat 160.
            if (data.attachmentArchetype == AttachmentArchetype.Laser)
            {
                utilScore = data.isFlashlight ? (data.lightRange * 3.5f) : 160f;
            }

            autoPrice = archCoef + statScore + utilScore;
        }
        else if (data is WeaponData wpn)
        {
            // Weapon price is the tier position plus one, times 250, plus 4.5 per point of damage
            // per second, 150 per penetration point and 12 per range unit. Example: tier position
            // 1, damage 30, fireRate 0.1, penetration 2 and range 100 give 500 + 1350 + 300 + 1200
            // = 3350.
            float rpm = 60f / Mathf.Max(0.01f, wpn.fireRate);
            float dps = wpn.damage * (rpm / 60f);
            float tierBase = (((int)wpn.weaponTier) + 1) * 250f;
            float penBonus = wpn.armorPenetration * 150f;
            float rangeBonus = wpn.range * 12f;
            autoPrice = tierBase + (dps * 4.5f) + penBonus + rangeBonus;
        }
        else if (data is MagazineData mag)
        {
            // Magazines cost 15 per round of capacity, plus 150 for a reload under 1.5 s or 50
            // otherwise. Capacity 30 with a 1.2 s reload gives 600.
            float capScore = mag.maxCapacity * 15f;
            float reloadScore = mag.reloadTime < 1.5f ? 150f : 50f;
            autoPrice = capScore + reloadScore;
        }
        else if (data is MedkitData med)
        {
            // Consumables add their per-second effects to 1.5 per unit of capacity. Zero rates add
            // nothing.
            float reliefScore = med.healthPerSecond * 10f;
            float repairScore = med.armorRepairPerSecond * 12f;
            float survivalScore = med.hungerPerSecond * 8f + med.waterPerSecond * 8f;
            autoPrice = med.maxCapacity * 1.5f + reliefScore + repairScore + survivalScore;
        }
        else if (data is ArmorData armor)
        {
            // Armor costs 250 per hit withstood, plus 35 per percent of speed modifier, so a
            // negative modifier lowers the price. Example: 4 hits at -5% gives 1000 - 175 = 825.
            float baseScore = armor.hitsToBreak * 250f;
            float mobilityPenalty = armor.speedModifierPercent * 35f;
            autoPrice = baseScore + mobilityPenalty;
        }
        else if (data is ExplosiveData explosive)
        {
            // Example: damage 100, radius 5 and armor damage 2 give 120 + 200 + 160 = 480.
            float yield = explosive.damage * 1.2f;
            float rad = explosive.explosionRadius * 40f;
            float shred = explosive.armorDamage * 80f;
            autoPrice = yield + rad + shred;
        }
        else
        {
            // Any other kind costs 10 per unit of capacity, but at least 50. Capacity 3 gives 50.
            autoPrice = Mathf.Max(50f, data.maxCapacity * 10f);
        }

        // This final floor also catches negative totals, such as armor with a large speed penalty.
        return Mathf.Max(15, Mathf.RoundToInt(autoPrice));
    }

    /// <summary>
    /// Price shown on cards and charged at checkout. The base price rises by 1% for each full 15
    /// units of localDistance. Example: distance 100 gives 6 steps, so a base price of 1000 becomes
    /// 1060.
    /// </summary>
    public int GetDynamicPrice(ShopEntry entry)
    {
        if (entry == null) return 100;
        int baseAuto = CalculateAutoBasePrice(entry);
        // Without a HighwayManager there is no inflation.
        if (HighwayManager.Instance == null) return baseAuto;

        int steps = Mathf.FloorToInt(HighwayManager.Instance.localDistance / 15f);
        float inflationRate = 0.01f;
        float factor = 1f + (steps * inflationRate);
        return Mathf.RoundToInt(baseAuto * factor);
    }

    /// <summary>
    /// Wraps GUI.Button with hover and click sounds, and gives each button a string id. Ids must be
    /// unique within a pass, which is why card buttons carry an index.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHoveredNow = r.Contains(Event.current.mousePosition);

        // Hover state changes only on Repaint, which comes once per frame. Entering a button
        // therefore plays the hover sound once, not once per layout or input event, and leaving it
        // clears the id.
        if (Event.current.type == EventType.Repaint)
        {
            if (isHoveredNow && _hoveredBtnId != id && style != _disabledFilterBtnStyle)
            {
                _hoveredBtnId = id;
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!isHoveredNow && _hoveredBtnId == id)
            {
                _hoveredBtnId = "";
            }
        }

        // Buttons using the disabled filter style stop here. GUI.Button is never called for them,
        // so this call draws nothing and never reports a press.
        if (style == _disabledFilterBtnStyle) return false;
        bool pressed = GUI.Button(r, text, style);
        if (pressed)
        {
            if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // Marking the clicked button as hovered stops a hover sound from following the click
            // sound on the next repaint.
            _hoveredBtnId = id;
        }

        return pressed;
    }

    /// <summary>
    /// Orders every catalogue list by ascending base price. Cart lines and the server RPC refer to
    /// items by position in these lists, so this sort must run before any cart is built.
    /// OnNetworkSpawn runs it on client and server alike.
    /// </summary>
    private void SortShopLists()
    {
        weaponsList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        ammoList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        magazinesList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        medsList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        armorList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        attachmentsList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        miscList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
        provisionsList.Sort((a, b) => CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b)));
    }

    /// <summary>
    /// Builds every GUIStyle and its generated textures. OnGUI calls this on every pass, and the
    /// guard makes repeat calls return early.
    /// </summary>
    private void InitStyles()
    {
        // If the window background texture is gone, the whole set is rebuilt rather than only that
        // style.
        if (_stylesInit && _windowStyle != null && _windowStyle.normal.background != null) return;

        Color gold = new Color(1f, 0.78f, 0.2f, 1f);
        Color goldDark = new Color(0.92f, 0.82f, 0.55f, 1f);
        Color olive = new Color(0.06f, 0.08f, 0.07f, 0.98f);
        Color oliveBorder = new Color(0.2f, 0.28f, 0.2f, 0.9f);
        Color slotBg = new Color(0.11f, 0.14f, 0.12f, 0.95f);
        Color white = new Color(0.96f, 0.98f, 0.96f, 1f);
        Color greyText = new Color(0.68f, 0.76f, 0.68f, 1f);

        // Backgrounds are tiny solid or bordered textures that each GUIStyle stretches over its
        // rect.
        _darkenStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.02f, 0.03f, 0.02f, 0.88f)) } };
        _laptopCase = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(16, 16, oliveBorder, olive) } };
        _windowStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.08f, 0.1f, 0.08f, 0.98f)) } };
        _panelBgStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.09f, 0.12f, 0.09f, 0.95f)) } };
        _cardStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(12, 12, new Color(0.22f, 0.32f, 0.22f, 0.8f), slotBg) }, padding = new RectOffset(6, 6, 6, 6) };
        _cardHeaderStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.15f, 0.2f, 0.15f, 0.9f)) } };

        // Banner styles for collapsed and expanded groups. The expanded one uses a gold border and
        // gold text, so the open state is visible.
        _categoryBannerStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderTex(8, 8, new Color(0.25f, 0.36f, 0.25f, 0.9f), new Color(0.13f, 0.17f, 0.13f, 0.95f)), textColor = goldDark },
            hover = { background = MakeBorderTex(8, 8, gold, new Color(0.2f, 0.28f, 0.2f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, gold), textColor = Color.black },
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(12, 12, 4, 4)
        };

        _categoryBannerActiveStyle = new GUIStyle(GUI.skin.button)
        {
            normal = { background = MakeBorderTex(8, 8, gold, new Color(0.18f, 0.26f, 0.18f, 0.98f)), textColor = gold },
            hover = { background = MakeBorderTex(8, 8, Color.white, new Color(0.25f, 0.35f, 0.25f, 1f)), textColor = Color.white },
            active = { background = MakeTex(2, 2, gold), textColor = Color.black },
            fontSize = 13,
            fontStyle = FontStyle.Bold,
            alignment = TextAnchor.MiddleLeft,
            padding = new RectOffset(12, 12, 4, 4)
        };

        _titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, normal = { textColor = gold } };
        _subtitleStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = goldDark } };
        _textStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, normal = { textColor = white } };
        _descStyle = new GUIStyle(GUI.skin.label) { fontSize = 11, fontStyle = FontStyle.Normal, wordWrap = true, richText = true, clipping = TextClipping.Overflow, normal = { textColor = greyText } };
        _centerTextStyle = new GUIStyle(GUI.skin.label) { fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, clipping = TextClipping.Overflow, normal = { textColor = white } };
        _priceBadgeStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, gold), textColor = Color.black }, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _btnPrimaryStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, gold), textColor = Color.black }, hover = { background = MakeTex(2, 2, Color.white), textColor = Color.black }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _btnSecondaryStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.18f, 0.24f, 0.18f, 0.95f)), textColor = goldDark }, hover = { background = MakeTex(2, 2, new Color(0.28f, 0.38f, 0.28f, 1f)), textColor = Color.white }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _quantityBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.22f, 0.3f, 0.22f, 0.95f)), textColor = white }, hover = { background = MakeTex(2, 2, gold), textColor = Color.black }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _backBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.22f, 0.12f, 0.12f, 0.95f)), textColor = new Color(1f, 0.45f, 0.45f, 1f) }, hover = { background = MakeTex(2, 2, new Color(0.4f, 0.15f, 0.15f, 1f)), textColor = Color.white }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _tabStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 1f)), textColor = greyText }, hover = { background = MakeTex(2, 2, new Color(0.2f, 0.28f, 0.2f, 1f)), textColor = Color.white }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _activeTabStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, gold), textColor = Color.black }, fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };

        _filterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.12f, 0.16f, 0.12f, 1f)), textColor = greyText }, hover = { background = MakeTex(2, 2, new Color(0.2f, 0.28f, 0.2f, 1f)), textColor = Color.white }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _activeFilterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.25f, 0.38f, 0.25f, 1f)), textColor = gold }, fontSize = 11, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        // DrawBtn recognises a disabled button by reference comparison with this exact instance,
        // so it must remain a separate style object.
        _disabledFilterBtnStyle = new GUIStyle(GUI.skin.button) { normal = { background = MakeTex(2, 2, new Color(0.06f, 0.08f, 0.06f, 1f)), textColor = new Color(0.3f, 0.35f, 0.3f, 0.6f), }, fontSize = 11, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter };

        _cartHeaderStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeTex(2, 2, new Color(0.16f, 0.22f, 0.16f, 0.95f)), textColor = gold }, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _cartSlotStyle = new GUIStyle(GUI.skin.box) { normal = { background = MakeBorderTex(8, 8, new Color(0.2f, 0.28f, 0.2f, 0.7f), new Color(0.12f, 0.16f, 0.12f, 0.9f)) } };
        _stylesInit = true;
    }

    /// <summary>
    /// Fills a w by h texture with one colour. 2 by 2 is enough because the style stretches it.
    /// </summary>
    private Texture2D MakeTex(int w, int h, Color c)
    {
        Color[] pix = new Color[w * h];
        for (int i = 0; i < pix.Length; i++) pix[i] = c;
        Texture2D tex = new Texture2D(w, h);
        tex.SetPixels(pix); tex.Apply(); return tex;
    }

    /// <summary>
    /// Surrounds a fill colour with a one-pixel border colour. Sizes below 4 are raised to 4, so at
    /// least 2 by 2 fill pixels remain inside the border.
    /// </summary>
    private Texture2D MakeBorderTex(int w, int h, Color border, Color fill)
    {
        w = Mathf.Max(4, w); h = Mathf.Max(4, h);
        Color[] pix = new Color[w * h];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Pixels are indexed row-major. A pixel belongs to the border when it lies in the
                // first or last column or row.
                pix[y * w + x] = (x == 0 || x == w - 1 || y == 0 || y == h - 1) ? border : fill;
            }
        }
        Texture2D tex = new Texture2D(w, h); tex.SetPixels(pix); tex.Apply(); return tex;
    }

    /// <summary>
    /// Describes the four filter slots of the current tab. Slot 0 is enabled on every tab. The
    /// other slots are enabled only where GetActiveList has a matching rule. Weapons and armor use
    /// slot 1 as an alternative sort, and the medkits tab uses slots 1 to 3 as category filters.
    /// </summary>
    private void GetFilterConfig(out string[] names, out bool[] enabledFlags)
    {
        names = new string[4];
        enabledFlags = new bool[4];

        names[0] = "PRICE: LOW TO HIGH";
        enabledFlags[0] = true;

        // Slot 1 here is the TOP STATS sort applied in GetActiveList.
        if (_currentTab == 0) // Weapons
        {
            names[1] = "TOP STATS"; enabledFlags[1] = true;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
        else if (_currentTab == 1 || _currentTab == 2) // Ammo / Mags
        {
            names[1] = "[ N/A ]"; enabledFlags[1] = false;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
        else if (_currentTab == 3) // Medkits
        {
            // On this tab slot 0 means no filtering. Slots 1 to 3 are the medical, repair and
            // provision filters in GetActiveList.
            names[0] = "ALL ITEMS"; enabledFlags[0] = true;
            names[1] = "MEDKITS"; enabledFlags[1] = true;
            names[2] = "REPAIR KITS"; enabledFlags[2] = true;
            names[3] = "PROVISIONS"; enabledFlags[3] = true;
        }
        else if (_currentTab == 4) // Armor
        {
            // CAPACITY sorts armor by maxCapacity, highest first.
            names[1] = "CAPACITY"; enabledFlags[1] = true;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
        else if (_currentTab == 5) // Attachments
        {
            names[1] = "[ N/A ]"; enabledFlags[1] = false;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
        else // Misc (Tab 6)
        {
            names[1] = "[ N/A ]"; enabledFlags[1] = false;
            names[2] = "[ N/A ]"; enabledFlags[2] = false;
            names[3] = "[ N/A ]"; enabledFlags[3] = false;
        }
    }

    /// <summary>
    /// Maps a tab or cart index to its backing list. Index 7 is not a visible tab; it lets cart
    /// lines and the server address provisionsList. Any other unknown value falls back to
    /// weaponsList.
    /// </summary>
    private List<ShopEntry> GetOriginalList(int tabId)
    {
        switch (tabId)
        {
            case 0: return weaponsList;
            case 1: return ammoList;
            case 2: return magazinesList;
            case 3: return medsList;
            case 4: return armorList;
            case 5: return attachmentsList;
            case 6: return miscList;
            case 7: return provisionsList;
            default: return weaponsList;
        }
    }

    /// <summary>
    /// Builds the filtered, sorted entries of the current tab, reusing _cachedActiveList until
    /// something marks it dirty. The steps are: collect the entries, drop null entries and null
    /// data, hide locked weapons, apply the tab 3 filter, then sort. The returned list is the cache
    /// itself and is cleared on the next rebuild, so callers must not keep or change it.
    /// </summary>
    private List<ShopEntry> GetActiveList()
    {
        if (!_isListDirty)
        {
            return _cachedActiveList;
        }

        _cachedActiveList.Clear();

        // Tab 3 shows medsList and provisionsList together. DrawShopCard tells their entries apart
        // again when one is added to the cart.
        if (_currentTab == 3) // Combined Tab 3
        {
            if (medsList != null) _cachedActiveList.AddRange(medsList);
            if (provisionsList != null) _cachedActiveList.AddRange(provisionsList);
        }
        else
        {
            List<ShopEntry> list = GetOriginalList(_currentTab);
            if (list != null) _cachedActiveList.AddRange(list);
        }

        // Удаляем пустые записи
        _cachedActiveList.RemoveAll(entry => entry == null || entry.itemData == null);

        if (_currentTab == 0) // Weapons
        {
            // Locked weapons are removed outright here, so they appear in no group at all.
            _cachedActiveList.RemoveAll(entry => entry.itemData is WeaponData wpn && !IsWeaponUnlockedInShop(wpn));
        }

        if (_currentTab == 3) // Combined Tab 3 Filters
        {
            // Filter 1 keeps medkits marked medical or stimulant and removes every non-medkit
            // entry.
            if (_currentFilterIndex == 1) // MEDKITS (Medical & Stimulants)
            {
                _cachedActiveList.RemoveAll(e => {
                    var m = e.itemData as MedkitData;
                    return m == null || (!m.IsMedical && !m.IsStimulant);
                });
            }
            else if (_currentFilterIndex == 2) // REPAIR KITS (Armor Repair)
            {
                _cachedActiveList.RemoveAll(e => {
                    var m = e.itemData as MedkitData;
                    return m == null || !m.IsArmorRepair;
                });
            }
            else if (_currentFilterIndex == 3) // PROVISIONS (Food & Water)
            {
                // Filter 3 keeps provision medkits, plus any item typed Food or Drink whether or
                // not it is a medkit.
                _cachedActiveList.RemoveAll(e => {
                    var m = e.itemData as MedkitData;
                    return !((m != null && m.IsProvision) || e.itemData.type == ItemType.Food || e.itemData.type == ItemType.Drink);
                });
            }
        }

        // Only the enabled flags are needed, to confirm that the chosen slot really is a sort
        // option on this tab.
        GetFilterConfig(out _, out bool[] fFlags);
        // On the ammo tab, two ammo boxes compare by caliber and then by penetration, both
        // ascending. On weapons with TOP STATS they compare by power score, highest first; on
        // armor with CAPACITY, by maxCapacity, highest first. Every other pair, and every tie,
        // falls back to ascending base price.
        _cachedActiveList.Sort((a, b) => {
            // These checks push any null entry or null data to the end of the order.
            if (a == null || a.itemData == null) return 1;
            if (b == null || b.itemData == null) return -1;

            if (_currentTab == 1 && a.itemData.type == ItemType.AmmoBox && b.itemData.type == ItemType.AmmoBox)
            {
                int primaryCal = a.itemData.caliber.CompareTo(b.itemData.caliber);
                if (primaryCal != 0) return primaryCal;

                return a.itemData.ammoPenetration.CompareTo(b.itemData.ammoPenetration);
            }

            int comp = 0;

            if (_currentTab == 0 && _currentFilterIndex == 1 && fFlags[1])
            {
                float scoreA = (a.itemData is WeaponData wa) ? CalculateWeaponPowerScore(wa) : 0f;
                float scoreB = (b.itemData is WeaponData wb) ? CalculateWeaponPowerScore(wb) : 0f;
                // The arguments are swapped so higher scores come first.
                comp = scoreB.CompareTo(scoreA);
            }
            else if (_currentTab == 4 && _currentFilterIndex == 1 && fFlags[1])
            {
                comp = b.itemData.maxCapacity.CompareTo(a.itemData.maxCapacity);
            }

            if (comp == 0)
            {
                // Uses the base price, not the dynamic price. Inflation scales every item by the
                // same factor, so the order stays the same apart from rounding.
                return CalculateAutoBasePrice(a).CompareTo(CalculateAutoBasePrice(b));
            }

            return comp;
        });

        // Cleared only after a full rebuild; the next tab or filter click sets it again.
        _isListDirty = false;
        return _cachedActiveList;
    }

    /// <summary>
    /// Splits the active list into labelled groups for the current tab, rebuilt on every OnGUI
    /// call. Each group key starts with the tab number, so keys in _expandedCategories stay
    /// distinct between tabs. Empty groups are left out, and each group keeps the order
    /// GetActiveList produced. On tabs 0, 1, 2 and 5, entries that fit no group are not shown.
    /// </summary>
    private List<ShopCategoryGroup> GetGroupedActiveList()
    {
        List<ShopCategoryGroup> result = new List<ShopCategoryGroup>();
        List<ShopEntry> active = GetActiveList();
        if (active == null) return result;

        // Ammo category display order. It is the fallback order on the ammo tab and the full order
        // on the magazines tab, where a magazine whose category is missing from this array gets no
        // group.
        AmmoCategory[] ammoCats = new AmmoCategory[]
        {
            AmmoCategory.Pistol, AmmoCategory.SMG, AmmoCategory.Assault,
            AmmoCategory.Marksman, AmmoCategory.Sniper, AmmoCategory.LMG,
            AmmoCategory.Shotgun
        };

        if (_currentTab == 0)
        {
            // Groups follow the WeaponCategory declaration order, and each group scans the whole
            // active list.
            foreach (WeaponCategory cat in (WeaponCategory[])Enum.GetValues(typeof(WeaponCategory)))
            {
                List<ShopEntry> matched = new List<ShopEntry>();
                for (int i = 0; i < active.Count; i++)
                {
                    if (active[i] != null && active[i].itemData is WeaponData wd && wd.category == cat)
                    {
                        matched.Add(active[i]);
                    }
                }
                if (matched.Count > 0)
                {
                    result.Add(new ShopCategoryGroup
                    {
                        groupKey = "tab0_" + cat.ToString(),
                        displayName = GetWeaponCategoryDisplayName(cat),
                        entries = matched
                    });
                }
            }
        }
        else if (_currentTab == 1)
        {
            // On the ammo tab the player's own weapons set the group order. Categories of the
            // equipped primary, secondary and pistol come first, then those of backpack weapons,
            // each listed once. The remaining categories follow in ammoCats order.
            List<AmmoCategory> prioritizedCats = new List<AmmoCategory>();
            void RegisterCat(InventoryItem wpnItem)
            {
                if (wpnItem != null && wpnItem.data != null && wpnItem.data is WeaponData wd)
                {
                    AmmoCategory ac = wd.GetEffectiveAmmoCategory();
                    if (ac != AmmoCategory.None && !prioritizedCats.Contains(ac))
                    {
                        prioritizedCats.Add(ac);
                    }
                }
            }

            // The inventory component on the same object supplies the equipped and carried
            // weapons. Without it, only the fallback order is used.
            TacticalInventoryUI inventory = GetComponent<TacticalInventoryUI>();
            if (inventory != null)
            {
                RegisterCat(inventory.equippedPrimary);
                RegisterCat(inventory.equippedSecondary);
                RegisterCat(inventory.equippedPistol);

                if (inventory.backpackItems != null)
                {
                    foreach (InventoryItem backpackItem in inventory.backpackItems)
                    {
                        if (backpackItem != null)
                        {
                            RegisterCat(backpackItem);
                        }
                    }
                }
            }

            foreach (AmmoCategory fallbackCat in ammoCats)
            {
                if (!prioritizedCats.Contains(fallbackCat))
                {
                    prioritizedCats.Add(fallbackCat);
                }
            }

            foreach (AmmoCategory cat in prioritizedCats)
            {
                // Local function that captures this loop's cat. It marks groups that feed an
                // equipped weapon.
                bool IsMatchingWpn(InventoryItem wItem)
                {
                    return wItem != null && wItem.data != null && wItem.data is WeaponData wd && wd.GetEffectiveAmmoCategory() == cat;
                }

                List<ShopEntry> matched = new List<ShopEntry>();
                for (int i = 0; i < active.Count; i++)
                {
                    // Only ammo boxes are grouped here, matched by the same effective category
                    // that the weapons report.
                    if (active[i] != null && active[i].itemData != null && active[i].itemData.type == ItemType.AmmoBox && active[i].itemData.GetEffectiveAmmoCategory() == cat)
                    {
                        matched.Add(active[i]);
                    }
                }
                if (matched.Count > 0)
                {
                    string displayName = "";
                    switch (cat)
                    {
                        case AmmoCategory.Pistol: displayName = "PISTOL AMMUNITION (9x19, 10mm, .45 ACP)"; break;
                        case AmmoCategory.SMG: displayName = "SUBMACHINE GUN AMMUNITION (4.6x30, 5.7x28, 9x39)"; break;
                        case AmmoCategory.Assault: displayName = "ASSAULT RIFLE AMMUNITION (5.45x39, 5.56x45, 7.62x39)"; break;
                        case AmmoCategory.Marksman: displayName = "MARKSMAN RIFLE AMMUNITION (.308, 6.5 CM, 6mm ARC)"; break;
                        case AmmoCategory.Sniper: displayName = "SNIPER RIFLE AMMUNITION (.50 BMG, .300 Win, .338 Lapua)"; break;
                        case AmmoCategory.LMG: displayName = "MACHINE GUN AMMUNITION (.338 Norma, 7.62x54R, 8x57 IS)"; break;
                        case AmmoCategory.Shotgun: displayName = "SHOTGUN SHELLS (.410 Bore, 12 Gauge, 20 Gauge)"; break;
                        default: displayName = ""; break;
                    }

                    // Backpack weapons affect only the order. The star prefix marks only a group
                    // whose category matches an equipped slot.
                    if (inventory != null && (IsMatchingWpn(inventory.equippedPrimary) || IsMatchingWpn(inventory.equippedSecondary) || IsMatchingWpn(inventory.equippedPistol)))
                    {
                        displayName = "★ EQUIPPED WEAPON LOADOUT // " + displayName;
                    }

                    result.Add(new ShopCategoryGroup
                    {
                        groupKey = "tab1_" + cat.ToString(),
                        displayName = displayName,
                        entries = matched
                    });
                }
            }
        }
        else if (_currentTab == 2)
        {
            foreach (AmmoCategory cat in ammoCats)
            {
                List<ShopEntry> matched = new List<ShopEntry>();
                for (int i = 0; i < active.Count; i++)
                {
                    // Only MagazineData entries are grouped. The heading uses the enum name in
                    // upper case.
                    if (active[i] != null && active[i].itemData is MagazineData mag && mag.GetEffectiveAmmoCategory() == cat)
                    {
                        matched.Add(active[i]);
                    }
                }
                if (matched.Count > 0)
                {
                    result.Add(new ShopCategoryGroup
                    {
                        groupKey = "tab2_" + cat.ToString(),
                        displayName = "MAGAZINES // " + cat.ToString().ToUpper() + " DIVISION",
                        entries = matched
                    });
                }
            }
        }
        else if (_currentTab == 3)
        {
            // The combined medical tab is split into five groups, which are added in a fixed
            // order.
            List<ShopEntry> meds = new List<ShopEntry>();
            List<ShopEntry> repairs = new List<ShopEntry>();
            List<ShopEntry> food = new List<ShopEntry>();
            List<ShopEntry> drink = new List<ShopEntry>();
            List<ShopEntry> other = new List<ShopEntry>();

            for (int i = 0; i < active.Count; i++)
            {
                ShopEntry entry = active[i];
                if (entry == null || entry.itemData == null) continue;

                if (entry.itemData is MedkitData m)
                {
                    // Medkit data is checked in priority order. An armor-repair item goes to
                    // repairs even if it is also a provision. A provision typed neither Food nor
                    // Drink falls through to the medical check, and then to other.
                    if (m.IsArmorRepair) repairs.Add(entry);
                    else if (m.IsProvision && m.type == ItemType.Food) food.Add(entry);
                    else if (m.IsProvision && m.type == ItemType.Drink) drink.Add(entry);
                    else if (m.IsMedical || m.IsStimulant) meds.Add(entry);
                    else other.Add(entry);
                }
                else
                {
                    // Non-medkit data is placed by its item type alone.
                    if (entry.itemData.type == ItemType.Food) food.Add(entry);
                    else if (entry.itemData.type == ItemType.Drink) drink.Add(entry);
                    else if (entry.itemData.type == ItemType.Medkit) meds.Add(entry);
                    else other.Add(entry);
                }
            }

            if (meds.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab3_meds", displayName = "MEDICAL SUPPLIES", entries = meds });
            if (repairs.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab3_repair", displayName = "ARMOR REPAIR", entries = repairs });
            if (food.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab3_food", displayName = "COMBAT RATIONS", entries = food });
            if (drink.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab3_drinks", displayName = "HYDRATION & STIMS", entries = drink });
            if (other.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab3_other", displayName = "PROVISIONS", entries = other });
        }
        else if (_currentTab == 4)
        {
            List<ShopEntry> helmets = new List<ShopEntry>();
            List<ShopEntry> vests = new List<ShopEntry>();
            List<ShopEntry> other = new List<ShopEntry>();

            for (int i = 0; i < active.Count; i++)
            {
                if (active[i] != null && active[i].itemData != null)
                {
                    // An item counts as a helmet if it uses the helmet slot or has "helmet"
                    // anywhere in its lower-cased name. Everything else typed Armor or using the
                    // vest slot goes to body armor, and the rest goes to plates.
                    bool isHelmet = (active[i].itemData.equipSlot == EquipSlot.Helmet) ||
                                    (!string.IsNullOrEmpty(active[i].itemData.itemName) && active[i].itemData.itemName.ToLower().Contains("helmet"));

                    if (isHelmet) helmets.Add(active[i]);
                    else if (active[i].itemData.equipSlot == EquipSlot.Vest || active[i].itemData.type == ItemType.Armor) vests.Add(active[i]);
                    else other.Add(active[i]);
                }
            }

            if (helmets.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab4_helmets", displayName = "BALLISTIC HELMETS", entries = helmets });
            if (vests.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab4_vests", displayName = "TACTICAL BODY ARMOR", entries = vests });
            if (other.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab4_other", displayName = "ARMOR PLATES", entries = other });
        }
        else if (_currentTab == 5)
        {
            // Groups follow the AttachmentArchetype declaration order. None is skipped, so
            // attachments without an archetype are not shown.
            foreach (AttachmentArchetype arch in (AttachmentArchetype[])Enum.GetValues(typeof(AttachmentArchetype)))
            {
                if (arch == AttachmentArchetype.None) continue;

                List<ShopEntry> matched = new List<ShopEntry>();
                for (int i = 0; i < active.Count; i++)
                {
                    if (active[i] != null && active[i].itemData != null && active[i].itemData.attachmentArchetype == arch)
                    {
                        matched.Add(active[i]);
                    }
                }
                if (matched.Count > 0)
                {
                    result.Add(new ShopCategoryGroup
                    {
                        groupKey = "tab5_" + arch.ToString(),
                        displayName = "MODS // " + GetAttachmentArchetypeDisplayName(arch),
                        entries = matched
                    });
                }
            }
        }
        else if (_currentTab == 6)
        {
            List<ShopEntry> grenades = new List<ShopEntry>();
            List<ShopEntry> mines = new List<ShopEntry>();
            List<ShopEntry> shields = new List<ShopEntry>();
            List<ShopEntry> other = new List<ShopEntry>();

            for (int i = 0; i < active.Count; i++)
            {
                ShopEntry entry = active[i];
                if (entry == null || entry.itemData == null) continue;

                // Explosives split into mines first, then shields, and everything else counts as
                // grenades. Non-explosive items form the utility group.
                if (entry.itemData is ExplosiveData ex)
                {
                    if (ex.isMine) mines.Add(entry);
                    else if (ex.isShield) shields.Add(entry);
                    else grenades.Add(entry);
                }
                else
                {
                    other.Add(entry);
                }
            }

            if (grenades.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab6_grenades", displayName = "HAND GRENADES & ORDNANCE", entries = grenades });
            if (mines.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab6_mines", displayName = "MINES & SENSOR TRAPS", entries = mines });
            if (shields.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab6_shields", displayName = "BALLISTIC SHIELDS & DEFENSE", entries = shields });
            if (other.Count > 0) result.Add(new ShopCategoryGroup { groupKey = "tab6_other", displayName = "TACTICAL EQUIPMENT & UTILITY", entries = other });
        }

        return result;
    }

    /// <summary>
    /// Draws the whole shop for the owner while IsLocalOpen is set. Layout uses a virtual space 760
    /// units tall whose width follows the screen aspect. The left column holds tabs, filters and
    /// the scrolling card grid; the right column holds the cart and the order button. OnGUI runs
    /// several times per frame, so the cart total is recomputed on every pass.
    /// </summary>
    private void OnGUI()
    {
        if (!IsOwner || !IsLocalOpen) return;
        InitStyles();

        // The previous matrix is saved so it can be restored at the end.
        Matrix4x4 oldMatrix = GUI.matrix;
        // Example: on a 1920 by 1080 screen the scale is about 1.42, so the virtual width sw is
        // about 1351.
        float scale = Screen.height / REFERENCE_HEIGHT;
        GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1f));
        float sw = Screen.width / scale; float sh = REFERENCE_HEIGHT;

        GUI.Box(new Rect(0f, 0f, sw, sh), "", _darkenStyle);

        // The outer case is inset 15 at each side and 10 at top and bottom; the window sits a
        // further 15 inside on every side.
        float lw = sw - 30f; float lh = sh - 20f; float lx = 15f; float ly = 10f;
        GUI.Box(new Rect(lx, ly, lw, lh), "", _laptopCase);

        float wx = lx + 15f; float wy = ly + 15f; float ww = lw - 30f; float wh = lh - 30f;
        GUI.Box(new Rect(wx, wy, ww, wh), "", _windowStyle);

        GUI.Label(new Rect(wx + 20, wy + 12, 600, 25), "ZALROTRA MILITARY SYSTEMS // PROCUREMENT MATRIX", _titleStyle);
        // The shown balance, also used for the funds check, comes from the local profile. With no
        // profile loaded it is 0.
        int money = EconomyManager.Profile != null ? EconomyManager.Profile.totalMoney : 0;
        GUI.Label(new Rect(wx + 20, wy + 36, 400, 22), $"FUNDS AVAILABLE: <color=#FFC107>${money}</color>", _subtitleStyle);

        if (DrawBtn(new Rect(wx + ww - 145, wy + 12, 125, 32), "CLOSE [ESC]", _backBtnStyle, "btn_shop_back"))
        {
            IsLocalOpen = false;
            // Closing hands focus back to the inventory screen when this object has one.
            if (GetComponent<TacticalInventoryUI>() != null) TacticalInventoryUI.IsLocalOpen = true;
        }

        float sidebarW = 340f;
        // The card area is the window width minus the 340-wide cart column and margins. For sw
        // 1351 this gives contentW = 1291 - 340 - 45 = 906.
        float tabY = wy + 65f; float contentX = wx + 15f; float contentW = ww - sidebarW - 45f; float contentH = wh - 75f;

        float btnW = contentW / _tabNames.Length;
        for (int i = 0; i < _tabNames.Length; i++)
        {
            if (DrawBtn(new Rect(contentX + i * btnW, tabY, btnW - 2f, 34f), _tabNames[i], (i == _currentTab) ? _activeTabStyle : _tabStyle, $"tab_{i}"))
            {
                // Changing tab resets the filter because slot meanings differ per tab. It also
                // scrolls back to the top and forces GetActiveList to rebuild.
                _currentTab = i;
                _currentFilterIndex = 0;
                _scrollPos = Vector2.zero;
                _isListDirty = true;
            }
        }

        GetFilterConfig(out string[] fNames, out bool[] fEnabled);
        float fWidth = contentW / fNames.Length;
        for (int f = 0; f < fNames.Length; f++)
        {
            // Disabled slots get the disabled style, which DrawBtn never reports as pressed. The
            // enabled check below is a second guard.
            GUIStyle currentFilterStyle = fEnabled[f] ? ((f == _currentFilterIndex) ? _activeFilterBtnStyle : _filterBtnStyle) : _disabledFilterBtnStyle;
            if (DrawBtn(new Rect(contentX + f * fWidth, tabY + 38f, fWidth - 2f, 26f), fNames[f], currentFilterStyle, $"filter_{f}"))
            {
                if (fEnabled[f])
                {
                    _currentFilterIndex = f;
                    _isListDirty = true;
                }
            }
        }

        GUI.Box(new Rect(contentX, tabY + 68f, contentW, contentH - 68f), "", _panelBgStyle);

        // =========================================================================
        // COLLAPSIBLE CATEGORY ARSENAL INVENTORY + CLICK TOGGLING
        // =========================================================================
        List<ShopCategoryGroup> groupedList = GetGroupedActiveList();
        // At least three cards fit per row, more when each can get 250 units. For contentW 906
        // that is floor(886 / 250) = 3, and with 8-unit gaps each card is (886 - 16) / 3 = 290
        // wide.
        int itemsPerRow = Mathf.Max(3, Mathf.FloorToInt((contentW - 20f) / 250f));
        float catCardW = (contentW - 20f - (itemsPerRow - 1) * 8f) / itemsPerRow;
        float catCardH = 245f;
        float catGap = 10f;

        // Dynamic virtual height calculation for expanded/collapsed dropdowns
        float totalVirtualHeight = 10f;
        // The scroll content height is summed before drawing so the scroll view knows its extent.
        // A banner adds 36, the same as the 34 plus 2 used for a collapsed group. An open group
        // adds its rows times card height plus gap, plus 12.
        foreach (var group in groupedList)
        {
            totalVirtualHeight += 36f; // Category Banner Header
            if (_expandedCategories.Contains(group.groupKey))
            {
                // Rows round up: 7 entries at 3 per row need 3 rows.
                int groupRows = Mathf.CeilToInt(group.entries.Count / (float)itemsPerRow);
                totalVirtualHeight += (groupRows * (catCardH + catGap)) + 12f;
            }
        }

        // The content is 15 units narrower than the view, which leaves room for the vertical
        // scrollbar.
        _scrollPos = GUI.BeginScrollView(new Rect(contentX + 10f, tabY + 78f, contentW - 20f, contentH - 88f), _scrollPos, new Rect(0f, 0f, contentW - 35f, totalVirtualHeight));

        float currentY = 0f;
        int globalItemIndex = 0;

        foreach (var group in groupedList)
        {
            // The expanded state is read once, before the banner button, so a click changes the
            // layout only from the next pass.
            bool isExpanded = _expandedCategories.Contains(group.groupKey);
            string toggleIcon = isExpanded ? "▼ [ − ]" : "► [ + ]";
            string toggleHint = isExpanded ? "CLICK TO COLLAPSE" : "CLICK TO EXPAND";
            string bannerText = $"{toggleIcon}  {group.displayName}  [{group.entries.Count} ITEMS]  <color=#88AA88><size=11>({toggleHint})</size></color>";

            Rect catRect = new Rect(0f, currentY, contentW - 35f, 30f);
            // The id includes the group key, so hover tracking is per group.
            if (DrawBtn(catRect, bannerText, isExpanded ? _categoryBannerActiveStyle : _categoryBannerStyle, "cat_toggle_" + group.groupKey))
            {
                if (isExpanded)
                {
                    _expandedCategories.Remove(group.groupKey);
                }
                else
                {
                    _expandedCategories.Add(group.groupKey);
                }
            }
            currentY += 34f; // Banner height + gap

            if (isExpanded)
            {
                for (int i = 0; i < group.entries.Count; i++)
                {
                    ShopEntry entry = group.entries[i];
                    if (entry == null || entry.itemData == null) continue;

                    // Cards fill row by row: index 4 with 3 per row lands in column 1 of row 1.
                    int col = i % itemsPerRow;
                    int row = i / itemsPerRow;
                    float ix = col * (catCardW + 8f);
                    float iy = currentY + row * (catCardH + 10f);

                    // globalItemIndex runs across all groups, so the button ids built in
                    // DrawShopCard stay unique within a pass.
                    DrawShopCard(entry, ix, iy, catCardW, catCardH, globalItemIndex);
                    globalItemIndex++;
                }
                // Advance current Y offset past this group's expanded grid
                int groupRowsActual = Mathf.CeilToInt(group.entries.Count / (float)itemsPerRow);
                // Advances past the grid using the same 10-unit row gap as the card placement,
                // plus 12 before the next banner.
                currentY += (groupRowsActual * (catCardH + 10f)) + 12f;
            }
            else
            {
                currentY += 2f; // Small gap between collapsed categories
            }
        }
        GUI.EndScrollView();

        // The cart column sits right of the card area and shares its top and height.
        float cx = contentX + contentW + 15f; float cy = tabY; float ch = contentH;
        GUI.Box(new Rect(cx, cy, sidebarW, ch), "", _panelBgStyle);
        GUI.Box(new Rect(cx + 10f, cy + 10f, sidebarW - 20f, 32f), $"MANIFEST CART ({_cart.Count})", _cartHeaderStyle);

        float slotH = 42f;
        // Each cart line takes 42 units plus a 6-unit gap.
        float cartVirtualH = _cart.Count * (slotH + 6f);
        _cartScrollPos = GUI.BeginScrollView(new Rect(cx + 10, cy + 48f, sidebarW - 20, ch - 180f), _cartScrollPos, new Rect(0f, 0f, sidebarW - 35f, cartVirtualH));

        // The total is summed from current dynamic prices while drawing. It follows distance
        // inflation and is what the confirm button charges.
        int totalCost = 0;
        for (int i = 0; i < _cart.Count; i++)
        {
            CartItem item = _cart[i];
            float slotY = i * (slotH + 6f);
            GUI.Box(new Rect(0f, slotY, sidebarW - 35f, slotH), "", _cartSlotStyle);
            // The name comes from the entry stored on the line, so drawing the cart needs no list
            // lookup.
            GUI.Label(new Rect(8f, slotY + 4f, 180f, 18f), item.entry.itemData.itemName, _textStyle);
            GUI.Label(new Rect(8f, slotY + 22f, 120f, 16f), $"QTY: x{item.quantity}", _descStyle);

            // Prices are looked up on every pass rather than stored on the line, so a line's cost
            // changes with distance while it waits in the cart.
            int singlePrice = GetDynamicPrice(item.entry);
            int lineCost = item.quantity * singlePrice;
            GUI.Label(new Rect(sidebarW - 125f, slotY + 12f, 60f, 20f), $"${lineCost}", _subtitleStyle);
            totalCost += lineCost;

            // Removing a line shifts the later indices, so the loop stops at once. That pass's
            // total misses the lines after it and is correct again on the next pass.
            if (DrawBtn(new Rect(sidebarW - 60f, slotY + 8f, 22f, 24f), "X", _backBtnStyle, $"btn_rm_{i}")) { _cart.RemoveAt(i); break; }
        }
        GUI.EndScrollView();

        GUI.Box(new Rect(cx + 10f, cy + ch - 122f, sidebarW - 20f, 112f), "", _cardHeaderStyle);
        if (HighwayManager.Instance != null)
        {
            // Same step count as in GetDynamicPrice, where each step adds 1%, so it is printed as
            // a percentage.
            int steps = Mathf.FloorToInt(HighwayManager.Instance.localDistance / 15f);
            GUI.Label(new Rect(cx + 20f, cy + ch - 116f, sidebarW - 40f, 18f), $"DISTANCE INFLATION: +{steps}%", _descStyle);
        }
        GUI.Label(new Rect(cx + 20f, cy + ch - 96f, sidebarW - 40f, 26f),
            $"TOTAL: <color=#FFC107>${totalCost}</color>", _titleStyle);
        // Confirming checks for an empty cart, then checks funds against this pass's total, then
        // places the order.
        if (DrawBtn(new Rect(cx + 15f, cy + ch - 62f, sidebarW - 30f, 44f), "CONFIRM ORDER", _btnPrimaryStyle, "btn_confirm"))
        {
            if (_cart.Count == 0)
            {
                Notify("CART IS EMPTY");
            }
            else if (money < totalCost)
            {
                Notify("INSUFFICIENT FUNDS");
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Error);
            }
            else
            {
                // The purchase is recorded for the debrief and statistics before the balance
                // changes, using the same per-line prices as the total.
                MatchDebriefManager.RegisterPurchase(totalCost);
                // Register each cart item for the debrief receipt
                for (int i = 0; i < _cart.Count; i++)
                {
                    int itemTotalCost = _cart[i].quantity * GetDynamicPrice(_cart[i].entry);
                    PlayerStatsManager.RecordPurchase(_cart[i].entry.itemData.itemName, _cart[i].quantity, itemTotalCost);
                }

                // Money goes through EconomyManager.Instance when one exists. Otherwise the static
                // profile is changed and saved directly.
                if (EconomyManager.Instance != null)
                {
                    EconomyManager.Instance.RemoveMoneyLocal(totalCost);
                }
                else
                {
                    EconomyManager.Profile.totalMoney -= totalCost;
                    EconomyManager.SaveProfile();
                }

                // The order travels as three parallel arrays, one slot per cart line. The server
                // rejects the call when their lengths differ.
                int[] tabIDs = new int[_cart.Count];
                int[] itemIDs = new int[_cart.Count];
                int[] quantities = new int[_cart.Count];
                // One skin id per line, in line order. Non-weapons send weapon_default; weapons
                // send the profile's equipped skin.
                List<string> wpnSkins = new List<string>();

                for (int i = 0; i < _cart.Count; i++)
                {
                    tabIDs[i] = _cart[i].tabIndex;
                    itemIDs[i] = _cart[i].itemIndex;
                    quantities[i] = _cart[i].quantity;
                    string activeSkin = "weapon_default";
                    if (_cart[i].entry.itemData is WeaponData wd)
                    {
                        activeSkin = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedWeaponSkinId(wd.itemName) : "weapon_default";
                    }
                    wpnSkins.Add(activeSkin);
                }
                // Joined with ';' here and split again on the server, where the index in the split
                // result matches the line index.
                string serializedSkins = string.Join(";", wpnSkins);

                // The server receives only list positions, and each must point to the same entry
                // in the server's own sorted lists.
                BuyCartServerRpc(tabIDs, itemIDs, quantities, serializedSkins, NetworkManager.LocalClientId);

                // The cart is cleared on the client as soon as the RPC is sent; the delivery
                // itself happens on the server.
                _cart.Clear();
                Notify("ORDER PLACED. AWAIT AIRDROP.");
                if (_soundManager != null) _soundManager.PlayUISound(PlayerSoundManager.UISound.Buy);
            }
        }

        // Drawn last so it sits on top. It shows for three seconds after Notify.
        if (Time.time < _notifTimer) GUI.Label(new Rect(wx + 20, wy + wh - 30, 800, 25), ">> " + _notification, _subtitleStyle);


        // Restoring the matrix keeps other OnGUI code from drawing with this scale.
        GUI.matrix = oldMatrix;
    }

    /// <summary>
    /// Group headings for weapon categories. Values not listed fall back to the enum name in upper
    /// case.
    /// </summary>
    private string GetWeaponCategoryDisplayName(WeaponCategory cat)
    {
        switch (cat)
        {
            case WeaponCategory.Assault: return "ASSAULT RIFLES";
            case WeaponCategory.SMG: return "SUBMACHINE GUNS (SMG)";
            case WeaponCategory.Shotgun: return "SHOTGUNS";
            case WeaponCategory.Pistol: return "HANDGUNS & SIDEARMS";
            case WeaponCategory.Sniper: return "SNIPER RIFLES";
            case WeaponCategory.Marksman: return "DESIGNATED MARKSMAN RIFLES (DMR)";
            case WeaponCategory.LMG: return "LIGHT MACHINE GUNS (LMG)";
            default: return cat.ToString().ToUpper();
        }
    }

    /// <summary>
    /// Group headings for attachment archetypes, with the same upper-case fallback.
    /// </summary>
    private string GetAttachmentArchetypeDisplayName(AttachmentArchetype arch)
    {
        switch (arch)
        {
            case AttachmentArchetype.Sight: return "OPTICAL SIGHTS & SCOPES";
            case AttachmentArchetype.Muzzle: return "MUZZLE BRAKES & SUPPRESSORS";
            case AttachmentArchetype.Grip: return "FOREGRIPS & UNDERBARRELS";
            case AttachmentArchetype.Stock: return "TACTICAL STOCKS & BRACES";
            case AttachmentArchetype.Laser: return "TACTICAL LASERS & FLASHLIGHTS";
            default: return arch.ToString().ToUpper();
        }
    }

    /// <summary>
    /// Resolves a tab and position from the RPC into a catalogue entry. A position outside the list
    /// gives null, and the server then skips that line. An unknown tab resolves against
    /// weaponsList, as in GetOriginalList.
    /// </summary>
    private ShopEntry GetEntry(int tabId, int itemId)
    {
        List<ShopEntry> list = GetOriginalList(tabId);
        if (list != null && itemId >= 0 && itemId < list.Count)
        {
            return list[itemId];
        }
        return null;
    }

    /// <summary>
    /// Builds a card's two-line stats text with rich-text colour tags. The item kind is tested in
    /// the order below, and the first match returns.
    /// </summary>
    private string FormatItemStats(ItemData data)
    {
        if (data == null) return "";
        // The caliber label comes from the enum name: the two prefixes are removed and the
        // remaining underscores become dots, so a name like Caliber_A_B reads A.B.
        string calName = data.caliber.ToString().Replace("Caliber_", "").Replace("Shell_", "").Replace("_", ".");
        if (calName == "None") calName = "N/A";

        if (data is WeaponData wpn)
        {
            // Uses a 0.001 floor here, tighter than the pricing code; the value is only displayed.
            float rpm = 60f / Mathf.Max(0.001f, wpn.fireRate);
            return $"<color=#FFC107>[{wpn.category.ToString().ToUpper()}]</color> CAL: {calName} | MASS: {wpn.weightKg:0.0}KG\n" +
                   $"DMG: {wpn.damage:F0} HP | RPM: {rpm:F0} | RNG: {wpn.range:F0}M";
        }

        if (data is ExplosiveData exp)
        {
            if (exp.isMine) return $"<color=#FFC107>[TACTICAL MINE]</color> RADIUS:{exp.explosionRadius:F0}M\n" +
                                   $"DMG:{exp.damage:F0} HP | ARMOR DAMAGE:{exp.armorDamage} AP";
            if (exp.isShield) return $"<color=#FFC107>[DEPLOYABLE SHIELD]</color> DEFENSE\n" +
                                     $"PROT:{exp.damage:F0} HP | RADIUS:{exp.explosionRadius:F0}M | DEPLOY:{exp.fuseTime:F1}s";
            return $"<color=#FFC107>[ORDNANCE / GRENADE]</color> RADIUS:{exp.explosionRadius:F0}M\n" +
                   $"DMG:{exp.damage:F0} HP | ARMOR DAMAGE:{exp.armorDamage} AP | FUSE:{exp.fuseTime:F1}s";
        }

        if (data is ArmorData armor)
        {
            string slotName = armor.equipSlot != EquipSlot.None ? armor.equipSlot.ToString().ToUpper() : "VEST/HELMET";
            // The speed part appears only for a nonzero modifier. A positive value gets a plus
            // sign, and a negative value carries its own minus.
            string speedMod = armor.speedModifierPercent != 0 ? $" | SPD:{(armor.speedModifierPercent > 0 ? "+" : "")}{armor.speedModifierPercent:F1}%" : "";
            return $"<color=#FFC107>[ARMOR - {slotName}]</color> DUR: {armor.armorDurability}\n" +
                   $"ABSORB: {armor.damageAbsorptionPercent:F0}% | RICOCHET: {armor.fullBlockChancePercent:F0}%{speedMod}";
        }

        if (data is MedkitData med)
        {
            List<string> parts = new List<string>();
            if (med.healthPerSecond > 0) parts.Add($"HP:+{med.healthPerSecond:F0}/s");
            if (med.armorRepairPerSecond > 0) parts.Add($"ARMOR:+{med.armorRepairPerSecond:F0}/s");
            if (med.staminaRestore > 0) parts.Add($"STM:+{med.staminaRestore:F0}/s");
            if (med.hungerPerSecond > 0) parts.Add($"FOOD:+{med.hungerPerSecond:F0}/s");
            if (med.waterPerSecond > 0) parts.Add($"H2O:+{med.waterPerSecond:F0}/s");
            // Only positive rates are listed. With none, the card shows UTILITY.
            string effectStr = parts.Count > 0 ? string.Join(" | ", parts) : "UTILITY";
            // Armor repair takes precedence over provision, as in the grouping.
            string subTitle = (med.IsArmorRepair) ? "ARMOR REPAIR" : (med.IsProvision ? "PROVISION" : "MEDICAL");
            return $"<color=#FFC107>[{subTitle}]</color> CAP:{med.maxCapacity}\n{effectStr}";
        }

        if (data is MagazineData mag)
        {
            return $"<color=#FFC107>[MAGAZINE]</color> CAL:{calName}\n" +
                   $"CAP:{mag.maxCapacity} RND | RELOAD:+{mag.reloadTime:F1}s";
        }

        if (data.type == ItemType.AmmoBox)
        {
            string powerClass = data.GetEffectiveAmmoCategory().ToString().ToUpper();
            string caliberName = ItemData.GetCaliberDisplayName(data.caliber);
            return $"<color=#FFC107>[AMMO: {powerClass}]</color> {caliberName}\n" +
                   $"CAP:{data.maxCapacity} RND | AP CLASS {data.ammoPenetration} | DMG:x{data.ammoDamageMultiplier:F2}";
        }

        if (data.type == ItemType.Attachment)
        {
            List<string> metrics = new List<string>();
            if (data.damageBonus != 0) metrics.Add($"DMG:{(data.damageBonus > 0 ? "+" : "")}{data.damageBonus}");
            // Recoil and ADS changes are shown as percent change from 1, so 0.8 shows -20%. Spread
            // is inverted into accuracy, so 0.9 shows +10%. The format strings print an explicit
            // sign either way.
            if (data.verticalRecoilModifier != 1f) metrics.Add($"V.REC:{(data.verticalRecoilModifier - 1f) * 100f:+0;-0}%");
            if (data.horizontalRecoilModifier != 1f) metrics.Add($"H.REC:{(data.horizontalRecoilModifier - 1f) * 100f:+0;-0}%");
            if (data.spreadModifier != 1f) metrics.Add($"ACC:{(1f - data.spreadModifier) * 100f:+0;-0}%");
            if (data.adsSpeedModifier != 1f) metrics.Add($"ADS:{(data.adsSpeedModifier - 1f) * 100f:+0;-0}%");
            // Zoom is listed only above 1.01, which leaves out near-neutral values.
            if (data.adsZoomMultiplier > 1.01f) metrics.Add($"ZOOM:{data.adsZoomMultiplier:F1}x");
            if (data.isFlashlight) metrics.Add($"LIGHT:{data.lightRange:F0}m");

            string effStr = metrics.Count > 0 ? string.Join(" | ", metrics) : "TACTICAL ATTACHMENT";
            return $"<color=#FFC107>[MOD: {data.attachmentArchetype.ToString().ToUpper()}]</color>\n" +
                   $"{effStr}";
        }

        // Any remaining kind shows only its type and capacity.
        return $"<color=#FFC107>[{data.type.ToString().ToUpper()}]</color>\nCAPACITY: x{data.maxCapacity}";
    }

    /// <summary>
    /// Draws one catalogue card, in scroll-view coordinates, with icon, name, dynamic price, stats,
    /// a quantity picker and the add button. index must be unique among cards drawn in this pass
    /// because it is built into every button id.
    /// </summary>
    private void DrawShopCard(ShopEntry entry, float itemX, float itemY, float cardW, float cardH, int index)
    {
        GUI.Box(new Rect(itemX, itemY, cardW, cardH), "", _cardStyle);

        float iconSize = 100f;
        // The icon is centred horizontally, 100 wide and 70 tall, just below the 22-unit header.
        Rect iconRect = new Rect(itemX + (cardW - iconSize) * 0.5f, itemY + 28f, iconSize, iconSize - 30f);
        if (entry.itemData.icon != null)
        {
            GUI.DrawTexture(iconRect, entry.itemData.icon, ScaleMode.ScaleToFit);
        }

        GUI.Box(new Rect(itemX + 4f, itemY + 4f, cardW - 8f, 22f), "", _cardHeaderStyle);
        GUI.Label(new Rect(itemX + 6f, itemY + 6f, cardW - 12f, 18f), entry.itemData.itemName.ToUpper(), _centerTextStyle);

        int finalPrice = GetDynamicPrice(entry);
        GUI.Box(new Rect(itemX + cardW - 85f, itemY + 30f, 80f, 22f), $"${finalPrice}", _priceBadgeStyle);

        string stats = FormatItemStats(entry.itemData);
        GUI.Label(new Rect(itemX + 8f, itemY + 100f, cardW - 16f, 54f), stats, _descStyle);

        // The first time an entry is drawn, its quantity starts at 1. Ammo starts at the box
        // capacity instead, so one click orders a full box.
        if (!_selectedQuantities.ContainsKey(entry))
        {
            _selectedQuantities[entry] = entry.itemData.type == ItemType.AmmoBox ? Mathf.Max(1, entry.itemData.maxCapacity) : 1;
        }
        int qty = _selectedQuantities[entry];

        float qControlsY = itemY + 158f;
        if (entry.itemData.type == ItemType.AmmoBox)
        {
            // Ammo gets steps of 1 and 10. Decreases stop at 1; increases have no upper limit.
            if (DrawBtn(new Rect(itemX + 8f, qControlsY, 32f, 24f), "-10", _quantityBtnStyle, $"btn_m10_{index}")) qty = Mathf.Max(1, qty - 10);
            if (DrawBtn(new Rect(itemX + 42f, qControlsY, 24f, 24f), "-", _quantityBtnStyle, $"btn_m1_{index}")) qty = Mathf.Max(1, qty - 1);
            GUI.Label(new Rect(itemX + 68f, qControlsY, cardW - 136f, 24f), $"{qty}", _centerTextStyle);
            if (DrawBtn(new Rect(itemX + cardW - 66f, qControlsY, 24f, 24f), "+", _quantityBtnStyle, $"btn_p1_{index}")) qty++;
            if (DrawBtn(new Rect(itemX + cardW - 40f, qControlsY, 32f, 24f), "+10", _quantityBtnStyle, $"btn_p10_{index}")) qty += 10;
        }
        else
        {
            if (DrawBtn(new Rect(itemX + 15f, qControlsY, 30f, 24f), "-", _quantityBtnStyle, $"btn_m1_{index}")) qty = Mathf.Max(1, qty - 1);
            GUI.Label(new Rect(itemX + 48f, qControlsY, cardW - 96f, 24f), $"{qty}", _centerTextStyle);
            if (DrawBtn(new Rect(itemX + cardW - 45f, qControlsY, 30f, 24f), "+", _quantityBtnStyle, $"btn_p1_{index}")) qty++;
        }
        // Writing the value back on every pass keeps the picker state across frames.
        _selectedQuantities[entry] = qty;

        // The button shows quantity times the current dynamic price; the cart line stores only the
        // quantity.
        int cost = qty * finalPrice;
        if (DrawBtn(new Rect(itemX + 8f, itemY + 196f, cardW - 16f, 36f), $"ADD TO CART (${cost})", _btnPrimaryStyle, $"btn_add_{index}"))
        {
            // A cart line needs the list the entry came from.
            int realTab = _currentTab;
            // On tab 3 that is medsList or provisionsList. Provisions are stored as tab 7, and an
            // entry found in neither list is stored under 3.
            if (_currentTab == 3)
            {
                if (medsList.Contains(entry)) realTab = 3;
                else if (provisionsList.Contains(entry)) realTab = 7;
                else realTab = 3;
            }

            List<ShopEntry> targetList = GetOriginalList(realTab);
            // This is the position in the sorted original list, not in the filtered view, because
            // only that position can be looked up on the server.
            int originalIndex = targetList.IndexOf(entry);

            // Adding the same entry again raises the existing line's quantity instead of adding a
            // new line.
            CartItem existing = _cart.Find(c => c.tabIndex == realTab && c.itemIndex == originalIndex);
            if (existing != null)
            {
                existing.quantity += qty;
            }
            else
            {
                _cart.Add(new CartItem { tabIndex = realTab, itemIndex = originalIndex, quantity = qty, entry = entry });
            }
        }
    }

    /// <summary>
    /// Shows m at the bottom of the window for three seconds; a new call replaces the old text.
    /// </summary>
    private void Notify(string m) { _notification = m; _notifTimer = Time.time + 3f; }

    /// <summary>
    /// Runs on the server, and any client may invoke it. All three arrays are indexed by cart line.
    /// </summary>
    [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Everyone)]
    private void BuyCartServerRpc(int[] tabIndices, int[] itemIndices, int[] qtys, string serializedSkins, ulong clientId)
    {
        // Nothing is delivered without a crate prefab, or when the arrays differ in length.
        if (deliveryCratePrefab == null || itemIndices.Length != tabIndices.Length || qtys.Length != tabIndices.Length) return;

        // An empty skin string yields no ids. A line without an id later falls back to
        // weapon_default.
        string[] skinArray = string.IsNullOrEmpty(serializedSkins) ? new string[0] : serializedSkins.Split(';');

        // The crate appears 2 units in front of this object and 4 units above it.
        Vector3 deliveryPos = transform.position + transform.forward * 2f + Vector3.up * 4f;
        GameObject crateObj = Instantiate(deliveryCratePrefab, deliveryPos, Quaternion.identity);
        // The crate is spawned first; its contents are added through the LootContainer afterwards.
        crateObj.GetComponent<NetworkObject>().Spawn();

        LootContainer crate = crateObj.GetComponent<LootContainer>();
        if (crate != null)
        {
            crate.containerName = "MIL-TEC DELIVERY";
            crate.isSearchable.Value = true;

            // Lines are handled in order. A line whose entry cannot be resolved is skipped without
            // affecting the others.
            for (int i = 0; i < tabIndices.Length; i++)
            {
                ShopEntry entry = GetEntry(tabIndices[i], itemIndices[i]);
                int qty = qtys[i];

                if (entry != null)
                {
                    string safeSkinId = (skinArray != null && i < skinArray.Length) ? skinArray[i] : "weapon_default";

                    // Ammo is split into stacks of the box capacity, at least 1 each. For example,
                    // 75 rounds with capacity 30 become stacks of 30, 30 and 15.
                    if (entry.itemData.type == ItemType.AmmoBox)
                    {
                        int remaining = qty;
                        while (remaining > 0)
                        {
                            int stackQty = Mathf.Min(remaining, Mathf.Max(1, entry.itemData.maxCapacity));
                            crate.AddGuaranteedDrop(entry.itemData, stackQty, -1, "", safeSkinId);
                            remaining -= stackQty;
                        }
                    }
                    else if (entry.itemData is WeaponData)
                    {
                        // The remaining branches add one drop per unit ordered. They differ only
                        // in the quantity and third arguments passed to AddGuaranteedDrop;
                        // medkits, armor, food, drink and Other pass their full capacity.
                        for (int j = 0; j < qty; j++)
                        {
                            crate.AddGuaranteedDrop(entry.itemData, 1, -2, "", safeSkinId);
                        }
                    }
                    else if (entry.itemData.type == ItemType.Magazine)
                    {
                        for (int j = 0; j < qty; j++)
                        {
                            crate.AddGuaranteedDrop(entry.itemData, 0, -1, "", safeSkinId);
                        }
                    }
                    else if (entry.itemData.type == ItemType.Medkit || entry.itemData.type == ItemType.Armor ||
                             entry.itemData.type == ItemType.Food || entry.itemData.type == ItemType.Drink || entry.itemData.type == ItemType.Other)
                    {
                        for (int j = 0; j < qty; j++)
                        {
                            crate.AddGuaranteedDrop(entry.itemData, entry.itemData.maxCapacity, -1, "", safeSkinId);
                        }
                    }
                    else
                    {
                        for (int j = 0; j < qty; j++)
                        {
                            crate.AddGuaranteedDrop(entry.itemData, 1, -1, "", safeSkinId);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// A group of entries under one heading. groupKey identifies the group in _expandedCategories
    /// and in button ids, and displayName is the banner text.
    /// </summary>
    private struct ShopCategoryGroup
    {
        public string groupKey;
        public string displayName;
        public List<ShopEntry> entries;
    }
}

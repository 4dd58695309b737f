using System;
using System.Collections.Generic;
#if UNITY_6000_0_OR_NEWER
using UnityEngine.Rendering.RenderGraphModule;
#endif
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;

public partial class NetworkMenu : NetworkBehaviour
{
    private void DrawSkinsSubView(float mw, float mh)
    {
        if (availableSkins == null || availableSkins.Length == 0) return;
        if (_inspectSkinIndex < 0 || _inspectSkinIndex >= availableSkins.Length) _inspectSkinIndex = 0;
        SkinData activeSkin = availableSkins[_inspectSkinIndex];
        string baseName = activeSkin.GetBaseOperatorName();

        GUIStyle catHeaderStyle = new GUIStyle(_subTitleStyle) { fontSize = 20, alignment = TextAnchor.MiddleLeft, wordWrap = true };
        GUILayout.Label("CAMOUFLAGE PATTERNS // <color=#F5C839>" + baseName.ToUpper() + "</color> (" + activeSkin.operatorClass.ToString().ToUpper() + ")", catHeaderStyle);
        GUILayout.Space(12f);

        List<SkinVariant> variants = activeSkin.skins;
        if (variants == null || variants.Count == 0)
        {
            variants = new List<SkinVariant>();
            variants.Add(new SkinVariant { skinId = "operator_default", skinName = activeSkin.operatorName, portraitSprite = activeSkin.portraitSprite, bodySprite = activeSkin.skinSprite });
        }
        if (_inspectVariantIndex < 0 || _inspectVariantIndex >= variants.Count) _inspectVariantIndex = 0;

        float panelHeight = mh - 130f;
        float totalUsableWidth = mw - 36f;
        float gridPaneW = Mathf.Round(totalUsableWidth * 0.5f);
        float infoPaneW = totalUsableWidth - gridPaneW;

        float cardW = 145f;
        float spacing = 14f;
        int cols = Mathf.Max(1, Mathf.FloorToInt((gridPaneW - 30f) / (cardW + spacing)));

        GUILayout.BeginHorizontal();

        // LEFT: Grid of variants
        GUILayout.BeginVertical(GUILayout.Width(gridPaneW));
        _skinsScrollPos = GUILayout.BeginScrollView(_skinsScrollPos, GUILayout.Width(gridPaneW), GUILayout.Height(panelHeight));
        GUILayout.BeginHorizontal();
        int col = 0;
        int hoveredThisFrame = -1;

        for (int i = 0; i < variants.Count; i++)
        {
            if (col > 0 && col % cols == 0)
            {
                GUILayout.EndHorizontal();
                GUILayout.Space(14f);
                GUILayout.BeginHorizontal();
            }

            SkinVariant v = variants[i];
            bool unlocked = i == 0 || v.skinId == "operator_default" || v.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(v.skinId));
            bool isInspected = (i == _inspectVariantIndex);

            Color borderCol = isInspected ? new Color(0.96f, 0.78f, 0.22f, 1f) : (unlocked ? new Color(0.25f, 0.35f, 0.28f, 0.85f) : new Color(0.55f, 0.2f, 0.2f, 0.85f));
            Color bgCol = isInspected ? new Color(0.20f, 0.22f, 0.14f, 0.95f) : new Color(0.11f, 0.14f, 0.12f, 0.85f);
            Texture2D bgTx = MakeTex(2, 2, bgCol);

            GUILayout.BeginVertical(new GUIStyle(GUI.skin.box)
            {
                normal = { background = bgTx },
                padding = new RectOffset(6, 6, 6, 6)
            }, GUILayout.Width(cardW), GUILayout.Height(175f));

            Rect portraitRect = GUILayoutUtility.GetRect(cardW - 12f, 125f);
            if (portraitRect.Contains(Event.current.mousePosition)) hoveredThisFrame = i;

            GUI.DrawTexture(portraitRect, MakeTex(2, 2, borderCol));
            Rect innerRect = new Rect(portraitRect.x + 2, portraitRect.y + 2, portraitRect.width - 4, portraitRect.height - 4);
            
            Sprite displaySprite = v.portraitSprite != null ? v.portraitSprite : v.bodySprite;
            if (displaySprite != null && displaySprite.texture != null)
            {
                Texture2D tex = displaySprite.texture;
                Rect sr = displaySprite.textureRect;
                Rect uv = new Rect(sr.x / tex.width, sr.y / tex.height, sr.width / tex.width, sr.height / tex.height);
                Color prevCol = GUI.color;
                if (!unlocked) GUI.color = new Color(0.25f, 0.25f, 0.25f, 0.85f);
                GUI.DrawTextureWithTexCoords(innerRect, tex, uv);
                GUI.color = prevCol;
            }

            if (!unlocked)
            {
                GUIStyle lockStyle = new GUIStyle(_pressAnyKeyStyle) { fontSize = 16, normal = { textColor = new Color(0.92f, 0.35f, 0.35f, 1f) } };
                GUI.Label(innerRect, "LOCKED", lockStyle);
            }

            GUILayout.Space(4f);
            GUIStyle vNameStyle = new GUIStyle(_dimLabelStyle) { alignment = TextAnchor.MiddleCenter, fontSize = 12 };
            GUILayout.Label(v.GetFormattedName(), vNameStyle, GUILayout.Width(cardW - 12f));
            GUILayout.EndVertical();

            Rect lastCardR = GUILayoutUtility.GetLastRect();
            if (lastCardR.Contains(Event.current.mousePosition)) hoveredThisFrame = i;
            bool cardInvokeTrigger = GUI.Button(lastCardR, GUIContent.none, GUIStyle.none);
            CheckHoverAndClick("op_var_" + i, cardInvokeTrigger, lastCardR);

            if (cardInvokeTrigger)
            {
                float timeSinceLastClick = Time.time - _lastSkinVarClickTime;
                bool isDoubleClick = (_lastClickedSkinVarIndex == i) && (timeSinceLastClick < DOUBLE_CLICK_THRESHOLD);

                _lastClickedSkinVarIndex = i;
                _lastSkinVarClickTime = Time.time;
                _inspectVariantIndex = i;

                if (isDoubleClick && unlocked && IsOperatorUnlocked(activeSkin))
                {
                    SelectedSkinIndex = _inspectSkinIndex;
                    if (EconomyManager.Profile != null)
                    {
                        EconomyManager.Profile.selectedOperatorIndex = _inspectSkinIndex;
                        EconomyManager.Profile.SetEquippedSkinId(activeSkin.operatorName, v.skinId);
                        EconomyManager.SaveProfile();
                    }
                    SendSkinUpdate();
                }
            }
            GUILayout.Space(14f);
            col++;
        }
        GUILayout.EndHorizontal();
        GUILayout.EndScrollView();
        GUILayout.EndVertical();
        
        if (Event.current.type == EventType.Repaint)
        {
            if (hoveredThisFrame != _pendingHoveredSkinVariantIndex && hoveredThisFrame >= 0) PlayMenuHover(0.3f);
            _pendingHoveredSkinVariantIndex = hoveredThisFrame;
        }

        // RIGHT: Focused Hover/Detail Panel
        int targetIndex = (_hoveredSkinVariantIndex >= 0 && _hoveredSkinVariantIndex < variants.Count) ? _hoveredSkinVariantIndex : _inspectVariantIndex;
        if (targetIndex < 0 || targetIndex >= variants.Count) targetIndex = 0;

        GUILayout.Space(24f);
        GUILayout.BeginVertical(_settingsBoxStyle, GUILayout.Width(infoPaneW), GUILayout.Height(panelHeight));
        if (targetIndex >= 0 && targetIndex < variants.Count)
        {
            SkinVariant inspected = variants[targetIndex];
            bool unlocked = targetIndex == 0 || inspected.skinId == "operator_default" || inspected.skinId == "default" || (EconomyManager.Profile != null && EconomyManager.Profile.unlockedSkins.Contains(inspected.skinId));
            GUILayout.Label("PATTERN: <color=#F5C839>" + inspected.GetFormattedName().ToUpper() + "</color>", _brightHeaderStyle);
            GUILayout.Label("OPERATIVE: " + activeSkin.GetFullName().ToUpper(), _dimLabelStyle);
            GUILayout.Space(6f);

            float detachedH = panelHeight - 130f;
            Rect previewRect = GUILayoutUtility.GetRect(infoPaneW - 30f, detachedH);
            DrawBorderedBox(previewRect, new Color(0.24f, 0.35f, 0.26f, 0.85f), new Color(0.04f, 0.06f, 0.05f, 0.95f), 1.5f);
            DrawBlueprintGrid(previewRect, 38f, new Color(0.18f, 0.28f, 0.2f, 0.28f));

            Sprite spr = inspected.bodySprite != null ? inspected.bodySprite : inspected.portraitSprite;
            if (spr != null && spr.texture != null)
            {
                Texture2D tex = spr.texture;
                Rect sr = spr.textureRect;
                float aspect = (float)sr.width / sr.height;
                float dH = previewRect.height - 24f;
                float dW = dH * aspect;
                if (dW > previewRect.width - 24f) { dW = previewRect.width - 24f; dH = dW / aspect; }
                Rect pR = new Rect(previewRect.x + (previewRect.width - dW) * 0.5f, previewRect.y + (previewRect.height - dH) * 0.5f, dW, dH);
                Rect uv = new Rect(sr.x / tex.width, sr.y / tex.height, sr.width / tex.width, sr.height / tex.height);
                Color prevCol = GUI.color;
                if (!unlocked) GUI.color = new Color(0.28f, 0.28f, 0.28f, 0.85f);
                GUI.DrawTextureWithTexCoords(pR, tex, uv, true);
                GUI.color = prevCol;
            }

            if (!unlocked)
            {
                GUIStyle lockStylePrv = new GUIStyle(_pressAnyKeyStyle) { fontSize = 18, normal = { textColor = new Color(0.92f, 0.35f, 0.35f, 1f) } };
                GUI.Label(previewRect, GetUnlockSourceDescription(activeSkin, inspected.skinId), lockStylePrv);
            }

            GUILayout.Space(8f);
            GUILayout.FlexibleSpace();

            if (unlocked)
            {
                bool baseUnlocked = IsOperatorUnlocked(activeSkin);
                string equippedSkinId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedSkinId(activeSkin.operatorName) : "default";
                bool equipped = (SelectedSkinIndex == _inspectSkinIndex && equippedSkinId == inspected.skinId);
                if (!baseUnlocked)
                {
                    GUILayout.Label("<color=#FF8800>BASE OPERATIVE LOCKED</color>", _brightHeaderStyle);
                    GUILayout.Label("Acquire base operative to field this camouflage pattern.", _dimLabelStyle);
                }
                else if (equipped)
                {
                    GUILayout.Label("<color=#5CD65C>CURRENTLY FIELD EQUIPPED</color>", _brightHeaderStyle);
                }
                else if (DrawLayoutBtn("EQUIP CAMOUFLAGE", _btnPrimary, "btn_equip_inspected_skin", GUILayout.Height(48f)))
                {
                    SelectedSkinIndex = _inspectSkinIndex;
                    if (EconomyManager.Profile != null) 
                    {
                        EconomyManager.Profile.selectedOperatorIndex = _inspectSkinIndex;
                        EconomyManager.Profile.SetEquippedSkinId(activeSkin.operatorName, inspected.skinId);
                        EconomyManager.SaveProfile();
                    }
                    SendSkinUpdate();
                    if (menuClickSound != null) _menuAudio.PlayOneShot(menuClickSound, _uiVol);
                }
            }
            else
            {
                GUILayout.Label("<color=#FF4444>CAMOUFLAGE PATTERN IS LOCKED</color>", _brightHeaderStyle);
            }
        }
        GUILayout.EndVertical();
        GUILayout.EndHorizontal();
        GUILayout.Space(10f);

        GUILayout.BeginHorizontal(GUILayout.Height(44f));
        if (DrawLayoutBtn("< RETURN TO DOSSIER", _btnSecondary, "btn_skins_back", GUILayout.Width(220f), GUILayout.Height(44f)))
        {
            _nextModalState = ModalState.Operators;
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }
    public List<ItemData> GetAllArsenalItems()
    {
        List<ItemData> items = new List<ItemData>();
        HashSet<string> added = new HashSet<string>();

        void TryAdd(ItemData item)
        {
            if (item != null && !string.IsNullOrEmpty(item.itemName) && added.Add(item.itemName))
            {
                items.Add(item);
            }
        }

        // 1. Add explicitly configured standalone loadout databases first
        if (availableWeapons != null)
        {
            foreach (var w in availableWeapons) TryAdd(w);
        }
        if (availableArsenalItems != null)
        {
            foreach (var item in availableArsenalItems) TryAdd(item);
        }

        // 2. Add unique items dynamically from the live TacticalShopUI Armory catalog
        TacticalShopUI shop = FindFirstObjectByType<TacticalShopUI>();
        if (shop != null)
        {
            if (shop.weaponsList != null) foreach (var requisitionEntry in shop.weaponsList) if (requisitionEntry != null) TryAdd(requisitionEntry.itemData);
            if (shop.ammoList != null) foreach (var requisitionEntry in shop.ammoList) if (requisitionEntry != null) TryAdd(requisitionEntry.itemData);
            if (shop.magazinesList != null) foreach (var requisitionEntry in shop.magazinesList) if (requisitionEntry != null) TryAdd(requisitionEntry.itemData);
            if (shop.armorList != null) foreach (var requisitionEntry in shop.armorList) if (requisitionEntry != null) TryAdd(requisitionEntry.itemData);
            if (shop.attachmentsList != null) foreach (var requisitionEntry in shop.attachmentsList) if (requisitionEntry != null) TryAdd(requisitionEntry.itemData);
            if (shop.miscList != null) foreach (var requisitionEntry in shop.miscList) if (requisitionEntry != null) TryAdd(requisitionEntry.itemData);
            if (shop.medsList != null) foreach (var requisitionEntry in shop.medsList) if (requisitionEntry != null) TryAdd(requisitionEntry.itemData);
            if (shop.provisionsList != null) foreach (var requisitionEntry in shop.provisionsList) if (requisitionEntry != null) TryAdd(requisitionEntry.itemData);
        }

        // 3. Add all loaded attachment assets (catches optics/mounts not explicitly registered in shop tabs)
        ItemData[] allItemAssets = Resources.FindObjectsOfTypeAll<ItemData>();
        if (allItemAssets != null)
        {
            foreach (var item in allItemAssets)
            {
                if (item != null && item.type == ItemType.Attachment)
                {
                    TryAdd(item);
                }
            }
        }

        // 4. Add everything from live Tactical HUD inventory grid
        TacticalInventoryUI inv = FindFirstObjectByType<TacticalInventoryUI>();
        if (inv != null && inv.allGameItems != null)
        {
            foreach (var item in inv.allGameItems) TryAdd(item);
        }

        return items;
    }

    private List<ArsenalSectionGroup> GetCategorizedArsenalGroups(List<ItemData> allItems)
    {
        List<ArsenalSectionGroup> groups = new List<ArsenalSectionGroup>();
        Action<string, List<ItemData>> addGroup = (title, items) =>
        {
            if (items != null && items.Count > 0)
            {
                groups.Add(new ArsenalSectionGroup { sectionTitle = title, items = items });
            }
        };

        AmmoCategory[] caliberOrder = new AmmoCategory[] {
            AmmoCategory.Pistol, AmmoCategory.SMG, AmmoCategory.Assault,
            AmmoCategory.Marksman, AmmoCategory.Sniper, AmmoCategory.LMG, AmmoCategory.Shotgun
        };

        if (_arsenalCategoryTab == 0)
        {
            // TAB 0: WEAPONS ARSENAL (SORTED BY WEAPON CATEGORY, THEN EFFECTIVE THREAT POWER)
            foreach (WeaponCategory cat in (WeaponCategory[])Enum.GetValues(typeof(WeaponCategory)))
            {
                List<ItemData> secWeapons = new List<ItemData>();
                foreach (ItemData item in allItems)
                {
                    if (item is WeaponData w && w.category == cat)
                        secWeapons.Add(item);
                }
                secWeapons.Sort((a, b) => CalculateWeaponPowerScore(b as WeaponData).CompareTo(CalculateWeaponPowerScore(a as WeaponData)));
                addGroup(cat.ToString().ToUpper() + " DIVISION", secWeapons);
            }
        }
        else if (_arsenalCategoryTab == 1)
        {
            // TAB 1: AMMUNITION DEPOT (CATEGORIZED E.G. PISTOL AMMUNITION)
            foreach (var cat in caliberOrder)
            {
                List<ItemData> ammoList = new List<ItemData>();
                foreach (ItemData item in allItems)
                {
                    if (item.type == ItemType.AmmoBox && item.GetEffectiveAmmoCategory() == cat)
                        ammoList.Add(item);
                }
                ammoList.Sort((a, b) => b.ammoPenetration.CompareTo(a.ammoPenetration));
                string header = "";
                switch(cat)
                {
                    case AmmoCategory.Pistol: header = "PISTOL AMMUNITION (9x19, 10mm, .45 ACP)"; break;
                    case AmmoCategory.SMG: header = "SUBMACHINE GUN AMMUNITION (4.6x30, 5.7x28, 9x39)"; break;
                    case AmmoCategory.Assault: header = "ASSAULT RIFLE AMMUNITION (5.45x39, 5.56x45, 7.62x39)"; break;
                    case AmmoCategory.Marksman: header = "MARKSMAN RIFLE AMMUNITION (.308 Win, 6.5 Creedmoor, 6mm ARC)"; break;
                    case AmmoCategory.Sniper: header = "SNIPER RIFLE AMMUNITION (.50 BMG, .300 Win, .338 Lapua)"; break;
                    case AmmoCategory.LMG: header = "MACHINE GUN AMMUNITION (.338 Norma, 7.62x54R, 8x57 IS)"; break;
                    case AmmoCategory.Shotgun: header = "SHOTGUN SHELLS (.410 Bore, 12 Gauge, 20 Gauge)"; break;
                }
                addGroup(header, ammoList);
            }
        }
        else if (_arsenalCategoryTab == 2)
        {
            // TAB 2: MAGAZINES ARSENAL (CATEGORIZED E.G. PISTOL MAGAZINES)
            foreach (var cat in caliberOrder)
            {
                List<ItemData> magList = new List<ItemData>();
                foreach (ItemData item in allItems)
                {
                    if ((item is MagazineData || item.type == ItemType.Magazine) && item.GetEffectiveAmmoCategory() == cat)
                        magList.Add(item);
                }
                magList.Sort((a, b) => b.maxCapacity.CompareTo(a.maxCapacity));
                addGroup("MAGAZINES // " + cat.ToString().ToUpper() + " DIVISION", magList);
            }
        }
        else if (_arsenalCategoryTab == 3)
        {
            // TAB 3: BALLISTIC ARMOR (SORTED BY DURABILITY)
            List<ItemData> helmets = new List<ItemData>();
            List<ItemData> vests = new List<ItemData>();
            foreach (ItemData item in allItems)
            {
                if (item is ArmorData a)
                {
                    if (a.equipSlot == EquipSlot.Helmet || a.itemName.ToLower().Contains("helmet"))
                        helmets.Add(a);
                    else
                        vests.Add(a);
                }
                else
                {
                    if (item.equipSlot == EquipSlot.Helmet) helmets.Add(item);
                    else if (item.equipSlot == EquipSlot.Vest) vests.Add(item);
                }
            }
            helmets.Sort((a, b) => ((b as ArmorData)?.armorDurability ?? b.maxCapacity).CompareTo((a as ArmorData)?.armorDurability ?? a.maxCapacity));
            vests.Sort((a, b) => ((b as ArmorData)?.armorDurability ?? b.maxCapacity).CompareTo((a as ArmorData)?.armorDurability ?? a.maxCapacity));
            addGroup("BALLISTIC HELMETS", helmets);
            addGroup("TACTICAL BODY ARMOR", vests);
        }
        else if (_arsenalCategoryTab == 4)
        {
            // TAB 4: SPECIAL ORDNANCE
            List<ItemData> grenades = new List<ItemData>();
            List<ItemData> mines = new List<ItemData>();
            List<ItemData> shields = new List<ItemData>();
            foreach (ItemData item in allItems)
            {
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
            addGroup("GRENADES & EXPLOSIVES", grenades);
            addGroup("TACTICAL MINES", mines);
            addGroup("BALLISTIC SHIELDS", shields);
        }
        else if (_arsenalCategoryTab == 5)
        {
            // TAB 5: MEDICAL & LOGISTICS
            List<ItemData> medkits = new List<ItemData>();
            List<ItemData> repair = new List<ItemData>();
            List<ItemData> stims = new List<ItemData>();
            List<ItemData> food = new List<ItemData>();
            List<ItemData> drinks = new List<ItemData>();
            foreach (ItemData item in allItems)
            {
                if (item is MedkitData m)
                {
                    if (m.IsArmorRepair) repair.Add(m);
                    else if (m.IsStimulant || m.staminaRestore > 0f) stims.Add(m);
                    else if (m.type == ItemType.Food || m.hungerPerSecond > 0f) food.Add(m);
                    else if (m.type == ItemType.Drink || m.waterPerSecond > 0f) drinks.Add(m);
                    else medkits.Add(m);
                }
                else if (item.type == ItemType.Food) food.Add(item);
                else if (item.type == ItemType.Drink) drinks.Add(item);
                else if (item.type == ItemType.Medkit) medkits.Add(item);
            }
            addGroup("MEDKITS (HP)", medkits);
            addGroup("ARMOR REPAIR", repair);
            addGroup("STIMULANTS", stims);
            addGroup("COMBAT RATIONS", food);
            addGroup("DRINKS & WATER", drinks);
        }
        else if (_arsenalCategoryTab == 6)
        {
            // TAB 6: ATTACHMENTS ARSENAL (GROUPED BY ARCHETYPE)
            List<ItemData> sights = new List<ItemData>();
            List<ItemData> muzzles = new List<ItemData>();
            List<ItemData> grips = new List<ItemData>();
            List<ItemData> lasers = new List<ItemData>();
            List<ItemData> stocks = new List<ItemData>();

            foreach (ItemData item in allItems)
            {
                if (item != null && item.type == ItemType.Attachment)
                {
                    switch (item.attachmentArchetype)
                    {
                        case AttachmentArchetype.Sight: sights.Add(item); break;
                        case AttachmentArchetype.Muzzle: muzzles.Add(item); break;
                        case AttachmentArchetype.Grip: grips.Add(item); break;
                        case AttachmentArchetype.Laser: lasers.Add(item); break;
                        case AttachmentArchetype.Stock: stocks.Add(item); break;
                    }
                }
            }
            addGroup("OPTICAL SIGHTS & COMBAT OPTICS", sights);
            addGroup("BARREL & MUZZLE ATTACHMENTS", muzzles);
            addGroup("FOREGRIPS & UNDERBARREL CONTROLS", grips);
            addGroup("TACTICAL LASERS & ILLUMINATORS", lasers);
            addGroup("TACTICAL STOCKS & CHASSIS", stocks);
        }

        return groups;
    }

    private float CalculateWeaponPowerScore(WeaponData w)
    {
        if (w == null) return 0f;
        float rofPerSec = 60f / Mathf.Max(0.01f, w.fireRate);
        float dps = w.damage * (rofPerSec / 60f);
        float reach = w.range * 2.5f;
        float accuracy = Mathf.Clamp01(1f - (w.hipSpread * 5f)) * 150f;
        float handling = Mathf.Max(0.5f, 10f - w.weightKg) * 35f;
        return (dps * 4f) + reach + accuracy + handling;
    }

    private void DrawWeaponsModal(float vw, float vh)
    {
        GUI.Box(new Rect(0, 0, vw, vh), "", _modalOverlayStyle);
        float w = vw - 60f;
        float h = vh - 60f;
        Rect pR = new Rect(30f, 30f, w, h);
        DrawBorderedBox(pR, new Color(0.24f, 0.35f, 0.26f, 0.95f), new Color(0.07f, 0.09f, 0.08f, 0.98f), 2f);

        Rect closeBtnR = new Rect(pR.x + pR.width - 50f, pR.y + 14f, 36f, 36f);
        bool closeTrigger = GUI.Button(closeBtnR, "X", _btnCloseModalStyle);
        CheckHoverAndClick("btn_close_weapons_modal", closeTrigger, closeBtnR);
        if (closeTrigger) _nextModalState = ModalState.None;

        GUILayout.BeginArea(new Rect(pR.x + 18f, pR.y + 16f, pR.width - 36f, pR.height - 32f));
        if (_showWeaponSkinsSubModal) DrawWeaponSkinsSubView(w - 36f, h - 32f);
        else DrawMainWeaponsView(w - 36f, h - 32f);
        GUILayout.EndArea();
    }
}

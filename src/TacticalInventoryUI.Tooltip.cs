/*
 * Draws an item's hover tooltip inside Unity's immediate-mode GUI and starts armor swaps from the
 * inventory grid. DrawItemTooltip first picks an equipped item of the same kind to compare
 * against. It then sizes the box from the item kind, attachment count and description length, and
 * keeps the box inside the viewport. Finally it lays out a stat block for that kind, using the two
 * row helpers for side-by-side differences. InitiateArmorSwap looks for a backpack cell for the
 * displaced armor, starts the unequip, and queues the equip so both run in order through the
 * shared action state.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Netcode;

public partial class TacticalInventoryUI : NetworkBehaviour
{
    // УМНЫЙ ПОЛНЫЙ ТУЛТИП С АТТАЧАМИ, АМУНИЦИЕЙ И РАСШИРЕННОЙ СТАТИСТИКОЙ ВООРУЖЕНИЙ
    private void DrawItemTooltip(InventoryItem item, Vector2 mousePos, float vW, float vH)
    {
        // Nothing is drawn for an empty item, so callers can pass the hovered slot contents
        // unchecked.
        if (item == null || item.data == null) return;

        // Reference identity against all six equip slots. When true, the header reads CURRENTLY
        // EQUIPPED and every comparison row is told the item is equipped.
        bool isItemEquipped = (item == equippedPrimary || item == equippedSecondary || item == equippedPistol || item == equippedHelmet || item == equippedVest || item == equippedTactical);
        InventoryItem equipped = null;
        string slotName = "";

        if (item.data is WeaponData w)
        {
            // СТРОГОЕ ПОГРУЖЕНИЕ В НИШУ КАТЕГОРИИ: Пистолеты сравниваются ТОЛЬКО с пистолетами.
            if (w.category == WeaponCategory.Pistol)
            {
                // Pistols are compared only with the pistol slot. Excluding the item itself means
                // an equipped pistol is never compared against itself.
                equipped = (equippedPistol != null && equippedPistol.data is WeaponData && equippedPistol != item) ? equippedPistol : null;
            }
            else
            {
                // Other weapons are compared first with the weapon active in combat, then the
                // primary slot, then the secondary. Each candidate is skipped if it is the hovered
                // item or is not a weapon.
                InventoryItem activeSlot = _combat != null ? _combat.GetActiveWeapon() : null;
                if (activeSlot != null && activeSlot.data is WeaponData && activeSlot != item)
                {
                    equipped = activeSlot;
                }
                else if (equippedPrimary != null && equippedPrimary.data is WeaponData && equippedPrimary != item)
                {
                    equipped = equippedPrimary;
                }
                else if (equippedSecondary != null && equippedSecondary.data is WeaponData && equippedSecondary != item)
                {
                    equipped = equippedSecondary;
                }
            }
            // slotName holds the compared item's display name, not a slot label; the header shows
            // it after COMPARED TO.
            if (equipped != null && equipped.data != null)
                slotName = equipped.data.itemName;
        }
        else if (item.data.equipSlot == EquipSlot.Helmet || (item.data is ArmorData ah && ah.equipSlot == EquipSlot.Helmet) || item.data.itemName.ToLower().Contains("helmet"))
        {
            // Helmets are matched by slot, by ArmorData slot or by a name containing "helmet".
            // This test runs before the vest test, so a helmet is never compared with the vest.
            if (equippedHelmet != null && equippedHelmet != item && equippedHelmet.data != null)
            {
                equipped = equippedHelmet;
                slotName = equipped.data.itemName;
            }
        }
        else if (item.data.equipSlot == EquipSlot.Vest || item.data.type == ItemType.Armor || (item.data is ArmorData av && av.equipSlot == EquipSlot.Vest) || item.data.itemName.ToLower().Contains("vest") || item.data.itemName.ToLower().Contains("armor"))
        {
            // Besides the vest slot, this also catches any Armor-typed item and names containing
            // "vest" or "armor" that were not matched as helmets above.
            if (equippedVest != null && equippedVest != item && equippedVest.data != null)
            {
                equipped = equippedVest;
                slotName = equipped.data.itemName;
            }
        }
        else if (item.data.type == ItemType.Explosive || item.data is ExplosiveData)
        {
            // Explosives are compared against whatever sits in the tactical slot.
            if (equippedTactical != null && equippedTactical != item && equippedTactical.data != null)
            {
                equipped = equippedTactical;
                slotName = equipped.data.itemName;
            }
        }

        // Width is fixed. Height starts at 330 and is replaced below by a fixed height for each
        // item kind.
        float tw = 460f;
        float th = 330f;

        // Only attachment entries with a value and data are counted. The listing further down uses
        // the same filter, so the header count matches the rows drawn.
        int attachmentCount = 0;
        if (item.data is WeaponData && item.attachments != null)
        {
            foreach (var kvp in item.attachments)
            {
                if (kvp.Value != null && kvp.Value.data != null)
                {
                    attachmentCount++;
                }
            }
        }

        if (item.data is WeaponData)
        {
            // The comparison adds 30 pixels of height. Each mounted attachment adds 18 on top of a
            // 24-pixel header. Example: compared weapon with 2 attachments = 525 + 24 + 36 = 585.
            th = (equipped != null && equipped.data != null) ? 525f : 495f;
            if (attachmentCount > 0)
            {
                th += 24f + attachmentCount * 18f;
            }
        }
        else if (item.data is ExplosiveData || item.data.type == ItemType.Explosive)
        {
            // Explosive, armor, consumable, attachment and magazine heights follow; the taller
            // armor and explosive values reserve room for a comparison.
            th = (equipped != null && equipped.data != null) ? 375f : 340f;
        }
        else if (item.data is ArmorData || item.data.type == ItemType.Armor ||
                 item.data.equipSlot == EquipSlot.Helmet || item.data.equipSlot == EquipSlot.Vest ||
                 item.data.itemName.ToLower().Contains("helmet") || item.data.itemName.ToLower().Contains("vest"))
        {
            th = (equipped != null && equipped.data != null) ? 370f : 330f;
        }
        else if (item.data is MedkitData || item.data.type == ItemType.Medkit || item.data.type == ItemType.Food || item.data.type == ItemType.Drink)
        {
            th = 355f;
        }
        else if (item.data.type == ItemType.Attachment)
        {
            th = 350f;
        }
        else if (item.data is MagazineData)
        {
            // Ammo boxes and generic loot match none of these branches and keep the 330 default.
            th = 360f;
        }

        // The extra 30 pixels depend only on data.description being longer than 65 characters,
        // although the lore text drawn later comes from GetTacticalItemDescription.
        if (!string.IsNullOrEmpty(item.data.description) && item.data.description.Length > 65)
            th += 30f;

        // The box opens below and to the right of the cursor. If it would cross the 14-pixel right
        // margin it flips to the cursor's left. Example: vW 1280, mouse x 1000 gives 1022 + 460 =
        // 1482 > 1266, so xPos = 1000 − 460 − 16 = 524.
        float xPos = mousePos.x + 22f;
        float yPos = mousePos.y + 15f;
        if (xPos + tw > vW - 14f) xPos = mousePos.x - tw - 16f;
        // Bottom overflow pins the box to the bottom margin instead of flipping. The last two
        // clamps keep it inside the top-left margin when the viewport is smaller than the box.
        if (yPos + th > vH - 14f) yPos = vH - th - 14f;
        if (xPos < 14f) xPos = 14f;
        if (yPos < 14f) yPos = 14f;

        Rect rect = new Rect(xPos, yPos, tw, th);
        // The frame is drawn before the layout area opens, so the labels render on top of its dark
        // fill.
        DrawBorderedBox(rect, new Color(1f, 0.78f, 0.2f, 0.95f), new Color(0.04f, 0.06f, 0.04f, 0.98f), 1.5f);

        // Content is inset 14 pixels horizontally and 12 vertically. No path after this returns
        // early, so the matching EndVertical and EndArea at the bottom are always reached.
        GUILayout.BeginArea(new Rect(xPos + 14f, yPos + 12f, tw - 28, th - 24));
        GUILayout.BeginVertical();

        GUILayout.Label(item.data.itemName.ToUpper(), _tooltipTitleStyle);
        // Precedence: an equipped item shows its equipped tag; otherwise the compared item's name
        // is shown if there is one; otherwise nothing.
        string statusStr = isItemEquipped ? " <color=#5CD65C>[CURRENTLY EQUIPPED]</color>" :
                          (equipped != null && equipped.data != null) ? $" <color=#EBD18C>[COMPARED TO: {slotName.ToUpper()}]</color>" : "";
        GUILayout.Label($"CATEGORY: <color=#EBD18C>{item.data.type.ToString().ToUpper()}</color>{statusStr}", _textDimStyle);
        GUILayout.Space(4f);

        // --- WEAPON TACTICAL PROFILE ---
        if (item.data is WeaponData weapon)
        {
            // eqWeapon stays null when the comparison target is missing or not a weapon, and each
            // row then receives false for the comparison flag.
            var eqWeapon = equipped != null ? equipped.data as WeaponData : null;

            // STATIC PRESENCE: Category, Weight, Ammo Category
            string wAmmoCategory = weapon.GetEffectiveAmmoCategory().ToString().ToUpper();
            string wCaliber = ItemData.GetCaliberDisplayName(weapon.caliber);
            GUILayout.Label("• WEAPON DIVISION : <color=#EBD18C>" + weapon.category.ToString().ToUpper() + "</color>", _tooltipBodyStyle);
            GUILayout.Label($"• CHASSIS MASS    : <color=#5CD65C>{weapon.weightKg:0.1} KG</color>", _tooltipBodyStyle);
            GUILayout.Label("• AMMO CATEGORY   : <color=#FFD700>" + wAmmoCategory + " CLASS</color>", _tooltipBodyStyle);
            GUILayout.Label("• NATIVE CALIBER  : <color=#5CD65C>" + wCaliber + "</color> (Accepts Light / Medium / Heavy)", _tooltipBodyStyle);
            GUILayout.Space(4f);

            // LIVE CHAMBERED / LOADED MAGAZINE AMMO DETAILS
            if (!weapon.noMagazineRequired && item.attachedMagazine != null && item.attachedMagazine.currentAmmo > 0)
            {
                // Magazine-fed weapons report the attached magazine's rounds; STANDARD ROUNDS is
                // shown when the loaded ammo data is unknown.
                string loadedRoundName = item.attachedMagazine.loadedAmmoData != null ? item.attachedMagazine.loadedAmmoData.itemName.ToUpper() : "STANDARD ROUNDS";
                GUILayout.Label("• LOADED IN MAG: <color=#5CD65C>" + loadedRoundName + "</color>", _tooltipBodyStyle);
            }
            else if (weapon.noMagazineRequired && item.currentAmmo > 0)
            {
                // Weapons without a magazine read their own ammo count and loaded ammo data
                // instead.
                string loadedRoundName = item.loadedAmmoData != null ? item.loadedAmmoData.itemName.ToUpper() : "STANDARD ROUNDS";
                GUILayout.Label("• LOADED INTERNALLY: <color=#5CD65C>" + loadedRoundName + "</color>", _tooltipBodyStyle);
            }

            DrawStatComparisonRow("BULLET DAMAGE", weapon.damage, (eqWeapon != null ? eqWeapon.damage : 0f), " HP", true, isItemEquipped, eqWeapon != null, "F0");
            // fireRate is treated as seconds between shots, so 60 divided by it gives rounds per
            // minute (0.1 → 600 RPM). The 0.001 floor keeps a zero rate from dividing by zero.
            DrawStatComparisonRow("FIRE RATE", (60f / Mathf.Max(0.001f, weapon.fireRate)), (eqWeapon != null ? (60f / Mathf.Max(0.001f, eqWeapon.fireRate)) : 0f), " RPM", true, isItemEquipped, eqWeapon != null, "F0");
            DrawStatComparisonRow("EFFECTIVE RANGE", weapon.range, (eqWeapon != null ? eqWeapon.range : 0f), "M", true, isItemEquipped, eqWeapon != null, "F0");
            // The fifth argument is true for damage, fire rate and range and false for weight,
            // spread and recoil, where lower values are the desirable ones.
            DrawStatComparisonRow("CHASSIS WEIGHT", weapon.weightKg, (eqWeapon != null ? eqWeapon.weightKg : 0f), " KG", false, isItemEquipped, eqWeapon != null, "F1");
            // Spread is scaled by 100 so it reads as a percentage with one decimal.
            DrawStatComparisonRow("HIPFIRE SPREAD", (weapon.hipSpread * 100f), (eqWeapon != null ? (eqWeapon.hipSpread * 100f) : 0f), "%", false, isItemEquipped, eqWeapon != null, "F1");
            DrawStatComparisonRow("ADS VERT RECOIL", weapon.adsVerticalRecoil, (eqWeapon != null ? eqWeapon.adsVerticalRecoil : 0f), "", false, isItemEquipped, eqWeapon != null, "F2");

            // ATTACHMENT SHIVS AUDIT
            if (attachmentCount > 0)
            {
                GUILayout.Space(5f);
                GUILayout.Label($"• MOUNTED MODULES ({attachmentCount}):", _tooltipBodyStyle);
                // Dictionary keys are not shown; each row's bracket tag comes from the
                // attachment's own archetype.
                foreach (var kvp in item.attachments)
                {
                    if (kvp.Value != null && kvp.Value.data != null)
                    {
                        string mountSlot = kvp.Value.data.attachmentArchetype.ToString().ToUpper();
                        string attName = kvp.Value.data.itemName.ToUpper();
                        GUILayout.Label($"  <color=#FFD700>[{mountSlot}]</color> <color=#EBD18C>{attName}</color>", _tooltipBodyStyle);
                    }
                }
            }
        }
        // --- ARMOR PROFILE ---
        else if (item.data is ArmorData || item.data.type == ItemType.Armor ||
                 item.data.equipSlot == EquipSlot.Helmet || item.data.equipSlot == EquipSlot.Vest ||
                 item.data.itemName.ToLower().Contains("helmet") || item.data.itemName.ToLower().Contains("vest"))
        {
            // Armor is compared only when the chosen equipped piece is ArmorData, even if it was
            // picked by slot or name.
            var eqArmor = equipped != null ? equipped.data as ArmorData : null;

            // Items without an equip slot, matched only by type or name, are labeled BALLISTIC
            // ARMOR.
            string coverageZone = item.data.equipSlot != EquipSlot.None ? item.data.equipSlot.ToString().ToUpper() : "BALLISTIC ARMOR";
            GUILayout.Label("COVERAGE: <color=#FFD700>" + coverageZone + "</color>", _tooltipBodyStyle);
            GUILayout.Space(2f);

            // Armor reuses maxCapacity as total hits and currentAmmo as hits remaining, the same
            // fields other kinds use for ammo or charges.
            DrawStatComparisonRow("TOTAL DURABILITY", item.data.maxCapacity, (eqArmor != null ? eqArmor.maxCapacity : 0f), " HITS", true, isItemEquipped, eqArmor != null, "F0");

            // DRAW SPEED BAFFLE
            float thisMod = (item.data as ArmorData)?.speedModifierPercent ?? 0f;
            float eqMod = eqArmor != null ? eqArmor.speedModifierPercent : 0f;
            DrawSpeedStatComparisonRow("MOBILITY / SPEED", thisMod, eqMod, isItemEquipped, eqArmor != null);

            string currentHitsStr = $"{item.currentAmmo}";
            GUILayout.Label($"• INTEGRITY LEFT: <color=#5CD65C>{currentHitsStr}</color> / {item.data.maxCapacity} HITS", _tooltipBodyStyle);
        }
        // --- MEDICAL PROFILE ---
        else if (item.data is MedkitData med)
        {
            // Each medical effect row appears only when its rate is positive, so a pure food item
            // shows just its nutrition or hydration lines.
            if (med.healthPerSecond > 0f) GUILayout.Label($"• HP RESTORE: <color=#5CD65C>+{med.healthPerSecond:F0} HP/s</color>", _tooltipBodyStyle);
            if (med.armorRepairPerSecond > 0f) GUILayout.Label($"• ARMOR REPAIR: <color=#2E8BFF>+{med.armorRepairPerSecond:F0} PTS/s</color>", _tooltipBodyStyle);
            if (med.staminaRestore > 0f) GUILayout.Label($"• STAMINA BOOST: <color=#FFD700>+{med.staminaRestore:F0} SP/s</color>", _tooltipBodyStyle);
            if (med.hungerPerSecond > 0f) GUILayout.Label($"• NUTRITION GAIN: <color=#EBD18C>+{med.hungerPerSecond:F0}/s</color>", _tooltipBodyStyle);
            if (med.waterPerSecond > 0f) GUILayout.Label($"• HYDRATION RECOVERY: <color=#5CD65C>+{med.waterPerSecond:F0}/s</color>", _tooltipBodyStyle);

            // Charges reuse the shared currentAmmo and maxCapacity fields.
            string charges = $"{item.currentAmmo}";
            GUILayout.Label($"• SUPPLY CHARGES: <color=#FFFFFF>{charges} / {item.data.maxCapacity}</color>", _tooltipBodyStyle);
        }
        // --- MAGAZINE PROFILE ---
        else if (item.data is MagazineData mag)
        {
            // The magazine block has no comparison rows; it shows only compatibility, fill level,
            // loaded ammo and reload time.
            string magCategory = mag.GetEffectiveAmmoCategory().ToString().ToUpper();
            GUILayout.Label("COMPATIBILITY: <color=#FFD700>" + magCategory + " CLASS</color>", _tooltipBodyStyle);
            GUILayout.Label($"• MAGAZINE CAPACITY: <color=#FFFFFF>{item.currentAmmo} / {mag.maxCapacity} RNDS</color>", _tooltipBodyStyle);
            if (item.currentAmmo > 0)
            {
                // Loaded-ammo details fall back in order: the round loaded into this magazine,
                // then the magazine's ammo box template, then fixed defaults for name, penetration
                // and damage multiplier.
                string loadedName = item.loadedAmmoData != null ? item.loadedAmmoData.itemName.ToUpper() : (mag.ammoBoxTemplate != null ? mag.ammoBoxTemplate.itemName.ToUpper() : "STANDARD ISSUE ROUNDS");
                int loadedPen = item.loadedAmmoData != null ? item.loadedAmmoData.ammoPenetration : (mag.ammoBoxTemplate != null ? mag.ammoBoxTemplate.ammoPenetration : 2);
                float loadedDamageMult = item.loadedAmmoData != null ? item.loadedAmmoData.ammoDamageMultiplier : (mag.ammoBoxTemplate != null ? mag.ammoBoxTemplate.ammoDamageMultiplier : 1.0f);

                GUILayout.Label("• LOADED CARTRIDGE: <color=#5CD65C>" + loadedName + "</color>", _tooltipBodyStyle);
                GUILayout.Label($"• CARTRIDGE SPECS: <color=#EBD18C>CLASS {loadedPen} AP | x{loadedDamageMult:F2} DMG</color>", _tooltipBodyStyle);
            }
            else
            {
                GUILayout.Label("• LOADED CARTRIDGE: <color=#888888>[EMPTY MAGAZINE]</color>", _tooltipBodyStyle);
            }
            // Reload time is shown with a plus sign as time added, not as a comparison.
            GUILayout.Label($"• RELOAD PENALTY: <color=#FFFFFF>+{mag.reloadTime:F1}s</color>", _tooltipBodyStyle);
        }
        // --- TACTICAL AMMO BOX PROFILE ---
        else if (item.data.type == ItemType.AmmoBox)
        {
            // Ammo boxes show category and caliber together on one classification line.
            string ammoType = item.data.GetEffectiveAmmoCategory().ToString().ToUpper();
            string ammoCaliber = ItemData.GetCaliberDisplayName(item.data.caliber);
            GUILayout.Label("CLASSIFICATION: <color=#FFD700>" + ammoType + " // " + ammoCaliber + "</color>", _tooltipBodyStyle);
            GUILayout.Label($"• AP PENETRATION CLASS: <color=#5CD65C>CLASS {item.data.ammoPenetration}</color>", _tooltipBodyStyle);
            GUILayout.Label($"• BULLET DAMAGE MULT: <color=#5CD65C>x{item.data.ammoDamageMultiplier:F2}</color>", _tooltipBodyStyle);

            // EXPLICIT DIRECTIONAL TOOLTIP MAPPING FOR AMMO BOXES
            if (item.data.ammoVerticalRecoilModifier != 1f)
            {
                // Recoil and spread modifiers are multipliers where 1 means no change. They are
                // shown as signed percent deltas with the +0;-0 format: 0.85 → -15%, 1.2 → +20%.
                // Exactly 1 hides the row.
                GUILayout.Label($"• VERTICAL RECOIL: <color=#EBD18C>{(item.data.ammoVerticalRecoilModifier - 1f) * 100f:+0;-0}%</color>", _tooltipBodyStyle);
            }
            if (item.data.ammoHorizontalRecoilModifier != 1f)
            {
                GUILayout.Label($"• HORIZONTAL RECOIL: <color=#EBD18C>{(item.data.ammoHorizontalRecoilModifier - 1f) * 100f:+0;-0}%</color>", _tooltipBodyStyle);
            }
            if (item.data.ammoHipSpreadModifier != 1f)
            {
                GUILayout.Label($"• HIPFIRE SPREAD MOD: <color=#EBD18C>{(item.data.ammoHipSpreadModifier - 1f) * 100f:+0;-0}%</color>", _tooltipBodyStyle);
            }
            if (item.data.ammoAdsSpreadModifier != 1f)
            {
                GUILayout.Label($"• ADS ACCURACY SPREAD: <color=#EBD18C>{(item.data.ammoAdsSpreadModifier - 1f) * 100f:+0;-0}%</color>", _tooltipBodyStyle);
            }

            // The pack quantity uses the same currentAmmo / maxCapacity pair as every other kind.
            GUILayout.Label($"• QUANTITY IN PACK: <color=#FFFFFF>{item.currentAmmo} / {item.data.maxCapacity} ROUNDS</color>", _tooltipBodyStyle);
        }
        // --- ATTACHMENT PROFILE ---
        else if (item.data.type == ItemType.Attachment)
        {
            GUILayout.Label("HARDPOINT: <color=#FFD700>" + item.data.attachmentArchetype.ToString().ToUpper() + "</color>", _tooltipBodyStyle);
            if (item.data.damageBonus != 0f)
            {
                // A plus sign is added only for positive bonuses; negative values already format
                // with their own minus sign.
                GUILayout.Label($"• DAMAGE IMPACT: <color=#5CD65C>{(item.data.damageBonus > 0 ? "+" : "")}{item.data.damageBonus} HP</color>", _tooltipBodyStyle);
            }
            if (item.data.verticalRecoilModifier != 1f)
            {
                // Same multiplier-to-percent convention as the ammo modifiers above; 1 hides the
                // row.
                GUILayout.Label($"• V. RECOIL MOD: <color=#5CD65C>{(item.data.verticalRecoilModifier - 1f) * 100f:+0;-0}%</color>", _tooltipBodyStyle);
            }
            if (item.data.spreadModifier != 1f)
            {
                GUILayout.Label($"• ACCURACY SPREAD: <color=#5CD65C>{(item.data.spreadModifier - 1f) * 100f:+0;-0}%</color>", _tooltipBodyStyle);
            }
            // Zoom is listed only above 1.01, so unmagnified sights with a multiplier near 1 show
            // no magnification row.
            if (item.data.adsZoomMultiplier > 1.01f)
            {
                GUILayout.Label($"• OPTIC MAGNIFICATION: <color=#FFD700>{item.data.adsZoomMultiplier:F1}x</color>", _tooltipBodyStyle);
            }
            if (item.data.isFlashlight)
            {
                GUILayout.Label($"• ILLUMINATION RANGE: <color=#FFFFFF>{item.data.lightRange:F0}M</color>", _tooltipBodyStyle);
            }
        }
        // --- EXPLOSIVE PROFILE ---
        else if (item.data is ExplosiveData exp)
        {
            // Explosives are compared only against an equipped ExplosiveData, matching how the
            // tactical slot was chosen above.
            var eqExp = equipped != null ? equipped.data as ExplosiveData : null;
            DrawStatComparisonRow("BLAST DAMAGE", exp.damage, (eqExp != null ? eqExp.damage : 0f), " HP", true, isItemEquipped, eqExp != null, "F0");
            DrawStatComparisonRow("EXPLOSION RADIUS", exp.explosionRadius, (eqExp != null ? eqExp.explosionRadius : 0f), "M", true, isItemEquipped, eqExp != null, "F1");
            DrawStatComparisonRow("ARMOR BREACH", exp.armorDamage, (eqExp != null ? eqExp.armorDamage : 0f), " AP", true, isItemEquipped, eqExp != null, "F0");
            // Fuse time is listed without comparison.
            GUILayout.Label($"• FUSE TIMER: <color=#FFFFFF>{exp.fuseTime:F1}s</color>", _tooltipBodyStyle);
        }
        // --- GENERIC LOOT PROFILE ---
        else
        {
            // Fallback for every item kind not handled above, including explosive-typed items
            // without ExplosiveData.
            GUILayout.Label($"• STORED CAPACITY / UNITS: <color=#FFFFFF>{item.currentAmmo} / {item.data.maxCapacity}</color>", _tooltipBodyStyle);
        }

        // TACTICAL LORE SECTION
        string loreStr = GetTacticalItemDescription(item.data);
        // The divider and lore block are skipped entirely when the description text is empty.
        if (!string.IsNullOrEmpty(loreStr))
        {
            GUILayout.Space(6f);
            // A one-pixel-high rect reserved from the layout, with a clear fill, draws as a thin
            // divider line across the content width.
            DrawBorderedBox(GUILayoutUtility.GetRect(rect.width - 28, 1f), new Color(0.24f, 0.38f, 0.24f, 0.6f), Color.clear, 1f);
            GUILayout.Space(4f);
            GUILayout.Label(loreStr, _tooltipDescStyle);
        }

        // Closing order mirrors BeginArea then BeginVertical; reversing it would unbalance the
        // GUILayout stack.
        GUILayout.EndVertical();
        GUILayout.EndArea();
    }

    /// <summary>
    /// Shows the item's signed speed modifier: green when positive, red when negative, white within
    /// 0.001 of zero. When a comparison exists and the item is not equipped, the difference is
    /// appended. Example: val 5, comp -3 → diff 8 → "[+8.0% ▲ FASTER]". A difference within 0.001
    /// shows "[=]", and no comparison or an equipped item adds nothing.
    /// </summary>
    private void DrawSpeedStatComparisonRow(string label, float val, float compVal, bool isEquipped, bool hasComp)
    {
        float diff = val - compVal;
        bool showWegg = hasComp && !isEquipped && Mathf.Abs(diff) > 0.001f;

        string valColor = "#FFFFFF";
        if (val > 0.001f) valColor = "#5CD65C";
        else if (val < -0.001f) valColor = "#FF4444";

        // Only positive values get an explicit plus; negative values carry the minus from
        // formatting.
        string valSign = val > 0f ? "+" : "";
        string lStr = "";
        if (showWegg)
        {
            bool isBuffer = diff > 0f;
            string sign = diff > 0f ? "+" : "";
            string diffStr = $"{sign}{diff:F1}%";
            if (isBuffer) lStr = $" <color=#5CD65C>[{diffStr} ▲ FASTER]</color>";
            else lStr = $" <color=#FF4444>[{diffStr} ▼ SLOWER]</color>";
        }
        else if (hasComp && !isEquipped) lStr = " <color=#888888>[=]</color>";

        GUILayout.Label($"• {label}: <color={valColor}>{valSign}{val:F1}%</color>{lStr}", _tooltipBodyStyle);
    }

    // ФИЗИЧЕСКИЙ ОБМЕН: Переводит надетую броню в рюкзак и надевает новую строго в слот В ПРЕДЕЛАХ ИНВЕНТАРЯ (GUI).
    private void InitiateArmorSwap(InventoryItem newItem, InventoryItem currentEquipped, int preferredX = -1, int preferredY = -1)
    {
        // Puts newItem in its armor slot. If a different piece occupies the slot, the old piece
        // first needs room in the backpack: the unequip starts now and the equip is queued behind
        // it. Otherwise the equip starts at once.
        if (newItem == null || newItem.data == null) return;

        // An item coming from a container is taken out of its source once the equip is certain, so
        // it is not listed in two places once it is equipped.
        if (newItem.containerSlotIndex >= 0 && (currentEquipped == null || currentEquipped == newItem))
        {
            // When a different piece is already equipped, removal from the container waits until a
            // backpack cell is found, so a failed swap leaves the item where it was.
            RemoveItemFromAnySource(newItem);
        }

        // The helmet test only chooses the wording of the no-space notice.
        bool isHelmetItem = newItem.data.equipSlot == EquipSlot.Helmet || (newItem.data is ArmorData a && a.equipSlot == EquipSlot.Helmet) || newItem.data.itemName.ToLower().Contains("helmet");
        string slotName = isHelmetItem ? "HELMET" : "BODY ARMOR";

        if (currentEquipped != null && currentEquipped != newItem)
        {
            // newItem is lifted out of the backpack before the search so its own cells do not
            // block the old armor, which may then land where the new piece lay.
            bool existedInBackpack = backpackItems.Contains(newItem);
            if (existedInBackpack)
            {
                backpackItems.Remove(newItem);
            }

            int spotX = -1, spotY = -1;

            // ПРИОРИТЕТ: ПРОВЕРЯЕМ МЕСТО В ХВАТЕ КУРСОРА
            if (preferredX >= 0 && preferredY >= 0 && CanFit(currentEquipped, preferredX, preferredY, backpackItems, backpackCols, backpackRows))
            {
                // The cell under the cursor is tried first, so a drag-and-drop swap places the old
                // armor where it was dropped.
                spotX = preferredX;
                spotY = preferredY;
            }
            else
            {
                // Row-major scan from the top-left. The bounds keep the whole footprint inside the
                // grid, and the scan stops at the first fit. An item larger than the grid skips
                // the loops and leaves spotX at -1.
                for (int y = 0; y <= (backpackRows - currentEquipped.data.gridHeight); y++)
                {
                    for (int x = 0; x <= (backpackCols - currentEquipped.data.gridWidth); x++)
                    {
                        if (CanFit(currentEquipped, x, y, backpackItems, backpackCols, backpackRows))
                        {
                            spotX = x;
                            spotY = y;
                            break;
                        }
                    }
                    if (spotX != -1) break;
                }
            }

            if (spotX != -1)
            {
                if (newItem.containerSlotIndex >= 0)
                {
                    RemoveItemFromAnySource(newItem);
                }
                // The displaced armor and its target cell are remembered in the swap fields, and
                // StartAction receives the same cell.
                _armorSwapItem = currentEquipped; // GUI MEMORY: track displaced armor
                _armorSwapX = spotX;
                _armorSwapY = spotY;
                StartAction(ActionType.UnequipArmor, currentEquipped, null, spotX, spotY); // Старая броня встает в выделенный GUI-слот
                // The equip is queued rather than started so it runs after the unequip. The drop
                // coordinates are -1 because an equipped item has no grid cell.
                _pendingActionQueue.Enqueue(new QueuedAction { type = ActionType.EquipArmor, target = newItem, source = null, dropX = -1, dropY = -1 });
            }
            else
            {
                // When no cell fits, newItem goes back to the backpack list and the equipped piece
                // is left untouched.
                if (existedInBackpack)
                {
                    backpackItems.Add(newItem);
                }
                Notify("NO SPACE IN BACKPACK TO SWAP " + slotName + "!");
            }
        }
        else
        {
            // With the slot free, or with newItem already equipped, the item is only taken out of
            // the backpack list before its equip starts.
            if (backpackItems.Contains(newItem))
            {
                backpackItems.Remove(newItem);
            }
            StartAction(ActionType.EquipArmor, newItem, null, -1, -1);
        }
    }
}

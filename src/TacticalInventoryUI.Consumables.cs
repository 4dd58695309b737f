/*
 * Handles the ammo and consumable side of the inventory UI. It picks a magazine to reload and the
 * ammo to load it with, merges and re-packs backpack contents, and chooses the next consumable to
 * use. It also works out a consumable's use time, progress title and tint. Reloading and
 * consumable use both run as timed actions through StartAction and _currentAction, which
 * AutoSortBackpack cancels before it moves anything. Hotbar slots hold the same item references as
 * the backpack, so ammo boxes merged away during sorting are also cleared from the hotbar.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections.Generic;
using System.Linq;
using System;

public partial class TacticalInventoryUI : NetworkBehaviour
{
    /// <summary>
    /// Walks magazines in the order GetPriorityMagazineList returns and starts a LoadMag action for
    /// the first non-full magazine that has a candidate ammo box; returns false, starting nothing,
    /// when none qualifies.
    /// </summary>
    private bool TryAutoLoadNextMagazine()
    {
        if (backpackItems == null) return false;

        var priorityMags = GetPriorityMagazineList();
        foreach (var mag in priorityMags)
        {
            if (mag.currentAmmo < mag.data.maxCapacity)
            {
                // A partly loaded magazine passes its loaded ammo type so candidates can match it;
                // an empty magazine passes null, leaving the type open.
                ItemData matchingType = mag.currentAmmo > 0 ? mag.loadedAmmoData : null;
                AmmoCategory category = mag.data.GetEffectiveAmmoCategory();
                List<InventoryItem> ammo = GetCandidateAmmoBoxes(category, matchingType, mag.data.caliber);
                if (ammo.Count > 0)
                {
                    // Запускаем прогрессбар с первой подходящей пачкой
                    StartAction(ActionType.LoadMag, mag, ammo[0]);
                    // True only reports that the load action started; the loading itself happens
                    // over the action.
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Hover tracking runs only on Repaint events, so the hover sound plays once as the pointer
    /// enters rather than on every GUI event; _hoveredBtnId is shared by all buttons, so each
    /// button needs a distinct id.
    /// </summary>
    private bool DrawBtn(Rect r, string text, GUIStyle style, string id)
    {
        bool isHovered = r.Contains(Event.current.mousePosition);
        if (Event.current.type == EventType.Repaint)
        {
            if (isHovered && _hoveredBtnId != id)
            {
                _hoveredBtnId = id;
                if (_soundManager != null)
                    _soundManager.PlayUISound(PlayerSoundManager.UISound.Hover);
            }
            else if (!isHovered && _hoveredBtnId == id)
            {
                // Hover is cleared only by the button that owns it, so other buttons' repaints do
                // not reset it.
                _hoveredBtnId = "";
            }
        }
        
        bool clicked = GUI.Button(r, text, style);
        if (clicked)
        {
            if (_soundManager != null)
                _soundManager.PlayUISound(PlayerSoundManager.UISound.Click);
            // Keeping the id after a click stops the hover sound from replaying on the next
            // repaint while the pointer is still over the button.
            _hoveredBtnId = id;
        }
        
        return clicked;
    }

    /// <summary>
    /// Cancels any action, returns a dragged item, merges partial ammo boxes, sorts, then re-packs
    /// the grid from the top-left.
    /// </summary>
    public void AutoSortBackpack() {
        if (backpackItems == null || backpackItems.Count == 0) {
            Notify("RUCK IS EMPTY.");
            return;
        }
        
        // Cancelled first because its target items may be merged or moved below.
        if (_currentAction != ActionType.None) {
            CancelAction();
        }
        
        // Если тащим предмет - возвращаем в рюкзак
        if (_draggedItem != null) {
            ReturnItem();
        }

        // ПЕРВЫЙ ШАГ: Безопасное объединение (стакинг) тактических боезапасов (ammo box) в бэкпаке компактера
        var workingList = new List<InventoryItem>(backpackItems);
        backpackItems.Clear();
        bool anyStacked = false;

        for (int i = 0; i < workingList.Count; i++) {
            InventoryItem itemA = workingList[i];
            if (itemA == null || itemA.data == null) continue;
            if (itemA.data.type != ItemType.AmmoBox) continue;

            // Capacity falls back to 60 when the template leaves it unset.
            int capA = itemA.data.maxCapacity > 0 ? itemA.data.maxCapacity : 60;
            if (itemA.currentAmmo >= capA) continue;

            for (int j = i + 1; j < workingList.Count; j++) {
                InventoryItem itemB = workingList[j];
                if (itemB == null || itemB.data == null) continue;
                if (itemB.data.type != ItemType.AmmoBox) continue;

                // Проверка идентичности по шаблону или калибру/имени
                bool isMatch = (itemA.data == itemB.data) || 
                              (itemA.data.itemName == itemB.data.itemName && itemA.data.caliber == itemB.data.caliber);

                if (isMatch) {
                    // Empty boxes are skipped and stay in the list.
                    if (itemB.currentAmmo <= 0) continue; // пустые не трогаем

                    // Example with cap 30: A holds 22, B holds 5, so B merges fully and A reaches
                    // 27. C holds 10 and needed is 3, so A reaches 30, C keeps 7 and the scan
                    // stops.
                    int needed = capA - itemA.currentAmmo;
                    if (needed <= 0) break;

                    if (itemB.currentAmmo <= needed) {
                        // Слить пачку полностью в первую
                        itemA.currentAmmo += itemB.currentAmmo;
                        itemB.currentAmmo = 0;
                        anyStacked = true;

                        // Освобождаем хотбар слоты, если пачка была там
                        for (int h = 0; h < quickHotbars.Length; h++) {
                            if (quickHotbars[h] == itemB) quickHotbars[h] = null;
                        }

                        // Removing B and stepping j back keeps the inner loop on the next element;
                        // since j > i, the outer index stays valid.
                        workingList.RemoveAt(j);
                        j--;
                    } else {
                        // Частичный слив (заполняем до краев A и оставляем остаток в B)
                        itemA.currentAmmo += needed;
                        itemB.currentAmmo -= needed;
                        anyStacked = true;
                        // A is full now; B keeps the remainder and can itself absorb later boxes
                        // when the outer loop reaches it.
                        break;
                    }
                }
            }
        }
        
        // Сортируем по умной иерархии
        workingList.Sort((a, b) => {
            if (a == null || a.data == null) return 1;
            if (b == null || b.data == null) return -1;
            
            int priorityA = GetPriority(a.data.type, a.data);
            int priorityB = GetPriority(b.data.type, b.data);
            
            if (priorityA != priorityB) return priorityA.CompareTo(priorityB);
            
            int areaA = (a.data.gridWidth * a.data.gridHeight);
            int areaB = (b.data.gridWidth * b.data.gridHeight);
            // Larger items are placed first so they claim space before small items fragment it.
            if (areaA != areaB) return areaB.CompareTo(areaA);
            
            if (a.data.gridHeight != b.data.gridHeight) return b.data.gridHeight.CompareTo(a.data.gridHeight);
            if (a.data.caliber != b.data.caliber) return a.data.caliber.CompareTo(b.data.caliber);
            return string.Compare(a.data.itemName, b.data.itemName, StringComparison.Ordinal);
        });

        // Раскладываем компактно (Compact)
        var unplaced = new List<InventoryItem>();
        // First-fit: scans rows top to bottom and columns left to right, and takes the first cell
        // where CanFit passes.
        foreach (var item in workingList)
        {
            bool placed = false;
            // The bounds keep the item inside the grid; an item larger than the grid gets no
            // iteration and ends up in unplaced.
            for (int y = 0; !placed && y <= backpackRows - item.data.gridHeight; y++) {
                for (int x = 0; x <= backpackCols - item.data.gridWidth; x++) {
                    if (CanFit(item, x, y, backpackItems, backpackCols, backpackRows)) {
                        item.gridX = x;
                        item.gridY = y;
                        backpackItems.Add(item);
                        placed = true;
                        break;
                    }
                }
            }
            if (!placed) {
                unplaced.Add(item);
            }
        }
        
        // Items that found no cell go to TryAddExistingItem; if that fails, they are still
        // appended with their previous coordinates, so no item leaves the list.
        foreach (var item in unplaced)
        {
            if (!TryAddExistingItem(item))
            {
                backpackItems.Add(item);
            }
        }
        
        Notify(anyStacked ? "AMMO STACKS COMBINED & RUCK ORGANIZED [1]" : "RUCK ORGANIZED & COMPACTED [1]");
        if (_soundManager != null)
            _soundManager.PlayUISound(PlayerSoundManager.UISound.Place);
    }

    /// <summary>
    /// Returns null when no stat that the current item restores is below its threshold. Otherwise
    /// it prefers an identical item (same data), first in the hotbar and then in the backpack, and
    /// after that any charged medkit restoring a still-needed stat.
    /// </summary>
    public InventoryItem FindNextCompatibleConsumable(MedkitData currentMd, InventoryItem currentItem)
    {
        if (currentMd == null) return null;

        PlayerController pc = GetComponent<PlayerController>();
        float maxHp = _combat != null ? _combat.maxHP : 100f;
        float maxSt = pc != null ? pc.maxStamina : 100f;

        // Thresholds: HP within 0.1 of max, hunger and water below 99.9 on a fixed 100 scale, and
        // stamina more than 0.5 below max.
        bool needsHp = currentMd.healthPerSecond > 0 && _combat != null && _combat.currentHP.Value < (maxHp - 0.1f);
        bool needsHunger = currentMd.hungerPerSecond > 0 && _combat != null && _combat.currentHunger.Value < 99.9f;
        bool needsWater = currentMd.waterPerSecond > 0 && _combat != null && _combat.currentWater.Value < 99.9f;
        bool needsStamina = currentMd.staminaRestore > 0 && pc != null && pc.currentStamina < (maxSt - 0.5f);
        // Armor counts as damaged when the vest's or helmet's currentAmmo, used here as
        // durability, is below maxCapacity.
        bool needsArmor = currentMd.armorRepairPerSecond > 0 && 
                          ((equippedVest != null && equippedVest.data != null && equippedVest.currentAmmo < equippedVest.data.maxCapacity) ||
                           (equippedHelmet != null && equippedHelmet.data != null && equippedHelmet.currentAmmo < equippedHelmet.data.maxCapacity));

        if (!needsHp && !needsHunger && !needsWater && !needsStamina && !needsArmor) return null;

        // Only MedkitData items with charge left can match, and never the item currently in use.
        Func<InventoryItem, bool> isMatch = (item) => {
            if (item == null || item == currentItem || item.data == null || item.currentAmmo <= 0) return false;
            MedkitData md = item.data as MedkitData;
            if (md != null) {
                if (needsArmor && md.armorRepairPerSecond > 0) return true;
                if (needsHp && md.healthPerSecond > 0) return true;
                if (needsHunger && md.hungerPerSecond > 0) return true;
                if (needsWater && md.waterPerSecond > 0) return true;
                if (needsStamina && md.staminaRestore > 0) return true;
            }
            return false;
        };

        if (quickHotbars != null) {
            for (int h = 0; h < quickHotbars.Length; h++) {
                var hb = quickHotbars[h];
                if (hb != null && hb != currentItem && hb.data == currentItem.data && hb.currentAmmo > 0) return hb;
            }
        }

        if (backpackItems != null) {
            var identical = backpackItems.Find(b => b != null && b != currentItem && b.data == currentItem.data && b.currentAmmo > 0);
            if (identical != null) return identical;
        }

        if (quickHotbars != null) {
            for (int h = 0; h < quickHotbars.Length; h++) {
                var hb = quickHotbars[h];
                if (isMatch(hb)) return hb;
            }
        }

        if (backpackItems != null) {
            var fallback = backpackItems.Find(b => isMatch(b));
            if (fallback != null) return fallback;
        }

        return null;
    }

    /// <summary>
    /// Each stat's time is its deficit divided by the item's rate for that stat; the longest time
    /// is used, capped by the remaining charge divided by the highest rate.
    /// </summary>
    public float CalculateConsumableDuration(InventoryItem target)
    {
        if (target == null || target.data == null) return 2.0f;

        MedkitData md = target.data as MedkitData;
        PlayerController pc = GetComponent<PlayerController>();

        float deficitHp = _combat != null ? Mathf.Max(0f, _combat.maxHP - _combat.currentHP.Value) : 0f;
        float deficitH = _combat != null ? Mathf.Max(0f, 100f - _combat.currentHunger.Value) : 0f;
        float deficitW = _combat != null ? Mathf.Max(0f, 100f - _combat.currentWater.Value) : 0f;
        float deficitSt = pc != null ? Mathf.Max(0f, pc.maxStamina - pc.currentStamina) : 0f;
        float deficitAr = 0f;
        if (equippedVest != null && equippedVest.data != null) deficitAr += Mathf.Max(0f, equippedVest.data.maxCapacity - equippedVest.currentAmmo);
        if (equippedHelmet != null && equippedHelmet.data != null) deficitAr += Mathf.Max(0f, equippedHelmet.data.maxCapacity - equippedHelmet.currentAmmo);

        // Расчет по секундной интенсивности: дефицит / восстановление в секунду = необходимое время (сек)
        float timeForHp = (md != null && md.healthPerSecond > 0) ? deficitHp / md.healthPerSecond : 0f;
        float timeForH = (md != null && md.hungerPerSecond > 0) ? deficitH / md.hungerPerSecond : 0f;
        float timeForW = (md != null && md.waterPerSecond > 0) ? deficitW / md.waterPerSecond : 0f;
        float timeForSt = (md != null && md.staminaRestore > 0) ? deficitSt / md.staminaRestore : 0f;
        float timeForAr = (md != null && md.armorRepairPerSecond > 0) ? deficitAr / md.armorRepairPerSecond : 0f;

        float neededSeconds = Mathf.Max(timeForHp, Mathf.Max(timeForH, Mathf.Max(timeForW, Mathf.Max(timeForSt, timeForAr))));

        float maxRate = md != null ? Mathf.Max(md.healthPerSecond, Mathf.Max(md.hungerPerSecond, Mathf.Max(md.waterPerSecond, Mathf.Max(md.staminaRestore, md.armorRepairPerSecond)))) : 0f;
        // Non-medkits and items with all rates zero use 20 per second, so charge 40 gives 2 s.
        if (maxRate <= 0f) maxRate = 20.0f;

        // Время ограничено остатком предмета; если восстанавливать нечего, берется не более 2 секунд.
        float defaultDuration = target.currentAmmo / maxRate;
        // When nothing measurable needs restoring (0.05 s or less), the time is at most 2 s.
        float finalDuration = (neededSeconds > 0.05f) ? Mathf.Min(neededSeconds, defaultDuration) : Mathf.Min(2.0f, defaultDuration);
        
        // The floor of 0.8 s applies even when little charge is left.
        return Mathf.Max(0.8f, finalDuration);
    }

    /// <summary>
    /// True only during UseMedkit; with no view model the whole action counts as active, otherwise
    /// the view model's consuming loop decides.
    /// </summary>
    public bool IsActivelyUsingConsumable()
    {
        if (_currentAction != ActionType.UseMedkit) return false;
        return _viewModel == null || _viewModel.IsConsumingLoopActive;
    }

    /// <summary>
    /// Order matters: armor repair and stimulant win over the drink and food checks, and items
    /// restoring both water and hunger fall through to IsProvision or field medicine.
    /// </summary>
    public string GetConsumableActionTitle()
    {
        if (_actionTargetItem == null || _actionTargetItem.data == null) return "APPLYING ITEM";
        MedkitData md = _actionTargetItem.data as MedkitData;
        if (md != null)
        {
            if (md.IsArmorRepair) return "REPAIRING ARMOR PLATES";
            if (md.IsStimulant) return "ADMINISTERING STIMULANT";
            if (md.type == ItemType.Drink || (md.waterPerSecond > 0 && md.hungerPerSecond <= 0)) return "DRINKING FLUIDS";
            if (md.type == ItemType.Food || (md.hungerPerSecond > 0 && md.waterPerSecond <= 0)) return "CONSUMING RATIONS";
            if (md.IsProvision) return "CONSUMING PROVISIONS";
            return "APPLYING FIELD MEDICINE";
        }
        if (_actionTargetItem.data.type == ItemType.Food) return "CONSUMING RATIONS";
        if (_actionTargetItem.data.type == ItemType.Drink) return "DRINKING FLUIDS";
        return "APPLYING FIELD MEDICINE";
    }

    /// <summary>
    /// Mirrors the title order but checks IsMedical before drink and food, and the food branch
    /// takes any hunger rate, so a non-medical item restoring both water and hunger is orange.
    /// </summary>
    public Color GetConsumableThemeColor()
    {
        if (_actionTargetItem == null || _actionTargetItem.data == null) return new Color(0.25f, 0.85f, 0.35f, 0.95f);
        MedkitData md = _actionTargetItem.data as MedkitData;
        if (md != null)
        {
            if (md.IsArmorRepair) return new Color(0.18f, 0.55f, 1.0f, 0.95f); // Blue for armor
            if (md.IsStimulant) return new Color(1.0f, 0.78f, 0.2f, 0.95f);    // Yellow/Amber for stimulants
            if (md.IsMedical) return new Color(0.25f, 0.85f, 0.35f, 0.95f);     // Green medical
            if (md.type == ItemType.Drink || (md.waterPerSecond > 0 && md.hungerPerSecond <= 0)) return new Color(0.2f, 0.75f, 0.98f, 0.95f); // Cyan/Blue for water
            if (md.type == ItemType.Food || (md.hungerPerSecond > 0)) return new Color(0.95f, 0.6f, 0.2f, 0.95f);      // Orange for food
            return new Color(0.25f, 0.85f, 0.35f, 0.95f);
        }
        if (_actionTargetItem.data.type == ItemType.Drink) return new Color(0.2f, 0.75f, 0.98f, 0.95f);
        if (_actionTargetItem.data.type == ItemType.Food) return new Color(0.95f, 0.6f, 0.2f, 0.95f);
        return new Color(0.25f, 0.85f, 0.35f, 0.95f);
    }

}

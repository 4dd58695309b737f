/*
 * Performs one weighted spin on a banner and records the reward in the player's profile. Roll
 * skips entries whose unlock key is already in the profile's unlocked list and picks among the
 * rest in proportion to their weights. It then adds the key, and for weapons and operators their
 * base name, to that list and saves. GetUnlockKey maps an entry to its key for both the ownership
 * check and the grant, so the two agree.
 */
using UnityEngine;
using System.Collections.Generic;

public static class GachaRoller
{
    public struct SpinResult
    {
        public GachaItemEntry entry;
        public bool isDuplicate;
        public int compensationMoney;
    }

    public static SpinResult Roll(GachaBannerData banner)
    {
        // A result with a null entry is returned when the banner has no entries or everything is
        // owned, so callers must check entry before using it.
        SpinResult result = new SpinResult();
        if (banner == null || banner.lootPool == null || banner.lootPool.Count == 0)
            return result;

        // Gather unowned items in the loot pool
        List<GachaItemEntry> unownedPool = new List<GachaItemEntry>();
        float totalWeight = 0f;

        for (int i = 0; i < banner.lootPool.Count; i++)
        {
            var e = banner.lootPool[i];
            if (e != null && !IsItemOwned(e))
            {
                unownedPool.Add(e);
                // A zero or negative weight falls back to the per-type default, so an Operator
                // with dropWeight 0 counts as 10. The selection loop repeats this rule so that its
                // sum matches totalWeight.
                float w = (e.dropWeight > 0f) ? e.dropWeight : GachaItemEntry.GetDefaultWeight(e.rewardType);
                totalWeight += w;
            }
        }

        if (unownedPool.Count == 0 || totalWeight <= 0f)
            return result;

        // Example: unowned weights 35 and 70 give a total of 105. A roll of 40 passes the first
        // entry (cumulative 35) and selects the second (cumulative 105).
        float roll = Random.Range(0f, totalWeight);
        float currentCumulative = 0f;

        // Starts as the first entry so a valid item is returned even if no cumulative value
        // reaches the roll.
        GachaItemEntry selected = unownedPool[0];
        for (int i = 0; i < unownedPool.Count; i++)
        {
            var e = unownedPool[i];
            float w = (e.dropWeight > 0f) ? e.dropWeight : GachaItemEntry.GetDefaultWeight(e.rewardType);
            currentCumulative += w;
            if (roll <= currentCumulative)
            {
                selected = e;
                break;
            }
        }

        // Grant the reward
        result.entry = selected;
        result.isDuplicate = false;
        result.compensationMoney = 0;

        string unlockKey = GetUnlockKey(selected);
        if (EconomyManager.Profile != null && !string.IsNullOrEmpty(unlockKey))
        {
            if (!EconomyManager.Profile.unlockedSkins.Contains(unlockKey))
            {
                EconomyManager.Profile.unlockedSkins.Add(unlockKey);
            }

            // Weapons and operators also unlock their base names
            if (selected.rewardType == GachaRewardType.Weapon && selected.targetWeapon != null)
            {
                if (!EconomyManager.Profile.unlockedSkins.Contains(selected.targetWeapon.itemName))
                {
                    EconomyManager.Profile.unlockedSkins.Add(selected.targetWeapon.itemName);
                }
            }
            else if (selected.rewardType == GachaRewardType.Operator && selected.targetOperator != null)
            {
                if (!EconomyManager.Profile.unlockedSkins.Contains(selected.targetOperator.operatorName))
                {
                    EconomyManager.Profile.unlockedSkins.Add(selected.targetOperator.operatorName);
                }
            }

            EconomyManager.SaveProfile();
        }

        return result;
    }

    public static bool IsItemOwned(GachaItemEntry item)
    {
        if (item == null || EconomyManager.Profile == null) return false;

        string key = GetUnlockKey(item);
        // An entry whose key is empty is never reported as owned, so it stays in the pool on every
        // spin.
        if (string.IsNullOrEmpty(key)) return false;

        return EconomyManager.Profile.unlockedSkins.Contains(key);
    }

    public static string GetUnlockKey(GachaItemEntry item)
    {
        if (item == null) return "";

        // Operators are keyed by their active variant's skinId, or by operatorName when there is
        // no variant. Roll also grants operatorName. Entries whose target reference is missing
        // fall through to rewardName.
        if (item.rewardType == GachaRewardType.Operator && item.targetOperator != null)
        {
            if (item.targetOperator.GetActiveVariant() == null)
            {
                return item.targetOperator.operatorName;
            }
            return item.targetOperator.GetActiveVariant().skinId;
        }
        else if (item.rewardType == GachaRewardType.OperatorSkin)
        {
            return item.targetSkinId;
        }
        else if (item.rewardType == GachaRewardType.Weapon && item.targetWeapon != null)
        {
            return item.targetWeapon.itemName;
        }
        else if (item.rewardType == GachaRewardType.WeaponSkin)
        {
            return item.targetSkinId;
        }

        return item.rewardName;
    }
}

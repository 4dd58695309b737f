/*
 * Serializable reward entry that pairs an icon with an operator skin or weapon skin and resolves a
 * display name by looking up skinId in whichever linked data is set.
 */
using UnityEngine;

[System.Serializable]
public class BattlePassReward
{
    public Sprite rewardIcon;
    [Header("--- OVERRIDES ---")]
    [Tooltip("Кастомный спрайт оператора в полный рост для окна инспектора")]
    public Sprite fullBodyOverride; 
    [Header("--- SKIN LINK ---")]
    public SkinData operatorData;
    public WeaponData weaponData;
    [Header("--- VISUAL SCALE ---")]
    public bool isFeatured; // Галочка для выделения награды (карточка за 6-й уровень)

    /// <summary>
    /// Lookup order is operator skin, then weapon skin, then rewardName. A missing variant falls
    /// through to the next source, and an empty rewardName yields the fixed text REWARD.
    /// </summary>
    public string GetSkinName()
    {
        if (operatorData != null)
        {
            SkinVariant v = operatorData.GetVariantById(skinId);
            if (v != null) return v.skinName;
        }

        if (weaponData != null)
        {
            WeaponSkinVariant v = weaponData.GetVariantById(skinId);
            if (v != null) return v.skinName;
        }

        if (!string.IsNullOrEmpty(rewardName)) return rewardName;
        return "REWARD";
    }

    public string rewardId = "REWARD_01";
    public string rewardName = "REWARD ITEM";
    public int indexNumber = 1;
    /// <summary>
    /// Both GetVariantById lookups use this key. If it matches no variant in the linked data,
    /// GetSkinName falls back to the name fields.
    /// </summary>
    public string skinId = "skin_gold";
}

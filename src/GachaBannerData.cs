/*
 * Defines a banner asset for the gacha, with a title, art, a spin cost and a list of reward
 * entries. Each entry points at the operator, weapon or item it grants and carries a drop weight.
 * When the asset is edited in the inspector, OnValidate can reset every entry's weight from its
 * reward type, so the relative chances come from a fixed per-type table.
 */
using UnityEngine;
using System.Collections.Generic;

[System.Serializable]
public class GachaItemEntry
{
    public GachaRewardType rewardType;
    
    [Header("Ссылки на ассеты (Заполнять нужное)")]
    public SkinData targetOperator;
    
    public WeaponData targetWeapon;
    
    public ItemData targetItem;

    [Header("Кастомный визуал для витрины")]
    public Texture2D previewIcon;
    public Sprite fullSizeSprite;

    /// <summary>
    /// Rarer types get smaller weights: with one Weapon (70) and one OperatorSkin (5) in a pool,
    /// the skin comes up about 5 times in 75, roughly 6.7% of rolls.
    /// </summary>
    public static float GetDefaultWeight(GachaRewardType type)
    {
        switch (type)
        {
            case GachaRewardType.OperatorSkin: return 5f;
            case GachaRewardType.Operator:     return 10f;
            case GachaRewardType.WeaponSkin:   return 35f;
            case GachaRewardType.Weapon:       return 70f;
            default:                           return 25f;
        }
    }

    public string rewardName = "Reward Name";

    [Header("Шансы выпадения")]
    [Tooltip("Вес вероятности выпадения (настраивается автоматически в зависимости от типа)")]
    public float dropWeight = 10f; 

    public string targetSkinId = "default";

    [TextArea(2, 4)]
    public string description = "Military supply drop reward.";
}

[CreateAssetMenu(fileName = "New Gacha Banner", menuName = "MIL-TEC/Gacha Banner Data")]
public class GachaBannerData : ScriptableObject
{
    [Header("--- ОСНОВНАЯ ИНФОРМАЦИЯ ---")]
    public string bannerTitle = "OPERATION: DESERT STORM";
    [TextArea(2, 3)]
    public string bannerSubtitle = "EXCLUSIVE OPERATIVE CONTRACTS & WEAPONS";
    public Texture2D bannerCoverArt;

    public int spinCost = 15000;

    [Header("--- АВТОМАТИЧЕСКАЯ КАЛИБРОВКА ШАНСОВ ---")]
    [Tooltip("Автоматически рассчитывать и выставлять вероятности по типам наград при изменении в инспекторе")]
    public bool autoAssignWeightsByType = true;

    [Header("--- ПУЛ НАГРАД БАННЕРА ---")]
    public List<GachaItemEntry> lootPool = new List<GachaItemEntry>();

    /// <summary>
    /// Runs on inspector changes. While the flag is on it overwrites any hand-typed dropWeight, so
    /// turn the flag off to keep custom values.
    /// </summary>
    private void OnValidate()
    {
        if (autoAssignWeightsByType && lootPool != null)
        {
            foreach (var entry in lootPool)
            {
                if (entry != null)
                {
                    entry.dropWeight = GachaItemEntry.GetDefaultWeight(entry.rewardType);
                }
            }
        }
    }
}

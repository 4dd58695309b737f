/*
 * Consumable asset type that extends ItemData with per-second restore rates for health, stamina,
 * armor, hunger and water, plus a sprite and open, loop and close sounds. Four computed flags sort
 * each item into armor repair, provision, stimulant or medical, based on those rates and its type.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "New Medkit", menuName = "MIL-TEC/Medkit Data")]
public class MedkitData : ItemData
{
    [Header("--- MEDICAL SPECS ---")]
    [Tooltip("Сколько единиц HP восполняется за одну секунду применения.")]
    public float healthPerSecond = 20f;

    [Tooltip("Сколько единиц выносливости (стамины) восполняется за секунду применения.")]
    public float staminaRestore = 25f;

    [Header("--- ARMOR REPAIR SPECS ---")]
    [Tooltip("Сколько единиц прочности брони чинится за одну секунду применения (если > 0, предмет работает как ремкомплект брони).")]
    public float armorRepairPerSecond = 0f;

    [Header("--- PROVISION SPECS ---")]
    [Tooltip("Сколько единиц голода восстанавливается за секунду применения.")]
    public float hungerPerSecond = 0f;

    [Tooltip("Сколько единиц воды восстанавливается за секунду применения.")]
    public float waterPerSecond = 0f;

    [Tooltip("Разрешить запуск применения даже при полных показателях.")]
    public bool allowUseAtFullMetrics = false;

    [Header("--- VISUAL VIEWMODEL & AUDIO FX ---")]
    [Tooltip("Кастомный спрайт для отображения в руках (если пусто, берется иконка icon)")]
    public Sprite consumableSprite;

    [Tooltip("Звук открытия предмета")]
    public AudioClip openSound;
    [Tooltip("Зацикленный звук применения (поедание, питье, бинтование, работа с броней)")]
    public AudioClip useLoopSound;
    [Tooltip("Звук закрытия/убирания предмета")]
    public AudioClip closeSound;

    /// <summary>
    /// An item counts as armor repair only when its repair rate is above zero and it restores no
    /// health, hunger or water; stamina is not checked. With the default rates (health 20, stamina
    /// 25, the rest 0) and a type other than Food or Drink, this flag, IsProvision and IsStimulant
    /// are all false, so IsMedical is true.
    /// </summary>
    public bool IsArmorRepair => armorRepairPerSecond > 0f && healthPerSecond <= 0f && hungerPerSecond <= 0f && waterPerSecond <= 0f;
    /// <summary>
    /// Type alone is enough here: a Food or Drink item counts as a provision even when both its
    /// hunger and water rates are zero.
    /// </summary>
    public bool IsProvision => type == ItemType.Food || type == ItemType.Drink || hungerPerSecond > 0f || waterPerSecond > 0f;
    
    // Адреналин/стимулятор - только выносливость без хп, голода и питья
    public bool IsStimulant => staminaRestore > 0f && healthPerSecond <= 0f && hungerPerSecond <= 0f && waterPerSecond <= 0f && armorRepairPerSecond <= 0f;
    
    // Медицина - лечит хп, но не является едой/стимулятором
    public bool IsMedical => !IsProvision && !IsStimulant && !IsArmorRepair;
}

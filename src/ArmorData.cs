/*
 * Defines an armor item asset, created from the editor menu, whose inspector fields hold
 * durability, percent damage absorbed, full-block chance, speed modifier, equip time, sprite and
 * equip sounds. Awake and OnValidate both copy armorDurability into the inherited maxCapacity, so
 * the two stay equal whether the asset is loaded or edited, and hitsToBreak is a second name for
 * the same durability value.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "New Armor", menuName = "MIL-TEC/Armor Data")]
public class ArmorData : ItemData
{
    [Header("--- 1. ПРОЧНОСТЬ БРОНИ (DURABILITY) ---")]
    [Tooltip("Общий запас прочности брони (очки брони). Падает при каждом попадании в зависимости от бронепробития снаряда.")]
    public int armorDurability = 100;

    [Header("--- 2. ПОГЛОЩЕНИЕ УРОНА (DAMAGE REDUCTION %) ---")]
    [Range(0f, 90f)]
    [Tooltip("Какой процент урона поглощает броня при попадании (например: 35% означает, что от пули с уроном 50 HP отнимется 32.5 HP вместо 50).")]
    public float damageAbsorptionPercent = 35f;

    [Header("--- 3. ШАНС РИКОШЕТА / ПОЛНОГО БЛОКА (FULL BLOCK CHANCE %) ---")]
    [Range(0f, 100f)]
    [Tooltip("Процентная вероятность на удачу полностью поглотить 100% входящего урона (боец получает 0 урона, пуля рикошетит).")]
    public float fullBlockChancePercent = 15f;

    /// <summary>
    /// There is no Range attribute here, so the inspector accepts any value, positive or negative.
    /// </summary>
    [Tooltip("Процент изменения скорости движения: 1 = +1% к скорости, -1 = -1% к скорости (штраф).")]
    public float speedModifierPercent;

    [Header("--- MOBILITY & LOGISTICS ---")]
    [Tooltip("Длительность надевания и снятия брони в секундах")]
    public float equipDuration = 1.6f;

    [Header("--- VISUAL VIEWMODEL (FIRST PERSON) ---")]
    public Sprite armorCustomSprite;

    [Header("--- AUDIO FX (EQUIP & UNEQUIP) ---")]
    public AudioClip drawSound;
    public AudioClip equipFinishSound;
    public AudioClip unequipStartSound;
    public AudioClip holsterSound;

    /// <summary>
    /// Also sets the item type to armor each time the asset instance awakes, overwriting whatever
    /// type value was stored.
    /// </summary>
    void Awake()
    {
        type = ItemType.Armor;
        maxCapacity = armorDurability;
    }

    void OnValidate()
    {
        // СИНХРОНИЗАЦИЯ: Обновляем прочность предмета брони в инвентаре при изменении настроек в инспекторе
        maxCapacity = armorDurability;
    }

    /// <summary>
    /// Setting this writes armorDurability directly; maxCapacity is only re-synced by Awake or
    /// OnValidate, not by this setter.
    /// </summary>
    public int hitsToBreak
    {
        get => armorDurability;
        set => armorDurability = value;
    }
}

/*
 * Magazine asset type that extends ItemData with reload time, combat reload sounds, and the
 * sprites and sounds for packing rounds by hand. It pins its type to Magazine and clears its
 * caliber, so its ammo class comes from ammoCategory alone.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "New Magazine", menuName = "MIL-TEC/Magazine Data")]
public class MagazineData : ItemData
{
    [Header("--- MAGAZINE SPECS ---")]
    [Tooltip("Сколько секунд добавляет этот магазин к базовой перезарядке оружия.")]
    public float reloadTime = 2.0f;

    [Header("--- AUDIO (RELOAD IN COMBAT) ---")]
    [Tooltip("Звук вытаскивания магазина при перезарядке оружия")]
    public AudioClip reloadOutSound;
    [Tooltip("Звук вставки магазина при перезарядке оружия")]
    public AudioClip reloadInSound;

    [Header("--- VISUAL VIEWMODEL (MANUAL PACKING) ---")]
    [Tooltip("Кастомный спрайт обоймы от 1-го лица (если пусто, берется icon)")]
    public Sprite magazineCustomSprite;
    [Tooltip("Кастомный спрайт патрона данного калибра (если пусто, берется icon коробки патронов этого калибра)")]
    public Sprite bulletCustomSprite;

    [Header("--- AUDIO (MANUAL PACKING / UNPACKING) ---")]
    [Tooltip("Звук доставания обоймы в руки")]
    public AudioClip magDrawSound;
    [Tooltip("Звук убирания обоймы обратно")]
    public AudioClip magHolsterSound;
    [Tooltip("Звук вдавливания патрона в губки обоймы")]
    public AudioClip roundInsertSound;
    [Tooltip("Звук выщелкивания/извлечения патрона из обоймы")]
    public AudioClip roundExtractSound;

    /// <summary>
    /// Awake runs when the asset instance is created or loaded, so even assets never edited in the
    /// inspector report ItemType.Magazine.
    /// </summary>
    void Awake() { type = ItemType.Magazine; }
    
    /// <summary>
    /// OnValidate runs in the editor on load and after inspector edits, so a caliber typed in is
    /// reset at once.
    /// </summary>
    void OnValidate() 
    { 
        type = ItemType.Magazine; 
        caliber = AmmoCaliber.None; // Обоймы больше не привязываются по калибру!
    }
}

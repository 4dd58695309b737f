/*
 * Describes a throwable or deployable tactical item asset: flags select mine, impact-fuse or
 * shield behaviour, and the other fields hold its thrown prefab, blast and scorch-decal visuals,
 * concussion radius and sound, damage, radius, fuse time and armor penetration. Awake forces the
 * item type to explosive and the slot to tactical, so those inherited values cannot be chosen per
 * asset. Depending on the flags, the damage, radius and fuse fields are read as blast values or as
 * shield durability, cover radius and deploy time.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "New Tactical Item", menuName = "MIL-TEC/Tactical Data")]
public class ExplosiveData : ItemData
{
    /// <summary>
    /// The three flags are independent booleans, and nothing in this class stops more than one
    /// being set at once.
    /// </summary>
    [Header("--- TACTICAL TYPE SPECS ---")]
    [Tooltip("Если активно, предмет работает как мина направленного действия с датчиком движения.")]
    public bool isMine;
    
    [Tooltip("Если активно, граната взрывается от удара о любую поверхность (РГО/контактный взрыватель).")]
    public bool isImpact;
    
    [Tooltip("Если активно, предмет разворачивается как стационарный баллистический щит для защиты от пуль.")]
    public bool isShield;

    [Header("--- VISUALS & PHYSICS ---")]
    [Tooltip("Физический префаб, который вылетает из рук игрока при использовании.")]
    public GameObject physicalPrefab;
    
    [Tooltip("Префаб эффекта взрыва (или эффект разрушения/искр при уничтожении щита).")]
    public GameObject explosionVfxPrefab;
    
    [Tooltip("Звуковое сопровождение детонации или развертывания конструкции.")]
    public AudioClip explosionSound;

    [Header("--- ЭФФЕКТ СЛЕДА ВЗРЫВА НА ЗЕМЛЕ (GROUND SCORCH DECAL) ---")]
    [Tooltip("Префаб со спрайтом воронки/гари (как кровь), который кладётся на землю под местом взрыва")]
    public GameObject groundScorchPrefab;
    
    [Tooltip("Масштаб спрайта следа от взрыва на земле")]
    public float groundScorchScale = 1.8f;

    [Tooltip("На сколько метров выше поверхности земли размещать спрайт взрыва (по умолчанию 0.1)")]
    public float groundScorchHeightOffset = 0.1f;

    [Header("--- ЭФФЕКТ КОНТУЗИИ (CONCUSSION & SHELLSHOCK) ---")]
    [Tooltip("Дистанция от эпицентра взрыва, в пределах которой игрок получает контузию")]
    public float concussionRadius = 14f;
    
    [Range(0.1f, 2f)]
    [Tooltip("Интенсивность покачивания камеры и визуального шока при контузии")]
    public float concussionIntensity = 1f;
    
    [Tooltip("Звук контузии (звон в ушах). Эффект контузии будет длиться РОВНО столько, сколько длится этот звук!")]
    public AudioClip concussionSound;

    [Header("--- PERFORMANCE METRICS ---")]
    [Tooltip("Базовый фугасный урон здоровью от взрыва в эпицентре (HP) или запас прочности щита.")]
    public float damage = 140f;
    
    [Tooltip("Радиус поражения взрыва или радиус зоны эффективного прикрытия щита.")]
    public float explosionRadius = 8f;
    
    [Tooltip("Время задержки до детонации гранаты или время развертывания баллистической защиты.")]
    public float fuseTime = 3.0f;

    [Header("--- ARMOR PENETRATION & DURABILITY DAMAGE ---")]
    [Range(1, 6)]
    [Tooltip("Класс / степень пробития осколков и фугасной волны (1 - светошумовая, 3-4 - боевая оборонительная граната, 5-6 - тяжелый фугас).")]
    public int penetration = 4;

    /// <summary>
    /// This is kept as a float separate from penetration, so armor wear and penetration class are
    /// tuned independently.
    /// </summary>
    [Tooltip("Базовый урон, наносимый прочности бронепластин (Armor Durability) в эпицентре взрыва.")]
    public float armorDurabilityDamage = 85f;

    void Awake()
    {
        type = ItemType.Explosive;
        equipSlot = EquipSlot.Tactical; // Принудительно фиксируем тактический слот
    }

    /// <summary>
    /// Int alias that reads and writes penetration (not armorDurabilityDamage); assignments through
    /// it are not held to the 1-to-6 Range, which only limits the inspector slider.
    /// </summary>
    public int armorDamage
    {
        get => penetration;
        set => penetration = value;
    }
}

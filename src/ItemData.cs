/*
 * Defines the ScriptableObject asset that describes one inventory item: display data, grid
 * footprint, equip slot, capacity, ammo classification, weapon multipliers, attachment and light
 * settings, ammunition ballistics and drop spawning. A single class serves every item kind, so
 * many fields matter only for some kinds. Subclasses such as MagazineData and MedkitData add their
 * own fields on top. GetEffectiveAmmoCategory works out which ammo class an item belongs to by
 * falling back from an explicit category to a weapon's category and then to the round's caliber.
 * GetCaliberDisplayName turns a caliber into its label.
 */
using UnityEngine;

/// <summary>
/// CreateAssetMenu adds this type to the editor's Create menu, and each asset made there is one
/// item definition.
/// </summary>
[CreateAssetMenu(fileName = "New Item", menuName = "MIL-TEC/Item Data")]
public class ItemData : ScriptableObject
{
    [Header("--- IDENTITY & VISUALS ---")]
    [Tooltip("Название предмета, которое увидит игрок.")]
    public string itemName = "UNKNOWN ITEM";
    
    [TextArea(3, 5)]
    [Tooltip("Описание для контекстного меню 'Examine'.")]
    public string description = "Standard issue.";
    
    [Tooltip("Базовая цена предмета для покупки/продажи.")]
    public int price = 1000;
    
    /// <summary>
    /// Subclasses rely on this field: MagazineData forces it to ItemType.Magazine, and MedkitData
    /// reads it to recognise food and drink.
    /// </summary>
    public ItemType type;
    public Texture2D icon; 

    [Header("--- INVENTORY GRID ---")]
    [Range(1, 10)] public int gridWidth = 1; 
    [Range(1, 10)] public int gridHeight = 1; 

    [Header("--- LOGISTICS & RULES ---")]
    [Tooltip("В какой слот надевается (если это экипировка).")]
    public EquipSlot equipSlot; 
    
    [Tooltip("Макс. количество патрон в пачке или прочность брони/аптечки.")]
    public int maxCapacity = 30;

    /// <summary>
    /// Any value other than None wins over every other rule in GetEffectiveAmmoCategory. Leaving it
    /// at None lets the weapon category or the caliber decide.
    /// </summary>
    [Header("--- ОБЩАЯ КАТЕГОРИЯ ПАТРОНОВ (ДЛЯ ОРУЖИЯ И ОБОЙМ) ---")]
    [Tooltip("УНИВЕРСАЛЬНАЯ КАТЕГОРИЯ БОЕПРИПАСОВ:\nЗадаётся для ОРУЖИЯ и ОБОЙМ. Запрещает привязку к одному калибру — в обойму/оружие данной категории свободно заряжаются ВСЕ патроны этого класса (любые разновидности Light, Medium, Heavy и подходящие калибры):\n\n• Pistol: подходят любые пистолетные патроны (9x19, 10mm Auto, .45 ACP)\n• SMG: подходят любые патроны для ПП (4.6x30, 5.7x28, 9x39)\n• Assault: подходят любые автоматные патроны (5.45x39, 5.56x45, 7.62x39)\n• Marksman: подходят любые марксманские патроны (.308 Win, 6.5 Creedmoor, 6mm ARC)\n• Sniper: подходят любые снайперские патроны (.50 BMG, .300 Win, .338 Lapua)\n• LMG: подходят любые пулеметные патроны (.338 Norma, 7.62x54R, 8x57 IS)\n• Shotgun: подходят любые ружейные патроны (.410 Bore, 12 Gauge, 20 Gauge)")]
    public AmmoCategory ammoCategory;

    /// <summary>
    /// The caliber is consulted only when ammoCategory is None and no weapon category matched.
    /// MagazineData resets it to None on validate.
    /// </summary>
    [Header("--- ТОЧНЫЙ КАЛИБР (ТОЛЬКО ДЛЯ ПАЧЕК ПАТРОНОВ) ---")]
    [Tooltip("КОНКРЕТНЫЙ КАЛИБР ПАТРОНА (Заполняется ТОЛЬКО у пачек патронов / AmmoBox!):\n\n=== 1. ПИСТОЛЕТНЫЕ КАЛИБРЫ (PISTOL) ===\n• 9x19mm (Базовый армейский калибр)\n• 10mm Auto (Мощный охотничий/тактический)\n• .45 ACP (Тяжелый крупнокалиберный)\n\n=== 2. КАЛИБРЫ ПИСТОЛЕТОВ-ПУЛЕМЕТОВ (SMG) ===\n• 4.6x30mm (Бронебойный высокоскоростной MP7)\n• 5.7x28mm (Настильный калибр P90)\n• 9x39mm (Тяжелый дозвуковой СП-5/СП-6/ВСС)\n\n=== 3. АВТОМАТНЫЕ КАЛИБРЫ (ASSAULT RIFLE) ===\n• 5.45x39mm (Штатный патрон АК-74)\n• 5.56x45mm (Штатный патрон NATO/M4)\n• 7.62x39mm (Мощный промежуточный патрон АКМ)\n\n=== 4. МАРКСМАНСКИЕ КАЛИБРЫ (MARKSMAN / DMR) ===\n• .308 Win (7.62x51mm винтовочный)\n• 6.5 Creedmoor (Высокоточный дальнобойный)\n• 6mm ARC (Баллистический матчевый)\n\n=== 5. СНАЙПЕРСКИЕ КАЛИБРЫ (SNIPER RIFLE) ===\n• .50 BMG (12.7x99mm антиматериальный сверхмощный)\n• .300 Win (Winchester Magnum дальнего боя)\n• .338 Lapua (Lapua Magnum сверхдальней точности)\n\n=== 6. ПУЛЕМЕТНЫЕ КАЛИБРЫ (LMG) ===\n• .338 Norma (Тяжелый пулеметный Magnum)\n• 7.62x54R (Винтовочно-пулеметный рантовый ПКМ/Печенег)\n• 8x57 IS (7.92x57mm Mauser пулеметный)\n\n=== 7. РУЖЕЙНЫЕ КАЛИБРЫ (SHOTGUN) ===\n• .410 Bore (Малокалиберный дробовой)\n• 12 Gauge (Штатный армейский гладкоствол)\n• 20 Gauge (Облегченный дробовой)")]
    public AmmoCaliber caliber;

    /// <summary>
    /// Resolves the ammo class in three steps, and the first hit wins. For example, an item with
    /// ammoCategory None that is not a WeaponData and has caliber Caliber_556x45 skips the first
    /// two steps and returns Assault from the caliber switch.
    /// </summary>
    public AmmoCategory GetEffectiveAmmoCategory()
    {
        // An explicit category overrides both later lookups, so a weapon can accept a class other
        // than its own category.
        if (ammoCategory != AmmoCategory.None) return ammoCategory;
        // A WeaponData whose category matches none of the seven cases does not return here; it
        // falls through to the caliber lookup.
        if (this is WeaponData wData)
        {
            // Each of the seven weapon categories maps onto the ammo category of the same name.
            switch (wData.category)
            {
                case WeaponCategory.Pistol: return AmmoCategory.Pistol;
                case WeaponCategory.SMG: return AmmoCategory.SMG;
                case WeaponCategory.Assault: return AmmoCategory.Assault;
                case WeaponCategory.Marksman: return AmmoCategory.Marksman;
                case WeaponCategory.Sniper: return AmmoCategory.Sniper;
                case WeaponCategory.LMG: return AmmoCategory.LMG;
                case WeaponCategory.Shotgun: return AmmoCategory.Shotgun;
            }
        }
        // Three calibers map to each of the seven families.
        switch (caliber)
        {
            case AmmoCaliber.Caliber_9x19: case AmmoCaliber.Caliber_10mm_Auto: case AmmoCaliber.Caliber_45ACP: return AmmoCategory.Pistol;
            case AmmoCaliber.Caliber_46x30: case AmmoCaliber.Caliber_57x28: case AmmoCaliber.Caliber_9x39: return AmmoCategory.SMG;
            case AmmoCaliber.Caliber_545x39: case AmmoCaliber.Caliber_556x45: case AmmoCaliber.Caliber_762x39: return AmmoCategory.Assault;
            case AmmoCaliber.Caliber_308Win: case AmmoCaliber.Caliber_65_Creedmoor: case AmmoCaliber.Caliber_6mm_ARC: return AmmoCategory.Marksman;
            case AmmoCaliber.Caliber_50BMG: case AmmoCaliber.Caliber_300Win: case AmmoCaliber.Caliber_338Lapua: return AmmoCategory.Sniper;
            case AmmoCaliber.Caliber_338Norma: case AmmoCaliber.Caliber_762x54R: case AmmoCaliber.Caliber_8x57IS: return AmmoCategory.LMG;
            case AmmoCaliber.Shell_410Bore: case AmmoCaliber.Shell_12Gauge: case AmmoCaliber.Shell_20Gauge: return AmmoCategory.Shotgun;
        }
        // This is reached for None and for any unlisted caliber, so callers get None rather than a
        // nearby class.
        return AmmoCategory.None;
    }

    /// <summary>
    /// The method is static, so it can label a caliber without an item instance. AmmoCaliber.None
    /// and any unlisted value fall through to the default label "TACTICAL".
    /// </summary>
    public static string GetCaliberDisplayName(AmmoCaliber cal)
    {
        switch (cal) { 
            case AmmoCaliber.Caliber_9x19: return "9x19mm"; 
            case AmmoCaliber.Caliber_10mm_Auto: return "10mm Auto"; 
            case AmmoCaliber.Caliber_45ACP: return ".45 ACP"; 
            case AmmoCaliber.Caliber_46x30: return "4.6x30mm"; 
            case AmmoCaliber.Caliber_57x28: return "5.7x28mm"; 
            case AmmoCaliber.Caliber_9x39: return "9x39mm"; 
            case AmmoCaliber.Caliber_545x39: return "5.45x39mm"; 
            case AmmoCaliber.Caliber_556x45: return "5.56x45mm"; 
            case AmmoCaliber.Caliber_762x39: return "7.62x39mm"; 
            case AmmoCaliber.Caliber_308Win: return ".308 Win"; 
            case AmmoCaliber.Caliber_65_Creedmoor: return "6.5 Creedmoor"; 
            case AmmoCaliber.Caliber_6mm_ARC: return "6mm ARC"; 
            case AmmoCaliber.Caliber_50BMG: return ".50 BMG"; 
            case AmmoCaliber.Caliber_300Win: return ".300 Win"; 
            case AmmoCaliber.Caliber_338Lapua: return ".338 Lapua"; 
            case AmmoCaliber.Caliber_338Norma: return ".338 Norma"; 
            case AmmoCaliber.Caliber_762x54R: return "7.62x54R"; 
            case AmmoCaliber.Caliber_8x57IS: return "8x57 IS"; 
            case AmmoCaliber.Shell_410Bore: return ".410 Bore"; 
            case AmmoCaliber.Shell_12Gauge: return "12 Gauge"; 
            case AmmoCaliber.Shell_20Gauge: return "20 Gauge"; 
            default: return "TACTICAL"; 
        }
    }

    /// <summary>
    /// Each item multiplier defaults to 1, which leaves a product unchanged. Range bounds inspector
    /// edits to 0.1–2 but does not clamp assignments made from code.
    /// </summary>
    [Header("--- REACTIVE MODIFIERS (ITEM MULTIPLIERS) ---")]
    [Range(0.1f, 2f)] public float fireRateModifier = 1f;
    [Range(0.1f, 2f)] public float verticalRecoilModifier = 1f;
    [Range(0.1f, 2f)] public float horizontalRecoilModifier = 1f;
    [Range(0.1f, 2f)] public float spreadModifier = 1f;
    [Range(0.1f, 2f)] public float adsSpeedModifier = 1f;

    /// <summary>
    /// adsZoomMultiplier has no Range, so the inspector accepts any value, including values below
    /// 1.
    /// </summary>
    [Header("--- OPTICS SETTINGS (SIGHTS) ---")]
    [Tooltip("На сколько процентов приближает прицел (1.0 = нет зума, 2.0 = в два раза сильнее).")]
    public float adsZoomMultiplier = 1f;

    [Header("--- ATTACHMENT MODIFIERS ---")]
    [Tooltip("Тип модуля (если предмет является обвесом).")]
    public AttachmentArchetype attachmentArchetype;
    [Tooltip("Дальность свечения фонаря (метры)")]
    public float lightRange = 40f;
    [Tooltip("Радиус/широта угла фонаря")]
    public float lightAngle = 50f;
    [Tooltip("Визуальный префаб модуля для отображения на оружии от 1-го лица.")]
    public GameObject attachmentViewPrefab;
    /// <summary>
    /// damageBonus defaults to 0, unlike the multipliers above, which default to 1.
    /// </summary>
    [Space(5)]
    public float damageBonus = 0f; 

    [Header("--- TACTICAL LIGHTS (LASER SLOT) ---")]
    [Tooltip("Является ли этот модуль фонариком? (Если выключено - работает как Лазер)")]
    public bool isFlashlight = false;

    /// <summary>
    /// Penetration class is an integer that the inspector keeps between 1 and 6; it defaults to 2.
    /// </summary>
    [Header("--- AMMUNITION & BALLISTICS (AMMO BOX / BULLET SPECS) ---")]
    [Range(1, 6)] 
    [Tooltip("Класс бронепробития патрона (AP 1 - 6):\n• 1: Экспансивные (HP/RIP) — не пробивают броню, наносят колоссальный урон мясу.\n• 2: Гражданские / SP — базовое пробитие легких бронежилетов.\n• 3: Армейские FMJ — стандартное пробитие кевлара и легких шлемов.\n• 4: Бронебойные (AP) — пробивают армейские бронежилеты 2-3 класса.\n• 5: Специальные бронебойные — прошивают тяжелые плиты 4 класса.\n• 6: Снайперские вольфрамовые (SLAP) — разрушают любую защиту.")]
    public int ammoPenetration = 2;
    
    /// <summary>
    /// The ammo multipliers all default to 1.0. For example, a base weapon damage of 40 with a
    /// damage multiplier of 1.35 gives 54, following the rule in the tooltip.
    /// </summary>
    [Range(0.4f, 3f)] 
    [Tooltip("Множитель урона патрона по здоровью (множитель к базовому урону оружия):\n• 1.0 = 100% урона оружия.\n• 1.35 = +35% повышенного урона (для экспансивных пуль по плоти).\n• 0.85 = -15% сниженного урона (для жестких бронебойных сердечников).")]
    public float ammoDamageMultiplier = 1.0f; 
    
    [Range(0.2f, 3f)] 
    [Tooltip("Множитель вертикальной отдачи оружия при выстреле этим патроном (1.0 = стандарт, 0.8 = мягкая отдача, 1.3 = тяжелый подброс ствола)")]
    public float ammoVerticalRecoilModifier = 1.0f; 
    
    [Range(0.2f, 3f)] 
    [Tooltip("Множитель горизонтальной отдачи оружия при выстреле (1.0 = стандарт, 0.75 = ствол почти не мотает вбок)")]
    public float ammoHorizontalRecoilModifier = 1.0f; 
    
    [Range(0.2f, 3f)] 
    [Tooltip("Множитель разброса пуль при стрельбе от бедра (1.0 = стандарт, 0.8 = кучнее)")]
    public float ammoHipSpreadModifier = 1.0f; 
    
    [Range(0.2f, 3f)] 
    [Tooltip("Множитель разброса пуль при прицеливании / ADS (1.0 = стандарт, 0.6 = снайперская кучность 'Match Grade')")]
    public float ammoAdsSpreadModifier = 1.0f; 

    /// <summary>
    /// Both references stay empty until assigned in the inspector; ammoBoxTemplate points to
    /// another ItemData asset.
    /// </summary>
    [Header("--- WORLD SPAWN ---")]
    [Tooltip("Какая коробка патрон выпадет, если разрядить этот предмет.")] public ItemData ammoBoxTemplate;
    [Tooltip("Префаб, который появляется на земле при выбрасывании.")] public GameObject dropPrefab;
}

public enum AmmoCaliber
{
    None,
    Caliber_9x19,
    Caliber_10mm_Auto,
    Caliber_45ACP,
    Caliber_46x30,
    Caliber_57x28,
    Caliber_9x39,
    Caliber_545x39,
    Caliber_556x45,
    Caliber_762x39,
    Caliber_308Win,
    Caliber_65_Creedmoor,
    Caliber_6mm_ARC,
    Caliber_50BMG,
    Caliber_300Win,
    Caliber_338Lapua,
    Caliber_338Norma,
    Caliber_762x54R,
    Caliber_8x57IS,
    Shell_410Bore,
    Shell_12Gauge,
    Shell_20Gauge
}

/// <summary>
/// A caliber can appear under more than one category: 9x19, 10mm Auto, .45 ACP and 4.6x30 are
/// listed for both Pistol and SMG.
/// </summary>
public enum AmmoCategory
{
    None,
    Pistol,      // Caliber_9x19, Caliber_10mm_Auto, Caliber_45ACP, Caliber_46x30, Caliber_57x28
    SMG,         // Caliber_9x19, Caliber_10mm_Auto, Caliber_45ACP, Caliber_46x30
    Assault,     // Caliber_545x39, Caliber_556x45, Caliber_762x39
    Marksman,    // Caliber_308Win, Caliber_65_Creedmoor, Caliber_6mm_ARC
    Sniper,      // Caliber_50BMG, Caliber_300Win, Caliber_338Lapua, Caliber_338Norma
    LMG,         // Caliber_762x54R, Caliber_8x57IS
    Shotgun      // Shell_12Gauge, Shell_20Gauge, Shell_410Bore
}

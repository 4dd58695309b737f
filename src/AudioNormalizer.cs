using System;
using UnityEngine;

public static class AudioNormalizer
{
    /// <summary>
    /// Провайдер усиления/ослабления звука (Stem Mastering Gain Multipliers).
    /// Приводит неоднородные звуковые ассеты к единому монтажному стандарту.
    /// </summary>
    public static float GetGain(AudioClip clip)
    {
        // A null clip gets neutral gain.
        if (clip == null) return 1.0f;

        // Checks run top to bottom and the first match wins. A specific prefix must come before
        // any broader prefix that also matches it.
        string name = clip.name;

        // 1. ТОП-3 ПО УСИЛЕНИЮ
        // A. Прыжки
        if (name.StartsWith("PL_Jump")) return 2.6f;

        // B. Медицина и Crit Save
        if (name.StartsWith("IT_Med") || name.StartsWith("UI_Medkit") || name.StartsWith("IT_Syr")) return 2.2f;

        // C. Звуки из коллекции AW_PEq / AW_Unq
        if (name.StartsWith("AW_PEq") || name.StartsWith("AW_Unq")) return 2.2f;

        // 2. СРЕДНЕ-ВЫСОКАЯ ПОДКАТЕГОРИЯ (Muffled / Precise Steps, Интерфейс)
        if (name.StartsWith("PL_StepSneak3")) return 1.8f;
        if (name.StartsWith("UI_Hover")) return 1.6f;
        if (name.StartsWith("UI_ItemPlace") || name.StartsWith("UI_ItemGrab")) return 1.5f;

        // 3. ПРИГЛУШЕНИЕ ВЫСТРЕЛОВ ДРОБОВИКА В РУКАХ ИГРОКА (Firstperson weapon shot)
        if (name == "AW_SGshot3") return 0.65f;
        // These are exact names, not prefixes, so a name like "AW_SGshot5" falls through to 1.0.
        if (name == "AW_SGshot2") return 0.72f;
        if (name == "AW_SGshot1" || name == "AW_SGshot4") return 0.80f;

        // 4. БАЗОВАЯ НОРМАЛИЗАЦИЯ ВЗРЫВОВ ГРАНАТ И РАКЕТ НПС
        if (name == "IT_GrnExp" || name == "AI_ExpSound") return 0.82f;

        return 1.0f;
    }

    /// <summary>
    /// The default range varies pitch by ±4% around 1.0. A null source is ignored.
    /// </summary>
    public static void ApplyRandomPitch(AudioSource source, float minPitch = 0.96f, float maxPitch = 1.04f)
    {
        if (source != null)
        {
            source.pitch = UnityEngine.Random.Range(minPitch, maxPitch);
        }
    }
}

/*
 * Describes a playable operator as a ScriptableObject holding dossier fields, skin variants,
 * biometric and movement values, starter gear, audio, and weapon masteries. GetActiveVariant picks
 * the variant that the economy profile records as equipped for this operatorName, and the
 * compatibility properties read sprites and scale from that pick. GetMasteryFor returns the
 * configured mastery for an owned weapon category. For other categories it builds a penalty seeded
 * from the operator's name and the category.
 */
using UnityEngine;

/// <summary>
/// Stored inline in SkinData.skins. skinId is the value GetVariantById compares against, and when
/// two entries share an id, the first one wins.
/// </summary>
[System.Serializable]
public class SkinVariant
{
    [Tooltip("Unique skin identifier (e.g., assault_gold)")]
    public string skinId = "operator_default";
    public string skinName = "Default Gear";
    /// <summary>
    /// SkinData.scaleMultiplier reads this value, or returns 1.0 when there is no active variant.
    /// </summary>
    public float scaleMultiplier = 1.0f;

    [Header("--- VISUAL SPRITES ---")]
    public Sprite portraitSprite;
    public Sprite bodySprite;

    public string GetFormattedName()
    {
        if (!string.IsNullOrEmpty(skinName))
        {
            return skinName;
        }
        return "Standard";
    }
}

[CreateAssetMenu(fileName = "New Operator Data", menuName = "MIL-TEC/Operator Data")]
public class SkinData : ScriptableObject
{
    /// <summary>
    /// operatorName is both the key for the equipped-skin lookup and the first choice of seed for
    /// mastery penalties, so renaming it changes both.
    /// </summary>
    [Header("--- OPERATOR IDENTITY & DOSSIER ---")]
    [Tooltip("Tactical callsign of the operative")]
    public string operatorName = "Breacher Operative";
    public OperatorClass operatorClass;

    [Tooltip("First name")]
    public string firstName = "John";
    [Tooltip("Last name")]
    public string lastName = "Doe";
    [Range(18, 80)]
    [Tooltip("Age in years")]
    public int age = 28;
    [TextArea(3, 6)]
    public string description = "Standard issue tactical combat operative.";

    /// <summary>
    /// Both GetVariantById and GetActiveVariant fall back to the entry at index 0, so list order
    /// matters.
    /// </summary>
    [Header("--- VISUAL SKINS VARIANTS ---")]
    [Tooltip("Skin variants list for this operative. Index 0 is the default variant!")]
    public System.Collections.Generic.List<SkinVariant> skins = new System.Collections.Generic.List<SkinVariant>();

    [Header("--- BIOMETRICS ---")]
    public float hpBonus = 100f;
    public float staminaBonus = 100f;
    public float staminaRegenBase = 12f; // 12 ед/сек (полное восстановление за 8.33 сек)
    public float jumpStaminaCost = 15f; // 15 ед. стамины за прыжок

    [Header("--- LOCOMOTION (SPEED) ---")]
    public float walkSpeedBase = 3.0f;
    public float sprintSpeedBase = 4.5f; // Максимальные 50% плюса к ходьбе
    public float crouchSpeedBase = 1.5f;

    [Header("--- WEAPON HANDLING ---")]
    public float aimSettleDuration = 1.5f;
    [Header("--- STARTING GEAR ---")]
    public ItemData[] starterItems;

    [Header("--- OPERATOR AUDIO ---")]
    public AudioClip[] footstepSounds;
    public AudioClip vaultSound;
    public AudioClip[] hurtSounds;
    public AudioClip downedSound;
    public AudioClip deathSound;

    [Header("--- TACTICAL VOICE LINES ---")]
    public AudioClip[] voiceOutOfAmmo;
    public AudioClip[] voiceLowAmmo;
    public AudioClip[] voiceReloading;
    public AudioClip[] voiceHealing;
    public AudioClip[] voiceSwitchWeapon;
    public AudioClip[] voiceRescueCivilian;
    public AudioClip[] voiceAcknowledge; // Ответ на приказ ("Роджер", "Так точно")

    [Header("--- ENEMY SPOTTING ---")]
    public AudioClip[] voiceSpottedKamikaze;
    public AudioClip[] voiceSpottedTier1;
    public AudioClip[] voiceSpottedTier2;
    public AudioClip[] voiceSpottedTier3;

    [Header("--- TEAM REACTIONS ---")]
    public AudioClip[] voiceReactTeammateReload;
    public AudioClip[] voiceReactTeammateHurt;
    public AudioClip[] voiceReactTeammateDowned;

    /// <summary>
    /// Trims both parts, joins them with one space and trims again, so " John " with an empty last
    /// name gives "John". If both parts are empty, it returns operatorName instead.
    /// </summary>
    public string GetFullName()
    {
        string fn = string.IsNullOrEmpty(firstName) ? "" : firstName.Trim();
        string ln = string.IsNullOrEmpty(lastName) ? "" : lastName.Trim();
        string full = (fn + " " + ln).Trim();
        return string.IsNullOrEmpty(full) ? operatorName : full;
    }

    /// <summary>
    /// Uses "default" as the skin id when there is no economy profile, then resolves the id through
    /// GetVariantById. Returns null when the list is null or empty.
    /// </summary>
    public SkinVariant GetActiveVariant()
    {
        if (skins != null && skins.Count > 0)
        {
            string equippedSkinId = EconomyManager.Profile != null ? EconomyManager.Profile.GetEquippedSkinId(operatorName) : "default";
            SkinVariant variant = GetVariantById(equippedSkinId);
            if (variant == null)
            {
                return skins[0]; // Fallback to the standard/default skin at index 0
            }
            return variant;
        }
        return null;
    }

    /// <summary>
    /// Returns the first non-null entry whose skinId equals the argument exactly. If nothing
    /// matches, it returns skins[0], and it returns null when skins is null or empty.
    /// </summary>
    public SkinVariant GetVariantById(string targetSkinId)
    {
        if (skins != null)
        {
            foreach (var s in skins)
            {
                if (s != null && s.skinId == targetSkinId)
                {
                    return s;
                }
            }
            if (skins.Count > 0)
            {
                return skins[0]; // Fallback gracefully to the default/starting skin variant
            }
        }
        return null;
    }

    // Для обратной совместимости с UI и деплой менеджерами
    public string skinName => GetActiveVariant() != null ? GetActiveVariant().skinName : operatorName;
    public string baseOperatorName => operatorName;
    /// <summary>
    /// Each of these properties calls GetActiveVariant twice when a variant exists. With no
    /// variant, the sprites are null and the scale is 1.0.
    /// </summary>
    public Sprite portraitSprite => GetActiveVariant() != null ? GetActiveVariant().portraitSprite : null;
    public Sprite skinSprite => GetActiveVariant() != null ? GetActiveVariant().bodySprite : null;
    public float scaleMultiplier => GetActiveVariant() != null ? GetActiveVariant().scaleMultiplier : 1.0f;

    public string GetBaseOperatorName() => operatorName;
    /// <summary>
    /// Returns the active variant's name, "Standard" when that name is empty, or operatorName when
    /// there is no variant.
    /// </summary>
    public string GetFormattedNameWithRarity()
    {
        SkinVariant v = GetActiveVariant();
        return v != null ? v.GetFormattedName() : operatorName;
    }

    [Header("--- SKILL MASTERIES ---")]
    public WeaponMastery[] masteries;

    /// <summary>
    /// The first matching entry wins and is marked proficient. Any multiplier at or below 0.01,
    /// such as an unset 0, becomes 1.0, so an entry with only damageMult 1.2 set yields 1.2, 1.0,
    /// 1.0, 1.0. A null array or a missing category produces the generated penalty.
    /// </summary>
    public WeaponMastery GetMasteryFor(WeaponCategory cat)
    {
        if (masteries != null)
        {
            foreach (var m in masteries)
            {
                if (m.category == cat)
                {
                    // Владеет классом - сохраняем положительные множители навыка из Инспектора
                    WeaponMastery highPerf = m;
                    highPerf.isProficient = true;
                    if (highPerf.damageMult <= 0.01f) highPerf.damageMult = 1.0f;
                    if (highPerf.recoilMult <= 0.01f) highPerf.recoilMult = 1.0f;
                    if (highPerf.spreadMult <= 0.01f) highPerf.spreadMult = 1.0f;
                    if (highPerf.adsSpeedMult <= 0.01f) highPerf.adsSpeedMult = 1.0f;
                    
                    return highPerf;
                }
            }
        }

        // Оператор не владеет - генерируем штраф на основе имени и категории
        return GenerateDeterministicPenalty(cat);
    }

    /// <summary>
    /// The seed source is chosen in order: operatorName, then the asset's name, then the literal
    /// "Operator".
    /// </summary>
    private WeaponMastery GenerateDeterministicPenalty(WeaponCategory cat)
    {
        string seedStr = !string.IsNullOrEmpty(operatorName) ? operatorName : (!string.IsNullOrEmpty(this.name) ? this.name : "Operator");

        // Rolling string hash in int arithmetic. For "A" it is 17*31+65 = 592; a category with
        // enum value 1 then gives 592 ^ 8191 = 7599, so each category gets a different seed for
        // the same name.
        int seed = 17;
        for (int i = 0; i < seedStr.Length; i++)
        {
            seed = seed * 31 + (int)seedStr[i];
        }
        seed = seed ^ ((int)cat * 8191);

        // The same seed gives the same draws, so the penalty stays stable across calls. The four
        // draws happen in a fixed order, so reordering them would change every value.
        System.Random rnd = new System.Random(System.Math.Abs(seed));

        // Урон: штраф 0.82 - 0.92
        float dmg = 0.82f + (float)rnd.NextDouble() * 0.10f;
        
        // Отдача: штраф 1.25 - 1.55
        float rec = 1.25f + (float)rnd.NextDouble() * 0.30f;
        
        // Разброс: штраф 1.20 - 1.50
        float spr = 1.20f + (float)rnd.NextDouble() * 0.30f;
        
        // Прицеливание: снижение скорости 0.70 - 0.85
        float ads = 0.70f + (float)rnd.NextDouble() * 0.15f;

        // Values are rounded to two decimals. For example, draws of 0.4 give damage 0.86, recoil
        // 1.37, spread 1.32 and ADS speed 0.76.
        return new WeaponMastery
        {
            category = cat,
            damageMult = (float)System.Math.Round(dmg, 2),
            recoilMult = (float)System.Math.Round(rec, 2),
            spreadMult = (float)System.Math.Round(spr, 2),
            adsSpeedMult = (float)System.Math.Round(ads, 2),
            isProficient = false
        };
    }

    /// <summary>
    /// Builds one entry per WeaponCategory value, in Enum.GetValues order, so categories the
    /// operator lacks appear as penalties.
    /// </summary>
    public System.Collections.Generic.List<WeaponMastery> GetAllEffectiveMasteries()
    {
        System.Collections.Generic.List<WeaponMastery> list = new System.Collections.Generic.List<WeaponMastery>();
        WeaponCategory[] allCats = (WeaponCategory[])System.Enum.GetValues(typeof(WeaponCategory));
        foreach (WeaponCategory cat in allCats)
        {
            list.Add(GetMasteryFor(cat));
        }
        return list;
    }

    /// <summary>
    /// Each of these four helpers rescans masteries, and an unowned category regenerates its
    /// penalty on every call.
    /// </summary>
    public float GetDamageMultiplierFor(WeaponCategory cat)
    {
        return GetMasteryFor(cat).damageMult;
    }

    public float GetRecoilMultiplierFor(WeaponCategory cat)
    {
        return GetMasteryFor(cat).recoilMult;
    }

    public float GetSpreadMultiplierFor(WeaponCategory cat)
    {
        return GetMasteryFor(cat).spreadMult;
    }

    public float GetAdsSpeedMultiplierFor(WeaponCategory cat)
    {
        return GetMasteryFor(cat).adsSpeedMult;
    }
}

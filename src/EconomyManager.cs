/*
 * Holds the player's saved profile as static state and is the one place that loads, normalises and
 * writes it as indented JSON in a folder under the user's Documents directory. The first instance
 * created in a scene becomes the singleton, survives scene loads and loads the profile once.
 * Currency and XP changes go through the Local methods, which clamp values and save straight away.
 * XP gains roll over into levels, level rewards and prestige. The ClientRpc wrappers let the
 * server make every client apply the same change to its own local profile. Item prices are
 * computed from item stats instead of being stored.
 */
using UnityEngine;
using Unity.Netcode;
using System;
using System.IO;

public class EconomyManager : NetworkBehaviour
{
    /// <summary>
    /// Set by the first Awake only; later copies destroy themselves, so this stays pointed at the
    /// surviving object.
    /// </summary>
    public static EconomyManager Instance;
    public const int FIXED_XP_PER_LEVEL = 1500;
    public const int LEVEL_PRESTIGE_THRESHOLD = 100;
    public const int MAX_LEVEL = 100;

    private static string CustomFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "GANFE - HIGHWAY");
    private static string SavePath => Path.Combine(CustomFolder, "player_profile.json");
    /// <summary>
    /// Static so other code can read settings before or without the singleton; LoadProfile replaces
    /// the whole object.
    /// </summary>
    public static PlayerProfileData Profile = new PlayerProfileData();

    private void Awake()
    {
        if (Instance == null)
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            LoadProfile();
        }
        else
        {
            Destroy(gameObject);
        }
    }

    /// <summary>
    /// On success the loaded data is repaired and then written back, so the file on disk always
    /// holds the normalised values. PlayerInputBindings is refreshed after each successful load or
    /// default creation, before saving.
    /// </summary>
    public static void LoadProfile()
    {
        try
        {
            if (!Directory.Exists(CustomFolder)) Directory.CreateDirectory(CustomFolder);
            if (File.Exists(SavePath))
            {
                string json = File.ReadAllText(SavePath);
                // A null result is replaced on the next line, so every later check can dereference
                // Profile.
                Profile = JsonUtility.FromJson<PlayerProfileData>(json);
                if (Profile == null) Profile = new PlayerProfileData();

                // Safety check for level and XP range
                if (Profile.currentLevel <= 0) Profile.currentLevel = 1;
                if (Profile.currentXP < 0) Profile.currentXP = 0;
                if (Profile.prestige < 0) Profile.prestige = 0;
                
                // Check and apply out-of-bounds settings fallbacks
                if (Profile.fieldOfView < 50f || Profile.fieldOfView > 120f) Profile.fieldOfView = 75f;
                if (Profile.mouseSens <= 0.05f) Profile.mouseSens = 1.8f;
                if (Profile.adsMouseSensMultiplier <= 0.05f) Profile.adsMouseSensMultiplier = 1f;
                if (Profile.adsSens1x <= 0.05f) Profile.adsSens1x = Profile.adsMouseSensMultiplier > 0.05f ? Profile.adsMouseSensMultiplier : 1f;
                if (Profile.adsSens1_2x <= 0.05f) Profile.adsSens1_2x = Profile.adsMouseSensMultiplier > 0.05f ? Profile.adsMouseSensMultiplier : 1f;
                if (Profile.adsSens4x <= 0.05f) Profile.adsSens4x = Profile.adsMouseSensMultiplier > 0.05f ? Profile.adsMouseSensMultiplier : 1f;
                if (Profile.adsSens8x <= 0.05f) Profile.adsSens8x = Profile.adsMouseSensMultiplier > 0.05f ? Profile.adsMouseSensMultiplier : 1f;
                
                // Initialize the independent audio settings once
                if (!Profile.audioV2Initialized)
                {
                    Profile.audioV2Initialized = true;
                    Profile.bulletFlybyVol = 1f;
                    Profile.shellCasingVol = 1f;
                    Profile.surfaceImpactVol = 1f;
                    Profile.explosionVol = 1f;
                    Profile.concussionVol = 1f;
                }
                
                // Initialize crosshair colors if empty / zero
                if (Profile.crosshairDotColor.a <= 0.001f && Profile.crosshairDotColor.r == 0 && Profile.crosshairDotColor.g == 0 && Profile.crosshairDotColor.b == 0)
                {
                    Profile.crosshairDotColor = new Color(0.98f, 0.82f, 0.25f, 0.95f);
                    Profile.crosshairRingColor = new Color(0.98f, 0.82f, 0.25f, 0.42f);
                    Profile.crosshairShowRing = true;
                }
                // Lists missing from the JSON are replaced with empty ones so callers never have
                // to null-check them.
                if (Profile.unlockedBattlePasses == null) Profile.unlockedBattlePasses = new System.Collections.Generic.List<string>();
                if (Profile.unlockedRewards == null) Profile.unlockedRewards = new System.Collections.Generic.List<string>();
                if (Profile.unlockedSkins == null) Profile.unlockedSkins = new System.Collections.Generic.List<string>();
                if (Profile.equippedSkins == null) Profile.equippedSkins = new System.Collections.Generic.List<OperatorSkinSave>();
                if (Profile.equippedWeaponSkins == null) Profile.equippedWeaponSkins = new System.Collections.Generic.List<WeaponSkinSave>();
                if (Profile.battlePassProgress == null) Profile.battlePassProgress = new System.Collections.Generic.List<BattlePassProgressSave>();
                if (Profile.keyBindings == null) Profile.keyBindings = new System.Collections.Generic.List<KeyBindingSave>();
                PlayerInputBindings.ReloadFromProfile();
                SaveProfile();
            }
            else
            {
                Profile = new PlayerProfileData();
                PlayerInputBindings.ReloadFromProfile();
                SaveProfile();
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[ECONOMY] Error loading profile: {e.Message}");
            // Keeps whatever Profile already held; a new default is created only if it is null.
            // The profile file is not written here; an existing file is first copied aside so later
            // saves cannot erase its contents.
            try
            {
                if (File.Exists(SavePath))
                    File.Copy(SavePath, SavePath + "." + DateTime.Now.ToString("yyyyMMddHHmmss") + ".bak", true);
            }
            catch (Exception copyError)
            {
                Debug.LogError($"[ECONOMY] Error copying unreadable profile: {copyError.Message}");
            }
            if (Profile == null) Profile = new PlayerProfileData();
        }
    }

    public static void SaveProfile()
    {
        try
        {
            if (!Directory.Exists(CustomFolder)) Directory.CreateDirectory(CustomFolder);
            string json = JsonUtility.ToJson(Profile, true);
            File.WriteAllText(SavePath, json);
        }
        catch (Exception e)
        {
            Debug.LogError($"[ECONOMY] Error saving profile: {e.Message}");
        }
    }

    /// <summary>
    /// Derives a price from stats by item kind: ammo boxes, then armor, then weapons, otherwise the
    /// stored price. A null item costs 500.
    /// </summary>
    public static int GetAutoScaledPrice(ItemData item)
    {
        if (item == null) return 500;

        if (item.type == ItemType.AmmoBox)
        {
            int baseCost = 400;
            switch (item.caliber)
            {
                // Cheap Pistol / SMG calibers
                case AmmoCaliber.Caliber_9x19: baseCost = 300; break;
                case AmmoCaliber.Caliber_10mm_Auto: baseCost = 380; break;
                case AmmoCaliber.Caliber_45ACP: baseCost = 360; break;
                
                // Medium AR / PDW calibers
                case AmmoCaliber.Caliber_46x30: baseCost = 440; break;
                case AmmoCaliber.Caliber_57x28: baseCost = 480; break;
                case AmmoCaliber.Caliber_9x39: baseCost = 720; break;
                case AmmoCaliber.Caliber_545x39: baseCost = 550; break;
                case AmmoCaliber.Caliber_556x45: baseCost = 600; break;
                case AmmoCaliber.Caliber_762x39: baseCost = 680; break;
                
                // Long Range / Mid Range
                case AmmoCaliber.Caliber_308Win: baseCost = 950; break;
                case AmmoCaliber.Caliber_65_Creedmoor: baseCost = 1050; break;
                case AmmoCaliber.Caliber_6mm_ARC: baseCost = 1000; break;
                
                // High-End / Anti-Material
                case AmmoCaliber.Caliber_50BMG: baseCost = 2400; break;
                case AmmoCaliber.Caliber_300Win: baseCost = 1500; break;
                case AmmoCaliber.Caliber_338Lapua: baseCost = 1900; break;
                case AmmoCaliber.Caliber_338Norma: baseCost = 1850; break;
                case AmmoCaliber.Caliber_762x54R: baseCost = 820; break;
                case AmmoCaliber.Caliber_8x57IS: baseCost = 880; break;
                
                // Shotgun Slugs
                case AmmoCaliber.Shell_410Bore: baseCost = 350; break;
                case AmmoCaliber.Shell_12Gauge: baseCost = 450; break;
                case AmmoCaliber.Shell_20Gauge: baseCost = 400; break;
                default: baseCost = 500; break;
            }

            // Auto-scaling multipliers based on stats
            float penMultiplier = 1f + (Mathf.Max(0, item.ammoPenetration - 1) * 0.45f);
            float dmgMultiplier = Mathf.Pow(Mathf.Max(0.5f, item.ammoDamageMultiplier), 1.3f);
            float spreadMultiplier = 1f + (Mathf.Max(0f, 1f - item.ammoAdsSpreadModifier) * 0.4f); // Lower spread = higher cost
            float capacityMultiplier = Mathf.Max(1, item.maxCapacity) / 30f;

            int estimatedPrice = Mathf.RoundToInt(baseCost * penMultiplier * dmgMultiplier * spreadMultiplier * capacityMultiplier);
            // Rounds down to a multiple of 10, with a floor of 150.
            return Mathf.Max(150, (estimatedPrice / 10) * 10);
        }
        else if (item is ArmorData armor)
        {
            // E.g. durability 40, absorption 22, no block chance, no speed change gives 1400 × 2 ×
            // 1 × 1 = 2800. A negative speedModifierPercent lowers the price.
            float baseCostPerClass = armor.armorDurability * 35f;
            float absorptionMultiplier = 1f + Mathf.Pow(armor.damageAbsorptionPercent / 22f, 1.55f);
            float blockMultiplier = 1f + (armor.fullBlockChancePercent * 0.035f);
            float speedMultiplier = 1f + (armor.speedModifierPercent * 0.02f);

            int estimatedPrice = Mathf.RoundToInt(baseCostPerClass * absorptionMultiplier * blockMultiplier * speedMultiplier);
            return Mathf.Max(1200, (estimatedPrice / 50) * 50); 
        }
        else if (item is WeaponData weapon)
        {
            // Dividing 60 by fireRate and then by 60 again leaves dps equal to damage divided by
            // fireRate, with fireRate clamped at 0.015.
            float roundsPerSecond = 60f / Mathf.Max(0.015f, weapon.fireRate);
            float dps = weapon.damage * (roundsPerSecond / 60f);
            
            // Core performance base & categorizing
            float baseCost = 2500f;
            float dmgComponent = dps * 28f; 
            float rangeComponent = weapon.range * 18f;
            float accuracyComponent = Mathf.Clamp01(1f - weapon.hipSpread * 5f) * 1200f;
            // Every kilogram under 9.5 adds 160. From 9 kg upward the bonus stays at its floor of
            // 80.
            float lightnessBonus = Mathf.Max(0.5f, 9.5f - weapon.weightKg) * 160f;
            
            int estimatedPrice = Mathf.RoundToInt(baseCost + dmgComponent + rangeComponent + accuracyComponent + lightnessBonus);
            // The price has a floor of 1500. E.g. damage 30, fireRate 0.1, range 100, spread 0.1,
            // 3.5 kg: 14260 rounds down to 14200.
            return Mathf.Max(1500, (estimatedPrice / 100) * 100); 
        }

        // Used for items that are none of the three priced kinds.
        return item.price > 0 ? item.price : 1000;
    }

    public void AddMoneyLocal(int amount)
    {
        // The balance is clamped at zero, so a removal larger than the balance empties it. Every
        // call writes the file.
        Profile.totalMoney = Mathf.Max(0, Profile.totalMoney + amount);
        SaveProfile();
    }

    public void RemoveMoneyLocal(int amount)
    {
        Profile.totalMoney = Mathf.Max(0, Profile.totalMoney - amount);
        SaveProfile();
    }

    public void AddGoldCoinsLocal(float amount)
    {
        if (Profile == null) Profile = new PlayerProfileData();
        // Rounding to two decimals keeps repeated 0.1 rewards from building up float drift in the
        // saved value.
        Profile.goldCoins = (float)System.Math.Round(Mathf.Max(0f, Profile.goldCoins + amount), 2);
        SaveProfile();
    }

    public void RemoveGoldCoinsLocal(float amount)
    {
        if (Profile == null) Profile = new PlayerProfileData();
        Profile.goldCoins = (float)System.Math.Round(Mathf.Max(0f, Profile.goldCoins - amount), 2);
        SaveProfile();
    }

    public void AddXPLocal(int amount)
    {
        if (Profile == null) Profile = new PlayerProfileData();
        
        if (!string.IsNullOrEmpty(Profile.activeBattlePassId))
        {
            // Battle-pass XP is credited with the same amount before level processing, and only
            // when a pass is active.
            Profile.AddBattlePassXP(Profile.activeBattlePassId, amount);
        }
        
        Profile.currentXP += amount;

        // Loop to process multiple or tanked levels
        while (Profile.currentXP >= FIXED_XP_PER_LEVEL)
        {
            Profile.currentXP -= FIXED_XP_PER_LEVEL;
            Profile.currentLevel++;

            // Grant level up money reward
            int rewardMoney = (Profile.currentLevel % 10 == 0) ? 15000 : 5000;
            AddMoneyLocal(rewardMoney);

            // Grant gold reserve coins: 0.1 (base), 0.2 (every 5 levels), 0.3 (every 10 levels)
            float rewardGold = 0.1f;
            if (Profile.currentLevel % 10 == 0)
                rewardGold = 0.3f;
            else if (Profile.currentLevel % 5 == 0)
                rewardGold = 0.2f;
            AddGoldCoinsLocal(rewardGold);

            // Check for prestige (reset at level 100)
            if (Profile.currentLevel >= MAX_LEVEL)
            {
                Profile.currentLevel = 1;
                Profile.prestige++;
                // Reward money for prestige
                AddMoneyLocal(100000);
                AddGoldCoinsLocal(5f); // Massive gold bonus for prestige
            }
        }

        SaveProfile();
    }

    // --------- NETWORK RPC EXTENSIONS ----------
    [ClientRpc]
    public void AddMoneyToAllClientRpc(int amount)
    {
        AddMoneyLocal(amount);
    }

    [ClientRpc]
    public void RemoveMoneyFromAllClientRpc(int amount)
    {
        RemoveMoneyLocal(amount);
    }

    [ClientRpc]
    public void AddXPToAllClientRpc(int amount)
    {
        AddXPLocal(amount);
    }
}

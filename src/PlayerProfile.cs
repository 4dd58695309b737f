/*
 * Serializable save record for one player: currency and progress, audio, input, display and
 * crosshair settings, plus lists of small string-keyed entries for skins, key bindings and battle
 * pass XP. The helper methods treat each list as a small map. Lookups scan in order and return the
 * first match or a default. Setters update the first match or append a new entry, creating the
 * list if it is null. Field initialisers give the values a new profile starts with.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Plain classes with public fields, so Unity's serializer can store them inside the profile's
/// lists.
/// </summary>
[System.Serializable]
public class OperatorSkinSave
{
    public string operatorName;
    public string equippedSkinId;
}

[System.Serializable]
public class WeaponSkinSave
{
    public string weaponName;
    public string equippedSkinId;
}

[System.Serializable]
public class BattlePassProgressSave
{
    public string passId;
    public int currentXP;
}

[System.Serializable]
public class KeyBindingSave
{
    public string action;
    public int keyCode;
}

[System.Serializable]
public class PlayerProfileData
{
    public float goldCoins;
    public float maxDistanceRecord;
    public int selectedOperatorIndex;
    public int currentXP;
    public int prestige;

    /// <summary>
    /// Starting balance and level for a new profile.
    /// </summary>
    public int totalMoney = 50000;
    public int currentLevel = 1;

    public string activeBattlePassId = ""; // Активный сезонный боевой пропуск

    /// <summary>
    /// Returns the code of the first binding for the action, or defaultCode when there is none, so
    /// callers pass in their built-in key.
    /// </summary>
    public int GetKeyBinding(string actionName, int defaultCode)
    {
        if (keyBindings != null)
        {
            foreach (var kb in keyBindings)
            {
                if (kb != null && kb.action == actionName)
                    return kb.keyCode;
            }
        }
        return defaultCode;
    }

    /// <summary>
    /// Updates the entry in place when the action exists and appends otherwise, so bindings stored
    /// only through this method keep one entry per action.
    /// </summary>
    public void SetKeyBinding(string actionName, int code)
    {
        if (keyBindings == null) keyBindings = new System.Collections.Generic.List<KeyBindingSave>();
        foreach (var kb in keyBindings)
        {
            if (kb != null && kb.action == actionName)
            {
                kb.keyCode = code;
                return;
            }
        }
        keyBindings.Add(new KeyBindingSave { action = actionName, keyCode = code });
    }

    /// <summary>
    /// After clearing, every GetKeyBinding call falls back to its default code.
    /// </summary>
    public void ResetKeyBindings()
    {
        if (keyBindings == null) keyBindings = new System.Collections.Generic.List<KeyBindingSave>();
        else keyBindings.Clear();
    }

    /// <summary>
    /// A pass with no entry reads as 0 XP; the call also creates the list if it is missing.
    /// </summary>
    public int GetBattlePassXP(string passId)
    {
        if (battlePassProgress == null)
            battlePassProgress = new System.Collections.Generic.List<BattlePassProgressSave>();

        foreach (var p in battlePassProgress)
        {
            if (p != null && p.passId == passId)
                return p.currentXP;
        }
        return 0;
    }

    /// <summary>
    /// The amount is added as given, and the first award for a pass creates its entry with that
    /// amount.
    /// </summary>
    public void AddBattlePassXP(string passId, int amount)
    {
        if (battlePassProgress == null)
            battlePassProgress = new System.Collections.Generic.List<BattlePassProgressSave>();

        foreach (var p in battlePassProgress)
        {
            if (p != null && p.passId == passId)
            {
                p.currentXP += amount;
                return;
            }
        }

        battlePassProgress.Add(new BattlePassProgressSave { passId = passId, currentXP = amount });
    }

    /// <summary>
    /// Falls back to operator_default when the list is null or holds no entry for the operator.
    /// </summary>
    public string GetEquippedSkinId(string opName)
    {
        if (equippedSkins != null)
        {
            foreach (var s in equippedSkins)
            {
                if (s.operatorName == opName) return s.equippedSkinId;
            }
        }
        
        return "operator_default";
    }

    /// <summary>
    /// Same update-or-append scheme as SetKeyBinding, keyed by operator name.
    /// </summary>
    public void SetEquippedSkinId(string opName, string skinId)
    {
        if (equippedSkins == null) equippedSkins = new System.Collections.Generic.List<OperatorSkinSave>();
        foreach (var s in equippedSkins)
        {
            if (s.operatorName == opName) { s.equippedSkinId = skinId; return; }
        }
        equippedSkins.Add(new OperatorSkinSave { operatorName = opName, equippedSkinId = skinId });
    }

    /// <summary>
    /// Weapon counterpart of GetEquippedSkinId, falling back to weapon_default.
    /// </summary>
    public string GetEquippedWeaponSkinId(string wpnName)
    {
        if (equippedWeaponSkins != null)
        {
            foreach (var s in equippedWeaponSkins)
            {
                if (s.weaponName == wpnName) return s.equippedSkinId;
            }
        }
        return "weapon_default";
    }

    public void SetEquippedWeaponSkinId(string wpnName, string skinId)
    {
        if (equippedWeaponSkins == null) equippedWeaponSkins = new System.Collections.Generic.List<WeaponSkinSave>();
        foreach (var s in equippedWeaponSkins)
        {
            if (s.weaponName == wpnName) { s.equippedSkinId = skinId; return; }
        }
        equippedWeaponSkins.Add(new WeaponSkinSave { weaponName = wpnName, equippedSkinId = skinId });
    }

    public List<string> unlockedBattlePasses = new List<string>();

    // Звуковые настройки боя
    public float myMoveVol = 1f;
    public float teamMoveVol = 0.6f;
    public float enemyMoveVol = 1f;

    public float myHitVol = 0.8f;
    public float teamHitVol = 0.8f;
    public float enemyHitVol = 1f;

    public float myWpnVol = 1f;
    public float teamWpnVol = 0.8f;
    public float enemyWpnVol = 1f;

    public float uiVol = 1f;
    public float uiHoverVol = 0.8f;
    public float worldEnvVol = 1f;
    public float lootImpactVol = 1f;
    public bool audioV2Initialized = true;
    public float bulletFlybyVol = 1f;
    public float shellCasingVol = 1f;
    public float surfaceImpactVol = 1f;
    public float explosionVol = 1f;
    public float concussionVol = 1f;

    public float mouseSens = 1.8f;
    public float adsMouseSensMultiplier = 1f;
    public float adsSens1x = 1f;
    public float adsSens1_2x = 1f;
    public float adsSens4x = 1f;
    public float adsSens8x = 1f;

    public float fieldOfView = 75f;
    public int resolutionWidth = 1920;
    public int resolutionHeight = 1080;
    public int targetRefreshRate = 144;
    public int windowMode; // FullscreenExclusive = 0
    public int vsyncCount;
    public int selectedDisplayIndex;
    public float renderScale = 1f;
    public bool useFSR;
    public bool showFPS;
    public bool crosshairShowRing = true; // Показывать ли внешнее кольцо прицела

    public Color crosshairDotColor = new Color(0.98f, 0.82f, 0.25f, 0.95f); // Цвет центральной точки
    public Color crosshairRingColor = new Color(0.98f, 0.82f, 0.25f, 0.42f);  // Цвет внешнего кольца

    // Блок покупки и прогресса боевого пропуска
    public List<string> unlockedRewards = new List<string>();

    public List<string> unlockedSkins = new List<string>();

    // Статус выбранных скинов
    public List<OperatorSkinSave> equippedSkins = new List<OperatorSkinSave>();
    public List<WeaponSkinSave> equippedWeaponSkins = new List<WeaponSkinSave>();

    /// <summary>
    /// Empty by default, so every action uses its default code until SetKeyBinding stores one.
    /// </summary>
    public List<KeyBindingSave> keyBindings = new List<KeyBindingSave>();
    public List<BattlePassProgressSave> battlePassProgress = new List<BattlePassProgressSave>();
}

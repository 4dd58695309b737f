/*
 * Serializable weapon skin entry that holds an id, a display name, and icon, view prefab and hand
 * sprite overrides.
 */
using System;
using UnityEngine;

[Serializable]
public class WeaponSkinVariant
{
    public string skinId = "weapon_default";
    public string skinName = "Standard Issue";
    
    [Header("--- VISUAL OVERRIDES ---")]
    public Texture2D icon;
    public GameObject viewPrefab;
    public Sprite handSprite;

    /// <summary>
    /// Returns skinName, or "Standard" when skinName is null or empty.
    /// </summary>
    public string GetFormattedName()
    {
        if (!string.IsNullOrEmpty(skinName))
        {
            return skinName;
        }
        return "Standard";
    }
}

/*
 * Serializable per-skin data pairing an enemy sprite with its own scale, default 0.25.
 */
using UnityEngine;

[System.Serializable]
public class EnemySkinConfig
{
    public Sprite skinSprite;
    [Tooltip("Личный масштаб для этого конкретного скина")]
    public float scale = 0.25f;
}

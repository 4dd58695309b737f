using UnityEngine;
using Unity.Netcode;
using Unity.Collections;

[System.Serializable]
public class LootItemSetup
{
    public ItemData item;
    public bool isMagazine; // Включи галочку в инспекторе, если это магазин
    /// <summary>
    /// This is a percentage, and the inspector limits it to 0–100.
    /// </summary>
    [Range(0f, 100f)]
    public float spawnChance = 50f;
    public int minAmount = 1;
    public int maxAmount = 1;
    public int maxMagCapacity = 30;   // Вместимость магазина
}

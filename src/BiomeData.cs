using UnityEngine;

/// <summary>
/// This is a plain serializable class whose fields are edited inside a hosting asset.
/// </summary>
[System.Serializable]
public class BiomeData
{
    public BiomeType biomeType;
    public string biomeName = "Outskirts"; 
    public int minChunks = 40;
    public int maxChunks = 80;
    
    [Header("--- ОСНОВНЫЕ ЧАНКИ БИОМА ---")]
    public GameObject chunkPrefab; // Fallback (совместимость со старой версией)
    public GameObject[] chunkPrefabs; // Массив основных префабов для рандома

    [Header("--- ТРАНСФЕРНЫЕ ЧАНКИ (ПЕРЕХОД МЕЖДУ БИОМАМИ) ---")]
    public GameObject transferPrefab; // Fallback (замена устаревшего transitionPrefab)
    public GameObject[] transferPrefabs; // Массив трансферных/переходных префабов для рандома
    
    // Оставляем transitionPrefab для обратной совместимости (чтобы старые SO-ассеты не ломались)
    [HideInInspector]
    public GameObject transitionPrefab; 

    [Header("--- ЭМБИЕНТ БИОМА (ТОЧЕЧНЫЕ ЗВУКИ) ---")]
    public AudioClip[] biomeAmbientClips;
    [Range(0f, 1f)] public float ambientVolumeMod = 0.6f;

    [Header("--- ПОСТОЯННЫЙ ФОН (LOOP) ---")]
    public AudioClip biomeLoopClip;
    [Range(0f, 1f)] public float loopVolumeMod = 0.4f;

    
    [Header("--- ЗВУКИ В НЕБЕ (SKY) ---")]
    public AudioClip[] skyClips;
    public float minSkyInterval = 25f; 
    public float maxSkyInterval = 60f; 
    [Range(0f, 1f)] public float skyVolumeMod = 0.7f; 
    public float skySpeed = 40f; 
    
    [Header("--- УНИКАЛЬНЫЕ СПРАЙТЫ ВРАГОВ ДЛЯ БИОМА ---")]
    public EnemySkinConfig[] biomeSkinsTier1;
    public EnemySkinConfig[] biomeSkinsTier2;
    public EnemySkinConfig[] biomeSkinsTier3;
    public EnemySkinConfig[] biomeSkinsExploder;

    // ============================================================
    // РАНДОМИЗАЦИЯ ЧАНКОВ
    // ============================================================

    /// <summary>
    /// Возвращает случайный основной префаб биома.
    /// Если chunkPrefabs заполнены — берёт рандом из них.
    /// Иначе возвращает chunkPrefab (fallback).
    /// </summary>
    public GameObject GetRandomChunkPrefab()
    {
        // Empty inspector slots are filtered out so they are never returned. If every slot is
        // empty, chunkPrefab is used, and it may be null.
        if (chunkPrefabs != null && chunkPrefabs.Length > 0)
        {
            // Фильтруем null-элементы массива
            System.Collections.Generic.List<GameObject> validPrefabs = new System.Collections.Generic.List<GameObject>();
            for (int i = 0; i < chunkPrefabs.Length; i++)
            {
                if (chunkPrefabs[i] != null) validPrefabs.Add(chunkPrefabs[i]);
            }
            
            if (validPrefabs.Count > 0)
            {
                // This draws from the global UnityEngine.Random, so the result depends on whatever
                // state or seed is active when it is called.
                return validPrefabs[Random.Range(0, validPrefabs.Count)];
            }
        }
        
        // Fallback: старое поведение
        return chunkPrefab;
    }

    /// <summary>
    /// Возвращает случайный трансферный префаб биома.
    /// Если transferPrefabs заполнены — берёт рандом из них.
    /// Иначе возвращает transferPrefab/transitionPrefab (fallback).
    /// </summary>
    public GameObject GetRandomTransferChunkPrefab()
    {
        // The lookup order is: non-null transferPrefabs, then transferPrefab, then
        // transitionPrefab, then a main chunk. The result can still be null if none of these is
        // assigned.
        if (transferPrefabs != null && transferPrefabs.Length > 0)
        {
            System.Collections.Generic.List<GameObject> validPrefabs = new System.Collections.Generic.List<GameObject>();
            for (int i = 0; i < transferPrefabs.Length; i++)
            {
                if (transferPrefabs[i] != null) validPrefabs.Add(transferPrefabs[i]);
            }
            
            if (validPrefabs.Count > 0)
            {
                return validPrefabs[Random.Range(0, validPrefabs.Count)];
            }
        }
        
        // Fallback: старое поведение
        if (transferPrefab != null) return transferPrefab;
        if (transitionPrefab != null) return transitionPrefab;
        return GetRandomChunkPrefab(); // Если трансфер не задан, берём обычный
    }
}

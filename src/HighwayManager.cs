/*
 * Server-driven endless highway. A queue of chunks placed chunkLength apart from Z 0 is recycled
 * or replaced as the rearmost player advances. Each new chunk gets pooled cars carrying pooled
 * enemy crews. A biome change spawns two transfer chunks; with several clients a forward gate then
 * holds the group until every living player reaches it, after which the rear is trimmed and the
 * road refilled gradually. Each peer tracks its own furthest Z to pay coins per metre. The server
 * keeps runDistance and the safe-zone front. Pooled objects are parked at Y -1000 between uses.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Components;
using System.Collections;
using UnityEngine.AI;

/// <summary>
/// Traffic layouts chosen per chunk in SpawnCarsOnChunk. The pick range comes from the enum's
/// member count, so a new member without a matching case in ExecuteTrafficPattern yields chunks
/// with no cars.
/// </summary>
public enum HighwayPattern
{
    OrderlyEvacuation,
    SerpentineSlalom,
    AccidentPileup,
    FunnelChokepoint,
    AlternatingBlockade,
    MixedGridlock,
    OpenExpressway
}

public class HighwayManager : NetworkBehaviour
{
    public static HighwayManager Instance;

    [Header("--- СИД СЕССИИ (ДИНАМИЧЕСКАЯ РАНДОМИЗАЦИЯ) ---")]
    public NetworkVariable<int> sessionSeed = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);

    [Header("--- ЭКСПЕРИМЕНТ: БИОМЫ ---")]
    public BiomeData[] biomes;
    /// <summary>
    /// Also the spacing between chunk centres: chunk i of the initial road is centred at i ×
    /// chunkLength and covers that centre ± chunkLength / 2.
    /// </summary>
    public float chunkLength = 50f;
    /// <summary>
    /// Target count of live chunks. Recycling waits until the queue holds this many, and
    /// SpawnRemainingChunksGradually refills up to it.
    /// </summary>
    public int initialChunks = 7;
    
    [Header("Стартовая зона")]
    public GameObject startBlockadePrefab;
    [Tooltip("Поворот стартовой зоны (X, Y, Z) в градусах")]
    public Vector3 startBlockadeRotation = Vector3.zero;
    /// <summary>
    /// Added to a chunk's rear edge when placing the rear blockade, and subtracted from a forward
    /// edge when placing the forward gate.
    /// </summary>
    public float blockadeOffsetZ = 0f;

    [Header("Плотность Пробки")]
    public GameObject[] carPrefabs;
    /// <summary>
    /// Initial pool size; GetOrCreateCar instantiates more cars once the free queue runs dry.
    /// </summary>
    public int totalCarsInPool = 500;
    public float carYOffset = 0.02f;
    /// <summary>
    /// Only a floor: TrySpawnCar uses at least 5.2 whatever this is set to.
    /// </summary>
    public float minDistanceBetweenCars = 5.5f;

    [Header("Фильтрация поверхности дороги")]
    [Tooltip("Слой дороги (Default, Road). Защищает от спавна на крышах туннелей и скалах")]
    public LayerMask roadLayerMask;

    [Tooltip("Масштаб спрайта врага, пока он сидит в машине (0 = использовать значение seatedScale из префаба врага)")]
    public float overrideSeatedScale = 0f;

    [Header("Спавн врагов в машинах (Экипаж)")]
    [Tooltip("Минимальное количество врагов в одной машине")]
    [Range(1, 6)]
    public int minEnemiesPerCar = 1;
    [Tooltip("Максимальное количество врагов в одной машине")]
    [Range(1, 6)]
    public int maxEnemiesPerCar = 4;
    [Tooltip("Шанс появления дополнительного врага на каждом следующем месте авто (0 = только водитель, 1 = всегда полная машина)")]
    [Range(0f, 1f)]
    public float chanceForAdditionalSeats = 0.75f;

    [Header("Система Паранойи")]
    public GameObject enemyPrefab;
    public int totalEnemiesInPool = 600;

    /// <summary>
    /// Per-peer distance in metres along +Z; each whole metre crossed pays coins in Update.
    /// </summary>
    [HideInInspector] public float localDistance = 0f;
    public NetworkVariable<float> runDistance = new NetworkVariable<float>(0);
    /// <summary>
    /// Written by the server as the furthest chunk centre minus 20.
    /// </summary>
    public NetworkVariable<float> safeZoneFrontZ = new NetworkVariable<float>(50f); // Фронтальная граница безопасной зоны на сервере

    [Header("--- СИНХРОНИЗАЦИЯ ШЛЮЗА (NETCODE) ---")]
    public NetworkVariable<bool> isAwaitingOperativesAtGateway = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> operativesAtGatewayCount = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<int> totalOperativesCount = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public NetworkVariable<bool> isMatchLost = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server); // PlayerCombat.IsMatchLost

    /// <summary>
    /// Starts at 5, the earliest start Z used by MovePlayerToStart, so movement before that point
    /// earns nothing.
    /// </summary>
    private float _highestLocalZ = 5f; 
    /// <summary>
    /// Server-side best Z of any player; MovePlayerToStart puts joiners 10 units behind it.
    /// </summary>
    private float _highestZReached = 5f; 
    private int _awardedMeters = 0;

    /// <summary>
    /// Ordered rear to front. Peek and Dequeue always give the chunk nearest the start, which the
    /// recycling in Update and the trimming in CompleteGatewayBreach rely on.
    /// </summary>
    private Queue<Transform> _activeChunks = new Queue<Transform>();
    private int _currentBiomeIndex = 0;
    /// <summary>
    /// Chunks left before the next biome change; GetNextChunkToSpawn decrements it once per chunk
    /// it hands out.
    /// </summary>
    private int _chunksUntilNextBiome = 10;
    
    /// <summary>
    /// Free queues can hold destroyed objects; the GetOrCreate methods skip null entries.
    /// </summary>
    private Queue<Transform> _freeCars = new Queue<Transform>();
    private List<Transform> _activeCars = new List<Transform>();
    
    private Queue<Transform> _freeEnemies = new Queue<Transform>();
    private List<Transform> _activeEnemies = new List<Transform>();

    // Изоляция биомов для работы с различными биомами одновременно
    private Dictionary<Transform, int> _chunkBiomeMap = new Dictionary<Transform, int>();
    private Dictionary<Transform, bool> _chunkIsTransferMap = new Dictionary<Transform, bool>();
    /// <summary>
    /// Prefab rotation per pooled car, so a reused car's yaw is applied to its prefab rotation and
    /// does not add to its last placement.
    /// </summary>
    private Dictionary<Transform, Quaternion> _carPrefabRotations = new Dictionary<Transform, Quaternion>();
    /// <summary>
    /// Prefab rotation and positive scale per chunk, so a chunk reused in place is flipped from its
    /// prefab orientation rather than from its current one.
    /// </summary>
    private Dictionary<Transform, Quaternion> _chunkPrefabRotations = new Dictionary<Transform, Quaternion>();
    private Dictionary<Transform, Vector3> _chunkPrefabScales = new Dictionary<Transform, Vector3>();
    /// <summary>
    /// Pattern of the previous chunk, kept so that two chunks in a row never get the same layout.
    /// </summary>
    private int _lastPatternIndex = -1;
    
    /// <summary>
    /// Placed car positions that TrySpawnCar checks for spacing, including across a chunk seam;
    /// RecycleObjects prunes those left behind.
    /// </summary>
    private List<Vector3> _recentCarPositions = new List<Vector3>();

    private enum TransitionStep
    {
        None,
        ExitCurrent,
        EnterNext
    }
    /// <summary>
    /// ExitCurrent means the old biome's transfer chunk has been handed out and the next call must
    /// return the new biome's transfer chunk.
    /// </summary>
    private TransitionStep _transitionStep = TransitionStep.None;
    private int _nextBiomeIndex = -1;
    private NetworkObject _spawnedBlockade;

    private NetworkObject _spawnedForwardGate;
    /// <summary>
    /// True while the forward gate holds players; Update then skips chunk recycling entirely.
    /// </summary>
    private bool _isGatewayActive = false;
    private float _gatewayTransferStartPosZ;
    private float _gatewayForwardGateZ;
    /// <summary>
    /// First and second transfer chunks of the current biome change. SpawnChunk sets them, and they
    /// are cleared when no gate is built or after the breach.
    /// </summary>
    private Transform _transferChunk1;
    private Transform _transferChunk2;
    private Coroutine _spawnGradualCoroutine;

    /// <summary>
    /// Server only. Pools must exist before the road is generated, because placing traffic draws
    /// cars and enemies from them. Clients keep the singleton from Awake.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        if (!IsServer) return;

        // Unlike Awake, this overwrites Instance, so on the server the network-spawned manager is
        // the singleton.
        Instance = this;
        InitGroundMask();
        
        RerollSessionSeed();
        
        // Values outside 80–250 are pulled into range; for example the default 500 becomes 250.
        totalCarsInPool = Mathf.Clamp(totalCarsInPool, 80, 250);
        totalEnemiesInPool = Mathf.Clamp(totalEnemiesInPool, 80, 250);

        _highestZReached = 5f;
        _awardedMeters = 0;

        // The stage text goes to every client between steps; it only updates the loading screen.
        UpdateLoadingTextClientRpc("> ALLOCATING VEHICLE POOL...");
        InitializeCarPool(); 

        UpdateLoadingTextClientRpc("> INITIATING PARANOIA THREAT POOL...");
        InitializeEnemyPool(); 
        
        UpdateLoadingTextClientRpc("> GENERATING HIGHWAY CHUNKS & TRAFFIC...");
        GenerateInitialHighway(); 

        UpdateLoadingTextClientRpc("> UPLINK STABLE. DEPLOYING SECTOR...");
        // Clients connecting from now on are teleported by this callback; OnNetworkDespawn removes
        // the subscription.
        NetworkManager.Singleton.OnClientConnectedCallback += MovePlayerToStart;
    }

    private void Awake()
    {
        if (Instance == null) Instance = this;
        InitGroundMask();
    }

    /// <summary>
    /// Shared by all instances and built once, with -1 meaning not built yet. The mask is every
    /// layer except car, enemy, player, loot, decal and Ignore Raycast, so ground raycasts pass
    /// through those objects; layer names that don't exist are skipped.
    /// </summary>
    private static int _groundLayerMask = -1;
    private void InitGroundMask()
    {
        if (_groundLayerMask != -1) return; 
        int carLayer = LayerMask.NameToLayer("Car");
        int enemyLayer = LayerMask.NameToLayer("Enemy");
        int playerLayer = LayerMask.NameToLayer("Player");
        int lootLayer = LayerMask.NameToLayer("Loot");
        int decalLayer = LayerMask.NameToLayer("Decal");
        int ignoreLayer = LayerMask.NameToLayer("Ignore Raycast");

        int excludeBits = 0;
        if (carLayer != -1) excludeBits |= (1 << carLayer);
        if (enemyLayer != -1) excludeBits |= (1 << enemyLayer);
        if (playerLayer != -1) excludeBits |= (1 << playerLayer);
        if (lootLayer != -1) excludeBits |= (1 << lootLayer);
        if (decalLayer != -1) excludeBits |= (1 << decalLayer);
        if (ignoreLayer != -1) excludeBits |= (1 << ignoreLayer);

        _groundLayerMask = ~excludeBits;
    }

    /// <summary>
    /// Clears bookkeeping, stops the refill coroutine and closes the gateway; it does not despawn
    /// chunks or pooled objects.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        if (IsServer && NetworkManager.Singleton != null)
        {
            NetworkManager.Singleton.OnClientConnectedCallback -= MovePlayerToStart;
        }

        _activeChunks.Clear();
        _chunkBiomeMap.Clear();
        _chunkIsTransferMap.Clear();
        _chunkPrefabRotations.Clear();
        _chunkPrefabScales.Clear();

        _freeCars.Clear();
        _activeCars.Clear();
        _freeEnemies.Clear();
        _activeEnemies.Clear();
        _recentCarPositions.Clear();
        if (_spawnGradualCoroutine != null)
        {
            StopCoroutine(_spawnGradualCoroutine);
            _spawnGradualCoroutine = null;
        }
        _isGatewayActive = false;
        _transferChunk1 = null;
        _transferChunk2 = null;
    }

    /// <summary>
    /// Mixes clock ticks with a GUID hash, forces the result non-negative and swaps 0 for 1337,
    /// then publishes it and seeds UnityEngine.Random with it.
    /// </summary>
    public void RerollSessionSeed()
    {
        if (!IsServer) return;
        int seed = (int)(System.DateTime.UtcNow.Ticks & 0x7FFFFFFF) ^ System.Guid.NewGuid().GetHashCode();
        if (seed < 0) seed = -seed;
        if (seed == 0) seed = 1337;
        sessionSeed.Value = seed;
        Random.InitState(seed);
    }

    /// <summary>
    /// Linear search of live chunks by Z range. Bounds are inclusive, so a Z exactly on a seam
    /// returns the rear chunk's biome because the queue runs rear to front. Otherwise it falls back
    /// to the current biome, then to null when there are no biomes.
    /// </summary>
    public BiomeData GetBiomeAtZ(float zPos)
    {
        foreach (Transform chunk in _activeChunks)
        {
            if (chunk != null)
            {
                float chunkStart = chunk.position.z - (chunkLength / 2f);
                float chunkEnd = chunk.position.z + (chunkLength / 2f);
                if (zPos >= chunkStart && zPos <= chunkEnd)
                {
                    if (_chunkBiomeMap.TryGetValue(chunk, out int bIdx) && biomes != null && bIdx >= 0 && bIdx < biomes.Length)
                    {
                        return biomes[bIdx];
                    }
                }
            }
        }
        if (biomes != null && _currentBiomeIndex >= 0 && _currentBiomeIndex < biomes.Length)
        {
            return biomes[_currentBiomeIndex];
        }
        return null;
    }

    /// <summary>
    /// Candidates are indices whose bit is set in NetworkMenu.EnabledBiomeMask: mask 0b101 with
    /// three biomes gives {0, 2}, and with current 0 the result is 2. With nothing enabled it
    /// returns 0; with one enabled it returns that one, even if it is currentIdx.
    /// </summary>
    private int GetRandomEnabledBiomeIndex(int currentIdx = -1)
    {
        if (biomes == null || biomes.Length == 0) return 0;
        
        List<int> validIndices = new List<int>();
        for (int i = 0; i < biomes.Length; i++)
        {
            if ((NetworkMenu.EnabledBiomeMask & (1 << i)) != 0)
            {
                validIndices.Add(i);
            }
        }

        if (validIndices.Count == 0) return 0;
        if (validIndices.Count == 1) return validIndices[0];

        // Исключаем текущий биом для разнообразия, если доступно больше одного
        List<int> alternatives = new List<int>();
        foreach (int idx in validIndices)
        {
            if (idx != currentIdx) alternatives.Add(idx);
        }

        if (alternatives.Count > 0)
        {
            return alternatives[Random.Range(0, alternatives.Count)];
        }

        return validIndices[Random.Range(0, validIndices.Count)];
    }

    /// <summary>
    /// Server entry point for a new match. The reset runs as a coroutine because chunk despawns are
    /// spread over frames.
    /// </summary>
    public void StartMatchGeneration()
    {
        if (!IsServer) return;
        StartCoroutine(ResetMatchAsyncCoroutine());
    }

    /// <summary>
    /// Order matters: gates and the refill coroutine go first, then every active enemy and car
    /// returns to its pool, then chunks are despawned, and only then is a new road generated,
    /// players moved and client progress reset.
    /// </summary>
    private IEnumerator ResetMatchAsyncCoroutine()
    {
        RerollSessionSeed();

        if (FogZoneManager.Instance != null)
        {
            FogZoneManager.Instance.ResetFogStateServer();
        }
        
        // The gate and blockade are despawned so GenerateInitialHighway and SpawnChunk can build
        // new ones; SpawnChunk builds a gate only while _spawnedForwardGate is null.
        if (_spawnedBlockade != null && _spawnedBlockade.IsSpawned)
        {
            _spawnedBlockade.Despawn(true);
            _spawnedBlockade = null;
        }

        if (_spawnGradualCoroutine != null)
        {
            StopCoroutine(_spawnGradualCoroutine);
            _spawnGradualCoroutine = null;
        }
        if (_spawnedForwardGate != null && _spawnedForwardGate.IsSpawned)
        {
            _spawnedForwardGate.Despawn(true);
            _spawnedForwardGate = null;
        }
        _isGatewayActive = false;
        _transferChunk1 = null;
        _transferChunk2 = null;
        isAwaitingOperativesAtGateway.Value = false;
        operativesAtGatewayCount.Value = 0;
        totalOperativesCount.Value = 0;

        // Walks backwards like RecycleObjects; null entries are simply dropped by the Clear that
        // follows.
        for (int i = _activeEnemies.Count - 1; i >= 0; i--)
        {
            Transform e = _activeEnemies[i];
            if (e != null)
            {
                // The agent is switched off before the enemy is parked at Y -1000, far from any
                // NavMesh.
                NavMeshAgent agent = e.GetComponent<NavMeshAgent>();
                if (agent != null) agent.enabled = false;

                NetworkTransform nt = e.GetComponent<NetworkTransform>();
                if (nt != null)
                {
                    nt.Teleport(new Vector3(0, -1000f, 0), Quaternion.identity, e.localScale);
                }

                LootContainer lc = e.GetComponent<LootContainer>();
                if (lc != null) lc.isSearchable.Value = false;

                EnemyAI ai = e.GetComponent<EnemyAI>();
                if (ai != null) ai.OnReturnToPool();

                _freeEnemies.Enqueue(e);
            }
        }
        _activeEnemies.Clear();

        for (int i = _activeCars.Count - 1; i >= 0; i--)
        {
            Transform c = _activeCars[i];
            if (c != null)
            {
                NetworkTransform nt = c.GetComponent<NetworkTransform>();
                if (nt != null)
                {
                    nt.Teleport(new Vector3(0, -1000f, 0), Quaternion.identity, c.localScale);
                }

                LootContainer lc = c.GetComponent<LootContainer>();
                if (lc != null && IsServer) lc.isSearchable.Value = false;

                CarNavObstacle cno = c.GetComponent<CarNavObstacle>();
                if (cno != null) cno.DisableCarving();
                
                ProceduralCarColliders pcc = c.GetComponent<ProceduralCarColliders>();
                if (pcc != null) pcc.DisableColliders();

                _freeCars.Enqueue(c);
            }
        }
        _activeCars.Clear();
        _recentCarPositions.Clear();

        int deletedCounter = 0;
        // Despawns two chunks per frame; a 7-chunk road yields three times before the loop ends.
        while (_activeChunks.Count > 0)
        {
            Transform chunk = _activeChunks.Dequeue();
            if (chunk != null)
            {
                NetworkObject nChunk = chunk.GetComponent<NetworkObject>();
                if (nChunk != null && nChunk.IsSpawned)
                {
                    nChunk.Despawn(true);
                }
            }

            deletedCounter++;
            if (deletedCounter % 2 == 0)
            {
                yield return null;
            }
        }
        
        _chunkBiomeMap.Clear();
        _chunkIsTransferMap.Clear();
        _chunkPrefabRotations.Clear();
        _chunkPrefabScales.Clear();

        // runDistance restarts at 0 here; the per-client counters are reset by the RPC at the end.
        runDistance.Value = 0f;
        _highestZReached = 5f;
        _transitionStep = TransitionStep.None;

        // With the seed rerolled and the maps cleared, the new road starts from a fresh biome and
        // layout.
        GenerateInitialHighway();

        foreach (NetworkClient client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client != null && client.PlayerObject != null)
            {
                MovePlayerToStart(client.ClientId);
            }
        }

        ResetLocalProgressClientRpc();
    }

    [ClientRpc]
    private void ResetLocalProgressClientRpc()
    {
        _highestLocalZ = 5f;
        localDistance = 0f;
        _awardedMeters = 0;
    }

    [ClientRpc]
    private void UpdateLoadingTextClientRpc(string stageText)
    {
        if (LoadingScreen.Instance != null)
        {
            LoadingScreen.Instance.UpdateText(stageText);
        }
    }

    /// <summary>
    /// Places the client 10 units behind the best Z reached, never before Z 5, with X taken from
    /// the client ID: IDs 0 to 3 give -3, -1, 1 and 3, repeating every four. Only the target client
    /// receives the RPC, because the RPC moves the receiver's own player object.
    /// </summary>
    private void MovePlayerToStart(ulong clientId)
    {
        if (!IsServer) return;

        float startZ = Mathf.Max(5f, _highestZReached - 10f);
        float spawnX = (clientId % 4UL) * 2f - 3f;
        Vector3 targetPos = new Vector3(spawnX, 2f, startZ);

        ClientRpcParams rpcParams = new ClientRpcParams
        {
            Send = new ClientRpcSendParams
            {
                TargetClientIds = new List<ulong> { clientId }
            }
        };
        TeleportPlayerClientRpc(targetPos, rpcParams);
    }

    [ClientRpc]
    private void TeleportPlayerClientRpc(Vector3 targetPos, ClientRpcParams rpcParams = default)
    {
        // The CharacterController is switched off around the move so it cannot override the new
        // position. The NetworkTransform teleport is issued as well so the jump is not
        // interpolated.
        if (NetworkManager.Singleton.LocalClient.PlayerObject != null)
        {
            GameObject player = NetworkManager.Singleton.LocalClient.PlayerObject.gameObject;
            CharacterController cc = player.GetComponent<CharacterController>();
            if (cc != null) cc.enabled = false;
            
            player.transform.position = targetPos;

            NetworkTransform nt = player.GetComponent<NetworkTransform>();
            if (nt != null) nt.Teleport(targetPos, Quaternion.identity, player.transform.localScale);
            
            if (cc != null) cc.enabled = true;
        }
    }

    /// <summary>
    /// Each pooled car is a random prefab, network-spawned at Y -1000 and recorded with its prefab
    /// rotation.
    /// </summary>
    private void InitializeCarPool()
    {
        if (carPrefabs == null || carPrefabs.Length == 0) return;
        
        for (int i = 0; i < totalCarsInPool; i++)
        {
            GameObject prefab = carPrefabs[Random.Range(0, carPrefabs.Length)];
            GameObject carObj = Instantiate(prefab, new Vector3(0, -1000f, 0), prefab.transform.rotation);
            carObj.GetComponent<NetworkObject>().Spawn();
            _carPrefabRotations[carObj.transform] = prefab.transform.rotation;
            _freeCars.Enqueue(carObj.transform);
        }
    }

    private void InitializeEnemyPool()
    {
        if (enemyPrefab == null) return;
        
        // The prefab is deactivated while cloning so each clone starts inactive and its agent can
        // be disabled before the clone first wakes; the prefab's own active state is restored
        // afterwards.
        bool originalActiveSelf = enemyPrefab.activeSelf;
        enemyPrefab.SetActive(false);
        
        for (int i = 0; i < totalEnemiesInPool; i++)
        {
            GameObject e = Instantiate(enemyPrefab, new Vector3(0, -1000f, 0), Quaternion.identity);
            
            // Отключаем NavMeshAgent до спавна в сети
            NavMeshAgent agent = e.GetComponent<NavMeshAgent>();
            if (agent != null) agent.enabled = false;

            e.SetActive(true);
            e.GetComponent<NetworkObject>().Spawn();
            _freeEnemies.Enqueue(e.transform);
        }
        
        enemyPrefab.SetActive(originalActiveSelf);
    }

    /// <summary>
    /// Returns the first live pooled car, discarding destroyed entries. When none is left it spawns
    /// a new random prefab, or returns null without prefabs. The caller must add the car to
    /// _activeCars.
    /// </summary>
    private Transform GetOrCreateCar()
    {
        while (_freeCars.Count > 0)
        {
            Transform t = _freeCars.Dequeue();
            if (t != null) return t;
        }
        
        if (carPrefabs != null && carPrefabs.Length > 0)
        {
            int prefabIdx = Random.Range(0, carPrefabs.Length);
            GameObject prefab = carPrefabs[prefabIdx];
            GameObject carObj = Instantiate(prefab, new Vector3(0, -1000f, 0), prefab.transform.rotation);
            carObj.GetComponent<NetworkObject>().Spawn();
            _carPrefabRotations[carObj.transform] = prefab.transform.rotation;
            return carObj.transform;
        }
        
        return null;
    }

    /// <summary>
    /// Enemy counterpart of GetOrCreateCar, using the same inactive-prefab step so the agent is off
    /// before the new object wakes.
    /// </summary>
    private Transform GetOrCreateEnemy()
    {
        while (_freeEnemies.Count > 0)
        {
            Transform t = _freeEnemies.Dequeue();
            if (t != null) return t;
        }
        
        if (enemyPrefab != null)
        {
            bool originalActiveSelf = enemyPrefab.activeSelf;
            enemyPrefab.SetActive(false);
            GameObject enemyObj = Instantiate(enemyPrefab, new Vector3(0, -1000f, 0), Quaternion.identity);
            enemyPrefab.SetActive(originalActiveSelf);

            // Отключаем NavMeshAgent до спавна в сети
            NavMeshAgent agent = enemyObj.GetComponent<NavMeshAgent>();
            if (agent != null) agent.enabled = false;

            enemyObj.SetActive(true);
            enemyObj.GetComponent<NetworkObject>().Spawn();
            return enemyObj.transform;
        }
        
        return null;
    }

    /// <summary>
    /// Yields the biome and transfer flag for the next chunk and advances the biome schedule. When
    /// the countdown runs out and another biome is enabled, it returns a transfer chunk of the
    /// current biome and sets ExitCurrent. The following call returns a transfer chunk of the new
    /// biome, makes that biome current and draws a new countdown. A change therefore produces two
    /// transfer chunks in a row, which SpawnChunk records as _transferChunk1 and _transferChunk2.
    /// </summary>
    private void GetNextChunkToSpawn(out int targetBiome, out bool isTransfer)
    {
        if (_transitionStep == TransitionStep.ExitCurrent)
        {
            targetBiome = _nextBiomeIndex;
            isTransfer = true;
            _currentBiomeIndex = _nextBiomeIndex;
            // maxChunks + 1 because integer Range excludes its upper bound, so min 3 and max 5
            // give 3, 4 or 5 chunks.
            _chunksUntilNextBiome = Random.Range(biomes[_currentBiomeIndex].minChunks, biomes[_currentBiomeIndex].maxChunks + 1);
            _transitionStep = TransitionStep.None;
            return;
        }

        _chunksUntilNextBiome--;

        // With a single biome the countdown just keeps falling below zero and no transfer is made.
        if (_chunksUntilNextBiome <= 0 && biomes != null && biomes.Length > 1)
        {
            int nextRandom = GetRandomEnabledBiomeIndex(_currentBiomeIndex);

            if (nextRandom != _currentBiomeIndex)
            {
                _nextBiomeIndex = nextRandom;
                targetBiome = _currentBiomeIndex;
                isTransfer = true;
                _transitionStep = TransitionStep.ExitCurrent;
                return;
            }
            else
            {
                // The draw came back with the same biome (only one enabled), so the countdown
                // restarts instead of switching.
                _chunksUntilNextBiome = Random.Range(biomes[_currentBiomeIndex].minChunks, biomes[_currentBiomeIndex].maxChunks + 1);
            }
        }
        
        targetBiome = _currentBiomeIndex;
        isTransfer = false;
    }

    /// <summary>
    /// The first chunk is centred at Z 0 and the blockade stands at its rear edge, -chunkLength / 2
    /// plus the offset. Chunk 0 gets no cars, so the start area stays clear.
    /// </summary>
    private void GenerateInitialHighway()
    {
        if (startBlockadePrefab != null)
        {
            Vector3 bPos = new Vector3(0, 0, -chunkLength / 2f + blockadeOffsetZ);
            Quaternion bRot = Quaternion.Euler(startBlockadeRotation);
            GameObject obj = Instantiate(startBlockadePrefab, bPos, bRot);
            _spawnedBlockade = obj.GetComponent<NetworkObject>();
            if (_spawnedBlockade != null)
            {
                _spawnedBlockade.Spawn();
            }
        }

        if (biomes != null && biomes.Length > 0)
        {
            _currentBiomeIndex = GetRandomEnabledBiomeIndex(-1);
            _chunksUntilNextBiome = Random.Range(biomes[_currentBiomeIndex].minChunks, biomes[_currentBiomeIndex].maxChunks + 1);
            _transitionStep = TransitionStep.None;
        }

        for (int i = 0; i < initialChunks; i++)
        {
            float zPos = i * chunkLength;
            int spawnBiomeIdx;
            bool isTransfer;
            GetNextChunkToSpawn(out spawnBiomeIdx, out isTransfer);

            GameObject spawnedChunk = SpawnChunk(zPos, spawnBiomeIdx, isTransfer);
            bool blockCarsSpawn = (i == 0); 
            SpawnCarsOnChunk(zPos, spawnedChunk, blockCarsSpawn);
        }
    }

    /// <summary>
    /// Picks a transfer or normal prefab of the biome, falls back to a normal one, and returns null
    /// if the biome has neither. Normal chunks are flipped 180° about Y half the time, composed
    /// with the prefab rotation; transfer chunks never are. Scale is forced positive, so a mirrored
    /// prefab is laid down unmirrored.
    /// </summary>
    private GameObject SpawnChunk(float zPos, int biomeIdx, bool isTransfer = false)
    {
        if (biomes == null || biomes.Length == 0) return null;
        // An out-of-range index quietly uses biome 0.
        if (biomeIdx < 0 || biomeIdx >= biomes.Length) biomeIdx = 0;

        BiomeData bData = biomes[biomeIdx];
        GameObject prefabToSpawn = isTransfer ? bData.GetRandomTransferChunkPrefab() : bData.GetRandomChunkPrefab();
        if (prefabToSpawn == null)
        {
            prefabToSpawn = bData.GetRandomChunkPrefab();
        }
        if (prefabToSpawn == null) return null;

        Quaternion originalPrefabRotation = prefabToSpawn.transform.rotation;
        Vector3 originalPrefabScale = prefabToSpawn.transform.localScale;
        Quaternion randomRot = !isTransfer && Random.value > 0.5f ? Quaternion.AngleAxis(180f, Vector3.up) : Quaternion.identity;
        Quaternion targetRot = randomRot * originalPrefabRotation;

        Vector3 positiveScale = new Vector3(Mathf.Abs(originalPrefabScale.x), Mathf.Abs(originalPrefabScale.y), Mathf.Abs(originalPrefabScale.z));

        GameObject chunkObj = Instantiate(prefabToSpawn, new Vector3(0, 0, zPos), targetRot);
        chunkObj.transform.localScale = positiveScale;
        NetworkObject networkChunk = chunkObj.GetComponent<NetworkObject>();
        networkChunk.Spawn();
        _activeChunks.Enqueue(chunkObj.transform);
        
        _chunkBiomeMap[chunkObj.transform] = biomeIdx;
        _chunkIsTransferMap[chunkObj.transform] = isTransfer;
        _chunkPrefabRotations[chunkObj.transform] = originalPrefabRotation;
        _chunkPrefabScales[chunkObj.transform] = positiveScale;

        BiomeTrigger trigger = chunkObj.GetComponentInChildren<BiomeTrigger>();
        if (trigger != null)
        {
            trigger.biomeType = bData.biomeType;
        }

        // The second transfer chunk decides the gateway. With more than one connected client, a
        // blockade prefab and no gate already up, a reversed blockade is spawned at its forward
        // edge and the gateway starts. Otherwise both references are dropped so the next change
        // starts fresh.
        if (isTransfer)
        {
            if (_transferChunk1 == null)
            {
                _transferChunk1 = chunkObj.transform;
            }
            else if (_transferChunk2 == null)
            {
                _transferChunk2 = chunkObj.transform;

                if (NetworkManager.Singleton != null && NetworkManager.Singleton.ConnectedClientsList != null && NetworkManager.Singleton.ConnectedClientsList.Count > 1 && startBlockadePrefab != null && _spawnedForwardGate == null)
                {
                    // For a transfer chunk at Z 300 with length 50 and offset 0, the gate stands
                    // at Z 325, the seam with the following chunk.
                    float forwardGateZ = zPos + chunkLength / 2f - blockadeOffsetZ;
                    Vector3 bPos = new Vector3(0, 0, forwardGateZ);
                    Quaternion bRot = Quaternion.Euler(startBlockadeRotation.x, startBlockadeRotation.y + 180f, startBlockadeRotation.z);
                    GameObject gateObj = Instantiate(startBlockadePrefab, bPos, bRot);
                    _spawnedForwardGate = gateObj.GetComponent<NetworkObject>();
                    if (_spawnedForwardGate != null)
                    {
                        _spawnedForwardGate.Spawn();
                    }
                    
                    _isGatewayActive = true;
                    // Cached rear edge of the first transfer chunk; Update uses it when that
                    // chunk's transform is gone.
                    _gatewayTransferStartPosZ = _transferChunk1.position.z - chunkLength / 2f + blockadeOffsetZ;
                    _gatewayForwardGateZ = forwardGateZ;
                }
                else
                {
                    _isGatewayActive = false;
                    isAwaitingOperativesAtGateway.Value = false;
                    _transferChunk1 = null;
                    _transferChunk2 = null;
                }
            }
        }

        return chunkObj;
    }

    /// <summary>
    /// Runs on every peer. First the local distance and coin tally, then, on the server only, run
    /// progress, the safe-zone front, the gateway check and chunk recycling.
    /// </summary>
    private void Update()
    {
        if (NetworkManager.Singleton == null || NetworkManager.Singleton.ShutdownInProgress) return;

        if (NetworkManager.Singleton.LocalClient != null && NetworkManager.Singleton.LocalClient.PlayerObject != null)
        {
            float currentLocalZ = NetworkManager.Singleton.LocalClient.PlayerObject.transform.position.z;
            if (currentLocalZ > _highestLocalZ)
            {
                // Only gains beyond the best Z count, so walking back and forward again earns
                // nothing twice.
                float diff = currentLocalZ - _highestLocalZ;
                _highestLocalZ = currentLocalZ;
                localDistance += diff;

                int newMeters = Mathf.FloorToInt(localDistance);
                if (newMeters > _awardedMeters)
                {
                    // Each whole metre pays 1 to 5 coins (integer Range excludes 6). Going from
                    // 2.9 to 5.1 metres crosses metres 3, 4 and 5: three rolls worth 3 to 15 coins
                    // in total.
                    int deltaMeters = newMeters - _awardedMeters;
                    _awardedMeters = newMeters;

                    if (EconomyManager.Instance != null)
                    {
                        int earnedMoney = 0;
                        for (int m = 0; m < deltaMeters; m++)
                        {
                            earnedMoney += Random.Range(1, 6);
                        }
                        EconomyManager.Instance.AddMoneyLocal(earnedMoney);
                    }
                }

                // The profile record holds the best local distance seen in any run.
                if (localDistance > EconomyManager.Profile.maxDistanceRecord)
                {
                    EconomyManager.Profile.maxDistanceRecord = localDistance;
                }
            }
        }

        // Everything below runs on the server only and needs at least one live chunk.
        if (!IsServer || _activeChunks.Count == 0) return;

        // minZ is the rearmost player, which gates recycling; maxZ is the leader, which drives
        // runDistance.
        float minZ = float.MaxValue;
        float maxZ = -1000f;
        bool foundAnyPlayer = false;

        foreach (NetworkClient client in NetworkManager.Singleton.ConnectedClientsList)
        {
            if (client != null && client.PlayerObject != null && client.PlayerObject.gameObject != null)
            {
                float pz = client.PlayerObject.transform.position.z;
                maxZ = Mathf.Max(maxZ, pz);
                minZ = Mathf.Min(minZ, pz);
                foundAnyPlayer = true;
            }
        }

        if (!foundAnyPlayer) return;

        if (maxZ > _highestZReached)
        {
            float diff = maxZ - _highestZReached;
            _highestZReached = maxZ;
            // runDistance grows only with the leader's new best Z; a match reset puts
            // _highestZReached back to 5.
            runDistance.Value += diff;
        }

        float maxSpawnedZ = -1000f;
        foreach (Transform chunk in _activeChunks)
        {
            if (chunk != null)
            {
                maxSpawnedZ = Mathf.Max(maxSpawnedZ, chunk.position.z);
            }
        }
        // Uses the furthest chunk centre, not its far edge, so for length 50 the front lies 20 +
        // 25 = 45 units before the road ends.
        safeZoneFrontZ.Value = maxSpawnedZ - 20f;

        if (_isGatewayActive)
        {
            int totalOps = 0;
            int opsAtGateway = 0;
            float gateTriggerZ = _transferChunk1 != null ? (_transferChunk1.position.z - chunkLength / 2f + blockadeOffsetZ + 1.0f) : (_gatewayTransferStartPosZ + 1.0f);

            foreach (NetworkClient client in NetworkManager.Singleton.ConnectedClientsList)
            {
                if (client != null && client.PlayerObject != null && client.PlayerObject.gameObject != null)
                {
                    PlayerCombat pc = client.PlayerObject.GetComponent<PlayerCombat>();
                    // Players with no HP who are not downed are left out of the count, so only
                    // living or downed players must reach the gate.
                    if (pc != null && pc.currentHP.Value <= 0 && !pc.isDowned.Value)
                        continue; 

                    totalOps++;
                    float pZ = client.PlayerObject.transform.position.z;
                    if (pZ >= gateTriggerZ)
                    {
                        opsAtGateway++;
                    }
                }
            }

            if (totalOps > 0)
            {
                // Everyone across triggers the breach. Some across publishes the waiting flag and
                // counts to clients, for example 2 of 3. Nobody across clears the flag.
                if (opsAtGateway >= totalOps)
                {
                    CompleteGatewayBreach();
                }
                else if (opsAtGateway > 0)
                {
                    isAwaitingOperativesAtGateway.Value = true;
                    operativesAtGatewayCount.Value = opsAtGateway;
                    totalOperativesCount.Value = totalOps;
                }
                else
                {
                    isAwaitingOperativesAtGateway.Value = false;
                }
            }
            return; 
        }

        // Recycling starts only once the road holds its full chunk count, which also lets a
        // running refill finish first.
        if (_activeChunks.Count < initialChunks) return;

        Transform oldChunk = _activeChunks.Peek();
        // A destroyed chunk at the head is dropped, one per frame.
        if (oldChunk == null) 
        {
            _activeChunks.Dequeue();
            return;
        }

        float oldChunkEnd = oldChunk.position.z + chunkLength / 2f;

        // For length 50 with the head chunk at Z 0, the rearmost player must pass Z 40 for this
        // guard and Z 75 for the next, so the head chunk is recycled once the last player leaves
        // the chunk after it.
        if (minZ < oldChunkEnd + 15f) return;

        if (minZ > oldChunk.position.z + chunkLength * 1.5f) 
        {
            _activeChunks.Dequeue();

            // The new chunk goes one length past the current front, keeping the chunks contiguous.
            float newZPos = maxSpawnedZ + chunkLength;
            int nextBiome;
            bool isTransferNext;
            GetNextChunkToSpawn(out nextBiome, out isTransferNext);

            int oldBiomeIdx = _chunkBiomeMap.ContainsKey(oldChunk) ? _chunkBiomeMap[oldChunk] : -1;
            bool wasTransfer = _chunkIsTransferMap.TryGetValue(oldChunk, out bool val) && val;

            // Same biome and neither chunk a transfer: the old chunk is teleported to the front
            // with a fresh random flip instead of being despawned. Every other case despawns it
            // and spawns a new prefab.
            if (oldBiomeIdx == nextBiome && !wasTransfer && !isTransferNext)
            {
                Quaternion prefabRot = _chunkPrefabRotations.ContainsKey(oldChunk) ? _chunkPrefabRotations[oldChunk] : oldChunk.rotation;
                Quaternion randomRot = Random.value > 0.5f ? Quaternion.AngleAxis(180f, Vector3.up) : Quaternion.identity;
                Quaternion tRot = randomRot * prefabRot;
                Vector3 tScale = _chunkPrefabScales.ContainsKey(oldChunk) ? _chunkPrefabScales[oldChunk] : oldChunk.localScale;

                NetworkTransform nt = oldChunk.GetComponent<NetworkTransform>();
                if (nt != null)
                {
                    nt.Teleport(new Vector3(0, 0, newZPos), tRot, tScale);
                }
                else
                {
                    oldChunk.position = new Vector3(0, 0, newZPos);
                    oldChunk.rotation = tRot;
                    oldChunk.localScale = tScale;
                }

                BiomeTrigger trigger = oldChunk.GetComponentInChildren<BiomeTrigger>();
                if (trigger != null && nextBiome >= 0 && nextBiome < biomes.Length)
                {
                    trigger.biomeType = biomes[nextBiome].biomeType;
                }

                // Enqueued at the back so the queue stays ordered rear to front.
                _activeChunks.Enqueue(oldChunk);
                SpawnCarsOnChunk(newZPos, oldChunk.gameObject, false);
            }
            else
            {
                // Map entries are removed before the despawn so no destroyed transform stays
                // behind as a key.
                _chunkBiomeMap.Remove(oldChunk);
                _chunkIsTransferMap.Remove(oldChunk);
                _chunkPrefabRotations.Remove(oldChunk);
                _chunkPrefabScales.Remove(oldChunk);

                if (oldChunk != null)
                {
                    oldChunk.GetComponent<NetworkObject>().Despawn(true);
                }
                GameObject newChunkObj = SpawnChunk(newZPos, nextBiome, isTransferNext);
                SpawnCarsOnChunk(newZPos, newChunkObj, false);
            }

            // The rear blockade follows the new head chunk to its rear edge, closing the road
            // behind the rearmost player.
            if (_activeChunks.Count > 0)
            {
                Transform newFirstChunk = _activeChunks.Peek();
                if (newFirstChunk != null && _spawnedBlockade != null && _spawnedBlockade.IsSpawned)
                {
                    float newBZ = newFirstChunk.position.z - chunkLength / 2f + blockadeOffsetZ;
                    Vector3 bPos = new Vector3(0, 0, newBZ);
                    Quaternion bRot = Quaternion.Euler(startBlockadeRotation);

                    NetworkTransform nt = _spawnedBlockade.GetComponent<NetworkTransform>();
                    if (nt != null)
                    {
                        nt.Teleport(bPos, bRot, Vector3.one);
                    }
                    else
                    {
                        _spawnedBlockade.transform.position = bPos;
                        _spawnedBlockade.transform.rotation = bRot;
                    }
                }
            }

            // Cars, enemies and loot more than 50 units behind the rearmost player go back to
            // pools or are despawned.
            RecycleObjects(minZ - 50f); 
        }
    }

    /// <summary>
    /// Runs when every counted player is past the gate line. It drops the forward gate, moves the
    /// rear blockade up to the first transfer chunk's rear edge, removes every chunk centred behind
    /// that edge and recycles objects up to 2 units past it. The queue then holds fewer than
    /// initialChunks, so a coroutine refills it one chunk every 0.15 seconds.
    /// </summary>
    private void CompleteGatewayBreach()
    {
        _isGatewayActive = false;
        isAwaitingOperativesAtGateway.Value = false;

        if (_spawnedForwardGate != null && _spawnedForwardGate.IsSpawned)
        {
            _spawnedForwardGate.Despawn(true);
            _spawnedForwardGate = null;
        }

        if (_transferChunk1 != null)
        {
            float gateZ = _transferChunk1.position.z - chunkLength / 2f + blockadeOffsetZ;
            Vector3 bPos = new Vector3(0, 0, gateZ);
            Quaternion bRot = Quaternion.Euler(startBlockadeRotation);

            if (_spawnedBlockade != null && _spawnedBlockade.IsSpawned)
            {
                NetworkTransform nt = _spawnedBlockade.GetComponent<NetworkTransform>();
                if (nt != null)
                {
                    nt.Teleport(bPos, bRot, Vector3.one);
                }
                else
                {
                    _spawnedBlockade.transform.position = bPos;
                    _spawnedBlockade.transform.rotation = bRot;
                }
            }
        }

        if (_transferChunk1 != null)
        {
            // The 1-unit margin keeps the first transfer chunk itself, whose centre is 1 unit past
            // this Z, out of the trim.
            float transferEnd = _transferChunk1.position.z - 1.0f;
            while (_activeChunks.Count > 0 && _activeChunks.Peek() != null && _activeChunks.Peek().position.z < transferEnd)
            {
                Transform trash = _activeChunks.Dequeue();
                if (trash != null)
                {
                    _chunkBiomeMap.Remove(trash);
                    _chunkIsTransferMap.Remove(trash);
                    _chunkPrefabRotations.Remove(trash);
                    _chunkPrefabScales.Remove(trash);

                    NetworkObject no = trash.GetComponent<NetworkObject>();
                    if (no != null && no.IsSpawned)
                    {
                        no.Despawn(true);
                    }
                    else
                    {
                        Destroy(trash.gameObject);
                    }
                }
            }
            float recycleThreshold = _transferChunk1.position.z - chunkLength / 2f + blockadeOffsetZ;
            RecycleObjects(recycleThreshold + 2.0f);
        }

        _transferChunk1 = null;
        _transferChunk2 = null;

        if (_spawnGradualCoroutine != null)
        {
            StopCoroutine(_spawnGradualCoroutine);
        }
        // Any running refill is stopped first, so only one coroutine appends chunks at a time.
        _spawnGradualCoroutine = StartCoroutine(SpawnRemainingChunksGradually());
    }

    /// <summary>
    /// Appends chunks at the front until the queue reaches initialChunks, one per 0.15 s, moving
    /// the safe-zone front along with each. After a breach leaves 3 of 7, four chunks arrive over
    /// roughly half a second.
    /// </summary>
    private IEnumerator SpawnRemainingChunksGradually()
    {
        while (_activeChunks.Count < initialChunks)
        {
            float maxSpawnedZ = -1000f;
            foreach (Transform chunk in _activeChunks)
            {
                if (chunk != null)
                {
                    maxSpawnedZ = Mathf.Max(maxSpawnedZ, chunk.position.z);
                }
            }

            float newZ = maxSpawnedZ + chunkLength;
            int spawnBiomeIdx;
            bool isTransferNext;
            GetNextChunkToSpawn(out spawnBiomeIdx, out isTransferNext);
            
            GameObject newChunk = SpawnChunk(newZ, spawnBiomeIdx, isTransferNext);
            SpawnCarsOnChunk(newZ, newChunk, false);
            
            safeZoneFrontZ.Value = newZ - 20f;

            yield return new WaitForSeconds(0.15f);
        }
        _spawnGradualCoroutine = null;
    }

    /// <summary>
    /// Enemies behind the threshold or below Y -100, and cars behind the threshold, are parked at Y
    /// -1000 and returned to the free queues; null entries are just dropped. Walking backwards
    /// keeps RemoveAt from skipping entries. On the server, loose pickups and non-pooled loot
    /// containers behind the threshold are despawned.
    /// </summary>
    private void RecycleObjects(float zThreshold)
    {
        for (int i = _activeEnemies.Count - 1; i >= 0; i--)
        {
            Transform e = _activeEnemies[i];
            if (e == null)
            {
                _activeEnemies.RemoveAt(i);
                continue;
            }
            
            if (e.position.z < zThreshold || e.position.y < -100f)
            {
                NetworkTransform nt = e.GetComponent<NetworkTransform>();
                if (nt != null) nt.Teleport(new Vector3(0, -1000f, 0), Quaternion.identity, e.localScale);
                
                EnemyAI ai = e.GetComponent<EnemyAI>();
                if (ai != null) ai.OnReturnToPool();
                
                _activeEnemies.RemoveAt(i);
                _freeEnemies.Enqueue(e);
            }
        }

        for (int i = _activeCars.Count - 1; i >= 0; i--)
        {
            Transform c = _activeCars[i];
            if (c == null)
            {
                _activeCars.RemoveAt(i);
                continue;
            }
            
            if (c.position.z < zThreshold)
            {
                NetworkTransform nt = c.GetComponent<NetworkTransform>();
                if (nt != null) nt.Teleport(new Vector3(0, -1000f, 0), Quaternion.identity, c.localScale);
                
                LootContainer lc = c.GetComponent<LootContainer>();
                if (lc != null && IsServer) lc.isSearchable.Value = false;

                CarNavObstacle cno = c.GetComponent<CarNavObstacle>();
                if (cno != null) cno.DisableCarving();

                ProceduralCarColliders pcc = c.GetComponent<ProceduralCarColliders>();
                if (pcc != null) pcc.DisableColliders();

                _activeCars.RemoveAt(i);
                _freeCars.Enqueue(c);
            }
        }

        if (IsServer)
        {
            PickupItem[] pickups = FindObjectsByType<PickupItem>(FindObjectsSortMode.None);
            foreach (PickupItem p in pickups)
            {
                if (p != null && p.transform.position.z < zThreshold)
                {
                    NetworkObject nObj = p.GetComponent<NetworkObject>();
                    if (nObj != null && nObj.IsSpawned)
                    {
                        nObj.Despawn(true);
                    }
                    else
                    {
                        Destroy(p.gameObject);
                    }
                }
            }

            LootContainer[] containers = FindObjectsByType<LootContainer>(FindObjectsSortMode.None);
            foreach (LootContainer lc in containers)
            {
                // Cars carry CarSeats and enemies carry EnemyAI and both are pooled, so only other
                // loot containers are despawned here. Both scans search the whole scene on each call.
                if (lc != null && lc.GetComponent<CarSeats>() == null && lc.GetComponent<EnemyAI>() == null)
                {
                    if (lc.transform.position.z < zThreshold)
                    {
                        NetworkObject nObj = lc.GetComponent<NetworkObject>();
                        if (nObj != null && nObj.IsSpawned)
                        {
                            nObj.Despawn(true);
                        }
                        else
                        {
                            Destroy(lc.gameObject);
                        }
                    }
                }
            }
        }

        // Spacing checks only need positions still near the road, so older ones are dropped here.
        _recentCarPositions.RemoveAll(pos => pos.z < zThreshold);
    }

    /// <summary>
    /// Server-side fill for one chunk: lanes from the chunk's ChunkSettings or defaults, a traffic
    /// pattern, then grass and a scenery seed.
    /// </summary>
    private void SpawnCarsOnChunk(float chunkZ, GameObject chunkObj, bool blockCars)
    {
        if (blockCars) return; 

        // Used when the chunk has no ChunkSettings; they equal that component's own defaults.
        float[] chunkLanes = new float[] { -5.5f, -3.3f, -1.2f, 1.2f, 3.3f, 5.5f };
        if (chunkObj != null)
        {
            ChunkSettings settings = chunkObj.GetComponent<ChunkSettings>();
            if (settings != null)
            {
                chunkLanes = settings.GetNormalizedWorldLanes();
            }
        }

        int totalPatterns = System.Enum.GetValues(typeof(HighwayPattern)).Length;
        int patternIdx = Random.Range(0, totalPatterns);

        // Stepping to the next index avoids a repeat: with 7 patterns, a repeated 6 becomes 0.
        if (patternIdx == _lastPatternIndex)
        {
            patternIdx = (patternIdx + 1) % totalPatterns;
        }
        _lastPatternIndex = patternIdx;

        HighwayPattern chosenPattern = (HighwayPattern)patternIdx;

        ExecuteTrafficPattern(chunkZ, chunkLanes, chosenPattern);

        // Pushes the cars' new transforms into the physics scene so physics queries later in the
        // frame see them.
        Physics.SyncTransforms(); 

        if (chunkObj != null)
        {
            GrassSpawner gs = chunkObj.GetComponent<GrassSpawner>();
            if (gs != null)
            {
                gs.GenerateGrassServer();
            }

            ChunkScenery scenery = chunkObj.GetComponent<ChunkScenery>();
            if (scenery != null && IsServer)
            {
                // The chunk Z plus (sessionSeed % 10000) × 19.33 plus a random 10 to 9999; for
                // seed 123456 the middle term is 3456 × 19.33 ≈ 66804.
                float randomOffset = (sessionSeed.Value % 10000) * 19.33f + Random.Range(10f, 9999f);
                float chunkSeed = chunkZ + randomOffset;
                scenery.chunkZSeed.Value = chunkSeed;
            }
        }
    }

    /// <summary>
    /// Fills one chunk's Z span [chunkZ − half length, chunkZ + half length] according to the
    /// pattern. Cars in negative-X lanes get yaw 180 and positive ones 0, before jitter.
    /// </summary>
    private void ExecuteTrafficPattern(float chunkZ, float[] chunkLanes, HighwayPattern pattern)
    {
        float halfLength = chunkLength * 0.5f;
        float startZ = chunkZ - halfLength;
        float endZ = chunkZ + halfLength;

        // The phase and frequency serve SerpentineSlalom, the blockage lane OrderlyEvacuation and
        // the target lane FunnelChokepoint; they are drawn whichever pattern runs.
        float phase = Random.Range(0f, 2f * Mathf.PI);
        float sineFreq = Random.Range(1.0f, 1.35f);

        int blockageLaneIndex = Random.Range(0, chunkLanes.Length);
        float funnelTargetLane = chunkLanes[Random.Range(1, chunkLanes.Length - 1)];

        switch (pattern)
        {
            case HighwayPattern.OrderlyEvacuation:
            {
                // 3 or 4 rows; with 4 and length 50, cars sit every 12.5 units from the rear edge
                // in every lane except one random gap lane.
                int numGaps = Random.Range(3, 5); 
                float gapBlockLength = chunkLength / numGaps; 

                for (int l = 0; l < chunkLanes.Length; l++)
                {
                    if (l == blockageLaneIndex) continue; 

                    float lx = chunkLanes[l];
                    float baseRotY = (lx < 0) ? 180f : 0f;

                    // По всей длине чанка равномерно расставляем машины
                    for (int i = 0; i < numGaps; i++)
                    {
                        float zPos = startZ + i * gapBlockLength + Random.Range(-1.0f, 1.0f);
                        float posJitterX = Random.Range(-0.15f, 0.15f);
                        float rotJitter = baseRotY + Random.Range(-3.5f, 3.5f);

                        TrySpawnCar(new Vector3(lx + posJitterX, carYOffset, zPos), rotJitter, chunkZ);
                    }
                }
                break;
            }

            case HighwayPattern.SerpentineSlalom:
            {
                int numRows = Random.Range(3, 6); 
                float rowSpacing = chunkLength / numRows; 

                for (int l = 0; l < chunkLanes.Length; l++)
                {
                    float lx = chunkLanes[l];
                    float baseRotY = (lx < 0) ? 180f : 0f;

                    // Каждый ряд содержит по одной машине (чтобы была только одна машина в ряду на одной линии Z)
                    for (int i = 0; i < numRows; i++)
                    {
                        float zPos = startZ + i * rowSpacing + Random.Range(-1.2f, 1.2f);
                        
                        // Вычисляем целевую ось X (линию движения) через синусоиду
                        float sineX = Mathf.Sin((zPos - startZ) / chunkLength * Mathf.PI * 2f * sineFreq + phase) * 4.2f;

                        // The open path sways ±4.2 across the road over 1 to 1.35 waves per chunk,
                        // and lanes within 2.8 of it stay empty. With the path at 1.0, lanes -1.2,
                        // 1.2 and 3.3 are skipped while -5.5, -3.3 and 5.5 get cars.
                        if (Mathf.Abs(lx - sineX) >= 2.8f) 
                        {
                            float rotJitter = baseRotY + Random.Range(-12f, 12f);
                            TrySpawnCar(new Vector3(lx + Random.Range(-0.25f, 0.25f), carYOffset, zPos), rotJitter, chunkZ);
                        }
                    }
                }
                break;
            }

            case HighwayPattern.AccidentPileup:
            {
                // One or two wrecks, evenly spaced; two on length 50 centre near 16.7 and 33.3
                // units in. Each wreck is two cars 5.6 apart in Z on an inner lane, turned sharply
                // off the lane. One edge lane is then left empty at both ends of the chunk.
                int numPileups = Random.Range(1, 3); 
                float pileupSpacing = chunkLength / (numPileups + 1);
                int blockLane = (Random.value > 0.5f) ? 0 : (chunkLanes.Length - 1);

                for (int p = 1; p <= numPileups; p++)
                {
                    float pzPos = startZ + p * pileupSpacing + Random.Range(-2f, 2f);
                    
                    int collisionLane = Random.Range(1, chunkLanes.Length - 1);
                    
                    // Первая машина: целенаправленно крутим в развороте, чтобы была волчком!
                    float rotVal1 = (chunkLanes[collisionLane] < 0) ? Random.Range(130f, 160f) : Random.Range(25f, 60f);
                    TrySpawnCar(new Vector3(chunkLanes[collisionLane] - 0.5f, carYOffset, pzPos - 2.8f), rotVal1, chunkZ);
                    
                    // Вторая машина: целенаправленно крутим в месте столкновения, чтобы завершить волчок!
                    float rotVal2 = (chunkLanes[collisionLane] < 0) ? Random.Range(-130f, -165f) : Random.Range(-35f, -70f);
                    TrySpawnCar(new Vector3(chunkLanes[collisionLane] + 0.6f, carYOffset, pzPos + 2.8f), rotVal2, chunkZ);
                }

                // Остальные машины ставим в начале и в конце чанка в своих полосах
                for (int l = 0; l < chunkLanes.Length; l++)
                {
                    if (l == blockLane) continue; 
                    float lx = chunkLanes[l];
                    float baseRotY = (lx < 0) ? 180f : 0f;
                    
                    TrySpawnCar(new Vector3(lx, carYOffset, startZ + Random.Range(2f, 6f)), baseRotY, chunkZ);
                    TrySpawnCar(new Vector3(lx, carYOffset, endZ - Random.Range(2f, 6f)), baseRotY, chunkZ);
                }
                break;
            }

            case HighwayPattern.FunnelChokepoint:
            {
                // Five rows 10 units apart. In rows within 8 of the chunk centre, lanes within 2.2
                // of the target lane stay open. Otherwise a lane gets a car if it lies within 1.8
                // of a diagonal from the leftmost lane at the rear to the rightmost at the front,
                // or on a coin flip.
                int numWedges = 5; 
                float wedgeLength = chunkLength / numWedges;

                for (int w = 0; w < numWedges; w++)
                {
                    float wedgeZ = startZ + w * wedgeLength + Random.Range(-1f, 1f);
                    
                    for (int l = 0; l < chunkLanes.Length; l++)
                    {
                        float lx = chunkLanes[l];
                        
                        if (Mathf.Abs(lx - funnelTargetLane) < 2.2f && Mathf.Abs(wedgeZ - chunkZ) < 8f)
                        {
                            continue;
                        }

                        float interp = (wedgeZ - startZ) / chunkLength;
                        float targetL = Mathf.Lerp(chunkLanes[0], chunkLanes[chunkLanes.Length - 1], interp);
                        
                        if (Mathf.Abs(lx - targetL) < 1.8f || Random.value < 0.5f)
                        {
                            float baseRotY = (lx < 0) ? 180f : 0f;
                            float rotJitter = baseRotY + Random.Range(-12f, 12f);
                            
                            TrySpawnCar(new Vector3(lx + Random.Range(-0.2f, 0.2f), carYOffset, wedgeZ), rotJitter, chunkZ);
                        }
                    }
                }
                break;
            }

            case HighwayPattern.AlternatingBlockade:
            {
                // Each third of the chunk gets one pair of lanes: left pair, middle pair, right
                // pair. Within a third, two staggered groups sit half a third apart (about 8.3
                // units for length 50), with the second lane 2.5 units further on. Lanes 0–5 are
                // indexed directly, so six lanes are required.
                int numGroups = 2; 
                float groupSpacing = chunkLength / 3f; 

                for (int g = 0; g < numGroups; g++)
                {
                    float gz = startZ + g * (groupSpacing / numGroups) + Random.Range(1f, 3f);
                    TrySpawnCar(new Vector3(chunkLanes[0], carYOffset, gz), 180f + Random.Range(-5f, 5f), chunkZ);
                    TrySpawnCar(new Vector3(chunkLanes[1], carYOffset, gz + 2.5f), 180f + Random.Range(-8f, 8f), chunkZ);
                }

                float midStartZ = startZ + groupSpacing;
                for (int g = 0; g < numGroups; g++)
                {
                    float gz = midStartZ + g * (groupSpacing / numGroups) + Random.Range(1f, 3f);
                    TrySpawnCar(new Vector3(chunkLanes[2], carYOffset, gz), Random.Range(-15f, 15f), chunkZ);
                    TrySpawnCar(new Vector3(chunkLanes[3], carYOffset, gz + 2.5f), Random.Range(-15f, 15f), chunkZ);
                }

                float endGroupStartZ = startZ + groupSpacing * 2f;
                for (int g = 0; g < numGroups; g++)
                {
                    float gz = endGroupStartZ + g * (groupSpacing / numGroups) + Random.Range(1f, 3f);
                    TrySpawnCar(new Vector3(chunkLanes[4], carYOffset, gz), Random.Range(-5f, 5f), chunkZ);
                    TrySpawnCar(new Vector3(chunkLanes[5], carYOffset, gz + 2.5f), Random.Range(-5f, 5f), chunkZ);
                }
                break;
            }

            case HighwayPattern.MixedGridlock:
            {
                // One random lane never gets a car. The lane two to its right (wrapping) gets
                // tight yaw jitter, while the others turn by up to 25°.
                int opposingLane = Random.Range(0, chunkLanes.Length);
                int splitLane = (opposingLane + 2) % chunkLanes.Length; 

                int numClusters = Random.Range(10, 15); 
                // Integer halving: 13 clusters give 6 rows 50 / 6 ≈ 8.3 apart, and c % 6 lays the
                // clusters twice over the same rows. Clashes are rejected by TrySpawnCar's spacing
                // check, and clusters drawn on the skipped lane are lost.
                float clusterSpacing = chunkLength / (numClusters / 2);

                for (int c = 0; c < numClusters; c++)
                {
                    int spawnLaneIdx = Random.Range(0, chunkLanes.Length);
                    if (spawnLaneIdx == opposingLane) continue;

                    float zPos = startZ + (c % (numClusters / 2)) * clusterSpacing + Random.Range(-1.5f, 1.5f);
                    float lx = chunkLanes[spawnLaneIdx];
                    float baseRotY = (lx < 0) ? 180f : 0f;

                    if (spawnLaneIdx != splitLane)
                    {
                        baseRotY += Random.Range(-25f, 25f);
                    }
                    else
                    {
                        baseRotY += Random.Range(-4f, 4f);
                    }

                    TrySpawnCar(new Vector3(lx + Random.Range(-0.25f, 0.25f), carYOffset, zPos), baseRotY, chunkZ);
                }
                break;
            }

            case HighwayPattern.OpenExpressway:
            {
                // Three to five lone cars, each on one of the two outermost lanes of a randomly
                // chosen side, leaving the middle lanes open.
                int numClusters = Random.Range(3, 6);
                float clusterSpacing = chunkLength / numClusters;

                for (int c = 0; c < numClusters; c++)
                {
                    bool isLeftSide = Random.value > 0.5f;
                    int spawnLaneIdx = isLeftSide ? Random.Range(0, 2) : Random.Range(chunkLanes.Length - 2, chunkLanes.Length);

                    float zPos = startZ + c * clusterSpacing + Random.Range(-2f, 2f);
                    float lx = chunkLanes[spawnLaneIdx];
                    float baseRotY = (lx < 0) ? 180f : 0f;
                    float rotJitter = baseRotY + Random.Range(-8f, 8f);

                    TrySpawnCar(new Vector3(lx + Random.Range(-0.2f, 0.2f), carYOffset, zPos), rotJitter, chunkZ);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Places one pooled car if the spot passes the spacing and ground checks, then seats its crew.
    /// A spot is rejected next to any recent car within X 1.8 and Z 7.5, X 3.8 and Z 5.5, or X 5.5
    /// and the minimum distance; a car 2.2 to the side and 5 ahead fails the second rule.
    /// </summary>
    private void TrySpawnCar(Vector3 spawnPos, float rotY, float chunkZ)
    {
        float dynamicMinDistance = Mathf.Max(5.2f, minDistanceBetweenCars);

        for (int i = _recentCarPositions.Count - 1; i >= 0; i--)
        {
            Vector3 recent = _recentCarPositions[i];
            float diffZ = Mathf.Abs(spawnPos.z - recent.z);
            float diffX = Mathf.Abs(spawnPos.x - recent.x);

            if (diffX < 1.8f && diffZ < 7.5f) return;
            if (diffX < 3.8f && diffZ < 5.5f) return;
            if (diffX < 5.5f && diffZ < dynamicMinDistance) return;
        }

        // Height comes from the nearest NavMesh point within 4 of Y 0.5. Failing that, a ray is
        // cast from Y 25 against the road mask when one is set, or a short one from Y 3.5 against
        // the ground mask. With no hit, no car is placed.
        float groundY = spawnPos.y;
        bool hitGround = false;

        if (NavMesh.SamplePosition(new Vector3(spawnPos.x, 0.5f, spawnPos.z), out NavMeshHit hit, 4f, NavMesh.AllAreas))
        {
            groundY = hit.position.y + carYOffset;
            hitGround = true;
        }
        else
        {
            if (roadLayerMask.value != 0)
            {
                if (Physics.Raycast(new Vector3(spawnPos.x, 25f, spawnPos.z), Vector3.down, out RaycastHit rHit, 50f, roadLayerMask, QueryTriggerInteraction.Ignore))
                {
                    groundY = rHit.point.y + carYOffset;
                    hitGround = true;
                }
            }
            else if (_groundLayerMask != -1)
            {
                if (Physics.Raycast(new Vector3(spawnPos.x, 3.5f, spawnPos.z), Vector3.down, out RaycastHit rHit, 8f, _groundLayerMask, QueryTriggerInteraction.Ignore))
                {
                    groundY = rHit.point.y + carYOffset;
                    hitGround = true;
                }
            }
        }

        if (!hitGround) return;

        Vector3 finalPos = new Vector3(spawnPos.x, groundY, spawnPos.z);

        bool hasLeft = NavMesh.SamplePosition(finalPos + Vector3.left * 2.2f, out NavMeshHit sideHit, 0.8f, NavMesh.AllAreas);
        bool hasRight = NavMesh.SamplePosition(finalPos + Vector3.right * 2.2f, out sideHit, 0.8f, NavMesh.AllAreas);
        bool hasFwd = NavMesh.SamplePosition(finalPos + Vector3.forward * 3.5f, out sideHit, 1.0f, NavMesh.AllAreas);
        bool hasBack = NavMesh.SamplePosition(finalPos + Vector3.back * 3.5f, out sideHit, 1.0f, NavMesh.AllAreas);

        // A spot is kept only when NavMesh lies 2.2 units to its left or right, or both 3.5 units
        // ahead and 3.5 units behind.
        if (!hasLeft && !hasRight && (!hasFwd || !hasBack))
        {
            return;
        }

        Transform car = GetOrCreateCar();
        if (car == null) return;
        _activeCars.Add(car);

        Quaternion originalPrefabRotation = Quaternion.identity;
        if (_carPrefabRotations.TryGetValue(car, out Quaternion savedRot))
        {
            originalPrefabRotation = savedRot;
        }
        else
        {
            originalPrefabRotation = car.rotation;
        }

        // Yaw is applied on top of the stored prefab rotation, so a reused car is not turned
        // relative to its previous placement.
        Quaternion finalRot = Quaternion.AngleAxis(rotY, Vector3.up) * originalPrefabRotation;
        car.position = finalPos;
        car.rotation = finalRot;
        
        // Seat positions are read from the car's transform, so the crew must be placed after the
        // position and rotation are set above.
        PopulateCar(car, chunkZ);
        
        NetworkTransform nt = car.GetComponent<NetworkTransform>();
        if (nt != null)
        {
            nt.Teleport(finalPos, finalRot, car.localScale);
        }

        // Устанавливаем магнитный случайный цвет ТОЛЬКО во время размещения в чанке
        CarColorRandomizer ccr = car.GetComponent<CarColorRandomizer>();
        if (ccr != null)
        {
            ccr.ApplyRandomColor();
        }

        CarNavObstacle cno = car.GetComponent<CarNavObstacle>();
        if (cno != null)
        {
            cno.RefreshCarving(); 
        }

        ProceduralCarColliders pcc = car.GetComponent<ProceduralCarColliders>();
        if (pcc != null)
        {
            pcc.EnableColliders();
        }

        _recentCarPositions.Add(finalPos);
    }

    /// <summary>
    /// Challenge flags force a single tier. Otherwise progress t = Z / 1500, clamped, moves elite
    /// odds from 1% to 40% and mercenary odds from 10% to 45%. At Z 750 a roll below 0.205 gives
    /// elite, below 0.48 mercenary, and anything else scavenger.
    /// </summary>
    private EnemyAI.EnemyTier DetermineTier(float currentZ)
    {
        if (NetworkMenu.ChallengeTier1Only) return EnemyAI.EnemyTier.Tier1_Scavenger;
        if (NetworkMenu.ChallengeTier2Only) return EnemyAI.EnemyTier.Tier2_Mercenary;
        if (NetworkMenu.ChallengeTier3Only) return EnemyAI.EnemyTier.Tier3_Elite;

        float t = Mathf.Clamp01(currentZ / 1500f);
        float r = Random.value;
        float eliteThreshold = Mathf.Lerp(0.01f, 0.4f, t);
        float mercThreshold = Mathf.Lerp(0.1f, 0.45f, t);

        if (r < eliteThreshold) return EnemyAI.EnemyTier.Tier3_Elite;
        if (r < eliteThreshold + mercThreshold) return EnemyAI.EnemyTier.Tier2_Mercenary;
        return EnemyAI.EnemyTier.Tier1_Scavenger;
    }

    /// <summary>
    /// Rises linearly from 2% at Z 0 to 15% at Z 1500 and stays there beyond.
    /// </summary>
    private float GetExploderChance(float currentZ)
    {
        float t = Mathf.Clamp01(currentZ / 1500f);
        return Mathf.Lerp(0.02f, 0.15f, t);
    }

    private struct SeatTransformData
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    /// <summary>
    /// Seat world positions come from the car's seat points; with none, two front seats come from
    /// local offsets. Back-seat offsets are then added until there are maxEnemiesPerCar seats, at
    /// most four more. No seat points with max 4 gives two front and two back seats; three seat
    /// points with max 2 stay at three.
    /// </summary>
    private List<SeatTransformData> GetCarSeatData(Transform car, CarSeats seats)
    {
        List<SeatTransformData> data = new List<SeatTransformData>();
        
        if (seats != null && seats.seatPoints != null && seats.seatPoints.Length > 0)
        {
            for (int i = 0; i < seats.seatPoints.Length; i++)
            {
                if (seats.seatPoints[i] != null)
                {
                    data.Add(new SeatTransformData
                    {
                        position = seats.seatPoints[i].position,
                        rotation = seats.seatPoints[i].rotation
                    });
                }
            }
        }
        
        if (data.Count == 0)
        {
            Vector3 driverPos = car.position + car.TransformDirection(new Vector3(-0.45f, 0.45f, 0.1f));
            Vector3 passenger1Pos = car.position + car.TransformDirection(new Vector3(0.45f, 0.45f, 0.1f));
            data.Add(new SeatTransformData { position = driverPos, rotation = car.rotation });
            data.Add(new SeatTransformData { position = passenger1Pos, rotation = car.rotation });
        }

        if (data.Count < maxEnemiesPerCar)
        {
            Vector3[] backSeatsLocal = new Vector3[]
            {
                new Vector3(-0.45f, 0.45f, -0.9f), 
                new Vector3(0.45f, 0.45f, -0.9f),  
                new Vector3(0f, 0.45f, -0.9f),     
                new Vector3(0f, 0.55f, -1.8f)      
            };

            for (int b = 0; b < backSeatsLocal.Length; b++)
            {
                if (data.Count >= maxEnemiesPerCar) break;

                Vector3 pPos = car.position + car.TransformDirection(backSeatsLocal[b]);
                data.Add(new SeatTransformData { position = pPos, rotation = car.rotation });
            }
        }

        return data;
    }

    /// <summary>
    /// The whole crew shares one behaviour. 45% of cars are peaceful unless the all-enemies mutator
    /// is on; armed cars are Aggressor 55%, Ambusher 20%, Trickster 15% and Kamikaze 10%.
    /// </summary>
    private void PopulateCar(Transform car, float chunkZ)
    {
        CarSeats cs = car.GetComponent<CarSeats>();
        List<SeatTransformData> seatsData = GetCarSeatData(car, cs);
        
        if (seatsData.Count == 0) return;

        bool isPeacefulCar = false;
        if (NetworkMenu.MutatorAllEnemies)
        {
            isPeacefulCar = false;
        }
        else
        {
            // Сбалансированная фильтрация: 45% мирных машин + 55% боевых машин
            isPeacefulCar = Random.value < 0.45f;
        }

        EnemyAI.AIState chosenState = EnemyAI.AIState.Aggressor;
        if (!isPeacefulCar)
        {
            float r = Random.value;
            if (r < 0.55f) chosenState = EnemyAI.AIState.Aggressor;
            else if (r < 0.75f) chosenState = EnemyAI.AIState.Ambusher; 
            else if (r < 0.9f) chosenState = EnemyAI.AIState.Trickster; 
            else chosenState = EnemyAI.AIState.Kamikaze;
        }
        
        EnemyAI.AIState state = isPeacefulCar ? EnemyAI.AIState.Peaceful : chosenState;

        // Crew size starts at minEnemiesPerCar clamped to 1..seat count, then each further seat up
        // to min(max, seats) rolls on its own. With min 1, max 4, four seats and chance 0.75,
        // three rolls give 1 to 4 enemies, 3.25 on average.
        int enemiesInVehicle = minEnemiesPerCar; 
        enemiesInVehicle = Mathf.Clamp(enemiesInVehicle, 1, seatsData.Count);

        for (int i = enemiesInVehicle; i < Mathf.Min(maxEnemiesPerCar, seatsData.Count); i++)
        {
            if (Random.value <= chanceForAdditionalSeats)
            {
                enemiesInVehicle += 1; 
            }
        }

        for (int i = 0; i < enemiesInVehicle; i++)
        {
            Transform spawnedEnemy = GetOrCreateEnemy();
            // Stops when no enemy can be had, leaving the remaining seats empty.
            if (spawnedEnemy == null) break;

            _activeEnemies.Add(spawnedEnemy);
            spawnedEnemy.position = seatsData[i].position;
            spawnedEnemy.rotation = seatsData[i].rotation;

            NetworkTransform nt = spawnedEnemy.GetComponent<NetworkTransform>();
            if (nt != null)
            {
                nt.Teleport(spawnedEnemy.position, spawnedEnemy.rotation, spawnedEnemy.localScale);
            }

            EnemyAI ai = spawnedEnemy.GetComponent<EnemyAI>();
            if (ai != null)
            {
                if (overrideSeatedScale > 0.01f)
                {
                    ai.seatedScale = overrideSeatedScale;
                }
                ai.OnSpawnFromPool();
                ai.netPosition.Value = spawnedEnemy.position;
                ai.netRotationY.Value = spawnedEnemy.eulerAngles.y;

                // Skins follow the biome of the chunk being filled, found by its Z, so crews on a
                // transfer chunk take that chunk's biome.
                BiomeData enemyBiome = GetBiomeAtZ(chunkZ);
                if (enemyBiome != null)
                {
                    ai.ApplyBiomeSkins(enemyBiome.biomeSkinsTier1, enemyBiome.biomeSkinsTier2, enemyBiome.biomeSkinsTier3, enemyBiome.biomeSkinsExploder);
                }

                // Tier is rolled per enemy from the chunk's Z, so one car can mix tiers while
                // sharing a single behaviour.
                EnemyAI.EnemyTier tier = DetermineTier(chunkZ);
                bool isKamikaze = (state == EnemyAI.AIState.Kamikaze);
                
                ai.SetState(state, tier, isKamikaze);
            }
        }
    }
}

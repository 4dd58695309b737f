/*
 * Places grass, moss and trash decoration on every peer from a seed that the server writes into a
 * network variable. On spawn it builds three child containers and a pool of inactive instances for
 * each category. Each change of the seed restarts a coroutine that hides all pools and walks a
 * fixed grid, seeding Unity's shared Random so that peers with the same seed get the same
 * positions, rotations and scales. Which prefab fills each pool slot is drawn earlier from the
 * unseeded Random. The coroutine swaps the global Random state around every yield so it and other
 * code do not consume each other's numbers.
 */
using UnityEngine;
using Unity.Netcode;
using System.Collections;

public class GrassSpawner : NetworkBehaviour
{
    [Header("--- ТРАВА (GRASS) ---")]
    public GameObject[] grassPrefabs;
    public float grassBaseScale = 0.5f;
    [Range(0f, 1f)] public float grassCenterDensity = 0.15f;
    [Range(0f, 1f)] public float grassEdgeDensity = 0.45f;
    public int grassPoolSize = 40;

    [Header("--- МОХ (MOSS) ---")]
    public GameObject[] mossPrefabs;
    public float mossBaseScale = 1.0f;
    [Range(0f, 1f)] public float mossCenterDensity = 0.1f;
    [Range(0f, 1f)] public float mossEdgeDensity = 0.3f;
    public int mossPoolSize = 25;
    public Vector3 mossBaseRotation = Vector3.zero;
    public Vector3 mossRandomRotation = new Vector3(0f, 180f, 0f);

    [Header("--- МУСОР (TRASH) ---")]
    public GameObject[] trashPrefabs;
    public float trashBaseScale = 1.0f;
    [Range(0f, 1f)] public float trashCenterDensity = 0.05f;
    [Range(0f, 1f)] public float trashEdgeDensity = 0.15f;
    public int trashPoolSize = 12; 
    public Vector3 trashBaseRotation = Vector3.zero;
    public Vector3 trashRandomRotation = new Vector3(0f, 180f, 0f);

    /// <summary>
    /// Only the server writes this. 0 means no layout yet, and GenerateGrassServer never produces
    /// 0.
    /// </summary>
    public NetworkVariable<int> grassSeed = new NetworkVariable<int>(
        0, 
        NetworkVariableReadPermission.Everyone, 
        NetworkVariableWritePermission.Server
    );

    private GameObject[] _grassPool;
    private GameObject[] _mossPool;
    private GameObject[] _trashPool;

    private Transform _localGrassContainer;
    private Transform _localMossContainer;
    private Transform _localTrashContainer;

    public override void OnNetworkSpawn()
    {
        _localGrassContainer = CreateWorldContainer("LocalGrassContainer");
        _localMossContainer = CreateWorldContainer("LocalMossContainer");
        _localTrashContainer = CreateWorldContainer("LocalTrashContainer");

        _grassPool = CreatePool(grassPrefabs, grassPoolSize, _localGrassContainer);
        _mossPool = CreatePool(mossPrefabs, mossPoolSize, _localMossContainer);
        _trashPool = CreatePool(trashPrefabs, trashPoolSize, _localTrashContainer);

        // StopAllCoroutines cancels a generation still in flight so two runs never fill the same
        // pools at once. A run stopped at a yield has already restored the outside Random state.
        grassSeed.OnValueChanged += (int oldSeed, int newSeed) =>
        {
            StopAllCoroutines(); 
            StartCoroutine(GenerateLocalDetailsCoroutine(newSeed));
        };

        // A seed set before this object spawned does not raise OnValueChanged here, so a
        // late-joining peer builds the layout directly.
        if (grassSeed.Value != 0)
        {
            StartCoroutine(GenerateLocalDetailsCoroutine(grassSeed.Value));
        }
    }

    private Transform CreateWorldContainer(string name)
    {
        GameObject go = new GameObject(name);
        Transform t = go.transform;
        // Passing false and resetting the local transform makes the containers match this object,
        // so the local positions used in generation are relative to it.
        t.SetParent(this.transform, false); 
        t.localPosition = Vector3.zero; 
        t.localRotation = Quaternion.identity;
        t.localScale = Vector3.one; 
        return t;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (_localGrassContainer != null) Destroy(_localGrassContainer.gameObject);
        if (_localMossContainer != null) Destroy(_localMossContainer.gameObject);
        if (_localTrashContainer != null) Destroy(_localTrashContainer.gameObject);
    }

    private GameObject[] CreatePool(GameObject[] prefabs, int size, Transform parent)
    {
        // An empty pool makes the Length > 0 checks in generation skip that category entirely.
        if (prefabs == null || prefabs.Length == 0) return new GameObject[0]; 
        
        GameObject[] pool = new GameObject[size];
        for (int i = 0; i < size; i++)
        {
            // This draw happens before any seeding, so the prefab variant in a given slot can
            // differ between peers.
            GameObject prefabToSpawn = prefabs[Random.Range(0, prefabs.Length)];
            GameObject obj = Instantiate(prefabToSpawn, parent); 
            obj.SetActive(false);
            pool[i] = obj;
        }
        return pool;
    }

    public void GenerateGrassServer()
    {
        if (IsServer)
        {
            int newSeed = UnityEngine.Random.Range(1, 999999);
            // The integer Range excludes 999999, so seeds run from 1 to 999998. Bumping a repeat,
            // for example 500 drawn while 500 is current, to 501 guarantees a real change, so
            // OnValueChanged fires and clients regenerate.
            if (grassSeed.Value == newSeed) newSeed++;
            grassSeed.Value = newSeed;
        }
    }

    // СПАВН В ПРЕДЕЛАХ СТЕН (-24 ... 24 и -7.5 ... 7.5)
    private IEnumerator GenerateLocalDetailsCoroutine(int seed)
    {
        yield return null;

        // Whatever state other code was using is saved here and put back when generation finishes.
        Random.State oldState = UnityEngine.Random.state;
        UnityEngine.Random.InitState(seed);

        int activeGrass = 0;
        int activeMoss = 0;
        int activeTrash = 0;

        DisablePool(_grassPool);
        DisablePool(_mossPool);
        DisablePool(_trashPool);

        // The grid has 33 z values and 11 x values, 363 points in all, so the loop yields about
        // nine times.
        int iterationCounter = 0;

        // Сетка 11 на 33 точки. Ровно внутри ямы
        for (float z = -24f; z <= 24f; z += 1.5f)
        {
            for (float x = -7.5f; x <= 7.5f; x += 1.5f)
            {
                iterationCounter++;
                // Before each yield the outside state is restored so other code running this frame
                // draws its own sequence. Afterwards the outside state is saved again and the
                // generation state resumes, which keeps the seeded sequence identical on every
                // peer.
                if (iterationCounter % 40 == 0)
                {
                    Random.State genState = UnityEngine.Random.state;
                    UnityEngine.Random.state = oldState;
                    yield return null;
                    oldState = UnityEngine.Random.state;
                    UnityEngine.Random.state = genState;
                }

                float currentGrassDens, currentMossDens, currentTrashDens;

                // Логика: Края X от -7.5 до 7.5 (стены).
                // Центр - от -5.5 до 5.5.
                bool isEdge = Mathf.Abs(x) > 5.5f;

                if (isEdge) 
                {
                    currentGrassDens = grassEdgeDensity;
                    currentMossDens = mossEdgeDensity;
                    currentTrashDens = trashEdgeDensity;
                }
                else 
                {
                    // With default values the centre grass chance is 0.15 * 0.3 = 0.045.
                    currentGrassDens = grassCenterDensity * 0.3f; 
                    currentMossDens = mossCenterDensity * 0.3f;
                    currentTrashDens = trashCenterDensity * 0.3f;
                }

                // One roll per point chooses at most one category through cumulative thresholds.
                // With edge defaults, grass covers up to 0.45, moss up to 0.75 and trash up to
                // 0.90. A roll of 0.8 gives trash, and above 0.90 nothing is placed. If a category
                // is full or empty, the roll falls through to the next branch.
                float roll = UnityEngine.Random.value; 

                // These random offsets are drawn even when nothing gets placed, so the sequence
                // advances the same way on every peer.
                Vector3 localPos = new Vector3(
                    x + UnityEngine.Random.Range(-0.4f, 0.4f), 
                    0.05f,                                     
                    z + UnityEngine.Random.Range(-0.4f, 0.4f)
                );

                // The pool length equals grassPoolSize, so activeGrass is always a valid index
                // here.
                if (_grassPool.Length > 0 && activeGrass < grassPoolSize && roll <= currentGrassDens)
                {
                    GameObject grass = _grassPool[activeGrass];
                    grass.transform.localPosition = localPos;
                    float randomScale = grassBaseScale * UnityEngine.Random.Range(0.8f, 1.3f);
                    grass.transform.localScale = new Vector3(randomScale, randomScale, randomScale);
                    grass.SetActive(true);
                    activeGrass++;
                }
                else if (_mossPool.Length > 0 && activeMoss < mossPoolSize && roll <= (currentGrassDens + currentMossDens))
                {
                    // Each moss piece sits slightly higher than the one before, so the tenth
                    // (index 9) is at 0.0118. Overlapping flat pieces therefore never share a
                    // height.
                    float offsetY = activeMoss * 0.0002f;
                    localPos.y = 0.01f + offsetY; 

                    GameObject moss = _mossPool[activeMoss];
                    moss.transform.localPosition = localPos;

                    // Each axis varies symmetrically around its base. With the default (0, 180,
                    // 0), only yaw varies, anywhere in ±180 degrees.
                    float finalRotX = mossBaseRotation.x + UnityEngine.Random.Range(-mossRandomRotation.x, mossRandomRotation.x);
                    float finalRotY = mossBaseRotation.y + UnityEngine.Random.Range(-mossRandomRotation.y, mossRandomRotation.y);
                    float finalRotZ = mossBaseRotation.z + UnityEngine.Random.Range(-mossRandomRotation.z, mossRandomRotation.z);
                    moss.transform.localRotation = Quaternion.Euler(finalRotX, finalRotY, finalRotZ);

                    float randomScale = mossBaseScale * UnityEngine.Random.Range(0.7f, 1.4f);
                    moss.transform.localScale = new Vector3(randomScale, randomScale, randomScale);
                    moss.SetActive(true);
                    activeMoss++;
                }
                else if (_trashPool.Length > 0 && activeTrash < trashPoolSize && roll <= (currentGrassDens + currentMossDens + currentTrashDens))
                {
                    // Trash starts at 0.02, above moss, and stacks the same way.
                    float offsetY = activeTrash * 0.0002f;
                    localPos.y = 0.02f + offsetY; 

                    GameObject trash = _trashPool[activeTrash];
                    trash.transform.localPosition = localPos;

                    float finalRotX = trashBaseRotation.x + UnityEngine.Random.Range(-trashRandomRotation.x, trashRandomRotation.x);
                    float finalRotY = trashBaseRotation.y + UnityEngine.Random.Range(-trashRandomRotation.y, trashRandomRotation.y);
                    float finalRotZ = trashBaseRotation.z + UnityEngine.Random.Range(-trashRandomRotation.z, trashRandomRotation.z);
                    trash.transform.localRotation = Quaternion.Euler(finalRotX, finalRotY, finalRotZ);

                    float randomScale = trashBaseScale * UnityEngine.Random.Range(0.6f, 1.5f);
                    trash.transform.localScale = new Vector3(randomScale, randomScale, randomScale);
                    trash.SetActive(true);
                    activeTrash++;
                }
            }
        }
        // The outside code's Random state is restored once the grid is done.
        UnityEngine.Random.state = oldState;
    }

    private void DisablePool(GameObject[] pool)
    {
        // The pools are null until OnNetworkSpawn creates them.
        if (pool == null) return;
        for (int i = 0; i < pool.Length; i++)
        {
            if (pool[i] != null) pool[i].SetActive(false);
        }
    }
}

/*
 * Builds a road chunk's decorative scenery on each client from a single networked seed, so every
 * peer draws the same random sequence instead of syncing spawned objects. When chunkZSeed receives
 * a value, or already has one at spawn, a coroutine replaces the previous container. It then fills
 * both sides with buildings and trees and possibly adds a vine, spread over several frames. A
 * private Random.State seeded from the value is swapped into UnityEngine.Random only while drawing
 * and swapped out around every yield, so other code running between frames neither shifts nor sees
 * this sequence.
 */
using System.Collections;
using UnityEngine;
using Unity.Netcode;

public class ChunkScenery : NetworkBehaviour
{
    [Header("--- ПРЕФАБЫ ---")]
    public GameObject[] buildingPrefabs;
    public GameObject[] treePrefabs;
    public GameObject[] vinePrefabs;

    [Header("--- НАСТРОЙКИ ГАБАРИТОВ ---")]
    public float chunkLength = 50f;
    public float wallXOffset = 15f;

    [Header("--- НАСТРОЙКИ ЗДАНИЙ И ДЕРЕВЬЕВ ---")]
    public float buildingDepthOffset = 10f;
    public float treeDepthOffset = 2f;
    public float buildingYOffset = 0f;
    public float treeYOffset = 0f;
    public Vector3 treeRotation = Vector3.zero;

    [Header("--- НАСТРОЙКИ ЛИАН ---")]
    public float vineYHeight = 7f;
    public float vineYHeightVariation = 2.5f;
    public float vineScaleX = 30f;
    public Vector3 vineRotation = Vector3.zero;

    /// <summary>
    /// -9999 marks "no seed yet"; no scenery is generated while it holds.
    /// </summary>
    public NetworkVariable<float> chunkZSeed = new NetworkVariable<float>(-9999f);

    private Transform _sceneryContainer;
    private Coroutine _sceneryCoroutine;
    private Random.State _rngState;

    public override void OnNetworkSpawn()
    {
        // Each change regenerates from scratch. The spawn check below covers a value set before
        // this handler was attached.
        chunkZSeed.OnValueChanged += (oldVal, newVal) =>
        {
            GenerateSceneryLocally(newVal);
        };

        if (chunkZSeed.Value != -9999f)
        {
            GenerateSceneryLocally(chunkZSeed.Value);
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (_sceneryContainer != null)
        {
            Destroy(_sceneryContainer.gameObject);
        }
    }

    private void GenerateSceneryLocally(float chunkZ)
    {
        // Stops any running build so two coroutines never fill containers at once.
        if (_sceneryCoroutine != null) StopCoroutine(_sceneryCoroutine);
        _sceneryCoroutine = StartCoroutine(GenerateSceneryAsync(chunkZ));
    }

    private IEnumerator GenerateSceneryAsync(float chunkZ)
    {
        if (_sceneryContainer != null)
        {
            Destroy(_sceneryContainer.gameObject);
            _sceneryContainer = null;
            // Waits a frame because Destroy takes effect at the end of the frame.
            yield return null;
        }

        GameObject go = new GameObject("SceneryContainer");
        _sceneryContainer = go.transform;
        _sceneryContainer.SetParent(transform, false);
        _sceneryContainer.localPosition = Vector3.zero;
        _sceneryContainer.localRotation = Quaternion.identity;
        _sceneryContainer.localScale = Vector3.one;

        Random.State oldState = Random.state;
        // The seed is Z times 100, truncated: for example, 150.25 gives 15025. Z values that
        // truncate to the same integer share a layout.
        Random.InitState((int)(chunkZ * 100f));
        // Captures the chunk's seeded state, then restores the global one, so seeding leaves other
        // users of Random untouched.
        _rngState = Random.state;
        Random.state = oldState;

        // Растягиваем генерацию декора по нескольким кадрам
        yield return StartCoroutine(GenerateSideAsync(-1f));
        yield return StartCoroutine(GenerateSideAsync(1f));
        yield return StartCoroutine(GenerateVinesAsync());
    }

    // Exchanges the global random state with this chunk's own sequence. Calls come in pairs
    // around each stretch of drawing, so code running between frames keeps its own state.
    private void SwapRandomState()
    {
        Random.State current = Random.state;
        Random.state = _rngState;
        _rngState = current;
    }

    private IEnumerator GenerateSideAsync(float sideMultiplier)
    {
        SwapRandomState();
        if (buildingPrefabs != null && buildingPrefabs.Length > 0)
        {
            // Одно здание на сторону
            int buildingCount = Random.Range(1, 2);
            float step = chunkLength / buildingCount;

            for (int i = 0; i < buildingCount; i++)
            {
                float randomZ = -chunkLength / 2f + (i * step) + Random.Range(2f, step - 2f);
                float randomXOffset = (wallXOffset + buildingDepthOffset + Random.Range(0f, 10f)) * sideMultiplier;

                GameObject prefabToSpawn = buildingPrefabs[Random.Range(0, buildingPrefabs.Length)];
                // Turns the building toward the road: -90 degrees on the +X side and 90 degrees on
                // the -X side, with ±5 degrees of jitter.
                float baseRotationY = (sideMultiplier > 0) ? -90f : 90f;
                Quaternion rotation = Quaternion.Euler(0, baseRotationY + Random.Range(-5f, 5f), 0);

                GameObject b = Instantiate(prefabToSpawn, _sceneryContainer);
                b.transform.localPosition = new Vector3(randomXOffset, buildingYOffset, randomZ);
                b.transform.localRotation = rotation;

                // Swaps the chunk state out before yielding and back in after, so the global state
                // is live during other frames.
                SwapRandomState();
                yield return null; // Каждый бетонный блок в отдельном кадре!
                SwapRandomState();
            }
        }

        if (treePrefabs != null && treePrefabs.Length > 0)
        {
            // От 3 до 5 деревьев на сторону, генерация порциями
            int treeCount = Random.Range(3, 6);
            for (int i = 0; i < treeCount; i++)
            {
                float randomZ = Random.Range(-chunkLength / 2f, chunkLength / 2f);
                float randomXOffset = (wallXOffset + treeDepthOffset + Random.Range(0f, 6f)) * sideMultiplier;

                GameObject treePrefab = treePrefabs[Random.Range(0, treePrefabs.Length)];
                GameObject t = Instantiate(treePrefab, _sceneryContainer);
                t.transform.localPosition = new Vector3(randomXOffset, treeYOffset, randomZ);
                t.transform.localRotation = Quaternion.Euler(treeRotation);

                float randomScale = Random.Range(0.8f, 1.4f);
                t.transform.localScale = new Vector3(randomScale, randomScale, randomScale);

                if (i % 2 == 0)
                {
                    SwapRandomState();
                    yield return null; // Чередуем генерацию на разных кадрах
                    SwapRandomState();
                }
            }
        }
        SwapRandomState();
    }

    private IEnumerator GenerateVinesAsync()
    {
        // Returns before the first swap, so no unmatched swap is left behind.
        if (vinePrefabs == null || vinePrefabs.Length == 0) yield break;
        SwapRandomState();

        // One vine with 25% chance, centered across the road. A negative X scale mirrors it.
        if (Random.value < 0.25f)
        {
            float vRandomZ = Random.Range(-chunkLength / 2f + 5f, chunkLength / 2f - 5f);
            float shortenedY = vineYHeight + Random.Range(-vineYHeightVariation, vineYHeightVariation);

            GameObject randomVinePrefab = vinePrefabs[Random.Range(0, vinePrefabs.Length)];
            GameObject line = Instantiate(randomVinePrefab, _sceneryContainer);
            line.transform.localPosition = new Vector3(0, shortenedY, vRandomZ);
            line.transform.localRotation = Quaternion.Euler(vineRotation);

            float flipDir = (Random.value > 0.5f) ? 1.0f : -1.0f;
            line.transform.localScale = new Vector3(vineScaleX * flipDir, Random.Range(0.8f, 1.2f), 1f);
        }
        // Swaps back, restoring the global state after the final draw.
        SwapRandomState();
    }
}

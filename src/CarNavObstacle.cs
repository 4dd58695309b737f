using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Sets up a carving box obstacle. Center and size come from the prefab unless useManualSettings is
/// off.
/// </summary>
[RequireComponent(typeof(NavMeshObstacle))]
public class CarNavObstacle : MonoBehaviour
{
    [Tooltip("Не трогать Center и Size из инспектора (использовать ручную настройку префаба)")]
    public bool useManualSettings = true;
    [Tooltip("Дополнительный запас отступа вокруг машины (только для кнопки автоподгонки)")]
    public float autoFitMargin = 0.25f;

    private NavMeshObstacle _obstacle;

    private void Awake()
    {
        EnsureObstacleConfig();

        // Защита при спавне в резерве: если машина спавнится под землей,
        // выключаем NavMeshObstacle компонент, чтобы не ругался Unity.
        if (transform.position.y < -100f && _obstacle != null)
        {
            _obstacle.enabled = false;
        }
    }

    private void EnsureObstacleConfig()
    {
        if (_obstacle == null)
        {
            _obstacle = GetComponent<NavMeshObstacle>();
        }

        if (_obstacle == null) return;

        // Shape and carving flags are forced on every Awake, overriding whatever the prefab has.
        _obstacle.shape = NavMeshObstacleShape.Box;
        _obstacle.carving = true;
        
        // ВАЖНО: Оставляем CarveOnlyStationary == true, чтобы машины не кромсали 
        // навигацию при каждом резком торможении и дрифте.
        _obstacle.carveOnlyStationary = true;

        // With manual settings off, the bounds are refitted on every Awake.
        if (!useManualSettings)
        {
            AutoFitBounds();
        }
    }

    /// <summary>
    /// Принудительно пересчитывает вырез навигации, отключая и включая компонент.
    /// Нужно, чтобы новый вырез применился сразу после включения компонента.
    /// </summary>
    public void RefreshCarving()
    {
        if (_obstacle == null)
        {
            _obstacle = GetComponent<NavMeshObstacle>();
        }

        // Inactive objects are skipped, and their obstacle keeps its current enabled state.
        if (_obstacle != null && gameObject.activeInHierarchy)
        {
            _obstacle.enabled = false;
            _obstacle.carving = true;
            _obstacle.carveOnlyStationary = true;
            _obstacle.enabled = true;
        }
    }

    /// <summary>
    /// This turns off the whole obstacle, not only carving. RefreshCarving turns it back on.
    /// </summary>
    public void DisableCarving()
    {
        if (_obstacle == null)
        {
            _obstacle = GetComponent<NavMeshObstacle>();
        }
        if (_obstacle != null)
        {
            _obstacle.enabled = false;
        }
    }

    [ContextMenu("Подогнать размер под меши (с учетом Scale 130)")]
    public void AutoFitBounds()
    {
        if (_obstacle == null)
        {
            _obstacle = GetComponent<NavMeshObstacle>();
        }

        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
        // GetComponentsInChildren returns an empty array rather than null. With no renderers,
        // center and size stay unchanged.
        if (renderers == null || renderers.Length == 0) return;

        // Bounds are measured with the car unrotated so they match the obstacle's local axes.
        Quaternion savedRotation = transform.rotation;
        transform.rotation = Quaternion.identity;

        // Задаем стартовые границы в центре машины
        Bounds bounds = new Bounds(transform.position, Vector3.zero);
        // Bounds start from the first renderer, so the pivot is not forced inside them. If every
        // renderer is a particle renderer, the size is zero plus the margin.
        bool firstInitialized = false;

        foreach (Renderer r in renderers)
        {
            // Пропускаем визуальные эффекты выхлопа и других частиц
            if (r.GetComponent<ParticleSystemRenderer>() != null) continue;

            if (!firstInitialized)
            {
                bounds = r.bounds;
                firstInitialized = true;
            }
            else
            {
                bounds.Encapsulate(r.bounds);
            }
        }

        // Увеличиваем размер чуть-чуть для запаса,
        // чтобы машины не врезались друг в друга
        Vector3 paddedSize = bounds.size + new Vector3(autoFitMargin, 0f, autoFitMargin);
        // The margin is added on X and Z only. For example, bounds of 2×1.5×4.5 with 0.25 become
        // 2.25×1.5×4.75.
        Vector3 worldCenter = bounds.center;

        // Учитываем масштаб объекта, чтобы итоговый размер был точно 1:1 в мировых координатах
        Vector3 lossyScale = transform.lossyScale;
        // Abs handles mirrored scale, and the 0.001 floor avoids dividing by zero. At scale 130, a
        // world length of 4.75 becomes about 0.0365 local.
        float scaleX = Mathf.Max(0.001f, Mathf.Abs(lossyScale.x));
        float scaleY = Mathf.Max(0.001f, Mathf.Abs(lossyScale.y));
        float scaleZ = Mathf.Max(0.001f, Mathf.Abs(lossyScale.z));

        Vector3 localCenter = transform.InverseTransformPoint(worldCenter);
        transform.rotation = savedRotation;

        _obstacle.center = localCenter;
        _obstacle.size = new Vector3(
            paddedSize.x / scaleX,
            paddedSize.y / scaleY,
            paddedSize.z / scaleZ
        );
    }
}

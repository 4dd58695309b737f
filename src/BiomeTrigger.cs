using UnityEngine;

/// <summary>
/// Компонент, вешаемый на коллайдеры-триггеры зон биомов.
/// При вхождении ЛОКАЛЬНОГО игрока в зону, устанавливает соответствующий биом в HighwayAtmosphere.
/// </summary>
[RequireComponent(typeof(BoxCollider))]
[RequireComponent(typeof(Rigidbody))]
public class BiomeTrigger : MonoBehaviour
{
    [Header("--- НАСТРОЙКА БИОМА ---")]
    public BiomeType biomeType;

    [Header("--- ВИЗУАЛИЗАЦИЯ ЗОНЫ ---")]
    public Color zoneGizmoColor = new Color(1f, 0.5f, 0f, 0.3f);

    void Awake()
    {
        // Гарантируем, что коллайдер настроен как триггер
        BoxCollider box = GetComponent<BoxCollider>();
        if (box != null)
        {
            // Forcing the trigger setting keeps the zone from blocking movement and lets
            // OnTriggerEnter fire.
            box.isTrigger = true;
        }

        // Обязательный Rigidbody для надежного детекта триггеров
        Rigidbody rb = GetComponent<Rigidbody>();
        if (rb != null)
        {
            // A kinematic body without gravity stays in place but still gets trigger events from
            // colliders that have no Rigidbody.
            rb.isKinematic = true;
            rb.useGravity = false;
        }
    }

    void OnTriggerEnter(Collider other)
    {
        bool isLocalPlayer = false;

        // Если LocalInstance уже инициализирован
        if (PlayerController.LocalInstance != null)
        {
            // Together these checks cover the player's root collider, its child colliders, and any
            // object whose parent chain holds the local controller.
            if (other.gameObject == PlayerController.LocalInstance.gameObject ||
                other.transform.IsChildOf(PlayerController.LocalInstance.transform) ||
                other.GetComponentInParent<PlayerController>() == PlayerController.LocalInstance)
            {
                isLocalPlayer = true;
            }
        }
        else
        {
            // LocalInstance ещё не готов — проверяем напрямую
            PlayerController pc = other.GetComponentInParent<PlayerController>();
            if (pc != null && pc.IsOwner)
            {
                isLocalPlayer = true;
            }
            else if (other.CompareTag("MainCamera"))
            {
                isLocalPlayer = true;
            }
        }

        if (isLocalPlayer)
        {
            if (HighwayAtmosphere.Instance != null)
            {
                // This fires on every entry, so re-entering the same zone calls SetBiome again.
                HighwayAtmosphere.Instance.SetBiome(biomeType);
                Debug.Log($"<color=green>[Biome Trigger]</color> Локальный игрок вошел в зону биома: <b>{biomeType}</b>");
            }
            else
            {
                Debug.LogError("[Biome Trigger] HighwayAtmosphere.Instance не найден на сцене!");
            }
        }
    }

    // Отрисовка прозрачного объемного ящика в редакторе (только для Scene View)
    private void OnDrawGizmos()
    {
        BoxCollider box = GetComponent<BoxCollider>();
        if (box == null) return;

        Gizmos.color = zoneGizmoColor;
        // With this matrix, box.center and box.size are drawn in local space and match the
        // object's rotation and scale.
        Gizmos.matrix = transform.localToWorldMatrix;
        Gizmos.DrawCube(box.center, box.size);

        // Контурная обводка
        Gizmos.color = new Color(zoneGizmoColor.r, zoneGizmoColor.g, zoneGizmoColor.b, 1f);
        Gizmos.DrawWireCube(box.center, box.size);
    }
}

using UnityEngine;

/// <summary>
/// Builds MeshColliders on copies under a child container, so the source objects are left
/// untouched. Running it again replaces the previous container.
/// </summary>
public class ChunkCollidersGenerator : MonoBehaviour
{
    [Header("Фильтрация по слоям")]
    [Tooltip("Коллидеры создадутся ТОЛЬКО для объектов, находящихся на выбранных здесь слоях")]
    public LayerMask includedLayers = -1; // По умолчанию пропускаем всё (-1 = Everything)
    
    [Header("Слой для созданных коллидеров")]
    [Tooltip("На какой слой перенести готовые объекты коллидеров в папке Chunk_Colliders")]
    public int generatedCollidersLayer = 0;

    public const string CONTAINER_NAME = "Chunk_Colliders";

    [ContextMenu("Сгенерировать изолированные коллидеры")]
    public void BuildChunkColliders()
    {
        // 1. Поиск и удаление старого контейнера (и всех коллайдеров внутри)
        Transform oldContainer = transform.Find(CONTAINER_NAME);
        if (oldContainer != null)
        {
            // In play mode Destroy is deferred to the end of the frame, so the old container still
            // exists during this call. Edit mode needs DestroyImmediate.
            if (Application.isPlaying)
                Destroy(oldContainer.gameObject);
            else
                DestroyImmediate(oldContainer.gameObject);
        }

        // 2. Создание нового чистого контейнера прямо внутри чанка
        GameObject container = new GameObject(CONTAINER_NAME);
        container.transform.SetParent(transform, false);
        container.transform.localPosition = Vector3.zero;
        container.transform.localRotation = Quaternion.identity;
        container.transform.localScale = Vector3.one;
        // The layer is set on the container and again on every generated child.
        container.layer = generatedCollidersLayer;

        // 3. Сбор всех визуальных сеток внутри чанка
        MeshFilter[] allMeshes = GetComponentsInChildren<MeshFilter>(true);
        int createdCount = 0;
        int skippedCount = 0;

        foreach (MeshFilter mf in allMeshes)
        {
            if (mf.sharedMesh == null) continue;
            
            // Пропускаем сам контейнер, чтобы не дублировать сгенерированные объекты
            if (mf.transform.IsChildOf(container.transform)) continue;

            // Проверка слоя объекта на соответствие выбранному фильтру
            int meshLayerBit = 1 << mf.gameObject.layer;
            // A layer becomes a bit, so layer 8 tests 256. The default of -1 has every bit set.
            if ((includedLayers.value & meshLayerBit) == 0)
            {
                skippedCount++;
                continue;
            }

            // 4. Создаем дочерний объект-копию в изолированной папке
            GameObject colGo = new GameObject("Col_" + mf.gameObject.name);
            colGo.transform.SetParent(container.transform, false);

            // Вычисляем матрицу смещения относительно корня чанка
            Matrix4x4 relativeMatrix = container.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            
            // The matrix puts the mesh's world transform into container space. Column 3 is the
            // position, and the lengths of columns 0–2 are the axis scales (X is negated when the
            // matrix is mirrored, so the rotation is built from columns 2 and 1).
            colGo.transform.localPosition = relativeMatrix.GetColumn(3);
            colGo.transform.localRotation = Quaternion.LookRotation(relativeMatrix.GetColumn(2), relativeMatrix.GetColumn(1));
            colGo.transform.localScale = new Vector3(
                (relativeMatrix.determinant < 0f ? -1f : 1f) * relativeMatrix.GetColumn(0).magnitude,
                relativeMatrix.GetColumn(1).magnitude,
                relativeMatrix.GetColumn(2).magnitude
            );

            colGo.layer = generatedCollidersLayer;

            // 5. Вешаем MeshCollider и привязываем меш
            MeshCollider col = colGo.AddComponent<MeshCollider>();
            col.sharedMesh = mf.sharedMesh;
            // Non-convex keeps the exact mesh shape for static geometry.
            col.convex = false;

            createdCount++;
        }

        Debug.Log($"[ChunkCollidersGenerator] Готово! Создано коллидеров: {createdCount}. Пропущено по слоям: {skippedCount}.");
    }
}

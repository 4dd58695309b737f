/*
 * Builds MeshColliders under one child container named Car_Colliders, with one child per chosen
 * mesh. Each child copies its mesh's position, rotation and scale relative to the container, so no
 * collider follows the renderer hierarchy. Awake builds only when no container exists, and
 * EnableColliders/DisableColliders toggle the whole container at once. A parent below y = -100
 * gets the container switched off.
 */
using UnityEngine;
using System.Collections.Generic;

public class ProceduralCarColliders : MonoBehaviour
{
[Header("Выбор мешей")]
[Tooltip("Если указать меши сюда вручную, коллидеры создадутся ТОЛЬКО для них. Если оставить пустым — скрипт найдет внешние меши сам.")]
public MeshFilter[] targetMeshes;

[Header("Параметры коллидера")]
[Tooltip("Convex обязателен, только если у машины есть активный Rigidbody и она двигается физикой. Для статичного укрытия выключите.")]
public bool isConvex = false;
public bool isTrigger = false;
[Tooltip("Физический слой коллидеров")]
public string targetLayerName = "Default";

[Header("Авто-фильтрация (когда Target Meshes пуст)")]
[Tooltip("Ключевые слова объектов, которые не должны получать коллидер (салон, груз, мелочи)")]
public string[] ignoreKeywords = new string[]
{
"crate", "box", "cargo", "seat", "pedal", "steering", "mirror", "dashboard", "interior", "point"
};

public const string CONTAINER_NAME = "Car_Colliders";

/// <summary>
/// Reuses a container that already exists, so colliders generated from the context menu are not
/// rebuilt at startup.
/// </summary>
private void Awake()
{
Transform existing = transform.Find(CONTAINER_NAME);
if (existing == null)
{
BuildColliders();
}
else
{
// Сцена загружена уже в онлайне: хост мог выключить коллидеры укрытия до того, как мы их активировали
if (transform.position.y < -100f)
{
existing.gameObject.SetActive(false);
}
}
}

/// <summary>
/// Looks the container up by name on each call and does nothing if it is missing.
/// </summary>
public void EnableColliders()
{
Transform existing = transform.Find(CONTAINER_NAME);
if (existing != null && !existing.gameObject.activeSelf)
{
existing.gameObject.SetActive(true);
}
}

public void DisableColliders()
{
Transform existing = transform.Find(CONTAINER_NAME);
if (existing != null && existing.gameObject.activeSelf)
{
existing.gameObject.SetActive(false);
}
}

[ContextMenu("Generate Exact Colliders")]
public void BuildColliders()
{
Transform existing = transform.Find(CONTAINER_NAME);
if (existing != null)
{
// Destroy is deferred and only allowed in play mode, so edit mode needs DestroyImmediate.
if (Application.isPlaying) Destroy(existing.gameObject);
else DestroyImmediate(existing.gameObject);
}

GameObject container = new GameObject(CONTAINER_NAME);
container.transform.SetParent(transform, false);
container.transform.localPosition = Vector3.zero;
container.transform.localRotation = Quaternion.identity;
container.transform.localScale = Vector3.one;
// Values other than -1 are accepted as given.
int layer = LayerMask.NameToLayer(targetLayerName);
if (layer != -1)
{
container.layer = layer;
}

List<MeshFilter> meshesToProcess = new List<MeshFilter>();

// A non-empty manual list replaces the search, and no keyword filter is applied to it. Null
// entries and entries without a mesh are dropped.
if (targetMeshes != null && targetMeshes.Length > 0)
{
foreach (var mf in targetMeshes)
{
if (mf != null && mf.sharedMesh != null) meshesToProcess.Add(mf);
}
}
else
{
// Searches active children and this object itself.
MeshFilter[] allMeshes = GetComponentsInChildren<MeshFilter>();
foreach (var mf in allMeshes)
{
if (mf.sharedMesh == null) continue;
if (mf.gameObject == container) continue;

string goName = mf.gameObject.name.ToLower();
bool shouldIgnore = false;
foreach (string keyword in ignoreKeywords)
{
if (!string.IsNullOrEmpty(keyword) && goName.Contains(keyword))
{
shouldIgnore = true;
break;
}
}

if (!shouldIgnore)
{
meshesToProcess.Add(mf);
}
}
}

// Leaves an empty container behind, and no collider is made.
if (meshesToProcess.Count == 0)
{
Debug.LogWarning($"[ProceduralCarColliders] На объекте {name} не найдено подходящих мешей.");
return;
}

int count = 0;
foreach (MeshFilter mf in meshesToProcess)
{
GameObject colChild = new GameObject("Col_" + mf.gameObject.name);
colChild.transform.SetParent(container.transform, false);

// Вычисляем локальную трансформацию относительно контейнера Car_Colliders
Matrix4x4 relativeMatrix = container.transform.worldToLocalMatrix * mf.transform.localToWorldMatrix;
colChild.transform.localPosition = relativeMatrix.GetColumn(3);
// A mirrored matrix keeps its mirroring in a negative X scale, with the rotation built from columns 2 and 1.
colChild.transform.localRotation = Quaternion.LookRotation(relativeMatrix.GetColumn(2), relativeMatrix.GetColumn(1));
colChild.transform.localScale = new Vector3(
(relativeMatrix.determinant < 0f ? -1f : 1f) * relativeMatrix.GetColumn(0).magnitude,
relativeMatrix.GetColumn(1).magnitude,
relativeMatrix.GetColumn(2).magnitude
);

// The layer is copied explicitly, because a new GameObject does not take its parent's layer.
colChild.layer = container.layer;

MeshCollider mc = colChild.AddComponent<MeshCollider>();
// References the renderer's mesh asset.
mc.sharedMesh = mf.sharedMesh;
mc.convex = isConvex;
mc.isTrigger = isTrigger;
count++;
}

// Сцена перезагружается в онлайне: мы не знаем, было ли место выключено хостом.
// Если мы ниже порога -100f, сразу выключаем коллидеры.
if (transform.position.y < -100f)
{
container.SetActive(false);
}

Debug.Log($"[ProceduralCarColliders] Успешно создано коллидеров: {count} на объекте {name}.");
}
}

using System;
using UnityEngine;

/// <summary>
/// Tints body slots through a property block, so the shared material asset is never edited. The
/// colour depends only on position, so a car parked at the same spot gets the same colour every
/// run.
/// </summary>
public class CarColorRandomizer : MonoBehaviour
{
    [Header("Настройки материала")]
    [Tooltip("Имя материала кузова из Blender (без приставки Instance)")]
    public string targetMaterialName = "M_CarBody";

    [Header("Палитра цветов")]
    [Tooltip("Использовать готовую палитру (если выключено — цвет будет полностью случайным)")]
    public bool usePalette = true;
    [Tooltip("Палитра реалистичных и выцветших дорожных оттенков")]
    public Color[] colorPalette = new Color[]
    {
        new Color(0.85f, 0.85f, 0.87f),   // Белый
        new Color(0.20f, 0.20f, 0.22f),   // Темно-серый / Графит
        new Color(0.55f, 0.18f, 0.16f),   // Винный / Темно-красный
        new Color(0.22f, 0.32f, 0.42f),   // Темно-синий
        new Color(0.38f, 0.42f, 0.35f),   // Хаки / Оливковый (зеленый)
        new Color(0.68f, 0.58f, 0.45f),   // Песочный / Бежевый
        new Color(0.18f, 0.28f, 0.24f),   // Темно-зеленый
        new Color(0.75f, 0.52f, 0.25f),   // Ржаво-оранжевый
        new Color(0.48f, 0.32f, 0.24f),   // Выгоревший коричневый
        new Color(0.30f, 0.30f, 0.32f)    // Дорожный серый
    };

    // Общий блок свойств для всех машин (кэшируется в статике для экономии памяти и GC)
    private static MaterialPropertyBlock _sharedPropertyBlock;

    // Кэшированный ID для производительности
    private static readonly int BaseColorPropertyId = Shader.PropertyToID("_BaseColor");

    private void Awake()
    {
        // The block is static and shared by every car. It is only scratch space: each slot reads
        // into it, sets the colour and writes it back.
        if (_sharedPropertyBlock == null)
        {
            _sharedPropertyBlock = new MaterialPropertyBlock();
        }
    }

    private void Start()
    {
        ApplyRandomColor();
    }

    [ContextMenu("Re-roll Color")]
    public void ApplyRandomColor()
    {
        // Checked again here because the context menu can run this in edit mode, where Awake may
        // not have run.
        if (_sharedPropertyBlock == null)
        {
            _sharedPropertyBlock = new MaterialPropertyBlock();
        }

        // Генерируем уникальное хеш-значение для этого автомобиля на основе его местоположения
        int seed = Mathf.Abs((int)(transform.position.x * 73f + transform.position.z * 109f));
        // For example, x=10, z=20 gives 730+2180=2910. A car at the origin, or where the two terms
        // cancel, hashes to 0. The instance ID is used then, and that ID is not repeatable between
        // runs.
        if (seed == 0) seed = GetInstanceID(); // Резервный вариант, если стоит в 0,0

        // Сохраняем текущее состояние случайности, чтобы не сломать спавн врагов и другой генерации
        UnityEngine.Random.State previousState = UnityEngine.Random.state;
        // This reseeds the global Random. The state saved above is restored before any other code
        // draws from it.
        UnityEngine.Random.InitState(seed);

        Color selectedColor;
        // A null or empty palette falls back to the HSV branch.
        if (usePalette && colorPalette != null && colorPalette.Length > 0)
        {
            // Случайный выбор из палитры
            selectedColor = colorPalette[UnityEngine.Random.Range(0, colorPalette.Length)];
        }
        else
        {
            // Генерация абсолютно случайного цвета через HSV
            selectedColor = Color.HSVToRGB(
                UnityEngine.Random.value,           // Случайный тон
                UnityEngine.Random.Range(0.2f, 0.7f), // Умеренная насыщенность (не слишком кислотная)
                UnityEngine.Random.Range(0.3f, 0.85f) // Умеренная яркость (достойна реальной палитры)
            );
        }

        // Восстанавливаем предыдущее состояние рандома
        UnityEngine.Random.state = previousState;

        // Получаем все рендереры на машине (и её дочерних объектах, если есть)
        Renderer[] renderers = GetComponentsInChildren<Renderer>(true);

        foreach (Renderer rend in renderers)
        {
            if (rend == null) continue;

            // Проходимся по всем слотам материалов рендерера
            Material[] materials = rend.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                Material mat = materials[i];
                // The match is by substring, so any slot whose name contains targetMaterialName is
                // tinted, including names with an instance suffix.
                if (mat != null && mat.name.Contains(targetMaterialName))
                {
                    // Reading the slot's current block first keeps any other overrides already set
                    // on that slot. Index i limits the change to this slot.
                    rend.GetPropertyBlock(_sharedPropertyBlock, i);
                    _sharedPropertyBlock.SetColor(BaseColorPropertyId, selectedColor);
                    rend.SetPropertyBlock(_sharedPropertyBlock, i);
                }
            }
        }
    }
}

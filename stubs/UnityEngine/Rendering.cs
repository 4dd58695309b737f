// Stand-in for Unity: materials, shaders, meshes and renderers. Nothing is drawn; each keeps the
// values set on it. A renderer's bounds come from its object's transform and its mesh or sprite.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Shader : Object
    {
        static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();

        /// <summary>A shader with that name (every name is found).</summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) { id = s_Ids.Count + 1; s_Ids[name] = id; }
                return id;
            }
        }
    }

    /// <summary>Named values (colours, floats, textures) kept by property id.</summary>
    [Serializable]
    internal class PropertyValues
    {
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal Dictionary<int, float> floats = new Dictionary<int, float>();
        internal Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        internal PropertyValues Copy() => new PropertyValues
        {
            colors = new Dictionary<int, Color>(colors), floats = new Dictionary<int, float>(floats), textures = new Dictionary<int, Texture>(textures),
        };
    }

    public class Material : Object
    {
        [NonSerialized] internal PropertyValues m_Values = new PropertyValues();
        [NonSerialized] readonly HashSet<string> m_Keywords = new HashSet<string>();

        Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            m_Values = source.m_Values.Copy();
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_Values.colors[id] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int id) => m_Values.colors.TryGetValue(id, out var c) ? c : Color.white;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_Values.floats[id] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public float GetFloat(int id) => m_Values.floats.TryGetValue(id, out var f) ? f : 0f;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int id, Texture value) => m_Values.textures[id] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int id) => m_Values.textures.TryGetValue(id, out var t) ? t : null;
        public bool HasProperty(string name) => true;
        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);
    }

    public class MaterialPropertyBlock
    {
        internal PropertyValues m_Values = new PropertyValues();
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int id, Color value) => m_Values.colors[id] = value;
        public Color GetColor(int id) => m_Values.colors.TryGetValue(id, out var c) ? c : Color.clear;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int id, float value) => m_Values.floats[id] = value;
        public float GetFloat(int id) => m_Values.floats.TryGetValue(id, out var f) ? f : 0f;
        public void Clear() { m_Values = new PropertyValues(); }
        public bool isEmpty => m_Values.colors.Count == 0 && m_Values.floats.Count == 0 && m_Values.textures.Count == 0;
    }

    public class Mesh : Object
    {
        Vector3[] m_Vertices = new Vector3[0];
        int[] m_Triangles = new int[0];

        public Vector3[] vertices { get => (Vector3[])m_Vertices.Clone(); set { m_Vertices = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); } }
        public int[] triangles { get => (int[])m_Triangles.Clone(); set => m_Triangles = value != null ? (int[])value.Clone() : new int[0]; }
        public int vertexCount => m_Vertices.Length;
        public Bounds bounds { get; set; }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void RecalculateNormals() { }
        public void Clear() { m_Vertices = new Vector3[0]; m_Triangles = new int[0]; bounds = default; }
    }

    public class MeshFilter : Component
    {
        [NonSerialized] Mesh m_Instance;
        public Mesh sharedMesh { get; set; }
        /// <summary>The filter's own copy of the mesh, made on first use.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Instance == null && sharedMesh != null)
                {
                    m_Instance = (Mesh)Object.Instantiate(sharedMesh);
                    sharedMesh = m_Instance;
                }
                return sharedMesh;
            }
            set { m_Instance = value; sharedMesh = value; }
        }
    }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_SharedMaterials = new Material[0];
        [NonSerialized] bool m_Instanced;
        [NonSerialized] readonly Dictionary<int, PropertyValues> m_Blocks = new Dictionary<int, PropertyValues>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        internal override bool IsOn => m_Enabled;
        public bool isVisible => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";

        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set { if (m_SharedMaterials.Length == 0) m_SharedMaterials = new Material[1]; m_SharedMaterials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_SharedMaterials.Clone(); set => m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; }

        /// <summary>The renderer's own copies of its materials, made on first use (as Unity does).</summary>
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; m_Instanced = true; } }
        public Material[] materials { get { Instance(); return sharedMaterials; } set { sharedMaterials = value; m_Instanced = true; } }
        void Instance()
        {
            if (m_Instanced) return;
            m_Instanced = true;
            for (int i = 0; i < m_SharedMaterials.Length; i++)
                if (m_SharedMaterials[i] != null)
                    m_SharedMaterials[i] = new Material(m_SharedMaterials[i]) { name = m_SharedMaterials[i].name + " (Instance)" };
        }

        /// <summary>Per-renderer values (index -1) or per-material values (by material index).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties) => SetPropertyBlock(properties, -1);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) m_Blocks.Remove(materialIndex);
            else m_Blocks[materialIndex] = properties.m_Values.Copy();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest) => GetPropertyBlock(dest, -1);
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest != null) dest.m_Values = m_Blocks.TryGetValue(materialIndex, out var v) ? v.Copy() : new PropertyValues();
        }
        public bool HasPropertyBlock() => m_Blocks.Count > 0;

        /// <summary>The box the renderer covers in local space (its mesh's bounds; a unit box otherwise).</summary>
        internal virtual Bounds LocalBounds()
        {
            var mf = m_GameObject != null ? m_GameObject.GetComponent<MeshFilter>() : null;
            if (mf != null && mf.sharedMesh != null) return mf.sharedMesh.bounds;
            return new Bounds(Vector3.zero, Vector3.one);
        }

        /// <summary>The world-space axis-aligned box around the renderer.</summary>
        public Bounds bounds
        {
            get
            {
                var lb = LocalBounds();
                var t = transform;
                Vector3 mn = Vector3.one * float.MaxValue, mx = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z);
                    Vector3 w = t.TransformPoint(corner);
                    mn = Vector3.Min(mn, w); mx = Vector3.Max(mx, w);
                }
                var b = new Bounds();
                b.SetMinMax(mn, mx);
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        internal override Bounds LocalBounds() => sprite != null ? sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    /// <summary>A trail behind a moving object (its settings are held).</summary>
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
        public Gradient colorGradient { get; set; } = new Gradient();
        public void Clear() { }
    }

    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    /// <summary>A texture cameras could draw into (its size and state are held).</summary>
    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height; this.depth = depth; this.format = format;
        }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        [NonSerialized] bool m_Created;
        public static RenderTexture active { get; set; }
        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
        public bool IsCreated() => m_Created;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

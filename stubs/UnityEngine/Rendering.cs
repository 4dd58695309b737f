// Stand-in for Unity: materials, shaders, meshes and renderers. Nothing is drawn; each keeps the
// values set on it. A renderer's bounds come from its object's transform and its mesh or sprite.
using System;
using System.Collections.Generic;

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

    /// <summary>Named colours kept by property id.</summary>
    [Serializable]
    internal class PropertyValues
    {
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal PropertyValues Copy() => new PropertyValues { colors = new Dictionary<int, Color>(colors) };
    }

    public class Material : Object
    {
        Material() { }
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
        }

        public Shader shader { get; set; }
    }

    public class MaterialPropertyBlock
    {
        internal PropertyValues m_Values = new PropertyValues();
        /// <summary>
        /// Only colours are held here, unlike Unity's block, which also takes floats, vectors and
        /// textures.
        /// </summary>
        public void SetColor(int id, Color value) => m_Values.colors[id] = value;
    }

    public class Mesh : Object
    {
        public Bounds bounds { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        bool m_Enabled = true;
        Material[] m_SharedMaterials = new Material[0];
        [NonSerialized] bool m_Instanced;
        [NonSerialized] readonly Dictionary<int, PropertyValues> m_Blocks = new Dictionary<int, PropertyValues>();

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        internal override bool IsOn => m_Enabled;
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }

        public Material sharedMaterial
        {
            get => m_SharedMaterials.Length > 0 ? m_SharedMaterials[0] : null;
            set { if (m_SharedMaterials.Length == 0) m_SharedMaterials = new Material[1]; m_SharedMaterials[0] = value; }
        }
        public Material[] sharedMaterials { get => (Material[])m_SharedMaterials.Clone(); set => m_SharedMaterials = value != null ? (Material[])value.Clone() : new Material[0]; }

        /// <summary>The renderer's own copies of its materials, made on first use (as Unity does).</summary>
        public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; m_Instanced = true; } }
        void Instance()
        {
            if (m_Instanced) return;
            m_Instanced = true;
            for (int i = 0; i < m_SharedMaterials.Length; i++)
                if (m_SharedMaterials[i] != null)
                    m_SharedMaterials[i] = new Material(m_SharedMaterials[i]) { name = m_SharedMaterials[i].name + " (Instance)" };
        }

        /// <summary>Per-renderer values (index -1) or per-material values (by material index).</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) m_Blocks.Remove(materialIndex);
            else m_Blocks[materialIndex] = properties.m_Values.Copy();
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex)
        {
            if (dest != null) dest.m_Values = m_Blocks.TryGetValue(materialIndex, out var v) ? v.Copy() : new PropertyValues();
        }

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
        public Gradient colorGradient { get; set; } = new Gradient();
    }

    public enum RenderTextureFormat { ARGB32 = 0 }

    /// <summary>A texture cameras could draw into (its size and state are held).</summary>
    public class RenderTexture : Texture
    {
        /// <summary>
        /// The depth and format arguments are dropped here, whereas Unity keeps them on the
        /// texture.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width; this.height = height;
        }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        [NonSerialized] bool m_Created;
        /// <summary>
        /// No GPU memory is allocated: Create only sets the flag and always reports success, unlike
        /// Unity, where it can fail.
        /// </summary>
        public bool Create() { m_Created = true; return true; }
        public void Release() { m_Created = false; }
        public bool IsCreated() => m_Created;
    }
}

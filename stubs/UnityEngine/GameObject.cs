// Stand-in for Unity: GameObject, Component, Behaviour, MonoBehaviour. Components live in a list on
// their GameObject; messages (Awake, OnEnable, Start, OnDisable, OnDestroy) follow Unity's rules for
// active state, and a prefab (a GameObject kept out of the scene) gets none of them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal bool m_AssetRoot;
        [NonSerialized] internal bool m_DontDestroyOnLoad;
        [NonSerialized] Transform m_Transform;
        bool m_ActiveSelf = true;
        int m_Layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            m_AssetRoot = asset;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Registry.AllGameObjects.Add(this);
        }

        public Transform transform => m_Transform;
        /// <summary>
        /// Any int is stored as the layer in this stub, unlike Unity, which reports an error for a
        /// layer outside 0 to 31.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any string is accepted as the tag in this stub, null becoming "Untagged", unlike Unity,
        /// which throws for a tag that is not defined in its tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool CompareTag(string t) => m_Tag == t;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (m_Transform.parent == null || m_Transform.parent.gameObject.activeInHierarchy);
        public bool isStatic { get; set; }

        /// <summary>True for a prefab and everything under it: such objects get no messages and are not found.</summary>
        internal bool IsAsset { get { var r = m_Transform; while (r.parent != null) r = r.parent; return r.gameObject.m_AssetRoot; } }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            var before = Lifecycle.ActiveSnapshot(this);
            m_ActiveSelf = value;
            Lifecycle.ApplyActivation(before);
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = AddComponentRaw(type);
            if (!IsAsset && activeInHierarchy) Lifecycle.Awaken(c);
            return c;
        }
        internal Component AddComponentRaw(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null && !rt.IsAbstract) AddComponent(rt);
            if (type == typeof(Transform)) return m_Transform;
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            Lifecycle.Register(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed && c is T).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var t in m_Transform.SelfAndDescendants(includeInactive))
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => m_Transform.SelfAndDescendants(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy && !IsAsset) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (var go in Registry.AllGameObjects.ToArray())
            {
                if (go.m_Destroyed || go.IsAsset || !go.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    string path = name.TrimStart('/');
                    if (go.transform.parent == null && path.StartsWith(go.name + "/"))
                    {
                        var t = go.transform.Find(path.Substring(go.name.Length + 1));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                }
                else if (go.name == name) return go;
            }
            return null;
        }


        internal override void DestroyNow() => Lifecycle.DestroyGameObject(this);
    }


    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;
        [NonSerialized] internal bool m_Awakened;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public new string name { get => m_GameObject != null ? m_GameObject.name : base.name; set { if (m_GameObject != null) m_GameObject.name = value; else base.name = value; } }
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();

        internal override void DestroyNow() => Lifecycle.DestroyComponent(this);

        /// <summary>Whether this component is switched on (Behaviour, Collider, Renderer … override it).</summary>
        internal virtual bool IsOn => true;
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_GameObject != null && !m_GameObject.IsAsset && m_GameObject.activeInHierarchy && m_Awakened)
                    PlayerLoop.SendMessage(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;
        internal override bool IsOn => m_Enabled;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Started;
        public bool useGUILayout { get; set; } = true;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);
        public void StopCoroutine(Coroutine routine) => Coroutines.Stop(this, routine);
        public void StopAllCoroutines() => Coroutines.StopAll(this);
    }

    /// <summary>The rules for messages on creation, activation and destruction.</summary>
    internal static class Lifecycle
    {
        /// <summary>Every component in creation order; destroyed ones are swept once a frame.</summary>
        internal static readonly List<Component> All = new List<Component>();

        internal static void Register(Component c) => All.Add(c);

        static int s_Defer;
        static readonly List<Component> s_Deferred = new List<Component>();

        /// <summary>While a scene is built, Awake waits until all its objects and fields are set, as on a scene load.</summary>
        internal static void BeginDefer() => s_Defer++;
        internal static void EndDefer()
        {
            if (--s_Defer > 0) return;
            var list = s_Deferred.ToArray();
            s_Deferred.Clear();
            foreach (var c in list)
                if (!c.m_Destroyed && c.m_GameObject != null && c.m_GameObject.activeInHierarchy) Awaken(c);
        }

        internal static void Awaken(Component c)
        {
            if (c.m_Awakened || c.m_Destroyed) return;
            if (s_Defer > 0) { s_Deferred.Add(c); return; }
            c.m_Awakened = true;
            PlayerLoop.SendMessage(c, "Awake");
            if (c is Behaviour b && b.enabled && !c.m_Destroyed && c.m_GameObject.activeInHierarchy) PlayerLoop.SendMessage(c, "OnEnable");
        }

        internal static List<(Component c, bool on)> ActiveSnapshot(GameObject go)
        {
            var list = new List<(Component, bool)>();
            if (go.IsAsset) return list;
            foreach (var t in go.transform.SelfAndDescendants(true))
                foreach (var c in t.gameObject.m_Components)
                    list.Add((c, t.gameObject.activeInHierarchy));
            return list;
        }

        internal static void ApplyActivation(List<(Component c, bool on)> before)
        {
            foreach (var (c, wasOn) in before)
            {
                if (c.m_Destroyed || c.m_GameObject == null) continue;
                bool on = c.m_GameObject.activeInHierarchy;
                if (on == wasOn) continue;
                if (on)
                {
                    if (!c.m_Awakened) Awaken(c);
                    else if (c is Behaviour b && b.enabled) PlayerLoop.SendMessage(c, "OnEnable");
                }
                else
                {
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                    if (c.m_Awakened && c is Behaviour b && b.enabled) PlayerLoop.SendMessage(c, "OnDisable");
                }
            }
        }

        internal static void DestroyGameObject(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray()) if (c is IEngineDestroy d && !c.m_Destroyed) PlayerLoop.Guard(d.EngineBeforeDestroy);
            foreach (var child in go.transform.m_Children.ToArray()) DestroyGameObject(child.gameObject);
            foreach (var c in go.m_Components.ToArray())
                if (!(c is Transform)) DestroyComponent(c);
            go.transform.m_Destroyed = true;
            go.transform.DetachFromParent();
            go.m_Destroyed = true;
        }

        internal static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            // Destroying a Transform here destroys its whole GameObject, unlike Unity, which
            // refuses to destroy a Transform with an error and leaves the object in place.
            if (c is Transform) { DestroyGameObject(c.m_GameObject); return; }
            bool live = c.m_Awakened && c.m_GameObject != null && !c.m_GameObject.IsAsset;
            if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
            if (live && c is Behaviour b && b.enabled && c.m_GameObject.activeInHierarchy) PlayerLoop.SendMessage(c, "OnDisable");
            if (live) PlayerLoop.SendMessage(c, "OnDestroy");
            c.m_Destroyed = true;
            c.m_GameObject?.m_Components.Remove(c);
        }
    }
}

// Stand-in for Unity: UnityEngine.Object and ScriptableObject. An object compares equal to null once
// destroyed; Destroy takes effect at the end of the frame; the Find calls see live scene objects.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int s_NextId = 1;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyQueued;
        [NonSerialized] readonly int m_InstanceId = s_NextId++;
        [NonSerialized] string m_Name = "";

        public string name { get => m_Name; set => m_Name = value ?? ""; }
        public int GetInstanceID() => m_InstanceId;
        public override string ToString() => $"{m_Name} ({GetType().FullName})";

        static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsNull(this);
        public override int GetHashCode() => m_InstanceId;

        // ---- creation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (IsNull(obj)) return;
            if (t > 0f) { PlayerLoop.ScheduleDestroy(obj, Time.time + t); return; }
            if (obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            PlayerLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj) { if (!IsNull(obj)) obj.DestroyNow(); }

        internal virtual void DestroyNow() { m_Destroyed = true; Registry.Assets.Remove(this); }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ---- finding ----
        public static T FindFirstObjectByType<T>() where T : Object => Registry.Find<T>(false).FirstOrDefault();
        /// <summary>
        /// This always returns the same object as FindFirstObjectByType, while Unity makes no
        /// promise about which match FindAnyObjectByType returns.
        /// </summary>
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Registry.Find<T>(false).ToArray();
    }

    public class ScriptableObject : Object
    {
        public ScriptableObject() { Registry.Assets.Add(this); }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.name = "";
            PlayerLoop.SendMessage(so, "Awake");
            PlayerLoop.SendMessage(so, "OnEnable");
            return so;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var list = new List<T>();
            foreach (var go in Registry.AllGameObjects.ToArray())
            {
                if (go.m_Destroyed) continue;
                if (go is T t) list.Add(t);
                foreach (var c in go.m_Components) if (c is T ct && !c.m_Destroyed) list.Add(ct);
            }
            foreach (var a in Registry.Assets) if (a is T t && !a.m_Destroyed) list.Add(t);
            return list.ToArray();
        }
    }

    /// <summary>Every live GameObject (scene and prefab) and every asset, for the Find calls.</summary>
    internal static class Registry
    {
        internal static readonly List<GameObject> AllGameObjects = new List<GameObject>();
        internal static readonly HashSet<Object> Assets = new HashSet<Object>();

        internal static IEnumerable<T> Find<T>(bool includeInactive) where T : Object
        {
            foreach (var go in AllGameObjects.ToArray())
            {
                if (go.m_Destroyed || go.IsAsset) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (go is T t) { yield return t; continue; }
                foreach (var c in go.m_Components.ToArray())
                    if (c is T ct && !c.m_Destroyed) yield return ct;
            }
        }
    }
}

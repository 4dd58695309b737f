// Stand-in for Unity: Instantiate. Clones a hierarchy as Unity does: new component instances (their
// field initialisers run), serialized fields copied (public or [SerializeField]; arrays, lists and
// [Serializable] values copied, not shared), references into the source hierarchy pointed at the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.StandIn;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly s_StandIn = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Clone(Object original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return CloneGameObject(go, parent, worldStays, pos, rot);
            if (original is Component comp)
            {
                var copy = CloneGameObject(comp.gameObject, parent, worldStays, pos, rot);
                int index = comp.gameObject.m_Components.IndexOf(comp);
                return copy.m_Components[index];
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, clone, map);
            clone.name = original.name + "(Clone)";
            return clone;
        }

        static GameObject CloneGameObject(GameObject src, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var root = Structure(src, map);
            root.name = src.name + "(Clone)";
            // Fields after all components exist, so references inside the hierarchy can be remapped.
            foreach (var pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component sc && !(sc is Transform)) CopyFields(sc, pair.Value, map);

            var t = root.transform;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            if (pos.HasValue) t.position = pos.Value;
            if (rot.HasValue) t.rotation = rot.Value;
            else if (parent != null && worldStays)
            {
                t.position = src.transform.position;
                t.rotation = src.transform.rotation;
            }

            if (!root.IsAsset && root.activeInHierarchy)
                foreach (var tr in t.SelfAndDescendants(false))
                    foreach (var c in tr.gameObject.m_Components.ToArray())
                        Lifecycle.Awaken(c);
            return root;
        }

        static GameObject Structure(GameObject src, Dictionary<object, object> map)
        {
            var dst = new GameObject(src.name, false);
            map[src] = dst;
            map[src.transform] = dst.transform;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.isStatic = src.isStatic;
            if (!src.activeSelf) SetActiveRaw(dst, false);
            dst.transform.m_LocalPosition = src.transform.m_LocalPosition;
            dst.transform.m_LocalRotation = src.transform.m_LocalRotation;
            dst.transform.m_LocalScale = src.transform.m_LocalScale;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_GameObject = dst;
                dst.m_Components.Add(copy);
                Lifecycle.Register(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform.m_Children)
            {
                var cd = Structure(child.gameObject, map);
                cd.transform.m_Parent = dst.transform;
                dst.transform.m_Children.Add(cd.transform);
            }
            return dst;
        }

        static readonly FieldInfo s_ActiveField = typeof(GameObject).GetField("m_ActiveSelf", BindingFlags.Instance | BindingFlags.NonPublic);
        static void SetActiveRaw(GameObject go, bool value) => s_ActiveField.SetValue(go, value);

        static FieldInfo[] SerializedFields(Type type)
        {
            if (s_Fields.TryGetValue(type, out var cached)) return cached;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                bool standIn = t.Assembly == s_StandIn;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (standIn) { list.Add(f); continue; }
                    if (f.IsInitOnly) continue;
                    // Auto-property backing fields are always skipped here, even with [field:
                    // SerializeField], which Unity does serialize.
                    if (f.IsDefined(typeof(CompilerGeneratedAttribute))) continue;
                    if (!(f.IsPublic || f.IsDefined(typeof(SerializeField)))) continue;
                    if (!IsSerializable(f.FieldType)) continue;
                    list.Add(f);
                }
            }
            cached = list.ToArray();
            s_Fields[type] = cached;
            return cached;
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializable(t.GetElementType());
            // A list of lists or a list of arrays passes this check through the recursion; Unity
            // does not serialize nested containers, so it copies no such field.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            if (t.Assembly == s_StandIn && (t.IsValueType || t.IsDefined(typeof(SerializableAttribute), false))) return true;
            if (t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && !t.IsGenericTypeDefinition
                && !(t.Namespace ?? "").StartsWith("System") && !typeof(Delegate).IsAssignableFrom(t)) return true;
            return false;
        }

        static void CopyFields(object src, object dst, Dictionary<object, object> map)
        {
            foreach (var f in SerializedFields(src.GetType()))
            {
                object current = f.GetValue(dst);
                f.SetValue(dst, CopyValue(f.GetValue(src), current, map));
            }
        }

        static object CopyValue(object value, object existing, Dictionary<object, object> map)
        {
            // A null value stays null in the copy; Unity's serializer gives back an empty string
            // for a null string field and a new instance for a null [Serializable] class field.
            if (value == null) return null;
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (value is Object uo) return map.TryGetValue(uo, out var mapped) ? mapped : uo;
            if (value is Array arr)
            {
                var copy = Array.CreateInstance(t.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) copy.SetValue(CopyValue(arr.GetValue(i), null, map), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (var item in list) copy.Add(CopyValue(item, null, map));
                return copy;
            }
            if (t.IsValueType)
            {
                object boxed = Activator.CreateInstance(t);
                CopyFields(value, boxed, map);
                return boxed;
            }
            if (!IsSerializable(t)) return value;
            // The copy takes the runtime type of the value, so a derived instance stays derived;
            // Unity serializes a plain field by its declared type and drops the derived part.
            object target = existing != null && existing.GetType() == t ? existing : CreateInstance(t);
            CopyFields(value, target, map);
            return target;
        }

        static object CreateInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }
    }
}

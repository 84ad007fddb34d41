// Stand-in for Unity's Instantiate: a deep clone of a hierarchy and its components' serialized fields, with internal references remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        const int MaxDepth = 10;
        static readonly Assembly s_StandIn = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> s_Serializable = new Dictionary<Type, bool>();
        static readonly Dictionary<Type, bool> s_Plain = new Dictionary<Type, bool>();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is null || !original.IsAlive) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                Object copy = original.ShallowCloneForInstantiate();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject clone = CloneTree(srcGo, map);
            var receivers = new List<ISerializationCallbackReceiver>();
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (!(pair.Key is Component sc) || sc is Transform) continue;
                var dc = (Component)pair.Value;
                if (sc is ISerializationCallbackReceiver before) SafeCall(before.OnBeforeSerialize);
                CopyFields(sc, dc, sc.GetType(), map, 0);
                if (sc is Behaviour sb) ((Behaviour)dc).enabled = sb.enabled;
                dc.hideFlags = sc.hideFlags;
                if (dc is ISerializationCallbackReceiver after) receivers.Add(after);
            }
            foreach (ISerializationCallbackReceiver r in receivers) SafeCall(r.OnAfterDeserialize);
            clone.name = srcGo.name + "(Clone)";

            Transform t = clone.m_Transform, st = srcGo.m_Transform;
            if (parent is not null && parent.m_Destroyed) parent = null;
            if (parent != null)
            {
                t.m_Parent = parent;
                parent.m_Children.Add(t);
            }
            int sceneHandle = parent != null ? parent.m_GameObject.m_SceneHandle : SceneManager.HandleForNewObjects();
            if (position.HasValue)
            {
                t.position = position.Value;
                t.rotation = rotation ?? new Quaternion(0f, 0f, 0f, 1f);
            }
            else if (parent != null && worldPositionStays)
            {
                t.position = st.position;
                t.rotation = st.rotation;
                Vector3 ws = st.lossyScale, ps = parent.lossyScale;
                t.localScale = new Vector3(ps.x != 0f ? ws.x / ps.x : ws.x, ps.y != 0f ? ws.y / ps.y : ws.y, ps.z != 0f ? ws.z / ps.z : ws.z);
            }
            GameObject.ChangeHierarchy(clone, () => clone.SetSceneRecursive(sceneHandle));
            return original is GameObject ? clone : map[original];
        }

        static void SafeCall(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = src.m_Transform is RectTransform ? new GameObject(src.name, typeof(RectTransform)) : new GameObject(src.name);
            go.m_SceneHandle = 0; // outside any scene until every field is copied: no callbacks yet
            go.tag = src.tag;
            go.layer = src.layer;
            go.hideFlags = src.hideFlags;
            go.isStatic = src.isStatic;
            if (!src.activeSelf) go.SetActive(false);
            map[src] = go;
            map[src.m_Transform] = go.m_Transform;
            go.m_Transform.CopyLocalFrom(src.m_Transform);
            go.m_Transform.hideFlags = src.m_Transform.hideFlags;
            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                go.AttachComponent(cc);
                map[c] = cc;
            }
            foreach (Transform child in src.m_Transform.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                GameObject cc = CloneTree(child.m_GameObject, map);
                cc.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return go;
        }

        /// <summary>Copies src's serialized fields onto dst (a ScriptableObject copy, or a component clone).</summary>
        internal static void CopySerializedFields(Object src, Object dst, Dictionary<Object, Object> map)
        {
            CopyFields(src, dst, src.GetType(), map ?? new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance), 0);
        }

        static bool IsCoreBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) ||
            t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(RectTransform) || t == typeof(object) || t == typeof(ValueType);

        /// <summary>The fields a clone carries: Unity's serialization rules for game types; every data field for the stand-in's own types.</summary>
        static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && !IsCoreBase(t); t = t.BaseType)
            {
                bool standIn = t.Assembly == s_StandIn;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsLiteral || Attribute.IsDefined(f, typeof(NonSerializedAttribute))) continue;
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!standIn)
                    {
                        bool marked = f.IsDefined(typeof(SerializeField), false) || f.IsDefined(typeof(SerializeReference), false);
                        if (!f.IsPublic && !marked) continue;
                        if (f.IsInitOnly) continue;
                        if (!f.IsDefined(typeof(SerializeReference), false) && !IsSerializable(f.FieldType)) continue;
                    }
                    list.Add(f);
                }
            }
            FieldInfo[] arr = list.ToArray();
            s_Fields[type] = arr;
            return arr;
        }

        static bool IsSerializable(Type t)
        {
            if (s_Serializable.TryGetValue(t, out bool ok)) return ok;
            s_Serializable[t] = false; // guards recursion
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) ok = true;
            else if (typeof(Object).IsAssignableFrom(t)) ok = true;
            else if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer || t.IsInterface || t.IsAbstract && !t.IsSealed) ok = false;
            else if (t.IsArray) ok = t.GetArrayRank() == 1 && IsElementSerializable(t.GetElementType());
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) ok = IsElementSerializable(t.GetGenericArguments()[0]);
            else if (t.Assembly == s_StandIn) ok = true;
            else ok = t.Assembly != typeof(object).Assembly && t.IsDefined(typeof(SerializableAttribute), false) && !t.IsGenericTypeDefinition;
            s_Serializable[t] = ok;
            return ok;
        }

        static bool IsElementSerializable(Type e) =>
            !(e.IsArray || e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializable(e);

        /// <summary>Value types whose fields hold no references: a boxed copy is already a deep copy.</summary>
        static bool IsPlain(Type t)
        {
            if (t.IsPrimitive || t.IsEnum) return true;
            if (s_Plain.TryGetValue(t, out bool plain)) return plain;
            s_Plain[t] = false;
            plain = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsValueType || !IsPlain(f.FieldType)) { plain = false; break; }
            s_Plain[t] = plain;
            return plain;
        }

        static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in FieldsOf(type))
            {
                object value = f.GetValue(src);
                if (!TryClone(value, map, depth, out object copy)) continue;
                try { f.SetValue(dst, copy); } catch (ArgumentException) { }
            }
        }

        static bool TryClone(object value, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = value;
            switch (value)
            {
                // A null field stays null in the clone; Unity gives a plain serializable class or
                // array field a new default value instead, except on [SerializeReference] fields.
                case null: return true;
                case Object o:
                    if (map.TryGetValue(o, out Object mapped)) copy = mapped;
                    return true;
                case string _: return true;
            }
            Type t = value.GetType();
            if (t.IsValueType)
            {
                if (IsPlain(t)) return true;
                if (depth >= MaxDepth) return true;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (f.FieldType.IsValueType && IsPlain(f.FieldType)) continue;
                    if (TryClone(f.GetValue(value), map, depth + 1, out object fv)) f.SetValue(value, fv); // value is a fresh box
                }
                return true;
            }
            if (depth >= MaxDepth) return false;
            if (t.IsArray)
            {
                var src = (Array)value;
                if (src.Rank != 1) return false;
                Array arr = Array.CreateInstance(t.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++)
                    if (TryClone(src.GetValue(i), map, depth + 1, out object ev)) arr.SetValue(ev, i);
                copy = arr;
                return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)value;
                var list = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object item in src)
                    list.Add(TryClone(item, map, depth + 1, out object ev) ? ev : item);
                copy = list;
                return true;
            }
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            // The copy takes the value's runtime type, so a derived object in a base-typed field
            // stays derived; Unity treats a field without [SerializeReference] as its declared
            // type and drops the derived part.
            if (!(t.Assembly == s_StandIn || t.Assembly != typeof(object).Assembly && t.IsDefined(typeof(SerializableAttribute), false))) return false;
            if (typeof(IEnumerable).IsAssignableFrom(t) && t.Assembly != s_StandIn) return false;
            object obj;
            try
            {
                obj = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true)
                    : RuntimeHelpers.GetUninitializedObject(t);
            }
            catch (Exception) { return false; }
            if (value is ISerializationCallbackReceiver before) SafeCall(before.OnBeforeSerialize);
            // Each reference is copied on its own, so two fields that share one object get two
            // separate copies; Unity keeps that sharing within the object for [SerializeReference]
            // fields.
            CopyFields(value, obj, t, map, depth + 1);
            if (obj is ISerializationCallbackReceiver after) SafeCall(after.OnAfterDeserialize);
            copy = obj;
            return true;
        }
    }
}

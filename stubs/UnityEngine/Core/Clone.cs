// Stand-in for the Unity engine (not Unity's code): Instantiate, cloning hierarchies with serialized-field copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace UnityEngine
{
    public static partial class StandIn
    {
        sealed class RefEq : IEqualityComparer<Object>
        {
            public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
            public int GetHashCode(Object o) { return RuntimeHelpers.GetHashCode(o); }
        }

        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(new RefEq());
            GameObject src = original as GameObject ?? (original as Component)?.m_GameObject;
            if (src == null)
            {
                Object copy = (Object)Create(original.GetType());
                CopyFields(original, copy, map, 0);
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }
            GameObject root;
            s_Hold++;
            try
            {
                root = CloneTree(src, map);
                foreach (KeyValuePair<Object, Object> p in map)
                {
                    if (p.Key is Component && !(p.Key is Transform)) CopyFields(p.Key, p.Value, map, 0);
                }
                root.m_Name = src.m_Name + "(Clone)";
                Transform t = root.m_Transform;
                if (parent == null)
                {
                    t.m_LocalPosition = src.m_Transform.position;
                    t.m_LocalRotation = src.m_Transform.rotation;
                }
                else
                {
                    t.SetParent(parent, worldPositionStays);
                }
            }
            finally
            {
                s_Hold--;
            }
            root.Refresh();
            return map[original];
        }

        static GameObject CloneTree(GameObject s, Dictionary<Object, Object> map)
        {
            GameObject d = new GameObject(s.m_Name, s.m_Transform.GetType(), false);
            d.m_ActiveSelf = s.m_ActiveSelf;
            d.layer = s.layer;
            d.tag = s.tag;
            Transform st = s.m_Transform, dt = d.m_Transform;
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            map[s] = d;
            map[st] = dt;
            foreach (Component c in s.m_Components)
            {
                if (c is Transform) continue;
                map[c] = d.Attach((Component)Create(c.GetType()));
            }
            foreach (Transform ch in st.m_Children)
            {
                Transform ct = CloneTree(ch.m_GameObject, map).m_Transform;
                ct.m_Parent = dt;
                dt.m_Children.Add(ct);
            }
            return d;
        }

        static object Create(Type t)
        {
            return t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(t, true) : FormatterServices.GetUninitializedObject(t);
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                    if (!Serializable(f.FieldType, true)) continue;
                    f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map, depth));
                }
            }
        }

        // Unity's rule of thumb: values, engine objects, curves, [Serializable] user classes, and one level of array/List of those.
        static bool Serializable(Type t, bool allowCollection)
        {
            // Every value type passes this check and is then copied whole, including fields marked
            // NonSerialized. Unity serializes only built-in, primitive, enum and [Serializable]
            // structs, and copies just their serialized fields.
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(t) || t == typeof(AnimationCurve)) return true;
            if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && Serializable(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowCollection && Serializable(t.GetGenericArguments()[0], false);
            return t.IsClass && !t.IsAbstract && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t)
                && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        }

        static object CopyValue(object v, Type t, Dictionary<Object, Object> map, int depth)
        {
            // A null field stays null in the clone here. Unity's serializer has no null for custom
            // serializable classes, so in Unity the clone gets a fresh default instance.
            if (v == null || t.IsValueType || t == typeof(string)) return v;
            if (v is Object o)
            {
                if (!Object.Alive(o)) return null;
                Object n;
                return map.TryGetValue(o, out n) ? n : o;
            }
            if (v is AnimationCurve curve) return new AnimationCurve(curve.keys);
            if (t.IsArray)
            {
                Type et = t.GetElementType();
                Array a = (Array)v, r = Array.CreateInstance(et, a.Length);
                for (int i = 0; i < a.Length; i++) r.SetValue(CopyValue(a.GetValue(i), et, map, depth + 1), i);
                return r;
            }
            if (v is IList list)
            {
                Type et = t.GetGenericArguments()[0];
                IList r = (IList)Activator.CreateInstance(t);
                foreach (object x in list) r.Add(CopyValue(x, et, map, depth + 1));
                return r;
            }
            if (depth > 10) return null;
            object c = Create(t);
            CopyFields(v, c, map, depth + 1);
            return c;
        }
    }
}

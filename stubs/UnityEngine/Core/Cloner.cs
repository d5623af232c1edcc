// Plain stand-in for Unity's Instantiate copy (not the real Unity engine): serialized fields copied, inner references remapped.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static GameObject CloneHierarchy(GameObject source, string name)
        {
            var map = new Dictionary<Object, Object>();
            GameObject result = null;
            Engine.Deferred(() =>
            {
                var pairs = new List<(Component src, Component dst)>();
                foreach (var t in source.transform.SelfAndDescendants().ToList())
                {
                    var g = t.gameObject;
                    var copy = new GameObject(g == source ? name : g.name);
                    copy.SetActiveQuiet(g.activeSelf);
                    copy.layer = g.layer; copy.tag = g.tag; copy.hideFlags = g.hideFlags;
                    if (t is RectTransform) copy.AddComponent(typeof(RectTransform));
                    map[g] = copy; map[t] = copy.transform;
                    pairs.Add((t, copy.transform));
                    if (g != source) copy.transform.SetParent((Transform)map[t.parent], false);
                    else result = copy;
                    foreach (var c in g.components)
                    {
                        if (c is Transform || c.destroyed) continue;
                        var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                        cc.Bind(copy);
                        copy.components.Add(cc);
                        Engine.OnComponentAdded(cc);
                        map[c] = cc;
                        pairs.Add((c, cc));
                    }
                }
                foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            });
            return result;
        }

        internal static Object CloneAsset(Object original)
        {
            // Beyond ShallowCopy, only array fields get new arrays, and those are shallow clones
            // whose elements stay shared; Unity's Instantiate of an asset deep-copies its
            // serialized data.
            var copy = original.ShallowCopy();
            foreach (var f in Fields(copy.GetType(), true))
                if (f.GetValue(copy) is Array a) f.SetValue(copy, a.Clone());
            return copy;
        }

        // As Unity's serializer does for a new component or asset: serialized fields of class, list,
        // array and string types are never null.
        internal static void InitSerialized(object target, int depth = 0)
        {
            // Nesting stops once depth passes 7 here, sooner than Unity's serializer, which goes
            // ten levels deep.
            if (depth > 7) return;
            foreach (var f in Fields(target.GetType(), false))
            {
                if (f.GetValue(target) != null || IsStandIn(f.DeclaringType)) continue;
                var t = f.FieldType;
                object v = null;
                if (t == typeof(string)) v = "";
                else if (t.IsArray) v = Array.CreateInstance(t.GetElementType(), 0);
                else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) v = Activator.CreateInstance(t);
                else if (t.IsClass && !typeof(Object).IsAssignableFrom(t) && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                {
                    v = Activator.CreateInstance(t);
                    InitSerialized(v, depth + 1);
                }
                if (v != null) f.SetValue(target, v);
            }
        }

        static bool IsStandIn(Type t) => t.Assembly == typeof(Object).Assembly;

        static IEnumerable<FieldInfo> Fields(Type type, bool all)
        {
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsLiteral) continue;
                    if (all || IsStandIn(t)) { if (!f.IsInitOnly || IsStandIn(t)) yield return f; continue; }
                    if (f.IsInitOnly) continue;
                    if (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) yield return f;
                }
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (var f in Fields(src.GetType(), false))
            {
                var v = f.GetValue(src);
                if (!Serializable(f.FieldType, v)) continue;
                f.SetValue(dst, CloneValue(v, map));
            }
        }

        static bool Serializable(Type declared, object v)
        {
            if (v == null) return true;
            var t = v.GetType();
            if (typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t.IsValueType || v is Object) return true;
            if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))) return true;
            return t.IsDefined(typeof(SerializableAttribute), false) || IsStandIn(t);
        }

        static object CloneValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(CloneValue(a.GetValue(i), map), i);
                    return arr;
                case IList list when v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(v.GetType());
                    foreach (var e in list) nl.Add(CloneValue(e, map));
                    return nl;
            }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || t.IsValueType) return v;
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return v;
            // The copy keeps the value's runtime type, whereas Unity's plain field serialization
            // copies by the field's declared type and drops subclass data.
            var copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
            // Every field not marked NonSerialized is copied here, private ones included, whereas
            // Unity copies only the public and [SerializeField] fields of a nested class.
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.IsNotSerialized) f.SetValue(copy, CloneValue(f.GetValue(v), map));
            return copy;
        }
    }
}

// Stand-in for Unity's Instantiate: copies a hierarchy's serialized fields into fresh components and
// remaps references to objects inside the copied hierarchy onto their copies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Clone
    {
        internal static Object Of(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original is GameObject g ? g : original is Component c ? c.gameObject : null;
            if (sourceRoot == null)
            {
                var map0 = new Dictionary<Object, Object>();
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map0[original] = copy;
                CopyFields(original, copy, map0);
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var root = CloneTree(sourceRoot, map);
            root.name = sourceRoot.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component && !(pair.Key is Transform)) CopyFields(pair.Key, pair.Value, map);

            var t = root.transform;
            if (parent)
            {
                // The copy keeps the source root's local position, rotation and scale under the
                // new parent, whether or not worldPositionStays is set. Unity, when
                // worldPositionStays is set, keeps the original's world position and rotation
                // instead.
                t.SetParentQuiet(parent);
                if (!worldPositionStays && position == null)
                {
                    t.local = sourceRoot.transform.local; // a RectTransform keeps its anchoredPosition
                    t.localRotation = sourceRoot.transform.localRotation;
                }
            }
            if (position.HasValue) t.position = position.Value;
            if (rotation.HasValue) t.rotation = rotation.Value;

            bool intoWorld = parent ? parent.gameObject.inWorld : !World.BuildingPrefabs;
            if (intoWorld) World.Enter(root);
            return original is GameObject ? root : map[original];
        }

        /// <summary>Copies a hierarchy as a prefab that stays outside the world (PrefabAPI.InstantiateClone).</summary>
        public static GameObject AsPrefab(GameObject original, string name)
        {
            using (World.PrefabScope())
            {
                var copy = (GameObject)Of(original, null, true, null, null);
                copy.name = name;
                copy.MarkInWorld(false);
                return copy;
            }
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(true) { name = source.name, layer = source.layer, tag = source.tag };
            go.inWorld = false;
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            foreach (var c in source.components)
            {
                if (!c) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
                if (c is Transform st)
                {
                    var ct = (Transform)copy;
                    ct.localPosition = st.localPosition;
                    ct.localRotation = st.localRotation;
                    ct.localScale = st.localScale;
                    if (st is RectTransform sr) ((RectTransform)ct).CopyLayout(sr);
                }
            }
            foreach (var child in source.transform.children.ToArray())
            {
                if (!child) continue;
                var childCopy = CloneTree(child.gameObject, map);
                childCopy.transform.SetParentQuiet(go.transform);
            }
            return go;
        }

        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] Serialized(Type type)
        {
            if (fieldCache.TryGetValue(type, out var fields)) return fields;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                 && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.GetCustomAttribute<NonSerializedAttribute>() != null) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    list.Add(f);
                }
            }
            return fieldCache[type] = list.ToArray();
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var f in Serialized(source.GetType()))
            {
                var value = f.GetValue(source);
                if (TryCopy(value, f.FieldType, map, out var copy)) f.SetValue(target, copy);
            }
        }

        private static bool TryCopy(object value, Type type, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            // A null field stays null in the copy. Unity's serializer instead gives a null field
            // of a custom serializable class a new default instance.
            if (value == null) return true;
            if (value is Object o) { copy = o && map.TryGetValue(o, out var m) ? m : o; return true; }
            var vt = value.GetType();
            if (vt.IsPrimitive || vt.IsEnum || value is string || value is decimal) return true;
            if (typeof(Delegate).IsAssignableFrom(vt)) return false;
            if (vt.IsArray)
            {
                var array = (Array)value;
                var et = vt.GetElementType();
                var result = Array.CreateInstance(et, array.Length);
                for (int i = 0; i < array.Length; i++)
                    if (TryCopy(array.GetValue(i), et, map, out var e)) result.SetValue(e, i);
                copy = result;
                return true;
            }
            if (vt.IsGenericType && vt.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(vt);
                var et = vt.GetGenericArguments()[0];
                foreach (var item in (IList)value)
                    list.Add(TryCopy(item, et, map, out var e) ? e : null);
                copy = list;
                return true;
            }
            // Any struct is copied here, whether or not it is marked Serializable. Unity copies
            // only serializable structs and its own built-in ones, such as Vector3.
            if (vt.IsValueType)
            {
                // A boxed copy keeps every field; references inside are remapped.
                var boxed = vt.GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(value, null);
                CopyFields(value, boxed, map);
                copy = boxed;
                return true;
            }
            if (vt.GetCustomAttribute<SerializableAttribute>() != null && vt.Namespace != "System")
            {
                var result = Activator.CreateInstance(vt, true);
                CopyFields(value, result, map);
                copy = result;
                return true;
            }
            return false;
        }
    }
}

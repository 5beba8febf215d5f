// Stand-in for the engine: Instantiate. The clone gets fresh components; serialized fields (public or [SerializeField]
// in the game's classes; every field not marked [NonSerialized] in the stand-in's own classes) are copied, with
// references inside the cloned hierarchy remapped. Non-engine reference types are deep-copied only when [Serializable];
// otherwise the clone keeps its own initializer. Delegates are never copied. Awake/OnEnable run once it is built.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        private static readonly Assembly EngineAssembly = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, bool setPose, Vector3 position, Quaternion rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            switch (original)
            {
                case GameObject go:
                    return CloneGameObject(go, parent, worldPositionStays, setPose, position, rotation, go);
                case Component c:
                    return CloneGameObject(c.gameObject, parent, worldPositionStays, setPose, position, rotation, c);
                case ScriptableObject so:
                    {
                        var copy = (ScriptableObject)RuntimeHelpers.GetUninitializedObject(so.GetType());
                        copy.InitObject();
                        RunConstructor(copy);
                        var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance) { { so, copy } };
                        CopyFields(so, copy, map);
                        copy.name = so.name + "(Clone)";
                        World.ScriptableObjects.Add(copy);
                        copy.RunCreationMessages();
                        return copy;
                    }
                case Material m:
                    return new Material(m) { name = m.name + "(Clone)" };
                default:
                    {
                        // Any other engine object is copied with MemberwiseClone, so each
                        // reference-typed field of the clone still points at the original's array
                        // or object, unlike Unity, where a cloned Mesh or Texture2D can be changed
                        // without touching the original.
                        var copy = (Object)MemberwiseCopy(original);
                        copy.m_InstanceID = 0;
                        copy.InitObject();
                        copy.name = original.name + "(Clone)";
                        return copy;
                    }
            }
        }

        private static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static object MemberwiseCopy(object o) => MemberwiseCloneMethod.Invoke(o, null);

        private static void RunConstructor(object instance)
        {
            var ctor = instance.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor == null) return;
            try
            {
                ctor.Invoke(instance, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }

        private static Object CloneGameObject(GameObject source, Transform parent, bool worldPositionStays, bool setPose, Vector3 position, Quaternion rotation, Object wanted)
        {
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<KeyValuePair<Component, Component>>();
            var root = BuildHierarchy(source, map, pairs);
            // The root stays out of the loop while it is being built and placed.
            root.m_Building = true;
            try
            {
                foreach (var pair in pairs) CopyFields(pair.Key, pair.Value, map);
                root.name = source.name + "(Clone)";
                var rt = root.transform;
                var st = source.transform;
                if (setPose)
                {
                    if ((object)parent != null) rt.SetParent(parent, false);
                    rt.m_LocalScale = st.m_LocalScale;
                    rt.SetPositionAndRotation(position, rotation);
                }
                else if ((object)parent != null)
                {
                    if (worldPositionStays)
                    {
                        rt.m_LocalPosition = st.position;
                        rt.m_LocalRotation = st.rotation;
                        rt.m_LocalScale = st.lossyScale;
                        rt.SetParent(parent, true);
                    }
                    else
                    {
                        rt.SetParent(parent, false);
                        rt.m_LocalPosition = st.m_LocalPosition;
                        rt.m_LocalRotation = st.m_LocalRotation;
                        rt.m_LocalScale = st.m_LocalScale;
                    }
                }
                else
                {
                    rt.m_LocalPosition = st.position;
                    rt.m_LocalRotation = st.rotation;
                    rt.m_LocalScale = st.m_LocalScale;
                }
            }
            finally
            {
                MarkBuilding(root, false);
            }
            World.RefreshActivation(root);
            return map.TryGetValue(wanted, out var result) ? result : root;
        }

        private static void MarkBuilding(GameObject go, bool value)
        {
            go.m_Building = value;
            foreach (var child in go.transform.m_Children) MarkBuilding(child.m_GameObject, value);
        }

        private static GameObject BuildHierarchy(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(source.name);
            clone.m_Building = true;
            clone.m_ActiveSelf = source.m_ActiveSelf;
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone.hideFlags = source.hideFlags;
            map[source] = clone;
            var st = source.transform;
            var ct = clone.transform;
            map[st] = ct;
            ct.m_LocalPosition = st.m_LocalPosition;
            ct.m_LocalRotation = st.m_LocalRotation;
            ct.m_LocalScale = st.m_LocalScale;
            foreach (var c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var copy = clone.CreateComponent(c.GetType());
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (var child in st.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                var childClone = BuildHierarchy(child.m_GameObject, map, pairs);
                childClone.transform.m_Parent = ct;
                ct.m_Children.Add(childClone.transform);
            }
            return clone;
        }

        // Serialized fields of a component or scriptable object, from its class up to the engine base.
        private static FieldInfo[] FieldsOf(Type type)
        {
            lock (FieldCache)
            {
                if (FieldCache.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    bool engine = t.Assembly == EngineAssembly;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                        list.Add(f);
                    }
                }
                var result = list.ToArray();
                FieldCache[type] = result;
                return result;
            }
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (var f in FieldsOf(source.GetType()))
            {
                if (TryCopy(f.GetValue(source), f.FieldType, map, 0, out object value)) f.SetValue(target, value);
            }
        }

        private static bool IsSerializableClass(Type t) => t.IsSerializable && !t.IsAbstract && !typeof(Delegate).IsAssignableFrom(t);

        // A copy of value for a field of the declared type, or false when such a field is not copied.
        private static bool TryCopy(object value, Type declared, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = null;
            if (depth > 10) return false;
            if (typeof(Delegate).IsAssignableFrom(declared)) return false;
            if (typeof(Object).IsAssignableFrom(declared))
            {
                var o = value as Object;
                result = (object)o != null && map.TryGetValue(o, out var mapped) ? mapped : value;
                return true;
            }
            if (declared.IsPrimitive || declared.IsEnum || declared == typeof(string) || declared == typeof(decimal))
            {
                result = value;
                return true;
            }
            // Every struct value is carried over, whether or not its type is [Serializable]; Unity
            // serializes only [Serializable] custom structs, so in Unity a clone's field of an
            // unmarked struct keeps its initial value.
            if (declared.IsValueType)
            {
                if (value == null) return false;
                var boxed = value;
                if (declared.Assembly != EngineAssembly && declared.IsSerializable && HasReferenceFields(declared))
                {
                    boxed = MemberwiseCopy(value);
                    CopySerializableFields(value, boxed, map, depth + 1);
                }
                result = boxed;
                return true;
            }
            if (declared.IsArray)
            {
                var elem = declared.GetElementType();
                // A null array here, like a null list below, stays null in the clone, whereas
                // Unity's serializer hands the clone an empty one. Arrays or lists of arrays or
                // lists are copied level by level, although Unity does not serialize such nested
                // collections.
                if (value == null)
                {
                    result = null;
                    return true;
                }
                var src = (Array)value;
                var dst = Array.CreateInstance(elem, src.Length);
                for (int i = 0; i < src.Length; i++)
                    if (TryCopy(src.GetValue(i), elem, map, depth + 1, out var item)) dst.SetValue(item, i);
                result = dst;
                return true;
            }
            if (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (value == null)
                {
                    result = null;
                    return true;
                }
                var elem = declared.GetGenericArguments()[0];
                var dst = (IList)Activator.CreateInstance(declared);
                foreach (var item in (IList)value)
                    if (TryCopy(item, elem, map, depth + 1, out var copy)) dst.Add(copy);
                result = dst;
                return true;
            }
            if (IsSerializableClass(declared) && !declared.IsInterface)
            {
                // A null field of a [Serializable] class stays null here. Unity's serializer
                // cannot store null for such a field unless it has [SerializeReference], so the
                // clone gets a new default instance.
                if (value == null)
                {
                    result = null;
                    return true;
                }
                // The copy takes the value's runtime type, so a subclass instance stays a
                // subclass. Without [SerializeReference], Unity rebuilds the field as its declared
                // type and drops the subclass's own fields.
                var type = value.GetType();
                var copy = RuntimeHelpers.GetUninitializedObject(type);
                RunConstructor(copy);
                CopySerializableFields(value, copy, map, depth + 1);
                result = copy;
                return true;
            }
            return false;
        }

        private static bool HasReferenceFields(Type t)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsValueType && f.FieldType != typeof(string)) return true;
            return false;
        }

        private static void CopySerializableFields(object source, object target, Dictionary<Object, Object> map, int depth)
        {
            for (var t = source.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (TryCopy(f.GetValue(source), f.FieldType, map, depth, out var value)) f.SetValue(target, value);
                }
            }
        }
    }
}

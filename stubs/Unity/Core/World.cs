// Stand-in for the engine: the registry of live objects, activation (Awake/OnEnable/OnDisable) and destruction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // Internal to the stand-in: other parts of it may read the registry.
    internal static class World
    {
        // Live GameObjects in creation order.
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<ScriptableObject> ScriptableObjects = new List<ScriptableObject>();
        // Live MonoBehaviours sorted by execution order, then creation.
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<KeyValuePair<Object, double>> PendingDestroy = new List<KeyValuePair<Object, double>>();

        internal static void Clear()
        {
            GameObjects.Clear();
            ScriptableObjects.Clear();
            Behaviours.Clear();
            PendingDestroy.Clear();
        }

        internal static void AddBehaviour(MonoBehaviour mb)
        {
            int order = MessageTable.For(mb.GetType()).Order;
            int lo = 0, hi = Behaviours.Count;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                var other = Behaviours[mid];
                int otherOrder = MessageTable.For(other.GetType()).Order;
                if (otherOrder < order || (otherOrder == order && other.m_InstanceID < mb.m_InstanceID)) lo = mid + 1;
                else hi = mid;
            }
            Behaviours.Insert(lo, mb);
        }

        internal static IEnumerable<T> Find<T>(bool includeInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Find(typeof(T), includeInactive, sortMode).Cast<T>();
        }

        internal static List<Object> Find(Type type, bool includeInactive, FindObjectsSortMode sortMode)
        {
            var result = new List<Object>();
            bool wantGameObjects = type.IsAssignableFrom(typeof(GameObject));
            bool wantComponents = typeof(Component).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(Component)) || type.IsInterface;
            bool wantScriptables = typeof(ScriptableObject).IsAssignableFrom(type) || type.IsAssignableFrom(typeof(ScriptableObject)) || type.IsInterface;
            if (wantGameObjects || wantComponents)
            {
                foreach (var go in GameObjects)
                {
                    if (go.m_Destroyed) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (wantGameObjects) result.Add(go);
                    if (wantComponents)
                        foreach (var c in go.m_Components)
                            if (!c.m_Destroyed && type.IsInstanceOfType(c)) result.Add(c);
                }
            }
            if (wantScriptables)
                foreach (var so in ScriptableObjects)
                    if (!so.m_Destroyed && type.IsInstanceOfType(so)) result.Add(so);
            if (sortMode == FindObjectsSortMode.InstanceID) result.Sort((a, b) => a.m_InstanceID.CompareTo(b.m_InstanceID));
            return result;
        }

        // Brings every component under go in line with its active state: Awake on first activation, OnEnable, OnDisable.
        internal static void RefreshActivation(GameObject go)
        {
            if (go.m_Destroyed) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (c.m_Destroyed || go.m_Destroyed) continue;
                RefreshComponent(c);
            }
            if (go.m_Destroyed) return;
            foreach (var child in go.transform.m_Children.ToArray())
                if (child.m_GameObject != null) RefreshActivation(child.m_GameObject);
        }

        internal static void RefreshComponent(Component c)
        {
            if (!(c is Behaviour b)) return;
            var go = c.m_GameObject;
            bool active = go.activeInHierarchy && !go.m_Building;
            if (active && !b.m_Awoken)
            {
                b.m_Awoken = true;
                if (b is MonoBehaviour mb)
                {
                    var awake = MessageTable.For(mb.GetType()).Awake;
                    if (awake != null) MessageTable.Invoke(awake, mb, null);
                }
                if (b.m_Destroyed) return;
                active = go.activeInHierarchy && !go.m_Building;
            }
            bool should = active && b.m_Enabled && !b.m_Destroyed;
            if (should && !b.m_EnabledInLoop)
            {
                b.m_EnabledInLoop = true;
                if (b is MonoBehaviour mb)
                {
                    var onEnable = MessageTable.For(mb.GetType()).OnEnable;
                    if (onEnable != null) MessageTable.Invoke(onEnable, mb, null);
                }
            }
            else if (!should && b.m_EnabledInLoop)
            {
                b.m_EnabledInLoop = false;
                if (b is MonoBehaviour mb)
                {
                    var onDisable = MessageTable.For(mb.GetType()).OnDisable;
                    if (onDisable != null) MessageTable.Invoke(onDisable, mb, null);
                }
            }
            if (!active && b is MonoBehaviour owner) Coroutines.StopAll(owner);
        }

        internal static void ScheduleDestroy(Object obj, double when)
        {
            PendingDestroy.Add(new KeyValuePair<Object, double>(obj, when));
        }

        // End of frame: destroys everything whose time has come, including what OnDestroy asks to destroy.
        internal static void FlushDestroys()
        {
            double now = Time.timeAsDouble;
            while (true)
            {
                var due = new List<Object>();
                for (int i = 0; i < PendingDestroy.Count; i++)
                {
                    if (PendingDestroy[i].Value <= now + 1e-9)
                    {
                        due.Add(PendingDestroy[i].Key);
                        PendingDestroy.RemoveAt(i);
                        i--;
                    }
                }
                if (due.Count == 0) break;
                foreach (var obj in due) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    {
                        var table = MessageTable.For(so.GetType());
                        if (table.OnDisable != null) MessageTable.Invoke(table.OnDisable, so, null);
                        if (table.OnDestroy != null) MessageTable.Invoke(table.OnDestroy, so, null);
                        so.m_Destroyed = true;
                        ScriptableObjects.Remove(so);
                        break;
                    }
                // Any other kind of Object only gets its destroyed flag set here; nothing is
                // released or notified, whereas the engine also frees the object's native data.
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void CollectSubtree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (var child in go.transform.m_Children)
                if (child.m_GameObject != null && !child.m_GameObject.m_Destroyed) CollectSubtree(child.m_GameObject, into);
        }

        private static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            CollectSubtree(root, all);
            foreach (var go in all) go.m_BeingDestroyed = true;
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray())
                    if (c is Behaviour b && b.m_EnabledInLoop && !b.m_Destroyed)
                    {
                        b.m_EnabledInLoop = false;
                        if (b is MonoBehaviour mb)
                        {
                            var onDisable = MessageTable.For(mb.GetType()).OnDisable;
                            if (onDisable != null) MessageTable.Invoke(onDisable, mb, null);
                        }
                    }
            foreach (var go in all)
                foreach (var c in go.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awoken && !mb.m_Destroyed)
                    {
                        var onDestroy = MessageTable.For(mb.GetType()).OnDestroy;
                        if (onDestroy != null) MessageTable.Invoke(onDestroy, mb, null);
                    }
            foreach (var go in all)
            {
                foreach (var c in go.m_Components)
                {
                    c.m_Destroyed = true;
                    if (c is MonoBehaviour mb)
                    {
                        Coroutines.StopAll(mb);
                        Behaviours.Remove(mb);
                    }
                }
                go.m_Destroyed = true;
                GameObjects.Remove(go);
            }
            var parent = root.transform.m_Parent;
            if ((object)parent != null) parent.m_Children.Remove(root.transform);
        }

        private static void DestroyComponent(Component c)
        {
            var go = c.m_GameObject;
            if (c is Behaviour b && b.m_EnabledInLoop)
            {
                b.m_EnabledInLoop = false;
                if (b is MonoBehaviour mb)
                {
                    var onDisable = MessageTable.For(mb.GetType()).OnDisable;
                    if (onDisable != null) MessageTable.Invoke(onDisable, mb, null);
                }
            }
            if (c is MonoBehaviour m && m.m_Awoken && !m.m_Destroyed)
            {
                var onDestroy = MessageTable.For(m.GetType()).OnDestroy;
                if (onDestroy != null) MessageTable.Invoke(onDestroy, m, null);
            }
            c.m_Destroyed = true;
            if (c is MonoBehaviour owner)
            {
                Coroutines.StopAll(owner);
                Behaviours.Remove(owner);
            }
            go?.m_Components.Remove(c);
        }
    }

    // The message methods of a script type, found by reflection (any visibility) and cached.
    internal sealed class MessageTable
    {
        private static readonly Dictionary<Type, MessageTable> Cache = new Dictionary<Type, MessageTable>();
        private static readonly Dictionary<(Type, string, Type), MethodInfo> Named = new Dictionary<(Type, string, Type), MethodInfo>();

        internal MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationFocus, OnApplicationQuit;
        internal int Order;

        internal static MessageTable For(Type type)
        {
            lock (Cache)
            {
                if (Cache.TryGetValue(type, out var table)) return table;
                table = new MessageTable();
                table.Awake = Find(type, "Awake", null);
                table.OnEnable = Find(type, "OnEnable", null);
                table.Start = Find(type, "Start", null);
                table.Update = Find(type, "Update", null);
                table.FixedUpdate = Find(type, "FixedUpdate", null);
                table.LateUpdate = Find(type, "LateUpdate", null);
                table.OnGUI = Find(type, "OnGUI", null);
                table.OnDisable = Find(type, "OnDisable", null);
                table.OnDestroy = Find(type, "OnDestroy", null);
                table.OnApplicationFocus = Find(type, "OnApplicationFocus", typeof(bool));
                table.OnApplicationQuit = Find(type, "OnApplicationQuit", null);
                var order = type.GetCustomAttribute<DefaultExecutionOrder>(true);
                table.Order = order != null ? order.order : 0;
                Cache[type] = table;
                return table;
            }
        }

        // The method of that name taking no argument (argType null) or one argument of argType, declared on the
        // script's own classes (the engine's MonoBehaviour and ScriptableObject declare none).
        internal static MethodInfo Find(Type type, string name, Type argType)
        {
            lock (Named)
            {
                if (Named.TryGetValue((type, name, argType), out var cached)) return cached;
                MethodInfo found = null;
                var types = argType == null ? Type.EmptyTypes : new[] { argType };
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(object); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, types, null);
                    if (found != null) break;
                }
                Named[(type, name, argType)] = found;
                return found;
            }
        }

        // Calls a game method; an exception it throws is logged and the caller goes on, as the engine does.
        internal static object Invoke(MethodInfo method, object target, object[] args)
        {
            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }
    }

    // Stand-in-only API: SendMessage to the active and enabled scripts of a GameObject.
    public static class Messages
    {
        public static void Send(GameObject go, string message, object arg)
        {
            if (!Object.IsAlive(go)) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed || !mb.m_EnabledInLoop) continue;
                var type = mb.GetType();
                MethodInfo m = null;
                if (arg != null) m = MessageTable.Find(type, message, arg.GetType()) ?? FindAssignable(type, message, arg.GetType());
                if (m != null)
                {
                    MessageTable.Invoke(m, mb, new[] { arg });
                    continue;
                }
                m = MessageTable.Find(type, message, null);
                if (m != null) MessageTable.Invoke(m, mb, null);
            }
        }

        private static MethodInfo FindAssignable(Type type, string name, Type argType)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(argType)) return m;
                }
            return null;
        }
    }
}

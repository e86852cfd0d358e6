// Stand-in for the Unity player loop: sends Awake/OnEnable/Start/Update/FixedUpdate/LateUpdate/OnDisable/
// OnDestroy by name, runs fixed steps of 0.02 s, defers Destroy to the end of the frame, and keeps the log.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class World
    {
        private sealed class State { public bool enabled, started; }

        private static readonly Dictionary<Component, State> states = new Dictionary<Component, State>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> destroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        private static float fixedAccumulator;
        private static int buildingPrefabs;

        /// <summary>Every line of the stand-in log, in order.</summary>
        public static readonly List<string> Lines = new List<string>();
        /// <summary>Called with each new log line (the example prints them).</summary>
        public static event Action<string> OnLog;

        public static void Log(string line)
        {
            Lines.Add(line);
            OnLog?.Invoke(line);
        }

        internal static bool BuildingPrefabs => buildingPrefabs > 0;

        /// <summary>While the returned scope is open, new GameObjects are prefabs: outside the world, sent no messages.</summary>
        public static IDisposable PrefabScope() { buildingPrefabs++; return new Scope(); }
        private sealed class Scope : IDisposable { private bool done; public void Dispose() { if (!done) buildingPrefabs--; done = true; } }

        /// <summary>Runs one frame of the given length: due fixed steps, Update, LateUpdate, then the destroy queue.</summary>
        public static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            fixedAccumulator += deltaTime;
            // Every due fixed step runs, however long the frame is. Unity limits one frame's
            // fixed-step catch-up with Time.maximumDeltaTime, so Frame(1f), which gives 50
            // FixedUpdates here, gives fewer there.
            while (fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixed = true;
                StartPending();
                Send("FixedUpdate");
                Time.inFixed = false;
            }
            Time.time += deltaTime;
            StartPending();
            Send("Update");
            Send("LateUpdate");
            FlushDestroyed();
        }

        /// <summary>Runs frames for the given number of seconds at the given rate.</summary>
        public static void Run(float seconds, float frameStep = 1f / 60f)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / frameStep));
            for (int i = 0; i < frames; i++) Frame(frameStep);
        }

        private static bool Live(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy && states.TryGetValue(b, out var s) && s.enabled;

        private static void StartPending()
        {
            foreach (var b in behaviours.ToArray())
            {
                if (!Live(b) || states[b].started) continue;
                states[b].started = true;
                Call(b, "Start");
            }
        }

        private static void Send(string message)
        {
            foreach (var b in behaviours.ToArray())
                if (Live(b) && states[b].started) Call(b, message);
        }

        internal static void Call(Component c, string message)
        {
            var key = (c.GetType(), message);
            if (!methods.TryGetValue(key, out var m))
            {
                for (var t = c.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[key] = m;
            }
            if (m == null) return;
            try
            {
                // Only a parameterless method is found, and it is invoked directly. An IEnumerator
                // Start returns its enumerator unrun, so none of its body executes, whereas Unity
                // runs such a Start as a coroutine.
                m.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Log("[Exception] " + c.GetType().Name + "." + message + ": " + e.InnerException);
            }
        }

        /// <summary>A component joins the world: Awake, then OnEnable while it is enabled.</summary>
        internal static void Wake(Component c)
        {
            if (states.ContainsKey(c)) return;
            var s = new State();
            states[c] = s;
            if (c is MonoBehaviour mb) behaviours.Add(mb);
            Call(c, "Awake");
            if (c && (!(c is Behaviour b) || b.enabled) && c.gameObject.activeInHierarchy)
            {
                s.enabled = true;
                Call(c, "OnEnable");
            }
        }

        internal static void Forget(Component c) => states.Remove(c);

        /// <summary>A prefab-side hierarchy enters the world: every active component wakes.</summary>
        internal static void Enter(GameObject go)
        {
            go.MarkInWorld(true);
            if (!go.activeInHierarchy) return;
            WakeTree(go.transform);
        }

        private static void WakeTree(Transform t)
        {
            if (!t.gameObject.activeSelf) return;
            foreach (var c in t.gameObject.components.ToArray()) if (c) Wake(c);
            foreach (var child in t.children.ToArray()) WakeTree(child);
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            if (active) { WakeTree(go.transform); EnableTree(go.transform, true); }
            else EnableTree(go.transform, false);
        }

        private static void EnableTree(Transform t, bool enable)
        {
            if (enable && !t.gameObject.activeSelf) return;
            foreach (var c in t.gameObject.components.ToArray())
                if (c is Behaviour b && states.TryGetValue(b, out var s) && b.enabled && s.enabled != enable)
                {
                    s.enabled = enable;
                    Call(b, enable ? "OnEnable" : "OnDisable");
                }
            foreach (var child in t.children.ToArray()) EnableTree(child, enable);
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (!states.TryGetValue(b, out var s)) { if (enabled) Wake(b); return; }
            if (s.enabled == enabled) return;
            s.enabled = enabled;
            Call(b, enabled ? "OnEnable" : "OnDisable");
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (!obj) return;
            destroyQueue.Add((obj, Time.time + delay));
        }

        private static void FlushDestroyed()
        {
            var due = destroyQueue.Where(d => d.at <= Time.time + 1e-6f).ToList();
            destroyQueue.RemoveAll(d => d.at <= Time.time + 1e-6f);
            foreach (var d in due) DestroyNow(d.obj);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            // Here a Transform stands for its whole GameObject. Unity refuses to destroy a
            // Transform and logs an error instead.
            if (obj is Transform tr) obj = tr.gameObject;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) Retire(c);
                go.transform.DetachFromParent();
                go.destroyed = true;
            }
            else if (obj is Component c)
            {
                Retire(c);
                c.gameObject.components.Remove(c);
            }
            else obj.destroyed = true;
        }

        private static void Retire(Component c)
        {
            if (c.destroyed) return;
            if (states.TryGetValue(c, out var s))
            {
                if (s.enabled) { s.enabled = false; Call(c, "OnDisable"); }
                Call(c, "OnDestroy");
                states.Remove(c);
                if (c is MonoBehaviour mb) behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        /// <summary>Every live GameObject in the world that holds a component of this type.</summary>
        public static List<T> All<T>() where T : Component
            => states.Keys.OfType<T>().Where(c => c && c.gameObject.inWorld).ToList();
    }
}

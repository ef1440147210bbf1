// Stand-in for Unity's player loop: component messages, coroutines, fixed steps, deferred destroys, and simulated Time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double _time, _unscaledTime, _fixedTime;
        internal static bool _inFixed;
        internal static float _delta;

        public static float time => (float)(_inFixed ? _fixedTime : _time);
        public static float deltaTime => _inFixed ? fixedDeltaTime : _delta;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float unscaledTime => (float)_unscaledTime;
        public static float unscaledDeltaTime => frameCount == 0 ? 0f : EngineLoop.FrameSeconds;
        public static float smoothDeltaTime => _delta;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Drives the simulated engine: one Frame() is 1/60 s of game time.</summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;

        private sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
            public bool Ticks => Start != null || Update != null || LateUpdate != null || FixedUpdate != null;
        }

        private static readonly Dictionary<Type, Messages> Cache = new Dictionary<Type, Messages>();
        private static readonly List<Component> Ticking = new List<Component>();
        internal static readonly List<Collider> Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> Bodies = new List<Rigidbody>();
        private static readonly List<ConfigurableJoint> Joints = new List<ConfigurableJoint>();
        private static readonly List<Coroutine> Routines = new List<Coroutine>();
        private static readonly List<(Object obj, double due)> Doomed = new List<(Object, double)>();

        private static MethodInfo Find(Type type, string name)
        {
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        private static Messages For(Type type)
        {
            if (!Cache.TryGetValue(type, out var m))
            {
                Cache[type] = m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
                    OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                };
            }
            return m;
        }

        private static object Call(object target, MethodInfo method)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            return null;
        }

        /// <summary>Calls a message by name on any object, if it defines one (used for ScriptableObjects).</summary>
        internal static void Send(object target, string message) => Call(target, Find(target.GetType(), message));

        internal static void Register(Component c)
        {
            if (c is Collider col) Colliders.Add(col);
            if (c is Rigidbody rb) Bodies.Add(rb);
            if (c is ConfigurableJoint j) Joints.Add(j);
            if (For(c.GetType()).Ticks) Ticking.Add(c);
        }

        /// <summary>Brings a component's Awake/OnEnable/OnDisable state in line with its object and enabled flag.</summary>
        internal static void Sync(Component c)
        {
            if (c.m_Destroyed || c.m_GameObject == null) return;
            var m = For(c.GetType());
            var active = c.m_GameObject.activeInHierarchy;
            if (active && !c.m_Awoken)
            {
                c.m_Awoken = true;
                Call(c, m.Awake);
                if (c.m_Destroyed) return;
                active = c.m_GameObject.activeInHierarchy;
            }
            var live = active && c.m_Awoken && (!(c is Behaviour b) || b.m_Enabled);
            if (live == c.m_Live) return;
            c.m_Live = live;
            Call(c, live ? m.OnEnable : m.OnDisable);
            if (!active && c is MonoBehaviour mb) StopRoutines(mb);
        }

        internal static void SyncTree(Transform root)
        {
            foreach (var t in root.Subtree())
            {
                foreach (var c in t.gameObject._components.ToArray()) Sync(c);
            }
        }

        internal static void QueueDestroy(Object obj, float delay) => Doomed.Add((obj, Time._time + Math.Max(0f, delay)));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    var tree = go.transform.Subtree().ToList();
                    var all = tree.SelectMany(t => t.gameObject._components.ToArray()).ToList();
                    foreach (var c in all) Disable(c);
                    foreach (var c in all) Kill(c);
                    go.transform._parent?._children.Remove(go.transform);
                    foreach (var t in tree)
                    {
                        t.gameObject.m_Destroyed = true;
                        GameObject.Live.Remove(t.gameObject);
                    }
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component comp:
                    Disable(comp);
                    Kill(comp);
                    comp.m_GameObject._components.Remove(comp);
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        private static void Disable(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb) StopRoutines(mb);
            if (!c.m_Live) return;
            c.m_Live = false;
            Call(c, For(c.GetType()).OnDisable);
        }

        private static void Kill(Component c)
        {
            if (c.m_Destroyed) return;
            if (c.m_Awoken) Call(c, For(c.GetType()).OnDestroy);
            c.m_Destroyed = true;
            if (c is Collider col) Colliders.Remove(col);
            if (c is Rigidbody rb) Bodies.Remove(rb);
            if (c is ConfigurableJoint j) Joints.Remove(j);
            Ticking.Remove(c);
        }

        internal static Coroutine StartRoutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner };
            co.Stack.Push(routine);
            Routines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopRoutines(MonoBehaviour owner)
        {
            foreach (var r in Routines)
            {
                if (r.Owner == (object)owner) r.Done = true;
            }
        }

        // Runs a coroutine until it waits on something, following nested enumerators.
        private static void Step(Coroutine co)
        {
            while (!co.Done)
            {
                var top = co.Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.Done = true;
                    return;
                }
                if (!more)
                {
                    co.Stack.Pop();
                    if (co.Stack.Count == 0) co.Done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested)
                {
                    co.Stack.Push(nested);
                    continue;
                }
                co.Waiting = y;
                if (y is WaitForSeconds w) co.WakeAt = Time._time + w.Seconds;
                return;
            }
        }

        // Resumes the coroutines whose wait is over.
        private static void Resume()
        {
            foreach (var co in Routines.ToArray())
            {
                if (co.Done) continue;
                if (co.Owner == null || !co.Owner.m_GameObject.activeInHierarchy)
                {
                    co.Done = true;
                    continue;
                }
                var y = co.Waiting;
                if (y is WaitForSeconds && Time._time + 1e-9 < co.WakeAt) continue;
                if (y is Coroutine other && !other.Done) continue;
                Step(co);
            }
            Routines.RemoveAll(r => r.Done);
        }

        private static void Tick(Func<Messages, MethodInfo> pick)
        {
            foreach (var c in Ticking.ToArray())
            {
                if (c.m_Live && c.m_Started && !c.m_Destroyed) Call(c, pick(For(c.GetType())));
            }
        }

        private static void RunStarts()
        {
            foreach (var c in Ticking.ToArray())
            {
                if (!c.m_Live || c.m_Started || c.m_Destroyed) continue;
                c.m_Started = true;
                if (Call(c, For(c.GetType()).Start) is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
            }
        }

        /// <summary>Runs one frame: fixed steps that fall due (scripts, bodies, joints), Start, Update, coroutines, LateUpdate,
        /// the audio, Application.onBeforeRender and the destroys that are due.</summary>
        public static void Frame()
        {
            Input.BeginFrame();
            Time._delta = FrameSeconds * Time.timeScale;
            Time._time += Time._delta;
            Time._unscaledTime += FrameSeconds;
            Time.frameCount++;
            RunStarts();
            while (Time._fixedTime + Time.fixedDeltaTime <= Time._time + 1e-7)
            {
                Time._fixedTime += Time.fixedDeltaTime;
                Time._inFixed = true;
                try
                {
                    Tick(m => m.FixedUpdate);
                    foreach (var rb in Bodies.ToArray()) rb.Integrate(Time.fixedDeltaTime);
                    for (var i = 0; i < 4; i++)
                    {
                        foreach (var j in Joints.ToArray()) j.Solve(Time.fixedDeltaTime, i == 0);
                    }
                }
                finally
                {
                    Time._inFixed = false;
                }
            }
            RunStarts();
            Tick(m => m.Update);
            Resume();
            Tick(m => m.LateUpdate);
            AudioSource.Mix(FrameSeconds);
            Application.RaiseBeforeRender();
            foreach (var d in Doomed.Where(d => d.due <= Time._time + 1e-9).ToList())
            {
                Doomed.Remove(d);
                DestroyNow(d.obj);
            }
        }

        /// <summary>Runs frames for the given span of game time (at least one frame).</summary>
        public static void Run(float seconds)
        {
            var frames = Math.Max(1, (int)Math.Ceiling(seconds / FrameSeconds - 1e-4));
            for (var i = 0; i < frames; i++) Frame();
        }

        /// <summary>Loading a new scene: destroys at once every object not kept by DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (var go in GameObject.Live.ToArray())
            {
                if (!go.m_Destroyed && go.transform._parent == null && !go._dontDestroy) DestroyNow(go);
            }
        }
    }
}

// Stand-in for UnityEngine.Object and ScriptableObject (null semantics for destroyed objects, Destroy, Instantiate, Find* are real).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only two members, and HideAndDontSave is 1 here, while Unity's enum has more flags and gives
    /// HideAndDontSave the value 61.
    /// </summary>
    public enum HideFlags { None, HideAndDontSave }

    /// <summary>
    /// Include is 0 here and Exclude is absent, unlike Unity, where Exclude is 0 and Include is 1,
    /// so default(FindObjectsInactive) means Include in this stub.
    /// </summary>
    public enum FindObjectsInactive { Include }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int _nextId;
        // Objects that are neither GameObjects nor components (meshes, materials, assets...), held weakly.
        private static readonly List<WeakReference<Object>> Assets = new List<WeakReference<Object>>();
        private static int _assetPrune = 64;
        internal int m_InstanceID;
        internal bool m_Destroyed;
        private string _name = "";

        public Object()
        {
            m_InstanceID = ++_nextId;
            if (!(this is GameObject) && !(this is Component)) AddAsset(this);
        }

        internal static void AddAsset(Object o)
        {
            Assets.Add(new WeakReference<Object>(o));
            if (Assets.Count > _assetPrune)
            {
                Assets.RemoveAll(w => !w.TryGetTarget(out var t) || t.m_Destroyed);
                _assetPrune = Math.Max(64, Assets.Count * 2);
            }
        }

        internal static IEnumerable<Object> LiveAssets()
        {
            foreach (var w in Assets.ToArray())
            {
                if (w.TryGetTarget(out var o) && !o.m_Destroyed) yield return o;
            }
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? ReferenceEquals(this, o) : other == null && m_Destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";
        // A field-for-field copy with its own identity (Instantiate of a non-scene object).
        internal Object ShallowClone()
        {
            var o = (Object)MemberwiseClone();
            o.m_InstanceID = ++_nextId;
            o.m_Destroyed = false;
            AddAsset(o);
            return o;
        }

        private static bool IsNull(Object o) => o is null || o.m_Destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (a is null || b is null) return IsNull(a) && IsNull(b);
            return ReferenceEquals(a, b);
        }
        /// <summary>
        /// No implicit bool conversion follows, unlike Unity, so a test such as if (obj) does not
        /// compile against this stub.
        /// </summary>
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsNull(obj)) EngineLoop.QueueDestroy(obj, t);
        }
        public static void DestroyImmediate(Object obj) => EngineLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target is Component c ? c.gameObject : target as GameObject;
            if (IsNull(go)) return;
            go.transform.root.gameObject.SetDontDestroy(true);
        }

        public static T Instantiate<T>(T original) where T : Object => Cloning.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Cloning.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Cloning.Instantiate(original, null, true, position, rotation);

        // Every live object of type T: components of (optionally inactive) GameObjects, GameObjects, then other objects.
        internal static IEnumerable<T> All<T>(bool includeInactive, bool includeAssets) where T : class
        {
            foreach (var go in GameObject.Live.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (var c in go._components.ToArray())
                {
                    if (!c.m_Destroyed && c is T t) yield return t;
                }
            }
            if (!includeAssets && (typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(GameObject))) yield break;
            foreach (var o in LiveAssets())
            {
                if (o is T t) yield return t;
            }
        }

        /// <summary>
        /// sortMode is ignored: results come in registry order, GameObjects by creation with their
        /// components in list order, even where Unity would sort by instance ID.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => All<T>(false, false).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => All<T>(false, false).FirstOrDefault();
        public static T FindFirstObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
            => All<T>(findObjectsInactive == FindObjectsInactive.Include, false).FirstOrDefault();
        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object => FindFirstObjectByType<T>(findObjectsInactive);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Send(so, "Awake");
            EngineLoop.Send(so, "OnEnable");
            return so;
        }
    }
}

// Stand-in for UnityEngine.GameObject (component life, activation, hierarchy look-ups and the live-object registry are real).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only Cube and Quad exist here; Unity's PrimitiveType also has Sphere, Capsule, Cylinder and
    /// Plane.
    /// </summary>
    public enum PrimitiveType { Cube, Quad }

    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order: Find*ByType, physics queries and scene unloads walk it.
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _dontDestroy;
        private Transform _transform;

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            var rect = components != null && components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (var t in components ?? Array.Empty<Type>())
            {
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
            }
        }

        // Used by Instantiate: a bare object with the given transform type, inactive until its copy is complete.
        private GameObject(Type transformType, string name)
        {
            this.name = name;
            _activeSelf = false;
            Live.Add(this);
            Attach((Transform)Activator.CreateInstance(transformType, true));
        }

        internal static GameObject Bare(string name, Type transformType) => new GameObject(transformType, name);

        public Transform transform => _transform;
        /// <summary>
        /// Takes any int here, while Unity refuses a layer outside 0 to 31; an out-of-range value
        /// still reaches the 1 &lt;&lt; layer mask tests in Physics, where C# shifts by the count
        /// mod 32, so layer 33 matches bit 1.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted, unlike Unity, which throws when the tag is not defined in the
        /// tag manager.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t._parent)
                {
                    if (!t.gameObject._activeSelf) return false;
                }
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            EngineLoop.SyncTree(_transform);
        }

        internal void SetDontDestroy(bool value)
        {
            foreach (var t in _transform.Subtree()) t.gameObject._dontDestroy = value;
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            if (c is Transform t)
            {
                _transform = t;
                _components.Insert(0, c);
            }
            else
            {
                _components.Add(c);
            }
            EngineLoop.Register(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            // RequireComponent dependencies are not added here, unlike Unity's AddComponent, which
            // adds them first.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            EngineLoop.Sync(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c.m_Destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() => _components.Where(c => !c.m_Destroyed).OfType<T>().ToArray();

        // Self and descendants, parent first; inactive objects only when asked.
        internal IEnumerable<Component> Below(Type type, bool includeInactive)
        {
            foreach (var t in _transform.Subtree())
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject._components.ToArray())
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        // Self and ancestors, nearest first.
        internal IEnumerable<Component> Above(Type type, bool includeInactive)
        {
            for (var t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject._components.ToArray())
                {
                    if (!c.m_Destroyed && type.IsInstanceOfType(c)) yield return c;
                }
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)Below(typeof(T), includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Below(typeof(T), includeInactive).Cast<T>().ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)Above(typeof(T), includeInactive).FirstOrDefault();

        /// <summary>A primitive with RENDER's built-in mesh and default material, and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var mesh = type == PrimitiveType.Quad ? BuiltinResources.Quad : BuiltinResources.Cube;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = BuiltinResources.DefaultMaterial;
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }
    }
}

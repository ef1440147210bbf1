// Stand-in for UnityEngine's Renderer family and MeshFilter (materials, property blocks and
// world bounds are real; nothing is drawn).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool _enabled = true;
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        public bool forceRenderingOff;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        /// <summary>The block's values are copied in; null removes the block.</summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null || properties.Values.Count == 0)
            {
                _block = null;
                return;
            }
            _block = new MaterialPropertyBlock();
            foreach (var pair in properties.Values) _block.Values[pair.Key] = pair.Value;
        }

        public bool HasPropertyBlock() => _block != null;

        protected virtual Mesh BoundsMesh
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                return filter != null ? filter.sharedMesh : null;
            }
        }

        /// <summary>The mesh's local bounds taken through the transform: the world box around its 8 corners.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = BoundsMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                Bounds local = mesh.bounds;
                Vector3 c = local.center, e = local.extents;
                var world = new Bounds(transform.TransformPoint(c - e), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z);
                    world.Encapsulate(transform.TransformPoint(c + corner));
                }
                return world;
            }
        }

        /// <summary>True when the renderer would be drawn and its bounds touch an enabled camera's view.</summary>
        public bool isVisible
        {
            get
            {
                // Worked out on every read from the current bounds and Camera.allCameras; Unity
                // instead reports its last render's culling, which also counts shadow casting.
                if (!_enabled || forceRenderingOff || !gameObject.activeInHierarchy || BoundsMesh == null) return false;
                var b = bounds;
                foreach (var cam in Camera.allCameras)
                {
                    if (cam.Sees(b)) return true;
                }
                return false;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;

        protected override Mesh BoundsMesh => sharedMesh;
    }

    /// <summary>
    /// Its bounds still come from a MeshFilter's mesh, as for other renderers here, so without one
    /// it is never isVisible; Unity bounds a particle renderer by its particles.
    /// </summary>
    public class ParticleSystemRenderer : Renderer
    {
    }

    /// <summary>Stand-in for UnityEngine's ParticleSystem: a marker component; nothing is simulated.</summary>
    public class ParticleSystem : Component
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off,
        On,
        ShadowsOnly,
    }

    public enum RenderQueue
    {
        Transparent = 3000,
    }
}

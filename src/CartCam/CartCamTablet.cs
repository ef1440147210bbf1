using System.Collections.Generic;
using UnityEngine;

namespace UniversalCartHitch.CartCam
{
    /// <summary>
    /// Marks an item as the cart's tablet and hands over its parts: the screen renderer and its
    /// ItemAttributes.instanceName, the key the monitor manager uses to find the cart to drive.
    /// </summary>
    public sealed class CartCamTablet : MonoBehaviour
    {
        /// <summary>
        /// The registry of live tablets: added in Awake, removed in OnDestroy.
        /// </summary>
        internal static readonly List<CartCamTablet> All = new List<CartCamTablet>();

        /// <summary>The screen mesh - its material is given over to the tablet's own picture material
        /// when the tablet is built.</summary>
        internal MeshRenderer Screen;

        private ItemAttributes _attributes;
        private Material _screenMaterial;
        private static readonly Color ScreenOff = new Color(0.03f, 0.035f, 0.035f);

        internal string InstanceName
        {
            get
            {
                // An empty name is returned as null, so callers see a single "no key" value.
                if (_attributes != null && !string.IsNullOrEmpty(_attributes.instanceName))
                    return _attributes.instanceName;
                return null;
            }
        }

        internal PhysGrabObject Grab { get; private set; }

        private void Awake()
        {
            _attributes = GetComponent<ItemAttributes>();
            Grab = GetComponent<PhysGrabObject>();
            // The screen is found by name among the tablet's mesh renderers.
            if (Screen == null || !Screen.transform.IsChildOf(transform))
            {
                Screen = null;
                foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
                    if (renderer.name == "Screen") Screen = renderer;
            }
            if (Screen != null)
            {
                // Its own material: the game's 'UI/Default' shader shows the texture at full
                // strength whatever the lighting; without it, a copy of the screen's material.
                var shader = Shader.Find("UI/Default");
                // A new material per tablet, so setting its texture touches no shared material. It
                // is destroyed in OnDestroy.
                _screenMaterial = shader != null ? new Material(shader) : new Material(Screen.sharedMaterial);
                _screenMaterial.name = "UCA CartCam Tablet Screen";
                Screen.sharedMaterial = _screenMaterial;
            }
            // The tablet starts with the dim off colour until a picture arrives.
            ShowPicture(null);
            All.Add(this);
        }

        /// <summary>Logs where the tablet appeared.</summary>
        private void Start()
        {
            var pos = transform.position;
            UniversalCartHitch.Logger.LogInfo(
                $"CartCam: tablet APPEARED at ({pos.x:F1}, {pos.y:F1}, {pos.z:F1}).");
        }

        private void OnDestroy()
        {
            All.Remove(this);
            if (_screenMaterial != null) Destroy(_screenMaterial);
        }

        internal void ShowPicture(RenderTexture texture)
        {
            if (_screenMaterial == null) return;
            _screenMaterial.mainTexture = texture;
            // White leaves the picture untinted; a null texture shows the dim off colour.
            _screenMaterial.color = texture != null ? Color.white : ScreenOff;
        }
    }
}

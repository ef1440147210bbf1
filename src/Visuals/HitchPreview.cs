/*
 * Draws a see-through preview of a hitch while two objects and their ends are being picked, using
 * the same provider parts as a finished coupling. HitchPreview is a lazily created singleton: the
 * first Show builds one HitchRig, and each Show applies preview materials, places the rig and
 * makes it visible, while Hide only deactivates it. While visible, the preview re-places itself in
 * LateUpdate and again just before rendering, and switches itself off when a side is no longer
 * alive or a mount is gone. HitchRig holds the hook and bar transforms with their physics removed,
 * and positions, scales and stretches them between two mounts.
 */
using System;

using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;

using UnityEngine;

using Object = UnityEngine.Object;

namespace UniversalCartHitch.Visuals
{
    /// <summary>
    /// The ghost shown while a pair is being picked: the same two hooks and bar the finished
    /// coupling will have, drawn with preview materials that differ when the pair is invalid.
    /// Built through <see cref="HitchVisualManager.Provider"/>, so what the player previews is
    /// what they get. A frame without a selection hides it.
    /// </summary>
    internal sealed class HitchPreview : MonoBehaviour
    {
        private static HitchPreview _instance;
        /// <summary>
        /// Set to true for the rest of the session when no transparent preview shader exists. Every
        /// later Show then returns at once.
        /// </summary>
        private static bool _unavailable;

        private HitchRig _rig;
        private Renderer[] _renderers = [];
        private Material[] _originals = [];
        /// <summary>
        /// The PreviewMaterials.Version last applied. Present compares it to detect rebuilt
        /// materials.
        /// </summary>
        private int _materialsVersion = -1;

        private HitchableObject _a;
        private HitchableObject _b;
        private HitchEnd _endA;
        private HitchEnd _endB;
        private HookMount _mountA;
        private HookMount _mountB;
        private bool _invalid;

        internal static bool IsShowing => _instance != null && _instance.gameObject.activeSelf;

        internal static void Show(HitchableObject a, HitchEnd endA, HitchableObject b, HitchEnd endB, bool invalid)
        {
            if (_unavailable)
            {
                return;
            }

            if (_instance == null)
            {
                if (PreviewMaterials.TransparentShader == null)
                {
                    _unavailable = true;
                    return;
                }

                // The rig is built once, with this first pair passed to the provider. Later pairs
                // reuse the same rig and only move it.
                HitchRig rig = HitchRig.Create("UniversalCartHitch Hitch Preview",
                    HitchVisualManager.Provider, a, b);
                // Kept inactive until Present manages to place it.
                rig.Root.SetActive(false);
                _instance = rig.Root.AddComponent<HitchPreview>();
                _instance.Adopt(rig);
            }

            _instance.Present(a, endA, b, endB, invalid);
        }

        internal static void Hide()
        {
            if (_instance != null && _instance.gameObject.activeSelf)
            {
                _instance.gameObject.SetActive(false);
            }
        }

        private void Adopt(HitchRig rig)
        {
            _rig = rig;
            // Includes inactive children so every part's material is captured.
            _renderers = rig.Root.GetComponentsInChildren<Renderer>(true);
            _originals = new Material[_renderers.Length];
            for (int i = 0; i < _renderers.Length; i++)
            {
                // The provider's material is kept as the key for looking up its preview variant on
                // every re-apply.
                _originals[i] = _renderers[i].sharedMaterial;
                _renderers[i].shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _renderers[i].receiveShadows = false;
            }
        }

        private void Present(HitchableObject a, HitchEnd endA, HitchableObject b, HitchEnd endB, bool invalid)
        {
            // Mounts are looked up again only when an object or end changes. Otherwise the cached
            // mounts are reused, and Place still reads their current transforms.
            bool pickerChanged = a != _a || b != _b || endA != _endA || endB != _endB;
            if (pickerChanged)
            {
                _a = a;
                _b = b;
                _endA = endA;
                _endB = endB;
                _mountA = HookMountFinder.Find(a, endA, false);
                _mountB = HookMountFinder.Find(b, endB, false);
            }

            // Re-apply when the materials were rebuilt, the validity changed, or the preview
            // material is missing.
            Material firstPreview = _originals.Length != 0 && _originals[0] != null
                ? PreviewMaterials.Get(_originals[0], invalid)
                : null;
            if (_materialsVersion != PreviewMaterials.Version || invalid != _invalid || firstPreview == null)
            {
                _invalid = invalid;
                for (int i = 0; i < _renderers.Length; i++)
                {
                    Material material = _originals[i] != null ? PreviewMaterials.Get(_originals[i], invalid) : null;
                    // A renderer whose original or preview material is null keeps the material it
                    // already has.
                    if (material != null)
                    {
                        _renderers[i].sharedMaterial = material;
                    }
                }
                _materialsVersion = PreviewMaterials.Version;
            }

            // The preview is activated only after a successful placement. A failed Place leaves
            // the active state as it is, and Refresh hides a visible preview.
            if (Place() && !gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }
        }

        private void OnEnable()
        {
            // The handler is registered only while the preview is active and removed in OnDisable,
            // so a hidden preview is not refreshed before render.
            Application.onBeforeRender += Refresh;
        }

        private void OnDisable()
        {
            Application.onBeforeRender -= Refresh;
        }

        private void LateUpdate()
        {
            // Running both here and before render lets the ghost follow a cart that moved late in
            // the frame.
            Refresh();
        }

        /// <summary>
        /// Follows the carts right before they draw, so the ghost never trails them, and hides it
        /// once it can no longer be placed.
        /// </summary>
        private void Refresh()
        {
            // Unity's overloaded null is true for a destroyed component, so a callback that
            // arrives after destruction does nothing.
            if (this == null)
            {
                return;
            }

            if (!Place() && gameObject.activeSelf)
            {
                gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Re-anchors the hooks and stretches the bar every frame, so the ghost tracks carts that
        /// are being dragged while the picker is still held. False once either side is gone.
        /// </summary>
        private bool Place()
        {
            // IsAlive is checked as well as null, so the preview hides once either side is no
            // longer alive.
            if (_rig == null || _a == null || _b == null || !_a.IsAlive || !_b.IsAlive)
            {
                return false;
            }

            return _rig.Place(_mountA, _endA, _mountB, _endB);
        }
    }

    /// <summary>
    /// One hook pair and the bar between them, with every physics component stripped so the parts
    /// cannot fall, collide, or feed back into a detection sweep.
    /// </summary>
    internal sealed class HitchRig
    {
        /// <summary>
        /// Lower limit for the hook and cap scale: parts never shrink below a fifth of full size.
        /// </summary>
        private const float MinimumSize = 0.2f;

        private readonly Transform _bar;
        private readonly Transform _hookA;
        private readonly Transform _hookB;
        private readonly Transform _attachA;
        private readonly Transform _attachB;
        private readonly Transform _barMiddle;
        private readonly Transform _barEndCap;
        private readonly Transform _barStartCap;
        private readonly float _naturalLength;

        private HitchRig(GameObject root, Transform bar, Transform hookA, Transform hookB, float minimumBarLength)
        {
            Root = root;
            _bar = bar;
            _hookA = hookA;
            _hookB = hookB;
            // Children are found by the names the provider gives them. A missing child is null,
            // and each use below either falls back or skips it.
            _attachA = hookA.Find("BarAttach");
            _attachB = hookB.Find("BarAttach");
            _barMiddle = bar.Find("Middle");
            _barEndCap = bar.Find("EndCap");
            _barStartCap = bar.Find("StartCap");

            // Natural coupled length: the two attach offsets plus the minimum bar.
            float aOffset = _attachA != null ? _attachA.localPosition.magnitude : 0f;
            float bOffset = _attachB != null ? _attachB.localPosition.magnitude : 0f;
            // With the coupling provider this is 0.085 + 0.085 + 0.16 = 0.33. The 0.01 floor keeps
            // the divisor in Place above zero.
            _naturalLength = aOffset + bOffset + Mathf.Max(0.01f, minimumBarLength);
        }

        internal GameObject Root { get; }
        internal Vector3 BarStart { get; private set; }
        internal Vector3 BarEnd { get; private set; }

        internal static HitchRig Create(string name, IHitchVisualProvider provider,
                                        HitchableObject a, HitchableObject b)
        {
            GameObject root = new(name);
            // Kept across scene loads so the single preview rig outlives level changes.
            UnityEngine.Object.DontDestroyOnLoad(root);

            Transform bar = Adopt(provider.CreateBar(a, b), root.transform);
            Transform hookA = Adopt(provider.CreateHook(a), root.transform);
            Transform hookB = Adopt(provider.CreateHook(b), root.transform);
            return new(root, bar, hookA, hookB, provider.MinimumBarLength);
        }

        /// <summary>
        /// Anchors both hooks at the given mounts and stretches the bar between them. False once
        /// a mount is gone.
        /// </summary>
        internal bool Place(HookMount mountA, HitchEnd endA, HookMount mountB, HitchEnd endB)
        {
            if (Root == null || mountA.Space == null || mountB.Space == null)
            {
                return false;
            }

            Vector3 worldA = mountA.Space.TransformPoint(mountA.Local);
            Vector3 worldB = mountB.Space.TransformPoint(mountB.Local);

            // Parts shrink when the mounts are closer than the natural length. With 0.33: mounts
            // 0.165 apart give a ratio of 0.5 and half-size parts; 0.03 apart gives 0.09, clamped
            // to 0.2; 1.0 apart gives about 3, clamped to 1, so only the bar grows.
            float ratio = Vector3.Distance(worldA, worldB) / _naturalLength;
            float size = Mathf.Clamp(ratio, MinimumSize, 1f);
            Vector3 scale = Vector3.one * size;

            _hookA.localScale = scale;
            _hookB.localScale = scale;
            // Scale and pose must be set before the attach points are read below, because their
            // world positions depend on both.
            _hookA.SetPositionAndRotation(worldA, HookRotation(mountA, endA));
            _hookB.SetPositionAndRotation(worldB, HookRotation(mountB, endB));

            Vector3 barA = _attachA != null ? _attachA.position : worldA;
            Vector3 barB = _attachB != null ? _attachB.position : worldB;
            BarStart = barA;
            BarEnd = barB;

            Vector3 span = barB - barA;
            float length = span.magnitude;
            _bar.position = barA;
            // A span of near-zero length has no direction, so the previous rotation is kept.
            if (length > 0.001f)
            {
                _bar.rotation = Quaternion.LookRotation(span / length, Vector3.up);
            }

            if (_barMiddle != null)
            {
                // With a Middle child the parent stays at unit scale and only the tube stretches,
                // so the caps keep their proportions.
                _bar.localScale = Vector3.one;
                _barMiddle.localScale = new(size, size, length);
                if (_barStartCap != null)
                {
                    _barStartCap.localScale = scale;
                }
                if (_barEndCap != null)
                {
                    _barEndCap.localScale = scale;
                    // The far cap moves to the bar's end and turns 180 degrees about Y to face
                    // back toward the start.
                    _barEndCap.localPosition = new(0f, 0f, length);
                    _barEndCap.localRotation = Quaternion.Euler(0f, 180f, 0f);
                }
            }
            else
            {
                // Without a Middle child the whole bar, caps included, is stretched along Z.
                _bar.localScale = new(size, size, length);
            }
            return true;
        }

        private static Quaternion HookRotation(HookMount mount, HitchEnd end)
        {
            Quaternion up = mount.Space.rotation;
            // A rear end gets the mount's rotation turned 180 degrees about its own Y axis, so a
            // rear hook faces the opposite way.
            return end == HitchEnd.Rear ? up * Quaternion.Euler(0f, 180f, 0f) : up;
        }

        private static Transform Adopt(GameObject part, Transform parent)
        {
            StripPhysics(part);
            part.transform.SetParent(parent, false);
            return part.transform;
        }

        private static void StripPhysics(GameObject part)
        {
            // Joints are destroyed first because Unity will not remove a Rigidbody that a Joint
            // requires. DestroyImmediate acts at once, so the later scans no longer find the
            // removed components.
            foreach (Joint joint in part.GetComponentsInChildren<Joint>(true))
            {
                Object.DestroyImmediate(joint);
            }
            foreach (Rigidbody body in part.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(body);
            }
            foreach (Collider collider in part.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(collider);
            }
        }
    }
}

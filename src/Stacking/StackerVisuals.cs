/*
 * Keeps one latch model per stacker mount in step with the stacker manager. Each time the manager
 * raises its change event, mounts that have gone lose their model and new mounts get one. Every
 * model's lock state is set from its mount's phase, and phase changes play the cart's locked or
 * handled sound. The dictionaries are keyed by mount id. Separately, a single shared box ghost
 * shows, on this client only, the seat pose a candidate load would take.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.Stacking
{
    /// <summary>
    /// Cart-mounted stacker latch models, their lock animation and sounds, and the
    /// client-local preview of where a load would be seated.
    /// </summary>
    internal static class StackerVisuals
    {
        private static readonly Dictionary<int, GameObject> Models = new Dictionary<int, GameObject>();
        private static readonly Dictionary<int, StackPhase> LastPhase = new Dictionary<int, StackPhase>();
        /// <summary>
        /// Kept so the handled sound can still be played on the cart after the mount can no longer
        /// be found.
        /// </summary>
        private static readonly Dictionary<int, HitchableObject> Carts = new Dictionary<int, HitchableObject>();
        /// <summary>
        /// Ids to remove are gathered here first, because LastPhase can't be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> Scratch = new List<int>();

        private static bool _initialized;

        /// <summary>Subscribes to stacker changes once.</summary>
        internal static void Initialize()
        {
            // Guards against a second subscription, which would run Refresh twice for each change.
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            StackerManager.Changed += Refresh;
        }

        /// <summary>The release sleeve's world position on a mount, for the lever prompt.</summary>
        internal static bool TryGetButtonPosition(StackerMount mount, out Vector3 position)
        {
            return TryGetPoint(mount, StackerModel.ReleaseLocal(StackerModel.ScaleFor(mount.Cart.Kind)), out position);
        }

        /// <summary>The latch plate's world position on a mount.</summary>
        internal static bool TryGetBracketPosition(StackerMount mount, out Vector3 position)
        {
            return TryGetPoint(mount, StackerModel.PlateLocal(StackerModel.ScaleFor(mount.Cart.Kind)), out position);
        }

        private static bool TryGetPoint(StackerMount mount, Vector3 modelLocal, out Vector3 position)
        {
            position = Vector3.zero;
            // Fails when the cart is gone or its mount geometry can't be found, and position is
            // then zero.
            if (!mount.Cart.IsAlive)
            {
                return false;
            }
            Vector3 local;
            float reach;
            if (!StackerGeometry.TryGetMountLocal(mount.Cart, mount.Side, out local, out reach))
            {
                return false;
            }
            // Mirrors x and z for the left-hand end to match the 180° turn about Y that Create
            // gives that end's model. Example: at scale 1.25 the sleeve point (0.0475, -0.1625, 0)
            // becomes (-0.0475, -0.1625, 0).
            Vector3 model = new Vector3(modelLocal.x * mount.Side, modelLocal.y, modelLocal.z * mount.Side);
            // local and model are both in the cart root's space, so a single TransformPoint gives
            // the world position.
            position = HitchGeometry.RootOf(mount.Cart).TransformPoint(local + model);
            return true;
        }

        private static void Refresh()
        {
            try
            {
                // Ids still tracked but unknown to the manager have their model destroyed and are
                // forgotten, with the handled sound played on the cart if it is still alive.
                Scratch.Clear();
                foreach (KeyValuePair<int, StackPhase> entry in LastPhase)
                {
                    if (StackerManager.FindById(entry.Key) == null)
                    {
                        Scratch.Add(entry.Key);
                    }
                }
                foreach (int id in Scratch)
                {
                    if (Models.TryGetValue(id, out GameObject model) && model != null)
                    {
                        UnityEngine.Object.Destroy(model);
                    }
                    Models.Remove(id);
                    LastPhase.Remove(id);

                    if (Carts.TryGetValue(id, out HitchableObject cart) && cart.IsAlive)
                    {
                        PlaySound(cart, false);
                    }
                    Carts.Remove(id);
                }

                foreach (StackerMount mount in StackerManager.Mounts)
                {
                    // A new mount plays the locked sound once. previous is set to the current
                    // phase, so the change check below doesn't fire a second sound for it.
                    if (!LastPhase.TryGetValue(mount.Id, out StackPhase previous))
                    {
                        // First time this mount is seen.
                        previous = mount.Phase;
                        LastPhase[mount.Id] = mount.Phase;
                        Carts[mount.Id] = mount.Cart;
                        PlaySound(mount.Cart, true);
                    }

                    bool hasModel = Models.TryGetValue(mount.Id, out GameObject existing) && existing != null;
                    // Models are created lazily; if visuals are off or creation fails, every later
                    // Refresh tries again.
                    if (!hasModel && mount.Cart.IsAlive)
                    {
                        GameObject created = Create(mount);
                        if (created != null)
                        {
                            Models[mount.Id] = created;
                        }
                    }
                    // Applied on every Refresh, not only on phase changes, so the animator always
                    // matches the current phase.
                    if (Models.TryGetValue(mount.Id, out GameObject model) && model != null)
                    {
                        StackerLatchAnimator animator = model.GetComponent<StackerLatchAnimator>();
                        if (animator != null)
                        {
                            animator.SetLocked(mount.Phase == StackPhase.Locked);
                        }
                    }

                    // Locked plays the locked sound, while Loading and Unloading play the handled
                    // sound; other phase changes are recorded silently.
                    if (previous != mount.Phase)
                    {
                        LastPhase[mount.Id] = mount.Phase;
                        if (mount.Phase == StackPhase.Locked)
                        {
                            PlaySound(mount.Cart, true);
                        }
                        else if (mount.Phase == StackPhase.Loading || mount.Phase == StackPhase.Unloading)
                        {
                            PlaySound(mount.Cart, false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A single failure is logged and ends this Refresh, and the next change event runs
                // it again.
                UniversalCartHitch.Logger.LogError($"Error while updating Cart Stacker visuals: {ex}");
            }
        }

        private static GameObject Create(StackerMount mount)
        {
            if (!PluginConfig.ShowHitchVisuals.Value)
            {
                return null;
            }

            Vector3 mountLocal;
            float reach;
            if (!StackerGeometry.TryGetMountLocal(mount.Cart, mount.Side, out mountLocal, out reach))
            {
                return null;
            }

            // Uses the same shader as the cart mesh and falls back to Standard; if neither is
            // found, no model is made.
            Shader shader = null;
            PhysGrabCart cart = mount.Cart.Cart;
            if (cart != null && cart.cartMesh != null && cart.cartMesh.sharedMaterial != null)
            {
                shader = cart.cartMesh.sharedMaterial.shader;
            }
            if (shader == null)
            {
                shader = Shader.Find("Standard");
            }
            if (shader == null)
            {
                return null;
            }

            Transform root = HitchGeometry.RootOf(mount.Cart);
            // Parented with worldPositionStays false, so mountLocal is taken in the cart root's
            // local space and the model moves with the cart.
            GameObject go = new GameObject($"UCH Cart Stacker {mount.Id}");
            go.transform.SetParent(root, false);
            go.transform.localPosition = mountLocal;
            // The model is authored for the right-hand end; the left-hand end is turned around.
            go.transform.localRotation = mount.Side > 0 ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);

            StackerModel.BuildInstalled(go.transform, reach, StackerModel.ScaleFor(mount.Cart.Kind), shader);

            // Found by the names BuildInstalled gave them. If any one is missing, no animator is
            // added and the model keeps its built pose with both bails visible.
            Transform lever = go.transform.Find(StackerModel.LeverName);
            Transform engaged = go.transform.Find(StackerModel.EngagedName);
            Transform stowed = go.transform.Find(StackerModel.StowedName);
            if (lever != null && engaged != null && stowed != null)
            {
                StackerLatchAnimator animator = go.AddComponent<StackerLatchAnimator>();
                // The last argument sets the starting pose from the current phase.
                animator.Bind(lever, engaged.gameObject, stowed.gameObject, mount.Phase == StackPhase.Locked);
            }
            return go;
        }

        private static void PlaySound(HitchableObject cartObject, bool locked)
        {
            try
            {
                PhysGrabCart cart = cartObject.Cart;
                if (cart == null)
                {
                    return;
                }
                // locked selects the cart's soundLocked and otherwise soundHandled; a null sound
                // is skipped.
                Sound sound = locked ? cart.soundLocked : cart.soundHandled;
                sound?.Play(cart.transform.position, 1f, 1f, 1f, 1f);
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogDebug($"Could not play a stacker sound: {ex.Message}");
            }
        }

        // ------------------------------------------------------------------
        // Client-local aim preview: a ghost of where the load would be seated.
        // ------------------------------------------------------------------

        private static GameObject _ghost;
        private static Material _ghostMaterial;

        internal static void ShowGhost(StackerMount mount, HitchableObject candidate)
        {
            Vector3 center;
            Quaternion seat;
            Vector3 world;
            Vector3 half;
            if (!PluginConfig.ShowHitchPreview.Value
                || !StackerGeometry.TryGetSeatPose(mount.Cart, candidate, out center, out seat)
                || !StackerGeometry.TryGetWorldBox(candidate, center, seat, out world, out half))
            {
                HideGhost();
                return;
            }

            // One ghost is shared by every mount and created on first use. It survives scene
            // loads, and HideGhost only deactivates it.
            if (_ghost == null)
            {
                if (_ghostMaterial == null)
                {
                    // Opacity is read only when the material is made, so later changes to
                    // PreviewOpacity don't reach it. If creation fails, nothing is shown and the
                    // next call tries again.
                    _ghostMaterial = PreviewMaterials.CreatePlain(new Color(0.35f, 1f, 0.45f),
                        PluginConfig.PreviewOpacity.Value * 0.6f, "UCH Stack Preview");
                    if (_ghostMaterial == null)
                    {
                        return;
                    }
                }
                _ghost = new GameObject("UCH Stack Preview");
                UnityEngine.Object.DontDestroyOnLoad(_ghost);
                // A unit box at the origin, so scaling it by half × 2 gives the exact box; for
                // example, half (0.3, 0.2, 0.4) scales to (0.6, 0.4, 0.8).
                _ghost.AddComponent<MeshFilter>().sharedMesh = new MeshBuilder().Box(Vector3.zero, Vector3.one).ToMesh("UCH Stack Preview Box");
                MeshRenderer renderer = _ghost.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _ghostMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            _ghost.transform.SetPositionAndRotation(world, seat);
            _ghost.transform.localScale = half * 2f;
            if (!_ghost.activeSelf)
            {
                _ghost.SetActive(true);
            }
        }

        internal static void HideGhost()
        {
            if (_ghost != null && _ghost.activeSelf)
            {
                _ghost.SetActive(false);
            }
        }
    }
}

/*
 * Highlights the cart picked by the local player's hitch aim. It tints its renderers' _Color
 * through a property block and shows one reused spinning ring above it. Set is meant to be called
 * repeatedly with the current pick: it does nothing while the pick is unchanged and alive, and
 * otherwise clears the old highlight before applying the new one. Clear restores every tinted
 * renderer by removing its block and hides the ring. The ring object is created once, kept across
 * scene loads and moved from cart to cart.
 */
using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Visuals
{
    /// <summary>
    /// Marks the cart the local player's hitch aim currently selects: a green
    /// wash over its own material colours plus a rotating see-through ring above
    /// it. Purely cosmetic - the selection and the hitch logic are untouched.
    /// </summary>
    internal static class SelectionHighlight
    {
        /// <summary>
        /// The ring's colour, drawn at 0.7 opacity.
        /// </summary>
        private static readonly Color MarkerColor = new Color(0.35f, 1f, 0.3f);
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Only renderers given a block here; Clear resets just these.
        /// </summary>
        private static readonly List<Renderer> Tinted = new List<Renderer>();
        /// <summary>
        /// One block is reused for every renderer: SetPropertyBlock copies its values, so clearing
        /// and refilling it for each renderer is enough.
        /// </summary>
        private static readonly MaterialPropertyBlock Block = new MaterialPropertyBlock();

        private static HitchableObject _current;
        private static SelectionMarker _marker;

        internal static void Set(HitchableObject obj)
        {
            // Same pick: nothing is redone unless it has died. A null pick while nothing is
            // selected also returns here.
            if (ReferenceEquals(obj, _current))
            {
                if (_current != null && !_current.IsAlive)
                {
                    Clear();
                }
                return;
            }

            Clear();
            if (obj == null || !obj.IsAlive)
            {
                return;
            }
            // Zero or less turns the highlight off; _current stays null, so the next call tries
            // again.
            float strength = PluginConfig.SelectionHighlightStrength.Value;
            if (strength <= 0f)
            {
                return;
            }
            _current = obj;

            var space = ModelSpace(obj);
            // bounds starts as a zero box at the origin, so the first tinted renderer replaces it;
            // encapsulating it would stretch the box to the world origin.
            bool anyTinted = false;
            Bounds bounds = default;
            foreach (var renderer in CollectRenderers(obj, space))
            {
                // Only mesh and skinned mesh renderers are tinted, which skips particle, line and
                // other renderer kinds.
                if (renderer == null || !renderer.enabled
                    || (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)))
                {
                    continue;
                }
                var material = renderer.sharedMaterial;
                // Materials without _Color cannot be tinted this way.
                if (material == null || !material.HasProperty(ColorId) || renderer.HasPropertyBlock())
                {
                    continue; // never fight an existing per-instance tint
                }
                // Example at strength 1: grey (0.5, 0.5, 0.5) becomes (0.395, 0.95, 0.395), red
                // and blue cut to 75% and green raised to 170%. Alpha is kept.
                var original = material.GetColor(ColorId);
                var tinted = new Color(
                    original.r * Mathf.Lerp(1f, 0.75f, strength) + 0.02f * strength,
                    original.g * Mathf.Lerp(1f, 1.7f, strength) + 0.10f * strength,
                    original.b * Mathf.Lerp(1f, 0.75f, strength) + 0.02f * strength,
                    original.a);
                Block.Clear();
                Block.SetColor(ColorId, tinted);
                renderer.SetPropertyBlock(Block);
                Tinted.Add(renderer);

                if (anyTinted)
                {
                    bounds.Encapsulate(renderer.bounds);
                }
                else
                {
                    bounds = renderer.bounds;
                    anyTinted = true;
                }
            }

            // With no tintable renderer the cart stays in _current but gets no ring.
            if (anyTinted)
            {
                ShowMarker(space, bounds, strength);
            }
        }

        internal static void Clear()
        {
            foreach (var renderer in Tinted)
            {
                if (renderer != null)
                {
                    renderer.SetPropertyBlock(null);
                }
            }
            Tinted.Clear();
            _current = null;
            if (_marker != null)
            {
                _marker.Hide();
            }
        }

        // The visible body transform when the vehicle has one, else the root.
        private static Transform ModelSpace(HitchableObject obj)
        {
            if (obj.Vehicle != null && obj.Vehicle.meshTransform != null)
            {
                return obj.Vehicle.meshTransform;
            }
            return HitchGeometry.RootOf(obj);
        }

        // Renderers on the object plus, when the visible body is not under it,
        // renderers on the body too.
        private static IEnumerable<Renderer> CollectRenderers(HitchableObject obj, Transform space)
        {
            // Source's renderers come first; the body's are added only when the body lies outside
            // Source, so it is not walked twice.
            var first = obj.Source.GetComponentsInChildren<Renderer>();
            for (int i = 0; i < first.Length; i++)
            {
                yield return first[i];
            }
            if (!space.IsChildOf(obj.Source.transform))
            {
                var second = space.GetComponentsInChildren<Renderer>();
                for (int i = 0; i < second.Length; i++)
                {
                    yield return second[i];
                }
            }
        }

        private static void ShowMarker(Transform space, Bounds bounds, float strength)
        {
            // Built on first use and reused after that; with no transparent shader it is never
            // built and no ring shows.
            if (_marker == null)
            {
                var material = PreviewMaterials.CreatePlain(MarkerColor, 0.7f, "UCH Selection Marker");
                if (material == null)
                {
                    return;
                }
                var go = new GameObject("UniversalCartHitch Selection Marker");
                // Survives scene loads so the cached marker stays valid, and stays inactive until
                // Follow places it.
                Object.DontDestroyOnLoad(go);
                go.SetActive(false);
                // A closed rectangular profile, 0.016 thick along the axis with radii from 0.15 to
                // 0.185, swept in four segments with flat normals.
                var builder = new MeshBuilder().Lathe(new[]
                {
                    new Vector2(-0.008f, 0.15f),
                    new Vector2(-0.008f, 0.185f),
                    new Vector2(0.008f, 0.185f),
                    new Vector2(0.008f, 0.15f),
                    new Vector2(-0.008f, 0.15f),
                }, 4, smooth: false);
                go.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh("UCH Selection Ring");
                var renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = material;
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                _marker = go.AddComponent<SelectionMarker>();
            }

            // Cap the height so tall renderers don't lift the ring far above
            // the body.
            float topY = Mathf.Min(bounds.max.y, space.position.y + 1.8f);
            // renderer.bounds is in world space. Example: bounds top 2.5 with the model at height
            // 0 is capped to 1.8, putting the ring at 2.02. It is stored relative to space so it
            // rides with the cart.
            var local = new Vector3(bounds.center.x, topY + 0.22f, bounds.center.z);
            // Scale grows with strength: 0.5 gives 0.925.
            _marker.Follow(space, space.InverseTransformPoint(local), Mathf.Lerp(0.7f, 1.15f, strength));
        }
    }
}

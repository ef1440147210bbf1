/*
 * Builds and caches see-through materials for hitch previews and the selection marker. A
 * transparent shader is looked up once, trying three built-in shaders in turn. Get derives one
 * tinted material per source material and validity state. When the configured opacity changes, it
 * destroys the whole cache and bumps Version. With no shader found, every getter returns null, so
 * callers must cope with a missing material.
 */
using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Configuration;

namespace UniversalCartHitch.Visuals
{
    /// <summary>
    /// Transparent preview material derivation. Shared by the previews and the
    /// selection marker.
    /// </summary>
    internal static class PreviewMaterials
    {
        /// <summary>
        /// Red that Get blends 75% into a source colour to mark an invalid placement.
        /// </summary>
        private static readonly Color InvalidTint = new Color(1f, 0.22f, 0.18f);
        /// <summary>
        /// Used when the source material has no _Color property.
        /// </summary>
        private static readonly Color FallbackColor = new Color(0.6f, 0.6f, 0.6f);

        /// <summary>
        /// Keyed by the original material, so each cart material yields at most one valid and one
        /// invalid preview material per opacity.
        /// </summary>
        private static readonly Dictionary<Material, Material> Valid = new Dictionary<Material, Material>();
        private static readonly Dictionary<Material, Material> Invalid = new Dictionary<Material, Material>();
        private static Shader _shader;
        private static bool _searched;
        /// <summary>
        /// Starts at -1 so the first Get sees a change and runs Clear, bumping Version to 1, unless
        /// the setting is itself about -1.
        /// </summary>
        private static float _opacity = -1f;

        /// <summary>
        /// Bumps whenever the materials are rebuilt (a new opacity setting), so
        /// any component holding them can rebind.
        /// </summary>
        internal static int Version { get; private set; }

        internal static Shader TransparentShader
        {
            get
            {
                // _searched, not a null check on _shader, marks the lookup as done, so a failed
                // search is not repeated and its warning is logged once.
                if (_searched)
                {
                    return _shader;
                }
                _searched = true;
                // Tried in order, and the first shader found wins.
                _shader = Shader.Find("Sprites/Default");
                if (_shader == null)
                {
                    _shader = Shader.Find("UI/Default");
                }
                if (_shader == null)
                {
                    _shader = Shader.Find("Legacy Shaders/Transparent/Diffuse");
                }
                if (_shader == null)
                {
                    UniversalCartHitch.Logger.LogWarning("No see-through shader was found in the game; hitch previews and the selection marker will not be shown.");
                }
                else
                {
                    UniversalCartHitch.Logger.LogDebug($"Preview visuals use the '{_shader.name}' shader.");
                }
                return _shader;
            }
        }

        /// <summary>
        /// A see-through version of <paramref name="original"/>, cached per
        /// material. Derived from the material's own tint so every preview
        /// keeps its cart's colours. May be null if no shader was found.
        /// </summary>
        internal static Material Get(Material original, bool invalid)
        {
            var shader = TransparentShader;
            if (shader == null)
            {
                return null;
            }

            float opacity = PluginConfig.PreviewOpacity.Value;
            // Approximately keeps float noise in the setting from rebuilding every material on
            // each call.
            if (!Mathf.Approximately(opacity, _opacity))
            {
                Clear();
                _opacity = opacity;
            }

            var cache = invalid ? Invalid : Valid;
            // A cached material destroyed elsewhere compares equal to null, so it is rebuilt and
            // its entry overwritten.
            if (cache.TryGetValue(original, out var existing) && existing != null)
            {
                return existing;
            }

            // Example: source (0.2, 0.4, 0.6) becomes (0.44, 0.58, 0.72) when valid (30% toward
            // white) and (0.8, 0.265, 0.285) when invalid; the source alpha is then replaced by
            // the opacity.
            var source = original.HasProperty("_Color") ? original.GetColor("_Color") : FallbackColor;
            var color = invalid
                ? Color.Lerp(source, InvalidTint, 0.75f)
                : Color.Lerp(source, Color.white, 0.3f);

            var material = Create(shader, color, opacity, invalid ? "UCH Preview (invalid)" : "UCH Preview");
            cache[original] = material;
            return material;
        }

        /// <summary>A plain see-through colour (the selection marker). May be null.</summary>
        internal static Material CreatePlain(Color color, float opacity, string name)
        {
            var shader = TransparentShader;
            return shader == null ? null : Create(shader, color, opacity, name);
        }

        private static Material Create(Shader shader, Color color, float opacity, string name)
        {
            // Color is a struct, so this sets alpha only on the local copy.
            color.a = opacity;
            // The transparent render queue makes these draw after opaque geometry.
            var material = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.HideAndDontSave,
                renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent,
            };
            // A shader without _Color gets no tint and renders with its defaults.
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            return material;
        }

        /// <summary>Drops the cached materials so previews rebuild with the new opacity.</summary>
        private static void Clear()
        {
            foreach (var material in Valid.Values)
            {
                if (material != null)
                {
                    // Destroyed rather than just forgotten, since objects flagged HideAndDontSave
                    // are not unloaded with scenes.
                    Object.Destroy(material);
                }
            }
            foreach (var material in Invalid.Values)
            {
                if (material != null)
                {
                    Object.Destroy(material);
                }
            }
            Valid.Clear();
            Invalid.Clear();
            // Tells holders of old materials, which are now destroyed, to fetch new ones.
            Version++;
        }
    }
}

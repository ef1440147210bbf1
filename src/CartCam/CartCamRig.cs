using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using UniversalCartHitch.Configuration;

namespace UniversalCartHitch.CartCam
{
    /// <summary>
    /// The CartCam optics: its own offscreen <see cref="Camera"/>, a headlight and the look stack.
    ///
    /// The picture is the game's world without the UI layers. It goes through a colour grade that
    /// throws the colour away (a saturation of minus a hundred), a lens distortion, and some grain
    /// and vignette. The post-process layer sits on this camera only, and the look volume is switched
    /// on just around this camera's render.
    /// </summary>
    internal sealed class CartCamRig : MonoBehaviour
    {
        private Camera _camera;
        private RenderTexture _texture;
        private PostProcessLayer _post;
        private Light _lamp;
        private bool _postWorking;

        internal RenderTexture Texture => _texture;
        internal Camera Camera => _camera;

        /// <summary>True while the look stack is actually driving the pictures; false if the game's
        /// post-processing resources could not be found (the picture is then the plain world).</summary>
        internal bool PostProcessingWorking => _postWorking;

        /// <summary>How long the most recent frame took to render, in milliseconds.</summary>
        internal float LastRenderMs { get; private set; }
        internal int RenderCount { get; private set; }

        internal static CartCamRig Create(string name)
        {
            var holder = new GameObject(name);
            holder.SetActive(false);
            var rig = holder.AddComponent<CartCamRig>();
            rig.Build();
            holder.SetActive(true);
            return rig;
        }

        private void Build()
        {
            ResolveLayers();
            // The size is clamped to 64..1024 by 48..768, with a 16-bit depth buffer. For example,
            // a config of 2000 by 30 gives 1024 by 48.
            _texture = new RenderTexture(Mathf.Clamp(PluginConfig.CamWidth.Value, 64, 1024),
                Mathf.Clamp(PluginConfig.CamHeight.Value, 48, 768), 16, RenderTextureFormat.ARGB32)
            {
                name = "UCA CartCam View",
                filterMode = FilterMode.Point,
                antiAliasing = 1
            };
            _texture.Create();

            _camera = gameObject.AddComponent<Camera>();
            // Disabled so Unity never renders it on its own; pictures are drawn only by Render().
            _camera.enabled = false;
            _camera.targetTexture = _texture;
            _camera.fieldOfView = PluginConfig.CamFieldOfView.Value;
            _camera.nearClipPlane = 0.03f;
            // The far plane is at least 5. For example, a max distance of 2 gives 5, and 40 stays
            // 40.
            _camera.farClipPlane = Mathf.Max(5f, PluginConfig.CamMaxDistance.Value);
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = Color.black;
            _camera.allowHDR = false;
            _camera.allowMSAA = false;
            _camera.renderingPath = RenderingPath.Forward;
            _camera.useOcclusionCulling = false;
            _camera.cullingMask = CullingMask();

            // The headlight: a spot that rides with the camera and is only switched on around a
            // render.
            var lampObject = new GameObject("UCA CartCam Lamp");
            lampObject.transform.SetParent(transform, false);
            _lamp = lampObject.AddComponent<Light>();
            _lamp.type = LightType.Spot;
            // The cone is 25 degrees wider than the view. For example, a field of view of 60 gives
            // 85; ApplyLens recomputes it before each picture.
            _lamp.spotAngle = Mathf.Min(150f, PluginConfig.CamFieldOfView.Value + 25f);
            _lamp.range = PluginConfig.CamLampRange.Value;
            _lamp.intensity = PluginConfig.CamLampIntensity.Value;
            _lamp.color = Color.white;
            _lamp.shadows = LightShadows.None;
            _lamp.renderMode = LightRenderMode.ForcePixel;
            _lamp.enabled = false;

            _postWorking = SetUpPostProcessing();
        }

        /// <summary>Everything except the built-in water layer, the UI layers (TopLayer, TopLayerOnly
        /// and UI) and the post processing layer's volume layer.</summary>
        private static int CullingMask()
        {
            // Layer 4 is Unity's built-in Water layer.
            int mask = ~(1 << 4);
            if (_layerTop >= 0) mask &= ~(1 << _layerTop);
            if (_layerTopOnly >= 0) mask &= ~(1 << _layerTopOnly);
            if (_layerUi >= 0) mask &= ~(1 << _layerUi);
            // Keeps the look's own layer out of the picture.
            if (_volumeLayer >= 0) mask &= ~(1 << _volumeLayer);
            return mask;
        }

        private static void ResolveLayers()
        {
            // -2 means not yet resolved. NameToLayer returns -1 for a missing name, so -1 is a
            // valid resolved result and cannot serve as the marker.
            if (_layerTop != -2) return;
            _layerTop = LayerMask.NameToLayer("TopLayer");
            _layerTopOnly = LayerMask.NameToLayer("TopLayerOnly");
            _layerUi = LayerMask.NameToLayer("UI");
            _layerVisualsLocal = LayerMask.NameToLayer("PlayerVisualsLocal");
            // A layer with no name is free for the look's own stack.
            for (int layer = 31; layer >= 8; layer--)
            {
                // Layers 0-7 are Unity's built-in ones, so only 8-31 are scanned, from the top. If
                // all are named, _volumeLayer stays -1 and the look is skipped.
                if (string.IsNullOrEmpty(LayerMask.LayerToName(layer))) { _volumeLayer = layer; break; }
            }
        }

        private bool SetUpPostProcessing()
        {
            var resources = FindResources();
            if (resources == null || _volumeLayer < 0 || _camera == null)
            {
                UniversalCartHitch.Logger.LogWarning($"CartCam: post-processing not available " +
                                                     $"(resources {(resources != null ? "found" : "NOT found")}, free layer {_volumeLayer}); " +
                                                     $"the picture will be plain.");
                return false;
            }
            try
            {
                _post = gameObject.AddComponent<PostProcessLayer>();
                _post.Init(resources);
                // A one-layer mask, so only the look volume affects this camera and the game's own
                // volumes do not blend in.
                _post.volumeLayer = 1 << _volumeLayer;
                _post.volumeTrigger = transform;
                // The look's own antialiasing is off: the picture is small.
                _post.antialiasingMode = PostProcessLayer.Antialiasing.None;
                EnsureVolume();
                return true;
            }
            catch (Exception e)
            {
                UniversalCartHitch.Logger.LogError($"CartCam: could not set up post-processing: {e}");
                // Removes a half-set-up layer so the camera never runs post-processing without
                // resources.
                if (_post != null) Destroy(_post);
                _post = null;
                return false;
            }
        }

        private static PostProcessResources FindResources()
        {
            // Cached for every rig once found; a failed search is repeated on the next rig.
            if (_resources != null) return _resources;
            _resourcesSearched = true;
            // m_Resources is not public, so it is read by reflection from the game's own layers.
            // If the field is absent, nothing is found here and the fallback below runs.
            var field = typeof(PostProcessLayer).GetField("m_Resources",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            var layers = Resources.FindObjectsOfTypeAll<PostProcessLayer>();
            for (int i = 0; i < layers.Length; i++)
            {
                var layer = layers[i];
                if (layer == null) continue;
                var value = field?.GetValue(layer) as PostProcessResources;
                if (value != null)
                {
                    _resources = value;
                    UniversalCartHitch.Logger.LogInfo($"CartCam: using the game's post-processing resources from '{layer.name}'.");
                    break;
                }
            }
            if (_resources == null)
            {
                // Fallback: the first loaded PostProcessResources asset of any kind.
                var any = Resources.FindObjectsOfTypeAll<PostProcessResources>();
                for (int i = 0; i < any.Length; i++) { _resources = any[i]; break; }
            }
            return _resources;
        }

        /// <summary>The lens parameters move with the config settings without rebuilding the profile -
        /// an override's value can be assigned any time.</summary>
        private void ApplyLens()
        {
            float fov = PluginConfig.CamFieldOfView.Value;
            _camera.fieldOfView = fov;
            if (_lamp != null) _lamp.spotAngle = Mathf.Min(170f, fov + 25f);
            if (_lens == null) return;
            // Intensity is kept within 0..100. For example, a setting of 130 gives 100.
            _lens.intensity.value = Mathf.Clamp(PluginConfig.CamFisheye.Value, 0f, 100f);
            _lens.scale.value = PluginConfig.CamFisheyeScale.Value;
        }

        // The look volume: its own profile, shared by every rig, on its own layer, global, and only
        // ever enabled around a cart camera's render.
        private static int _volumeLayer = -1;
        private static int _layerTop = -2;
        private static PostProcessVolume _volume;
        private static PostProcessProfile _profile;
        private static PostProcessResources _resources;
        private static bool _resourcesSearched;
        private static int _layerTopOnly, _layerUi, _layerVisualsLocal;
        private static LensDistortion _lens;

        private static void EnsureVolume()
        {
            // One profile and volume serve every rig and are built by the first rig that sets up
            // post-processing.
            if (_volume != null) return;
            _profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            _profile.name = "UCA CartCam Look";
            // HideAndDontSave keeps the profile out of scene unloads, matching the
            // DontDestroyOnLoad host below.
            _profile.hideFlags = HideFlags.HideAndDontSave;
            var grading = _profile.AddSettings<ColorGrading>();
            grading.enabled.Override(true);
            // Low-definition range grading suits this camera, which has HDR off.
            grading.gradingMode.Override(GradingMode.LowDefinitionRange);
            grading.saturation.Override(-100f);
            grading.contrast.Override(PluginConfig.CamContrast.Value);
            grading.brightness.Override(PluginConfig.CamBrightness.Value);
            var lens = _profile.AddSettings<LensDistortion>();
            lens.enabled.Override(true);
            lens.intensity.Override(PluginConfig.CamFisheye.Value);
            lens.scale.Override(PluginConfig.CamFisheyeScale.Value);
            _lens = lens;
            var vignette = _profile.AddSettings<Vignette>();
            vignette.enabled.Override(PluginConfig.CamVignette.Value > 0f);
            vignette.intensity.Override(PluginConfig.CamVignette.Value);
            vignette.smoothness.Override(0.45f);
            vignette.color.Override(Color.black);
            var grain = _profile.AddSettings<Grain>();
            grain.enabled.Override(PluginConfig.CamGrain.Value > 0f);
            grain.intensity.Override(PluginConfig.CamGrain.Value);
            grain.size.Override(1.2f);
            grain.colored.Override(false);

            var host = new GameObject("UCA CartCam Look Volume") { layer = _volumeLayer };
            DontDestroyOnLoad(host);
            _volume = host.AddComponent<PostProcessVolume>();
            _volume.isGlobal = true;
            _volume.priority = 1000f;
            _volume.weight = 1f;
            _volume.sharedProfile = _profile;
            // Off by default, so this global volume touches no other camera; Render switches it on
            // just for its own picture.
            _volume.enabled = false;
        }

        /// <summary>Takes the next picture. Not automatic - the tablet is the clock, and nothing renders
        /// between refreshes.</summary>
        internal void Render()
        {
            if (_camera == null || _texture == null) return;
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // For the picture the game's fog and the scene shadows are switched off, the headlight
            // and the look volume on, and the local player's body is made visible; all of it is put
            // back afterwards.
            bool fog = RenderSettings.fog;
            ShadowQuality shadows = QualitySettings.shadows;
            int pixelLights = QualitySettings.pixelLightCount;
            // The prior state is restored afterwards, not simply forced off.
            bool volumeWasOn = _volume != null && _volume.enabled;
            try
            {
                RenderSettings.fog = false;
                QualitySettings.shadows = ShadowQuality.Disable;
                // The per-pixel light budget is raised to at least 4 for the picture. For example,
                // 2 becomes 4 and 6 stays 6.
                QualitySettings.pixelLightCount = Mathf.Max(pixelLights, 4);
                ApplyLens();
                if (_lamp != null) _lamp.enabled = true;
                // Only enabled when this rig's post layer was set up; otherwise the volume stays
                // as it was.
                if (_volume != null && _postWorking) _volume.enabled = true;
                ShowLocalBody(true);
                _camera.Render();
            }
            catch (Exception e)
            {
                UniversalCartHitch.Logger.LogWarning($"CartCam: a frame could not be rendered: {e.Message}");
            }
            finally
            {
                // Runs even if the render throws, so the game's fog, shadows, lights and the
                // player's body are always put back.
                ShowLocalBody(false);
                if (_volume != null) _volume.enabled = volumeWasOn;
                if (_lamp != null) _lamp.enabled = false;
                QualitySettings.pixelLightCount = pixelLights;
                QualitySettings.shadows = shadows;
                RenderSettings.fog = fog;
            }
            stopwatch.Stop();
            // The timing covers the setup and restore around the render, not just Camera.Render.
            LastRenderMs = (float)stopwatch.Elapsed.TotalMilliseconds;
            RenderCount++;
        }

        private static readonly System.Collections.Generic.List<Renderer> LocalBody = new System.Collections.Generic.List<Renderer>();
        private static readonly System.Collections.Generic.List<ShadowCastingMode> LocalBodyModes = new System.Collections.Generic.List<ShadowCastingMode>();
        private static float _localBodyGathered = -10f;

        /// <summary>Makes the looking player's own body visible for one picture and puts it back:
        /// every renderer on their local visuals layer or casting shadows only is switched to a
        /// normal renderer for the picture.</summary>
        private static void ShowLocalBody(bool show)
        {
            if (show)
            {
                // Re-gathered at most once a second of unscaled time. The -10 start forces a
                // gather on the first picture.
                if (Time.unscaledTime - _localBodyGathered > 1f) GatherLocalBody();
                LocalBodyModes.Clear();
                foreach (var renderer in LocalBody)
                {
                    // One mode per renderer at the same index, so the restore lines up. A
                    // destroyed renderer gets a placeholder to keep the indices aligned.
                    LocalBodyModes.Add(renderer != null ? renderer.shadowCastingMode : ShadowCastingMode.On);
                    if (renderer != null) renderer.shadowCastingMode = ShadowCastingMode.On;
                }
                return;
            }
            // Bounded by both counts in case the lists differ in length.
            for (int i = 0; i < LocalBody.Count && i < LocalBodyModes.Count; i++)
            {
                if (LocalBody[i] != null) LocalBody[i].shadowCastingMode = LocalBodyModes[i];
            }
        }

        private static void GatherLocalBody()
        {
            _localBodyGathered = Time.unscaledTime;
            LocalBody.Clear();
            var avatar = PlayerAvatar.instance;
            if (avatar == null) return;
            // Searches the avatar's whole root hierarchy, including inactive objects.
            var renderers = avatar.transform.root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                // Renderers under a FlashlightController are left alone.
                if (renderer == null || renderer.GetComponentInParent<FlashlightController>() != null) continue;
                if (renderer.gameObject.layer == _layerVisualsLocal || renderer.shadowCastingMode == ShadowCastingMode.ShadowsOnly)
                    LocalBody.Add(renderer);
            }
        }

        private void OnDestroy()
        {
            // The texture is detached from the camera before it is released.
            if (_camera != null) _camera.targetTexture = null;
            if (_texture != null)
            {
                _texture.Release();
                Destroy(_texture);
            }
        }
    }
}

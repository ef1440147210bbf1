using System;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;
using TMPro;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.CartCam
{
    /// <summary>
    /// A security monitor on the inside wall of the van, beside its chat screen, showing the selected van camera's live picture (a few frames a second,
    /// faster while the enlarged view is open), or static with NO SIGNAL when there is nothing to show.
    ///
    /// Placement, in order:
    /// 1. A wall ANCHOR (VanMonitorWallAnchor, or the host's on clients, else the default spot): a point and a wall normal in the van's local space. If a
    ///    wall is found flush at that point, the monitor goes there.
    /// 2. Otherwise a search along the chat screen's wall for an upright panel that the whole housing outline fits on (FitsWall), shrinking the scale in
    ///    0.1 steps if nothing fits at full size.
    /// 3. Failing that, right of the chat screen, on its tilted panel.
    /// PLACE-HERE (VanMonitorPlaceKey, ctrl + key, host only) saves the wall point you are looking at as the anchor and rebuilds the monitor there.
    /// The model is built from unit cubes made with UniversalCartHitch.Visuals.MeshBuilder, plus a quad for the picture.
    /// </summary>
    internal sealed class CartCamVanMonitor : MonoBehaviour
    {
        /// <summary>
        /// One monitor at a time: set by Mount, cleared by OnDestroy.
        /// </summary>
        internal static CartCamVanMonitor Instance { get; private set; }

        /// <summary>The thing the image is painted on (a quad, no collider, facing back into the van).</summary>
        internal MeshRenderer Screen { get; private set; }

        /// <summary>The little status light on the housing - green when the monitor is showing a real camera.</summary>
        internal MeshRenderer Led { get; private set; }

        internal TextMeshProUGUI Label { get; private set; }
        internal TextMeshProUGUI NoSignal { get; private set; }

        // --- Placement --------------------------------------------------------------------------------------------------------------------------------

        /// <summary>The housing's outline on its wall (metres at scale 1) and its depth. This whole outline must fit flat on the wall.</summary>
        internal const float HousingW = 0.46f, HousingH = 0.38f, HousingD = 0.075f;

        /// <summary>The image area, centred ScreenCentreY above the housing's middle.</summary>
        internal const float ScreenW = 0.352f, ScreenH = 0.264f;

        /// <summary>Thin depth used for the back plate and the buttons.</summary>
        internal const float ScreenRecess = 0.006f;
        const float ScreenCentreY = 0.02f; // screen centre sits a touch above the housing's middle

        /// <summary>How far the back of the bracket plate sits behind the housing's centre.</summary>
        const float BackDepth = 0.0425f;

        TruckScreenText _owner;
        float _scale = 1f;
        Vector3 _wallPoint, _wallNormal;     // for the status line
        string _where = "";
        string _anchorUsed = "";
        bool _fellBack;

        /// <summary>The preset spot as a wall ANCHOR (see TryParseAnchor): a point and a wall normal in the van's local space.</summary>
        internal const string DefaultWallAnchor = "-13.477,2.104,-2.252,0.000,0.000,1.000";

        /// <summary>The host's anchor, received over the network - for clients, which use it (when it parses) instead of their own config.</summary>
        static string _hostAnchor;
        static string _checkedText;       // parse cache - the anchor value last checked and whether it was valid
        static bool _checkedValid;

        internal static string EffectiveAnchor(out string source)
        {
            if (CartCamNetwork.IsClient)
            {
                // A client ignores its own WallAnchor setting entirely.
                if (!string.IsNullOrWhiteSpace(_hostAnchor) && ValidAnchor(_hostAnchor)) { source = "the host's custom spot"; return _hostAnchor; }
                source = "the default spot";
                return DefaultWallAnchor;
            }

            string a = PluginConfig.VanMonitorWallAnchor.Value;
            if (!string.IsNullOrWhiteSpace(a) && ValidAnchor(a)) { source = "your custom spot (WallAnchor)"; return a; }
            source = "the default spot";
            return DefaultWallAnchor;
        }

        static bool ValidAnchor(string text)
        {
            // Compared by reference: the same string object is parsed once and then answered from
            // the cache each frame; a new object, even with equal text, is parsed again.
            if (!ReferenceEquals(text, _checkedText))
            {
                _checkedText = text;
                _checkedValid = TryParseAnchor(text, out _, out _);
            }

            return _checkedValid;
        }

        /// <summary>What the host should broadcast: its anchor if it parses, else empty (both sides then use the default) - so every client logs and installs exactly
        /// what the host put up.</summary>
        internal static string HostAnchorToSend()
        {
            string a = PluginConfig.VanMonitorWallAnchor.Value;
            // An unparsable anchor is sent as "", so clients fall back to the default just as the
            // host does.
            return string.IsNullOrWhiteSpace(a) || !ValidAnchor(a) ? "" : a;
        }

        /// <summary>Received from the host: "" = its spot is the default - neutralises any stale custom ANCHOR on this client.</summary>
        internal static void ApplyHostAnchor(string anchor)
        {
            // Expects a non-null string; a repeat of the current value changes and logs nothing.
            if (anchor == _hostAnchor) return;
            _hostAnchor = anchor;
            UniversalCartHitch.Logger.LogInfo("CartCam van monitor: host's placement received - "
                + (anchor.Length == 0 ? "the default spot" : "custom spot " + anchor) + ".");
        }

        void OnDestroy()
        {
            // Compared by reference so that a replaced monitor, destroyed after its successor was
            // assigned, does not clear the new Instance.
            if (ReferenceEquals(Instance, this)) Instance = null;
            if (_screenMaterial != null) Destroy(_screenMaterial);
            if (_noise != null) Destroy(_noise);
        }

        // --- Build ------------------------------------------------------------------------------------------------------------------------------------

        /// <summary>Built once the level is generated, under the van's chat screen; rebuilt when the chat screen or the effective anchor has changed.</summary>
        internal static void Ensure()
        {
            if (!SemiFunc.RunIsLevel() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated) return;
            TruckScreenText screen = TruckScreenText.instance;
            if (screen == null) return;
            // Only the chat screen and the anchor text are compared, so changing scale, side or
            // the offsets takes effect only at the next rebuild.
            if (Instance != null && Instance._owner == screen && Instance._anchorUsed == EffectiveAnchor(out _)) return; // already built here with the current placement
            // DestroyImmediate runs the old monitor's OnDestroy now, clearing Instance, so a Build
            // that throws leaves Instance null rather than pointing at a dying object.
            if (Instance != null) DestroyImmediate(Instance.gameObject);
            try { Build(screen); }
            catch (Exception e) { UniversalCartHitch.Logger.LogError($"CartCam van monitor: could not be built: {e}"); }
        }

        // --- Runtime ----------------------------------------------------------------------------------------------------------------------------------

        /// <summary>Called every frame: refreshes the picture while the monitor is near and on screen (at PhysicalFps) or the enlarged view is open
        /// (at CamViewerFps).</summary>
        internal static void Tick() { if (Instance != null) Instance.UpdateDisplay(); }

        // --- Picture refresh --------------------------------------------------------------------------------------------------------------------------

        /// <summary>How far the player's camera can be from the monitor for it to refresh; the enlarged view refreshes regardless.</summary>
        internal const float VisibleRange = 15f;
        const float PhysicalFps = 5f; // the monitor screen's refresh; the enlarged view uses CamViewerFps

        Material _screenMaterial;
        Texture2D _noise;
        Color32[] _noisePixels;
        float _nextFrame;
        float _nextAsk;
        /// <summary>
        /// -1 matches no shown id, so the first decision is always logged.
        /// </summary>
        int _shownView = -1;
        string _labelText = "";
        string _lastDiag = "";

        void UpdateDisplay()
        {
            if (Screen == null) return;

            // The screen's own material, created on first use.
            if (_screenMaterial == null)
            {
                Shader ui = Shader.Find("UI/Default");
                _screenMaterial = ui != null ? new Material(ui) : new Material(Shader.Find("Sprites/Default"));
                _screenMaterial.name = "UCA Van Monitor Screen";
                // sharedMaterial, so the renderer uses this very material and no per-renderer copy
                // is made.
                Screen.sharedMaterial = _screenMaterial;
            }

            // What to show: the selected van camera. When none is selected or it stopped, the host switches to the first watchable camera (applied
            // everywhere); a client asks the host for its state, at most every 3 s.
            int watchable = CartCamFeeds.Watchable().Count;
            CartCamDevice current = CartCamFeeds.VanCamera;
            // The host's pick goes through HostSelectVan so every player's monitor shows the same
            // camera; clients only ask.
            if (current == null || !current.Live)
            {
                if (watchable > 0)
                {
                    if (!CartCamNetwork.IsClient)
                    {
                        CartCamFeeds.HostSelectVan(CartCamFeeds.Watchable()[0],
                            current == null ? "first camera on - automatic" : "the selected camera stopped - automatic"); // host owns it, applied everywhere
                        current = CartCamFeeds.VanCamera;
                    }
                    else if (Time.unscaledTime >= _nextAsk) { _nextAsk = Time.unscaledTime + 3f; CartCamNetwork.RequestStateSoon(); }
                }
            }

            bool enlarged = CartCamVanView.IsOpen;
            bool near = Camera.main != null && Vector3.Distance(Camera.main.transform.position, Screen.transform.position) <= VisibleRange;
            bool onScreen = Screen.isVisible;
            bool looking = enlarged || (near && onScreen);
            if (!looking)
            {
                if (ModLog.Verbose) Diagnose(watchable, current, false, false, "not drawn (near=" + near + ", on screen=" + onScreen + ")");
                return;
            }

            // The enlarged view's rate is clamped to 1-60 fps; at 5 fps a new frame is drawn every
            // 0.2 s, at 15 fps every 0.067 s.
            float fps = enlarged ? Mathf.Clamp(PluginConfig.CamViewerFps.Value, 1f, 60f) : PhysicalFps;
            // _nextFrame is tested only while someone is looking, so a monitor coming back into
            // view redraws immediately.
            if (Time.unscaledTime < _nextFrame) return; // between this feed's frames - the last picture is still on screen
            _nextFrame = Time.unscaledTime + 1f / fps;

            CartCamDevice shown = current;
            // RenderFrame is called only for a live camera and only once per frame slot.
            bool rendered = shown != null && shown.Live && shown.RenderFrame();
            bool textured = rendered && shown.Texture != null;
            if (textured)
            {
                _screenMaterial.mainTexture = shown.Texture;
                _screenMaterial.color = Color.white;
            }
            else
            {
                DrawStatic();
                _screenMaterial.mainTexture = _noise;
                _screenMaterial.color = new Color(0.55f, 0.55f, 0.55f, 1f); // dimmed static
            }

            // Toggled only when the state differs.
            if (NoSignal != null && NoSignal.gameObject.activeSelf == textured) NoSignal.gameObject.SetActive(!textured);
            SetLed(textured);

            int shownId = textured ? shown.ViewId : 0; // 0 = static - an offline selected camera counts as no signal
            string caption = textured ? "CAM " + CartCamPairing.CameraNumber(shown) + " - " + CartCamFeeds.KindLabel(shown) : "NO SIGNAL";
            // Text is assigned only on change, so TextMeshPro re-lays it out only then.
            if (Label != null && caption != _labelText) { _labelText = caption; Label.text = caption; }
            if (shownId != _shownView)
            {
                _shownView = shownId;
                UniversalCartHitch.Logger.LogInfo("CartCam van monitor: showing "
                    + (textured ? shown.Describe() + " (" + CartCamFeeds.KindLabel(shown) + ")" : "NO SIGNAL") + ".");
            }
            Diagnose(watchable, shown, rendered, textured && _screenMaterial.mainTexture == shown.Texture,
                enlarged ? "drawn (enlarged view)" : "drawn (" + ((int)PhysicalFps) + " fps)");
        }

        /// <summary>What <see cref="Diagnose"/> last reported.</summary>
        internal string LastDiagnosis { get { return _lastDiag; } }

        /// <summary>Names the reason the picture is not what you expect - the first false gate in the chain is what gets reported; verbose only, logged once
        /// per state change.</summary>
        void Diagnose(int watchable, CartCamDevice camera, bool rendered, bool textured, string drawing)
        {
            if (!ModLog.Verbose) return; // release logs do not carry the diagnosis chain

            int registered = CartCamDevice.All.Count;
            int powered = 0;
            foreach (CartCamDevice d in CartCamDevice.All) if (d != null && d.Powered) powered++;
            int wanted = CartCamFeeds.VanViewId;

            // The order matters: the first failing gate is the one reported; when the monitor is
            // not drawn, nothing was rendered, so the render checks are skipped.
            string chain =
                watchable == 0 ? "NO SIGNAL - (1) no camera is on (registered " + registered + ", powered " + powered + ")"
                : wanted == 0 ? "NO SIGNAL - (2) " + watchable + " camera(s) on but none selected"
                : camera == null ? "NO SIGNAL - (3) selected camera view " + wanted + " not found on this game"
                : !camera.Live ? "NO SIGNAL - (4) selected " + camera.Describe() + " is not producing a picture (powered=" + camera.Powered + ", stored=" + camera.InInventory + ")"
                : drawing.StartsWith("not drawn", StringComparison.Ordinal) ? "live " + camera.Describe() + " selected"
                : !rendered ? "NO SIGNAL - (4) " + camera.Describe() + " failed to render"
                : !textured ? "(5) " + camera.Describe() + " rendered but the screen does not show its picture"
                : "showing " + camera.Describe();

            string diag = chain + " | " + drawing + " | registered " + registered + ", on " + watchable + ", van selection " + wanted
                          + ", host=" + !CartCamNetwork.IsClient;
            // Identical text is not logged again, so the log sees only changes.
            if (diag == _lastDiag) return;
            _lastDiag = diag;
            UniversalCartHitch.Logger.LogInfo("CartCam van monitor: " + diag);
        }

        /// <summary>The screen's static: random grey noise, redrawn every frame we refresh - no-signal is meant to look like broken TV.</summary>
        void DrawStatic()
        {
            if (_noise == null)
            {
                // 64 x 48 with point filtering keeps the static chunky; created on first need and
                // destroyed in OnDestroy.
                _noise = new Texture2D(64, 48, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
                _noise.filterMode = FilterMode.Point;
                _noise.wrapMode = TextureWrapMode.Clamp;
                _noisePixels = new Color32[64 * 48];
            }

            for (int i = 0; i < _noisePixels.Length; i++)
            {
                _seed ^= _seed << 13; _seed ^= _seed >> 17; _seed ^= _seed << 5; // xorshift - deterministic per run, cheap, good enough
                // Grey levels 20-83 out of 255: dark static.
                byte v = (byte)(20 + (_seed & 63));
                _noisePixels[i] = new Color32(v, v, v, 255);
            }

            _noise.SetPixels32(_noisePixels);
            _noise.Apply(false);
        }

        /// <summary>The selected camera's live picture, or null - for the enlarged view (CartCamVanView).</summary>
        internal RenderTexture CurrentPicture
        {
            get
            {
                CartCamDevice d = CartCamFeeds.VanCamera;
                return d != null && d.Live ? d.Texture : null;
            }
        }

        /// <summary>
        /// Null until static has been drawn once.
        /// </summary>
        internal Texture StaticTexture => _noise;

        // --- Geometry ----------------------------------------------------------------------------------------------------------------------------------

        static void Build(TruckScreenText screen)
        {
            StringBuilder log = new StringBuilder("CartCam van monitor: ");
            if (!FindScreenPlane(screen, out Vector3 centre, out Vector3 normal, out Vector3 right, out Vector3 up,
                out float halfW, out float halfH, log))
            {
                UniversalCartHitch.Logger.LogWarning(log.Append("could not read the van chat screen's geometry; no monitor this level.").ToString());
                return;
            }

            // The same parent rule appears in TickPlaceKey and FindShader; a saved anchor replays
            // correctly only while all of them resolve the same transform.
            Transform parent = screen.transform.parent != null ? screen.transform.parent : screen.transform;
            Bounds chat = ChatBounds(screen, centre, halfW, halfH);

            // Tier 0: the ANCHOR - a point and a wall normal in the van's LOCAL space (the van moves between levels, its layout does not). The wall must
            // be found flush at that point; if it is not - a different van layout - the search below takes over.
            float touch = Mathf.Clamp(PluginConfig.VanMonitorScale.Value, 0.75f, 3f); // the scale the search tiers start from / the footprint to sweep
            // Every tier starts from this clamped 0.75-3 scale.
            string anchor = EffectiveAnchor(out string anchorSource);
            if (TryParseAnchor(anchor, out Vector3 ap, out Vector3 an))
            {
                Vector3 wp = parent.TransformPoint(ap);   // world: where the anchor put down
                Vector3 wn = parent.TransformDirection(an).normalized; // world: the wall's outward normal
                // The ray runs from 0.1 m in front to 0.04 m behind the anchor point; flush means
                // the wall lies within 3 cm of it, a hit distance between 0.07 and 0.13 m.
                bool flush = RaycastFixed(wp + wn * 0.1f, -wn, 0.14f, out RaycastHit surface) && Mathf.Abs(surface.distance - 0.1f) < 0.03f;
                if (flush)
                {
                    // The fit result is only logged: a flush anchor is mounted whether or not the
                    // full outline passes.
                    string why = FitsWall(wp, wn, touch, chat, out Bounds footprint);
                    log.Append("[" + anchorSource + " " + anchor + ": wall found, " + (why == null ? "full outline fits" : "check: " + why) + "] ");
                    Mount(screen, parent, wp, wn, touch, where: anchorSource, fellBack: false, log, anchor: anchor);
                    return;
                }

                // An ANCHOR whose wall is not there is a misconfiguration: declare it, then fall back to the search below.
                log.Append("[PLACEMENT FAILURE at " + anchorSource + " " + anchor + ": no van wall at that point (different van layout?)"
                           + " - trying the controlled fallback] ");
            }

            string side = PluginConfig.VanMonitorSide.Value;

            // TIER 1 - CONTROLLED FALLBACK: search along the chat screen's wall (on the side(s) VanMonitorSide allows) for an upright panel that FitsWall
            // accepts the whole outline on. If nothing fits at full size, the scale steps down by 0.1 (not below 1.2, or the configured scale if smaller).
            for (float s = touch; s >= Mathf.Min(touch, 1.2f) - 0.001f; s -= 0.1f)
                if (FindWallPanel(centre, normal, side, s, chat, log, out Vector3 wall, out Vector3 wallNormal, out string where))
                {
                    Mount(screen, parent, wall, wallNormal, s, where + (s < touch - 0.001f ? $" (reduced from scale {touch:F2} to fit)" : "")
                        + " [CONTROLLED FALLBACK]", fellBack: true, log, anchor: anchor);
                    return;
                }

            // TIER 2 - LAST RESORT: just right of the chat screen, on its tilted panel.
            Vector3 rightPos = centre + right * (halfW + HousingW * touch * 0.5f + 0.08f);
            // The ray starts 0.30 m out and reaches 0.15 m behind the panel; with no hit the
            // unprojected point is used.
            Vector3 hit = RaycastFixed(rightPos + normal * 0.30f, -normal, 0.45f, out RaycastHit survey) ? survey.point : rightPos;
            Mount(screen, parent, hit, normal, touch,
                where: "right of the chat screen on its tilted panel", fellBack: true, log, upHint: up, anchor: anchor);
        }

        static void Mount(TruckScreenText screen, Transform parent, Vector3 wallPoint, Vector3 wallNormal, float scale,
            string where, bool fellBack, StringBuilder log, Vector3? upHint = null, string anchor = "")
        {
            wallNormal.Normalize();
            // upHint is the chat screen's own up on the last-resort tier, so the monitor tilts
            // with that panel.
            Vector3 up = (upHint ?? Vector3.up);
            up = Vector3.ProjectOnPlane(up, wallNormal).normalized;
            // A floor or ceiling normal leaves nothing of world up on the plane, so forward is
            // used instead.
            if (up.sqrMagnitude < 0.5f) up = Vector3.ProjectOnPlane(Vector3.forward, wallNormal).normalized;
            // Nudge (config): local right/up on the wall plane, and local out / into the wall.
            Vector3 rightAxis = Vector3.Cross(up, -wallNormal).normalized; // the monitor's right, matching "screen looks back into the van"
            Vector3 nudge = rightAxis * PluginConfig.VanMonitorOffsetRight.Value + up * PluginConfig.VanMonitorOffsetUp.Value;
            float outNudge = PluginConfig.VanMonitorOffsetOut.Value;
            if (nudge.sqrMagnitude > 0f || outNudge != 0f)
                where += $", nudged right {PluginConfig.VanMonitorOffsetRight.Value:F2} / up {PluginConfig.VanMonitorOffsetUp.Value:F2} / out {outNudge:F2} m by the config";
            wallPoint += nudge;

            // The bracket plate's back rests 2 mm off the wall, plus the configured out nudge.
            Vector3 monitorPos = wallPoint + wallNormal * (BackDepth * scale + 0.002f + outNudge);
            GameObject go = new GameObject("UCA Van Security Monitor");
            go.transform.SetParent(parent, true);
            go.transform.SetPositionAndRotation(monitorPos, Quaternion.LookRotation(-wallNormal, up)); // screen faces back into the van
            go.layer = screen.gameObject.layer;
            // Dividing by the parent's scale makes the world scale equal `scale`; only
            // lossyScale.x is read, so this holds for a uniformly scaled parent.
            go.transform.localScale = Vector3.one * scale / Mathf.Max(0.0001f, parent.lossyScale.x);

            CartCamVanMonitor monitor = go.AddComponent<CartCamVanMonitor>();
            monitor._owner = screen;
            monitor._scale = scale;
            monitor._wallPoint = wallPoint;
            monitor._wallNormal = wallNormal;
            monitor._fellBack = fellBack;
            monitor._where = where;
            monitor._anchorUsed = anchor;
            monitor.BuildModel(FindShader(screen));
            Instance = monitor;

            string verdict = log.Append("=> mounted on " + where + (fellBack ? " [FALLBACK - no upright wall panel passed]" : "")
                + ": wall point " + wallPoint.ToString("F2") + ", "
                + "facing " + wallNormal.ToString("F2") + ", monitor centre " + monitorPos.ToString("F2") + ", rotation " + go.transform.rotation.eulerAngles.ToString("F0") + ", scale " + scale.ToString("F2") + " "
                + "(housing " + (HousingW * scale * 100f).ToString("F0") + " x " + (HousingH * scale * 100f).ToString("F0") + " cm, screen "
                + (ScreenW * scale * 100f).ToString("F0") + " x " + (ScreenH * scale * 100f).ToString("F0") + " cm), parent '" + parent.name + "'. "
                + "WallAnchor value for this spot: \"" + FormatAnchor(parent.InverseTransformPoint(wallPoint), parent.InverseTransformDirection(wallNormal)) + "\"").ToString();
            if (fellBack) UniversalCartHitch.Logger.LogWarning(verdict);
            else UniversalCartHitch.Logger.LogInfo(verdict);
        }

        /// <summary>Along the chat screen's own wall: steps outward from its edge in 4 cm steps, 0.9-2.6 m above the van floor, on the side(s) VanMonitorSide
        /// allows. Each hit on an upright panel facing the van that scores better (nearer the edge, nearer 1.7 m above the floor, right side preferred) is
        /// checked by FitsWall; the best spot that passes wins. Reduced-size retries are the caller's loop.</summary>
        static bool FindWallPanel(Vector3 chatCentre, Vector3 chatNormal, string side, float scale, Bounds chat, StringBuilder log,
            out Vector3 wall, out Vector3 wallNormal, out string where)
        {
            wall = wallNormal = default;
            where = "";

            Vector3 outwards = -chatNormal;
            outwards.y = 0f;
            if (outwards.sqrMagnitude < 0.01f) { log.Append("[wall search: chat screen faces straight up/down] "); return false; }
            outwards.Normalize();
            // Up cross outwards is the right hand of someone facing the wall, so positive s
            // searches to the right.
            Vector3 sideways = Vector3.Cross(Vector3.up, outwards).normalized;

            // When no floor is hit within 5 m below a point 0.9 m back from the screen, the floor
            // is taken as 2.6 m below the chat centre.
            float floor = RaycastFixed(chatCentre - outwards * 0.9f, Vector3.down, 5f, out RaycastHit down) ? down.point.y : chatCentre.y - 2.6f;
            float screenY = floor + 1.7f;

            // The chat bounds' extents projected on the search direction; extents (0.4, 0.3, 0.05)
            // with sideways (1, 0, 0) give 0.4 m.
            float halfWidth = Mathf.Abs(Vector3.Dot(chat.extents, new Vector3(Mathf.Abs(sideways.x), Mathf.Abs(sideways.y), Mathf.Abs(sideways.z))));
            // Example: half width 0.4 m at scale 1 gives 0.4 + 0.23 + 0.05 = 0.68 m, leaving a 5
            // cm gap between the chat edge and the housing edge.
            float wallOffsetSearch = halfWidth + HousingW * scale * 0.5f + 0.05f; // every spot keeps its whole outline outside the chat screen's edge
            Vector3 searchCentre = chatCentre - outwards * 1.2f;      // rays start 1.2 m back into the van and are cast toward the wall

            float best = float.MaxValue;
            string reason = "no upright wall facing the van";
            int spotsTested = 0;
            // Any value other than "Left" or "Right" searches both sides, the right first.
            float[] sides = side == "Left" ? new[] { -1f } : side == "Right" ? new[] { 1f } : new[] { 1f, -1f };
            foreach (float s in sides)
            for (float step = wallOffsetSearch; step <= wallOffsetSearch + 2.2f; step += 0.04f)
            {
                Vector3 along = searchCentre + sideways * (s * step);
                for (float y = floor + 0.9f; y <= floor + 2.6f; y += 0.04f)
                {
                    Vector3 from = new Vector3(along.x, y, along.z);
                    if (!RaycastFixed(from, outwards, 3f, out RaycastHit hit)) continue;
                    Vector3 n = hit.normal;
                    // |n.y| above 0.12 is a tilt of about 7 degrees; a dot below 0.9 turns more
                    // than about 26 degrees away from the van.
                    if (Mathf.Abs(n.y) > 0.12f || Vector3.Dot(n, -outwards) < 0.9f) continue; // not a wall facing the van
                    n.y = 0f; n.Normalize();
                    // Example: at the edge, 1.7 m up, right side scores 0; 0.2 m further and 0.5 m
                    // off that height scores 0.2 + 0.3 = 0.5; the left side adds 0.5.
                    float score = step - wallOffsetSearch + 0.6f * Mathf.Abs(y - screenY) + (s < 0f ? 0.5f : 0f);
                    // Scoring first means FitsWall, the expensive check, runs only on spots that
                    // could beat the current best; spotsTested counts just those.
                    if (score >= best) continue;
                    spotsTested++;
                    string fit = FitsWall(hit.point, n, scale, chat, out _); // the WHOLE outline must sit flat on this panel (below)
                    if (fit != null) { reason = fit; continue; }
                    best = score;
                    wall = hit.point;
                    wallNormal = n;
                    where = "the upright wall panel " + (step - wallOffsetSearch + 0.05f).ToString("F2") + " m "
                        + (s > 0 ? "right" : "left") + " of the chat screen's edge, " + (y - floor).ToString("F2") + " m above the van floor";
                }
            }

            log.Append($"[floor {floor:F2}; wall search at scale {scale:F2}: {spotsTested} spots fully checked, {(best < float.MaxValue ? "found" : "none fit - last reason: " + reason)}] ");
            return best < float.MaxValue;
        }

        /// <summary>The whole-outline check: the housing's outline (HousingW x HousingH at the given scale, 8 cm deep), centred on the wall point, must lie
        /// on one flat wall:
        /// <list type="bullet">
        /// <item>a 5 x 5 grid of rays over the outline, 3 cm wider all round (7 cm above), must each hit fixed geometry - none standing more than 1.2 cm
        /// proud, none set back more than 2 cm, all facing the same way;</item>
        /// <item>no fixed collider inside the housing's box, and nothing within 0.5 m in front of it;</item>
        /// <item>the outline keeps 10 cm clear of the chat screen.</item>
        /// </list></summary>
        /// <returns>The first rule the spot breaks, or null when the whole outline fits on that wall.</returns>
        static string FitsWall(Vector3 wallPoint, Vector3 n, float scale, Bounds chat, out Bounds footprint)
        {
            Vector3 up = Vector3.ProjectOnPlane(Vector3.up, n).normalized;
            if (up.sqrMagnitude < 0.5f) up = Vector3.ProjectOnPlane(Vector3.forward, n).normalized;
            Vector3 right = Vector3.Cross(up, n).normalized; // matches the panel's own orientation, so the box checks below line up

            // The depth checked is 8 cm at scale 1, slightly more than the housing's 7.5 cm.
            float hw = HousingW * scale * 0.5f, hh = HousingH * scale * 0.5f, depth = 0.08f * scale;
            footprint = new Bounds(wallPoint, Vector3.zero);
            foreach (float u in new[] { -hw, hw })
                foreach (float v in new[] { -hh, hh })
                    foreach (float d in new[] { 0f, depth })
                        footprint.Encapsulate(wallPoint + right * u + up * v + n * d);

            // The wall must be solid across the whole outline, not just at its centre: a 5 x 5 grid over the face, a little wider than the outline.
            for (int gu = 0; gu <= 4; gu++)
            for (int gv = 0; gv <= 4; gv++)
            {
                // At scale 1 (hw 0.23, hh 0.19) the columns run -0.26 to 0.26 m in 0.13 steps and
                // the rows -0.22 to 0.26 m in 0.12 steps; the top row reaches 7 cm past the
                // outline.
                float u = Mathf.Lerp(-hw - 0.03f, hw + 0.03f, gu / 4f), v = Mathf.Lerp(-hh - 0.03f, hh + 0.07f, gv / 4f);
                Vector3 cell = wallPoint + right * u + up * v;
                // The ray starts 0.3 m out and ends 0.15 m behind the wall point, so a surface up
                // to 15 cm behind it is still found and then judged by the gap checks.
                if (!RaycastFixed(cell + n * 0.3f, -n, 0.45f, out RaycastHit surface)) return "wall ends (" + (v > hh ? "above" : v < -hh ? "below" : (u < 0f ? "left" : "right")) + " edge)";
                float gap = 0.3f - surface.distance;
                // A negative gap is something standing proud of the wall point under the housing; a positive one is a gap, a step or the wall's edge.
                if (gap < -0.012f) return $"'{surface.collider.name}' sticks out {-gap:F2} m ({(v > hh ? "above" : v < -hh ? "below" : "across")} the outline)";
                // The step-back limit is ScreenCentreY's value, 0.02 m; changing ScreenCentreY
                // moves this tolerance too.
                if (gap > ScreenCentreY) return $"wall steps back {gap:F2} m (gap or edge)";
                if (Vector3.Dot(surface.normal, n) < 0.9f) return "wall bends (not one flat panel)";
            }

            // The box starts 1 cm off the wall point, so the wall itself is not reported as
            // occupying it; at scale 1 it is 0.49 x 0.41 m and spans 0.01-0.09 m out.
            Vector3 wallCentre = wallPoint + n * (depth * 0.5f + 0.01f);
            Vector3 halfExtents = new Vector3(hw + 0.015f, hh + 0.015f, depth * 0.5f);
            foreach (Collider hit in Physics.OverlapBox(wallCentre, halfExtents, Quaternion.LookRotation(-n, up), ~0, QueryTriggerInteraction.Ignore))
                if (hit != null && IsFixedGeometry(hit)) return "occupied by '" + hit.name + "'";
            if (RaycastFixed(wallPoint + n * (depth + 0.01f), n, 0.5f, out RaycastHit front)) return "blocked in front by '" + front.collider.name + "'";

            Bounds keepOut = chat;
            // Bounds.Expand grows the size by 0.10, so the keep-out reaches 5 cm beyond the chat
            // bounds on each side.
            keepOut.Expand(0.10f);
            // footprint is the axis-aligned box around the rotated outline, so on a wall not
            // aligned with the world axes it covers more than the outline itself.
            if (keepOut.Intersects(footprint)) return "overlaps the chat screen";

            return null;
        }

        /// <summary>The chat screen's volume: its grab collider's bounds when it has one, else a box around its centre from its measured size.</summary>
        static Bounds ChatBounds(TruckScreenText screen, Vector3 centre, float halfW, float halfH)
        {
            if (screen.staticGrabCollider != null && screen.staticGrabCollider.TryGetComponent<Collider>(out Collider col))
                return col.bounds;
            return new Bounds(centre, new Vector3(halfW * 2f, halfH * 2f, halfW * 2f));
        }

        /// <summary>PLACE-HERE (ctrl + key, host only): saves the wall point you are looking at (within 5 m) to VanMonitorWallAnchor and rebuilds the monitor
        /// there; clear the setting to return to the default spot. The host's placement is sent to the clients.</summary>
        internal static void TickPlaceKey()
        {
            KeyCode key = PluginConfig.VanMonitorPlaceKey.Value;
            // Ignored while SemiFunc.NoTextInputsActive() is false, or when no key is bound.
            if (key == KeyCode.None || !Input.GetKeyDown(key) || !SemiFunc.NoTextInputsActive()) return;
            // Ctrl required (either side), so a bare press of the bound key does nothing.
            if (!Input.GetKey(KeyCode.LeftControl) && !Input.GetKey(KeyCode.RightControl)) return;

            TruckScreenText screen = TruckScreenText.instance;
            Camera cam = Camera.main;
            if (screen == null || cam == null || !SemiFunc.RunIsLevel()) { UniversalCartHitch.Logger.LogInfo("CartCam van monitor: place-here key - no van in this level."); return; }
            if (CartCamNetwork.IsClient) { UniversalCartHitch.Logger.LogInfo("CartCam van monitor: place-here key - only the host can move the monitor (everyone sees the host's placement)."); return; }

            // Where you are looking must be a wall (fixed geometry - never the player, a prop or the screen itself).
            if (!RaycastFixed(cam.transform.position, cam.transform.forward, 5f, out RaycastHit hit))
            { UniversalCartHitch.Logger.LogInfo("CartCam van monitor: place-here key - not looking at a wall within 5 m."); return; }
            Transform parent = screen.transform.parent != null ? screen.transform.parent : screen.transform;
            // Surfaces within about 20 degrees of upright (|y| below 0.35) are stored as perfectly
            // upright; steeper ones keep their normal as hit.
            Vector3 wn = hit.normal; if (Mathf.Abs(wn.y) < 0.35f) { wn.y = 0f; wn.Normalize(); } // upright wall, not horizontal surface

            // Saved as an ANCHOR: the hit point and its normal in the van's local space, so it replays wherever the van is placed.
            PluginConfig.VanMonitorWallAnchor.Value = FormatAnchor(parent.InverseTransformPoint(hit.point), parent.InverseTransformDirection(wn));
            UniversalCartHitch.Logger.LogInfo("CartCam van monitor: PLACE-HERE key - custom spot saved as [CartCam Van Monitor] WallAnchor = "
                + PluginConfig.VanMonitorWallAnchor.Value + " (clear it to return to the default spot); sent to everyone.");

            if (Instance != null) DestroyImmediate(Instance.gameObject);
            try { Build(screen); }
            catch (Exception e) { UniversalCartHitch.Logger.LogError($"CartCam van monitor: could not be built: {e}"); }
            // Marked after the rebuild so the state that goes out carries the new anchor.
            CartCamNetwork.MarkDirty(); // the host's monitor placement is part of its state
        }

        /// <summary>
        /// Three decimals: millimetre precision for the point, and normal components rounded to
        /// 0.001.
        /// </summary>
        static string FormatAnchor(Vector3 p, Vector3 n)
            => p.x.ToString("F3", CultureInfo.InvariantCulture) + "," + p.y.ToString("F3", CultureInfo.InvariantCulture) + "," + p.z.ToString("F3", CultureInfo.InvariantCulture)
               + "," + n.x.ToString("F3", CultureInfo.InvariantCulture) + "," + n.y.ToString("F3", CultureInfo.InvariantCulture) + "," + n.z.ToString("F3", CultureInfo.InvariantCulture);

        static bool TryParseAnchor(string text, out Vector3 point, out Vector3 normal)
        {
            point = normal = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Six comma-separated numbers, point then normal, as in DefaultWallAnchor; the
            // invariant culture keeps decimal points from colliding with the commas.
            string[] parts = text.Split(',');
            if (parts.Length != 6) return false;
            float[] f = new float[6];
            for (int i = 0; i < 6; i++)
                if (!float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f[i])) return false;
            point = new Vector3(f[0], f[1], f[2]);
            normal = new Vector3(f[3], f[4], f[5]);
            // The normal must be longer than about 0.71; it is not normalised here but at use.
            return normal.sqrMagnitude > 0.5f;
        }

        /// <summary>The chat screen's plane in world space: its centre, its facing normal, its own right/up axes and half its size - from its grab collider
        /// when present, else its RectTransform corners. The facing is checked against the room: if the front is blocked and the back is open, it is
        /// flipped.</summary>
        static bool FindScreenPlane(TruckScreenText screen, out Vector3 centre, out Vector3 normal, out Vector3 right, out Vector3 up,
            out float halfW, out float halfH, StringBuilder log)
        {
            RectTransform rt = screen.chatMessage != null ? screen.chatMessage.rectTransform : null;
            Transform tf = rt != null ? rt : screen.transform;

            right = tf.right;
            up = tf.up;
            // A text's readable side looks along its -forward; corrected below when that side is
            // blocked.
            normal = -tf.forward;

            Bounds b;
            if (screen.staticGrabCollider != null && screen.staticGrabCollider.TryGetComponent<Collider>(out Collider col))
                b = col.bounds;
            else if (rt != null)
            {
                Vector3[] corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                b = new Bounds(corners[0], Vector3.zero);
                foreach (Vector3 c in corners) b.Encapsulate(c);
            }
            else
            {
                centre = default;
                halfW = halfH = 0f;
                return false;
            }

            centre = b.center;

            // Half the size along the screen's own right/up axes (the AABB is rotated: full-extent projections, halved).
            halfW = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(right.x), Mathf.Abs(right.y), Mathf.Abs(right.z))));
            halfH = Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z))));
            // Clamp to a sane size.
            halfW = Mathf.Clamp(halfW, 0.1f, 0.8f);
            halfH = Mathf.Clamp(halfH, 0.08f, 0.6f);

            // Orientation check: whichever side is empty is the open side, and that is the facing direction.
            bool frontOpen = !RaycastFixed(centre + normal * 0.7f, -normal, 0.62f, out _);
            bool backOpen = !RaycastFixed(centre - normal * 0.7f, normal, 0.62f, out _);
            // right flips with normal, so it stays the viewer's right when facing the screen from
            // the open side.
            if (!frontOpen && backOpen) { normal = -normal; right = -right; }

            log.Append($"chat screen centre ({centre.x:F2}, {centre.y:F2}, {centre.z:F2}), {halfW * 2f:F2} x {halfH * 2f:F2} m, " +
                       $"facing {normal.ToString("F2")} (open in front: {frontOpen}, " +
                       $"behind: {backOpen}). ");
            return true;
        }

        /// <summary>Raycast against fixed geometry only (triggers ignored, players and movable props skipped) - nearest hit wins.</summary>
        static bool RaycastFixed(Vector3 origin, Vector3 direction, float distance, out RaycastHit nearest)
        {
            nearest = default;
            float best = float.MaxValue;
            // RaycastAll does not order its hits, so the nearest accepted one is picked by hand.
            foreach (RaycastHit h in Physics.RaycastAll(origin, direction, distance, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.distance >= best || !IsFixedGeometry(h.collider)) continue;
                best = h.distance;
                nearest = h;
            }
            return best < float.MaxValue;
        }

        /// <summary>True for level geometry: never a player or a grabbable prop (PhysGrabObject), and nothing on a non-kinematic rigidbody.</summary>
        static bool IsFixedGeometry(Collider c)
        {
            if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerController>() != null) return false;
            if (c.GetComponentInParent<PhysGrabObject>() != null) return false; // the game's moving/grabbable props, whatever their materials say
            Rigidbody rb = c.attachedRigidbody;
            // A kinematic body is not driven by physics, so it counts as fixed.
            return rb == null || rb.isKinematic;
        }

        // --- Introspection -----------------------------------------------------------------------------------------------------------------------------

        internal string Status()
        {
            CartCamDevice v = CartCamFeeds.VanCamera;
            return $"van monitor on {_where}{(_fellBack ? " [FALLBACK]" : "")} | wall point {_wallPoint.ToString("F2")} facing {_wallNormal.ToString("F2")} | centre {transform.position.ToString("F2")}, scale {_scale:F2} " +
                   $"({HousingW * _scale * 100:F0} x {HousingH * _scale * 100:F0} cm) | showing {(v != null && v.Live ? v.Describe() + " (" + CartCamFeeds.KindLabel(v) + ")" : "NO SIGNAL")}, enlarged view {(CartCamVanView.IsOpen ? "open" : "closed")} | last state: {_lastDiag}";
        }

        static Shader FindShader(TruckScreenText screen)
        {
            // Borrows the first van material with a _Color property, so the monitor is lit like
            // the van; Standard otherwise.
            Transform root = screen.transform.parent != null ? screen.transform.parent : screen.transform;
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>())
                if (mr != null && mr.sharedMaterial != null && mr.sharedMaterial.HasProperty("_Color"))
                    return mr.sharedMaterial.shader;
            return Shader.Find("Standard");
        }

        // --- Model -------------------------------------------------------------------------------------------------------------------------------------

        static Material _body, _bezel, _metal, _dark, _ledGreen, _ledAmber, _buttonRed, _buttonGrey, _scuff;
        /// <summary>
        /// Per instance and reset on each rebuild, so every monitor starts the same noise sequence.
        /// </summary>
        uint _seed = 1234567;

        void BuildModel(Shader shader)
        {
            // The materials are static with HideAndDontSave, so they are made once, on the first
            // build's shader, and shared by later monitors; OnDestroy leaves them alone.
            if (_body is null) _body = Mat(shader, "UCA Van Monitor Housing", new Color(0.16f, 0.17f, 0.18f), 0.25f, 0.35f);
            if (_bezel is null) _bezel = Mat(shader, "UCA Van Monitor Bezel", new Color(0.07f, 0.07f, 0.075f), 0.10f, 0.25f);
            if (_metal is null) _metal = Mat(shader, "UCA Van Monitor Bracket", new Color(0.42f, 0.43f, 0.44f), 0.7f, 0.45f);
            if (_dark is null) _dark = Mat(shader, "UCA Van Monitor Dark", new Color(0.03f, 0.03f, 0.035f), 0f, 0.6f);
            if (_scuff is null) _scuff = Mat(shader, "UCA Van Monitor Scuff", new Color(0.24f, 0.25f, 0.26f), 0.3f, 0.2f);
            if (_buttonRed is null) _buttonRed = Mat(shader, "UCA Van Monitor Button Red", new Color(0.55f, 0.08f, 0.06f), 0f, 0.4f);
            if (_buttonGrey is null) _buttonGrey = Mat(shader, "UCA Van Monitor Button", new Color(0.30f, 0.31f, 0.32f), 0.2f, 0.4f);
            if (_ledGreen is null) _ledGreen = Glow(shader, "UCA Van Monitor LED Green", new Color(0.2f, 1f, 0.3f));
            if (_ledAmber is null) _ledAmber = Glow(shader, "UCA Van Monitor LED Amber", new Color(1f, 0.6f, 0.1f));

            // Half of HousingD: the housing's front face. The wall side is +z.
            const float offCentre = -0.0375f; // the housing's front face; the screen side looks along -z, the wall is at +z

            // Back: a bracket plate and arm against the wall, with two bolts.
            Vector3 plate = new Vector3(HousingW * 0.55f, HousingH * 0.62f, ScreenRecess);
            // Centre at z 0.0395 with 6 mm depth puts the plate's back at 0.0425, matching
            // BackDepth.
            Box("Bracket Plate", new Vector3(0f, 0f, -offCentre + 0.002f), plate, _metal);
            Box("Bracket Arm", new Vector3(0f, 0f, -offCentre - ScreenRecess), new Vector3(0.06f, 0.06f, 0.012f), _metal);
            foreach (float sx in new[] { -1f, 1f })
                Box("Bolt", new Vector3(sx * HousingW * 0.24f, HousingH * 0.27f, -offCentre - 0.002f), new Vector3(0.016f, 0.016f, 0.010f), _dark);

            // Front: the housing, a bezel round the screen, the screen well, a label strip, the status light and three buttons.
            Box("Housing", Vector3.zero, new Vector3(HousingW, HousingH, HousingD), _body);
            float zb = offCentre - 0.002f;
            float bz = 0.012f;
            float sy = ScreenCentreY;
            // bz is both the bezel depth and the offset: top bar centre at 0.164, spanning
            // 0.152-0.176, so it starts at the screen's top edge 0.152.
            Box("Bezel Top", new Vector3(0f, sy + ScreenH * 0.5f + bz, zb), new Vector3(ScreenW + 2 * 0.025f, 0.024f, bz), _bezel);
            Box("Bezel Bottom", new Vector3(0f, sy - ScreenH * 0.5f - bz, zb), new Vector3(ScreenW + 2 * 0.025f, 0.024f, bz), _bezel);
            Box("Bezel Left", new Vector3(-(ScreenW * 0.5f + 0.025f * 0.5f), sy, zb), new Vector3(0.025f, ScreenH, bz), _bezel);
            Box("Bezel Right", new Vector3(ScreenW * 0.5f + 0.025f * 0.5f, sy, zb), new Vector3(0.025f, ScreenH, bz), _bezel);
            Box("Screen Well", new Vector3(0f, sy, offCentre - 0.001f), new Vector3(ScreenW, ScreenH, 0.004f), _dark);
            Box("Label Strip", new Vector3(-0.06f, sy - ScreenH * 0.5f - 0.037f, offCentre - 0.003f), new Vector3(0.20f, 0.022f, 0.004f), _dark);

            // Row y = 0.02 - 0.132 - 0.037 = -0.149, inside the housing's bottom edge at -0.19.
            GameObject led = Box("Status Light", new Vector3(0.171f, sy - ScreenH * 0.5f - 0.037f, offCentre - 0.004f), new Vector3(0.010f, 0.010f, 0.004f), _ledAmber);
            Led = led.GetComponent<MeshRenderer>();
            // Buttons at x 0.141, 0.117 and 0.093; the first is red.
            for (int i = 0; i < 3; i++)
                Box("Button", new Vector3(0.141f - i * 0.024f, sy - ScreenH * 0.5f - 0.037f, offCentre - 0.004f), new Vector3(0.016f, 0.012f, ScreenRecess), i == 0 ? _buttonRed : _buttonGrey);
            // A few scuffs on the housing's front.
            Box("Scuff", new Vector3(-HousingW * 0.42f, HousingH * 0.44f, offCentre - 0.0005f), new Vector3(0.050f, 0.004f, 0.001f), _scuff);
            Box("Scuff", new Vector3(HousingW * 0.36f, -HousingH * 0.45f, offCentre - 0.0005f), new Vector3(0.070f, 0.003f, 0.001f), _scuff);
            Box("Scuff", new Vector3(HousingW * 0.47f, 0.038f, offCentre - 0.0005f), new Vector3(0.003f, 0.060f, 0.001f), _scuff);

            // The screen: a quad just in front of the well, without a collider.
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
            quad.name = "Screen";
            Destroy(quad.GetComponent<Collider>());
            quad.transform.SetParent(transform, false);
            // 0.5 mm in front of the screen well's face (-0.0405); a quad's visible side looks
            // along -z, into the van.
            quad.transform.localPosition = new Vector3(0f, sy, offCentre - 0.0035f);
            quad.transform.localRotation = Quaternion.identity;
            quad.transform.localScale = new Vector3(ScreenW, ScreenH, 1f);
            quad.layer = gameObject.layer;
            Screen = quad.GetComponent<MeshRenderer>();
            Screen.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            Screen.receiveShadows = false;

            BuildText(sy);
        }

        void BuildText(float sy)
        {
            GameObject canvasGo = new GameObject("Monitor Text", typeof(RectTransform));
            canvasGo.transform.SetParent(transform, false);
            canvasGo.layer = gameObject.layer;
            Canvas canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace;
            RectTransform rt = (RectTransform)canvasGo.transform;
            // Scale 0.001 makes one canvas unit a millimetre, so positions below are millimetres
            // from the housing centre.
            rt.sizeDelta = new Vector2(460f, 380f);              // = the housing's 46 x 38 cm outline at 1000 px per metre
            rt.localScale = Vector3.one * 0.001f;
            // 2.7 mm in front of the screen quad, so the text draws over the picture.
            rt.localPosition = new Vector3(0f, 0f, -0.0437f);
            rt.localRotation = Quaternion.identity;

            TMP_FontAsset font = GameFont();
            Label = Text(rt, "Label", font, 13f, new Color(0.85f, 0.90f, 0.85f, 0.9f),
                new Vector2(-60f, (sy - ScreenH * 0.5f - 0.037f) * 1000f), new Vector2(190f, 20f), "NO SIGNAL");
            // sy in metres times 1000 gives (0, 20) mm; the 352-wide box equals the screen's
            // width.
            NoSignal = Text(rt, "No Signal", font, 34f, new Color(0.92f, 0.92f, 0.92f, 0.85f), new Vector2(0f, sy) * 1000f, new Vector2(352f, 60f), "NO SIGNAL");
            // A further 0.5 mm forward, so the notice sits clear of the other text plane.
            RectTransform ro = NoSignal.rectTransform; ro.localPosition += new Vector3(0f, 0f, -0.5f);

            // Shrinks the caption down to 7 pt to fit its 190-unit box without wrapping.
            Label.enableAutoSizing = true;
            Label.fontSizeMin = 7f;
            Label.fontSizeMax = 13f;
        }

        static TextMeshProUGUI Text(RectTransform parent, string name, TMP_FontAsset font, float size, Color color, Vector2 pos, Vector2 box, string text)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.layer = parent.gameObject.layer;
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = TextAlignmentOptions.Center;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.raycastTarget = false;
            t.text = text;
            t.rectTransform.sizeDelta = box;
            t.rectTransform.anchoredPosition = pos;
            return t;
        }

        /// <summary>The game's own TMP font: ItemInfoExtraUI's label when it has one, else any TMP text found.</summary>
        static TMP_FontAsset GameFont()
        {
            try
            {
                ItemInfoExtraUI item = ItemInfoExtraUI.instance;
                if (item != null && item.Text != null && item.Text.font != null) return item.Text.font;
                foreach (TextMeshProUGUI any in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                    if (any != null && any.font != null) return any.font;
            }
            catch { }
            // With no font found, Text leaves each text's font unset.
            return null;
        }

        GameObject Box(string name, Vector3 centre, Vector3 size, Material material)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.layer = gameObject.layer;
            go.transform.localPosition = centre;
            go.transform.localScale = size;
            MeshFilter mf = go.AddComponent<MeshFilter>();
            // One cube mesh shared by every box; it is static and outlives monitors.
            mf.sharedMesh = UnitCube();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            if (material != null) mr.sharedMaterial = material;
            return go;
        }

        static Mesh _cube;

        static Mesh UnitCube()
        {
            if (_cube != null) return _cube;
            MeshBuilder b = new MeshBuilder();
            b.Box(Vector3.zero, Vector3.one);
            _cube = b.ToMesh("UCA Van Monitor Box");
            return _cube;
        }

        static Material Mat(Shader shader, string name, Color color, float metallic, float smoothness)
        {
            Material m = new Material(shader) { name = name, hideFlags = HideFlags.HideAndDontSave };
            // Each property is set only if the shader has it, so the same call works with
            // whichever shader FindShader returned.
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_AlbedoColor")) m.SetColor("_AlbedoColor", color);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metallic);
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smoothness);
            if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
            return m;
        }

        static Material Glow(Shader shader, string name, Color color)
        {
            Material m = Mat(shader, name, color, 0f, 0.5f);
            if (m.HasProperty("_EmissionColor"))
            {
                m.EnableKeyword("_EMISSION");
                // Emission at twice the colour makes the light glow.
                m.SetColor("_EmissionColor", color * 2.0f);
            }
            return m;
        }

        internal void SetLed(bool live)
        {
            if (Led != null) Led.sharedMaterial = live ? _ledGreen : _ledAmber;
        }
    }
}

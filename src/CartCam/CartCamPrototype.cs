using System.Text;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Interaction;

namespace UniversalCartHitch.CartCam;

/// <summary>
/// THE HANDHELD TEST CAMERA (F3, dev key). Proves the whole pipeline with no
/// cart, no tablet, no player input: press F3 and the render texture appears
/// in a borderless window; press it again to shut the viewer right down (it
/// stops rendering by design).
///
/// F4 places a test camera where you are looking, and the placement decides
/// how it is mounted:
///   held by you   → parented to the held object, pointing where you point,
///                   so it SPINS AND SWINGS with you
///   on furniture  → parented to that thing, moving with it whatever it is
///   on a surface  → fixed where it lands on the floor, wall or ceiling
///   in the air    → fixed in the world, pointing where you were looking
///
/// A visible marker is built around it so you can SEE it while you wave it
/// around to judge how steady it is.
/// </summary>
internal static class CartCamPrototype
{
    private const float Reach = 6f;

    private static CartCamRig? _rig;
    private static GameObject? _marker;
    private static string _mountedTo = "nothing";
    private static float _nextRender;
    private static float _statsFrom, _statsMs, _statsWorstMs;
    private static int _statsFrames;
    private static float _nextStatsLog, _fpsFrom, _shownFps;
    private static int _fpsFrames;

    /// <summary>The test camera is up (and should be rendering).</summary>
    internal static bool Active => _rig != null;
    private static bool _ownsViewer;

    internal static void Update()
    {
        // Dev mode gates only the keys; everything below still runs, so a viewer opened before dev
        // mode was switched off keeps rendering.
        if (PluginConfig.Dev && SemiFunc.NoTextInputsActive())
        {
            if (PluginConfig.CamPrototypePlaceKey.Value != KeyCode.None
                && Input.GetKeyDown(PluginConfig.CamPrototypePlaceKey.Value))
            {
                // Shift with the place key removes the camera instead of placing a second one.
                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) Remove("removed with Shift+F4");
                else Place();
            }
            if (PluginConfig.CamPrototypeViewKey.Value != KeyCode.None
                && Input.GetKeyDown(PluginConfig.CamPrototypeViewKey.Value))
            {
                // F3 closes only a viewer this class owns; if a tablet holds the viewer, F3 takes
                // it over instead.
                if (_ownsViewer && CartCamViewer.IsOpen) Close();
                else Open();
            }
        }

        // The rig can disappear with no warning (level change, player gone).
        // The viewer must NOT be left parked on a black frozen window: say so,
        // changing the label on the rising edge only.
        if (_rig == null && _mountedTo != "nothing")
        {
            _mountedTo = "nothing";
            if (_ownsViewer && CartCamViewer.IsOpen)
                CartCamViewer.Show(null, "CAM TEST · NO SIGNAL (camera gone)");
        }

        // Below this point everything is for a viewer this class owns; a tablet's viewer is left
        // alone.
        if (!_ownsViewer) return;
        if (!CartCamViewer.IsOpen)
        {
            // Whoever closed it, F3 or the close button, gave the camera up.
            _ownsViewer = false;
            // A null transform stops the audio monitor once the viewer is shut.
            CartCamAudioMonitor.Tick(null);
            return;
        }
        CartCamAudioMonitor.Tick(_rig != null ? _rig.transform : null);
        if (_rig == null) return;

        // Render at the configured rate, clamped to 1..60 fps.
        float interval = 1f / Mathf.Clamp(PluginConfig.CamViewerFps.Value, 1f, 60f);
        // Unscaled time, so a paused or slowed game does not stall the picture.
        if (Time.unscaledTime < _nextRender) return;
        _nextRender = Time.unscaledTime + interval;
        _rig.Render();

        _statsFrames++;
        _statsMs += _rig.LastRenderMs;
        _statsWorstMs = Mathf.Max(_statsWorstMs, _rig.LastRenderMs);
        _fpsFrames++;
        if (Time.unscaledTime - _fpsFrom >= 1f)
        {
            // Averaged over a window of at least a second: for example, 25 frames in 1.02 s shows
            // 25 fps.
            _shownFps = _fpsFrames / (Time.unscaledTime - _fpsFrom);
            _fpsFrom = Time.unscaledTime;
            _fpsFrames = 0;
        }
        CartCamViewer.SetLabel(
            $"● CAM TEST · {_rig.Texture?.width}x{_rig.Texture?.height} · {_shownFps:F0} fps · {_rig.LastRenderMs:F1} ms · {_mountedTo} · {CartCamAudioMonitor.Status}");

        // A periodic stats line in the log.
        if (Time.unscaledTime >= _nextStatsLog) LogStats();
    }

    private static void Place()
    {
        Camera? cam = Camera.main;
        if (cam == null || PlayerAvatar.instance == null)
        {
            UniversalCartHitch.Logger.LogInfo("CartCam test: no game camera yet.");
            return;
        }

        // Passing null clears the old rig without logging, without resetting the label and without
        // flashing NO SIGNAL, because a new rig is built straight after and handed to an open
        // viewer below.
        Remove(null);

        Vector3 eye = cam.transform.position;
        Vector3 look = cam.transform.forward;
        Vector3 flat = new(look.x, 0f, look.z);
        // Looking almost straight up or down leaves a horizontal length under 0.1, too short to
        // face along, so the player's forward is used instead.
        Vector3 facing = flat.sqrMagnitude > 0.01f ? flat.normalized : PlayerAvatar.instance.transform.forward;

        _rig = CartCamRig.Create("UCA CartCam Test");
        Transform t = _rig.transform;
        PhysGrabObject? held = PhysGrabber.instance != null ? PhysGrabber.instance.grabbedPhysGrabObject : null;

        // The cart body, its hinges and the static world.
        // Not enemies, not items, not rooms, not the player.
        int surfaces = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectCart",
                                         "PhysGrabObjectHinge", "StaticGrabObject", "CartWheels");

        if (held != null)
        {
            // Offset 0.2 m along the look from the centre of mass, so it sits out front rather
            // than buried inside the object.
            Vector3 centre = held.rb != null ? held.rb.worldCenterOfMass : held.transform.position;
            t.position = centre + look * 0.2f;
            t.rotation = Quaternion.LookRotation(look, Vector3.up);
            t.SetParent(held.transform, true);   // moves, spins and swings with the player
            _mountedTo = $"carried on '{Clean(held.name)}'";
        }
        else if (Physics.Raycast(eye, look, out RaycastHit hit, Reach, surfaces, QueryTriggerInteraction.Ignore))
        {
            PhysGrabObject? furniture = hit.collider.GetComponentInParent<PhysGrabObject>();
            Vector3 n = hit.normal;
            // Lifted 0.08 m off the surface so the camera does not sit inside what it hit.
            t.position = hit.point + n * 0.08f;

            // Orient from the surface it landed on.
            if (n.y > 0.6f) t.rotation = Quaternion.LookRotation(facing, Vector3.up);        // floor, looking out
            else if (n.y < -0.6f) t.rotation = Quaternion.LookRotation(facing, Vector3.up) * Quaternion.Euler(35f, 0f, 0f);  // ceiling, tilted to see the floor
            else
            {
                // Here n.y lies between -0.6 and 0.6, so the horizontal part is at least 0.8 long
                // and normalising is safe.
                Vector3 outward = new Vector3(n.x, 0f, n.z).normalized;            // wall, looking back into the room
                t.rotation = Quaternion.LookRotation(outward, Vector3.up) * Quaternion.Euler(10f, 0f, 0f);
            }

            if (furniture != null)
            {
                // On furniture the surface orientation above is thrown away, and the camera faces
                // the player's flat facing.
                t.rotation = Quaternion.LookRotation(facing, Vector3.up);   // just face forward
                t.SetParent(furniture.transform, true);
                _mountedTo = $"on '{Clean(furniture.name)}' (moves with it)";
            }
            else
            {
                _mountedTo = n.y > 0.6f ? "on the floor" : n.y < -0.6f ? "on the ceiling" : "on a wall";
            }
        }
        else
        {
            // Nothing in reach: float it ahead of you so the scene still renders.
            t.position = eye + look * 1f;
            t.rotation = Quaternion.LookRotation(look, Vector3.up);
            _mountedTo = "in the air";
        }

        // The marker is a child of the rig, so destroying the rig takes the marker with it.
        _marker = BuildMarker(t);
        if (_ownsViewer && CartCamViewer.IsOpen) CartCamViewer.Show(_rig.Texture, "● CAM TEST");

        UniversalCartHitch.Logger.LogInfo(
            $"CartCam test: camera placed {_mountedTo} | {_rig.Texture?.width}x{_rig.Texture?.height} | " +
            $"field of view {PluginConfig.CamFieldOfView.Value:F0} | fisheye {PluginConfig.CamFisheye.Value:F0} | " +
            $"effects {(_rig.PostProcessingWorking ? "ON" : "NOT AVAILABLE")}.");
        InteractionPrompt.Notify($"Test camera placed {_mountedTo}. F3 to watch", 2.5f);
    }

    private static void Remove(string? why)
    {
        // The marker's materials go with it; destroying the rig removes the marker itself.
        if (_marker != null)
            foreach (MeshRenderer part in _marker.GetComponentsInChildren<MeshRenderer>()) Object.Destroy(part.sharedMaterial);
        if (_rig != null) Object.Destroy(_rig.gameObject);
        _rig = null;
        _marker = null;
        if (why != null)
        {
            _mountedTo = "nothing";
            UniversalCartHitch.Logger.LogInfo($"CartCam test: camera {why}.");
            // Never leave the viewer showing the ghost of a gone signal.
            if (_ownsViewer && CartCamViewer.IsOpen) CartCamViewer.Show(null, "CAM TEST · NO SIGNAL");
        }
    }

    /// <summary>Something else has taken the viewer over: leave it open, stop rendering into it.</summary>
    internal static void ReleaseViewer()
    {
        if (!_ownsViewer) return;
        _ownsViewer = false;
        // Flushes the stats gathered so far before the tablet takes over.
        LogStats();
        UniversalCartHitch.Logger.LogInfo("CartCam test: viewer handed over to a CartCam tablet.");
    }

    private static void Open()
    {
        // One signal at a time: the test must never drop a live tablet session.
        CartCamInteraction.CloseViewer("the F3 test viewer was opened");
        _ownsViewer = true;
        _statsFrom = Time.unscaledTime;
        _fpsFrom = Time.unscaledTime;
        _statsFrames = _fpsFrames = 0;
        _statsMs = _statsWorstMs = 0f;
        _nextStatsLog = Time.unscaledTime + 5f;
        // Zero makes the first frame render straight away.
        _nextRender = 0f;
        CartCamViewer.Show(_rig != null ? _rig.Texture : null,
            _rig != null ? "● CAM TEST" : "CAM TEST · NO SIGNAL (F4 places a test camera)");
        UniversalCartHitch.Logger.LogInfo("CartCam test: viewer opened.");
    }

    private static void Close()
    {
        _ownsViewer = false;
        CartCamAudioMonitor.Tick(null);
        CartCamViewer.Hide();
        LogStats();
        UniversalCartHitch.Logger.LogInfo("CartCam test: viewer closed (the camera stops rendering).");
    }

    private static void LogStats()
    {
        // Rescheduled before the early return, so an idle viewer logs every 5 s at most, not every
        // frame.
        _nextStatsLog = Time.unscaledTime + 5f;
        // With no frames, the window start is kept, so the next line covers the whole idle
        // stretch.
        if (_statsFrames == 0) return;
        // A floor of 0.01 s keeps the fps figure finite.
        float elapsed = Mathf.Max(0.01f, Time.unscaledTime - _statsFrom);
        UniversalCartHitch.Logger.LogInfo(
            $"CartCam test: {_statsFrames} frames in {elapsed:F1} s ({_statsFrames / elapsed:F1} fps) | " +
            $"render {_statsMs / _statsFrames:F2} ms average, {_statsWorstMs:F2} ms worst | " +
            $"game {1f / Mathf.Max(0.0001f, Time.smoothDeltaTime):F0} fps.");
        _statsFrom = Time.unscaledTime;
        _statsFrames = 0;
        _statsMs = _statsWorstMs = 0f;
    }

    internal static void Report(StringBuilder report)
    {
        report.AppendLine("--- CartCam test camera: " + (_rig != null ? _mountedTo : "not placed") + " | viewer " + (CartCamViewer.IsOpen ? "open" : "closed") + " ---");
        if (_rig == null) return;
        Camera cam = _rig.Camera!;
        report.AppendLine($"    position {_rig.transform.position} | looking {_rig.transform.forward} | {_rig.Texture?.width}x{_rig.Texture?.height} | effects {(_rig.PostProcessingWorking ? "on" : "NOT AVAILABLE")} | frames rendered {_rig.RenderCount} | last {_rig.LastRenderMs:F2} ms | draw distance {(cam != null ? cam.farClipPlane : 0f):F0} m");
        CartCamAudioMonitor.Report(report);
    }

    // --- a marker you can see while you wave this thing about -------------------

    private static GameObject BuildMarker(Transform parent)
    {
        GameObject group = new("UCA CartCam Test Marker");
        group.transform.SetParent(parent, false);

        // Borrows the first registered cart's shader, so the marker draws like the carts; Standard
        // is used only when no cart is found.
        Shader shader = Shader.Find("Standard");
        foreach (HitchableObject h in HitchableRegistry.All)
        {
            if (h.Cart != null && h.Cart.cartMesh != null && h.Cart.cartMesh.sharedMaterial != null)
            {
                shader = h.Cart.cartMesh.sharedMaterial.shader;
                break;
            }
        }

        // A little camera block with a red record light: unmistakable in the scene.
        Part(group.transform, new Vector3(0f, 0f, -0.07f), new Vector3(0.10f, 0.075f, 0.13f), shader, new Color(0.15f, 0.15f, 0.16f));
        Part(group.transform, new Vector3(0f, 0f, 0.005f), new Vector3(0.05f, 0.05f, 0.02f), shader, new Color(0.02f, 0.02f, 0.03f));
        Part(group.transform, new Vector3(0.035f, 0.025f, 0f), new Vector3(0.012f, 0.012f, 0.010f), shader, new Color(1f, 0.05f, 0.05f), glow: true);
        return group;
    }

    private static void Part(Transform parent, Vector3 position, Vector3 size, Shader shader, Color color, bool glow = false)
    {
        GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // DestroyImmediate, not Destroy, so the cube's collider is gone at once rather than at the
        // end of the frame. This keeps it from acting on the object the rig rides on or catching
        // later raycasts.
        Object.DestroyImmediate(g.GetComponent<Collider>());
        g.transform.SetParent(parent, false);
        g.transform.localPosition = position;
        g.transform.localScale = size;
        Material m = new(shader) { color = color };
        // Emission is set only where the shader supports it, at double the colour so the record
        // light glows.
        if (glow && m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", color * 2f); }
        g.GetComponent<MeshRenderer>().sharedMaterial = m;
    }

    /// <summary>
    /// Strips Unity's "(Clone)" suffix from instantiated names for the label.
    /// </summary>
    private static string Clean(string name) => name.Replace("(Clone)", string.Empty).Trim();
}

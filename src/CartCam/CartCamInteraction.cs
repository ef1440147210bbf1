using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Interaction;

namespace UniversalCartHitch.CartCam;

/// <summary>
/// Player-side input for the CartCam kit.
///
/// While you HOLD a CartCamDevice: a ghost preview shows where [E] mounts it (and why
/// not, when the spot is not accepted), and [E] mounts it. Aimed at a supported
/// vehicle, it goes on as that vehicle's front or rear dashcam.
///
/// While nothing is held: aiming at a mounted camera shows "[E] Take down CartCam" (a
/// trigger-inclusive raycast, so it works even on intangible mountings).
///
/// While you HOLD a CartCamTablet: [E] opens the feed, [Scroll] switches.
/// Holding nothing: [E] at the van monitor opens the full-screen security view.
/// </summary>
internal static class CartCamInteraction
{
    // ------------------------------------------------------------------ ghost preview

    private static GameObject? _preview;
    private static Transform? _previewBody;
    private static bool _previewInvalid;

    // ------------------------------------------------------------------ viewer state

    private static CartCamTablet? _viewTablet;
    private static CartCamDevice? _selected;
    private static bool _owns;
    private static float _nextRender;
    private static float _actionCooldownUntil;
    private static float _scrollCooldownUntil;
    private static float _fps;
    private static int _fpsFrames;
    private static float _fpsFrom;

    private const float RemoveReach = 2.5f;

    /// <summary>Slowest single camera render this session, in milliseconds.</summary>
    internal static float SlowestRenderMs;

    /// <summary>
    /// Starts far in the past, so the first call scans at once: any time minus -10 is over 2.
    /// </summary>
    private static float _bindingCheckedAt = -10f;

    // ------------------------------------------------------------------ BodyCam hold controls

    /// <summary>How long the BodyCam key must be held, in real seconds.</summary>
    private const float HoldSeconds = 1f;

    /// <summary>The world moves under a held button, so the hold is timed in REAL seconds.</summary>
    private static float _holdStart = -1f;

    private enum HoldAction { None, Wear, Unwear }

    /// <summary>What the <i>still-held key</i> would do, decided on the press: a BodyCam
    /// is WORN right now, or you hold a camera that can be worn. Decided once - walking
    /// past anything later must not redirect a hold that is already charging.</summary>
    private static HoldAction _holdAction = HoldAction.None;
    private static CartCamDevice? _holdTarget;
    private static bool _holdDone;

    /// <summary>The owner key, so two widgets never animate one ring.</summary>
    private static readonly object BodyCamRingOwner = new();

    /// <summary>The camera the player asked to take off, and until when that request counts.</summary>
    private static CartCamDevice? _wantBack;

    private static float _wantBackUntil;

    /// <summary>Keys that walk, jump, sprint or crouch - a hold must never die on them.</summary>
    private static readonly KeyCode[] MovementKeys =
    {
        KeyCode.W, KeyCode.A, KeyCode.S, KeyCode.D, KeyCode.Space,
        KeyCode.LeftShift, KeyCode.LeftControl,
        KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
    };

    private static KeyCode[]? _allKeys;
    /// <summary>
    /// Cached once, since Enum.GetValues builds a new array on every call.
    /// </summary>
    private static KeyCode[] AllKeys => _allKeys ??= (KeyCode[])System.Enum.GetValues(typeof(KeyCode));

    // ------------------------------------------------------------------ power key

    private static float _powerCooldownUntil;
    private static bool _powerKeyTaken;
    private static bool _loggedTaken;

    /// <summary>True while the tablet viewer owns the screen.</summary>
    internal static bool ViewerOpen => _owns;

    /// <summary>The view id of the camera the tablet viewer shows, or 0 when nothing live is watched.</summary>
    internal static int WatchingView => _owns && _selected != null && _selected.Live ? _selected.ViewId : 0;

    /// <summary>True while a viewer owns scroll-wheel, so the equipped-item switcher must not fire.</summary>
    internal static bool ConsumesScroll { get; private set; }

    // ------------------------------------------------------------------ per-frame tick

    /// <summary>
    /// Called every frame while the player exists. Decides what (if anything) the
    /// player can do with the object in hand or the object under the crosshair, and
    /// opens/closes the tablet viewer.
    ///
    /// Returns true when this tick took the interaction for the frame.
    /// </summary>
    internal static bool Update()
    {
        // Cleared first on every tick. Only a path that reaches HandleScroll this frame claims the
        // wheel again, so any early return releases it.
        ConsumesScroll = false;

        if (!CartCamItemRegistration.Registered)
        {
            return false;
        }

        // Shops, arena, menu levels and text input end the tick before anything else. The ghost is
        // hidden so it never lingers, and false leaves the frame to other interactions.
        if (SemiFunc.RunIsShop() || SemiFunc.RunIsArena() || SemiFunc.MenuLevel() || !SemiFunc.NoTextInputsActive())
        {
            HidePreview();

            return false;
        }

        // The van's own monitor has its own prompt and giant viewer — don't also
        // offer the tablet viewer or mount prompts for whatever else is in the way.
        if (CartCamVanView.IsOpen)
        {
            HidePreview();

            // True claims the frame, so no mount, take-down or tablet prompt competes with the
            // open van view.
            return true;
        }

        PhysGrabObject? grabbed = HeldObject();
        CartCamDevice? held = grabbed != null ? grabbed!.GetComponent<CartCamDevice>() : null;
        CartCamTablet? tablet = grabbed != null ? grabbed!.GetComponent<CartCamTablet>() : null;

        // Order matters: a held camera wins, then a held tablet. Any other held object returns
        // false. Only empty hands reach the aim checks below, and every non-camera path hides the
        // ghost first.
        if (held != null)
        {
            return HeldCamera(held);
        }

        HidePreview();

        if (tablet != null)
        {
            return HeldTablet(tablet);
        }

        if (grabbed != null)
        {
            return false;
        }

        // Aim at a camera mounted somewhere to take it down (works on intangible
        // mountings - the raycast includes triggers).
        if (AimAtMounted())
        {
            return true;
        }

        if (AimAtVanMonitor())
        {
            return true;
        }

        // With empty hands and the viewer open, this only offers closing and switching. Otherwise
        // the frame is not taken.
        return _owns && HandsFreeViewer();
    }

    /// <summary>Someone else took input this frame: drop the scroll claim and the preview.</summary>
    internal static void Yield()
    {
        ConsumesScroll = false;

        HidePreview();
    }

    private static bool HeldCamera(CartCamDevice camera)
    {
        string eKey = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        // The cooldown runs on unscaled time, so time scale or a paused world never stretches it.
        bool pressed = SemiFunc.InputDown(InputKey.Interact) && Time.unscaledTime >= _actionCooldownUntil;
        string powerHint = "[" + PowerKeyName() + "] Power " + (camera.Powered ? "OFF" : "ON");

        // Aiming at a supported vehicle: the camera goes on as its dashcam.
        if (AimedVehicle(camera, out HitchableObject? vehicle, out HitchEnd end) && vehicle != null)
        {
            return HeldCameraOnVehicle(camera, vehicle, end, eKey, powerHint, pressed);
        }

        bool found = CartCamMounting.Find(camera, out CartCamMountPose pose, out string reason);

        // Three outcomes: a spot with no reason can be mounted; a spot with a reason shows a red
        // ghost and the reason; no spot hides the ghost and shows only the power hint. E on a
        // refused spot only writes a diagnostic line.
        if (found && reason == null)
        {
            ShowPreview(in pose, invalid: false);
            InteractionPrompt.ShowText($"[{eKey}] Mount CartCam {pose.Kind} (switches on)   ·   {powerHint}",
                InteractionPrompt.Style.Hint);

            if (pressed)
            {
                Mount(camera, in pose);
            }

            return true;
        }

        if (found)
        {
            ShowPreview(in pose, invalid: true);
        }
        else
        {
            HidePreview();
        }

        InteractionPrompt.ShowText(found ? $"{powerHint}   ·   Can't mount: {reason}" : powerHint,
            found ? InteractionPrompt.Style.Problem : InteractionPrompt.Style.Hint);

        if (pressed && found)
        {
            CartCamNetwork.Diag($"E pressed: environment spot {pose.Kind} not allowed ({reason})");
        }

        return true;
    }

    /// <summary>The supported vehicle under the crosshair for the camera in hand - never the
    /// camera itself - and which end of it the aimed point is nearer.</summary>
    private static bool AimedVehicle(CartCamDevice held, out HitchableObject? vehicle, out HitchEnd end)
    {
        vehicle = null;
        end = HitchEnd.Front;

        Camera view = Camera.main;

        if (view == null)
        {
            return false;
        }

        Ray ray = new Ray(view.transform.position, view.transform.forward);

        // The vehicle search reaches 0.6 m past the configured mount reach, e.g. 2 m configured
        // searches 2.6 m.
        CrosshairTargeting.FindObject(ray, PluginConfig.KitMountReach.Value + 0.6f,
            out HitchableObject? target, out float distance, out _);

        if (target == null || !CartCamVehicleMounts.IsSupported(target))
        {
            return false;
        }

        // If the camera in hand is itself found as a hitchable object, it is skipped so it can
        // never become its own vehicle.
        if (held.Grab != null && target.PhysGrabObject == held.Grab)
        {
            return false;
        }

        vehicle = target;
        // The end is picked from the actual hit point, at the distance the search reported.
        end = CartCamVehicleMounts.EndAt(target, ray.GetPoint(distance));

        return true;
    }

    /// <summary>
    /// Mounting on a vehicle: same ghost / [E] flow as the environment spots, but the
    /// pose is measured against the vehicle's own spot slot. An occupied slot shows a
    /// red ghost with "the spot already has a camera" instead of offering the E.
    /// </summary>
    private static bool HeldCameraOnVehicle(CartCamDevice camera, HitchableObject vehicle, HitchEnd end,
        string eKey, string powerHint, bool pressed)
    {
        bool ok = CartCamVehicleMounts.TryGetSlot(vehicle, end, out CartCamVehicleSlot slot, out string reason);
        string where = InteractionPrompt.DisplayName(vehicle) + " " +
                       (end == HitchEnd.Front ? "FRONT" : "REAR");

        // A slot that exists but already has a camera on that end is refused with its own reason,
        // even though TryGetSlot succeeded.
        if (ok && CartCamVehicleMounts.Occupant(vehicle, end, null) != null)
        {
            ok = false;
            reason = $"the {where} spot already has a camera";
        }

        // The ghost appears whenever the slot has something to follow, also when refused, so the
        // player sees which spot is meant.
        if (slot.Follow != null)
        {
            var pose = new CartCamMountPose
            {
                Position = slot.WorldPosition,
                Rotation = slot.WorldRotation, BodyRotation = slot.WorldBody, Normal = slot.WorldNormal,
                Kind = slot.Label,
            };

            ShowPreview(in pose, invalid: !ok);
        }
        else
        {
            HidePreview();
        }

        if (ok)
        {
            InteractionPrompt.ShowText($"[{eKey}] Mount CartCam: {where} dashcam (switches on)   ·   {powerHint}",
                InteractionPrompt.Style.Hint);

            if (pressed)
            {
                // The 0.4 s cooldown blocks every E action in that window, including acting on the
                // camera that was just mounted.
                _actionCooldownUntil = Time.unscaledTime + 0.4f;
                HidePreview();

                // A client only sends the request. The host applies the mount itself.
                if (CartCamNetwork.IsClient)
                {
                    CartCamNetwork.RequestMountVehicle(camera, vehicle, end);
                }
                else
                {
                    camera.MountOnVehicle(vehicle, end, in slot);
                }

                // The notice appears at once, also on a client, before the host has answered.
                InteractionPrompt.Notify($"CartCam mounted: {where} dashcam, switched on", 2f);
            }

            return true;
        }

        InteractionPrompt.ShowText($"{powerHint}   ·   {where}: {reason}", InteractionPrompt.Style.Problem);

        if (pressed)
        {
            CartCamNetwork.Diag($"E pressed: {where} dashcam not allowed ({reason})");
        }

        return true;
    }

    private static void Mount(CartCamDevice camera, in CartCamMountPose pose)
    {
        _actionCooldownUntil = Time.unscaledTime + 0.4f;
        HidePreview();

        if (CartCamNetwork.IsClient)
        {
            CartCamNetwork.RequestMount(camera, in pose);
        }
        else
        {
            camera.Mount(in pose);
        }

        InteractionPrompt.Notify($"CartCam mounted {pose.Kind} and switched on", 2f);
    }

    /// <summary>The BodyCam the local player wears right now, if any.</summary>
    internal static CartCamDevice? MyBodyCam()
    {
        foreach (var camera in CartCamDevice.All)
        {
            if (camera != null && camera.Worn && camera.Wearer != null && camera.Wearer.isLocal)
            {
                return camera;
            }
        }

        return null;
    }

    /// <summary>True once right after the local player asked to take THIS camera off.</summary>
    internal static bool WantsBack(CartCamDevice camera)
    {
        // Counts only within the window set when the request was sent (3 s later). It is consumed
        // on the first match.
        bool wants = ReferenceEquals(_wantBack, camera) && Time.unscaledTime <= _wantBackUntil;

        if (wants)
        {
            _wantBack = null; // one answer per request
        }

        return wants;
    }

    private static string PowerKeyName() => PluginConfig.CamPowerKey.Value.ToString();

    /// <summary>Power switch key: while holding a loose CartCamDevice, or wearing one.
    /// Games often take the same key for themselves: when a game binding lists the key,
    /// the toggle stays silent and a warning is logged once per session.</summary>
    internal static void TickPower()
    {
        KeyCode key = PluginConfig.CamPowerKey.Value;

        // Fires on the key-down frame only, at most once per 0.3 s.
        if (key == KeyCode.None || !Input.GetKeyDown(key) || Time.unscaledTime < _powerCooldownUntil)
        {
            return;
        }

        if (!HoldAllowed(out PlayerAvatar? me) || me == null)
        {
            return;
        }

        // A key the game also binds is ignored here, and a warning is logged once per session.
        if (GameUsesKey(key))
        {
            return;
        }

        CartCamDevice? camera = HeldCamera();
        // A held, unmounted camera takes precedence over the worn one. Holding a mounted camera
        // falls back to the worn BodyCam.
        CartCamDevice? target = camera != null && !camera.Mounted ? camera : MyBodyCam();

        if (target == null)
        {
            return;
        }

        _powerCooldownUntil = Time.unscaledTime + 0.3f;

        bool on = !target.Powered;

        if (CartCamNetwork.IsClient)
        {
            CartCamNetwork.RequestPower(target, on);
        }
        else
        {
            target.SetPower(on, target.Worn ? $"{PowerKeyName()} on the worn BodyCam" : $"{PowerKeyName()} while holding it");
        }

        InteractionPrompt.Notify($"{(target.Worn ? "BodyCam" : "CartCam")} {(on ? "ON" : "OFF")}", 1.2f);
    }

    /// <summary>True when any game key binding uses <paramref name="key"/>
    /// (the game's InputManager.inputActions holds every registered action). Refreshed
    /// every 2 s only - the scan is a few hundred short string comparisons, not per frame.</summary>
    private static bool GameUsesKey(KeyCode key)
    {
        if (Time.unscaledTime - _bindingCheckedAt > 2f)
        {
            _bindingCheckedAt = Time.unscaledTime;
            // Reset before each scan, so a binding that no longer lists the key clears the flag on
            // the next refresh.
            _powerKeyTaken = false;

            // Built as the keyboard control path in lowercase, e.g. KeyCode.F gives
            // "<Keyboard>/f".
            string path = "<Keyboard>/" + key.ToString().ToLowerInvariant();

            try
            {
                if (InputManager.instance != null && InputManager.instance.inputActions != null)
                {
                    foreach (var entry in InputManager.instance.inputActions)
                    {
                        if (entry.Value == null)
                        {
                            continue;
                        }

                        foreach (var binding in entry.Value.bindings)
                        {
                            if (!string.Equals(binding.effectivePath, path, System.StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            _powerKeyTaken = true;

                            // Logged once per session, even if the key or the binding changes
                            // later.
                            if (!_loggedTaken)
                            {
                                _loggedTaken = true;
                                UniversalCartHitch.Logger.LogWarning($"CartCam: the game's '{entry.Key}' control is bound to {key}, so {key} does not switch cameras on/off. Choose another key in [CartCam] CamPowerKey.");
                            }
                        }
                    }
                }
            }
            catch
            {
                // game version differences must never break the tick
            }
        }

        return _powerKeyTaken;
    }

    /// <summary>Timed hold of the BodyCam key: TAKE OFF a WORN camera, PUT ON a HELD one.
    /// Release, scrolling, another key or leaving an allowed state cancels.</summary>
    internal static void TickBodyCam()
    {
        KeyCode key = PluginConfig.BodyCamKey.Value;

        // Releasing the key (or having no key) always starts over, including clearing _holdDone.
        if (key == KeyCode.None || !Input.GetKey(key))
        {
            ResetHold();
            return;
        }

        // Set after a fire or a cancel. Nothing happens again until the key is released.
        if (_holdDone)
        {
            return; // key still down after a fire: wait for a release
        }

        bool down = Input.GetKeyDown(key);

        // A hold can only start on the press frame itself. A key already down when the state
        // cleared never charges.
        if (_holdAction == HoldAction.None)
        {
            if (!down)
            {
                return; // started already held (or never pressed here): not a hold
            }

            if (!HoldAllowed(out PlayerAvatar? me) || me == null)
            {
                CancelHold(null); // not allowed now (shop/menu/typing/dead)
                return;
            }

            CartCamDevice? worn = MyBodyCam();
            CartCamDevice? held = HeldCamera();

            // Wearing a BodyCam always means taking it off, even if a loose camera is in hand at
            // the same time.
            if (worn != null)
            {
                _holdAction = HoldAction.Unwear;
                _holdTarget = worn;
            }
            else if (held != null && !held.Mounted)
            {
                _holdAction = HoldAction.Wear;
                _holdTarget = held;
            }
            else
            {
                CancelHold(null); // hands empty: stay silent, the hold key is not ours
                return;
            }

            _holdStart = Time.unscaledTime;
        }

        string? cancelWhy = null;

        if (Mathf.Abs(Input.mouseScrollDelta.y) > 0.01f)
        {
            cancelWhy = "scrolled";
        }
        else if (!down && OtherKeyPressed(key))
        {
            cancelWhy = "another key was pressed";
        }
        else if (!HoldAllowed(out var _))
        {
            cancelWhy = "not possible right now";
        }
        else if (_holdTarget == null)
        {
            cancelWhy = "the camera is gone";
        }
        else if (_holdAction == HoldAction.Wear && (HeldCamera() != _holdTarget || _holdTarget.Mounted))
        {
            cancelWhy = "you are no longer holding it";
        }
        else if (_holdAction == HoldAction.Unwear && (!_holdTarget.Worn || _holdTarget.Wearer == null || !_holdTarget.Wearer.isLocal))
        {
            cancelWhy = "it is no longer worn";
        }

        if (cancelWhy != null)
        {
            CancelHold(cancelWhy);
            return;
        }

        // Progress as a fraction of HoldSeconds, e.g. 0.5 s held gives 0.5. The ring only shows
        // from 0.15, so a short tap never flashes it.
        float progress = (Time.unscaledTime - _holdStart) / HoldSeconds;

        if (progress < 1f)
        {
            if (progress >= 0.15f)
            {
                HoldProgressRing.Show(BodyCamRingOwner, progress,
                    _holdAction == HoldAction.Wear ? "ATTACHING" : "DETACHING");
            }

            return;
        }

        // Marked done before acting, so the rest of this hold is ignored until release.
        _holdDone = true;

        CartCamDevice camera = _holdTarget!;
        PlayerAvatar? player = PlayerAvatar.instance; // non-null: HoldAllowed passed above
        _actionCooldownUntil = Time.unscaledTime + 0.4f;

        if (_holdAction == HoldAction.Unwear)
        {
            if (CartCamNetwork.IsClient)
            {
                // Only a client records the request: the host's answer then needs WantsBack within
                // 3 s.
                _wantBack = camera;
                _wantBackUntil = Time.unscaledTime + 3f;
                CartCamNetwork.RequestUnwear(camera);
            }
            else
            {
                camera.Unwear("taken off by the player", true);
            }

            InteractionPrompt.Notify("BodyCam taken off", 1.4f);
        }
        else
        {
            HidePreview();

            if (CartCamNetwork.IsClient)
            {
                CartCamNetwork.RequestWear(camera);
            }
            else
            {
                camera.Wear(player!);
            }

            InteractionPrompt.Notify("BodyCam on (switched on)", 1.6f);
        }
    }

    /// <summary>False in the states where the camera keys must not act: kit not registered,
    /// no local player or a dead/disabled one, shops, arena, menu levels, while typing,
    /// and while a game menu is open.</summary>
    private static bool HoldAllowed(out PlayerAvatar? me)
    {
        me = PlayerAvatar.instance;

        if (!CartCamItemRegistration.Registered || me == null || me.isDisabled || me.deadSet)
        {
            return false;
        }

        if (SemiFunc.RunIsShop() || SemiFunc.RunIsArena() || SemiFunc.MenuLevel()
            || !SemiFunc.NoTextInputsActive())
        {
            return false;
        }

        return !GameMenuOpen();
    }

    /// <summary>The CartCamDevice in hand, else null.</summary>
    private static CartCamDevice? HeldCamera()
    {
        PhysGrabObject? grabbed = HeldObject();

        return grabbed != null ? grabbed!.GetComponent<CartCamDevice>() : null;
    }

    /// <summary>End a hold: log why and zero the state.</summary>
    private static void CancelHold(string? why)
    {
        // A null reason cancels silently. A reason is only logged when a hold had actually
        // started.
        if (why != null && _holdStart >= 0f)
        {
            UniversalCartHitch.Logger.LogDebug($"CartCam: BodyCam hold cancelled ({why}).");
        }

        _holdDone = true; // the key is in abort state until released
        _holdAction = HoldAction.None;
        _holdTarget = null;
        _holdStart = -1f;
    }

    /// <summary>The key was released: the NEXT press starts fresh.</summary>
    private static void ResetHold()
    {
        _holdDone = false;
        _holdAction = HoldAction.None;
        _holdTarget = null;
        _holdStart = -1f;
    }

    /// <summary>Any other key pressed this frame - the hold key is excluded so an
    /// auto-repeated press cannot cancel its own hold. Movement keys are ignored too.</summary>
    private static bool OtherKeyPressed(KeyCode holdKey)
    {
        if (!Input.anyKeyDown)
        {
            return false; // cheap per-frame gate; enumerate only on a real key-down frame
        }

        foreach (KeyCode key in AllKeys)
        {
            if (key != KeyCode.None && key != holdKey && Input.GetKeyDown(key)
                && System.Array.IndexOf(MovementKeys, key) < 0)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>True while the game's own menu is open — its UI consumes clicks and key
    /// presses, so neither our prompt nor the viewer may own them at the same time.</summary>
    internal static bool GameMenuOpen() => MenuManager.instance != null && MenuManager.instance.currentMenuPage != null;

    // ------------------------------------------------------------------ van monitor

    /// <summary>
    /// Crosshair on the van's security monitor screen (within 3 m, from the front, with
    /// nothing but players in between): [E] opens the full-screen security view.
    /// </summary>
    private static bool AimAtVanMonitor()
    {
        CartCamVanMonitor? monitor = CartCamVanMonitor.Instance;
        Camera view = Camera.main;

        if (monitor == null || view == null)
        {
            return false;
        }

        Transform screen = monitor.transform;
        // The screen face sits 0.0375 local units in front of the transform's origin, on the side
        // its -forward points to.
        Vector3 face = screen.TransformPoint(new Vector3(0f, 0f, -0.0375f));
        Plane plane = new Plane(-screen.forward, face);
        Ray ray = new Ray(view.transform.position, view.transform.forward);

        // Rejects a miss, anything beyond 3 m, and a view from behind: the ray must travel along
        // the screen's forward.
        if (!plane.Raycast(ray, out float distance) || distance > 3f || Vector3.Dot(ray.direction, screen.forward) <= 0f)
        {
            return false;
        }

        Vector3 local = screen.InverseTransformPoint(ray.GetPoint(distance));

        // The screen rectangle is 0.46 by 0.38 in local units, so the transform's scale stretches
        // it.
        if (Mathf.Abs(local.x) > 0.23f || Mathf.Abs(local.y) > 0.19f)
        {
            return false;
        }

        // The check stops 3 cm short of the screen plane, so the monitor's own collider cannot
        // block it. Players in between are looked through.
        if (Physics.Raycast(ray, out RaycastHit hit, distance - 0.03f, -1, QueryTriggerInteraction.Ignore)
            && hit.collider.GetComponentInParent<PlayerAvatar>() == null)
        {
            return false;
        }

        string eKey = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");

        InteractionPrompt.ShowText($"[{eKey}] Inspect security monitor", InteractionPrompt.Style.Hint);

        if (SemiFunc.InputDown(InputKey.Interact) && Time.unscaledTime >= _actionCooldownUntil)
        {
            _actionCooldownUntil = Time.unscaledTime + 0.3f;
            CartCamVanView.Open();
        }

        return true;
    }

    // ------------------------------------------------------------------ take down

    /// <summary>Crosshair on a mounted camera within reach: [E] takes it down. Worn BodyCams,
    /// triggers and players are looked through; any other solid collider stops the search.</summary>
    private static bool AimAtMounted()
    {
        Camera view = Camera.main;

        if (view == null)
        {
            return false;
        }

        CartCamDevice? target = null;
        RaycastHit[] hits = Physics.RaycastAll(view.transform.position, view.transform.forward, RemoveReach, -1,
            QueryTriggerInteraction.Collide);
        // RaycastAll gives no order. The walk below relies on nearest-first.
        System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

        foreach (RaycastHit hit in hits)
        {
            CartCamDevice? camera = hit.collider.GetComponentInParent<CartCamDevice>();

            // A worn BodyCam is looked through, never offered for take-down.
            if (camera != null && camera.Worn)
            {
                continue;
            }

            if (camera != null && camera.Mounted)
            {
                target = camera;
                break;
            }

            // The first solid, non-player collider ends the search, so a camera behind a wall
            // cannot be taken down.
            if (!hit.collider.isTrigger && hit.collider.GetComponentInParent<PlayerAvatar>() == null)
            {
                break;
            }
        }

        if (target == null)
        {
            return false;
        }

        string eKey = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        InteractionPrompt.ShowText($"[{eKey}] Take down CartCam", InteractionPrompt.Style.Hint);

        if (SemiFunc.InputDown(InputKey.Interact) && Time.unscaledTime >= _actionCooldownUntil)
        {
            _actionCooldownUntil = Time.unscaledTime + 0.4f;

            if (CartCamNetwork.IsClient)
            {
                CartCamNetwork.RequestUnmount(target);
            }
            else
            {
                target.Unmount("taken down by the player");
            }

            // Reports the power state as it was before removal. Taking down does not switch it.
            InteractionPrompt.Notify($"CartCam taken down (still {(target.Powered ? "on" : "off")})", 1.6f);
        }

        return true;
    }

    // ------------------------------------------------------------------ tablet viewer

    private static bool HeldTablet(CartCamTablet tablet)
    {
        string eKey = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        // Open only counts for this tablet. Holding a different tablet while another one owns the
        // viewer offers "Open".
        bool open = _owns && _viewTablet == tablet;

        InteractionPrompt.ShowText(open
                ? $"[{eKey}] Close camera feed   ·   [Scroll] Switch camera"
                : $"[{eKey}] Open camera feed",
            InteractionPrompt.Style.Hint);

        if (open)
        {
            HandleScroll();
        }

        if (SemiFunc.InputDown(InputKey.Interact) && Time.unscaledTime >= _actionCooldownUntil)
        {
            _actionCooldownUntil = Time.unscaledTime + 0.25f;

            if (open)
            {
                CloseViewer("closed with E");
            }
            else
            {
                OpenViewer(tablet);
            }
        }

        return true;
    }

    /// <summary>The viewer stays open with empty hands (the tablet in the inventory).</summary>
    private static bool HandsFreeViewer()
    {
        string eKey = SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>");
        InteractionPrompt.ShowText($"[{eKey}] Close camera feed   ·   [Scroll] Switch camera", InteractionPrompt.Style.Hint);
        HandleScroll();

        if (SemiFunc.InputDown(InputKey.Interact) && Time.unscaledTime >= _actionCooldownUntil)
        {
            _actionCooldownUntil = Time.unscaledTime + 0.25f;
            CloseViewer("closed with E");
        }

        return true;
    }

    private static void HandleScroll()
    {
        ConsumesScroll = true;

        float scroll = Input.mouseScrollDelta.y;

        if (Mathf.Abs(scroll) < 0.01f || Time.unscaledTime < _scrollCooldownUntil)
        {
            return;
        }

        _scrollCooldownUntil = Time.unscaledTime + 0.15f;

        // Scrolling down steps forward (+1), scrolling up steps back. The 0.15 s cooldown limits a
        // fast spin to about 6 switches a second.
        CartCamDevice? next = CartCamFeeds.Step(_selected, scroll < 0f ? 1 : -1);

        // No camera, or the same one, keeps the current selection without a flash.
        if (next == null || next == _selected)
        {
            return;
        }

        _selected = next;
        // Zero forces a render on the next viewer tick instead of waiting out the interval.
        _nextRender = 0f;
        CartCamViewer.FlashSwitch();
        UniversalCartHitch.Logger.LogInfo($"CartCam: viewer switched to {next.Describe()}.");
    }

    private static void OpenViewer(CartCamTablet tablet)
    {
        if (GameMenuOpen())
        {
            return;
        }

        // Only one viewer may own the screen: the van view and the other viewer are closed first.
        CartCamVanView.Close("a tablet was opened");
        CartCamPrototype.ReleaseViewer();

        // A viewer already open on another tablet leaves that tablet's screen dark.
        if (_viewTablet != null && _viewTablet != tablet)
        {
            _viewTablet.ShowPicture(null);
        }

        _viewTablet = tablet;
        _owns = true;
        // May be null; the viewer then shows NO SIGNAL.
        _selected = CartCamFeeds.DefaultFor(tablet);
        _nextRender = 0f;
        _fpsFrom = Time.unscaledTime;
        _fpsFrames = 0;
        _fps = 0f;

        CartCamViewer.Open();
        UniversalCartHitch.Logger.LogInfo($"CartCam: tablet viewer OPENED ({CartCamFeeds.Watchable().Count} camera(s) on; showing {(_selected != null ? _selected.Describe() : "NO SIGNAL")}).");
    }

    internal static void CloseViewer(string why)
    {
        // Safe to call repeatedly; only the first call after an open does anything.
        if (!_owns)
        {
            return;
        }

        _owns = false;
        ConsumesScroll = false;

        if (_viewTablet != null)
        {
            _viewTablet.ShowPicture(null);
        }

        _viewTablet = null;
        _selected = null;
        CartCamViewer.Hide();
        // Null stops the audio monitor together with the picture.
        CartCamAudioMonitor.Tick(null);
        UniversalCartHitch.Logger.LogInfo($"CartCam: tablet viewer CLOSED ({why}).");
    }

    /// <summary>True while the tablet is in hand or in one of the local inventory spots.</summary>
    private static bool StillYours(CartCamTablet tablet)
    {
        PhysGrabObject? grabbed = HeldObject();

        if (grabbed != null && grabbed.GetComponent<CartCamTablet>() == tablet)
        {
            return true;
        }

        // Without an ItemEquippable, the tablet only counts while in hand.
        ItemEquippable equippable = tablet.GetComponent<ItemEquippable>();

        if (equippable == null || Inventory.instance == null)
        {
            return false;
        }

        foreach (InventorySpot spot in Inventory.instance.GetAllSpots())
        {
            if (spot != null && spot.CurrentItem == equippable)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Per-frame viewer upkeep: closes it when it can no longer be used, moves on
    /// from a camera that stopped, and renders the selected feed at the configured rate.</summary>
    internal static void TickViewer()
    {
        if (!_owns)
        {
            return;
        }

        // Close checks run before any rendering, so a frame is never rendered for a viewer that is
        // about to close.
        if (GameMenuOpen())
        {
            CloseViewer("a game menu was opened");
            return;
        }

        if (_viewTablet == null)
        {
            CloseViewer("the tablet is gone (level change or removed)");
            return;
        }

        // A missing player does not close the viewer. Only a dead or disabled one does.
        if (PlayerAvatar.instance != null && (PlayerAvatar.instance.deadSet || PlayerAvatar.instance.isDisabled))
        {
            CloseViewer("you died");
            return;
        }

        if (!StillYours(_viewTablet))
        {
            CloseViewer("the tablet is no longer in your hands or inventory");
            return;
        }

        // When the selected camera stopped, the viewer steps forward once. If nothing else is live
        // it keeps the old one and shows the searching state.
        if (_selected == null || !_selected.Live)
        {
            CartCamDevice? next = CartCamFeeds.Step(_selected, 1);

            if (next != _selected)
            {
                if (next != null)
                {
                    UniversalCartHitch.Logger.LogInfo($"CartCam: viewer moved on to {next.Describe()} (the previous camera stopped).");
                }

                _selected = next;
                _nextRender = 0f;
            }
        }

        CartCamDevice? live = _selected != null && _selected.Live ? _selected : null;
        // Sound follows the live lens only. Null silences it.
        CartCamAudioMonitor.Tick(live != null ? live.Lens : null);

        CartCamViewer.Info info;

        if (live == null)
        {
            info = Info(null);
            CartCamViewer.Present(in info);
            _viewTablet.ShowPicture(null);
            return;
        }

        // The configured rate is clamped to 1..60, e.g. 15 gives one render every 0.067 s, and 0
        // or below gives 1 s.
        float interval = 1f / Mathf.Clamp(PluginConfig.CamViewerFps.Value, 1f, 60f);

        if (Time.unscaledTime >= _nextRender)
        {
            _nextRender = Time.unscaledTime + interval;

            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            bool rendered = live.RenderFrame();
            // Measured whether or not the render succeeded. It only ever grows here.
            SlowestRenderMs = Mathf.Max(SlowestRenderMs, (float)watch.Elapsed.TotalMilliseconds);

            if (rendered)
            {
                _fpsFrames++;

                // Averaged over windows of at least 1 s, e.g. 12 frames in 1.05 s gives about
                // 11.4.
                if (Time.unscaledTime - _fpsFrom >= 1f)
                {
                    _fps = _fpsFrames / (Time.unscaledTime - _fpsFrom);
                    _fpsFrom = Time.unscaledTime;
                    _fpsFrames = 0;
                }
            }
        }

        // Set every frame, so the tablet keeps the last rendered frame between renders.
        _viewTablet.ShowPicture(live.Texture);
        info = Info(live);
        CartCamViewer.Present(in info);
    }

    private static CartCamViewer.Info Info(CartCamDevice? camera)
    {
        var info = new CartCamViewer.Info { Watchable = CartCamFeeds.Watchable().Count };

        if (camera == null)
        {
            info.Reason = info.Watchable == 0 ? "NO CAMERAS ARE ON" : "SEARCHING";
            return info;
        }

        info.Texture = camera.Texture;
        info.Number = CartCamPairing.CameraNumber(camera);
        // 1-based. A camera missing from the list gives 0.
        info.Index = CartCamFeeds.Watchable().IndexOf(camera) + 1;
        info.YourKit = _viewTablet != null && CartCamPairing.LinkedCamera(_viewTablet, out int _) == camera;
        info.Where = CartCamFeeds.KindLabel(camera);
        info.Fps = _fps;
        // -1 marks "not listening", as opposed to zero sounds heard.
        info.Sounds = CartCamAudioMonitor.Listening ? CartCamAudioMonitor.HeardCount : -1;
        info.RecordingSeconds = Time.unscaledTime - camera.PoweredSince;

        return info;
    }

    // ------------------------------------------------------------------ preview helpers

    private static void ShowPreview(in CartCamMountPose pose, bool invalid)
    {
        if (_preview == null)
        {
            // Built once with the current state. Later changes go through SetPreviewInvalid. A
            // failed build is retried on the next call.
            _preview = CartCamModels.BuildCameraPreview(invalid, out _previewBody);
            _previewInvalid = invalid;

            if (_preview == null)
            {
                return;
            }
        }

        // Materials are only touched when the state actually changes.
        if (_previewInvalid != invalid)
        {
            CartCamModels.SetPreviewInvalid(_preview, invalid);
            _previewInvalid = invalid;
        }

        _preview.SetActive(true);
        _preview.transform.SetPositionAndRotation(pose.Position, pose.Rotation);

        if (_previewBody != null)
        {
            // The body turns separately from the mount rotation.
            _previewBody.rotation = pose.BodyRotation;
        }
    }

    private static void HidePreview()
    {
        if (_preview != null)
        {
            _preview.SetActive(false);
        }
    }

    private static PhysGrabObject? HeldObject()
    {
        PhysGrabber grabber = PhysGrabber.instance;

        if (grabber == null || !grabber.grabbed)
        {
            return null;
        }

        PhysGrabObject grabbed = grabber.grabbedPhysGrabObject;

        // A destroyed Unity object compares equal to null but is still a reference. This hands
        // back a real null so callers can test it plainly.
        return grabbed != null ? grabbed : null;
    }

    // ------------------------------------------------------------------ diagnostics

    internal static void Report(StringBuilder report)
    {
        report.AppendLine(string.Format(
            "--- CartCam Kit: owned {0} camera(s) / {1} tablet(s) | in level {2} / {3} | on {4} | viewer {5} | van screen {6} ---",
            CartCamItemRegistration.Owned("Item CartCam"),
            CartCamItemRegistration.Owned("Item CartCam Tablet"),
            CartCamDevice.All.Count,
            CartCamTablet.All.Count,
            CartCamFeeds.Watchable().Count,
            ViewerOpen ? "open on " + (_selected != null ? _selected.Describe() : "NO SIGNAL") : "closed",
            CartCamFeeds.VanCamera != null ? CartCamFeeds.VanCamera.Describe() : "none"));

        report.AppendLine("    " + (CartCamVanMonitor.Instance != null
            ? CartCamVanMonitor.Instance.Status()
            : "no van monitor in this level"));

        report.AppendLine("    camera tags: " + string.Join(", ", CartCamPairing.Keys("Item CartCam"))
                          + " | tablet tags: " + string.Join(", ", CartCamPairing.Keys("Item CartCam Tablet")));

        foreach (var camera in CartCamDevice.All)
        {
            // The list can hold destroyed entries, which are skipped.
            if (camera == null)
            {
                continue;
            }

            string where = camera.Mounted
                ? (camera.Vehicle != null
                    ? "dashcam " + camera.MountedOn + " on '" + camera.Vehicle.ObjectName + "'"
                    : "mounted " + camera.MountedOn)
                : (camera.InInventory ? "in an inventory" : "loose/held");

            report.AppendLine(string.Format("    camera {0} (view {1}): power {2} | {3}{4} | live {5} | at {6}",
                camera.Describe(),
                camera.ViewId,
                camera.Powered ? "ON" : "off",
                where,
                camera.Worn ? " | BodyCam anchor: " + camera.AnchorMode : "",
                camera.Live,
                camera.transform.position));
        }

        foreach (var tablet in CartCamTablet.All)
        {
            if (tablet == null)
            {
                continue;
            }

            CartCamDevice? linked = CartCamPairing.LinkedCamera(tablet, out int number);

            report.AppendLine(string.Format("    tablet '{0}': own kit {1} -> {2} (may view any camera that is on)",
                tablet.InstanceName,
                number,
                linked != null ? linked.Describe() : "no camera in this level"));
        }
    }
}

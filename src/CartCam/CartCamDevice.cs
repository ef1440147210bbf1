using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using REPOLib.Modules;
using UniversalCartHitch;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.CartCam
{
    /// <summary>
    /// The in-world camera: body, lens point and power light, optionally riding on a hook,
    /// a vehicle or a player's chest.
    ///
    /// Every camera in the level is registered in <see cref="All"/>.
    /// </summary>
    public sealed class CartCamDevice : MonoBehaviour
    {
        /// <summary>Every camera alive in this level, numbered or not.</summary>
        internal static readonly List<CartCamDevice> All = new List<CartCamDevice>();

        internal CameraParts Parts;

        private PhysGrabObject _grab;
        private ItemAttributes _attributes;
        private ItemEquippable _equippable;
        private BoxCollider _mountedHitBox;
        private Vector3 _mountPosition;
        private Quaternion _mountRotation;
        private Quaternion _bodyWorldRotation;
        private bool _bodyInverted;
        private float _mountedAt;
        private CartCamRig _rig;
        private float _lastWatched;

        // Dashcam state: what this camera is riding, and where along it.
        private CartCamVehicleSlot _slot;
        private readonly List<Collider> _madeTrigger = new List<Collider>();
        private float _nextVehicleCheck;

        // ---- BodyCam (worn on a body) state ------------------------------------------------
        internal const string WornKind = "as a BodyCam";

        private static bool _loggedChest;

        // The glue: which body the camera is stuck to while worn, and how, so a ragdoll can
        // carry it along instead of leaving it at the death pose.
        private Transform _glue;
        private bool _glueValid;
        private bool _glueTumbling;
        private Vector3 _glueLocalPosition;
        private Vector3 _glueLocalNormal;
        private Quaternion _glueLocalRotation;
          // camera rotation relative to the torso, captured at fit time
        private Quaternion _glueLocalBody;  // device body rotation relative to the torso
        // The tape pads built around the worn camera. Removed on detach.
        private GameObject _tape;

        private CartCamBodyFit _fit;

        // The boxed kit shown instead of the loose model while on sale in the shop.
        private GameObject _package;

        // ---- Inventory icon pose (the game's own SemiIconMaker) ---------------
        // IconSpawnItem calls BeginIconPose on a held camera before the maker photographs
        // it, and EndIconPose after. The pose swaps the package for the real model, turns
        // the body so the lens faces the icon camera, and puts it all back afterwards.
        // Mounted or worn cameras keep their own pose.
        private bool _iconPose;
        private bool _iconPackageWasActive;
        private bool _iconModelWasActive;
        private Quaternion _iconBodyWas;
        private GameObject _iconModel;
        private Vector3 _iconModelShift;

        internal bool Powered { get; private set; }

        internal float PoweredSince { get; private set; }

        internal int ViewId =>
            _grab != null && _grab.photonView != null ? _grab.photonView.ViewID : 0;

        internal Quaternion BodyRotation => _bodyWorldRotation;

        internal bool BodyInverted => _bodyInverted;

        internal bool Mounted { get; private set; }

        /// <summary>What this mount is called in logs ("" while not mounted).</summary>
        internal string MountedOn { get; private set; } = "";

        /// <summary>
        /// What this dashcam is bolted to. Null while on a hook, worn, or not mounted.
        /// </summary>
        internal HitchableObject Vehicle { get; private set; }

        /// <summary>End of the vehicle this dashcam is mounted on; meaningless when Vehicle is null.</summary>
        internal HitchEnd VehicleEnd { get; private set; }

        /// <summary>
        /// Outward normal of whatever this camera is mounted on: the hook's normal, the
        /// dashcam slot's face normal, or the wearer's chest direction.
        /// <see cref="Vector3.zero"/> after being taken off a body.
        /// </summary>
        internal Vector3 MountNormal { get; private set; }

        /// <summary>
        /// The player wearing this camera as a BodyCam, or null when it is not worn.
        /// </summary>
        internal PlayerAvatar Wearer { get; private set; }

        /// <summary>Network counterpart of <see cref="Wearer"/>: the wearer's OwnerActorNr (-1 if unknown), 0 while unworn.</summary>
        internal int WearerActor { get; private set; }

        /// <summary>True while this camera is worn on a player's body as a BodyCam.</summary>
        internal bool Worn => Mounted && WearerActor != 0;

        internal PhysGrabObject Grab => _grab;

        internal string InstanceName => _attributes != null && !string.IsNullOrEmpty(_attributes.instanceName)
            ? _attributes.instanceName
            : null;

        /// <summary>In a player inventory: equippable and not idle.</summary>
        internal bool InInventory => _equippable != null && _equippable.currentState != ItemState.Idle;

        /// <summary>
        /// True while this camera should render at all.
        /// </summary>
        internal bool Live => Powered && !InInventory && isActiveAndEnabled && (_grab == null || !_grab.dead);

        /// <summary>The camera's own lens point, for placing an off-axis capture camera.</summary>
        internal Transform Lens => Parts?.LensPoint;

        /// <summary>The live RenderTexture, or null when nothing is being shown.</summary>
        internal RenderTexture Texture => _rig != null ? _rig.Texture : null;

        /// <summary>Cost of this camera's most recent frame on the calling thread, in milliseconds.</summary>
        internal float LastRenderMs => _rig != null ? _rig.LastRenderMs : 0f;

        private void Awake()
        {
            _grab = GetComponent<PhysGrabObject>();
            _attributes = GetComponent<ItemAttributes>();
            _equippable = GetComponent<ItemEquippable>();
            // Parts must exist before ApplyLight, which needs the LED renderer.
            FindParts();
            // Registration happens in Awake, so the camera is counted before Start runs.
            All.Add(this);
            ApplyLight();
        }

        private void Start()
        {
            SetUpShopLook();

            Vector3 p = transform.position;
            string where = SemiFunc.RunIsShop() ? "on sale in the shop" : "as an owned item";
            UniversalCartHitch.Logger.LogInfo(
                $"CartCam: camera APPEARED {where} at ({p.x:F1}, {p.y:F1}, {p.z:F1}).");
        }

        /// <summary>
        /// Makes the item READ as a camera kit in the shop (see <see cref="CartCamPackage"/>).
        /// Runs once; if the package or a renderer is unavailable the item is left bare.
        /// </summary>
        private void SetUpShopLook()
        {
            // This runs at most once, because _package is set afterwards. Outside the shop it does
            // nothing.
            if (_package != null || !SemiFunc.RunIsShop())
            {
                return;
            }
            Transform model = FindChild(transform, "CartCam Camera Model");
            if (model == null)
            {
                return;
            }
            // The package reuses the shader of the model's first material.
            Shader shader = null;
            // Inactive renderers are searched too. The first material found supplies the shader.
            foreach (MeshRenderer r in model.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (r.sharedMaterial != null)
                {
                    shader = r.sharedMaterial.shader;
                    break;
                }
            }
            if (shader == null)
            {
                return;
            }
            _package = CartCamPackage.Build(transform, shader);
            if (_package == null)
            {
                return;
            }
            // The model is hidden only after the package exists, so any failure above leaves the
            // bare model showing.
            model.gameObject.SetActive(false);

            // The package is scaled about its sit height, so its base stays where it was.
            float s = PluginConfig.KitPackageScale.Value;
            // The package is scaled about local y = sit, so that plane stays where it was. For
            // example, with s = 1.5 the offset is -0.073 × (1 - 1.5) = 0.0365. A point at y =
            // -0.073 then lands at -0.1095 + 0.0365 = -0.073, unchanged.
            float sit = CartCamPackage.Bottom;
            _package.transform.localScale = Vector3.one * s;
            _package.transform.localPosition = new Vector3(0f, sit * (1f - s), 0f);

            // The item's collider grows with the package.
            Vector3 cc = CartCamPackage.ColliderCenter;
            // The collider centre follows the same rule. x and z scale about the origin, and y
            // scales about sit.
            CartCamItemRegistration.FitCollider(gameObject,
                new Vector3(cc.x * s, sit + (cc.y - sit) * s, cc.z * s),
                CartCamPackage.ColliderSize * s);
        }

        // ----- inventory icon pose -----

        /// <summary>
        /// SemiIconMaker is about to photograph this held camera: from the package back to
        /// the real model, aimed at the icon camera. Held camera only; see the field notes above.
        /// </summary>
        internal void BeginIconPose(SemiIconMaker maker)
        {
            // A mounted camera, or a second Begin without an End, is ignored. The matching
            // EndIconPose then does nothing, because _iconPose stays false.
            if (_iconPose || Mounted)
            {
                return;
            }
            _iconPose = true;
            Transform model = FindChild(transform, "CartCam Camera Model");
            _iconModel = model != null ? model.gameObject : null;
            // The active states are recorded before anything is toggled, so EndIconPose can
            // restore them exactly.
            _iconModelWasActive = _iconModel != null && _iconModel.activeSelf;
            _iconPackageWasActive = _package != null && _package.activeSelf;
            if (_iconModel != null)
            {
                _iconModel.SetActive(true);
            }
            if (_package != null)
            {
                _package.SetActive(false);
            }
            // Turn the body about its own up axis toward the icon camera, plus a fixed
            // offset so the lens barrel is seen from the side.
            if (Parts?.Body != null)
            {
                _iconBodyWas = Parts.Body.localRotation;
                float heading = 0f;
                if (maker != null && maker.iconCamera != null)
                {
                    // The direction is measured in the item's frame, not the body's frame.
                    // Atan2(x, z) is 0 when the icon camera lies straight along local +z. With the
                    // camera at local (1, 0, 1), heading is 45° and the body is set to 80°.
                    Vector3 toCam = transform.InverseTransformDirection(
                        maker.iconCamera.transform.position - Parts.Body.position);
                    heading = Mathf.Atan2(toCam.x, toCam.z) * Mathf.Rad2Deg;
                }
                Parts.Body.localRotation = Quaternion.Euler(0f,
                    heading + 35f, 0f);
            }
            _iconModelShift = Vector3.zero;
            if (_iconModel != null && maker != null && maker.iconCamera != null)
            {
                bool have = false;
                Bounds b = default(Bounds);
                // With no includeInactive flag, only active renderers count. The model was
                // switched on just above.
                foreach (Renderer r in _iconModel.GetComponentsInChildren<Renderer>())
                {
                    if (r == null || !r.enabled)
                    {
                        continue;
                    }
                    if (!have)
                    {
                        b = r.bounds;
                        have = true;
                    }
                    else
                    {
                        b.Encapsulate(r.bounds);
                    }
                }
                if (have)
                {
                    // Slide the whole model so its bounds are centred on the photographer's
                    // optical axis, keeping its depth along the line of sight.
                    Transform cam = maker.iconCamera.transform;
                    Vector3 c = b.center;
                    Vector3 onAxis = cam.position + cam.forward *
                        Vector3.Dot(c - cam.position, cam.forward);
                    _iconModelShift = onAxis - c;
                    // A larger shift is dropped, not clamped. A 25 cm offset leaves the model
                    // unmoved.
                    if (_iconModelShift.magnitude > 0.2f)
                    {
                        _iconModelShift = Vector3.zero;      // never shift more than 20 cm
                    }
                    _iconModel.transform.position += _iconModelShift;
                    UniversalCartHitch.Logger.LogInfo(
                        $"CartCam: icon framing moved the model {_iconModelShift.magnitude * 100f:F1} cm " +
                        "to centre it.");
                }
            }
        }

        /// <summary>SemiIconMaker is done: everything BeginIconPose changed goes back.</summary>
        internal void EndIconPose()
        {
            if (!_iconPose)
            {
                return;
            }
            _iconPose = false;
            if (Parts?.Body != null)
            {
                Parts.Body.localRotation = _iconBodyWas;
            }
            if (_iconModel != null)
            {
                // The same world vector is subtracted that was added in BeginIconPose.
                _iconModel.transform.position -= _iconModelShift;
            }
            _iconModelShift = Vector3.zero;
            if (_iconModel != null)
            {
                _iconModel.SetActive(_iconModelWasActive);
            }
            if (_package != null)
            {
                _package.SetActive(_iconPackageWasActive);
            }
            UniversalCartHitch.Logger.LogInfo(
                "CartCam: inventory icon photographed with the real camera.");
        }

        // ---------------------------------------------------------------------
        // Body discovery
        // ---------------------------------------------------------------------

        private void FindParts()
        {
            // This does nothing while the cached body is still under this transform, so no second
            // hit box is added.
            if (Parts != null && Parts.Body != null && Parts.Body.IsChildOf(transform))
            {
                return;
            }
            Parts = null;
            Transform body = FindChild(transform, "CartCam Body");
            if (body == null)
            {
                return;
            }
            CameraParts p = new CameraParts { Body = body };
            // Without a lens point child, the body itself is the lens.
            p.LensPoint = FindChild(body, "CartCam Lens Point") ?? body;
            Transform led = FindChild(body, "Power Light");
            if (led != null)
            {
                p.Led = led.GetComponent<MeshRenderer>();
            }
            Parts = p;

            // A trigger box around the housing only, switched on while the camera is mounted.
            _mountedHitBox = body.gameObject.AddComponent<BoxCollider>();
            _mountedHitBox.isTrigger = true;
            _mountedHitBox.center = CartCamModels.HousingOffset;
            // The hit box is padded by 2 cm on x and y and 6 cm on z beyond the housing. It stays
            // disabled until MountLocal turns it on.
            _mountedHitBox.size = CartCamModels.HousingSize + new Vector3(0.02f, 0.02f, 0.06f);
            _mountedHitBox.enabled = false;
        }

        private static Transform FindChild(Transform root, string name)
        {
            // The search is depth-first over inactive children too, and the first name match wins.
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == name)
                {
                    return t;
                }
            }
            return null;
        }

        private void OnDestroy()
        {
            All.Remove(this);
            DestroyRig();
        }

        private void OnDisable()
        {
            // A disabled camera gives up its render texture. RenderFrame builds a new rig on
            // demand.
            DestroyRig();
        }

        // ---------------------------------------------------------------------
        // Power
        // ---------------------------------------------------------------------

        internal void SetPower(bool on, string why)
        {
            // Setting the current state again is a no-op: no network mark and no log.
            if (Powered == on)
            {
                return;
            }
            // Remote paths call SetPowerLocal directly, so mirrored state is not marked dirty
            // again.
            SetPowerLocal(on);
            CartCamNetwork.MarkDirty();
            UniversalCartHitch.Logger.LogInfo(
                "CartCam: camera " + Describe() + " switched " + (on ? "ON" : "OFF") + " (" + why + ").");
        }

        private void SetPowerLocal(bool on)
        {
            // PoweredSince changes only on an off-to-on transition.
            if (on && !Powered)
            {
                PoweredSince = Time.unscaledTime;
            }
            Powered = on;
            ApplyLight();
        }

        private void ApplyLight()
        {
            if (Parts?.Led == null)
            {
                return;
            }
            // Guard the assignment so a missing material is simply skipped.
            Material mat = Powered ? CartCamModels.LedOn : CartCamModels.LedOff;
            // With no material, the LED keeps whatever material it had.
            if (mat != null)
            {
                Parts.Led.sharedMaterial = mat;
            }
        }

        // ---------------------------------------------------------------------
        // Mounting
        //
        // OverrideGrabRelease frees the grabs on the item, OverrideKinematic pins it so
        // the next physics step cannot push it about, and while mounted it follows its
        // mount's pose.
        // ---------------------------------------------------------------------

        /// <summary>
        /// Hangs this camera at the given pose, frees any grabs on it, holds it there and
        /// turns it on.
        /// </summary>
        internal void Mount(in CartCamMountPose pose)
        {
            // An already mounted or worn camera must be taken down before it can be mounted again.
            if (_grab == null || Mounted)
            {
                return;
            }
            // -1 is used here when there is no photonView, while ViewId reports 0 in that case.
            int view = _grab.photonView != null ? _grab.photonView.ViewID : -1;
            // A copy is iterated, so changes to playerGrabbing during the releases do not disturb
            // the loop.
            foreach (PhysGrabber g in _grab.playerGrabbing.ToArray())
            {
                if (g != null)
                {
                    g.OverrideGrabRelease(view, 0.5f);
                }
            }
            // The pose is stored before HoldInPlace, which reads it.
            _mountPosition = pose.Position;
            _mountRotation = pose.Rotation;
            MountLocal(pose.BodyRotation, pose.Inverted, pose.Normal, pose.Kind);
            _mountedAt = Time.time;
            HoldInPlace();
            SetPower(true, "mounted");
            // SetPower marks dirty only when power changes, so this covers a camera that was
            // already on.
            CartCamNetwork.MarkDirty();
            UniversalCartHitch.Logger.LogInfo($"CartCam: camera {Describe()} MOUNTED {MountedOn} at {pose.Position}.");
        }

        /// <summary>
        /// Puts this camera on a vehicle's dashcam slot, frees any grabs on it and turns it on.
        /// </summary>
        internal void MountOnVehicle(HitchableObject vehicle, HitchEnd end, in CartCamVehicleSlot slot)
        {
            if (_grab == null || Mounted)
            {
                return;
            }
            int view = _grab.photonView != null ? _grab.photonView.ViewID : -1;
            foreach (PhysGrabber g in _grab.playerGrabbing.ToArray())
            {
                if (g != null)
                {
                    g.OverrideGrabRelease(view, 0.5f);
                }
            }
            // Vehicle and _slot must be set before HoldInPlace, which reads the slot pose.
            MountOnVehicleLocal(vehicle, end, in slot);
            _mountedAt = Time.time;
            HoldInPlace();
            SetPower(true, "mounted");
            CartCamNetwork.MarkDirty();
            UniversalCartHitch.Logger.LogInfo(
                "CartCam: camera " + Describe() + " MOUNTED as a dashcam on '" + vehicle.ObjectName +
                "' (" + slot.Label + ").");
        }

        // ---------------------------------------------------------------------
        // Wearing (BodyCam)
        //
        // The BodyCam is taped to the wearer's chest. While worn, the housing hit box
        // stays off and the camera follows the chest pose every frame.
        // ---------------------------------------------------------------------

        /// <summary>Worn counterpart of <see cref="Mount"/>.</summary>
        internal void Wear(PlayerAvatar wearer)
        {
            if (_grab == null || Mounted || wearer == null)
            {
                return;
            }
            int view = _grab.photonView != null ? _grab.photonView.ViewID : -1;
            foreach (PhysGrabber g in _grab.playerGrabbing.ToArray())
            {
                if (g != null)
                {
                    g.OverrideGrabRelease(view, 0.5f);
                }
            }
            WearLocal(wearer);
            _mountedAt = Time.time;
            HoldInPlace();
            SetPower(true, "worn " + WornKind);
            CartCamNetwork.MarkDirty();
            UniversalCartHitch.Logger.LogInfo(
                "CartCam: camera " + Describe() + " WORN " + WornKind + " by " + wearer.playerName + ".");
        }

        /// <summary>
        /// Fits the BodyCam to the wearer's body (see <see cref="CartCamBodyFit"/>) and
        /// anchors it to the chest.
        /// </summary>
        private void WearLocal(PlayerAvatar wearer)
        {
            // A hook or dashcam mount has no Wearer, so it is always taken down here, as is a
            // camera worn by someone else.
            if (Mounted && !ReferenceEquals(Wearer, wearer))
            {
                UnmountLocal();
            }
            Wearer = wearer;
            // Zero is reserved for "not worn", because Worn tests WearerActor != 0. So a missing
            // photonView, or a real OwnerActorNr of 0, is stored as -1, and the camera still
            // counts as worn.
            WearerActor = wearer.photonView != null ? wearer.photonView.OwnerActorNr : -1;
            if (WearerActor == 0)
            {
                WearerActor = -1;
            }
            // Only a camera already mounted (here that means already worn by this same wearer)
            // counts as a refit. A refit keeps the measured fit and the glue; a fresh wear
            // measures the body again and drops the old glue.
            bool refit = Mounted;                      // a re-pose of the worn device keeps its fit
            if (!refit)
            {
                _fit = CartCamBodyFit.Measure(wearer, transform);
                // The glue from an earlier wear must not be reused.
                _glueValid = _glueTumbling = false;
                AnchorMode = "normal";
                UniversalCartHitch.Logger.LogInfo(_fit != null
                    ? $"CartCam: BodyCam fitted to {wearer.playerName}: {_fit.Info}; base plate at {_fit.Front:F3} m in front."
                    : "CartCam: BodyCam could not measure " + wearer.playerName +
                      "'s torso; using BodyCamForward / BodyCamHeight.");
            }
            // If no chest pose can be found, body and normal keep their current values, and the
            // camera mounts in its present orientation.
            TryChestPose(out _, out _, out Quaternion body, out Vector3 normal);
            MountLocal(body, false, normal, WornKind);
            // MountLocal turns the hit box on only on the first mount. It is switched off again
            // here, so a worn camera never has it.
            if (_mountedHitBox != null)                // MountLocal switched it on; a worn camera does without it
            {
                _mountedHitBox.enabled = false;
            }
            // UnmountLocal destroys the pads and clears this field, so every fresh wear builds new
            // pads, while a refit keeps the ones it has.
            if (_tape == null)
            {
                // The pads are built once and live as long as this camera object does.
                _tape = CartCamBodyTape.Build(transform,
                    PluginConfig.BodyCamTilt.Value, _fit);
            }
            if (_fit != null)
            {
                UniversalCartHitch.Logger.LogInfo(
                    $"CartCam: BodyCam base plate tilted {_fit.PlatePitch:F0} degrees to lie on the chest.");
            }
            // The original shadow modes are saved once per fresh wear, and only for the local
            // wearer. The list is cleared first so a mode is never recorded twice. UnmountLocal
            // restores these modes, and BeginFeedRender restores them for the length of another
            // camera's render.
            if (!refit && wearer.isLocal)
            {
                // For the local wearer the camera's own renderers only cast shadows.
                _shadowOnly.Clear();
                foreach (Renderer r in GetComponentsInChildren<Renderer>())
                {
                    if (r == null)
                    {
                        continue;
                    }
                    _shadowOnly.Add((r, r.shadowCastingMode));
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
            }
        }

        /// <summary>
        /// Takes the BodyCam off, placing it just in front of the chest, or back in the
        /// wearer's hands when asked.
        /// </summary>
        internal void Unwear(string why, bool offerToHands)
        {
            if (!Worn)
            {
                return;
            }
            PlayerAvatar was = Wearer;
            Vector3 placeAt = transform.position;
            // The chest pose must be read before UnmountLocal clears Wearer. Without a wearer or a
            // pose, the camera is dropped where it is.
            if (was != null && TryChestPose(out Vector3 chest, out _, out _, out Vector3 off))
            {
                Vector3 outFrom = chest + off * 0.45f;
                // The line runs 0.45 m out from the chest along the normal. If it hits something
                // that is not part of a player, the camera is placed 0.12 m back from the hit
                // point, toward the chest. For example, a wall 0.30 m out puts the camera 0.18 m
                // from the chest. With no hit, or a hit on a player, the full 0.45 m is used.
                placeAt = Physics.Linecast(chest, outFrom, out RaycastHit hit, -1,
                        QueryTriggerInteraction.Ignore) &&
                    hit.collider.GetComponentInParent<PlayerAvatar>() == null
                    ? hit.point - off * 0.12f
                    : outFrom;
            }

            // The normal is cleared so a later Unmount-style nudge has no direction. This path
            // never adds the 6 cm nudge that Unmount uses.
            MountNormal = Vector3.zero;
            UnmountLocal();
            CartCamNetwork.MarkDirty();
            if (_grab != null && _grab.rb != null)
            {
                transform.position = placeAt;
                _grab.rb.position = placeAt;
                _grab.OverrideKinematic(0f);
                if (!_grab.rb.isKinematic)
                {
                    _grab.rb.linearVelocity = Vector3.zero;
                    _grab.rb.angularVelocity = Vector3.zero;
                }
            }
            // Only the local wearer's own grabber is offered the camera.
            if (offerToHands && was != null && was.isLocal)
            {
                OfferToHands(was);
            }
            UniversalCartHitch.Logger.LogInfo(
                "CartCam: camera " + Describe() + " TAKEN OFF " + WornKind +
                " (" + why + "). It is the same item; power stays " + (Powered ? "on" : "off") + ".");
        }

        /// <summary>
        /// Puts the camera into the wearer's grab, unless they are already holding something.
        /// </summary>
        internal void OfferToHands(PlayerAvatar wearer)
        {
            if (_grab == null || wearer.physGrabber == null || wearer.physGrabber.grabbed)
            {
                return;
            }
            wearer.physGrabber.OverrideGrab(_grab, 0.75f, false);
        }

        /// <summary>
        /// Records WHERE on the wearer the camera is stuck, so a ragdoll can carry it with
        /// the body transform instead of leaving it at the death pose.
        /// </summary>
        private void StoreGlue(PlayerAvatarVisuals visuals, Vector3 position,
            Quaternion itemRotation, Quaternion body, Vector3 normal)
        {
            // The measured torso is preferred. Otherwise the visuals root is used, and with
            // neither no glue is stored.
            _glue = _fit?.Torso != null
                ? _fit.Torso
                : visuals != null ? visuals.transform : null;
            if (_glue == null)
            {
                return;
            }
            // Poses are stored relative to the host, so host.rotation × local rebuilds them later
            // from any host pose.
            Quaternion inv = Quaternion.Inverse(_glue.rotation);
            _glueLocalPosition = _glue.InverseTransformPoint(position);
            _glueLocalRotation = inv * itemRotation;
            _glueLocalBody = inv * body;
            _glueLocalNormal = _glue.InverseTransformDirection(normal);
            _glueValid = true;
        }

        /// <summary>
        /// The chest pose of the worn camera: from the measured fit when there is one,
        /// otherwise from the body's top transform and the BodyCam settings.
        ///
        /// While the wearer is tumbling (a ragdoll) the camera rides the stored glue on the
        /// torso, or that torso's own frame when no matching glue was stored.
        /// </summary>
        private bool TryChestPose(out Vector3 position, out Quaternion itemRotation,
            out Quaternion body, out Vector3 normal)
        {
            // Every output starts as the current pose, so a false return leaves callers with
            // unchanged values rather than zeros.
            position = transform.position;
            itemRotation = transform.rotation;
            body = _bodyWorldRotation;
            normal = MountNormal;
            PlayerAvatar avatar = Wearer;
            if (avatar == null)
            {
                return false;
            }
            PlayerAvatarVisuals visuals = avatar.playerAvatarVisuals;
            Transform top = visuals != null && visuals.bodyTopUpTransform != null
                ? visuals.bodyTopUpTransform
                : avatar.transform;
            if (avatar.isTumbling)
            {
                Transform host = _fit?.Torso != null ? _fit.Torso
                    : visuals != null ? visuals.transform : null;
                if (!_glueTumbling)
                {
                    _glueTumbling = true;
                    // Stored glue is used only if it was taken against this same host transform.
                    // Glue taken against the visuals root cannot be reapplied to a measured torso,
                    // or the other way round.
                    bool glued = _glueValid && host != null && ReferenceEquals(host, _glue);
                    AnchorMode = host == null
                        ? "ragdoll (no torso found - frozen)"
                        : glued ? "ragdoll (glued to '" + host.name + "')"
                            : "ragdoll (body frame of '" + host.name + "', no upright pose stored)";
                    UniversalCartHitch.Logger.LogInfo(
                        $"CartCam: BodyCam on {avatar.playerName} - ragdoll started; anchor now {AnchorMode}.");
                }
                if (host != null && _glueValid && ReferenceEquals(host, _glue))
                {
                    position = host.TransformPoint(_glueLocalPosition);
                    itemRotation = host.rotation * _glueLocalRotation;
                    body = host.rotation * _glueLocalBody;
                    normal = host.TransformDirection(_glueLocalNormal);
                    return true;
                }
                // No matching glue: ride the torso's own frame.
                if (host != null)
                {
                    normal = host.forward;
                    float standOff = _fit == null ? PluginConfig.BodyCamForward.Value : _fit.Front + PluginConfig.BodyCamContact.Value;
                    position = top.position + host.up *
                        (_fit == null ? PluginConfig.BodyCamHeight.Value : _fit.MountU) + host.forward * standOff
                        -
                        host.forward * CartCamModels.BaseBottom;
                    // The item's forward follows the torso's up, and its up follows the torso's
                    // forward.
                    itemRotation = Quaternion.LookRotation(host.up, host.forward);
                    body = Quaternion.LookRotation(host.forward, host.up);
                    return true;
                }
                // Without any host, the method returns false and the caller keeps the last pose.
                // This is the "frozen" anchor named in AnchorMode.
                return false;
            }
            if (_glueTumbling)
            {
                _glueTumbling = false;
                AnchorMode = "normal";
                UniversalCartHitch.Logger.LogInfo(
                    $"CartCam: BodyCam on {avatar.playerName} - ragdoll ended; normal chest anchor restored.");
            }
            if (_fit != null && _fit.Frame(out Vector3 chestPos, out Vector3 chestRight, out Vector3 chestUp))
            {
                // The lean turns the outward direction toward the chest up. At a PlatePitch of
                // 90°, pitchedFwd equals chestUp.
                float lean = _fit.PlatePitch * Mathf.Deg2Rad;             // lying-on-the-chest tilt
                Vector3 pitchedFwd = chestRight * Mathf.Cos(lean) + chestUp * Mathf.Sin(lean);
                Vector3 pitchedUp = chestUp * Mathf.Cos(lean) - chestRight * Mathf.Sin(lean);
                Vector3 plate = chestPos + chestUp * _fit.MountU + chestRight * (_fit.Front + PluginConfig.BodyCamContact.Value);
                position = plate + pitchedFwd * 0.073f;
                itemRotation = Quaternion.LookRotation(pitchedUp, pitchedFwd);
                body = Quaternion.LookRotation(chestRight, chestUp) * Quaternion.Euler(PluginConfig.BodyCamTilt.Value, 0f, 0f);
                Vector3 nrm = chestRight;
                nrm.y = 0f;
                // If the outward direction is nearly vertical (under about 0.1 horizontal length),
                // it is used unflattened.
                normal = nrm.sqrMagnitude > 0.01f ? nrm.normalized : chestRight;
                // The glue is refreshed on every upright frame, so a ragdoll starts from the
                // latest posture.
                StoreGlue(visuals, position, itemRotation, body, normal);
                return true;
            }
            // Horizontal direction the chest faces: the top transform's forward projected flat.
            Vector3 fwd = top.forward;
            fwd.y = 0f;
            // A top transform facing almost straight up or down falls back to the avatar root. If
            // both are vertical, there is no pose.
            if (fwd.sqrMagnitude < 0.01f)
            {
                fwd = avatar.transform.forward;
                fwd.y = 0f;
            }
            if (fwd.sqrMagnitude < 0.01f)
            {
                return false;
            }
            fwd.Normalize();

            float lift = _fit == null ? PluginConfig.BodyCamForward.Value : _fit.Front + PluginConfig.BodyCamContact.Value;
            float rise = _fit == null ? PluginConfig.BodyCamHeight.Value : _fit.MountU;

            // Vertical anchor: the top transform's height plus BodyCamHeight (or the fitted
            // mount height); from the avatar root a fixed 1.1 m is added on top.
            Vector3 around = top.position + Vector3.up * rise;
            // The fixed 1.1 m lift applies only when no body-top transform was found.
            if (top == avatar.transform)
            {
                around += Vector3.up * 1.1f;
            }

            // Lean the device back by the plate pitch.
            float lean2 = (_fit != null ? _fit.PlatePitch : 0f) * Mathf.Deg2Rad;
            Vector3 pitched = fwd * Mathf.Cos(lean2) + Vector3.up * Mathf.Sin(lean2);
            Vector3 pitchedUp2 = Vector3.up * Mathf.Cos(lean2) - fwd * Mathf.Sin(lean2);
            normal = fwd;
            // With no fit the lean is 0, so the camera sits lift + 0.073 m along the flat forward.
            position = around + fwd * lift + pitched * 0.073f;
            itemRotation = Quaternion.LookRotation(pitchedUp2, pitched);
            body = Quaternion.LookRotation(fwd, Vector3.up) * Quaternion.Euler(PluginConfig.BodyCamTilt.Value, 0f, 0f);
            StoreGlue(visuals, position, itemRotation, body, normal);
            // This is static, so it is logged once for all cameras together.
            if (!_loggedChest)
            {
                _loggedChest = true;
                Vector3 rel = Quaternion.Inverse(avatar.transform.rotation) * (top.position - avatar.transform.position);
                string how = _fit == null ? "fixed BodyCamForward (body not measured)" : "measured upper chest + BodyCamContact";
                UniversalCartHitch.Logger.LogInfo(
                    $"CartCam: BodyCam anchor '{top.name}' is {rel.ToString("F2")} from the player's feet; " +
                    $"base {lift:F3} m in front ({how}), {rise:F2} m up (BodyCamHeight).");
            }
            return true;
        }

        /// <summary>Takes the camera off when the wearer has left or died, instead of riding a corpse.</summary>
        private bool WearerStillThere()
        {
            PlayerAvatar w = Wearer;
            string why = null;
            if (w == null)
            {
                why = "its wearer left";
            }
            else if (w.isDisabled || w.deadSet)
            {
                why = "its wearer died";
            }
            if (why == null)
            {
                return true;
            }
            Unwear(why, offerToHands: false);
            return false;
        }

        /// <summary>
        /// Mirrors the host's worn state onto a client. Already worn by the right player is
        /// left as it is; any other mount is taken off first.
        /// </summary>
        internal bool ApplyRemoteWorn(bool powered, PlayerAvatar wearer)
        {
            // Power is mirrored even when no wearer resolves; only then does the method return
            // false.
            if (powered != Powered)
            {
                SetPowerLocal(powered);
            }
            if (wearer == null)
            {
                return false;
            }
            if (Worn && ReferenceEquals(Wearer, wearer))
            {
                return true;
            }
            // Any current mount is cleared first, so WearLocal always treats this as a fresh wear
            // and measures a new fit.
            if (Mounted)
            {
                UnmountLocal();
            }
            WearLocal(wearer);
            return true;
        }

        // ---------------------------------------------------------------------
        // Vehicle mounting (dashcam).
        // ---------------------------------------------------------------------

        private void MountOnVehicleLocal(HitchableObject vehicle, HitchEnd end, in CartCamVehicleSlot slot)
        {
            if (Mounted)
            {
                // Moving from one vehicle slot to another keeps the existing mount, so MountLocal
                // only updates the pose and the trigger colliders stay as they are. A hook mount
                // or a worn camera is taken down first.
                if (Vehicle == null || Worn)
                {
                    UnmountLocal();
                }
            }
            Vehicle = vehicle;
            VehicleEnd = end;
            _slot = slot;
            MountLocal(slot.WorldBody, false, slot.WorldNormal, slot.Label);
        }

        // ---------------------------------------------------------------------
        // Mount bookkeeping, shared by the remote (client) path
        // ---------------------------------------------------------------------

        /// <summary>
        /// The pose this camera sits in when mounted. An inverted camera hangs with its lens
        /// turned upside down. Normal points outward from whatever it is mounted on.
        /// </summary>
        private void MountLocal(Quaternion bodyRotation, bool inverted, Vector3 normal, string kind)
        {
            _bodyWorldRotation = bodyRotation;
            _bodyInverted = inverted;
            MountNormal = normal;
            MountedOn = kind;
            // Pose fields are refreshed on every call, but collider changes happen only on the
            // first mount.
            if (Mounted)
            {
                return;
            }
            _madeTrigger.Clear();
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                // Every solid, enabled collider except the mount hit box becomes a trigger
                // while mounted, and is turned back on unmount.
                if (c == _mountedHitBox || c.isTrigger || !c.enabled)
                {
                    continue;
                }
                c.isTrigger = true;
                _madeTrigger.Add(c);
            }
            if (_mountedHitBox != null)
            {
                _mountedHitBox.enabled = true;
            }
            Mounted = true;
        }

        private void UnmountLocal()
        {
            if (!Mounted)
            {
                return;
            }
            Mounted = false;
            foreach (Collider c in _madeTrigger)
            {
                if (c != null)
                {
                    c.isTrigger = false;
                }
            }
            _madeTrigger.Clear();
            if (_mountedHitBox != null)
            {
                _mountedHitBox.enabled = false;
            }
            if (Parts?.Body != null)
            {
                Parts.Body.localPosition = CartCamModels.KnuckleLocal;   // back to the pickup pose
                Parts.Body.localRotation = Quaternion.identity;        // standing on its flat face
            }
            if (Parts?.LensPoint != null)
            {
                Parts.LensPoint.localRotation = Quaternion.identity;
            }
            MountedOn = "";
            Vehicle = null;
            Wearer = null;
            WearerActor = 0;
            // The body fit and the tape pads go with the mount.
            _fit = null;
            if (_tape != null)
            {
                Destroy(_tape);
            }
            _tape = null;
            foreach ((Renderer r, ShadowCastingMode mode) in _shadowOnly)
            {
                if (r != null)
                {
                    r.shadowCastingMode = mode;
                }
            }
            _shadowOnly.Clear();
        }

        /// <summary>
        /// Mirrors the host's mount state onto a client's copy of a camera.
        /// </summary>
        internal void ApplyRemoteState(bool powered, bool mounted, Quaternion bodyRotation, bool inverted, string kind)
        {
            if (powered != Powered)
            {
                SetPowerLocal(powered);
            }
            // This is true only on the client whose player wears this camera. When the host
            // unmounts that camera, the client hands it back before any other state is applied.
            bool wasWornByMe = Worn && Wearer != null && Wearer.isLocal;
            if (wasWornByMe && !mounted)
            {
                // The host took this player's own camera off: hand it back if wanted.
                UnmountLocal();
                if (CartCamInteraction.WantsBack(this) && PlayerAvatar.instance != null)
                {
                    OfferToHands(PlayerAvatar.instance);
                }
                return;
            }
            if (mounted)
            {
                // A dashcam or worn camera is taken down first so MountLocal runs its first-mount
                // collider setup for the hook.
                if (Vehicle != null || Worn)
                {
                    UnmountLocal();
                }
                // The synced state carries no normal, so the current MountNormal is kept.
                MountLocal(bodyRotation, inverted, MountNormal, kind);
            }
            else
            {
                UnmountLocal();
            }
        }

        /// <summary>
        /// Mirrors the host's dashcam mount onto a client's copy of a camera. Resolves the
        /// slot from this client's own cart table; false when the vehicle is missing or has
        /// no slot here, in which case the device stays down.
        /// </summary>
        internal bool ApplyRemoteVehicle(bool powered, HitchableObject vehicle, HitchEnd end)
        {
            if (powered != Powered)
            {
                SetPowerLocal(powered);
            }
            if (vehicle == null)
            {
                return false;
            }
            if (Mounted && ReferenceEquals(Vehicle, vehicle) && VehicleEnd == end)
            {
                return true;
            }
            // A failed slot lookup returns before anything is unmounted, so the camera keeps
            // whatever mount it had.
            if (!CartCamVehicleMounts.TryGetSlot(vehicle, end, out CartCamVehicleSlot slot, out _))
            {
                return false;
            }
            if (Mounted)
            {
                UnmountLocal();
            }
            MountOnVehicleLocal(vehicle, end, in slot);
            return true;
        }

        /// <summary>Takes the camera off its hook or down off its vehicle; the item stays free where it was.</summary>
        internal void Unmount(string why)
        {
            if (!Mounted)
            {
                return;
            }
            if (Worn)
            {
                Unwear(why, offerToHands: false);
                return;
            }
            // A worn camera goes through Unwear instead, which places it in front of the chest.
            if (Vehicle != null && _slot.Follow != null)
            {
                // The slot normal is read again here because the vehicle may have turned since the
                // mount. A hook mount keeps the normal it was given.
                MountNormal = _slot.WorldNormal;          // keep the outward normal for the drop-off nudge
            }
            string was = MountedOn;
            UnmountLocal();
            CartCamNetwork.MarkDirty();
            if (_grab != null && _grab.rb != null)
            {
                // The camera is pushed 6 cm out along the mount normal before physics takes over.
                // A zero normal means it does not move.
                transform.position += MountNormal * 0.06f;
                _grab.rb.position = transform.position;
                _grab.OverrideKinematic(0f);
                if (!_grab.rb.isKinematic)
                {
                    _grab.rb.linearVelocity = Vector3.zero;
                    _grab.rb.angularVelocity = Vector3.zero;
                }
            }
            UniversalCartHitch.Logger.LogInfo("CartCam: camera " + Describe() + " TAKEN DOWN from " + (was.Length > 0 ? was : "its mount") + " (" + why + "). It is the same item; power stays " + (Powered ? "on" : "off") + ".");
        }

        /// <summary>
        /// Pins the camera in the mount's pose and zeroes its velocity, so the
        /// next physics step has nothing to chase.
        /// </summary>
        private void HoldInPlace()
        {
            if (_grab == null || _grab.rb == null)
            {
                return;
            }
            // A dashcam whose slot is gone is not held.
            if (Vehicle != null)
            {
                if (_slot.Follow == null)
                {
                    return;
                }
                _mountPosition = _slot.WorldPosition;
                _mountRotation = _slot.WorldRotation;
            }
            else if (Worn && !TryChestPose(out _mountPosition, out _mountRotation, out _, out _))
            {
                return;
            }
            // Velocity is cleared only on a non-kinematic body.
            if (!_grab.rb.isKinematic)
            {
                _grab.rb.linearVelocity = Vector3.zero;
                _grab.rb.angularVelocity = Vector3.zero;
            }
            // This runs on every host fixed step while mounted, so the pin is renewed
            // continuously.
            _grab.OverrideKinematic(0.25f);
            transform.SetPositionAndRotation(_mountPosition, _mountRotation);
            // The transform and the rigidbody are set together so they agree before the next
            // physics step.
            _grab.rb.position = _mountPosition;
            _grab.rb.rotation = _mountRotation;
        }

        private void FixedUpdate()
        {
            if (!Mounted)
            {
                return;
            }
            // Mount bookkeeping is owned by the host; client copies follow the synced state.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            if (InInventory)
            {
                Unmount("it was put in an inventory");
                return;
            }
            if (Vehicle != null && !VehicleStillUsable())
            {
                return;
            }
            if (Worn && !WearerStillThere())
            {
                return;
            }
            HoldInPlace();
            // Anyone still holding the mounted camera after a short grace time lets go.
            if (_grab != null && _grab.playerGrabbing.Count > 0 && Time.time - _mountedAt > 0.2f)
            {
                int view = _grab.photonView != null ? _grab.photonView.ViewID : -1;
                foreach (PhysGrabber g in _grab.playerGrabbing.ToArray())
                {
                    if (g != null)
                    {
                        g.OverrideGrabRelease(view, 0.5f);
                    }
                }
            }
        }

        private void LateUpdate()
        {
            ApplyFollowPose();
            // A rig nobody has watched for two seconds is released.
            if (_rig != null && Time.unscaledTime - _lastWatched > 2f)
            {
                DestroyRig();
            }
        }

        /// <summary>
        /// Re-asserts the mounted pose for dashcams AND worn BodyCams, and turns the body and
        /// lens to the mounted rotation. Worn cameras carry a null Vehicle, so the two paths
        /// do not fight over the pose.
        /// </summary>
        private void ApplyFollowPose()
        {
            if (Mounted && Vehicle != null && _slot.Follow != null)
            {
                transform.SetPositionAndRotation(_slot.WorldPosition, _slot.WorldRotation);
                _bodyWorldRotation = _slot.WorldBody;
            }
            // The chest pose is re-read every frame so the camera tracks the wearer's posture.
            if (Worn && TryChestPose(out Vector3 chest, out Quaternion pose, out Quaternion body, out Vector3 nrm))
            {
                transform.SetPositionAndRotation(chest, pose);
                _bodyWorldRotation = body;
                MountNormal = nrm;
            }
            if (Mounted && Parts?.Body != null)
            {
                Parts.Body.rotation = _bodyWorldRotation;
                if (Parts.LensPoint != null)
                {
                    Parts.LensPoint.localRotation = _bodyInverted
                        ? Quaternion.Euler(0f, 0f, 180f)
                        : Quaternion.identity;
                }
            }
        }

        /// <summary>Renders this camera's view (once per frame); false when it has nothing to show.</summary>
        internal bool RenderFrame()
        {
            // This is stamped before the Live check, so a watched camera that is switched off
            // keeps an existing rig.
            _lastWatched = Time.unscaledTime;
            if (!Live || Lens == null)
            {
                return false;
            }
            // The first call in a frame renders; later calls in the same frame reuse it.
            if (_renderedFrame == Time.frameCount && _rig != null)
            {
                return true;
            }
            _renderedFrame = Time.frameCount;

            // The pose is brought up to date before rendering, in case LateUpdate has not yet run
            // this frame.
            ApplyFollowPose();
            if (_rig == null)
            {
                _rig = CartCamRig.Create("UCA CartCam Picture");
                _rig.transform.SetParent(Lens, false);
                _rig.transform.localPosition = Vector3.zero;
                _rig.transform.localRotation = Quaternion.identity;
            }
            BeginFeedRender(this);
            // Hidden renderers come back even if Render throws.
            try
            {
                _rig.Render();
            }
            finally
            {
                EndFeedRender();
            }
            return true;
        }

        // While a camera renders, the van monitor's screen and the filming camera's own
        // renderers are hidden, and other cameras that only cast shadows are shown normally.
        private static readonly List<Renderer> FeedHidden = new List<Renderer>();
        private static readonly List<(Renderer r, ShadowCastingMode mode)> FeedShown =
            new List<(Renderer, ShadowCastingMode)>();

        private readonly List<(Renderer r, ShadowCastingMode mode)> _shadowOnly =
            new List<(Renderer, ShadowCastingMode)>();

        /// <summary>Human anchor phrase diagnostics: normal / ragdoll (glued to TORSO) / ragdoll (frozen).</summary>
        internal string AnchorMode { get; private set; } = "normal";

        // One render per camera per frame, shared across screens.
        private int _renderedFrame = -1;

        private static void BeginFeedRender(CartCamDevice filming)
        {
            FeedHidden.Clear();
            FeedShown.Clear();
            Renderer monitorScreen = CartCamVanMonitor.Instance != null
                ? CartCamVanMonitor.Instance.Screen
                : null;
            // Only renderers not already forced off are recorded, so EndFeedRender never reveals
            // something hidden by other code.
            if (monitorScreen != null && !monitorScreen.forceRenderingOff)
            {
                monitorScreen.forceRenderingOff = true;
                FeedHidden.Add(monitorScreen);
            }
            foreach (CartCamDevice c in All)
            {
                if (c == null)
                {
                    continue;
                }
                if (c != filming && c.Mounted)
                {
                    // Other mounted cameras are snapped to their current pose so they show in the
                    // right place in this feed.
                    c.ApplyFollowPose();
                }
                if (c == filming)
                {
                    foreach (Renderer r in c.GetComponentsInChildren<Renderer>())
                    {
                        if (r != null && !r.forceRenderingOff)
                        {
                            r.forceRenderingOff = true;
                            FeedHidden.Add(r);
                        }
                    }
                }
                else
                {
                    // A BodyCam that is shadow-only for its local wearer appears normally in
                    // another camera's feed. Its current mode is saved so EndFeedRender can put it
                    // back.
                    foreach ((Renderer r, ShadowCastingMode mode) in c._shadowOnly)
                    {
                        if (r == null)
                        {
                            continue;
                        }
                        FeedShown.Add((r, r.shadowCastingMode));
                        r.shadowCastingMode = mode;
                    }
                }
            }
        }

        private static void EndFeedRender()
        {
            foreach (Renderer r in FeedHidden)
            {
                if (r != null)
                {
                    r.forceRenderingOff = false;
                }
            }
            foreach ((Renderer r, ShadowCastingMode mode) in FeedShown)
            {
                if (r != null)
                {
                    r.shadowCastingMode = mode;
                }
            }
            FeedHidden.Clear();
            FeedShown.Clear();
        }

        private void DestroyRig()
        {
            if (_rig != null)
            {
                Destroy(_rig.gameObject);
            }
            _rig = null;
        }

        /// <summary>False once the vehicle is gone, stowed, or has no room for the dashcam in a stack; the camera is then taken down.</summary>
        private bool VehicleStillUsable()
        {
            HitchableObject v = Vehicle;
            if (v == null)
            {
                // A camera with no vehicle is never taken down by this check.
                return true;
            }

            string why = null;
            if (!v.IsAlive || _slot.Follow == null)
            {
                why = "its vehicle was removed";
            }
            else if (v.IsStowed)
            {
                why = "its vehicle was put in an inventory";
            }
            else if (Time.time >= _nextVehicleCheck)
            {
                // The stack overlap test runs at most every 0.5 s. Removal and stowing are checked
                // on every fixed step.
                _nextVehicleCheck = Time.time + 0.5f;
                why = StackConflict(v);
            }
            if (why == null)
            {
                return true;
            }
            Unmount(why);
            return false;
        }

        /// <summary>
        /// Why a dashcam must come off a stacked cart, or null when it may stay.
        /// </summary>
        private string StackConflict(HitchableObject vehicle)
        {
            if (StackerManager.IsInStack(vehicle))
            {
                foreach (StackerMount m in StackerManager.Mounts)
                {
                    // Each stacker mount pairs two carts, and the other cart is whichever one is
                    // not this vehicle.
                    HitchableObject other = ReferenceEquals(m.Cart, vehicle) ? m.Upper :
                        ReferenceEquals(m.Upper, vehicle) ? m.Cart : null;
                    if (other == null || !other.IsAlive)
                    {
                        continue;
                    }
                    // The housing may not overlap the other cart of the stack.
                    if (Parts?.Body != null)
                    {
                        Vector3 housing = Parts.Body.TransformPoint(CartCamModels.HousingOffset);
                        Collider[] hit = Physics.OverlapBox(housing,
                            CartCamModels.HousingSize * 0.45f, Parts.Body.rotation,
                            -1, QueryTriggerInteraction.Ignore);
                        foreach (Collider c in hit)
                        {
                            // Triggers are ignored, which also excludes this camera's own
                            // colliders, since they were made triggers while mounted.
                            if (c != null && c.transform.IsChildOf(HitchGeometry.RootOf(other)))
                            {
                                return "there was no room for it once the carts were stacked";
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>What to call this camera in logs: its number and instance name when paired.</summary>
        internal string Describe()
        {
            int n = CartCamPairing.CameraNumber(this);
            // A number above 0 means the camera is paired. Without an instance name, the object
            // name is used.
            return n > 0
                ? "CAM " + n + " ('" + InstanceName + "')"
                : "'" + (InstanceName ?? name) + "'";
        }
    }
}

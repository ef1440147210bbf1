// Stand-in for the game's grab physics: PhysGrabObject (with timed overrides), PhysGrabber (the player's hand), PhysGrabObjectImpactDetector, StaticGrabObject.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>Anything a player can grab: its Rigidbody, who holds it, and short-lived physics overrides.</summary>
public class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhotonView photonView;
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
    public bool grabbed;
    public bool heldByLocalPlayer;
    public bool dead;
    public float massOriginal = 1f;

    private float dragOriginal;
    private float angularDragOriginal;
    private float dragValue, dragTimer;
    private float angularDragValue, angularDragTimer;
    private float massValue, massTimer;
    private float kinematicTimer;
    private bool kinematicOverridden;
    private float deactivateTimer;
    private bool deactivated;
    private float materialTimer;
    private readonly Dictionary<Collider, PhysicsMaterial> materialOriginal = new Dictionary<Collider, PhysicsMaterial>();
    private Vector3 sentPosition, sentVelocity;
    private Quaternion sentRotation;

    private void Awake()
    {
        playerGrabbing = new List<PhysGrabber>();
        rb = GetComponent<Rigidbody>();
        photonView = GetComponent<PhotonView>();
        if (rb != null)
        {
            massOriginal = rb.mass;
            dragOriginal = rb.linearDamping;
            angularDragOriginal = rb.angularDamping;
        }
    }

    private void Update()
    {
        playerGrabbing.RemoveAll(g => g == null);
        grabbed = playerGrabbing.Count > 0;
        heldByLocalPlayer = PhysGrabber.instance != null && playerGrabbing.Contains(PhysGrabber.instance);
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (rb != null)
        {
            rb.linearDamping = dragTimer > 0f ? dragValue : dragOriginal;
            rb.angularDamping = angularDragTimer > 0f ? angularDragValue : angularDragOriginal;
            rb.mass = massTimer > 0f ? massValue : massOriginal;
            if (kinematicTimer > 0f)
            {
                rb.isKinematic = true;
                kinematicOverridden = true;
            }
            else if (kinematicOverridden && !deactivated)
            {
                rb.isKinematic = false;
                kinematicOverridden = false;
            }
        }
        if (materialTimer <= 0f && materialOriginal.Count > 0)
        {
            foreach (var pair in materialOriginal)
            {
                if (pair.Key != null)
                {
                    pair.Key.sharedMaterial = pair.Value;
                }
            }
            materialOriginal.Clear();
        }
        if (deactivated && deactivateTimer <= 0f)
        {
            SetDeactivated(false);
        }
        dragTimer -= dt;
        angularDragTimer -= dt;
        massTimer -= dt;
        kinematicTimer -= dt;
        deactivateTimer -= dt;
        materialTimer -= dt;
    }

    /// <summary>In a room the master's game sends where the object is when that changes.</summary>
    private void LateUpdate()
    {
        if (SemiFunc.IsMasterClient() && photonView != null && (transform.position != sentPosition
            || transform.rotation != sentRotation || (rb != null ? rb.linearVelocity : Vector3.zero) != sentVelocity))
        {
            SendPhysics();
        }
    }

    /// <summary>Sends the object's place, rotation and velocity to the others (also when a player enters).</summary>
    internal void SendPhysics()
    {
        (sentPosition, sentRotation, sentVelocity) = (transform.position, transform.rotation, rb != null ? rb.linearVelocity : Vector3.zero);
        photonView.RPC(nameof(PhysicsRPC), RpcTarget.Others, sentPosition.x, sentPosition.y, sentPosition.z,
            sentRotation.x, sentRotation.y, sentRotation.z, sentRotation.w, sentVelocity.x, sentVelocity.y, sentVelocity.z);
    }

    public void PhysicsRPC(float x, float y, float z, float qx, float qy, float qz, float qw, float vx, float vy, float vz)
    {
        Teleport(new Vector3(x, y, z), new Quaternion(qx, qy, qz, qw));
        if (rb != null)
        {
            rb.linearVelocity = new Vector3(vx, vy, vz);
        }
    }

    public void Teleport(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rb != null)
        {
            rb.position = position;
            rb.rotation = rotation;
        }
    }

    public void OverrideDrag(float value, float time)
    {
        dragValue = value;
        dragTimer = time;
    }

    public void OverrideAngularDrag(float value, float time)
    {
        angularDragValue = value;
        angularDragTimer = time;
    }

    public void OverrideMass(float value, float time)
    {
        massValue = value;
        massTimer = time;
        if (rb != null)
        {
            rb.mass = value;
        }
    }

    public void OverrideKinematic(float time)
    {
        kinematicTimer = time;
        if (time > 0f && rb != null)
        {
            rb.isKinematic = true;
            kinematicOverridden = true;
        }
    }

    /// <summary>
    /// The time is ignored and no timer is kept in this stub, unlike the game's class, which keeps
    /// the object from breaking on impact until the time runs out.
    /// </summary>
    public void OverrideIndestructible(float time)
    {
    }

    public void OverrideMaterial(PhysicsMaterial material, float time)
    {
        materialTimer = time;
        foreach (var collider in GetComponentsInChildren<Collider>())
        {
            if (collider.isTrigger)
            {
                continue;
            }
            if (!materialOriginal.ContainsKey(collider))
            {
                materialOriginal[collider] = collider.sharedMaterial;
            }
            collider.sharedMaterial = material;
        }
    }

    /// <summary>Hides the object (colliders and renderers off, body pinned) for a while; the master's hiding and showing reach every game.</summary>
    public void OverrideDeactivate(float time)
    {
        deactivateTimer = time;
        if (!deactivated)
        {
            SetDeactivated(true);
        }
    }

    public void OverrideDeactivateReset()
    {
        deactivateTimer = 0f;
        if (deactivated)
        {
            SetDeactivated(false);
        }
    }

    /// <summary>The master's game hid or showed the object: this game follows until the master says otherwise.</summary>
    public void OverrideDeactivateRPC(bool off)
    {
        deactivateTimer = off ? float.PositiveInfinity : 0f;
        SetDeactivated(off);
    }

    private void SetDeactivated(bool off)
    {
        if (SemiFunc.IsMasterClient() && photonView != null)
        {
            photonView.RPC(nameof(OverrideDeactivateRPC), RpcTarget.Others, off);
        }
        deactivated = off;
        foreach (var collider in GetComponentsInChildren<Collider>(true))
        {
            collider.enabled = !off;
        }
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            renderer.enabled = !off;
        }
        if (rb != null)
        {
            rb.isKinematic = off || kinematicTimer > 0f;
        }
    }
}

/// <summary>The player's hand: holds one PhysGrabObject in front of the view; pull/push moves it nearer or further.</summary>
public class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;

    public PlayerAvatar playerAvatar;
    public PhotonView photonView;
    public bool grabbed;
    public PhysGrabObject grabbedPhysGrabObject;
    public float grabStrength = 1f;
    public float grabDistance = 1.5f;

    private Vector3 grabPoint, sentGrabPoint;

    private void Awake()
    {
        playerAvatar = GetComponent<PlayerAvatar>();
        photonView = GetComponent<PhotonView>();
        if (playerAvatar == null || playerAvatar.isLocal)
        {
            instance = this;
        }
    }

    private void OnDestroy()
    {
        ReleaseObject();
        if (instance == this)
        {
            instance = null;
        }
    }

    private void Update()
    {
        if (grabbed && (grabbedPhysGrabObject == null || !grabbedPhysGrabObject.gameObject.activeInHierarchy))
        {
            ReleaseObject();
        }
        if (InputManager.instance != null)
        {
            float pullPush = InputManager.instance.KeyPullAndPush();
            if (grabbed && pullPush != 0f)
            {
                grabDistance = Mathf.Clamp(grabDistance + pullPush * 0.25f, 0.8f, 4f);
            }
        }
    }

    private void FixedUpdate()
    {
        var held = grabbedPhysGrabObject;
        if (!grabbed || held == null || held.rb == null)
        {
            return;
        }
        if (Local)
        {
            var view = Camera.main != null ? Camera.main.transform : transform;
            grabPoint = view.position + view.forward * grabDistance;
        }
        // In a room the master's game moves what every hand holds; another game's hand tells it where it pulls to.
        if (SemiFunc.IsNotMasterClient())
        {
            if (Local && grabPoint != sentGrabPoint)
            {
                sentGrabPoint = grabPoint;
                photonView.RPC(nameof(GrabPointRPC), RpcTarget.MasterClient, grabPoint.x, grabPoint.y, grabPoint.z);
            }
            return;
        }
        if (held.rb.isKinematic)
        {
            return;
        }
        var pull = (grabPoint - held.rb.position) * 10f;
        held.rb.linearVelocity = Vector3.ClampMagnitude(pull, 8f * grabStrength);
        held.rb.angularVelocity = Vector3.zero;
    }

    public void GrabPointRPC(float x, float y, float z)
    {
        grabPoint = new Vector3(x, y, z);
    }

    /// <summary>Takes hold of an object at its present distance from the view.</summary>
    internal void GrabObject(PhysGrabObject target)
    {
        if (target == null || target == grabbedPhysGrabObject)
        {
            return;
        }
        ReleaseObject();
        var view = Camera.main != null ? Camera.main.transform : transform;
        grabDistance = Mathf.Clamp(Vector3.Distance(view.position, target.transform.position), 0.8f, 4f);
        grabbedPhysGrabObject = target;
        grabbed = true;
        grabPoint = sentGrabPoint = target.transform.position;
        if (!target.playerGrabbing.Contains(this))
        {
            target.playerGrabbing.Add(this);
        }
        target.grabbed = true;
        target.heldByLocalPlayer = target.playerGrabbing.Contains(instance);
        if (Local && SemiFunc.IsMultiplayer() && target.photonView != null)
        {
            photonView.RPC(nameof(GrabRPC), RpcTarget.Others, target.photonView.ViewID);
        }
    }

    /// <summary>Another game's player took hold of an object: their avatar here holds it too.</summary>
    public void GrabRPC(int viewId)
    {
        var view = PhotonView.Find(viewId);
        GrabObject(view != null ? view.GetComponent<PhysGrabObject>() : null);
    }

    public void ReleaseRPC()
    {
        ReleaseObject();
    }

    /// <summary>This game's own player's hand (another player's hand follows their game).</summary>
    private bool Local => playerAvatar == null || playerAvatar.isLocal;

    internal void ReleaseObject()
    {
        var held = grabbedPhysGrabObject;
        grabbedPhysGrabObject = null;
        grabbed = false;
        if (held != null)
        {
            held.playerGrabbing.Remove(this);
            held.grabbed = held.playerGrabbing.Count > 0;
            held.heldByLocalPlayer = instance != null && held.playerGrabbing.Contains(instance);
            if (held.rb != null && !held.rb.isKinematic)
            {
                held.rb.linearVelocity = Vector3.zero;
            }
            if (Local && SemiFunc.IsMultiplayer())
            {
                photonView.RPC(nameof(ReleaseRPC), RpcTarget.Others);
            }
        }
    }

    /// <summary>Makes this hand hold an object (e.g. an item handed back).</summary>
    public void OverrideGrab(PhysGrabObject target, float time, bool _grabRelease)
    {
        // The time and _grabRelease arguments are ignored in this stub, so the hand keeps the
        // object until something releases it, unlike the game's class, which forces the grab only
        // for the given time.
        GrabObject(target);
    }

    /// <summary>Lets go of the object with this view id (-1: whatever is held); another player's hand lets go on their game too.</summary>
    public void OverrideGrabRelease(int photonViewId, float time)
    {
        if (!Local && SemiFunc.IsMultiplayer())
        {
            photonView.RPC(nameof(OverrideGrabReleaseRPC), RpcTarget.Others, photonViewId, time);
        }
        OverrideGrabReleaseRPC(photonViewId, time);
    }

    /// <summary>Lets go here; the hand's own game then tells the others (ReleaseObject).</summary>
    public void OverrideGrabReleaseRPC(int photonViewId, float time)
    {
        if (grabbedPhysGrabObject == null)
        {
            return;
        }
        var view = grabbedPhysGrabObject.photonView;
        if (photonViewId == -1 || (view != null && view.ViewID == photonViewId))
        {
            ReleaseObject();
        }
    }
}

/// <summary>Impact handling of a grab object; currentCart is set by the cart carrying it (PhysGrabCart.ObjectsInCart).</summary>
public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public PhysGrabCart currentCart;
    public bool destroyDisable;
    public bool destroyDisableTeleport;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    /// <summary>The impact step; impacts and breaking are not rebuilt.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
    }
}

/// <summary>A fixed object players can grab and use (a screen, a lever).</summary>
public class StaticGrabObject : MonoBehaviour
{
}

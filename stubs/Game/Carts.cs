// Stand-in for the game's C.A.R.T. (PhysGrabCart), the Semiscooter vehicles (ItemVehicle) and HurtCollider.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A cart: counts the grab objects in its basket, as their current cart, and sets its own mass each step.</summary>
public class PhysGrabCart : MonoBehaviour
{
    public enum State
    {
        Idle,
        Handled,
    }

    public bool isSmallCart;
    public State currentState = State.Idle;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public ItemEquippable itemEquippable;
    public MeshRenderer cartMesh;
    public Transform cartGrabPoint;
    public Transform handlePoint;
    /// <summary>The basket's inside, in the cart's local space.</summary>
    public Transform inCart;
    public List<Collider> capsuleColliders = new List<Collider>();
    public PhysicsMaterial physMaterialNormal;
    public PhysicsMaterial physMaterialSlippery;
    public Sound soundHandled;
    public Sound soundLocked;
    public List<PhysGrabObject> itemsInCart = new List<PhysGrabObject>();
    public int itemsInCartCount;

    private void Awake()
    {
        itemsInCart = new List<PhysGrabObject>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        itemEquippable = GetComponent<ItemEquippable>();
        currentState = State.Idle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (physGrabObject == null)
        {
            return;
        }
        currentState = physGrabObject.grabbed ? State.Handled : State.Idle;
        ObjectsInCart();
        CartMassOverride(physGrabObject.massOriginal);
    }

    /// <summary>Lists the grab objects touching the basket and makes this cart their current cart.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ObjectsInCart()
    {
        foreach (var grab in itemsInCart)
        {
            var left = grab != null ? grab.GetComponent<PhysGrabObjectImpactDetector>() : null;
            if (left != null && left.currentCart == this)
            {
                left.currentCart = null;
            }
        }
        itemsInCart.Clear();
        if (inCart != null)
        {
            foreach (var collider in Physics.OverlapBox(inCart.position, inCart.lossyScale * 0.5f, inCart.rotation, Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                var grab = collider.GetComponentInParent<PhysGrabObject>();
                if (grab == null || grab == physGrabObject || itemsInCart.Contains(grab))
                {
                    continue;
                }
                itemsInCart.Add(grab);
                var detector = grab.GetComponent<PhysGrabObjectImpactDetector>();
                if (detector != null)
                {
                    detector.currentCart = this;
                }
            }
        }
        itemsInCartCount = itemsInCart.Count;
    }

    /// <summary>Sets the mass the cart handles with.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CartMassOverride(float mass)
    {
        physGrabObject.OverrideMass(mass, 0.1f);
    }
}

/// <summary>A Semiscooter: drives forward at speedOverTime, which decays by its deceleration.</summary>
public class ItemVehicle : MonoBehaviour
{
    public enum State
    {
        Inactive,
        Active,
        PickingUp,
    }

    [System.Serializable]
    public class VehicleSeat
    {
        public PlayerAvatar seatedPlayer;
    }

    public State currentState = State.Inactive;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Transform meshTransform;
    public GameObject valuableBox;
    public HurtCollider hurtCollider;
    public VehicleSeat[] seats = new VehicleSeat[0];
    public bool isRacingVehicle;
    public bool hasAnySeatedPlayerCached;
    /// <summary>Driving itself (nobody seated) at aiSpeed.</summary>
    public bool AIControlActive;
    public float aiSpeed;
    public float deceleration = 5f;
    public float speedOverTime;
    public float hyperSpeedOverTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        rb = GetComponent<Rigidbody>();
        physGrabObject = GetComponent<PhysGrabObject>();
        hurtCollider = GetComponentInChildren<HurtCollider>(true);
        currentState = State.Active;
        if (hurtCollider != null)
        {
            SetupHurtColliderIgnoreList(hurtCollider);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        hasAnySeatedPlayerCached = false;
        foreach (var seat in seats)
        {
            hasAnySeatedPlayerCached |= seat != null && seat.seatedPlayer != null;
        }
        if (currentState != State.Active || rb == null)
        {
            return;
        }
        if (AIControlActive)
        {
            speedOverTime = aiSpeed;
        }
        float speed = speedOverTime + hyperSpeedOverTime;
        if (speed > 0f)
        {
            var forward = transform.forward;
            rb.linearVelocity = new Vector3(forward.x * speed, rb.linearVelocity.y, forward.z * speed);
            if (hurtCollider != null)
            {
                SetupHurtColliderIgnoreList(hurtCollider);
            }
        }
        if (!hasAnySeatedPlayerCached && !AIControlActive)
        {
            float step = Time.fixedDeltaTime * deceleration;
            speedOverTime = Mathf.Max(0f, speedOverTime - step);
            hyperSpeedOverTime = Mathf.Max(0f, hyperSpeedOverTime - step);
        }
    }

    /// <summary>The hurt collider must not hurt the vehicle itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupHurtColliderIgnoreList(HurtCollider _hurtCollider)
    {
        if (physGrabObject != null && !_hurtCollider.ignoreObjects.Contains(physGrabObject))
        {
            _hurtCollider.ignoreObjects.Add(physGrabObject);
        }
    }
}

/// <summary>A trigger that damages what it touches, except the objects it ignores.</summary>
public class HurtCollider : MonoBehaviour
{
    public List<PhysGrabObject> ignoreObjects = new List<PhysGrabObject>();

    private void Awake()
    {
        ignoreObjects = new List<PhysGrabObject>();
    }
}

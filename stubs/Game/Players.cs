// Stand-in for the game's player classes: PlayerAvatar, PlayerAvatarVisuals, PlayerController, PlayerDeathHead, PlayerTumble, PlayerPhysObjectStander, FlashlightController.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>One player in the level. Death goes PlayerDeath -> PlayerDeathRPC; the head then drops out.</summary>
public class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;

    public string playerName = "Player";
    public string steamID = "76561190000000001";
    public bool isLocal = true;
    public bool isDisabled;
    public bool deadSet;
    public bool isTumbling;
    public PlayerTumble tumble;
    public PhotonView photonView;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PlayerDeathHead playerDeathHead;
    public PhysGrabber physGrabber;
    public PlayerPhysObjectStander physObjectStander;
    public Vector3 rbVelocityRaw;

    private Vector3 sentPosition;
    private float sentYaw;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
        physGrabber = GetComponent<PhysGrabber>();
        physObjectStander = GetComponent<PlayerPhysObjectStander>();
        playerAvatarVisuals = GetComponentInChildren<PlayerAvatarVisuals>(true);
        tumble = GetComponentInChildren<PlayerTumble>(true);
        if (isLocal)
        {
            instance = this;
        }
        if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this))
        {
            GameDirector.instance.PlayerList.Add(this);
        }
    }

    private void OnDestroy()
    {
        if (GameDirector.instance != null)
        {
            GameDirector.instance.PlayerList.Remove(this);
        }
        if (playerDeathHead != null)
        {
            Destroy(playerDeathHead.gameObject);
        }
        if (instance == this)
        {
            instance = null;
        }
    }

    private void FixedUpdate()
    {
        var body = GetComponent<Rigidbody>();
        rbVelocityRaw = body != null ? body.linearVelocity : Vector3.zero;
    }

    /// <summary>In a room the local player's game sends where it stands when that changes.</summary>
    private void LateUpdate()
    {
        if (isLocal && SemiFunc.IsMultiplayer() && (transform.position != sentPosition || transform.eulerAngles.y != sentYaw))
        {
            SendPosition();
        }
    }

    /// <summary>Sends where this player stands to the others (also when a player enters).</summary>
    internal void SendPosition()
    {
        sentPosition = transform.position;
        sentYaw = transform.eulerAngles.y;
        photonView.RPC(nameof(PositionRPC), RpcTarget.Others, sentPosition.x, sentPosition.y, sentPosition.z, sentYaw);
    }

    public void PositionRPC(float x, float y, float z, float yaw)
    {
        transform.SetPositionAndRotation(new Vector3(x, y, z), Quaternion.Euler(0f, yaw, 0f));
    }

    /// <summary>Kills this player; enemyIndex is the killer's index, -1 for none.</summary>
    public void PlayerDeath(int enemyIndex)
    {
        if (deadSet)
        {
            return;
        }
        photonView.RPC(nameof(PlayerDeathRPC), RpcTarget.All, enemyIndex);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayerDeathRPC(int enemyIndex)
    {
        deadSet = true;
        isDisabled = true;
        if (physGrabber != null)
        {
            physGrabber.ReleaseObject();
        }
        if (playerAvatarVisuals != null)
        {
            playerAvatarVisuals.gameObject.SetActive(false);
        }
        if (playerDeathHead != null)
        {
            playerDeathHead.Trigger(transform.position + Vector3.up * 1.4f, transform.rotation);
        }
    }

    /// <summary>Brings a dead player back where the head is, in every game.</summary>
    public void Revive()
    {
        photonView.RPC(nameof(ReviveRPC), RpcTarget.All);
    }

    public void ReviveRPC()
    {
        if (!deadSet)
        {
            return;
        }
        if (playerDeathHead != null && playerDeathHead.triggered)
        {
            var at = playerDeathHead.transform.position;
            transform.position = new Vector3(at.x, transform.position.y, at.z);
            playerDeathHead.Hide();
        }
        deadSet = false;
        isDisabled = false;
        if (playerAvatarVisuals != null)
        {
            playerAvatarVisuals.gameObject.SetActive(true);
        }
    }
}

/// <summary>The body model and its bones.</summary>
public class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform bodyTopUpTransform;
    public Transform legTwistTransform;
}

/// <summary>The ragdoll state of a player (never entered here).</summary>
public class PlayerTumble : MonoBehaviour
{
}

/// <summary>The grab objects a player stands on.</summary>
public class PlayerPhysObjectStander : MonoBehaviour
{
    public List<PhysGrabObject> physGrabObjects = new List<PhysGrabObject>();

    private void Awake()
    {
        physGrabObjects = new List<PhysGrabObject>();
    }

    private void FixedUpdate()
    {
        physGrabObjects.Clear();
        var hits = Physics.RaycastAll(transform.position + Vector3.up * 0.2f, Vector3.down, 0.5f, ~0, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
        {
            var grab = hit.collider.GetComponentInParent<PhysGrabObject>();
            if (grab != null && !physGrabObjects.Contains(grab))
            {
                physGrabObjects.Add(grab);
            }
        }
    }
}

/// <summary>The local player's movement: WASD at walk speed times any speed override, no gravity.</summary>
public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;

    public Rigidbody rb;
    public float walkSpeed = 3f;
    public float overrideSpeedMultiplier = 1f;
    public float overrideSpeedTimer;

    private void Awake()
    {
        instance = this;
        rb = GetComponent<Rigidbody>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Scales walking speed for a while; a later call replaces the earlier one.</summary>
    public void OverrideSpeed(float _speedMulti, float _time, float _lerpSpeed)
    {
        overrideSpeedMultiplier = _speedMulti;
        overrideSpeedTimer = _time;
    }

    private void FixedUpdate()
    {
        if (overrideSpeedTimer > 0f)
        {
            overrideSpeedTimer = Mathf.Max(0f, overrideSpeedTimer - Time.fixedDeltaTime);
        }
        var avatar = PlayerAvatar.instance;
        if (rb == null || (avatar != null && avatar.isDisabled))
        {
            return;
        }
        var move = Vector3.zero;
        if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
        if (Input.GetKey(KeyCode.S)) move += Vector3.back;
        if (Input.GetKey(KeyCode.D)) move += Vector3.right;
        if (Input.GetKey(KeyCode.A)) move += Vector3.left;
        float speed = walkSpeed * (overrideSpeedTimer > 0f ? overrideSpeedMultiplier : 1f);
        var velocity = transform.rotation * move.normalized * speed;
        rb.linearVelocity = new Vector3(velocity.x, 0f, velocity.z);
    }
}

/// <summary>A dead player's head: a grabbable object that drops out at death.</summary>
public class PlayerDeathHead : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public PhysGrabObject physGrabObject;
    public PhotonView photonView;
    public bool triggered;
    public float triggeredTimer;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
        photonView = GetComponent<PhotonView>();
    }

    private void Update()
    {
        if (triggered && triggeredTimer > 0f)
        {
            triggeredTimer = Mathf.Max(0f, triggeredTimer - Time.deltaTime);
        }
    }

    internal void Trigger(Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        gameObject.SetActive(true);
        if (physGrabObject != null && physGrabObject.rb != null)
        {
            physGrabObject.rb.position = position;
            physGrabObject.rb.rotation = rotation;
            physGrabObject.rb.linearVelocity = Vector3.zero;
        }
        triggered = true;
        triggeredTimer = 0.5f;
    }

    internal void Hide()
    {
        if (physGrabObject != null)
        {
            foreach (var grabber in physGrabObject.playerGrabbing.ToArray())
            {
                grabber.ReleaseObject();
            }
        }
        triggered = false;
        triggeredTimer = 0f;
        gameObject.SetActive(false);
    }
}

/// <summary>Marks a held flashlight's parts.</summary>
public class FlashlightController : MonoBehaviour
{
}

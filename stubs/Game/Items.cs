// Stand-in for the game's item data and item components: Item, Value, PrefabRef, ItemAttributes, ItemEquippable (+ ItemState), ItemToggle, ItemHealthPack, NotValuableObject, ValuableObject, SemiIconMaker.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

/// <summary>A reference to a prefab by its resource path; here it holds the prefab itself.</summary>
public class PrefabRef<T> where T : Object
{
    public T Prefab { get; set; }
    public string PrefabName { get; set; }
    public string ResourcePath { get; set; }

    public bool IsValid() => Prefab != null;
}

/// <summary>The plain form the game's data uses; it is a PrefabRef&lt;GameObject&gt;, so both spellings serve.</summary>
public class PrefabRef : PrefabRef<GameObject>
{
    public PrefabRef(GameObject prefab, string resourcePath)
    {
        Prefab = prefab;
        PrefabName = prefab != null ? prefab.name : null;
        ResourcePath = resourcePath;
        // Network instantiation finds the prefab by its path (the game loads it from Resources).
        if (prefab != null)
        {
            PhotonNetwork.Prefabs[resourcePath] = prefab;
        }
    }
}

/// <summary>A price range asset.</summary>
public class Value : ScriptableObject
{
    public float valueMin;
    public float valueMax;
}

/// <summary>The shop and inventory data of one item kind; its asset name is the prefab name.</summary>
public class Item : ScriptableObject
{
    public string itemName;
    public string itemNameLocalized;
    public string description;
    public SemiFunc.itemType itemType;
    public SemiFunc.itemVolume itemVolume;
    public SemiFunc.itemSecretShopType itemSecretShopType;
    public int maxAmount = 10;
    public int maxAmountInShop = 2;
    public int minPlayerCount;
    public bool maxPurchase;
    public bool physicalItem = true;
    public bool disabled;
    public Value value;
    public PrefabRef prefab;
}

public class ItemAttributes : MonoBehaviour
{
    /// <summary>Inventory icons taken this session, by item asset name.</summary>
    public static Dictionary<string, Sprite> iconCache = new Dictionary<string, Sprite>();

    public Item item;
    /// <summary>The owned-item key ("Item Name/N") this object stands for; empty for shop stock.</summary>
    public string instanceName;

    /// <summary>The instance name the master's game gave its copy of a network-instantiated item.</summary>
    public void SetInstanceName(string _instanceName)
    {
        instanceName = _instanceName;
    }

    /// <summary>Photographs the item for its inventory icon (the picture itself is blank here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void IconCapture(SemiIconMaker _iconMaker)
    {
        if (_iconMaker != null && _iconMaker.iconCamera != null)
        {
            _iconMaker.iconCamera.transform.position = transform.position - transform.forward * 1f;
            _iconMaker.iconCamera.transform.LookAt(transform.position);
        }
        iconCache[item != null ? item.name : name] = null;
    }
}

public class SemiIconMaker : MonoBehaviour
{
    public static SemiIconMaker instance;
    public Camera iconCamera;

    private void Awake()
    {
        instance = this;
    }
}

public enum ItemState
{
    Idle,
    Equipping,
    Equipped,
    Unequipping,
}

/// <summary>Puts an item into an inventory spot: RequestEquip -> RPC_RequestEquip -> RPC_UpdateItemState.</summary>
public class ItemEquippable : MonoBehaviour
{
    public bool isEquipped;
    public bool isEquipping;
    public bool isUnequipping;
    public ItemState currentState = ItemState.Idle;
    private PhotonView photonView;
    private int spot = -1;
    private int ownerId = -1;

    private void Awake()
    {
        photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestEquip(int _spot, int _requestingPlayerId)
    {
        if (isEquipped || isEquipping)
        {
            return;
        }
        if (photonView != null)
        {
            photonView.RPC(nameof(RPC_RequestEquip), RpcTarget.MasterClient, _spot, _requestingPlayerId);
        }
        else
        {
            RPC_RequestEquip(_spot, _requestingPlayerId);
        }
    }

    /// <summary>The master checks the requesting player's spot (-1: its own player's) against the items stored in the room; the state goes to every game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_RequestEquip(int _spot, int _requestingPlayerId)
    {
        if (_requestingPlayerId == -1 && PlayerAvatar.instance != null)
        {
            _requestingPlayerId = PlayerAvatar.instance.photonView.ViewID;
        }
        var inventory = Inventory.instance;
        if (inventory == null || _spot < 0 || _spot >= inventory.spots.Count
            || Resources.FindObjectsOfTypeAll<ItemEquippable>().Any(e => e.currentState != ItemState.Idle && e.ownerId == _requestingPlayerId && e.spot == _spot))
        {
            return;
        }
        if (photonView != null)
        {
            photonView.RPC(nameof(RPC_UpdateItemState), RpcTarget.All, (int)ItemState.Equipping, _spot, _requestingPlayerId);
        }
        else
        {
            RPC_UpdateItemState((int)ItemState.Equipping, _spot, _requestingPlayerId);
        }
    }

    /// <summary>Equipping names the spot and the player (avatar view id); that player's game holds the item in its own spot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UpdateItemState(int state, int _spot = -1, int _playerId = -1)
    {
        currentState = (ItemState)state;
        isEquipping = currentState == ItemState.Equipping;
        isUnequipping = currentState == ItemState.Unequipping;
        isEquipped = currentState == ItemState.Equipped;
        if (currentState == ItemState.Equipping)
        {
            spot = _spot;
            ownerId = _playerId;
            var local = PlayerAvatar.instance;
            if (local != null && local.photonView.ViewID == ownerId && Inventory.instance != null)
            {
                Inventory.instance.spots[spot].CurrentItem = this;
            }
            // Let go of every hand on it; it is stored on the next frame.
            var grab = GetComponent<PhysGrabObject>();
            if (grab != null)
            {
                foreach (var grabber in grab.playerGrabbing.ToArray())
                {
                    grabber.ReleaseObject();
                }
            }
        }
        else if (currentState == ItemState.Equipped)
        {
            var attributes = GetComponent<ItemAttributes>();
            if (attributes != null && attributes.item != null && !ItemAttributes.iconCache.ContainsKey(attributes.item.name))
            {
                attributes.IconCapture(SemiIconMaker.instance);
            }
            gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (currentState == ItemState.Equipping)
        {
            RPC_UpdateItemState((int)ItemState.Equipped);
        }
    }
}

/// <summary>Interact on a held item flips its toggle.</summary>
public class ItemToggle : MonoBehaviour
{
    public PhysGrabObject physGrabObject;
    public bool toggleState;

    private void Awake()
    {
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (physGrabObject != null && physGrabObject.heldByLocalPlayer && SemiFunc.InputDown(InputKey.Interact))
        {
            toggleState = !toggleState;
        }
    }
}

/// <summary>The health pack's own behaviour (healing is not simulated).</summary>
public class ItemHealthPack : MonoBehaviour
{
}

/// <summary>Health of an item that is not a valuable.</summary>
public class NotValuableObject : MonoBehaviour
{
    public bool hasHealth = true;
    public bool healthDestroy = true;
}

public class ValuableObject : MonoBehaviour
{
    public enum Volume
    {
        Small = 1,
    }

    public Volume volumeType;
    public int dollarValueOverride;
}

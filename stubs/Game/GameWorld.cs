// Stand-in for the game's part of a session: what the example calls to start a run, load levels, spawn content and act as the player.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public enum VehicleKind
{
    Scout,
    Hauler,
}

/// <summary>
/// Drives the game stand-in the way the game itself would: each call goes through the game's own
/// methods (the ones the plug-in patches). Frames are run by UnityEngine.EngineLoop, not here.
/// </summary>
public static class GameWorld
{
    /// <summary>Creates the game's managers, reads the item folder (StatsManager.LoadItemsFromFolder) and loads the first level.</summary>
    public static void StartRun()
    {
        GameContent.CreateManagers();
        StatsManager.instance.LoadItemsFromFolder();
        GameContent.Load(RunManager.LevelName);
    }

    /// <summary>Loads a level; from a loaded level or shop this goes through RunManager.ChangeLevel.</summary>
    public static void LoadLevel() => LoadNext(RunManager.LevelName);

    /// <summary>Loads the shop; from a loaded level or shop this goes through RunManager.ChangeLevel.</summary>
    public static void LoadShop() => LoadNext(RunManager.ShopName);

    /// <summary>Ends the level the usual way (RunManager.ChangeLevel): level -> shop -> level.</summary>
    public static void ChangeLevel()
    {
        RequireRun();
        RunManager.instance.ChangeLevel(true, false);
    }

    private static void LoadNext(string level)
    {
        RequireRun();
        if (RunManager.instance.levelCurrent == RunManager.MenuName)
        {
            GameContent.Load(level);
            return;
        }
        RunManager.instance.levelNext = level;
        RunManager.instance.ChangeLevel(level == RunManager.ShopName, false);
    }

    /// <summary>Puts the player's feet at a point.</summary>
    public static void MovePlayer(Vector3 position)
    {
        var player = RequirePlayer();
        player.transform.position = position;
        var body = player.GetComponent<Rigidbody>();
        body.linearVelocity = Vector3.zero;
    }

    /// <summary>Turns the player (yaw) and the camera (pitch) to look at a point.</summary>
    public static void Aim(Vector3 point)
    {
        var player = RequirePlayer();
        var view = Camera.main.transform;
        var to = point - view.position;
        var flat = new Vector3(to.x, 0f, to.z);
        if (flat.sqrMagnitude > 1e-6f)
        {
            player.transform.rotation = Quaternion.LookRotation(flat, Vector3.up);
        }
        float pitch = -Mathf.Atan2(to.y, flat.magnitude) * Mathf.Rad2Deg;
        view.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }

    /// <summary>A large C.A.R.T. ("Item Cart Medium") or a pocket C.A.R.T. ("Item Cart Small"), standing on the floor at a point.</summary>
    public static PhysGrabCart SpawnCart(Vector3 position, bool pocket, float yaw = 0f)
    {
        var cart = SpawnItem(pocket ? GameContent.PocketCart : GameContent.LargeCart, position, yaw).GetComponent<PhysGrabCart>();
        // The cart's origin is halfway up its body: lift it until its wheels touch the point.
        float bottom = float.MaxValue;
        foreach (var collider in cart.GetComponentsInChildren<Collider>())
        {
            bottom = Mathf.Min(bottom, collider.bounds.min.y);
        }
        cart.transform.position += Vector3.up * (position.y - bottom);
        return cart;
    }

    /// <summary>A Semiscooter: the Scout ("Semiscooter Scout") or the Hauler ("Semiscooter Small Hauler").</summary>
    public static ItemVehicle SpawnVehicle(Vector3 position, VehicleKind kind, float yaw = 0f)
    {
        return SpawnItem(kind == VehicleKind.Scout ? GameContent.Scout : GameContent.Hauler, position, yaw).GetComponent<ItemVehicle>();
    }

    /// <summary>Any item of the catalogue (game or plug-in), by its asset name ("Item Health Pack Small") or shop name ("Health Pack").</summary>
    public static GameObject SpawnItem(string name, Vector3 position, float yaw = 0f)
    {
        var item = FindItem(name) ?? throw new ArgumentException($"No item called '{name}' in StatsManager.itemDictionary.");
        var spawned = PunManager.instance.Spawn(new PunManager.ItemSpawn
        {
            prefab = item.prefab,
            position = position,
            rotation = Quaternion.Euler(0f, yaw, 0f),
        }, false);
        return spawned ?? throw new InvalidOperationException($"Item '{name}' has no prefab.");
    }

    /// <summary>The item kind with that asset name or shop name (case ignored), or null.</summary>
    public static Item FindItem(string name)
    {
        RequireRun();
        var items = StatsManager.instance.itemDictionary;
        if (items.TryGetValue(name, out var exact))
        {
            return exact;
        }
        foreach (var item in items.Values)
        {
            if (item != null && (string.Equals(item.name, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.itemName, name, StringComparison.OrdinalIgnoreCase)))
            {
                return item;
            }
        }
        return null;
    }

    /// <summary>The game's small valuable ("Valuable Small Vase").</summary>
    public static ValuableObject SpawnValuable(Vector3 position)
    {
        RequireRun();
        return Object.Instantiate(GameContent.ValuablePrefab, position, Quaternion.identity).GetComponent<ValuableObject>();
    }

    /// <summary>The Huntsman ("Enemy - Hunter"), facing the given yaw.</summary>
    public static EnemyParent SpawnHuntsman(Vector3 position, float yaw = 0f)
    {
        RequireRun();
        return Object.Instantiate(GameContent.HunterPrefab, position, Quaternion.Euler(0f, yaw, 0f)).GetComponent<EnemyParent>();
    }

    /// <summary>Kills the local player (PlayerAvatar.PlayerDeath -> PlayerDeathRPC) by an enemy, or by nothing.</summary>
    public static void KillPlayer(EnemyParent killer = null)
    {
        var player = RequirePlayer();
        var enemy = killer != null ? killer.GetComponentInChildren<Enemy>(true) : null;
        player.PlayerDeath(enemy != null ? Enemy.spawned.IndexOf(enemy) : -1);
    }

    /// <summary>Brings the dead local player back, standing where the head was.</summary>
    public static void Revive()
    {
        RequirePlayer().Revive();
    }

    /// <summary>The player's hand takes hold of the object (or the grab object it belongs to).</summary>
    public static void Grab(Component target)
    {
        var grab = target != null ? target.GetComponentInParent<PhysGrabObject>() : null;
        if (grab == null)
        {
            throw new ArgumentException("That is not a grab object.");
        }
        RequirePlayer().physGrabber.GrabObject(grab);
    }

    public static void Grab(GameObject target) => Grab(target != null ? target.transform : null);

    /// <summary>The player's hand lets go.</summary>
    public static void Release()
    {
        RequirePlayer().physGrabber.ReleaseObject();
    }

    /// <summary>Asks to put an item into the first free inventory spot (ItemEquippable.RequestEquip); the item asked for, or null when there is none or no free spot.</summary>
    public static ItemEquippable Stow(GameObject item)
    {
        var player = RequirePlayer();
        var equippable = item != null ? item.GetComponentInParent<ItemEquippable>() : null;
        int spot = Inventory.instance.GetFirstFreeInventorySpotIndex();
        if (equippable == null || spot < 0)
        {
            return null;
        }
        equippable.RequestEquip(spot, player.photonView.ViewID);
        return equippable;
    }

    /// <summary>True when the item is stored (ItemState.Equipped) in an inventory spot.</summary>
    public static bool IsStowed(ItemEquippable item) => item != null && item.isEquipped && InventoryItems().Contains(item);

    /// <summary>Opens a game menu page (MenuManager.currentMenuPage) or closes the open one.</summary>
    public static void Menu(bool open)
    {
        var menus = MenuManager.instance;
        if (menus.currentMenuPage != null)
        {
            Object.Destroy(menus.currentMenuPage.gameObject);
        }
        menus.currentMenuPage = open ? new GameObject("Menu Page").AddComponent<MenuPage>() : null;
    }

    /// <summary>Buys an item on a shop shelf (StatsManager.ItemPurchase) and takes it off every game's shelf; false when none is on sale or on another game than the master's.</summary>
    public static bool Buy(string itemName)
    {
        RequireRun();
        var item = FindItem(itemName);
        if (item == null || !SemiFunc.RunIsShop() || SemiFunc.IsNotMasterClient())
        {
            return false;
        }
        foreach (var attributes in Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.InstanceID))
        {
            if (attributes.item == item)
            {
                StatsManager.instance.ItemPurchase(item.name);
                PhotonNetwork.Destroy(attributes.gameObject);
                return true;
            }
        }
        return false;
    }

    /// <summary>Has a vehicle drive itself forward at a speed (m/s); 0 stops driving and it slows by its deceleration.</summary>
    public static void Drive(ItemVehicle vehicle, float speed)
    {
        vehicle.AIControlActive = speed > 0f;
        vehicle.aiSpeed = Mathf.Max(0f, speed);
    }

    /// <summary>Moves an object (its Rigidbody with it) to a point.</summary>
    public static void Move(GameObject target, Vector3 position)
    {
        var grab = target.GetComponentInParent<PhysGrabObject>();
        if (grab != null)
        {
            grab.Teleport(position, grab.transform.rotation);
            return;
        }
        target.transform.position = position;
    }

    /// <summary>Gives an object's Rigidbody an instant change of velocity.</summary>
    public static void Push(GameObject target, Vector3 velocityChange)
    {
        var body = target.GetComponentInParent<Rigidbody>() ?? throw new ArgumentException("That object has no Rigidbody.");
        body.AddForce(velocityChange, ForceMode.VelocityChange);
    }

    /// <summary>The items in the inventory spots (null for an empty spot).</summary>
    public static IReadOnlyList<ItemEquippable> InventoryItems()
    {
        var items = new List<ItemEquippable>();
        if (Inventory.instance != null)
        {
            foreach (var spot in Inventory.instance.spots)
            {
                items.Add(spot.CurrentItem);
            }
        }
        return items;
    }

    private static void RequireRun()
    {
        if (StatsManager.instance == null)
        {
            throw new InvalidOperationException("No run: call GameWorld.StartRun() first.");
        }
    }

    private static PlayerAvatar RequirePlayer()
    {
        RequireRun();
        return PlayerAvatar.instance ?? throw new InvalidOperationException("No player in this level.");
    }
}

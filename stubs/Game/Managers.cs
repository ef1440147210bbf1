// Stand-in for the game's managers: StatsManager, ShopManager, PunManager, ItemManager, RunManager, LevelGenerator, GameDirector, GameManager, InputManager, MenuManager, MenuPage, AudioManager, Inventory, TruckSafetySpawnPoint, ArenaRace.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;

/// <summary>The run's item catalogue and what the team owns.</summary>
public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;

    /// <summary>Every item kind, by its asset name.</summary>
    public Dictionary<string, Item> itemDictionary = new Dictionary<string, Item>();
    /// <summary>How many of each item kind the team has bought.</summary>
    public Dictionary<string, int> itemsPurchased = new Dictionary<string, int>();
    /// <summary>Each owned item by its instance name ("Item Name/N") -> its item name.</summary>
    public Dictionary<string, string> item = new Dictionary<string, string>();
    public Dictionary<string, int> itemStatBattery = new Dictionary<string, int>();
    private PhotonView photonView;

    private void Awake()
    {
        instance = this;
        photonView = GetComponent<PhotonView>();
    }

    /// <summary>Reads the game's item folder into the catalogue (once per run).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadItemsFromFolder()
    {
        foreach (var entry in GameContent.Items())
        {
            itemDictionary[entry.name] = entry;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemPurchase(string itemName)
    {
        if (SemiFunc.IsMasterClient())
        {
            // The other games of the room record the purchase too, each call in the master's order.
            photonView.RPC(nameof(ItemPurchase), RpcTarget.Others, itemName);
        }
        itemsPurchased[itemName] = itemsPurchased.TryGetValue(itemName, out var count) ? count + 1 : 1;
        int number = 1;
        while (item.ContainsKey(itemName + "/" + number))
        {
            number++;
        }
        item[itemName + "/" + number] = itemName;
        itemStatBattery[itemName + "/" + number] = 100;
    }
}

/// <summary>The shop's stock: the candidate items it may put on its shelves.</summary>
public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;

    public List<Item> potentialItems = new List<Item>();

    private void Awake()
    {
        instance = this;
        potentialItems = new List<Item>();
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    /// <summary>Lists every item the team may still buy (fewer owned than the shop's limit).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAllItemsFromStatsManager()
    {
        potentialItems.Clear();
        var stats = StatsManager.instance;
        foreach (var entry in stats.itemDictionary.Values)
        {
            if (entry == null || entry.disabled || !entry.physicalItem)
            {
                continue;
            }
            if (stats.itemsPurchased.TryGetValue(entry.name, out var owned) && owned >= entry.maxAmountInShop)
            {
                continue;
            }
            potentialItems.Add(entry);
        }
    }
}

/// <summary>Places items on the shop shelves and in the truck.</summary>
public class PunManager : MonoBehaviour
{
    public class ItemSpawn
    {
        public PrefabRef prefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
    }

    public static PunManager instance;

    private readonly HashSet<string> usedInstanceNames = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    /// <summary>Fills each free shop shelf with the first candidate of its size, taking it off the candidate list.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShopPopulateItemVolumes(List<ItemSpawn> _spawns)
    {
        var shop = ShopManager.instance;
        foreach (var volume in Object.FindObjectsByType<ItemVolume>(FindObjectsSortMode.InstanceID))
        {
            if (!volume.shop)
            {
                continue;
            }
            var chosen = shop.potentialItems.Find(i => i != null && i.itemVolume == volume.itemVolume && i.prefab != null);
            if (chosen == null)
            {
                continue;
            }
            shop.potentialItems.Remove(chosen);
            _spawns.Add(new ItemSpawn { prefab = chosen.prefab, position = volume.transform.position, rotation = volume.transform.rotation });
        }
    }

    /// <summary>Puts each owned item on a free truck shelf of its size; the ones without a shelf are left out.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TruckPopulateItemVolumes(List<ItemSpawn> _spawns)
    {
        var free = new List<ItemVolume>();
        foreach (var volume in Object.FindObjectsByType<ItemVolume>(FindObjectsSortMode.InstanceID))
        {
            if (!volume.shop)
            {
                free.Add(volume);
            }
        }
        foreach (var owned in ItemManager.instance.purchasedItems)
        {
            var volume = free.Find(v => v.itemVolume == owned.itemVolume);
            if (volume == null || owned.prefab == null)
            {
                continue;
            }
            free.Remove(volume);
            _spawns.Add(new ItemSpawn { prefab = owned.prefab, position = volume.transform.position, rotation = volume.transform.rotation });
        }
    }

    /// <summary>Creates the spawn's item (in a room on every game, network-instantiated by the master's); an owned item takes the next unused instance name of its kind.</summary>
    public GameObject ItemSpawnApply(ItemSpawn spawn) => Spawn(spawn, SemiFunc.IsMultiplayer());

    /// <summary>ItemSpawnApply on this game alone (network false) or on every game of the room.</summary>
    internal GameObject Spawn(ItemSpawn spawn, bool network)
    {
        if (spawn?.prefab == null || spawn.prefab.Prefab == null)
        {
            return null;
        }
        var spawned = network
            ? PhotonNetwork.InstantiateRoomObject(spawn.prefab.ResourcePath, spawn.position, spawn.rotation)
            : Object.Instantiate(spawn.prefab.Prefab, spawn.position, spawn.rotation);
        if (spawned == null)
        {
            return null;
        }
        spawned.name = spawn.prefab.Prefab.name;
        var attributes = spawned.GetComponent<ItemAttributes>();
        if (attributes != null && attributes.item != null && !SemiFunc.RunIsShop() && StatsManager.instance != null)
        {
            foreach (var pair in StatsManager.instance.item)
            {
                if (pair.Value == attributes.item.name && usedInstanceNames.Add(pair.Key))
                {
                    attributes.instanceName = pair.Key;
                    if (network)
                    {
                        spawned.GetComponent<PhotonView>().RPC(nameof(ItemAttributes.SetInstanceName), RpcTarget.Others, pair.Key);
                    }
                    break;
                }
            }
        }
        return spawned;
    }

    internal void ForgetInstanceNames()
    {
        usedInstanceNames.Clear();
    }
}

/// <summary>A shelf spot for one item of a given size, in the shop or in the truck.</summary>
public class ItemVolume : MonoBehaviour
{
    public SemiFunc.itemVolume itemVolume;
    public bool shop;
}

/// <summary>Brings the team's owned items into a level.</summary>
public class ItemManager : MonoBehaviour
{
    public static ItemManager instance;

    public List<Item> purchasedItems = new List<Item>();

    private void Awake()
    {
        instance = this;
        purchasedItems = new List<Item>();
    }

    /// <summary>Reads what the team owns, has the truck shelves filled, then spawns the list; the master's game alone in a room.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ItemsInitialize(List<PunManager.ItemSpawn> _spawns)
    {
        if (SemiFunc.IsNotMasterClient())
        {
            return;
        }
        purchasedItems.Clear();
        var stats = StatsManager.instance;
        foreach (var pair in stats.itemsPurchased)
        {
            if (!stats.itemDictionary.TryGetValue(pair.Key, out var owned))
            {
                continue;
            }
            for (int i = 0; i < pair.Value; i++)
            {
                purchasedItems.Add(owned);
            }
        }
        PunManager.instance.ForgetInstanceNames();
        PunManager.instance.TruckPopulateItemVolumes(_spawns);
        foreach (var spawn in _spawns)
        {
            PunManager.instance.ItemSpawnApply(spawn);
        }
    }
}

/// <summary>Which level the run is in; ChangeLevel ends it and loads the next (level -> shop -> level).</summary>
public class RunManager : MonoBehaviour
{
    internal const string MenuName = "Menu";
    internal const string LevelName = "Level";
    internal const string ShopName = "Shop";

    public static RunManager instance;

    public string levelCurrent = MenuName;
    public List<PlayerVoiceChat> voiceChats = new List<PlayerVoiceChat>();

    /// <summary>Set by GameWorld to pick the next level instead of the usual order.</summary>
    internal string levelNext;

    private void Awake()
    {
        instance = this;
        voiceChats = new List<PlayerVoiceChat>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ChangeLevel(bool _completedLevel, bool _levelFailed)
    {
        string next = levelNext ?? (levelCurrent == LevelName && _completedLevel ? ShopName : LevelName);
        levelNext = null;
        GameContent.Load(next);
    }
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;

    public bool Generated;

    private void Awake()
    {
        Instance = this;
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;

    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    private void Awake()
    {
        instance = this;
        PlayerList = new List<PlayerAvatar>();
    }
}

public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The game's input actions and the scroll reading the grabber uses.</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    public Dictionary<InputKey, InputAction> inputActions = new Dictionary<InputKey, InputAction>();

    private void Awake()
    {
        instance = this;
        inputActions = new Dictionary<InputKey, InputAction>
        {
            [InputKey.Interact] = new InputAction("Interact", binding: "<Keyboard>/e"),
        };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetScrollY()
    {
        return Input.mouseScrollDelta.y;
    }

    /// <summary>Pull (negative) or push (positive) for a held object: the scroll wheel.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float KeyPullAndPush()
    {
        return GetScrollY();
    }
}

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType
    {
        Deny,
    }

    public static MenuManager instance;

    /// <summary>The open menu page; null while playing.</summary>
    public MenuPage currentMenuPage;

    private void Awake()
    {
        instance = this;
    }

    public void MenuEffectClick(MenuClickEffectType type, MonoBehaviour page, float pitch, float volume, bool soundOnly, bool _ignore)
    {
    }
}

/// <summary>A page of the game's menus (pause, settings...).</summary>
public class MenuPage : MonoBehaviour
{
}

/// <summary>The game's mixer groups (none are built here).</summary>
public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;

    public AudioMixerGroup SoundMasterGroup;
    public AudioMixerGroup MicrophoneSoundGroup;
    public AudioMixerGroup MicrophoneSpectateGroup;
    public AudioMixerGroup TTSSoundGroup;
    public AudioMixerGroup TTSSpectateGroup;

    private void Awake()
    {
        instance = this;
    }
}

/// <summary>The local player's inventory spots.</summary>
public class Inventory : MonoBehaviour
{
    public static Inventory instance;

    public List<InventorySpot> spots = new List<InventorySpot>();

    private void Awake()
    {
        instance = this;
        spots = new List<InventorySpot>(GetComponentsInChildren<InventorySpot>(true));
    }

    public List<InventorySpot> GetAllSpots() => spots;

    public int GetFirstFreeInventorySpotIndex() => spots.FindIndex(s => s.CurrentItem == null);
}

public class InventorySpot : MonoBehaviour
{
    public ItemEquippable CurrentItem;
}

/// <summary>Where the truck's overflow items are put.</summary>
public class TruckSafetySpawnPoint : MonoBehaviour
{
    public static TruckSafetySpawnPoint instance;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }
}

/// <summary>The arena race mode (never started here).</summary>
public class ArenaRace : MonoBehaviour
{
    public static ArenaRace instance;
}

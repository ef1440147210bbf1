// Stand-in for the game's content (prefabs, level, truck, shop, player), built in code as blank boxes with the names, components, colliders and layers the game uses.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Builds a set of dormant prefabs once, on first use, under an inactive holder that survives scene
/// loads: two carts, a health pack, two vehicles, a valuable and a hunter enemy. Every accessor
/// calls Build first, so whichever is read first creates them all. Load clears the scene and
/// inventory spots, builds either a box room with a truck or a shop lined with item volumes, places
/// the local player and one avatar per other room member at SpawnPoint, then fills the item
/// volumes, keeping Generated false until the end. CreateManagers adds the managers, inventory and
/// HUD that Load works with, and returns early once StatsManager.instance is set. In a room,
/// SpawnPlayer takes view ids and the steam id from the actor number (actor 3 gives views 3001,
/// 3002 and 3003), so every game gives that avatar the same ids; offline, PhotonView picks the ids
/// and teammates get steam ids from a running counter.
/// </summary>
internal static class GameContent
{
    internal const string LargeCart = "Item Cart Medium";
    internal const string PocketCart = "Item Cart Small";
    internal const string HealthPack = "Item Health Pack Small";
    internal const string Scout = "Item Semiscooter Small";
    internal const string Hauler = "Item Semiscooter";
    internal const string Huntsman = "Enemy - Hunter";
    internal const string Valuable = "Valuable Small Vase";

    private static GameObject _holder;
    private static readonly List<Item> _items = new List<Item>();
    private static GameObject _valuable;
    private static GameObject _hunter;
    private static readonly List<PrefabRef> _valuables = new List<PrefabRef>();
    private static readonly List<EnemySetup> _enemies = new List<EnemySetup>();
    private static int _teammates;
    private static PostProcessResources _postResources;

    /// <summary>The game's own item kinds (the "item folder").</summary>
    internal static List<Item> Items()
    {
        Build();
        return _items;
    }

    /// <summary>The game's valuables, as the level's valuable presets list them.</summary>
    internal static List<PrefabRef> Valuables()
    {
        Build();
        return _valuables;
    }

    /// <summary>The game's enemy setups.</summary>
    internal static List<EnemySetup> Enemies()
    {
        Build();
        return _enemies;
    }

    internal static GameObject ValuablePrefab
    {
        get
        {
            Build();
            return _valuable;
        }
    }

    internal static GameObject HunterPrefab
    {
        get
        {
            Build();
            return _hunter;
        }
    }

    // ---- prefabs --------------------------------------------------------------------------

    private static void Build()
    {
        if (_holder != null)
        {
            return;
        }
        _holder = new GameObject("Game Prefabs");
        _holder.SetActive(false);
        Object.DontDestroyOnLoad(_holder);

        _items.Add(CartItem(LargeCart, "C.A.R.T.", false, new Vector3(1.0f, 0.9f, 1.6f), 4f));
        _items.Add(CartItem(PocketCart, "Pocket C.A.R.T.", true, new Vector3(0.5f, 0.45f, 0.7f), 1.5f));
        _items.Add(HealthPackItem());
        _items.Add(VehicleItem(Scout, "Semiscooter Scout", new Vector3(0.6f, 0.6f, 1.2f), 6f, false));
        _items.Add(VehicleItem(Hauler, "Semiscooter Small Hauler", new Vector3(0.9f, 0.8f, 1.8f), 10f, true));

        _valuable = ValuablePrefabBuild();
        _valuables.Add(new PrefabRef(_valuable, "Valuables/" + _valuable.name));

        _hunter = HunterPrefabBuild();
        var setup = ScriptableObject.CreateInstance<EnemySetup>();
        setup.name = "Enemy - Huntsman";
        setup.spawnObjects.Add(new PrefabRef(_hunter, "Enemies/" + Huntsman));
        _enemies.Add(setup);
    }

    private static Item NewItem(GameObject prefab, string itemName, SemiFunc.itemType type, SemiFunc.itemVolume volume, float price)
    {
        var item = ScriptableObject.CreateInstance<Item>();
        item.name = prefab.name;
        item.itemName = itemName;
        item.description = itemName;
        item.itemType = type;
        item.itemVolume = volume;
        item.itemSecretShopType = SemiFunc.itemSecretShopType.none;
        item.maxAmount = 10;
        item.maxAmountInShop = 2;
        item.value = ScriptableObject.CreateInstance<Value>();
        item.value.name = "Value - " + itemName;
        item.value.valueMin = price * 250f;
        item.value.valueMax = price * 250f;
        item.prefab = new PrefabRef(prefab, "Items/" + prefab.name);
        prefab.GetComponent<ItemAttributes>().item = item;
        return item;
    }

    /// <summary>A grabbable root under the prefab holder: Rigidbody, PhotonView, PhysGrabObject, impact detector.</summary>
    private static GameObject GrabRoot(string name, string layer, float mass)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_holder.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<Rigidbody>().mass = mass;
        go.AddComponent<PhotonView>();
        go.AddComponent<PhysGrabObject>();
        go.AddComponent<PhysGrabObjectImpactDetector>();
        return go;
    }

    private static Item CartItem(string name, string itemName, bool small, Vector3 size, float mass)
    {
        var root = GrabRoot(name, "PhysGrabObjectCart", mass);
        root.AddComponent<ItemAttributes>();
        if (small)
        {
            root.AddComponent<ItemEquippable>();
        }
        var cart = root.AddComponent<PhysGrabCart>();
        cart.isSmallCart = small;
        var t = root.transform;
        float w = size.x, h = size.y, l = size.z, wheel = h * 0.12f, floor = wheel * 2f, wall = 0.04f;
        // The origin sits halfway up the body, as the game's carts have it (the hook heights are
        // measured from it), so every part is placed y0 below its height above the ground.
        float y0 = -h * 0.5f;

        cart.cartMesh = Visual("Cart Mesh", t, new Vector3(0f, y0 + floor + (h - floor) * 0.5f, 0f), new Vector3(w, h - floor, l), root.layer)
            .GetComponent<MeshRenderer>();
        Solid("Cart Bottom", t, new Vector3(0f, y0 + floor + wall * 0.5f, 0f), new Vector3(w, wall, l), root.layer);
        Solid("Cart Side Left", t, new Vector3(-w * 0.5f + wall * 0.5f, y0 + floor + (h - floor) * 0.5f, 0f), new Vector3(wall, h - floor, l), root.layer);
        Solid("Cart Side Right", t, new Vector3(w * 0.5f - wall * 0.5f, y0 + floor + (h - floor) * 0.5f, 0f), new Vector3(wall, h - floor, l), root.layer);
        Solid("Cart Front", t, new Vector3(0f, y0 + floor + (h - floor) * 0.5f, l * 0.5f - wall * 0.5f), new Vector3(w, h - floor, wall), root.layer);
        Solid("Cart Back", t, new Vector3(0f, y0 + floor + (h - floor) * 0.5f, -l * 0.5f + wall * 0.5f), new Vector3(w, h - floor, wall), root.layer);
        Solid("Cart Handle Bar", t, new Vector3(0f, y0 + h, -l * 0.5f - 0.08f), new Vector3(w * 0.8f, 0.04f, 0.04f), root.layer);

        cart.inCart = Empty("In Cart", t, new Vector3(0f, y0 + floor + (h - floor) * 0.5f, 0f));
        cart.inCart.localScale = new Vector3(w - 2f * wall, h - floor, l - 2f * wall);
        cart.handlePoint = Empty("Handle Point", t, new Vector3(0f, y0 + h, -l * 0.5f - 0.08f));
        cart.cartGrabPoint = Empty("Cart Grab Point", t, new Vector3(0f, y0 + h, -l * 0.5f - 0.1f));

        int wheels = LayerMask.NameToLayer("CartWheels");
        foreach (var corner in new[] { new Vector2(-1f, 1f), new Vector2(1f, 1f), new Vector2(-1f, -1f), new Vector2(1f, -1f) })
        {
            var wheelObject = new GameObject("Capsule Wheel");
            wheelObject.layer = wheels;
            wheelObject.transform.SetParent(t, false);
            wheelObject.transform.localPosition = new Vector3(corner.x * (w * 0.5f - wheel), y0 + wheel, corner.y * (l * 0.5f - wheel));
            var capsule = wheelObject.AddComponent<CapsuleCollider>();
            capsule.radius = wheel;
            capsule.height = wheel * 2f;
            capsule.direction = 0;
            cart.capsuleColliders.Add(capsule);
        }
        cart.physMaterialNormal = new PhysicsMaterial("Cart Normal");
        cart.physMaterialSlippery = new PhysicsMaterial("Cart Slippery");
        cart.soundHandled = NewSound("Cart Handled", 880f);
        cart.soundLocked = NewSound("Cart Locked", 440f);
        return NewItem(root, itemName, SemiFunc.itemType.cart, small ? SemiFunc.itemVolume.small : SemiFunc.itemVolume.large, small ? 3f : 8f);
    }

    private static Item HealthPackItem()
    {
        var root = GrabRoot(HealthPack, "PhysGrabObject", 0.5f);
        root.AddComponent<ItemAttributes>();
        root.AddComponent<ItemEquippable>();
        root.AddComponent<ItemToggle>();
        root.AddComponent<ItemHealthPack>();
        root.AddComponent<NotValuableObject>();
        var t = root.transform;
        var size = new Vector3(0.3f, 0.2f, 0.3f);
        Visual("Health Pack Mesh", t, new Vector3(0f, 0.1f, 0f), size, root.layer);
        var collider = new GameObject("Health Pack Collider");
        collider.layer = root.layer;
        collider.transform.SetParent(t, false);
        collider.transform.localPosition = new Vector3(0f, 0.1f, 0f);
        collider.AddComponent<BoxCollider>().size = size;
        var equipCube = Empty("ItemEquipCube", t, new Vector3(0f, 0.1f, 0f));
        equipCube.gameObject.AddComponent<BoxCollider>().isTrigger = true;
        return NewItem(root, "Health Pack", SemiFunc.itemType.healthPack, SemiFunc.itemVolume.small, 2f);
    }

    private static Item VehicleItem(string name, string itemName, Vector3 size, float mass, bool hauler)
    {
        var root = GrabRoot(name, "PhysGrabObject", mass);
        root.AddComponent<ItemAttributes>();
        var vehicle = root.AddComponent<ItemVehicle>();
        var t = root.transform;
        float w = size.x, h = size.y, l = size.z, wheel = 0.12f;
        vehicle.meshTransform = Empty("Mesh", t, Vector3.zero);
        Visual("Vehicle Body Mesh", vehicle.meshTransform, new Vector3(0f, wheel + (h - wheel) * 0.5f, 0f), new Vector3(w, h - wheel, l), root.layer);
        Solid("Vehicle Body", t, new Vector3(0f, wheel + (h - wheel) * 0.5f, 0f), new Vector3(w, h - wheel, l), root.layer).GetComponent<MeshRenderer>().enabled = false;
        foreach (var end in new[] { 1f, -1f })
        {
            var wheelObject = new GameObject("Wheel Capsule");
            wheelObject.layer = root.layer;
            wheelObject.transform.SetParent(t, false);
            wheelObject.transform.localPosition = new Vector3(0f, wheel, end * (l * 0.5f - wheel));
            var capsule = wheelObject.AddComponent<CapsuleCollider>();
            capsule.radius = wheel;
            capsule.height = w;
            capsule.direction = 0;
        }
        vehicle.seats = new[] { new ItemVehicle.VehicleSeat() };
        var hurt = Empty("Hurt Collider", t, new Vector3(0f, h * 0.5f, l * 0.5f + 0.1f));
        hurt.gameObject.AddComponent<HurtCollider>();
        var trigger = hurt.gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(w, h, 0.3f);
        if (hauler)
        {
            vehicle.valuableBox = Solid("Valuable Box", t, new Vector3(0f, h + 0.2f, -l * 0.25f), new Vector3(w * 0.8f, 0.4f, l * 0.4f), root.layer);
        }
        return NewItem(root, itemName, SemiFunc.itemType.drone, SemiFunc.itemVolume.large, hauler ? 12f : 8f);
    }

    private static GameObject ValuablePrefabBuild()
    {
        var root = GrabRoot(Valuable, "PhysGrabObject", 0.8f);
        root.AddComponent<ValuableObject>().volumeType = ValuableObject.Volume.Small;
        Solid("Vase", root.transform, new Vector3(0f, 0.15f, 0f), new Vector3(0.2f, 0.3f, 0.2f), root.layer);
        return root;
    }

    private static GameObject HunterPrefabBuild()
    {
        var root = new GameObject(Huntsman);
        root.transform.SetParent(_holder.transform, false);
        root.AddComponent<EnemyParent>();
        var body = Empty("Enable", root.transform, Vector3.zero).gameObject;
        body.AddComponent<Rigidbody>().isKinematic = true;
        body.AddComponent<Enemy>();
        Solid("Hunter Body", body.transform, new Vector3(0f, 1f, 0f), new Vector3(0.6f, 2f, 0.6f), 0);
        Empty("Hunter", body.transform, Vector3.zero).gameObject.AddComponent<EnemyHunter>();
        return root;
    }

    private static Sound NewSound(string name, float pitch)
    {
        const int rate = 44100;
        var clip = AudioClip.Create(name, rate / 5, 1, rate, false);
        var data = new float[rate / 5];
        for (int i = 0; i < data.Length; i++)
        {
            data[i] = 0.3f * Mathf.Sin(2f * Mathf.PI * pitch * i / rate);
        }
        clip.SetData(data, 0);
        return new Sound { Sounds = new[] { clip }, Volume = 0.5f };
    }

    // ---- building blocks ------------------------------------------------------------------

    internal static Transform Empty(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        go.layer = parent != null ? parent.gameObject.layer : 0;
        return go.transform;
    }

    /// <summary>A box with a renderer and a collider.</summary>
    internal static GameObject Solid(string name, Transform parent, Vector3 localCenter, Vector3 size, int layer)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
        go.name = name;
        go.layer = layer;
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localCenter;
        go.transform.localScale = size;
        return go;
    }

    /// <summary>A box that is only drawn.</summary>
    internal static GameObject Visual(string name, Transform parent, Vector3 localCenter, Vector3 size, int layer)
    {
        var go = Solid(name, parent, localCenter, size, layer);
        Object.DestroyImmediate(go.GetComponent<BoxCollider>());
        return go;
    }

    /// <summary>A box mesh of the given size about its centre, named as the game's model meshes are.</summary>
    internal static Mesh BoxMesh(string name, Vector3 size)
    {
        var h = size * 0.5f;
        var vertices = new List<Vector3>();
        for (int i = 0; i < 8; i++)
        {
            vertices.Add(new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
        }
        var triangles = new List<int>
        {
            0, 2, 3, 0, 3, 1, 4, 5, 7, 4, 7, 6, 0, 1, 5, 0, 5, 4,
            2, 6, 7, 2, 7, 3, 0, 4, 6, 0, 6, 2, 1, 3, 7, 1, 7, 5,
        };
        var mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static void Room(Transform parent, Vector3 size)
    {
        float w = size.x, h = size.y, l = size.z, t = 0.5f;
        Solid("Floor", parent, new Vector3(0f, -t * 0.5f, 0f), new Vector3(w + 2f * t, t, l + 2f * t), 0);
        Solid("Ceiling", parent, new Vector3(0f, h + t * 0.5f, 0f), new Vector3(w + 2f * t, t, l + 2f * t), 0);
        Solid("Wall North", parent, new Vector3(0f, h * 0.5f, l * 0.5f + t * 0.5f), new Vector3(w, h, t), 0);
        Solid("Wall South", parent, new Vector3(0f, h * 0.5f, -l * 0.5f - t * 0.5f), new Vector3(w, h, t), 0);
        Solid("Wall East", parent, new Vector3(w * 0.5f + t * 0.5f, h * 0.5f, 0f), new Vector3(t, h, l), 0);
        Solid("Wall West", parent, new Vector3(-w * 0.5f - t * 0.5f, h * 0.5f, 0f), new Vector3(t, h, l), 0);
    }

    private static void Volume(Transform parent, Vector3 localPosition, SemiFunc.itemVolume size, bool shop)
    {
        var volume = Empty("Item Volume " + size, parent, localPosition).gameObject.AddComponent<ItemVolume>();
        volume.itemVolume = size;
        volume.shop = shop;
    }

    // ---- levels -----------------------------------------------------------------------------

    /// <summary>Where the player starts in the current level.</summary>
    internal static Vector3 SpawnPoint { get; private set; }

    /// <summary>Unloads the current level and builds the named one, then fills it the way the game does.</summary>
    internal static void Load(string level)
    {
        Build();
        LevelGenerator.Instance.Generated = false;
        EngineLoop.UnloadScene();
        foreach (var spot in Inventory.instance.spots)
        {
            spot.CurrentItem = null;
        }
        RunManager.instance.levelCurrent = level;
        if (level == RunManager.ShopName)
        {
            BuildShop();
        }
        else
        {
            BuildLevel();
        }
        SpawnPlayer(SpawnPoint);
        foreach (var other in PhotonNetwork.PlayerListOthers)
        {
            SpawnPlayer(SpawnPoint, false, other.NickName, other.ActorNumber);
        }
        var spawns = new List<PunManager.ItemSpawn>();
        if (level == RunManager.ShopName)
        {
            ShopManager.instance.GetAllItemsFromStatsManager();
            // In a room the master's game fills the shelves of every game.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                PunManager.instance.ShopPopulateItemVolumes(spawns);
            }
            foreach (var spawn in spawns)
            {
                PunManager.instance.ItemSpawnApply(spawn);
            }
        }
        else
        {
            ItemManager.instance.ItemsInitialize(spawns);
        }
        LevelGenerator.Instance.Generated = true;
    }

    /// <summary>A 40 x 40 m room, 4 m high, with the truck (inside 3 x 6 m, centred at (0, 0, -14)) at its south end, open to the north.</summary>
    private static void BuildLevel()
    {
        var level = new GameObject("Level").transform;
        Room(level, new Vector3(40f, 4f, 40f));

        // The van's own frame has its origin off to one side (as the game's van model does): the
        // inside runs x -14..-11, z -2.252 (front wall) .. 3.748 (open rear), y 0..2.8.
        var truck = new GameObject("Truck").transform;
        truck.position = new Vector3(12.5f, 0f, -14.748f);
        const float cx = -12.5f, cz = 0.748f;
        Solid("Truck Floor", truck, new Vector3(cx, 0.02f, cz), new Vector3(3f, 0.04f, 6f), 0);
        Solid("Truck Roof", truck, new Vector3(cx, 2.85f, cz), new Vector3(3.2f, 0.1f, 6.2f), 0);
        Solid("Truck Wall Left", truck, new Vector3(cx - 1.55f, 1.4f, cz), new Vector3(0.1f, 2.8f, 6.2f), 0);
        Solid("Truck Wall Right", truck, new Vector3(cx + 1.55f, 1.4f, cz), new Vector3(0.1f, 2.8f, 6.2f), 0);
        Solid("Truck Wall Front", truck, new Vector3(cx, 1.4f, -2.302f), new Vector3(3.2f, 2.8f, 0.1f), 0);

        // The chat screen on the front wall, readable from inside the van.
        var screen = Empty("Truck Screen", truck, new Vector3(-12.0f, 1.5f, -2.2f));
        screen.localRotation = Quaternion.Euler(0f, 180f, 0f);
        var screenText = screen.gameObject.AddComponent<TruckScreenText>();
        var canvasObject = new GameObject("Chat Canvas", typeof(RectTransform));
        canvasObject.transform.SetParent(screen, false);
        canvasObject.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        var canvasRect = (RectTransform)canvasObject.transform;
        canvasRect.sizeDelta = new Vector2(800f, 450f);
        canvasRect.localScale = Vector3.one * 0.001f;
        var textObject = new GameObject("Chat Message", typeof(RectTransform));
        textObject.transform.SetParent(canvasObject.transform, false);
        ((RectTransform)textObject.transform).sizeDelta = new Vector2(800f, 450f);
        screenText.chatMessage = textObject.AddComponent<TextMeshProUGUI>();
        screenText.chatMessage.text = "Welcome back, team.";
        var grab = Solid("Static Grab Collider", screen, new Vector3(0f, 0f, 0.02f), new Vector3(0.9f, 0.55f, 0.04f),
            LayerMask.NameToLayer("StaticGrabObject"));
        grab.AddComponent<StaticGrabObject>();
        screenText.staticGrabCollider = grab;

        Empty("Truck Safety Spawn Point", truck, new Vector3(cx, 0.05f, cz + 1.2f)).gameObject.AddComponent<TruckSafetySpawnPoint>();
        Volume(truck, new Vector3(cx - 1.1f, 0.05f, cz - 2.3f), SemiFunc.itemVolume.small, false);
        Volume(truck, new Vector3(cx - 1.1f, 0.05f, cz - 1.6f), SemiFunc.itemVolume.small, false);
        Volume(truck, new Vector3(cx - 1.1f, 0.05f, cz - 0.9f), SemiFunc.itemVolume.small, false);
        Volume(truck, new Vector3(cx + 1.0f, 0.05f, cz - 2.0f), SemiFunc.itemVolume.medium, false);
        Volume(truck, new Vector3(cx + 1.0f, 0.05f, cz + 0.5f), SemiFunc.itemVolume.large, false);

        SpawnPoint = truck.TransformPoint(new Vector3(cx, 0.04f, cz + 2f));
    }

    /// <summary>A 20 x 20 m shop with eight small, two medium and one large shelf spot along its north wall.</summary>
    private static void BuildShop()
    {
        var shop = new GameObject("Shop").transform;
        Room(shop, new Vector3(20f, 4f, 20f));
        shop.gameObject.AddComponent<ShopManager>();
        Solid("Shelf", shop, new Vector3(0f, 0.45f, 8.5f), new Vector3(18f, 0.9f, 1f), 0);
        for (int i = 0; i < 8; i++)
        {
            Volume(shop, new Vector3(-7f + 2f * i, 0.9f, 8.5f), SemiFunc.itemVolume.small, true);
        }
        Volume(shop, new Vector3(-4f, 0f, 6f), SemiFunc.itemVolume.medium, true);
        Volume(shop, new Vector3(0f, 0f, 6f), SemiFunc.itemVolume.medium, true);
        Volume(shop, new Vector3(4f, 0f, 6f), SemiFunc.itemVolume.large, true);
        SpawnPoint = new Vector3(0f, 0f, -5f);
    }

    // ---- run and player ---------------------------------------------------------------------

    /// <summary>The game's managers and HUD, kept across levels.</summary>
    internal static void CreateManagers()
    {
        if (StatsManager.instance != null)
        {
            return;
        }
        // A player who enters the room later stands at the spawn point of the level being played, and is
        // sent where this game's player and (from the master's game) every grab object are now.
        PhotonNetwork.PlayerEntered = other =>
        {
            if (PlayerAvatar.instance != null)
            {
                SpawnPlayer(SpawnPoint, false, other.NickName, other.ActorNumber);
                PlayerAvatar.instance.SendPosition();
            }
            if (SemiFunc.IsMasterClient())
            {
                foreach (var grab in Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None))
                {
                    if (grab.photonView != null) grab.SendPhysics();
                }
            }
        };
        var managers = new GameObject("Game Managers");
        Object.DontDestroyOnLoad(managers);
        // Each game's first view, so it has the same id on every game of the room.
        managers.AddComponent<PhotonView>();
        managers.AddComponent<GameManager>();
        managers.AddComponent<GameDirector>();
        managers.AddComponent<RunManager>();
        managers.AddComponent<StatsManager>();
        managers.AddComponent<PunManager>();
        managers.AddComponent<ItemManager>();
        managers.AddComponent<LevelGenerator>();
        managers.AddComponent<InputManager>();
        managers.AddComponent<MenuManager>();
        managers.AddComponent<AudioManager>();

        var inventory = new GameObject("Inventory");
        inventory.SetActive(false);
        inventory.transform.SetParent(managers.transform, false);
        for (int i = 0; i < 3; i++)
        {
            Empty("Inventory Spot " + (i + 1), inventory.transform, Vector3.zero).gameObject.AddComponent<InventorySpot>();
        }
        inventory.AddComponent<Inventory>();
        inventory.SetActive(true);

        var icon = new GameObject("Semi Icon Maker");
        icon.transform.SetParent(managers.transform, false);
        icon.AddComponent<SemiIconMaker>();
        var iconCamera = new GameObject("Icon Camera").AddComponent<Camera>();
        iconCamera.transform.SetParent(icon.transform, false);
        iconCamera.enabled = false;
        icon.GetComponent<SemiIconMaker>().iconCamera = iconCamera;

        var hud = new GameObject("Game HUD", typeof(RectTransform));
        hud.transform.SetParent(managers.transform, false);
        hud.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        var info = new GameObject("Item Info Extra UI", typeof(RectTransform));
        info.transform.SetParent(hud.transform, false);
        var text = new GameObject("Item Info Text", typeof(RectTransform));
        text.transform.SetParent(info.transform, false);
        text.AddComponent<TextMeshProUGUI>().text = "";
        info.AddComponent<ItemInfoExtraUI>();
    }

    /// <summary>
    /// The local player at a point (moved there if it exists): body, bones, hand, camera, voice and
    /// death head. A teammate (not local) has no camera and no controller. In a room, the actor
    /// number gives the name, steam id and view ids (actor x 1000 + 1 to 3), so every game agrees.
    /// </summary>
    internal static PlayerAvatar SpawnPlayer(Vector3 position, bool local = true, string playerName = "Player", int actor = 0)
    {
        if (local && PlayerAvatar.instance != null)
        {
            PlayerAvatar.instance.transform.position = position;
            return PlayerAvatar.instance;
        }
        var player = new GameObject(local ? "Player" : "Player - " + playerName);
        player.SetActive(false);
        player.layer = LayerMask.NameToLayer("Player");
        player.transform.position = position;
        var body = player.AddComponent<Rigidbody>();
        body.mass = 1f;
        body.useGravity = false;
        body.constraints = RigidbodyConstraints.FreezeRotation;
        var capsule = player.AddComponent<CapsuleCollider>();
        capsule.center = new Vector3(0f, 0.9f, 0f);
        capsule.height = 1.8f;
        capsule.radius = 0.3f;
        bool online = SemiFunc.IsMultiplayer();
        if (online)
        {
            actor = local ? PhotonNetwork.LocalPlayer.ActorNumber : actor;
            playerName = local ? PhotonNetwork.LocalPlayer.NickName : playerName;
            player.AddComponent<PhotonView>().ViewID = actor * 1000 + 1;
        }
        else
        {
            player.AddComponent<PhotonView>();
        }

        if (local)
        {
            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetParent(player.transform, false);
            cameraObject.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            cameraObject.AddComponent<Camera>();
            // The game's camera has a post-processing layer holding the stack's resources.
            cameraObject.AddComponent<PostProcessLayer>().Init(_postResources ??= ScriptableObject.CreateInstance<PostProcessResources>());
            cameraObject.AddComponent<AudioListener>();
        }

        var visuals = Empty("Visuals", player.transform, Vector3.zero);
        visuals.gameObject.layer = LayerMask.NameToLayer(local ? "PlayerVisualsLocal" : "Player");
        var avatarVisuals = visuals.gameObject.AddComponent<PlayerAvatarVisuals>();
        var bot = Empty("ANIM BODY BOT", visuals, new Vector3(0f, 0.35f, 0f));
        avatarVisuals.legTwistTransform = Empty("ANIM LEG TWIST", bot, Vector3.zero);
        Visual("mesh_legs", avatarVisuals.legTwistTransform, new Vector3(0f, -0.175f, 0f), new Vector3(0.35f, 0.35f, 0.25f), visuals.gameObject.layer);
        var botScale = Empty("ANIM BODY BOT SCALE", bot, Vector3.zero);
        var spring = Empty("Player Spring Impulse - Body Bottom", botScale, Vector3.zero);
        Visual("mesh_body_bot", spring, new Vector3(0f, 0.2f, 0f), new Vector3(0.5f, 0.4f, 0.35f), visuals.gameObject.layer);
        // As in the game's model, the upper body turns about a point low in the chest, inside its mesh
        // (the plug-in's BodyCam fit takes the drawn part round that point for the chest).
        var top = Empty("ANIM BODY TOP", spring, new Vector3(0f, 0.5f, 0f));
        avatarVisuals.bodyTopUpTransform = top;
        var topScale = Empty("ANIM BODY TOP SCALE", top, Vector3.zero);
        Visual("mesh_body_top", topScale, new Vector3(0f, 0.15f, 0f), new Vector3(0.5f, 0.5f, 0.35f), visuals.gameObject.layer);
        var head = Empty("ANIM HEAD TOP", topScale, new Vector3(0f, 0.4f, 0f));
        Visual("mesh_head_top", head, new Vector3(0f, 0.15f, 0f), new Vector3(0.45f, 0.3f, 0.4f), visuals.gameObject.layer);
        Empty("Tumble", player.transform, new Vector3(0f, 0.9f, 0f)).gameObject.AddComponent<PlayerTumble>();

        var voice = Empty("Voice", player.transform, new Vector3(0f, 1.5f, 0f)).gameObject;
        // The voice is heard in the world, fading with distance.
        voice.AddComponent<AudioSource>().spatialBlend = 1f;
        voice.AddComponent<AudioLowPassLogic>();
        var voiceView = voice.AddComponent<PhotonView>();
        if (online)
        {
            voiceView.ViewID = actor * 1000 + 2;
        }
        voice.AddComponent<Recorder>();
        voice.AddComponent<Speaker>();
        voice.AddComponent<PlayerVoiceChat>();

        var added = player.AddComponent<PlayerAvatar>();
        added.isLocal = local;
        added.playerName = playerName;
        added.steamID = local ? "76561190000000001" : "765611900000" + (++_teammates).ToString("D5");
        if (local)
        {
            player.AddComponent<PlayerController>();
        }
        player.AddComponent<PhysGrabber>();
        player.AddComponent<PlayerPhysObjectStander>();
        player.SetActive(true);

        var avatar = player.GetComponent<PlayerAvatar>();
        avatar.playerDeathHead = DeathHead(avatar);
        if (online)
        {
            avatar.steamID = "765611900000" + actor.ToString("D5");
            avatar.playerDeathHead.GetComponent<PhotonView>().ViewID = actor * 1000 + 3;
        }
        return avatar;
    }

    /// <summary>The head that drops out when the player dies; hidden until then.</summary>
    private static PlayerDeathHead DeathHead(PlayerAvatar avatar)
    {
        var head = new GameObject("PlayerDeathHead");
        head.SetActive(false);
        head.layer = LayerMask.NameToLayer("PhysGrabObject");
        head.AddComponent<Rigidbody>().mass = 0.5f;
        head.AddComponent<PhotonView>();
        head.AddComponent<PhysGrabObject>();
        head.AddComponent<BoxCollider>().size = new Vector3(0.5f, 0.45f, 0.5f);
        foreach (var part in new[] { ("Head Top", "player_head_top", 0.1125f), ("Head Bottom", "player_head_bot", -0.1125f) })
        {
            var mesh = Empty(part.Item1, head.transform, new Vector3(0f, part.Item3, 0f)).gameObject;
            mesh.AddComponent<MeshFilter>().sharedMesh = BoxMesh(part.Item2, new Vector3(0.506f, 0.225f, 0.5f));
            mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        }
        var deathHead = head.AddComponent<PlayerDeathHead>();
        deathHead.playerAvatar = avatar;
        return deathHead;
    }
}

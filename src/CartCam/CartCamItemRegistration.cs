using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using REPOLib.Modules;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Interaction;
using UniversalCartHitch.Stacking;

namespace UniversalCartHitch.CartCam
{
    // Adds the CartCam Kit to the shop: a mountable security camera and its linked viewing
    // tablet, registered with REPOLib as two items that are copies of the game's small health
    // pack with their own models.
    //
    //   - only the camera is offered in the shop, on a roll against the configured shop chance;
    //   - buying a camera also records a tablet, and at every level start the tablets are set
    //     to match the cameras;
    //   - owned kits that the truck did not place are added to the truck's spawns.
    internal static class CartCamItemRegistration
    {
        internal const string CameraPrefabName = "Item CartCam";
        internal const string TabletPrefabName = "Item CartCam Tablet";

        private static GameObject _holder;          // inactive; hides the un-finished copies
        private static Item _camera;
        private static Item _tablet;

        internal static bool Registered { get; private set; }

        internal static Item CameraItem { get { return _camera; } }
        internal static Item TabletItem { get { return _tablet; } }

        // Set while OnPurchased records the tablet, so that purchase is not handled again.
        private static bool _addingTablet;
        // Set by ApplyShopChance when the camera is put on sale, cleared by ReportPlacement.
        private static bool _stockedThisVisit;

        // Called after StatsManager.LoadItemsFromFolder.
        internal static void Register(StatsManager stats)
        {
            // The game may call LoadItemsFromFolder more than once; this guard keeps the kit from
            // being built and registered a second time.
            if (Registered) { return; }
            try
            {
                // The values are copied into an array because the Find and FindShader helpers take
                // an array.
                var all = new Item[stats.itemDictionary.Count];
                stats.itemDictionary.Values.CopyTo(all, 0);

                // Both items are built from a copy of this game item.
                var source = StackerItemRegistration.Find(all, "Item Health Pack Small");
                // Every link of the prefab chain is checked, because Instantiate in Build needs
                // the prefab's GameObject.
                if (source == null || source.prefab == null || source.prefab.Prefab == null)
                {
                    UniversalCartHitch.Logger.LogError(
                        "CartCam Kit: the game item 'Item Health Pack Small' it is built from was not found. The CartCam Kit will not be available.");
                    return;
                }

                // Objects instantiated under this inactive holder are inactive in the hierarchy,
                // so their Awake and Start never run on the templates.
                _holder = new GameObject("UniversalCartHitch CartCam Templates");
                _holder.SetActive(false);
                // REPOLib keeps using the templates after scene loads, so the holder must survive
                // them.
                UnityEngine.Object.DontDestroyOnLoad(_holder);

                var shader = StackerItemRegistration.FindShader(all, source.prefab.Prefab);

                var camera = Build(source, shader, CameraPrefabName, "CartCam Kit",
                    "A security camera with a fisheye lens and a microphone, plus its own linked viewing tablet. Mount the camera, then watch and listen from anywhere.",
                    PluginConfig.KitPriceMin.Value, PluginConfig.KitPriceMax.Value,
                    (template, sh) =>
                    {
                        template.AddComponent<CartCamDevice>();
                        var holder = new GameObject("CartCam Camera Model");
                        holder.transform.SetParent(template.transform, false);
                        holder.layer = template.layer;
                        template.GetComponent<CartCamDevice>().Parts = CartCamModels.BuildCamera(holder.transform, sh);
                        FitCollider(template, CartCamModels.CameraColliderCenter, CartCamModels.CameraColliderSize);
                    });
                var tablet = Build(source, shader, TabletPrefabName, "CartCam Tablet",
                    "The viewing tablet that came with a CartCam Kit. It only shows its own camera.",
                    1f, 1f,
                    (template, sh) =>
                    {
                        var holder = new GameObject("CartCam Tablet Model");
                        holder.transform.SetParent(template.transform, false);
                        holder.layer = template.layer;
                        var screen = CartCamModels.BuildTablet(holder.transform, sh);
                        template.AddComponent<CartCamTablet>().Screen = screen;
                        FitCollider(template, CartCamModels.TabletColliderCenter, CartCamModels.TabletColliderSize);
                    });

                // If either item fails, Registered stays false, and every patch below then does
                // nothing. This holds even if the camera itself was already registered.
                if (camera == null || tablet == null) { return; }

                ForgetOldPackageIcon();
                _camera = camera;
                _tablet = tablet;
                Registered = true;
                // (The shop roll and the truck's persistence are driven by the patches below.)
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogError(string.Format("CartCam Kit: could not create the items: {0}", ex));
            }
        }

        private static Item Build(Item baseItem, Shader shader, string prefabName, string displayName, string description, float priceMin, float priceMax, Action<GameObject, Shader> addModel)
        {
            // The copy is made under the inactive holder, so it never runs as a live item.
            var template = UnityEngine.Object.Instantiate(baseItem.prefab.Prefab, _holder.transform);
            template.name = prefabName;
            StackerItemRegistration.Strip(template);
            addModel(template, shader);
            StackerItemRegistration.MakeUnbreakable(template);

            var itemAttributes = template.GetComponent<ItemAttributes>();
            if (itemAttributes == null)
            {
                UniversalCartHitch.Logger.LogError(
                    "CartCam Kit: the copied item has no ItemAttributes component; '" + displayName + "' will not be available.");
                return null;
            }

            // The ScriptableObject is copied so the changes below leave the game's own health pack
            // Item untouched.
            var item = UnityEngine.Object.Instantiate(baseItem);
            item.name = prefabName;
            item.itemName = displayName;
            item.itemNameLocalized = null;
            item.description = description;
            item.itemType = SemiFunc.itemType.tool;
            item.itemVolume = SemiFunc.itemVolume.small;
            item.itemSecretShopType = SemiFunc.itemSecretShopType.none;
            item.maxAmount = 6;                 // the team may own as many as six of each
            item.maxAmountInShop = 6;
            item.minPlayerCount = 1;
            item.maxPurchase = false;
            item.physicalItem = true;
            item.disabled = false;

            // The configured dollar range is turned into the game's value units
            // (dollars * 1000 / 4).
            var low = Mathf.Min(priceMin, priceMax);
            var high = Mathf.Max(priceMin, priceMax);
            // A swapped configuration still gives a valid range. For example, min 20 and max 10
            // become low 10 and high 20, so valueMax = 20 * 250 = 5000.
            var value = ScriptableObject.CreateInstance<Value>();
            value.name = "Value - " + displayName;
            value.valueMin = StackerItemRegistration.PriceToValueMin(low);
            value.valueMax = high * (1000f / 4f);   // = high * 250
            item.value = value;

            // Without this, the attributes would keep pointing at the health pack's Item.
            itemAttributes.item = item;

            var registration = Items.RegisterItem(itemAttributes);
            if (registration == null)
            {
                UniversalCartHitch.Logger.LogError(
                    "CartCam Kit: REPOLib refused to register '" + displayName + "' (see REPOLib's message above).");
                return null;
            }

            UniversalCartHitch.Logger.LogInfo("CartCam Kit: '" + displayName + "' registered with REPOLib as '" + registration.ResourcePath + "'.");
            return item;
        }

        // If an earlier package version left a cached inventory icon for the camera, delete it
        // once (together with the game's in-memory icon cache entry) so the game takes a new
        // one. A marker file records that this was done.
        private static void ForgetOldPackageIcon()
        {
            try
            {
                var folder = Path.Combine(Application.persistentDataPath, "Cache", "Icons", "Items");
                // The marker's name carries its own suffix. Renaming the suffix makes this
                // one-time reset run again on every install.
                var marker = Path.Combine(folder, CameraPrefabName.ToLowerInvariant() + ".uca-icon-v3");
                if (File.Exists(marker)) { return; }

                var cached = Path.Combine(folder, CameraPrefabName.ToLowerInvariant() + ".png");
                if (File.Exists(cached))
                {
                    File.Delete(cached);
                    UniversalCartHitch.Logger.LogInfo(
                        "CartCam Kit: removed the old cached inventory icon '" + cached + "' (icon framing changed); the game will take a new one.");
                }
                // The folder may not exist when no icon was ever cached. CreateDirectory does
                // nothing if it already exists.
                Directory.CreateDirectory(folder);
                File.WriteAllText(marker,
                    "Universal Cart Attachments: the CartCam inventory icon was reset once (it now always shows the real camera).");
                // The in-memory cache is keyed by prefab name. Removing the entry stops the game
                // from reusing the old icon in this session.
                ItemAttributes.iconCache.Remove(CameraPrefabName);
            }
            catch (Exception ex)
            {
                // If this fails before the marker is written, the reset is tried again at the next
                // startup.
                UniversalCartHitch.Logger.LogWarning("CartCam Kit: could not reset the cached inventory icon: " + ex.Message);
            }
        }

        // Fit the copied item's first solid box collider to the finished model. Every other
        // solid collider is switched off.
        internal static void FitCollider(GameObject template, Vector3 center, Vector3 size)
        {
            // includeInactive must be true, because the templates are inactive under the holder
            // and would otherwise return no colliders.
            var colliders = template.GetComponentsInChildren<Collider>(true);
            var fitted = false;
            foreach (var collider in colliders)
            {
                // Trigger colliders are left as they are; only solid ones are fitted or disabled.
                if (!collider.isTrigger)
                {
                    if (!fitted && collider is BoxCollider box)
                    {
                        var boxTransform = box.transform;
                        // The center is given in the template's space and is converted into the
                        // box's own local space.
                        box.center = boxTransform.InverseTransformPoint(template.transform.TransformPoint(center));

                        // The size is divided by the box's lossy scale so the world size comes out
                        // as asked. For example, a box scaled 2 under a template scaled 1 gets
                        // size 0.05 for a wanted 0.1. The 0.0001 floor avoids dividing by zero.
                        var parentScale = boxTransform.lossyScale;
                        var own = template.transform.lossyScale;
                        box.size = new Vector3(
                            size.x * own.x / Mathf.Max(0.0001f, Mathf.Abs(parentScale.x)),
                            size.y * own.y / Mathf.Max(0.0001f, Mathf.Abs(parentScale.y)),
                            size.z * own.z / Mathf.Max(0.0001f, Mathf.Abs(parentScale.z)));
                        fitted = true;
                        UniversalCartHitch.Logger.LogDebug("CartCam Kit: '" + template.name + "' collision box on '" + box.transform.name + "' fitted to the model.");
                    }
                    else
                    {
                        // This disables every later solid collider, including any further box
                        // colliders.
                        collider.enabled = false;
                    }
                }
            }
            // With no box collider found, the remaining solid colliders have all been disabled.
            if (!fitted)
            {
                UniversalCartHitch.Logger.LogWarning(
                    "CartCam Kit: '" + template.name + "' kept the copied item's collision shape (no box collider to fit).");
            }
        }

        // Runs after the shop has rebuilt its list of potential items. The tablet is never
        // offered on its own; the camera, if the game put it on the list, stays there only
        // on a roll against the configured shop chance.
        internal static void ApplyShopChance(ShopManager shop)
        {
            if (!Registered) { return; }
            // The flag is reset on every rebuild, so a roll from an earlier visit cannot make
            // ReportPlacement log.
            _stockedThisVisit = false;

            shop.potentialItems.RemoveAll(entry => entry == _tablet);

            // All camera entries are taken out. At most one is put back below, and only if the
            // game had listed it.
            var purged = shop.potentialItems.RemoveAll(entry => entry == _camera);
            if (purged == 0)
            {
                var ownedNow = Owned(CameraPrefabName);
                if (ownedNow >= _camera.maxAmountInShop)
                {
                    UniversalCartHitch.Logger.LogInfo(
                        string.Format("CartCam Kit: not offered this visit; the team already owns {0} (the most it can own is {1}).",
                            ownedNow, _camera.maxAmountInShop));
                }
                else
                {
                    UniversalCartHitch.Logger.LogInfo(
                        "CartCam Kit: not offered this visit; the game left it out because the team cannot afford it right now (it then only offers it 25% of the time).");
                }
                return;
            }

            // Another rule on top of the shop's own: the kit's [Shop Chance].
            var chance = PluginConfig.KitShopChance.Value;
            // Random.Range returns 0 or more, so a chance of 0 never puts the kit on sale. A
            // chance of 25 puts it on sale about one visit in four.
            var onSale = UnityEngine.Random.Range(0f, 100f) < chance;
            if (onSale)
            {
                // The camera is added back once, at the end of the list.
                shop.potentialItems.Add(_camera);
            }
            _stockedThisVisit = onSale;
            UniversalCartHitch.Logger.LogInfo(string.Format("CartCam Kit: shop stock roll ({0:F0}% chance): {1}.",
                chance, onSale ? "on sale this visit" : "not on sale this visit"));
        }

        // After the shop's shelves are filled: if the camera was put on sale, say whether it
        // got a shelf.
        internal static void ReportPlacement(ShopManager shop)
        {
            if (!Registered || !_stockedThisVisit) { return; }
            // The flag is cleared so each stocking is reported only once.
            _stockedThisVisit = false;

            // "Placed" is read as the camera no longer being on potentialItems after the shelves
            // were filled.
            var placed = !shop.potentialItems.Contains(_camera);
            UniversalCartHitch.Logger.LogInfo(placed
                ? "CartCam Kit: placed on a shop shelf."
                : "CartCam Kit: rolled on sale but the game found no free small shelf for it.");
        }

        // How many copies of the given item the team has bought.
        internal static int Owned(string prefabName)
        {
            var stats = StatsManager.instance;
            // This gives 0 when there is no StatsManager or no entry for the name.
            return stats != null ? stats.itemsPurchased.GetValueOrDefault(prefabName) : 0;
        }

        // When a camera is bought, the host also records its tablet, so the team owns the
        // camera and its tablet together.
        internal static void OnPurchased(string itemName)
        {
            // The tablet's own ItemPurchase call comes back through the same postfix;
            // _addingTablet makes it return here.
            if (!Registered || _addingTablet || itemName != CameraPrefabName) { return; }

            // Only the host records the tablet, so clients do not count it a second time.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            try
            {
                // The finally block clears the flag even if ItemPurchase throws. The exception
                // still leaves this method.
                _addingTablet = true;
                StatsManager.instance.ItemPurchase(TabletPrefabName);
            }
            finally
            {
                _addingTablet = false;
            }
            UniversalCartHitch.Logger.LogInfo(string.Format(
                "CartCam Kit persistence: PURCHASED a kit. The team now owns {0} camera(s) and {1} tablet(s).",
                Owned(CameraPrefabName), Owned(TabletPrefabName)));
        }

        // Every level start, on the host: a camera and its tablet are only ever owned as a
        // pair. If the save shows otherwise, the tablets are made to match the cameras, and
        // any tablet name beyond the cameras' count is forgotten too.
        internal static void Reconcile()
        {
            if (!Registered || !SemiFunc.IsMasterClientOrSingleplayer()) { return; }
            var stats = StatsManager.instance;
            if (stats == null) { return; }

            var cameras = Owned(CameraPrefabName);
            var tablets = Owned(TabletPrefabName);
            if (cameras != tablets)
            {
                // With no cameras, the tablet entry is removed rather than set to 0.
                if (cameras > 0)
                {
                    stats.itemsPurchased[TabletPrefabName] = cameras;
                }
                else
                {
                    stats.itemsPurchased.Remove(TabletPrefabName);
                }
                UniversalCartHitch.Logger.LogWarning(string.Format(
                    "CartCam Kit persistence: the team had {0} camera(s) but {1} tablet(s); tablets set to {2} so every camera has exactly one tablet.",
                    cameras, tablets, cameras));
            }
            var cameraNames = CartCamPairing.Keys(CameraPrefabName);
            var tabletNames = CartCamPairing.Keys(TabletPrefabName);
            // Tablet names from the highest index down to max(cameras, camera names) are removed.
            // For example, 5 tablet names, 2 cameras and 3 camera names remove indices 4 and 3.
            for (var index = tabletNames.Count - 1; index >= Mathf.Max(cameras, cameraNames.Count); index--)
            {
                stats.item.Remove(tabletNames[index]);
                stats.itemStatBattery.Remove(tabletNames[index]);
                UniversalCartHitch.Logger.LogInfo(
                    "CartCam Kit persistence: removed the spare tablet name '" + tabletNames[index] + "'.");
            }
            UniversalCartHitch.Logger.LogInfo(string.Format(
                "CartCam Kit persistence: LEVEL START. Team owns {0} kit(s).", cameras));
        }

        // After the truck's item spawns are chosen (host only): every owned camera and tablet
        // that the game did not place is added near the truck's safety spawn point.
        internal static void EnsureInTruck(PunManager pun, List<PunManager.ItemSpawn> spawns)
        {
            if (!Registered) { return; }
            try
            {
                // Tablets use row 1, so they land one row behind the cameras in row 0.
                EnsureOne(pun, spawns, _camera, "camera", 0);
                EnsureOne(pun, spawns, _tablet, "tablet", 1);
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogError(string.Format("CartCam Kit persistence: error while checking the truck: {0}", ex));
            }
        }

        /// <summary>
        /// row shifts the spawn backwards by 0.35 per row; index shifts it sideways by 0.35 per
        /// copy.
        /// </summary>
        private static void EnsureOne(PunManager pun, List<PunManager.ItemSpawn> spawns, Item item, string what, int row)
        {
            var items = ItemManager.instance;
            if (items == null) { return; }

            var owned = 0;
            // Ownership is counted from ItemManager.purchasedItems by Item reference, not from the
            // StatsManager counts.
            foreach (var purchased in items.purchasedItems) { if (purchased == item) { owned++; } }

            var placed = 0;
            if (spawns != null)
            {
                // What the game has already written into this level's spawn list.
                foreach (var spawn in spawns) { if (ReferenceEquals(spawn.prefab, item.prefab)) { placed++; } }
            }
            else
            {
                // No list to look at; ask the scene itself.
                placed = what == "camera" ? UnityEngine.Object.FindObjectsByType<CartCamDevice>(FindObjectsSortMode.None).Length : UnityEngine.Object.FindObjectsByType<CartCamTablet>(FindObjectsSortMode.None).Length;
            }

            // A negative value means the game placed more than are owned; nothing is removed then.
            var missing = owned - placed;
            UniversalCartHitch.Logger.LogInfo(string.Format(
                "CartCam Kit persistence: {0} {1}(s) due in the truck; the game placed {2}.", owned, what, placed));
            if (missing <= 0) { return; }

            var safetyPoint = TruckSafetySpawnPoint.instance;
            if (safetyPoint == null)
            {
                UniversalCartHitch.Logger.LogWarning(string.Format(
                    "CartCam Kit persistence: {0} {1}(s) could not be placed and the truck's spawn point was not found. They remain owned and will come back next level.", missing, what));
                return;
            }
            // Each copy sits 0.4 up from the safety point. For example, the third tablet (index 2,
            // row 1) is 0.7 to the right and 0.35 back.
            for (var index = 0; index < missing; index++)
            {
                var spawn = new PunManager.ItemSpawn
                {
                    prefab = item.prefab,
                    position = safetyPoint.transform.position + Vector3.up * 0.4f
                             + safetyPoint.transform.right * (0.35f * index)
                             - safetyPoint.transform.forward * (0.35f * row),
                    rotation = safetyPoint.transform.rotation
                };
                // With a list, the spawn joins the game's pending spawns; without one, it is
                // applied at once.
                if (spawns != null) { spawns.Add(spawn); }
                else { pun.ItemSpawnApply(spawn); }
            }
            UniversalCartHitch.Logger.LogWarning(string.Format(
                "CartCam Kit persistence: no free truck shelf for {0} {1}(s); placed on the truck floor instead.", missing, what));
        }

        // Host only: count one more kit as owned and spawn a camera and a tablet a little way
        // in front of the player.
        internal static void DebugSpawnKit()
        {
            if (!Registered)
            {
                UniversalCartHitch.Logger.LogWarning("CartCam Kit test spawn: the items are not registered (see the error at startup).");
                return;
            }
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                InteractionPrompt.Notify("Only the host can spawn a test CartCam Kit", 2.5f);
                return;
            }
            if (SemiFunc.RunIsShop() || SemiFunc.RunIsArena() || SemiFunc.MenuLevel())
            {
                InteractionPrompt.Notify("Spawn a test CartCam Kit inside a level or the truck", 2.5f);
                return;
            }
            var camera = Camera.main;
            if (camera == null || PlayerController.instance == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
            {
                return;
            }
            try
            {
                // Counting the new copies as owned first is what a purchase does too.
                StatsManager.instance.itemsPurchased[CameraPrefabName] = Owned(CameraPrefabName) + 1;
                // Both counts are raised together so Reconcile finds them equal. Setting the
                // counts directly does not run ItemPurchase, so OnPurchased does not add another
                // tablet.
                StatsManager.instance.itemsPurchased[TabletPrefabName] = Owned(TabletPrefabName) + 1;

                // The forward vector is flattened so the camera spawns facing level, whatever the
                // player's pitch.
                var flat = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up);
                var position = camera.transform.position + camera.transform.forward * 1.3f;
                var offset = camera.transform.right * 0.3f;
                var spawnedCamera = Items.SpawnItem(_camera, position - offset, Quaternion.LookRotation(flat));
                var spawnedTablet = Items.SpawnItem(_tablet, position + offset, Quaternion.identity);
                UniversalCartHitch.Logger.LogInfo(string.Format(
                    "CartCam Kit test spawn: camera {0}, tablet {1}. Team now owns {2} kit(s).",
                    spawnedCamera != null ? "created" : "NOT created", spawnedTablet != null ? "created" : "NOT created",
                    Owned(CameraPrefabName)));
                InteractionPrompt.Notify("Test CartCam Kit spawned (now owned like a bought one)", 2.5f);
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogError(string.Format("CartCam Kit test spawn failed: {0}", ex));
            }
        }
    }

    // Wiring for CartCamItemRegistration - see its header comment.
    [HarmonyPatch]
    internal static class CartCamKitPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StatsManager), "LoadItemsFromFolder")]
        private static void LoadItemsFromFolder_Postfix(StatsManager __instance)
        {
            CartCamItemRegistration.Register(__instance);
        }

        // The shop's lists are the host's to build.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ShopManager), "GetAllItemsFromStatsManager")]
        private static void GetAllItemsFromStatsManager_Postfix(ShopManager __instance)
        {
            // This postfix also runs on clients, which must not roll or change the list.
            if (SemiFunc.IsNotMasterClient()) { return; }
            CartCamItemRegistration.ApplyShopChance(__instance);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PunManager), "ShopPopulateItemVolumes", new Type[] { typeof(List<PunManager.ItemSpawn>) })]
        private static void ShopPopulateItemVolumes_Postfix()
        {
            if (ShopManager.instance != null)
            {
                // On clients _stockedThisVisit is never set, so this call does nothing there.
                CartCamItemRegistration.ReportPlacement(ShopManager.instance);
            }
        }

        // Buying a camera also records its tablet.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(StatsManager), "ItemPurchase")]
        private static void ItemPurchase_Postfix(string itemName)
        {
            CartCamItemRegistration.OnPurchased(itemName);
        }

        // Level start: keep the tablets in step with the cameras before the items are set up.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemManager), "ItemsInitialize", new Type[] { typeof(List<PunManager.ItemSpawn>) })]
        private static void ItemsInitialize_Prefix()
        {
            // As a prefix, this fixes the counts before ItemsInitialize reads them for the level.
            CartCamItemRegistration.Reconcile();
        }

        // After the truck's spawns are chosen, add the owned kits the game did not place.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(PunManager), "TruckPopulateItemVolumes", new Type[] { typeof(List<PunManager.ItemSpawn>) })]
        private static void TruckPopulateItemVolumes_Postfix(PunManager __instance, List<PunManager.ItemSpawn> _spawns)
        {
            if (SemiFunc.IsNotMasterClient()) { return; }
            CartCamItemRegistration.EnsureInTruck(__instance, _spawns);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(RunManager), "ChangeLevel")]
        private static void ChangeLevel_Prefix()
        {
            // Views and feeds are shut down before the level is torn down.
            CartCamInteraction.CloseViewer("the level is ending");
            CartCamVanView.Close("the level is ending");
            CartCamFeeds.Reset();
        }

        // While a camera view uses the scroll wheel, the game does not get it for pulling
        // and pushing.
        [HarmonyPostfix]
        [HarmonyPatch(typeof(InputManager), "KeyPullAndPush")]
        private static void KeyPullAndPush_Postfix(ref float __result)
        {
            if (CartCamInteraction.ConsumesScroll || CartCamVanView.IsOpen) { __result = 0; }
        }

        // The render-pose bracket around the game's icon capture. A Finalizer, so the pose
        // is always closed, even when the capture throws.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemAttributes), "IconCapture")]
        private static void IconCapture_Prefix(ItemAttributes __instance, SemiIconMaker _iconMaker, out CartCamDevice __state)
        {
            __state = __instance.GetComponent<CartCamDevice>();
            if (__state != null) { __state.BeginIconPose(_iconMaker); }
        }

        [HarmonyFinalizer]
        [HarmonyPatch(typeof(ItemAttributes), "IconCapture")]
        private static void IconCapture_Finalizer(CartCamDevice __state)
        {
            if (__state != null) { __state.EndIconPose(); }
        }

        // A mounted camera cannot be put into the inventory: the equip request is refused.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemEquippable), "RequestEquip")]
        private static bool RequestEquip_Prefix(ItemEquippable __instance)
        {
            var device = __instance.GetComponent<CartCamDevice>();
            // Returning true lets the original RequestEquip run.
            if (device == null || !device.Mounted) { return true; }

            InteractionPrompt.Notify("Take the CartCam down before storing it", 2.5f);
            return false;
        }

        // The host refuses the same request when it arrives by RPC.
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
        private static bool RPC_RequestEquip_Prefix(ItemEquippable __instance)
        {
            var device = __instance.GetComponent<CartCamDevice>();
            // Only the host refuses; on clients the original method always runs.
            if (device == null || !device.Mounted || !SemiFunc.IsMasterClientOrSingleplayer()) { return true; }

            UniversalCartHitch.Logger.LogInfo("Inventory request for '" + __instance.name + "' refused: that CartCam is mounted.");
            return false;
        }
    }
}

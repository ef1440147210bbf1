using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;
using Object = UnityEngine.Object;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Interaction;

namespace UniversalCartHitch.Stacking;

    // THE PURCHASABLE ITEM, BUILT FROM A COPY OF A GAME ITEM'S PREFAB
    // ---------------------------------------------------------------
    // The stacker is built by copying an existing game item's prefab, so it
    // keeps that item's networking, grabbing and impact components. The copy
    // then loses the base item's own behaviour script, its decoration (meshes,
    // particles, lights) is removed and replaced with the stacker's own model,
    // and the shop name, price, volume and rules are rewritten. The result is
    // registered with REPOLib as a shop item.
    //
    // The impact detector on the copy is told not to destroy the object, so it
    // cannot break while it is carried or bumped.
internal static class StackerItemRegistration
{
    /// <summary>
    /// The shop and the spawn code find the stacker by this name; OwnedCount reads the purchase
    /// stats under it too, so renaming it loses count of stackers already bought.
    /// </summary>
    internal const string PrefabName = "Item Cart Stacker";
    internal const string DisplayName = "Cart Stacker";
    internal const string BasePrefabName = "Item Health Pack Small";

    // C.A.R.T.'s prefab, used only to find the shader its cabinets are drawn with.
    private const string CartPrefabName = "Item Cart Medium";

    // Divisor used when turning a configured shop price into an item value.
    internal const float ShopValueMultiplier = 4f;

    /// <summary>
    /// Inactive and kept across scene loads. The template copy sits under it, so it never shows in
    /// a level, and Unity does not wake the copy's components.
    /// </summary>
    private static GameObject _holder;
    private static Item? _item;

    // True only when the last shop stock roll put the stacker on sale.
    private static bool _stockedThisVisit;

    internal static bool Registered { get; private set; }

    internal static void Register(StatsManager stats)
    {
        // Only a successful registration sets Registered, so a failed attempt can run again on a
        // later call.
        if (Registered)
        {
            return;
        }

        try
        {
            var catalogue = new Item[stats.itemDictionary.Count];
            stats.itemDictionary.Values.CopyTo(catalogue, 0);

            var baseItem = Find(catalogue, BasePrefabName);
            if (baseItem == null || baseItem.prefab == null || baseItem.prefab.Prefab == null)
            {
                UniversalCartHitch.Logger.LogError(
                    $"Cart Stacker: the game item '{BasePrefabName}' it is built from was not found " +
                    $"({catalogue.Length} items looked at). The Cart Stacker will not be available.");
                return;
            }

            var basePrefab = baseItem.prefab.Prefab;
            _holder = new GameObject("UniversalCartHitch Item Templates");
            // Deactivated before the copy is made, so the base item's scripts on the copy never
            // run.
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);

            var template = Object.Instantiate(basePrefab, _holder.transform);
            template.name = PrefabName;

            // The model is drawn with the shader of C.A.R.T.'s mesh so the two
            // match; only the shader is taken, never the mesh.
            var shader = FindShader(catalogue, basePrefab);

            // Strip runs before the model is added: it removes any child with a mesh renderer, and
            // would otherwise delete the stacker's own model.
            Strip(template);

            var model = new GameObject("Cart Stacker Model");
            model.transform.SetParent(template.transform, false);
            StackerModel.BuildItem(model.transform, shader);

            template.AddComponent<CartStackerItem>();
            MakeUnbreakable(template);

            var attributes = template.GetComponent<ItemAttributes>();
            if (attributes == null)
            {
                UniversalCartHitch.Logger.LogError("Cart Stacker: the copied item has no ItemAttributes component. The Cart Stacker will not be available.");
                return;
            }

            // A copy of the base Item asset, so the changes below leave the health pack's own shop
            // entry untouched.
            var item = Object.Instantiate(baseItem);
            item.name = PrefabName;
            item.itemName = DisplayName;
            item.itemNameLocalized = null;
            item.description = "Bolts onto the side of a C.A.R.T. so a second cart of the same type can be locked on top.";
            item.itemType = SemiFunc.itemType.tool;
            item.itemVolume = SemiFunc.itemVolume.small;
            item.itemSecretShopType = SemiFunc.itemSecretShopType.none;
            item.maxAmount = 4;
            item.maxAmountInShop = 2;
            item.minPlayerCount = 1;
            item.maxPurchase = false;
            item.physicalItem = true;
            item.disabled = false;

            // The item gets its own Value asset so it does not share the base
            // item's price range. The configured prices may be given in either
            // order.
            var lowestPrice = Mathf.Min(PluginConfig.StackerPriceMin.Value, PluginConfig.StackerPriceMax.Value);
            var highestPrice = Mathf.Max(PluginConfig.StackerPriceMin.Value, PluginConfig.StackerPriceMax.Value);

            var value = ScriptableObject.CreateInstance<Value>();
            value.name = "Value - Cart Stacker";
            // Example with prices 5 and 8: valueMin = (4 × 1000 + 1) / 4 = 1000.25 and valueMax =
            // 8 × 1000 / 4 = 2000.
            value.valueMin = PriceToValueMin(lowestPrice);
            value.valueMax = highestPrice * 1000f / ShopValueMultiplier;
            item.value = value;

            // RegisterItem is given only the attributes, so the new item must be attached to them
            // first.
            attributes.item = item;

            var prefab = Items.RegisterItem(attributes);
            if (prefab == null)
            {
                UniversalCartHitch.Logger.LogError("Cart Stacker: REPOLib refused to register the item (see REPOLib's message above).");
                return;
            }

            // Set only after REPOLib accepts the item; every other method does nothing while these
            // are unset.
            _item = item;
            Registered = true;

            UniversalCartHitch.Logger.LogInfo(
                $"Cart Stacker: shop item registered with REPOLib as '{prefab.ResourcePath}' (built from '{basePrefab.name}').");
        }
        catch (Exception exception)
        {
            UniversalCartHitch.Logger.LogError($"Cart Stacker: could not create the shop item: {exception}");
        }
    }

    // Spawns one in front of the local player, so it can be examined and
    // thrown without a shop trip. Host only.
    internal static void DebugSpawn()
    {
        if (!Registered || _item == null)
        {
            UniversalCartHitch.Logger.LogWarning("Cart Stacker test spawn: the shop item is not registered (see the error at startup).");
            return;
        }

        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            UniversalCartHitch.Logger.LogInfo("Cart Stacker test spawn: only the host can spawn items.");
            InteractionPrompt.Notify("Only the host can spawn a test item", 2.5f);
            return;
        }

        var camera = Camera.main;
        if (camera == null || PlayerController.instance == null || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            UniversalCartHitch.Logger.LogInfo("Cart Stacker test spawn: ignored, no level is loaded.");
            return;
        }

        try
        {
            // 1.5 units along the camera's view, so the item appears where the player is looking.
            var position = camera.transform.position + camera.transform.forward * 1.5f;
            var spawned = Items.SpawnItem(_item, position, Quaternion.identity);
            UniversalCartHitch.Logger.LogInfo(spawned != null
                ? $"Cart Stacker test spawn: created '{spawned.name}' in front of the player."
                : "Cart Stacker test spawn: REPOLib did not create the item (see its message above).");
        }
        catch (Exception exception)
        {
            UniversalCartHitch.Logger.LogError($"Cart Stacker test spawn failed: {exception}");
        }
    }

    // valueMin for the lowest shop price. The price is clamped to at least 1,
    // and the +1 keeps the value just above the step below it so floating-point
    // rounding does not show a lower price than configured.
    internal static float PriceToValueMin(float lowestPrice)
    {
        // A price of 0 or less is treated as 1: (0 × 1000 + 1) / 4 = 0.25.
        var price = Mathf.Max(1f, lowestPrice);
        return ((price - 1f) * 1000f + 1f) / ShopValueMultiplier;
    }

    // Called after the shop has placed its items; reports whether the
    // stacker, if it was on sale, found a shelf.
    internal static void ReportPlacement(ShopManager shop)
    {
        if (!Registered || _item == null || !_stockedThisVisit)
        {
            return;
        }

        // Cleared on the first report, so a second call without a new stock roll logs nothing.
        _stockedThisVisit = false;
        // Treated as placed when the game has taken it out of potentialItems.
        var placed = !shop.potentialItems.Contains(_item);

        UniversalCartHitch.Logger.LogInfo(
            $"Cart Stacker: {(placed ? "placed on a shop shelf" : "rolled on sale but the game found no free small shelf for it")}.");
    }

    // Called before the shop places its items. The stacker is withdrawn from
    // the candidate list and added back only if the configured chance says so.
    internal static void ApplyShopChance(ShopManager shop)
    {
        if (!Registered || _item == null)
        {
            return;
        }

        // Reset before the early returns, so a roll from an earlier visit is never reported for
        // this one.
        _stockedThisVisit = false;
        // Every copy is removed and at most one is put back. If the game did not offer the stacker
        // this visit, no roll is made.
        var removed = shop.potentialItems.RemoveAll(entry => entry == _item);
        if (removed == 0)
        {
            return;
        }

        var chance = PluginConfig.StackerShopChance.Value;
        // The chance is a percentage: 25 stocks it on about one visit in four, and 0 or less never
        // does.
        var stocked = UnityEngine.Random.Range(0f, 100f) < chance;
        if (stocked)
        {
            shop.potentialItems.Add(_item);
        }

        _stockedThisVisit = stocked;
        UniversalCartHitch.Logger.LogInfo($"Cart Stacker: shop stock roll ({chance:F0}% chance): {(stocked ? "on sale this visit" : "not on sale this visit")}.");
    }

    // Number of stackers the team has bought, as recorded by the game's stats.
    internal static int OwnedCount()
    {
        var stats = StatsManager.instance;
        // 0 when the stacker was never bought or no stats exist.
        return stats != null ? stats.itemsPurchased.GetValueOrDefault(PrefabName, 0) : 0;
    }

    internal static void OnPurchased(string itemName)
    {
        if (itemName != PrefabName)
        {
            return;
        }

        UniversalCartHitch.Logger.LogInfo($"Cart Stacker persistence: PURCHASED. The team now owns {OwnedCount()}.");
    }

    // Called on the host at level start. Compares the stackers due in the truck
    // with the ones the game actually placed, and puts any missing ones on the
    // truck floor, either through the game's spawn list or directly.
    internal static void EnsureInTruck(PunManager pun, System.Collections.Generic.List<PunManager.ItemSpawn>? spawns)
    {
        if (!Registered || _item == null)
        {
            return;
        }

        try
        {
            var itemManager = ItemManager.instance;
            if (itemManager == null)
            {
                return;
            }

            // Used only in the log; the top-up below depends only on the queued and placed counts.
            var owned = OwnedCount();
            var alreadyQueued = 0;
            foreach (var queued in itemManager.purchasedItems)
            {
                if (queued == _item)
                {
                    alreadyQueued++;
                }
            }

            int placed;
            if (spawns != null)
            {
                placed = 0;
                foreach (var spawn in spawns)
                {
                    // Compared by reference, so only spawns using this exact prefab asset are
                    // counted.
                    if (ReferenceEquals(spawn.prefab, _item.prefab))
                    {
                        placed++;
                    }
                }
            }
            else
            {
                // Without a spawn list, every stacker already present in the scene counts as
                // placed.
                placed = Object.FindObjectsByType<CartStackerItem>(FindObjectsSortMode.None).Length;
            }

            UniversalCartHitch.Logger.LogInfo(
                $"Cart Stacker persistence: LEVEL START. Team owns {owned}; {alreadyQueued} due in the truck; the game placed {placed}.");

            // Example: 3 due and 1 placed gives 2 to add. When the game placed as many as were
            // due, or more, nothing is added.
            var toAdd = alreadyQueued - placed;
            if (toAdd <= 0)
            {
                return;
            }

            var truckSpawn = TruckSafetySpawnPoint.instance;
            if (truckSpawn == null)
            {
                UniversalCartHitch.Logger.LogWarning(
                    $"Cart Stacker persistence: {toAdd} could not be placed and the truck's spawn point was not found. They remain owned and will be tried again next level.");
                return;
            }

            for (var i = 0; i < toAdd; i++)
            {
                var spawn = new PunManager.ItemSpawn
                {
                    prefab = _item.prefab,
                    position = truckSpawn.transform.position + Vector3.up * 0.4f + truckSpawn.transform.right * (0.3f * i),
                    rotation = truckSpawn.transform.rotation
                };

                if (spawns != null)
                {
                    // Added to the game's own spawn list, which is applied
                    // after this point.
                    spawns.Add(spawn);
                }
                else
                {
                    pun.ItemSpawnApply(spawn);
                }
            }

            UniversalCartHitch.Logger.LogWarning(
                $"Cart Stacker persistence: the game had no free shelf spot for {toAdd}; placed {(toAdd == 1 ? "it" : "them")} on the truck floor instead.");
        }
        catch (Exception exception)
        {
            UniversalCartHitch.Logger.LogError($"Cart Stacker persistence: error while checking the truck: {exception}");
        }
    }

    /// <summary>
    /// Matches the Item asset's name or its prefab's name. Null entries are skipped, the first
    /// match wins, and the result is null if nothing matches.
    /// </summary>
    internal static Item? Find(Item[] items, string prefabName)
    {
        foreach (var item in items)
        {
            if (item == null)
            {
                continue;
            }

            if (item.name == prefabName)
            {
                return item;
            }

            if (item.prefab != null && item.prefab.PrefabName == prefabName)
            {
                return item;
            }
        }

        return null;
    }

    // The shader behind C.A.R.T.'s cabinets, taken from its own prefab so the
    // two match. Falls back to the base item's material only if C.A.R.T. cannot
    // be found.
    internal static Shader FindShader(Item[] items, GameObject basePrefab)
    {
        try
        {
            var cart = Find(items, CartPrefabName);
            var cartPrefab = cart != null && cart.prefab != null ? cart.prefab.Prefab : null;
            var cartComponent = cartPrefab != null ? cartPrefab.GetComponent<PhysGrabCart>() : null;
            if (cartComponent != null && cartComponent.cartMesh != null && cartComponent.cartMesh.sharedMaterial != null)
            {
                return cartComponent.cartMesh.sharedMaterial.shader;
            }
        }
        catch (Exception exception)
        {
            UniversalCartHitch.Logger.LogDebug($"Cart Stacker: could not read the cart's shader ({exception.Message}); using the base item's.");
        }

        foreach (var renderer in basePrefab.GetComponentsInChildren<MeshRenderer>(false))
        {
            if (renderer.sharedMaterial != null)
            {
                return renderer.sharedMaterial.shader;
            }
        }

        return Shader.Find("Standard");
    }

    // Turns off the copied item's health and its destroy-on-impact behaviour.
    internal static void MakeUnbreakable(GameObject template)
    {
        var valuable = template.GetComponent<NotValuableObject>();
        if (valuable != null)
        {
            valuable.hasHealth = false;
            valuable.healthDestroy = false;
        }

        var detector = template.GetComponent<PhysGrabObjectImpactDetector>();
        if (detector != null)
        {
            detector.destroyDisable = true;
            detector.destroyDisableTeleport = true;
        }
    }

    // Removes everything that belonged to the source item but is not part of
    // the stacker: its own behaviour scripts and its decoration children.
    internal static void Strip(GameObject template)
    {
        var healthPack = template.GetComponent<ItemHealthPack>();
        if (healthPack != null)
        {
            // DestroyImmediate rather than Destroy: a deferred destroy would leave these parts in
            // place while the rest of the template is still being built.
            Object.DestroyImmediate(healthPack);
        }

        var itemToggle = template.GetComponent<ItemToggle>();
        if (itemToggle != null)
        {
            Object.DestroyImmediate(itemToggle);
        }

        // Children with colliders or cameras, and the equip cube, are kept.
        for (var i = template.transform.childCount - 1; i >= 0; i--)
        {
            var child = template.transform.GetChild(i);
            if (child.GetComponentInChildren<Collider>(true) != null
                || child.GetComponentInChildren<Camera>(true) != null
                || child.name == "ItemEquipCube")
            {
                continue;
            }

            // Only the source item's own decoration is removed; empty children
            // are left alone.
            var isDecoration = child.GetComponentInChildren<MeshRenderer>(true) != null
                || child.GetComponentInChildren<ParticleSystem>(true) != null
                || child.GetComponentInChildren<Light>(true) != null;
            // Only children holding a renderer, particles or a light count as decoration; empty
            // children are left in place.
            if (isDecoration)
            {
                UniversalCartHitch.Logger.LogDebug($"Cart Stacker: removed '{child.name}' from the copied item.");
                Object.DestroyImmediate(child.gameObject);
            }
        }
    }
}

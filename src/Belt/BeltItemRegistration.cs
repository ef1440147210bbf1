/*
 * Creates the Belt Connector shop item by cloning an existing small game item's prefab and Item
 * asset, replacing its visuals with the belt model and registering the result with REPOLib. The
 * other methods here return early while Registered is false, so Register must succeed first. On
 * each shop visit ApplyShopChance rolls whether the belt stays in the shop's candidate list and
 * sets _stockedThisVisit. ReportPlacement reads that flag after the shelves are filled and logs
 * whether the belt was placed. DebugSpawn spawns one through REPOLib for testing.
 */
using System;
using Stacking = UniversalCartHitch.Stacking;
using REPOLib.Modules;
using UniversalCartHitch.Interaction;
using UnityEngine;

namespace UniversalCartHitch.Belt
{
    // The Belt Connector's identity as a shop item: a copy of a small health pack
    // with the belt model and behaviour, registered with REPOLib.
    internal static class BeltItemRegistration
    {
        internal const string PrefabName = "Item Belt Connector";
        internal const string DisplayName = "Belt Connector";

        private static GameObject _holder;
        private static Item _item;
        /// <summary>
        /// Set only when this visit's roll put the belt on sale, and cleared by ReportPlacement so
        /// each visit is reported once.
        /// </summary>
        private static bool _stockedThisVisit;

        /// <summary>
        /// Becomes true only after REPOLib accepts the item; any earlier failure leaves it false,
        /// and a later call runs the whole registration again.
        /// </summary>
        internal static bool Registered { get; private set; }

        internal static void Register(StatsManager stats)
        {
            if (Registered)
                return;

            try
            {
                // The dictionary values are copied into an array for the StackerItemRegistration
                // lookup helpers.
                var items = new Item[stats.itemDictionary.Count];
                stats.itemDictionary.Values.CopyTo(items, 0);

                Item template = Stacking.StackerItemRegistration.Find(items, "Item Health Pack Small");
                if (template == null || template.prefab == null
                    || template.prefab.Prefab == null)
                {
                    UniversalCartHitch.Logger.LogError("Belt Connector: the game item 'Item Health Pack Small' it is built from was not found. The Belt Connector will not be available.");
                    return;
                }
                GameObject templatePrefab = template.prefab.Prefab;

                // An inactive holder keeps the copied prefab out of the scene.
                _holder = new GameObject("UniversalCartHitch Belt Template");
                // Instantiating under an inactive parent leaves the copy inactive in the
                // hierarchy, so it never runs or shows in a scene; DontDestroyOnLoad keeps it
                // across level loads.
                _holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_holder);

                GameObject prefab = UnityEngine.Object.Instantiate(templatePrefab, _holder.transform);
                prefab.name = PrefabName;

                // The shader is read from the original template prefab, not the copy that Strip
                // changes next, and is then handed to BeltModel for the new visuals.
                Shader sourceShader = Stacking.StackerItemRegistration.FindShader(items, templatePrefab);
                Stacking.StackerItemRegistration.Strip(prefab);

                var visualHolder = new GameObject("Belt Connector Model");
                visualHolder.transform.SetParent(prefab.transform, false);
                BeltModel.BuildItem(visualHolder.transform, sourceShader);
                prefab.AddComponent<BeltConnectorItem>();
                Stacking.StackerItemRegistration.MakeUnbreakable(prefab);

                ItemAttributes attributes = prefab.GetComponent<ItemAttributes>();
                // REPOLib registers through this component's item field, so without it there is
                // nothing to register.
                if (attributes == null)
                {
                    UniversalCartHitch.Logger.LogError("Belt Connector: the copied item has no ItemAttributes component. The Belt Connector will not be available.");
                    return;
                }

                // The Item asset is cloned too, leaving the template's own Item unchanged; the
                // fields below make the copy a small tool with at most one in the shop.
                Item item = UnityEngine.Object.Instantiate(template);
                item.name = PrefabName;
                item.itemName = DisplayName;
                item.itemNameLocalized = null;
                item.description = "A towing harness you wear. Hook its rope to a C.A.R.T. or vehicle and drag it behind you.";
                item.itemType = SemiFunc.itemType.tool;
                item.itemVolume = SemiFunc.itemVolume.small;
                item.itemSecretShopType = SemiFunc.itemSecretShopType.none;
                item.maxAmount = 6;
                item.maxAmountInShop = 1;
                item.minPlayerCount = 1;
                item.maxPurchase = false;
                item.physicalItem = true;
                item.disabled = false;

                // Min and max are put in order if the config gives them reversed: a min of 5 and a
                // max of 3 become 3 and 5.
                float priceMin = Mathf.Min(
                    Configuration.PluginConfig.BeltPriceMin.Value,
                    Configuration.PluginConfig.BeltPriceMax.Value);
                float priceMax = Mathf.Max(
                    Configuration.PluginConfig.BeltPriceMin.Value,
                    Configuration.PluginConfig.BeltPriceMax.Value);
                var spawnValue = ScriptableObject.CreateInstance<Value>();
                spawnValue.name = "Value - Belt Connector";
                spawnValue.valueMin = Stacking.StackerItemRegistration.PriceToValueMin(priceMin);
                // valueMax is priceMax times 1000 divided by
                // StackerItemRegistration.ShopValueMultiplier, while valueMin goes through
                // PriceToValueMin instead.
                spawnValue.valueMax = priceMax * 1000.0f / Stacking.StackerItemRegistration.ShopValueMultiplier;
                item.value = spawnValue;

                attributes.item = item;
                // A null result means REPOLib rejected the item; _item and Registered are set only
                // after this check passes.
                PrefabRef registered = Items.RegisterItem(attributes);
                if (registered == null)
                {
                    UniversalCartHitch.Logger.LogError("Belt Connector: REPOLib refused to register the item (see REPOLib's message above).");
                    return;
                }
                _item = item;
                Registered = true;

                UniversalCartHitch.Logger.LogInfo($"Belt Connector: shop item registered with REPOLib as '{registered.ResourcePath}'.");
            }
            catch (Exception e)
            {
                UniversalCartHitch.Logger.LogError($"Belt Connector: could not create the shop item: {e}");
            }
        }

        // After the shop filled its shelves: the game removes placed items from the
        // potential list, so a remaining entry means no free shelf was found.
        internal static void ReportPlacement(ShopManager shop)
        {
            if (!Registered || _item == null || !_stockedThisVisit)
                return;

            _stockedThisVisit = false;
            // This relies on ApplyShopChance having run earlier in the same visit to set
            // _stockedThisVisit.
            bool placed = !shop.potentialItems.Contains(_item);
            UniversalCartHitch.Logger.LogInfo("Belt Connector: "
                + (placed ? "placed on a shop shelf" : "rolled on sale but the game found no free small shelf for it")
                + ".");
        }

        // Rolls the configured chance of the belt being on sale this shop visit.
        internal static void ApplyShopChance(ShopManager shop)
        {
            if (!Registered || _item == null)
                return;

            _stockedThisVisit = false;
            // Every copy of the belt is removed from the candidates first; if there was none, the
            // shop was not offering it this visit and the roll is skipped.
            int removed = shop.potentialItems.RemoveAll(entry => entry == _item);
            if (removed == 0)
                return;

            float chance = Configuration.PluginConfig.BeltShopChance.Value;
            // Range(0, 100) is compared with the percentage: with a chance of 25, a roll of 18.4
            // puts the belt on sale and 62.0 does not, and a chance of 0 never does. At most one
            // entry is added back.
            bool onSale = UnityEngine.Random.Range(0f, 100f) < chance;
            if (onSale)
                shop.potentialItems.Add(_item);
            _stockedThisVisit = onSale;
            UniversalCartHitch.Logger.LogInfo(
                $"Belt Connector: shop stock roll ({chance:F0}% chance): {(onSale ? "on sale this visit" : "not on sale this visit")}.");
        }

        // Host-only test spawn in front of the local player.
        internal static void DebugSpawn()
        {
            if (!Registered || _item == null)
            {
                UniversalCartHitch.Logger.LogWarning("Belt Connector test spawn: the shop item is not registered (see the error at startup).");
                return;
            }
            // Spawning is limited to the master client or single player; everyone else gets a 2.5
            // s notice.
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                InteractionPrompt.Notify("Only the host can spawn a test item", 2.5f);
                return;
            }

            Camera camera = Camera.main;
            // Nothing happens without a main camera, a local player controller and a generated
            // level.
            if (camera == null || PlayerController.instance == null
                || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
                return;

            try
            {
                // The item is placed 1.5 m along the camera's forward axis with no rotation.
                GameObject spawned = Items.SpawnItem(
                    _item,
                    camera.transform.position + camera.transform.forward * 1.5f,
                    Quaternion.identity);
                UniversalCartHitch.Logger.LogInfo(spawned != null
                    ? "Belt Connector test spawn: created one in front of the player."
                    : "Belt Connector test spawn: REPOLib did not create the item (see its message above).");
            }
            catch (Exception e)
            {
                UniversalCartHitch.Logger.LogError($"Belt Connector test spawn failed: {e}");
            }
        }
    }
}

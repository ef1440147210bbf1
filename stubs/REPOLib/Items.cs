// Stand-in for REPOLib.Modules.Items: registers mod items into the game's item dictionary and spawns items (host only; in a room on every game).
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Items
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("REPOLib");
        private static readonly List<Item> Registered = new List<Item>();

        /// <summary>
        /// Gives the attributes' Item a PrefabRef to the attributes' object ("Items/name") and puts it
        /// in StatsManager's itemDictionary under the Item's name. Null (with a logged reason) when refused.
        /// </summary>
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            Item item = itemAttributes != null ? itemAttributes.item : null;
            if (item == null)
            {
                Log.LogError("Failed to register item: the ItemAttributes has no Item.");
                return null;
            }
            if (Registered.Exists(x => x.name == item.name))
            {
                Log.LogError($"Failed to register item \"{item.name}\": an item with this name is already registered.");
                return null;
            }
            GameObject prefab = itemAttributes.gameObject;
            var prefabRef = new PrefabRef(prefab, "Items/" + prefab.name);
            item.prefab = prefabRef;
            Registered.Add(item);
            if (StatsManager.instance != null)
            {
                StatsManager.instance.itemDictionary[item.name] = item;
            }
            return prefabRef;
        }

        public static GameObject SpawnItem(Item item, Vector3 position, Quaternion rotation)
        {
            if (item == null || item.prefab == null || item.prefab.Prefab == null)
            {
                Log.LogError("Failed to spawn item: the item or its prefab is missing.");
                return null;
            }
            return Spawn(item.prefab, position, rotation, "item");
        }

        internal static GameObject Spawn(PrefabRef prefab, Vector3 position, Quaternion rotation, string what)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                Log.LogError($"Failed to spawn {what} \"{prefab.PrefabName}\": you are not the host.");
                return null;
            }
            // In a room the copy is made on every game (network instantiation).
            return SemiFunc.IsMultiplayer()
                ? Photon.Pun.PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, position, rotation)
                : Object.Instantiate(prefab.Prefab, position, rotation);
        }
    }
}

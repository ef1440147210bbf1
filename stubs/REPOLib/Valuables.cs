// Stand-in for REPOLib.Modules.Valuables: the list of known valuables and spawning one (host only).
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Valuables
    {
        private static readonly List<PrefabRef> All = new List<PrefabRef>();

        /// <summary>Every valuable the game content registered, in registration order.</summary>
        public static IReadOnlyList<PrefabRef> AllValuables => All;

        /// <summary>Adds a valuable prefab ("Valuables/name"); the game content calls this for its own valuables.</summary>
        public static PrefabRef RegisterValuable(GameObject prefab)
        {
            var prefabRef = new PrefabRef(prefab, "Valuables/" + prefab.name);
            All.Add(prefabRef);
            return prefabRef;
        }

        public static GameObject SpawnValuable(PrefabRef valuable, Vector3 position, Quaternion rotation)
        {
            if (valuable == null || !valuable.IsValid())
            {
                Items.Log.LogError("Failed to spawn valuable: it is missing or invalid.");
                return null;
            }
            return Items.Spawn(valuable, position, rotation, "valuable");
        }
    }
}

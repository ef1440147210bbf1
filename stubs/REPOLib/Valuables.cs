// Stand-in for REPOLib.Modules.Valuables: the game's valuables and spawning one (host only).
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Valuables
    {
        /// <summary>Every valuable the game has.</summary>
        public static IReadOnlyList<PrefabRef> AllValuables => GameContent.Valuables();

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

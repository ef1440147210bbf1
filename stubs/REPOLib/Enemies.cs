// Stand-in for REPOLib.Modules.Enemies: the game's enemy setups and spawning one (host only).
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        /// <summary>Every enemy setup the game has.</summary>
        public static IReadOnlyList<EnemySetup> AllEnemies => GameContent.Enemies();

        /// <summary>Instantiates each of the setup's spawn objects; returns the EnemyParent found on each copy's root.</summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup enemySetup, Vector3 position, Quaternion rotation, bool spawnDespawned = true)
        {
            if (enemySetup == null || enemySetup.spawnObjects == null)
            {
                Items.Log.LogError("Failed to spawn enemy: the EnemySetup is missing.");
                return null;
            }
            var parents = new List<EnemyParent>();
            foreach (PrefabRef prefab in enemySetup.spawnObjects)
            {
                GameObject spawned = prefab != null && prefab.IsValid() ? Items.Spawn(prefab, position, rotation, "enemy") : null;
                EnemyParent parent = spawned != null ? spawned.GetComponent<EnemyParent>() : null;
                if (parent != null)
                {
                    parents.Add(parent);
                }
            }
            return parents;
        }
    }
}

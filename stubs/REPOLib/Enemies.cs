// Stand-in for REPOLib.Modules.Enemies: the list of known enemy setups and spawning one (host only).
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static class Enemies
    {
        private static readonly List<EnemySetup> All = new List<EnemySetup>();

        /// <summary>Every enemy setup the game content registered, in registration order.</summary>
        public static IReadOnlyList<EnemySetup> AllEnemies => All;

        /// <summary>Adds an enemy setup; the game content calls this for its own enemies.</summary>
        public static void RegisterEnemy(EnemySetup enemySetup)
        {
            if (enemySetup != null && !All.Contains(enemySetup))
            {
                All.Add(enemySetup);
            }
        }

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

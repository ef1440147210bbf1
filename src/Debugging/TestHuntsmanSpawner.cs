using UnityEngine;
using REPOLib.Modules;
using UniversalCartHitch.Interaction;

namespace UniversalCartHitch.Debugging;

/// <summary>
/// Spawns a Huntsman in front of the player, so the hanging-rope Huntsman feature can be
/// watched without waiting for the game to bring one in. This is a developer tool and has no
/// place in the intended gameplay.
///
/// The Huntsman's setup is taken from the game's enemy list and spawned through REPOLib; the
/// spawn is refused unless this machine is the host (or the game is singleplayer).
/// </summary>
internal static class TestHuntsmanSpawner
{
    // The internal name of the Huntsman's prefab.
    private const string HuntsmanPrefab = "Enemy - Hunter";

    /// <summary>
    /// Furthest distance ahead, in metres, before a wall shortens it.
    /// </summary>
    private const float Distance = 6f;

    internal static void Spawn()
    {
        // A networked enemy is spawned by the host and then replicated.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            InteractionPrompt.Notify("Only the host can spawn a test Huntsman", 2.5f);
            return;
        }

        Camera camera = Camera.main;
        if (camera == null || PlayerController.instance == null ||
            LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || SemiFunc.RunIsShop())
        {
            UniversalCartHitch.Logger.LogInfo("Test Huntsman: ignored, no level is loaded.");
            return;
        }

        try
        {
            // The game's own setup for the Huntsman, found by its prefab name or its EnemyHunter component.
            EnemySetup setup = null;
            // The first setup whose spawn objects contain a Huntsman wins.
            foreach (EnemySetup candidate in Enemies.AllEnemies)
            {
                if (candidate == null || candidate.spawnObjects == null)
                {
                    continue;
                }

                foreach (PrefabRef entry in candidate.spawnObjects)
                {
                    if (entry == null)
                    {
                        continue;
                    }

                    // includeInactive is true, so a disabled EnemyHunter child still counts.
                    if (entry.PrefabName == HuntsmanPrefab ||
                        (entry.Prefab != null && entry.Prefab.GetComponentInChildren<EnemyHunter>(true) != null))
                    {
                        setup = candidate;
                        break;
                    }
                }

                // The inner break only leaves the inner loop, so the outer loop needs its own
                // check.
                if (setup != null)
                {
                    break;
                }
            }

            if (setup == null)
            {
                UniversalCartHitch.Logger.LogWarning("Test Huntsman: the Huntsman was not found in the game's enemy list.");
                InteractionPrompt.Notify("Huntsman not found", 2.5f);
                return;
            }

            // In front of the camera, pulled back if a wall is that close, then dropped onto
            // the floor below that spot.
            Vector3 forward = camera.transform.forward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = PlayerController.instance.transform.forward;
            }

            forward.Normalize();

            // The ray starts one metre above the player's position.
            Vector3 eye = PlayerController.instance.transform.position + Vector3.up;
            float distance = Distance;
            if (Physics.Raycast(eye, forward, out RaycastHit hit, Distance,
                    LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            {
                // Stops 0.8 m short of a wall, but never closer than 1.5 m. A hit at 3 m gives 2.2
                // m; a hit at 2 m gives 1.5 m.
                distance = Mathf.Max(1.5f, hit.distance - 0.8f);
            }

            Vector3 position = eye + forward * distance;
            // Drops onto the floor within 4 m below, 0.1 m above it. With no hit, the position
            // stays at eye height.
            if (Physics.Raycast(position, Vector3.down, out RaycastHit floor, 4f, LayerMask.GetMask("Default"),
                    QueryTriggerInteraction.Ignore))
            {
                position = floor.point + Vector3.up * 0.1f;
            }

            // Turned to face back toward the player.
            Quaternion rotation = Quaternion.LookRotation(-forward, Vector3.up);

            var spawned = Enemies.SpawnEnemy(setup, position, rotation, false);
            // A null or empty result counts as nothing spawned.
            bool created = spawned != null && spawned.Count > 0;
            UniversalCartHitch.Logger.LogInfo(created
                ? $"Test Huntsman: spawned {distance:F1} m in front of the player."
                : "Test Huntsman: REPOLib did not spawn it (see its message above).");
            if (created)
            {
                InteractionPrompt.Notify("Test Huntsman spawned", 2.5f);
            }
        }
        catch (System.Exception e)
        {
            UniversalCartHitch.Logger.LogError($"Test Huntsman: could not spawn: {e}");
        }
    }
}

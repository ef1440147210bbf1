using UnityEngine;
using REPOLib.Modules;
using UniversalCartHitch.Interaction;

namespace UniversalCartHitch.Debugging;

/// <summary>
/// Spawns the game's own cart items in front of the player, so the mod's behaviour can be tested
/// without relying on where the cart naturally spawns. This is a developer tool, not part of the
/// intended gameplay.
///
/// The items are spawned through REPOLib, and the spawn is refused unless this machine is the
/// host (or the game is singleplayer).
/// </summary>
internal static class TestCartSpawner
{
    // The internal names of the game's two cart items. The display names are
    // "Large C.A.R.T." and "Pocket C.A.R.T.".
    private const string LargeCartPrefab = "Item Cart Medium";
    private const string PocketCartPrefab = "Item Cart Small";

    /// <summary>
    /// The large cart is placed further out (2.5 m) than the pocket cart (1.8 m).
    /// </summary>
    internal static void SpawnLarge()
    {
        Spawn(LargeCartPrefab, "Large C.A.R.T.", 2.5f);
    }

    internal static void SpawnPocket()
    {
        Spawn(PocketCartPrefab, "Pocket C.A.R.T.", 1.8f);
    }

    private static void Spawn(string prefabName, string displayName, float distance)
    {
        // Items are spawned by the host and then replicated.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            InteractionPrompt.Notify("Only the host can spawn test carts", 2.5f);
            return;
        }

        Camera camera = Camera.main;
        StatsManager stats = StatsManager.instance;
        // Generated is false while a level is still being built, so spawning is refused then too.
        if (camera == null || stats == null || PlayerController.instance == null ||
            LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated)
        {
            UniversalCartHitch.Logger.LogInfo("Test cart: ignored, no level is loaded.");
            return;
        }

        // Any exception is logged here instead of reaching the caller.
        try
        {
            Item item = null;
            foreach (Item candidate in stats.itemDictionary.Values)
            {
                if (candidate == null)
                {
                    continue;
                }

                // Matches either the item asset's name or its prefab's name. The first match in
                // dictionary order wins.
                if (candidate.name == prefabName || (candidate.prefab != null && candidate.prefab.PrefabName == prefabName))
                {
                    item = candidate;
                    break;
                }
            }

            if (item == null)
            {
                UniversalCartHitch.Logger.LogWarning($"Test cart: the game item '{prefabName}' was not found.");
                return;
            }

            // In front of the camera, on flat ground, a little above it so the wheels settle.
            Vector3 forward = camera.transform.forward;
            // Flattened so the cart stands level. Looking nearly straight up or down leaves a
            // horizontal length under 0.1 (squared under 0.01), so the player's facing is used
            // instead.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = PlayerController.instance.transform.forward;
            }

            forward.Normalize();
            // With distance 2.5 the cart lands 2.5 m ahead and 0.8 m above the player's position,
            // then drops.
            Vector3 position = PlayerController.instance.transform.position + forward * distance + Vector3.up * 0.8f;
            Quaternion rotation = Quaternion.LookRotation(forward, Vector3.up);

            // A null result means REPOLib refused; it logs its own reason.
            GameObject spawned = Items.SpawnItem(item, position, rotation);
            UniversalCartHitch.Logger.LogInfo(spawned != null
                ? $"Test cart: spawned a {displayName} in front of the player."
                : $"Test cart: REPOLib did not create the {displayName} (see its message above).");
        }
        catch (System.Exception e)
        {
            UniversalCartHitch.Logger.LogError($"Test cart: could not spawn a {displayName}: {e}");
        }
    }
}

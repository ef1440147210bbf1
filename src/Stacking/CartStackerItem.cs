using UnityEngine;

namespace UniversalCartHitch.Stacking
{
    /// <summary>
    /// Persistence probe for the cart stacker. It logs when an item appears,
    /// where, and in which kind of game.
    /// </summary>
    public sealed class CartStackerItem : MonoBehaviour
    {
        /// <summary>
        /// Runs once per instance, so the position logged is where the item was at its first frame.
        /// </summary>
        private void Start()
        {
            var position = transform.position;
            var route = SemiFunc.RunIsShop() ? "on sale in the shop" : "as an owned item";
            // Outside multiplayer this is always singleplayer, whatever the master client check
            // would say.
            var game = !SemiFunc.IsMultiplayer()
                ? "singleplayer"
                : SemiFunc.IsMasterClient()
                    ? "host"
                    : "non-host";

            UniversalCartHitch.Logger.LogInfo($"Cart Stacker persistence: item APPEARED {route} at ({position.x:F1}, {position.y:F1}, {position.z:F1}) on this game ({game}).");
        }

        private void OnDestroy()
        {
            // Unity also calls this when the scene unloads, not only when the item itself is
            // removed.
            UniversalCartHitch.Logger.LogDebug("Cart Stacker persistence: an item object was removed from the scene.");
        }
    }
}

/*
 * Pairs cameras with tablets by rank: both kinds of item are listed from the inventory keys in
 * numeric order. A tablet's kit number is its 1-based place in the tablet list, and it selects the
 * camera at the same place. Keys reads the inventory afresh on each call, so numbers follow the
 * current inventory.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UniversalCartHitch.CartCam
{
    // Pairing: every CartCam gets a number, and the tablet bearing that number is its display.
    internal static class CartCamPairing
    {
        /// <summary>
        /// Returns keys of the form prefabName/number sorted by number, so /10 follows /2; keys
        /// with a non-numeric suffix are skipped, and the list is empty when there is no
        /// StatsManager.
        /// </summary>
        internal static List<string> Keys(string prefabName)
        {
            var found = new List<(int Number, string Key)>();
            var manager = StatsManager.instance;
            if (manager == null)
            {
                return new List<string>();
            }
            string prefix = prefabName + "/";
            foreach (string inventoryKey in manager.item.Keys)
            {
                if (!inventoryKey.StartsWith(prefix) || !int.TryParse(inventoryKey.Substring(prefix.Length), out int number))
                {
                    continue;
                }
                found.Add((number, inventoryKey));
            }
            found.Sort((a, b) => a.Number.CompareTo(b.Number));
            var keys = new List<string>(found.Count);
            foreach ((int number, string key) in found)
            {
                keys.Add(key);
            }
            return keys;
        }

        internal static int CameraNumber(CartCamDevice camera)
        {
            if (!(camera.InstanceName is string key))
            {
                return 0;
            }
            // IndexOf gives -1 for an unlisted key, making the result 0; with keys /3 and /7, the
            // camera /7 is number 2.
            return Keys("Item CartCam").IndexOf(key) + 1;
        }

        internal static int KitNumber(CartCamTablet tablet)
        {
            if (!(tablet.InstanceName is string key))
            {
                return 0;
            }
            int position = Keys("Item CartCam Tablet").IndexOf(key);
            // A tablet past the count of cameras gets 0: with three tablets and two cameras, the
            // third tablet has no kit number.
            if (position < 0 || position >= Keys("Item CartCam").Count)
            {
                return 0;
            }
            return position + 1;
        }

        // The camera a tablet's kit number points at, if it is in the scene.
        internal static CartCamDevice LinkedCamera(CartCamTablet tablet, out int kitNumber)
        {
            kitNumber = KitNumber(tablet);
            if (kitNumber <= 0)
            {
                return null;
            }
            // Pairing is by place, not by the number in the key: tablet /5 pairs with camera /2
            // when each is first in its list. Null is returned when that camera is not in
            // CartCamDevice.All.
            string key = Keys("Item CartCam")[kitNumber - 1];
            foreach (var camera in CartCamDevice.All)
            {
                if (camera != null && camera.InstanceName == key)
                {
                    return camera;
                }
            }
            return null;
        }
    }
}

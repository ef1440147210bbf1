using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniversalCartHitch.Detection
{
    /// <summary>
    /// Tracks every hitch-able object in the level (carts and the Semiscooter
    /// vehicles) for the life of a run.
    /// </summary>
    internal static class HitchableRegistry
    {
        /// <summary>
        /// Both collections always hold the same entries. Add, Unregister and PruneDestroyed change
        /// them together.
        /// </summary>
        private static readonly Dictionary<Component, HitchableObject> BySource = new();
        private static readonly List<HitchableObject> Items = new();

        /// <summary>Raised once per object when it is registered.</summary>
        internal static event Action<HitchableObject> Added;
        /// <summary>Raised once per object when it leaves the registry.</summary>
        internal static event Action<HitchableObject> Removed;

        /// <summary>All live entries. Stale ones are pruned before return.</summary>
        internal static IReadOnlyList<HitchableObject> All
        {
            get
            {
                PruneDestroyed();
                return Items;
            }
        }

        /// <summary>Finds a live entry by its own <c>PhysGrabObject</c> Photon view ID.</summary>
        internal static bool TryGetByViewId(int viewId, out HitchableObject found)
        {
            found = null;
            if (viewId == 0) return false;
            foreach (var item in Items)
            {
                if (!item.IsAlive) continue;
                if (item.ViewId == viewId)
                {
                    found = item;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Number of tracked objects, without pruning destroyed ones first.</summary>
        internal static int Count => Items.Count;

        /// <summary>Registers a cart once; safe to call repeatedly for the same object.</summary>
        internal static void Register(PhysGrabCart cart)
        {
            // The ContainsKey check keeps it to one entry, and one tracker, per object.
            if (cart == null || BySource.ContainsKey(cart)) return;
            try
            {
                // The component's own fields are preferred, with GetComponent as the fallback.
                var rb = cart.rb != null ? cart.rb : cart.GetComponent<Rigidbody>();
                var grab = cart.physGrabObject != null ? cart.physGrabObject : cart.GetComponent<PhysGrabObject>();
                Add(new HitchableObject(
                    HitchableClassifier.Classify(cart),
                    cart,
                    rb,
                    grab,
                    cart.GetComponent<ItemEquippable>(),
                    GetItemName(cart)));
            }
            catch (Exception ex) { UniversalCartHitch.Logger.LogError($"Failed to register cart '{cart.name}': {ex}"); }
        }

        /// <summary>Registers a vehicle once; safe to call repeatedly for the same object.</summary>
        internal static void Register(ItemVehicle vehicle)
        {
            if (vehicle == null || BySource.ContainsKey(vehicle)) return;
            try
            {
                var rb = vehicle.rb != null ? vehicle.rb : vehicle.GetComponent<Rigidbody>();
                var grab = vehicle.physGrabObject != null ? vehicle.physGrabObject : vehicle.GetComponent<PhysGrabObject>();
                var itemName = GetItemName(vehicle);
                var kind = HitchableClassifier.Classify(itemName, vehicle.gameObject.name);
                Add(new HitchableObject(kind, vehicle, rb, grab, vehicle.GetComponent<ItemEquippable>(), itemName));
            }
            catch (Exception ex) { UniversalCartHitch.Logger.LogError($"Failed to register vehicle '{vehicle.name}': {ex}"); }
        }

        /// <summary>Unregisters a known-destroyed object.</summary>
        internal static void Unregister(Component source)
        {
            // `is null` skips Unity's null overload, so a component that has just been destroyed
            // still gets unregistered.
            if (source is null) return;
            if (BySource.TryGetValue(source, out var item))
            {
                BySource.Remove(source);
                Items.Remove(item);
                UniversalCartHitch.Logger.LogDebug(
                    $"Unregistered {item.Kind} '{item.ObjectName}' ({Items.Count} tracked)");
                Removed?.Invoke(item);
            }
        }

        /// <summary>Finds a tracked object by its Unity component.</summary>
        internal static bool TryGet(Component source, out HitchableObject item)
        {
            return BySource.TryGetValue(source, out item);
        }

        /// <summary>
        /// Re-scans the scene for carts and vehicles and registers any that
        /// are not tracked yet.
        /// </summary>
        /// <returns>Number of objects that were not yet registered before this scan.</returns>
        internal static int Rescan()
        {
            // Pruning first keeps dead entries out of the starting count, so the result counts
            // only new registrations.
            PruneDestroyed();
            var before = Items.Count;
            foreach (var cart in UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None))
                Register(cart);
            foreach (var vehicle in UnityEngine.Object.FindObjectsByType<ItemVehicle>(FindObjectsSortMode.None))
                Register(vehicle);
            return Items.Count - before;
        }

        private static void Add(HitchableObject item)
        {
            BySource[item.Source] = item;
            Items.Add(item);

            // The tracker is what removes the entry when the game destroys the object.
            item.Source.gameObject.AddComponent<HitchableTracker>().Source = item.Source;

            UniversalCartHitch.Logger.LogDebug(
                $"Registered {item.Kind} '{item.ObjectName}' ({Items.Count} tracked)");
            Added?.Invoke(item);
        }

        private static void PruneDestroyed()
        {
            for (var i = Items.Count - 1; i >= 0; i--)
            {
                var item = Items[i];
                if (item.IsAlive) continue;
                Items.RemoveAt(i);
                BySource.Remove(item.Source);
                // After pruning, the tracker's later OnDestroy finds nothing in BySource, so
                // Removed is not raised twice.
                Removed?.Invoke(item);
            }
        }

        private static string GetItemName(Component source)
        {
            var attributes = source.GetComponent<ItemAttributes>();
            // Returns an empty string, never null, when there is no item data.
            return attributes != null && attributes.item != null
                ? attributes.item.itemName ?? string.Empty
                : string.Empty;
        }
    }

    /// <summary>
    /// Lives on the same GameObject as a tracked cart/vehicle and removes its
    /// registry entry when the game destroys that object.
    /// </summary>
    internal sealed class HitchableTracker : MonoBehaviour
    {
        internal Component Source { get; set; }

        private void OnDestroy()
        {
            // `is not null` skips Unity's null overload, so this still unregisters when Source is
            // destroyed along with this object.
            if (Source is not null)
                HitchableRegistry.Unregister(Source);
        }
    }
}

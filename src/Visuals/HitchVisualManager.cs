/*
 * Keeps one hitch bar visual per hitch link: it creates the visual when the hitch manager reports
 * a new link, removes it when the link goes away, and tells other code where a link's bar is
 * drawn. Initialize must run before any links appear, because visuals are only made in response to
 * the LinkAdded event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Visuals
{
    internal static class HitchVisualManager
    {
        /// <summary>
        /// A visual can destroy itself in its own Refresh while its entry stays here, so every
        /// lookup also tests the value against Unity's destroyed-object null.
        /// </summary>
        private static readonly Dictionary<HitchLink, HitchVisual> Visuals = new Dictionary<HitchLink, HitchVisual>();
        private static bool _initialized;

        internal static IHitchVisualProvider Provider { get; set; } = new CouplingVisualProvider();

        internal static void Initialize()
        {
            // Stops a second call from subscribing twice, which would run each link event twice.
            if (_initialized)
            {
                return;
            }
            _initialized = true;
            HitchManager.LinkAdded += OnLinkAdded;
            HitchManager.LinkRemoved += OnLinkRemoved;
        }

        /// <summary>
        /// Where to draw the bar: the visual's bar ends when the link has a displayed
        /// bar, otherwise the carts' tip positions.
        /// </summary>
        internal static void GetSegment(HitchLink link, out Vector3 start, out Vector3 end)
        {
            // No visual is stored when hitch visuals are switched off, or when creating one
            // failed, so those links fall back to the carts' tip positions.
            if (Visuals.TryGetValue(link, out var visual) && visual != null)
            {
                start = visual.BarStart;
                end = visual.BarEnd;
            }
            else
            {
                start = link.WorldTipA;
                end = link.WorldTipB;
            }
        }

        private static void OnLinkAdded(HitchLink link)
        {
            if (!PluginConfig.ShowHitchVisuals.Value)
            {
                return;
            }
            try
            {
                // Indexer assignment replaces any earlier entry for the same link instead of
                // throwing.
                Visuals[link] = HitchVisual.Create(link, Provider);
            }
            catch (Exception ex)
            {
                UniversalCartHitch.Logger.LogError($"Could not create the hitch visual (the hitch itself still works): {ex}");
            }
        }

        private static void OnLinkRemoved(HitchLink link)
        {
            if (Visuals.TryGetValue(link, out var visual))
            {
                // The key is dropped even when the visual already destroyed itself, so no stale
                // entries pile up.
                Visuals.Remove(link);
                if (visual != null)
                {
                    visual.Remove();
                }
            }
        }
    }
}

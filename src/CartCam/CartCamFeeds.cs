using Photon.Pun;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UniversalCartHitch.CartCam
{
    /// <summary>
    /// Watching the cameras: which feeds are live, how they are labelled, and the VAN's own screen.
    ///
    /// The van monitor is host-authoritative shared state: which camera it shows is one number, set by the host.
    /// When the watched camera goes off, the host moves the screen to the next live one. Other players receive the
    /// host's selection and apply it as it is.
    /// </summary>
    internal static class CartCamFeeds
    {
        private static readonly List<CartCamDevice> Scratch = new List<CartCamDevice>();

        /// <summary>
        /// Every live feed, in a FIXED order: stable CC-NNN number first, then the unnumbered ones by view id.
        /// </summary>
        internal static List<CartCamDevice> Watchable()
        {
            Scratch.Clear();
            foreach (CartCamDevice camera in CartCamDevice.All)
            {
                if (camera != null && camera.Live)
                {
                    Scratch.Add(camera);
                }
            }
            // The returned list is this shared Scratch list, so the next call clears and refills
            // it; callers must not keep it across calls.
            Scratch.Sort(Compare);
            return Scratch;
        }

        private static int Compare(CartCamDevice a, CartCamDevice b)
        {
            int na = CartCamPairing.CameraNumber(a);
            int nb = CartCamPairing.CameraNumber(b);
            // Unnumbered cameras sort after numbered ones as long as numbers stay below 10000. For
            // example, view id 5 becomes 10005.
            if (na <= 0)
            {
                na = 10000 + a.ViewId;
            }
            if (nb <= 0)
            {
                nb = 10000 + b.ViewId;
            }
            return na.CompareTo(nb);
        }

        /// <summary>
        /// The next feed (steps=+1 / -1) after `from` in the fixed order, wrapping. null when nothing is watchable.
        /// </summary>
        internal static CartCamDevice Step(CartCamDevice from, int steps)
        {
            List<CartCamDevice> list = Watchable();
            if (list.Count == 0)
            {
                return null;
            }
            int index = from != null ? list.IndexOf(from) : -1;
            // When `from` is null or no longer live, a forward step starts at the first feed and a
            // backward step starts at the last.
            if (index < 0)
            {
                return steps >= 0 ? list[0] : list[list.Count - 1];
            }
            int count = list.Count;
            // C# % keeps the sign of the dividend, so count is added back before the second
            // modulo. For example, index 0, steps -1, count 3 gives (-1 % 3 + 3) % 3 = 2, the last
            // feed.
            return list[((index + steps) % count + count) % count];
        }

        /// <summary>
        /// The camera a monitor shows when the player has not chosen one yet: the tablet's linked camera while it is live, else the first feed there is.
        /// </summary>
        internal static CartCamDevice DefaultFor(CartCamTablet tablet)
        {
            CartCamDevice linked = CartCamPairing.LinkedCamera(tablet, out int _);
            if (linked != null && linked.Live)
            {
                return linked;
            }
            List<CartCamDevice> list = Watchable();
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// Where a camera IS, as its kind name - STATE, not ownership: bodycam (worn), dashcam (mounted on a vehicle,
        /// prefixed with what it is mounted on), wall/floor/ceiling mount, handheld (someone has it), loose.
        /// </summary>
        internal static string KindLabel(CartCamDevice camera)
        {
            if (camera.Worn)
            {
                return "BODYCAM";
            }
            if (camera.Mounted)
            {
                // Only a vehicle mount adds the MountedOn text as a prefix. Other mounts match
                // these exact phrases, and anything else reads MOUNTED.
                return camera.Vehicle != null ? camera.MountedOn + " DASHCAM"
                    : camera.MountedOn == "on a wall" ? "WALL MOUNT"
                    : camera.MountedOn == "on the floor" ? "FLOOR MOUNT"
                    : camera.MountedOn == "on the ceiling" ? "CEILING MOUNT"
                    : "MOUNTED";
            }
            // A camera with no Grab component is never HANDHELD.
            if (camera.Grab != null && camera.Grab.grabbed)
            {
                return "HANDHELD";
            }
            return "LOOSE";
        }

        /// <summary>
        /// The camera with this viewID, from the registry as it is here.
        /// </summary>
        internal static CartCamDevice FindByView(int viewId)
        {
            // A view id of zero or less means none watched.
            if (viewId <= 0)
            {
                return null;
            }
            foreach (CartCamDevice camera in CartCamDevice.All)
            {
                if (camera != null && camera.ViewId == viewId)
                {
                    return camera;
                }
            }
            return null;
        }

        // ------------------------------------------------------------------ the van monitor

        /// <summary>
        /// The camera the VAN's own screen shows (0 = none watched).
        /// </summary>
        internal static int VanViewId { get; private set; }

        /// <summary>
        /// The camera the van monitor shows, resolved against the registry as it is here (null = none watched, or it is not on this game).
        /// </summary>
        internal static CartCamDevice VanCamera => FindByView(VanViewId);

        /// <summary>
        /// Host only: while the van screen's camera is live, nothing changes; otherwise the screen moves to the next
        /// live feed, or is cleared when no camera is on.
        /// </summary>
        internal static void HostTickVan()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer())
            {
                return;
            }
            CartCamDevice chosen = VanCamera;
            if (chosen != null && chosen.Live)
            {
                return;
            }
            // A watched camera that is off is not in the live list, so Step starts over at the
            // first feed in order. With no live feeds at all, it returns null and the selection
            // clears to 0.
            CartCamDevice target = Step(chosen, 1);
            int targetView = target != null ? target.ViewId : 0;
            // The screen is marked dirty only on a change, so a steady state sends nothing each
            // tick.
            if (targetView != VanViewId)
            {
                VanViewId = targetView;
                CartCamNetwork.MarkDirty();
                UniversalCartHitch.Logger.LogInfo("CartCam van monitor: host selection " + (target != null ? $"-> {target.Describe()} (view {targetView}), automatically" : "cleared (no camera is on)") + ".");
            }
        }

        /// <summary>
        /// Point the van's screen at this camera. Host only, no-op when it is already showing that one.
        /// </summary>
        internal static void HostSelectVan(CartCamDevice camera, string why)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || camera == null || camera.ViewId == VanViewId)
            {
                return;
            }
            VanViewId = camera.ViewId;
            CartCamNetwork.MarkDirty();
            UniversalCartHitch.Logger.LogInfo($"CartCam van monitor: host selection -> {camera.Describe()} (view {VanViewId}) ({why}).");
        }

        /// <summary>
        /// Cycle the cameras the VAN's monitor shows, by the given number of steps, wrapping.
        /// </summary>
        internal static void HostStepVan(int steps)
        {
            CartCamDevice target = Step(VanCamera, steps);
            int targetView = target != null ? target.ViewId : 0;
            if (targetView == VanViewId)
            {
                return;
            }
            VanViewId = targetView;
            CartCamNetwork.MarkDirty();
            UniversalCartHitch.Logger.LogInfo("CartCam: van screen now shows " + (target != null ? target.Describe() : "nothing (NO SIGNAL)") + ".");
        }

        internal static void ApplyRemoteVan(int viewId)
        {
            // This is not marked dirty, so a received selection is never sent back out.
            if (viewId == VanViewId)
            {
                return;
            }
            // The id is kept even when no camera here has it yet, so VanCamera resolves once that
            // camera registers.
            VanViewId = viewId;
            CartCamDevice watched = FindByView(viewId);
            UniversalCartHitch.Logger.LogInfo($"CartCam van monitor: host's selection received - view {viewId} ({(viewId == 0 ? "none" : watched != null ? watched.Describe() : "camera not on this game yet")}).");
        }

        internal static void Reset()
        {
            // Reset clears the selection without marking it dirty.
            VanViewId = 0;
        }

    }
}

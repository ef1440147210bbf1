using UnityEngine;

namespace UniversalCartHitch.Hanging
{
    /// <summary>
    /// One rope: which head it hangs from and where.
    /// </summary>
    internal sealed class HangRecord
    {
        internal int Id;

        /// <summary>The player the head belongs to, never the head itself.</summary>
        internal PlayerAvatar Player;
        internal PlayerDeathHead Head;
        internal int HeadView;

        /// <summary>World point just below the ceiling the rope comes down from.</summary>
        internal Vector3 Anchor;

        internal float Length;

        internal float Since;
        internal HangingRopeVisual Visual;
        /// <summary>
        /// Filled by the first visual made for this record and reused by later ones, so the shell
        /// is searched only once.
        /// </summary>
        internal HeadGeometry? Geometry;

        internal bool FromHost;
    }
}

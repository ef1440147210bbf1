using UnityEngine;

namespace UniversalCartHitch.Stacking
{
    /// <summary>How one cart looks and fits when stacked, in its own local space.</summary>
    internal sealed class CartProfile
    {
        /// <summary>
        /// All bounds and heights are in the cart's own local space.
        /// </summary>
        internal Bounds Body;      // the cart itself
        internal Bounds Full;      // the cart plus anything it carries on top
        internal float Rim;        // how high its own body's top edge is
        internal float Top;        // how high its body (or its load) reaches
        internal float VisibleBottom; // the lowest thing that is actually visible

        // A projection above the cart's rim, as a Z range.
        internal bool HasProtrusion;
        /// <summary>
        /// Only meaningful when HasProtrusion is set; both default to 0 otherwise.
        /// </summary>
        internal float ProtrusionZMin;
        internal float ProtrusionZMax;

        // The Z range of the basket where a stacked cart would land.
        internal float BasketZMin;
        /// <summary>
        /// The range is along the cart's local Z, the same axis as the protrusion range.
        /// </summary>
        internal float BasketZMax;
    }
}

using UniversalCartHitch.Detection;

using UnityEngine;

namespace UniversalCartHitch.Visuals
{
    /// <summary>
    /// Builds the drawn parts of a hitch: a hook on each object and the bar between them. The
    /// hook's child "BarAttach" marks where the bar ends.
    /// </summary>
    internal interface IHitchVisualProvider
    {
        /// <summary>Shortest bar length in metres, added to both hooks' attach offsets.</summary>
        float MinimumBarLength { get; }

        GameObject CreateHook(HitchableObject owner);

        GameObject CreateBar(HitchableObject a, HitchableObject b);
    }
}

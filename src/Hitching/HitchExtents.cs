/*
 * An immutable record of rear and front Z bounds and a centre X, where Length is front minus rear:
 * rear -1 and front 2 give 3.
 */
using UnityEngine;

namespace UniversalCartHitch.Hitching
{
    internal readonly struct HitchExtents
    {
        internal HitchExtents(float rearZ, float frontZ, float centerX)
        {
            RearZ = rearZ;
            FrontZ = frontZ;
            CenterX = centerX;
        }

        internal float RearZ { get; }
        internal float FrontZ { get; }
        internal float CenterX { get; }

        internal float Length => FrontZ - RearZ;
    }
}

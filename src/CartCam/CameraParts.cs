/*
 * Holds the pieces of a camera model built by CartCamModels.BuildCamera and stored on
 * CartCamDevice.Parts.
 */
using UnityEngine;

namespace UniversalCartHitch.CartCam
{
    // The parts of a built camera model.
    internal sealed class CameraParts
    {
        internal Transform Body;
        internal Transform LensPoint;
        internal MeshRenderer Led;

        /// <summary>
        /// The list itself cannot be replaced, only filled.
        /// </summary>
        internal readonly System.Collections.Generic.List<MeshRenderer> Renderers =
            new System.Collections.Generic.List<MeshRenderer>();
    }
}

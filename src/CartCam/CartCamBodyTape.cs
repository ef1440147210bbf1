using UnityEngine;
using Visual = UniversalCartHitch.Visuals;

namespace UniversalCartHitch.CartCam
{
    /// <summary>
    /// The grey tape pads that hold a worn BodyCam: four pads wrapped round the ball joint, which
    /// lock the camera body at its tilt. Built in the camera item's space.
    /// </summary>
    internal static class CartCamBodyTape
    {
        private const float Thickness = 0.0015f;
        private const float Width = 0.022f;
        /// <summary>Side of the square wrap round the 0.026 m knuckle ball.</summary>
        private const float WrapSize = 0.03f;

        private static readonly Color TapeColor = new Color(0.55f, 0.55f, 0.57f);
        private static Material _material;

        /// <summary>
        /// The camera body is turned out of the chest and tilted down by
        /// <paramref name="tiltDegrees"/>, on a plate leaned back by the fit's PlatePitch (0
        /// without a fit); the wrap follows that turn.
        /// </summary>
        internal static GameObject Build(Transform parent, float tiltDegrees, CartCamBodyFit fit)
        {
            var builder = new Visual.MeshBuilder();

            // The body turns from looking along the item's forward to looking out of the chest
            // (item up): -90 degrees about x, then back by the plate's lean and down by the tilt.
            float pitch = fit != null ? fit.PlatePitch : 0f;
            Quaternion body = Quaternion.Euler(-(90f + pitch + tiltDegrees), 0f, 0f);
            Vector3 knuckle = CartCamModels.KnuckleLocal;
            float side = WrapSize * 0.5f;
            AddBox(builder, knuckle + body * new Vector3(0f, side, 0f), new Vector3(WrapSize, Thickness, Width), body);
            AddBox(builder, knuckle + body * new Vector3(0f, -side, 0f), new Vector3(WrapSize, Thickness, Width), body);
            AddBox(builder, knuckle + body * new Vector3(side, 0f, 0f), new Vector3(Thickness, WrapSize, Width), body);
            AddBox(builder, knuckle + body * new Vector3(-side, 0f, 0f), new Vector3(Thickness, WrapSize, Width), body);

            var tape = new GameObject("CartCam BodyCam Tape");
            tape.transform.SetParent(parent, false);
            tape.layer = parent.gameObject.layer;
            tape.AddComponent<MeshFilter>().sharedMesh = builder.ToMesh("UCA BodyCam Tape");
            // The tape's material is made once, with the shader of the camera's own model.
            _material ??= CartCamModels.Create(parent.GetComponentInChildren<Renderer>(true).sharedMaterial.shader,
                "UCA BodyCam Tape", TapeColor, 0f, 0.2f);
            tape.AddComponent<MeshRenderer>().sharedMaterial = _material;
            return tape;
        }

        /// <summary>A box of <paramref name="size"/>, turned by <paramref name="rotation"/> and centred on <paramref name="centre"/>.</summary>
        private static void AddBox(Visual.MeshBuilder builder, Vector3 centre, Vector3 size, Quaternion rotation)
        {
            // Only the vertices this box adds are moved.
            int before = builder.Vertices.Count;
            builder.Box(Vector3.zero, size);
            for (int i = before; i < builder.Vertices.Count; i++)
            {
                builder.Vertices[i] = centre + rotation * builder.Vertices[i];
                builder.Normals[i] = rotation * builder.Normals[i];
            }
        }
    }
}

// Stand-in for UnityEngine's Camera and Light (settings only; cameras do not draw, the view cone math is real).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox,
        SolidColor,
    }

    public enum RenderingPath
    {
        UsePlayerSettings,
        Forward,
    }

    public class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public float farClipPlane = 1000f;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR = true;
        public bool allowMSAA = true;
        public RenderingPath renderingPath = RenderingPath.UsePlayerSettings;
        public bool useOcclusionCulling = true;
        public int cullingMask = -1;

        /// <summary>The first enabled camera, on an active object, tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                foreach (var cam in allCameras)
                {
                    if (cam.gameObject.tag == "MainCamera") return cam;
                }
                return null;
            }
        }

        /// <summary>Every enabled camera on an active object.</summary>
        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (cam != null && cam.isActiveAndEnabled) list.Add(cam);
                }
                return list.ToArray();
            }
        }

        /// <summary>
        /// Read-only here; Unity's aspect can be set, overriding the value it works out from the
        /// screen or target texture.
        /// </summary>
        public float aspect => targetTexture != null && targetTexture.height > 0
            ? (float)targetTexture.width / targetTexture.height
            : (float)Screen.width / Screen.height;

        /// <summary>
        /// Does nothing; Unity's Render draws the camera's view into its target texture at once.
        /// </summary>
        public void Render() { }

        /// <summary>Whether a world box touches this camera's view cone between its clip planes.</summary>
        internal bool Sees(Bounds box)
        {
            Vector3 p = transform.InverseTransformPoint(box.center);
            float r = box.extents.magnitude;
            if (p.z + r < nearClipPlane || p.z - r > farClipPlane) return false;
            float tanY = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Max(p.z, 0f);
            return Mathf.Abs(p.y) <= z * tanY + r && Mathf.Abs(p.x) <= z * tanY * aspect + r;
        }
    }

    /// <summary>
    /// Fixed at 1920 by 1080 and writable here, unlike Unity, where Screen.width and height are
    /// read-only and report the real window or display.
    /// </summary>
    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public enum LightType
    {
        Spot,
        Point,
    }

    public enum LightShadows
    {
        None,
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public float spotAngle = 30f;
        public float range = 10f;
        public float intensity = 1f;
        public Color color = Color.white;
        public LightShadows shadows = LightShadows.None;
        public LightRenderMode renderMode = LightRenderMode.Auto;
    }
}

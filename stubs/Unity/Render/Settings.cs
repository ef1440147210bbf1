// Stand-in for UnityEngine's RenderSettings and QualitySettings (plain values).
namespace UnityEngine
{
    public enum ShadowQuality
    {
        Disable,
        All,
    }

    public static class RenderSettings
    {
        public static bool fog = true;
    }

    public static class QualitySettings
    {
        public static ShadowQuality shadows = ShadowQuality.All;
        public static int pixelLightCount = 2;
    }
}

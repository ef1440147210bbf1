// Stand-in for UnityEngine's Canvas, RenderMode, TextAnchor and Font (plain data; nothing is drawn).
namespace UnityEngine
{
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        WorldSpace,
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter,
        UpperRight,
        MiddleCenter,
        LowerLeft,
        LowerCenter,
        LowerRight,
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder;
    }

    public sealed class Font : Object
    {
    }
}

// Stand-in for UnityEngine.UI's graphics, scaler and mask (plain data; nothing is drawn).
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode
    {
        Overflow,
    }

    public enum VerticalWrapMode
    {
        Overflow,
    }

    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        /// <summary>
        /// Starts false here; in Unity a new graphic is a raycast target by default.
        /// </summary>
        public bool raycastTarget;

        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type
        {
            Simple,
            Filled,
        }

        public enum FillMethod
        {
            Radial360,
        }

        public Sprite sprite;
        public Type type;
        public FillMethod fillMethod;
        public int fillOrigin;
        public bool fillClockwise;
        public bool preserveAspect;
        private float _fillAmount = 1f;

        public float fillAmount { get => _fillAmount; set => _fillAmount = Mathf.Clamp01(value); }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Text : MaskableGraphic
    {
        public string text = "";
        public Font font;
        /// <summary>
        /// Starts at 0 here; Unity's Text starts with a font size of 14.
        /// </summary>
        public int fontSize;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    public class CanvasScaler : EventSystems.UIBehaviour
    {
        public enum ScaleMode
        {
            ScaleWithScreenSize,
        }

        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public float matchWidthOrHeight;
    }

    public class RectMask2D : EventSystems.UIBehaviour
    {
    }
}

// Stand-in for TextMeshPro's text components, font asset and option enums (plain data; nothing is drawn).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    /// <summary>
    /// Values run 0 to 7 here, unlike TextMeshPro, whose alignment values combine horizontal and
    /// vertical flag bits.
    /// </summary>
    public enum TextAlignmentOptions
    {
        TopLeft,
        Top,
        TopRight,
        Left,
        Center,
        BottomLeft,
        Bottom,
        BottomRight,
    }

    public enum TextOverflowModes
    {
        Overflow,
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal,
    }

    public class TMP_FontAsset : Object
    {
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";

        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public float fontSizeMin;
        public float fontSizeMax = 72f;
        public bool enableAutoSizing;
        public float characterSpacing;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool richText = true;
        public TextOverflowModes overflowMode = TextOverflowModes.Overflow;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}

// Stand-in for TextMeshPro's text components, font asset and option enums (plain data; nothing is drawn).
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Top = 258,
        TopRight = 260,
        Left = 513,
        Center = 514,
        Right = 516,
        BottomLeft = 1025,
        Bottom = 1026,
        BottomRight = 1028,
    }

    public enum TextOverflowModes
    {
        Overflow = 0,
        Ellipsis = 1,
        Truncate = 3,
    }

    public enum TextWrappingModes
    {
        NoWrap = 0,
        Normal = 1,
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

    public class TextMeshPro : TMP_Text
    {
    }
}

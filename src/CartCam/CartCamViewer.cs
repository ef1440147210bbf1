/*
 * Builds and drives a screen-space overlay that shows a camera feed inside a drawn yellow
 * camcorder. The static entry points create one persistent viewer on first use through Ensure,
 * which lays out flat images from metre coordinates and leaves the canvas hidden. Present hands an
 * Info to Apply, which picks one of three layouts: a custom test label, no signal, or a live feed.
 * While the canvas is enabled, Update blinks the record dot, pulses the red button, fades the
 * switch flash and regenerates the static texture. Text goes through Label, which uses TextMeshPro
 * with a font borrowed from the game's own text, or legacy Text when no such font is found.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UniversalCartHitch.CartCam
{
    // The camera's screen, drawn to look like a small yellow rugged camcorder across the bottom
    // of the screen: a casing with a raised edge, rubber bumpers, an antenna, a screen recessed
    // into the yellow with a dark bezel, and a red button.
    internal sealed class CartCamViewer : MonoBehaviour
    {
        /// <summary>
        /// The single viewer, set by Ensure. Unity's null check treats a destroyed object as null,
        /// so if the viewer's GameObject is destroyed, the next Open or Present builds a new one.
        /// </summary>
        private static CartCamViewer _instance;

        /// <summary>
        /// Converts layout metres into canvas units at the 1280x720 reference: the tablet is 0.268
        /// * 2450 = 656.6 units wide and 0.242 * 2450 = 592.9 tall.
        /// </summary>
        private const float Scale = 2450f;
        /// <summary>
        /// Added to every part's negated z in Part, so a part at z = 0 sits 0.027 * 2450 = 66.15
        /// units below the tablet's centre.
        /// </summary>
        private const float CentreZ = -0.027f;
        private const float DrawWidth = 0.268f;
        private const float DrawHeight = 0.242f;
        private const float ScreenX = -0.0123f;
        private const float ScreenZ = -0.002f;
        /// <summary>
        /// The screen face measures 0.1495 * 2450 = 366.3 by 0.112 * 2450 = 274.4 canvas units.
        /// </summary>
        private const float ScreenW = 0.1495f;
        private const float ScreenH = 0.112f;

        private Canvas _canvas;
        private RawImage _picture;
        private RawImage _static;
        private Image _flash;
        private Image _recDot;
        private Image _redButtonFace;
        private Label _camera;
        private Label _cameraSub;
        private Label _rec;
        private Label _where;
        private Label _stats;
        private Label _noSignal;
        private Label _reason;
        private Label _hints;
        private Texture2D _noise;
        private Color32[] _noisePixels;
        /// <summary>
        /// Unscaled time at which Update next regenerates the static.
        /// </summary>
        private float _nextNoise;
        /// <summary>
        /// Unscaled time at which the switch flash has fully faded.
        /// </summary>
        private float _flashUntil;
        /// <summary>
        /// Copied from the last Apply, so Update knows whether to pulse the red button.
        /// </summary>
        private bool _live;

        internal static bool IsOpen => _instance != null && _instance._canvas != null && _instance._canvas.enabled;

        /// <summary>
        /// Shows whatever the last Apply left. On first use, this is the defaults Ensure built:
        /// static, NO SIGNAL and a REC 00:00:00 readout.
        /// </summary>
        internal static void Open()
        {
            Ensure();
            _instance._canvas.enabled = true;
        }

        /// <summary>
        /// Creates the viewer if needed, shows it and fills it from the given Info, which is passed
        /// by read-only reference.
        /// </summary>
        internal static void Present(in Info info)
        {
            Ensure();
            _instance._canvas.enabled = true;
            _instance.Apply(info);
        }

        /// <summary>
        /// Never creates the viewer, so calling it before any Open or Present does nothing.
        /// </summary>
        internal static void Hide()
        {
            if (_instance != null && _instance._canvas != null)
            {
                _instance._canvas.enabled = false;
            }
        }

        /// <summary>
        /// Starts a 0.18 s white flash over the picture, which Update fades out. It has no effect
        /// until the viewer exists.
        /// </summary>
        internal static void FlashSwitch()
        {
            if (_instance != null)
            {
                _instance._flashUntil = Time.unscaledTime + 0.18f;
            }
        }

        /// <summary>
        /// Sends the label as Custom, which selects Apply's test layout. A null texture shows NO
        /// SIGNAL with TEST CAMERA beneath it. A null label leaves Custom null, so Apply falls back
        /// to its normal no-signal or live branches.
        /// </summary>
        internal static void Show(RenderTexture texture, string label)
        {
            Present(new Info
            {
                Texture = texture,
                Custom = label,
                Sounds = -1,
                Reason = texture == null ? "TEST CAMERA" : null,
            });
        }

        /// <summary>
        /// Only changes the bottom-left text while the viewer is open. It expects a non-null label,
        /// because ToUpperInvariant is called on it.
        /// </summary>
        internal static void SetLabel(string label)
        {
            if (_instance == null || !IsOpen)
            {
                return;
            }
            _instance._where.Text = label.ToUpperInvariant();
        }

        /// <summary>
        /// A null Texture means no signal. A non-null Custom selects the test layout. A negative
        /// Sounds reads MIC OFF.
        /// </summary>
        internal struct Info
        {
            internal RenderTexture Texture;
            internal int Number;
            internal int Index;
            internal int Watchable;
            internal bool YourKit;
            internal string Where;
            internal float Fps;
            internal int Sounds;
            internal float RecordingSeconds;
            internal string Reason;
            internal string Custom;
        }

        private void Apply(in Info info)
        {
            // Every visibility switch below depends only on whether there is a texture, except the
            // stats line, which is also hidden in the test layout.
            bool live = info.Texture != null;
            _live = live;
            _picture.texture = info.Texture;
            _picture.enabled = live;
            _static.enabled = !live;
            _noSignal.Visible = !live;
            _reason.Visible = !live;
            _rec.Visible = live;
            _recDot.enabled = live;
            _stats.Visible = live && info.Custom == null;

            // The test layout leaves the REC readout holding whatever it last showed.
            if (info.Custom != null)
            {
                _camera.Text = "CAM TEST";
                _cameraSub.Text = "";
                _where.Text = info.Custom.ToUpperInvariant();
                _reason.Text = info.Reason ?? "";
            }
            else if (!live)
            {
                _camera.Text = "CAM --";
                // For example, Watchable 3 shows "3 ON", while 0 shows nothing.
                _cameraSub.Text = info.Watchable > 0 ? info.Watchable + " ON" : "";
                _where.Text = "";
                _reason.Text = info.Reason ?? "";
            }
            else
            {
                _camera.Text = info.Number > 0 ? "CAM " + info.Number : "CAM ?";
                // Index 2 of 3 with YourKit gives "2/3  YOUR KIT". Watchable 1 with YourKit gives
                // just "YOUR KIT", and without it the line is empty.
                _cameraSub.Text = (info.Watchable > 1 ? info.Index + "/" + info.Watchable : "") + (info.YourKit ? (info.Watchable > 1 ? "  YOUR KIT" : "YOUR KIT") : "");
                _where.Text = info.Where ?? "";
                _stats.Text = info.Sounds >= 0 ? "MIC " + info.Sounds : "MIC OFF";
                // Negative times clamp to zero. For example, 3725.4 s gives hours 1, minutes 62 %
                // 60 = 2 and secs 3725 % 60 = 5, so the readout is "REC 01:02:05". Past 99 hours,
                // the hours field grows to three digits.
                float seconds = Mathf.Max(0f, info.RecordingSeconds);
                int hours = (int)(seconds / 3600f);
                int minutes = (int)(seconds / 60f) % 60;
                int secs = (int)seconds % 60;
                _rec.Text = string.Format("REC {0:00}:{1:00}:{2:00}", hours, minutes, secs);
            }
        }

        // Everything that needs a clock on it ticks here.
        private void Update()
        {
            // Nothing animates while hidden, so the blink, pulse, flash and static all freeze
            // until the canvas is shown again.
            if (_canvas == null || !_canvas.enabled)
            {
                return;
            }

            // The dot is solid for 0.62 s of every second and drops to 15% alpha for the rest.
            bool blink = (Time.unscaledTime % 1f) < 0.62f;
            if (_recDot != null && _recDot.enabled)
            {
                _recDot.color = blink ? Rec : new Color(Rec.r, Rec.g, Rec.b, 0.15f);
            }

            // The red button breathes slowly while it is recording, resting otherwise.
            if (_redButtonFace != null)
            {
                // The blend factor swings between 0.3 and 1.0 toward RedGlow, with a period of
                // 2π/3, about 2.1 s.
                _redButtonFace.color = _live
                    ? Color.Lerp(RedButton, RedGlow, 0.65f + 0.35f * Mathf.Sin(Time.unscaledTime * 3f))
                    : RedButton;
            }

            if (_flash != null)
            {
                // The flash alpha falls linearly from 0.55 to 0. With 0.09 s left, it is 0.5 *
                // 0.55 = 0.275.
                float left = _flashUntil - Time.unscaledTime;
                _flash.enabled = left > 0f;
                if (left > 0f)
                {
                    _flash.color = new Color(1, 1, 1, Mathf.Clamp01(left / 0.18f) * 0.55f);
                }
            }

            // The snow on CAM --, refreshed a few times a second while it is showing.
            if (_static != null && _static.enabled && _noise != null && _noisePixels != null && Time.unscaledTime >= _nextNoise)
            {
                // A 0.06 s interval gives about 16 new frames of snow a second.
                _nextNoise = Time.unscaledTime + 0.06f;
                for (int i = 0; i < _noisePixels.Length; i++)
                {
                    // Xorshift with shifts 13, 17 and 5 on a uint, so the bits wrap and never
                    // overflow. The seed must stay non-zero, or every value would stay zero.
                    _seed ^= _seed << 13;
                    _seed ^= _seed >> 17;
                    _seed ^= _seed << 5;
                    // The low six bits give a grey level from 18 to 81, keeping the snow dark.
                    byte v = (byte)(18 + (_seed & 63));
                    _noisePixels[i] = new Color32(v, v, v, 255);
                }
                _noise.SetPixels32(_noisePixels);
                // Uploads the new pixels without generating mipmaps; the texture has none.
                _noise.Apply(false);
            }
        }

        /// <summary>
        /// Frees the noise texture, which Ensure created and this viewer owns.
        /// </summary>
        private void OnDestroy()
        {
            if (_noise != null)
            {
                Destroy(_noise);
            }
        }

        // ---- the fixture ----------------------------------------------------------------

        private uint _seed = 1234567;

        /// <summary>
        /// Builds the whole overlay once, then returns early on every later call. Children are
        /// added in drawing order, since later siblings render on top of earlier ones.
        /// </summary>
        private static void Ensure()
        {
            if (_instance != null)
            {
                return;
            }
            var go = new GameObject("UCA CartCam Viewer");
            // Keeps the overlay alive across scene loads.
            DontDestroyOnLoad(go);
            var viewer = go.AddComponent<CartCamViewer>();
            _instance = viewer;
            var canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sorting order draw on top, so 400 keeps this above
            // lower-ordered UI.
            canvas.sortingOrder = 400;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280, 720);
            // A match of 1 scales only by screen height: a 1440-pixel-tall screen doubles every
            // canvas unit, whatever the width.
            scaler.matchWidthOrHeight = 1f;

            viewer._canvas = canvas;
            var font = FindGameFont();

            // The whole tablet hangs off the bottom centre of the screen. Every figure in the
            // layout below is in metres and scaled into canvas units by Scale.
            var rigObject = new GameObject("Tablet", typeof(RectTransform));
            rigObject.transform.SetParent(go.transform, false);
            var rig = rigObject.GetComponent<RectTransform>();
            rig.anchorMin = rig.anchorMax = new Vector2(0.5f, 0f);
            rig.pivot = new Vector2(0.5f, 0f);                         // The tablet's bottom edge.
            rig.sizeDelta = new Vector2(DrawWidth * Scale, DrawHeight * Scale);
            rig.anchoredPosition = new Vector2(0f, 58f);                // Just above the bottom of the screen.

            // ---- the camera: a lump of rugged plastic -------------------------------------
            Part(rig, "Antenna Collar", -0.085f, -0.088f, 0.016f, 0.012f, Rubber);
            // The antenna is drawn before the casing so that the casing covers its base. The
            // collar spans 134.75 to 164.15 units above the tablet centre, while the casing edge's
            // top lies at -66.15 + 208.25 = 142.1, so only its upper part shows.
            Part(rig, "Antenna Shaft", -0.085f, -0.113f, 0.011f, 0.054f, Rubber);
            Part(rig, "Antenna Shaft Shine", -0.0875f, -0.113f, 0.003f, 0.048f, RubberLight);
            var knob = Part(rig, "Antenna Knob", -0.085f, -0.1415f, 0.013f, 0.013f, Rubber);
            // All round pieces share the one cached sprite from Circle.
            knob.sprite = Circle();

            // The casing is two pieces nested: a darker edge and the yellow face.
            Part(rig, "Casing Edge", 0f, 0f, 0.25f, 0.17f, YellowEdge);
            Part(rig, "Casing", 0f, 0.0005f, 0.2445f, 0.1645f, Yellow);
            Part(rig, "Casing Top Light", 0f, -0.0815f, 0.236f, 0.0025f, YellowLight);

            // Four rubber bumpers, one a corner.
            foreach (float x in new[] { -0.118f, 0.118f })
            {
                foreach (float z in new[] { -0.078f, 0.078f })
                {
                    Part(rig, "Bumper", x, z, 0.032f, 0.032f, Rubber);
                    Part(rig, "Bumper Face", x, z, 0.026f, 0.026f, RubberLight);
                }
            }

            // The red button, with its own raised rim rather than just being red in the middle.
            Part(rig, "Red Button Rim", 0.095f, -0.04f, 0.022f, 0.016f, new Color(0.45f, 0.05f, 0.04f));
            // Kept so that Update can recolour it each frame.
            viewer._redButtonFace = Part(rig, "Red Button", 0.095f, -0.04f, 0.018f, 0.012f, RedButton);

            // ---- the grey buttons ---------------------------------------------------------
            // Two small dark buttons under a divider.
            Part(rig, "Divider", 0.095f, -0.012f, 0.03f, 0.002f, Dark);
            foreach (float z in new[] { 0.005f, 0.04f })
            {
                Part(rig, "Grey Button", 0.095f, z, 0.022f, 0.016f, Dark);
                Part(rig, "Grey Button Face", 0.095f, z, 0.018f, 0.012f, DarkLight);
            }

            // A row of vent holes in the bottom edge.
            Part(rig, "Vent Strip", 0f, 0.079f, 0.12f, 0.009f, Rubber);
            for (int slot = 0; slot < 5; slot++)
            {
                // Five slots from -0.048 to 0.048 in steps of 0.024, centred on the strip.
                Part(rig, "Vent Slot", -0.048f + slot * 0.024f, 0.079f, 0.01f, 0.005f, Dark);
            }

            // ---- the bezel and the screen -------------------------------------------------
            // A black strip around the screen inside the yellow casing.
            Part(rig, "Bezel", ScreenX, ScreenZ, 0.1695f, 0.132f, Rubber);

            // The screen face. Masked, so camera content bleeds to the edge instead of
            // overflowing the casing.
            var screen = Part(rig, "Screen", ScreenX, ScreenZ, ScreenW, ScreenH, ScreenBlack);
            var face = screen.rectTransform;
            // Clips the picture, static, flash and text to the screen rectangle.
            face.gameObject.AddComponent<RectMask2D>();

            float pictureHeight = ScreenH * Scale;
            // The picture is always 4:3 at the screen's height: 274.4 by 365.9 units, just inside
            // the 366.3-unit screen. A source texture of another aspect is stretched to fit.
            float pictureWidth = pictureHeight * 4f / 3f;

            // The snow on CAM --: a small texture scaled up point-sampled.
            viewer._static = Child<RawImage>(face, "Static", pictureWidth, pictureHeight);
            // 136 by 102 is close to 4:3. Point filtering turns each noise pixel into a hard block
            // of about 2.7 canvas units.
            viewer._noise = new Texture2D(136, 102, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp, name = "UCA CartCam Static" };
            viewer._noisePixels = new Color32[136 * 102];
            viewer._static.texture = viewer._noise;

            // Created after the static, so it draws over the snow. The flash is created next and
            // draws over both; the labels come later still and draw over all three.
            viewer._picture = Child<RawImage>(face, "Picture", pictureWidth, pictureHeight);
            viewer._picture.enabled = false;
            viewer._flash = Child<Image>(face, "Flash", pictureWidth, pictureHeight);
            viewer._flash.color = new Color(1, 1, 1, 0);
            viewer._flash.enabled = false;

            // ---- the text on it -----------------------------------------------------------
            float inset = 10f;
            viewer._camera = Label.Make(face, "Camera", font, 20f, Color.white, TextAnchor.UpperLeft, new Vector2(0f, 1f), new Vector2(inset, -6f), "CAM --");
            viewer._cameraSub = Label.Make(face, "Camera Sub", font, 13f, Yellow, TextAnchor.UpperLeft, new Vector2(0f, 1f), new Vector2(inset, -29f), "");
            // A 9-unit dot placed from the screen's top-right corner, to the left of the REC text.
            viewer._recDot = Child<Image>(face, "Rec Dot", 9f, 9f);
            viewer._recDot.sprite = Circle();
            viewer._recDot.color = Rec;
            var recDot = viewer._recDot.rectTransform;
            recDot.anchorMin = recDot.anchorMax = new Vector2(1f, 1f);
            recDot.anchoredPosition = new Vector2(-104f, -15f);
            viewer._rec = Label.Make(face, "Rec", font, 14f, Color.white, TextAnchor.UpperRight, new Vector2(1f, 1f), new Vector2(-inset, -8f), "REC 00:00:00");
            viewer._where = Label.Make(face, "Where", font, 13f, Color.white, TextAnchor.LowerLeft, new Vector2(0f, 0f), new Vector2(inset, 6f), "");
            viewer._stats = Label.Make(face, "Stats", font, 13f, Color.white, TextAnchor.LowerRight, new Vector2(1f, 0f), new Vector2(-inset, 6f), "");
            viewer._noSignal = Label.Make(face, "No Signal", font, 34f, Color.white, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0f, 8f), "NO SIGNAL");
            viewer._reason = Label.Make(face, "Reason", font, 13f, Dim, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), "");
            // Parented to the canvas root rather than the screen, so it sits below the tablet and
            // is not masked.
            viewer._hints = Label.Make(go.transform, "Hints", font, 14f, Dim, TextAnchor.LowerCenter, new Vector2(0.5f, 0f), new Vector2(0f, 38f), "[SCROLL]  SWITCH CAMERA        [E]  CLOSE");

            // Built hidden; only Open, Present and Show turn it on.
            canvas.enabled = false;
        }

        // Placed in metres on the tablet and scaled into canvas units.
        private static Image Part(RectTransform tablet, string name, float x, float z, float width, float height, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(tablet, false);
            var image = go.AddComponent<Image>();
            image.color = color;
            image.raycastTarget = false;
            var rect = image.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width * Scale, height * Scale);
            // Part negates x, so positive x moves a part left: the red button at 0.095 lands
            // 232.75 units left of centre, and the screen at -0.0123 lands 30.1 right. Positive z
            // moves a part down, after the CentreZ shift.
            rect.anchoredPosition = new Vector2(-x * Scale, (-z + CentreZ) * Scale);
            return image;
        }

        /// <summary>
        /// Unlike Part, it takes sizes in canvas units and centres the graphic on its parent.
        /// </summary>
        private static T Child<T>(RectTransform parent, string name, float width, float height) where T : MaskableGraphic
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var graphic = go.AddComponent<T>();
            graphic.raycastTarget = false;
            var rect = graphic.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, height);
            rect.anchoredPosition = Vector2.zero;
            return graphic;
        }

        private static readonly Color Yellow = new Color(0.96f, 0.72f, 0.07f, 1f);
        private static readonly Color YellowEdge = new Color(0.7f, 0.5f, 0.04f, 1f);
        private static readonly Color YellowLight = new Color(1f, 0.82f, 0.25f, 1f);
        private static readonly Color Rubber = new Color(0.07f, 0.07f, 0.075f, 1f);
        private static readonly Color RubberLight = new Color(0.12f, 0.12f, 0.13f, 1f);
        private static readonly Color Dark = new Color(0.13f, 0.13f, 0.14f, 1f);
        private static readonly Color DarkLight = new Color(0.21f, 0.21f, 0.22f, 1f);
        private static readonly Color ScreenBlack = new Color(0.035f, 0.035f, 0.04f, 1f);
        private static readonly Color RedButton = new Color(0.72f, 0.09f, 0.06f, 1f);
        private static readonly Color RedGlow = new Color(1f, 0.22f, 0.15f, 1f);
        private static readonly Color Rec = new Color(0.95f, 0.16f, 0.12f, 1f);
        private static readonly Color Dim = new Color(0.75f, 0.75f, 0.75f, 1f);

        /// <summary>
        /// Make sets exactly one of the two fields. A default Label has neither, so its setters do
        /// nothing.
        /// </summary>
        private struct Label
        {
            private TextMeshProUGUI _tmp;
            private Text _plain;

            internal string Text
            {
                set
                {
                    if (_tmp != null)
                    {
                        // Skips the assignment when the text is unchanged, so the text mesh is not
                        // marked for a rebuild.
                        if (_tmp.text != value)
                        {
                            _tmp.text = value;
                        }
                    }
                    else if (_plain != null && _plain.text != value)
                    {
                        _plain.text = value;
                    }
                }
            }

            internal bool Visible
            {
                set
                {
                    if (_tmp != null)
                    {
                        _tmp.enabled = value;
                    }
                    if (_plain != null)
                    {
                        _plain.enabled = value;
                    }
                }
            }

            internal static Label Make(Transform parent, string name, TMP_FontAsset font, float size, Color color, TextAnchor anchor, Vector2 anchorPoint, Vector2 position, string text)
            {
                var go = new GameObject(name, typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var rect = go.GetComponent<RectTransform>();
                rect.anchorMin = rect.anchorMax = anchorPoint;
                rect.pivot = PivotFor(anchor);
                // Boxes are 380 units wide and 1.4 times the font size tall. Overflow is allowed,
                // so longer text spills past the box.
                rect.sizeDelta = new Vector2(380f, size * 1.4f);
                rect.anchoredPosition = position;
                var label = new Label();
                if (font != null)
                {
                    var tmp = go.AddComponent<TextMeshProUGUI>();
                    tmp.font = font;
                    tmp.fontSize = size;
                    tmp.color = color;
                    // MiddleLeft, MiddleRight and MiddleCenter all fall through to Center.
                    tmp.alignment = anchor switch
                    {
                        TextAnchor.UpperLeft => TextAlignmentOptions.TopLeft,
                        TextAnchor.UpperCenter => TextAlignmentOptions.Top,
                        TextAnchor.UpperRight => TextAlignmentOptions.TopRight,
                        TextAnchor.LowerLeft => TextAlignmentOptions.BottomLeft,
                        TextAnchor.LowerCenter => TextAlignmentOptions.Bottom,
                        TextAnchor.LowerRight => TextAlignmentOptions.BottomRight,
                        _ => TextAlignmentOptions.Center,
                    };
                    tmp.raycastTarget = false;
                    // Labels show their text literally, with no markup tags interpreted.
                    tmp.richText = false;
                    tmp.overflowMode = TextOverflowModes.Overflow;
                    tmp.text = text;
                    label._tmp = tmp;
                }
                else
                {
                    var plain = go.AddComponent<Text>();
                    // If the built-in font cannot be loaded, the exception is swallowed and the
                    // label keeps no assigned font.
                    try
                    {
                        plain.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                    }
                    catch
                    {
                    }
                    // Legacy text is drawn at 80% size, so size 20 becomes 16.
                    plain.fontSize = Mathf.RoundToInt(size * 0.8f);
                    plain.color = color;
                    plain.alignment = anchor;
                    plain.raycastTarget = false;
                    plain.horizontalOverflow = HorizontalWrapMode.Overflow;
                    plain.verticalOverflow = VerticalWrapMode.Overflow;
                    plain.text = text;
                    label._plain = plain;
                }
                return label;
            }

            /// <summary>
            /// The pivot matches the anchor, so each label's position offsets from the same corner
            /// or edge its text is aligned to.
            /// </summary>
            private static Vector2 PivotFor(TextAnchor anchor)
            {
                return anchor switch
                {
                    TextAnchor.UpperLeft => new Vector2(0f, 1f),
                    TextAnchor.UpperCenter => new Vector2(0.5f, 1f),
                    TextAnchor.UpperRight => new Vector2(1f, 1f),
                    TextAnchor.LowerLeft => new Vector2(0f, 0f),
                    TextAnchor.LowerCenter => new Vector2(0.5f, 0f),
                    TextAnchor.LowerRight => new Vector2(1f, 0f),
                    _ => new Vector2(0.5f, 0.5f),
                };
            }
        }

        // Any text this game has built is close enough.
        private static TMP_FontAsset FindGameFont()
        {
            try
            {
                // Tries the game's item-info text first, then any loaded TextMeshPro object,
                // including inactive ones, and takes the first that has a font.
                var info = ItemInfoExtraUI.instance;
                if (info != null && info.Text != null && info.Text.font != null)
                {
                    return info.Text.font;
                }
                var all = Resources.FindObjectsOfTypeAll<TextMeshProUGUI>();
                foreach (var text in all)
                {
                    if (text != null && text.font != null)
                    {
                        return text.font;
                    }
                }
            }
            catch (Exception why)
            {
                // Any exception is logged at debug level, and returning null makes every Label
                // fall back to legacy Text.
                UniversalCartHitch.Logger.LogDebug("CartCam viewer: game font not found (" + why.Message + "); using a plain font.");
            }
            return null;
        }

        /// <summary>
        /// Built once and shared by every viewer and round part.
        /// </summary>
        private static Sprite _circle;

        private static Sprite Circle()
        {
            if (_circle != null)
            {
                return _circle;
            }
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false) { name = "UCA CartCam Dot", wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[32 * 32];
            float radius = 15f;
            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Antialiased edge: alpha is 15 - d + 0.5, clamped. A pixel at distance 14.5
                    // or less is opaque, one at exactly 15 gets 127, and one at 15.5 or more is
                    // clear.
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(16f, 16f));
                    byte a = (byte)(Mathf.Clamp01(radius - d + 0.5f) * 255f);
                    pixels[y * 32 + x] = new Color32(255, 255, 255, a);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false);
            // The pixels-per-unit value has no effect on size here, because each Image stretches
            // the sprite to its own rectangle.
            _circle = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
            return _circle;
        }
    }
}

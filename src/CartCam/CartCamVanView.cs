/*
 * Shows the van monitor's current picture in a large screen-space overlay and lets the host step
 * the van camera with the mouse wheel. Open builds the UI once, on first use, and activates it.
 * After that, Tick must run repeatedly while the view is open: it closes the view when any close
 * condition is met, turns wheel input into camera steps, and refreshes the feed, static, labels
 * and flash from the monitor. Close only hides the root. The shared static fields hold the UI
 * references and the timers that these methods use.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using UniversalCartHitch.Hitching;
using UniversalCartHitch.Interaction;

namespace UniversalCartHitch.CartCam
{
    // The big viewer opened against the van monitor. Camera switching is host-authoritative;
    // a joiner still views it.
    internal static class CartCamVanView
    {
        /// <summary>
        /// Guards Open, Close and Tick, so a repeated Open or Close does nothing and Tick does no
        /// work while the view is closed.
        /// </summary>
        internal static bool IsOpen { get; private set; }

        /// <summary>
        /// Distance in metres between the main camera and the monitor screen beyond which Tick
        /// closes the view.
        /// </summary>
        private const float CloseDistance = 4.5f;
        private static GameObject _root;
        private static RawImage _feed, _static;
        private static TextMeshProUGUI _label, _index, _hint, _noSignal;
        /// <summary>
        /// Unscaled time before which wheel input is ignored; each accepted scroll pushes it 0.15 s
        /// ahead.
        /// </summary>
        private static float _scrollCooldownUntil;
        private static float _flashUntil;
        /// <summary>
        /// Frame on which Open ran; Tick ignores an Interact press read on that same frame, so the
        /// press that opened the view does not also close it.
        /// </summary>
        private static int _openedFrame = -1;
        private static Image _flash;

        internal static void Open()
        {
            if (IsOpen) return;
            if (CartCamVanMonitor.Instance == null || CartCamInteraction.GameMenuOpen()) return;
            // Closes the other CartCam viewer first, so the two views are not shown at once.
            CartCamInteraction.CloseViewer("the van monitor was opened");
            // The UI is built on the first Open and reused afterwards; Create leaves the root
            // inactive, and the next line activates it.
            if (_root == null) Create();
            IsOpen = true;
            _openedFrame = Time.frameCount;
            _root.SetActive(true);
            // Being the host here only changes the hint text and the log line; whether a scroll
            // actually switches cameras is decided by TryStepVan in Tick.
            bool host = !Networking.HitchNetwork.IsClient;
            if (_hint != null)
            {
                _hint.text = host ? "[SCROLL]  SWITCH CAMERA FOR EVERYONE        [E]  CLOSE"
                                   : "THE HOST CONTROLS THIS MONITOR        [E]  CLOSE";
            }
            UniversalCartHitch.Logger.LogInfo("CartCam van monitor: enlarged view OPENED (" + (host ? "host - can switch" : "non-host - view only") + ").");
        }

        /// <summary>
        /// The reason is used only in the log message; a Close while already closed returns without
        /// logging.
        /// </summary>
        internal static void Close(string why)
        {
            if (!IsOpen) return;
            IsOpen = false;
            if (_root != null) _root.SetActive(false);
            UniversalCartHitch.Logger.LogInfo("CartCam van monitor: enlarged view CLOSED (" + why + ").");
        }

        internal static void Tick()
        {
            if (!IsOpen) return;
            var monitor = CartCamVanMonitor.Instance;
            var player = PlayerAvatar.instance;
            // Each close check returns at once, so no UI is updated in a tick that closes the
            // view; the distance check is skipped when there is no main camera.
            if (monitor == null || monitor.Screen == null) { Close("the monitor is gone"); return; }
            if (CartCamInteraction.GameMenuOpen()) { Close("a game menu was opened"); return; }
            if (player == null || player.isDisabled || player.deadSet) { Close("you died"); return; }
            if (Camera.main != null && Vector3.Distance(Camera.main.transform.position, monitor.Screen.transform.position) > CloseDistance)
            {
                Close("you walked away");
                return;
            }
            if (Time.frameCount != _openedFrame && SemiFunc.InputDown(InputKey.Interact)) { Close("closed with E"); return; }

            // Values within 0.01 of zero count as no scroll; a negative delta steps +1 and a
            // positive one steps -1.
            float scroll = Input.mouseScrollDelta.y;
            if (Mathf.Abs(scroll) > 0.01f && Time.unscaledTime >= _scrollCooldownUntil)
            {
                // The cooldown is set before the step result is known, so failed steps also
                // rate-limit the notice. Example: scrolling -1 at t=10.00 steps +1, blocks the
                // wheel until 10.15 and, on success, flashes until 10.12.
                _scrollCooldownUntil = Time.unscaledTime + 0.15f;
                if (CartCamNetwork.TryStepVan(scroll < 0f ? 1 : -1))
                    _flashUntil = Time.unscaledTime + 0.12f;
                else
                    InteractionPrompt.Notify("Only the host can switch the van monitor", 1.4f);
            }

            var device = CartCamFeeds.VanCamera;
            RenderTexture picture = monitor.CurrentPicture;
            // The view counts as live only when both a device and a picture exist; otherwise the
            // static texture and NO SIGNAL are shown instead of the feed.
            bool live = device != null && picture != null;
            if (_feed != null)
            {
                _feed.texture = picture;
                _feed.enabled = live;
            }
            if (_static != null)
            {
                _static.texture = monitor.StaticTexture;
                _static.enabled = !live;
            }
            if (_noSignal != null) _noSignal.enabled = !live;
            if (_label != null)
                _label.text = live ? string.Format("CAM {0}  -  {1}", CartCamPairing.CameraNumber(device), CartCamFeeds.KindLabel(device)) : "NO SIGNAL";
            if (_index != null)
            {
                int count = CartCamFeeds.Watchable().Count;
                // The position is IndexOf+1, so the first watchable camera reads "1 / n"; without
                // a signal it reads "0 / n".
                _index.text = live ? string.Format("{0} / {1}   LIVE", CartCamFeeds.Watchable().IndexOf(device) + 1, count) : string.Format("0 / {0}", count);
            }
            // The white flash stays visible for about 0.12 s after a successful switch.
            if (_flash != null) _flash.enabled = Time.unscaledTime < _flashUntil;
        }

        // A compact symbolic door monitor.
        private static void Create()
        {
            // DontDestroyOnLoad keeps the built UI across scene loads, which lets Open build it
            // only once.
            _root = new GameObject("UCA Van Monitor View");
            Object.DontDestroyOnLoad(_root);

            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 400 places this overlay canvas above canvases with lower orders. With
            // a 1280x720 reference and height fully matched, all sizes below are in 720-pixel-high
            // units on any screen.
            canvas.sortingOrder = 400;
            var scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1280f, 720f);
            scaler.matchWidthOrHeight = 1f;

            var font = GameFont();
            var dim = Rect(_root.transform, "Dim", Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.55f));
            // Stretching the anchors to 0..1 with zero size makes the dim layer cover the whole
            // screen, overriding the centred anchors that Rect sets.
            dim.anchorMin = Vector2.zero; dim.anchorMax = Vector2.one; dim.sizeDelta = Vector2.zero;

            // Small door terminal, not a card: metal body, dark screen, corner screws.
            var housing = Rect(_root.transform, "Housing", new Vector2(0f, 14f), new Vector2(710f, 576f), new Color(0.15f, 0.16f, 0.17f, 1f));
            Rect(housing, "Housing Edge", Vector2.zero, new Vector2(702f, 568f), new Color(0.20f, 0.21f, 0.22f, 1f));
            Rect(housing, "Bezel", new Vector2(0f, 12f), new Vector2(664f, 504f), new Color(0.06f, 0.06f, 0.065f, 1f));
            var screen = Rect(housing, "Screen", new Vector2(0f, 12f), new Vector2(640f, 480f), Color.black);
            // Clips everything placed on the 640x480 screen to its rectangle.
            screen.gameObject.AddComponent<RectMask2D>();
            // Places four bolts at (±342, ±274) from the housing centre, just inside its 710x576
            // corners.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sy in new[] { -1f, 1f })
                    Rect(housing, "Bolt", new Vector2(sx * 342f, sy * 274f), new Vector2(10f, 10f), new Color(0.38f, 0.39f, 0.40f, 1f));

            // Siblings are drawn in creation order, so the static is drawn first, then the feed
            // over it, then the flash, then the text on top.
            _static = Raw(screen, "Static", 640f, 480f);
            _static.color = new Color(0.6f, 0.6f, 0.6f, 1f);
            _feed = Raw(screen, "Feed", 640f, 480f);
            _flash = Rect(screen, "Switch Flash", Vector2.zero, new Vector2(640f, 480f), new Color(1f, 1f, 1f, 0.25f)).GetComponent<Image>();
            _flash.enabled = false;
            _noSignal = Label(screen, "No Signal", font, 40f, Color.white, TextAlignmentOptions.Center, Vector2.zero, new Vector2(640f, 60f));
            _noSignal.text = "NO SIGNAL";

            _label = Label(screen, "Camera", font, 20f, Color.white, TextAlignmentOptions.TopLeft, new Vector2(-106f, 214f), new Vector2(400f, 28f));
            _index = Label(screen, "Index", font, 16f, new Color(1f, 1f, 1f, 0.85f), TextAlignmentOptions.TopRight, new Vector2(206f, 216f), new Vector2(200f, 24f));
            var brand = Label(housing, "Brand", font, 12f, new Color(0.7f, 0.72f, 0.70f, 0.8f), TextAlignmentOptions.Left, new Vector2(-230f, -262f), new Vector2(200f, 18f));
            brand.text = "VAN SECURITY MONITOR";
            Rect(housing, "Status Light", new Vector2(312f, -262f), new Vector2(9f, 9f), new Color(0.30f, 1f, 0.40f, 1f));
            // The hint is parented to the canvas root rather than the housing, so it sits below
            // the housing in canvas units.
            _hint = Label(_root.transform, "Hints", font, 14f, new Color(1f, 1f, 1f, 0.8f), TextAlignmentOptions.Center, new Vector2(0f, -272f), new Vector2(900f, 24f));

            _root.SetActive(false);
        }

        /// <summary>
        /// Every helper centres its anchors and turns off raycast targets, so positions are offsets
        /// from the parent's centre and the overlay does not catch clicks.
        /// </summary>
        private static RectTransform Rect(Transform parent, string name, Vector2 pos, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = size;
            r.anchoredPosition = pos;
            return r;
        }

        /// <summary>
        /// Leaves anchoredPosition at its default, so the raw image is centred on its parent.
        /// </summary>
        private static RawImage Raw(Transform parent, string name, float w, float h)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var raw = go.AddComponent<RawImage>();
            raw.raycastTarget = false;
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = new Vector2(w, h);
            return raw;
        }

        private static TextMeshProUGUI Label(Transform parent, string name, TMP_FontAsset font, float size, Color color, TextAlignmentOptions align, Vector2 pos, Vector2 box)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var t = go.AddComponent<TextMeshProUGUI>();
            // With a null font the TextMeshPro default font is kept.
            if (font != null) t.font = font;
            t.fontSize = size;
            t.color = color;
            t.alignment = align;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.raycastTarget = false;
            var r = t.rectTransform;
            r.anchorMin = r.anchorMax = new Vector2(0.5f, 0.5f);
            r.sizeDelta = box;
            r.anchoredPosition = pos;
            return t;
        }

        // Take whatever font the game's UI already uses.
        private static TMP_FontAsset GameFont()
        {
            // Prefers the item info text's font, otherwise takes the first loaded TextMeshProUGUI
            // that has a font; any exception is swallowed and null is returned.
            try
            {
                var info = ItemInfoExtraUI.instance;
                if (info != null && info.Text != null && info.Text.font != null) return info.Text.font;
                foreach (var t in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                    if (t != null && t.font != null) return t.font;
            }
            catch { }
            return null;
        }

    }
}

/*
 * Draws a radial fill ring with a label at screen centre for whichever caller is holding a key.
 * Show claims the ring for an owner and records the frame, and another owner cannot take it until
 * the current one has gone a whole frame without drawing. LateTick runs after the interaction
 * updates and hides the ring, releasing ownership, when the owner did not redraw it this frame or
 * a game menu is open. The canvas is built on the first Show, using the game's round bar sprite if
 * one is found and a generated ring texture otherwise.
 */
using UniversalCartHitch.CartCam;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace UniversalCartHitch.Interaction
{
    /// <summary>
    /// A progress ring drawn under the crosshair while a key is held. It uses
    /// the game's own round bar image when one exists, otherwise a plain ring.
    /// One owner draws it per frame; it hides when not redrawn.
    /// </summary>
    internal static class HoldProgressRing
    {
        /// <summary>
        /// Null until Create succeeds; it is set back to null on failure, so the next Show tries
        /// again.
        /// </summary>
        private static GameObject _root;
        private static Image _fill;
        private static Image _back;
        private static TextMeshProUGUI _label;
        private static string _labelText = string.Empty;
        /// <summary>
        /// The caller currently drawing the ring, compared by reference.
        /// </summary>
        private static object _owner;
        /// <summary>
        /// Frame of the last Show; -1 until the first one.
        /// </summary>
        private static int _shownFrame = -1;
        /// <summary>
        /// Held in a static so the generated texture stays referenced while the fallback sprite
        /// uses it.
        /// </summary>
        private static Texture2D _fallbackTexture;

        /// <summary>
        /// Ring width and height in canvas units, scaled against a 720-unit-high reference.
        /// </summary>
        private const float Size = 30f;

        internal static void Show(object owner, float progress, string label)
        {
            // Another owner keeps the ring if it drew this frame or the previous one. At frame
            // 100, a draw at frame 99 still blocks a new owner, while one at 98 does not.
            if (_owner != null && _owner != owner && _shownFrame >= global::UnityEngine.Time.frameCount - 1)
            {
                return;
            }
            if (CartCamInteraction.GameMenuOpen())
            {
                return;
            }

            // Built on first use; a failed build returns false and is retried on the next Show.
            if (_root == null && !Create())
            {
                return;
            }

            _owner = owner;
            _shownFrame = global::UnityEngine.Time.frameCount;
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }
            // Progress is clamped to 0..1, so callers may pass values that overshoot.
            _fill.fillAmount = Mathf.Clamp01(progress);
            // The TextMeshPro text is reassigned only when the label actually changes.
            if (_label != null && label != _labelText)
            {
                _labelText = label;
                _label.text = label;
            }
        }

        /// <summary>
        /// Hides this frame's ring if its owner did not redraw it; runs after
        /// all interaction updates.
        /// </summary>
        internal static void LateTick()
        {
            if (_root == null || !_root.activeSelf)
            {
                return;
            }
            // A ring drawn this frame stays up unless a game menu is open.
            if (_shownFrame == global::UnityEngine.Time.frameCount && !CartCamInteraction.GameMenuOpen())
            {
                return;
            }
            // Hiding also releases the owner and empties the fill, so a stale fill never flashes
            // on the next show.
            _root.SetActive(false);
            _owner = null;
            if (_fill != null)
            {
                _fill.fillAmount = 0f;
            }
        }

        private static bool Create()
        {
            try
            {
                // No bundled art: the game's own round bar image when it has
                // one, otherwise a plain soft ring.
                Sprite ringSprite = null;
                var unhitchColor = InteractionPrompt.UnhitchColor;
                var ringColor = new Color(unhitchColor.r, unhitchColor.g, unhitchColor.b, 0.95f);
                // Inactive objects are included so the sprite is found even while the game's bar
                // is hidden.
                var barUi = Object.FindAnyObjectByType<OverchargeRoundBarUI>(FindObjectsInactive.Include);
                if (barUi != null && barUi.roundBar != null && barUi.roundBar.sprite != null)
                {
                    ringSprite = barUi.roundBar.sprite;
                }
                if (ringSprite == null)
                {
                    ringSprite = FallbackRing();
                }

                _root = new GameObject("UCA Hold Progress");
                Object.DontDestroyOnLoad(_root);
                var canvas = _root.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // Order 390 draws this canvas above overlay canvases with a lower sorting order.
                canvas.sortingOrder = 390;
                var scaler = _root.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1280f, 720f);
                // Matching height only keeps the ring the same share of screen height at any
                // aspect ratio.
                scaler.matchWidthOrHeight = 1f;

                _back = MakeImage("Ring Back", ringSprite, new Color(0f, 0f, 0f, 0.35f));
                _back.type = Image.Type.Simple;
                _fill = MakeImage("Ring Fill", ringSprite, ringColor);
                _fill.type = Image.Type.Filled;
                // The fill sweeps clockwise from the top as progress rises.
                _fill.fillMethod = Image.FillMethod.Radial360;
                _fill.fillOrigin = 2; /* top */
                _fill.fillClockwise = true;
                _fill.fillAmount = 0f;

                var labelObj = new GameObject("Label", typeof(RectTransform));
                labelObj.transform.SetParent(_root.transform, false);
                _label = labelObj.AddComponent<TextMeshProUGUI>();
                var gameFont = GameFont();
                if (gameFont != null)
                {
                    _label.font = gameFont;
                }
                _label.fontSize = 11f;
                _label.characterSpacing = 6f;
                _label.alignment = TextAlignmentOptions.Center;
                _label.color = new Color(1f, 1f, 1f, 0.8f);
                _label.raycastTarget = false;
                _label.textWrappingMode = TextWrappingModes.NoWrap;
                var labelRect = (RectTransform)labelObj.transform;
                labelRect.anchorMin = labelRect.anchorMax = new Vector2(0.5f, 0.5f);
                labelRect.sizeDelta = new Vector2(240f, 20f);
                // Places the label 26 units below centre, just under the 30-unit ring.
                labelRect.anchoredPosition = new Vector2(0f, -26f);

                // Built hidden; the first Show turns it on.
                _root.SetActive(false);
                UniversalCartHitch.Logger.LogInfo($"Hold progress ring ready ({(barUi != null && barUi.roundBar != null && barUi.roundBar.sprite != null ? "the game's ring image" : "a plain ring")}).");
                return true;
            }
            catch (System.Exception e)
            {
                UniversalCartHitch.Logger.LogWarning($"Hold progress ring could not be made: {e.Message}");
                // A partly built canvas is destroyed so the next attempt starts clean.
                if (_root != null)
                {
                    Object.Destroy(_root);
                }
                _root = null;
                return false;
            }
        }

        private static Image MakeImage(string name, Sprite sprite, Color color)
        {
            var obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(_root.transform, false);
            var image = obj.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
            image.preserveAspect = true;
            var rect = (RectTransform)obj.transform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(Size, Size);
            rect.anchoredPosition = Vector2.zero;
            return image;
        }

        /// <summary>
        /// Builds a 128x128 white ring that is opaque between about 45.4 (63 × 0.72) and 63 pixels
        /// from the centre and is tinted by the Image colour.
        /// </summary>
        private static Sprite FallbackRing()
        {
            const int size = 128;
            _fallbackTexture = new Texture2D(size, size, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
            _fallbackTexture.wrapMode = TextureWrapMode.Clamp;
            var pixels = new Color32[size * size];
            const float outer = size / 2f - 1f;
            const float inner = outer * 0.72f;
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Measured from each pixel centre to the texture centre at (64, 64).
                    var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(64f, 64f));
                    // 1px antialiased edges on both radii.
                    var alpha = Mathf.Clamp01(outer - distance + 0.5f) * Mathf.Clamp01(distance - inner + 0.5f);
                    // At distance 63.2 the outer factor is clamp(63 - 63.2 + 0.5) = 0.3, so the
                    // pixel gets alpha 0.3; the inner edge near 45.36 fades the same way.
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            _fallbackTexture.SetPixels32(pixels);
            _fallbackTexture.Apply();
            // Centre pivot at 100 pixels per unit; the Image resizes the sprite to Size
            // regardless.
            return Sprite.Create(_fallbackTexture, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
        }

        /// <summary>
        /// Prefers the font of the game's item info text, then any loaded TextMeshPro font. It
        /// returns null on failure, and the label's font is then left unchanged.
        /// </summary>
        private static TMP_FontAsset GameFont()
        {
            try
            {
                var itemInfo = ItemInfoExtraUI.instance;
                if (itemInfo != null && itemInfo.Text != null && itemInfo.Text.font != null)
                {
                    return itemInfo.Text.font;
                }
                foreach (var text in Resources.FindObjectsOfTypeAll<TextMeshProUGUI>())
                {
                    if (text != null && text.font != null)
                    {
                        return text.font;
                    }
                }
            }
            catch
            {
            }
            return null;
        }
    }
}

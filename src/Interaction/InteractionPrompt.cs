using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;
using UnityEngine;

namespace UniversalCartHitch.Interaction
{
    /// <summary>
    /// Hint text for the hitch key, written through the game's item
    /// instruction line and colour-banded by kind. A notice from this mod
    /// temporarily owns the text so an explanation of a refusal is not
    /// immediately painted over.
    /// </summary>
    internal static class InteractionPrompt
    {
        // Colours a player can parse at a glance.
        private static readonly Color HintColor = new Color(1.00f, 0.85f, 0.25f);     // amber - nothing to act on
        private static readonly Color SelectedColor = new Color(0.20f, 0.80f, 0.10f); // green - next key press does something
        internal static readonly Color UnhitchColor = new Color(1.00f, 0.46f, 0.00f);  // the game's hitch/tether orange
        private static readonly Color ProblemColor = new Color(1.00f, 0.30f, 0.25f);  // red - refused, not an empty aim

        /// <summary>
        /// While unscaled time is below this, Show and ShowText display the notice instead of their
        /// own text.
        /// </summary>
        private static float _noticeUntil;
        private static string _notice = string.Empty;
        private static int _displayedFrame = -1;

        private static string _extraLine;
        private static int _extraFrame = -1;
        private static bool _extraUsed;

        // Shop fight-back: shops hide live prompts while browsing, so we keep
        // the last line while aimed and re-assert until the aim clears.
        private static bool _shownInShop;
        private static float _shownAt = -1f;
        private static string _lastShownText;

        // ~2 frames grace so brief throttle gaps do not flicker the line off.
        private const float HideDelay = 0.2f;

        /// <summary>
        /// Shows a short-lived notice that takes priority over the prompt.
        /// </summary>
        internal static void Notify(string message, float seconds = 2.5f)
        {
            _notice = message;
            _noticeUntil = global::UnityEngine.Time.unscaledTime + seconds;
        }

        /// <summary>
        /// Re-asserts this frame's prompt late so it wins over the game's
        /// per-frame item info refresh. Runs after all interaction updates.
        /// </summary>
        internal static void LateTick()
        {
            // The notice is repainted here only when nothing else displayed text this frame.
            if (global::UnityEngine.Time.unscaledTime >= _noticeUntil || _displayedFrame == global::UnityEngine.Time.frameCount)
            {
                return;
            }
            Display(_notice, ProblemColor);
        }

        /// <summary>
        /// The spacing readout: it fills the one line the game gives hint text,
        /// so there is nothing left over for the action line while scrolling.
        /// The extremes are marked.
        /// </summary>
        internal static void ShowSpacing(HitchLink link)
        {
            var spacing = link.TargetSpacing;
            var edge = string.Empty;
            // Spacing at or below 0.031 m reads "(closest)", and within 0.001 m of MaxSpacing
            // reads "(longest)".
            if (spacing <= 0.031f)
            {
                edge = " (closest)";
            }
            else if (spacing >= HitchLink.MaxSpacing - 0.001f)
            {
                edge = " (longest)";
            }

            Display($"Hitch spacing: {spacing:F2} m{edge}", SelectedColor);
        }

        internal enum Style
        {
            Hint,
            Good,
            Action,
            Problem,
        }

        /// <summary>
        /// The last line to reach the game's text for the frame, in one of
        /// four event colours. Lines joined with an empty AddLine stack.
        /// </summary>
        internal static void ShowText(string message, Style style)
        {
            // An active notice overrides every style.
            if (global::UnityEngine.Time.unscaledTime < _noticeUntil)
            {
                Display(_notice, ProblemColor);
                return;
            }

            var colour = style == Style.Good ? SelectedColor
                : style == Style.Action ? UnhitchColor
                : style == Style.Problem ? ProblemColor
                : HintColor;
            Display(message, colour);
        }

        internal static bool NoticeActive =>
            global::UnityEngine.Time.unscaledTime < _noticeUntil;

        internal static void Show(HitchTarget target, HitchableObject selected, ConnectionPlan plan)
        {
            if (global::UnityEngine.Time.unscaledTime < _noticeUntil)
            {
                Display(_notice, ProblemColor);
                return;
            }

            var key = Configuration.PluginConfig.HitchKey.Value.ToString();

            switch (target.Kind)
            {
                case HitchTargetKind.Object:
                    if (target.Object != null)
                    {
                        if (selected == null)
                        {
                            // With no selection, an unhitchable object gets no line at all.
                            if (HitchManager.WhyNotHitchable(target.Object) == null)
                            {
                                Display($"[{key}] Select {DisplayName(target.Object)}", HintColor);
                            }
                        }
                        else if (selected == target.Object)
                        {
                            Display($"{DisplayName(selected)} selected - [{key}] Cancel", SelectedColor);
                        }
                        else if (plan != null && !plan.Valid)
                        {
                            // An empty Notice falls back to "Cannot hitch".
                            Display(plan.Notice.Length > 0 ? plan.Notice : "Cannot hitch", ProblemColor);
                        }
                        else
                        {
                            Display($"[{key}] Hitch to {DisplayName(selected)}", SelectedColor);
                        }
                        return;
                    }
                    break;
                case HitchTargetKind.Link:
                    // A link prompt shows even with a selection, since the key then unhitches and
                    // drops the selection.
                    Display($"[{key}] Unhitch   [{ModifierName()}] + Scroll: spacing", UnhitchColor);
                    return;
            }

            // Aiming at nothing shows a reminder only while something is selected; otherwise
            // nothing is written.
            if (selected != null)
            {
                Display($"{DisplayName(selected)} selected - aim at another", SelectedColor);
            }
        }

        private static string ModifierName()
        {
            switch (Configuration.PluginConfig.SpacingModifierKey.Value)
            {
                case global::UnityEngine.KeyCode.LeftAlt: return "L-Alt";
                case global::UnityEngine.KeyCode.RightAlt: return "R-Alt";
                case global::UnityEngine.KeyCode.LeftControl: return "L-Ctrl";
                case global::UnityEngine.KeyCode.RightControl: return "R-Ctrl";
                case global::UnityEngine.KeyCode.LeftShift: return "L-Shift";
                case global::UnityEngine.KeyCode.RightShift: return "R-Shift";
                default: return Configuration.PluginConfig.SpacingModifierKey.Value.ToString();
            }
        }

        internal static string DisplayName(HitchableObject obj)
        {
            switch (obj.Kind)
            {
                case HitchableKind.LargeCart:
                    return "C.A.R.T.";
                case HitchableKind.PocketCart:
                    return "POCKET C.A.R.T.";
                case HitchableKind.Scout:
                    return "SCOUT";
                case HitchableKind.Hauler:
                    return "HAULER";
                default:
                    return "VEHICLE";
            }
        }

        private static void Display(string message, Color color)
        {
            var instance = ItemInfoExtraUI.instance;
            if (instance == null)
            {
                return;
            }

            // Attach a pending standby hint as a second line once.
            if (_extraFrame == global::UnityEngine.Time.frameCount && !_extraUsed && _extraLine != null)
            {
                _extraUsed = true;
                if (message != _extraLine)
                {
                    message = message + "\n" + _extraLine;
                }
            }

            // Shop fight-back: clear the shop's own dismiss hold so the prompt
            // stays readable while aiming.
            if (SemiFunc.RunIsShop())
            {
                instance.messageTimer = 0f;
            }

            instance.ItemInfoText(message, color);
            // Tick compares the game's text against this to know whether the shop line is still
            // the mod's own.
            _lastShownText = message;
            _displayedFrame = global::UnityEngine.Time.frameCount;
            _shownAt = global::UnityEngine.Time.unscaledTime;
            _shownInShop = SemiFunc.RunIsShop();
        }

        /// <summary>
        /// A line is pending only for the current frame and must be added before that frame's
        /// Display to be attached.
        /// </summary>
        internal static void AddLine(string line)
        {
            _extraLine = line;
            _extraFrame = global::UnityEngine.Time.frameCount;
            _extraUsed = false;
        }

        /// <summary>
        /// Shows this frame's pending hint when nothing else wrote to the
        /// prompt.
        /// </summary>
        internal static void ShowPendingLine()
        {
            // The line shows only if no Display this frame used it, and an active notice still
            // takes precedence.
            if (_extraFrame != global::UnityEngine.Time.frameCount || _extraUsed || _extraLine == null)
            {
                return;
            }
            ShowText(_extraLine, Style.Hint);
        }

        /// <summary>
        /// Shop fight-back: after the aim clears, stop asserting a shop prompt
        /// that will not be refreshed.
        /// </summary>
        internal static void Tick()
        {
            if (!_shownInShop || _shownAt < 0f)
            {
                return;
            }

            // Nothing is hidden until 0.2 s after the last Display, so short gaps between scans
            // keep the line.
            if (global::UnityEngine.Time.unscaledTime - _shownAt < HideDelay)
            {
                return;
            }

            var instance = ItemInfoExtraUI.instance;
            // If the shop or another writer has replaced the text, tracking simply stops and
            // nothing is hidden.
            var ours = instance != null
                       && SemiFunc.RunIsShop()
                       && instance.Text != null
                       && instance.Text.text == _lastShownText;
            if (!ours)
            {
                _shownInShop = false;
                _shownAt = -1f;
                return;
            }

            instance.messageTimer = 0f;
            instance.messagePrev = "prev";
            instance.Hide();
        }
    }
}

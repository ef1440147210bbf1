/*
 * Forwards the selection to SelectionHighlight and shows the hitch preview only when a selected
 * object has a plan with ends, both objects are alive and previews are enabled; an invalid plan is
 * drawn flagged. Clear hides both.
 */
using UniversalCartHitch.Detection;
using UniversalCartHitch.Visuals;

namespace UniversalCartHitch.Interaction
{
    internal static class InteractionPreviewController
    {
        internal static void Update(HitchableObject selected, ConnectionPlan plan)
        {
            SelectionHighlight.Set(selected);

            var show = selected != null && plan != null && plan.HasEnds && plan.A.IsAlive && plan.B.IsAlive
                       && Configuration.PluginConfig.ShowHitchPreview.Value;
            if (show)
            {
                HitchPreview.Show(plan.A, plan.EndA, plan.B, plan.EndB, !plan.Valid);
            }
            else
            {
                HitchPreview.Hide();
            }
        }

        internal static void Clear()
        {
            SelectionHighlight.Clear();
            HitchPreview.Hide();
        }
    }
}

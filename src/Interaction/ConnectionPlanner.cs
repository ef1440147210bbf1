using UnityEngine;
using UniversalCartHitch.Configuration;
using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Interaction
{
    /// <summary>
    /// Everything the mod knows about two objects, before anything happens to them. The preview and
    /// the attempt read the same plan, so the line and its colour can never disagree with what the
    /// connect action will actually do.
    /// </summary>
    internal sealed class ConnectionPlan
    {
        internal ConnectionPlan(HitchableObject a, HitchableObject b)
        {
            A = a;
            B = b;
        }

        internal HitchableObject A { get; }
        internal HitchableObject B { get; }

        /// <summary>True when there are ends to draw a line between at all.</summary>
        internal bool HasEnds { get; set; }

        /// <summary>Why the two cannot be connected, for the log; empty when nothing held them apart.</summary>
        internal string Reason { get; set; } = string.Empty;

        /// <summary>The end of each object the plan is about.</summary>
        internal HitchEnd EndA { get; set; }
        internal HitchEnd EndB { get; set; }

        internal bool Valid { get; set; }
        internal float Distance { get; set; }

        /// <summary>A short status for the player.</summary>
        internal string Notice { get; set; } = string.Empty;

        /// <summary>
        /// The comparison depends on order: a plan for (b, a) is never the same as one for (a, b).
        /// A plan without ends is not the same as any other plan, including itself.
        /// </summary>
        internal bool SameEndsAs(ConnectionPlan other)
        {
            return A == other.A && B == other.B && HasEnds && other.HasEnds
                && EndA == other.EndA && EndB == other.EndB;
        }
    }

    /// <summary>
    /// The one place that decides what would happen if the player asked for the two chosen objects
    /// to be connected. The first rule that fails gives a reason for the log (`Reason`) and a status
    /// for the player (`Notice`).
    ///
    /// The preview and the action both use this, so a coloured line always means the same thing as
    /// the action that would follow it.
    /// </summary>
    internal static class ConnectionPlanner
    {
        internal static ConnectionPlan Plan(HitchableObject a, HitchableObject b)
        {
            var plan = new ConnectionPlan(a, b);

            // The checks run in this order, and the first one that fails decides Reason and
            // Notice.
            if (a == b)
            {
                return Fail(plan, "the same object was chosen twice", "Same object");
            }

            string whyNot = HitchManager.WhyNotHitchable(a);
            if (whyNot != null)
            {
                return Fail(plan, $"{a.Kind} '{a.ObjectName}' cannot be hitched: {whyNot}",
                    $"{InteractionPrompt.DisplayName(a)}: unavailable");
            }

            whyNot = HitchManager.WhyNotHitchable(b);
            if (whyNot != null)
            {
                return Fail(plan, $"{b.Kind} '{b.ObjectName}' cannot be hitched: {whyNot}",
                    $"{InteractionPrompt.DisplayName(b)}: unavailable");
            }

            // This rules out hitching two members of one chain again, which would duplicate a link
            // or close a loop.
            if (HitchManager.AreInSameChain(a, b))
            {
                return Fail(plan, "they are already part of the same chain (duplicate or circular hitch)",
                    "Already in the same chain");
            }

            if (!HitchGeometry.TryGetExtents(a, out HitchExtents extentsA)
                || !HitchGeometry.TryGetExtents(b, out HitchExtents extentsB))
            {
                return Fail(plan, "one of the objects could not be measured", "Cannot hitch");
            }

            float range = PluginConfig.ConnectRange.Value;

            // Two candidates are tracked: the closest pair within range and the closest pair
            // beyond it. Any pair within range wins over every pair beyond it.
            float bestDistance = float.MaxValue;
            float nearestDistance = float.MaxValue;

            HitchEnd nearestA = HitchEnd.Front;
            HitchEnd nearestB = HitchEnd.Front;
            string lastReason = string.Empty;

            foreach (HitchEnd endA in Ends)
            {
                Vector3 pointA = HitchGeometry.RootOf(a).TransformPoint(HitchGeometry.EndLocal(extentsA, endA));

                foreach (HitchEnd endB in Ends)
                {
                    // Only the last refusal is kept. It is reported only when no pair passes
                    // CanConnect at all.
                    if (!HitchManager.CanConnect(a, endA, b, endB, out string reason))
                    {
                        lastReason = reason;
                        continue;
                    }

                    Vector3 pointB = HitchGeometry.RootOf(b).TransformPoint(HitchGeometry.EndLocal(extentsB, endB));
                    float distance = Vector3.Distance(pointA, pointB);

                    if (distance <= range)
                    {
                        // The strict < keeps the first of equal distances, in the order
                        // Front-Front, Front-Rear, Rear-Front, Rear-Rear.
                        if (distance < bestDistance)
                        {
                            bestDistance = distance;
                            plan.EndA = endA;
                            plan.EndB = endB;
                        }
                    }
                    else if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearestA = endA;
                        nearestB = endB;
                    }
                }
            }

            if (bestDistance < float.MaxValue)
            {
                plan.HasEnds = true;
                plan.Valid = true;
                plan.Distance = bestDistance;
                return plan;
            }

            // Here HasEnds is true but Valid is false. The preview can draw the nearest pair while
            // the connect action still refuses.
            if (nearestDistance < float.MaxValue)
            {
                plan.HasEnds = true;
                plan.EndA = nearestA;
                plan.EndB = nearestB;
                plan.Distance = nearestDistance;
                plan.Reason = $"the {nearestA} end of the first and the {nearestB} end of the second are {nearestDistance:F2} m apart (max {range:F2} m)";
                plan.Notice = $"Too far apart: {nearestDistance:F1} m (max {range:F1} m)";
                return plan;
            }

            return Fail(plan, lastReason.Length > 0 ? lastReason : "no free hitch ends", "No free hitch ends");
        }

        private static ConnectionPlan Fail(ConnectionPlan plan, string reason, string notice)
        {
            plan.Reason = reason;
            plan.Notice = notice;
            return plan;
        }

        /// <summary>
        /// The order of this array sets the tie-break in Plan.
        /// </summary>
        private static readonly HitchEnd[] Ends = { HitchEnd.Front, HitchEnd.Rear };
    }
}

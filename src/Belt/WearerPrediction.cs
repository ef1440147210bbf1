using System.Collections.Generic;
using UnityEngine;
using UniversalCartHitch.Configuration;

namespace UniversalCartHitch.Belt
{
    /// <summary>
    /// The host's guess of where another player wearing a belt really is. Their avatar only
    /// moves as their position reaches the host, so it lags behind; the rope pulls towards the
    /// avatar plus the way they cover in BeltPredictionTime at their reported velocity.
    ///
    /// Nothing ticks this: every query first samples the avatar's position, and the velocity is
    /// measured between positions that changed.
    /// </summary>
    internal static class WearerPrediction
    {
        /// <summary>The guess never leads the avatar by more than this many metres.</summary>
        private const float MaxLead = 1f;
        /// <summary>A jump longer than this between two samples is a teleport, not a walk.</summary>
        private const float TeleportDistance = 2.5f;
        /// <summary>
        /// Cosine of the heading change (about 50 degrees) between two reports that counts as a
        /// sharp turn.
        /// </summary>
        private const float SharpTurnCos = 0.64f;
        /// <summary>Below this speed (m/s) the heading is too unsteady to judge turns.</summary>
        private const float TurnCheckSpeed = 1f;
        /// <summary>Seconds the guess stays off after a sharp turn or a teleport.</summary>
        private const float PauseSeconds = 0.3f;
        /// <summary>With no new position for this long, the wearer counts as standing still.</summary>
        private const float StaleSeconds = 0.3f;

        private sealed class Track
        {
            internal Vector3 Position;
            /// <summary>When Position last changed.</summary>
            internal float MovedAt;
            internal Vector3 Velocity;
            internal float PausedUntil;
        }

        private static readonly Dictionary<PlayerAvatar, Track> Tracks = new Dictionary<PlayerAvatar, Track>();

        internal static void Clear()
        {
            Tracks.Clear();
        }

        internal static void Forget(PlayerAvatar owner)
        {
            // A destroyed avatar still works as a key; a plain null has nothing to forget.
            if (!ReferenceEquals(owner, null))
            {
                Tracks.Remove(owner);
            }
        }

        /// <summary>The wearer's velocity measured from the positions the host received.</summary>
        internal static Vector3 ReportedVelocity(PlayerAvatar owner)
        {
            return Sample(owner).Velocity;
        }

        /// <summary>
        /// How far ahead of the avatar the wearer probably is: velocity times BeltPredictionTime,
        /// capped at <see cref="MaxLead"/>, and zero for a moment after a sharp turn or teleport.
        /// </summary>
        internal static Vector3 PredictedOffset(PlayerAvatar owner)
        {
            Track track = Sample(owner);
            float lead = PluginConfig.BeltPredictionTime.Value;
            if (lead <= 0f || Time.time < track.PausedUntil)
            {
                return Vector3.zero;
            }
            return Vector3.ClampMagnitude(track.Velocity * lead, MaxLead);
        }

        private static Track Sample(PlayerAvatar owner)
        {
            Vector3 position = owner.transform.position;
            float now = Time.time;
            if (!Tracks.TryGetValue(owner, out Track track))
            {
                track = new Track { Position = position, MovedAt = now };
                Tracks[owner] = track;
                return track;
            }

            float elapsed = now - track.MovedAt;
            Vector3 moved = position - track.Position;
            if (moved.sqrMagnitude < 1e-8f)
            {
                // No new position: after a while without one the wearer is standing still.
                if (elapsed > StaleSeconds)
                {
                    track.Velocity = Vector3.zero;
                }
                return track;
            }
            // A second query in the same step measures nothing new.
            if (elapsed <= 0f)
            {
                return track;
            }

            track.Position = position;
            track.MovedAt = now;
            if (moved.magnitude > TeleportDistance)
            {
                track.Velocity = Vector3.zero;
                track.PausedUntil = now + PauseSeconds;
                return track;
            }

            Vector3 velocity = moved / elapsed;
            if (track.Velocity.magnitude > TurnCheckSpeed && velocity.magnitude > TurnCheckSpeed
                && Vector3.Dot(track.Velocity.normalized, velocity.normalized) < SharpTurnCos)
            {
                track.PausedUntil = now + PauseSeconds;
            }
            track.Velocity = velocity;
            return track;
        }
    }
}

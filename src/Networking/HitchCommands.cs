using UniversalCartHitch.Detection;
using UniversalCartHitch.Hitching;

namespace UniversalCartHitch.Networking;

/// <summary>
/// The one place that decides how a hitch action gets done: directly on single player, or
/// asking the host in a cooperative game. Callers see the same calls either way.
///
/// Actions are not available to a player whose host doesn't have the mod.
/// </summary>
internal static class HitchCommands {
    /// <summary>
    /// Alone, or as host, actions are always available; a client needs the host to run the mod.
    /// </summary>
    internal static bool Available => !HitchNetwork.IsClient || HitchNetwork.HostHasMod;

    internal static bool Connect(HitchableObject a, HitchEnd endA, HitchableObject b, HitchEnd endB) {
        if (HitchNetwork.IsClient) {
            HitchNetwork.RequestConnect(a, endA, b, endB);
            UniversalCartHitch.Logger.LogInfo($"Hitch request sent to the host: {a.Kind} [{endA}] <-> {b.Kind} [{endB}].");
            // True only means the request went out, not that the hitch was made.
            return true; // the reply reports how it went
        }
        return HitchManager.TryConnect(a, endA, b, endB) != null;
    }

    internal static void Disconnect(HitchLink link) {
        if (HitchNetwork.IsClient) {
            HitchNetwork.RequestDisconnect(link);
            UniversalCartHitch.Logger.LogInfo($"Unhitch request sent to the host: {link.Describe()}.");
            return;
        }
        HitchManager.Disconnect(link, "hitch key, aimed at this hitch", false);
    }

    internal static void SetSpacing(HitchLink link, float spacing) {
        if (HitchNetwork.IsClient) { HitchNetwork.RequestSpacing(link, spacing); return; }
        HitchManager.SetSpacing(link, spacing);
    }
}

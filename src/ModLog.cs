using BepInEx.Logging;

using UniversalCartHitch.Configuration;

namespace UniversalCartHitch
{
    /// <summary>
    /// Wraps the plugin log: info and debug lines only appear with verbose logging or development
    /// mode, warnings, errors and important lines always do.
    /// </summary>
    internal sealed class ModLog
    {
        private readonly ManualLogSource _source;

        internal ModLog(ManualLogSource source)
        {
            _source = source;
        }

        /// <summary>
        /// With no config entry yet (null), everything is logged rather than dropped. Development
        /// mode also forces verbose output.
        /// </summary>
        internal static bool Verbose => PluginConfig.VerboseLogging == null
                                        || PluginConfig.VerboseLogging.Value
                                        || PluginConfig.Dev;

        internal void LogInfo(object message)
        {
            if (Verbose)
            {
                _source.LogInfo(message);
            }
        }

        internal void LogDebug(object message)
        {
            if (Verbose)
            {
                _source.LogDebug(message);
            }
        }

        internal void LogWarning(object message)
        {
            _source.LogWarning(message);
        }

        internal void LogError(object message)
        {
            _source.LogError(message);
        }

        /// <summary>
        /// Uses the same info channel as LogInfo but is never filtered, for lines that must show
        /// even with verbose logging off.
        /// </summary>
        internal void LogImportant(object message)
        {
            _source.LogInfo(message);
        }
    }
}

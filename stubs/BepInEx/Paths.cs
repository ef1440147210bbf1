// Stand-in for BepInEx.Paths: only the config folder, settable by the host (the example).
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>Folder holding the plug-in .cfg files; defaults to BepInEx/config under the current directory.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
    }
}

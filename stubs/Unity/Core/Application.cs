// Stand-in for UnityEngine's Application, Debug, Resources and LayerMask (fixed layer table; logs go to stdout as BepInEx prints them).
using System;
using System.Linq;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>Raised once per frame by EngineLoop.Frame after LateUpdate.</summary>
        public static event Action onBeforeRender;

        /// <summary>The folder the host (the example) gives.</summary>
        public static string persistentDataPath { get; set; }

        internal static void RaiseBeforeRender()
        {
            foreach (var d in onBeforeRender?.GetInvocationList() ?? Array.Empty<Delegate>())
            {
                try
                {
                    ((Action)d)();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }

    public static class Debug
    {
        private static void Write(string level, object message) => Console.WriteLine($"[{level,-7}: Unity Log] {message}");
        public static void LogError(object message) => Write("Error", message);
        public static void LogException(Exception exception) => Write("Error", exception);
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive scene objects and assets included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.All<T>(true, true).ToArray();

        /// <summary>The built-in assets RENDER provides (primitive meshes, the legacy font).</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)BuiltinResources.Get(typeof(T), path);
    }

    public struct LayerMask
    {
        // Unity's built-in layers plus every layer the plug-in and the game content name.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "",
            "PhysGrabObject", "PhysGrabObjectCart", "PhysGrabObjectHinge", "StaticGrabObject", "CartWheels", "Player",
            "TopLayer", "TopLayerOnly", "PlayerVisualsLocal", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "",
        };

        public int value { get; set; }

        public static implicit operator LayerMask(int intVal) => new LayerMask { value = intVal };

        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Names[layer] : "";

        public static int GetMask(params string[] layerNames)
        {
            var mask = 0;
            foreach (var n in layerNames)
            {
                var layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }
}

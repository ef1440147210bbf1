// Stand-in for UnityEngine's Shader, Material and MaterialPropertyBlock (property values are real data).
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Loaded = new Dictionary<string, Shader>();
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly List<string> IdNames = new List<string>();

        internal readonly HashSet<int> Properties = new HashSet<int>();

        /// <summary>A stand-in cannot know which shaders exist, so every name gives a shader (one per name).
        /// Sprite/UI shaders have _Color and _MainTex; any other has the Standard set.</summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            if (Loaded.TryGetValue(name, out var found) && found != null) return found;
            var shader = new Shader { name = name };
            bool plain = name.StartsWith("UI/") || name.StartsWith("Sprites/") || name.StartsWith("Legacy Shaders/");
            foreach (var p in plain ? new[] { "_Color", "_MainTex" }
                         : new[] { "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor" })
            {
                shader.Properties.Add(PropertyToID(p));
            }
            Loaded[name] = shader;
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id))
            {
                id = IdNames.Count + 1;
                Ids[name] = id;
                IdNames.Add(name);
            }
            return id;
        }
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public void Clear() => Values.Clear();
        public void SetColor(int nameID, Color value) => Values[nameID] = value;
    }

    public enum MaterialGlobalIlluminationFlags
    {
        RealtimeEmissive,
        EmissiveIsBlack,
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private Dictionary<int, object> _values = new Dictionary<int, object>();
        private HashSet<string> _keywords = new HashSet<string>();

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            globalIlluminationFlags = source.globalIlluminationFlags;
            _values = new Dictionary<int, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Color color { get => GetColor(ColorId); set => SetColor(ColorId, value); }
        public Texture mainTexture { get => GetTexture(MainTexId); set => SetTexture(MainTexId, value); }

        /// <summary>
        /// Also true once any value has been set under that ID; Unity's HasProperty checks only the
        /// shader's properties.
        /// </summary>
        public bool HasProperty(int nameID) => (shader != null && shader.Properties.Contains(nameID)) || _values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetColor(int nameID, Color value) => _values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        /// <summary>An unset colour reads as the shader default: white for _Color, black otherwise.</summary>
        public Color GetColor(int nameID) =>
            _values.TryGetValue(nameID, out var v) && v is Color c ? c : nameID == ColorId ? Color.white : Color.black;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetFloat(string name, float value) => _values[Shader.PropertyToID(name)] = value;

        public void SetTexture(int nameID, Texture value) => _values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => _values.TryGetValue(nameID, out var v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }
}

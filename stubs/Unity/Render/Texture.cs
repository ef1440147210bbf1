// Stand-in for UnityEngine's Texture, Texture2D, RenderTexture and Sprite.
namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32,
    }

    public enum RenderTextureFormat
    {
        ARGB32,
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
    }

    public enum TextureWrapMode
    {
        Clamp,
    }

    public abstract class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            base.width = width;
            base.height = height;
        }

        public override int width { get => base.width; set { } }
        public override int height { get => base.height; set { } }

        /// <summary>
        /// Checks only the array size and keeps no pixels; Unity's SetPixels32 writes the colours
        /// into the texture.
        /// </summary>
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length != width * height)
            {
                throw new System.ArgumentException("Texture2D.SetPixels32: the array size does not match the texture.");
            }
        }

        public void Apply(bool updateMipmaps = true) { }
    }

    public class RenderTexture : Texture
    {
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool Create() => true;
        public void Release() { }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// Ignores every argument and returns an empty sprite; Unity builds a sprite from the
        /// texture region, pivot and pixels per unit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite();
    }
}

// Stand-in for the Unity engine's assets used by the GUI: Texture, Texture2D, Font, HideFlags.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    /// <summary>A texture keeping its pixels in memory.</summary>
    public class Texture2D : Texture
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[Math.Max(0, width * height)];
        }
        public static Texture2D whiteTexture { get; } = Filled(Color.white);
        private static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.SetPixels(new[] { c }); return t; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void SetPixels(Color[] colors) { for (int i = 0; i < _pixels.Length; i++) _pixels[i] = colors[Math.Min(i, colors.Length - 1)]; }
        /// <summary>
        /// Empty in this stub, unlike Unity, where Apply uploads changed pixels to the GPU; here
        /// the pixels live only in the array, so nothing more happens.
        /// </summary>
        public void Apply() { }
    }

    public class Font : Object
    {
        /// <summary>Takes the first name; nothing is rendered here.</summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) =>
            new Font { name = fontnames.Length > 0 ? fontnames[0] : "" };
    }
}

// Stand-in for the Unity engine: Shader, Material, MaterialPropertyBlock, textures (Texture2D
// keeps its pixels; LoadImage reads a PNG's size), RenderTexture, Sprite and Graphics. Nothing
// is drawn: materials only keep their properties.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        sRGB = 2
    }

    public sealed class Shader : Object
    {
        // The shaders the game has, with the properties their materials offer.
        private static readonly Dictionary<string, string[]> Known = new Dictionary<string, string[]>
        {
            ["HDRP/Lit"] = new[]
            {
                "_BaseColor", "_BaseColorMap", "_Color", "_MainTex", "_Metallic", "_Smoothness", "_NormalMap",
                "_MaskMap", "_EmissiveColor", "_EmissiveColorMap", "_EmissionColor", "_SurfaceType", "_BlendMode",
                "_AlphaCutoffEnable", "_AlphaCutoff", "_DoubleSidedEnable", "_EnableBlendModePreserveSpecularLighting",
                "_TransparentDepthPrepassEnable", "_ZWrite", "_CullMode"
            },
            ["HDRP/Unlit"] = new[]
            {
                "_UnlitColor", "_UnlitColorMap", "_Color", "_MainTex", "_EmissiveColor", "_EmissiveColorMap",
                "_SurfaceType", "_BlendMode", "_AlphaCutoffEnable", "_AlphaCutoff", "_DoubleSidedEnable", "_ZWrite",
                "_CullMode"
            },
            ["Standard"] = new[]
            {
                "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap", "_BumpMap"
            }
        };

        // The values a material starts with, where not 0 or clear.
        internal static readonly Dictionary<string, object> Defaults = new Dictionary<string, object>
        {
            ["_BaseColor"] = Color.white, ["_Color"] = Color.white, ["_UnlitColor"] = Color.white,
            ["_EmissiveColor"] = Color.black, ["_EmissionColor"] = Color.black, ["_Smoothness"] = 0.5f,
            ["_Glossiness"] = 0.5f, ["_AlphaCutoff"] = 0.5f, ["_ZWrite"] = 1f, ["_CullMode"] = 2f
        };

        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        internal HashSet<string> properties = new HashSet<string>();

        public static Shader Find(string name)
        {
            if (name == null || !Known.TryGetValue(name, out string[] props)) return null;
            if (!Found.TryGetValue(name, out Shader shader) || shader == null)
            {
                shader = new Shader { name = name, properties = new HashSet<string>(props) };
                Found[name] = shader;
            }
            return shader;
        }
    }

    public class Material : Object
    {
        // The property tables are replaced, not changed in place, when copied by Instantiate.
        private Dictionary<string, object> values = new Dictionary<string, object>();
        private HashSet<string> keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }
        private int queue = -1;

        // -1 stands for the shader's own queue, the opaque one here.
        public int renderQueue
        {
            get => queue >= 0 ? queue : 2000;
            set => queue = value;
        }

        // The shader's main colour and texture.
        public Color color
        {
            get => GetColor(Main("_BaseColor", "_UnlitColor", "_Color"));
            set => SetColor(Main("_BaseColor", "_UnlitColor", "_Color"), value);
        }

        public Texture mainTexture
        {
            get => GetTexture(Main("_BaseColorMap", "_UnlitColorMap", "_MainTex"));
            set => SetTexture(Main("_BaseColorMap", "_UnlitColorMap", "_MainTex"), value);
        }

        private string Main(string lit, string unlit, string other) =>
            shader == null ? other : shader.properties.Contains(lit) ? lit : shader.properties.Contains(unlit) ? unlit : other;

        public string[] shaderKeywords
        {
            get => new List<string>(keywords).ToArray();
            set => keywords = new HashSet<string>(value ?? new string[0]);
        }

        public bool HasProperty(string name) =>
            values.ContainsKey(name) || (shader != null && shader.properties.Contains(name));

        public void SetColor(string name, Color value) => Set(name, value);
        public void SetFloat(string name, float value) => Set(name, value);
        public void SetTexture(string name, Texture value) => Set(name, value);

        public Color GetColor(string name) => Get(name) is Color c ? c : default;
        public float GetFloat(string name) => Get(name) is float f ? f : 0f;
        public Texture GetTexture(string name) => Get(name) as Texture;

        private object Get(string name) =>
            values.TryGetValue(name, out object v) ? v : Shader.Defaults.TryGetValue(name, out v) ? v : null;

        /// <summary>
        /// Texture properties are picked here by name (ending in Map, or _MainTex), plus any name
        /// holding a set texture, where Unity lists the shader's declared texture properties.
        /// </summary>
        public string[] GetTexturePropertyNames()
        {
            List<string> names = new List<string>();
            if (shader != null)
                foreach (string p in shader.properties)
                    if (p.EndsWith("Map") || p == "_MainTex") names.Add(p);
            foreach (KeyValuePair<string, object> pair in values)
                if (pair.Value is Texture && !names.Contains(pair.Key)) names.Add(pair.Key);
            return names.ToArray();
        }

        public void EnableKeyword(string keyword) => keywords = new HashSet<string>(keywords) { keyword };

        public void DisableKeyword(string keyword)
        {
            HashSet<string> copy = new HashSet<string>(keywords);
            copy.Remove(keyword);
            keywords = copy;
        }

        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        private void Set(string name, object value)
        {
            values = new Dictionary<string, object>(values) { [name] = value };
        }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetColor(string name, Color value) => values[name] = value;

        internal void CopyTo(MaterialPropertyBlock other)
        {
            other.values.Clear();
            foreach (KeyValuePair<string, object> pair in values) other.values[pair.Key] = pair.Value;
        }
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;
    }

    public sealed class Texture2D : Texture
    {
        private Color[] pixels;

        /// <summary>
        /// The format, mip chain and linear flag are ignored: every texture keeps one array of
        /// Color pixels, and no mip levels exist.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Resize(width, height);
        }

        private void Resize(int w, int h)
        {
            width = w;
            height = h;
            pixels = new Color[Math.Max(w * h, 0)];
        }

        private Color Pixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];

        // Clamped at the edges.
        public Color GetPixelBilinear(float u, float v)
        {
            // wrapMode is not read, so Repeat textures clamp here too, whereas Unity's
            // GetPixelBilinear wraps them.
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float fx = x - x0, fy = y - y0;
            Color bottom = Color.Lerp(Pixel(x0, y0), Pixel(x0 + 1, y0), fx);
            Color top = Color.Lerp(Pixel(x0, y0 + 1), Pixel(x0 + 1, y0 + 1), fx);
            return Color.Lerp(bottom, top, fy);
        }

        public Color32[] GetPixels32()
        {
            Color32[] result = new Color32[pixels.Length];
            for (int i = 0; i < pixels.Length; i++) result[i] = pixels[i];
            return result;
        }

        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color;
        }

        /// <summary>
        /// Takes an array of any length as the new pixels, without the check against width times
        /// height that Unity makes.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();

        public void SetPixels32(Color32[] colors)
        {
            Color[] copy = new Color[colors.Length];
            for (int i = 0; i < colors.Length; i++) copy[i] = colors[i];
            pixels = copy;
        }

        // Copies from RenderTexture.active; nothing is drawn there, so its pixels are read as they are kept.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            // With no active render texture Unity reads from the screen; here nothing is copied.
            RenderTexture from = RenderTexture.active;
            if (from == null || from.pixels == null) return;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int sx = (int)source.x + i, sy = (int)source.y + j, dx = destX + i, dy = destY + j;
                    if (sx < from.width && sy < from.height && dx < width && dy < height)
                        pixels[dy * width + dx] = from.pixels[sy * from.width + sx];
                }
        }

        /// <summary>
        /// Does nothing here: pixels stay readable even with makeNoLongerReadable, after which
        /// Unity fails reads of the pixels.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }

        // Reads the size of a PNG (its IHDR chunk); the pixels are left clear.
        internal bool Load(byte[] data)
        {
            // Only PNG is recognised here and only its header is read; Unity's LoadImage also
            // decodes JPG and fills the pixels.
            if (data == null || data.Length < 24 || data[0] != 0x89 || data[1] != (byte)'P' || data[2] != (byte)'N'
                || data[3] != (byte)'G' || data[12] != (byte)'I' || data[13] != (byte)'H' || data[14] != (byte)'D'
                || data[15] != (byte)'R')
                return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            Resize(w, h);
            return true;
        }

        internal Color[] Pixels => pixels;
    }

    public static class ImageConversion
    {
        /// <summary>
        /// markNonReadable is ignored here.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data);
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);
    }

    public class RenderTexture : Texture
    {
        internal Color[] pixels;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            pixels = new Color[Math.Max(width * height, 0)];
        }

        public static RenderTexture active { get; set; }

        /// <summary>
        /// A new texture is made on every call, with the format and colour space ignored, where
        /// Unity hands out pooled ones; ReleaseTemporary does nothing here.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format,
            RenderTextureReadWrite readWrite) => new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp)
        {
        }

        public bool Create() => true;
    }

    public static class Graphics
    {
        // Copies the source's pixels, scaled to the destination's size (nothing is drawn).
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Each destination pixel takes the nearest source pixel, with no filtering, and a null
            // destination is skipped, where Unity draws to the screen.
            Color[] from = source is Texture2D t ? t.Pixels : source is RenderTexture r ? r.pixels : null;
            if (dest == null || from == null || source.width <= 0 || source.height <= 0) return;
            Color[] to = new Color[dest.pixels.Length];
            for (int y = 0; y < dest.height; y++)
                for (int x = 0; x < dest.width; x++)
                    to[y * dest.width + x] = from[y * source.height / dest.height * source.width + x * source.width / dest.width];
            dest.pixels = to;
        }
    }

    public sealed class Sprite : Object
    {
        internal Texture2D texture;

        /// <summary>
        /// The rectangle, pivot and pixels per unit are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture };
    }
}

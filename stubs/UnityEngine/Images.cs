// Stand-in for the Unity engine (not Unity's code): textures with real pixels, render textures, sprites, PNG conversion, Blit.
// Pixels are kept as Color[width * height], row by row from the bottom row up.
using System;
using BigGustave;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0, Default = 7 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        internal Color[] pixels = new Color[0];
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public virtual bool isReadable => false;

        protected Texture() { }

        internal void Allocate(int w, int h)
        {
            if (w < 0 || h < 0) throw new ArgumentException($"Texture size {w}x{h} is invalid");
            width = w; height = h;
            pixels = new Color[w * h];
        }
        // Camera.Render clears its target with this.
        internal void Fill(Color c)
        {
            for (int i = 0; i < pixels.Length; i++) pixels[i] = c;
        }

        int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Math.Max(0, Math.Min(n - 1, i));
        internal Color Texel(int x, int y) => width == 0 || height == 0 ? Color.clear : pixels[Wrap(y, height) * width + Wrap(x, width)];
        // u, v in 0..1 across the texture; pixel centres sit at (i + 0.5) / size.
        internal Color Sample(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            if (filterMode == FilterMode.Point) return Texel((int)Math.Floor(fx + 0.5f), (int)Math.Floor(fy + 0.5f));
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color bottom = Color.LerpUnclamped(Texel(x0, y0), Texel(x0 + 1, y0), tx);
            Color top = Color.LerpUnclamped(Texel(x0, y0 + 1), Texel(x0 + 1, y0 + 1), tx);
            return Color.LerpUnclamped(bottom, top, ty);
        }
    }

    public class Texture2D : Texture
    {
        bool readable = true;
        public TextureFormat format { get; private set; }
        public override bool isReadable => readable;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        // Colour space and mipmaps change nothing here: pixels are stored as given.
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            format = textureFormat;
            Allocate(width, height);
        }

        void CheckReadable()
        {
            if (!readable) throw new InvalidOperationException($"Texture '{name}' is not readable");
        }
        // RGB24 keeps no alpha.
        Color Stored(Color c) => format == TextureFormat.RGB24 ? new Color(c.r, c.g, c.b, 1f) : c;

        public Color GetPixel(int x, int y) { CheckReadable(); return Texel(x, y); }
        public Color GetPixelBilinear(float u, float v) { CheckReadable(); return Sample(u, v); }
        public Color[] GetPixels() { CheckReadable(); return (Color[])pixels.Clone(); }
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            CheckReadable();
            if (x < 0 || y < 0 || blockWidth < 0 || blockHeight < 0 || x + blockWidth > width || y + blockHeight > height)
                throw new ArgumentException($"GetPixels block {x},{y} {blockWidth}x{blockHeight} is outside '{name}' ({width}x{height})");
            var block = new Color[blockWidth * blockHeight];
            for (int r = 0; r < blockHeight; r++) Array.Copy(pixels, (y + r) * width + x, block, r * blockWidth, blockWidth);
            return block;
        }
        public void SetPixel(int x, int y, Color color)
        {
            CheckReadable();
            if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = Stored(color);
        }
        public void SetPixels(Color[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != pixels.Length)
                throw new ArgumentException($"SetPixels on '{name}' needs {pixels.Length} colours, got {colors?.Length ?? 0}");
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Stored(colors[i]);
        }
        // Pixels live on the CPU side only, so there is nothing to upload.
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable) readable = false;
        }

        // Copies the source rect of RenderTexture.active to (destX, destY) here; parts outside either texture are skipped.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            CheckReadable();
            RenderTexture rt = RenderTexture.active;
            if (!rt) throw new InvalidOperationException("ReadPixels: no active render texture");
            int sx0 = (int)source.x, sy0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int sx = sx0 + x, sy = sy0 + y, dx = destX + x, dy = destY + y;
                    if (sx < 0 || sy < 0 || sx >= rt.width || sy >= rt.height || dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    pixels[dy * width + dx] = Stored(rt.pixels[sy * rt.width + sx]);
                }
        }

        internal void LoadPixels(int w, int h, Color[] data)
        {
            Allocate(w, h);
            for (int i = 0; i < data.Length; i++) pixels[i] = Stored(data[i]);
        }

        internal override Object CloneObject()
        {
            var copy = new Texture2D(width, height, format, true) { wrapMode = wrapMode, filterMode = filterMode, readable = readable };
            Array.Copy(pixels, copy.pixels, pixels.Length);
            return copy;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.depth = depth;
            this.format = format;
            Allocate(width, height);
        }

        // The contents are dropped; the size stays.
        public void Release() => pixels = new Color[width * height];

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
            => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (!temp) return;
            if (active == temp) active = null;
            Destroy(temp);
        }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null);
        // No shaders run here: the material is ignored and the source is scaled onto dest by its own filter and wrap modes.
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            if (!source || !dest) return;
            int w = dest.width, h = dest.height;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    dest.pixels[y * w + x] = source.Sample((x + 0.5f) / w, (y + 0.5f) / h);
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        // In pixels from the rect's lower-left corner.
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            if (!texture) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
        }
    }

    public static class ImageConversion
    {
        // PNG rows run top-down, texture rows bottom-up.
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            if (!tex.isReadable) throw new InvalidOperationException($"Texture '{tex.name}' is not readable");
            int w = tex.width, h = tex.height;
            bool alpha = tex.format != TextureFormat.RGB24;
            // FromBgra32Pixels takes the bytes in R, G, B, A order (checked against its decoder).
            var px = new byte[w * h * 4];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Color c = tex.pixels[(h - 1 - y) * w + x];
                    int i = (y * w + x) * 4;
                    px[i] = Color32.B(c.r); px[i + 1] = Color32.B(c.g); px[i + 2] = Color32.B(c.b); px[i + 3] = alpha ? Color32.B(c.a) : (byte)255;
                }
            return PngBuilder.FromBgra32Pixels(px, w, h, alpha).Save();
        }

        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);
        // Replaces size and pixels with the PNG's; false when the bytes are no PNG.
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            Png png;
            try { png = Png.Open(data); }
            catch (Exception) { return false; }
            int w = png.Width, h = png.Height;
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    Pixel p = png.GetPixel(x, y);
                    px[(h - 1 - y) * w + x] = new Color32(p.R, p.G, p.B, png.HasAlphaChannel ? p.A : (byte)255);
                }
            tex.LoadPixels(w, h, px);
            tex.Apply(true, markNonReadable);
            return true;
        }
    }
}

// Stands in for part of the Unity engine: Texture and Texture2D, keeping their size and pixels on the CPU.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public class UnityException : Exception
    {
        public UnityException(string message)
            : base(message)
        {
        }
    }

    public class Texture : Object
    {
        // The pixels, row 0 at the bottom as Unity keeps them; a RenderTexture keeps its pixels here too.
        internal Color32[] standInPixels;

        // The render target that Texture2D.ReadPixels reads from (RenderTexture.active keeps it here).
        internal static Texture standInActiveRenderTarget;

        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public class Texture2D : Texture
    {
        private bool _isReadable = true;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Texture dimensions must be positive.");
            }
            this.width = width;
            this.height = height;
            format = textureFormat;
            standInPixels = new Color32[width * height];
        }

        public TextureFormat format { get; private set; }

        // Decodes a PNG or JPEG into this texture, resizing it to the image.
        public bool LoadImage(byte[] data)
        {
            return LoadImage(data, false);
        }

        public bool LoadImage(byte[] data, bool markNonReadable)
        {
            // On data that does not decode, this returns false and leaves the texture as it was,
            // whereas Unity also replaces it with a small question-mark image.
            if (data == null || data.Length == 0)
            {
                return false;
            }
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            if (image == null || image.Data == null || image.Width <= 0 || image.Height <= 0)
            {
                return false;
            }
            int w = image.Width;
            int h = image.Height;
            var pixels = new Color32[w * h];
            for (int row = 0; row < h; row++)
            {
                // The decoder gives rows from the top; Unity's row 0 is the bottom.
                int source = (h - 1 - row) * w * 4;
                int destination = row * w;
                for (int x = 0; x < w; x++)
                {
                    int i = source + x * 4;
                    pixels[destination + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            }
            width = w;
            height = h;
            // Every decoded image becomes RGBA32 here, while Unity loads JPEG data as RGB24 and
            // PNG data as ARGB32.
            format = TextureFormat.RGBA32;
            standInPixels = pixels;
            _isReadable = !markNonReadable;
            return true;
        }

        public byte[] EncodeToPNG()
        {
            EnsureReadable();
            int w = width;
            int h = height;
            var data = new byte[w * h * 4];
            for (int row = 0; row < h; row++)
            {
                int source = (h - 1 - row) * w;
                int destination = row * w * 4;
                for (int x = 0; x < w; x++)
                {
                    Color32 pixel = standInPixels[source + x];
                    int i = destination + x * 4;
                    data[i] = pixel.r;
                    data[i + 1] = pixel.g;
                    data[i + 2] = pixel.b;
                    data[i + 3] = pixel.a;
                }
            }
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(data, w, h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        public void SetPixels(Color[] colors)
        {
            EnsureReadable();
            if (colors == null || colors.Length < width * height)
            {
                throw new ArgumentException("Array size must be at least width*height.");
            }
            for (int i = 0; i < standInPixels.Length; i++)
            {
                standInPixels[i] = colors[i];
            }
        }

        public void SetPixels32(Color32[] colors)
        {
            EnsureReadable();
            if (colors == null || colors.Length < width * height)
            {
                throw new ArgumentException("Array size must be at least width*height.");
            }
            Array.Copy(colors, standInPixels, standInPixels.Length);
        }

        public Color32[] GetPixels32()
        {
            EnsureReadable();
            return (Color32[])standInPixels.Clone();
        }

        public Color GetPixelBilinear(float u, float v)
        {
            EnsureReadable();
            float x = u * width - 0.5f;
            float y = v * height - 0.5f;
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            float fx = x - x0;
            float fy = y - y0;
            Color c00 = PixelAt(x0, y0);
            Color c10 = PixelAt(x0 + 1, y0);
            Color c01 = PixelAt(x0, y0 + 1);
            Color c11 = PixelAt(x0 + 1, y0 + 1);
            Color bottom = LerpUnclamped(c00, c10, fx);
            Color top = LerpUnclamped(c01, c11, fx);
            return LerpUnclamped(bottom, top, fy);
        }

        // Copies a block of the active render target into this texture.
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps)
        {
            EnsureReadable();
            Texture target = standInActiveRenderTarget;
            int sourceX = (int)source.x;
            int sourceY = (int)source.y;
            int blockWidth = (int)source.width;
            int blockHeight = (int)source.height;
            for (int row = 0; row < blockHeight; row++)
            {
                int ty = destY + row;
                int sy = sourceY + row;
                if (ty < 0 || ty >= height)
                {
                    continue;
                }
                for (int column = 0; column < blockWidth; column++)
                {
                    int tx = destX + column;
                    int sx = sourceX + column;
                    if (tx < 0 || tx >= width)
                    {
                        continue;
                    }
                    // With no active render target, every copied pixel becomes transparent black,
                    // whereas Unity then reads from the screen's back buffer.
                    Color32 pixel = default;
                    if (target != null && target.standInPixels != null && sx >= 0 && sy >= 0 && sx < target.width && sy < target.height)
                    {
                        pixel = target.standInPixels[sy * target.width + sx];
                    }
                    standInPixels[ty * width + tx] = pixel;
                }
            }
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps)
        {
            Apply(updateMipmaps, false);
        }

        // Uploads nothing (there is no GPU); makeNoLongerReadable drops CPU access as Unity does.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            EnsureReadable();
            if (makeNoLongerReadable)
            {
                _isReadable = false;
            }
        }

        private Color PixelAt(int x, int y)
        {
            x = Wrap(x, width);
            y = Wrap(y, height);
            return standInPixels[y * width + x];
        }

        private int Wrap(int value, int size)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                int wrapped = value % size;
                return wrapped < 0 ? wrapped + size : wrapped;
            }
            return value < 0 ? 0 : value >= size ? size - 1 : value;
        }

        private static Color LerpUnclamped(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }

        private void EnsureReadable()
        {
            if (!_isReadable)
            {
                throw new UnityException("Texture '" + name + "' is not readable, the texture memory can not be accessed from scripts.");
            }
        }
    }
}

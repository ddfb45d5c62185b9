// Stands in for part of the Unity engine: RenderTexture, its formats, and Graphics.Blit.
// A render texture keeps its pixels on the CPU (row 0 at the bottom, as Unity keeps them), so a
// blit really scales the source into it and Texture2D.ReadPixels reads the result back.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }

    public enum RenderTextureReadWrite
    {
        Default = 0,
        Linear = 1,
        sRGB = 2
    }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> TemporaryPool = new List<RenderTexture>();

        public RenderTexture(int width, int height, int depth)
            : this(width, height, depth, RenderTextureFormat.ARGB32)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("RenderTexture dimensions must be positive.");
            }
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
            standInPixels = new Color32[width * height];
        }

        public int depth { get; }

        public RenderTextureFormat format { get; }

        // The target that Texture2D.ReadPixels reads from; null means the screen.
        public static RenderTexture active
        {
            get => standInActiveRenderTarget as RenderTexture;
            set => standInActiveRenderTarget = value;
        }

        // Hands out a released texture of the same size and format when one is free.
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            for (int index = 0; index < TemporaryPool.Count; index++)
            {
                RenderTexture free = TemporaryPool[index];
                if (free && free.width == width && free.height == height && free.depth == depthBuffer && free.format == format)
                {
                    TemporaryPool.RemoveAt(index);
                    return free;
                }
            }
            return new RenderTexture(width, height, depthBuffer, format);
        }

        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp && !TemporaryPool.Contains(temp))
            {
                TemporaryPool.Add(temp);
            }
        }
    }

    public static class Graphics
    {
        // Draws the whole source over the whole destination, sampling it as the GPU would:
        // bilinear unless the source uses point filtering, edges clamped.
        public static void Blit(Texture source, RenderTexture dest)
        {
            if (dest == null)
            {
                return;
            }
            Color32[] from = source?.standInPixels;
            if (from == null || source.width <= 0 || source.height <= 0)
            {
                Array.Clear(dest.standInPixels, 0, dest.standInPixels.Length);
                return;
            }
            bool point = source.filterMode == FilterMode.Point;
            for (int y = 0; y < dest.height; y++)
            {
                float v = (y + 0.5f) / dest.height;
                for (int x = 0; x < dest.width; x++)
                {
                    float u = (x + 0.5f) / dest.width;
                    dest.standInPixels[y * dest.width + x] = point ? SamplePoint(source, from, u, v) : SampleBilinear(source, from, u, v);
                }
            }
        }

        private static Color32 SamplePoint(Texture source, Color32[] pixels, float u, float v)
        {
            int x = Clamp((int)Math.Floor(u * source.width), source.width);
            int y = Clamp((int)Math.Floor(v * source.height), source.height);
            return pixels[y * source.width + x];
        }

        private static Color32 SampleBilinear(Texture source, Color32[] pixels, float u, float v)
        {
            float fx = u * source.width - 0.5f;
            float fy = v * source.height - 0.5f;
            int x0 = (int)Math.Floor(fx);
            int y0 = (int)Math.Floor(fy);
            float tx = fx - x0;
            float ty = fy - y0;
            int xa = Clamp(x0, source.width);
            int xb = Clamp(x0 + 1, source.width);
            int ya = Clamp(y0, source.height);
            int yb = Clamp(y0 + 1, source.height);
            Color32 c00 = pixels[ya * source.width + xa];
            Color32 c10 = pixels[ya * source.width + xb];
            Color32 c01 = pixels[yb * source.width + xa];
            Color32 c11 = pixels[yb * source.width + xb];
            return new Color32(
                Mix(c00.r, c10.r, c01.r, c11.r, tx, ty),
                Mix(c00.g, c10.g, c01.g, c11.g, tx, ty),
                Mix(c00.b, c10.b, c01.b, c11.b, tx, ty),
                Mix(c00.a, c10.a, c01.a, c11.a, tx, ty));
        }

        private static byte Mix(byte c00, byte c10, byte c01, byte c11, float tx, float ty)
        {
            float bottom = c00 + (c10 - c00) * tx;
            float top = c01 + (c11 - c01) * tx;
            float value = bottom + (top - bottom) * ty;
            return (byte)Math.Max(0, Math.Min(255, (int)Math.Round(value)));
        }

        private static int Clamp(int value, int size)
        {
            return value < 0 ? 0 : value >= size ? size - 1 : value;
        }
    }
}

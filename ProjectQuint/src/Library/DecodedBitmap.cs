/*
 * Holds a decoded image as its width, its height and a Color32 pixel array, all set once in the
 * constructor.
 */
using UnityEngine;

namespace ProjectQuint.Library
{
    internal sealed class DecodedBitmap
    {
        public DecodedBitmap(int width, int height, Color32[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        public int Width { get; }
        public int Height { get; }
        public Color32[] Pixels { get; }
    }
}

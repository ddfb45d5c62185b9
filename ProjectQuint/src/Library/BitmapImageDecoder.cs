/*
 * Decodes an uncompressed Windows BMP, held in a byte array or read whole from a file, into a flat
 * Color32 array wrapped in a DecodedBitmap. Decode checks the 14-byte file header and then the
 * info header, in that order. It throws InvalidDataException for anything malformed, compressed,
 * oversized or truncated before any pixel is read. Indexed images of 1, 4 or 8 bits are resolved
 * through a palette via ReadPaletteIndex, while 24- and 32-bit pixels are read directly. The
 * little-endian readers share EnsureRange, so every header field read is bounds-checked.
 */
using System;
using System.IO;
using UnityEngine;

namespace ProjectQuint.Library
{
    internal static class BitmapImageDecoder
    {
        /// <summary>
        /// Smallest info header accepted; a larger one passes, but only fields inside its first 40
        /// bytes are read and the palette is placed after the full declared size.
        /// </summary>
        private const uint BitmapInfoHeaderSize = 40;
        private const uint UncompressedRgb = 0;
        /// <summary>
        /// Caps the image at 67,108,864 pixels, which keeps width × height castable to int and
        /// bounds the output allocation.
        /// </summary>
        private const int MaximumPixelCount = 64 * 1024 * 1024;

        public static DecodedBitmap DecodeFile(string path)
        {
            return Decode(File.ReadAllBytes(path));
        }

        public static DecodedBitmap Decode(byte[] data)
        {
            // 54 bytes is the 14-byte file header plus the 40-byte info header, so the
            // fixed-offset header reads below are in range.
            if (data == null || data.Length < 54 ||
                data[0] != (byte)'B' || data[1] != (byte)'M')
            {
                throw new InvalidDataException(
                    "The file is not a Windows BMP image.");
            }

            var pixelDataOffset = ReadUInt32(data, 10);
            var headerSize = ReadUInt32(data, 14);
            if (headerSize < BitmapInfoHeaderSize)
            {
                throw new InvalidDataException(
                    "Only Windows BITMAPINFOHEADER images are supported.");
            }

            var width = ReadInt32(data, 18);
            // A negative height marks a top-down image; the sign is kept here and decides the row
            // order below.
            var signedHeight = ReadInt32(data, 22);
            var planes = ReadUInt16(data, 26);
            var bitsPerPixel = ReadUInt16(data, 28);
            var compression = ReadUInt32(data, 30);
            if (width <= 0 || signedHeight == 0 || planes != 1)
            {
                throw new InvalidDataException(
                    "The BMP image dimensions or plane count are invalid.");
            }

            if (bitsPerPixel != 1 &&
                bitsPerPixel != 4 &&
                bitsPerPixel != 8 &&
                bitsPerPixel != 24 &&
                bitsPerPixel != 32)
            {
                throw new InvalidDataException(
                    $"Unsupported BMP bit depth: {bitsPerPixel}.");
            }

            if (compression != UncompressedRgb)
            {
                throw new InvalidDataException(
                    $"Unsupported compressed BMP format: {compression}.");
            }

            var height = Math.Abs(signedHeight);
            // Multiplied as long so a large width and height cannot overflow before the size
            // check.
            var pixelCountLong = (long)width * height;
            if (pixelCountLong > MaximumPixelCount)
                throw new InvalidDataException(
                    "The BMP image is too large to load safely.");

            var pixelCount = (int)pixelCountLong;
            // Each row is padded to a multiple of 4 bytes. For width 3 at 24 bits, (72 + 31) / 32
            // = 3 words, so 12 bytes per row with 3 bytes of padding; for width 10 at 1 bit, (10 +
            // 31) / 32 = 1 word, so 4 bytes.
            var rowStride = checked((int)(((width * (long)bitsPerPixel + 31) / 32) * 4));
            var requiredPixelBytes = checked((long)rowStride * height);
            // The second test compares in long, so when the pixel data alone is longer than the
            // file the right side goes negative and the check throws instead of wrapping. Passing
            // it keeps every byte the pixel loop reads inside the array.
            if (pixelDataOffset > (uint)data.Length ||
                pixelDataOffset > (uint)data.Length - requiredPixelBytes)
            {
                throw new InvalidDataException(
                    "The BMP pixel data is truncated.");
            }

            Color32[] palette = null;
            if (bitsPerPixel <= 8)
            {
                // The colors-used field; zero means a full palette of 2^bits entries, so 256 at 8
                // bits and 2 at 1 bit.
                var paletteEntries = headerSize >= 36
                    ? ReadUInt32(data, 46)
                    : 0u;
                var maxEntries = 1 << bitsPerPixel;
                var paletteCount = paletteEntries == 0
                    ? maxEntries
                    : checked((int)paletteEntries);
                // The palette starts after the file header and the declared info header, and must
                // end at or before the pixel data offset.
                var paletteStart = checked(14 + (int)headerSize);
                if (paletteCount <= 0 ||
                    paletteCount > maxEntries ||
                    paletteStart + paletteCount * 4 >
                        (int)pixelDataOffset)
                {
                    throw new InvalidDataException(
                        "The BMP color palette is invalid.");
                }

                palette = new Color32[paletteCount];
                for (var entry = 0; entry < paletteCount; entry++)
                {
                    var offset = paletteStart + entry * 4;
                    // Entries are stored blue, green, red, reserved; the reserved byte is dropped
                    // and alpha is forced to 255.
                    palette[entry] = new Color32(
                        data[offset + 2],
                        data[offset + 1],
                        data[offset],
                        255);
                }
            }

            var pixels = new Color32[pixelCount];
            // Output holds the bottom row first. A bottom-up file is copied in file order; a
            // top-down file is flipped, so at height 4 file row 0 lands in output row 3.
            var topDown = signedHeight < 0;
            for (var row = 0; row < height; row++)
            {
                var sourceRow = topDown ? height - 1 - row : row;
                var rowOffset = checked((int)pixelDataOffset + row * rowStride);
                var destinationRow = sourceRow * width;
                for (var x = 0; x < width; x++)
                {
                    if (bitsPerPixel <= 8)
                    {
                        var index = ReadPaletteIndex(
                            data,
                            rowOffset,
                            x,
                            bitsPerPixel);
                        // A palette may declare fewer than 2^bits colors, so a valid bit pattern
                        // can still point past its end.
                        if (index >= palette.Length)
                        {
                            throw new InvalidDataException(
                                "A BMP pixel references a missing palette color.");
                        }

                        pixels[destinationRow + x] = palette[index];
                    }
                    else
                    {
                        // 3 or 4 bytes; the fourth byte of a 32-bit pixel is skipped and alpha is
                        // set to 255.
                        var bytesPerPixel = bitsPerPixel / 8;
                        var offset = rowOffset + x * bytesPerPixel;
                        pixels[destinationRow + x] = new Color32(
                            data[offset + 2],
                            data[offset + 1],
                            data[offset],
                            255);
                    }
                }
            }

            return new DecodedBitmap(width, height, pixels);
        }

        /// <summary>
        /// Sub-byte indices are packed most significant bits first.
        /// </summary>
        private static int ReadPaletteIndex(
            byte[] data,
            int rowOffset,
            int x,
            int bitsPerPixel)
        {
            switch (bitsPerPixel)
            {
                case 1:
                    // For x = 10 the bit sits in byte 1, shifted right by 7 - 2 = 5.
                    return (data[rowOffset + x / 8] >> (7 - x % 8)) & 0x1;
                case 4:
                {
                    var packed = data[rowOffset + x / 2];
                    // Even x takes the high nibble, odd x the low one.
                    return x % 2 == 0 ? packed >> 4 : packed & 0xF;
                }
                case 8:
                    return data[rowOffset + x];
                default:
                    throw new InvalidDataException(
                        $"Unsupported indexed BMP bit depth: {bitsPerPixel}.");
            }
        }

        private static ushort ReadUInt16(byte[] data, int offset)
        {
            EnsureRange(data, offset, 2);
            return (ushort)(
                data[offset] |
                (data[offset + 1] << 8));
        }

        private static uint ReadUInt32(byte[] data, int offset)
        {
            EnsureRange(data, offset, 4);
            return data[offset] |
                ((uint)data[offset + 1] << 8) |
                ((uint)data[offset + 2] << 16) |
                ((uint)data[offset + 3] << 24);
        }

        private static int ReadInt32(byte[] data, int offset)
        {
            // Reinterprets the bits, so 0xFFFFFFFF becomes -1; this is how a top-down height comes
            // out negative.
            return unchecked((int)ReadUInt32(data, offset));
        }

        private static void EnsureRange(byte[] data, int offset, int count)
        {
            // Comparing offset with Length - count avoids computing offset + count, so the sum
            // cannot overflow.
            if (offset < 0 || count < 0 || offset > data.Length - count)
                throw new InvalidDataException("The BMP header is truncated.");
        }
    }
}

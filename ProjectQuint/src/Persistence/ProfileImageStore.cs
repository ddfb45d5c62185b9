/*
 * Imports a player-chosen PNG or JPEG, checks its byte size and pixel dimensions, resamples its
 * central square to 256 × 256 and saves that as a PNG at one fixed path by way of a temporary
 * file. TryLoad reads that saved file back and accepts only a 256 × 256 image, so it loads only
 * what Import produces. Reset moves the saved file aside under a timestamped name instead of
 * deleting it. Each method destroys every texture it creates on failure, while a successful Import
 * hands its square texture to the caller inside the result.
 */
using System;
using System.IO;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    /// <summary>
    /// Imports, validates, center-crops, and atomically persists the saved local profile's square avatar.
    /// Existing custom photos are preserved with timestamped backup names before replacement.
    /// Intended for main-thread player action handling.
    /// Limits decoded sources to 32 MiB and 8192 pixels per dimension.
    /// </summary>
    internal sealed class ProfileImageStore
    {
        /// <summary>
        /// Both the side length Import writes and the only size TryLoad accepts.
        /// </summary>
        internal const int OutputSize = 256;
        internal const int MaximumSourceDimension = 8192;
        /// <summary>
        /// Compared against FileInfo.Length, which is a long: 32 × 1024 × 1024 = 33,554,432 bytes.
        /// </summary>
        internal const long MaximumSourceBytes = 32L * 1024L * 1024L;
        private readonly string _imagePath;
        /// <summary>
        /// Read only to timestamp backup file names, so an injected clock controls those names.
        /// </summary>
        private readonly Func<DateTime> _utcNow;

        public ProfileImageStore(string imagePath = null, Func<DateTime> utcNow = null)
        {
            // A null or whitespace argument falls back to PersistencePaths.ProfileImage; the path
            // is made absolute once, so every later existence check, move and replace uses the
            // same file.
            _imagePath = Path.GetFullPath(string.IsNullOrWhiteSpace(imagePath)
                ? PersistencePaths.ProfileImage
                : imagePath);
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
        }

        public string ImagePath => _imagePath;

        /// <summary>
        /// Returns false with an empty error when no file exists, which tells "no custom photo"
        /// apart from a failure, where error carries the exception message.
        /// </summary>
        public bool TryLoad(out Texture2D texture, out string error)
        {
            texture = null;
            error = string.Empty;
            if (!File.Exists(_imagePath)) return false;
            try
            {
                FileInfo sourceInfo = new FileInfo(_imagePath);
                // The size is checked before reading, so an empty or oversized file is never
                // loaded into memory.
                if (sourceInfo.Length <= 0L || sourceInfo.Length > MaximumSourceBytes)
                    throw new InvalidDataException("The saved profile photo has an invalid file size.");

                byte[] bytes = File.ReadAllBytes(_imagePath);
                // markNonReadable drops the CPU-side pixel copy after upload, so this texture can
                // be drawn but not read back or re-encoded.
                texture = Decode(bytes, markNonReadable: true);
                // Any other size means the file did not come from Import; a 512 × 512 PNG placed
                // there, for example, is rejected.
                if (texture.width != OutputSize || texture.height != OutputSize)
                    throw new InvalidDataException(string.Format(
                        "The saved profile photo must be {0} × {1} pixels.",
                        OutputSize,
                        OutputSize));

                texture.name = "ProjectQuint Profile Avatar";
                return true;
            }
            catch (Exception exception)
            {
                // Decode may already have returned a texture before the size check threw;
                // destroying it here means a rejected file leaves nothing allocated.
                DestroyTexture(texture);
                texture = null;
                error = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// On success the result owns the new square texture; every failure path returns a status
        /// string with no texture.
        /// </summary>
        public ProfileImageOperationResult Import(string sourcePath)
        {
            Texture2D source = null;
            Texture2D square = null;
            try
            {
                if (string.IsNullOrWhiteSpace(sourcePath))
                    return Failure("PHOTO IMPORT CANCELLED");

                string fullSourcePath = Path.GetFullPath(sourcePath);
                if (!File.Exists(fullSourcePath))
                    return Failure("PHOTO FILE NOT FOUND");

                string extension = Path.GetExtension(fullSourcePath);
                // Only the extension is checked here; content that is not a real image is still
                // rejected by Decode.
                if (!IsSupportedExtension(extension))
                    return Failure("PHOTO MUST BE PNG OR JPEG");

                FileInfo sourceInfo = new FileInfo(fullSourcePath);
                if (sourceInfo.Length <= 0L)
                    return Failure("PHOTO FILE IS EMPTY");
                if (sourceInfo.Length > MaximumSourceBytes)
                    return Failure("PHOTO IS LARGER THAN 32 MB");

                // Kept readable because CenterCrop samples it with GetPixelBilinear.
                source = Decode(File.ReadAllBytes(fullSourcePath), false);
                // This check runs after decoding, so an oversized image is fully decoded before it
                // is refused.
                if (source.width <= 0 || source.height <= 0 ||
                    source.width > MaximumSourceDimension || source.height > MaximumSourceDimension)
                    return Failure("PHOTO DIMENSIONS MUST BE BETWEEN 1 AND 8192 PX");

                square = CenterCrop(source);
                byte[] png = square.EncodeToPNG();
                if (png == null || png.Length == 0)
                    throw new InvalidDataException("Could not encode the cropped profile photo.");

                // The file is written while the texture is still readable and before the result
                // exists, so a write failure lands in the catch and the finally destroys the
                // texture.
                WriteAtomically(png);
                square.name = "ProjectQuint Profile Avatar";
                // Once saved, the CPU copy is dropped, matching the non-readable textures TryLoad
                // produces.
                square.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                ProfileImageOperationResult result = new ProfileImageOperationResult(
                    true,
                    "PROFILE PHOTO UPDATED",
                    square,
                    null);
                // Clearing the local keeps the finally block from destroying the texture that now
                // belongs to the result.
                square = null;
                return result;
            }
            catch (Exception exception)
            {
                // Decode, encode and file-system exceptions all become a failed result with the
                // message appended; the finally block still runs.
                return Failure("PHOTO IMPORT FAILED  //  " + exception.Message);
            }
            finally
            {
                DestroyTexture(source);
                DestroyTexture(square);
            }
        }

        /// <summary>
        /// A missing file counts as success, since the default avatar is already in use; otherwise
        /// the photo is moved, not deleted, so it stays recoverable.
        /// </summary>
        public ProfileImageOperationResult Reset()
        {
            try
            {
                if (!File.Exists(_imagePath))
                    return new ProfileImageOperationResult(true, "USING DEFAULT K MONOGRAM", null, null);

                string directory = Path.GetDirectoryName(_imagePath);
                if (string.IsNullOrWhiteSpace(directory))
                    throw new InvalidDataException("The profile photo directory is unavailable.");
                Directory.CreateDirectory(directory);

                // The name joins a millisecond timestamp with a 32-hex-digit GUID, so two resets
                // in the same millisecond still get different names, and File.Move does not hit an
                // existing file.
                string backupName = string.Format(
                    "avatar.removed-{0:yyyyMMdd-HHmmssfff}-{1:N}.png",
                    _utcNow(),
                    Guid.NewGuid());
                string backupPath = Path.Combine(directory, backupName);
                File.Move(_imagePath, backupPath);

                return new ProfileImageOperationResult(
                    true,
                    "PROFILE PHOTO RESET TO K",
                    null,
                    backupPath);
            }
            catch (Exception exception)
            {
                return Failure("PHOTO RESET FAILED  //  " + exception.Message);
            }
        }

        private static ProfileImageOperationResult Failure(string status)
        {
            return new ProfileImageOperationResult(false, status, null, null);
        }

        /// <summary>
        /// Path.GetExtension includes the dot and the comparison ignores case, so ".JPG" and
        /// ".JFIF" pass.
        /// </summary>
        private static bool IsSupportedExtension(string extension)
        {
            return string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".jfif", StringComparison.OrdinalIgnoreCase);
        }

        private static Texture2D Decode(byte[] bytes, bool markNonReadable)
        {
            // The 2 × 2 size is only a placeholder; LoadImage resizes the texture to the decoded
            // image.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(bytes, markNonReadable))
            {
                DestroyTexture(texture);
                throw new InvalidDataException("The selected file is not a readable PNG or JPEG image.");
            }
            return texture;
        }

        /// <summary>
        /// Takes the largest centred square and bilinearly samples it at each output pixel's
        /// centre. For a 1000 × 600 source: square = 600, sourceX = 200, sourceY = 0; output x = 0
        /// samples centerX = 200 + 0.5 × 600 / 256 ≈ 201.17 (u ≈ 0.201), and x = 255 samples ≈
        /// 798.83 (u ≈ 0.799).
        /// </summary>
        private static Texture2D CenterCrop(Texture2D source)
        {
            int square = Math.Min(source.width, source.height);
            float sourceX = (source.width - square) * 0.5f;
            float sourceY = (source.height - square) * 0.5f;
            Texture2D output = new Texture2D(OutputSize, OutputSize, TextureFormat.RGBA32, false);
            Color[] pixels = new Color[OutputSize * OutputSize];
            for (int y = 0; y < OutputSize; y++)
            {
                // The +0.5 picks the centre of each output pixel, so the samples sit evenly inside
                // the crop and do not lean toward one edge.
                float centerY = sourceY + (y + 0.5f) * square / OutputSize;
                float v = centerY / source.height;
                for (int x = 0; x < OutputSize; x++)
                {
                    float centerX = sourceX + (x + 0.5f) * square / OutputSize;
                    float u = centerX / source.width;
                    // Unity puts row 0 at the bottom for both GetPixelBilinear and SetPixels, so
                    // the crop keeps its orientation.
                    pixels[y * OutputSize + x] = source.GetPixelBilinear(u, v);
                }
            }
            output.SetPixels(pixels);
            // Left readable because Import calls EncodeToPNG on it next.
            output.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return output;
        }

        private void WriteAtomically(byte[] png)
        {
            string directory = Path.GetDirectoryName(_imagePath);
            if (string.IsNullOrWhiteSpace(directory))
                throw new InvalidDataException("The profile photo directory is unavailable.");

            Directory.CreateDirectory(directory);
            // The temporary file sits in the target's own directory because File.Replace and
            // File.Move swap it into place there; its GUID name keeps two imports from colliding.
            string temporaryPath = Path.Combine(
                directory,
                string.Format(".avatar.importing-{0:N}.png", Guid.NewGuid()));
            try
            {
                File.WriteAllBytes(temporaryPath, png);
                if (File.Exists(_imagePath))
                {
                    string backupName = string.Format(
                        "avatar.replaced-{0:yyyyMMdd-HHmmssfff}-{1:N}.png",
                        _utcNow(),
                        Guid.NewGuid());
                    string backupPath = Path.Combine(directory, backupName);
                    // The earlier avatar survives under the backup name; the first save has
                    // nothing to back up and uses File.Move instead.
                    File.Replace(temporaryPath, _imagePath, backupPath);
                }
                else
                {
                    File.Move(temporaryPath, _imagePath);
                }
            }
            finally
            {
                // After a successful Replace or Move the temporary file is gone; this only removes
                // leftovers when a step threw, and that exception still propagates.
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }

        private static void DestroyTexture(Texture2D texture)
        {
            if (texture == null) return;
            // Destroy waits until the end of the frame and is meant for play mode; in edit mode
            // DestroyImmediate is needed.
            if (Application.isPlaying) UnityEngine.Object.Destroy(texture);
            else UnityEngine.Object.DestroyImmediate(texture);
        }
    }
}

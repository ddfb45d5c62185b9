using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using ProjectQuint.Library;
using UnityEngine;

namespace ProjectQuint.Infrastructure.Images
{
    /// <summary>
    /// Loads one chart image (stage, back or thumbnail file) into a Texture2D as a coroutine.
    /// completed runs exactly once, with null when the load is cancelled or the file cannot be
    /// read or decoded; the caller owns the texture and releases it through DestroyTexture.
    /// </summary>
    internal static class BmsImageLoader
    {
        public static IEnumerator Load(
            string path,
            Action<Texture2D> completed,
            Func<bool> cancellationRequested = null)
        {
            if (string.IsNullOrEmpty(path))
            {
                completed?.Invoke(null);
                yield break;
            }

            if (string.Equals(Path.GetExtension(path), ".bmp", StringComparison.OrdinalIgnoreCase))
            {
                // .bmp goes through BitmapImageDecoder on a worker thread; the texture itself is
                // created on the main thread once decoding is done.
                Task<DecodedBitmap> decodeTask = Task.Run(() => BitmapImageDecoder.DecodeFile(path));
                while (!decodeTask.IsCompleted)
                {
                    if (cancellationRequested?.Invoke() == true)
                    {
                        ObserveFaultAfterCancellation(decodeTask);
                        completed?.Invoke(null);
                        yield break;
                    }
                    yield return null;
                }
                if (decodeTask.IsFaulted)
                {
                    Debug.LogWarning($"[ProjectQuint] Could not decode image '{path}': {decodeTask.Exception?.GetBaseException().Message}");
                    completed?.Invoke(null);
                    yield break;
                }
                DecodedBitmap bitmap = decodeTask.Result;
                Texture2D bitmapTexture = CreateTexture(path, bitmap.Width, bitmap.Height);
                bitmapTexture.SetPixels32(bitmap.Pixels);
                bitmapTexture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
                completed?.Invoke(bitmapTexture);
                yield break;
            }

            // PNG and JPEG are read from disk off the main thread and decoded by
            // Texture2D.LoadImage.
            Task<byte[]> readTask = Task.Run(() => File.ReadAllBytes(path));
            while (!readTask.IsCompleted)
            {
                if (cancellationRequested?.Invoke() == true)
                {
                    ObserveFaultAfterCancellation(readTask);
                    completed?.Invoke(null);
                    yield break;
                }
                yield return null;
            }
            if (readTask.IsFaulted)
            {
                Debug.LogWarning($"[ProjectQuint] Could not read image '{path}': {readTask.Exception?.GetBaseException().Message}");
                completed?.Invoke(null);
                yield break;
            }
            // The 2×2 size is a placeholder; LoadImage resizes the texture to the image.
            Texture2D texture = CreateTexture(path, 2, 2);
            if (!texture.LoadImage(readTask.Result, markNonReadable: true))
            {
                Debug.LogWarning($"[ProjectQuint] Could not decode image '{path}'.");
                DestroyTexture(texture);
                completed?.Invoke(null);
                yield break;
            }
            completed?.Invoke(texture);
        }

        /// <summary>
        /// Accepts null. Destroy is deferred and only works in play mode, so DestroyImmediate is
        /// used outside it.
        /// </summary>
        public static void DestroyTexture(Texture2D texture)
        {
            if (texture == null)
                return;
            if (Application.isPlaying)
                UnityEngine.Object.Destroy(texture);
            else
                UnityEngine.Object.DestroyImmediate(texture);
        }

        private static Texture2D CreateTexture(string path, int width, int height)
        {
            return new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "BMS Image " + Path.GetFileName(path),
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
            };
        }

        /// <summary>
        /// Reads Exception on a faulted abandoned task so it is not reported as an unobserved task
        /// exception.
        /// </summary>
        private static void ObserveFaultAfterCancellation(Task task) => task.ContinueWith(
            completed => _ = completed.Exception,
            TaskContinuationOptions.OnlyOnFaulted);
    }
}

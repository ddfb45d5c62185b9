/*
 * Maps a file name declared in a BMS chart to an existing file in the chart's folder or below it.
 * It returns null when no file is found or the name points outside that folder. Audio, image and
 * video lookups share one routine and differ only in the extensions tried when the declared file
 * is missing.
 */
using System;
using System.IO;

namespace ProjectQuint.Library
{
    public static class BmsResourceResolver
    {
        private static readonly string[] AudioExtensions = { ".ogg", ".wav", ".mp3" };
        private static readonly string[] VideoExtensions =
        {
            ".mpg", ".mpeg", ".mp4", ".m4v", ".mov", ".webm", ".ogv", ".vp8", ".wmv", ".avi"
        };

        public static string ResolveAudio(string chartPath, string declaredPath)
        {
            return Resolve(chartPath, declaredPath, AudioExtensions);
        }

        public static string ResolveImage(string chartPath, string declaredPath)
        {
            return Resolve(chartPath, declaredPath, new[] { ".png", ".jpg", ".jpeg", ".bmp" });
        }

        public static string ResolveVideo(string chartPath, string declaredPath)
        {
            return Resolve(chartPath, declaredPath, VideoExtensions);
        }

        /// <summary>
        /// Rejects blank input, names containing NUL and rooted names before any path is built.
        /// Both slash styles become the platform separator, so charts written with either resolve.
        /// An exact match wins. Otherwise each replacement extension is tried in array order,
        /// lowercase before uppercase. For example, a declared "kick.wav" that is missing resolves
        /// to "kick.ogg" when that file exists, because ".ogg" comes first.
        /// </summary>
        private static string Resolve(
            string chartPath,
            string declaredPath,
            string[] replacementExtensions)
        {
            if (string.IsNullOrWhiteSpace(chartPath) ||
                string.IsNullOrWhiteSpace(declaredPath) ||
                declaredPath.IndexOf('\0') >= 0 ||
                Path.IsPathRooted(declaredPath))
            {
                return null;
            }

            var chartFolder = Path.GetFullPath(
                Path.GetDirectoryName(chartPath) ?? string.Empty);
            var normalizedRelativePath = declaredPath
                .Replace('\\', Path.DirectorySeparatorChar)
                .Replace('/', Path.DirectorySeparatorChar);
            var candidate = Path.GetFullPath(Path.Combine(chartFolder, normalizedRelativePath));
            var prefix = chartFolder.TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;

            // BMS is untrusted content. Path.Combine cannot be allowed to turn
            // "#WAV00 ../../various/song.wav" into an arbitrary filesystem read.
            if (!candidate.StartsWith(prefix, StringComparison.Ordinal))
            {
                return null;
            }
            if (File.Exists(candidate))
            {
                return candidate;
            }

            foreach (var extension in replacementExtensions)
            {
                var replacement = Path.ChangeExtension(candidate, extension);
                if (File.Exists(replacement))
                {
                    return replacement;
                }

                replacement = Path.ChangeExtension(candidate, extension.ToUpperInvariant());
                if (File.Exists(replacement))
                {
                    return replacement;
                }
            }

            return null;
        }
    }
}

#nullable enable

using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ProjectQuint.Video
{
    /// <summary>
    /// Decides by file extension whether a BGA file is a video and whether Unity's VideoPlayer
    /// plays it on a platform without conversion. VP8/WebM and Theora play everywhere; macOS adds
    /// the QuickTime family (H.264 in .mp4, .m4v, .mov). MPEG-1/2, AVI and WMV, common in BMS
    /// packs, always need conversion.
    /// </summary>
    internal static class BgaVideoCompatibility
    {
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mpg", ".mpeg", ".mp4", ".m4v", ".mov", ".webm", ".ogv", ".vp8", ".wmv", ".avi"
        };

        private static readonly HashSet<string> PortableExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".webm", ".ogv", ".vp8"
        };

        private static readonly HashSet<string> MacExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".m4v", ".mov"
        };

        public static bool IsVideoFile(string path) =>
            !string.IsNullOrEmpty(path) && VideoExtensions.Contains(Path.GetExtension(path));

        public static bool IsNativeSupported(string path, RuntimePlatform platform)
        {
            if (!IsVideoFile(path))
                return false;
            string extension = Path.GetExtension(path);
            if (PortableExtensions.Contains(extension))
                return true;
            return (platform == RuntimePlatform.OSXPlayer || platform == RuntimePlatform.OSXEditor) &&
                   MacExtensions.Contains(extension);
        }
    }
}

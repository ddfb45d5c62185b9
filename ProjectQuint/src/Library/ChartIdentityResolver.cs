using System;
using System.Security.Cryptography;
using System.Text;
using ProjectQuint.Core.Identity;

namespace ProjectQuint.Library
{
    /// <summary>
    /// The identity that records, favourites and results are keyed by: the chart's MD5, falling
    /// back to its SHA-256, as the library scanner forms requested ids.
    /// </summary>
    public static class ChartIdentityResolver
    {
        public static ChartId Resolve(SongLibraryEntry entry)
        {
            var md5 = entry?.Metadata?.Md5;
            return !string.IsNullOrWhiteSpace(md5)
                ? ChartId.FromMd5(md5)
                : ChartId.FromSha256(entry?.Metadata?.Sha256);
        }

        /// <summary>Lower-case SHA-256 hex of the UTF-8 text.</summary>
        public static string HashText(string text)
        {
            var hash = SHA256.HashData(Encoding.UTF8.GetBytes(text ?? string.Empty));
            return Convert.ToHexString(hash).ToLowerInvariant();
        }

        /// <summary>The PlayerPrefs key suffix of older builds: the bare content hash.</summary>
        public static string BuildLegacyPreferenceSuffix(SongLibraryEntry entry)
        {
            var md5 = entry?.Metadata?.Md5;
            return (!string.IsNullOrWhiteSpace(md5) ? md5 : entry?.Metadata?.Sha256 ?? string.Empty)
                .Trim()
                .ToLowerInvariant();
        }
    }
}

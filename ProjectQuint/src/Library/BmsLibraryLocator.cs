using System;
using System.IO;
using System.Threading;

namespace ProjectQuint.Library
{
    /// <summary>
    /// Finds BMS charts (.bms, .bme, .bml) under a folder, subfolders included.
    /// </summary>
    internal static class BmsLibraryLocator
    {
        private static readonly string[] ChartExtensions = { ".bms", ".bme", ".bml" };

        /// <summary>
        /// Stops at the first chart found. A missing or blank folder holds no charts; the token
        /// is checked before every file, so a long walk can be cancelled.
        /// </summary>
        public static bool ContainsChart(string root, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root))
            {
                return false;
            }

            foreach (string path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string extension = Path.GetExtension(path);
                foreach (string chartExtension in ChartExtensions)
                {
                    if (string.Equals(extension, chartExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

/*
 * Moves a player's data folder from a legacy location under a "DefaultCompany" directory to
 * Unity's current persistentDataPath. MigrateLegacyDefaultCompany works out the legacy path from
 * the current one and passes both to Migrate. Migrate returns a status together with the resolved
 * full paths. The move happens only when the legacy folder exists, differs from the destination,
 * and the destination holds nothing beyond the entries ContainsUserData ignores.
 */
using System;
using System.IO;

namespace ProjectQuint.Persistence
{
    internal readonly struct ProductIdentityStorageMigrationResult
    {
        public ProductIdentityStorageMigrationResult(
            ProductIdentityStorageMigrationStatus status,
            string sourcePath,
            string destinationPath)
        {
            Status = status;
            SourcePath = sourcePath ?? string.Empty;
            DestinationPath = destinationPath ?? string.Empty;
        }

        public ProductIdentityStorageMigrationStatus Status { get; }
        public string SourcePath { get; }
        public string DestinationPath { get; }
    }

    internal static class ProductIdentityStorageMigrator
    {
        /// <summary>
        /// The first two names make up the legacy path. The last two name entries that
        /// ContainsUserData treats as not being user data.
        /// </summary>
        private const string LegacyCompanyName = "DefaultCompany";
        private const string ProductName = "ProjectQuint";
        private const string UnityBootstrapDirectoryName = "Unity";
        private const string UnityTestResultsFileName = "TestResults.xml";

        public static ProductIdentityStorageMigrationResult MigrateLegacyDefaultCompany()
        {
            // Example: for a current path of Root/Company/ProjectQuint, the grandparent is Root,
            // so the source becomes Root/DefaultCompany/ProjectQuint.
            string currentPersistentPath = Path.GetFullPath(UnityEngine.Application.persistentDataPath);
            DirectoryInfo applicationSupportUserRoot = Directory.GetParent(currentPersistentPath)?.Parent;
            // A path with fewer than two parent levels cannot give a root, so this throws.
            if (applicationSupportUserRoot == null)
            {
                throw new InvalidOperationException(
                    "Could not resolve the macOS Application Support root from '" +
                    currentPersistentPath + "'.");
            }

            string applicationSupportRoot = applicationSupportUserRoot.FullName;
            return Migrate(
                Path.Combine(
                    applicationSupportRoot,
                    LegacyCompanyName,
                    ProductName),
                currentPersistentPath);
        }

        internal static ProductIdentityStorageMigrationResult Migrate(
            string sourcePath,
            string destinationPath)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) ||
                string.IsNullOrWhiteSpace(destinationPath))
                throw new ArgumentException(
                    "Legacy and current product data paths are required.");

            string source = Path.GetFullPath(sourcePath);
            string destination = Path.GetFullPath(destinationPath);
            // If the two full paths are equal under ordinal comparison, or the source folder is
            // missing, nothing on disk is touched.
            if (string.Equals(
                source,
                destination,
                StringComparison.Ordinal) ||
                !Directory.Exists(source))
            {
                return new ProductIdentityStorageMigrationResult(
                    ProductIdentityStorageMigrationStatus.NoLegacyData,
                    source,
                    destination);
            }

            if (Directory.Exists(destination))
            {
                // On a conflict both folders are left exactly as they were.
                if (ContainsUserData(destination))
                {
                    return new ProductIdentityStorageMigrationResult(
                        ProductIdentityStorageMigrationStatus.DestinationConflict,
                        source,
                        destination);
                }

                // Directory.Move fails if the destination already exists, so a destination holding
                // only ignorable leftovers is deleted first.
                Directory.Delete(destination, recursive: true);
            }

            string parent = Path.GetDirectoryName(destination);
            if (string.IsNullOrWhiteSpace(parent))
                throw new InvalidOperationException(
                    "Product data destination has no parent: " + destination);

            // Exceptions from the create or the move, such as an IOException, are not caught and
            // reach the caller.
            Directory.CreateDirectory(parent);
            Directory.Move(source, destination);
            return new ProductIdentityStorageMigrationResult(
                ProductIdentityStorageMigrationStatus.Migrated,
                source,
                destination);
        }

        /// <summary>
        /// Returns true at the first top-level entry that is not one of these: a folder named Unity
        /// (in any case, whatever it contains), an empty folder, or a file named TestResults.xml.
        /// Subfolders are not searched, so any other non-empty folder counts as user data.
        /// </summary>
        private static bool ContainsUserData(string destination)
        {
            foreach (string entry in Directory.EnumerateFileSystemEntries(destination))
            {
                string name = Path.GetFileName(entry);
                if (Directory.Exists(entry))
                {
                    bool ignorable = string.Equals(
                        name,
                        UnityBootstrapDirectoryName,
                        StringComparison.OrdinalIgnoreCase)
                        || Directory.GetFileSystemEntries(entry).Length == 0;
                    if (!ignorable)
                        return true;
                    continue;
                }

                if (!string.Equals(
                    name,
                    UnityTestResultsFileName,
                    StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}

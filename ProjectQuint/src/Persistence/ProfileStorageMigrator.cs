/*
 * Copies the records, courses and favorites JSON files and their ".bak" siblings from a storage
 * root into the "local-player" profile folder, then records completion in a marker JSON file in
 * that folder. MigrateDefaultProfile checks the marker first and stops there when an accepted one
 * exists. Otherwise each file is copied only when its source exists and its target does not, so
 * files already in the profile are kept. The marker is saved only after the copy loop, so an
 * interrupted run repeats on the next call and skips targets already in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    [Serializable]
    internal sealed class ProfileStorageMigrationDocument
    {
        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// A marker is accepted only when both the schema version and this id match, so changing
        /// either makes every existing marker count as absent and the copy loop runs again.
        /// </summary>
        public const string CurrentMigrationId = "global-to-default-profile-v1";
        public int SchemaVersion = CurrentSchemaVersion;
        public string MigrationId = CurrentMigrationId;
        public string ProfileId = "local-player";
        /// <summary>
        /// DateTime ticks (100-nanosecond units) in UTC, taken when the marker is saved.
        /// </summary>
        public long CompletedUtcTicks;
        /// <summary>
        /// Names of the files this run copied, such as "records.json.bak"; files skipped because a
        /// target existed are not listed.
        /// </summary>
        public List<string> CopiedFiles = new List<string>();
    }
    internal readonly struct ProfileStorageMigrationResult
    {
        public ProfileStorageMigrationResult(bool alreadyCompleted, int copiedFileCount, string markerPath)
        {
            AlreadyCompleted = alreadyCompleted;
            // A negative count is clamped to 0 and a null marker path becomes empty.
            CopiedFileCount = Math.Max(0, copiedFileCount);
            MarkerPath = markerPath ?? string.Empty;
        }
        public bool AlreadyCompleted { get; }
        public int CopiedFileCount { get; }
        public string MarkerPath { get; }
    }
    /// <summary>
    /// Safely copies legacy flat-root profile files into the default profile namespace.
    /// Source files are never overwritten, deleted, or moved.
    /// Targets are copied to temporary files, flushed, and then atomically moved.
    /// Filesystem writes are limited to the PersistencePaths root/default profile folder.
    /// </summary>
    internal static class ProfileStorageMigrator
    {
        /// <summary>
        /// Each name is tried twice, as itself and with ".bak", giving six candidate copies.
        /// </summary>
        private static readonly string[] ProfileOwnedFiles =
        {
            "records.json",
            "courses.json",
            "favorites.json",
        };
        public static ProfileStorageMigrationResult MigrateDefaultProfile(
            string root = null,
            Action<string> logWarning = null)
        {
            // A supplied root is made absolute, while the default root is used as it is.
            string normalizedRoot = string.IsNullOrWhiteSpace(root)
                ? PersistencePaths.Root
                : Path.GetFullPath(root);
            string profileRoot = PersistencePaths.ProfileRootFor(
                normalizedRoot,
                "local-player");
            string markerPath = Path.Combine(profileRoot, "profile-storage-migration.json");

            Action<string> warningLogger = logWarning ?? (message => Debug.LogWarning(message));
            AtomicJsonFile<ProfileStorageMigrationDocument> marker =
                new AtomicJsonFile<ProfileStorageMigrationDocument>(
                    markerPath,
                    document => document != null &&
                                document.SchemaVersion == ProfileStorageMigrationDocument.CurrentSchemaVersion &&
                                string.Equals(
                                    document.MigrationId,
                                    ProfileStorageMigrationDocument.CurrentMigrationId,
                                    StringComparison.Ordinal) &&
                                document.CopiedFiles != null,
                    warningLogger);
            // The loaded document is discarded; only whether an accepted marker exists matters.
            if (marker.TryLoad(out ProfileStorageMigrationDocument _, out PersistentReadSource _))
                return new ProfileStorageMigrationResult(true, 0, markerPath);

            Directory.CreateDirectory(profileRoot);
            List<string> copiedFiles = new List<string>();
            foreach (string fileName in ProfileOwnedFiles)
            {
                CopyIfSourceExistsAndTargetIsMissing(
                    Path.Combine(normalizedRoot, fileName),
                    Path.Combine(profileRoot, fileName),
                    fileName,
                    copiedFiles);
                CopyIfSourceExistsAndTargetIsMissing(
                    Path.Combine(normalizedRoot, fileName + ".bak"),
                    Path.Combine(profileRoot, fileName + ".bak"),
                    fileName + ".bak",
                    copiedFiles);
            }

            // Written even when nothing was copied, with an empty list, so later calls stop at the
            // marker check.
            marker.Save(new ProfileStorageMigrationDocument
            {
                ProfileId = "local-player",
                CompletedUtcTicks = DateTime.UtcNow.Ticks,
                CopiedFiles = copiedFiles,
            });
            return new ProfileStorageMigrationResult(false, copiedFiles.Count, markerPath);
        }

        private static void CopyIfSourceExistsAndTargetIsMissing(
            string sourcePath,
            string destinationPath,
            string displayName,
            ICollection<string> copiedFiles)
        {
            // An existing destination always wins, even when its contents differ from the source.
            if (!File.Exists(sourcePath) || File.Exists(destinationPath)) return;

            string directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

            // The temporary name is fixed per target, so a leftover from an interrupted run is
            // deleted first; otherwise FileMode.CreateNew would throw.
            string temporaryPath = destinationPath + ".migration.tmp";
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            try
            {
                // FileShare.Read lets other readers open the source during the copy but keeps
                // writers out.
                using (FileStream input = new FileStream(
                           sourcePath,
                           FileMode.Open,
                           FileAccess.Read,
                           FileShare.Read,
                           bufferSize: 81920,
                           options: FileOptions.SequentialScan))
                using (FileStream output = new FileStream(
                           temporaryPath,
                           FileMode.CreateNew,
                           FileAccess.Write,
                           FileShare.None,
                           bufferSize: 81920,
                           options: FileOptions.WriteThrough))
                {
                    input.CopyTo(output);
                    // WriteThrough plus Flush(true) push the bytes to disk before the rename, so a
                    // crash after the move cannot leave a partly written target.
                    output.Flush(flushToDisk: true);
                }
                // Throws if the destination appeared after the check at the top; the finally block
                // removes the temporary file and the exception leaves MigrateDefaultProfile before
                // the marker is saved.
                File.Move(temporaryPath, destinationPath);
                copiedFiles.Add(displayName ?? Path.GetFileName(destinationPath));
            }
            finally
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }
}

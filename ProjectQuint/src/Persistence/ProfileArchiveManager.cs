/*
 * Serializable data shapes for moving a profile in and out of an archive. A manifest names the
 * export format and its version, the export ID, the creation time and the app version. It also
 * records the profile identity and lists each included document with its path, schema version,
 * SHA-256 hash and byte size. A separate journal holds the target, staging and backup paths of an
 * import. A small result type reports success or failure, with a status and paths.
 */
using System;
using System.Collections.Generic;

namespace ProjectQuint.Persistence
{
    [Serializable]
    internal sealed class ProfileArchiveManifest
    {
        /// <summary>
        /// New manifests start with this format name and version 1 in the format and formatVersion
        /// fields.
        /// </summary>
        public const string FormatName = "projectquint-profile-export";
        public const int CurrentFormatVersion = 1;

        public string format = FormatName;
        public int formatVersion = CurrentFormatVersion;
        public string exportId = string.Empty;
        public string createdAtUtc = string.Empty;
        public string appVersion = string.Empty;
        public ProfileArchiveIdentity profile = new ProfileArchiveIdentity();
        public List<ProfileArchiveDocumentEntry> documents =
            new List<ProfileArchiveDocumentEntry>();
    }

    [Serializable]
    internal sealed class ProfileArchiveIdentity
    {
        /// <summary>
        /// These defaults match the default ProfileId and DisplayName of PlayerProgressionDocument.
        /// </summary>
        public string id = "local-player";
        public string displayName = "PLAYER";
    }

    [Serializable]
    internal sealed class ProfileArchiveDocumentEntry
    {
        public string path = string.Empty;
        public int schemaVersion;
        /// <summary>
        /// These fields only store a hash and a size; nothing here computes or checks them.
        /// </summary>
        public string sha256 = string.Empty;
        public long bytes;
    }

    [Serializable]
    internal sealed class ProfileImportJournal
    {
        public const int CurrentSchemaVersion = 1;
        /// <summary>
        /// A journal starts at schema version 1 and the default profile ID, with all three paths
        /// empty.
        /// </summary>
        public int SchemaVersion = CurrentSchemaVersion;
        public string ProfileId = "local-player";
        public string TargetPath = string.Empty;
        public string StagingPath = string.Empty;
        public string BackupPath = string.Empty;
    }

    internal readonly struct ProfileArchiveResult
    {
        /// <summary>
        /// The constructor is private, so results are made only through Succeeded and Failed. Null
        /// strings become empty.
        /// </summary>
        private ProfileArchiveResult(
            bool success,
            string status,
            string archivePath,
            string backupPath)
        {
            Success = success;
            Status = status ?? string.Empty;
            ArchivePath = archivePath ?? string.Empty;
            BackupPath = backupPath ?? string.Empty;
        }

        public bool Success { get; }
        public string Status { get; }
        public string ArchivePath { get; }
        public string BackupPath { get; }

        public static ProfileArchiveResult Succeeded(
            string status,
            string archivePath,
            string backupPath = "")
        {
            return new ProfileArchiveResult(
                true,
                status,
                archivePath,
                backupPath);
        }

        /// <summary>
        /// A failed result never carries a backup path.
        /// </summary>
        public static ProfileArchiveResult Failed(string status, string archivePath = "")
        {
            return new ProfileArchiveResult(false, status, archivePath, string.Empty);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    /// <summary>
    /// Exports a profile's documents to a .pqprofile archive and imports one back. The archive is a
    /// ZIP holding manifest.json (a ProfileArchiveManifest) and the documents it lists, each with
    /// its schema version, SHA-256 and byte length. An import checks every document before anything
    /// is replaced, writes the documents to a staging folder, records target, staging and backup in
    /// an import journal, and then swaps the staging folder in while the old profile folder is kept
    /// as the backup. A journal left by an interrupted import is resolved before the next export or
    /// import: a missing profile folder is restored from its backup and a leftover staging folder is
    /// removed.
    /// </summary>
    internal sealed class ProfileArchiveService
    {
        private const string ManifestEntryName = "manifest.json";
        private const string ImageDocumentName = "avatar.png";
        private const string MigrationMarkerName = "profile-storage-migration.json";

        /// <summary>
        /// The documents that make up a profile, with the newest schema version each repository
        /// reads. The photo is not versioned and carries schema version 0.
        /// </summary>
        private static readonly ProfileDocumentKind[] DocumentKinds =
        {
            new ProfileDocumentKind("records.json", SongRecordsDocument.CurrentSchemaVersion),
            new ProfileDocumentKind("courses.json", new CourseRecordsDocument().SchemaVersion),
            new ProfileDocumentKind("favorites.json", FavoriteChartsDocument.CurrentSchemaVersion),
            new ProfileDocumentKind("profile.json", PlayerProgressionDocument.CurrentSchemaVersion),
            new ProfileDocumentKind(ImageDocumentName, 0),
        };

        public ProfileArchiveResult Export(string profileId, string destination)
        {
            if (string.IsNullOrWhiteSpace(destination))
                return ProfileArchiveResult.Failed("PROFILE EXPORT CANCELLED");

            string archivePath = destination;
            string temporaryPath = string.Empty;
            try
            {
                archivePath = Path.GetFullPath(destination);
                string profileRoot = PersistencePaths.ProfileRoot(profileId);
                RecoverInterruptedImport(profileRoot);

                ProfileArchiveManifest manifest = new ProfileArchiveManifest
                {
                    exportId = Guid.NewGuid().ToString("N"),
                    createdAtUtc = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                    appVersion = typeof(ProfileArchiveService).Assembly.GetName().Version?.ToString() ?? string.Empty,
                };
                manifest.profile.id = Path.GetFileName(profileRoot);
                List<KeyValuePair<string, byte[]>> contents = new List<KeyValuePair<string, byte[]>>();
                foreach (ProfileDocumentKind kind in DocumentKinds)
                {
                    string path = Path.Combine(profileRoot, kind.FileName);
                    if (!File.Exists(path)) continue;
                    byte[] bytes = File.ReadAllBytes(path);
                    int schemaVersion = 0;
                    if (kind.FileName != ImageDocumentName)
                    {
                        DocumentProbe probe = ReadProbe(bytes);
                        if (probe == null)
                            return ProfileArchiveResult.Failed("PROFILE DOCUMENT UNREADABLE  //  " + kind.FileName, archivePath);
                        schemaVersion = probe.SchemaVersion;
                        // The display name comes from the progression document, which holds the
                        // player's identity.
                        if (kind.FileName == "profile.json" && !string.IsNullOrWhiteSpace(probe.DisplayName))
                            manifest.profile.displayName = probe.DisplayName;
                    }
                    manifest.documents.Add(new ProfileArchiveDocumentEntry
                    {
                        path = kind.FileName,
                        schemaVersion = schemaVersion,
                        sha256 = Sha256Hex(bytes),
                        bytes = bytes.LongLength,
                    });
                    contents.Add(new KeyValuePair<string, byte[]>(kind.FileName, bytes));
                }
                if (contents.Count == 0)
                    return ProfileArchiveResult.Failed("NO PROFILE DATA TO EXPORT", archivePath);

                string directory = Path.GetDirectoryName(archivePath);
                if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
                // The archive is written beside the destination and moved into place only when it
                // is complete, so a failed export never leaves a partial archive under that name.
                temporaryPath = archivePath + ".tmp";
                using (FileStream stream = new FileStream(temporaryPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    using (ZipArchive archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true))
                    {
                        WriteEntry(archive, ManifestEntryName, new UTF8Encoding(false).GetBytes(JsonUtility.ToJson(manifest, true)));
                        foreach (KeyValuePair<string, byte[]> content in contents)
                            WriteEntry(archive, content.Key, content.Value);
                    }
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporaryPath, archivePath, overwrite: true);
                return ProfileArchiveResult.Succeeded(
                    $"PROFILE EXPORTED  //  {contents.Count} DOCUMENTS  //  {Path.GetFileName(archivePath)}",
                    archivePath);
            }
            catch (Exception exception)
            {
                TryDeleteFile(temporaryPath);
                return ProfileArchiveResult.Failed("PROFILE EXPORT FAILED  //  " + exception.Message, archivePath);
            }
        }

        public ProfileArchiveResult Import(string source, string profileId)
        {
            if (string.IsNullOrWhiteSpace(source))
                return ProfileArchiveResult.Failed("PROFILE IMPORT CANCELLED");

            string archivePath = source;
            string profileRoot = string.Empty;
            string stagingPath = string.Empty;
            bool journalWritten = false;
            try
            {
                archivePath = Path.GetFullPath(source);
                if (!File.Exists(archivePath))
                    return ProfileArchiveResult.Failed("PROFILE ARCHIVE NOT FOUND", archivePath);
                profileRoot = PersistencePaths.ProfileRoot(profileId);
                RecoverInterruptedImport(profileRoot);

                // The staging and backup folders carry a '.', which no profile id may hold, so they
                // can never be taken for a profile folder.
                stagingPath = profileRoot + ".import-staging";
                string backupPath = profileRoot + ".backup-" +
                    DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
                if (Directory.Exists(stagingPath)) Directory.Delete(stagingPath, true);

                int documentCount;
                using (ZipArchive archive = ZipFile.OpenRead(archivePath))
                {
                    ZipArchiveEntry manifestEntry = archive.GetEntry(ManifestEntryName);
                    if (manifestEntry == null)
                        return ProfileArchiveResult.Failed("NOT A PROJECTQUINT PROFILE ARCHIVE", archivePath);
                    ProfileArchiveManifest manifest = JsonUtility.FromJson<ProfileArchiveManifest>(
                        Encoding.UTF8.GetString(ReadEntry(manifestEntry)));
                    if (manifest == null || !string.Equals(manifest.format, ProfileArchiveManifest.FormatName, StringComparison.Ordinal))
                        return ProfileArchiveResult.Failed("NOT A PROJECTQUINT PROFILE ARCHIVE", archivePath);
                    if (manifest.formatVersion < 1 || manifest.formatVersion > ProfileArchiveManifest.CurrentFormatVersion)
                        return ProfileArchiveResult.Failed("UNSUPPORTED PROFILE ARCHIVE VERSION " + manifest.formatVersion, archivePath);
                    if (manifest.documents == null || manifest.documents.Count == 0)
                        return ProfileArchiveResult.Failed("PROFILE ARCHIVE HAS NO DOCUMENTS", archivePath);

                    // Every document is read and checked before the staging folder is written, so a
                    // bad archive touches nothing on disk.
                    Dictionary<string, byte[]> verified = new Dictionary<string, byte[]>(StringComparer.Ordinal);
                    foreach (ProfileArchiveDocumentEntry document in manifest.documents)
                    {
                        string error = Verify(archive, document, verified, out byte[] bytes);
                        if (!string.IsNullOrEmpty(error))
                            return ProfileArchiveResult.Failed(error, archivePath);
                        verified.Add(document.path, bytes);
                    }

                    Directory.CreateDirectory(stagingPath);
                    foreach (KeyValuePair<string, byte[]> document in verified)
                        WriteFlushed(Path.Combine(stagingPath, document.Key), document.Value);
                    documentCount = verified.Count;
                }
                // The storage migration marker belongs to this installation, not to the archive; it
                // is carried over so legacy files are not copied into the imported profile again.
                string marker = Path.Combine(profileRoot, MigrationMarkerName);
                if (File.Exists(marker)) File.Copy(marker, Path.Combine(stagingPath, MigrationMarkerName));

                AtomicJsonFile<ProfileImportJournal> journal = JournalFile(profileRoot);
                journal.Save(new ProfileImportJournal
                {
                    ProfileId = Path.GetFileName(profileRoot),
                    TargetPath = profileRoot,
                    StagingPath = stagingPath,
                    BackupPath = backupPath,
                });
                journalWritten = true;
                bool hadProfile = Directory.Exists(profileRoot);
                if (hadProfile) Directory.Move(profileRoot, backupPath);
                Directory.Move(stagingPath, profileRoot);
                DeleteJournal(journal);
                return ProfileArchiveResult.Succeeded(
                    $"PROFILE IMPORTED  //  {documentCount} DOCUMENTS",
                    archivePath,
                    hadProfile ? backupPath : string.Empty);
            }
            catch (Exception exception)
            {
                // With a journal the recovery puts the previous profile back; before it, only the
                // staging folder can exist.
                try
                {
                    if (journalWritten) RecoverInterruptedImport(profileRoot);
                    else if (!string.IsNullOrEmpty(stagingPath) && Directory.Exists(stagingPath))
                        Directory.Delete(stagingPath, true);
                }
                catch (Exception)
                {
                    // The journal stays on disk and the next export or import resolves it.
                }
                return ProfileArchiveResult.Failed("PROFILE IMPORT FAILED  //  " + exception.Message, archivePath);
            }
        }

        /// <summary>
        /// Returns an error status, or empty when the document is a known profile file listed once,
        /// present in the archive with the listed length and SHA-256, and of a schema version its
        /// repository reads.
        /// </summary>
        private static string Verify(
            ZipArchive archive,
            ProfileArchiveDocumentEntry document,
            IReadOnlyDictionary<string, byte[]> verified,
            out byte[] bytes)
        {
            bytes = null;
            string name = document?.path ?? string.Empty;
            ProfileDocumentKind kind = Array.Find(DocumentKinds, item => string.Equals(item.FileName, name, StringComparison.Ordinal));
            if (kind == null)
                return "UNKNOWN DOCUMENT IN PROFILE ARCHIVE  //  " + name;
            if (verified.ContainsKey(name))
                return "DUPLICATE DOCUMENT IN PROFILE ARCHIVE  //  " + name;
            ZipArchiveEntry entry = archive.GetEntry(name);
            if (entry == null)
                return "PROFILE ARCHIVE IS MISSING  //  " + name;
            if (entry.Length != document.bytes)
                return "PROFILE DOCUMENT SIZE MISMATCH  //  " + name;
            bytes = ReadEntry(entry);
            if (bytes.LongLength != document.bytes ||
                !string.Equals(Sha256Hex(bytes), (document.sha256 ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase))
                return "PROFILE DOCUMENT CHECKSUM MISMATCH  //  " + name;
            if (kind.FileName == ImageDocumentName)
                return document.schemaVersion == 0 ? string.Empty : "UNSUPPORTED DOCUMENT VERSION  //  " + name;
            DocumentProbe probe = ReadProbe(bytes);
            if (probe == null || probe.SchemaVersion != document.schemaVersion ||
                document.schemaVersion < 1 || document.schemaVersion > kind.CurrentSchemaVersion)
                return "UNSUPPORTED DOCUMENT VERSION  //  " + name;
            return string.Empty;
        }

        /// <summary>
        /// Resolves a journal left by an interrupted import: when the profile folder is gone but the
        /// backup exists, the backup is moved back; a leftover staging folder is deleted; then the
        /// journal is removed.
        /// </summary>
        private static void RecoverInterruptedImport(string profileRoot)
        {
            AtomicJsonFile<ProfileImportJournal> journal = JournalFile(profileRoot);
            if (!journal.TryLoad(out ProfileImportJournal entry, out PersistentReadSource _)) return;
            if (!Directory.Exists(entry.TargetPath) && !string.IsNullOrWhiteSpace(entry.BackupPath) &&
                Directory.Exists(entry.BackupPath))
                Directory.Move(entry.BackupPath, entry.TargetPath);
            if (!string.IsNullOrWhiteSpace(entry.StagingPath) && Directory.Exists(entry.StagingPath))
                Directory.Delete(entry.StagingPath, true);
            DeleteJournal(journal);
        }

        private static AtomicJsonFile<ProfileImportJournal> JournalFile(string profileRoot)
        {
            return new AtomicJsonFile<ProfileImportJournal>(
                profileRoot + ".import-journal.json",
                document => document != null &&
                            document.SchemaVersion == ProfileImportJournal.CurrentSchemaVersion &&
                            string.Equals(
                                Path.GetFullPath(document.TargetPath ?? string.Empty),
                                Path.GetFullPath(profileRoot),
                                StringComparison.Ordinal),
                message => Debug.LogWarning(message));
        }

        private static void DeleteJournal(AtomicJsonFile<ProfileImportJournal> journal)
        {
            TryDeleteFile(journal.Path);
            TryDeleteFile(journal.BackupPath);
        }

        private static DocumentProbe ReadProbe(byte[] bytes)
        {
            try
            {
                return JsonUtility.FromJson<DocumentProbe>(Encoding.UTF8.GetString(bytes));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void WriteEntry(ZipArchive archive, string name, byte[] bytes)
        {
            ZipArchiveEntry entry = archive.CreateEntry(name, CompressionLevel.Optimal);
            using (Stream output = entry.Open())
            {
                output.Write(bytes, 0, bytes.Length);
            }
        }

        private static byte[] ReadEntry(ZipArchiveEntry entry)
        {
            using (Stream input = entry.Open())
            using (MemoryStream buffer = new MemoryStream())
            {
                input.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        private static void WriteFlushed(string path, byte[] bytes)
        {
            using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }
        }

        private static string Sha256Hex(byte[] bytes)
        {
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path)) File.Delete(path);
            }
            catch (IOException)
            {
            }
        }

        private sealed class ProfileDocumentKind
        {
            public ProfileDocumentKind(string fileName, int currentSchemaVersion)
            {
                FileName = fileName;
                CurrentSchemaVersion = currentSchemaVersion;
            }

            public string FileName { get; }
            public int CurrentSchemaVersion { get; }
        }

        /// <summary>
        /// The fields every profile document shares: its schema version, and in the progression
        /// document the player's display name.
        /// </summary>
        [Serializable]
        private sealed class DocumentProbe
        {
            public int SchemaVersion;
            public string DisplayName;
        }
    }
}

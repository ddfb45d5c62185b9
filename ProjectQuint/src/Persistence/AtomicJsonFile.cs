/*
 * Loading tries the main file and then its backup through TryRead, which parses with JsonUtility
 * and applies the validator, so both sources pass the same check. Saving writes and flushes the
 * temporary file, then swaps it in, so a crash mid-write leaves the previous file untouched. The
 * only shared state is the full path fixed at construction, from which the backup and temporary
 * names are derived.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace ProjectQuint.Persistence
{
    /// <summary>
    /// One JSON document on disk, written atomically: the new text goes to Path + ".tmp" and then
    /// replaces the file, whose previous content is kept as Path + ".bak". Loading falls back to
    /// that backup when the main file is missing, unreadable or fails the validator.
    /// </summary>
    internal sealed class AtomicJsonFile<T> where T : class
    {
        private readonly Func<T, bool> _isValid;
        private readonly Action<string> _logWarning;

        public AtomicJsonFile(string path, Func<T, bool> isValid, Action<string> logWarning)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("A JSON file path is required.", nameof(path));
            }

            // Resolving once keeps Path, BackupPath and the .tmp name on one absolute location
            // even if the working directory changes later.
            Path = System.IO.Path.GetFullPath(path);
            // With no validator, any non-null parse counts as valid.
            _isValid = isValid ?? (document => document != null);
            _logWarning = logWarning;
        }

        public string Path { get; }
        public string BackupPath => Path + ".bak";

        /// <summary>
        /// Returns false, with source Missing, when neither the file nor its backup holds a valid
        /// document.
        /// </summary>
        public bool TryLoad(out T document, out PersistentReadSource source)
        {
            if (TryRead(Path, out document))
            {
                source = PersistentReadSource.Primary;
                return true;
            }

            if (TryRead(BackupPath, out document))
            {
                // The main file is not rewritten here; the next Save replaces it.
                _logWarning?.Invoke($"[ProjectQuint Persistence] '{Path}' was unreadable; loaded its backup.");
                source = PersistentReadSource.Backup;
                return true;
            }

            document = null;
            source = PersistentReadSource.Missing;
            return false;
        }

        public void Save(T document)
        {
            if (document == null)
            {
                throw new ArgumentNullException(nameof(document));
            }

            string directory = System.IO.Path.GetDirectoryName(Path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporary = Path + ".tmp";
            // UTF-8 without a byte order mark, pretty-printed.
            byte[] bytes = new UTF8Encoding(false).GetBytes(JsonUtility.ToJson(document, true));
            // FileMode.Create truncates a .tmp left behind by an earlier interrupted save.
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }

            // File.Replace needs an existing target, so the first save moves instead and no .bak
            // exists until the second save.
            if (File.Exists(Path))
            {
                File.Replace(temporary, Path, BackupPath);
            }
            else
            {
                File.Move(temporary, Path);
            }
        }

        private bool TryRead(string path, out T document)
        {
            document = null;
            if (!File.Exists(path))
            {
                return false;
            }

            try
            {
                // Read and parse errors land in the catch below, so a corrupt main file still lets
                // TryLoad fall back to the backup.
                var candidate = JsonUtility.FromJson<T>(File.ReadAllText(path));
                if (_isValid(candidate))
                {
                    document = candidate;
                    return true;
                }

                _logWarning?.Invoke($"[ProjectQuint Persistence] '{path}' does not hold a supported document.");
            }
            catch (Exception error)
            {
                _logWarning?.Invoke($"[ProjectQuint Persistence] Could not read '{path}': {error.Message}");
            }

            return false;
        }
    }
}

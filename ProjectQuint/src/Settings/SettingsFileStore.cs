using System;
using System.IO;
using System.Text;
using ProjectQuint.Persistence;

namespace ProjectQuint.Settings
{
    /// <summary>
    /// The settings.json file. Writes go to a temporary file that then replaces the old one; an
    /// unusable file is moved aside (quarantined) rather than overwritten.
    /// </summary>
    internal sealed class SettingsFileStore
    {
        private readonly string _path;

        public SettingsFileStore(string path = null)
        {
            _path = Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? PersistencePaths.Settings : path);
        }

        public bool Exists => File.Exists(_path);

        public string ReadAllText() => File.ReadAllText(_path);

        public void WriteAtomically(string text)
        {
            string directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporary = _path + ".tmp";
            byte[] bytes = new UTF8Encoding(false).GetBytes(text ?? string.Empty);
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, _path, overwrite: true);
        }

        public void Delete()
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }

        /// <summary>
        /// Moves the file to "settings.json.corrupt-&lt;UTC time&gt;" beside it, so it is kept for
        /// inspection and the next load starts from the legacy store.
        /// </summary>
        public void Quarantine()
        {
            if (!File.Exists(_path))
            {
                return;
            }

            string target = string.Format("{0}.corrupt-{1:yyyyMMdd-HHmmssfff}", _path, DateTime.UtcNow);
            File.Move(_path, target, overwrite: true);
        }
    }
}

/*
 * Import progress travels as one read-only snapshot value: Report builds a new snapshot and swaps
 * it in, and Snapshot hands back a copy of the current one, so a reader's counts and entry name
 * all come from a single report.
 */
namespace ProjectQuint.Library
{
    /// <summary>
    /// Progress of a ZIP import, written by the extraction thread and read each frame by the
    /// loading screen; a snapshot is always taken whole under the lock.
    /// </summary>
    internal sealed class BmsPackImportProgress
    {
        private readonly object _gate = new object();
        /// <summary>
        /// Starts at zero progress with an empty entry name, so a read before the first Report
        /// never sees a null CurrentEntry.
        /// </summary>
        private BmsPackImportProgressSnapshot _snapshot = new BmsPackImportProgressSnapshot(0, 0, 0L, 0L, string.Empty);

        public void Report(int completedFiles, int totalFiles, long completedBytes, long totalBytes, string currentEntry)
        {
            lock (_gate)
            {
                _snapshot = new BmsPackImportProgressSnapshot(completedFiles, totalFiles, completedBytes, totalBytes, currentEntry);
            }
        }

        public BmsPackImportProgressSnapshot Snapshot()
        {
            lock (_gate)
            {
                return _snapshot;
            }
        }
    }

    internal readonly struct BmsPackImportProgressSnapshot
    {
        public BmsPackImportProgressSnapshot(int completedFiles, int totalFiles, long completedBytes, long totalBytes, string currentEntry)
        {
            CompletedFiles = completedFiles;
            TotalFiles = totalFiles;
            CompletedBytes = completedBytes;
            TotalBytes = totalBytes;
            // A null entry name becomes empty, so readers can show it without a null check.
            CurrentEntry = currentEntry ?? string.Empty;
        }

        public int CompletedFiles { get; }
        public int TotalFiles { get; }
        public long CompletedBytes { get; }
        public long TotalBytes { get; }
        public string CurrentEntry { get; }
    }
}

namespace ProjectQuint.Library
{
    /// <summary>
    /// What an import of a ZIP beside its archive would take: where it goes, how many files and
    /// bytes it extracts, and the free space on the receiving drive.
    /// </summary>
    internal sealed class BmsPackImportInspection
    {
        public BmsPackImportInspection(string sourcePath, string destinationPath, int fileCount, long extractedBytes, long availableBytes)
        {
            SourcePath = sourcePath ?? string.Empty;
            DestinationPath = destinationPath ?? string.Empty;
            ExtractedBytes = extractedBytes;
            AvailableBytes = availableBytes;
        }

        public string SourcePath { get; }
        public string DestinationPath { get; }
        public long ExtractedBytes { get; }
        public long AvailableBytes { get; }
        public bool HasEnoughSpace => AvailableBytes >= ExtractedBytes;
    }
}

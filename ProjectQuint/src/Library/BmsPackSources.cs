/*
 * Imports BMS chart packs from ZIP archives and opens macOS dialogs for choosing packs and profile
 * files. Pack definitions and the registry document are serializable records. The import service
 * first inspects an archive for its file count, uncompressed size and free disk space, then
 * extracts it either beside the ZIP or under an imported-packs root. Extraction picks an
 * entry-name encoding by trial-decoding names as UTF-8, CP932 and CP949. It writes into a uniquely
 * named temporary folder, checks that charts were found, and only then moves that folder into
 * place. The pickers write AppleScript to a temp file, run it through osascript and return its
 * trimmed output; an empty string signals cancel or failure, and LastError holds any failure text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace ProjectQuint.Library
{
    /// <summary>
    /// One registered pack, kept as public fields; every string and the list start non-null, so a
    /// freshly built instance holds no nulls.
    /// </summary>
    [Serializable]
    public sealed class BmsPackDefinition
    {
        public string Id = string.Empty;
        public string DisplayName = string.Empty;
        public BmsPackSourceKind SourceKind;
        public string ContentRoot = string.Empty;
        public string SourcePath = string.Empty;
        public string DifficultyTableUrl = string.Empty;
        public string DifficultyTableId = string.Empty;
        public List<string> SelectedLevelFilters = new List<string>();
        public int LibrarySortMode;
        public bool LibraryFavoritesOnly;
        public string LastSelectedChartMd5 = string.Empty;
        /// <summary>
        /// Values 4 through 7 force that key mode; anything else, including the default 0, means
        /// automatic detection, as KeyModeLabel shows.
        /// </summary>
        public int ForcedKeyCount;
        public long AddedUtcTicks;
        /// <summary>
        /// Hits the file system on every read; false when ContentRoot is blank or the folder no
        /// longer exists.
        /// </summary>
        public bool IsAvailable => !string.IsNullOrWhiteSpace(ContentRoot)
            && Directory.Exists(ContentRoot);
        /// <summary>
        /// For example, 5 gives "5K", while 0, 3 or 8 all give "AUTO".
        /// </summary>
        public string KeyModeLabel => ForcedKeyCount < 4 || ForcedKeyCount > 7
            ? "AUTO"
            : ForcedKeyCount + "K";
    }

    [Serializable]
    internal sealed class BmsPackRegistryDocument
    {
        /// <summary>
        /// New documents are stamped with this value through the field initializer below.
        /// </summary>
        public const int CurrentSchemaVersion = 3;
        public int SchemaVersion = CurrentSchemaVersion;
        public string ActivePackId = string.Empty;
        public List<BmsPackDefinition> Packs = new List<BmsPackDefinition>();
    }

    internal static class BmsPackImportService
    {
        /// <summary>
        /// Written only by beside-archive extraction; the marker together with at least one chart
        /// is what lets a later import reuse the folder instead of extracting again.
        /// </summary>
        internal const string CompletionMarkerFileName = ".projectquint-import-complete";
        /// <summary>
        /// Built once, in the static initializer, which registers code-page encodings before CP932
        /// and CP949 are requested.
        /// </summary>
        private static readonly Encoding[] EntryNameEncodingCandidates = CreateEntryNameEncodingCandidates();

        /// <summary>
        /// Reads only the archive's central directory, without extracting anything, to gather the
        /// numbers shown in the confirmation dialog.
        /// </summary>
        public static BmsPackImportInspection InspectAdjacentZip(string zipPath)
        {
            ValidateZipPath(zipPath);
            string fullPath = Path.GetFullPath(zipPath);
            string destination = BuildAdjacentExtractionPath(fullPath);
            using FileStream stream = File.Open(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read);
            Encoding encoding = DetectEntryNameEncoding(stream);
            // Encoding detection leaves the stream at whatever position its last trial read
            // reached, so it is rewound before the real archive is opened on it.
            stream.Position = 0L;
            using ZipArchive archive = new ZipArchive(
                stream,
                ZipArchiveMode.Read,
                leaveOpen: false,
                entryNameEncoding: encoding);
            CountArchive(archive, out int fileCount, out long uncompressedBytes);
            // The fallback only guards against null; BuildAdjacentExtractionPath has already
            // rejected a blank parent.
            string root = Path.GetDirectoryName(destination) ?? fullPath;
            string qualifiedRoot = Path.GetPathRoot(root) ?? root;
            // Free space is measured on the volume that holds the destination's parent, using that
            // path's root (for example "/" or "C:\").
            long availableBytes = new DriveInfo(qualifiedRoot).AvailableFreeSpace;
            return new BmsPackImportInspection(
                fullPath,
                destination,
                fileCount,
                uncompressedBytes,
                availableBytes);
        }

        /// <summary>
        /// Extracts /music/Pack.zip into /music/Pack. A finished earlier import there is returned
        /// without opening the ZIP, so repeated imports are idempotent.
        /// </summary>
        public static string ExtractZipBesideArchive(
            string zipPath,
            BmsPackImportProgress? progress,
            CancellationToken cancellationToken)
        {
            ValidateZipPath(zipPath);
            string fullPath = Path.GetFullPath(zipPath);
            string destination = BuildAdjacentExtractionPath(fullPath);
            if (IsCompletedManagedExtraction(destination))
                return destination;
            // A folder that exists but lacks the marker or charts is refused rather than replaced,
            // so a folder this code did not finish is never deleted or merged into.
            if (Directory.Exists(destination))
            {
                throw new IOException(
                    "The extraction folder already exists and is not a completed ProjectQuint import: "
                    + destination);
            }
            return ExtractZipToDestination(
                fullPath,
                destination,
                progress,
                cancellationToken,
                writeCompletionMarker: true);
        }

        /// <summary>
        /// Extracts into a folder named by BmsPackRegistry.BuildStableId of the full ZIP path. No
        /// completion marker is written, so the presence of a chart alone decides whether an
        /// existing folder is reused.
        /// </summary>
        public static string ExtractZip(
            string zipPath,
            string importedPackRoot,
            BmsPackImportProgress? progress,
            CancellationToken cancellationToken)
        {
            ValidateZipPath(zipPath);
            string fullZipPath = Path.GetFullPath(zipPath);
            string destination = Path.Combine(
                Path.GetFullPath(importedPackRoot),
                BmsPackRegistry.BuildStableId(fullZipPath));
            if (BmsLibraryLocator.ContainsChart(destination))
                return destination;
            // A folder without charts is removed because ExtractZipToDestination refuses to move
            // onto an existing destination.
            if (Directory.Exists(destination))
                Directory.Delete(destination, recursive: true);

            Directory.CreateDirectory(importedPackRoot);
            return ExtractZipToDestination(
                fullZipPath,
                destination,
                progress,
                cancellationToken,
                false);
        }

        /// <summary>
        /// Needs only a .zip extension, not an existing file. The trimmed name without its
        /// extension becomes a sibling folder, so "/a/Pack .zip" maps to "/a/Pack".
        /// </summary>
        public static string BuildAdjacentExtractionPath(string zipPath)
        {
            if (string.IsNullOrWhiteSpace(zipPath)
                || !string.Equals(
                    Path.GetExtension(zipPath),
                    ".zip",
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("A .zip source path is required.");
            }
            string fullPath = Path.GetFullPath(zipPath);
            string parent = Path.GetDirectoryName(fullPath);
            string name = Path.GetFileNameWithoutExtension(fullPath).Trim();
            if (string.IsNullOrWhiteSpace(parent) || string.IsNullOrWhiteSpace(name))
                throw new InvalidDataException("The ZIP path cannot produce an extraction folder.");
            return Path.Combine(parent, name);
        }

        /// <summary>
        /// All four checks must pass; a folder holding the marker but no charts does not count as
        /// complete.
        /// </summary>
        public static bool IsCompletedManagedExtraction(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && Directory.Exists(path)
                && File.Exists(Path.Combine(path, CompletionMarkerFileName))
                && BmsLibraryLocator.ContainsChart(path);
        }

        /// <summary>
        /// Shared extraction core. Output goes to a temporary sibling folder that is renamed to the
        /// destination only after every entry is written and charts are confirmed, so a partial
        /// extraction never appears under the final name.
        /// </summary>
        private static string ExtractZipToDestination(
            string source,
            string destination,
            BmsPackImportProgress? progress,
            CancellationToken cancellationToken,
            bool writeCompletionMarker)
        {
            string parent = Path.GetDirectoryName(destination) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(parent))
                throw new InvalidDataException("The ZIP extraction destination has no parent folder.");
            Directory.CreateDirectory(parent);
            // For example, "Pack.importing-" followed by 32 hex digits, in the same parent, so the
            // final Directory.Move is a rename within one folder.
            string temporaryDestination = destination + ".importing-"
                + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(temporaryDestination);
            // The trailing separator stops a sibling such as "...importing-abcX" from passing the
            // prefix test for "...importing-abc".
            string destinationPrefix = Path.GetFullPath(temporaryDestination)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;

            try
            {
                using FileStream stream = File.Open(source,
                    FileMode.Open, FileAccess.Read, FileShare.Read);
                Encoding entryNameEncoding = DetectEntryNameEncoding(stream);
                stream.Position = 0L;
                using ZipArchive archive = new ZipArchive(
                    stream,
                    ZipArchiveMode.Read,
                    leaveOpen: false,
                    entryNameEncoding: entryNameEncoding);
                CountArchive(archive, out int totalFiles, out long totalBytes);
                int extractedFiles = 0;
                long extractedBytes = 0L;
                // A single 1 MiB buffer is reused for every entry.
                byte[] buffer = new byte[1024 * 1024];
                // An initial report with zero counts lets listeners show totals before the first
                // entry is read.
                progress?.Report(0, totalFiles, 0L, totalBytes, string.Empty);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // GetFullPath collapses ".." segments, so an entry like "../x.bms" resolves
                    // outside the temporary folder, and the whole import then aborts.
                    string target = Path.GetFullPath(Path.Combine(
                        temporaryDestination, entry.FullName));
                    if (!target.StartsWith(destinationPrefix, StringComparison.Ordinal))
                        throw new InvalidDataException("Unsafe ZIP entry path: " + entry.FullName);

                    // An empty Name marks a directory entry (its full name ends in a slash);
                    // CountArchive skips these too, so the file totals match.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    string entryParent = Path.GetDirectoryName(target);
                    if (!string.IsNullOrWhiteSpace(entryParent))
                        Directory.CreateDirectory(entryParent);
                    // CreateNew throws if two entries resolve to the same path, which fails the
                    // import instead of overwriting the earlier file.
                    using (Stream input = entry.Open())
                    using (FileStream output = new FileStream(
                        target,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None))
                    {
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            output.Write(buffer, 0, read);
                            extractedBytes += read;
                            // Per-chunk reports still carry the file count from before the current
                            // entry; the count advances only after the entry is closed.
                            progress?.Report(extractedFiles, totalFiles, extractedBytes, totalBytes, entry.FullName);
                        }
                    }
                    extractedFiles++;
                    progress?.Report(extractedFiles, totalFiles, extractedBytes, totalBytes, entry.FullName);
                }

                cancellationToken.ThrowIfCancellationRequested();
                // The chart check runs on the extracted tree, so an archive without charts still
                // costs a full extraction before it is rejected.
                if (!BmsLibraryLocator.ContainsChart(temporaryDestination))
                    throw new InvalidDataException("The selected ZIP does not contain BMS/BME/BML charts.");
                if (writeCompletionMarker)
                {
                    File.WriteAllText(
                        Path.Combine(temporaryDestination, CompletionMarkerFileName),
                        "source=" + source + Environment.NewLine +
                        "completedUtc=" + DateTime.UtcNow.ToString("O") +
                        Environment.NewLine);
                }
                // Checked again just before the move, because the destination may have appeared
                // while extraction was running.
                if (Directory.Exists(destination))
                    throw new IOException("An incomplete imported pack already exists: " + destination);
                Directory.Move(temporaryDestination, destination);
                return destination;
            }
            catch
            {
                // Any failure, including cancellation, removes the temporary folder before the
                // exception is rethrown.
                if (Directory.Exists(temporaryDestination))
                    Directory.Delete(temporaryDestination, recursive: true);
                throw;
            }
        }

        private static void ValidateZipPath(string zipPath)
        {
            // Existence is checked before the extension, so a missing file reports
            // FileNotFoundException even when its name is not .zip.
            if (string.IsNullOrWhiteSpace(zipPath) || !File.Exists(zipPath))
                throw new FileNotFoundException("BMS pack ZIP not found.", zipPath);
            if (!string.Equals(Path.GetExtension(zipPath), ".zip", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Only .zip BMS pack archives can be imported.");
        }

        /// <summary>
        /// Totals count only file entries; a negative Length is clamped to zero, so the byte total
        /// never decreases.
        /// </summary>
        private static void CountArchive(ZipArchive archive, out int totalFiles, out long totalBytes)
        {
            totalFiles = 0;
            totalBytes = 0L;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                if (string.IsNullOrEmpty(entry.Name))
                    continue;
                totalFiles++;
                totalBytes += Math.Max(0L, entry.Length);
            }
        }

        /// <summary>
        /// Opens the archive once per candidate with leaveOpen, so the caller's stream survives,
        /// and sums a penalty over every entry name. The lowest total wins; because the comparison
        /// is strict, a tie keeps the earlier candidate, so UTF-8 wins over CP932 and CP949 on
        /// equal scores. A candidate whose strict decoder throws is skipped. For example, UTF-8
        /// scoring 1000 against CP932 scoring 0 selects CP932.
        /// </summary>
        private static Encoding DetectEntryNameEncoding(Stream stream)
        {
            Exception? lastFailure = null;
            Encoding? best = null;
            long bestPenalty = long.MaxValue;

            foreach (Encoding encoding in EntryNameEncodingCandidates)
            {
                stream.Position = 0L;
                try
                {
                    using ZipArchive archive = new ZipArchive(
                        stream,
                        ZipArchiveMode.Read,
                        leaveOpen: true,
                        entryNameEncoding: encoding);
                    long penalty = 0L;
                    foreach (ZipArchiveEntry entry in archive.Entries)
                        penalty += SuspiciousUnicodePenalty(entry.FullName);

                    if (penalty < bestPenalty)
                    {
                        best = encoding;
                        bestPenalty = penalty;
                    }
                }
                catch (DecoderFallbackException ex)
                {
                    lastFailure = ex;
                }
                catch (EncoderFallbackException ex)
                {
                    lastFailure = ex;
                }
            }

            if (best != null)
                return best;
            // Reached only when every candidate threw; the last decoding exception is kept as the
            // inner exception.
            throw new InvalidDataException(
                "ZIP filenames are not valid UTF-8, Japanese Windows (CP932), or Korean Windows (CP949). "
                + "Repack the archive with UTF-8 filenames before importing.",
                lastFailure);
        }

        /// <summary>
        /// Scores how garbled a decoded name looks: U+FFFD and lone surrogate halves cost 10000,
        /// '?' and Private Use Area characters cost 1000, and control characters cost 100. For
        /// example, "a?b.bms" scores 1000.
        /// </summary>
        private static int SuspiciousUnicodePenalty(string value)
        {
            int penalty = 0;
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '\ufffd')
                    penalty += 10000;
                else if (ch == '?')
                    penalty += 1000;
                else if (ch >= 0xE000 && ch <= 0xF8FF)
                    penalty += 1000;
                else if (char.IsSurrogate(ch))
                    penalty += 10000;
                else if (char.IsControl(ch))
                    penalty += 100;
            }
            return penalty;
        }

        /// <summary>
        /// The UTF-8 instance writes no BOM and throws on invalid bytes. The code pages use an
        /// exception decoder fallback, so all three candidates fail loudly instead of substituting
        /// characters.
        /// </summary>
        private static Encoding[] CreateEntryNameEncodingCandidates()
        {
            RegisterCodePagesEncodingProvider();
            return new[]
            {
                new UTF8Encoding(false, true),
                Encoding.GetEncoding(
                    932,
                    EncoderFallback.ReplacementFallback,
                    DecoderFallback.ExceptionFallback),
                Encoding.GetEncoding(
                    949,
                    EncoderFallback.ReplacementFallback,
                    DecoderFallback.ExceptionFallback)
            };
        }

        private static void RegisterCodePagesEncodingProvider()
        {
            try
            {
                // Loaded by name through reflection, so there is no compile-time dependency on the
                // code-pages assembly; if it is absent, the call simply yields null.
                Type? providerType = Type.GetType(
                    "System.Text.CodePagesEncodingProvider, System.Text.Encoding.CodePages",
                    throwOnError: false);
                if (providerType?.GetProperty("Instance")?.GetValue(null)
                    is EncodingProvider provider)
                {
                    Encoding.RegisterProvider(provider);
                }
            }
            catch
            {
                // Some runtimes already include code-page encodings natively; explicit registration is only
                // needed by runtimes stripped down to Unicode-only encodings.
            }
        }
    }

    /// <summary>
    /// Wraps AppleScript dialogs run through osascript; each method returns the dialog's text
    /// result, or an empty string on cancel or error.
    /// </summary>
    internal static class NativeBmsPackPicker
    {
        /// <summary>
        /// Reset at the start of each script run, so it is empty after a success or a user cancel.
        /// </summary>
        public static string LastError { get; private set; } = string.Empty;

        public static string ChooseFolder()
        {
            return RunAppleScript(
                "POSIX path of (choose folder with prompt \"Select a BMS pack folder\")");
        }

        public static string ChooseZip()
        {
            return RunAppleScript(
                "POSIX path of (choose file with prompt \"Select a BMS pack ZIP\")");
        }

        /// <summary>
        /// Pressing Cancel makes osascript exit with -128, RunAppleScript then returns an empty
        /// string, and the method returns false.
        /// </summary>
        public static bool ConfirmZipImport(BmsPackImportInspection inspection)
        {
            string message =
                "Archive: " + Path.GetFileName(inspection.SourcePath) +
                "\nExtracted size: " + FormatGigabytes(inspection.ExtractedBytes) +
                "\nAvailable space: " + FormatGigabytes(inspection.AvailableBytes) +
                "\nDestination: " + inspection.DestinationPath +
                "\n\nThe original ZIP will be kept. Delete it manually after verifying the pack.";
            string answer = RunAppleScript(
                "button returned of (display dialog \"" + EscapeAppleScript(message)
                + "\" with title \"Import BMS Pack\" buttons {\"Cancel\", \"Import\"} "
                + "default button \"Import\" cancel button \"Cancel\")");
            return string.Equals(answer, "Import", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns the text the user typed, or an empty string on cancel or failure.
        /// </summary>
        public static string ChoosePackDisplayName(string currentName)
        {
            return RunAppleScript(
                "text returned of (display dialog \"Rename BMS pack\" default answer \""
                + EscapeAppleScript(currentName)
                + "\" buttons {\"Cancel\", \"Rename\"} default button \"Rename\" cancel button \"Cancel\")");
        }

        /// <summary>
        /// The script is written to a temp file, so the command-line argument only has to quote the
        /// file path, not the script text.
        /// </summary>
        internal static string RunAppleScript(string script)
        {
            LastError = string.Empty;
            string scriptPath = Path.Combine(
                Path.GetTempPath(),
                "ProjectQuint-picker-" + Guid.NewGuid().ToString("N") + ".applescript");
            try
            {
                File.WriteAllText(scriptPath, script);
                using Process? process = Process.Start(new ProcessStartInfo
                {
                    FileName = "/usr/bin/osascript",
                    Arguments = "\"" + scriptPath.Replace("\"", "\\\"") + "\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8,
                    StandardErrorEncoding = Encoding.UTF8,
                    CreateNoWindow = true
                });
                if (process == null)
                {
                    LastError = "Could not start the macOS file picker process.";
                    return string.Empty;
                }
                // Both pipes are drained at the same time, before waiting for exit, so a full
                // stdout or stderr buffer cannot stall the child process.
                Task<string> stdout = process.StandardOutput.ReadToEndAsync();
                Task<string> stderr = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                Task.WaitAll(stdout, stderr);
                if (process.ExitCode == 0)
                    return stdout.Result.Trim();
                string error = stderr.Result?.Trim() ?? string.Empty;
                // osascript reports a user cancel as -128. Keep that silent, but surface real failures.
                if (error.IndexOf("-128", StringComparison.Ordinal) < 0
                    && error.IndexOf("cancel", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // Any stderr text containing "cancel" is also treated as a silent cancel; only
                    // other failures set LastError.
                    LastError = string.IsNullOrWhiteSpace(error)
                        ? "macOS file picker exited with code " + process.ExitCode + "."
                        : error;
                }
                return string.Empty;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                return string.Empty;
            }
            finally
            {
                // The temp script is deleted on every path, including exceptions.
                if (File.Exists(scriptPath))
                    File.Delete(scriptPath);
            }
        }

        /// <summary>
        /// Backslashes are doubled first, so the backslashes added for quotes are not doubled
        /// again; "a\nb" becomes a" &amp; return &amp; "b, joining the parts with AppleScript's
        /// return constant.
        /// </summary>
        private static string EscapeAppleScript(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", string.Empty)
                .Replace("\n", "\" & return & \"");
        }

        /// <summary>
        /// Uses decimal gigabytes: 1500000000 bytes gives "1.5 GB". ToString follows the current
        /// culture, so the decimal separator may be a comma.
        /// </summary>
        private static string FormatGigabytes(long bytes)
        {
            return (Math.Max(0L, bytes) / 1000000000.0).ToString("0.0")
                + " GB";
        }
    }

    /// <summary>
    /// Profile archive dialogs share RunAppleScript, and with it NativeBmsPackPicker.LastError.
    /// </summary>
    internal static class NativeProfileArchivePicker
    {
        public static string ChooseExportPath(string defaultName)
        {
            return NativeBmsPackPicker.RunAppleScript(
                "POSIX path of (choose file name with prompt \"Export ProjectQuint profile\" default name \""
                + EscapeAppleScript(defaultName) + "\")");
        }

        public static string ChooseImportPath()
        {
            return NativeBmsPackPicker.RunAppleScript(
                "POSIX path of (choose file with prompt \"Select a ProjectQuint profile archive\")");
        }

        /// <summary>
        /// Escapes only backslashes, first, and then double quotes, which is enough to embed a
        /// default file name inside an AppleScript string literal.
        /// </summary>
        private static string EscapeAppleScript(string value)
        {
            return (value ?? string.Empty)
                .Replace("\\", "\\\\")
                .Replace("\"", "\\\"");
        }
    }

    internal static class NativeProfileImagePicker
    {
        public static string ChooseImagePath()
        {
            // The "of type" clause limits selection to files matching the PNG and JPEG uniform
            // type identifiers.
            return NativeBmsPackPicker.RunAppleScript(
                "POSIX path of (choose file with prompt \"Select a ProjectQuint profile photo\" "
                + "of type {\"public.png\", \"public.jpeg\"})");
        }
    }
}

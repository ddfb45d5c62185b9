/*
 * Turns a BGA video path into a job whose task yields a result. A missing source fails at once, an
 * existing cache file is ready at once, and a missing ffmpeg reports the converter as unavailable.
 * Otherwise ffmpeg runs on a thread-pool task and writes a WebM into the cache. CachedPathFor
 * derives the cache file from the source's identity. RunConverter writes to a uniquely named
 * partial file and moves it onto that path only after a zero exit code. BgaVideoTranscodeJob
 * exposes immediate and running outcomes through the same Task; its token reaches RunConverter,
 * where cancellation kills the process tree and deletes the partial file.
 */
#nullable enable

using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ProjectQuint.Persistence;

namespace ProjectQuint.Video
{
    /// <summary>Outcome of one BGA video conversion.</summary>
    internal sealed class BgaVideoTranscodeResult
    {
        /// <summary>
        /// Status carries the message for failed, cancelled and unavailable outcomes; Ready results
        /// leave it empty.
        /// </summary>
        public BgaVideoTranscodeState State { get; set; }

        public string Status { get; set; } = string.Empty;

        /// <summary>The converted file; empty unless the conversion is ready.</summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>
        /// Requires both the Ready state and a path; Ready() always sets both.
        /// </summary>
        public bool IsReady => State == BgaVideoTranscodeState.Ready && !string.IsNullOrEmpty(Path);
    }

    /// <summary>
    /// A running conversion. Cancel (or Dispose before it ends) stops the converter; the task
    /// then ends with a Cancelled result instead of a cancelled task.
    /// </summary>
    internal sealed class BgaVideoTranscodeJob : IDisposable
    {
        /// <summary>
        /// Owned by the job. Dispose frees it only after the task has finished.
        /// </summary>
        private readonly CancellationTokenSource _cancellation = new();

        /// <summary>
        /// The token is read before Task.Run, and the work runs on the thread pool, so starting and
        /// waiting for ffmpeg never blocks the caller.
        /// </summary>
        internal BgaVideoTranscodeJob(Func<CancellationToken, Task<BgaVideoTranscodeResult>> run)
        {
            CancellationToken token = _cancellation.Token;
            Task = System.Threading.Tasks.Task.Run(() => run(token));
        }

        /// <summary>
        /// A result known up front: the task is already complete, so Cancel does nothing.
        /// </summary>
        internal BgaVideoTranscodeJob(BgaVideoTranscodeResult finished)
        {
            Task = System.Threading.Tasks.Task.FromResult(finished);
        }

        public Task<BgaVideoTranscodeResult> Task { get; }

        /// <summary>
        /// After completion this does nothing. Before it, the request ends WaitForExitAsync inside
        /// RunConverter.
        /// </summary>
        public void Cancel()
        {
            if (!Task.IsCompleted)
                _cancellation.Cancel();
        }

        public void Dispose()
        {
            Cancel();
            // The token stays valid until the conversion has seen it.
            Task.ContinueWith(_ => _cancellation.Dispose(), TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Converts BGA videos the platform cannot play into VP8 WebM (playable by Unity's VideoPlayer
    /// everywhere) with the ffmpeg program. Finished files are kept under
    /// PersistencePaths.BgaVideoCache, keyed by the source's full path, size and modification
    /// time, so an unchanged video is converted only once; a changed source gets a new entry.
    /// </summary>
    internal static class BgaVideoTranscodeCache
    {
        private const string OutputExtension = ".webm";

        /// <summary>
        /// The checks run in order: source, cache, converter. A cached video is therefore returned
        /// as ready even when ffmpeg is not installed.
        /// </summary>
        public static BgaVideoTranscodeJob Begin(string sourcePath)
        {
            // A null path reports an empty file name after the prefix.
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                return new BgaVideoTranscodeJob(Failed("BGA FILE MISSING // " + System.IO.Path.GetFileName(sourcePath ?? string.Empty)));

            string cachedPath = CachedPathFor(sourcePath);
            if (File.Exists(cachedPath))
                return new BgaVideoTranscodeJob(Ready(cachedPath));

            string? converter = FindConverter();
            if (converter == null)
            {
                return new BgaVideoTranscodeJob(new BgaVideoTranscodeResult
                {
                    State = BgaVideoTranscodeState.ConverterUnavailable,
                    Status = "BGA CONVERTER UNAVAILABLE // ffmpeg not found"
                });
            }

            // The lambda captures the converter, source and cache paths; RunConverter receives the
            // job's token.
            return new BgaVideoTranscodeJob(token => RunConverter(converter, sourcePath, cachedPath, token));
        }

        /// <summary>
        /// The identity is full path, byte length and UTC write ticks joined by "|". It is hashed
        /// with SHA-256, and the first 16 of the 32 bytes give 32 lowercase hex characters before
        /// .webm. Any edit that changes size or write time gives a new key, and the old file stays
        /// in the folder.
        /// </summary>
        internal static string CachedPathFor(string sourcePath)
        {
            var source = new FileInfo(sourcePath);
            string identity = source.FullName + "|" + source.Length + "|" + source.LastWriteTimeUtc.Ticks;
            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(identity));
            string key = Convert.ToHexString(hash, 0, 16).ToLowerInvariant();
            return System.IO.Path.Combine(PersistencePaths.BgaVideoCache, key + OutputExtension);
        }

        private static async Task<BgaVideoTranscodeResult> RunConverter(
            string converter,
            string sourcePath,
            string cachedPath,
            CancellationToken token)
        {
            // Does nothing when the folder already exists, so it is safe on every run.
            Directory.CreateDirectory(PersistencePaths.BgaVideoCache);
            // Written under a unique name and moved into place only when complete, so a cut-off
            // or concurrent conversion never leaves a half file that looks finished.
            string partialPath = cachedPath + "." + Guid.NewGuid().ToString("N") + ".partial" + OutputExtension;
            // Both streams are redirected so ffmpeg's messages can be read. The arguments go
            // through ArgumentList, so paths with spaces need no quoting.
            var start = new ProcessStartInfo(converter)
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            // -nostdin keeps ffmpeg from reading input, -an drops audio and -y allows overwriting.
            // The video is encoded as VP8 (libvpx) at 4 Mbit/s with the realtime deadline and
            // cpu-used 8, both of which favour speed, in yuv420p.
            foreach (string argument in new[]
                     {
                         "-nostdin", "-hide_banner", "-loglevel", "error", "-y",
                         "-i", sourcePath,
                         "-an", "-c:v", "libvpx", "-b:v", "4M", "-deadline", "realtime", "-cpu-used", "8",
                         "-pix_fmt", "yuv420p", "-f", "webm", partialPath
                     })
                start.ArgumentList.Add(argument);

            // IO, access and Win32 errors, such as a converter that cannot be executed, become
            // Failed results after the partial file is removed; other exceptions fault the task.
            try
            {
                using var process = Process.Start(start);
                if (process == null)
                    return Failed("ffmpeg did not start");
                // Both pipes are drained concurrently before the wait, so a full pipe buffer
                // cannot stall ffmpeg.
                Task<string> errorText = process.StandardError.ReadToEndAsync();
                Task<string> outputText = process.StandardOutput.ReadToEndAsync();
                try
                {
                    await process.WaitForExitAsync(token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // An already exited process makes Kill throw InvalidOperationException, which
                    // is ignored. WaitForExit lets the process end before the partial file is
                    // deleted.
                    try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                    process.WaitForExit();
                    DeleteQuietly(partialPath);
                    return new BgaVideoTranscodeResult
                    {
                        State = BgaVideoTranscodeState.Cancelled,
                        Status = "BGA CONVERSION CANCELLED"
                    };
                }
                // Only stderr is used for the failure reason; stdout is awaited just so the read
                // finishes.
                string error = (await errorText.ConfigureAwait(false)).Trim();
                await outputText.ConfigureAwait(false);
                // A nonzero exit code and a missing output file both count as failure. The reason
                // is the last stderr line, or the exit code when stderr is empty.
                if (process.ExitCode != 0 || !File.Exists(partialPath))
                {
                    DeleteQuietly(partialPath);
                    string reason = error.Length > 0 ? LastLine(error) : "ffmpeg exited with code " + process.ExitCode;
                    return Failed(reason);
                }
                // overwrite: true replaces a file that a concurrent conversion moved into place
                // first.
                File.Move(partialPath, cachedPath, overwrite: true);
                return Ready(cachedPath);
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException ||
                                              exception is System.ComponentModel.Win32Exception)
            {
                DeleteQuietly(partialPath);
                return Failed(exception.Message);
            }
        }

        /// <summary>
        /// Looks for ffmpeg on PATH, then in the usual Homebrew folders, because an app started
        /// from the macOS Finder does not inherit the shell's PATH.
        /// </summary>
        private static string? FindConverter()
        {
            // PATH entries are tried in order and the first existing file wins; the fixed folders
            // are checked only after PATH finds nothing.
            string name = OperatingSystem.IsWindows() ? "ffmpeg.exe" : "ffmpeg";
            string pathVariable = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
            foreach (string folder in pathVariable.Split(System.IO.Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string candidate = System.IO.Path.Combine(folder, name);
                if (File.Exists(candidate))
                    return candidate;
            }
            foreach (string folder in new[] { "/opt/homebrew/bin", "/usr/local/bin" })
            {
                string candidate = System.IO.Path.Combine(folder, name);
                if (File.Exists(candidate))
                    return candidate;
            }
            return null;
        }

        private static BgaVideoTranscodeResult Ready(string path) => new()
        {
            State = BgaVideoTranscodeState.Ready,
            Path = path
        };

        /// <summary>
        /// Every failure status starts with the same prefix, followed by the reason.
        /// </summary>
        private static BgaVideoTranscodeResult Failed(string reason) => new()
        {
            State = BgaVideoTranscodeState.Failed,
            Status = "BGA CONVERSION FAILED // " + reason
        };

        private static string LastLine(string text)
        {
            // TrimEntries also strips \r, so Windows line endings leave no trailing character. For
            // example, "a\r\nb\r\n" gives "b"; the whole text is returned only when no line
            // remains.
            string[] lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            return lines.Length == 0 ? text : lines[lines.Length - 1];
        }

        /// <summary>
        /// IO and access errors are ignored. A partial file that stays behind has a unique name and
        /// never matches a cache path.
        /// </summary>
        private static void DeleteQuietly(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

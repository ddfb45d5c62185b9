using System;
using System.IO;
using Xunit;

// Tests change process-wide state (HOME, the stand-in engine's statics): run them one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectQuint.Tests
{
    /// <summary>A temporary HOME (and working folder for test files), restored and deleted on Dispose.</summary>
    public sealed class TempHome : IDisposable
    {
        private readonly string _previousHome;

        public TempHome()
        {
            Root = Path.Combine(Path.GetTempPath(), "pq-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            _previousHome = Environment.GetEnvironmentVariable("HOME");
            Environment.SetEnvironmentVariable("HOME", Root);
        }

        public string Root { get; }

        public string PreviousHome => _previousHome;

        public string PathOf(params string[] parts)
        {
            return Path.Combine(Root, Path.Combine(parts));
        }

        public string WriteText(string relativePath, string text)
        {
            var path = PathOf(relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("HOME", _previousHome);
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}

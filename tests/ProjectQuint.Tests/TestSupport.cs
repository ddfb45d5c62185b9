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

    /// <summary>Files in the formats the game reads, written by the tests themselves.</summary>
    public static class TestFiles
    {
        /// <summary>A 16-bit mono PCM WAV holding a sine tone.</summary>
        public static void WriteToneWav(string path, double seconds, int sampleRate = 44100, double frequency = 440.0)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            int frames = (int)(seconds * sampleRate);
            using var writer = new BinaryWriter(File.Create(path));
            writer.Write("RIFF"u8.ToArray());
            writer.Write(36 + frames * 2);
            writer.Write("WAVEfmt "u8.ToArray());
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(sampleRate);
            writer.Write(sampleRate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write("data"u8.ToArray());
            writer.Write(frames * 2);
            for (int frame = 0; frame < frames; frame++)
                writer.Write((short)(Math.Sin(2.0 * Math.PI * frequency * frame / sampleRate) * 12000.0));
        }
    }
}

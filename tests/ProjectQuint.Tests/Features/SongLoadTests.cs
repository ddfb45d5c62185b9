/*
 * Tests for loading a scanned library entry into a prepared song: success, audio-only mode,
 * stage-image fallback, reported failures and cancellation. Each test writes a chart into a
 * temporary home through FeatureSongs, scans it into one entry, and loads it with a Unity
 * GameObject owner and the FMOD audio factory. The checks are made on SongLoadResult, which the
 * test disposes through using.
 */
using System;
using System.IO;
using System.Linq;
using ProjectQuint.Audio;
using ProjectQuint.Features.Loading;
using ProjectQuint.Settings;
using UnityEngine;
using Xunit;

namespace ProjectQuint.Tests.Features
{
    public class SongLoadTests : IDisposable
    {
        private readonly TempHome _home = new TempHome();
        private readonly FmodCoreSongAudioBackendFactory _audio = new FmodCoreSongAudioBackendFactory(480, true);
        private readonly GameObject _owner = new GameObject("Song Load Test");

        /// <summary>
        /// xUnit builds a new instance for each test and calls Dispose after it. This resets
        /// StandInPlayerLoop's static state, then releases the audio factory and finally the
        /// temporary home.
        /// </summary>
        public void Dispose()
        {
            StandInPlayerLoop.Reset();
            _audio.Dispose();
            _home.Dispose();
        }

        [Fact]
        public void LibraryEntryLoadsIntoAPreparedSong()
        {
            FeatureSongs.WriteSong(_home, "short", FeatureSongs.Short);
            var entry = FeatureSongs.Scan(_home).Single();

            using SongLoadResult result = FeatureSongs.Load(_owner, _audio, FeatureSongs.Request(entry));

            // The failure message carries the error title and detail, so a broken load shows its
            // reason.
            Assert.True(result.IsSuccess, result.ErrorTitle + " " + result.ErrorDetail);
            Assert.Same(entry, result.Entry);
            Assert.Equal("Feature Song", result.Chart.Metadata.Title);
            // The loaded chart's SourceHash equals the MD5 that the scan stored on the entry.
            Assert.Equal(entry.Metadata.Md5, result.Chart.Metadata.SourceHash);
            // Start times are sorted before comparing, so only the set of times is checked: 2.0,
            // 2.5, 3.0 and 3.5.
            Assert.Equal(new[] { 2.0, 2.5, 3.0, 3.5 }, result.Chart.Notes.Select(note => note.StartTime).OrderBy(time => time));
            // NotesById holds one entry per chart note.
            Assert.Equal(result.Chart.Notes.Count, result.NotesById.Count);
            // The key sound is decoded into the audio backend, the BGA holds its bitmap and the
            // stage image has the PNG's size.
            Assert.Equal(1, result.PreparedSong.Audio.LoadedClipCount);
            Assert.Equal(0, result.PreparedSong.Audio.MissingClipCount);
            Assert.Equal(1, result.PreparedSong.Bga.BaseEventCount);
            Assert.Equal(1, result.PreparedSong.Bga.StaticImageCount);
            Assert.Equal((3, 2), (result.StageTexture.width, result.StageTexture.height));

            // TakePreparedSong hands the song to the test, which disposes it itself. TryCommit
            // succeeds once and returns false on the second call, and after Dispose the song
            // reports disposed with no audio.
            PreparedSong song = result.TakePreparedSong();
            Assert.True(song.TryCommit());
            Assert.False(song.TryCommit());
            song.Dispose();
            Assert.True(song.IsDisposed);
            Assert.Null(song.Audio);
        }

        [Fact]
        public void AudioOnlyModeSkipsTheBgaAndTheStageImage()
        {
            FeatureSongs.WriteSong(_home, "short", FeatureSongs.Short);
            var entry = FeatureSongs.Scan(_home).Single();

            using SongLoadResult result = FeatureSongs.Load(_owner, _audio, FeatureSongs.Request(entry, BgaPlaybackMode.Black));

            Assert.True(result.IsSuccess);
            Assert.Equal(0, result.PreparedSong.Bga.BaseEventCount);
            Assert.Null(result.StageTexture);
        }

        [Theory]
        [InlineData("#STAGEFILE stage.png", 3, 2)]
        [InlineData("#BACKBMP back.bmp", 4, 2)]
        [InlineData("#STAGEFILE broken.png", 0, 0)]
        public void TheStageImageFallsBackToTheBackImageAndAnUnreadableOneIsLeftOut(string header, int width, int height)
        {
            // Swaps the stage header for the theory's header. The three cases are the PNG at 3x2,
            // the back image at 4x2, and a broken PNG.
            string chartPath = FeatureSongs.WriteSong(_home, "short", FeatureSongs.Short.Replace("#STAGEFILE stage.png", header));
            // broken.png holds plain text and is written in every case, but only the third header
            // names it.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(chartPath), "broken.png"), "not an image");
            var entry = FeatureSongs.Scan(_home).Single();

            using SongLoadResult result = FeatureSongs.Load(_owner, _audio, FeatureSongs.Request(entry, BgaPlaybackMode.Static));

            Assert.True(result.IsSuccess);
            // A width of 0 marks the case where the stage texture must be null while the load
            // still succeeds.
            if (width == 0) Assert.Null(result.StageTexture);
            else Assert.Equal((width, height), (result.StageTexture.width, result.StageTexture.height));
        }

        /// <summary>
        /// Each row pairs a fault with the error title it must produce.
        /// </summary>
        public static TheoryData<string, string> Failures => new TheoryData<string, string>
        {
            { "chart removed after the scan", "CHART PARSE FAILED" },
            { "key sound missing", "AUDIO LOAD FAILED" },
        };

        [Theory]
        [MemberData(nameof(Failures))]
        public void FailedLoadReportsItsReason(string fault, string title)
        {
            string chartPath = FeatureSongs.WriteSong(_home, "short", FeatureSongs.Short);
            var entry = FeatureSongs.Scan(_home).Single();
            // Deleting the chart after the scan makes parsing fail. Deleting hit.wav leaves the
            // chart but no key sound to load.
            if (fault == "chart removed after the scan") File.Delete(chartPath);
            else File.Delete(Path.Combine(Path.GetDirectoryName(chartPath), "hit.wav"));

            using SongLoadResult result = FeatureSongs.Load(_owner, _audio, FeatureSongs.Request(entry));

            Assert.False(result.IsSuccess);
            Assert.False(result.IsCancelled);
            Assert.Equal(title, result.ErrorTitle);
            Assert.Contains(fault == "chart removed after the scan" ? "chart.bms" : "No playable FMOD keysounds", result.ErrorDetail);
            // A failed load carries no prepared song and does not count as cancelled.
            Assert.Null(result.PreparedSong);
        }

        [Fact]
        public void ALoadCancelledByANewerGenerationEndsCancelled()
        {
            FeatureSongs.WriteSong(_home, "short", FeatureSongs.Short);
            var entry = FeatureSongs.Scan(_home).Single();
            // The request captures generation 1, then the current generation moves to 2 before
            // loading. The lambda reads the captured variable, so ShouldCancel compares 1 with 2
            // and the load ends cancelled.
            int generation = 1;
            int loadGeneration = generation;
            var request = FeatureSongs.Request(entry);
            request.CancellationRequested = () => SongLoadCoordinator.ShouldCancel(loadGeneration, generation, isLoadingMode: true);
            generation++;

            using SongLoadResult result = FeatureSongs.Load(_owner, _audio, request);

            Assert.True(result.IsCancelled);
            Assert.Null(result.PreparedSong);
        }
    }
}

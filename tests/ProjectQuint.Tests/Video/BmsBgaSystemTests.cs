/*
 * Exercises BmsBgaSystem, which loads the images and videos a BMS chart names and reports which
 * texture is current as song time advances. Each test writes its media into a temporary HOME and
 * compiles a small chart. It then runs the system's loading coroutine to the end through Load, and
 * only after that starts playback with BeginPlayback and Update. Video tests call ffmpeg from PATH
 * to create clips, and hide it by emptying PATH, to check conversion, the conversion cache and the
 * failure status text. A last test checks the chroma key used on overlay images.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ProjectQuint.Core.Bms;
using ProjectQuint.Core.Charts;
using ProjectQuint.Persistence;
using ProjectQuint.Video;
using UnityEngine;
using Xunit;

namespace ProjectQuint.Tests.Video
{
    public sealed class BmsBgaSystemTests : IDisposable
    {
        // At #BPM 120 a measure lasts 2 s: measure 001 starts at 2.0 s, its second half at 3.0 s and
        // its second quarter at 2.5 s.
        private const string ImageChart =
            "#PLAYER 1\n#TITLE BGA\n#BPM 120\n" +
            "#BMP01 base1.bmp\n#BMP02 base2.bmp\n#BMP03 layer.bmp\n#BMP04 poor.bmp\n" +
            "#00111:01\n#00104:0102\n#00107:00030000\n#00106:04\n";

        private readonly TempHome _home = new TempHome();
        private readonly GameObject _owner = new GameObject("BGA test");
        private readonly BmsBgaSystem _bga;

        public BmsBgaSystemTests()
        {
            // Built once per test, since xUnit creates a new class instance for each test.
            _bga = new BmsBgaSystem(_owner);
        }

        public void Dispose()
        {
            // Teardown order: BGA first, then the player loop, then the temporary HOME holding the
            // written media.
            _bga.Dispose();
            StandInPlayerLoop.Reset();
            _home.Dispose();
        }

        [Fact]
        public void BaseAndLayerImagesSwitchAtTheirSongTimes()
        {
            foreach (string name in new[] { "base1", "base2", "layer", "poor" })
                WriteBitmap(name + ".bmp");
            Load(ImageChart);

            // All four #BMP images load, including poor.bmp, which only the poor channel uses.
            Assert.Equal(4, _bga.StaticImageCount);
            _bga.BeginPlayback();
            _bga.Update(1.99d);
            // Just before 2.0 s no base event has fired yet.
            Assert.Null(_bga.CurrentBaseTexture);
            _bga.Update(2.0d);
            // Texture names carry the file name, with overlay added for layer and poor textures.
            Assert.Equal("BMS BGA base1.bmp", _bga.CurrentBaseTexture?.name);
            Assert.Null(_bga.CurrentLayerTexture);
            _bga.Update(2.5d);
            Assert.Equal("BMS BGA layer.bmp overlay", _bga.CurrentLayerTexture?.name);
            // The base switch at 3.0 s leaves the layer image from 2.5 s in place.
            _bga.Update(3.0d);
            Assert.Equal("BMS BGA base2.bmp", _bga.CurrentBaseTexture?.name);
            Assert.Equal("BMS BGA layer.bmp overlay", _bga.CurrentLayerTexture?.name);
            // A poor image shows only after a miss is reported.
            Assert.Null(_bga.CurrentPoorTexture);
        }

        [Fact]
        public void PoorImageShowsForItsWindowAfterAMiss()
        {
            foreach (string name in new[] { "base1", "base2", "layer", "poor" })
                WriteBitmap(name + ".bmp");
            Load(ImageChart);
            _bga.BeginPlayback();

            // Before the first poor event there is nothing to show.
            _bga.TriggerPoor(1.0d);
            // The miss at 1.0 s comes before the poor event at 2.0 s, so there is still nothing to
            // show.
            _bga.Update(1.5d);
            Assert.Null(_bga.CurrentPoorTexture);

            // Passing the 2.0 s poor event alone shows nothing.
            _bga.Update(2.2d);
            Assert.Null(_bga.CurrentPoorTexture);
            // After the miss at 2.2 s the poor image is shown, and it is hidden again once
            // PoorDisplaySeconds have passed from the miss.
            _bga.TriggerPoor(2.2d);
            _bga.Update(2.3d);
            Assert.Equal("BMS BGA poor.bmp overlay", _bga.CurrentPoorTexture?.name);
            _bga.Update(2.2d + BmsBgaSystem.PoorDisplaySeconds);
            Assert.Null(_bga.CurrentPoorTexture);
        }

        [Fact]
        public void UnsupportedVideoIsConvertedOnceAndThenTakenFromTheCache()
        {
            // ffmpeg must be on PATH for this test; the MPEG-1 clip it makes is 16x16 pixels and
            // 0.4 s long.
            MakeVideo("clip.mpg", "mpeg1video");
            string chart = "#PLAYER 1\n#BPM 120\n#BMP01 clip.mpg\n#00111:01\n#00104:01\n";
            Load(chart);
            Assert.Equal(1, _bga.VideoCount);
            // Converting leaves exactly one file in the cache folder.
            string cached = Assert.Single(Directory.GetFiles(PersistencePaths.BgaVideoCache));
            DateTime convertedAt = File.GetLastWriteTimeUtc(cached);
            // The converted clip was prepared during loading, so it shows at its event at once.
            _bga.BeginPlayback();
            _bga.Update(2.0d);
            Assert.IsType<RenderTexture>(_bga.CurrentBaseTexture);
            // A width of 16 shows that the converted clip keeps the source frame size.
            Assert.Equal(16, _bga.CurrentBaseTexture.width);

            // With no converter reachable the second load can only succeed from the cache.
            using (new ConverterHidden())
                Load(chart);
            Assert.Equal(1, _bga.VideoCount);
            Assert.Single(Directory.GetFiles(PersistencePaths.BgaVideoCache));
            // An unchanged write time shows the cached file was reused, not rewritten.
            Assert.Equal(convertedAt, File.GetLastWriteTimeUtc(cached));
        }

        [Theory]
        [InlineData(true, "BGA CONVERTER UNAVAILABLE // ffmpeg not found")]
        [InlineData(false, "BGA CONVERSION FAILED // ")]
        public void FailedConversionShowsItsReasonAtTheEvent(bool hideConverter, string expectedStatus)
        {
            // These eight bytes are not a video, so loading cannot produce one whether or not
            // ffmpeg is found.
            File.WriteAllBytes(_home.PathOf("clip.mpg"), new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            string chart = "#PLAYER 1\n#BPM 120\n#BMP01 clip.mpg\n#00111:01\n#00104:01\n";
            // A using statement with a null resource disposes nothing, so PATH is emptied only in
            // the first case.
            using (hideConverter ? new ConverterHidden() : null)
                Load(chart);

            Assert.Equal(0, _bga.VideoCount);
            _bga.BeginPlayback();
            _bga.Update(2.0d);
            Assert.Null(_bga.CurrentBaseTexture);
            // StartsWith allows any converter output after the fixed part of the status.
            Assert.StartsWith(expectedStatus, _bga.Status);
        }

        [Theory]
        [InlineData(0, 0, 0, 255, 0)]
        [InlineData(1, 0, 0, 255, 255)]
        [InlineData(0, 0, 9, 128, 128)]
        public void OnlyPureBlackBecomesTransparentOnOverlays(byte r, byte g, byte b, byte alpha, byte expectedAlpha)
        {
            // Black (0,0,0) becomes fully transparent, (1,0,0) stays opaque, and a non-black pixel
            // with alpha 128 keeps 128.
            Color32[] keyed = BmsBgaSystem.CreateChromaKeyPixels(new[] { new Color32(r, g, b, alpha) });

            Assert.Equal(expectedAlpha, keyed[0].a);
        }

        private void Load(string chartText)
        {
            string chartPath = _home.WriteText("song.bms", chartText);
            // The chart is parsed, compiled and converted before the BGA system sees it.
            BmsChart compiled = BmsTimelineCompiler.Compile(BmsParser.ParseFile(chartPath, 1, 0));
            PlayableChart chart = BmsPlayableChartConverter.Convert(compiled).Chart;
            bool done = false;
            // A new CoroutineHost runs the load, Run sets done when the load ends, and the loop
            // below pumps frames until then, failing after 60 s.
            _owner.AddComponent<CoroutineHost>().StartCoroutine(Run(_bga.Load(chart), () => done = true));
            var clock = Stopwatch.StartNew();
            while (!done)
            {
                Assert.True(clock.Elapsed < TimeSpan.FromSeconds(60), "BGA loading did not finish.");
                StandInPlayerLoop.RunFrame();
                // Sleeps 1 ms between frames instead of spinning.
                System.Threading.Thread.Sleep(1);
            }
        }

        private static IEnumerator Run(IEnumerator routine, Action completed)
        {
            // Yielding the inner routine runs it to its end before completed is called.
            yield return routine;
            completed();
        }

        // A 2x2 24-bit BMP (bottom-up rows padded to 4 bytes) with one black pixel.
        private void WriteBitmap(string name)
        {
            // Two pixels of three bytes make six bytes, padded to eight.
            const int rowSize = 8;
            // 54 header bytes plus two rows of pixel data.
            var data = new byte[54 + rowSize * 2];
            data[0] = (byte)'B';
            data[1] = (byte)'M';
            BitConverter.GetBytes(data.Length).CopyTo(data, 2);
            BitConverter.GetBytes(54).CopyTo(data, 10);
            BitConverter.GetBytes(40).CopyTo(data, 14);
            BitConverter.GetBytes(2).CopyTo(data, 18);
            BitConverter.GetBytes(2).CopyTo(data, 22);
            BitConverter.GetBytes((short)1).CopyTo(data, 26);
            BitConverter.GetBytes((short)24).CopyTo(data, 28);
            BitConverter.GetBytes(rowSize * 2).CopyTo(data, 34);
            // Pixel 0 at offset 54 stays zero, which is the black pixel; pixels 1 to 3 land at
            // offsets 57, 62 and 65 and get a non-black colour.
            for (int pixel = 1; pixel < 4; pixel++)
            {
                int offset = 54 + (pixel / 2) * rowSize + (pixel % 2) * 3;
                data[offset] = 40;
                data[offset + 1] = 80;
                data[offset + 2] = 200;
            }
            File.WriteAllBytes(_home.PathOf(name), data);
        }

        private void MakeVideo(string name, string codec)
        {
            // Arguments go through ArgumentList one by one, so no quoting is needed; lavfi's color
            // source makes a 16x16 red clip of 0.4 s at 25 fps.
            var start = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardError = true };
            foreach (string argument in new[]
                     {
                         "-nostdin", "-loglevel", "error", "-y", "-f", "lavfi", "-i", "color=c=red:s=16x16:r=25:d=0.4",
                         "-c:v", codec, _home.PathOf(name)
                     })
                start.ArgumentList.Add(argument);
            using Process process = Process.Start(start);
            // Standard error is read to the end before waiting, so a full pipe cannot block the
            // exit; on a nonzero exit it becomes the assert message.
            string errors = process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, errors);
        }

        /// <summary>
        /// An empty MonoBehaviour used only to start coroutines.
        /// </summary>
        private sealed class CoroutineHost : MonoBehaviour
        {
        }

        private sealed class ConverterHidden : IDisposable
        {
            /// <summary>
            /// Captures PATH at construction so Dispose can restore it.
            /// </summary>
            private readonly string _path = Environment.GetEnvironmentVariable("PATH");

            public ConverterHidden()
            {
                // With PATH empty, the lookup of ffmpeg fails.
                Environment.SetEnvironmentVariable("PATH", string.Empty);
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("PATH", _path);
            }
        }
    }
}

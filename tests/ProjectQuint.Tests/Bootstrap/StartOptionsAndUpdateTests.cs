/*
 * Tests the checks the game runs at start and two real player runs. The update manifest parser is
 * tested for its trust rules, its comparison with the running build and its skip rules. The
 * profiling command-line parser is tested for what it accepts and refuses. The last two tests
 * launch the stub player as a child process. RunPlayer starts it through dotnet run, with a
 * temporary HOME and a script on standard input, from the folder FindRepositoryRoot finds. The
 * tests then assert its exit code and what it printed. Manifest builds the one JSON shape that
 * every update test varies.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ProjectQuint.Bootstrap;
using ProjectQuint.Core.Release;
using ProjectQuint.Settings;
using Xunit;

namespace ProjectQuint.Tests.Bootstrap
{
    public class StartOptionsAndUpdateTests
    {
        /// <summary>
        /// Every field except build number, channel and download URL is fixed, so each test changes
        /// only what it checks. The digest is 64 uppercase A's, which the parse test expects back
        /// lowercased.
        /// </summary>
        private static string Manifest(int buildNumber, string channel = "alpha",
            string downloadUrl = "https://game-updates.example/downloads/ProjectQuint-0.1.1.dmg")
        {
            return "{\"schemaVersion\":1,\"available\":true,\"channel\":\"" + channel + "\"," +
                "\"version\":\"0.1.1-alpha.5\",\"buildNumber\":" + buildNumber + "," +
                "\"publishedAt\":\"2025-01-02T03:04:05Z\",\"downloadUrl\":\"" + downloadUrl + "\"," +
                "\"notesUrl\":\"/notes\",\"sha256\":\"" + new string('A', 64) + "\",\"sizeBytes\":2097152}";
        }

        [Fact]
        public void UpdateManifestIsParsedAndComparedWithTheRunningBuild()
        {
            // The manifest built with running + 1 is newer than this build. The one built with
            // running is equal to it.
            int running = ProjectQuintReleaseVersion.BuildNumber;

            Assert.True(ProjectQuintUpdateService.TryParseManifest(
                Manifest(running + 1), out ProjectQuintUpdateManifest newer, out string error), error);
            Assert.Equal("0.1.1-alpha.5", newer.version);
            // The digest is normalised to lowercase: 64 'A' characters in the manifest come back
            // as 64 'a' characters.
            Assert.Equal(new string('a', 64), newer.sha256);
            Assert.True(ProjectQuintUpdateService.IsUpdateAvailable(newer));
            // An automatic check does not offer a version the player skipped; a manual one does.
            Assert.False(ProjectQuintUpdateService.ShouldOffer(newer, " 0.1.1-ALPHA.5 ", false));
            // The automatic check above refuses " 0.1.1-ALPHA.5 ". That shows the skipped version
            // is matched after trimming and ignoring case. The true argument marks a manual check,
            // which offers the version anyway.
            Assert.True(ProjectQuintUpdateService.ShouldOffer(newer, "0.1.1-alpha.5", true));

            Assert.True(ProjectQuintUpdateService.TryParseManifest(
                Manifest(running), out ProjectQuintUpdateManifest same, out error), error);
            // An equal build number is not newer, so no update is available even though the
            // manifest parsed.
            Assert.False(ProjectQuintUpdateService.IsUpdateAvailable(same));
        }

        /// <summary>
        /// Each case breaks one rule, and the exact error text names it. The rules are a channel
        /// other than this build's, a different host, plain http, and a file that is not a .dmg.
        /// </summary>
        [Theory]
        [InlineData("beta", "https://game-updates.example/downloads/ProjectQuint.dmg", "UPDATE CHANNEL DOES NOT MATCH THIS BUILD")]
        [InlineData("alpha", "https://elsewhere.example/downloads/ProjectQuint.dmg", "UPDATE DOWNLOAD URL IS NOT TRUSTED")]
        [InlineData("alpha", "http://game-updates.example/downloads/ProjectQuint.dmg", "UPDATE DOWNLOAD URL IS NOT TRUSTED")]
        [InlineData("alpha", "https://game-updates.example/downloads/ProjectQuint.zip", "UPDATE DOWNLOAD URL IS NOT TRUSTED")]
        public void UntrustedManifestsAreRefused(string channel, string downloadUrl, string expected)
        {
            // Build number 9 plays no part here: the manifest is refused while parsing, before any
            // comparison with the running build.
            Assert.False(ProjectQuintUpdateService.TryParseManifest(
                Manifest(9, channel, downloadUrl), out _, out string error));
            Assert.Equal(expected, error);
        }

        [Fact]
        public void ProfilingArgumentsAreAccepted()
        {
            // The leading "player" and "-batchmode" entries are not profiling options and must not
            // stop the parse. "OFF" in capitals is accepted for vsync, and "static" maps to
            // BgaPlaybackMode.Static.
            Assert.True(StandaloneProfileOptions.TryParse(
                new[]
                {
                    "player", "-batchmode",
                    "-projectquint-profile-chart", "/songs/a.bms",
                    "-projectquint-profile-seconds", "12.5",
                    "-projectquint-profile-vsync", "OFF",
                    "-projectquint-profile-bga", "static",
                    "-projectquint-profile-window", "windowed"
                },
                out StandaloneProfileOptions options,
                out string error), error);

            Assert.True(options.Enabled);
            Assert.Equal("/songs/a.bms", options.ChartPath);
            // 12.5 lies inside the 6 to 600 second range given by the error message in the
            // exit-code test below.
            Assert.Equal(12.5, options.DurationSeconds);
            Assert.False(options.VSyncEnabled);
            Assert.Equal(BgaPlaybackMode.Static, options.BgaPlayback);
            Assert.Equal(WindowMode.Windowed, options.WindowMode);

            // Without a chart the run stays off and normal play starts.
            Assert.True(StandaloneProfileOptions.TryParse(new[] { "player" }, out options, out _));
            Assert.False(options.Enabled);
        }

        /// <summary>
        /// The cases are 5.9 (below 6), 601 (above 600), an unknown vsync word, a numeric bga value
        /// and a blank chart path. Each error must start with the option's own name, and a refused
        /// parse leaves profiling disabled.
        /// </summary>
        [Theory]
        [InlineData("-projectquint-profile-seconds", "5.9")]
        [InlineData("-projectquint-profile-seconds", "601")]
        [InlineData("-projectquint-profile-vsync", "maybe")]
        [InlineData("-projectquint-profile-bga", "7")]
        [InlineData("-projectquint-profile-chart", " ")]
        public void BadProfilingArgumentsAreRefused(string option, string value)
        {
            Assert.False(StandaloneProfileOptions.TryParse(
                new[] { "player", option, value }, out StandaloneProfileOptions options, out string error));
            Assert.StartsWith(option, error);
            Assert.False(options.Enabled);
        }

        [Fact]
        public async Task PlayerEndsWithExitCode64OnABadProfilingArgument()
        {
            using var home = new TempHome();
            // Two seconds is below the six-second minimum. The player refuses the arguments and
            // ends with code 64, and its stdin is given nothing.
            var (exitCode, output, errors) = await RunPlayer(home, string.Empty,
                "-projectquint-profile-seconds", "2");

            // Output and errors form the assertion message, so a failed run shows everything the
            // player printed.
            Assert.True(64 == exitCode, output + errors);
            Assert.Contains("-projectquint-profile-seconds must be between 6 and 600 seconds.", errors);
        }

        [Fact]
        public async Task PlayerStartsToTheHomeMenuAndQuits()
        {
            using var home = new TempHome();
            // The script waits, prints the visible screen and quits. The printed screen must
            // include the home menu's play button, and the exit code must be 0.
            var (exitCode, output, errors) = await RunPlayer(home, "wait 8\nscreen\nquit\n");

            Assert.True(0 == exitCode, output + errors);
            Assert.Contains("Button #play-button \"PLAY\"", output);
        }

        // Runs the player as the README starts it, with a fresh HOME and the given input.
        private static async Task<(int exitCode, string output, string errors)> RunPlayer(
            TempHome home, string input, params string[] gameArguments)
        {
            // All three streams are redirected, which needs UseShellExecute off. The test writes
            // the script in and reads both outputs back.
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = FindRepositoryRoot(),
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            // "--" separates dotnet's own arguments from the game's, so profiling options reach
            // the player rather than dotnet.
            foreach (string argument in new[] { "run", "--project", Path.Combine("stubs", "UnityPlayer"), "--" })
                start.ArgumentList.Add(argument);
            foreach (string argument in gameArguments)
                start.ArgumentList.Add(argument);
            // HOME points into the temporary folder, so whatever the player keeps under the user's
            // home lands there and is removed with it.
            start.Environment["HOME"] = home.Root;
            // The user's own NuGet folder, so the player's build restores nothing anew under the test HOME.
            start.Environment["NUGET_PACKAGES"] = Environment.GetEnvironmentVariable("NUGET_PACKAGES")
                ?? Path.Combine(home.PreviousHome ?? string.Empty, ".nuget", "packages");

            using Process player = Process.Start(start);
            // With its input at an end the player stops, so a run that goes wrong ends too.
            await player.StandardInput.WriteAsync(input);
            // Closing stdin after the script gives the player its end of input.
            player.StandardInput.Close();
            // Both streams are read before waiting for exit. If a full pipe buffer were left
            // unread, it could block the child while the test waited on it.
            Task<string> output = player.StandardOutput.ReadToEndAsync();
            Task<string> errors = player.StandardError.ReadToEndAsync();
            // WaitForExitAsync throws once three minutes pass, which fails the test instead of
            // hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            await player.WaitForExitAsync(timeout.Token);
            return (player.ExitCode, await output, await errors);
        }

        private static string FindRepositoryRoot()
        {
            // Walks up from the test binaries' folder to the first folder that holds
            // Directory.Build.props. Assert.NotNull fails the test if no such folder is found.
            var folder = new DirectoryInfo(AppContext.BaseDirectory);
            while (folder != null && !File.Exists(Path.Combine(folder.FullName, "Directory.Build.props")))
                folder = folder.Parent;
            Assert.NotNull(folder);
            return folder.FullName;
        }
    }
}

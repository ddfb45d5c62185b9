/*
 * Parses command-line arguments for an optional standalone profiling run: a chart path, a run
 * length in seconds, and optional overrides for vsync, BGA playback and window mode. TryParse
 * scans the arguments once and reads each recognised flag's value from the following argument.
 * Unrecognised arguments are skipped, a repeated flag keeps its last value, and a missing or bad
 * value stops parsing with a message. Profiling is enabled only when a non-blank chart path was
 * given; a null override leaves that setting to the caller.
 */
using System.Globalization;
using ProjectQuint.Settings;

namespace ProjectQuint.Bootstrap;

internal readonly struct StandaloneProfileOptions
{
    internal const string ChartArgument = "-projectquint-profile-chart";
    internal const string DurationArgument = "-projectquint-profile-seconds";
    internal const string VSyncArgument = "-projectquint-profile-vsync";
    internal const string BgaArgument = "-projectquint-profile-bga";
    internal const string WindowArgument = "-projectquint-profile-window";
    /// <summary>
    /// Used whenever the seconds flag is absent from a non-empty argument list.
    /// </summary>
    internal const double DefaultDurationSeconds = 48d;

    public StandaloneProfileOptions(
        string chartPath,
        double durationSeconds,
        bool? vSyncEnabled = null,
        BgaPlaybackMode? bgaPlayback = null,
        WindowMode? windowMode = null)
    {
        ChartPath = chartPath ?? string.Empty;
        DurationSeconds = durationSeconds;
        VSyncEnabled = vSyncEnabled;
        BgaPlayback = bgaPlayback;
        WindowMode = windowMode;
    }

    public string ChartPath { get; }
    public double DurationSeconds { get; }
    public bool? VSyncEnabled { get; }
    public BgaPlaybackMode? BgaPlayback { get; }
    public WindowMode? WindowMode { get; }
    /// <summary>
    /// A default struct has a null ChartPath, which IsNullOrWhiteSpace also treats as disabled.
    /// </summary>
    public bool Enabled => !string.IsNullOrWhiteSpace(ChartPath);

    public static bool TryParse(
        string[] arguments,
        out StandaloneProfileOptions options,
        out string error)
    {
        // With no arguments this default is returned as success; its DurationSeconds is 0, not
        // DefaultDurationSeconds.
        options = default(StandaloneProfileOptions);
        error = string.Empty;
        if (arguments == null || arguments.Length == 0)
        {
            return true;
        }

        string chartPath = string.Empty;
        double durationSeconds = DefaultDurationSeconds;
        bool? vSyncEnabled = null;
        BgaPlaybackMode? bgaPlayback = null;
        WindowMode? windowMode = null;
        for (int index = 0; index < arguments.Length; index++)
        {
            string argument = arguments[index];
            if (string.Equals(argument, ChartArgument,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                // The pre-increment takes the next token as the value even if it is another flag.
                // For example, "-projectquint-profile-chart -projectquint-profile-vsync" uses the
                // second flag as the chart path.
                if (++index >= arguments.Length ||
                    string.IsNullOrWhiteSpace(arguments[index]))
                {
                    error = "-projectquint-profile-chart requires a BMS chart path.";
                    return false;
                }

                chartPath = arguments[index];
                continue;
            }

            if (string.Equals(argument, VSyncArgument,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                if (++index >= arguments.Length ||
                    !TryParseToggle(
                        arguments[index],
                        out bool enabled))
                {
                    error = "-projectquint-profile-vsync must be 'on' or 'off'.";
                    return false;
                }

                vSyncEnabled = enabled;
                continue;
            }

            if (string.Equals(argument, BgaArgument,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                if (++index >= arguments.Length ||
                    !TryParseBga(arguments[index], out BgaPlaybackMode mode))
                {
                    error = "-projectquint-profile-bga must be 'full', 'static', or 'black'.";
                    return false;
                }

                bgaPlayback = mode;
                continue;
            }

            if (string.Equals(argument, WindowArgument,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                if (++index >= arguments.Length ||
                    !TryParseWindow(arguments[index], out WindowMode mode))
                {
                    error = "-projectquint-profile-window must be 'fullscreen' or 'windowed'.";
                    return false;
                }

                windowMode = mode;
                continue;
            }

            // Anything that is not the duration flag either is skipped here, leaving other
            // arguments for other consumers.
            if (!string.Equals(argument, DurationArgument,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // The value is parsed straight into durationSeconds and must lie in 6–600 inclusive.
            // NumberStyles.Float with the invariant culture accepts "48" and "1e2" (100), but
            // rejects "12,5" and "5.5" (out of range).
            if (++index >= arguments.Length ||
                !double.TryParse(
                    arguments[index],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out durationSeconds) ||
                durationSeconds < 6d ||
                durationSeconds > 600d)
            {
                error = "-projectquint-profile-seconds must be between 6 and 600 seconds.";
                return false;
            }
        }

        options = new StandaloneProfileOptions(
            chartPath,
            durationSeconds,
            vSyncEnabled,
            bgaPlayback,
            windowMode);
        return true;
    }

    /// <summary>
    /// Only "on" and "off" in any case are accepted; "true" or "1" fail.
    /// </summary>
    private static bool TryParseToggle(string value, out bool enabled)
    {
        if (string.Equals(value, "on", System.StringComparison.OrdinalIgnoreCase))
        {
            enabled = true;
            return true;
        }

        if (string.Equals(value, "off", System.StringComparison.OrdinalIgnoreCase))
        {
            enabled = false;
            return true;
        }

        enabled = false;
        return false;
    }

    private static bool TryParseBga(
        string value,
        out BgaPlaybackMode mode)
    {
        // Enum.TryParse also accepts numeric strings such as "99" that name no member, so
        // IsDefined rejects those, and the output is reset on failure.
        if (!System.Enum.TryParse(value, true, out mode) ||
            !System.Enum.IsDefined(typeof(BgaPlaybackMode), mode))
        {
            mode = default(BgaPlaybackMode);
            return false;
        }

        return true;
    }

    private static bool TryParseWindow(
        string value,
        out WindowMode mode)
    {
        // Uses the same rule as TryParseBga: the name must match a defined WindowMode member, in
        // any case.
        if (!System.Enum.TryParse(value, true, out mode) ||
            !System.Enum.IsDefined(typeof(WindowMode), mode))
        {
            mode = default(WindowMode);
            return false;
        }

        return true;
    }
}

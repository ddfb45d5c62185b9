/*
 * Fixed release identity strings, with numbers formatted in the invariant culture so they read the
 * same under any current culture. With the constants shown, DisplayVersion is "0.1.0-alpha.4" and
 * DisplayVersionWithBuild is "0.1.0-alpha.4 (build 4)".
 */
using System.Globalization;

namespace ProjectQuint.Core.Release;

/// <summary>
/// Release version identity of the program.
/// </summary>
public static class ProjectQuintReleaseVersion
{
    public const string ProductVersion = "0.1.0";

    public const string ReleaseChannel = "alpha";

    public const int ChannelRevision = 4;

    public const int BuildNumber = 4;

    public static string DisplayVersion => ProductVersion + "-" + ReleaseChannel + "." +
                                         ChannelRevision.ToString(CultureInfo.InvariantCulture);

    public static string BuildNumberText => BuildNumber.ToString(CultureInfo.InvariantCulture);

    public static string DisplayVersionWithBuild =>
        DisplayVersion + " (build " + BuildNumberText + ")";
}

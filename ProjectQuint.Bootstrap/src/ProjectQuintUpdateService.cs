/*
 * Fetches the update manifest, validates it, and decides whether and when to offer an update.
 * Check downloads the manifest, passes the body through TryParseManifest and reports a single
 * result to its callback on each path. Callers then use ShouldOffer to filter by availability and
 * a skipped version, and ShouldCheckAutomatically to keep automatic checks at least
 * AutomaticCheckInterval apart. Validation accepts only the "alpha" channel and schema 1, and for
 * available updates it requires links on ExpectedHost over HTTPS.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;

namespace ProjectQuint.Bootstrap;

/// <summary>
/// Field names are lower-case because JsonUtility maps public fields to JSON keys by exact name.
/// </summary>
[Serializable]
public sealed class ProjectQuintUpdateManifest
{
    public int schemaVersion;
    public bool available;
    public string channel = string.Empty;
    public string version = string.Empty;
    public int buildNumber;
    public string publishedAt = string.Empty;
    public string downloadUrl = string.Empty;
    public string notesUrl = string.Empty;
    public string sha256 = string.Empty;
    public long sizeBytes;
}

/// <summary>
/// On failure Manifest is null and Error holds a message; on success Error is empty.
/// </summary>
public readonly struct ProjectQuintUpdateCheckResult
{
    public ProjectQuintUpdateCheckResult(
        bool succeeded,
        ProjectQuintUpdateManifest manifest,
        string error)
    {
        Succeeded = succeeded;
        Manifest = manifest;
        Error = error ?? string.Empty;
    }

    public bool Succeeded { get; }
    public ProjectQuintUpdateManifest Manifest { get; }
    public string Error { get; }
}

public static class ProjectQuintUpdateService
{
    public const string ManifestUrl = "https://game-updates.example/updates/latest.json";
    public const string DownloadPageUrl = "https://game-updates.example/download/";
    public const string ExpectedHost = "game-updates.example";
    public static readonly TimeSpan AutomaticCheckInterval = TimeSpan.FromHours(24.0);

    private static readonly Regex AlphaVersionPattern = new(
        @"^\d+\.\d+\.\d+-alpha\.\d+$",
        RegexOptions.CultureInvariant);

    private static readonly Regex Sha256Pattern = new(
        "^[0-9a-fA-F]{64}$",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Because this is an iterator, the null check on completed only throws when the coroutine
    /// first runs, not when Check is called.
    /// </summary>
    public static IEnumerator Check(
        Action<ProjectQuintUpdateCheckResult> completed)
    {
        if (completed == null) throw new ArgumentNullException(nameof(completed));
        using var request = UnityWebRequest.Get(ManifestUrl);
        // Unity's timeout is in seconds, so a stalled request fails after 10 seconds and goes to
        // the failure branch.
        request.timeout = 10;
        request.SetRequestHeader("Accept", "application/json");
        yield return request.SendWebRequest();

        if (request.result != UnityWebRequest.Result.Success)
        {
            completed(new ProjectQuintUpdateCheckResult(
                false,
                null,
                string.IsNullOrWhiteSpace(request.error)
                    ? "UPDATE SERVER UNAVAILABLE"
                    : request.error));
            yield break;
        }

        if (!TryParseManifest(
                request.downloadHandler.text,
                out ProjectQuintUpdateManifest manifest,
                out string error))
        {
            completed(new ProjectQuintUpdateCheckResult(false, null, error));
            yield break;
        }

        completed(new ProjectQuintUpdateCheckResult(true, manifest, string.Empty));
    }

    /// <summary>
    /// Checks run in a fixed order and stop at the first failure, so error always names the
    /// earliest problem found. Normalisation happens only after every check passes.
    /// </summary>
    public static bool TryParseManifest(
        string json,
        out ProjectQuintUpdateManifest manifest,
        out string error)
    {
        manifest = null;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(json))
        {
            return Fail("UPDATE MANIFEST IS EMPTY", out error);
        }

        try
        {
            manifest = JsonUtility.FromJson<ProjectQuintUpdateManifest>(json);
        }
        catch (Exception exception)
        {
            // JsonUtility throws on malformed text, and the message is appended for diagnosis.
            return Fail("UPDATE MANIFEST JSON IS INVALID: " + exception.Message,
                out error);
        }

        if (manifest == null)
        {
            return Fail("UPDATE MANIFEST JSON IS INVALID", out error);
        }

        if (manifest.schemaVersion != 1)
        {
            return Fail("UPDATE MANIFEST SCHEMA IS UNSUPPORTED", out error);
        }

        if (!string.Equals(
                manifest.channel,
                "alpha",
                StringComparison.Ordinal))
        {
            return Fail("UPDATE CHANNEL DOES NOT MATCH THIS BUILD", out error);
        }

        // A manifest that reports no update succeeds after only the schema and channel checks, so
        // its other fields are not validated.
        if (!manifest.available)
        {
            return true;
        }

        // For example, "1.2.3-alpha.4" matches, while "1.2.3" and "v1.2.3-alpha.4" do not.
        if (!AlphaVersionPattern.IsMatch(manifest.version ?? string.Empty))
        {
            return Fail("UPDATE VERSION IS INVALID", out error);
        }

        if (manifest.buildNumber <= 0)
        {
            return Fail("UPDATE BUILD NUMBER IS INVALID", out error);
        }

        // Only the format is checked, and the parsed date is discarded.
        if (!DateTimeOffset.TryParse(
                manifest.publishedAt,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out _))
        {
            return Fail("UPDATE PUBLISH DATE IS INVALID", out error);
        }

        if (!TryValidateProjectQuintUri(
                manifest.downloadUrl,
                true,
                out Uri _))
        {
            return Fail("UPDATE DOWNLOAD URL IS NOT TRUSTED", out error);
        }

        if (!TryValidateNotesUrl(manifest.notesUrl))
        {
            return Fail("UPDATE NOTES URL IS NOT TRUSTED", out error);
        }

        if (!Sha256Pattern.IsMatch(manifest.sha256 ?? string.Empty))
        {
            return Fail("UPDATE SHA-256 IS INVALID", out error);
        }

        // Accepts sizes from 1 MiB to 1 GiB inclusive.
        if (manifest.sizeBytes < 1048576L ||
            manifest.sizeBytes > 1073741824L)
        {
            return Fail("UPDATE FILE SIZE IS INVALID", out error);
        }

        // Regex $ also matches before a final newline, so "1.2.3-alpha.4\n" passes the pattern;
        // Trim removes that newline.
        manifest.version = manifest.version.Trim();
        manifest.sha256 = manifest.sha256.ToLowerInvariant();
        return true;
    }

    /// <summary>
    /// Only the build number (which must be above 4) and the flag are compared; the version string
    /// plays no part here.
    /// </summary>
    public static bool IsUpdateAvailable(ProjectQuintUpdateManifest manifest)
    {
        return manifest != null &&
            manifest.available &&
            manifest.buildNumber > 4;
    }

    /// <summary>
    /// A manual check ignores the skipped version. Otherwise the skipped value is trimmed and
    /// compared case-insensitively, so a skipped "1.2.3-ALPHA.4 " suppresses "1.2.3-alpha.4".
    /// </summary>
    public static bool ShouldOffer(
        ProjectQuintUpdateManifest manifest,
        string skippedVersion,
        bool manual)
    {
        if (!IsUpdateAvailable(manifest))
        {
            return false;
        }

        return manual ||
            !string.Equals(
                manifest.version,
                skippedVersion?.Trim(),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing record (ticks of 0 or less) or a clock that is equal or earlier than the last
    /// check forces a check. With the last check at T, a time of T+23h returns false and T+24h
    /// returns true.
    /// </summary>
    public static bool ShouldCheckAutomatically(
        long lastSuccessfulCheckUtcTicks,
        long nowUtcTicks)
    {
        if (lastSuccessfulCheckUtcTicks <= 0L ||
            nowUtcTicks <= lastSuccessfulCheckUtcTicks)
        {
            return true;
        }

        var elapsed = new TimeSpan(
            nowUtcTicks - lastSuccessfulCheckUtcTicks);
        return elapsed >= AutomaticCheckInterval;
    }

    /// <summary>
    /// Root-relative paths such as "/notes/1" are accepted as they are. A value starting with "//"
    /// is excluded from that shortcut and must pass the absolute-URI check.
    /// </summary>
    private static bool TryValidateNotesUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        if (value.StartsWith("/", StringComparison.Ordinal) &&
            !value.StartsWith("//", StringComparison.Ordinal))
        {
            return true;
        }

        return TryValidateProjectQuintUri(value, false, out Uri _);
    }

    /// <summary>
    /// Rejects anything not HTTPS on ExpectedHost at the scheme's default port, or carrying user
    /// info, so an explicit :8443 fails while :443 counts as default. Download links must also sit
    /// under /downloads/ and end in .dmg.
    /// </summary>
    private static bool TryValidateProjectQuintUri(
        string value,
        bool requireDownloadPath,
        out Uri uri)
    {
        uri = null;
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri parsed) ||
            !string.Equals(parsed.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(parsed.Host, ExpectedHost, StringComparison.OrdinalIgnoreCase) ||
            !parsed.IsDefaultPort ||
            !string.IsNullOrEmpty(parsed.UserInfo))
        {
            return false;
        }

        if (requireDownloadPath &&
            (!parsed.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ||
             !parsed.AbsolutePath.EndsWith(".dmg", StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        uri = parsed;
        return true;
    }

    /// <summary>
    /// Lets each validation step set the message and return false in one statement.
    /// </summary>
    private static bool Fail(string message, out string error)
    {
        error = message;
        return false;
    }
}

namespace ProjectQuint.Core.Identity;

/// <summary>
/// Identity of a chart file, taken from its content hash: "md5:" or "sha256:" followed by the
/// lower-case hex digest. A blank hash gives an empty value, meaning no identity.
/// </summary>
public readonly struct ChartId
{
    private ChartId(string value)
    {
        Value = value;
    }

    public string Value { get; }

    public static ChartId FromMd5(string md5) => Create("md5:", md5);

    public static ChartId FromSha256(string sha256) => Create("sha256:", sha256);

    private static ChartId Create(string prefix, string hash)
    {
        return string.IsNullOrWhiteSpace(hash)
            ? new ChartId(string.Empty)
            : new ChartId(prefix + hash.Trim().ToLowerInvariant());
    }
}

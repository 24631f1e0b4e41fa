using System.Text.Json;
using System.Text.Json.Serialization;

namespace TunMon.Core.Updates;

/// <summary>
/// Sha256 is compared lowercased and Size must match exactly, so both come from the publisher.
/// </summary>
public sealed record ReleaseFile(string File, string Sha256, long Size);

/// <summary>
/// The signed latest.json release manifest. Parsing only; <see cref="IsNewerThan"/> is
/// the comparison the checker acts on.
/// </summary>
public sealed record ReleaseManifest(
    int Schema, string Version, string Released, string Notes, ReleaseFile Exe, ReleaseFile Source)
{
    /// <summary>
    /// Case-insensitive reading accepts the camelCase names ToJson writes; the fixed "\n" keeps the
    /// signed bytes the same on every OS.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        NewLine = "\n"
    };

    [JsonIgnore]
    public Version ParsedVersion => Normalize(System.Version.Parse(this.Version));

    public bool IsNewerThan(Version current) => ParsedVersion > Normalize(current);

    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>Parse + validate. Anything a legitimate publisher wouldn't produce is FormatException.</summary>
    public static ReleaseManifest Parse(string json)
    {
        ReleaseManifest? m;
        try { m = JsonSerializer.Deserialize<ReleaseManifest>(json, Options); }
        catch (JsonException) { throw new FormatException("The update information isn't valid."); }

        // Source must be present even though only Exe is downloaded here.
        if (m is null || m.Schema != 1 || m.Exe is null || m.Source is null
            || string.IsNullOrWhiteSpace(m.Exe.File) || string.IsNullOrWhiteSpace(m.Exe.Sha256))
            throw new FormatException("The update information is incomplete.");

        // TryParse rejects "1" and text such as "v1.2", so only two-to-four-part numbers pass.
        if (!System.Version.TryParse(m.Version, out var v) || v.Major < 0)
            throw new FormatException("The update's version \"" + m.Version + "\" isn't a plain version number.");
        return m;
    }

    /// <summary>
    /// Pad to all four parts so "1.0" vs a published "1.0.0" can't fall on the
    /// wrong side of Version's four-part comparison — and a signed manifest saying
    /// "1.0" never offers an update to someone running 1.0.0 itself.
    /// </summary>
    private static Version Normalize(Version v) => new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
}

using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;

namespace TunMon.Core;

public sealed class Settings
{
    [JsonIgnore]
    public string BinDir => Path.Combine(V2rayNRoot, "bin");
    [JsonIgnore]
    public string XrayExe => Path.Combine(BinDir, "xray", "xray.exe");
    [JsonIgnore]
    public string SingboxExe => Path.Combine(BinDir, "sing_box", "sing-box.exe");
    [JsonIgnore]
    public string SourceXrayConfig => Path.Combine(V2rayNRoot, "binConfigs", "config.json");
    [JsonIgnore]
    public string SourceSingboxConfig => Path.Combine(V2rayNRoot, "binConfigs", "configPre.json");
    public string V2rayNRoot { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "v2rayN");

    public int LocalCheckIntervalMs { get; set; } = 2000;
    public int RemoteProbeIntervalS { get; set; } = 30;
    public int RemoteProbeFastIntervalS { get; set; } = 5;
    /// <summary>
    /// Intervals are in the unit their suffix names: Ms milliseconds, S seconds, Minutes minutes.
    /// </summary>
    public int RemoteProbeConfirmS { get; set; } = 3;
    public int DnsProbeIntervalS { get; set; } = 300;
    public int SlowLatencyMs { get; set; } = 1500;

    public int LinkReturnGraceS { get; set; } = 15;
    public int SecondStageGraceS { get; set; } = 20;
    public int NoTrafficBeforeRestartS { get; set; } = 20;
    public int MaxRestartsPerWindow { get; set; } = 5;
    public int RestartWindowMinutes { get; set; } = 10;
    public int SlowedRetryMinutes { get; set; } = 5;
    public int OfflineIncidentAfterS { get; set; } = 30;
    public int OfflineNotifyAfterS { get; set; } = 15;
    public int ExposedRenotifyMinutes { get; set; } = 5;

    public int CoreLogRetentionDays { get; set; } = 7;
    /// <summary>
    /// Megabytes, held as long.
    /// </summary>
    public long CoreLogMaxTotalMb { get; set; } = 50;
    public int EventLogRetentionDays { get; set; } = 30;
    public int IncidentsKeep { get; set; } = 50;

    public string Probe204Url { get; set; } = "https://www.google.com/generate_204";
    public string EgressUrl { get; set; } = "https://1.1.1.1/cdn-cgi/trace";   // third-party: openly a Cloudflare check page
    public string DnsCheckUrl { get; set; } = "https://edns.ip-api.com/json";
    /// <summary>
    /// Compared against the resolver organisation that DnsProber reports.
    /// </summary>
    public string ExpectedDnsResolverOrg { get; set; } = "Cloudflare";

    public bool VerboseLogging { get; set; }
    /// <summary>
    /// When null, no expected exit is supplied by this setting.
    /// </summary>
    public string? ExpectedEgressIpOverride { get; set; }

    /// <summary>Release that must not offer a setup; a newer one will.</summary>
    public string? SnoozedVersion { get; set; }
    /// <summary>
    /// Paired with SnoozedVersion as the time the snooze ends.
    /// </summary>
    public DateTime? SnoozedUntilUtc { get; set; }
    public string UpdateBaseUrl { get; set; } = "https://updates.example/tunmon/";
    public string? NotifiedVersion { get; set; }

    internal static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public static Settings Load(string path)
    {
        Settings s;
        try
        {
            // A file that holds the JSON literal null also falls back to defaults.
            s = File.Exists(path)
                ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(path), Json) ?? new Settings()
                : new Settings();
        }
        catch (JsonException)
        {
            s = new Settings();   // a hand-edit with a trailing comma must not brick the app
            File.Copy(path, path + ".bad", overwrite: true);   // nor be lost: it is kept beside for the user
        }
        // Saving straight after loading rewrites the file with every current property, dropping
        // unknown keys and replacing a malformed file, copied first to a name ending in .bad, with defaults.
        s.Save(path);   // materialize everything, so the file is self-documenting
        return s;
    }

    public void Save(string path) => File.WriteAllText(path, JsonSerializer.Serialize(this, Json));
}

/*
 * Copies the Xray config that v2rayN generates into the app's own config set, generates a matching
 * sing-box TUN config, and records the result in an import-info file that the constructor loads
 * into Current. Import parses the source, extracts the server and the local proxy port, builds the
 * sing-box config, rewrites both log levels, pins the Clash API to loopback with this instance's
 * secret, and then writes all three files. ImportValidated wraps Import with byte-level backups
 * and checks both configs with the real binaries. If that check fails, it tries v2rayN's own
 * sing-box config, and it restores the backups whenever the outcome is not a success. The masking
 * helpers return redacted copies of the configs for display.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using TunMon.Core.Setup;

namespace TunMon.Core;

/// <summary>Reads v2rayN's generated Xray config and derives a matching sing-box TUN config.</summary>
public sealed class ConfigStore
{
    private readonly AppPaths _paths;
    private readonly Settings _settings;
    /// <summary>
    /// Used as the generator's Clash port, and as the fallback whenever an existing controller
    /// value yields no valid port.
    /// </summary>
    private const int DefaultClashPort = 10814;

    public ConfigStore(AppPaths paths, Settings settings)
    {
        _paths = paths;
        _settings = settings;
        // Current stays null when the file is absent or unreadable as JSON, so HasImported and
        // SourceChanged treat the app as never imported.
        if (File.Exists(paths.ImportInfoFile))
        {
            // A corrupt import-info.json must not crash the app on startup.
            try { Current = JsonSerializer.Deserialize<ImportInfo>(File.ReadAllText(paths.ImportInfoFile)); }
            catch (JsonException) { Current = null; }
        }
    }

    public ImportInfo? Current { get; private set; }
    public string? ClashApiEndpoint =>
        Current?.ClashApi is string controller && ParseClashPort(controller) is { } port ? $"127.0.0.1:{port}" : null;

    /// <summary>
    /// An import counts only when the record and both written configs exist together.
    /// </summary>
    public bool HasImported => Current != null && File.Exists(_paths.XrayConfig) && File.Exists(_paths.SingboxConfig);
    public bool SourceAvailable => File.Exists(_settings.SourceXrayConfig);
    /// <summary>
    /// True when the source exists and either nothing was imported yet or its SHA-256 differs from
    /// the hash stored at import. A missing source always gives false.
    /// </summary>
    public bool SourceChanged() => SourceAvailable && (Current is null || Hash(_settings.SourceXrayConfig) != Current.SourceXrayHash);
    private static readonly JsonSerializerOptions Pretty = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // Object keys that carry credentials anywhere in the tree. The set is scoped as "any nested
    // object in v2rayN's exported config", not just the top level.
    private static readonly HashSet<string> SecretKeys = new(StringComparer.OrdinalIgnoreCase)
    { "id", "uuid", "password", "pass", "publicKey", "privateKey", "shortId", "psk", "secret", "token", "auth" };

    /// <summary>
    /// A fresh secret for the Clash API, generated once per instance.
    /// </summary>
    public string ClashApiSecret { get; } = NewClashSecret();

    /// <summary>
    /// 32 random bytes become 64 lowercase hex characters.
    /// </summary>
    internal static string NewClashSecret()
        => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>
    /// External controllers arrive as either an address like <c>127.0.0.1:10814</c> or a
    /// bare port. Invalid values must not produce an unreachable controller URL.
    /// </summary>
    internal static int? ParseClashPort(string? controller)
    {
        if (string.IsNullOrWhiteSpace(controller))
        {
            return null;
        }

        string endpoint = controller.Trim();
        // The last colon is used so that "[::1]:9090" yields "9090". A bare "9090" has no colon
        // and is parsed whole.
        int separator = endpoint.LastIndexOf(':');
        string portText = separator < 0 ? endpoint : endpoint[(separator + 1)..];
        return int.TryParse(portText, out int port) && port is > 0 and <= 65535 ? port : null;
    }

    /// <summary>
    /// Forces the Clash API onto loopback and attaches the per-instance secret.
    /// </summary>
    internal static string SecureClashApi(JsonObject singbox, string secret)
    {
        // A missing or non-object "experimental" node is replaced with an empty object before
        // clash_api is written into it.
        if (singbox["experimental"] is not JsonObject experimental)
            singbox["experimental"] = experimental = [];
        // Only a string controller value is read. Any other JSON type falls through to null and so
        // to the default port.
        string? current = (experimental["clash_api"] as JsonObject)?["external_controller"] is JsonValue value
            ? value.TryGetValue<string>(out string? saved) ? saved : null
            : null;
        string endpoint = $"127.0.0.1:{ParseClashPort(current) ?? DefaultClashPort}";
        // The whole clash_api object is replaced, so any other keys it held are dropped.
        experimental["clash_api"] = new JsonObject
        {
            ["external_controller"] = endpoint,
            ["secret"] = secret,
        };
        return endpoint;
    }

    /// <summary>Build a complete sing-box configuration from our companion Xray config.</summary>
    public JsonObject BuildSingboxConfig(int socksPort, string? serverAddress = null)
        => SingboxConfigGenerator.Generate(socksPort,
            _settings.XrayExe, _settings.SingboxExe, Path.Combine(_paths.Configs, "cache.db"),
            clashApiPort: DefaultClashPort, serverAddress: serverAddress,
            clashApiSecret: ClashApiSecret);

    public ImportInfo Import()
    {
        if (!SourceAvailable)
            throw new FileNotFoundException("v2rayN's config wasn't found. Open v2rayN, select your server and connect once, then try again.");

        JsonObject xray = ParseObject(_settings.SourceXrayConfig);
        var (serverAddr, serverPort, protocol, security, sni) = ExtractServer(xray);
        if (serverAddr is null)
            throw new InvalidDataException("No server found in v2rayN. Select a server in v2rayN and connect once, then try again.");

        static int RuleCount(JsonObject xray)
            => (xray["routing"]?["rules"] as JsonArray)?.Count ?? 0;

        // Falls back to 10808 when the source has no inbounds or the chosen inbound has no port.
        int port = ExtractProxyInboundPort(xray) ?? 10808;
        JsonObject singbox = BuildSingboxConfig(port, serverAddr);
        // TunMtu and ClashApi are read from the generated config before SecureClashApi rewrites
        // the controller, so they reflect the generator's output.
        var info = new ImportInfo(
            DateTime.UtcNow,
            Hash(_settings.SourceXrayConfig),
            null,
            ResolveExpectedEgress(serverAddr),
            serverAddr, serverPort, protocol, security, sni,
            RuleCount(xray),
            TunMtu: ExtractTunMtu(singbox),
            ClashApi: ExtractClashApi(singbox),
            ProxyPort: port,
            SingboxSource: "generated");

        bool verbose = _settings.VerboseLogging;
        // Log levels are rewritten before writing because an invalid level makes the binaries
        // reject the whole config.
        RewriteXrayLog(xray, verbose);
        RewriteSingboxLog(singbox, verbose);
        SecureClashApi(singbox, ClashApiSecret);

        // The three writes are not atomic, and Current is updated only after all of them succeed.
        // A failure part-way leaves mixed files, which ImportValidated's backups undo.
        File.WriteAllText(_paths.XrayConfig, xray.ToJsonString(Pretty));
        File.WriteAllText(_paths.SingboxConfig, singbox.ToJsonString(Pretty));
        File.WriteAllText(_paths.ImportInfoFile, JsonSerializer.Serialize(info, Pretty));
        Current = info;
        return info;
    }

    /// <summary>
    /// Imports v2rayN's configuration, validates it, and restores the prior configuration when the
    /// imported result is not usable.
    /// </summary>
    public (bool Success, ImportInfo? Info, string Message) ImportValidated()
    {
        string[] files = [_paths.XrayConfig, _paths.SingboxConfig, _paths.ImportInfoFile];
        // Only files that exist are backed up. A file absent from this map is deleted by Restore,
        // returning the directory to its exact prior state.
        Dictionary<string, byte[]> backups = files.Where(File.Exists)
            .ToDictionary(p => p, File.ReadAllBytes);
        ImportInfo? previous = Current;

        // Restores each tracked file from its backup bytes or removes it, then puts back the
        // previous in-memory record.
        void Restore()
        {
            foreach (string file in files)
            {
                if (backups.TryGetValue(file, out byte[]? data)) File.WriteAllBytes(file, data);
                else if (File.Exists(file)) File.Delete(file);
            }

            Current = previous;
        }

        // The finally block restores unless this flag was set, so every failed validation and
        // every exception path rolls back.
        bool success = false;
        try
        {
            // Import's FileNotFoundException or InvalidDataException is caught by the outer catch,
            // which returns its message. The finally block then restores.
            ImportInfo info = Import();
            (bool ok, string message) = Validate();
            if (ok)
            {
                success = true;
                return (true, info, message);
            }

            // Prefer v2rayN's own sing-box tunnel config when its Xray config produced an invalid
            // companion tunnel file. This keeps the existing validated backup until it really passes.
            if (File.Exists(_settings.SourceSingboxConfig))
            {
                // The inner try keeps the first validation report and appends the fallback's error
                // instead of losing it to the outer catch.
                try
                {
                    JsonObject singbox = ParseObject(_settings.SourceSingboxConfig);
                    RewriteSingboxLog(singbox, _settings.VerboseLogging);
                    SecureClashApi(singbox, ClashApiSecret);
                    File.WriteAllText(_paths.SingboxConfig, singbox.ToJsonString(Pretty));
                    // The server fields from the Xray import are kept. Only the sing-box–derived
                    // fields and the source marker change.
                    info = info with
                    {
                        SingboxSource = "v2rayN",
                        SourceSingboxHash = Hash(_settings.SourceSingboxConfig),
                        TunMtu = ExtractTunMtu(singbox),
                        ClashApi = ExtractClashApi(singbox),
                    };
                    File.WriteAllText(_paths.ImportInfoFile, JsonSerializer.Serialize(info, Pretty));
                    // Current is set before validating. If validation fails, Restore resets it to
                    // the value held before the import.
                    Current = info;
                    (ok, string fallbackMessage) = Validate();
                    if (ok)
                    {
                        success = true;
                        return (true, info, fallbackMessage);
                    }
                    message += "\n\nv2rayN's own tunnel config also failed:\n" + fallbackMessage;
                }
                catch (Exception ex)
                {
                    message += "\n\nv2rayN's own tunnel config could not be used: " + ex.Message;
                }
            }

            return (false, null, message);
        }
        catch (Exception ex) { return (false, null, ex.Message); }
        finally
        {
            if (!success)
            {
                // Restore errors are swallowed so the caller still receives the validation or
                // import message.
                try { Restore(); }
                catch (Exception) { /* best effort: preserve the original failure context */ }
            }
        }
    }

    /// <summary>Rewrites log.loglevel in either current config without touching the routing rules.</summary>
    public void ApplyLogLevels(bool verbose)
    {
        // Both files must already exist, or ParseObject throws. The secret is reapplied because it
        // is regenerated for each instance, which keeps the file matching ClashApiSecret.
        JsonObject xray = ParseObject(_paths.XrayConfig);
        JsonObject singbox = ParseObject(_paths.SingboxConfig);
        RewriteXrayLog(xray, verbose);
        RewriteSingboxLog(singbox, verbose);
        SecureClashApi(singbox, ClashApiSecret);
        File.WriteAllText(_paths.XrayConfig, xray.ToJsonString(Pretty));
        File.WriteAllText(_paths.SingboxConfig, singbox.ToJsonString(Pretty));
    }

    /// <summary>Validate both configs with the real binaries.</summary>
    public (bool Ok, string Message) Validate()
    {
        // Both asset variables point at BinDir, so either binary resolves its data files from
        // there during the check.
        Dictionary<string, string> env = AssetEnv(_settings);
        (int xrayCode, string xrayOut) = ProcessRunner.Run(_settings.XrayExe, $"run -test -c \"{_paths.XrayConfig}\"", null, env, 20000);
        (int singCode, string singOut) = ProcessRunner.Run(_settings.SingboxExe, $"check -c \"{_paths.SingboxConfig}\"", null, env, 20000);
        // sing-box check prints nothing on success, so empty output is shown as "OK".
        string message = $"xray -test (exit {xrayCode}):\n{xrayOut}\n\nsing-box check (exit {singCode}):\n{(singOut.Length == 0 ? "OK" : singOut)}";
        return (xrayCode == 0 && singCode == 0, message);
    }

    /// <summary>Passwords, UUIDs, Reality keys and short IDs are masked before anything is shown or copied.</summary>
    public string MaskedXray() => Mask(ParseObject(_paths.XrayConfig)).ToJsonString(Pretty);
    /// <summary>
    /// Mask works on a deep clone, so the parsed tree is never modified in place.
    /// </summary>
    public string MaskedSingbox() => Mask(ParseObject(_paths.SingboxConfig)).ToJsonString(Pretty);

    public static Dictionary<string, string> AssetEnv(Settings s) => new()
    {
        ["XRAY_LOCATION_ASSET"] = s.BinDir,
        ["V2RAY_LOCATION_ASSET"] = s.BinDir,
    };

    /// <summary>
    /// Precedence runs: the configured override, then null for no server, then an IP literal
    /// returned unchanged, then one address chosen from DNS results.
    /// </summary>
    private string? ResolveExpectedEgress(string? serverAddress)
    {
        if (!string.IsNullOrWhiteSpace(_settings.ExpectedEgressIpOverride)) return _settings.ExpectedEgressIpOverride;
        if (serverAddress is null) return null;
        if (System.Net.IPAddress.TryParse(serverAddress, out _)) return serverAddress;
        try { return ExpectedExitTracker.PickAddress(System.Net.Dns.GetHostAddresses(serverAddress)); }
        // DNS can fail if the system resolver is momentarily unavailable.
        catch (Exception) { return null; }
    }

    // log.loglevel must be valid at build time because the binaries reject the whole config otherwise.
    internal static void RewriteXrayLog(JsonObject root, bool verbose)
        => root["log"] = new JsonObject { ["loglevel"] = verbose ? "info" : "warning" };

    /// <summary>
    /// sing-box names its warning level "warn", while Xray uses "warning", and sing-box also gets
    /// timestamps enabled.
    /// </summary>
    internal static void RewriteSingboxLog(JsonObject root, bool verbose)
        => root["log"] = new JsonObject { ["level"] = verbose ? "info" : "warn", ["timestamp"] = true };

    // ---- parsing ----

    internal static (string? Address, int? Port, string? Protocol, string? Security, string? Sni)
        ExtractServer(JsonObject xray)
    {
        // The first outbound tagged "proxy" is taken. Without one, every field comes back null,
        // and Import rejects the source.
        JsonObject? proxy = (xray["outbounds"] as JsonArray)?
            .OfType<JsonObject>().FirstOrDefault(o => (string?)o["tag"] == "proxy");
        if (proxy is null) return (null, null, null, null, null);

        JsonNode? settings = proxy["settings"];
        // The first entry of the "vnext" array is used, or the first entry of "servers" when
        // "vnext" is absent.
        JsonNode? server = (settings?["vnext"] as JsonArray)?.FirstOrDefault()
                        ?? (settings?["servers"] as JsonArray)?.FirstOrDefault();
        JsonNode? stream = proxy["streamSettings"];

        // The Reality serverName is preferred over the TLS one when both are present.
        string? sni = (string?)stream?["realitySettings"]?["serverName"]
                   ?? (string?)stream?["tlsSettings"]?["serverName"];
        return ((string?)server?["address"],
                (int?)server?["port"],
                (string?)proxy["protocol"],
                (string?)stream?["security"],
                sni);
    }

    internal static string? ExtractClashApi(JsonObject singbox)
        => (string?)singbox["experimental"]?["clash_api"]?["external_controller"];

    /// <summary>
    /// Reads "mtu" from the first inbound of type "tun". Returns null when there is no such inbound
    /// or no mtu.
    /// </summary>
    internal static int? ExtractTunMtu(JsonObject singbox)
        => (int?)((singbox["inbounds"] as JsonArray)?.OfType<JsonObject>()
            .FirstOrDefault(i => (string?)i["type"] == "tun"))?["mtu"];

    internal static int? ExtractProxyInboundPort(JsonObject xray)
    {
        var candidates = (xray["inbounds"] as JsonArray)?.OfType<JsonObject>().ToList();
        if (candidates is null || candidates.Count == 0) return null;

        var preferred = candidates.FirstOrDefault(i =>
        {
            string? protocol = (string?)i["protocol"];
            if (protocol is not ("socks" or "mixed")) return false;
            string? listen = (string?)i["listen"];
            return listen is null or "127.0.0.1" or "localhost" or "::1";
        }) ?? candidates[0];
        return (int?)preferred["port"];
    }

    // ---- secret masking ----

    internal static JsonNode Mask(JsonNode node)
    {
        JsonNode copy = node.DeepClone();
        MaskInPlace(copy);
        return copy;
    }

    private static void MaskInPlace(JsonNode? node)
    {
        if (node is JsonObject obj)
        {
            // Keys are snapshotted first because assigning obj[key] while enumerating the object
            // would modify the collection being iterated.
            foreach (string key in obj.Select(kv => kv.Key).ToList())
            {
                // Matching is case-insensitive, and only scalar values are replaced. An object or
                // array under a secret key is walked further instead.
                if (SecretKeys.Contains(key) && obj[key] is JsonValue) obj[key] = "<redacted>";
                else MaskInPlace(obj[key]);
            }
        }
        else if (node is JsonArray arr)
            foreach (JsonNode? item in arr) MaskInPlace(item);
    }

    /// <summary>
    /// A valid JSON file whose root is an array or a scalar is rejected with the file's path in the
    /// message.
    /// </summary>
    private static JsonObject ParseObject(string path)
        => JsonNode.Parse(File.ReadAllText(path)) as JsonObject
           ?? throw new InvalidDataException(path + " is not a JSON object.");

    /// <summary>
    /// Uppercase hex SHA-256 of the raw file bytes. Any byte change, including whitespace, counts
    /// as a changed source.
    /// </summary>
    private static string Hash(string path) => Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path)));
}

namespace TunMon.Core;

/// <summary>
/// What the last import from v2rayN found and produced, kept in import-info.json: the source
/// hashes that tell a changed source, the server and its disguise, the expected exit, and the
/// ports the two engines were given. SingboxSource is "generated" or "v2rayN".
/// </summary>
public sealed record ImportInfo(
    DateTime ImportedUtc,
    string SourceXrayHash,
    string? SourceSingboxHash,
    string? ExpectedEgressIp,
    string? ServerAddress,
    int? ServerPort,
    string? Protocol,
    string? Security,
    string? Sni,
    int XrayRuleCount,
    int? TunMtu,
    string? ClashApi,
    int ProxyPort,
    string SingboxSource);

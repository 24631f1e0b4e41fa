namespace TunMon.Core;

/// <summary>Which program a conflicting TUN belongs to: v2rayN itself, an Xray/sing-box engine inside a
/// v2rayN folder, one elsewhere, or one whose path couldn't be read.</summary>
public enum ConflictKind {
    /// <summary>
    /// v2rayN's own process, as distinct from an engine it may have launched.
    /// </summary>
    V2rayN,
    EngineInV2rayNFolder,
    EngineElsewhere,
    /// <summary>
    /// Used when the engine's path couldn't be read, so its location stays unknown.
    /// </summary>
    EngineUnknownPath
}

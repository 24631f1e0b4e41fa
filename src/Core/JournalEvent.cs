using System.Text.Json.Nodes;

namespace TunMon.Core;

/// <summary>
/// One entry of the event journal. Type is a stable snake_case code, Severity one of
/// <see cref="Severity"/>'s values, and Data the event's facts with snake_case names.
/// </summary>
public sealed record JournalEvent(DateTimeOffset Ts, string Type, string Severity, string Msg, JsonNode? Data);

namespace TunMon.UI;

using System.Text.Json.Nodes;
using TunMon.Core;

/// <summary>
/// The Recent list's wording for journal events. Holds no WPF type, so the tests compile it in.
/// </summary>
internal static class EventText
{
    /// <summary>Bookkeeping the Recent list leaves out: the merged bundle's own event and the
    /// resolver seen on each DNS check already say what the list shows elsewhere.</summary>
    public static readonly IReadOnlySet<string> Hidden = new HashSet<string> { "incident_merged", "dns_resolver" };

    /// <summary>
    /// A plain sentence for an event. Link events are worded from their data (demo events carry
    /// data only); every other type's message is already that sentence.
    /// </summary>
    public static string Describe(JournalEvent e) => e.Type switch
    {
        "link_down" => LinkName(e.Data) + " dropped",
        "link_up" when e.Data?["outage_seconds"] is { } s => "Back online after " + Format.Duration((double)s),
        _ => e.Msg,
    };

    /// <summary>"Wi-Fi HomeHotspot" from the adapter and the SSID, whichever are known.</summary>
    private static string LinkName(JsonNode? data)
    {
        var adapter = (string?)data?["adapter"];
        var ssid = (string?)data?["ssid"];
        return ssid is null ? adapter ?? "The network link" : $"{adapter ?? "Wi-Fi"} {ssid}";
    }
}

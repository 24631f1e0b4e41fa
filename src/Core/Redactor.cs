using System.Text.RegularExpressions;

namespace TunMon.Core;

/// <summary>
/// Hides personal values in text that leaves the computer (the report zip, Copy details): each
/// value in the context becomes its placeholder, share links become &lt;share-link&gt; and long
/// keys &lt;token&gt;, as the report's about text promises.
/// </summary>
public sealed class Redactor
{
    /// <summary>A proxy share link, up to a space or a quote.</summary>
    private const string ShareLink = @"\b(?i:vless|vmess|trojan|ssr?|hysteria2?|hy2|tuic|socks5?|wireguard|anytls)://[^\s""']+";

    /// <summary>A base64 (standard or URL-safe) or hex run of 32 characters or more; a UUID is one too.</summary>
    private const string LongKey = @"[A-Za-z0-9+/_-]{32,}={0,2}";

    private readonly List<(string Value, string Placeholder, StringComparison Comparison)> _values;
    private readonly Regex _pattern;

    public Redactor(RedactionContext context)
    {
        static IEnumerable<(string, string, StringComparison)> Of(IReadOnlyList<string> values, string placeholder, StringComparison c = StringComparison.Ordinal) =>
            values.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => (v, placeholder, c));
        // Longest first, so a value inside another (an SNI inside the server's host name) is
        // replaced whole. User and computer names stand in paths, whose case Windows ignores.
        _values = Of(context.ServerHosts, "<vps-host>")
            .Concat(Of(context.ExitIps, "<vps-ip>"))
            .Concat(Of(context.Ssids, "<wifi>"))
            .Concat(Of(context.LocalAddresses, "<local-ip>"))
            .Concat(Of(context.UserNames, "<user>", StringComparison.OrdinalIgnoreCase))
            .Concat(Of(context.ComputerNames, "<pc>", StringComparison.OrdinalIgnoreCase))
            .Concat(Of(context.Snis, "<sni>"))
            .OrderByDescending(v => v.Item1.Length)
            .ToList();
        // One pass over the text, so no placeholder is matched again. Links are tried first, so a
        // short value (a computer named "vm") can't break one ("vmess://") apart; keys last, so a
        // long host name is still named as the host.
        _pattern = new Regex(string.Join("|", _values
            .Select(v => v.Comparison == StringComparison.OrdinalIgnoreCase ? $"(?i:{Regex.Escape(v.Value)})" : Regex.Escape(v.Value))
            .Prepend($"(?<link>{ShareLink})")
            .Append($"(?<key>{LongKey})")),
            RegexOptions.CultureInvariant);
    }

    public string Redact(string text) => _pattern.Replace(text, m =>
        m.Groups["link"].Success ? "<share-link>"
        : m.Groups["key"].Success ? "<token>"
        : _values.First(v => string.Equals(v.Value, m.Value, v.Comparison)).Placeholder);
}

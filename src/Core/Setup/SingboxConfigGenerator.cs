using System.Net;
using System.Text.Json.Nodes;

namespace TunMon.Core.Setup;

/// <summary>Builds the sing-box config TunMon runs instead of v2rayN's: a TUN inbound plus a SOCKS outbound
/// to Xray's local inbound, and a Clash API. Strategy: <c>strict_route: true</c>, a route that ends in the
/// proxy, sniff before hijack-dns, and explicit direct rules for the Xray/sing-box executables — otherwise
/// sing-box's own underlying traffic re-enters the TUN and loops.
/// The DNS remote uses <c>detour: proxy</c> so DNS resolves through Xray's SOCKS; the direct DNS server and
/// its companion rule for the server's hostname are added only when the server is a domain.</summary>
public static class SingboxConfigGenerator {
    /// <param name="socksPort">A stable localhost port; normally the same one written into Xray's own
    /// config's local SOCKS inbound.</param>
    public static JsonObject Generate(int socksPort, string xrayExe, string singboxExe, string cacheFile,
                                      int clashApiPort = 10814, string? serverAddress = null,
                                      string? clashApiSecret = null) {
        // A local function so each rule gets its own fresh array; one JsonNode cannot have two
        // parents.
        JsonArray cores() => new() { xrayExe, singboxExe };
        // Brackets around IPv6 literals and a trailing dot are stripped; empty/null means there's no server
        // host to resolve directly.
        string? host = serverAddress?.Trim().Trim('[', ']').TrimEnd('.').ToLowerInvariant();
        // An IP literal needs no resolving, so only a real host name gets the direct DNS server
        // and rule.
        bool hasServerDomain = !string.IsNullOrEmpty(host) && !IPAddress.TryParse(host, out _);

        // Remote DNS goes over HTTPS through the proxy outbound.
        var servers = new JsonArray {
            new JsonObject { ["type"] = "https", ["tag"] = "remote", ["server"] = "1.1.1.1", ["detour"] = "proxy" }
        };
        // Rules are added before "final" and "strategy" only so the key order reads servers,
        // rules, final.
        var dns = new JsonObject { ["servers"] = servers };
        if (hasServerDomain) {
            servers.Add(new JsonObject { ["type"] = "udp", ["tag"] = "direct_dns", ["server"] = "1.1.1.1" });
            // Resolving the server's own name directly avoids needing the tunnel to reach the
            // server it depends on.
            dns["rules"] = new JsonArray {
                new JsonObject { ["domain"] = new JsonArray { host }, ["server"] = "direct_dns" }
            };
        }
        dns["final"] = "remote";
        // IPv4-only answers keep resolution to IPv4 addresses.
        dns["strategy"] = "ipv4_only";

        var config = new JsonObject {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },
            ["dns"] = dns,
            ["inbounds"] = new JsonArray {
                new JsonObject {
                    // A /30 leaves room for the gateway and one peer; auto_route with strict_route
                    // forces all traffic into this TUN.
                    ["type"] = "tun", ["tag"] = "tun", ["interface_name"] = "singbox_tun",
                    ["address"] = new JsonArray { "172.18.0.1/30", "fdfe:dcba:9876::1/126" },
                    ["mtu"] = 1500, ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "gvisor"
                }
            },
            ["outbounds"] = new JsonArray {
                new JsonObject {
                    // Must match the port Xray listens on locally, or every proxied connection
                    // fails.
                    ["type"] = "socks", ["tag"] = "proxy", ["server"] = "127.0.0.1", ["server_port"] = socksPort
                },
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" }
            },
            ["route"] = new JsonObject {
                ["auto_detect_interface"] = true,
                ["final"] = "proxy",
                ["rules"] = new JsonArray {
                    // 1.11+ style DNS interception (the legacy `outbound: "dns"` retired in 1.13.0).
                    new JsonObject { ["port"] = new JsonArray { 53 }, ["process_path"] = cores(), ["action"] = "hijack-dns" },
                    // Process exemptions must precede sniff.
                    new JsonObject { ["process_path"] = cores(), ["outbound"] = "direct" },
                    new JsonObject { ["action"] = "sniff" },
                    new JsonObject { ["protocol"] = new JsonArray { "dns" }, ["action"] = "hijack-dns" },
                    // Reject QUIC so clients fall back to TCP immediately instead of timing out.
                    new JsonObject {
                        ["network"] = new JsonArray { "udp" }, ["port"] = new JsonArray { 443 }, ["action"] = "reject"
                    },
                    new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" }
                }
            },
            ["experimental"] = new JsonObject {
                ["cache_file"] = new JsonObject { ["enabled"] = true, ["path"] = cacheFile },
                ["clash_api"] = ClashApi(clashApiPort, clashApiSecret)
            }
        };
        // The direct DNS server exists only when the server is a domain.
        if (hasServerDomain) {
            // The resolver must name an existing server tag, so it is set only when direct_dns was
            // added.
            config["route"]!["default_domain_resolver"] = "direct_dns";
        }
        return config;
    }

    /// <summary>Clash API bound to localhost; the secret is set only when one is given. No external UI.</summary>
    private static JsonObject ClashApi(int port, string? secret) {
        var api = new JsonObject { ["external_controller"] = $"127.0.0.1:{port}" };
        if (!string.IsNullOrEmpty(secret)) api["secret"] = secret;
        return api;
    }
}

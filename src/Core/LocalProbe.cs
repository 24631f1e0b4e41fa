using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TunMon.Core;

/// <summary>
/// OS network facts and the ways a manual connect can swallow a tunnel. Reads interface tables and
/// asks iphlpapi which interface the kernel would route a destination through now.
/// </summary>
public sealed partial class LocalProbe
{
    public const string TunName = "singbox_tun";

    /// <summary>
    /// Fixed public resolver addresses used only as routing destinations for the best-interface
    /// lookups. Nothing is sent to them.
    /// </summary>
    private static readonly IPAddress RouteProbeTarget = IPAddress.Parse("1.1.1.1");
    private static readonly IPAddress RouteProbeTargetV6 = IPAddress.Parse("2606:4700:4700::1111");

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterfaceEx(ref SockaddrIn6 pDestAddr, out uint pdwBestIfIndex);

    /// <summary>
    /// Field order and sizes follow the native sockaddr_in6 layout that GetBestInterfaceEx reads:
    /// family, port, flow info, 16 address bytes, scope id.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SockaddrIn6
    {
        public ushort Family;
        public ushort Port;
        public uint FlowInfo;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Addr;
        public uint ScopeId;
    }

    public LocalChecks Gather(CoreSupervisor cores)
    {
        var nics = NetworkInterface.GetAllNetworkInterfaces();

        // The interface sing-box brought up. Its IPv4 index is what the best-interface test compares
        // against; its IPv6 index is what a v6 leg exists on if the tunnel took it.
        var tun = nics.FirstOrDefault(n => n.Name.Equals(TunName, StringComparison.OrdinalIgnoreCase)
            || n.Description.Contains("sing-tun", StringComparison.OrdinalIgnoreCase));
        // Null when there is no tunnel adapter or its IPv4 properties cannot be read. The checks
        // below treat both cases as no tunnel.
        var tunV4 = TryV4(tun);

        // The physical interface: an up, non-loopback, non-tunnel NIC with an IPv4 default gateway,
        // preferring wifi, then wired, then anything else.
        var physical = nics
            .Where(n => n != tun
                        && n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
                        && HasV4Gateway(n))
            .OrderBy(n => n.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Ethernet => 1,
                NetworkInterfaceType.Wireless80211 => 0,
                _ => 2,
            })
            .FirstOrDefault();
        var physProps = physical?.GetIPProperties();

        // Takes the first IPv4 address and gateway. On a multi-homed adapter, which one comes
        // first is up to the OS ordering.
        var physIp = physProps?.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
        var gw = physProps?.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
        // This only compares against the IPv4 index. Any other best interface, or a tunnel with no
        // IPv4 properties, counts as the tunnel not winning.
        var tunWins = tunV4 != null && NativeNet.BestInterfaceIndex(RouteProbeTarget) == tunV4.Index;

        return new LocalChecks(
            XrayRunning: cores.IsRunning(CoreKind.Xray),
            SingboxRunning: cores.IsRunning(CoreKind.Singbox),
            TunPresent: tun != null,
            TunUp: tun?.OperationalStatus == OperationalStatus.Up,
            TunIndex: tunV4?.Index,
            TunMtu: null,
            RouteViaTun: tunWins,
            PhysicalLinkUp: physical != null,
            PhysicalName: physical?.Name,
            PhysicalIp: physIp,
            Gateway: gw,
            Ipv6Exposed: physical != null && Ipv6BypassesTunnel(
                BestInterfaceIndexV6(RouteProbeTargetV6), TunIndexes(tun, tunV4)),
            OtherVpn: OtherVpnUp(nics, tun));
    }

    /// <summary>
    /// Which managed adapters the best-interface and leak tests have to treat as "the tunnel":
    /// sing-box's own IPv4 interface and its IPv6 one, by adapter index. The two are the same device
    /// with separate indexes, and comparing against only the v4 one mis-reads a v6 path that went
    /// the right way as a leak.
    /// </summary>
    private static int[] TunIndexes(NetworkInterface? tun, IPv4InterfaceProperties? tunV4)
    {
        var indexes = new List<int>();
        if (tunV4 != null) indexes.Add(tunV4.Index);
        try
        {
            // GetIPProperties, not only GetIPv6Properties, can throw, so both are inside the try.
            // A failure just leaves the v4 index alone in the list.
            var v6 = tun?.GetIPProperties().GetIPv6Properties();
            if (v6 != null) indexes.Add(v6.Index);
        }
        catch (NetworkInformationException) { }
        return indexes.ToArray();
    }

    /// <summary>
    /// True when traffic to an external v6 destination leaves through something other than
    /// sing-box's managed adapter (v4 or v6).
    ///
    /// A null answer from iphlpapi (no route, or the lookup is unavailable) scores as not-a-leak.
    /// </summary>
    internal static bool Ipv6BypassesTunnel(int? bestV6Interface, IReadOnlyCollection<int> tunInterfaces) =>
        bestV6Interface is int idx && !tunInterfaces.Contains(idx);

    internal static int? BestInterfaceIndexV6(IPAddress destination)
    {
        try
        {
            // GetAddressBytes is 16 bytes only for IPv6 addresses. ScopeId and port stay zero,
            // which is enough for a global destination.
            var addr = new SockaddrIn6 { Family = 23 /* AF_INET6 */, Addr = destination.GetAddressBytes() };
            // A nonzero return is a Win32 error, for example no route, and gives null.
            return GetBestInterfaceEx(ref addr, out var idx) == 0 ? (int?)idx : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// <summary>Adapter families that claim sockets and then move traffic outside the managed routes.</summary>
    private static readonly string[] VpnHints =
    [
        "vpn", "openvpn", "wireguard", "wintun", "tap-windows", "nordlynx", "proton",
        "mullvad", "tailscale", "zerotier", "expressvpn", "private internet access",
    ];

    /// <summary>
    /// A connected VPN that is not the one we manage: another adapter that is up and whose name or
    /// description matches a known VPN family. Returns the friendly name for the banner.
    /// </summary>
    internal static string? OtherVpnUp(IEnumerable<NetworkInterface> nics, NetworkInterface? ownTun)
    {
        // Matches are plain substrings in the name or description, so the short hint "vpn" also
        // catches many vendors not listed. The first adapter to match wins.
        var other = nics.FirstOrDefault(n => n != ownTun && n.OperationalStatus == OperationalStatus.Up
            && VpnHints.Any(h => n.Description.Contains(h, StringComparison.OrdinalIgnoreCase)
                           || n.Name.Contains(h, StringComparison.OrdinalIgnoreCase)));
        if (other is null) return null;

        // "Fortinet SSL VPN Virtual Ethernet Adapter (VPN1 for general/)" is more use in a banner
        // than the bare class name. Keep what follows the last " for " when there is one.
        var d = other.Description;
        var cut = d.LastIndexOf(" for ", StringComparison.OrdinalIgnoreCase);
        // Adding 5 skips " for " itself. With "A for B for C", LastIndexOf keeps "C".
        return cut < 0 ? d : d[(cut + 5)..];
    }

    /// <summary>The wifi SSID, or null when there is no wifi or it is disabled.</summary>
    public static string? ReadSsid()
    {
        var (code, output) = ProcessRunner.Run("netsh", "wlan show interfaces", Environment.SystemDirectory, timeoutMs: 5000);
        // A nonzero exit, for example when the WLAN service is off, counts as having no SSID.
        if (code != 0) return null;
        // The regex is anchored at line start with optional spaces, so it matches "SSID" but not
        // the "BSSID" line. Only the first SSID line found is returned.
        var m = SsidLine().Match(output);
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    private static IPv4InterfaceProperties? TryV4(NetworkInterface? nic)
    {
        if (nic is null) return null;
        try { return nic.GetIPProperties().GetIPv4Properties(); }
        catch (NetworkInformationException) { return null; }
    }

    private static bool HasV4Gateway(NetworkInterface n) =>
        n.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                                                      && !g.Address.Equals(IPAddress.Any));

    [GeneratedRegex(@"^\s*SSID\s*:\s*(.+)$", RegexOptions.Multiline)]
    private static partial Regex SsidLine();
}

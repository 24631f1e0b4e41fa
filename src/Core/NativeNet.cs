using System.Net;
using System.Runtime.InteropServices;

namespace TunMon.Core;

/// <summary>
/// The Windows network calls that .NET doesn't wrap: which interface the kernel would route an IPv4
/// destination through now, and telling WinINet that the proxy settings changed. Both do nothing
/// where the library isn't there.
/// </summary>
public static class NativeNet
{
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    [DllImport("iphlpapi.dll")]
    private static extern int GetBestInterface(uint dwDestAddr, out uint pdwBestIfIndex);

    [DllImport("wininet.dll")]
    private static extern bool InternetSetOption(nint hInternet, int dwOption, nint lpBuffer, int dwBufferLength);

    /// <summary>The interface index for <paramref name="destination"/> (IPv4), or null when the call fails.</summary>
    public static int? BestInterfaceIndex(IPAddress destination)
    {
        try
        {
            // The address goes in network byte order, which is how its bytes already lie in memory.
            var addr = BitConverter.ToUInt32(destination.GetAddressBytes(), 0);
            return GetBestInterface(addr, out var idx) == 0 ? (int)idx : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { return null; }
    }

    /// <summary>Makes running programs re-read the proxy settings after the registry changed.</summary>
    public static void RefreshInternetSettings()
    {
        try
        {
            InternetSetOption(0, InternetOptionSettingsChanged, 0, 0);
            InternetSetOption(0, InternetOptionRefresh, 0, 0);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }
}

/*
 * Decides which of this computer's addresses a phone on the same network can reach: loopback,
 * link-local, VPN tunnel and virtual interfaces are left out, and en0 (the Mac's built-in Wi-Fi or
 * Ethernet) comes first. It also tells whether a connection arrived on a tunnel, and words the
 * "Phone can't connect?" help.
 */
using System.Net;
using System.Text;

namespace MeetingControl.Services;

/// <summary>Address choices and connection help for the host's network.</summary>
public static class NetworkDiagnosis
{
    static readonly string[] TunnelPrefixes = ["utun", "tun", "tap", "ppp", "ipsec", "wg"];
    static readonly string[] VirtualPrefixes = ["bridge", "vmnet", "vboxnet", "docker", "awdl", "llw"];

    /// <summary>The addresses a phone can reach, best first (en0 first, then in the given order).</summary>
    public static IReadOnlyList<string> PreferredMacAddresses(IEnumerable<(string InterfaceName, string Address)> interfaces) =>
        interfaces
            .Where(i => IsReachable(i.InterfaceName, i.Address))
            .OrderBy(i => i.InterfaceName == "en0" ? 0 : 1)
            .Select(i => i.Address)
            .Distinct()
            .ToList();

    /// <summary>True when <paramref name="localAddress"/> belongs to a tunnel or VPN interface of the list.</summary>
    public static bool ArrivedOnTunnel(IEnumerable<(string InterfaceName, string Address)> interfaces, string? localAddress)
    {
        var local = Normalize(localAddress);
        return local is not null &&
               interfaces.Any(i => HasPrefix(i.InterfaceName, TunnelPrefixes) && Normalize(i.Address) == local);
    }

    /// <summary>The "Phone can't connect?" text naming the addresses.</summary>
    public static string HostHelpText(IEnumerable<string> addresses)
    {
        var list = addresses.ToList();
        var text = new StringBuilder("Phone can't connect?\n\n");
        text.AppendLine(list.Count == 0
            ? "This computer has no network address. Connect it to Wi-Fi or Ethernet first."
            : $"This computer's address: {string.Join(", ", list)}");
        text.AppendLine();
        text.AppendLine("• Put the phone on the same Wi-Fi network as this computer.");
        text.AppendLine("• Turn off VPN on both: connections through a VPN are refused.");
        text.Append("• If a firewall asks, allow incoming connections for this app.");
        return text.ToString();
    }

    static bool IsReachable(string name, string address) =>
        IPAddress.TryParse(address, out var ip) && !IPAddress.IsLoopback(ip) && !ip.IsIPv6LinkLocal &&
        !address.StartsWith("169.254.", StringComparison.Ordinal) &&
        !HasPrefix(name, TunnelPrefixes) && !HasPrefix(name, VirtualPrefixes);

    static bool HasPrefix(string name, string[] prefixes) =>
        prefixes.Any(p => name.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    /// <summary>The address as text, an IPv4 address mapped into IPv6 (a dual-stack listener's view) as plain IPv4.</summary>
    static string? Normalize(string? address) =>
        IPAddress.TryParse(address, out var ip)
            ? (ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip).ToString()
            : null;
}

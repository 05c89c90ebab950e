/*
 * The addresses offered to a phone and the refusal of connections that came through a VPN (the rule
 * the server's connection middleware asks of each connection).
 */
using MeetingControl.Services;
using Xunit;

namespace MeetingControl.Tests;

public class NetworkDiagnosisTests
{
    static readonly (string, string)[] Interfaces =
    [
        ("lo0", "127.0.0.1"), ("bridge100", "192.168.64.1"), ("en1", "10.0.0.5"),
        ("utun3", "10.8.0.2"), ("en0", "192.168.1.20"), ("en5", "169.254.3.3"),
    ];

    [Fact]
    public void PreferredMacAddresses_leaves_out_unreachable_interfaces_and_puts_en0_first()
    {
        Assert.Equal(["192.168.1.20", "10.0.0.5"], NetworkDiagnosis.PreferredMacAddresses(Interfaces));
    }

    [Theory]
    [InlineData("10.8.0.2", true)]
    [InlineData("::ffff:10.8.0.2", true)] // a dual-stack listener's view of the same address
    [InlineData("192.168.1.20", false)]
    [InlineData(null, false)]
    public void ArrivedOnTunnel_flags_only_a_tunnel_interface_address(string? local, bool tunnel)
    {
        Assert.Equal(tunnel, NetworkDiagnosis.ArrivedOnTunnel(Interfaces, local));
    }

    [Fact]
    public void HostHelpText_names_the_addresses_or_says_there_is_none()
    {
        Assert.Contains("192.168.1.20, 10.0.0.5", NetworkDiagnosis.HostHelpText(["192.168.1.20", "10.0.0.5"]));
        Assert.Contains("no network address", NetworkDiagnosis.HostHelpText([]));
    }
}

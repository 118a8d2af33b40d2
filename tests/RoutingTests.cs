/*
 * Tests Routing's static helpers: which addresses count as usable, strict dotted-quad parsing, the
 * owner-checked announcement format, and choosing a LAN or public address for a peer.
 */
using System.Net;
using SakuraDirectConnect;
using Xunit;

namespace Tests;

public class RoutingTests
{
    [Theory]
    [InlineData("100.64.0.1", true)]
    [InlineData("169.253.255.255", true)]
    [InlineData("223.255.255.255", true)]
    [InlineData("0.1.2.3", false)]
    [InlineData("127.0.0.1", false)]
    [InlineData("169.254.1.1", false)]
    [InlineData("224.0.0.1", false)]
    [InlineData("240.0.0.1", false)]
    [InlineData("255.255.255.255", false)]
    [InlineData("2001:db8::1", false)]
    public void IsUsable(string address, bool usable) =>
        Assert.Equal(usable, Routing.IsUsable(IPAddress.Parse(address)));

    /// <summary>
    /// Only four plain decimal parts of 0 to 255 pass. Short forms, hex, leading zeros, extra or
    /// missing parts, whitespace, fullwidth digits, empty and null all fail.
    /// </summary>
    [Theory]
    [InlineData("0.0.0.0", true)]
    [InlineData("255.255.255.255", true)]
    [InlineData("10.1", false)]
    [InlineData("0x7f.0.0.1", false)]
    [InlineData("010.0.0.1", false)]
    [InlineData("256.1.1.1", false)]
    [InlineData("1234.1.1.1", false)]
    [InlineData("1.2.3.4.5", false)]
    [InlineData("1.2.3.", false)]
    [InlineData(" 1.2.3.4", false)]
    [InlineData("１.2.3.4", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void TryIPv4IsStrict(string? text, bool valid)
    {
        Assert.Equal(valid, Routing.TryIPv4(text, out IPAddress? address));
        // A valid parse round-trips to exactly the input text.
        if (valid) Assert.Equal(text, address!.ToString());
    }

    /// <summary>
    /// Refused cases, each leaving advertised empty: self being the owner (5, 5), a stale owner, an
    /// unusable or non-strict address, a missing id prefix, and null.
    /// </summary>
    [Theory]
    [InlineData("5|203.0.113.7", 5, 5)]
    [InlineData("4|203.0.113.7", 5, 6)]
    [InlineData("5|127.0.0.1", 5, 6)]
    [InlineData("5|010.0.0.1", 5, 6)]
    [InlineData("203.0.113.7", 5, 6)]
    [InlineData(null, 5, 6)]
    public void TryAnnouncementRefusesAllButTheCurrentOwnersEncoding(string? data, ulong owner, ulong self)
    {
        Assert.False(Routing.TryAnnouncement(data, owner, self, out string advertised));
        Assert.Equal("", advertised);
    }

    [Fact]
    public void EncodeRoundTripsThroughTryAnnouncement()
    {
        // The full 64-bit Steam id survives encoding.
        Assert.True(Routing.TryAnnouncement(Routing.Encode(76561198000000001, "100.64.1.2"),
            76561198000000001, 2, out string advertised));
        Assert.Equal("100.64.1.2", advertised);
    }

    [Fact]
    public void AdvertiseGivesTheLanAddressInsideItsSubnetOnly()
    {
        var networks = new[]
        {
            new LocalNetwork(IPAddress.Parse("10.8.0.5"), IPAddress.Parse("255.255.0.0")),
            new LocalNetwork(IPAddress.Parse("192.168.1.10"), IPAddress.Parse("255.255.255.0")),
        };
        Assert.Equal("192.168.1.10", Routing.Advertise(IPAddress.Parse("192.168.1.77"), "203.0.113.7", networks));
        Assert.Equal("203.0.113.7", Routing.Advertise(IPAddress.Parse("192.168.2.77"), "203.0.113.7", networks));
    }
}

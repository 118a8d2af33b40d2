/*
 * Tests RoomLifecycle, built over the VirtualServer and EnetCodec types, which filters the
 * datagrams the virtual server accepts and retires guests when a new lobby appears. The
 * constructor clears the static sessions and rooms first, and AddSession records a session's
 * challenge and routes its sends into _sent.
 */
using System.Collections.Generic;
using RepoSteamTransport.Transport;
using SakuraDirectConnect;
using Xunit;

namespace Tests;

public class RoomLifecycleTests
{
    private readonly List<byte[]> _sent = new();
    private readonly RoomLifecycle _life;

    public RoomLifecycleTests()
    {
        VirtualServer.Sessions.Clear();
        VirtualServer.Rooms.Clear();
        _life = new RoomLifecycle(typeof(VirtualServer), typeof(EnetCodec), _ => { });
    }

    private void AddSession(string key, int challenge) =>
        VirtualServer.Sessions[key] = new VirtualServer.ClientSession { Challenge = challenge, Send = _sent.Add };

    /// <summary>
    /// An unknown peer is accepted only with a full connect. A truncated connect, other data or a
    /// ping is refused, while a known session may send other data. After ObserveHost then EndHost,
    /// only loopback:7777 is accepted.
    /// </summary>
    [Fact]
    public void AcceptFiltersUnknownPeersAndTheClosedRoom()
    {
        byte[] ping = new byte[24];
        ping[3] = 1; ping[12] = 5; ping[8] = 0x01; ping[9] = 0xAB; ping[10] = 0xCD; ping[11] = 0xEF;
        byte[] data = PluginTests.Connect(7);
        data[12] = 6;
        AddSession("udp:known", 7);

        Assert.True(_life.Accept("udp:new", PluginTests.Connect(7)));
        Assert.False(_life.Accept("udp:new", data));
        Assert.False(_life.Accept("udp:new", PluginTests.Connect(7)[..12]));
        Assert.True(_life.Accept("udp:known", data));
        Assert.False(_life.Accept("udp:probe", ping));

        _life.ObserveHost(9);
        _life.EndHost();
        Assert.True(_life.Accept("loopback:7777", data));
        Assert.False(_life.Accept("loopback:7778", data));
        Assert.False(_life.Accept("udp:new", PluginTests.Connect(7)));
    }

    /// <summary>
    /// ObserveHost keeps only loopback:7777 and clears rooms. All three datagrams sent carry 0x34,
    /// the low byte of the guest's challenge 0x1234, at offset 11. That challenge is then refused,
    /// while a new one is accepted.
    /// </summary>
    [Fact]
    public void NewLobbyKeepsTheMasterSessionAndRetiresGuests()
    {
        AddSession("loopback:7777", 1);
        AddSession("loopback:7778", 2);
        AddSession("udp:guest", 0x1234);
        VirtualServer.Rooms["room"] = new object();

        _life.ObserveHost(9);

        Assert.Equal(new[] { "loopback:7777" }, VirtualServer.Sessions.Keys);
        Assert.Empty(VirtualServer.Rooms);
        Assert.Equal(3, _sent.Count);
        Assert.All(_sent, d => Assert.Equal((byte)0x34, d[11]));
        Assert.False(_life.Accept("udp:guest", PluginTests.Connect(0x1234)));
        Assert.True(_life.Accept("udp:guest", PluginTests.Connect(0x5678)));
    }
}

/*
 * Integration tests load the real Plugin through Loaded, which writes a cfg file into a fresh temp
 * config folder, marks the Steam client valid with a chosen id, installs a new lobby as current,
 * clears VirtualServer sessions and rooms, and sends Awake. Dispose sends OnDestroy and deletes
 * the folder. Tests then drive Update and inspect the lobby's announcement data,
 * ModConfig.ResolveTargetAddress, SdrFabric's advertised IP and VirtualServer state. Test
 * parallelization is disabled because all of these are shared static state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BepInEx;
using RepoSteamTransport;
using RepoSteamTransport.Transport;
using SakuraDirectConnect;
using Steamworks;
using Steamworks.Data;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Loads the real Plugin as the loader does: a fresh cfg folder and lobby, then Awake.</summary>
internal sealed class Loaded : IDisposable
{
    /// <summary>
    /// Pre-incremented for each Loaded, so every run gets a lobby id not used before, starting at
    /// 901.
    /// </summary>
    private static ulong _lastLobby = 900;
    internal readonly Plugin Mod;
    internal readonly Lobby Lobby;

    /// <summary>
    /// Owner and self default to the same id, so the local player is host. Passing owner 2002 makes
    /// it a guest.
    /// </summary>
    internal Loaded(string cfg, ulong owner = 1001, ulong self = 1001)
    {
        // The config path must be set before the cfg is written and before Awake, so the plugin
        // reads this file.
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), cfg);
        SteamClient.IsValid = true;
        SteamClient.SteamId = new SteamId { Value = self };
        Lobby = new Lobby(++_lastLobby, owner);
        SteamLobbyManager.Current = Lobby;
        VirtualServer.Sessions.Clear();
        VirtualServer.Rooms.Clear();
        Mod = new Plugin();
        // Unity's SendMessage calls the method by name, as the engine would.
        Mod.SendMessage("Awake");
    }

    public void Dispose()
    {
        // OnDestroy runs before the folder it read from is deleted.
        Mod.SendMessage("OnDestroy");
        Directory.Delete(Paths.ConfigPath, true);
    }
}

public class PluginTests
{
    /// <summary>
    /// Lobby data key that holds the encoded announcement.
    /// </summary>
    private const string Key = "sakura_direct_v1";
    private const string Host = "[Host]\nHostIPv4 = 203.0.113.7\n";
    /// <summary>
    /// Turns LAN discovery off, so a guest uses the announcement directly.
    /// </summary>
    private const string NoLan = "[Client]\nPreferLAN = false\n";

    /// <summary>
    /// A single-command datagram carrying the given challenge, used as a guest's connect request.
    /// The command bytes are passed through unchanged.
    /// </summary>
    internal static byte[] Connect(int challenge) => EnetCodec.BuildDatagram(0x0FFF, 0, challenge,
        new List<byte[]> { new byte[] { 2, 0xFF, 0, 1, 0, 0, 0, 12, 0, 0, 0, 1 } });

    /// <summary>
    /// The first Update publishes the encoded owner id and IP. A malformed HostIPv4 clears an
    /// announcement already in the lobby rather than leaving it in place.
    /// </summary>
    [Fact]
    public void HostPublishesItsAddressAndNothingForAMistake()
    {
        using (var run = new Loaded(Host))
        {
            run.Mod.SendMessage("Update");
            Assert.Equal(Routing.Encode(1001, "203.0.113.7"), run.Lobby.GetData(Key));
        }
        using (var run = new Loaded("[Host]\nHostIPv4 = http://x\n"))
        {
            run.Lobby.SetData(Key, Routing.Encode(1001, "203.0.113.7"));
            run.Mod.SendMessage("Update");
            Assert.Equal("", run.Lobby.GetData(Key));
        }
    }

    /// <summary>
    /// Awake alone leaves the advertised address unchanged. Only Update in host state replaces it
    /// with the configured IP.
    /// </summary>
    [Fact]
    public void HostAdvertisesItsAddressOnlyWithHostState()
    {
        var outside = IPAddress.Parse("198.51.100.20");
        string original = SdrFabric.ResolveAdvertiseIp(outside);
        using var run = new Loaded(Host);
        Assert.Equal(original, SdrFabric.ResolveAdvertiseIp(outside));
        run.Mod.SendMessage("Update");
        Assert.Equal("203.0.113.7", SdrFabric.ResolveAdvertiseIp(outside));
    }

    /// <summary>
    /// Routes in order: with no announcement, the owner's Steam id as text; with LAN off, the
    /// announced IP; with the empty config, which leaves LAN on, the reply to a UDP query sent to
    /// LanDiscovery.Endpoint.
    /// </summary>
    [Fact]
    public async Task GuestRoutesToAnnouncementLanAnswerOrOwner()
    {
        using (var run = new Loaded(NoLan, owner: 2002))
        {
            Assert.Equal("2002", ModConfig.ResolveTargetAddress());
            run.Lobby.SetData(Key, Routing.Encode(2002, "203.0.113.7"));
            Assert.Equal("203.0.113.7", ModConfig.ResolveTargetAddress());
        }
        using var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        // Discovery is pointed at a loopback socket on a port the OS picks. The socket replies
        // with the LAN address only when the query text is the owner id.
        LanDiscovery.Endpoint = (IPEndPoint)responder.Client.LocalEndPoint!;
        Task answer = Task.Run(async () =>
        {
            UdpReceiveResult query = await responder.ReceiveAsync();
            string reply = Encoding.ASCII.GetString(query.Buffer) == "2002" ? "10.1.2.3" : "wrong owner";
            await responder.SendAsync(Encoding.ASCII.GetBytes(reply), query.RemoteEndPoint);
        });
        using (var run = new Loaded("", owner: 2002))
        {
            run.Lobby.SetData(Key, Routing.Encode(2002, "203.0.113.7"));
            Assert.Equal("10.1.2.3", ModConfig.ResolveTargetAddress());
        }
        // Surfaces any failure inside the responder task.
        await answer;
    }

    /// <summary>
    /// A guest session and a room are set up first. Leaving must send three datagrams, all with 4
    /// at offset 12, empty sessions, rooms and the announcement, make the lobby unjoinable, and
    /// ignore the same connect afterwards.
    /// </summary>
    [Fact]
    public void HostLeavingDisconnectsGuestsAndClosesTheLobby()
    {
        using var run = new Loaded(Host);
        run.Mod.SendMessage("Update");
        var sent = new List<byte[]>();
        VirtualServer.HandleClientDatagram("udp:guest", Connect(0x1234), sent.Add, "guest");
        VirtualServer.Rooms["room"] = new object();
        sent.Clear();

        SteamLobbyManager.LeaveLobby();

        Assert.Equal(3, sent.Count);
        Assert.All(sent, d => Assert.Equal(4, d[12]));
        Assert.Empty(VirtualServer.Sessions);
        Assert.Empty(VirtualServer.Rooms);
        Assert.Equal("", run.Lobby.GetData(Key));
        Assert.False(run.Lobby.Joinable);
        VirtualServer.HandleClientDatagram("udp:guest", Connect(0x1234), sent.Add, "guest");
        Assert.Empty(VirtualServer.Sessions);
    }

    [Fact]
    public void UnloadRestoresTheOriginalTarget()
    {
        // Not in a using block, because the test disposes it midway and checks the state
        // afterwards.
        var run = new Loaded(NoLan, owner: 2002);
        run.Lobby.SetData(Key, Routing.Encode(2002, "203.0.113.7"));
        Assert.Equal("203.0.113.7", ModConfig.ResolveTargetAddress());
        run.Dispose();
        Assert.Equal("2002", ModConfig.ResolveTargetAddress());
        // Unloading removes the Harmony prefix on ResolveTargetAddress, so the owner id is
        // returned again.
        Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(typeof(ModConfig).GetMethod("ResolveTargetAddress")!)!.Prefixes);
    }

    /// <summary>
    /// With Enabled false, Update publishes nothing. As guest 2002, an announcement from owner 1001
    /// is ignored, and the target stays "1001".
    /// </summary>
    [Fact]
    public void SwitchedOffPublishesNothingAndKeepsTheOriginalTarget()
    {
        using var run = new Loaded("[General]\nEnabled = false\n" + Host + NoLan);
        run.Mod.SendMessage("Update");
        Assert.Equal("", run.Lobby.GetData(Key));
        run.Lobby.SetData(Key, Routing.Encode(1001, "203.0.113.7"));
        SteamClient.SteamId = new SteamId { Value = 2002 };
        Assert.Equal("1001", ModConfig.ResolveTargetAddress());
    }
}

// Plays the host's part for the real Plugin on the stand-ins in stubs/: the loader and the game's
// frames, a Steam lobby with a host and a guest, and a guest reaching the host's server.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using BepInEx;
using RepoSteamTransport;
using RepoSteamTransport.Transport;
using SakuraDirectConnect;
using Steamworks;
using Steamworks.Data;

const string Key = "sakura_direct_v1";
var host = new SteamId { Value = 76561190000000001 };
var guest = new SteamId { Value = 76561190000000002 };

// 1. The player's config, the host signed in, and a lobby the host owns.
Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "sakura-example-" + Environment.ProcessId);
Directory.CreateDirectory(Paths.ConfigPath);
if (args.Length > 0)
    File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), "[Host]\nHostIPv4 = " + args[0] + "\n");
Console.WriteLine("HostIPv4 setting: " + (args.Length > 0 ? args[0] : "(empty)"));
SteamClient.IsValid = true;
SteamClient.SteamId = host;
var lobby = new Lobby(109775240000000001, host.Value);
SteamLobbyManager.Current = lobby;

// 2. The loader creates the plug-in and sends it Awake.
var plugin = new Plugin();
plugin.SendMessage("Awake");

// 3. One frame each 100 ms until the announcement is published or 6 s have passed.
var clock = Stopwatch.StartNew();
while (lobby.GetData(Key).Length == 0 && clock.ElapsedMilliseconds < 6000) Frame();
Console.WriteLine(lobby.GetData(Key) is { Length: > 0 } published
    ? "Lobby announcement: " + published : "No announcement was published.");

// 4. The address the host advertises to a peer inside its first local network and to one outside.
UnicastIPAddressInformation? local = NetworkInterface.GetAllNetworkInterfaces()
    .Where(a => a.OperationalStatus == OperationalStatus.Up && a.NetworkInterfaceType != NetworkInterfaceType.Loopback)
    .SelectMany(a => a.GetIPProperties().UnicastAddresses)
    .FirstOrDefault(u => u.Address.AddressFamily == AddressFamily.InterNetwork);
if (local != null)
{
    byte[] inside = local.Address.GetAddressBytes();
    inside[3] ^= 1;
    var lanPeer = new IPAddress(inside);
    Console.WriteLine($"Advertised to LAN peer {lanPeer}: " + SdrFabric.ResolveAdvertiseIp(lanPeer));
}
Console.WriteLine("Advertised to outside peer 198.51.100.20: " + SdrFabric.ResolveAdvertiseIp(IPAddress.Parse("198.51.100.20")));

// 5. The guest's view. One process plays both sides, so the plug-in, seeing a client that is not
// the owner, ends its own host session here, as it does on any guest.
SteamClient.SteamId = guest;
Console.WriteLine("Guest connects to: " + ModConfig.ResolveTargetAddress());

// 6. Back as the host, whose next frames open the host session again; a guest's connect arrives.
SteamClient.SteamId = host;
for (int i = 0; i < 6; i++) Frame();
var received = new List<byte[]>();
byte[] connect = EnetCodec.BuildDatagram(0x0FFF, Environment.TickCount, 0x1234_5678,
    new List<byte[]> { new byte[] { 2, 0xFF, 0, 1, 0, 0, 0, 12, 0, 0, 0, 1 } });
VirtualServer.HandleClientDatagram("udp:198.51.100.20:50000", connect, received.Add, "198.51.100.20:50000");
Console.WriteLine($"Server sessions: {VirtualServer.Sessions.Count}; guest was sent {Describe(received)}");

// 7. The host leaves the lobby.
received.Clear();
SteamLobbyManager.LeaveLobby();
Console.WriteLine($"After leaving: announcement \"{lobby.GetData(Key)}\", joinable {lobby.Joinable}, " +
    $"guest received {received.Count} notices: {Describe(received)}");

// 8. The plug-in is unloaded.
plugin.SendMessage("OnDestroy");
Directory.Delete(Paths.ConfigPath, true);

void Frame()
{
    plugin.SendMessage("Update");
    Thread.Sleep(100);
}

static string Describe(List<byte[]> datagrams) => string.Join(", ", datagrams.Select(d =>
    d.Length > 12 ? d[12] switch { 3 => "verify-connect", 4 => "disconnect", var t => "command " + t } : "empty"));

// Stand-in for the Steam P2P transport plug-in's relay server, packet codec, advertised address and
// LAN discovery: small working versions of the members that the plug-in patches and calls.
namespace RepoSteamTransport.Transport;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

public static class SdrFabric
{
    /// <summary>The first up, non-loopback adapter's IPv4 address, else the loopback address.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string ResolveAdvertiseIp(IPAddress peer)
    {
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    return unicast.Address.ToString();
        }
        return IPAddress.Loopback.ToString();
    }
}

public static class VirtualServer
{
    public static readonly object Lock = new();
    public static readonly Dictionary<string, ClientSession> Sessions = new();
    /// <summary>Room name to room; filled by whoever opens a room.</summary>
    public static readonly Dictionary<string, object> Rooms = new();
    private static int _nextPeerId;

    public sealed class ClientSession
    {
        public int PeerId;
        public int Challenge;
        public Action<byte[]>? Send;
    }

    /// <summary>
    /// A connect datagram (command type 2 at byte 12) from a new key opens a session with the
    /// challenge of bytes 8-11 and is answered with a verify-connect command (type 3).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HandleClientDatagram(string key, byte[] packet, Action<byte[]> send, string remote)
    {
        lock (Lock)
        {
            if (Sessions.ContainsKey(key) || packet.Length < 13 || packet[12] != 2) return;
            var session = new ClientSession
            {
                PeerId = _nextPeerId++,
                Challenge = BinaryPrimitives.ReadInt32BigEndian(packet.AsSpan(8)),
                Send = send,
            };
            Sessions[key] = session;
            send(EnetCodec.BuildDatagram(session.PeerId, Environment.TickCount, session.Challenge,
                new List<byte[]> { EnetCodec.Command(3) }));
        }
    }

    /// <summary>The stand-in queues nothing, so a pump only takes the lock.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void PumpSessions()
    {
        lock (Lock) { }
    }
}

public static class EnetCodec
{
    /// <summary>
    /// A 12-byte header (peer id in 2 bytes, flags 0, command count, sent time, challenge; all
    /// big-endian) followed by the commands.
    /// </summary>
    public static byte[] BuildDatagram(int peerId, int sentTime, int challenge, List<byte[]> commands)
    {
        int length = 12;
        foreach (byte[] command in commands) length += command.Length;
        var packet = new byte[length];
        BinaryPrimitives.WriteUInt16BigEndian(packet, (ushort)peerId);
        packet[3] = (byte)commands.Count;
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(4), sentTime);
        BinaryPrimitives.WriteInt32BigEndian(packet.AsSpan(8), challenge);
        int at = 12;
        foreach (byte[] command in commands) { command.CopyTo(packet, at); at += command.Length; }
        return packet;
    }

    public static byte[] BuildDisconnect() => Command(4);

    /// <summary>Type, channel 0xFF, flags, reserved, length 12 (4 bytes), reliable sequence 0.</summary>
    internal static byte[] Command(byte type) => new byte[] { type, 0xFF, 0, 0, 0, 0, 0, 12, 0, 0, 0, 0 };
}

public static class LanDiscovery
{
    /// <summary>Where the owner id is asked for; the stand-in asks this machine instead of the LAN.</summary>
    public static IPEndPoint Endpoint { get; set; } = new(IPAddress.Loopback, 7780);

    /// <summary>The first reply's text to the owner id, or null when none comes in time.</summary>
    public static string? FindHost(ulong ownerId, int timeoutMs)
    {
        using var udp = new UdpClient(AddressFamily.InterNetwork);
        udp.Client.ReceiveTimeout = timeoutMs;
        byte[] query = Encoding.ASCII.GetBytes(ownerId.ToString(CultureInfo.InvariantCulture));
        udp.Send(query, query.Length, Endpoint);
        try
        {
            IPEndPoint? from = null;
            return Encoding.ASCII.GetString(udp.Receive(ref from));
        }
        catch (SocketException) { return null; }
    }
}

/*
 * Reaches into the transport's virtual server by reflection: its static lock, session and room
 * dictionaries, session fields, and the codec's packet builders. Harmony prefixes on
 * HandleClientDatagram and PumpSessions hold gate for the whole original call, and the Unlock
 * finalizer releases it. ObserveHost and EndHost also take gate before Clear takes the server
 * lock, so sessions are never cleared mid-call. Accept judges each datagram using the closed flag
 * and the retired map that Clear fills.
 */
namespace SakuraDirectConnect;

using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using HarmonyLib;

/// <summary>
/// Room/session boundary for an owner's host lifecycle.  The lobby
/// id advances only when this client becomes Steam lobby owner again, so guest
/// disconnects cannot disturb another player's room.  Owner exit releases
/// every stale room independently of the game's asynchronous UI teardown.
/// </summary>
internal sealed class RoomLifecycle
{
    internal static RoomLifecycle? Current;
    private readonly object serverLock;
    private readonly IDictionary sessions;
    private readonly IDictionary rooms;
    private readonly FieldInfo peerId;
    private readonly FieldInfo challenge;
    private readonly FieldInfo send;
    private readonly MethodInfo disconnect;
    private readonly MethodInfo datagram;
    private readonly Action<string> log;
    private readonly object gate = new();
    /// <summary>
    /// Maps a session key to the challenge id it had when cleared. A later packet from that key
    /// with the same id is refused, while a new challenge id is let through.
    /// </summary>
    private readonly Dictionary<string, int> retired = new();
    private ulong lobbyId;
    private bool closed;

    /// <summary>
    /// Any missing member throws out of the constructor, which aborts Awake and disables the
    /// extension.
    /// </summary>
    internal RoomLifecycle(Type server, Type codec, Action<string> logger)
    {
        log = logger;
        serverLock = Field(server, "Lock").GetValue(null)!;
        sessions = (IDictionary)Field(server, "Sessions").GetValue(null)!;
        rooms = (IDictionary)Field(server, "Rooms").GetValue(null)!;
        Type session = server.GetNestedType("ClientSession", BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMemberException("ClientSession");
        peerId = Field(session, "PeerId");
        challenge = Field(session, "Challenge");
        send = Field(session, "Send");
        disconnect = Method(codec, "BuildDisconnect", Type.EmptyTypes);
        datagram = Method(codec, "BuildDatagram", new[] { typeof(int), typeof(int), typeof(int), typeof(List<byte[]>) });
    }

    internal static FieldInfo Field(Type t, string name) =>
        t.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance)
        ?? throw new MissingFieldException(t.FullName, name);

    internal static MethodInfo Method(Type t, string name, Type[] args) =>
        t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance,
            null, args, null) ?? throw new MissingMethodException(t.FullName, name);

    /// <summary>
    /// Current is set before patching, so hooks that fire immediately find this instance. Both
    /// server hooks pair a lock-taking prefix with Unlock as finalizer, which Harmony runs even
    /// when the original throws.
    /// </summary>
    internal void Install(HarmonyLib.Harmony harmony, Type server, Type lobbyManager)
    {
        MethodInfo datagram = Method(server, "HandleClientDatagram",
            new[] { typeof(string), typeof(byte[]), typeof(Action<byte[]>), typeof(string) });
        MethodInfo pump = Method(server, "PumpSessions", Type.EmptyTypes);
        MethodInfo leave = Method(lobbyManager, "LeaveLobby", Type.EmptyTypes);
        Current = this;
        harmony.Patch(datagram, prefix: new HarmonyMethod(typeof(RoomLifecycle), nameof(DatagramPrefix)),
            finalizer: new HarmonyMethod(typeof(RoomLifecycle), nameof(Unlock)));
        harmony.Patch(pump, prefix: new HarmonyMethod(typeof(RoomLifecycle), nameof(LockPump)),
            finalizer: new HarmonyMethod(typeof(RoomLifecycle), nameof(Unlock)));
        harmony.Patch(leave, prefix: new HarmonyMethod(typeof(Plugin), "BeforeLeaveLobby"));
    }

    /// <summary>
    /// A new nonzero lobby id clears the previous rooms but keeps the loopback:7777 session, then
    /// reopens acceptance.
    /// </summary>
    internal void ObserveHost(ulong id)
    {
        lock (gate)
        {
            if (id == 0 || id == lobbyId) return;
            Clear("starting a new host lobby", preserveMaster: true);
            lobbyId = id; closed = false;
        }
    }

    internal void EndHost()
    {
        lock (gate)
        {
            if (lobbyId == 0) return;
            closed = true; lobbyId = 0;
            Clear("host left; disconnecting all remaining players");
        }
    }

    /// <summary>
    /// The caller must hold gate, since retired is written here. For each non-loopback session, it
    /// records the challenge and builds a disconnect framed with the session's peer id, the current
    /// tick count and that challenge, then sends it three times. A failed send is logged and the
    /// loop continues.
    /// </summary>
    private void Clear(string reason, bool preserveMaster = false)
    {
        lock (serverLock)
        {
            int sessionCount = sessions.Count, roomCount = rooms.Count;
            foreach (DictionaryEntry entry in sessions)
            {
                string key = (string)entry.Key; object value = entry.Value;
                int id = (int)challenge.GetValue(value)!;
                if (key.StartsWith("loopback:", StringComparison.Ordinal)) continue;
                retired[key] = id;
                try
                {
                    byte[] packet = (byte[])disconnect.Invoke(null, null)!;
                    byte[] framed = (byte[])datagram.Invoke(null,
                        new object[] { peerId.GetValue(value)!, Environment.TickCount, id, new List<byte[]> { packet } })!;
                    var action = (Action<byte[]>)send.GetValue(value)!;
                    for (int i = 0; i < 3; i++) action?.Invoke(framed);
                }
                catch (Exception ex) { log("Disconnect notice failed for " + key + ": " + ex.GetBaseException().Message); }
            }
            // When preserveMaster is set, the master loopback session is captured before the clear
            // and restored after it.
            object? master = preserveMaster ? sessions["loopback:7777"] : null;
            sessions.Clear();
            if (master != null) sessions["loopback:7777"] = master;
            rooms.Clear();
            log("Room cleanup: " + reason + "; removed " + roomCount + " rooms and " + sessionCount + " sessions.");
        }
    }

    /// <summary>
    /// Expects gate to be held, as DatagramPrefix ensures. Loopback keys pass unless closed, when
    /// only loopback:7777 passes. Other keys are refused while closed or when the packet is under
    /// 12 bytes.
    /// </summary>
    internal bool Accept(string key, byte[] packet)
    {
        if (key.StartsWith("loopback:", StringComparison.Ordinal)) return !closed || key == "loopback:7777";
        if (closed) return false;
        if (packet == null || packet.Length < 12) return false;
        // Bytes 8 to 11 form a big-endian int that is compared with the retired challenge. For
        // example, bytes 00 00 01 02 give 258.
        int id = (packet[8] << 24) | (packet[9] << 16) | (packet[10] << 8) | packet[11];
        if (retired.TryGetValue(key, out int retiredId) && retiredId == id) return false;
        if (!sessions.Contains(key))
        {
            // A key with no existing session must also have at least 24 bytes, a nonzero byte 3
            // and byte 12 equal to 2.
            if (packet.Length < 24 || packet[3] == 0 || packet[12] != 2) return false;
        }
        return true;
    }

    /// <summary>
    /// gate is kept across the original call and handed to Unlock through __state. The server lock
    /// is held only while Accept runs. Returning false skips the original, which drops the
    /// datagram.
    /// </summary>
    private static bool DatagramPrefix(string __0, byte[] __1, ref object? __state)
    {
        RoomLifecycle? life = Current;
        if (life == null) return true;
        Monitor.Enter(life.gate);
        __state = life.gate;
        Monitor.Enter(life.serverLock);
        try { return life.Accept(__0, __1); }
        finally { Monitor.Exit(life.serverLock); }
    }
    private static void LockPump(ref object? __state)
    {
        RoomLifecycle? life = Current;
        if (life == null) return;
        Monitor.Enter(life.gate);
        __state = life.gate;
    }
    /// <summary>
    /// Releases gate only if a prefix took it, and returns the exception unchanged so Harmony
    /// rethrows it.
    /// </summary>
    private static Exception? Unlock(Exception? __exception, object? __state)
    { if (__state != null) Monitor.Exit(__state); return __exception; }
}

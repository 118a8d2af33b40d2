/*
 * Lets guests of the Steam P2P transport reach the host by an IP carried in Steam lobby metadata.
 * Awake patches that transport through reflection and Harmony. On the host, the timed TryGetLobby
 * call in Update fires LobbyPostfix, which resolves the configured address, keeps the
 * sakura_direct_v1 lobby entry in step and refreshes the HostState that AdvertisePrefix reads. On
 * guests, TargetPrefix turns that entry, or LAN discovery, into the target address. If any setup
 * step fails, _harmony stays null, so Update does nothing and Active stays false.
 */
namespace SakuraDirectConnect;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RepoSteamTransport;
using RepoSteamTransport.Transport;
using Steamworks.Data;
using UnityEngine;

[BepInPlugin(Guid, "Sakura Direct Connect", "0.1.2")]
[BepInDependency("local.repoversteam.transport")]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "pridanix.sakura.directconnect";
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    internal static Plugin? Instance;

    private ConfigEntry<bool>? _enabled;
    private ConfigEntry<string>? _hostIp;
    private ConfigEntry<bool>? _preferLan;
    private HarmonyLib.Harmony? _harmony;
    private RoomLifecycle? _lifecycle;
    private HostResolver _resolver = new();
    private float _nextTick;
    private float _nextNetworks;
    /// <summary>
    /// Guest route cache: the lobby, owner and announced address a selection was made for, plus
    /// when it expires. Any mismatch or expiry makes TargetPrefix select again.
    /// </summary>
    private ulong _routeLobby;
    private ulong _routeOwner;
    private string _routeAdvertised = "";
    private string _routeSelected = "";
    private long _routeExpires;
    private string _lastWarning = "";
    private string _lastRoute = "";
    private LocalNetwork[] _networks = Array.Empty<LocalNetwork>();
    /// <summary>
    /// Volatile, so AdvertisePrefix sees the latest snapshot without locking. It is replaced whole
    /// and never mutated, so a reader gets one consistent IP, network list and expiry.
    /// </summary>
    private volatile HostState? _hostState;

    internal sealed class HostState
    {
        internal readonly string HostIp;
        internal readonly LocalNetwork[] Networks;
        internal readonly long Expires;
        internal HostState(string ip, LocalNetwork[] networks, long expires)
        { HostIp = ip; Networks = networks; Expires = expires; }
    }

    /// <summary>
    /// Every method is resolved with its exact signature before anything is patched. A failure at
    /// any step, including inside RoomLifecycle, lands in the catch, which removes whatever patches
    /// were already applied.
    /// </summary>
    private void Awake()
    {
        Instance = this;
        _enabled = Config.Bind("General", "Enabled", true,
            "Enable this extension. Original REPO Steam P2P is still required.");
        _hostIp = Config.Bind("Host", "HostIPv4", "",
            "HOST ONLY: reachable IPv4 (public, LAN, VPN) OR domain, e.g. repo.example.com. No scheme, port or path. Legacy key name retained. DNS is resolved asynchronously to IPv4 once per lobby/config; restart the lobby after DNS changes. Cloudflare records must be DNS-only for ordinary direct UDP. Leave empty for the original transport.");
        _preferLan = Config.Bind("Client", "PreferLAN", true,
            "Try the original host-ID LAN discovery before using the advertised host IP. Guests need no IP settings.");
        try
        {
            MethodInfo target = RequireMethod(typeof(ModConfig), "ResolveTargetAddress", typeof(string),
                Type.EmptyTypes);
            MethodInfo advertise = RequireMethod(typeof(SdrFabric), "ResolveAdvertiseIp", typeof(string),
                new[] { typeof(IPAddress) });
            MethodInfo lobby = RequireMethod(typeof(ModConfig), "TryGetLobby", typeof(bool),
                new[] { typeof(Lobby).MakeByRefType() });
            _harmony = new HarmonyLib.Harmony(Guid);
            Assembly a = typeof(ModConfig).Assembly;
            Type virtualServer = a.GetType("RepoSteamTransport.Transport.VirtualServer", true)!;
            Type codec = a.GetType("RepoSteamTransport.Transport.EnetCodec", true)!;
            Type lobbyManager = FindType("SteamLobbyManager");
            _lifecycle = new RoomLifecycle(virtualServer, codec, message => Logger.LogInfo(message));
            _lifecycle.Install(_harmony, virtualServer, lobbyManager);
            _harmony.Patch(target,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(TargetPrefix)));
            _harmony.Patch(advertise,
                prefix: new HarmonyMethod(typeof(Plugin), nameof(AdvertisePrefix)));
            _harmony.Patch(lobby,
                postfix: new HarmonyMethod(typeof(Plugin), nameof(LobbyPostfix)));
            Logger.LogInfo("Sakura Direct Connect 0.1.2 loaded; host-exit room cleanup enabled. Original DLL unchanged. Tested API: Makfly REPO Steam P2P package 1.1.3.");
            if (!string.IsNullOrWhiteSpace(ModConfig.HostAddress?.Value))
                Logger.LogWarning("Original HostAddress is nonempty. Lobby auto-routing takes precedence in Steam lobbies; outside a lobby the original manual setting is preserved.");
        }
        catch (Exception ex)
        {
            _hostState = null;
            _harmony?.UnpatchSelf();
            _harmony = null;
            Logger.LogError("Extension disabled: incompatible original MOD API or patch failure. " + ex);
        }
    }

    /// <summary>
    /// Looks up static methods only, public or not, by exact parameter types. It also rejects a
    /// changed return type, so a changed signature throws here and Awake disables the extension.
    /// </summary>
    private static MethodInfo RequireMethod(Type type, string name, Type returns, Type[] args)
    {
        MethodInfo? m = type.GetMethod(name,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, args, null);
        if (m == null || m.ReturnType != returns) throw new MissingMethodException(type.FullName, name);
        return m;
    }

    private bool Active => _harmony != null && (_enabled?.Value ?? false) &&
        (ModConfig.Enabled?.Value ?? false);

    /// <summary>
    /// Runs its body at most every 0.5 s of unscaled time. The TryGetLobby call is itself patched,
    /// so LobbyPostfix runs on it and drives ObserveLobby; this timer keeps the host announcement
    /// and HostState refreshed.
    /// </summary>
    private void Update()
    {
        if (_harmony == null || Time.unscaledTime < _nextTick) return;
        _nextTick = Time.unscaledTime + 0.5f;
        Lobby lobby = default;
        try
        {
            if (Time.unscaledTime >= _nextNetworks)
            {
                _nextNetworks = Time.unscaledTime + 10f;
                _networks = ReadNetworks();
            }
            if (!ModConfig.TryGetLobby(ref lobby))
                ResetSession();
        }
        catch (Exception ex)
        {
            _hostState = null;
            WarnOnce("Lobby update failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Ends any hosted room and forgets HostState and the guest route cache. It also clears
    /// _lastRoute, so the next route message is logged again.
    /// </summary>
    private void ResetSession()
    {
        _lifecycle?.EndHost(); _hostState = null;
        _routeLobby = _routeOwner = 0; _routeAdvertised = _routeSelected = _lastRoute = ""; _routeExpires = 0;
    }

    /// <summary>
    /// Collects IPv4 address and mask pairs from adapters that are up and not loopback. It keeps
    /// only addresses that Routing.IsUsable accepts and that carry a mask.
    /// </summary>
    private static LocalNetwork[] ReadNetworks()
    {
        var list = new List<LocalNetwork>();
        foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (adapter.OperationalStatus != OperationalStatus.Up ||
                adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
            {
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork &&
                    Routing.IsUsable(unicast.Address) && unicast.IPv4Mask != null)
                    list.Add(new LocalNetwork(unicast.Address, unicast.IPv4Mask));
            }
        }
        return list.ToArray();
    }

    /// <summary>
    /// Host-side step after each successful TryGetLobby. Non-owners, including a lobby whose owner
    /// id is 0, only end hosting. For owners the announcement stays empty unless resolution is
    /// Ready, so a disabled plugin, an empty setting or a failed lookup removes any published
    /// entry.
    /// </summary>
    private void ObserveLobby(Lobby lobby)
    {
        if (!Steamworks.SteamClient.IsValid) { ResetSession(); return; }
        ulong owner = lobby.Owner.Id.Value;
        ulong self = Steamworks.SteamClient.SteamId.Value;
        if (owner == 0 || owner != self) { _lifecycle?.EndHost(); _hostState = null; return; }
        _lifecycle?.ObserveHost(lobby.Id.Value);
        string announcement = "";
        HostResolution resolution = Active
            ? _resolver.Poll(_hostIp!.Value, lobby.Id.Value)
            : new HostResolution(ResolutionStatus.Empty);
        if (resolution.Status == ResolutionStatus.Ready)
        {
            string configured = resolution.Ip;
            // The 5 s expiry is renewed on every 0.5 s poll. If polling stops, AdvertisePrefix
            // falls back to the original result within 5 s.
            _hostState = new HostState(configured, _networks, Clock.ElapsedMilliseconds + 5000);
            announcement = Routing.Encode(owner, configured);
        }
        else
        {
            _hostState = null;
            if (resolution.Status == ResolutionStatus.Failed) WarnOnce(resolution.Detail);
        }
        string current = lobby.GetData("sakura_direct_v1");
        // Metadata is written only when it differs, with null and empty treated as equal, so a
        // steady state costs one read per poll.
        if (current == announcement || (string.IsNullOrEmpty(current) && announcement.Length == 0))
            return;
        bool written = announcement.Length == 0
            ? lobby.DeleteData("sakura_direct_v1")
            : lobby.SetData("sakura_direct_v1", announcement);
        // A failed write is not recorded anywhere, so the next poll sees the old value and tries
        // again.
        if (written) Logger.LogInfo(announcement.Length == 0
            ? "Removed this lobby's direct-IP announcement."
            : "Published this host's direct IP: " + _hostState!.HostIp + " (UDP 7777/7778/7779).");
        else WarnOnce("Steam lobby metadata write failed; will retry.");
    }

    /// <summary>
    /// Postfix on ModConfig.TryGetLobby; __0 is the lobby that call produced. Any exception drops
    /// HostState, so the advertise hook reverts to the original.
    /// </summary>
    private static void LobbyPostfix(bool __result, Lobby __0)
    {
        Plugin? p = Instance;
        if (p == null) return;
        try
        {
            if (__result) p.ObserveLobby(__0);
            else p.ResetSession();
        }
        catch (Exception ex) { p._hostState = null; p.WarnOnce("Lobby metadata unavailable: " + ex.Message); }
    }

    /// <summary>
    /// Guest-side replacement for ResolveTargetAddress. Returning true runs the original; returning
    /// false keeps __result. It defers to the original when inactive, outside a lobby, when this
    /// client owns the lobby, or on any exception.
    /// </summary>
    private static bool TargetPrefix(ref string __result)
    {
        Plugin? p = Instance;
        if (p == null || !p.Active) return true;
        Lobby lobby = default;
        try
        {
            if (!Steamworks.SteamClient.IsValid || !ModConfig.TryGetLobby(ref lobby)) return true;
            ulong owner = lobby.Owner.Id.Value;
            ulong self = Steamworks.SteamClient.SteamId.Value;
            ulong id = lobby.Id.Value;
            if (owner == 0 || owner == self) return true;
            string? data = lobby.GetData("sakura_direct_v1");
            if (!Routing.TryAnnouncement(data, owner, self, out string advertised))
            {
                __result = owner.ToString(CultureInfo.InvariantCulture);
                p.LogRoute("Current lobby has no valid direct-IP announcement; using its owner and the original LAN/ZeroTier/Steam ladder.");
                return false;
            }
            // The selection is cached per lobby, owner and announced address for 10 s, so LAN
            // discovery does not run on every call. A call 9 s after selection reuses the cached
            // address; a call 10 s after selects again.
            if (p._routeLobby != id || p._routeOwner != owner ||
                p._routeAdvertised != advertised || Clock.ElapsedMilliseconds >= p._routeExpires)
            {
                string selected = advertised;
                if (p._preferLan!.Value)
                {
                    try
                    {
                        // A LAN result replaces the announced address only if it parses as IPv4
                        // and IsUsable accepts it. Discovery errors leave the announced address
                        // selected.
                        if (Routing.TryIPv4(LanDiscovery.FindHost(owner, 1200), out IPAddress? lan) && Routing.IsUsable(lan!))
                            selected = lan!.ToString();
                    }
                    catch (Exception ex) { p.WarnOnce("LAN discovery failed; using announced host IP: " + ex.Message); }
                }
                p._routeLobby = id; p._routeOwner = owner; p._routeAdvertised = advertised;
                p._routeSelected = selected; p._routeExpires = Clock.ElapsedMilliseconds + 10000;
            }
            __result = p._routeSelected;
            p.LogRoute("Current lobby direct route: " + __result + " (owner " + owner + ").");
            return false;
        }
        catch (Exception ex)
        {
            p.WarnOnce("Auto-route unavailable; original transport retained: " + ex.Message);
            return true;
        }
    }

    /// <summary>
    /// Host-side replacement for ResolveAdvertiseIp. While an unexpired HostState exists, it
    /// returns Routing.Advertise's result for the argument, host address and local networks;
    /// otherwise the original runs.
    /// </summary>
    private static bool AdvertisePrefix(IPAddress __0, ref string __result)
    {
        HostState? state = Instance?._hostState;
        if (state == null || Clock.ElapsedMilliseconds >= state.Expires || __0 == null) return true;
        __result = Routing.Advertise(__0, state.HostIp, state.Networks);
        return false;
    }

    /// <summary>
    /// Both loggers suppress only a repeat of the immediately previous message: A, A, B, A logs A,
    /// B, A.
    /// </summary>
    private void LogRoute(string message)
    {
        if (_lastRoute != message) { _lastRoute = message; Logger.LogInfo(message); }
    }
    private void WarnOnce(string message)
    {
        if (_lastWarning != message) { _lastWarning = message; Logger.LogWarning(message); }
    }

    /// <summary>
    /// Teardown order: stop hosting, withdraw the announcement while still owner (errors ignored),
    /// then unpatch. Statics are cleared only if they still refer to this instance and its
    /// lifecycle.
    /// </summary>
    private void OnDestroy()
    {
        _lifecycle?.EndHost();
        _hostState = null;
        try
        {
            Lobby lobby = default;
            if (Steamworks.SteamClient.IsValid && ModConfig.TryGetLobby(ref lobby) &&
                lobby.Owner.Id.Value == Steamworks.SteamClient.SteamId.Value)
                lobby.DeleteData("sakura_direct_v1");
        }
        catch {}
        _lifecycle?.EndHost();
        _hostState = null;
        _harmony?.UnpatchSelf();
        _harmony = null;
        if (Instance == this) Instance = null;
        if (RoomLifecycle.Current == _lifecycle) RoomLifecycle.Current = null;
    }

    /// <summary>
    /// Returns the first loaded assembly's type with exactly this name. If no assembly has it, it
    /// throws TypeLoadException, which aborts Awake.
    /// </summary>
    private static Type FindType(string name)
    {
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? type = assembly.GetType(name);
            if (type != null) return type;
        }
        throw new TypeLoadException(name);
    }

    /// <summary>
    /// Prefix on the lobby manager's LeaveLobby, attached by name in RoomLifecycle.Install. It runs
    /// while this client is still owner, so the lobby can be made unjoinable and its announcement
    /// deleted before the leave. ResetSession then ends hosting in every case.
    /// </summary>
    private static void BeforeLeaveLobby()
    {
        Plugin? p = Instance;
        if (p == null) return;
        Lobby lobby = default;
        try
        {
            if (Steamworks.SteamClient.IsValid && ModConfig.TryGetLobby(ref lobby) &&
                lobby.Owner.Id.Value == Steamworks.SteamClient.SteamId.Value)
            {
                lobby.SetJoinable(false);
                lobby.DeleteData("sakura_direct_v1");
            }
            p.ResetSession();
        }
        catch (Exception ex) { p.Logger.LogError("Host exit cleanup failed: " + ex); }
    }
}

// Stand-in for the Steam P2P transport plug-in's settings and lobby look-up, the members that the
// plug-in patches and reads.
namespace RepoSteamTransport;

using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using Steamworks;
using Steamworks.Data;

public static class ModConfig
{
    private static ConfigFile? _file;
    private static ConfigEntry<bool>? _enabled;
    private static ConfigEntry<string>? _hostAddress;

    /// <summary>The transport's own cfg, read from Paths.ConfigPath on first use.</summary>
    private static ConfigFile File =>
        _file ??= new ConfigFile(Path.Combine(Paths.ConfigPath, "local.repoversteam.transport.cfg"));

    public static ConfigEntry<bool> Enabled =>
        _enabled ??= File.Bind("General", "Enabled", true, "Enable the Steam P2P transport.");

    public static ConfigEntry<string> HostAddress =>
        _hostAddress ??= File.Bind("General", "HostAddress", "", "Manual host address; empty uses the lobby owner.");

    /// <summary>The manual host address when set, else the current lobby owner's id, else "".</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string ResolveTargetAddress()
    {
        if (!string.IsNullOrEmpty(HostAddress.Value)) return HostAddress.Value;
        Lobby lobby = default;
        return TryGetLobby(ref lobby) ? lobby.Owner.Id.Value.ToString(CultureInfo.InvariantCulture) : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool TryGetLobby(ref Lobby lobby)
    {
        if (!SteamClient.IsValid || SteamLobbyManager.Current is not Lobby current) return false;
        lobby = current;
        return true;
    }
}

// Stand-in for the game's lobby manager: the example and tests set the current lobby when hosting
// or joining, and LeaveLobby leaves it.
using System.Runtime.CompilerServices;
using Steamworks.Data;

public static class SteamLobbyManager
{
    public static Lobby? Current { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LeaveLobby() => Current = null;
}

// Stand-in for the Steam client (a sign-in service): the signed-in user is set by the example and
// tests instead of a Steam login.
namespace Steamworks;

public struct SteamId
{
    public ulong Value;
}

public readonly struct Friend
{
    public Friend(SteamId id) { Id = id; }
    public SteamId Id { get; }
}

public static class SteamClient
{
    public static bool IsValid { get; set; }
    public static SteamId SteamId { get; set; }
}

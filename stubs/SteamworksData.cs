// Stand-in for Steam lobbies: the metadata and joinable flag live in this process, kept per lobby
// id, so every copy of one lobby sees the same values.
namespace Steamworks.Data;

using System.Collections.Generic;
using Steamworks;

public readonly struct Lobby
{
    private sealed class State
    {
        internal readonly Dictionary<string, string> Data = new();
        internal bool Joinable = true;
    }

    private static readonly Dictionary<ulong, State> States = new();

    public Lobby(ulong id, ulong owner)
    {
        Id = new SteamId { Value = id };
        Owner = new Friend(new SteamId { Value = owner });
    }

    public SteamId Id { get; }
    public Friend Owner { get; }
    public bool Joinable => Shared.Joinable;

    private State Shared
    {
        get
        {
            if (!States.TryGetValue(Id.Value, out State? state)) States[Id.Value] = state = new State();
            return state;
        }
    }

    public string GetData(string key) => Shared.Data.TryGetValue(key, out string? value) ? value : "";
    public bool SetData(string key, string value) { Shared.Data[key] = value; return true; }
    public bool DeleteData(string key) { Shared.Data.Remove(key); return true; }
    public bool SetJoinable(bool joinable) { Shared.Joinable = joinable; return true; }
}

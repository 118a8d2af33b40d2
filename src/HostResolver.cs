/*
 * Resolves the host's configured address text to an IPv4 string through repeated polls that never
 * wait on DNS. One lock guards the cache, the in-flight lookup and the retry timer, all keyed by
 * lobby id plus lowercased text, so a new lobby or an edited value starts over. IPv4 literals
 * return at once. Other text must pass TryDomain; then one lookup runs, and its first usable
 * address is kept until the key changes.
 */
namespace SakuraDirectConnect;

using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;

/// <summary>
/// Empty means no text, Pending a lookup still running, Ready that Ip holds the address, and Failed
/// that Detail holds the message.
/// </summary>
internal enum ResolutionStatus { Empty, Pending, Ready, Failed }

internal readonly struct HostResolution
{
    internal readonly ResolutionStatus Status;
    internal readonly string Ip;
    internal readonly string Detail;

    internal HostResolution(ResolutionStatus status, string ip = "", string detail = "")
    {
        Status = status;
        Ip = ip;
        Detail = detail;
    }
}

internal sealed class HostResolver
{
    private readonly object _gate = new();
    private readonly Func<string, Task<IPAddress[]>> _lookup;
    private readonly Func<long> _now;
    private string _key = "";
    /// <summary>
    /// The in-flight lookup and the key it was started for. The task outlives key changes, and its
    /// result is applied only if _pendingKey still equals _key when it finishes.
    /// </summary>
    private Task<IPAddress[]>? _pending;
    private string _pendingKey = "";
    private string _ready = "";
    private string _error = "";
    private long _started;
    private long _retryAt;
    private bool _timedOut;

    internal HostResolver()
        : this(name => Task.Run(() => Dns.GetHostAddressesAsync(name)), CreateClock()) { }

    internal HostResolver(Func<string, Task<IPAddress[]>> lookup, Func<long> now)
    {
        _lookup = lookup;
        _now = now;
    }

    private static Func<long> CreateClock()
    {
        var clock = System.Diagnostics.Stopwatch.StartNew();
        return () => clock.ElapsedMilliseconds;
    }

    internal static bool TryDomain(string? raw, out string domain)
    {
        domain = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        var value = raw!.Trim();
        if (value.EndsWith(".", StringComparison.Ordinal))
            value = value[..^1];
        if (value.Length == 0 || value.IndexOfAny(new[] { ':', '/', '\\', '@', '?', '#', '|', ' ' }) >= 0)
            return false;
        bool allDigits = true;
        foreach (char c in value)
            if ((c < '0' || c > '9') && c != '.') { allDigits = false; break; }
        if (allDigits || value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            return false;
        try { value = new IdnMapping().GetAscii(value).ToLowerInvariant(); }
        catch (ArgumentException) { return false; }
        if (value.Length > 253) return false;
        var labels = value.Split('.');
        if (labels.Length < 2) return false;
        foreach (var label in labels)
        {
            if (label.Length == 0 || label.Length > 63 || label[0] == '-' || label[^1] == '-')
                return false;
            foreach (char c in label)
                if ((c < 'a' || c > 'z') && (c < '0' || c > '9') && c != '-')
                    return false;
        }
        domain = value;
        return true;
    }

    internal HostResolution Poll(string? raw, ulong lobbyId)
    {
        lock (_gate)
        {
            string value = (raw ?? "").Trim();
            // Example: lobby 42 with " Repo.Example.com " gives "42|repo.example.com". Case or
            // whitespace edits keep the same key, but a new lobby id does not.
            string key = lobbyId.ToString(CultureInfo.InvariantCulture) + "|" + value.ToLowerInvariant();
            if (_key != key)
            {
                _key = key;
                _ready = _error = "";
                _retryAt = 0;
            }
            if (value.Length == 0) return new HostResolution(ResolutionStatus.Empty);
            if (Routing.TryHostIPv4(value, out IPAddress ip))
                return new HostResolution(ResolutionStatus.Ready, ip.ToString());
            if (!TryDomain(value, out var domain))
                return new HostResolution(ResolutionStatus.Failed, "",
                    "Use an IPv4 or domain only, without scheme, port or path.");
            if (_ready.Length > 0)
                return new HostResolution(ResolutionStatus.Ready, _ready);
            if (_pending != null)
            {
                if (!_pending.IsCompleted)
                {
                    // Once a running task passes 5000 ms, each poll reports Failed. _timedOut
                    // stays set, so the eventual result is not adopted.
                    if (_now() - _started >= 5000)
                    {
                        _timedOut = true;
                        return new HostResolution(ResolutionStatus.Failed, "",
                            "DNS lookup timed out; original transport retained while the OS finishes the lookup.");
                    }
                    return new HostResolution(ResolutionStatus.Pending);
                }

                var task = _pending;
                _pending = null;
                // current is false when the key changed during the lookup or when the result
                // arrived after the timeout.
                bool current = _pendingKey == _key && !_timedOut;
                var failure = task.Exception;
                if (current)
                {
                    if (task.Status == TaskStatus.RanToCompletion)
                        foreach (var address in task.Result)
                            if (Routing.IsUsable(address)) { _ready = address.ToString(); break; }
                    if (_ready.Length > 0)
                        return new HostResolution(ResolutionStatus.Ready, _ready);
                    _error = failure == null ? "DNS returned no usable IPv4 address (an A record is required)."
                        : "DNS lookup failed: " + failure.GetBaseException().Message;
                    _retryAt = _now() + 15_000;
                }
                else if (_pendingKey == _key)
                {
                    // A late result for the same key still imposes the 15 s wait before another
                    // lookup. A result for an old key is dropped with no wait, so the lookup for
                    // the new key starts below.
                    _error = "Discarded a DNS result after timeout; retrying in 15 seconds.";
                    _retryAt = _now() + 15_000;
                }
            }
            if (_now() < _retryAt)
                return new HostResolution(ResolutionStatus.Failed, "", _error);
            try
            {
                _pendingKey = _key;
                _started = _now();
                _timedOut = false;
                _pending = _lookup(domain);
                return new HostResolution(ResolutionStatus.Pending);
            }
            catch (Exception ex)
            {
                // A synchronous throw from the lookup delegate is handled like a failed lookup,
                // with the same 15 s wait.
                _error = "DNS lookup failed: " + ex.Message;
                _retryAt = _now() + 15_000;
                return new HostResolution(ResolutionStatus.Failed, "", _error);
            }
        }
    }
}

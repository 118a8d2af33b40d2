/*
 * Tests HostResolver, which turns a typed host into a domain, passes IPv4 literals through, and
 * resolves domains through an injected asynchronous lookup timed by an injected clock. The
 * Resolver helper counts every lookup call. Unless a test supplies its own lookup, it hands out a
 * fresh TaskCompletionSource each time, so the test decides when and how the pending lookup ends.
 * Tests move _now forward to cross the timeout and the 15 second wait before a failed name is
 * looked up again.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using SakuraDirectConnect;
using Xunit;

namespace Tests;

public class HostResolverTests
{
    /// <summary>
    /// Fake clock read by the resolver through its second delegate. It starts at 0, and the tests
    /// treat it as milliseconds.
    /// </summary>
    private long _now;
    private int _lookups;
    /// <summary>
    /// Replaced on every default lookup, so SetResult or SetException always completes the newest
    /// lookup. Earlier tasks stay pending forever.
    /// </summary>
    private TaskCompletionSource<IPAddress[]> _answer = new();

    private HostResolver Resolver(Func<string, Task<IPAddress[]>>? lookup = null) => new(name =>
    {
        _lookups++;
        // A supplied lookup wins. Otherwise the assignment inside the expression both stores the
        // new source and returns its task.
        return lookup?.Invoke(name) ?? (_answer = new TaskCompletionSource<IPAddress[]>()).Task;
    }, () => _now);

    /// <summary>
    /// Accepted names lose a trailing dot and are lowercased, and non-ASCII labels come back in
    /// punycode form. Single labels, empty labels, edge hyphens, underscores, ports, IPv4 literals,
    /// "0x7f.a" and blanks are refused.
    /// </summary>
    [Theory]
    [InlineData("Example.COM.", "example.com")]
    [InlineData("bücher.de", "xn--bcher-kva.de")]
    [InlineData("localhost", null)]
    [InlineData("a..com", null)]
    [InlineData("-a.com", null)]
    [InlineData("a-.com", null)]
    [InlineData("a_b.com", null)]
    [InlineData("a.com:80", null)]
    [InlineData("1.2.3.4", null)]
    [InlineData("0x7f.a", null)]
    [InlineData(" ", null)]
    public void TryDomain(string raw, string? expected)
    {
        Assert.Equal(expected != null, HostResolver.TryDomain(raw, out string domain));
        // On refusal the out value is the empty string, not null.
        Assert.Equal(expected ?? "", domain);
    }

    /// <summary>
    /// A 63 character label passes and 64 fails. The joined name is 63+1+63+1+63+1+61 = 253
    /// characters and passes, and one more character fails.
    /// </summary>
    [Fact]
    public void TryDomainLengthLimits()
    {
        string label63 = new('a', 63);
        Assert.True(HostResolver.TryDomain(label63 + ".com", out _));
        Assert.False(HostResolver.TryDomain(label63 + "a.com", out _));
        string name253 = string.Join(".", label63, label63, label63, new string('b', 61));
        Assert.True(HostResolver.TryDomain(name253, out _));
        Assert.False(HostResolver.TryDomain(name253 + "b", out _));
    }

    /// <summary>
    /// Blank, IPv4 and scheme-prefixed input are answered synchronously, so _lookups stays 0.
    /// </summary>
    [Fact]
    public void PollAnswersWithoutLookupForEmptyIPv4AndInvalidInput()
    {
        HostResolver resolver = Resolver();
        Assert.Equal(ResolutionStatus.Empty, resolver.Poll("  ", 1).Status);
        HostResolution ip = resolver.Poll("203.0.113.7", 1);
        Assert.Equal((ResolutionStatus.Ready, "203.0.113.7"), (ip.Status, ip.Ip));
        HostResolution bad = resolver.Poll("http://x", 1);
        Assert.Equal(ResolutionStatus.Failed, bad.Status);
        Assert.Contains("without scheme", bad.Detail);
        Assert.Equal(0, _lookups);
    }

    /// <summary>
    /// Repeated polls while a lookup is pending start nothing new. Loopback is skipped in favour of
    /// the first usable address, and the cache ignores case. A new lobby id (2) and then a new name
    /// each start a lookup, giving 3 in all.
    /// </summary>
    [Fact]
    public void DomainIsPendingThenReadyAndCachedPerLobbyAndSetting()
    {
        HostResolver resolver = Resolver();
        Assert.Equal(ResolutionStatus.Pending, resolver.Poll("host.example", 1).Status);
        Assert.Equal(ResolutionStatus.Pending, resolver.Poll("host.example", 1).Status);
        _answer.SetResult(new[] { IPAddress.Loopback, IPAddress.Parse("203.0.113.9") });
        Assert.Equal("203.0.113.9", resolver.Poll("host.example", 1).Ip);
        Assert.Equal("203.0.113.9", resolver.Poll("HOST.example", 1).Ip);
        Assert.Equal(1, _lookups);
        Assert.Equal(ResolutionStatus.Pending, resolver.Poll("host.example", 2).Status);
        _answer.SetResult(new[] { IPAddress.Parse("203.0.113.10") });
        Assert.Equal(ResolutionStatus.Pending, resolver.Poll("other.example", 2).Status);
        Assert.Equal(3, _lookups);
    }

    /// <summary>
    /// Timeline: lookup at 0, timed out by 5000, and the late answer is ignored. The failure holds
    /// through 19_999, and a new lookup starts at 20_000, which is 15000 after the timeout.
    /// </summary>
    [Fact]
    public void TimedOutLookupIsDiscardedAndRetriedAfter15Seconds()
    {
        HostResolver resolver = Resolver();
        resolver.Poll("host.example", 1);
        _now = 5000;
        Assert.Contains("timed out", resolver.Poll("host.example", 1).Detail);
        _answer.SetResult(new[] { IPAddress.Parse("203.0.113.9") });
        HostResolution late = resolver.Poll("host.example", 1);
        Assert.Equal(ResolutionStatus.Failed, late.Status);
        Assert.Contains("Discarded", late.Detail);
        _now = 19_999;
        Assert.Equal(ResolutionStatus.Failed, resolver.Poll("host.example", 1).Status);
        _now = 20_000;
        Assert.Equal(ResolutionStatus.Pending, resolver.Poll("host.example", 1).Status);
        Assert.Equal(2, _lookups);
    }

    /// <summary>
    /// Only loopback comes back, so the failure is recorded at 0. No lookup happens at 14_999; a
    /// second lookup starts at 15_000, and its exception message is shown after the "DNS lookup
    /// failed: " prefix.
    /// </summary>
    [Fact]
    public void FailedLookupIsNotRepeatedBefore15Seconds()
    {
        HostResolver resolver = Resolver();
        resolver.Poll("host.example", 1);
        _answer.SetResult(new[] { IPAddress.Parse("127.0.0.1") });
        Assert.Contains("no usable IPv4", resolver.Poll("host.example", 1).Detail);
        _now = 14_999;
        Assert.Equal(ResolutionStatus.Failed, resolver.Poll("host.example", 1).Status);
        _now = 15_000;
        resolver.Poll("host.example", 1);
        _answer.SetException(new InvalidOperationException("no such host"));
        Assert.Equal("DNS lookup failed: no such host", resolver.Poll("host.example", 1).Detail);
        Assert.Equal(2, _lookups);
    }

    /// <summary>
    /// A lookup that throws synchronously is cached like a failed task. _lookups is counted before
    /// the throw, so it still reads 1.
    /// </summary>
    [Fact]
    public void ThrownLookupFailsAndWaits15Seconds()
    {
        HostResolver resolver = Resolver(_ => throw new InvalidOperationException("boom"));
        Assert.Equal("DNS lookup failed: boom", resolver.Poll("host.example", 1).Detail);
        Assert.Equal("DNS lookup failed: boom", resolver.Poll("host.example", 1).Detail);
        Assert.Equal(1, _lookups);
    }
}

/*
 * Pairs a local adapter's IPv4 address with its subnet mask.
 */
namespace SakuraDirectConnect;

using System.Net;

internal readonly struct LocalNetwork
{
    internal readonly IPAddress Address;
    internal readonly IPAddress Mask;
    internal LocalNetwork(IPAddress address, IPAddress mask) { Address = address; Mask = mask; }
}

namespace SakuraDirectConnect;

using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// The address rules: which IPv4 addresses a peer can reach, the lobby announcement's format and
/// the address the host advertises to each peer.
/// </summary>
internal static class Routing
{
    /// <summary>
    /// IPv4 only, and not in 0/8, 127/8, 169.254/16, 224/4 or 240/4; private, VPN and public
    /// addresses are usable.
    /// </summary>
    internal static bool IsUsable(IPAddress address)
    {
        if (address.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = address.GetAddressBytes();
        return b[0] != 0 && b[0] != 127 && b[0] < 224 && !(b[0] == 169 && b[1] == 254);
    }

    /// <summary>
    /// Strict dotted decimal: four parts of 1 to 3 digits, each at most 255, no leading zero; the
    /// short, hex and octal forms the OS parser takes are refused.
    /// </summary>
    internal static bool TryIPv4(string? text, out IPAddress? address)
    {
        address = null;
        if (text == null) return false;
        string[] parts = text.Split('.');
        if (parts.Length != 4) return false;
        var bytes = new byte[4];
        for (int i = 0; i < 4; i++)
        {
            string part = parts[i];
            if (part.Length is < 1 or > 3 || (part.Length > 1 && part[0] == '0')) return false;
            foreach (char c in part)
                if (c < '0' || c > '9') return false;
            int value = int.Parse(part, CultureInfo.InvariantCulture);
            if (value > 255) return false;
            bytes[i] = (byte)value;
        }
        address = new IPAddress(bytes);
        return true;
    }

    /// <summary>A strict IPv4 that IsUsable accepts; on refusal the address is IPAddress.None.</summary>
    internal static bool TryHostIPv4(string text, out IPAddress address)
    {
        bool ok = TryIPv4(text, out IPAddress? ip) && IsUsable(ip!);
        address = ok ? ip! : IPAddress.None;
        return ok;
    }

    internal static string Encode(ulong owner, string ip) =>
        owner.ToString(CultureInfo.InvariantCulture) + "|" + ip;

    /// <summary>
    /// Accepts only what Encode writes for the current owner, never for this client itself, and
    /// only with a usable address; anything else leaves the guest on the owner id.
    /// </summary>
    internal static bool TryAnnouncement(string? data, ulong owner, ulong self, out string advertised)
    {
        advertised = "";
        string prefix = Encode(owner, "");
        if (data == null || owner == self || !data.StartsWith(prefix, StringComparison.Ordinal)) return false;
        string ip = data[prefix.Length..];
        if (!TryHostIPv4(ip, out _)) return false;
        advertised = ip;
        return true;
    }

    /// <summary>
    /// A peer inside one of the host's local subnets is told the host's address on that subnet;
    /// any other peer is told hostIp.
    /// </summary>
    internal static string Advertise(IPAddress peer, string hostIp, LocalNetwork[] networks)
    {
        if (peer.AddressFamily != AddressFamily.InterNetwork) return hostIp;
        byte[] p = peer.GetAddressBytes();
        foreach (LocalNetwork network in networks)
        {
            byte[] a = network.Address.GetAddressBytes(), m = network.Mask.GetAddressBytes();
            bool inside = true;
            for (int i = 0; inside && i < 4; i++)
                inside = (p[i] & m[i]) == (a[i] & m[i]);
            if (inside) return network.Address.ToString();
        }
        return hostIp;
    }
}

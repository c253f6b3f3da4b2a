namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

using System.Collections.Frozen;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// One origin a browser-login callback arrives from.
/// </summary>
/// <param name="Text">The canonical IP text, so the origin is read the same whichever way it was spelt.</param>
/// <param name="IsPrivate">Whether the origin is a private-use address.</param>
public sealed record PleskBrowserAddress(string Text, bool IsPrivate)
{
    /// <summary>
    /// Entries are matched against IPAddress.ToString after mapping and scope removal. They must be
    /// spelt in that canonical, lowercase, compressed form, or they never match.
    /// </summary>
    private static readonly FrozenSet<string> MetadataEndpoints = new[]
    {
        // The AWS instance-metadata endpoint over IPv6.
        "fd00:ec2::254",

        // The Alibaba Cloud metadata endpoint.
        "100.100.100.200",
    }.ToFrozenSet();

    private const byte ThisNetworkFirstOctet = 0x00;          // RFC 1122 — nothing is dialled from it.
    private const byte Rfc1918Block10FirstOctet = 0x0A;       // 10.0.0.0/8.
    private const byte Rfc1918Block172FirstOctet = 0xAC;      // 172.16.0.0/12.
    private const byte Rfc1918Block172SecondOctetMin = 0x10;
    private const byte Rfc1918Block172SecondOctetMax = 0x1F;
    private const byte Rfc1918Block192FirstOctet = 0xC0;      // 192.168.0.0/16.
    private const byte Rfc1918Block192SecondOctet = 0xA8;
    private const byte LinkLocalFirstOctet = 0xA9;            // 169.254.0.0/16, the cloud metadata block.
    private const byte LinkLocalSecondOctet = 0xFE;
    private const byte SharedAddressFirstOctet = 0x64;        // 100.64.0.0/10, the RFC 6598 space.
    private const byte SharedAddressSecondOctetMin = 0x40;
    private const byte SharedAddressSecondOctetMax = 0x7F;
    private const byte MulticastAndReservedFirstOctet = 0xE0; // 224.0.0.0/4 and above.
    private const byte UniqueLocalMask = 0xFE;
    private const byte UniqueLocalPrefix = 0xFC;              // fc00::/7, of which fd00::/8 is the assigned half.

    /// <summary>
    /// Reads a callback origin, or <c>null</c> when the text is no address at all or one no
    /// browser can be calling from.
    /// </summary>
    public static PleskBrowserAddress? Parse(string text)
    {
        if (!IPAddress.TryParse(text, out var address))
        {
            return null;
        }

        // A dual-stack listener hands an IPv4 peer back as ::ffff:a.b.c.d.
        if (address.IsIPv4MappedToIPv6)
        {
            address = address.MapToIPv4();
        }

        // Rebuilding from the bytes drops the scope id, so a scoped address and its unscoped
        // spelling canonicalise to the same text.
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            address = new IPAddress(address.GetAddressBytes());
        }

        // Rejection runs before the privacy check, so an impossible origin yields null rather than
        // a private record.
        if (IsNeverABrowser(address))
        {
            return null;
        }

        var isPrivate = address.AddressFamily == AddressFamily.InterNetworkV6
            ? IsPrivateV6(address)
            : IsPrivateV4(address);

        return new PleskBrowserAddress(address.ToString(), isPrivate);
    }

    // The addresses a browser cannot be calling from — loopback, the unspecified address,
    // the cloud metadata endpoints, link-local, multicast, and the reserved IPv4 ranges.
    private static bool IsNeverABrowser(IPAddress address)
    {
        if (IPAddress.IsLoopback(address) ||
            address.Equals(IPAddress.IPv6Any) ||
            MetadataEndpoints.Contains(address.ToString()))
        {
            return true;
        }

        if (address.AddressFamily == AddressFamily.InterNetworkV6)
        {
            return address.IsIPv6LinkLocal || address.IsIPv6Multicast;
        }

        var octets = address.GetAddressBytes();
        if (octets[0] == ThisNetworkFirstOctet ||
            (octets[0] == LinkLocalFirstOctet && octets[1] == LinkLocalSecondOctet))
        {
            return true;
        }

        return octets[0] >= MulticastAndReservedFirstOctet;
    }

    // The deprecated site-local block and the unique-local block fc00::/7.
    private static bool IsPrivateV6(IPAddress address)
    {
        var first = address.GetAddressBytes()[0];
        // Masking off the low bit matches both halves of fc00::/7. For example, 0xFD & 0xFE =
        // 0xFC, so fd00::/8 and fc00::/8 both count as private.
        return address.IsIPv6SiteLocal || (first & UniqueLocalMask) == UniqueLocalPrefix;
    }

    private static bool IsPrivateV4(IPAddress address)
    {
        var octets = address.GetAddressBytes();

        var rfc1918 = octets[0] == Rfc1918Block10FirstOctet
            || (octets[0] == Rfc1918Block172FirstOctet && octets[1] is >= Rfc1918Block172SecondOctetMin and <= Rfc1918Block172SecondOctetMax)
            || (octets[0] == Rfc1918Block192FirstOctet && octets[1] == Rfc1918Block192SecondOctet);

        var cgnat = octets[0] == SharedAddressFirstOctet
            && octets[1] is >= SharedAddressSecondOctetMin and <= SharedAddressSecondOctetMax;

        return rfc1918 || cgnat;
    }
}

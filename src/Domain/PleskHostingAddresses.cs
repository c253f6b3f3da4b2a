namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// Hosting-address selection. Plesk's own documentation is contradictory about the subscription
/// IP argument, and requests ordinarily fail on a blank value, so an address is always supplied:
/// the configured preference when the server still lists it, otherwise a shared address the way
/// the legacy plugin did it.
/// </summary>
public static class PleskHostingAddresses
{
    /// <summary>Chooses the address to bind, never empty when the reseller has one.</summary>
    public static string? Choose(string? preferred, IReadOnlyList<PleskAddress> listed)
    {
        ArgumentNullException.ThrowIfNull(listed);

        // Only a preference the server still lists is honoured, matched by exact ordinal text, so
        // a differently written form of the same address falls through to the shared pool.
        if (preferred is not null && listed.Any(a => string.Equals(a.Address, preferred, StringComparison.Ordinal)))
        {
            return preferred;
        }

        var shared = listed.Where(a => a.Type == Enums.PleskAddressType.Shared).Select(a => a.Address).ToList();
        // Prefers the first shared address that does not parse as IPv6, then the first shared IPv6
        // one; null only when nothing shared is listed.
        return shared.Find(static a => !IsIpv6(a)) ?? shared.FirstOrDefault();
    }

    private static bool IsIpv6(string address) =>
        System.Net.IPAddress.TryParse(address, out var parsed)
        && parsed.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
}

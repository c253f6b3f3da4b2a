namespace Renrelia.Hostpanel.Plugins.Plesk.Domain.Enums;

/// <summary>
/// Plesk IP-address types, as carried in the <c>ipAddress/type</c> packet field
/// (port of the WHMCS module's <c>IP_ADDRESS_TYPE_*</c> constants).
/// </summary>
public enum PleskAddressType
{
    /// <summary>Shared IP address (type 1).</summary>
    Shared = 1,

    /// <summary>Exclusive IP address (type 2).</summary>
    Exclusive = 2,
}

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain.Enums;

/// <summary>
/// Plesk <c>status</c> codes of customer accounts
/// (port of the module's <c>CUSTOMER_STATUS_*</c> constants).
/// </summary>
public enum PleskCustomerStatus
{
    /// <summary>Active customer account (status 0).</summary>
    Active = 0,

    /// <summary>Suspended by the provider's admin (status 16).</summary>
    DisabledByAdmin = 16,
}

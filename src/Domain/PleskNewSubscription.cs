namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// A subscription binding, created by the user's own login so the subscription is owned by the
/// account and not by the plugin administrator.
/// </summary>
/// <param name="OwnerLogin">The customer login that owns it.</param>
/// <param name="Domain">Main domain.</param>
/// <param name="IpAddress">The chosen hosting address, never empty where one exists.</param>
/// <param name="PlanName">The reseller plan name.</param>
/// <param name="SystemUser">The internal FTP account name.</param>
/// <param name="Password">The internal FTP password.</param>
public sealed record PleskNewSubscription(
    string OwnerLogin,
    string Domain,
    string? IpAddress,
    string PlanName,
    string SystemUser,
    string Password)
{
    /// <summary>
    /// The record's ToString prints only this, so every field but the password is shown as is.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("OwnerLogin = ").Append(OwnerLogin);
        builder.Append(", Domain = ").Append(Domain);
        // A null address appends nothing and prints as "IpAddress = ".
        builder.Append(", IpAddress = ").Append(IpAddress);
        builder.Append(", PlanName = ").Append(PlanName);
        builder.Append(", SystemUser = ").Append(SystemUser);
        builder.Append(", Password = ").Append("***");
        return true;
    }
}

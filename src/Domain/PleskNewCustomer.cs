namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// A server-panel customer to create. The login is required even on the secret-key route, and
/// owner-status logins are always created fresh - never reused, since a login survives as an
/// orphan when a triple-null subscription's purge empties a freshly created customer.
/// </summary>
/// <param name="Login">Unique login.</param>
/// <param name="Password">The onboarding password.</param>
/// <param name="DisplayName">The holder's name.</param>
/// <param name="Email">Notification address.</param>
public sealed record PleskNewCustomer(string Login, string Password, string DisplayName, string? Email)
{
    /// <summary>
    /// The record's ToString prints only this, so the login appears while password, display name
    /// and email always show as ***; equality still compares the real values.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Login = ").Append(Login);
        builder.Append(", Password = ").Append("***");
        builder.Append(", DisplayName = ").Append("***");
        builder.Append(", Email = ").Append("***");
        return true;
    }
}

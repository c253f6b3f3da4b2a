namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// A customer account read from the reseller panel.
/// </summary>
/// <param name="Login">The account's login.</param>
/// <param name="IsSuspended">Whether the account is suspended; <c>false</c> when it is enabled.</param>
public sealed record PleskCustomer(string Login, bool IsSuspended);

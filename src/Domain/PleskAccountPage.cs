namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// A returned page of some of the reseller's direct accounts.
/// </summary>
/// <param name="Accounts">The accounts read in the page, in the order the server returned them.</param>
/// <param name="HasMore">Whether a further page remains after the page this describes.</param>
public sealed record PleskAccountPage(IReadOnlyList<PleskListedAccount> Accounts, bool HasMore);

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// A subscription as listed inside a customer, which carries its id solely in the XML
/// attribute id and never in a child element.
/// </summary>
/// <param name="Id">Attribute-supplied subscription id.</param>
/// <param name="OwnerLogin">The login the subscription is listed under.</param>
/// <param name="Domain">Main domain.</param>
/// <param name="IsSuspended">Whether the subscription is suspended in Plesk.</param>
public sealed record PleskListedAccount(int Id, string OwnerLogin, string Domain, bool IsSuspended);

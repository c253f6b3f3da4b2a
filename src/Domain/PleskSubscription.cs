#nullable enable

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>A listed Plesk subscription (domain-and-plan entity): the numeric id the package
/// actions carry plus the domain it hosts.</summary>
public sealed record PleskSubscription(int Id, string Domain);

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// A reseller plan: the caller's allowance, whose limits are inherited by each subscription
/// bound under it - the structural mechanism behind quota enforcement, overselling a plan
/// being impossible through the API.
/// </summary>
/// <param name="Name">The plan name.</param>
/// <param name="Limits">The allowance the plan carries.</param>
public sealed record PleskPlan(string Name, PleskLimits Limits);

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// Resource limits. Null leaves the reseller's role default; zero is preserved as an exact
/// zero (a nulled-route quantitative limit disallows a resource) and a negative value is
/// unlimited. Negative means unlimited, never zero.
/// </summary>
/// <param name="DiskBytes">Disk quota in bytes.</param>
/// <param name="TrafficBytes">Subscription traffic limit in bytes.</param>
/// <param name="Mailboxes">Mailbox limit.</param>
/// <param name="Databases">Database limit.</param>
/// <param name="Sites">Additional-site limit.</param>
public sealed record PleskLimits(long? DiskBytes, long? TrafficBytes, int? Mailboxes, int? Databases, int? Sites);

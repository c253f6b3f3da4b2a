#nullable enable

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>Usage on Plesk — provisioned plan limits and the consumed disk/traffic.
/// DiskUsedBytes is null when the disk value is unavailable.</summary>
public sealed record PleskUsage(
    long? DiskUsedBytes,
    long TrafficUsedBytes,
    PleskLimits Limits);

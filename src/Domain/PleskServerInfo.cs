#nullable enable
using System;

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>Result of the read-back health probe: how many customers exist on the Plesk server and
/// which Plesk version it reports.</summary>
public sealed record PleskServerInfo(int CustomerCount, string? Version);

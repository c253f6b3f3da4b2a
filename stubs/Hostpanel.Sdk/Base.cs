// Stand-in for the host's SDK (Hostpanel.Sdk), written from the plugin's calls: the real SDK ships with the host.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Hostpanel.Sdk.Base;

/// <summary>What every provisioning plugin the host loads derives from.</summary>
public abstract class ProvisioningProviderBase
{
    /// <summary>The host hands in the plugin's id, its settings and its log.</summary>
    protected ProvisioningProviderBase(string pluginId, IConfiguration configuration, ILogger logger) => Logger = logger;

    /// <summary>The plugin's log.</summary>
    protected ILogger Logger { get; }
}

#nullable enable
using System;
using Renrelia.Hostpanel.Plugins.Plesk.Domain;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Plesk.Application;

/// <summary>Builds the panel-neutral <see cref="PleskConnection"/> from a server connection bundle
/// — shared by every Plesk action so endpoint defaults live in one place.</summary>
public static class PleskConnections
{
    public const int DefaultPort = 8443;

    /// <summary>
    /// Returns null instead of throwing for an unusable key or address, so callers must treat null
    /// as "do not call".
    /// </summary>
    public static PleskConnection? From(PanelServerConnection server)
    {
        // Only a null bundle throws.
        ArgumentNullException.ThrowIfNull(server);
        // A missing or control-character key blocks the call before any network I/O, exactly
        // like a bad address: control characters in the key would corrupt the request header.
        if (string.IsNullOrWhiteSpace(server.AccessHash)
            || !PleskInputRules.IsSendable(server.AccessHash))
        {
            return null;
        }

        // Only ArgumentException from building the address is turned into null. Any other
        // exception still reaches the caller.
        try
        {
            return new PleskConnection(
                PanelServerAddress.BaseUrl(server, DefaultPort), server.AccessHash, server);
        }
        catch (ArgumentException)
        {
            return null; // an unserviceable address blocks the call before any network I/O
        }
    }
}

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

using global::Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>
/// What the plugin needs to reach one Plesk server as administrator: where the panel
/// answers, the key it admits, and the server connection both were loaded from. The key is
/// masked when the record is printed.
/// </summary>
/// <param name="BaseUrl">The panel URL.</param>
/// <param name="ApiKey">The administrator key.</param>
/// <param name="Server">The server connection this credential was loaded from.</param>
public sealed record PleskConnection(string BaseUrl, string ApiKey, PanelServerConnection Server)
{
    /// <summary>
    /// The record's ToString prints through this, so the key shows as *** and Server is left out of
    /// the text entirely.
    /// </summary>
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("BaseUrl = ").Append(BaseUrl);
        builder.Append(", ApiKey = ").Append("***");
        return true;
    }
}

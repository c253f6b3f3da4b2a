// Stand-in for the host's SDK (Hostpanel.Sdk), written from the plugin's calls: the real SDK ships with the host.
using System.Globalization;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Results;

namespace Hostpanel.Sdk.Plugins.Provisioning;

/// <summary>One panel server as the host stores it.</summary>
public sealed record PanelServerConnection(string ServerId, string Hostname, string? AccessHash)
{
    /// <summary>The server's IP address.</summary>
    public string? IpAddress { get; init; }

    /// <summary>The panel's port, or null for the plugin's default.</summary>
    public int? Port { get; init; }

    /// <summary>Whether the panel is reached over plain http rather than https.</summary>
    public bool UseHttp { get; init; }
}

/// <summary>Builds a panel's address out of a server connection.</summary>
public static class PanelServerAddress
{
    /// <summary><c>scheme://host:port</c>, with no trailing slash.</summary>
    /// <exception cref="ArgumentException">The host is blank or neither a host name nor an address.</exception>
    public static string BaseUrl(PanelServerConnection server, int defaultPort)
    {
        ArgumentNullException.ThrowIfNull(server);
        var kind = string.IsNullOrWhiteSpace(server.Hostname) ? UriHostNameType.Unknown : Uri.CheckHostName(server.Hostname);
        if (kind == UriHostNameType.Unknown)
        {
            throw new ArgumentException("The server's host is neither a host name nor an address.", nameof(server));
        }

        var host = kind == UriHostNameType.IPv6 ? $"[{server.Hostname}]" : server.Hostname;
        var port = (server.Port ?? defaultPort).ToString(CultureInfo.InvariantCulture);
        return $"{(server.UseHttp ? "http" : "https")}://{host}:{port}";
    }
}

/// <summary>Hands a plugin the HTTP client it talks to a server with.</summary>
public interface IPanelTransport
{
    HttpClient CreateClient(PanelServerConnection server);
}

/// <summary>The host's service an account belongs to.</summary>
public sealed record PanelService(string ServiceId, string? ProvisioningRef);

/// <summary>A package (plan) on a panel, by name.</summary>
public sealed record PanelPackage(string Name);

/// <summary>The client an account is created for.</summary>
public sealed record PanelClient(string? Name, string? Email);

public sealed record PanelCreateAccountContext(
    PanelServerConnection Server,
    PanelService Service,
    PanelAccountLevel Level,
    string Username,
    string DomainName,
    string Password,
    PanelPackage Package,
    PanelClient Client);

public sealed record PanelAccountContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelSuspendContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelTerminateContext(PanelServerConnection Server, PanelService Service);

public sealed record PanelChangePackageContext(PanelServerConnection Server, PanelService Service, PanelPackage Package);

public sealed record PanelChangePasswordContext(PanelServerConnection Server, PanelService Service, string NewPassword);

public sealed record PanelSsoContext(PanelServerConnection Server, PanelService Service, string CallerIp, string? TargetPath);

public sealed record PanelTestConnectionContext(PanelServerConnection Server);

public sealed record PanelListAccountsContext(PanelServerConnection Server, PanelAccountLevel Level, string? Cursor);

public sealed record PanelListPackagesContext(PanelServerConnection Server);

public sealed record PanelAccountNamesContext(string? Username, string? DomainName);

/// <summary>Signing a user in to the panel.</summary>
public interface IProvisioningPanelLoginPlugin
{
    Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct);

    Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(PanelAccountContext context, CancellationToken ct);
}

/// <summary>The panel's packages.</summary>
public interface IProvisioningPanelPackagesPlugin
{
    Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(PanelListPackagesContext context, CancellationToken ct);
}

/// <summary>The life of an account on the panel.</summary>
public interface IProvisioningPanelAccountPlugin
{
    Task<PanelConnectionTestResult> TestConnectionAsync(PanelTestConnectionContext context, CancellationToken ct);

    Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct);

    Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct);

    Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct);

    Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct);

    Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct);

    Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct);

    Task<ValueResult<PanelAccount, PanelRefusalReason>> GetAccountAsync(PanelAccountContext context, CancellationToken ct);
}

/// <summary>The panel's rules on account names.</summary>
public interface IProvisioningPanelAccountRulesPlugin
{
    Task<PanelAccountNamesCheck> CheckAccountNamesAsync(PanelAccountNamesContext context, CancellationToken ct);
}

// The host's part, and no more: builds the server connection from settings, creates the provider, runs the one job
// named by --job through the SDK interface it belongs to, and prints the result. The plugin's log goes to stderr.
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Renrelia.Hostpanel.Plugins.Plesk.Application;

// Runs one provisioning job from command-line options. The options build a PanelServerConnection
// and are also handed to the PleskProvisioningProvider, and the --job value picks which SDK
// interface method to await. The returned record is printed to stdout. Any exception, including a
// missing or malformed option, is printed instead and makes the exit code 1 rather than 0.
var settings = new ConfigurationBuilder().AddCommandLine(args).Build();
using var logging = LoggerFactory.Create(builder => builder.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
using var client = new HttpClient();

// Only an absent option throws; an option given with an empty value passes. The ArgumentException
// reaches the catch below like any other failure.
string Required(string name) => settings[name] ?? throw new ArgumentException($"The job needs --{name}.");

try
{
    // A missing option sets the server id to 1 and the host to an empty string. A non-numeric
    // --port makes int.Parse throw, and UseHttp is true only when --http parses as true.
    var server = new PanelServerConnection(settings["server-id"] ?? "1", settings["host"] ?? "", settings["key"])
    {
        IpAddress = settings["ip"],
        Port = settings["port"] is { } port ? int.Parse(port) : null,
        UseHttp = bool.TryParse(settings["http"], out var useHttp) && useHttp,
    };
    // Level names match without regard to case and default to Customer; an unknown name makes
    // Enum.Parse throw.
    var level = Enum.Parse<PanelAccountLevel>(settings["level"] ?? nameof(PanelAccountLevel.Customer), ignoreCase: true);
    var serviceId = settings["service-id"] ?? "1";
    // This is a local function, so --account is demanded only by the jobs that call it; test,
    // create, list-accounts, packages and check-names run without it.
    PanelService Account() => new(serviceId, Required("account"));

    var provider = new PleskProvisioningProvider(settings, logging.CreateLogger<PleskProvisioningProvider>(), new OneClientTransport(client));
    // The one provider object implements all four interfaces, and each job is called through the
    // interface that declares it.
    IProvisioningPanelAccountPlugin accounts = provider;
    IProvisioningPanelLoginPlugin login = provider;
    IProvisioningPanelPackagesPlugin packages = provider;
    IProvisioningPanelAccountRulesPlugin rules = provider;
    var ct = CancellationToken.None;

    object result = Required("job") switch
    {
        "test" => await accounts.TestConnectionAsync(new(server), ct),
        "create" => await accounts.CreateAccountAsync(
            new(server, new PanelService(serviceId, null), level, Required("user"), Required("domain"), Required("password"),
                new PanelPackage(Required("package")), new PanelClient(settings["client-name"], settings["client-email"])),
            ct),
        "suspend" => await accounts.SuspendAccountAsync(new(server, Account()), ct),
        "unsuspend" => await accounts.UnsuspendAccountAsync(new(server, Account()), ct),
        "terminate" => await accounts.TerminateAccountAsync(new(server, Account()), ct),
        "change-package" => await accounts.ChangePackageAsync(new(server, Account(), new PanelPackage(Required("package"))), ct),
        "change-password" => await accounts.ChangePasswordAsync(new(server, Account(), Required("new-password")), ct),
        "sso" => await login.CreateSsoLinkAsync(new(server, Account(), Required("caller-ip"), settings["target-path"]), ct),
        "usage" => await accounts.GetUsageAsync(new(server, Account()), ct),
        "list-accounts" => await accounts.ListAccountsAsync(new(server, level, settings["cursor"]), ct),
        "packages" => await packages.ListPackagesAsync(new(server), ct),
        "login-details" => await login.GetLoginDetailsAsync(new(server, Account()), ct),
        "account" => await accounts.GetAccountAsync(new(server, Account()), ct),
        "check-names" => await rules.CheckAccountNamesAsync(new(settings["user"], settings["domain"]), ct),
        var job => throw new ArgumentException($"There is no job {job}."),
    };
    // Disposing the factory here flushes log messages still queued for the console before the
    // result line is written. The using declaration disposes it again at exit.
    logging.Dispose();
    Console.WriteLine(result);
    return 0;
}
catch (Exception failure)
{
    logging.Dispose();
    Console.WriteLine(failure);
    return 1;
}

/// <summary>The host's transport: one HttpClient for every server.</summary>
internal sealed class OneClientTransport(HttpClient client) : IPanelTransport
{
    /// <summary>
    /// The server argument is ignored, so every connection shares the one client, which the using
    /// declaration in the top-level code disposes when the job ends.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection server) => client;
}

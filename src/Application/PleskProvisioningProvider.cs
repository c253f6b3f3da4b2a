/*
 * Translates the host panel's provisioning requests into calls on one IPleskApi client built from
 * the transport. Every public operation except the name check and the connection test runs through
 * RefuseWhenKeyRefusedAsync, so a rejected API key becomes an AccessDenied refusal instead of an
 * exception. Each core method first rejects a null context, then builds a connection with
 * TryConnect and refuses at once when that yields none. A lookup whose outcome is Unknown throws
 * Undecided instead of guessing. When Plesk refuses a change, the customer is looked up again to
 * tell a missing account, a change already in place and a real refusal apart.
 */
using System.Globalization;
using Hostpanel.Sdk.Base;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Plesk.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Plesk.Domain;
using Renrelia.Hostpanel.Plugins.Plesk.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Plesk.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Renrelia.Hostpanel.Plugins.Plesk.Application;

/// <summary>Puts hosting accounts on a Plesk server. Account names are the client's own user name and domain; packages are reused, never created; passwords are accepted, never taken from Plesk.</summary>
public sealed class PleskProvisioningProvider : ProvisioningProviderBase, IProvisioningPanelLoginPlugin, IProvisioningPanelPackagesPlugin, IProvisioningPanelAccountPlugin, IProvisioningPanelAccountRulesPlugin
{
    /// <summary>
    /// Passed to the base constructor as this plugin's identifier.
    /// </summary>
    public const string PluginId = "plesk";

    /// <summary>
    /// Start of the single sign-on link; the escaped session id is appended right after the equals
    /// sign, so that sign must stay last in this string.
    /// </summary>
    private const string SessionEntryPath = "/enterprise/rsession_init.php?PLESKSESSID=";
    /// <summary>
    /// Appended after the session id only when a valid target path is given; the leading ampersand
    /// joins it to the query that SessionEntryPath begins.
    /// </summary>
    private const string RedirectParameter = "&success_redirect_url=";
    /// <summary>
    /// Reason given whenever Plesk refuses without a more specific cause, and also for reseller
    /// requests and for servers without a usable connection.
    /// </summary>
    private const PanelRefusalReason UnexplainedRefusal = PanelRefusalReason.Unsupported;

    /// <summary>
    /// Number of subscriptions asked for per ListAccountsAsync call; the page's HasMore flag
    /// decides whether a cursor is returned.
    /// </summary>
    private const int ListPageSize = 100;

    /// <summary>
    /// Built once in the constructor and shared by every operation; the provider keeps no
    /// per-account state between calls.
    /// </summary>
    private readonly IPleskApi _api;
    /// <summary>
    /// Source of the current time for usage reads, so the traffic period can be fixed under test.
    /// </summary>
    private readonly TimeProvider _clock;

    /// <summary>
    /// Public entry point that uses the system clock; the internal overload takes any TimeProvider.
    /// </summary>
    public PleskProvisioningProvider(IConfiguration configuration, ILogger<PleskProvisioningProvider> logger, IPanelTransport transport) : this(configuration, logger, transport, TimeProvider.System) { }

    /// <summary>
    /// The API client is given the base class's Logger, which the base initializer has set up
    /// before this body runs.
    /// </summary>
    internal PleskProvisioningProvider(IConfiguration configuration, ILogger<PleskProvisioningProvider> logger, IPanelTransport transport, TimeProvider clock) : base(PluginId, configuration, logger)
    {
        _api = new PleskApiClient(transport, Logger);
        _clock = clock;
    }

    /// <summary>
    /// The Refused factory is the fallback, so an authentication refusal anywhere inside creation
    /// yields a refusal with AccessDenied.
    /// </summary>
    public Task<PanelCreateResult> CreateAccountAsync(PanelCreateAccountContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => CreateAccountCoreAsync(context, ct), PanelCreateResult.Refused);

    private async Task<PanelCreateResult> CreateAccountCoreAsync(PanelCreateAccountContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelCreateResult.Refused(UnexplainedRefusal);
        // Reseller requests are refused before any call through the API client.
        if (context.Level == PanelAccountLevel.Reseller)
        {
            Logger.LogWarning("Plesk provisioning for service {ServiceId} refused: reseller accounts are not supported.", context.Service.ServiceId);
            return PanelCreateResult.Refused(UnexplainedRefusal);
        }
        // Input that cannot be sent is refused with a specific reason before anything reaches the
        // panel.
        if (RefusalFor(context) is { } refusal) return PanelCreateResult.Refused(refusal);

        var serviceId = context.Service.ServiceId;
        // The server's configured address is matched against Plesk's IP list; Unknown throws,
        // while a definite absence refuses because the subscription needs an address.
        var found = await _api.FindHostingIpAsync(connection, context.Server.IpAddress, ct);
        if (found.Outcome == PleskLookupOutcome.Unknown) throw PleskApiException.Undecided();
        if (found.Value is not { } address)
        {
            Logger.LogWarning("Plesk provisioning for service {ServiceId} found no shared IP address.", serviceId);
            return PanelCreateResult.Refused(UnexplainedRefusal);
        }

        // The customer and its subscription are two actions, and Plesk may refuse one of them.
        if (!await _api.AddCustomerAsync(connection, CustomerOf(context), ct))
            return await ReportExistingCustomerAsync(connection, context, ct);

        // The package is named, not created, so the plan must already exist on the server;
        // ExplainRefusedOrderAsync checks for that if this call is refused.
        var subscription = new PleskNewSubscription(context.Username, context.DomainName, address, context.Package.Name, context.Username, context.Password);
        var added = await _api.AddSubscriptionAsync(connection, subscription, ct);
        // On success the user name is returned as the account's reference, with the connection's
        // base URL as its location.
        if (added.IsSuccess)
        {
            Logger.LogInformation("Plesk account created for service {ServiceId}.", serviceId);
            return PanelCreateResult.Created(context.Username, connection.BaseUrl);
        }

        // A refused add may still have left a subscription under this user name; finding one turns
        // the refusal into AlreadyExists with its domain.
        var existing = await _api.FindSubscriptionAsync(connection, context.Username, ct);
        if (existing.Value is { } subscriptionMade)
        {
            Logger.LogInformation("Plesk subscription for service {ServiceId} was made despite the refusal.", serviceId);
            return PanelCreateResult.AlreadyExists(context.Username, subscriptionMade.Domain, connection.BaseUrl);
        }
        // Tested only after the value check, so a found subscription wins and NotFound falls
        // through to the cleanup below.
        if (existing.Outcome == PleskLookupOutcome.Unknown) throw PleskApiException.Undecided();

        // Removes the customer made above so it is not left without hosting; a failed delete is
        // only logged and the caller still sees the refusal.
        if (!await _api.DeleteCustomerAsync(connection, context.Username, ct))
            Logger.LogWarning("Plesk customer of service {ServiceId} could not be removed after its subscription was refused.", serviceId);

        Logger.LogWarning("Plesk refused to create the subscription for service {ServiceId}.", serviceId);
        // The refusal reason comes from Plesk's error code or a second plan lookup.
        return PanelCreateResult.Refused(await ExplainRefusedOrderAsync(connection, context.Package, added.ErrorCode, ct));
    }

    public Task<PanelActionResult> SuspendAccountAsync(PanelSuspendContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => SuspendAccountCoreAsync(context, ct), PanelActionResult.Refused);

    private async Task<PanelActionResult> SuspendAccountCoreAsync(PanelSuspendContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelActionResult.Refused(UnexplainedRefusal);
        // SetSuspendedAsync is shared with unsuspend; the flag chooses both the request and which
        // current state counts as already done.
        return await SetSuspendedAsync(connection, AccountOf(context.Service), suspended: true, ct);
    }

    public Task<PanelActionResult> UnsuspendAccountAsync(PanelAccountContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => UnsuspendAccountCoreAsync(context, ct), PanelActionResult.Refused);

    private async Task<PanelActionResult> UnsuspendAccountCoreAsync(PanelAccountContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelActionResult.Refused(UnexplainedRefusal);
        // Same path with the flag false, so a customer that is already active yields AlreadyDone.
        return await SetSuspendedAsync(connection, AccountOf(context.Service), suspended: false, ct);
    }

    public Task<PanelActionResult> TerminateAccountAsync(PanelTerminateContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => TerminateAccountCoreAsync(context, ct), PanelActionResult.Refused);

    private async Task<PanelActionResult> TerminateAccountCoreAsync(PanelTerminateContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelActionResult.Refused(UnexplainedRefusal);

        // The recorded login addresses the customer; termination deletes that customer and removes
        // no subscription separately.
        var login = AccountOf(context.Service);
        if (await _api.DeleteCustomerAsync(connection, login, ct))
        {
            Logger.LogInformation("Plesk account {User} terminated.", login);
            return PanelActionResult.Done();
        }

        // A refused delete followed by no customer counts as already terminated, so a repeated
        // termination still ends in success; a customer still present is a real refusal.
        if (await FindCustomerAsync(connection, login, ct) is null)
        {
            Logger.LogInformation("Plesk account {User} was already removed.", login);
            return PanelActionResult.AlreadyDone();
        }
        return PanelActionResult.Refused(UnexplainedRefusal);
    }

    public Task<PanelActionResult> ChangePackageAsync(PanelChangePackageContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => ChangePackageCoreAsync(context, ct), PanelActionResult.Refused);

    private async Task<PanelActionResult> ChangePackageCoreAsync(PanelChangePackageContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelActionResult.Refused(UnexplainedRefusal);
        // Checked before the lookup so an unsendable name never reaches the API; it is reported
        // like a name Plesk does not have.
        if (!PleskInputRules.IsSendable(context.Package.Name)) return PanelActionResult.Refused(PanelRefusalReason.UnknownPackage);

        // The plan is found by name to get the GUID the switch call needs; Unknown throws,
        // NotFound refuses as an unknown package.
        var plan = await _api.FindPlanGuidAsync(connection, context.Package.Name, ct);
        if (plan.Outcome == PleskLookupOutcome.Unknown) throw PleskApiException.Undecided();
        if (plan.Value is not { } planGuid) return PanelActionResult.Refused(PanelRefusalReason.UnknownPackage);

        var login = AccountOf(context.Service);
        if (await _api.SwitchSubscriptionPlanAsync(connection, login, planGuid, ct))
        {
            Logger.LogInformation("Plesk package changed for {User}.", login);
            return PanelActionResult.Done();
        }
        // A refused switch becomes NotFound when the customer is gone, otherwise Refused.
        return await ActionNotFoundOrRefusedAsync(connection, login, ct);
    }

    public Task<PanelActionResult> ChangePasswordAsync(PanelChangePasswordContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => ChangePasswordCoreAsync(context, ct), PanelActionResult.Refused);

    private async Task<PanelActionResult> ChangePasswordCoreAsync(PanelChangePasswordContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelActionResult.Refused(UnexplainedRefusal);
        // An unsendable password is refused before either password call, so the two can never be
        // left out of step by this check.
        if (!PleskInputRules.IsSendable(context.NewPassword)) return PanelActionResult.Refused(PanelRefusalReason.PasswordRejected);

        // The customer and its system user share the password — the user is what logs in to the Plesk panel.
        var login = AccountOf(context.Service);
        // The customer password goes first; if it is refused nothing has changed yet, so the
        // ordinary not-found-or-refused answer fits.
        if (!await _api.SetCustomerPasswordAsync(connection, login, context.NewPassword, ct))
            return await ActionNotFoundOrRefusedAsync(connection, login, ct);
        if (!await _api.SetSystemUserPasswordAsync(connection, login, context.NewPassword, ct))
        {
            // The task has no place to record a half-done change, so this stops the job for operator inspection.
            Logger.LogWarning("Plesk changed the password of {User} but refused the system user password.", login);
            throw PleskApiException.Undecided();
        }

        Logger.LogInformation("Plesk password changed for {User}.", login);
        return PanelActionResult.Done();
    }

    public Task<PanelSsoResult> CreateSsoLinkAsync(PanelSsoContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => CreateSsoLinkCoreAsync(context, ct), PanelSsoResult.Refused);

    private async Task<PanelSsoResult> CreateSsoLinkCoreAsync(PanelSsoContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelSsoResult.Refused(UnexplainedRefusal);

        var login = AccountOf(context.Service);
        // Plesk binds a session to the remote address, so an address that cannot be sent becomes a session bound to another.
        if (PleskBrowserAddress.Parse(context.CallerIp) is not { } address)
        {
            Logger.LogWarning("Plesk SSO for {User} refused: no browser has the caller's address; check the trusted proxies.", login);
            return await SsoNotFoundOrRefusedAsync(connection, login, ct);
        }
        // A private address only adds a warning; the session is still opened and the link issued.
        if (address.IsPrivate) Logger.LogWarning("Plesk SSO for {User} binds the session to a private address; if the link fails, check the trusted proxies.", login);

        // The session is asked for with the login and the browser's address text; no value means
        // Plesk refused it, and a customer lookup then picks NotFound or Refused.
        var created = await _api.CreateSessionAsync(connection, login, address.Text, ct);
        if (created.Value is not { } session) return await SsoNotFoundOrRefusedAsync(connection, login, ct);

        Logger.LogInformation("Plesk session opened for {User}.", login);

        // The session id is escaped so it cannot break the query; for example a session id a+b is
        // appended as a%2Bb.
        var link = connection.BaseUrl + SessionEntryPath + Uri.EscapeDataString(session);
        // Without a target path the plain session link is issued.
        if (context.TargetPath is null) return PanelSsoResult.Issued(link);
        if (!PleskTargetPath.IsValid(context.TargetPath))
        {
            // The path is caller-supplied and disposable, so a bad one never reads as a refusal of the account.
            Logger.LogWarning("Plesk SSO for {User} ignored a target path that is not a panel page.", login);
            return PanelSsoResult.Issued(link);
        }
        // The target path is escaped as one value, so its own slashes and query characters stay
        // inside the redirect parameter; for example /smb/?x=1 becomes %2Fsmb%2F%3Fx%3D1.
        return PanelSsoResult.Issued(link + RedirectParameter + Uri.EscapeDataString(context.TargetPath));
    }

    public Task<PanelUsageResult> GetUsageAsync(PanelAccountContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => GetUsageCoreAsync(context, ct), PanelUsageResult.Refused);

    private async Task<PanelUsageResult> GetUsageCoreAsync(PanelAccountContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelUsageResult.Refused(UnexplainedRefusal);

        // One instant serves both as the start of the traffic period and as the reading's
        // timestamp, so the two always agree.
        var now = _clock.GetUtcNow();
        var found = await _api.FindUsageAsync(connection, AccountOf(context.Service), PleskTrafficPeriod.StartOf(now), ct);
        // Limits come from the subscription's limits record, with Plesk's site limit reported as
        // the domain limit.
        if (found.Value is { } usage) return PanelUsageResult.Read(new PanelUsage(usage.DiskUsedBytes, usage.Limits.DiskBytes, usage.TrafficUsedBytes, usage.Limits.TrafficBytes, now) { MailboxesLimit = usage.Limits.Mailboxes, DatabasesLimit = usage.Limits.Databases, DomainsLimit = usage.Limits.Sites });
        // Reached only when no usage came back: NotFound reports a missing account and any other
        // outcome throws.
        if (found.Outcome != PleskLookupOutcome.NotFound) throw PleskApiException.Undecided();
        return PanelUsageResult.NotFound();
    }

    /// <summary>
    /// Not wrapped by RefuseWhenKeyRefusedAsync; it catches every PleskApiException itself and
    /// turns it into a failed test.
    /// </summary>
    public async Task<PanelConnectionTestResult> TestConnectionAsync(PanelTestConnectionContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        // A server without a usable connection is reported as not configured, with nothing sent.
        if (!TryConnect(context.Server, out var connection)) return PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured);

        try
        {
            var found = await _api.GetServerInfoAsync(connection, ct);
            // A call that returns without a value is read as a rejected key rather than an
            // unreachable server.
            return found.Value is { } server
                ? PanelConnectionTestResult.Connected(server.Version, server.CustomerCount)
                : PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationRejected);
        }
        catch (PleskApiException ex)
        {
            // The type and status are enough to tell a bad key from a bad network in the operator's log.
            Logger.LogWarning("Plesk connection test failed for server {ServerId} ({ErrorType}, HTTP {HttpStatus}).", context.Server.ServerId, ex.GetType().Name, ex.HttpStatus);
            // IsAuthenticationRefusal alone separates a rejected key from an unreachable server.
            return PanelConnectionTestResult.Failed(ex.IsAuthenticationRefusal ? PanelConnectionOutcome.AuthenticationRejected : PanelConnectionOutcome.Unreachable);
        }
    }

    public Task<PanelAccountListResult> ListAccountsAsync(PanelListAccountsContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => ListAccountsCoreAsync(context, ct), PanelAccountListResult.Refused);

    private async Task<PanelAccountListResult> ListAccountsCoreAsync(PanelListAccountsContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return PanelAccountListResult.Refused(UnexplainedRefusal);
        // Listing refuses reseller level the same way creation does.
        if (context.Level == PanelAccountLevel.Reseller)
        {
            Logger.LogWarning("Plesk account listing refused: reseller accounts are not supported.");
            return PanelAccountListResult.Refused(UnexplainedRefusal);
        }
        // A null cursor starts from id 0; NumberStyles.None accepts plain digits only, so "250" is
        // passed as 250 while "-1", " 250" or a value beyond int range is refused.
        var fromId = 0;
        if (context.Cursor is not null && !int.TryParse(context.Cursor, NumberStyles.None, CultureInfo.InvariantCulture, out fromId))
            return PanelAccountListResult.Refused(UnexplainedRefusal); // The cursor is caller-supplied, but only a page this plugin returned indexes an account.

        var listed = await _api.ListSubscriptionsAsync(connection, fromId, ListPageSize, ct);
        // A page is required; a missing one throws instead of being reported as an empty list.
        if (listed.Value is not { } page) throw PleskApiException.Undecided();

        // Listed accounts carry no provisioning reference, and their server hostname is the
        // connection's base URL.
        var accounts = page.Accounts.Select(a => new PanelAccount(a.OwnerLogin, a.Domain, a.IsSuspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active, ProvisioningRef: null, ServerHostname: connection.BaseUrl)).ToList();
        // The next cursor is the id of the last account on this page and is set only when HasMore
        // is true; a full page ending with id 412 yields "412".
        var nextCursor = page.HasMore ? page.Accounts[^1].Id.ToString(CultureInfo.InvariantCulture) : null;
        return PanelAccountListResult.Page(accounts, nextCursor);
    }

    public Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesAsync(PanelListPackagesContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => ListPackagesCoreAsync(context, ct), ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused);

    private async Task<ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>> ListPackagesCoreAsync(PanelListPackagesContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Refused(UnexplainedRefusal);

        var plans = await _api.ListPlansAsync(connection, ct);
        // A missing plan list throws rather than reporting that the server has no packages.
        if (plans.Value is not { } available) throw PleskApiException.Undecided();

        // Plesk plans carry no bandwidth limit here, so it is null, and the site limit fills the
        // domain limit.
        return ValueResult<IReadOnlyList<PanelPackageDetails>, PanelRefusalReason>.Done(available
            .Select(plan => new PanelPackageDetails(plan.Name, plan.Limits.DiskBytes, plan.Limits.TrafficBytes, BandwidthLimitBytes: null, plan.Limits.Mailboxes, plan.Limits.Databases, plan.Limits.Sites))
            .ToList());
    }

    public Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsAsync(PanelAccountContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => GetLoginDetailsCoreAsync(context, ct), ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused);

    private async Task<ValueResult<PanelLoginDetails, PanelRefusalReason>> GetLoginDetailsCoreAsync(PanelAccountContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return ValueResult<PanelLoginDetails, PanelRefusalReason>.Refused(UnexplainedRefusal);
        var login = AccountOf(context.Service);
        // A missing customer gives NotFound; a customer without a subscription still gets details,
        // with a null domain.
        if (await FindCustomerAsync(connection, login, ct) is null) return ValueResult<PanelLoginDetails, PanelRefusalReason>.NotFound();

        var subscription = await _api.FindSubscriptionAsync(connection, login, ct);
        if (subscription.Outcome == PleskLookupOutcome.Unknown) throw PleskApiException.Undecided();
        // The address reported is the server's configured IP address, not the shared address
        // looked up at creation.
        return ValueResult<PanelLoginDetails, PanelRefusalReason>.Done(new PanelLoginDetails(login, Password: null, subscription.Value?.Domain, context.Server.IpAddress, connection.BaseUrl));
    }

    public Task<ValueResult<PanelAccount, PanelRefusalReason>> GetAccountAsync(PanelAccountContext context, CancellationToken ct) =>
        RefuseWhenKeyRefusedAsync(() => GetAccountCoreAsync(context, ct), ValueResult<PanelAccount, PanelRefusalReason>.Refused);

    private async Task<ValueResult<PanelAccount, PanelRefusalReason>> GetAccountCoreAsync(PanelAccountContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        if (!TryConnect(context.Server, out var connection)) return ValueResult<PanelAccount, PanelRefusalReason>.Refused(UnexplainedRefusal);
        var login = AccountOf(context.Service);

        if (await FindCustomerAsync(connection, login, ct) is not { } customer) return ValueResult<PanelAccount, PanelRefusalReason>.NotFound();

        // A customer without a hosting subscription has no domain.
        var subscription = await _api.FindSubscriptionAsync(connection, login, ct);
        if (subscription.Outcome == PleskLookupOutcome.Unknown) throw PleskApiException.Undecided();
        // The status comes from the customer record, not from the subscription.
        return ValueResult<PanelAccount, PanelRefusalReason>.Done(new PanelAccount(login, subscription.Value?.Domain, customer.IsSuspended ? PanelAccountStatus.Suspended : PanelAccountStatus.Active, ProvisioningRef: null, ServerHostname: connection.BaseUrl));
    }

    /// <summary>
    /// Runs without contacting Plesk; a name left null is not being checked and counts as
    /// acceptable.
    /// </summary>
    public Task<PanelAccountNamesCheck> CheckAccountNamesAsync(PanelAccountNamesContext context, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(context);
        return Task.FromResult(new PanelAccountNamesCheck(
            UsernameOk: context.Username is null || IsAcceptableName(context.Username),
            DomainNameOk: context.DomainName is null || IsAcceptableName(context.DomainName)));
    }

    /// <summary>True when a name is not blank and can be sent to the panel.</summary>
    private static bool IsAcceptableName(string name) => !string.IsNullOrWhiteSpace(name) && PleskInputRules.IsSendable(name);

    /// <summary>The reason to refuse with, before anything is sent; null when the request is acceptable.</summary>
    private static PanelRefusalReason? RefusalFor(PanelCreateAccountContext context)
    {
        // The checks run in this order and the first failure wins; a bad user name together with a
        // bad password yields UsernameInvalid.
        if (!PleskInputRules.IsSendable(context.Username)) return PanelRefusalReason.UsernameInvalid;
        if (!PleskInputRules.IsSendable(context.DomainName)) return PanelRefusalReason.DomainInvalid;
        if (!PleskInputRules.IsSendable(context.Password)) return PanelRefusalReason.PasswordRejected;
        if (!PleskInputRules.IsSendable(context.Package.Name)) return PanelRefusalReason.UnknownPackage;
        return null;
    }

    /// <summary>The client record the panel keeps; a name that cannot be sent falls back to the user name, and a client without a sendable email leaves the address empty.</summary>
    private static PleskNewCustomer CustomerOf(PanelCreateAccountContext context)
    {
        var name = context.Client.Name;
        var email = context.Client.Email;
        // User name and password go in unchanged, having already passed RefusalFor; only the
        // display name and email are trimmed, and only when used.
        return new PleskNewCustomer(
            context.Username,
            context.Password,
            DisplayName: !string.IsNullOrWhiteSpace(name) && PleskInputRules.IsSendable(name) ? name.Trim() : context.Username,
            Email: !string.IsNullOrWhiteSpace(email) && PleskInputRules.IsSendable(email) ? email.Trim() : null);
    }

    /// <summary>The login the plugin recorded on this account; empty would silently operate on every customer the call returns.</summary>
    private static string AccountOf(PanelService service)
    {
        // Both failures throw ArgumentException, which the key-refusal wrapper does not catch, so
        // they reach the caller as errors rather than refusals.
        var reference = service.ProvisioningRef ?? throw new ArgumentException("An operation on an account needs its provisioning reference.", nameof(service));
        return PleskInputRules.IsSendable(reference) ? reference : throw new ArgumentException("The provisioning reference is not one this plugin returned.", nameof(service));
    }

    /// <summary>
    /// Used when adding the customer is refused: no customer means a real refusal, and an existing
    /// one is reported as AlreadyExists with its subscription's domain, or null without one.
    /// </summary>
    private async Task<PanelCreateResult> ReportExistingCustomerAsync(PleskConnection connection, PanelCreateAccountContext context, CancellationToken ct)
    {
        if (await FindCustomerAsync(connection, context.Username, ct) is null)
        {
            Logger.LogWarning("Plesk refused to create the customer for service {ServiceId}.", context.Service.ServiceId);
            return PanelCreateResult.Refused(UnexplainedRefusal);
        }

        var subscription = await _api.FindSubscriptionAsync(connection, context.Username, ct);
        if (subscription.Outcome == PleskLookupOutcome.Unknown) throw PleskApiException.Undecided();
        Logger.LogInformation("Plesk customer for service {ServiceId} already exists.", context.Service.ServiceId);
        return PanelCreateResult.AlreadyExists(context.Username, subscription.Value?.Domain, connection.BaseUrl);
    }

    /// <summary>The reason for a refused subscription: error 1007 is a refusal of the domain, a package the server cannot find is an unknown package, anything else is unexplained.</summary>
    private async Task<PanelRefusalReason> ExplainRefusedOrderAsync(PleskConnection connection, PanelPackage package, int? errorCode, CancellationToken ct)
    {
        // The error code is tested first, so a name refusal needs no further call to the panel.
        if (errorCode == PleskErrorCodes.NameRefused) return PanelRefusalReason.DomainInvalid;

        // Only a definite NotFound blames the package; a found plan or an Unknown outcome gives
        // the unexplained refusal instead of throwing.
        var plan = await _api.FindPlanGuidAsync(connection, package.Name, ct);
        return plan.Outcome == PleskLookupOutcome.NotFound ? PanelRefusalReason.UnknownPackage : UnexplainedRefusal;
    }

    /// <summary>Changes the suspension; when Plesk refuses, the customer's current state tells whether the change was already in place.</summary>
    private async Task<PanelActionResult> SetSuspendedAsync(PleskConnection connection, string login, bool suspended, CancellationToken ct)
    {
        // On success the requested state is logged and reported as done without reading the
        // customer back.
        if (await _api.SetCustomerSuspendedAsync(connection, login, suspended, ct))
        {
            Logger.LogInformation("Plesk account {User} suspended: {Suspended}.", login, suspended);
            return PanelActionResult.Done();
        }

        // After a refused change, a missing customer is reported as NotFound.
        if (await FindCustomerAsync(connection, login, ct) is not { } customer) return PanelActionResult.NotFound();
        // A customer already in the requested state makes a repeated suspend or unsuspend report
        // AlreadyDone; any other state is a real refusal.
        if (customer.IsSuspended == suspended)
        {
            Logger.LogInformation("Plesk account {User} was already suspended: {Suspended}.", login, suspended);
            return PanelActionResult.AlreadyDone();
        }
        return PanelActionResult.Refused(UnexplainedRefusal);
    }

    /// <summary>
    /// Only exceptions whose IsAuthenticationRefusal is true are caught and turned into an
    /// AccessDenied result; every other exception propagates to the caller.
    /// </summary>
    private async Task<T> RefuseWhenKeyRefusedAsync<T>(Func<Task<T>> operation, Func<PanelRefusalReason, T> refused)
    {
        try
        {
            return await operation();
        }
        catch (PleskApiException ex) when (ex.IsAuthenticationRefusal)
        {
            Logger.LogWarning("Plesk refused the saved key (HTTP {HttpStatus}); the operation is refused as access denied.", ex.HttpStatus);
            return refused(PanelRefusalReason.AccessDenied);
        }
    }

    private bool TryConnect(PanelServerConnection server, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out PleskConnection? connection)
    {
        // The NotNullWhen attribute lets callers use the connection without a null check after a
        // true result.
        connection = PleskConnections.From(server);
        if (connection is null) Logger.LogWarning("Plesk server {ServerId} has no usable key or address; nothing was sent.", server.ServerId);
        return connection is not null;
    }

    /// <summary>
    /// Used after a refused session: no customer gives NotFound, an existing one gives Refused.
    /// </summary>
    private async Task<PanelSsoResult> SsoNotFoundOrRefusedAsync(PleskConnection connection, string login, CancellationToken ct) =>
        await FindCustomerAsync(connection, login, ct) is null ? PanelSsoResult.NotFound() : PanelSsoResult.Refused(UnexplainedRefusal);

    /// <summary>
    /// Shared by the package and password changes to tell a missing account from a refused change.
    /// </summary>
    private async Task<PanelActionResult> ActionNotFoundOrRefusedAsync(PleskConnection connection, string login, CancellationToken ct) =>
        await FindCustomerAsync(connection, login, ct) is null ? PanelActionResult.NotFound() : PanelActionResult.Refused(UnexplainedRefusal);

    /// <summary>
    /// Single customer lookup for the provider: Unknown throws Undecided, so callers only ever
    /// branch on null for not found.
    /// </summary>
    private async Task<PleskCustomer?> FindCustomerAsync(PleskConnection connection, string login, CancellationToken ct)
    {
        var customer = await _api.FindCustomerAsync(connection, login, ct);
        return customer.Outcome == PleskLookupOutcome.Unknown ? throw PleskApiException.Undecided() : customer.Value;
    }
}

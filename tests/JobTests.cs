/*
 * Drives every job of the Plesk provider against a PleskHarness. From the harness the tests read
 * back the server connection, a customer's stored state and the number of requests the provider
 * sent. xUnit makes a fresh class instance per test, so the _plesk field starts anew each time and
 * one test's changes never reach another. Tests that need another seed, a real socket handler or a
 * canned HTTP reply build their own harness. Assertions compare whole result records, so every
 * field of an outcome must match, not only its kind.
 */
using System.Net;
using System.Net.Sockets;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Provisioning;
using Hostpanel.Sdk.Plugins.Results;
using Renrelia.Hostpanel.Plugins.Plesk.Domain;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.Plesk.Tests;

public class JobTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly PleskHarness _plesk = new();

    /// <summary>
    /// Builds a create request with a fixed service id, password and client. Package and level
    /// default to Starter and Customer, so most tests pass only the user and domain.
    /// </summary>
    private PanelCreateAccountContext Create(string user, string domain, string package = "Starter", PanelAccountLevel level = PanelAccountLevel.Customer) =>
        new(_plesk.Server, new PanelService("7", null), level, user, domain, "Pass-word-1", new PanelPackage(package), new PanelClient("Ann Holder", "ann@example.com"));

    [Fact]
    public async Task TestConnectionReadsVersionAndCustomerCount() =>
        Assert.Equal(PanelConnectionTestResult.Connected("18.0.61", 1), await _plesk.Provider.TestConnectionAsync(new(_plesk.Server), None));

    [Fact]
    public async Task CreateAccountMakesACustomerWithItsSubscription()
    {
        Assert.Equal(PanelCreateResult.Created("ann", "https://plesk.test:8443"), await _plesk.Provider.CreateAccountAsync(Create("ann", "ann.example"), None));
        var account = await _plesk.Provider.GetAccountAsync(new(_plesk.Server, _plesk.Account("ann")), None);
        Assert.Equal(("ann", "ann.example", PanelAccountStatus.Active), (account.Value!.Username, account.Value.DomainName, account.Value.Status));
        var subscription = _plesk.Customer("ann")!.Subscriptions.Single();
        Assert.Equal(("192.0.2.10", "ann", "Pass-word-1"), (subscription.IpAddress, subscription.FtpLogin, subscription.FtpPassword));
        Assert.Equal(("Ann Holder", "ann@example.com"), (_plesk.Customer("ann")!.Name, _plesk.Customer("ann")!.Email));
    }

    [Fact]
    public async Task SuspendAccountSuspendsTheCustomer()
    {
        Assert.Equal(PanelActionResult.Done(), await _plesk.Provider.SuspendAccountAsync(new(_plesk.Server, _plesk.Account("demo")), None));
        // Reading the account back checks that the stub's stored status 16 comes out as Suspended.
        var account = await _plesk.Provider.GetAccountAsync(new(_plesk.Server, _plesk.Account("demo")), None);
        Assert.Equal(PanelAccountStatus.Suspended, account.Value!.Status);
    }

    [Fact]
    public async Task UnsuspendAccountActivatesTheCustomer()
    {
        // Starts from a seed with demo already suspended. Afterwards the stored status must be 0,
        // the only other value the stub accepts.
        var plesk = new PleskHarness(demoSuspended: true);
        Assert.Equal(PanelActionResult.Done(), await plesk.Provider.UnsuspendAccountAsync(new(plesk.Server, plesk.Account("demo")), None));
        Assert.Equal(0, plesk.Customer("demo")!.Status);
    }

    [Fact]
    public async Task TerminateAccountDeletesTheCustomer()
    {
        Assert.Equal(PanelActionResult.Done(), await _plesk.Provider.TerminateAccountAsync(new(_plesk.Server, _plesk.Account("demo")), None));
        Assert.Null(_plesk.Customer("demo"));
    }

    [Fact]
    public async Task ChangePackageSwitchesThePlan()
    {
        Assert.Equal(PanelActionResult.Done(), await _plesk.Provider.ChangePackageAsync(new(_plesk.Server, _plesk.Account("demo"), new PanelPackage("Business")), None));
        // The stub switches plans only by guid, so passing the name Business succeeds only if the
        // provider looks up that plan's guid first.
        Assert.Equal("Business", _plesk.Customer("demo")!.Subscriptions.Single().Plan);
    }

    [Fact]
    public async Task ChangePasswordSetsCustomerAndSystemUser()
    {
        Assert.Equal(PanelActionResult.Done(), await _plesk.Provider.ChangePasswordAsync(new(_plesk.Server, _plesk.Account("demo"), "New-pass-2"), None));
        // One password change must reach both the customer and its subscription's FTP user, which
        // the stub sets through separate customer/set and webspace/set packets.
        Assert.Equal(("New-pass-2", "New-pass-2"), (_plesk.Customer("demo")!.Password, _plesk.Customer("demo")!.Subscriptions.Single().FtpPassword));
    }

    /// <summary>
    /// A plain IPv4 caller with no target adds nothing after the session id. An IPv4-mapped IPv6
    /// caller is accepted and its path is URL-encoded into success_redirect_url. A path holding ..
    /// is dropped while the link is still issued.
    /// </summary>
    [Theory]
    [InlineData("203.0.113.5", null, "")]
    [InlineData("::ffff:203.0.113.5", "/smb/web/view", "&success_redirect_url=%2Fsmb%2Fweb%2Fview")]
    [InlineData("203.0.113.5", "/a/../admin", "")]
    public async Task SsoLinkOpensASessionAndAppendsOnlyAValidTargetPath(string callerIp, string? targetPath, string redirect)
    {
        var result = await _plesk.Provider.CreateSsoLinkAsync(new(_plesk.Server, _plesk.Account("demo"), callerIp, targetPath), None);
        // The 32 lowercase hex digits match the stub's session id, a Guid written in N format. The
        // expected suffix is escaped so it is matched literally.
        Assert.Matches("^https://plesk\\.test:8443/enterprise/rsession_init\\.php\\?PLESKSESSID=[0-9a-f]{32}" + System.Text.RegularExpressions.Regex.Escape(redirect) + "$", result.Link);
    }

    [Theory]
    [InlineData("127.0.0.1", "demo", PanelSsoResult.Kind.Refused)]
    [InlineData("10.0.0.5", "nobody", PanelSsoResult.Kind.NotFound)]
    public async Task SsoLinkForAnUnusableCallerOrAnUnknownAccountIsNotIssued(string callerIp, string login, PanelSsoResult.Kind outcome)
    {
        var result = await _plesk.Provider.CreateSsoLinkAsync(new(_plesk.Server, _plesk.Account(login), callerIp, null), None);
        Assert.Equal(outcome, result.Outcome);
    }

    [Fact]
    public async Task UsageSumsDiskAndTrafficSinceTheFirstOfTheMonthWithThePlanLimits()
    {
        var result = await _plesk.Provider.GetUsageAsync(new(_plesk.Server, _plesk.Account("demo")), None);
        // The test expects a disk figure of 6000 summed from the stub's disk_usage values. Traffic
        // of 340 counts only days from the first of PleskHarness.Now's month, ReadAt is that same
        // Now, and the limits equal Starter's in the package listing.
        var expected = new PanelUsage(6000, 1073741824, 340, 10737418240, PleskHarness.Now) { MailboxesLimit = 5, DatabasesLimit = 1, DomainsLimit = 1 };
        Assert.Equal(PanelUsageResult.Read(expected), result);
    }

    [Fact]
    public async Task ListAccountsGivesEverySubscription()
    {
        var result = await _plesk.Provider.ListAccountsAsync(new(_plesk.Server, PanelAccountLevel.Customer, null), None);
        Assert.Equal(new PanelAccount("demo", "demo.example", PanelAccountStatus.Active, null, "https://plesk.test:8443"), Assert.Single(result.Accounts!));
        Assert.Null(result.NextCursor);
    }

    [Fact]
    public async Task ListAccountsPagesAfterTheCursor()
    {
        // 120 extra accounts plus demo make 121. The first page holds 100 and the second 21 with
        // no cursor, and the distinct count of 121 shows the pages neither overlap nor skip an
        // account.
        var plesk = new PleskHarness(extraAccounts: 120);
        var first = await plesk.Provider.ListAccountsAsync(new(plesk.Server, PanelAccountLevel.Customer, null), None);
        Assert.Equal(100, first.Accounts!.Count);
        var second = await plesk.Provider.ListAccountsAsync(new(plesk.Server, PanelAccountLevel.Customer, first.NextCursor), None);
        Assert.Equal(21, second.Accounts!.Count);
        Assert.Null(second.NextCursor);
        Assert.Equal(121, first.Accounts.Concat(second.Accounts).Select(a => a.Username).Distinct().Count());
    }

    /// <summary>
    /// A negative or non-numeric cursor, or the Reseller level, must be refused before any request,
    /// as Requests staying 0 shows.
    /// </summary>
    [Theory]
    [InlineData("-1", PanelAccountLevel.Customer)]
    [InlineData("x7", PanelAccountLevel.Customer)]
    [InlineData(null, PanelAccountLevel.Reseller)]
    public async Task ListAccountsRefusesAForeignCursorOrTheResellerLevel(string? cursor, PanelAccountLevel level)
    {
        Assert.Equal(PanelAccountListResult.Refused(PanelRefusalReason.Unsupported), await _plesk.Provider.ListAccountsAsync(new(_plesk.Server, level, cursor), None));
        Assert.Equal(0, _plesk.Requests);
    }

    [Fact]
    public async Task ListPackagesGivesEveryPlanWithItsLimits()
    {
        var result = await _plesk.Provider.ListPackagesAsync(new(_plesk.Server), None);
        Assert.Equal(["Starter", "Business", "Unlimited"], result.Value!.Select(p => p.Name));
        // Plans come back in seed order. Bandwidth is null even for Starter, since the stub
        // reports no such limit.
        Assert.Equal(new PanelPackageDetails("Starter", 1073741824, 10737418240, null, 5, 1, 1), result.Value![0]);
        // The stub writes -1 for every limit a plan lacks, so this all-null row checks that the
        // provider reads -1 as no limit.
        Assert.Equal(new PanelPackageDetails("Unlimited", null, null, null, null, null, null), result.Value![2]);
    }

    [Fact]
    public async Task LoginDetailsNameTheAccountDomainAndServer() =>
        Assert.Equal(
            new PanelLoginDetails("demo", null, "demo.example", "192.0.2.10", "https://plesk.test:8443"),
            (await _plesk.Provider.GetLoginDetailsAsync(new(_plesk.Server, _plesk.Account("demo")), None)).Value);

    [Fact]
    public async Task GetAccountReadsTheAccountOrNotFound()
    {
        Assert.Equal(
            ValueResult<PanelAccount, PanelRefusalReason>.Done(new PanelAccount("demo", "demo.example", PanelAccountStatus.Active, null, "https://plesk.test:8443")),
            await _plesk.Provider.GetAccountAsync(new(_plesk.Server, _plesk.Account("demo")), None));
        Assert.Equal(ValueResult<PanelAccount, PanelRefusalReason>.NotFound(), await _plesk.Provider.GetAccountAsync(new(_plesk.Server, _plesk.Account("nobody")), None));
    }

    /// <summary>
    /// A blank username and a domain holding a tab both fail without any request, while names left
    /// null pass because there is nothing to check.
    /// </summary>
    [Theory]
    [InlineData("ann", "ann.example", true, true)]
    [InlineData(" ", "bad\tname", false, false)]
    [InlineData(null, null, true, true)]
    public async Task CheckAccountNamesRefusesBlankOrUnsendableNames(string? user, string? domain, bool userOk, bool domainOk)
    {
        Assert.Equal(new PanelAccountNamesCheck(userOk, domainOk), await _plesk.Provider.CheckAccountNamesAsync(new(user, domain), None));
        Assert.Equal(0, _plesk.Requests);
    }

    /// <summary>
    /// Each row is refused before anything is sent. The Reseller level gives Unsupported, a newline
    /// in the user gives UsernameInvalid, a NUL in the domain gives DomainInvalid and a tab in the
    /// package name gives UnknownPackage.
    /// </summary>
    [Theory]
    [InlineData("ann", "ann.example", "Starter", PanelAccountLevel.Reseller, PanelRefusalReason.Unsupported)]
    [InlineData("an\nn", "ann.example", "Starter", PanelAccountLevel.Customer, PanelRefusalReason.UsernameInvalid)]
    [InlineData("ann", "ann.example\u0000", "Starter", PanelAccountLevel.Customer, PanelRefusalReason.DomainInvalid)]
    [InlineData("ann", "ann.example", "Star\ter", PanelAccountLevel.Customer, PanelRefusalReason.UnknownPackage)]
    public async Task CreateRefusesTheResellerLevelAndUnsendableInputWithNothingSent(string user, string domain, string package, PanelAccountLevel level, PanelRefusalReason reason)
    {
        Assert.Equal(PanelCreateResult.Refused(reason), await _plesk.Provider.CreateAccountAsync(Create(user, domain, package, level), None));
        Assert.Equal(0, _plesk.Requests);
    }

    [Fact]
    public async Task CreateForALoginPleskHoldsReportsItsDomain() =>
        Assert.Equal(PanelCreateResult.AlreadyExists("demo", "demo.example", "https://plesk.test:8443"), await _plesk.Provider.CreateAccountAsync(Create("demo", "other.example"), None));

    /// <summary>
    /// In each row the stub refuses the subscription after customer/add has already made ann:
    /// either demo already hosts the domain or the plan Gold does not exist. The test expects ann
    /// to be gone again.
    /// </summary>
    [Theory]
    [InlineData("demo.example", "Starter", PanelRefusalReason.DomainInvalid)]
    [InlineData("ann.example", "Gold", PanelRefusalReason.UnknownPackage)]
    public async Task CreateWithARefusedSubscriptionRemovesTheNewCustomer(string domain, string package, PanelRefusalReason reason)
    {
        Assert.Equal(PanelCreateResult.Refused(reason), await _plesk.Provider.CreateAccountAsync(Create("ann", domain, package), None));
        Assert.Null(_plesk.Customer("ann"));
    }

    [Fact]
    public async Task RepeatingASuspendOrTerminateIsAlreadyDone()
    {
        // The second suspend meets the stub's refusal of a status the customer already has, and
        // the test expects AlreadyDone. A second terminate finds no customer and is likewise
        // AlreadyDone.
        var context = new PanelSuspendContext(_plesk.Server, _plesk.Account("demo"));
        await _plesk.Provider.SuspendAccountAsync(context, None);
        Assert.Equal(PanelActionResult.AlreadyDone(), await _plesk.Provider.SuspendAccountAsync(context, None));
        await _plesk.Provider.TerminateAccountAsync(new(_plesk.Server, _plesk.Account("demo")), None);
        Assert.Equal(PanelActionResult.AlreadyDone(), await _plesk.Provider.TerminateAccountAsync(new(_plesk.Server, _plesk.Account("demo")), None));
    }

    [Fact]
    public async Task ActionsOnWhatPleskLacksAreRefusedOrNotFound()
    {
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.UnknownPackage), await _plesk.Provider.ChangePackageAsync(new(_plesk.Server, _plesk.Account("demo"), new PanelPackage("Gold")), None));
        Assert.Equal(PanelActionResult.NotFound(), await _plesk.Provider.ChangePasswordAsync(new(_plesk.Server, _plesk.Account("nobody"), "New-pass-2"), None));
        Assert.Equal(PanelActionResult.NotFound(), await _plesk.Provider.UnsuspendAccountAsync(new(_plesk.Server, _plesk.Account("nobody")), None));
    }

    [Fact]
    public async Task AWrongKeyIsAccessDeniedForAJobAndRejectedForTheTest()
    {
        // With a wrong key the stub answers every packet with its authentication error. Jobs
        // report that as AccessDenied and the connection test as AuthenticationRejected, and
        // demo's status stays 0 because nothing was suspended.
        _plesk.Server = _plesk.Server with { AccessHash = "wrong" };
        Assert.Equal(PanelActionResult.Refused(PanelRefusalReason.AccessDenied), await _plesk.Provider.SuspendAccountAsync(new(_plesk.Server, _plesk.Account("demo")), None));
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationRejected), await _plesk.Provider.TestConnectionAsync(new(_plesk.Server), None));
        Assert.Equal(0, _plesk.Customer("demo")!.Status);
    }

    [Fact]
    public async Task AnUnusableConnectionIsNotConfiguredAndNothingListeningIsUnreachable()
    {
        // An empty access hash is NotConfigured. For Unreachable, binding port 0 picks a free port
        // that is released at once, so the real SocketsHttpHandler then finds nothing listening
        // there.
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.NotConfigured), await _plesk.Provider.TestConnectionAsync(new(_plesk.Server with { AccessHash = "" }), None));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var plesk = new PleskHarness(network: new SocketsHttpHandler());
        plesk.Server = new PanelServerConnection("1", "localhost", PleskHarness.Key) { Port = port, UseHttp = true };
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.Unreachable), await plesk.Provider.TestConnectionAsync(new(plesk.Server), None));
    }

    [Fact]
    public async Task AnHttp401IsAnAuthenticationRefusal()
    {
        // A bare HTTP 401 with no body is treated like a wrong key.
        var plesk = new PleskHarness(answer: () => new HttpResponseMessage(HttpStatusCode.Unauthorized));
        Assert.Equal(PanelUsageResult.Refused(PanelRefusalReason.AccessDenied), await plesk.Provider.GetUsageAsync(new(plesk.Server, plesk.Account("demo")), None));
        Assert.Equal(PanelConnectionTestResult.Failed(PanelConnectionOutcome.AuthenticationRejected), await plesk.Provider.TestConnectionAsync(new(plesk.Server), None));
    }

    /// <summary>
    /// The first row pads with 1024 × 1024 + 1 spaces, so with the 13 characters of the two tags
    /// the body is 1,048,590 bytes. The second row is well-formed XML whose root is not packet.
    /// Both rows throw PleskApiException rather than returning a result.
    /// </summary>
    [Theory]
    [InlineData(1024 * 1024 + 1, "The Plesk server answered more than the size cap allows.")]
    [InlineData(0, "The Plesk server answered something that is not a Plesk XML API reply.")]
    public async Task AnOversizedOrNonPacketAnswerRaises(int padding, string message)
    {
        var plesk = new PleskHarness(answer: () => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("<html>" + new string(' ', padding) + "</html>") });
        var failure = await Assert.ThrowsAsync<PleskApiException>(() => plesk.Provider.GetAccountAsync(new(plesk.Server, plesk.Account("demo")), None));
        Assert.Equal(message, failure.Message);
    }
}

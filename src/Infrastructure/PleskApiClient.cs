/*
 * Builds each Plesk operation as an XML element tree, posts it through one private pipeline, and
 * turns the parsed reply into a lookup, a boolean or a command result. Every public method builds
 * its operation and calls SendAsync. SendAsync uses ExchangeAsync to post the packet with the key
 * header, check the answering host and the HTTP status, and read a size-bounded body. It then
 * parses the reply, throws on anything that is not a reply or is an access refusal, and hands any
 * other refusal back to the caller. Lookups map a refusal to NotFound only for specific error
 * codes, treat malformed data as Unknown, and usage needs a second round trip keyed by the
 * subscription id from the first. Listings are read against the 16 MiB bound and everything else
 * against 1 MiB.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Renrelia.Hostpanel.Plugins.Plesk.Application.Interfaces;
using Renrelia.Hostpanel.Plugins.Plesk.Domain;
using Renrelia.Hostpanel.Plugins.Plesk.Domain.Enums;
using Microsoft.Extensions.Logging;
using Hostpanel.Sdk.Plugins.Enums;
using Hostpanel.Sdk.Plugins.Http;
using Hostpanel.Sdk.Plugins.Provisioning;

namespace Renrelia.Hostpanel.Plugins.Plesk.Infrastructure;

/// <summary>
/// Speaks the Plesk XML protocol and reads its answers, and nothing else. The
/// wire format, the <c>KEY</c> header, the way a refusal is read out of an HTTP
/// 200, the extra round trip that fetches an account's transfer, the address
/// types as the panel reports them — all of that lives here.
/// </summary>
internal sealed class PleskApiClient : IPleskApi
{
    /// <summary>How large an answer may be before the exchange stops being trusted.</summary>
    public const int MaxResponseBytes = 1 * 1024 * 1024;

    /// <summary>The bound a whole-installation listing is read against.</summary>
    public const int MaxListingResponseBytes = 16 * 1024 * 1024;

    /// <summary>The element naming an account's owner by login.</summary>
    private const string OwnerLoginElement = "owner-login";

    /// <summary>The element carrying an object's id.</summary>
    private const string IdElement = "id";

    /// <summary>
    /// Limit names, each matched exactly against the text of a limit's name child by ReadLimit. The
    /// first two are read as byte amounts and the rest as counts narrowed to int.
    /// </summary>
    private const string DiskSpaceLimit = "disk_space";

    private const string TrafficLimit = "max_traffic";

    private const string MailboxesLimit = "max_box";

    private const string DatabasesLimit = "max_db";

    private const string SitesLimit = "max_site";

    /// <summary>The default deadline on reading a response body to its end.</summary>
    public const int DefaultBodyTimeoutSeconds = 60;

    /// <summary>The one RPC endpoint.</summary>
    private const string AgentPath = "/enterprise/control/agent.php";

    /// <summary>The header carrying the API key, named on the wire rather than spelled at a call site.</summary>
    private const string KeyHeader = "KEY";

    /// <summary>The content type a request is sent as.</summary>
    private const string XmlMediaType = "text/xml";

    /// <summary>The shared address type, as the panel reports it.</summary>
    private const string SharedIpType = "shared";

    /// <summary>The exclusive address type, as the panel reports it.</summary>
    private const string ExclusiveIpType = "exclusive";

    /// <summary>Virtual hosting — the only hosting type this module creates.</summary>
    private const string VirtualHostingType = "vrt_hst";

    /// <summary>
    /// The transport supplies an HttpClient for the connection's server on each exchange.
    /// _bodyTimeout bounds only the reading of the body; sending and receiving headers are bounded
    /// separately by HeadersTimeout.
    /// </summary>
    private readonly IPanelTransport _transport;
    private readonly ILogger _logger;
    private readonly TimeSpan _bodyTimeout;

    /// <summary>
    /// Chains to the three-argument constructor with the 60-second default body deadline.
    /// </summary>
    public PleskApiClient(IPanelTransport transport, ILogger logger) : this(transport, logger, TimeSpan.FromSeconds(DefaultBodyTimeoutSeconds))
    {
    }

    /// <summary>
    /// A single PluginHttp on the system clock, shared by every exchange this instance makes and
    /// set up before either constructor body runs.
    /// </summary>
    private readonly PluginHttp _pluginHttp = new(TimeProvider.System);

    public PleskApiClient(IPanelTransport transport, ILogger logger, TimeSpan bodyTimeout)
    {
        _transport = transport;
        _logger = logger;
        _bodyTimeout = bodyTimeout;
    }

    /// <summary>
    /// Returns the installation's client count and panel version. Any refusal that SendAsync did
    /// not already throw for becomes Unknown.
    /// </summary>
    public async Task<PleskLookup<PleskServerInfo>> GetServerInfoAsync(PleskConnection connection, CancellationToken ct)
    {
        // server.get_stat's reply nests the whole installation under <result><stat>.
        var reply = await SendAsync(
            connection, new XElement("server", new XElement("get", new XElement("stat"))), ct);
        if (!reply.IsSuccess)
        {
            return PleskLookup<PleskServerInfo>.Unknown;
        }

        // A success with no stat element throws rather than returning Unknown. A missing or
        // non-integer clients value falls back to 0, so a count of 0 does not prove the panel
        // reported none, and the version may be null.
        var stat = reply.Result?.Element("stat") ?? throw PleskApiException.NotAReply();
        return PleskLookup<PleskServerInfo>.Found(new PleskServerInfo(
            int.TryParse(
                stat.Element("objects")?.Element("clients")?.Value,
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var clients) ? clients : 0,
            stat.Element("version")?.Element("plesk_version")?.Value));
    }

    /// <summary>
    /// Looks up one customer by exact login, asking only for its gen_info dataset.
    /// </summary>
    public async Task<PleskLookup<PleskCustomer>> FindCustomerAsync(
        PleskConnection connection, string login, CancellationToken ct)
    {
        var reply = await SendAsync(connection, Customer(
            "get",
            ByLogin(login),
            new XElement("dataset", new XElement("gen_info"))), ct);
        if (!reply.IsSuccess)
        {
            // Only ObjectNotFound counts as absence. Access refusals never reach this point
            // because SendAsync has already thrown for them.
            return reply.ErrorCode == PleskErrorCodes.ObjectNotFound ? PleskLookup<PleskCustomer>.NotFound : PleskLookup<PleskCustomer>.Unknown;
        }

        var info = reply.Result?.Element("data")?.Element("gen_info");
        // Both the login and an integer status must be present, or the answer is Unknown. A status
        // of 0 becomes false in the second argument and any other value, such as 16, becomes true.
        if (info?.Element("login")?.Value is not { } foundLogin
            || !int.TryParse(info.Element("status")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var status))
        {
            return PleskLookup<PleskCustomer>.Unknown;
        }

        return PleskLookup<PleskCustomer>.Found(new PleskCustomer(foundLogin, status != 0));
    }

    /// <summary>
    /// The order inside gen_info is pname, login, passwd, then the optional email appended last.
    /// Only success is returned, and the error code is dropped.
    /// </summary>
    public async Task<bool> AddCustomerAsync(
        PleskConnection connection, PleskNewCustomer customer, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(customer);

        var info = new XElement("gen_info",
            new XElement("pname", customer.DisplayName),
            new XElement("login", customer.Login),
            new XElement("passwd", customer.Password));
        // A null email leaves the element out entirely rather than sending it empty.
        if (customer.Email is not null)
        {
            info.Add(new XElement("email", customer.Email));
        }

        var reply = await SendAsync(connection, Customer("add", info), ct);
        return reply.IsSuccess;
    }

    /// <summary>
    /// The enum's numeric value is what goes on the wire as the customer's status.
    /// </summary>
    public Task<bool> SetCustomerSuspendedAsync(
        PleskConnection connection, string login, bool suspended, CancellationToken ct)
    {
        var status = suspended ? PleskCustomerStatus.DisabledByAdmin : PleskCustomerStatus.Active;
        return SetCustomerAsync(connection, login, new XElement("status", (int)status), ct);
    }

    /// <summary>
    /// Sends the password as the single gen_info value of a customer set.
    /// </summary>
    public Task<bool> SetCustomerPasswordAsync(
        PleskConnection connection, string login, string password, CancellationToken ct)
        => SetCustomerAsync(connection, login, new XElement("passwd", password), ct);

    public async Task<bool> DeleteCustomerAsync(
        PleskConnection connection, string login, CancellationToken ct)
    {
        var reply = await SendAsync(connection, Customer("del", ByLogin(login)), ct);
        return reply.IsSuccess;
    }

    /// <summary>
    /// Finds the subscription owned by a login, asking only for gen_info, and resolves to its id
    /// and its name element.
    /// </summary>
    public async Task<PleskLookup<PleskSubscription>> FindSubscriptionAsync(
        PleskConnection connection, string ownerLogin, CancellationToken ct)
    {
        var operation = new XElement("webspace", new XElement("get",
            new XElement("filter", new XElement(OwnerLoginElement, ownerLogin)),
            new XElement("dataset", new XElement("gen_info"))));

        var reply = await SendAsync(connection, operation, ct);
        if (!reply.IsSuccess)
        {
            // Either code is taken to mean there is nothing to find; anything else is not knowledge.
            return reply.ErrorCode is PleskErrorCodes.ObjectNotFound or PleskErrorCodes.OwnerNotFound
                ? PleskLookup<PleskSubscription>.NotFound
                : PleskLookup<PleskSubscription>.Unknown;
        }

        // A null list means some result carried an id that is not a whole number, which makes the
        // answer Unknown. An empty list after success means no result carried an id at all, which
        // counts as NotFound.
        var subscriptions = ReadSubscriptions(reply);
        if (subscriptions is null)
        {
            return PleskLookup<PleskSubscription>.Unknown;
        }

        if (subscriptions.Count == 0)
        {
            return PleskLookup<PleskSubscription>.NotFound;
        }

        // Were an owner ever to hold more than one account, the lowest id is the one taken.
        var (id, info) = subscriptions.OrderBy(s => s.Id).First();
        // A chosen entry without a name is Unknown rather than NotFound.
        return info.Element("data")?.Element("gen_info")?.Element("name")?.Value is { } domain
            ? PleskLookup<PleskSubscription>.Found(new PleskSubscription(id, domain))
            : PleskLookup<PleskSubscription>.Unknown;
    }

    /// <summary>
    /// Keyset paging done in memory over the whole installation. afterId is an exclusive lower
    /// bound, and pageSize + 1 entries are read so the extra one signals that more remain. With ids
    /// 3, 7, 9 and 12, an afterId of 5 and a pageSize of 2, the code reads 7, 9 and 12, returns 7
    /// and 9, and sets the flag true. A pageSize of 0 returns an empty page whose flag says whether
    /// any id lies above afterId.
    /// </summary>
    public async Task<PleskLookup<PleskAccountPage>> ListSubscriptionsAsync(
        PleskConnection connection, int afterId, int pageSize, CancellationToken ct)
    {
        var operation = new XElement("webspace", new XElement("get",
            new XElement("filter"),
            new XElement("dataset", new XElement("gen_info"))));

        // A whole installation's reply, so the larger bound.
        var reply = await SendAsync(connection, operation, ct, MaxListingResponseBytes);
        // Unlike the single lookups, every refusal here is Unknown and nothing is NotFound.
        var subscriptions = reply.IsSuccess ? ReadSubscriptions(reply) : null;
        if (subscriptions is null)
        {
            return PleskLookup<PleskAccountPage>.Unknown;
        }

        var accounts = new List<PleskListedAccount>();
        foreach (var (id, info) in subscriptions.Where(s => s.Id > afterId).OrderBy(s => s.Id).Take(pageSize + 1))
        {
            var data = info.Element("data")?.Element("gen_info");
            // One malformed entry among those taken spoils the whole page. Entries past pageSize +
            // 1 are never inspected.
            if (data?.Element("name")?.Value is not { } domain
                || data.Element(OwnerLoginElement)?.Value is not { } ownerLogin
                || !int.TryParse(data.Element("status")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var status))
            {
                return PleskLookup<PleskAccountPage>.Unknown;
            }

            accounts.Add(new PleskListedAccount(id, ownerLogin, domain, status != 0));
        }

        return PleskLookup<PleskAccountPage>.Found(new PleskAccountPage(
            accounts.Take(pageSize).ToList(), accounts.Count > pageSize));
    }

    /// <summary>
    /// The first call reads disk usage and limits for the owner's subscriptions and takes the
    /// lowest id, as FindSubscriptionAsync does. A second call then fetches transfer for that id.
    /// </summary>
    public async Task<PleskLookup<PleskUsage>> FindUsageAsync(
        PleskConnection connection, string ownerLogin, DateOnly trafficSince, CancellationToken ct)
    {
        var operation = new XElement("webspace", new XElement("get",
            new XElement("filter", new XElement(OwnerLoginElement, ownerLogin)),
            new XElement("dataset", new XElement("disk_usage"), new XElement("limits"))));

        var reply = await SendAsync(connection, operation, ct);
        if (!reply.IsSuccess)
        {
            return reply.ErrorCode is PleskErrorCodes.ObjectNotFound or PleskErrorCodes.OwnerNotFound
                ? PleskLookup<PleskUsage>.NotFound
                : PleskLookup<PleskUsage>.Unknown;
        }

        var subscriptions = ReadSubscriptions(reply);
        if (subscriptions is null)
        {
            return PleskLookup<PleskUsage>.Unknown;
        }

        if (subscriptions.Count == 0)
        {
            return PleskLookup<PleskUsage>.NotFound;
        }

        var (id, info) = subscriptions.OrderBy(s => s.Id).First();
        var data = info.Element("data");
        // The transfer query needs the numeric id, so it can only follow the first reply. If the
        // panel refuses it, the whole answer is Unknown even though disk and limits were read. A
        // null disk figure, on the other hand, is passed through.
        var transfer = await ReadTrafficAsync(connection, id, trafficSince, ct);
        return transfer is { } transferBytes
            ? PleskLookup<PleskUsage>.Found(new PleskUsage(
                ReadDiskUsed(data?.Element("disk_usage")), transferBytes, ReadLimits(data?.Element("limits"))))
            : PleskLookup<PleskUsage>.Unknown;
    }

    /// <summary>
    /// The address goes both into gen_setup and into the hosting block. The system user and
    /// password travel as name and value properties, and the plan is named rather than referenced
    /// by guid. The error code is kept so callers can tell one refusal from another.
    /// </summary>
    public async Task<PleskCommandResult> AddSubscriptionAsync(
        PleskConnection connection, PleskNewSubscription subscription, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(subscription);

        var operation = new XElement("webspace", new XElement("add",
            new XElement("gen_setup",
                new XElement("name", subscription.Domain),
                new XElement(OwnerLoginElement, subscription.OwnerLogin),
                new XElement("htype", VirtualHostingType),
                new XElement("ip_address", subscription.IpAddress)),
            new XElement("hosting", new XElement(
                VirtualHostingType,
                Property("ftp_login", subscription.SystemUser),
                Property("ftp_password", subscription.Password),
                new XElement("ip_address", subscription.IpAddress))),
            new XElement("plan-name", subscription.PlanName)));

        var reply = await SendAsync(connection, operation, ct);
        return new PleskCommandResult(reply.IsSuccess, reply.ErrorCode);
    }

    /// <summary>
    /// An empty filter asks for every plan, so the listing bound applies.
    /// </summary>
    public async Task<PleskLookup<IReadOnlyList<PleskPlan>>> ListPlansAsync(
        PleskConnection connection, CancellationToken ct)
    {
        var operation = new XElement("service-plan", new XElement("get", new XElement("filter")));
        var reply = await SendAsync(connection, operation, ct, MaxListingResponseBytes);
        if (!reply.IsSuccess)
        {
            return PleskLookup<IReadOnlyList<PleskPlan>>.Unknown;
        }

        // Results without a name are skipped rather than making the answer Unknown. A plan with no
        // limits element gets all-null limits.
        var plans = reply.Results
            .Where(result => result.Element("name") is not null)
            .Select(result => new PleskPlan(
                result.Element("name")!.Value, ReadLimits(result.Element("limits"))))
            .ToList();

        return PleskLookup<IReadOnlyList<PleskPlan>>.Found(plans);
    }

    /// <summary>
    /// Resolves a plan name to its guid, the value SwitchSubscriptionPlanAsync expects.
    /// </summary>
    public async Task<PleskLookup<string>> FindPlanGuidAsync(
        PleskConnection connection, string planName, CancellationToken ct)
    {
        var operation = new XElement("service-plan", new XElement("get",
            new XElement("filter", new XElement("name", planName))));
        var reply = await SendAsync(connection, operation, ct);
        if (!reply.IsSuccess)
        {
            // The one refusal "there is no plan to find" is specifically 1013; anything
            // else says nothing about whether the plan exists.
            return reply.ErrorCode == PleskErrorCodes.ObjectNotFound
                ? PleskLookup<string>.NotFound : PleskLookup<string>.Unknown;
        }

        // An empty guid is treated the same as a missing one.
        return reply.Result?.Element("guid")?.Value is { Length: > 0 } guid
            ? PleskLookup<string>.Found(guid)
            : PleskLookup<string>.Unknown;
    }

    public async Task<bool> SwitchSubscriptionPlanAsync(
        PleskConnection connection, string ownerLogin, string planGuid, CancellationToken ct)
    {
        var operation = new XElement("webspace", new XElement("switch-subscription",
            new XElement("filter", new XElement(OwnerLoginElement, ownerLogin)),
            new XElement("plan-guid", planGuid)));
        var reply = await SendAsync(connection, operation, ct);
        return reply.IsSuccess;
    }

    /// <summary>
    /// Encoding.ASCII replaces any non-ASCII character with a question mark before base64 encoding.
    /// </summary>
    public async Task<PleskLookup<string>> CreateSessionAsync(
        PleskConnection connection, string login, string userIp, CancellationToken ct)
    {
        // The address is sent base64-encoded, and source_server is sent empty.
        var operation = new XElement("server", new XElement("create_session",
            new XElement("login", login),
            new XElement("data",
                new XElement("user_ip", Convert.ToBase64String(Encoding.ASCII.GetBytes(userIp))),
                new XElement("source_server", string.Empty))));

        var reply = await SendAsync(connection, operation, ct);
        // No success check is made here. The session is Found only when the reply's result carries
        // a non-empty id, and any other shape is Unknown.
        return reply.Result?.Element(IdElement)?.Value is { Length: > 0 } id
            ? PleskLookup<string>.Found(id)
            : PleskLookup<string>.Unknown;
    }

    public async Task<PleskLookup<string>> FindHostingIpAsync(
        PleskConnection connection, string? preferred, CancellationToken ct)
    {
        var reply = await SendAsync(connection, new XElement("ip", new XElement("get")), ct);
        if (!reply.IsSuccess)
        {
            return PleskLookup<string>.Unknown;
        }

        // Every descendant of each result is tried, not just direct children. Any element anywhere
        // that has both ip_address and a recognised type child becomes a candidate, and elements
        // lacking either are dropped by OfType.
        var addresses = reply.Results
            .SelectMany(result => result.Descendants())
            .Select(ReadAddress)
            .OfType<PleskAddress>()
            .ToList();

        // The choice between preferred and reported addresses is delegated. No choice is NotFound,
        // while a refusal earlier is Unknown.
        var address = PleskHostingAddresses.Choose(preferred, addresses);
        return address is null ? PleskLookup<string>.NotFound : PleskLookup<string>.Found(address);
    }

    /// <summary>
    /// An entry's address and its type, trusted only as a pair: an address with no
    /// type, or a type that is neither of the panel's, is no entry at all.
    /// </summary>
    private static PleskAddress? ReadAddress(XElement element)
    {
        if (element.Element("ip_address")?.Value is not { } value
            || ReadAddressType(element.Element("type")?.Value) is not { } type)
        {
            return null;
        }

        return new PleskAddress(value, type);
    }

    /// <summary>
    /// Matching ignores case, so "Shared" and "EXCLUSIVE" are both accepted. Any other text, or
    /// null, yields null.
    /// </summary>
    private static PleskAddressType? ReadAddressType(string? text)
    {
        if (string.Equals(text, SharedIpType, StringComparison.OrdinalIgnoreCase))
        {
            return PleskAddressType.Shared;
        }

        return string.Equals(text, ExclusiveIpType, StringComparison.OrdinalIgnoreCase)
            ? PleskAddressType.Exclusive
            : null;
    }

    /// <summary>
    /// Changes only the ftp_password property inside the virtual hosting block of the owner's
    /// subscription.
    /// </summary>
    public async Task<bool> SetSystemUserPasswordAsync(
        PleskConnection connection, string ownerLogin, string password, CancellationToken ct)
    {
        var operation = new XElement("webspace", new XElement("set",
            new XElement("filter", new XElement(OwnerLoginElement, ownerLogin)),
            new XElement("values", new XElement(
                "hosting", new XElement(VirtualHostingType, Property("ftp_password", password))))));
        var reply = await SendAsync(connection, operation, ct);
        return reply.IsSuccess;
    }

    /// <summary>
    /// Every result of a reply that carries an <c>id</c>, keyed by it; <c>null</c> where
    /// one of those ids is not a whole number.
    /// </summary>
    private static List<(int Id, XElement Element)>? ReadSubscriptions(PleskReply reply)
    {
        // Results without an id are skipped. A single id that fails to parse makes the whole list
        // null. Ids "4" and "x" give null, while "4" and a missing id give one entry with id 4.
        var subscriptions = new List<(int Id, XElement Element)>();
        foreach (var result in reply.Results)
        {
            if (result.Element(IdElement)?.Value is not { } raw)
            {
                continue;
            }

            if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
            {
                return null;
            }

            subscriptions.Add((id, result));
        }

        return subscriptions;
    }

    /// <summary>
    /// Bytes on disk summed over every figure the panel reports.
    /// <c>null</c> when there is no figure to count at all.
    /// </summary>
    private static long? ReadDiskUsed(XElement? usage)
    {
        // Each child's text is parsed, and negatives and non-integers are dropped. Children 100,
        // abc and 250 give 350, and no usable child gives null. Summing longs is checked, so an
        // overflowing total throws.
        var totals = (usage?.Elements() ?? [])
            .Select(element => ReadBytes(element.Value))
            .OfType<long>()
            .ToList();
        return totals.Count == 0 ? null : totals.Sum();
    }

    /// <summary>The named limits, read by name rather than by position.</summary>
    private static PleskLimits ReadLimits(XElement? limits) => new(
        DiskBytes: ReadLimit(limits, DiskSpaceLimit),
        TrafficBytes: ReadLimit(limits, TrafficLimit),
        Mailboxes: ReadCount(limits, MailboxesLimit),
        Databases: ReadCount(limits, DatabasesLimit),
        Sites: ReadCount(limits, SitesLimit));

    /// <summary>A count-style limit, narrowed to <see cref="int"/>; <c>null</c> for unlimited or where it will not fit.</summary>
    private static int? ReadCount(XElement? limits, string name)
        => ReadLimit(limits, name) is { } count && count <= int.MaxValue ? (int)count : null;

    private static long? ReadLimit(XElement? limits, string name)
    {
        // The first limit whose name text equals the requested name exactly is used. A missing
        // limit, a missing value, or a negative value such as -1 all come back as null.
        var element = limits?.Elements("limit").FirstOrDefault(l => l.Element("name")?.Value == name);
        return element?.Element("value")?.Value is { } raw ? ReadBytes(raw) : null;
    }

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, so " 42 " parses to
    /// 42. Any negative value is rejected.
    /// </summary>
    private static long? ReadBytes(string text)
        => long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : null;

    /// <summary>
    /// The subscription's transfer since <paramref name="since"/>, summed over every day
    /// reported; <c>null</c> where the panel refused.
    /// </summary>
    private async Task<long?> ReadTrafficAsync(
        PleskConnection connection, int subscriptionId, DateOnly since, CancellationToken ct)
    {
        // The start date is sent in invariant yyyy-MM-dd form, so 2 March of a year is sent with
        // its month and day as 03-02.
        var operation = new XElement("webspace", new XElement("get_traffic",
            new XElement("filter", new XElement(IdElement, subscriptionId)),
            new XElement("since_date", since.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))));
        var reply = await SendAsync(connection, operation, ct);
        if (!reply.IsSuccess)
        {
            return null;
        }

        // Every child of each traffic entry except date is summed. Unparseable values count as 0
        // here, whereas disk figures are dropped instead. A successful reply with no traffic gives
        // 0, not null, and the checked sum throws on overflow.
        return reply.Results
            .SelectMany(result => result.Elements("traffic"))
            .SelectMany(day => day.Elements().Where(e => e.Name != "date"))
            .Sum(e => ReadBytes(e.Value) ?? 0);
    }

    /// <summary>
    /// Wraps the verb and its content in a customer element, such as customer/get/filter.
    /// </summary>
    private static XElement Customer(string verb, params object[] content)
        => new("customer", new XElement(verb, content));

    /// <summary>
    /// Customer filter selecting by exact login.
    /// </summary>
    private static XElement ByLogin(string login) => new("filter", new XElement("login", login));

    /// <summary>
    /// A name and value pair as the hosting block expects it.
    /// </summary>
    private static XElement Property(string name, string value)
        => new("property", new XElement("name", name), new XElement("value", value));

    /// <summary>
    /// Used only in log messages. webspace/get gives "webspace.get", and an operation with no child
    /// gives "webspace.".
    /// </summary>
    private static string OperationName(XElement operation)
        => $"{operation.Name}.{operation.Elements().FirstOrDefault()?.Name}";

    /// <param name="setting">The one <c>values</c> child the operation carries, whatever its name.</param>
    private async Task<bool> SetCustomerAsync(
        PleskConnection connection, string login, XElement setting, CancellationToken ct)
    {
        // The caller's setting becomes the only child of gen_info under values.
        var operation = Customer(
            "set",
            ByLogin(login),
            new XElement("values", new XElement("gen_info", setting)));

        var reply = await SendAsync(connection, operation, ct);
        return reply.IsSuccess;
    }

    /// <summary>
    /// Defaults to the 1 MiB bound. Listing calls pass the larger one.
    /// </summary>
    private async Task<PleskReply> SendAsync(
        PleskConnection connection, XElement operation, CancellationToken ct,
        int maxResponseBytes = MaxResponseBytes)
    {
        // The connection is checked before anything is built or sent.
        ArgumentNullException.ThrowIfNull(connection);

        var name = OperationName(operation);
        // A body that does not parse as a reply is logged and thrown, never returned.
        var reply = PleskPacket.Parse(await ExchangeAsync(connection, operation, name, maxResponseBytes, ct));
        if (reply is null)
        {
            _logger.LogWarning("Plesk {Operation} answered something that is not a Plesk reply.", name);
            throw PleskApiException.NotAReply();
        }

        // Every refusal is logged. Access refusals throw KeyRefused, and all others are returned
        // so callers can read ErrorCode.
        if (!reply.IsSuccess)
        {
            _logger.LogWarning("Plesk {Operation} was refused with code {ErrorCode}.", name, reply.ErrorCode);
            if (PleskErrorCodes.IsAccessRefusal(reply.ErrorCode))
            {
                throw PleskApiException.KeyRefused();
            }
        }

        return reply;
    }

    /// <summary>
    /// Returns the decoded body text. Every failure is mapped to a PleskApiException, except when
    /// the token has been cancelled.
    /// </summary>
    private async Task<string> ExchangeAsync(
        PleskConnection connection, XElement operation, string name, int maxResponseBytes, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, connection.BaseUrl + AgentPath);
            request.Content = new StringContent(PleskPacket.Build(operation), Encoding.UTF8, XmlMediaType);
            // The API key is sent in the KEY header for every request.
            request.Headers.Add(KeyHeader, connection.ApiKey);

            // HeadersTimeout bounds this step, and the body deadline applies only later.
            var client = _transport.CreateClient(connection.Server);
            using var response = await _pluginHttp.SendAsync(client, request, HeadersTimeout, ct);

            // A response from another host than the one the request was sent to is not accepted.
            PluginHttp.EnsureFinalHost(response, new Uri(connection.BaseUrl));

            // Only 401 and 403 are flagged as authentication refusals, and other non-success codes
            // are not. The resulting PleskApiException passes through the final catch unchanged
            // because of its filter.
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Plesk {Operation} answered HTTP {StatusCode}.", name, (int)response.StatusCode);
                var authenticationRefused = response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden;
                throw PleskApiException.Status((int)response.StatusCode, authenticationRefused);
            }

            // Reading stops at maxResponseBytes or the body deadline. A too-large body surfaces as
            // the TooLarge fault handled below.
            var body = await _pluginHttp.ReadBoundedAsync(response, maxResponseBytes, _bodyTimeout, ct);
            // A byte order mark in the body overrides the UTF-8 default.
            using var reader = new StreamReader(new MemoryStream(body), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
            return await reader.ReadToEndAsync(ct);
        }
        catch (PluginHttpException failure)
        {
            // TooLarge keeps its own exception, and every other transport fault reads as
            // Unreachable.
            _logger.LogWarning("Plesk {Operation} failed ({Fault}).", name, failure.Fault);
            throw failure.Fault == PluginHttpFault.TooLarge
                ? PleskApiException.TooLarge()
                : PleskApiException.Unreachable();
        }
        catch (Exception failure) when (failure is not PleskApiException && !ct.IsCancellationRequested)
        {
            // After cancellation the original exception propagates as is. Any PleskApiException
            // thrown above is never rewrapped.
            _logger.LogWarning("Plesk {Operation} could not be sent ({ErrorType}).", name, failure.GetType().Name);
            throw PleskApiException.Unreachable();
        }
    }

    /// <summary>The deadline on sending a request and receiving its headers.</summary>
    private static readonly TimeSpan HeadersTimeout = TimeSpan.FromSeconds(60);
}

// Stand-in for a Plesk server: answers the Plesk XML API packets the plugin sends, computed from the state it holds.
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace PleskServer;

/// <summary>Answers one request packet at a time from the in-memory state.</summary>
public sealed class PleskAgent
{
    private const int AuthenticationFailed = 1001;
    private const int NameTaken = 1007;
    private const int NotFound = 1013;
    private const int BadPacket = 1014;
    private const int OwnerNotFound = 1015;
    private const int OperationFailed = 1023;
    private const int SuspendedStatus = 16;
    private static readonly string[] LimitNames = ["disk_space", "max_traffic", "max_box", "max_db", "max_site"];

    private readonly string _key;
    private readonly PleskState _state;
    private readonly Lock _gate = new();
    private int _lastId;

    public PleskAgent(string key, PleskState state)
    {
        _key = key;
        _state = state;
        foreach (var plan in state.Plans) plan.Id = ++_lastId;
        foreach (var customer in state.Customers)
        {
            customer.Id = ++_lastId;
            foreach (var subscription in customer.Subscriptions) subscription.Id = ++_lastId;
        }
    }

    /// <summary>The answer packet to a request body sent with the given KEY header.</summary>
    public string Answer(string? key, string body)
    {
        // Only the KEY header is checked. Plesk also accepts a login and password sent as
        // HTTP_AUTH_LOGIN and HTTP_AUTH_PASSWD, which this stub ignores.
        if (key != _key) return System(AuthenticationFailed, "Wrong key.");
        XElement request;
        try
        {
            using var reader = XmlReader.Create(new StringReader(body), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit });
            request = XElement.Load(reader);
        }
        catch (XmlException)
        {
            return System(BadPacket, "The body is not XML.");
        }

        // A packet with several operations, or an operation with several verbs, is refused here,
        // whereas Plesk answers each operation of a packet that holds more than one.
        if (request.Name != "packet" || request.Elements().SingleOrDefault() is not { } operation
            || operation.Elements().SingleOrDefault() is not { } verb)
        {
            return System(BadPacket, "The packet holds no single operation.");
        }

        lock (_gate)
        {
            IEnumerable<XElement>? results = $"{operation.Name}/{verb.Name}" switch
            {
                "server/get" => [ServerStat()],
                "server/create_session" => [CreateSession(verb)],
                "ip/get" => [Ok(new XElement("addresses", _state.Addresses.Select(a => new XElement("ip_info", new XElement("ip_address", a.Ip), new XElement("type", a.Type)))))],
                "customer/add" => [AddCustomer(verb.Element("gen_info"))],
                "customer/get" => [WithCustomer(verb, c => Ok(Id(c.Id), new XElement("data", new XElement("gen_info", new XElement("login", c.Login), new XElement("status", c.Status), new XElement("pname", c.Name), c.Email is null ? null : new XElement("email", c.Email)))))],
                "customer/set" => [WithCustomer(verb, c => SetCustomer(c, verb.Element("values")?.Element("gen_info")))],
                "customer/del" => [WithCustomer(verb, c => { _state.Customers.Remove(c); return Ok(Id(c.Id)); })],
                "webspace/add" => [AddSubscription(verb)],
                "webspace/get" => GetSubscriptions(verb),
                "webspace/set" => [WithSubscription(verb, s => SetFtpPassword(s, verb))],
                "webspace/switch-subscription" => [WithSubscription(verb, s => SwitchPlan(s, verb.Element("plan-guid")?.Value))],
                "webspace/get_traffic" => [GetTraffic(verb)],
                "service-plan/get" => GetPlans(verb.Element("filter")?.Element("name")?.Value),
                _ => null,
            };
            return results is null
                ? System(BadPacket, $"Unsupported operation {operation.Name}/{verb.Name}.")
                : new XElement("packet", new XElement(operation.Name, new XElement(verb.Name, results))).ToString(SaveOptions.DisableFormatting);
        }
    }

    private static string System(int code, string text) =>
        new XElement("packet", new XElement("system", new XElement("status", "error"), new XElement("errcode", code), new XElement("errtext", text))).ToString(SaveOptions.DisableFormatting);

    private static XElement Ok(params object?[] content) => new("result", new XElement("status", "ok"), content);

    private static XElement Error(int code, string text) => new("result", new XElement("status", "error"), new XElement("errcode", code), new XElement("errtext", text));

    private static XElement Id(int id) => new("id", id);

    private XElement ServerStat() => Ok(new XElement("stat",
        new XElement("objects", new XElement("clients", _state.Customers.Count)),
        new XElement("version", new XElement("plesk_version", _state.Version))));

    private Customer? CustomerOf(string? login) => _state.Customers.Find(c => c.Login == login);

    private XElement WithCustomer(XElement verb, Func<Customer, XElement> answer) =>
        CustomerOf(verb.Element("filter")?.Element("login")?.Value) is { } customer ? answer(customer) : Error(NotFound, "Client does not exist.");

    /// <summary>
    /// Only the owner's first subscription is acted on, while a Plesk filter applies the change to
    /// every webspace it matches.
    /// </summary>
    private XElement WithSubscription(XElement verb, Func<Subscription, XElement> answer) =>
        CustomerOf(verb.Element("filter")?.Element("owner-login")?.Value) is { Subscriptions: [var subscription, ..] }
            ? answer(subscription)
            : Error(NotFound, "Webspace does not exist.");

    private XElement AddCustomer(XElement? info)
    {
        var login = info?.Element("login")?.Value;
        if (string.IsNullOrEmpty(login)) return Error(BadPacket, "A customer needs a login.");
        if (CustomerOf(login) is not null) return Error(NameTaken, "A customer with this login already exists.");
        var customer = new Customer
        {
            Id = ++_lastId,
            Login = login,
            Password = info!.Element("passwd")?.Value ?? "",
            Name = info.Element("pname")?.Value ?? "",
            Email = info.Element("email")?.Value,
        };
        _state.Customers.Add(customer);
        return Ok(Id(customer.Id));
    }

    private static XElement SetCustomer(Customer customer, XElement? values)
    {
        if (values?.Element("status")?.Value is { } text)
        {
            // Only statuses 0 and 16 are accepted, whereas Plesk defines further customer status
            // values.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var status) || status is not (0 or SuspendedStatus)) return Error(BadPacket, "Unknown status.");
            // A status the customer already has is refused; the plugin reads that refusal as already done.
            if (status == customer.Status) return Error(OperationFailed, "The customer already has this status.");
            customer.Status = status;
        }

        if (values?.Element("passwd")?.Value is { } password) customer.Password = password;
        return Ok(Id(customer.Id));
    }

    private XElement AddSubscription(XElement verb)
    {
        var setup = verb.Element("gen_setup");
        var domain = setup?.Element("name")?.Value;
        var address = setup?.Element("ip_address")?.Value;
        var hosting = verb.Element("hosting")?.Element("vrt_hst");
        if (CustomerOf(setup?.Element("owner-login")?.Value) is not { } owner) return Error(OwnerNotFound, "Owner does not exist.");
        if (string.IsNullOrEmpty(domain)) return Error(BadPacket, "A webspace needs a name.");
        if (_state.Customers.Any(c => c.Subscriptions.Any(s => string.Equals(s.Domain, domain, StringComparison.OrdinalIgnoreCase)))) return Error(NameTaken, "The domain is already hosted.");
        if (_state.Plans.Find(p => p.Name == verb.Element("plan-name")?.Value) is not { } plan) return Error(NotFound, "Service plan does not exist.");
        if (!_state.Addresses.Exists(a => a.Ip == address)) return Error(OperationFailed, "The IP address is not on this server.");
        var subscription = new Subscription
        {
            Id = ++_lastId,
            Domain = domain,
            Plan = plan.Name,
            IpAddress = address!,
            FtpLogin = Property(hosting, "ftp_login"),
            FtpPassword = Property(hosting, "ftp_password"),
        };
        owner.Subscriptions.Add(subscription);
        return Ok(Id(subscription.Id));
    }

    private static string? Property(XElement? hosting, string name) =>
        hosting?.Elements("property").FirstOrDefault(p => p.Element("name")?.Value == name)?.Element("value")?.Value;

    private IEnumerable<XElement> GetSubscriptions(XElement verb)
    {
        var owner = verb.Element("filter")?.Element("owner-login")?.Value;
        var dataset = verb.Element("dataset");
        var held = _state.Customers
            .Where(c => owner is null || c.Login == owner)
            .SelectMany(c => c.Subscriptions.Select(s => (Owner: c, Subscription: s)))
            .OrderBy(pair => pair.Subscription.Id)
            .ToList();
        if (held.Count == 0) return [owner is null ? Ok() : Error(NotFound, "Webspace does not exist.")];

        return held.Select(pair => Ok(Id(pair.Subscription.Id), new XElement("data",
            dataset?.Element("gen_info") is null ? null : new XElement("gen_info",
                new XElement("name", pair.Subscription.Domain),
                new XElement("owner-login", pair.Owner.Login),
                new XElement("status", pair.Owner.Status)),
            dataset?.Element("disk_usage") is null ? null : new XElement("disk_usage", pair.Subscription.Disk.Select(d => new XElement(d.Key, d.Value))),
            dataset?.Element("limits") is null ? null : Limits(_state.Plans.Find(p => p.Name == pair.Subscription.Plan)))));
    }

    private static XElement Limits(Plan? plan) => new("limits", LimitNames.Select(name =>
        new XElement("limit", new XElement("name", name), new XElement("value", plan?.Limits.GetValueOrDefault(name, -1) ?? -1))));

    private static XElement SetFtpPassword(Subscription subscription, XElement verb)
    {
        if (Property(verb.Element("values")?.Element("hosting")?.Element("vrt_hst"), "ftp_password") is not { } password) return Error(BadPacket, "Nothing to set.");
        subscription.FtpPassword = password;
        return Ok(Id(subscription.Id));
    }

    private XElement SwitchPlan(Subscription subscription, string? guid)
    {
        if (_state.Plans.Find(p => p.Guid == guid) is not { } plan) return Error(NotFound, "Service plan does not exist.");
        subscription.Plan = plan.Name;
        return Ok(Id(subscription.Id));
    }

    private XElement GetTraffic(XElement verb)
    {
        var id = verb.Element("filter")?.Element("id")?.Value;
        if (_state.Customers.SelectMany(c => c.Subscriptions).FirstOrDefault(s => s.Id.ToString(CultureInfo.InvariantCulture) == id) is not { } subscription)
            return Error(NotFound, "Webspace does not exist.");
        if (!DateOnly.TryParseExact(verb.Element("since_date")?.Value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var since))
            return Error(BadPacket, "since_date is not a date.");

        return Ok(Id(subscription.Id), subscription.Traffic.Where(day => day.Date >= since).OrderBy(day => day.Date).Select(day =>
            new XElement("traffic", new XElement("date", day.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)), day.Figures.Select(f => new XElement(f.Key, f.Value)))));
    }

    private IEnumerable<XElement> GetPlans(string? name)
    {
        var plans = _state.Plans.Where(p => name is null || p.Name == name).ToList();
        if (plans.Count == 0) return [name is null ? Ok() : Error(NotFound, "Service plan does not exist.")];
        return plans.Select(p => Ok(Id(p.Id), new XElement("guid", p.Guid), new XElement("name", p.Name), Limits(p)));
    }

    private XElement CreateSession(XElement verb)
    {
        if (CustomerOf(verb.Element("login")?.Value) is null) return Error(NotFound, "Client does not exist.");
        try
        {
            Convert.FromBase64String(verb.Element("data")?.Element("user_ip")?.Value ?? "");
        }
        catch (FormatException)
        {
            return Error(BadPacket, "user_ip is not base64.");
        }

        // The session id is random and never stored, so unlike a Plesk session it opens nothing.
        return Ok(new XElement("id", Guid.NewGuid().ToString("N")));
    }
}

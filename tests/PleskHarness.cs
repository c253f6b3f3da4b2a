/*
 * Builds a provisioning provider wired to an in-process HTTP handler, so tests drive the plugin
 * through its real client path without a network. The constructor loads the seed next to the test
 * binaries, appends the demo customer and any extra accounts, and hands that state to a PleskAgent
 * that answers each request body. SendAsync counts requests and returns either the test's canned
 * response or the agent's XML reply. The provider gets this object as its transport and a clock
 * pinned to Now, so time-based figures repeat from run to run.
 */
using System.Net;
using System.Text;
using Hostpanel.Sdk.Plugins.Provisioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using PleskServer;
using Renrelia.Hostpanel.Plugins.Plesk.Application;

namespace Renrelia.Hostpanel.Plugins.Plesk.Tests;

/// <summary>
/// The plugin as the example joins it, its HttpClient answered in-process by the Plesk stand-in's agent, over the
/// stand-in's shipped seed plus one account, demo (suspended when asked), with disk and traffic figures.
/// </summary>
internal sealed class PleskHarness : HttpMessageHandler, IPanelTransport
{
    public const string Key = "test-key";
    /// <summary>
    /// Fixed time handed to the provider through FixedClock; the demo traffic days are placed
    /// relative to the month it falls in.
    /// </summary>
    public static readonly DateTimeOffset Now = new(2026, 12, 15, 10, 0, 0, TimeSpan.Zero);

    private readonly PleskAgent _agent;
    private readonly HttpClient _client;

    /// <summary>
    /// A given answer replaces every agent reply; a given network handler becomes the client's
    /// handler instead of this one, so SendAsync, Answer and Requests are bypassed for that client.
    /// </summary>
    public PleskHarness(bool demoSuspended = false, int extraAccounts = 0, Func<HttpResponseMessage>? answer = null, HttpMessageHandler? network = null)
    {
        State = PleskState.Load(Path.Combine(AppContext.BaseDirectory, "seed.json"));
        State.Customers.Add(new Customer
        {
            Login = "demo",
            Password = "Demo-pass-1",
            Status = demoSuspended ? 16 : 0,
            Subscriptions =
            [
                new Subscription
                {
                    Domain = "demo.example",
                    Plan = "Starter",
                    IpAddress = "192.0.2.10",
                    Disk = new() { ["httpdocs"] = 5000, ["mailboxes"] = 700, ["databases"] = 300 },
                    Traffic =
                    [
                        new TrafficDay { Date = new(2026, 11, 30), Figures = new() { ["http_out"] = 999 } },
                        new TrafficDay { Date = new(2026, 12, 1), Figures = new() { ["http_in"] = 100, ["http_out"] = 200 } },
                        new TrafficDay { Date = new(2026, 12, 14), Figures = new() { ["ftp_out"] = 40 } },
                    ],
                },
            ],
        });
        for (var i = 0; i < extraAccounts; i++)
        {
            // Extra accounts get only a login and one subscription, which enlarges the customer
            // list without adding usage figures.
            State.Customers.Add(new Customer { Login = $"user{i}", Subscriptions = [new Subscription { Domain = $"site{i}.example", Plan = "Starter" }] });
        }

        _agent = new PleskAgent(Key, State);
        Answer = answer;
        _client = new HttpClient(network ?? this);
        // The provider takes this object as its IPanelTransport, so every client it asks for comes
        // from CreateClient; configuration is empty and logging discarded.
        Provider = new PleskProvisioningProvider(new ConfigurationBuilder().Build(), NullLogger<PleskProvisioningProvider>.Instance, this, new FixedClock(Now));
    }

    public PleskState State { get; }

    public PleskProvisioningProvider Provider { get; }

    public PanelServerConnection Server { get; set; } = new("1", "plesk.test", Key) { IpAddress = "192.0.2.10" };

    public Func<HttpResponseMessage>? Answer { get; }

    public int Requests { get; private set; }

    public PanelService Account(string login) => new("7", login);

    public Customer? Customer(string login) => State.Customers.Find(c => c.Login == login);

    /// <summary>
    /// The same client is returned for every server; the connection argument is ignored.
    /// </summary>
    public HttpClient CreateClient(PanelServerConnection server) => _client;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests++;
        // A missing KEY header passes null to the agent, while Single throws if the header appears
        // more than once.
        var key = request.Headers.TryGetValues("KEY", out var values) ? values.Single() : null;
        // A canned answer wins and the request body is then never read; otherwise the agent's
        // reply is wrapped as UTF-8 XML in a 200 response.
        var response = Answer?.Invoke()
            ?? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(_agent.Answer(key, await request.Content!.ReadAsStringAsync(ct)), Encoding.UTF8, "text/xml") };
        response.RequestMessage = request;
        return response;
    }

    private sealed class FixedClock(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
    }
}

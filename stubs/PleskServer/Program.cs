// Stand-in for a Plesk server: listens on 127.0.0.1 and hands each POST to /enterprise/control/agent.php to PleskAgent.
// Usage: dotnet run --project stubs/PleskServer -- --key <key> [--port 8443] [--seed <file>]
using System.Net;
using System.Text;
using PleskServer;

// Answers each POST on its own task over plain HTTP on loopback only, whereas Plesk serves its XML
// API over HTTPS.
var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
    ["port"] = "8443",
    ["seed"] = Path.Combine(AppContext.BaseDirectory, "seed.json"),
};
for (var i = 0; i + 1 < args.Length; i += 2)
{
    settings[args[i].TrimStart('-')] = args[i + 1];
}

if (!settings.TryGetValue("key", out var key))
{
    Console.Error.WriteLine("Usage: PleskServer --key <key> [--port 8443] [--seed <file>]");
    return 2;
}

var agent = new PleskAgent(key, PleskState.Load(settings["seed"]));
using var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{settings["port"]}/");
listener.Start();
Console.WriteLine($"Plesk stand-in listening on http://127.0.0.1:{settings["port"]}/enterprise/control/agent.php");

while (true)
{
    var context = await listener.GetContextAsync();
    _ = Task.Run(async () =>
    {
        using var response = context.Response;
        if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != "/enterprise/control/agent.php")
        {
            response.StatusCode = 404;
            return;
        }

        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        var answer = Encoding.UTF8.GetBytes(agent.Answer(context.Request.Headers["KEY"], await reader.ReadToEndAsync()));
        response.ContentType = "text/xml; charset=utf-8";
        await response.OutputStream.WriteAsync(answer);
    });
}

// Stand-in for a Plesk server: the state it keeps in memory, loaded from a seed file.
using System.Text.Json;

namespace PleskServer;

public sealed class PleskState
{
    public string Version { get; set; } = "";

    public List<Plan> Plans { get; set; } = [];

    public List<Address> Addresses { get; set; } = [];

    public List<Customer> Customers { get; set; } = [];

    public static PleskState Load(string path) =>
        JsonSerializer.Deserialize<PleskState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException($"{path} holds no seed.");
}

/// <summary>A service plan; a limit it does not name, or -1, is unlimited.</summary>
public sealed class Plan
{
    public int Id { get; set; }

    public string Name { get; set; } = "";

    public string Guid { get; set; } = "";

    public Dictionary<string, long> Limits { get; set; } = [];
}

/// <summary>An IP address, of type shared or exclusive.</summary>
public sealed class Address
{
    public string Ip { get; set; } = "";

    public string Type { get; set; } = "shared";
}

/// <summary>A customer; status 0 is active, 16 suspended.</summary>
public sealed class Customer
{
    public int Id { get; set; }

    public string Login { get; set; } = "";

    public string Password { get; set; } = "";

    public string Name { get; set; } = "";

    public string? Email { get; set; }

    public int Status { get; set; }

    public List<Subscription> Subscriptions { get; set; } = [];
}

/// <summary>A subscription (webspace): its domain, plan, address, disk figures and daily traffic.</summary>
public sealed class Subscription
{
    public int Id { get; set; }

    public string Domain { get; set; } = "";

    public string Plan { get; set; } = "";

    public string IpAddress { get; set; } = "";

    public string? FtpLogin { get; set; }

    public string? FtpPassword { get; set; }

    public Dictionary<string, long> Disk { get; set; } = [];

    public List<TrafficDay> Traffic { get; set; } = [];
}

public sealed class TrafficDay
{
    public DateOnly Date { get; set; }

    public Dictionary<string, long> Figures { get; set; } = [];
}

// Stand-in for the host's SDK (Hostpanel.Sdk), written from the plugin's calls: the real SDK ships with the host.
using Hostpanel.Sdk.Plugins.Enums;

namespace Hostpanel.Sdk.Plugins.Results;

public sealed record PanelCreateResult(PanelCreateResult.Kind Outcome, string? Username = null, string? DomainName = null, string? ServerHostname = null, PanelRefusalReason? Reason = null)
{
    public enum Kind { Created, AlreadyExists, Refused }

    public static PanelCreateResult Created(string username, string serverHostname) => new(Kind.Created, username, ServerHostname: serverHostname);

    public static PanelCreateResult AlreadyExists(string username, string? domainName, string serverHostname) => new(Kind.AlreadyExists, username, domainName, serverHostname);

    public static PanelCreateResult Refused(PanelRefusalReason reason) => new(Kind.Refused, Reason: reason);
}

public sealed record PanelActionResult(PanelActionResult.Kind Outcome, PanelRefusalReason? Reason = null)
{
    public enum Kind { Done, AlreadyDone, NotFound, Refused }

    public static PanelActionResult Done() => new(Kind.Done);

    public static PanelActionResult AlreadyDone() => new(Kind.AlreadyDone);

    public static PanelActionResult NotFound() => new(Kind.NotFound);

    public static PanelActionResult Refused(PanelRefusalReason reason) => new(Kind.Refused, reason);
}

public sealed record PanelSsoResult(PanelSsoResult.Kind Outcome, string? Link = null, PanelRefusalReason? Reason = null)
{
    public enum Kind { Issued, NotFound, Refused }

    public static PanelSsoResult Issued(string link) => new(Kind.Issued, link);

    public static PanelSsoResult NotFound() => new(Kind.NotFound);

    public static PanelSsoResult Refused(PanelRefusalReason reason) => new(Kind.Refused, Reason: reason);
}

public sealed record PanelUsageResult(PanelUsageResult.Kind Outcome, PanelUsage? Usage = null, PanelRefusalReason? Reason = null)
{
    public enum Kind { Read, NotFound, Refused }

    public static PanelUsageResult Read(PanelUsage usage) => new(Kind.Read, usage);

    public static PanelUsageResult NotFound() => new(Kind.NotFound);

    public static PanelUsageResult Refused(PanelRefusalReason reason) => new(Kind.Refused, Reason: reason);
}

public sealed record PanelConnectionTestResult(bool IsConnected, string? Version = null, int? AccountCount = null, PanelConnectionOutcome? Failure = null)
{
    public static PanelConnectionTestResult Connected(string? version, int accountCount) => new(true, version, accountCount);

    public static PanelConnectionTestResult Failed(PanelConnectionOutcome failure) => new(false, Failure: failure);
}

public sealed record PanelAccountListResult(IReadOnlyList<PanelAccount>? Accounts, string? NextCursor = null, PanelRefusalReason? Reason = null)
{
    public static PanelAccountListResult Page(IReadOnlyList<PanelAccount> accounts, string? nextCursor) => new(accounts, nextCursor);

    public static PanelAccountListResult Refused(PanelRefusalReason reason) => new(null, Reason: reason);

    // A record prints a list by its type name, so the accounts are printed one by one.
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Accounts = ").Append(Accounts is null ? null : $"[{string.Join(", ", Accounts)}]").Append(", NextCursor = ").Append(NextCursor).Append(", Reason = ").Append(Reason);
        return true;
    }
}

public sealed record ValueResult<T, TReason>(ValueResult<T, TReason>.Kind Outcome, T? Value = default, TReason? Reason = null)
    where TReason : struct
{
    public enum Kind { Done, NotFound, Refused }

    public static ValueResult<T, TReason> Done(T value) => new(Kind.Done, value);

    public static ValueResult<T, TReason> NotFound() => new(Kind.NotFound);

    public static ValueResult<T, TReason> Refused(TReason reason) => new(Kind.Refused, Reason: reason);

    // A record prints a list by its type name, so a list value is printed item by item.
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        builder.Append("Outcome = ").Append(Outcome).Append(", Value = ");
        if (Value is System.Collections.IEnumerable items and not string)
        {
            builder.Append('[').AppendJoin(", ", items.Cast<object>()).Append(']');
        }
        else
        {
            builder.Append(Value);
        }

        builder.Append(", Reason = ").Append(Reason);
        return true;
    }
}

public sealed record PanelUsage(long? DiskUsedBytes, long? DiskLimitBytes, long TrafficUsedBytes, long? TrafficLimitBytes, DateTimeOffset ReadAt)
{
    public int? MailboxesLimit { get; init; }

    public int? DatabasesLimit { get; init; }

    public int? DomainsLimit { get; init; }
}

public sealed record PanelAccount(string Username, string? DomainName, PanelAccountStatus Status, string? ProvisioningRef, string ServerHostname);

public sealed record PanelPackageDetails(string Name, long? DiskLimitBytes, long? TrafficLimitBytes, long? BandwidthLimitBytes, int? MailboxesLimit, int? DatabasesLimit, int? DomainsLimit);

public sealed record PanelLoginDetails(string Username, string? Password, string? DomainName, string? IpAddress, string PanelUrl);

public sealed record PanelAccountNamesCheck(bool UsernameOk, bool DomainNameOk);

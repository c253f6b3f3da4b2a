using Renrelia.Hostpanel.Plugins.Plesk.Domain;

namespace Renrelia.Hostpanel.Plugins.Plesk.Application.Interfaces;

/// <summary>
/// Port of the WHMCS <c>functions.php</c> surface: one method per remote action the
/// module performs. The HTTP adapter hides the XML/OP-Exec mechanics; the lifecycle
/// services depend only on this contract, so unit tests substitute a fake.
/// </summary>
public interface IPleskApi
{
    /// <summary>Deployment info — also the connection credential probe (<c>getInfo</c>).</summary>
    Task<PleskLookup<PleskServerInfo>> GetServerInfoAsync(PleskConnection connection, CancellationToken ct);

    /// <summary>Customer by login (<c>customer gen-info</c>).</summary>
    Task<PleskLookup<PleskCustomer>> FindCustomerAsync(PleskConnection connection, string login, CancellationToken ct);

    /// <summary>Create a customer (<c>customer add</c>).</summary>
    Task<bool> AddCustomerAsync(PleskConnection connection, PleskNewCustomer customer, CancellationToken ct);

    /// <summary>Suspend or enable a customer (<c>customer set-status</c>).</summary>
    Task<bool> SetCustomerSuspendedAsync(PleskConnection connection, string login, bool suspended, CancellationToken ct);

    /// <summary>Set the customer's own password (<c>customer set-password</c>).</summary>
    Task<bool> SetCustomerPasswordAsync(PleskConnection connection, string login, string password, CancellationToken ct);

    /// <summary>Delete a customer (<c>customer del</c>).</summary>
    Task<bool> DeleteCustomerAsync(PleskConnection connection, string login, CancellationToken ct);

    /// <summary>First subscription owned by the login, or "not found"
    /// (<c>webspace get-info</c> with a <c>webspace-name</c> filter).</summary>
    Task<PleskLookup<PleskSubscription>> FindSubscriptionAsync(PleskConnection connection, string ownerLogin, CancellationToken ct);

    /// <summary>One page of subscriptions following <paramref name="afterId"/>, at most
    /// <paramref name="pageSize"/> entries — the sync pager matches their owner logins
    /// against hosting usernames.</summary>
    Task<PleskLookup<PleskAccountPage>> ListSubscriptionsAsync(
        PleskConnection connection,
        int afterId,
        int pageSize,
        CancellationToken ct);

    /// <summary>Disk/bandwidth usage + IP counts for one subscription (the subscription's
    /// own <c>gen_info</c> is fetched first to know its system id).</summary>
    Task<PleskLookup<PleskUsage>> FindUsageAsync(PleskConnection connection, string ownerLogin, DateOnly trafficSince, CancellationToken ct);

    /// <summary>Create a subscription (<c>webspace add</c>).</summary>
    Task<PleskCommandResult> AddSubscriptionAsync(PleskConnection connection, PleskNewSubscription subscription, CancellationToken ct);

    /// <summary>Service-plan list (<c>service-plan get</c>).</summary>
    Task<PleskLookup<IReadOnlyList<PleskPlan>>> ListPlansAsync(PleskConnection connection, CancellationToken ct);

    /// <summary>The named plan's GUID (<c>service-plan get --name-filter</c>).</summary>
    Task<PleskLookup<string>> FindPlanGuidAsync(PleskConnection connection, string planName, CancellationToken ct);

    /// <summary>Switch the subscription to the plan GUID (<c>webspace set --service-plan</c>).</summary>
    Task<bool> SwitchSubscriptionPlanAsync(PleskConnection connection, string ownerLogin, string planGuid, CancellationToken ct);

    /// <summary>Set the subscription's system-user FTP/shell password
    /// (<c>subscription set sys-user-info --password</c>).</summary>
    Task<bool> SetSystemUserPasswordAsync(PleskConnection connection, string ownerLogin, string password, CancellationToken ct);

    /// <summary>Single-use auto-login URL (<c>session get --login</c> with an <c>ip</c>
    /// binding) — the product login action redirects to it.</summary>
    Task<PleskLookup<string>> CreateSessionAsync(PleskConnection connection, string login, string userIp, CancellationToken ct);

    /// <summary>Exclusive hosting IP for a new subscription (<c>ip get --type exclusive</c>):
    /// a preferred address still present, else the first exclusive one.</summary>
    Task<PleskLookup<string>> FindHostingIpAsync(PleskConnection connection, string? preferred, CancellationToken ct);
}

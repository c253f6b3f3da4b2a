// Stand-in for the host's SDK (Hostpanel.Sdk), written from the plugin's calls: the real SDK ships with the host.
namespace Hostpanel.Sdk.Plugins.Enums;

/// <summary>Why a panel refused a request.</summary>
public enum PanelRefusalReason
{
    Unsupported,
    UnknownPackage,
    PasswordRejected,
    AccessDenied,
    UsernameInvalid,
    DomainInvalid,
}

/// <summary>The level of an account on a panel.</summary>
public enum PanelAccountLevel
{
    Customer,
    Reseller,
}

/// <summary>The state of an account on a panel.</summary>
public enum PanelAccountStatus
{
    Active,
    Suspended,
}

/// <summary>Why a connection test failed.</summary>
public enum PanelConnectionOutcome
{
    NotConfigured,
    AuthenticationRejected,
    Unreachable,
}

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// Documented Plesk remote API error codes this plugin branches on. Every other nonzero code
/// stays an opaque transport fault.
/// </summary>
public static class PleskErrorCodes
{
    /// <summary>The referenced object (for example a domain) does not exist.</summary>
    public const int ObjectNotFound = 1013;

    /// <summary>The owner referenced by a subscription does not exist.</summary>
    public const int OwnerNotFound = 1015;

    /// <summary>A repeated domain name is refused.</summary>
    public const int NameRefused = 1007;

    /// <summary>The credentials are present but wrong.</summary>
    public const int AuthenticationFailed = 1001;

    /// <summary>A panel or API right required for the request is missing.</summary>
    public const int PermissionDenied = 1006;

    /// <summary>The authenticated client may not use the panel.</summary>
    public const int PanelAccessDenied = 1010;

    /// <summary>The authenticated account is disabled.</summary>
    public const int AccountDisabled = 1011;

    /// <summary>The authenticated account is locked out after repeated failures.</summary>
    public const int LoginLocked = 1012;

    /// <summary>The gateway is not accepting an access method the request names.</summary>
    public const int UnknownAuthenticationMethod = 1029;

    /// <summary>The supplied secret key is invalid or expired.</summary>
    public const int SecretKeyInvalid = 11003;

    /// <summary>
    /// Whether the code is one of Plesk's documented access-refusal codes, reported verbatim
    /// with no raw body, URI, or credential material.
    /// </summary>
    public static bool IsAccessRefusal(int? errorCode) => errorCode switch
    {
        AuthenticationFailed
            or PermissionDenied
            or PanelAccessDenied
            or AccountDisabled
            or LoginLocked
            or UnknownAuthenticationMethod
            or SecretKeyInvalid => true,
        _ => false,
    };
}

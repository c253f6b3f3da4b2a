namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// The outcome of a request the reseller panel answered about the account.
/// </summary>
/// <param name="IsSuccess">Whether the request succeeded.</param>
/// <param name="ErrorCode">The panel's own error code when the request was refused, or <c>null</c> on a success.</param>
public sealed record PleskCommandResult(bool IsSuccess, int? ErrorCode);

namespace Renrelia.Hostpanel.Plugins.Plesk.Domain.Enums;

/// <summary>
/// Outcome of a remote lookup that must distinguish "the resource is absent" from
/// "the server could not tell us" — that distinction carries billing consequences
/// (an absent service is terminated, an unreachable server must not be).
/// </summary>
public enum PleskLookupOutcome
{
    /// <summary>The resource was found; the payload is populated.</summary>
    Found = 1,

    /// <summary>The server answered and the resource is absent.</summary>
    NotFound = 2,

    /// <summary>The server could not be queried (unreachable or errored).</summary>
    Unknown = 3,
}

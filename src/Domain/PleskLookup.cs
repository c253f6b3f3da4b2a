namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// A reverse-lookup result that talks about a domain which is allowed to be absent. Unknown
/// is never projected into either case: not-found is only for a documented absence, and a
/// transport or authentication fault propagates before this type is ever constructed.
/// </summary>
/// <typeparam name="T">The value found.</typeparam>
/// <param name="Outcome">The decoded outcome.</param>
/// <param name="Value">The value, or null.</param>
public sealed record PleskLookup<T>(Enums.PleskLookupOutcome Outcome, T? Value)
    where T : class
{
    /// <summary>A singleton not-found.</summary>
    public static PleskLookup<T> NotFound { get; } = new(Enums.PleskLookupOutcome.NotFound, null);

    /// <summary>A singleton unknown.</summary>
    public static PleskLookup<T> Unknown { get; } = new(Enums.PleskLookupOutcome.Unknown, null);

    /// <summary>Builds the found case.</summary>
    public static PleskLookup<T> Found(T value) => new(Enums.PleskLookupOutcome.Found, value);
}

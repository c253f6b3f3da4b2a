namespace Renrelia.Hostpanel.Plugins.Plesk.Domain;

/// <summary>
/// A request the panel could not settle into a success or a refusal. Raised instead of
/// returning a <see cref="PleskCommandResult"/> whenever the message went unanswered or
/// answered with something that is not a usable reply — cases a caller must treat
/// differently from a refusal, since retrying a refusal never succeeds but retrying one of
/// these might.
/// </summary>
public sealed class PleskApiException : Exception
{
    /// <summary>
    /// The HTTP status the transport answered with, or unset when no status applies.
    /// </summary>
    public int? HttpStatus { get; }

    /// <summary>
    /// Whether the server answered but refused the saved key.
    /// </summary>
    public bool IsAuthenticationRefusal { get; }

    /// <summary>
    /// Private so that every instance comes from one of the factories below. Only Status carries an
    /// HTTP status, and only Status and KeyRefused can set IsAuthenticationRefusal. KeyRefused
    /// always sets it, and Status sets it as its caller says.
    /// </summary>
    private PleskApiException(string message, int? httpStatus, bool isAuthenticationRefusal)
        : base(message)
    {
        // Stays null for every factory but Status. A caller can therefore tell a status answer
        // apart from the cases where none applies.
        HttpStatus = httpStatus;
        IsAuthenticationRefusal = isAuthenticationRefusal;
    }

    /// <summary>
    /// Raised when the server could not be reached at all, so there is no answer to judge.
    /// </summary>
    public static PleskApiException Unreachable() =>
        new("The Plesk server could not be reached.", null, false);

    /// <summary>
    /// Raised when the server answered with an HTTP status that is not a reply. Carries the
    /// status rather than judging it.
    /// </summary>
    public static PleskApiException Status(int httpStatus, bool isAuthenticationRefusal) =>
        new($"The Plesk server answered HTTP {httpStatus}.", httpStatus, isAuthenticationRefusal);

    /// <summary>
    /// Raised when the server refused the saved key.
    /// </summary>
    public static PleskApiException KeyRefused() =>
        new("The Plesk server refused the saved key.", null, true);

    /// <summary>
    /// Raised when an answer was not the <c>&lt;packet&gt;</c> document a Plesk XML API
    /// reply is, so the exchange settled nothing about the account at all.
    /// </summary>
    public static PleskApiException NotAReply() =>
        new("The Plesk server answered something that is not a Plesk XML API reply.", null, false);

    /// <summary>
    /// Raised when an answer exceeded the largest result the transport is willing to buffer.
    /// </summary>
    public static PleskApiException TooLarge() =>
        new("The Plesk server answered more than the size cap allows.", null, false);

    /// <summary>
    /// Raised when the answer was a reply but of no shape this understands, so neither a
    /// success nor a refusal could be read out of it.
    /// </summary>
    public static PleskApiException Undecided() =>
        new("The answer of the Plesk server did not settle the state of the account.", null, false);
}

using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Renrelia.Hostpanel.Plugins.Plesk.Infrastructure;

/// <summary>
/// Builds the outer <c>&lt;packet&gt;</c> of a request and reads the verdict of a reply. A
/// success carries its <c>&lt;result&gt;</c> elements; a refusal carries just its error code.
/// </summary>
internal static class PleskPacket
{
    private const string OkStatus = "ok";

    /// <summary>
    /// Wraps one operation in the outer <c>&lt;packet&gt;</c> element.
    /// </summary>
    public static string Build(XElement operation)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // DisableFormatting keeps the packet on one line with no indentation whitespace added
        // between elements.
        return new XElement("packet", operation).ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Reads the verdict of a <c>&lt;packet&gt;</c> body, or <c>null</c> when the text is no
    /// reply this understands.
    /// </summary>
    public static PleskReply? Parse(string body)
    {
        XElement root;
        try
        {
            // Prohibiting DTDs and clearing the resolver means a reply can neither declare
            // entities nor fetch external ones. A reply that carries a DOCTYPE throws XmlException
            // and so reads as null.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using var reader = XmlReader.Create(new StringReader(body), settings);
            root = XElement.Load(reader);
        }
        catch (XmlException)
        {
            return null;
        }

        if (root.Name != "packet")
        {
            return null;
        }

        // A packet-level <system> block answers for the whole request.
        var system = root.Element("system");
        if (system is not null)
        {
            return ReadOutcome(system);
        }

        // Otherwise every <result> is read in turn — they are returned as the operation's
        // results only once every one of them is a success.
        var results = root.Descendants("result").ToList();
        // With no <system> block and no <result>, nothing was answered. Returning null keeps an
        // empty packet from counting as a success with no results.
        if (results.Count == 0)
        {
            return null;
        }

        foreach (var result in results)
        {
            var outcome = ReadOutcome(result);
            // The first refusal or unreadable result decides the whole reply, and later results
            // are not read. One null outcome makes the whole packet null.
            if (outcome is null || !outcome.IsSuccess)
            {
                return outcome;
            }
        }

        return new PleskReply(true, null, results);
    }

    private static PleskReply? ReadOutcome(XElement outcome)
    {
        var status = outcome.Element("status")?.Value;
        if (status is null)
        {
            return null;
        }

        // The case is ignored, so "OK" also counts as a success.
        if (string.Equals(status, OkStatus, StringComparison.OrdinalIgnoreCase))
        {
            return new PleskReply(true, null, [outcome]);
        }

        // A status other than ok with no integer errcode yields null, never a refusal without a
        // code. For example, status "error" with errcode "12" gives a refusal with code 12.
        return int.TryParse(outcome.Element("errcode")?.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
            ? new PleskReply(false, code, [])
            : null;
    }
}

/// <summary>
/// What a reply answered with: either the packet-level <c>&lt;system&gt;</c> block or the
/// reply's <c>&lt;result&gt;</c> blocks. <see cref="Results"/> holds the operation's results
/// and is empty exactly when the request was refused.
/// </summary>
internal sealed record PleskReply(bool IsSuccess, int? ErrorCode, IReadOnlyList<XElement> Results)
{
    /// <summary>
    /// The operation's result — the first block of a success, or <c>null</c> when there is none.
    /// </summary>
    public XElement? Result => Results.Count > 0 ? Results[0] : null;
}

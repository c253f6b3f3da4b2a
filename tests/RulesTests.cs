/*
 * Checks the plugin's pure rules without HTTP: how a reply packet is judged, which text may be
 * sent, which browser addresses are accepted and flagged, which target paths pass, how a hosting
 * address is chosen, where a traffic period starts and when a server connection is usable. Each
 * test calls one static rule directly with hand-written inputs and compares the whole outcome,
 * often as a tuple or record so several fields are checked in a single assertion.
 */
using Hostpanel.Sdk.Plugins.Provisioning;
using Renrelia.Hostpanel.Plugins.Plesk.Application;
using Renrelia.Hostpanel.Plugins.Plesk.Domain;
using Renrelia.Hostpanel.Plugins.Plesk.Domain.Enums;
using Renrelia.Hostpanel.Plugins.Plesk.Infrastructure;
using Xunit;

namespace Renrelia.Hostpanel.Plugins.Plesk.Tests;

public class RulesTests
{
    [Fact]
    public void PacketSystemBlockAnswersForTheWholeRequest()
    {
        // A system-level error outranks the ok result under customer, so the whole packet fails
        // with the system block's code.
        var reply = PleskPacket.Parse("<packet><system><status>error</status><errcode>1001</errcode></system><customer><get><result><status>ok</status></result></get></customer></packet>");
        Assert.Equal((false, 1001), (reply!.IsSuccess, reply.ErrorCode));
    }

    [Fact]
    public void PacketFirstRefusalDecides()
    {
        // An OK result first does not save the packet: the first error result supplies the code
        // and the later error is ignored.
        var reply = PleskPacket.Parse("<packet><webspace><get><result><status>OK</status></result><result><status>error</status><errcode>1013</errcode></result><result><status>error</status><errcode>1015</errcode></result></get></webspace></packet>");
        Assert.Equal((false, 1013), (reply!.IsSuccess, reply.ErrorCode));
    }

    [Fact]
    public void PacketOkInAnyCaseIsASuccessWithItsResults()
    {
        // Status is matched without regard to case, and Result exposes the successful result
        // element so fields such as id can be read from it.
        var reply = PleskPacket.Parse("<packet><ip><get><result><status>OK</status><id>1</id></result></get></ip></packet>");
        Assert.True(reply!.IsSuccess);
        Assert.Equal("1", reply.Result!.Element("id")!.Value);
    }

    /// <summary>
    /// Each body yields null: an empty packet, a DOCTYPE whose entity would spell ok, a non-packet
    /// document, plain text, and an error result that carries no errcode.
    /// </summary>
    [Theory]
    [InlineData("<packet></packet>")]
    [InlineData("<!DOCTYPE packet [<!ENTITY x \"ok\">]><packet><system><status>&x;</status></system></packet>")]
    [InlineData("<html><body>ok</body></html>")]
    [InlineData("not xml")]
    [InlineData("<packet><a><result><status>error</status></result></a></packet>")]
    public void PacketThatSettlesNothingIsNull(string body) => Assert.Null(PleskPacket.Parse(body));

    /// <summary>
    /// Letters, accented characters and an emoji written as a valid surrogate pair pass; tab,
    /// newline and the noncharacter U+FFFE fail.
    /// </summary>
    [Theory]
    [InlineData("plain-Name.example", true)]
    [InlineData("p\u00e4ss \U0001F600", true)]
    [InlineData("tab\there", false)]
    [InlineData("line\n", false)]
    [InlineData("non\uFFFEchar", false)]
    public void InputIsSendableOnlyWithoutControlsOrNonCharacters(string value, bool sendable)
        => Assert.Equal(sendable, PleskInputRules.IsSendable(value));

    [Fact]
    public void InputWithALoneSurrogateIsNotSendable()
    {
        // Covers a high surrogate at the end, a high surrogate followed by a non-surrogate, and a
        // low surrogate with no high one before it.
        Assert.False(PleskInputRules.IsSendable("lone\uD800"));
        Assert.False(PleskInputRules.IsSendable("lone\uD800x"));
        Assert.False(PleskInputRules.IsSendable("lone\uDC00low"));
    }

    /// <summary>
    /// An IPv4-mapped IPv6 address is reported in its IPv4 form; private, shared and unique-local
    /// ranges are flagged, documentation ranges are not.
    /// </summary>
    [Theory]
    [InlineData("::ffff:203.0.113.9", "203.0.113.9", false)]
    [InlineData("10.1.2.3", "10.1.2.3", true)]
    [InlineData("172.31.0.1", "172.31.0.1", true)]
    [InlineData("100.64.0.1", "100.64.0.1", true)]
    [InlineData("fd12::1", "fd12::1", true)]
    [InlineData("2001:db8::1", "2001:db8::1", false)]
    public void BrowserAddressIsCanonicalAndFlagsPrivateRanges(string text, string canonical, bool isPrivate)
        => Assert.Equal(new PleskBrowserAddress(canonical, isPrivate), PleskBrowserAddress.Parse(text));

    /// <summary>
    /// Loopback, link-local, unspecified, multicast, scoped and unparseable inputs give null; two
    /// entries lie inside ranges the previous test flags as private, so some addresses within
    /// otherwise accepted ranges are still refused.
    /// </summary>
    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("::1")]
    [InlineData("::ffff:127.0.0.1")]
    [InlineData("169.254.169.254")]
    [InlineData("100.100.100.200")]
    [InlineData("fd00:ec2::254")]
    [InlineData("0.0.0.0")]
    [InlineData("::")]
    [InlineData("224.0.0.1")]
    [InlineData("fe80::1%2")]
    [InlineData("not an address")]
    public void BrowserAddressRefusesWhatNoBrowserCallsFrom(string text) => Assert.Null(PleskBrowserAddress.Parse(text));

    /// <summary>
    /// A '..' inside a segment is allowed, but a '..' segment, a leading double slash, a relative
    /// or empty path, a backslash or a tab is refused.
    /// </summary>
    [Theory]
    [InlineData("/smb/web/view", true)]
    [InlineData("/a..b/c", true)]
    [InlineData("", false)]
    [InlineData("relative/path", false)]
    [InlineData("//evil.example/x", false)]
    [InlineData("/a/../admin", false)]
    [InlineData("/a\\b", false)]
    [InlineData("/a\tb", false)]
    public void TargetPathIsRootedWithoutParentsOrBackslashes(string path, bool valid)
        => Assert.Equal(valid, PleskTargetPath.IsValid(path));

    [Fact]
    public void TargetPathRefusesPastItsLength() => Assert.False(PleskTargetPath.IsValid("/" + new string('a', PleskTargetPath.MaxLength)));

    [Theory]
    [InlineData("198.51.100.7", "198.51.100.7")]
    [InlineData("198.51.100.8", "2001:db8::5")]
    [InlineData(null, "2001:db8::5")]
    public void HostingAddressPrefersAListedPreferenceThenSharedIpv4(string? preferred, string chosenWhenNoSharedIpv4)
    {
        // Preferring the exclusive address picks it even when a shared IPv4 exists; an unlisted or
        // null preference falls back to a shared IPv4, and to the shared IPv6 only when no shared
        // IPv4 is listed.
        PleskAddress[] listed = [new("198.51.100.7", PleskAddressType.Exclusive), new("2001:db8::5", PleskAddressType.Shared)];
        Assert.Equal(chosenWhenNoSharedIpv4, PleskHostingAddresses.Choose(preferred, listed));
        Assert.Equal(preferred == "198.51.100.7" ? preferred : "203.0.113.4", PleskHostingAddresses.Choose(preferred, [.. listed, new("203.0.113.4", PleskAddressType.Shared)]));
    }

    [Fact]
    public void HostingAddressIsNullWithNothingShared()
        => Assert.Null(PleskHostingAddresses.Choose(null, [new("198.51.100.7", PleskAddressType.Exclusive)]));

    /// <summary>
    /// Times are converted to UTC first: early on the first at +02:00 still belongs to the previous
    /// month, and late on a year's last day at -01:00 starts January of the next year.
    /// </summary>
    [Theory]
    [InlineData("2026-03-01T01:00:00+02:00", "2026-02-01")]
    [InlineData("2026-12-31T23:30:00-01:00", "2027-01-01")]
    [InlineData("2026-07-15T12:00:00Z", "2026-07-01")]
    public void TrafficPeriodStartsOnTheFirstOfTheUtcMonth(string now, string start)
        => Assert.Equal(DateOnly.Parse(start), PleskTrafficPeriod.StartOf(DateTimeOffset.Parse(now)));

    /// <summary>
    /// whyNull only labels each case; a usable connection gets an HTTPS base URL on port 8443 built
    /// from the host.
    /// </summary>
    [Theory]
    [InlineData("panel.example", "key", null)]
    [InlineData("panel.example", "  ", "no key")]
    [InlineData("panel.example", null, "no key")]
    [InlineData("panel.example", "ke\ny", "control character")]
    [InlineData("", "key", "blank host")]
    [InlineData("bad host/x", "key", "no host")]
    public void ConnectionIsNullForAnUnusableKeyOrHost(string host, string? key, string? whyNull)
    {
        var connection = PleskConnections.From(new PanelServerConnection("1", host, key));
        Assert.Equal(whyNull is null, connection is not null);
        if (connection is not null) Assert.Equal("https://panel.example:8443", connection.BaseUrl);
    }
}

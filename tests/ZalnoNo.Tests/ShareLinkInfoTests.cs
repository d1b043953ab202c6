/*
 * Checks how a share link and its permissions are read from JSON and turned into text.
 * ShareLinkInfo.From takes a parsed root element and returns null when there is no usable link. It
 * rebuilds a missing or non-HTTPS url from the id and reads dates given either as Unix
 * milliseconds or as text. ShareLinkPermissions.From reads four flags from a nested permissions
 * object, in the order control, drop in, chat and files, and the same flags are described one way
 * for the owner and another for a guest.
 */
using System.Text.Json;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class ShareLinkInfoTests
{
    /// <summary>
    /// Parses the text and hands only the root element to From, so each case covers what From does
    /// with one whole JSON value.
    /// </summary>
    private static ShareLinkInfo? Read(string json) => ShareLinkInfo.From(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void AWholeLinkIsRead()
    {
        var link = Read("""
            {"id":"abc","url":"https://share.test/l/abc","permanent":true,"expiresAt":null,"codeMode":"owner",
             "permissions":{"control":true,"chat":true},"uses":1,"lastUsedAt":1700000000000}
            """)!;
        Assert.Equal("abc", link.Id);
        Assert.Equal("https://share.test/l/abc", link.Url);
        Assert.Null(link.ExpiresAt);
        // Flags absent from permissions count as false, so control and chat give true, false,
        // true, false in the order control, drop in, chat, files.
        Assert.Equal(new ShareLinkPermissions(true, false, true, false), link.Permissions);
        Assert.Equal(DateTimeOffset.FromUnixTimeMilliseconds(1700000000000), link.LastUsedAt);
        // The summary joins kind, expiry, code mode, permissions and use count; with uses 1 the
        // word is time, not times.
        Assert.Equal("Permanent link, permanent, your code, allows control and chat, used 1 time", link.Summary);
    }

    /// <summary>
    /// An array, an object without an id and a numeric id all give null rather than a link with an
    /// empty id.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{}")]
    [InlineData("""{"id":7}""")]
    public void ALinkWithoutATextIdIsNotALink(string json) => Assert.Null(Read(json));

    /// <summary>
    /// A url that is absent, only spaces or plain http is dropped and rebuilt from the id, so none
    /// of these cases keeps a non-HTTPS address.
    /// </summary>
    [Theory]
    [InlineData("""{"id":"abc"}""")]
    [InlineData("""{"id":"abc","url":"  "}""")]
    [InlineData("""{"id":"abc","url":"http://share.test/l/abc"}""")]
    public void AMissingOrNonHttpsUrlIsReplacedWithTheLinksOwn(string json) =>
        Assert.Equal("https://share.example/l/abc", Read(json)!.Url);

    /// <summary>
    /// A number is read as Unix milliseconds and a string as a parsed date; a string that does not
    /// parse, or a boolean, gives null instead of failing.
    /// </summary>
    [Theory]
    [InlineData("1700000000000", 1700000000000L)]
    [InlineData("\"2030-01-02T03:04:05Z\"", 1893553445000L)]
    [InlineData("\"next tuesday\"", null)]
    [InlineData("true", null)]
    public void DatesAreUnixMillisecondsOrText(string value, long? expectedMilliseconds) =>
        Assert.Equal(expectedMilliseconds is long ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms) : null,
            Read($$"""{"id":"abc","expiresAt":{{value}}}""")!.ExpiresAt);

    [Fact]
    public void ASummarySaysWhatATemporaryLinkAllows()
    {
        // The expected text formats the same instant in local time with the g pattern, so the case
        // passes in any time zone.
        var expires = new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero);
        var link = Read("""{"id":"abc","expiresAt":"2030-01-02T03:04:05Z","codeMode":"auto","uses":2}""")!;
        Assert.Equal($"Temporary link, expires {expires.LocalDateTime:g}, a code made when someone connects, allows nothing, used 2 times",
            link.Summary);
        // With nothing but an id the link is temporary with no expiry, no code mode reads as no
        // code, and missing uses counts as 0.
        Assert.Equal("Temporary link, temporary, no code, allows nothing, used 0 times", Read("""{"id":"abc"}""")!.Summary);
    }
}

public class ShareLinkPermissionsTests
{
    /// <summary>
    /// From is given the whole object and looks for its permissions property itself.
    /// </summary>
    private static ShareLinkPermissions Read(string json) =>
        ShareLinkPermissions.From(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void OnlyTrueFlagsAreGranted()
    {
        Assert.Equal(new ShareLinkPermissions(true, false, false, true),
            Read("""{"permissions":{"control":true,"dropIn":false,"chat":"true","files":true}}"""));
        // A permissions value that is not an object, or none at all, grants nothing.
        Assert.Equal(new ShareLinkPermissions(false, false, false, false), Read("""{"permissions":true}"""));
        Assert.Equal(new ShareLinkPermissions(false, false, false, false), Read("{}"));
    }

    /// <summary>
    /// Owner text lists the granted names with commas and an "and" before the last; guest text uses
    /// action phrases, and with nothing granted each side has its own wording.
    /// </summary>
    [Theory]
    [InlineData(true, true, true, true, "control, drop in, chat and file transfer",
        "control it with your keyboard, drop in to listen, chat and send files")]
    [InlineData(false, true, false, true, "drop in and file transfer", "drop in to listen and send files")]
    [InlineData(false, false, true, false, "chat", "chat")]
    [InlineData(false, false, false, false, "nothing", "nothing yet (the owner turned everything off)")]
    public void PermissionsAreDescribedForOwnerAndGuest(bool control, bool dropIn, bool chat, bool files,
        string owner, string guest)
    {
        var permissions = new ShareLinkPermissions(control, dropIn, chat, files);
        Assert.Equal(owner, permissions.DescribeForOwner());
        Assert.Equal(guest, permissions.DescribeForGuest());
    }
}

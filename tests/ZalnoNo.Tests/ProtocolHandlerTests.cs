/*
 * Tests how ProtocolHandler handles zalnono link URLs. It parses a link into its id and optional
 * code, picks the link out of the launch arguments, and keeps one pending link in a file under the
 * user profile until TakePending reads it. The pending tests work on the real file, so they save
 * whatever was there beforehand and restore it afterwards.
 */
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class ProtocolHandlerTests
{
    [Fact]
    public void ALinkWithACodeGivesItsIdAndCode()
    {
        Assert.True(ProtocolHandler.TryParseLink("zalnono://link/abcdefghijklmnop?code=1234", out var id, out var code));
        Assert.Equal("abcdefghijklmnop", id);
        Assert.Equal("1234", code);
    }

    /// <summary>
    /// The rows fix the rules. The scheme and host match in any case, and surrounding spaces and
    /// one trailing slash are allowed. The id needs at least 16 letters, digits, underscores or
    /// dashes, and the code must be 4 to 8 digits given as the only query parameter.
    /// </summary>
    [Theory]
    [InlineData("zalnono://link/Abc_def-0123456789", "Abc_def-0123456789", null)]
    [InlineData("ZALNONO://LINK/abcdefghijklmnop/", "abcdefghijklmnop", null)]
    [InlineData(" zalnono://link/abcdefghijklmnop?code=12345678 ", "abcdefghijklmnop", "12345678")]
    [InlineData("https://link/abcdefghijklmnop", null, null)]
    [InlineData("zalnono://other/abcdefghijklmnop", null, null)]
    [InlineData("zalnono://link/abcdefghijklmno", null, null)]
    [InlineData("zalnono://link/abcdefghijklmnop/more", null, null)]
    [InlineData("zalnono://link/abcdefgh.ijklmnop", null, null)]
    [InlineData("zalnono://link/abcdefghijklmnop?code=123", null, null)]
    [InlineData("zalnono://link/abcdefghijklmnop?code=123456789", null, null)]
    [InlineData("zalnono://link/abcdefghijklmnop?code=12ab", null, null)]
    [InlineData("zalnono://link/abcdefghijklmnop?code=1234&x=1", null, null)]
    [InlineData("zalnono:abcdefghijklmnop", null, null)]
    [InlineData("", null, null)]
    public void OnlyOurLinksWithAWellFormedIdAndCodeAreRead(string url, string? expectedId, string? expectedCode)
    {
        // When parsing fails, the id comes back empty and the code null.
        Assert.Equal(expectedId != null, ProtocolHandler.TryParseLink(url, out var id, out var code));
        Assert.Equal(expectedId ?? "", id);
        Assert.Equal(expectedCode, code);
    }

    [Fact]
    public void AnOverlongLinkIsRefused() =>
        Assert.False(ProtocolHandler.TryParseLinkId("zalnono://link/" + new string('a', 64) + "?" + new string('b', 130), out _));

    [Fact]
    public void TheLinkAmongTheLaunchArgumentsIsFound()
    {
        // The first argument that starts with the scheme, in any case, is the one returned. An
        // argument that only contains the scheme further in isn't taken.
        Assert.Equal("ZalnoNo://link/x", ProtocolHandler.FindUrlArgument(["--minimized", "ZalnoNo://link/x", "zalnono://link/y"]));
        Assert.Null(ProtocolHandler.FindUrlArgument(["--minimized", "https://zalnono://link/x"]));
    }
}

public class ProtocolHandlerPendingTests : IDisposable
{
    private static readonly string Folder =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ZalnoNo");
    private static readonly string PendingPath = Path.Combine(Folder, "pending-share-link.txt");
    private readonly bool _hadFolder = Directory.Exists(Folder);
    /// <summary>
    /// Any pending file that exists is read before the test so Dispose can write it back. The
    /// folder is removed only if the test created it and left it empty.
    /// </summary>
    private readonly byte[]? _saved = File.Exists(PendingPath) ? File.ReadAllBytes(PendingPath) : null;

    public void Dispose()
    {
        if (_saved != null) File.WriteAllBytes(PendingPath, _saved);
        else if (File.Exists(PendingPath)) File.Delete(PendingPath);
        if (!_hadFolder && Directory.Exists(Folder) && !Directory.EnumerateFileSystemEntries(Folder).Any())
            Directory.Delete(Folder);
    }

    [Fact]
    public void ASavedLinkIsTakenOnce()
    {
        ProtocolHandler.SavePending(" zalnono://link/abcdefghijklmnop?code=1234 ");
        Assert.Equal("zalnono://link/abcdefghijklmnop?code=1234", ProtocolHandler.TakePending());
        Assert.Null(ProtocolHandler.TakePending());
    }

    [Theory]
    [InlineData(-300)]   // saved five minutes ago
    [InlineData(0, "https://example.test/")]
    public void AStaleOrForeignLinkIsDroppedNotTaken(int ageSeconds, string url = "zalnono://link/abcdefghijklmnop")
    {
        Directory.CreateDirectory(Folder);
        // The file holds the URL on one line and the save time in Unix seconds on the next. Either
        // a save time 300 seconds back or a URL with another scheme makes TakePending return null
        // and delete the file.
        File.WriteAllText(PendingPath, $"{url}\n{DateTimeOffset.UtcNow.AddSeconds(ageSeconds).ToUnixTimeSeconds()}");
        Assert.Null(ProtocolHandler.TakePending());
        Assert.False(File.Exists(PendingPath));
    }
}

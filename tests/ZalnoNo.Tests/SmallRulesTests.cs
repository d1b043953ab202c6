/*
 * Pins down small standalone rules: escaping and stripping of menu access-key ampersands, how
 * AppHealth.Classify sorts an exception into a cause, which command lines start the watcher, and
 * which device codes are accepted. Each rule is a static call tested with inline cases, so these
 * tests share no state.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using ObbeTor.AppHealth;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class MenuAccessKeysTests
{
    /// <summary>
    /// Escape doubles every ampersand and Strip undoes it, so a pair of ampersands escapes to four
    /// and strips back to two.
    /// </summary>
    [Theory]
    [InlineData("Tom & Jerry", "Tom && Jerry")]
    [InlineData("&&", "&&&&")]
    public void EscapedTextShowsItsAmpersandsAndStripsBack(string text, string escaped)
    {
        Assert.Equal(escaped, MenuAccessKeys.Escape(text));
        Assert.Equal(text, MenuAccessKeys.Strip(escaped));
    }

    /// <summary>
    /// Strip turns a doubled ampersand into one and drops a single one as a marker; in the third
    /// case the first pair becomes one ampersand and the lone one before x is dropped, and a
    /// trailing lone ampersand vanishes.
    /// </summary>
    [Theory]
    [InlineData("&File", "File")]
    [InlineData("Sa&ve && Close", "Save & Close")]
    [InlineData("&&&x", "&x")]
    [InlineData("End&", "End")]
    public void StripDropsAccessKeyMarkers(string text, string expected) =>
        Assert.Equal(expected, MenuAccessKeys.Strip(text));
}

public class AppHealthClassifyTests
{
    /// <summary>
    /// An HTTP failure with a status code is the server's and one without is the network's; the
    /// disk-full IOException is told apart from other IO failures by its HResult, and an unknown
    /// wrapper is classed by its inner exception.
    /// </summary>
    [Theory]
    [InlineData("http-status", "server")]
    [InlineData("http", "network")]
    [InlineData("cancelled", "network")]
    [InlineData("web-no-response", "network")]
    [InlineData("access", "permission")]
    [InlineData("disk-full", "disk")]
    [InlineData("io", "app")]
    [InlineData("json", "server")]
    [InlineData("data", "server")]
    [InlineData("wrapped-access", "permission")]
    [InlineData("other", "app")]
    public void FailuresAreClassedByTheirCause(string failure, string expected)
    {
        Exception ex = failure switch
        {
            "http-status" => new HttpRequestException("x", null, HttpStatusCode.BadGateway),
            "http" => new HttpRequestException("x"),
            "cancelled" => new TaskCanceledException(),
            "web-no-response" => new WebException("x"),
            "access" => new UnauthorizedAccessException(),
            "disk-full" => new IOException("x", unchecked((int)0x80070070)),
            "io" => new IOException("x"),
            "json" => new JsonException(),
            "data" => new InvalidDataException(),
            "wrapped-access" => new InvalidOperationException("x", new UnauthorizedAccessException()),
            _ => new InvalidOperationException(),
        };
        Assert.Equal(expected, AppHealth.Classify(ex));
    }
}

public class ZalnoNoWatcherTests
{
    /// <summary>
    /// The switch is matched whole and without regard to case, so other arguments beside it are
    /// allowed, while switches that only begin with the same text do not count.
    /// </summary>
    [Theory]
    [InlineData(new[] { "--zalnono-watcher", "--watcher-login" }, true)]
    [InlineData(new[] { "--ZALNONO-WATCHER" }, true)]
    [InlineData(new[] { "--zalnono-automatic-relaunch", "--zalnono-watcher-relaunch=crash" }, false)]
    [InlineData(new string[0], false)]
    public void OnlyTheWatcherSwitchMakesAWatcher(string[] args, bool expected) =>
        Assert.Equal(expected, ZalnoNoWatcher.IsWatcher(args));
}

public class DeviceCodeProtectorTests
{
    /// <summary>
    /// Six digits fail, as do letters, digits from another script, and empty or null input.
    /// </summary>
    [Theory]
    [InlineData("1234", true)]
    [InlineData("12345678", true)]
    [InlineData("123456", false)]
    [InlineData("12a4", false)]
    [InlineData("١٢٣٤", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void ACodeIsFourOrEightAsciiDigits(string? code, bool expected) =>
        Assert.Equal(expected, DeviceCodeProtector.IsValid(code));
}

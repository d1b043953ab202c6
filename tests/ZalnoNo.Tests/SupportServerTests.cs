/*
 * Checks where public share links point and how an environment override moves the relay. The
 * override lives in static state, so the theory sets the variable and loads a separate copy of the
 * assembly in a collectible load context. It reads that copy's Override and PublicLinkUrl by
 * reflection, then restores the variable and unloads the copy.
 */
using System.Runtime.Loader;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class SupportServerTests
{
    private const string PublicUrl = "https://relay.example/api/zalnono/api/v2/links/abcdefghijklmnop/public";

    [Fact]
    public void APublicLinkIsOnThePublicRelay()
    {
        // This assertion needs the test process to run without the override variable set.
        Assert.Null(SupportServer.Override);
        Assert.Equal(PublicUrl, SupportServer.PublicLinkUrl("abcdefghijklmnop"));
        // The id is escaped as one path segment, so a space and a slash cannot add segments.
        Assert.EndsWith("/links/a%20b%2Fc/public", SupportServer.PublicLinkUrl("a b/c"));
    }

    /// <summary>
    /// The override is read once, when the class is first used, so each case loads a fresh copy of the
    /// app's assembly after setting the variable. This process's own copy is read before that.
    /// </summary>
    [Theory]
    [InlineData("ws://localhost:8080", "ws://localhost:8080/ws", "http://localhost:8080/api/v2/links/abcdefghijklmnop/public")]
    [InlineData(" wss://relay.test/base/ws?x=1#y ", "wss://relay.test/base/ws", "https://relay.test/base/api/v2/links/abcdefghijklmnop/public")]
    [InlineData("wss://relay.test/base/", "wss://relay.test/base/", "https://relay.test/base/api/v2/links/abcdefghijklmnop/public")]
    [InlineData("wss://relay.test:80/ws", "wss://relay.test:80/ws", "https://relay.test:80/api/v2/links/abcdefghijklmnop/public")]
    [InlineData("https://relay.test", null, PublicUrl)]
    [InlineData("relay.test", null, PublicUrl)]
    public void AnOverrideMovesTheRelayAndItsPublicLinks(string value, string? expectedOverride, string expectedUrl)
    {
        _ = SupportServer.Override;
        var before = Environment.GetEnvironmentVariable(SupportServer.EnvironmentVariable);
        // A collectible context lets the loaded copy be unloaded once the case is done.
        var context = new AssemblyLoadContext("support-server-override", isCollectible: true);
        // The variable must be set before the fresh copy's type is first touched, since that is
        // when it is read.
        Environment.SetEnvironmentVariable(SupportServer.EnvironmentVariable, value);
        try
        {
            var type = context.LoadFromAssemblyPath(typeof(SupportServer).Assembly.Location).GetType(typeof(SupportServer).FullName!)!;
            // Reading Override on the fresh copy runs its static setup: ws and wss values are
            // trimmed and lose their query and fragment, a value with no path gains /ws, and a
            // value with any other scheme, or none, gives null.
            Assert.Equal(expectedOverride, type.GetProperty(nameof(SupportServer.Override))!.GetValue(null));
            // The public URL swaps ws for http and wss for https, keeps the port, and drops a
            // trailing ws segment or slash before the API path; with no override it is the default
            // relay URL.
            Assert.Equal(expectedUrl, type.GetMethod(nameof(SupportServer.PublicLinkUrl))!.Invoke(null, ["abcdefghijklmnop"]));
        }
        finally
        {
            // The variable is process-wide, so it is put back before other tests run.
            Environment.SetEnvironmentVariable(SupportServer.EnvironmentVariable, before);
            context.Unload();
        }
    }
}

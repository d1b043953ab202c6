/*
 * Exercises AppHealth against a RelayServer's telemetry endpoint. The tests cover sending events,
 * keeping them queued in app_health.json while the endpoint can't be reached, uploading compressed
 * diagnostics, reporting an update's outcome across two starts, and sorting exceptions into
 * failure kinds. Every instance made by Health uses the test's folder, so a later instance sees
 * the queue and install id an earlier one left there. Delivery happens in the background, so the
 * tests poll the server for events instead of asserting right after Send.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObbeTor.AppHealth;
using Xunit;
using ZalnoNo.RelayStub;

namespace ZalnoNo.Tests;

public sealed class AppHealthTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder and queue,
    /// and Dispose removes it afterwards.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("apphealth-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private AppHealth Health(string version, string endpoint) => new("zalnono", "key", version, _dir, endpoint: endpoint);

    private JsonArray Queue() =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(_dir, "app_health.json")))!["queue"] as JsonArray ?? new JsonArray();

    /// <summary>
    /// Polls the server's received events every 50 ms, up to 100 times (about five seconds), and
    /// returns the first event with the given name; the timeout message names the event that never
    /// arrived.
    /// </summary>
    private static async Task<JsonObject> Event(RelayServer relay, string name)
    {
        for (var i = 0; i < 100; i++)
        {
            if (relay.TelemetryEvents.FirstOrDefault(e => (string?)e["event"] == name) is { } found) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException(name + " never reached the server");
    }

    [Fact]
    public async Task ASentEventReachesTheServer()
    {
        await using var relay = await RelayServer.StartAsync();
        var health = Health("1.0", relay.TelemetryEndpoint);
        health.Send("error", stage: "runtime", error: "boom");

        var sent = await Event(relay, "error");
        Assert.Equal(health.InstallId, (string?)sent["install_id"]);
        Assert.Equal("boom", (string?)sent["error"]);
    }

    [Fact]
    public async Task EventsWaitInTheQueueWhileTheServerIsAwayAndGoOnceItIsBack()
    {
        // Binding port 0 and then stopping the listener gives a loopback port that was free a
        // moment ago, so connections to it are refused and the send fails as a network error.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var away = Health("1.0", $"http://127.0.0.1:{port}/app-health/v1");
        away.Send("crash", stage: "runtime");
        // The delay gives the background send time to fail before FlushAsync, so the event is
        // expected to be back in the queue file.
        await Task.Delay(300);
        await away.FlushAsync();
        Assert.Equal("crash", (string?)Assert.Single(Queue())!["event"]);
        Assert.Equal((false, "Couldn't reach the server (network)."), await away.SubmitDiagnosticsAsync("log"));

        await using var relay = await RelayServer.StartAsync();
        // A fresh instance on the same folder flushes the leftover queue, and the event still
        // carries the first instance's install id, so the id is shared through the folder.
        await Health("1.0", relay.TelemetryEndpoint).FlushAsync();
        Assert.Equal(away.InstallId, (string?)(await Event(relay, "crash"))["install_id"]);
        Assert.Empty(Queue());
    }

    [Fact]
    public async Task DiagnosticsSendTheLogAndGiveTheServersReference()
    {
        await using var relay = await RelayServer.StartAsync();
        var (ok, reference) = await Health("1.0", relay.TelemetryEndpoint).SubmitDiagnosticsAsync("line one\nline two", "it froze");

        Assert.True(ok);
        Assert.NotEmpty(reference);
        var sent = Assert.Single(relay.Diagnostics);
        Assert.Equal("it froze", (string?)sent["note"]);
        Assert.Equal("gzip+base64", (string?)sent["log_encoding"]);
        // The log arrives gzip-compressed and then base64-encoded, so the test undoes both steps
        // to compare the text.
        using var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String((string)sent["log"]!)), CompressionMode.Decompress);
        Assert.Equal("line one\nline two", new StreamReader(gzip).ReadToEnd());
    }

    [Theory]
    [InlineData("2.0", "update_succeeded")]
    [InlineData("1.0", "update_install_failed")]
    public async Task TheStartAfterAnUpdateReportsHowItWent(string runningVersion, string expected)
    {
        await using var relay = await RelayServer.StartAsync();
        // UpdateStarted records an update from 1.0 to 2.0 in the folder. The next instance's
        // OnStartup compares its own version with that target: running 2.0 reports success, and
        // still running 1.0 reports a failed install.
        Health("1.0", relay.TelemetryEndpoint).UpdateStarted("2.0");
        Health(runningVersion, relay.TelemetryEndpoint).OnStartup();

        var outcome = await Event(relay, expected);
        Assert.Equal("1.0", (string?)outcome["from_version"]);
        Assert.Equal("2.0", (string?)outcome["to_version"]);
    }

    /// <summary>
    /// The rows show that classification looks at status codes and inner exceptions as well as the
    /// exception type. An HttpRequestException with a status code is a server failure and one
    /// without is network, and a wrapped SocketException counts as network. An IOException counts
    /// as disk only with the HResult given here; other IOExceptions are app.
    /// </summary>
    public static TheoryData<Exception, string> Failures => new()
    {
        { new HttpRequestException("bad gateway", null, HttpStatusCode.BadGateway), "server" },
        { new HttpRequestException("refused"), "network" },
        { new InvalidOperationException("wrapped", new SocketException()), "network" },
        { new TaskCanceledException(), "network" },
        { new WebException("no response"), "network" },
        { new UnauthorizedAccessException(), "permission" },
        { new IOException("disk full", unchecked((int)0x80070070)), "disk" },
        { new IOException("other"), "app" },
        { new JsonException(), "server" },
        { new InvalidDataException(), "server" },
    };

    [Theory]
    [MemberData(nameof(Failures))]
    public void FailuresAreClassified(Exception failure, string expected) =>
        Assert.Equal(expected, AppHealth.Classify(failure));
}

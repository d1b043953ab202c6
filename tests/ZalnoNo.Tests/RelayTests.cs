/*
 * Runs RelayClient, SessionHost, RelayShareLinkService, ShareLinkJoiner and ControllingSession
 * against a RelayServer started for each test, with two clients playing two computers. Computer
 * ties one RelayClient to a SessionHost that shows fixed screen bytes and records pointer presses
 * and spoken announcements, and it waits for Connected before the test uses it. Tests make share
 * links on the owner, inspect or join them from the guest, and check frames, presses and
 * announcements. Waits are bounded by Wait, so a missing reply fails as a timeout instead of
 * hanging.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Nodes;
using Xunit;
using ZalnoNo.RelayStub;
using ZalnoNo.Windows;

namespace ZalnoNo.Tests;

/// <summary>The relay client side against the relay stand-in: two real clients play two computers.</summary>
public class RelayTests
{
    /// <summary>
    /// Upper bound for the waits on connection, announcements, pushed messages and frames; loopback
    /// replies normally come well within it.
    /// </summary>
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);

    /// <summary>A computer on the relay whose SessionHost shows fixed bytes and records presses and announcements.</summary>
    sealed class Computer : IAsyncDisposable
    {
        /// <summary>
        /// The capture callback returns this same array each time, so the guest's first frame can
        /// be compared with it byte for byte.
        /// </summary>
        public static readonly byte[] Screen = [0xFF, 0xD8, 1, 2, 3];
        /// <summary>
        /// Set in StartAsync instead of an initializer, because the SessionHost is built from the
        /// already created client.
        /// </summary>
        public RelayClient Relay = null!;
        public SessionHost Host = null!;
        /// <summary>
        /// Filled from relay callbacks, which append under a lock on the list itself.
        /// </summary>
        public readonly List<(double X, double Y, string Button)> Clicks = new();
        public readonly List<string> Said = new();

        public static async Task<Computer> StartAsync(Uri server, string id, string name)
        {
            var computer = new Computer { Relay = new RelayClient(server, id, name) };
            // RunContinuationsAsynchronously keeps the awaiting test code from running inline
            // inside the relay's Connected handler.
            var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // The handler is attached before Start so a quick connection isn't missed.
            computer.Relay.Connected += () => connected.TrySetResult();
            computer.Host = new SessionHost(computer.Relay, () => Screen,
                (x, y, button) => { lock (computer.Clicks) computer.Clicks.Add((x, y, button)); },
                text => { lock (computer.Said) computer.Said.Add(text); });
            computer.Relay.Start();
            await connected.Task.WaitAsync(Wait);
            return computer;
        }

        public async Task<string> SaidAsync(string part)
        {
            // Polls every 20 ms until Wait runs out and returns the first announcement that
            // contains the given part. The lock keeps the scan off a list that is being appended
            // to.
            for (var end = DateTime.UtcNow + Wait; DateTime.UtcNow < end; await Task.Delay(20))
                lock (Said)
                    if (Said.FirstOrDefault(s => s.Contains(part)) is { } text) return text;
            throw new TimeoutException("never said " + part);
        }

        /// <summary>
        /// Each read of this property builds a new service over the same client and host, with a
        /// callback that does nothing.
        /// </summary>
        public RelayShareLinkService Links => new(Relay, "Desk", _ => { }, Host);

        /// <summary>
        /// The host is disposed before the client it runs on.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Host.Dispose();
            await Relay.DisposeAsync();
        }
    }

    /// <summary>
    /// Creates a link that isn't permanent and lasts one hour, with the given code mode, and uses
    /// default permissions unless others are passed. Any error fails the test.
    /// </summary>
    static async Task<ShareLinkInfo> LinkAsync(Computer owner, string codeMode = "none", string? code = null, ShareLinkPermissions? permissions = null)
    {
        var (link, error) = await owner.Links.CreateShareLinkAsync(false, "1h", codeMode, code, permissions ?? ShareLinkPermissions.Default);
        Assert.Null(error);
        return link!;
    }

    [Fact]
    public async Task ShareLinksAreMadeListedMadePermanentOrTemporaryAndRevoked()
    {
        await using var server = await RelayServer.StartAsync();
        await using var owner = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        var links = owner.Links;

        var (link, error) = await links.CreateShareLinkAsync(false, "1h", "owner", "1234", new(true, false, true, false));
        Assert.Null(error);
        // The code mode and the four positional permissions come back exactly as they were given.
        Assert.Equal(("owner", new ShareLinkPermissions(true, false, true, false), false), (link!.CodeMode, link.Permissions, link.Permanent));
        Assert.Contains(link.Id, link.Url);
        // A one-hour link must expire between 55 and 65 minutes from now.
        Assert.InRange(link.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddMinutes(55), DateTimeOffset.UtcNow.AddMinutes(65));
        Assert.Contains((await links.ListShareLinksAsync()).links!, l => l.Id == link.Id);

        var (permanent, _) = await links.SetShareLinkPermanentAsync(link.Id, true);
        Assert.True(permanent!.Permanent);
        // Making the link temporary again gives it a fresh expiry of about a day, not the original
        // hour.
        var (temporary, _) = await links.SetShareLinkPermanentAsync(link.Id, false);
        Assert.False(temporary!.Permanent);
        Assert.InRange(temporary.ExpiresAt!.Value, DateTimeOffset.UtcNow.AddHours(23), DateTimeOffset.UtcNow.AddHours(25));

        Assert.Null(await links.RevokeShareLinkAsync(link.Id));
        Assert.DoesNotContain((await links.ListShareLinksAsync()).links!, l => l.Id == link.Id);
        // Revoking the same link a second time returns an error saying it no longer exists, while
        // the first revoke returned null.
        Assert.Contains("no longer exists", await links.RevokeShareLinkAsync(link.Id));
    }

    [Fact]
    public async Task ARequestMadeRightAfterStartWaitsForTheConnection()
    {
        await using var server = await RelayServer.StartAsync();
        await using var owner = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        var link = await LinkAsync(owner);
        // The guest is a bare RelayClient, so nothing waits for Connected before the request is
        // made.
        await using var guest = new RelayClient(server.WebSocketUri, "laptop-2", "Laptop");

        guest.Start();
        // InfoAsync runs straight after Start. It returns the machine name with no error, so a
        // request made while the client is still connecting waits for the connection instead of
        // failing.
        var (machine, _, error) = await new ShareLinkJoiner(guest, link.Id).InfoAsync();

        Assert.Equal(("Desk", null), (machine, error));
    }

    [Fact]
    public async Task WithoutTheRelayEveryLinkActionSaysItCantBeReached()
    {
        // A port freed right after binding gives a relay address that refuses connections.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        await using var relay = new RelayClient(new Uri($"ws://127.0.0.1:{port}/ws"), "desk-1", "Desk");
        relay.Start();
        var links = new RelayShareLinkService(relay, "Desk", _ => { });

        // Create, list and revoke all report the same can't-reach text instead of throwing.
        var (link, error) = await links.CreateShareLinkAsync(false, "1h", "none", null, ShareLinkPermissions.Default);
        Assert.Null(link);
        Assert.Contains("can't reach its relay", error);
        Assert.Contains("can't reach its relay", (await links.ListShareLinksAsync()).error);
        Assert.Contains("can't reach its relay", await links.RevokeShareLinkAsync("abc"));
    }

    /// <summary>
    /// An empty reason means the join succeeds. With an owner code, the join needs a typed code,
    /// and that code has to match.
    /// </summary>
    [Theory]
    [InlineData("none", null, null, "")]
    [InlineData("owner", "1234", null, "code_required")]
    [InlineData("owner", "1234", "1234", "")]
    [InlineData("owner", "1234", "9999", "wrong_code")]
    public async Task AJoinIsCheckedAgainstTheLinksCode(string codeMode, string? code, string? typed, string reason)
    {
        await using var server = await RelayServer.StartAsync();
        await using var owner = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        await using var guest = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");
        var link = await LinkAsync(owner, codeMode, code);

        var outcome = await new ShareLinkJoiner(guest.Relay, link.Id).JoinAsync(typed, null);

        // Ok is expected exactly when the reason is empty, so one assertion checks both.
        Assert.Equal((reason.Length == 0, reason), (outcome.Ok, outcome.Reason));
        if (outcome.Ok) Assert.Equal(("desk-1", "Desk"), (outcome.MachineId, outcome.MachineName));
    }

    [Fact]
    public async Task AnAutoCodeIsAnnouncedToTheOwnerAndLetsTheGuestIn()
    {
        await using var server = await RelayServer.StartAsync();
        await using var owner = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        await using var guest = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");
        // In auto mode the owner makes the code. A first join without one is told a code is
        // required in auto mode, and the owner hears a code to read out.
        var joiner = new ShareLinkJoiner(guest.Relay, (await LinkAsync(owner, "auto")).Id);

        var first = await joiner.JoinAsync(null, null);
        Assert.Equal(("code_required", "auto"), (first.Reason, first.CodeMode));
        // The code is taken from the owner's announcement by keeping only its digits, which must
        // number six.
        var code = new string((await owner.SaidAsync("Read them this code")).Where(char.IsDigit).ToArray());
        Assert.Equal(6, code.Length);
        Assert.True((await joiner.JoinAsync(code, null)).Ok);
    }

    [Fact]
    public async Task UnknownRevokedAndOfflineLinksSayWhy()
    {
        await using var server = await RelayServer.StartAsync();
        await using var guest = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");
        // The owner isn't under await using because the test disposes it midway, which takes the
        // second link's computer offline.
        var owner = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        var revoked = await LinkAsync(owner);
        await owner.Links.RevokeShareLinkAsync(revoked.Id);
        var offline = await LinkAsync(owner);
        await owner.DisposeAsync();

        // An id the relay never issued gives not_found, a revoked link's info says it doesn't work
        // any more, and a link whose owner has left gives offline.
        Assert.Equal("not_found", (await new ShareLinkJoiner(guest.Relay, "nosuchlink0000").JoinAsync(null, null)).Reason);
        Assert.Contains("doesn't work any more", (await new ShareLinkJoiner(guest.Relay, revoked.Id).InfoAsync()).Error);
        var outcome = await new ShareLinkJoiner(guest.Relay, offline.Id).JoinAsync(null, null);
        Assert.Equal("offline", outcome.Reason);
        Assert.Contains("isn't online", outcome.Message);
    }

    [Fact]
    public async Task TheGuestIsAskedWithTheComputersNameAndWhatTheLinkAllows()
    {
        await using var server = await RelayServer.StartAsync();
        await using var owner = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        await using var guest = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");
        // The first and third permissions are on, and the question ends by naming keyboard control
        // and chat.
        var link = await LinkAsync(owner, permissions: new(true, false, true, false));

        var (machine, question, error) = await new ShareLinkJoiner(guest.Relay, link.Id).InfoAsync();

        Assert.Null(error);
        Assert.Equal("Desk", machine);
        Assert.StartsWith("Connect to Desk?", question);
        Assert.EndsWith("You'll be able to control it with your keyboard and chat.", question);
    }

    [Fact]
    public async Task TheDeviceListHasBothComputersWithThisOneMarked()
    {
        await using var server = await RelayServer.StartAsync();
        await using var desk = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        await using var laptop = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");

        // RelayDevices.From turns the relay's machines reply into records and marks the one whose
        // id matches this client's.
        var devices = RelayDevices.From(await desk.Relay.RequestAsync("machines"), desk.Relay.MachineId);

        // Ordering by machine id makes the check independent of the order in which the relay lists
        // machines.
        Assert.Equal(
            new[] { new MachineRecord("desk-1", "Desk", "windows", true, true), new MachineRecord("laptop-2", "Laptop", "windows", true, false) },
            devices.OrderBy(d => d.MachineId));
    }

    [Fact]
    public async Task AMessageSentToAnotherComputerArrivesWithWhoSentIt()
    {
        await using var server = await RelayServer.StartAsync();
        await using var desk = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        await using var laptop = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");
        var got = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        laptop.Relay.Pushed += message => got.TrySetResult(message);

        // SendAsync addresses a machine id. The receiver's Pushed event gets the message with a
        // from field holding the sender's id.
        await desk.Relay.SendAsync("laptop-2", new JsonObject { ["type"] = "agent-browser-answer", ["requestId"] = "r1", ["allowed"] = true });

        var message = await got.Task.WaitAsync(Wait);
        Assert.Equal(("agent-browser-answer", "desk-1", true), (message.GetProperty("type").GetString(), message.GetProperty("from").GetString(), message.GetProperty("allowed").GetBoolean()));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ASessionShowsTheScreenPressesOnlyWithControlAndStopsAtTheEnd(bool control)
    {
        await using var server = await RelayServer.StartAsync();
        await using var owner = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        await using var guest = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");
        // Only the first permission, control, varies between rows; the second and third stay on.
        var link = await LinkAsync(owner, permissions: new(control, true, true, false));
        var frames = 0;
        var firstFrame = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The session is created and subscribed before the join, so the first frame after the join
        // isn't missed.
        using var session = new ControllingSession(guest.Relay, "desk-1");
        session.FrameReceived += jpeg => { Interlocked.Increment(ref frames); firstFrame.TrySetResult(jpeg); };

        Assert.True((await new ShareLinkJoiner(guest.Relay, link.Id).JoinAsync(null, null)).Ok);
        // The first frame must carry exactly the owner's fixed screen bytes.
        Assert.Equal(Computer.Screen, await firstFrame.Task.WaitAsync(Wait));
        await owner.SaidAsync("Laptop connected");
        // The press is sent in both rows, and the owner records it only when the link allows
        // control.
        await session.PointerAsync(0.25, 0.5, "right");
        await session.EndAsync();
        await owner.SaidAsync("ended");

        Assert.Equal(control ? new[] { (0.25, 0.5, "right") } : [], owner.Clicks);
        // The frame count taken after the end must not grow over 1.5 seconds, which shows frames
        // stop once the session ends.
        var seen = Volatile.Read(ref frames);
        await Task.Delay(1500);
        Assert.Equal(seen, Volatile.Read(ref frames));
    }

    [Fact]
    public async Task AConnectWithoutTheOwnersKeyIsNotMadeHereAndRefusedThere()
    {
        await using var server = await RelayServer.StartAsync();
        await using var desk = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        await using var laptop = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");

        // With no enrolled owner key on the laptop, ConnectAsync doesn't start a connection and
        // reports that the machine isn't enrolled.
        var result = await RemoteConnect.ConnectAsync(laptop.Relay, new MachineRecord("desk-1", "Desk", "windows", true, false));
        Assert.False(result.Started);
        Assert.Contains("isn't enrolled", result.Message);

        // A proof the desk can't check (it has no enrolled key either) is refused by the desk.
        var answer = await laptop.Relay.RequestAsync("connect", new JsonObject
        {
            ["targetMachineId"] = "desk-1", ["sourceMachineId"] = "laptop-2",
            ["ownerProof"] = Convert.ToBase64String(new byte[32]), ["ownerProofTimestamp"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        });
        // The desk's refusal comes back through the relay as ok false with reason refused, and the
        // desk also announces it.
        Assert.Equal((false, "refused"), (answer.GetProperty("ok").GetBoolean(), answer.GetProperty("reason").GetString()));
        await desk.SaidAsync("refused");
    }

    [Fact]
    public async Task RevokingALinkEndsTheSessionsThatCameThroughIt()
    {
        await using var server = await RelayServer.StartAsync();
        await using var owner = await Computer.StartAsync(server.WebSocketUri, "desk-1", "Desk");
        await using var guest = await Computer.StartAsync(server.WebSocketUri, "laptop-2", "Laptop");
        // The link allows control only, so a press after revocation would be recorded if the
        // session were still alive.
        var link = await LinkAsync(owner, permissions: new(true, false, false, false));
        var frames = 0;
        var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var session = new ControllingSession(guest.Relay, "desk-1");
        session.FrameReceived += _ => Interlocked.Increment(ref frames);
        session.Ended += () => ended.TrySetResult();
        Assert.True((await new ShareLinkJoiner(guest.Relay, link.Id).JoinAsync(null, null)).Ok);
        await owner.SaidAsync("Laptop connected");

        // Revoking returns null on success and also ends the sessions that joined through the
        // link, which the guest sees as its Ended event.
        Assert.Null(await owner.Links.RevokeShareLinkAsync(link.Id));

        await ended.Task.WaitAsync(Wait);
        // After Ended, this press must not reach the owner, and frames must stop arriving.
        await session.PointerAsync(0.5, 0.5, "left");
        await Task.Delay(200);
        var seen = Volatile.Read(ref frames);
        await Task.Delay(1500);
        Assert.Equal(seen, Volatile.Read(ref frames));
        Assert.Empty(owner.Clicks);
    }
}

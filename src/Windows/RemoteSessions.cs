/*
 * Both ends of a remote session, carried as messages through the relay client's Pushed event.
 * ControllingSession keeps only pushes from its peer, decodes base64 frames into JPEG bytes, and
 * sends pointer and session-end messages back. SessionHost answers session-request pushes and
 * records each accepted session in _sessions under the controller's machineId. It runs one frame
 * loop per session and acts on pointer messages only from sessions allowed control. Both subscribe
 * in their constructor and unsubscribe in Dispose.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

/// <summary>The controlling side of one session: the peer's screen comes in, pointer presses go out.</summary>
public sealed class ControllingSession : IDisposable
{
    readonly RelayClient _relay;
    readonly string _peer;

    public ControllingSession(RelayClient relay, string peerMachineId)
    {
        _relay = relay;
        _peer = peerMachineId;
        _relay.Pushed += OnPushed;
    }

    /// <summary>A JPEG of the peer's screen.</summary>
    public event Action<byte[]>? FrameReceived;

    /// <summary>The peer ended the session.</summary>
    public event Action? Ended;

    public Task PointerAsync(double x, double y, string button) =>
        _relay.SendAsync(_peer, new JsonObject { ["type"] = "pointer", ["x"] = x, ["y"] = y, ["button"] = button });

    public Task EndAsync() => _relay.SendAsync(_peer, new JsonObject { ["type"] = "session-end" });

    public void Dispose() => _relay.Pushed -= OnPushed;

    void OnPushed(JsonElement message)
    {
        // Messages from anyone else, and messages without a from field, are ignored.
        if (RelayClient.Text(message, "from") != _peer)
        {
            return;
        }
        switch (RelayClient.Text(message, "type"))
        {
            case "frame":
                byte[] jpeg;
                try
                {
                    // A frame without a jpeg field decodes to an empty array and is dropped below;
                    // bad base64 is dropped here.
                    jpeg = Convert.FromBase64String(RelayClient.Text(message, "jpeg") ?? "");
                }
                catch (FormatException)
                {
                    return;
                }
                if (jpeg.Length > 0)
                {
                    FrameReceived?.Invoke(jpeg);
                }
                break;
            case "session-end":
                Ended?.Invoke();
                break;
        }
    }
}

/// <summary>
/// The shared side: answers session requests and, while a session is on, sends this computer's
/// screen about once a second and presses where the controller points when it may.
/// </summary>
public sealed class SessionHost : IDisposable
{
    /// <summary>
    /// Also the pause between captures, so each session gets about one frame per second.
    /// </summary>
    static readonly TimeSpan FrameInterval = TimeSpan.FromSeconds(1);

    readonly RelayClient _relay;
    readonly Func<byte[]?> _captureJpeg;
    readonly Action<double, double, string> _click;
    readonly Action<string> _announce;
    // The sessions on now, by the controller's machineId: whether it may control, the link it came through, and its frame loop's stop.
    readonly Dictionary<string, (bool Control, string? LinkId, CancellationTokenSource Stop)> _sessions = new();

    public SessionHost(RelayClient relay, Func<byte[]?> captureJpeg, Action<double, double, string> click, Action<string> announce)
    {
        _relay = relay;
        _captureJpeg = captureJpeg;
        _click = click;
        _announce = announce;
        _relay.Pushed += OnPushed;
    }

    public void Dispose()
    {
        _relay.Pushed -= OnPushed;
        // Each cancelled stop ends its frame loop; no session-end is sent to the controllers.
        lock (_sessions)
        {
            foreach (var session in _sessions.Values)
            {
                session.Stop.Cancel();
            }
            _sessions.Clear();
        }
    }

    void OnPushed(JsonElement message)
    {
        // An empty from matches no session, so a pointer or session-end without a sender does
        // nothing.
        var from = RelayClient.Text(message, "from") ?? "";
        switch (RelayClient.Text(message, "type"))
        {
            case "session-request":
                // Not awaited, so the relay's read loop isn't held up; NameOfAsync waits for a
                // relay answer that only that same loop can deliver.
                _ = AnswerAsync(message, from);
                break;
            case "link-code":
                var code = RelayClient.Text(message, "code") ?? "";
                // The code is spaced out character by character, so "4821" is read out as "4 8 2
                // 1".
                _announce("Someone is connecting with your link. Read them this code: " + string.Join(" ", code.ToCharArray()) + ".");
                break;
            case "pointer":
                bool control;
                lock (_sessions)
                {
                    // Read under the lock because answers and Stop change _sessions from other
                    // threads.
                    control = _sessions.TryGetValue(from, out var session) && session.Control;
                }
                if (control &&
                    message.TryGetProperty("x", out var x) && x.TryGetDouble(out var left) &&
                    message.TryGetProperty("y", out var y) && y.TryGetDouble(out var top))
                {
                    // A missing button means left.
                    _click(left, top, RelayClient.Text(message, "button") ?? "left");
                }
                break;
            case "session-end":
                // Announced only when a session was actually on, so a stray session-end says
                // nothing.
                if (Stop(from))
                {
                    _announce("The remote session has ended.");
                }
                break;
        }
    }

    async Task AnswerAsync(JsonElement request, string from)
    {
        bool ok;
        bool control;
        string said;
        // The presence of linkId alone picks the link path; its value is only stored below.
        if (request.TryGetProperty("linkId", out _))
        {
            // The relay has checked the link already.
            var permissions = ShareLinkPermissions.From(request);
            ok = true;
            control = permissions.Control;
            said = " connected with your share link. It allows " + permissions.DescribeForOwner() + ".";
        }
        else
        {
            // A direct request that passes the owner check gets both the session and control.
            ok = control = OwnerTrust.Verify(request);
            said = ok
                ? ", another of your computers, connected to this one."
                : " tried to connect, and was refused: it didn't prove it came from this computer's owner.";
        }
        // Every refusal gives the reason "refused"; acceptance sends an empty reason.
        await _relay.ReplyAsync(new JsonObject
        {
            ["type"] = "session-answer",
            ["requestId"] = RelayClient.Text(request, "requestId"),
            ["ok"] = ok,
            ["reason"] = ok ? "" : "refused",
        });
        // Without a sender id there is no one to send frames to, so the request is answered but no
        // session starts.
        if (ok && from.Length > 0)
        {
            var stop = new CancellationTokenSource();
            lock (_sessions)
            {
                // A repeat request from the same controller replaces its session, stopping the old
                // frame loop first so that only one runs per peer.
                Stop(from);
                _sessions[from] = (control, RelayClient.Text(request, "linkId"), stop);
            }
            // Run on the thread pool, so capture and encoding stay off whatever thread this
            // continuation runs on.
            _ = Task.Run(() => SendFramesAsync(from, stop.Token));
        }
        // The name lookup is another relay request; offline or unknown machines are announced as
        // "Someone".
        _announce(await NameOfAsync(from) + said);
    }

    /// <summary>Ends the sessions that came through a link, as when it is revoked: no more frames, and session-end to the other side.</summary>
    public async Task EndLinkSessionsAsync(string linkId)
    {
        List<string> peers;
        lock (_sessions)
        {
            // Copied out under the lock because the awaits below can't sit inside a lock block.
            peers = _sessions.Where(session => session.Value.LinkId == linkId).Select(session => session.Key).ToList();
        }
        foreach (var peer in peers)
        {
            // Only peers still on get session-end; a session that ended in the meantime is
            // skipped.
            if (Stop(peer))
            {
                await _relay.SendAsync(peer, new JsonObject { ["type"] = "session-end" });
            }
        }
    }

    // The name the relay knows a computer by.
    async Task<string> NameOfAsync(string machineId) =>
        RelayDevices.From(await _relay.RequestAsync("machines"), _relay.MachineId)
            .FirstOrDefault(m => m.MachineId == machineId)?.DisplayName is { Length: > 0 } name ? name : "Someone";

    /// <summary>
    /// Returns true only for the call that removed the session, so announcements and session-end
    /// happen once per session.
    /// </summary>
    bool Stop(string peer)
    {
        lock (_sessions)
        {
            if (!_sessions.Remove(peer, out var session))
            {
                return false;
            }
            session.Stop.Cancel();
            return true;
        }
    }

    async Task SendFramesAsync(string peer, CancellationToken stop)
    {
        using var timer = new PeriodicTimer(FrameInterval);
        // The do-while sends the first frame at once rather than after one interval.
        do
        {
            // A failed or empty capture skips that tick without ending the loop.
            if (_captureJpeg() is { Length: > 0 } jpeg)
            {
                // While the relay is offline, SendAsync drops these frames.
                await _relay.SendAsync(peer, new JsonObject { ["type"] = "frame", ["jpeg"] = Convert.ToBase64String(jpeg) });
            }
        }
        while (!stop.IsCancellationRequested && await WaitAsync(timer, stop));
    }

    static async Task<bool> WaitAsync(PeriodicTimer timer, CancellationToken stop)
    {
        try
        {
            // Cancellation becomes false too, so the frame loop ends without an exception.
            return await timer.WaitForNextTickAsync(stop);
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }
}

/*
 * Keeps a single WebSocket to the relay alive and turns it into a request and answer channel plus
 * a stream of pushed messages. RunAsync loops: connect, send hello, read until the socket ends,
 * clean up, wait ReconnectDelay, and repeat until DisposeAsync cancels _stop. AskAsync parks a
 * TaskCompletionSource in _waiting under the requestId. ReadAsync completes it when an answer with
 * that id arrives, and AnswerAllOffline completes the rest with an "offline" answer whenever a
 * connection ends. All sends share the _sending semaphore, so at most one frame is written at a
 * time. Until Start is called, every request answers offline.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

/// <summary>
/// One WebSocket to the relay. Says hello, answers requests by their requestId, hands on every
/// other message, and connects again a few seconds after the connection drops.
/// </summary>
public sealed class RelayClient : IAsyncDisposable
{
    /// <summary>
    /// An unanswered request gives up after this and is treated as offline; the hello uses the same
    /// limit.
    /// </summary>
    static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Bounds each ConnectAsync; a slow handshake counts as a failed attempt and is retried after
    /// ReconnectDelay.
    /// </summary>
    static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Pause between a dropped or failed connection and the next try, so an unreachable relay is
    /// retried every few seconds rather than in a tight loop.
    /// </summary>
    static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(3);

    /// <summary>
    /// SupportServer.Override is used when it is not null; otherwise the built-in relay address.
    /// </summary>
    public static Uri DefaultServer { get; } = new(SupportServer.Override ?? "wss://relay.example/api/zalnono/ws");

    readonly Uri _server;
    readonly string _name;
    readonly string _platform;
    readonly CancellationTokenSource _stop = new();
    readonly SemaphoreSlim _sending = new(1, 1);
    /// <summary>
    /// Requests in flight, keyed by requestId; AskAsync adds each entry and removes it in its
    /// finally, whatever the outcome.
    /// </summary>
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> _waiting = new();
    // Ends when the first connection attempt has: hello answered, or the attempt failed.
    readonly TaskCompletionSource _firstAttempt = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set only after ConnectAsync succeeds and cleared when the attempt ends; callers copy it to a
    /// local first, since the loop can swap it at any time.
    /// </summary>
    ClientWebSocket? _socket;
    Task? _loop;
    /// <summary>
    /// True only between a successful hello and the end of that connection; volatile because other
    /// threads read it without a lock.
    /// </summary>
    volatile bool _connected;

    public RelayClient(Uri server, string machineId, string name, string platform = "windows")
    {
        _server = server;
        MachineId = machineId;
        _name = name;
        _platform = platform;
    }

    public string MachineId { get; }

    /// <summary>Every message that is not an answer. Raised off the UI thread.</summary>
    public event Action<JsonElement>? Pushed;

    /// <summary>After each successful hello.</summary>
    public event Action? Connected;

    /// <summary>
    /// Later calls keep the loop task that already exists.
    /// </summary>
    public void Start() => _loop ??= Task.Run(RunAsync);

    /// <summary>
    /// Sends a request and waits for its answer. A requestId already in <paramref name="fields"/> is kept.
    /// Once started, it waits for the first connection attempt to end. Without a connection, or when
    /// no answer comes in time, the answer carries error "offline".
    /// </summary>
    public async Task<JsonElement> RequestAsync(string type, JsonObject? fields = null, CancellationToken cancel = default)
    {
        // The caller's JsonObject is changed in place: type is overwritten and requestId is filled
        // in only when absent.
        var message = fields ?? new JsonObject();
        message["type"] = type;
        message["requestId"] ??= Guid.NewGuid().ToString("N");
        // Before Start there is no loop and nothing would end _firstAttempt, so the wait is
        // skipped and the request answers offline at once.
        if (_loop != null)
        {
            // Lets a request made right after Start wait for the first hello instead of failing
            // while connecting; later reconnects are not waited for, because the task stays
            // completed.
            await _firstAttempt.Task.WaitAsync(cancel);
        }
        // Snapshot, so the check and the send use the same socket even if the loop replaces it
        // meanwhile.
        var socket = _socket;
        return _connected && socket != null
            ? await AskAsync(socket, message, cancel)
            : Offline(message["requestId"]!.GetValue<string>());
    }

    /// <summary>Hands <paramref name="message"/> to another relay client, which gets it with "from".</summary>
    public Task SendAsync(string to, JsonObject message) =>
        ReplyAsync(new JsonObject { ["type"] = "send", ["to"] = to, ["message"] = message });

    /// <summary>A plain message to the relay. Dropped while there is no connection.</summary>
    public async Task ReplyAsync(JsonObject message)
    {
        if (_connected && _socket is { } socket)
        {
            await SendOnAsync(socket, message);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second dispose returns here, because _stop is cancelled further down, after the close
        // attempt.
        if (_stop.IsCancellationRequested)
        {
            return;
        }
        if (_socket is { } socket)
        {
            try
            {
                // The two seconds cover both waiting out a send in progress and sending the close
                // frame.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Taking _sending keeps the close frame from interleaving with a send on another
                // thread.
                await _sending.WaitAsync(timeout.Token);
                try
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
                }
                finally
                {
                    _sending.Release();
                }
            }
            catch (Exception)
            {
                // Closing abruptly below is enough.
            }
        }
        // Cancelling _stop ends the pending ReceiveAsync in ReadAsync and the delay in RunAsync,
        // so the loop returns.
        _stop.Cancel();
        if (_loop != null)
        {
            await _loop;
        }
        // These two lines also cover a client that was never started, so no waiter and no
        // RequestAsync is left hanging.
        AnswerAllOffline();
        _firstAttempt.TrySetResult();
    }

    /// <summary>
    /// Gives null when the element isn't an object, lacks the property or holds a non-string; a
    /// number 5 gives null, not "5".
    /// </summary>
    internal static string? Text(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>The error code of an answer, or null when it has none.</summary>
    internal static string? Error(JsonElement answer) => Text(answer, "error");

    /// <summary>
    /// Shaped like a relay answer, so callers check Error() the same way for relay failures and
    /// local ones.
    /// </summary>
    static JsonElement Offline(string requestId) => JsonSerializer.SerializeToElement(
        new JsonObject { ["type"] = "answer", ["requestId"] = requestId, ["error"] = "offline" });

    async Task RunAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            var socket = new ClientWebSocket();
            try
            {
                using (var connecting = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
                {
                    connecting.CancelAfter(ConnectTimeout);
                    await socket.ConnectAsync(_server, connecting.Token);
                }
                _socket = socket;
                // Reading starts before the hello goes out, because the hello's answer arrives
                // through ReadAsync; otherwise AskAsync could only time out.
                var reading = ReadAsync(socket);
                // On timeout AskAsync returns offline, which counts as an error and takes the
                // Abort branch.
                var hello = await AskAsync(socket, new JsonObject
                {
                    ["type"] = "hello",
                    ["requestId"] = Guid.NewGuid().ToString("N"),
                    ["machineId"] = MachineId,
                    ["name"] = _name,
                    ["platform"] = _platform,
                }, _stop.Token);
                if (Error(hello) == null)
                {
                    _connected = true;
                    _firstAttempt.TrySetResult();
                    // Handlers run on the loop's thread; an exception from one lands in the catch
                    // below and ends this connection.
                    Connected?.Invoke();
                }
                else
                {
                    // A refused hello aborts the socket, so reading ends and this attempt is
                    // cleaned up.
                    socket.Abort();
                }
                // The connection lasts as long as this read loop, which ends on a close frame, a
                // socket error or _stop.
                await reading;
            }
            catch (Exception)
            {
                // Lost, refused or stopped: try again below unless disposed.
            }
            finally
            {
                // Marking the client disconnected first stops new requests from picking up the
                // socket being disposed; answering waiters afterwards keeps any of them from
                // waiting out the full timeout.
                _connected = false;
                _socket = null;
                socket.Dispose();
                AnswerAllOffline();
                // Also ends the first-attempt wait when the very first try fails, so early
                // requests get offline instead of waiting.
                _firstAttempt.TrySetResult();
            }
            try
            {
                await Task.Delay(ReconnectDelay, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    async Task ReadAsync(ClientWebSocket socket)
    {
        // One message can arrive over several 16 KiB reads; the parts are gathered in message
        // until EndOfMessage.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), _stop.Token);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return;
            }
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage)
            {
                continue;
            }
            JsonElement root;
            try
            {
                // GetBuffer avoids a copy; only the first Length bytes hold message data.
                root = JsonSerializer.Deserialize<JsonElement>(message.GetBuffer().AsSpan(0, (int)message.Length));
            }
            catch (JsonException)
            {
                // Malformed JSON becomes an Undefined element, which the object check below skips,
                // so one bad message doesn't end the connection.
                root = default;
            }
            message.SetLength(0);
            if (root.ValueKind != JsonValueKind.Object)
            {
                continue;
            }
            if (Text(root, "type") == "answer")
            {
                // An answer whose request already timed out, or was never made, has no waiter and
                // is dropped.
                if (Text(root, "requestId") is { } id && _waiting.TryGetValue(id, out var waiter))
                {
                    waiter.TrySetResult(root);
                }
                continue;
            }
            try
            {
                // Handlers run on the read loop, and the next message is read only after they
                // return.
                Pushed?.Invoke(root);
            }
            catch (Exception)
            {
                // A listener's fault doesn't drop the connection.
            }
        }
    }

    async Task<JsonElement> AskAsync(ClientWebSocket socket, JsonObject message, CancellationToken cancel)
    {
        var id = message["requestId"]!.GetValue<string>();
        // RunContinuationsAsynchronously keeps the requester's continuation off the read loop when
        // ReadAsync completes it.
        var waiter = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before sending, so an answer that arrives before SendAsync returns still
        // finds its waiter.
        _waiting[id] = waiter;
        try
        {
            if (!await SendOnAsync(socket, message))
            {
                return Offline(id);
            }
            // Caller cancellation surfaces as OperationCanceledException, unlike a timeout, which
            // becomes offline.
            return await waiter.Task.WaitAsync(AnswerTimeout, cancel);
        }
        catch (TimeoutException)
        {
            return Offline(id);
        }
        finally
        {
            _waiting.TryRemove(id, out _);
        }
    }

    async Task<bool> SendOnAsync(ClientWebSocket socket, JsonObject message)
    {
        // Serialised before taking the lock, so the lock is held only for the write.
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        // Not cancellable: the caller waits here until any send in progress is done.
        await _sending.WaitAsync();
        try
        {
            // Passing true marks the final frame, so every message is sent whole.
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, _stop.Token);
            return true;
        }
        catch (Exception)
        {
            // The connection loop notices the drop and connects again.
            return false;
        }
        finally
        {
            _sending.Release();
        }
    }

    void AnswerAllOffline()
    {
        // TrySetResult leaves waiters that already have an answer untouched, and
        // ConcurrentDictionary allows iterating while AskAsync removes entries.
        foreach (var (id, waiter) in _waiting)
        {
            waiter.TrySetResult(Offline(id));
        }
    }
}

/*
 * Collects app-health events such as startups, update progress, errors and crashes into a bounded
 * queue kept in a JSON state file, and posts them to a telemetry endpoint. One lock guards the
 * state object. Besides the queue it holds the install id, the opt-out flag, the last run version,
 * the day of the last startup event and any pending update, and every change is written back at
 * once. Send queues an event and starts FlushAsync in the background, which posts queued events
 * oldest first and removes each only after the server accepts it. UpdateStarted records intent
 * before a restart, and OnStartup on the next launch compares it with the running version to
 * report success, a late relaunch or a failed install.
 */
namespace ObbeTor.AppHealth;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public sealed class AppHealth
{
    public const string DefaultEndpoint = "https://files.telemetry.example/app-health/v1";
    /// <summary>
    /// Trailing slashes are trimmed from _endpoint so request paths such as "/event" can be
    /// appended directly. Both file paths sit in the same data directory.
    /// </summary>
    private readonly string _app, _key, _version, _channel, _endpoint, _statePath, _installerErrorPath;
    /// <summary>
    /// The whole persisted document. It is read and changed only under _lock, and only Load in the
    /// constructor replaces it.
    /// </summary>
    private JsonObject _state;
    /// <summary>
    /// If the next launch comes more than this long after UpdateStarted, the relaunch is reported
    /// as not automatic.
    /// </summary>
    private static readonly TimeSpan RelaunchGrace = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Once the queue passes this many events, the oldest are dropped, so an install that stays
    /// offline keeps at most 30.
    /// </summary>
    private const int QueueMax = 30;
    /// <summary>
    /// Set to 1 while a flush runs. It is swapped with Interlocked so a concurrent FlushAsync
    /// returns at once instead of posting the same head item twice.
    /// </summary>
    private int _flushing;
    /// <summary>
    /// One shared client with a 10 s overall timeout. Callers pass their own tokens, which can end
    /// a request sooner.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private readonly object _lock = new();

    public AppHealth(string app, string key, string version, string dataDir, string channel = "",
        string endpoint = DefaultEndpoint)
    {
        // Null version or channel become "" so comparisons and JSON fields never hold null.
        _app = app; _key = key; _version = version ?? ""; _channel = channel ?? "";
        _endpoint = endpoint.TrimEnd('/');
        _statePath = Path.Combine(dataDir, "app_health.json");
        _installerErrorPath = Path.Combine(dataDir, "app_health_installer_error.txt");
        _state = Load();
        // The install id is created once and saved immediately, and later launches read it back
        // from the state file. A missing or unreadable state file therefore yields a new id.
        if (string.IsNullOrEmpty((string)_state["install_id"])) { _state["install_id"] = Guid.NewGuid().ToString(); Save(); }
    }

    public string InstallId { get { lock (_lock) return (string)_state["install_id"] ?? ""; } }
    /// <summary>
    /// Enabled is true when the flag was never stored. Turning it off also discards every queued
    /// event, so nothing unsent goes out if it is turned back on.
    /// </summary>
    public bool Enabled { get { lock (_lock) return (bool?)_state["enabled"] ?? true; }
        set { lock (_lock) { _state["enabled"] = value; if (!value) _state["queue"] = new JsonArray(); Save(); } } }

    /// <summary>
    /// Walks the exception and then each inner exception, and returns the class of the first one
    /// that matches. Example: a bare TaskCanceledException gives "network", while an
    /// HttpRequestException carrying a status code, as PostAsync throws, gives "server". If nothing
    /// in the chain matches, the result is "app".
    /// </summary>
    public static string Classify(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            switch (e)
            {
                // This case must stay above the general HttpRequestException case, or responses
                // with a status code would be counted as network failures.
                case HttpRequestException h when h.StatusCode != null: return "server";
                case HttpRequestException or TaskCanceledException or TimeoutException or SocketException
                    or AuthenticationException:
                    return "network";
                case WebException w: return w.Response is HttpWebResponse ? "server" : "network";
                case UnauthorizedAccessException: return "permission";
                // Only these two low-16-bit codes make an IOException count as "disk". Any other
                // IOException falls through to its inner exception.
                case IOException io when (io.HResult & 0xFFFF) == 112 || (io.HResult & 0xFFFF) == 39: return "disk";
                case System.Text.Json.JsonException: return "server";
                case InvalidDataException: return "server";
            }
        }
        return "app";
    }

    /// <summary>
    /// Call once per launch. The pending update is taken and cleared, and last_version is swapped
    /// for the current version, in one locked step, so a second call in the same run sees neither.
    /// </summary>
    public void OnStartup()
    {
        try
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JsonObject pending;
            string last;
            lock (_lock) { pending = _state["pending_update"] as JsonObject; _state.Remove("pending_update");
                last = (string)_state["last_version"]; _state["last_version"] = _version; Save(); }
            var detail = "";
            // The installer error file is read and then deleted, so its text goes into at most one
            // report. Failures reading it are ignored.
            try { if (File.Exists(_installerErrorPath)) { detail = File.ReadAllText(_installerErrorPath).Trim(); File.Delete(_installerErrorPath); } } catch { }

            // Without a pending update, a version change since the last launch is reported as a
            // manual update. A first launch has no stored last version and reports nothing.
            if (pending != null)
            {
                string from = (string)pending["from"] ?? "", to = (string)pending["to"] ?? "";
                long ts = (long?)pending["ts"] ?? now;
                // The update counts as a success when the app runs the target version, or when a
                // target was named and the app no longer runs the version it updated from.
                // Example: from 1.2 to 1.3 while running 1.3 is a success, and running 1.2 gives
                // update_install_failed.
                if (_version == to || (to.Length > 0 && _version != from))
                {
                    // Example: ts 1000 and now 1900 give 900 s, which is over the 600 s grace.
                    // relaunched_automatically is then false, and a second event reports 15
                    // minutes.
                    bool stalled = now - ts > (long)RelaunchGrace.TotalSeconds;
                    Send("update_succeeded", from, _version, "relaunch", detail: new Dictionary<string, string> {
                        ["seconds_to_relaunch"] = (now - ts).ToString(), ["relaunched_automatically"] = (!stalled).ToString().ToLowerInvariant() });
                    if (stalled)
                        Send("update_not_relaunched", from, _version, "relaunch", "app",
                            $"Installed, but the app only started again {(now - ts) / 60} minutes later (it didn't reopen by itself).");
                }
                else Send("update_install_failed", from, to, "install", "app", detail.Length > 0 ? detail : "Still on " + _version + " after the installer ran.");
            }
            else if (!string.IsNullOrEmpty(last) && last != _version)
                Send("update_succeeded", last, _version, detail: new Dictionary<string, string> { ["method"] = "manual" });

            var day = DateTime.UtcNow.ToString("yyyy-MM-dd");
            // app_started is sent at most once per UTC day. On later launches that day the queue
            // is still flushed, so events left from an earlier run go out.
            bool startedToday; lock (_lock) { startedToday = (string)_state["started_day"] != day;
                if (startedToday) { _state["started_day"] = day; Save(); } }
            if (startedToday) Send("app_started"); else _ = Task.Run(FlushAsync);
        }
        catch { /* never let telemetry break launch */ }
    }

    /// <summary>Record intent only. A restart often kills the process inside the grace period, so a later
    /// launch must be able to reconcile the outcome from state it already wrote.</summary>
    public void UpdateStarted(string toVersion)
    {
        try
        {
            // The state is saved before any network call, so the record exists even if the process
            // is killed while posting.
            lock (_lock) { _state["pending_update"] = new JsonObject { ["from"] = _version, ["to"] = toVersion ?? "",
                ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }; Save(); }
            if (!Enabled) return;
            using var startCts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
            // update_started bypasses the queue and is posted synchronously with a 4 s limit. If
            // that post fails, the event is lost rather than retried.
            PostAsync("/event", Base("update_started", _version, toVersion, "install"), startCts.Token).GetAwaiter().GetResult();
        }
        catch { }
    }

    /// <summary>Report a failure while the app is still on the old version. <paramref name="stage"/> is one of
    /// check, download, verify, install, relaunch. <paramref name="toVersion"/> names the version that failed.</summary>
    public void UpdateFailed(string stage, Exception ex, string toVersion = "", string error = null, string errorClass = null)
    {
        // "check" maps to update_check_failed, "download" and "verify" to update_download_failed,
        // and any other stage, including unknown ones, to update_install_failed.
        var name = stage == "check" ? "update_check_failed" : stage == "download" || stage == "verify"
            ? "update_download_failed" : "update_install_failed";
        // An explicit errorClass wins. Otherwise the class comes from Classify on ex, and without
        // ex it is "app".
        Send(name, toVersion: toVersion, stage: stage, errorClass: errorClass ?? (ex != null ? Classify(ex) : "app"),
            error: error ?? Short(ex));
    }

    /// <summary>
    /// Any kind other than "crash" is sent as "error". The class is always "app", and ex is used
    /// only when no message is given.
    /// </summary>
    public void ReportError(string kind, Exception ex, string message = null) =>
        Send(kind == "crash" ? "crash" : "error", stage: "runtime", errorClass: "app", error: message ?? Short(ex));

    public async Task<(bool ok, string reference)> SubmitDiagnosticsAsync(string logText, string note = "")
    {
        try
        {
            logText ??= "";
            // Keeps the last 1,500,000 characters, the newest end of the log, before compressing.
            if (logText.Length > 1_500_000) logText = logText[^1_500_000..];
            using var gz = new MemoryStream();
            // leaveOpen is true so the memory stream stays usable after the gzip stream is
            // disposed. Disposing it first writes the final compressed block before ToArray reads
            // the bytes.
            using (var g = new System.IO.Compression.GZipStream(gz, System.IO.Compression.CompressionLevel.Optimal, true))
            { var raw = Encoding.UTF8.GetBytes(logText); g.Write(raw, 0, raw.Length); }
            var body = Base("diagnostics");
            body["note"] = note.Length > 2000 ? note[..2000] : note;
            body["log"] = Convert.ToBase64String(gz.ToArray());
            body["log_encoding"] = "gzip+base64";
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // Diagnostics go straight to the server rather than through the queue, and Enabled is
            // not checked.
            var d = await PostAsync("/diagnostics", body, cts.Token);
            // The reference is "" when the response has none or is not a JSON object.
            return (true, (string)d?["reference"] ?? "");
        }
        catch (HttpRequestException h) when (h.StatusCode != null) { return (false, $"The server said {(int)h.StatusCode}."); }
        catch (Exception e) { return (false, "Couldn't reach the server (" + Classify(e) + ")."); }
    }

    public void Send(string ev, string fromVersion = null, string toVersion = null, string stage = null,
        string errorClass = null, string error = null, Dictionary<string, string> detail = null)
    {
        try
        {
            // When disabled, the event is neither queued nor saved.
            if (!Enabled) return;
            var obj = Base(ev, fromVersion, toVersion, stage, errorClass, error, detail);
            lock (_lock)
            {
                // Events are queued and saved before any send is tried, so they survive a crash or
                // an offline run.
                var queue = _state["queue"] as JsonArray ?? new JsonArray();
                queue.Add(obj);
                while (queue.Count > QueueMax) queue.RemoveAt(0);
                _state["queue"] = queue; Save();
            }
            _ = Task.Run(FlushAsync);
        }
        catch { }
    }

    public async Task FlushAsync()
    {
        // Returns at once if sending is disabled or another flush is already running.
        if (!Enabled || Interlocked.Exchange(ref _flushing, 1) == 1) return;
        try
        {
            // A flush posts at most five events. The rest wait for the next Send or startup.
            for (int i = 0; i < 5; i++)
            {
                JsonObject item;
                lock (_lock)
                {
                    if (_state["queue"] is not JsonArray q || q.Count == 0) break;
                    // The head item is only read here, not removed, so a failed post leaves it in
                    // place for a later flush.
                    item = q[0] as JsonObject;
                }
                // Any HttpRequestException, including a non-success status from PostAsync, ends
                // this flush.
                try { using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    await PostAsync("/event", item, cts.Token).ConfigureAwait(false);
                    // The item is removed as the same node after success. If turning Enabled off
                    // replaced the queue in the meantime, the node is not found and nothing is
                    // removed.
                    lock (_lock) { (_state["queue"] as JsonArray)?.Remove(item); Save(); }
                }
                catch (HttpRequestException) { break; }
            }
        }
        finally { Interlocked.Exchange(ref _flushing, 0); }
    }

    /// <summary>
    /// Builds the common event envelope of identity, platform, version and event name, then adds
    /// each optional field only when it is given. Error text is cut to 1000 characters and the OS
    /// description to 80.
    /// </summary>
    private JsonObject Base(string ev, string fromVersion = null, string toVersion = null, string stage = null,
        string errorClass = null, string error = null, Dictionary<string, string> detail = null)
    {
        var o = new JsonObject {
            ["app"] = _app, ["install_id"] = InstallId, ["platform"] = PlatformName(),
            ["os"] = Clip(RuntimeInformation.OSDescription, 80),
            ["arch"] = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(),
            ["channel"] = _channel, ["version"] = _version, ["event"] = ev };
        if (fromVersion != null) o["from_version"] = fromVersion;
        if (toVersion != null) o["to_version"] = toVersion;
        if (stage != null) o["stage"] = stage;
        if (errorClass != null) o["error_class"] = errorClass;
        if (error != null) o["error"] = Clip(error, 1000);
        // Detail pairs are copied into a nested "detail" object.
        if (detail != null) { var d = new JsonObject(); foreach (var kv in detail) d[kv.Key] = kv.Value; o["detail"] = d; }
        return o;
    }

    /// <summary>
    /// Posts the JSON body with the app key header. A non-success status becomes an
    /// HttpRequestException carrying that status, which Classify maps to "server", and a success
    /// body that is not a JSON object yields null.
    /// </summary>
    private async Task<JsonObject> PostAsync(string path, JsonObject body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint + path) {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
        req.Headers.TryAddWithoutValidation("X-App-Key", _key);
        req.Headers.TryAddWithoutValidation("User-Agent", _app + "/" + _version + " app-health");
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}", null, resp.StatusCode);
        var txt = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        try { return JsonNode.Parse(txt) as JsonObject; } catch { return null; }
    }

    /// <summary>
    /// Any platform not matched here is reported as "linux".
    /// </summary>
    private static string PlatformName() => OperatingSystem.IsWindows() ? "windows"
        : OperatingSystem.IsMacOS() ? "macos" : OperatingSystem.IsIOS() ? "ios"
        : OperatingSystem.IsAndroid() ? "android" : "linux";
    private static string Short(Exception ex) => ex == null ? "" : Clip(ex.GetType().Name + ": " + ex.Message, 1000);
    /// <summary>
    /// Null or empty input gives "", and longer input keeps its first n characters.
    /// </summary>
    private static string Clip(string s, int n) => string.IsNullOrEmpty(s) ? "" : s.Length <= n ? s : s[..n];

    private JsonObject Load()
    {
        // A missing, malformed or non-object file yields empty state, which then gets a new
        // install id.
        try { if (File.Exists(_statePath)) return JsonNode.Parse(File.ReadAllText(_statePath)) as JsonObject ?? new JsonObject(); }
        catch { }
        return new JsonObject();
    }
    private void Save()
    {
        // Writes to a temp file and moves it over the old one, so a crash mid-write leaves the
        // previous state intact. Errors are ignored, and telemetry continues with the in-memory
        // state.
        try { Directory.CreateDirectory(Path.GetDirectoryName(_statePath)); var tmp = _statePath + ".tmp";
            File.WriteAllText(tmp, _state.ToJsonString()); File.Move(tmp, _statePath, true); } catch { }
    }
}

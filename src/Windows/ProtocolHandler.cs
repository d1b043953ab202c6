using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZalnoNo.Windows;

/// <summary>
/// The Links feature (<c>zalnono://link/&lt;id&gt;</c>): registering our handler for that
/// scheme, finding it in a launch's arguments, and handing it over to the running app.
///
/// Handing over goes through a named pipe that only the current user can open, and ONLY a
/// share link crosses it: anything else that arrives on the pipe is ignored.
/// </summary>
public static class ProtocolHandler
{
    public const string Scheme = "zalnono";

    /// <summary>
    /// The user's SID in the name gives each account its own pipe, so one user's launches can't
    /// reach another's instance.
    /// </summary>
    static string PipeName =>
        "ZalnoNo.ShareLinks." + (WindowsIdentity.GetCurrent().User is { } sid ? sid.Value : Environment.UserName);

    static string PendingPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "ZalnoNo", "pending-share-link.txt");

    /// <summary>
    /// How long a share link launch may wait around before someone opens it. Two minutes is
    /// plenty for a fresh start to pick it up — and no opening a link days later.
    /// </summary>
    static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(2);

    static readonly Regex LinkIdPattern = new("^[A-Za-z0-9_-]{16,64}$", RegexOptions.CultureInvariant);
    static readonly Regex CodeQueryPattern = new("^code=([0-9]{4,8})$", RegexOptions.CultureInvariant);

    /// <summary>
    /// The share link hiding among this launch's arguments, if the browser was the reason we
    /// started. A launch by double-click or ZalnoNo opening itself has none.
    /// </summary>
    public static string? FindUrlArgument(IEnumerable<string> args) =>
        args.FirstOrDefault(arg => arg.StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether <paramref name="url"/> is one of OURS, and the opaque id it names.
    ///
    /// The path is pinned to <c>link/&lt;id&gt;</c> and the id's shape is checked —
    /// it comes off the wire in a URL handed to us by ANY website, so it is not
    /// trusted further than "looks like one of ours". Anything sloppier and the
    /// address bar could quietly redirect what this app talks to.
    /// </summary>
    public static bool TryParseLinkId(string url, out string id) =>
        TryParseLink(url, out id, out _);

    /// <summary>
    /// The id of a link, plus its pairing code when the link came from a phone's QR code.
    ///
    /// The code is digits and only digits, so even though it travels in a launch URL and down
    /// a named pipe like any other link data, its alphabet is closed.
    /// </summary>
    public static bool TryParseLink(string url, out string id, out string? code)
    {
        id = "";
        code = null;

        // Capping the length before parsing keeps absurd input away from Uri.TryCreate and the
        // regexes.
        if (string.IsNullOrWhiteSpace(url) || url.Length > 200) return false;
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, Scheme, StringComparison.OrdinalIgnoreCase)) return false;
        if (!string.Equals(uri.Host, "link", StringComparison.OrdinalIgnoreCase)) return false;

        var path = uri.AbsolutePath.Trim('/');
        if (!LinkIdPattern.IsMatch(path)) return false;

        var query = uri.Query.TrimStart('?');
        if (query.Length > 0)
        {
            var match = CodeQueryPattern.Match(query);
            // Any query other than exactly one numeric code rejects the whole link rather than
            // just dropping the code.
            if (!match.Success) return false;
            code = match.Groups[1].Value;
        }

        id = path;
        return true;
    }

    // ----- registration -----

    /// <summary>
    /// Point zalnono:// at this copy of the app, in the user's registry. It backs off when
    /// the entry already points here, or at another ZalnoNo that still exists while this copy
    /// isn't installed — a development copy shouldn't steal a real install's links.
    /// </summary>
    public static void EnsureRegistered(Action<string> log)
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe) || !exe.EndsWith("ZalnoNo.exe", StringComparison.OrdinalIgnoreCase))
                return; // running under `dotnet`, not as the real app

            // Both parts are quoted so paths with spaces survive, and the shell substitutes the
            // launched URL for %1.
            var wanted = $"\"{exe}\" \"%1\"";

            using (var existing = Registry.CurrentUser.OpenSubKey(@"Software\Classes\" + Scheme + @"\shell\open\command"))
            {
                var current = existing?.GetValue("") as string;
                if (string.Equals(current, wanted, StringComparison.OrdinalIgnoreCase))
                    return;

                var installed = exe.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    StringComparison.OrdinalIgnoreCase);
                // An existing entry whose executable is gone is taken over, even by an uninstalled
                // copy.
                if (current is not null && !installed && File.Exists(ExeFromCommand(current)))
                    return;
            }

            using var classKey = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            classKey.SetValue("", "URL:ZalnoNo share link");
            // This empty value marks the key as a URL scheme handler to Windows.
            classKey.SetValue("URL Protocol", "");

            using (var icon = classKey.CreateSubKey("DefaultIcon"))
                icon.SetValue("", $"\"{exe}\",0");

            using (var command = classKey.CreateSubKey(@"shell\open\command"))
                command.SetValue("", wanted);

            log($"Registered {Scheme}:// links for {exe}.");
        }
        catch (Exception ex)
        {
            log($"Couldn't register {Scheme}:// links: {ex.Message}");
        }
    }

    /// <summary>The executable out of a registry command line — quoted or not.</summary>
    static string ExeFromCommand(string command)
    {
        var trimmed = command.Trim();
        if (trimmed.StartsWith('"'))
        {
            var end = trimmed.IndexOf('"', 1);
            // The check end > 1 requires a non-empty quoted part. For "\"C:\A B\ZalnoNo.exe\"
            // \"%1\"" this returns C:\A B\ZalnoNo.exe. An unterminated quote falls back to
            // stripping quotes.
            return end > 1 ? trimmed[1..end] : trimmed.Trim('"');
        }

        var space = trimmed.IndexOf(' ');
        // An unquoted command is cut at its first space.
        return space > 0 ? trimmed[..space] : trimmed;
    }

    // ----- handing a link to the running app -----

    /// <summary>
    /// Try to hand a share link launch to an app that's already running.
    /// Returns false when nobody's listening, so the caller can carry on as the app itself.
    /// Never throws: handing over is an optimisation, and a failure must not abort a fresh start.
    /// </summary>
    public static bool TrySendToRunningInstance(string url)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // This throws when nobody is listening within 1.5 seconds, which the catch turns into
            // false.
            client.Connect(1500);

            var bytes = Encoding.UTF8.GetBytes(url.Trim() + "\n");
            client.Write(bytes, 0, bytes.Length);
            client.Flush();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Note a share link someone asked for, for when ZalnoNo wasn't here to catch it, together
    /// with the time it was saved. It is checked again when it's taken.
    /// </summary>
    public static void SavePending(string url)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
            // The file holds two lines: the URL, then the save time in Unix seconds, which
            // TakePending reads back in that order.
            File.WriteAllText(PendingPath, $"{url.Trim()}\n{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
        }
        catch (Exception)
        {
            // A link we can't remember is a link nobody opens.
        }
    }

    /// <summary>
    /// A share link waiting from an earlier launch — consumed, so it's asked for exactly once.
    /// Null when there isn't one, or it's too old to still mean anything.
    /// </summary>
    public static string? TakePending()
    {
        try
        {
            if (!File.Exists(PendingPath)) return null;

            var lines = File.ReadAllLines(PendingPath);
            // The file is deleted before anything is checked, so a stale or malformed entry is
            // consumed too and never offered on a later start.
            File.Delete(PendingPath);

            if (lines.Length >= 2
                && long.TryParse(lines[1], out var savedAt)
                && (DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(savedAt)) < PendingLifetime
                && TryParseLinkId(lines[0], out _))
            {
                return lines[0].Trim();
            }
        }
        catch (Exception)
        {
            // Covered by returning null.
        }

        return null;
    }

    /// <summary>
    /// Listen for links handed over while this instance is running. One pipe, one link per
    /// message, a message closes the connection — there's no conversation to have.
    /// </summary>
    public static void StartListening(Action<string> onUrl, Action<string> log, CancellationToken cancellation)
    {
        Task.Run(async () =>
        {
            while (!cancellation.IsCancellationRequested)
            {
                try
                {
                    // Access for the current user only, including creating new instances
                    // of the pipe for the next hand-over.
                    var security = new PipeSecurity();
                    var sid = WindowsIdentity.GetCurrent().User!;
                    security.AddAccessRule(new PipeAccessRule(
                        sid,
                        PipeAccessRights.ReadData | PipeAccessRights.WriteData |
                        PipeAccessRights.CreateNewInstance |
                        PipeAccessRights.ReadExtendedAttributes | PipeAccessRights.WriteExtendedAttributes |
                        PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes |
                        PipeAccessRights.ReadPermissions,
                        AccessControlType.Allow));

                    // A maximum of one instance means a second copy of the app can't listen under
                    // the same name while this one does. Its creation throws, and it retries every
                    // second.
                    await using var server = NamedPipeServerStreamAcl.Create(
                        PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous, 1024, 1024, security);
                    await server.WaitForConnectionAsync(cancellation);

                    // Links over 200 characters never parse, so 512 bytes holds any acceptable
                    // one. Anything longer is cut off here.
                    var buffer = new byte[512];
                    int read = 0;
                    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                    {
                        // The three-second deadline stops a client that connects and never closes
                        // from holding the only pipe instance. When it fires, the exception skips
                        // the filtered catch, because the outer token isn't cancelled, and ends up
                        // logged in the general catch.
                        timeout.CancelAfter(TimeSpan.FromSeconds(3));
                        while (read < buffer.Length)
                        {
                            var n = await server.ReadAsync(buffer.AsMemory(read), timeout.Token);
                            // A read of zero means the sender closed its end, so the message is
                            // complete.
                            if (n <= 0) break;
                            read += n;
                        }
                    }

                    // Only the first line counts, matching the newline the sender appends.
                    var received = Encoding.UTF8.GetString(buffer, 0, read).Split('\n')[0].Trim();
                    if (TryParseLinkId(received, out _))
                        onUrl(received);
                    else
                        log("Ignored something handed over that wasn't an ZalnoNo share link.");
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    log($"Share link hand-over listener: {ex.Message}");
                    // The pause keeps a repeating failure, such as pipe creation being refused,
                    // from spinning the loop.
                    try { await Task.Delay(1000, cancellation); } catch (OperationCanceledException) { break; }
                }
            }
        }, cancellation);
    }
}

using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace ZalnoNo.Windows;

// Keeps the tray alive. A scheduled task at logon starts the watcher, and the
// watcher relaunches ZalnoNo when it has quit or crashed. A deliberate Quit
// clears the want, so the watcher then leaves the app alone.
internal static class ZalnoNoWatcher
{
    internal static bool IsWatcher(string[] args) =>
        args.Contains("--zalnono-watcher", StringComparer.OrdinalIgnoreCase);

    private const string TaskName = "ZalnoNo Watcher";
    private static string StatePath => Path.Combine(
        ZalnoNoSettingsStore.SettingsDirectory, "watcher.json");

    private sealed record State(bool Wanted, List<DateTimeOffset> Crashes);

    internal static void MarkRunning() => Save(new State(true, Load().Crashes));
    internal static void MarkUserQuit() => Save(new State(false, new()));

    // Logon launch through a per-user scheduled task.
    internal static void Install()
    {
        var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exe)) return;
        // /F replaces any existing task of that name. The escaped quotes keep a path with spaces
        // as one command, and /RL LIMITED runs it unelevated.
        var arguments = $"/Create /F /SC ONLOGON /TN \"{TaskName}\" /TR " +
                        $"\"\\\"{exe}\\\" --zalnono-watcher --watcher-login\" /RL LIMITED";
        try
        {
            using var process = Process.Start(new ProcessStartInfo("schtasks.exe", arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            process?.WaitForExit(10000);
        }
        catch
        {
        }
    }

    internal static void Remove()
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("schtasks.exe",
                $"/Delete /F /TN \"{TaskName}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false
            });
            process?.WaitForExit(10000);
        }
        catch
        {
        }
    }

    internal static void Run(bool login)
    {
        // The want is re-armed only at logon with LaunchAtLogin on; otherwise an earlier Quit or
        // backoff still holds.
        if (login && ZalnoNoSettingsStore.Load().LaunchAtLogin) MarkRunning();
        while (true)
        {
            Check();
            // The 30-second poll bounds how long the app stays down.
            Thread.Sleep(TimeSpan.FromSeconds(30));
        }
    }

    private static void Check()
    {
        var state = Load();
        if (!state.Wanted) return; // a deliberate Quit: stay out of the way
        // Another ZalnoNo is up: one instance holds the tray and the devices.
        if (Process.GetProcessesByName("ZalnoNo").Any(p => p.Id != Environment.ProcessId)) return;

        var now = DateTimeOffset.UtcNow;
        // Only relaunches from the last 10 minutes count.
        var crashes = state.Crashes.Where(x => now - x < TimeSpan.FromMinutes(10)).ToList();
        // Three relaunches within 10 minutes clear the want, which stays off until MarkRunning.
        if (crashes.Count >= 3)
        {
            // Crash loop: stop fighting it and leave the reporter to say so.
            Save(new State(false, crashes));
            ZalnoNoHealth.ReportRuntimeFault("watcher_backoff", "app");
            return;
        }
        // The attempt is recorded before the start, so a launch that fails still counts toward the
        // backoff.
        crashes.Add(now);
        Save(new State(true, crashes));

        var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrWhiteSpace(exe)) return;
        try
        {
            Process.Start(new ProcessStartInfo(exe,
                "--zalnono-automatic-relaunch --zalnono-watcher-relaunch=crash")
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized
            });
        }
        catch
        {
        }
    }

    private static State Load()
    {
        try
        {
            // A missing or unreadable file means wanted with no crashes, so the watcher relaunches
            // by default.
            return JsonSerializer.Deserialize<State>(File.ReadAllText(StatePath)) ??
                   new State(true, new());
        }
        catch
        {
            return new State(true, new());
        }
    }

    private static void Save(State state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        catch
        {
        }
    }
}

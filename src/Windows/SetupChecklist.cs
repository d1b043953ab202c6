/*
 * Builds a fixed list of setup items, each pairing a status check with an optional fix, and
 * evaluates them against the registry, the firewall COM policy, running processes and the current
 * Windows token. Evaluate runs every check, turning exceptions into Missing and turning Missing
 * into Skipped for ids stored in the comma-separated skipped setting. Apply and Refresh copy those
 * statuses onto the items, which MissingToHost and MissingToControl then filter. Settings are read
 * through the supplied delegate on each use and saved through the save delegate after each change.
 * Most fixes go through RunElevatedPowerShell, which waits for the elevated script and reports
 * success by its exit code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace ZalnoNo.Windows
{
    /// <summary>
    /// The Setup Checklist: everything on this computer that can stop ZalnoNo from working, with its
    /// status, a plain-English why, and a Fix it button where ZalnoNo can do the job safely.
    /// </summary>
    public sealed class SetupChecklist
    {
        /// <summary>
        /// Invoked on every access rather than cached, so checks, fixes and Skip all see whatever
        /// settings object the delegate returns at that moment.
        /// </summary>
        private readonly Func<ZalnoNoSettings> _settings;
        private readonly Action _saveSettings;

        /// <summary>
        /// The item lambdas built here capture this instance, so their checks and fixes read and
        /// save settings through these two delegates.
        /// </summary>
        public SetupChecklist(Func<ZalnoNoSettings> settings, Action saveSettings)
        {
            _settings = settings;
            _saveSettings = saveSettings;
            // Items keep SetupItem's default status until Refresh or Apply runs.
            Items = BuildItems();
        }

        /// <summary>
        /// Built once per checklist. Items that set neither NeededToHost nor NeededToControl, such
        /// as the User Account Control and virtual monitor items, never appear in MissingToHost or
        /// MissingToControl.
        /// </summary>
        public IReadOnlyList<SetupItem> Items { get; }

        /// <summary>Checks every item and returns id to status, with anything the person skipped shown as Skipped.</summary>
        public Dictionary<string, SetupStatus> Evaluate()
        {
            // Read once per evaluation, so every item is compared against the same skipped set.
            var skipped = SkippedIds();
            var statuses = new Dictionary<string, SetupStatus>();
            foreach (var item in Items)
            {
                SetupStatus status;
                // An exception from any check, such as a denied registry read or a failing COM
                // call, counts as Missing instead of aborting the whole evaluation.
                try { status = item.Check(); } catch { status = SetupStatus.Missing; }
                // Only Missing becomes Skipped, so a skipped item that now checks as Done or
                // NotNeeded shows its real status.
                if (status == SetupStatus.Missing && skipped.Contains(item.Id)) status = SetupStatus.Skipped;
                // Indexer assignment, so a duplicate Id would overwrite the earlier entry rather
                // than throw.
                statuses[item.Id] = status;
            }
            return statuses;
        }

        /// <summary>
        /// Evaluate returns statuses without touching the items, so the two steps can also run
        /// separately; Refresh does both on the calling thread.
        /// </summary>
        public void Refresh() => Apply(Evaluate());

        public void Apply(Dictionary<string, SetupStatus> statuses)
        {
            // Items with no entry in the dictionary keep their current status.
            foreach (var item in Items)
                if (statuses.TryGetValue(item.Id, out var status)) item.Status = status;
        }

        /// <summary>Missing items this computer needs in order to host a remote session cleanly.</summary>
        public List<SetupItem> MissingToHost() =>
            Items.Where(item => item.NeededToHost && item.Status == SetupStatus.Missing).ToList();

        /// <summary>Missing items this computer needs in order to control another one cleanly.</summary>
        public List<SetupItem> MissingToControl() =>
            Items.Where(item => item.NeededToControl && item.Status == SetupStatus.Missing).ToList();

        /// <summary>
        /// Joins names in English order. No items give an empty string, one gives that name, two
        /// give "A and B", and three give "A, B and C", with the last name attached by "and".
        /// </summary>
        public static string NameList(IEnumerable<SetupItem> items)
        {
            var names = items.Select(item => item.Name).ToList();
            return names.Count switch
            {
                0 => "",
                1 => names[0],
                _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1],
            };
        }

        /// <summary>Remembers that the person chose not to fix this, and moves on.</summary>
        public void Skip(SetupItem item)
        {
            // The add-on item also records a "no" choice, which its own check turns into Skipped
            // even without the skipped list.
            if (item.Id == "nvda-addon") _settings().NvdaAddonChoice = "no";
            // Adding to a set means skipping the same item twice stores its id once.
            var skipped = SkippedIds();
            skipped.Add(item.Id);
            // Written back as a comma list whose order follows the set's enumeration.
            _settings().SkippedSetupItems = string.Join(",", skipped);
            // Saved first, then Refresh re-runs every check so the item now reads as Skipped.
            _saveSettings();
            Refresh();
        }

        /// <summary>
        /// A null setting means nothing is skipped. Entries are trimmed, empty ones are dropped,
        /// and matching ignores case, so " Firewall" matches the id "firewall".
        /// </summary>
        private HashSet<string> SkippedIds() =>
            (_settings().SkippedSetupItems ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // ------------------------------------------------------------------ the items

        private List<SetupItem> BuildItems() =>
        [
            new SetupItem
            {
                // The microphone check reports NotNeeded when both microphone settings are off;
                // otherwise MicrophoneBlocked decides between Missing and Done.
                Id = "microphone",
                Name = "Microphone access",
                Why = "ZalnoNo sends your microphone when you choose to use microphones in remote sessions.",
                Steps = "In the Microphone privacy settings that open, turn on Microphone access, Let apps access your microphone, " +
                        "and Let desktop apps access your microphone. Then come back to this list.",
                Check = () => !_settings().UseMicrophonesInSessions && !_settings().AllowMicrophoneAudio
                    ? SetupStatus.NotNeeded : MicrophoneBlocked() ? SetupStatus.Missing : SetupStatus.Done,
                Fix = () => OpenUri("ms-settings:privacy-microphone"),
                FixLabel = "Open microphone settings",
                NeededToHost = true, NeededToControl = true,
            },
            new SetupItem
            {
                Id = "nvda-addon",
                Name = "ZalnoNo NVDA add-on",
                Why = "It keeps NVDA quiet while you control another computer, and sends NVDA's speech as text when this computer is controlled.",
                Steps = "Choose Install. The add-on starts working the next time NVDA starts.",
                Check = () => !NvdaAddonBridge.IsNvdaPresent() || NvdaAddonBridge.BundledVersion == null
                    ? SetupStatus.NotNeeded
                    : !NvdaAddonBridge.NeedsInstallOrUpdate ? SetupStatus.Done
                        : _settings().NvdaAddonChoice == "no" ? SetupStatus.Skipped : SetupStatus.Missing,
                Fix = () =>
                {
                    // Recorded as yes before installing, so an earlier "no" no longer makes the
                    // add-on check report Skipped.
                    _settings().NvdaAddonChoice = "yes";
                    _saveSettings();
                    // Install receives a no-op progress callback, and its result goes to the
                    // health report along with the bundled version. The fix returns nothing, so
                    // only the next Refresh shows whether it worked.
                    ZalnoNoHealth.ReportNvdaAddonInstall(NvdaAddonBridge.Install(_ => { }), NvdaAddonBridge.BundledVersion);
                },
                FixLabel = "Install",
                NeededToHost = true, NeededToControl = true,
            },
            new SetupItem
            {
                Id = "firewall",
                Name = "Windows Firewall allows ZalnoNo",
                Why = "A firewall rule that blocks ZalnoNo stops it reaching your other devices.",
                Steps = "Choose Fix it and approve the Windows prompt. ZalnoNo removes rules that block it and adds one that allows it.",
                Check = () => FirewallBlocksZalnoNo() ? SetupStatus.Missing : SetupStatus.Done,
                Fix = () => RunElevatedPowerShell(
                    $"Get-NetFirewallRule -Action Block -ErrorAction SilentlyContinue | Where-Object " +
                    $"{{ ($_ | Get-NetFirewallApplicationFilter).Program -eq '{ExePath}' }} | Remove-NetFirewallRule; " +
                    $"if (-not (Get-NetFirewallRule -DisplayName 'ZalnoNo' -ErrorAction SilentlyContinue)) " +
                    $"{{ New-NetFirewallRule -DisplayName 'ZalnoNo' -Direction Inbound -Program '{ExePath}' -Action Allow | Out-Null }}"),
                NeededToHost = true, NeededToControl = true,
            },
            new SetupItem
            {
                Id = "administrator",
                Name = "ZalnoNo runs as administrator",
                Why = "Without it, keys from your other devices can't reach administrator windows on this computer, such as installers and some settings.",
                Steps = "Choose Fix it and approve the Windows prompt. ZalnoNo then starts as administrator each time you sign in, " +
                        "without asking again, and restarts now.",
                Check = () => IsElevated() ? SetupStatus.Done : IsAdministratorAccount() ? SetupStatus.Missing : SetupStatus.NotNeeded,
                Fix = InstallElevatedStartup,
                NeededToHost = true,
            },
            new SetupItem
            {
                Id = "uac",
                Name = "User Account Control, set so it won't lock out a remote session",
                Why = "Windows' own administrator prompt can open on a locked, separate secure desktop that ZalnoNo cannot " +
                      "click through from another computer, so a remote session can get stuck there. Setting User Account " +
                      "Control to its lowest level, Never notify, removes that lock screen. The trade-off: Windows then lets " +
                      "any app make administrator-level changes here without asking first, so only choose this if you trust " +
                      "what runs on this computer. Windows' own protection (User Account Control itself) stays on either " +
                      "way; only how often it asks changes.",
                Steps = "Choose Fix it and approve the Windows prompt. You can turn this back to Windows' normal level any time in Settings, Permissions.",
                Check = UacStatus,
                Fix = LowerUac,
                FixLabel = "Lower User Account Control",
            },
            new SetupItem
            {
                Id = "remote-desktop",
                Name = "Remote Desktop, as a backup way in",
                Why = "If ZalnoNo ever has a problem, Remote Desktop still lets your other devices reach this computer.",
                Steps = "Choose Fix it and approve the Windows prompt: ZalnoNo turns on Remote Desktop with Network Level " +
                        "Authentication, allows it through the firewall, and lets your account use it. Or choose Open settings: " +
                        "Settings, System, Remote Desktop, turn Remote Desktop on.",
                Check = RemoteDesktopStatus,
                Fix = () => RunElevatedPowerShell(
                    "Set-ItemProperty -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server' -Name fDenyTSConnections -Value 0; " +
                    "Set-ItemProperty -Path 'HKLM:\\SYSTEM\\CurrentControlSet\\Control\\Terminal Server\\WinStations\\RDP-Tcp' " +
                    "-Name UserAuthentication -Value 1; Enable-NetFirewallRule -Group '@FirewallAPI.dll,-28752'; " +
                    $"$u = '{(Environment.UserDomainName + "\\" + Environment.UserName).Replace("'", "''")}'; " +
                    "$admins = (Get-LocalGroupMember -SID 'S-1-5-32-544' -ErrorAction SilentlyContinue).Name; " +
                    "if ($admins -notcontains $u) { Add-LocalGroupMember -SID 'S-1-5-32-555' -Member $u -ErrorAction SilentlyContinue }"),
                NeededToHost = true,
            },
            new SetupItem
            {
                Id = "virtual-display",
                Name = "Virtual monitor for computers without a screen",
                Why = "This computer has no real monitor, so the remote screen view uses a virtual one, sized to the controlling computer's screen during a session.",
                Steps = "ZalnoNo installs it by itself (the free, MIT-licensed Virtual Display Driver). Or choose Fix it and approve the Windows prompt.",
                Check = VirtualDisplayStatus,
                Fix = () => InstallVirtualDisplay(),
            },
            new SetupItem
            {
                Id = "ssh-server",
                Name = "OpenSSH server running",
                Why = "The SSH server is installed here; running it lets your agents and tools reach this computer if ZalnoNo has a problem.",
                Steps = "Choose Fix it and approve the Windows prompt. ZalnoNo starts the SSH server and sets it to start automatically.",
                Check = SshStatus,
                Fix = () => RunElevatedPowerShell("Set-Service sshd -StartupType Automatic; Start-Service sshd"),
                NeededToHost = true,
            },
        ];

        // ------------------------------------------------------------------ checks

        public void OpenRemoteDesktopSettings() => OpenUri("ms-settings:remotedesktop");

        /// <summary>
        /// Single quotes are doubled because the path is embedded in single-quoted PowerShell
        /// strings. A missing process path becomes an empty string.
        /// </summary>
        private static string ExePath => (Environment.ProcessPath ?? "").Replace("'", "''");

        /// <summary>
        /// Reports blocked if any of the four combinations of hive and key holds a Value of "Deny",
        /// compared without case. Missing keys and non-string values count as allowed.
        /// </summary>
        private static bool MicrophoneBlocked()
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
                foreach (var path in new[]
                {
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone",
                    @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone\NonPackaged",
                })
                {
                    // OpenSubKey returns null for a missing path, and the null-conditional read
                    // turns that into no match.
                    using var key = hive.OpenSubKey(path);
                    if (string.Equals(key?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase)) return true;
                }
            return false;
        }

        /// <summary>
        /// True only when the current token holds the administrator role. For an account whose
        /// token UAC filters, that happens only in a process started elevated.
        /// </summary>
        private static bool IsElevated()
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static bool IsAdministratorAccount()
        {
            // An elevated process already proves an administrator account. Otherwise the token is
            // queried with information class 18 into a single int.
            if (IsElevated()) return true;
            using var identity = WindowsIdentity.GetCurrent();
            // If the call fails, the result is false and the account is treated as not an
            // administrator.
            return GetTokenInformation(identity.Token, 18, out int elevation, sizeof(int), out _) &&
                   elevation == 3;   // TokenElevationTypeLimited: administrator account, filtered token
        }

        /// <summary>
        /// The int out parameter receives the single value the query returns, matching the
        /// sizeof(int) length passed in.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int informationClass,
            out int information, int length, out int returnLength);

        /// <summary>
        /// Shared by the check, the lowering and the restore so all three touch the same key.
        /// PowerShell needs the HKLM: prefix, which is added where the path is used there.
        /// </summary>
        private const string UacPolicyKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";

        /// <summary>Done once consent-prompt elevation is off and the prompt can no longer open on a locked desktop.</summary>
        private static SetupStatus UacStatus()
        {
            // Any registry failure reports Missing.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(UacPolicyKey);
                // Both values must be DWORD ints equal to 0. A missing key, a missing value or a
                // value of another type reads as not lowered.
                bool lowered = key?.GetValue("ConsentPromptBehaviorAdmin") is int consent && consent == 0 &&
                               key.GetValue("PromptOnSecureDesktop") is int secureDesktop && secureDesktop == 0;
                return lowered ? SetupStatus.Done : SetupStatus.Missing;
            }
            catch { return SetupStatus.Missing; }
        }

        /// <summary>
        /// Sets consent-prompt elevation to "Never notify" and stops UAC using a locked desktop, which is what lets
        /// ZalnoNo answer administrator prompts just like any other window. Protection stays on. Returns false if
        /// the person cancelled the Windows prompt.
        /// </summary>
        public static bool ApplyLoweredUac() => RunElevatedPowerShell(
            $"Set-ItemProperty -Path 'HKLM:\\{UacPolicyKey}' -Name ConsentPromptBehaviorAdmin -Value 0; " +
            $"Set-ItemProperty -Path 'HKLM:\\{UacPolicyKey}' -Name PromptOnSecureDesktop -Value 0");

        private void LowerUac()
        {
            // The flag is set only when the elevated script exits with 0, so a cancelled prompt
            // leaves the settings untouched.
            if (!ApplyLoweredUac()) return;
            _settings().UacLoweredByZalnoNo = true;
            _saveSettings();
        }

        /// <summary>Restores Windows' own defaults: ask for consent for programs that aren't part of Windows, on the secure desktop.</summary>
        public static bool RestoreDefaultUac() => RunElevatedPowerShell(
            $"Set-ItemProperty -Path 'HKLM:\\{UacPolicyKey}' -Name ConsentPromptBehaviorAdmin -Value 5; " +
            $"Set-ItemProperty -Path 'HKLM:\\{UacPolicyKey}' -Name PromptOnSecureDesktop -Value 1");

        /// <summary>True when Windows Firewall has an enabled block rule for ZalnoNo itself.</summary>
        private static bool FirewallBlocksZalnoNo()
        {
            // Without the firewall COM class, no block rule can be found, so the item reports
            // Done.
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            if (type == null) return false;
            // Late-bound COM calls. Any failure here throws, and Evaluate turns that into Missing.
            dynamic policy = Activator.CreateInstance(type)!;
            string program = Environment.ProcessPath ?? "";
            // Returns on the first enabled rule with Action 0 whose program path equals this
            // process's path, ignoring case. Disabled rules and other actions are skipped.
            foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules)
                if ((bool)rule.Enabled && (int)rule.Action == 0 && string.Equals((string)rule.ApplicationName, program, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        /// <summary>Remote Desktop with Network Level Authentication, Windows' Remote Desktop firewall group enabled, and the person allowed to connect as themselves.</summary>
        private static SetupStatus RemoteDesktopStatus()
        {
            // Windows Home editions can't host Remote Desktop.
            using (var version = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                if ((version?.GetValue("EditionID") as string ?? "").StartsWith("Core", StringComparison.OrdinalIgnoreCase))
                    return SetupStatus.NotNeeded;

            // Either key may be missing. A null key makes its condition below false.
            using var terminalServer = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server");
            using var rdpTcp = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Terminal Server\WinStations\RDP-Tcp");
            // Remote Desktop counts as enabled only when fDenyTSConnections is stored as an int 0.
            bool enabled = terminalServer?.GetValue("fDenyTSConnections") is int deny && deny == 0;
            bool secure = rdpTcp?.GetValue("UserAuthentication") is int auth && auth == 1;   // Network Level Authentication
            // All four conditions are needed. For example, a computer with Remote Desktop and
            // authentication on whose account is not allowed still reports Missing.
            return enabled && secure && RemoteDesktopFirewallOpen() && AccountMayUseRemoteDesktop()
                ? SetupStatus.Done : SetupStatus.Missing;
        }

        /// <summary>True when an enabled inbound rule of Windows' Remote Desktop firewall group opens port 3389.</summary>
        private static bool RemoteDesktopFirewallOpen()
        {
            var type = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");
            // Here a missing COM class counts as open, the opposite default to
            // FirewallBlocksZalnoNo, so an absent firewall API never keeps this item Missing.
            if (type == null) return true;
            dynamic policy = Activator.CreateInstance(type)!;
            // Matches a rule in that group with Direction 1 that is enabled and whose LocalPorts
            // text contains 3389. Contains is a substring test, so "3389,443" also matches. Null
            // ports read as empty.
            foreach (dynamic rule in (System.Collections.IEnumerable)policy.Rules)
                if ((string)rule.Grouping == "@FirewallAPI.dll,-28752" && (int)rule.Direction == 1 &&
                    (bool)rule.Enabled && ((string)rule.LocalPorts ?? "").Contains("3389"))
                    return true;
            return false;
        }

        /// <summary>True when the signed-in account is an administrator or a member of the Remote Desktop Users group.</summary>
        private static bool AccountMayUseRemoteDesktop()
        {
            // Any administrator account qualifies, elevated or filtered, before the token's group
            // SIDs are checked.
            if (IsAdministratorAccount()) return true;
            using var identity = WindowsIdentity.GetCurrent();
            // Groups come from the current token, so membership added after sign-in is only seen
            // from the next logon.
            return identity.Groups?.Any(group => group.Value == "S-1-5-32-555") == true;   // BUILTIN\Remote Desktop Users
        }

        private static SetupStatus VirtualDisplayStatus()
        {
            // An existing virtual display counts as Done even when a real monitor is attached.
            // Only a headless computer without one is Missing.
            if (MainWindow.VirtualDisplayDevice() != null) return SetupStatus.Done;
            return MainWindow.IsHeadlessDisplay() ? SetupStatus.Missing : SetupStatus.NotNeeded;
        }

        /// <summary>Installs the MIT-licensed Virtual Display Driver, elevated. One UAC prompt, then silence.</summary>
        public static bool InstallVirtualDisplay()
        {
            // The install script must sit in the application's base folder. Without it, the method
            // returns false without showing a prompt.
            string script = Path.Combine(AppContext.BaseDirectory, "vdd-install.ps1");
            if (!File.Exists(script)) return false;
            // The script is invoked with the & operator on a single-quoted path with doubled
            // quotes, so spaces in the folder survive.
            return RunElevatedPowerShell("& '" + script.Replace("'", "''") + "'");
        }

        private static SetupStatus SshStatus()
        {
            using var service = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\sshd");
            // A missing service key means NotNeeded. An installed service is Done only when both
            // conditions below hold.
            if (service == null) return SetupStatus.NotNeeded;   // no SSH server on this computer at all
            // Needs Start stored as 2 and at least one process named sshd. A running server set to
            // start manually, for example, reports Missing.
            bool running = service.GetValue("Start") is int start && start == 2 &&
                           Process.GetProcessesByName("sshd").Length > 0;
            return running ? SetupStatus.Done : SetupStatus.Missing;
        }

        // ------------------------------------------------------------------ fixes

        private static void OpenUri(string uri)
        {
            // Failures to open the URI are swallowed, so the fix then does nothing visible.
            try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); }
            catch { }
        }

        /// <summary>Runs a PowerShell script elevated, after one Windows prompt. False if the prompt was cancelled.</summary>
        public static bool RunElevatedPowerShell(string script)
        {
            try
            {
                // ErrorActionPreference Continue is prepended so a failing cmdlet doesn't stop the
                // rest of the script. The text is encoded as UTF-16LE base64, as -EncodedCommand
                // expects, so the script needs no command-line quoting.
                string encoded = Convert.ToBase64String(
                    System.Text.Encoding.Unicode.GetBytes("$ErrorActionPreference='Continue'; " + script));
                // The runas verb with UseShellExecute is what raises the Windows elevation prompt
                // for this process.
                var psi = new ProcessStartInfo("powershell.exe",
                    "-NoProfile -NonInteractive -WindowStyle Hidden -EncodedCommand " + encoded)
                {
                    UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden,
                };
                using var process = Process.Start(psi);
                // Blocks the caller until the script finishes, with no timeout.
                process?.WaitForExit();
                // Success means exit code 0. A null process from Process.Start gives false.
                return process?.ExitCode == 0;
            }
            catch { return false; }   // cancelled UAC prompt
        }

        /// <summary>Raised before the administrator fix restarts ZalnoNo through its scheduled task.</summary>
        public static event Action? BeforeRestart;

        /// <summary>
        /// Registers a highest-privileges scheduled task for this person at logon (one UAC prompt for the whole
        /// button, which makes sense for something meant to be set once and forgotten), records that ZalnoNo should
        /// start elevated, then restarts ZalnoNo through the task so the rest of the fix materialises immediately.
        /// </summary>
        private void InstallElevatedStartup()
        {
            // Both values are embedded in single-quoted PowerShell strings, hence the doubled
            // quotes.
            string exe = (Environment.ProcessPath ?? "").Replace("'", "''");
            string user = (Environment.UserDomainName + "\\" + Environment.UserName).Replace("'", "''");
            // -Force replaces any task with the same name. If the prompt is cancelled or the
            // script fails, nothing is saved and no restart happens.
            if (!RunElevatedPowerShell(
                    $"$a = New-ScheduledTaskAction -Execute '{exe}'; " +
                    $"$t = New-ScheduledTaskTrigger -AtLogOn -User '{user}'; " +
                    $"$p = New-ScheduledTaskPrincipal -UserId '{user}' -LogonType Interactive -RunLevel Highest; " +
                    $"$s = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit 0; " +
                    $"Register-ScheduledTask -TaskName '{ElevatedTaskName}' -Action $a -Trigger $t -Principal $p -Settings $s -Force | Out-Null")) return;
            // Recorded only after the task has been registered.
            _settings().StartElevatedAtLogin = true;
            _saveSettings();
            // Raised synchronously, so subscribers run on this thread before the delayed start is
            // even scheduled.
            BeforeRestart?.Invoke();
            // The task starts about a second later on a thread-pool continuation, and its result
            // is discarded.
            _ = Task.Delay(1000).ContinueWith(_ => StartElevatedTask());   // let the checklist window close first
        }

        /// <summary>
        /// Used both to register the task and to run it by name. It is quoted in the schtasks
        /// arguments because it contains spaces and parentheses.
        /// </summary>
        public const string ElevatedTaskName = "ZalnoNo (administrator)";

        /// <summary>Starts the administrator task now. No prompt, because the task itself already runs elevated.</summary>
        public static bool StartElevatedTask()
        {
            try
            {
                // Runs without a shell or a window. No prompt appears here because only the task
                // is asked to run.
                var psi = new ProcessStartInfo("schtasks.exe", $"/Run /TN \"{ElevatedTaskName}\"")
                { UseShellExecute = false, CreateNoWindow = true };
                using var process = Process.Start(psi);
                // Waits up to 10 seconds. If schtasks is still running then, reading ExitCode
                // throws, and the catch returns false.
                process?.WaitForExit(10000);
                return process?.ExitCode == 0;
            }
            catch { return false; }
        }
    }
}

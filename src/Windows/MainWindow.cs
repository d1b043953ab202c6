using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.VisualBasic;

namespace ZalnoNo.Windows;

/// <summary>
/// ZalnoNo's own window: a button for each screen, and a status line that says what happened.
/// It holds this computer's Vault, its relay connection and the sessions that run through it.
/// </summary>
public sealed class MainWindow : Window
{
    const int AgentBrowserHotkey = 0x4F4C4201; // OLB\x01
    const int WmHotkey = 0x0312;
    const uint ModAlt = 0x0001, ModControl = 0x0002, ModShift = 0x0004, VkB = 0x42;

    readonly ZalnoNoSettings _settings;
    readonly Mutex? _single;
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    readonly ListBox _deviceList = new() { MinHeight = 60, MaxHeight = 200, Margin = new Thickness(0, 0, 0, 6) };
    readonly NvdaControllerBridge _nvda = new();
    readonly RelayClient _relay;
    readonly SessionHost _host;
    readonly List<BrowserWindow> _agentBrowsers = [];
    List<MachineRecord> _devices = [];
    VaultStore? _vault;
    bool _restarting;
    string _vaultStatus = "not set up on this computer";

    static string VaultDirectory => Path.Combine(ZalnoNoSettingsStore.SettingsDirectory, "vault");

    [DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);

    internal MainWindow(ZalnoNoSettings settings, Mutex? single)
    {
        _settings = settings;
        _single = single;
        Title = "ZalnoNo";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        AutomationProperties.SetName(_status, "ZalnoNo status");

        var panel = new StackPanel { Margin = new Thickness(16) };
        void Add(string text, Action action)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(8, 4, 8, 4), HorizontalContentAlignment = HorizontalAlignment.Left };
            button.Click += (_, _) => action();
            panel.Children.Add(button);
        }
        Add("Open the _browser", () => { _ = RefreshDevicesAsync(); new BrowserWindow(this) { Owner = this }.Show(); });
        Add("_Share this computer", () => new ShareThisComputerWindow(new RelayShareLinkService(_relay, Environment.MachineName, Announce, _host)) { Owner = this }.Show());
        Add("Setup _checklist", () => new SetupChecklistWindow(new SetupChecklist(() => _settings, () => ZalnoNoSettingsStore.Save(_settings)), Announce) { Owner = this }.ShowDialog());
        panel.Children.Add(AccessibleWindowParts.Label("Your devices", _deviceList));
        _deviceList.MouseDoubleClick += (_, _) => ConnectToSelectedDevice();
        _deviceList.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ConnectToSelectedDevice(); e.Handled = true; } };
        panel.Children.Add(_deviceList);
        Add("C_onnect to the selected device", ConnectToSelectedDevice);
        Add("_Vault", ShowVault);
        Add("Make this computer _mine", ShowOwnerKey);
        var launch = new CheckBox { Content = "_Launch ZalnoNo when I sign in", IsChecked = _settings.LaunchAtLogin, Margin = new Thickness(0, 6, 0, 6) };
        launch.Click += (_, _) =>
        {
            _settings.LaunchAtLogin = launch.IsChecked == true;
            ZalnoNoSettingsStore.Save(_settings);
            if (_settings.LaunchAtLogin) ZalnoNoWatcher.Install(); else ZalnoNoWatcher.Remove();
            Announce(_settings.LaunchAtLogin ? "ZalnoNo starts when you sign in." : "ZalnoNo no longer starts when you sign in.");
        };
        panel.Children.Add(launch);
        Add("_Quit", Close);
        panel.Children.Add(_status);
        Content = panel;

        OpenVault();
        _relay = new RelayClient(RelayClient.DefaultServer, settings.MachineId, Environment.MachineName);
        _relay.Pushed += message => Dispatcher.BeginInvoke(() => OnPushed(message));
        _relay.Connected += () => _ = RefreshDevicesAsync();
        _host = new SessionHost(_relay, ScreenShare.CaptureJpeg, ScreenShare.Click, Announce);
        _relay.Start();

        // The administrator fix restarts ZalnoNo through its task: this copy gets out of the way first.
        SetupChecklist.BeforeRestart += () => Dispatcher.BeginInvoke(() =>
        {
            _restarting = true;
            _single?.ReleaseMutex();
            _single?.Dispose();
            Hide();
            _ = Task.Delay(TimeSpan.FromSeconds(5)).ContinueWith(_ => Dispatcher.BeginInvoke(() => Application.Current.Shutdown()));
        });
        SourceInitialized += (_, _) =>
        {
            var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            source.AddHook(WndProc);
            RegisterHotKey(source.Handle, AgentBrowserHotkey, ModControl | ModAlt | ModShift, VkB);
        };
        Closed += async (_, _) =>
        {
            if (!_restarting) ZalnoNoWatcher.MarkUserQuit();
            _host.Dispose();
            await _relay.DisposeAsync();
        };
    }

    // ------------------------------------------------------------------ what the browser and checklist call

    public string VaultStatus => _vault != null ? "ready" : _vaultStatus;

    public IEnumerable<(string Id, JsonObject Item)> VaultItems() =>
        _vault?.Items() ?? new List<(string id, JsonObject item)>();

    /// <summary>Puts an entry in this computer's Vault; a null id makes a new one.</summary>
    public void SaveVaultItem(JsonObject item, string? id)
    {
        if (_vault == null)
        {
            Announce("Set up the ZalnoNo Vault first. Nothing was saved.");
            return;
        }
        _vault.Put(item, id);
    }

    /// <summary>Windows Hello where it is available; elsewhere the open Vault is the gate.</summary>
    public async Task<bool> PassVaultGateAsync(string what)
    {
        if (await VaultHello.IsAvailableAsync())
            return await VaultHello.VerifyAsync("ZalnoNo needs to check it's you to " + what + ".");
        return VaultStatus == "ready";
    }

    internal List<MachineRecord> BrowserHomepageDevices() => _devices;

    internal async Task<BrowserHomepageConnectResult> ConnectFromBrowserHomepageAsync(MachineRecord device)
    {
        var result = await RemoteConnect.ConnectAsync(_relay, device);
        if (result.Started) StartControlling(device.MachineId, device.DisplayName);
        return result;
    }

    public void ShowBrowserWhatsNew()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "whats-new.txt");
        var text = File.Exists(path) ? File.ReadAllText(path) : "The release notes aren't installed with this copy of ZalnoNo.";
        MessageBox.Show(this, text, "What's new in ZalnoNo");
    }

    // ------------------------------------------------------------------ displays, for the virtual monitor row

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct DisplayDevice
    {
        public int Size;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    const int AttachedToDesktop = 0x1, MirroringDriver = 0x8;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool EnumDisplayDevices(string? device, uint index, ref DisplayDevice info, uint flags);

    static IEnumerable<DisplayDevice> DisplayDevices(string? parent)
    {
        for (uint index = 0; ; index++)
        {
            var info = new DisplayDevice { Size = Marshal.SizeOf<DisplayDevice>() };
            if (!EnumDisplayDevices(parent, index, ref info, 0)) yield break;
            yield return info;
        }
    }

    static bool IsVirtualAdapter(DisplayDevice adapter) =>
        adapter.DeviceString.Contains("Virtual Display", StringComparison.OrdinalIgnoreCase) ||
        adapter.DeviceString.Contains("IddSampleDriver", StringComparison.OrdinalIgnoreCase);

    /// <summary>The virtual display adapter's device name, null when there is none.</summary>
    public static string? VirtualDisplayDevice() =>
        DisplayDevices(null).Where(IsVirtualAdapter).Select(adapter => adapter.DeviceString).FirstOrDefault();

    /// <summary>True when no physical monitor is attached.</summary>
    public static bool IsHeadlessDisplay() =>
        !DisplayDevices(null).Any(adapter =>
            (adapter.StateFlags & AttachedToDesktop) != 0 && (adapter.StateFlags & MirroringDriver) == 0 &&
            !IsVirtualAdapter(adapter) && DisplayDevices(adapter.DeviceName).Any());

    // ------------------------------------------------------------------ announcing

    /// <summary>Said through NVDA when it runs, and shown in the status line.</summary>
    void Announce(string message)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => Announce(message));
            return;
        }
        if (_nvda.Speak(message)) _status.Text = message;
        else AccessibleWindowParts.Announce(_status, message);
    }

    // ------------------------------------------------------------------ the relay

    async Task RefreshDevicesAsync()
    {
        var answer = await _relay.RequestAsync("machines");
        var devices = RelayDevices.From(answer, _relay.MachineId);
        await Dispatcher.BeginInvoke(() =>
        {
            _devices = devices;
            _deviceList.Items.Clear();
            foreach (var device in devices)
                _deviceList.Items.Add(new ListBoxItem { Content = $"{device.DisplayNameForList}, {device.Platform}, {(device.IsOnline ? "online" : "offline")}.", Tag = device });
        });
    }

    /// <summary>Connects to the device chosen in the list, as the browser homepage does; this computer isn't offered.</summary>
    async void ConnectToSelectedDevice()
    {
        if ((_deviceList.SelectedItem as ListBoxItem)?.Tag is MachineRecord { IsThisDevice: false } device)
            Announce((await ConnectFromBrowserHomepageAsync(device)).Message);
    }

    void OnPushed(JsonElement message)
    {
        if (message.TryGetProperty("type", out var type) && type.GetString() == "agent-browser")
            _ = AskAgentBrowserAsync(message);
    }

    /// <summary>An agent asks for the browser: the person decides, and an allowed agent gets a private window of its own.</summary>
    async Task AskAgentBrowserAsync(JsonElement message)
    {
        static string Text(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
        var agent = Text(message, "agent") is { Length: > 0 } name ? name : "An agent";
        var dialog = new AgentBrowserConsentDialog(agent, Text(message, "reason"));
        dialog.Show();
        var allowed = await dialog.Answer;
        await _relay.SendAsync(Text(message, "from"), new JsonObject
        {
            ["type"] = "agent-browser-answer",
            ["requestId"] = Text(message, "requestId"),
            ["allowed"] = allowed,
        });
        if (!allowed) return;
        var browser = new BrowserWindow(this, isPrivate: true) { Title = "ZalnoNo Browser — used by " + agent };
        _agentBrowsers.Add(browser);
        browser.Closed += (_, _) => _agentBrowsers.Remove(browser);
        browser.Show();
        Announce(agent + " is using a separate browser window. Control Alt Shift B closes it.");
    }

    IntPtr WndProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message == WmHotkey && wParam.ToInt32() == AgentBrowserHotkey)
        {
            foreach (var browser in _agentBrowsers.ToList()) browser.Close();
            handled = true;
        }
        return IntPtr.Zero;
    }

    /// <summary>Opens a share link: what it allows, a code when one is needed, then the session.</summary>
    internal async void OpenLink(string url)
    {
        if (!ProtocolHandler.TryParseLink(url, out var id, out var code))
        {
            Announce("That isn't a ZalnoNo share link.");
            return;
        }
        var joiner = new ShareLinkJoiner(_relay, id);
        var (machineName, question, error) = await joiner.InfoAsync();
        if (error != null)
        {
            Announce(error);
            return;
        }
        ShareLinkJoinOutcome? startWith = null;
        if (code != null)
        {
            var first = await joiner.JoinAsync(code, null);
            if (first.Ok)
            {
                StartControlling(first.MachineId ?? "", first.MachineName is { Length: > 0 } name ? name : machineName);
                return;
            }
            if (first.Reason == "wrong_code") code = null;
            else if (first.Reason is "code_required" or "device_code_required") startWith = first;
            Announce(first.Message);
        }
        var window = new ShareLinkJoinWindow(machineName, question,
            (linkCode, deviceCode) => joiner.JoinAsync(linkCode ?? code, deviceCode), Announce, startWith) { Owner = this };
        if (window.ShowDialog() == true && window.Outcome.Ok)
            StartControlling(window.Outcome.MachineId ?? "", window.Outcome.MachineName is { Length: > 0 } name ? name : machineName);
    }

    /// <summary>Shows another computer's screen, sends its clicks, and ends the session when the window closes.</summary>
    void StartControlling(string machineId, string machineName)
    {
        var session = new ControllingSession(_relay, machineId);
        var window = new RemoteScreenWindow(machineName);
        var ended = false;
        session.FrameReceived += jpeg => Dispatcher.BeginInvoke(() => window.ShowFrame(jpeg));
        session.Ended += () => Dispatcher.BeginInvoke(() => { ended = true; window.Close(); Announce("The session with " + machineName + " ended."); });
        window.PointerRequested += (x, y, button) => _ = session.PointerAsync(x, y, button);
        window.Closed += (_, _) =>
        {
            if (!ended) _ = session.EndAsync();
            session.Dispose();
        };
        window.Show();
        Announce("Connected to " + machineName + ".");
    }

    // ------------------------------------------------------------------ the Vault

    void OpenVault()
    {
        if (!VaultStore.Exists(VaultDirectory)) return;
        try
        {
            _vault = VaultStore.Open(VaultDirectory, new VaultDpapi());
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException or JsonException or UnauthorizedAccessException)
        {
            _vaultStatus = "locked: it couldn't be opened on this computer";
            App.Log("Vault: " + ex.Message);
        }
    }

    /// <summary>The Vault's entries, with Add and Edit. Sets one up when there is none.</summary>
    void ShowVault()
    {
        if (_vault == null)
        {
            if (VaultStore.Exists(VaultDirectory))
            {
                Announce("Your Vault is " + _vaultStatus + ".");
                return;
            }
            if (MessageBox.Show(this, "There's no Vault on this computer yet. Set one up now?", "ZalnoNo Vault", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            _vault = VaultStore.Create(VaultDirectory, Guid.NewGuid().ToString("N"), _settings.MachineId, new VaultDpapi());
            Announce("Your Vault is set up on this computer.");
        }

        var dialog = new Window { Title = "ZalnoNo Vault", Width = 560, Height = 420, Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var list = new ListBox { Margin = new Thickness(0, 0, 0, 8) };
        AutomationProperties.SetName(list, "Vault entries");
        void Fill()
        {
            list.Items.Clear();
            foreach (var (id, item) in VaultItems().Where(entry => (string?)entry.Item["type"] != BrowserVaultDocument.VaultItemType).OrderBy(entry => (string?)entry.Item["title"], StringComparer.CurrentCultureIgnoreCase))
                list.Items.Add(new ListBoxItem { Content = $"{(string?)item["title"]}, {(string?)item["type"]}", Tag = id });
            if (list.Items.Count > 0) list.SelectedIndex = 0;
        }
        void Edit(string? id)
        {
            var item = id == null ? null : VaultItems().First(entry => entry.Id == id).Item;
            var editor = new VaultItemDialog(item) { Owner = dialog };
            if (editor.ShowDialog() != true) return;
            SaveVaultItem(editor.Result, id);
            Fill();
            Announce("Saved " + (string?)editor.Result["title"] + " in your Vault.");
        }
        string? Selected() => (list.SelectedItem as ListBoxItem)?.Tag as string;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var (text, action) in new (string, Action)[]
        {
            ("_Add", () => Edit(null)),
            ("_Edit", () => { if (Selected() is { } id) Edit(id); }),
            ("_Close", dialog.Close),
        })
        {
            var button = new Button { Content = text, MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
            button.Click += (_, _) => action();
            buttons.Children.Add(button);
        }
        list.MouseDoubleClick += (_, _) => { if (Selected() is { } id) Edit(id); };
        list.KeyDown += (_, e) => { if (e.Key == Key.Enter && Selected() is { } id) { Edit(id); e.Handled = true; } };
        var root = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(list);
        dialog.Content = root;
        dialog.Loaded += (_, _) => { Fill(); list.Focus(); };
        dialog.ShowDialog();
    }

    // ------------------------------------------------------------------ owner

    /// <summary>Makes this computer the owner's: a new key on the first one, the key from another pasted in on the next.</summary>
    void ShowOwnerKey()
    {
        if (!OwnerTrust.IsEnrolled)
        {
            var choice = MessageBox.Show(this,
                "Is this your first ZalnoNo computer? Choose Yes to make a new owner key here, or No to paste the key from your other computer.",
                "Make this computer mine", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (choice == MessageBoxResult.Cancel) return;
            byte[] key;
            if (choice == MessageBoxResult.Yes) key = OwnerTrust.CreateKey();
            else
            {
                var pasted = Interaction.InputBox("Paste the owner key shown on your other ZalnoNo computer.", "Make this computer mine", "");
                if (string.IsNullOrWhiteSpace(pasted)) return;
                try { key = Convert.FromBase64String(pasted.Trim()); }
                catch (FormatException)
                {
                    Announce("That isn't an owner key. Copy it again from your other computer.");
                    return;
                }
            }
            OwnerTrust.Enrol(key);
            Announce("This computer is yours now. Your other computers can connect to it.");
        }
        Interaction.InputBox("This computer is yours. To make another computer yours too, copy this key and paste it there, in Make this computer mine.",
            "Your owner key", OwnerTrust.ExportForEnrolment() ?? "");
    }
}

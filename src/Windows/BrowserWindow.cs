/*
 * Builds a WPF browser window that hosts tabs in a TabControl beneath a command toolbar and an
 * address box, with a status line that screen readers announce politely. The constructor sets up
 * layout, keyboard handling and lifecycle events. On load, the window reads the browser document
 * from the Vault, opens the homepage and, outside private mode, restores the saved session. On
 * closing, a normal window saves its session; on close, a private window disposes its web views
 * and deletes its profile folder. Browser data sits in one Vault item per profile:
 * LoadVaultDocument reads it and SaveDocument writes it back.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZalnoNo.Windows;

public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// Virtual-key codes for Shift, Ctrl and Alt, in the form GetKeyState takes.
    /// </summary>
    const int VkShift = 0x10, VkControl = 0x11, VkMenu = 0x12;
    const int ReaderModeHotkey = 0x4F4C5201; // OLR\x01
    const int PasswordsHotkey = 0x4F4C4B01; // OLK\x01
    /// <summary>
    /// Win32 WM_HOTKEY: the message a window receives when one of its hotkeys registered with
    /// RegisterHotKey is pressed.
    /// </summary>
    const int WmHotkey = 0x0312;
    /// <summary>
    /// RegisterHotKey modifier flags; OR them together for a Ctrl+Shift combination.
    /// </summary>
    const uint ModControl = 0x0002, ModShift = 0x0004;

    readonly MainWindow _main;
    readonly TabControl _tabs = new();
    readonly TextBox _address = new() { MinWidth = 360 };
    readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    readonly List<BrowserDownload> _downloads = [];
    readonly List<Button> _homepageConnectButtons = [];
    ScrollViewer _homepageMain;
    bool _homepageDeviceConnectInProgress;
    readonly bool _isPrivate;
    readonly string _privateUserDataDirectory;
    /// <summary>
    /// Starts as a fresh default document, so the window works before or without a Vault.
    /// LoadVaultDocument replaces it when a matching Vault item exists.
    /// </summary>
    BrowserVaultDocument _document = BrowserVaultDocument.NewDefault("default", "Personal");
    /// <summary>
    /// Null until the document is found in the Vault or first saved there. SaveDocument passes it
    /// so later saves go to the same item.
    /// </summary>
    string _documentId;
    bool _loadingAddress;
    BrowserFocusArea? _f6FocusArea;
    /// <summary>
    /// Static, so one value is held per process and every BrowserWindow sees it.
    /// </summary>
    static Task<CoreWebView2Environment> _normalProfileEnvironment;
    System.Windows.Interop.HwndSource _hotkeySource;
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern short GetKeyState(int virtualKey);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint virtualKey);
    [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true)] static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    public BrowserWindow(MainWindow main, bool isPrivate = false)
    {
        _main = main;
        _isPrivate = isPrivate;
        // Each private window gets its own folder named by a new GUID in "N" form, 32 hex digits
        // without hyphens, so two private windows do not share browsing data. Normal windows leave
        // this null.
        _privateUserDataDirectory = isPrivate ? Path.Combine(BrowserDataRoot, "Private", Guid.NewGuid().ToString("N")) : null;
        Title = isPrivate ? "ZalnoNo Browser — Private" : "ZalnoNo Browser";
        Width = 1120; Height = 760; MinWidth = 760; MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        AutomationProperties.SetName(this, isPrivate ? "ZalnoNo Browser private window" : "ZalnoNo Browser");
        AutomationProperties.SetLiveSetting(_status, AutomationLiveSetting.Polite);
        AutomationProperties.SetName(_status, "Browser status");
        AutomationProperties.SetName(_tabs, "Browser tabs");
        // Switching tabs refreshes the toolbar and address state, then announces the new tab's
        // header.
        _tabs.SelectionChanged += (_, _) =>
        {
            UpdateChromeFromSelection();
            if (_tabs.SelectedItem is TabItem tab) SetStatus($"Selected tab: {tab.Header}.");
        };
        _address.KeyDown += Address_KeyDown;
        AutomationProperties.SetName(_address, "Address or search");
        AutomationProperties.SetHelpText(_address, "Type a web address or search terms, then press Enter.");
        DockPanel root = new() { Margin = new Thickness(12) };
        // DockPanel gives all leftover space to its last child, so _tabs must be added after the
        // docked toolbar and status line to fill the middle.
        UIElement controls = BuildControls(); DockPanel.SetDock(controls, Dock.Top); DockPanel.SetDock(_status, Dock.Bottom);
        root.Children.Add(controls); root.Children.Add(_status); root.Children.Add(_tabs);
        Content = root;
        PreviewKeyDown += Window_KeyDown;
        // InputManager.Current is process-wide, so this handler is removed in Closed; otherwise it
        // would keep running and keep the closed window referenced.
        InputManager.Current.PreProcessInput += BrowserPreProcessInput;
        // The hotkeys are system-wide, so they are held only while this window is active.
        Activated += (_, _) => InstallWebViewHotkeys();
        Deactivated += (_, _) => RemoveWebViewHotkeys();
        // The saved session is not restored in private windows, and keyboard focus ends in the
        // address box once the window is ready.
        Loaded += (_, _) => { LoadVaultDocument(); AddHomepage(); if (!_isPrivate) RestoreSession(); SetStatus(_isPrivate ? "Private window ready. Browsing data in this window is erased when it closes." : "Browser ready. Type an address or search, or use the homepage."); _address.Focus(); };
        // Saving happens on Closing, while the tabs still exist; by Closed the window is already
        // gone.
        Closing += (_, _) => { if (!_isPrivate) SaveSession(); };
        Closed += (_, _) =>
        {
            InputManager.Current.PreProcessInput -= BrowserPreProcessInput;
            // Removed again here so no hotkey stays registered after close, whichever activation
            // event came last.
            RemoveWebViewHotkeys();
            if (!_isPrivate) return;
            // Web views are disposed before the folder is deleted, because WebView2 holds files in
            // its user data folder while it runs.
            foreach (WebView2 web in _tabs.Items.OfType<TabItem>().Select(tab => tab.Tag).OfType<WebView2>()) DisposeBrowser(web);
            DeletePrivateProfile();
        };
    }

    UIElement BuildControls()
    {
        DockPanel bar = new() { Margin = new Thickness(0, 0, 0, 8) };
        ToolBar buttons = new() { Margin = new Thickness(0, 0, 8, 0) }; AutomationProperties.SetName(buttons, "Browser commands");
        buttons.Items.Add(Button("Back", "Go back (Alt+Left)", (_, _) => GoBack()));
        buttons.Items.Add(Button("Forward", "Go forward (Alt+Right)", (_, _) => GoForward()));
        buttons.Items.Add(Button("Reload", "Reload this page (Ctrl+R)", (_, _) => Reload()));
        buttons.Items.Add(Button("Home", "Open the personal homepage (Alt+Home)", (_, _) => AddHomepage()));
        buttons.Items.Add(Button("New tab", "Open a new browser tab (Ctrl+T)", (_, _) => AddWebTab(null, focusContent: true)));
        buttons.Items.Add(Button("New private window", "Open a private browser window (Ctrl+Shift+N)", (_, _) => OpenPrivateWindow()));
        buttons.Items.Add(Button("Find", "Find text on this page (Ctrl+F)", (_, _) => ShowFindInPage()));
        buttons.Items.Add(Button("Reader mode", "Read the main article without page clutter (Ctrl+Shift+R)", async (_, _) => await ShowReaderModeAsync()));
        buttons.Items.Add(Button("Reopen closed tab", "Reopen the most recently closed tab (Ctrl+Shift+T)", (_, _) => ReopenClosedTab()));
        buttons.Items.Add(Button("Add bookmark", "Save this page to the ZalnoNo Vault (Ctrl+D)", (_, _) => AddBookmark()));
        buttons.Items.Add(Button("Bookmarks", "Open saved sites from the ZalnoNo Vault", (_, _) => ShowBookmarks()));
        buttons.Items.Add(Button("Import browser data", "Import bookmarks and other non-password browser data from an export you choose", (_, _) => ImportBrowserData()));
        buttons.Items.Add(Button("Favourites", "Open favourite sites from the ZalnoNo Vault", (_, _) => ShowFavorites()));
        buttons.Items.Add(Button("Reading list", "Open the reading list from the ZalnoNo Vault", (_, _) => ShowReadingList()));
        buttons.Items.Add(Button("History", "Open browser history from the ZalnoNo Vault (Ctrl+H)", (_, _) => ShowHistory()));
        buttons.Items.Add(Button("Downloads", "Show browser downloads (Ctrl+J)", (_, _) => ShowDownloads()));
        buttons.Items.Add(Button("Tab groups", "Save or reopen a group of browser tabs", (_, _) => ShowTabGroups()));
        buttons.Items.Add(Button("Profiles", "Switch or create a Vault-synced browser profile (Ctrl+Shift+P)", (_, _) => ShowProfiles()));
        buttons.Items.Add(Button("Passwords", "Choose a saved Vault login to fill or save for this site (Ctrl+Shift+K)", (_, _) => ShowPasswords()));
        buttons.Items.Add(Button("Make default browser", "Open Windows Default apps so you can choose ZalnoNo Browser as your default browser", (_, _) => OpenDefaultBrowserSettings()));
        buttons.Items.Add(Button("Site permissions", "Review permissions for this web site", (_, _) => ShowSitePermissions()));
        buttons.Items.Add(Button("Privacy", "Review tracker and pop-up blocking settings", (_, _) => ShowPrivacySettings()));
        buttons.Items.Add(Button("Zoom out", "Zoom out (Ctrl+Minus)", (_, _) => ChangeZoom(-0.1)));
        buttons.Items.Add(Button("Reset zoom", "Reset zoom (Ctrl+0)", (_, _) => ResetZoom()));
        buttons.Items.Add(Button("Zoom in", "Zoom in (Ctrl+Plus)", (_, _) => ChangeZoom(0.1)));
        buttons.Items.Add(Button("Print", "Print this page (Ctrl+P)", (_, _) => Print()));
        // Docking the toolbar left lets the address box, added last, stretch across the rest of
        // the bar.
        DockPanel.SetDock(buttons, Dock.Left); bar.Children.Add(buttons); bar.Children.Add(_address);
        return bar;
    }

    /// <summary>
    /// Uses the label as its own help text when no longer description is given.
    /// </summary>
    static Button Button(string text, RoutedEventHandler action) => Button(text, text, action);

    static Button Button(string text, string help, RoutedEventHandler action)
    {
        Button button = new() { Content = text, Margin = new Thickness(0, 0, 6, 0), Padding = new Thickness(8, 4, 8, 4) };
        // The accessible name is the help text, not the short label, so screen readers announce
        // the action and its shortcut.
        AutomationProperties.SetName(button, help);
        AutomationProperties.SetHelpText(button, help);
        button.Click += action;
        return button;
    }

    void LoadVaultDocument()
    {
        // The first Vault item that parses as a browser document for profile "default" wins, and
        // any later ones are ignored. If none is found, the default document stays and _documentId
        // stays null.
        foreach ((string id, JsonObject item) in _main.VaultItems())
        {
            if (!BrowserVaultDocument.TryRead(item, out BrowserVaultDocument document) || document.ProfileId != "default") continue;
            _document = document; _documentId = id; return;
        }
        SetStatus("Browser ready. Set up the ZalnoNo Vault to sync bookmarks, settings and browser data.");
    }

    /// <summary>
    /// Returns true only after the Vault write succeeds. On false, changes remain in _document for
    /// this window only.
    /// </summary>
    bool SaveDocument()
    {
        if (_isPrivate) { SetStatus("This is a private window. Its browser data will be erased when the window closes."); return false; }
        // The Vault must report exactly "ready"; any other status skips the save.
        if (_main.VaultStatus != "ready")
        {
            SetStatus("Browser changes are kept for this window. Set up and unlock the ZalnoNo Vault before they can sync.");
            return false;
        }
        try
        {
            _main.SaveVaultItem(_document.ToVaultItem(), _documentId);
            // After the first save of a new item, its id is found by scanning for an item with the
            // same profile id. Later saves then update that item instead of adding another. If
            // several match, the first is taken.
            if (_documentId == null)
                foreach ((string id, JsonObject item) in _main.VaultItems())
                    if (BrowserVaultDocument.TryRead(item, out BrowserVaultDocument candidate) && candidate.ProfileId == _document.ProfileId) { _documentId = id; break; }
            return true;
        }
        catch (Exception error) { SetStatus("Browser changes are kept for this window but could not be saved to the Vault: " + error.Message); return false; }
    }

    /// <summary>
    /// The home tab is identified by its Tag "home". An existing one is selected instead of opening
    /// a second.
    /// </summary>
    void AddHomepage()
    {
        foreach (TabItem tab in _tabs.Items.OfType<TabItem>())
            if (Equals(tab.Tag, "home")) { _tabs.SelectedItem = tab; return; }
        TabItem home = new() { Header = "Home", Tag = "home", Content = BuildHomepage() };
        AutomationProperties.SetName(home, "Home tab");
        // Inserted at index 0, so Home is always the leftmost tab, even when other tabs already
        // exist.
        _tabs.Items.Insert(0, home);
        _tabs.SelectedItem = home;
    }
}

/*
 * Builds the browser window's homepage and manages its web tabs, each hosted in a WebView2
 * control. The homepage is rebuilt from the saved section order, skipping hidden sections, and
 * records its device connect buttons so that only one connection attempt runs at a time. AddWebTab
 * adds and selects a tab at once, then wires page events and navigates only after
 * InitialiseWebViewAsync has started the engine. A private window uses its own data directory,
 * while normal windows share one cached environment. Typed text passes through NormaliseAddress.
 * Closed web tabs go into a capped list that reopening takes from the end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ZalnoNo.Windows;

public sealed partial class BrowserWindow : Window
{
    /// <summary>
    /// One shortcut summary is shared by the homepage help section and the help dialog, so both
    /// always show the same text.
    /// </summary>
    private const string BrowserShortcuts = "Shortcuts: F6 cycles browser controls, tabs, and page content; Ctrl+Alt+M skips to homepage content; Ctrl+L address; Ctrl+T new tab; Ctrl+W close tab; Ctrl+Shift+T reopen closed tab; Ctrl+F find; Ctrl+Shift+R reader mode; Ctrl+D bookmark; Ctrl+Shift+L reading list; Ctrl+H history; Ctrl+J downloads; Ctrl+P print; Ctrl+Plus, Ctrl+Minus, and Ctrl+0 zoom; Ctrl+Shift+N private window; Ctrl+Shift+P profiles; Ctrl+Shift+K passwords; Ctrl+R reload; Alt+Left back; Alt+Right forward; Alt+Home home.";

    /// <summary>
    /// Section identifiers are matched case-sensitively. BuildHomepage indexes this map directly
    /// for every identifier it has a builder for, so each builder key needs an entry here or
    /// building throws.
    /// </summary>
    private static readonly Dictionary<string, string> HomepageSectionLabels = new(StringComparer.Ordinal)
    {
        ["getting-started"] = "Getting started",
        ["devices"] = "Your devices",
        ["services"] = "Your services",
        ["privacy"] = "Privacy and connections",
        ["browse"] = "Browse and search",
        ["saved-sites"] = "Your saved sites",
        ["help"] = "Help and updates"
    };

    /// <summary>
    /// Each call creates fresh controls, so the caller must place the returned element itself.
    /// RefreshHomepage does this for every home tab.
    /// </summary>
    private UIElement BuildHomepage()
    {
        // Buttons from an earlier build are dropped, so ConnectFromHomepageAsync disables and
        // re-enables only the buttons on the current page.
        _homepageConnectButtons.Clear();
        var page = new StackPanel { Margin = new Thickness(16) };
        AddHeading(page, "ZalnoNo Browser", 26, "ZalnoNo Browser", AutomationHeadingLevel.Level1);
        AddText(page, _isPrivate ? "This is a private window. Its browsing data is erased when the window closes." : "Your browser data syncs through your ZalnoNo Vault. Normal web browsing is on by default.");

        // Each builder fills the body of one section. An identifier in the saved order with no
        // builder here is skipped without error.
        var actions = new Dictionary<string, Action<StackPanel>>(StringComparer.Ordinal)
        {
            ["getting-started"] = section =>
            {
                AddText(section, $"Vault status: {_main.VaultStatus}. Browser permissions on this device remain separate from agent permissions.");
                AddText(section, _main.VaultStatus == "ready" ? "Your signed-in Vault is ready to sync browser data." : "Sign in to and unlock your ZalnoNo Vault to sync browser data, passwords, sessions and browser permissions.");
                section.Children.Add(Button("Open ZalnoNo _controls", "Open the ZalnoNo window for Vault and device controls", (_, _) =>
                {
                    // The browser window closes before the main window is activated, so the main
                    // window ends up in front.
                    Close();
                    _main.Activate();
                }));
            },
            ["devices"] = section =>
            {
                var devices = _main.BrowserHomepageDevices();
                if (devices.Count == 0)
                {
                    AddText(section, "No ZalnoNo devices are available yet. Open the device list to add or link a device.");
                }
                else
                {
                    // At most eight device rows are built. For example, with 11 devices, eight
                    // rows appear and the note on the following lines reads "Showing 8 of 11
                    // devices".
                    foreach (var device in devices.Take(8))
                    {
                        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
                        var state = device.IsOnline ? "online" : "offline";
                        AddText(row, $"{device.DisplayNameForList}, {device.Platform}, {state}.");
                        // The current machine gets a row but no connect button.
                        if (!device.IsThisDevice)
                        {
                            var target = device;
                            // Every connect button is recorded so that one attempt can disable
                            // them all until it finishes.
                            var connect = Button($"_Connect to {target.DisplayName}", $"Connect to {target.DisplayName}, {state}", async (_, _) => await ConnectFromHomepageAsync(target));
                            _homepageConnectButtons.Add(connect);
                            row.Children.Add(connect);
                        }
                        section.Children.Add(row);
                    }
                    if (devices.Count > 8) AddText(section, $"Showing 8 of {devices.Count} devices. Open the device list for the rest.");
                }
                AddText(section, "Mount this drive is unavailable until Phase 4, when both devices and the owner-approved folder policy allow it.");
                section.Children.Add(Button("Open ZalnoNo _devices", "Open the full ZalnoNo device list", (_, _) => { Close(); _main.Activate(); }));
            },
            ["services"] = section =>
            {
                var services = new WrapPanel();
                services.Children.Add(Button("_Thrive", "Open Thrive", (_, _) => AddWebTab("https://community.example")));
                services.Children.Add(Button("_VoiceLink", "Open VoiceLink", (_, _) => AddWebTab("https://voicechat.example")));
                services.Children.Add(Button("_Indiginous", "Open Indiginous", (_, _) => AddWebTab("https://media.example")));
                services.Children.Add(Button("ZalnoNo _control panel", "Open ZalnoNo control panel", (_, _) => AddWebTab("https://panel.vendor.example")));
                services.Children.Add(Button("Client _portal", "Open the client portal", (_, _) => AddWebTab("https://portal.vendor.example")));
                services.Children.Add(Button("_Support", "Open ZalnoNo support", (_, _) => AddWebTab("https://vendor.example")));
                section.Children.Add(services);
            },
            ["privacy"] = section =>
            {
                AddText(section, $"Tracker blocking: {(_document.Privacy.BlockTrackers ? "on" : "off")}. Pop-up blocking: {(_document.Privacy.BlockPopups ? "on" : "off")}. Tor: unavailable until Phase 2. Wallet: unavailable until Phase 3. Remote-drive mounts: unavailable until Phase 4.");
                section.Children.Add(Button("Privacy _settings", "Open browser privacy settings", (_, _) => ShowPrivacySettings()));
            },
            ["browse"] = section =>
            {
                var search = new TextBox { MinWidth = 340 };
                AutomationProperties.SetName(search, "Search the web");
                AutomationProperties.SetHelpText(search, "Enter search terms and press Enter.");
                // Enter always searches, even for text that looks like an address, because it goes
                // through SearchUrl rather than NormaliseAddress. Marking the key handled stops it
                // from reaching other handlers.
                search.KeyDown += (_, e) => { if (e.Key == Key.Enter) { AddWebTab(SearchUrl(search.Text)); e.Handled = true; } };
                section.Children.Add(search);
            },
            ["saved-sites"] = section =>
            {
                section.Children.Add(Button("Show saved _sites", "Show bookmarks saved in the ZalnoNo Vault", (_, _) => ShowBookmarks()));
                section.Children.Add(Button("Show _favourites", "Show favourite sites saved in the ZalnoNo Vault", (_, _) => ShowFavorites()));
                section.Children.Add(Button("Show _reading list", "Show the reading list saved in the ZalnoNo Vault", (_, _) => ShowReadingList()));
                section.Children.Add(Button("Show browser _history", "Show recent sites from the ZalnoNo Vault", (_, _) => ShowHistory()));
                AddText(section, $"Pinned sites: {_document.PinnedSites.Count}. Favourites: {_document.Bookmarks.Count(bookmark => bookmark.IsFavorite)}. Reading list: {_document.ReadingList.Count}. Recent sites: {_document.History.Count}.");
            },
            ["help"] = section =>
            {
                AddText(section, BrowserShortcuts);
                section.Children.Add(Button("_Customize homepage", "Show, hide, and reorder homepage sections", (_, _) => ShowHomepageSections()));
                section.Children.Add(Button("Browser _Help", "Read ZalnoNo Browser help and shortcuts", (_, _) => ShowBrowserHelp()));
                section.Children.Add(Button("_What's New", "Read the latest ZalnoNo release notes", (_, _) => _main.ShowBrowserWhatsNew()));
                section.Children.Add(Button("_Support", "Open ZalnoNo support", (_, _) => AddWebTab("https://vendor.example")));
            }
        };
        var labels = HomepageSectionLabels;
        // Sections appear in the saved order, and a hidden identifier is skipped with the same
        // case-sensitive comparison the label map uses.
        foreach (var identifier in _document.Homepage.OrderedSections)
        {
            if (_document.Homepage.HiddenSections.Contains(identifier, StringComparer.Ordinal)) continue;
            if (actions.TryGetValue(identifier, out var build)) AddHomepageSection(page, labels[identifier], build);
        }
        // The scroll viewer is focusable and kept in _homepageMain so that FocusHomepageMain and
        // the Ctrl+Alt+M shortcut can move keyboard focus into the page.
        _homepageMain = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = true };
        AutomationProperties.SetName(_homepageMain, "Browser homepage main content");
        AutomationProperties.SetHelpText(_homepageMain, "Homepage content. Use Ctrl+Alt+M to focus this content from browser controls.");
        return _homepageMain;
    }

    /// <summary>
    /// Wraps builder output in a group box whose accessible name comes from a level-2 heading under
    /// the page's level-1 title. The builder runs on the body before the box exists, so builders
    /// can only add to the body.
    /// </summary>
    private static void AddHomepageSection(Panel page, string title, Action<StackPanel> content)
    {
        var body = new StackPanel();
        var heading = new TextBlock
        {
            Text = title,
            FontSize = 20,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 14, 0, 4)
        };
        AutomationProperties.SetName(heading, title);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        content(body);
        var section = new GroupBox { Header = heading, Content = body };
        AutomationProperties.SetName(section, $"{title} section");
        AutomationProperties.SetLabeledBy(section, heading);
        page.Children.Add(section);
    }

    /// <summary>
    /// The visible text and the accessible name are passed separately, but every call here passes
    /// the same string for both.
    /// </summary>
    private static void AddHeading(Panel panel, string text, double size, string name, AutomationHeadingLevel level)
    {
        var label = new TextBlock { Text = text, FontSize = size, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) };
        AutomationProperties.SetName(label, name);
        AutomationProperties.SetHeadingLevel(label, level);
        panel.Children.Add(label);
    }

    /// <summary>
    /// Wrapping keeps long status and help text readable at narrow window widths. The bottom margin
    /// spaces consecutive lines.
    /// </summary>
    private static void AddText(Panel panel, string text) => panel.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) });
    /// <summary>
    /// Runs one device connection at a time. The flag turns away any repeated click, and every
    /// recorded button stays disabled with an item status until the attempt ends.
    /// </summary>
    private async Task ConnectFromHomepageAsync(MachineRecord device)
    {
        if (_homepageDeviceConnectInProgress) return;
        _homepageDeviceConnectInProgress = true;
        foreach (var button in _homepageConnectButtons)
        {
            button.IsEnabled = false;
            AutomationProperties.SetItemStatus(button, "Connection in progress");
        }
        SetStatus($"Connecting to {device.DisplayName}.");
        try
        {
            // The status shows the result message returned by the main window, whether the
            // connection succeeded or not.
            SetStatus((await _main.ConnectFromBrowserHomepageAsync(device)).Message);
        }
        catch (Exception error)
        {
            SetStatus($"Could not start a connection to {device.DisplayName}: {error.Message}. Keyboard stayed on this computer. Review the ZalnoNo status, then try again if appropriate.");
        }
        finally
        {
            // The finally block clears the flag and restores the buttons even when the connection
            // call throws, so the homepage never stays locked.
            _homepageDeviceConnectInProgress = false;
            foreach (var button in _homepageConnectButtons)
            {
                button.IsEnabled = true;
                AutomationProperties.SetItemStatus(button, string.Empty);
            }
        }
    }

    /// <summary>
    /// The tab appears and is selected at once with a placeholder name, but navigation waits for
    /// the engine to finish starting.
    /// </summary>
    private void AddWebTab(string rawAddress, bool focusContent = true)
    {
        var browser = new WebView2();
        browser.PreviewKeyDown += WebView_PreviewKeyDown;
        // Registering with handledEventsToo set to true lets the window's shortcut handler see key
        // presses that the web content already marked as handled.
        browser.AddHandler(Keyboard.KeyDownEvent, new KeyEventHandler(WebView_PreviewKeyDown), true);
        // Tag holds the WebView2 so that ActiveBrowser, CurrentTabUrls and CloseCurrentTab can
        // tell web tabs from the home tab, whose Tag is the string "home".
        var tab = new TabItem { Header = "New tab", Content = browser, Tag = browser };
        SetTabName(tab, browser, "New tab");
        _tabs.Items.Add(tab);
        _tabs.SelectedItem = tab;
        // CoreWebView2 is null until initialization completes, so every page handler and the first
        // navigation must be set up here rather than earlier.
        browser.CoreWebView2InitializationCompleted += (_, args) =>
        {
            if (!args.IsSuccess) { SetStatus("The web browser engine could not start. Install Microsoft Edge WebView2 Runtime, then try again."); return; }
            var core = browser.CoreWebView2;
            core.DocumentTitleChanged += (_, _) => { SetTabName(tab, browser, core.DocumentTitle); UpdateChromeFromSelection(); };
            core.NavigationStarting += (_, _) => SetStatus("Loading page.");
            core.NewWindowRequested += (_, request) => HandlePopupRequest(request);
            core.DownloadStarting += (_, download) => TrackDownload(download);
            core.PermissionRequested += (_, permission) => HandlePermissionRequest(core, permission);
            // The wildcard filter with the All context routes every resource request of this tab
            // through HandleResourceRequest.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested += (_, request) => HandleResourceRequest(core, request);
            core.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess)
                {
                    // Only successful navigations are recorded in history and the open-tab
                    // session, so a failed load changes neither.
                    RememberVisit(core);
                    SaveSession();
                    var title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Untitled page" : core.DocumentTitle.Trim();
                    // Long titles are cut for the status line. A 200-character title keeps its
                    // first 180 characters and gains an ellipsis.
                    if (title.Length > 180) title = title[..180] + "…";
                    SetStatus($"{title} loaded.");
                }
                else SetStatus($"Page could not be loaded: {e.WebErrorStatus}.");
            };
            Navigate(browser, rawAddress ?? "https://www.google.com");
            // Focus moves to the page only if this tab is still selected, since the user may have
            // switched tabs while the engine was starting.
            if (focusContent && ReferenceEquals(_tabs.SelectedItem, tab)) browser.Focus();
        };
        // The task is not awaited. InitialiseWebViewAsync reports its own failures through the
        // status line.
        _ = InitialiseWebViewAsync(browser);
    }

    /// <summary>
    /// A per-user local data folder that holds the shared normal profile and the per-window private
    /// profiles.
    /// </summary>
    internal static string BrowserDataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnoNo", "Browser");

    /// <summary>
    /// Every normal-profile tab in the process reuses the same environment task. The ??= operator
    /// starts creation only when no task is cached.
    /// </summary>
    private static Task<CoreWebView2Environment> NormalProfileEnvironmentAsync()
        => _normalProfileEnvironment ??= CreateNormalProfileEnvironmentAsync();

    private static async Task<CoreWebView2Environment> CreateNormalProfileEnvironmentAsync()
    {
        try
        {
            var normalDirectory = Path.Combine(BrowserDataRoot, "Profile");
            Directory.CreateDirectory(normalDirectory);
            // A null first argument makes WebView2 use the installed runtime, with the data stored
            // in the shared Profile folder.
            return await CoreWebView2Environment.CreateAsync(null, normalDirectory);
        }
        catch
        {
            _normalProfileEnvironment = null;
            throw;
        }
    }

    /// <summary>
    /// Deletes leftover private profile folders one by one. An error on any folder is ignored so
    /// the sweep continues with the rest, and a missing Private folder means there is nothing to
    /// do.
    /// </summary>
    internal static void SweepStalePrivateProfiles()
    {
        try
        {
            var privateDirectory = Path.Combine(BrowserDataRoot, "Private");
            if (!Directory.Exists(privateDirectory)) return;
            foreach (var directory in Directory.GetDirectories(privateDirectory))
            {
                try { Directory.Delete(directory, recursive: true); } catch (Exception) { }
            }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// A private window builds a new environment on its own directory for each tab, so its data
    /// never touches the shared profile. Any failure ends up as a status message instead of an
    /// exception.
    /// </summary>
    private async Task InitialiseWebViewAsync(WebView2 browser)
    {
        try
        {
            if (_privateUserDataDirectory is not null)
            {
                Directory.CreateDirectory(_privateUserDataDirectory);
                var environment = await CoreWebView2Environment.CreateAsync(null, _privateUserDataDirectory);
                await browser.EnsureCoreWebView2Async(environment);
            }
            else
            {
                await browser.EnsureCoreWebView2Async(await NormalProfileEnvironmentAsync());
            }
        }
        catch (Exception error) { SetStatus("The web browser engine could not start: " + error.Message); }
    }

    /// <summary>
    /// This needs an initialized CoreWebView2. The address box then shows the normalized form
    /// rather than the raw input.
    /// </summary>
    private void Navigate(WebView2 browser, string raw)
    {
        var address = NormaliseAddress(raw);
        browser.CoreWebView2.Navigate(address);
        _address.Text = address;
    }

    /// <summary>
    /// Absolute http or https input passes through unchanged in canonical form. Other text with a
    /// space, or with no dot, becomes a search, so "news" becomes a search for news. Anything else
    /// gets an https prefix, so "example.org" opens over https.
    /// </summary>
    private static string NormaliseAddress(string raw)
    {
        var value = raw.Trim();
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)) return uri.AbsoluteUri;
        return value.Contains(' ') || !value.Contains('.') ? SearchUrl(value) : "https://" + value;
    }

    /// <summary>
    /// The terms are trimmed and then escaped, so " a b " becomes the query a%20b.
    /// </summary>
    private static string SearchUrl(string text) => "https://www.google.com/search?q=" + Uri.EscapeDataString(text.Trim());
    private WebView2? ActiveBrowser() => (_tabs.SelectedItem as TabItem)?.Tag as WebView2;
    /// <summary>
    /// The new private window is owned by this window's owner, or by the main window if there is
    /// none.
    /// </summary>
    private void OpenPrivateWindow() { new BrowserWindow(_main, true) { Owner = Owner ?? _main }.Show(); SetStatus("Opened a private browser window."); }
    private void FocusHomepageMain()
    {
        // The focus change is queued on the dispatcher so that it runs after AddHomepage's changes
        // to the tabs have been processed.
        AddHomepage();
        Dispatcher.BeginInvoke(() =>
        {
            _homepageMain?.Focus();
            SetStatus("Homepage main content.");
        });
    }
    /// <summary>
    /// Deletes the private profile in the background with up to six attempts spaced 250
    /// milliseconds apart. Only I/O and access errors are retried, and a successful delete or an
    /// already missing folder ends the loop.
    /// </summary>
    private void DeletePrivateProfile()
    {
        if (string.IsNullOrWhiteSpace(_privateUserDataDirectory)) return;
        try
        {
            _ = Task.Run(async () =>
            {
                for (var attempt = 0; attempt < 6; attempt++)
                {
                    try
                    {
                        if (Directory.Exists(_privateUserDataDirectory)) Directory.Delete(_privateUserDataDirectory, recursive: true);
                        break;
                    }
                    catch (IOException) when (attempt < 5) { await Task.Delay(250); }
                    catch (UnauthorizedAccessException) when (attempt < 5) { await Task.Delay(250); }
                }
            });
        }
        catch (Exception) { }
    }
    /// <summary>
    /// Falls back from the trimmed title to the page's current address, then to "New tab". The tab
    /// and the web view both get matching accessible names.
    /// </summary>
    private static void SetTabName(TabItem tab, WebView2 browser, string? title)
    {
        var value = string.IsNullOrWhiteSpace(title) ? browser.CoreWebView2?.Source is { Length: > 0 } source ? source : "New tab" : title.Trim();
        tab.Header = value;
        AutomationProperties.SetName(tab, value + ", browser tab");
        AutomationProperties.SetName(browser, value + ", web page");
    }
    /// <summary>
    /// Navigation happens only when the engine reports history in that direction. Tabs that are not
    /// initialized or are not web tabs are ignored.
    /// </summary>
    private void GoBack() { if (ActiveBrowser()?.CoreWebView2?.CanGoBack == true) ActiveBrowser()!.CoreWebView2.GoBack(); }
    private void GoForward() { if (ActiveBrowser()?.CoreWebView2?.CanGoForward == true) ActiveBrowser()!.CoreWebView2.GoForward(); }
    private void Reload() { ActiveBrowser()?.CoreWebView2?.Reload(); }
    /// <summary>
    /// The ms-settings URI needs shell execution to open the Windows Default apps page.
    /// </summary>
    private void OpenDefaultBrowserSettings() { try { Process.Start(new ProcessStartInfo("ms-settings:defaultapps") { UseShellExecute = true }); SetStatus("Opened Windows Default apps. Choose ZalnoNo Browser there if you want it to open web links by default."); } catch (Exception error) { SetStatus("Windows Default apps could not be opened: " + error.Message); } }
    /// <summary>
    /// Refused in private windows. An existing bookmark with the same address, compared without
    /// regard to case, is replaced, and the new one goes at the end as a favourite. With three
    /// bookmarks, one of them matching, the new entry gets Position 2.
    /// </summary>
    private void AddBookmark()
    {
        if (_isPrivate) { SetStatus("Bookmarks are unavailable in a private window, so this session cannot change Vault browser data."); return; }
        var core = ActiveBrowser()?.CoreWebView2;
        if (core is null) { SetStatus("Open a web page before adding a bookmark."); return; }
        var url = core.Source;
        if (string.IsNullOrWhiteSpace(url)) { SetStatus("This page does not have a bookmarkable address."); return; }
        _document.Bookmarks.RemoveAll(bookmark => string.Equals(bookmark.Url, url, StringComparison.OrdinalIgnoreCase));
        _document.Bookmarks.Add(new BrowserBookmark { Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? url : core.DocumentTitle, Url = url, Position = _document.Bookmarks.Count, IsFavorite = true });
        // Success is reported only when SaveDocument returns true.
        if (SaveDocument()) SetStatus("Bookmark saved to the ZalnoNo Vault.");
    }

    /// <summary>
    /// Only tabs tagged "home" get a rebuilt homepage. Web tabs are left alone.
    /// </summary>
    private void RefreshHomepage()
    {
        foreach (TabItem tab in _tabs.Items.OfType<TabItem>())
            if (Equals(tab.Tag, "home")) tab.Content = BuildHomepage();
    }

    /// <summary>
    /// An unknown identifier is shown as itself rather than failing.
    /// </summary>
    private static string HomepageSectionTitle(string id) => HomepageSectionLabels.TryGetValue(id, out var title) ? title : id;

    private void ShowBrowserHelp()
    {
        var dialog = DismissibleDialog("ZalnoNo Browser help", 760, 600);
        var page = new StackPanel { Margin = new Thickness(16) };
        AddHeading(page, "ZalnoNo Browser help", 22, "ZalnoNo Browser help", AutomationHeadingLevel.Level1);
        void Topic(string heading, string text) { AddHeading(page, heading, 18, heading, AutomationHeadingLevel.Level2); AddText(page, text); }
        Topic("Getting around", "Type a web address or search terms in the address box and press Enter. F6 moves between the browser controls, the tabs and the page. The Home tab gathers your devices, services, saved sites and help; Customize homepage shows, hides and reorders its sections.");
        Topic("Keyboard shortcuts", BrowserShortcuts);
        Topic("Saved sites and your Vault", "Bookmarks, favourites, the reading list, history, tab groups, open tabs and browser profiles are kept in your ZalnoNo Vault once it is set up and unlocked. Import browser data adds the bookmarks and folders from an HTML bookmarks file exported by another browser. A private window keeps none of this: its browsing data is erased when it closes.");
        Topic("Passwords", "Passwords lists the Vault logins for the current site. ZalnoNo asks before it fills one, checks that the page has not changed, and never submits the form.");
        Topic("Privacy and site permissions", "Tracker and pop-up blocking are on by default; change them in Privacy. When a site asks for your location, camera, microphone or another permission, ZalnoNo asks you and remembers the answer for that site. Site permissions removes a saved answer so the site asks again.");
        var help = new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = true };
        AutomationProperties.SetName(help, "Browser help and shortcuts");
        dialog.Content = help;
        // High contrast is applied once the dialog has loaded, and focus then goes to the
        // scrollable help so it can be read at once.
        dialog.Loaded += (_, _) => { if (HighContrastEnabled) ApplyHighContrast(dialog, _document); help.Focus(); };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Collects the addresses of web tabs, in tab order. Home tabs, tabs that are not initialized
    /// and schemes other than http or https are left out.
    /// </summary>
    private List<string> CurrentTabUrls() =>
        _tabs.Items.OfType<TabItem>().Select(tab => (tab.Tag as WebView2)?.CoreWebView2?.Source)
            .Where(url => Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is ("http" or "https")).Select(url => url!).ToList();

    private void CloseCurrentTab()
    {
        // Only a selected web tab can be closed here. The home tab is refused with a status
        // message.
        if (_tabs.SelectedItem is not TabItem { Tag: WebView2 browser } tab) { SetStatus("Select a web page tab to close it."); return; }
        var url = browser.CoreWebView2?.Source;
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme is ("http" or "https"))
        {
            var closed = _document.Session.RecentlyClosedTabUrls;
            closed.Add(url!);
            // The list keeps the newest 50 entries. At 51 entries the oldest one is dropped.
            if (closed.Count > 50) closed.RemoveRange(0, closed.Count - 50);
        }
        // The tab is removed, its browser disposed and the session saved, so the open-tab list no
        // longer contains it.
        _tabs.Items.Remove(tab);
        DisposeBrowser(browser);
        SaveSession();
        SetStatus($"Closed tab {tab.Header}.");
    }

    /// <summary>
    /// Reopens the most recently closed address first and removes it from the list, so repeated
    /// calls walk back through earlier closes.
    /// </summary>
    private void ReopenClosedTab()
    {
        var closed = _document.Session.RecentlyClosedTabUrls;
        if (closed.Count == 0) { SetStatus("No recently closed tabs to reopen."); return; }
        var url = closed[^1];
        closed.RemoveAt(closed.Count - 1);
        AddWebTab(url);
        SetStatus("Reopened " + url + ".");
    }

    private void HandlePopupRequest(CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Setting Handled suppresses the engine's own pop-up window. Allowed requests become a tab
        // further down instead.
        args.Handled = true;
        // The site is the page the request came from, not a frame inside it.
        var frame = args.OriginalSourceFrameInfo;
        while (frame?.ParentFrameInfo is { } parent) frame = parent;
        // An opener that is not an http or https page counts as no site, which means an automatic
        // pop-up from it is always blocked while blocking is on.
        var site = Uri.TryCreate(frame?.Source, UriKind.Absolute, out var opener) && opener.Scheme is ("http" or "https") ? opener : null;
        // A pop-up is blocked only when pop-up blocking is on, the user did not trigger it, and
        // the opener site's rule does not explicitly allow pop-ups. The rule is looked up by the
        // site's scheme, host and port.
        if (_document.Privacy.BlockPopups && !args.IsUserInitiated && (site is null || FindOrCreateSiteRule(site.GetLeftPart(UriPartial.Authority), false)?.AllowPopups != true))
        {
            SetStatus($"Blocked a pop-up {(site is null ? "" : "from " + site.Host + " ")}that opened without your action.");
            return;
        }
        AddWebTab(args.Uri);
        SetStatus("Opened a pop-up in a new tab.");
    }
}

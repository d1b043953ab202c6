/*
 * Adds page-level tools to the browser window: site permission prompts and their review dialog,
 * privacy switches, saved-login choice and filling, downloads, zoom, find, reader mode, printing,
 * and history and session saving. Most tools first read the active tab's CoreWebView2 and stop
 * with a status message when there is none or its address is not http or https. Choices are
 * written into the shared _document (site rules, privacy, history, session) and stored through
 * SaveDocument, whose result decides whether a success status is shown. Pages are reached through
 * ExecuteScriptAsync, with every user or stored value embedded only as a JSON-serialized literal,
 * and dialogs take system high-contrast colours through ApplyHighContrast.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalnoNo.Windows;

public sealed partial class BrowserWindow : Window {
    /// <summary>
    /// Opens a modal dialog for the active tab's origin, or only sets a status when the tab is
    /// missing or not on an http or https page. The checkbox and list are handed to a
    /// SitePermissionsDialog instance, whose handlers are wired here for autofill changes, the two
    /// removal buttons, list keys and dialog load.
    /// </summary>
    private void ShowSitePermissions() {
        if (!Uri.TryCreate(ActiveBrowser()?.CoreWebView2?.Source, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")) {
            SetStatus("Open a web page before reviewing its site permissions."); return;
        }
        var origin = uri.GetLeftPart(UriPartial.Authority);
        var dialog = DismissibleDialog("Site permissions — " + uri.Host, 620, 430);
        var root = new DockPanel { Margin = new Thickness(12) };
        var autofill = new CheckBox {
            Content = "Allow saved login fill for this site",
            Margin = new Thickness(0, 0, 0, 8)
        };
        AutomationProperties.SetName(autofill, "Allow saved login fill for " + uri.Host);
        AutomationProperties.SetHelpText(autofill, "When checked, ZalnoNo may fill a selected Vault login after you confirm. It never fills or submits a login automatically.");
        // Passing false means opening the dialog never creates a rule; a site with no rule gets
        // null here, which falls through to true, so autofill shows as allowed by default. The
        // value is set before the Checked and Unchecked handlers are attached, so this initial
        // state does not trigger OnAutofillChanged.
        autofill.IsChecked = FindOrCreateSiteRule(origin, false)?.AllowAutofill ?? true;
        var list = new ListBox();
        AutomationProperties.SetName(list, "Site permissions for " + uri.Host);
        var site = new SitePermissionsDialog { permissions = list, owner = this, origin = origin, uri = uri, autofill = autofill, dialog = dialog };
        autofill.Checked += site.OnAutofillChanged; autofill.Unchecked += site.OnAutofillChanged;
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        actions.Children.Add(Button("_Remove selected", "Remove the selected saved permission so the site asks again", site.OnRemove));
        actions.Children.Add(Button("_Clear site permissions", "Remove every saved permission for this site", site.OnClearAll));
        DockPanel.SetDock(actions, Dock.Top); DockPanel.SetDock(autofill, Dock.Top);
        root.Children.Add(actions); root.Children.Add(autofill); root.Children.Add(list);
        dialog.Content = root;
        list.KeyDown += site.OnKeyDown;
        dialog.Loaded += site.OnLoaded;
        dialog.Loaded += (_, _) => { if (HighContrastEnabled) ApplyHighContrast(dialog, _document); };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Looks up the rule whose origin equals the given one, ignoring case, and returns the first
    /// match. With create set and no match, a new rule is appended to _document.SiteRules in memory
    /// only; callers that create must save the document themselves.
    /// </summary>
    private BrowserSiteRule? FindOrCreateSiteRule(string origin, bool create) {
        var rule = _document.SiteRules.FirstOrDefault(rule => string.Equals(rule.Origin, origin, StringComparison.OrdinalIgnoreCase));
        if (rule == null && create) _document.SiteRules.Add(rule = new BrowserSiteRule { Origin = origin });
        return rule;
    }

    private void HandlePermissionRequest(CoreWebView2 core, CoreWebView2PermissionRequestedEventArgs args) {
        // Pages that are not http or https return here without setting State or SavesInProfile,
        // leaving the request to WebView2's default handling.
        if (!TryCurrentOrigin(core, out var origin, out var host)) return;
        // The enum name, such as Camera or Geolocation, is the key in the rule's Permissions map
        // and the input to PermissionLabel.
        var kind = args.PermissionKind.ToString();
        // The answer lives in the site rule, so WebView2 must not keep one of its own.
        args.SavesInProfile = false;
        // A stored answer is applied at once with no prompt; "allow" grants, and any other stored
        // string denies.
        if (FindOrCreateSiteRule(origin, false)?.Permissions.TryGetValue(kind, out var saved) == true) {
            args.State = saved == "allow" ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
            return;
        }
        // A dialog must not open inside a WebView2 event, so the request waits for the answer.
        var deferral = args.GetDeferral();
        // The prompt runs later on the UI dispatcher, and the finally block completes the deferral
        // even if the message box or the save throws, so the page's request is never left pending.
        // State is set before the rule is saved, so the page gets the answer whether or not
        // SaveDocument succeeds; the status line appears only on success.
        Dispatcher.BeginInvoke(() => {
            try {
                var allow = MessageBox.Show(this, $"{host} asks for {PermissionLabel(kind)} permission. Allow it? ZalnoNo will remember your answer for this site.", "Site permission", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
                args.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                // Creates the site rule if needed and records the answer, so the next request of
                // the same kind from this origin is settled by the saved-answer check without a
                // prompt.
                FindOrCreateSiteRule(origin, true)!.Permissions[kind] = allow ? "allow" : "deny";
                if (SaveDocument()) SetStatus($"{(allow ? "Allowed" : "Denied")} {PermissionLabel(kind)} for {host}. Change it in Site permissions.");
            } finally { deferral.Complete(); }
        });
    }

    /// <summary>
    /// Builds two checkboxes bound to _document.Privacy; every toggle takes effect and is saved
    /// immediately with no apply step, and Close only dismisses the dialog.
    /// </summary>
    private void ShowPrivacySettings() {
        var dialog = DismissibleDialog("Browser privacy settings", 560, 300);
        dialog.SizeToContent = SizeToContent.Height;
        var panel = new StackPanel { Margin = new Thickness(16) };
        var privacy = _document.Privacy;
        // Local helper that creates one switch. The initial value is set in the initializer before
        // the handlers are attached, so building the dialog changes nothing. On each change it
        // writes the new value through set, calls RefreshHomepage, saves, and reports the state
        // with the access-key underscore removed, so Block _trackers reports as Block trackers:
        // on.
        void Switch(string text, string help, bool value, Action<bool> set) {
            var box = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 0, 0, 8) };
            AutomationProperties.SetHelpText(box, help);
            RoutedEventHandler changed = (_, _) => {
                set(box.IsChecked == true); RefreshHomepage();
                if (SaveDocument()) SetStatus(text.Replace("_", "") + (box.IsChecked == true ? ": on." : ": off."));
            };
            box.Checked += changed; box.Unchecked += changed;
            panel.Children.Add(box);
        }
        Switch("Block _trackers", "Block requests to known advertising and tracking sites, except on sites allowed to use them", privacy.BlockTrackers, value => privacy.BlockTrackers = value);
        Switch("Block _pop-ups", "Block pop-up windows that a page opens without your action, except on sites allowed to open them", privacy.BlockPopups, value => privacy.BlockPopups = value);
        var close = Button("_Close", "Close privacy settings", (_, _) => dialog.Close());
        close.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        panel.Children.Add(close);
        dialog.Content = panel;
        // Focus starts on the first switch so keyboard users land inside the dialog.
        dialog.Loaded += (_, _) => { if (HighContrastEnabled) ApplyHighContrast(dialog, _document); panel.Children[0].Focus(); };
        dialog.ShowDialog();
    }

    /// <summary>
    /// Maps a WebView2 permission kind name to a lowercase phrase for prompts and status text.
    /// Unlisted names are split before each capital after the first character, so LocalFontData
    /// becomes local font data.
    /// </summary>
    private static string PermissionLabel(string kind) => kind switch {
        "Geolocation" => "location",
        "Notifications" => "notifications",
        "Camera" => "camera",
        "Microphone" => "microphone",
        "ClipboardRead" => "clipboard reading",
        "MultipleAutomaticDownloads" => "multiple downloads",
        "Autoplay" => "automatic media playback",
        _ => string.Concat(kind.Select((character, index) => index > 0 && char.IsUpper(character) ? " " + char.ToLowerInvariant(character) : char.ToLowerInvariant(character).ToString())),
    };

    /// <summary>
    /// Checks, in order, that the window is not private, that the Vault reports ready, and that the
    /// active tab is on an http or https page, each failure only setting a status. The list and
    /// dialog then go to a SavedLoginsDialog instance, which also receives the element focused
    /// before opening and handles the buttons, list input, load and close.
    /// </summary>
    private void ShowPasswords() {
        if (_isPrivate) { SetStatus("Vault passwords are unavailable in a private window."); return; }
        if (_main.VaultStatus != "ready") { SetStatus("Unlock the ZalnoNo Vault before using saved passwords."); return; }
        var core = ActiveBrowser()?.CoreWebView2;
        if (core == null || !TryCurrentOrigin(core, out var origin, out var host)) { SetStatus("Open a web page before choosing a saved password."); return; }
        var dialog = DismissibleDialog("Saved passwords — " + host, 720, 500);
        var panel = new DockPanel { Margin = new Thickness(12) };
        var logins = new ListBox();
        AutomationProperties.SetName(logins, "Saved Vault logins for " + host);
        AutomationProperties.SetHelpText(logins, "Choose a login. Password values are never shown here. Fill always asks for confirmation and never submits the form.");
        var saved = new SavedLoginsDialog { owner = this, origin = origin, logins = logins, host = host, dialog = dialog, core = core, priorFocus = Keyboard.FocusedElement };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        actions.Children.Add(Button("_Fill selected", "Fill the selected saved login after confirmation; ZalnoNo does not submit the form", saved.OnFill));
        actions.Children.Add(Button("_Save for this site", "Save a reference to the selected Vault login for this exact site", saved.OnSave));
        actions.Children.Add(Button("_Remove from site", "Remove the selected saved-login reference from this site", saved.OnRemove));
        actions.Children.Add(Button("_Close", "Close saved passwords", saved.OnClose));
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);
        panel.Children.Add(logins);
        dialog.Content = panel;
        logins.MouseDoubleClick += saved.OnDoubleClick;
        logins.KeyDown += saved.OnKeyDown;
        dialog.Loaded += (_, _) => { if (HighContrastEnabled) ApplyHighContrast(dialog, _document); };
        dialog.Loaded += saved.OnLoaded;
        dialog.Closed += saved.OnClosed;
        dialog.ShowDialog();
    }

    /// <summary>
    /// True only when the item's type field is the string login; a missing field reads as null and
    /// fails the test.
    /// </summary>
    private static bool IsVaultLoginItem((string Id, JsonObject Item) entry) => (string?)entry.Item["type"] == "login";

    /// <summary>
    /// A missing title becomes an empty string, so callers never get null.
    /// </summary>
    private static string VaultItemTitle((string Id, JsonObject Item) entry) => (string?)entry.Item["title"] ?? "";

    private static bool SavedSiteMatchesOrigin(string site, string origin) {
        static string Host(Uri uri) { var host = uri.Host.TrimEnd('.').ToLowerInvariant(); return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host; }
        var value = (site ?? "").Trim();
        if (value.Length == 0) return false;
        if (!value.Contains("://")) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var saved) || saved.Scheme is not ("http" or "https")) return false;
        return Uri.TryCreate(origin, UriKind.Absolute, out var page) && string.Equals(saved.Scheme, page.Scheme, StringComparison.Ordinal) && Host(saved) == Host(page) && saved.Port == page.Port;
    }

    /// <summary>
    /// Gives the origin and host of the page shown in core. Both outputs are set to empty strings
    /// first, so callers see defined values even when false is returned for a missing address or a
    /// scheme other than http or https.
    /// </summary>
    private static bool TryCurrentOrigin(CoreWebView2 core, out string origin, out string host) {
        origin = ""; host = "";
        if (!Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return false;
        origin = uri.GetLeftPart(UriPartial.Authority); host = uri.Host;
        return true;
    }

    /// <summary>
    /// Shows a modal confirmation owned by the given window and returns true only when Fill login
    /// set DialogResult. Cancel, Escape through IsCancel, or closing the window leave ShowDialog
    /// returning false or null, both read as false. With insecure set, the message adds a warning
    /// about an unencrypted page, and the whole message is also the window's automation name.
    /// </summary>
    private static bool ConfirmPasswordFill(Window owner, string host, bool insecure) {
        var dialog = new Window { Title = "Fill saved login", Owner = owner, Width = 520, Height = 220, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
        var panel = new StackPanel { Margin = new Thickness(16) };
        var message = "Fill the selected saved login into " + host + "? ZalnoNo will put the user name and password into fields on the current page. It will not submit the form." + (insecure ? " Warning: this page is not encrypted (http), so anyone on the network could read the password." : "");
        AutomationProperties.SetName(dialog, message);
        panel.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        var fill = Button("_Fill login", "Fill username and password for " + host + "; ZalnoNo will not submit the form", (_, _) => dialog.DialogResult = true);
        var cancel = Button("_Cancel", "Cancel filling the saved login", (_, _) => dialog.DialogResult = false);
        cancel.IsCancel = true;
        actions.Children.Add(fill); actions.Children.Add(cancel); panel.Children.Add(actions);
        dialog.Content = panel; FocusManager.SetFocusedElement(dialog, cancel);
        return dialog.ShowDialog() == true;
    }

    /// <summary>
    /// Fills the first password field and a matching user field on the current page and returns a
    /// status word: filled, origin-changed, no-password, no-username or script-failed. It never
    /// submits a form.
    /// </summary>
    private static async Task<string> FillLoginAsync(CoreWebView2 core, string username, string password, string expectedOrigin) {
        // Serialize every value before it is embedded. Never construct HTML or JavaScript
        // from a site name, username, password, or saved filter by string concatenation.
        try {
        // Inside the script the page origin is compared lowercased with expectedOrigin. The
        // password field is the first input of type password; the user field is the first other
        // input of type text, email, tel or blank whose autocomplete is username or whose name, id
        // or autocomplete contains user, email, login or account. A disabled or read-only field
        // stops the fill. Values go through the native input value setter followed by bubbling
        // input and change events, so page scripts listening for typing see the change.
        // ExecuteScriptAsync returns JSON, decoded back into the plain word.
        var result = JsonSerializer.Deserialize<string>(await core.ExecuteScriptAsync($$"""
        (() => {
          // The page can navigate between the C# origin check and this script running, so
          // confirm the document's own origin before any value is written.
          if (location.origin.toLowerCase() !== {{JsonSerializer.Serialize(expectedOrigin.ToLowerInvariant())}}) return 'origin-changed';
          const values = { username: {{JsonSerializer.Serialize(username)}}, password: {{JsonSerializer.Serialize(password)}} };
          const usable = field => field && !field.disabled && !field.readOnly;
          const set = (field, value) => {
            const setter = Object.getOwnPropertyDescriptor(HTMLInputElement.prototype, 'value').set;
            setter.call(field, value);
            field.dispatchEvent(new Event('input', { bubbles: true }));
            field.dispatchEvent(new Event('change', { bubbles: true }));
            return true;
          };
          const inputs = [...document.querySelectorAll('input')];
          const password = inputs.find(input => input.type === 'password');
          if (!usable(password)) return 'no-password';
          const user = inputs.find(input => input !== password &&
            ['text', 'email', 'tel', ''].includes((input.type || '').toLowerCase()) &&
            (input.autocomplete === 'username' || /user|email|login|account/i.test(`${input.name} ${input.id} ${input.autocomplete}`)));
          if (!usable(user)) return 'no-username';
          // Both writable destinations are found before either is changed, so a failed
          // fill cannot leave just the account name on an unintended form.
          set(user, values.username);
          set(password, values.password);
          return 'filled';
        })()
        """));
        // A null result, as when the script yields JSON null, is reported as no-password.
        return result ?? "no-password";
        } catch {
            // Any exception from the script call or from decoding its result becomes the single
            // status script-failed instead of reaching the caller.
            return "script-failed";
        }
    }

    /// <summary>
    /// Adds a BrowserDownload record to _downloads for a download WebView2 is starting and keeps it
    /// current. The record is refreshed on every state and byte-count change, and a finished or
    /// interrupted download is announced in the status line; the direct Refresh call runs before
    /// Name and Path are read for the start message.
    /// </summary>
    private void TrackDownload(CoreWebView2DownloadStartingEventArgs starting) {
        var operation = starting.DownloadOperation;
        var record = new BrowserDownload(operation);
        _downloads.Add(record);
        operation.StateChanged += (_, _) => {
            record.Refresh();
            if (record.IsFinished) SetStatus(record.IsInterrupted ? "Download failed: " + record.Name + "." : "Download finished: " + record.Name + ".");
        };
        operation.BytesReceivedChanged += (_, _) => record.Refresh();
        record.Refresh();
        SetStatus($"Download started: {record.Name}. Destination: {record.Path}. Open Downloads with Ctrl+J to review or cancel it.");
    }

    /// <summary>
    /// Adds amount to the active tab's zoom factor and keeps it between 0.25 and 5. From 1.0 with
    /// amount 0.1 the factor becomes 1.1 and the status reads 110 percent; from 4.95 the same step
    /// stops at 5.
    /// </summary>
    private void ChangeZoom(double amount) {
        var web = ActiveBrowser();
        if (web?.CoreWebView2 == null) { SetStatus("Open a web page before changing zoom."); return; }
        web.ZoomFactor = Math.Clamp(web.ZoomFactor + amount, .25, 5);
        SetStatus($"Page zoom: {Math.Round(web.ZoomFactor * 100)} percent.");
    }

    private void ResetZoom() {
        var web = ActiveBrowser();
        if (web?.CoreWebView2 == null) { SetStatus("Open a web page before changing zoom."); return; }
        // Dividing by 100d keeps the division in floating point, so a default of 125 percent gives
        // 1.25 rather than the integer result 1.
        web.ZoomFactor = _document.Session.DefaultZoomPercent / 100d;
        SetStatus($"Page zoom reset to {_document.Session.DefaultZoomPercent} percent.");
    }

    /// <summary>
    /// Opens a small modal search box for the active tab; nothing is searched until a button or
    /// Enter is pressed, and each search passes the box's full current text to FindOnPageAsync.
    /// </summary>
    private void ShowFindInPage() {
        if (ActiveBrowser()?.CoreWebView2 == null) { SetStatus("Open a web page before finding text."); return; }
        var dialog = DismissibleDialog("Find in page", 520, 180);
        dialog.ResizeMode = ResizeMode.NoResize;
        var panel = new StackPanel { Margin = new Thickness(16) };
        var input = new TextBox { MinWidth = 420 };
        AutomationProperties.SetName(input, "Find text");
        AutomationProperties.SetHelpText(input, "Type text to find on this page. Enter finds the next match; Shift+Enter finds the previous match.");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 12, 0, 0) };
        var previous = Button("_Previous", "Find the previous match", async (_, _) => await FindOnPageAsync(input.Text, backwards: true));
        var next = Button("_Next", "Find the next match", async (_, _) => await FindOnPageAsync(input.Text, backwards: false));
        var close = Button("_Close", "Close find in page", (_, _) => dialog.Close());
        close.IsCancel = true;
        actions.Children.Add(previous); actions.Children.Add(next); actions.Children.Add(close);
        panel.Children.Add(input);
        panel.Children.Add(actions);
        dialog.Content = panel;
        // Enter searches forward and Shift+Enter backward, as the help text promises.
        input.KeyDown += async (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) await FindOnPageAsync(input.Text, System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Shift)); };
        dialog.Loaded += (_, _) => { if (HighContrastEnabled) ApplyHighContrast(dialog, _document); input.Focus(); };
        dialog.ShowDialog();
    }

    private async Task FindOnPageAsync(string text, bool backwards) {
        var core = ActiveBrowser()?.CoreWebView2;
        if (core == null) { SetStatus("Open a web page before finding text."); return; }
        // A text search has no side effect, but it must never execute generated script
        // containing the user's text. The JSON string is a single, escaped JavaScript value.
        try {
            // Arguments after the text are case-sensitive false, backwards, wrap around true,
            // whole word false, search in frames false and show dialog false. bool.ToString gives
            // True or False, so it is lowercased into a JavaScript literal; the result comes back
            // as JSON, so a match reads as the string true.
            var result = await core.ExecuteScriptAsync($"window.find({JsonSerializer.Serialize(text)}, false, {backwards.ToString().ToLowerInvariant()}, true, false, false, false);");
            SetStatus(result == "true" ? "Found " + text + "." : "No match for " + text + ".");
        } catch (Exception ex) { SetStatus("Find in page could not run: " + ex.Message); }
    }


    /// <summary>
    /// Extracts readable text blocks from the active page and shows them in a modal, scrollable
    /// dialog with accessible headings. The page is only read, because the script works on a clone
    /// of the chosen element.
    /// </summary>
    private async Task ShowReaderModeAsync() {
        var core = ActiveBrowser()?.CoreWebView2;
        if (core == null) { SetStatus("Open a web page before using reader mode."); return; }
        try {
            // The script takes the first article, main or role=main element, or else the body,
            // strips scripts, navigation, forms, hidden parts and similar from its copy, and
            // returns one block per heading, paragraph, list item, quote or preformatted element
            // with whitespace collapsed. If none has text, the copy's whole text becomes a single
            // block.
            var json = await core.ExecuteScriptAsync("""
            (() => {
              const source = document.querySelector('article, main, [role=main]') || document.body;
              if (!source) return [];
              const copy = source.cloneNode(true);
              copy.querySelectorAll('script,style,noscript,nav,aside,footer,form,button,dialog,[aria-hidden=true]').forEach(node => node.remove());
              const blocks = [];
              copy.querySelectorAll('h1,h2,h3,h4,h5,h6,p,li,blockquote,pre').forEach(node => {
                const text = (node.innerText || node.textContent || '').replace(/\s+/g, ' ').trim();
                if (!text) return;
                const match = /^H([1-6])$/.exec(node.tagName);
                blocks.push({ text, headingLevel: match ? Number(match[1]) : 0 });
              });
              if (!blocks.length) {
                const text = (copy.innerText || copy.textContent || '').replace(/\s+/g, ' ').trim();
                if (text) blocks.push({ text, headingLevel: 0 });
              }
              return blocks;
            })();
            """);
            // Web options read the script's camel-case headingLevel into HeadingLevel; a JSON null
            // becomes an empty list.
            var extracted = JsonSerializer.Deserialize<List<ReaderBlock>>(json, JsonSerializerOptions.Web) ?? [];
            // Pages with fewer than 40 characters of block text in total are refused rather than
            // shown as a nearly empty reader.
            if (extracted.Sum(block => block.Text?.Length ?? 0) < 40) { SetStatus("Reader mode could not find enough readable text on this page."); return; }
            const int readerLimit = 250000;
            // remaining counts characters still allowed of the 250,000 limit. A block longer than
            // what remains is cut to fit and gets a notice appended; since the notice is counted
            // too, remaining drops below zero and every later block is skipped. With 100
            // characters left and a 300-character block, its first 100 characters plus the notice
            // are kept.
            var remaining = readerLimit;
            var blocks = new List<ReaderBlock>();
            foreach (var extract in extracted) {
                var block = (extract.Text ?? "").Trim();
                if (block.Length == 0 || remaining <= 0) continue;
                if (block.Length > remaining) block = block[..remaining] + " [Reader mode stopped after 250,000 characters.]";
                blocks.Add(new ReaderBlock { Text = block, HeadingLevel = extract.HeadingLevel });
                remaining -= block.Length;
            }
            var title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? "Reader mode" : "Reader mode — " + core.DocumentTitle;
            var dialog = DismissibleDialog(title, 880, 680);
            var root = new DockPanel { Margin = new Thickness(14) };
            var heading = new TextBlock { Text = core.DocumentTitle, FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
            AutomationProperties.SetName(heading, heading.Text);
            AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
            var body = new StackPanel();
            var currentHeadingLevel = 1;
            foreach (var block in blocks) {
                // Page heading levels move down by one, because the title above is level 1, are
                // never above 2, and go at most one level deeper than the previous heading, up to
                // 6. So a first H3 becomes level 2 instead of 4, and an H4 after it becomes 3.
                // Non-heading blocks stay at level 0.
                var level = block.HeadingLevel == 0 ? 0 : Math.Clamp(Math.Max(2, block.HeadingLevel + 1), 2, Math.Min(6, currentHeadingLevel + 1));
                var text = new TextBlock { Text = block.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, level > 0 ? 12 : 0, 0, 8) };
                if (level > 0) {
                    text.FontWeight = FontWeights.SemiBold;
                    text.FontSize = level == 1 ? 20 : level == 2 ? 18 : level == 3 ? 16 : 14;
                    AutomationProperties.SetName(text, block.Text);
                    // AutomationHeadingLevel values line up with the integers, so level 3 casts to
                    // Level3.
                    AutomationProperties.SetHeadingLevel(text, (AutomationHeadingLevel)level);
                    currentHeadingLevel = level;
                }
                body.Children.Add(text);
            }
            // Focusable lets the viewer itself take focus on load, so arrow and page keys scroll
            // the article at once.
            var reader = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = true };
            AutomationProperties.SetName(reader, "Reader mode article text and headings");
            AutomationProperties.SetHelpText(reader, "Read the article with its headings. Press Escape to return to the web page.");
            DockPanel.SetDock(heading, Dock.Top);
            root.Children.Add(heading);
            root.Children.Add(reader);
            dialog.Content = root;
            dialog.Loaded += (_, _) => { reader.Focus(); };
            SetStatus("Opened reader mode. The original page remains open in its tab.");
            dialog.ShowDialog();
        } catch (Exception ex) { SetStatus("Reader mode could not open: " + ex.Message); }
    }

    /// <summary>
    /// Read from SystemParameters on every use, so a change to the system setting is seen by the
    /// next dialog that loads.
    /// </summary>
    private static bool HighContrastEnabled => SystemParameters.HighContrast;

    // Dialogs follow the system's high-contrast colours, and change with them.
    private static void ApplyHighContrast(Window dialog, BrowserVaultDocument document) {
        // SetResourceReference makes the colours dynamic, so they follow the system brushes if the
        // high-contrast theme changes while the dialog is open.
        dialog.SetResourceReference(BackgroundProperty, SystemColors.WindowBrushKey);
        dialog.SetResourceReference(ForegroundProperty, SystemColors.WindowTextBrushKey);
        // Walks the logical tree with an explicit stack, starting from the dialog's children.
        // Non-dependency objects such as plain string content are skipped, and children are pushed
        // before the Control check, so panels that are not controls are still searched.
        var pending = new Stack<object>(LogicalTreeHelper.GetChildren(dialog).Cast<object>());
        while (pending.Count > 0) {
            var child = pending.Pop();
            if (child is not DependencyObject element) continue;
            foreach (var next in LogicalTreeHelper.GetChildren(element)) pending.Push(next);
            if (element is not Control control) continue;
            // ButtonBase controls get the control colours, every other control gets the window
            // colours, and all take the window text colour as border.
            var button = control is System.Windows.Controls.Primitives.ButtonBase;
            control.SetResourceReference(BackgroundProperty, button ? SystemColors.ControlBrushKey : SystemColors.WindowBrushKey);
            control.SetResourceReference(ForegroundProperty, button ? SystemColors.ControlTextBrushKey : SystemColors.WindowTextBrushKey);
            control.SetResourceReference(BorderBrushProperty, SystemColors.WindowTextBrushKey);
        }
    }

    private void Print() {
        var core = ActiveBrowser()?.CoreWebView2;
        if (core == null) {
            SetStatus("Open a web page before printing.");
            return;
        }
        // The Browser kind opens WebView2's own print preview dialog for the page.
        core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        SetStatus("Print dialog opened.");
    }

    /// <summary>
    /// Records an http or https visit in _document.History unless the window is private. URLs match
    /// ignoring case: a new URL is appended with the page title, or the URL when there is none; a
    /// known URL gets a fresh title when the page has one, the current UTC time and a visit count
    /// capped at one million.
    /// </summary>
    private void RememberVisit(CoreWebView2 core) {
        if (_isPrivate) return;
        var url = core.Source;
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return;
        var entry = _document.History.FirstOrDefault(entry => string.Equals(entry.Url, url, StringComparison.OrdinalIgnoreCase));
        if (entry == null) _document.History.Add(new BrowserHistoryEntry { Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? url : core.DocumentTitle, Url = url });
        else { entry.Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? entry.Title : core.DocumentTitle; entry.VisitedAt = DateTimeOffset.UtcNow; entry.VisitCount = Math.Min(entry.VisitCount + 1, 1000000); }
        // History keeps at most 20,000 entries by removing from the front of the list, where the
        // earliest appended entries sit; at 20,001 entries only the one at index 0 goes. Revisited
        // entries keep their place, so this order follows first visit rather than last visit.
        if (_document.History.Count > 20000) _document.History.RemoveRange(0, _document.History.Count - 20000);
        SaveDocument();
    }

    private void SaveSession() {
        if (_isPrivate) return;
        // Stores the URLs of at most 200 open tabs and saves; private windows keep no session.
        _document.Session.OpenTabUrls = CurrentTabUrls().Take(200).ToList();
        SaveDocument();
    }

    private void RestoreSession() {
        // Does nothing unless restore is enabled and URLs were stored; each of at most 200 stored
        // URLs is opened through AddWebTab in stored order.
        if (!_document.Session.RestoreOnLaunch || _document.Session.OpenTabUrls.Count == 0) return;
        foreach (var url in _document.Session.OpenTabUrls.Take(200)) AddWebTab(url, false);
        SetStatus($"Restored {_document.Session.OpenTabUrls.Count} browser tabs from the ZalnoNo Vault.");
    }

}

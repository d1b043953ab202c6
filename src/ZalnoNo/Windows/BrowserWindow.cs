using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZalnoNo.Windows;

public sealed partial class BrowserWindow : Window {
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
        autofill.IsChecked = FindOrCreateSiteRule(origin, false)?.AllowAutofill ?? true;
        var list = new ListBox();
        AutomationProperties.SetName(list, "Site permissions for " + uri.Host);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        RoutedEventHandler removeSelected = (_, _) => {
            if (list.SelectedItem is not KeyValuePair<string, string> selected || _document.Vault?.Open != true) return;
            var rules = VaultStore.CurrentSiteRules(_document); var rule = rules.FirstOrDefault(rule => string.Equals(rule.Origin, origin, StringComparison.Ordinal));
            if (rule != null) rules.Remove(rule);
            if (rules.Count > 0 || autofill.IsChecked != false) {
                VaultStore.EnsureSiteRule(_document, origin).AllowAutofill = autofill.IsChecked != false;
            }
            SaveDocument(); list.Items.Remove(selected); SetStatus("Removed site permission " + selected.Key + ".");
        };
        actions.Children.Add(Button("_Remove selected", "Remove the selected saved permission so the site asks again", removeSelected));
        actions.Children.Add(Button("_Clear site permissions", "Remove every saved permission for this site", (_, _) => {
            if (_document.Vault?.Open != true) return;
            var rules = VaultStore.CurrentSiteRules(_document); var rule = rules.FirstOrDefault(rule => string.Equals(rule.Origin, origin, StringComparison.Ordinal));
            if (rule != null) rules.Remove(rule); SaveDocument(); list.Items.Clear(); SetStatus("Reset site permissions for " + uri.Host + ".");
        }));
        actions.Children.Add(Button("Save auto_fill choice", "Save whether ZalnoNo may fill a selected Vault login for this site", (_, _) => {
            if (_document.Vault?.Open != true) return;
            VaultStore.EnsureSiteRule(_document, origin).AllowAutofill = autofill.IsChecked != false; SaveDocument(); SetStatus((autofill.IsChecked != false ? "Automatic Vault fill choice saved for " : "Automatic Vault fill blocked for ") + uri.Host + ".");
        }));
        DockPanel.SetDock(actions, Dock.Top);
        root.Children.Add(actions);
        root.Children.Add(list);
        dialog.Content = root; DockPanel.SetDock(autofill, Dock.Top); root.Children.Insert(1, autofill);
        list.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Delete) { removeSelected(list, new RoutedEventArgs()); e.Handled = true; } };
        dialog.Loaded += (_, _) => { foreach (var item in VaultStore.CurrentSiteRules(_document).Where(rule => string.Equals(rule.Origin, origin, StringComparison.Ordinal)).SelectMany(rule => rule.Permissions)) list.Items.Add(item); if (HighContrastEnabled) ApplyHighContrast(dialog, _document); };
        dialog.ShowDialog();
    }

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

    private void ShowPasswords() {
        if (_isPrivate) { SetStatus("Vault passwords are unavailable in a private window."); return; }
        if (_main.VaultStatus != "ready") { SetStatus("Unlock the ZalnoNo Vault before using saved passwords."); return; }
        var core = ActiveBrowser()?.CoreWebView2;
        if (core == null || !TryCurrentOrigin(core, out var origin, out var host)) { SetStatus("Open a web page before choosing a saved password."); return; }
        var priorFocus = Keyboard.FocusedElement;
        var dialog = DismissibleDialog("Saved passwords — " + host, 720, 500);
        var panel = new DockPanel { Margin = new Thickness(12) };
        var logins = new ListBox();
        AutomationProperties.SetName(logins, "Saved Vault logins for " + host);
        AutomationProperties.SetHelpText(logins, "Choose a login. Password values are never shown here. Fill always asks for confirmation and never submits the form.");
        var filled = false;
        async void Fill() {
            if (logins.SelectedItem is not BrowserSavedLogin login) { SetStatus("Choose a saved password first."); return; }
            if (!ConfirmPasswordFill(dialog, host, core.Source.StartsWith("http://", StringComparison.OrdinalIgnoreCase))) { SetStatus("Password fill cancelled; no saved login was used."); return; }
            if (!TryCurrentOrigin(core, out var currentOrigin, out _) || !string.Equals(currentOrigin, origin, StringComparison.OrdinalIgnoreCase)) {
                SetStatus("The page changed before the login could be filled. Review the Vault entry and try again on the site's login page.");
                return;
            }
            if (_document.Vault?.Open != true) { SetStatus("The Vault is locked. No login was filled."); return; }
            var password = await _main.DecryptVaultTextAsync(login.PasswordEncrypted);
            if (password == null) { SetStatus("That saved password could not be read from the Vault."); return; }
            try {
                var status = await FillLoginAsync(core, login.Username, password, origin);
                if (status == "no-password") { SetStatus("This page does not have a username and password form. Check the address before using a saved login."); return; }
                if (status == "no-username") { SetStatus("Found a password field, but not its username. Fill it manually using the Vault preview; logins were not submitted."); return; }
                if (status == "origin-changed") { SetStatus("The page changed before the login could be filled; no Vault password was written."); return; }
                filled = true; dialog.Close();
                SetStatus("Filled the username and password on the current page. They were not submitted.");
            } catch { SetStatus("This page does not have a username and password form. Check the address before using a saved login."); }
        }
        void Add() {
            if (_document.Vault?.Open != true) { SetStatus("Unlock the Vault before saving a site login."); return; }
            // Save a Vault login reference, never the plaintext typed into a page or its form.
            var login = VaultStore.CurrentLogins(_document).FirstOrDefault(login => !login.SiteRestricted && login.SiteFilter is { } site && SavedSiteMatchesOrigin(site, origin));
            if (login == null) {
                SetStatus("No saved login is restricted to this site. Use Vault editor › New entry, include this site, then return here.");
                return;
            }
            var references = VaultStore.CurrentSiteRules(_document).First(rule => rule.Origin == origin).SavedLoginIds;
            if (references.Contains(login.Id)) { SetStatus("That Vault login is already saved for this site."); return; }
            references.Add(login.Id); SaveDocument();
            logins.Items.Add(login);
            SetStatus("Saved a Vault login reference for " + host + ".");
        }
        void Remove() {
            if (logins.SelectedItem is not BrowserSavedLogin login) { SetStatus("Choose a saved password to remove."); return; }
            if (!login.SiteRestricted) {
                if (new Prompt("Remove account record", "This is the account record called " + login.Label + ". It is not only attached to " + host + ".", "Password value is never shown; enter NO to keep it", "Remove account record", (_, text) => text.Trim().Equals("NO", StringComparison.OrdinalIgnoreCase)) { Owner = dialog }.ShowDialog() != true) { SetStatus("Account record kept."); return; }
                _document.Logins.Remove(login);
                foreach (var rule in VaultStore.CurrentSiteRules(_document)) rule.SavedLoginIds.Remove(login.Id);
            } else VaultStore.CurrentSiteRules(_document).First(rule => rule.Origin == origin).SavedLoginIds.Remove(login.Id);
            SaveDocument();
            logins.Items.Remove(login); SetStatus("Removed the saved password reference from " + host + ".");
        }

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        actions.Children.Add(Button("_Fill selected", "Fill the selected saved login after confirmation; ZalnoNo does not submit the form", (_, _) => Fill()));
        actions.Children.Add(Button("_Save for this site", "Save a reference to the selected Vault login for this exact site", (_, _) => Add()));
        actions.Children.Add(Button("_Remove from site", "Remove the selected saved-login reference from this site", (_, _) => Remove()));
        actions.Children.Add(Button("_Close", "Close saved passwords", (_, _) => dialog.Close()));
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);
        panel.Children.Add(logins);
        dialog.Content = panel;
        logins.MouseDoubleClick += (_, _) => Fill();
        logins.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Fill(); else if (e.Key == System.Windows.Input.Key.Delete) Remove(); };
        dialog.Loaded += (_, _) => { if (HighContrastEnabled) ApplyHighContrast(dialog, _document); foreach (var login in VaultStore.CurrentLogins(_document).Where(login => login.SiteRestricted && login.SiteFilter is { } site && SavedSiteMatchesOrigin(site, origin))) logins.Items.Add(login); };
        dialog.Closed += async (_, _) => {
            if (!filled) {
                if (priorFocus is UIElement element) element.Focus();
                await core.ExecuteScriptAsync("document.querySelectorAll('[data-zalnono-vault-password]').forEach(input => {input.value='';input.removeAttribute('data-zalnono-vault-password');});");
            }
        };
        dialog.ShowDialog();
    }

    private static bool SavedSiteMatchesOrigin(string site, string origin) {
        static string Host(Uri uri) { var host = uri.Host.TrimEnd('.').ToLowerInvariant(); return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host; }
        var value = (site ?? "").Trim();
        if (value.Length == 0) return false;
        if (!value.Contains("://")) value = "https://" + value;
        if (!Uri.TryCreate(value, UriKind.Absolute, out var saved) || saved.Scheme is not ("http" or "https")) return false;
        return Uri.TryCreate(origin, UriKind.Absolute, out var page) && string.Equals(saved.Scheme, page.Scheme, StringComparison.Ordinal) && Host(saved) == Host(page) && saved.Port == page.Port;
    }

    private static bool TryCurrentOrigin(CoreWebView2 core, out string origin, out string host) {
        origin = ""; host = "";
        if (!Uri.TryCreate(core.Source, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return false;
        origin = uri.GetLeftPart(UriPartial.Authority); host = uri.Host;
        return true;
    }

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

    private static async Task<string> FillLoginAsync(CoreWebView2 core, string username, string password, string expectedOrigin) {
        // Serialize every value before it is embedded. Never construct HTML or JavaScript
        // from a site name, username, password, or saved filter by string concatenation.
        try {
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
        """), (JsonSerializerOptions?)null);
        return result ?? "no-password";
        } catch {
            return "no-password";
        }
    }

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

    private void ShowDownloads() {
        var dialog = DismissibleDialog("ZalnoNo Browser downloads", 760, 470); var panel = new DockPanel { Margin = new Thickness(12) };
        var list = new ListBox();
        AutomationProperties.SetName(list, "Browser downloads");
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        RoutedEventHandler refresh = (_, _) => { _downloads.ForEach(download => download.Refresh()); list.Items.Refresh(); };
        RoutedEventHandler cancel = (_, _) => { if (list.SelectedItem is BrowserDownload download) { download.Cancel(); list.Items.Refresh(); SetStatus("Cancel requested for " + download.Name + "."); } };
        actions.Children.Add(Button("_Refresh", "Refresh download status", refresh));
        actions.Children.Add(Button("_Cancel download", "Cancel the selected active download", cancel));
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);
        panel.Children.Add(list);
        dialog.Content = panel;
        list.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) refresh(list, new RoutedEventArgs()); else if (e.Key == System.Windows.Input.Key.Delete) cancel(list, new RoutedEventArgs()); };
        dialog.Loaded += (_, _) => { _downloads.ForEach(download => download.Refresh()); _downloads.ForEach(download => list.Items.Add(download)); if (HighContrastEnabled) ApplyHighContrast(dialog, _document); };
        dialog.ShowDialog();
    }

    private void ChangeZoom(double amount) {
        var web = ActiveBrowser();
        if (web?.CoreWebView2 == null) { SetStatus("Open a web page before changing zoom."); return; }
        web.ZoomFactor = Math.Clamp(web.ZoomFactor + amount, .25, 5);
        SetStatus($"Page zoom: {Math.Round(web.ZoomFactor * 100)} percent.");
    }

    private void ResetZoom() {
        var web = ActiveBrowser();
        if (web?.CoreWebView2 == null) { SetStatus("Open a web page before changing zoom."); return; }
        web.ZoomFactor = _document.Session.DefaultZoomPercent / 100d;
        SetStatus($"Page zoom reset to {_document.Session.DefaultZoomPercent} percent.");
    }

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
            var result = await core.ExecuteScriptAsync($"window.find({JsonSerializer.Serialize(text)}, false, {backwards.ToString().ToLowerInvariant()}, true, false, false, false);");
            SetStatus(result == "true" ? "Found " + text + "." : "No match for " + text + ".");
        } catch (Exception ex) { SetStatus("Find in page could not run: " + ex.Message); }
    }


    private async Task ShowReaderModeAsync() {
        var core = ActiveBrowser()?.CoreWebView2;
        if (core == null) { SetStatus("Open a web page before using reader mode."); return; }
        try {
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
            var extracted = JsonSerializer.Deserialize<List<ReaderBlock>>(json) ?? [];
            if (extracted.Sum(block => block.Text?.Length ?? 0) < 40) { SetStatus("Reader mode could not find enough readable text on this page."); return; }
            const int readerLimit = 250000;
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
                var level = block.HeadingLevel == 0 ? 0 : Math.Clamp(Math.Max(2, block.HeadingLevel + 1), 2, Math.Min(6, currentHeadingLevel + 1));
                var text = new TextBlock { Text = block.Text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, level > 0 ? 12 : 0, 0, 8) };
                if (level > 0) {
                    text.FontWeight = FontWeights.SemiBold;
                    text.FontSize = level == 1 ? 20 : level == 2 ? 18 : level == 3 ? 16 : 14;
                    AutomationProperties.SetName(text, block.Text);
                    AutomationProperties.SetHeadingLevel(text, (AutomationHeadingLevel)level);
                    currentHeadingLevel = level;
                }
                body.Children.Add(text);
            }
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

    private void Print() {
        var core = ActiveBrowser()?.CoreWebView2;
        if (core == null) {
            SetStatus("Open a web page before printing.");
            return;
        }
        core.ShowPrintUI(CoreWebView2PrintDialogKind.Browser);
        SetStatus("Print dialog opened.");
    }

    private void RememberVisit(CoreWebView2 core) {
        if (_isPrivate) return;
        var url = core.Source;
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) return;
        var entry = _document.History.FirstOrDefault(entry => string.Equals(entry.Url, url, StringComparison.OrdinalIgnoreCase));
        if (entry == null) _document.History.Add(new BrowserHistoryEntry { Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? url : core.DocumentTitle, Url = url });
        else { entry.Title = string.IsNullOrWhiteSpace(core.DocumentTitle) ? entry.Title : core.DocumentTitle; entry.VisitedAt = DateTimeOffset.UtcNow; entry.VisitCount = Math.Min(entry.VisitCount + 1, 1000000); }
        if (_document.History.Count > 20000) _document.History.RemoveRange(0, _document.History.Count - 20000);
        SaveDocument();
    }

    private void RestoreSession() {
        if (!_document.Session.RestoreOnLaunch || _document.Session.OpenTabUrls.Count == 0) return;
        foreach (var url in _document.Session.OpenTabUrls.Take(200)) AddWebTab(url, false);
        SetStatus($"Restored {_document.Session.OpenTabUrls.Count} browser tabs from the ZalnoNo Vault.");
    }

}

/*
 * Builds the browser window's modal dialogs in code: downloads, find in page, tab groups, profile
 * switching, a single-line text prompt and homepage section layout. It also defines the download
 * wrapper that the downloads dialog lists. Each dialog is owned by the browser window and centred
 * on it. It fills its list and sets focus in ContentRendered, so the keyboard and screen reader
 * start on a populated control. The tab-group and homepage dialogs edit _document, then call
 * SaveDocument, and rebuild their list only when that returns true. PromptForText supplies names
 * for both new tab groups and new profiles.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ZalnoNo.Windows;

public sealed partial class BrowserWindow : Window
{
    private enum BrowserFocusArea
    {
        Chrome,
        Tabs,
        Content
    }

    private void ShowDownloads()
    {
        var dialog = new Window { Title = "Downloads", Owner = this, Width = 620, Height = 420, MinWidth = 420, MinHeight = 260, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanResize, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(7, 7, 7)) };
        var grid = new Grid { Margin = new Thickness(14) }; grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var downloads = new ListBox { Name = "DownloadsList", Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(18, 18, 18)) }; AutomationProperties.SetName(downloads, "Downloads");
        var stack = new StackPanel(); stack.Children.Add(Button("Refresh", (_, _) => RefreshDownloadsList(downloads))); stack.Children.Add(Button("Cancel selected download", (_, _) => CancelSelectedDownload(downloads))); stack.Children.Add(Button("Open downloads folder", (_, _) => OpenDownloadsFolder())); stack.Children.Add(Button("Close", (_, _) => dialog.Close()));
        Grid.SetRow(stack, 1); grid.Children.Add(downloads); grid.Children.Add(stack);
        dialog.Content = grid;
        downloads.KeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); };
        // Items are listed newest first, so selecting index 0 highlights the most recent download.
        dialog.ContentRendered += (_, _) => { RefreshDownloadsList(downloads); if (downloads.Items.Count > 0) downloads.SelectedIndex = 0; downloads.Focus(); };
        dialog.ShowDialog();
    }

    private void OpenDownloadsFolder()
    {
        // Downloads go to the browser profile's folder; before any page has started, that is the user's Downloads folder.
        var folder = _tabs.Items.OfType<TabItem>().Select(tab => (tab.Tag as Microsoft.Web.WebView2.Wpf.WebView2)?.CoreWebView2).FirstOrDefault(core => core is not null)?.Profile.DefaultDownloadFolderPath
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        // The folder is created first so the shell has something to open even before any download
        // has run. UseShellExecute is needed to open a folder path rather than run it as a
        // program. Any failure is reported in the status bar instead of being thrown.
        try { Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); SetStatus("Opened the downloads folder, " + folder + "."); }
        catch (Exception error) { SetStatus("The downloads folder could not be opened: " + error.Message); }
    }

    private void RefreshDownloadsList(ListBox downloads)
    {
        // The list is rebuilt from scratch, so any selection is lost and callers that need one
        // must set it again.
        downloads.Items.Clear();
        foreach (var item in _downloads.OrderByDescending(item => item.StartedAt))
        {
            // The wrapper reads its WebView2 operation only here, so without this call DisplayText
            // would keep the state from the previous refresh.
            item.Refresh();
            var row = new ListBoxItem { Content = item.DisplayText, Tag = item };
            AutomationProperties.SetName(row, item.DisplayText);
            downloads.Items.Add(row);
        }
    }

    private void CancelSelectedDownload(ListBox downloads)
    {
        // Nothing happens when no row is selected or when the download has already completed or
        // been interrupted.
        if (downloads.SelectedItem is not ListBoxItem row || row.Tag is not BrowserDownload item || item.IsFinished) return;
        // The list is rebuilt so the cancelled row shows its new state from the operation.
        item.Cancel(); RefreshDownloadsList(downloads); SetStatus("Cancelled download: " + item.Name + ".");
    }

    private async void FindOnPage(bool backwards)
    {
        var dialog = new Window { Title = backwards ? "Find previous in page" : "Find in page", Owner = this, Width = 460, Height = 150, MinWidth = 360, MinHeight = 130, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanResize, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(7, 7, 7)) };
        var grid = new Grid { Margin = new Thickness(14) }; grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var label = new TextBlock { Text = backwards ? "Search backwards" : "Text to find" }; grid.Children.Add(label);
        var input = new TextBox { Name = "TextToFind", MinWidth = 300, MinHeight = 30, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(18, 18, 18)) }; AutomationProperties.SetName(input, "Text to find"); Grid.SetRow(input, 1); grid.Children.Add(input);
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal }; var find = Button(backwards ? "Find previous" : "Find next", async (_, _) => await Search(backwards)); var findBackwards = Button("Find previous", async (_, _) => await Search(true)); var close = Button("Close", (_, _) => dialog.Close()); buttons.Children.Add(find); buttons.Children.Add(findBackwards); buttons.Children.Add(close); Grid.SetRow(buttons, 2); grid.Children.Add(buttons);
        dialog.Content = grid; close.IsCancel = true;
        // Enter searches in the dialog's own direction. Shift+Enter always searches backwards,
        // whatever the dialog was opened for.
        dialog.KeyDown += async (_, e) => { if (e.Key == Key.Enter) { await Search(backwards || Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)); e.Handled = true; } };
        dialog.ContentRendered += (_, _) => input.Focus();
        // ShowDialog blocks until the dialog closes, so searches run only from the button and key
        // handlers while it is open.
        dialog.ShowDialog();

        async Task Search(bool backwards)
        {
            // Surrounding whitespace is trimmed, and an empty result shows a hint instead of
            // starting a search.
            var needle = input.Text.Trim();
            if (needle.Length == 0) { SetStatus("Type text to find on this page."); return; }
            await FindOnPageAsync(needle, backwards);
        }
    }

    private void ShowTabGroups()
    {
        var dialog = new Window { Title = "Tab groups", Owner = this, Width = 620, Height = 430, MinWidth = 420, MinHeight = 280, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanResize, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(7, 7, 7)) };
        var grid = new Grid { Margin = new Thickness(14) }; grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var groups = new ListBox { Name = "TabGroupsList", Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(18, 18, 18)) }; AutomationProperties.SetName(groups, "Tab groups");
        // Groups are sorted by name using case-insensitive current-culture order. The accessible
        // name adds the tab count, and ", collapsed" when the group is collapsed.
        void Refresh() { groups.Items.Clear(); foreach (var group in _document.TabGroups.OrderBy(group => group.Name, StringComparer.CurrentCultureIgnoreCase)) { var item = new ListBoxItem { Content = group.Name, Tag = group }; AutomationProperties.SetName(item, $"{group.Name}, {group.TabUrls.Count} tabs{(group.Collapsed ? ", collapsed" : "")}"); groups.Items.Add(item); } }
        // Saving needs at least one open page URL and a non-blank name. A cancelled or blank
        // prompt returns null and aborts. A name that matches an existing group still adds a
        // separate group. Delete removes the selected group from the document before saving.
        var stack = new StackPanel(); stack.Children.Add(Button("Save current tabs", (_, _) => { var urls = CurrentTabUrls(); if (urls.Count == 0) { SetStatus("Open one or more web pages before saving a tab group."); return; } var name = PromptForText("Save tab group", "Tab group name", "New tab group"); if (name is null) return; _document.TabGroups.Add(new BrowserTabGroup { Name = name, TabUrls = urls }); if (SaveDocument()) { Refresh(); SetStatus($"Saved {urls.Count} tabs as {name}."); } })); stack.Children.Add(Button("Open selected", (_, _) => OpenSelected())); stack.Children.Add(Button("Delete selected", (_, _) => { if (groups.SelectedItem is not ListBoxItem row || row.Tag is not BrowserTabGroup group) return; _document.TabGroups.Remove(group); if (SaveDocument()) { Refresh(); SetStatus("Deleted tab group " + group.Name + "."); } }));
        Grid.SetRow(stack, 1); grid.Children.Add(groups); grid.Children.Add(stack); dialog.Content = grid;
        // Every URL in the group is opened through AddWebTab, and then the dialog closes.
        void OpenSelected() { if (groups.SelectedItem is not ListBoxItem row || row.Tag is not BrowserTabGroup group) return; foreach (var url in group.TabUrls) AddWebTab(url, true); SetStatus($"Opened {group.TabUrls.Count} tabs from {group.Name}."); dialog.Close(); }
        groups.MouseDoubleClick += (_, _) => OpenSelected(); groups.KeyDown += (_, e) => { if (e.Key == Key.Enter) { OpenSelected(); e.Handled = true; } else if (e.Key == Key.Escape) dialog.Close(); };
        dialog.ContentRendered += (_, _) => { Refresh(); if (groups.Items.Count > 0) groups.SelectedIndex = 0; groups.Focus(); };
        dialog.ShowDialog();
    }

    private void ShowProfiles()
    {
        // Holds the listed profiles paired with their vault item ids. Refresh replaces it, and
        // ContentRendered reads it to find the current profile's index.
        var available = new List<(string Id, BrowserVaultDocument Profile)>();
        var dialog = new Window { Title = "Switch browser profile", Owner = this, Width = 500, Height = 390, MinWidth = 390, MinHeight = 260, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanResize, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(7, 7, 7)) };
        var grid = new Grid { Margin = new Thickness(14) };
        grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var profiles = new ListBox { Name = "BrowserProfilesList", Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(18, 18, 18)) }; AutomationProperties.SetName(profiles, "Browser profiles");
        void Refresh()
        {
            available = new List<(string Id, BrowserVaultDocument Profile)>();
            // Only vault items that BrowserVaultDocument.TryRead accepts as a non-null profile are
            // listed; all other items are skipped.
            foreach (var item in _main.VaultItems())
                if (BrowserVaultDocument.TryRead(item.Item, out var profile) && profile is not null) available.Add((item.Id, profile));
            available = available.OrderBy(entry => entry.Profile.DisplayName, StringComparer.CurrentCultureIgnoreCase).ToList();
            profiles.Items.Clear();
            foreach (var profile in available)
            {
                var item = new ListBoxItem { Content = profile.Profile.DisplayName, Tag = profile }; AutomationProperties.SetName(item, profile.Profile.ProfileId == _document.ProfileId ? profile.Profile.DisplayName + ", current profile" : profile.Profile.DisplayName); profiles.Items.Add(item);
            }
        }
        void Switch()
        {
            // The tuple's element names are not part of its runtime type, so the Tag is matched as
            // ValueTuple and read through Item1 (vault id) and Item2 (profile). Choosing the
            // profile already in use does nothing.
            if (profiles.SelectedItem is not ListBoxItem { Tag: ValueTuple<string, BrowserVaultDocument> profile } || profile.Item2.ProfileId == _document.ProfileId) return;
            // SaveSession runs while _document still refers to the old profile. The tab strip is
            // then cleared and rebuilt with a homepage before the new profile's session is
            // restored.
            SaveSession(); _documentId = profile.Item1; _document = profile.Item2; _tabs.Items.Clear(); AddHomepage(); RestoreSession(); dialog.Close();
            // Focus and status are deferred through the dispatcher so they run after the closing
            // dialog has returned control to the browser window.
            Dispatcher.BeginInvoke(new Action(() => { FocusHomepageMain(); SetStatus("Switched to the " + profile.Item2.DisplayName + " browser profile."); }));
        }
        var stack = new StackPanel(); stack.Children.Add(Button("Switch profile", (_, _) => Switch())); stack.Children.Add(Button("New profile", (_, _) => {
            var name = PromptForText("New browser profile", "Profile name", "New profile"); if (name is null) return;
            // The new id is a GUID in "N" format, 32 hex digits without hyphens. The profile is
            // only saved to the vault, not switched to.
            var profile = BrowserVaultDocument.NewDefault(Guid.NewGuid().ToString("N"), name); profile.IsDefault = false;
            _main.SaveVaultItem(profile.ToVaultItem(), null);
            Refresh(); SetStatus("Created browser profile " + name + ". Select it and choose Switch profile.");
        }));
        Grid.SetRow(stack, 1); grid.Children.Add(profiles); grid.Children.Add(stack); dialog.Content = grid;
        profiles.MouseDoubleClick += (_, _) => Switch(); profiles.KeyDown += (_, e) => { if (e.Key == Key.Enter) { Switch(); e.Handled = true; } else if (e.Key == Key.Escape) dialog.Close(); };
        // FindIndex returns -1 when the current profile is not among the listed ones, and Math.Max
        // then falls back to the first row.
        dialog.ContentRendered += (_, _) => { Refresh(); profiles.SelectedIndex = Math.Max(0, available.FindIndex(profile => profile.Profile.ProfileId == _document.ProfileId)); profiles.Focus(); };
        dialog.ShowDialog();
    }

    private string? PromptForText(string title, string label, string initial)
    {
        var dialog = new Window { Title = title, Owner = this, Width = 460, MinWidth = 360, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(7, 7, 7)) };
        var panel = new StackPanel { Margin = new Thickness(14) };
        // MaxLength caps typed input at 80 characters.
        var input = new TextBox { Text = initial, MaxLength = 80, MinWidth = 300, MinHeight = 30, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(18, 18, 18)) };
        panel.Children.Add(AccessibleWindowParts.Label(label, input)); panel.Children.Add(input);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
        // IsDefault makes Enter press OK and IsCancel makes Escape press Cancel. Setting
        // DialogResult closes the modal window.
        var ok = Button("OK", (_, _) => dialog.DialogResult = true); ok.IsDefault = true;
        var cancel = Button("Cancel", (_, _) => dialog.DialogResult = false); cancel.IsCancel = true;
        buttons.Children.Add(ok); buttons.Children.Add(cancel); panel.Children.Add(buttons);
        dialog.Content = panel;
        // Selecting the initial text lets typing replace the suggested name outright.
        dialog.ContentRendered += (_, _) => { input.Focus(); input.SelectAll(); };
        if (dialog.ShowDialog() != true) return null;
        var text = input.Text.Trim();
        // Returns null both when the dialog is cancelled or closed and when the entry is blank
        // after trimming, so callers treat the two alike.
        return text.Length == 0 ? null : text;
    }

    private void ShowHomepageSections()
    {
        var dialog = new Window { Title = "Customize browser homepage", Owner = this, Width = 500, Height = 400, MinWidth = 360, MinHeight = 260, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.CanResize, Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(7, 7, 7)) };
        var grid = new Grid { Margin = new Thickness(14) }; grid.RowDefinitions.Add(new RowDefinition()); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var sections = new ListBox { Name = "HomepageSectionsList", Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromRgb(18, 18, 18)) }; AutomationProperties.SetName(sections, "Homepage sections");
        // List rows follow OrderedSections in order, so a row's SelectedIndex is also its index in
        // that list, which the move buttons rely on. Hidden state is checked with ordinal
        // comparison.
        void Refresh() { sections.Items.Clear(); foreach (var id in _document.Homepage.OrderedSections) { var hidden = _document.Homepage.HiddenSections.Contains(id, StringComparer.Ordinal); var item = new ListBoxItem { Content = HomepageSectionTitle(id), Tag = id }; AutomationProperties.SetName(item, HomepageSectionTitle(id) + ", " + (hidden ? "hidden" : "shown")); sections.Items.Add(item); } }
        // Clearing the items in Refresh drops the selection, so the index is captured first and
        // restored after the rebuild. The live homepage is refreshed only when the save succeeded.
        void Change(string status) { if (!SaveDocument()) return; var selected = sections.SelectedIndex; Refresh(); sections.SelectedIndex = selected; RefreshHomepage(); SetStatus(status); }
        // The move buttons swap the selected section with its neighbour. For example, with [a, b,
        // c] and c selected (index 2), Move earlier gives [a, c, b] and selects index 1. Index 0
        // or no selection is ignored when moving earlier, and the last index is ignored when
        // moving later. Show or hide toggles the section: if Remove finds nothing it adds the id
        // instead. The "help" section cannot be hidden. Reset replaces the whole layout with
        // BrowserHomepageLayout.Default.
        var stack = new StackPanel(); stack.Children.Add(Button("Move earlier", (_, _) => { var index = sections.SelectedIndex; if (index <= 0) return; (_document.Homepage.OrderedSections[index - 1], _document.Homepage.OrderedSections[index]) = (_document.Homepage.OrderedSections[index], _document.Homepage.OrderedSections[index - 1]); Change("Homepage section moved earlier."); sections.SelectedIndex = index - 1; })); stack.Children.Add(Button("Move later", (_, _) => { var index = sections.SelectedIndex; if (index < 0 || index >= _document.Homepage.OrderedSections.Count - 1) return; (_document.Homepage.OrderedSections[index + 1], _document.Homepage.OrderedSections[index]) = (_document.Homepage.OrderedSections[index], _document.Homepage.OrderedSections[index + 1]); Change("Homepage section moved later."); sections.SelectedIndex = index + 1; })); stack.Children.Add(Button("Show or hide selected", (_, _) => { if (sections.SelectedItem is not ListBoxItem item || item.Tag is not string id) return; if (id == "help") { SetStatus("Help and updates stays shown so homepage customization remains available."); return; } if (!_document.Homepage.HiddenSections.Remove(id)) _document.Homepage.HiddenSections.Add(id); Change(HomepageSectionTitle(id) + " homepage section " + (_document.Homepage.HiddenSections.Contains(id, StringComparer.Ordinal) ? "hidden" : "shown") + ".");})); stack.Children.Add(Button("Reset layout", (_, _) => { _document.Homepage = BrowserHomepageLayout.Default(); Change("Homepage sections restored to the default order."); sections.SelectedIndex = 0; }));
        Grid.SetRow(stack, 1); grid.Children.Add(sections); grid.Children.Add(stack); dialog.Content = grid;
        sections.KeyDown += (_, e) => { if (e.Key == Key.Escape) dialog.Close(); }; dialog.ContentRendered += (_, _) => { Refresh(); sections.SelectedIndex = 0; sections.Focus(); };
        dialog.ShowDialog();
    }
}

/// <summary>
/// Wraps a WebView2 download operation with text for the downloads list. Until Refresh is first
/// called, the properties keep their placeholder defaults.
/// </summary>
internal sealed class BrowserDownload
{
    private readonly Microsoft.Web.WebView2.Core.CoreWebView2DownloadOperation _operation;
    public bool IsFinished { get; private set; }
    public bool IsInterrupted { get; private set; }
    /// <summary>
    /// Set when the wrapper is constructed, in UTC, and used to order the downloads list newest
    /// first.
    /// </summary>
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public string Name { get; private set; } = "Download";
    public string Path { get; private set; } = "Default download folder";
    public string DisplayText { get; private set; } = "Download starting";
    public BrowserDownload(Microsoft.Web.WebView2.Core.CoreWebView2DownloadOperation operation) { _operation = operation; }
    public void Refresh()
    {
        Name = string.IsNullOrWhiteSpace(_operation.ResultFilePath) ? "Download" : System.IO.Path.GetFileName(_operation.ResultFilePath);
        Path = string.IsNullOrWhiteSpace(_operation.ResultFilePath) ? "Default download folder" : _operation.ResultFilePath;
        // Both Completed and Interrupted count as finished, while IsInterrupted separates a
        // failure from a normal finish.
        IsFinished = _operation.State is Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Completed or Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Interrupted;
        IsInterrupted = _operation.State == Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Interrupted;
        // When the total size is unknown this yields 0, and no percentage is shown.
        var total = _operation.TotalBytesToReceive.GetValueOrDefault();
        // For example, 500 of 2000 bytes gives 25 percent. The value is capped at 100, and
        // Math.Round uses its default to-even rounding, so 12.5 shows as 12.
        var percent = total > 0 ? ", " + System.Math.Min(100, Math.Round(_operation.BytesReceived * 100.0 / total)) + " percent" : "";
        var state = IsInterrupted ? "failed" : IsFinished ? "finished" : "in progress";
        // Produces text such as "file.zip, in progress, 25 percent, C:\path\file.zip", which also
        // becomes the row's accessible name.
        DisplayText = $"{Name}, {state}{percent}, {Path}";
    }
    public void Cancel() { _operation.Cancel(); }
}

internal sealed class ReaderBlock
{
    public string? Text { get; set; }

    public int HeadingLevel { get; set; }
}

/*
 * Shows a setup checklist as a list of rows and keeps it current without interrupting keyboard or
 * screen reader use. The constructor runs one synchronous Refresh and builds one row per item,
 * keyed by item id in _rows. After the window loads, a 2.5-second timer runs Evaluate off the UI
 * thread and applies any status changes. A 300-millisecond timer speaks the queued messages
 * through a polite live region. Both hold off until 1.5 seconds after the last key. Fix and skip
 * act on the selected row, and AllDone is raised once no item is Missing.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalnoNo.Windows;

/// <summary>
/// The setup checklist: every prerequisite ZalnoNo needs, in one list.
///
/// Each row is one item. Something that isn't done yet also has a 'Fix'
/// that either does it or opens what it needs, and can be skipped once the
/// user confirms.
///
/// It is polite about it. Arrowing along the list to read one item must not trigger
/// anything, so checking runs only in the background and changes are announced a
/// second and a half after the last key, never over the user mid-word. Every item is
/// named in words that stand alone, because a screen reader reads the list row by row.
/// </summary>
public sealed class SetupChecklistWindow : Window
{
    private readonly SetupChecklist _checklist;
    private readonly Action<string> _announce;
    private readonly ListBox _list;
    private readonly TextBox _details;
    private readonly TextBlock _liveRegion;
    private readonly Button _fix;
    private readonly Button _settingsButton;
    private readonly Button _skip;
    private readonly Button _close;
    private readonly DispatcherTimer _timer;
    private readonly DispatcherTimer _announceTimer;
    /// <summary>
    /// Maps item id to its row so that status changes can update the existing row in place. It is
    /// filled only in the constructor, so indexing it later with an id that was added to Items
    /// afterwards throws KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<string, ListBoxItem> _rows;
    /// <summary>
    /// Messages waiting to be spoken; FlushAnnouncements joins them, removes exact duplicates, and
    /// clears the list.
    /// </summary>
    private readonly List<string> _pendingAnnouncements;
    /// <summary>
    /// Starts at DateTime.MinValue, so nothing is held back before the user presses a first key.
    /// </summary>
    private DateTime _lastKeyAt;
    /// <summary>
    /// Stops two evaluations from overlapping, since both a timer tick and RunFix can start one.
    /// </summary>
    private bool _checking;

    /// <summary>Everything ZalnoNo needs is present or written off.</summary>
    public event Action? AllDone;

    public SetupChecklistWindow(SetupChecklist checklist, Action<string> announce)
    {
        _checklist = checklist;
        _announce = announce;
        _list = new ListBox { Margin = new Thickness(0, 0, 0, 8), MinHeight = 150 };
        _details = new TextBox { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Zero height and not focusable, so it stays in the automation tree without being seen or
        // reached with Tab; only its text and notifications matter.
        _liveRegion = new TextBlock { Height = 0, Focusable = false };
        _fix = new Button { Content = "_Fix it", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0) };
        _settingsButton = new Button { Content = "_Open settings", MinWidth = 110, Margin = new Thickness(0, 0, 8, 0), Visibility = Visibility.Collapsed };
        _skip = new Button { Content = "I understand, _skip", MinWidth = 140, Margin = new Thickness(0, 0, 8, 0) };
        _close = new Button { Content = "_Close", MinWidth = 90, IsCancel = true };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _announceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        _rows = new Dictionary<string, ListBoxItem>();
        _pendingAnnouncements = new List<string>();

        Title = "ZalnoNo setup checklist";
        Width = 680;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var root = new DockPanel { Margin = new Thickness(16) };
        var intro = new TextBlock
        {
            Text = "ZalnoNo needs each of these before other devices can control this computer. "
                + "Go through them one at a time. Press Enter on an item that's not done to fix it. "
                + "Each one turns to done by itself as soon as it's set up.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8)
        };
        DockPanel.SetDock(intro, Dock.Top);
        root.Children.Add(intro);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
        buttons.Children.Add(_fix);
        buttons.Children.Add(_settingsButton);
        buttons.Children.Add(_skip);
        buttons.Children.Add(_close);
        buttons.Children.Add(_liveRegion);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        AutomationProperties.SetName(_list, "Setup items");
        AutomationProperties.SetName(_details, "What to do");
        AutomationProperties.SetLiveSetting(_liveRegion, AutomationLiveSetting.Polite);
        DockPanel.SetDock(_list, Dock.Top);
        root.Children.Add(_list);
        root.Children.Add(_details);
        Content = root;

        // The first check is synchronous so the window opens already knowing, rather
        // than opening empty and filling itself in half a second later.
        _checklist.Refresh();
        foreach (var item in _checklist.Items)
        {
            // The Tag holds the item so that Selected can read it back from whichever row is
            // chosen.
            var row = new ListBoxItem { Tag = item };
            UpdateRow(row, item);
            _rows[item.Id] = row;
            _list.Items.Add(row);
        }

        _list.SelectionChanged += (_, _) => ShowSelected();
        _list.KeyDown += (_, e) =>
        {
            // Marked handled so that the same Enter press is not acted on again further along.
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                RunFix();
            }
        };
        // PreviewKeyDown tunnels down from the window, so a key pressed in any child control
        // counts as activity.
        PreviewKeyDown += (_, _) => _lastKeyAt = DateTime.UtcNow;
        _fix.Click += (_, _) => RunFix();
        _settingsButton.Click += (_, _) => _checklist.OpenRemoteDesktopSettings();
        _skip.Click += (_, _) => SkipSelected();
        _close.Click += (_, _) => Close();
        _timer.Tick += async (_, _) => await CheckInBackgroundAsync();
        _announceTimer.Tick += (_, _) => FlushAnnouncements();
        Loaded += (_, _) =>
        {
            // Prefers the first Missing item and otherwise falls back to the first item; if items
            // 1 and 2 are Done and item 3 is Missing, item 3 is selected.
            var first = _checklist.Items.FirstOrDefault(item => item.Status == SetupStatus.Missing) ?? _checklist.Items.FirstOrDefault();
            if (first is not null && _rows.TryGetValue(first.Id, out var row))
            {
                _list.SelectedItem = row;
                row.Focus();
            }

            _timer.Start();
            _announceTimer.Start();
            var missing = _checklist.Items.Count(item => item.Status == SetupStatus.Missing);

            // One announcement and no spoken heading, so the first key the user
            // presses is theirs and not speech about the list they land on.
            _announce(missing == 0
                ? "ZalnoNo setup checklist. Everything ZalnoNo needs is set up."
                : $"ZalnoNo setup checklist. {missing} item{(missing == 1 ? "" : "s")} not done.");
        };
        // Stops both timers so that no check or announcement fires after the window has gone.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _announceTimer.Stop();
        };
    }

    /// <summary>
    /// Null when nothing is selected or when the selected row's Tag is not a SetupItem.
    /// </summary>
    private SetupItem? Selected => _list.SelectedItem is ListBoxItem row ? row.Tag as SetupItem : null;

    private static string AccessibleName(SetupItem item)
    {
        return item.Status switch
        {
            SetupStatus.Done => $"{item.Name}: done",
            SetupStatus.NotNeeded => $"{item.Name}: not needed",
            SetupStatus.Skipped => $"{item.Name}: skipped, press Enter to fix",
            _ => $"{item.Name}: not done, press Enter to fix"
        };
    }

    private static void UpdateRow(ListBoxItem row, SetupItem item)
    {
        var name = AccessibleName(item);
        row.Content = name;
        AutomationProperties.SetName(row, name);
    }

    private async Task CheckInBackgroundAsync()
    {
        // Skips the check while the window is not the active one, for example while the user is in
        // a window that a fix opened.
        if (_checking || !IsActive)
        {
            return;
        }

        _checking = true;
        try
        {
            // Evaluate runs on the thread pool, and the await resumes on the dispatcher, so
            // ApplyChanges updates the rows on the UI thread.
            ApplyChanges(await Task.Run(_checklist.Evaluate));
        }
        finally
        {
            // Cleared even if Evaluate throws, so that later ticks can still check; the exception
            // itself passes on to whoever awaited this method.
            _checking = false;
        }
    }

    private void ApplyChanges(Dictionary<string, SetupStatus> statuses)
    {
        // Items whose id is missing from the result are left as they are.
        var changed = _checklist.Items.Where(item => statuses.TryGetValue(item.Id, out var status) && status != item.Status).ToList();
        // A key press in the last 1.5 seconds drops the whole batch rather than deferring it.
        // Item.Status stays unchanged, so the next evaluation finds the same changes again.
        if (changed.Count == 0 || DateTime.UtcNow - _lastKeyAt < TimeSpan.FromSeconds(1.5))
        {
            return;
        }

        foreach (var item in changed)
        {
            item.Status = statuses[item.Id];
            var row = _rows[item.Id];
            UpdateRow(row, item);

            // Not while the user has landed on it: finishing something in the next
            // window must not talk over the word they reached, and a screen
            // reader's focus can be the last thing to arrive after keyboard focus.
            if (!row.IsKeyboardFocused)
            {
                // Removes the hint, so "Audio: not done, press Enter to fix" is announced as
                // "Audio: not done".
                _pendingAnnouncements.Add(AccessibleName(item).Replace(", press Enter to fix", ""));
            }
        }

        // Selected can be null, and Contains then returns false, so the details are not redrawn.
        if (changed.Contains(Selected))
        {
            ShowSelected();
        }

        // Reached only when at least one status changed, so AllDone fires once for each such pass
        // that ends with nothing Missing.
        if (_checklist.Items.All(item => item.Status != SetupStatus.Missing))
        {
            _pendingAnnouncements.Add("Everything ZalnoNo needs is set up");
            AllDone?.Invoke();
        }
    }

    private void FlushAnnouncements()
    {
        // Unlike ApplyChanges, a key press only delays the queue; the messages are kept until the
        // quiet period has passed.
        if (_pendingAnnouncements.Count == 0 || DateTime.UtcNow - _lastKeyAt < TimeSpan.FromSeconds(1.5))
        {
            return;
        }

        // With the queue "A: done", "A: done" and "Everything ZalnoNo needs is set up", the result
        // is "A: done. Everything ZalnoNo needs is set up."
        var text = string.Join(". ", _pendingAnnouncements.Distinct()) + ".";
        _pendingAnnouncements.Clear();
        _liveRegion.Text = text;
        // Uses the existing peer or creates one; if neither exists, the text is still set but no
        // notification is raised.
        var peer = UIElementAutomationPeer.FromElement(_liveRegion) ?? UIElementAutomationPeer.CreatePeerForElement(_liveRegion);
        if (peer is null)
        {
            return;
        }

        // AutomationNotificationProcessing.All asks for every message to be spoken rather than
        // replaced by a newer one.
        peer.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.All, text, "ZalnoNoSetupStatus");
    }

    private void ShowSelected()
    {
        // With no selection, only the details are cleared; the buttons keep whatever state they
        // had before.
        if (Selected is not { } item)
        {
            _details.Text = "";
            return;
        }

        _details.Text = item.Status switch
        {
            SetupStatus.Done => $"{item.Name} is done.",
            SetupStatus.NotNeeded => $"{item.Name} isn't needed on this computer.",
            SetupStatus.Skipped => $"You skipped {item.Name}. {item.Why} Choose {item.FixLabel} to set it up after all.",
            _ => $"{item.Why} {item.Steps}"
        };
        _fix.Content = $"_{item.FixLabel}";
        // The is-pattern binds tighter than &&, so the button needs both a Fix and a status of
        // Missing or Skipped.
        _fix.IsEnabled = item.Fix is not null && item.Status is SetupStatus.Missing or SetupStatus.Skipped;
        _skip.IsEnabled = item.Status == SetupStatus.Missing;

        // The settings button is shown only for the item whose id is "remote-desktop".
        _settingsButton.Visibility = item.Id == "remote-desktop" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void RunFix()
    {
        // Repeats the button's rules because Enter on the list reaches this method without going
        // through the disabled button.
        if (Selected is not { Fix: not null } item || item.Status is SetupStatus.Done or SetupStatus.NotNeeded)
        {
            return;
        }

        try
        {
            item.Fix();
        }
        catch (Exception ex)
        {
            // A failed fix is spoken straight away together with the manual steps, and a check
            // still runs afterwards.
            _announce($"{item.Name} couldn't be fixed automatically: {ex.Message}. {item.Steps}");
        }

        // Starts a check at once instead of waiting for the timer; if the fix opened another
        // window, this returns early and a later tick picks up the change.
        _ = CheckInBackgroundAsync();
    }

    private void SkipSelected()
    {
        if (Selected is not { Status: SetupStatus.Missing } item)
        {
            return;
        }
        var confirm = MessageBox.Show(this,
            $"Skip {item.Name}? {item.Why} ZalnoNo will work without it, but not fully. You can set it up later from Help, Setup checklist.",
            "I understand, skip", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }

        // Every row is redrawn afterwards, not only the selected one, so any status that Skip
        // changed is shown.
        _checklist.Skip(item);
        foreach (var other in _checklist.Items)
        {
            UpdateRow(_rows[other.Id], other);
        }

        ShowSelected();
        // Queued even while the row has focus, unlike changes found by the background check.
        _pendingAnnouncements.Add($"{item.Name}: skipped");
        if (_checklist.Items.All(other => other.Status != SetupStatus.Missing))
        {
            _pendingAnnouncements.Add("Everything ZalnoNo needs is set up or skipped");
            AllDone?.Invoke();
        }
    }
}

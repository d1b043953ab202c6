/*
 * Builds a window for creating share links for this computer and managing the ones it already has,
 * all through IShareLinkService. The constructor lays out the form and, on Loaded, fills the list
 * from the service. Creating, toggling and revoking a link each run the service call through
 * BusyAsync, then refresh the list and report the result through Report. Report shows the text in
 * the status line and announces it. The list items carry their ShareLinkInfo in Tag, and every
 * action reads the current choice back through SelectedLink.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZalnoNo.CoreServices;

namespace ZalnoNo.Windows;

/// <summary>
/// Create and look after this computer's share links: permanent or time-limited, with an optional code
/// and with what the visitor can do. All screen-reader friendly.
/// </summary>
public sealed class ShareThisComputerWindow : Window
{
    /// <summary>
    /// Each Value is the tag that Selected returns. "permanent" is never sent to the service as a
    /// duration: CreateAsync turns it into the permanent flag and sends "24h" instead.
    /// </summary>
    static readonly (string Label, string Value)[] Durations = new[]
    {
        ("1 hour", "1h"), ("24 hours", "24h"), ("7 days", "7d"),
        ("Keep this link for this computer (it doesn't expire)", "permanent"),
    };

    /// <summary>
    /// Only "owner" turns on the code box and sends a typed code. "none" and "auto" send a null
    /// code.
    /// </summary>
    static readonly (string Label, string Value)[] CodeModes = new[]
    {
        ("No code", "none"), ("I'll give a code", "owner"), ("Make a code when someone connects", "auto"),
    };

    readonly IShareLinkService _service;
    readonly ComboBox _duration;
    readonly ComboBox _codeMode;
    readonly TextBox _codeBox;
    readonly TextBlock _codeLabel;
    readonly CheckBox _control;
    readonly CheckBox _dropIn;
    readonly CheckBox _chat;
    readonly CheckBox _files;
    readonly ListBox _links;
    readonly Button _togglePermanent;
    readonly TextBlock _status;
    /// <summary>
    /// Holds every button made by MakeButton, so BusyAsync can turn them all off at once. Close is
    /// built separately, so it stays usable while a call runs.
    /// </summary>
    readonly List<Button> _buttons = new();

    public ShareThisComputerWindow(IShareLinkService service)
    {
        _service = service;
        Title = "Share " + service.ComputerName;
        Width = 600;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var panel = new StackPanel { Margin = new Thickness(16) };

        var heading = new TextBlock { Text = "Share this computer", FontSize = 18, FontWeight = FontWeights.SemiBold };
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level1);
        panel.Children.Add(heading);
        panel.Children.Add(new TextBlock
        {
            Text = "Make a link someone can use to connect to " + service.ComputerName +
                   ". They open it in a web browser and choose Connect. You can turn a link off at any time.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
        });

        // Index 1 picks "24 hours" as the starting duration.
        _duration = Combo(Durations, 1);
        panel.Children.Add(AccessibleWindowParts.Label("How long the link works", _duration));
        panel.Children.Add(_duration);

        _codeMode = Combo(CodeModes, 0);
        panel.Children.Add(AccessibleWindowParts.Label("Code", _codeMode));
        panel.Children.Add(_codeMode);

        _codeBox = AccessibleWindowParts.CodeBox("The code you'll give them, 4 or 8 digits");
        _codeLabel = AccessibleWindowParts.Label("The code you'll give them, 4 or 8 digits", _codeBox);
        panel.Children.Add(_codeLabel);
        panel.Children.Add(_codeBox);
        // Subscribing and then calling once makes the box match the starting "No code" choice,
        // which leaves it disabled.
        _codeMode.SelectionChanged += (_, _) => UpdateCodeBox();
        UpdateCodeBox();

        var canDoHeading = new TextBlock { Text = "What they can do", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) };
        AutomationProperties.SetHeadingLevel(canDoHeading, AutomationHeadingLevel.Level2);
        panel.Children.Add(canDoHeading);
        _control = Check("Con_trol this computer", true);
        _dropIn = Check("_Drop in (listen only)", true);
        _chat = Check("C_hat", true);
        _files = Check("_File transfer", false);
        foreach (var check in new[] { _control, _dropIn, _chat, _files })
        {
            panel.Children.Add(check);
        }

        var create = MakeButton("_Create and copy link", () => CreateAsync());
        create.IsDefault = true;
        create.Margin = new Thickness(0, 12, 8, 8);
        panel.Children.Add(create);

        var linksHeading = new TextBlock { Text = "Links for this computer", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 14, 0, 4) };
        AutomationProperties.SetHeadingLevel(linksHeading, AutomationHeadingLevel.Level2);
        panel.Children.Add(linksHeading);
        _links = new ListBox
        {
            MinHeight = 90,
            MaxHeight = 180,
        };
        // With horizontal scrolling off, the wrapping TextBlock in each item wraps at the list's
        // width instead of growing past it.
        ScrollViewer.SetHorizontalScrollBarVisibility(_links, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(_links, "Links for this computer");
        _links.SelectionChanged += (_, _) => UpdateToggleText();
        panel.Children.Add(_links);

        var linkButtons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        linkButtons.Children.Add(MakeButton("Cop_y link", () => CopySelectedAsync()));
        _togglePermanent = MakeButton("Make _permanent", () => TogglePermanentAsync());
        linkButtons.Children.Add(_togglePermanent);
        linkButtons.Children.Add(MakeButton("_Revoke", () => RevokeSelectedAsync()));
        var close = new Button { Content = "Close", IsCancel = true, MinWidth = 90, Margin = new Thickness(0, 0, 8, 8) };
        close.Click += (_, _) => Close();
        linkButtons.Children.Add(close);
        panel.Children.Add(linkButtons);

        _status = ShareLinkStatus.Create();
        panel.Children.Add(_status);

        // Together with MaxHeight set to the work area, a window taller than the screen scrolls
        // instead of running off it. Focusable is false so Tab skips the viewer itself.
        var scroll = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Focusable = false };
        Content = scroll;
        MaxHeight = SystemParameters.WorkArea.Height;

        FocusManager.SetFocusedElement(this, _duration);
        // Only this first load announces list errors. The refreshes after an action pass false and
        // report their own outcome.
        Loaded += async (_, _) => await RefreshListAsync(announceErrors: true);
    }

    // --- building the window ------------------------------------------------

    static ComboBox Combo((string Label, string Value)[] items, int selected)
    {
        var box = new ComboBox { MinWidth = 320, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var (label, value) in items)
        {
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
        box.SelectedIndex = selected;
        return box;
    }

    static CheckBox Check(string label, bool on) => new()
    {
        Content = label,
        IsChecked = on,
        Margin = new Thickness(0, 4, 0, 0),
    };

    /// <summary>
    /// Registers the button in _buttons. The async click handler awaits the action, so an exception
    /// from it surfaces on the dispatcher.
    /// </summary>
    Button MakeButton(string text, Func<Task> action)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 110,
            Margin = new Thickness(0, 0, 8, 8),
            Padding = new Thickness(8, 2, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        button.Click += async (_, _) => await action();
        _buttons.Add(button);
        return button;
    }

    /// <summary>
    /// Returns "" when nothing is selected or the Tag isn't a string. "" matches no duration or
    /// code mode, so DurationWords treats it as "24 hours".
    /// </summary>
    static string Selected(ComboBox combo) =>
        (combo.SelectedItem as ComboBoxItem)?.Tag as string ?? "";

    void UpdateCodeBox()
    {
        var mine = Selected(_codeMode) == "owner";
        _codeBox.IsEnabled = mine;
        _codeLabel.Opacity = mine ? 1.0 : 0.6;
    }

    /// <summary>
    /// Null for the "No links yet" placeholder, because its Tag is never set. Copy, toggle and
    /// revoke then ask the user to choose or create a link.
    /// </summary>
    ShareLinkInfo? SelectedLink =>
        (_links.SelectedItem as ListBoxItem)?.Tag as ShareLinkInfo;

    void UpdateToggleText()
    {
        var link = SelectedLink;
        _togglePermanent.Content = link != null && link.Permanent
            ? "Make te_mporary (24 hours)"
            : "Make _permanent";
    }

    void Report(string message)
    {
        _status.Text = message;
        _service.AnnounceShareLinkResult(message);
    }

    /// <summary>
    /// Turns the buttons off for the length of one service call so a second click can't start
    /// another. The finally block turns them back on even when work throws, and the exception still
    /// reaches the caller.
    /// </summary>
    async Task<T> BusyAsync<T>(Func<Task<T>> work)
    {
        foreach (var button in _buttons)
        {
            button.IsEnabled = false;
        }
        try
        {
            return await work();
        }
        finally
        {
            foreach (var button in _buttons)
            {
                button.IsEnabled = true;
            }
        }
    }

    // --- create -------------------------------------------------------------

    async Task CreateAsync()
    {
        var duration = Selected(_duration);
        var codeMode = Selected(_codeMode);
        var code = _codeBox.Text.Trim();
        if (codeMode == "owner" && !DeviceCodeProtector.IsValid(code))
        {
            Report("Type a code of exactly 4 or 8 digits, or choose another code option.");
            _codeBox.Focus();
            return;
        }
        var permissions = new ShareLinkPermissions(
            _control.IsChecked == true, _dropIn.IsChecked == true, _chat.IsChecked == true, _files.IsChecked == true);
        // An empty permission list means no box was ticked, so focus goes back to the first check
        // box.
        if (permissions.ToList().Count == 0)
        {
            Report("Choose at least one thing they can do.");
            _control.Focus();
            return;
        }

        // For example, choosing "Keep this link…" calls CreateShareLinkAsync(true, "24h", …).
        // Choosing "7 days" calls it with (false, "7d", …).
        bool permanent = duration == "permanent";
        var (link, error) = await BusyAsync(() =>
            _service.CreateShareLinkAsync(permanent, permanent ? "24h" : duration, codeMode, codeMode == "owner" ? code : null, permissions));
        if (link == null)
        {
            Report(error ?? "The link couldn't be made.");
            return;
        }

        // Copies before refreshing the list, so the report can say whether the copy worked.
        var copied = TryCopy(link.Url);
        await RefreshListAsync(announceErrors: false, selectId: link.Id);
        // The owner's code is read back spaced digit by digit, so "1234" becomes "1 2 3 4". The
        // mode comes from the created link, but the digits come from the box.
        var codeNote = link.CodeMode switch
        {
            "owner" => " They'll need your code, " + string.Join(" ", code.ToCharArray()) + ".",
            "auto" => " When they connect, ZalnoNo tells you a code to read to them.",
            _ => "",
        };
        // Joins three parts into one message. For example, a copied 1-hour link reads "Link
        // created and copied. It works for 1 hour; it allows …", followed by the code note.
        Report(
            $"{(copied ? "Link created and copied" : "Link created, but it couldn't be copied; use Copy link")}. " +
            $"{(link.Permanent ? "It's this computer's permanent link" : "It works for " + DurationWords(duration))}; " +
            $"it allows {link.Permissions.DescribeForOwner()}.{codeNote}");
    }

    /// <summary>
    /// Only called for temporary links. Any value other than "1h" or "7d", including "24h", reads
    /// as "24 hours".
    /// </summary>
    static string DurationWords(string value) => value switch
    {
        "1h" => "1 hour",
        "7d" => "7 days",
        _ => "24 hours",
    };

    /// <summary>
    /// Tries up to three times and sleeps 60 ms after each exception. It blocks the UI thread for
    /// about 180 ms at most before giving up and returning false.
    /// </summary>
    static bool TryCopy(string text)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                Clipboard.SetText(text);
                return true;
            }
            catch (Exception)
            {
                System.Threading.Thread.Sleep(60);
            }
        }
        return false;
    }

    // --- list and items ------------------------------------------------------

    async Task RefreshListAsync(bool announceErrors, string? selectId = null)
    {
        // An explicit id wins. Otherwise the current choice is kept, so a refresh doesn't move the
        // user's place in the list.
        var keep = selectId ?? SelectedLink?.Id;
        var (links, error) = await _service.ListShareLinksAsync();
        // If loading fails, the old items stay as they were.
        if (links == null)
        {
            if (announceErrors)
            {
                Report(error ?? "The list of links couldn't be loaded.");
            }
            return;
        }

        _links.Items.Clear();
        // Sorting by descending bool puts permanent links first. The order within each group
        // follows the service's order.
        foreach (var link in links.OrderByDescending(l => l.Permanent))
        {
            var item = new ListBoxItem
            {
                Content = new TextBlock { Text = link.Summary, TextWrapping = TextWrapping.Wrap },
                Tag = link,
            };
            AutomationProperties.SetName(item, link.Summary);
            _links.Items.Add(item);
            if (link.Id == keep)
            {
                _links.SelectedItem = item;
            }
        }
        // The placeholder is disabled and has no Tag, so it can't be picked as a link.
        if (_links.Items.Count == 0)
        {
            var none = new ListBoxItem { Content = "No links yet", IsEnabled = false };
            AutomationProperties.SetName(none, "No links yet");
            _links.Items.Add(none);
        }
        else if (_links.SelectedItem == null)
        {
            // When the kept id is no longer in the list, for example after a revoke, the first
            // item is chosen instead.
            _links.SelectedIndex = 0;
        }
        // Brings the toggle button's wording in line with whatever ended up selected.
        UpdateToggleText();
    }

    async Task CopySelectedAsync()
    {
        var link = SelectedLink;
        if (link == null)
        {
            Report("There's no link to copy yet. Create one first.");
            return;
        }
        await Task.CompletedTask;
        Report(TryCopy(link.Url) ? "Copied. " + link.Summary + "." : "The link couldn't be copied. Try again.");
    }

    async Task TogglePermanentAsync()
    {
        var link = SelectedLink;
        if (link == null)
        {
            Report("Choose a link in the list first.");
            return;
        }
        // Asks for the opposite of the link's current state. Turning a permanent link temporary
        // gives it 24 hours, as the report says.
        var (updated, error) = await BusyAsync(() => _service.SetShareLinkPermanentAsync(link.Id, !link.Permanent));
        if (updated == null)
        {
            Report(error ?? "The link couldn't be changed.");
            return;
        }
        await RefreshListAsync(false, updated.Id);
        Report(updated.Permanent
            ? "It's now this computer's permanent link. The address stays the same."
            : "It's now a temporary link; it works for 24 hours.");
    }

    async Task RevokeSelectedAsync()
    {
        var link = SelectedLink;
        if (link == null)
        {
            Report("Choose a link in the list first.");
            return;
        }
        // No is the default button, so pressing Enter on this prompt doesn't revoke.
        var confirm = MessageBox.Show(
            this,
            "Revoke this link? It stops working at once, and anyone using it is disconnected.",
            "Revoke link",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question,
            MessageBoxResult.No);
        if (confirm != MessageBoxResult.Yes)
        {
            return;
        }
        var error = await BusyAsync(() => _service.RevokeShareLinkAsync(link.Id));
        if (error != null)
        {
            Report(error);
            return;
        }
        // With no selectId, keep falls back to the revoked link's id. That id is gone from the
        // list, so the first remaining link is selected.
        await RefreshListAsync(false, null);
        // Focuses the newly selected link. The disabled placeholder isn't focused, so the list
        // itself takes focus instead.
        if (_links.SelectedItem is ListBoxItem next && next.IsEnabled)
        {
            next.Focus();
        }
        else
        {
            _links.Focus();
        }
        // Waits 600 ms after moving focus, so the status message and announcement come after the
        // focus change.
        await Task.Delay(600);
        Report("Link revoked. It no longer works.");
    }
}

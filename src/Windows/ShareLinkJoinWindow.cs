using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalnoNo.Windows;

/// <summary>
/// Asks before connecting through a share link, asks for the link's code or the device code
/// when one is needed, and reports why it didn't work if it didn't.
/// </summary>
public sealed class ShareLinkJoinWindow : Window
{
    /// <summary>
    /// Called with the link's code and the device code, either of which may be null. Every retry
    /// sends both again.
    /// </summary>
    readonly Func<string?, string?, Task<ShareLinkJoinOutcome>> _join;
    readonly Action<string> _announce;

    readonly TextBox _codeBox;
    readonly TextBlock _codeLabel;
    readonly StackPanel _codePanel;
    readonly Button _connect;
    readonly TextBlock _status;
    /// <summary>
    /// ShowCodeFor sets this. When it is true, the typed digits are the device code; otherwise they
    /// are the link's code.
    /// </summary>
    bool _deviceCodeMode;

    /// <summary>
    /// This is kept across retries, so a link code typed earlier is still sent when the connection
    /// later asks for a device code.
    /// </summary>
    string? _linkCode;

    /// <summary>
    /// This is set only when a join succeeds, just before DialogResult becomes true, so read it
    /// only after that.
    /// </summary>
    public ShareLinkJoinOutcome Outcome { get; private set; } = null!;

    /// <summary>The code the link's owner gave, or null if they gave none or you won't type it.</summary>
    public string? LinkCode => _linkCode;

    /// <summary>The device code for the computer being connected to, or null if it has none, or you won't type it.</summary>
    public string? DeviceCode { get; private set; }

    public ShareLinkJoinWindow(
        string machineName,
        string question,
        Func<string?, string?, Task<ShareLinkJoinOutcome>> join,
        Action<string> announce,
        // If this is set, the connection already got as far as asking for something, so the first
        // question is the same code box the retries use, with the right label.
        ShareLinkJoinOutcome? startWith = null)
    {
        _join = join;
        _announce = announce;

        Title = "Connect to " + machineName;
        SizeToContent = SizeToContent.Height;
        Width = 520;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        AutomationProperties.SetName(this, question);

        var panel = new StackPanel { Margin = new Thickness(20) };

        panel.Children.Add(new SilentTextBlock
        {
            Text = question,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 8),
        });

        _codePanel = new StackPanel { Visibility = Visibility.Collapsed };
        _codeBox = AccessibleWindowParts.CodeBox("Code");
        _codeLabel = AccessibleWindowParts.Label("Code", _codeBox);
        _codePanel.Children.Add(_codeLabel);
        _codePanel.Children.Add(_codeBox);
        panel.Children.Add(_codePanel);

        _status = ShareLinkStatus.Create();
        panel.Children.Add(_status);

        _connect = new Button { Content = "_Connect", IsDefault = true, MinWidth = 100, Margin = new Thickness(0, 0, 8, 0) };
        _connect.Click += async (_, _) => await ConnectAsync();
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 90 };
        cancel.Click += (_, _) => DialogResult = false;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        buttons.Children.Add(_connect);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);

        Content = panel;

        // An outcome that doesn't ask for a code leaves the box hidden and puts focus on Connect.
        if (startWith != null && ShowCodeFor(startWith))
        {
            FocusManager.SetFocusedElement(this, _codeBox);
        }
        else
        {
            FocusManager.SetFocusedElement(this, _connect);
        }
    }

    /// <summary>
    /// Shows (or refreshes) the code box with the right wording. Returns false for an
    /// outcome that doesn't ask for a code, so the caller just announces it instead.
    /// </summary>
    bool ShowCodeFor(ShareLinkJoinOutcome outcome)
    {
        string label;
        switch (outcome.Reason)
        {
            case "code_required":
                _deviceCodeMode = false;
                label = outcome.CodeMode == "auto"
                    ? ShareLinkPermissions.Capitalize(outcome.OwnerName) + " will read you a code. Type it here, 6 digits"
                    : "Ask " + outcome.OwnerName + " for the code they give you. Type it here, 4 or 8 digits";
                break;
            case "device_code_required":
                _deviceCodeMode = true;
                label = "This computer is locked with a device code. Ask " + outcome.OwnerName + " for it. Device code, 4 or 8 digits";
                break;
            default:
                return false;
        }
        _codeLabel.Text = label;
        AutomationProperties.SetName(_codeBox, label);
        // Each new request starts with an empty box rather than the digits typed for the previous
        // question.
        _codeBox.Text = "";
        _codePanel.Visibility = Visibility.Visible;
        return true;
    }

    async Task ConnectAsync()
    {
        // This is null while the box is hidden, so a first try without a code sends no new code.
        var code = _codePanel.Visibility == Visibility.Visible ? _codeBox.Text.Trim() : null;
        // This accepts anything from 4 to 8 digits after trimming, so the labels' exact digit
        // counts are not checked here.
        if (code != null && (code.Length < 4 || code.Length > 8 || !code.All(char.IsDigit)))
        {
            Say("Type the code's digits first.");
            _codeBox.Focus();
            return;
        }
        if (_deviceCodeMode)
        {
            DeviceCode = code;
        }
        else if (code != null)
        {
            _linkCode = code;
        }
        // This blocks a second Connect while the join runs. The finally turns the button back on
        // even if the join throws.
        _connect.IsEnabled = false;
        ShareLinkJoinOutcome outcome;
        try
        {
            outcome = await _join(_linkCode, DeviceCode);
        }
        finally
        {
            _connect.IsEnabled = true;
        }
        if (outcome.Ok)
        {
            Outcome = outcome;
            DialogResult = true;
            return;
        }
        // The mode and label stay as they were, so the next try asks for the same code again.
        if (outcome.Reason == "wrong_code")
        {
            // The box still holds the wrong digits, so select them to make typing the right ones quick.
            Say(outcome.Message);
            _codeBox.Focus();
            _codeBox.SelectAll();
            return;
        }
        // An outcome that asks for a code shows the code box again with the right wording.
        if (ShowCodeFor(outcome))
        {
            _codeBox.Focus();
            return;
        }
        Say(outcome.Message);
    }

    /// <summary>
    /// The message is shown in the window and also passed to the announcer, so it is spoken as well
    /// as displayed.
    /// </summary>
    void Say(string message)
    {
        _status.Text = message;
        _announce(message);
    }
}

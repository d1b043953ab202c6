using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Controls;

namespace ZalnoNo.Windows;

/// <summary>Pieces every ZalnoNo window builds the same way, so screen readers hear them the same way.</summary>
internal static class AccessibleWindowParts
{
    /// <summary>Visible text that is also the control's name for screen readers.</summary>
    public static TextBlock Label(string text, Control target)
    {
        var label = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 4) };
        AutomationProperties.SetLabeledBy(target, label);
        AutomationProperties.SetName(target, text);
        return label;
    }

    /// <summary>A box for a 4 to 8 digit code.</summary>
    public static TextBox CodeBox(string name)
    {
        var box = new TextBox { MaxLength = 8, MinWidth = 160, HorizontalAlignment = HorizontalAlignment.Left };
        InputMethod.SetIsInputMethodEnabled(box, false);
        AutomationProperties.SetName(box, name);
        return box;
    }

    /// <summary>Shows the message and has screen readers say it.</summary>
    public static void Announce(TextBlock status, string message)
    {
        status.Text = message;
        var peer = UIElementAutomationPeer.FromElement(status) ?? UIElementAutomationPeer.CreatePeerForElement(status);
        peer?.RaiseNotificationEvent(AutomationNotificationKind.Other, AutomationNotificationProcessing.ImportantMostRecent, message, "ZalnoNoStatus");
    }
}

/*
 * Provides a text block hidden from UI Automation and a wrapping status text factory.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace ZalnoNo.Windows;

public sealed class SilentTextBlock : TextBlock
{
    /// <summary>
    /// Returning no peer hides this text from UI Automation clients.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => null!;
}

internal static class ShareLinkStatus
{
    public static TextBlock Create() => new()
    {
        Margin = new Thickness(0, 12, 0, 0),
        TextWrapping = TextWrapping.Wrap,
    };
}

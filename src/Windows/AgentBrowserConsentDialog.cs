/*
 * A WPF consent window that exposes the person's yes or no as the task Answer. The Allow and Don't
 * allow buttons record their choice, then close the window. Any other way the window ends,
 * including the one-minute timer, goes through Closed, which records false. Only the first result
 * recorded counts, so the close that follows a button click cannot change its answer.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace ZalnoNo.Windows;

/// <summary>Asks the person whether an agent may use a web browser. Closing the window, or a minute without an answer, counts as no.</summary>
public sealed class AgentBrowserConsentDialog : Window
{
    private readonly Button _deny;
    private readonly DispatcherTimer _timeout;
    public Task<bool> Answer => _answer.Task;

    /// <summary>
    /// A TaskCompletionSource completes once, and TrySetResult ignores later calls instead of
    /// throwing, which lets the buttons, the timer and Closed all try to answer.
    /// </summary>
    private readonly TaskCompletionSource<bool> _answer = new();

    public AgentBrowserConsentDialog(string agent, string reason)
    {
        // A null, empty or whitespace reason leaves out the whole "Reason given" sentence.
        string question = agent + ", an AI agent, wants to use a web browser on this computer. "
            + (string.IsNullOrWhiteSpace(reason) ? "" : "Reason given: " + reason + ". ")
            + "It opens a separate browser window with its own profile, not your usual one. You can stop it at any time with Control Alt Shift B. Allow it?";
        Title = agent + " wants to use the browser";
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;
        AutomationProperties.SetName(this, question);

        var text = new TextBlock { Text = question, TextWrapping = TextWrapping.Wrap, MaxWidth = 460, Margin = new Thickness(0, 0, 0, 16) };
        var allow = new Button { Content = "_Allow", MinWidth = 90, Margin = new Thickness(0, 0, 8, 0) };
        // Being both default and cancel button, Enter and Escape both pick no.
        _deny = new Button { Content = "_Don't allow", IsDefault = true, IsCancel = true, MinWidth = 90 };
        _timeout = new DispatcherTimer { Interval = System.TimeSpan.FromMinutes(1) };
        allow.Click += (_, _) => AnswerAndClose(true);
        _deny.Click += (_, _) => AnswerAndClose(false);
        // After Allow, this TrySetResult does nothing and Answer stays true.
        Closed += (_, _) => { _timeout.Stop(); _answer.TrySetResult(false); };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        buttons.Children.Add(allow);
        buttons.Children.Add(_deny);
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(text);
        content.Children.Add(buttons);
        Content = content;
        // Keyboard focus on the safe choice; dialog activation alone isn't enough.
        Loaded += (_, _) => Dispatcher.BeginInvoke(new System.Action(() => { _deny.Focus(); Keyboard.Focus(_deny); }),
            DispatcherPriority.Input);
        // The timer stops before closing so it cannot fire again.
        _timeout.Tick += (_, _) => { _timeout.Stop(); Close(); };
        _timeout.Start();
    }

    private void AnswerAndClose(bool allowed)
    {
        _answer.TrySetResult(allowed);
        Close();
    }
}

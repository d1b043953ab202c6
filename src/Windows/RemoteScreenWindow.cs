/*
 * Shows JPEG frames of a remote machine's screen in a window that does not take focus, and turns
 * clicks on the picture into positions relative to that screen. Callers push each frame through
 * ShowFrame. A left or right button release on the image is mapped to fractions from 0 to 1 of the
 * bitmap's width and height, then raised through PointerRequested with "left" or "right". The
 * window opens near the top-right of the work area, and ToggleFullScreen switches between a
 * borderless maximized view and a normal window.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalnoNo.Windows;

public sealed class RemoteScreenWindow : Window
{
    /// <summary>
    /// Uniform stretch letterboxes the frame inside the control, so Click has to subtract the empty
    /// bars before it scales a point.
    /// </summary>
    private readonly Image _image = new() { Stretch = Stretch.Uniform };
    private bool _fullScreen;
    private const int GwlExstyle = -20;
    private const int WsExNoactivate = 0x08000000;

    public event Action<double, double, string>? PointerRequested;

    public RemoteScreenWindow(string machineName)
    {
        SetMachine(machineName);
        var area = SystemParameters.WorkArea;
        Width = Math.Min(960, area.Width * 0.6);
        Height = Math.Min(600, area.Height * 0.6);
        ShowActivated = false;
        Focusable = false;
        Background = Brushes.Black;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Sits 10 units in from the right edge of the work area, but its left edge never moves
        // past the work area's left edge.
        Left = Math.Max(area.Left, area.Right - Width - 10);
        Top = area.Top + 10;
        _image.Focusable = false;
        Content = _image;
        _image.PreviewMouseLeftButtonUp += (_, e) => Click(e, "left");
        _image.PreviewMouseRightButtonUp += (_, e) => Click(e, "right");
        // The native handle exists only once SourceInitialized fires. Adding WS_EX_NOACTIVATE at
        // that point keeps a click on the window from activating it.
        SourceInitialized += (_, _) =>
        {
            var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            SetWindowLong(handle, GwlExstyle, GetWindowLong(handle, GwlExstyle) | WsExNoactivate);
        };
    }

    public void SetMachine(string machineName)
    {
        Title = $"Remote screen: {machineName}";
        AutomationProperties.SetName(this, Title);
        AutomationProperties.SetName(_image, $"Screen of {machineName}");
    }

    [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
    private static extern int GetWindowLong(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLong")]
    private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    public void ShowFrame(byte[] jpeg)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the MemoryStream is no longer needed.
        // Freeze makes the bitmap immutable.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(jpeg);
        bitmap.EndInit();
        bitmap.Freeze();
        _image.Source = bitmap;
    }

    public void ToggleFullScreen()
    {
        _fullScreen = !_fullScreen;
        WindowStyle = _fullScreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = _fullScreen ? WindowState.Maximized : WindowState.Normal;
    }

    private void Click(MouseButtonEventArgs e, string button)
    {
        // Nothing is raised before the first frame arrives or before layout gives the image a
        // size, which also keeps the divisions below from dividing by zero.
        if (_image.Source is not BitmapSource bitmap || _image.ActualWidth <= 0 || _image.ActualHeight <= 0)
        {
            return;
        }

        // For example, a 600x400 control showing a 1920x1080 frame gives ratio min(0.3125, 0.37) =
        // 0.3125. The picture is drawn 600x337.5 with a top bar of 31.25, so a click at (300, 200)
        // maps to (0.5, 0.5).
        var ratio = Math.Min(_image.ActualWidth / bitmap.PixelWidth, _image.ActualHeight / bitmap.PixelHeight);
        var width = bitmap.PixelWidth * ratio;
        var height = bitmap.PixelHeight * ratio;
        var left = (_image.ActualWidth - width) / 2;
        var top = (_image.ActualHeight - height) / 2;
        var point = e.GetPosition(_image);
        var x = (point.X - left) / width;
        var y = (point.Y - top) / height;
        // Clicks in the letterbox bars fall outside 0 to 1 and are ignored.
        if (x is < 0 or > 1 || y is < 0 or > 1)
        {
            return;
        }
        PointerRequested?.Invoke(x, y, button);
    }
}

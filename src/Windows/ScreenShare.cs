/*
 * Captures the Windows virtual desktop through GDI and encodes it as JPEG, and moves the cursor
 * and clicks for a remote pointer. CaptureJpeg copies the whole virtual screen into a memory
 * bitmap with BitBlt, wraps it as a WPF BitmapSource, scales it down when it is wider than
 * MaxWidth, and saves it at quality 70. Click turns fractions into pixels from the same system
 * metrics, so both work in one coordinate space spanning all monitors.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalnoNo.Windows;

/// <summary>This computer's screen for a session, and presses where the controller points. Windows only.</summary>
public static class ScreenShare
{
    /// <summary>
    /// GetSystemMetrics indices for the virtual screen's origin and size; the origin is negative
    /// when a monitor sits left of or above the primary one.
    /// </summary>
    const int SmXVirtualScreen = 76, SmYVirtualScreen = 77, SmCxVirtualScreen = 78, SmCyVirtualScreen = 79;
    /// <summary>
    /// SrcCopy copies pixels as they are; CaptureBlt also includes layered windows.
    /// </summary>
    const int SrcCopy = 0x00CC0020, CaptureBlt = 0x40000000;
    /// <summary>
    /// mouse_event button flags; each click sends a down and then an up.
    /// </summary>
    const uint LeftDown = 0x02, LeftUp = 0x04, RightDown = 0x08, RightUp = 0x10;
    const int MaxWidth = 1920;

    /// <summary>The whole virtual screen as a JPEG, at most 1920 pixels wide; null when it can't be had.</summary>
    public static byte[]? CaptureJpeg()
    {
        int left = GetSystemMetrics(SmXVirtualScreen), top = GetSystemMetrics(SmYVirtualScreen);
        int width = GetSystemMetrics(SmCxVirtualScreen), height = GetSystemMetrics(SmCyVirtualScreen);
        if (width <= 0 || height <= 0)
        {
            return null;
        }
        // The null window's DC covers the whole screen; it, the memory DC and the bitmap are all
        // released in finally.
        var screen = GetDC(IntPtr.Zero);
        var memory = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        // The previous object is kept so it can be put back before the bitmap is deleted.
        var old = SelectObject(memory, bitmap);
        try
        {
            if (!BitBlt(memory, 0, 0, width, height, screen, left, top, SrcCopy | CaptureBlt))
            {
                // The finally block still releases every handle on this early return.
                return null;
            }
            // Takes the bitmap back out of the memory DC before WPF reads it.
            SelectObject(memory, old);
            BitmapSource picture = Imaging.CreateBitmapSourceFromHBitmap(bitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            if (width > MaxWidth)
            {
                // The same factor on both axes keeps the aspect ratio: a 3840x1080 desktop scales
                // by 0.5 to 1920x540.
                picture = new TransformedBitmap(picture, new ScaleTransform((double)MaxWidth / width, (double)MaxWidth / width));
            }
            var encoder = new JpegBitmapEncoder { QualityLevel = 70 };
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using var stream = new MemoryStream();
            encoder.Save(stream);
            return stream.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            // Selecting old again is harmless after the earlier restore and covers the paths that
            // returned or threw before it.
            SelectObject(memory, old);
            DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    /// <summary>Presses and lets go of <paramref name="button"/> at (x, y), each 0..1 of the virtual screen.</summary>
    public static void Click(double x, double y, string button)
    {
        int left = GetSystemMetrics(SmXVirtualScreen), top = GetSystemMetrics(SmYVirtualScreen);
        int width = GetSystemMetrics(SmCxVirtualScreen), height = GetSystemMetrics(SmCyVirtualScreen);
        // Clamping keeps points on the screen, and scaling by size minus one puts 1.0 on the last
        // pixel: with left 0 and width 1920, x = 1 lands on 1919 and 0.5 on 959.
        SetCursorPos(left + (int)(Math.Clamp(x, 0, 1) * (width - 1)), top + (int)(Math.Clamp(y, 0, 1) * (height - 1)));
        // Any button other than "right" clicks the left button.
        var right = button == "right";
        mouse_event(right ? RightDown : LeftDown, 0, 0, 0, IntPtr.Zero);
        mouse_event(right ? RightUp : LeftUp, 0, 0, 0, IntPtr.Zero);
    }

    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr window, IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] static extern IntPtr CreateCompatibleBitmap(IntPtr dc, int width, int height);
    [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr thing);
    [DllImport("gdi32.dll")] static extern bool BitBlt(IntPtr target, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);
    [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr thing);
    [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern void mouse_event(uint flags, int dx, int dy, int data, IntPtr extra);
}

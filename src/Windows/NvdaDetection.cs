using System;
using System.Linq;

namespace ZalnoNo.Windows;

/// <summary>
/// Shared identification of NVDA, so every caller answers "is NVDA active?" the same way and a
/// new NVDA executable variant is taught to the detector once.
/// </summary>
internal static partial class NvdaDetection
{
    public static readonly string[] ProgramNames = { "nvda", "nvda_uiAccess", "nvda_noUIAccess" };
    private static readonly TimeSpan DeepScanInterval = TimeSpan.FromSeconds(10);
    private static readonly object Gate = new();
    private static DateTimeOffset _lastDeepScan = DateTimeOffset.MinValue;
    private static string? _deepScanPath;

    public static bool IsNvdaProgramName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;
        // Backslashes become slashes so the directory is stripped on any platform: "
        // C:\NVDA\nvda.EXE" gives "nvda".
        var bare = System.IO.Path.GetFileNameWithoutExtension(name.Trim().Replace('\\', '/'));
        return ProgramNames.Any(known =>
            string.Equals(known, bare, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsNvdaProductName(string? productName) =>
        string.Equals(productName?.Trim(), "NVDA", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether NVDA's add-on is connected or a running NVDA process is found.
    /// </summary>
    public static bool IsRunning(NvdaAddonBridge? addon = null)
    {
        if (addon?.IsConnected == true)
            return true;
        return RunningProcessPath() != null;
    }

    private static string? SafePath(System.Diagnostics.Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// Where a running NVDA's program lives: a process under one of NVDA's program names, or, looked
    /// for at most every <see cref="DeepScanInterval"/>, one whose program calls itself NVDA (a renamed
    /// copy). The name stands in for the path when that can't be read. Null when NVDA isn't running.
    /// </summary>
    private static string? RunningProcessPath()
    {
        foreach (var name in ProgramNames)
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(name);
            try
            {
                if (processes.Length > 0)
                    return SafePath(processes[0]) ?? processes[0].ProcessName;
            }
            finally
            {
                // Every returned process is disposed, including the one just read.
                foreach (var process in processes) process.Dispose();
            }
        }

        lock (Gate)
        {
            var now = DateTimeOffset.UtcNow;
            // Within ten seconds the last deep-scan result, null included, is returned without
            // rescanning.
            if (now - _lastDeepScan < DeepScanInterval)
                return _deepScanPath;
            // Stamping before the scan means other callers reuse the result instead of starting
            // another full scan.
            _lastDeepScan = now;
            _deepScanPath = null;
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                using (process)
                {
                    // After a match the loop continues rather than breaking, so every remaining
                    // process is still disposed.
                    if (_deepScanPath != null || SafePath(process) is not { } path)
                        continue;
                    try
                    {
                        // A program whose version info can't be read is skipped.
                        if (IsNvdaProductName(System.Diagnostics.FileVersionInfo.GetVersionInfo(path).ProductName))
                            _deepScanPath = path;
                    }
                    catch (System.IO.IOException)
                    {
                    }
                }
            }
            return _deepScanPath;
        }
    }
}

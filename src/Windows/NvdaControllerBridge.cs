/*
 * Reports whether NVDA is available and forwards speech, braille and cancel requests to it through
 * native calls, giving up quietly when it is not. Availability comes from the controller's own
 * test call, with a scan of known process names used when the library cannot be loaded or bound.
 * That answer is cached for two seconds under a lock, and a rejected send or a load failure clears
 * the cache so the next read checks again. The 32-bit or 64-bit import class is picked on every
 * call from the process bitness.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZalnoNo.Windows;

/// <summary>
/// Bridge to NVDA's controller client libraries. Speech, braille messages and speech
/// cancellation are sent through P/Invoke against nvdaControllerClient32.dll or
/// nvdaControllerClient64.dll, matching the bitness of the current process.
/// </summary>
internal sealed class NvdaControllerBridge
{
    private static readonly string[] NvdaProcessNames =
    {
        "nvda",
        "nvda_noUIAccess",
        "nvda_uiAccess",
        "nvda_slave",
    };

    /// <summary>
    /// Exposes the same array the fallback scan uses, typed as a read-only list.
    /// </summary>
    internal static IReadOnlyList<string> KnownProcessNames => NvdaProcessNames;
    private static readonly TimeSpan RunningCacheFor = TimeSpan.FromSeconds(2);
    private readonly object _runningGate = new();
    private bool _runningCached;
    /// <summary>
    /// MinValue makes the first read always check; ForgetRunningAnswer writes it back to force a
    /// fresh check.
    /// </summary>
    private DateTimeOffset _runningCheckedAt = DateTimeOffset.MinValue;

    public bool IsRunning
    {
        get
        {
            lock (_runningGate)
            {
                var now = DateTimeOffset.UtcNow;
                // Example: checked at 10.0 s, a read at 11.5 s returns the cached value; at 12.0 s
                // the gap equals two seconds, is not smaller, and a new check runs.
                if (now - _runningCheckedAt < RunningCacheFor)
                    return _runningCached;
                _runningCached = CheckRunning();
                _runningCheckedAt = now;
                return _runningCached;
            }
        }
    }

    public bool Speak(string text) => Send(text, false);
    public bool Braille(string text) => Send(text, true);
    public void CancelSpeech()
    {
        if (!IsRunning)
            return;
        try
        {
            // The native result is discarded, and any exception at all is swallowed here, unlike
            // Send, which catches only three types.
            _ = Environment.Is64BitProcess
                ? NvdaController64.nvdaController_cancelSpeech()
                : NvdaController32.nvdaController_cancelSpeech();
        }
        catch
        {
        }
    }

    private bool Send(string text, bool braille)
    {
        // Null, empty or whitespace-only text returns false without touching the native library.
        if (string.IsNullOrWhiteSpace(text) || !IsRunning)
            return false;

        try
        {
            // A zero return from the native call counts as accepted.
            var accepted = !Environment.Is64BitProcess
                ? (braille
                    ? NvdaController32.nvdaController_brailleMessage(text) == 0
                    : NvdaController32.nvdaController_speakText(text) == 0)
                : (braille
                    ? NvdaController64.nvdaController_brailleMessage(text) == 0
                    : NvdaController64.nvdaController_speakText(text) == 0);
            // A non-zero result may mean NVDA has stopped, so the cached answer is dropped rather
            // than left for up to two seconds.
            if (!accepted)
                ForgetRunningAnswer();
            return accepted;
        }
        catch (DllNotFoundException)
        {
            // A missing library, a missing export or a wrong-bitness image each clear the cache
            // and report failure; any other exception reaches the caller.
            ForgetRunningAnswer();
            return false;
        }
        catch (EntryPointNotFoundException)
        {
            ForgetRunningAnswer();
            return false;
        }
        catch (BadImageFormatException)
        {
            ForgetRunningAnswer();
            return false;
        }
    }

    private void ForgetRunningAnswer()
    {
        lock (_runningGate)
            _runningCheckedAt = DateTimeOffset.MinValue;
    }

    private static bool CheckRunning()
    {
        // Null means the controller could not be called at all; a non-zero test result is taken as
        // not running without any process scan.
        return ControllerSaysRunning() ?? AnyNvdaProcessRunning();
    }

    private static bool? ControllerSaysRunning()
    {
        try
        {
            return Environment.Is64BitProcess
                ? NvdaController64.nvdaController_testIfRunning() == 0
                : NvdaController32.nvdaController_testIfRunning() == 0;
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
        catch (BadImageFormatException)
        {
            return null;
        }
    }

    private static bool AnyNvdaProcessRunning()
    {
        // Stops at the first name with a matching process.
        foreach (var name in NvdaProcessNames)
            if (ProcessRunning(name))
                return true;
        return false;
    }

    /// <summary>
    /// Any exception from the lookup counts as not running, and the finally block disposes every
    /// returned Process on both paths.
    /// </summary>
    internal static bool ProcessRunning(string name)
    {
        Process[]? processes = null;
        try
        {
            processes = Process.GetProcessesByName(name);
            return processes.Length > 0;
        }
        catch
        {
            return false;
        }
        finally
        {
            if (processes != null)
                foreach (var process in processes)
                    process.Dispose();
        }
    }

    /// <summary>
    /// Text parameters use CharSet.Unicode, so strings go to the library as wide strings; the DLL
    /// is resolved on first call, which is why load failures surface as exceptions at the call
    /// sites above.
    /// </summary>
    private static class NvdaController32
    {
        [DllImport("nvdaControllerClient32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvdaController_testIfRunning();

        [DllImport("nvdaControllerClient32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int nvdaController_speakText(string text);

        [DllImport("nvdaControllerClient32.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvdaController_cancelSpeech();

        [DllImport("nvdaControllerClient32.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int nvdaController_brailleMessage(string text);
    }

    private static class NvdaController64
    {
        [DllImport("nvdaControllerClient64.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvdaController_testIfRunning();

        [DllImport("nvdaControllerClient64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int nvdaController_speakText(string text);

        [DllImport("nvdaControllerClient64.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nvdaController_cancelSpeech();

        [DllImport("nvdaControllerClient64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int nvdaController_brailleMessage(string text);
    }
}

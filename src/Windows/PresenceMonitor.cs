/*
 * Works out how present this machine's user is and who is connected to it through Remote Desktop,
 * both through Windows calls. SinceLastInput measures the time since the last keyboard or mouse
 * input, and StateFor turns that time into active, idle or away. RemoteDesktopSessions walks the
 * session list and keeps live sessions whose protocol query returns 2, using QueryShort and
 * QueryString. PresenceEntry formats one such fact as a display line.
 */
using System.Runtime.InteropServices;

namespace ZalnoNo.Windows;

/// <summary>Who is on which machine, how, and in what state.</summary>
public sealed record PresenceEntry(
    string Person,
    string PersonKind,
    string Machine,
    string MachineId,
    string Via,
    string State,
    long Since)
{
    /// <summary>One row per person, machine and way of connecting.</summary>
    public string Key => $"{Person}|{MachineId}|{Via}".ToLowerInvariant();

    /// <summary>
    /// The listening state comes first, then the browser case, then the general case. For example,
    /// State "idle" and an empty Via give "A is using PC, idle", with no "through" part.
    /// </summary>
    public string Text => State == "listening" ? $"{Person} is listening to {Machine} (Drop in)"
        : Via == "the browser" ? $"{Person} is using the browser on {Machine}, {State}"
        : $"{Person} is using {Machine}{(Via.Length > 0 ? " through " + Via : "")}, {State}";
}

/// <summary>What this machine is doing.</summary>
public static class PresenceMonitor
{
    /// <summary>Quiet this long counts as idle.</summary>
    public static readonly TimeSpan IdleAfter = TimeSpan.FromMinutes(2);
    /// <summary>Quiet this long counts as away.</summary>
    public static readonly TimeSpan AwayAfter = TimeSpan.FromMinutes(10);

    public static string StateFor(TimeSpan sinceInput, bool lockedOrAsleep)
    {
        // Locking or sleep means away whatever the input time. Both limits count as reached when
        // equal, so exactly 2:00 gives idle and 1:59 gives active.
        if (lockedOrAsleep || sinceInput >= AwayAfter) return "away";
        return sinceInput >= IdleAfter ? "idle" : "active";
    }

    public static TimeSpan SinceLastInput()
    {
        // Size must be filled in before the call, or the call fails.
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        // A failed call reads as zero quiet time, which StateFor reports as active.
        if (!GetLastInputInfo(ref info)) return TimeSpan.Zero;
        // The tick count wraps around. Taking the difference as int and casting it to uint still
        // gives the right elapsed milliseconds across a wrap.
        return TimeSpan.FromMilliseconds((uint)(Environment.TickCount - (int)info.Time));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);

    /// <summary>Someone connected to this machine over Remote Desktop.</summary>
    public sealed record RemoteDesktopSession(int SessionId, string User, string Client, bool Active);

    private const int WtsUserName = 5;
    private const int WtsClientName = 10;
    private const int WtsClientProtocolType = 16;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsSessionInfo
    {
        public int SessionId;
        public IntPtr WinStationName;
        public int State; // 0 active, 1 connected
    }

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSEnumerateSessions(
        IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(
        IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    /// <summary>Everyone on this machine through Remote Desktop right now.</summary>
    public static List<RemoteDesktopSession> RemoteDesktopSessions()
    {
        var result = new List<RemoteDesktopSession>();
        // If enumeration fails, nothing was allocated and the list comes back empty. Otherwise the
        // finally block frees the array once, after every entry has been read.
        if (!WTSEnumerateSessions(IntPtr.Zero, 0, 1, out var pointer, out var count)) return result;
        try
        {
            var size = Marshal.SizeOf<WtsSessionInfo>();
            for (var i = 0; i < count; i++)
            {
                // Entries sit back to back, so entry i starts at i times the struct size.
                var info = Marshal.PtrToStructure<WtsSessionInfo>(pointer + i * size);
                // The uint cast also drops negative states. Only state 0 counts as Active.
                if ((uint)info.State > 1) continue; // only live sessions
                if (QueryShort(info.SessionId, WtsClientProtocolType) != 2) continue; // 2 is RDP
                var user = QueryString(info.SessionId, WtsUserName);
                var client = QueryString(info.SessionId, WtsClientName);
                result.Add(new RemoteDesktopSession(info.SessionId,
                    string.IsNullOrWhiteSpace(user) ? "Someone" : user, client, info.State == 0));
            }
        }
        finally { WTSFreeMemory(pointer); }
        return result;
    }

    /// <summary>
    /// Returns an empty string on failure and frees the buffer after copying it out.
    /// </summary>
    private static string QueryString(int sessionId, int infoClass)
    {
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out _))
            return "";
        try { return Marshal.PtrToStringUni(buffer) ?? ""; }
        finally { WTSFreeMemory(buffer); }
    }

    private static int QueryShort(int sessionId, int infoClass)
    {
        // A failed query or a value under two bytes returns -1, which never equals 2, so that
        // session is skipped.
        if (!WTSQuerySessionInformation(IntPtr.Zero, sessionId, infoClass, out var buffer, out var bytes) ||
            bytes < 2)
            return -1;
        try { return Marshal.ReadInt16(buffer); }
        finally { WTSFreeMemory(buffer); }
    }
}

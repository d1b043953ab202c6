namespace ZalnoNo.Windows;

/// <summary>
/// Another remote-access tool that may be on this computer: how to recognise it, the processes
/// that run only while one of its sessions is live, the ports it listens on, and its hotkey.
/// </summary>
public sealed record RemoteToolInfo(
    string Id,
    string DisplayName,
    string[] ProcessNames,
    string[] SessionProcessNames,
    int[] Ports,
    string? Hotkey,
    bool DetectsLiveSession);

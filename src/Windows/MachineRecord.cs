namespace ZalnoNo.Windows;

/// <summary>One computer the relay knows.</summary>
public sealed record MachineRecord(string MachineId, string DisplayName, string Platform, bool IsOnline, bool IsThisDevice)
{
    public string DisplayNameForList => IsThisDevice ? DisplayName + " (this computer)" : DisplayName;
}

namespace ZalnoNo.Windows;

/// <summary>Where one setup checklist item stands.</summary>
public enum SetupStatus
{
    Missing,
    Done,
    Skipped,
    NotNeeded,
}

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace ZalnoNo.Windows;

/// <summary>
/// One step in the setup checklist.
/// </summary>
public sealed class SetupItem
{
    /// <summary>Stable key, used to remember a skip across launches. Never changes.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// The name shown to the user.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>One plain sentence: why this matters.</summary>
    public required string Why { get; init; }

    /// <summary>The steps to fix this by hand.</summary>
    public required string Steps { get; init; }

    /// <summary>Re-checks this step and returns where it stands right now.</summary>
    public required Func<SetupStatus> Check { get; init; }

    /// <summary>
    /// Fixes the step. Null if there is no automatic fix.
    /// </summary>
    public Action? Fix { get; init; }

    /// <summary>The label of the fix button.</summary>
    public string FixLabel { get; init; } = "Fix it";

    /// <summary>Whether this step applies to this computer for what the user chose to do.</summary>
    public bool NeededToHost { get; init; }
    /// <summary>
    /// Same as NeededToHost, but for controlling; the two flags are independent.
    /// </summary>
    public bool NeededToControl { get; init; }

    /// <summary>
    /// Starts as Missing, so an item reads as missing until a result is assigned here; Check does
    /// not update it by itself.
    /// </summary>
    public SetupStatus Status { get; set; } = SetupStatus.Missing;
    /// <summary>
    /// Every status not listed, Missing included, falls through to "missing".
    /// </summary>
    public string StatusText => Status switch
    {
        SetupStatus.Done => "done",
        SetupStatus.Skipped => "skipped",
        SetupStatus.NotNeeded => "not needed on this computer",
        _ => "missing",
    };

    /// <summary>
    /// Gives one line such as "Name: not needed on this computer".
    /// </summary>
    public override string ToString() => $"{Name}: {StatusText}";
}

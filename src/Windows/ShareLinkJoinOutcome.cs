/*
 * Turns the relay's link-join answer into a result with a sentence to show, filling in defaults
 * for missing fields and picking the message by reason code. Ok holds only when the answer's ok is
 * the JSON literal true, so "true" as a string or a missing field both count as failure.
 */
using System.Text.Json;

namespace ZalnoNo.Windows;

/// <summary>How a try to connect through a share link ended, from the relay's link-join answer.</summary>
public sealed record ShareLinkJoinOutcome(bool Ok, string Reason, string CodeMode, string OwnerName, string Message)
{
    public string? MachineId { get; init; }
    public string? MachineName { get; init; }

    public static ShareLinkJoinOutcome From(JsonElement answer)
    {
        // Unlike RelayClient.Text, gives "" rather than null for a missing or non-string field,
        // and it needs the element to be an object.
        static string Text(JsonElement e, string name) =>
            e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        var ok = answer.TryGetProperty("ok", out var okElement) && okElement.ValueKind == JsonValueKind.True;
        // A success has no reason; a failure takes reason first, then error, so the local offline
        // answer gives "offline".
        var reason = ok ? "" : Text(answer, "reason") is { Length: > 0 } r ? r : Text(answer, "error");
        // A missing owner name reads as "the owner" in every message.
        var owner = Text(answer, "ownerName") is { Length: > 0 } o ? o : "the owner";
        // MachineName keeps the raw, possibly empty, name; only the message falls back to "the
        // computer".
        var machine = Text(answer, "machineName");
        return new ShareLinkJoinOutcome(ok, reason, Text(answer, "codeMode") is { Length: > 0 } mode ? mode : "none", owner,
            MessageFor(ok, reason, owner, machine.Length > 0 ? machine : "the computer"))
        {
            MachineId = Text(answer, "machineId"),
            MachineName = machine,
        };
    }

    /// <summary>
    /// Unknown reasons are shown in brackets, and an empty reason as "no answer".
    /// </summary>
    static string MessageFor(bool ok, string reason, string owner, string machine) => ok
        ? "Connected to " + machine + "."
        : reason switch
        {
            "code_required" => "This link needs a code. Ask " + owner + " for it.",
            "wrong_code" => "That code isn't right. Check it with " + owner + " and type it again.",
            "device_code_required" => machine + " is locked with a device code. Ask " + owner + " for it.",
            "not_found" => "This link doesn't work any more. It may have been turned off. Ask " + owner + " for a new one.",
            "expired" => "This link has expired. Ask " + owner + " for a new one.",
            "offline" => machine + " isn't online right now, or ZalnoNo can't reach its relay. Try again later.",
            "refused" => machine + " didn't accept the connection.",
            _ => "The connection didn't work (" + (reason.Length > 0 ? reason : "no answer") + "). Try again.",
        };
}

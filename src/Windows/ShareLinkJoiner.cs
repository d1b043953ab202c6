/*
 * Reads relay answers for connecting to other computers. ShareLinkJoiner asks link-info to build
 * the question shown before connecting and link-join to connect. RelayDevices turns the machines
 * answer into MachineRecord values. RemoteConnect signs a connect request to one of the owner's
 * own computers and maps its failure reasons to sentences. Link failures take their wording from
 * ShareLinkJoinOutcome.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

/// <summary>Connecting to another computer through its share link.</summary>
public sealed class ShareLinkJoiner(RelayClient relay, string linkId)
{
    /// <summary>The computer's name and the question to ask before connecting; on failure, Error is a sentence.</summary>
    public async Task<(string MachineName, string Question, string? Error)> InfoAsync()
    {
        var answer = await relay.RequestAsync("link-info", new JsonObject { ["id"] = linkId });
        // Any error, offline included, gets the same wording a failed join would, so the guest
        // sees one set of messages.
        if (RelayClient.Error(answer) != null)
        {
            return ("", "", ShareLinkJoinOutcome.From(answer).Message);
        }
        var machine = RelayClient.Text(answer, "machineName") is { Length: > 0 } name ? name : "the computer";
        var owner = RelayClient.Text(answer, "ownerName");
        // With no owner name the question names only the machine, as in "Connect to Desk? You'll
        // be able to …".
        var whose = string.IsNullOrEmpty(owner) ? "" : ", " + owner + "'s computer";
        return (machine,
            "Connect to " + machine + whose + "? You'll be able to " + ShareLinkPermissions.From(answer).DescribeForGuest() + ".",
            null);
    }

    /// <summary>
    /// Null codes are sent as JSON null; the relay's answer says which code, if any, was needed.
    /// </summary>
    public async Task<ShareLinkJoinOutcome> JoinAsync(string? linkCode, string? deviceCode) =>
        ShareLinkJoinOutcome.From(await relay.RequestAsync("link-join", new JsonObject
        {
            ["id"] = linkId,
            ["code"] = linkCode,
            ["deviceCode"] = deviceCode,
        }));
}

public static class RelayDevices
{
    /// <summary>The relay's `machines` answer as records, this computer marked.</summary>
    public static List<MachineRecord> From(JsonElement answer, string thisMachineId)
    {
        var list = new List<MachineRecord>();
        // A missing or malformed list gives an empty list, the same as having no machines.
        if (!answer.TryGetProperty("machines", out var machines) || machines.ValueKind != JsonValueKind.Array)
        {
            return list;
        }
        foreach (var machine in machines.EnumerateArray())
        {
            // Entries without a machineId are skipped; a missing name falls back to the id.
            if (RelayClient.Text(machine, "machineId") is not { Length: > 0 } id)
            {
                continue;
            }
            list.Add(new MachineRecord(
                id,
                RelayClient.Text(machine, "name") ?? id,
                RelayClient.Text(machine, "platform") ?? "",
                machine.TryGetProperty("online", out var online) && online.ValueKind == JsonValueKind.True,
                id == thisMachineId));
        }
        return list;
    }
}

// Internal because BrowserHomepageConnectResult is.
internal static class RemoteConnect
{
    /// <summary>Asks to connect to one of the owner's own computers, with this computer's owner proof.</summary>
    public static async Task<BrowserHomepageConnectResult> ConnectAsync(RelayClient relay, MachineRecord device)
    {
        var name = device.DisplayName;
        // Made here instead of by RequestAsync because the owner proof is bound to this id, and
        // RequestAsync keeps a requestId it is given.
        var requestId = Guid.NewGuid().ToString("N");
        // Null means this computer holds no owner proof, so nothing is sent.
        if (OwnerTrust.Prove(requestId, relay.MachineId, device.MachineId) is not { } owned)
        {
            return new(false, "This computer isn't enrolled as its owner's yet, so it can't connect to " + name +
                ". Choose Make this computer mine in ZalnoNo first, then try again.");
        }
        var answer = await relay.RequestAsync("connect", new JsonObject
        {
            ["requestId"] = requestId,
            ["targetMachineId"] = device.MachineId,
            ["sourceMachineId"] = relay.MachineId,
            ["ownerProof"] = owned.Proof,
            ["ownerProofTimestamp"] = owned.Timestamp,
        });
        if (answer.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            return new(true, "Connecting to " + name + ".");
        }
        // Reason wins over error, so a local "offline" answer is used only when no reason came.
        var reason = RelayClient.Text(answer, "reason") is { Length: > 0 } r ? r : RelayClient.Error(answer) ?? "";
        return new(false, reason switch
        {
            "offline" => name + " isn't online right now, or ZalnoNo can't reach its relay. Try again later.",
            "refused" => name + " didn't accept the connection. It may not be enrolled to the same owner.",
            "not_found" => "The relay doesn't know " + name + " any more.",
            _ => "The connection to " + name + " didn't work (" + (reason.Length > 0 ? reason : "no answer") + "). Try again.",
        });
    }
}

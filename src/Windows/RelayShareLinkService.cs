/*
 * Manages this computer's share links by sending link-create, link-list, link-permanent and
 * link-revoke requests through the relay client. Each answer becomes a ShareLinkInfo or a sentence
 * to show. Relay error codes, including the local offline answer, pass through Sentence, and an
 * answer missing the expected link data gets the not-understood sentence. When a session host is
 * given, a revoke the relay accepts also ends the live sessions opened through that link.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalnoNo.CoreServices;

namespace ZalnoNo.Windows;

/// <summary>
/// Share this computer's links, kept by the relay. Every failure comes back as a sentence to show.
/// Revoking a link ends the sessions of <paramref name="sessions"/> that came through it.
/// </summary>
public sealed class RelayShareLinkService(RelayClient relay, string computerName, Action<string> announce, SessionHost? sessions = null) : IShareLinkService
{
    public string ComputerName => computerName;

    public void AnnounceShareLinkResult(string message) => announce(message);

    public async Task<(ShareLinkInfo? link, string? error)> CreateShareLinkAsync(bool permanent, string duration, string codeMode, string? code, ShareLinkPermissions permissions)
    {
        // A null code is sent as JSON null, not left out.
        var answer = await relay.RequestAsync("link-create", new JsonObject
        {
            ["permanent"] = permanent,
            ["duration"] = duration,
            ["codeMode"] = codeMode,
            ["code"] = code,
            ["permissions"] = JsonSerializer.SerializeToNode(permissions.ToPayload()),
        });
        return LinkOf(answer);
    }

    public async Task<(IReadOnlyList<ShareLinkInfo>? links, string? error)> ListShareLinksAsync()
    {
        var answer = await relay.RequestAsync("link-list");
        if (RelayClient.Error(answer) is { } error)
        {
            return (null, Sentence(error));
        }
        if (!answer.TryGetProperty("links", out var links) || links.ValueKind != JsonValueKind.Array)
        {
            // A success answer without a links array counts as unreadable, not as an empty list.
            return (null, Sentence(""));
        }
        // Entries that ShareLinkInfo.From can't read are dropped silently, so the list can be
        // shorter than the relay's.
        return (links.EnumerateArray().Select(Link).OfType<ShareLinkInfo>().ToList(), null);
    }

    public async Task<(ShareLinkInfo? link, string? error)> SetShareLinkPermanentAsync(string id, bool permanent) =>
        LinkOf(await relay.RequestAsync("link-permanent", new JsonObject { ["id"] = id, ["permanent"] = permanent }));

    public async Task<string?> RevokeShareLinkAsync(string id)
    {
        if (RelayClient.Error(await relay.RequestAsync("link-revoke", new JsonObject { ["id"] = id })) is { } error)
        {
            return Sentence(error);
        }
        // Sessions end only after the relay confirms the revoke; a failed revoke leaves them
        // running.
        if (sessions != null)
        {
            await sessions.EndLinkSessionsAsync(id);
        }
        return null;
    }

    static (ShareLinkInfo? link, string? error) LinkOf(JsonElement answer)
    {
        if (RelayClient.Error(answer) is { } error)
        {
            return (null, Sentence(error));
        }
        // Success without a readable link object gets the same sentence as an unreadable answer.
        return answer.TryGetProperty("link", out var json) && Link(json) is { } link ? (link, null) : (null, Sentence(""));
    }

    // The relay's own address for the link, or the public copy's when it gives none.
    static ShareLinkInfo? Link(JsonElement json)
    {
        var link = ShareLinkInfo.From(json);
        // Only a missing or empty url is filled in; a url the relay gives is kept.
        return link != null && string.IsNullOrEmpty(RelayClient.Text(json, "url"))
            ? link with { Url = SupportServer.PublicLinkUrl(link.Id) }
            : link;
    }

    /// <summary>
    /// The empty code stands for an answer that couldn't be read. Unknown codes are shown in
    /// brackets: "quota" gives "The relay couldn't do that (quota). Try again."
    /// </summary>
    static string Sentence(string error) => error switch
    {
        "offline" => "ZalnoNo can't reach its relay right now. Check the internet connection and try again.",
        "not_found" => "That link no longer exists. It may have been revoked.",
        "expired" => "That link has already expired.",
        "bad_request" => "The relay didn't accept that. Check the choices and try again.",
        "refused" => "The relay refused that.",
        "" => "The relay gave an answer ZalnoNo doesn't understand. Try again.",
        _ => "The relay couldn't do that (" + error + "). Try again.",
    };
}

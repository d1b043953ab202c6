/*
 * Builds a read-only view of one share link from a JSON object and turns it into display text.
 * From checks the id and fills defaults for missing or wrongly typed fields. The text properties
 * then combine those values into one Summary line.
 */
using System;
using System.Text.Json;

namespace ZalnoNo.Windows;

public sealed record ShareLinkInfo(
    string Id,
    string Url,
    bool Permanent,
    DateTimeOffset? ExpiresAt,
    string CodeMode,
    ShareLinkPermissions Permissions,
    int Uses,
    DateTimeOffset? LastUsedAt)
{
    /// <summary>
    /// Returns null when the element is not an object or has no string id; every other field is
    /// optional.
    /// </summary>
    public static ShareLinkInfo? From(JsonElement link)
    {
        if (link.ValueKind != JsonValueKind.Object
            || !link.TryGetProperty("id", out JsonElement id)
            || id.ValueKind != JsonValueKind.String)
            return null;
        string linkId = id.GetString()!;
        string? url = Text(link, "url");
        // A missing, blank or non-https url is replaced by one built from the id, so Url always
        // starts with https.
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = $"https://share.example/l/{linkId}";
        return new ShareLinkInfo(
            linkId,
            url,
            link.TryGetProperty("permanent", out JsonElement permanent) && permanent.ValueKind == JsonValueKind.True,
            Date(link, "expiresAt"),
            Text(link, "codeMode") ?? "none",
            ShareLinkPermissions.From(link, "permissions"),
            link.TryGetProperty("uses", out JsonElement uses) && uses.TryGetInt32(out int count) ? count : 0,
            Date(link, "lastUsedAt"));
    }

    public string LifetimeText => Permanent
        ? "permanent"
        : ExpiresAt is DateTimeOffset expires ? $"expires {expires.LocalDateTime:g}" : "temporary";

    /// <summary>
    /// Any mode other than owner or auto, including the "none" default, reads as no code.
    /// </summary>
    public string CodeText => CodeMode switch
    {
        "owner" => "your code",
        "auto" => "a code made when someone connects",
        _ => "no code",
    };

    /// <summary>
    /// With Uses of 1 the text ends "used 1 time"; 0 or 2 give "times".
    /// </summary>
    public string Summary

        => $"{(Permanent ? "Permanent link" : "Temporary link")}, {LifetimeText}, {CodeText}, allows {Permissions.DescribeForOwner()}, used {Uses} {(Uses == 1 ? "time" : "times")}";

    private static string? Text(JsonElement link, string name)
        => link.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    private static DateTimeOffset? Date(JsonElement link, string name)
    {
        if (!link.TryGetProperty(name, out JsonElement value))
            return null;
        // Numbers are read as Unix milliseconds, so 1000 is one second after the epoch. Strings
        // are parsed with the current culture, and any other kind gives null.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long milliseconds))
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds);
        return value.ValueKind == JsonValueKind.String && DateTimeOffset.TryParse(value.GetString(), out DateTimeOffset parsed)
            ? parsed
            : null;
    }
}

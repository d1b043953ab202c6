/*
 * Converts a browser profile (bookmarks, folders, history, tab groups, site rules, session and
 * privacy settings) into a vault item JSON object and reads it back. Both directions run Validate:
 * ToVaultItem validates before serializing, and TryRead deserializes and then validates. Validate
 * works in place. It trims required strings, replaces null lists and objects with empty or default
 * ones, and throws InvalidOperationException when a limit is broken, calling each child type's
 * Validate along the way. The child classes share the static Require and RequireUrl helpers for
 * their own checks.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

public sealed class BrowserVaultDocument
{
    public const string VaultItemType = "browser-profile";
    public const int CurrentSchema = 1;
    /// <summary>
    /// Writing and reading both use these options, so camelCase names such as "profileId" match in
    /// both directions.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = false };
    public int Schema { get; set; } = CurrentSchema;
    public string ProfileId { get; set; } = "default";
    public string DisplayName { get; set; } = "Personal";
    public bool IsDefault { get; set; } = true;
    public BrowserHomepageLayout Homepage { get; set; } = BrowserHomepageLayout.Default();
    public List<BrowserBookmarkFolder> BookmarkFolders { get; set; } = [];
    public List<BrowserBookmark> Bookmarks { get; set; } = [];
    public List<BrowserHistoryEntry> History { get; set; } = [];
    public List<BrowserTabGroup> TabGroups { get; set; } = [];
    public List<BrowserSiteRule> SiteRules { get; set; } = [];
    public List<string> ReadingList { get; set; } = [];
    public List<string> PinnedSites { get; set; } = [];
    public List<string> VaultLoginItemIds { get; set; } = [];
    public BrowserPrivacyPreferences Privacy { get; set; } = new();
    public BrowserSessionPreferences Session { get; set; } = new();
    /// <summary>
    /// IsDefault comes only from the ID, so NewDefault("work", "Work") gives IsDefault false.
    /// </summary>
    public static BrowserVaultDocument NewDefault(string profileId = "default", string displayName = "Personal") => new() { ProfileId = profileId, DisplayName = displayName, IsDefault = profileId == "default" };
    public JsonObject ToVaultItem()
    {
        // Validate also changes the document, so the trimmed strings and the empty lists that
        // replaced nulls are what get serialized; a profile that breaks a limit throws here and is
        // never stored.
        Validate();
        // The whole profile is stored as one nested node under fields.document, which is the exact
        // path TryRead looks for.
        return new JsonObject { ["type"] = VaultItemType, ["title"] = "ZalnoNo Browser — " + DisplayName, ["fields"] = new JsonObject { ["document"] = JsonSerializer.SerializeToNode(this, JsonOptions)! }, ["tags"] = new JsonArray("zalnono-browser", "profile") };
    }
    public static bool TryRead(JsonObject item, out BrowserVaultDocument? document)
    {
        document = null;
        // Returns false without deserializing when the type is not exactly "browser-profile" or
        // fields.document is missing or null.
        if ((string?)item["type"] != VaultItemType || item["fields"]?["document"] is not { } node) return false;
        // Validate reports bad data by throwing InvalidOperationException, and the catch below
        // turns that into a false result.
        try { document = JsonSerializer.Deserialize<BrowserVaultDocument>(node, JsonOptions); document?.Validate(); return document is not null; }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException) { return false; }
    }
    public void Validate()
    {
        // Any other schema number throws, whether it is higher or lower than CurrentSchema.
        if (Schema != CurrentSchema) throw new InvalidOperationException("This browser profile needs an ZalnoNo update before it can be opened.");
        // Require returns the trimmed text, so "  Work  " is stored as "Work", and a name that is
        // only whitespace throws.
        ProfileId = Require(ProfileId, 80, "profile ID"); DisplayName = Require(DisplayName, 80, "profile name");
        // An explicit JSON null leaves Homepage null, so the default layout is put in place before
        // it is validated.
        Homepage ??= BrowserHomepageLayout.Default(); Homepage.Validate();
        // Deserializing an explicit null leaves a list null; empty lists keep the Count checks and
        // loops below from dereferencing null.
        BookmarkFolders ??= []; Bookmarks ??= []; History ??= []; TabGroups ??= []; SiteRules ??= []; ReadingList ??= []; PinnedSites ??= []; VaultLoginItemIds ??= [];
        // Size limits are checked before any item is validated; ReadingList, PinnedSites and
        // VaultLoginItemIds have no count limit here.
        if (BookmarkFolders.Count > 1000 || Bookmarks.Count > 10000 || History.Count > 20000 || TabGroups.Count > 100 || SiteRules.Count > 10000) throw new InvalidOperationException("This browser profile has too many saved items.");
        // Folders are validated first so their IDs are already trimmed when uniqueness is checked
        // and the lookup set is built.
        foreach (var folder in BookmarkFolders) folder.Validate();
        if (BookmarkFolders.Select(folder => folder.Id).Distinct(StringComparer.Ordinal).Count() != BookmarkFolders.Count) throw new InvalidOperationException("Browser bookmark folder IDs must be unique.");
        var folderIds = BookmarkFolders.Select(folder => folder.Id).ToHashSet(StringComparer.Ordinal);
        // A null FolderId puts the bookmark at the top level; any other value must exactly match a
        // folder ID, with case mattering, because FolderId itself is not trimmed.
        foreach (var bookmark in Bookmarks) { bookmark.Validate(); if (bookmark.FolderId is not null && !folderIds.Contains(bookmark.FolderId)) throw new InvalidOperationException("A browser bookmark refers to a missing folder."); }
        foreach (var entry in History) entry.Validate();
        foreach (var group in TabGroups) group.Validate();
        foreach (var rule in SiteRules) rule.Validate();
        // Reading list and pinned entries are only checked, not trimmed or rewritten.
        RequireUrls(ReadingList, "reading list"); RequireUrls(PinnedSites, "pinned sites");
        // Privacy has no Validate and only gets a default when it is null; Session is checked for
        // zoom and tab limits.
        Privacy ??= new(); Session ??= new(); Session.Validate();
        // Login references are not trimmed; an ID that is blank or longer than 128 characters is
        // rejected.
        if (VaultLoginItemIds.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 128)) throw new InvalidOperationException("A browser login reference is invalid.");
        if (VaultLoginItemIds.Distinct(StringComparer.Ordinal).Count() != VaultLoginItemIds.Count) throw new InvalidOperationException("Browser login references must be unique.");
    }
    /// <summary>
    /// Length is measured after trimming and null counts as empty: with maximum 80, 81 characters
    /// throws and 80 passes.
    /// </summary>
    internal static string Require(string? value, int maximum, string description) { var text = value?.Trim() ?? ""; if (text.Length == 0 || text.Length > maximum) throw new InvalidOperationException("The " + description + " is invalid."); return text; }
    internal static void RequireUrl(string? value, string description) { if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https")) throw new InvalidOperationException("The " + description + " must be an http or https address."); }
    private static void RequireUrls(IEnumerable<string> values, string description) { foreach (var value in values) RequireUrl(value, description); }
}

public sealed class BrowserHomepageLayout
{
    /// <summary>
    /// The default order lists all seven allowed sections, so it passes Validate as it stands.
    /// </summary>
    public List<string> OrderedSections { get; set; } = ["getting-started","devices","services","privacy","browse","saved-sites","help"];
    public List<string> HiddenSections { get; set; } = [];
    public static BrowserHomepageLayout Default() => new();
    public void Validate()
    {
        var allowed = new HashSet<string>(["getting-started","devices","services","privacy","browse","saved-sites","help"], StringComparer.Ordinal);
        // The order must be a permutation of the seven allowed names: exactly seven entries, no
        // repeats, and every name known.
        if (OrderedSections.Count != allowed.Count || OrderedSections.Distinct(StringComparer.Ordinal).Count() != allowed.Count || OrderedSections.Any(x => !allowed.Contains(x))) throw new InvalidOperationException("The homepage section order is invalid.");
        // Hidden sections may be any set of allowed names without repeats, from none up to all
        // seven.
        if (HiddenSections.Any(x => !allowed.Contains(x)) || HiddenSections.Distinct(StringComparer.Ordinal).Count() != HiddenSections.Count) throw new InvalidOperationException("The hidden homepage sections are invalid.");
    }
}
/// <summary>
/// Only the ID, title, URL and FolderId length are checked here; Position is never range-checked,
/// and the containing document checks that the folder exists.
/// </summary>
public sealed class BrowserBookmark { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Title { get; set; } = ""; public string Url { get; set; } = ""; public string? FolderId { get; set; } public bool IsFavorite { get; set; } public int Position { get; set; } public void Validate() { Id = BrowserVaultDocument.Require(Id, 128, "bookmark ID"); Title = BrowserVaultDocument.Require(Title, 512, "bookmark title"); BrowserVaultDocument.RequireUrl(Url, "bookmark address"); if (FolderId is { Length: > 128 }) throw new InvalidOperationException("The bookmark folder is invalid."); } }
/// <summary>
/// Folder position must lie between 0 and 100000 inclusive.
/// </summary>
public sealed class BrowserBookmarkFolder { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Name { get; set; } = ""; public int Position { get; set; } public void Validate() { Id = BrowserVaultDocument.Require(Id, 128, "bookmark folder ID"); Name = BrowserVaultDocument.Require(Name, 120, "bookmark folder name"); if (Position is < 0 or > 100000) throw new InvalidOperationException("The bookmark folder position is invalid."); } }
/// <summary>
/// An unset VisitedAt (the default DateTimeOffset) is rejected, and VisitCount must lie between 1
/// and 1,000,000.
/// </summary>
public sealed class BrowserHistoryEntry { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Title { get; set; } = ""; public string Url { get; set; } = ""; public DateTimeOffset VisitedAt { get; set; } = DateTimeOffset.UtcNow; public int VisitCount { get; set; } = 1; public void Validate() { Id = BrowserVaultDocument.Require(Id, 128, "history ID"); Title = BrowserVaultDocument.Require(Title, 512, "history title"); BrowserVaultDocument.RequireUrl(Url, "history address"); if (VisitedAt == default || VisitCount is < 1 or > 1000000) throw new InvalidOperationException("A browser history entry is invalid."); } }
/// <summary>
/// A group may hold up to 200 tabs, and each tab URL must be http or https.
/// </summary>
public sealed class BrowserTabGroup { public string Id { get; set; } = Guid.NewGuid().ToString("N"); public string Name { get; set; } = ""; public bool Collapsed { get; set; } public List<string> TabUrls { get; set; } = []; public void Validate() { Id = BrowserVaultDocument.Require(Id, 128, "tab group ID"); Name = BrowserVaultDocument.Require(Name, 120, "tab group name"); if (TabUrls.Count > 200) throw new InvalidOperationException("A tab group has too many tabs."); foreach (var url in TabUrls) BrowserVaultDocument.RequireUrl(url, "tab address"); } }
public sealed class BrowserSiteRule
{
    public string Origin { get; set; } = "";
    public bool AllowPopups { get; set; }
    public bool AllowTrackers { get; set; }
    public bool AllowAutofill { get; set; } = true;
    public bool AllowAgent { get; set; }
    public string? PreferredEngine { get; set; }
    public string? EngineReason { get; set; }
    public List<string> VaultLoginItemIds { get; set; } = [];
    public Dictionary<string, string> Permissions { get; set; } = new(StringComparer.Ordinal);
    public void Validate()
    {
        if (!Uri.TryCreate(Origin, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || !string.Equals(Origin, uri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("A site rule has an invalid origin.");
        // A null engine means no preference; otherwise the value must be exactly "webkit" or
        // "chromium", with case mattering.
        if (PreferredEngine is not (null or "webkit" or "chromium")) throw new InvalidOperationException("A site rule has an invalid engine.");
        if (EngineReason is { Length: > 240 }) throw new InvalidOperationException("An engine reason is too long.");
        VaultLoginItemIds ??= [];
        // Per-site login IDs follow the same rules as the document-level list: not blank, at most
        // 128 characters, no exact duplicates.
        if (VaultLoginItemIds.Any(id => string.IsNullOrWhiteSpace(id) || id.Length > 128) || VaultLoginItemIds.Distinct(StringComparer.Ordinal).Count() != VaultLoginItemIds.Count) throw new InvalidOperationException("A site login reference is invalid.");
        Permissions ??= new(StringComparer.Ordinal);
        // At most 50 permissions are allowed. Keys may contain only letters or digits, so "camera"
        // passes and "geo-location" fails. Values must be exactly "allow" or "deny".
        if (Permissions.Count > 50 || Permissions.Any(permission => string.IsNullOrWhiteSpace(permission.Key) || permission.Key.Length > 80 || !permission.Key.All(character => char.IsLetterOrDigit(character)) || permission.Value is not ("allow" or "deny"))) throw new InvalidOperationException("A site permission is invalid.");
    }
}
/// <summary>
/// These flags have no validation; the document only replaces a null instance with these defaults.
/// </summary>
public sealed class BrowserPrivacyPreferences { public bool BlockTrackers { get; set; } = true; public bool BlockPopups { get; set; } = true; public bool SyncHistory { get; set; } public bool SyncSessions { get; set; } }
/// <summary>
/// Zoom must lie between 25 and 500 percent. At most 200 open tabs and 50 recently closed tabs are
/// kept, and every entry must be an http or https URL.
/// </summary>
public sealed class BrowserSessionPreferences { public bool RestoreOnLaunch { get; set; } = true; public int DefaultZoomPercent { get; set; } = 100; public List<string> OpenTabUrls { get; set; } = []; public List<string> RecentlyClosedTabUrls { get; set; } = []; public void Validate() { if (DefaultZoomPercent is < 25 or > 500) throw new InvalidOperationException("The default browser zoom is invalid."); OpenTabUrls ??= []; RecentlyClosedTabUrls ??= []; if (OpenTabUrls.Count > 200 || RecentlyClosedTabUrls.Count > 50) throw new InvalidOperationException("The browser session has too many tabs."); foreach (var url in OpenTabUrls) BrowserVaultDocument.RequireUrl(url, "open tab address"); foreach (var url in RecentlyClosedTabUrls) BrowserVaultDocument.RequireUrl(url, "closed tab address"); } }

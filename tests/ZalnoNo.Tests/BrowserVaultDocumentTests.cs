/*
 * Tests how a BrowserVaultDocument profile is stored as a vault item. ToVaultItem builds the item,
 * TryRead turns an item back into a document, and Validate enforces the profile's rules. Profile
 * builds one valid profile with a folder, a bookmark in that folder, a site rule and a pinned
 * site, which each test then reads back or spoils.
 */
using System.Text.Json.Nodes;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class BrowserVaultDocumentTests
{
    private static BrowserVaultDocument Profile() => new()
    {
        ProfileId = "work", DisplayName = "Work", IsDefault = false,
        BookmarkFolders = [new() { Id = "f1", Name = "News" }],
        Bookmarks = [new() { Id = "b1", Title = "Example", Url = "https://example.test/", FolderId = "f1" }],
        SiteRules = [new() { Origin = "https://example.test", Permissions = { ["camera"] = "deny" } }],
        PinnedSites = ["https://example.test/"],
    };

    [Fact]
    public void AProfileSurvivesTheVault()
    {
        var item = Profile().ToVaultItem();
        Assert.Equal("ZalnoNo Browser — Work", (string?)item["title"]);
        // Serializing and parsing again gives TryRead the item as plain JSON, not the node tree
        // ToVaultItem built.
        var reread = JsonNode.Parse(item.ToJsonString())!.AsObject();
        Assert.True(BrowserVaultDocument.TryRead(reread, out var document));
        Assert.Equal("work", document!.ProfileId);
        Assert.Equal("f1", document.Bookmarks.Single().FolderId);
        Assert.Equal("deny", document.SiteRules.Single().Permissions["camera"]);
    }

    [Theory]
    [InlineData("bad-address")]
    [InlineData("duplicate-folder")]
    [InlineData("missing-folder")]
    [InlineData("homepage-order")]
    [InlineData("site-origin")]
    [InlineData("site-permission")]
    public void ABrokenProfileIsRefusedAndNotRead(string fault)
    {
        var profile = Profile();
        Action spoil = fault switch
        {
            "bad-address" => () => profile.Bookmarks[0].Url = "ftp://example.test/",
            "duplicate-folder" => () => profile.BookmarkFolders.Add(new() { Id = "f1", Name = "More" }),
            "missing-folder" => () => profile.Bookmarks[0].FolderId = "gone",
            "homepage-order" => () => profile.Homepage.OrderedSections.Remove("help"),
            "site-origin" => () => profile.SiteRules[0].Origin = "https://example.test/page",
            _ => () => profile.SiteRules[0].Permissions["camera"] = "maybe",
        };
        // The item is built while the profile is still valid. After the spoiling, its document
        // field is replaced with the broken profile in camel case, so TryRead has to refuse the
        // same content that Validate rejects.
        var item = profile.ToVaultItem();
        spoil();
        Assert.Throws<InvalidOperationException>(profile.Validate);
        item["fields"]!["document"] = System.Text.Json.JsonSerializer.SerializeToNode(profile,
            new System.Text.Json.JsonSerializerOptions { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase });
        Assert.False(BrowserVaultDocument.TryRead(item, out _));
    }

    [Fact]
    public void AnotherKindOfItemIsNotAProfile()
    {
        var item = Profile().ToVaultItem();
        // Only the type field changes, so the refusal here depends on the item type alone.
        item["type"] = "login";
        Assert.False(BrowserVaultDocument.TryRead(item, out _));
    }
}

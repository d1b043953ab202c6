/*
 * Tests BrowserBookmarksImport.AddFrom, which reads a browser bookmark export in the Netscape HTML
 * format into a BrowserVaultDocument. It returns how many bookmarks and how many folders it added.
 * The shared Export string nests one folder inside another and mixes http and https links with
 * javascript: and place: links. Each imported document is then validated and round-tripped through
 * a vault item.
 */
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class BrowserImportTests
{
    // Shaped like the file Chrome and Firefox export, with a folder inside a folder.
    const string Export = """
        <!DOCTYPE NETSCAPE-Bookmark-file-1>
        <META HTTP-EQUIV="Content-Type" CONTENT="text/html; charset=UTF-8">
        <TITLE>Bookmarks</TITLE>
        <H1>Bookmarks</H1>
        <DL><p>
            <DT><H3 ADD_DATE="1700000000" PERSONAL_TOOLBAR_FOLDER="true">Bookmarks bar</H3>
            <DL><p>
                <DT><A HREF="https://news.example/?a=1&amp;b=2" ADD_DATE="1700000000">News &amp; weather</A>
                <DT><H3>Work</H3>
                <DL><p>
                    <DT><A HREF="https://work.example/">Work portal</A>
                    <DT><A HREF="javascript:alert(1)">Bookmarklet</A>
                </DL><p>
                <DT><A HREF="http://after.example/"></A>
            </DL><p>
            <DT><A HREF="place:sort=8">Recent tags</A>
            <DT><A HREF="https://loose.example/">Loose</A>
        </DL><p>
        """;

    [Fact]
    public void FoldersAndTheirHttpBookmarksAreAddedAndTheProfileStillValidates()
    {
        var document = BrowserVaultDocument.NewDefault();

        // Of the six links, only the four http or https ones are kept, and two folders are made.
        // Entities such as &amp; are decoded in both addresses and titles.
        Assert.Equal((4, 2), BrowserBookmarksImport.AddFrom(document, Export));

        Assert.Equal(["Bookmarks bar", "Work"], document.BookmarkFolders.Select(folder => folder.Name));
        string? FolderOf(string url) => document.BookmarkFolders.FirstOrDefault(folder => folder.Id == document.Bookmarks.Single(bookmark => bookmark.Url == url).FolderId)?.Name;
        Assert.Equal("Bookmarks bar", FolderOf("https://news.example/?a=1&b=2"));
        Assert.Equal("Work", FolderOf("https://work.example/"));
        // A link after the nested folder's closing DL goes back to the outer folder, and a link at
        // the top level gets no folder.
        Assert.Equal("Bookmarks bar", FolderOf("http://after.example/"));
        Assert.Null(FolderOf("https://loose.example/"));
        Assert.Equal("News & weather", document.Bookmarks[0].Title);
        // A bookmark whose link text is empty takes its address as its title.
        Assert.Equal("http://after.example/", document.Bookmarks[2].Title);
        document.Validate();
        Assert.True(BrowserVaultDocument.TryRead(document.ToVaultItem(), out var saved));
        Assert.Equal(4, saved!.Bookmarks.Count);
    }

    [Fact]
    public void ImportingAgainReusesFoldersAndSkipsSavedAddresses()
    {
        var document = BrowserVaultDocument.NewDefault();
        BrowserBookmarksImport.AddFrom(document, Export);

        // A folder name that differs only in case still matches the existing folder, and every
        // address is already saved, so nothing new is added.
        Assert.Equal((0, 0), BrowserBookmarksImport.AddFrom(document, Export.Replace("Work", "WORK")));
        Assert.Equal(4, document.Bookmarks.Count);
        Assert.Equal(2, document.BookmarkFolders.Count);
    }

    [Fact]
    public void OverlongNamesAreCutToWhatTheProfileAllows()
    {
        var document = BrowserVaultDocument.NewDefault();
        var html = $"<DL><DT><H3>{new string('f', 300)}</H3><DL><DT><A HREF=\"https://long.example/\">{new string('t', 900)}</A></DL></DL>";

        BrowserBookmarksImport.AddFrom(document, html);

        // Folder names are cut to 120 characters and titles to 512, so the 300- and 900-character
        // inputs still pass Validate.
        Assert.Equal(120, document.BookmarkFolders.Single().Name.Length);
        Assert.Equal(512, document.Bookmarks.Single().Title.Length);
        document.Validate();
    }
}

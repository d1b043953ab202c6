using System.Net;
using System.Text.RegularExpressions;

namespace ZalnoNo.Windows;

/// <summary>Reads the HTML bookmarks file that browsers export (the Netscape bookmark format) into a browser profile.</summary>
public static class BrowserBookmarksImport
{
    // A <DL> holds the items of the folder named by the <H3> just before it; each <A HREF> is a bookmark.
    static readonly Regex Token = new(@"<(?<close>/)?DL\b[^>]*>|<H3\b[^>]*>(?<folder>.*?)</H3\s*>|<A\b(?<attributes>[^>]*)>(?<title>.*?)</A\s*>", RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant);
    static readonly Regex Href = new(@"\bHREF\s*=\s*""(?<url>[^""]*)""", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    static readonly Regex Markup = new("<[^>]*>");

    /// <summary>Adds the export's folders and its http and https bookmarks to the document. A folder whose name the
    /// document already has is used again, and an address it already has is left out. Folders inside folders become
    /// folders of their own. Gives how many bookmarks and new folders were added.</summary>
    public static (int Bookmarks, int Folders) AddFrom(BrowserVaultDocument document, string html)
    {
        int bookmarks = 0, folders = 0;
        var known = document.Bookmarks.Select(bookmark => bookmark.Url).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var open = new Stack<string?>(); // the folder of each open <DL>, null for Unfiled
        string? named = null;
        foreach (Match token in Token.Matches(html))
        {
            var current = open.Count > 0 ? open.Peek() : null;
            if (token.Groups["folder"].Success)
            {
                var name = Text(token.Groups["folder"].Value, 120);
                var folder = document.BookmarkFolders.FirstOrDefault(folder => string.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase));
                if (folder is null && name.Length > 0 && document.BookmarkFolders.Count < 1000)
                {
                    document.BookmarkFolders.Add(folder = new BrowserBookmarkFolder { Name = name, Position = document.BookmarkFolders.Count });
                    folders++;
                }
                named = folder?.Id ?? current;
            }
            else if (token.Groups["attributes"].Success)
            {
                var url = WebUtility.HtmlDecode(Href.Match(token.Groups["attributes"].Value).Groups["url"].Value).Trim();
                if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || document.Bookmarks.Count >= 10000 || !known.Add(url)) continue;
                var title = Text(token.Groups["title"].Value, 512);
                document.Bookmarks.Add(new BrowserBookmark { Title = title.Length > 0 ? title : Text(url, 512), Url = url, FolderId = current, Position = document.Bookmarks.Count });
                bookmarks++;
            }
            else if (token.Groups["close"].Success) { if (open.Count > 0) open.Pop(); }
            else { open.Push(named ?? current); named = null; }
        }
        return (bookmarks, folders);
    }

    // The words of an HTML fragment, cut to what the document allows.
    static string Text(string html, int maximum)
    {
        var text = WebUtility.HtmlDecode(Markup.Replace(html, "")).Trim();
        return text.Length > maximum ? text[..maximum].TrimEnd() : text;
    }
}

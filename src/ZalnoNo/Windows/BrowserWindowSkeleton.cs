using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace ZalnoNo.Windows;

// SKELETON: signatures agreed for the helpers; bodies to be written, then this file deleted.
public sealed partial class BrowserWindow
{
    private sealed partial class gq
    {
        internal BrowserWindow bym = null!;
        internal Action<string> byo = null!;
        internal Action<BrowserBookmark?> byp = null!;
        internal ListBox saved = null!;
        internal Window chooser = null!;
    }

    void ShowProfiles() => throw new NotImplementedException();
    void CustomizeHomepage() => throw new NotImplementedException();
    void ShowBrowserHelp() => throw new NotImplementedException();
    void ShowBookmarks() => throw new NotImplementedException();
    void ShowReadingList() => throw new NotImplementedException();
    void ShowPrivacySettings() => throw new NotImplementedException();
    void ImportBrowserData() => throw new NotImplementedException();
    void OpenSelectedBookmark(Window chooser, ListBox list) => throw new NotImplementedException();
    void OpenSelectedHistory(Window chooser, ListBox list) => throw new NotImplementedException();
    string? ChooseBookmarkFolder(BrowserBookmark bookmark, out bool confirmed) => throw new NotImplementedException();
    internal void AddToReadingList() => throw new NotImplementedException();
    string? PromptForText(string title, string label, string initial) => throw new NotImplementedException();
    BrowserSiteRule? FindOrCreateSiteRule(string origin, bool create) => throw new NotImplementedException();
    void HandlePopupRequest(CoreWebView2NewWindowRequestedEventArgs args) => throw new NotImplementedException();
    void HandlePermissionRequest(CoreWebView2 core, CoreWebView2PermissionRequestedEventArgs args) => throw new NotImplementedException();
    void HandleResourceRequest(CoreWebView2 core, CoreWebView2WebResourceRequestedEventArgs args) => throw new NotImplementedException();
    void SaveSession() => throw new NotImplementedException();
    List<string> CurrentTabUrls() => throw new NotImplementedException();
    void CloseCurrentTab() => throw new NotImplementedException();
    void ReopenClosedTab() => throw new NotImplementedException();
    void RefreshHomepage() => throw new NotImplementedException();
    string HomepageSectionTitle(string id) => throw new NotImplementedException();
    void OpenDownloadsFolder() => throw new NotImplementedException();
    static bool HighContrastEnabled => throw new NotImplementedException();
    static void ApplyHighContrast(Window dialog, BrowserVaultDocument document) => throw new NotImplementedException();
    static bool IsVaultLoginItem((string Id, System.Text.Json.Nodes.JsonObject Item) entry) => throw new NotImplementedException();
    static string VaultItemTitle((string Id, System.Text.Json.Nodes.JsonObject Item) entry) => throw new NotImplementedException();
}

/*
 * Holds the state and event handlers for the browser window's bookmark, folder, page list,
 * history, reading list, site permission, saved login and download dialogs. Each handler class
 * keeps public fields for its dialog window, its list box and the owning BrowserWindow, and its
 * handlers read or change `owner._document`. Several of these dialogs share one pattern: on load
 * they select the first row and focus the list, and Enter or a double-click opens the selected
 * row's URL through `AddWebTab` and then closes the dialog. Edits are persisted with
 * `SaveDocument`, and the list is rebuilt with `Refresh` so that the rows match the document. The
 * saved-login flow matches Vault login items to the page origin. Before it fills a login, it
 * checks the site rule, the password, the user's confirmation, the Vault gate and that the page
 * origin has not changed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;

namespace ZalnoNo.Windows;

public sealed partial class BrowserWindow : Window
{
    private sealed partial class BookmarksChooser
    {
        /// <summary>
        /// Gives the bookmark's position in `BookmarkFolders`. It returns -1 both for an unfiled
        /// bookmark (null `FolderId`) and for a `FolderId` that no folder has, because `FindIndex`
        /// also returns -1 when nothing matches.
        /// </summary>
        internal int FolderIndex(BrowserBookmark bookmark)
        {
            if (bookmark.FolderId != null)
            {
                return owner._document.BookmarkFolders.FindIndex(folder => folder.Id == bookmark.FolderId);
            }
            return -1;
        }

        /// <summary>
        /// The status line and the announcement appear only when `SaveDocument` reports success. On
        /// failure the in-memory change stays in place and nothing is said here.
        /// </summary>
        internal void SaveAndAnnounce(string message)
        {
            if (owner.SaveDocument())
            {
                owner.SetStatus(message);
                announce(message);
            }
        }

        internal void OnSavedDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        internal void OnSavedKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OpenSelected();
                // Marking Enter handled keeps the key from routing on to other handlers after the
                // tab is opened.
                e.Handled = true;
            }
        }

        /// <summary>
        /// A cancelled or blank name does nothing. Names are compared without regard to case, so
        /// "Work" clashes with "work". The new folder's `Position` is the count before the add:
        /// with three folders, the new one gets `Position` 3.
        /// </summary>
        internal void OnNewFolder(object sender, RoutedEventArgs e)
        {
            string name = owner.PromptForText("New bookmark folder", "Folder name", "");
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            if (owner._document.BookmarkFolders.Any(folder => string.Equals(folder.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                announce("A bookmark folder named " + name + " already exists.");
                return;
            }
            owner._document.BookmarkFolders.Add(new BrowserBookmarkFolder { Name = name, Position = owner._document.BookmarkFolders.Count });
            SaveAndAnnounce("Bookmark folder " + name + " created.");
            // Passing null rebuilds the list without asking it to reselect a particular bookmark.
            refresh(null);
        }

        internal void OnMove(object sender, RoutedEventArgs e)
        {
            BrowserBookmark bookmark = (saved.SelectedItem as ListBoxItem)?.Tag as BrowserBookmark;
            if (bookmark == null)
            {
                announce("Select a saved site to move.");
                return;
            }
            // `confirmed` separates a cancelled choice from a confirmed choice whose id may be
            // null. Only a confirmed choice changes the bookmark.
            string folderId = owner.ChooseBookmarkFolder(bookmark, out bool confirmed);
            if (!confirmed)
            {
                return;
            }
            // A null or unknown `folderId` finds no folder, so the message names the destination
            // "Unfiled". `FolderId` is still set to the chosen value.
            BrowserBookmarkFolder folder = owner._document.BookmarkFolders.FirstOrDefault(item => item.Id == folderId);
            bookmark.FolderId = folderId;
            SaveAndAnnounce(bookmark.Title + " moved to " + (folder?.Name ?? "Unfiled") + ".");
            refresh(bookmark);
        }

        internal void OnToggleFavorite(object sender, RoutedEventArgs e)
        {
            BrowserBookmark bookmark = (saved.SelectedItem as ListBoxItem)?.Tag as BrowserBookmark;
            if (bookmark == null)
            {
                announce("Select a saved site to change its favourite status.");
                return;
            }
            // The message is built after the flip, so it describes the new state: a bookmark that
            // was not a favourite reads "added to favourites".
            bookmark.IsFavorite = !bookmark.IsFavorite;
            SaveAndAnnounce(bookmark.Title + " " + (bookmark.IsFavorite ? "added to" : "removed from") + " favourites.");
            refresh(bookmark);
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Selecting the first row and focusing the list lets keyboard users press Enter at
            // once.
            saved.SelectedIndex = 0;
            saved.Focus();
        }

        internal void OpenSelected()
        {
            // The row's `Tag` carries the bookmark. A row without one does nothing and leaves the
            // chooser open.
            BrowserBookmark bookmark = (saved.SelectedItem as ListBoxItem)?.Tag as BrowserBookmark;
            if (bookmark != null)
            {
                // Opening the page and closing the chooser are shared by double-click and Enter,
                // so both behave the same way.
                owner.AddWebTab(bookmark.Url, true);
                chooser.Close();
            }
        }
    }

    /// <summary>
    /// Records in `confirmed` whether the user accepted a folder, apart from `DialogResult`. OK,
    /// double-click and Enter set it, while Cancel leaves it false.
    /// </summary>
    private sealed class BookmarkFolderChooser
    {
        public BrowserBookmark bookmark;
        public bool confirmed;
        public Window chooser;
        public ListBox choices;

        /// <summary>
        /// Row tags hold folder ids. A null `FolderId` is compared as the empty string, so an
        /// unfiled bookmark matches a row whose `Tag` is "". The comparison is ordinal and
        /// case-sensitive.
        /// </summary>
        internal bool IsCurrentFolder(ListBoxItem item)
        {
            return string.Equals(item.Tag as string, bookmark.FolderId ?? "", StringComparison.Ordinal);
        }

        internal void OnOk(object sender, RoutedEventArgs e)
        {
            // `confirmed` is set before `DialogResult`, because assigning `DialogResult` ends a
            // window shown with `ShowDialog`.
            confirmed = true;
            chooser.DialogResult = true;
        }

        internal void OnCancel(object sender, RoutedEventArgs e)
        {
            chooser.DialogResult = false;
        }

        internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            confirmed = true;
            chooser.DialogResult = true;
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                confirmed = true;
                chooser.DialogResult = true;
                e.Handled = true;
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            choices.Focus();
        }
    }

    /// <summary>
    /// Opens one page from a list whose rows carry URL strings in `Tag`. Rows without a string tag
    /// are ignored.
    /// </summary>
    private sealed class PageListChooser
    {
        public ListBox list;
        public BrowserWindow owner;
        public Window chooser;

        internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OpenSelected();
                e.Handled = true;
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            list.SelectedIndex = 0;
            list.Focus();
        }

        internal void OpenSelected()
        {
            // The `as string` cast yields null for a missing selection or a non-string tag. In
            // that case the chooser stays open.
            string url = (list.SelectedItem as ListBoxItem)?.Tag as string;
            if (url != null)
            {
                owner.AddWebTab(url, true);
                chooser.Close();
            }
        }
    }

    /// <summary>
    /// Works like the page list chooser, but it also closes itself on Escape.
    /// </summary>
    private sealed class HistoryChooser
    {
        public Window chooser;
        public ListBox history;
        public BrowserWindow owner;

        internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OpenSelected();
                e.Handled = true;
                // Returning here stops an Enter press from reaching the Escape check below.
                return;
            }
            if (e.Key == Key.Escape)
            {
                chooser.Close();
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            history.SelectedIndex = 0;
            history.Focus();
        }

        internal void OpenSelected()
        {
            string url = (history.SelectedItem as ListBoxItem)?.Tag as string;
            if (url != null)
            {
                owner.AddWebTab(url, true);
                chooser.Close();
            }
        }
    }

    private sealed class ReadingListChooser
    {
        public ListBox items;
        public BrowserWindow owner;
        public Window chooser;

        /// <summary>
        /// Rebuilds the rows from `owner._document.ReadingList`. Each URL serves as the shown text,
        /// the tag and the automation name read by screen readers. Rebuilding drops the current
        /// selection.
        /// </summary>
        internal void Refresh()
        {
            items.Items.Clear();
            foreach (string url in owner._document.ReadingList)
            {
                ListBoxItem item = new ListBoxItem { Content = url, Tag = url };
                AutomationProperties.SetName(item, url);
                items.Items.Add(item);
            }
        }

        internal void OpenSelected()
        {
            string url = (items.SelectedItem as ListBoxItem)?.Tag as string;
            if (url == null)
            {
                return;
            }
            owner.AddWebTab(url, true);
            chooser.Close();
        }

        internal void OnAdd(object sender, RoutedEventArgs e)
        {
            // The list is rebuilt after `AddToReadingList` even if that call added nothing.
            owner.AddToReadingList();
            Refresh();
        }

        internal void OnOpen(object sender, RoutedEventArgs e)
        {
            OpenSelected();
        }

        internal void OnRemove(object sender, RoutedEventArgs e)
        {
            string url = (items.SelectedItem as ListBoxItem)?.Tag as string;
            if (url == null)
            {
                return;
            }
            // Removes every entry equal to the selected URL regardless of case, so duplicates that
            // differ only in case go together.
            owner._document.ReadingList.RemoveAll(item => string.Equals(item, url, StringComparison.OrdinalIgnoreCase));
            // The rows and the status change only after a successful save. If the save fails, the
            // entry is gone from memory while the list box still shows it.
            if (owner.SaveDocument())
            {
                Refresh();
                owner.SetStatus("Removed page from the reading list.");
            }
        }

        internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            OpenSelected();
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                OpenSelected();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                chooser.Close();
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The rows are built before the first one is selected, because before `Refresh` the
            // list has no rows.
            Refresh();
            items.SelectedIndex = 0;
            items.Focus();
        }
    }

    /// <summary>
    /// `origin` is the key for the site rule and `uri` supplies the host named in messages. Reads
    /// and removals pass `false` to `FindOrCreateSiteRule`, so that viewing never creates a rule.
    /// Only the autofill toggle passes `true`.
    /// </summary>
    private sealed class SitePermissionsDialog
    {
        public ListBox permissions;
        public BrowserWindow owner;
        public string origin;
        public Uri uri;
        public CheckBox autofill;
        public Window dialog;

        internal void Refresh()
        {
            permissions.Items.Clear();
            BrowserSiteRule rule = owner.FindOrCreateSiteRule(origin, false);
            // Permissions are sorted by key in ordinal order. When no rule exists, `entries` is
            // null and the loop runs over an empty sequence, leaving the list empty.
            IEnumerable<KeyValuePair<string, string>> entries = rule?.Permissions.OrderBy(item => item.Key, StringComparer.Ordinal);
            foreach (KeyValuePair<string, string> entry in entries ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                // Each row reads "<label>: <stored value>". The tag keeps the raw key so that
                // removal can find the entry again.
                string text = PermissionLabel(entry.Key) + ": " + entry.Value;
                ListBoxItem item = new ListBoxItem { Content = text, Tag = entry.Key };
                AutomationProperties.SetName(item, text);
                permissions.Items.Add(item);
            }
        }

        internal void OnRemove(object sender, RoutedEventArgs e)
        {
            string key = (permissions.SelectedItem as ListBoxItem)?.Tag as string;
            if (key == null)
            {
                return;
            }
            BrowserSiteRule rule = owner.FindOrCreateSiteRule(origin, false);
            // Nothing is saved when there is no rule or when the key was already gone.
            if (rule == null || !rule.Permissions.Remove(key))
            {
                return;
            }
            // The outcome of `SaveDocument` is not checked here, so the rows and the status update
            // either way.
            owner.SaveDocument();
            Refresh();
            owner.SetStatus($"Removed {PermissionLabel(key)} permission for {uri.Host}.");
        }

        internal void OnClearAll(object sender, RoutedEventArgs e)
        {
            BrowserSiteRule rule = owner.FindOrCreateSiteRule(origin, false);
            // When nothing is stored, this returns early and no save is attempted.
            if (rule == null || rule.Permissions.Count == 0)
            {
                return;
            }
            rule.Permissions.Clear();
            owner.SaveDocument();
            Refresh();
            owner.SetStatus("Cleared saved permissions for " + uri.Host + ".");
        }

        internal void OnAutofillChanged(object sender, RoutedEventArgs e)
        {
            // A rule is created when missing, since the choice must be stored somewhere.
            // `IsChecked == true` treats an indeterminate (null) box as unchecked.
            BrowserSiteRule rule = owner.FindOrCreateSiteRule(origin, true);
            rule.AllowAutofill = autofill.IsChecked == true;
            if (owner.SaveDocument())
            {
                owner.SetStatus($"Saved-login fill {(rule.AllowAutofill ? "allowed" : "blocked")} for {uri.Host}. Filling always needs your confirmation.");
            }
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                dialog.Close();
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            Refresh();
            // The first row is selected only when there is one, and the list takes focus either
            // way.
            if (permissions.Items.Count > 0)
            {
                permissions.SelectedIndex = 0;
            }
            permissions.Focus();
        }
    }

    /// <summary>
    /// Rows are `(id, item)` tuples from `owner._main.VaultItems()`. The id is what the site rules
    /// and the document store in `VaultLoginItemIds`, and the JSON object carries "title" and
    /// "fields". `filled` records a successful fill so that `OnClosed` can leave focus in the
    /// browser.
    /// </summary>
    private sealed class SavedLoginsDialog
    {
        public BrowserWindow owner;
        public string origin;
        public ListBox logins;
        public string host;
        public Window dialog;
        public CoreWebView2 core;
        public bool filled;
        public IInputElement priorFocus;

        internal List<(string, JsonObject)> MatchingLogins()
        {
            // Keeps only login items that match this dialog's origin and orders them by title,
            // ignoring case under the current culture.
            return owner._main.VaultItems()
                .Where(IsVaultLoginItem)
                .Where(MatchesOrigin)
                .OrderBy(VaultItemTitle, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        internal bool MatchesOrigin((string, JsonObject) entry)
        {
            // A missing or non-object "fields" becomes an empty object. The item matches when any
            // website listed by `VaultImport.Websites` matches the origin.
            JsonObject fields = entry.Item2["fields"] as JsonObject ?? new JsonObject();
            return VaultImport.Websites(fields).Any(site => SavedSiteMatchesOrigin(site, origin));
        }

        /// <summary>
        /// `selectId` reselects a given item after a save or a removal. When it matches no row, the
        /// first row is selected instead.
        /// </summary>
        internal void Refresh(string selectId = null)
        {
            logins.Items.Clear();
            foreach ((string, JsonObject) entry in MatchingLogins())
            {
                JsonObject fields = entry.Item2["fields"] as JsonObject ?? new JsonObject();
                string title = (string)entry.Item2["title"] ?? "Saved login";
                string userName = (string)fields["username"] ?? "no user name";
                // The rule is found here by a case-insensitive search, so that it is never
                // created. A row is marked "saved for this site" only when that rule lists the
                // item's id.
                BrowserSiteRule rule = owner._document.SiteRules.FirstOrDefault(item => string.Equals(item.Origin, origin, StringComparison.OrdinalIgnoreCase));
                bool savedHere = rule != null && rule.VaultLoginItemIds.Contains(entry.Item1, StringComparer.Ordinal);
                ListBoxItem item = new ListBoxItem
                {
                    Content = title + " — " + userName + (savedHere ? " (saved for this site)" : ""),
                    Tag = entry
                };
                AutomationProperties.SetName(item, title + ", user name " + userName + (savedHere ? ", saved for this site" : ""));
                logins.Items.Add(item);
                if (selectId == entry.Item1)
                {
                    logins.SelectedItem = item;
                }
            }
            if (logins.SelectedItem == null && logins.Items.Count > 0)
            {
                logins.SelectedIndex = 0;
            }
        }

        internal (string, JsonObject)? SelectedLogin()
        {
            // `Tag` is an object holding a boxed tuple, so a pattern match unboxes it. Any other
            // tag yields null.
            if ((logins.SelectedItem as ListBoxItem)?.Tag is ValueTuple<string, JsonObject> entry)
            {
                return entry;
            }
            return null;
        }

        internal void SaveForSite()
        {
            (string, JsonObject)? selected = SelectedLogin();
            if (!selected.HasValue)
            {
                owner.SetStatus("Choose a saved login first.");
                return;
            }
            (string, JsonObject) entry = selected.Value;
            // The id is added both to the document-wide list and to this site's rule, each only if
            // absent (ordinal). Saving twice therefore stores no duplicates.
            BrowserSiteRule rule = owner.FindOrCreateSiteRule(origin, true);
            if (!owner._document.VaultLoginItemIds.Contains(entry.Item1, StringComparer.Ordinal))
            {
                owner._document.VaultLoginItemIds.Add(entry.Item1);
            }
            if (!rule.VaultLoginItemIds.Contains(entry.Item1, StringComparer.Ordinal))
            {
                rule.VaultLoginItemIds.Add(entry.Item1);
            }
            if (owner.SaveDocument())
            {
                Refresh(entry.Item1);
                owner.SetStatus("Saved login reference for this site in the ZalnoNo Vault. ZalnoNo will still ask before filling it.");
            }
        }

        internal async Task FillSelectedAsync()
        {
            (string, JsonObject)? selected = SelectedLogin();
            if (!selected.HasValue)
            {
                owner.SetStatus("Choose a saved login first.");
                return;
            }
            (string, JsonObject) entry = selected.Value;
            // Only an explicit block stops the fill here. With no rule, `?.` yields null, and
            // `null == false` is false, so the fill goes ahead.
            if (owner.FindOrCreateSiteRule(origin, false)?.AllowAutofill == false)
            {
                owner.SetStatus("Saved-login fill is blocked for " + host + ". Change it in Site permissions before filling.");
                return;
            }
            JsonObject fields = entry.Item2["fields"] as JsonObject ?? new JsonObject();
            string userName = (string)fields["username"] ?? "";
            // A password is required, while a missing user name becomes "".
            string password = (string)fields["password"];
            if (string.IsNullOrEmpty(password))
            {
                owner.SetStatus("The selected Vault login has no password to fill.");
                return;
            }
            // The `||` short-circuits, so the Vault gate is asked only after the user confirms.
            // The boolean tells the confirmation whether the origin uses plain http.
            if (!ConfirmPasswordFill(dialog, host, origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                || !await owner._main.PassVaultGateAsync("fill a saved password"))
            {
                return;
            }
            // The origin is checked again after the awaits, because the user may have navigated
            // while the dialogs were open. An unreadable origin or a different one aborts the fill
            // and rebuilds the list.
            if (!TryCurrentOrigin(core, out string currentOrigin, out string _) || !string.Equals(currentOrigin, origin, StringComparison.OrdinalIgnoreCase))
            {
                owner.SetStatus("The page changed while the Vault confirmation was open. No saved login was filled; choose Passwords again for the current site.");
                Refresh(null);
                return;
            }
            // The password is passed to `VaultScrub.Remember` before it is sent to the page.
            VaultScrub.Remember(password);
            // `FillLoginAsync` returns a code: "filled", "origin-changed", "script-failed",
            // "no-password", or any other value, which is reported as a missing user name field.
            string result = await FillLoginAsync(core, userName, password, origin);
            if (result == "filled")
            {
                // `filled` is set before `Close`, so that `OnClosed` skips restoring `priorFocus`
                // and focus goes to the active browser instead.
                filled = true;
                dialog.Close();
                owner.ActiveBrowser()?.Focus();
                owner.SetStatus("Filled the selected saved login for " + host + ". ZalnoNo did not submit the form.");
            }
            else if (result == "origin-changed")
            {
                owner.SetStatus("The page changed before the login could be filled. No saved login was filled; choose Passwords again for the current site.");
            }
            else if (result == "script-failed")
            {
                owner.SetStatus("ZalnoNo could not reach this page to fill the login. No saved login was filled; try again when the page has loaded.");
            }
            else
            {
                owner.SetStatus(result == "no-password" ? "This page has no password field ZalnoNo can fill." : "This page has no user name field ZalnoNo can fill. The password was not submitted.");
            }
        }

        internal async void OnFill(object sender, RoutedEventArgs e)
        {
            await FillSelectedAsync();
        }

        internal void OnSave(object sender, RoutedEventArgs e)
        {
            SaveForSite();
        }

        internal void OnRemove(object sender, RoutedEventArgs e)
        {
            (string, JsonObject)? selected = SelectedLogin();
            if (!selected.HasValue)
            {
                owner.SetStatus("Choose a saved login first.");
                return;
            }
            (string, JsonObject) entry = selected.Value;
            BrowserSiteRule rule = owner.FindOrCreateSiteRule(origin, false);
            // Only this site's reference is removed. The id stays in the document-wide
            // `VaultLoginItemIds`.
            if (rule == null || !rule.VaultLoginItemIds.Remove(entry.Item1))
            {
                owner.SetStatus("That login is not saved for this site.");
                return;
            }
            if (owner.SaveDocument())
            {
                // Refreshing with the same id keeps the login selected, now without the "saved for
                // this site" mark.
                Refresh(entry.Item1);
                owner.SetStatus("Removed the saved-login reference from this site.");
            }
        }

        internal void OnClose(object sender, RoutedEventArgs e)
        {
            dialog.Close();
        }

        internal async void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            await FillSelectedAsync();
        }

        internal async void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // `Handled` is set before the await. Once the handler yields, the key event
                // finishes routing, and a later assignment would come too late.
                e.Handled = true;
                await FillSelectedAsync();
            }
            else if (e.Key == Key.Escape)
            {
                dialog.Close();
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e)
        {
            Refresh(null);
            logins.Focus();
        }

        internal void OnClosed(object sender, EventArgs e)
        {
            // Focus returns to the element that had it before the dialog only when no login was
            // filled.
            if (!filled)
            {
                priorFocus?.Focus();
            }
        }
    }

    private sealed partial class DownloadsDialog
    {
        public ListBox downloads;
        public BrowserWindow owner;
        public Window dialog;
    }
}

/*
 * Keeps a single account link on disk as a JSON record, with its secret encrypted through Windows
 * DPAPI for the current user. It also supplies the helpers around linking: new secrets,
 * pairing-code checks, and status and error text for the user. Load returns a record only when its
 * secret still decrypts, so a file written by another Windows user reads as not linked. Save
 * writes the whole record and replaces any previous one.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZalnoNo.Windows;

public sealed class AccountLinkRecord
{
    /// <summary>
    /// Base64 of the DPAPI-protected UTF-8 secret; the plain secret is not written to the file.
    /// </summary>
    public string SecretProtected { get; set; }
    public string AccountLabel { get; set; }
    public string DisplayName { get; set; }
    public DateTimeOffset? LinkedAt { get; set; }
    public string AutolinkReason { get; set; }
    public string AutolinkedFrom { get; set; }
}

public static class AccountLinkStore
{
    /// <summary>
    /// Protect and Unprotect must use the same entropy bytes. Changing them makes every existing
    /// record fail to decrypt and read as not linked.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalnoNo account link");
    /// <summary>
    /// 31 characters: the digits 2 to 9 and the capital letters except I, L and O.
    /// </summary>
    private const string CodeAlphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";

    public static string FilePath { get; } = System.IO.Path.Combine(ZalnoNoSettingsStore.SettingsDirectory, "account-link.json");

    /// <summary>
    /// Properties are stored with camelCase names, so renaming a property changes the file format.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static AccountLinkRecord Load()
    {
        try
        {
            if (!System.IO.File.Exists(FilePath)) return null;
            var record = JsonSerializer.Deserialize<AccountLinkRecord>(System.IO.File.ReadAllText(FilePath), JsonOptions);
            // A missing, malformed or undecryptable file all give null, which callers treat as not
            // linked.
            return record != null && Secret(record) != null ? record : null;
        }
        catch (Exception) { return null; }
    }

    public static string Secret(AccountLinkRecord record)
    {
        if (string.IsNullOrWhiteSpace(record?.SecretProtected)) return null;
        try
        {
            // A bad base64 string or data protected for another user ends in the catch and gives
            // null instead of throwing.
            var plain = ProtectedData.Unprotect(System.Convert.FromBase64String(record.SecretProtected), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Unlike Load and Delete, this method lets errors reach the caller, including a null secret or
    /// a failed write. Blank autolink fields are stored as null so StatusText skips them.
    /// </summary>
    public static void Save(string secret, string accountLabel, string displayName, DateTimeOffset? linkedAt = null, string autolinkReason = null, string autolinkedFrom = null)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        var record = new AccountLinkRecord
        {
            SecretProtected = System.Convert.ToBase64String(protectedBytes),
            AccountLabel = accountLabel,
            DisplayName = displayName,
            LinkedAt = linkedAt ?? DateTimeOffset.UtcNow,
            AutolinkReason = string.IsNullOrWhiteSpace(autolinkReason) ? null : autolinkReason,
            AutolinkedFrom = string.IsNullOrWhiteSpace(autolinkedFrom) ? null : autolinkedFrom,
        };
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath));
        System.IO.File.WriteAllText(FilePath, JsonSerializer.Serialize(record, JsonOptions));
    }

    /// <summary>
    /// Also returns true when there was no file to delete.
    /// </summary>
    public static bool Delete()
    {
        try
        {
            if (System.IO.File.Exists(FilePath)) System.IO.File.Delete(FilePath);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static string NewSecret()
    {
        // 32 random bytes encoded as base64url without padding: 43 characters, with - and _ in
        // place of + and /.
        return System.Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    public static string StatusText(AccountLinkRecord record)
    {
        if (record == null) return "Not linked";
        // With no label the text reads "a", otherwise the label followed by "'s".
        var account = string.IsNullOrWhiteSpace(record.AccountLabel) ? "a" : record.AccountLabel + "'s";
        var relationship = string.IsNullOrWhiteSpace(record.DisplayName) ? "Linked to " + account + " accounts.example account" : "Linked to " + account + " accounts.example account as " + record.DisplayName;
        if (!string.IsNullOrWhiteSpace(record.AutolinkReason)) relationship += ", automatically because " + record.AutolinkReason;
        return relationship;
    }

    public static string NormalizeCode(string text)
    {
        // Drops whitespace and hyphens and upper-cases the rest, so "ab23-cd 45" becomes
        // "AB23CD45".
        var chars = (text ?? "").Where(ch => !char.IsWhiteSpace(ch) && ch != '-').Select(char.ToUpperInvariant).ToArray();
        return new string(chars);
    }

    public static bool IsValidCode(string code)
    {
        // Expects normalized input: exactly 8 characters, each from CodeAlphabet, so lower case is
        // rejected.
        return code.Length == 8 && code.All(ch => CodeAlphabet.Contains(ch));
    }

    public static string ResultMessage(string error, string accountLabel, string displayName)
    {
        // A null or empty error means success, and the message reuses StatusText with a final
        // period. Unknown error codes are shown inside the generic message.
        return error switch
        {
            null or "" => StatusText(new AccountLinkRecord { AccountLabel = accountLabel, DisplayName = displayName }) + ".",
            "invalid_code" => "That pairing code wasn't found. Check the code on control.accounts.example and try again.",
            "expired" => "That pairing code has expired. Make a new one on control.accounts.example and try again.",
            "already_linked" => "This computer is already linked to another accounts.example account. Remove it from that account first.",
            "not_registered" => "ZalnoNo isn't connected to its server yet. Try again in a moment.",
            "rate_limited" => "Too many tries. Wait a few minutes, then try again.",
            "timeout" => "The ZalnoNo server didn't answer. Try again later.",
            "offline" => "ZalnoNo isn't connected to its server. Try again when ZalnoNo is online.",
            _ => "Linking didn't work (" + error + "). Try again with a new pairing code.",
        };
    }
}

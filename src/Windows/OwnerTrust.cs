/*
 * Keeps a per-user 32-byte secret in memory and on disk, encrypted with Windows DPAPI for the
 * current user, and uses it to sign and check owner actions. Prove builds a versioned message from
 * the request id, the canonicalised source and target ids and the current Unix time, then returns
 * its HMAC-SHA256 as Base64 together with that time. Verify rebuilds the same message from a JSON
 * body's fields and compares the result in constant time. Until Enrol runs or a readable key file
 * exists, Prove returns null and Verify returns false.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZalnoNo.Windows;

/// <summary>
/// Current-owner evidence. The client key exists only after the owner has
/// explicitly enrolled this client and stays local. Each owner action carries a
/// fresh HMAC proof over its identifiers and timestamp.
/// </summary>
public static class OwnerTrust
{
    private static readonly string KeyPath = Path.Combine(
        ZalnoNoSettingsStore.SettingsDirectory, "owner.key");

    private static byte[]? _key;

    public static bool IsEnrolled => LoadKey() != null;

    private static byte[]? LoadKey()
    {
        // Once a key is loaded or enrolled, it is returned from the cache without rereading the
        // file.
        if (_key != null) return _key;
        try
        {
            if (!File.Exists(KeyPath)) return null;
            _key = ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser);
            return _key;
        }
        catch
        {
            // A read or decrypt failure counts as not enrolled, and nothing is cached, so a later
            // call tries the file again.
            return null;
        }
    }

    public static void Enrol(byte[] key)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllBytes(KeyPath,
            ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser));
        _key = key;
    }

    /// <summary>Base64 copy of the raw key, for enrolling another client as
    /// yourself.</summary>
    public static string? ExportForEnrolment()
    {
        var key = LoadKey();
        return key == null ? null : Convert.ToBase64String(key);
    }

    public static byte[] CreateKey() => RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// Keeps only lowercased letters and digits, so "PC-01 Main" becomes "pc01main" and null
    /// becomes empty; ids that differ only in case or punctuation sign alike.
    /// </summary>
    private static string Canonical(string? value) =>
        new((value ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    /// <summary>
    /// A null requestId becomes an empty field, so a body without requestId verifies against a
    /// proof made with "".
    /// </summary>
    private static string Message(string? requestId, string source, string target, long timestamp) =>
        $"zalnono-owner-v1|{requestId}|{Canonical(source)}|{Canonical(target)}|{timestamp}";

    public static (string Proof, long Timestamp)? Prove(string requestId, string source, string target)
    {
        var key = LoadKey();
        if (key == null) return null;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        using var hmac = new HMACSHA256(key);
        var proof = Convert.ToBase64String(
            hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Message(requestId, source, target, now))));
        return (proof, now);
    }

    public static bool Verify(JsonElement root)
    {
        var source = root.TryGetProperty("sourceMachineId", out var sourceElement) ? sourceElement.GetString() : null;
        var target = root.TryGetProperty("targetMachineId", out var targetElement) ? targetElement.GetString() : null;
        // Both machine ids must be present before the key is even loaded.
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target)) return false;
        var key = LoadKey();
        if (key == null ||
            !root.TryGetProperty("ownerProof", out var proofElement) ||
            proofElement.GetString() is not { } proof ||
            !root.TryGetProperty("ownerProofTimestamp", out var tsElement) ||
            !tsElement.TryGetInt64(out var timestamp))
            return false;
        // Allows ten minutes of skew either way, so a proof stamped 1000 fails when checked at
        // 1601.
        if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 600) return false;
        var requestId = root.TryGetProperty("requestId", out var requestIdElement) ? requestIdElement.GetString() : null;
        using var hmac = new HMACSHA256(key);
        var expected = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
            Message(requestId, source, target, timestamp)));
        byte[] supplied;
        try { supplied = Convert.FromBase64String(proof); }
        catch { return false; }
        // Returns false for a supplied hash of the wrong length as well as for a mismatch.
        return CryptographicOperations.FixedTimeEquals(expected, supplied);
    }
}

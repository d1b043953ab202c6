using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

// The ZalnoNo vault's byte-level envelopes: one AES-256-GCM key seals every item,
// HKDF derives the per-item keys, ECDH wraps the vault key for each device, and a
// 32-byte random recovery key unwraps it when no device is left. Pure functions —
// no I/O, no DPAPI — so a round-trip test needs one import and no mocking.
public static class VaultCrypto
{
    public const int KeySize = 32;

    private const string Crockford = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    // ---- base64url, the unpadded kind the wire uses ----------------------
    public static string B64u(ReadOnlySpan<byte> data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] UnB64u(string text)
    {
        var s = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding that B64u strips. A 22-character text gets two '=' and a
        // 24-character one gets none. A length of 4n+1 gets three '=' and then FromBase64String
        // throws.
        return Convert.FromBase64String(s + new string('=', (4 - s.Length % 4) % 4));
    }

    // ---- keys ------------------------------------------------------------
    public static byte[] NewKey() => RandomNumberGenerator.GetBytes(KeySize);

    /// <summary>
    /// A null salt becomes an empty salt. The distinct info strings keep item, wrap, offer, agent
    /// and recovery keys apart even when the input keying material is the same.
    /// </summary>
    private static byte[] Hkdf(byte[] ikm, string info, byte[]? salt = null) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, KeySize, salt ?? [], Encoding.UTF8.GetBytes(info));

    /// <summary>
    /// The first 8 bytes of the key's SHA-256, which is 11 base64url characters. It names a vault
    /// key in an envelope without carrying the key.
    /// </summary>
    public static string KeyId(byte[] vaultKey) =>
        B64u(SHA256.HashData(vaultKey).AsSpan(0, 8));

    // seal/open bind each envelope to who it is for, so a ciphertext can never be
    // replayed between accounts, items, or revisions.
    private static byte[] ItemAad(string accountId, string itemId, long rev) =>
        Encoding.UTF8.GetBytes($"zalnono-vault-v1|{accountId}|{itemId}|{rev}");

    private static byte[] WrapAad(string accountId, string deviceId) =>
        Encoding.UTF8.GetBytes("zalnono-vault-wrap-v1|" + accountId + "|" + deviceId);

    private static JsonObject Seal(byte[] key, byte[] plaintext, byte[] aad, string kid, byte[]? nonce = null)
    {
        // A 12-byte random nonce. A caller-supplied nonce must never repeat under the same key.
        nonce ??= RandomNumberGenerator.GetBytes(12);
        // The 16-byte GCM tag is stored after the ciphertext in the same buffer, and Open splits
        // "c" at the same point.
        var ciphertext = new byte[plaintext.Length + 16];
        using (var gcm = new AesGcm(key, 16))
            gcm.Encrypt(nonce, plaintext, ciphertext.AsSpan(0, plaintext.Length), ciphertext.AsSpan(plaintext.Length), aad);
        return new JsonObject
        {
            ["v"] = 1,
            ["alg"] = "A256GCM",
            ["kid"] = kid,
            ["n"] = B64u(nonce),
            ["c"] = B64u(ciphertext),
        };
    }

    private static byte[] Open(byte[] key, JsonObject envelope, byte[] aad)
    {
        // The format is checked before any decoding. "kid" is not checked here.
        if ((int?)envelope["v"] != 1 || (string?)envelope["alg"] != "A256GCM")
            throw new CryptographicException("Unsupported vault format.");
        var nonce = UnB64u(((string?)envelope["n"])!);
        var combined = UnB64u(((string?)envelope["c"])!);
        // An empty plaintext still has its 16-byte tag, so 16 is the shortest valid "c".
        if (nonce.Length != 12 || combined.Length < 16)
            throw new CryptographicException("Damaged vault data.");
        var plaintext = new byte[combined.Length - 16];
        using var gcm = new AesGcm(key, 16);
        // A wrong key, a wrong AAD or any altered byte makes Decrypt throw instead of returning
        // plaintext.
        gcm.Decrypt(nonce, combined.AsSpan(0, plaintext.Length), combined.AsSpan(plaintext.Length), plaintext, aad);
        return plaintext;
    }

    // One revision of one item, authenticated as that item at that revision.
    public static JsonObject EncryptItem(byte[] vaultKey, string accountId, string itemId, long rev, byte[] plaintext, byte[]? nonce = null) =>
        Seal(Hkdf(vaultKey, "zalnono-vault-item-v1|" + itemId), plaintext, ItemAad(accountId, itemId, rev), KeyId(vaultKey), nonce);

    /// <summary>
    /// This must use the same info string and AAD as EncryptItem. Opening at a different rev, item
    /// or account fails authentication.
    /// </summary>
    public static byte[] DecryptItem(byte[] vaultKey, string accountId, string itemId, long rev, JsonObject envelope) =>
        Open(Hkdf(vaultKey, "zalnono-vault-item-v1|" + itemId), envelope, ItemAad(accountId, itemId, rev));

    // ---- devices ---------------------------------------------------------
    public static ECDiffieHellman NewDeviceKey() => ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// ECParameters needs Q as well as D, so the stored public key is parsed (and length-checked)
    /// here.
    /// </summary>
    public static ECDiffieHellman DeviceKeyFromPrivate(byte[] d, byte[] publicKey)
    {
        var parameters = ParsePublic(publicKey);
        parameters.D = d;
        return ECDiffieHellman.Create(parameters);
    }

    public static byte[] PublicBytes(ECDiffieHellman key)
    {
        var q = key.ExportParameters(false).Q;
        // Uncompressed SEC1 point: 0x04, then 32-byte X, then 32-byte Y, 65 bytes in all.
        // ParsePublic accepts only this form.
        return [0x04, .. q.X!, .. q.Y!];
    }

    public static byte[] PrivateBytes(ECDiffieHellman key) =>
        key.ExportParameters(true).D!;

    private static ECParameters ParsePublic(byte[] publicKey)
    {
        if (publicKey.Length != 65 || publicKey[0] != 0x04)
            throw new CryptographicException("Not a P-256 public key.");
        return new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = publicKey[1..33], Y = publicKey[33..65] },
        };
    }

    private static byte[] SharedSecret(ECDiffieHellman own, byte[] otherPublic)
    {
        using var other = ECDiffieHellman.Create(ParsePublic(otherPublic));
        // The raw shared X coordinate, unhashed. It is only ever used as HKDF input.
        return own.DeriveRawSecretAgreement(other.PublicKey);
    }

    // The vault key sealed for one device: an ephemeral agreement with the
    // device's public key, so only that device's private key can open it.
    public static JsonObject WrapForDevice(byte[] vaultKey, string accountId, string deviceId,
        byte[] devicePublic, ECDiffieHellman? ephemeral = null, byte[]? nonce = null)
    {
        // Only an ephemeral key created here is disposed. A caller-passed one stays the caller's.
        var owns = ephemeral == null;
        ephemeral ??= NewDeviceKey();
        try
        {
            var epk = PublicBytes(ephemeral);
            var secret = SharedSecret(ephemeral, devicePublic);
            // The salt is the ephemeral key followed by the recipient's key, 130 bytes. Every open
            // side rebuilds it in this same order.
            byte[] salt = [.. epk, .. devicePublic];
            var wrappingKey = Hkdf(secret, "zalnono-vault-wrap-v1", salt);
            var envelope = Seal(wrappingKey, vaultKey, WrapAad(accountId, deviceId), KeyId(vaultKey), nonce);
            // "epk" is added after sealing, so it is not in the AAD. A swapped epk still fails
            // because it changes the derived key.
            envelope["epk"] = B64u(epk);
            CryptographicOperations.ZeroMemory(wrappingKey);
            return envelope;
        }
        finally { if (owns) ephemeral.Dispose(); }
    }

    public static byte[] UnwrapOnDevice(string accountId, string deviceId, ECDiffieHellman deviceKey, JsonObject envelope)
    {
        var epk = UnB64u(((string?)envelope["epk"])!);
        var secret = SharedSecret(deviceKey, epk);
        // Same order as the wrap side: the envelope's epk first, then this device's own public
        // key.
        byte[] salt = [.. epk, .. PublicBytes(deviceKey)];
        var wrappingKey = Hkdf(secret, "zalnono-vault-wrap-v1", salt);
        try { return Open(wrappingKey, envelope, WrapAad(accountId, deviceId)); }
        finally { CryptographicOperations.ZeroMemory(wrappingKey); }
    }

    // ---- account-history offers -------------------------------------------
    // A reading sealed by one device to one requesting device's public key,
    // bound to the account, the offer and that device.
    private static byte[] OfferAad(string accountId, string offerId, string deviceId) =>
        Encoding.UTF8.GetBytes($"zalnono-vault-offer-v1|{accountId}|{offerId}|{deviceId}");

    public static byte[] OpenOffer(string accountId, string offerId, string deviceId,
        ECDiffieHellman deviceKey, JsonObject envelope)
    {
        var epk = UnB64u(((string?)envelope["epk"])!);
        var secret = SharedSecret(deviceKey, epk);
        byte[] salt = [.. epk, .. PublicBytes(deviceKey)];
        var wrappingKey = Hkdf(secret, "zalnono-vault-offer-v1", salt);
        try { return Open(wrappingKey, envelope, OfferAad(accountId, offerId, deviceId)); }
        finally { CryptographicOperations.ZeroMemory(wrappingKey); }
    }

    public static JsonObject SealOffer(string accountId, string offerId, string deviceId,
        byte[] devicePublic, byte[] plaintext, ECDiffieHellman? ephemeral = null, byte[]? nonce = null)
    {
        var owns = ephemeral == null;
        ephemeral ??= NewDeviceKey();
        try
        {
            var epk = PublicBytes(ephemeral);
            var secret = SharedSecret(ephemeral, devicePublic);
            byte[] salt = [.. epk, .. devicePublic];
            var wrappingKey = Hkdf(secret, "zalnono-vault-offer-v1", salt);
            // The kid is the literal "offer", not a vault key id.
            var envelope = Seal(wrappingKey, plaintext, OfferAad(accountId, offerId, deviceId), "offer", nonce);
            envelope["epk"] = B64u(epk);
            CryptographicOperations.ZeroMemory(wrappingKey);
            return envelope;
        }
        finally { if (owns) ephemeral.Dispose(); }
    }

    // A reading sealed to one agent's pinned public key. The account and
    // agent-id bind the envelope, so one agent's key can never open another
    // agent's delivery. Tagged "agent" because the plaintext is never an item.
    private static byte[] AgentAad(string accountId, string agent, string requestId) =>
        Encoding.UTF8.GetBytes($"zalnono-vault-agent-v1|{accountId}|{agent}|{requestId}");

    // agentPublic: the agent's 65-byte uncompressed P-256 public key.
    public static JsonObject SealForAgent(string accountId, string agent, string requestId,
        byte[] agentPublic, byte[] plaintext, ECDiffieHellman? ephemeral = null, byte[]? nonce = null)
    {
        var owns = ephemeral == null;
        ephemeral ??= NewDeviceKey();
        try
        {
            var epk = PublicBytes(ephemeral);
            var secret = SharedSecret(ephemeral, agentPublic);
            byte[] salt = [.. epk, .. agentPublic];
            var wrappingKey = Hkdf(secret, "zalnono-vault-agent-v1", salt);
            var envelope = Seal(wrappingKey, plaintext, AgentAad(accountId, agent, requestId), "agent", nonce);
            envelope["epk"] = B64u(epk);
            CryptographicOperations.ZeroMemory(wrappingKey);
            return envelope;
        }
        finally { if (owns) ephemeral.Dispose(); }
    }

    public static byte[] OpenAsAgent(string accountId, string agent, string requestId,
        ECDiffieHellman agentKey, JsonObject envelope)
    {
        var epk = UnB64u(((string?)envelope["epk"])!);
        var secret = SharedSecret(agentKey, epk);
        byte[] salt = [.. epk, .. PublicBytes(agentKey)];
        var wrappingKey = Hkdf(secret, "zalnono-vault-agent-v1", salt);
        return Open(wrappingKey, envelope, AgentAad(accountId, agent, requestId));
    }

    // ---- recovery ---------------------------------------------------------
    public static JsonObject WrapForRecovery(byte[] vaultKey, string accountId, byte[] recoveryKey, byte[]? nonce = null) =>
        Seal(Hkdf(recoveryKey, "zalnono-vault-recovery-v1"), vaultKey,
            WrapAad(accountId, "recovery"), KeyId(vaultKey), nonce);

    public static byte[] UnwrapWithRecovery(string accountId, byte[] recoveryKey, JsonObject envelope) =>
        Open(Hkdf(recoveryKey, "zalnono-vault-recovery-v1"), envelope, WrapAad(accountId, "recovery"));

    // ---- recovery key text -------------------------------------------------
    // 256 bits as 52 Crockford Base32 characters plus 4 check characters,
    // grouped by four: a typing check catches transcription errors before any
    // network round trip. O/I/L read as 0/1/1, the way Crockford specifies.
    private static string Base32(byte[] data, int chars)
    {
        // Left-align the bits in whole 5-bit digits. For the key this is 52×5−32×8 = 4 zero bits,
        // and for the check it is 5×5−3×8 = 1.
        var value = new System.Numerics.BigInteger(data, isUnsigned: true, isBigEndian: true) << (chars * 5 - data.Length * 8);
        var digits = new char[chars];
        // Fills from the right, so the most significant bits come out first.
        for (var i = chars - 1; i >= 0; i--) { digits[i] = Crockford[(int)(value & 31)]; value >>= 5; }
        return new string(digits);
    }

    public static string FormatRecoveryKey(byte[] recoveryKey)
    {
        // 260 bits carry the 256-bit key (4 bits of zero padding), then four
        // check characters taken from its SHA-256.
        var text = Base32(recoveryKey, 52) + Base32(SHA256.HashData(recoveryKey)[..3], 5)[..4];
        // 56 characters become 14 groups of four joined by 13 hyphens.
        return string.Join("-", Enumerable.Range(0, text.Length / 4).Select(i => text.Substring(i * 4, 4)));
    }

    // Null when the text is not one of ours — wrong length or characters, or the check fails.
    public static byte[]? ParseRecoveryKey(string text)
    {
        // Drops hyphens and spaces and uppercases the text. Non-Crockford letters such as U
        // survive this and are rejected below.
        var cleaned = new string(text.ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray())
            .Replace('O', '0').Replace('I', '1').Replace('L', '1');
        // 56 = 52 key characters + 4 check characters.
        if (cleaned.Length != 56 || cleaned.Any(ch => !Crockford.Contains(ch))) return null;
        System.Numerics.BigInteger value = 0;
        foreach (var ch in cleaned[..52])
            value = value * Crockford.Length + Crockford.IndexOf(ch);
        // Shifting by 4 drops the padding bits. ToByteArray drops leading zero bytes, so the
        // result can be shorter than 32.
        var bytes = (value >> 4).ToByteArray(isUnsigned: true, isBigEndian: true);
        var key = new byte[KeySize];
        // Right-aligns into 32 bytes to restore those leading zeros.
        bytes.CopyTo(key, KeySize - bytes.Length);
        // Re-formatting rejects a wrong check and also nonzero padding bits, which the shift above
        // silently discarded.
        return FormatRecoveryKey(key).Replace("-", "") == cleaned ? key : null;
    }

    // A 6-digit code both devices can show: the start of the SHA-256 of a
    // device's public key, printed as six digits.
    public static string ComparisonCode(byte[] publicKey)
    {
        var d = SHA256.HashData(publicKey);
        // The first four hash bytes are read as a big-endian number, mod 1,000,000. D6 keeps
        // leading zeros, so 42 prints as "000042".
        var value = ((uint)d[0] << 24 | (uint)d[1] << 16 | (uint)d[2] << 8 | (uint)d[3]) % 1_000_000;
        return value.ToString("D6");
    }
}

public sealed class VaultDpapi : IVaultKeyProtector
{
    /// <summary>
    /// Changing this string makes every blob already protected with it unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ZalnoNo vault device key v1");

    /// <summary>
    /// CurrentUser scope: only the same Windows user can unprotect the data.
    /// </summary>
    public byte[] Protect(byte[] data) =>
        System.Security.Cryptography.ProtectedData.Protect(data, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data) =>
        System.Security.Cryptography.ProtectedData.Unprotect(data, Entropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
}

// Keeps this device's vault key secret at rest; DPAPI in the program, anything in a test.
public interface IVaultKeyProtector
{
    byte[] Protect(byte[] data);
    byte[] Unprotect(byte[] data);
}

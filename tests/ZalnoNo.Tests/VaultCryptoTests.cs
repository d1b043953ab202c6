/*
 * Round-trips each sealing operation of VaultCrypto and checks that it throws a
 * CryptographicException when any bound value or key differs. Items are sealed under a vault key
 * together with account, item id and revision. The vault key is wrapped either for a device's
 * public key or for a recovery key, while offers and agent envelopes are sealed straight to a
 * public key with their own ids. Device keys come from NewDeviceKey and can be rebuilt from their
 * private and public bytes.
 */
using System.Security.Cryptography;
using System.Text;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class VaultCryptoTests
{
    /// <summary>
    /// The same small payload serves every sealing test.
    /// </summary>
    static readonly byte[] Text = Encoding.UTF8.GetBytes("{\"title\":\"Bank\"}");

    [Fact]
    public void AnItemOpensOnlyAsTheSameAccountItemAndRevision()
    {
        var key = VaultCrypto.NewKey();
        var sealedItem = VaultCrypto.EncryptItem(key, "acct", "item", 3, Text);
        Assert.Equal(Text, VaultCrypto.DecryptItem(key, "acct", "item", 3, sealedItem));
        // Changing the account, the item id, the revision by one, or the key each makes decryption
        // throw, so a sealed item does not open as another item or revision.
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.DecryptItem(key, "other", "item", 3, sealedItem));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.DecryptItem(key, "acct", "other", 3, sealedItem));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.DecryptItem(key, "acct", "item", 4, sealedItem));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.DecryptItem(VaultCrypto.NewKey(), "acct", "item", 3, sealedItem));
    }

    [Fact]
    public void TheVaultKeyUnwrapsOnlyWithItsDevicesKey()
    {
        var key = VaultCrypto.NewKey();
        using var device = VaultCrypto.NewDeviceKey();
        using var other = VaultCrypto.NewDeviceKey();
        var wrapped = VaultCrypto.WrapForDevice(key, "acct", "dev1", VaultCrypto.PublicBytes(device));
        // the device key as it is kept on disk, brought back
        using var restored = VaultCrypto.DeviceKeyFromPrivate(VaultCrypto.PrivateBytes(device), VaultCrypto.PublicBytes(device));
        // The rebuilt key unwraps the value, showing the stored private and public bytes are
        // enough to restore a device key.
        Assert.Equal(key, VaultCrypto.UnwrapOnDevice("acct", "dev1", restored, wrapped));
        // A different device's key, or the right key with another device id, each throws.
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.UnwrapOnDevice("acct", "dev1", other, wrapped));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.UnwrapOnDevice("acct", "dev2", device, wrapped));
    }

    [Fact]
    public void ARecoveryKeyIsTypedBackAndUnwrapsTheVaultKey()
    {
        // zeros, then a run of ones: the characters a reader may type as O, I or L
        var recovery = new byte[32];
        byte[] ones = [0x08, 0x42, 0x10, 0x84, 0x21];
        ones.CopyTo(recovery, 15);
        // A 32-byte key becomes fourteen groups of four characters; the alphabet leaves out I, L,
        // O and U, and 56 characters at 5 bits each hold more than the key's 256 bits.
        var text = VaultCrypto.FormatRecoveryKey(recovery);
        Assert.Matches("^([0-9A-HJKMNP-TV-Z]{4}-){13}[0-9A-HJKMNP-TV-Z]{4}$", text);
        Assert.Contains("1111-1111", text);

        var misread = text.Replace('0', 'O').Replace("11", "Il").ToLowerInvariant().Replace("-", " ");
        Assert.Equal(recovery, VaultCrypto.ParseRecoveryKey(misread));
        // Swapping the first character for a different digit, or dropping the last one, gives null
        // rather than some other key.
        var typo = (text[0] == '0' ? "1" : "0") + text[1..];
        Assert.Null(VaultCrypto.ParseRecoveryKey(typo));
        Assert.Null(VaultCrypto.ParseRecoveryKey(text[..^1]));

        var key = VaultCrypto.NewKey();
        var wrapped = VaultCrypto.WrapForRecovery(key, "acct", recovery);
        // The recovery key is parsed back from its text before unwrapping, so the text form is
        // what restores the vault key; a random key in its place throws.
        Assert.Equal(key, VaultCrypto.UnwrapWithRecovery("acct", VaultCrypto.ParseRecoveryKey(text)!, wrapped));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.UnwrapWithRecovery("acct", VaultCrypto.NewKey(), wrapped));
    }

    [Fact]
    public void AnOfferOpensOnlyWithItsDeviceKeyAndBinding()
    {
        using var device = VaultCrypto.NewDeviceKey();
        using var other = VaultCrypto.NewDeviceKey();
        // An offer is sealed to a device public key with the account, offer id and device id;
        // changing the key, the offer id or the device id each stops it opening.
        var offer = VaultCrypto.SealOffer("acct", "o1", "dev1", VaultCrypto.PublicBytes(device), Text);
        Assert.Equal(Text, VaultCrypto.OpenOffer("acct", "o1", "dev1", device, offer));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.OpenOffer("acct", "o1", "dev1", other, offer));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.OpenOffer("acct", "o2", "dev1", device, offer));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.OpenOffer("acct", "o1", "dev2", device, offer));
    }

    [Fact]
    public void AnAgentsEnvelopeOpensOnlyWithItsKeyAndBinding()
    {
        using var agent = VaultCrypto.NewDeviceKey();
        using var other = VaultCrypto.NewDeviceKey();
        // An agent envelope binds account, agent id and request id the same way.
        var envelope = VaultCrypto.SealForAgent("acct", "agent-a", "req1", VaultCrypto.PublicBytes(agent), Text);
        Assert.Equal(Text, VaultCrypto.OpenAsAgent("acct", "agent-a", "req1", agent, envelope));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.OpenAsAgent("acct", "agent-a", "req1", other, envelope));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.OpenAsAgent("acct", "agent-b", "req1", agent, envelope));
        Assert.ThrowsAny<CryptographicException>(() => VaultCrypto.OpenAsAgent("acct", "agent-a", "req2", agent, envelope));
    }

    [Fact]
    public void TheComparisonCodeIsSixDigitsWithLeadingZeros()
    {
        // A 65-byte key that is all zeros but two bytes gives a code starting with 0, which shows
        // the number is padded to six digits rather than shortened.
        var publicKey = new byte[65];
        publicKey[0] = 4;
        publicKey[4] = 3;
        Assert.Equal("072781", VaultCrypto.ComparisonCode(publicKey));
    }
}

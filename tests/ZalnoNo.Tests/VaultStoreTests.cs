/*
 * Tests the encrypted vault store and offer import against a fresh temporary folder, using a
 * one-byte XOR protector in place of the platform key protection. Each test creates a vault for
 * account "acct" and device "dev1" and writes items. It then checks the results by reopening the
 * folder with VaultStore.Open or by running VaultOfferImport.Process. Offers are built by sealing
 * a JSON object that holds the item under "item" to a device public key. xUnit makes a new class
 * instance per test, so each test gets its own folder, and Dispose deletes it.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

// Stands in for DPAPI: XOR with one byte, so another byte is "another user".
sealed class XorProtector(byte mask) : IVaultKeyProtector
{
    /// <summary>
    /// XOR undoes itself, so Unprotect can reuse Protect: with mask 0x5A, 0x41 becomes 0x1B and
    /// 0x1B becomes 0x41 again.
    /// </summary>
    public byte[] Protect(byte[] data) => data.Select(b => (byte)(b ^ mask)).ToArray();
    public byte[] Unprotect(byte[] data) => Protect(data);
}

static class VaultTestData
{
    /// <summary>
    /// A null password leaves the "password" field out, and an updated value of 0 or less leaves
    /// "updated" out, so the store's own stamping can be checked.
    /// </summary>
    public static JsonObject Login(string site, string user, string? password = null, long updated = 0, string type = "login")
    {
        var fields = new JsonObject { ["url"] = site, ["username"] = user };
        if (password != null) fields["password"] = password;
        var item = new JsonObject { ["type"] = type, ["title"] = site, ["fields"] = fields };
        if (updated > 0) item["updated"] = updated;
        return item;
    }
}

public sealed class VaultStoreTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each instance gets a distinct folder
    /// name.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zalnono-vault-" + Guid.NewGuid().ToString("N"));
    readonly XorProtector _protector = new(0x5A);

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public void PutItemsComeBackAfterReopening()
    {
        var vault = VaultStore.Create(_dir, "acct", "dev1", _protector);
        var id = vault.Put(VaultTestData.Login("example.com", "ann", "pw-1"));
        // Passing an existing id replaces that item instead of adding one, so only two ids are
        // expected after three puts.
        vault.Put(VaultTestData.Login("example.com", "ann", "pw-2"), id);
        var other = vault.Put(VaultTestData.Login("other.test", "bob"));

        Assert.True(VaultStore.Exists(_dir));
        var reopened = VaultStore.Open(_dir, _protector);
        Assert.Equal(("acct", "dev1"), (reopened.AccountId, reopened.DeviceId));
        var items = reopened.Items().ToDictionary(x => x.id, x => x.item);
        Assert.Equal([id, other], items.Keys);
        Assert.Equal("pw-2", (string?)items[id]["fields"]!["password"]);
        // The store is expected to stamp the writing device and a millisecond timestamp, because
        // the test data set neither of these.
        Assert.Equal("dev1", (string?)items[id]["updatedBy"]);
        Assert.True((long)items[id]["updated"]! > 1_600_000_000_000);
    }

    [Fact]
    public void AWrongProtectorOrADamagedFileCannotOpen()
    {
        VaultStore.Create(_dir, "acct", "dev1", _protector).Put(VaultTestData.Login("example.com", "ann"));
        // Mask 0x33 recovers the wrong key bytes, and Open must fail with a CryptographicException
        // rather than return garbage.
        Assert.ThrowsAny<CryptographicException>(() => VaultStore.Open(_dir, new XorProtector(0x33)));
        // A truncated vault file is also expected to surface as a CryptographicException, not as a
        // JSON parse error.
        File.WriteAllText(Path.Combine(_dir, "vault.json"), "{\"accountId\":");
        Assert.ThrowsAny<CryptographicException>(() => VaultStore.Open(_dir, _protector));
    }

    [Fact]
    public void AddIfAbsentAddsOnlyOnce()
    {
        var vault = VaultStore.Create(_dir, "acct", "dev1", _protector);
        // The caller's id becomes the item id, and the returned tuple's updated value must match
        // the "updated" stamp written into the item.
        var added = vault.AddIfAbsent(VaultTestData.Login("example.com", "ann"), "offer-1");
        Assert.Equal("offer-1", added?.id);
        Assert.Equal(added?.updated, (long?)added?.item["updated"]);
        // A second add under the same id returns null and keeps the first item, even though the
        // new content differs.
        Assert.Null(vault.AddIfAbsent(VaultTestData.Login("other.test", "bob"), "offer-1"));
        Assert.Equal("example.com", (string?)Assert.Single(VaultStore.Open(_dir, _protector).Items()).item["title"]);
    }

    [Fact]
    public void AnOfferOpensOnlyForTheDeviceItWasSealedFor()
    {
        var vault = VaultStore.Create(_dir, "acct", "dev1", _protector);
        var text = Encoding.UTF8.GetBytes("reading");
        var mine = VaultCrypto.SealOffer("acct", "o1", "dev1", vault.DevicePublicKey, text);
        Assert.Equal(text, vault.OpenOffer("o1", mine));

        using var otherDevice = VaultCrypto.NewDeviceKey();
        // The device id still says "dev1", but the key belongs to another device, so the public
        // key is what decides who can open the offer.
        var theirs = VaultCrypto.SealOffer("acct", "o1", "dev1", VaultCrypto.PublicBytes(otherDevice), text);
        Assert.ThrowsAny<CryptographicException>(() => vault.OpenOffer("o1", theirs));
    }

    // ---- VaultOfferImport.Process over a real store --------------------------

    static VaultOfferImport.Offer Offer(VaultStore vault, string id, JsonObject item, byte[]? publicKey = null) =>
        new(id, "Helper", VaultCrypto.SealOffer(vault.AccountId, id, vault.DeviceId, publicKey ?? vault.DevicePublicKey,
            Encoding.UTF8.GetBytes(new JsonObject { ["item"] = item }.ToJsonString())));

    [Fact]
    public void ANewOfferIsRecordedWithItsTagsAndANoteWhenTheAccountIsThere()
    {
        var vault = VaultStore.Create(_dir, "acct", "dev1", _protector);
        vault.Put(VaultTestData.Login("https://example.com", "ann", "old-password"));

        var r = VaultOfferImport.Process(vault, [
            Offer(vault, "o1", VaultTestData.Login("www.example.com", "ANN", "new-password")),
            Offer(vault, "o2", VaultTestData.Login("other.test", "bob", "pw")),
        ]);

        Assert.Equal(["o1", "o2"], r.Acknowledge);
        Assert.Equal(["o1", "o2"], r.Puts.Select(p => p.id));
        var items = vault.Items().ToDictionary(x => x.id, x => x.item);
        Assert.Equal(["from-agent", "offered by Helper"], items["o1"]["tags"]!.AsArray().Select(t => (string?)t));
        Assert.Equal("new-password", (string?)items["o1"]["fields"]!["password"]);
        Assert.StartsWith("Offered by Helper. An entry for this account", (string?)items["o1"]["note"]);
        Assert.Null(items["o2"]["note"]);
        // ByAgent groups the results by the offer's sender name and keeps the item titles in offer
        // order.
        Assert.Equal(2, r.ByAgent["Helper"].Count);
        Assert.Equal(["www.example.com", "other.test"], r.ByAgent["Helper"].Titles);
    }

    [Fact]
    public void CopiesAreAcknowledgedAndUnreadableOffersAreNot()
    {
        var vault = VaultStore.Create(_dir, "acct", "dev1", _protector);
        vault.Put(VaultTestData.Login("example.com", "ann", "same-password"));
        vault.AddIfAbsent(VaultTestData.Login("kept.test", "cy"), "o-done");
        using var otherDevice = VaultCrypto.NewDeviceKey();

        var numberTitle = VaultTestData.Login("number.test", "ed");
        // A number where a string title is expected makes this offer count as unreadable, just
        // like the offer sealed to another device.
        numberTitle["title"] = 42;

        var r = VaultOfferImport.Process(vault, [
            Offer(vault, "o-number", numberTitle),
            Offer(vault, "o-copy", VaultTestData.Login("https://www.example.com/login", "Ann", "same-password")),
            Offer(vault, "o-done", VaultTestData.Login("kept.test", "cy")),
            Offer(vault, "o-lost", VaultTestData.Login("lost.test", "di"), VaultCrypto.PublicBytes(otherDevice)),
        ]);

        // Two offers count as already there: o-copy matches an existing site, user and password
        // after normalising, and o-done's id is already in the vault.
        Assert.Equal(2, r.AlreadyThere);
        Assert.Equal(2, r.Unreadable);
        // Only offers that are already there are acknowledged. The two unreadable ones are neither
        // acknowledged nor stored.
        Assert.Equal(["o-copy", "o-done"], r.Acknowledge);
        Assert.Empty(r.Puts);
        Assert.False(vault.HasItem("o-copy"));
        Assert.Equal(2, vault.Items().Count);
    }
}

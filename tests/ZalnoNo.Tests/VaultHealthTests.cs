/*
 * Checks VaultHealth, which takes imported logins and those already in the Vault and gives each
 * import a state and a list of flags. It also checks VaultImportHistory, which keeps a log of
 * imports in a folder. Network checks go through IVaultHealthNetwork, so a fake can say which
 * sites are gone and which passwords are breached. Each test gets its own temporary folder,
 * deleted in Dispose.
 */
using System.Text.Json.Nodes;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public sealed class VaultHealthTests : IDisposable
{
    // No network: the gone hosts and the breached passwords are listed here.
    sealed class FakeNetwork : IVaultHealthNetwork
    {
        /// <summary>
        /// Only gone.test counts as unreachable.
        /// </summary>
        public Task<bool> SiteReachable(string host, CancellationToken cancel) => Task.FromResult(host != "gone.test");

        /// <summary>
        /// A password counts as breached when its prefix and suffix equal those of Breached-Pass-1,
        /// so only that one matches.
        /// </summary>
        public Task<bool> PasswordBreached(string prefix, string suffix, CancellationToken cancel) =>
            Task.FromResult(VaultHealth.PwnedPasswordRange("Breached-Pass-1") == (prefix, suffix));
    }

    /// <summary>
    /// A new GUID per test instance keeps history files from different tests apart.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "zalnono-health-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }

    [Fact]
    public async Task TheCheckupGivesEachImportItsStateAndFlags()
    {
        (string, JsonObject)[] existing =
        [
            ("e1", VaultTestData.Login("have.test", "ann", "x", updated: 50)),
            ("e2", VaultTestData.Login("newer.test", "ann", "x", updated: 500)),
            ("e3", VaultTestData.Login("twice.test", "ann")),
            ("e4", VaultTestData.Login("https://twice.test", "ANN")),
        ];
        JsonObject[] imported =
        [
            VaultTestData.Login("have.test", "ann", "Strong-Pass-1", updated: 100),
            VaultTestData.Login("newer.test", "ann", "Strong-Pass-2", updated: 100),
            VaultTestData.Login("twice.test", "ann", "Strong-Pass-3"),
            VaultTestData.Login("weak.test", "ann", "weakpass"),
            VaultTestData.Login("reused.test", "ann", "Strong-Pass-9"),
            VaultTestData.Login("reused2.test", "ann", "Strong-Pass-9"),
            VaultTestData.Login("gone.test", "ann", "Strong-Pass-4"),
            VaultTestData.Login("breached.test", "ann", "Breached-Pass-1"),
        ];

        // Imports are matched to existing logins by host and user name: have.test is newer than e1
        // and reads as existing, newer.test is older than e2 and reads as older, and twice.test
        // matches both e3 and e4, since scheme and user-name case are ignored, so it needs review.
        var results = await VaultHealth.AnalyzeAsync(imported, existing, new FakeNetwork());

        // Results keep the order of the imports; weak and reused passwords stay ready but carry
        // flags, while an unreachable site or a breached password changes the state.
        Assert.Equal(["existing", "older", "review", "ready", "ready", "ready", "site-gone", "breached"], results.Select(r => r.State));
        Assert.Equal([[], [], ["More than one matching Vault login"], ["Weak password"],
            ["Password reused in this import"], ["Password reused in this import"],
            ["Site no longer reachable"], ["Password found in known breaches"]], results.Select(r => r.Flags));
        // The summary counts states; the three ready entries are the weak one and the two reused
        // ones.
        Assert.Equal("8 in the file: 1 already in your Vault (skipped), 1 older than what you have (skipped), " +
            "1 sites no longer exist, 1 passwords found in known breaches, 3 ready to add.", VaultHealth.Summary(results));
    }

    /// <summary>
    /// An 11-character password with four kinds of character is still weak, 14 characters with
    /// three kinds pass, and long text of one or two kinds is weak.
    /// </summary>
    [Theory]
    [InlineData("Ab1!Ab1!Ab1", true)]
    [InlineData("alllowercaseletters", true)]
    [InlineData("ALLUPPER12345", true)]
    [InlineData("lowerUPPER1234", false)]
    [InlineData("lowercase-1234", false)]
    public void AWeakPasswordIsShortOrOfFewerThanThreeKinds(string password, bool weak) =>
        Assert.Equal(weak, VaultHealth.IsWeak(password));

    /// <summary>
    /// The 40-character upper-case SHA-1 hex splits into a 5-character prefix and the remaining 35
    /// characters.
    /// </summary>
    [Fact]
    public void ThePwnedRangeSplitsTheSha1AfterFiveCharacters() =>
        Assert.Equal(("5BAA6", "1EC41E8670B0E3FBB137F773CF1EC821A1D"), VaultHealth.PwnedPasswordRange("password"));

    [Fact]
    public void ImportHistoryKeepsTheNewestHundredOnDisk()
    {
        // An empty folder yields a fixed message rather than empty text.
        Assert.Equal("Nothing has been imported into your Vault from another device or an agent yet.",
            new VaultImportHistory(_dir).AsText());
        var history = new VaultImportHistory(_dir);
        // Adding 101 entries, at times 60 to 6060, goes over the limit by one.
        for (var i = 1; i <= 101; i++) history.Add("import " + i, at: i * 60);

        // A fresh instance reads the folder back, so this checks what was written to disk, not the
        // first instance's memory.
        var reread = new VaultImportHistory(_dir);
        Assert.Equal(100, reread.Entries.Count);
        // Entries come newest first, so import 101 is first and import 1 is the one dropped,
        // leaving import 2 last.
        Assert.Equal(new VaultImportHistory.Entry(101 * 60, "import 101"), reread.Entries[0]);
        Assert.Equal("import 2", reread.Entries[^1].Text);
        // The text's first line is the newest entry, ending in a colon, a space and its text.
        Assert.EndsWith(": import 101", reread.AsText().Split('\n')[0]);
    }
}

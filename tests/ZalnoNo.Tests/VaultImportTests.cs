/*
 * Checks the helpers used to match and read imported Vault items. These decide which existing
 * items are the same login, gather a login's websites, reduce a site to a host, and let VaultTotp
 * read a TOTP secret. MatchingIds builds on Websites and NormalizedHost, comparing types, hosts
 * and user names across the two sides.
 */
using System.Text.Json.Nodes;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class VaultImportTests
{
    [Fact]
    public void OnlyEntriesForTheSameAccountMatch()
    {
        // The import's URL reduces to example.com, and its user name is compared without regard to
        // case.
        var item = VaultTestData.Login("https://www.Example.com/login", "Ann");
        (string, JsonObject)[] existing =
        [
            ("same", VaultTestData.Login("example.com", "ann")),
            ("also", new JsonObject { ["type"] = "login", ["fields"] = new JsonObject
                { ["username"] = "ANN", ["websites"] = new JsonArray("other.test", "http://example.com:8080") } }),
            ("other-type", VaultTestData.Login("example.com", "ann", type: "ssh")),
            ("other-host", VaultTestData.Login("example.org", "ann")),
            ("other-user", VaultTestData.Login("example.com", "bob")),
        ];
        // Matches keep the order of existing; "also" matches through a second website whose scheme
        // and port are ignored, while a different type, host or user each rules an item out.
        Assert.Equal(["same", "also"], VaultImport.MatchingIds(item, existing));
    }

    /// <summary>
    /// A url already in the websites list is not repeated, and blank or empty entries are dropped.
    /// </summary>
    [Theory]
    [InlineData("""{"websites":["a.test","b.test"],"url":"c.test"}""", "a.test|b.test|c.test")]
    [InlineData("""{"websites":["a.test","https://b.test"],"url":"https://b.test"}""", "a.test|https://b.test")]
    [InlineData("""{"url":"https://c.test/x"}""", "https://c.test/x")]
    [InlineData("""{"websites":[" ", ""],"url":""}""", "")]
    [InlineData("""{}""", "")]
    public void WebsitesAreTheListThenTheUrl(string fields, string expected) =>
        Assert.Equal(expected, string.Join("|", VaultImport.Websites(JsonNode.Parse(fields)!.AsObject())));

    /// <summary>
    /// Scheme, path, query, port, user info, a trailing dot and a leading www label are removed and
    /// the rest is lower-cased; www glued to the name stays, and blank text or text with spaces
    /// gives an empty host.
    /// </summary>
    [Theory]
    [InlineData("https://www.Example.COM/login?x=1", "example.com")]
    [InlineData("Example.com", "example.com")]
    [InlineData("www.example.com:8443/path", "example.com")]
    [InlineData("http://user@mail.example.org.", "mail.example.org")]
    [InlineData("wwwexample.com", "wwwexample.com")]
    [InlineData("  ", "")]
    [InlineData("not a host", "")]
    public void NormalizedHostIsTheLowerCaseHostWithoutWww(string site, string expected) =>
        Assert.Equal(expected, VaultImport.NormalizedHost(site));

    /// <summary>
    /// A bare secret may be in any case, hold spaces and end in padding; a link must be otpauth
    /// with type totp, in any case, and may have the secret parameter in any position.
    /// </summary>
    [Theory]
    [InlineData("JBFHX9CSUMMI2IFV", "482e311b19f1873d4a09")]
    [InlineData("jbsw y3dp ehpk 3pxp", "482e311b19f1873d4a09")]
    [InlineData("MZXW6===", "666f6f")]
    [InlineData("otpauth://totp/Example:ann@example.com?secret=JBFHX9CSUMMI2IFV&issuer=Example", "482e311b19f1873d4a09")]
    [InlineData("OTPAUTH://TOTP/x?issuer=X&secret=mzxw6", "666f6f")]
    [InlineData("otpauth://hotp/x?secret=JBFHX9CSUMMI2IFV&counter=1", null)]
    [InlineData("https://totp/x?secret=JBFHX9CSUMMI2IFV", null)]
    [InlineData("otpauth://totp/x?issuer=X", null)]
    [InlineData("otpauth://totp/x?secret=JBSW1", null)]
    [InlineData("JBSWY3DP1", null)]
    [InlineData("MZXW6=A", null)]
    [InlineData("MZXW6A", null)]
    [InlineData("", null)]
    public void TotpTakesABase32SecretOrATotpLink(string text, string? secret)
    {
        // Invalid characters, padding before the end, an hotp link, another scheme, a missing
        // secret and empty text each return false; MZXW6A fails while MZXW6 with or without
        // padding passes.
        Assert.Equal(secret != null, VaultTotp.TryParse(text, out var bytes));
        // The hex of the bytes is compared only when parsing should succeed, so on failure the out
        // value is not checked.
        if (secret != null) Assert.Equal(secret, Convert.ToHexString(bytes).ToLowerInvariant());
    }
}

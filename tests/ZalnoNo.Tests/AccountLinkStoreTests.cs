/*
 * Checks the pure text helpers of AccountLinkStore: the status line built from a link record, the
 * normalizing and checking of a typed pairing code, and the message chosen for each linking error
 * code. Every case passes literal input to a static method and compares the returned string or
 * flag, so no stored state is involved.
 */
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class AccountLinkStoreTests
{
    [Theory]
    [InlineData("Ann", "Office PC", null, "Linked to Ann's accounts.example account as Office PC")]
    [InlineData("Ann", " ", null, "Linked to Ann's accounts.example account")]
    [InlineData("", "Office PC", "the family plan", "Linked to a accounts.example account as Office PC, automatically because the family plan")]
    public void StatusSaysWhoseAccountAndWhy(string label, string displayName, string? reason, string expected)
    {
        // The null-forgiving operator lets a null reason reach the record. The rows show that a
        // null reason adds no "automatically because" clause, that a blank display name adds no
        // "as" clause, and that an empty label falls back to "a".
        var record = new AccountLinkRecord { AccountLabel = label, DisplayName = displayName, AutolinkReason = reason! };
        Assert.Equal(expected, AccountLinkStore.StatusText(record));
        Assert.Equal("Not linked", AccountLinkStore.StatusText(null!));
    }

    [Theory]
    [InlineData(" abcd-efgh ", "ABCDEFGH", true)]
    [InlineData("2345 6789", "23456789", true)]
    [InlineData("ABCDEFG", "ABCDEFG", false)]
    [InlineData("ABCDEF01", "ABCDEF01", false)]
    [InlineData(null, "", false)]
    public void APairingCodeIsNormalizedThenChecked(string? typed, string normalized, bool valid)
    {
        // Normalizing trims the input, drops dashes and spaces, upper-cases the rest and turns
        // null into an empty string. Validity is then checked on the normalized form: seven
        // characters fail, and so does an eight-character code that contains 0 and 1, while digits
        // 2 to 9 pass.
        Assert.Equal(normalized, AccountLinkStore.NormalizeCode(typed!));
        Assert.Equal(valid, AccountLinkStore.IsValidCode(normalized));
    }

    /// <summary>
    /// StartsWith fixes only the opening of each message. A null or empty error both mean success
    /// and give the linked text, and an unknown code such as boom is echoed in parentheses.
    /// </summary>
    [Theory]
    [InlineData(null, "Linked to Ann's accounts.example account as Office PC.")]
    [InlineData("", "Linked to Ann's accounts.example account as Office PC.")]
    [InlineData("invalid_code", "That pairing code wasn't found.")]
    [InlineData("expired", "That pairing code has expired.")]
    [InlineData("already_linked", "This computer is already linked to another accounts.example account.")]
    [InlineData("not_registered", "ZalnoNo isn't connected to its server yet.")]
    [InlineData("rate_limited", "Too many tries.")]
    [InlineData("timeout", "The ZalnoNo server didn't answer.")]
    [InlineData("offline", "ZalnoNo isn't connected to its server. Try again when ZalnoNo is online.")]
    [InlineData("boom", "Linking didn't work (boom). Try again with a new pairing code.")]
    public void EachLinkingResultHasItsOwnMessage(string? error, string expectedStart) =>
        Assert.StartsWith(expectedStart, AccountLinkStore.ResultMessage(error!, "Ann", "Office PC"));
}

/*
 * Checks VaultMerge.Merge, a three-way merge of a base item with two edited copies, here called
 * mine and theirs. Merge keeps each side's own field changes. When both sides change one field,
 * the later updated time wins and the other value goes into the item's history. It also checks
 * VaultScrub, whose static set is filled by Remember, used by Apply and emptied by Forget.
 */
using System.Text.Json.Nodes;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class VaultMergeTests
{
    /// <summary>
    /// Builds a login with a user name, a password, an updated time and the device that made the
    /// change, plus optional history.
    /// </summary>
    static JsonObject Item(string user, string password, long updated, string by, JsonArray? history = null)
    {
        var item = new JsonObject
        {
            ["type"] = "login", ["title"] = "Bank", ["updated"] = updated, ["updatedBy"] = by,
            ["fields"] = new JsonObject { ["username"] = user, ["password"] = password },
        };
        if (history != null) item["history"] = history;
        return item;
    }

    /// <summary>
    /// Makes password history entries at the given times; equal times give identical entries, which
    /// lets the test check that duplicates are kept once.
    /// </summary>
    static JsonArray Entries(params int[] at) =>
        new(at.Select(a => (JsonNode)new JsonObject { ["field"] = "fields.password", ["value"] = "v" + a, ["from"] = "d", ["at"] = a }).ToArray());

    [Fact]
    public void AChangeOnEitherSideIsKept()
    {
        // Mine changed the user name and theirs the password, so both changes are kept, updated is
        // the larger value 5 with its updatedBy, and no history is written.
        var merged = VaultMerge.Merge(Item("ann", "p0", 1, "a"), Item("ann2", "p0", 5, "a"), Item("ann", "p1", 3, "b"));
        Assert.Equal("ann2", (string?)merged["fields"]!["username"]);
        Assert.Equal("p1", (string?)merged["fields"]!["password"]);
        Assert.Equal(5, (long)merged["updated"]!);
        Assert.Equal("a", (string?)merged["updatedBy"]);
        Assert.Null(merged["history"]);
    }

    [Fact]
    public void BothChangedTheLaterWinsAndTheOtherGoesToHistory()
    {
        // Mine at 200 beats theirs at 100, so theirs is kept in history with its value, device and
        // time.
        var merged = VaultMerge.Merge(Item("ann", "p0", 1, "a"), Item("ann", "mine", 200, "laptop"), Item("ann", "theirs", 100, "desk"));
        Assert.Equal("mine", (string?)merged["fields"]!["password"]);
        var entry = Assert.Single(merged["history"]!.AsArray())!;
        Assert.True(JsonNode.DeepEquals(new JsonObject
            { ["field"] = "fields.password", ["value"] = "theirs", ["from"] = "desk", ["at"] = 100 }, entry));

        // Reversing the times makes theirs win and puts laptop's value in history.
        merged = VaultMerge.Merge(Item("ann", "p0", 1, "a"), Item("ann", "mine", 100, "laptop"), Item("ann", "theirs", 200, "desk"));
        Assert.Equal("theirs", (string?)merged["fields"]!["password"]);
        Assert.Equal("laptop", (string?)merged["history"]![0]!["from"]);
    }

    [Fact]
    public void HistoryFromBothSidesIsKeptOnceAndAtMostTen()
    {
        // Times 3 to 7 appear on both sides, giving 12 distinct old entries plus the new losing
        // value; the result is cut to ten with that new entry last.
        var merged = VaultMerge.Merge(Item("ann", "p0", 1, "a"),
            Item("ann", "mine", 200, "laptop", Entries(1, 2, 3, 4, 5, 6, 7)),
            Item("ann", "theirs", 100, "desk", Entries(3, 4, 5, 6, 7, 8, 9, 10, 11, 12)));
        var history = merged["history"]!.AsArray();
        Assert.Equal(10, history.Count);
        Assert.Equal(10, history.Select(h => h!.ToJsonString()).Distinct().Count());
        Assert.Equal("theirs", (string?)history[^1]!["value"]);
    }
}

// VaultScrub remembers in one static set, so its tests stay in this one class.
public class VaultScrubTests
{
    [Fact]
    public void RememberedValuesAreHiddenUntilForgotten()
    {
        // The set is static, so values left by earlier runs are cleared first.
        VaultScrub.Forget();
        VaultScrub.Remember("hunter22");
        VaultScrub.Remember("abc");
        // A null value is accepted and adds nothing.
        VaultScrub.Remember(null);
        // hunter22 is hidden in both places, while the three-letter abc is left visible.
        Assert.Equal("login [vault] failed: abc, [vault]", VaultScrub.Apply("login hunter22 failed: abc, hunter22"));
        VaultScrub.Forget();
        VaultScrub.Remember("hunter");
        VaultScrub.Remember("hunter22");
        // The whole of hunter22 is replaced, not just its hunter part with 22 left behind.
        Assert.Equal("login [vault]", VaultScrub.Apply("login hunter22"));
        VaultScrub.Forget();
        // After Forget nothing is hidden.
        Assert.Equal("login hunter22", VaultScrub.Apply("login hunter22"));
    }
}

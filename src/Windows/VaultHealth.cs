/*
 * Grades each imported login before it is added, giving it a state and a list of readable flags;
 * Summary then counts those states for the import dialog. AnalyzeAsync first tallies passwords
 * across the whole import so reuse can be flagged per item. It then matches each item against
 * existing Vault entries and asks the network interface whether the site answers and whether the
 * password appears in breaches. Network results replace only the "ready" state, so matched items
 * keep "existing", "older" or "review".
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

public static class VaultHealth
{
	/// Banks, payment, and brokerage hosts.
	public static bool IsFinancialHost(string host) =>
		new[] { "bank", "credit", "payment", "pay", "broker", "invest", "finance" }
			.Any(word => host.Contains(word, StringComparison.OrdinalIgnoreCase));

    /// SHA-1 range pair (prefix, suffix) for the k-anonymous breached-password query.
    public static (string Prefix, string Suffix) PwnedPasswordRange(string password)
    {
        // Convert.ToHexString gives 40 uppercase hex characters, split here into a 5-character
        // prefix and a 35-character suffix.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(password)));
        return (hash[..5], hash[5..]);
    }

    /// Under 12 characters, or fewer than three character types.
    public static bool IsWeak(string password)
    {
        // Counts how many of four character classes occur. For example, "Summer2024" has lower,
        // upper and digit (three types) but only 10 characters, so it is still weak.
        var types = new[] { password.Any(char.IsLower), password.Any(char.IsUpper),
            password.Any(char.IsDigit), password.Any(c => !char.IsLetterOrDigit(c)) }.Count(x => x);
        return password.Length < 12 || types < 3;
    }

    /// Checks every import in turn.
    public static async Task<List<VaultHealthResult>> AnalyzeAsync(
        IEnumerable<JsonObject> imported,
        IEnumerable<(string Id, JsonObject Value)> existing,
        IVaultHealthNetwork? network = null,
        CancellationToken cancel = default)
    {
        network ??= new VaultHealthNetwork();
        // Materialized once because each item searches it again, both in MatchingIds and in the
        // First lookup below.
        var old = existing.ToList();
        // Blank passwords are dropped here so empty fields never count as reuse.
        var passwords = imported
            .Select(i => (string?)(i["fields"] as JsonObject)?["password"] ?? "")
            .Where(p => p.Length > 0)
            .GroupBy(p => p)
            .ToDictionary(g => g.Key, g => g.Count());

        var results = new List<VaultHealthResult>();
        foreach (var item in imported)
        {
            var fields = item["fields"] as JsonObject ?? new JsonObject();
            var password = (string?)fields["password"] ?? "";
            var flags = new List<string>();
            var matches = VaultImport.MatchingIds(item, old);
            var state = "ready";
            if (matches.Count == 1)
            {
                var updated = item["updated"]?.GetValue<long>() ?? 0;
                var theirs = old.First(x => x.Id == matches[0]).Value["updated"]?.GetValue<long>() ?? 0;
                // "older" needs a nonzero import timestamp. Imported 100 against existing 200
                // gives "older"; imported 0 always gives "existing".
                state = updated > 0 && theirs > updated ? "older" : "existing";
            }
            else if (matches.Count > 1)
            {
                state = "review";
                flags.Add("More than one matching Vault login");
            }
            if (!string.IsNullOrEmpty(password) && IsWeak(password))
                flags.Add("Weak password");
            if (!string.IsNullOrEmpty(password) && passwords.GetValueOrDefault(password) > 1)
                flags.Add("Password reused in this import");

            // Takes the first website that normalizes to a non-empty host; items without one skip
            // the reachability check.
            var host = VaultImport.Websites(fields).Select(VaultImport.NormalizedHost)
                .FirstOrDefault(h => h.Length > 0) ?? "";
            if (host.Length > 0 && !await network.SiteReachable(host, cancel))
            {
                flags.Add("Site no longer reachable");
                if (state == "ready") state = "site-gone";
            }
            if (!string.IsNullOrEmpty(password))
            {
                var (prefix, suffix) = PwnedPasswordRange(password);
                if (await network.PasswordBreached(prefix, suffix, cancel))
                {
                    flags.Add("Password found in known breaches");
                    // Runs after the site check, so an item that is both unreachable and breached
                    // stays "site-gone" while keeping both flags.
                    if (state == "ready") state = "breached";
                }
            }
            results.Add(new VaultHealthResult(item, state, flags));
        }
        return results;
    }

    /// One-line summary for the import dialog.
	public static string Summary(IEnumerable<VaultHealthResult> values)
	{
		var list = values.ToList();
		var existing = list.Count(x => x.State == "existing");
		var older = list.Count(x => x.State == "older");
		var gone = list.Count(x => x.State == "site-gone");
		var breached = list.Count(x => x.State == "breached");
		var ready = list.Count(x => x.Ready);
		return $"{list.Count} in the file: {existing} already in your Vault (skipped), " +
			$"{older} older than what you have (skipped), {gone} sites no longer exist, " +
			$"{breached} passwords found in known breaches, {ready} ready to add.";
	}
}

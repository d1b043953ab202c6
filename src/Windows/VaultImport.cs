using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

// Telling whether an item coming in is for an account the vault already holds.

public static class VaultImport
{
	// An item's web addresses: its websites list, then its url when that is not among them.
	public static List<string> Websites(JsonObject fields)
	{
		var sites = new List<string>();
		if (fields["websites"] is JsonArray list)
			foreach (var node in list)
				if (Text(node) is { Length: > 0 } site) sites.Add(site);
		if (Text(fields["url"]) is { Length: > 0 } url && !sites.Contains(url, StringComparer.OrdinalIgnoreCase))
			sites.Add(url);
		return sites;
	}

	static string? Text(JsonNode? node) =>
		node is JsonValue value && value.TryGetValue<string>(out var text) ? text.Trim() : null;

	// The lower-case host of an address or a bare host name, without "www."; "" when there is none.
	public static string NormalizedHost(string site)
	{
		var value = (site ?? "").Trim();
		if (value.Length == 0) return "";
		if (!value.Contains("://")) value = "https://" + value;
		if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)) return "";
		var host = uri.Host.TrimEnd('.').ToLowerInvariant();
		return host.StartsWith("www.", StringComparison.Ordinal) ? host[4..] : host;
	}

	// The entries for the same account: the same type, a host in common, and the same
	// user name, ignoring case.
	public static List<string> MatchingIds(JsonObject item, IEnumerable<(string Id, JsonObject Item)> existing)
	{
		var ids = new List<string>();
		var fields = item["fields"] as JsonObject ?? [];
		var hosts = Hosts(fields);
		if (hosts.Count == 0) return ids;
		var type = (string?)item["type"];
		var user = (string?)fields["username"] ?? "";
		foreach (var (id, other) in existing)
		{
			if ((string?)other["type"] != type) continue;
			var theirs = other["fields"] as JsonObject ?? [];
			if (!string.Equals((string?)theirs["username"] ?? "", user, StringComparison.OrdinalIgnoreCase)) continue;
			if (Hosts(theirs).Overlaps(hosts)) ids.Add(id);
		}
		return ids;
	}

	static HashSet<string> Hosts(JsonObject fields) =>
		Websites(fields).Select(NormalizedHost).Where(h => h.Length > 0).ToHashSet(StringComparer.Ordinal);
}

// What was recorded from offers, for one agent: how many, and their titles.
public static class VaultImportReport
{
	public sealed class Tally
	{
		public int Count { get; private set; }
		public List<string> Titles { get; } = [];

		public void Add(JsonObject item, string who)
		{
			Count++;
			Titles.Add((string?)item["title"] ?? "");
		}
	}
}

// Two-factor setup codes: an otpauth://totp link with a base32 secret, or the bare secret.
public static class VaultTotp
{
	const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

	public static bool TryParse(string text, out byte[] secret)
	{
		secret = [];
		var value = (text ?? "").Trim();
		if (value.StartsWith("otpauth://", StringComparison.OrdinalIgnoreCase))
		{
			if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || !uri.Host.Equals("totp", StringComparison.OrdinalIgnoreCase))
				return false;
			var found = uri.Query.TrimStart('?').Split('&')
				.Select(p => p.Split('=', 2))
				.FirstOrDefault(p => p.Length == 2 && Uri.UnescapeDataString(p[0]) == "secret");
			if (found is null) return false;
			value = Uri.UnescapeDataString(found[1]);
		}
		return TryBase32(value, out secret);
	}

	// RFC 4648 base32; spaces, lower case and trailing "=" padding allowed.
	static bool TryBase32(string text, out byte[] bytes)
	{
		bytes = [];
		var chars = text.Replace(" ", "").ToUpperInvariant().TrimEnd('=');
		// a length that no whole number of bytes encodes to is not base32
		if (chars.Length == 0 || (chars.Length % 8) is 1 or 3 or 6) return false;
		var result = new List<byte>();
		int buffer = 0, bits = 0;
		foreach (var ch in chars)
		{
			var index = Alphabet.IndexOf(ch);
			if (index < 0) return false;
			buffer = (buffer << 5) | index;
			bits += 5;
			if (bits >= 8)
			{
				bits -= 8;
				result.Add((byte)(buffer >> bits));
				buffer &= (1 << bits) - 1;
			}
		}
		bytes = [.. result];
		return true;
	}
}

using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;


// Merging two recordings of the same item, made in isolation, without losing either one.

// One person on two machines, or two sessions sharing one vault, can edit the same login at
// the same time. Whoever syncs second must not take away what the other one wrote. The date
// is what decides which value wins. But a wrong date then wins silently, which is the worst
// of both: the value a person most recently chose is thrown away, and they never know. So
// when the two sides tore on the same field and it had been agreed before, the value that
// did not win goes into the item's history with who wrote it and when. No nagging, and
// nothing is destroyed. The person looks; they decide.
//
// The rule itself is unchanged and still plain: the later date wins. Only what is kept
// differs, and it is kept somewhere the person already goes.

public static class VaultMerge
{
	const int HistoryLimit = 10;

	public static JsonObject Merge(JsonObject baseItem, JsonObject local, JsonObject remote)
	{
		baseItem ??= [];
		var localWins = (long?)local["updated"] > (long?)remote["updated"];

		var res = new JsonObject();
		var history = (remote["history"] as JsonArray)?.DeepClone() as JsonArray ?? [];
		var receiving = local["history"] as JsonArray ?? [];
		foreach (var e in receiving)
			if (!history.Any(h => JsonNode.DeepEquals(h, e)))
				history.Add(e?.DeepClone());

		MergeInto(res, baseItem, local, remote, "", skipMeta: true, local, remote, ref localWins, ref history);
		var fields = new JsonObject();
		MergeInto(fields, baseItem["fields"] as JsonObject, local["fields"] as JsonObject ?? [],
			remote["fields"] as JsonObject ?? [], "fields.", skipMeta: false, local, remote, ref localWins, ref history);
		res["fields"] = fields;

		var winner = localWins ? local : remote;
		res["updated"] = Math.Max((long?)local["updated"] ?? 0, (long?)remote["updated"] ?? 0);
		res["updatedBy"] = (string)winner["updatedBy"];
		while (history.Count > HistoryLimit)
			history.RemoveAt(0);
		if (history.Count > 0)
			res["history"] = history;
		return res;
	}

	// At the top level, meta fields are handled already; merging `updated` again by the
	// per-field path would be harmless but wasteful and confusing.
	static readonly HashSet<string> Meta = ["updated", "updatedBy", "history", "fields"];

	static void MergeInto(JsonObject target, JsonObject? b, JsonObject l, JsonObject r, string prefix, bool skipMeta, JsonObject local, JsonObject remote, ref bool localWins, ref JsonArray history)
	{
		var names = l.Select(p => p.Key).Union(r.Select(p => p.Key));
		foreach (var f in names.Distinct())
		{
			if (skipMeta && Meta.Contains(f)) continue;

			var bv = b?[f];
			var lv = l[f];
			var rv = r[f];

			// same value on both sides: nothing to decide, and nothing to warn about.
			if (JsonNode.DeepEquals(lv, rv) || JsonNode.DeepEquals(lv, bv))
			{
				if (rv != null) target[f] = rv.DeepClone();
				continue;
			}
			if (JsonNode.DeepEquals(rv, bv))
			{
				if (lv != null) target[f] = lv.DeepClone();
				continue;
			}

			// both sides changed this field from what they agreed. That is the case worth
			// telling the person about; either choice is the person's to make.
			var taken = localWins ? lv : rv;
			var dropped = localWins ? rv : lv;
			var droppedSide = localWins ? remote : local;

			history.Add(new JsonObject
			{
				["field"] = prefix + f,
				["value"] = dropped?.DeepClone(),
				["from"] = (string)droppedSide["updatedBy"],
				["at"] = (long?)droppedSide["updated"],
			});
			if (taken != null) target[f] = taken.DeepClone();
		}
	}
}

// Reading what an agent offered, and deciding what, if anything, still needs recording.

// An offer whose id is already in the vault, or that repeats an entry already there, is
// left alone and acknowledged. An offer that cannot be opened or read is counted and not
// acknowledged, so it is offered again later.

public static class VaultOfferImport
{
	public sealed record Offer(string OfferId, string Agent, JsonObject Sealed);

	public sealed class Result
	{
		// offers already present, left alone
		public int AlreadyThere { get; set; }
		public int Unreadable { get; set; }
		public List<(string id, long updated, JsonObject item)> Puts { get; } = [];
		// handed to whoever read them: either recorded, or already there. Unreadable offers
		// stay and are offered again: a vault that was read with the wrong key was not lost,
		// and holding it till it can be read again is the recovery path.
		public List<string> Acknowledge { get; } = new();
		// what was recorded, by who asked for it
		public Dictionary<string, VaultImportReport.Tally> ByAgent { get; } = new(StringComparer.Ordinal);
	}

	public static Result Process(VaultStore vault, IEnumerable<Offer> offers)
	{
		var r = new Result();
		List<(string id, JsonObject item)>? existing = null;

		foreach (var offer in offers)
		{
			JsonObject item;
			try
			{
				// another key cannot open this offer, and that is not a reason to refuse it.
				item = JsonNode.Parse(System.Text.Encoding.UTF8.GetString(vault.OpenOffer(offer.OfferId, offer.Sealed)))!.AsObject();
			}
			catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException
				or FormatException or System.Text.Json.JsonException or InvalidOperationException or NullReferenceException)
			{
				r.Unreadable++;
				continue;
			}

			if (item["item"] is not JsonObject offered
				|| offered["title"] is not JsonValue title || !title.TryGetValue(out string? titleText) || string.IsNullOrWhiteSpace(titleText)
				|| offered["type"] is not JsonValue type || !type.TryGetValue(out string? typeText) || string.IsNullOrWhiteSpace(typeText))
			{
				r.Unreadable++; // readable, but not somewhere to write down a password
				continue;
			}

			var by = (string?)item["agent"] ?? offer.Agent;
			var who = string.IsNullOrEmpty(by) ? "an agent" : by;
			if (vault.HasItem(offer.OfferId)) { r.AlreadyThere++; r.Acknowledge.Add(offer.OfferId); continue; }

			existing ??= vault.Items();

			var newItem = new JsonObject {
				["type"] = (string)offered["type"]!,
				["title"] = (string)offered["title"]!,
				["fields"] = (offered["fields"] as JsonObject)?.DeepClone() ?? new JsonObject(),
				["tags"] = new JsonArray { "from-agent", "offered by " + who },
				["offeredBy"] = who,
			};
			if (IsCopyOfSomethingHere(newItem, existing))
			{
				r.AlreadyThere++;
				r.Acknowledge.Add(offer.OfferId);
				continue;
			}
			if (VaultImport.MatchingIds(newItem, existing).Count > 0)
				newItem["note"] = "Offered by " + who + ". An entry for this account was already in your Vault and was left unchanged.";

			var put = vault.AddIfAbsent(newItem, offer.OfferId);
			if (put is { } p)
			{
				r.Puts.Add(p);
				existing.Add((offer.OfferId, newItem));
				if (!r.ByAgent.TryGetValue(who, out var t)) r.ByAgent[who] = t = new VaultImportReport.Tally();
				t.Add(newItem, who);
			}
			r.Acknowledge.Add(offer.OfferId);
		}
		return r;
	}

	// An offer is a copy when an entry of the same type has the same title and the same
	// fields. For a login, an entry for the same account with the same password counts too.
	static bool IsCopyOfSomethingHere(JsonObject item, List<(string id, JsonObject item)> existing)
	{
		var fields = item["fields"] as JsonObject ?? new JsonObject();
		foreach (var (_, o) in existing)
		{
			if ((string?)o["type"] != (string?)item["type"]) continue;
			var ef = o["fields"] as JsonObject ?? new JsonObject();
			if (fields.ToJsonString() == ef.ToJsonString() &&
				string.Equals((string?)o["title"], (string?)item["title"], StringComparison.OrdinalIgnoreCase)) return true;

			if ((string?)item["type"] != "login") continue;
			if (VaultImport.MatchingIds(item, [("x", o)]).Count == 0) continue;
			var p = (string?)fields["password"];
			if (p is { Length: > 0 } && p == (string?)ef["password"]) return true;
		}
		return false;
	}
}

// The credential fields, and a way of making sure a remembered secret value is never shown
// back in a message: every remembered value found there is replaced by "[vault]".

public static class VaultScrub
{
	public static readonly string[] SecretFields =
	[
		"password", "privateKey", "token", "secret", "code", "pin", "cvv", "passphrase", "recoveryKey",
	];

	// The values remembered so far, until they are forgotten all at once.
	static readonly HashSet<string> Secrets = new(StringComparer.Ordinal);
	static readonly object Gate = new();

	public static void Forget()
	{
		lock (Gate) Secrets.Clear();
	}

	// Short values are left alone, because clearing them would blank the words around them.
	// A password that is shorter than this cannot be found at all, and that is its loss.
	public static void Remember(string? value)
	{
		lock (Gate) if (value is { Length: >= 4 }) Secrets.Add(value);
	}

	public static string Apply(string message)
	{
		lock (Gate)
		{
			foreach (var secret in Secrets.OrderByDescending(s => s.Length))
				if (message.Contains(secret, StringComparison.Ordinal))
					message = message.Replace(secret, "[vault]", StringComparison.Ordinal);
		}
		return message;
	}

	public static bool IsSecretField(string? name) => SecretFields.Any(f => string.Equals(f, name, StringComparison.OrdinalIgnoreCase));
}

using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

// SKELETON: signatures agreed for the helpers; bodies to be written.
public static class VaultImport
{
	public static List<string> Websites(JsonObject fields) => throw new NotImplementedException();
	public static string NormalizedHost(string site) => throw new NotImplementedException();
	public static List<string> MatchingIds(JsonObject item, IEnumerable<(string Id, JsonObject Item)> existing) => throw new NotImplementedException();
}

public static class VaultImportReport
{
	public sealed class Tally
	{
		public void Add(JsonObject item, string who) => throw new NotImplementedException();
	}
}

public static class VaultTotp
{
	public static bool TryParse(string text, out byte[] secret) => throw new NotImplementedException();
}

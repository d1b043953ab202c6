using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

// SKELETON: signatures agreed for the helpers; bodies to be written.
public sealed class VaultStore
{
	public string AccountId { get; } = "";
	public string DeviceId { get; } = "";
	public byte[] DevicePublicKey { get; } = [];

	public static bool Exists(string directory) => throw new NotImplementedException();
	public static VaultStore Create(string directory, string accountId, string deviceId, IVaultKeyProtector protector) => throw new NotImplementedException();
	public static VaultStore Open(string directory, IVaultKeyProtector protector) => throw new NotImplementedException();

	public byte[] OpenOffer(string offerId, JsonObject sealedOffer) => throw new NotImplementedException();
	public bool HasItem(string id) => throw new NotImplementedException();
	public List<(string id, JsonObject item)> Items() => throw new NotImplementedException();
	public (string id, long updated, JsonObject item)? AddIfAbsent(JsonObject item, string id) => throw new NotImplementedException();
	public string Put(JsonObject item, string? id = null) => throw new NotImplementedException();
}

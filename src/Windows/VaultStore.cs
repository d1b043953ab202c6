using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

// This device's vault on disk: one vault.json in its directory, holding the account and
// device, this device's private key as the protector left it, the vault key wrapped for
// this device, and every item sealed under its id and revision.
public sealed class VaultStore
{
	const string FileName = "vault.json";

	public string AccountId { get; } = "";
	public string DeviceId { get; } = "";
	public byte[] DevicePublicKey { get; } = [];

	readonly string _path;
	readonly ECDiffieHellman _deviceKey;
	readonly byte[] _vaultKey;
	readonly JsonObject _file;

	VaultStore(string path, JsonObject file, string accountId, string deviceId, ECDiffieHellman deviceKey, byte[] vaultKey)
	{
		_path = path;
		_file = file;
		AccountId = accountId;
		DeviceId = deviceId;
		_deviceKey = deviceKey;
		DevicePublicKey = VaultCrypto.PublicBytes(deviceKey);
		_vaultKey = vaultKey;
	}

	JsonObject ItemsOnDisk => (JsonObject)_file["items"]!;

	public static bool Exists(string directory) => File.Exists(Path.Combine(directory, FileName));

	// A new vault: a fresh device key and vault key, and no items yet.
	public static VaultStore Create(string directory, string accountId, string deviceId, IVaultKeyProtector protector)
	{
		var deviceKey = VaultCrypto.NewDeviceKey();
		var vaultKey = VaultCrypto.NewKey();
		var devicePublic = VaultCrypto.PublicBytes(deviceKey);
		var file = new JsonObject
		{
			["accountId"] = accountId,
			["deviceId"] = deviceId,
			["devicePublic"] = VaultCrypto.B64u(devicePublic),
			["devicePrivate"] = VaultCrypto.B64u(protector.Protect(VaultCrypto.PrivateBytes(deviceKey))),
			["wrappedKey"] = VaultCrypto.WrapForDevice(vaultKey, accountId, deviceId, devicePublic),
			["items"] = new JsonObject(),
		};
		Directory.CreateDirectory(directory);
		var store = new VaultStore(Path.Combine(directory, FileName), file, accountId, deviceId, deviceKey, vaultKey);
		store.Save();
		return store;
	}

	// A wrong protector or a damaged file throws CryptographicException.
	public static VaultStore Open(string directory, IVaultKeyProtector protector)
	{
		var path = Path.Combine(directory, FileName);
		try
		{
			var file = JsonNode.Parse(File.ReadAllText(path, Encoding.UTF8))!.AsObject();
			var accountId = (string)file["accountId"]!;
			var deviceId = (string)file["deviceId"]!;
			_ = file["items"]!.AsObject(); // a damaged file fails here, not at the first read
			var deviceKey = VaultCrypto.DeviceKeyFromPrivate(
				protector.Unprotect(VaultCrypto.UnB64u((string)file["devicePrivate"]!)),
				VaultCrypto.UnB64u((string)file["devicePublic"]!));
			var vaultKey = VaultCrypto.UnwrapOnDevice(accountId, deviceId, deviceKey, file["wrappedKey"]!.AsObject());
			return new VaultStore(path, file, accountId, deviceId, deviceKey, vaultKey);
		}
		catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException
			or NullReferenceException or ArgumentException)
		{
			throw new CryptographicException("Damaged vault file.", ex);
		}
	}

	public byte[] OpenOffer(string offerId, JsonObject sealedOffer) =>
		VaultCrypto.OpenOffer(AccountId, offerId, DeviceId, _deviceKey, sealedOffer);

	public bool HasItem(string id) => ItemsOnDisk.ContainsKey(id);

	public List<(string id, JsonObject item)> Items()
	{
		var items = new List<(string id, JsonObject item)>();
		foreach (var (id, node) in ItemsOnDisk)
		{
			var plaintext = VaultCrypto.DecryptItem(_vaultKey, AccountId, id, (long)node!["rev"]!, node["envelope"]!.AsObject());
			items.Add((id, JsonNode.Parse(plaintext)!.AsObject()));
		}
		return items;
	}

	// Records an item under an id not yet used; null when the id is already there.
	public (string id, long updated, JsonObject item)? AddIfAbsent(JsonObject item, string id)
	{
		if (HasItem(id)) return null;
		var updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		item["updated"] = updated;
		Seal(item, id);
		return (id, updated, item);
	}

	// Records a new revision of an item (a new item when id is null) and returns its id.
	public string Put(JsonObject item, string? id = null)
	{
		id ??= Guid.NewGuid().ToString("N");
		item["updated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
		item["updatedBy"] = DeviceId;
		Seal(item, id);
		return id;
	}

	void Seal(JsonObject item, string id)
	{
		var rev = ((long?)ItemsOnDisk[id]?["rev"] ?? 0) + 1;
		ItemsOnDisk[id] = new JsonObject
		{
			["rev"] = rev,
			["envelope"] = VaultCrypto.EncryptItem(_vaultKey, AccountId, id, rev, Encoding.UTF8.GetBytes(item.ToJsonString())),
		};
		Save();
	}

	// Written beside the old file and moved over it, so a failed write leaves the old vault.
	void Save()
	{
		var temp = _path + ".tmp";
		File.WriteAllText(temp, _file.ToJsonString(), Encoding.UTF8);
		File.Move(temp, _path, overwrite: true);
	}
}

namespace ZalnoNo.Windows;

using System.IO;
using System.Text.Json;

/// <summary>
/// Items the user has imported into their Vault from another device or an agent, kept in
/// ``import-history.json``; newest first, at most 100 kept.
/// </summary>
public sealed class VaultImportHistory
{
    public sealed record Entry(long At, string Text);

    private readonly string _path;
    private const int Max = 100;
    private readonly List<Entry> _entries = [];

    public VaultImportHistory(string directory)
    {
        _path = Path.Combine(directory, "import-history.json");
        // A missing, unreadable or malformed file, or one holding JSON null, starts an empty
        // history instead of failing.
        try
        {
            if (File.Exists(_path))
                _entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(_path, System.Text.Encoding.UTF8)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _entries = [];
        }
    }

    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>Adds a one-line record at the top of the list (the newest first) and saves the list.</summary>
    public void Add(string text, long? at = null)
    {
        _entries.Insert(0, new Entry(at ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds(), text));
        // With 101 entries this removes one, the oldest at index 100. A loaded file longer than
        // Max stays whole until the next Add.
        if (_entries.Count > Max) _entries.RemoveRange(Max, _entries.Count - Max);
        // A failed save is ignored, so the entry lives only in memory.
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries), System.Text.Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>The entries as text, newest first, or the empty-state line.</summary>
    public string AsText()
    {
        if (_entries.Count == 0) return "Nothing has been imported into your Vault from another device or an agent yet.";
        return string.Join("\n", _entries.Select(e =>
        {
            // At holds UTC Unix seconds and is shown in local time.
            var d = DateTimeOffset.FromUnixTimeSeconds(e.At).ToLocalTime();
            return $"{d:yyyy-MM-dd HH:mm}: {e.Text}";
        }));
    }
}

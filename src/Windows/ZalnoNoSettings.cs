using System.IO;
using System.Text.Json;

namespace ZalnoNo.Windows;

/// <summary>This person's ZalnoNo choices on this computer.</summary>
public sealed class ZalnoNoSettings
{
    /// <summary>This computer's id on the relay, made once.</summary>
    public string MachineId { get; set; } = "";

    /// <summary>"yes", "no", or null when the person hasn't chosen.</summary>
    public string? NvdaAddonChoice { get; set; }

    /// <summary>Ids of the setup items the person skipped, comma-separated.</summary>
    public string? SkippedSetupItems { get; set; }

    public bool UseMicrophonesInSessions { get; set; }
    public bool AllowMicrophoneAudio { get; set; }
    public bool UacLoweredByZalnoNo { get; set; }
    public bool StartElevatedAtLogin { get; set; }
    public bool LaunchAtLogin { get; set; }
}

/// <summary>Keeps <see cref="ZalnoNoSettings"/> in settings.json in this person's ZalnoNo folder.</summary>
public static class ZalnoNoSettingsStore
{
    public static string SettingsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalnoNo");

    static string FilePath => Path.Combine(SettingsDirectory, "settings.json");

    static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The saved settings, or the defaults when there are none or they can't be read.</summary>
    public static ZalnoNoSettings Load()
    {
        ZalnoNoSettings settings;
        var replaceable = true;
        try
        {
            settings = JsonSerializer.Deserialize<ZalnoNoSettings>(File.ReadAllText(FilePath), JsonOptions) ?? new();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            settings = new();
            // A file that is there but locked or barred just now is kept: only a missing or damaged one is replaced.
            replaceable = ex is JsonException or FileNotFoundException or DirectoryNotFoundException;
        }
        if (string.IsNullOrWhiteSpace(settings.MachineId))
        {
            settings.MachineId = Guid.NewGuid().ToString("N");
            if (replaceable) Save(settings);
        }
        return settings;
    }

    public static void Save(ZalnoNoSettings settings)
    {
        Directory.CreateDirectory(SettingsDirectory);
        var temporary = FilePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(settings, JsonOptions));
        File.Move(temporary, FilePath, true);
    }
}

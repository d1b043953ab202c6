/*
 * Tests settings persistence, setup checklist skips and health reporting against the real settings
 * folder. When xUnit creates an instance for each test, the fields record whether the folder
 * existed and save any current settings bytes. Dispose restores those bytes or deletes the file,
 * and removes the folder only if the test created it and left it empty. All tests share one file
 * on disk and rely on xUnit running the tests of one class one after another.
 */
using ZalnoNo.RelayStub;
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

/// <summary>Works on the real settings file, putting back whatever was there.</summary>
public class ZalnoNoSettingsTests : IDisposable
{
    private static readonly string FilePath = Path.Combine(ZalnoNoSettingsStore.SettingsDirectory, "settings.json");
    private readonly bool _hadFolder = Directory.Exists(ZalnoNoSettingsStore.SettingsDirectory);
    /// <summary>
    /// This snapshot is taken before each test runs, so the user's real settings come back
    /// afterwards.
    /// </summary>
    private readonly byte[]? _saved = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;

    public void Dispose()
    {
        if (_saved != null) File.WriteAllBytes(FilePath, _saved);
        else File.Delete(FilePath);
        // The folder is only removed if it did not exist before and nothing else was put into it.
        if (!_hadFolder && !Directory.EnumerateFileSystemEntries(ZalnoNoSettingsStore.SettingsDirectory).Any())
            Directory.Delete(ZalnoNoSettingsStore.SettingsDirectory);
    }

    [Fact]
    public void SettingsSurviveSaveAndLoad()
    {
        var settings = new ZalnoNoSettings
        {
            MachineId = "machine-1", NvdaAddonChoice = "yes", SkippedSetupItems = "uac,ssh-server",
            UseMicrophonesInSessions = true, AllowMicrophoneAudio = true, UacLoweredByZalnoNo = true,
            StartElevatedAtLogin = true, LaunchAtLogin = true,
        };
        ZalnoNoSettingsStore.Save(settings);
        var loaded = ZalnoNoSettingsStore.Load();
        // Comparing the serialized JSON checks every public property at once, without needing
        // value equality on ZalnoNoSettings.
        Assert.Equal(System.Text.Json.JsonSerializer.Serialize(settings), System.Text.Json.JsonSerializer.Serialize(loaded));
    }

    [Fact]
    public void UnreadableSettingsGiveDefaultsWithAMachineIdThatIsKept()
    {
        Directory.CreateDirectory(ZalnoNoSettingsStore.SettingsDirectory);
        File.WriteAllText(FilePath, "{ not json");
        var first = ZalnoNoSettingsStore.Load();
        Assert.Null(first.NvdaAddonChoice);
        // Defaults come with a generated 32-character machine id. A second Load returning the same
        // id shows that the generated id was written back.
        Assert.Equal(32, first.MachineId.Length);
        Assert.Equal(first.MachineId, ZalnoNoSettingsStore.Load().MachineId);
    }

    [Fact]
    public void ASettingsFileLockedJustNowIsNotReplaced()
    {
        ZalnoNoSettingsStore.Save(new ZalnoNoSettings { MachineId = "machine-1" });
        // While another handle holds the file exclusively, Load is expected to return defaults
        // with a new id and not overwrite the file.
        using (new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            Assert.NotEqual("machine-1", ZalnoNoSettingsStore.Load().MachineId);
        Assert.Equal("machine-1", ZalnoNoSettingsStore.Load().MachineId);
    }

    [Fact]
    public void ASkippedItemStaysSkippedAfterTheSettingsAreLoadedAgain()
    {
        var settings = new ZalnoNoSettings { MachineId = "machine-1" };
        // The checklist reads settings through the first delegate and persists changes only
        // through the second, so Skip must call it for the reload to see anything.
        var checklist = new SetupChecklist(() => settings, () => ZalnoNoSettingsStore.Save(settings));
        checklist.Skip(checklist.Items.Single(item => item.Id == "remote-desktop"));
        Assert.Equal(SetupStatus.Skipped, checklist.Items.Single(item => item.Id == "remote-desktop").Status);

        var reloaded = ZalnoNoSettingsStore.Load();
        var statuses = new SetupChecklist(() => reloaded, () => ZalnoNoSettingsStore.Save(reloaded)).Evaluate();
        Assert.Equal(SetupStatus.Skipped, statuses["remote-desktop"]);
        // Items that were not skipped are expected to report Missing.
        Assert.Equal(SetupStatus.Missing, statuses["ssh-server"]);
    }

    [Fact]
    public void SkippingTheNvdaAddonAlsoSaysNoToIt()
    {
        var settings = new ZalnoNoSettings { MachineId = "machine-1", SkippedSetupItems = "uac" };
        var checklist = new SetupChecklist(() => settings, () => ZalnoNoSettingsStore.Save(settings));
        checklist.Skip(checklist.Items.Single(item => item.Id == "nvda-addon"));
        var reloaded = ZalnoNoSettingsStore.Load();
        Assert.Equal("no", reloaded.NvdaAddonChoice);
        // Sorting makes the check independent of where Skip places the new id in the comma list.
        Assert.Equal(["nvda-addon", "uac"], reloaded.SkippedSetupItems!.Split(',').Order());
    }

    [Fact]
    public async Task ZalnoNoHealthReportsToTheEndpointItsVariableNames()
    {
        await using var relay = await RelayServer.StartAsync();
        // The environment variable redirects health events to the stub relay. Deleting
        // app_health.json makes the startup report begin from no saved state.
        Environment.SetEnvironmentVariable("ZALNONO_APP_HEALTH", relay.TelemetryEndpoint);
        Directory.CreateDirectory(ZalnoNoSettingsStore.SettingsDirectory);
        File.Delete(Path.Combine(ZalnoNoSettingsStore.SettingsDirectory, "app_health.json"));

        ZalnoNoHealth.OnStartup();
        ZalnoNoHealth.ReportRuntimeFault("crash", "app");

        // This polls for up to 100 rounds of 50 ms, about 5 seconds, because the events can reach
        // the relay after the calls return.
        for (var i = 0; i < 100 && relay.TelemetryEvents.Count < 2; i++) await Task.Delay(50);
        Assert.Equal(["app_started", "error"], relay.TelemetryEvents.Select(e => (string?)e["event"]));
    }
}

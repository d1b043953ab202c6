/*
 * Covers NvdaDetection, which decides from a program path or a product name whether a process is
 * NVDA, and NvdaAddonBridge, which reads an add-on manifest and installs the bundled add-on.
 * Manifest writes text to manifest.ini in a per-test temporary folder and returns its path.
 */
using ZalnoNo.Windows;
using Xunit;

namespace ZalnoNo.Tests;

public class NvdaDetectionTests
{
    /// <summary>
    /// Matching ignores the folder, the extension, letter case and surrounding spaces. It accepts
    /// the uiAccess and noUIAccess variants but rejects other names that only begin with nvda.
    /// </summary>
    [Theory]
    [InlineData("nvda", true)]
    [InlineData("NVDA.exe", true)]
    [InlineData(@"C:\Program Files (x86)\NVDA\nvda_uiAccess.exe", true)]
    [InlineData("/opt/nvda/NVDA_NOUIACCESS.EXE", true)]
    [InlineData("  nvda.exe  ", true)]
    [InlineData(@"C:\nvda\notepad.exe", false)]
    [InlineData("nvda_slave.exe", false)]
    [InlineData(null, false)]
    public void ProgramNamesAreKnownWhateverThePathExtensionOrCase(string? name, bool expected) =>
        Assert.Equal(expected, NvdaDetection.IsNvdaProgramName(name));

    [Theory]
    [InlineData("NVDA", true)]
    [InlineData(" nvda ", true)]
    [InlineData("NVDA Remote", false)]
    [InlineData(null, false)]
    public void OnlyTheProductNvdaCountsAsNvda(string? product, bool expected) =>
        Assert.Equal(expected, NvdaDetection.IsNvdaProductName(product));
}

public class NvdaAddonBridgeTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zalnono-addon-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string Manifest(string text)
    {
        var path = Path.Combine(_folder, "manifest.ini");
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void AManifestGivesTheAddonsNameAndVersion()
    {
        var path = Manifest("name = zalnono\nsummary = \"ZalnoNo\"\nversion = \"1.2.0\"\nauthor = ZalnoNo\n");
        Assert.Equal(("zalnono", "1.2.0"), NvdaAddonBridge.ReadManifest(path));
    }

    [Fact]
    public void AMissingFileOrKeyGivesNulls()
    {
        Assert.Equal((null, null), NvdaAddonBridge.ReadManifest(Path.Combine(_folder, "none.ini")));
        // An empty name value and a missing version key each give nulls for both parts, so a
        // half-filled manifest yields nothing.
        var path = Manifest("# comment\nname =\nsummary = version 2\n");
        Assert.Equal((null, null), NvdaAddonBridge.ReadManifest(path));
    }

    [Fact]
    public void WithNoAddonBundledThereIsNothingToInstall()
    {
        // With BundledVersion null, Install returns false and reports exactly one message through
        // the callback it is given.
        var said = new List<string>();
        Assert.Null(NvdaAddonBridge.BundledVersion);
        Assert.False(NvdaAddonBridge.NeedsInstallOrUpdate);
        Assert.False(NvdaAddonBridge.Install(said.Add));
        Assert.Single(said);
    }
}

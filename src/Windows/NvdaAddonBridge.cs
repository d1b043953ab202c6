using System.IO;
using System.IO.Pipes;
using Microsoft.Win32;

namespace ZalnoNo.Windows;

/// <summary>
/// ZalnoNo's NVDA add-on: whether NVDA is on this computer, the add-on that ships with ZalnoNo,
/// and handing it to NVDA. The add-on ships as a plain folder, <c>nvda-addon\</c> beside ZalnoNo.exe,
/// holding the add-on's files with its manifest.ini at the top. No folder, no add-on to offer.
/// </summary>
internal sealed class NvdaAddonBridge
{
    /// <summary>The pipe the add-on listens on while NVDA runs it.</summary>
    private const string PipeName = "ZalnoNo.NvdaAddon";

    private static string BundledFolder => Path.Combine(AppContext.BaseDirectory, "nvda-addon");

    /// <summary>NVDA's user add-ons folder, in its user configuration folder.</summary>
    private static string AddonsFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "nvda", "addons");

    /// <summary>NVDA is installed here (its uninstall entry, 32- or 64-bit), or a copy of it is running.</summary>
    public static bool IsNvdaPresent()
    {
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var uninstall = machine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\NVDA");
            if (uninstall != null) return true;
        }
        return NvdaDetection.IsRunning();
    }

    /// <summary>The version of the add-on bundled with ZalnoNo, or null when none is.</summary>
    public static string? BundledVersion => ReadManifest(Path.Combine(BundledFolder, "manifest.ini")).Version;

    /// <summary>
    /// The bundled add-on isn't the one NVDA has: not installed, another version, and not already
    /// waiting for NVDA's next start.
    /// </summary>
    public static bool NeedsInstallOrUpdate
    {
        get
        {
            var (name, version) = ReadManifest(Path.Combine(BundledFolder, "manifest.ini"));
            if (name == null || version == null) return false;
            return ReadManifest(Path.Combine(AddonsFolder, name, "manifest.ini")).Version != version &&
                   ReadManifest(Path.Combine(AddonsFolder, name + ".pendingInstall", "manifest.ini")).Version != version;
        }
    }

    /// <summary>
    /// Copies the bundled add-on to <c>addons\&lt;name&gt;.pendingInstall</c>, which NVDA installs when it
    /// next starts. False when there's nothing to copy or the copy failed.
    /// </summary>
    public static bool Install(Action<string> log)
    {
        var (name, version) = ReadManifest(Path.Combine(BundledFolder, "manifest.ini"));
        if (name == null || version == null)
        {
            log("No NVDA add-on is bundled with ZalnoNo.");
            return false;
        }
        var target = Path.Combine(AddonsFolder, name + ".pendingInstall");
        try
        {
            if (Directory.Exists(target)) Directory.Delete(target, true);
            foreach (var file in Directory.EnumerateFiles(BundledFolder, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(target, Path.GetRelativePath(BundledFolder, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy, true);
            }
            log($"NVDA add-on {version} is ready; NVDA installs it when it next starts.");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log($"Couldn't copy the NVDA add-on: {ex.Message}");
            return false;
        }
    }

    /// <summary>The add-on's end of the pipe answers, so NVDA is running it now.</summary>
    public bool IsConnected
    {
        get
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut);
                pipe.Connect(0);
                return true;
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// The name and version an add-on's manifest.ini gives (<c>key = value</c> lines, values maybe
    /// quoted); nulls when the file is missing or doesn't say.
    /// </summary>
    internal static (string? Name, string? Version) ReadManifest(string path)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return (null, null); }

        string? name = null, version = null;
        foreach (var line in lines)
        {
            var equals = line.IndexOf('=');
            if (equals <= 0) continue;
            var key = line[..equals].Trim();
            var value = line[(equals + 1)..].Trim().Trim('"', '\'').Trim();
            if (value.Length == 0) continue;
            if (name == null && key.Equals("name", StringComparison.OrdinalIgnoreCase)) name = value;
            else if (version == null && key.Equals("version", StringComparison.OrdinalIgnoreCase)) version = value;
        }
        return (name, version);
    }
}

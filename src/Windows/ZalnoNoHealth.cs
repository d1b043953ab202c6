using System.Reflection;
using ObbeTor.AppHealth;

namespace ZalnoNo.Windows;

/// <summary>
/// ZalnoNo's one <see cref="AppHealth"/>: starts, updates and faults reported for this app, with its
/// state kept in this person's ZalnoNo folder.
/// </summary>
internal static class ZalnoNoHealth
{
    private const string AppName = "zalnono-windows";

    /// <summary>Sent as X-App-Key. It names the app to the endpoint; it is not a secret.</summary>
    private const string AppKey = "zalnono-windows";

    /// <summary>Points the reports at another endpoint, such as the relay stand-in's.</summary>
    private const string EndpointVariable = "ZALNONO_APP_HEALTH";

    private static readonly Lazy<AppHealth> Health = new(() =>
        new AppHealth(AppName, AppKey, Version(), ZalnoNoSettingsStore.SettingsDirectory,
            endpoint: Environment.GetEnvironmentVariable(EndpointVariable) is { Length: > 0 } endpoint ? endpoint : AppHealth.DefaultEndpoint));

    /// <summary>The running build's version, without the source revision the build appends after '+'.</summary>
    private static string Version()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ZalnoNoHealth).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        return informational?.Split('+')[0] ?? assembly.GetName().Version?.ToString() ?? "";
    }

    public static void OnStartup() => Health.Value.OnStartup();

    /// <summary>A fault while running, such as the watcher giving up on a crash loop.</summary>
    public static void ReportRuntimeFault(string kind, string errorClass) =>
        Health.Value.Send("error", stage: "runtime", errorClass: errorClass, error: kind);

    /// <summary>How installing the bundled NVDA add-on went.</summary>
    public static void ReportNvdaAddonInstall(bool installed, string? version) =>
        Health.Value.Send(installed ? "nvda_addon_installed" : "nvda_addon_install_failed",
            toVersion: version, stage: "install", errorClass: installed ? null : "app");
}

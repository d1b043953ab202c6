namespace ZalnoNo.Windows;

// SKELETON: signatures agreed for the helpers; bodies to be written.
internal static class ZalnoNoHealth
{
    public static void OnStartup() => throw new NotImplementedException();
    public static void ReportRuntimeFault(string kind, string errorClass) => throw new NotImplementedException();
    public static void ReportNvdaAddonInstall(bool installed, string? version) => throw new NotImplementedException();
}

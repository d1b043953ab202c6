namespace ZalnoNo.Windows;

// SKELETON: signatures agreed for the helpers; bodies to be written.
internal sealed class NvdaAddonBridge
{
    public static bool IsNvdaPresent() => throw new NotImplementedException();
    public static string? BundledVersion => throw new NotImplementedException();
    public static bool NeedsInstallOrUpdate => throw new NotImplementedException();
    public static bool Install(Action<string> log) => throw new NotImplementedException();
    public bool IsConnected => throw new NotImplementedException();
}

internal static partial class NvdaDetection
{
    private static string? RunningProcessPath() => throw new NotImplementedException(); // SKELETON
}

using System.Text.Json.Nodes;
using System.Windows;

namespace ZalnoNo.Windows;

// SKELETON: signatures agreed for the helpers; bodies to be written.
public sealed partial class MainWindow : Window
{
    public string VaultStatus => throw new NotImplementedException();
    public IEnumerable<(string Id, JsonObject Item)> VaultItems() => throw new NotImplementedException();
    public void SaveVaultItem(JsonObject item, string? id) => throw new NotImplementedException();
    public Task<bool> PassVaultGateAsync(string what) => throw new NotImplementedException();
    internal List<MachineRecord> BrowserHomepageDevices() => throw new NotImplementedException();
    internal Task<BrowserHomepageConnectResult> ConnectFromBrowserHomepageAsync(MachineRecord device) => throw new NotImplementedException();
    public void ShowBrowserWhatsNew() => throw new NotImplementedException();
    public static string? VirtualDisplayDevice() => throw new NotImplementedException();
    public static bool IsHeadlessDisplay() => throw new NotImplementedException();
}

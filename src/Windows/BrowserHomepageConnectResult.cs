namespace ZalnoNo.Windows;

/// <summary>The outcome of connecting to a device from the browser homepage: whether it started, and a message.</summary>
internal sealed record BrowserHomepageConnectResult(bool Started, string Message);

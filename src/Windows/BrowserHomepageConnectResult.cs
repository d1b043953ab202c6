namespace ZalnoNo.Windows;

/// <summary>The outcome of connecting a browser to the homepage: whether it started, and a message.</summary>
internal sealed record BrowserHomepageConnectResult(bool Started, string Message);

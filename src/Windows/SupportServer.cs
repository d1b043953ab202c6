namespace ZalnoNo.Windows;

/// <summary>
/// Where this build finds its relay. An environment variable may point it at
/// another WebSocket server.
/// </summary>
public static class SupportServer
{
    public const string EnvironmentVariable = "ZALNONO_SUPPORT_SERVER";

    private static string? Read()
    {
        var raw = Environment.GetEnvironmentVariable(EnvironmentVariable)?.Trim();
        if (string.IsNullOrEmpty(raw) ||
            !Uri.TryCreate(raw, UriKind.Absolute, out var uri) ||
            uri.Scheme is not ("wss" or "ws") ||
            string.IsNullOrEmpty(uri.Host))
            return null;
        var builder = new UriBuilder(uri) { Query = "", Fragment = "" };
        if (string.IsNullOrEmpty(builder.Path) || builder.Path == "/") builder.Path = "ws";
        return builder.Uri.ToString();
    }

    /// <summary>Browser URL of a link's public copy. Derived from the build
    /// override for a local relay, otherwise the public endpoint.</summary>
    public static string PublicLinkUrl(string id)
    {
        if (Override is { } own && Uri.TryCreate(own, UriKind.Absolute, out var uri))
        {
            var builder = new UriBuilder(uri)
            {
                Scheme = uri.Scheme == "ws" ? "http" : "https"
            };
            if ((builder.Port == 80 && builder.Scheme == "http") ||
                (builder.Port == 443 && builder.Scheme == "https")) builder.Port = -1;
            var path = builder.Path.EndsWith("/ws", StringComparison.Ordinal)
                ? builder.Path[..^3]
                : builder.Path.TrimEnd('/');
            builder.Path = path + "/api/v2/links/" + Uri.EscapeDataString(id) + "/public";
            return builder.Uri.ToString();
        }
        return "https://relay.example/api/zalnono/api/v2/links/" +
               Uri.EscapeDataString(id) + "/public";
    }

    public static string? Override { get; } = Read();
}

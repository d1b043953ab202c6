using System.Net;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace ZalnoNo.Windows;

// What the checkup reports on one plaintext row: the item itself, plus a coarse state
// and any number of findings.
public sealed record VaultHealthResult(
    JsonObject Item,
    string State,
    List<string> Flags)
{
    public bool Ready => State == "ready";
}

// Two network probes the checkup needs, behind a seam so tests never go online.
public sealed class VaultHealthNetwork : IVaultHealthNetwork
{
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    // Does the site's host answer? A DNS answer and any HTTP response below 500
    // count as reachable; a connection failure — dead domain, no internet — does not.
    public async Task<bool> SiteReachable(string host, CancellationToken cancel)
    {
        if (string.IsNullOrWhiteSpace(host)) return true;
        try
        {
            await Dns.GetHostAddressesAsync(host, cancel);
            using var req = new HttpRequestMessage(HttpMethod.Head, "https://" + host);
            using var response = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
            var code = (int)response.StatusCode;
            return code >= 200 && code < 500;
        }
        catch { return false; }
    }

    // Pwned Passwords k-anonymity: one range request of 5 prefix characters,
    // with Add-Padding so the response size does not reveal how many hashes
    // in the range are real. No network counts as not breached.
    public async Task<bool> PasswordBreached(string prefix, string suffix, CancellationToken cancel)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.pwnedpasswords.com/range/" + prefix);
            req.Headers.TryAddWithoutValidation("Add-Padding", "true");
            using var response = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cancel);
            if (!response.IsSuccessStatusCode) return false;
            var body = await response.Content.ReadAsStringAsync(cancel);
            return body.Split('\n').Any(line =>
                line.TrimStart().StartsWith(suffix + ":", StringComparison.OrdinalIgnoreCase));
        }
        catch { return false; }
    }
}

public interface IVaultHealthNetwork
{
    Task<bool> SiteReachable(string host, CancellationToken cancel);
    Task<bool> PasswordBreached(string prefix, string suffix, CancellationToken cancel);
}

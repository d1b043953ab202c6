using ZalnoNo.Windows;

namespace ZalnoNo.CoreServices;

/// <summary>What Share this computer asks of the relay. Every error is a sentence to show.</summary>
public interface IShareLinkService
{
    string ComputerName { get; }

    void AnnounceShareLinkResult(string message);

    Task<(ShareLinkInfo? link, string? error)> CreateShareLinkAsync(bool permanent, string duration, string codeMode, string? code, ShareLinkPermissions permissions);

    Task<(IReadOnlyList<ShareLinkInfo>? links, string? error)> ListShareLinksAsync();

    Task<(ShareLinkInfo? link, string? error)> SetShareLinkPermanentAsync(string id, bool permanent);

    /// <summary>Null when the link is revoked.</summary>
    Task<string?> RevokeShareLinkAsync(string id);
}

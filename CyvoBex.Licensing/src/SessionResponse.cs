namespace CyvoBex.Licensing;

// Bir lisans oturumunun sunucu yaniti.
public sealed record SessionResponse(
    Guid SessionId,
    string? RefreshSecret,
    string? Token,
    bool Licensed,
    string? Reason,
    string? Plan,
    int? DaysLeft,
    bool PendingOrder,
    string? LatestPackageVersion,
    string? MinAppVersion,
    string? LatestBotVersion = null,
    int PendingGifts = 0,
    string? CacheKey = null,
    int UnreadReplies = 0,
    string? GiftNotice = null,
    string? Notice = null,
    string? NoticeLink = null,
    string? NoticeId = null,
    int? MaxProxies = null);

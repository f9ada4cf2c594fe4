namespace CyvoBex.Licensing;

/// <summary>
/// Mọi lỗi trả <c>{"code","message"}</c> với HTTP phù hợp (401/402/403/409/429).
///
/// <para><b>Client switch theo <c>code</c>, tuyệt đối không parse <c>message</c></b> — chữ của
/// message có thể đổi (Việt hoá) và khi đó toàn bộ switch sẽ hỏng.
/// <c>message</c> chỉ để <c>toast</c> cho người đọc.</para>
/// </summary>
public static class ErrorCodes
{
    /// <summary>
    /// Clients branch on these strings. Changing one breaks clients already shipped, while message
    /// text may change freely.
    /// </summary>
    public const string InvalidCredentials = "invalid_credentials";
    public const string AccountLocked = "account_locked";
    public const string LoginLocked = "login_locked";
    public const string EmailUnverified = "email_unverified";
    public const string DeviceLimit = "device_limit";
    public const string ServerNotAllowed = "server_not_allowed";
    public const string SessionRevoked = "session_revoked";
    public const string SessionReused = "session_reused";
    /// <summary>
    /// This is display text for toasts only, never a value to compare against.
    /// </summary>
    public const string SessionReusedMessage = "Phiên đóng do gửi lại secret cũ quá hạn";
    public const string SessionExpired = "session_expired";
    public const string NotLicensed = "not_licensed";
    public const string InvalidRequest = "invalid_request";
    public const string BotLimit = "bot_limit";
    public const string FeatureLocked = "feature_locked";
    public const string RemoteOffline = "remote_offline";
    public const string RemoteTimeout = "remote_timeout";
    public const string TrialUsed = "trial_used";             // demo xài rồi
    public const string TrialIpLimit = "trial_ip_limit";      // quá nhiều demo cùng IP
    public const string Expired = "expired";                  // hết hạn
    /// <summary>
    /// A payment is still awaiting money, so the seat stays held until it settles.
    /// </summary>
    public const string PendingOrder = "pending_order";       // còn phiên TT chờ tiền → ghế đang giữ
}

/*
 * Turns server error codes and refusal reasons into Vietnamese text for the user. CodeOf first
 * refines a response into a code and Error maps codes to text. Reason handles a few reason-only
 * values before falling back to Error, so one lookup chain serves both.
 */
using CyvoBex.Licensing;

/// <summary>Mã + lý do → chữ dễ hiểu cho người dùng (tiếng Việt).</summary>
internal static class LicenseMessages
{
    /// <summary>
    /// A null response yields null; only a session_revoked whose message matches the exact text
    /// below, compared ordinally, is reported as session_reused.
    /// </summary>
    public static string CodeOf(ErrorResponse e)
        // Phiên bị đóng vì gửi lại secret cũ → mã riêng session_reused.
        => e?.Code == "session_revoked" && e.Message == "Phiên đóng do gửi lại secret cũ quá hạn" ? "session_reused" : e?.Code;

    /// <summary>
    /// Unknown codes fall to the last arm with the code shown in parentheses, and a null code gives
    /// "()"; signed_out maps to an empty string.
    /// </summary>
    public static string Error(string code) => code switch
    {
        "invalid_credentials" => "Sai tên đăng nhập / email hoặc mật khẩu — kiểm tra lại rồi thử lần nữa",
        "account_locked" => "Tài khoản đã bị khóa — liên hệ hỗ trợ để được mở lại",
        "login_locked" => "Nhập sai quá nhiều lần — đợi 15 phút rồi đăng nhập lại",
        "email_unverified" => "Email chưa xác thực — mở hộp thư (xem cả mục Spam) và bấm link xác thực",
        "device_limit" => "Gói của bạn đã đủ số máy — vào trang tài khoản gỡ bớt máy cũ",
        "bot_limit" => "Gói đã chạy đủ số bot — đóng bot server khác hoặc mua thêm bot ở trang tài khoản",
        "server_not_allowed" => "Gói hiện tại không dùng được cho server này — đổi gói trên web để dùng",
        "session_revoked" => "Phiên đăng nhập đã kết thúc (đăng nhập ở máy khác hoặc bị thu hồi) — bạn đăng nhập lại nhé",
        "session_reused" => "Phiên đăng nhập bị ngắt do lỗi đồng bộ với máy chủ, thường sau khi mạng chập chờn — bạn đăng nhập lại nhé",
        "session_expired" => "Mất kết nối quá lâu — kiểm tra mạng rồi đăng nhập lại",
        "network" => "Không kết nối được máy chủ (đang bảo trì hoặc mất mạng) — thử lại sau ít phút",
        "invalid_token" => "Máy chủ trả về dữ liệu không đọc được — mở Launcher để cập nhật bot",
        "update_required" => "Bot đã có bản mới — mở Launcher để cập nhật",
        "signed_out" => "",
        "save_failed" => "Không lưu được phiên đăng nhập trên máy (file đang bị chương trình khác giữ, vd trình diệt virus) — thử lại",
        "http_429" => "Thử quá nhiều lần — đợi 1 phút rồi thử lại",
        _ => "Đăng nhập không thành công (" + code + ") — thử lại sau ít phút",
    };

    /// <summary>
    /// Any reason not listed here, including null, is looked up as an error code, so reasons and
    /// codes share one fallback message.
    /// </summary>
    public static string Reason(string reason) => reason switch
    {
        "trial_used" => "Máy này đã dùng hết lượt thử — mua gói để dùng tiếp",
        "trial_ip_limit" => "Mạng của bạn đã dùng hết lượt thử hôm nay — đăng nhập lại sau 24 giờ hoặc mua gói",
        "expired" => "Gói đã hết hạn — gia hạn để dùng tiếp",
        "pending_order" => "Đơn đang chờ duyệt — duyệt xong bot tự chạy, bạn không cần làm gì thêm",
        _ => Error(reason),
    };
}

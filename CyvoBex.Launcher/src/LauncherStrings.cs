/// <summary>
/// LauncherStrings — chữ tiếng Việt của Launcher ghép từ giá trị: trạng thái, ô server, banner, hộp thoại.
/// </summary>
internal static class LauncherStrings
{
    // ---------------- Gói / tài khoản ----------------

    /// <summary>Dòng gói dưới tên tài khoản, vẽ lại mỗi giây: có left thì đếm lùi, không thì theo số ngày.</summary>
    public static string PlanLine(string? plan, int? daysLeft, bool licensed, TimeSpan? left)
    {
        // When not licensed, daysLeft and left are ignored.
        if (!licensed) return string.IsNullOrEmpty(plan) ? "Chưa có gói còn hạn" : "Gói " + plan + " — hết hiệu lực";
        string line = "Gói " + plan;
        // A countdown takes precedence over daysLeft. Zero or negative time reads as expired.
        if (left is TimeSpan t) return line + (t.TotalSeconds <= 0 ? " — đã hết hạn" : " — còn " + Remaining(t));
        return daysLeft is int d ? line + " — còn " + d + " ngày" : line;
    }

    // Còn ≥ 1 ngày: ngày + giờ; ≥ 1 giờ: giờ + phút; dưới 1 giờ: phút + giây
    private static string Remaining(TimeSpan t) =>
        t.TotalDays >= 1 ? t.Days + " ngày " + t.Hours + " giờ"
        : t.TotalHours >= 1 ? t.Hours + " giờ " + t.Minutes + " phút"
        : t.Minutes > 0 ? t.Minutes + " phút " + t.Seconds + " giây"
        : t.Seconds + " giây";

    /// <summary>
    /// The time is shown in local time on a 24-hour clock.
    /// </summary>
    public static string PlanEndsTip(DateTime endsUtc) => "Hết hạn lúc " + endsUtc.ToLocalTime().ToString("HH:mm dd/MM/yyyy");

    public static string BannerBotRunning(string names) => "Bot đang chạy — " + names;
    public static string BannerGifts(int n) => "Bạn có " + n + " quà chưa nhận — nhận ở trang tài khoản";

    // ---------------- Ô server ----------------

    public static string TileUpdate(string? version) => "Có bản " + version + " — bấm để cập nhật";
    public static string TilePinned(string? version) => "Đã ghim bản " + version + " — bấm để mở";
    /// <summary>
    /// An empty status gives the bare name. A null name with no status gives "".
    /// </summary>
    public static string TileLine(string? name, string? status) => string.IsNullOrEmpty(status) ? name ?? "" : name + " — " + status;

    /// <summary>Tooltip: tên, trạng thái, bản dữ liệu server (dòng nào trống thì bỏ).</summary>
    public static string TileTip(string? name, string? status, string? dataVersion) =>
        name + (string.IsNullOrEmpty(status) ? "" : "\n" + status) + (string.IsNullOrEmpty(dataVersion) ? "" : "\nDữ liệu server: bản " + dataVersion);

    public static string UpdateWaitOthers(string names) => "Chờ cập nhật — đóng bot đang chạy (" + names + ") để cài bản mới";
    /// <summary>
    /// An empty name means no held session server, so the generic message is shown.
    /// </summary>
    public static string OfflineOnly(string name) => string.IsNullOrEmpty(name)
        ? "Mất kết nối máy chủ — có mạng lại mới mở được server này"
        : "Mất kết nối máy chủ — chỉ mở được " + name + " (server phiên đang giữ), có mạng lại mới đổi server";

    // ---------------- Phiên bản bot ----------------

    public static string Latest(string version) => "Mới nhất — " + version;
    public static string Older(string version, DateTime publishedAt) => version + " — " + publishedAt.ToLocalTime().ToString("dd/MM/yyyy");
    public static string Installed(string version) => "Đã cài — " + version;
    public static string Unpinned(string version) => "Bản " + version + " không còn trên máy chủ — đã bỏ ghim, dùng bản mới nhất";
    public static string WhatsNewRow(string version, bool current) => current ? version + " — đang dùng" : version;
    public static string WhatsNewHeader(string version, DateTime publishedAt) => "Bản " + version + " · " + publishedAt.ToLocalTime().ToString("dd/MM/yyyy");

    // ---------------- Tải / cài / mở bot ----------------

    /// <summary>Tiến độ tải theo MB; total = 0 (máy chủ không báo cỡ) thì chỉ hiện số đã tải.</summary>
    public static string Downloading(string version, long done, long total) =>
        "Đang tải bot " + version + "… " + Mb(done) + (total > 0 ? " / " + Mb(total) : "") + " MB";

    public static string Installing(string version) => "Đang cài bot " + version + "…";
    public static string DownloadNetwork(string version) => "Không tải được bản " + version + " — kiểm tra mạng rồi thử lại";
    public static string DownloadDisk(string version, string error) => "Không lưu được bản " + version + " xuống ổ đĩa — " + error;
    public static string InstallFailed(string error) => "Không cài được bot — " + error;
    public static string InstallRecoverFailed(int files) => "Lần cài trước bị ngắt — còn " + files + " file chưa khôi phục được, bấm ô server để cài lại";
    public static string RepairDone(string version) => "Đã sửa lỗi cài đặt — cài lại bot bản " + version;
    public static string BotUpdated(string version) => "Đã cập nhật bot lên bản " + version;
    public static string BotUpToDate(string version) => "Bot đang là bản mới nhất (" + version + ")";
    public static string BotStartedOld(string missed, string installed) => "Không tải được bản " + missed + " (mất mạng) — đã mở bot bằng bản đang có " + installed;
    public static string BotTooOld(string version) => "Bot bản " + version + " quá cũ, không mở được nữa — chọn bản mới hơn ở danh sách phiên bản";
    public static string LaunchFailed(string error) => "Không mở được bot — " + error;
    public static string FakerOpenFailed(string error) => "Không mở được System Faker — " + error;

    // ---------------- Cách sửa ----------------

    /// <summary>Các bước sửa hiện dưới dòng trạng thái; None → null (không có bước nào).</summary>
    public static string? FixSteps(FixGuide fix) => fix switch
    {
        FixGuide.FileLocked => "1. Đóng bot và game đang mở\n2. Trình diệt virus hay giữ / cách ly file bot — thêm thư mục cài vào loại trừ của Windows Defender (chép lệnh bên dưới, chạy trong PowerShell quyền quản trị)\n3. Chuột phải khay ▸ Sửa lỗi cài đặt bot",
        FixGuide.Network => "1. Kiểm tra kết nối mạng\n2. Tắt VPN / proxy nếu đang bật\n3. Bấm lại ô server để thử lại",
        FixGuide.Disk => "1. Dọn bớt ổ đĩa đang cài bot\n2. Hoặc chuyển sang ổ khác: Tùy chọn ▸ Thư mục cài đặt\n3. Bấm lại ô server để thử lại",
        FixGuide.NeedAdmin => "1. Bấm lại ô server\n2. Windows hỏi quyền quản trị — chọn Yes",
        FixGuide.Tampered => "1. Trình diệt virus hay sửa / cách ly file bot — thêm thư mục cài vào loại trừ của Windows Defender (chép lệnh bên dưới, chạy trong PowerShell quyền quản trị)\n2. Chuột phải khay ▸ Sửa lỗi cài đặt bot\n3. Bấm lại ô server",
        FixGuide.BotRunning => "1. Đóng bot đang chạy (bấm Mở bot ở banner rồi thoát trong bot)\n2. Bấm lại ô server hoặc chọn lại ở khay",
        _ => null,
    };

    // Loại trừ Windows Defender giúp khi file bị giữ hoặc bị sửa
    public static bool FixHasCommand(FixGuide fix) => fix is FixGuide.FileLocked or FixGuide.Tampered;
    public static string DefenderCommand(string installDir) => "Add-MpPreference -ExclusionPath \"" + installDir + "\"";

    // ---------------- Launcher ----------------

    public static string LauncherVersion(string version) => "Launcher " + version;
    public static string LauncherUpdatedTo(string version) => "Đã cập nhật Launcher lên bản " + version;
    public static string LauncherUpdating(string version) => "Đang cập nhật Launcher lên bản " + version + " — Launcher sẽ tự mở lại…";
    public static string LauncherUpdateDenied(string dir) => "Cập nhật Launcher lỗi (không có quyền ghi vào " + dir + ") — chạy Launcher bằng quyền quản trị hoặc chuyển thư mục cài, rồi bấm \"Cập nhật Launcher\"";
    public static string UninstallLeft(int files, string dir) => "Còn " + files + " file chưa xóa được (đang bị chương trình khác giữ) — khởi động lại máy rồi xóa tay thư mục " + dir;

    // ---------------- Thư mục cài đặt ----------------

    public static string InstallDirUsage(long used, long free) => "Đang dùng " + Size(used) + " — ổ đĩa còn trống " + Size(free);
    public static string InstallDirFree(long free) => "Ổ đĩa còn trống " + Size(free);
    public static string InstallDirCopying(int file, int total) => "Đang chép… " + file + " / " + total + " file";
    public static string InstallDirFail(string reason) => "Không dùng được thư mục này — " + reason;

    // Cỡ file: từ 1 GB trở lên tính GB, dưới thì MB
    private static string Size(long bytes) => bytes >= 1L << 30 ? (bytes / (double)(1L << 30)).ToString("0.0") + " GB" : (bytes >> 20) + " MB";
    private static string Mb(long bytes) => (bytes / (double)(1L << 20)).ToString("0.0");
}

/*
 * Holds the fixed Vietnamese UI text for the in-bot feedback dialog and the admin-replies viewer,
 * plus small formatters that splice counts, ids, versions and times into labels. The lookup tables
 * work by index: Categories lines up with CategoryKeys, and IncidentOptions lines up with
 * IncidentMinutes. BotCategories keeps each label, its category key, an optional topic and an
 * optional attach tip together in one tuple. Its keys are drawn from the same three values as
 * CategoryKeys. The arrays are readonly references only, so their elements can still be
 * overwritten at run time.
 */
using System.Text.Json;
using System.Windows.Forms;


namespace CyvoBex;

/// <summary>Strings for the in-bot bug report dialog: category, note, optional log. No password is ever sent.</summary>
internal static class FeedbackStrings
{
    public const string Menu = "Báo lỗi…";
    public const string Nav = "Báo lỗi";
    /// <summary>
    /// Shown in place of the menu action when no account session exists.
    /// </summary>
    public const string MenuNoSession = "Cần đăng nhập tài khoản để gửi góp ý";
    public const string SupportGroup = "Nhóm Zalo hỗ trợ";
    public const string SupportGroupUrl = "https://zalo.me/g/examplegroup";
    public const string Title = "Báo lỗi";
    public const string Category = "Loại";
    public const string PickCategory = "— Chọn loại lỗi —";
    /// <summary>
    /// Hint text shown while the picker still sits on the PickCategory placeholder rather than a
    /// real category.
    /// </summary>
    public const string PickCategoryHint = "Chọn loại lỗi trước khi gửi";
    public const string Message = "Nội dung";
    public const string Character = "Nhân vật gặp lỗi";
    public const string CharacterUnknown = "Không rõ";
    public const string Placeholder = "Bạn đang làm gì thì lỗi, lỗi hiện ra thế nào, map / nhân vật nào…";
    public const string AttachLog = "Kèm log 2 giờ và cài đặt";
    public const string AttachLauncherLog = "Kèm launcher.log";
    /// <summary>
    /// The embedded newline splits the hint into two lines wherever the label renders multi-line
    /// text.
    /// </summary>
    public const string AttachLogHint = "Log có thể chứa tên tài khoản / nhân vật.\nKhông bao giờ kèm mật khẩu.";
    public const string AttachShot = "Kèm ảnh chụp cửa sổ bot";
    public const string AttachShotTip = "Gửi kèm ảnh chụp cửa sổ bot lúc mở hộp góp ý cho dễ xem lỗi.";
    public const string AttachShotGame = "Kèm ảnh chụp (cửa sổ bot + game của nhân vật gặp lỗi)";
    /// <summary>
    /// Variant of AttachShotTip used when a specific character is picked, so the game window is
    /// captured as well.
    /// </summary>
    public const string AttachShotGameTip = "Gửi kèm ảnh cửa sổ bot lúc mở hộp góp ý và ảnh cửa sổ game của nhân vật gặp lỗi (game đang ẩn thì không chụp được).";
    public const string Incident = "Lỗi xảy ra";
    public const string IncidentTip = "Lúc lỗi xảy ra — bot lấy log 2 giờ bao quanh lúc đó (không lấy nhiều hơn 2 giờ).";
    public const string ViewOnWeb = "Xem phản hồi trên web";
    public const string Send = "Gửi";
    public const string Sending = "Đang gửi…";
    public const string Cancel = "Hủy";
    public const string Close = "Đóng";
    public const string Offline = "Không kết nối được máy chủ. Bạn thử lại sau.";
    /// <summary>
    /// Separate from Offline: this one asks the user to sign in again instead of just retrying
    /// later.
    /// </summary>
    public const string SessionGone = "Phiên đăng nhập đã hết — đăng nhập lại rồi gửi.";

    public const string RepliesView = "Xem";
    public const string RepliesViewTip = "Xem câu trả lời ngay trong bot";
    public const string RepliesDismissTip = "Ẩn — hiện lại khi có trả lời mới";
    public const string RepliesTitle = "Trả lời góp ý";
    public const string RepliesHeading = "Góp ý đã được admin trả lời";
    public const string RepliesLoading = "Đang tải…";
    public const string RepliesEmpty = "Chưa có góp ý nào được trả lời.";
    public const string RepliesError = "Không tải được câu trả lời. Bạn thử lại sau.";
    public const string RepliesRetry = "Thử lại";
    public const string RepliesNew = "Mới";
    public const string RepliesYou = "Bạn";
    public const string RepliesAdmin = "Admin";
    public const string RepliesWeb = "Xem tất cả trên web";
    public const string RepliesCue = "Trả lời thêm cho admin…";
    public const string RepliesSend = "Gửi";
    public const string RepliesSending = "Đang gửi…";
    public const string RepliesSendTip = "Gửi thêm cho admin — góp ý mở lại để admin xem";
    /// <summary>
    /// Plain concatenation with no pluralisation: MinLength(10) gives "Tối thiểu 10 ký tự".
    /// </summary>
    public static string MinLength(int n) => "Tối thiểu " + n + " ký tự";
    /// <summary>
    /// Counter text with no clamping, so an over-limit value shows as-is: Count(520, 500) gives
    /// "520 / 500".
    /// </summary>
    public static string Count(int n, int max) => n + " / " + max;
    /// <summary>
    /// The id appears after a '#', so Sent(42) begins "Đã gửi (#42)."
    /// </summary>
    public static string Sent(long id) => "Đã gửi (#" + id + "). Cảm ơn bạn! Phản hồi sẽ hiện ở Tài khoản ▸ Góp ý trên web.";
    public static string RepliesBanner(int n) => "Admin đã trả lời " + n + " góp ý của bạn";
    /// <summary>
    /// The version string is appended unchanged, so an empty or null value leaves just the prefix.
    /// </summary>
    public static string RepliesFixedIn(string version) => "Sửa ở bản " + version;
    public static string RepliesSendFail(string why) => "Chưa gửi được: " + why;
    /// <summary>
    /// Both times go through ToLocalTime, which treats a value of unspecified kind as UTC and
    /// leaves a Local one unchanged. The "dd/MM HH:mm" pattern has no year and uses a 24-hour
    /// clock, so sent 09:05 UTC on 3 March reads "03/03 16:05" at UTC+7.
    /// </summary>
    public static string RepliesItem(long id, DateTime sent, DateTime replied) =>
        "#" + id + " · gửi " + sent.ToLocalTime().ToString("dd/MM HH:mm") + " · trả lời " + replied.ToLocalTime().ToString("dd/MM HH:mm");

    // Picker labels and values stay in the same order.
    public static readonly string[] Categories = { "Báo lỗi", "Góp ý", "Khác" };
    /// <summary>
    /// Index-matched to Categories, so Categories[1] is stored or sent as "idea"; reordering one
    /// array without the other mislabels reports.
    /// </summary>
    public static readonly string[] CategoryKeys = { "bug", "idea", "other" };

    // Bug categories by bot feature.
    // Categories with an extra describe what to attach besides logs+settings.
    public static readonly (string Label, string Key, string? Topic, string? Tip)[] BotCategories = {
        ("Đăng nhập / vào game", "bug", null, null),
        ("Vượt log (mở nhiều client)", "bug", "vuotlog", "Kèm thêm file chặn số client của game và log Fake MAC."),
        ("Captcha", "bug", "captcha", "Kèm thêm ảnh captcha bot chụp được quanh lúc lỗi."),
        ("Proxy / IP", "bug", "proxy", "Kèm thêm log proxy."),
        ("Fake MAC", "bug", "fakemac", "Kèm thêm log Fake MAC."),
        ("Đánh quái / kỹ năng", "bug", null, null),
        ("PK", "bug", null, null),
        ("Nhặt đồ", "bug", null, null),
        ("Bơm máu / hồi sinh", "bug", null, null),
        ("Di chuyển / dẫn đường", "bug", null, null),
        ("Tổ đội / theo key", "bug", null, null),
        ("Phụ bản", "bug", null, null),
        ("Nhiệm vụ (Q bang, sư môn, Trừng Ác…)", "bug", null, null),
        ("Thương nhân", "bug", null, null),
        ("Nghề / chế đồ / buôn bán", "bug", null, null),
        ("Treo / văng game", "bug", null, null),
        ("Giao diện bot", "bug", null, null),
        ("Góp ý", "idea", null, null),
        ("Khác", "other", null, null),
    };

    // "Vừa xong" first, then back along the timeline.
    public static readonly string[] IncidentOptions = {
        "Vừa xong", "15 phút trước", "30 phút trước", "45 phút trước", "60 phút trước", "2 giờ trước",
    };
    /// <summary>
    /// Index-matched to IncidentOptions: option 5 ("2 giờ trước") maps to 120 minutes, and option 0
    /// ("Vừa xong") maps to 0, meaning now.
    /// </summary>
    public static readonly int[] IncidentMinutes = { 0, 15, 30, 45, 60, 120 };
}

/// <summary>
/// AssistantStrings — tiếng Việt hiển thị và nội dung gợi ý cho cửa sổ Trợ lý AI.
/// </summary>
internal static class AssistantStrings
{
    /// <summary>
    /// Labels and tooltip for the navigation entry that opens the assistant; Nav and Bot share the
    /// same text.
    /// </summary>
    public const string Nav = "Trợ lý";
    public const string NavTip = "Hỏi trợ lý AI về cách dùng bot và Launcher";

    public const string NoSession = "Cần đăng nhập tài khoản để dùng trợ lý";
    public const string Title = "Trợ lý CyvoBex";
    public const string Header = "Trợ lý AI";
    public const string You = "Bạn";
    public const string Bot = "Trợ lý";
    public const string Cue = "Nhập câu hỏi…";
    public const string Send = "Gửi";
    public const string Sending = "Đang trả lời…";

    public const string Attach = "Kèm tình trạng";
    /// <summary>
    /// Declared const, so the two concatenated literals are joined at compile time into one tooltip
    /// string.
    /// </summary>
    public const string AttachTip =
        "Gửi kèm tình trạng các nhân vật (map, đội, việc đang chạy) , các ô đánh đang bật và log 15 phút gần nhất của nhân vật đang chọn để trợ lý chỉ đúng chỗ. " +
        "Không gửi mật khẩu, tên tài khoản game, địa chỉ IP.";

    public const string HandOff = "Chuyển cho admin";
    public const string HandOffTip = "Mở hộp Góp ý với nội dung cuộc trò chuyện này để gửi admin kèm log.";
    public const string Loading = "Đang tải…";
    /// <summary>
    /// The remaining count is clamped at zero while the limit prints as given, so used 5 of 30
    /// gives "Còn 25 / 30 câu trong 24 giờ" and used 32 of 30 gives "Còn 0 / 30 câu trong 24 giờ".
    /// </summary>
    public static string Left(int used, int limit) => "Còn " + Math.Max(0, limit - used) + " / " + limit + " câu trong 24 giờ";
    public const string QuotaUnknown = "";

    public const string ErrOffline = "Không kết nối được máy chủ. Bạn thử lại sau.";
    public const string ErrSession = "Phiên đăng nhập hết hạn — đăng nhập lại rồi thử lại.";
    public const string ErrBusy = "Bạn hỏi nhanh quá — chờ vài phút rồi hỏi tiếp nhé.";
    public const string HandOffHeader = "Trò chuyện với Trợ lý (chuyển cho admin):";
    public const string Copy = "Chép";
    public const string NoFeature = "Gói của bạn chưa có Trợ lý AI.";

    public const string RateGood = "Hữu ích";
    public const string RateBad = "Chưa đúng";
    public const string RateThanks = "Đã ghi nhận, cảm ơn bạn";
    public const string RateError = "Không gửi được đánh giá";
    /// <summary>
    /// Any positive rating maps to the RateGood label and zero or negative to RateBad, so Rated(1)
    /// ends in "Hữu ích" and Rated(0) in "Chưa đúng".
    /// </summary>
    public static string Rated(int r) => "Bạn đã đánh giá: " + (r > 0 ? RateGood : RateBad);

    public const string CodeCopied = "Đã chép mã";
    public const string CodeTip = "Bấm để chép mã. Báo mã này cho admin để kiểm câu trả lời nhanh hơn.";
    /// <summary>
    /// Formats an identifier as a hash-prefixed code, e.g. 1234 becomes "Mã #1234".
    /// </summary>
    public static string Code(long id) => "Mã #" + id;

    public const string NewChat = "+ Cuộc mới";
    public const string Recent = "Gần đây";
    public const string Topics = "Chủ đề";
    public const string Untitled = "(không tên)";
    public const string NoRecent = "Chưa có cuộc nào trong 24 giờ";
    public const string RecentError = "Không tải được";
    public const string OpenError = "Không mở được cuộc trò chuyện này. Bạn thử lại sau.";

    public const string EmptyTitle = "Hỏi về bot và Launcher";
    /// <summary>
    /// The quoted checkbox name must match the Attach label text; renaming one without the other
    /// leaves the hint pointing at a label that no longer exists.
    /// </summary>
    public const string EmptyHint =
        "Tick \"Kèm tình trạng\" để trợ lý xem cài đặt các nhân vật đang chạy và chỉ đúng ô cần đổi.";
    /// <summary>
    /// Same pairing as EmptyHint, but with the LauncherAttach label text.
    /// </summary>
    public const string LauncherEmptyHint =
        "Tick \"Kèm thông tin Launcher\" để trợ lý xem bản đã cài, cài đặt chung và log gần nhất.";
    public const string LauncherMenu = "Trợ lý AI…";
    public const string LauncherAttach = "Kèm thông tin Launcher";
    public const string LauncherAttachTip =
        "Gửi kèm bản Launcher / bot đã cài, server, cài đặt chung của bot (đã che mật khẩu, khoá, tên tài khoản, địa chỉ IP) và các dòng log gần nhất để trợ lý chỉ đúng chỗ.";
    /// <summary>
    /// Builds the suggestion header for one topic, e.g. Suggest(TopicNames[3]) gives "Câu hỏi hay
    /// gặp · Launcher / cài đặt".
    /// </summary>
    public static string Suggest(string topic) => "Câu hỏi hay gặp · " + topic;

    /// <summary>
    /// Parallel to TopicQuestions: the name at index i titles the question row at the same index,
    /// so both arrays must keep the same order and length.
    /// </summary>
    public static readonly string[] TopicNames =
    {
        "Đánh quái / PK",
        "Phụ bản / liên hoàn",
        "Nhiệm vụ / Q Bang",
        "Launcher / cài đặt"
    };

    /// <summary>
    /// Jagged array of four rows with four questions each; rows may differ in length, but every row
    /// needs a matching entry in TopicNames.
    /// </summary>
    public static readonly string[][] TopicQuestions =
    {
        new[]
        {
            "Sao nhân vật đứng yên không đánh quái?",
            "Tắt \"Kỹ năng\" thì bot đánh bằng gì?",
            "Đánh theo key dùng thế nào?",
            "Bán kính train là gì, đặt bao nhiêu?"
        },
        new[]
        {
            "Tô Châu Q1 không vào được phụ bản?",
            "Chọn cầu Q1 thế nào?",
            "Thủy Lao có tự dùng phù về Tô Châu không?",
            "Đội trưởng không chạy bot thì thành viên làm gì?"
        },
        new[]
        {
            "Q Bang chạy thế nào?",
            "Cài thương nhân thế nào?",
            "Sư môn bot tự làm được không?",
            "Đi tới NPC trong thành bang ở đâu?"
        },
        new[]
        {
            "Launcher báo file bot bị thay đổi là sao?",
            "Sao không mở được bot?",
            "Cập nhật bot thế nào?",
            "Một máy mở được mấy tài khoản?"
        }
    };
}

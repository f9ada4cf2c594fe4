/// <summary>
/// Cho form ngoài launcher (Báo lỗi, Trợ lý) dùng chung giao diện sáng/tối.
/// </summary>
internal static class UiTheme
{
    // Thanh tiêu đề theo theme — set khi handle tạo, trước khi form hiện
    public static void Attach(Form f) => f.HandleCreated += (_, _) => LauncherTheme.TitleBar(f);
}

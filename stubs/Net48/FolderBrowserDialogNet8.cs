// Thay cho FolderBrowserDialog.UseDescriptionForTitle của .NET Core 3+: net48 không có.
// Hộp chọn thư mục của net48 (và Mono) không đổi được tiêu đề, Description vẫn hiện trong hộp: bỏ qua.
internal static class FolderBrowserDialogNet8
{
    extension(FolderBrowserDialog d)
    {
        public bool UseDescriptionForTitle { set { } }
    }
}

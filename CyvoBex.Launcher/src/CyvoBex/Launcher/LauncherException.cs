using CyvoBex.Licensing;

namespace CyvoBex.Launcher;

/// <summary>Lỗi của launcher — thông điệp tiếng Việt, kèm <see cref="NeedsAction"/> để UI khác màu nếu cần.</summary>
internal class LauncherException(string message, bool needsAction = false, FixGuide fix = FixGuide.None) : Exception(message)
{
    /// <summary>Người dùng có việc phải tự làm — không phải lỗi phần mềm.</summary>
    public bool NeedsAction { get; } = needsAction;
    /// <summary>Bước chuẩn kèm theo thông báo, nếu có.</summary>
    public FixGuide Fix { get; } = fix;
}

/// <summary>Bot trên đĩa bị sửa so với bản phát hành đã ký.</summary>
internal sealed class BotTamperedException(string message) : LauncherException(message, fix: FixGuide.Tampered);

/// <summary>
/// Size, Sha256 and Signature are carried as given. The record itself does no validation.
/// </summary>
internal sealed record ReleaseInfo(
    string Kind, string Version, long Size, string Sha256, string Signature, string Url, string Notes);

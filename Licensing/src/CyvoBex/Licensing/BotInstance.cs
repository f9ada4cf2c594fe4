namespace CyvoBex.Licensing;

/// <summary>
/// Định danh theo máy chủ.
///
/// Id MÁY CHỦ rỗng hoặc mặc định → mọi tên giữ y hệt trước.
/// Mỗi máy chủ khác có tên RIÊNG:
///   • Mutex chống chạy 2 bản      : CyvoBex_SingleInstance_v1:{serverId}
///   • Cọc Hiện/Tắt bot            : CyvoBex_SHOWME_v1:{serverId} | _QUIT_v1:{serverId}
///   • File trạng thái             : {name}.{serverId}
/// </summary>
internal static class BotInstance
{
    /// <summary>Máy chủ mặc định (thanlong). Dùng tên chưa-phân-máy-chủ.</summary>
    public const string DefaultServerId = "tlbb-thanlong";

    /// <summary>serverId này có phải máy chủ MẶC ĐỊNH không. Rỗng = mặc định.</summary>
    public static bool IsDefault(string? serverId) =>
        string.IsNullOrEmpty(serverId) || serverId == DefaultServerId;

    /// <summary>Hậu tố "[sep]serverId" hoặc rỗng nếu là máy chủ mặc định/không có bot.</summary>
    private static string Suffix(string? serverId, string sep) =>
        IsDefault(serverId) ? "" : sep + serverId;

    /// <summary>
    /// Null, empty and DefaultServerId all map to the bare name, so those three values share one
    /// mutex and one message pair. Mutex("x") gives "CyvoBex_SingleInstance_v1:x", while
    /// Mutex(null) gives "CyvoBex_SingleInstance_v1".
    /// </summary>
    public static string Mutex(string? serverId)       => "CyvoBex_SingleInstance_v1" + Suffix(serverId, ":");
    public static string ShowMessage(string? serverId) => "CyvoBex_SHOWME_v1" + Suffix(serverId, ":");
    public static string QuitMessage(string? serverId) => "CyvoBex_QUIT_v1" + Suffix(serverId, ":");

    /// <summary>File trạng thái của bot máy chủ này ("ConfigBot" → "ConfigBot.{serverId}"); mặc định giữ tên cũ.</summary>
    public static string File(string name, string? serverId) => name + Suffix(serverId, ".");
}

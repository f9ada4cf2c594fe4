using CyvoBex.Licensing;

/// <summary>Kết quả khi giao server đang chọn cho bot đang chạy.</summary>
internal sealed record HandOffResult(HandOffStatus Status, string? Code = null, string? CurrentServerId = null)
{
    /// <summary>
    /// Success carries no code and no current server id.
    /// </summary>
    public static readonly HandOffResult Ok = new(HandOffStatus.Ok);
}

/// <summary>Danh sách server, kèm cờ cho biết lấy từ cache và lỗi nếu có.</summary>
internal sealed record ServersResult(HubServersResponse? Servers, bool FromCache, string? Error);

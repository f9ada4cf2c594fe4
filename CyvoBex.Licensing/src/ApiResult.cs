namespace CyvoBex.Licensing;

/// <summary>Kết quả gọi API: thành công (2xx) hoặc lỗi kèm mã trạng thái và thân trả lời.</summary>
public sealed record ApiResult<T>(T? Value, int Status, ErrorResponse? Error) where T : class
{
    public bool Ok => Value is not null;
    /// <summary>Mất mạng / hết giờ / 429 / 5xx — không vì thế mà bỏ phiên.</summary>
    public bool Unreachable => Status == 0 || Status == 429 || Status >= 500;

    public static ApiResult<T> Success(T value) => new(value, 200, null);
    /// <summary>
    /// Status 0 marks a transport failure, so Unreachable is true and the session should be kept.
    /// </summary>
    public static ApiResult<T> NetworkError(string message) => new(null, 0, new("network", message));
}

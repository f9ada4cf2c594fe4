using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyvoBex.Licensing.Json;

/// <summary>
/// Ngày giờ UTC dạng "yyyy-MM-ddTHH:mm:ss" — không phần lẻ giây, không offset. Đọc ISO 8601 có hoặc
/// không offset; không offset coi là UTC. Dùng được cho cả DateTime? (System.Text.Json tự bọc).
/// </summary>
public sealed class BunnyDateTimeConverter : JsonConverter<DateTime>
{
    private const string Format = "yyyy-MM-dd'T'HH:mm:ss";

    public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        string s = reader.GetString() ?? throw new JsonException("thiếu ngày giờ");
        if (!DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d))
            throw new JsonException("ngày giờ không hợp lệ: " + s);
        return d;
    }

    public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
    {
        var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : value;
        writer.WriteStringValue(utc.ToString(Format, CultureInfo.InvariantCulture));
    }
}

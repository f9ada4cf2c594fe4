// Thay cho System.Net.Http.HttpIOException của .NET 8: net48 không có. HttpClient của net48
// không ném loại này (lỗi đọc body ra IOException thường); code chỉ dùng nó trong `is`.
namespace System.Net.Http;

internal class HttpIOException : IOException
{
}

// Thay cho HttpStatusCode.TooManyRequests (429) của .NET Core: enum của net48 thiếu giá trị này.
// Là thuộc tính mở rộng, không phải hằng: so bằng ==/!=, không dùng trong case / is.
using System.Net;

internal static class HttpStatusCodeNet8
{
    extension(HttpStatusCode)
    {
        public static HttpStatusCode TooManyRequests => (HttpStatusCode)429;
    }
}

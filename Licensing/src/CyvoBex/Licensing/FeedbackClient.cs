/*
 * Talks to the support-ticket endpoints under api/license/feedback: it creates tickets, fetches
 * and answers admin replies, lists admin log requests, uploads logs and marks replies seen. Every
 * call attaches the bearer token and the Hwid fingerprint. Methods that parse a body map network,
 * timeout, cancellation and JSON failures to a NetworkError result. SendLogsAsync instead returns
 * a bare status code, and MarkRepliesSeenAsync returns nothing. Attachment carries the part name,
 * file name and bytes, and one type serves both the ticket upload and the log upload.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace CyvoBex.Licensing;

/// <summary>
/// Client ticket hỗ trợ. Gửi là multipart (data = JSON khai báo, source =
/// nguồn gửi, kèm các file đính kèm).
/// </summary>
internal sealed class FeedbackClient
{
    /// <summary>Một file đính kèm (tên field + tên file + dữ liệu).</summary>
    public sealed class Attachment
    {
        /// <summary>
        /// Field becomes the multipart part name and FileName the filename sent with that part.
        /// </summary>
        public string Field;
        public string FileName;
        public byte[] Data;

        public Attachment(string field, string fileName, byte[] data)
        {
            Field = field;
            FileName = fileName;
            Data = data;
        }
    }

    private readonly HttpClient _http;

    public FeedbackClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(60),
        };
    }

    /// <summary>
    /// Builds one multipart request with parts in a fixed order: data, then source, then each file
    /// in the order the sequence yields them.
    /// </summary>
    public async Task<ApiResult<FeedbackCreated>> SendAsync(string token,
        string source, FeedbackSubmit data, IEnumerable<Attachment> files,
        CancellationToken ct = default)
    {
        try
        {
            // Disposing the multipart form also disposes the parts added to it.
            using var form = new MultipartFormDataContent();
            // Field "data" là StringContent với UTF-8 → charset=utf-8 được set tường minh.
            form.Add(new StringContent(JsonSerializer.Serialize(data, SignedEnvelope.Json), Encoding.UTF8), "data");
            form.Add(new StringContent(source), "source");
            // An empty files sequence still sends the data and source parts.
            foreach (var f in files)
                form.Add(new ByteArrayContent(f.Data), f.Field, f.FileName);

            using var req = new HttpRequestMessage(HttpMethod.Post, "api/license/feedback") { Content = form };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            using var r = await _http.SendAsync(req, ct);
            // The result is parsed as FeedbackCreated by the shared LicenseClient.Read.
            return await LicenseClient.Read<FeedbackCreated>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return ApiResult<FeedbackCreated>.NetworkError(ex.Message);
        }
    }

    /// <summary>Phản hồi của admin trên ticket.</summary>
    public async Task<ApiResult<FeedbackReplyItem[]>> RepliesAsync(string token, CancellationToken ct = default)
    {
        try
        {
            // This GET has no body and carries only the auth and fingerprint headers.
            using var req = new HttpRequestMessage(HttpMethod.Get, "api/license/feedback/replies");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            using var r = await _http.SendAsync(req, ct);
            return await LicenseClient.Read<FeedbackReplyItem[]>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return ApiResult<FeedbackReplyItem[]>.NetworkError(ex.Message);
        }
    }

    /// <summary>
    /// Wraps text in FeedbackReplySubmit and posts it as JSON to the ticket's path. For example, id
    /// 42 posts to api/license/feedback/42/reply. The server's answer is read as a
    /// FeedbackThreadMessage.
    /// </summary>
    public async Task<ApiResult<FeedbackThreadMessage>> ReplyAsync(string token, long id, string text,
        CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, $"api/license/feedback/{id}/reply")
            {
                Content = new StringContent(JsonSerializer.Serialize(
                    new FeedbackReplySubmit(text), SignedEnvelope.Json), Encoding.UTF8, "application/json"),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            using var r = await _http.SendAsync(req, ct);
            return await LicenseClient.Read<FeedbackThreadMessage>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return ApiResult<FeedbackThreadMessage>.NetworkError(ex.Message);
        }
    }

    /// <summary>Ticket admin đang chờ log.</summary>
    public async Task<ApiResult<FeedbackLogRequest[]>> LogRequestsAsync(string token, CancellationToken ct = default)
    {
        try
        {
            // This returns the tickets that are waiting for logs, parsed as an array of
            // FeedbackLogRequest.
            using var req = new HttpRequestMessage(HttpMethod.Get, "api/license/feedback/log-requests");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            using var r = await _http.SendAsync(req, ct);
            return await LicenseClient.Read<FeedbackLogRequest[]>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return ApiResult<FeedbackLogRequest[]>.NetworkError(ex.Message);
        }
    }

    /// <summary>Gửi file log cho ticket. Trả HTTP status (0 khi lỗi mạng/hủy).</summary>
    public async Task<int> SendLogsAsync(string token, long id, IEnumerable<Attachment> files,
        CancellationToken ct = default)
    {
        try
        {
            using var form = new MultipartFormDataContent();
            foreach (var f in files) form.Add(new ByteArrayContent(f.Data), f.Field, f.FileName);
            // Only the file parts are sent; unlike ticket creation, there is no data or source
            // part.
            using var req = new HttpRequestMessage(HttpMethod.Post, $"api/license/feedback/{id}/logs") { Content = form };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            using var r = await _http.SendAsync(req, ct);
            // The body is never read, so a non-success reply such as 404 is returned as its
            // number. JsonException is not in the filter because nothing is parsed.
            return (int)r.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // No HTTP reply has status 0, so callers can tell a network failure, timeout or
            // cancellation apart from any server answer.
            return 0;
        }
    }

    /// <summary>Báo server là đã xem các phản hồi.</summary>
    public async Task MarkRepliesSeenAsync(string token, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "api/license/feedback/replies/seen");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            // The response and its status are discarded, and network failures and cancellation are
            // swallowed. Callers never learn whether the server recorded the call.
            using var r = await _http.SendAsync(req, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }
}

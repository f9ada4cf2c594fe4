/*
 * Wraps the license server's HTTP endpoints behind ILicenseApi. JSON calls use a short-timeout
 * client and pass either through PostAsync or a hand-built request into Read, which turns each
 * reply into an ApiResult. Transport failures, timeouts and unreadable JSON become NetworkError
 * results rather than exceptions. Package files use a second, long-timeout client and come back as
 * raw bytes or null. Logout, the unknown-install report and the gift notice discard the reply and
 * swallow network errors, and Read is shared with the other license clients.
 */
using System.Net;
using System.Net.Http.Json;
using CyvoBex.Licensing;

/// <summary>
/// Client HTTP gọi máy chủ license. Gói tải theo từng file. Lỗi mạng → NetworkError
/// (hoặc null với file gói) để bên gọi thử lại.
/// </summary>
internal sealed class LicenseClient : ILicenseApi
{
    private readonly HttpClient _http;
    private readonly HttpClient _files;  // gói có thể lớn: không giới hạn ngắn giống JSON

    public LicenseClient(string baseUrl)
    {
        // TrimEnd plus one "/" leaves exactly one trailing slash, so relative paths such as
        // "api/license/activate" are appended to the base path; a base ending in "/svc" without
        // the slash would lose that last segment when resolving.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
        // Shares the normalized base address but allows 10 minutes per request, since SendAsync's
        // default completion option buffers the whole body inside that timeout.
        _files = new HttpClient { BaseAddress = _http.BaseAddress, Timeout = TimeSpan.FromMinutes(10) };
    }

    public Task<ApiResult<SessionResponse>> ActivateAsync(ActivateRequest request, CancellationToken ct = default)
        => PostAsync<SessionResponse>("api/license/activate", request, ct);

    public Task<ApiResult<SessionResponse>> RefreshAsync(RefreshRequest request, CancellationToken ct = default)
        => PostAsync<SessionResponse>("api/license/refresh", request, ct);

    public async Task LogoutAsync(LogoutRequest request, CancellationToken ct = default)
    {
        // The response is disposed unread and its status is ignored; only network errors and
        // timeouts are swallowed, so other exceptions still reach the caller.
        try { (await _http.PostAsJsonAsync("api/license/logout", request, SignedEnvelope.Json, ct)).Dispose(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { /* best-effort khi thoát */ }
    }

    public async Task<ApiResult<PackageInfo>> GetPackageAsync(string serverId, string token, CancellationToken ct = default)
    {
        try
        {
            // EscapeDataString keeps the server id a single path segment, e.g. "a/b" becomes
            // "a%2Fb".
            using var req = new HttpRequestMessage(HttpMethod.Get, "api/license/package/" + Uri.EscapeDataString(serverId));
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            using HttpResponseMessage r = await _http.SendAsync(req, ct);
            return await Read<PackageInfo>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return ApiResult<PackageInfo>.NetworkError(ex.Message); }
    }

    /// <summary>
    /// Downloads one package file in at most two attempts and returns its bytes. It returns null on
    /// any non-success status other than 429, on cancellation, or when both attempts fail. Trace: a
    /// 429 then a 200 waits 20 s and returns the second body; a network error then a 200 waits 3 s
    /// first; two 429s wait 20 s twice and end in null.
    /// </summary>
    public async Task<byte[]> GetPackageFileAsync(string serverId, string version, string file, string token, CancellationToken ct = default)
    {
        string url = "api/license/package/" + Uri.EscapeDataString(serverId) + "/"
            + Uri.EscapeDataString(version) + "/" + Uri.EscapeDataString(file);
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                using (var req = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                    req.Headers.Add("X-Hwid", Hwid.Compute());
                    using HttpResponseMessage r = await _files.SendAsync(req, ct);
                    if (r.IsSuccessStatusCode) return await r.Content.ReadAsByteArrayAsync(ct);
                    // 429: máy chủ bảo đợi — đợi rồi thử lại một lần.
                    if (r.StatusCode != HttpStatusCode.TooManyRequests) return null;
                }
                // Reached only after a 429; if ct is cancelled during this wait, the
                // TaskCanceledException lands in the catch below, which returns null because ct is
                // cancelled.
                await Task.Delay(TimeSpan.FromSeconds(20), ct);            // lần hai là hết.
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                // A TaskCanceledException while ct is still live is the HttpClient timeout, so it
                // is retried like a network error; a cancelled ct ends the download at once.
                if (ct.IsCancellationRequested) return null;           // launcher hủy: không vòng lại.
                try { await Task.Delay(TimeSpan.FromSeconds(3), ct); } // lỗi mạng thoáng qua → thử lại.
                catch (TaskCanceledException) { return null; }
            }
        }
        return null;
    }

    public Task<ApiResult<SessionResponse>> SelectServerAsync(SelectServerRequest request, CancellationToken ct = default)
        => PostAsync<SessionResponse>("api/license/select-server", request, ct);

    public async Task<ApiResult<HubServersResponse>> GetServersAsync(string token, string hwid, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "api/license/servers");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", hwid);
            using HttpResponseMessage r = await _http.SendAsync(req, ct);
            return await Read<HubServersResponse>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return ApiResult<HubServersResponse>.NetworkError(ex.Message); }
    }

    /// <summary>
    /// The report is posted with SignedEnvelope.Json options; the reply is disposed unchecked, and
    /// only network errors or timeouts are swallowed.
    /// </summary>
    public async Task ReportUnknownInstallAsync(UnknownInstallReport report, string token, string hwid, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "api/license/unknown-install")
            { Content = JsonContent.Create(report, options: SignedEnvelope.Json) };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", hwid);
            (await _http.SendAsync(req, ct)).Dispose();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    public async Task MarkGiftNoticeSeenAsync(string token, string hwid, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "api/license/gift-notice/seen");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", hwid);
            (await _http.SendAsync(req, ct)).Dispose();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { }
    }

    public async Task<ApiResult<WebLinkResponse>> GetWebLinkAsync(string token, string hwid, string next, CancellationToken ct = default)
    {
        try
        {
            // This body is built with JsonContent's default serializer options, not the
            // SignedEnvelope.Json used for the other request bodies in this class.
            using var req = new HttpRequestMessage(HttpMethod.Post, "api/license/web-link")
            { Content = JsonContent.Create(new WebLinkRequest(next)) };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", hwid);
            using HttpResponseMessage r = await _http.SendAsync(req, ct);
            return await Read<WebLinkResponse>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return ApiResult<WebLinkResponse>.NetworkError(ex.Message); }
    }

    public async Task<ApiResult<BotVersionInfo[]>> GetBotVersionsAsync(CancellationToken ct = default)
    {
        try
        {
            // Công khai, không xác thực.
            using HttpResponseMessage r = await _http.GetAsync("api/updates/list?kind=bot", ct);
            return await Read<BotVersionInfo[]>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return ApiResult<BotVersionInfo[]>.NetworkError(ex.Message); }
    }

    /// <summary>
    /// Shared path for the three POST endpoints that return SessionResponse: it serializes the body
    /// with SignedEnvelope.Json and lets Read map the reply; a success body that is not valid JSON
    /// throws JsonException, which is caught here as NetworkError.
    /// </summary>
    private async Task<ApiResult<T>> PostAsync<T>(string path, object body, CancellationToken ct) where T : class
    {
        try
        {
            using HttpResponseMessage r = await _http.PostAsJsonAsync(path, body, SignedEnvelope.Json, ct);
            return await Read<T>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return ApiResult<T>.NetworkError(ex.Message); }
    }

    /// <summary>
    /// On a 2xx status the body is deserialized as T and wrapped as Success, leaving JSON errors to
    /// the caller's catch; otherwise the status code is kept and the error body is parsed as
    /// ErrorResponse if it can be.
    /// </summary>
    internal static async Task<ApiResult<T>> Read<T>(HttpResponseMessage r, CancellationToken ct) where T : class
    {
        if (r.IsSuccessStatusCode)
            return ApiResult<T>.Success(await r.Content.ReadFromJsonAsync<T>(SignedEnvelope.Json, ct));
        ErrorResponse err = null;
        try { err = await r.Content.ReadFromJsonAsync<ErrorResponse>(SignedEnvelope.Json, ct); }
        catch (Exception) { /* nội dung lỗi không phải JSON — bỏ qua */ }
        // When the error body cannot be read as an ErrorResponse, a code is built from the status,
        // e.g. 429 becomes "http_429" with the reason phrase, which LicenseMessages.Error maps to
        // its wait-and-retry text.
        return new ApiResult<T>(null, (int)r.StatusCode, err ?? new ErrorResponse("http_" + (int)r.StatusCode, r.ReasonPhrase ?? ""));
    }
}

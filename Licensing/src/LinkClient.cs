/*
 * Calls the account-link endpoints with a bearer token and a hardware id header to list links,
 * create a link code, join with a code or delete a link. Request builds each message, and
 * SendAsync runs it and hands the reply to LicenseClient.Read. Network and JSON failures become
 * NetworkError results, while DeleteAsync reports a plain error string instead.
 */
using System.Net.Http.Json;
using CyvoBex.Licensing;

/// <summary>Client liên kết tài khoản — /api/license/links, xác thực bearer.</summary>
internal sealed class LinkClient
{
    private readonly HttpClient _http;

    public LinkClient(string baseUrl)
        => _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(30) };

    public Task<ApiResult<AccountLinkInfo[]>> ListAsync(string token, CancellationToken ct = default)
        => SendAsync<AccountLinkInfo[]>(HttpMethod.Get, "api/license/links", token, null, ct);

    public Task<ApiResult<AccountLinkCodeInfo>> CodeAsync(string token, CancellationToken ct = default)
        => SendAsync<AccountLinkCodeInfo>(HttpMethod.Post, "api/license/links/code", token, null, ct);

    public Task<ApiResult<AccountLinkInfo>> JoinAsync(string token, string code, CancellationToken ct = default)
        => SendAsync<AccountLinkInfo>(HttpMethod.Post, "api/license/links", token, new AccountLinkJoin(code), ct);

    /// <summary>null = ok, còn lại là thông báo lỗi.</summary>
    public async Task<string> DeleteAsync(string token, long id, CancellationToken ct = default)
    {
        try
        {
            using var req = Request(HttpMethod.Delete, "api/license/links/" + id, token, null);
            using HttpResponseMessage r = await _http.SendAsync(req, ct);
            // A failed delete goes through Read only for its error text; when that has no message
            // the status is used instead, e.g. "HTTP 404".
            return r.IsSuccessStatusCode ? null : (await LicenseClient.Read<AccountLinkInfo>(r, ct)).Error?.Message ?? "HTTP " + (int)r.StatusCode;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return ex.Message; }
    }

    /// <summary>
    /// Returns a message the caller must dispose; a null body sends no content, as for the list,
    /// code and delete calls, and the hardware id is recomputed for each request.
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, string path, string token, object body)
    {
        var req = new HttpRequestMessage(method, path)
        { Content = body == null ? null : JsonContent.Create(body, options: SignedEnvelope.Json) };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        req.Headers.Add("X-Hwid", Hwid.Compute());
        return req;
    }

    /// <summary>
    /// Timeouts of the 30 s client surface as TaskCanceledException and are returned as
    /// NetworkError.
    /// </summary>
    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string token, object body, CancellationToken ct) where T : class
    {
        try
        {
            using HttpRequestMessage req = Request(method, path, token, body);
            using HttpResponseMessage r = await _http.SendAsync(req, ct);
            return await LicenseClient.Read<T>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return ApiResult<T>.NetworkError(ex.Message); }
    }
}

/*
 * Uploads, lists and fetches cloud snapshots of bot configuration for one serverId, which forms
 * part of each path. Like the assistant and feedback clients, every call sends a bearer token and
 * the X-Hwid fingerprint. Network, timeout, cancellation and JSON failures become a NetworkError
 * result instead of an exception.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace CyvoBex.Licensing;

/// <summary>Client cloud-snapshot cấu hình bot: GET/POST /api/license/config/{serverId}.</summary>
internal sealed class ConfigClient
{
    private readonly HttpClient _http;

    public ConfigClient(string baseUrl)
    {
        // The trailing slash on BaseAddress lets the relative api/... paths append instead of
        // replacing its last segment. Requests here time out after 60 seconds.
        _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };
    }

    /// <summary>
    /// Upload and listing share the path api/license/config/{serverId}; only the verb, POST or GET,
    /// tells them apart.
    /// </summary>
    public Task<ApiResult<ConfigUploadResult>> UploadAsync(string token, string serverId, ConfigUpload body, CancellationToken ct = default)
        => SendAsync<ConfigUploadResult>(HttpMethod.Post, $"api/license/config/{serverId}", token, body, ct);

    public Task<ApiResult<ConfigSnapshotInfo[]>> ListAsync(string token, string serverId, CancellationToken ct = default)
        => SendAsync<ConfigSnapshotInfo[]>(HttpMethod.Get, $"api/license/config/{serverId}", token, null, ct);

    /// <summary>
    /// The snapshot id is appended as one more segment, so serverId x with id 7 requests
    /// api/license/config/x/7.
    /// </summary>
    public Task<ApiResult<ConfigSnapshotData>> GetAsync(string token, string serverId, long id, CancellationToken ct = default)
        => SendAsync<ConfigSnapshotData>(HttpMethod.Get, $"api/license/config/{serverId}/{id}", token, null, ct);

    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string token, object? body, CancellationToken ct)
        where T : class
    {
        try
        {
            // JsonContent.Create serializes with the same SignedEnvelope.Json options the other
            // clients pass to JsonSerializer. A null body leaves Content null, as for both GET
            // calls.
            using var req = new HttpRequestMessage(method, path)
            {
                Content = body is null ? null : JsonContent.Create(body, options: SignedEnvelope.Json),
            };
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            using var r = await _http.SendAsync(req, ct);
            return await LicenseClient.Read<T>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        {
            // Timeouts and cancellation through ct arrive as TaskCanceledException and are
            // returned as a result, not thrown.
            return ApiResult<T>.NetworkError(ex.Message);
        }
    }
}

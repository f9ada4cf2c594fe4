/*
 * Uploads a machine report for one server as a PUT carrying a bearer token and a hardware id, and
 * returns the server's MachineConfigInfo through LicenseClient.Read; transport, timeout and JSON
 * failures become NetworkError.
 */
using System.Net.Http.Json;
using CyvoBex.Licensing;

/// <summary>Client tải hồ sơ máy lên — PUT /api/license/machine-report/{server}.</summary>
internal sealed class MachineReportClient
{
    private readonly HttpClient _http;

    public MachineReportClient(string baseUrl)
        => _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(60) };

    public Task<ApiResult<MachineConfigInfo>> UploadAsync(string token, string serverId, MachineReportUpload body, CancellationToken ct = default)
        => SendAsync<MachineConfigInfo>(HttpMethod.Put, "api/license/machine-report/" + serverId, token, body, ct);

    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string token, object body, CancellationToken ct) where T : class
    {
        try
        {
            // A null body sends the request with no content rather than a JSON null.
            using var req = new HttpRequestMessage(method, path)
            { Content = body == null ? null : JsonContent.Create(body, options: SignedEnvelope.Json) };
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            using HttpResponseMessage r = await _http.SendAsync(req, ct);
            return await LicenseClient.Read<T>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
        { return ApiResult<T>.NetworkError(ex.Message); }
    }
}

/*
 * Claims a promo for a server and character by posting the pair as JSON with a bearer token and a
 * hardware id, then maps the reply through LicenseClient.Read.
 */
using System.Text;
using System.Text.Json;
using CyvoBex.Licensing;

/// <summary>Client đổi mã khuyến mãi — POST /api/license/promo/claim.</summary>
internal sealed class PromoClient
{
    private readonly HttpClient _http;

    public PromoClient(string baseUrl)
        => _http = new HttpClient { BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };

    public async Task<ApiResult<PromoClaimResponse>> ClaimAsync(string token, string server, string character, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, "api/license/promo/claim");
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            req.Headers.Add("X-Hwid", Hwid.Compute());
            // The body is serialized to a UTF-8 string with SignedEnvelope.Json; a JsonException
            // thrown here or while reading the reply is caught below as NetworkError.
            req.Content = new StringContent(JsonSerializer.Serialize(new PromoClaimRequest(server, character), SignedEnvelope.Json), Encoding.UTF8, "application/json");
            using HttpResponseMessage r = await _http.SendAsync(req, ct);
            return await LicenseClient.Read<PromoClaimResponse>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        { return ApiResult<PromoClaimResponse>.NetworkError(ex.Message); }
    }
}

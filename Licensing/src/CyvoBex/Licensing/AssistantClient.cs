/*
 * Wraps the assistant endpoints under api/license/assistant. Each public method picks an HTTP verb
 * and a relative path, then hands off to SendAsync. SendAsync attaches the bearer token and the
 * machine fingerprint from Hwid.Compute, serializes any body as JSON and passes the response to
 * LicenseClient.Read. Network failures, timeouts, cancellation and JSON errors come back as a
 * NetworkError result instead of an exception, so callers check the ApiResult rather than
 * catching.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace CyvoBex.Licensing;

/// <summary>
/// Client gọi /api/license/assistant/* cho "Trợ lý giải đề". Mọi cuộc gọi
/// đều đi kèm Bearer + X-Hwid.
/// </summary>
public sealed class AssistantClient
{
    private readonly HttpClient _http;

    public AssistantClient(string baseUrl)
    {
        _http = new HttpClient
        {
            BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
            Timeout = TimeSpan.FromSeconds(90),
        };
    }

    /// <summary>GET /api/license/assistant/quota.</summary>
    public Task<ApiResult<AssistantQuota>> QuotaAsync(string token, CancellationToken ct = default)
        => SendAsync<AssistantQuota>(HttpMethod.Get, "api/license/assistant/quota", token, null, ct);

    /// <summary>POST /api/license/assistant/chat.</summary>
    public Task<ApiResult<AssistantChatResponse>> ChatAsync(string token,
        AssistantChatRequest req, CancellationToken ct = default)
        => SendAsync<AssistantChatResponse>(HttpMethod.Post, "api/license/assistant/chat", token, req, ct);

    /// <summary>GET /api/license/assistant/conversations.</summary>
    public Task<ApiResult<AssistantConversationItem[]>> RecentAsync(string token, CancellationToken ct = default)
        => SendAsync<AssistantConversationItem[]>(HttpMethod.Get, "api/license/assistant/conversations", token, null, ct);

    /// <summary>POST /api/license/assistant/rate với {answerId, rating}.</summary>
    public Task<ApiResult<object>> RateAsync(string token, long answerId, int rating, CancellationToken ct = default)
        => SendAsync<object>(HttpMethod.Post, "api/license/assistant/rate", token,
            new AssistantRateRequest(answerId, rating), ct);

    /// <summary>GET /api/license/assistant/conversations/{id}.</summary>
    public Task<ApiResult<AssistantTurnItem[]>> ConversationAsync(string token, Guid id, CancellationToken ct = default)
        => SendAsync<AssistantTurnItem[]>(HttpMethod.Get, $"api/license/assistant/conversations/{id}", token, null, ct);

    /// <summary>
    /// All five endpoint methods go through this helper. A null body sends no content, as the GET
    /// calls do.
    /// </summary>
    private async Task<ApiResult<T>> SendAsync<T>(HttpMethod method, string path, string token,
        object? body, CancellationToken ct) where T : class
    {
        try
        {
            using var req = new HttpRequestMessage(method, path);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // Hwid.Compute caches its value, so after the first request this header costs only a
            // field read.
            req.Headers.Add("X-Hwid", Hwid.Compute());
            if (body is not null)
                req.Content = new StringContent(
                    JsonSerializer.Serialize(body, SignedEnvelope.Json), Encoding.UTF8, "application/json");
            // The response is disposed only after Read has been awaited, so Read has finished with
            // the content by then.
            using var r = await _http.SendAsync(req, ct);
            return await LicenseClient.Read<T>(r, ct);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so both the 90-second limit
            // and cancellation through ct end here rather than throwing. Exception types outside
            // the filter still reach the caller.
            return ApiResult<T>.NetworkError(ex.Message);
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.PayPalStandardPro.PayPal;

/// <summary>
/// Thin PayPal REST v2 client. Handles OAuth2 client_credentials flow and
/// JSON send/receive with Bearer auth and auto token refresh on 401.
/// </summary>
public class PayPalV2Client
{
    private static readonly SocketsHttpHandler SharedHandler = new()
    {
        AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
        PooledConnectionLifetime = TimeSpan.FromMinutes(15)
    };

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    // Token cache shared across all instances. nopCommerce recreates PayPalV2Client per request,
    // so an instance field would always be null. Keyed by cacheKey (environment + clientId) so
    // sandbox and production tokens are never mixed.
    private static readonly ConcurrentDictionary<string, CachedToken> TokenCache = new();
    // Per-cacheKey semaphore so concurrent threads for the same cacheKey wait for one
    // OAuth POST instead of each issuing their own during a burst.
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> TokenLocks = new();

    private const string BnCode = "nopCommerce_SP";

    private readonly string _clientId;
    private readonly string _clientSecret;

    private readonly string _baseUrl;
    private readonly string _cacheKey;
    private readonly Func<string, Task> _logAsync;

    public PayPalV2Client(string clientId, string clientSecret, bool useSandbox, Func<string, Task> logAsync = null, string baseUrl = null)
    {
        _clientId = clientId;
        _logAsync = logAsync;

        _clientSecret = clientSecret;

        _baseUrl = !string.IsNullOrEmpty(baseUrl) ? baseUrl.TrimEnd('/') : useSandbox
            ? "https://api-m.sandbox.paypal.com"
            : "https://api-m.paypal.com";

        // Short hash suffix so two stores sharing a clientId but different secrets don't collide
        // in the static TokenCache and cause one store to use the other's token
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(clientSecret ?? string.Empty)), 0, 8);
        _cacheKey = $"{_baseUrl}:{_clientId}:{hash}";
    }

    /// <summary>
    /// Obtains an OAuth2 bearer token via client_credentials. Results are cached in a
    /// static ConcurrentDictionary keyed by environment+clientId, shared across instances.
    /// The semaphore serializes concurrent callers to ensure only one in-flight request fires.
    /// If <paramref name="invalidToken"/> is provided and is the cached token, the cached
    /// token is bypassed so a fresh OAuth POST is issued (used by the 401-retry path).
    /// </summary>
    private async Task<string> GetAccessTokenAsync(string invalidToken = null)
    {
        // Fast path before acquiring the semaphore
        if (TokenCache.TryGetValue(_cacheKey, out var cached) && DateTime.UtcNow < cached.ExpiresAtUtc && cached.Token != invalidToken)
            return cached.Token;

        var semaphore = TokenLocks.GetOrAdd(_cacheKey, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync();
        try
        {
            // Re-check inside the lock; another thread may have refreshed while we waited
            if (TokenCache.TryGetValue(_cacheKey, out cached) && DateTime.UtcNow < cached.ExpiresAtUtc && cached.Token != invalidToken)
                return cached.Token;

            using var http = CreateHttpClient();

            var credentials = Convert.ToBase64String(Encoding.ASCII.GetBytes($"{_clientId}:{_clientSecret}"));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);

            var form = new FormUrlEncodedContent(new[]
            {
                new KeyValuePair<string, string>("grant_type", "client_credentials")
            });

            using var response = await http.PostAsync("/v1/oauth2/token", form);
            var content = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
                throw new PayPalV2Exception(
                    "auth",
                    $"Token fetch failed ({(int)response.StatusCode}): {content}",
                    null);

            var token = JsonConvert.DeserializeObject<PayPalTokenResponse>(content);

            TokenCache[_cacheKey] = new CachedToken(token.AccessToken, DateTime.UtcNow.AddSeconds(token.ExpiresIn - 60));
            return token.AccessToken;
        }
        finally
        {
            semaphore.Release();
        }
    }

    // Records are immutable so the expiry can never be silently mutated by a caller.
    private sealed record CachedToken(string Token, DateTime ExpiresAtUtc);

    private HttpClient CreateHttpClient(bool includeAuth = false, string token = null)
    {
        var http = new HttpClient(SharedHandler, disposeHandler: false)
        {
            BaseAddress = new Uri(_baseUrl),
            Timeout = RequestTimeout
        };

        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        http.DefaultRequestHeaders.Add("PayPal-Request-Id", Guid.NewGuid().ToString("D"));

        if (includeAuth && token is not null)
        {
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            http.DefaultRequestHeaders.Add("PayPal-Partner-Attribution-Id", BnCode);
        }

        return http;
    }

    /// <summary>
    /// Helper method to send a request with automatic 401 retry and token refresh
    /// </summary>
    private async Task<HttpResponseMessage> SendWithAuthRetryAsync(Func<HttpRequestMessage> requestFactory)
    {
        var token = await GetAccessTokenAsync();
        using var http = CreateHttpClient(true, token);
        var response = await http.SendAsync(requestFactory());

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            response.Dispose();
            token = await GetAccessTokenAsync(invalidToken: token);
            using var httpRetry = CreateHttpClient(true, token);
            response = await httpRetry.SendAsync(requestFactory());
        }

        return response;
    }

    /// <summary>
    /// Sends a request, logs the response and deserializes its body.
    /// Returns the default value when the body is empty.
    /// </summary>
    private async Task<TResponse> SendAndDeserializeAsync<TResponse>(Func<HttpRequestMessage> requestFactory)
    {
        using var response = await SendWithAuthRetryAsync(requestFactory);

        var body = await response.Content.ReadAsStringAsync();
        await LogSafeAsync(response, body);

        if (!response.IsSuccessStatusCode)
            throw ParseApiError(response.StatusCode, body);

        if (string.IsNullOrWhiteSpace(body) || body == "{}")
            return default;

        return JsonConvert.DeserializeObject<TResponse>(body);
    }

    /// <summary>
    /// Helper method to invoke the log delegate safely, ignoring any exceptions
    /// </summary>
    private Task LogSafeAsync(HttpResponseMessage response, string content)
    {
        return _logAsync is null ? Task.CompletedTask : LogSafeImplAsync(response, content);
    }

    private async Task LogSafeImplAsync(HttpResponseMessage response, string content)
    {
        try { await _logAsync(FormatHttpLogLine(response, content)); }
        catch { }
    }

    /// <summary>
    /// Formats an HTTP response into a human-readable log line:
    /// METHOD URL
    /// \t STATUS_CODE STATUS_TEXT
    /// \t body
    /// </summary>
    private static string FormatHttpLogLine(HttpResponseMessage response, string body)
    {
        var request = response.RequestMessage;
        var url = request?.RequestUri?.IsAbsoluteUri == true
            ? request.RequestUri.AbsolutePath
            : request?.RequestUri?.OriginalString;

        var sb = new StringBuilder($"{request?.Method} {url}");

        sb.Append(Environment.NewLine);
        sb.Append($"\t {(int)response.StatusCode} {response.StatusCode}");

        if (response.Headers.TryGetValues("Correlation-Id", out var correlationIds))
            sb.Append($"\t Correlation-Id={string.Join(", ", correlationIds)}");

        sb.Append(Environment.NewLine);
        sb.Append($"\t {FormatBodyCompact(body)}");

        return sb.ToString();
    }

    /// <summary>
    /// Re-parses JSON and formats it indented for logging.
    /// Floating-point values are parsed as decimals to preserve precision.
    /// Returns the original string unchanged if the body is not valid JSON.
    /// </summary>
    private static string FormatBodyCompact(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
            return "(empty)";

        try
        {
            using var reader = new JsonTextReader(new System.IO.StringReader(body))
            {
                DateParseHandling = DateParseHandling.None,
                FloatParseHandling = FloatParseHandling.Decimal
            };
            return JToken.ReadFrom(reader).ToString(Formatting.Indented);
        }
        catch
        {
            return body;
        }
    }

    /// <summary>
    /// Parses the PayPal error envelope and builds a structured PayPalV2Exception.
    /// Falls back to the raw response string when deserialization fails.
    /// </summary>
    private static PayPalV2Exception ParseApiError(HttpStatusCode statusCode, string content)
    {
        var paypalName = statusCode.ToString();
        var paypalMessage = content;
        List<PayPalErrorDetail> details = null;

        try
        {
            var error = JsonConvert.DeserializeObject<PayPalErrorResponse>(content);
            if (error != null)
            {
                paypalName = error.Name ?? paypalName;
                paypalMessage = error.Message ?? paypalMessage;
                details = error.Details;
            }
        }
        catch { /* Non-JSON error body — leave name/message as-is */ }

        return new PayPalV2Exception(paypalName, paypalMessage, details);
    }

    private static string Serialize(object value) => JsonConvert.SerializeObject(value, new JsonSerializerSettings
    {
        NullValueHandling = NullValueHandling.Ignore
    });

    public async Task<TResponse> PostAsync<TResponse>(string path, object requestBody)
    {
        var json = Serialize(requestBody);

        return await SendAndDeserializeAsync<TResponse>(() => new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        });
    }

    /// <summary>
    /// POST with no request body. Sends a JSON "null" since some PayPal endpoints require a Content-Type header.
    /// </summary>
    public async Task<TResponse> PostEmptyAsync<TResponse>(string path)
    {
        return await SendAndDeserializeAsync<TResponse>(() => new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent("null", Encoding.UTF8, "application/json")
        });
    }

    /// <summary>
    /// POST whose response body is logged but not deserialized.
    /// </summary>
    public async Task PostNoResponseAsync(string path, object requestBody = null)
    {
        var json = requestBody != null ? Serialize(requestBody) : "{}";

        using var response = await SendWithAuthRetryAsync(() => new HttpRequestMessage(HttpMethod.Post, path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        });

        var body = await response.Content.ReadAsStringAsync();
        await LogSafeAsync(response, body);

        if (!response.IsSuccessStatusCode)
            throw ParseApiError(response.StatusCode, body);
    }

    public async Task<TResponse> GetAsync<TResponse>(string path)
    {
        return await SendAndDeserializeAsync<TResponse>(() => new HttpRequestMessage(HttpMethod.Get, path));
    }

    public async Task PatchAsync(string path, object patchBody)
    {
        var json = Serialize(patchBody);

        using var response = await SendWithAuthRetryAsync(() => new HttpRequestMessage(new HttpMethod("PATCH"), path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        });

        var body = await response.Content.ReadAsStringAsync();
        await LogSafeAsync(response, body);

        if (!response.IsSuccessStatusCode)
            throw ParseApiError(response.StatusCode, body);
    }
}

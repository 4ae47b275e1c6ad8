using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using TorteFen.Licensing.Models;

namespace TorteFen.Licensing;

/// <summary>
/// Phase 28 §7 — HTTPS client for the 3 license endpoints. Schema per
/// API_CONTRACT.md. Retries 1× on transient network failure.
/// </summary>
public sealed class LicenseApiClient : ILicenseApiClient, IDisposable
{
    private readonly HttpClient _http;
    private readonly bool _ownsClient;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Production ctor — bare HttpClient with the API base address +
    /// timeout per LicenseConstants.
    /// </summary>
    public LicenseApiClient()
        : this(handler: null, baseUrl: null) { }

    /// <summary>
    /// Test-friendly overload — accepts a custom HttpMessageHandler so
    /// a MockHttpMessageHandler can stand in for the HTTPS chain.
    /// </summary>
    public LicenseApiClient(HttpMessageHandler? handler, string? baseUrl)
    {
        _http = handler is null
            ? new HttpClient()
            : new HttpClient(handler, disposeHandler: true);
        // The trailing slash matters: without it, relative paths like "license/nonce" would
        // replace the base address's last path segment instead of being appended.
        _http.BaseAddress = new Uri((baseUrl ?? LicenseConstants.ApiBaseUrl).TrimEnd('/') + "/");
        _http.Timeout = LicenseConstants.ApiTimeout;
        // _ownsClient is always true, so Dispose always releases the HttpClient and, through
        // disposeHandler, any supplied handler.
        _ownsClient = true;
    }

    public Task<NonceResponse> RequestNonceAsync(CancellationToken ct = default) =>
        SendWithRetryAsync<NonceResponse>(HttpMethod.Get, "license/nonce", body: null, ct);

    public Task<ActivateResponse> ActivateAsync(
        string licenseKey, string hwid, int hwidLevel, CancellationToken ct = default) =>
        SendWithRetryAsync<ActivateResponse>(HttpMethod.Post, "license/activate",
            new { key = licenseKey, hwid, hwid_level = hwidLevel }, ct);

    public Task<SignedValidateResponse> ValidateAsync(
        string licenseKey, string hwid, string nonce, CancellationToken ct = default) =>
        SendWithRetryAsync<SignedValidateResponse>(HttpMethod.Post, "license/validate",
            new { key = licenseKey, hwid, nonce }, ct);

    // ------------------------------------------------------------------

    /// <summary>
    /// Retry once on transient network failures (DNS miss, connection
    /// reset, timeout, 5xx). Backoff: LicenseConstants.RetryBackoff.
    /// LIC-09 logged on each transient failure.
    /// </summary>
    private async Task<T> SendWithRetryAsync<T>(
        HttpMethod method, string path, object? body, CancellationToken ct)
    {
        Exception? lastTransient = null;
        // At most two attempts, with one backoff delay between them and none after the last.
        for (int attempt = 0; attempt <= 1; attempt++)
        {
            try
            {
                return await SendAsync<T>(method, path, body, ct).ConfigureAwait(false);
            }
            catch (LicenseApiException)
            {
                // 4xx — never retry inside this loop.
                throw;
            }
            catch (Exception ex) when (IsTransient(ex))
            {
                lastTransient = ex;
                Debug.WriteLine($"LIC-09 attempt={attempt + 1} {ex.GetType().Name}");
                if (attempt < 1)
                {
                    try
                    {
                        // A cancelled token aborts the backoff and propagates instead of trying
                        // again.
                        await Task.Delay(LicenseConstants.RetryBackoff, ct).ConfigureAwait(false);
                    }
                    catch (TaskCanceledException)
                    {
                        throw;
                    }
                }
            }
        }

        // Out of retries.
        throw new LicenseNetworkException(
            $"License API call to {method} /{path} failed after " +
            "2 attempts.",
            lastTransient ?? new Exception("Unknown transient failure"));
    }

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            req.Content = JsonContent.Create(body);
        }

        using HttpResponseMessage resp = await _http
            .SendAsync(req, ct)
            .ConfigureAwait(false);

        // 5xx → transient (caller may retry). Server outage / overload.
        if ((int)resp.StatusCode >= 500)
        {
            // The body is truncated to 200 characters in the message, e.g. a 1 KB HTML error page
            // becomes 200 chars followed by an ellipsis.
            string bodyText = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new HttpRequestException(
                $"Server error {(int)resp.StatusCode} from {method} /{path}: {Truncate(bodyText, 200)}");
        }

        if (!resp.IsSuccessStatusCode)
        {
            // A non-JSON error body yields null, and the generic "http_error" code and message are
            // used instead.
            ApiErrorBody? err = await TryParseErrorBodyAsync(resp, ct).ConfigureAwait(false);
            string code = err?.Code ?? "http_error";
            string msg  = err?.Error ?? $"License API returned {(int)resp.StatusCode}";
            throw new LicenseApiException((int)resp.StatusCode, code, msg);
        }

        T? result = await resp.Content
            .ReadFromJsonAsync<T>(JsonOptions, ct)
            .ConfigureAwait(false);
        // A literal JSON null body is turned into an "empty_response" exception, which is not
        // retried.
        if (result is null)
        {
            throw new LicenseApiException(
                (int)resp.StatusCode, "empty_response",
                $"License API returned an empty body for {method} /{path}");
        }
        return result;
    }

    /// <summary>
    /// Transient = network exception, timeout, or DNS failure.
    /// HttpRequestException covers connection-level fails;
    /// TaskCanceledException with inner TimeoutException is the
    /// HttpClient.Timeout signature.
    /// </summary>
    private static bool IsTransient(Exception ex) => ex switch
    {
        HttpRequestException => true,
        TaskCanceledException tce when tce.InnerException is TimeoutException => true,
        TimeoutException => true,
        _ => false,
    };

    private static async Task<ApiErrorBody?> TryParseErrorBodyAsync(
        HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            return await resp.Content
                .ReadFromJsonAsync<ApiErrorBody>(JsonOptions, ct)
                .ConfigureAwait(false);
        }
        catch
        {
            // Any parse failure is swallowed so that the status-code exception is still thrown.
            return null;
        }
    }

    private static string Truncate(string s, int max) =>
        s.Length <= max ? s : s[..max] + "…";

    public void Dispose()
    {
        if (_ownsClient) _http.Dispose();
    }
}

/// <summary>
/// Thrown by <see cref="ILicenseApiClient"/> on a non-success response
/// below 500 or an empty response body. Carries the server-supplied
/// error code and message.
/// </summary>
public sealed class LicenseApiException : Exception
{
    public int StatusCode { get; }
    public string ErrorCode { get; }

    public LicenseApiException(int statusCode, string errorCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = errorCode;
    }
}

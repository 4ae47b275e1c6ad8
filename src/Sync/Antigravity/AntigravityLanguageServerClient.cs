using System;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace TorteFen.Sync.Antigravity
{
    /// <summary>
    /// HTTP/1.1 JSON client for the local Antigravity language server.
    /// Hits the Connect-RPC JSON endpoints that back the in-IDE UI; both
    /// the conversation list and the message trajectory come from this
    /// service so we don't need to touch the SQLite blob store directly.
    ///
    /// URL shape: <c>http://127.0.0.1:{port}/exa.language_server_pb.LanguageServerService/{Method}</c>
    /// Required headers: <c>x-codeium-csrf-token</c>, <c>Content-Type: application/json</c>.
    /// </summary>
    internal sealed class AntigravityLanguageServerClient : IDisposable
    {
        /// <summary>
        /// Connect-RPC service path. The older chat-era
        /// <c>exa.chat_pb.ChatService</c> is no longer served; the language
        /// server exposes its RPCs under this wrapper service instead.
        /// </summary>
        private const string ServicePath = "exa.language_server_pb.LanguageServerService";

        /// <summary>
        /// The camel-case policy makes the anonymous request's cascadeId serialize under that name,
        /// and case-insensitive reads accept the response names in any case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        private readonly HttpClient _http;
        private readonly string _baseUrl;
        private readonly string _csrfToken;
        private bool _disposed;

        public AntigravityLanguageServerClient(AntigravityLsCredentials creds)
        {
            if (creds is null) throw new ArgumentNullException(nameof(creds));
            // Always loopback; only the port comes from the parsed log.
            _baseUrl = $"http://127.0.0.1:{creds.Port}/{ServicePath}";
            _csrfToken = creds.CsrfToken;
            // An outer ceiling only: the per-call timeouts of 2 s and 5 s in PostAsync fire well
            // before it.
            _http = new HttpClient
            {
                // Listing / probing is a fast local IPC; 10s is generous and
                // bounds the failure modes when the LS is mid-restart.
                Timeout = TimeSpan.FromSeconds(10),
            };
        }

        /// <summary>
        /// Lists recent conversations across all workspaces. Body is empty
        /// JSON <c>{}</c>; the server returns a flat list of summaries with
        /// the encoded workspace label per result.
        /// </summary>
        public async Task<SearchConversationsResponse?> SearchConversationsAsync(CancellationToken ct = default)
            => await PostAsync<SearchConversationsResponse>(
                rpcName: "SearchConversations",
                jsonBody: "{}",
                timeout: TimeSpan.FromSeconds(2),
                outerCt: ct).ConfigureAwait(false);

        /// <summary>
        /// Fetches the full step-level trajectory for a single cascade.
        /// </summary>
        public async Task<GetCascadeTrajectoryResponse?> GetCascadeTrajectoryAsync(string cascadeId, CancellationToken ct = default)
        {
            // A blank ID throws before any request is sent, unlike server failures, which return
            // null.
            if (string.IsNullOrWhiteSpace(cascadeId)) throw new ArgumentException("cascadeId required", nameof(cascadeId));
            var body = JsonSerializer.Serialize(new { cascadeId }, JsonOpts);
            return await PostAsync<GetCascadeTrajectoryResponse>(
                rpcName: "GetCascadeTrajectory",
                jsonBody: body,
                timeout: TimeSpan.FromSeconds(5),
                outerCt: ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Single choke point for every Connect-RPC POST to this client.
        /// Each call gets its own timeout linked with the caller's token;
        /// both token sources live until the body has been deserialized.
        /// </summary>
        private async Task<T?> PostAsync<T>(
            string rpcName,
            string jsonBody,
            TimeSpan timeout,
            CancellationToken outerCt) where T : class
        {
            // Calls after Dispose throw instead of returning null as every other failure does.
            if (_disposed) throw new ObjectDisposedException(nameof(AntigravityLanguageServerClient));

            // The per-call timer is linked with the caller's token, so either one cancels the
            // send, the read and the deserialize.
            using var timeoutCts = new CancellationTokenSource(timeout);
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(outerCt, timeoutCts.Token);

            using var req = new HttpRequestMessage(HttpMethod.Post, $"{_baseUrl}/{rpcName}");
            req.Content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            req.Headers.Add("x-codeium-csrf-token", _csrfToken);

            // Catch order matters: the filtered timeout catch must stay ahead of the plain
            // cancellation catch, and both ahead of the general Exception catch.
            try
            {
                using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead, linkedCts.Token).ConfigureAwait(false);
                // A non-success status returns null just as a timeout or exception does, so
                // callers can't tell failures apart from the return value.
                if (!resp.IsSuccessStatusCode)
                {
                    Debug.WriteLine($"[AntigravityLS] {rpcName} HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}");
                    return null;
                }
                // ResponseContentRead above has already buffered the body,
                // so the stream handed to STJ is fully realized.
                await using var stream = await resp.Content.ReadAsStreamAsync(linkedCts.Token).ConfigureAwait(false);
                // A JSON body of null also deserializes to null.
                return await JsonSerializer.DeserializeAsync<T>(stream, JsonOpts, linkedCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeoutCts.IsCancellationRequested)
            {
                // Local timeout — distinct from outer cancel so callers can
                // tell "give up" from "user navigated away". Both return null.
                Debug.WriteLine($"[AntigravityLS] {rpcName} timed out after {timeout.TotalSeconds:F1}s");
                return null;
            }
            catch (OperationCanceledException)
            {
                // Outer (caller) cancellation. Bubble as null so the UI can
                // tear down cleanly without surfacing an exception type.
                return null;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"[AntigravityLS] {rpcName} failed: {ex.GetType().Name}: {ex.Message}");
                return null;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            // Idempotent: a second Dispose returns before touching the HttpClient.
            _disposed = true;
            _http.Dispose();
        }
    }
}

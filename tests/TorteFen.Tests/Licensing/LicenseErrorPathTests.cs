using System.Net;
using System.Text;
using TorteFen.Licensing;
using TorteFen.Licensing.Models;
using TorteFen.Stubs;
using Xunit;

namespace TorteFen.Tests.Licensing;

/// <summary>
/// The error paths LicenseApiClient and LicenseService branch on: which failures are retried, and
/// which server code becomes which status.
/// </summary>
public sealed class LicenseErrorPathTests : IAsyncLifetime
{
    private RefusingLicenseServer _server = null!;

    public async Task InitializeAsync() => _server = await RefusingLicenseServer.StartAsync();

    public async Task DisposeAsync() => await _server.DisposeAsync();

    /// <summary>
    /// Counts the requests; answers them from <paramref name="answer"/> where it gives a response,
    /// and passes the rest on to the stand-in server.
    /// </summary>
    private sealed class Answering(Func<int, HttpResponseMessage?> answer) : DelegatingHandler(new SocketsHttpHandler())
    {
        public int Calls { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            answer(++Calls) is { } response ? Task.FromResult(response) : base.SendAsync(request, ct);
    }

    private static HttpResponseMessage Reply(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class CachedStore(LicenseCacheRecord record) : ILicenseStore
    {
        public Task<LicenseCacheRecord?> LoadAsync(CancellationToken ct = default) => Task.FromResult<LicenseCacheRecord?>(record);
        public Task SaveAsync(LicenseCacheRecord r, CancellationToken ct = default) => Task.CompletedTask;
        public Task ClearAsync(CancellationToken ct = default) => Task.CompletedTask;
    }

    [Fact]
    public async Task A4xxIsNotRetriedAndCarriesTheServerCode()
    {
        var handler = new Answering(_ => null);
        using var client = new LicenseApiClient(handler, _server.BaseUrl);

        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => client.ActivateAsync("not-a-real-key", "test-hwid", 1));

        Assert.Equal((404, "license_not_found", 1), (ex.StatusCode, ex.ErrorCode, handler.Calls));
    }

    [Fact]
    public async Task A4xxWithoutAJsonBodyGetsTheGenericCode()
    {
        using var client = new LicenseApiClient(new Answering(_ => new HttpResponseMessage(HttpStatusCode.Forbidden)), _server.BaseUrl);

        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => client.RequestNonceAsync());

        Assert.Equal((403, "http_error"), (ex.StatusCode, ex.ErrorCode));
    }

    [Fact]
    public async Task A5xxIsRetriedOnce()
    {
        var handler = new Answering(call => call == 1 ? Reply(HttpStatusCode.ServiceUnavailable, "busy") : null);
        using var client = new LicenseApiClient(handler, _server.BaseUrl);

        var ex = await Assert.ThrowsAsync<LicenseApiException>(() => client.ActivateAsync("not-a-real-key", "test-hwid", 1));

        Assert.Equal(("license_not_found", 2), (ex.ErrorCode, handler.Calls));
    }

    [Fact]
    public async Task Two5xxEndInANetworkError()
    {
        var handler = new Answering(_ => Reply(HttpStatusCode.BadGateway, "down"));
        using var client = new LicenseApiClient(handler, _server.BaseUrl);

        await Assert.ThrowsAsync<LicenseNetworkException>(() => client.RequestNonceAsync());
        Assert.Equal(2, handler.Calls);
    }

    [Theory]
    [InlineData(null, LicenseStatus.NeedsActivation)] // the stand-in's own license_not_found
    [InlineData("license_revoked", LicenseStatus.Revoked)]
    [InlineData("license_expired", LicenseStatus.Expired)]
    [InlineData("hwid_mismatch", LicenseStatus.HwidMismatch)]
    [InlineData("rate_limited", LicenseStatus.NeedsActivation)]
    public async Task ASavedLicenceTheServerRefusesTakesTheStatusOfItsCode(string? code, LicenseStatus expected)
    {
        var saved = new LicenseCacheRecord
        {
            LicenseKey = "not-a-real-key", Plan = "monthly", Status = "active", LastValidatedUtc = DateTime.UtcNow, Hwid = "test-hwid",
        };
        var handler = new Answering(_ => code is null ? null
            : Reply(HttpStatusCode.Forbidden, $"{{\"error\":\"refused\",\"code\":\"{code}\"}}"));
        var service = LicenseStartTests.NewService(_server.BaseUrl, handler, new CachedStore(saved));

        await service.InitializeAsync();

        Assert.Equal(expected, service.CurrentStatus);
        Assert.Equal(1, handler.Calls);
    }
}

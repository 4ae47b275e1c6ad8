// Stand-in for the licence server, which can't be had here. It always refuses: every request, on
// any route, gets a 404 with the JSON error body LicenseApiClient parses
// ({"error": "...", "code": "license_not_found"}), so no key is ever activated or validated.
// It listens on 127.0.0.1 only. `dotnet run --project stubs/LicenseServer` starts it (see README);
// the tests compile this class and point LicenseApiClient(handler, baseUrl) at it.
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorteFen.Stubs;

public sealed class RefusingLicenseServer : IAsyncDisposable
{
    private const string Refusal = "{\"error\":\"No licence matches this key.\",\"code\":\"license_not_found\"}";

    private readonly WebApplication _app;

    /// <summary>The address to hand LicenseApiClient, e.g. http://127.0.0.1:5080.</summary>
    public string BaseUrl { get; }

    private RefusingLicenseServer(WebApplication app, string baseUrl)
    {
        _app = app;
        BaseUrl = baseUrl;
    }

    /// <summary>Starts listening on 127.0.0.1:<paramref name="port"/>; 0 takes a free port.</summary>
    public static async Task<RefusingLicenseServer> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        var app = builder.Build();
        app.Run(ctx =>
        {
            ctx.Response.StatusCode = StatusCodes.Status404NotFound;
            ctx.Response.ContentType = "application/json";
            return ctx.Response.WriteAsync(Refusal);
        });
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        return new RefusingLicenseServer(app, address);
    }

    /// <summary>Waits for Ctrl+C (the console host's shutdown).</summary>
    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();
}

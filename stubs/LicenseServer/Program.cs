// Starts the refusing licence-server stand-in (RefusingLicenseServer.cs) on 127.0.0.1.
// Usage: dotnet run --project stubs/LicenseServer [-- PORT]   (default port 5080)
using TorteFen.Stubs;

int port = args.Length > 0 ? int.Parse(args[0]) : 5080;
await using var server = await RefusingLicenseServer.StartAsync(port);
Console.WriteLine($"Refusing licence server on {server.BaseUrl} (Ctrl+C stops it)");
await server.WaitForShutdownAsync();

// Test helper: hosts the relay stand-in (stubs/RelayHub) in-process on a free loopback port.
using Microsoft.AspNetCore.Builder;

namespace TalneNex.Tests;

public sealed class RelayHost : IAsyncDisposable
{
    readonly WebApplication _app;
    RelayHost(WebApplication app) => _app = app;
    /// <summary>http://127.0.0.1:PORT/remotehub</summary>
    public string HubUrl => _app.Urls.First() + "/remotehub";
    // Port 0 lets the system pick a free port; Urls then holds the bound one.
    public static async Task<RelayHost> StartAsync() => new(await TalneNex.RelayHub.RelayServer.StartAsync(
        "--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"));
    public async ValueTask DisposeAsync() { await _app.StopAsync(); await _app.DisposeAsync(); }
}

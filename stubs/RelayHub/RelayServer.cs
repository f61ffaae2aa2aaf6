// Stand-in for the TalneNex relay server (not the project's code): issues device tokens and admits
// to /remotehub (JSON, MessagePack) only tokens it issued. State is in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using TalneNex.Shared;

namespace TalneNex.RelayHub;

public static class RelayServer
{
    // Builds and starts the stand-in; args as for dotnet run (--urls http://127.0.0.1:5000).
    public static async Task<WebApplication> StartAsync(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<RelayState>();
        // Frames (up to 3.5 MB) and file chunks are larger than SignalR's 32 KB default.
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 8 << 20).AddMessagePackProtocol();
        var app = builder.Build();
        var state = app.Services.GetRequiredService<RelayState>();
        app.MapPost("/api/device-auth/token", (DeviceTokenRequest request) =>
            state.Issue(request.Secret) is { } grant ? Results.Ok(grant) : Results.BadRequest());
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/remotehub") && state.SecretOf(context) is null)
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else await next();
        });
        app.MapHub<RemoteHub>("/remotehub");
        await app.StartAsync();
        return app;
    }
}

public sealed record Device(string Conn, string Code, string Name);
public sealed record Transfer(string SessionId, string Sender, string Receiver);

public sealed class Session(string id, Device requester, Device target)
{
    public readonly string Id = id;
    public readonly Device Requester = requester, Target = target;
    public Device Presenter = target;
    public bool Active, Control;
    public int Revision;
    public string? SwitchId, SwitchFrom;
    public bool Has(string conn) => conn == Requester.Conn || conn == Target.Conn;
    public Device Other(string conn) => conn == Requester.Conn ? Target : Requester;
}

/// <summary>All state of the stand-in; the hub locks this object around every change.</summary>
public sealed class RelayState
{
    readonly ConcurrentDictionary<string, (string Secret, DateTimeOffset Expires)> _tokens = new();
    public readonly Dictionary<string, Device> Devices = new(); // by connection id
    public readonly Dictionary<string, string> Codes = new(); // secret -> 9-digit code
    public readonly Dictionary<string, Session> Sessions = new();
    public readonly Dictionary<string, Transfer> Transfers = new();

    public DeviceTokenGrant? Issue(string? secret)
    {
        if (string.IsNullOrWhiteSpace(secret) || secret.Length > 512) return null;
        var grant = new DeviceTokenGrant(Convert.ToHexString(RandomNumberGenerator.GetBytes(32)), DateTimeOffset.UtcNow.AddHours(1));
        _tokens[grant.AccessToken] = (secret, grant.ExpiresAt);
        return grant;
    }

    // The secret behind the token (bearer header or access_token query), if issued and unexpired.
    public string? SecretOf(HttpContext context)
    {
        string header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header[7..] : context.Request.Query["access_token"].ToString();
        return _tokens.TryGetValue(token, out var t) && t.Expires > DateTimeOffset.UtcNow ? t.Secret : null;
    }
}

// Test helper: another device as a plain HubConnection with a device token, registered at the relay
// (the requester's part, behind the licence check that the stand-in never passes).
using Microsoft.AspNetCore.SignalR.Client;
using TalneNex.Shared;

namespace TalneNex.Tests;

public static class RelayDevice
{
    public static async Task<(HubConnection Hub, string Code)> ConnectAsync(string hubUrl, string name)
    {
        var secret = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        var hub = new HubConnectionBuilder().WithUrl(hubUrl, o => o.AccessTokenProvider = new DeviceTokenClient(hubUrl, secret).GetTokenAsync!).Build();
        await hub.StartAsync();
        return (hub, await hub.InvokeAsync<string>("RegisterDevice", secret, name, "desktop"));
    }
}

using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using TalneNex.Mac.Core;
using TalneNex.Shared;

namespace TalneNex.Tests;

/// <summary>
/// RemoteClient as MainWindow uses it, against the relay stand-in. The requester is a plain JSON
/// HubConnection: the licence check stops RemoteClient's own requests, so this begins behind it.
/// </summary>
public sealed class RemoteClientTests : IAsyncLifetime
{
    static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
    RelayHost _relay = null!;
    readonly List<IAsyncDisposable> _owned = [];

    public async Task InitializeAsync() => _relay = await RelayHost.StartAsync();
    public async Task DisposeAsync() { foreach (var o in _owned) await o.DisposeAsync(); await _relay.DisposeAsync(); }

    static string Hex() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    static async Task Until(Func<bool> condition)
    {
        for (var end = DateTime.UtcNow + Timeout; !condition() && DateTime.UtcNow < end;) await Task.Delay(20);
        Assert.True(condition());
    }

    async Task<RemoteClient> Client(string name = "Mac de Ana")
    {
        var client = new RemoteClient(_relay.HubUrl, Hex(), Hex(), name);
        _owned.Add(client);
        await client.ConnectAsync();
        return client;
    }

    sealed class Peer(HubConnection hub) : IAsyncDisposable
    {
        public readonly HubConnection Hub = hub;
        public readonly ConcurrentQueue<(string Method, object Arg)> Log = new();
        public async Task<T> Got<T>(string method, Func<T, bool>? match = null)
        {
            T Find() => Log.Where(e => e.Method == method).Select(e => e.Arg).OfType<T>().FirstOrDefault(v => match?.Invoke(v) ?? true)!;
            await Until(() => Find() is not null);
            return Find();
        }
        public ValueTask DisposeAsync() => Hub.DisposeAsync();
    }

    async Task<Peer> Requester()
    {
        var (hub, _) = await RelayDevice.ConnectAsync(_relay.HubUrl, "Técnico");
        var peer = new Peer(hub);
        _owned.Add(peer);
        void Record<T>(string method) => hub.On<T>(method, v => peer.Log.Enqueue((method, v!)));
        foreach (var m in new[] { "AccessPending", "AccessDenied", "SessionEnded", "ScreenSwitchDeclined", "FileCancelled" }) Record<string>(m);
        Record<PeerSessionState>("PeerSessionChanged"); Record<PeerFrame>("PeerFrameReceived");
        Record<PeerInput>("PeerInputReceived"); Record<ScreenSwitchRequest>("ScreenSwitchRequested");
        return peer;
    }

    // The peer asks for the client's screen and the client approves, as its consent dialog would.
    static async Task<string> Approve(RemoteClient client, Peer peer, bool control)
    {
        var asked = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnAsked(string id, string _) => asked.TrySetResult(id);
        client.ConnectionRequested += OnAsked;
        await peer.Hub.InvokeAsync("RequestPeerAccess", client.Code);
        var id = await asked.Task.WaitAsync(Timeout);
        client.ConnectionRequested -= OnAsked;
        await client.RespondAsync(id, true, control);
        await Until(() => client.Session?.SessionId == id);
        return id;
    }

    async Task<(RemoteClient Client, Peer Peer, string Id)> Session(bool control)
    {
        var client = await Client();
        var peer = await Requester();
        return (client, peer, await Approve(client, peer, control));
    }

    [Fact]
    public async Task ConnectRegistersAndIsReady()
    {
        var client = await Client();
        Assert.True(client.Ready);
        Assert.Matches("^[0-9]{9}$", client.Code);
        // Nothing listens here: the connection fails and the client stays not ready.
        var offline = new RemoteClient("http://127.0.0.1:1/remotehub", Hex(), Hex(), "Mac");
        _owned.Add(offline);
        await Assert.ThrowsAnyAsync<Exception>(offline.ConnectAsync);
        Assert.False(offline.Ready);
    }

    [Fact]
    public async Task LicenceIsRefusedAndRequestStopsThere()
    {
        var client = await Client();
        var other = await Client();
        Assert.Equal(("not_started", false), (client.License!.State, client.License.CanConnect));
        Assert.StartsWith("https://vendor.example/", client.License.PurchaseUrl);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => client.RequestAsync(other.Code));
        Assert.Equal("Activá una licencia de técnico o iniciá la prueba desde Licencia.", error.Message);
        Assert.False(client.Busy);
        Assert.False(other.Busy);
    }

    [Fact]
    public async Task IncomingRequestIsDeniedOrApproved()
    {
        var client = await Client();
        var peer = await Requester();
        var asked = new ConcurrentQueue<(string Id, string Name)>();
        client.ConnectionRequested += (id, name) => asked.Enqueue((id, name));
        await peer.Hub.InvokeAsync("RequestPeerAccess", client.Code);
        await Until(() => asked.Count == 1 && client.Busy);
        var (denied, name) = asked.Single();
        Assert.Equal("Técnico", name);
        await client.RespondAsync(denied, false, false);
        Assert.False(client.Busy);
        await peer.Got<string>("AccessDenied", id => id == denied);

        await peer.Hub.InvokeAsync("RequestPeerAccess", client.Code);
        await Until(() => asked.Count == 2);
        var id = asked.Last().Id;
        await client.RespondAsync(id, true, false);
        await Until(() => client.Session is not null);
        Assert.Equal(new PeerSessionState(id, 1, true, false, "Técnico"), client.Session);
        Assert.Equal(new PeerSessionState(id, 1, false, false, "Mac de Ana"), await peer.Got<PeerSessionState>("PeerSessionChanged"));
    }

    [Fact]
    public async Task FrameReachesViewerAndInputReachesClient()
    {
        var (client, peer, id) = await Session(control: true);
        var inputs = new ConcurrentQueue<string>();
        client.Input += i => inputs.Enqueue(i.Command.Type);
        Assert.False(client.QueueFrame(new byte[3_500_001], 640, 480));
        Assert.True(client.QueueFrame([9, 8, 7], 640, 480));
        var frame = await peer.Got<PeerFrame>("PeerFrameReceived");
        Assert.Equal((id, 1, 640, 480), (frame.SessionId, frame.Revision, frame.Width, frame.Height));
        Assert.Equal([9, 8, 7], frame.Jpeg);

        await peer.Hub.InvokeAsync("SendPeerInput", new PeerInput(id, 1, new InputCommand("move", 5, 6)));
        await Until(() => inputs.Count == 1);
        Assert.Equal(["move"], inputs);
    }

    [Fact]
    public async Task ControlAndScreenSwitchChangeRolesAndRevision()
    {
        var (client, peer, id) = await Session(control: true);
        await client.SetControlAsync(false);
        Assert.False((await peer.Got<PeerSessionState>("PeerSessionChanged", s => s.Revision == 2)).ControlAllowed);
        await Until(() => client.Session is { Revision: 2, IsPresenting: true, ControlAllowed: false });

        var notices = new ConcurrentQueue<string>();
        client.Notice += notices.Enqueue;
        await client.RequestSwitchAsync();
        var first = await peer.Got<ScreenSwitchRequest>("ScreenSwitchRequested");
        await peer.Hub.InvokeAsync("RespondScreenSwitch", id, first.RequestId, false, false);
        await Until(() => notices.Contains("No se aceptó el cambio de pantalla."));
        Assert.Equal(2, client.Session!.Revision);
        await client.RequestSwitchAsync();
        var second = await peer.Got<ScreenSwitchRequest>("ScreenSwitchRequested", r => r.RequestId != first.RequestId);
        await peer.Hub.InvokeAsync("RespondScreenSwitch", id, second.RequestId, true, true);
        await Until(() => client.Session is { Revision: 3, IsPresenting: false, ControlAllowed: true });

        // Viewing now: the peer's frame reaches Frame and the client's input reaches the peer.
        var frame = new TaskCompletionSource<PeerFrame>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.Frame += f => frame.TrySetResult(f);
        await peer.Hub.InvokeAsync("SendPeerFrame", new PeerFrame(id, 3, [1, 2, 3], 4, 3));
        Assert.Equal([1, 2, 3], (await frame.Task.WaitAsync(Timeout)).Jpeg);
        await client.SendInputAsync(new InputCommand("key", KeyCode: 36, IsDown: true));
        await peer.Got<PeerInput>("PeerInputReceived", i => i.Revision == 3 && i.Command.KeyCode == 36);

        var asked = new TaskCompletionSource<ScreenSwitchRequest>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.SwitchRequested += r => asked.TrySetResult(r);
        await peer.Hub.InvokeAsync("RequestScreenSwitch", id);
        await client.RespondSwitchAsync(await asked.Task.WaitAsync(Timeout), true, false);
        await Until(() => client.Session is { Revision: 4, IsPresenting: true, ControlAllowed: false });
    }

    [Fact]
    public async Task EndEndsBothSides()
    {
        var (client, peer, id) = await Session(control: false);
        await client.EndAsync();
        Assert.Null(client.Session);
        Assert.False(client.Busy);
        await peer.Got<string>("SessionEnded", s => s == id);
        // Ended by the peer, the client's session ends too.
        var again = await Approve(client, peer, false);
        await peer.Hub.InvokeAsync("EndSession", again);
        await Until(() => client.Session is null && !client.Busy);
    }

    [Fact]
    public async Task FileOfferIsDeclinedAutomatically()
    {
        var (_, peer, id) = await Session(control: false);
        await peer.Hub.InvokeAsync("OfferFile", new FileOffer(id, "t1", "informe.pdf", 10));
        await peer.Got<string>("FileCancelled", t => t == "t1");
    }

    [Fact]
    public async Task RequestChecksCodeAndPasswordBeforeTheLicence()
    {
        var client = await Client();
        var own = $"{client.Code[..3]} {client.Code[3..6]} {client.Code[6..]}";
        foreach (var code in new[] { "12345678", own })
            await Assert.ThrowsAsync<ArgumentException>(() => client.RequestAsync(code));
        foreach (var password in new[] { new string('x', 11), new string('x', 129) })
            await Assert.ThrowsAsync<ArgumentException>(() => client.RequestAsync("123456789", password));
        // Non-digits are dropped and 12 to 128 characters pass, so this reaches the licence check.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.RequestAsync("1a2-3b4 5c6.7d89", new string('x', 12)));
    }

    [Fact]
    public void AcceptsOnlyTheCurrentSessionRevisionAndSize()
    {
        var viewing = new PeerSessionState("s", 2, false, true, "Ana");
        var presenting = viewing with { IsPresenting = true };
        var frame = new PeerFrame("s", 2, [1], 800, 600);
        Assert.True(RemoteClient.AcceptsFrame(viewing, frame));
        Assert.True(RemoteClient.AcceptsFrame(viewing, frame with { Jpeg = new byte[3_500_000], Width = 32768 }));
        foreach (var bad in new[] { frame with { SessionId = "t" }, frame with { Revision = 1 }, frame with { Jpeg = new byte[3_500_001] },
            frame with { Jpeg = [] }, frame with { Width = 32769 }, frame with { Height = 0 } })
            Assert.False(RemoteClient.AcceptsFrame(viewing, bad));
        Assert.False(RemoteClient.AcceptsFrame(presenting, frame));
        Assert.False(RemoteClient.AcceptsFrame(null, frame));
        var input = new PeerInput("s", 2, new InputCommand("move", 3, 4));
        Assert.True(RemoteClient.AcceptsInput(presenting, input));
        Assert.False(RemoteClient.AcceptsInput(presenting, input with { SessionId = "t" }));
        Assert.False(RemoteClient.AcceptsInput(presenting, input with { Revision = 1 }));
        Assert.False(RemoteClient.AcceptsInput(presenting with { ControlAllowed = false }, input));
        Assert.False(RemoteClient.AcceptsInput(viewing, input));
    }
}

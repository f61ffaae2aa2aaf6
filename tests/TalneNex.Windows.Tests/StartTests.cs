using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR.Client;
using TalneNex.Desktop;
using TalneNex.Shared;
using TalneNex.Tests;

namespace TalneNex.Windows.Tests;

/// <summary>The relay stand-in, started as a process on a free loopback port.</summary>
public sealed class Relay : IDisposable
{
    readonly Process _process;
    internal readonly string Url;
    public Relay()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        var root = AppContext.BaseDirectory; while (!File.Exists(Path.Combine(root, "TalneNex.slnx"))) root = Path.GetDirectoryName(root)!;
        var dll = Directory.GetFiles(Path.Combine(root, "stubs", "RelayHub", "bin"), "RelayHub.dll", SearchOption.AllDirectories).First();
        _process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:{port} --Logging:LogLevel:Default=Warning") { UseShellExecute = false })!;
        Url = $"http://127.0.0.1:{port}/remotehub";
        for (var tries = 0; ; tries++) try { using var client = new TcpClient("127.0.0.1", port); break; } catch (SocketException) when (tries < 300) { Thread.Sleep(100); }
    }
    public void Dispose() => _process.Kill();
}

/// <summary>
/// The start's form against the stand-in. The other device is a plain HubConnection: it requests
/// access (behind the licence check, which the stand-in never passes) and offers files.
/// </summary>
public class StartTests(Relay relay) : UserData, IClassFixture<Relay>
{
    readonly List<string> _boxes = [];

    [Fact]
    public void StartConnectsAndReceivesOfferedFilesInTheSession()
    {
        var destination = Path.Combine(Dir, "recibido.bin");
        var offered = new List<string>();
        var code = Start(offer => { offered.Add(offer.Name); return Task.FromResult<string?>(destination); }).Code;
        var (other, _) = Pump(RelayDevice.ConnectAsync(relay.Url, "Soporte"));
        var session = new TaskCompletionSource<PeerSessionState>(); var events = new List<string>();
        other.On<PeerSessionState>("PeerSessionChanged", s => session.TrySetResult(s));
        foreach (var name in new[] { "FileAccepted", "FileSaved", "FileCancelled" }) other.On<string>(name, id => { lock (events) events.Add(name + ":" + id); });
        other.On<string, long>("FileChunkAcknowledged", (id, received) => { lock (events) events.Add("ack:" + received); });
        Pump(other.InvokeAsync("RequestPeerAccess", code));
        Pump(session.Task);
        Assert.Equal(["Solicitud de soporte"], _boxes);
        Assert.False(session.Task.Result.ControlAllowed);
        var id = session.Task.Result.SessionId;
        bool Saw(string e) { lock (events) return events.Contains(e); }

        var data = new byte[200_000]; new Random(7).NextBytes(data);
        Pump(other.InvokeAsync("OfferFile", new FileOffer(id, "t1", "informe.bin", data.Length)));
        Pump(() => Saw("FileAccepted:t1"));
        Pump(other.InvokeAsync("SendFileChunk", "t1", 0L, data.Take(FileProtocol.ChunkSize).ToArray()));
        Pump(() => Saw("ack:" + FileProtocol.ChunkSize));
        Pump(other.InvokeAsync("SendFileChunk", "t1", (long)FileProtocol.ChunkSize, data.Skip(FileProtocol.ChunkSize).ToArray()));
        Pump(() => Saw("ack:" + data.Length));
        Pump(other.InvokeAsync("CompleteFile", "t1", Hex(SHA256.Create().ComputeHash(data))));
        Pump(() => Saw("FileSaved:t1"));
        Assert.Equal(data, File.ReadAllBytes(destination));

        File.Delete(destination);
        Pump(other.InvokeAsync("OfferFile", new FileOffer(id, "t2", "otro.bin", data.Length)));
        Pump(() => Saw("FileAccepted:t2"));
        Pump(other.InvokeAsync("SendFileChunk", "t2", 0L, data.Take(1000).ToArray()));
        Pump(() => Saw("ack:1000"));
        Pump(other.InvokeAsync("CancelFile", "t2"));
        Pump(() => Directory.GetFiles(Dir).Length == 0);

        Pump(other.InvokeAsync("OfferFile", new FileOffer(id, "t3", "../fuera.bin", 10)));
        Pump(() => Saw("FileCancelled:t3"));
        Assert.Equal(["informe.bin", "otro.bin"], offered);
        Pump(other.DisposeAsync().AsTask());
    }

    [Fact]
    public void AgendaConnectStopsAtTheLicenceRefusalAndRecordsNoVisit()
    {
        var (form, _) = Start();
        var (target, code) = Pump(RelayDevice.ConnectAsync(relay.Url, "Casa"));
        var asked = false; target.On<string, string>("ConnectionRequested", (_, _) => asked = true);
        Pump(form.ConnectTo(new SavedPeer("Casa", code, "")));
        Assert.Equal(["TalneNex"], _boxes);
        Assert.False(asked);
        Assert.Empty(new AgendaStore().Load().History);
        Pump(target.DisposeAsync().AsTask());
    }

    (MainForm Form, string Code) Start(Func<FileOffer, Task<string?>>? selectDestination = null)
    {
        Environment.SetEnvironmentVariable("TALNENEX_HUB", relay.Url);
        File.Delete(Path.Combine(LocalData.UserDirectory, "settings.json"));
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new MainForm(selectDestination); form.Show();
        // Message boxes are answered Yes as they open, until the test's form is gone; their captions are kept.
        var timer = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
        timer.Tick += (_, _) => { if (form.IsDisposed) timer.Dispose(); foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToArray()) { _boxes.Add(box.Text); box.DialogResult = DialogResult.Yes; } };
        var id = UserData.Find<Label>(form, "DeviceId");
        Pump(() => id.Text.Length == 11);
        Assert.Equal("Listo para conectar", UserData.Find<Label>(form, "ConnectionStatus").Text);
        return (form, id.Text.Replace(" ", ""));
    }

    static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));
    static void Pump(Func<bool> done)
    {
        var watch = Stopwatch.StartNew();
        while (!done()) { Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30), "timed out"); Application.DoEvents(); Thread.Sleep(10); }
    }
    static void Pump(Task task) { Pump(() => task.IsCompleted); task.GetAwaiter().GetResult(); }
    static T Pump<T>(Task<T> task) { Pump(() => task.IsCompleted); return task.Result; }
}

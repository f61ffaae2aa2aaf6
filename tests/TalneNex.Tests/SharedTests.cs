using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using TalneNex.Mac.Core;
using TalneNex.Shared;
namespace TalneNex.Tests;

public class SharedTests
{
    [Fact]
    public void IsSafeNameAcceptsPlainNamesOnly()
    {
        Assert.All(["informe.pdf", "año 2024 (copia).txt", ".bashrc", new string('a', 180)], n => Assert.True(FileProtocol.IsSafeName(n), n));
        Assert.All(["", "  ", ".", "..", "a/b", "a\\b", "c:x", "a*b", "x\u0001", "fin.", "fin ", new string('a', 181)], n => Assert.False(FileProtocol.IsSafeName(n), n));
    }

    [Fact]
    public void IncomingFileTakesChunksInOrderAndChecksTheHash()
    {
        var dir = Directory.CreateTempSubdirectory("talnenex").FullName;
        try
        {
            byte[] data = RandomNumberGenerator.GetBytes(FileProtocol.ChunkSize + 1000); string hash = Convert.ToHexString(SHA256.HashData(data));
            var offer = new FileOffer("s", "t", "a.bin", data.Length); string dest = Path.Combine(dir, "a.bin");
            using (var f = new IncomingFile(offer, dest))
            {
                f.Append(0, data[..FileProtocol.ChunkSize]);
                Assert.Throws<IOException>(() => f.Append(0, data[..10]));
                f.Append(FileProtocol.ChunkSize, data[FileProtocol.ChunkSize..]);
                Assert.False(File.Exists(dest));
                f.Complete(hash.ToLowerInvariant());
            }
            Assert.Equal(data, File.ReadAllBytes(dest)); Assert.Equal(["a.bin"], Directory.GetFiles(dir).Select(Path.GetFileName));
            using (var f = new IncomingFile(offer with { Length = 3 }, Path.Combine(dir, "b.bin")))
            {
                f.Append(0, [1, 2, 3]);
                Assert.Throws<IOException>(() => f.Complete(hash));
            }
            Assert.Equal(["a.bin"], Directory.GetFiles(dir).Select(Path.GetFileName));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task DeviceTokenClientReadsEachReply()
    {
        Assert.Throws<InvalidOperationException>(() => new DeviceTokenClient("http://example.com/remotehub", "s"));
        var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
        using var listener = new HttpListener(); listener.Prefixes.Add($"http://127.0.0.1:{port}/"); listener.Start();
        string Grant(int minutes) => $"{{\"accessToken\":\"tok\",\"expiresAt\":\"{DateTimeOffset.UtcNow.AddMinutes(minutes):O}\"}}";
        var replies = new Queue<(int, string)>([(403, ""), (429, ""), (500, ""), (200, Grant(-5)), (200, Grant(5))]); var requests = new List<string>();
        var server = Task.Run(async () =>
        {
            while (replies.Count > 0)
            {
                var c = await listener.GetContextAsync(); var (code, body) = replies.Dequeue();
                requests.Add(c.Request.Url!.AbsolutePath + " " + new StreamReader(c.Request.InputStream).ReadToEnd());
                c.Response.StatusCode = code; c.Response.ContentType = "application/json"; var bytes = Encoding.UTF8.GetBytes(body); c.Response.OutputStream.Write(bytes); c.Response.Close();
            }
        });
        var client = new DeviceTokenClient($"http://127.0.0.1:{port}/remotehub", "secreto");
        foreach (var message in new[] { "bloqueado por el administrador", "Demasiados intentos", "No se pudo autenticar" })
            Assert.Contains(message, (await Assert.ThrowsAsync<InvalidOperationException>(client.GetTokenAsync)).Message);
        await Assert.ThrowsAsync<InvalidDataException>(client.GetTokenAsync);
        Assert.Equal("tok", await client.GetTokenAsync());
        await server;
        Assert.All(requests, r => Assert.Equal("/api/device-auth/token {\"secret\":\"secreto\"}", r));
    }

    [Fact]
    public void ViewportMapsIntoTheLetterboxedImage()
    {
        // 1920x1080 in 1000x500: scale 500/1080, image about 889 wide with bars about 55.6 wide.
        double scale = 500 / 1080.0, left = (1000 - 1920 * scale) / 2;
        Assert.True(Viewport.Map(500, 250, 1000, 500, 1920, 1080, out var p)); Assert.Equal((960, 540), p);
        Assert.False(Viewport.Map(left - 1, 250, 1000, 500, 1920, 1080, out _));
        Assert.False(Viewport.Map(1000 - left + 1, 250, 1000, 500, 1920, 1080, out _));
        Assert.True(Viewport.Map(left, 0, 1000, 500, 1920, 1080, out p)); Assert.Equal((0, 0), p);
        Assert.True(Viewport.Map(1000 - left - 1e-9, 500 - 1e-9, 1000, 500, 1920, 1080, out p)); Assert.Equal((1919, 1079), p);
    }
}

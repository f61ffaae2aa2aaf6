using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.AspNetCore.SignalR.Client;
using SkiaSharp;
using TalneNex.Mac.Core;
using TalneNex.Shared;
using TalneNex.Tests;

[assembly: AvaloniaTestApplication(typeof(TalneNex.Mac.Tests.MacTests))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalneNex.Mac.Tests;

// MainWindow as Program builds it, on Avalonia's headless platform with Skia drawing, against the relay
// stand-in hosted in the test; the native stand-in captures the X display (run under xvfb-run).
public sealed class MacTests
{
    public static AppBuilder BuildAvaloniaApp() => Program.BuildAvaloniaApp().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    [AvaloniaFact]
    public Task ConnectsShowsTheFormattedIdAndCopiesIt() => WithWindow(async (window, id, _) =>
    {
        Click(window, "Copiar ID"); await Task.Delay(200);
        Assert.Equal(id.Replace(" ", ""), await window.Clipboard!.GetTextAsync());
        Assert.Contains("Grabación de pantalla: habilitada  ·  Control: habilitado", Texts(window));
    });

    [AvaloniaFact]
    public Task LicenceDialogShowsTheRefusalAndTheTrialAnswer() => WithWindow(async (window, _, _) =>
    {
        Click(window, "Licencia");
        var dialog = await DialogOf(window);
        Assert.Contains("no tiene licencia de técnico", Texts(dialog));
        Click(dialog, "Iniciar prueba de 7 días");
        await Until(() => Texts(dialog).Contains("No se pudo iniciar la prueba de 7 días"), "trial");
        Assert.Contains("Conexiones simultáneas de la licencia: 1", Texts(dialog));
        Click(dialog, "Cerrar"); await Until(() => window.OwnedWindows.Count == 0, "closed");
    });

    [AvaloniaFact]
    public Task ConnectStopsAtTheLicenceCheckAndClearsThePassword() => WithWindow(async (window, id, _) =>
    {
        var boxes = All<TextBox>(window).ToList();
        boxes[0].Text = id == "123 456 789" ? "987 654 321" : "123 456 789";
        await Refused(window, "Activá una licencia de técnico o iniciá la prueba desde Licencia.");
        boxes[0].Text = id; // its own ID is refused before the licence check
        await Refused(window, "Ingresá los 9 dígitos del otro equipo.");
        All<CheckBox>(window).First().IsChecked = true; boxes[0].Text = "123456780"; boxes[1].Text = "corta";
        await Refused(window, "La contraseña desatendida debe tener entre 12 y 128 caracteres.");
        Assert.Equal("", boxes[1].Text);
    });

    [AvaloniaFact]
    public Task IncomingRequestAcceptedSharesNativeFrames() => WithWindow(async (window, id, url) =>
    {
        var (hub, got) = await Request(url, id);
        await Accept(window);
        await Until(() => got.OfType<PeerFrame>().Any(), "frame from the native stand-in");
        var state = got.OfType<PeerSessionState>().Last(); var frame = got.OfType<PeerFrame>().First();
        Assert.Equal((false, true, state.SessionId, state.Revision), (state.IsPresenting, state.ControlAllowed, frame.SessionId, frame.Revision));
        Assert.Equal((0xFF, 0xD8, true), (frame.Jpeg[0], frame.Jpeg[1], frame.Width > 0 && frame.Height > 0));
        Assert.Equal("TalneNex · COMPARTIENDO", window.Title);
        Assert.Contains("Compartiendo con Técnico de prueba", Texts(window));
        await hub.DisposeAsync();
    });

    [AvaloniaFact]
    public Task ViewingDrawsFramesSendsClicksInRemotePixelsAndEndingReturnsHome() => WithWindow(async (window, id, url) =>
    {
        var (hub, got) = await Request(url, id);
        await Accept(window);
        await Until(() => got.OfType<PeerSessionState>().Any(), "session");
        Click(window, "Intercambiar pantalla");
        await Until(() => got.OfType<ScreenSwitchRequest>().Any(), "switch request");
        var request = got.OfType<ScreenSwitchRequest>().First();
        await hub.InvokeAsync("RespondScreenSwitch", request.SessionId, request.RequestId, true, true);
        await Until(() => window.Title == "TalneNex · Técnico de prueba" && got.OfType<PeerSessionState>().Last().IsPresenting, "viewing");
        await hub.InvokeAsync("SendPeerFrame", new PeerFrame(request.SessionId, got.OfType<PeerSessionState>().Last().Revision, Jpeg(200, 100), 200, 100));
        var screen = All<RemoteScreen>(window).Single();
        var size = screen.Bounds.Size; var local = new Point(size.Width / 4, size.Height / 2);
        var at = screen.TranslatePoint(local, window)!.Value;
        await Until(() => IsRed(window, at), "frame drawn");
        window.MouseDown(at, MouseButton.Left); window.MouseUp(at, MouseButton.Left);
        await Until(() => got.OfType<PeerInput>().Count(i => i.Command.Type == InputTypes.Mouse) == 2, "click");
        Assert.True(Viewport.Map(local.X, local.Y, size.Width, size.Height, 200, 100, out var remote));
        Assert.Equal([new InputCommand(InputTypes.Mouse, remote.X, remote.Y, "left", 0, true), new InputCommand(InputTypes.Mouse, remote.X, remote.Y, "left", 0, false)],
            got.OfType<PeerInput>().Select(i => i.Command).Where(c => c.Type == InputTypes.Mouse));
        Click(window, "Finalizar sesión");
        await Until(() => got.OfType<string>().Any() && All<TextBox>(window).First().IsEffectivelyVisible, "home");
        Assert.Equal("TalneNex para Mac · 0.1.0 experimental", window.Title);
        await hub.DisposeAsync();
    });

    [AvaloniaFact]
    public void RemoteScreenSendsOnlyWithInputAllowedAndOverTheImage()
    {
        var screen = new RemoteScreen(); var window = new Window { Width = 400, Height = 100, Content = screen }; window.Show();
        var sent = new List<InputCommand>(); screen.Command += sent.Add;
        screen.SetFrame(new PeerFrame("s", 1, Jpeg(200, 100), 200, 100)); // drawn at x 100..300, bars left and right
        window.MouseDown(new Point(200, 50), MouseButton.Left); window.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        Assert.Empty(sent);
        screen.AllowInput = true;
        window.MouseDown(new Point(50, 50), MouseButton.Left); window.MouseMove(new Point(350, 50));
        Assert.Empty(sent);
        window.MouseMove(new Point(250, 50)); window.MouseDown(new Point(250, 50), MouseButton.Right);
        window.KeyPress(Key.A, RawInputModifiers.None, PhysicalKey.A, "a"); window.KeyRelease(Key.A, RawInputModifiers.None, PhysicalKey.A, "a");
        Assert.Equal([new InputCommand(InputTypes.Move, 150, 50), new InputCommand(InputTypes.Mouse, 150, 50, "right", 0, true),
            new InputCommand(InputTypes.Key, KeyCode: (int)Key.A, IsDown: true), new InputCommand(InputTypes.Key, KeyCode: (int)Key.A, IsDown: false)], sent);
        Assert.ThrowsAny<Exception>(() => screen.SetFrame(new PeerFrame("s", 1, [1, 2, 3], 200, 100)));
        window.Close();
    }

    [AvaloniaFact]
    public async Task SmokeModeWritesItsPng()
    {
        var path = Path.Combine(Path.GetTempPath(), $"talnenex-smoke-{Guid.NewGuid():N}.png");
        Program.Smoke = true; Program.SmokeOutput = path;
        try { var window = new MainWindow(); bool closed = false; window.Closed += (_, _) => closed = true; window.Show(); await Until(() => closed, "smoke"); }
        finally { Program.Smoke = false; Program.SmokeOutput = null; }
        Assert.Equal([0x89, 0x50, 0x4E, 0x47], File.ReadAllBytes(path)[..4]);
        File.Delete(path);
    }

    static async Task WithWindow(Func<MainWindow, string, string, Task> body)
    {
        await using var relay = await RelayHost.StartAsync();
        Environment.SetEnvironmentVariable("TALNENEX_HUB", relay.HubUrl);
        var window = new MainWindow(); bool closed = false; window.Closed += (_, _) => closed = true; window.Show();
        try
        {
            string? id = null;
            await Until(() => (id = All<TextBlock>(window).Select(t => t.Text).FirstOrDefault(t => Regex.IsMatch(t ?? "", @"^\d{3} \d{3} \d{3}$"))) is not null && All<Button>(window).Any(b => b.Content as string == "Conectar" && b.IsEnabled), "formatted ID");
            await body(window, id!, relay.HubUrl);
        }
        finally { window.Close(); await Until(() => closed, "close"); }
    }

    // The requester's part, behind the licence check: a plain HubConnection with a device token.
    static async Task<(HubConnection, ConcurrentQueue<object>)> Request(string url, string id)
    {
        var got = new ConcurrentQueue<object>(); var (hub, _) = await RelayDevice.ConnectAsync(url, "Técnico de prueba");
        hub.On<PeerSessionState>("PeerSessionChanged", got.Enqueue); hub.On<PeerFrame>("PeerFrameReceived", got.Enqueue);
        hub.On<PeerInput>("PeerInputReceived", got.Enqueue); hub.On<ScreenSwitchRequest>("ScreenSwitchRequested", got.Enqueue); hub.On<string>("SessionEnded", got.Enqueue);
        await hub.InvokeAsync("RequestPeerAccess", id.Replace(" ", ""));
        return (hub, got);
    }

    static async Task Accept(Window window)
    {
        var consent = await DialogOf(window);
        Assert.Contains("Técnico de prueba quiere ver tu pantalla", Texts(consent));
        All<CheckBox>(consent).Single().IsChecked = true; Click(consent, "Aceptar y compartir");
    }

    static async Task Refused(Window window, string message)
    {
        Click(window, "Conectar");
        var dialog = await DialogOf(window);
        Assert.Contains(message, Texts(dialog));
        Click(dialog, "Cerrar"); await Until(() => window.OwnedWindows.Count == 0, "dialog closed");
    }

    static async Task<Window> DialogOf(Window window) { await Until(() => window.OwnedWindows.Count > 0, "dialog"); return window.OwnedWindows[^1]; }
    static IEnumerable<T> All<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();
    static string Texts(ILogical root) => string.Join("\n", All<TextBlock>(root).Select(t => t.Text));
    static void Click(ILogical root, string text)
    {
        var button = All<Button>(root).First(b => b.Content as string == text);
        Assert.True(button.IsEffectivelyEnabled && button.IsEffectivelyVisible, text); button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    }
    static async Task Until(Func<bool> done, string what)
    {
        for (int i = 0; !done(); i++) { if (i > 300) throw new TimeoutException(what); await Task.Delay(50); }
    }
    static byte[] Jpeg(int width, int height)
    {
        using var bitmap = new SKBitmap(width, height); bitmap.Erase(SKColors.Red);
        using var image = SKImage.FromBitmap(bitmap); return image.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray();
    }
    static bool IsRed(Window window, Point at)
    {
        using var frame = window.CaptureRenderedFrame()!; using var pixels = frame.Lock();
        int pixel = Marshal.ReadInt32(pixels.Address, (int)at.Y * pixels.RowBytes + (int)at.X * 4);
        int a = pixel & 0xFF, b = pixel >> 16 & 0xFF; // red whichever of RGBA or BGRA the frame uses
        return Math.Max(a, b) > 200 && Math.Min(a, b) < 80 && (pixel >> 8 & 0xFF) < 80;
    }
}

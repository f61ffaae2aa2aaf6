using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using TalneNex.App;
using TalneNex.Shared;

namespace TalneNex.Desktop;

/// <summary>
/// The server address and device name that SettingsDialog edits, plus this device's secret, kept in
/// settings.json. The first run takes the address from TALNENEX_HUB, else the product's hub.
/// </summary>
internal sealed record DesktopSettings(string ServerAddress, string DeviceName, string Secret)
{
    static string FilePath => Path.Combine(LocalData.UserDirectory, "settings.json");
    internal static DesktopSettings Load()
    {
        if (File.Exists(FilePath)) return JsonSerializer.Deserialize<DesktopSettings>(File.ReadAllText(FilePath))!;
        var created = new DesktopSettings(Environment.GetEnvironmentVariable("TALNENEX_HUB") ?? "https://remote.apps.vendor.example/remotehub", Environment.MachineName, Convert.ToHexString(RandomNumberGenerator.GetBytes(32)));
        created.Save(); return created;
    }
    internal void Save() { Directory.CreateDirectory(LocalData.UserDirectory); File.WriteAllText(FilePath, JsonSerializer.Serialize(this)); }
}

internal static class Program
{
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
    }
}

/// <summary>
/// The main form: this device's ID and status, the agenda, the settings and the file transfer of the
/// current session, all joined to one hub connection.
/// </summary>
internal sealed class MainForm : LocalizedForm
{
    readonly Label _id = new() { Name = "DeviceId", Text = "— — —", AutoSize = true, Font = new("Consolas", 26, FontStyle.Bold), ForeColor = DialogStyle.Navy, Margin = new(0, 0, 0, 8) };
    readonly Label _status = new() { Name = "ConnectionStatus", Text = "Conectando…", AutoSize = true, MaximumSize = new(500, 0), ForeColor = DialogStyle.Muted };
    readonly OutgoingConnectionHistory _history = new(new AgendaStore());
    readonly Func<FileOffer, Task<string?>>? _selectDestination;
    DesktopSettings _settings = DesktopSettings.Load();
    HubConnection? _hub;
    FileTransferController? _files;

    internal MainForm(Func<FileOffer, Task<string?>>? selectDestination = null)
    {
        _selectDestination = selectDestination;
        Text = "TalneNex"; ClientSize = new(560, 420); Font = new("Segoe UI", 10); BackColor = Color.White; ForeColor = DialogStyle.Navy; StartPosition = FormStartPosition.CenterScreen;
        var agenda = DialogStyle.Button("Mis equipos"); agenda.Name = "Agenda";
        var settings = DialogStyle.Button("Configuración", false); settings.Name = "Settings";
        var actions = DialogStyle.Actions("MainActions", 2); actions.Controls.Add(agenda, 0, 0); actions.Controls.Add(settings, 1, 0);
        Controls.Add(new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 1, Controls = { DialogStyle.Header("TalneNex", "Tu ID"), _id, _status, actions } });
        agenda.Click += async (_, _) => await ShowAgenda();
        settings.Click += async (_, _) => await ShowSettings();
        Shown += async (_, _) => await Connect();
        FormClosed += async (_, _) => { _files?.Dispose(); if (_hub is { } hub) await hub.DisposeAsync(); };
    }

    HubConnection Hub => _hub is { State: HubConnectionState.Connected } hub ? hub : throw new InvalidOperationException("Sin conexión con el servidor.");

    /// <summary>
    /// Replaces any previous connection and its file transfer, then registers this device and shows
    /// its ID; a failure shows its message in the status label.
    /// </summary>
    internal Task Connect() => Run(async () =>
    {
        if (_hub is { } old) { _hub = null; _files?.Dispose(); await old.DisposeAsync(); }
        _status.Text = "Conectando…";
        var settings = _settings; var auth = new DeviceTokenClient(settings.ServerAddress, settings.Secret);
        var hub = _hub = new HubConnectionBuilder().WithUrl(settings.ServerAddress, o => o.AccessTokenProvider = auth.GetTokenAsync).Build();
        var files = _files = new FileTransferController(this, hub, _selectDestination);
        Controls.Add(files.Panel);
        // This program shares no screen and takes no input, so an approval never grants control.
        hub.On<string, string>("ConnectionRequested", (id, name) => Ui(() => LocalizedMessageBox.Show(this, $"{name} quiere ver tu pantalla. El nombre informado no acredita su identidad.", "Solicitud de soporte", MessageBoxButtons.YesNo) == DialogResult.Yes ? hub.InvokeAsync("ApprovePeerAccess", id, false) : hub.InvokeAsync("DenyAccess", id)));
        hub.On<PeerSessionState>("PeerSessionChanged", state => { files.SetSession(state.SessionId); _history.Connected(state.SessionId, state.PeerName); Ui(() => { _status.Text = "Conectado con " + state.PeerName; return Task.CompletedTask; }); });
        hub.On<string>("SessionEnded", _ => Ended("Sesión finalizada."));
        hub.On<string>("AccessDenied", _ => Ended("La otra persona no aceptó la conexión."));
        await hub.StartAsync();
        var code = await hub.InvokeAsync<string>("RegisterDevice", settings.Secret, settings.DeviceName, "desktop");
        _id.Text = AgendaDialog.FormatCode(code);
        _status.Text = "Listo para conectar";

        void Ended(string message) { files.SetSession(null); _history.Reset(); Ui(() => { _status.Text = message; return Task.CompletedTask; }); }
    });

    async Task ShowAgenda()
    {
        SavedPeer? peer;
        using (var dialog = new AgendaDialog((codes, token) => Hub.InvokeAsync<DevicePresence[]>("GetPresence", codes, token)))
            peer = dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPeer : null;
        if (peer is not null) await Run(() => ConnectTo(peer));
    }

    /// <summary>
    /// The same rule as RemoteClient.RequestAsync: no request leaves without a licence that can
    /// connect, and a visit is expected only once the request is about to be sent.
    /// </summary>
    internal async Task ConnectTo(SavedPeer peer)
    {
        var hub = Hub;
        var license = await hub.InvokeAsync<LicenseStatus>("GetLicenseStatus");
        if (!license.CanConnect) { LocalizedMessageBox.Show(this, license.Message); return; }
        _history.Expect(peer.Code, peer.Unattended);
        await (peer.Unattended ? hub.InvokeAsync("RequestUnattendedAccess", peer.Code, peer.Password) : hub.InvokeAsync("RequestPeerAccess", peer.Code));
    }

    async Task ShowSettings()
    {
        using var dialog = new SettingsDialog(_settings.ServerAddress, _settings.DeviceName);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Only a new address or name needs a new connection; a language change alone keeps the session.
        var changed = dialog.ServerAddress != _settings.ServerAddress || dialog.DisplayName != _settings.DeviceName;
        _settings = _settings with { ServerAddress = dialog.ServerAddress, DeviceName = dialog.DisplayName };
        _settings.Save();
        Localizer.Select(dialog.LanguageCode);
        if (changed) await Connect();
    }

    // Server errors arrive as "HubException: " followed by the message; only the server's text is shown.
    async Task Run(Func<Task> work) { try { await work(); } catch (Exception ex) { var server = ex.Message.IndexOf("HubException: ", StringComparison.Ordinal); if (!IsDisposed) _status.Text = server >= 0 ? ex.Message.Substring(server + 14) : ex.Message; } }
    void Ui(Func<Task> work) { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(async () => await Run(work))); }
}

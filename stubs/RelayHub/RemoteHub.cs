// Stand-in for the TalneNex relay server (not the project's code): the hub serves only the methods
// the TalneNex clients call and computes every answer from what they sent. As a licence server it
// always refuses: nothing makes CanConnect true.
using System.Security.Cryptography;
using Microsoft.AspNetCore.SignalR;
using TalneNex.Shared;

namespace TalneNex.RelayHub;

public sealed class RemoteHub(RelayState state, ILogger<RemoteHub> log) : Hub
{
    string Me => Context.ConnectionId;

    public override Task OnConnectedAsync()
    {
        Context.Items["secret"] = state.SecretOf(Context.GetHttpContext()!);
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        lock (state)
        {
            state.Devices.Remove(Me);
            return Task.WhenAll(state.Sessions.Values.Where(s => s.Has(Me)).ToList().Select(End));
        }
    }

    public string RegisterDevice(string secret, string name, string kind)
    {
        if (secret is null || !secret.Equals(Context.Items["secret"])) throw new HubException("La identidad del equipo no coincide con su autorización.");
        lock (state)
        {
            if (!state.Codes.TryGetValue(secret, out var code))
                do code = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(); while (state.Codes.ContainsValue(code));
            state.Codes[secret] = code;
            state.Devices[Me] = new Device(Me, code, string.IsNullOrWhiteSpace(name) ? "Equipo " + code : name.Trim());
            log.LogInformation("Device {Code} registered ({Kind})", code, kind);
            return code;
        }
    }

    public LicenseStatus GetLicenseStatus() => Refused("Este equipo no tiene licencia de técnico; para recibir soporte no hace falta.");
    public LicenseStatus BeginTechnicianTrial(string fingerprint) => Refused("No se pudo iniciar la prueba de 7 días en este equipo.");
    public LicenseStatus ActivateTechnicianLicense(string fingerprint, string key) =>
        Refused(string.IsNullOrWhiteSpace(key) ? "Ingresá una clave de licencia." : $"La clave {key} no es válida para este equipo.");
    LicenseStatus Refused(string message) =>
        new("not_started", false, null, 0, message, "https://vendor.example/comprar?equipo=" + Caller().Code);

    public async Task RequestPeerAccess(string code)
    {
        Session s;
        lock (state)
        {
            var me = Caller();
            if (code == me.Code) throw new HubException("No podés conectarte con tu propio equipo.");
            var target = state.Devices.Values.FirstOrDefault(d => d.Code == code) ?? throw new HubException($"El equipo {code} no está conectado.");
            s = new Session(Guid.NewGuid().ToString("N"), me, target);
            state.Sessions[s.Id] = s;
        }
        await Clients.Caller.SendAsync("AccessPending", s.Id);
        await Clients.Client(s.Target.Conn).SendAsync("ConnectionRequested", s.Id, s.Requester.Name);
    }

    // Nothing in this project enables unattended access on a device.
    public Task RequestUnattendedAccess(string code, string password)
    {
        Caller();
        throw new HubException($"El equipo {code} no tiene habilitado el acceso desatendido.");
    }

    public Task ApprovePeerAccess(string id, bool control)
    {
        lock (state)
        {
            var s = Find(id, false);
            if (s.Target.Conn != Me) throw new HubException("Solo el equipo solicitado puede aprobar la conexión.");
            s.Active = true; s.Presenter = s.Target; s.Control = control; s.Revision = 1;
            return Publish(s);
        }
    }

    public Task DenyAccess(string id)
    {
        lock (state)
        {
            var s = Find(id, false);
            if (s.Target.Conn != Me) throw new HubException("Solo el equipo solicitado puede rechazar la conexión.");
            state.Sessions.Remove(id);
            return Clients.Client(s.Requester.Conn).SendAsync("AccessDenied", id);
        }
    }

    // Ending a session that is already gone does nothing.
    public Task EndSession(string id)
    {
        lock (state) return state.Sessions.TryGetValue(id, out var s) && s.Has(Me) ? End(s) : Task.CompletedTask;
    }

    public Task SetPeerControl(string sessionId, bool allow)
    {
        lock (state)
        {
            var s = Find(sessionId);
            if (s.Presenter.Conn != Me) throw new HubException("Solo quien comparte la pantalla decide el control.");
            s.Control = allow; s.Revision++;
            return Publish(s);
        }
    }

    public Task RequestScreenSwitch(string sessionId)
    {
        lock (state)
        {
            var s = Find(sessionId);
            s.SwitchId = Guid.NewGuid().ToString("N"); s.SwitchFrom = Me;
            return Clients.Client(s.Other(Me).Conn).SendAsync("ScreenSwitchRequested", new ScreenSwitchRequest(s.Id, s.SwitchId));
        }
    }

    public Task RespondScreenSwitch(string sessionId, string requestId, bool accept, bool control)
    {
        lock (state)
        {
            var s = Find(sessionId);
            if (s.SwitchId != requestId || s.SwitchFrom is not { } from || from == Me)
                throw new HubException("Ese pedido de cambio de pantalla ya no está vigente.");
            s.SwitchId = s.SwitchFrom = null;
            if (!accept) return Clients.Client(from).SendAsync("ScreenSwitchDeclined", s.Id);
            s.Presenter = s.Other(from); s.Control = control; s.Revision++;
            return Publish(s);
        }
    }

    // Only at the current revision: frames from the presenter, input from the viewer with control.
    public Task SendPeerFrame(PeerFrame frame)
    {
        lock (state)
            return state.Sessions.GetValueOrDefault(frame.SessionId) is { Active: true } s && s.Presenter.Conn == Me && s.Revision == frame.Revision
                ? Clients.Client(s.Other(Me).Conn).SendAsync("PeerFrameReceived", frame) : Task.CompletedTask;
    }

    public Task SendPeerInput(PeerInput input)
    {
        lock (state)
            return state.Sessions.GetValueOrDefault(input.SessionId) is { Active: true, Control: true } s && s.Has(Me) &&
                s.Presenter.Conn != Me && s.Revision == input.Revision
                ? Clients.Client(s.Presenter.Conn).SendAsync("PeerInputReceived", input) : Task.CompletedTask;
    }

    public Task OfferFile(FileOffer offer)
    {
        lock (state)
        {
            var s = Find(offer.SessionId);
            state.Transfers[offer.TransferId] = new Transfer(s.Id, Me, s.Other(Me).Conn);
            return Clients.Client(s.Other(Me).Conn).SendAsync("FileOffered", offer);
        }
    }
    public Task RespondFile(string id, bool accept) => Forward(id, false, accept ? "FileAccepted" : "FileCancelled", [id], !accept);
    public Task SendFileChunk(string id, long offset, byte[] data) => Forward(id, true, "FileChunk", [id, offset, data]);
    public Task AcknowledgeFileChunk(string id, long received) => Forward(id, false, "FileChunkAcknowledged", [id, received]);
    public Task CompleteFile(string id, string hash) => Forward(id, true, "FileComplete", [id, hash]);
    public Task ConfirmFileSaved(string id) => Forward(id, false, "FileSaved", [id], true);
    public Task CancelFile(string id) => Forward(id, null, "FileCancelled", [id], true);

    // Nothing in this project starts calls or games; answers are only logged.
    public void RespondCall(string sessionId, string callId, bool accept) =>
        log.LogInformation("Call {CallId} in session {SessionId} answered: {Accept}", callId, sessionId, accept);
    public void RespondGame(string sessionId, string gameId, bool accept) =>
        log.LogInformation("Game {GameId} in session {SessionId} answered: {Accept}", gameId, sessionId, accept);

    public DevicePresence[] GetPresence(string[] codes)
    {
        lock (state) return [.. codes.Select(c => new DevicePresence(c, state.Devices.Values.Any(d => d.Code == c)))];
    }

    Device Caller() { lock (state) return state.Devices.GetValueOrDefault(Me) ?? throw new HubException("Registrá este equipo antes de continuar."); }

    Session Find(string id, bool active = true) =>
        state.Sessions.TryGetValue(id, out var s) && s.Has(Me) && s.Active == active ? s : throw new HubException("La sesión no existe o ya terminó.");

    Task Publish(Session s)
    {
        var viewer = s.Other(s.Presenter.Conn);
        return Task.WhenAll(
            Clients.Client(s.Presenter.Conn).SendAsync("PeerSessionChanged", new PeerSessionState(s.Id, s.Revision, true, s.Control, viewer.Name)),
            Clients.Client(viewer.Conn).SendAsync("PeerSessionChanged", new PeerSessionState(s.Id, s.Revision, false, s.Control, s.Presenter.Name)));
    }

    Task End(Session s)
    {
        state.Sessions.Remove(s.Id);
        foreach (var t in state.Transfers.Where(t => t.Value.SessionId == s.Id).ToList()) state.Transfers.Remove(t.Key);
        return Clients.Clients(s.Requester.Conn, s.Target.Conn).SendAsync("SessionEnded", s.Id);
    }

    // fromSender: who may send this file message (null: either side).
    Task Forward(string id, bool? fromSender, string method, object?[] args, bool remove = false)
    {
        lock (state)
        {
            if (!state.Transfers.TryGetValue(id, out var t)) return Task.CompletedTask;
            var sender = t.Sender == Me;
            if (!sender && t.Receiver != Me || fromSender is { } f && f != sender) return Task.CompletedTask;
            if (remove) state.Transfers.Remove(id);
            return Clients.Client(sender ? t.Receiver : t.Sender).SendCoreAsync(method, args);
        }
    }
}

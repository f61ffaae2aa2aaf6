using System.Security.Cryptography;
using System.Text.Json;
namespace TalneNex.App;

/// <summary>Visita de la agenda. SessionId es la clave de idempotencia.</summary>
internal sealed record ConnectionVisit(
    string SessionId, string Code, string Name, DateTimeOffset ConnectedAt,
    bool Unattended, DateTimeOffset? EndedAt = null);

/// <summary>
/// Agenda cifrada con DPAPI de Windows: agenda.dat reemplaza la lista plana equipos.dat.
/// </summary>
internal sealed class AgendaData
{
    /// <summary>
    /// Read rejects any other value, and it also rejects a file whose lists deserialize as null
    /// despite these defaults.
    /// </summary>
    public int Version { get; set; } = 1;
    public List<SavedPeer> Peers { get; set; } = [];
    public List<PeerGroup> Groups { get; set; } = [];
    public List<ConnectionVisit> History { get; set; } = [];
}

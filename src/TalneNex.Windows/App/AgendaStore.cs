/*
 * Keeps the user's peers, groups and connection history in one DPAPI-protected JSON file under a
 * named mutex shared by every process using the same directory. Load only reads. Each mutating
 * method goes through Change, which rereads the file, applies its edit and writes the whole
 * document back, so validation always sees the latest data.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalneNex.App;

/// <summary>Agenda y grupos del usuario, con acceso exclusivo entre procesos.</summary>
internal sealed class AgendaStore
{
    private readonly string _directory;
    public AgendaStore(string? directory = null) =>
        _directory = Path.GetFullPath(directory ?? LocalData.UserDirectory);
    private string FilePath => Path.Combine(_directory, "agenda.dat");
    /// <summary>
    /// Upper-casing and hashing the full path maps differently cased spellings of one directory to
    /// the same mutex and keeps the name free of extra backslashes.
    /// </summary>
    private string LockName =>
        "Local\\TalneNex-Agenda-" +
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_directory.ToUpperInvariant())));
    internal AgendaData Load() => Locked(Read);

    internal void SavePeer(SavedPeer peer) => Change(data =>
    {
        ValidatePeer(peer);
        // Throwing before any edit means a peer that points at a group deleted meanwhile leaves
        // the file unchanged.
        if (peer.GroupId is not null && data.Groups.All(g => g.Id != peer.GroupId))
            throw new ArgumentException("El grupo ya no existe. Elegí otro grupo.");
        // Works as an upsert keyed by Code: an existing entry with the same code is replaced, and
        // the peer ends up last in the list.
        data.Peers.RemoveAll(p => p.Code == peer.Code);
        data.Peers.Add(peer);
    });

    internal void RemovePeer(string code) => Change(data => data.Peers.RemoveAll(p => p.Code == code));

    internal PeerGroup CreateGroup(string name)
    {
        // Change runs the delegate synchronously and returns only after writing, so created is set
        // whenever the return is reached.
        PeerGroup? created = null;
        Change(data =>
        {
            var clean = GroupName(data, name);
            created = new(Guid.NewGuid().ToString("N"), clean, true);
            data.Groups.Add(created);
        });
        return created!;
    }

    internal void RenameGroup(string id, string name) => Change(data =>
    {
        var index = data.Groups.FindIndex(g => g.Id == id);
        if (index < 0) throw new ArgumentException("El grupo ya no existe. Elegí otro grupo.");
        // Passing id as the excluded group lets a group keep its own name in different casing,
        // e.g. renaming "Casa" to "CASA".
        data.Groups[index] = data.Groups[index] with { Name = GroupName(data, name, id) };
    });

    internal void RemoveGroup(string id) => Change(data =>
    {
        data.Groups.RemoveAll(g => g.Id == id);
        // Peers of the removed group are kept but ungrouped, so no GroupId refers to a missing Id.
        for (var i = 0; i < data.Peers.Count; i++)
            if (data.Peers[i].GroupId == id) data.Peers[i] = data.Peers[i] with { GroupId = null };
    });

    internal void SetExpanded(string id, bool expanded) => Change(data =>
    {
        var index = data.Groups.FindIndex(g => g.Id == id);
        // An unknown id is ignored, not reported.
        if (index >= 0) data.Groups[index] = data.Groups[index] with { Expanded = expanded };
    });

    internal void RecordConnection(string sessionId, string code, string? name, bool unattended)
        => Change(data =>
        {
            if (string.IsNullOrWhiteSpace(sessionId)) throw new ArgumentException(nameof(sessionId));
            // A repeated sessionId adds nothing.
            if (data.History.Any(h => h.SessionId == sessionId)) return;
            // A blank name falls back to the code, so code "123456789" with name "  " is stored as
            // "123456789"; other names are trimmed.
            var peer = new SavedPeer(string.IsNullOrWhiteSpace(name) ? code : name.Trim(), code, "")
            {
                Unattended = unattended
            };
            ValidatePeer(peer);
            data.History.Add(new(sessionId, code, peer.Name, DateTimeOffset.UtcNow, unattended));
            if (data.Peers.All(p => p.Code != code)) data.Peers.Add(peer); // crear nunca mueve
        });

    internal void EndConnection(string sessionId) => Change(data =>
    {
        var index = data.History.FindIndex(h => h.SessionId == sessionId);
        // Only the first end is recorded; later calls keep the original EndedAt.
        if (index >= 0 && data.History[index].EndedAt is null)
            data.History[index] = data.History[index] with { EndedAt = DateTimeOffset.UtcNow };
    });

    private static void ValidatePeer(SavedPeer peer)
    {
        // Requires exactly nine ASCII digits, so "12345678" fails.
        if (peer.Code.Length != 9 || peer.Code.Any(c => c is < '0' or > '9') ||
            string.IsNullOrWhiteSpace(peer.Name))
            throw new ArgumentException("Ingresá nombre e ID de 9 dígitos.");
    }

    /// <summary>Nombre recortado, sin caracteres de control y único sin distinguir mayúsculas.</summary>
    private static string GroupName(AgendaData data, string name, string? except = null)
    {
        var clean = name.Trim();
        if (clean.Length is < 1 or > 60 || clean.Any(char.IsControl))
            throw new ArgumentException("Ingresá un nombre de grupo de hasta 60 caracteres.");
        if (data.Groups.Any(g => g.Id != except &&
                string.Equals(g.Name, clean, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("Ya existe un grupo con ese nombre.");
        return clean;
    }

    private AgendaData Read()
    {
        // Without agenda.dat, peers from equipos.dat are imported if it exists, and the next
        // Change writes them to agenda.dat.
        if (!File.Exists(FilePath))
        {
            var legacy = Path.Combine(_directory, "equipos.dat");
            return new()
            {
                Peers = File.Exists(legacy)
                    ? JsonSerializer.Deserialize<List<SavedPeer>>(Unprotect(legacy))
                      ?? throw new InvalidDataException("La agenda guardada es inválida.")
                    : []
            };
        }
        var data = JsonSerializer.Deserialize<AgendaData>(Unprotect(FilePath))
            ?? throw new InvalidDataException("No se pudo leer la agenda guardada.");
        // Rejects other versions and null lists, because the edits use every list directly.
        if (data.Version != 1 || data.Peers is null || data.Groups is null || data.History is null)
            throw new InvalidDataException("No se pudo leer la agenda guardada.");
        return data;
    }

    private static byte[] Unprotect(string path) =>
        ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);

    private void Change(Action<AgendaData> change) => Locked(() =>
    {
        var data = Read();
        change(data);
        var bytes = ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(data), null, DataProtectionScope.CurrentUser);
        Directory.CreateDirectory(_directory);
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var output = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                output.Write(bytes);
                // Flushing to disk before the move means the replacement agenda.dat is fully
                // written.
                output.Flush(true);
            }
            // If writing or moving fails, the finally block deletes the temporary file.
            File.Move(temporary, FilePath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return 0;
    });

    private T Locked<T>(Func<T> operation)
    {
        using var mutex = new Mutex(false, LockName);
        var owned = false;
        try
        {
            // An abandoned mutex still grants ownership, so the operation runs and the mutex is
            // released afterwards.
            try { owned = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { owned = true; }
            // After five seconds without the lock, nothing is read or written.
            if (!owned) throw new IOException("La agenda está ocupada. Intentá nuevamente.");
            return operation();
        }
        finally { if (owned) mutex.ReleaseMutex(); }
    }
}

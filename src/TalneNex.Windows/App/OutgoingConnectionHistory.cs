/*
 * Links an expected outgoing connection to its session: Expect stores the code, Connected records
 * it once, and Reset clears the expectation and ends any recorded session.
 */
namespace TalneNex.App;

/// <summary>Registra en la agenda la conexión saliente esperada y su cierre.</summary>
internal sealed class OutgoingConnectionHistory(AgendaStore store)
{
    private readonly AgendaStore _store = store;
    private (string Code, bool Unattended)? _pending;
    private string? _sessionId;
    internal void Expect(string code, bool unattended) => _pending = (code, unattended);

    internal void Connected(string sessionId, string? name)
    {
        // Without a prior Expect, the connection is ignored.
        if (_pending is not var (code, unattended)) return;
        _pending = null;
        _store.RecordConnection(sessionId, code, name, unattended);
        _sessionId = sessionId;
    }
    internal void Reset()
    {
        _pending = null;
        var sessionId = _sessionId;
        _sessionId = null;
        if (sessionId is not null) _store.EndConnection(sessionId);
    }
}

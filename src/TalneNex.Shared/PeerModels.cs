namespace TalneNex.Shared;

/// <summary>
/// Screen-sharing messages are keyed by SessionId; frames and input also carry the session's
/// Revision, so anything sent under an older state is dropped.
/// </summary>
public sealed record PeerSessionState(string SessionId, int Revision, bool IsPresenting, bool ControlAllowed, string PeerName);
public sealed record PeerFrame(string SessionId, int Revision, byte[] Jpeg, int Width, int Height);
public sealed record PeerInput(string SessionId, int Revision, InputCommand Command);
public sealed record ScreenSwitchRequest(string SessionId, string RequestId);

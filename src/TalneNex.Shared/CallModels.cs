/*
 * Plain immutable records that carry call session state, invitations, camera and microphone state,
 * and revisioned binary data packets.
 */
namespace TalneNex.Shared;

public sealed record CallState(string SessionId, string CallId, bool Active, string Status);
public sealed record CallInvitation(string SessionId, string CallId, string Name);
public sealed record CallMediaState(string SessionId, string CallId, int Revision, bool Camera, bool Microphone);
public sealed record CallPacket(string SessionId, string CallId, int Revision, byte[] Data);

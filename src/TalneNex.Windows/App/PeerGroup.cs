namespace TalneNex.App;

/// <summary>Grupo de la agenda. SavedPeer.GroupId referencia este Id, no el nombre.</summary>
internal sealed record PeerGroup(string Id, string Name, bool Expanded = true);

namespace TalneNex.App;

/// <summary>Equipo guardado en la agenda; Code (9 dígitos) es la clave.</summary>
internal sealed record SavedPeer(string Name, string Code, string Password)
{
    public string? GroupId { get; init; }
    public bool Unattended { get; init; }
}

/// <summary>Local data folder of this user: %LOCALAPPDATA%\TalneNex on Windows,
/// $XDG_DATA_HOME/TalneNex (~/.local/share/TalneNex) under Mono.</summary>
internal static class LocalData
{
    internal static string UserDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalneNex");
}

/*
 * Holds the shared file-transfer limits: chunks of 131,072 bytes (128 KiB) and a file cap of 2^31
 * bytes.
 */
namespace TalneNex.Shared;

public sealed record FileOffer(string SessionId, string TransferId, string Name, long Length);

public static class FileProtocol
{
    public const int ChunkSize = 131_072;
    public const long MaxFileSize = 2147483648; // 2 GB

    /// <summary>
    /// Rejects names that are blank, longer than 180 characters, "." or "..", that contain control
    /// or reserved characters, or that end in a dot or space.
    /// </summary>
    public static bool IsSafeName(string name)
        => !string.IsNullOrWhiteSpace(name)
           && name.Length <= 180
           && name != "." && name != ".."
           && !name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c))
           && !name.EndsWith('.')
           && !name.EndsWith(' ');
}

using System.Runtime.InteropServices;
using System.Text;
using TalneNex.Shared;

namespace TalneNex.Mac;

/// <summary>Type strings of InputCommand: RemoteScreen sends them, Native.Apply receives them.</summary>
internal static class InputTypes
{
    internal const string Move = "move", Mouse = "mouse", Key = "key", Sas = "sas", Release = "release";
}

/// <summary>
/// The macOS device layer (screen capture, input injection, permissions, device identity) in the
/// native library TalneNexNative.
/// </summary>
internal static class Native
{
    private const string Library = "TalneNexNative";
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void FrameCallback(nint bytes, int length, int width, int height, long epoch);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] internal delegate void StatusCallback(int result, long epoch);

    [DllImport(Library, EntryPoint = "tn_start")] internal static extern void Start(FrameCallback frame, StatusCallback status, long epoch);
    [DllImport(Library, EntryPoint = "tn_stop")] internal static extern void Stop();
    [DllImport(Library, EntryPoint = "tn_release_input")] internal static extern void ReleaseInput();
    [DllImport(Library, EntryPoint = "tn_permissions")] internal static extern int Permissions(int request);
    [DllImport(Library, EntryPoint = "tn_identity")] private static extern int NativeIdentity([Out] byte[] secret, [Out] byte[] fingerprint);
    [DllImport(Library, EntryPoint = "tn_apply")] private static extern void NativeApply([MarshalAs(UnmanagedType.LPUTF8Str)] string type, int x, int y, [MarshalAs(UnmanagedType.LPUTF8Str)] string? button, int keyCode, int isDown);

    /// <summary>This device's secret and fingerprint, 64 hex characters each, kept between runs.</summary>
    internal static (string Secret, string Fingerprint) Identity()
    {
        byte[] secret = new byte[64], fingerprint = new byte[64];
        if (NativeIdentity(secret, fingerprint) != 0) throw new InvalidOperationException("No se pudo leer la identidad de este equipo.");
        return (Encoding.ASCII.GetString(secret), Encoding.ASCII.GetString(fingerprint));
    }

    /// <summary>Commands of an unknown type are ignored.</summary>
    internal static void Apply(InputCommand command)
    {
        if (command.Type is InputTypes.Move or InputTypes.Mouse or InputTypes.Key or InputTypes.Sas or InputTypes.Release)
            NativeApply(command.Type, command.X, command.Y, command.Button, command.KeyCode, command.IsDown ? 1 : 0);
    }
}

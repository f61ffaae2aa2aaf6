using Avalonia;
using Avalonia.Media;

namespace TalneNex.Mac;

internal static class Program
{
    // --preview shows the window without connecting; --smoke [file.png] also saves a screenshot and closes.
    internal static bool Preview, Smoke;
    internal static string? SmokeOutput;

    [STAThread]
    public static int Main(string[] args)
    {
        Preview = args.Contains("--preview");
        int smoke = Array.IndexOf(args, "--smoke");
        if (smoke >= 0) { Smoke = true; SmokeOutput = smoke + 1 < args.Length && !args[smoke + 1].StartsWith("--") ? args[smoke + 1] : null; }
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    internal static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().WithInterFont()
        .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" });
}

using System.Security.Cryptography;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TalneNex.Windows.Tests;

/// <summary>Points the user's data folder (XDG_DATA_HOME under Mono) at a temporary folder before
/// Localizer first reads language.json, and gives each test its own agenda folder.</summary>
public abstract class UserData : IDisposable
{
    static UserData() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp());
    protected readonly string Dir = Temp();
    static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "talnenex-" + Guid.NewGuid().ToString("N"))).FullName;
    public void Dispose()
    {
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) form.Dispose();
        Localizer.Select("es", persist: false);
        Directory.Delete(Dir, true);
    }

    internal static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));
    internal static T Find<T>(Control root, string nameOrText) where T : Control => All(root).OfType<T>().First(c => c.Name == nameOrText || c.Text == nameOrText);
    internal static byte[] Protect(string json) => ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
}

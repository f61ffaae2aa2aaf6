namespace TalneNex.Desktop;

internal static class Brand
{
    // The embedded resource stream lives as long as the assembly, as Image.FromStream needs.
    private static readonly Image Picture =
        Image.FromStream(typeof(Brand).Assembly.GetManifestResourceStream("TalneNex.Logo.png")!);

    /// <summary>The TalneNex logo at size × size pixels.</summary>
    internal static Control Logo(int size) =>
        new PictureBox { Image = Picture, Size = new(size, size), SizeMode = PictureBoxSizeMode.Zoom };
}

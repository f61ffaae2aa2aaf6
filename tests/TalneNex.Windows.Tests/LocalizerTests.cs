using System.Reflection;
using System.Text.Json;

namespace TalneNex.Windows.Tests;

public class LocalizerTests : UserData
{
    // Read on use: Localizer must not start before UserData has moved the data folder.
    static Dictionary<string, string[]> Catalog => (Dictionary<string, string[]>)typeof(Localizer)
        .GetField("Catalog", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
    static string Fr(string key) => Catalog[key][4];

    [Fact]
    public void TextIsTranslatedByWholeRowThenByKeysInsideWithSpanishFallback()
    {
        Localizer.Select("fr", persist: false);
        Assert.Equal(Fr("Equipo guardado."), Localizer.TranslateText("Equipo guardado."));
        Assert.Equal(Fr("Recibiendo") + " foto.png", Localizer.TranslateText("Recibiendo foto.png"));
        Assert.Equal("Guardarlos", Localizer.TranslateText("Guardarlos"));
        Assert.Equal((Fr("No"), Fr("Sí")), (Localizer.TranslateText("No"), Localizer.TranslateText("Sí")));
        Assert.Equal("Sí, " + Fr("Guardar") + " No", Localizer.TranslateText("Sí, Guardar No"));
        Catalog["Fila corta"] = ["Short row", ""];
        try
        {
            Assert.Equal("Fila corta", Localizer.TranslateText("Fila corta"));
            Localizer.Select("zh-Hans", persist: false);
            Assert.Equal("Fila corta", Localizer.TranslateText("Fila corta"));
            Localizer.Select("en", persist: false);
            Assert.Equal("Short row", Localizer.TranslateText("Fila corta"));
        }
        finally { Catalog.Remove("Fila corta"); }
        Localizer.Select("es", persist: false);
        Assert.Equal("Guardar", Localizer.TranslateText("Guardar"));
    }

    [Fact]
    public void SelectPersistsTheLanguageAndReRendersOpenFormsRightToLeftForArabic()
    {
        var box = new TextBox { PlaceholderText = "Grupo" };
        var form = new LocalizedForm { Text = "Guardar", Controls = { new Label { Name = "L", Text = "Cancelar" }, box } };
        form.Show();
        Localizer.Select("fr");
        Assert.Equal((Fr("Guardar"), Fr("Cancelar"), Fr("Grupo")), (form.Text, form.Controls["L"].Text, box.PlaceholderText));
        Assert.Equal("fr", JsonSerializer.Deserialize<string>(File.ReadAllText(Path.Combine(LocalData.UserDirectory, "language.json"))));
        Assert.Throws<ArgumentException>(() => Localizer.Select("xx"));
        Assert.Equal("fr", Localizer.Code);
        Localizer.Select("ar");
        Assert.Equal((RightToLeft.Yes, true, RightToLeft.No, Catalog["Guardar"][3]), (form.RightToLeft, form.RightToLeftLayout, box.RightToLeft, form.Text));
        Localizer.Select("es");
        Assert.Equal((RightToLeft.No, "Guardar", "Cancelar"), (form.RightToLeft, form.Text, form.Controls["L"].Text));
    }
}

using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TalneNex.App;

// ---------------------------------------------------------------------------
// Runtime side of the language system.
//
// The catalog (Languages.json) is a single flat table: one row per Spanish
// source string, with a translation for each language. Because the Spanish
// source IS the lookup key, every hardcoded string is already its own key.
// Built strings that embed known keys among other fragments (names, IPs,
// numbers) have those keys swapped in place at lookup time.
//
// Rendering is uniform and needs no per-control registration: when a form
// loads, every Text / Placeholder / caption property is re-rendered from its
// Spanish source. The source is captured on the control's first binding and
// kept in a side table, so a live switch re-renders from the original string
// (never from already-translated text).
// ---------------------------------------------------------------------------

internal static class Localizer
{
    /// <summary>Display names are written in their own script on purpose: a
    /// user who cannot read the UI still has to be able to pick the language.</summary>
    internal sealed record Language(string Code, string Name)
    {
        /// <summary>
        /// The selector shows the native Name rather than the record's default text.
        /// </summary>
        public override string ToString() => Name;
    }

    // Order is the order the selector lists them; each position after Spanish
    // matches a cell in the catalog rows.
    internal static readonly Language[] Languages =
    [
        new("es", "Español"),
        new("en", "English"),
        new("zh-Hans", "中文（简体）"),
        new("hi", "हिन्दी"),
        new("ar", "العربية"),
        new("fr", "Français"),
        new("bn", "বাংলা"),
        new("pt", "Português"),
        new("id", "Bahasa Indonesia"),
        new("ur", "اردو"),
    ];

    /// <summary>Arabic and Urdu flip the whole form to right-to-left.</summary>
    internal static bool IsRtl => Code is "ar" or "ur";

    /// <summary>User-level file in the local data directory.</summary>
    private static readonly string FilePath = Path.Combine(
        LocalData.UserDirectory, "language.json");

    /// <summary>
    /// Static initializers run in declaration order, so Catalog has to be declared before
    /// Fragments, which builds its pattern from Catalog's keys.
    /// </summary>
    internal static string Code { get; private set; } = ReadLanguage();

    // Keyed by the Spanish source; cell i holds the translation for Languages[i + 1].
    private static readonly Dictionary<string, string[]> Catalog = LoadCatalog();

    // Backs untranslated interpolated strings: every catalog key embedded in a
    // larger built string is swapped in place, preserving the surrounding
    // fragments and numbers.
    private static readonly Regex Fragments = new(
        @"(?<![\p{L}\p{N}])(?:" +
        string.Join('|', Catalog.Keys
            .Where(k => k != "No" && k != "Sí")
            .OrderByDescending(x => x.Length)
            .Select(Regex.Escape)) +
        @")(?![\p{L}\p{N}])",
        RegexOptions.Compiled);

    // Live-switch bookkeeping: where each control's translatable text started,
    // so a re-render never translates already-translated text.
    private static readonly ConditionalWeakTable<Control, Binding> Bound = new();

    private sealed class Binding
    {
        internal string Source = "";
        internal string Rendered = "";
        internal string? Placeholder;
        internal bool Busy;
    }

    private static Dictionary<string, string[]> LoadCatalog()
    {
        // The resource name must match the embedded catalog's name. A mismatch gives null and
        // fails at Deserialize.
        using var stream = typeof(Localizer).Assembly.GetManifestResourceStream("TalneNex.Languages.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string[]>>(stream)!;
    }

    private static string ReadLanguage()
    {
        try
        {
            var code = JsonSerializer.Deserialize<string>(File.ReadAllText(FilePath));
            // A null value or a code that is not in Languages falls back to Spanish.
            return Languages.Any(l => l.Code == code) ? code! : "es";
        }
        catch
        {
            // A missing, unreadable or malformed file also falls back to Spanish rather than
            // stopping startup.
            return "es";
        }
    }

    /// <summary>Renders a catalog Spanish string. Falls back to the Spanish
    /// itself when a language has no row or no translation for that string.</summary>
    internal static string TranslateText(string source)
    {
        // Spanish sits at position 0, so it maps to -1 and returns the source untouched; an
        // unrecognised code gives -2 and does the same.
        var index = Array.FindIndex(Languages, l => l.Code == Code) - 1; // 0-based into row cells
        if (index < 0 || string.IsNullOrEmpty(source))
            return source;

        // A whole-string match wins first, so a catalog sentence is never broken up into smaller
        // keys that happen to appear inside it.
        if (Catalog.ContainsKey(source))
            return Lookup(source);

        // The pattern lists longer keys first, so "Abrir sesión" beats "Abrir". The lookarounds
        // stop a key from matching inside a larger word. "No" and "Sí" are left out of the
        // pattern, so they are translated only when they make up the whole string.
        return Fragments.Replace(source, m => Lookup(m.Value));

        // A row with fewer cells than languages, or an empty cell, falls back to the Spanish key.
        string Lookup(string key) =>
            Catalog.TryGetValue(key, out var row) && index < row.Length && row[index] is { Length: > 0 } v
                ? v
                : key;
    }

    /// <summary>Persists the choice (unless <paramref name="persist"/> is false)
    /// and re-renders every open form.</summary>
    internal static void Select(string code, bool persist = true)
    {
        if (!Languages.Any(l => l.Code == code))
            throw new ArgumentException("Unknown language");

        if (persist)
        {
            Directory.CreateDirectory(LocalData.UserDirectory);
            // The text is written to a temp file and then moved over the real one, so a failed
            // write leaves the previous choice intact.
            File.WriteAllText(FilePath + ".tmp", JsonSerializer.Serialize(code));
            File.Move(FilePath + ".tmp", FilePath, overwrite: true);
        }

        // Code changes only after the save succeeds, so a failed write throws without switching
        // the language.
        Code = code;
        // The open forms are copied to an array first, so forms opening or closing during Apply
        // cannot disturb the loop.
        foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
            Apply(form);
    }

    /// <summary>Renders the control and everything under it now and on later
    /// <see cref="System.Windows.Forms.Control.ControlAdded"/>. The entry point for forms.</summary>
    internal static void Apply(Control root)
    {
        if (!Bound.TryGetValue(root, out var b))
        {
            // The source is captured only on the first bind. Later applies re-render from it and
            // never from translated text.
            b = new Binding { Source = root.Text };
            Bound.Add(root, b);

            // Catches controls created after the parent bound.
            root.ControlAdded += (_, e) => { if (e.Control != null) Apply(e.Control); };

            // A developer or another component assigning .Text directly becomes
            // the new source rather than a stale translation of the old one.
            // (Skipped for input boxes, which echo user-typed text — a message
            // being typed must never be swapped out from under the cursor.)
            if (root is not TextBoxBase and not ComboBox and not ListBox and not CasinoCell)
                root.TextChanged += (_, _) =>
                {
                    // Busy is true while Translate sets Text, so our own assignment is not
                    // mistaken for a new source.
                    if (!b.Busy) { b.Source = root.Text; Translate(root, b); }
                };
        }

        if (root is TextBox tb)
        {
            // ??= keeps the first Spanish placeholder, so a re-apply does not translate an already
            // translated one.
            b.Placeholder ??= tb.PlaceholderText;
            tb.PlaceholderText = TranslateText(b.Placeholder!);
        }
        else if (root is not ComboBox and not ListBox and not CasinoCell)
        {
            // Combos, lists and casino cells render their own content; their
            // text is left as it is here.
            Translate(root, b);
        }

        if (root is Form f)
        {
            f.RightToLeft = IsRtl ? RightToLeft.Yes : RightToLeft.No;
            // Mirroring the layout has no effect unless RightToLeft is Yes, so both properties
            // switch together.
            f.RightToLeftLayout = IsRtl;
        }

        // Text inputs, casino cells and the game board stay left-to-right even
        // under a right-to-left form, forced on every apply.
        if (root is TextBoxBase or CasinoCell || root.Name == "GameBoard")
            root.RightToLeft = RightToLeft.No;

        foreach (Control child in root.Controls)
            Apply(child);
        // Forces a repaint so that custom-drawn text picks up the new language.
        root.Invalidate();
    }

    private static void Translate(Control control, Binding b)
    {
        b.Busy = true;
        try
        {
            control.Text = b.Rendered = TranslateText(b.Source);
        }
        finally
        {
            // Busy is cleared in finally, so a throwing Text setter cannot block later source
            // capture.
            b.Busy = false;
        }
    }
}

/*
 * Builds a settings dialog for the server address, this device's name and the language, along with
 * shared styling helpers and a panel that paints its own background. SettingsDialog places a
 * scrolling content area above a fixed row of action buttons and fills its fields from the
 * constructor arguments. The caller reads the trimmed values and the chosen language code after
 * ShowDialog returns. DialogStyle supplies the header, caption labels, buttons and evenly split
 * action grid that the dialog uses. GameSurface draws a vertical gradient background with an inset
 * border, using double buffering.
 */
namespace TalneNex.App;

using System.Drawing.Drawing2D;
using TalneNex.Desktop;

sealed class SettingsDialog : LocalizedForm
{
    readonly TextBox _address, _name;
    readonly ComboBox _language;
    /// <summary>
    /// The text is trimmed on each read, so leading or trailing spaces the user typed are never
    /// returned.
    /// </summary>
    public string ServerAddress => _address.Text.Trim();
    public string DisplayName => _name.Text.Trim();
    /// <summary>
    /// This assumes an item is selected, and the null-forgiving cast throws if none is. The
    /// constructor always selects the current language, and the DropDownList style stops the user
    /// from clearing it.
    /// </summary>
    public string LanguageCode => ((Localizer.Language)_language.SelectedItem!).Code;

    /// <summary>
    /// This overload treats the server as not connected. The connected flag only affects the label
    /// shown in fixed-server mode.
    /// </summary>
    public SettingsDialog(string address, string name, bool fixedServer = false) : this(address, name, fixedServer, false) { }

    /// <summary>
    /// When fixedServer is true, the address box is made read-only and never added to the card, and
    /// a connection status label appears instead. ServerAddress still returns the address that was
    /// passed in.
    /// </summary>
    public SettingsDialog(string address, string name, bool fixedServer, bool connected)
    {
        _address = new TextBox { Name = "ServerAddress", Font = new("Segoe UI", 11), BackColor = Color.White, ForeColor = DialogStyle.Navy };
        _name = new TextBox { Name = "DeviceName", Font = new("Segoe UI", 11), ForeColor = DialogStyle.Navy };
        _language = new ComboBox { Name = "Language", DropDownStyle = ComboBoxStyle.DropDownList, Font = new("Segoe UI", 11), BackColor = Color.White, ForeColor = DialogStyle.Navy };
        Text = "Configuración de TalneNex";
        ClientSize = new(680, 540);
        Font = new("Segoe UI", 10);
        BackColor = Color.White; ForeColor = DialogStyle.Navy;
        AutoScaleMode = AutoScaleMode.Dpi;
        FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 1, RowCount = 2 };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        // Row 0 takes all the remaining height for the scrolling content. Row 1 stays at 78
        // pixels, so the action buttons remain visible however tall the content grows.
        root.RowStyles.Add(new(SizeType.Percent, 100)); root.RowStyles.Add(new(SizeType.Absolute, 78));
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        root.Controls.Add(scroll, 0, 0);
        // The panel is docked to the top with AutoSize, so it grows with its children. The
        // AutoScroll panel around it then shows a scrollbar once it is taller than the visible
        // area.
        var content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Margin = Padding.Empty };
        content.ColumnStyles.Add(new(SizeType.Percent, 100));
        content.Controls.Add(DialogStyle.Header("Configuración", "TalneNex"));
        var card = new RoundedCard { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, Padding = new(16), Margin = Padding.Empty };
        card.ColumnStyles.Add(new(SizeType.Percent, 100));
        _address.Text = address; _name.Text = name;
        _address.ReadOnly = fixedServer;
        _address.AccessibleName = "Dirección del servidor";
        _name.AccessibleName = "Nombre de este equipo";
        _language.AccessibleName = "Idioma / Language";
        if (fixedServer)
        {
            card.Controls.Add(DialogStyle.Caption("Servidor DRARITEC"));
            card.Controls.Add(new Label { Name = "ServerConnectionState", Text = connected ? "Conectado" : "Sin conexión", AutoSize = true, ForeColor = connected ? Color.FromArgb(0, 125, 96) : DialogStyle.Muted, Font = new("Segoe UI", 12, FontStyle.Bold), Margin = new(0, 0, 0, 16) });
        }
        else
        {
            card.Controls.Add(DialogStyle.Caption("Dirección del servidor"));
            card.Controls.Add(new TextInputFrame(_address) { Margin = Padding.Empty });
            card.Controls.Add(new Label { Text = "Usá la misma dirección en ambos equipos.", AutoSize = true, MaximumSize = new(570, 0), ForeColor = DialogStyle.Muted, Font = new("Segoe UI", 9), Margin = new(0, 8, 0, 16) });
        }
        card.Controls.Add(DialogStyle.Caption("Nombre de este equipo"));
        card.Controls.Add(new TextInputFrame(_name) { Margin = new(0, 0, 0, 16) });
        _language.Items.AddRange(Localizer.Languages);
        // First throws InvalidOperationException if no entry in Localizer.Languages matches
        // Localizer.Code.
        _language.SelectedItem = Localizer.Languages.First(l => l.Code == Localizer.Code);
        card.Controls.Add(DialogStyle.Caption("Idioma / Language"));
        card.Controls.Add(new TextInputFrame(_language) { Margin = Padding.Empty });
        content.Controls.Add(card);
        var license = new LinkLabel { Text = "Licencias de componentes", AutoSize = true, LinkColor = Color.FromArgb(18, 90, 224), ActiveLinkColor = DialogStyle.Navy, Font = new("Segoe UI", 9), Margin = new(0, 12, 0, 0) };
        // Clicking loads the embedded third-party notice resource and shows it in a read-only,
        // scrollable modal window. If the resource is missing, the click does nothing. The stream,
        // the reader and the window are disposed when the handler returns.
        license.LinkClicked += (_, _) => { using var stream = typeof(SettingsDialog).Assembly.GetManifestResourceStream("TalneNex.ThirdParty.txt"); if (stream is null) return; using var reader = new StreamReader(stream); using var dialog = new LocalizedForm { Text = "Licencias", Size = new(760, 520), StartPosition = FormStartPosition.CenterParent }; dialog.Controls.Add(new TextBox { Text = reader.ReadToEnd(), ReadOnly = true, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill }); dialog.ShowDialog(this); };
        content.Controls.Add(license);
        var actions = DialogStyle.Actions("SettingsActions", 2);
        var cancel = DialogStyle.Button("Cancelar", false); cancel.DialogResult = DialogResult.Cancel;
        var save = DialogStyle.Button("Guardar y conectar"); save.DialogResult = DialogResult.OK;
        // Because each button has a DialogResult, clicking it closes the modal dialog with OK or
        // Cancel. AcceptButton and CancelButton map Enter and Escape to the same two buttons.
        actions.Controls.Add(cancel, 0, 0); actions.Controls.Add(save, 1, 0); AcceptButton = save; CancelButton = cancel;
        scroll.Controls.Add(content); root.Controls.Add(actions, 0, 1); Controls.Add(root);
    }
}

static class DialogStyle
{
    internal static readonly Color Navy = Color.FromArgb(9, 24, 70), Muted = Color.FromArgb(87, 111, 150);
    internal static TableLayoutPanel Header(string title, string subtitle)
    {
        var t = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, RowCount = 2, Margin = new(0, 0, 0, 18) };
        t.ColumnStyles.Add(new(SizeType.Absolute, 64)); t.ColumnStyles.Add(new(SizeType.Percent, 100));
        // The logo spans both rows, so the title and subtitle stack beside it in the second
        // column.
        var logo = Brand.Logo(48); logo.Margin = new(0, 4, 12, 0); t.Controls.Add(logo, 0, 0); t.SetRowSpan(logo, 2);
        t.Controls.Add(new Label { Text = title, AutoSize = true, Font = new("Segoe UI", 22, FontStyle.Bold), ForeColor = Navy, Margin = Padding.Empty }, 1, 0);
        t.Controls.Add(new Label { Text = subtitle, AutoSize = true, ForeColor = Muted, Margin = new(0, 2, 0, 0) }, 1, 1);
        return t;
    }
    internal static Label Caption(string text) => new() { Text = text, AutoSize = true, Font = new("Segoe UI", 9, FontStyle.Bold), ForeColor = Muted, Margin = new(0, 0, 0, 6) };
    /// <summary>
    /// Buttons fill their grid cell with a minimum height of 42. Primary defaults to true, so only
    /// secondary buttons need to pass false.
    /// </summary>
    internal static DraritecButton Button(string text, bool primary = true) => new() { Text = text, Primary = primary, AutoSize = false, Dock = DockStyle.Fill, MinimumSize = new(0, 42), Font = new("Segoe UI", 9, FontStyle.Bold), ForeColor = Navy, Margin = new(4) };
    internal static RoundedCard Actions(string name, int columns, int rows = 1)
    {
        var panel = new RoundedCard { Name = name, Dock = DockStyle.Fill, ColumnCount = columns, RowCount = rows, Padding = new(8), Margin = new(0, 12, 0, 0) };
        // Each column gets an equal percentage share; for example, two columns get 50 each. Rows
        // are split the same way below.
        for (var i = 0; i < columns; i++) panel.ColumnStyles.Add(new(SizeType.Percent, 100f / columns));
        for (var i = 0; i < rows; i++) panel.RowStyles.Add(new(SizeType.Percent, 100f / rows));
        return panel;
    }
}

sealed class GameSurface : Panel
{
    /// <summary>
    /// Double buffering reduces flicker, and ResizeRedraw repaints the whole surface on every
    /// resize, so the gradient and border are recomputed for the new size.
    /// </summary>
    internal GameSurface() { DoubleBuffered = true; ResizeRedraw = true; }
    protected override void OnPaintBackground(PaintEventArgs e)
    {
        // Painting is skipped when the width or height is under 2 pixels, since a
        // LinearGradientBrush cannot be built over a zero-sized rectangle.
        if (Width < 2 || Height < 2) return;
        // An angle of 90 runs the gradient from top to bottom, from the fixed teal-blue color to
        // CasinoStyle.Dark.
        using var brush = new LinearGradientBrush(ClientRectangle, Color.FromArgb(22, 49, 63), CasinoStyle.Dark, 90);
        e.Graphics.FillRectangle(brush, ClientRectangle);
        using var pen = new Pen(Color.FromArgb(35, 93, 118));
        // The border is inset 5 pixels on every side. For a panel 200 wide, it starts at x=5 with
        // width 189, so its right edge is drawn at 194, leaving pixels 195 to 199 clear.
        e.Graphics.DrawRectangle(pen, 5, 5, Width - 11, Height - 11);
    }
}

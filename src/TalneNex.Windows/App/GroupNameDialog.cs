/*
 * Asks for a group name, titled for creating when currentName is null and for renaming otherwise;
 * the caller reads GroupName after an OK result. Saving is refused while the trimmed text is
 * empty, but the store still applies its own checks.
 */
using System.Windows.Forms;

namespace TalneNex.App;

/// <summary>Pide el nombre de un grupo.</summary>
internal sealed class GroupNameDialog : LocalizedForm
{
    private readonly TextBox _name;
    /// <summary>
    /// Trimmed the same way as AgendaStore.GroupName, so the empty check on Save matches what the
    /// store will see.
    /// </summary>
    internal string GroupName => _name.Text.Trim();

    internal GroupNameDialog(string? currentName)
    {
        // MaxLength caps raw input at the store's 60-character limit; surrounding spaces count
        // here but are trimmed later.
        _name = new TextBox { MaxLength = 60, Font = new("Segoe UI", 12) };
        Text = currentName is null ? "Nuevo grupo" : "Renombrar grupo";
        ClientSize = new(500, 230);
        Font = new("Segoe UI", 10);
        BackColor = Color.White;
        ForeColor = Color.FromArgb(9, 24, 70);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 1, RowCount = 3
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The label and button rows size to their content, while the text box row takes the
        // remaining height.
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(new Label
        {
            Text = "Nombre del grupo",
            AutoSize = true,
            Font = new("Segoe UI", 13, FontStyle.Bold),
            Margin = new(0, 0, 0, 14)
        });
        _name.Text = currentName ?? "";
        layout.Controls.Add(new TextInputFrame(_name) { Margin = Padding.Empty });
        var buttons = new RoundedCard
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new(10),
            Margin = new(0, 16, 0, 0)
        };
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var cancel = new DraritecButton
        {
            Text = "Cancelar", Dock = DockStyle.Fill, Height = 40,
            DialogResult = DialogResult.Cancel
        };
        // Save has no preset DialogResult, so both clicks and Enter through AcceptButton pass the
        // check below.
        var save = new DraritecButton
        {
            Text = "Guardar", Primary = true, Dock = DockStyle.Fill, Height = 40
        };
        save.Click += (_, _) =>
        {
            // Whitespace-only text keeps the dialog open.
            if (GroupName.Length > 0) DialogResult = DialogResult.OK;
            else _name.Focus();
        };
        buttons.Controls.Add(cancel, 0, 0);
        buttons.Controls.Add(save, 1, 0);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = save;
        CancelButton = cancel;
        Shown += (_, _) =>
        {
            // Selecting all lets typing replace the current name when renaming.
            _name.Focus();
            _name.SelectAll();
        };
    }
}

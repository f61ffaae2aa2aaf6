namespace TalneNex.Windows.Tests;

public class DialogTests : UserData
{
    [Fact]
    public void AgendaDialogSavesConnectsAndListsHistory()
    {
        var store = new AgendaStore(Dir);
        store.RecordConnection("s1", "987654321", "Casa", false);
        using var dialog = new AgendaDialog(null, store);
        dialog.Show();
        var save = Find<Button>(dialog, "SavePeer");
        var status = Find<Label>(dialog, "AgendaStatus");
        Find<TextBox>(dialog, "PeerName").Text = "Oficina";
        Find<TextBox>(dialog, "PeerCode").Text = "12";
        save.PerformClick();
        Assert.Equal("Ingresá nombre e ID de 9 dígitos.", status.Text);
        Find<TextBox>(dialog, "PeerCode").Text = "123 456 789";
        save.PerformClick();
        Assert.Equal("Equipo guardado.", status.Text);
        Assert.Contains(store.Load().Peers, p => p is { Name: "Oficina", Code: "123456789" });

        Find<CheckBox>(dialog, "UseUnattended").Checked = false;
        Find<Button>(dialog, "Conectar").PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
        Assert.True(dialog.SelectedPeer is { Code: "123456789", Unattended: false, Password: "" });

        Find<Button>(dialog, "Historial").PerformClick();
        var list = Find<DataGridView>(dialog, "SavedPeers");
        Assert.True(list.Visible);
        Assert.Equal(["Casa", "987 654 321"], new[] { list.Rows[0].Cells[0].Value, list.Rows[0].Cells[1].Value });
    }

    [Fact]
    public void GroupNameDialogRefusesABlankName()
    {
        using var dialog = new GroupNameDialog(null);
        dialog.Show();
        var name = Find<TextBox>(dialog, "");
        name.Text = "   ";
        Find<Button>(dialog, "Guardar").PerformClick();
        Assert.Equal(DialogResult.None, dialog.DialogResult);
        name.Text = " Clientes ";
        Find<Button>(dialog, "Guardar").PerformClick();
        Assert.Equal((DialogResult.OK, "Clientes"), (dialog.DialogResult, dialog.GroupName));
    }

    [Fact]
    public void SettingsDialogGivesBackTrimmedValuesAndTheChosenLanguage()
    {
        using var dialog = new SettingsDialog(" http://127.0.0.1:5000/remotehub ", " Caja 2 ");
        dialog.Show();
        Assert.Equal("es", dialog.LanguageCode);
        Find<ComboBox>(dialog, "Language").SelectedItem = Localizer.Languages.First(l => l.Code == "fr");
        Assert.Equal(("http://127.0.0.1:5000/remotehub", "Caja 2", "fr"), (dialog.ServerAddress, dialog.DisplayName, dialog.LanguageCode));
    }
}

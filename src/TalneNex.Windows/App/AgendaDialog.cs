using TalneNex.Shared;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TalneNex.App;
/// <summary>
/// Dialog for the saved-computer list. Every mutation goes through _store and is followed by
/// RefreshList, which reloads _data from the store, so the UI always shows the persisted state
/// rather than in-memory edits.
/// </summary>
sealed class AgendaDialog : LocalizedForm
{
    /// <summary>
    /// ToString supplies the text the ComboBox shows. A null Id is the "Sin grupo" option.
    /// </summary>
    private sealed record GroupOption(string? Id, string Caption){public override string ToString() => Caption;}
    private readonly Func<string[], CancellationToken, Task<DevicePresence[]>>? _getPresence;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly System.Windows.Forms.Timer _poll = new() { Interval = 15000 };
    /// <summary>
    /// Absent key means unknown, and null means the service did not confirm a state. Both render as
    /// "Sin confirmar".
    /// </summary>
    private readonly Dictionary<string, bool?> _presence = new();
    private readonly AgendaStore _store;
    private AgendaData _data;
    private readonly DataGridView _list = new() { Name = "SavedPeers", Dock = DockStyle.Fill, ReadOnly = true, MultiSelect = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false, AllowUserToResizeColumns = false, RowHeadersVisible = false, BorderStyle = BorderStyle.None, CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal, BackgroundColor = Color.White, GridColor = Color.FromArgb(233, 239, 249), EnableHeadersVisualStyles = false, ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None, ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize, AccessibleName = "Mis equipos" };
    private readonly TextBox _name = new() { Name = "PeerName", PlaceholderText = "Nombre para identificar el equipo", Font = new Font("Segoe UI", 11) };
    private readonly TextBox _code = new() { Name = "PeerCode", PlaceholderText = "000 000 000", MaxLength = 15, Font = new Font("Consolas", 19, FontStyle.Bold), TextAlign = HorizontalAlignment.Center };
    private readonly TextBox _password = new() { Name = "PeerPassword", PlaceholderText = "Contraseña de acceso desatendido", UseSystemPasswordChar = true, MaxLength = 128, Font = new Font("Segoe UI", 11) };
    private readonly CheckBox _remember = new() { Text = "Guardar contraseña protegida por Windows en este usuario", AutoSize = true, MaximumSize = new Size(430, 0), Font = new Font("Segoe UI", 9), Margin = new Padding(0, 14, 0, 12) };
    private readonly Label _status = new() { Name = "AgendaStatus", AutoSize = true, MinimumSize = new Size(0, 24), MaximumSize = new Size(440, 0), ForeColor = Color.Firebrick, Margin = new Padding(0, 10, 0, 0) };
    private readonly Label _presenceStatus = new() { AutoSize = true, MaximumSize = new Size(520, 0), Font = new Font("Segoe UI", 9), ForeColor = Color.SlateGray, Margin = new Padding(0, 8, 0, 0) };
    private readonly Label _editorTitle = new() { AutoSize = true, Font = new Font("Segoe UI", 14, FontStyle.Bold), Margin = new Padding(0, 0, 0, 4) };private readonly Label _empty = new() { Text = "Todavía no hay equipos guardados.", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.SlateGray, Padding = new Padding(16) };
    private readonly DraritecButton _refresh;
    private readonly DraritecButton _remove;
    private bool _rebuilding, _refreshing, _closed;
    public SavedPeer? SelectedPeer { get; private set; }
    private readonly TreeView _tree = new() { Name = "GroupedPeers", Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, HideSelection = false, FullRowSelect = true, ShowLines = false, ShowRootLines = true, ShowPlusMinus = true, ItemHeight = 58, Indent = 24, ShowNodeToolTips = true, DrawMode = TreeViewDrawMode.OwnerDrawText, RightToLeft = RightToLeft.No, AccessibleName = "Mis equipos" };
    private readonly ComboBox _group = new() { Name = "PeerGroup", DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Top, Font = new Font("Segoe UI", 11), Margin = Padding.Empty };
    private readonly CheckBox _unattended = new() { Name = "UseUnattended", Text = "Conectar con contraseña (acceso desatendido)", AutoSize = true, Margin = new Padding(0, 12, 0, 0) };
    private readonly Label _modeHelp = new() { AutoSize = true, MaximumSize = new Size(400, 0), Font = new Font("Segoe UI", 9), ForeColor = Color.FromArgb(87, 111, 150), Margin = Padding.Empty };
    private DraritecButton _devicesTab = null!, _historyTab = null!, _connectButton = null!;
    private bool _historyMode;
    private string? _editingCode;

    private List<SavedPeer> _peers
    {
        get => _data.Peers;
    }

    public AgendaDialog(Func<string[], CancellationToken, Task<DevicePresence[]>>? getPresence = null) : this(getPresence, new AgendaStore())
    {
    }

    internal AgendaDialog(Func<string[], CancellationToken, Task<DevicePresence[]>>? getPresence, AgendaStore store)
    {
        _store = store;
        _data = store.Load();
        _getPresence = getPresence;
        Text = "Mis equipos · Historial y grupos";
        ClientSize = new Size(1120, 740);
        MinimumSize = new Size(1000, 740);
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font("Segoe UI", 10);
        BackColor = Color.White;
        ForeColor = Color.FromArgb(9, 24, 70);
        AutoScaleMode = AutoScaleMode.Dpi;
        MaximizeBox = MinimizeBox = false;
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 2, RowCount = 2 };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        split.RowStyles.Add(new RowStyle(SizeType.AutoSize));split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var logo = TalneNex.Desktop.Brand.Logo(48);
        logo.Margin = new Padding(0, 4, 16, 0);
        split.Controls.Add(new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 0, 0, 20),
            Controls =
            {
                logo,
                new Label{Text="Mis equipos",AutoSize=true,Font=new Font("Segoe UI",22,FontStyle.Bold),Margin=new Padding(0,4,0,0)},
            }
        }, 0, 0);
        _refresh = Button("Actualizar estado");
        var newPeer = Button("Nuevo equipo");
        split.Controls.Add(new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 0, 0, 16),
            Controls = { newPeer, _refresh }
        }, 1, 0);
        var listCard = new RoundedCard { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, Padding = new Padding(14), Margin = new Padding(0, 0, 20, 0) };
        listCard.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        listCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        listCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        listCard.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        listCard.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        listCard.Controls.Add(BuildGroupTools(), 0, 0);
        listCard.Controls.Add(new Label { Text = "Doble clic para conectar. Clic derecho en un grupo para editarlo.", AutoSize = true, MaximumSize = new Size(500, 0), ForeColor = Color.FromArgb(87, 111, 150), Font = new Font("Segoe UI", 9), Margin = new Padding(0, 0, 0, 12) }, 0, 1);
        var listHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty };
        listHost.Controls.Add(_list); listHost.Controls.Add(_tree); listHost.Controls.Add(_empty);
        listCard.Controls.Add(listHost, 0, 2);
        listCard.Controls.Add(_presenceStatus, 0, 3);
        _list.RowTemplate.Height=58;
        _list.ColumnHeadersDefaultCellStyle=new DataGridViewCellStyle{BackColor=listCard.Fill,ForeColor=Color.FromArgb(87,111,150),Font=new Font("Segoe UI",9,FontStyle.Bold),Padding=new Padding(4,8,4,8)};
        _list.DefaultCellStyle=new DataGridViewCellStyle{BackColor=Color.White,ForeColor=ForeColor,SelectionBackColor=Color.FromArgb(223,235,255),SelectionForeColor=ForeColor,Padding=new Padding(6),Font=new Font("Segoe UI",10)};
        _list.Columns.Add(new DataGridViewTextBoxColumn{Name="Peer",FillWeight=43,SortMode=DataGridViewColumnSortMode.NotSortable});
        _list.Columns.Add(new DataGridViewTextBoxColumn{Name="DeviceId",FillWeight=30,SortMode=DataGridViewColumnSortMode.NotSortable,DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Consolas",10)}});
        _list.Columns.Add(new DataGridViewTextBoxColumn{Name="Presence",FillWeight=27,SortMode=DataGridViewColumnSortMode.NotSortable,DefaultCellStyle=new DataGridViewCellStyle{Font=new Font("Segoe UI",9),WrapMode=DataGridViewTriState.True}});
        split.Controls.Add(listCard, 0, 1);
        var editorScroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Margin = Padding.Empty };
        var editor = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = Padding.Empty };
        editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        editor.Controls.Add(_editorTitle);
        Input("Nombre para identificar el equipo", _name);editor.Controls.Add(new Label{Text="Grupo",AutoSize=true,Font=new Font("Segoe UI",9,FontStyle.Bold),Margin=new Padding(0,12,0,5)});editor.Controls.Add(new TextInputFrame(_group){Margin=Padding.Empty});
        Input("ID del equipo remoto", _code, true);
        editor.Controls.Add(_unattended);
        Input("Contraseña de acceso desatendido", _password);editor.Controls.Add(_remember);
        editor.Controls.Add(new RoundedCard{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=new Padding(12),Margin=Padding.Empty,Controls={_modeHelp}});
        editor.Controls.Add(_status);
        var actions = new RoundedCard { Name = "AgendaActions", Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(12), Margin = new Padding(0, 12, 0, 0) };
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));
        actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 52));
        actions.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var save = Button("Guardar", true);
        save.Name = "SavePeer";
        _remove = Button("Eliminar", true);
        var connect = Button("Conectar sin atención", true);
        _connectButton = connect;
        foreach (DraritecButton button in new[] { save, _remove, connect }) { button.AutoSize=false;button.Dock=DockStyle.Fill;button.MinimumSize=new Size(0,42);button.Margin=new Padding(0,0,button==connect?0:8,0); }
        actions.Controls.Add(save, 0, 0); actions.Controls.Add(_remove, 1, 0); actions.Controls.Add(connect, 2, 0);
        var editorColumn = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty };
        editorColumn.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        editorColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        editorColumn.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        editorScroll.Controls.Add(editor);
        editorColumn.Controls.Add(editorScroll, 0, 0);
        editorColumn.Controls.Add(actions, 0, 1);
        split.Controls.Add(editorColumn, 1, 1);
        Controls.Add(split);
        newPeer.Click += (_, _) => { _tree.SelectedNode=null;_list.ClearSelection();_list.CurrentCell=null;LoadPeer(null);_name.Focus(); };
        _list.SelectionChanged += (_, _) => { if(!_rebuilding)LoadPeer(CurrentPeer()); };
        _list.CellDoubleClick += (_, e) => { if(e.RowIndex>=0 && _list.Rows[e.RowIndex].Tag is SavedPeer peer){LoadPeer(peer);Connect();} };
        _list.KeyDown += (_, e) => { if(e.KeyCode==Keys.Enter && CurrentPeer() is SavedPeer peer){e.Handled=e.SuppressKeyPress=true;LoadPeer(peer);Connect();} };
        _refresh.Click += async (_, _) => { try { RefreshList(_editingCode); await RefreshPresenceAsync(); } catch (Exception ex) { Error(ex.Message); } };
        _poll.Tick += async (_, _) => await RefreshPresenceAsync();
        save.Click += (_, _) => { try { var peer=Read(false);_store.SavePeer(peer);RefreshList(peer.Code);_status.ForeColor=Color.FromArgb(25,124,81);_status.Text="Equipo guardado.";_=RefreshPresenceAsync(); } catch(Exception ex){Error(ex.Message);} };
        _remove.Click += (_, _) => { try { var code=_editingCode;if(code!=null){_store.RemovePeer(code);RefreshList();} } catch(Exception ex){Error(ex.Message);} };
        _unattended.CheckedChanged += (_,_)=>UpdateConnectionMode();
        connect.Click += (_, _) => Connect();
        InitializeTree();
        RefreshList();

        void Input(string caption, TextBox input, bool isCode = false)
        {
            input.ForeColor = ForeColor;input.AccessibleName=caption;
            editor.Controls.Add(
                new Label { Text = caption, AutoSize = true, Font = new Font("Segoe UI", 9, FontStyle.Bold), Margin = new Padding(0, 12, 0, 5)}
            );
            var frame = isCode ? new CodeInputFrame(input){ Height = 52 } : new TextInputFrame(input);
            frame.Margin = Padding.Empty;
            editor.Controls.Add(frame);
        }
    }

    private DraritecButton Button(string text, bool primary=false) => new() { Text = text, Primary = primary, AutoSize = true, MinimumSize = new Size(90, 40), Padding = new Padding(12, 3, 12, 3), ForeColor = ForeColor, Margin = new Padding(0, 0, 8, 6) };
    private SavedPeer? CurrentPeer()
    {
        if(!_historyMode)return _tree.SelectedNode?.Tag as SavedPeer;
        return _list.SelectedRows.Count==1?_list.SelectedRows[0].Tag as SavedPeer:null;
    }
    private void LoadPeer(SavedPeer? peer)
    {
        _editorTitle.Text = peer is null ? "Nuevo equipo" : "Datos del equipo";
        // Remove is enabled only for codes that are actually saved. A history-only peer loads into
        // the editor but cannot be deleted from the store.
        _editingCode=peer?.Code;SelectGroup(peer?.GroupId);_unattended.Checked=peer?.Unattended??true;_name.Text = peer?.Name ?? "";_code.Text = peer?.Code ?? "";_password.Text = peer?.Password ?? "";_remember.Checked = !string.IsNullOrEmpty(peer?.Password);_remove.Enabled = peer is not null && _peers.Any(p=>p.Code==peer.Code);_status.Text = "";
        UpdateConnectionMode();
    }
    private void RefreshList(string? selectedCode=null)
    {
        // Reload first so that selectedCode is matched against fresh data. _rebuilding suppresses
        // SelectionChanged and AfterSelect while rows and nodes are recreated. The editor is
        // reloaded once, after the flag is cleared.
        _data=_store.Load();_rebuilding=true;
        // History rows fall back to a throwaway SavedPeer built from the history entry when the
        // code is no longer saved, so double-clicking old history still connects. A 9-digit code
        // shows as "123 456 789", and any other length is shown as stored.
        try{RebuildGroups(selectedCode);_list.Rows.Clear();foreach(var history in _data.History.OrderByDescending(h=>h.ConnectedAt)){var peer=_peers.FirstOrDefault(p=>p.Code==history.Code)??new SavedPeer(history.Name,history.Code,""){Unattended=history.Unattended};var id=peer.Code.Length==9?$"{peer.Code[..3]} {peer.Code.Substring(3,3)} {peer.Code[6..]}":peer.Code;var row=_list.Rows.Add(peer.Name,id,history.ConnectedAt.ToLocalTime().ToString("g"));_list.Rows[row].Tag=peer;_list.Rows[row].Cells[2].ToolTipText=Localizer.TranslateText(history.Unattended?"Acceso desatendido":"Con atención");}
        _list.ClearSelection();_list.CurrentCell=null;var selected=_list.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>((SavedPeer?)r.Tag)?.Code==selectedCode);if(selected!=null){_list.CurrentCell=selected.Cells[0];selected.Selected=true;}
        UpdateView();ApplyPresence();}
        finally{_rebuilding=false;}
        // Runs outside the guarded block, so the editor reflects whatever selection the rebuild
        // ended with, or a blank "Nuevo equipo" when nothing matched.
        LoadPeer(CurrentPeer());
    }
    private void ApplyPresence()
    {
        _list.Columns[0].HeaderText=Localizer.TranslateText("Equipo");_list.Columns[1].HeaderText="ID";_list.Columns[2].HeaderText=Localizer.TranslateText("Fecha y hora");
        UpdateTreePresence();
    }
    private async Task RefreshPresenceAsync()
    {
        // Re-entrancy guard: the 15-second poll, the refresh button, Save and OnShown can all
        // start a query. A call while one is in flight returns at once instead of queuing. With no
        // callback or no saved peers, nothing is queried and the status text is left unchanged.
        if(_refreshing||_closed||_getPresence==null||_peers.Count==0)return;
        _refreshing=true;_refresh.Enabled=false;_presenceStatus.Text="Actualizando estados…";
        try
        {
            // Each query gets its own 8-second deadline linked to the dialog lifetime. Disposing
            // the dialog therefore cancels a pending call, and a slow service cannot keep
            // _refreshing set past that deadline.
            using var timeout=CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);timeout.CancelAfter(TimeSpan.FromSeconds(8));
            var result=new Dictionary<string,bool?>();
            // Codes are deduplicated and sent in batches of at most 100. With 250 peers that is
            // three sequential calls of 100, 100 and 50. Replies for codes outside the current
            // batch are ignored.
            foreach(var batch in _peers.Select(p=>p.Code).Distinct().ToArray().Chunk(100))
                foreach(var status in await _getPresence(batch,timeout.Token))if(batch.Contains(status.Code))result[status.Code]=status.Online;
            // After the awaits the dialog may already be disposed. _closed is checked before
            // touching controls. The previous presence map is replaced only once every batch has
            // succeeded.
            if(_closed)return;_presence.Clear();foreach(var item in result)_presence[item.Key]=item.Value;ApplyPresence();_presenceStatus.Text="El estado se actualiza automáticamente.";
        }
        catch(Exception){if(!_closed){_presence.Clear();ApplyPresence();_presenceStatus.Text="No se pudo consultar el estado. Pulsá Actualizar estado para reintentar.";}}
        finally{_refreshing=false;if(!_closed)_refresh.Enabled=true;}
    }
    private SavedPeer Read(bool connecting)
    {
        // Only ASCII digits are kept, so "123 456-789" becomes "123456789". Any other count, or a
        // blank name, is rejected.
        var id=new string(_code.Text.Where(c=>c>='0' && c<='9').ToArray());
        if(id.Length!=9 || string.IsNullOrWhiteSpace(_name.Text))throw new Exception("Ingresá nombre e ID de 9 dígitos.");
        // A password is required, and kept, only in unattended mode and only when connecting or
        // when it is to be remembered. Saving without "remember" stores an empty password. The
        // minimum length is 12 characters.
        if(_unattended.Checked && (connecting || _remember.Checked) && _password.Text.Length<12)throw new Exception("Ingresá la contraseña desatendida (mínimo 12 caracteres).");
        return new SavedPeer(_name.Text.Trim(), id, _unattended.Checked&&(connecting||_remember.Checked)?_password.Text:"")
        {
            GroupId=(_group.SelectedItem as GroupOption)?.Id,
            Unattended=_unattended.Checked
        };
    }
    private void Connect()
    {
        // A connection stores the peer only when its password is to be remembered. An attended
        // connection does not create or update a saved entry here. Setting DialogResult closes the
        // modal dialog with SelectedPeer set.
        try{var p=Read(true);if(_unattended.Checked&&_remember.Checked)_store.SavePeer(p);SelectedPeer=p;DialogResult=DialogResult.OK;}
        catch(Exception ex){Error(ex.Message);if(_password.Text.Length<12)_password.Focus();}
    }
    private void Error(string text){_status.ForeColor=Color.Firebrick;_status.Text=text;}
    /// <summary>
    /// async void override: RefreshPresenceAsync handles its own exceptions, so nothing escapes to
    /// the message loop here.
    /// </summary>
    protected override async void OnShown(EventArgs e){base.OnShown(e);_poll.Start();await RefreshPresenceAsync();}
    /// <summary>
    /// _closed makes teardown run once and tells pending presence tasks not to touch disposed
    /// controls. The timer is stopped before the token is cancelled, so no new refresh starts
    /// during teardown.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing&&!_closed){_closed=true;_poll.Stop();_poll.Dispose();_lifetime.Cancel();_lifetime.Dispose();}base.Dispose(disposing);}
    private Control BuildGroupTools()
    {
        _devicesTab=Button("Equipos",true);_historyTab=Button("Historial");var newGroup=Button("Nuevo grupo");
        var tools=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,WrapContents=true,Margin=new Padding(0,0,0,6),Controls={_devicesTab,_historyTab,newGroup}};
        _devicesTab.Click+=(_,_)=>{_historyMode=false;UpdateView();LoadPeer(CurrentPeer());};_historyTab.Click+=(_,_)=>{_historyMode=true;UpdateView();LoadPeer(CurrentPeer());};newGroup.Click+=(_,_)=>EditGroup(null);
        return tools;
    }
    private void InitializeTree()
    {
        // Selecting a group node clears the editor as a new peer and presets its group, so "Nuevo
        // equipo" can be added straight into that group.
        _tree.Font=Font;_tree.ForeColor=ForeColor;_tree.BackColor=Color.White;_tree.DrawNode+=DrawNode;_tree.AfterSelect+=(_,e)=>{if(!_rebuilding){LoadPeer(e.Node?.Tag as SavedPeer);if(e.Node?.Tag is PeerGroup group)SelectGroup(group.Id);}};
        _tree.AfterExpand+=(_,e)=>SaveExpansion(e.Node,true);_tree.AfterCollapse+=(_,e)=>SaveExpansion(e.Node,false);
        _tree.NodeMouseDoubleClick+=(_,e)=>{if(e.Node?.Tag is SavedPeer peer){LoadPeer(peer);Connect();}};
        _tree.KeyDown += (_,e)=>{if(e.KeyCode==Keys.Enter && _tree.SelectedNode?.Tag is SavedPeer peer){e.Handled=e.SuppressKeyPress=true;LoadPeer(peer);Connect();}};
        // Right-clicking a group also selects it so the menu acts on a visible selection. The menu
        // disposes itself when closed, since a new one is made per click.
        _tree.NodeMouseClick+=(_,e)=>{if(e.Button!=MouseButtons.Right||e.Node?.Tag is not PeerGroup group)return;_tree.SelectedNode=e.Node;var menu=new ContextMenuStrip();menu.Items.Add(Localizer.TranslateText("Renombrar grupo"),null,(_,_)=>EditGroup(group));
        menu.Items.Add(Localizer.TranslateText("Eliminar grupo (conservar equipos)"),null,(_,_)=>{try{_store.RemoveGroup(group.Id);RefreshList();}catch(Exception ex){Error(ex.Message);}});
        menu.Closed+=(_,_ )=>menu.Dispose();
        menu.Show(_tree,e.Location);};
    }
    private void UpdateView()
    {
        _devicesTab.Primary=!_historyMode;_historyTab.Primary=_historyMode;_devicesTab.Invalidate();_historyTab.Invalidate();_tree.Visible=!_historyMode;_list.Visible=_historyMode;
        _empty.Text=_historyMode?"Todavía no hay conexiones en el historial.":"Todavía no hay equipos guardados.";bool empty=_historyMode?_data.History.Count==0:_peers.Count==0 && _data.Groups.Count==0;_empty.Visible=empty;
        if(empty)_empty.BringToFront();else if(_historyMode)_list.BringToFront();else _tree.BringToFront();
    }
    private void UpdateConnectionMode()
    {
        // Turning unattended off wipes the typed password and the remember flag. Switching back
        // does not restore them.
        _password.Enabled=_remember.Enabled=_unattended.Checked;
        if(!_unattended.Checked)
        {
            _remember.Checked=false;_password.Clear();
        }
        _connectButton.Text=_unattended.Checked?"Conectar sin atención":"Conectar";
        _modeHelp.Text=_unattended.Checked?"El equipo remoto debe haber habilitado el servicio desatendido.\nGuardar un ID no autoriza por sí solo el acceso.":"La otra persona debe aceptar la solicitud. El historial no guarda contraseñas automáticamente.";
    }
    /// <summary>
    /// Unknown or deleted group ids fall back to the first item, "Sin grupo", which RebuildGroups
    /// always inserts.
    /// </summary>
    private void SelectGroup(string? id){_group.SelectedItem=_group.Items.Cast<GroupOption>().FirstOrDefault(g=>g.Id==id)??(_group.Items.Count>0?_group.Items[0]:null);}
    private void RebuildGroups(string? selectedCode)
    {
        _group.Items.Clear();_group.Items.Add(new GroupOption(null,Localizer.TranslateText("Sin grupo")));foreach(var group in _data.Groups.OrderBy(g=>g.Name,StringComparer.CurrentCultureIgnoreCase))_group.Items.Add(new GroupOption(group.Id,group.Name));_group.SelectedIndex=0;
        _tree.BeginUpdate();
        try
        {
            _tree.Nodes.Clear();
            void AddGroupNode(string caption,string? id,bool expanded,PeerGroup? group)
            {
                // The ungrouped bucket also collects peers whose GroupId points to a group that no
                // longer exists, so removing a group never hides its peers.
                var peers=_peers.Where(p=>id!=null?p.GroupId==id:p.GroupId==null||!_data.Groups.Any(g=>g.Id==p.GroupId)).OrderBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase).ToArray();
                var root=new TreeNode($"{caption} ({peers.Length})"){Tag=group,Name=id??"Ungrouped"};
                foreach(var peer in peers){var visit=_data.History.Where(h=>h.Code==peer.Code).MaxBy(h=>h.ConnectedAt);root.Nodes.Add(new TreeNode(peer.Name){Tag=peer,ToolTipText=visit==null?FormatCode(peer.Code):Localizer.TranslateText("Última conexión:")+" "+visit.ConnectedAt.ToLocalTime().ToString("g")});}
                _tree.Nodes.Add(root);if(expanded)root.Expand();
            }
            foreach(var group in _data.Groups.OrderBy(g=>g.Name,StringComparer.CurrentCultureIgnoreCase))AddGroupNode(group.Name,group.Id,group.Expanded,group);
            // The "Sin grupo" node appears only when it would contain at least one peer, and it is
            // always expanded.
            if(_peers.Any(p=>p.GroupId==null||!_data.Groups.Any(g=>g.Id==p.GroupId)))AddGroupNode(Localizer.TranslateText("Sin grupo"),null,true,null);
            // Only second-level nodes are searched because peers are never nested deeper than
            // their group.
            var selected=_tree.Nodes.Cast<TreeNode>().SelectMany(n=>n.Nodes.Cast<TreeNode>()).FirstOrDefault(n=>n.Tag is SavedPeer peer && peer.Code==selectedCode);
            _tree.SelectedNode=selected;
            if(selected!=null)selected.EnsureVisible();
        }
        finally{_tree.EndUpdate();}
    }
    internal static string FormatCode(string code)=>code.Length==9?$"{code[..3]} {code[3..6]} {code[6..]}":code;
    private void UpdateTreePresence()
    {
        // Node text carries name, code and status for tooltips and accessibility. DrawNode paints
        // the same data itself, so this text is not what appears on screen.
        foreach(var node in _tree.Nodes.Cast<TreeNode>().SelectMany(n=>n.Nodes.Cast<TreeNode>()))
            if(node.Tag is SavedPeer peer){_presence.TryGetValue(peer.Code,out var status);node.Text=$"{peer.Name} — {FormatCode(peer.Code)} · {Localizer.TranslateText(status==true?"En línea":status==false?"Sin conexión":"Sin confirmar")}";}
        _tree.Invalidate();
    }
    private void DrawNode(object? sender,DrawTreeNodeEventArgs e)
    {
        var node=e.Node;if(node==null||e.Bounds.IsEmpty)return;
        // The fill extends to the control's right edge rather than the text bounds, so the
        // highlight spans the full row. The width is clamped at 0 for narrow or scrolled trees.
        var bounds=new Rectangle(e.Bounds.X,e.Bounds.Y,Math.Max(0,_tree.ClientSize.Width-e.Bounds.X),e.Bounds.Height);
        using var background=new SolidBrush(node.IsSelected?Color.FromArgb(223,235,255):node.Level==0?Color.FromArgb(242,246,255):Color.White);
        e.Graphics.FillRectangle(background,bounds);var flags=TextFormatFlags.NoPrefix|TextFormatFlags.VerticalCenter|TextFormatFlags.EndEllipsis;
        if(node.Tag is not SavedPeer peer){using var font=new Font(Font,FontStyle.Bold);TextRenderer.DrawText(e.Graphics,node.Text,font,Rectangle.Inflate(bounds,-6,0),ForeColor,flags);return;}
        _presence.TryGetValue(peer.Code,out var online);var status=Localizer.TranslateText(online==true?"En línea":online==false?"Sin conexión":"Sin confirmar");
        var statusColor=online==true?Color.FromArgb(25,124,81):online==false?Color.FromArgb(180,38,55):Color.SlateGray;using var small=new Font("Segoe UI",9);
        // The right-aligned status is measured first. The name is clipped to the remaining width
        // so the two never overlap; the extra 14 pixels leave spacing.
        var statusWidth=TextRenderer.MeasureText(status,small).Width+14;
        TextRenderer.DrawText(e.Graphics,peer.Name,Font,new Rectangle(bounds.X+6,bounds.Y+4,Math.Max(0,bounds.Width-statusWidth-12),26),ForeColor,flags);
        TextRenderer.DrawText(e.Graphics,FormatCode(peer.Code),small,new Rectangle(bounds.X+6,bounds.Y+29,Math.Max(0,bounds.Width-12),23),Color.FromArgb(87,111,150),flags);
        TextRenderer.DrawText(e.Graphics,status,small,new Rectangle(bounds.Right-statusWidth,bounds.Y+4,statusWidth-6,26),statusColor,flags|TextFormatFlags.Right);
        if(node.IsSelected && _tree.Focused)ControlPaint.DrawFocusRectangle(e.Graphics,bounds);
    }
    private void SaveExpansion(TreeNode? node,bool expanded)
    {
        // Expand and Collapse calls made while rebuilding come from restoring saved state and must
        // not be written back to the store.
        if(!_rebuilding && node?.Tag is PeerGroup group)
        {
            try{_store.SetExpanded(group.Id,expanded);}catch(Exception ex){Error(ex.Message);}
        }
    }
    private void EditGroup(PeerGroup? group)
    {
        using var dialog=new GroupNameDialog(group?.Name);if(dialog.ShowDialog(this)!=DialogResult.OK)return;
        // The code being edited is captured before RefreshList reloads the editor, so the same
        // peer stays selected. A newly created group is then preselected in the group box.
        try{var editingCode=_editingCode;if(group==null){var created=_store.CreateGroup(dialog.GroupName);RefreshList(editingCode);SelectGroup(created.Id);}else{_store.RenameGroup(group.Id,dialog.GroupName);RefreshList(editingCode);}}
        catch(Exception ex){Error(ex.Message);}
    }
}

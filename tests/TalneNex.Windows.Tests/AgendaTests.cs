namespace TalneNex.Windows.Tests;

public class AgendaTests : UserData
{
    const string Bad = "Ingresá nombre e ID de 9 dígitos.";

    [Fact]
    public void SavedPeerReplacesTheSameCodeAndBadPeersAreRefused()
    {
        var store = new AgendaStore(Dir);
        store.SavePeer(new SavedPeer("Oficina", "123456789", ""));
        store.SavePeer(new SavedPeer("Casa", "987654321", ""));
        store.SavePeer(new SavedPeer("Oficina nueva", "123456789", "") { Unattended = true });
        Assert.Equal(["987654321:Casa", "123456789:Oficina nueva"], store.Load().Peers.Select(p => p.Code + ":" + p.Name));
        Assert.Equal(Bad, Assert.Throws<ArgumentException>(() => store.SavePeer(new SavedPeer("X", "12345678a", ""))).Message);
        Assert.Equal(Bad, Assert.Throws<ArgumentException>(() => store.SavePeer(new SavedPeer(" ", "111111111", ""))).Message);
        Assert.Equal(2, store.Load().Peers.Count);
    }

    [Fact]
    public void GroupsAreCreatedRenamedRefusedAndRemovedKeepingTheirPeers()
    {
        var store = new AgendaStore(Dir);
        var group = store.CreateGroup("  Oficina ");
        Assert.Equal("Oficina", group.Name);
        store.RenameGroup(group.Id, "Clientes");
        Assert.Equal("Ya existe un grupo con ese nombre.", Assert.Throws<ArgumentException>(() => store.CreateGroup("CLIENTES")).Message);
        Assert.Equal("Ingresá un nombre de grupo de hasta 60 caracteres.", Assert.Throws<ArgumentException>(() => store.CreateGroup("  ")).Message);
        store.SavePeer(new SavedPeer("Caja", "123456789", "") { GroupId = group.Id });
        Assert.Equal("Clientes", Assert.Single(store.Load().Groups).Name);
        store.RemoveGroup(group.Id);
        var data = store.Load();
        Assert.Empty(data.Groups);
        Assert.Null(Assert.Single(data.Peers).GroupId);
        Assert.Equal("El grupo ya no existe. Elegí otro grupo.", Assert.Throws<ArgumentException>(() => store.SavePeer(new SavedPeer("Caja", "123456789", "") { GroupId = group.Id })).Message);
    }

    [Fact]
    public void AConnectionIsRecordedOncePerSessionAndKeepsItsFirstEnd()
    {
        var store = new AgendaStore(Dir);
        store.RecordConnection("s1", "123456789", " Caja ", true);
        store.RecordConnection("s1", "123456789", "Otra", false);
        Assert.Throws<ArgumentException>(() => store.RecordConnection("s2", "123", null, false));
        store.EndConnection("s1");
        var ended = Assert.Single(store.Load().History).EndedAt;
        Thread.Sleep(20);
        store.EndConnection("s1");
        var data = store.Load();
        var visit = Assert.Single(data.History);
        Assert.True(visit is { Name: "Caja", Unattended: true } && ended is not null && visit.EndedAt == ended);
        Assert.Equal("Caja", Assert.Single(data.Peers).Name);
    }

    [Fact]
    public void ALegacyListIsReadAndLeftInPlace()
    {
        File.WriteAllBytes(Path.Combine(Dir, "equipos.dat"), Protect("""[{"Name":"Caja","Code":"123456789","Password":""}]"""));
        Assert.Equal("Caja", Assert.Single(new AgendaStore(Dir).Load().Peers).Name);
        Assert.False(File.Exists(Path.Combine(Dir, "agenda.dat")));
        File.WriteAllBytes(Path.Combine(Dir, "equipos.dat"), Protect("null"));
        Assert.Throws<InvalidDataException>(() => new AgendaStore(Dir).Load());
    }

    [Fact]
    public void OutgoingHistoryRecordsOnlyAnExpectedVisitOnceAndClosesIt()
    {
        var store = new AgendaStore(Dir);
        var history = new OutgoingConnectionHistory(store);
        history.Connected("s0", "Nadie");
        Assert.Empty(store.Load().History);
        history.Expect("123456789", false);
        history.Connected("s1", "Caja");
        history.Connected("s1", "Caja");
        history.Reset();
        Assert.NotNull(Assert.Single(store.Load().History).EndedAt);
        history.Expect("987654321", false);
        history.Reset();
        history.Connected("s2", "Casa");
        Assert.Single(store.Load().History);
    }
}

using TalneNex.Shared;
namespace TalneNex.Tests;

public class GameTests
{
    static GameRules Play(string kind, string ids, char sep = ' ') { var g = GameRules.Create(kind); foreach (var id in ids.Split(sep)) g.Move(g.Turn, id); return g; }
    // Chess moves written as e2e4 or h7h8n become the game's "52-36" or "15-7-n" ids.
    static string Chess(string moves) => string.Join(' ', moves.Split(' ').Select(m => $"{Sq(m[..2])}-{Sq(m[2..4])}" + (m.Length > 4 ? "-" + m[4] : "")));
    static int Sq(string s) => (8 - (s[1] - '0')) * 8 + s[0] - 'a';
    static string[] Ids(GameRules g) => g.Actions(g.Turn).Select(a => a.Id).ToArray();

    [Fact]
    public void GridGamesDropWinAndRefuseIllegalMoves()
    {
        var t = Play("Ta-te-ti", "0 3 1 4 2");
        Assert.True(t.Finished); Assert.Equal("Gana jugador 1.", t.Status); Assert.Equal(["X", "X", "X", "O", "O", "", "", "", ""], t.Board(0));
        var g = Play("Ta-te-ti", "4");
        Assert.Equal("Jugada no permitida.", Assert.Throws<InvalidOperationException>(() => g.Move(1, "4")).Message);
        Assert.Throws<InvalidOperationException>(() => g.Move(0, "0"));
        Assert.Throws<InvalidOperationException>(() => t.Move(1, "5"));
        var c = Play("Conecta 4", "3 3");
        Assert.Equal("🔴", c.Board(0)[38]); Assert.Equal("🟡", c.Board(0)[31]);
        c = Play("Conecta 4", "0 1 0 1 0 1 0");
        Assert.Equal("Gana jugador 1.", c.Status); Assert.Empty(c.Actions(1));
    }

    [Fact]
    public void ChessSpecialMovesMateAndStalemate()
    {
        var g = Play("Ajedrez", Chess("e2e4 e7e5 g1f3 b8c6 f1c4 f8c5 e1g1"));
        Assert.Equal("♔", g.Board(0)[Sq("g1")]); Assert.Equal("♖", g.Board(0)[Sq("f1")]); Assert.Equal("", g.Board(0)[Sq("h1")]);
        g = Play("Ajedrez", Chess("e2e4 a7a6 e4e5 d7d5 e5d6"));
        Assert.Equal("♙", g.Board(0)[Sq("d6")]); Assert.Equal("", g.Board(0)[Sq("d5")]);
        g = Play("Ajedrez", Chess("h2h4 g7g5 h4g5 h7h6 g5h6 g8f6 h6h7 h8g8"));
        Assert.Equal(["15-7-q", "15-7-r", "15-7-b", "15-7-n"], Ids(g).Where(a => a.StartsWith("15-7-")));
        g.Move(0, "15-7-n"); Assert.Equal("♘", g.Board(0)[Sq("h8")]);
        g = Play("Ajedrez", Chess("f2f3 e7e5 g2g4 d8h4"));
        Assert.True(g.Finished); Assert.Equal("Gana jugador 2.", g.Status);
        g = Play("Ajedrez", Chess("e2e3 a7a5 d1h5 a8a6 h5a5 h7h5 h2h4 a6h6 a5c7 f7f6 c7d7 e8f7 d7b7 d8d3 b7b8 d3h7 b8c8 f7g6 c8e6"));
        Assert.True(g.Finished); Assert.Equal("Empate.", g.Status);
    }

    [Fact]
    public void DraughtsCaptureIsCompulsoryChainsAndCrowns()
    {
        var g = Play("Damas", "44-37 19-28");
        Assert.Equal(["37-19"], Ids(g));
        g = Play("Damas", "44-37 19-28 37-19 12-26 42-33 5-12 33-19");
        Assert.Equal(0, g.Turn); Assert.Equal(["19-5"], Ids(g)); Assert.Equal("", g.Board(0)[26]);
        g.Move(0, "19-5");
        Assert.Equal("♔", g.Board(0)[5]); Assert.Equal("", g.Board(0)[12]); Assert.Equal(1, g.Turn);
    }

    // Trick order from the rules, high to low; a bare number stands for every suit.
    static readonly string[] Order = ["1 de espadas", "1 de bastos", "7 de espadas", "7 de oros", "3", "2", "1 de copas|1 de oros", "12", "11", "10", "7 de copas|7 de bastos", "6", "5", "4"];
    static int Rank(string card) => Array.FindIndex(Order, o => o.Split('|').Any(x => card == x || card.StartsWith(x + " ")));
    static int Envido(string[] h)
    {
        static int V(string c) => int.Parse(c.Split(' ')[0]) is var n && n < 10 ? n : 0;
        return h.SelectMany(a => h.Where(b => b != a && b.Split(' ')[2] == a.Split(' ')[2]).Select(b => 20 + V(a) + V(b))).DefaultIfEmpty(h.Max(V)).Max();
    }
    static string Card(GameRules g, string name) => g.Actions(g.Turn).Single(a => a.Label == name).Id;
    // Pairs of a card of player 1 and one of player 2 that tie, or that do not.
    static (string A, string B)[] Pairs(GameRules g, bool tied) => g.Hand(0).SelectMany(a => g.Hand(1).Where(b => Rank(a) == Rank(b) == tied).Select(b => (a, b))).ToArray();

    [Fact]
    public void TrucoTricksEnvidoTrucoAndMazo()
    {
        for (int i = 0; i < 20; i++)
        {
            var g = GameRules.Create("Truco argentino"); string a = g.Hand(0)[0], b = g.Hand(1)[2];
            Assert.Equal(0, g.Turn); Assert.Empty(g.Actions(1)); Assert.Equal(3, g.Hand(1).Length);
            g.Move(0, Card(g, a)); Assert.Equal(1, g.Turn); Assert.DoesNotContain(a, g.Hand(0));
            g.Move(1, Card(g, b));
            int w = Rank(a) == Rank(b) ? -1 : Rank(a) < Rank(b) ? 0 : 1;
            Assert.StartsWith(w < 0 ? "Baza parda." : $"Jugador {w + 1} gana la baza.", g.Status);
            Assert.Equal([a, "", "", b, "", ""], g.Board(0)); Assert.Equal(w < 0 ? 0 : w, g.Turn);
            Assert.DoesNotContain("envido", Ids(g));

            g = GameRules.Create("Truco argentino"); int p0 = Envido(g.Hand(0)), p1 = Envido(g.Hand(1)), e = p0 >= p1 ? 1 : 2;
            g.Move(0, "envido"); Assert.Equal(1, g.Turn); Assert.Equal(["quiero", "no quiero", "envido", "real envido", "falta envido"], Ids(g));
            g.Move(1, "quiero");
            Assert.Equal($"Envido: jugador 1 tiene {p0}, jugador 2 tiene {p1}; +2 para jugador {e}. Puntos: {(e == 1 ? 2 : 0)} a {(e == 2 ? 2 : 0)}.", g.Status);
            Assert.Equal(0, g.Turn); Assert.DoesNotContain("envido", Ids(g));
        }
        // Raised envido refused: the caller gets the bets accepted before the last (2 + 2).
        var r = Play("Truco argentino", "envido,envido,real envido", ',');
        Assert.Equal(["quiero", "no quiero", "falta envido"], Ids(r)); r.Move(1, "no quiero"); Assert.EndsWith("+4 para jugador 1. Puntos: 4 a 0.", r.Status);
        var t = Play("Truco argentino", "truco,no quiero", ',');
        Assert.Equal("Truco no querido: +1 para jugador 1. Puntos: 1 a 0.", t.Status); Assert.Equal(1, t.Turn); Assert.Equal(3, t.Hand(0).Length);
        // Only the one who accepted may raise; a raise in answer accepts the call before it.
        t = Play("Truco argentino", "truco quiero");
        Assert.DoesNotContain("retruco", Ids(t)); Assert.DoesNotContain("envido", Ids(t));
        t = Play("Truco argentino", "truco,retruco,no quiero", ',');
        Assert.StartsWith("Retruco no querido: +2 para jugador 2.", t.Status);
        var m = Play("Truco argentino", "mazo");
        Assert.Equal("Jugador 1 se fue al mazo: +1 para jugador 2. Puntos: 0 a 1.", m.Status); Assert.Equal(1, m.Turn);
        m.Move(1, "truco"); m.Move(0, "quiero"); m.Move(1, "mazo"); Assert.EndsWith("+2 para jugador 1. Puntos: 2 a 1.", m.Status);
        // A tied first trick (parda) is decided by the second.
        var p = Enumerable.Range(0, 200).Select(_ => GameRules.Create("Truco argentino")).First(x => Pairs(x, true).Length > 0);
        var (t0, t1) = Pairs(p, true)[0]; p.Move(0, Card(p, t0)); p.Move(1, Card(p, t1));
        Assert.StartsWith("Baza parda.", p.Status); Assert.Equal(0, p.Turn);
        var (s0, s1) = Pairs(p, false)[0]; p.Move(0, Card(p, s0)); p.Move(1, Card(p, s1));
        int h = Rank(s0) < Rank(s1) ? 1 : 2;
        Assert.Equal($"Jugador {h} gana la mano: +1. Puntos: {(h == 1 ? 1 : 0)} a {(h == 2 ? 1 : 0)}.", p.Status);
    }
}

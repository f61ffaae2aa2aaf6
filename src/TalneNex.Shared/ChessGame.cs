/*
 * Implements chess on a 64-char board, where index 0 is the top-left square, uppercase letters are
 * side 0 (white) and '.' is empty. Pseudo generates moves as "from-to" or "from-to-piece" strings.
 * Legal drops any move whose After board leaves the mover in check. Apply commits a move, updates
 * castling rights, the en passant square and the quiet-move counter, then ends the game on mate,
 * stalemate, repetition, the 50-move rule or insufficient material.
 */
namespace TalneNex.Shared;

public sealed class ChessGame : GameRules
{
    public override int Columns => 8;
    public override string Rules => "Ajedrez sin reloj: blancas empiezan. Incluye jaque, mate, ahogado, enroque, captura al paso y elección de promoción. Tablas automáticas por triple repetición, 50 movimientos sin captura/peón o material básico insuficiente.";
    private char[] _board = "rnbqkbnrpppppppp................................PPPPPPPPRNBQKBNR".ToCharArray();
    /// <summary>
    /// _rights bits: 1 = white kingside, 2 = white queenside, 4 = black kingside, 8 = black
    /// queenside. _ep is the square a pawn just skipped, or -1. _quiet counts half-moves since the
    /// last pawn move or capture.
    /// </summary>
    private int _rights = 15, _ep = -1, _quiet;
    /// <summary>
    /// Counts how often each position key from Remember has occurred, so triple repetition can be
    /// detected.
    /// </summary>
    private readonly Dictionary<string, int> _seen = new();
    /// <summary>
    /// Records the starting position as its first occurrence.
    /// </summary>
    public ChessGame() => Remember();
    public override string[] Board(int player) => _board.Select(p => p switch { 'K' => "♔", 'Q' => "♕", 'R' => "♖", 'B' => "♗", 'N' => "♘", 'P' => "♙", 'k' => "♚", 'q' => "♛", 'r' => "♜", 'b' => "♝", 'n' => "♞", 'p' => "♟", _ => "" }).ToArray();
    /// <summary>
    /// Returns -1 for empty, 0 for uppercase and 1 for lowercase pieces.
    /// </summary>
    private static int Side(char p) => p == '.' ? -1 : char.IsUpper(p) ? 0 : 1;
    /// <summary>
    /// Tests every piece of side `by` against `square` by its row and file offset. The knight test
    /// |dr|*|df|==2 matches only the (1,2) and (2,1) jumps. Sliders then walk the ray from the
    /// attacker and fail at the first occupied square.
    /// </summary>
    private static bool Attacked(char[] b, int square, int by)
    {
        for (int s = 0; s < 64; s++) if (Side(b[s]) == by)
        {
            int dr = square / 8 - s / 8, df = square % 8 - s % 8; char p = char.ToLowerInvariant(b[s]);
            // White pawns attack one row up (dr -1), black pawns one row down.
            if (p == 'p' && dr == (by == 0 ? -1 : 1) && Math.Abs(df) == 1) return true;
            if (p == 'n' && Math.Abs(dr) * Math.Abs(df) == 2) return true;
            if (p == 'k' && Math.Max(Math.Abs(dr), Math.Abs(df)) == 1) return true;
            if ((p == 'b' || p == 'q') && Math.Abs(dr) == Math.Abs(df) && dr != 0 || (p == 'q' || p == 'r') && (dr == 0 ^ df == 0))
            {
                int r = s / 8 + Math.Sign(dr), f = s % 8 + Math.Sign(df); bool blocked = false;
                while (r != square / 8 || f != square % 8) { if (b[r * 8 + f] != '.') { blocked = true; break; } r += Math.Sign(dr); f += Math.Sign(df); }
                if (!blocked) return true;
            }
        }
        return false;
    }
    /// <summary>
    /// A side with no king on the board counts as in check.
    /// </summary>
    static bool Check(char[] b, int side) { int k = Array.IndexOf(b, side == 0 ? 'K' : 'k'); return k < 0 || Attacked(b, k, 1 - side); }
    private IEnumerable<string> Pseudo()
    {
        for (int i = 0; i < 64; i++) if (Side(_board[i]) == Turn)
        {
            char p = char.ToLowerInvariant(_board[i]); int r = i / 8, f = i % 8; var targets = new List<int>();
            if (p == 'p')
            {
                int d = Turn == 0 ? -1 : 1;
                // The double step is added only from the start row and only when the single step
                // is also empty.
                if (r + d is >= 0 and < 8 && _board[(r + d) * 8 + f] == '.') { targets.Add((r + d) * 8 + f); if (r == (Turn == 0 ? 6 : 1) && _board[(r + 2 * d) * 8 + f] == '.') targets.Add((r + 2 * d) * 8 + f); }
                foreach (int c in new[] { f - 1, f + 1 }) if (c is >= 0 and < 8 && r + d is >= 0 and < 8 && (Side(_board[(r + d) * 8 + c]) == 1 - Turn || (r + d) * 8 + c == _ep)) targets.Add((r + d) * 8 + c);
            }
            else foreach (var (dr, df) in p == 'n' ? new[] { (-2, -1), (-2, 1), (-1, -2), (-1, 2), (1, -2), (1, 2), (2, -1), (2, 1) } : p == 'b' ? new[] { (-1, -1), (-1, 1), (1, -1), (1, 1) } : p == 'r' ? new[] { (-1, 0), (1, 0), (0, -1), (0, 1) } : new[] { (-1, -1), (-1, 1), (1, -1), (1, 1), (-1, 0), (1, 0), (0, -1), (0, 1) })
            {
                int rr = r + dr, ff = f + df;
                // King and knight stop after one step; the king reuses the queen's eight
                // directions.
                while (rr is >= 0 and < 8 && ff is >= 0 and < 8) { int t = rr * 8 + ff; if (Side(_board[t]) == Turn) break; targets.Add(t); if (_board[t] != '.' || p is 'k' or 'n') break; rr += dr; ff += df; }
            }
            // Castling needs the king on its home square, not in check, with the right still held,
            // the rook in the corner, and empty, unattacked squares it passes; whether the landing
            // square is safe is left to Legal.
            if (p == 'k' && i == (Turn == 0 ? 60 : 4) && !Check(_board, Turn))
            {
                int bit = Turn == 0 ? 0 : 2; char rook = Turn == 0 ? 'R' : 'r';
                if ((_rights & (1 << bit)) != 0 && _board[i + 3] == rook && _board[i + 1] == '.' && _board[i + 2] == '.' && !Attacked(_board, i + 1, 1 - Turn) && !Attacked(_board, i + 2, 1 - Turn)) targets.Add(i + 2);
                if ((_rights & (2 << bit)) != 0 && _board[i - 4] == rook && _board[i - 1] == '.' && _board[i - 2] == '.' && _board[i - 3] == '.' && !Attacked(_board, i - 1, 1 - Turn) && !Attacked(_board, i - 2, 1 - Turn)) targets.Add(i - 2);
            }
            // Moves that capture a king are never produced, and a pawn reaching the last row
            // yields four moves, one per promotion piece.
            foreach (int to in targets) if (char.ToLowerInvariant(_board[to]) != 'k') if (p == 'p' && (to / 8 == 0 || to / 8 == 7)) foreach (char promo in "qrbn") yield return $"{i}-{to}-{promo}"; else yield return $"{i}-{to}";
        }
    }
    private char[] After(string action)
    {
        // Works on a clone so that Legal can try moves without touching _board.
        string[] p = action.Split('-'); int from = int.Parse(p[0]), to = int.Parse(p[1]); char piece = _board[from]; var b = (char[])_board.Clone();
        // En passant removes the pawn on the mover's starting row at the target file.
        if (char.ToLowerInvariant(piece) == 'p' && to == _ep && b[to] == '.' && from % 8 != to % 8) b[from / 8 * 8 + to % 8] = '.';
        b[to] = piece; b[from] = '.'; if (p.Length == 3) b[to] = Turn == 0 ? char.ToUpperInvariant(p[2][0]) : p[2][0];
        if (char.ToLowerInvariant(piece) == 'k' && Math.Abs(to - from) == 2)
        { int rook = to > from ? from + 3 : from - 4; b[(from + to) / 2] = b[rook]; b[rook] = '.'; }
        return b;
    }
    private string[] Legal() => Pseudo().Where(a => !Check(After(a), Turn)).ToArray();
    public override GameAction[] Actions(int player) => !Finished && player == Turn ? Legal().Select(a => { string[] p = a.Split('-'); return new GameAction(a, $"{DraughtsGame.Square(int.Parse(p[0]))} → {DraughtsGame.Square(int.Parse(p[1]))}" + (p.Length == 3 ? $" = {p[2].ToUpperInvariant()}" : "")); }).ToArray() : [];
    protected override void Apply(int player, string action)
    {
        // _quiet is computed before the move so the capture test sees the original target square.
        string[] p = action.Split('-'); int from = int.Parse(p[0]), to = int.Parse(p[1]); char piece = _board[from]; _quiet = char.ToLowerInvariant(piece) == 'p' || _board[to] != '.' ? 0 : _quiet + 1;
        _board = After(action);
        if (piece == 'K') _rights &= ~3; if (piece == 'k') _rights &= ~12;
        // Moving from or capturing on a rook's corner square clears that corner's castling right.
        foreach (var (square, bit) in new[] { (63, 1), (56, 2), (7, 4), (0, 8) }) if (from == square || to == square) _rights &= ~bit;
        _ep = char.ToLowerInvariant(piece) == 'p' && Math.Abs(to - from) == 16 ? (from + to) / 2 : -1; Turn = 1 - Turn;
        string[] moves = Legal(); bool check = Check(_board, Turn);
        // With no legal moves, a checked side loses and anything else is stalemate, reported as
        // Win(-1).
        if (moves.Length == 0) { Win(check ? player : -1); return; }
        if (Remember() >= 3 || _quiet >= 100 || Insufficient()) { Win(-1); return; }
        Status = check ? "Jaque." : "";
    }
    private bool Insufficient()
    {
        var pieces = Enumerable.Range(0, 64).Where(i => _board[i] != '.' && char.ToLowerInvariant(_board[i]) != 'k').ToArray();
        // True for kings only, one lone bishop or knight, or only bishops that all stand on
        // squares of one colour.
        return pieces.Length == 0 || pieces.Length == 1 && "bn".Contains(char.ToLowerInvariant(_board[pieces[0]])) || pieces.All(i => char.ToLowerInvariant(_board[i]) == 'b') && pieces.Select(i => (i / 8 + i % 8) % 2).Distinct().Count() == 1;
    }
    private int Remember()
    {
        // The en passant square goes into the key only if a pawn can actually take there, so
        // otherwise identical positions still match.
        int ep = _ep >= 0 && Legal().Any(a => int.Parse(a.Split('-')[1]) == _ep && char.ToLowerInvariant(_board[int.Parse(a.Split('-')[0])]) == 'p') ? _ep : -1;
        string key = new string(_board) + Turn + ":" + _rights + ":" + ep; return _seen[key] = _seen.GetValueOrDefault(key) + 1;
    }
}

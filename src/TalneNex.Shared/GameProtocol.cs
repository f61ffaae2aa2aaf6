/*
 * Holds the rules of several two-player games behind one abstract type. Create builds a rules
 * object from a name in Kinds. Callers read Board, Hand and Actions for a player, then pass a
 * chosen action id to Move. Move rejects any id not in that player's current Actions before the
 * subclass's Apply changes state. Turn, Finished and Status are shared state set by subclasses,
 * Resign and Win. GameView carries such a snapshot together with session and revision data.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace TalneNex.Shared;
public sealed record GameView(string SessionId,string GameId,string Kind,int Revision,string Phase,int Player,int Turn,int Rows,int Columns,string[]Board,string[]Hand,GameAction[]Actions,string Status,string Rules);
public abstract class GameRules
{
    public static readonly string[] Kinds=["Ta-te-ti","Conecta 4","Ajedrez","Damas","Truco argentino"];
    /// <summary>
    /// Unknown names throw; the two grid games share one class, switched by the connect flag.
    /// </summary>
    public static GameRules Create(string kind)=>kind switch{"Ta-te-ti"=>new GridGame(false),"Conecta 4"=>new GridGame(true),"Ajedrez"=>new ChessGame(),"Damas"=>new DraughtsGame(),"Truco argentino"=>new TrucoGame(),_=>throw new ArgumentException("Juego desconocido.")};
    public abstract string Rules{get;}public abstract int Columns{get;}
    public int Turn{get;protected set;}public bool Finished{get;protected set;}public string Status{get;protected set;}="";
    public abstract string[]Board(int player);public virtual string[]Hand(int player)=>[];public abstract GameAction[]Actions(int player);
    public void Move(int player,string action){if(Finished||!Actions(player).Any(x=>x.Id==action))throw new InvalidOperationException("Jugada no permitida.");Apply(player,action);}
    /// <summary>
    /// The winner is the other player: player 0 resigning reports jugador 2, and player 1 reports
    /// jugador 1.
    /// </summary>
    public void Resign(int player){Finished=true;Status=$"Jugador {player+1} abandonó. Gana jugador {2-player}.";}
    /// <summary>
    /// A negative player marks a draw.
    /// </summary>
    protected abstract void Apply(int player,string action);protected void Win(int player){Finished=true;Status=player<0?"Empate.":$"Gana jugador {player+1}.";}
}
public sealed class GridGame(bool connect):GameRules
{
    /// <summary>
    /// -1 marks an empty cell, otherwise the owner's player index; 42 cells are 6 rows of 7, and 9
    /// cells are 3 by 3.
    /// </summary>
    private readonly int[]_board=Enumerable.Repeat(-1,connect?42:9).ToArray();
    public override int Columns=>connect?7:3;public override string Rules=>connect?"Conectá cuatro fichas en horizontal, vertical o diagonal. Elegí una columna.":"Alineá tres marcas en horizontal, vertical o diagonal. Jugador 1: X; jugador 2: O.";
    public override string[]Board(int player)=>_board.Select(x=>x<0?"":connect?(x==0?"🔴":"🟡"):(x==0?"X":"O")).ToArray();
    /// <summary>
    /// In Conecta 4 the ids 0–6 are top-row cells, so a column is offered only while its top cell
    /// is empty.
    /// </summary>
    public override GameAction[]Actions(int player)=>!Finished&&player==Turn?Enumerable.Range(0,connect?7:9).Where(x=>_board[x]<0).Select(x=>new GameAction(x.ToString(),connect?$"Columna {x+1}":$"Casilla {x+1}")).ToArray():[];
    protected override void Apply(int player,string action)
    {
        int i=int.Parse(action);int rows=_board.Length/Columns;
        // Drops the piece from the chosen top cell, one row at a time, while the cell below is
        // empty.
        if(connect)while(i+Columns<_board.Length&&_board[i+Columns]<0)i+=Columns;
        _board[i]=player;
        // Counts the placed mark plus same-owner runs both ways along four lines; e.g. Ta-te-ti
        // cell 4 (row 1, column 1) with the same mark on 0 and 8 gives 3 on the diagonal.
        foreach(var(dr,dc)in new[]{(0,1),(1,0),(1,1),(1,-1)}){int count=1;foreach(var sign in new[]{-1,1})for(int r=i/Columns+dr*sign,c=i%Columns+dc*sign;r>=0&&r<rows&&c>=0&&c<Columns&&_board[r*Columns+c]==player;r+=dr*sign,c+=dc*sign)count++;if(count>=(connect?4:3)){Win(player);return;}}
        if(_board.All(x=>x>=0))Win(-1);else Turn=1-Turn;
    }
}
public sealed class DraughtsGame:GameRules
{
    /// <summary>
    /// Board values are 1/2 for a white man/king and -1/-2 for black; _chain is the square of a
    /// piece mid-capture or -1; _quiet counts plies; _seen counts positions.
    /// </summary>
    private readonly int[]_board=new int[64];private int _chain=-1,_quiet;private readonly Dictionary<string,int>_seen=[];
    /// <summary>
    /// Pieces fill dark squares (row plus column odd): rows 0–2 black, rows 5–7 white; the start
    /// position is recorded once.
    /// </summary>
    public DraughtsGame(){for(int i=0;i<64;i++)if((i/8+i%8)%2==1)_board[i]=i/8<3?-1:i/8>4?1:0;Remember();}
    public override int Columns=>8;public override string Rules=>"Damas inglesas: blancas empiezan; captura obligatoria y encadenada, peones hacia delante, damas de un paso. Coronación termina el turno. Empate a tres repeticiones o 40 jugadas por lado sin avance de peón ni captura.";
    public override string[]Board(int player)=>_board.Select(p=>p switch{1=>"○",2=>"♔",-1=>"●",-2=>"♚",_=>""}).ToArray();
    private List<(int From,int Dest,int Capture)>Moves()
    {
        var quiet=new List<(int,int,int)>();var jumps=new List<(int,int,int)>();int side=Turn==0?1:-1;
        // While a capture chain is open, only the chaining piece may move, and it has no quiet
        // moves.
        for(int i=0;i<64;i++){if(Math.Sign(_board[i])!=side||_chain>=0&&_chain!=i)continue;
            // Men move only toward the opponent (white toward row 0); kings use all four
            // diagonals.
            foreach(int dr in new[]{-1,1})foreach(int dc in new[]{-1,1}){if(Math.Abs(_board[i])==1&&dr!=-side)continue;int r=i/8+dr,c=i%8+dc;if(r<0||r>7||c<0||c>7)continue;int j=r*8+c;
                if(_board[j]==0&&_chain<0)quiet.Add((i,j,-1));
                int r2=r+dr,c2=c+dc;if(Math.Sign(_board[j])==-side&&r2>=0&&r2<8&&c2>=0&&c2<8&&_board[r2*8+c2]==0)jumps.Add((i,r2*8+c2,j));}}
        // Any available capture makes every quiet move illegal.
        return jumps.Count>0?jumps:quiet;
    }
    public override GameAction[]Actions(int player)=>!Finished&&player==Turn?Moves().Select(m=>new GameAction($"{m.From}-{m.Dest}",Square(m.From)+" → "+Square(m.Dest))).ToArray():[];
    /// <summary>
    /// Index 0 gives a8 and index 63 gives h1.
    /// </summary>
    public static string Square(int i)=>$"{(char)('a'+i%8)}{8-i/8}";
    protected override void Apply(int player,string action)
    {
        var m=Moves().Single(x=>$"{x.From}-{x.Dest}"==action);int piece=_board[m.From];_board[m.From]=0;_board[m.Dest]=piece;if(m.Capture>=0)_board[m.Capture]=0;
        // 80 plies is 40 moves per side.
        _quiet=m.Capture>=0||Math.Abs(piece)==1?0:_quiet+1;
        bool crowned=Math.Abs(piece)==1&&(m.Dest/8==0||m.Dest/8==7);if(crowned)_board[m.Dest]=piece*2;
        _chain=m.Capture>=0&&!crowned?m.Dest:-1;
        // The same player keeps the turn while the landed piece can capture again.
        if(_chain>=0&&Moves().Any(x=>x.Capture>=0)){Status="Continuá la captura con la misma ficha.";return;}
        _chain=-1;Turn=1-Turn;Status="";
        // Moves now lists the opponent's options, so having none means the mover wins.
        if(Moves().Count==0)Win(player);else if(Remember()>=3||_quiet>=80)Win(-1);
    }
    private int Remember(){string key=string.Join(',',_board)+Turn;return _seen[key]=(_seen.GetValueOrDefault(key)+1);}
}

namespace TalneNex.Shared;
public sealed class TrucoGame:GameRules
{
    /// <summary>
    /// Cards are 0 to 39: suit card/10 (espadas, bastos, oros, copas), numbers 1–7 then 10–12. _played holds the
    /// card of player p in trick t at p*3+t, -1 when none; _tricks holds each finished trick's winner, -1 for parda.
    /// _truco is the accepted value (1 when none), _trucoCall a pending call's value (0 when none).
    /// </summary>
    private static readonly string[]Suits=["espadas","bastos","oros","copas"],Envidos=["envido","real envido","falta envido"],Trucos=["truco","retruco","vale cuatro"];
    private readonly Random _random=new();private readonly int[]_score=new int[2],_played=new int[6];private readonly int[][]_dealt=new int[2][];private readonly List<int>[]_hands=[[],[]];
    private readonly List<int>_tricks=[];private readonly List<string>_envido=[];private int _mano,_lead,_toPlay,_truco,_trucoOwner,_trucoCall,_trucoCaller,_envidoCaller;private bool _envidoDone;
    public TrucoGame(){Deal();Status="Puntos: 0 a 0.";}
    public override int Columns=>3;public override string Rules=>"Truco argentino para dos, sin flor, a 30 puntos. Envido, real envido y falta envido en la primera baza; truco, retruco y vale cuatro; quien se va al mazo le da la mano al rival.";
    public override string[]Board(int player)=>_played.Select(c=>c<0?"":Name(c)).ToArray();public override string[]Hand(int player)=>_hands[player].Select(Name).ToArray();
    private static int Number(int c)=>c%10<7?c%10+1:c%10+3;private static string Name(int c)=>$"{Number(c)} de {Suits[c/10]}";private static int Value(int c)=>Number(c)<10?Number(c):0;
    /// <summary>
    /// 14 for the 1 de espadas down to 1 for the 4s.
    /// </summary>
    private static int Power(int c)=>Number(c)switch{1=>c/10==0?14:c/10==1?13:8,7=>c/10==0?12:c/10==2?11:4,2=>9,3=>10,var n and>=10=>n-5,var n=>n-3};
    private static int Points(int[]h)=>h.SelectMany(a=>h.Where(b=>b>a&&b/10==a/10).Select(b=>20+Value(a)+Value(b))).DefaultIfEmpty(h.Max(Value)).Max();
    private int Bet(string call)=>call=="envido"?2:call=="real envido"?3:30-_score.Max();
    private static string Cap(string s)=>char.ToUpperInvariant(s[0])+s.Substring(1);private bool EnvidoPending=>_envido.Count>0&&!_envidoDone;
    private IEnumerable<string>Ids(int player)
    {
        // Envido is open during the first trick until a truco is accepted; a pending envido is answered before a pending truco.
        bool envido=_tricks.Count==0&&_envido.Count==0&&_truco==1;var raises=Envidos.Where(b=>_envido.Count==0||Array.IndexOf(Envidos,b)>Array.IndexOf(Envidos,_envido[^1])||b=="envido"&&_envido.Count==1&&_envido[0]=="envido");
        if(EnvidoPending)return["quiero","no quiero",..raises];
        if(_trucoCall>0)return["quiero","no quiero",.._trucoCall<4?[Trucos[_trucoCall-1]]:Array.Empty<string>(),..envido?raises:[]];
        return[.._hands[player].Select(c=>c.ToString()),..envido?raises:[],.._truco<4&&_trucoOwner!=1-player?[Trucos[_truco-1]]:Array.Empty<string>(),"mazo"];
    }
    public override GameAction[]Actions(int player)=>!Finished&&player==Turn?Ids(player).Select(x=>new GameAction(x,int.TryParse(x,out int c)?Name(c):x=="mazo"?"Irse al mazo":Cap(x))).ToArray():[];
    protected override void Apply(int player,string action)
    {
        if(Envidos.Contains(action)){_envido.Add(action);_envidoCaller=player;Say($"Jugador {player+1} canta {action}.");}
        else if(action is"quiero"or"no quiero"&&EnvidoPending)
        {
            _envidoDone=true;int[]p=[Points(_dealt[0]),Points(_dealt[1])];int w=p[0]==p[1]?_mano:p[0]>p[1]?0:1;
            if(action=="quiero"){int pts=_envido.Contains("falta envido")?Bet("falta envido"):_envido.Sum(Bet);Give(w,pts,$"Envido: jugador 1 tiene {p[0]}, jugador 2 tiene {p[1]}; +{pts} para jugador {w+1}.");}
            else{int pts=Math.Max(1,_envido.Take(_envido.Count-1).Sum(Bet));Give(_envidoCaller,pts,$"Envido no querido: +{pts} para jugador {_envidoCaller+1}.");}
        }
        else if(action=="quiero"){_truco=_trucoCall;_trucoOwner=player;_trucoCall=0;Say($"{Cap(Trucos[_truco-2])} querido.");}
        else if(action=="no quiero"){Give(_trucoCaller,_trucoCall-1,$"{Cap(Trucos[_trucoCall-2])} no querido: +{_trucoCall-1} para jugador {_trucoCaller+1}.");NextHand();}
        // A raise in answer to a pending call accepts that call first.
        else if(Trucos.Contains(action)){if(_trucoCall>0){_truco=_trucoCall;_trucoOwner=player;}_trucoCall=_truco+1;_trucoCaller=player;Say($"Jugador {player+1} canta {action}.");}
        else if(action=="mazo"){Give(1-player,_truco,$"Jugador {player+1} se fue al mazo: +{_truco} para jugador {2-player}.");NextHand();}
        else
        {
            int c=int.Parse(action),t=_tricks.Count;_hands[player].Remove(c);_played[player*3+t]=c;
            if(_played[(1-player)*3+t]<0){_toPlay=1-player;Say($"Jugador {player+1} juega {Name(c)}.");}
            else{int a=Power(_played[t]),b=Power(_played[3+t]),w=a==b?-1:a>b?0:1;_tricks.Add(w);_toPlay=_lead=w<0?_lead:w;int hand=Winner();
                if(hand>=0){Give(hand,_truco,$"Jugador {hand+1} gana la mano: +{_truco}.");NextHand();}else Say(w<0?"Baza parda.":$"Jugador {w+1} gana la baza.");}
        }
        Turn=EnvidoPending?1-_envidoCaller:_trucoCall>0?1-_trucoCaller:_toPlay;
    }
    /// <summary>
    /// Returns -1 while undecided. A tied first trick is decided by the next untied one, a later tie by the first,
    /// and three ties by the mano.
    /// </summary>
    private int Winner(){var r=_tricks;if(r.Count<2)return -1;if(r[0]<0){int w=r.Skip(1).Where(x=>x>=0).DefaultIfEmpty(-1).First();return w<0&&r.Count==3?_mano:w;}return r[1]==r[0]||r[1]<0?r[0]:r.Count<3?-1:r[2]<0?r[0]:r[2];}
    private void Say(string text)=>Status=$"{text} Puntos: {_score[0]} a {_score[1]}.";
    private void Give(int player,int points,string text){_score[player]+=points;Say(text);if(_score[player]<30)return;string said=Status;Win(player);Status=$"{said} {Status}";}
    private void NextHand(){if(Finished)return;_mano=1-_mano;Deal();}
    private void Deal()
    {
        var deck=Enumerable.Range(0,40).OrderBy(_=>_random.Next()).ToArray();for(int p=0;p<2;p++){_dealt[p]=deck.Skip(p*3).Take(3).ToArray();_hands[p].Clear();_hands[p].AddRange(_dealt[p]);}
        for(int i=0;i<6;i++)_played[i]=-1;_tricks.Clear();_envido.Clear();_envidoDone=false;_truco=1;_trucoOwner=-1;_trucoCall=0;_toPlay=_lead=_mano;
    }
}

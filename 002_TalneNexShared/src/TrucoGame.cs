namespace TalneNex.Shared;
// TEMPORARY placeholder: replaced by the real TrucoGame.
public sealed class TrucoGame:GameRules{public override int Columns=>3;public override string Rules=>"";public override string[]Board(int player)=>[];public override GameAction[]Actions(int player)=>[];protected override void Apply(int player,string action){}}

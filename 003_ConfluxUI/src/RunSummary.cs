/*
 * Turns the run state and one player into a flat RunSummary for display. It records where the run
 * ended and how long it lasted, the player's class, level, keystones and equipped relics with
 * tiers, and the run-wide kills, elites, damage, gold and reaction totals. TimeText formats whole
 * seconds as m:ss, or as h:mm:ss from one hour upward.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Conflux.Sim;
namespace Conflux.UI;
public sealed class RunSummary
{public string Where,Name,BuildLine;public IReadOnlyList<SkillNode> Keystones;public IReadOnlyList<(RelicId relic,int tier)> Equipment;
 public int Kills,Elites;public string DamageText;public int Gold,Reactions;public IReadOnlyList<(ReactedState state,int count)> ReactionCounts;
}
public static class RunSummaryModel
{
 static readonly CultureInfo C=CultureInfo.InvariantCulture;
 static IReadOnlyList<(RelicId,int)> EquipmentOf(RunPlayer member)
 {var o=new System.Collections.Generic.List<(RelicId,int)>();for(int i=0;i<member.Equipped.Length;i++)if(member.Equipped[i]!=RelicId.None)o.Add((member.Equipped[i],member.Tiers[i]));return o;}
 public static RunSummary From(RunState run,RunPlayer member,int tick,string name=null)
 {
  var reactions=new System.Collections.Generic.List<(ReactedState,int)>();
  // Only reaction types with a non-zero count are listed, and Reactions is their sum.
  foreach(ReactedState state in Enum.GetValues(typeof(ReactedState)))if(state!=ReactedState.None&&run.Stats.Reactions[(int)state]>0)reactions.Add((state,run.Stats.Reactions[(int)state]));
  return new RunSummary{
   Where="Floor "+run.Floor.ToString(C)+" · Room "+run.Room.ToString(C)+" · "+TimeText((float)((SimScalar)run.SurvivedTicks(tick)*Tuning.TickSeconds))+" survived",
   Name=name,BuildLine=$"{member.Class} · Level {member.Level.ToString(C)}",
   Keystones=member.Learned.Select(run.Tree.Get).Where(n=>n!=null&&n.Kind==NodeKind.Keystone).ToList(),
   Equipment=EquipmentOf(member),Kills=run.Stats.Kills.Sum(),Elites=run.Stats.ElitesKilled,
   DamageText=run.Stats.DamageDealt>=SimScalar.FromRaw(42949672960000L)?(run.Stats.DamageDealt/SimScalar.FromRaw(4294967296000L)).ToString("0.0",C)+ "k":run.Stats.DamageDealt.ToString("0",C),
   Gold=run.Stats.GoldEarned,Reactions=reactions.Sum(p=>p.Item2),ReactionCounts=reactions
  };
 }
 public static string TimeText(float seconds)
 {
  // Negative input shows as 0:00. For example, 3725 s gives h=1, m=2, s=5, shown as "1:02:05", and
  // 125 s gives "2:05".
  int total=Math.Max(0,(int)seconds),h=total/3600,m=total/60%60,s=total%60;
  return h>0?h.ToString(C)+":"+m.ToString("00",C)+":"+s.ToString("00",C):m.ToString(C)+":"+s.ToString("00",C);
 }
}

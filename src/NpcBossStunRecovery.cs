/*
 * Holds a boss stun configuration in which successive successful stuns shrink by a ratio sequence
 * down to a floor, plus an immutable proposal record of a stun extension.
 */
using System;
using System.Linq;

namespace LabScavs {
public readonly struct NpcBossStunSettings {
 public readonly float WindowSeconds,MinimumRatio;readonly float[]ratios;
 public NpcBossStunSettings(float windowSeconds,float[]sequence,float minimumRatio){WindowSeconds=windowSeconds;MinimumRatio=minimumRatio;ratios=sequence?.ToArray();}
 /// <summary>
 /// Valid requires the first ratio to be exactly 1 and later ratios never to increase, each within
 /// MinimumRatio..1.
 /// </summary>
 public bool Valid{get{if(!float.IsFinite(WindowSeconds)||WindowSeconds<=0||!float.IsFinite(MinimumRatio)||MinimumRatio<=0||MinimumRatio>1||ratios==null||ratios.Length==0||ratios[0]!=1)return false;
  for(int i=0;i<ratios.Length;i++)if(!float.IsFinite(ratios[i])||ratios[i]<MinimumRatio||ratios[i]>1||i>0&&ratios[i]>ratios[i-1])return false;return true;}}
 /// <summary>
 /// With ratios {1, 0.5, 0.25}, 0 successes give 1, 1 gives 0.5, and 5 clamp to the last entry,
 /// 0.25.
 /// </summary>
 public float Ratio(int successful)=>Math.Max(MinimumRatio,ratios[Math.Min(successful,ratios.Length-1)]);
}

public readonly struct NpcBossStunProposal {
 public readonly double BeforeEnd,ProposedEnd,At,WindowStart;public readonly float Ratio;public readonly int Epoch,SuccessfulBefore;
 internal readonly int Revision;internal readonly NpcBossStunPolicy Owner;
 internal NpcBossStunProposal(NpcBossStunPolicy owner,int revision,double before,double end,double at,double window,float ratio,int epoch,int count){Owner=owner;Revision=revision;BeforeEnd=before;ProposedEnd=end;At=at;WindowStart=window;Ratio=ratio;Epoch=epoch;SuccessfulBefore=count;}
 /// <summary>
 /// Counts as an extension only if the new end is later than both the previous end and the proposal
 /// time.
 /// </summary>
 public bool Extends=>ProposedEnd>BeforeEnd&&ProposedEnd>At;
}
}

/*
 * Loads the goblin NPC catalog from tuning JSON, rejects any catalog that breaks its fixed shape
 * or its per-role rules, and tracks a two-wave rally driven by health thresholds.
 * GoblinData.Current parses the file once and caches the result. Load runs the field checks in
 * sequence, then the elite/boss and chief-leap checks, and throws InvalidDataException at the
 * first failure. GoblinDefinition resolves per-unit overrides against the shared GoblinSkill
 * entries. GoblinRally receives health through Observe, is asked for a wave with Next, and is told
 * the outcome with Commit or Interrupt.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using Debug = UnityEngine.Debug;
namespace LabScavs { [Serializable] public sealed class GoblinDefinition {
 /// <summary>
 /// Several of these flags are not free tuning: Load requires each one to match exactly what the
 /// unit's role or id implies.
 /// </summary>
 public string id,name,role,formationRole,basicCue;public bool basicTelegraph,facePlayersOnSpawn,tarGroundFire,observedSegmentAim,landingShockWave;public float playerHeightScale;
public bool retinuePhases;public float[] retinueGuardColor,retinueRageColor;public BaseAttributes attributes;public float armor,magicDefense,radius,height,range,angle,attackInterval,windup,recovery,projectileSpeed,projectileRadius,minDistance,maxDistance;
public string[] skills;public bool elite;public float hideArmor;public float sweepGap,sweepTurn,skillRecovery,tarLockGap,healing,basicMagicDamage;public int sweepHits,tarShots,basicBurn;
public int scoutSummonCount,scoutSummonLimit;public GoblinCooldownOverride[] skillCooldownOverrides;public GoblinEliteCombo eliteCombo;public GoblinElderRitual elderRitual;public GoblinBossCombo bossCombo;
/// <summary>
/// A positive playerHeightScale sizes the body from the player's height, and the radius keeps its
/// authored ratio to height. Example: with player height H, an elite (scale 2) with height 2 and
/// radius 0.5 gets BodyHeight 2H and BodyRadius 0.5·2H/2 = 0.5H.
/// </summary>
public float BodyHeight=>playerHeightScale>0?CharacterMotion.BodyHeight*playerHeightScale:height;public float BodyRadius=>radius*BodyHeight/height;
/// <summary>
/// A null override array falls through to the shared skill cooldown; on duplicate ids the first
/// matching override wins.
/// </summary>
public float Cooldown(GoblinSkill skill)=>skillCooldownOverrides?.FirstOrDefault(o=>o.id==skill.id)?.seconds??skill.cooldown;
/// <summary>
/// Zero means "no override" for both values, so the skill's hits and maxLivingSummons apply; Load
/// keeps a nonzero override count between 1 and the override limit, which is at most 12.
/// </summary>
public int SummonCount(GoblinSkill skill)=>scoutSummonCount>0?scoutSummonCount:skill.hits;public int SummonLimit(GoblinSkill skill)=>scoutSummonLimit>0?scoutSummonLimit:skill.maxLivingSummons;
}
[Serializable] public sealed class GoblinSkill{public string id,name,icon,hitCue,statisticsId,shockWaveStatisticsId;public bool majorDanger,leavesGroundFire,reaimEachShot,separateSweepCues;public float shockWaveDelay,shockWaveRadius,shockWaveSpeed,shockWaveThickness,shockWaveAttackMultiplier,shockWavePreviewAlpha,groundFireDuration,groundFireTickSeconds;public int groundFireBurnStacks;public float cooldown,windup,recovery,minRange,range,agility,duration,armor,magicDefense,angle,attackMultiplier,interval,projectileSpeed,projectileRadius,radius,damage,burn,healing,stun,knockback,knockbackSpeed,retrySeconds,arcHeight,landingSearchStep,pathSampleStep;public int landingSearchRings;public float firstDelay,waveSpeed,waveThickness,gapDegrees;public int hits,maxLivingSummons,maxSummonCasts;public string summonUnit;public float[] thresholds;public DungeonGroup[] waves;}
[Serializable] public sealed class GoblinData{public int schemaVersion;public string notes;public GoblinDefinition[] units;public GoblinSkill[] skills;public GoblinDefinition Unit(string id)=>units.FirstOrDefault(u=>u.id==id);public GoblinSkill Skill(string id)=>skills.FirstOrDefault(u=>u.id==id);
/// <summary>
/// Parsed and validated on first access only; a failed load throws and leaves the cache empty, so
/// the next access tries again.
/// </summary>
static GoblinData current;public static GoblinData Current=>current??=Load(TuningJson.Read("goblin-npcs.json"));
public static GoblinData Load(string json){var d=JsonUtility.FromJson<GoblinData>(json);
 // The catalog shape is fixed: schema 10, exactly 9 units and 14 skills with unique ids. A null
 // parse result also fails here because d?.schemaVersion is then null.
 if(d?.schemaVersion!=10||d.units?.Length!=9||d.skills?.Length!=14||d.units.Select(u=>u.id).Distinct().Count()!=9||d.skills.Select(s=>s.id).Distinct().Count()!=14) throw new InvalidDataException("Invalid goblin catalog.");
 // Role decides scale (Chief 4, other elites 2, others 0), formation slot, telegraph, retinue
 // phases and tar fire, while specific ids decide segment aim and the landing shock wave. Every
 // listed skill must exist, attackInterval must cover windup plus recovery, and each cooldown
 // override must name a skill the unit actually has.
 foreach(var u in d.units)if(u.attributes==null||!float.IsFinite(u.radius)||u.radius<=0||!float.IsFinite(u.height)||u.height<u.radius*2||u.attackInterval<u.windup+u.recovery||!float.IsFinite(u.playerHeightScale)||u.playerHeightScale!=(u.role=="Chief"?4:u.elite?2:0)||u.formationRole!=(u.role=="Scout"?"Flank":u.role=="Archer"?"Crossfire":u.role=="Shaman"?"Rear":u.role=="Doctor"?"Healer":"Front")||u.basicTelegraph!=(u.role=="Chief")||u.retinuePhases!=(u.role=="Chief")||!u.facePlayersOnSpawn||u.basicCue!=(u.projectileSpeed>0?"Projectile":"Arc")||u.tarGroundFire!=(u.role=="Shaman")||u.observedSegmentAim!=(u.id=="goblin_archer"||u.id=="goblin_tar_priest")||u.landingShockWave!=(u.id=="goblin_brute")||u.skills==null||u.skills.Any(s=>d.Skill(s)==null)||u.basicMagicDamage<0||u.basicBurn<0||u.projectileRadius<0||u.projectileSpeed<0||u.scoutSummonCount<0||u.scoutSummonLimit<0||(u.scoutSummonCount>0||u.scoutSummonLimit>0)&&(!u.skills.Contains("npc_goblin_call_scouts")||u.scoutSummonCount<1||u.scoutSummonLimit<u.scoutSummonCount||u.scoutSummonLimit>12)||u.skillCooldownOverrides!=null&&u.skillCooldownOverrides.Any(o=>!u.skills.Contains(o.id)||!float.IsFinite(o.seconds)||o.seconds<=0)) throw new InvalidDataException("Invalid NPC: "+u.id);
 // Each phase colour needs exactly four components, each finite and within 0..1.
 foreach(var u in d.units.Where(u=>u.retinuePhases))if(new[]{u.retinueGuardColor,u.retinueRageColor}.Any(c=>c==null||c.Length!=4||c.Any(v=>!float.IsFinite(v)||v<0||v>1))) throw new InvalidDataException("Invalid chief phase colours.");
 // Re-aiming per shot belongs only to the two volleys, and split sweep cues only to the sweep.
 // Only tar fire may leave ground fire, and then it needs a positive duration, a positive tick no
 // longer than that duration, and positive burn stacks.
 var dangerIds=new[]{"npc_goblin_sweep","npc_goblin_volley","npc_goblin_tar_fire","npc_goblin_ritual","npc_goblin_cleave","npc_goblin_tar_volley","npc_goblin_leap_slam","npc_goblin_chief_leap"};if(d.skills.Any(s=>s.reaimEachShot!=(s.id=="npc_goblin_volley"||s.id=="npc_goblin_tar_volley")||s.separateSweepCues!=(s.id=="npc_goblin_sweep")))throw new InvalidDataException("Invalid staged NPC action classification.");foreach(var s in d.skills)if(s.leavesGroundFire!=(s.id=="npc_goblin_tar_fire")||s.leavesGroundFire&&(!float.IsFinite(s.groundFireDuration)||!float.IsFinite(s.groundFireTickSeconds)||s.groundFireDuration<=0||s.groundFireTickSeconds<=0||s.groundFireTickSeconds>s.groundFireDuration||s.groundFireBurnStacks<=0))throw new InvalidDataException("Invalid NPC persistent fire configuration: "+s.id);
 // majorDanger must equal membership in dangerIds exactly, so adding a dangerous skill means
 // editing that list too.
 if(d.skills.Any(s=>s.majorDanger!=dangerIds.Contains(s.id)))throw new InvalidDataException("Invalid NPC danger classification.");if(d.skills.Any(s=>s.hitCue!=(s.id=="npc_goblin_sweep"||s.id=="npc_goblin_cleave"?"Arc":s.id=="npc_goblin_leap_slam"||s.id=="npc_goblin_chief_leap"?"Impact":"None")))throw new InvalidDataException("Invalid NPC actual hit cue classification.");
 GoblinSkill summon=d.Skill("npc_goblin_call_scouts"),volley=d.Skill("npc_goblin_tar_volley");
 // The summoned unit must be a Scout. One cast may summon up to the living cap (at most 12), with
 // one or two casts allowed. The tar volley is locked to exactly three shots.
 if(summon==null||d.Unit(summon.summonUnit)?.role!="Scout"||summon.hits<1||summon.hits>summon.maxLivingSummons||summon.maxLivingSummons<1||summon.maxLivingSummons>12||summon.maxSummonCasts<1||summon.maxSummonCasts>2||summon.cooldown<=0||summon.windup<=0||volley==null||volley.hits!=3||volley.interval<=0||volley.projectileSpeed<=0||volley.projectileRadius<=0||volley.cooldown<=0)throw new InvalidDataException("Invalid goblin summon or volley.");
 // Thresholds are health fractions in (0,1) and must be strictly descending, e.g. 0.6 then 0.3,
 // because GoblinRally treats index 0 as the first wave. There must be one wave of 1 to 12 known
 // units per threshold.
 var rally=d.Skill("npc_goblin_rally");if(rally==null||rally.thresholds?.Length!=2||rally.thresholds.Any(t=>!float.IsFinite(t)||t<=0||t>=1)||rally.thresholds[0]<=rally.thresholds[1]||rally.waves?.Length!=2||rally.waves.Any(w=>w?.units==null||w.units.Length<1||w.units.Length>12||w.units.Any(u=>d.Unit(u)==null))||!float.IsFinite(rally.retrySeconds)||rally.retrySeconds<=0||!float.IsFinite(rally.windup)||rally.windup<=0)throw new InvalidDataException("Invalid goblin rally waves.");
 var leap=d.Skill("npc_goblin_leap_slam");
 // The landing wave's ring thickness may not exceed its radius.
 if(leap==null||new[]{leap.shockWaveDelay,leap.shockWaveRadius,leap.shockWaveSpeed,leap.shockWaveThickness,leap.shockWaveAttackMultiplier}.Any(v=>!float.IsFinite(v)||v<=0)||leap.shockWaveThickness>leap.shockWaveRadius)throw new InvalidDataException("Invalid brute post-landing wave configuration.");
 // Leap slam must appear on goblin_brute and on no other unit. The landing search is limited to 1
 // to 32 rings.
 if(leap==null||!float.IsFinite(leap.cooldown)||leap.cooldown<=0||!float.IsFinite(leap.range)||leap.range<=0||!float.IsFinite(leap.windup)||leap.windup<=0||!float.IsFinite(leap.duration)||leap.duration<=0||!float.IsFinite(leap.radius)||leap.radius<=0||!float.IsFinite(leap.attackMultiplier)||leap.attackMultiplier<=0||!float.IsFinite(leap.knockback)||leap.knockback<=0||!float.IsFinite(leap.knockbackSpeed)||leap.knockbackSpeed<=0||!float.IsFinite(leap.arcHeight)||leap.arcHeight<=0||!float.IsFinite(leap.landingSearchStep)||leap.landingSearchStep<=0||leap.landingSearchRings<1||leap.landingSearchRings>32||!float.IsFinite(leap.pathSampleStep)||leap.pathSampleStep<=0||d.units.Any(u=>u.skills.Contains(leap.id)!=(u.id=="goblin_brute")))throw new InvalidDataException("Invalid brute leap slam.");
 // Runs after the per-field checks above, because both helpers index skills and units by id
 // without re-checking what those checks already cover.
 ValidateEliteAndBossActions(d);ValidateChiefLeap(d);
 return d;}
static void ValidateEliteAndBossActions(GoblinData d){
 bool Positive(float[] values)=>values.All(v=>float.IsFinite(v)&&v>0);
 // Each special action block may be enabled only on its intended unit, and the elder wave skill
 // must belong to the elder alone.
 if(d.units.Any(u=>(u.eliteCombo?.enabled??false)!=(u.id=="goblin_brute"||u.id=="goblin_tar_priest")||(u.elderRitual?.enabled??false)!=(u.id=="goblin_elder")||(u.bossCombo?.enabled??false)!=(u.role=="Chief")||u.skills.Contains("npc_goblin_elder_wave")!=(u.id=="goblin_elder")))throw new InvalidDataException("Invalid elite/Boss action scope.");
 var brute=d.Unit("goblin_brute").eliteCombo;var priest=d.Unit("goblin_tar_priest").eliteCombo;var elder=d.Unit("goblin_elder").elderRitual;var chief=d.Unit("goblin_chief").bossCombo;var wave=d.Skill("npc_goblin_elder_wave");var channel=d.Skill("npc_goblin_ritual");
 // The brute's follow-up sweep may not start before the landing wave has fully expanded. Elder
 // heal ticks must fit inside the channel, and the first elder wave must come at least 0.5 s after
 // the ritual stun, with the last wave starting within the channel. The chief's recovery window
 // must stay within 1 to 1.5 s.
 if(!Positive(new[]{brute.minLeapDistance,brute.afterLandingSweepDelay,brute.recovery})||brute.minLeapDistance>d.Skill("npc_goblin_leap_slam").range||brute.afterLandingSweepDelay<leapWaveDuration(d.Skill("npc_goblin_leap_slam"))||!Positive(new[]{priest.routeSeparation,priest.volleyDelay})||priest.routeCandidateAngles<4||priest.routeCandidateAngles>24||!Positive(new[]{elder.channelSeconds,elder.healInterval})||elder.healTicks!=channel.hits||elder.healTicks*elder.healInterval>elder.channelSeconds||wave==null||!Positive(new[]{wave.firstDelay,wave.interval,wave.radius,wave.waveSpeed,wave.waveThickness,wave.gapDegrees,wave.damage})||string.IsNullOrWhiteSpace(wave.statisticsId)||wave.hits<1||wave.hits>3||wave.gapDegrees>=180||wave.waveThickness>wave.radius||wave.firstDelay<channel.stun+0.5f||wave.firstDelay+(wave.hits-1)*wave.interval>elder.channelSeconds||wave.cooldown!=0||!Positive(new[]{chief.reverseWindup,chief.reverseAttackMultiplier,chief.reverseTurn,chief.waveWindup,chief.waveRadius,chief.waveSpeed,chief.waveThickness,chief.waveAttackMultiplier,chief.recovery})||string.IsNullOrWhiteSpace(chief.waveStatisticsId)||chief.waveThickness>chief.waveRadius||chief.reverseTurn>360||chief.recovery<1||chief.recovery>1.5f)throw new InvalidDataException("Invalid elite/Boss action timing or reaction window.");
}
static void ValidateChiefLeap(GoblinData d){
 var leap=d.Skill("npc_goblin_chief_leap");var chief=d.Unit("goblin_chief");
 // The chief leap must belong only to the chief. Its landing search must reach beyond the chief's
 // scaled body radius, its hit radius must exceed that body radius, and it must be a single plain
 // hit with no knockback, stun or burn. Its immediate outward wave is at least as wide as the hit,
 // and its statistics ids are fixed strings.
 if(leap==null||chief==null||d.units.Any(u=>u.skills.Contains(leap.id)!=(u.id==chief.id))||new[]{leap.cooldown,leap.range,leap.windup,leap.duration,leap.radius,leap.attackMultiplier,leap.recovery,leap.arcHeight,leap.landingSearchStep,leap.pathSampleStep}.Any(v=>!float.IsFinite(v)||v<=0)||!float.IsFinite(leap.minRange)||leap.minRange<0||leap.minRange>=leap.range||leap.landingSearchRings<1||leap.landingSearchRings>32||leap.landingSearchStep*leap.landingSearchRings<=chief.BodyRadius||leap.radius<=chief.BodyRadius||leap.radius>leap.range||leap.recovery<chief.bossCombo.recovery||leap.hits!=1||leap.knockback!=0||leap.knockbackSpeed!=0||leap.stun!=0||leap.burn!=0||leap.shockWaveDelay!=0||new[]{leap.shockWaveRadius,leap.shockWaveSpeed,leap.shockWaveThickness,leap.shockWaveAttackMultiplier,leap.shockWavePreviewAlpha}.Any(v=>!float.IsFinite(v)||v<=0)||leap.shockWaveThickness>leap.shockWaveRadius||leap.shockWaveRadius<leap.radius||leap.shockWavePreviewAlpha>1||leap.statisticsId!="npc.chief.leap"||leap.shockWaveStatisticsId!="npc.chief.leap.wave")throw new InvalidDataException("Invalid Chief leap and exclusive outward wave.");
}
/// <summary>
/// Time from landing until the ring reaches full radius: delay 0.3 s, radius 6, speed 12 gives 0.3
/// + 0.5 = 0.8 s.
/// </summary>
static float leapWaveDuration(GoblinSkill leap)=>leap.shockWaveDelay+leap.shockWaveRadius/leap.shockWaveSpeed;
}
/// <summary>
/// Per-wave state for two waves: pending means the threshold was crossed but the wave is not yet
/// spawned, and spawned is permanent, so each wave fires at most once.
/// </summary>
public sealed class GoblinRally{readonly bool[] pending=new bool[2],spawned=new bool[2];public double RetryAt{get;private set;}public bool Dead{get;private set;}
public bool Pending=>!Dead&&pending.Any(v=>v);
/// <summary>
/// The product is computed in decimal; converting a float to decimal keeps seven significant
/// digits, so 0.3f becomes 0.3 and health 30 of 100 counts as reached. A non-positive maximum never
/// triggers.
/// </summary>
public static bool ReachedThreshold(int health,int maximum,float fraction)=>maximum>0&&health<=(decimal)maximum*(decimal)fraction;
/// <summary>
/// Death clears pending waves and blocks every later observation. The thresholds array must hold at
/// least two entries, which Load guarantees for the rally skill.
/// </summary>
public void Observe(int health,int maximum,float[] thresholds){if(health<=0){Dead=true;Array.Clear(pending,0,pending.Length);return;}if(Dead)return;for(int i=0;i<2;i++)if(!spawned[i]&&ReachedThreshold(health,maximum,thresholds[i]))pending[i]=true;}
/// <summary>
/// Returns -1 for "nothing to spawn". Wave 0 always takes priority, and wave 1 waits until no unit
/// from the first wave is alive.
/// </summary>
public int Next(double now,bool firstWaveAlive){if(Dead||now<RetryAt)return -1;if(pending[0])return 0;return pending[1]&&!firstWaveAlive?1:-1;}
/// <summary>
/// Only a wave that is pending and not yet spawned can be committed, so repeated or stale commits
/// return false without changing state.
/// </summary>
public bool Commit(int wave){if(Dead||wave<0||wave>1||!pending[wave]||spawned[wave])return false;pending[wave]=false;spawned[wave]=true;return true;}
/// <summary>
/// Delays every wave until now plus retrySeconds; pending flags stay set, so the wave is offered
/// again later.
/// </summary>
public void Interrupt(double now,float retrySeconds)=>RetryAt=now+retrySeconds;
/// <summary>
/// Indexes outside 0..1 throw IndexOutOfRangeException.
/// </summary>
public bool Spawned(int wave)=>spawned[wave];}
}

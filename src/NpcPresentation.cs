/*
 * Carries combo-stage and segmented-attack events as immutable structs and draws short-lived white
 * arc or impact outlines for NPC hits. ArcPoints computes the arc geometry, which Draw feeds into
 * a world-space LineRenderer coloured from the DungeonPresentation config and destroyed after the
 * configured cue time.
 */
using System; using System.Collections.Generic; using System.Linq; using UnityEngine; using UnityEngine.Rendering; namespace LabScavs { public readonly struct GoblinComboEvent{public readonly string Action,Stage;public readonly int Epoch,BossStage;public readonly ulong OriginalTarget;public readonly double At,Until;public readonly Vector3 Point;public GoblinComboEvent(string action,string stage,int epoch,int bossStage,ulong target,double at,double until,Vector3 point)
{Action=action;Stage=stage;Epoch=epoch;BossStage=bossStage;OriginalTarget=target;At=at;Until=until;Point=point;}}
public static class NpcImpactVisuals{public static Vector3[] ArcPoints(Vector3 origin,Vector3 facing,float radius,float angle,float width,int count){
 // The facing is flattened to the ground plane, falling back to forward when it has no horizontal
 // part. The stroke is pulled in by half its width, and its ends are trimmed by
 // asin(halfWidth/reach) so the line stays inside the sector. Example: radius 3, width 0.2, angle
 // 90 gives reach 2.9, a trim of about 1.98°, and a half-angle of about 43°.
 facing=Vector3.ProjectOnPlane(facing,Vector3.up).normalized;if(facing.sqrMagnitude<0.00001f)facing=Vector3.forward;float reach=Mathf.Max(0,radius-width*0.5f),rimLimit=angle>=360?0:Mathf.Asin(Mathf.Min(1,width*0.5f/Mathf.Max(reach,0.001f)))*Mathf.Rad2Deg,half=Mathf.Max(0,angle*0.5f-rimLimit);
 // Yields count+1 evenly spaced points from -half to +half degrees around the facing.
 return Enumerable.Range(0,count+1).Select(i=>origin+Quaternion.Euler(0,Mathf.Lerp(-half,half,i/(float)count),0)*facing*reach).ToArray();}
public static LineRenderer Draw(Vector3 origin,Vector3 facing,float radius,float angle,bool impact,DungeonPresentation cfg){
 // The material is created per cue and handed to DungeonMaterialLifetime on the same object.
 var o=new GameObject(impact?"NPC actual white impact":"NPC actual white melee arc");var line=o.AddComponent<LineRenderer>();line.useWorldSpace=true;float[] rgba=impact?cfg.npcImpactColor:cfg.npcMeleeColor;var color=new Color(rgba[0],rgba[1],rgba[2],rgba[3]);var material=CombatEffectMaterial.Create();material.SetColor("_BaseColor",color);line.sharedMaterial=material;var life=o.AddComponent<DungeonMaterialLifetime>();life.Material=material;line.startColor=line.endColor=color;line.startWidth=line.endWidth=cfg.npcCueWidth;
 var p=ArcPoints(origin,facing,radius,angle,cfg.npcCueWidth,cfg.npcCuePoints);line.positionCount=p.Length;line.SetPositions(p);UnityEngine.Object.Destroy(o,cfg.npcCueSeconds);return line;
}}
/// <summary>
/// A locked or released segment of a multi-shot attack: Ordinal of Count within one Epoch, with its
/// aim origin and direction.
/// </summary>
public readonly struct GoblinSegmentEvent{public readonly string Skill;public readonly int Ordinal,Count,Epoch;public readonly ulong Target;public readonly Vector3 Origin,Direction;public readonly double LockedAt,ReleaseAt;public readonly bool Released;
public GoblinSegmentEvent(string skill,int ordinal,int count,int epoch,ulong target,Vector3 origin,Vector3 direction,double locked,double release,bool released){Skill=skill;Ordinal=ordinal;Count=count;Epoch=epoch;Target=target;Origin=origin;Direction=direction;LockedAt=locked;ReleaseAt=release;Released=released;}}
}

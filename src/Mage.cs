/*
 * Checks mage tuning data, checks each mage skill definition against a fixed parameter contract,
 * computes frost slowing, and builds the mage's short-lived visual effects. MageSettings.Validate
 * rejects a whole settings block if any value is missing or out of range. Each Contract compares a
 * SkillDefinition's level count, modes and parameter keys with its own list. MageVisuals reads
 * colours and sizes from SkillCatalog.Current at call time and builds tinted primitives without
 * colliders. Play picks an effect by skill id, and MageFlightVisual moves those primitives and
 * destroys them on arrival.
 */
namespace LabScavs;
using System.Collections.Generic;using System.Linq;
using UnityEngine;using UnityEngine.Rendering;
using Object=UnityEngine.Object;
/// <summary>
/// Each colour array holds red, green and blue components in 0..1, and each icon field holds a
/// status icon identifier; notes is not checked by Validate.
/// </summary>
[System.Serializable]public sealed class MageSettings{public float burnDamagePerStack,burnTickSeconds,stackDecaySeconds,frostSlowPerStack;public float[]arcaneColor,fireColor,iceColor;public string burnStatusIcon,frostStatusIcon,shieldStatusIcon,manaStatusIcon,notes;
public float effectSeconds,fireballArcHeight,warpSearchStep,blastVisualLaneWidth;
/// <summary>
/// Throws on the first bad value, so the message does not say which field failed. frostSlowPerStack
/// must be positive and at most 1 so that one stack never gives a negative speed factor.
/// </summary>
public static void Validate(MageSettings p){bool Positive(float v)=>!float.IsNaN(v)&&!float.IsInfinity(v)&&v>0; if(p == null||!Positive(p.burnDamagePerStack)||!Positive(p.burnTickSeconds)||!Positive(p.stackDecaySeconds)||!Positive(p.frostSlowPerStack)||p.frostSlowPerStack>1||!Positive(p.effectSeconds)||!Positive(p.fireballArcHeight)||!Positive(p.warpSearchStep)||!Positive(p.blastVisualLaneWidth)||new[]{p.burnStatusIcon,p.frostStatusIcon,p.shieldStatusIcon,p.manaStatusIcon}.Any(string.IsNullOrWhiteSpace)||new[]{p.arcaneColor,p.fireColor,p.iceColor}.Any(c=>c==null||c.Length!=3||c.Any(v=>float.IsNaN(v)||float.IsInfinity(v)||v<0||v>1)))throw new System.IO.InvalidDataException("法师资源、状态或表现配置无效。");}}
public static class MageSkills{public const string Affinity="mage.mana-affinity",Wisdom="mage.arcane-wisdom",Weapon="mage.magic-weapon",
 Missile="mage.arcane-missile",Blast="mage.arcane-blast",Warp="mage.arcane-warp",Shield="mage.mana-shield";
public const string Ignite="mage.ignite",Fireball="mage.fireball",Flame="mage.flame-jet",Thermal="mage.thermal-sense";
public const string Frost="mage.frost",Lance="mage.ice-lance",Blizzard="mage.blizzard",Fusion="mage.frostfire";
/// <summary>
/// The prefix test is ordinal and case-sensitive, and a null id is simply not a mage skill.
/// </summary>
public static bool IsMage(string id)=>id!=null&&id.StartsWith("mage.",System.StringComparison.Ordinal);
public static bool Ground(string id)=>id==Fireball||id==Warp;
/// <summary>
/// Each read builds a new array of new Contract objects. The boolean is true for skills with an
/// active effect, the string is the target mode the definition must declare, and the array is the
/// exact set of parameter keys.
/// </summary>
public static IEnumerable<ISkillImplementation>Contracts=>new ISkillImplementation[]{
new Contract(Affinity,false,"自身",new[]{"cooldown","maxMana","manaRestore"}),new Contract(Wisdom,false,"自身",new[]{"cooldown","intelligence"}),new Contract(Weapon,false,"自身",new[]{"cooldown","damage"}),
new Contract(Missile,true,"指向性",new[]{"cooldown","manaCost","range","perceptionRange","damage","projectileSpeed","lifetime"}),new Contract(Blast,true,"非指向性",new[]{"cooldown","manaCost","range","width","damage","projectileSpeed"}),new Contract(Warp,true,"非指向性",new[]{"cooldown","manaCost","range","perceptionRange","delay"}),new Contract(Shield,true,"自身",new[]{"cooldown","manaCost","duration","blockDebuffs"}),
new Contract(Ignite,false,"指向性",new[]{"cooldown","range","stacks","projectileSpeed","lifetime"}),new Contract(Fireball,true,"非指向性",new[]{"cooldown","manaCost","range","radius","damage","stacks","projectileSpeed"}),new Contract(Flame,true,"非指向性",new[]{"cooldown","manaCost","range","angle","damage","stacks","duration","tickSeconds"}),new Contract(Thermal,false,"自身",new[]{"cooldown","range","manaRestore","stacks"}),
new Contract(Frost,false,"指向性",new[]{"cooldown","range","damage","stacks","projectileSpeed","lifetime"}),new Contract(Lance,true,"指向性",new[]{"cooldown","manaCost","range","damage","frostDamage","projectileSpeed","lifetime"}),new Contract(Blizzard,true,"自身",new[]{"cooldown","manaCost","radius","damage","damagePerFrost","stacks","duration","tickSeconds"}),new Contract(Fusion,false,"自身",new[]{"cooldown","damagePerBurn"})};
/// <summary>
/// The per-stack slow is first scaled by StatRules.Remaining for the resistance, then raised to the
/// stack count. With frostSlowPerStack 0.1 and a Remaining result of 1, two stacks give 0.9² =
/// 0.81. Negative stacks clamp to exponent 0 and give 1, meaning no slow.
/// </summary>
public static float FrostMultiplier(int stacks,float resistance){var s=SkillCatalog.Current.Data.mage;return Mathf.Pow(1-s.frostSlowPerStack*StatRules.Remaining(resistance,CharacterBalance.Current.conversionConstant),Mathf.Max(0,stacks));}
sealed class Contract:ISkillImplementation{private readonly string mode;private readonly string[]keys;public string Id{get;}public bool HasActiveEffect{get;}public bool HasPassiveEffect=>!HasActiveEffect;
public Contract(string id,bool active,string target,params string[]parameters){Id=id;HasActiveEffect=active;mode=target;keys=parameters;}
/// <summary>
/// Keys are compared after sorting, so their order in the data does not matter, but a missing,
/// extra or duplicate key fails. Every value must be finite and non-negative. Sizes and timings
/// must be strictly positive, stack and mana counts must be whole numbers of at least 1, and
/// blockDebuffs works as a 0/1 switch. Cooldown and damage may be zero.
/// </summary>
public void ValidateParameters(SkillDefinition s){if(s.MaxLevel!=3||s.cooldownMode!="有限"||s.targetMode!=mode||!s.parameters.Select(p=>p.key).OrderBy(k=>k).SequenceEqual(keys.OrderBy(k=>k)))throw new System.IO.InvalidDataException("法师技能字段不匹配："+Id);foreach(var p in s.parameters)foreach(var g in p.values){if(float.IsNaN(g)||float.IsInfinity(g)||g<0)throw new System.IO.InvalidDataException("法师技能数值无效："+Id+"."+p.key);if(new[]{"range","radius","width","angle","projectileSpeed","lifetime","duration","delay","tickSeconds"}.Contains(p.key)&&g<=0)throw new System.IO.InvalidDataException("法师技能范围/时序必须为正。");if(new[]{"stacks","manaCost","manaRestore","maxMana"}.Contains(p.key)&&(g<1||g!=System.Math.Floor(g)))throw new System.IO.InvalidDataException("法术力和层数必须为正整数。");if(p.key=="blockDebuffs"&&g!=0&&g!=1)throw new System.IO.InvalidDataException("免疫开关无效。");}}}}
public static class MageVisuals{
 /// <summary>
 /// Fire skills use fireColor and frost skills except frostfire use iceColor. Any other id,
 /// including frostfire and non-mage ids, falls back to arcaneColor.
 /// </summary>
 public static float[]Rgb(string id)=>id=="mage.ignite"||id=="mage.fireball"||id=="mage.flame-jet"||id=="mage.thermal-sense"?SkillCatalog.Current.Data.mage.fireColor:id=="mage.frost"||id=="mage.ice-lance"||id=="mage.blizzard"?SkillCatalog.Current.Data.mage.iceColor:SkillCatalog.Current.Data.mage.arcaneColor;
 /// <summary>
 /// A property block overrides _BaseColor for each renderer without changing shared materials. Line
 /// renderers also get explicit start and end colours, which the block does not set.
 /// </summary>
 public static void Tint(GameObject obj,string id){var c=HunterVisualsHelper.Color(Rgb(id));var b=new MaterialPropertyBlock();b.SetColor("_BaseColor",c);foreach(var r in obj.GetComponentsInChildren<Renderer>())r.SetPropertyBlock(b);foreach(var l in obj.GetComponentsInChildren<LineRenderer>())l.startColor=l.endColor=c;}
 /// <summary>
 /// Layer 2 is Unity's Ignore Raycast layer. The collider is disabled before Destroy because
 /// Destroy only takes effect at the end of the frame.
 /// </summary>
 static GameObject Shape(PrimitiveType shape,string name,Vector3 size,string id){var o=GameObject.CreatePrimitive(shape);o.name=name;o.layer=2;o.GetComponent<Collider>().enabled=false;Object.Destroy(o.GetComponent<Collider>());o.transform.localScale=size;CombatEffectMaterial.Apply(o.GetComponent<Renderer>());Tint(o,id);return o;}
/// <summary>
/// Any existing renderers are hidden before the new shape is added, so the new shape stays visible.
/// After parenting, the local scale is divided by the parent's world scale to keep the intended
/// world size. For example, a parent scale of 2 turns the 0.22 sphere into 0.11 locally.
/// </summary>
public static void Projectile(Transform parent,string id){foreach(var r in parent.GetComponentsInChildren<Renderer>()){r.enabled=false;}bool lance=id=="mage.ice-lance";var o=Shape(lance?PrimitiveType.Cube:PrimitiveType.Sphere,"Mage projectile",lance?new Vector3(.08f,.08f,.8f):Vector3.one*.22f,id);var local=o.transform.localScale;o.transform.SetParent(parent,false);var p=parent.lossyScale;o.transform.localScale=new Vector3(local.x/p.x,local.y/p.y,local.z/p.z);}
public static GameObject Preview(SkillDefinition skill,int rank,float range){GameObject o;
 // The last branch redraws the range outline as a closed rectangle of half-width w running forward
 // to range. A width of 2 gives corners at x = ±1 from z = 0 to z = range. Of the declared
 // contracts, only the arcane blast has the width key that branch reads.
 if(skill.targetMode=="指向性")o=SkillVisuals.LegalRange();else if(skill.id=="mage.fireball"||skill.id=="mage.arcane-warp"){o=HunterVisualsHelper.Ring("Mage ground target",skill.id=="mage.fireball"?skill.Number("radius",rank):SkillCatalog.Current.Data.presentation.targetRadius,null);}else if(skill.id=="mage.flame-jet")o=SkillVisuals.ConeAim(range,skill.Number("angle",rank));else{o=SkillVisuals.LegalRange();var l=o.GetComponent<LineRenderer>();float w=skill.Number("width",rank)*.5f;l.positionCount=4;l.loop=true;l.SetPositions(new[]{new Vector3(-w,0,0),new Vector3(w,0,0),new Vector3(w,0,range),new Vector3(-w,0,range)});}Tint(o,skill.id);return o;}
/// <summary>
/// The ring is raised by one line width above the ground point. With a lifetime of zero or less it
/// is never destroyed here, so the caller owns it.
/// </summary>
public static GameObject Circle(Vector3 center,float radius,string id,float lifetime){var o=HunterVisualsHelper.Ring(id,radius,HunterVisualsHelper.Color(Rgb(id)));o.transform.position=center+Vector3.up*SkillCatalog.Current.Data.presentation.lineWidth;if(lifetime>0)Object.Destroy(o,lifetime);return o;}
/// <summary>
/// The sphere has a diameter of twice shieldRadius and is lifted by shieldRadius, so its bottom
/// rests on the parent's origin. The block is set again with the translucent colour because Shape's
/// Tint left an opaque block that would override the material's alpha.
/// </summary>
public static GameObject Shield(Transform parent){var p=SkillCatalog.Current.Data.presentation;var o=Shape(PrimitiveType.Sphere,"Mana barrier",Vector3.one*p.shieldRadius*2,"mage.mana-shield");o.transform.SetParent(parent,false);o.transform.localPosition=Vector3.up*p.shieldRadius;var material=CombatEffectMaterial.Create();var c=HunterVisualsHelper.Color(Rgb("mage.mana-shield"));c.a=p.shieldOpacity;material.SetColor("_BaseColor",c);o.GetComponent<Renderer>().sharedMaterial=material;var block=new MaterialPropertyBlock();block.SetColor("_BaseColor",c);o.GetComponent<Renderer>().SetPropertyBlock(block);return o;}
 /// <summary>
 /// Nothing is drawn when there is no graphics device. A fireball whose origin and landing point
 /// are within 0.01 units skips the flight and shows its impact ring at once.
 /// </summary>
 public static void Play(SkillDefinition skill,int rank,Vector3 origin,Vector3 point,Vector3 direction,RoomMember source){if(SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null)return;var settings=SkillCatalog.Current.Data.mage;switch(skill.id){case "mage.fireball":if((origin-point).sqrMagnitude>.0001f){var o=Shape(PrimitiveType.Sphere,"Arcing fireball",Vector3.one*.5f,skill.id);o.AddComponent<MageFlightVisual>().Initialize(origin,point,skill.Number("projectileSpeed",rank),settings.fireballArcHeight);}else Circle(point,skill.Number("radius",rank),skill.id,settings.effectSeconds);break;case "mage.arcane-blast":var wave=new GameObject("Arcane wave");wave.AddComponent<MageBlastVisual>().Initialize(source,origin,direction,skill.Number("width",rank),skill.Number("range",rank),skill.Number("projectileSpeed",rank));Tint(wave,skill.id);break;
 // Blizzard places six shards 60° apart on a circle at 65% of the radius; a radius of 4 puts them
 // 2.6 units out. Each shard drops 1 unit at speed 4 with no arc, so it lasts 0.25 s. Ids without
 // a case draw nothing.
 case "mage.flame-jet":var flame=Preview(skill,rank,skill.Number("range",rank));flame.name="Flame pulse";flame.transform.SetPositionAndRotation(origin+Vector3.up*.05f,Quaternion.LookRotation(direction));Object.Destroy(flame,settings.effectSeconds);break;case "mage.blizzard":for(int i=0;i<6;i++){float a=i*Mathf.PI/3,r=skill.Number("radius",rank)*.65f;var o=Shape(PrimitiveType.Cube,"Snow shard",new Vector3(.08f,.4f,.08f),skill.id);var target=origin+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*r;o.AddComponent<MageFlightVisual>().Initialize(target+Vector3.up,target,4,0);}break;case "mage.arcane-warp":Circle(origin,SkillCatalog.Current.Data.presentation.targetRadius,skill.id,settings.effectSeconds);Circle(point,SkillCatalog.Current.Data.presentation.targetRadius,skill.id,settings.effectSeconds);break;case "mage.thermal-sense":Circle(origin,SkillCatalog.Current.Data.presentation.rageRadius,skill.id,settings.effectSeconds);break;}}}
/// <summary>
/// The duration is distance divided by speed, floored at 0.001 s; for example, 10 units at speed 5
/// takes 2 s. The term 4·h·t·(1−t) is zero at both ends and reaches h at t = 0.5, and the constant
/// 0.1 keeps the visual just above the ground. The object destroys itself once t reaches 1.
/// </summary>
public sealed class MageFlightVisual:MonoBehaviour{Vector3 start,end;float duration,age,height;public void Initialize(Vector3 a,Vector3 b,float speed,float arc){start=a;end=b;duration=Mathf.Max(.001f,(b-a).magnitude/speed);height=arc;transform.position=a;}void Update(){age+=Time.deltaTime;float t=Mathf.Clamp01(age/duration);transform.position=Vector3.Lerp(start,end,t)+Vector3.up*(4*height*t*(1-t)+.1f);if(t>=1)Destroy(gameObject);}}

/*
 * Builds the Unity objects that show priest skills: colored rings, primitive shapes, projectiles
 * and a cross beacon, all sized from the priest and presentation settings of the current skill
 * catalog. Shape is the shared builder. It creates a primitive, puts it on the Ignore Raycast
 * layer, removes its collider, applies the combat effect material and sets a per-renderer color.
 * Cast is the effect entry point. It does nothing on a null graphics device and hands three area
 * skills to a PriestAreaVisual. Otherwise it spawns a ring, plus a pillar for holy infusion, and
 * destroys them after effectSeconds.
 */
using UnityEngine; using Rendering = UnityEngine.Rendering;
namespace LabScavs{public static class PriestVisuals{static PriestSettings Config=>SkillCatalog.Current.Data.priest;public static Color Color(bool dark=false)=>HunterVisualsHelper.Color(dark?SkillCatalog.Current.Data.priest.darkColor:SkillCatalog.Current.Data.priest.lightColor);
public static GameObject Ring(string name,float radius)=>HunterVisualsHelper.Ring(name,radius,Color());
/// <summary>
/// Parenting with worldPositionStays false makes the lift a local offset, so the ring sits
/// lineWidth above the target's origin and follows it.
/// </summary>
public static GameObject AttachedRing(Transform target,string name){var go=Ring(name,SkillCatalog.Current.Data.priest.stationaryRadius);go.transform.SetParent(target,false);go.transform.localPosition=Vector3.up*SkillCatalog.Current.Data.presentation.lineWidth;return go;}
/// <summary>
/// The collider is disabled before Destroy because Destroy only takes effect at the end of the
/// frame. The property block sets the color per renderer without creating a material instance.
/// </summary>
public static GameObject Shape(PrimitiveType shape,string name,Vector3 size,Color color){var go=GameObject.CreatePrimitive(shape);go.name=name;go.layer=LayerMask.NameToLayer("Ignore Raycast");var col=go.GetComponent<Collider>();col.enabled=false;Object.Destroy(col);go.transform.localScale=size;CombatEffectMaterial.Apply(go.GetComponent<Renderer>());var block=new MaterialPropertyBlock();block.SetColor("_BaseColor",color);go.GetComponent<Renderer>().SetPropertyBlock(block);return go;}
/// <summary>
/// Hides every renderer already under the parent, then attaches the new shape. Smite uses a dark
/// cube stretched along z, and healing uses a light sphere. The sizes are meant in world units, so
/// local scale divides by the parent's lossyScale: a diameter of 0.4 under a parent scaled 2
/// becomes a local scale of 0.2.
/// </summary>
public static void Projectile(Transform parent,bool smite){foreach(var source in parent.GetComponentsInChildren<Renderer>())source.enabled=false;var go=Shape(smite?PrimitiveType.Cube:PrimitiveType.Sphere,"Priest projectile",smite?new Vector3(Config.smiteProjectileWidth,Config.smiteProjectileWidth,Config.smiteProjectileLength):Vector3.one*Config.healingProjectileDiameter,Color(smite));var world=go.transform.localScale;var parentScale=parent.lossyScale;go.transform.SetParent(parent,false);go.transform.localScale=new Vector3(world.x/parentScale.x,world.y/parentScale.y,world.z/parentScale.z);}
/// <summary>
/// The vertical bar is centered on the root, which sits beaconHeight above the parent. The
/// horizontal bar is raised by beaconCrossOffset. The root is returned, so one Destroy removes the
/// whole cross.
/// </summary>
public static GameObject Beacon(Transform parent){var root=new GameObject("Hope beacon cross");root.transform.SetParent(parent,false);root.transform.localPosition=Vector3.up*Config.beaconHeight;var vertical=Shape(PrimitiveType.Cube,"Cross vertical",new Vector3(Config.beaconThickness,Config.beaconVerticalLength,Config.beaconThickness),Color());var horizontal=Shape(PrimitiveType.Cube,"Cross horizontal",new Vector3(Config.beaconHorizontalLength,Config.beaconThickness,Config.beaconThickness),Color());vertical.transform.SetParent(root.transform,false);horizontal.transform.SetParent(root.transform,false);horizontal.transform.localPosition=Vector3.up*Config.beaconCrossOffset;return root;}
/// <summary>
/// The Unity cylinder primitive is 2 units tall, so a y scale of height/2 gives a full
/// infusionHeight. Centering it at half height puts its base at the point: a height of 6 gives
/// scale 3, centered at 3, spanning 0 to 6.
/// </summary>
public static void Cast(SkillDefinition skill,Vector3 point,int rank,RoomMember source){if(SystemInfo.graphicsDeviceType==Rendering.GraphicsDeviceType.Null)return;if(skill.id=="priest.healing-wave"||skill.id=="priest.holy-nova"||skill.id=="priest.sanctuary"){var visual=new GameObject(skill.id+" area"){transform={position=point}}.AddComponent<PriestAreaVisual>();visual.Initialize(source,skill,rank);return;}var go=Ring(skill.id,SkillCatalog.Current.Data.priest.stationaryRadius);go.transform.position=point+Vector3.up*SkillCatalog.Current.Data.presentation.lineWidth;Object.Destroy(go,SkillCatalog.Current.Data.priest.effectSeconds);if(skill.id=="priest.holy-infusion"){var shaft=Shape(PrimitiveType.Cylinder,"Holy infusion pillar",new Vector3(Config.infusionWidth,Config.infusionHeight/2,Config.infusionWidth),Color());shaft.transform.position=point+Vector3.up*(Config.infusionHeight/2);Object.Destroy(shaft,SkillCatalog.Current.Data.priest.effectSeconds);}}}}

/*
 * A projectile whose flight and hits run only on the server. Launch sets its flight values, using
 * tuning defaults where an argument is left out. The Configure methods store skill effects in
 * plain fields, and OnNetworkSpawn copies them into network variables so each peer builds the same
 * visuals. FixedUpdate steers toward any homing target, gathers contacts along one step and passes
 * them to Contact in order of distance. It despawns on the first contact that returns true, or
 * when range or lifetime runs out. ConfigureLongshot reads values that Launch sets, so call Launch
 * first, then the Configure methods, then spawn.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
    public sealed class NetworkArrow : NetworkBehaviour
    {
        /// <summary>
        /// Zero means the shot is not a longshot, so ArcProgress only divides by this value when it
        /// is above zero.
        /// </summary>
        NetworkVariable<float> arcSeconds=new NetworkVariable<float>(0);
        NetworkVariable<double> arcStarted=new NetworkVariable<double>();
        NetworkVariable<bool> magicVisual=new NetworkVariable<bool>();
        NetworkVariable<float> cloudWidth=new NetworkVariable<float>();
        NetworkVariable<int> hunterEffect=new NetworkVariable<int>();
        NetworkVariable<int> mageEffect=new NetworkVariable<int>();
        NetworkVariable<bool> mageWeapon=new NetworkVariable<bool>();
        NetworkVariable<int> priestEffect=new NetworkVariable<int>();
        /// <summary>
        /// The share of the arc time that has passed on the server clock, clamped to 0..1: with
        /// arcSeconds 2 and a start at 10, a server time of 11 gives 0.5.
        /// </summary>
        public bool LongshotProjectile=>arcSeconds.Value>0f; public float ArcProgress=>!LongshotProjectile||!IsSpawned?0f:Mathf.Clamp01((float)(NetworkManager.ServerTime.Time-arcStarted.Value)/arcSeconds.Value);
        CombatTuning tuning; Vector3 direction; float travelled,maximumRange,flightSpeed,collisionRadius,age,lifetime;
        public float Travelled=>travelled; public float ArcVisualHeight=>arcVisual==null?0f:arcVisual.localPosition.y; public int MageVisualKind=>mageEffect.Value;
        /// <summary>
        /// The skill index is stored plus one, so zero means no mage effect; OnNetworkSpawn and
        /// Contact subtract one before indexing the skills.
        /// </summary>
        public void ConfigureMage(string id,int rank){initialMageEffect=RoomMember.SkillIndex(id)+1;mageRank=rank;}
        public void ConfigureMageWeapon()=>initialMageWeapon=true;
        public int PriestVisualKind=>priestEffect.Value;
        /// <summary>
        /// Every id other than the healing one becomes 2, which Contact treats as magic damage
        /// rather than healing.
        /// </summary>
        public void ConfigurePriest(string id,float amount){initialPriestEffect=id=="priest.healing-touch"?1:2;priestAmount=amount;}
        public bool IsMagicVisual=>magicVisual.Value; bool targetOnly,targetLost,longshotLaunch,hadSelectedTarget;
        public int HunterVisualKind=>hunterEffect.Value;
        float initialArcSeconds;Transform arcVisual;int initialMageEffect,mageRank;bool initialMageWeapon;int hunterRank,initialHunterEffect;bool initialMagicVisual;int initialPriestEffect;float priestAmount;
        readonly HashSet<ulong> struck=new HashSet<ulong>(); float distanceBonus,bonusCriticalScale=1f; DamageResult damage; RoomMember source; int epoch; NetworkObject homingTarget;
        public float Age=>age; public bool TargetLost=>targetLost; public float CollisionRadius=>collisionRadius; public NetworkRoom Room{get;private set;}
        /// <summary>
        /// The hunter codes are 1 for the cloud arrow, 2 for the heavy bolt, 3 for the poison dart,
        /// and 0 for anything else.
        /// </summary>
        public float FlightSpeed=>flightSpeed; public float MaximumRange=>maximumRange; public void ConfigureHunter(string id,int rank){hunterRank=rank;initialHunterEffect=id=="hunter.cloud-arrow"?1:id=="hunter.heavy-bolt"?2:id=="hunter.poison-dart"?3:0;}
        /// <summary>
        /// Contact adds distance times perDistance times criticalScale to the raw damage: 0.5 per
        /// unit, a scale of 2 and a contact at 10 units add 10.
        /// </summary>
        public void ConfigureDistanceBonus(float perDistance,float criticalScale){distanceBonus=perDistance;bonusCriticalScale=criticalScale;}
        /// <summary>
        /// Uses the homing target, direction, range and speed set by Launch, and must run before
        /// spawn, because OnNetworkSpawn reads the result. Only the horizontal distance counts, and
        /// it is never less than the collision radius: a target 30 units away at speed 15 gives a 2
        /// second arc.
        /// </summary>
        public void ConfigureLongshot(){longshotLaunch=true;Vector3 remaining=homingTarget!=null?homingTarget.transform.position-transform.position:direction*maximumRange;remaining.y=0f;initialArcSeconds=Mathf.Max(collisionRadius,remaining.magnitude)/FlightSpeed;}
        /// <summary>
        /// Zero or negative range, speed or radius fall back to the tuning values. A
        /// maximumLifetime of zero limits flight by range instead of by time.
        /// </summary>
        public void Launch(CombatTuning values,Vector3 aim,RoomMember attacker=null,int roundEpoch=0,DamageResult? attackDamage=null,float range=-1f,float projectileSpeed=-1f,NetworkObject target=null,float radius=-1f,bool onlySelectedTarget=false,float maximumLifetime=0f,bool magicProjectile=false)
        {
            tuning=values;direction=aim;
            flightSpeed=projectileSpeed>0f?projectileSpeed:values.arrowSpeed;
            source=attacker;epoch=roundEpoch;Room=attacker!=null?attacker.Room:null;
            homingTarget=target;collisionRadius=radius>0f?radius:values.arrowRadius;
            targetOnly=onlySelectedTarget;lifetime=maximumLifetime;age=0f;targetLost=false;initialMagicVisual=magicProjectile;hadSelectedTarget=target!=null;
            damage=attackDamage??new DamageResult(values.bowDamage,DamageKind.Physical,false,DamageSource.Other,false,0f);
            maximumRange=range>0f?range:values.arrowRange;
            transform.rotation=Quaternion.LookRotation(aim);
            if(LobbySmokeProbe.Enabled)Debug.Log($"PROJECTILE_LAUNCH speed={FlightSpeed} range={maximumRange}");
        }
        public override void OnNetworkSpawn()
        {
            NetworkPresentation.Configure(this);
            if(IsServer)
            {
                // Only the server writes these before clients read them. The arc clock starts at
                // spawn, not at Launch.
                arcSeconds.Value=longshotLaunch?initialArcSeconds:0f;arcStarted.Value=NetworkManager.ServerTime.Time;
                // The cloud width is the full diameter of the collision sphere.
                cloudWidth.Value=initialHunterEffect==1?collisionRadius*2f:0f;priestEffect.Value=initialPriestEffect;
                magicVisual.Value=initialMagicVisual;hunterEffect.Value=initialHunterEffect;mageEffect.Value=initialMageEffect;mageWeapon.Value=initialMageWeapon;
            }
            foreach(Renderer renderer in GetComponentsInChildren<Renderer>())CombatEffectMaterial.Apply(renderer);
            // Existing children are moved under an empty child so LateUpdate can raise the visual
            // while the root, which does the sweeps, stays on the flight line. The children are
            // copied to an array first, because reparenting changes the list being walked.
            if(LongshotProjectile)
            {
                Transform[] existing=transform.Cast<Transform>().ToArray();
                arcVisual=new GameObject("Longshot parabolic visual").transform;arcVisual.SetParent(transform,false);
                foreach(Transform child in existing)child.SetParent(arcVisual,true);
            }
            // Each later match overrides the one before: magic, then hunter, mage weapon, mage
            // skill, and finally priest.
            float[] projectileColor=magicVisual.Value?CharacterBalance.Current.magicProjectileColor:null;
            SkillPresentation presentation=SkillCatalog.Current.Data.presentation;
            if(hunterEffect.Value>0)projectileColor=hunterEffect.Value==2?presentation.boltColor:hunterEffect.Value==3?presentation.poisonColor:presentation.hunterColor;
            if(mageWeapon.Value)projectileColor=SkillCatalog.Current.Data.mage.arcaneColor;
            if(mageEffect.Value>0){string id=SkillCatalog.Current.Data.skills[mageEffect.Value-1].id;projectileColor=MageVisuals.Rgb(id);MageVisuals.Projectile(transform,id);}
            if(priestEffect.Value>0){projectileColor=priestEffect.Value==1?SkillCatalog.Current.Data.priest.lightColor:SkillCatalog.Current.Data.priest.darkColor;PriestVisuals.Projectile(transform,priestEffect.Value==2);}
            if(hunterEffect.Value==1&&cloudWidth.Value>0f){HunterCloudArrowVisual body=HunterCloudArrowVisual.Create(transform,cloudWidth.Value,SkillCatalog.Current.Data.presentation.cloudArrowLength);if(LobbySmokeProbe.Enabled)Debug.Log($"CLOUD_ARROW side={(IsServer?"server":"client")} configuredWidth={cloudWidth.Value:F3} bodyWidth={body.WorldWidth:F3}");}
            if(projectileColor==null)return;
            MaterialPropertyBlock properties=new MaterialPropertyBlock();properties.SetColor("_BaseColor",new Color(projectileColor[0],projectileColor[1],projectileColor[2]));
            foreach(Renderer renderer in GetComponentsInChildren<Renderer>())renderer.SetPropertyBlock(properties);
        }
        /// <summary>
        /// Returns true when the projectile should stop and be despawned; false lets it pass
        /// through this collider.
        /// </summary>
        bool Contact(Collider body,float distance)
        {
            // A priest projectile stops on any collider that is not a combat target, passes
            // through other units, and acts only on its homing target. A heal on the caster itself
            // is skipped, but the projectile still stops.
            if(priestEffect.Value>0)
            {
                if(!CombatTargets.IsTarget(body))return true;
                NetworkObject hitUnit=body.GetComponent<NetworkObject>();
                if(targetLost||hitUnit==null||hitUnit!=homingTarget)return false;
                if(priestEffect.Value==1){if(source!=null&&hitUnit!=source.NetworkObject)CombatUnits.Heal(source,hitUnit,priestAmount,epoch,"priest.healing-touch");}
                else SkillTargets.Damage(source,hitUnit,new DamageResult(priestAmount,DamageKind.Magic,false,DamageSource.Skill,false,0f,"priest.divine-smite"),epoch);
                return true;
            }
            if(CombatTargets.Ignore(source,body))return false;
            NetworkObject unit=body.GetComponent<NetworkObject>();
            bool targetUnit=CombatTargets.IsTarget(body);
            // A longshot that lost its chosen target flies past units but still stops on scenery.
            if(longshotLaunch&&hadSelectedTarget&&targetLost&&targetUnit)return false;
            if(targetOnly&&targetUnit)
            {
                if(targetLost||homingTarget==null||unit!=homingTarget)return false;
            }
            // Each unit is hit at most once per projectile, so a cloud arrow that keeps flying
            // does not hit the same unit again.
            if(targetUnit&&unit!=null&&!struck.Add(unit.NetworkObjectId))return false;
            if(LobbySmokeProbe.Enabled&&targetOnly)Debug.Log($"MAGIC_CONTACT age={age:F3} distance={travelled+distance:F3} unit={targetUnit} lost={targetLost}");
            // The distance bonus uses the distance flown before this step plus the offset of the
            // contact within the step.
            DamageResult distanceDamage=new DamageResult(damage.RawAmount+(travelled+distance)*distanceBonus*bonusCriticalScale,damage.Kind,damage.Critical,damage.Source,damage.IsSkill,damage.CriticalMultiplier,damage.StatisticsId);
            // The mage and poison effects replace the normal damage. The heavy bolt deals normal
            // damage and then knocks back a target that survived.
            if(mageEffect.Value>0&&targetUnit)source.GetComponent<NetworkSkills>().HitMageProjectile(SkillCatalog.Current.Data.skills[mageEffect.Value-1].id,mageRank,unit,epoch);
            else if(hunterEffect.Value==3&&targetUnit)body.GetComponent<NetworkControl>()?.PoisonServer(hunterRank);
            else CombatTargets.Damage(source,body,distanceDamage,epoch);
            if(hunterEffect.Value==2&&targetUnit&&CombatUnits.Health(body)>0)
            {
                SkillDefinition heavy=SkillCatalog.Current.Find("hunter.heavy-bolt");
                body.GetComponent<NetworkControl>()?.KnockbackServer(source.transform.position,heavy.Number("knockback",hunterRank),heavy.Number("knockbackSpeed",hunterRank),heavy.Number("stun",hunterRank));
            }
            // A cloud arrow keeps going through target units, and every other projectile stops
            // here.
            return hunterEffect.Value!=1||!targetUnit;
        }
        void FixedUpdate()
        {
            // Clients only show the replicated transform. tuning stays null until Launch, so an
            // unlaunched projectile does nothing.
            if(!IsSpawned||!IsServer||tuning==null)return;
            // A projectile that belongs to a room dies as soon as its source is gone or can no
            // longer act in the launch epoch.
            if(Room!=null&&(source==null||!source.IsSpawned||!source.CanAct(epoch))){NetworkObject.Despawn(true);return;}
            age+=Time.fixedDeltaTime;
            if(lifetime>0f&&age>=lifetime)
            {
                if(LobbySmokeProbe.Enabled)Debug.Log($"MAGIC_EXPIRED age={age:F3} distance={travelled:F3}");
                NetworkObject.Despawn(true);return;
            }
            // A target counts as ready while it is alive and in the same room. Once the target is
            // lost it stays lost, because homingTarget is cleared and is not set again.
            if(homingTarget!=null&&homingTarget.IsSpawned&&!targetLost)
            {
                bool targetReady=CombatUnits.Health(homingTarget)>0&&CombatUnits.Room(homingTarget)==Room;
                if(targetReady&&SkillAim.TryDirection(transform.position,homingTarget.transform.position,out Vector3 chase))
                {
                    direction=chase;transform.rotation=Quaternion.LookRotation(direction);
                }
                if(!targetReady){if(LobbySmokeProbe.Enabled&&targetOnly)Debug.Log($"MAGIC_TARGET_LOST age={age:F3} direction={direction:F3}");targetLost=true;homingTarget=null;}
            }
            else if(targetOnly||longshotLaunch&&hadSelectedTarget){targetLost=true;homingTarget=null;}
            // A priest projectile can only affect its target, so it is removed as soon as that
            // target is lost.
            if(priestEffect.Value>0&&targetLost){NetworkObject.Despawn(true);return;}
            // Without a lifetime, the step is clipped to the range left: range 20, 19.5 flown,
            // speed 30 and a timestep of 0.02 give a step of min(0.6, 0.5) = 0.5.
            float step=lifetime>0f?FlightSpeed*Time.fixedDeltaTime:Mathf.Min(FlightSpeed*Time.fixedDeltaTime,maximumRange-travelled);
            // Contacts are sorted by distance. At equal distance, colliders that are not targets
            // come first, so scenery at the same spot stops the shot before a unit is hit.
            foreach((Collider body,float distance)in CombatGeometry.ProjectileContacts(transform.position,collisionRadius,direction,step,tuning,source,Room!=null?CombatUnits.All(Room).Select(network=>network.GetComponent<Collider>()):null,!longshotLaunch).OrderBy(hit=>hit.distance).ThenBy(hit=>CombatTargets.IsTarget(hit.collider)?1:0))
            {
                if(Contact(body,distance)){NetworkObject.Despawn(true);return;}
            }
            // The projectile only moves when no contact stopped it during this step.
            transform.position+=direction*step;travelled+=step;
            if(lifetime<=0f&&travelled>=maximumRange)NetworkObject.Despawn(true);
        }
        /// <summary>
        /// The height 4·h·t·(1−t) is zero at both ends and peaks at h when t is 0.5: with h 3 and t
        /// 0.25 it gives 2.25.
        /// </summary>
        void LateUpdate(){if(arcVisual==null||!IsSpawned||arcSeconds.Value<=0f)return;float t=ArcProgress;arcVisual.localPosition=Vector3.up*(4f*SkillCatalog.Current.Data.presentation.longshotArcHeight*t*(1f-t));}
    }
    
    
}

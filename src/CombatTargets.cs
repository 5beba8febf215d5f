/*
 * Decides whether a collider can be hit by a room member and sends server damage to the component
 * that owns it. Damage calls Ignore first. Ignore drops the attacker itself, targets in another
 * room, dead targets and team pairs that RoomRules forbids. Only then does Damage dispatch by
 * component, checking ArenaCrate, RoomMember, NetworkHound, NetworkGoblin and TrainingDummy in
 * that order.
 */
using UnityEngine;

namespace LabScavs
{
	public static class CombatTargets
	{
		public static bool IsTarget(Collider target) => target.GetComponent<TrainingDummy>() != null || target.GetComponent<RoomMember>() != null || target.GetComponent<NetworkHound>() != null || target.GetComponent<NetworkGoblin>() != null;

		public static bool Ignore(RoomMember source, Collider target)
		{
			// With no source, nothing is filtered here and the collider goes on to the type
			// dispatch in Damage.
			if (source == null) return false;
			var other = target.GetComponent<RoomMember>();
			if (other != null) return other == source || other.Room != source.Room || other.Health <= 0 || !RoomRules.CanDamage(source.Team, other.Team);
			if (!IsTarget(target)) return false;
			// Targets that are not members read room, health and team through CombatUnits. A
			// target with no team value can be hit by any team.
			if (CombatUnits.Room(target) != source.Room || CombatUnits.Health(target) <= 0) return true;
			var team = CombatUnits.Team(target);
			return team.HasValue && !RoomRules.CanDamage(source.Team, team.Value);
		}

		public static bool Damage(RoomMember source, Collider target, DamageResult damage, int epoch)
		{
			if (Ignore(source, target)) return false;
			if (target.TryGetComponent(out ArenaCrate crate)) return crate.Hit(source, damage, epoch);
			var member = target.GetComponent<RoomMember>();
			if (member != null) return member.ApplyServerDamage(source, damage, epoch, true);
			if (target.TryGetComponent(out NetworkHound hound)) return hound.ApplyServerDamage(source, damage, epoch, true);
			if (target.TryGetComponent(out NetworkGoblin goblin)) return goblin.ApplyServerDamage(source, damage, epoch, true);
			var dummy = target.GetComponent<TrainingDummy>();
			// A dummy with no room takes damage from anyone, even a null source. A dummy in a room
			// needs a source that can act in this epoch and shares its room.
			return dummy != null && (dummy.Room == null || (source != null && source.CanAct(epoch) && source.Room == dummy.Room)) && dummy.ApplyServerDamage(damage, source, true);
		}
	}
}

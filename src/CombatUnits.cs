/*
 * Treats players (RoomMember), training dummies, hounds and goblins as one kind of combat unit by
 * probing a component for each type in a fixed order. Lookups chain `?.` and `??`, so the first
 * component that yields a non-null value wins. A fallback is used when none of them answers: 0 for
 * health, the balance base stats for resistance and threat, and the room's NPC team for team.
 * `All` lists the living units of one room. `Heal` and `LoseLife` pass server-side health changes
 * to whichever component the target carries.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public static class CombatUnits
    {
        /// <summary>
        /// Returns false when no room resolves. Otherwise returns true during the Combat phase.
        /// Outside combat, only a training dummy that the room accepts as a dungeon practice dummy
        /// qualifies, and only while practice is enabled.
        /// </summary>
        public static bool HostileEffectsAllowed(Component target)
        {
            NetworkRoom room = Room(target);
            if (room == null)
            {
                return false;
            }
            return room.Phase == RoomPhase.Combat
                || (target.TryGetComponent(out TrainingDummy dummy)
                    && room.DungeonCanPractice
                    && room.IsDungeonPracticeDummy(dummy));
        }

        /// <summary>
        /// Probes in the order RoomMember, TrainingDummy, NetworkHound, NetworkGoblin. A component
        /// whose Room is null falls through to the next probe, and the result is null when all four
        /// fail.
        /// </summary>
        public static NetworkRoom Room(Component obj)
        {
            return obj.GetComponent<RoomMember>()?.Room
                ?? obj.GetComponent<TrainingDummy>()?.Room
                ?? obj.GetComponent<NetworkHound>()?.Room
                ?? obj.GetComponent<NetworkGoblin>()?.Room;
        }

        /// <summary>
        /// An object carrying none of the four unit components reads as having 0 health.
        /// </summary>
        public static int Health(Component obj)
        {
            return obj.GetComponent<RoomMember>()?.Health
                ?? obj.GetComponent<TrainingDummy>()?.Health
                ?? obj.GetComponent<NetworkHound>()?.Health
                ?? obj.GetComponent<NetworkGoblin>()?.Health
                ?? 0;
        }

        public static int MaxHealth(Component obj)
        {
            return obj.GetComponent<RoomMember>()?.MaxHealth
                ?? obj.GetComponent<TrainingDummy>()?.MaxHealth
                ?? obj.GetComponent<NetworkHound>()?.MaxHealth
                ?? obj.GetComponent<NetworkGoblin>()?.MaxHealth
                ?? 0;
        }

        /// <summary>
        /// Training dummies are not probed, so a dummy always gets the base resistance from the
        /// current CharacterBalance.
        /// </summary>
        public static float Resistance(Component obj)
        {
            return obj.GetComponent<RoomMember>()?.Stats.resistance
                ?? obj.GetComponent<NetworkHound>()?.Stats.resistance
                ?? obj.GetComponent<NetworkGoblin>()?.Stats.resistance
                ?? CharacterBalance.Current.baseStats.resistance;
        }

        /// <summary>
        /// A player uses its own team, and a hound with an owner uses the owner's team. Everything
        /// else, including dummies, goblins and ownerless hounds, takes the room's NpcTeam. The
        /// result is null when no room resolves.
        /// </summary>
        public static int? Team(Component obj)
        {
            return obj.GetComponent<RoomMember>()?.Team
                ?? obj.GetComponent<NetworkHound>()?.Owner?.Team ?? Room(obj)?.NpcTeam;
        }

        /// <summary>
        /// Runs as a lazy iterator, so the scene searches below run only when a caller enumerates
        /// it. The yield order is room members, the room dummy, other practice dummies, hounds,
        /// then goblins. Each yielded unit has Health above 0, and a null room yields nothing.
        /// </summary>
        public static IEnumerable<NetworkObject> All(NetworkRoom room)
        {
            if (room == null)
            {
                yield break;
            }
            // Deterministic authoritative member order preserves NPC target
            // selection and AI aggregation independently of component activation.
            foreach (RoomMember member in room.Members)
            {
                if (member.Health > 0)
                {
                    yield return member.NetworkObject;
                }
            }
            if (room.Dummy != null && room.Dummy.Health > 0)
            {
                yield return room.Dummy.NetworkObject;
            }
            // Scans the scene for practice dummies only while practice is enabled. Skipping
            // room.Dummy keeps the room dummy from being yielded twice.
            if (room.DungeonCanPractice)
            {
                foreach (TrainingDummy dummy in Object.FindObjectsByType<TrainingDummy>(FindObjectsSortMode.None))
                {
                    if (dummy != room.Dummy && dummy.Health > 0
                        && room.IsDungeonPracticeDummy(dummy))
                    {
                        yield return dummy.NetworkObject;
                    }
                }
            }
            foreach (NetworkHound hound in Object.FindObjectsByType<NetworkHound>(FindObjectsSortMode.None))
            {
                // Hounds and goblins also need to be network-spawned and bound to this exact room.
                if (hound.IsSpawned && hound.Room == room && hound.Health > 0)
                {
                    yield return hound.NetworkObject;
                }
            }
            foreach (NetworkGoblin goblin in Object.FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None))
            {
                if (goblin.IsSpawned && goblin.Room == room && goblin.Health > 0)
                {
                    yield return goblin.NetworkObject;
                }
            }
        }

        public static float ThreatMultiplier(Component unit)
        {
            // Uses the same fallthrough as Resistance: dummies always get the base threat
            // multiplier.
            return unit.GetComponent<RoomMember>()?.Stats.threatMultiplier
                ?? unit.GetComponent<NetworkHound>()?.Stats.threatMultiplier
                ?? unit.GetComponent<NetworkGoblin>()?.Stats.threatMultiplier
                ?? CharacterBalance.Current.baseStats.threatMultiplier;
        }

        // NPCs are outside the player-id space, including companion hounds.
        public static ulong ThreatKey(Component unit)
        {
            // Example: a player with OwnerClientId 2 gets key 2, while a goblin with
            // NetworkObjectId 5 gets ulong.MaxValue - 5. Any unit that is not a player needs a
            // NetworkObject on the same object.
            return unit.TryGetComponent<RoomMember>(out RoomMember member) ? member.OwnerClientId
                : ulong.MaxValue - unit.GetComponent<NetworkObject>().NetworkObjectId;
        }

        /// <summary>
        /// Only players and hounds can be healed. A null recipient, or any other kind of unit, gets
        /// 0 back and nothing happens. The epoch and the statistics source are passed through
        /// unchanged.
        /// </summary>
        public static int Heal(RoomMember healer, NetworkObject recipient, float amount, int epoch, string statisticsSource = "healing.other")
        {
            if (recipient == null)
            {
                return 0;
            }
            if (recipient.TryGetComponent(out RoomMember member))
            {
                return member.ApplyServerHealing(healer, amount, epoch, statisticsSource);
            }
            return recipient.TryGetComponent(out NetworkHound hound)
                ? hound.ApplyServerHealing(healer, amount, epoch, statisticsSource)
                : 0;
        }

        public static float HealingOutput(RoomMember source, Component recipient, float intent)
        {
            // Example: intent 100, a healer's outgoing multiplier of 1.2 and a recipient
            // HealingMultiplier of 0.5 give 100 × 1.2 × 0.5 = 60. A missing component counts as 1.
            return intent * (source.GetComponent<NetworkSkills>()?.OutgoingHealingMultiplier(recipient) ?? 1f)
                * (recipient.GetComponent<NetworkControl>()?.HealingMultiplier ?? 1f);
        }

        public static int LoseLife(Component target, float amount)
        {
            // Dispatches to the first unit component found. The result is 0 when the target has
            // none of them.
            if (target.TryGetComponent(out RoomMember member))
            {
                return member.ApplyServerLifeLoss(amount);
            }
            if (target.TryGetComponent(out TrainingDummy dummy))
            {
                return dummy.ApplyServerLifeLoss(amount);
            }
            if (target.TryGetComponent(out NetworkHound hound))
            {
                return hound.ApplyServerLifeLoss(amount);
            }
            return target.TryGetComponent(out NetworkGoblin goblin) ? goblin.ApplyServerLifeLoss(amount) : 0;
        }

        /// <summary>
        /// The room dummy records every heal. Goblins record only in dungeon rooms.
        /// </summary>
        public static void RecordNpcHealing(RoomMember healer, Component recipient, float intent)
        {
            // The room is resolved from the recipient, so when the recipient has no room nothing
            // is recorded at all.
            NetworkRoom room = Room(recipient);
            room?.Dummy?.RecordServerHealing(healer, recipient, intent);
            if (room != null && room.Mode == GameMode.Dungeon)
            {
                foreach (NetworkGoblin goblin in Object.FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None))
                {
                    // Only goblins that are spawned and bound to this same room record the heal.
                    if (goblin.IsSpawned && goblin.Room == room)
                    {
                        goblin.RecordHealing(healer, recipient, intent);
                    }
                }
            }
        }
    }
}

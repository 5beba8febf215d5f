using Unity.Netcode;

namespace LabScavs
{
    public static class GoblinCombat
    {
        /// <summary>Applies goblin damage to a player or hound in the room. Ignores targets on the NPC team.</summary>
        public static bool Damage(NetworkRoom room,NetworkObject source,NetworkObject target,DamageResult damage,int epoch)
        {
            // Difficulty scaling applies only to targets that pass the server, room and team
            // checks.
            if(room==null||!room.IsServer||target==null||CombatUnits.Room(target)!=room||CombatUnits.Team(target)==room.NpcTeam)return false; damage=room.Difficulty.Damage(damage);
            // Players are tried before hounds, and any other target returns false.
            if(target.TryGetComponent<RoomMember>(out var player))return player.ApplyGoblinDamage(room,source,damage,epoch); return target.TryGetComponent<NetworkHound>(out var hound)&&hound.ApplyGoblinDamage(room,source,damage,epoch);
        }
    }
}

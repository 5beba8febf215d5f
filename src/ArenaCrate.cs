using Unity.Netcode;

namespace LabScavs
{
    /// <summary>
    /// A breakable crate of a room's arena (or a fire jar of its dungeon). Every peer builds its
    /// own crates from the room's grid; the room's server counts the hits, so a hit here only
    /// asks the room.
    /// </summary>
    public sealed class ArenaCrate : NetworkBehaviour
    {
        public NetworkRoom Room { get; private set; }
        /// <summary>The crate's slot in the room's hit counts.</summary>
        public int Index { get; private set; }

        public void Configure(NetworkRoom room, int index)
        {
            Room = room;
            Index = index;
        }

        /// <summary>
        /// Only attacks count, one hit each whatever the damage; the room refuses the rest, a
        /// source that cannot act in this epoch, and a crate already broken.
        /// </summary>
        public bool Hit(RoomMember source, DamageResult damage, int epoch)
        {
            return Room != null && Room.HitCrateServer(source, Index, damage.Source, epoch);
        }
    }
}

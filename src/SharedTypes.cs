/*
 * Declares the game's shared vocabulary: enums for damage, life loss, attack rejection, blessings,
 * dungeon commands, item locations, stages and outcomes, arena rewards, modes, room phases and
 * weapons. It also holds one skill interface, one arena round result struct and a set of skill
 * label string constants. None of them contain logic; they only give other code common values to
 * pass around.
 */
namespace LabScavs
{
    /// <summary>
    /// Backed by byte with explicit values, so each member fits in one byte and keeps its number
    /// even if the members are reordered.
    /// </summary>
    public enum DamageSource : byte
    {
        Attack = 0,
        Skill = 1,
        Other = 2,
    }

    /// <summary>
    /// Uses the same byte backing and fixed numbers as DamageSource.
    /// </summary>
    public enum DamageKind : byte
    {
        Physical = 0,
        Magic = 1,
    }

    /// <summary>
    /// Members without explicit values are numbered from zero in declaration order. None is
    /// therefore 0 and the default value, and inserting a member shifts every later value.
    /// </summary>
    public enum LifeLossKind
    {
        None,
        Poison,
        Bleed,
        Burn
    }

    public interface ISkillImplementation
    {
        string Id { get; }
        bool HasActiveEffect { get; }
        bool HasPassiveEffect { get; }
        void ValidateParameters(SkillDefinition definition);
    }

    public enum AttackRejection
    {
        None,
        WrongOwner,
        Replay,
        InvalidInput,
        Cooldown,
    }

    public enum BlessingKind
    {
        Charisma,
        Attack,
        Agility,
        Intelligence,
        Haste,
        Sanctuary,
    }

    /// <summary>
    /// Numbering runs from Pickup at 0 to Sell at 13, so adding a member at the end leaves earlier
    /// numbers unchanged.
    /// </summary>
    public enum DungeonCommand
    {
        Pickup,
        Move,
        Equip,
        Unequip,
        Drop,
        Ready,
        Vote,
        Tie,
        CampUse,
        CampSkip,
        Buy,
        Refresh,
        Abandon,
        Sell
    }

    public enum DungeonItemLocation
    {
        Bag,
        Equipped,
        Ground,
        Destroyed,
        Exported
    }

    public enum DungeonOutcome
    {
        None,
        Victory,
        Retreat,
        Defeat,
        Abandoned
    }

    /// <summary>
    /// default(DungeonStage) is Inactive (0), and Failed is 12.
    /// </summary>
    public enum DungeonStage
    {
        Inactive,
        Entering,
        Opening,
        Preparing,
        Combat,
        Loot,
        Service,
        CampVote,
        Learning,
        RouteVote,
        FinalLoot,
        Complete,
        Failed
    }

    public enum ArenaRewardState
    {
        Practice,
        Registered,
        Pending,
        Settled,
        CancelPending
    }

    /// <summary>
    /// Because this is a struct, an unset instance has both flags false and all three integers
    /// zero.
    /// </summary>
    public struct ArenaRoundDecision
    {
        public bool accepted;
        public bool complete;
        public int winner;
        public int winnerRefresh;
        public int loserRefresh;
    }

    public enum GameMode
    {
        Dungeon,
        Arena,
        TrainingGround
    }

    public enum RoomPhase
    {
        Lobby,
        Combat,
        Results,
        SkillSelection,
        Preparing,
        DungeonService
    }

    public enum WeaponKind
    {
        Unarmed,
        Sword,
        Bow,
        Blade,
        Dagger,
        Axe,
        Hammer,
        Lance,
        Spear,
        Crossbow,
        Staff,
        Scepter,
        Spellbook,
        CrystalOrb
    }

    /// <summary>
    /// Const strings are copied into the compiled code that uses them, so a changed value shows up
    /// only where that dependent code is rebuilt.
    /// </summary>
    public static class SkillLabels
    {
        public const string Active = "主动";
        public const string Passive = "被动";
        public const string Draft = "草稿";
        public const string Implemented = "已实现";
        public const string AcquisitionOnly = "仅抽取和获取时检查";
        public const string Self = "自身";
        public const string Directed = "指向性";
        public const string Free = "非指向性";
        public const string Finite = "有限";
        public const string Infinite = "无限";
    }
}

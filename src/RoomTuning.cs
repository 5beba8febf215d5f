/*
 * Holds room, round, spawn and display settings in a ScriptableObject whose fields come from
 * room-rules.json through TuningJson.Apply, whenever the asset is enabled or ReloadFromJson is
 * called. Each load ends by checking IsUsable and throws InvalidDataException when any rule fails,
 * so bad values surface at load time.
 */
using System;
using UnityEngine;

namespace LabScavs
{
    [CreateAssetMenu(menuName = "LabScavs/JSON room tuning")]
    public sealed class RoomTuning : ScriptableObject
    {
        public int maxPlayers;
        public int maxRooms;
        public int transportPacketQueueCapacity;
        public float resultsSeconds;
        public float nextRoundDelaySeconds;
        public float playerDeathVisibleSeconds;
        public int skillOfferCount;
        public int trainingDummyHealthPerRound;
        public float arenaSpacing;
        public float reservationTimeout;
        public bool allowCooperativeTraining;
        /// <summary>
        /// Indexed per player slot; IsUsable needs at least maxPlayers entries here and in
        /// playerColors, and exactly one non-blank name per color.
        /// </summary>
        public Vector3[] spawnPositions;
        public Color[] playerColors;
        public string[] playerColorNames;
        public float latencySampleSeconds;
        public float healthBarHeightOffset;
        public float healthBarWidth, healthBarHeight;
        public Color ownHealthColor, allyHealthColor, enemyHealthColor, hitFlashColor;
        public Color hitSparkColor;
        public float hitSparkSeconds, hitSparkRadius, hitSparkWidth;
        public int hitSparkCount;
        public float hitSparkInnerStart;
        public float hitSparkOuterGrowth;
        public Color deadPlayerColor;

        private void OnEnable() => ReloadFromJson();
        public void ReloadFromJson()
        {
            TuningJson.Apply(this, "room-rules.json");
            if (!IsUsable) throw new System.IO.InvalidDataException("Room tuning JSON is invalid.");
        }

        /// <summary>
        /// maxPlayers must be exactly 8. A NaN fails every checked float because its comparisons
        /// are false. Positive infinity passes the lower-bound-only checks, except for
        /// playerDeathVisibleSeconds, which rejects it explicitly. Other ranges: queue capacity 128
        /// to 16384, skill offers 1 to 16, spark count 3 to 128, inner start 0 to 1, arena spacing
        /// above 50, bar sizes above 4.
        /// </summary>
        public bool IsUsable => maxPlayers == 8 && maxRooms > 0 &&
            resultsSeconds > 0 && nextRoundDelaySeconds >= 0 && playerDeathVisibleSeconds > 0 && !float.IsInfinity(playerDeathVisibleSeconds) &&
            skillOfferCount > 0 && skillOfferCount <= 16 && trainingDummyHealthPerRound >= 0 && arenaSpacing > 50 &&
            transportPacketQueueCapacity is >= 128 and <= 16384 &&
            reservationTimeout > 0 && spawnPositions != null && playerColors != null && spawnPositions.Length >= maxPlayers &&
            playerColors.Length >= maxPlayers && playerColorNames != null && playerColorNames.Length == playerColors.Length &&
            Array.TrueForAll(playerColorNames, name => !string.IsNullOrWhiteSpace(name)) &&
            latencySampleSeconds > 0 && healthBarWidth > 4 && healthBarHeight > 4 && healthBarHeightOffset > 0 &&
            hitSparkSeconds > 0 && hitSparkRadius > 0 && hitSparkWidth > 0 && hitSparkCount >= 3 && hitSparkCount <= 128 &&
            hitSparkInnerStart is >= 0 and <= 1 && hitSparkOuterGrowth >= 0;
    }
}

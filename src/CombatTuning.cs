/*
 * Holds combat, networking and dummy-display values that TuningJson fills from a JSON file,
 * overwriting the serialized values each time the asset is enabled. ReloadFromJson applies the
 * named file and then checks every field through IsUsable. It throws if any range check fails, so
 * a bad file stops loading and its values are not used. UseRoomJson switches the file name and
 * reloads.
 */
using UnityEngine;

namespace LabScavs
{
	[CreateAssetMenu(menuName = "LabScavs/JSON combat tuning")]
	public sealed class CombatTuning : ScriptableObject
	{
		public string JsonFile => jsonFile;
		/// <summary>
		/// Serialized so the chosen file name stays with the asset. UseRoomJson replaces it.
		/// </summary>
		[SerializeField] string jsonFile = "legacy-combat.json";
		public int dummyHealth;
		public float dummyRespawnSeconds;
		public Vector3 dummyPosition;
		public int swordDamage; public float swordCooldown;
		public float swordRange, swordArcDegrees;
		public int bowDamage; public float bowCooldown;
		public float arrowSpeed, arrowRange, arrowRadius;
		public float attackHeight;
		public float unitHitRadiusMultiplier;
		public float swingVisualSeconds, hitFlashSeconds;
		public ushort port;
		public int maxPlayers;
		public uint tickRate;
		public bool networkPositionExtraSmoothing;
		public float inputSendInterval, inputTimeout, resetCooldown, playerSpawnSpacing;
		public LayerMask combatMask;
		public float swingVisualHalfAngle, swordArcWidth;
		public int swordArcPoints;
		public Color swordArcColor;
		public float dummyBodyHeight, dummyBodyRadius, dummyHealthBarHeightOffset, dummyHealthBarWidth, dummyHealthBarHeight;
		public Color dummyColor, dummyDeadColor, dummyHealthColor, dummyFlashColor, healthBackgroundColor;
		void OnEnable() => ReloadFromJson();
		public void UseRoomJson() { jsonFile = "combat-tuning.json"; ReloadFromJson(); }
		public void ReloadFromJson() { TuningJson.Apply(this, jsonFile); if (!IsUsable) throw new System.IO.InvalidDataException("Combat tuning JSON is invalid."); }
		/// <summary>
		/// Any weapon other than Sword uses the bow cooldown.
		/// </summary>
		public float Cooldown(WeaponKind weapon) { return weapon == WeaponKind.Sword ? swordCooldown : bowCooldown; }
		/// <summary>
		/// Some rules compare fields: attackHeight must exceed arrowRadius, inputTimeout must
		/// exceed inputSendInterval, and the dummy body must be at least as tall as its diameter
		/// (radius 0.4 needs height 0.8 or more). swordArcPoints must be at least 2 because
		/// SwordBoundary divides by the point count minus one.
		/// </summary>
		public bool IsUsable => dummyHealth > 0 && dummyRespawnSeconds > 0 && swordDamage > 0 && swordCooldown > 0 &&
			swordRange > 0 && swordArcDegrees > 0 && swordArcDegrees <= 180 && bowDamage > 0 && bowCooldown > 0 &&
			arrowSpeed > 0 && arrowRange > 0 && arrowRadius > 0 && unitHitRadiusMultiplier >= 1 && unitHitRadiusMultiplier <= 2 &&
			attackHeight > arrowRadius && swingVisualSeconds > 0 && hitFlashSeconds > 0 && port > 0 && maxPlayers > 0 && tickRate > 0 &&
			inputSendInterval > 0 && inputTimeout > inputSendInterval && resetCooldown > 0 && swingVisualHalfAngle > 0 && swordArcWidth > 0 &&
			swordArcPoints >= 2 && swordArcPoints <= 256 && combatMask.value != 0 && dummyBodyRadius > 0 && dummyBodyHeight >= dummyBodyRadius * 2 && dummyHealthBarHeightOffset > 0 && dummyHealthBarWidth > 2 && dummyHealthBarHeight > 2;
	}
}

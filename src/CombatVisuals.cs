/*
 * Draws short-lived melee effects as LineRenderer objects. SwordArc traces a curved sweep and
 * Thrust draws a three-point caret. Both share one lazily created material tinted with the
 * tuning's arc colour, and both are destroyed after swingVisualSeconds. The boundary methods only
 * compute points and need no graphics. The drawing methods return early when there is no graphics
 * device.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
	public static class CombatVisuals
	{
		/// <summary>
		/// Shared by every swing and thrust. MeleeMaterial recolours it on each call, so all live
		/// effects show the most recent tuning colour.
		/// </summary>
		static Material effectMaterial;
		public static Vector3[] SwordBoundary(Vector3 origin, Vector3 direction, CombatTuning tuning, float range, RoomMember source = null, float angle = -1)
		{
			// The arc's centre line is pulled in by half the stroke width so its outer edge
			// reaches range. For example, range 2 and width 0.4 give radius 1.8.
			var radius = Mathf.Max(0, range - tuning.swordArcWidth * .5f);
			// The angle that half the stroke width takes up at that radius. With width 0.4 and
			// radius 1.8 this is asin(0.111), about 6.4°.
			var innerHalf = Mathf.Asin(Mathf.Min(1, tuning.swordArcWidth * .5f / Mathf.Max(radius, .001f))) * Mathf.Rad2Deg;
			// The 6.4° is trimmed from each side so the stroke's ends stay inside the arc: a 90°
			// arc spans about ±38.6°. A positive angle overrides swordArcDegrees.
			var halfAngle = Mathf.Max(0, angle > 0 ? angle * .5f - innerHalf : tuning.swordArcDegrees * .5f - innerHalf);
			var points = new Vector3[tuning.swordArcPoints];
			for (var i = 0; i < points.Length; i++) {
				// Points are spread evenly from -halfAngle to +halfAngle. The first and last
				// points land exactly on the two ends.
				var turn = Mathf.Lerp(-halfAngle, halfAngle, i / (float)(points.Length - 1));
				var d = Quaternion.AngleAxis(turn, Vector3.up) * direction;
				points[i] = CharacterMotion.EffectOrigin(origin, tuning.attackHeight) + d * radius;
			}
			return points;
		}
		public static Vector3[] ThrustBoundary(float range, float width, float strokeWidth)
		{
			// outer is the stroke width, clamped to width and range. The side points sit half a
			// stroke forward and the tip half a stroke short of range, so the drawn edges end at
			// the requested extents. For example, range 2, width 1 and stroke 0.4 give
			// (-0.3,0,0.2), (0,0,1.8) and (0.3,0,0.2).
			var outer = Mathf.Max(0, Mathf.Min(strokeWidth, width, range));
			var halfWidth = Mathf.Max(0, (width - outer) * .5f);
			return new[] { new Vector3(-halfWidth, 0, outer * .5f), new Vector3(0, 0, Mathf.Max(0, range - outer * .5f)), new Vector3(halfWidth, 0, outer * .5f) };
		}
		public static void Thrust(Vector3 origin, Vector3 direction, CombatTuning tuning, float range, float width, RoomMember source, bool empowered = false)
		{
			if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null || range <= 0 || width <= 0) return;
			// Takes the cone aim object for its LineRenderer, then replaces its points with the
			// caret.
			var rect = SkillVisuals.ConeAim(range, 90); rect.name = "Weapon thrust caret";
			rect.transform.position = CharacterMotion.EffectOrigin(origin, tuning.attackHeight);
			rect.transform.rotation = Quaternion.LookRotation(direction);
			var line = rect.GetComponent<LineRenderer>(); line.positionCount = 3; line.loop = false; line.numCornerVertices = 4; line.numCapVertices = 4;
			line.sharedMaterial = MeleeMaterial(tuning);
			line.startWidth = line.endWidth = Mathf.Min(tuning.swordArcWidth, width, range);
			line.SetPositions(ThrustBoundary(range, width, line.startWidth));
			if (empowered) MageVisuals.Tint(rect, "mage.magic-weapon");
			Object.Destroy(rect, tuning.swingVisualSeconds);
		}
		static Material MeleeMaterial(CombatTuning tuning)
		{
			if (effectMaterial == null) effectMaterial = CombatEffectMaterial.Create();
			effectMaterial.SetColor("_BaseColor", tuning.swordArcColor);
			return effectMaterial;
		}
		public static void SwordArc(Vector3 origin, Vector3 direction, CombatTuning tuning, float range = -1f, RoomMember source = null, float angle = -1, bool empowered = false)
		{
			if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
			MeleeMaterial(tuning);
			// TransformZ alignment together with the 90° X rotation lays the stroke flat, facing
			// up.
			var swing = new GameObject("Sword swing"); var line = swing.AddComponent<LineRenderer>(); line.sharedMaterial = effectMaterial; line.startWidth = line.endWidth = tuning.swordArcWidth;
			line.positionCount = tuning.swordArcPoints; line.alignment = LineAlignment.TransformZ;
			swing.transform.rotation = Quaternion.Euler(90, 0, 0);
			// A range of zero or less falls back to swordRange.
			line.SetPositions(SwordBoundary(origin, direction, tuning, range > 0 ? range : tuning.swordRange, source, angle));
			if (empowered) MageVisuals.Tint(swing, "mage.magic-weapon");
			Object.Destroy(swing, tuning.swingVisualSeconds);
		}
	}
}

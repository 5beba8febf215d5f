/*
 * Defines the damage value passed around in combat and draws floating damage, healing and
 * life-loss numbers with IMGUI. On first use, Show creates a single instance, loads and checks
 * display settings from a JSON file in streaming assets, and queues an entry. Update removes
 * entries that have expired or whose room has despawned, changed epoch or gone back to the lobby.
 * Draw is called from GUI code with the room being viewed and renders that room's entries with
 * outline, drift, rise and fade. The Active counts report what is currently queued.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace LabScavs
{
	public readonly struct DamageResult
	{
		public readonly int Amount; public readonly float RawAmount; public readonly DamageKind Kind; public readonly bool Critical; public readonly DamageSource Source; public readonly bool IsSkill; public readonly float CriticalMultiplier; public readonly string StatisticsId;
		public bool IsAttack => Source == DamageSource.Attack;
		/// <summary>
		/// Negative amounts clamp to zero, and Amount rounds half up, so 2.5 gives 3 and 2.49 gives
		/// 2. A critical flag on zero damage is cleared, and a missing statistics id is filled in
		/// from the source.
		/// </summary>
		public DamageResult(float amount, DamageKind kind = DamageKind.Physical, bool critical = false, DamageSource source = DamageSource.Other, bool skillOrigin = false, float criticalMultiplier = 0, string statisticsId = null) { RawAmount = Mathf.Max(0, amount); Amount = Mathf.FloorToInt(RawAmount + .5f); Kind = kind; Critical = critical && RawAmount > 0; Source = source; IsSkill = skillOrigin || source == DamageSource.Skill; CriticalMultiplier = criticalMultiplier; StatisticsId = statisticsId ?? (source == DamageSource.Attack ? "attack" : source == DamageSource.Skill ? "skill.unknown" : "other"); }
		/// <summary>
		/// Rebuilds from RawAmount, so Amount and Critical come out the same and only the id
		/// changes.
		/// </summary>
		public DamageResult WithStatisticsId(string id) { return new DamageResult(RawAmount, Kind, Critical, Source, IsSkill, CriticalMultiplier, id); }
	}
	public sealed class DamageNumbers : MonoBehaviour
	{
		static DamageNumbers instance; Settings settings; readonly List<Entry> entries = new List<Entry>();
		Color physical, magic, healing, poison, bleed, burn, outline; GUIStyle normal, bold, small; int sequence;
		/// <summary>
		/// Side alternates between -1 and 1 across successive entries, so neighbouring numbers
		/// drift in opposite directions.
		/// </summary>
		sealed class Entry { public NetworkRoom Room; public int Epoch; public Vector3 Position; public DamageResult Damage; public bool Healing; public LifeLossKind LifeLoss; public float Began, Side; }
		[Serializable] sealed class Settings { public float duration, worldHeight, risePixels, fallPixels, driftPixels, fadeStart; public int fontSize, lifeLossFontSize, maxVisible; public float outlinePixels; public string physicalColor, magicColor, healingColor, poisonColor, bleedColor, burnColor, outlineColor; }
		public static int ActiveHealingCount => instance != null ? instance.entries.FindAll(e => e.Healing).Count : 0;
		public static int ActivePoisonCount => instance != null ? instance.entries.FindAll(e => e.LifeLoss == LifeLossKind.Poison).Count : 0;
		public static int ActiveBleedCount => instance != null ? instance.entries.FindAll(e => e.LifeLoss == LifeLossKind.Bleed).Count : 0;
		/// <summary>
		/// Life-loss numbers use physical kind only to fill DamageResult. Their colour and size
		/// come from the life-loss kind.
		/// </summary>
		public static void ShowLifeLoss(NetworkRoom room, int epoch, Vector3 position, int amount, LifeLossKind kind) { Show(room, epoch, position, new DamageResult(amount, DamageKind.Physical, false, DamageSource.Other, false, 0, null), false, kind); }
		public static int ActiveCount => instance != null ? instance.entries.Count : 0;
		public static void ShowHealing(NetworkRoom room, int epoch, Vector3 position, int amount) { Show(room, epoch, position, new DamageResult(amount), true); }
		public static string NumberLabel(int amount, bool healing) { return (healing ? "+" : "") + amount; }
		public static void Show(NetworkRoom room, int epoch, Vector3 position, DamageResult damage, bool healing = false, LifeLossKind lifeLoss = LifeLossKind.None)
		{
			// Nothing is queued for amounts that round to zero, a stale epoch, the lobby, or when
			// there is no graphics device.
			if (room == null || damage.Amount <= 0 || room.Epoch != epoch || room.Phase == RoomPhase.Lobby || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
			if (instance == null) { instance = new GameObject("Confirmed damage numbers").AddComponent<DamageNumbers>(); instance.Load(); }
			// At the cap the oldest entry is dropped, since entries are added in order.
			if (instance.entries.Count >= instance.settings.maxVisible) instance.entries.RemoveAt(0);
			instance.entries.Add(new Entry { Room = room, Epoch = epoch, Position = position, Damage = damage, Healing = healing, LifeLoss = lifeLoss, Began = Time.unscaledTime, Side = instance.sequence++ % 2 == 0 ? -1 : 1 });
		}
		void Load()
		{
			settings = JsonUtility.FromJson<Settings>(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "Balance/combat-feedback.json")));
			// fadeStart must be below 1 because DrawEntries divides by 1 minus fadeStart.
			// lifeLossFontSize may not exceed fontSize.
			if (settings == null || settings.duration <= 0 || settings.duration >= 10 || settings.fontSize < 8 || settings.fontSize > 80 || settings.maxVisible < 1 || settings.maxVisible > 512 || settings.lifeLossFontSize < 8 || settings.lifeLossFontSize > settings.fontSize || settings.fadeStart < 0 || settings.fadeStart >= 1 ||
				!ColorUtility.TryParseHtmlString(settings.physicalColor, out physical) || !ColorUtility.TryParseHtmlString(settings.magicColor, out magic) || !ColorUtility.TryParseHtmlString(settings.healingColor, out healing) || !ColorUtility.TryParseHtmlString(settings.poisonColor, out poison) || !ColorUtility.TryParseHtmlString(settings.bleedColor, out bleed) || !ColorUtility.TryParseHtmlString(settings.burnColor, out burn) || !ColorUtility.TryParseHtmlString(settings.outlineColor, out outline) || settings.outlinePixels < 0 || settings.outlinePixels > 3) throw new InvalidDataException("Combat feedback JSON is invalid.");
		}
		void Update()
		{
			// Besides timing out, an entry goes when its room despawns, starts a new epoch or
			// returns to the lobby.
			entries.RemoveAll(e => Time.unscaledTime - e.Began >= settings.duration || e.Room == null || !e.Room.IsSpawned || e.Room.Epoch != e.Epoch || e.Room.Phase == RoomPhase.Lobby);
		}
		public static void Draw(NetworkRoom room) { if (instance != null) instance.DrawEntries(room); }
		void DrawEntries(NetworkRoom room)
		{
			// Only repaint events draw. The styles are built here, on first draw, because GUI.skin
			// is only available inside GUI calls.
			if (Event.current.type != EventType.Repaint || Camera.main == null || settings == null) return;
			if (normal == null) {
				normal = new GUIStyle(GUI.skin.label) { font = CharacterUi.Font, fontSize = settings.fontSize, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(), wordWrap = false, richText = false };
				bold = new GUIStyle(normal) { fontStyle = FontStyle.Bold };
				small = new GUIStyle(normal) { fontSize = settings.lifeLossFontSize };
			}
			// The identity matrix and white colour keep the caller's GUI state from changing pixel
			// positions and label colours. Both are restored at the end.
			var oldMatrix = GUI.matrix; var oldColor = GUI.color; GUI.matrix = Matrix4x4.identity; GUI.color = Color.white;
			foreach (var entry in entries) {
				if (entry.Room != room) continue;
				var screen = Camera.main.WorldToScreenPoint(entry.Position + Vector3.up * settings.worldHeight);
				// The point is behind the camera.
				if (screen.z <= 0) continue;
				var progress = Mathf.Clamp01((Time.unscaledTime - entry.Began) / settings.duration);
				// Colour goes by life-loss kind first, then healing, then magic, and otherwise
				// physical. Alpha stays full until progress passes fadeStart and then falls
				// linearly: with fadeStart 0.6, progress 0.8 gives half alpha.
				var c = entry.LifeLoss == LifeLossKind.Burn ? burn : entry.LifeLoss == LifeLossKind.Poison ? poison : entry.LifeLoss == LifeLossKind.Bleed ? bleed : entry.Healing ? healing : entry.Damage.Kind == DamageKind.Magic ? magic : physical; c.a *= 1 - Mathf.Clamp01((progress - settings.fadeStart) / (1 - settings.fadeStart));
				var style = entry.LifeLoss != LifeLossKind.None ? small : entry.Damage.Critical ? bold : normal;
				var content = new GUIContent(NumberLabel(entry.Damage.Amount, entry.Healing));
				var size = style.CalcSize(content) + new Vector2(12, 10);
				// Drift grows linearly. The vertical position rises linearly and falls
				// quadratically, and y is flipped because screen coordinates count up from the
				// bottom while GUI coordinates count down.
				float x = screen.x + entry.Side * settings.driftPixels * progress, y = Screen.height - screen.y - settings.risePixels * progress + settings.fallPixels * progress * progress;
				var rect = new Rect(x - size.x / 2, y - size.y / 2, size.x, size.y);
				// Four offset copies in the outline colour, faded with the number, form the
				// outline before the number itself is drawn on top.
				var edge = outline; edge.a *= c.a; style.normal.textColor = edge;
				float p = settings.outlinePixels;
				GUI.Label(new Rect(rect.x - p, rect.y, rect.width, rect.height), content, style);
				GUI.Label(new Rect(rect.x + p, rect.y, rect.width, rect.height), content, style);
				GUI.Label(new Rect(rect.x, rect.y - p, rect.width, rect.height), content, style);
				GUI.Label(new Rect(rect.x, rect.y + p, rect.width, rect.height), content, style);
				style.normal.textColor = c;
				GUI.Label(rect, content, style);
			}
			GUI.color = oldColor; GUI.matrix = oldMatrix;
		}
		/// <summary>
		/// Clears the static only if it still points here, so Show creates a fresh instance next
		/// time.
		/// </summary>
		void OnDestroy() { if (instance == this) instance = null; }
	}
}

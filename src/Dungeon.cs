/*
 * Provides shared game rules for movement over water, for equipment held in character profiles,
 * and for dungeon state. Dash checks build a capsule from a CharacterController and test it
 * against physics queries. Profile helpers convert older profiles to version 5, where every item
 * is a unique instance kept either in the warehouse list or in one equipped slot. After each
 * change to instances, the definition-id fields are rebuilt from them. The dungeon types cover
 * synced ground drops, shop stock, environment props, equipment level rolls and fire-area
 * settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
	public static class DashWaterTraversal
	{
		/// <summary>
		/// Bit for physics layer 4; CanCross and the ground sweeps mask it out with ~WaterMask.
		/// </summary>
		public const int WaterMask = 1 << 4;

		/// <summary>
		/// Gives the two sphere centres of the body's capsule placed at feet, with the bottom one
		/// raised by skinWidth. With height 2, radius 0.5, center y 1, skin 0.08 and feet at y 0,
		/// bottom is 0.58 and top is 1.5.
		/// </summary>
		static void Capsule(CharacterController body, Vector3 feet, out Vector3 bottom, out Vector3 top, out float radius)
		{
			radius = body.radius;
			bottom = feet + body.center + Vector3.down * (body.height * 0.5f - radius) + Vector3.up * body.skinWidth;
			top = feet + body.center + Vector3.up * (body.height * 0.5f - radius);
		}

		public static bool InWater(CharacterController body, Vector3 feet)
		{
			Capsule(body, feet, out var bottom, out var top, out var radius);
			return Physics.CheckCapsule(bottom, top, radius, WaterMask, QueryTriggerInteraction.Ignore);
		}

		/// <summary>
		/// Zero-distance CanCross tests for blocking geometry and walkable ground at the spot. Each
		/// nearby unit is then treated as a vertical segment with a radius. Landing fails if the
		/// two bodies come within radius + otherRadius, found from the horizontal offset plus the
		/// vertical gap between the segments.
		/// </summary>
		public static bool CanLand(CharacterController body, Vector3 feet)
		{
			if (!CanCross(body, feet, Vector3.forward, 0f)) return false;
			Vector3 center = feet + body.transform.TransformVector(body.center);
			float radius = body.radius * Mathf.Max(Mathf.Abs(body.transform.lossyScale.x), Mathf.Abs(body.transform.lossyScale.z));
			float span = Mathf.Max(0f, body.height * Mathf.Abs(body.transform.lossyScale.y) * 0.5f - radius);
			// The search sphere reaches span + 2·radius, so units beside the body and above or
			// below it are both found.
			foreach (Collider other in Physics.OverlapSphere(center, span + radius * 2f, ~0, QueryTriggerInteraction.Ignore))
			{
				if (other == body || !DashUnitCollision.IsUnit(other) || !CombatGeometry.TryPhysicalFootprint(other, out Vector3 otherCenter, out float otherRadius)) continue;
				float otherHeight = other is CharacterController otherBody
					? otherBody.height * Mathf.Abs(other.transform.lossyScale.y)
					: other is CapsuleCollider otherCapsule ? otherCapsule.height * Mathf.Abs(other.transform.lossyScale.y) : otherRadius * 2f;
				float otherSpan = Mathf.Max(0f, otherHeight * 0.5f - otherRadius);
				// Zero when the vertical segments overlap. Example: radii 0.5 each, dx 0.6, dz 0,
				// vertical 0 gives 0.36 < 1, so landing is refused.
				float vertical = Mathf.Max(0f, Mathf.Abs(otherCenter.y - center.y) - span - otherSpan);
				float deltaX = otherCenter.x - center.x;
				float deltaZ = otherCenter.z - center.z;
				float clear = radius + otherRadius;
				if (deltaX * deltaX + deltaZ * deltaZ + vertical * vertical < clear * clear) return false;
			}
			return true;
		}

		/// <summary>
		/// Runs three checks in order: room at the destination, walkable ground under it, and a
		/// clear sweep from start. Any of them can return false first. ignoreUnits lets the first
		/// and third checks pass through units.
		/// </summary>
		public static bool CanCross(CharacterController body, Vector3 start, Vector3 direction, float distance, bool ignoreUnits = false)
		{
			Vector3 destination = start + direction * distance;
			Capsule(body, destination, out Vector3 bottom, out Vector3 top, out float radius);
			foreach (Collider hit in Physics.OverlapCapsule(bottom, top, radius, ~0, QueryTriggerInteraction.Ignore))
			{
				if (hit == body) continue;
				if (ignoreUnits && DashUnitCollision.IsUnit(hit)) continue;
				// A collider only blocks if its top is higher than the destination feet plus
				// skinWidth, so floors and low lips under the capsule pass.
				if (hit.bounds.max.y > destination.y + body.skinWidth) return false;
			}

			bool walkable = false;
			// The ray starts one radius above the feet and ends radius + skinWidth below them.
			// Water is excluded, so water alone never counts as ground.
			foreach (RaycastHit ground in Physics.RaycastAll(destination + Vector3.up * radius, Vector3.down, 2f * radius + body.skinWidth, ~WaterMask, QueryTriggerInteraction.Ignore))
			{
				if (ground.collider == body) continue;
				// Ground must be a non-unit surface with normal.y > 0.5, a slope under 60 degrees.
				if (!DashUnitCollision.IsUnit(ground.collider) && ground.normal.y > 0.5f) walkable = true;
			}
			if (!walkable) return false;

			Capsule(body, start, out bottom, out top, out radius);
			foreach (RaycastHit hit in Physics.CapsuleCastAll(bottom, top, radius, direction, distance, ~WaterMask, QueryTriggerInteraction.Ignore))
			{
				if (hit.collider == body) continue;
				if (ignoreUnits && DashUnitCollision.IsUnit(hit.collider)) continue;
				if (hit.collider.bounds.max.y > start.y + body.skinWidth) return false;
			}
			return true;
		}
	}

	public static class CharacterInstances
	{
		/// <summary>
		/// A version 5 profile is checked with this class's Validate and returned as a normalized
		/// copy. Older profiles are migrated when below 4, validated, and rebuilt with a fresh
		/// player id, zero gold and no applied settlements.
		/// </summary>
		public static CharacterProfile Upgrade(CharacterProfile old, CharacterBalanceData data)
		{
			if (old.version == 5)
			{
				if (!Validate(old, data, out string v5)) throw new ArgumentException(v5);
				CharacterProfile copy = old.Copy();
				copy.instances = copy.instances.Select(EquipmentGenerator.NormalizeLegacy).ToArray();
				copy.dungeonEntry = copy.dungeonEntry?.Select(EquipmentGenerator.NormalizeLegacy).ToArray();
				return copy;
			}
			if (old.version < 4 && !CharacterRules.TryMigrateLegacy(old, data, out old)) throw new ArgumentException("Invalid legacy profile");
			if (!CharacterRules.Validate(old, data, out string error)) throw new ArgumentException(error);
			CharacterProfile p = old.Copy(); p.version = 5; p.playerId = Guid.NewGuid().ToString("N"); p.gold = 0;
			p.appliedSettlements = Array.Empty<string>();
			// Instance ids are numbered across the inventory first, then weapon, armor and
			// accessory, with empty ids skipped. Inventory [sword, ring] with weapon axe gives
			// id-0 sword, id-1 ring, id-2 axe.
			string[] all = p.inventoryIds.Concat(new[] { p.weaponId, p.armorId, p.accessoryId }).Where(id => !string.IsNullOrEmpty(id)).ToArray();
			p.instances = all.Select((id, n) => EquipmentGenerator.NormalizeLegacy(new EquipmentInstance { instanceId = p.playerId + "-" + n, definitionId = id })).ToArray();
			p.inventoryInstances = p.inventoryIds.Select(id => p.instances.FirstOrDefault(i => i.definitionId == id)?.instanceId ?? "").ToArray();
			// Ensure ignores its argument and picks the first instance whose definition matches
			// the legacy slot id, or "" if none does.
			p.weaponInstance = Ensure(id => p.weaponId); p.armorInstance = Ensure(id => p.armorId); p.accessoryInstance = Ensure(id => p.accessoryId);
			return p;

			string Ensure(Func<EquipmentInstance, string> def)
			{
				return p.instances.FirstOrDefault(i => def(i) == i.definitionId)?.instanceId ?? "";
			}
		}

		/// <summary>
		/// Returns false with the preset message unless every instance sits in exactly one place,
		/// either the warehouse or a slot. Inventory definitions must match inventoryIds in order.
		/// Each slot must hold an item of that slot type, and settlement ids must be unique,
		/// non-empty and at most 128 chars.
		/// </summary>
		public static bool Validate(CharacterProfile p, CharacterBalanceData data, out string error)
		{
			error = "装备实例或仓库归属无效。";
			if (p == null || p.inventoryIds == null || !Guid.TryParseExact(p.playerId, "N", out _) ||
				p.instances == null || p.instances.Length > 8192 ||
				p.inventoryInstances == null || p.appliedSettlements == null || p.gold < 0) return false;
			var ids = new HashSet<string>();
			foreach (var i in p.instances)
			{
				if (i == null || !ids.Add(i.instanceId) || !EquipmentGenerator.Validate(i, data, out string v5)) return false;
			}
			string[] carried = p.inventoryInstances.Concat(new[] { p.weaponInstance, p.armorInstance, p.accessoryInstance }).Where(s => !string.IsNullOrEmpty(s)).ToArray();
			// Equal counts, no duplicates and membership in ids together make carried a
			// permutation of all instance ids.
			if (carried.Length != p.instances.Length || carried.Distinct().Count() != carried.Length || carried.Any(id => !ids.Contains(id))) return false;
			// Find cannot return null here because the previous line proved every carried id
			// exists.
			if (p.inventoryInstances.Any(string.IsNullOrEmpty) || !p.inventoryIds.SequenceEqual(p.inventoryInstances.Select(id => Find(p, id).definitionId))) return false;
			foreach (var slot in data.slots)
			{
				var id = Find(p, EquippedInstance(p, slot.id))?.definitionId ?? "";
				if (id != (CharacterRules.EquippedId(p, slot.id) ?? "") || (Find(p, EquippedInstance(p, slot.id)) is var i && i != null && data.Item(i.definitionId).slot != slot.id)) return false;
			}
			if (p.appliedSettlements.Length > 8192 ||
				p.appliedSettlements.Any(id => string.IsNullOrEmpty(id) || id.Length > 128) ||
				p.appliedSettlements.Distinct().Count() != p.appliedSettlements.Length) return false;
			error = ""; return true;
		}

		public static EquipmentInstance Find(CharacterProfile p, string id)
		{
			return p.instances?.FirstOrDefault(i => i.instanceId == id);
		}

		/// <summary>
		/// Version 5 lists real warehouse instances. Older profiles wrap each definition in a
		/// temporary "preview-n" instance. sort 2 orders by level descending and sort 1 by slot;
		/// any other value orders by name. Ties fall back to name and then instance id, so the
		/// order is stable.
		/// </summary>
		public static EquipmentInstance[] Inventory(CharacterProfile p, CharacterBalanceData data, int sort, string slot = "")
		{
			var values = p.version == 5 ? p.inventoryInstances.Select(id => Find(p, id)) :
				p.inventoryIds.Select((id, n) => new EquipmentInstance { instanceId = "preview-" + n, definitionId = id });
			values = values.Where(i => i != null && data.Item(i.definitionId) != null && (string.IsNullOrEmpty(slot) || data.Item(i.definitionId).slot == slot));
			IOrderedEnumerable<EquipmentInstance> ordered = sort == 2 ? values.OrderByDescending(i => i.level) :
				sort == 1 ? values.OrderBy(i => data.Item(i.definitionId).slot, StringComparer.Ordinal) :
				values.OrderBy(i => EquipmentGenerator.Name(i, data), StringComparer.Ordinal);
			return ordered.ThenBy(i => EquipmentGenerator.Name(i, data), StringComparer.Ordinal).ThenBy(i => i.instanceId, StringComparer.Ordinal).ToArray();
		}

		/// <summary>
		/// Unknown slot names give null here, and SetSlot ignores them.
		/// </summary>
		public static string EquippedInstance(CharacterProfile p, string slot) => slot switch { "weapon" => p.weaponInstance, "armor" => p.armorInstance, "accessory" => p.accessoryInstance, _ => null };
		public static void SetSlot(CharacterProfile p, string slot, string id)
		{
			if (slot == "weapon") p.weaponInstance = id; else if (slot == "armor") p.armorInstance = id; else if (slot == "accessory") p.accessoryInstance = id;
		}

		/// <summary>
		/// Call after every instance change so the legacy definition-id fields match. A dangling
		/// instance id becomes "".
		/// </summary>
		public static void Project(CharacterProfile p)
		{
			p.weaponId = Find(p, p.weaponInstance)?.definitionId ?? ""; p.armorId = Find(p, p.armorInstance)?.definitionId ?? ""; p.accessoryId = Find(p, p.accessoryInstance)?.definitionId ?? "";
			p.inventoryIds = p.inventoryInstances.Select(id => Find(p, id)?.definitionId ?? "").ToArray();
		}

		public static bool EquipDefinition(CharacterProfile p, string definition, CharacterBalanceData data)
		{
			// An empty definition unequips the weapon slot. If no warehouse instance has the
			// definition, id is null and EquipInstance returns false.
			if (string.IsNullOrEmpty(definition)) return Unequip(p, "weapon", data);
			string id = p.inventoryInstances.FirstOrDefault(i => Find(p, i)?.definitionId == definition);
			return EquipInstance(p, id, data);
		}

		/// <summary>
		/// Moves the instance from the warehouse into its definition's slot, and appends any item
		/// already in that slot to the warehouse end.
		/// </summary>
		public static bool EquipInstance(CharacterProfile p, string id, CharacterBalanceData data)
		{
			if (p.version != 5 || string.IsNullOrEmpty(id) || !p.inventoryInstances.Contains(id)) return false;
			var instance = Find(p, id); var def = instance == null ? null : data.Item(instance.definitionId);
			if (def == null || !data.slots.Any(s => s.id == def.slot) || !EquipmentGenerator.Validate(instance, data, out _)) return false;
			var inv = p.inventoryInstances.ToList(); inv.Remove(id); var old = EquippedInstance(p, def.slot);
			if (!string.IsNullOrEmpty(old)) inv.Add(old); SetSlot(p, def.slot, id); p.inventoryInstances = inv.ToArray(); Project(p); return true;
		}
		public static bool Unequip(CharacterProfile p, string slot, CharacterBalanceData data)
		{
			// Returns true even when the slot was already empty. Unlike EquipInstance it does not
			// check the version.
			if (!data.slots.Any(s => s.id == slot)) return false; var id = EquippedInstance(p, slot);
			if (!string.IsNullOrEmpty(id)) p.inventoryInstances = p.inventoryInstances.Concat(new[] { id }).ToArray(); SetSlot(p, slot, ""); Project(p); return true;
		}
		public static CharacterProfile Session(CharacterProfile p)
		{
			// Warehouse instances are not part of a battle snapshot; carried slot instances are.
			if (p.version != 5) return p; var q = p.Copy();
			var carried = new[] { p.weaponInstance, p.armorInstance, p.accessoryInstance };
			// Equipped instances are copied so the snapshot does not share items with the profile.
			q.instances = p.instances.Where(i => carried.Contains(i.instanceId)).Select(i => i.Copy()).ToArray();
			q.inventoryInstances = Array.Empty<string>(); q.appliedSettlements = Array.Empty<string>(); q.gold = 0; Project(q); return q;
		}

		/// <summary>
		/// Maps every configured slot id to its equipped instance, or null when the slot is empty.
		/// </summary>
		public static IReadOnlyDictionary<string, EquipmentInstance> Entry(CharacterProfile p, CharacterBalanceData data) => data.slots.ToDictionary(s => s.id, s => Find(p, EquippedInstance(p, s.id)));

		/// <summary>
		/// Merges a dungeon result into a copy of the profile. Test runs and settlement ids already
		/// applied return an unchanged copy, so a receipt applied twice counts once.
		/// </summary>
		public static CharacterProfile Apply(CharacterProfile original, DungeonReceipt receipt, CharacterBalanceData data)
		{
			if (original.version != 5 || receipt.playerId != original.playerId || string.IsNullOrEmpty(receipt.settlementId)) throw new ArgumentException("Settlement identity mismatch");
			if (receipt.testRun || original.appliedSettlements.Contains(receipt.settlementId)) return original.Copy();
			var p = original.Copy(); var removed = new HashSet<string>(receipt.removeEntryIds ?? Array.Empty<string>());
			var all = p.instances.Where(i => !removed.Contains(i.instanceId)).ToList();
			// Persist the exact generated items. Never re-roll held rewards when applying a settlement.
			foreach (var item in receipt.held ?? Array.Empty<EquipmentInstance>())
			{
				var existing = all.FirstOrDefault(i => i.instanceId == item.instanceId);
				if (!EquipmentGenerator.Validate(item, data, out string error)) throw new ArgumentException(error);
				// An instance id that already exists must carry the same payload; otherwise the
				// whole settlement is rejected.
				if (existing != null && !EquipmentGenerator.SamePayload(existing, item)) throw new ArgumentException("Conflicting instance");
				if (existing == null) all.Add(EquipmentGenerator.NormalizeLegacy(item));
			}
			p.instances = all.ToArray(); p.weaponInstance = receipt.weaponInstance ?? ""; p.armorInstance = receipt.armorInstance ?? ""; p.accessoryInstance = receipt.accessoryInstance ?? "";
			string[] slots = { p.weaponInstance, p.armorInstance, p.accessoryInstance };
			// Every instance not named by the receipt's slots goes back to the warehouse, in
			// instance order.
			p.inventoryInstances = p.instances.Where(i => !slots.Contains(i.instanceId)).Select(i => i.instanceId).ToArray();
			// checked makes gold overflow throw instead of wrapping.
			p.gold = checked(p.gold + receipt.gold); p.appliedSettlements = p.appliedSettlements.Concat(new[] { receipt.settlementId }).ToArray();
			// Clears the run record only when the receipt belongs to the current run.
			if (p.dungeonRunId == receipt.runId) { p.dungeonRunId = ""; p.dungeonEntry = Array.Empty<EquipmentInstance>(); }
			Project(p);
			string v5;
			if (!CharacterRules.Validate(p, data, out v5)) throw new ArgumentException(v5);
			return p;
		}
	}

	public struct DungeonGroundState : Unity.Netcode.INetworkSerializable, IEquatable<DungeonGroundState>
	{
		public Unity.Collections.FixedString128Bytes id;
		public Unity.Collections.FixedString64Bytes definition;
		public Unity.Collections.FixedString64Bytes owner;
		public Vector3 position;
		public int gold;
		public Unity.Collections.FixedString4096Bytes equipmentJson;
		/// <summary>
		/// Parses the JSON again on every read; empty JSON gives null.
		/// </summary>
		public EquipmentInstance Equipment => equipmentJson.IsEmpty ? null : JsonUtility.FromJson<EquipmentInstance>(equipmentJson.ToString());
		/// <summary>
		/// Both sides must read and write the fields in this order.
		/// </summary>
		public void NetworkSerialize<T>(Unity.Netcode.BufferSerializer<T> s) where T : Unity.Netcode.IReaderWriter { s.SerializeValue(ref id); s.SerializeValue(ref definition); s.SerializeValue(ref owner); s.SerializeValue(ref position); s.SerializeValue(ref gold); s.SerializeValue(ref equipmentJson); }
		/// <summary>
		/// position uses Unity's approximate Vector3 equality, so tiny float differences still
		/// count as equal.
		/// </summary>
		public bool Equals(DungeonGroundState o) => id.Equals(o.id) && definition.Equals(o.definition) && owner.Equals(o.owner) && position == o.position && gold == o.gold && equipmentJson.Equals(o.equipmentJson);
	}

	[Serializable] public sealed class DungeonShopState
	{
		public int revision;
		public string[] items;
		public EquipmentInstance[] instances = Array.Empty<EquipmentInstance>();
		/// <summary>
		/// Returns the stock instance only if both arrays cover index, the item id is set, and the
		/// instance matches that definition with a non-empty id. Otherwise returns null.
		/// </summary>
		public EquipmentInstance AvailableInstance(int index)
		{
			if (items == null || index < 0 || index >= items.Length || string.IsNullOrEmpty(items[index]) ||
				instances == null || index >= instances.Length || instances[index] is not { } item ||
				item.definitionId != items[index] || string.IsNullOrEmpty(item.instanceId)) return null;
			return item;
		}
	}

	public static class DungeonCurrencyVisual
	{
		static Texture2D icon;
		static bool loaded;
		/// <summary>
		/// Loads on first access only. loaded is set even when the load returns null, so a missing
		/// icon is not retried, and later changes to the tuning path are not seen.
		/// </summary>
		public static Texture2D Icon { get { if (!loaded) { icon = Resources.Load<Texture2D>(DungeonArtTuning.Current.coinIcon); loaded = true; } return icon; } }
	}

	[Serializable] public sealed class DungeonEnvironmentProp
	{
		public int index, kind, hits, phase, epoch; public Vector3 position; public double changedAt; public bool closed;
		/// <summary>
		/// Index 3 gives "environment/3".
		/// </summary>
		public string Id => "environment/" + index;
	}

	[Serializable] public sealed class DungeonEnvironmentState
	{
		public DungeonEnvironmentProp[] props = Array.Empty<DungeonEnvironmentProp>();
	}

	public static class DungeonEquipmentProgress
	{
		public static string Source(DungeonNode node)
		{
			// Only Combat, Elite, Boss and Shop nodes on layer 1 or deeper have a drop source.
			if (node == null || node.layer < 1) throw new ArgumentException("A dungeon equipment roll requires a valid progress node.");
			return node.kind switch
			{
				"Combat" => "normal",
				"Elite" => "elite",
				"Boss" => "boss",
				"Shop" => "shop",
				_ => throw new ArgumentException("This dungeon node has no equipment generation source.")
			};
		}

		public static int SampleLevel(DungeonNode node, string difficulty, Func<double> nextUnit)
		{
			var data = EquipmentGeneration.Current;
			string source = Source(node);
			// Normal difficulty outside shops uses the normal-drop table when it has entries.
			// Single throws unless exactly one range covers the layer.
			var distribution = (difficulty == "normal" && source != "shop" && data.Generation.dungeonNormalDropDistributions.Length > 0
				? data.Generation.dungeonNormalDropDistributions : data.Generation.dungeonDistributions).Single(r =>
				r.source == source && r.firstLayer <= node.layer && node.layer <= r.lastLayer);
			var difficultyOption = data.Generation.dungeonDifficulties.Single(d => d.id == difficulty);
			long total = distribution.gradeWeights.Aggregate(0L, (sum, w) => checked(sum + w));
			if (total <= 0 || distribution.gradeWeights.Any(w => w < 0)) throw new InvalidOperationException("Invalid dungeon equipment weights.");
			double unit() { double r = nextUnit(); if (!double.IsFinite(r) || r < 0 || r >= 1) throw new ArgumentException("Equipment randomness must be in [0,1)."); return r; }
			// Weighted pick over grade indices. Weights [50,30,20] with a draw of 0.65 give pick
			// 65: cursor 50 does not pass, 80 does, so level 1.
			double pick = unit() * total; long cursor = 0; int level = -1;
			for (int i = 0; i < distribution.gradeWeights.Length; i++) { cursor += distribution.gradeWeights[i]; if (pick < cursor) { level = i; break; } }
			if (level < 0) throw new InvalidOperationException("Dungeon equipment grade selection failed.");
			// A second random draw happens only when the promotion chance is positive, which
			// changes how many values later generation consumes. Promotion is capped at the
			// maximum level.
			if (difficultyOption.promotionChancePercent > 0 && unit() < difficultyOption.promotionChancePercent / 100d)
				level = Math.Min(data.Generation.maximumEquipmentLevel, level + difficultyOption.promotionLevels);
			return level;
		}

		public static EquipmentInstance Generate(DungeonNode node, string difficulty, string definition, string id, Func<double> nextUnit, CharacterBalanceData equipment)
		{
			int level = SampleLevel(node, difficulty, nextUnit);
			// The same nextUnit stream continues into item generation, so the order of draws
			// decides the result.
			return EquipmentGenerator.Generate(definition, level, id, nextUnit, equipment);
		}
	}

	public readonly struct DungeonFireAreaSettings
	{
		public readonly float Duration, TickSeconds; public readonly int BurnStacks;
		public DungeonFireAreaSettings(float duration, float tickSeconds, int burnStacks) { Duration = duration; TickSeconds = tickSeconds; BurnStacks = burnStacks; }
		/// <summary>
		/// Both times must be finite and positive, the tick no longer than the duration, and at
		/// least one burn stack.
		/// </summary>
		public bool Valid => float.IsFinite(Duration) && float.IsFinite(TickSeconds) && Duration > 0 && TickSeconds > 0 && TickSeconds <= Duration && BurnStacks > 0;
	}
}

/*
 * Publishes the server's dungeon inventory to clients and answers whether a member may interact
 * with a point or a service. SyncDungeonInventory pushes the inventory to every member, rebuilds
 * the synced ground list for the current node and writes the shop as JSON. Interaction needs a
 * living member within the horizontal pickup range and, when the rules require it, a clear line of
 * sight at attack height.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class NetworkRoom : NetworkBehaviour
    {
        /// <summary>
        /// An unset synced value yields an empty shop rather than parse errors.
        /// </summary>
        public DungeonShopState DungeonShop => dungeonShop.Value.IsEmpty
            ? new DungeonShopState { items = Array.Empty<string>() } : JsonUtility.FromJson<DungeonShopState>(dungeonShop.Value.ToString());

        public IEnumerable<DungeonGroundState> DungeonGround => Enumerable.Range(0, dungeonGround.Count).Select(i => dungeonGround[i]);

        void SyncDungeonInventory()
        {
            if (!IsServer || dungeonInventory == null) return;
            foreach (var member in Members) member.DungeonSync(dungeonInventory);
            // The ground list is rebuilt from scratch, so it holds only items and unclaimed money
            // at the current node.
            dungeonGround.Clear();
            foreach (var item in dungeonInventory.Data.items.Where(i =>
                i.location == DungeonItemLocation.Ground && i.nodeId == DungeonNode?.id))
                dungeonGround.Add(new DungeonGroundState
                {
                    id = item.instanceId, definition = item.definitionId, owner = item.privateOwner ?? "",
                    position = item.position, equipmentJson = new FixedString4096Bytes(JsonUtility.ToJson(item.Instance))
                });
            foreach (var money in dungeonInventory.Data.money.Where(i => !i.claimed && i.nodeId == DungeonNode?.id))
                dungeonGround.Add(new DungeonGroundState
                {
                    id = money.id, owner = money.owner, position = money.position, gold = money.amount
                });
            dungeonShop.Value = new DungeonJsonState(JsonUtility.ToJson(new DungeonShopState
            {
                revision = dungeonInventory.Data.shopRevision, items = dungeonInventory.Data.shop,
                instances = Enumerable.Range(0, dungeonInventory.Data.shop.Length).Select(dungeonInventory.ShopInstance).ToArray()
            }));
        }

        public bool DungeonInteraction(RoomMember peer, Vector3 point, bool service = false)
        {
            if (peer.Health <= 0) return false;
            // Height is ignored, so range is measured on the ground plane only.
            Vector3 horizontal = Vector3.ProjectOnPlane(point - peer.transform.position, Vector3.up);
            float distance = horizontal.magnitude;
            if (distance > DungeonRules.Current.pickupRange) return false;
            // Very short distances skip the raycast, since normalizing a near-zero vector gives no
            // usable direction.
            if (!DungeonRules.Current.pickupLineOfSight || distance <= 0.001f) return true;
            var tuning = peer.GetComponent<NetworkPlayer>().Tuning;
            foreach (RaycastHit hit in Physics.RaycastAll(peer.transform.position +
                Vector3.up * tuning.attackHeight, horizontal.normalized, distance,
                tuning.combatMask, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll results are unordered, so every hit is checked. Combat targets, and
                // this room's service targets when service is true, never block; any other hit
                // closer than the point does.
                if (CombatTargets.IsTarget(hit.collider)) continue;
                if (service && hit.collider.GetComponent<DungeonServiceTarget>()?.Room == this) continue;
                if (hit.distance < distance) return false;
            }
            return true;
        }

        /// <summary>
        /// A shop is always available during the service stage, and a camp only until this member
        /// has decided.
        /// </summary>
        public bool DungeonServiceAvailable(RoomMember peer) => DungeonStage == DungeonStage.Service &&
            (DungeonNode.kind == "Shop" || (DungeonNode.kind == "Camp" && !peer.DungeonCampDecided));
    }
}

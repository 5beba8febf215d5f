/*
 * Keeps one run's dungeon ledger: player accounts and gold, equipment moving between bag, equipped
 * slots, ground and exit, reward plans, money bags and a single shop. Each mutating public method
 * first checks that the player is still active, edits Data in place, then calls Changed so the
 * account and ledger revisions advance; Accept lets a caller reject stale or replayed requests
 * against those revisions. Instance ids come from StableId over run and path strings, and choices
 * come from DungeonRandom seeded by Data.seed plus a path, so the same seed yields the same ids
 * and rolls. Reward parts flow from CreateReward through Reward or PlanMonsterRewards and
 * MonsterKilled to GeneratePart, and Settle ends a player's participation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace LabScavs
{
    public sealed class DungeonInventory
    {
        private readonly CharacterBalanceData equipment;
        private readonly DungeonRulesData rules;
        /// <summary>
        /// The ledger passed in is edited directly by every method; callers read it back from here.
        /// </summary>
        public DungeonLedgerData Data { get; }
        public DungeonInventory(DungeonLedgerData data, CharacterBalanceData equipment, DungeonRulesData rules)
        {
            Data = data;
            this.equipment = equipment;
            this.rules = rules;
            // Old save without equipment payloads: rebuild them from the
            // stored shop stock.
            if (Data.shop?.Length > 0 &&
                (Data.shopInstances == null || Data.shopInstances.Length == 0))
            {
                Data.shopInstances = Data.shop.Select((definition, n) =>
                {
                    // A sold or blank slot maps to a null payload, so shopInstances stays
                    // index-aligned with shop and ShopInstance's length check still accepts it;
                    // the id path matches ShopInstance's own fallback, so either route yields the
                    // same id.
                    return string.IsNullOrEmpty(definition) ? null : EquipmentGenerator.NormalizeLegacy(new EquipmentInstance
                    {
                        instanceId = StableId($"{Data.runId}/shop/{Data.shopNode}/{Data.shopRevision}/{n}"),
                        definitionId = definition
                    });
                }).ToArray();
            }
        }
        /// <summary>
        /// Returns null for an unknown player; Enter keeps player ids unique, so the first match is
        /// the only one.
        /// </summary>
        public DungeonAccount Account(string player) => Data.accounts.FirstOrDefault(p => p.playerId == player);
        /// <summary>
        /// Charges the cost for the given count of earlier successes, but only after every check
        /// passes and replace reports success; replace is never called when the player is inactive
        /// or short of gold.
        /// </summary>
        public bool TrySkillReroll(string player, int successful, Func<bool> replace)
        {
            var account = Account(player);
            long cost;
            if (account == null || account.exited || successful < 0 ||
                successful == int.MaxValue || replace == null ||
                (cost = rules.SkillRerollCost(successful)) > account.gold ||
                !replace()) return false;
            // The cost was just shown to be no more than account.gold, an int, so the narrowing
            // cast keeps its value.
            account.gold -= (int)cost;
            Changed(player);
            return true;
        }
        /// <summary>
        /// Ground, destroyed and exported items are excluded even if holder still names the player.
        /// </summary>
        public IEnumerable<DungeonItem> Held(string player) => Data.items.Where(i => i.holder == player && (i.location == DungeonItemLocation.Bag || i.location == DungeonItemLocation.Equipped));
        public DungeonItem Item(string id) => Data.items.FirstOrDefault(i => i.instanceId == id);
        /// <summary>
        /// Returns the lowest unused bag index or -1 when full; with backpackSlots 4 and bag items
        /// at 0 and 2, the result is 1.
        /// </summary>
        public int FreeSlot(string player) { int[] busy = Held(player).Where(i => i.location == DungeonItemLocation.Bag).Select(i => i.bagIndex).ToArray(); for (int n = 0; n < rules.backpackSlots; n++) if (!busy.Contains(n)) return n; return -1; }
        /// <summary>
        /// Every entry is validated before any is added, so one bad entry throws and leaves the
        /// ledger unchanged; null slot values are skipped.
        /// </summary>
        public void Enter(string player, IReadOnlyDictionary<string, EquipmentInstance> slots)
        {
            if (string.IsNullOrWhiteSpace(player) || Account(player) != null) throw new ArgumentException("Duplicate participant.");
            var added = new List<DungeonItem>();
            foreach (var pair in slots)
            {
                var item = pair.Value;
                if (item == null) continue;
                // Rejects empty ids, ids already in the ledger or repeated in this call, and items
                // whose definition slot differs from the dictionary key (an unknown definition
                // gives a null slot, which never equals a key).
                if (string.IsNullOrEmpty(item.instanceId) || Item(item.instanceId) != null || added.Any(i => i.instanceId == item.instanceId) ||
                    equipment.Item(item.definitionId)?.slot != pair.Key) throw new ArgumentException("Invalid entry equipment.");
                added.Add(new DungeonItem { instanceId = item.instanceId, definitionId = item.definitionId, entryOwner = player, holder = player,
                    slot = pair.Key, location = DungeonItemLocation.Equipped, source = "entry",
                    equipment = EquipmentGenerator.NormalizeLegacy(item) });
            }
            Data.items.AddRange(added);
            // entryIds is what Settle later reports as removeEntryIds.
            Data.accounts.Add(new DungeonAccount { playerId = player, entryIds = added.Select(i => i.instanceId).ToArray() });
            Changed(player);
        }
        /// <summary>
        /// The wrapping difference orders sequences across uint overflow: last 4294967295 and new 2
        /// give 3, so it is accepted, while equal or older values give zero or less. The sequence
        /// is stored before the revision check, so a request with a stale revision still consumes
        /// its sequence.
        /// </summary>
        public bool Accept(string player, uint sequence, int revision, out string error) { error = "请求已过期"; var account = Account(player); if (account == null || account.exited || account.outcome != DungeonOutcome.None || (account.hasSequence && (int)(sequence - account.sequence) <= 0)) return false; account.hasSequence = true; account.sequence = sequence; if (revision != account.revision) { return false; } error = ""; return true; }
        public bool Move(string player, string id, int destination, out string error)
        {
            // Swaps when the destination is taken: the occupant moves to the item's old index, so
            // no free slot is needed and bag indices stay unique.
            error = "物品不属于背包"; var item = Item(id);
            if (!Active(player) || item?.holder != player || item.location != DungeonItemLocation.Bag || destination < 0 || destination >= rules.backpackSlots) return false;
            var occupant = Held(player).FirstOrDefault(i => i.location == DungeonItemLocation.Bag && i.bagIndex == destination);
            if (occupant != null) occupant.bagIndex = item.bagIndex;
            item.bagIndex = destination; Changed(player); error = ""; return true;
        }
        public bool Equip(string player, string id, string slot, out string error)
        {
            // Only a bag item whose definition slot equals the requested slot can be equipped.
            error = "无法装备到此部位"; var item = Item(id); if (!Active(player) || item?.holder != player || item.location != DungeonItemLocation.Bag || equipment.Item(item.definitionId)?.slot != slot) return false;
            // The displaced item takes the bag index the new item is leaving, so equipping works
            // with a full bag.
            var old = Held(player).FirstOrDefault(i => i.location == DungeonItemLocation.Equipped && i.slot == slot); if (old != null) { old.location = DungeonItemLocation.Bag; old.slot = ""; old.bagIndex = item.bagIndex; }
            item.location = DungeonItemLocation.Equipped; item.slot = slot; item.bagIndex = -1; Changed(player); error = ""; return true;
        }
        public bool Unequip(string player, string slot, out string error, int destination = -1)
        {
            // A free slot is required even when a destination is given, and this runs before the
            // equipped item is looked up, so a full bag reports full even for an empty slot.
            error = "背包已满"; int free = FreeSlot(player); if (!Active(player) || free < 0) return false;
            if (destination >= 0)
            {
                // An explicit destination must be in range and empty; unlike Move, it never swaps.
                if (destination >= rules.backpackSlots || Held(player).Any(i =>
                    i.location == DungeonItemLocation.Bag &&
                    i.bagIndex == destination))
                {
                    error = "目标背包格没有空位";
                    return false;
                }
                free = destination;
            }
            var item = Held(player).FirstOrDefault(i => i.location == DungeonItemLocation.Equipped && i.slot == slot);
            if (item == null) { error = "该部位没有装备"; return false; }
            item.location = DungeonItemLocation.Bag; item.slot = ""; item.bagIndex = free; Changed(player); error = ""; return true;
        }
        public bool Drop(string player, string id, string node, Vector3 validatedPosition, out string error)
        {
            error = "只有背包装备可丢弃"; var item = Item(id); if (!Active(player) || item?.holder != player || item.location != DungeonItemLocation.Bag) return false;
            // Clearing holder and privateOwner lets any player at that node pick the item up.
            item.location = DungeonItemLocation.Ground; item.holder = ""; item.privateOwner = ""; item.nodeId = node; item.position = validatedPosition; item.bagIndex = -1; Changed(player); error = ""; return true;
        }
        public bool Pickup(string player, string id, string node, out string error)
        {
            error = "无法拾取此物品"; if (!Active(player)) return false;
            // Money bag ids are tried before item ids; a bag is claimable only by its owner, at
            // its node, once.
            var bag = Data.money.FirstOrDefault(m => m.id == id);
            if (bag != null)
            {
                if (bag.claimed || bag.owner != player || bag.nodeId != node) return false;
                // Summing in long catches overflow: gold 2,147,483,000 plus a 1,000 bag exceeds
                // int.MaxValue and is refused. Active already proved the account exists.
                if ((long)Account(player).gold + bag.amount > int.MaxValue) { error = "金币已到上限"; return false; }
                bag.claimed = true; Account(player).gold += bag.amount; Changed(player); error = ""; return true;
            }
            // A ground item with a privateOwner can be taken only by that player; pickup clears
            // the owner.
            var item = Item(id); if (item == null || item.location != DungeonItemLocation.Ground || item.nodeId != node || (!string.IsNullOrEmpty(item.privateOwner) && item.privateOwner != player)) return false;
            int free = FreeSlot(player); if (free < 0) { error = "背包已满"; return false; }
            item.location = DungeonItemLocation.Bag; item.holder = player; item.privateOwner = ""; item.bagIndex = free; Changed(player); error = ""; return true;
        }
        public void Reward(string player, DungeonNode node, bool alive, Vector3 position)
        {
            // A reward is created at most once per player and node, whether by this method or
            // PlanMonsterRewards.
            if (!Active(player) || Data.rewards.Any(r => r.owner == player && r.nodeId == node.id)) return;
            var reward = CreateReward(player, node);
            // Marks every part earned at once: index 0 is gold and index n is equipment n-1, hence
            // node.equipment + 1 entries. A dead player's parts stay unemitted until
            // ReleasePending.
            reward.earned = Enumerable.Repeat(true, node.equipment + 1).ToArray();
            if (alive) GenerateReward(reward, node.id, position);
            Changed(player);
        }

        private DungeonReward CreateReward(string player, DungeonNode node)
        {
            // Seeded by node and player, so replaying the same run picks the same definitions.
            var rng = new DungeonRandom(Data.seed, $"reward/{node.id}/{player}");
            var definitions = new List<string>();
            for (int n = 0; n < node.equipment; n++)
            {
                // A slot is eligible only while it still has a level-0 definition not yet chosen,
                // so the chosen definitions are distinct; once a slot's single base is taken, that
                // slot drops out.
                var openSlots = equipment.slots.Where(s => equipment.items.Any(i => i.slot == s.id && i.level == 0 && !definitions.Contains(i.id))).ToArray();
                string slotId = openSlots[rng.Index(openSlots.Length)].id;
                var candidates = equipment.items.Where(i => i.slot == slotId && i.level == 0 && !definitions.Contains(i.id)).ToArray();
                definitions.Add(candidates[rng.Index(candidates.Length)].id);
            }
            var rewardInstances = definitions.Select((definition, n) =>
            {
                // Each instance rolls from its own stream keyed by its index, so one instance's
                // rolls do not shift another's.
                var roll = new DungeonRandom(
                    Data.seed,
                    $"reward-equipment/{node.id}/{player}/{n}");
                string instanceId = StableId(
                    $"{Data.runId}/reward/{node.id}/{player}/{n}");
                return DungeonEquipmentProgress.Generate(
                    node, Data.difficultyId, definition, instanceId,
                    () => roll.Value, equipment);
            }).ToArray();
            // earned and emitted start all false; callers decide which parts are earned.
            var reward = new DungeonReward { owner = player, nodeId = node.id, gold = rules.Difficulty(Data.difficultyId).Gold(node.gold),
                definitions = definitions.ToArray(), instances = rewardInstances,
                earned = new bool[node.equipment + 1], emitted = new bool[node.equipment + 1] };
            // Adding before returning makes the reward visible to the once-only checks in Reward
            // and PlanMonsterRewards.
            Data.rewards.Add(reward); return reward;
        }

        /// <summary>
        /// Assigns each reward part (gold first, then each equipment) to a
        /// monster carrier; a part is earned when its carrier is killed.
        /// Rewards are planned once per player/node.
        /// </summary>
        public void PlanMonsterRewards(
            string player,
            DungeonNode node,
            ulong[] monsters)
        {
            if (!Active(player) || monsters.Length == 0 ||
                Data.rewards.Any(r => r.owner == player && r.nodeId == node.id))
                return;
            // The new reward's parts all start unearned here; MonsterKilled marks them.
            var reward = CreateReward(player, node);
            // Carriers are drawn without replacement and the pool is refilled once exhausted, so
            // with 2 monsters and 3 parts the first two parts go to different monsters and the
            // third to either.
            var pool = monsters.ToList();
            // The seed depends on the node only, so players given the same monster list at a node
            // get the same carrier assignment.
            var rng = new DungeonRandom(Data.seed, "carriers/" + node.id);
            reward.carriers = new ulong[node.equipment + 1];
            for (int n = 0; n < reward.carriers.Length; n++)
            {
                if (pool.Count == 0) pool.AddRange(monsters);
                int i = rng.Index(pool.Count);
                reward.carriers[n] = pool[i];
                pool.RemoveAt(i);
            }
            Changed(player);
        }

        /// <summary>
        /// Records the death of a reward carrier and marks the parts it carried
        /// as earned.
        /// </summary>
        public void MonsterKilled(string player, string node, ulong monster, bool alive, Vector3 point)
        {
            if (!Active(player)) return;
            var reward = Data.rewards.FirstOrDefault(
                r => r.owner == player && r.nodeId == node);
            if (reward?.carriers == null) return;
            // One monster can carry several parts; all of its unearned parts are marked in one
            // call.
            for (int i = 0; i < reward.carriers.Length; i++)
                if (reward.carriers[i] == monster && !reward.earned[i])
                {
                    reward.earned[i] = true;
                    // Living players receive immediately. A dead player's
                    // part waits until it is released later.
                    if (alive) GeneratePart(reward, node, point, i);
                    Changed(player);
                }
            // generated becomes true only after every part, gold included, has been emitted.
            reward.generated = reward.emitted.All(x => x);
        }
        public void ReleasePending(string player, string node, Vector3 position)
        {
            if (!Active(player)) return;
            // Pending parts drop at the current node and position, not the node that earned them.
            // Changed runs even when nothing was emitted.
            foreach (var reward in Data.rewards.Where(r => r.owner == player && !r.generated)) GenerateReward(reward, node, position);
            Changed(player);
        }
        private void GenerateReward(DungeonReward reward, string currentNode, Vector3 position)
        {
            // Unearned parts are skipped, so a reward can be emitted partly now and partly later.
            if (reward.generated) return;
            for (int part = 0; part < reward.earned.Length; part++)
            {
                if (!reward.earned[part] || reward.emitted[part]) continue;
                GeneratePart(reward, currentNode, position, part);
            }
            reward.generated = reward.emitted.All(x => x);
        }

        private void GeneratePart(DungeonReward reward, string currentNode, Vector3 position, int part)
        {
            // Emitting is once per part, which keeps the derived ids below from repeating.
            if (reward.emitted[part]) return;
            string prefix = $"{Data.runId}/reward/{reward.nodeId}/{reward.owner}";
            if (part == 0)
            {
                // Zero gold creates no bag, yet the part is still marked emitted below.
                if (reward.gold > 0) Data.money.Add(new DungeonMoneyBag { id = StableId($"{prefix}/gold"), owner = reward.owner, nodeId = currentNode, amount = reward.gold, position = position });
            }
            else
            {
                int i = part - 1;
                // Uses the planned instance when instances align with definitions, otherwise
                // builds a bare instance with a derived id.
                var instance = reward.instances == null ||
                    reward.instances.Length != reward.definitions.Length ?
                    new EquipmentInstance {
                        instanceId = StableId($"{prefix}/{i}"),
                        definitionId = reward.definitions[i]
                    } : reward.instances[i];
                // Parts are spread 0.8 units apart along x, so part 2 lands at position plus 1.6
                // on x.
                AddGround(instance, reward.owner, currentNode, position + Vector3.right * part * 0.8f, "reward");
            }
            // Set only after AddGround succeeds; if AddGround throws, the part stays pending.
            reward.emitted[part] = true;
        }
        /// <summary>
        /// Reopening the current node keeps its stock and revision; a new node restocks at revision
        /// 0. Only the ledger revision advances, since no player made the change.
        /// </summary>
        public void OpenShop(string node) { if (Data.shopNode == node) return; var stock = StockShop(node, 0); Data.shopNode = node; Data.shopRevision = 0; Data.shopInstances = stock; Data.shop = stock.Select(i => i.definitionId).ToArray(); Data.revision++; }
        /// <summary>
        /// Stock depends only on seed, node and revision, so the same inputs give the same three
        /// offers, one per slot in the fixed order.
        /// </summary>
        private EquipmentInstance[] StockShop(string node, int revision)
        {
            var generation = EquipmentGeneration.Current.Generation;
            string[] slots = {
                "weapon",
                "armor",
                "accessory"
            };
            // Throws unless the configured offer count matches the three fixed slots.
            if (generation.dungeonShopOfferCount != slots.Length)
                throw new System.InvalidOperationException("Dungeon shop requires the shared three-slot stock.");
            var rng = new DungeonRandom(Data.seed, $"shop/{node}/{revision}");
            return slots.Select((s, index) => {
                var bases = equipment.items.Where(
                    i => i.slot == s && i.level == 0).ToArray();
                // Base choices share one stream across slots, while each offer's rolls use a
                // stream keyed by its index.
                string baseId = bases[rng.Index(bases.Length)].id;
                var roll = new DungeonRandom(Data.seed, $"shop-equipment/{node}/{revision}/{index}");
                string instanceId = StableId($"{Data.runId}/shop/{node}/{revision}/{index}");
                return DungeonEquipmentProgress.Generate(rules.Node(node), Data.difficultyId, baseId, instanceId, () => roll.Value, equipment);
            }).ToArray();
        }
        public EquipmentInstance ShopInstance(int slot)
        {
            // Out-of-range or sold slots give null.
            if (slot < 0 || slot >= Data.shop.Length ||
                string.IsNullOrEmpty(Data.shop[slot])) return null;
            if (Data.shopInstances != null &&
                Data.shopInstances.Length == Data.shop.Length)
            {
                var stock = Data.shopInstances[slot];
                // A null or mismatched payload means the ledger's two arrays disagree, which
                // throws rather than selling the wrong item.
                if (stock == null || stock.definitionId != Data.shop[slot])
                    throw new InvalidOperationException(
                        "Shop equipment payload does not match stock.");
                // Returns the result of Copy, not the stored stock object.
                return stock.Copy();
            }
            return new EquipmentInstance
            {
                instanceId = StableId($"{Data.runId}/shop/{Data.shopNode}/{Data.shopRevision}/{slot}"),
                definitionId = Data.shop[slot]
            };
        }
        public bool Buy(string player, string node, int slot, int revision, Vector3 position, out string error)
        {
            // The revision must match the shop's current one; each sale or refresh bumps it, so
            // other requests made against the old stock fail here.
            error = "商品已变化"; if (!Active(player) || Data.shopNode != node || Data.shopRevision != revision || slot < 0 || slot >= Data.shop.Length || string.IsNullOrEmpty(Data.shop[slot])) return false;
            // The bag must have room even though the purchase lands on the ground, privately owned
            // by the buyer, rather than in the bag.
            if (FreeSlot(player) < 0) { error = "背包已满"; return false; }
            var sold = ShopInstance(slot);
            int value = EquipmentGenerator.Value(sold);
            // A negative value from EquipmentGenerator.Value aborts the purchase before any gold
            // moves.
            if (value < 0) { error = "商品价值不合法，未提交交易"; return false; }
            if (Account(player).gold < value) { error = "金币不足"; return false; }
            AddGround(sold, player, node, position, "purchase");
            // The slot becomes empty and its payload null, matching the state ShopInstance treats
            // as sold.
            Account(player).gold -= value; Data.shop[slot] = "";
            if (Data.shopInstances?.Length == Data.shop.Length)
                Data.shopInstances[slot] = null;
            Data.shopRevision++;
            Changed(player); error = ""; return true;
        }
        public bool RefreshShop(string player, string node, int revision, out string error)
        {
            error = "商品已变化";
            if (!Active(player) || Data.shopNode != node || Data.shopRevision != revision) return false;
            int cost = EquipmentGeneration.Current.Generation.dungeonShopRefreshCost;
            if (Account(player).gold < cost) { error = "金币不足"; return false; }
            // The checked increment throws on overflow, and stock is built before gold is taken,
            // so a throw leaves gold untouched.
            var stock = StockShop(node, checked(Data.shopRevision + 1));
            Account(player).gold -= cost;
            Data.shopRevision++;
            Data.shopInstances = stock;
            Data.shop = stock.Select(i => i.definitionId).ToArray();
            Changed(player);
            error = "";
            return true;
        }
        public bool Sell(string player, string node, string id, out string error)
        {
            error = "只有背包装备可出售"; var item = Item(id);
            // Selling needs the shop to be open at this node and the node's kind to be Shop; only
            // bag items qualify.
            if (!Active(player) || Data.shopNode != node || rules.Node(node)?.kind != "Shop" || item?.holder != player || item.location != DungeonItemLocation.Bag) return false;
            int value = EquipmentGenerator.SellValue(item.Instance);
            if (value < 0) { error = "装备价值不合法，未提交交易"; return false; }
            if ((long)Account(player).gold + value > int.MaxValue) { error = "金币已到上限"; return false; }
            // Sold items are destroyed, not returned to the shop's stock.
            item.location = DungeonItemLocation.Destroyed; item.holder = ""; item.slot = ""; item.bagIndex = -1;
            Account(player).gold += value; Changed(player); error = ""; return true;
        }
        public bool UseCamp(string player, string node)
        {
            // Each account can use a camp node once; the check short-circuits, so a missing
            // account is never dereferenced.
            var account = Account(player); if (!Active(player) || account.campUsed.Contains(node)) return false;
            account.campUsed = account.campUsed.Concat(new[] { node }).ToArray(); Changed(player); return true;
        }
        public void LeaveNode(string node)
        {
            // Applies to every player: unclaimed ground items at the node are destroyed and its
            // money bags closed. No account revision changes.
            foreach (var item in Data.items.Where(i => i.nodeId == node && i.location == DungeonItemLocation.Ground)) { item.location = DungeonItemLocation.Destroyed; item.holder = ""; }
            foreach (var bag in Data.money.Where(m => m.nodeId == node)) bag.claimed = true;
            Data.revision++;
        }
        public DungeonReceipt Settle(string player, DungeonOutcome outcome)
        {
            // Repeat calls return the first receipt, so settlement happens once per player.
            var existing = Data.receipts.FirstOrDefault(r => r.playerId == player); if (existing != null) return existing;
            var account = Account(player); if (account == null || outcome == DungeonOutcome.None) throw new ArgumentException("Invalid settlement.");
            // Victory or Retreat keeps all held items and gold; any other outcome keeps only items
            // the player entered with and pays no gold.
            bool safe = outcome == DungeonOutcome.Victory || outcome == DungeonOutcome.Retreat;
            // entryOwner limits a losing player to their own entry items, even ones that were
            // dropped and picked back up.
            var held = Held(player).Where(i => safe || i.entryOwner == player).ToArray();
            var receipt = new DungeonReceipt { runId = Data.runId, settlementId = StableId(Data.runId + "/settlement/" + player), playerId = player,
                testRun = Data.testRun, outcome = outcome, gold = safe ? account.gold : 0, removeEntryIds = account.entryIds,
                held = held.Select(i => i.Instance).ToArray(), weaponInstance = held.FirstOrDefault(i => i.slot == "weapon")?.instanceId,
                armorInstance = held.FirstOrDefault(i => i.slot == "armor")?.instanceId,
                accessoryInstance = held.FirstOrDefault(i => i.slot == "accessory")?.instanceId };
            // Kept items are marked Exported and all others are destroyed, so nothing stays in
            // the bag or equipped slots after exit.
            foreach (var i in Held(player).ToArray()) i.location = held.Contains(i) ? DungeonItemLocation.Exported : DungeonItemLocation.Destroyed;
            // exited makes Active false, so every later mutation for this player is refused.
            account.outcome = outcome; account.exited = true; Data.receipts.Add(receipt); Changed(player); return receipt;
        }
        public void AssertInvariant()
        {
            // Fails on repeated instance ids, on payloads EquipmentGenerator.Validate rejects, and
            // on bag or slot states the methods above never produce.
            if (Data.items.Select(i => i.instanceId).Distinct().Count() != Data.items.Count) throw new InvalidOperationException("Duplicate instance.");
            foreach (var item in Data.items) if (!EquipmentGenerator.Validate(item.Instance, equipment, out string error)) throw new InvalidOperationException("Invalid dungeon equipment: " + error);
            foreach (var account in Data.accounts)
            {
                var held = Held(account.playerId).ToArray(); var bag = held.Where(i => i.location == DungeonItemLocation.Bag).ToArray(); var worn = held.Where(i => i.location == DungeonItemLocation.Equipped).ToArray();
                // Bag indices must be within backpackSlots and unique, and gold must not be
                // negative.
                if (account.gold < 0 || bag.Length > rules.backpackSlots || bag.Any(i => i.bagIndex < 0 || i.bagIndex >= rules.backpackSlots) || bag.Select(i => i.bagIndex).Distinct().Count() != bag.Length) throw new InvalidOperationException("Invalid backpack/wallet.");
                // Each slot holds at most one item, and that item's definition must belong to that
                // slot.
                if (worn.Select(i => i.slot).Distinct().Count() != worn.Length || worn.Any(i => equipment.Item(i.definitionId)?.slot != i.slot)) throw new InvalidOperationException("Invalid equipped instance.");
            }
        }
        private bool Active(string player) => Account(player) != null && Account(player).outcome == DungeonOutcome.None && !Account(player).exited;
        /// <summary>
        /// Needs an existing account; every caller reaches it only after Active or an explicit
        /// account check.
        /// </summary>
        private void Changed(string player) { Account(player).revision++; Data.revision++; }
        private void AddGround(EquipmentInstance instance, string owner, string node, Vector3 position, string source)
        {
            // Validation runs before insertion, so an invalid or repeated instance never enters
            // the ledger.
            if (instance == null || !EquipmentGenerator.Validate(instance, equipment, out string error)) throw new InvalidOperationException("Invalid ground equipment.");
            if (Item(instance.instanceId) != null) throw new InvalidOperationException("Repeated item event.");
            // Ground items have no holder; privateOwner reserves them for one player until pickup.
            Data.items.Add(new DungeonItem { instanceId = instance.instanceId, definitionId = instance.definitionId,
                equipment = EquipmentGenerator.NormalizeLegacy(instance), privateOwner = owner,
                nodeId = node, position = position, location = DungeonItemLocation.Ground, source = source });
        }
        /// <summary>
        /// Returns the first 32 hex characters, 16 bytes, of the SHA-256 hash of the UTF-8 text,
        /// lowercased, so the same path always gives the same id.
        /// </summary>
        public static string StableId(string text) { using var h = SHA256.Create(); return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Substring(0, 32).ToLowerInvariant(); }
    }
}

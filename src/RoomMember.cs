/*
 * Holds one player's replicated room state: seat, team and colour, character profile and derived
 * stats, health, skill draft and active loadout, and dungeon pack. Only the server writes it;
 * every peer can read it. Owner clients call public wrappers that stamp the current room epoch,
 * and the choice or loadout revision where one applies, onto owner-only server RPCs. The server
 * checks the sender and those stamps, then forwards to NetworkRoom or the SkillSelection helper,
 * and adds every refusal to the rejected counter. Character and stats travel as JSON that
 * ReadCharacter parses back into Character and Stats. Dungeon entry and settlement make a round
 * trip: the server sends data to the owner, the owner writes its local DungeonStore and
 * acknowledges back to the server.
 */
using System;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed partial class RoomMember : NetworkBehaviour
    {
        /// <summary>
        /// Raised when each selection round begins and after each successful reroll. Selection and
        /// loadout RPCs carry the value the client saw and are refused on mismatch, so a click
        /// aimed at an old offer list cannot apply to a new one.
        /// </summary>
        private readonly NetworkVariable<int> choiceRevision = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Draft rounds left in arena or dungeon learning. CompleteLearning lowers it (never below
        /// 0) and opens another round while it stays above zero.
        /// </summary>
        private readonly NetworkVariable<int> remainingChoices = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Set together with remainingChoices by BeginArenaLearning and zeroed by
        /// ResetArenaLearning; nothing else shown here changes it.
        /// </summary>
        private readonly NetworkVariable<int> totalChoices = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Length of the selection helper's unseen ranked skill list for the current owned ranks.
        /// It is recomputed after a profession draw or a reroll and zeroed when a selection begins.
        /// </summary>
        private readonly NetworkVariable<int> unseenRerollCount = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Arena reroll budget: each arena reroll spends one and AddRerollsServer adds to it.
        /// </summary>
        private readonly NetworkVariable<int> rerolls = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Counts rerolls already used in the dungeon during the current selection. It counts up
        /// rather than down, and ServerBeginSelection returns it to zero.
        /// </summary>
        private readonly NetworkVariable<int> dungeonSkillRerolls = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);

        /// <summary>
        /// Each entry pairs an index into the catalog's skill array with a level. LearnRpc replaces
        /// the whole list after every learn.
        /// </summary>
        private NetworkList<OwnedSkillState> ownedSkillIndices;
        /// <summary>
        /// Catalog indices of the current offers; OfferedSkills shows a negative entry as an empty
        /// string.
        /// </summary>
        private NetworkList<int> offeredSkillIndices;

        public int UnseenRerollCount => unseenRerollCount.Value;

        /// <summary>
        /// Server-only, because it writes a server-permission variable; called after any change to
        /// the offers.
        /// </summary>
        private void UpdateRerollPoolServer()
        {
            unseenRerollCount.Value = selection
                .UnseenRanked(SkillCatalog.Current, OwnedRanks).Length;
        }

        public int DungeonSkillRerolls => dungeonSkillRerolls.Value;
        /// <summary>
        /// Passes the rerolls already used this selection to the dungeon rules. The first reroll is
        /// priced at count 0, the second at 1, and so on.
        /// </summary>
        public long DungeonSkillRerollCost =>
            LabScavs.DungeonRules.Current.SkillRerollCost(DungeonSkillRerolls);

        private void ResetDungeonSkillRerollsServer()
        {
            if (IsServer) dungeonSkillRerolls.Value = 0;
        }
        public int ChoiceRevision => choiceRevision.Value;
        public int RemainingChoices => remainingChoices.Value;
        public int TotalChoices => totalChoices.Value;
        public int Rerolls => rerolls.Value;
        public int InitialSlot => initialSlot;
        public void SetSpawnServer(Vector3 position)
        {
            if (IsServer) spawnPosition.Value = position;
        }
        /// <summary>
        /// Sends the epoch seen now; if the room has moved on to another epoch, the server counts
        /// the request as rejected.
        /// </summary>
        public void ChooseMode(GameMode mode)
        {
            ModeRpc(mode, Epoch);
        }
        /// <summary>
        /// Every refusal, whether from a missing room, a foreign sender or TryMode returning false,
        /// raises the rejected counter. TryMode runs only after the other checks pass.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ModeRpc(GameMode mode, int epoch, RpcParams rpc = default)
        {
            var room = Room;
            if (room == null || !IsServer || rpc.Receive.SenderClientId != OwnerClientId ||
                !room.TryMode(this, mode, epoch))
                rejected.Value++;
        }

        /// <summary>
        /// Set at spawn to the room origin plus the slot's offset and changed by SetSpawnServer.
        /// Resets and dungeon transitions teleport the player here.
        /// </summary>
        private readonly NetworkVariable<Vector3> spawnPosition = new(
            Vector3.zero, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// NetworkObjectId of the room. Room looks it up in the spawn manager on every read, so
        /// Room is null before spawn or while that object is not spawned locally.
        /// </summary>
        private readonly NetworkVariable<ulong> roomObject = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> team = new(
            1, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Index into the room tuning's playerColors. It starts as the join slot and is changed by
        /// ServerSelection.
        /// </summary>
        private readonly NetworkVariable<int> color = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> ready = new(
            false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Whole CharacterProfile serialized to JSON. ReadCharacter turns it back into Character on
        /// every peer.
        /// </summary>
        private readonly NetworkVariable<EquipmentJsonState> characterData = new(
            default, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// DerivedStats from CharacterRules.Calculate as JSON, parsed into Stats. MaxHealth depends
        /// on it.
        /// </summary>
        private readonly NetworkVariable<Unity.Collections.FixedString4096Bytes> derivedData = new(
            default, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// -1 means no profession drawn in the current round; RerollRpc refuses while it is
        /// negative.
        /// </summary>
        private readonly NetworkVariable<int> professionIndex = new(
            -1, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> selectionComplete = new(
            false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server-side draft state behind the offers. It is not replicated, so clients see it only
        /// through offeredSkillIndices.
        /// </summary>
        private readonly SkillSelection selection = new();
        private readonly NetworkVariable<bool> practiceRequested = new(
            false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<int> health = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Server time at which a dead body stops showing. It is set when health drops to zero and
        /// reset to 0 on revive.
        /// </summary>
        private readonly NetworkVariable<double> deathHideAt = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Round-trip time sampled by the server in Update; -1 means no sample.
        /// </summary>
        private readonly NetworkVariable<int> pingMilliseconds = new(
            -1, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Raised once for each refused owner request and exposed as RejectedRequests.
        /// </summary>
        private readonly NetworkVariable<int> rejected = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Raised on every change to equippedSkillIndices. ArrangeSkillRpc requires the client's
        /// copy to match it.
        /// </summary>
        private readonly NetworkVariable<int> loadoutRevision = new(
            0, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// One entry per active slot, holding a catalog index or -1 for an empty slot.
        /// ClearLoadoutServer sizes it to MaxActiveSkills.
        /// </summary>
        private NetworkList<int> equippedSkillIndices;
        /// <summary>
        /// Owner-local counter that is pre-incremented per dungeon command, so the first command
        /// carries 1. The room checks it.
        /// </summary>
        private uint dungeonSequence;

        private readonly NetworkVariable<DungeonJsonState> dungeonPack = new(
            default, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<Unity.Collections.FixedString512Bytes> dungeonMessage = new(
            default, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<Unity.Collections.FixedString64Bytes> dungeonVote = new(
            default, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<Unity.Collections.FixedString64Bytes> dungeonTie = new(
            default, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> dungeonReady = new(
            false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> dungeonCampDecided = new(
            false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        private readonly NetworkVariable<bool> dungeonExited = new(
            false, NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission.Server);
        /// <summary>
        /// Cache for the DungeonPack getter: JSON is parsed again only when the replicated text
        /// differs from the last text read.
        /// </summary>
        private string readPack = "";
        private DungeonPack pack = new();
        /// <summary>
        /// Also requires dungeon mode, so an exit flag left over from a run is ignored in other
        /// modes.
        /// </summary>
        public bool DungeonExited => Room?.Mode == GameMode.Dungeon && dungeonExited.Value;
        public string DungeonMessage => dungeonMessage.Value.ToString();
        public bool DungeonReady => dungeonReady.Value;
        public string DungeonVote => dungeonVote.Value.ToString();
        public string DungeonTieChoice => dungeonTie.Value.ToString();
        /// <summary>
        /// The setter does nothing on clients.
        /// </summary>
        public bool DungeonCampDecided { get => dungeonCampDecided.Value; set { if (IsServer) dungeonCampDecided.Value = value; } }
        /// <summary>
        /// Local and not replicated: DungeonShopRpc sets it on the owner and DungeonBeginRpc clears
        /// it.
        /// </summary>
        public bool DungeonShopOpen { get; set; }
        public DungeonReceipt LastDungeonReceipt { get; private set; }
        public bool DungeonSettlementSaved { get; private set; }
        /// <summary>
        /// Callers share one cached object. When the JSON changes it is replaced, not updated, and
        /// empty JSON gives a fresh empty pack.
        /// </summary>
        public DungeonPack DungeonPack { get { string json = dungeonPack.Value.ToString(); if (json != readPack) { readPack = json; pack = string.IsNullOrEmpty(json) ? new DungeonPack() : JsonUtility.FromJson<DungeonPack>(json); } return pack; } }
        /// <summary>
        /// Only profiles below version 5 are upgraded. ReadCharacter runs at once so Character on
        /// the server reflects the upgrade without waiting for the change callback.
        /// </summary>
        public void DungeonUpgradeCharacter() { if (!IsServer || Character.version >= 5) return; characterData.Value = new EquipmentJsonState(JsonUtility.ToJson(CharacterInstances.Session(CharacterInstances.Upgrade(Character, CharacterBalance.Current)))); ReadCharacter(); }
        public void DungeonResetVote() { if (IsServer) { dungeonReady.Value = false; dungeonVote.Value = default; dungeonTie.Value = default; } }
        public void DungeonSetReady(bool value) { if (IsServer) dungeonReady.Value = value; }
        /// <summary>
        /// A tie ballot goes to the tie choice and leaves the regular vote untouched.
        /// </summary>
        public void DungeonSetVote(string value, bool tie) { if (!IsServer) return; if (tie) dungeonTie.Value = value; else dungeonVote.Value = value; }
        public void DungeonSay(string text) { if (IsServer) dungeonMessage.Value = text ?? ""; }
        /// <summary>
        /// Rebuilds the replicated pack and the equipped character from this player's inventory
        /// account. It does nothing off the server or when the player has no account.
        /// </summary>
        public void DungeonSync(DungeonInventory inventory)
        {
            if (!IsServer) return;
            var account = inventory.Account(Character.playerId);
            if (account == null) return;
            // Materialized once so the same items feed both the pack and the equipment projection.
            var items = inventory.Held(Character.playerId).ToArray();
            var newPack = new DungeonPack
            {
                revision = account.revision,
                gold = account.gold,
                items = items.Select(i => new DungeonHeldItem
                {
                    id = i.instanceId,
                    definition = i.definitionId,
                    slot = i.slot ?? "",
                    index = i.bagIndex,
                    ownEntry = i.entryOwner == Character.playerId,
                    equipment = i.Instance
                }).ToArray()
            };
            dungeonPack.Value = new DungeonJsonState(JsonUtility.ToJson(newPack));
            // Exited players still get the updated pack and flag, but their health is forced to 0
            // and their character is left unchanged.
            dungeonExited.Value = account.exited;
            if (account.exited) { health.Value = 0; return; }
            // Captured before the copy is edited, so a weapon swap can be detected after
            // projection.
            string oldWeapon = Character.weaponInstance;
            // Works on a copy so characterData is rewritten only if the resulting JSON differs.
            var c = Character.Copy();
            // Only equipped items become the character's instances. Inventory instances are
            // cleared because bag contents are carried by the pack.
            c.instances = items.Where(i => i.location == DungeonItemLocation.Equipped)
                .Select(i => i.Instance).ToArray();
            c.inventoryInstances = Array.Empty<string>();
            // Each of the three slots receives the first equipped item with that slot name, or an
            // empty string, which clears it.
            foreach (string slot in new[] { "weapon", "armor", "accessory" })
                CharacterInstances.SetSlot(c, slot,
                    items.FirstOrDefault(i => i.location == DungeonItemLocation.Equipped && i.slot == slot)?.instanceId ?? "");
            CharacterInstances.Project(c);
            string next = JsonUtility.ToJson(c);
            // Comparing JSON text skips the rewrite and the stat recalculation when nothing
            // changed; for example, a change to gold alone updates only the pack.
            if (next != characterData.Value.ToString())
            {
                characterData.Value = new EquipmentJsonState(next);
                // ReadCharacter comes first so the recalculation sees the new profile.
                ReadCharacter(); RecalculateStatsServer();
                if (oldWeapon != c.weaponInstance) player.DungeonWeaponChanged();
            }
        }
        public void DungeonNodeTransition()
        {
            if (!IsServer) return;
            // Health and mana are captured before the resets so they can be carried into the next
            // node.
            int oldHealth = Health, oldMana = GetComponent<NetworkSkills>().Mana;
            GetComponent<NetworkSkills>().ResetServer();
            GetComponent<NetworkControl>().ResetServer(); RecalculateStatsServer();
            // Capped at the recalculated maximum: with old health 120 and a new maximum of 100,
            // the player keeps 100.
            health.Value = Mathf.Min(oldHealth, MaxHealth);
            // Mana is restored only after the stats are recalculated.
            GetComponent<NetworkSkills>().SetDungeonManaServer(oldMana);
            player.ServerReset(SpawnPosition);
        }
        public void DungeonCampRestore()
        {
            if (!IsServer) return;
            bool dead = Health <= 0;
            GetComponent<NetworkSkills>().ResetServer();
            GetComponent<NetworkControl>().ResetServer(); RecalculateStatsServer();
            // Heals a fraction of maximum health: with MaxHealth 200 and a fraction of 0.25 the
            // gain is 50.
            int gain = Mathf.RoundToInt(MaxHealth * DungeonRules.Current.campHealthFraction);
            // A dead player counts from 0 and comes back at 50 in that example; a living player at
            // 180 is capped at 200.
            health.Value = Mathf.Min(MaxHealth, (dead ? 0 : Health) + gain);
            // A revived player restarts with no mana at the spawn point.
            if (dead) { GetComponent<NetworkSkills>().SetDungeonManaServer(0); player.ServerReset(SpawnPosition); }
        }
        /// <summary>
        /// Runs on the server, since only the server may invoke DungeonBeginRpc. It snapshots the
        /// equipment instances the player holds and sends them to the owner in a JSON envelope.
        /// </summary>
        public void DungeonBeginLocal(string run, bool test)
        {
            var items = Room.DungeonInventory.Held(Character.playerId).Select(i => i.Instance).ToArray();
            DungeonBeginRpc(run, Character.playerId, JsonUtility.ToJson(new DungeonEntryEnvelope { items = items }), test);
        }
        /// <summary>
        /// On the owner this clears the last receipt, the settlement flag and the shop flag. It
        /// then writes the entry into the local DungeonStore and always acknowledges, passing the
        /// success flag and error text.
        /// </summary>
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonBeginRpc(string run, string playerId, string json, bool test)
        {
            LastDungeonReceipt = null;
            DungeonSettlementSaved = false;
            DungeonShopOpen = false;
            var envelope = JsonUtility.FromJson<DungeonEntryEnvelope>(json);
            bool okay = DungeonStore.BeginLocal(run, playerId, envelope.items, test, out string error);
            DungeonEntryAckRpc(run, okay, error);
        }

        /// <summary>
        /// The acknowledgement is forwarded only when it comes from this member's owner.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void DungeonEntryAckRpc(string run, bool okay, string error,
            RpcParams rpc = default)
        {
            if (IsServer && rpc.Receive.SenderClientId == OwnerClientId)
                Room?.DungeonEntryAck(this, run, okay, error);
        }
        public void DungeonReceipt(DungeonReceipt receipt)
        {
            if (IsServer) DungeonReceiptRpc(JsonUtility.ToJson(receipt));
        }
        /// <summary>
        /// The owner stores the receipt, settles it into the local store and records whether that
        /// worked. It then acknowledges with the receipt's run id.
        /// </summary>
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonReceiptRpc(string json)
        {
            LastDungeonReceipt = JsonUtility.FromJson<DungeonReceipt>(json);
            bool okay = DungeonStore.SettleLocal(LastDungeonReceipt, out string error);
            DungeonSettlementSaved = okay;
            DungeonReceiptAckRpc(LastDungeonReceipt.runId, okay, error);
        }

        /// <summary>
        /// Accepted only when the run id matches the room's current run. It sets this member's
        /// dungeon message to a saved text or a failure text that includes the error.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void DungeonReceiptAckRpc(string run, bool okay, string error,
            RpcParams rpc = default)
        {
            if (IsServer && rpc.Receive.SenderClientId == OwnerClientId
                && run == Room?.DungeonRun)
                DungeonSay(okay ? "结算已保存" : $"结算保存失败：{error}；可重试领取同一凭据");
        }

        /// <summary>
        /// Owner-only. The pack revision sent is the one this client currently sees, so the room
        /// can tell a command was aimed at an outdated pack.
        /// </summary>
        public void DungeonInteract(DungeonCommand command,
            string item = "", int index = 0, int shopRevision = -1)
        {
            if (IsOwner && IsSpawned)
                DungeonCommandRpc(command, item, index, shopRevision,
                    ++dungeonSequence, DungeonPack.revision, Epoch);
        }
        /// <summary>
        /// Only the owner's commands under the room's current epoch reach the room; a command sent
        /// before a stage change is refused like any stale request. The room checks the sequence
        /// and pack revision itself.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void DungeonCommandRpc(DungeonCommand command, string item, int index,
            int shopRevision, uint sequence, int revision, int epoch, RpcParams rpc = default)
        {
            var room = Room;
            if (room == null || !IsServer || rpc.Receive.SenderClientId != OwnerClientId ||
                epoch != room.Epoch)
            {
                rejected.Value++;
                return;
            }
            room.DungeonCommand(this, command, item, index, shopRevision, sequence, revision);
        }
        public void DungeonOpenShop()
        {
            if (IsServer) DungeonShopRpc();
        }
        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonShopRpc() { DungeonShopOpen = true; }

        /// <summary>
        /// Always MaxActiveSkills entries: a slot past the list's end or holding -1 reads as "".
        /// For example, with 4 slots and indices [3, -1], the result is [id of 3, "", "", ""].
        /// </summary>
        public string[] EquippedSkills =>
            Enumerable.Range(0, SkillCatalog.Current.MaxActiveSkills)
                .Select(i => i < equippedSkillIndices.Count && equippedSkillIndices[i] >= 0
                    ? SkillCatalog.Current.Data.skills[equippedSkillIndices[i]].id : "")
                .ToArray();
        /// <summary>
        /// Owned skills whose catalog type equals the literal also used by AutoEquipNewSkillServer
        /// and that are not equipped. EquippedSkills is rebuilt for each owned skill checked.
        /// </summary>
        public string[] ReserveSkills => OwnedSkills.Where(id =>
            SkillCatalog.Current.Find(id).type == "主动" && !EquippedSkills.Contains(id)).ToArray();
        public bool HasEquippedSkill(string id) =>
            !string.IsNullOrEmpty(id) && EquippedSkills.Contains(id);
        public int LoadoutRevision => loadoutRevision.Value;
        /// <summary>
        /// Outside the dungeon the room phase decides. In the dungeon the player must not have
        /// exited and the room must currently allow loadout changes.
        /// </summary>
        public bool CanArrangeSkills => Room != null &&
            (Room.Mode != GameMode.Dungeon
                ? ActiveSkillLoadout.Editable(Room.Phase)
                : !DungeonExited && Room.DungeonCanAdjustActiveLoadout);
        /// <summary>
        /// The id is converted to a catalog index; an unknown id becomes -1, which the server
        /// refuses.
        /// </summary>
        public void ArrangeSkill(string id, int slot, int epoch, int revision, int choice)
        {
            if (IsSpawned && IsOwner)
                ArrangeSkillRpc(SkillIndex(id), slot, epoch, revision, choice);
        }
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ArrangeSkillRpc(int index, int slot, int epoch, int revision, int choice,
            RpcParams rpc = default)
        {
            // The index bounds are checked before the catalog array is indexed. TryChange then
            // proposes the complete new loadout as next.
            if (!IsServer || rpc.Receive.SenderClientId != OwnerClientId ||
                !CanArrangeSkills || epoch != Epoch || revision != LoadoutRevision ||
                choice != ChoiceRevision || index < 0 ||
                index >= SkillCatalog.Current.Data.skills.Length ||
                !ActiveSkillLoadout.TryChange(SkillCatalog.Current, OwnedSkills, EquippedSkills,
                    SkillCatalog.Current.Data.skills[index].id, slot, out string[] next))
            {
                rejected.Value++;
                return;
            }
            // Every slot is written back from the proposal as a catalog index, followed by a
            // single revision bump for the whole change.
            for (int i = 0; i < next.Length; i++) equippedSkillIndices[i] = SkillIndex(next[i]);
            loadoutRevision.Value++;
        }
        /// <summary>
        /// Rebuilds the loadout as MaxActiveSkills empty (-1) slots and invalidates any arrangement
        /// request still in flight.
        /// </summary>
        private void ClearLoadoutServer()
        {
            equippedSkillIndices.Clear();
            for (int i = 0; i < SkillCatalog.Current.MaxActiveSkills; i++)
                equippedSkillIndices.Add(-1);
            loadoutRevision.Value++;
        }
        /// <summary>
        /// Acts only on the first acquisition of a skill of that type, and only while the owned
        /// count of that type does not exceed the slot count. With 4 slots and 4 such skills owned,
        /// the new one fills the first empty slot; with 5 owned, nothing is equipped. When no slot
        /// is empty, nothing changes.
        /// </summary>
        private void AutoEquipNewSkillServer(string id, bool firstAcquisition)
        {
            if (!firstAcquisition || SkillCatalog.Current.Find(id)?.type != "主动" ||
                OwnedSkills.Count(key => SkillCatalog.Current.Find(key).type == "主动")
                    > SkillCatalog.Current.MaxActiveSkills) return;
            int empty = System.Array.IndexOf(EquippedSkills, "");
            if (empty >= 0)
            {
                equippedSkillIndices[empty] = SkillIndex(id);
                loadoutRevision.Value++;
            }
        }
        public void ChooseDungeonDifficulty(int index)
        {
            DungeonDifficultyRpc(index, Epoch);
        }
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void DungeonDifficultyRpc(int index, int requestEpoch, RpcParams rpc = default)
        {
            if (!IsServer || rpc.Receive.SenderClientId != OwnerClientId ||
                Room == null || !Room.TryDungeonDifficulty(this, index, requestEpoch))
                rejected.Value++;
        }

        /// <summary>
        /// Skill ids in the same order as ownedSkillIndices.
        /// </summary>
        public string[] OwnedSkills => Enumerable.Range(0, ownedSkillIndices.Count)
            .Select(i => SkillCatalog.Current.Data.skills[ownedSkillIndices[i].Index].id).ToArray();
        public SkillRank[] OwnedRanks => Enumerable.Range(0, ownedSkillIndices.Count)
            .Select(i => new SkillRank(
                SkillCatalog.Current.Data.skills[ownedSkillIndices[i].Index].id,
                ownedSkillIndices[i].Level)).ToArray();
        /// <summary>
        /// LearnRpc treats a result of 0 as not yet owned.
        /// </summary>
        public int SkillLevel(string id) =>
            OwnedRanks.FirstOrDefault(s => s.id == id).level;
        public string[] OfferedSkills => Enumerable.Range(0, offeredSkillIndices.Count)
            .Select(i => offeredSkillIndices[i] < 0
                ? "" : SkillCatalog.Current.Data.skills[offeredSkillIndices[i]].id).ToArray();
        public int SelectedProfession => professionIndex.Value;
        public bool SelectionComplete => selectionComplete.Value;
        public bool PracticeRequested => practiceRequested.Value;
        public void RequestSkillLearning()
        {
            if (IsSpawned && IsOwner) RequestLearningRpc(Epoch);
        }
        /// <summary>
        /// Sends the caller's epoch instead of the current one, and does nothing unless
        /// LobbySmokeProbe.Enabled. The other Replay methods follow the same rule.
        /// </summary>
        public void ReplayLearningForVerification(int epoch)
        {
            if (LobbySmokeProbe.Enabled) RequestLearningRpc(epoch);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void RequestLearningRpc(int epoch, RpcParams rpc = default)
        {
            if (!IsServer || rpc.Receive.SenderClientId != OwnerClientId ||
                Room == null || !Room.TryRequestLearning(this, epoch))
                rejected.Value++;
        }
        public void ServerPracticeRequest(bool value)
        {
            if (IsServer) practiceRequested.Value = value;
        }
        /// <summary>
        /// These wrappers stamp Epoch and ChoiceRevision at the moment of the call. If the server
        /// has started another round since then, ValidSelectionRequest refuses the request.
        /// </summary>
        public void SelectProfession(int index)
        {
            ProfessionRpc(index, Epoch, ChoiceRevision);
        }
        /// <summary>
        /// A replaceIndex of -1 means no replacement; otherwise it is the catalog index of the
        /// skill to give up.
        /// </summary>
        public void LearnSkill(int slot, int replaceIndex = -1)
        {
            LearnRpc(slot, replaceIndex, Epoch, ChoiceRevision);
        }
        public void SkipSkills()
        {
            SkipSkillsRpc(Epoch, ChoiceRevision);
        }
        public void ReplaySkipForVerification(int epoch)
        {
            if (LobbySmokeProbe.Enabled) SkipSkillsRpc(epoch, ChoiceRevision);
        }
        public void RerollSkills(int slot)
        {
            RerollRpc(slot, Epoch, ChoiceRevision);
        }
        public void ReplayChoiceForVerification(int epoch, int revision, bool reroll, int slot = 0)
        {
            if (!LobbySmokeProbe.Enabled) return;
            if (reroll) { RerollRpc(slot, epoch, revision); return; }
            SkipSkillsRpc(epoch, revision);
        }

        /// <summary>
        /// In the arena the player needs a reroll left and ReplaceRerollSlotServer spends it. In
        /// the dungeon the room gets the count already used and a callback that performs the
        /// replacement, and the room decides whether it runs. Any other mode, practice learning, or
        /// a round without a profession is refused.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void RerollRpc(int slot, int epoch, int revision, RpcParams rpc = default)
        {
            if (rpc.Receive.SenderClientId != OwnerClientId || Room == null ||
                !ValidSelectionRequest(epoch, revision, rpc.Receive.SenderClientId) ||
                Room.PracticeLearning || SelectedProfession < 0 ||
                !(Room.Mode == GameMode.Arena
                    ? (Rerolls > 0 && ReplaceRerollSlotServer(slot, false))
                    : (Room.Mode == GameMode.Dungeon && Room.TryDungeonSkillReroll(
                        this, DungeonSkillRerolls,
                        () => ReplaceRerollSlotServer(slot, true)))))
            {
                rejected.Value++;
                return;
            }
        }
        /// <summary>
        /// The selection draws a new offer for one slot, using Random.Range(0, count), which
        /// returns an integer from 0 up to count minus one. On success only that slot changes, the
        /// reroll is spent or counted, and the revision bump invalidates choices aimed at the old
        /// offer.
        /// </summary>
        private bool ReplaceRerollSlotServer(int slot, bool dungeon)
        {
            if (!selection.RerollRanked(
                    SkillCatalog.Current, OwnedRanks, slot,
                    count => UnityEngine.Random.Range(0, count)))
                return false;
            offeredSkillIndices[slot] = SkillIndex(selection.Offers[slot]);
            if (dungeon) dungeonSkillRerolls.Value++; else rerolls.Value--;
            choiceRevision.Value++;
            UpdateRerollPoolServer();
            return true;
        }
        /// <summary>
        /// The sum is done in long and capped at int.MaxValue: with Rerolls at int.MaxValue - 1 and
        /// count 5, the result is int.MaxValue.
        /// </summary>
        public void AddRerollsServer(int count)
        {
            if (IsServer)
                rerolls.Value = (int)Math.Min(int.MaxValue, (long)Rerolls + count);
        }
        public void ResetArenaLearning()
        {
            if (!IsServer) return;
            rerolls.Value = 0;
            remainingChoices.Value = 0;
            totalChoices.Value = 0;
        }
        /// <summary>
        /// Sets both counters to count and opens the first round.
        /// </summary>
        public void BeginArenaLearning(int count)
        {
            if (!IsServer) return;
            remainingChoices.Value = count;
            totalChoices.Value = count;
            ServerBeginSelection();
        }
        /// <summary>
        /// In arena or dungeon learning outside practice, each learn or skip uses up one round.
        /// With count 3, the first two completions open fresh rounds and the third marks selection
        /// complete. In every other case a single completion finishes.
        /// </summary>
        private void CompleteLearning()
        {
            if ((Room.Mode == GameMode.Arena || Room.Mode == GameMode.Dungeon)
                && !Room.PracticeLearning)
            {
                remainingChoices.Value = Mathf.Max(0, remainingChoices.Value - 1);
                if (RemainingChoices > 0) { ServerBeginSelection(); return; }
            }
            selectionComplete.Value = true;
        }
        /// <summary>
        /// The NetworkLists are created in Awake so they exist before the object spawns and their
        /// contents synchronize.
        /// </summary>
        private void Awake()
        {
            ownedSkillIndices = new NetworkList<OwnedSkillState>();
            offeredSkillIndices = new NetworkList<int>();
            equippedSkillIndices = new NetworkList<int>();
        }

        /// <summary>
        /// ValidSelectionRequest has already ruled out a missing room before PracticeLearning is
        /// read. The number of offers comes from the room's tuning.
        /// </summary>
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ProfessionRpc(int index, int epoch, int revision,
            RpcParams rpc = default)
        {
            if (rpc.Receive.SenderClientId != OwnerClientId ||
                !ValidSelectionRequest(epoch, revision, rpc.Receive.SenderClientId) ||
                Room.PracticeLearning) { rejected.Value++; return; }
            var professions = SkillSelection.Professions(SkillCatalog.Current);
            if (index < 0 || index >= professions.Length ||
                !selection.DrawRanked(
                    SkillCatalog.Current, OwnedRanks, professions[index],
                    Room.Tuning.skillOfferCount,
                    count => UnityEngine.Random.Range(0, count))) { rejected.Value++; return; }
            // The profession is recorded only after a successful draw, and the offer list is then
            // replaced as a whole.
            professionIndex.Value = index;
            offeredSkillIndices.Clear();
            foreach (string id in selection.Offers) offeredSkillIndices.Add(SkillIndex(id));
            UpdateRerollPoolServer();
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void LearnRpc(int slot, int replaceIndex, int epoch, int revision,
            RpcParams rpc = default)
        {
            if (!ValidSelectionRequest(epoch, revision, rpc.Receive.SenderClientId))
            { rejected.Value++; return; }
            var catalog = SkillCatalog.Current;
            // Accepts -1 or any valid catalog index; anything else is refused before the array is
            // read.
            if (replaceIndex < -1 || replaceIndex >= catalog.Data.skills.Length)
            { rejected.Value++; return; }
            string replaceId = replaceIndex < 0 ? "" : catalog.Data.skills[replaceIndex].id;
            // chosen is read before ChooseRanked changes ownership, so firstAcquisition is judged
            // on the levels held before learning. An unowned skill gives true; raising a skill
            // from level 1 to 2 gives false.
            string chosen = slot >= 0 && slot < OfferedSkills.Length ? OfferedSkills[slot] : "";
            bool firstAcquisition = SkillLevel(chosen) == 0;
            // ChooseRanked returns the whole new rank list, which replaces the owned list entry by
            // entry.
            if (!selection.ChooseRanked(catalog, OwnedRanks, slot, replaceId, out SkillRank[] next))
            { rejected.Value++; return; }
            ownedSkillIndices.Clear();
            foreach (var skill in next)
                ownedSkillIndices.Add(new OwnedSkillState(SkillIndex(skill.id), skill.level));
            AutoEquipNewSkillServer(chosen, firstAcquisition);
            // true adds any gain in maximum health to current health.
            RecalculateStatsServer(true);
            CompleteLearning();
        }
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SkipSkillsRpc(int epoch, int revision, RpcParams rpc = default)
        {
            if (!ValidSelectionRequest(epoch, revision, rpc.Receive.SenderClientId) ||
                !selection.Skip()) { rejected.Value++; return; }
            CompleteLearning();
        }
        /// <summary>
        /// A request passes only on the server, from the owner, with a room in SkillSelection
        /// phase, when the epoch and choice revision match and the selection is not already
        /// complete.
        /// </summary>
        private bool ValidSelectionRequest(int epoch, int revision, ulong sender) =>
            IsServer && sender == OwnerClientId && Room != null &&
            Room.Phase == RoomPhase.SkillSelection && Epoch == epoch &&
            revision == ChoiceRevision && !SelectionComplete;
        /// <summary>
        /// Returns -1 when the id is not in the catalog, including for "".
        /// </summary>
        public static int SkillIndex(string id) => Array.FindIndex(
            SkillCatalog.Current.Data.skills, s => s.id == id);
        /// <summary>
        /// The revision bump invalidates requests stamped during the previous round. Without
        /// practice the offers stay empty until a profession is drawn. With practice, training
        /// offers are filled at once, and an exception is thrown if they cannot be prepared.
        /// </summary>
        public void ServerBeginSelection(bool practice = false)
        {
            if (!IsServer) return;
            ResetDungeonSkillRerollsServer();
            choiceRevision.Value++;
            selection.Begin();
            unseenRerollCount.Value = 0;
            selectionComplete.Value = false;
            professionIndex.Value = -1;
            offeredSkillIndices.Clear();
            if (practice)
            {
                if (!selection.OfferTrainingSkills(SkillCatalog.Current, OwnedRanks))
                    throw new System.InvalidOperationException(
                        "Cannot prepare training skill choices.");
                foreach (string id in selection.Offers) offeredSkillIndices.Add(SkillIndex(id));
            }
        }
        /// <summary>
        /// Drops all skills and the loadout, recalculates stats without them, resets skill runtime
        /// state and opens a fresh selection.
        /// </summary>
        public void ServerClearSkills()
        {
            if (!IsServer) return;
            ownedSkillIndices.Clear();
            ClearLoadoutServer();
            RecalculateStatsServer();
            GetComponent<NetworkSkills>()?.ResetServer(true);
            ServerBeginSelection();
        }

        public CharacterProfile Character { get; private set; }
        public DerivedStats Stats { get; private set; }
        public string CharacterName => Character?.name ?? "Player";
        public int MaxHealth => Stats?.maxHealth ?? 0;
        /// <summary>
        /// Builds the bonus from passive skills, or from WarriorRules when there is no
        /// NetworkSkills, then adds blessings and equipment conditionals. Conditionals are judged
        /// against current health and the maximum before this call. Movement speed is then scaled
        /// by the combined slow, which depends on resistance.
        /// </summary>
        public void RecalculateStatsServer(bool increaseHealth = false)
        {
            if (!IsServer || Character == null) return;
            int oldMaximum = MaxHealth;
            var skills = GetComponent<NetworkSkills>();
            var bonus = skills != null ? skills.PassiveBonus() : WarriorRules.Bonus(
                SkillCatalog.Current, OwnedRanks);
            GetComponent<NetworkControl>()?.AddBlessingBonus(bonus);
            EquipmentCombatRules.AddConditional(bonus, Character, Health, oldMaximum);
            var data = CharacterRules.Calculate(
                Character, CharacterBalance.Current, bonus);
            data.moveSpeedMultiplier *= GetComponent<NetworkControl>()
                ?.CombinedSlowMultiplier(data.resistance) ?? 1;
            derivedData.Value = new Unity.Collections.FixedString4096Bytes(JsonUtility.ToJson(data));
            // Stats must be parsed again here so MaxHealth below reflects the new result.
            ReadCharacter();
            // With an old maximum of 100, a new one of 120 and health at 80, an increase gives
            // min(120, 100). Without an increase health stays 80; if the new maximum were 70 it
            // would drop to 70. A dead player gains nothing.
            health.Value = Mathf.Min(MaxHealth,
                Health + (increaseHealth && Health > 0
                    ? Mathf.Max(0, MaxHealth - oldMaximum) : 0));
            skills?.ClampManaServer();
            // Pushes the weapon kind and the new stats to the player component.
            player.ApplyCharacterServer(CharacterBalance.Current
                .Weapon(Character.weaponId).Kind, Stats);
        }
        /// <summary>
        /// Seconds of server time left before a dead body hides; 0 while alive or unspawned.
        /// </summary>
        public float DeathRemaining => IsSpawned && Health <= 0
            ? Mathf.Max(0f, (float)(deathHideAt.Value
                - NetworkManager.ServerTime.Time))
            : 0f;
        public bool BodyVisible => Health > 0 || DeathRemaining > 0f;
        public int HealthFeedbackCount { get; private set; }
        public int DamageEventCount { get; private set; }
        public DamageResult LastDamage { get; private set; }
        private float flashUntil;
        public bool HitFlashActive => Time.unscaledTime < flashUntil;
        /// <summary>
        /// 0 when the maximum is not positive; otherwise health over maximum clamped to 0..1, so 30
        /// of 120 gives 0.25.
        /// </summary>
        public float HealthFraction => MaxHealth <= 0
            ? 0f : Mathf.Clamp01((float)Health / MaxHealth);
        public int PingMilliseconds => pingMilliseconds.Value;
        /// <summary>
        /// The host's own member shows LOCAL, and an unknown sample shows a placeholder.
        /// </summary>
        public string PingLabel => PingMilliseconds >= 0
            ? (OwnerClientId == NetworkManager.ServerClientId
                ? "LOCAL" : PingMilliseconds + " ms")
            : "-- ms";
        private float nextLatencySample;
        public int Team => team.Value;
        public int ColorIndex => color.Value;
        /// <summary>
        /// A dead player shows the dead colour even while a hit flash is active.
        /// </summary>
        public Color VisualColor => Health > 0
            ? (HitFlashActive
                ? Room.Tuning.hitFlashColor : Room.Tuning.playerColors[ColorIndex])
            : Room.Tuning.deadPlayerColor;
        public bool Ready => ready.Value;
        public int Health => health.Value;
        public int RejectedRequests => rejected.Value;
        public NetworkRoom Room => IsSpawned
            && NetworkManager.SpawnManager.SpawnedObjects
                .TryGetValue(roomObject.Value, out var roomNetwork)
            ? roomNetwork.GetComponent<NetworkRoom>() : null;
        /// <summary>
        /// Passes RoomRules the room phase, the room epoch, the caller's epoch, health, and whether
        /// practice applies. Practice never applies after the player has left the dungeon.
        /// </summary>
        public bool CanAct(int epoch) => Room != null &&
            RoomRules.CanUseActions(Room.Phase, Room.Epoch, epoch,
                Health, !DungeonExited && Room.DungeonCanPractice);
        public int Epoch => Room == null ? -1 : Room.Epoch;
        public bool IsLeader => Room != null && Room.Leader == OwnerClientId;
        public Vector3 SpawnPosition => spawnPosition.Value;
        private NetworkPlayer player;
        private MaterialPropertyBlock tint;
        private Renderer bodyRenderer;
        private CharacterProfile initialCharacter;
        private NetworkRoom initialRoom;
        private int initialSlot;

        /// <summary>
        /// OnNetworkSpawn on the server reads initialRoom, initialSlot and initialCharacter, so
        /// this must run before the object spawns.
        /// </summary>
        public void InitializeServer(
            NetworkRoom room, int slot, CharacterProfile character)
        {
            initialRoom = room;
            initialSlot = slot;
            initialCharacter = character;
        }
        /// <summary>
        /// Caches components, subscribes to the change callbacks and reads whatever state has
        /// already been replicated. The server then seeds every variable from the initial data.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            player = GetComponent<NetworkPlayer>();
            tint = new MaterialPropertyBlock();
            bodyRenderer = transform.Find("Visual/Graybox body")
                .GetComponent<Renderer>();
            health.OnValueChanged += OnHealthChanged;
            characterData.OnValueChanged += OnCharacterChanged;
            derivedData.OnValueChanged += OnStatsChanged;
            ReadCharacter();
            if (IsServer)
            {
                // Sizes the loadout before anything can index into it.
                ClearLoadoutServer();
                roomObject.Value = initialRoom.NetworkObjectId;
                spawnPosition.Value = initialRoom.Origin +
                    initialRoom.Tuning.spawnPositions[initialSlot];
                team.Value = 1;
                color.Value = initialSlot;
                ready.Value = false;
                characterData.Value = new EquipmentJsonState(JsonUtility.ToJson(initialCharacter));
                // The first stats are computed without skill or equipment-condition bonuses.
                derivedData.Value = new Unity.Collections.FixedString4096Bytes(JsonUtility.ToJson(
                    CharacterRules.Calculate(
                        initialCharacter, CharacterBalance.Current)));
                ReadCharacter();
                // Full health is set only after ReadCharacter, because MaxHealth comes from Stats.
                health.Value = MaxHealth;
                player.ApplyCharacterServer(CharacterBalance.Current.Weapon(
                    Character.weaponId).Kind, Stats);
            }
        }
        /// <summary>
        /// Unsubscribes what OnNetworkSpawn subscribed and cancels any hit flash.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            health.OnValueChanged -= OnHealthChanged;
            characterData.OnValueChanged -= OnCharacterChanged;
            derivedData.OnValueChanged -= OnStatsChanged;
            flashUntil = 0f;
        }
        private void OnCharacterChanged(EquipmentJsonState before, EquipmentJsonState after)
        {
            ReadCharacter();
        }
        private void OnStatsChanged(
            Unity.Collections.FixedString4096Bytes before,
            Unity.Collections.FixedString4096Bytes after)
        {
            ReadCharacter();
        }
        /// <summary>
        /// An empty variable leaves the previous Character or Stats in place. Length scale comes
        /// from the appearance, which is null when there is no character.
        /// </summary>
        private void ReadCharacter()
        {
            if (!characterData.Value.IsEmpty)
                Character = JsonUtility.FromJson<CharacterProfile>(
                    characterData.Value.ToString());
            if (!derivedData.Value.IsEmpty)
                Stats = JsonUtility.FromJson<DerivedStats>(
                    derivedData.Value.ToString());
            GetComponent<PlayerMotor>()?.ApplyCharacterLengthScale(
                CharacterSpatialRules.LengthScale(Character?.appearance));
        }

        /// <summary>
        /// Runs on every peer that subscribed. The server stamps the hide time when health crosses
        /// from positive to zero and clears it on revive, and disables the CharacterController
        /// while the player is dead. It recalculates stats when the equipment has conditional
        /// effects, since those depend on health.
        /// </summary>
        private void OnHealthChanged(int before, int after)
        {
            if (IsServer)
            {
                if (before > 0 && after <= 0)
                    deathHideAt.Value = NetworkManager.ServerTime.Time
                        + Room.Tuning.playerDeathVisibleSeconds;
                else if (after > 0) deathHideAt.Value = 0;
                GetComponent<CharacterController>().enabled = after > 0;
                if (Character != null && Stats != null &&
                    EquipmentCombatRules.HasConditional(Character))
                    RecalculateStatsServer();
            }
            // Healing clears the flash; only a drop, such as 100 to 70, triggers the flash and the
            // burst on clients.
            if (after >= before) { flashUntil = 0f; return; }
            if (!IsClient || Room == null) return;
            HealthFeedbackCount++;
            flashUntil = Time.unscaledTime + player.Tuning.hitFlashSeconds;
            HitBurst.Show(transform.position
                + Vector3.up * player.Tuning.attackHeight, Room.Tuning);
        }
        /// <summary>
        /// The server samples each owner's round-trip time once per latencySampleSeconds. The
        /// host's own member reads 0, an RTT of 0 is stored as -1, and larger values are capped at
        /// int.MaxValue.
        /// </summary>
        private void Update()
        {
            if (!IsSpawned || !IsServer || Room == null
                || Time.unscaledTime < nextLatencySample) return;
            nextLatencySample = Time.unscaledTime + Room.Tuning.latencySampleSeconds;
            if (OwnerClientId == NetworkManager.ServerClientId) { pingMilliseconds.Value = 0; return; }
            ulong rtt = NetworkManager.NetworkConfig.NetworkTransport
                .GetCurrentRtt(OwnerClientId);
            pingMilliseconds.Value = rtt == 0 ? -1 : (int)Math.Min(rtt, int.MaxValue);
        }
        /// <summary>
        /// These lobby wrappers only stamp the current epoch; the room's Try methods decide whether
        /// the request is allowed.
        /// </summary>
        public void Choose(int selectedTeam, int selectedColor)
        {
            ChooseRpc(selectedTeam, selectedColor, Epoch);
        }
        public void SetReady(bool value)
        {
            ReadyRpc(value, Epoch);
        }
        public void ReturnToLobby()
        {
            LobbyRpc(Epoch);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ChooseRpc(int selectedTeam, int selectedColor, int epoch,
            RpcParams rpc = default)
        {
            var room = Room;
            if (room == null || !IsServer || rpc.Receive.SenderClientId != OwnerClientId ||
                !room.TryChoose(this, selectedTeam, selectedColor, epoch))
                rejected.Value++;
        }
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ReadyRpc(bool value, int epoch, RpcParams rpc = default)
        {
            var room = Room;
            if (room == null || !IsServer || rpc.Receive.SenderClientId != OwnerClientId ||
                !room.TryReady(this, value, epoch))
                rejected.Value++;
        }
        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void LobbyRpc(int epoch, RpcParams rpc = default)
        {
            var room = Room;
            if (room == null || !IsServer || rpc.Receive.SenderClientId != OwnerClientId ||
                !room.TryReturn(this, epoch))
                rejected.Value++;
        }
        /// <summary>
        /// Any change of team or colour clears readiness.
        /// </summary>
        public void ServerSelection(int selectedTeam, int selectedColor)
        {
            if (!IsServer) return;
            team.Value = selectedTeam;
            color.Value = selectedColor;
            ready.Value = false;
        }
        public void ServerReady(bool value)
        {
            if (IsServer) ready.Value = value;
        }
        /// <summary>
        /// Clears skill and control state, restores full health and moves the player back to the
        /// spawn point.
        /// </summary>
        public void ServerReset()
        {
            if (!IsServer) return;
            GetComponent<NetworkSkills>()?.ResetServer();
            GetComponent<NetworkControl>()?.ResetServer();
            health.Value = MaxHealth;
            player.ServerReset(SpawnPosition);
        }
        public int HealingEventCount { get; private set; }
        public int LastHealing { get; private set; }
        /// <summary>
        /// Healer and target must be on the same team in the same room during combat, and both must
        /// be able to act. Healing intent rounds half up and is capped at missing health: with max
        /// 100, health 90 and intent 14.6, the result is min(10, 15) = 10. Statistics are recorded
        /// even when 0 is applied.
        /// </summary>
        public int ApplyServerHealing(RoomMember healer, float healIntent, int epoch,
            string statisticsSource = "healing.other")
        {
            if (!IsServer || Room?.Phase != RoomPhase.Combat || healer == null ||
                healer.Room != Room || healer.Team != Team || !CanAct(epoch) ||
                !healer.CanAct(epoch) || float.IsNaN(healIntent) ||
                float.IsInfinity(healIntent) || healIntent <= 0f) return 0;
            healIntent = CombatUnits.HealingOutput(healer, this, healIntent);
            CombatUnits.RecordNpcHealing(healer, this, healIntent);
            int healing = (int)Math.Min(MaxHealth - Health, Math.Floor(healIntent + 0.5));
            health.Value += healing;
            Room.RecordCombatHealingServer(healer, statisticsSource, healIntent, healing);
            if (healing > 0)
                ConfirmHealingRpc(healing, transform.position, epoch);
            return healing;
        }
        /// <summary>
        /// Loss with no source. It returns 0 outside combat, for non-finite or non-positive
        /// amounts, and while damage-immune. The amount rounds half up, so 2.5 becomes 3.
        /// </summary>
        public int ApplyServerLifeLoss(float amount)
        {
            if (!IsServer || Room?.Phase != RoomPhase.Combat || !CanAct(Epoch) ||
                float.IsNaN(amount) || float.IsInfinity(amount) || amount <= 0f) return 0;
            var skills = GetComponent<NetworkSkills>();
            if (skills?.DamageImmune == true) return 0;
            int requested = Mathf.FloorToInt(amount + .5f);
            // NetworkSkills decides the loss when present; without it the loss is capped at
            // current health.
            int loss = skills != null ? skills.ResolveHealthLossServer(requested)
                : Mathf.Min(Health, requested);
            health.Value -= loss;
            // Reaching exactly 0 stops the player and resets skill and control state.
            if (Health == 0)
            {
                player.ServerStop();
                skills?.ResetServer();
                GetComponent<NetworkControl>()?.ResetServer();
            }
            return loss;
        }
        /// <summary>
        /// Runs on every client and the host, so the counters and last value are kept separately on
        /// each peer.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void ConfirmHealingRpc(int amount, Vector3 position, int epoch)
        {
            HealingEventCount++;
            LastHealing = amount;
            DamageNumbers.ShowHealing(Room, epoch, position, amount);
        }
        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void ConfirmDamageRpc(int amount, DamageKind kind, bool critical,
            Vector3 position, int epoch)
        {
            DamageEventCount++;
            LastDamage = new DamageResult(amount, kind, critical);
            DamageNumbers.Show(Room, epoch, position, LastDamage);
        }
        /// <summary>
        /// Refuses self-damage, damage across rooms, damage outside combat and damage between teams
        /// that RoomRules says cannot damage each other. With ownerTriggers false, the source's
        /// character is left out of the intent calculation and the source need not be able to act.
        /// Threat goes to threatActor when given, otherwise to the source's object.
        /// </summary>
        public bool ApplyServerDamage(RoomMember source, DamageResult damage, int epoch,
            bool ownerTriggers = true, NetworkObject threatActor = null)
        {
            if (!IsServer || Room?.Phase != RoomPhase.Combat || source == null ||
                source == this || source.Room != Room ||
                (ownerTriggers && !source.CanAct(epoch)) ||
                !CanAct(epoch) ||
                !RoomRules.CanDamage(source.Team, Team) ||
                EquipmentCombatRules.Intent(ownerTriggers ? source.Character : null,
                    damage, source.Stats) <= 0f) return false;
            Room.RecordTeamDamageThreat(threatActor ?? source.NetworkObject,
                NetworkObject,
                EquipmentCombatRules.Intent(ownerTriggers ? source.Character : null,
                    damage, source.Stats));
            return ResolveIncomingDamage(source, damage, epoch, ownerTriggers,
                threatActor ?? source.NetworkObject);
        }
        /// <summary>
        /// Damage from the dungeon's NPC team, which has no member source, so it resolves without
        /// owner triggers. Threat is recorded only when a source object is given.
        /// </summary>
        public bool ApplyGoblinDamage(NetworkRoom room, NetworkObject source,
            DamageResult damage, int epoch)
        {
            if (!IsServer || room != Room || room.Phase != RoomPhase.Combat ||
                !CanAct(epoch) || room.Mode != GameMode.Dungeon ||
                !room.NpcTeam.HasValue || !RoomRules.CanDamage(
                    room.NpcTeam.Value, Team) || damage.RawAmount <= 0f) return false;
            if (source != null) Room.RecordTeamDamageThreat(source, NetworkObject,
                damage.RawAmount);
            return ResolveIncomingDamage(null, damage, epoch, false, source);
        }
        /// <summary>
        /// Order of checks: immunity, then dodge, then armour and magic-defence resolution, then a
        /// zero-damage check, then per-component absorption, then health loss, statistics, on-hit
        /// triggers and numbers. The first two record an avoided hit and the third records a zero
        /// hit, and each returns false.
        /// </summary>
        private bool ResolveIncomingDamage(RoomMember source, DamageResult damage, int epoch,
            bool ownerTriggers, NetworkObject statisticsActor)
        {
            var skills = GetComponent<NetworkSkills>();
            if (skills?.DamageImmune == true || (damage.Kind == DamageKind.Magic &&
                skills?.MagicImmune == true))
            {
                Room.RecordCombatAvoidedServer(statisticsActor, this, damage,
                    EquipmentCombatRules.Intent(ownerTriggers ? source?.Character : null,
                        damage, source?.Stats),
                    false); return false;
            }
            if (EquipmentCombatRules.Dodge(Character, damage, () => UnityEngine.Random.value))
            {
                Room.RecordCombatAvoidedServer(statisticsActor, this, damage,
                    EquipmentCombatRules.Intent(ownerTriggers ? source?.Character : null,
                        damage, source?.Stats),
                    true); return false;
            }
            var hit = EquipmentCombatRules.Resolve(
                ownerTriggers ? source?.Character : null, source?.Stats, damage,
                Stats.armor, Stats.magicDefense, Stats.physicalReduction, Stats.magicReduction,
                CharacterBalance.Current.defenseConversionConstant,
                skills?.MagicImmune ?? false);
            if (hit.Event.RawAmount <= 0f)
            {
                Room.RecordCombatHitServer(statisticsActor, this, damage, hit, hit, 0, 0);
                return false;
            }
            var originalHit = hit.Event;
            // Absorption is applied separately to the primary and magic components.
            var absorbed = new EquipmentHit(skills?.AbsorbServer(hit.Primary) ?? hit.Primary,
                skills?.AbsorbServer(hit.Magic) ?? hit.Magic, hit.Original);
            // available is how much of the absorbed damage current health could take; with
            // NetworkSkills present, the actual loss may differ from it.
            int available = Mathf.Min(Health, absorbed.Amount);
            int healthLoss = skills != null
                ? skills.ResolveHealthLossServer(absorbed.Amount) : available;
            health.Value -= healthLoss;
            Room.RecordCombatHitServer(statisticsActor, this, damage, hit, absorbed,
                healthLoss, available);
            skills?.OnAttackReceived(originalHit, healthLoss);
            if (ownerTriggers) source.GetComponent<NetworkSkills>()?.OnAttackDealt(originalHit,
                healthLoss, GetComponent<Collider>(), epoch, hit.Magic, absorbed.MagicLost(healthLoss));
            // When the loss falls short of available, the numbers shown are trimmed to the loss.
            // Otherwise each component shows in full. For example, with absorbed primary 30 and
            // magic 20 at health 100, a loss of 50 shows 30 and 20.
            int primaryVisible = healthLoss < available
                ? Mathf.Min(healthLoss, absorbed.Primary.Amount) : absorbed.Primary.Amount;
            int magicVisible = healthLoss < available
                ? absorbed.MagicLost(healthLoss) : absorbed.Magic.Amount;
            if (primaryVisible > 0)
                ConfirmDamageRpc(primaryVisible, hit.Primary.Kind,
                    hit.Primary.Critical, transform.position, epoch);
            if (magicVisible > 0)
                ConfirmDamageRpc(magicVisible, DamageKind.Magic, hit.Magic.Critical,
                    transform.position, epoch);
            // At exactly 0 health the player stops and skill and control state resets, as in
            // ApplyServerLifeLoss.
            if (Health == 0)
            {
                player.ServerStop();
                skills?.ResetServer();
                GetComponent<NetworkControl>()?.ResetServer();
            }
            return true;
        }
        /// <summary>
        /// Every peer writes VisualColor into the body's property block each frame, so flash, team
        /// colour and death colour show without changing the shared material.
        /// </summary>
        private void LateUpdate()
        {
            if (!IsSpawned || Room == null) return;
            tint.SetColor("_BaseColor", VisualColor);
            bodyRenderer.SetPropertyBlock(tint);
        }
    }
}

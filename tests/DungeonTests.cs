/*
 * Drives the solo dungeon end to end. Each test starts the game through TestWorld, enters from the
 * menu, and then moves the run from stage to stage. It does this by calling DungeonInteract and
 * the skill calls on the local RoomMember and polling with TestWorld.Until. The helpers build on
 * each other: Enter seeds and starts a run, SkipLearning clears skill selection, ClearCombat and
 * PickUpAll finish a combat node, and LeaveFor votes the next node. ToServiceNode chains all of
 * them to reach a layer-3 service node. Assertions then check the room's stage, the pack's gold
 * and items, and the profile and ledger files written under TestWorld.Folder.
 */
using System;
using System.IO;
using System.Linq;
using LabScavs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The solo dungeon "黑锅寨": entered from the menu as the player does, then driven through the calls that DungeonUi's
// keys and buttons make (RoomMember.DungeonInteract with a DungeonCommand, the learning calls) and the game's damage
// call for the goblins.
public class DungeonTests
{
    /// <summary>
    /// Expression-bodied, so the local player object is looked up again on every read. The
    /// null-conditional steps yield null, rather than throwing, while no client or player object
    /// exists.
    /// </summary>
    static RoomMember Self => NetworkManager.Singleton.LocalClient?.PlayerObject?.GetComponent<RoomMember>();
    /// <summary>
    /// Stays null until a player object exists, so predicates such as Room?.DungeonStage can be
    /// polled before entry without throwing.
    /// </summary>
    static NetworkRoom Room => Self?.Room;

    // The menu's path: 黑锅寨 单人探索, the first difficulty (selected by default), 进入地下城; the entry is
    // recorded and the opening skill selection begins.
    static NetworkRoom Enter(params string[] args)
    {
        // The seed is fixed after Start, so anything Start draws from Random has no effect on the
        // run generated later.
        TestWorld.Start(args);
        // The run's seed comes from the engine's Random: fixed here so each test meets the same route and drops.
        UnityEngine.Random.InitState(7);
        TestWorld.Click("黑锅寨");
        TestWorld.Click("进入地下城");
        // Passing the room's notice as the failure message makes a refused or stalled entry report
        // its reason.
        Assert.True(TestWorld.Until(() => Room?.DungeonStage == DungeonStage.Opening, 300), Room?.DungeonNotice);
        return Room;
    }

    // Skips every pending skill selection (the 跳过 button's call).
    static void SkipLearning()
    {
        // At most four skips. The loop also stops once the phase leaves SkillSelection or the
        // member reports its selection complete. The frame after each skip lets it take effect
        // before the condition is checked again.
        for (int i = 0; i < 4 && Room.Phase == RoomPhase.SkillSelection && !Self.SelectionComplete; i++)
        {
            Self.SkipSkills();
            TestWorld.Frames(1);
        }
    }

    /// <summary>
    /// Re-queried on every call and filtered to spawned goblins of this room with health above
    /// zero. Goblins that are dead but still present therefore drop out, and ClearCombat's loop can
    /// end.
    /// </summary>
    static NetworkGoblin[] Goblins(NetworkRoom room) => UnityEngine.Object.FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None)
        .Where(g => g.IsSpawned && g.Room == room && g.Health > 0).ToArray();

    // Waits for the node's combat, then kills every goblin through the game's damage call.
    static void ClearCombat(NetworkRoom room, int lifeLoss = 0)
    {
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Combat, 600), room.DungeonStage + " " + room.DungeonNotice);
        Assert.NotEmpty(Goblins(room));
        // Applied once, before any kill, so a later service node sees the member hurt. The default
        // of 0 skips it.
        if (lifeLoss > 0) Self.ApplyServerLifeLoss(lifeLoss);
        // Up to 20 rounds. Each round re-reads the living goblins and hits every one once with
        // 100000 physical attack damage tagged with the room's Epoch. A goblin that survives a
        // round, or appears later, is hit again in the next round.
        for (int round = 0; round < 20 && Goblins(room).Length > 0; round++)
        {
            foreach (NetworkGoblin goblin in Goblins(room))
                CombatTargets.Damage(Self, goblin.GetComponent<Collider>(), new DamageResult(100000f, DamageKind.Physical, false, DamageSource.Attack), room.Epoch);
            TestWorld.Frames(1);
        }
        // Once the last goblin dies the stage leaves Combat. The tests then expect Loot after an
        // ordinary node and FinalLoot after the boss.
        Assert.True(TestWorld.Until(() => room.DungeonStage != DungeonStage.Combat, 60), room.DungeonNotice);
    }

    /// <summary>
    /// One frame after each command lets the following assertion see its effect. The defaults
    /// (empty item, index 0, revision 0) are what commands such as Ready, Pickup and Abandon are
    /// sent with.
    /// </summary>
    static void Command(DungeonCommand command, string item = "", int index = 0, int shopRevision = 0)
    {
        Self.DungeonInteract(command, item, index, shopRevision);
        TestWorld.Frames(1);
    }

    static void Teleport(Vector3 position)
    {
        // The move goes through NetworkPlayer.ServerReset, followed by a frame, so the next
        // command is made from the new position.
        Self.GetComponent<NetworkPlayer>().ServerReset(position);
        TestWorld.Frames(1);
    }

    // From a loot or service node: ready, skip the learning, then vote the given next node.
    static void LeaveFor(NetworkRoom room, string next)
    {
        Command(DungeonCommand.Ready);
        // Ready can lead either to skill selection or straight to the route vote, so either stage
        // ends the wait.
        Assert.True(TestWorld.Until(() => room.Phase == RoomPhase.SkillSelection || room.DungeonStage == DungeonStage.RouteVote, 120), room.DungeonStage + " " + Self.DungeonMessage);
        SkipLearning();
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.RouteVote, 120), room.DungeonStage.ToString());
        // Fails here if the requested node is not among the offered options, before any vote is
        // cast.
        Assert.Contains(next, room.DungeonRouteOptions);
        Command(DungeonCommand.Vote, next);
        // The wait needs both conditions: the current node must be the voted one and the stage
        // must have moved past RouteVote. The message carries the member's vote for diagnosis.
        Assert.True(TestWorld.Until(() => room.DungeonNode?.id == next && room.DungeonStage != DungeonStage.RouteVote, 120), room.DungeonStage + " " + room.DungeonNotice + " " + Self.DungeonMessage + " " + Self.DungeonVote);
    }

    // Opening skipped, the first two combat nodes cleared, standing at the chosen layer-3 service node.
    static NetworkRoom ToServiceNode(string service, int lifeLoss = 0)
    {
        NetworkRoom room = Enter();
        SkipLearning();
        ClearCombat(room);
        PickUpAll(room);
        // The first offered option is taken for the second combat node. With seed 7 this gives the
        // same route every time.
        LeaveFor(room, room.DungeonRouteOptions[0]);
        ClearCombat(room, lifeLoss);
        PickUpAll(room);
        // The requested service node must be offered after the second combat node, or LeaveFor
        // fails.
        LeaveFor(room, service);
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Service, 300), room.DungeonStage + " " + room.DungeonNotice);
        return room;
    }

    // Walks onto each ground drop and sends the pick-up command, as F does.
    static void PickUpAll(NetworkRoom room)
    {
        // ToArray takes a snapshot because each pickup removes a drop from DungeonGround while the
        // loop runs.
        foreach (DungeonGroundState drop in room.DungeonGround.ToArray())
        {
            Teleport(drop.position);
            Command(DungeonCommand.Pickup);
        }
    }

    /// <summary>
    /// Defaults to character.json in TestWorld.Folder. The unsettled-run test passes its own
    /// profile path.
    /// </summary>
    static CharacterProfile SavedProfile(string path = null) => JsonUtility.FromJson<CharacterProfile>(File.ReadAllText(path ?? Path.Combine(TestWorld.Folder, "character.json")));


    [Fact]
    public void EnteringFromTheMenuRecordsTheCarriedEquipmentAndGeneratesTheRoute()
    {
        NetworkRoom room = Enter();
        CharacterProfile saved = SavedProfile();
        // Entry stores the room's run id in the profile.
        Assert.Equal(room.DungeonRun, saved.dungeonRunId);
        Assert.Contains(saved.dungeonEntry, e => e.definitionId == CharacterBalance.Current.initialWeaponId);
        // Entered equipment leaves the profile's instances for dungeonEntry, so no instance id
        // appears in both.
        Assert.DoesNotContain(saved.instances, i => saved.dungeonEntry.Any(e => e.instanceId == i.instanceId));
        // A ledger named after the run id is written under DungeonAuthority.
        Assert.True(File.Exists(Path.Combine(TestWorld.Folder, "DungeonAuthority", room.DungeonRun + ".json")));
        Assert.Contains(Self.DungeonPack.items, i => i.ownEntry && i.slot == "weapon");

        SkipLearning();
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Combat, 600), room.DungeonNotice);
        Assert.Equal("scouts", room.DungeonNode.id);
        Assert.NotNull(room.DungeonLayout);
        Assert.NotEmpty(room.DungeonRouteOptions);
        Assert.NotEmpty(Goblins(room));
    }

    [Fact]
    public void ASeededTestRunGivesTheSameRouteTwiceAndWritesNoRewards()
    {
        string Route()
        {
            // The smoke flag and a fixed seed of 4242 are passed as start arguments. The seed
            // shows up as the room's DungeonSeed.
            NetworkRoom room = Enter("-labscavs-dungeon-smoke", "1", "-labscavs-dungeon-seed", "4242");
            Assert.Equal(4242, room.DungeonSeed);
            SkipLearning();
            Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Combat, 600), room.DungeonNotice);
            // In this mode no profile file is written.
            Assert.False(File.Exists(Path.Combine(TestWorld.Folder, "character.json")));
            var rules = DungeonRules.Current;
            // Builds the comparison string from four parts: each node's options, the elite list,
            // the layout cells, and every goblin's definition id with its position. The goblin
            // entries are sorted because FindObjectsSortMode.None leaves their order unspecified.
            return string.Join(";", rules.nodes.Select(n => n.id + ">" + string.Join(",", DungeonRoute.Options(room.DungeonSeed, n, rules))))
                + "|" + string.Join(",", DungeonRoute.Elites(room.DungeonSeed, rules))
                + "|" + new string(room.DungeonLayout.cells)
                + "|" + string.Join(",", Goblins(room).Select(g => g.Definition.id + g.transform.position).OrderBy(s => s));
        }
        // Each call to Route restarts the world through Enter, so the two strings come from two
        // separate runs.
        Assert.Equal(Route(), Route());
    }

    [Fact]
    public void AClearedCombatNodeDropsLootThatFAndTheBackpackHandle()
    {
        NetworkRoom room = Enter();
        SkipLearning();
        ClearCombat(room);
        Assert.Equal(DungeonStage.Loot, room.DungeonStage);
        DungeonGroundState[] drops = room.DungeonGround.ToArray();
        // The first clear must leave at least one gold drop and at least one item drop.
        Assert.Contains(drops, d => d.gold > 0);
        Assert.Contains(drops, d => d.gold == 0);

        // F beside each drop, as the player presses it.
        WindowInput.EnsureDevices();
        foreach (DungeonGroundState drop in drops)
        {
            Teleport(drop.position);
            // The key is held for one frame and then released, with two frames to process the
            // press.
            WindowInput.SetKey(Key.F, true);
            TestWorld.Frames(1);
            WindowInput.SetKey(Key.F, false);
            TestWorld.Frames(2);
        }
        Assert.Empty(room.DungeonGround);
        // All drops were picked up, so the pack's gold equals the sum of the gold drops.
        Assert.Equal(drops.Sum(d => d.gold), Self.DungeonPack.gold);
        // Single requires exactly one item in the bag (index 0 or above) after pickup, and throws
        // otherwise.
        DungeonHeldItem loot = Self.DungeonPack.items.Single(i => i.index >= 0);

        // The backpack's drag calls: equip into the item's own slot, unequip into bag slot 5, move to 7, drop.
        string slot = CharacterBalance.Current.Item(loot.definition).slot;
        // Maps the slot name to the equip index 0 to 2. An unknown slot gives -1.
        int slotIndex = Array.IndexOf(new[] { "weapon", "armor", "accessory" }, slot);
        Command(DungeonCommand.Equip, loot.id, slotIndex);
        Assert.Equal(slot, Self.DungeonPack.items.Single(i => i.id == loot.id).slot);
        // Unequip takes the slot name and the target bag index, not the item id.
        Command(DungeonCommand.Unequip, slot, 5);
        Assert.Equal(5, Self.DungeonPack.items.Single(i => i.id == loot.id).index);
        Command(DungeonCommand.Move, loot.id, 7);
        Assert.Equal(7, Self.DungeonPack.items.Single(i => i.id == loot.id).index);
        Command(DungeonCommand.Drop, loot.id);
        Assert.DoesNotContain(Self.DungeonPack.items, i => i.id == loot.id);
        // The dropped item returns to the ground with an id whose string form equals the item's
        // id.
        Assert.Contains(room.DungeonGround, d => d.id.ToString() == loot.id);
    }

    [Fact]
    public void TheShopBuysRefreshesAndSellsForGold()
    {
        NetworkRoom room = ToServiceNode("shop3");
        Assert.True(room.DungeonCanPractice);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<TrainingDummy>(FindObjectsSortMode.None), room.IsDungeonPracticeDummy);
        // The service spot is the layout's service offset from the room origin. Pickup there opens
        // the shop.
        Teleport(room.Origin + room.DungeonLayout.service);
        Command(DungeonCommand.Pickup);
        Assert.True(Self.DungeonShopOpen, Self.DungeonMessage);

        int gold = Self.DungeonPack.gold;
        int refresh = EquipmentGeneration.Current.Generation.dungeonShopRefreshCost;
        int revision = room.DungeonShop.revision;
        // Refresh is sent with the current revision, and the revision changes afterwards.
        Command(DungeonCommand.Refresh, "", 0, revision);
        Assert.Equal(gold - refresh, Self.DungeonPack.gold);
        Assert.NotEqual(revision, room.DungeonShop.revision);

        // Selling the bag's items pays half their value; the gold then buys the cheapest offer, which lands on the ground.
        foreach (DungeonHeldItem bagItem in Self.DungeonPack.items.Where(i => i.index >= 0).ToArray())
        {
            gold = Self.DungeonPack.gold;
            Command(DungeonCommand.Sell, bagItem.id);
            Assert.Equal(gold + EquipmentGenerator.SellValue(bagItem.equipment), Self.DungeonPack.gold);
        }
        Assert.DoesNotContain(Self.DungeonPack.items, i => i.index >= 0);
        // Chooses the cheapest offer by Value, skipping slots where AvailableInstance is null.
        // First throws if no offer is available.
        int offer = Enumerable.Range(0, room.DungeonShop.items.Length).Where(i => room.DungeonShop.AvailableInstance(i) != null)
            .OrderBy(i => EquipmentGenerator.Value(room.DungeonShop.AvailableInstance(i))).First();
        int price = EquipmentGenerator.Value(room.DungeonShop.AvailableInstance(offer));
        gold = Self.DungeonPack.gold;
        int ground = room.DungeonGround.Count();
        // The revision is re-read here because the refresh above changed it.
        Command(DungeonCommand.Buy, "", offer, room.DungeonShop.revision);
        Assert.Equal(gold - price, Self.DungeonPack.gold);
        Assert.Equal(ground + 1, room.DungeonGround.Count());
    }

    [Fact]
    public void TheCampRestoresThenARetreatVoteSettlesIntoTheProfile()
    {
        // A life loss of 50 in the second combat leaves the member below MaxHealth, so the camp's
        // restore can be measured.
        NetworkRoom room = ToServiceNode("camp3", 50);
        Assert.Contains(UnityEngine.Object.FindObjectsByType<TrainingDummy>(FindObjectsSortMode.None), room.IsDungeonPracticeDummy);
        int hurt = Self.Health;
        Assert.True(hurt < Self.MaxHealth);
        Teleport(room.Origin + room.DungeonLayout.service);
        Command(DungeonCommand.CampUse);
        Assert.True(Self.DungeonCampDecided, Self.DungeonMessage);
        Assert.True(Self.Health > hurt);

        // Recorded before settlement. The saved profile's gold must match it afterwards.
        int carriedGold = Self.DungeonPack.gold;
        Command(DungeonCommand.Ready);
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.CampVote, 60), room.DungeonStage.ToString());
        Command(DungeonCommand.Vote, "retreat");
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.FinalLoot, 60), room.DungeonStage.ToString());
        Command(DungeonCommand.Ready);
        Assert.True(TestWorld.Until(() => Self.DungeonSettlementSaved, 300), room.DungeonStage + " " + Self.DungeonMessage);
        Assert.Equal(DungeonOutcome.Retreat, Self.LastDungeonReceipt.outcome);
        CharacterProfile saved = SavedProfile();
        // Settlement clears the run id from the profile.
        Assert.True(string.IsNullOrEmpty(saved.dungeonRunId));
        Assert.Equal(carriedGold, saved.gold);
        Assert.Contains(Self.LastDungeonReceipt.settlementId, saved.appliedSettlements);
        // Every item on the receipt's held list is among the profile's instances.
        Assert.All(Self.LastDungeonReceipt.held, h => Assert.Contains(saved.instances, i => i.instanceId == h.instanceId));
    }

    [Fact]
    public void SkippingTheCampSupplyAndVotingToContinueLeadsToTheNextRoute()
    {
        NetworkRoom room = ToServiceNode("camp3");
        Command(DungeonCommand.Ready);
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.CampVote, 60));
        Command(DungeonCommand.Vote, "continue");
        // Every member must use or decline the supply first.
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Service, 60), room.DungeonStage.ToString());
        Command(DungeonCommand.CampSkip);
        Command(DungeonCommand.Ready);
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.CampVote, 60));
        Command(DungeonCommand.Vote, "continue");
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.RouteVote, 60), room.DungeonStage + " " + room.DungeonNotice);
        // The offered routes equal DungeonRoute.Options computed from the room's seed and the
        // camp3 node.
        Assert.Equal(DungeonRoute.Options(room.DungeonSeed, DungeonRules.Current.Node("camp3"), DungeonRules.Current), room.DungeonRouteOptions);
    }

    [Fact]
    public void SkillRerollsAtANodeCostGold()
    {
        NetworkRoom room = Enter();
        SkipLearning();
        ClearCombat(room);
        PickUpAll(room);
        Command(DungeonCommand.Ready);
        Assert.True(TestWorld.Until(() => room.Phase == RoomPhase.SkillSelection, 60));
        // A profession is chosen first so that skills are on offer to reroll.
        Self.SelectProfession(0);
        TestWorld.Frames(1);
        int gold = Self.DungeonPack.gold;
        // The cost is a long while gold is an int. The assertion requires gold to cover it.
        long cost = Self.DungeonSkillRerollCost;
        Assert.True(gold >= cost);
        string[] before = Self.OfferedSkills;
        Self.RerollSkills(0);
        TestWorld.Frames(2);
        Assert.Equal(gold - cost, Self.DungeonPack.gold);
        Assert.NotEqual(before[0], Self.OfferedSkills[0]);
        // After a reroll the next reroll costs more.
        Assert.True(Self.DungeonSkillRerollCost > cost);
    }

    [Fact]
    public void AFullRunBeatsTheBossAndSettlesVictory()
    {
        NetworkRoom room = Enter();
        SkipLearning();
        // At most 14 nodes, always taking the last offered option, until the current node is of
        // kind Boss.
        for (int guard = 0; guard < 14 && room.DungeonNode?.kind != "Boss"; guard++)
        {
            if (room.DungeonNode.Combat) { ClearCombat(room); PickUpAll(room); }
            else Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Service, 300), room.DungeonStage + " " + room.DungeonNotice);
            // Camp nodes are skipped, voted past and then routed by hand; other nodes use
            // LeaveFor.
            if (room.DungeonNode.kind == "Camp")
            {
                Command(DungeonCommand.CampSkip);
                Command(DungeonCommand.Ready);
                Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.CampVote, 60));
                Command(DungeonCommand.Vote, "continue");
                Assert.True(TestWorld.Until(() => room.Phase == RoomPhase.SkillSelection || room.DungeonStage == DungeonStage.RouteVote, 60));
                SkipLearning();
                Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.RouteVote, 60));
                string next = room.DungeonRouteOptions.Last();
                Command(DungeonCommand.Vote, next);
                Assert.True(TestWorld.Until(() => room.DungeonNode?.id == next && room.DungeonStage != DungeonStage.RouteVote, 120));
            }
            else LeaveFor(room, room.DungeonRouteOptions.Last());
        }
        Assert.Equal("Boss", room.DungeonNode.kind);
        Assert.True(TestWorld.Until(() => room.DungeonStage == DungeonStage.Combat, 600), room.DungeonNotice);
        // The boss combat includes a goblin whose definition role is Chief.
        Assert.Contains(Goblins(room), g => g.Definition.role == "Chief");
        ClearCombat(room);
        Assert.Equal(DungeonStage.FinalLoot, room.DungeonStage);
        PickUpAll(room);
        int carriedGold = Self.DungeonPack.gold;
        Command(DungeonCommand.Ready);
        Assert.True(TestWorld.Until(() => Self.DungeonSettlementSaved, 300), room.DungeonStage + " " + Self.DungeonMessage);
        Assert.Equal(DungeonOutcome.Victory, Self.LastDungeonReceipt.outcome);
        CharacterProfile saved = SavedProfile();
        Assert.Equal(carriedGold, saved.gold);
        Assert.True(string.IsNullOrEmpty(saved.dungeonRunId));
    }

    [Fact]
    public void AbandoningSettlesAsAFailureThatKeepsOnlyTheEntry()
    {
        NetworkRoom room = Enter();
        SkipLearning();
        ClearCombat(room);
        PickUpAll(room);
        Assert.True(Self.DungeonPack.gold > 0);
        // 放弃本局 then 确认放弃 send the Abandon command.
        Command(DungeonCommand.Abandon);
        Assert.True(TestWorld.Until(() => Self.DungeonSettlementSaved, 120), Self.DungeonMessage);
        Assert.Equal(DungeonOutcome.Abandoned, Self.LastDungeonReceipt.outcome);
        CharacterProfile saved = SavedProfile();
        // Abandoning loses the run's gold: the saved profile holds 0 even though the pack had
        // gold.
        Assert.Equal(0, saved.gold);
        Assert.True(string.IsNullOrEmpty(saved.dungeonRunId));
        Assert.Contains(saved.instances, i => i.definitionId == CharacterBalance.Current.initialWeaponId);
        // After settlement the entry weapon is back, and no instance id appears twice.
        Assert.Equal(saved.instances.Length, saved.instances.Select(i => i.instanceId).Distinct().Count());
    }

    [Fact]
    public void LeavingWithTheRouteMapOrAbandonPromptOpenLeavesCombatUnblocked()
    {
        // Each pair is the button clicked to open an overlay and a button that must then be shown.
        foreach ((string overlay, string shown) in new[] { ("路线与奖励", "关闭路线"), ("放弃本局", "确认放弃") })
        {
            Enter();
            SkipLearning();
            Assert.True(TestWorld.Until(() => GuiScreen.Find("Button", overlay) != null, 600));
            TestWorld.Click(overlay);
            Assert.NotNull(GuiScreen.Find("Button", shown));
            TestWorld.Click("离开游戏");
            Assert.True(TestWorld.Until(() => GuiScreen.Find("Button", "训练场") != null, 300));
            TestWorld.Click("训练场");
            Assert.True(TestWorld.Until(() => Room?.Mode == GameMode.TrainingGround && Room.Phase != RoomPhase.Lobby, 300));
            // After leaving with the overlay open and starting the training ground, the dungeon UI
            // no longer blocks combat.
            Assert.False(DungeonUi.BlocksCombat);
        }
    }

    [Fact]
    public void AnUnsettledEarlierRunIsSettledAtTheNextStartOrBlocksANewOne()
    {
        // A run left without settling (the program ended mid-run): the profile still names it.
        NetworkRoom room = Enter();
        // Entering again with this profile path reuses the same profile the first run was recorded
        // in.
        string first = room.DungeonRun, profile = Path.Combine(TestWorld.Folder, "character.json");
        string ledgers = Path.Combine(TestWorld.Folder, "DungeonAuthority");

        // With its ledger beside the profile, the next start settles it as abandoned before the menu shows.
        TestWorld.Start("-labscavs-character-profile", profile);
        // The restart alone settled the first run, writing one Abandoned receipt into its ledger.
        DungeonReceipt recovered = DungeonStore.Load(first, ledgers).receipts.Single();
        Assert.Equal(DungeonOutcome.Abandoned, recovered.outcome);
        CharacterProfile saved = SavedProfile(profile);
        Assert.True(string.IsNullOrEmpty(saved.dungeonRunId));
        Assert.Contains(recovered.settlementId, saved.appliedSettlements);
        Assert.Contains(saved.instances, i => i.definitionId == CharacterBalance.Current.initialWeaponId);
        Assert.Null(GuiScreen.Find("Label", "徒手"));

        // Without its ledger, the next start says so, the profile keeps its entry and a new run stays blocked.
        string second = Enter("-labscavs-character-profile", profile).DungeonRun;
        // Deleting the second run's ledger leaves the profile naming a run that has no ledger
        // beside it.
        File.Delete(Path.Combine(ledgers, second + ".json"));
        TrainingSession session = TestWorld.Start("-labscavs-character-profile", profile);
        Assert.Equal("上一局由其他服务器记录；连接原服务器即可取回结算。", session.Status);
        Assert.NotNull(GuiScreen.Find("Label", session.Status));
        TestWorld.Click("黑锅寨");
        TestWorld.Click("进入地下城");
        TestWorld.Frames(30);
        // After 30 frames no room exists, and the profile still names the second run.
        Assert.Null(Room);
        Assert.Equal(second, SavedProfile(profile).dungeonRunId);
    }
}

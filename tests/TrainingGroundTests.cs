/*
 * Drives the training ground end to end through simulated window input and reads the results back
 * from game state and from the GUI's drawn controls. Each test starts with Solo, which resets the
 * stored character, presses the menu button and waits for a combat round with a dummy present. The
 * helpers below turn intentions such as walking, aiming or casting into key and mouse states that
 * are held for whole frames, because the game only sees input when frames run. TestWorld.Until
 * polls a condition while frames advance and returns whether it came true within the budget. Some
 * state, like the action bar layout, outlives a test and has to be put back.
 */
using System;
using System.IO;
using System.Linq;
using LabScavs;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

// The training ground as the player runs it: 训练场 on the menu starts a solo host, the round runs against the dummy,
// and the player drives the local body through the window's keyboard and mouse.
public class TrainingGroundTests
{
    [Fact]
    public void AttackingTheDummyLowersItsHealthAndShowsTheDamage()
    {
        // The attack is checked from both sides: the dummy loses health, and the player component
        // counts exactly one accepted attack.
        RoomMember me = Solo();
        TrainingDummy dummy = Dummy();
        WalkTo(dummy.transform.position, 2.4f);
        Aim(dummy.transform.position);
        Click(MouseButton.Left);
        Assert.True(TestWorld.Until(() => dummy.Health < dummy.MaxHealth, 30), "the attack never landed");
        int damage = dummy.MaxHealth - dummy.Health;
        Assert.Equal(1, me.GetComponent<NetworkPlayer>().AcceptedAttacks);
        // Two frames give the GUI time to redraw with the new health before its labels are
        // searched; the second check finds a label whose text is just the damage number.
        TestWorld.Frames(2);
        Assert.NotNull(GuiScreen.Find("Label", "训练假人  " + dummy.Health + " / " + dummy.MaxHealth));
        Assert.Contains(GuiScreen.Controls, c => c.Kind == "Label" && c.Text == damage.ToString());
    }

    [Fact]
    public void KillingTheDummyOpensTheSelectionAndItRespawnsStrongerForTheNextRound()
    {
        RoomMember me = Solo();
        TrainingDummy dummy = Dummy();
        WalkTo(dummy.transform.position, 2.4f);
        NetworkPlayer player = me.GetComponent<NetworkPlayer>();
        Assert.True(TestWorld.Until(() =>
        {
            // Clicking only once the cooldown has run out keeps clicks from being refused. The
            // 1200-poll budget covers the whole fight.
            if (dummy.Health > 0 && player.CooldownRemaining <= 0f)
            {
                Aim(dummy.transform.position);
                Click(MouseButton.Left);
            }
            return dummy.Health == 0;
        }, 1200), "health left: " + dummy.Health);
        Assert.True(TestWorld.Until(() => me.Room.Phase == RoomPhase.SkillSelection && GuiScreen.Find("Button", "跳过") != null, 600));
        // A kill opens the round-end selection, not the mid-round practice learning that the T key
        // opens.
        Assert.False(me.Room.PracticeLearning);
        TestWorld.Click("跳过");
        Assert.True(TestWorld.Until(() => me.Room.Phase == RoomPhase.Combat && Dummy()?.Health > 0, 600), me.Room.Phase.ToString());
        Assert.Equal(2, me.Room.Round);
        // Each Dummy() call looks the object up again, because the dummy is respawned for round 2.
        Assert.Equal(200, Dummy().MaxHealth);
        Assert.Equal(Dummy().MaxHealth, Dummy().Health);
    }

    [Fact]
    public void ADashMovesTheBodyAndStopsAtAWall()
    {
        RoomMember me = Solo();
        NetworkPlayer player = me.GetComponent<NetworkPlayer>();
        Vector3 start = me.transform.position;
        // W is held through the dash so the dash runs along +z, and the z distance tells a dash
        // apart from a walk.
        WindowInput.SetKey(Key.W, true);
        Press(Key.LeftShift);
        TestWorld.Frames(20);
        WindowInput.SetKey(Key.W, false);
        Assert.Equal(1, player.AcceptedDashes);
        // Walking covers about two units in those frames; the dash carries the body much further.
        Assert.True(me.transform.position.z - start.z > 4f, "moved " + (me.transform.position.z - start.z));

        // Walk into the west wall to find where a body stops there.
        float wall = WalkUntilStopped(Key.A);
        // Walking away from the wall for 15 frames leaves more than a unit of room, so the next
        // dash would overshoot if the wall did not stop it.
        Hold(Key.D, 15);
        Assert.True(me.transform.position.x > wall + 1f);
        // The second dash is only tried after the dash cooldown has ended, or it would be refused
        // and AcceptedDashes would stay at 1.
        Assert.True(TestWorld.Until(() => player.DashCooldownRemaining <= 0f, 300));
        WindowInput.SetKey(Key.A, true);
        Press(Key.LeftShift);
        TestWorld.Frames(20);
        WindowInput.SetKey(Key.A, false);
        TestWorld.Frames(1);
        Assert.Equal(2, player.AcceptedDashes);
        // A 0.05 band around where walking stopped shows the dash ends at the same wall and does
        // not pass through it.
        Assert.InRange(me.transform.position.x, wall - 0.05f, wall + 0.05f);
    }

    [Fact]
    public void TheLearnKeyOpensPracticeLearningAndTheLearnedSkillHitsTheDummy()
    {
        RoomMember me = Solo();
        Press(Key.T);
        Assert.True(TestWorld.Until(() => me.Room.PracticeLearning && GuiScreen.Find("Label", "旋风斩") != null, 60));
        GuiControl name = GuiScreen.Find("Label", "旋风斩");
        // Several cards can show a 学习 button, so the one taken is the button whose horizontal span
        // contains the centre of the 旋风斩 label, which means the same card.
        GuiControl learn = GuiScreen.Controls.First(c => c.Kind == "Button" && c.Text == "学习"
            && c.Rect.xMin <= name.Center.x && name.Center.x <= c.Rect.xMax);
        ClickAt(learn.Center);
        Assert.True(TestWorld.Until(() => me.Room.Phase == RoomPhase.Combat, 60));
        Assert.Contains("warrior.whirlwind-slash", me.EquippedSkills);

        TrainingDummy dummy = Dummy();
        WalkTo(dummy.transform.position, 2.4f);
        Cast(me, "warrior.whirlwind-slash", dummy.transform.position);
        Assert.True(TestWorld.Until(() => dummy.Health < dummy.MaxHealth, 60));
        Assert.Equal(1, me.GetComponent<NetworkSkills>().AcceptedCasts);
        // A cooldown above zero right after the cast shows that the cast was accepted and started
        // the skill's cooldown.
        Assert.True(me.GetComponent<NetworkSkills>().Remaining("warrior.whirlwind-slash") > 0f);
    }

    // One skill for each class's cast branch: the warrior's spear, the hunter's hound and area, the mage's
    // missile and the priest's nova (the last two spend mana that their passive first gives and restores).
    [Theory]
    [InlineData("warrior.spear-throw", "")]
    [InlineData("hunter.bloodhound", "")]
    [InlineData("hunter.arrow-rain", "")]
    [InlineData("mage.arcane-missile", "mage.mana-affinity")]
    [InlineData("priest.holy-nova", "priest.prayer")]
    public void EachClassCastsItsActiveSkillsAtTheDummy(string skill, string prerequisite)
    {
        RoomMember me = Solo();
        // An empty prerequisite means there is no passive to learn first.
        if (prerequisite != "") Learn(me, prerequisite);
        Learn(me, skill);
        NetworkSkills skills = me.GetComponent<NetworkSkills>();
        // Casting is held back until the skill's resource is available. Mana regenerates over
        // frames, which is why the budget is so large.
        Assert.True(TestWorld.Until(() => !skills.ResourceBlocked(skill), 1800), "mana " + skills.Mana);
        TrainingDummy dummy = Dummy();
        WalkTo(dummy.transform.position, 2.4f);
        Cast(me, skill, dummy.transform.position);
        Assert.True(TestWorld.Until(() => dummy.Health < dummy.MaxHealth, 300), skill + " did not damage the dummy");
        Assert.Equal(1, skills.AcceptedCasts);
        Assert.Equal(0, skills.RejectedCasts);
        // The hunter's skills are also checked for the objects they spawn, not only for the damage
        // they deal.
        if (skill == "hunter.bloodhound") Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<NetworkHound>());
        if (skill == "hunter.arrow-rain") Assert.NotNull(UnityEngine.Object.FindFirstObjectByType<NetworkHunterArea>());
    }

    [Fact]
    public void TheStatisticsKeyTogglesThePanelWhichHasNoMatchRowsOnTheTrainingGround()
    {
        RoomMember me = Solo();
        TrainingDummy dummy = Dummy();
        WalkTo(dummy.transform.position, 2.4f);
        Aim(dummy.transform.position);
        Click(MouseButton.Left);
        Assert.True(TestWorld.Until(() => dummy.Health < dummy.MaxHealth, 30));
        Press(Key.X);
        TestWorld.Frames(1);
        Assert.NotNull(GuiScreen.Find("Label", "技术统计 · X"));
        // Rows come only from an arena's or a dungeon's match snapshot; the training ground says so.
        Assert.NotNull(GuiScreen.Find("Label", "训练场暂未记录整场统计。"));
        Press(Key.X);
        TestWorld.Frames(1);
        // After the second X press no label titled 技术统计 is found, so the key toggles the panel off
        // again.
        Assert.Null(GuiScreen.Find("Label", "技术统计"));
    }

    [Fact]
    public void TheHeldSheetShowsTheCharacterAndADragSwapsTwoActionSlots()
    {
        RoomMember me = Solo();
        Learn(me, "warrior.whirlwind-slash");
        // The layout is copied before the drag so that the expected order and the cleanup can both
        // be worked out from it.
        int[] before = ActionBarBindings.Current.actions.ToArray();
        WindowInput.SetKey(Key.C, true);
        TestWorld.Frames(3);
        try
        {
            Assert.NotNull(GuiScreen.Find("Label", "本局角色 · 仅查看"));
            // Slot rects are in the sheet's design space and must be mapped to screen pixels
            // before the mouse moves there.
            Vector2 from = CharacterSkillIcons.ActionRect(0).center, to = CharacterSkillIcons.ActionRect(1).center;
            Vector2 start = Sheet(from), target = Sheet(to);
            // Press, move and release each get their own frame, so the GUI sees a drag start on
            // slot 0 and an end on slot 1, not a single click.
            WindowInput.MoveMouse(start.x, start.y);
            WindowInput.SetButton(MouseButton.Left, true);
            TestWorld.Frames(1);
            WindowInput.MoveMouse(target.x, target.y);
            TestWorld.Frames(1);
            WindowInput.SetButton(MouseButton.Left, false);
            TestWorld.Frames(1);
            Assert.Equal(new[] { before[1], before[0], before[2], before[3] }, ActionBarBindings.Current.actions);
            // The swap is persisted: the bindings file now holds an actions entry.
            Assert.Contains("\"actions\"", File.ReadAllText(ActionBarBindings.FilePath));
        }
        finally
        {
            // The layout is cached for the process: put it back for the other tests.
            if (!ActionBarBindings.Current.actions.SequenceEqual(before)) ActionBarBindings.Swap(0, 1);
            WindowInput.SetKey(Key.C, false);
            TestWorld.Frames(1);
        }
        // The sheet is only shown while C is held, so releasing it in the finally block removes
        // the label.
        Assert.Null(GuiScreen.Find("Label", "本局角色 · 仅查看"));
    }

    [Fact]
    public void LeavingTheGameShutsTheHostDownAndShowsTheMenu()
    {
        Solo();
        TestWorld.Click("离开游戏");
        // Leaving stops the host from listening and returns to the menu, and the dummy goes with
        // the session.
        Assert.True(TestWorld.Until(() => !NetworkManager.Singleton.IsListening && GuiScreen.Find("Button", "训练场") != null, 120));
        Assert.Null(UnityEngine.Object.FindFirstObjectByType<TrainingDummy>());
    }

    [Fact]
    public void ReturningToTheRoomEndsTheRoundInTheLobby()
    {
        RoomMember me = Solo();
        TestWorld.Click("返回房间");
        Assert.True(TestWorld.Until(() => me.Room.Phase == RoomPhase.Lobby, 120));
        // Unlike leaving, returning to the room keeps the host running and moves the room back to
        // the lobby.
        Assert.True(NetworkManager.Singleton.IsListening);
        Assert.True(TestWorld.Until(() => GuiScreen.Find("Button", "准备出发") != null, 10));
    }

    // The rules the jobs rest on.

    [Fact]
    public void ASkillOnCooldownAndALearnRequestOutsideCombatAreRefused()
    {
        RoomMember me = Solo();
        Learn(me, "warrior.shield-wall");
        NetworkSkills skills = me.GetComponent<NetworkSkills>();
        // The two casts are two frames apart, well inside the cooldown, so the second one is
        // refused.
        skills.Cast("warrior.shield-wall");
        TestWorld.Frames(2);
        skills.Cast("warrior.shield-wall");
        TestWorld.Frames(2);
        Assert.Equal(1, skills.AcceptedCasts);
        Assert.Equal(1, skills.RejectedCasts);

        me.RequestSkillLearning();
        Assert.True(TestWorld.Until(() => me.Room.PracticeLearning, 10));
        // The count is read before the second request because earlier refusals may already have
        // been counted; only the increase is checked.
        int refused = me.RejectedRequests;
        // The room is already in practice learning, so a second request is refused.
        me.RequestSkillLearning();
        TestWorld.Frames(2);
        Assert.Equal(refused + 1, me.RejectedRequests);
    }

    [Fact]
    public void OnlyAttacksCritUnlessAllowedAndOnlyBelowTheChance()
    {
        var stats = new DerivedStats { criticalChance = 0.25f, criticalDamage = 1.5f };
        // With roll 0.1 below the 0.25 chance, an attack crits: 10 × 1.5 = 15. A roll of exactly
        // 0.25 does not crit, so the roll must be strictly below the chance. Skills crit only when
        // allowNonAttackCritical is passed.
        Assert.Equal(15, DamageRules.Resolve(stats, 10f, 0.1f, DamageSource.Attack).Amount);
        Assert.Equal(10, DamageRules.Resolve(stats, 10f, 0.25f, DamageSource.Attack).Amount);
        Assert.Equal(10, DamageRules.Resolve(stats, 10f, 0.1f, DamageSource.Skill).Amount);
        Assert.Equal(15, DamageRules.Resolve(stats, 10f, 0.1f, DamageSource.Skill, allowNonAttackCritical: true).Amount);
    }

    // From the menu's 训练场 button to the first round against the dummy.
    static RoomMember Solo()
    {
        TestWorld.Start();
        // The profile cache outlives a test: start from the fresh character that the new profile folder stands for.
        Assert.True(CharacterStore.Save(CharacterStore.Load(CharacterStore.ProfilePath), out string error), error);
        TestWorld.Click("训练场");
        Assert.True(TestWorld.Until(() => Me()?.Room?.Phase == RoomPhase.Combat && Dummy() != null, 600),
            "no round: " + UnityEngine.Object.FindFirstObjectByType<TrainingSession>()?.Status);
        return Me();
    }

    /// <summary>
    /// The null-conditional chain gives null until the host has spawned the local player object, so
    /// Until conditions can call this before the round exists.
    /// </summary>
    static RoomMember Me() => NetworkManager.Singleton?.LocalClient?.PlayerObject?.GetComponent<RoomMember>();

    /// <summary>
    /// This gives null when no dummy exists, as before the round starts or after the host shuts
    /// down.
    /// </summary>
    static TrainingDummy Dummy() => UnityEngine.Object.FindFirstObjectByType<TrainingDummy>();

    // Mid-round learning through the owner's own requests, as the learn key and the panel's card send them.
    static void Learn(RoomMember me, string id)
    {
        me.RequestSkillLearning();
        Assert.True(TestWorld.Until(() => me.Room.PracticeLearning && me.OfferedSkills.Contains(id), 10), id + " not offered");
        // The offer is picked by its index in OfferedSkills, which is how the panel's card reports
        // the choice.
        me.LearnSkill(Array.IndexOf(me.OfferedSkills, id));
        Assert.True(TestWorld.Until(() => me.Room.Phase == RoomPhase.Combat && !me.Room.PracticeLearning, 10));
        Assert.Contains(id, me.OwnedSkills);
    }

    // Aims at the point and presses the key its action slot is bound to, releasing it a frame later.
    static void Cast(RoomMember me, string id, Vector3 at)
    {
        // The skill's position in the equipped list picks its action slot, and the bindings give
        // that slot's key name.
        string key = ActionBarBindings.KeyFor(Array.IndexOf(me.EquippedSkills, id));
        Aim(at);
        // One frame passes after aiming so the new mouse position is in place when the key goes
        // down.
        TestWorld.Frames(1);
        if (key == SkillInput.MouseRight) Click(MouseButton.Right);
        else Press(Enum.Parse<Key>(key));
    }

    // Walks up to the target along z first, then along x (the arena's central obstacle stands between the spawn
    // and the dummy on the diagonal), as a player holding W/S and then A/D would.
    static void WalkTo(Vector3 target, float within)
    {
        Transform body = Me().transform;
        // The z goal stops 0.9 × within short of the dummy. With within 2.4 that is 2.16, and even
        // with each axis off by the 0.2 dead band the distance is √(2.36² + 0.2²) ≈ 2.37, still
        // inside 2.4.
        Walk(() => target.z - within * 0.9f - body.position.z, Key.W, Key.S);
        Walk(() => target.x - body.position.x, Key.D, Key.A);
        // Height is ignored, so only the distance on the ground is checked against within.
        Vector3 left = target - body.position;
        left.y = 0;
        Assert.True(left.magnitude <= within, "stopped " + left.magnitude + " away");
    }

    static void Walk(Func<float> remaining, Key forward, Key back)
    {
        // Each poll sets both keys from the remaining signed distance. Inside ±0.2 both are
        // released, so the body does not overshoot and swing back and forth. The result of Until
        // is not checked here; WalkTo's final assert catches a walk that never arrived.
        TestWorld.Until(() =>
        {
            float d = remaining();
            WindowInput.SetKey(forward, d > 0.2f);
            WindowInput.SetKey(back, d < -0.2f);
            return Mathf.Abs(d) <= 0.2f;
        }, 400);
        WindowInput.SetKey(forward, false);
        WindowInput.SetKey(back, false);
        // Ten frames after release let the body come to rest before the next axis or the next step
        // reads its position.
        TestWorld.Frames(10);
    }

    // Holds the key until the body has not moved for a while; returns where it stopped.
    static float WalkUntilStopped(Key key)
    {
        Transform body = Me().transform;
        WindowInput.SetKey(key, true);
        float last = body.position.x;
        int still = 0;
        TestWorld.Until(() =>
        {
            // The counter resets whenever x moves by 1e-4 or more, so it takes 20 still polls in a
            // row to count the body as stopped.
            still = Mathf.Abs(body.position.x - last) < 1e-4f ? still + 1 : 0;
            last = body.position.x;
            return still >= 20;
        }, 600);
        WindowInput.SetKey(key, false);
        TestWorld.Frames(5);
        return body.position.x;
    }

    static void Aim(Vector3 world)
    {
        Vector3 screen = Camera.main.WorldToScreenPoint(world);
        // WorldToScreenPoint measures y from the bottom, while window input measures it from the
        // top, so y is flipped.
        WindowInput.MoveMouse(screen.x, Screen.height - screen.y);
    }

    // The sheet's 1200x800 design coordinates to screen pixels, as its drawing matrix places them.
    static Vector2 Sheet(Vector2 design)
    {
        // On a 1920×1080 screen the scale is min(1.6, 1.35) = 1.35. The sheet is then 1620 wide,
        // centred with 150 pixels on each side and no vertical margin, so design point (600, 400)
        // lands on (960, 540).
        float scale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
        return new Vector2((Screen.width - 1200 * scale) / 2 + design.x * scale, (Screen.height - 800 * scale) / 2 + design.y * scale);
    }

    static void ClickAt(Vector2 point)
    {
        WindowInput.MoveMouse(point.x, point.y);
        Click(MouseButton.Left);
    }

    static void Click(MouseButton button)
    {
        // Down and up each last a frame, so the input system sees both the press and the release.
        WindowInput.SetButton(button, true);
        TestWorld.Frames(1);
        WindowInput.SetButton(button, false);
        TestWorld.Frames(1);
    }

    static void Press(Key key)
    {
        WindowInput.SetKey(key, true);
        TestWorld.Frames(1);
        WindowInput.SetKey(key, false);
        TestWorld.Frames(1);
    }

    static void Hold(Key key, int frames)
    {
        WindowInput.SetKey(key, true);
        TestWorld.Frames(frames);
        WindowInput.SetKey(key, false);
        // One frame after release lets the key-up register before the caller reads any state.
        TestWorld.Frames(1);
    }
}

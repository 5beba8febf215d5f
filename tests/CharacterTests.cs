/*
 * Tests the character and warehouse panel. Most tests start a `TestWorld`, open the panel from the
 * menu and operate it with simulated keys, typing and mouse drags. Controls are found in
 * `GuiScreen`'s list by kind and text, or placed by converting the panel's design coordinates to
 * screen pixels. After a save, the profile file is read back with `CharacterStore.Load`. The last
 * tests call `CharacterRules.Validate` and `CharacterStore.Save` directly: they check refusal
 * reasons, backup of a damaged file, and a failed write.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using LabScavs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

// Character and warehouse (menu button 角色与仓库): the setup panel's draft, its save through CharacterStore to the
// profile file, and the rules those rest on. CharacterStore caches the loaded profile for the process, so each test
// starts and ends with the cache cleared: the profile is the one of its own world's file.
public sealed class CharacterTests : IDisposable
{
    public CharacterTests() => ForgetProfile();
    public void Dispose() => ForgetProfile();

    /// <summary>
    /// Uses reflection to set `CharacterStore`'s private static `current` field to null.
    /// </summary>
    static void ForgetProfile() => typeof(CharacterStore).GetField("current", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

    static string ProfileFile => Path.Combine(TestWorld.Folder, "character.json");
    static CharacterBalanceData Data => CharacterBalance.Current;

    // Starts the game (with the given profile file, when one is given) and opens the panel from the menu.
    static CharacterSetupPanel OpenPanel(params string[] args)
    {
        TestWorld.Start(args);
        TestWorld.Click("角色与仓库");
        CharacterSetupPanel panel = UnityEngine.Object.FindFirstObjectByType<RoomScreen>().CharacterPanel;
        Assert.True(panel.IsOpen);
        return panel;
    }

    static void ClickAt(Vector2 point) => TestWorld.ClickAt(point);

    /// <summary>
    /// `nth` counts matches in `GuiScreen.Controls` order. When nothing matches, the exception
    /// includes the printed screen so the failure shows what was drawn.
    /// </summary>
    static GuiControl Control(string kind, string text, int nth = 0) =>
        GuiScreen.Controls.Where(c => c.Kind == kind && c.Text == text).ElementAtOrDefault(nth)
        ?? throw new InvalidOperationException("No " + kind + " " + text + " on:\n" + GuiScreen.Print());

    static void Press(Key key, int times = 1)
    {
        // Each press holds the key down for one frame and releases it for the next, so `times`
        // presses take two frames each.
        for (int i = 0; i < times; i++)
        {
            WindowInput.SetKey(key, true); TestWorld.Frames(1);
            WindowInput.SetKey(key, false); TestWorld.Frames(1);
        }
    }

    static void Type(string text)
    {
        WindowInput.Type(text);
        TestWorld.Frames(1);
    }

    // Focuses the name field, empties it and types the given name.
    static void Rename(string name)
    {
        ClickAt(GuiScreen.Find("TextField", "").Center);
        // One more backspace than the name limit empties any name the field can hold.
        Press(Key.Backspace, Data.maxNameLength + 1);
        Type(name);
    }

    // The 装备 button drawn on the inventory card that names the item.
    static Vector2 EquipButtonOf(string itemName)
    {
        GuiControl label = Control("Label", itemName);
        // Picks the 装备 button in the same column as the label and below it; `First` throws if the
        // card has none.
        return GuiScreen.Controls.First(c => c.Kind == "Button" && c.Text == "装备" && Mathf.Approximately(c.Rect.x, label.Rect.x) && c.Rect.y > label.Rect.y).Center;
    }

    // A point of the panel's 1200×800 design space in screen pixels, as Draw letterboxes it.
    static Vector2 OnScreen(Vector2 design)
    {
        // Fits the 1200×800 design into the screen. For example, at 1920×1080 the scale is
        // min(1.6, 1.35) = 1.35, which leaves a 150-pixel margin on each side. Design point (100,
        // 100) then lands at (285, 135).
        float scale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
        return new Vector2((Screen.width - 1200 * scale) / 2 + design.x * scale, (Screen.height - 800 * scale) / 2 + design.y * scale);
    }

    static void Drag(Vector2 from, Vector2 to)
    {
        WindowInput.EnsureDevices();
        // Press, midpoint, target and release each get their own frame, so the panel sees the drag
        // as movement while the button is held.
        WindowInput.MoveMouse(from.x, from.y);
        WindowInput.SetButton(MouseButton.Left, true); TestWorld.Frames(1);
        WindowInput.MoveMouse((from.x + to.x) / 2, (from.y + to.y) / 2); TestWorld.Frames(1);
        WindowInput.MoveMouse(to.x, to.y); TestWorld.Frames(1);
        WindowInput.SetButton(MouseButton.Left, false); TestWorld.Frames(1);
    }

    [Fact]
    public void AnEditedCharacterIsSavedAndTheMenuShowsItAfterARestart()
    {
        CharacterSetupPanel panel = OpenPanel();
        Rename("铁锤阿明");
        // The first − lowers strength and the second + raises agility, as the asserts on the saved
        // attributes below expect.
        ClickAt(Control("Button", "−", 0).Center);
        ClickAt(Control("Button", "+", 1).Center);
        ClickAt(EquipButtonOf(Data.Item("basic_plate_armor").name));
        ClickAt(Control("Grid", "角色外观").Center);
        ClickAt(Control("Button", CharacterAppearance.PartLabels[1]).Center);
        // The second button with empty text is clicked; the saved `colors[1]` is then expected to
        // be non-empty.
        ClickAt(Control("Button", "", 1).Center);
        TestWorld.Click("保存并返回");

        Assert.False(panel.IsOpen);
        CharacterProfile saved = CharacterStore.Load(ProfileFile);
        Assert.Equal("铁锤阿明", saved.name);
        Assert.Equal(Data.defaultAttributes.strength - 1, saved.attributes.strength);
        Assert.Equal(Data.defaultAttributes.agility + 1, saved.attributes.agility);
        Assert.Equal("basic_plate_armor", saved.armorId);
        // `Single` requires exactly one instance of the plate armor, and the armor slot must point
        // at that instance's id.
        Assert.Equal(saved.armorInstance, saved.instances.Single(i => i.definitionId == "basic_plate_armor").instanceId);
        Assert.False(string.IsNullOrEmpty(saved.appearance.colors[1]));

        string file = ProfileFile;
        // Restarts the game with the saved file given explicitly, then checks that the menu shows
        // the saved name and armor.
        TestWorld.Start("-labscavs-character-profile", file);
        Assert.NotNull(GuiScreen.Find("Label", "铁锤阿明"));
        Assert.NotNull(GuiScreen.Find("Label", Data.Item("basic_plate_armor").name));
    }

    [Fact]
    public void BackDiscardsTheDraft()
    {
        CharacterSetupPanel panel = OpenPanel();
        string name = panel.Draft.name;
        Rename("草稿");
        ClickAt(Control("Button", "−", 0).Center);
        Assert.Equal(Data.defaultAttributes.strength - 1, panel.Draft.attributes.strength);
        TestWorld.Click("返回");

        Assert.False(panel.IsOpen);
        // Going back writes nothing, and reopening shows the original name and default strength
        // again.
        Assert.False(File.Exists(ProfileFile));
        TestWorld.Click("角色与仓库");
        Assert.Equal(name, panel.Draft.name);
        Assert.Equal(Data.defaultAttributes.strength, panel.Draft.attributes.strength);
    }

    [Fact]
    public void ARefusedNameOrBudgetIsShownAndNotSaved()
    {
        CharacterSetupPanel panel = OpenPanel();
        // The field stops at the name limit, as the engine's text field does.
        Rename(new string('名', Data.maxNameLength + 3));
        Assert.Equal(Data.maxNameLength, GuiScreen.Find("TextField", "").Text.Length);
        // A name containing `|` is refused on save: the panel stays open, shows the error label
        // and writes no file.
        Rename("a|b");
        TestWorld.Click("保存并返回");
        Assert.True(panel.IsOpen);
        Assert.NotNull(GuiScreen.Find("Label", "名称不能为空"));
        Assert.False(File.Exists(ProfileFile));

        // Every point is spent: the plus buttons are off and a raise is refused.
        Rename("浪客");
        Assert.All(GuiScreen.Controls.Where(c => c.Kind == "Button" && c.Text == "+"), c => Assert.False(c.Enabled));
        ClickAt(Control("Button", "+", 0).Center);
        // The buttons are disabled and the click changes nothing, so the total still equals
        // `attributePoints`.
        Assert.Equal(Data.attributePoints, panel.Draft.attributes.Total);
        Assert.False(panel.Adjust(0, 1));
        // A draft over the budget by any other way is refused by the save that 保存并返回 calls; lowering is allowed.
        panel.Draft.attributes.strength += 1;
        Assert.False(panel.Save());
        // Lowering is still accepted while the draft is over budget.
        Assert.True(panel.Adjust(0, -1));
        TestWorld.Frames(1);
        Assert.True(panel.IsOpen);
        Assert.NotNull(GuiScreen.Find("Label", "基础属性必须是非负整数"));
        Assert.False(File.Exists(ProfileFile));
    }

    [Fact]
    public void ASecondSaveKeepsTheFirstAsBackup()
    {
        CharacterSetupPanel panel = OpenPanel();
        Rename("第一");
        TestWorld.Click("保存并返回");
        TestWorld.Click("角色与仓库");
        Rename("第二");
        TestWorld.Click("保存并返回");

        Assert.Equal("第二", CharacterStore.Load(ProfileFile).name);
        // The second save moves the first file to `.bak`, leaves no `.tmp` behind, and updates the
        // cached `Current`.
        Assert.Equal("第一", CharacterStore.Load(ProfileFile + ".bak").name);
        Assert.False(File.Exists(ProfileFile + ".tmp"));
        Assert.Equal("第二", CharacterStore.Current.name);
    }

    [Fact]
    public void ItemsAreEquippedAndUnequippedByDragging()
    {
        CharacterSetupPanel panel = OpenPanel();
        // Slot indexes are looked up by id, so the test does not depend on the order of `slots`.
        int armor = Array.FindIndex(Data.slots, s => s.id == "armor"), weapon = Array.FindIndex(Data.slots, s => s.id == "weapon");
        int card = Array.FindIndex(panel.VisibleInstances, i => i.definitionId == "basic_leather_armor");
        // The press is on the card's icon, away from its 装备 button.
        Rect cardRect = panel.InventoryCardRect(card);
        Drag(OnScreen(new Vector2(cardRect.x + 40, cardRect.center.y)), OnScreen(CharacterSetupPanel.EquippedCardRect(armor).center));
        Assert.Equal("basic_leather_armor", panel.Draft.armorId);
        Assert.NotNull(GuiScreen.Find("Label", Data.Item("basic_leather_armor").name));

        string sword = panel.Draft.weaponId;
        // Dropping the equipped weapon on the inventory area empties `weaponId` and returns the
        // item's id to `inventoryIds`.
        Drag(OnScreen(CharacterSetupPanel.EquippedCardRect(weapon).center), OnScreen(CharacterSetupPanel.InventoryViewport.center));
        Assert.Equal("", panel.Draft.weaponId);
        Assert.Contains(sword, panel.Draft.inventoryIds);
        // A card dropped on a slot of another kind changes nothing.
        card = Array.FindIndex(panel.VisibleInstances, i => i.definitionId == "basic_amulet");
        cardRect = panel.InventoryCardRect(card);
        Drag(OnScreen(new Vector2(cardRect.x + 40, cardRect.center.y)), OnScreen(CharacterSetupPanel.EquippedCardRect(armor).center));
        Assert.Equal("basic_leather_armor", panel.Draft.armorId);
        Assert.Equal("", panel.Draft.accessoryId);
    }

    [Fact]
    public void TheInventoryFiltersAndSortsAndThePreviewTurns()
    {
        CharacterSetupPanel panel = OpenPanel();
        ClickAt(Control("Grid", "防具").Center);
        Assert.Equal("armor", panel.InventoryFilter);
        Assert.NotEmpty(panel.VisibleInventory);
        Assert.All(panel.VisibleInventory, item => Assert.Equal("armor", item.slot));
        Assert.DoesNotContain(GuiScreen.Controls, c => c.Kind == "Label" && c.Text == Data.Item("basic_amulet").name);
        ClickAt(Control("Grid", "全部").Center);
        ClickAt(Control("Grid", "部位").Center);
        Assert.True(Control("Grid", "部位").On);
        string[] slots = panel.VisibleInventory.Select(item => item.slot).ToArray();
        // With sorting by part, the visible items must already be in ordinal order of their slot.
        Assert.Equal(slots.OrderBy(slot => slot, StringComparer.Ordinal), slots);

        Vector2 turn = panel.PreviewRotation;
        Vector2 center = OnScreen(CharacterSetupPanel.PreviewRect.center);
        // An 80-pixel horizontal drag across the preview must change the horizontal rotation.
        Drag(center, center + new Vector2(80, 0));
        Assert.NotEqual(turn.x, panel.PreviewRotation.x);
    }

    [Fact]
    public void APresetAndARestoredRegionAreSaved()
    {
        CharacterSetupPanel panel = OpenPanel();
        ClickAt(Control("Grid", "角色外观").Center);
        string[] presets = CharacterAppearance.Ensure(panel.Draft).ModelPresetNames;
        // Picks the last preset; it gives all eight parts a color.
        ClickAt(Control("Grid", presets[presets.Length - 1]).Center);
        Assert.All(Enumerable.Range(0, 8), part => Assert.True(panel.Draft.appearance.HasColor(part)));
        ClickAt(Control("Button", CharacterAppearance.PartLabels[2]).Center);
        // Restoring part 2 clears its color to "" in the saved file, while part 0 keeps its color
        // and the model stays the catalog default.
        TestWorld.Click("还原此部位");
        TestWorld.Click("保存并返回");

        CharacterAppearance saved = CharacterStore.Load(ProfileFile).appearance;
        Assert.Equal("", saved.colors[2]);
        Assert.False(string.IsNullOrEmpty(saved.colors[0]));
        Assert.Equal(CharacterModelCatalog.Current.defaultModel, saved.model);
    }

    // The rules under the save: each refusal names its reason.
    [Fact]
    public void ValidateRefusesBrokenProfilesWithTheirReason()
    {
        TestWorld.Start();
        CharacterProfile good = CharacterStore.Current.Copy();
        // The untouched current profile passes, so each failure below comes only from its own
        // change.
        Assert.True(CharacterRules.Validate(good, Data, out string none), none);
        (Action<CharacterProfile> breakIt, string reason)[] cases =
        {
            (p => p.version = 3, "角色数据不完整"),
            (p => p.attributes = null, "角色数据不完整"),
            (p => CharacterAppearance.Ensure(p).model = "nobody", "外观"),
            (p => CharacterAppearance.Ensure(p).colors = new string[3], "外观"),
            (p => p.name = "  ", "名称"),
            (p => p.name = " 浪客", "名称"),
            (p => p.name = new string('a', Data.maxNameLength + 1), "名称"),
            (p => p.name = "<b>", "名称"),
            (p => p.attributes.strength = -1, "基础属性"),
            (p => p.attributes.strength += 1, "基础属性"),
            (p => p.armorInstance = p.weaponInstance, "装备"),
        };
        // Each case breaks a fresh copy. The error must contain the expected reason, and `Save`
        // must refuse the same profile, so no file is left at the end.
        foreach (var (breakIt, reason) in cases)
        {
            CharacterProfile broken = good.Copy();
            breakIt(broken);
            Assert.False(CharacterRules.Validate(broken, Data, out string error), reason);
            Assert.Contains(reason, error);
            Assert.False(CharacterStore.Save(broken, out _, ProfileFile));
        }
        Assert.False(File.Exists(ProfileFile));
        // A newly created default profile also passes validation.
        Assert.True(CharacterRules.Validate(CharacterRules.NewProfile(Data), Data, out _));
    }

    [Fact]
    public void ADamagedProfileLoadsTheDefaultWithANoticeAndIsBackedUpOnSave()
    {
        // Uses its own temporary folder so the damaged file is written and read apart from
        // `TestWorld.Folder`.
        string folder = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
        // Cut-off JSON that cannot be parsed.
        string file = Path.Combine(folder, "character.json"), damaged = "{ \"version\": 5, \"name\": ";
        Directory.CreateDirectory(folder);
        File.WriteAllText(file, damaged);
        CharacterSetupPanel panel = OpenPanel("-labscavs-character-profile", file);
        Assert.NotNull(GuiScreen.Find("Label", "无法读取"));
        Assert.Equal(CharacterRules.NewProfile(Data).name, panel.Draft.name);
        // Loading the damaged file yields a valid default profile and sets a notice containing
        // 无法读取.
        Assert.True(CharacterRules.Validate(CharacterStore.Load(file), Data, out string error), error);
        Assert.Contains("无法读取", CharacterStore.Notice);

        // The save keeps the damaged file as the backup.
        TestWorld.Click("保存并返回");
        // The backup holds the damaged text exactly, and the successful save clears the notice.
        Assert.Equal(damaged, File.ReadAllText(file + ".bak"));
        Assert.True(CharacterRules.Validate(CharacterStore.Load(file), Data, out error), error);
        Assert.Equal("", CharacterStore.Notice);
    }

    [Fact]
    public void AnUnwritableFolderFailsTheSaveAndKeepsTheFile()
    {
        TestWorld.Start();
        string blocker = Path.Combine(TestWorld.Folder, "blocker");
        // A plain file named `blocker` takes the place of the folder, so the save path under it
        // cannot be created. `Save` fails with 保存失败 and leaves the file's text unchanged.
        File.WriteAllText(blocker, "not a folder");
        Assert.False(CharacterStore.Save(CharacterRules.NewProfile(Data), out string error, Path.Combine(blocker, "character.json")));
        Assert.Contains("保存失败", error);
        Assert.Equal("not a folder", File.ReadAllText(blocker));
    }
}

/*
 * Drives the character sheet: an editable copy of the player's stored profile, or a read-only view
 * of a room member's live character. Draw runs inside OnGUI and lays everything out in a fixed
 * 1200×800 design space scaled to fit the window; it shows equipment, attributes, derived stats, a
 * rotating preview and either the inventory, the appearance editor or, when read-only, the skill
 * loadout. UpdateActionDrag reads the mouse once per frame and hands the same design-space point
 * to PreviewPointer, EquipmentPointer and ActionPointer. Every edit goes to Draft through
 * CharacterRules, CharacterInstances or CharacterAppearance, and only Save writes it back through
 * CharacterStore. Open or OpenReadOnly must run before anything else, because Draw and the pointer
 * handlers do nothing while IsOpen is false.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
    public sealed partial class CharacterSetupPanel
    {
        /// <summary>
        /// Parallel to AttributeCodes and to the indices that Draft.attributes.Get and Set take:
        /// entry i labels attribute i, for six attributes, 0 through 5.
        /// </summary>
        static readonly string[] AttributeNames = {
            "力量", "敏捷", "感知", "智力", "体质", "魅力"
        };
        static readonly string[] AttributeCodes = { "STR", "AGI", "PER", "INT", "CON", "CHA" };
        /// <summary>
        /// Tab labels for the editable sheet's lower area; tab 1 sets appearanceOpen, tab 0 shows
        /// the inventory.
        /// </summary>
        static readonly string[] AppearanceTabs = { "装备仓库", "角色外观" };
        readonly CharacterPreview preview = new CharacterPreview();
        /// <summary>
        /// Built lazily in Styles on the first Draw and then kept, so tuning changes made after
        /// that first call don't reach these styles.
        /// </summary>
        GUIStyle heading, section, text, muted, value, statText, statValue, button, field;
        GUIStyle tooltipHeading, tooltipText, tooltipValue;
        Vector2 previewDragPoint;
        /// <summary>
        /// Status text shown at the bottom of the sheet; Save fills it with CharacterStore's reason
        /// when saving fails.
        /// </summary>
        string message = "";
        /// <summary>
        /// appearancePreset is -1 when no whole-model preset matches the current colors; any
        /// per-part edit or model change sets it back to -1.
        /// </summary>
        int sort, appearancePreset = -1;
        bool appearanceOpen;
        int appearancePart;
        Vector2 inventoryScroll;
        Vector2 skillScroll;
        Vector2 reserveScroll;
        /// <summary>
        /// The item being dragged. equipmentDragSlot is the slot id it was lifted from, or "" when
        /// it came from the inventory grid.
        /// </summary>
        EquipmentInstance equipmentDrag;
        string equipmentDragSlot = "";
        Vector2 equipmentDragStart;
        Vector2 equipmentDragPoint;
        /// <summary>
        /// Index of the action slot being dragged on the read-only sheet, or -1; reserveDrag holds
        /// the id of a dragged reserve skill, or "".
        /// </summary>
        int actionDrag = -1;
        Vector2 actionDragStart;
        string reserveDrag = "";
        /// <summary>
        /// Epoch, loadout revision and choice revision of the inspected member, captured at the
        /// press so ArrangeSkill can be refused if the loadout moved on before the drop.
        /// </summary>
        int dragEpoch, dragRevision, dragChoice;
        int[] dragBindings;
        /// <summary>
        /// Reset at the start of each Draw and refilled by whatever the pointer is over;
        /// VisibleSkillHelp feeds the lower-priority tooltip drawn at the end of the frame.
        /// </summary>
        public string VisibleHelp { get; private set; } = "";
        public string VisibleSkillHelp { get; private set; } = "";
        public bool IsOpen { get; private set; }
        public CharacterProfile Draft { get; private set; }
        public bool IsReadOnly { get; private set; }
        public DerivedStats DisplayedStats { get; private set; }
        public DerivedStats BaselineStats { get; private set; }
        /// <summary>
        /// Set to Time.frameCount by Back, so callers can tell whether the sheet closed during the
        /// current frame; -1 until it has closed once.
        /// </summary>
        public int LastClosedFrame { get; private set; } = -1;
        /// <summary>
        /// The member shown in read-only mode; Draw closes the sheet as soon as this member is gone
        /// or its room returns to the lobby.
        /// </summary>
        RoomMember inspected;

        /// <summary>
        /// Starts an editable session on a copy of the stored character, so nothing reaches
        /// CharacterStore until Save succeeds. The store's notice becomes the first status message,
        /// and the appearance editor starts with no preset selected and its first part chosen.
        /// </summary>
        public void Open()
        {
            IsReadOnly = false; inspected = null;
            Draft = CharacterStore.Current.Copy(); message = CharacterStore.Notice;
            appearancePreset = -1; appearancePart = 0; IsOpen = true;
        }

        /// <summary>
        /// Shows a room member's character without allowing edits. It is ignored when the member,
        /// its character or its stats are null, so the panel doesn't open with nothing to show. The
        /// stats shown later come from member.Stats, not from a local calculation.
        /// </summary>
        public void OpenReadOnly(RoomMember member)
        {
            if (member?.Character == null || member.Stats == null) return;
            inspected = member;
            Draft = member.Character.Copy();
            message = "";
            IsReadOnly = true;
            IsOpen = true;
        }

        /// <summary>
        /// Closes the sheet in either mode: ends any skill, equipment or preview drag, clears hover
        /// text, drops the inspected member and hides the 3D preview. Unsaved changes in Draft are
        /// simply left behind, because Open makes a fresh copy each time.
        /// </summary>
        public void Back()
        {
            ClearSkillDrag();
            ClearEquipmentDrag();
            PreviewDragging = false; IsOpen = false;
            IsReadOnly = false; inspected = null;
            LastClosedFrame = Time.frameCount; ResistanceDetailsVisible = false;
            VisibleHelp = "";
            VisibleSkillHelp = "";
            preview.Hide();
        }

        /// <summary>
        /// Moves one attribute by delta and reports whether it changed. Values below zero are
        /// refused, and so is any increase once the allocated total already reaches the balance
        /// budget; decreases are always allowed while the value stays at zero or above. With a
        /// budget of 20 and a total of 20, Adjust(0, 1) returns false while Adjust(0, -1) on a
        /// value of 3 sets it to 2.
        /// </summary>
        public bool Adjust(int index, int delta)
        {
            if (IsReadOnly) return false;
            int next = Draft.attributes.Get(index) + delta;
            if (next < 0 || delta > 0
                && Draft.attributes.Total >= CharacterBalance.Current.attributePoints)
                return false;
            Draft.attributes.Set(index, next);
            return true;
        }
        /// <summary>
        /// Each of these equip helpers refuses in read-only mode; otherwise the rule classes change
        /// Draft and report whether anything changed.
        /// </summary>
        public bool Equip(string id) => !IsReadOnly && CharacterRules.Equip(Draft, id, CharacterBalance.Current);
        public bool EquipInstance(string id) => !IsReadOnly
            && CharacterInstances.EquipInstance(Draft, id, CharacterBalance.Current);
        public bool Unequip(string slot) => !IsReadOnly && CharacterRules.Unequip(Draft, slot, CharacterBalance.Current);
        /// <summary>
        /// Trims the name, treating null as empty, before handing the draft to CharacterStore. On
        /// failure the store's reason goes into message and the sheet stays open with the draft
        /// intact; on success Back closes it.
        /// </summary>
        public bool Save()
        {
            if (IsReadOnly) return false;
            Draft.name = (Draft.name ?? "").Trim();
            if (!CharacterStore.Save(Draft, out message)) return false;
            Back(); return true;
        }
        /// <summary>
        /// Frees the preview's resources; the panel never uses the preview again after this.
        /// </summary>
        public void Dispose() => preview.Dispose();

        /// <summary>
        /// Applies the shared skin every frame, but builds the styles only once, using heading as
        /// the marker that they exist.
        /// </summary>
        void Styles()
        {
            UiTheme.ApplySkin();
            if (heading != null) return;
            heading = Style(UiTuning.Current.characterHeading, UiTheme.Gold, FontStyle.Bold);
            section = Style(UiTuning.Current.characterSection, UiTheme.Text, FontStyle.Bold);
            text = Style(UiTuning.Current.characterText, UiTheme.Text);
            muted = Style(UiTuning.Current.characterMuted, UiTheme.Muted);
            value = Style(UiTuning.Current.characterText, Color.white);
            value.alignment = TextAnchor.MiddleRight;
            statText = Style(UiTuning.Current.characterStatText, UiTheme.Text);
            statValue = Style(UiTuning.Current.characterStatText, Color.white);
            statValue.alignment = TextAnchor.MiddleRight;
            tooltipHeading = Style(UiTuning.Current.tooltipTitle, UiTheme.Gold,
                FontStyle.Bold);
            tooltipText = Style(UiTuning.Current.tooltipText, UiTheme.Text);
            tooltipValue = Style(UiTuning.Current.tooltipText, Color.white);
            tooltipValue.alignment = TextAnchor.MiddleRight;
            // Buttons and the name field copy the current skin's styles, so they follow the theme
            // that ApplySkin installed.
            button = new GUIStyle(GUI.skin.button)
            { font = CharacterUi.Font, fontSize = UiTuning.Current.characterButton };
            field = new GUIStyle(GUI.skin.textField)
            {
                font = CharacterUi.Font,
                fontSize = UiTuning.Current.characterName,
                padding = new RectOffset(9, 8, 2, 2)
            };
        }

        /// <summary>
        /// Label style builder. Only bold text of size 19 or more switches to the heading font, so
        /// a bold size-16 section title still uses the regular character font. Rich text is off, so
        /// names typed by players show literally.
        /// </summary>
        static GUIStyle Style(int size, Color color, FontStyle weight = FontStyle.Normal) => new GUIStyle(GUI.skin.label)
        {
            font = weight == FontStyle.Bold && size >= 19 ? UiTheme.HeadingFont : CharacterUi.Font,
            fontSize = size, fontStyle = weight, richText = false,
            padding = new RectOffset(), alignment = TextAnchor.MiddleLeft,
            normal = { textColor = UiTheme.ContentColor(color) }
        };

        /// <summary>
        /// Tints a plain white texture, then restores GUI.color so later drawing isn't tinted.
        /// </summary>
        static void Fill(Rect rect, Color color)
        {
            var previous = GUI.color; GUI.color = color;
            GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = previous;
        }

        /// <summary>
        /// Fixed design-space rectangle where the preview texture is drawn and where a press starts
        /// a rotation drag.
        /// </summary>
        public static Rect PreviewRect => new Rect(228, 133, 210, 280);
        public Vector2 PreviewRotation => new Vector2(preview.Yaw, preview.Pitch);
        public bool PreviewDragging { get; private set; }
        /// <summary>
        /// Replaces the real pointer in Draw only while LobbySmokeProbe is enabled.
        /// </summary>
        public Vector2? VerificationPointer { get; set; }
        public bool ResistanceDetailsVisible { get; private set; }

        /// <summary>
        /// Draws the whole sheet and, as it goes, records which help text the pointer is over. All
        /// coordinates are in the 1200×800 design space under GUI.matrix, and the original matrix
        /// is put back at the end. Help strings are overwritten in drawing order, so the last
        /// matching region wins, and the final tooltip is picked in order of priority: a drag ghost
        /// first, then the inventory comparison, then VisibleSkillHelp.
        /// </summary>
        public void Draw()
        {
            if (!IsOpen || Draft == null) return;
            // A read-only view closes itself once the inspected member despawns, loses its room,
            // or the room is back in its lobby.
            if (IsReadOnly && (inspected == null || !inspected.IsSpawned
                || inspected.Room == null || inspected.Room.Phase == RoomPhase.Lobby))
            { Back(); return; }
            Styles();
            var data = CharacterBalance.Current;
            // Keep the fixed composition identical at every window size; no
            // responsive panel may rearrange or crowd the readable layout.
            UiTheme.Backdrop(new Rect(0, 0, Screen.width, Screen.height));
            var previousMatrix = GUI.matrix;
            var pointer = Mouse.current != null
                ? Mouse.current.position.ReadValue() : new Vector2(-1, -1);
            // Mouse positions from the Input System count y upward from the bottom, while IMGUI
            // counts downward from the top, so y is flipped before mapping.
            pointer.y = Screen.height - pointer.y;
            // Hit testing occurs entirely in the same fixed design space as
            // drawing, so rows, controls and tooltips cannot drift apart.
            float designScale = Mathf.Min(Screen.width / 1200f,
                Screen.height / 800f);
            GUI.matrix = Matrix4x4.TRS(new Vector3(
                (Screen.width - 1200 * designScale) / 2,
                (Screen.height - 800 * designScale) / 2, 0), Quaternion.identity,
                Vector3.one * designScale);
            // The inverse of the drawing matrix turns the screen point into design coordinates,
            // the same space used by every Rect below.
            var pointerPoint = (Vector2)(GUI.matrix.inverse
                .MultiplyPoint3x4(pointer));
            // While the window is unfocused, the pointer is parked outside the canvas so no card,
            // row or label shows a hover state.
            if (!Application.isFocused) pointerPoint = new Vector2(-100, -100);
            if (LobbySmokeProbe.Enabled && VerificationPointer.HasValue)
                pointerPoint = VerificationPointer.Value;
            VisibleHelp = "";
            VisibleSkillHelp = "";
            ResistanceDetailsVisible = false;
            var selectedItem = "";
            var equippedItemDetails = "";
            var itemComparisonDetails = "";
            UiTheme.Backdrop(new Rect(0, 0, 1200, 800));
            UiTheme.Emblem(new Rect(24, 17, 44, 44), UiTheme.Gold);
            UiTheme.DrawText(new Rect(78, 18, 800, 42), IsReadOnly ? "角色属性  /  迷域浪客" : "角色设置  /  迷域浪客", heading);
            UiTheme.DrawText(new Rect(940, 30, 235, 26), CharacterUi.ClientLabel, muted);
            // DrawGrid returns the selected tab index; tab 1 opens the appearance editor.
            // Read-only views never show the tabs, so appearanceOpen keeps its last editable
            // value.
            if (!IsReadOnly)
                appearanceOpen = UiTheme.DrawGrid(new Rect(600, 24, 310, 34),
                    appearanceOpen ? 1 : 0, AppearanceTabs, AppearanceTabs.Length, button) == 1;

            // Equipment, attributes and preview are intentionally read at the
            // same time.
            UiTheme.Panel(new Rect(24, 76, 424, 404), false, UiTheme.Gold);
            UiTheme.Panel(new Rect(458, 76, 314, 404), false, UiTheme.Teal);
            UiTheme.Panel(new Rect(782, 76, 394, 404), false, UiTheme.Teal);
            UiTheme.DrawText(new Rect(42, 91, 165, 30), "携带装备", section);
            UiTheme.DrawText(new Rect(228, 91, 60, 30), "名称", text);
            // The name field is capped at data.maxNameLength characters; in read-only mode the
            // name is just drawn as text.
            if (IsReadOnly) UiTheme.DrawText(new Rect(282, 89, 154, 34), Draft.name, text);
            else Draft.name = GUI.TextField(new Rect(282, 89, 154, 34), Draft.name ?? "",
                data.maxNameLength, field);

            var weaponDefinition = data.Weapon(Draft.weaponId);
            // The preview is refreshed every frame from the equipped weapon kind and the draft's
            // appearance, so equipment and color changes show at once.
            preview.Show(weaponDefinition.Kind, CharacterAppearance.Ensure(Draft));
            if (preview.Texture != null) GUI.DrawTexture(PreviewRect, preview.Texture, ScaleMode.ScaleToFit);
            UiTheme.DrawText(new Rect(238, 424, 196, 27), "拖动预览旋转角色", muted);

            // One card per balance slot, stacked 106 units apart from y = 137, the same layout as
            // EquippedCardRect; slot 2, for example, starts at y = 349.
            for (int slotIndex = 0; slotIndex < data.slots.Length; slotIndex++)
            {
                var slot = data.slots[slotIndex]; float y = 137 + slotIndex * 106;
                var frame = EquippedCardRect(slotIndex);
                UiTheme.Panel(frame, true);
                var equipped = CharacterRules.Equipped(Draft, slot.id, data);
                // Looks up the generated instance in the slot, if any, so the name and icon can
                // show its level and rolled name rather than only the base item.
                var equippedInstance = CharacterInstances.Find(Draft,
                    CharacterInstances.EquippedInstance(Draft, slot.id));
                bool equippedHovered = frame.Contains(pointerPoint);
                EquipmentIcons.DrawSlot(new Rect(42, y + 9, 80, 80), equipped, equippedHovered,
                    equippedInstance);
                UiTheme.DrawText(new Rect(126, y + 10, 90, 22), slot.name, muted);
                UiTheme.DrawText(new Rect(126, y + 34, 92, 25), equippedInstance != null
                    ? EquipmentGenerator.Name(equippedInstance, data)
                    : equipped?.name ?? "未携带", muted);
                if (equippedHovered) VisibleSkillHelp = CharacterUi.EquipmentDetails(
                    equipped, slot.name, equippedInstance);
                // The unequip button appears only when the slot holds an item id. Otherwise a
                // status word is shown: the unarmed definition reads as bare-handed, a null item
                // as an empty slot, and any other item as carried.
                if (!IsReadOnly && !string.IsNullOrEmpty(CharacterRules.EquippedId(Draft, slot.id)))
                {
                    if (UiTheme.DrawButton(new Rect(126, y + 66, 80, 24), "卸下", button))
                        Unequip(slot.id);
                }
                else UiTheme.DrawText(new Rect(126, y + 65, 80, 24),
                    equipped?.id == data.unarmed.id ? "徒手" : equipped == null ? "空槽" : "已携带", muted);
            }

            // Editable stats are calculated from a copy named Preview. Read-only stats come from
            // the inspected member, so they can include effects that a local calculation doesn't.
            var previewProfile = Draft.Copy(); previewProfile.name = "Preview";
            var stats = IsReadOnly ? inspected.Stats
                : CharacterRules.Calculate(previewProfile, data, null);
            DisplayedStats = stats;
            // Stats from attributes alone, without equipment. Every value below is colored by
            // comparing it with this baseline.
            var baseOnlyStats = CharacterUi.BaseOnlyStats(previewProfile, data);
            BaselineStats = baseOnlyStats;
            UiTheme.DrawText(new Rect(468, 91, 310, 28), "基础属性", section);
            UiTheme.DrawText(new Rect(468, 120, 310, 25), IsReadOnly ? "本局角色 · 仅查看"
                : $"可分配：{data.attributePoints - Draft.attributes.Total} / {data.attributePoints}", text);
            // Attribute rows are 46 units apart from y = 155. Hovering the name gives the scaling
            // rule, and hovering the total gives the split between allocated points, base value
            // and equipment bonus.
            for (int index = 0; index < AttributeNames.Length; index++)
            {
                float y = 155 + index * 46;
                Rect label = new Rect(468, y, 138, 31);
                UiTheme.DrawText(label, AttributeNames[index] + "  " + AttributeCodes[index], text);
                if (label.Contains(pointerPoint))
                    VisibleHelp = AttributeHelp(index, data);
                Rect total = new Rect(656, y, 39, 31);
                float currentAttribute = CharacterRules.Attribute(stats, index);
                float baselineAttribute = CharacterRules.Attribute(baseOnlyStats, index);
                if (total.Contains(pointerPoint))
                {
                    // The bonus is the gap between the full stat and the attribute-only baseline,
                    // so in read-only mode it also takes in skill effects, as its label says.
                    float bonus = currentAttribute - baselineAttribute;
                    VisibleSkillHelp = AttributeNames[index] + "  "
                        + currentAttribute.ToString("0.#")
                        + "\n已分配 " + Draft.attributes.Get(index).ToString() + " 点"
                        + " · 基础提供 " + baselineAttribute.ToString("0.#")
                        + "\n" + (IsReadOnly ? "装备与技能变化 " : "装备变化 ")
                        + (bonus > 0 ? "+" : "") + bonus.ToString("0.#")
                        + "\n" + AttributeHelp(index, data);
                }
                if (IsReadOnly) StatValue(total, currentAttribute.ToString("0.#"),
                    currentAttribute, baselineAttribute);
                else
                {
                    // GUI.enabled greys out the minus button at zero and the plus button once the
                    // budget is spent. It is set back to true after each button so the value
                    // between them and all later controls stay active.
                    GUI.enabled = Draft.attributes.Get(index) > 0;
                    if (UiTheme.DrawButton(new Rect(617, y, 34, 31), "−", button))
                        Adjust(index, -1);
                    GUI.enabled = true;
                    StatValue(total, currentAttribute.ToString("0.#"),
                        currentAttribute, baselineAttribute);
                    GUI.enabled = Draft.attributes.Total < data.attributePoints;
                    if (UiTheme.DrawButton(new Rect(714, y, 34, 31), "+", button))
                        Adjust(index, 1);
                    GUI.enabled = true;
                }
            }
            UiTheme.DrawText(new Rect(468, 443, 290, 26),
                IsReadOnly ? "战斗不会暂停；松开 C 关闭" : "保存前可自由调整；进房后锁定", muted);

            UiTheme.DrawText(new Rect(797, 91, 330, 28), "派生属性", section);
            // Sixteen derived rows, 0 to 15, laid out by StatRowRect. The true argument marks rows
            // where a smaller number is better, so the color comparison runs the other way.
            Row(0, IsReadOnly ? "生命" : "最大生命", IsReadOnly
                ? $"{inspected.Health} / {stats.maxHealth}"
                : stats.maxHealth.ToString(), stats.maxHealth, baseOnlyStats.maxHealth);
            Row(1, "攻击力", stats.attack.ToString("0.##"), stats.attack, baseOnlyStats.attack);
            Row(2, "攻击距离", stats.attackRange.ToString("0.##"),
                stats.attackRange, baseOnlyStats.attackRange);
            // Attack speed is shown as attacks per second: an interval of 0.5 seconds reads 2 次/秒.
            // The baseline is inverted the same way, so the colors compare like with like.
            Row(3, "攻击速度", (1f / stats.attackInterval).ToString("0.##") + " 次/秒",
                1f / stats.attackInterval, 1f / baseOnlyStats.attackInterval);
            Row(4, "暴击率", (stats.criticalChance * 100).ToString("0.##") + "%",
                stats.criticalChance, baseOnlyStats.criticalChance);
            Row(5, "暴击伤害", (stats.criticalDamage * 100).ToString("0.##") + "%",
                stats.criticalDamage, baseOnlyStats.criticalDamage);
            Row(6, "移动速度", (stats.moveSpeedMultiplier * 100).ToString("0.##") + "%",
                stats.moveSpeedMultiplier, baseOnlyStats.moveSpeedMultiplier);
            Row(7, "技能冷却", (stats.skillCooldownMultiplier * 100).ToString("0.##") + "%",
                stats.skillCooldownMultiplier, baseOnlyStats.skillCooldownMultiplier, true);
            // Dash cooldown is shown in seconds, the base cooldown times the multiplier (3 × 0.8 =
            // 2.4 秒), but it is colored by the multiplier alone.
            Row(8, "冲刺冷却", (data.dash.baseCooldown * stats.dashCooldownMultiplier).ToString("0.##") + " 秒",
                stats.dashCooldownMultiplier, baseOnlyStats.dashCooldownMultiplier, true);
            Row(9, "护甲", stats.armor.ToString("0.##"), stats.armor, baseOnlyStats.armor);
            Row(10, "魔抗", stats.magicDefense.ToString("0.##"),
                stats.magicDefense, baseOnlyStats.magicDefense);
            Row(11, "物理减伤", stats.physicalReduction.ToString("0.##"),
                stats.physicalReduction, baseOnlyStats.physicalReduction);
            Row(12, "魔法减伤", stats.magicReduction.ToString("0.##"),
                stats.magicReduction, baseOnlyStats.magicReduction);
            Row(13, "抗性", stats.resistance.ToString("0.##"),
                stats.resistance, baseOnlyStats.resistance);
            Row(14, "仇恨系数", (stats.threatMultiplier * 100).ToString("0.##") + "%",
                stats.threatMultiplier, baseOnlyStats.threatMultiplier, true);
            // Read-only mode shows current mana against the maximum, read from the member's
            // NetworkSkills component.
            Row(15, IsReadOnly ? "法术力" : "最大法术力", IsReadOnly
                ? inspected.GetComponent<NetworkSkills>().Mana.ToString() + " / " + stats.maxMana.ToString()
                : stats.maxMana.ToString(), stats.maxMana, baseOnlyStats.maxMana);
            // Kept for the end of the frame, where the resistance tooltip is set last so it wins
            // over any earlier help text.
            var resistanceRow = StatRowRect(13);
            if (StatRowRect(9).Contains(pointerPoint))
                VisibleHelp = CharacterUi.DefenseHelp(false, stats.armor, data);
            if (StatRowRect(10).Contains(pointerPoint))
                VisibleHelp = CharacterUi.DefenseHelp(true, stats.magicDefense, data);
            if (StatRowRect(4).Contains(pointerPoint) || StatRowRect(5).Contains(pointerPoint))
                VisibleHelp = "暴击率与暴击伤害默认仅对普通攻击生效；特殊效果可以另行允许。";

            // The lower region is mode-specific and shared with character
            // appearance.
            UiTheme.Panel(new Rect(24, 496, 1152, 232), false, UiTheme.Gold);
            // The lower panel shows one of three things: the skill loadout when read-only, the
            // appearance editor when that tab is open, or the inventory.
            if (IsReadOnly) DrawSkills(stats, data, pointerPoint);
            else if (appearanceOpen) DrawAppearance(pointerPoint);
            else
            {
            UiTheme.DrawText(new Rect(42, 507, 245, 31), "仓库  /  " + Draft.inventoryIds.Length.ToString() + " 件", section);
            // Filter ids in the same order as the four buttons. IndexOf gives -1 when the current
            // filter isn't one of them, which leaves no button selected.
            string[] slotFilterIds = { "", "weapon", "armor", "accessory" };
            int selectedFilter = Array.IndexOf(slotFilterIds, InventoryFilter);
            int nextFilter = UiTheme.DrawGrid(new Rect(318, 507, 374, 31), selectedFilter,
                new[] { "全部", "武器", "防具", "饰品" }, 4, button);
            // FilterInventory ignores ids that aren't balance slots, so a button whose id has no
            // matching slot changes nothing.
            if (nextFilter != selectedFilter)
                FilterInventory(slotFilterIds[nextFilter]);
            UiTheme.DrawText(new Rect(729, 510, 60, 24), "排序", muted);
            int nextSort = UiTheme.DrawGrid(new Rect(786, 507, 355, 31), sort,
                new[] { "名称", "部位", "品质" }, 3, button);
            // Changing the sort order returns the grid to the top, so the same scroll offset isn't
            // reused on a reordered list.
            if (nextSort != sort) { sort = nextSort; inventoryScroll = Vector2.zero; }
            var inventory = VisibleInstances;
            var viewport = InventoryViewport;
            inventoryScroll = GUI.BeginScrollView(viewport, inventoryScroll,
                new Rect(0, 0, 1095, Mathf.Max(174, Mathf.Ceil(inventory.Length / 5f) * 90)));
            // Cards are positioned inside the scroll view, so the design-space pointer is moved
            // into content coordinates by removing the viewport origin and adding the scroll
            // offset.
            var localPointer = pointerPoint - viewport.position + inventoryScroll;
            for (int index = 0; index < inventory.Length; index++)
            {
                var instance = inventory[index];
                var definition = data.Item(instance.definitionId);
                // Five columns 219 units apart, rows 90 apart: index 7 sits at (438, 90) in
                // content space, matching InventoryCardRect.
                float x = (index % 5) * 219, y = (index / 5) * 90;
                var frame = new Rect(x, y, 207, 82);
                // The viewport check stops cards scrolled out of view from catching the pointer
                // through the clipped region.
                bool hovered = viewport.Contains(pointerPoint) && frame.Contains(localPointer);
                UiTheme.Panel(frame, true, hovered ? UiTheme.Gold : default(Color?));
                EquipmentIcons.DrawSlot(new Rect(x + 4, y + 3, 76, 76), definition, hovered, instance);
                UiTheme.DrawText(new Rect(x + 88, y + 4, 113, 25), EquipmentGenerator.Name(instance, data), text);
                // Falls back to the raw slot id when no balance slot has that id.
                string slotName = data.slots.FirstOrDefault(s => s.id == definition.slot)?.name ?? definition.slot;
                UiTheme.DrawText(new Rect(x + 88, y + 28, 114, 23),
                    slotName + " · " + instance.level.ToString() + "级", muted);
                if (hovered)
                {
                    // Hover builds three texts: the hovered item, what the same slot currently
                    // holds, and the stat changes a swap would bring. They feed the comparison
                    // tooltip drawn at the end.
                    selectedItem = CharacterUi.EquipmentDetails(definition, slotName, instance);
                    var equipped = CharacterRules.Equipped(Draft, definition.slot, data);
                    var equippedInstance = CharacterInstances.Find(Draft,
                        CharacterInstances.EquippedInstance(Draft, definition.slot));
                    equippedItemDetails = CharacterUi.EquipmentDetails(equipped, slotName,
                        equippedInstance);
                    itemComparisonDetails = CharacterUi.EquipmentComparisonChanges(
                        Draft, instance);
                    VisibleSkillHelp = selectedItem + "\n\n当前装备\n" + equippedItemDetails
                        + "\n\n" + itemComparisonDetails;
                }
                if (UiTheme.DrawButton(new Rect(x + 88, y + 53, 106, 24), "装备", button))
                {
                    // Drafts whose version is 5 equip the specific instance; other drafts equip by
                    // definition id.
                    if (Draft.version == 5) EquipInstance(instance.instanceId);
                    else Equip(definition.id);
                }
            }
            // This message is drawn inside the scroll view, so its coordinates are content
            // coordinates.
            if (inventory.Length == 0) UiTheme.DrawText(
                new Rect(8, 22, 650, 40), "没有符合此部位的未携带装备。", muted);
            GUI.EndScrollView();
            }

            // Captured once so the footer is laid out for a single mode for the rest of the frame.
            bool readOnly = IsReadOnly;
            if (readOnly) UiTheme.DrawText(new Rect(24, 735, 154, 41), "松开 C 关闭", text);
            else if (UiTheme.DrawButton(new Rect(24, 735, 154, 41), "返回", button)) Back();
            if (!readOnly && UiTheme.DrawButton(new Rect(997, 735, 179, 41),
                    "保存并返回", UiTheme.Primary(UiTuning.Current.characterButton))) Save();
            // A zero attack value takes over the first footer line with a hint, drawn in the
            // brighter text style.
            UiTheme.DrawText(new Rect(200, 722, 770, 28), readOnly
                    ? "当前配装已锁定；离开房间后可在主菜单重新设置。"
                    : stats.attack <= 0 ? "当前攻击力为 0；可分配力量或装备基础剑。" : message,
                stats.attack <= 0 ? text : muted);
            // A status message, when present, replaces the second footer line's general hint about
            // armor, magic defense and resistance.
            if (!string.IsNullOrEmpty(message))
                UiTheme.DrawText(new Rect(200, 748, 770, 29), message, text);
            else UiTheme.DrawText(new Rect(200, 749, 770, 27),
                appearanceOpen ? "外观与配装一起保存；点击返回可放弃本次修改。"
                : "护甲抵挡物理伤害，魔抗抵挡魔法伤害；抗性缩短负面效果。", muted);
            ResistanceDetailsVisible = resistanceRow.Contains(pointerPoint);
            if (ResistanceDetailsVisible)
                VisibleHelp = "负面效果持续时间 × " + StatRules.Remaining(
                    stats.resistance, data.conversionConstant).ToString("0.##") + "；抗性不直接减伤。";
            if (!string.IsNullOrEmpty(VisibleHelp)) IconHover.Draw(
                new Rect(0, 0, 1200, 800), pointerPoint, VisibleHelp);
            // The drag ghost appears only after the pointer has moved more than 6 design units
            // from the press, the same distance below which EquipmentPointer treats a release as a
            // click.
            if (equipmentDrag != null
                && Vector2.Distance(equipmentDragPoint, equipmentDragStart) > 6)
            {
                var definition = data.Item(equipmentDrag.definitionId);
                EquipmentIcons.DrawSlot(new Rect(equipmentDragPoint.x - 32,
                    equipmentDragPoint.y - 32, 64, 64), definition, false, equipmentDrag);
                // The outline marks where the drop would land. An item lifted from the inventory
                // outlines the card of its own slot, and an item lifted from a slot outlines the
                // inventory viewport; when no slot matches the item, the viewport is outlined.
                int slotIndex = Array.FindIndex(data.slots, x => x.id == definition?.slot);
                UiTheme.Outline(equipmentDragSlot == "" && slotIndex >= 0
                    ? EquippedCardRect(slotIndex) : InventoryViewport, UiTheme.Gold);
            }
            else if (selectedItem != "") IconHover.DrawComparison(new Rect(0,
                0, 1200, 800), pointerPoint, selectedItem,
                equippedItemDetails, itemComparisonDetails);
            else IconHover.Draw(new Rect(0, 0, 1200, 800), pointerPoint, VisibleSkillHelp);

            // Restores the caller's matrix so later OnGUI drawing isn't scaled into the design
            // space.
            GUI.matrix = previousMatrix;
        }
        /// <summary>
        /// Out-of-range indices are ignored, so appearancePart always indexes the current model's
        /// region labels.
        /// </summary>
        public void SelectAppearancePart(int index)
        {
            if (index >= 0 && index < CharacterAppearance.Ensure(Draft).RegionLabels.Length)
                appearancePart = index;
        }

        /// <summary>
        /// Derived stat rows are 22 units apart from y = 124: row 13 (resistance) is at y = 410 and
        /// row 15 at y = 454.
        /// </summary>
        public static Rect StatRowRect(int index) => new Rect(797, 124 + index * 22, 344, 24);
        /// <summary>
        /// Does the same mapping as Draw, for code that runs outside OnGUI. It takes an Input
        /// System position with y pointing up, flips it, and applies the inverse of the design
        /// matrix.
        /// </summary>
        public static Vector2 ReferencePointer(Vector2 screen)
        {
            var designScale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
            var matrix = Matrix4x4.TRS(new Vector3((Screen.width - 1200 * designScale) / 2,
                (Screen.height - 800 * designScale) / 2, 0), Quaternion.identity,
                Vector3.one * designScale);
            return (Vector2)matrix.inverse.MultiplyPoint3x4(new Vector3(screen.x,
                Screen.height - screen.y, 0));
        }

        public bool EquipmentDragging => equipmentDrag != null;
        /// <summary>
        /// Filtered and sorted again on every access; Draw and EquipmentPointer each read it once
        /// and then index that array, so card indices agree within a call.
        /// </summary>
        public EquipmentInstance[] VisibleInstances => CharacterInstances.Inventory(
            Draft, CharacterBalance.Current, sort, InventoryFilter);
        public EquipmentDefinition[] VisibleInventory => VisibleInstances.Select(
            i => CharacterBalance.Current.Item(i.definitionId)).ToArray();
        public string InventoryFilter { get; private set; } = "";
        /// <summary>
        /// An empty slot id means no filter. Ids that aren't balance slots are ignored, and any
        /// accepted change scrolls back to the top.
        /// </summary>
        public void FilterInventory(string slot)
        {
            if (slot != "" && !CharacterBalance.Current.slots.Any(x => x.id == slot)) return;
            InventoryFilter = slot; inventoryScroll = Vector2.zero;
        }
        public string[] PreviewInventoryIds => VisibleInstances.Select(x => x.definitionId).ToArray();
        /// <summary>
        /// Replaces the draft only while LobbySmokeProbe is enabled, the editable sheet is open and
        /// the profile passes validation. It then resets the sort, filter and any equipment drag so
        /// they match the new inventory.
        /// </summary>
        public void SetDraftForVerification(CharacterProfile value)
        {
            if (!LobbySmokeProbe.Enabled || !IsOpen || IsReadOnly
                || !CharacterRules.Validate(value, CharacterBalance.Current, out _)) return;
            Draft = value.Copy(); sort = 0; FilterInventory(""); ClearEquipmentDrag();
        }
        public static Rect InventoryViewport => new Rect(40, 544, 1118, 178);
        public static Rect EquippedCardRect(int index) => new Rect(38, 137 + index * 106, 182, 98);
        /// <summary>
        /// Design-space rect of inventory card i with the current scroll applied, the inverse of
        /// the content-space mapping Draw uses for hover.
        /// </summary>
        public Rect InventoryCardRect(int index) => new Rect(
            InventoryViewport.x + (index % 5) * 219 - inventoryScroll.x,
            InventoryViewport.y + (index / 5) * 90 - inventoryScroll.y,
            207, 82);
        void ClearEquipmentDrag()
        {
            equipmentDrag = null;
            equipmentDragSlot = "";
        }
        /// <summary>
        /// Press-and-release equipment dragging on the editable inventory view, in design
        /// coordinates. A press first looks for a filled equipped card and otherwise for a visible
        /// inventory card. A release more than 6 units away either unequips, when an equipped item
        /// is dropped over the inventory, or equips, when an inventory item is dropped on its own
        /// slot's card. Returns whether Draft changed.
        /// </summary>
        public bool EquipmentPointer(Vector2 pointer, bool pressed, bool released)
        {
            // Read-only mode and the appearance tab both end any drag, because neither shows the
            // cards it depends on.
            if (!IsOpen || IsReadOnly || appearanceOpen)
            { ClearEquipmentDrag(); return false; }
            equipmentDragPoint = pointer; var data = CharacterBalance.Current;
            if (pressed)
            {
                ClearEquipmentDrag();
                equipmentDragStart = pointer;
                for (int i = 0; i < data.slots.Length; i++)
                {
                    if (!EquippedCardRect(i).Contains(pointer)) continue;
                    string slot = data.slots[i].id;
                    string equipped = CharacterRules.EquippedId(Draft, slot);
                    // An empty slot ends the search without starting a drag; the inventory search
                    // that follows can't match, because equipped cards lie outside
                    // InventoryViewport.
                    if (string.IsNullOrEmpty(equipped)) break;
                    // When the slot holds an item id with no matching instance, a bare instance
                    // carrying only the definition id is used, so the drag and the ghost icon
                    // still work.
                    equipmentDrag = CharacterInstances.Find(Draft,
                        CharacterInstances.EquippedInstance(Draft, slot))
                        ?? new EquipmentInstance { definitionId = equipped };
                    equipmentDragSlot = slot;
                    break;
                }
                if (equipmentDrag == null && InventoryViewport.Contains(pointer))
                {
                    var visible = VisibleInstances;
                    for (int i = 0; i < visible.Length; i++)
                        if (InventoryCardRect(i).Contains(pointer))
                        { equipmentDrag = visible[i]; break; }
                }
            }
            // Pressing and releasing can happen in the same call; the drag started above is then
            // judged at once.
            if (!released || equipmentDrag == null) return false;
            var instance = equipmentDrag; string from = equipmentDragSlot;
            // Cleared before the drop is judged, so a refused drop still ends the drag.
            ClearEquipmentDrag();
            if (Vector2.Distance(pointer, equipmentDragStart) <= 6) return false;
            if (from != "") return InventoryViewport.Contains(pointer) && Unequip(from);
            string target = data.Item(instance.definitionId)?.slot;
            int targetIndex = Array.FindIndex(data.slots, x => x.id == target);
            // A drop only counts on the card of the item's own slot; releasing anywhere else, or
            // with an item whose slot isn't in the balance data, does nothing.
            if (targetIndex < 0 || !EquippedCardRect(targetIndex).Contains(pointer)) return false;
            return Draft.version == 5
                ? EquipInstance(instance.instanceId) : Equip(instance.definitionId);
        }

        public int DraggingAction => actionDrag;
        public Vector2 ReserveScroll { get => reserveScroll; set => reserveScroll = value; }
        void ClearSkillDrag() { actionDrag = -1; reserveDrag = ""; }
        /// <summary>
        /// Per-frame input step. It ends the preview drag when the left button is up or focus is
        /// lost, and drops any equipment drag when the panel is closed, unfocused or has no mouse.
        /// It feeds the converted pointer to the preview and equipment handlers in either mode,
        /// then runs skill dragging only in read-only mode with an inspected member.
        /// </summary>
        public void UpdateActionDrag(bool focused)
        {
            var pointerDevice = Mouse.current;
            if (!IsOpen || !focused || pointerDevice == null || !pointerDevice.leftButton.isPressed)
                PreviewDragging = false;
            if (!IsOpen || !focused || pointerDevice == null) ClearEquipmentDrag();
            if (IsOpen && focused && pointerDevice != null)
            {
                var designPoint = ReferencePointer(pointerDevice.position.ReadValue());
                PreviewPointer(designPoint, pointerDevice.leftButton.wasPressedThisFrame,
                    pointerDevice.leftButton.wasReleasedThisFrame);
                EquipmentPointer(designPoint, pointerDevice.leftButton.wasPressedThisFrame,
                    pointerDevice.leftButton.wasReleasedThisFrame);
            }
            if (!IsOpen || !IsReadOnly || inspected == null || !focused) { ClearSkillDrag(); return; }
            var pointer = Mouse.current;
            if (pointer == null)
            {
                ClearSkillDrag();
                return;
            }
            Vector2 screen = pointer.position.ReadValue();
            // Input System pixels have an upward y axis. Convert once into the
            // same GUI space as the panel and skill controls.
            var point = ReferencePointer(screen);
            ActionPointer(point, pointer.leftButton.wasPressedThisFrame,
                pointer.leftButton.wasReleasedThisFrame);
        }
        /// <summary>
        /// Skill drags on the read-only sheet, in design coordinates. A press picks an action slot
        /// or, while the loadout can be arranged, a reserve skill. On release an action slot
        /// dropped on another swaps their key bindings, and a skill slot dropped over the reserve
        /// area unequips its skill; a reserve skill dropped on a skill slot is equipped there. Dash
        /// never leaves its slot. The epoch, revisions and bindings seen at the press travel with
        /// the drop, so a loadout that changed meanwhile is refused by the server and a layout that
        /// changed meanwhile cancels the drop.
        /// </summary>
        public void ActionPointer(Vector2 pointer, bool pressed, bool released)
        {
            if (pressed)
            {
                ClearSkillDrag();
                actionDragStart = pointer;
                dragEpoch = inspected.Epoch; dragRevision = inspected.LoadoutRevision; dragChoice = inspected.ChoiceRevision;
                // Copies the action bar bindings at the press; the copy is compared with the live
                // bindings on release and also resolves slot indices for the drop.
                dragBindings = ActionBarBindings.Current.actions.ToArray();
                // A negative result means no action slot was hit; only then can a reserve skill be
                // picked, and only while the member can arrange skills.
                actionDrag = CharacterSkillIcons.HitAction(pointer);
                if (actionDrag < 0 && inspected.CanArrangeSkills
                    && CharacterSkillIcons.ReserveViewport.Contains(pointer))
                {
                    // Reserve icons are laid out in the scrolled content of their viewport.
                    var local = pointer - CharacterSkillIcons.ReserveViewport.position + reserveScroll;
                    var reserve = inspected.ReserveSkills;
                    for (int index = 0; index < reserve.Length; index++)
                        if (StaggeredIconLayout.Contains(CharacterSkillIcons.ReserveIconRect(index), local))
                        { reserveDrag = reserve[index]; break; }
                }
            }
            // Without a release, or with nothing being dragged, there is nothing to drop.
            if (!released || actionDrag < 0 && reserveDrag == "") return;
            int source = actionDrag; string reserveId = reserveDrag;
            // Cleared before the drop is judged, so a refused drop also ends the drag.
            ClearSkillDrag();
            // As with equipment, a release within 6 design units of the press is a click.
            if (Vector2.Distance(pointer, actionDragStart) <= 6
                || !dragBindings.SequenceEqual(ActionBarBindings.Current.actions)) return;
            int target = CharacterSkillIcons.HitAction(pointer);
            if (source >= 0)
            {
                if (target >= 0) { ActionBarBindings.Swap(source, target); return; }
                // A binding of 3 counts as holding no equipped skill, so that slot is never
                // unequipped; any other binding indexes the member's equipped skills.
                string equipped = dragBindings[source] == 3 ? "" : inspected.EquippedSkills[dragBindings[source]];
                if (CharacterSkillIcons.ReserveViewport.Contains(pointer) && inspected.CanArrangeSkills
                    && !string.IsNullOrEmpty(equipped))
                    inspected.ArrangeSkill(equipped, -1, dragEpoch, dragRevision, dragChoice);
                return;
            }
            // A reserve skill dropped on an action slot is equipped at that slot's binding; a slot
            // bound to 3 refuses it.
            if (target >= 0 && dragBindings[target] != 3)
                inspected.ArrangeSkill(reserveId, dragBindings[target], dragEpoch, dragRevision, dragChoice);
        }
        /// <summary>
        /// Rotates the preview by the pointer's movement between calls. A press only starts a drag
        /// inside PreviewRect and records the starting point, so the press frame itself never
        /// rotates; a release ends the drag.
        /// </summary>
        public void PreviewPointer(Vector2 pointer, bool pressed, bool released)
        {
            if (!IsOpen) { PreviewDragging = false; return; }
            if (pressed)
            {
                PreviewDragging = PreviewRect.Contains(pointer);
                previewDragPoint = pointer;
            }
            if (PreviewDragging && !pressed)
            {
                preview.Orbit(pointer - previewDragPoint);
                previewDragPoint = pointer;
            }
            if (released) PreviewDragging = false;
        }

        public void OpenAppearanceForVerification()
        {
            // Opens the appearance tab only while one of the appearance or model probes is
            // enabled.
            if ((AppearanceUiProbe.Enabled || CharacterModelProbe.Enabled)
                && IsOpen && !IsReadOnly) appearanceOpen = true;
        }
        /// <summary>
        /// Switches the draft's character model. Because preset and part indices belong to the old
        /// model, the preset selection is cleared and the part goes back to the first; the preview
        /// is refreshed at once.
        /// </summary>
        public bool SelectAppearanceModel(string id)
        {
            if (!IsOpen || IsReadOnly
                || !CharacterAppearance.Ensure(Draft).SelectModel(id)) return false;
            appearancePreset = -1; appearancePart = 0;
            preview.Show(CharacterBalance.Current.Weapon(Draft.weaponId).Kind,
                CharacterAppearance.Ensure(Draft));
            return true;
        }
        /// <summary>
        /// Index range is checked against the current model's preset names before applying. The
        /// applied index becomes the highlighted preset.
        /// </summary>
        public bool ApplyAppearancePreset(int index)
        {
            if (!IsOpen || IsReadOnly || index < 0
                || index >= CharacterAppearance.Ensure(Draft).ModelPresetNames.Length) return false;
            CharacterAppearance.Ensure(Draft).ApplyPreset(index);
            appearancePreset = index;
            preview.Show(CharacterBalance.Current.Weapon(Draft.weaponId).Kind,
                CharacterAppearance.Ensure(Draft));
            return true;
        }
        /// <summary>
        /// Applies one preset color to one part. Any such change clears the highlighted preset,
        /// because the colors no longer have to match a single whole preset.
        /// </summary>
        public bool SetAppearancePresetColor(int part, int choiceIndex)
        {
            if (!IsOpen || IsReadOnly || part < 0
                || part >= CharacterAppearance.Ensure(Draft).RegionLabels.Length) return false;
            if (!CharacterAppearance.Ensure(Draft).ApplyPartPresetColor(part, choiceIndex))
                return false;
            appearancePreset = -1;
            preview.Show(CharacterBalance.Current.Weapon(Draft.weaponId).Kind,
                CharacterAppearance.Ensure(Draft));
            return true;
        }
        /// <summary>
        /// Appearance editor drawn in the lower panel. The preset grid is left with nothing
        /// selected while appearancePreset is -1, and choosing the highlighted preset again does
        /// nothing.
        /// </summary>
        void DrawAppearance(Vector2 pointer)
        {
            var appearance = CharacterAppearance.Ensure(Draft);
            UiTheme.DrawText(new Rect(42, 507, 174, 31), "外观定制", section);
            string[] presetNames = appearance.ModelPresetNames;
            int selected = UiTheme.DrawGrid(new Rect(218, 508, 937, 30), appearancePreset,
                presetNames, presetNames.Length, button);
            if (selected >= 0 && selected != appearancePreset) ApplyAppearancePreset(selected);
            for (int index = 0; index < appearance.RegionLabels.Length; index++)
            {
                // Part buttons run four to a row, 148 units apart with rows 74 apart: part 5 is at
                // (190, 627).
                float x = 42 + index % 4 * 148; float y = 553 + index / 4 * 74;
                if (UiTheme.DrawButton(new Rect(x, y, 137, 34), appearance.RegionLabels[index],
                    appearancePart == index
                        ? UiTheme.Primary(UiTuning.Current.characterButton) : button))
                    SelectAppearancePart(index);
                UiTheme.Fill(new Rect(x + 8, y + 43, 23, 17), appearance.ColorFor(index));
                UiTheme.DrawText(new Rect(x + 41, y + 39, 93, 27),
                    appearance.HasColor(index) ? "已选颜色" : "原贴图", muted);
            }
            UiTheme.Panel(new Rect(650, 550, 506, 164), true, UiTheme.Teal);
            UiTheme.DrawText(new Rect(666, 559, 320, 26),
                appearance.RegionLabels[appearancePart] + " · 颜色", text);
            // Clears this part's color entry, clears the preset highlight and refreshes the
            // preview in the same click.
            if (UiTheme.DrawButton(new Rect(1006, 558, 134, 27), "还原此部位", button))
            { appearance.colors[appearancePart] = ""; appearancePreset = -1;
              preview.Show(CharacterBalance.Current.Weapon(Draft.weaponId).Kind, appearance); }
            var partColors = appearance.ModelPresetColorsForPart(appearancePart);
            for (int index = 0; index < partColors.Length; index++)
            {
                // Swatches are 38 units apart; each button is tinted through backgroundColor,
                // which is restored right away, and the solid inner fill shows the exact color.
                var swatch = new Rect(666 + index * 38, 594, 28, 25);
                var previousBackground = GUI.backgroundColor; GUI.backgroundColor = partColors[index];
                if (UiTheme.DrawButton(swatch, GUIContent.none, button))
                    SetAppearancePresetColor(appearancePart, index);
                GUI.backgroundColor = previousBackground;
                UiTheme.Fill(new Rect(swatch.x + 5, swatch.y + 5, swatch.width - 10,
                    swatch.height - 10), partColors[index]);
            }
            UiTheme.DrawText(new Rect(666, 637, 470, 30), "颜色来自已有预设，可按部位自由组合。", muted);
            // Only models marked available can be chosen; if the current model isn't among them,
            // selectedModel is -1 and no button is highlighted.
            var selectableModels = CharacterModelCatalog.Current.models
                .Where(model => model.available).ToArray();
            int selectedModel = Array.FindIndex(selectableModels,
                model => model.id == appearance.model);
            int nextModel = UiTheme.DrawGrid(new Rect(755, 673, 385, 30), selectedModel,
                selectableModels.Select(model => model.name).ToArray(),
                selectableModels.Length, button);
            if (nextModel >= 0 && nextModel != selectedModel)
                SelectAppearanceModel(selectableModels[nextModel].id);
        }

        /// <summary>
        /// Read-only skill area. Hover text from the icons goes into VisibleSkillHelp, and an
        /// active drag replaces it with drop instructions and draws a 68-unit ghost centred on the
        /// pointer.
        /// </summary>
        void DrawSkills(DerivedStats stats, CharacterBalanceData data, Vector2 pointer)
        {
            UiTheme.DrawText(new Rect(42, 507, 350, 31), "被动技能", section);
            UiTheme.DrawText(new Rect(929, 507, 245, 31), "主动技能与冲刺", section);
            UiTheme.DrawText(new Rect(518, 507, 398, 31), "备用主动 · " + inspected.ReserveSkills.Length.ToString(), section);
            UiTheme.DrawText(new Rect(518, 698, 622, 27),
                inspected.CanArrangeSkills ? "拖入主动槽装备；拖回备用区卸下。操作格之间拖动交换键位。"
                    : "战斗中技能配置锁定；准备、学习、地下城服务或清场后可调配。", muted);
            string hover = CharacterSkillIcons.Draw(inspected, stats, data, pointer,
                ref skillScroll, ref reserveScroll);
            if (!string.IsNullOrEmpty(hover)) VisibleSkillHelp = hover;
            if (reserveDrag != "")
            {
                SkillUi.DrawIcon(new Rect(pointer.x - 34, pointer.y - 34, 68, 68),
                    SkillCatalog.Current.Find(reserveDrag), false, inspected.SkillLevel(reserveDrag));
                VisibleSkillHelp = "拖到主动槽交换技能；不替换冲刺。在其他位置松开取消。";
            }
            if (actionDrag >= 0)
            {
                CombatHud.DrawActionSlot(inspected, inspected.GetComponent<NetworkSkills>(), inspected.GetComponent<NetworkPlayer>(),
                    new Rect(pointer.x - 34, pointer.y - 34, 68, 68), actionDrag);
                VisibleSkillHelp = inspected.CanArrangeSkills ? "拖到操作格交换键位；拖到备用区卸下主动技能。" : "拖到操作格交换键位；战斗中不可卸下技能。";
            }
        }

        /// <summary>
        /// Draws a value in the given style, or in the shared value style, colored by how it
        /// compares with the baseline. The style's color is restored afterwards because the same
        /// style object is shared by every row.
        /// </summary>
        void StatValue(Rect rect, string amount, float current, float baseline,
            bool lowerIsBetter = false, GUIStyle style = null)
        {
            style = style ?? value;
            var previousColor = style.normal.textColor;
            style.normal.textColor = UiTheme.ContentColor(CharacterUi.StatColor(current,
                baseline, lowerIsBetter));
            UiTheme.DrawText(rect, amount, style); style.normal.textColor = previousColor;
        }

        /// <summary>
        /// One derived-stat row: name on the left, colored value right-aligned in the column that
        /// starts at x = 967.
        /// </summary>
        void Row(int index, string name, string amount, float current, float baseline,
            bool lowerIsBetter = false)
        {
            float y = StatRowRect(index).y;
            UiTheme.DrawText(new Rect(797, y, 168, 24), name, statText);
            StatValue(new Rect(967, y, 174, 24), amount, current, baseline, lowerIsBetter, statValue);
        }

        /// <summary>
        /// Help text for each attribute, built from the balance data. Index 5 and any higher index
        /// fall to the charisma text. For cooldown and threat the factor is c/(c + attribute): with
        /// c = 100 and an intelligence of 25 the skill cooldown multiplier is 100/125 = 0.8.
        /// </summary>
        static string AttributeHelp(int index, CharacterBalanceData data)
        {
            var scaling = data.scaling;
            string constant = data.conversionConstant.ToString("0.##");
            switch (index)
            {
                case 0: return "每点力量：攻击力 +" + scaling.strengthAttack;
                // Move speed scaling is shown as a percentage, and the dash cooldown formula is
                // spelled out with the base cooldown and the conversion constant.
                case 1: return "每点敏捷：移动速度 +" + (scaling.agilityMoveSpeed * 100f)
                        + "%；冲刺冷却 "
                        + data.dash.baseCooldown + "×" + constant + "/("
                        + constant + "+敏捷) 秒";
                case 2: return "每点感知：普通攻击暴击率 +" + (scaling.perceptionCriticalChance * 100f) + "%";
                case 3: return "技能冷却倍率：" + constant + "/(" + constant + "+智力)";
                case 4: return "每点体质：最大生命 +" + scaling.constitutionHealth;
                default: return "每点魅力：抗性 +" + scaling.charismaResistance
                        + "；仇恨系数：" + constant + "/(" + constant
                        + "+魅力)；同一行为产生的仇恨乘以此系数。";
            }
        }
    }
}

/*
 * Draws the in-match heads-up display with Unity's immediate-mode GUI and answers hit tests that
 * tell input code whether the pointer is over it. Layout is authored for a 1280×800 logical
 * screen. Draw scales GUI.matrix by Scale, so the drawing helpers work in logical units, while
 * SkillRect, DashRect and ActionRect return screen pixels. The hit tests flip mouse y (height − y)
 * into GUI's top-down space before testing. Each Draw clears and rebuilds the shared hover text,
 * and later sections overwrite earlier ones, so the call order inside Draw decides which tooltip
 * shows. Styles and the diamond texture are built lazily on first use and kept in static fields.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    public static class CombatHud
    {
        /// <summary>
        /// Built once by Styles; title doubles as the flag that the rest are ready.
        /// </summary>
        static GUIStyle title, text, small, smallCenter, center, key, button, tooltip, scoreTitle;
        static Texture2D diamond;
        /// <summary>
        /// Tooltip text chosen during the current Draw; null when the pointer is over nothing with
        /// help.
        /// </summary>
        static string hover;
        /// <summary>
        /// Set by each Draw for arena mode and read by BlocksPointer, so the score plate only
        /// counts as covering the pointer after an arena frame has been drawn.
        /// </summary>
        static bool showScore;
        /// <summary>
        /// Pointer in logical coordinates, refreshed at the start of Draw and used by every hover
        /// test.
        /// </summary>
        static Vector2 pointer;
        /// <summary>
        /// Help text from the last Draw, or an empty string when nothing was hovered.
        /// </summary>
        public static string VisibleHelp => hover ?? "";

        /// <summary>
        /// Logical rect for the passive icon at index, placed by StaggeredIconLayout inside a box
        /// at (22, 53) whose width is 30% of the logical width capped at 360; at 1280 wide, 384 is
        /// capped to 360.
        /// </summary>
        public static Rect PassiveRect(int index, float width)
        {
            return StaggeredIconLayout.At(new Rect(22, 53,
                Mathf.Min(360, width * .3f), 160), index, 62, 4);
        }

        /// <summary>
        /// Uniform factor mapping the 1280×800 layout to the screen, taking the tighter axis so
        /// nothing overflows: 1920×1080 gives min(1.5, 1.35) = 1.35.
        /// </summary>
        public static float Scale(float width, float height)
        {
            return Mathf.Min(width / 1280, height / 800);
        }

        /// <summary>
        /// Returns screen pixels, not logical units. The cluster origin is computed in logical
        /// space, 252 left of the right edge and 236 above the bottom; the slot offset is added and
        /// everything is multiplied by scale. Slot 1 sits top middle, slot 0 lower left and any
        /// other slot lower right; at 1280×800 slot 1 is (1108, 564, 84, 84).
        /// </summary>
        public static Rect SkillRect(int slot, float width, float height)
        {
            var scale = Scale(width, height);
            float left = width / scale - 252, top = height / scale - 236;
            var offset = slot == 1 ? new Vector2(80, 0) : slot == 0 ? new Vector2(26, 59) : new Vector2(134, 59);
            return new Rect((left + offset.x) * scale, (top + offset.y) * scale, 84 * scale, 84 * scale);
        }

        /// <summary>
        /// The dash diamond sits 118 logical units below slot 1, so at 1280×800 its y of 564
        /// becomes 682.
        /// </summary>
        public static Rect DashRect(float width, float height)
        {
            var rect = SkillRect(1, width, height);
            rect.y += 118 * Scale(width, height);
            return rect;
        }

        /// <summary>
        /// Positions 0 to 2 are skill slots and 3 is dash, matching the four cells DrawSkills
        /// iterates.
        /// </summary>
        public static Rect ActionRect(int position, float width, float height)
        {
            return position == 3 ? DashRect(width, height) : SkillRect(position, width, height);
        }

        /// <summary>
        /// Returns the first position whose diamond holds the flipped point, or -1. Width and
        /// height must be in pixels because the rects are.
        /// </summary>
        public static int HitAction(Vector2 screenMouse, float width, float height)
        {
            var point = new Vector2(screenMouse.x, height - screenMouse.y);
            for (int position = 0; position < 4; position++)
                if (InDiamond(ActionRect(position, width, height), point)) return position;
            return -1;
        }

        /// <summary>
        /// Normalised L1 distance from the centre: 0 at the centre, 1 on the diamond's edge and 2
        /// at the rect's corners, so the bounding box's corners miss.
        /// </summary>
        static bool InDiamond(Rect rect, Vector2 point)
        {
            return Mathf.Abs(point.x - rect.center.x) / (rect.width * .5f)
                + Mathf.Abs(point.y - rect.center.y) / (rect.height * .5f) <= 1;
        }

        /// <summary>
        /// Same test as HitAction but over the three skill slots only, leaving dash to HitDash.
        /// </summary>
        public static int HitSkill(Vector2 screenMouse, float width, float height)
        {
            var point = new Vector2(screenMouse.x, height - screenMouse.y);
            for (int slot = 0; slot < 3; slot++)
                if (InDiamond(SkillRect(slot, width, height), point)) return slot;
            return -1;
        }

        /// <summary>
        /// Flips y against Screen.height and tests the dash diamond at the current screen size.
        /// </summary>
        public static bool HitDash(Vector2 screenMouse)
        {
            return InDiamond(DashRect(Screen.width, Screen.height),
                new Vector2(screenMouse.x, Screen.height - screenMouse.y));
        }

        /// <summary>
        /// Logical top-right panel, 304 in from the right edge.
        /// </summary>
        public static Rect InfoRect(float width) => new Rect(width - 304, 16, 288, 128);

        /// <summary>
        /// Centred horizontally at the tuned width, 94 logical units above the bottom. The resource
        /// strip ends 4 units above it and the status strip starts 6 units below it.
        /// </summary>
        public static Rect VitalsRect(float width, float height)
        {
            var hud = UiTuning.Current.combatHud;
            return new Rect((width - hud.vitalsWidth) * .5f, height - 94, hud.vitalsWidth, 48);
        }

        public static Rect ResourceStripRect(float width, float height)
        {
            var hud = UiTuning.Current.combatHud;
            return new Rect((width - hud.vitalsWidth) * .5f, height - 134, hud.vitalsWidth, 36);
        }

        public static Rect StatusStripRect(float width, float height)
        {
            var hud = UiTuning.Current.combatHud;
            return new Rect((width - hud.statusStripWidth) * .5f, height - 40, hud.statusStripWidth, hud.statusIconSize);
        }

        /// <summary>
        /// 428-wide plate centred at the top; it is drawn and hit-tested only in arena mode.
        /// </summary>
        public static Rect ScoreRect(float width) => new Rect(width * .5f - 214, 16, 428, 80);

        /// <summary>
        /// True when the mouse is over any HUD element. Tests run in logical units, except the icon
        /// hover and diamond tests, which take raw screen coordinates. The fixed rects are coarse
        /// boxes around the action cluster, passive area and equipment row, so the gaps between
        /// icons also count as covered.
        /// </summary>
        public static bool BlocksPointer(Vector2 screenMouse)
        {
            var scale = Scale(Screen.width, Screen.height);
            var point = new Vector2(screenMouse.x, Screen.height - screenMouse.y) / scale;
            float width = Screen.width / scale, height = Screen.height / scale;
            return IconHover.ContainsScreenPoint(screenMouse)
                || new Rect(width - 252, height - 236, 232, 216).Contains(point)
                || InfoRect(width).Contains(point)
                || VitalsRect(width, height).Contains(point)
                || ResourceStripRect(width, height).Contains(point)
                || StatusStripRect(width, height).Contains(point)
                || showScore && ScoreRect(width).Contains(point)
                || new Rect(20, 20, Mathf.Min(360, width * .3f), 190).Contains(point)
                || new Rect(20, height - 114, 258, 108).Contains(point)
                || HitSkill(screenMouse, Screen.width, Screen.height) >= 0
                || HitDash(screenMouse);
        }

        /// <summary>
        /// Reapplies the theme skin on every call but builds the styles and the diamond texture
        /// only once.
        /// </summary>
        static void Styles()
        {
            UiTheme.ApplySkin();
            if (title != null) return;
            var hud = UiTuning.Current;
            text = new GUIStyle(GUI.skin.label) { font = CharacterUi.Font, fontSize = hud.hudText, padding = new RectOffset(), wordWrap = false };
            title = new GUIStyle(text) { fontSize = hud.hudTitle, fontStyle = FontStyle.Bold };
            small = new GUIStyle(text) { fontSize = hud.hudSmall };
            small.normal.textColor = UiTheme.ContentColor(UiTheme.Muted);
            title.normal.textColor = UiTheme.ContentColor(UiTheme.Gold);
            scoreTitle = new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, fontSize = hud.hudText };
            smallCenter = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            center = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            key = new GUIStyle(center) { fontSize = hud.hudKey };
            button = new GUIStyle(GUI.skin.button) { font = CharacterUi.Font, fontSize = hud.hudSmall };
            tooltip = new GUIStyle(text) { wordWrap = true, fontSize = hud.tooltipText };
            diamond = new Texture2D(128, 128, TextureFormat.ARGB32, false);
            var pixels = new Color[128 * 128];
            for (int yy = 0; yy < 128; yy++) for (int xx = 0; xx < 128; xx++)
                {
                    var distance = Mathf.Abs(xx - 63.5f) + Mathf.Abs(yy - 63.5f);
                    // Both offsets are half-integers, so the distance is always whole and alpha is
                    // 1 up to 63 and 0 from 64. The centre pixel (63, 63) is 1 away and opaque;
                    // the corner (0, 0) is 127 away and transparent.
                    pixels[yy * 128 + xx] = new Color(1, 1, 1, Mathf.Clamp01(64 - distance));
                }
            // Uploads without mipmaps and drops the CPU-side copy; nothing here reads the pixels
            // back.
            diamond.SetPixels(pixels); diamond.Apply(false, true);
        }
        static void Fill(Rect rect, Color color)
        {
            // Tints the white texture by temporarily swapping GUI.color, then restores it so later
            // draws are unaffected.
            var c = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = c;
        }
        static void Diamond(Rect rect, Color color, Rect? exclusion = null)
        {
            var c = GUI.color; GUI.color = color;
            // With an exclusion rect the diamond is drawn through TextureOutside around that area,
            // which callers use to keep the key badge clear.
            if (exclusion.HasValue) UiTheme.TextureOutside(rect, diamond, exclusion.Value);
            else GUI.DrawTexture(rect, diamond);
            GUI.color = c;
        }
        /// <summary>
        /// Overwrites any earlier hint, so among overlapping rects the one tested last wins.
        /// </summary>
        static void Hint(Rect rect, string value) { if (rect.Contains(pointer)) hover = value; }
        /// Current-resolution widgets are kept in fixed coordinates and mapped back
        /// to the logical 1280×800 layout used by their authored geometry.
        static Rect Reference(Rect r, float scale)
        {
            // At 2560×1600 the scale is 2, so slot 1's screen rect (2216, 1128, 168, 168) maps
            // back to (1108, 564, 84, 84).
            return new Rect(r.x / scale, r.y / scale,
                r.width / scale, r.height / scale);
        }
        /// <summary>
        /// Draws the whole HUD for self in one GUI pass; leave is invoked by the leave button.
        /// </summary>
        public static void Draw(NetworkRoom room, RoomMember self, Action leave)
        {
            // Hover is cleared first so help from the previous frame never lingers.
            Styles(); hover = null;
            showScore = room.Mode == GameMode.Arena;
            var scale = Scale(Screen.width, Screen.height);
            var width = Screen.width / scale; var height = Screen.height / scale;
            var old = GUI.matrix;
            // From here on all drawing is in logical 1280×800 units; the old matrix is restored at
            // the end so other GUI code is drawn unscaled.
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            pointer = IconHover.ScreenPointer / scale;
            var skills = self.GetComponent<NetworkSkills>(); var player = self.GetComponent<NetworkPlayer>();
            // Section order sets hover priority: each later section may overwrite the tooltip of
            // an earlier one.
            DrawPassives(self, skills, width);
            DrawEquipment(self, height);
            DrawSkills(self, skills, player, scale);
            DrawInfo(room, self, leave, width);
            DrawVitals(self, skills, width, height);
            var status = TimedStatusHud.DrawHudStrip(StatusStripRect(width, height),
                skills, self.GetComponent<NetworkControl>(), pointer);
            // Status-strip help wins over anything drawn before it.
            if (!string.IsNullOrEmpty(status)) hover = status;
            if (room.Mode == GameMode.Arena) DrawScore(room, self, width);
            // While a skill is held for aiming, shows a release hint together with the catalog's
            // cancel key.
            if (skills.PendingSlot >= 0) UiTheme.DrawText(new Rect(width / 2 - 240, height - 45, 480, 25), "松开释放 · " + SkillCatalog.Current.Data.rules.cancelAimKey + " 取消", center);
            // The tooltip is drawn last so it lies above every panel.
            IconHover.Draw(new Rect(0, 0, width, height), pointer, hover);
            GUI.matrix = old;
        }

        static void DrawPassives(RoomMember self, NetworkSkills skills, float width)
        {
            UiTheme.DrawText(new Rect(30, 22, 154, 23), "被动技能", small);
            // Passives are owned skills whose catalog type is the passive label; each is looked up
            // again below for its definition.
            var passive = self.OwnedSkills.Where(id => SkillCatalog.Current.Find(id).type == "被动").ToArray();
            // An empty list shows placeholder text beside the heading instead of icons.
            if (passive.Length == 0) UiTheme.DrawText(new Rect(98, 22, 86, 23), "尚未获得", small);
            for (int i = 0; i < passive.Length; i++)
            {
                var definition = SkillCatalog.Current.Find(passive[i]);
                var rect = PassiveRect(i, width);
                Diamond(rect, new Color(.045f, .065f, .08f, .88f));
                SkillUi.DrawIcon(rect, definition, false, self.SkillLevel(definition.id));
                DrawCooldown(rect, skills.Remaining(definition.id));
                // Hover uses the layout's own containment test rather than the plain rect.
                if (StaggeredIconLayout.Contains(rect, pointer)) hover = CharacterSkillIcons.SkillHelp(self, definition);
            }
        }

        static void DrawEquipment(RoomMember self, float height)
        {
            UiTheme.DrawText(new Rect(30, height - 110, 230, 23), "携带装备", small);
            var slots = CharacterBalance.Current.slots;
            // One cell per balance slot at an 82-unit pitch from x 24, so slot 2 starts at 188.
            // The 60-unit icon is inset 7 to centre it in the 74-wide cell.
            for (int i = 0; i < slots.Length; i++)
            {
                var rect = new Rect(24 + i * 82, height - 83, 74, 77);
                var item = CharacterRules.Equipped(self.Character, slots[i].id, CharacterBalance.Current);
                var owned = CharacterInstances.Find(self.Character,
                    CharacterInstances.EquippedInstance(self.Character, slots[i].id));
                EquipmentIcons.DrawSlot(new Rect(rect.x + 7, rect.y, 60, 60),
                    item, rect.Contains(pointer), owned);
                UiTheme.DrawText(new Rect(rect.x, rect.y + 58, rect.width, 22), slots[i].name, smallCenter);
                Hint(rect, CharacterUi.EquipmentDetails(item, slots[i].name, owned));
            }
        }

        /// <summary>
        /// Draws one action cell at rect in the current GUI space and returns its help text. It
        /// calls Styles itself so it can also be used outside Draw. The bindings map position to an
        /// action: 3 means dash, lower values index ActiveSkills, and an index past the list or an
        /// empty id draws an empty slot.
        /// </summary>
        public static string DrawActionSlot(RoomMember self, NetworkSkills skills, NetworkPlayer player,
            Rect rect, int position)
        {
            Styles();
            var skillIds = skills.ActiveSkills; string help = "";
            var action = ActionBarBindings.Current.actions[position];
            var binding = ActionBarBindings.KeyAt(position);
            var bindingGlyph = SkillInput.Label(binding);
            // The key badge is 28 units wide, or 44 for LeftShift, scaled by rect width over 84:
            // an 84-wide cell keeps 28 and a 63-wide one gets 21. It sits at 67/84 of the cell
            // height. badgeBounds pads it by 2 on each side so icon, frame and cooldown shade skip
            // it.
            var badgeWidth = (binding == "LeftShift" ? 44 : 28) * rect.width / 84;
            var badgeX = rect.center.x - badgeWidth / 2;
            var badgeY = rect.y + rect.height * 67 / 84;
            var badgeBounds = new Rect(badgeX - 2, badgeY - 2, badgeWidth + 4, 25);
            float cooldown = 0; bool blocked = false;
            if (action == 3)
            {
                UiTheme.TextureOutside(rect, SkillUi.Icon(SkillCatalog.Current.Data.presentation.dashIcon), badgeBounds);
                SkillUi.DrawFrame(rect, badgeBounds);
                cooldown = player.DashCooldownRemaining;
                help = $"{bindingGlyph} · 冲刺\n沿移动方向，静止时沿瞄准方向。\n当前冷却 {player.DashCooldown:0.##} 秒\n拖到其他格子交换键位。";
            }
            else if (action < skillIds.Length && !string.IsNullOrEmpty(skillIds[action]))
            {
                var definition = SkillCatalog.Current.Find(skillIds[action]);
                int level = self.SkillLevel(definition.id);
                SkillUi.DrawIcon(rect, definition, false, level, badgeBounds);
                // The skill level is printed near the upper-left of the diamond.
                UiTheme.DrawText(new Rect(rect.x + rect.width * .21f, rect.y + rect.height * .18f, 20, 20),
                    level.ToString(), key);
                cooldown = skills.Remaining(definition.id);
                blocked = skills.ResourceBlocked(definition.id);
                help = $"{bindingGlyph} · {definition.name} · {level} 级\n{SkillUi.Description(definition, level, false, self)}\n拖到其他格子交换键位。";
            }
            else
            {
                SkillUi.DrawFrame(rect, badgeBounds);
                UiTheme.DrawText(new Rect(rect.x, rect.y + rect.height * .3f, rect.width, 28), "空槽", center);
                help = "空主动槽\n准备或学习时按住 C，可从备用区拖入技能。\n拖到其他操作格可交换键位。";
            }
            // Shading applies to all three cases, so a dash on cooldown and a skill short of
            // resources are dimmed alike.
            DrawCooldown(rect, cooldown, blocked, badgeBounds);
            UiTheme.Outline(badgeBounds, UiTheme.Muted);
            // The right mouse button gets a drawn icon; every other binding shows its text glyph.
            if (binding == "MouseRight")
                UiTheme.MouseRightIcon(new Rect(badgeX + badgeWidth * .5f - 8, badgeY + 0, 16, 21));
            else UiTheme.DrawText(new Rect(badgeX, badgeY + 0, badgeWidth, 21), bindingGlyph, key);
            return help;
        }

        /// <summary>
        /// Rects come from ActionRect in screen pixels and are mapped back to logical units,
        /// because Draw has already scaled GUI.matrix.
        /// </summary>
        static void DrawSkills(RoomMember self, NetworkSkills skills, NetworkPlayer player, float scale)
        {
            var skillIds = skills.ActiveSkills;
            for (int position = 0; position < 4; position++)
            {
                var rect = Reference(ActionRect(position, Screen.width, Screen.height), scale);
                Hint(rect, DrawActionSlot(self, skills, player, rect, position));
            }
            // While an action is dragged, a 68-unit ghost with that action's icon follows the
            // pointer, and the drag hint replaces the slot tooltips set above.
            if (skills.DraggingAction >= 0)
            {
                var action = ActionBarBindings.Current.actions[skills.DraggingAction];
                var ghost = new Rect(pointer.x - 34, pointer.y - 34, 68, 68);
                Diamond(ghost, new Color(.1f, .25f, .35f, .8f));
                if (action == 3)
                    GUI.DrawTexture(ghost, SkillUi.Icon(SkillCatalog.Current.Data.presentation.dashIcon), ScaleMode.ScaleToFit);
                else if (action < skillIds.Length && !string.IsNullOrEmpty(skillIds[action]))
                    SkillUi.DrawIcon(ghost, SkillCatalog.Current.Find(skillIds[action]), false, self.SkillLevel(skillIds[action]));
                hover = "拖到目标格子交换键位；松开在格子外取消。";
            }
        }

        /// <summary>
        /// Nothing is drawn when off cooldown and not resource blocked. A blocked skill is shaded
        /// without a number, and remaining time shows one decimal, so 2.36 reads 2.4.
        /// </summary>
        public static void DrawCooldown(Rect rect, float remaining, bool resourceBlocked = false, Rect? exclusion = null)
        {
            if (remaining <= 0 && !resourceBlocked) return;
            Diamond(rect, new Color(.02f, .03f, .04f, .68f), exclusion);
            if (remaining > 0) UiTheme.DrawText(rect, remaining.ToString("0.0"), center);
        }
        /// <summary>
        /// Multiplies the current GUI alpha by the tuned panel opacity for this panel only, then
        /// restores the colour.
        /// </summary>
        static void Plate(Rect rect, Color accent)
        {
            var old = GUI.color;
            GUI.color = new Color(old.r, old.g, old.b, old.a * UiTuning.Current.combatHud.panelOpacity);
            UiTheme.Panel(rect, false, accent);
            GUI.color = old;
        }
        static void DrawVitals(RoomMember self, NetworkSkills skills, float width, float height)
        {
            var hud = UiTuning.Current.combatHud;
            var rect = VitalsRect(width, height);
            // The player's colour tints the plate accent and fills the health bar.
            var color = self.Room.Tuning.playerColors[self.ColorIndex];
            Plate(rect, color);
            float x = rect.x + 16, barWidth = rect.width - 32;
            UiTheme.DrawText(new Rect(x, rect.y + 7, barWidth * .5f, 22), self.Health > 0 ? "生命" : "已阵亡", small);
            UiTheme.DrawText(new Rect(x + barWidth * .5f, rect.y + 7, barWidth * .5f, 22), self.Health + " / " + self.MaxHealth, center);
            var healthBar = new Rect(x, rect.y + 28, barWidth, hud.healthBarHeight);
            Fill(healthBar, UiTheme.Ink);
            // Shield counts only while alive, so a dead player shows no shield.
            float shield = self.Health > 0 ? skills.Shield : 0;
            // The bar's scale stretches when health plus shield exceeds max health. For example,
            // max 100, health 80 and shield 40 give 120, so health fills 2/3 of the bar and shield
            // the remaining 1/3.
            float displayMaximum = Mathf.Max(self.MaxHealth, self.Health + shield);
            // Skips the fills when the maximum is zero, avoiding a division by zero.
            if (displayMaximum > 0)
            {
                float healthWidth = barWidth * Mathf.Clamp01(self.Health / displayMaximum);
                float shieldWidth = barWidth * Mathf.Clamp01(shield / displayMaximum);
                Fill(new Rect(x, healthBar.y, healthWidth, healthBar.height), color);
                Fill(new Rect(x + healthWidth, healthBar.y, shieldWidth, healthBar.height), UiTuning.Current.ShieldBarColor);
            }
            // A faint one-unit highlight runs across the bar's top edge.
            Fill(new Rect(x, healthBar.y, barWidth, 1), new Color(1, 1, 1, .28f));
            Hint(rect, "生命与护盾来自服务器；白色为护盾。");
            var resources = TimedStatusHud.DrawResourceStrip(ResourceStripRect(width, height), skills, pointer);
            // Resource-strip help overrides the vitals hint.
            if (!string.IsNullOrEmpty(resources)) hover = resources;
        }
        static void DrawScore(NetworkRoom room, RoomMember self, float width)
        {
            var rect = ScoreRect(width); Plate(rect, UiTheme.Gold);
            UiTheme.DrawText(new Rect(rect.x + 12, rect.y + 4, rect.width - 24, 25), "竞技场 · 第 " + room.Round + " 轮 · 先获 " + ArenaRules.Current.winsToFinish + " 胜", scoreTitle);
            // Distinct team numbers in ascending order, one column each; Max(1, …) keeps the
            // column width finite for an empty room.
            var teams = room.Members.Select(member => member.Team).Distinct().OrderBy(team => team).ToArray();
            float teamWidth = (rect.width - 24) / Mathf.Max(1, teams.Length);
            for (int i = 0; i < teams.Length; i++)
            {
                float x = rect.x + 12 + i * teamWidth; var color = teams[i] == self.Team ? UiTheme.Teal : UiTheme.Muted;
                UiTheme.DrawText(new Rect(x, rect.y + 31, teamWidth, 24), "队 " + teams[i] + " · " + room.Wins(teams[i]) + " 胜", center);
                // Win pips are 6 wide at a 10-unit pitch, so n pips span 10n − 4 and are centred
                // in the column; 3 pips span 26 and start 13 left of centre. Pips below the team's
                // win count are filled.
                float startX = x + teamWidth * .5f - (ArenaRules.Current.winsToFinish * 10 - 4) * .5f;
                for (int w = 0; w < ArenaRules.Current.winsToFinish; w++) Diamond(new Rect(startX + w * 10, rect.y + 62, 6, 6), w < room.Wins(teams[i]) ? color : UiTheme.Raised);
            }
        }
        static void DrawInfo(NetworkRoom room, RoomMember self, Action leave, float width)
        {
            var rect = InfoRect(width);
            float x = rect.x + 10, y = rect.y + 7;
            Plate(rect, UiTheme.Teal);
            UiTheme.DrawText(new Rect(x, y, 172, 24), "房间 " + room.Code, small);
            UiTheme.DrawText(new Rect(x + 176, y, 92, 24), "Ping " + self.PingLabel, small);
            UiTheme.DrawText(new Rect(x, y + 27, 268, 22), "队伍 " + self.Team + " · " + room.Members.Length + " 人" + (room.Mode == GameMode.Arena ? "" : " · 第 " + room.Round + " 轮"), text);
            // The bottom line shows learning-request progress while self has requested; otherwise
            // it shows the dungeon key hints or the training learn key.
            UiTheme.DrawText(new Rect(x, y + 51, 268, 24), self.PracticeRequested ? "已申请学习 " + room.LearningRequests + " / " + room.Members.Length + " · 等待全员" : room.Mode == GameMode.Dungeon ? "F 服务 · B 背包 · C 属性 · X 统计" : SkillCatalog.Current.Data.rules.trainingLearnKey + " 学习 · C 属性 · X 统计", small);
            // Only the leader can return the room to the lobby, and never in a dungeon.
            if (room.Mode != GameMode.Dungeon && self.IsLeader && UiTheme.DrawButton(new Rect(x, y + 82, 128, 28), "返回房间", button)) self.ReturnToLobby();
            // Leaving is delegated to the caller's callback, and this button is shown in every
            // mode.
            if (UiTheme.DrawButton(new Rect(x + 140, y + 82, 128, 28), "离开游戏", UiTheme.PlainButton(UiTuning.Current.hudText))) leave();
        }
    }
}

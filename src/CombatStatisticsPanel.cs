/*
 * Shows server-side combat statistics for the current match, either as a toggled overlay panel or
 * as a compact results table. Update runs each frame: it tracks the player's room, handles the
 * toggle key and focus loss, and keeps asking the room for fresh statistics. Draw and DrawResults
 * read the room's latest snapshot through Snapshot, which rejects data from another match. Request
 * throttles refreshes and stops them once the snapshot is frozen.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
    /// <summary>
    /// The Key getter is also the validation point for the whole configuration. It throws
    /// InvalidDataException unless toggleKey parses to a real Key and refreshSeconds is a finite
    /// positive number.
    /// </summary>
    [Serializable] public sealed class CombatStatisticsUiData { public string toggleKey; public float refreshSeconds; public Key Key { get { Key key; if (!Enum.TryParse(toggleKey, out key) || key == Key.None || !float.IsFinite(refreshSeconds) || refreshSeconds <= 0) throw new InvalidDataException("Invalid combat statistics UI configuration."); return key; } } }
    public sealed class CombatStatisticsPanel
    {
        /// <summary>
        /// Loaded lazily on the first access to Settings and then cached for every panel instance.
        /// </summary>
        static CombatStatisticsUiData settings;
        static CombatStatisticsUiData Settings => settings ?? (settings = JsonUtility.FromJson<CombatStatisticsUiData>(TuningJson.Read("combat-statistics-ui.json")));
        /// <summary>
        /// Records the frame of the last toggle, so a second Update in the same frame cannot close
        /// the panel it just opened.
        /// </summary>
        int lastToggleFrame = -1;
        /// <summary>
        /// room is the room seen on the previous Update. requestAt is the unscaled time before
        /// which no new request is sent, and 0 means request at once. selectedPlayer picks the
        /// detail row.
        /// </summary>
        NetworkRoom room; float requestAt; string selectedPlayer; Vector2 scroll;
        public bool IsOpen { get; private set; }
        public int LastClosedFrame { get; private set; } = -1;
        public void Update(RoomMember self, bool focused)
        {
            var current = self?.Room;
            // On a room change the old panel closes and the view resets. The detail view
            // preselects the local player.
            if (current != room) { Close(); room = current; selectedPlayer = self?.Character.playerId; requestAt = 0; scroll = Vector2.zero; }
            // In the lobby or during skill selection there are no combat statistics to show, so
            // the panel is forced shut.
            if (current == null || current.Phase == RoomPhase.Lobby || current.Phase == RoomPhase.SkillSelection) { Close(); return; }
            if (focused && Keyboard.current != null && Keyboard.current[Settings.Key].wasPressedThisFrame && lastToggleFrame != Time.frameCount)
            {
                lastToggleFrame = Time.frameCount;
                // Opening resets requestAt so the next Request asks the server immediately instead
                // of waiting out the refresh interval.
                if (IsOpen) Close(); else { IsOpen = true; requestAt = 0; }
            }
            if (!focused) Close();
            // Requests continue while the arena is complete even if the panel is closed, so the
            // final results screen has data.
            if (IsOpen || current.ArenaComplete) Request(current);
        }
        /// <summary>
        /// LastClosedFrame changes only on an actual open-to-closed transition. Closing an already
        /// closed panel leaves it as it was.
        /// </summary>
        public void Close() { if (IsOpen) LastClosedFrame = Time.frameCount; IsOpen = false; }
        CombatStatisticsSnapshot Snapshot(NetworkRoom current)
        {
            // Only arena and dungeon modes have a match key. Every other mode yields null, and
            // Snapshot then returns null.
            var id = current.Mode == GameMode.Arena ? current.ArenaMatchId : current.Mode == GameMode.Dungeon ? current.DungeonRun : null;
            var snapshot = current.CombatStatistics;
            // A snapshot left over from an earlier match or run has a different matchId and is
            // discarded, which shows the waiting message instead of stale numbers.
            return !string.IsNullOrEmpty(id) && snapshot?.matchId == id ? snapshot : null;
        }
        void Request(NetworkRoom current)
        {
            var snapshot = Snapshot(current);
            // Unscaled time keeps the throttle running when the game's timeScale changes. A frozen
            // snapshot is final, so requests stop.
            if (Time.unscaledTime < requestAt || snapshot?.frozen == true) return;
            requestAt = Time.unscaledTime + Settings.refreshSeconds; current.RequestCombatStatistics();
        }
        public void Draw(NetworkRoom current, RoomMember self, Action leave, bool final = false)
        {
            Request(current);
            var oldMatrix = GUI.matrix;
            // GUI is drawn in scaled units. With s = 2 on a 3840x2160 screen, DrawContent lays out
            // in a 1920x1080 space, and the 1080-wide panel starts at x = 420.
            float s = CombatHud.Scale(Screen.width, Screen.height);
            GUI.matrix = Matrix4x4.Scale(Vector3.one * s);
            // The finally block restores the previous GUI matrix even if drawing throws, so later
            // GUI code is not left scaled.
            try { DrawContent(current, self, leave, final, Screen.width / s, Screen.height / s); }
            finally { GUI.matrix = oldMatrix; }
        }
        public void DrawResults(NetworkRoom current, Rect area)
        {
            Request(current);
            var snapshot = Snapshot(current);
            var title = UiTheme.Label(UiTuning.Current.characterSection, true, UiTheme.Teal);
            var body = UiTheme.Label(UiTuning.Current.menuSmall, false, UiTheme.Text);
            UiTheme.DrawText(new Rect(area.x, area.y, area.width, 32), "全员技术统计 · " + Settings.toggleKey + " 查看明细", title);
            // Numbers appear only after the server freezes the snapshot, so this table never shows
            // partial totals.
            if (snapshot == null || !snapshot.frozen) { UiTheme.DrawText(new Rect(area.x, area.y + 42, area.width, 30), "等待服务器最终统计…", body); return; }
            string[] headers = { "玩家", "物理输出", "魔法输出", "实际治疗", "物理受伤", "魔法受伤", "减免合计" };
            // The player column takes a quarter of the width, and six equal columns share the
            // rest. With area.width 800, player is 200 and width is 100, so header 3 starts at
            // area.x + 300.
            float player = area.width * .25f, width = (area.width - player) / 6;
            for (int i = 0; i < headers.Length; i++) UiTheme.DrawText(new Rect(area.x + (i == 0 ? 0 : player + (i - 1) * width), area.y + 38, i == 0 ? player : width, 28), headers[i], body);
            for (int row = 0; row < snapshot.players.Length; row++)
            {
                var item = snapshot.players[row];
                var sources = item.sources ?? Array.Empty<CombatStatisticsSource>();
                UiTheme.DrawText(new Rect(area.x, area.y + 72 + row * 32, player, 28), item.name + " / " + item.team, body);
                // The damage and healing columns are totals over the player's per-source entries.
                // The last column adds the six prevention categories. The per-type
                // physicalPrevented and magicPrevented are not part of that sum.
                double[] values = { sources.Sum(s => (double)s.physicalDamage), sources.Sum(s => (double)s.magicDamage), sources.Sum(s => (double)s.healing), item.physicalReceived, item.magicReceived, item.defensePrevented + item.flatPrevented + item.shieldPrevented + item.dodgePrevented + item.immunePrevented + item.survivalPrevented };
                for (int i = 0; i < values.Length; i++) UiTheme.DrawText(new Rect(area.x + player + i * width, area.y + 72 + row * 32, width, 28), values[i].ToString("0.##"), body);
            }
        }
        void DrawContent(NetworkRoom current, RoomMember self, Action leave, bool final, float width, float height)
        {
            // Centers a fixed 1080x690 panel in the scaled space from Draw. Every later offset is
            // relative to that panel.
            var panel = new Rect((width - 1080) / 2, (height - 690) / 2, 1080, 690);
            UiTheme.Backdrop(new Rect(0, 0, width, height));
            UiTheme.Panel(panel, accent: UiTheme.Teal);
            var title = UiTheme.Label(UiTuning.Current.characterSection, true, UiTheme.Teal);
            var body = UiTheme.Label(UiTuning.Current.menuSmall, false, UiTheme.Text);
            var muted = UiTheme.Label(UiTuning.Current.menuSmall, false, UiTheme.Muted);
            var button = UiTheme.Primary(UiTuning.Current.menuSmall);
            UiTheme.DrawText(new Rect(panel.x + 24, panel.y + 16, 850, 34), final ? "竞技场结束 · 队伍 " + current.Winner + " 获胜 / 技术统计" : "技术统计 · " + Settings.toggleKey, title);
            // The final results screen has no close button, so the player leaves it through the
            // bottom buttons instead.
            if (!final && UiTheme.DrawButton(new Rect(panel.x + 940, panel.y + 18, 110, 32), "关闭", button)) Close();
            var snapshot = Snapshot(current);
            if (snapshot == null) { UiTheme.DrawText(new Rect(panel.x + 28, panel.y + 94, 980, 80), current.Mode == GameMode.TrainingGround ? "训练场暂未记录整场统计。" : "等待服务器统计…", muted); }
            else
            {
                string[] headers = { "玩家 / 队伍", "物理输出", "魔法输出", "实际治疗", "物理受伤", "魔法受伤", "减免合计" };
                // Fixed x offsets of the seven columns inside the panel. Index 0 is the player
                // name, and values[i] uses columns[i + 1].
                float[] columns = { 0, 260, 390, 520, 650, 780, 910 };
                for (int i = 0; i < headers.Length; i++) UiTheme.DrawText(new Rect(panel.x + 24 + columns[i], panel.y + 66, i == 0 ? 250 : 122, 26), headers[i], muted);
                float y = panel.y + 98;
                foreach (var item in snapshot.players)
                {
                    if (selectedPlayer == item.playerId) UiTheme.Fill(new Rect(panel.x + 18, y - 1, 1042, 31), UiTheme.Raised);
                    // Clicking a player name selects that player for the detail view and scrolls
                    // the detail list back to the top.
                    if (UiTheme.DrawButton(new Rect(panel.x + 24, y, 242, 28), item.name + " / " + item.team, button)) { selectedPlayer = item.playerId; scroll = Vector2.zero; }
                    var sources = item.sources ?? Array.Empty<CombatStatisticsSource>();
                    double prevented = item.defensePrevented + item.flatPrevented + item.shieldPrevented + item.dodgePrevented + item.immunePrevented + item.survivalPrevented;
                    double[] values = { sources.Sum(s => (double)s.physicalDamage), sources.Sum(s => (double)s.magicDamage), sources.Sum(s => (double)s.healing), item.physicalReceived, item.magicReceived, prevented };
                    for (int i = 0; i < values.Length; i++) UiTheme.DrawText(new Rect(panel.x + 24 + columns[i + 1], y, 122, 28), values[i].ToString("0.##"), body);
                    y += 34;
                }
                // If the selected id is not in the snapshot, for example a player who is not
                // listed, the first player is shown instead.
                var selected = snapshot.players.FirstOrDefault(p => p.playerId == selectedPlayer) ?? snapshot.players.FirstOrDefault();
                if (selected != null)
                {
                    float detailY = panel.y + 386;
                    UiTheme.DrawText(new Rect(panel.x + 24, detailY, 1030, 30), selected.name + " · 每项攻击 / 技能的实际效果", title);
                    var sources = selected.sources ?? Array.Empty<CombatStatisticsSource>();
                    var viewport = new Rect(panel.x + 24, detailY + 38, 1028, 146);
                    // The content height is at least the viewport height of 146, so scrolling
                    // starts at 5 sources (5 × 30 = 150).
                    scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0, 0, 992, Mathf.Max(146, sources.Length * 30)));
                    try
                    {
                        for (int i = 0; i < sources.Length; i++)
                        {
                            // A skill name from the catalog wins. Otherwise SourceName maps
                            // built-in and enchantment ids.
                            var source = sources[i]; var skill = SkillCatalog.Current.Find(source.id); string sourceName = skill?.name ?? SourceName(source.id);
                            UiTheme.DrawText(new Rect(0, i * 30, 370, 28), sourceName, body);
                            UiTheme.DrawText(new Rect(376, i * 30, 606, 28), "物理 " + source.physicalDamage + " · 魔法 " + source.magicDamage + " · 治疗 " + source.healing + (source.directLifeLoss > 0 ? " · 直接失血 " + source.directLifeLoss : ""), body);
                        }
                    }
                    finally { GUI.EndScrollView(); }
                    UiTheme.DrawText(new Rect(panel.x + 24, detailY + 195, 1030, 32), "防御 " + selected.defensePrevented.ToString("0.##") + " · 固定减伤 " + selected.flatPrevented.ToString("0.##") + " · 护盾 " + selected.shieldPrevented.ToString("0.##") + " · 闪避 " + selected.dodgePrevented.ToString("0.##") + " · 免疫 " + selected.immunePrevented.ToString("0.##") + " · 保命 " + selected.survivalPrevented.ToString("0.##"), muted);
                    UiTheme.DrawText(new Rect(panel.x + 24, detailY + 229, 1030, 23), "物理减免 " + selected.physicalPrevented.ToString("0.##") + " · 魔法减免 " + selected.magicPrevented.ToString("0.##") + " · 直接失血 " + selected.lifeLost + " · 召唤物受伤（物理 / 魔法） " + selected.summonPhysicalReceived + " / " + selected.summonMagicReceived, muted);
                }
            }
            if (final)
            {
                string rewards = current.ArenaRewardsState == ArenaRewardState.Settled ? "奖励已到账" : current.ArenaRewardsState == ArenaRewardState.Practice ? "本地练习 · 无账号奖励" : "奖励确认中 · 保留比赛结果自动重试";
                // The reward line is matched on playerId, so it shows only the local player's own
                // gold and equipment count.
                var own = current.ArenaRewards?.players?.FirstOrDefault(p => p.playerId == self.Character.playerId);
                if (own != null) rewards += " · " + own.gold + " 金币 / " + own.equipmentCount + " 件装备";
                UiTheme.DrawText(new Rect(panel.x + 24, panel.y + 643, 620, 28), rewards, muted);
                // Returning to the room is allowed only for the leader, and only once rewards are
                // settled or in practice mode. GUI.enabled is reset straight afterwards so the
                // leave button stays usable.
                GUI.enabled = self.IsLeader && (current.ArenaRewardsState == ArenaRewardState.Practice || current.ArenaRewardsState == ArenaRewardState.Settled);
                if (UiTheme.DrawButton(new Rect(panel.x + 672, panel.y + 632, 176, 38), "返回房间", button)) self.ReturnToLobby();
                GUI.enabled = true;
                if (UiTheme.DrawButton(new Rect(panel.x + 864, panel.y + 632, 184, 38), "离开游戏", UiTheme.PlainButton(UiTuning.Current.characterButton))) leave();
            }
            else UiTheme.DrawText(new Rect(panel.x + 24, panel.y + 644, 1020, 28), "服务器实际结果 · 点击玩家查看明细 · " + Settings.toggleKey + " 关闭", muted);
        }
        /// <summary>
        /// Maps fixed source ids to display labels. For an "enchantment." id, it strips the prefix
        /// and looks up the enchantment's name. Unknown ids, and enchantments that are not found,
        /// show the raw id.
        /// </summary>
        static string SourceName(string id) => id == "attack" ? "普通攻击" : id == "status.poison" ? "中毒" : id == "status.bleeding" ? "流血" : id == "status.burn" ? "烧" : id == "other" ? "其他" : id != null && id.StartsWith("enchantment.") ? EquipmentGeneration.Current.Enchantments.Find(id.Substring("enchantment.".Length))?.name ?? id : id;
    }
}

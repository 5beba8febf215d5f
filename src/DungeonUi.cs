/*
 * Runs the in-dungeon overlay for the local player. Update polls keyboard or scripted input each
 * frame to hold the bag open, trigger pickups and close the shop, and it resets every open flag
 * outside a running dungeon. Draw takes the room and member as arguments and renders, in order,
 * the header, stage panels, results, shop, route map, bag and abandon prompt, sending player
 * actions through RoomMember.DungeonInteract. Draw clears tooltip and modalRect at its start, and
 * the panels set them again. The static BlocksCombat reads the registered instance to report
 * whether this overlay should capture input. Drag state lives in an EquipmentDragVisual that the
 * bag code starts, refreshes and clears.
 */
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
namespace LabScavs
{
    public sealed class DungeonUi : MonoBehaviour
    {
        /// <summary>
        /// Most recently awakened instance; BlocksCombat is static and reads its flags through this
        /// reference.
        /// </summary>
        static DungeonUi active;
        /// <summary>
        /// Hover text collected during one Draw pass and drawn by IconHover at the end of that
        /// pass; Draw clears it first.
        /// </summary>
        string tooltip = "";
        RoomDirectory directory;
        NetworkManager manager;
        /// <summary>
        /// held mirrors the backpack key state, so the bag is open only while the key is down;
        /// mapOpen and abandonConfirm are toggled by header buttons.
        /// </summary>
        bool held, mapOpen, abandonConfirm;
        /// <summary>
        /// modalRect is the area of the last panel drawn this pass and feeds PointerBlocked;
        /// bagRect decides whether a release counts as a drop outside the bag.
        /// </summary>
        Rect bagRect, modalRect;
        /// <summary>
        /// Styles are built lazily on the first Draw and then reused, so later changes to UiTuning
        /// values do not rebuild them.
        /// </summary>
        GUIStyle text, title, button, itemText, dropNameText;
        readonly EquipmentDragVisual dragVisual = new EquipmentDragVisual();
        /// <summary>
        /// Empty string means no drag; the slot checks in DrawBag compare against "" rather than
        /// null.
        /// </summary>
        string drag => dragVisual.ItemId;
        /// <summary>
        /// Empty when the drag began in a backpack slot; holds the equipment slot name when an
        /// equipped item is being dragged.
        /// </summary>
        string dragSlot => dragVisual.SourceSlot;
        /// <summary>
        /// GUI scale factor from CombatHud.Scale; every layout value in this class is in unscaled
        /// units, and pixel coordinates are divided by it.
        /// </summary>
        float scale = 1;
        /// <summary>
        /// One scroll offset per scrollable panel, so each panel keeps its own position across
        /// frames.
        /// </summary>
        Vector2 readyScroll, manifestScroll, voteScroll, routeScroll, sellScroll, receiptScroll;

        public bool BagVisible => held;
        public string DraggedItem => drag;
        bool verificationFocused = true;
        /// <summary>
        /// Scripted input hook, ignored unless DungeonProbe.Enabled. "B" sets verificationHeld,
        /// which switches Update from the keyboard to scripted values; "F" queues a one-frame
        /// pickup; "Focus" replaces Application.isFocused.
        /// </summary>
        public void VerifyInput(string key, bool value)
        { if (!DungeonProbe.Enabled) return; if (key == "B") verificationHeld = value; else if (key == "Focus") verificationFocused = value; else if (key == "F") verificationPickup = value; }
        /// <summary>
        /// Synthetic pointer events waiting to be fed into DrawBag, one per Repaint pass.
        /// </summary>
        readonly System.Collections.Generic.Queue<(EventType type, Vector2 point)> verificationPointer =
            new System.Collections.Generic.Queue<(EventType type, Vector2 point)>();
        /// <summary>
        /// Any action other than "down" or "up" is queued as MouseDrag, with the point given in
        /// unscaled GUI coordinates.
        /// </summary>
        public void VerifyPointer(string action, float x, float y)
        { if (DungeonProbe.Enabled) verificationPointer.Enqueue(((action == "down" ? EventType.MouseDown : action == "up" ? EventType.MouseUp : EventType.MouseDrag), new Vector2(x, y))); }
        /// <summary>
        /// True while this overlay owns input: bag held, shop open, map or abandon prompt shown, or
        /// the mouse over a modal panel or the header buttons.
        /// </summary>
        public static bool BlocksCombat => active != null && (active.held || (active.Self?.DungeonShopOpen ?? false) ||
            active.mapOpen || active.abandonConfirm || active.PointerBlocked);
        /// <summary>
        /// The fixed rect covers both bottom-left header buttons, which sit at height-198 and
        /// height-158 and are 32 tall, so 72 units span both. It is tested even when no modal is
        /// open.
        /// </summary>
        bool PointerBlocked => Mouse.current != null && (modalRect.Contains(MousePoint()) ||
            new Rect(18, Screen.height / scale - 198, 125, 72).Contains(MousePoint()));
        /// <summary>
        /// RoomDirectory and NetworkManager are looked up on the same GameObject; Room and Self
        /// return null when they are absent.
        /// </summary>
        void Awake() { active = this; directory = GetComponent<RoomDirectory>(); manager = GetComponent<NetworkManager>(); }
        /// <summary>
        /// The instance is compared first, so a newer instance registered in Awake is not unset by
        /// an older one being destroyed.
        /// </summary>
        void OnDestroy()
        { if (active == this) active = null; }
        void ClearDrag()
        { dragVisual.Clear(); tooltip = ""; }
        /// <summary>
        /// Disabling ends any drag, closes the bag and drops queued synthetic events, so
        /// BlocksCombat cannot stay true through a stale held flag or modalRect.
        /// </summary>
        void OnDisable()
        { ClearDrag(); held = false; modalRect = default; verificationPointer.Clear(); }
        /// <summary>
        /// Losing focus cancels the drag so a mouse release made in another window cannot complete
        /// a move or a drop here.
        /// </summary>
        void OnApplicationFocus(bool focused)
        { if (focused) return; ClearDrag(); verificationPointer.Clear(); }
        /// <summary>
        /// Each link is null-conditional, so this yields null before the local player object
        /// spawns.
        /// </summary>
        RoomMember Self => manager?.LocalClient?.PlayerObject?.GetComponent<RoomMember>();
        NetworkRoom Room => directory?.LocalRoom;
        /// <summary>
        /// Null means the real keyboard drives the bag; any value means scripted mode, and both
        /// Update and Focused then read verification fields.
        /// </summary>
        bool? verificationHeld;
        bool verificationPickup;
        /// <summary>
        /// The &amp;&amp; binds before ?:, so verificationFocused is used only when the probe is
        /// enabled and verificationHeld has been set; otherwise the real application focus is used.
        /// </summary>
        bool Focused => DungeonProbe.Enabled && verificationHeld.HasValue ? verificationFocused : Application.isFocused;
        /// <summary>
        /// Clears any drag before showing the prompt, because DrawBag and DrawItem refuse new drags
        /// while abandonConfirm is set.
        /// </summary>
        public void AskAbandon() { ClearDrag(); abandonConfirm = true; }
        Vector2 MousePoint()
        { var p = Mouse.current?.position.ReadValue() ?? Vector2.zero; return new Vector2(p.x / scale, (Screen.height - p.y) / scale); }
        void Update()
        {
            var room = Room;
            // Outside a running dungeon, bag, drag, route map, abandon prompt and modal state are
            // reset so a stale modalRect or open flag cannot keep BlocksCombat true.
            if (room == null || room.Mode != GameMode.Dungeon || room.Phase == RoomPhase.Lobby) { held = mapOpen = abandonConfirm = false; ClearDrag(); modalRect = default; return; }
            var keyboard = Keyboard.current;
            var self = Self;
            // Scripted mode replaces both the bag key and the pickup key, not just one of them.
            bool scripted = DungeonProbe.Enabled && verificationHeld.HasValue;
            bool focused = Focused;
            // The key name from DungeonRules is parsed into the Key enum every frame, and
            // Enum.Parse throws if the name is not a Key member. Without focus the bag counts as
            // closed even while the key is held.
            bool open = focused && (scripted ? verificationHeld.Value
                : keyboard != null && keyboard[(Key)System.Enum.Parse(typeof(Key), DungeonRules.Current.backpackKey)].isPressed);
            // Skills are cancelled only on the frame the bag goes from closed to open.
            if (open && !held) self?.GetComponent<NetworkSkills>()?.Cancel();
            // Releasing the bag key or losing focus cancels the drag, matching the bag hint that
            // releasing B cancels dragging.
            if (!open || !focused) { ClearDrag(); verificationPointer.Clear(); }
            held = open;
            // The pack is refreshed each frame together with a flag that is true only while the
            // bag is open, focused, the player is alive and the abandon prompt is closed.
            dragVisual.Refresh(self?.DungeonPack, open && focused && self != null && self.Health > 0 && !abandonConfirm);
            // Pickup is allowed only while the bag, route map and abandon prompt are all closed.
            // The keyboard path needs a fresh press (wasPressedThisFrame), so holding F fires
            // once.
            if (focused && (scripted ? verificationPickup
                : keyboard != null && keyboard[(Key)System.Enum.Parse(typeof(Key), DungeonRules.Current.pickupKey)].wasPressedThisFrame)
                && self != null && !held && !mapOpen && !abandonConfirm) self.DungeonInteract(DungeonCommand.Pickup);
            // The scripted pickup is consumed after one frame, which gives it the same one-shot
            // behaviour as wasPressedThisFrame.
            verificationPickup = false;
            // The shop is closed locally whenever the room reports that movement is not allowed.
            if (self?.DungeonShopOpen == true && !Room.DungeonCanMove) self.DungeonShopOpen = false;
        }
        public void Draw(NetworkRoom room, RoomMember self)
        {
            if (room.Mode != GameMode.Dungeon) return;
            // width and height are the screen size in unscaled units, and every Rect below uses
            // them. For example, 1920x1080 at scale 1.5 gives a 1280x720 layout space.
            scale = CombatHud.Scale(Screen.width, Screen.height); float width = Screen.width / scale, height = Screen.height / scale;
            // The previous matrix is restored at the end of Draw so later OnGUI drawing is not
            // scaled twice.
            var oldGuiMatrix = GUI.matrix; GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            UiTheme.ApplySkin();
            var tuning = UiTuning.Current;
            if (text == null) { text = UiTheme.Label(tuning.menuText); text.wordWrap = true; }
            if (dropNameText == null) dropNameText = new GUIStyle(text) { alignment = TextAnchor.MiddleCenter };
            if (itemText == null) { itemText = UiTheme.Label(tuning.menuSmall); itemText.alignment = TextAnchor.MiddleCenter; }
            title = title ?? UiTheme.Label(tuning.characterSection, true, UiTheme.Gold);
            button = button ?? UiTheme.Button(tuning.characterButton);
            // Each pass starts with no tooltip and no modal; whichever panels draw later set
            // modalRect again, and the last one drawn wins.
            tooltip = ""; modalRect = default;
            DrawGround(room, self, width, height);
            GUI.Box(new Rect(width / 2 - 230, 8, 460, 74), GUIContent.none);
            UiTheme.DrawText(new Rect(width / 2 - 215, 13, 430, 29), $"黑锅寨 · {room.Difficulty.name} · {room.DungeonNode?.name ?? "入寨准备"}", title);
            UiTheme.DrawText(new Rect(width / 2 - 215, 44, 430, 27), $"第 {room.DungeonNode?.layer ?? 0}/{DungeonRules.Current.RouteLayers} 层  ·  金币 {self.DungeonPack.gold}  ·  F 拾取/服务  B 背包", text);
            if (UiTheme.DrawButton(new Rect(18, height - 198, 125, 32), "路线与奖励", button)) mapOpen = !mapOpen;
            if (UiTheme.DrawButton(new Rect(18, height - 158, 125, 32), "放弃本局", button)) abandonConfirm = true;
            // The notice width keeps the left-side messages clear of the shop panel. At a layout
            // width of 1280, the shop starts at max(230, 640 - 390) = 250, so 250 - 48 = 202,
            // which is clamped up to 210; at 1920 the result 522 is clamped down to 380.
            float noticeWidth = Mathf.Clamp(ShopRect(width, height).x - 48, 210, 380);
            if (room.DungeonNotice != "") UiTheme.DrawText(new Rect(24, height - 284, noticeWidth, 42), room.DungeonNotice, text);
            if (self.DungeonMessage != "") UiTheme.DrawText(new Rect(24, height - 236, noticeWidth, 38), self.DungeonMessage, text);
            var stage = room.DungeonStage;
            // The same side panel serves the three stages between fights; only the heading and
            // hint text change by stage.
            if (stage == DungeonStage.Loot || stage == DungeonStage.Service || stage == DungeonStage.FinalLoot)
            {
                modalRect = new Rect(width - 302, 176, 282, 320);
                GUI.Box(modalRect, GUIContent.none);
                var small = UiTheme.Label(UiTuning.Current.menuSmall); small.wordWrap = true;
                UiTheme.DrawText(new Rect(modalRect.x + 18, modalRect.y + 16, 246, 32), stage == DungeonStage.FinalLoot ? "准备结算" : "准备前往下一层", title);
                UiTheme.Divider(new Rect(modalRect.x + 18, modalRect.y + 57, 246, 1));
                string hint = stage == DungeonStage.FinalLoot
                    ? "走入绿门后按当前携带物品及金币安全结算。"
                    : stage == DungeonStage.Loot ? "领取战利品、整理背包，走入绿门即可继续。"
                    : "购物或补给结束后走入绿门，全员就绪后离开。";
                UiTheme.DrawText(new Rect(modalRect.x + 18, modalRect.y + 72, 246, 64), hint, small);
                UiTheme.DrawText(new Rect(modalRect.x + 18, modalRect.y + 135, 246, 48), "离开后，地上未拾取的物品与金币会失去。", small);
                // Camp supply buttons appear only at a camp node during the service stage and stay
                // disabled once this member has decided.
                if (room.DungeonNode?.kind == "Camp" && stage == DungeonStage.Service)
                {
                    GUI.enabled = !self.DungeonCampDecided;
                    if (UiTheme.DrawButton(new Rect(modalRect.x + 18, modalRect.y + 186, 118, 32), self.Health <= 0 ? "补给并复活" : "使用补给", button)) self.DungeonInteract(DungeonCommand.CampUse);
                    if (UiTheme.DrawButton(new Rect(modalRect.x + 146, modalRect.y + 186, 118, 32), "放弃补给", button)) self.DungeonInteract(DungeonCommand.CampSkip);
                    GUI.enabled = true;
                }
                // Ready is disabled after confirming, and the label switches to a waiting message
                // until teammates also confirm.
                GUI.enabled = !self.DungeonReady;
                if (UiTheme.DrawButton(new Rect(modalRect.x + 18, modalRect.y + 229, 246, 38), self.DungeonReady ? "已就绪 · 等待队友" : "确认准备", UiTheme.Primary(UiTuning.Current.characterButton))) self.DungeonInteract(DungeonCommand.Ready);
                GUI.enabled = true;
                // Each member is listed with a check mark or an ellipsis according to their own
                // DungeonReady flag.
                ScrollText(new Rect(modalRect.x + 18, modalRect.y + 277, 246, 31), "队员确认：" + string.Join("、", room.DungeonMembers.Select(p => p.CharacterName + (p.DungeonReady ? " ✓" : " …"))), ref readyScroll);
                if (stage == DungeonStage.FinalLoot)
                {
                    // The manifest width shrinks with the screen, for example min(700, 1280 - 530)
                    // = 700 and min(700, 1100 - 530) = 570. Items without a stored equipment
                    // instance are named through HeldInstance.
                    var manifestRect = new Rect(155, height - 240, Mathf.Min(700, width - 530), 200);
                    GUI.Box(manifestRect, GUIContent.none);
                    string manifest = string.Join("\n", room.DungeonMembers.Select(p =>
                        p.CharacterName + " · " + p.DungeonPack.gold + " 金币 · " +
                        string.Join("、", p.DungeonPack.items.Select(i =>
                            EquipmentGenerator.Name(HeldInstance(i)))))); 
                    ScrollText(new Rect(manifestRect.x + 12, manifestRect.y + 9, manifestRect.width - 24, manifestRect.height - 18), "本次携带清单（未拾取物不会带出）\n" + manifest, ref manifestScroll);
                }
            }
            if (stage == DungeonStage.RouteVote || stage == DungeonStage.CampVote)
            {
                modalRect = new Rect(width / 2 - 335, height / 2 - 150, 670, 300);
                GUI.Box(modalRect, GUIContent.none); UiTheme.DrawText(new Rect(modalRect.x + 20, modalRect.y + 18, 630, 36), stage == DungeonStage.CampVote ? "营地决策：继续深入或安全撤退" : "全队选择下一处目的地", title);
                // A camp vote always offers the two fixed ids "continue" and "retreat"; a route
                // vote offers the room's route option node ids.
                string[] choices = stage == DungeonStage.CampVote ? new[] { "continue", "retreat" } : room.DungeonRouteOptions;
                for (int i = 0; i < choices.Length; i++)
                {
                    string c = choices[i];
                    var node = DungeonRules.Current.Node(c);
                    // Ids that match no rules node fall back to the fixed continue or retreat
                    // labels.
                    string label = node != null ? NodeTitle(node) + "\n" + Reward(node) : (c == "continue" ? "继续深入" : "安全撤退");
                    // Buttons are placed 320 units apart, so the 670-wide panel fits two options
                    // side by side. A check mark shows this member's current vote.
                    if (UiTheme.DrawButton(new Rect(modalRect.x + 20 + i * 320, modalRect.y + 67, 310, 87), (self.DungeonVote == c ? "✓ " : "") + label, button)) self.DungeonInteract(DungeonCommand.Vote, c);
                }
                var voters = room.DungeonMembers;
                // Voting counts as complete only when every member's vote is one of the current
                // choices; empty or outdated votes keep it false.
                bool votingComplete = voters.All(p => choices.Contains(p.DungeonVote));
                int[] counts = choices.Select(c => voters.Count(p => p.DungeonVote == c)).ToArray();
                ScrollText(new Rect(modalRect.x + 20, modalRect.y + 168, 630, 48), string.Join("   ", voters.Select(p => p.CharacterName + "：" + (p.DungeonVote == "" ? "未投票" : "已投票"))), ref voteScroll);
                // Tie buttons appear only to the leader, after voting is complete and when more
                // than one choice shares the highest count. For example, four voters split 2 and 2
                // give counts {2,2}; both reach the maximum, so both get a button.
                if (votingComplete && counts.Count(c => c == counts.Max()) > 1 && self.IsLeader)
                    for (int i = 0; i < choices.Length; i++) if (counts[i] == counts.Max())
                            if (UiTheme.DrawButton(new Rect(modalRect.x + 20 + i * 320, modalRect.y + 224, 310, 38), "平票裁定：" + (DungeonRules.Current.Node(choices[i])?.name ?? (choices[i] == "continue" ? "继续" : "撤退")), button)) self.DungeonInteract(DungeonCommand.Tie, choices[i]);
            }
            // The results panel also opens whenever the member holds a receipt, even if the stage
            // is neither Failed nor Complete.
            if (stage == DungeonStage.Failed || stage == DungeonStage.Complete || self.LastDungeonReceipt != null)
            {
                modalRect = new Rect(width / 2 - 540, height / 2 - 310, 1080, 620);
                GUI.Box(modalRect, GUIContent.none); var receipt = self.LastDungeonReceipt;
                // The banner is chosen by the receipt outcome; without a receipt, or with another
                // outcome, a generic ending line is shown.
                string banner = receipt != null && receipt.outcome == DungeonOutcome.Victory ? "黑锅寨已通关"
                    : receipt != null && receipt.outcome == DungeonOutcome.Retreat ? "已安全撤退"
                    : receipt != null && receipt.outcome == DungeonOutcome.Defeat ? "全队阵亡 · 探索失败"
                    : receipt != null && receipt.outcome == DungeonOutcome.Abandoned ? "已放弃本局" : "本次探索结束";
                UiTheme.DrawText(new Rect(modalRect.x + 25, modalRect.y + 18, 1030, 40), banner, title);
                // Kept items are named by definitionId only, so an unknown id adds an empty entry
                // to the joined list.
                ScrollText(new Rect(modalRect.x + 25, modalRect.y + 65, 1030, 106), receipt == null ? "等待结算凭据…" : $"结算金币：{receipt.gold} · 保留物品：{receipt.held.Length} 件\n{string.Join("、", receipt.held.Select(i => CharacterBalance.Current.Item(i.definitionId)?.name))}\n{(receipt.testRun ? "验证局，角色奖励未写入。" : "角色仓库与本局物品分开结算。")}", ref receiptScroll);
                GetComponent<RoomScreen>().StatisticsPanel.DrawResults(room, new Rect(modalRect.x + 25, modalRect.y + 188, 1030, 340));
                // The retry-save button reuses the Ready command rather than a dedicated one.
                if (UiTheme.DrawButton(new Rect(modalRect.x + 25, modalRect.y + 561, 245, 39), "重试保存结算", button)) self.DungeonInteract(DungeonCommand.Ready);
                // TrainingSession and RoomScreen are fetched from this GameObject every time the
                // results panel draws.
                if (UiTheme.DrawButton(new Rect(modalRect.x + 785, modalRect.y + 561, 270, 39), "返回菜单", button)) GetComponent<TrainingSession>().Leave();
            }
            if (self.DungeonShopOpen) DrawShop(room, self, width, height);
            if (mapOpen) DrawMap(room, width, height);
            if (held)
            {
                DrawBag(self, width, height);
                // During a probe run, one queued synthetic event is taken per Repaint pass and the
                // bag is drawn a second time with it. The event is new, so Use() on it leaves the
                // real Event.current alone.
                if (DungeonProbe.Enabled && Event.current.type == EventType.Repaint
                    && verificationPointer.Count > 0)
                {
                    var synthetic = verificationPointer.Dequeue();
                    DrawBag(self, width, height, new Event { type = synthetic.type, button = 0 }, synthetic.point);
                }
            }
            // The prompt is drawn after the bag so it sits on top, and it sets modalRect last.
            if (abandonConfirm)
            {
                modalRect = new Rect(width / 2 - 260, height / 2 - 105, 520, 210); GUI.Box(modalRect, GUIContent.none);
                UiTheme.DrawText(new Rect(modalRect.x + 20, modalRect.y + 12, 480, 117), "放弃按失败结算：新获装备与金币不保留，已丢弃或转交的入场装备不恢复。队友可继续；关闭主机则全局结束，不支持跨进程续局或主机迁移。", text);
                if (UiTheme.DrawButton(new Rect(modalRect.x + 20, modalRect.y + 131, 220, 42), "继续探索", button)) abandonConfirm = false;
                if (UiTheme.DrawButton(new Rect(modalRect.x + 280, modalRect.y + 131, 220, 42), "确认放弃", button)) { self.DungeonInteract(DungeonCommand.Abandon); abandonConfirm = false; }
            }
            // Hover details are hidden while dragging, unfocused, or while the map or abandon
            // prompt covers the view.
            if (dragVisual.Active || !Focused || abandonConfirm || mapOpen) tooltip = "";
            IconHover.Draw(new Rect(0, 0, width, height), MousePoint(), tooltip);
            GUI.matrix = oldGuiMatrix;
        }

        /// <summary>
        /// Gold is passed through the difficulty's Gold conversion, so the shown reward follows the
        /// current difficulty rather than the raw node value.
        /// </summary>
        string Reward(DungeonNode node) => $"{Room.Difficulty.Gold(node.gold)} 金币 · {node.equipment} 件装备 · {node.selections} 次学习";
        /// <summary>
        /// Builds a one-line node heading. Elite nodes show the enemy unit chosen by
        /// DungeonRoute.Elite from the room seed. Other kinds map to fixed labels, and a plain node
        /// on layer 8 gets a separate danger label.
        /// </summary>
        string NodeTitle(DungeonNode node)
        {
            string elite = DungeonRoute.Elite(Room.DungeonSeed, node, DungeonRules.Current);
            return node.name + " · " + (node.kind == "Elite"
                ? "精英 · " + GoblinData.Current.Unit(elite).name
                : node.kind == "Boss" ? "头目" : node.kind == "Shop" ? "商店" : node.kind == "Camp" ? "营地"
                : node.layer == 8 ? "危险 · 必经战斗" : "普通战斗");
        }
        /// <summary>
        /// The content height is at least the view height and grows with the wrapped text; 20 units
        /// are reserved for the vertical scrollbar.
        /// </summary>
        void ScrollText(Rect rect, string value, ref Vector2 scroll)
        {
            float width = rect.width - 20; float height = Mathf.Max(rect.height, text.CalcHeight(new GUIContent(value), width));
            scroll = GUI.BeginScrollView(rect, scroll, new Rect(0, 0, width, height)); UiTheme.DrawText(new Rect(0, 0, width, height), value, text); GUI.EndScrollView();
        }
        /// <summary>
        /// The label is a 220-wide box centred on p and starting 25 units below it. The "[F] "
        /// prefix marks the drop that a pickup would target.
        /// </summary>
        public static void DrawGroundDropName(Vector2 p, string name, bool selected, GUIStyle centered)
        { UiTheme.DrawText(new Rect(p.x - 110, p.y + 25, 220, 27), (selected ? "[F] " : "") + name, centered); }
        /// <summary>
        /// Draws world-anchored labels for ground drops, the service point and flame switches. It
        /// picks the one focus that a pickup or interaction targets, then shows combat status and
        /// an off-screen enemy distance.
        /// </summary>
        void DrawGround(NetworkRoom room, RoomMember self, float width, float height)
        {
            var camera = Camera.main; if (camera == null || room.DungeonLayout == null) return;
            // Drops with an empty owner are shared; owned drops appear only to the player whose
            // character id matches.
            var visible = room.DungeonGround.Where(g => g.owner.IsEmpty || g.owner.ToString() == self.Character.playerId).ToArray();
            // Only items with index >= 0 count toward capacity, because equipped items use a
            // negative index. Gold stays focusable even when the bag is full.
            bool space = self.DungeonPack.items.Count(i => i.index >= 0) < DungeonRules.Current.backpackSlots;
            var foci = visible.Where(g => (g.gold > 0 || space) && room.DungeonInteraction(self, g.position))
                .Select(g => new { id = g.id.ToString(), position = g.position, service = false }).ToList();
            if (room.DungeonServiceAvailable(self) && room.DungeonInteraction(self, room.Origin + room.DungeonLayout.service, true))
                foci.Add(new { id = "service", position = room.Origin + room.DungeonLayout.service, service = true });
            foreach (var prop in room.NearbyDungeonFlameSwitches(self)) foci.Add(new { id = prop.Id, position = prop.position, service = false });
            // The nearest focus is picked by horizontal distance, since ProjectOnPlane drops the
            // height difference. Ties break by ordinal id, so equal distances always pick the same
            // target.
            var focus = foci.OrderBy(g => Vector3.ProjectOnPlane(g.position - self.transform.position, Vector3.up).sqrMagnitude)
                .ThenBy(g => g.id, System.StringComparer.Ordinal).FirstOrDefault();
            room.DrawDungeonEnvironmentLabels(camera, self, scale, focus?.id, text);
            foreach (var g in visible)
            {
                var screen = camera.WorldToScreenPoint(g.position + Vector3.up * DungeonRules.Current.presentation.itemHeight);
                // A z of zero or less means the point is behind the camera; projecting it would
                // mirror the label onto the screen.
                if (screen.z <= 0) continue;
                // Screen pixels are flipped to top-left origin and divided by scale, the same
                // conversion MousePoint uses.
                var p = new Vector2(screen.x / scale, (Screen.height - screen.y) / scale); var pill = new Rect(p.x - 23, p.y - 23, 46, 46);
                var oldColor = GUI.color; bool selected = focus?.id == g.id.ToString(); GUI.color = selected ? new Color(1f, 1f, .35f) : Color.white;
                string name;
                // A drop with gold is drawn as coins; otherwise it is drawn as equipment in a
                // 46x46 box.
                if (g.gold > 0)
                {
                    name = g.gold + " 金币"; float size = DungeonArtTuning.Current.coinMarkerSize; var coinIcon = DungeonCurrencyVisual.Icon;
                    if (coinIcon != null) GUI.DrawTexture(new Rect(p.x - size / 2, p.y - size / 2, size, size), coinIcon, ScaleMode.ScaleToFit, true);
                }
                else { GUI.Box(pill, GUIContent.none); var definition = CharacterBalance.Current.Item(g.definition.ToString());
                    var instance = g.Equipment ?? new EquipmentInstance { instanceId = g.id.ToString(), definitionId = g.definition.ToString() };
                    name = EquipmentGenerator.Name(instance); EquipmentIcons.Draw(pill, definition, instance);
                    if (pill.Contains(Event.current.mousePosition) && definition != null) tooltip = EquipmentGenerator.Details(instance); }
                DrawGroundDropName(p, name, selected, dropNameText);
                GUI.color = oldColor;
            }
            if (room.DungeonStage == DungeonStage.Service)
            {
                var anchor = camera.WorldToScreenPoint(room.Origin + room.DungeonLayout.service + Vector3.up * 2);
                // The label sits above the service anchor. It reads as camp supplies, with their
                // used state, at a camp, and as the goblin merchant at any other service node.
                if (anchor.z > 0) UiTheme.DrawText(new Rect(anchor.x / scale - 110, (Screen.height - anchor.y) / scale - 25, 240, 55), (focus?.service == true ? "[F] " : "") + (room.DungeonNode.kind == "Camp" ? self.DungeonCampDecided ? "营地补给 · 已处理" : "营地补给 · 每人一次" : "哥布林商人"), text);
            }
            if (room.DungeonStage == DungeonStage.Combat)
            {
                // The scene is searched each call for spawned, living goblins belonging to this
                // room, and that count is the remaining-enemy number.
                var monsters = Object.FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None).Where(g => g.IsSpawned && g.Room == room && g.Health > 0).ToArray();
                UiTheme.DrawText(new Rect(width / 2 - 210, 83, 440, 28), "出口封锁 · 剩余敌人 " + monsters.Length + " · 怪物死亡处掉落", text);
                var nearest = monsters.OrderBy(g => (g.transform.position - self.transform.position).sqrMagnitude).FirstOrDefault();
                // The distance hint shows only when the nearest goblin projects outside the screen
                // bounds, and it is rounded up to whole metres.
                if (nearest != null) { var s = camera.WorldToScreenPoint(nearest.transform.position); if (s.x < 0 || s.x > Screen.width || s.y < 0 || s.y > Screen.height) UiTheme.DrawText(new Rect(width / 2 - 210, 110, 440, 28), "最近守军距你 " + Mathf.CeilToInt(Vector3.Distance(nearest.transform.position, self.transform.position)) + " 米", text); }
            }
        }
        /// <summary>
        /// Draws an arrow from one point to another as a 2-unit-thick white line rotated to the
        /// direction. A 6x6 square 7 units before the tip marks the arrowhead. GUI.matrix is
        /// restored after each rotation, so the rotations do not stack.
        /// </summary>
        void Edge(Vector2 from, Vector2 to)
        {
            var matrix = GUI.matrix; var color = GUI.color; var delta = to - from;
            var angle = Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg;
            GUI.color = new Color(.65f, .75f, .65f);
            GUIUtility.RotateAroundPivot(angle, from);
            GUI.DrawTexture(new Rect(from.x, from.y - 1, delta.magnitude, 2), Texture2D.whiteTexture);
            GUI.matrix = matrix;
            var tip = to - delta.normalized * 7f;
            GUIUtility.RotateAroundPivot(angle, tip);
            GUI.DrawTexture(new Rect(tip.x, tip.y - 3, 6, 6), Texture2D.whiteTexture);
            GUI.matrix = matrix; GUI.color = color;
        }
        /// <summary>
        /// Shows the route graph inside a horizontal scroll view. Nodes are placed in one column
        /// per layer and one row per index within that layer. Edges come from DungeonRoute.Options
        /// for the room seed, and node colour shows current, selectable or visited state.
        /// </summary>
        void DrawMap(NetworkRoom room, float width, float height)
        {
            modalRect = new Rect(35, 100, width - 70, 335); GUI.Box(modalRect, GUIContent.none);
            UiTheme.DrawText(new Rect(50, 113, 900, 30), "黑锅寨路线 · 分支均通向下一层 · 已走过的节点不可返回", title);
            // A layer 9 elite node is kept only when DungeonRoute.ThirdElite allows it for this
            // seed; all other nodes are always kept.
            var nodes = DungeonRules.Current.nodes.Where(n => n.layer != 9 || n.kind != "Elite" ||
                DungeonRoute.ThirdElite(room.DungeonSeed, DungeonRules.Current)).ToArray();
            float column = 155;
            // The column is layer - 1 and the row is the node's index among the kept nodes on the
            // same layer. For example, the second layer 3 node sits at (310, 112) with size
            // 141x106.
            Rect LayoutFor(DungeonNode n)
            {
                int row = System.Array.IndexOf(nodes.Where(x => x.layer == n.layer).ToArray(), n);
                return new Rect((n.layer - 1) * column, row * 112, column - 14, 106);
            }
            // The content width is one 155 column per route layer, so later layers are reached by
            // scrolling horizontally.
            routeScroll = GUI.BeginScrollView(new Rect(50, 150, width - 110, 229), routeScroll, new Rect(0, 0, column * DungeonRules.Current.RouteLayers, 220));
            foreach (var n in nodes) foreach (var c in DungeonRoute.Options(room.DungeonSeed, n, DungeonRules.Current))
            {
                var from = LayoutFor(n);
                var to = LayoutFor(DungeonRules.Current.Node(c));
                // Each edge runs from the right middle of the source box to the left middle of the
                // target box.
                Edge(new Vector2(from.xMax, from.center.y), new Vector2(to.x, to.center.y));
            }
            foreach (var n in nodes)
            {
                var rect = LayoutFor(n);
                var old = GUI.color; string state = "未探索";
                // The later checks overwrite the earlier ones, so the current node beats a
                // selectable option and a selectable option beats visited.
                if (room.DungeonVisited.Contains(n.id)) { GUI.color = new Color(.9f, .8f, .5f); state = "已探索"; }
                if (room.DungeonRouteOptions.Contains(n.id)) { GUI.color = new Color(.6f, .85f, 1f); state = "下一层可选"; }
                if (n.id == room.DungeonNode?.id) { GUI.color = Color.green; state = "当前"; }
                UiTheme.Panel(rect, true, UiTheme.Gold);
                var inner = new Rect(rect.x + 9, rect.y + 9, rect.width - 18, rect.height - 18);
                UiTheme.DrawText(inner, n.layer + " · " + NodeTitle(n) + "\n" + state + " · " + room.Difficulty.Gold(n.gold) + "金币\n" + n.equipment + "装备 / " + n.selections + "学习", text);
                GUI.color = old;
            }
            GUI.EndScrollView(); if (UiTheme.DrawButton(new Rect(width - 160, 390, 110, 32), "关闭路线", button)) mapOpen = false;
        }
        /// <summary>
        /// Draws the shared merchant panel: one slot per shop item with a buy button, a paid
        /// refresh of all slots, and a scrolling sell list of bag items. Buy and refresh send
        /// shop.revision along with the command.
        /// </summary>
        void DrawShop(NetworkRoom room, RoomMember self, float width, float height)
        {
            modalRect = ShopRect(width, height);
            GUI.Box(modalRect, GUIContent.none); var shop = room.DungeonShop;
            var shopTitle = UiTheme.Label(UiTuning.Current.characterHeading, true, UiTheme.Gold);
            var shopStatus = UiTheme.Label(UiTuning.Current.menuSmall, false, UiTheme.Muted);
            var shopName = UiTheme.Label(UiTuning.Current.menuText); shopName.alignment = TextAnchor.MiddleCenter;
            var shopPrice = UiTheme.Label(UiTuning.Current.menuSmall, false, UiTheme.Gold); shopPrice.alignment = TextAnchor.MiddleCenter;
            UiTheme.DrawText(new Rect(modalRect.x + 24, modalRect.y + 17, 225, 40), "哥布林商人", shopTitle);
            UiTheme.DrawText(new Rect(modalRect.x + 258, modalRect.y + 23, 200, 30), $"全队共享库存", shopStatus);
            UiTheme.DrawText(new Rect(modalRect.x + 490, modalRect.y + 23, 138, 30), "金币 " + self.DungeonPack.gold, title);
            if (UiTheme.DrawButton(new Rect(modalRect.xMax - 51, modalRect.y + 20, 30, 30), "×", UiTheme.PlainButton(UiTuning.Current.characterButton))) self.DungeonShopOpen = false;
            UiTheme.Divider(new Rect(modalRect.x + 24, modalRect.y + 60, modalRect.width - 48, 1));
            // Max(1, ...) avoids dividing by zero when the shop has no items. With 4 items, (700 -
            // 48) / 4 = 163 per slot, and each slot box is 151 wide.
            float slotWidth = (modalRect.width - 48) / Mathf.Max(1, shop.items.Length);
            for (int i = 0; i < shop.items.Length; i++)
            {
                var rect = new Rect(modalRect.x + 24 + i * slotWidth, modalRect.y + 75, slotWidth - 12, 158);
                // AvailableInstance returns null for a sold slot, and that drives the sold-out
                // text and the disabled buy button.
                var inst = shop.AvailableInstance(i);
                var d = inst == null ? null : CharacterBalance.Current.Item(inst.definitionId);
                int price = inst == null ? 0 : EquipmentGenerator.Value(inst);
                UiTheme.DrawText(new Rect(rect.x + 5, rect.y, rect.width - 10, 30), inst == null ? "已售出" : EquipmentGenerator.Name(inst), shopName);
                UiTheme.DrawText(new Rect(rect.x + 5, rect.y + 33, rect.width - 10, 25), inst == null ? "等待货架刷新" : $"{inst.level}级 · {price} 金币", shopPrice);
                var iconRect = new Rect(rect.center.x - 34, rect.y + 61, 68, 68);
                if (d != null) EquipmentIcons.Draw(iconRect, d, inst);
                if (inst != null && EquipmentUiPointer.ShowDetails(iconRect, Event.current.mousePosition, !held && self.DungeonShopOpen, Focused, dragVisual.Active)) tooltip = EquipmentGenerator.Details(inst);
                // Buying needs a live player, enough gold, a non-negative price and a free bag
                // slot, counting only items with index >= 0.
                GUI.enabled = inst != null && price >= 0 && self.Health > 0 && self.DungeonPack.gold >= price && self.DungeonPack.items.Count(x => x.index >= 0) < DungeonRules.Current.backpackSlots;
                // The slot index and shop.revision go with the command, tying the purchase to the
                // shelf state this panel showed.
                if (UiTheme.DrawButton(new Rect(rect.x + 9, rect.y + 137, rect.width - 18, 34), "购买", UiTheme.Primary(UiTuning.Current.characterButton))) self.DungeonInteract(DungeonCommand.Buy, "", i, shop.revision);
                GUI.enabled = true;
            }
            UiTheme.DrawText(new Rect(modalRect.x + 24, modalRect.y + 253, modalRect.width - 48, 24), "购买后在地上领取", new GUIStyle(shopStatus) { alignment = TextAnchor.MiddleCenter });
            int refreshCost = EquipmentGeneration.Current.Generation.dungeonShopRefreshCost;
            GUI.enabled = self.Health > 0 && self.DungeonPack.gold >= refreshCost;
            if (UiTheme.DrawButton(new Rect(modalRect.center.x - 175, modalRect.y + 276, 350, 36), "刷新全部货架 · " + refreshCost + " 金币", button)) self.DungeonInteract(DungeonCommand.Refresh, "", 0, shop.revision);
            GUI.enabled = true;
            UiTheme.Divider(new Rect(modalRect.x + 24, modalRect.y + 322, modalRect.width - 48, 1));
            UiTheme.DrawText(new Rect(modalRect.x + 24, modalRect.y + 332, 240, 30), "出售背包装备", title);
            UiTheme.DrawText(new Rect(modalRect.x + 266, modalRect.y + 333, modalRect.width - 290, 30), "按实际价值半价取整", shopStatus);
            // Only bag items are listed, sorted by slot index; equipped items use a negative index
            // and must be unequipped before they can be sold.
            var items = self.DungeonPack.items.Where(x => x.index >= 0).OrderBy(x => x.index).ToArray();
            float rowWidth = modalRect.width - 68; var listRect = new Rect(modalRect.x + 24, modalRect.y + 367, modalRect.width - 48, 162);
            // The hover test uses the outer rect, so rows scrolled out of view cannot show a
            // tooltip from under the panel border.
            bool sellListHover = listRect.Contains(Event.current.mousePosition);
            // Rows are 58 units apart, and the content height is at least 158 so an empty list
            // still fills the view.
            sellScroll = GUI.BeginScrollView(listRect, sellScroll, new Rect(0, 0, rowWidth, Mathf.Max(158, items.Length * 58)));
            if (items.Length == 0) UiTheme.DrawText(new Rect(8, 8, rowWidth - 16, 60), "背包没有可出售物品；当前装备需先卸下。", shopStatus);
            for (int i = 0; i < items.Length; i++)
            {
                var instance = HeldInstance(items[i]);
                int value = EquipmentGenerator.SellValue(instance); var row = new Rect(0, i * 58, rowWidth, 54);
                UiTheme.Divider(new Rect(0, row.yMax, rowWidth, 1));
                var iconRect = new Rect(6, 6 + i * 58, 40, 40);
                EquipmentIcons.Draw(iconRect, CharacterBalance.Current.Item(instance.definitionId), instance);
                UiTheme.DrawText(new Rect(57, 7 + i * 58, rowWidth - 227, 40), EquipmentGenerator.Name(instance) + " · " + instance.level + "级", text);
                if (EquipmentUiPointer.ShowDetails(iconRect, Event.current.mousePosition, sellListHover && !held && self.DungeonShopOpen, Focused, dragVisual.Active)) tooltip = EquipmentGenerator.Details(instance);
                GUI.enabled = self.Health > 0 && value >= 0;
                if (UiTheme.DrawButton(new Rect(rowWidth - 160, 8 + i * 58, 154, 38), "出售 " + value + " 金币", button)) self.DungeonInteract(DungeonCommand.Sell, items[i].id);
                GUI.enabled = true;
            }
            GUI.EndScrollView();
        }
        /// <summary>
        /// Public and static so Draw can size the notice text against the shop's left edge even
        /// when the shop is closed. The left edge never goes below x = 230.
        /// </summary>
        public static Rect ShopRect(float width, float height) { return new Rect(Mathf.Max(230, width * .5f - 390), height * .5f - 300, 700, 548); }
        /// <summary>
        /// Falls back to a minimal instance built from the held item's id and definition when no
        /// rolled equipment is stored.
        /// </summary>
        static EquipmentInstance HeldInstance(DungeonHeldItem item)
        { return item.equipment ?? new EquipmentInstance { instanceId = item.id, definitionId = item.definition }; }
        /// <summary>
        /// Draws the backpack grid and equipment slots and resolves drag releases. input and
        /// inputPoint let a synthetic probe event replace Event.current and the mouse position.
        /// </summary>
        void DrawBag(RoomMember self, float width, float height, Event input = null, Vector2? inputPoint = null)
        {
            dragVisual.Refresh(self.DungeonPack, self.Health > 0 && !abandonConfirm && Focused);
            bagRect = new Rect(width / 2 - 325, height / 2 - 205, 650, 410); modalRect = bagRect; GUI.Box(bagRect, GUIContent.none);
            UiTheme.DrawText(new Rect(bagRect.x + 20, bagRect.y + 15, 610, 36), $"背包 · {self.DungeonPack.items.Count(i => i.index >= 0)}/{DungeonRules.Current.backpackSlots} · 金币 {self.DungeonPack.gold}", title);
            UiTheme.DrawText(new Rect(bagRect.x + 20, bagRect.y + 52, 610, 50), self.Health <= 0 ? "阵亡：仅可查看背包" : "拖动交换物品；拖到左侧装备；在面板外松开鼠标丢弃。松开 B 取消拖动。", text);
            var ev = input ?? Event.current;
            var p = inputPoint ?? ev.mousePosition;
            // Slots run four to a row: column i % 4 and row i / 4. For example, slot 5 sits one
            // column right (+111) and one row down (+91) from slot 0.
            for (int i = 0; i < DungeonRules.Current.backpackSlots; i++)
            {
                var r = new Rect(bagRect.x + 183 + i % 4 * 111, bagRect.y + 112 + i / 4 * 91, 101, 81);
                var item = self.DungeonPack.items.FirstOrDefault(x => x.index == i);
                DrawItem(r, item, self, ev, p);
                // A release on a bag slot moves a bag item to that index, or unequips a dragged
                // equipped item into it. Use() marks the event as used, so the later release
                // checks in this pass skip it.
                if (ev.type == EventType.MouseUp && ev.button == 0 && r.Contains(p) && drag != "")
                { self.DungeonInteract(dragSlot == "" ? DungeonCommand.Move : DungeonCommand.Unequip, dragSlot == "" ? drag : dragSlot, i); ClearDrag(); ev.Use(); }
            }
            // The three equipment slot names are matched against item.slot, and their positions
            // double as the index sent with Equip.
            var slots = new[] { "weapon", "armor", "accessory" }; var labels = new[] { "武器", "防具", "饰品" };
            for (int i = 0; i < 3; i++)
            {
                var r = new Rect(bagRect.x + 20, bagRect.y + 112 + i * 91, 143, 81);
                var item = self.DungeonPack.items.FirstOrDefault(x => x.slot == slots[i]);
                DrawItem(r, item, self, ev, p); if (item == null) UiTheme.DrawText(r, labels[i], itemText);
                // Only a bag item can be equipped by dropping it here; an equipped item dropped on
                // any equipment slot just ends the drag.
                if (ev.type == EventType.MouseUp && ev.button == 0 && r.Contains(p) && drag != "")
                { if (dragSlot == "") self.DungeonInteract(DungeonCommand.Equip, drag, i); ClearDrag(); ev.Use(); }
            }
            // A release that reached no slot drops a bag item when it lands outside the bag panel.
            // A release elsewhere inside the bag, or of an equipped item, only cancels the drag.
            if (ev.type == EventType.MouseUp && ev.button == 0 && drag != "")
            { if (!bagRect.Contains(p) && dragSlot == "") self.DungeonInteract(DungeonCommand.Drop, drag); ClearDrag(); ev.Use(); }
            if (dragVisual.Active)
            {
                tooltip = ""; var instance = dragVisual.Instance;
                var definition = CharacterBalance.Current.Item(instance.definitionId);
                var oldColor = GUI.color; GUI.color = Color.white;
                // The dragged icon follows the pointer, whether that pointer is the real mouse or
                // a synthetic probe point.
                EquipmentIcons.DrawSlot(EquipmentUiPointer.DragIcon(new Rect(0, 0, width, height), p), definition, false, instance);
                GUI.color = oldColor;
            }
        }
        /// <summary>
        /// Draws one bag or equipment cell and, when the pointer is inside it, shows the tooltip or
        /// starts a drag.
        /// </summary>
        void DrawItem(Rect rect, DungeonHeldItem item, RoomMember self, Event input, Vector2 point)
        {
            GUI.Box(rect, GUIContent.none); if (item == null) return;
            var definition = CharacterBalance.Current.Item(item.definition); if (definition == null) return;
            var inst = HeldInstance(item); var iconRect = EquipmentUiPointer.BagIcon(rect);
            EquipmentIcons.Draw(iconRect, definition, inst);
            UiTheme.DrawText(new Rect(rect.x + 3, rect.yMax - 27, rect.width - 6, 25), EquipmentGenerator.Name(inst), itemText);
            // Tooltip and drag handling stop here when the pointer is outside this cell.
            if (!rect.Contains(point)) return;
            // The tooltip adds whether the item is in the bag or equipped, and whether it was the
            // member's own entry gear or found in this run.
            if (EquipmentUiPointer.ShowDetails(iconRect, point, !abandonConfirm, Focused, dragVisual.Active)) tooltip = EquipmentGenerator.Details(inst) + "\n" + (item.index >= 0 ? "背包物品" : "当前装备") + " · " + (item.ownEntry ? "本人入场装备" : "本局所得");
            // A drag starts only on a left mouse press by a living, focused player while the
            // abandon prompt is closed. Skills are cancelled so the click does not also count as a
            // combat action.
            if (self.Health > 0 && !abandonConfirm && Focused && input.type == EventType.MouseDown && input.button == 0)
            {
                dragVisual.Begin(item); tooltip = ""; input.Use();
                self.GetComponent<NetworkSkills>()?.Cancel();
            }
        }
    }
}

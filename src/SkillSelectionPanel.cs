/*
 * Draws the skill-learning screen with immediate-mode GUI on a 1200×800 virtual canvas, and
 * provides the target helpers that skills use. Draw lets the member pick a profession, learn or
 * upgrade an offered skill, reroll one slot, skip, or leave. Each frame, Draw rebuilds
 * VisibleSkillIds, LockedSkillIds and HoverText. A skill id passed to FocusForVerification is used
 * by the next Draw to scroll to that card and set VerificationPointer, which then stands in for
 * the mouse. SkillTargets picks enemies or allies near a cursor point, tests line of sight,
 * measures distance to walls and a cone, and sends server damage to whichever unit component the
 * target has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
    public sealed class SkillSelectionPanel
    {
        /// <summary>
        /// Styles creates these once; a null title means they are not built yet.
        /// </summary>
        GUIStyle title,text,muted,button,descriptionText,badgeText;
        Vector2 professionsScroll,candidateScroll;
        /// <summary>
        /// Set only while LobbySmokeProbe is enabled, and cleared by the next Draw after it has
        /// been used.
        /// </summary>
        string focusSkill;
        /// <summary>
        /// Rebuilt on each Draw. In practice mode it holds every implemented skill, grouped in
        /// profession order; otherwise it is the member's offered slots.
        /// </summary>
        public string[] VisibleSkillIds { get; private set; } = Array.Empty<string>();
        /// <summary>
        /// Filled only in practice mode and empty otherwise.
        /// </summary>
        public string[] LockedSkillIds { get; private set; } = Array.Empty<string>();
        public string HoverText { get; private set; } = "";
        /// <summary>
        /// Held in canvas coordinates and never cleared by Draw, so once set it keeps replacing the
        /// mouse while the probe is enabled.
        /// </summary>
        public Vector2? VerificationPointer { get; set; }
        public void FocusForVerification(string id) { if (LobbySmokeProbe.Enabled) focusSkill=id;}
        /// <summary>
        /// Keyed by skill id, so a dragged description keeps its position across frames.
        /// </summary>
        readonly Dictionary<string,Vector2> cardScroll=new Dictionary<string,Vector2>();
        // 记录上一次的房间 Epoch 与 ChoiceRevision；一旦发生
        // 新的抽取（Epoch 推进）或玩家完成一次选择（ChoiceRevision 变化），就把
        // candidateScroll 归零，确保下一轮看到候选区的起始位置。
        int lastEpoch=-1,lastRevision=-1;
        /// <summary>
        /// When the catalog has no entry for a prerequisite id, the raw id is shown instead of a
        /// name.
        /// </summary>
        public static string PrerequisiteText(SkillDefinition skill, SkillCatalog catalog) => "前置："+SkillPrerequisites.Parse(skill.prerequisite).Describe(id=>catalog.Find(id)?.name??id);
        public bool SelectSkill(RoomMember self, string id)
        {
            // IndexOf returns the first matching slot, so if an id is offered twice, the first
            // slot is learned.
            int slot=Array.IndexOf(self.OfferedSkills,id); var definition=SkillCatalog.Current.Find(id);
            if(self.SelectionComplete||slot<0||definition==null||self.SkillLevel(id)>=definition.MaxLevel)return false;
            self.LearnSkill(slot,-1); return true;
        }
        /// <summary>
        /// Gold cost shows only in Dungeon mode; any other mode, including a member with no room,
        /// shows the remaining reroll charges.
        /// </summary>
        public static string RerollLabel(RoomMember self)=>self.Room?.Mode==GameMode.Dungeon?"刷新 · "+self.DungeonSkillRerollCost+" 金币":"刷新x"+self.Rerolls;
        public static string RerollBalanceLabel(RoomMember self)=>"金币余额 "+self.DungeonPack.gold+"  ·  本次刷新 "+self.DungeonSkillRerollCost+" 金币";
        /// <summary>
        /// A dungeon pays in gold and Arena spends reroll charges. A profession must be chosen,
        /// unseen candidates must remain, and the slot must hold a skill.
        /// </summary>
        public static bool CanRerollSlot(RoomMember self,int slot)=>self.Room!=null&&(self.Room.Mode==GameMode.Arena||self.Room.Mode==GameMode.Dungeon)&&self.Room.Phase==RoomPhase.SkillSelection&&!self.Room.PracticeLearning&&!self.SelectionComplete&&self.SelectedProfession>=0&&self.UnseenRerollCount>0&&((self.Room.Mode==GameMode.Dungeon?self.DungeonPack.gold>=self.DungeonSkillRerollCost:self.Rerolls>0))&&slot>=0&&slot<self.OfferedSkills.Length&&!String.IsNullOrEmpty(self.OfferedSkills[slot]);
        /// <summary>
        /// Goes through CanRerollSlot so that the button and direct callers share the same checks.
        /// </summary>
        public bool RerollSkill(RoomMember self,int slot){if(!CanRerollSlot(self,slot))return false;self.RerollSkills(slot);return true;}
        void Styles()
        {
            UiTheme.ApplySkin();
            // The skin is applied every frame, but the styles are built only on the first call, so
            // UiTuning sizes are read only once.
            if(title!=null)return;
            title=new GUIStyle(GUI.skin.label){font=UiTheme.HeadingFont,fontSize=UiTuning.Current.characterHeading,fontStyle=FontStyle.Bold};
            text=new GUIStyle(GUI.skin.label){font=CharacterUi.Font,fontSize=UiTuning.Current.characterText,wordWrap=true};
            muted=new GUIStyle(text){fontSize=UiTuning.Current.characterMuted};
            title.normal.textColor=UiTheme.ContentColor(UiTheme.Gold);muted.normal.textColor=UiTheme.ContentColor(UiTheme.Muted);
            descriptionText=new GUIStyle(muted); descriptionText.normal.textColor=UiTheme.ContentColor(UiTheme.Text);
            badgeText=UiTheme.Label(UiTuning.Current.characterMuted,true,UiTheme.Ink); badgeText.alignment=TextAnchor.MiddleCenter;
            button=new GUIStyle(GUI.skin.button){font=CharacterUi.Font,fontSize=UiTuning.Current.characterButton,wordWrap=true};
        }
        /// <summary>
        /// Tints the white texture with the given colour, then restores GUI.color so later drawing
        /// is not tinted.
        /// </summary>
        static void Fill(Rect r,Color c){var o=GUI.color;GUI.color=c;GUI.DrawTexture(r,Texture2D.whiteTexture);GUI.color=o;}
        public void Draw(NetworkRoom room,RoomMember self,Action leave)
        {
            Styles();
            if(lastEpoch!=room.Epoch||lastRevision!=self.ChoiceRevision){lastEpoch=room.Epoch;lastRevision=self.ChoiceRevision;candidateScroll=Vector2.zero;}
            // The scale fits the canvas to the screen without distortion. For example, 1920×1080
            // gives min(1.6, 1.35) = 1.35, a 1620×1080 canvas, and a horizontal offset of
            // (1920−1620)/2 = 150.
            float scale=Mathf.Min(Screen.width/1200f,Screen.height/800f);var original=GUI.matrix;UiTheme.Backdrop(new Rect(0,0,Screen.width,Screen.height),false);
            GUI.matrix=Matrix4x4.TRS(new Vector3((Screen.width-1200*scale)/2,(Screen.height-800*scale)/2,0),Quaternion.identity,Vector3.one*scale);
            // Edit mode (Arena or Dungeon outside practice) adds reroll buttons, so cards and the
            // panel get taller and the status text moves down from 596 to 650.
            var practice=room.PracticeLearning; var edit=(room.Mode==GameMode.Arena||room.Mode==GameMode.Dungeon)&&!practice; float leaveY=edit?650:596;
            // The counter adds 1 while a choice is still open. With 3 total and 2 remaining, it
            // reads "2 / 3"; after completion, it shows the finished count without the extra 1.
            UiTheme.DrawText(new Rect(34,22,1100,45),GameModes.Name(room.Mode)+(practice?"  /  自由学习技能":room.OpeningLearning?"  /  开局学习 "+(self.TotalChoices-self.RemainingChoices+(self.SelectionComplete?0:1))+" / "+self.TotalChoices:room.Mode==GameMode.Dungeon?"  /  第 "+room.Round+" 层 · 学习 "+(self.TotalChoices-self.RemainingChoices+(self.SelectionComplete?0:1))+" / "+self.TotalChoices:"  /  第 "+room.Round+" 轮结算 · 学习技能"),UiTheme.ModeStartStyle(title,!practice&&room.OpeningLearning));
            UiTheme.DrawText(new Rect(34,77,1100,35),practice?"自选一个技能或升级，也可跳过；全员完成后继续当前轮。":"先选择职业，再从候选中学习一个技能。也可以跳过本次学习。",text);
            if(room.Mode==GameMode.Dungeon&&!practice)UiTheme.DrawText(new Rect(282,120,890,30),RerollBalanceLabel(self),muted);
            if(!practice)
            {
                string[] professions=SkillSelection.Professions(SkillCatalog.Current);
                UiTheme.DrawText(new Rect(34,124,210,30),"选择职业",text);
                UiTheme.Panel(new Rect(28,166,238,415),false,UiTheme.Teal);
                // Each profession row takes 55 px, and the content is at least 390 px tall so the
                // view never shrinks below its frame.
                professionsScroll=GUI.BeginScrollView(new Rect(34,172,226,400),professionsScroll,new Rect(0,0,201,Mathf.Max(390,professions.Length*55)));
                if(professions.Length==0)UiTheme.DrawText(new Rect(12,18,180,160),"暂无可选职业\n\n技能目录尚未定义技能。\n请点击右下角「跳过」。",muted);
                // All buttons turn off once a profession is chosen, so the choice cannot be
                // changed during this selection.
                for(int p=0;p<professions.Length;p++){GUI.enabled=!self.SelectionComplete&&self.SelectedProfession<0;if(SkillUi.DrawProfessionButton(new Rect(8,p*55,180,45),professions[p],self.SelectedProfession==p,button))self.SelectProfession(p);}
                GUI.enabled=true;GUI.EndScrollView();
            }
            string[] offered=self.OfferedSkills;var catalog=SkillCatalog.Current;
            string[] visible=practice?SkillSelection.Professions(catalog).SelectMany(profession=>catalog.Data.skills.Where(s=>s.profession==profession&&catalog.IsImplemented(s.id))).Select(s=>s.id).ToArray():offered;
            // A skill is locked when the member has not learned it and HasPrerequisite returns
            // false, checking against the skills the member holds at level 1 or more.
            VisibleSkillIds=visible; LockedSkillIds=practice?visible.Where(id=>self.SkillLevel(id)==0&&!catalog.Find(id).HasPrerequisite(key=>self.SkillLevel(key)>0)).ToArray():Array.Empty<string>();
            HoverText="";
            // Outside practice, the card count comes from skillOfferCount, not from the offer
            // array, so extra cards appear as empty slots.
            int count=practice?visible.Length:room.Tuning.skillOfferCount;int columns=practice?4:3;
            var panel=new Rect(practice?34:282,166,practice?1138:890,edit?474:415);
            if(LobbySmokeProbe.Enabled&&focusSkill!=null)
            {
                int idx=Array.IndexOf(visible,focusSkill);
                if(idx>=0){
                    // For example, idx 4 with 3 columns is row 1, so the scroll moves to 395. The
                    // pointer lands at 282 + 288 + 130 = 700 across.
                    candidateScroll.y=(idx/columns)*395;
                    VerificationPointer=new Vector2(panel.x+((idx%columns)*(practice?278:288))+130,panel.y+150);
                }
                focusSkill=null;
            }
            // Input System positions start at the bottom-left and IMGUI starts at the top-left, so
            // y is flipped. With no mouse, the point is placed off-screen.
            Vector2 mouse=Mouse.current!=null?Mouse.current.position.ReadValue():new Vector2(-100,-100);mouse.y=Screen.height-mouse.y;
{
                // The inverse matrix maps screen pixels into canvas coordinates. A window without
                // focus moves the pointer away so no tooltip shows.
                Vector2 pointer=GUI.matrix.inverse.MultiplyPoint3x4(mouse);if(!Application.isFocused)pointer=new Vector2(-100,-100);
                if(LobbySmokeProbe.Enabled){
                if(VerificationPointer!=null)pointer=VerificationPointer.Value;
                }
                // The content height is rows × 395; for example, 5 offers in 3 columns gives 2
                // rows, or 790 px.
                candidateScroll=GUI.BeginScrollView(panel,candidateScroll,new Rect(0,0,practice?1113:865,Mathf.Max(edit?452:390,Mathf.Ceil(count/(float)columns)*395)));
                if(practice&&count==0)UiTheme.DrawText(new Rect(20,32,1000,100),"当前没有可学习或升级的技能，请点击右下角「跳过」。",text);
                for(int index=0;index<count;index++)
                {
                float x=(index%columns)*(practice?278:288),y=(index/columns)*395;var cardRect=new Rect(x,y,practice?264:274,edit?430:380);
                // d is null when the index is past the visible list or the id is not in the
                // catalog.
                var d=index<visible.Length?catalog.Find(visible[index]):null;bool locked=d!=null&&LockedSkillIds.Contains(d.id);
                UiTheme.Panel(cardRect,true,d==null||locked?UiTheme.Muted:UiTheme.Profession(d.profession));
                // The continue skips the rest of the card; GUI.color and GUI.enabled have not been
                // changed at this point.
                if(d==null){ UiTheme.DrawText(new Rect(x+18,y+38,238,100),self.SelectedProfession<0?"空位\n选择职业后显示候选":"空位\n没有更多符合前置的技能",muted);continue;}
                // The upgrade badge needs the skill to be in the offer, already learned, and below
                // its maximum level.
                int current=self.SkillLevel(d.id);bool inOffer=Array.IndexOf(offered,d.id)>=0;bool upgrade=inOffer&&current>0&&current<d.MaxLevel&&!self.SelectionComplete;
                // The pointer is converted into scroll-content coordinates by subtracting the
                // panel origin and adding the scroll offset, because card rects are relative to
                // the content.
                if(practice&&panel.Contains(pointer)&&cardRect.Contains(pointer-panel.position+candidateScroll)) HoverText=d.name+"\n"+PrerequisiteText(d,catalog)+(locked?"\n尚未解锁；先学习以上前置。":"");
                var oldColor=GUI.color; if(locked)GUI.color=new Color(.86f,.86f,.86f,1);
                if(locked)UiTheme.DrawText(new Rect(x+192,y+102,62,28),"未解锁",muted);
                else if(upgrade){Fill(new Rect(x+194,y+102,60,28),UiTheme.Teal);UiTheme.DrawText(new Rect(x+194,y+102,60,28),"升级",badgeText);}
                // An upgrade previews the next level; an unlearned skill previews level 1.
                int previewLevel=upgrade?current+1:Mathf.Max(1,current);SkillUi.DrawIcon(new Rect(x+14,y+12,82,82),d,locked,previewLevel);UiTheme.DrawText(new Rect(x+105,y+17,152,35),d.name,text);UiTheme.DrawText(new Rect(x+105,y+54,152,28),current>=d.MaxLevel?"已满级 "+current+" / "+d.MaxLevel:upgrade?current+" → "+(current+1)+" 级":"等级 "+Mathf.Max(1,current)+" / "+d.MaxLevel,muted);Fill(new Rect(x+16,y+104,4,20),UiTheme.Profession(d.profession));UiTheme.DrawText(new Rect(x+28,y+99,156,30),d.profession+" · "+d.type,muted);
                // 描述/技术栏合并为一段文字：多行且超出 181px 时启用滚动；
                // 玩家拖动后保持原位。
                string combined=SkillUi.Description(d,current,!self.SelectionComplete,self); var descriptionStyle=locked?muted:descriptionText; float descriptionHeight=descriptionStyle.CalcHeight(new GUIContent(combined),220);
                // On first view, TryGetValue leaves the offset at zero. The returned offset is
                // stored back so the next frame starts from it.
                if(descriptionHeight>181){ cardScroll.TryGetValue(d.id,out var relative); cardScroll[d.id]=GUI.BeginScrollView(new Rect(x+16,y+137,242,181),relative,new Rect(0,0,220,descriptionHeight+4)); UiTheme.DrawText(new Rect(0,0,220,descriptionHeight),combined,descriptionStyle);GUI.EndScrollView();}
                else UiTheme.DrawText(new Rect(x+16,y+137,242,181),combined,descriptionStyle);
                // The label is checked in order: locked, then full, then upgrade, then learn.
                // Enabling is decided separately by offer, completion and level.
                GUI.enabled=!self.SelectionComplete&&inOffer&&current<d.MaxLevel; if(UiTheme.DrawButton(new Rect(x+16,y+326,242,38),locked?"未解锁":current>=d.MaxLevel?"已满级":current>0?"升级":"学习",UiTheme.Primary(UiTuning.Current.characterButton)))SelectSkill(self,d.id);
                // The card index serves as the reroll slot. The colour and enabled state are
                // restored for the next card.
                if(edit){GUI.enabled=CanRerollSlot(self,index);if(UiTheme.DrawButton(new Rect(x+16,y+375,242,38),RerollLabel(self),button))RerollSkill(self,index);} GUI.enabled=true;GUI.color=oldColor;}
                GUI.EndScrollView();
                // The status line is chosen in order: countdown, then waiting, then practice hint,
                // then reroll hint, then fixed-offer hint.
                UiTheme.DrawText(new Rect(34,leaveY,1130,32),room.NextRoundPending?"全员已确认，下一轮将在 "+Mathf.CeilToInt(room.ResultsRemaining)+" 秒后开始":self.SelectionComplete?"已完成，等待其他玩家……":practice?"显示全部技能；灰色技能尚未解锁，悬停查看前置。未满级技能可以升级。":edit?(self.SelectedProfession>=0&&self.UnseenRerollCount==0?"本次学习的该职业候选已全部出现，无法刷新。":"刷新只更换对应一格，排除本次学习已出现的所有技能。"):"职业确定后本轮候选固定。候选不足的位置留空。",UiTheme.ModeStartStyle(text,room.NextRoundPending));
                UiTheme.DrawText(new Rect(34,leaveY+36,1130,28),"已完成 "+room.Members.Count(m=>m.SelectionComplete)+" / "+room.Members.Length+(practice?"  ·  完成后继续当前轮，保留位置和生命。":room.Mode==GameMode.Arena?"  ·  全员完成后准备 "+ArenaRules.Current.preparationSeconds+" 秒，再开始战斗。":room.Mode==GameMode.Dungeon?"  ·  全员完成后继续地下城探索。":"  ·  全员完成后假人生命上限 +"+room.Tuning.trainingDummyHealthPerRound+"，复活进入下一轮。"),muted);
                UiTheme.DrawText(new Rect(434,727,540,43),"按住 C 调配主动技能 / 拖拽键位；已学技能会保留。",muted);
                if(UiTheme.DrawButton(new Rect(34,727,150,43),"离开房间",button))leave();
                // Only the leader sees the button to reset and return to the lobby.
                if(self.IsLeader&&UiTheme.DrawButton(new Rect(202,727,210,43),"返回房间 · 重置本局",button))self.ReturnToLobby();
                // Skip is disabled after completion so a finished member cannot skip twice.
                GUI.enabled=!self.SelectionComplete;if(UiTheme.DrawButton(new Rect(988,718,178,52),"跳过",button))self.SkipSkills();GUI.enabled=true;
                // The tooltip is clamped inside the canvas: 818 is 1200 − 370 − 12, and the bottom
                // stays 12 px above 800.
                if(practice&&HoverText!=""){float height=text.CalcHeight(new GUIContent(HoverText),346)+24;var tip=new Rect(Mathf.Clamp(pointer.x+18,12,818),Mathf.Clamp(pointer.y+18,12,800-height-12),370,height);UiTheme.Panel(tip,false,UiTheme.Gold);UiTheme.DrawText(new Rect(tip.x+12,tip.y+12,346,height-24),HoverText,text);}
                // Restores the screen matrix saved before scaling so later GUI drawing is not
                // scaled.
                GUI.matrix=original;
            }
        }
    }
    public static class SkillTargets
    {
        /// <summary>
        /// Skips the source's own object. Units with no team are always included; the others must
        /// pass RoomRules.CanDamage.
        /// </summary>
        public static IEnumerable<Unity.Netcode.NetworkObject> Enemies(RoomMember source)
        { if(source==null||source.Room==null)yield break;foreach(var o in CombatUnits.All(source.Room))if(o!=source.NetworkObject&&(!CombatUnits.Team(o).HasValue||RoomRules.CanDamage(source.Team,CombatUnits.Team(o).Value)))yield return o;}
        /// <summary>
        /// Unlike Enemies, this does not skip the source's own object.
        /// </summary>
        public static IEnumerable<Unity.Netcode.NetworkObject> Allies(RoomMember source)
        { if(source==null||source.Room==null)yield break;foreach(var o in CombatUnits.All(source.Room))if(CombatUnits.Team(o)==source.Team)yield return o;}
        /// <summary>
        /// Rejects non-finite cursor points. The search starts at targetSearchRadius, so bodies
        /// farther than that from the cursor are ignored, and each candidate must also be within
        /// range of the source. Ties go to the lower NetworkObjectId; for example, ids 7 and 4 both
        /// 1.5 away pick 4.
        /// </summary>
        public static Unity.Netcode.NetworkObject NearestAlly(RoomMember source,Vector3 mouse,float range,bool throughWalls=false)
        { if(!Finite(mouse.x)||!Finite(mouse.y)||!Finite(mouse.z))return null;Unity.Netcode.NetworkObject best=null;float bestDistance=SkillCatalog.Current.Data.rules.targetSearchRadius;
            foreach(var o in Allies(source))
                if(CombatGeometry.InCircle(source.transform.position,o.GetComponent<Collider>(),range)&&(throughWalls||Visible(source,o)))
                {
                    float distance=CombatGeometry.DistanceToBody(mouse,o.GetComponent<Collider>());
                    if(distance<bestDistance||distance==bestDistance&&(best==null||o.NetworkObjectId<best.NetworkObjectId))
                    {bestDistance=distance;best=o;}
                }return best;}
        /// <summary>
        /// Uses the same rules as NearestAlly, but over Enemies.
        /// </summary>
        public static Unity.Netcode.NetworkObject Nearest(RoomMember source,Vector3 mouse,float range,bool throughWalls=false)
        { if(!Finite(mouse.x)||!Finite(mouse.y)||!Finite(mouse.z))return null;Unity.Netcode.NetworkObject best=null;float bestDistance=SkillCatalog.Current.Data.rules.targetSearchRadius;
            foreach(var o in Enemies(source))
                if(CombatGeometry.InCircle(source.transform.position,o.GetComponent<Collider>(),range)&&(throughWalls||Visible(source,o)))
                {
                    float distance=CombatGeometry.DistanceToBody(mouse,o.GetComponent<Collider>());
                    if(distance<bestDistance||distance==bestDistance&&(best==null||o.NetworkObjectId<best.NetworkObjectId))
                    {bestDistance=distance;best=o;}
                } return best;}

        /// <summary>
        /// Casts from the source at attackHeight. A target whose footprint has no horizontal offset
        /// counts as visible; otherwise a 360° sector contact finds a point on it, and ClearPath
        /// must reach that point.
        /// </summary>
        public static bool Visible(RoomMember source,Unity.Netcode.NetworkObject target)
        { if(source==null||target==null)return false;var t=source.GetComponent<NetworkPlayer>().Tuning;var origin=source.transform.position+Vector3.up*t.attackHeight;var collider=target.GetComponent<Collider>();Vector3 point,direction,destination;float radius;
            if(!CombatGeometry.TryFootprint(collider,out point,out radius))return false;
            direction=point-origin;direction.y=0;return direction.sqrMagnitude<=1e-10f||CombatGeometry.TrySectorContact(origin,direction,collider,float.MaxValue,360,out destination)&&CombatGeometry.ClearPath(origin,destination,collider,t,source,wallsOnly:false);}
        public static float WallDistance(RoomMember source,Vector3 direction,float maximum)
        { var t=source.GetComponent<NetworkPlayer>().Tuning;return WallDistance(source.transform.position+Vector3.up*t.attackHeight,direction,maximum,t);}        
        /// <summary>
        /// Returns 0 if the origin is already inside a non-target collider. Otherwise it returns
        /// the nearest non-target hit, or maximum if there is none; for example, maximum 10 with a
        /// target at 3 and a wall at 6 gives 6.
        /// </summary>
        public static float WallDistance(Vector3 origin,Vector3 direction,float maximum,CombatTuning tuning)
        {
            foreach(var hit in Physics.OverlapSphere(origin,0.001f,tuning.combatMask,QueryTriggerInteraction.Ignore))if(!CombatTargets.IsTarget(hit))return 0;
            float distance=maximum;foreach(var hit in Physics.RaycastAll(origin,direction.normalized,maximum,tuning.combatMask,QueryTriggerInteraction.Ignore))
            {if(!CombatTargets.IsTarget(hit.collider))distance=Mathf.Min(distance,hit.distance);}
            return distance;
        }

        /// <summary>
        /// Distance is measured horizontally, and angle is the full cone width, so 90 allows 45° on
        /// each side of facing.
        /// </summary>
        public static bool InCone(Vector3 origin,Vector3 facing,Vector3 target,float radius,float angle)
        { var d=target-origin;d.y=0;return d.magnitude<=radius&&Vector3.Angle(facing,d)<=angle*.5f;}
        static bool Finite(float n)=>!float.IsNaN(n)&&!float.IsInfinity(n);
        /// <summary>
        /// Checks components in order: member, hound, goblin, dummy. It returns false if none is
        /// found, and the dummy takes its damage and source arguments in the other order.
        /// </summary>
        public static bool Damage(RoomMember source,Unity.Netcode.NetworkObject target,DamageResult damage,int epoch)
        => target.TryGetComponent(out RoomMember member)?member.ApplyServerDamage(source,damage,epoch,ownerTriggers:true):
           target.TryGetComponent(out NetworkHound hound)?hound.ApplyServerDamage(source,damage,epoch,ownerTriggers:true):
           target.TryGetComponent(out NetworkGoblin goblin)?goblin.ApplyServerDamage(source,damage,epoch,ownerTriggers:true):
           target.TryGetComponent(out TrainingDummy dummy)&&dummy.ApplyServerDamage(damage,source,ownerTriggers:true);
    }
}

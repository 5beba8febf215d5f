/*
 * Gathers the local player's resources, buffs, blessings and negative effects into a flat list of
 * entries, then draws them as icons with hover text. Collect reads NetworkSkills and
 * NetworkControl (either may be null) and records each effect in the order it is checked, which is
 * also the order the icons are drawn. DrawResourceStrip and DrawHudStrip each keep one half of
 * that list and return the tooltip for the hovered icon. DrawEntries writes the tooltip into
 * VisibleHelp instead, so each frame should call BeginFrame, then DrawEntries, then DrawTooltip.
 * Every draw method does nothing outside the Repaint event.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    public static class TimedStatusHud
    {
        /// <summary>
        /// Remaining is in seconds and is shown only when Persistent is false. Resource entries are
        /// drawn apart from the other icons. Value is the text for a count or amount, and Maximum
        /// is used only by the mana and surge tooltips.
        /// </summary>
        public struct Entry { public string Id, Icon, Value; public float Remaining; public bool Negative, Persistent, Resource; public int Maximum; }
        /// <summary>
        /// Created on the first count label and then reused, so the font and hudSmall size are read
        /// only once.
        /// </summary>
        private static GUIStyle countStyle;
        public static string VisibleHelp { get; private set; } = "";
        public static void BeginFrame() => VisibleHelp = "";
        public static void DrawTooltip() => IconHover.Draw(new Rect(0,0,Screen.width,Screen.height), IconHover.ScreenPointer, VisibleHelp);
        public static List<Entry> Collect(NetworkSkills skills, NetworkControl control)
        {
            var result = new List<Entry>(); var presentation = SkillCatalog.Current.Data.presentation;
            if (skills) {
                if (skills.MaxMana > 0)
                    result.Add(new Entry{Id="mana",Icon=SkillCatalog.Current.Data.mage.manaStatusIcon,Persistent=true,Resource=true,Value=skills.Mana.ToString(),Maximum=skills.MaxMana});
                // The surge counter is hidden at rank 0, and at higher ranks its Maximum comes
                // from attacksRequired for that rank.
                int surgeRank=skills.GetComponent<RoomMember>().SkillLevel("warrior.attack-surge");
                if (surgeRank > 0) {
                    var definition=SkillCatalog.Current.Find("warrior.attack-surge");
                    result.Add(new Entry{Id="surge",Icon=definition.iconResource,Persistent=true,Value=skills.SurgeCount.ToString(),Maximum=(int)definition.Number("attacksRequired",surgeRank)});
                }
                if (skills.PrayerActive)
                    result.Add(new Entry{Id="prayer",Icon=SkillCatalog.Current.Find("priest.prayer").iconResource,Persistent=true});
                if (skills.BeaconActive)
                    result.Add(new Entry{Id="beacon",Icon=SkillCatalog.Current.Find("priest.hope-beacon").iconResource,Persistent=true});
                if (skills.AimActive)
                    result.Add(new Entry{Id="aim",Icon=SkillCatalog.Current.Find("hunter.aim").iconResource,Persistent=true});
                if (skills.SolitaryActive)
                    result.Add(new Entry{Id="solitary",Icon=SkillCatalog.Current.Find("hunter.solitary-hunt").iconResource,Persistent=true});
                // Add skips timers that are zero or below, so these entries appear only while
                // their timer is running.
                Add("mana-shield",SkillCatalog.Current.Data.mage.shieldStatusIcon,skills.ManaShieldRemaining);
                Add("longshot",SkillCatalog.Current.Find("hunter.longshot").iconResource,skills.LongshotRemaining);
                // The "0.#" format keeps at most one decimal: 12.34 shows as "12.3" and 5.0 shows
                // as "5".
                if (skills.Shield > 0) Add("shield",presentation.shieldStatusIcon,skills.ShieldRemaining,false,skills.Shield.ToString("0.#"));
                // Rage is added directly rather than through Add because it is a Resource that
                // also carries a timer, and Add cannot set Resource.
                if (skills.Rage > 0) result.Add(new Entry{Id="rage",Icon=presentation.rageStatusIcon,Resource=true,Remaining=skills.RageRemaining,Value=skills.Rage.ToString("0")});
                Add("rush",SkillCatalog.Current.Find("warrior.rush").iconResource,skills.RushRemaining);
                Add("storm",SkillCatalog.Current.Find("warrior.blade-storm").iconResource,skills.StormRemaining);
                Add("last-stand",SkillCatalog.Current.Find("warrior.last-stand").iconResource,skills.LastStandRemaining);
            }
            if (control) {
                for (int i=0;i<6;i++) {
                    var kind=(BlessingKind)i; float magnitude=control.BlessingValue(kind);
                    // Six blessing kinds are read by index, so blessingStatusIcons needs at least
                    // six entries. Haste is shown as a percentage, so 0.25 becomes "25%". The
                    // others show the raw magnitude, such as "1.5".
                    if (magnitude>0) Add("blessing-"+i,SkillCatalog.Current.Data.priest.blessingStatusIcons[i],control.BlessingRemaining(kind),false,kind==BlessingKind.Haste?(magnitude*100).ToString("0.##")+"%":magnitude.ToString("0.##"));
                }
                // Taunt is shown only while a taunt target is set, even if TauntRemaining is still
                // positive.
                if (control.TauntTarget) Add("taunt",presentation.tauntStatusIcon,control.TauntRemaining,true);
                Add("stun",presentation.stunStatusIcon,control.StunRemaining,true);
                Add("root",SkillCatalog.Current.Find("hunter.bear-trap").iconResource,control.RootRemaining,true);
                Add("bleed","Skills/Hunter/bleed",control.BleedRemaining,true);
                // Stacking effects are Persistent and have no timer, so their tooltip shows only
                // the stack count.
                if (control.PoisonStacks > 0) result.Add(new Entry{Id="poison",Icon="Skills/Hunter/poison",Negative=true,Persistent=true,Value=control.PoisonStacks.ToString()});
                if (control.BurnStacks > 0) result.Add(new Entry{Id="burn",Icon=SkillCatalog.Current.Data.mage.burnStatusIcon,Negative=true,Persistent=true,Value=control.BurnStacks.ToString()});
                if (control.FrostStacks > 0) result.Add(new Entry{Id="frost",Icon=SkillCatalog.Current.Data.mage.frostStatusIcon,Negative=true,Persistent=true,Value=control.FrostStacks.ToString()});
                if (control.Slow > 0) result.Add(new Entry{Id="slow",Icon=SkillCatalog.Current.Find("hunter.arrow-rain").iconResource,Negative=true,Persistent=true});
            }
            return result;

            // Captures result, so entries keep the order in which they are added. An entry whose
            // timer is zero or less is never added.
            void Add(string id, string icon, float remaining, bool negative = false, string count = null)
            {
                if (remaining <= 0) return;
                result.Add(new Entry { Id = id, Icon = icon, Remaining = remaining, Negative = negative, Value = count });
            }
        }
        /// <summary>
        /// Each side gets half of the bar width minus the gap. Positive entries start at bar.x and
        /// negative ones at center plus half a gap, one gap below the bar. Example: width 200 and
        /// gap 4 give half = 98, and the negative side starts at center.x + 2.
        /// </summary>
        public static Rect IconRect(Rect bar,bool negative,int index,float size,float gap)
        { float half=(bar.width-gap)*.5f; return StaggeredIconLayout.At(new Rect(negative?bar.center.x+gap*.5f:bar.x,bar.yMax+gap,half,0),index,size,gap,negative); }
        /// <summary>
        /// Centers the row above the bar. Example: count 2, size 32 and gap 4 give a total width of
        /// 68, so icon 0 sits at center − 34 and icon 1 at center + 2, with y = bar.y − 36.
        /// </summary>
        public static Rect ResourceIconRect(Rect bar,int index,int count,float size,float gap)
        { return new Rect(bar.center.x-(count*size+(count-1)*gap)*.5f+index*(size+gap),bar.y-size-gap,size,size); }
        public static bool HasResources(NetworkSkills skills) { return skills && (skills.MaxMana>0||skills.Rage>0); }
        public static string DrawResourceStrip(Rect area,NetworkSkills skills,Vector2 pointer)
        {
            if (Event.current.type!=EventType.Repaint) return "";
            // Control is passed as null, so only entries from skills are collected, and the filter
            // keeps only resources.
            var entries=Collect(skills,null).Where(entry=>entry.Resource).ToArray();
            float size=UiTuning.Current.combatHud.resourceIconSize,gap=6;
            string help=""; var old=GUI.color; GUI.color=Color.white;
            for (int i=0;i<entries.Length;i++)
            {
                var rect=new Rect(area.center.x-(entries.Length*size+(entries.Length-1)*gap)*.5f+i*(size+gap),area.y,size,size);
                DrawEntry(rect,entries[i]);
                // Help is overwritten on each hit, so if icons overlap the last one drawn supplies
                // the tooltip.
                if (StaggeredIconLayout.Contains(rect,pointer)) help=Description(entries[i]);
            }
            GUI.color=old;
            return help;
        }
        public static string DrawHudStrip(Rect area,NetworkSkills skills,NetworkControl control,Vector2 pointer)
        {
            if (Event.current.type!=EventType.Repaint) return "";
            var entries=Collect(skills,control).Where(entry=>!entry.Resource).ToArray();
            string help="";
            var tuning=UiTuning.Current.combatHud; var old=GUI.color; GUI.color=Color.white;
            // Beneficial icons fill from the left edge and move right. Negative icons fill from
            // area.xMax and move left, so the two groups grow toward the middle.
            foreach (bool negative in new[]{false,true})
            {
                var group=entries.Where(entry=>entry.Negative==negative).ToArray();
                if (group.Length==0) continue;
                float half=(area.width-tuning.statusGap)*.5f;
                // Crowded groups shrink the gap and then the icon size. Example: width 204 with
                // statusGap 4 gives half = 100. With 5 icons the gap is min(4, 10) = 4 and the
                // size is min(statusIconSize, (100 − 16) / 5 = 16.8).
                float gap=Mathf.Min(tuning.statusGap,half/(group.Length*2));
                float size=Mathf.Min(tuning.statusIconSize,(half-(group.Length-1)*gap)/group.Length);
                for (int index=0;index<group.Length;index++)
                {
                    var rect=new Rect(negative?area.xMax-size-index*(size+gap):area.x+index*(size+gap),area.y,size,size);
                    DrawEntry(rect,group[index]);
                    if (StaggeredIconLayout.Contains(rect,pointer)) help=Description(group[index]);
                }
            }
            GUI.color=old;
            return help;
        }
        public static string Description(Entry entry)
        {
            if (entry.Id=="mana") return "法术力 · 资源\n当前："+entry.Value+" / "+entry.Maximum;
            if (entry.Id=="rage") return "怒气 · 资源\n当前："+entry.Value+"\n剩余 "+entry.Remaining.ToString("0.0")+" 秒";
            // The surge text changes when the Value string equals Maximum written as text, which
            // means the counter is full.
            if (entry.Id=="surge") return "动作如潮 · 攻击计数\n层数："+entry.Value+" / "+entry.Maximum+(entry.Value==entry.Maximum.ToString()?"\n下一次攻击追加一次。":"\n达到所需层数后，下一次攻击追加一次。");
            // Substring(9) drops the nine-character "blessing-" prefix, so the name table must
            // follow the BlessingKind index order 0 to 5.
            if (entry.Id.StartsWith("blessing-")) { string[] names={"魅力祝福","力量祝福","迅捷祝福","智慧祝福","神界加速","庇护圣所"}; int kind=int.Parse(entry.Id.Substring(9)); return names[kind]+" · 增益效果\n加成："+entry.Value+"\n剩余 "+entry.Remaining.ToString("0.0")+" 秒"; }
            // Unknown ids fall back to showing the raw Id as the name.
            string name=entry.Id=="prayer"?"祈祷":entry.Id=="beacon"?"希望信标":entry.Id=="mana-shield"?"法力护盾":entry.Id=="burn"?"灼烧":entry.Id=="frost"?"冰霜":entry.Id=="shield"?"护盾":entry.Id=="rage"?"怒气":entry.Id=="rush"?"奔袭":entry.Id=="storm"?"剑刃风暴":entry.Id=="last-stand"?"战到最后":entry.Id=="taunt"?"嘲讽":entry.Id=="stun"?"眩晕":entry.Id=="root"?"禁锢":entry.Id=="bleed"?"流血":entry.Id=="poison"?"中毒":entry.Id=="slow"?"减速":entry.Id=="aim"?"瞄准":entry.Id=="solitary"?"独自狩猎":entry.Id=="longshot"?"超距射击":entry.Id;
            string tone=entry.Negative?"负面效果":"增益效果";
            string result=name+" · "+tone+(entry.Persistent?"":"\n剩余 "+entry.Remaining.ToString("0.0")+" 秒");
            // Shield entries label their Value as an amount. Every other entry labels it as a
            // stack count.
            if (!string.IsNullOrEmpty(entry.Value)) result+="\n"+(entry.Id=="shield"?"护盾量：":"层数：")+entry.Value;
            return result;
        }
        public static void Draw(Rect bar,NetworkSkills skills,NetworkControl control) => DrawEntries(bar,Collect(skills,control));
        public static void DrawEntries(Rect bar,IEnumerable<Entry> entries)
        {
            if (Event.current.type != EventType.Repaint) return;
            var presentation = SkillCatalog.Current.Data.presentation;
            var previousColor = GUI.color;
            // Resources, beneficial entries and negative entries each keep their own index, so
            // each group is laid out from zero.
            GUI.color = Color.white; int beneficial = 0, harmful = 0, resource = 0; var visible=entries.ToArray();
            int resourceCount=visible.Count(e=>e.Resource);
            foreach (var status in visible)
            {
                Rect rect = status.Resource?ResourceIconRect(bar,resource++,resourceCount,presentation.statusIconSize,presentation.statusGap):IconRect(bar,status.Negative,status.Negative?harmful++:beneficial++,presentation.statusIconSize,presentation.statusGap);
                DrawEntry(rect,status);
                // Unlike the strip methods, this stores the hovered tooltip in VisibleHelp so that
                // DrawTooltip can show it later in the frame.
                if (StaggeredIconLayout.Contains(rect,IconHover.ScreenPointer)) VisibleHelp=Description(status);
            }
            GUI.color = previousColor;
        }
        private static void DrawEntry(Rect rect,Entry status)
        {
            // When the icon texture is missing, the frame and count are still drawn in an empty
            // square.
            var texture = SkillUi.Icon(status.Icon);
            if (texture) GUI.DrawTexture(rect, texture, ScaleMode.ScaleToFit, true);
            SkillUi.DrawFrame(rect);
            // Only resources and the surge, poison, burn and frost entries show Value on the icon.
            // The shield amount and blessing amounts appear only in the tooltip.
            if (status.Resource||status.Id=="surge"||status.Id=="poison"||status.Id=="burn"||status.Id=="frost") {
                if(countStyle==null)countStyle=new GUIStyle(GUI.skin.label){font=CharacterUi.Font,fontSize=UiTuning.Current.hudSmall,fontStyle=FontStyle.Bold,alignment=TextAnchor.LowerRight,padding=new RectOffset(0,2,0,0)};
                // The label is a 17-pixel strip along the bottom of the icon, aligned to the lower
                // right.
                GUI.Label(new Rect(rect.x,rect.yMax-17,rect.width,17),status.Value,countStyle);
            }
        }
    }
}

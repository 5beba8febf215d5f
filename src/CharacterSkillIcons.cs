/*
 * Draws a character sheet's skill panel as two scrollable icon grids and a fixed four-slot action
 * bar, and reports the help text for whatever the pointer is over. The first grid shows owned
 * skills of the passive type and the second shows reserve skills. Draw passes one hover string
 * through both Icons calls and then the action loop, so a later match replaces an earlier one and
 * the action bar is checked last. Icon positions come from StaggeredIconLayout through IconRect
 * and ReserveIconRect, and action slots are scaled copies of CombatHud's slot layout.
 */
using System;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    public static class CharacterSkillIcons
    {
        /// <summary>
        /// The layout widths used by IconRect and ReserveIconRect (427 and 411) are narrower than
        /// these viewports (450 and 434), so the scroll content is never wider than its viewport.
        /// </summary>
        public static readonly Rect Viewport = new Rect(42f, 548f, 450f, 149f);
        public static readonly Rect ReserveViewport = new Rect(518f, 548f, 434f, 149f);
        /// <summary>
        /// The area width (411) and icon size (68) must match the values passed to Icons for the
        /// reserve list, or the scroll height will not match where icons are placed.
        /// </summary>
        public static Rect ReserveIconRect(int index)
        { return StaggeredIconLayout.At(new Rect(0f, 0f, 411f, 149f), index, 68f, 4f, true); }
        public static Rect IconRect(int index) { return StaggeredIconLayout.At(new Rect(0f, 0f, 427f, 149f), index, 72f, 4f, false); }
        /// <summary>
        /// Draws the read-only sheet's passive skills, reserve active skills and action bar in the
        /// panel's design space, and returns the help of the icon under the pointer, or "". The
        /// two icon lists scroll inside their viewports; the action bar does not scroll.
        /// </summary>
        public static string Draw(RoomMember owner, DerivedStats stats, CharacterBalanceData data, Vector2 pointer,
            ref Vector2 skillScroll, ref Vector2 reserveScroll)
        {
            // Keeps owned skills whose catalog type equals the passive type string, in OwnedSkills
            // order.
            var passive = owner.OwnedSkills.Where(id => SkillCatalog.Current.Find(id).type == "被动").ToArray();
            string hover = Icons(owner, passive, Viewport, 427f, 72f, IconRect, pointer, ref skillScroll, "");
            // The earlier hover is passed in, so a reserve icon under the pointer replaces a
            // passive hit, and no reserve hit keeps the earlier value.
            hover = Icons(owner, owner.ReserveSkills, ReserveViewport, 411f, 68f, ReserveIconRect, pointer, ref reserveScroll, hover);
            var skills = owner.GetComponent<NetworkSkills>(); var player = owner.GetComponent<NetworkPlayer>();
            for (int position = 0; position < 4; position++)
            {
                var rect = ActionRect(position);
                string help = CombatHud.DrawActionSlot(owner, skills, player, rect, position);
                // The action bar is outside any scroll view, so the pointer is tested in panel
                // space without conversion.
                if (StaggeredIconLayout.Contains(rect, pointer)) hover = help;
            }
            return hover;
        }
        /// <summary>
        /// The content is as wide as the layout area and at least as tall as the viewport. Icons
        /// scrolled out of the viewport do not react to the pointer.
        /// </summary>
        static string Icons(RoomMember owner, string[] ids, Rect viewport, float width, float size,
            Func<int, Rect> layout, Vector2 pointer, ref Vector2 scroll, string hover)
        {
            // The content height is at least the viewport height. For example, a layout height of
            // 100 still gives 149, so a short list does not scroll.
            scroll = GUI.BeginScrollView(viewport, scroll, new Rect(0f, 0f, width,
                Mathf.Max(viewport.height, StaggeredIconLayout.Height(ids.Length, width, size, 4f))));
            // Converts the panel-space pointer to content space. For example, pointer (100,600)
            // with viewport origin (42,548) and scroll (0,30) gives local (58,82).
            var local = pointer - viewport.position + scroll;
            // The finally block pairs EndScrollView with BeginScrollView even if drawing throws,
            // which keeps the GUI clip stack balanced.
            try
            {
                for (int index = 0; index < ids.Length; index++)
                {
                    var definition = SkillCatalog.Current.Find(ids[index]);
                    var rect = layout(index);
                    SkillUi.DrawIcon(rect, definition, false, owner.SkillLevel(definition.id));
                    // Icons scrolled out of view can still match the local point, so the raw
                    // pointer must also lie inside the viewport.
                    if (viewport.Contains(pointer) && StaggeredIconLayout.Contains(rect, local))
                        hover = SkillHelp(owner, definition);
                }
            }
            finally { GUI.EndScrollView(); }
            return hover;
        }
        public static string SkillHelp(RoomMember owner, SkillDefinition skill)
        {
            // The slot is the skill's index in the equipped active list, or -1 when it is not
            // equipped.
            int rank = owner.SkillLevel(skill.id); var netSkills = owner.GetComponent<NetworkSkills>(); int slot = Array.IndexOf(netSkills.ActiveSkills, skill.id);
            // Only active-type skills get a suffix: a reserve label when unequipped, otherwise the
            // label of the key bound to that slot.
            var slotText = skill.type == "主动" ? slot < 0 ? " · 备用" : " · " + SkillInput.Label(ActionBarBindings.KeyFor(slot)) : "";
            var text = skill.name + " · " + skill.type + " · " + rank + " 级" + slotText + "\n" + SkillUi.Description(skill, rank, false, owner);
            // A skill spent for the round takes precedence over any remaining cooldown.
            if (netSkills.Spent(skill.id)) text += "\n本局已使用"; else if (netSkills.Remaining(skill.id) > 0f) text += "\n冷却剩余 " + netSkills.Remaining(skill.id).ToString("0.0") + " 秒";
            if (skill.id == "warrior.attack-surge") text += "\n攻击计数 " + netSkills.SurgeCount + " / " + skill.Number("attacksRequired", rank).ToString("0");
            return text;
        }
        public static Rect ActionRect(int position)
        {
            // HUD slot 1, laid out at 1280×800, is the reference that the other slots are measured
            // from.
            Rect rect = CombatHud.ActionRect(position, 1280f, 800f), first = CombatHud.ActionRect(1, 1280f, 800f);
            // Each slot's offset from slot 1 is scaled by 68/84 and anchored at (1020,540) as a
            // 68-unit square. For example, a HUD offset of (-84,0) becomes (-68,0).
            return new Rect(new Vector2(1020f, 540f) + (rect.position - first.position) * (68f / 84f), Vector2.one * 68f);
        }
        /// <summary>
        /// Returns the first slot whose rect contains the panel-space point, or -1.
        /// </summary>
        public static int HitAction(Vector2 point) { for (int index = 0; index < 4; index++) if (StaggeredIconLayout.Contains(ActionRect(index), point)) return index; return -1; }
    }
}

/*
 * Supplies the IMGUI helpers that draw profession buttons, skill icons and skill frames, and
 * builds the tooltip text for skills. Icons load through Resources once per path and stay in
 * static dictionaries. Grayscale icon variants and diamond-shaped frame textures are generated on
 * first request and cached by key, so later draws reuse them. DrawIcon picks the normal or
 * grayscale icon and then overlays a frame whose tier comes from FrameTier. Description reads
 * skill numbers at the current and next level, shows "old → new" where they differ, and appends
 * mana, one-use and cooldown notes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    public static class SkillUi
    {
        /// <summary>
        /// Maps each of the four known profession names to a Resources path. Any other value,
        /// including null, falls to the discard arm and yields null, which callers read as "no
        /// icon".
        /// </summary>
        public static string ProfessionIconResource(string profession) => profession switch
        {
            "战士" => "Skills/Classes/warrior",
            "猎人" => "Skills/Classes/hunter",
            "法师" => "Skills/Classes/mage",
            "牧师" => "Skills/Classes/priest",
            _ => null
        };

        /// <summary>
        /// The null check stops Icon from being called with a null path, which would throw when
        /// used as a dictionary key.
        /// </summary>
        public static Texture2D ProfessionIcon(string profession)
        {
            string resource = ProfessionIconResource(profession);
            return resource == null ? null : Icon(resource);
        }

        public static bool DrawProfessionButton(Rect rect, string profession, bool selected, GUIStyle style)
        {
            Texture2D icon = ProfessionIcon(profession);
            // With an icon, the button uses a copy of the style, so the caller's style is not
            // changed. The copy is left-aligned with 52 left padding, so the label starts after
            // the 34-wide icon drawn at x+7 (ending at 41), leaving a gap.
            GUIStyle content = icon == null ? style : new GUIStyle(style) { alignment = TextAnchor.MiddleLeft, padding = new RectOffset(52, style.padding.right, style.padding.top, style.padding.bottom) };
            // The button is drawn before the icon, so the icon and its frame appear on top of it.
            bool clicked = UiTheme.DrawButton(rect, (selected ? "✓ " : "") + profession, content);
            if (icon != null)
            {
                // Centres a 34×34 square vertically. For example, a rect 50 high puts the icon 8
                // below its top.
                var iconRect = new Rect(rect.x + 7, rect.y + (rect.height - 34) / 2f, 34, 34);
                GUI.DrawTexture(iconRect, icon, ScaleMode.ScaleToFit, true);
                DrawFrame(iconRect);
            }
            return clicked;
        }

        /// <summary>
        /// Keyed by resource path. Failed loads are stored as null too, so a missing resource is
        /// not looked up again.
        /// </summary>
        static readonly Dictionary<string, Texture2D> icons = new();
        /// <summary>
        /// Keyed by tier name plus an optional "-disabled" suffix. Each entry is built once by
        /// DrawFrame.
        /// </summary>
        static readonly Dictionary<string, Texture2D> borders = new();
        /// <summary>
        /// Keyed by the skill's iconResource and filled by DisabledIcon.
        /// </summary>
        static readonly Dictionary<string, Texture2D> disabledIcons = new();

        /// <summary>
        /// Produces a 128×128 grayscale copy whatever the source size. Graphics.Blit scales the
        /// source onto a temporary render texture, and ReadPixels copies it back into a CPU
        /// texture. A missing source returns null without caching, so the lookup repeats on later
        /// calls.
        /// </summary>
        static Texture2D DisabledIcon(SkillDefinition skill)
        {
            if (disabledIcons.TryGetValue(skill.iconResource, out Texture2D cached)) return cached;
            Texture2D source = Icon(skill);
            if (source == null) return null;
            const int size = 128;
            // Saves the active render texture so the finally block can restore it for other
            // drawing code.
            RenderTexture old = RenderTexture.active;
            RenderTexture target = RenderTexture.GetTemporary(size, size, 0, RenderTextureFormat.ARGB32);
            try
            {
                Graphics.Blit(source, target);
                // ReadPixels reads from the active render texture, so the target must be made
                // active before the read below.
                RenderTexture.active = target;
                var result = new Texture2D(size, size, TextureFormat.RGBA32, false);
                result.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                Color[] pixels = result.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    // Replaces each colour with its luminance and keeps the original alpha, so
                    // transparent edges stay transparent.
                    float gray = pixels[i].grayscale;
                    pixels[i] = new Color(gray, gray, gray, pixels[i].a);
                }
                result.SetPixels(pixels);
                // Uploads to the GPU without mipmaps and marks the texture no longer readable,
                // dropping its CPU copy. The cached texture cannot be read back with GetPixels
                // afterwards.
                result.Apply(false, true);
                disabledIcons[skill.iconResource] = result;
                return result;
            }
            finally
            {
                // Runs even if the copy throws, so the active target is always restored and the
                // temporary texture is always returned to the pool.
                RenderTexture.active = old;
                RenderTexture.ReleaseTemporary(target);
            }
        }

        public static Texture2D Icon(SkillDefinition skill) => Icon(skill.iconResource);
        public static Texture2D Icon(string path)
        {
            // Loads at most once per path and caches whatever Resources.Load returns, null
            // included.
            if (!icons.TryGetValue(path, out var icon)) icons[path] = icon = Resources.Load<Texture2D>(path);
            return icon;
        }

        public static void DrawIcon(Rect rect, SkillDefinition skill, bool disabled = false, int level = 1, Rect? exclusion = null)
        {
            // A disabled skill uses the grayscale variant. If no icon exists, only the frame is
            // drawn.
            Texture2D icon = disabled ? DisabledIcon(skill) : Icon(skill);
            if (icon != null)
            {
                if (exclusion != null) UiTheme.TextureOutside(rect, icon, exclusion.Value);
                else GUI.DrawTexture(rect, icon, ScaleMode.ScaleToFit, true);
            }
            // The frame is drawn even when no icon was found, so an empty slot still shows its
            // border.
            DrawFrame(rect, FrameTier(skill, level), disabled, exclusion);
        }

        /// <summary>
        /// Single-level skills always get the prismatic frame. Otherwise level 3 or more gives
        /// prismatic, level 2 gives gold, and anything lower, including 0, gives silver. For
        /// example, a three-level skill at level 2 gets gold.
        /// </summary>
        public static string FrameTier(SkillDefinition skill, int level) => skill.MaxLevel == 1 || level >= 3
            ? "prismatic" : level == 2 ? "gold" : "silver";

        /// <summary>
        /// Uses the "neutral" tier, which none of the named branches below match, so it gets the
        /// teal-to-gold vertical gradient.
        /// </summary>
        public static void DrawFrame(Rect rect, Rect? exclusion = null) => DrawFrame(rect, "neutral", false, exclusion);

        public static void DrawFrame(Rect rect, string tier, bool disabled, Rect? exclusion = null)
        {
            // Each tier and disabled combination is built once. After a key is cached, later
            // changes to UiTuning.Current.skillFrames do not reach it.
            string key = tier + (disabled ? "-disabled" : "");
            if (!borders.TryGetValue(key, out var border))
            {
                border = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                var f = UiTuning.Current.skillFrames;
                var pixels = new Color[128 * 128];
                for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
                {
                    // d is the Manhattan distance from the texture centre, so equal-d points form
                    // a diamond. Alpha is 1 on the d = 61 ring and falls by 1 per unit away from
                    // it. With thickness 2, d = 62.5 gives 0.5 and d = 63 gives 0.
                    float d = Mathf.Abs(x - 63.5f) + Mathf.Abs(y - 63.5f);
                    float alpha = Mathf.Clamp01(f.thickness - Mathf.Abs(d - 61f));
                    Color color;
                    if (tier == "prismatic")
                    {
                        // Atan2 gives the angle from -π to π. Dividing by 2π, adding 1 and
                        // wrapping maps it to [0, 1), which is then scaled by the palette length.
                        // With 4 colours, step 2.5 blends halfway between colours 2 and 3. The
                        // modulo wraps the last colour back to the first, so the ring has no seam.
                        float step = Mathf.Repeat(Mathf.Atan2(y - 63.5f, x - 63.5f) / (Mathf.PI * 2) + 1, 1) * f.Prismatic.Length;
                        int i = Mathf.FloorToInt(step); color = Color.Lerp(f.Prismatic[i], f.Prismatic[(i + 1) % f.Prismatic.Length], step - i);
                    }
                    else color = tier == "silver" ? f.Silver : tier == "gold" ? f.Gold : Color.Lerp(UiTheme.Teal, UiTheme.Gold, y / 127f);
                    // Disabled frames use the luminance of the tier colour. Alpha is assigned just
                    // after, so the ring shape is unchanged.
                    if (disabled) color = new Color(color.grayscale, color.grayscale, color.grayscale);
                    color.a = alpha;
                    pixels[y * 128 + x] = color;
                }
                border.SetPixels(pixels); border.Apply(false, true); borders[key] = border;
            }
            // When an exclusion rect is given, drawing goes through UiTheme.TextureOutside and
            // returns, skipping the plain draw.
            if (exclusion != null) { UiTheme.TextureOutside(rect, border, exclusion.Value); return; }
            GUI.DrawTexture(rect, border, ScaleMode.ScaleToFit, true);
        }

        /// <summary>
        /// Forwards to CombatHud with the current screen size, so slot hit tests follow resolution
        /// changes.
        /// </summary>
        public static int HitSlot(Vector2 mouse) => CombatHud.HitSkill(mouse, Screen.width, Screen.height);

        /// <summary>
        /// The preview level is the current level plus one when offer is set, otherwise the current
        /// level, clamped to 1 through MaxLevel. For example, current 0 with an offer previews
        /// level 1, and current 3 of max 3 stays at 3, so no arrows appear.
        /// </summary>
        public static string Description(SkillDefinition skill, int currentLevel, bool offer = true, RoomMember owner = null)
        {
            int next = Mathf.Clamp(currentLevel + (offer ? 1 : 0), 1, skill.MaxLevel);
            // Formats with up to two decimals. It shows "current → next" only when the skill is
            // owned and the value changes. For example, a shield of 20 at level 1 and 30 at level
            // 2 gives "20 → 30" when offering from level 1.
            string Value(string key)
            {
                string n = skill.Number(key, next).ToString("0.##");
                return currentLevel <= 0 || skill.Number(key, currentLevel) == skill.Number(key, next) ? n : skill.Number(key, currentLevel).ToString("0.##") + " → " + n;
            }
            // Same rule as Value, but the fraction is scaled to a percentage with one decimal. For
            // example, 0.125 becomes "12.5%".
            string Percent(string key)
            {
                string n = (skill.Number(key, next) * 100).ToString("0.#") + "%";
                return currentLevel <= 0 || skill.Number(key, currentLevel) == skill.Number(key, next) ? n : (skill.Number(key, currentLevel) * 100).ToString("0.#") + "% → " + n;
            }
            // Text is chosen by implementationId, and unknown ids fall back to skill.effect. A few
            // entries read flag numbers (unlimitedRange, interruptible, blockDebuffs) as on when
            // above 0. They phrase the change between levels themselves instead of going through
            // Value.
            string text = skill.implementationId switch
            {
                "warrior.shield-wall" => "护盾 " + Value("shield") + "，持续 " + Value("duration") + " 秒。\n可叠加，先消耗最早到期的一层。",
                "warrior.armor" => "护甲 +" + Value("armor") + "。",
                "warrior.whirlwind-slash" => "自身半径 " + Value("radius") + " 内所有敌人受到攻击力 ×" + Value("attackMultiplier") + " 物理伤害。",
                "warrior.spear-throw" => "朝鼠标方向直线投掷 " + Value("range") + "，命中首个敌人。\n物理伤害：力量 ×" + Value("strengthMultiplier") + " +" + Value("strengthBonus") + "；可暴击，墙体阻挡。弹速 " + Value("projectileSpeed") + "。",
                "warrior.rage" => "受到攻击伤害且掉血时怒气 +" + Value("ragePerHit") + "；每点怒气攻击力 +" + Value("attackPerRage") + "。\n" + Value("timeout") + " 秒未造成攻击伤害则清零。",
                "warrior.bloodthirst" => "攻击伤害吸血：目标实际损失生命 ×" + Value("lifeSteal") + "。\n范围 " + (skill.Number("unlimitedRange", next) > 0 ? currentLevel > 0 && skill.Number("unlimitedRange", currentLevel) == 0 ? skill.Number("range", currentLevel).ToString("0.##") + " → 任意" : "任意" : Value("range")) + "；自疗产生仇恨。",
                "warrior.weapon-mastery" => "力量 +" + Value("strength") + "。",
                "warrior.body-training" => "体质 +" + Value("constitution") + "。\n同时增加等量生命上限差额的当前生命。",
                "warrior.taunt" => "指向性，距离 " + Value("range") + "，墙体阻挡。\n嘲讽 " + Value("duration") + " 秒，攻击自动瞄准你。自身 " + Value("threatRange") + " 范围内所有无遮挡敌方NPC额外仇恨 " + Value("threat") + " ×仇恨系数；仅选中目标受嘲讽控制。",
                "warrior.precision-strike" => "弓箭普攻和掷矛改为指向性并追踪，范围攻击保留范围。\n暴击率 +" + Percent("criticalChance") + "。",
                "warrior.rush" => "获得怒气后若怒气 >" + Value("rageThreshold") + "，移速加成 " + Percent("moveSpeed") + "，持续 " + Value("duration") + " 秒。\n怒气清零不取消已有加速。",
                "warrior.shield-bash" => "半径 " + Value("radius") + "、" + Value("angle") + "°扇形。\n物理伤害：力量 ×" + Value("strengthMultiplier") + " + 剩余护盾总量；不消耗护盾。\n眩晕 " + Value("stun") + " 秒。",
                "warrior.blade-storm" => "旋风斩 " + Value("duration") + " 秒内打击 " + Value("hits") + " 次，每次沿用旋风斩等级伤害并视为攻击，可暴击和吸血。\n期间不能普攻；" + (skill.Number("interruptible", next) > 0 ? "眩晕或击退会中断。" : currentLevel > 0 && skill.Number("interruptible", currentLevel) > 0 ? "眩晕/击退中断 → 控制不中断（仍受控制影响）。" : "控制不中断（仍受控制影响）。"),
                "warrior.attack-surge" => "先发动 " + Value("attacksRequired") + " 次攻击，下次攻击在 " + Value("extraDelay") + " 秒后追加一次相同攻击。\n挥空计数、范围动作只计一次，追加攻击不计数。",
                "warrior.last-stand" => "致命伤害发生时生命保留 " + Value("survivalHealth") + "，随后 " + Value("duration") + " 秒免疫伤害。\n每轮战斗可触发一次；同轮复活不恢复次数。",
                "priest.prayer" => "法术力上限 +" + Value("maxMana") + "；站定且冷却结束时获得祈祷状态，每 " + Value("intervalNumerator") + "÷（魅力＋12）秒回复 " + Value("manaRestore") + "。\n首次等满间隔；本次祈祷实际回过蓝后，移动失去状态才开始冷却。短停、满法空结算或其他来源回蓝不取得资格；冷却中走停或冲刺不重置。",
                "priest.divine-grace" => "魔抗 +" + Value("magicDefense") + "。",
                "priest.healing-touch" => "自动治疗 " + Value("range") + " 范围内当前生命最低的其他受伤友方（含友方召唤物，不含自己）。\n回复 " + Value("healing") + "＋魅力×" + Value("charismaMultiplier") + "；追踪弹道 " + Value("projectileSpeed") + " U/s，墙体阻挡。",
                "priest.protection" => "对 " + Value("range") + " 内友方（含自己）施加魅力 +" + Value("charisma") + "，持续 " + Value("duration") + " 秒。\n墙体阻挡；同项取最高，独立计时。",
                "priest.strength-blessing" => "善恶庇护额外给予攻击力 +" + Value("attack") + "，沿用庇护持续时间。",
                "priest.agility-blessing" => "善恶庇护额外给予敏捷 +" + Value("agility") + "，沿用庇护持续时间。",
                "priest.wisdom-blessing" => "善恶庇护额外给予智力 +" + Value("intelligence") + "，沿用庇护持续时间。",
                "priest.divine-haste" => "善恶庇护额外给予攻击速度 +" + Percent("attackSpeed") + "，沿用庇护持续时间。",
                "priest.healing-wave" => "自身中心半径 " + Value("radius") + " 扩散光波，友方含自己各回复 " + Value("healing") + "＋魅力×" + Value("charismaMultiplier") + " 生命。\n速度 " + Value("projectileSpeed") + " U/s，墙体阻挡。",
                "priest.holy-infusion" => "瞬间为 " + Value("range") + " 内1友方（含自己）回复 " + Value("healing") + "＋魅力×" + Value("charismaMultiplier") + " 生命；可隔墙选择。",
                "priest.divine-smite" => "自动打击 " + Value("range") + " 内本轮对全队伤害仇恨最高的敌人。\n魔法伤害 " + Value("damage") + "＋魅力×" + Value("charismaMultiplier") + "；弹速 " + Value("projectileSpeed") + " U/s，墙体阻挡。无伤害仇恨待命。",
                "priest.cleanse" => "移除 " + Value("range") + " 内1友方（含自己）全部负面效果。\n墙体阻挡；不附加免疫，眩晕时不可施放。",
                "priest.holy-nova" => "自身中心半径 " + Value("radius") + " 扩散光波，友方治疗/敌方魔法伤害各 " + Value("healing") + "＋魅力×" + Value("charismaMultiplier") + "。\n每单位一次；速度 " + Value("projectileSpeed") + " U/s，墙体阻挡。",
                "priest.sanctuary" => "距离 " + Value("range") + " 内放置半径 " + Value("radius") + " 的固定区域，持续 " + Value("duration") + " 秒。\n每 " + Value("tickSeconds") + " 秒为友方回复 " + Value("healing") + "＋魅力×" + Value("charismaMultiplier") + "；首跳等满间隔。\n区域内魔法固定减伤 +" + Value("magicReduction") + "，离开解除；可跨墙选择和治疗。",
                "priest.hope-beacon" => "治疗生效前，受疗单位生命严格低于 " + Percent("healthThreshold") + " 时，本次生命治疗 ×" + Value("healingMultiplier") + "；每次/每跳重新判断，移动和冲刺不限。\n包含跨职业治疗和吸血；法术力回复、复活/属性增长补血不算治疗。",
                "hunter.aim" => "连续 " + Value("stationarySeconds") + " 秒未移动，感知 +" + Value("perception") + "；移动失去加成时开始冷却。",
                "hunter.shuttle" => "冲刺基础冷却减少 " + Value("dashReduction") + " 秒，再乘敏捷倍率。被动就绪时成功冲刺后刷新冲刺冷却。",
                "hunter.run-and-gun" => "冲刺开始时对武器射程内最近合法敌人额外普攻一次，不占正常普攻间隔；无目标不消耗冷却。",
                "hunter.precision-shooting" => "远程非指向性攻击变为指向性并追踪；远程攻击暴击率 +" + Percent("criticalChance") + "。",
                "hunter.longshot" => "持续 " + Value("duration") + " 秒，远程普攻锁定追踪、抛物线跨墙，射程 +" + Value("rangeBonus") + "；附加水平累计飞行路径 ×" + Value("damagePerDistance") + " 伤害，随原攻击暴击，发射时固定强化。弓弩可被其他敌人截住，魔法书/水晶球仅命中选中目标。",
                "hunter.solitary-hunt" => "范围 " + Value("radius") + " 内没有其他存活单位时，攻击力 +" + Value("attack") + "。友方、召唤物和墙后单位也计入。",
                "hunter.keen-eye" => "感知 +" + Value("perception") + "。",
                "hunter.pursuit" => "敏捷 +" + Value("agility") + "。",
                "hunter.cloud-arrow" => "直线 " + Value("range") + "，弹速 " + Value("projectileSpeed") + "，总宽 " + Value("width") + "。穿透敌人，每单位一次攻击力 ×" + Value("attackMultiplier") + " 物理伤害，墙体阻挡。",
                "hunter.arrow-rain" => "距离 " + Value("range") + " 内半径 " + Value("radius") + " 区域持续 " + Value("duration") + " 秒，每 " + Value("tickSeconds") + " 秒造成 " + Value("damage") + " + 释放时攻击力 ×" + Value("attackMultiplier") + " 物理技能伤害，共4次，不暴击、不视为攻击。区内减速 " + Percent("slow") + "，受抗性影响后独立乘算，离开解除；可隔墙。",
                "hunter.heavy-bolt" => "距离 " + Value("range") + "，追踪弹速 " + Value("projectileSpeed") + "；物理伤害 " + Value("damage") + "，以 " + Value("knockbackSpeed") + " 速度击退 " + Value("knockback") + "；撞墙眩晕 " + Value("stun") + " 秒。",
                "hunter.bear-trap" => "距离 " + Value("range") + " 内放置夹子，持续 " + Value("duration") + " 秒，半径为基础角色身体的 " + Value("bodyRadiusRatio") + " 倍，体型不改变范围。敌人触发后受 " + Value("damage") + " 物理伤害、禁锢 " + Value("root") + " 秒；允许多个，不能隔墙放置。",
                "hunter.poison-dart" => "指向性追踪，射程 " + Value("range") + "，弹速 " + Value("projectileSpeed") + "，仅选中敌人中毒 " + Value("stacks") + " 层。每秒按当前层数 ×" + Percent("healthFraction") + " 最大生命失血；失血和减层间隔乘抗性倍率，补层不重置计时，同刻先失血。",
                "hunter.bloodhound" => "召唤猎犬 " + Value("duration") + " 秒：力量 " + Value("strength") + "，敏捷 " + Value("agility") + "，体质 " + Value("constitution") + "，其余属性0。攻击范围 " + Value("range") + "，间隔 " + Value("attackInterval") + "；" + Value("searchRange") + " 内优先流血敌人，无敌人跟随主人。",
                "hunter.bleeding-shot" => "每个攻击命中以 " + Percent("chance") + " 概率施加流血，持续 " + Value("duration") + " 秒，每秒损失 " + Percent("healthFraction") + " 最大生命，治疗 ×" + Value("healingMultiplier") + "。失血量与时长受抗性修正，刷新不叠加。",
                "mage.mana-affinity" => "最大法术力 +" + Value("maxMana") + "；战斗中未满法且就绪时回复 " + Value("manaRestore") + " 点。满法保持就绪，不积存次数。",
                "mage.arcane-wisdom" => "智力 +" + Value("intelligence") + "。",
                "mage.magic-weapon" => "下一次攻击整次转为魔法伤害，额外 +" + Value("damage") + "，随原攻击暴击。挥空也消耗；范围攻击每个命中目标均强化。",
                "mage.arcane-missile" => "原生指向追踪飞弹：距离 " + Value("range") + " + 感知 ×" + Value("perceptionRange") + "，造成 " + Value("damage") + " 魔法伤害。",
                "mage.arcane-blast" => "非指向性矩形：长 " + Value("range") + "、宽 " + Value("width") + "，前沿速度 " + Value("projectileSpeed") + "；路径敌人各受 " + Value("damage") + " 魔法伤害。墙体只遮挡对应路径。",
                "mage.arcane-warp" => "距离 " + Value("range") + " + 感知 ×" + Value("perceptionRange") + " 内选择落点；等待 " + Value("delay") + " 秒后折跃，可越墙，自动修正到最近可站立点。等待期间不能移动、攻击、冲刺或施法。",
                "mage.mana-shield" => "免疫魔法伤害 " + Value("duration") + " 秒。" + (skill.Number("blockDebuffs", next) > 0 ? "同时阻止新负面效果、叠层和刷新；已有状态继续。" : "不免疫负面效果。"),
                "mage.ignite" => "就绪后自动向 " + Value("range") + " 内随机无遮挡敌人发射追踪火焰，命中施加 " + Value("stacks") + " 层灼烧。无目标或眩晕时保持就绪。",
                "mage.fireball" => "距离 " + Value("range") + " 内选择地面，火球以 " + Value("projectileSpeed") + " 水平速度越墙飞行；落点半径 " + Value("radius") + " 内敌人受 " + Value("damage") + " 魔法伤害和 " + Value("stacks") + " 层灼烧。爆炸受墙遮挡。",
                "mage.flame-jet" => "持续 " + Value("duration") + " 秒，" + Value("range") + " 范围 " + Value("angle") + "°扇形随瞄准转动；立即及每 " + Value("tickSeconds") + " 秒造成 " + Value("damage") + " 魔法伤害和 " + Value("stacks") + " 层灼烧，墙体阻挡。期间不能移动、攻击或施放其他主动；成功冲刺取消。",
                "mage.thermal-sense" => "自己对 " + Value("range") + " 内无遮挡且灼烧的敌人造成魔法伤害并令其掉血时，加 " + Value("stacks") + " 层灼烧。同次范围伤害影响所有合格目标，仅回复 " + Value("manaRestore") + " 法术力并消耗一次冷却；满法仍加层。",
                "mage.frost" => "就绪后自动向 " + Value("range") + " 内随机无遮挡敌人发射冰弹，造成 " + Value("damage") + " 魔法伤害，再加 " + Value("stacks") + " 层冰霜。无目标或眩晕时保持就绪。",
                "mage.ice-lance" => "原生指向追踪，距离 " + Value("range") + "，造成 " + Value("damage") + " 魔法伤害；命中时若有冰霜，额外 +" + Value("frostDamage") + "，不消耗冰霜。",
                "mage.blizzard" => "自身半径 " + Value("radius") + " 随人移动，持续 " + Value("duration") + " 秒。立即及每 " + Value("tickSeconds") + " 秒造成 " + Value("damage") + " + 目标冰霜层数 ×" + Value("damagePerFrost") + " 魔法伤害，再加 " + Value("stacks") + " 层冰霜，可隔墙。期间可移动但不能攻击或施放其他主动；成功冲刺取消。",
                "mage.frostfire" => "每次施加冰霜后清除目标全部灼烧，每清除一层造成 " + Value("damagePerBurn") + " 魔法伤害，一次加多层只触发一次。",
                _ => skill.effect
            };
            // Matches on skill.id rather than implementationId. When the owner has
            // precision-strike, it replaces the whole spear-throw text rather than appending to
            // it.
            if (owner != null && skill.id == "warrior.spear-throw" && owner.SkillLevel("warrior.precision-strike") > 0)
                text = "精准打击：指向性、追踪目标，距离 " + Value("range") + "。\n物理伤害：力量 ×" + Value("strengthMultiplier") + " +" + Value("strengthBonus") + "；可暴击，墙体阻挡。弹速 " + Value("projectileSpeed") + "。";
            // The hit count comes from the blade-storm definition at the owner's own blade-storm
            // level, not from this skill's level.
            if (owner != null && skill.id == "warrior.whirlwind-slash" && owner.SkillLevel("warrior.blade-storm") > 0)
                text += "\n剑刃风暴：" + SkillCatalog.Current.Find("warrior.blade-storm").Number("hits", owner.SkillLevel("warrior.blade-storm")) + " 次打击，视为攻击。";
            // && binds tighter than ||, so a mage skill qualifies with or without a manaCost
            // parameter, while a priest skill needs one. Either way the skill type must be "主动".
            if ((MageSkills.IsMage(skill.id) || PriestSkills.IsPriest(skill.id) && System.Linq.Enumerable.Any(skill.parameters, p => p.key == "manaCost")) && skill.type=="主动") text += "\n消耗 " + Value("manaCost") + " 法术力";
            // The "无限" cooldown mode returns here, so no cooldown line is added. The used marker
            // needs an owner and reads the owner's NetworkSkills component.
            if (skill.cooldownMode == "无限") return text + (skill.id == "warrior.last-stand" ? "\n每轮仅一次" : "\n仅一次") + (owner != null && owner.GetComponent<NetworkSkills>().Spent(skill.id) ? " · 已使用" : "");
            // The cooldown line is added for skills of type "主動" and for any other skill whose
            // cooldown at the preview level is above 0.
            return skill.type == "主动" || skill.Number("cooldown", next) > 0
                ? text + "\n基础冷却 " + Value("cooldown") + " 秒" : text;
        }
    }
}

/*
 * Validates data-driven skill definitions against per-implementation contracts and holds the small
 * runtime pieces that skills use. A registry maps implementation ids to contracts that check
 * parameter keys, modes and per-rank ranges. Plain state trackers handle shield layers,
 * attack-surge counting, the one-time lethal-hit save, cast cooldowns with sequence ordering, and
 * held skill keys. Helpers cover aiming, warrior stats and damage, input bindings, and
 * prerequisite expressions. A selection round runs in order: Begin clears it, Draw, DrawRanked or
 * OfferTrainingSkills fixes the offers, RerollRanked may swap slots, and Choose, ChooseRanked or
 * Skip closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
namespace LabScavs
{
public static class SkillImplementations
{
/// <summary>
/// These ids are the keys of Registered, and Contract compares against them to pick cooldown mode,
/// target mode and extra checks. WarriorRules repeats some of them as string literals, so a rename
/// must change both places.
/// </summary>
public const string Shield = "warrior.shield-wall", Armor = "warrior.armor", Whirlwind = "warrior.whirlwind-slash", Spear = "warrior.spear-throw", Rage = "warrior.rage", Bloodthirst = "warrior.bloodthirst", Mastery = "warrior.weapon-mastery", Body = "warrior.body-training", Taunt = "warrior.taunt", Precision = "warrior.precision-strike", Rush = "warrior.rush", Bash = "warrior.shield-bash", Storm = "warrior.blade-storm", Surge = "warrior.attack-surge", LastStand = "warrior.last-stand";
/// <summary>
/// Each Contract lists the exact parameter keys a definition must carry; LastStand alone has no
/// "cooldown". ToDictionary throws during type initialization if any two contracts, across all
/// professions, share an id.
/// </summary>
public static IReadOnlyDictionary<string, ISkillImplementation> Registered { get; } = new System.Collections.ObjectModel.ReadOnlyDictionary<string, ISkillImplementation>(new ISkillImplementation[] { new Contract(Shield, "cooldown", "shield", "duration"), new Contract(Armor, "cooldown", "armor"), new Contract(Whirlwind, "cooldown", "radius", "attackMultiplier"), new Contract(Spear, "cooldown", "range", "projectileSpeed", "strengthMultiplier", "strengthBonus"), new Contract(Rage, "cooldown", "ragePerHit", "attackPerRage", "timeout"), new Contract(Bloodthirst, "cooldown", "range", "unlimitedRange", "lifeSteal"), new Contract(Mastery, "cooldown", "strength"), new Contract(Body, "cooldown", "constitution"), new Contract(Taunt, "cooldown", "range", "duration", "threat", "threatRange"), new Contract(Precision, "cooldown", "criticalChance"), new Contract(Rush, "cooldown", "rageThreshold", "moveSpeed", "duration"), new Contract(Bash, "cooldown", "radius", "angle", "strengthMultiplier", "stun"), new Contract(Storm, "cooldown", "duration", "hits", "interruptible"), new Contract(Surge, "cooldown", "attacksRequired", "extraDelay"), new Contract(LastStand, "duration", "survivalHealth") }.Concat(HunterSkills.Contracts).Concat(MageSkills.Contracts).Concat(PriestSkills.Contracts).ToDictionary(x => x.Id, StringComparer.Ordinal));
private sealed class Contract : ISkillImplementation
{
 private readonly string[] numbers;
 public string Id { get; }
 /// <summary>
 /// Only these five ids count as active; every other warrior contract is passive.
 /// </summary>
 public bool HasActiveEffect => Id == Shield || Id == Whirlwind || Id == Spear || Id == Taunt || Id == Bash;
 public bool HasPassiveEffect => !HasActiveEffect;
 /// <summary>
 /// The order of numbers does not matter, because ValidateParameters compares the keys after
 /// sorting them.
 /// </summary>
 public Contract(string id, params string[] numbers) { Id = id; this.numbers = numbers; }
 public void ValidateParameters(SkillDefinition skill)
 {
  // The definition's keys must equal the contract's set exactly. For Armor that set is
  // {"armor","cooldown"}, so an extra key, a missing key or a repeated key changes the sorted
  // sequence and the definition is rejected.
  if (skill.cooldownMode != (Id == LastStand ? "无限" : "有限") || skill.targetMode != (Id == Spear || Id == Bash ? "非指向性" : Id == Taunt ? "指向性" : "自身") || !skill.parameters.Select(p => p.key).OrderBy(k => k).SequenceEqual(numbers.OrderBy(k => k))) throw new System.IO.InvalidDataException("技能绑定字段不匹配：" + skill.id);
  // Each key is checked at every rank from 1 to MaxLevel: nothing may be negative, and sizes,
  // ranges, speeds and durations must be strictly positive. If MaxLevel is 0 this loop checks
  // nothing.
  foreach (string key in numbers) for (int rank = 1; rank <= skill.MaxLevel; rank++) if (skill.Number(key, rank) < 0 || ((key == "duration" || key == "radius" || key == "range" || key == "projectileSpeed" || key == "threatRange") && skill.Number(key, rank) <= 0)) throw new System.IO.InvalidDataException("技能参数无效：" + skill.id + "." + key);
  // Passive skills are applied without a trigger, so any nonzero cooldown is rejected. Rage and
  // Rush are exempt, and LastStand has no cooldown key at all.
  if (HasPassiveEffect && Id != Rage && Id != Rush && Id != LastStand && Enumerable.Range(1, skill.MaxLevel).Any(rank => skill.Number("cooldown", rank) != 0)) throw new System.IO.InvalidDataException("非触发型被动的冷却必须为零。");
  // Only rank 1 is checked because maxUpgrades must be 0. survivalHealth must be a whole number of
  // at least 1, so 1.5 or 0 is rejected.
  if (Id == LastStand) { if (skill.maxUpgrades != 0 || skill.Number("survivalHealth", 1) < 1 || skill.Number("survivalHealth", 1) != Math.Floor(skill.Number("survivalHealth", 1))) throw new System.IO.InvalidDataException("保命生命必须为正整数，战到最后不能升级。"); }
  // attacksRequired feeds AttackSurgeCycle.Advance, which throws below 1, so a whole count of at
  // least 1 is enforced here.
  if (Id == Surge && Enumerable.Range(1, skill.MaxLevel).Any(rank => skill.Number("extraDelay", rank) <= 0 || skill.Number("attacksRequired", rank) < 1 || skill.Number("attacksRequired", rank) != Math.Floor(skill.Number("attacksRequired", rank)))) throw new System.IO.InvalidDataException("追加攻击次数必须为正整数，间隔必须为正。");
  if (Id == Storm && Enumerable.Range(1, skill.MaxLevel).Any(rank => skill.Number("hits", rank) < 2 || skill.Number("hits", rank) != Math.Floor(skill.Number("hits", rank)))) throw new System.IO.InvalidDataException("剑刃风暴次数必须是至少二次的整数。");
  // interruptible and unlimitedRange are used as flags and must be exactly 0 or 1 at every rank.
  if (Id == Storm && Enumerable.Range(1, skill.MaxLevel).Any(rank => skill.Number("interruptible", rank) != 0 && skill.Number("interruptible", rank) != 1)) throw new System.IO.InvalidDataException("风暴中断字段必须为0或1。");
  if (Id == Bloodthirst && Enumerable.Range(1, skill.MaxLevel).Any(rank => skill.Number("unlimitedRange", rank) != 0 && skill.Number("unlimitedRange", rank) != 1)) throw new System.IO.InvalidDataException("不限范围字段必须为0或1。");
  if (Id == Rage && Enumerable.Range(1, skill.MaxLevel).Any(rank => skill.Number("timeout", rank) <= 0 || skill.Number("ragePerHit", rank) <= 0)) throw new System.IO.InvalidDataException("怒气增量和过期时间必须为正。");
  if (Id == Bash && Enumerable.Range(1, skill.MaxLevel).Any(rank => skill.Number("angle", rank) <= 0 || skill.Number("angle", rank) > 360)) throw new System.IO.InvalidDataException("扇形角度无效。");
 }
}
}
/// <summary>
/// Layers are kept sorted by expiry, so Absorb drains the layer that expires soonest first.
/// </summary>
public sealed class ShieldLayers
{
 private sealed class Layer { public float Amount; public double Expiry; }
 private readonly List<Layer> layers = new List<Layer>();
 /// <summary>
 /// A non-positive amount or duration is dropped silently. The list is re-sorted after every add.
 /// </summary>
 public void Add(float amount, double now, float duration) { if (amount <= 0 || duration <= 0) return; layers.Add(new Layer { Amount = amount, Expiry = now + duration }); layers.Sort((a, b) => a.Expiry.CompareTo(b.Expiry)); }
 public void Clear() => layers.Clear();
 public float Total(double now) { Expire(now); return layers.Sum(l => l.Amount); }
 /// <summary>
 /// After sorting, the last layer expires latest, so this returns the end of the whole shield; it
 /// returns 0 when no layer remains.
 /// </summary>
 public double LastExpiry(double now) { Expire(now); return layers.Count == 0 ? 0 : layers[layers.Count - 1].Expiry; }
 /// <summary>
 /// A layer whose expiry equals now is already gone, and layers drained to zero are removed too.
 /// </summary>
 private void Expire(double now) => layers.RemoveAll(l => l.Expiry <= now || l.Amount <= 0);
 /// <summary>
 /// Returns the damage the shields did not stop. With layers 30 (expires at 5) and 50 (expires at
 /// 10), 40 damage at time 1 empties the first layer, takes 10 from the second and returns 0.
 /// Negative damage is treated as 0.
 /// </summary>
 public float Absorb(float damage, double now) { Expire(now); float remaining = Mathf.Max(0, damage); foreach (Layer layer in layers) { float used = Mathf.Min(remaining, layer.Amount); layer.Amount -= used; remaining -= used; if (remaining <= 0) break; } Expire(now); return remaining; }
}
public sealed class AttackSurgeCycle
{
 public int Count { get; private set; }
 /// <summary>
 /// Fires on the call after Count has reached required. With required 2, calls return false (Count
 /// 1), false (Count 2), then true with Count reset to 0, so it fires every third call. If required
 /// is lowered mid-cycle and Count already meets it, the next call fires.
 /// </summary>
 public bool Advance(int required)
 {
  if (required < 1) throw new System.ArgumentOutOfRangeException("required");
  if (Count >= required) { Count = 0; return true; }
  Count++; return false;
 }
 public void Reset() => Count = 0;
}
public sealed class LastStandLife
{
 public bool Used { get; private set; }
 public double ImmuneUntil { get; private set; }
 public bool Immune(double now) => now < ImmuneUntil;
 /// <summary>
 /// Returns the health to remove; it is 0 while immune or when health or amount is non-positive.
 /// The first lethal hit after learning uses up the save, starts immunity and leaves
 /// survivalHealth. For example, health 10 and damage 25 with survival 1 gives a loss of 9. The
 /// save never heals: if survivalHealth is at least health, the loss is 0. Otherwise the loss is
 /// capped at health.
 /// </summary>
 public int DamageLoss(int health, int amount, bool learned, int survivalHealth, float duration, double now)
 {
  if (health <= 0 || amount <= 0 || Immune(now)) return 0;
  if (learned && !Used && amount >= health) { Used = true; ImmuneUntil = now + duration; return Math.Max(0, health - survivalHealth); }
  return Math.Min(health, amount);
 }
 /// <summary>
 /// Ends immunity at once; renewUse also restores the one-time save.
 /// </summary>
 public void Reset(bool renewUse) { ImmuneUntil = 0; if (renewUse) Used = false; }
}
public sealed class SkillCastGate
{
 /// <summary>
 /// Holds the time each skill id becomes ready again; an id never consumed is ready from time 0.
 /// </summary>
 private readonly Dictionary<string, double> ready = new Dictionary<string, double>();
 private bool hasSequence;
 private uint lastSequence;
 public double ReadyAt(string id) => ready.TryGetValue(id, out double value) ? value : 0;
 /// <summary>
 /// Orders sequences with wrap-around by treating the difference as signed. Last 4294967295
 /// followed by 0 gives a difference of 1, so 0 counts as fresh. Equal or older sequences are
 /// rejected, and the first call is always accepted.
 /// </summary>
 public bool Fresh(uint sequence)
 {
  if (hasSequence && (int)(sequence - lastSequence) <= 0) return false;
  hasSequence = true; lastSequence = sequence; return true;
 }
 public bool Available(string id, double now) => now >= ReadyAt(id);
 /// <summary>
 /// Overwrites the ready time without checking Available, so callers must check it first.
 /// </summary>
 public void Consume(string id, double now, float cooldown) { ready[id] = now + cooldown; }
 public void ClearCooldowns() => ready.Clear();
}
public sealed class SkillHold
{
 /// <summary>
 /// -1 means no slot is held. Pressing another slot replaces the pending one, so only the most
 /// recent press can be released.
 /// </summary>
 public int Pending { get; private set; } = -1;
 public void Press(int slot) => Pending = slot;
 public void Cancel() => Pending = -1;
 public bool Release(int slot) { if (Pending != slot) return false; Pending = -1; return true; }
}
public static class SkillAim
{
 /// <summary>
 /// Aims on the XZ plane only; the height difference is ignored. The math runs in double before
 /// normalizing. Origin (0,0,0) and point (3,5,4) give (0.6,0,0.8). Non-finite input or the same XZ
 /// position returns false with a zero direction.
 /// </summary>
 public static bool TryDirection(Vector3 origin, Vector3 point, out Vector3 direction)
 {
  direction = Vector3.zero;
  if (!Finite(origin) || !Finite(point)) return false;
  double dx = (double)point.x-origin.x, dz=(double)point.z-origin.z, length=Math.Sqrt(dx*dx+dz*dz);
  if (length == 0) return false;
  direction = new Vector3((float)(dx/length), 0, (float)(dz/length));
  return true;
 }
 /// <summary>
 /// x and z are checked through AttackGate.IsFinite, and y is checked here.
 /// </summary>
 private static bool Finite(Vector3 value) => AttackGate.IsFinite(new Vector2(value.x,value.z)) && !float.IsNaN(value.y) && !float.IsInfinity(value.y);
}
public static class WarriorRules
{
 /// <summary>
 /// Adds stat bonuses from owned passive ranks, looked up at each rank's level. Implementations
 /// outside these four cases add nothing.
 /// </summary>
 public static StatModifiers Bonus(SkillCatalog catalog, IReadOnlyCollection<SkillRank> skills)
 {
  StatModifiers bonus = new StatModifiers();
  foreach (SkillRank rank in skills)
  {
   SkillDefinition skill = catalog.Find(rank.id);
   switch (skill.implementationId)
   {
    case "warrior.armor": bonus.armor += skill.Number("armor", rank.level); break;
    case "warrior.weapon-mastery": bonus.strength += skill.Number("strength", rank.level); break;
    case "warrior.body-training": bonus.constitution += skill.Number("constitution", rank.level); break;
    case "warrior.precision-strike": bonus.criticalChance += skill.Number("criticalChance", rank.level); break;
   }
  }
  return bonus;
 }
 /// <summary>
 /// Whirlwind scales the attack stat, while the spear scales the strength argument and adds a flat
 /// bonus. The two calls also differ in the first boolean passed to Resolve. Any other skill
 /// throws.
 /// </summary>
 public static DamageResult Damage(SkillDefinition skill, int level, DerivedStats stats, float strength, float roll)
 {
  if (skill.implementationId == "warrior.whirlwind-slash") return DamageRules.Resolve(stats, stats.attack*skill.Number("attackMultiplier", level), roll, DamageSource.Skill, DamageKind.Physical, false, false).WithStatisticsId(skill.id);
  if (skill.implementationId == "warrior.spear-throw") return DamageRules.Resolve(stats, strength*skill.Number("strengthMultiplier", level)+skill.Number("strengthBonus", level), roll, DamageSource.Skill, DamageKind.Physical, true, false).WithStatisticsId(skill.id);
  throw new ArgumentException("This skill does not deal damage.");
 }
 /// <summary>
 /// Shield bash adds the current shield value to scaled strength: strength 20, multiplier 1.5 and
 /// shield 30 give 60.
 /// </summary>
 public static float BashAmount(SkillDefinition skill, int level, float strength, float shield) => strength*skill.Number("strengthMultiplier", level)+shield;
 public static float PlanarDistance(Vector3 a, Vector3 b) => new Vector2(a.x-b.x, a.z-b.z).magnitude;
}
public static class SkillInput
{
 public const string MouseRight = "MouseRight";
 /// <summary>
 /// Enum.TryParse also accepts numeric strings and comma lists. The IsDefined check and the
 /// round-trip ToString comparison reject those, and also reject any name that prints back under a
 /// different name.
 /// </summary>
 public static bool IsKeyboard(string binding) => Enum.TryParse(binding, out UnityEngine.InputSystem.Key key) && Enum.IsDefined(typeof(UnityEngine.InputSystem.Key), key) && key != UnityEngine.InputSystem.Key.None && binding == key.ToString();
 public static bool IsValid(string binding) => binding == MouseRight || IsKeyboard(binding);
 /// <summary>
 /// Returns null for an invalid binding or a missing device.
 /// </summary>
 public static ButtonControl Button(string binding, UnityEngine.InputSystem.Keyboard keyboard, UnityEngine.InputSystem.Mouse mouse)
 {
  if (binding == MouseRight) return mouse?.rightButton;
  return IsKeyboard(binding) && keyboard != null ? keyboard[(UnityEngine.InputSystem.Key)Enum.Parse(typeof(UnityEngine.InputSystem.Key), binding)] : null;
 }
 public static string Label(string binding) => binding == MouseRight ? "鼠标右键" : binding == "LeftShift" ? "Shift" : binding;
}
public sealed class SkillPrerequisites
{
 private string id;
 private char operation;
 private readonly List<SkillPrerequisites> children = new List<SkillPrerequisites>();
 public System.Collections.Generic.IEnumerable<string> Ids => id == null ? children.SelectMany(c => c.Ids) : new[] { id };
 /// <summary>
 /// An empty node (from an empty expression) is always satisfied; '&amp;' needs every child and '/'
 /// needs any child.
 /// </summary>
 public bool Satisfied(System.Func<string, bool> owns) => id == null ? children.Count == 0 || (operation == '&' ? children.All(c => c.Satisfied(owns)) : children.Any(c => c.Satisfied(owns))) : owns(id);
 /// <summary>
 /// Child groups with several members are put in brackets so mixed operators read unambiguously.
 /// </summary>
 public string Describe(System.Func<string, string> name) => id == null ? children.Count == 0 ? "无" : string.Join(operation == '&' ? " 和 " : " 或 ", children.Select(c => c.children.Count > 1 ? "（" + c.Describe(name) + "）" : c.Describe(name))) : name(id);
 /// <summary>
 /// null throws, but an empty string means no prerequisites. The whole string must be consumed and
 /// no id may appear twice anywhere. "a&amp;(b/c)" parses to a&amp;-node holding a and a '/'-node
 /// holding b and c; "a&amp;b/c" throws.
 /// </summary>
 public static SkillPrerequisites Parse(string expression)
 {
  if (expression == null) throw new System.IO.InvalidDataException("缺少前置条件。");
  if (expression.Length == 0) return new SkillPrerequisites();
  int at = 0;
  SkillPrerequisites result = Group(expression, ref at);
  string[] ids = result.Ids.ToArray();
  if (at != expression.Length || ids.Distinct(StringComparer.Ordinal).Count() != ids.Length) throw new System.IO.InvalidDataException("前置条件重复或格式错误。");
  return result;
 }
 private static SkillPrerequisites Group(string s, ref int at)
 {
  SkillPrerequisites result = new SkillPrerequisites();
  result.children.Add(Atom(s, ref at));
  // Stops at ')' without consuming it; Atom consumes it for the enclosing bracket. A stray ')' at
  // top level leaves at short of the end, and Parse rejects that.
  while (at < s.Length && s[at] != ')')
  {
   char next = s[at++];
   if ((next != '/' && next != '&') || (result.operation != 0 && result.operation != next)) throw new System.IO.InvalidDataException("混合前置必须用括号分组。");
   result.operation = next;
   result.children.Add(Atom(s, ref at));
  }
  // A group with one child collapses to that child, so "(a)" becomes the leaf a.
  return result.children.Count == 1 ? result.children[0] : result;
 }
 private static SkillPrerequisites Atom(string s, ref int at)
 {
  if (at >= s.Length) throw new System.IO.InvalidDataException("前置分支为空。");
  if (s[at] == '(') { at++; SkillPrerequisites group = Group(s, ref at); if (at >= s.Length || s[at++] != ')') throw new System.IO.InvalidDataException("前置括号不匹配。"); return group; }
  // An id runs until an operator or bracket. An empty id or one with spaces or uppercase letters
  // fails the pattern.
  int start = at; while (at < s.Length && s[at] != '/' && s[at] != '&' && s[at] != '(' && s[at] != ')') at++;
  string id = s.Substring(start, at - start);
  if (!Regex.IsMatch(id, "^[a-z][a-z0-9_.-]*$")) throw new System.IO.InvalidDataException("前置ID无效。");
  return new SkillPrerequisites { id = id };
 }
}
public sealed class SkillSelection
{
 /// <summary>
 /// Every id offered since Begin, including rerolled ones, so a reroll never shows a skill offered
 /// earlier in this round.
 /// </summary>
 private readonly HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
 public string Profession { get; private set; }
 public string[] Offers { get; private set; } = Array.Empty<string>();
 public bool Completed { get; private set; }
 /// <summary>
 /// Lists only professions that have at least one implemented skill, sorted ordinally.
 /// </summary>
 public static string[] Professions(SkillCatalog catalog) => catalog.Data.skills.Where(s => catalog.IsImplemented(s.id)).Select(s => s.profession).Distinct(StringComparer.Ordinal).OrderBy(s => s, StringComparer.Ordinal).ToArray();
 public void Begin() { Profession = null; Offers = Array.Empty<string>(); Completed = false; seen.Clear(); }
 public bool Draw(SkillCatalog catalog, IReadOnlyCollection<string> owned, string profession, int count, Func<int, int> randomIndex)
 {
  if (Completed || count < 1 || !Professions(catalog).Contains(profession)) return false;
  // Once offers exist, a repeat draw for the same profession returns true and keeps the existing
  // offers; any other profession returns false.
  if (Profession != null) return Profession == profession;
  return DrawPool(catalog.EligibleNewSkills(profession, owned), profession, count, randomIndex);
 }
 public bool DrawRanked(SkillCatalog catalog, IReadOnlyCollection<SkillRank> owned, string profession, int count, Func<int, int> randomIndex)
 {
  if (Completed || count < 1 || !Professions(catalog).Contains(profession)) return false;
  if (Profession != null) return Profession == profession;
  return DrawPool(RankedSkills.Eligible(catalog, profession, owned), profession, count, randomIndex);
 }
 public bool RerollRanked(SkillCatalog catalog, IReadOnlyCollection<SkillRank> owned, int slot, Func<int, int> randomIndex)
 {
  // Needs a drawn profession and a filled slot. Training mode sets Profession to "", which
  // IsNullOrEmpty rejects, so training offers cannot be rerolled.
  if (Completed || string.IsNullOrEmpty(Profession) || slot < 0 || slot >= Offers.Length || string.IsNullOrEmpty(Offers[slot]) || !RankedSkills.Validate(catalog, owned, out _)) return false;
  SkillDefinition[] pool = UnseenRanked(catalog, owned);
  if (pool.Length == 0) return false;
  int index = randomIndex(pool.Length);
  if (index < 0 || index >= pool.Length) throw new System.ArgumentOutOfRangeException("randomIndex");
  Offers[slot] = pool[index].id;
  seen.Add(Offers[slot]);
  return true;
 }
 public SkillDefinition[] UnseenRanked(SkillCatalog catalog, IReadOnlyCollection<SkillRank> owned) => !Completed && !string.IsNullOrEmpty(Profession) && RankedSkills.Validate(catalog, owned, out _) ? RankedSkills.Eligible(catalog, Profession, owned).Where(s => !seen.Contains(s.id)).ToArray() : Array.Empty<SkillDefinition>();
 /// <summary>
 /// Offers every eligible skill from every profession, with no random draw. Profession is set to ""
 /// so later draws and rerolls are refused.
 /// </summary>
 public bool OfferTrainingSkills(SkillCatalog catalog, IReadOnlyCollection<SkillRank> owned)
 {
  if (Completed || Profession != null || !RankedSkills.Validate(catalog, owned, out _)) return false;
  Offers = Professions(catalog).SelectMany(profession => RankedSkills.Eligible(catalog, profession, owned)).Select(skill => skill.id).ToArray();
  Profession = "";
  return true;
 }
 private bool DrawPool(SkillDefinition[] eligible, string profession, int count, Func<int, int> randomIndex)
 {
  var pool = eligible.Select(s => s.id).ToList(); var offers = new string[count];
  // Draws without replacement. When the pool runs out, the remaining slots are "" (a pool of 2
  // with count 3 leaves slot 2 empty), and Choose rejects empty slots.
  for (int i = 0; i < count; i++) if (pool.Count == 0) offers[i] = ""; else { int index = randomIndex(pool.Count); if (index < 0 || index >= pool.Count) throw new ArgumentOutOfRangeException("randomIndex"); offers[i] = pool[index]; pool.RemoveAt(index); }
  Profession = profession; Offers = offers; foreach (string offer in offers) if (!string.IsNullOrEmpty(offer)) seen.Add(offer); return true;
 }
 public bool Choose(SkillCatalog catalog, IReadOnlyCollection<string> owned, int slot, string replace, out string[] next)
 {
  next = null;
  if (Completed || slot < 0 || slot >= Offers.Length || string.IsNullOrEmpty(Offers[slot])) return false;
  // If planning fails the round stays open, so the player can pick another slot.
  if (!SkillAcquisition.TryPlan(catalog, owned, Offers[slot], replace, out next, out _)) return false;
  Completed = true; return true;
 }
 public bool ChooseRanked(SkillCatalog catalog, IReadOnlyCollection<SkillRank> owned, int slot, string replace, out SkillRank[] next)
 {
  next = null; if (Completed || slot < 0 || slot >= Offers.Length || string.IsNullOrEmpty(Offers[slot])) return false;
  if (!RankedSkills.TryPlan(catalog, owned, Offers[slot], replace, out next, out _)) return false;
  Completed = true; return true;
 }
 public bool Skip() { if (Completed) return false; Completed = true; return true; }
}
}

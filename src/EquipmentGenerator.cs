/*
 * Generates, checks, prices and describes enchanted equipment instances. Generate maps an item
 * level to a grade, draws that grade's ordinary and legendary enchantments from those allowed for
 * the base item, and rolls each randomized parameter around its mean. It then runs Validate on the
 * result before returning it. Quality, Value, SellValue and SamePayload first pass the item
 * through NormalizeLegacy, which copies it and upgrades schema 0 gear to an unenchanted schema 1
 * form. Every random draw comes from the caller's [0,1) source, so the same sequence of draws
 * rebuilds the same item.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace LabScavs
{
  public static class EquipmentGenerator
  {
    public static EquipmentInstance Generate(string definitionId, int level, string instanceId, Func<double> nextUnit, CharacterBalanceData equipment = null)
    { equipment = equipment ?? CharacterBalance.Current; return Generate(EquipmentGeneration.Current, definitionId, level, instanceId, nextUnit, equipment); }
    /// <summary>
    /// Throws ArgumentException for an unknown base item, a malformed instance id or a level with
    /// no grade, and InvalidDataException when a needed pool is empty or the finished item fails
    /// Validate.
    /// </summary>
    public static EquipmentInstance Generate(EquipmentGeneration config, string definitionId, int level, string instanceId, Func<double> nextUnit, CharacterBalanceData equipment)
    {
      if (equipment.Item(definitionId) == null || !Identity(instanceId)) throw new ArgumentException("Invalid equipment identity.");
      var grade = config.Generation.Grade(level) ?? throw new ArgumentException("Invalid equipment grade.");
      var rolls = new List<EquipmentEnchantment>();
      // Filtered once, because whether an enchantment is allowed depends only on the base item and
      // not on earlier rolls.
      var legal = config.Enchantments.enchantments.Where(x => x.allowedEquipmentIds.Contains(definitionId)).ToArray();
      for (var i = 0; i < grade.ordinaryCount; i++)
      {
        var ordinaryPool = legal.Where(x => x.grade == "ordinary").ToArray();
        var present = new HashSet<string>(rolls.Select(x => x.id));
        var existing = ordinaryPool.Where(x => present.Contains(x.id)).ToArray();
        var added = ordinaryPool.Where(x => !present.Contains(x.id)).ToArray();
        // A side with no candidates gets weight 0, so the first ordinary slot, where nothing has
        // been rolled yet, can only draw from the added side.
        var existingWeight = existing.Length == 0 ? 0 : config.Enchantments.existingPoolWeight;
        var addedWeight = added.Length == 0 ? 0 : config.Enchantments.newPoolWeight;
        if (existingWeight == 0 && addedWeight == 0) throw new InvalidDataException("No legal ordinary enchantment.");
        // If the existing weight is 1 and the new weight is 3, a draw of 0.2 gives 0.8 < 1 and
        // repeats an existing enchantment, while a draw of 0.5 gives 2 and picks a new one. The
        // sum is taken as long.
        var branch = Unit(nextUnit) * ((long)existingWeight + addedWeight) < existingWeight ? existing : added;
        // The chosen branch is never empty here: an empty side has weight 0 and can't win, and the
        // case where both weights are 0 threw above.
        var choice = branch[Index(nextUnit, branch.Length)];
        rolls.Add(Roll(config, choice, nextUnit));
      }
      // Legendary picks are uniform over the allowed legendary pool and may repeat the same
      // enchantment.
      for (var i = 0; i < grade.legendaryCount; i++)
      {
        var pool = legal.Where(x => x.grade == "legendary").ToArray();
        if (pool.Length == 0) throw new InvalidDataException("No legal legendary enchantment.");
        rolls.Add(Roll(config, pool[Index(nextUnit, pool.Length)], nextUnit));
      }
      // The price basis is stored with the item, so later pricing reads these numbers and not the
      // current configuration.
      var item = new EquipmentInstance { schemaVersion=1, instanceId=instanceId, definitionId=definitionId, level=level, enchantments=rolls.ToArray(), priceBasis=Basis(config, grade) };
      if (!Validate(config, item, equipment, out var error)) throw new InvalidDataException(error);
      return item;
    }
    /// <summary>
    /// Draw order is fixed: parameters in definition order, two draws per randomized one.
    /// Reordering parameters changes every value rolled after them.
    /// </summary>
    static EquipmentEnchantment Roll(EquipmentGeneration config, EnchantmentDefinition definition, Func<double> nextUnit)
    {
      return new EquipmentEnchantment { id=definition.id, parameters=definition.parameters.Select(p=> new EquipmentParameter { key=p.key, mean=p.mean, value=p.randomized?BoundBenefit(config, p,p.mean*(1+config.Enchantments.benefitDeviationPercent/100.0*Normal(nextUnit))):p.mean }).ToArray() };
    }
    static EquipmentPriceBasis Basis(EquipmentGeneration config, EquipmentGradeDefinition grade) => new EquipmentPriceBasis { baseValue=grade.baseValue, benefitDeviationPercent=config.Enchantments.benefitDeviationPercent, priceDeviationPercent=config.Generation.priceDeviationPercent, sellPercent=config.Generation.sellPercent };
    /// <summary>
    /// With mean 10, a deviation of 20% and a normal sample of -1.3, the sample is 10*(1-0.26)=7.4,
    /// which rounds to 7. It is then raised to benefitMin and, for probability keys, clamped to the
    /// probability range.
    /// </summary>
    static int BoundBenefit(EquipmentGeneration config, EnchantmentParameterDefinition parameter, double sample)
    {
      var rounded=Math.Floor(sample+.5); if(double.IsNaN(rounded)||double.IsInfinity(rounded)) throw new OverflowException("Non-finite equipment benefit.");
      var enchantments=config.Enchantments; rounded=Math.Max(enchantments.benefitMin,rounded); if(enchantments.probabilityKeys.Contains(parameter.key)) rounded=Math.Min(enchantments.probabilityMax,Math.Max(enchantments.probabilityMin,rounded)); return Round(rounded);
    }
    public static EquipmentInstance NormalizeLegacy(EquipmentInstance original) => NormalizeLegacy(EquipmentGeneration.Current, original);
    /// <summary>
    /// A fresh unenchanted level-0 instance of a base item, with a new 32-hex instance id.
    /// </summary>
    public static EquipmentInstance NewInstance(EquipmentDefinition definition) => NormalizeLegacy(new EquipmentInstance { instanceId = Guid.NewGuid().ToString("N"), definitionId = definition.id });
    /// <summary>
    /// Returns a copy, so the caller's instance is never changed. Schema 0 gear with a level,
    /// enchantments or a price basis throws. Gear at any other schema version is copied unchanged.
    /// </summary>
    public static EquipmentInstance NormalizeLegacy(EquipmentGeneration config, EquipmentInstance original)
    { if (original == null) return null; var item=original.Copy(); if (item.schemaVersion==0) { if (item.level!=0||(item.enchantments?.Length??0)!=0||item.priceBasis!=null) throw new ArgumentException("Legacy gear must be unenchanted."); item.schemaVersion=1; item.enchantments=Array.Empty<EquipmentEnchantment>(); item.priceBasis=Basis(config, config.Generation.Grade(0)); } return item; }
    public static bool Validate(EquipmentInstance item, CharacterBalanceData equipment, out string error) => Validate(EquipmentGeneration.Current, item, equipment, out error);
    public static bool Validate(EquipmentGeneration config, EquipmentInstance item, CharacterBalanceData equipment, out string error)
    {
      // Starts with the failure message so that every early false return carries it. Only the
      // paths that succeed clear it.
      error="附魔装备实例数据无效。";
      if (item==null||!Identity(item.instanceId)||equipment.Item(item.definitionId)==null) return false;
      // Legacy schema 0 items are valid only while still unenchanted and are not checked against a
      // grade.
      if(item.schemaVersion==0){ var valid=item.level==0&&(item.enchantments?.Length??0)==0&&item.priceBasis==null; if(valid) error=""; return valid; }
      if (item.schemaVersion!=1||item.enchantments==null||item.priceBasis==null) return false;
      var grade=config.Generation.Grade(item.level); var basis=item.priceBasis;
      // The grade comes from the stored level, so an item whose level has no grade in the current
      // configuration is rejected.
      if(grade==null||item.enchantments.Length!=grade.ordinaryCount+grade.legendaryCount||basis.baseValue<=0||basis.benefitDeviationPercent<=0||basis.priceDeviationPercent<0||basis.sellPercent<0||basis.sellPercent>100) return false;
      int ordinary=0, legendary=0; long spent=0;
      // Any grade other than "ordinary" counts as legendary. Level costs add up, so with costs of
      // 1 and 3 a grade holding two ordinary enchantments and one legendary enchantment needs
      // level 5.
      foreach(var roll in item.enchantments){ var d=roll==null?null:config.Enchantments.Find(roll.id); if(d==null||!d.allowedEquipmentIds.Contains(item.definitionId)||roll.parameters==null||roll.parameters.Length!=d.parameters.Length) return false; if(d.grade=="ordinary") { ordinary++; spent+=config.Enchantments.ordinaryLevelCost; } else { legendary++; spent+=config.Enchantments.legendaryLevelCost; }
        // Parameters are matched by position and must carry the same keys in the same order. A
        // randomized mean must be nonzero, because Quality divides by it. A fixed parameter must
        // equal its mean.
        for(var k=0;k<d.parameters.Length;k++){ var param=roll.parameters[k]; var spec=d.parameters[k]; if(param==null||param.key!=spec.key) return false; if(spec.randomized?param.mean==0:param.value!=param.mean) return false; if(spec.randomized&&spec.role=="benefit"&&(param.value<config.Enchantments.benefitMin||config.Enchantments.probabilityKeys.Contains(param.key)&&(param.value<config.Enchantments.probabilityMin||param.value>config.Enchantments.probabilityMax))) return false; } }
      if(spent!=item.level||ordinary!=grade.ordinaryCount||legendary!=grade.legendaryCount) return false;
      // Pricing is run so that an item whose Value or SellValue can't fit in an int is rejected.
      try { Value(config,item); SellValue(config,item); } catch(OverflowException) { return false; }
      error=""; return true;
    }
    public static double Quality(EquipmentInstance item) => Quality(EquipmentGeneration.Current, item);
    /// <summary>
    /// Averages the deviation of each randomized parameter, measured in units of the stored
    /// deviation, first within each roll and then across rolls that have any randomized parameter.
    /// Mean 10, deviation 20% and value 12 give (12-10)/(10*0.2)=1. Unenchanted gear scores 0.
    /// </summary>
    public static double Quality(EquipmentGeneration config, EquipmentInstance original)
    {
      var item=NormalizeLegacy(config,original); double sum=0; int count=0;
      foreach(var roll in item.enchantments){ var d=config.Enchantments.Find(roll.id); if(d==null) throw new ArgumentException("Unknown enchantment.");
        double part=0; int parts=0; foreach(var spec in d.parameters.Where(x=>x.randomized)){ var p=roll.parameters.First(x=>x.key==spec.key); part+=((double)p.value-p.mean)/(Math.Abs((double)p.mean)*item.priceBasis.benefitDeviationPercent/100.0); parts++; }
        if(parts>0){ sum+=part/parts; count++; } }
      return count==0?0:sum/count;
    }
    public static int Value(EquipmentInstance item) => Value(EquipmentGeneration.Current, item);
    /// <summary>
    /// With baseValue 100, price deviation 30% and quality 1, the value is 100*(1+0.3*1)=130.
    /// </summary>
    public static int Value(EquipmentGeneration config, EquipmentInstance original)
    { var i=NormalizeLegacy(config,original); return Round(i.priceBasis.baseValue*(1+i.priceBasis.priceDeviationPercent/100.0*Quality(config,i))); }
    public static int SellValue(EquipmentInstance item) => SellValue(EquipmentGeneration.Current, item);
    /// <summary>
    /// Rounds twice, once inside Value and once here, so 130 at 50% sells for 65.
    /// </summary>
    public static int SellValue(EquipmentGeneration config, EquipmentInstance original)
    { var i=NormalizeLegacy(config,original); return Round(Value(config,i)*(i.priceBasis.sellPercent/100.0)); }
    /// <summary>
    /// Two nulls compare equal, and one null compares unequal. Enchantments and parameters must
    /// match in order. Both sides are normalized with the current configuration, so a legacy item
    /// can equal its upgraded form.
    /// </summary>
    public static bool SamePayload(EquipmentInstance left, EquipmentInstance right)
    { if(left==null||right==null) return left==right; var a=NormalizeLegacy(left); var b=NormalizeLegacy(right); if(a.instanceId!=b.instanceId||a.definitionId!=b.definitionId||a.schemaVersion!=b.schemaVersion||a.level!=b.level||a.priceBasis.baseValue!=b.priceBasis.baseValue||a.priceBasis.benefitDeviationPercent!=b.priceBasis.benefitDeviationPercent||a.priceBasis.priceDeviationPercent!=b.priceBasis.priceDeviationPercent||a.priceBasis.sellPercent!=b.priceBasis.sellPercent||a.enchantments.Length!=b.enchantments.Length) return false; for(var i=0;i<a.enchantments.Length;i++){ var x=a.enchantments[i]; var y=b.enchantments[i]; if(x.id!=y.id||x.parameters.Length!=y.parameters.Length) return false; for(var k=0;k<x.parameters.Length;k++){ var p=x.parameters[k]; var q=y.parameters[k]; if(p.key!=q.key||p.value!=q.value||p.mean!=q.mean) return false; } } return true; }
    public static string Name(EquipmentInstance item, CharacterBalanceData equipment = null) => Name(EquipmentGeneration.Current, item, equipment ?? CharacterBalance.Current);
    /// <summary>
    /// Level 0 shows the bare base name. Otherwise it fills the template from the first ordinary
    /// and first legendary enchantment and needs at least one ordinary enchantment, or First
    /// throws. A leading 普通 is removed from the category.
    /// </summary>
    public static string Name(EquipmentGeneration config, EquipmentInstance item, CharacterBalanceData equipment)
    { var baseItem=equipment.Item(item.definitionId) ?? throw new ArgumentException("Unknown base equipment."); if(item.level==0) return baseItem.name; var ordinary=item.enchantments.Select(x=>config.Enchantments.Find(x.id)).First(x=>x.grade=="ordinary"); var legendary=item.enchantments.Select(x=>config.Enchantments.Find(x.id)).FirstOrDefault(x=>x.grade=="legendary"); var template=legendary==null?config.Enchantments.ordinaryNameTemplate:config.Enchantments.legendaryNameTemplate; return template.Replace("{firstOrdinaryName}", ordinary.name).Replace("{legendaryName}", legendary?.name??"").Replace("{equipmentCategory}", baseItem.name.StartsWith("普通",StringComparison.Ordinal)?baseItem.name.Substring(2):baseItem.name); }
    /// <summary>
    /// A heading with name and level, followed by the lines CharacterUi.EquipmentLines returns,
    /// joined by newlines.
    /// </summary>
    public static string Details(EquipmentInstance item, CharacterBalanceData equipment = null) { var config=EquipmentGeneration.Current; equipment=equipment??CharacterBalance.Current; var lines=new List<string>{Name(config,item,equipment)+" · "+item.level+"级"}; lines.AddRange(CharacterUi.EquipmentLines(equipment.Item(item.definitionId),item,true)); return string.Join("\n",lines); }
    /// <summary>
    /// Produces summed stat lines in the order keys first appear, then the extra magic damage line,
    /// then effect-specific lines in roll order. Totals of zero are hidden.
    /// </summary>
    public static string[] EnchantmentDetails(EquipmentInstance item)
    {
      var config=EquipmentGeneration.Current.Enchantments; var totals=new Dictionary<string,double>(); var units=new Dictionary<string,string>(); var order=new List<string>(); var special=new List<string>();
      var dashRemaining=1.0;
      double extraDamage=0;
      bool hasExtraDamage=false;
      // Dash cooldown reductions stack multiplicatively: 20% and 30% leave 0.8*0.7=0.56 of the
      // cooldown, shown as 44%, not 50%. The unit is taken from the first definition that supplies
      // the key.
      void Add(EquipmentParameter p, EnchantmentDefinition definition) { var unit=definition.parameters.First(x=>x.key==p.key).unit; if(!totals.ContainsKey(p.key)){ totals[p.key]=0; units[p.key]=unit; order.Add(p.key); } if(p.key=="dashCooldownReduction") { dashRemaining*=1-p.value/100.0; totals[p.key]=(1-dashRemaining)*100; } else totals[p.key]+=p.value; }
      foreach(var roll in item.enchantments??Array.Empty<EquipmentEnchantment>()){ int I(string key)=>roll.parameters.First(x=>x.key==key).value; var definition=config.Find(roll.id); var effect=definition.effect; switch(effect){ case"stat-bonus":foreach(var param in roll.parameters) Add(param,definition); continue; case"attack-self-loss-and-stat":foreach(var param in roll.parameters.Where(x=>definition.parameters.First(s=>s.key==x.key).role=="benefit")) Add(param,definition); if(I("selfHealthLoss")!=0)special.Add("每次发动攻击时自身失血 "+I("selfHealthLoss")); continue; case"attack-extra-magic-damage":extraDamage+=I("magicDamage");hasExtraDamage=true;continue; case"below-health-stat-bonus":foreach(var param in roll.parameters.Where(p=>p.value!=0&&definition.parameters.First(x=>x.key==p.key).role=="benefit"))special.Add("生命低于"+I("healthBelow")+"%时："+DisplayParameter(param.key,param.value,definition.parameters.First(x=>x.key==param.key).unit)); continue; case"periodic-heal":if(I("heal")!=0)special.Add("每"+I("interval")+"秒：生命回复 "+Signed(I("heal"))); continue; case"periodic-mana":if(I("mana")!=0)special.Add("每"+I("interval")+"秒：法术力回复 "+Signed(I("mana"))); continue; case"attack-apply-burning":case"attack-apply-frost":case"attack-apply-poison":string label=definition.effect=="attack-apply-burning"?"灼烧":definition.effect=="attack-apply-frost"?"冰霜":"中毒"; if(I("triggerChance")>0&&I("stacks")>0)special.Add("攻击命中时有"+I("triggerChance")+"%概率施加"+label+" "+I("stacks")+"层");continue; case"attack-apply-bleeding":if(I("triggerChance")>0&&I("duration")>0)special.Add("攻击命中时有"+I("triggerChance")+"%概率施加流血，持续"+I("duration")+"秒");continue; case"attack-ignore-armor":if(I("armorIgnore")!=0)special.Add("攻击：忽略护甲 "+Signed(I("armorIgnore")));continue; case"skill-ignore-magic-defense":if(I("magicDefenseIgnore")!=0)special.Add("技能：忽略魔抗 "+Signed(I("magicDefenseIgnore")));continue; case"attack-dodge":if(I("dodgeChance")>0)special.Add("被攻击时有"+I("dodgeChance")+"%概率闪避该次攻击");continue; default:throw new InvalidDataException("Missing equipment effect description: "+definition.effect); } }
      var lines=order.Where(key=>totals[key]!=0).Select(key=>DisplayParameter(key,totals[key],units[key])).ToList(); if(hasExtraDamage&&extraDamage!=0)lines.Add("攻击额外魔法伤害 "+Signed(extraDamage)); lines.AddRange(special); return lines.ToArray();
    }
    /// <summary>
    /// Positive values get a plus sign, and negative ones keep their own minus sign. The invariant
    /// culture keeps at most two decimals, so 2.5 shows as "+2.5" and -3 as "-3".
    /// </summary>
    static string Signed(double value) => (value>0?"+":"")+value.ToString("0.##",CultureInfo.InvariantCulture);
    static string DisplayParameter(string key, double value, string unit) => ParameterName(key)+" "+Signed(value)+UnitLabel(unit);
    /// <summary>
    /// Unknown units display with no suffix.
    /// </summary>
    static string UnitLabel(string unit) => unit=="percent"?"%":unit=="percentage-points"?"个百分点":unit=="seconds"?"秒":"";
    /// <summary>
    /// An unlisted key throws, so a new parameter without a label shows up as an error instead of a
    /// blank name.
    /// </summary>
    public static string ParameterName(string key) { switch(key){ case"strength":return"力量"; case"agility":return"敏捷"; case"perception":return"感知"; case"intelligence":return"智力"; case"constitution":return"体质"; case"charisma":return"魅力"; case"attack":return"攻击力"; case"armor":return"护甲"; case"magicDefense":return"魔抗"; case"criticalChance":return"暴击率"; case"criticalDamage":return"暴击伤害"; case"attackSpeedIncrease":return"攻击速度增加"; case"moveSpeedIncrease":return"移动速度增加"; case"dashCooldownReduction":return"冲刺冷却减少"; case"maxHealth":return"最大生命"; case"physicalReduction":return"物理减伤"; case"magicReduction":return"魔法减伤"; case"resistance":return"抗性"; case"burningResistance":return"灼烧抗性"; case"frostResistance":return"霜寒抗性"; case"magicDamage":return"附加魔法伤害"; case"triggerChance":return"触发概率"; case"stacks":return"施加层数"; case"selfHealthLoss":return"自身失血"; case"healthBelow":return"生命低于"; case"heal":return"生命回复"; case"interval":return"间隔"; case"duration":return"持续时间"; case"armorIgnore":return"忽略护甲"; case"magicDefenseIgnore":return"忽略魔抗"; case"mana":return"法术力回复"; case"threatIncrease":return"仇恨增加"; case"dodgeChance":return"攻击闪避概率"; default:throw new InvalidDataException("Missing equipment parameter label: "+key); }}
    /// <summary>
    /// Rounds half upward, so 2.5 gives 3 and -2.5 gives -2. It throws OverflowException when the
    /// result is NaN, infinite or outside the int range.
    /// </summary>
    public static int Round(double value)
    { var rounded=Math.Floor(value+0.5); if(double.IsNaN(rounded)||double.IsInfinity(rounded)||rounded<int.MinValue||rounded>int.MaxValue) throw new OverflowException("Equipment result cannot be represented as an integer."); return (int)rounded; }
    /// <summary>
    /// Allows 1 to 80 characters of letters, digits or hyphens. A 32-character "N" format Guid
    /// passes.
    /// </summary>
    static bool Identity(string id)=>!string.IsNullOrEmpty(id)&&id.Length<=80&&id.All(c=>char.IsLetterOrDigit(c)||c=='-');
    /// <summary>
    /// Every random draw passes through here. A null source, or a value that isn't finite or falls
    /// outside [0,1), throws.
    /// </summary>
    static double Unit(Func<double> next) { if(next==null) throw new ArgumentNullException("next"); var a=next(); if(double.IsNaN(a)||double.IsInfinity(a)||a<0||a>=1) throw new ArgumentException("Random source must return [0,1)."); return a; }
    /// <summary>
    /// For a count of 4, a draw of 0.6 gives index 2.
    /// </summary>
    static int Index(Func<double> next, int count) => (int)(Unit(next) * count);
    /// <summary>
    /// Box-Muller transform on two draws, giving a standard normal sample. Using 1-u keeps the
    /// logarithm's argument in (0,1], so the logarithm stays finite.
    /// </summary>
    static double Normal(Func<double> next) => Math.Sqrt(-2*Math.Log(1-Unit(next)))*Math.Cos(2*Math.PI*Unit(next));
  }
}

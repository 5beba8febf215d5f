/*
 * Keeps skills together with their levels. OwnedSkillState is a network-serializable index and
 * level pair. RankedSkills validates and plans changes to SkillRank lists, building on the id-only
 * rules in SkillAcquisition.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace LabScavs{public struct OwnedSkillState:Unity.Netcode.INetworkSerializable,IEquatable<OwnedSkillState>{public int Index;public int Level;public OwnedSkillState(int index,int level){Index=index;Level=level;}public bool Equals(OwnedSkillState other)=>Index==other.Index&&Level==other.Level;public void NetworkSerialize<T>(Unity.Netcode.BufferSerializer<T> serializer) where T:Unity.Netcode.IReaderWriter{serializer.SerializeValue(ref Index);serializer.SerializeValue(ref Level);}}
/// <summary>
/// Level bounds are checked only after ValidateOwned has passed, so null, duplicate and
/// unimplemented ids have already been rejected. Each level must lie in 1..MaxLevel.
/// </summary>
public static class RankedSkills{public static bool Validate(SkillCatalog catalog,IReadOnlyCollection<SkillRank> owned,out string error){if(owned==null){error="等级状态缺失。";return false;}if(!SkillAcquisition.ValidateOwned(catalog,owned.Select(s=>s.id).ToArray(),out error))return false;if(owned.Any(s=>s.level<1||s.level>catalog.Find(s.id).MaxLevel)){error="技能等级越界。";return false;}return true;}
/// <summary>
/// Skills not yet owned, or owned below MaxLevel, qualify, so this lists new skills and upgrades. Validate runs first because
/// duplicate ids would make ToDictionary throw.
/// </summary>
public static SkillDefinition[] Eligible(SkillCatalog catalog,string profession,IReadOnlyCollection<SkillRank> owned){string error;if(!Validate(catalog,owned,out error))throw new ArgumentException(error);var levels=owned.ToDictionary(s=>s.id,s=>s.level);return catalog.Data.skills.Where(skill=>skill.IsFamilyAvailable(profession)&&catalog.IsImplemented(skill.id)&&(!levels.TryGetValue(skill.id,out var level)||level<skill.MaxLevel)&&skill.HasPrerequisite(key=>levels.ContainsKey(key))).ToArray();}
/// <summary>
/// A level of 0 marks a skill that is not yet owned, since Validate rejects owned levels below 1.
/// New skills go through SkillAcquisition.TryPlan and enter at level 1, while existing levels are
/// copied. An upgrade fails at MaxLevel, on any non-empty replace, or when a prerequisite is
/// missing. Otherwise it raises only that entry and keeps the list order, so level 2 of max 3
/// becomes 3, and a further request fails.
/// </summary>
public static bool TryPlan(SkillCatalog catalog,IReadOnlyCollection<SkillRank> owned,string id,string replace,out SkillRank[] next,out string error){next=null;if(!Validate(catalog,owned,out error))return false;var skill=catalog.Find(id);if(skill==null||!catalog.IsImplemented(id)){error="技能不存在。";return false;}var level=owned.FirstOrDefault(s=>s.id==id).level;if(level==0){if(!SkillAcquisition.TryPlan(catalog,owned.Select(s=>s.id).ToArray(),id,replace,out var keys,out error))return false;next=keys.Select(key=>new SkillRank(key,key==id?1:owned.First(s=>s.id==key).level)).ToArray();return true;}if(level>=skill.MaxLevel||!string.IsNullOrEmpty(replace)||!skill.HasPrerequisite(key=>owned.Any(s=>s.id==key))){error="技能已满级、缺少前置或升级请求包含替换。";return false;}next=owned.Select(s=>s.id==id?new SkillRank(id,level+1):s).ToArray();error="";return true;}}
}

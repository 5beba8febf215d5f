/*
 * Checks and plans first-time learning of skills by id, with no levels. ValidateOwned sets its
 * error before checking, so every early failure carries it. It rejects a null catalog or list,
 * null ids, ordinal duplicates and unimplemented ids.
 */
using System;using System.Collections.Generic;using System.Linq;
namespace LabScavs{public static class SkillAcquisition{public static bool ValidateOwned(SkillCatalog catalog,IReadOnlyCollection<string> owned,out string error){error="技能持有状态无效。";if(catalog==null||owned==null)return false;var seen=new HashSet<string>(StringComparer.Ordinal);foreach(var key in owned){if(key==null||!seen.Add(key)||!catalog.IsImplemented(key))return false;}error="";return true;}
/// <summary>
/// Error is reassigned before each check, so a failure reports the rule that stopped it. Success
/// appends the selected id after the owned ids, keeping their order.
/// </summary>
public static bool TryPlan(SkillCatalog catalog,IReadOnlyCollection<string> owned,string selectedId,string replaceActiveId,out string[] next,out string error){next=null;if(!ValidateOwned(catalog,owned,out error))return false;var selected=catalog.Find(selectedId);error="技能尚未实现或不存在。";if(selected==null||!catalog.IsImplemented(selectedId))return false;var result=new List<string>(owned);error="本入口仅处理首次获取；升级由等级入口处理。";if(result.Contains(selectedId))return false;error="当前未拥有所需前置技能。";if(!selected.HasPrerequisite(result.Contains))return false;if(!string.IsNullOrEmpty(replaceActiveId)){error="学习保留所有已学技能；请在角色面板调整已装备主动。";return false;}result.Add(selectedId);next=result.ToArray();error="";return true;}}
}

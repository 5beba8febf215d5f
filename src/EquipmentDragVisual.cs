/*
 * Holds a snapshot of one dragged held item (instance id, slot, definition and pack index) and
 * rebinds it to fresh pack data on each Refresh. Begin captures the item, and Refresh looks the id
 * up again in the new pack. The drag ends if the item is gone, interaction is off, or any captured
 * field differs. Clear resets everything, and Active depends only on whether a source reference is
 * held.
 */
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// UI 拖动期间使用的装备快照。装备可以独立于背包列表中移动或消失，
    /// 因此不能把拖拽对象缓存为数组索引。每帧按实例编号重新解析。
    /// </summary>
    public sealed class EquipmentDragVisual
    {
        string id = "";
        string slot = "";
        string definition = "";
        int index = -1;
        DungeonHeldItem source;

        public bool Active => source != null;
        public string ItemId => id;
        public string SourceSlot => slot;
        /// <summary>
        /// When the held item carries no equipment instance, a fresh one is built from its id and
        /// definition on every read.
        /// </summary>
        public EquipmentInstance Instance => source == null ? null : source.equipment ?? new EquipmentInstance
        {
            instanceId = source.id,
            definitionId = source.definition
        };

        /// <summary>
        /// 记录当前条目的实例编号、槽位、装备定义和背包坐标。
        /// </summary>
        public void Begin(DungeonHeldItem item)
        {
            Clear();
            // An item without an id is never tracked, so the snapshot stays cleared and Active
            // stays false.
            if (item == null || string.IsNullOrEmpty(item.id))
            {
                return;
            }
            source = item;
            id = item.id;
            slot = item.slot ?? "";
            definition = item.definition;
            index = item.index;
        }

        /// <summary>
        /// 最新服务器状态到来时重新绑定 pack 引用并核对身份。装备消失，
        /// 或其定义、槽位、背包坐标发生变化时结束拖拽。
        /// </summary>
        public void Refresh(DungeonPack pack, bool canInteract)
        {
            if (!Active)
            {
                return;
            }
            // When interaction is disallowed the lookup is skipped, which forces the clear below.
            DungeonHeldItem current = canInteract && pack?.items != null
                ? pack.items.FirstOrDefault(item => item.id == id)
                : null;
            if (current == null || current.definition != definition
                || (current.slot ?? "") != slot || current.index != index)
            {
                Clear();
                return;
            }
            source = current;
        }

        public void Clear()
        {
            source = null;
            id = slot = definition = "";
            index = -1;
        }
    }
}

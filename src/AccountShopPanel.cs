using System;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    /// <summary>
    /// The main menu's account shop: buys equipment from the service's shelf and sells warehouse
    /// items for account gold. Every change goes through AccountClient.ShopRequest, so the shelf,
    /// the gold and the warehouse shown are always the service's. An uncertain reply keeps the
    /// request, and "重试" sends the same operation again; the operation id lets the service
    /// apply it at most once.
    /// </summary>
    public sealed class AccountShopPanel
    {
        /// <summary>
        /// Rows are 66 design units apart in both lists, so a scroll of 198 puts row 3 at the top.
        /// </summary>
        public const float RowHeight = 66f;
        public const string ShopRoute = "/api/shop";
        public const string BuyRoute = "/api/shop/buy";
        public const string SellRoute = "/api/shop/sell";
        public const string UpgradeRoute = "/api/shop/upgrade";

        [Serializable]
        private sealed class ShopOperation
        {
            public string operationId, offerId, instanceId;
            public int level;
        }

        /// <summary>
        /// false lists the shelf (buy), true lists the warehouse (sell).
        /// </summary>
        bool inventory;
        Vector2 scroll;
        /// <summary>
        /// Details of the item under the pointer, rebuilt on every draw; "" when none.
        /// </summary>
        string details = "";
        string message = "";
        string retryRoute;
        ShopOperation retryBody;
        GUIStyle title, text, muted, gold, button;

        public bool IsOpen { get; private set; }
        public AccountShopSnapshot Snapshot { get; private set; }

        public void Open()
        {
            IsOpen = true;
            inventory = false;
            scroll = Vector2.zero;
            details = "";
            retryRoute = null;
            retryBody = null;
            message = "正在读取商店…";
            AccountClient.Instance?.ShopRequest(ShopRoute, null, Loaded);
        }

        /// <summary>
        /// Stays open while a request runs, so its answer is never lost.
        /// </summary>
        public void Close()
        {
            if (AccountClient.Instance != null && AccountClient.Instance.Busy) return;
            IsOpen = false;
            Snapshot = null;
            details = "";
            retryRoute = null;
            retryBody = null;
            message = "";
        }

        private void Loaded(AccountShopResponse response, string error, bool uncertain)
        {
            if (response == null) { message = error; return; }
            Snapshot = response.shop;
            message = "";
        }

        private void Send(string route, ShopOperation body)
        {
            AccountClient client = AccountClient.Instance;
            if (client == null) return;
            message = "正在提交…";
            client.ShopRequest(route, body, (response, error, uncertain) =>
            {
                if (response != null)
                {
                    Snapshot = response.shop;
                    retryRoute = null;
                    retryBody = null;
                    message = route == BuyRoute ? "已购买，装备已放入仓库。"
                        : route == SellRoute ? "已出售。" : "商店已升级。";
                    return;
                }
                // A refused change is final; an uncertain one may have been applied, so only the
                // same operation id may be sent again.
                retryRoute = uncertain ? route : null;
                retryBody = uncertain ? body : null;
                message = uncertain ? error + " 结果未确认，可重试原操作。" : error;
            });
        }

        private static ShopOperation Operation() =>
            new ShopOperation { operationId = Guid.NewGuid().ToString("N"), offerId = "", instanceId = "" };

        /// <summary>
        /// Lays the panel out in the menu's design units.
        /// </summary>
        public void Draw()
        {
            if (!IsOpen) return;
            UiTheme.Backdrop(new Rect(0, 0, Screen.width, Screen.height));
            Matrix4x4 oldMatrix = GUI.matrix;
            float scale = RoomScreen.MenuScale(Screen.width, Screen.height);
            GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
            try { DrawContent(Screen.width / scale, Screen.height / scale); }
            finally { GUI.matrix = oldMatrix; }
        }

        public static Rect PanelRect(float width, float height) =>
            new Rect(Mathf.Round(width / 2 - 450), Mathf.Round(height / 2 - 320), 900, 640);

        /// <summary>
        /// The scrolled list: five rows are visible.
        /// </summary>
        public static Rect ListRect(float width, float height)
        {
            Rect panel = PanelRect(width, height);
            return new Rect(panel.x + 24, panel.y + 150, panel.width - 48, RowHeight * 5);
        }

        /// <summary>
        /// Icon and name of a row, in list content units (before scrolling).
        /// </summary>
        public static Rect IconRect(int row) => new Rect(8, row * RowHeight + 8, 50, 50);
        public static Rect NameRect(int row, float rowWidth) => new Rect(70, row * RowHeight + 6, rowWidth - 330, 28);

        private void Styles()
        {
            if (title != null) return;
            title = UiTheme.Label(UiTuning.Current.characterHeading, true, UiTheme.Gold);
            text = UiTheme.Label(UiTuning.Current.menuText);
            muted = UiTheme.Label(UiTuning.Current.menuSmall, false, UiTheme.Muted);
            gold = UiTheme.Label(UiTuning.Current.menuText, true, UiTheme.Gold);
            button = UiTheme.Button(UiTuning.Current.characterButton);
        }

        /// <summary>
        /// Items for the current list: the shelf's offers, or the warehouse (equipped items are not
        /// for sale).
        /// </summary>
        private EquipmentInstance[] Items(CharacterProfile profile)
        {
            if (!inventory) return Snapshot?.offers?.Select(o => o.item).ToArray() ?? Array.Empty<EquipmentInstance>();
            if (profile?.inventoryInstances == null) return Array.Empty<EquipmentInstance>();
            return profile.inventoryInstances.Select(id => CharacterInstances.Find(profile, id)).Where(i => i != null).ToArray();
        }

        private void DrawContent(float width, float height)
        {
            Styles();
            details = "";
            AccountClient client = AccountClient.Instance;
            CharacterProfile profile = client?.Snapshot?.character;
            bool idle = client != null && !client.Busy && !client.UseOffline && client.LoggedIn;
            Vector2 pointer = Event.current.mousePosition;
            Rect panel = PanelRect(width, height);
            UiTheme.Panel(panel, false, UiTheme.Gold);
            UiTheme.DrawText(new Rect(panel.x + 24, panel.y + 18, 300, 40), "账号商店", title);
            UiTheme.DrawText(new Rect(panel.x + 330, panel.y + 26, 260, 30), Snapshot == null ? "商店等级 —"
                : "商店等级 " + Snapshot.level + " / " + Snapshot.maximumLevel, muted);
            UiTheme.DrawText(new Rect(panel.x + 600, panel.y + 24, 200, 32), "金币 " + (profile?.gold ?? 0), gold);
            bool closable = client == null || !client.Busy;
            GUI.enabled = closable;
            if (UiTheme.DrawButton(new Rect(panel.xMax - 54, panel.y + 22, 32, 32), "×", UiTheme.PlainButton(UiTuning.Current.characterButton))) Close();
            GUI.enabled = true;
            UiTheme.Divider(new Rect(panel.x + 24, panel.y + 64, panel.width - 48, 1));
            if (UiTheme.DrawButton(new Rect(panel.x + 24, panel.y + 76, 200, 36), "购买", inventory ? button : UiTheme.Primary(UiTuning.Current.characterButton))) { inventory = false; scroll = Vector2.zero; }
            if (UiTheme.DrawButton(new Rect(panel.x + 236, panel.y + 76, 200, 36), "出售", inventory ? UiTheme.Primary(UiTuning.Current.characterButton) : button)) { inventory = true; scroll = Vector2.zero; }
            UiTheme.DrawText(new Rect(panel.x + 452, panel.y + 80, panel.width - 476, 30), inventory
                ? "仓库装备按实际价值出售；已装备的需先卸下。" : "购买的装备放入仓库。", muted);
            UiTheme.DrawText(new Rect(panel.x + 24, panel.y + 116, panel.width - 48, 30), message, text);

            Rect list = ListRect(width, height);
            EquipmentInstance[] items = Items(profile);
            float rowWidth = list.width - 20;
            // Hover is tested in content units, so it does not depend on how the scroll view maps
            // the pointer; outside the list nothing is hovered.
            bool listHover = list.Contains(pointer);
            Vector2 contentPoint = pointer - list.position + scroll;
            scroll = GUI.BeginScrollView(list, scroll, new Rect(0, 0, rowWidth, Mathf.Max(list.height, items.Length * RowHeight)));
            if (items.Length == 0)
                UiTheme.DrawText(new Rect(8, 8, rowWidth - 16, 60), Snapshot == null && !inventory ? "商店尚未读取。"
                    : inventory ? "仓库没有可出售的装备。" : "货架已售空。", muted);
            for (int i = 0; i < items.Length; i++)
            {
                EquipmentInstance item = items[i];
                EquipmentDefinition definition = CharacterBalance.Current.Item(item.definitionId);
                Rect icon = IconRect(i);
                UiTheme.Divider(new Rect(0, (i + 1) * RowHeight - 1, rowWidth, 1));
                if (definition != null) EquipmentIcons.DrawSlot(icon, definition, false, item);
                UiTheme.DrawText(NameRect(i, rowWidth), definition == null ? item.definitionId : EquipmentGenerator.Name(item), text);
                int price = inventory ? EquipmentGenerator.SellValue(item) : Snapshot.offers[i].value;
                UiTheme.DrawText(new Rect(70, i * RowHeight + 34, rowWidth - 330, 26),
                    item.level + "级 · " + (definition?.qualityName ?? "") + " · " + (inventory ? "售价 " : "价格 ") + price + " 金币", muted);
                if (definition != null && EquipmentUiPointer.ShowDetails(icon, contentPoint, listHover && IsOpen, Application.isFocused, false))
                    details = EquipmentGenerator.Details(item);
                GUI.enabled = idle && retryBody == null && (inventory || (profile?.gold ?? 0) >= price);
                if (UiTheme.DrawButton(new Rect(rowWidth - 180, i * RowHeight + 12, 170, 40), (inventory ? "出售 " : "购买 ") + price + " 金币", button))
                {
                    ShopOperation body = Operation();
                    if (inventory) body.instanceId = item.instanceId; else body.offerId = Snapshot.offers[i].offerId;
                    Send(inventory ? SellRoute : BuyRoute, body);
                }
                GUI.enabled = true;
            }
            GUI.EndScrollView();

            float y = list.yMax + 16;
            int? upgrade = Snapshot == null || Snapshot.level >= Snapshot.maximumLevel ? null
                : EquipmentGeneration.Current.Generation.shopLevels.FirstOrDefault(l => l.level == Snapshot.level)?.nextUpgradeCost;
            GUI.enabled = idle && retryBody == null && upgrade.HasValue && (profile?.gold ?? 0) >= upgrade.Value;
            if (UiTheme.DrawButton(new Rect(panel.x + 24, y, 300, 40), upgrade.HasValue ? "升级商店 · " + upgrade.Value + " 金币" : "商店已满级", button))
            {
                ShopOperation body = Operation();
                body.level = Snapshot.level;
                Send(UpgradeRoute, body);
            }
            GUI.enabled = idle && retryBody != null;
            if (UiTheme.DrawButton(new Rect(panel.x + 340, y, 200, 40), "重试", button)) Send(retryRoute, retryBody);
            GUI.enabled = idle;
            if (UiTheme.DrawButton(new Rect(panel.x + 556, y, 140, 40), "刷新", button)) client.ShopRequest(ShopRoute, null, Loaded);
            GUI.enabled = closable;
            if (UiTheme.DrawButton(new Rect(panel.xMax - 184, y, 160, 40), "返回", button)) Close();
            GUI.enabled = true;
            IconHover.Draw(new Rect(0, 0, width, height), pointer, details);
        }
    }
}

// Stand-in for the account service: the account shop (/api/shop...). Each account has a shelf stocked
// from the game's equipment-generation rules (mainMenuShop: offers and grade weights per shop level,
// an automatic restock each day at the configured UTC time). Buying takes the offer's value in gold
// and puts the item in the warehouse; selling takes a warehouse item (not an equipped one) for its
// sell value. Each change carries an operation id and is applied at most once.
using System;
using System.Linq;
using LabScavs;
using UnityEngine;

namespace AccountService
{
    public sealed partial class AccountStore
    {
        [Serializable]
        private sealed class ShopOperation
        {
            public string operationId, offerId, instanceId;
            public int level;
        }

        private readonly System.Random random = new System.Random();

        private string ShopView(string bearer)
        {
            Account account = Authenticate(bearer).Account;
            Stock(account, false);
            return ShopReply(account);
        }

        private string Buy(string bearer, ShopOperation operation)
        {
            Account account = Authenticate(bearer).Account;
            if (Replayed(account, operation)) return ShopReply(account);
            Unlocked(account);
            Stock(account, false);
            AccountShopOffer offer = account.Offers.FirstOrDefault(o => o.offerId == operation.offerId)
                ?? throw new ServiceError(409, "offer_gone", "商品已售出或货架已刷新。");
            if (account.Character.gold < offer.value) throw new ServiceError(409, "gold", "金币不足。");
            CharacterProfile next = account.Character.Copy();
            next.instances = next.instances.Concat(new[] { offer.item.Copy() }).ToArray();
            next.inventoryInstances = next.inventoryInstances.Concat(new[] { offer.item.instanceId }).ToArray();
            next.gold -= offer.value;
            Apply(account, next, operation);
            account.Offers.Remove(offer);
            return ShopReply(account);
        }

        private string Sell(string bearer, ShopOperation operation)
        {
            Account account = Authenticate(bearer).Account;
            if (Replayed(account, operation)) return ShopReply(account);
            Unlocked(account);
            CharacterProfile next = account.Character.Copy();
            if (string.IsNullOrEmpty(operation.instanceId) || !next.inventoryInstances.Contains(operation.instanceId))
                throw new ServiceError(409, "not_in_warehouse", "只能出售仓库中的装备；已装备的需先卸下。");
            EquipmentInstance item = CharacterInstances.Find(next, operation.instanceId);
            int value = EquipmentGenerator.SellValue(item);
            next.instances = next.instances.Where(i => i.instanceId != operation.instanceId).ToArray();
            next.inventoryInstances = next.inventoryInstances.Where(id => id != operation.instanceId).ToArray();
            next.gold = checked(next.gold + value);
            Apply(account, next, operation);
            Stock(account, false);
            return ShopReply(account);
        }

        /// <summary>
        /// The request names the level it upgrades from, so a repeated click cannot pay twice.
        /// </summary>
        private string Upgrade(string bearer, ShopOperation operation)
        {
            Account account = Authenticate(bearer).Account;
            if (Replayed(account, operation)) return ShopReply(account);
            Unlocked(account);
            EquipmentGenerationData rules = EquipmentGeneration.Current.Generation;
            if (operation.level != account.ShopLevel) throw new ServiceError(409, "level_changed", "商店等级已变化，请刷新。");
            int? cost = rules.shopLevels.First(l => l.level == account.ShopLevel).nextUpgradeCost;
            if (account.ShopLevel >= rules.maximumShopLevel || !cost.HasValue) throw new ServiceError(409, "maximum_level", "商店已满级。");
            if (account.Character.gold < cost.Value) throw new ServiceError(409, "gold", "金币不足。");
            CharacterProfile next = account.Character.Copy();
            next.gold -= cost.Value;
            Apply(account, next, operation);
            account.ShopLevel++;
            Stock(account, true);
            return ShopReply(account);
        }

        private static bool Replayed(Account account, ShopOperation operation)
        {
            if (string.IsNullOrEmpty(operation.operationId) || operation.operationId.Length > 64)
                throw new ServiceError(400, "operation", "缺少操作编号。");
            return account.Operations.Contains(operation.operationId);
        }

        private static void Apply(Account account, CharacterProfile next, ShopOperation operation)
        {
            CharacterInstances.Project(next);
            if (!CharacterRules.Validate(next, CharacterBalance.Current, out string error))
                throw new ServiceError(409, "invalid_character", error);
            Commit(account, next);
            account.Operations.Add(operation.operationId);
        }

        /// <summary>
        /// Restocks when forced, when the shelf was never stocked, or when the daily restock time
        /// has passed since the last stocking.
        /// </summary>
        private void Stock(Account account, bool force)
        {
            EquipmentGenerationData rules = EquipmentGeneration.Current.Generation;
            DateTimeOffset now = Now();
            var today = new DateTimeOffset(now.Year, now.Month, now.Day, rules.shopAutomaticHour, rules.shopAutomaticMinute, 0, TimeSpan.Zero);
            DateTimeOffset restock = today <= now ? today : today.AddDays(-1);
            if (!force && account.StockedAt != default && account.StockedAt >= restock) return;
            EquipmentShopLevel level = rules.shopLevels.First(l => l.level == account.ShopLevel);
            EquipmentDefinition[] bases = CharacterBalance.Current.items.Where(i => i.level == 0).ToArray();
            long total = level.gradeWeights.Sum(w => (long)w);
            account.Offers.Clear();
            for (int n = 0; n < level.offerCount; n++)
            {
                long pick = (long)(random.NextDouble() * total), cursor = 0;
                int grade = 0;
                for (int g = 0; g < level.gradeWeights.Length; g++) { cursor += level.gradeWeights[g]; if (pick < cursor) { grade = g; break; } }
                EquipmentDefinition definition = bases[random.Next(bases.Length)];
                EquipmentInstance item = EquipmentGenerator.Generate(definition.id, grade,
                    Guid.NewGuid().ToString("N"), random.NextDouble);
                account.Offers.Add(new AccountShopOffer { offerId = Guid.NewGuid().ToString("N"), item = item, value = EquipmentGenerator.Value(item) });
            }
            account.StockedAt = now;
        }

        private string ShopReply(Account account)
        {
            return JsonUtility.ToJson(new AccountShopResponse
            {
                account = Snapshot(account),
                shop = new AccountShopSnapshot
                {
                    level = account.ShopLevel, maximumLevel = EquipmentGeneration.Current.Generation.maximumShopLevel,
                    offers = account.Offers.Select(o => new AccountShopOffer { offerId = o.offerId, item = o.item.Copy(), value = o.value }).ToArray()
                },
                syncFile = SyncFile(account), tampered = false
            });
        }
    }
}

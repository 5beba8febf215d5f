/*
 * Stores dungeon ledgers either through the current account authority or as JSON files in a folder
 * beside the local profile. The same path handles local run entry and settlement. BeginLocal
 * removes entry items from the offline profile and records the run id. A later RecoverLocal uses
 * that id to get or create an Abandoned receipt through Recover. SettleLocal then applies the
 * receipt to the profile.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace LabScavs
{
    // Local logout recovery only; refusal leaves the profile untouched.
    public static class DungeonStore
    {
        public static string Root => Path.Combine(
            Path.GetDirectoryName(CharacterStore.ProfilePath), "DungeonAuthority");
        public static void Save(DungeonLedgerData ledger, string root = null)
        {
            // Impersonated test runs may be served by a trusted host, but must
            // never become a read fallback for a new local service.
            if (ledger.testRun && AccountAuthority.Current == null) return;
            if (AccountAuthority.Current != null)
            {
                if (ledger.testRun) throw new IOException("可信账号不允许写入测试局资产。");
                AccountAuthority.Current.Save(ledger);
                return;
            }
            // A run id must be a 32-digit GUID in "N" format, which also keeps the file name free
            // of path separators.
            if (!Guid.TryParseExact(ledger.runId, "N", out _))
                throw new ArgumentException("Invalid run ID");
            root = root ?? Root;
            Directory.CreateDirectory(root);
            Atomic(Path.Combine(root, ledger.runId + ".json"), JsonUtility.ToJson(ledger, true));
        }
        public static DungeonLedgerData Load(string run, string root = null)
        {
            if (!Guid.TryParseExact(run, "N", out _)) return null;
            if (AccountAuthority.Current != null) return AccountAuthority.Current.Load(run);
            var path = Path.Combine(root ?? Root, run + ".json");
            if (!File.Exists(path)) return null;
            var ledger = JsonUtility.FromJson<DungeonLedgerData>(File.ReadAllText(path));
            // Only version 1 ledgers whose stored runId matches the requested id are returned;
            // anything else yields null.
            return ledger?.runId == run && ledger.version == 1 ? ledger : null;
        }
        public static DungeonReceipt Recover(string run, string player, string root = null)
        {
            var ledger = Load(run, root);
            if (ledger == null) return null;
            var existing = ledger.receipts.FirstOrDefault(r => r.playerId == player);
            // Returning an existing receipt means repeated recovery never settles the same player
            // twice.
            if (existing != null) return existing;
            var inventory = new DungeonInventory(ledger, CharacterBalance.Current, DungeonRules.Current);
            if (inventory.Account(player) == null) return null;
            // The receipt is created and saved to the ledger before it is returned.
            var receipt = inventory.Settle(player, DungeonOutcome.Abandoned);
            Save(ledger, root);
            return receipt;
        }
        public static bool RecoverLocal(out string error)
        {
            error = "";
            var profile = CharacterStore.Current;
            // No pending run means there is nothing to recover.
            if (string.IsNullOrEmpty(profile.dungeonRunId)) return true;
            try
            {
                var receipt = Recover(profile.dungeonRunId, profile.playerId);
                if (receipt == null) { error = "上一局由其他服务器记录；连接原服务器即可取回结算。"; return false; }
                return SettleLocal(receipt, out error);
            }
            catch (IOException) { error = "结算记录暂时无法读取，请重试；原档与携带记录已保留。"; return false; }
        }
        /// <summary>
        /// Writes a UTF-8 temp file without a BOM. An existing target is replaced and its previous
        /// contents are kept as .bak; a first write simply moves the temp file into place.
        /// </summary>
        private static void Atomic(string path, string contents)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, contents, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak");
            else File.Move(temp, path);
        }

        public static bool BeginLocal(string run, string player, EquipmentInstance[] entry,
            bool test, out string error)
        {
            error = "";
            // Online, the account service owns the entry; nothing local changes.
            if (AccountClient.Online)
            {
                if (test) { error = "测试局不写入可信账号。"; return false; }
                return AccountClient.Instance.LoggedIn;
            }
            if (test) return true;
            var profile = CharacterStore.Current.Copy();
            if (profile.version != 5 || profile.playerId != player)
                { error = "角色身份与地下城不一致"; return false; }
            // Beginning the same run again succeeds without removing items twice.
            if (profile.dungeonRunId == run) return true;
            if (!string.IsNullOrEmpty(profile.dungeonRunId))
                { error = "上一局携带物品仍待原权威端结算"; return false; }
            // Verify every selected item still matches the profile before the
            // atomic insurance move; never burn anything from a stale snapshot.
            if (entry.Any(e => CharacterInstances.Find(profile, e.instanceId)?.definitionId != e.definitionId))
                    { error = "入场装备已变化"; return false; }
            // Entry items are removed from instances, inventory and equipped slots, and copies are
            // kept in dungeonEntry for settlement.
            var ids = entry.Select(e => e.instanceId).ToArray();
            profile.dungeonRunId = run;
            profile.dungeonEntry = entry.Select(i => i.Copy()).ToArray();
            profile.instances = profile.instances.Where(i => !ids.Contains(i.instanceId)).ToArray();
            profile.inventoryInstances = profile.inventoryInstances
                .Where(id => !ids.Contains(id)).ToArray();
            foreach (string slot in new[] { "weapon", "armor", "accessory" })
                if (ids.Contains(CharacterInstances.EquippedInstance(profile, slot)))
                    CharacterInstances.SetSlot(profile, slot, "");
            CharacterInstances.Project(profile);
            return CharacterStore.Save(profile, out error);
        }

        public static bool SettleLocal(DungeonReceipt receipt, out string error)
        {
            error = "";
            // Test receipts never touch the profile.
            if (receipt.testRun) return true;
            if (AccountClient.Online)
            {
                // The server already applied this signed receipt; reject presence
                // can arrive before that final save, so refresh without trusting
                // the earlier empty carry as an account view.
                AccountClient.Instance.RefreshSoon();
                return AccountClient.Instance.LoggedIn;
            }
            // An invalid receipt makes the apply step throw, and the stored profile is not saved
            // over.
            try { return CharacterStore.Save(CharacterInstances.Apply(CharacterStore.Current, receipt, CharacterBalance.Current), out error); }
            catch (Exception e) when (e is ArgumentException || e is OverflowException)
                { error = "结算凭据无效，原存档保留"; return false; }
        }
    }
}

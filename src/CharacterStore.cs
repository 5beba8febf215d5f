/*
 * Finds where the local character profile lives, loads it with fallbacks, and saves it either
 * through the account service or to disk. Current prefers the account profile, then a cached copy,
 * and loads from ProfilePath on first use. Load gives a default profile for a missing, oversized
 * or unreadable file and migrates versions 1 to 3. Every returned profile passes through
 * CharacterInstances.Upgrade. Notice holds a message for the UI. Save validates first, writes to a
 * temp file, swaps it in with a .bak backup, and refreshes the cache only for the default path.
 */
using System;
using System.IO;
using UnityEngine;

namespace LabScavs
{
    /// <summary>Player-owned character file with atomic save and automatic recovery of absent or damaged data.</summary>
    public static class CharacterStore
    {
        /// <summary>
        /// A command-line argument overrides the default location.
        /// </summary>
        public static string ProfilePath => TrainingSession.Argument("-labscavs-character-profile")
            ?? DefaultProfilePath(Application.platform, Application.dataPath, Application.persistentDataPath);
        /// <summary>
        /// The macOS player uses the persistent data path. Other platforms use the folder above the
        /// data folder, so "Game/Game_Data" gives "Game/UserData/character.json".
        /// </summary>
        public static string DefaultProfilePath(RuntimePlatform platform, string dataPath, string persistentPath) =>
            Path.GetFullPath(Path.Combine(
                platform == RuntimePlatform.OSXPlayer ? persistentPath : Path.Combine(dataPath, ".."), "UserData", "character.json"));
        static CharacterProfile current;
        /// <summary>
        /// The disk load runs once. After that the cached profile is reused until Save replaces it.
        /// </summary>
        public static CharacterProfile Current => AccountClient.Profile ?? current ?? (current = Load(ProfilePath));
        public static string Notice { get; private set; } = "";
        public static CharacterProfile Load(string path)
        {
            // A missing file yields a fresh default profile and leaves Notice unchanged.
            if (!File.Exists(path)) return CharacterInstances.Upgrade(CharacterRules.NewProfile(CharacterBalance.Current), CharacterBalance.Current);
            try
            {
                // Files over 4 MiB are rejected before reading, which sends them to the
                // default-profile catch.
                if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new InvalidDataException();
                var loaded = JsonUtility.FromJson<CharacterProfile>(File.ReadAllText(path));
                // Versions 1 to 3 go through legacy migration. Everything else, including a null
                // parse result, is checked by Validate.
                if (loaded != null && loaded.version >= 1 && loaded.version <= 3)
                {
                    if (!CharacterRules.TryMigrateLegacy(loaded, CharacterBalance.Current, out var migrated)) throw new InvalidDataException();
                    Notice = "旧角色已兼容载入；测试装备已卸下，新装备已入仓。保存时升级并备份原档。";
                    return CharacterInstances.Upgrade(migrated, CharacterBalance.Current);
                }
                if (!CharacterRules.Validate(loaded, CharacterBalance.Current, out _)) throw new InvalidDataException();
                // Version 4 gets a notice that items upgrade on save, and any other valid version
                // clears the notice.
                Notice = loaded.version == 4 ? "旧角色已载入；物品将在保存时升级为独立实例并备份原档。" : "";
                return CharacterInstances.Upgrade(loaded, CharacterBalance.Current);
            }
            catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is InvalidDataException)
            {
                Notice = "角色存档无法读取，已载入默认角色；原文件保留，保存时会备份。";
                return CharacterInstances.Upgrade(CharacterRules.NewProfile(CharacterBalance.Current), CharacterBalance.Current);
            }
        }
        public static bool Save(CharacterProfile profile, out string error, string path = null)
        {
            // Validation runs before any write, so an invalid profile leaves the file, the account
            // and the cache unchanged.
            if (!CharacterRules.Validate(profile, CharacterBalance.Current, out error)) return false;
            // Only a save to the default path goes online. An explicit path always writes to disk.
            if (AccountClient.Online && path == null) return AccountClient.Instance.Save(profile, out error);
            path = path ?? ProfilePath;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                string temp = path + ".tmp", backup = path + ".bak";
                File.WriteAllText(temp, JsonUtility.ToJson(profile, true), new System.Text.UTF8Encoding(false));
                // An existing file is swapped for the temp file and kept as .bak. A first save
                // simply moves the temp file into place.
                if (File.Exists(path)) File.Replace(temp, path, backup); else File.Move(temp, path);
                // The cache stores a copy rather than the caller's object. The path check is plain
                // string equality.
                if (path == ProfilePath) current = profile.Copy();
                Notice = "";
                return true;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                error = "保存失败，请把游戏解压到可写文件夹后再试。原存档未覆盖。";
                return false;
            }
        }
    }
}

/*
 * Stores and persists how four actions are assigned to the four action-bar slots. ActionBarLayout
 * holds the slot order and ActionBarBindings keeps one cached copy, loaded from a file next to the
 * character profile. Missing, oversized or invalid files fall back to the default order. A swap
 * changes memory first and then writes the file through a temporary file.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LabScavs
{
    [Serializable]
    public sealed class ActionBarLayout
    {
        /// <summary>
        /// Index is the slot position and value is the action number. Valid accepts only an
        /// arrangement of exactly 0, 1, 2 and 3.
        /// </summary>
        public int[] actions = { 0, 1, 2, 3 };
        public bool Valid => actions != null && actions.Length == 4 && actions.OrderBy(x => x).SequenceEqual(new[] { 0, 1, 2, 3 });
        public bool Swap(int from, int to)
        {
            if (!Valid || from < 0 || from >= 4 || to < 0 || to >= 4 || from == to) return false;
            var value = actions[from]; actions[from] = actions[to]; actions[to] = value;
            return true;
        }
        /// <summary>
        /// Returns -1 for an action not in the layout. A valid layout always contains 0 to 3.
        /// </summary>
        public int Position(int action) => Array.IndexOf(actions, action);
    }

    public static class ActionBarBindings
    {
        private static ActionBarLayout current;
        /// <summary>
        /// ChangeExtension replaces the profile's extension. For example, profile.json becomes
        /// profile.controls.json.
        /// </summary>
        public static string FilePath => Path.ChangeExtension(CharacterStore.ProfilePath, "controls.json");
        public static ActionBarLayout Current => current ?? (current = Load(FilePath));
        public static ActionBarLayout Load(string path)
        {
            try
            {
                // Files of 4096 bytes or more, unreadable JSON and invalid layouts all produce a
                // fresh default layout.
                if (File.Exists(path) && new FileInfo(path).Length < 4096)
                {
                    var value = JsonUtility.FromJson<ActionBarLayout>(File.ReadAllText(path));
                    if (value != null && value.Valid) return value;
                }
            }
            catch (Exception error) when (error is IOException || error is ArgumentException || error is UnauthorizedAccessException) { }
            return new ActionBarLayout();
        }
        /// <summary>
        /// Slot 3 is always LeftShift. Slots 0 to 2 take their keys from the skill catalog's
        /// activeKeys.
        /// </summary>
        public static string KeyAt(int position) => position == 3 ? nameof(KeyCode.LeftShift) : SkillCatalog.Current.Data.rules.activeKeys[position];
        public static string KeyFor(int action) => KeyAt(Current.Position(action));
        public static bool Swap(int from, int to)
        {
            // The in-memory swap happens before the write. If saving fails, a warning is logged
            // and true is still returned, so the change lasts for this session only.
            if (!Current.Swap(from, to)) return false;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                var temporary = FilePath + ".tmp";
                File.WriteAllText(temporary, JsonUtility.ToJson(Current, true));
                if (File.Exists(FilePath)) File.Replace(temporary, FilePath, null); else File.Move(temporary, FilePath);
            }
            catch (Exception error) when (error is IOException || error is UnauthorizedAccessException) { Debug.LogWarning("Action-bar layout changed for this session but could not be saved."); }
            return true;
        }
    }
}

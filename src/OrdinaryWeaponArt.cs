/*
 * Loads the weapon-art table from weapon-art.json on first use, validates it strictly and caches
 * it. Create uses the table to turn a weapon kind into a prefab instance, and Palm gives a grip
 * point from hand bones. PlayerHealthBars draws a label and a health bar above each room member
 * during combat, preparation or dungeon practice, drawing the local member last.
 */
using System;
using System.IO;
using UnityEngine;

namespace LabScavs
{
    [Serializable] public sealed class OrdinaryWeaponEntry
    {
        public string id, kind, prefab, handBone, bindingMode;
        public Vector3 rotationDegrees, gripOffsetCm;
    }

    [Serializable] public sealed class OrdinaryWeaponArt
    {
        public int schemaVersion;
        public string notes;
        public float surfaceSmoothness;
        public OrdinaryWeaponEntry[] entries;
        /// <summary>
        /// Filled on the first access to Current. If Load throws, this stays null, so the next
        /// access tries loading again.
        /// </summary>
        static OrdinaryWeaponArt current;
        public static OrdinaryWeaponArt Current => current ?? (current = Load());

        static OrdinaryWeaponArt Load()
        {
            var data = JsonUtility.FromJson<OrdinaryWeaponArt>(TuningJson.Read("weapon-art.json"));
            // The table must have schema 1, exactly 12 entries and a smoothness between 0 and 1.
            // Otherwise the load fails.
            if (data == null || data.schemaVersion != 1 || data.entries == null || data.entries.Length != 12
                || data.surfaceSmoothness < 0f || data.surfaceSmoothness > 1f) { throw new InvalidDataException("Invalid local weapon art."); }
            foreach (var entry in data.entries)
            {
                // Each entry needs a kind that parses to a WeaponKind other than Unarmed or Sword,
                // an id, and a prefab under OrdinaryWeaponsV2/Prefabs/. Because && binds tighter
                // than ||, each pair of tests means the hand bone or binding mode is none of the
                // allowed values.
                if (entry == null || !Enum.TryParse(entry.kind, out WeaponKind kind) || kind == WeaponKind.Unarmed || kind == WeaponKind.Sword
                    || string.IsNullOrEmpty(entry.id) || string.IsNullOrEmpty(entry.prefab)
                    || !entry.prefab.StartsWith("OrdinaryWeaponsV2/Prefabs/")
                    || entry.handBone != "Right_Hand" && entry.handBone != "Left_Hand"
                    || entry.bindingMode != "swordFrame" && entry.bindingMode != "wrist" && entry.bindingMode != "aimFrame")
                { throw new InvalidDataException("Invalid local weapon binding."); }
            }
            return data;
        }

        /// <summary>
        /// Matches on the enum's name string and returns the first matching entry, or null when
        /// there is none.
        /// </summary>
        public OrdinaryWeaponEntry Find(WeaponKind kind) => Array.Find(entries, e => e.kind == kind.ToString());

        /// <summary>
        /// Returns null for Unarmed, Sword or a kind without an entry. It throws if the prefab is
        /// missing from Resources. The layer is applied to the root and to every descendant.
        /// </summary>
        public static GameObject Create(Transform parent, WeaponKind kind, int layer)
        {
            if (kind == WeaponKind.Unarmed || kind == WeaponKind.Sword) return null;
            OrdinaryWeaponEntry entry = Current.Find(kind);
            if (entry == null) return null;
            GameObject asset = Resources.Load<GameObject>(entry.prefab);
            if (asset == null) throw new InvalidOperationException("Missing approved weapon " + entry.id);
            // Passing false keeps the prefab's local placement relative to the parent.
            GameObject instance = UnityEngine.Object.Instantiate(asset, parent, false);
            instance.name = "Approved " + entry.id;
            foreach (Transform child in instance.GetComponentsInChildren<Transform>())
                child.gameObject.layer = layer;
            return instance;
        }

        /// <summary>
        /// Averages the hand and its index and pinky proximal bones, whose names are made by
        /// replacing "_Hand", so Right_Hand looks for Right_IndexProximal. It searches from the
        /// StylizedCharacter ancestor, or from the hierarchy root if there is none. If either bone
        /// is missing, it returns the hand position.
        /// </summary>
        public static Vector3 Palm(Transform hand)
        {
            if (hand == null) return Vector3.zero;
            StylizedCharacter body = hand.GetComponentInParent<StylizedCharacter>();
            Transform root = body != null ? body.transform : hand.root;
            Transform index = null, pinky = null;
            foreach (var transform in root.GetComponentsInChildren<Transform>())
            {
                if (transform.name == hand.name.Replace("_Hand", "_IndexProximal")) index = transform;
                if (transform.name == hand.name.Replace("_Hand", "_PinkyProximal")) pinky = transform;
            }
            return index != null && pinky != null ? (hand.position + index.position + pinky.position) / 3f : hand.position;
        }
    }

    public static class PlayerHealthBars
    {
        static GUIStyle label;

        public static void Draw(NetworkRoom room, RoomMember local)
        {
            Camera camera = Camera.main;
            // Nothing is drawn outside combat, preparation or dungeon practice, or when there is
            // no main camera.
            if ((room.Phase != RoomPhase.Combat && room.Phase != RoomPhase.Preparing && !room.DungeonCanPractice) || camera == null) return;
            // The style is built lazily because GUI.skin can only be read during GUI drawing.
            label ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = UiTuning.Current.healthLabel };
            Color original = GUI.color;
            // The local member is drawn after everyone else so its bar ends up on top.
            foreach (RoomMember member in room.Members)
                if (member != local) DrawBar(member, room.Tuning, camera);
            DrawBar(local, room.Tuning, camera);
            GUI.color = original;
        }

        static void DrawBar(RoomMember member, RoomTuning values, Camera camera)
        {
            // A hidden body is still drawn only while dungeon practice is allowed and the member
            // is down and has not left the dungeon.
            if (!member.BodyVisible)
            {
                if (!member.Room.DungeonCanPractice || member.Health > 0 || member.DungeonExited) return;
            }
            NetworkPlayer motion = member.GetComponent<NetworkPlayer>();
            Vector3 screen = camera.WorldToScreenPoint(motion.RenderPosition + Vector3.up * values.healthBarHeightOffset);
            // A point behind the camera gives z <= 0 and is skipped.
            if (screen.z <= 0f) return;
            float left = screen.x - values.healthBarWidth * 0.5f;
            // GUI coordinates start at the top, so the screen y value is flipped.
            float y = Screen.height - screen.y;
            GUI.color = Color.white;
            string textName = (member.IsOwner ? "YOU " : "") + member.CharacterName + "  T" + member.Team;
            string health = member.Health > 0 ? member.Health + "/" + member.MaxHealth : "DOWN  0/" + member.MaxHealth;
            string name = textName + "  " + health;
            float textWidth = Mathf.Max(values.healthBarWidth + 16f, label.CalcSize(new GUIContent(name)).x);
            NetworkSkills skills = member.GetComponent<NetworkSkills>();
            SkillPresentation appearance = SkillCatalog.Current.Data.presentation;
            // When status icons will be drawn, the name label is raised by one icon size plus gap
            // to make room.
            float iconReserve = member.Health > 0 && TimedStatusHud.HasResources(skills)
                ? appearance.statusIconSize + appearance.statusGap : 0f;
            GUI.Label(new Rect(screen.x - textWidth * 0.5f, y - 23f - iconReserve, textWidth, 22f), name, label);
            HealthBarDisplay.Draw(new Rect(left, y, values.healthBarWidth, values.healthBarHeight), member.Health, member.MaxHealth,
                skills != null ? skills.Shield : 0f, member.VisualColor, motion.Tuning.healthBackgroundColor);
            if (member.Health > 0) TimedStatusHud.Draw(new Rect(left, y, values.healthBarWidth, values.healthBarHeight), skills,
                member.GetComponent<NetworkControl>());
        }
    }
}

/*
 * Runs a file-driven acceptance harness for the character setup screen and the match. When the
 * model-check argument names a folder, an object created after scene load polls that folder about
 * every 0.15 seconds of unscaled time. On each poll it reads command.json and, if the id is newer
 * than the last one handled, applies one action to the room screen's character panel, the local
 * owned RoomMember or its NetworkPlayer. It then rewrites state.json with panel, preview and
 * network state and one entry per spawned member, so an outside script can send a command and read
 * back whether it was accepted.
 */
using System;
using System.Collections;
using System.Linq;
using System.IO;
using System.Reflection;
using Unity.Netcode;
using UnityEngine;

namespace LabScavs
{
    public sealed class CharacterModelProbe : MonoBehaviour
    {
        string output;
        /// <summary>
        /// Only id and action are read for every command; the other fields are read per action:
        /// model also carries a GameMode name for mode, and x and z are a movement vector for move
        /// but a ground point for fire.
        /// </summary>
        [Serializable] sealed class Command
        {
            public int id;
            public string action;

            public int index;
            public string model;
            public bool enabled;
            public float x, z;
        }
        /// <summary>
        /// Snapshot written on each poll; command and lastAccepted echo the latest command, so a
        /// caller can tell whether its id was seen and acted on.
        /// </summary>
        [Serializable] sealed class Report
        {
            public int command;
            public string lastAction;
            public bool lastAccepted;
            public bool focused;
            public bool panelOpen, panelReadOnly;
            public string draftModel, draftKey, savedKey, previewModel;
            public bool previewReady;
            public int previewClips;
            public string graphics;
            public string version;
            public int width,height;
            public int protocol;
            public string phase;
            public int round;
            public Member[] members;
        }
        [Serializable] sealed class Member
        {
            public ulong owner;
            public string model, appearanceKey, actorModel, clip;
            public string weapon;
            public bool actorReady, weaponAnchored;

            public int clips, health, team;
            public float bodyRadius, bodyHeight;
            public Vector3 bodyCenter;
            public float physicalRadius, hitRadius;
            public float attackRange, attackInterval;
            public float lineWidth, projectileRadius, projectileSpeed, attackHeight;
            public float trapReferenceRadius, swordSupportGap;
            public Vector3 rootScale, actorScale, weaponBounds;
            public string stats;
            public Vector3 position;
        }

        /// <summary>
        /// Requires both the acceptance switch and a non-empty argument, whose value is also used
        /// as the output folder.
        /// </summary>
        public static bool Enabled =>
            AccountProbe.AcceptanceEnabled &&
            !string.IsNullOrEmpty(TrainingSession.Argument("-labscavs-model-check"));

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Create()
        {
            if (!Enabled) return;
            var probe = new GameObject("Character model local acceptance").AddComponent<CharacterModelProbe>();
            probe.output = TrainingSession.Argument("-labscavs-model-check");
            // The folder is created up front so that command.json reads and state.json writes have
            // somewhere to go.
            Directory.CreateDirectory(probe.output);
        }

        /// <summary>
        /// Highest command id handled so far; it starts at 0, so a command with id 0 or below never
        /// runs.
        /// </summary>
        int commandId;
        float nextWrite;
        bool lastAccepted;
        string lastAction = "";

        void Update()
        {
            // Unscaled time keeps polling going even when the game's time scale is zero.
            if (Time.unscaledTime < nextWrite) return;
            nextWrite = Time.unscaledTime + 0.15f;
            var screen = FindFirstObjectByType<RoomScreen>();
            // Null in the menu or before spawn; every action that needs the local member then
            // returns without accepting.
            var local = GameObject.FindObjectsByType<RoomMember>(FindObjectsSortMode.None)
                .FirstOrDefault(m => m.IsOwner && m.IsSpawned);
            ReadCommand(screen, local);
            Write(screen, local);
        }

        void ReadCommand(RoomScreen screen, RoomMember local)
        {
            var path = Path.Combine(output, "command.json");
            if (!File.Exists(path)) return;
            Command command;
            // An IOException leaves commandId unchanged, so the same command is retried on the
            // next poll.
            try { command = JsonUtility.FromJson<Command>(File.ReadAllText(path)); }
            catch (IOException) { return; }
            // Once an id is taken, a file holding the same or a lower id does nothing. For
            // example, after id 5 has run, a stale file with id 5 is skipped.
            if (command == null || command.id <= commandId) return;
            commandId = command.id;
            lastAction = command.action;
            // Reset before dispatch, so an early return below or an unknown action reports the
            // command as seen but not accepted.
            lastAccepted = false;
            var panel = screen?.CharacterPanel;
            var motor = local?.GetComponent<NetworkPlayer>();
            switch (command.action)
            {
                case "open":
                    if (panel == null) return;
                    panel.Open();
                    panel.OpenAppearanceForVerification();
                    lastAccepted = true;
                    break;
                case "model":
                    // These three report the panel method's own result; with no panel the
                    // null-conditional gives null, which is not equal to true.
                    lastAccepted = panel?.SelectAppearanceModel(command.model) == true;
                    break;
                case "preset":
                    lastAccepted = panel?.ApplyAppearancePreset(command.index) == true;
                    break;
                case "save":
                    lastAccepted = panel?.Save() == true;
                    break;
                case "back":
                    if (panel == null) return;
                    // back turns the character view input flag off before closing, and readonly
                    // turns it on before opening the local member read-only; both pass the current
                    // window focus.
                    screen.SetCharacterViewInputForVerification(false, Application.isFocused);
                    panel.Back();
                    lastAccepted = true;
                    break;
                case "readonly":
                    if (local == null || panel == null) return;
                    screen.SetCharacterViewInputForVerification(true, Application.isFocused);
                    panel.OpenReadOnly(local);
                    lastAccepted = true;
                    break;
                case "capture":
                    // In batch mode the capture is skipped and the command stays unaccepted.
                    if (Application.isBatchMode) return;
                    StartCoroutine(Capture(command.id));
                    lastAccepted = true;
                    break;
                case "ready":
                    if (local == null) return;
                    local.SetReady(command.enabled);
                    lastAccepted = true;
                    break;
                case "mode":
                    // The mode name travels in the model field and must parse as a GameMode member
                    // name.
                    if (local == null || !Enum.TryParse(command.model, out GameMode mode)) return;
                    local.ChooseMode(mode);
                    lastAccepted = true;
                    break;
                case "skip":
                    if (local == null) return;
                    local.SkipSkills();
                    lastAccepted = true;
                    break;
                case "learn":
                    if (local == null) return;
                    local.LearnSkill(command.index);
                    lastAccepted = true;
                    break;
                case "profession":
                    if (local == null) return;
                    local.SelectProfession(command.index);
                    lastAccepted = true;
                    break;
                case "move":
                    if (motor == null) return;
                    // AutomatedInput is switched on and left on; (x, z) is submitted as movement
                    // with a fixed aim of Vector2.up.
                    motor.AutomatedInput = true;
                    motor.SubmitMovement(new Vector2(command.x, command.z), Vector2.up);
                    lastAccepted = true;
                    break;
                case "fire":
                    if (motor == null) return;
                    motor.FireAt(new Vector3(command.x, 0f, command.z));
                    lastAccepted = true;
                    break;
                case "quit":
                    // Application.Quit does not end the current Update, so Write still records
                    // this command as accepted.
                    Application.Quit();
                    lastAccepted = true;
                    break;
            }
        }

        IEnumerator Capture(int id)
        {
            // Waiting for the end of the frame lets the screenshot include the rendered frame; the
            // file is named by command id, such as capture-7.png.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, $"capture-{id}.png"));
        }

        Member State(RoomMember member)
        {
            var motor = member.GetComponent<NetworkPlayer>();
            var controller = member.GetComponent<CharacterController>();
            float physicalRadius;
            // Two radii come from the same controller, the physical footprint and the hit
            // footprint; the center outputs are discarded.
            CombatGeometry.TryPhysicalFootprint(controller, out _, out physicalRadius);
            float hitRadius;
            CombatGeometry.TryFootprint(controller, out _, out hitRadius);
            var actor = member.GetComponentInChildren<StylizedCharacter>(true);
            // weaponModel is a non-public field read by reflection; if it is missing or not a
            // GameObject, no weapon bounds are reported.
            var weaponModel = actor != null
                ? typeof(StylizedCharacter).GetField("weaponModel",
                    BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(actor) as GameObject
                : null;
            Bounds weaponBounds = default;
            var hasWeapon = false;
            if (weaponModel != null)
                foreach (var renderer in weaponModel.GetComponentsInChildren<Renderer>())
                {
                    // The first renderer seeds the bounds so the union does not take in the
                    // default zero-size box at the world origin.
                    if (!hasWeapon)
                    {
                        weaponBounds = renderer.bounds;
                        hasWeapon = true;
                    }
                    else weaponBounds.Encapsulate(renderer.bounds);
                }
            // The model falls back to the catalog default when there is no appearance, while the
            // key falls back to an empty string. Actor fields read as empty, zero or false when
            // there is no StylizedCharacter child.
            return new Member
            {
                owner = member.OwnerClientId,
                model = member.Character?.appearance?.model ?? CharacterModelCatalog.Current.defaultModel,
                appearanceKey = member.Character?.appearance?.Key ?? "",
                actorModel = actor?.ModelId ?? "",
                actorReady = actor?.Ready ?? false,
                clips = actor?.ClipCount ?? 0,
                clip = actor?.PlayingClip ?? "",
                bodyRadius = controller.radius,
                bodyHeight = controller.height,
                bodyCenter = controller.center,
                physicalRadius = physicalRadius,
                hitRadius = hitRadius,
                rootScale = member.transform.lossyScale,
                actorScale = actor != null ? actor.transform.lossyScale : Vector3.zero,
                weapon = motor.WeaponDefinition.id,
                weaponBounds = hasWeapon ? weaponBounds.size : Vector3.zero,
                weaponAnchored = actor?.WeaponAnchored ?? false,
                swordSupportGap = actor?.SwordSupportGap ?? 0f,
                attackRange = motor.AttackRange,
                attackInterval = member.Stats?.attackInterval ?? 0f,
                lineWidth = motor.WeaponDefinition.lineWidth,
                projectileRadius = motor.WeaponDefinition.projectileRadius,
                projectileSpeed = motor.WeaponDefinition.projectileSpeed,
                attackHeight = motor.Tuning.attackHeight,
                trapReferenceRadius = CharacterSpatialRules.ReferenceBodyRadius(member),
                stats = member.Stats != null ? JsonUtility.ToJson(member.Stats) : "",
                position = member.transform.position,
                health = member.Health,
                team = member.Team
            };
        }

        void Write(RoomScreen screen, RoomMember local)
        {
            var panel = screen?.CharacterPanel;
            // The panel's preview and the preview's actor are non-public fields read by
            // reflection; any missing link leaves the preview fields empty or false.
            var preview = panel != null
                ? typeof(CharacterSetupPanel).GetField("preview",
                    BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(panel) as CharacterPreview
                : null;
            var actor = preview != null
                ? typeof(CharacterPreview).GetField("actor",
                    BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(preview) as StylizedCharacter
                : null;
            var manager = FindFirstObjectByType<NetworkManager>();
            // phase falls back to "menu" and round to 0 without a local member in a room; members
            // covers every spawned RoomMember, not only the local one.
            var report = new Report
            {
                command = commandId,
                lastAction = lastAction,
                lastAccepted = lastAccepted,
                focused = Application.isFocused,
                graphics = SystemInfo.graphicsDeviceType.ToString(),
                width = Screen.width,
                height = Screen.height,
                protocol = manager != null ? manager.NetworkConfig.ProtocolVersion : 0,
                version = "男角色 · 装备交互 · 普通掉落",
                panelOpen = panel?.IsOpen == true,
                panelReadOnly = panel?.IsReadOnly == true,
                draftModel = panel?.Draft?.appearance?.model ?? "",
                draftKey = panel?.Draft?.appearance?.Key ?? "",
                savedKey = CharacterStore.Current.appearance?.Key ?? "",
                previewModel = actor?.ModelId ?? "",
                phase = local?.Room?.Phase.ToString() ?? "menu",
                round = local?.Room?.Round ?? 0,
                previewReady = actor?.Ready == true,
                previewClips = actor?.ClipCount ?? 0,
                members = GameObject.FindObjectsByType<RoomMember>(FindObjectsSortMode.None)
                    .Where(m => m.IsSpawned)
                    .Select(State)
                    .ToArray()
            };
            // The whole file is overwritten on each poll, pretty-printed.
            File.WriteAllText(Path.Combine(output, "state.json"), JsonUtility.ToJson(report, true));
        }
    }
}

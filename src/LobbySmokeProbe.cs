/*
 * Drives a running game client from a JSON command file and writes JSON snapshots of game, room,
 * HUD and panel state, plus screenshots, into the directory named by the -labscavs-lobby-smoke
 * argument. Start waits for networking, the local player and its room, writes a ready snapshot,
 * then polls role-command.json, runs each newer command through Execute and writes a response
 * snapshot. LateUpdate watches scene objects every frame and captures each feedback moment once.
 * The character-ui roles skip networking and exercise the character setup panel, writing a
 * UiReport instead. Fields shared between Execute's helpers and Write carry samples, distances and
 * flags into later snapshots.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine.Rendering;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace LabScavs
{
    public sealed partial class LobbySmokeProbe : MonoBehaviour
    {
        /// <summary>
        /// Parsed by JsonUtility from role-command.json. id orders commands and action picks the
        /// case in Execute. x and z are a ground point, a move or dash direction, a pointer
        /// position or a drag delta, depending on the action. skill carries mode, key and skill
        /// names. count and replace double as source and destination slots for drags, and ready is
        /// the on/off switch for several actions.
        /// </summary>
        [Serializable] private sealed class Command { public int id; public string action; public int team; public int color; public int epoch; public int revision; public bool ready; public float x; public float z; public string skill; public ulong target; public int count = 1; public bool invalidTarget; public bool invalidAim; public string weapon = "Sword"; public int replace = -1; public float settle = 0.5f; public float duration = 2.4f; }
        /// <summary>
        /// One row per spawned RoomMember in each snapshot, filled by Write and sorted by id, the
        /// owner's client id. Fields read through a possibly missing component or Stats fall back
        /// to 0, false, "", -1 or ulong.MaxValue, so those values can mean that the source was
        /// absent.
        /// </summary>
        [Serializable] public sealed class Peer
        {
            public string appearanceKey;
            public string artClip;
            public string weaponVisualId;
            public bool artReady;
            public bool weaponAnchored;
            public bool legacyMarkerVisible; public int artBones; public int artClips; public Vector3 visualForward; public Vector3 bladeDirection; public bool sweepActive;
            public string[] equippedSkills; public string[] reserveSkills; public int loadoutRevision;
            /// <summary>
            /// Owner client id of the member; Write orders peers by this value.
            /// </summary>
            public ulong id;
            /// <summary>
            /// The member's network object id, which commands can pass as target.
            /// </summary>
            public ulong objectId;
            public SkillRank[] ranks;
            public float agility; public float perception; public float intelligence; public float charisma; public float magicDefense; public float physicalReduction; public float magicReduction;
            public bool equipmentIconsLoaded;
            public float armor;
            public float shield;
            public float strength;
            public float constitution;
            public float criticalChance;
            public float rage;
            public float rageRemaining; public float rushRemaining;
            public float stormRemaining; public bool stormActive;
            public bool stunned;
            public bool directedAttack; public bool attackPreview; public bool aimActive; public bool solitaryActive;
            /// <summary>
            /// priestBlessings holds six values, one for each BlessingKind cast from 0 through 5.
            /// The loss-event and life-lost counters come from NetworkControl, and LateUpdate reads
            /// the same counters to trigger screenshots.
            /// </summary>
            public int mana; public int maxMana; public int burnStacks; public int frostStacks; public int mageChannel; public bool prayerActive; public bool beaconActive; public float[] priestBlessings; public float manaShieldRemaining; public float mageChannelRemaining; public bool magicImmune; public bool newDebuffImmune; public int poisonStacks; public int poisonLossEvents; public int bleedLossEvents; public int poisonLifeLost; public int bleedLifeLost; public float rootRemaining; public float bleedRemaining; public float slow; public float longshotRemaining; public float effectiveRange;
            /// <summary>
            /// ulong.MaxValue when the member has no taunt target or no NetworkControl.
            /// </summary>
            public ulong tauntTarget;
            public ulong attackPreviewTarget;
            public double stunEnd;
            public double tauntEnd;
            public int surgeCount;
            public int extraAttacks;
            public bool lastStandUsed;
            public bool damageImmune;
            public float lastStandRemaining;
            public int casts;
            public int castRejected;
            /// <summary>
            /// -1 when the member has no NetworkSkills component.
            /// </summary>
            public int pendingSkill;
            /// <summary>
            /// previewTarget is ulong.MaxValue when NetworkSkills is missing. resourceBlockedSkills
            /// lists the active skills for which ResourceBlocked holds. blizzardAttachedRings
            /// counts child lines named mage.blizzard, and blizzardRingOffset is their largest
            /// distance from a point above the body, or 0 when there are none.
            /// </summary>
            public ulong previewTarget; public float[] directedRangeRadii; public string[] resourceBlockedSkills; public int blizzardAttachedRings; public float blizzardRingOffset;
            public bool freeAimVisible;
            public bool practiceRequested;
            public Vector3 freeAimDirection;
            public bool groundRangeVisible;
            public float[] groundRangeRadii;
            /// <summary>
            /// One remaining cooldown per catalog skill, in the catalog's order, so an index here
            /// matches the skill's position in SkillCatalog.Current.Data.skills.
            /// </summary>
            public float[] skillCooldowns;
            public bool iconsLoaded;
            public bool effectIconsLoaded;
            public bool stormRingVisible;
            public int healingEvents;
            public int lastHealing;
            public int whirlwindVisuals;
            public int previewLines;
            /// <summary>
            /// buffs and debuffs split TimedStatusHud entries by their Negative flag. buffValues
            /// holds the positive entries only, each as "Id:Value".
            /// </summary>
            public string[] buffs;
            public string[] debuffs;
            public string[] buffValues;
            public bool selectionComplete;
            public string[] ownedSkills;
            public string[] offeredSkills;
            public int selectedProfession;
            public int choiceRevision;
            public int remainingChoices;
            public int totalChoices;
            public int rerolls;
            public Vector3 spawn;
            public float threatMultiplier;
            public float resistance;
            public int team;
            public int color;
            public int health;
            public int attacks;
            public int rejected;
            public int roomRejected;
            public int ping;
            public int feedbackHits;
            public int damageEvents;
            public int lastDamage;
            public int dashes;
            public int dashRejected;
            public float dashCooldown; public float dashRemaining; public bool lastCritical; public string damageKind; public bool flash; public float healthFraction; public float deathRemaining; public bool bodyVisible; public bool bodyColliderEnabled;
            public bool ready;
            public bool canAct;
            public string name;
            public string weapon;
            public string armorId;
            public string accessoryId;
            public int maxHealth;
            public float attack;
            public float range;
            public float interval;
            public float moveMultiplier;
            public float dashMultiplier;
            public float skillMultiplier;
            public Vector3 position;
        }
        /// <summary>
        /// One NetworkHound in the same room as the probe's member. owner is ulong.MaxValue when
        /// the hound has no owner. debuffs lists every TimedStatusHud entry for its NetworkControl,
        /// without the Negative filter that Peer uses.
        /// </summary>
        [Serializable] public sealed class SummonSnapshot
        {
            public ulong id; public ulong owner; public int health; public int maxHealth; public int attackVisualEvents; public Vector3 position;
            public DerivedStats stats; public string[] debuffs;
        }
        /// <summary>
        /// One frame of a move command: time since the move began, the remaining cooldown of
        /// command.skill (0 when no skill is named), mana, prayer state and body position.
        /// </summary>
        [Serializable] private sealed class MotionSample { public float elapsed; public float cooldown; public int mana; public bool prayer; public Vector3 position; }
        /// <summary>
        /// One frame of SampleCharacter after an attack or dash. Clip time and speed come from the
        /// playing clip's AnimationState. The target fields describe the command's target or,
        /// failing that, the room's dummy.
        /// </summary>
        [Serializable] private sealed class CharacterMotionSample
        {
            public float elapsed; public float clipTime; public float supportGap; public float playbackSpeed;
            public string clip; public string targetClip; public Vector3 visualForward;
            public Vector3 bladeDirection;
            public int attacks; public int dashes; public int targetDamage; public bool sweep; public bool anchored; public bool dashActive;
        }
        /// <summary>
        /// One frame of a move, recorded only when LABSCAVS_CAMERA_MOTION is "1". body is the
        /// physics position and render is the Visual child's position. screen projects render
        /// through Camera.main, and rtt is the transport's round trip to the server.
        /// </summary>
        [Serializable] private sealed class CameraMotionSample
        {
            public float elapsed; public float frameMs; public Vector3 body; public Vector3 render; public Vector3 camera; public Vector3 screen; public Vector3 visualForward;
            public ulong rtt; public string artClip;
        }
        /// <summary>
        /// Everything written by Write as role-suffix.json. The three sample arrays hold the latest
        /// Move or SampleCharacter run, so a snapshot can carry samples from an earlier command.
        /// passed is true exactly when the error argument is empty.
        /// </summary>
        [Serializable] private sealed class Snapshot
        {
            public CombatStatisticsSnapshot statistics; public bool statisticsOpen; public bool combatInputBlocked; public bool arenaComplete; public string arenaMatchId; public string arenaRewardsState; public ArenaRewardView arenaRewards;
            public int paintedWalls; public int paintedTiles; public int paintedBushes; public int paintedRocks; public int arenaBanks; public int arenaGrassPatches; public int[] arenaCrateStages;
            public string[] arenaCrateModels; public CameraMotionSample[] cameraMotionSamples; public CharacterMotionSample[] characterMotionSamples;
            public MotionSample[] motionSamples;
            public string[] effectShaders;
            public int blizzardDetachedRings;
            public int blastVisualEvents;
            public int blastVisibleLanes;
            public int blastTotalLanes;
            public bool blastMaterialCorrect;
            public Vector3 dummyPosition; public int dummyPoison;
            public float dummyRoot; public float dummyBleed; public SummonSnapshot[] summons;
            public string[] selectionVisible; public string[] selectionLocked; public string selectionHelp;
            public bool selectionClickAccepted;
            public string rerollLabel;
            public string panelSkillHelp;
            public string panelStatHelp;
            public bool[] rerollButtonsEnabled;
            public int unseenRerollCount;
            public Vector3 cameraPosition;
            public float cameraSize;
            public float cameraPitch;
            public float cameraZoom;
            public bool cameraFits;
            public bool canArrangeSkills;
            public string dungeonStage; public string dungeonNode; public Vector3[] dungeonContour; public bool dungeonCanPractice; public int traps; public int rains;
            public string mode; public string arenaGrid; public string startError; public int arenaSeed; public int[] crateHits; public int[] teamWins;
            public string[] professions;
            public int dummyMaxHealth;
            public float dummyLastIntent;
            public float dummyLastSourceThreat;
            public bool dummyStunned;
            public string[] dummyDebuffs;
            public int healingNumbers;
            public int poisonNumbers;
            public int bleedNumbers;
            public double dummyStunEnd;
            public double dummyTauntEnd;
            public int command; public int roomCount;
            public int round; public int epoch; public int winner;
            public int dummyHealth; public int dummyHits; public int dummyDefeats;
            public int damageNumbers; public int dummyDamageEvents; public int dummyLastDamage; public bool dummyLastCritical; public string dummyDamageKind;
            public string role; public string status; public string phase; public string room; public string graphics; public string error;
            public bool practiceLearning; public bool nextRoundPending; public int learningRequests;
            public float strideDistance;
            public float dashDistance;
            public bool panelOpen; public bool panelReadOnly; public bool panelBlocksInput; public bool readOnlyEditsDenied; public Vector2 previewRotation; public bool previewDragging;
            public string[] draftEquipment; public string[] previewInventoryIds; public string[] previewInventoryInstances; public string[] equipmentFrameTiers;
            public string[] previewDetails;
            public int[] previewEquipmentLevels;
            public bool draftValid;
            public bool equipmentDragging;
            public int previewPlatforms; public string previewWeaponVisualId;
            public bool previewWeaponAnchored;
            public string inspectedWeapon;
            public DerivedStats inspectedStats;
            public bool connected; public bool passed; public ulong self; public ulong leader; public Peer[] peers;
            public Vector3[] projectilePositions; public bool[] projectileLongshots; public float[] projectileArcHeights;
            public int[] projectileHunterVisuals; public int[] projectilePriestVisuals;
            public bool[] projectileMagicVisuals;
            public int[] actionBindings;
            public bool selectionUiVisible;
            public bool preparationUiVisible;
            public float preparationSeconds;
        }
        /// <summary>
        /// One line of role-thrust-visuals.jsonl, written the first time LateUpdate sees a given
        /// thrust caret LineRenderer. command is the last command id started, which ties the visual
        /// to the command that caused it.
        /// </summary>
        [Serializable] private sealed class ThrustFrame
        {
            public string role; public int command; public double serverTime; public float width;
            public Vector3 origin; public Vector3 forward; public Vector3[] worldPoints; public Color color;
        }
        /// <summary>
        /// lastCommand is the highest command id already run, and it starts at 0, so only ids of 1
        /// or more ever run. strideDistance is set by Move and read by Write.
        /// </summary>
        private string output, role; private NetworkManager manager; private TrainingSession session; private NetworkPlayer player; private RoomMember member; private int lastCommand; private float strideDistance;
        /// <summary>
        /// Sequence numbers returned by the latest Dash and Cast calls, which replay-dash and
        /// replay-cast send again.
        /// </summary>
        private float dashDistance; private uint lastDashSequence; private uint lastCastSequence;
        /// <summary>
        /// Set only by the sheet action, and it stays at its last value in later snapshots.
        /// </summary>
        private bool readOnlyEditsDenied;
        /// <summary>
        /// The probe's own input devices and settings, created once by EnsureHudDevices and undone
        /// in OnDestroy. hudMouseState persists between steps so position and button carry over
        /// from one drag to the next.
        /// </summary>
        private InputSettings hudOriginalSettings, hudSettings; private Keyboard hudKeyboard; private Mouse hudMouse; private MouseState hudMouseState;
        /// <summary>
        /// Keys currently held on the probe keyboard. Each KeyboardState is built from the whole
        /// set, so an earlier key stays down until a key command with ready false removes it.
        /// </summary>
        private readonly HashSet<Key> hudKeys = new HashSet<Key>();
        /// <summary>
        /// blastVisualEvents counts every new blast LateUpdate sees. The lane counts and the
        /// material check keep the values from the most recent one.
        /// </summary>
        private int blastVisualEvents; private int blastVisibleLanes; private int blastTotalLanes; private bool blastMaterialCorrect;
        /// <summary>
        /// Empty until the first Move or SampleCharacter, each of which replaces its array
        /// wholesale.
        /// </summary>
        private MotionSample[] motionSamples = Array.Empty<MotionSample>();
        private CameraMotionSample[] cameraMotionSamples = Array.Empty<CameraMotionSample>();
        private CharacterMotionSample[] characterMotionSamples = Array.Empty<CharacterMotionSample>();
        /// <summary>
        /// Owners whose first critical hit has already been captured, so each owner gets at most
        /// one screenshot for a critical hit.
        /// </summary>
        private readonly HashSet<ulong> capturedCriticals = new HashSet<ulong>();
        /// <summary>
        /// Last DamageEventCount seen per owner; a missing entry reads as 0, so the first hit on
        /// anyone counts as new.
        /// </summary>
        private readonly Dictionary<ulong, int> capturedHits = new Dictionary<ulong, int>();
        /// <summary>
        /// Screenshot keys already taken; CaptureFeedback consults it so each key is captured once
        /// for the probe's lifetime.
        /// </summary>
        private readonly HashSet<string> feedbackCaptures = new HashSet<string>();
        /// <summary>
        /// Instance ids of blasts and thrust lines already handled, so each object is counted and
        /// recorded only once.
        /// </summary>
        private readonly HashSet<int> seenBlasts = new HashSet<int>();
        private readonly HashSet<int> seenThrusts = new HashSet<int>();
        private bool selectionClickAccepted;
        /// <summary>
        /// Result of VerifyCharacterUi, written as role-ui.json. In the full run, passed is the
        /// conjunction of the individual checks. In the reload run it equals reloaded.
        /// </summary>
        [Serializable] private sealed class UiReport
        {
            public bool passed;
            public bool pointLimit; public bool equippedAndReturned; public bool saved; public bool cancelled; public bool reloaded; public bool hoverShown; public bool hoverCleared; public bool resistanceShown; public bool resistanceCleared; public bool threeSlots; public string name; public string weapon; public int points;
            public int equipmentChecked; public bool allEquipmentSelectable; public bool manaReservationShown;
            public bool defaultAllocation; public bool filtersCorrect; public bool equipmentHoverCleared;
            public bool equipmentStatPreview; public bool baseAllocationPreserved; public bool statColorsRestore; public bool dashCooldownColors;
            public DerivedStats stats;
        }
        /// <summary>
        /// The -labscavs-lobby-smoke argument doubles as the output directory, so the probe is off
        /// whenever it is absent or empty, even in a debug build.
        /// </summary>
        public static bool Enabled => (Debug.isDebugBuild || AccountProbe.AcceptanceEnabled) && !string.IsNullOrEmpty(TrainingSession.Argument("-labscavs-lobby-smoke"));

        /// <summary>
        /// HashSet.Add returns false for a key already present, so a condition that stays true
        /// across many frames still yields only one screenshot.
        /// </summary>
        private void CaptureFeedback(string key)
        {
            if (feedbackCaptures.Add(key)) StartCoroutine(CaptureFeedbackFrame(key));
        }

        /// <summary>
        /// Waiting for the end of the frame lets the frame finish rendering before the capture. The
        /// matching snapshot is written with command 0 because it is not a response to a command.
        /// </summary>
        private IEnumerator CaptureFeedbackFrame(string key)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, role + "-" + key + ".png"));
            Write(key, 0);
        }

        /// <summary>
        /// Removes the probe's devices and puts the original InputSettings back before destroying
        /// the probe's copy. Each step runs only if EnsureHudDevices created that object.
        /// </summary>
        private void OnDestroy()
        {
            if (hudKeyboard != null) InputSystem.RemoveDevice(hudKeyboard);
            if (hudMouse != null) InputSystem.RemoveDevice(hudMouse);
            if (hudSettings != null) { InputSystem.settings = hudOriginalSettings; Destroy(hudSettings); }
        }

        /// <summary>
        /// Everything happens in this coroutine. A dedicated server only reports ready, a client
        /// waits for spawn and room, and then the loop runs commands until networking stops.
        /// </summary>
        private IEnumerator Start()
        {
            if (!Enabled) yield break;
            // The output path is made absolute once, and every file name below is prefixed with
            // role, which defaults to "peer".
            output = Path.GetFullPath(TrainingSession.Argument("-labscavs-lobby-smoke")); role = TrainingSession.Argument("-labscavs-lobby-role") ?? "peer";
            Directory.CreateDirectory(output); manager = GetComponent<NetworkManager>(); session = GetComponent<TrainingSession>();
            // With camera motion sampling on, the frame cap is 60 so the samples are twice as
            // dense as the default 30.
            Application.targetFrameRate = System.Environment.GetEnvironmentVariable("LABSCAVS_CAMERA_MOTION") == "1" ? 60 : 30;
            // Character roles test only the local setup panel. They never wait for networking and
            // never enter the command loop.
            if (role == "character-ui" || role == "character-reload") { yield return VerifyCharacterUi(role == "character-reload"); yield break; }
            // In menu mode nothing starts a session by itself. The solo and zero roles start a
            // single-player training ground after 0.3 seconds, and other roles just wait for
            // networking.
            if (TrainingSession.Argument("-labscavs-mode") == "menu")
            {
                yield return new WaitForSeconds(0.3f);
                if (role == "solo" || role == "zero") GetComponent<RoomScreen>().SinglePlayer(GameMode.TrainingGround, -1);
            }
            // One 35-second deadline, measured from here, bounds this wait and the spawn and room
            // waits below together.
            float deadline = Time.realtimeSinceStartup + 35f; while (!manager.IsListening && Time.realtimeSinceStartup < deadline) yield return null;
            // A server without a local player has no member to report, so it writes ready once and
            // then idles for as long as the object lives.
            if (manager.IsServer && !manager.IsHost)
            {
                Write("ready", 0);
                while (true) yield return new WaitForSeconds(1f);
            }
            // realtimeSinceStartup counts from application start, so a manager that is no longer
            // listening after the first two seconds of the process is reported as rejected rather
            // than awaited.
            while (manager.LocalClient?.PlayerObject == null && Time.realtimeSinceStartup < deadline) { if (!manager.IsListening && Time.realtimeSinceStartup > 2f) { Write("rejected", 0); yield break; } yield return null; }
            // After the deadline, a missing player object writes role-failed.json with the reason
            // and ends the probe.
            if (manager.LocalClient?.PlayerObject == null) { Write("failed", 0, "Player did not spawn"); yield break; }
            // Execute and Write rely on player and member, which come from the local client's own
            // player object.
            player = manager.LocalClient.PlayerObject.GetComponent<NetworkPlayer>(); member = player.GetComponent<RoomMember>();
            while (member.Room == null && Time.realtimeSinceStartup < deadline) yield return null;
            // A member whose room never appeared by the deadline ends the probe with a failure
            // snapshot.
            if (member.Room == null) { Write("failed", 0, "Room did not spawn"); yield break; }
            // A short pause before reporting ready so the first snapshot sees a settled room.
            yield return new WaitForSeconds(0.6f);
            Write("ready", 0);
            // The loop stops once the manager stops listening, for example after the quit action
            // or a disconnect.
            while (manager.IsListening)
            {
                string path = Path.Combine(output, role + "-command.json"); Command command = null;
                // A command file caught mid-write can fail to read or fail to parse. Both
                // exceptions are swallowed and the file is simply read again on the next poll.
                if (File.Exists(path)) { try { command = JsonUtility.FromJson<Command>(File.ReadAllText(path)); } catch (IOException) { } catch (ArgumentException) { } }
                // Only ids above the last one run. A file still holding id 2 after command 2 ran
                // is ignored, and rewriting it with id 3 runs once.
                if (command != null && command.id > lastCommand)
                {
                    // Recorded before running, so a command is never run twice, even when Execute
                    // fails or ends the loop.
                    lastCommand = command.id;
                    yield return Execute(command);
                    // The response snapshot follows every command, including one that already
                    // wrote role-failed.json.
                    Write("response", command.id);
                }
                // Poll interval for the command file between commands.
                yield return new WaitForSeconds(0.04f);
            }
        }

        /// <summary>
        /// Scans the scene every frame for visual events and captures each one once. It does
        /// nothing before Start has set output and manager, on a non-client, or without a graphics
        /// device, because screenshots need rendered frames.
        /// </summary>
        private void LateUpdate()
        {
            if (!Enabled || output == null || manager == null || !manager.IsClient || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            foreach (LineRenderer line in FindObjectsByType<LineRenderer>(FindObjectsSortMode.None))
            {
                // Other lines are skipped, and a thrust line seen before is skipped because
                // HashSet.Add fails for its instance id.
                if (line.name != "Weapon thrust caret" || !seenThrusts.Add(line.GetInstanceID())) continue;
                Vector3[] points = new Vector3[line.positionCount]; line.GetPositions(points);
                // Points of a local-space line are converted to world points so every recorded
                // frame uses the same coordinates.
                if (!line.useWorldSpace) for (int i = 0; i < points.Length; i++) points[i] = line.transform.TransformPoint(points[i]);
                Material material = line.sharedMaterial;
                // The color is the material's _BaseColor when the material has that property,
                // otherwise the line's start color.
                ThrustFrame frame = new ThrustFrame { role = role, command = lastCommand, serverTime = manager.ServerTime.Time, width = line.startWidth,
                    origin = line.transform.position, forward = line.transform.forward, worldPoints = points,
                    color = material != null && material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor") : line.startColor };
                // A failed append drops this frame's record, but the screenshot below is still
                // taken.
                try { File.AppendAllText(Path.Combine(output, role + "-thrust-visuals.jsonl"), JsonUtility.ToJson(frame) + "\n"); } catch (IOException) { }
                CaptureFeedback("thrust-" + line.GetInstanceID());
            }
            // Progress between 0.1 and 0.85 is cut into thirds by (int)(ArcProgress * 3), giving
            // keys 0, 1 and 2, so each long shot gets up to three screenshots; progress 0.5 gives
            // key 1.
            foreach (NetworkArrow arrow in FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None))
                if (arrow.IsSpawned && arrow.LongshotProjectile && arrow.ArcProgress > 0.1f && arrow.ArcProgress < 0.85f) CaptureFeedback("longshot-" + arrow.NetworkObjectId + "-" + (int)(arrow.ArcProgress * 3f));
            foreach (NetworkGoblin goblin in FindObjectsByType<NetworkGoblin>(FindObjectsSortMode.None))
            {
                if (goblin.LeapWarningActive) CaptureFeedback("leap-warning-" + goblin.NetworkObjectId);
                // Leap flight is captured only once the visual offset has lifted more than 0.5
                // above the ground.
                if (goblin.LeapFlightActive && goblin.LeapVisualOffset.y > 0.5f) CaptureFeedback("leap-flight-" + goblin.NetworkObjectId);
            }
            // A blast counts once its front reaches 4.5 and only the first time its instance is
            // seen.
            foreach (MageBlastVisual blast in FindObjectsByType<MageBlastVisual>(FindObjectsSortMode.None))
                if (blast.Front >= 4.5f && seenBlasts.Add(blast.GetInstanceID()))
                {
                    blastVisualEvents++; blastVisibleLanes = blast.VisibleLanes; blastTotalLanes = blast.TotalLanes;
                    // True only when the renderer's material uses the LabScavs/Combat Effect
                    // shader. A missing material gives false.
                    blastMaterialCorrect = blast.GetComponent<Renderer>().sharedMaterial?.shader.name == "LabScavs/Combat Effect";
                    CaptureFeedback("blast-" + blastVisualEvents);
                }
            foreach (RoomMember candidate in FindObjectsByType<RoomMember>(FindObjectsSortMode.None))
            {
                NetworkControl control = candidate.GetComponent<NetworkControl>();
                // Only the first two poison or bleed loss events per member are captured, and only
                // while the matching damage numbers are on screen.
                if (control.PoisonLossEvents > 0 && control.PoisonLossEvents <= 2 && DamageNumbers.ActivePoisonCount > 0)
                    CaptureFeedback("poison-" + candidate.OwnerClientId + "-" + control.PoisonLossEvents);
                if (control.BleedLossEvents > 0 && control.BleedLossEvents <= 2 && DamageNumbers.ActiveBleedCount > 0)
                    CaptureFeedback("bleed-" + candidate.OwnerClientId + "-" + control.BleedLossEvents);
                // An owner with no entry reads as 0 captured hits.
                capturedHits.TryGetValue(candidate.OwnerClientId, out int captured);
                if (candidate.DamageEventCount > captured)
                {
                    capturedHits[candidate.OwnerClientId] = candidate.DamageEventCount;
                    // Add succeeds only for an owner's first critical, so later criticals do not
                    // count as an occurrence.
                    bool criticalOccurrence = candidate.LastDamage.Critical && capturedCriticals.Add(candidate.OwnerClientId);
                    // Hits 1 through 3 and the first critical get screenshots. If the count jumps
                    // by several in one frame, only the latest count is captured.
                    if (candidate.DamageEventCount <= 3 || criticalOccurrence) StartCoroutine(CaptureHit(candidate.OwnerClientId, candidate.DamageEventCount));
                }
            }
            // The first two attack visuals of each hound are captured.
            foreach (NetworkHound hound in FindObjectsByType<NetworkHound>(FindObjectsSortMode.None))
                if (hound.AttackVisualEvents > 0 && hound.AttackVisualEvents <= 2) CaptureFeedback("hound-" + hound.NetworkObjectId + "-" + hound.AttackVisualEvents);
        }

        /// <summary>
        /// Captures a hit twice: at the end of the frame it registered, then 0.3 seconds later with
        /// the suffix -falling. The snapshot is written with the first shot.
        /// </summary>
        private IEnumerator CaptureHit(ulong target, int hit)
        {
            yield return new WaitForEndOfFrame();
            string suffix = "hit-" + target + "-" + hit; ScreenCapture.CaptureScreenshot(Path.Combine(output, role + "-" + suffix + ".png"));
            Write(suffix, 0);
            yield return new WaitForSeconds(0.3f);
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(output, role + "-" + suffix + "-falling.png"));
        }

        /// <summary>
        /// Scripts the character setup panel without any networking. The full run configures,
        /// checks and saves a character. The reload run, started in a fresh process, checks that
        /// the saved character came back.
        /// </summary>
        private IEnumerator VerifyCharacterUi(bool reloadOnly)
        {
            CharacterSetupPanel panel = GetComponent<RoomScreen>().CharacterPanel;
            UiReport report = new UiReport();
            if (reloadOnly)
            {
                // These are the exact values the full run saves at its end: the name, basic_sword,
                // 12 attribute points, leather armor and the amulet.
                report.reloaded = CharacterStore.Current.name == "云游者" && CharacterStore.Current.weaponId == "basic_sword"
                    && CharacterStore.Current.attributes.Total == 12
                    && CharacterStore.Current.armorId == "basic_leather_armor"
                    && CharacterStore.Current.accessoryId == "basic_amulet";
                // The panel gets a second to draw before the screenshot.
                panel.Open(); yield return new WaitForSeconds(1f); yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "character-reloaded.png"));
                report.passed = report.reloaded;
            }
            else
            {
                // The name is set before any check, so the later save stores it.
                panel.Open(); panel.Draft.name = "云游者";
                // A fresh draft must start with 2 points in each of the six attributes.
                report.defaultAllocation = Enumerable.Range(0, 6)
                    .All(i => panel.Draft.attributes.Get(i) == 2);
                yield return new WaitForSeconds(0.5f); yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "character-defaults.png"));
                // Removes every point one at a time before rebuilding the allocation, so the
                // totals below start from zero.
                for (int i = 0; i < 6; i++)
                    while (panel.Draft.attributes.Get(i) > 0) panel.Adjust(i, -1);
                // Points per attribute index, totalling 12. The later check that allocation
                // survives equipment changes compares against this array.
                int[] allocation = { 4, 3, 2, 1, 2, 0 };
                for (int i = 0; i < allocation.Length; i++)
                    for (int n = 0; n < allocation[i]; n++) panel.Adjust(i, 1);
                // With all 12 points spent, one more point must be refused and the total must stay
                // at 12.
                report.pointLimit = !panel.Adjust(0, 1) && panel.Draft.attributes.Total == 12;
                // Checks run in order and && stops at the first failure, so a failure leaves the
                // draft partly changed. Equipping the bow must return the sword to the inventory.
                // Equipping "" must leave exactly the starter items in the inventory, and the
                // sword is then re-equipped.
                report.equippedAndReturned = panel.Equip("basic_bow") && panel.Draft.inventoryIds.Contains("basic_sword")
                    && panel.Equip("") && panel.Draft.inventoryIds.Length == CharacterBalance.Current.starterItemIds.Length && panel.Equip("basic_sword");
                // Armor and accessory follow the same pattern: equip, unequip into the inventory,
                // equip again. The draft ends with sword, leather armor and amulet.
                report.threeSlots = panel.Equip("basic_leather_armor") && panel.Equip("basic_amulet")
                    && panel.Unequip("armor") && panel.Draft.inventoryIds.Contains("basic_leather_armor")
                    && panel.Equip("basic_leather_armor")
                    && panel.Unequip("accessory") && panel.Draft.inventoryIds.Contains("basic_amulet")
                    && panel.Equip("basic_amulet");
                report.name = panel.Draft.name; report.weapon = panel.Draft.weaponId;
                report.points = (int)panel.Draft.attributes.Total;
                // Stats are computed from the configured draft with the current balance for the
                // report.
                report.stats = CharacterRules.Calculate(panel.Draft, CharacterBalance.Current);
                yield return new WaitForSeconds(1f); yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "character-configured.png"));
                yield return new WaitForSeconds(0.3f);
                // Pointer positions are in the panel's 1200x800 layout. The help text must then
                // contain the compared label.
                panel.VerificationPointer = new Vector2(500f, 400f);
                yield return new WaitForSeconds(0.1f);
                report.hoverShown = panel.VisibleHelp.Contains("魅力");
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "attribute-hover.png"));
                // (780, 700) serves as the pointer position where both help text and resistance
                // details must be empty.
                panel.VerificationPointer = new Vector2(780f, 700f);
                yield return new WaitForSeconds(0.1f);
                report.hoverCleared = string.IsNullOrEmpty(panel.VisibleHelp) && !panel.ResistanceDetailsVisible;
                // Hovering stat row 13 must show the resistance details, and moving back to (780,
                // 700) must hide them again.
                panel.VerificationPointer = CharacterSetupPanel.StatRowRect(13).center;
                yield return new WaitForSeconds(0.1f);
                report.resistanceShown = panel.ResistanceDetailsVisible;
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "resistance-hover.png"));
                panel.VerificationPointer = new Vector2(780f, 700f);
                yield return new WaitForSeconds(0.1f);
                report.resistanceCleared = !panel.ResistanceDetailsVisible && string.IsNullOrEmpty(panel.VisibleHelp);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "hover-cleared.png"));
                // These three weapons are equipped only for screenshots. Their results are not
                // checked, and the last one stays equipped.
                foreach (string weaponId in new[] { "basic_spellbook", "basic_orb", "basic_hammer" })
                {
                    panel.Equip(weaponId);
                    panel.VerificationPointer = new Vector2(80f, 170f);
                    yield return new WaitForSeconds(0.4f);
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(output, weaponId + "-equipped.png"));
                }
                report.filtersCorrect = true;
                // Each filter must show only items of its slot, and exactly as many as the draft's
                // inventory holds for that slot. "" means every slot, and running it last leaves
                // the inventory unfiltered.
                foreach (string filter in new[] { "weapon", "armor", "accessory", "" })
                {
                    panel.FilterInventory(filter);
                    report.filtersCorrect &= panel.VisibleInventory.All(item => filter == "" || item.slot == filter)
                        && panel.VisibleInventory.Length == panel.Draft.inventoryIds.Count(id => filter == ""
                            || CharacterBalance.Current.Item(id).slot == filter);
                    panel.VerificationPointer = new Vector2(80f, 580f);
                    yield return new WaitForSeconds(0.2f);
                    yield return new WaitForEndOfFrame();
                    ScreenCapture.CaptureScreenshot(Path.Combine(output, "inventory-filter-" + (filter == "" ? "all" : filter) + ".png"));
                }
                panel.VerificationPointer = new Vector2(780f, 485f);
                yield return new WaitForSeconds(0.1f);
                report.equipmentHoverCleared = string.IsNullOrEmpty(panel.VisibleSkillHelp);
                report.allEquipmentSelectable = true;
                // Each non-weapon item must be equippable after clearing its slot and must have an
                // icon. The full run requires 22 of them. The pointer targets the armor card or
                // the accessory card depending on the item's slot.
                foreach (EquipmentDefinition item in CharacterBalance.Current.items.Where(x => x.slot != "weapon"))
                {
                    report.allEquipmentSelectable &= panel.Unequip(item.slot) && panel.Equip(item.id)
                        && EquipmentIcons.Icon(item) != null;
                    panel.VerificationPointer = new Vector2(80f, item.slot == "armor" ? 275f : 378f);
                    yield return new WaitForSeconds(0.15f);
                    yield return new WaitForEndOfFrame();
                    // For the mana crystal, the help must show the compared text and the displayed
                    // maximum mana must be exactly 5.
                    if (item.id == "basic_mana_crystal")
                        report.manaReservationShown = panel.VisibleSkillHelp.Contains("最大法术力 +5")
                            && panel.DisplayedStats.maxMana == 5;
                    ScreenCapture.CaptureScreenshot(Path.Combine(output, item.id + "-equipped.png"));
                    report.equipmentChecked++;
                }
                // This equipment set changes stats in both directions, which the color checks
                // below rely on.
                panel.Equip("basic_bow"); panel.Equip("basic_plate_armor"); panel.Equip("basic_lens");
                panel.VerificationPointer = new Vector2(780f, 485f);
                yield return new WaitForSeconds(0.2f);
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "equipment-stat-colors.png"));
                // Displayed stats include equipment and baseline stats do not. Perception must
                // rise from 2 to 4 and agility fall from 3 to 2. A higher value must get
                // StatHigherColor and a lower one StatLowerColor when the inverted flag is false.
                report.equipmentStatPreview = panel.DisplayedStats.perception == 4f && panel.BaselineStats.perception == 2f
                    && panel.DisplayedStats.agility == 2f && panel.BaselineStats.agility == 3f
                    && panel.DisplayedStats.criticalChance > panel.BaselineStats.criticalChance
                    && panel.DisplayedStats.moveSpeedMultiplier < panel.BaselineStats.moveSpeedMultiplier
                    && CharacterUi.StatColor(panel.DisplayedStats.perception, panel.BaselineStats.perception, false) == UiTuning.Current.StatHigherColor
                    && CharacterUi.StatColor(panel.DisplayedStats.agility, panel.BaselineStats.agility, false) == UiTuning.Current.StatLowerColor;
                // With the inverted flag true, a higher dash cooldown multiplier is a worse value,
                // so it must show StatLowerColor.
                report.dashCooldownColors = panel.DisplayedStats.dashCooldownMultiplier > panel.BaselineStats.dashCooldownMultiplier
                    && CharacterUi.StatColor(panel.DisplayedStats.dashCooldownMultiplier, panel.BaselineStats.dashCooldownMultiplier, true) == UiTuning.Current.StatLowerColor;
                // Equipment must leave the allocated points exactly as set from the allocation
                // array, and the draft must still validate.
                report.baseAllocationPreserved = Enumerable.Range(0, 6).All(i => panel.Draft.attributes.Get(i) == allocation[i])
                    && panel.Draft.weaponId == "basic_bow" && panel.Draft.armorId == "basic_plate_armor"
                    && CharacterRules.Validate(panel.Draft, CharacterBalance.Current, out string invalidAttributeError);
                panel.VerificationPointer = new Vector2(676f, 248f);
                yield return new WaitForSeconds(0.2f);
                yield return new WaitForEndOfFrame();
                // The stat breakdown help at (676, 248) must contain both compared fragments; the
                // result is folded into equipmentStatPreview.
                report.equipmentStatPreview &= panel.VisibleSkillHelp.Contains("已分配 2 点")
                    && panel.VisibleSkillHelp.Contains("+2");
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "equipment-stat-breakdown.png"));
                // Boots lower the dash cooldown multiplier, which with the inverted flag must now
                // show StatHigherColor.
                panel.Equip("basic_boots");
                panel.VerificationPointer = new Vector2(780f, 485f);
                yield return new WaitForSeconds(0.2f);
                yield return new WaitForEndOfFrame();
                report.dashCooldownColors &= panel.DisplayedStats.dashCooldownMultiplier < panel.BaselineStats.dashCooldownMultiplier
                    && CharacterUi.StatColor(panel.DisplayedStats.dashCooldownMultiplier, panel.BaselineStats.dashCooldownMultiplier, true) == UiTuning.Current.StatHigherColor;
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "dash-cooldown-lower.png"));
                // With all three slots empty, the displayed stats must equal the baseline field
                // for field (compared through their JSON), and every attribute and the dash
                // cooldown must be colored white.
                panel.Unequip("weapon"); panel.Unequip("armor"); panel.Unequip("accessory");
                panel.VerificationPointer = new Vector2(780f, 485f);
                yield return new WaitForSeconds(0.2f);
                yield return new WaitForEndOfFrame();
                report.statColorsRestore = JsonUtility.ToJson(panel.DisplayedStats) == JsonUtility.ToJson(panel.BaselineStats)
                    && Enumerable.Range(0, 6).All(i => CharacterUi.StatColor(
                        CharacterRules.Attribute(panel.DisplayedStats, i), CharacterRules.Attribute(panel.BaselineStats, i),
                        false) == Color.white);
                report.dashCooldownColors &= CharacterUi.StatColor(panel.DisplayedStats.dashCooldownMultiplier,
                    panel.BaselineStats.dashCooldownMultiplier, true) == Color.white;
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "equipment-stat-restored.png"));
                // The sword, armor and amulet go back on and the pointer is cleared before saving,
                // so the stored character matches what the reload run expects.
                panel.Equip("basic_leather_armor"); panel.Equip("basic_amulet"); panel.Equip("basic_sword");
                panel.VerificationPointer = null;
                report.saved = panel.Save(); panel.Open();
                // After reopening, these edits are abandoned through Back. The cancelled check
                // requires the store to still hold the saved values.
                panel.Draft.name = "放弃修改"; panel.Equip("basic_bow"); panel.Unequip("armor"); panel.Unequip("accessory"); panel.Back();
                report.cancelled = CharacterStore.Current.name == "云游者" && CharacterStore.Current.weaponId == "basic_sword"
                    && CharacterStore.Current.armorId == "basic_leather_armor" && CharacterStore.Current.accessoryId == "basic_amulet";
                report.passed = report.dashCooldownColors && report.equipmentStatPreview && report.baseAllocationPreserved
                    && report.statColorsRestore && report.defaultAllocation && report.filtersCorrect
                    && report.equipmentHoverCleared && report.allEquipmentSelectable
                    && report.equipmentChecked == 22
                    && report.manaReservationShown
                    && report.threeSlots && report.pointLimit && report.equippedAndReturned && report.saved && report.cancelled
                    && report.hoverShown && report.hoverCleared && report.resistanceShown && report.resistanceCleared;
            }
            // Both paths end here. The report is written as role-ui.json and no other snapshot is
            // written.
            File.WriteAllText(Path.Combine(output, role + "-ui.json"), JsonUtility.ToJson(report, true));
        }

        /// <summary>
        /// Presses at one action slot and releases at another, or at the screen center when to is
        /// negative. With panel set, slots come from the character panel's 1200x800 layout.
        /// Otherwise they come from the HUD, which is already in screen pixels.
        /// </summary>
        private IEnumerator DragActionBar(int from, int to, bool panel = false)
        {
            float scale = 0; Vector2 start, end;
            if (panel)
            {
                // The layout is scaled uniformly to fit and centered. At 1920x1080 the scale is
                // min(1.6, 1.35) = 1.35 and the offset is ((1920 - 1620) / 2, 0) = (150, 0).
                scale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
                Vector2 startPoint = CharacterSkillIcons.ActionRect(from).center * scale + new Vector2((Screen.width - 1200f * scale) / 2f, (Screen.height - 800f * scale) / 2f);
                // GUI rects count y from the top and the Input System counts from the bottom, so y
                // is flipped.
                start = new Vector2(startPoint.x, Screen.height - startPoint.y);
                if (to >= 0)
                {
                    Vector2 endPoint = CharacterSkillIcons.ActionRect(to).center * scale + new Vector2((Screen.width - 1200f * scale) / 2f, (Screen.height - 800f * scale) / 2f);
                    end = new Vector2(endPoint.x, Screen.height - endPoint.y);
                }
                else end = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            }
            else
            {
                Rect startRect = CombatHud.ActionRect(from, Screen.width, Screen.height); start = new Vector2(startRect.center.x, Screen.height - startRect.center.y);
                if (to >= 0) { Rect endRect = CombatHud.ActionRect(to, Screen.width, Screen.height); end = new Vector2(endRect.center.x, Screen.height - endRect.center.y); }
                else end = new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            }
            // Four steps: step 0 presses at the start point, steps 1 and 2 hold the button at the
            // end point, and step 3 releases it there.
            for (int step = 0; step < 4; step++)
            {
                hudMouseState.position = step == 0 ? start : end;
                hudMouseState = hudMouseState.WithButton(MouseButton.Left, step < 3);
                InputSystem.QueueStateEvent(hudMouse, hudMouseState);
                // Processing the queued event at once lets the polls below see the new mouse state
                // in the same frame.
                InputSystem.Update();
                if (panel) GetComponent<RoomScreen>().CharacterPanel.UpdateActionDrag(true);
                // Skills and the primary attack are polled with an aim point 4 units in front of
                // the room origin, so the HUD reacts to the drag before the next frame.
                member.GetComponent<NetworkSkills>().PollForVerification(member.Room.Origin + Vector3.forward * 4f);
                player.PollPrimaryForVerification(member.Room.Origin + Vector3.forward * 4f);
                yield return null;
            }
        }

        /// <summary>
        /// Presses at the preview's center, moves by delta in layout units, and releases on the
        /// fourth step. Each step updates the panel's drag state.
        /// </summary>
        private IEnumerator DragPreview(Vector2 delta)
        {
            float scale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
            for (int step = 0; step < 4; step++)
            {
                Vector2 logical = CharacterSetupPanel.PreviewRect.center + (step == 0 ? Vector2.zero : delta);
                Vector2 point = logical * scale + new Vector2((Screen.width - 1200f * scale) / 2f,
                    (Screen.height - 800f * scale) / 2f);
                hudMouseState.position = new Vector2(point.x, Screen.height - point.y);
                hudMouseState = hudMouseState.WithButton(MouseButton.Left, step < 3);
                InputSystem.QueueStateEvent(hudMouse, hudMouseState, -1);
                InputSystem.Update();
                GetComponent<RoomScreen>().CharacterPanel.UpdateActionDrag(true);
                yield return null;
            }
        }

        /// <summary>
        /// Drags from an equipped card or an inventory card to an equipped slot, to the inventory
        /// viewport's center when to is -1, or to the layout origin for any other negative value.
        /// </summary>
        private IEnumerator DragEquipment(int from, int to, bool fromEquipped)
        {
            CharacterSetupPanel panel = GetComponent<RoomScreen>().CharacterPanel;
            Vector2 start = fromEquipped ? CharacterSetupPanel.EquippedCardRect(from).center
                : panel.InventoryCardRect(from).center;
            Vector2 end = to >= 0 ? CharacterSetupPanel.EquippedCardRect(to).center
                : to == -1 ? CharacterSetupPanel.InventoryViewport.center : Vector2.zero;
            // Same uniform scaling, centering and y flip as the action bar drags.
            float scale = Mathf.Min(Screen.width / 1200f, Screen.height / 800f);
            for (int step = 0; step < 4; step++)
            {
                Vector2 logical = step == 0 ? start : end;
                Vector2 point = logical * scale + new Vector2((Screen.width - 1200f * scale) / 2f,
                    (Screen.height - 800f * scale) / 2f);
                hudMouseState.position = new Vector2(point.x, Screen.height - point.y);
                hudMouseState = hudMouseState.WithButton(MouseButton.Left, step < 3);
                InputSystem.QueueStateEvent(hudMouse, hudMouseState, -1);
                InputSystem.Update();
                panel.UpdateActionDrag(true);
                yield return null;
            }
        }

        /// <summary>
        /// Runs one command from the role's command file; the response snapshot follows once it
        /// returns. Points are world points on the ground (x, z) or, when target names a spawned
        /// object, where that object stands. Every action then waits settle seconds so the server's
        /// answer has reached the snapshot. An unknown action writes role-failed.json.
        /// </summary>
        private IEnumerator Execute(Command command)
        {
            // Components and the aim point are resolved once, before any action runs, so every
            // case works on the same target position.
            NetworkSkills skills = member.GetComponent<NetworkSkills>();
            RoomScreen screen = GetComponent<RoomScreen>();
            CharacterSetupPanel panel = screen.CharacterPanel;
            Vector3 point = Point(command);
            // Created up front so that key, drag and pointer actions always have the probe's
            // devices.
            EnsureHudDevices();
            switch (command.action)
            {
                case "choose": member.Choose(command.team, command.color); break;
                case "ready": member.SetReady(command.ready); break;
                // The mode's name travels in the skill field, as GameMode spells it.
                case "mode":
                    // An unknown name writes role-failed.json and skips the settle wait. Start
                    // still writes the response afterwards.
                    if (!Enum.TryParse(command.skill, out GameMode mode)) { Write("failed", command.id, "Unknown mode " + command.skill); yield break; }
                    member.ChooseMode(mode); break;
                case "lobby": member.ReturnToLobby(); break;
                case "weapon":
                    if (!Enum.TryParse(command.weapon, out WeaponKind weapon)) { Write("failed", command.id, "Unknown weapon " + command.weapon); yield break; }
                    player.SelectWeapon(weapon); break;
                case "move": yield return Move(command, skills); break;
                case "dash":
                {
                    // The distance is measured after SampleCharacter has sampled for settle
                    // seconds, and this case returns without the common settle wait.
                    Vector3 start = player.transform.position;
                    // The returned sequence is kept for a later replay-dash.
                    lastDashSequence = player.Dash(new Vector2(command.x, command.z));
                    yield return SampleCharacter(command, command.settle);
                    dashDistance = Vector3.Distance(start, player.transform.position);
                    yield break;
                }
                case "replay-dash": player.ReplayDashForVerification(lastDashSequence, new Vector2(command.x, command.z), command.epoch); break;
                case "attack":
                {
                    // Repeated attacks wait out the weapon's interval between shots.
                    for (int i = 0; i < Mathf.Max(1, command.count); i++)
                    {
                        // A member without stats waits 0 seconds. A count of zero or less still
                        // fires once.
                        if (i > 0) yield return new WaitForSeconds(member.Stats?.attackInterval ?? 0f);
                        // invalidTarget sends ulong.MaxValue - 1, the same value CastTarget uses
                        // for an invalid target.
                        if (command.target != 0) player.FireDirected(point, command.invalidTarget ? ulong.MaxValue - 1 : command.target);
                        else player.FireAt(point);
                    }
                    // SampleCharacter already waits settle seconds, so the case returns instead of
                    // breaking to the common wait.
                    yield return SampleCharacter(command, command.settle);
                    yield break;
                }
                // The same packet twice, with its own epoch: the server must reject the copy.
                case "replay": player.ReplayPointForVerification(player.FireAt(point), point, member.Epoch); break;
                // A packet from another epoch, numbered by the revision field.
                case "stale": player.StaleAttackForVerification((uint)command.revision, new Vector2(command.x, command.z), command.epoch); break;
                case "attack-press":
                case "attack-cancel":
                // The three directed-attack input phases are passed through by name with the aim
                // point.
                case "attack-release": player.DirectedInputForVerification(command.action, point); break;
                case "cast":
                {
                    // An unknown skill id writes role-failed.json and skips the settle wait.
                    SkillDefinition skill = SkillCatalog.Current.Find(command.skill);
                    if (skill == null) { Write("failed", command.id, "Unknown skill " + command.skill); yield break; }
                    // An invalid aim is the caster's own feet, which gives no direction.
                    Vector3 mouse = command.invalidAim ? player.transform.position : point;
                    // All casts go out in the same frame, and only the last sequence is kept for
                    // replay-cast.
                    for (int i = 0; i < Mathf.Max(1, command.count); i++)
                        lastCastSequence = skills.Cast(skill.id, CastTarget(command, skills, skill, mouse), mouse);
                    break;
                }
                case "replay-cast":
                {
                    SkillDefinition skill = SkillCatalog.Current.Find(command.skill);
                    if (skill == null) { Write("failed", command.id, "Unknown skill " + command.skill); yield break; }
                    Vector3 mouse = command.invalidAim ? player.transform.position : point;
                    // Resends the last cast's sequence with this command's epoch. The slot comes
                    // from RoomMember.SkillIndex for the named skill.
                    skills.ReplayForVerification(RoomMember.SkillIndex(skill.id), lastCastSequence, CastTarget(command, skills, skill, mouse), mouse, command.epoch);
                    break;
                }
                // The action bar's press and release, for the equipped skill named by skill.
                case "skill-press":
                case "skill-cancel":
                // The slot is the skill's index among the active skills, which is -1 when it is
                // not equipped.
                case "skill-release": skills.InputForVerification(command.action, Array.IndexOf(skills.ActiveSkills, command.skill), point); break;
                // A key on the probe's own keyboard: down while ready is set, up otherwise. The
                // HUD's polls then see it in the same frame.
                case "key":
                {
                    // The key name is matched case-insensitively against the Input System's Key
                    // enum.
                    if (!Enum.TryParse(command.skill, true, out Key key)) { Write("failed", command.id, "Unknown key " + command.skill); yield break; }
                    if (command.ready) hudKeys.Add(key); else hudKeys.Remove(key);
                    InputSystem.QueueStateEvent(hudKeyboard, new KeyboardState(hudKeys.ToArray()));
                    InputSystem.Update();
                    skills.PollForVerification(point);
                    screen.PollStatisticsForVerification();
                    break;
                }
                // Focus for the statistics panel; with ready the panel's toggle key is pressed once.
                case "statistics":
                {
                    screen.StatisticsFocusForVerification(command.ready);
                    if (command.ready)
                    {
                        // The toggle key comes from the statistics UI tuning. It is held for one
                        // frame and then released, with statistics polled while it is down.
                        Key toggle = JsonUtility.FromJson<CombatStatisticsUiData>(TuningJson.Read("combat-statistics-ui.json")).Key;
                        hudKeys.Add(toggle);
                        InputSystem.QueueStateEvent(hudKeyboard, new KeyboardState(hudKeys.ToArray()));
                        InputSystem.Update();
                        screen.PollStatisticsForVerification();
                        yield return null;
                        hudKeys.Remove(toggle);
                        InputSystem.QueueStateEvent(hudKeyboard, new KeyboardState(hudKeys.ToArray()));
                        InputSystem.Update();
                    }
                    else screen.PollStatisticsForVerification();
                    break;
                }
                // The read-only character sheet held (ready) or released; while it is open no edit
                // may pass.
                case "sheet":
                    // Sets the read-only view input, waits settle seconds for the panel to react,
                    // then returns without the common wait.
                    screen.SetCharacterViewInputForVerification(command.ready, true);
                    yield return new WaitForSeconds(command.settle);
                    if (panel.IsReadOnly)
                        readOnlyEditsDenied = !panel.Adjust(0, 1) && !panel.Unequip("weapon") && !panel.Equip(panel.Draft.weaponId);
                    yield break;
                case "open": panel.Open(); break;
                case "back": screen.TryClosePanel(); break;
                case "save": panel.Save(); break;
                // Drags run from slot count to slot replace; -1 drops outside the bar or into the
                // inventory.
                case "drag-bar": yield return DragActionBar(command.count, command.replace); break;
                case "drag-sheet": yield return DragActionBar(command.count, command.replace, true); break;
                case "drag-equipped": yield return DragEquipment(command.count, command.replace, true); break;
                case "drag-inventory": yield return DragEquipment(command.count, command.replace, false); break;
                // x and z are used as the 2D drag delta in layout units.
                case "rotate": yield return DragPreview(new Vector2(command.x, command.z)); break;
                // Hover points: the character panel's and the selection panel's in their 1200x800
                // layout, the HUD's in screen pixels. "pointer-clear" releases all three.
                case "pointer": panel.VerificationPointer = new Vector2(command.x, command.z); break;
                case "selection-pointer": screen.SelectionPanel.VerificationPointer = new Vector2(command.x, command.z); break;
                case "hud-pointer": IconHover.VerificationPointer = new Vector2(command.x, command.z); break;
                case "pointer-clear": panel.VerificationPointer = null; screen.SelectionPanel.VerificationPointer = null; IconHover.VerificationPointer = null; break;
                case "focus": screen.SelectionPanel.FocusForVerification(command.skill); break;
                // Skill selection: the profession by name, offered cards by skill id.
                case "profession": member.SelectProfession(Array.IndexOf(SkillSelection.Professions(SkillCatalog.Current), command.skill)); break;
                // The panel's answer is kept for the selection click field of later snapshots.
                case "select": selectionClickAccepted = screen.SelectionPanel.SelectSkill(member, command.skill); break;
                // Learn and reroll find the card by skill id among the offered skills, which gives
                // -1 when the id is not offered.
                case "learn": member.LearnSkill(Array.IndexOf(member.OfferedSkills, command.skill), command.replace); break;
                case "reroll": member.RerollSkills(Array.IndexOf(member.OfferedSkills, command.skill)); break;
                case "skip": member.SkipSkills(); break;
                case "learning": member.RequestSkillLearning(); break;
                // Sends the command's epoch and revision next to the member's current choice
                // revision, so stale and current revisions can be tested.
                case "arrange": member.ArrangeSkill(command.skill, command.replace, command.epoch, command.revision, member.ChoiceRevision); break;
                case "replay-learning": member.ReplayLearningForVerification(command.epoch); break;
                case "replay-skip": member.ReplaySkipForVerification(command.epoch); break;
                case "replay-choice": member.ReplayChoiceForVerification(command.epoch, command.revision, false); break;
                // An unknown skill is clamped to card 0.
                case "replay-reroll": member.ReplayChoiceForVerification(command.epoch, command.revision, true, Math.Max(0, Array.IndexOf(member.OfferedSkills, command.skill))); break;
                // Only the common settle wait below runs.
                case "wait": break;
                // Quits without the settle wait. The command loop ends once the manager stops
                // listening.
                case "quit": Application.Quit(); yield break;
                default: Write("failed", command.id, "Unknown action " + command.action); yield break;
            }
            // Common settle wait for every case that breaks out of the switch.
            yield return new WaitForSeconds(command.settle);
        }

        /// <summary>
        /// Where a command aims: a spawned object's position when target names one, else the
        /// ground point (x, 0, z).
        /// </summary>
        private Vector3 Point(Command command)
        {
            // A target id with no spawned object, or a destroyed one, falls back to the ground
            // point. Ground points always have y = 0.
            if (command.target != 0 && manager.SpawnManager.SpawnedObjects.TryGetValue(command.target, out NetworkObject target) && target != null)
                return target.transform.position;
            return new Vector3(command.x, 0f, command.z);
        }

        /// <summary>
        /// The target id a cast carries: the named one, or for a directed skill the nearest body
        /// that the action bar would highlight around the aim point; none for free and ground
        /// skills. invalidTarget sends an id that no object holds.
        /// </summary>
        private ulong CastTarget(Command command, NetworkSkills skills, SkillDefinition skill, Vector3 mouse)
        {
            // ulong.MaxValue - 1 is the invalid marker and ulong.MaxValue means no target.
            if (command.invalidTarget) return ulong.MaxValue - 1;
            if (command.target != 0) return command.target;
            // Skills whose target mode differs from the compared label get no target.
            if (skills.TargetMode(skill) != "指向性") return ulong.MaxValue;
            // Range depends on the member's current level of the skill.
            float range = skills.Range(skill, member.SkillLevel(skill.id));
            // Friendly skills search allies, through walls when the skill allows it. Other skills
            // search the nearest target around the aim point.
            NetworkObject nearest = PriestSkills.Friendly(skill.id)
                ? SkillTargets.NearestAlly(member, mouse, range, PriestSkills.ThroughWalls(skill.id))
                : SkillTargets.Nearest(member, mouse, range, false);
            return nearest != null ? nearest.NetworkObjectId : ulong.MaxValue;
        }

        /// <summary>
        /// The probe's own keyboard and mouse, added once; the input settings are swapped for the
        /// probe's copy and put back in OnDestroy.
        /// </summary>
        private void EnsureHudDevices()
        {
            // Only the keyboard is tested, because both devices and the settings are created
            // together.
            if (hudKeyboard != null) return;
            // The original settings are kept so OnDestroy can put them back.
            hudOriginalSettings = InputSystem.settings;
            hudSettings = ScriptableObject.CreateInstance<InputSettings>();
            InputSystem.settings = hudSettings;
            hudKeyboard = InputSystem.AddDevice<Keyboard>();
            hudMouse = InputSystem.AddDevice<Mouse>();
            hudMouseState = new MouseState();
        }

        /// <summary>
        /// Sends the move (x, z) every input interval for duration seconds, then a stop, sampling
        /// each frame; with LABSCAVS_CAMERA_MOTION=1 the camera is sampled too.
        /// </summary>
        private IEnumerator Move(Command command, NetworkSkills skills)
        {
            // Start position for strideDistance, measured after the stop and settle.
            Vector3 start = player.transform.position;
            bool camera = System.Environment.GetEnvironmentVariable("LABSCAVS_CAMERA_MOTION") == "1";
            var samples = new List<MotionSample>(); var cameraSamples = new List<CameraMotionSample>();
            // nextSend starts at 0, so the first frame always sends.
            float began = Time.time, nextSend = 0f;
            while (Time.time - began < command.duration)
            {
                if (Time.time >= nextSend)
                {
                    // The same vector serves as move and aim input, and it is resent every input
                    // send interval for as long as the move lasts.
                    player.SubmitMovement(new Vector2(command.x, command.z), new Vector2(command.x, command.z));
                    nextSend = Time.time + player.Tuning.inputSendInterval;
                }
                // One sample per frame. With a send interval longer than a frame, several samples
                // fall between two sends.
                samples.Add(new MotionSample { elapsed = Time.time - began, cooldown = string.IsNullOrEmpty(command.skill) ? 0f : skills.Remaining(command.skill),
                    mana = skills.Mana, prayer = skills.PrayerActive, position = player.transform.position });
                if (camera) cameraSamples.Add(CameraSample(Time.time - began));
                yield return null;
            }
            // The stop keeps the last aim direction and only zeroes the movement.
            player.SubmitMovement(Vector2.zero, new Vector2(command.x, command.z));
            yield return new WaitForSeconds(command.settle);
            strideDistance = Vector3.Distance(start, player.transform.position);
            // Motion samples are always replaced. Camera samples are replaced only when camera
            // sampling is on, so otherwise older camera samples stay in the snapshot.
            motionSamples = samples.ToArray();
            if (camera) cameraMotionSamples = cameraSamples.ToArray();
        }

        private CameraMotionSample CameraSample(float elapsed)
        {
            // The Visual child is the rendered body. Without it the body's own transform stands in
            // for position and forward.
            Transform visual = player.transform.Find("Visual");
            Vector3 render = visual != null ? visual.position : player.transform.position;
            // frameMs is the last frame's time in milliseconds. camera and screen are zero vectors
            // when there is no main camera.
            return new CameraMotionSample { elapsed = elapsed, frameMs = Time.deltaTime * 1000f, body = player.transform.position, render = render,
                camera = Camera.main != null ? Camera.main.transform.position : Vector3.zero,
                screen = Camera.main != null ? Camera.main.WorldToScreenPoint(render) : Vector3.zero,
                visualForward = visual != null ? visual.forward : player.transform.forward,
                rtt = manager.NetworkConfig.NetworkTransport.GetCurrentRtt(NetworkManager.ServerClientId),
                artClip = player.GetComponentInChildren<StylizedCharacter>()?.PlayingClip ?? "" };
        }

        /// <summary>
        /// Samples the local character's animation each frame for the given seconds after an
        /// attack or dash; the target is the command's target object or the room's dummy.
        /// </summary>
        private IEnumerator SampleCharacter(Command command, float seconds)
        {
            // The target is looked up once. If it despawns during sampling, Unity's overloaded
            // null check makes the target fields fall back to the dummy or to zero.
            var samples = new List<CharacterMotionSample>();
            float began = Time.time;
            NetworkObject target = null;
            if (command.target != 0) manager.SpawnManager.SpawnedObjects.TryGetValue(command.target, out target);
            // do-while guarantees at least one sample even when seconds is 0.
            do
            {
                StylizedCharacter actor = player.GetComponentInChildren<StylizedCharacter>();
                Animation animation = actor != null ? actor.GetComponentInChildren<Animation>() : null;
                // No state is read when no clip is playing, so clip time and speed record 0.
                AnimationState state = animation != null && actor.PlayingClip != "" ? animation[actor.PlayingClip] : null;
                RoomMember targetMember = target != null ? target.GetComponent<RoomMember>() : null;
                // Without a target object the room's dummy is used. With a target, its own
                // TrainingDummy is used, which is null for a player.
                TrainingDummy dummy = target != null ? target.GetComponent<TrainingDummy>() : member.Room?.Dummy;
                Transform visual = player.transform.Find("Visual");
                samples.Add(new CharacterMotionSample { elapsed = Time.time - began, clipTime = state?.time ?? 0f, playbackSpeed = state?.speed ?? 0f,
                    supportGap = actor?.SwordSupportGap ?? 0f, clip = actor?.PlayingClip ?? "",
                    targetClip = targetMember?.GetComponentInChildren<StylizedCharacter>()?.PlayingClip ?? "",
                    visualForward = visual != null ? visual.forward : player.transform.forward, bladeDirection = actor?.BladeDirection ?? Vector3.zero,
                    attacks = player.AcceptedAttacks, dashes = player.AcceptedDashes,
                    targetDamage = targetMember != null ? targetMember.DamageEventCount : dummy != null ? dummy.DamageEventCount : 0,
                    sweep = actor?.SweepActive ?? false, anchored = actor?.WeaponAnchored ?? false, dashActive = player.DashActive });
                yield return null;
            }
            while (Time.time - began < seconds);
            characterMotionSamples = samples.ToArray();
        }

        /// <summary>
        /// Builds a full snapshot and writes it as role-suffix.json. Callers pass the id of the
        /// command it answers, or 0 for ready and capture snapshots, and a non-empty error marks it
        /// failed.
        /// </summary>
        private void Write(string suffix, int command, string error = "")
        {
            // Before the member exists, as for a dedicated server's ready snapshot, the room is
            // null and room fields take their defaults.
            NetworkRoom room = member != null ? member.Room : null;
            // One Peer per spawned RoomMember, sorted by owner client id. Status lists come from
            // TimedStatusHud.Collect, split by the Negative flag. equipmentIconsLoaded checks
            // every equipped non-unarmed item across the balance's slots.
            Peer[] peers = FindObjectsByType<RoomMember>(FindObjectsSortMode.None).Where(p => p.IsSpawned).Select(p => new Peer { appearanceKey = (p.Character?.appearance ?? new CharacterAppearance()).Key,
                artClip = p.GetComponentInChildren<StylizedCharacter>()?.PlayingClip ?? "",
                weaponVisualId = p.GetComponentInChildren<StylizedCharacter>()?.WeaponVisualId ?? "",
                artReady = p.GetComponentInChildren<StylizedCharacter>()?.Ready ?? false,
                weaponAnchored = p.GetComponentInChildren<StylizedCharacter>()?.WeaponAnchored ?? false,
                legacyMarkerVisible = p.transform.Find("Visual/Facing marker")?.gameObject.activeInHierarchy ?? false,
                artBones = p.GetComponentInChildren<SkinnedMeshRenderer>()?.bones.Length ?? 0,
                artClips = p.GetComponentInChildren<StylizedCharacter>()?.ClipCount ?? 0,
                visualForward = p.transform.Find("Visual").forward,
                bladeDirection = p.GetComponentInChildren<StylizedCharacter>()?.BladeDirection ?? Vector3.zero,
                sweepActive = p.GetComponentInChildren<StylizedCharacter>()?.SweepActive ?? false,
                objectId = p.NetworkObjectId, ranks = p.OwnedRanks,
                equippedSkills = p.EquippedSkills, reserveSkills = p.ReserveSkills, loadoutRevision = p.LoadoutRevision,
                armor = p.Stats?.armor ?? 0, agility = p.Stats?.agility ?? 0, perception = p.Stats?.perception ?? 0,
                intelligence = p.Stats?.intelligence ?? 0, charisma = p.Stats?.charisma ?? 0,
                strength = p.Stats?.strength ?? 0, constitution = p.Stats?.constitution ?? 0,
                criticalChance = p.Stats?.criticalChance ?? 0, rage = p.GetComponent<NetworkSkills>()?.Rage ?? 0, rageRemaining = p.GetComponent<NetworkSkills>()?.RageRemaining ?? 0,
                rushRemaining = p.GetComponent<NetworkSkills>()?.RushRemaining ?? 0,
                stormRemaining = p.GetComponent<NetworkSkills>()?.StormRemaining ?? 0, stormActive = p.GetComponent<NetworkSkills>()?.StormActive ?? false,
                stunned = p.GetComponent<NetworkControl>()?.Stunned ?? false,
                stunEnd = p.GetComponent<NetworkControl>()?.StunEnd ?? 0,
                tauntEnd = p.GetComponent<NetworkControl>()?.TauntEnd ?? 0,
                tauntTarget = p.GetComponent<NetworkControl>()?.TauntTarget?.OwnerClientId ?? ulong.MaxValue,
                directedAttack = p.GetComponent<NetworkPlayer>().DirectedAttack,
                aimActive = p.GetComponent<NetworkSkills>().AimActive,
                solitaryActive = p.GetComponent<NetworkSkills>().SolitaryActive,
                longshotRemaining = p.GetComponent<NetworkSkills>().LongshotRemaining,
                effectiveRange = p.GetComponent<NetworkPlayer>().AttackRange,
                poisonLossEvents = p.GetComponent<NetworkControl>().PoisonLossEvents, bleedLossEvents = p.GetComponent<NetworkControl>().BleedLossEvents,
                poisonLifeLost = p.GetComponent<NetworkControl>().PoisonLifeLost, bleedLifeLost = p.GetComponent<NetworkControl>().BleedLifeLost,
                prayerActive = p.GetComponent<NetworkSkills>().PrayerActive,
                beaconActive = p.GetComponent<NetworkSkills>().BeaconActive,
                priestBlessings = Enumerable.Range(0, 6).Select(i => p.GetComponent<NetworkControl>().BlessingValue((BlessingKind)i)).ToArray(),
                mana = p.GetComponent<NetworkSkills>().Mana, maxMana = p.GetComponent<NetworkSkills>().MaxMana,
                burnStacks = p.GetComponent<NetworkControl>().BurnStacks, frostStacks = p.GetComponent<NetworkControl>().FrostStacks, mageChannel = p.GetComponent<NetworkSkills>().MageChannel,
                mageChannelRemaining = p.GetComponent<NetworkSkills>().MageChannelRemaining,
                manaShieldRemaining = p.GetComponent<NetworkSkills>().ManaShieldRemaining, magicImmune = p.GetComponent<NetworkSkills>().MagicImmune, newDebuffImmune = p.GetComponent<NetworkSkills>().BlocksNewDebuffs, poisonStacks = p.GetComponent<NetworkControl>().PoisonStacks, rootRemaining = p.GetComponent<NetworkControl>().RootRemaining,
                bleedRemaining = p.GetComponent<NetworkControl>().BleedRemaining, slow = p.GetComponent<NetworkControl>().Slow, attackPreview = p.GetComponent<NetworkPlayer>().AttackPreviewVisible, attackPreviewTarget = p.GetComponent<NetworkPlayer>().AttackPreviewTarget,
                shield = p.GetComponent<NetworkSkills>()?.Shield ?? 0,
                casts = p.GetComponent<NetworkSkills>()?.AcceptedCasts ?? 0,
                castRejected = p.GetComponent<NetworkSkills>()?.RejectedCasts ?? 0,
                pendingSkill = p.GetComponent<NetworkSkills>()?.PendingSlot ?? -1,
                practiceRequested = p.PracticeRequested,
                directedRangeRadii = p.GetComponent<NetworkSkills>().DirectedRangeRadii,
                resourceBlockedSkills = p.GetComponent<NetworkSkills>().ActiveSkills.Where(id => p.GetComponent<NetworkSkills>().ResourceBlocked(id)).ToArray(),
                blizzardAttachedRings = p.GetComponentsInChildren<LineRenderer>().Count(line => line.name == "mage.blizzard"),
                blizzardRingOffset = p.GetComponentsInChildren<LineRenderer>().Where(line => line.name == "mage.blizzard")
                    .Select(line => Vector3.Distance(line.transform.position, p.transform.position + Vector3.up * SkillCatalog.Current.Data.presentation.lineWidth)).DefaultIfEmpty().Max(),
                previewTarget = p.GetComponent<NetworkSkills>()?.PreviewTarget ?? ulong.MaxValue, freeAimVisible = p.GetComponent<NetworkSkills>()?.FreeAimVisible ?? false, freeAimDirection = p.GetComponent<NetworkSkills>()?.FreeAimDirection ?? Vector3.zero,
                skillCooldowns = SkillCatalog.Current.Data.skills.Select(s => p.GetComponent<NetworkSkills>()?.Remaining(s.id) ?? 0f).ToArray(),
                iconsLoaded = SkillCatalog.Current.Data.skills.All(s => SkillUi.Icon(s) != null),
                surgeCount = p.GetComponent<NetworkSkills>().SurgeCount,
                extraAttacks = p.GetComponent<NetworkSkills>().ExtraAttacks,
                lastStandUsed = p.GetComponent<NetworkSkills>().LastStandUsed,
                damageImmune = p.GetComponent<NetworkSkills>().DamageImmune,
                lastStandRemaining = p.GetComponent<NetworkSkills>().LastStandRemaining,
                effectIconsLoaded = new[] { SkillCatalog.Current.Data.presentation.tauntStatusIcon,
                    SkillCatalog.Current.Data.presentation.rageStatusIcon, SkillCatalog.Current.Data.presentation.stunStatusIcon, SkillCatalog.Current.Data.presentation.shieldStatusIcon,
                    SkillCatalog.Current.Data.presentation.dashIcon, SkillCatalog.Current.Data.mage.burnStatusIcon,
                    SkillCatalog.Current.Data.mage.frostStatusIcon, SkillCatalog.Current.Data.mage.shieldStatusIcon, SkillCatalog.Current.Data.mage.manaStatusIcon }.Concat(SkillCatalog.Current.Data.priest.blessingStatusIcons).All(s => SkillUi.Icon(s) != null),
                stormRingVisible = p.GetComponent<NetworkSkills>()?.StormRingVisible ?? false,
                whirlwindVisuals = p.GetComponentsInChildren<WhirlwindVisual>().Length,
                previewLines = p.GetComponent<NetworkSkills>()?.PreviewLines ?? 0,
                groundRangeVisible = p.GetComponent<NetworkSkills>()?.GroundRangeVisible ?? false,
                groundRangeRadii = p.GetComponent<NetworkSkills>()?.GroundRangeRadii ?? Array.Empty<float>(),
                healingEvents = p.HealingEventCount,
                lastHealing = p.LastHealing,
                buffValues = TimedStatusHud.Collect(p.GetComponent<NetworkSkills>(), p.GetComponent<NetworkControl>()).Where(entry => !entry.Negative).Select(entry => entry.Id + ":" + entry.Value).ToArray(),
                buffs = TimedStatusHud.Collect(p.GetComponent<NetworkSkills>(), p.GetComponent<NetworkControl>()).Where(s => !s.Negative).Select(s => s.Id).ToArray(),
                debuffs = TimedStatusHud.Collect(p.GetComponent<NetworkSkills>(), p.GetComponent<NetworkControl>()).Where(s => s.Negative).Select(s => s.Id).ToArray(),
                selectionComplete = p.SelectionComplete,
                ownedSkills = p.OwnedSkills, offeredSkills = p.OfferedSkills,
                selectedProfession = p.SelectedProfession, choiceRevision = p.ChoiceRevision, remainingChoices = p.RemainingChoices, totalChoices = p.TotalChoices, rerolls = p.Rerolls,
                spawn = p.SpawnPosition,
                threatMultiplier = p.Stats?.threatMultiplier ?? 0f, resistance = p.Stats?.resistance ?? 0f,
                id = p.OwnerClientId,
                team = p.Team, color = p.ColorIndex, health = p.Health, attacks = p.GetComponent<NetworkPlayer>().AcceptedAttacks, rejected = p.GetComponent<NetworkPlayer>().RejectedAttacks, roomRejected = p.RejectedRequests,
                ping = p.PingMilliseconds, feedbackHits = p.HealthFeedbackCount,
                damageEvents = p.DamageEventCount, lastDamage = p.LastDamage.Amount, lastCritical = p.LastDamage.Critical, damageKind = p.LastDamage.Kind.ToString(), flash = p.HitFlashActive,
                healthFraction = p.HealthFraction, dashes = p.GetComponent<NetworkPlayer>().AcceptedDashes,
                dashRejected = p.GetComponent<NetworkPlayer>().RejectedDashes,
                dashCooldown = p.GetComponent<NetworkPlayer>().DashCooldown, dashRemaining = p.GetComponent<NetworkPlayer>().DashCooldownRemaining,
                deathRemaining = p.DeathRemaining, bodyVisible = p.GetComponent<NetworkPlayer>().BodyVisible,
                bodyColliderEnabled = p.GetComponent<CharacterController>().enabled, ready = p.Ready, canAct = p.Room != null && p.CanAct(p.Room.Epoch),
                magicDefense = p.Stats?.magicDefense ?? 0f, physicalReduction = p.Stats?.physicalReduction ?? 0f, magicReduction = p.Stats?.magicReduction ?? 0f,
                equipmentIconsLoaded = Enumerable.Range(0, CharacterBalance.Current.slots.Length)
                    .Select(slot => CharacterRules.Equipped(p.Character, CharacterBalance.Current.slots[slot].id, CharacterBalance.Current))
                    .Where(item => item != null && item.id != "unarmed").All(item => item != null && EquipmentIcons.Icon(item) != null),
                name = p.CharacterName, weapon = p.GetComponent<NetworkPlayer>().Weapon.ToString(), armorId = p.Character?.armorId, accessoryId = p.Character?.accessoryId, maxHealth = p.MaxHealth, attack = p.Stats?.attack ?? 0, range = p.Stats?.attackRange ?? 0, interval = p.Stats?.attackInterval ?? 0,
                moveMultiplier = p.Stats?.moveSpeedMultiplier ?? 0f, dashMultiplier = p.Stats?.dashCooldownMultiplier ?? 0f, skillMultiplier = p.Stats?.skillCooldownMultiplier ?? 0f, position = p.transform.position }).OrderBy(p => p.id).ToArray();
            // The setup panel supplies the draft, preview and help fields whether or not it is
            // open.
            CharacterSetupPanel setup = GetComponent<RoomScreen>().CharacterPanel;
            // Crate stages are -2 for a crate index with no crate in this room. teamWins covers
            // indices 0 through maxPlayers. cameraPosition is relative to the room origin.
            // Projectile arrays list spawned arrows in the same order, so one index refers to the
            // same arrow in each array.
            Snapshot snapshot = new Snapshot { statistics = room?.CombatStatistics, statisticsOpen = GetComponent<RoomScreen>().StatisticsPanel.IsOpen,
                combatInputBlocked = RoomScreen.CombatInputBlocked, arenaComplete = room != null && room.ArenaComplete,
                arenaMatchId = room?.ArenaMatchId, arenaRewardsState = room?.ArenaRewardsState.ToString(), arenaRewards = room?.ArenaRewards,
                paintedWalls = FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Painted Wall" || t.name == "Arena model A02"),
                paintedTiles = FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Painted Platform" || t.name == "Arena model A06"),
                paintedBushes = FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Painted Bush" || t.name == "Arena model V02"),
                paintedRocks = FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Painted Rock" || t.name == "Arena model A07"),
                arenaBanks = FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Arena model ShoreBank"),
                arenaGrassPatches = FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Arena Grass patch"),
                arenaCrateStages = Enumerable.Range(0, ArenaRules.Current.crateCells).Select(i => FindObjectsByType<ArenaCrate>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(c => c.Room == room && c.Index == i)?.GetComponent<ArenaCrateVisual>()?.Stage ?? -2).ToArray(),
                arenaCrateModels = Enumerable.Range(0, ArenaRules.Current.crateCells).Select(i => FindObjectsByType<ArenaCrate>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(c => c.Room == room && c.Index == i)?.GetComponent<ArenaCrateVisual>()?.ModelId).ToArray(),
                cameraMotionSamples = cameraMotionSamples,
                characterMotionSamples = characterMotionSamples,
                motionSamples = motionSamples,
                blizzardDetachedRings = FindObjectsByType<LineRenderer>(FindObjectsSortMode.None).Count(line => line.name == "mage.blizzard" && line.GetComponentInParent<RoomMember>() == null),
                effectShaders = FindObjectsByType<Renderer>(FindObjectsSortMode.None).Where(r => r.enabled && r.gameObject.activeInHierarchy && (r is LineRenderer || r is TrailRenderer || r.GetComponentInParent<NetworkArrow>() != null))
                    .Select(r => r.sharedMaterial?.shader?.name ?? "missing").Distinct().ToArray(),
                blastVisualEvents = blastVisualEvents, blastVisibleLanes = blastVisibleLanes, blastTotalLanes = blastTotalLanes, blastMaterialCorrect = blastMaterialCorrect,
                dummyPosition = room?.Dummy != null ? room.Dummy.transform.position : Vector3.zero,
                dummyPoison = room?.Dummy?.GetComponent<NetworkControl>()?.PoisonStacks ?? 0,
                dummyRoot = room?.Dummy?.GetComponent<NetworkControl>()?.RootRemaining ?? 0,
                dummyBleed = room?.Dummy?.GetComponent<NetworkControl>()?.BleedRemaining ?? 0,
                summons = FindObjectsByType<NetworkHound>(FindObjectsSortMode.None).Where(d => d.IsSpawned && d.Room == room).Select(d => new SummonSnapshot { id = d.NetworkObjectId, owner = d.Owner?.OwnerClientId ?? ulong.MaxValue, attackVisualEvents = d.AttackVisualEvents, health = d.Health, maxHealth = d.MaxHealth,
                    position = d.transform.position, stats = d.Stats,
                    debuffs = TimedStatusHud.Collect(null, d.GetComponent<NetworkControl>()).Select(e => e.Id).ToArray() }).ToArray(),
                healingNumbers = DamageNumbers.ActiveHealingCount, poisonNumbers = DamageNumbers.ActivePoisonCount, bleedNumbers = DamageNumbers.ActiveBleedCount,
                selectionVisible = GetComponent<RoomScreen>().SelectionPanel.VisibleSkillIds, selectionLocked = GetComponent<RoomScreen>().SelectionPanel.LockedSkillIds, selectionHelp = GetComponent<RoomScreen>().SelectionPanel.HoverText,
                selectionClickAccepted = selectionClickAccepted,
                actionBindings = ActionBarBindings.Current.actions,
                selectionUiVisible = room?.Phase == RoomPhase.SkillSelection,
                preparationUiVisible = room?.Phase == RoomPhase.Preparing,
                preparationSeconds = room?.ResultsRemaining ?? 0,
                rerollLabel = member != null ? SkillSelectionPanel.RerollLabel(member) : "",
                panelSkillHelp = setup.VisibleSkillHelp, panelStatHelp = setup.VisibleHelp, unseenRerollCount = member?.UnseenRerollCount ?? 0,
                rerollButtonsEnabled = member?.Room != null ? Enumerable.Range(0, member.Room.Tuning.skillOfferCount).Select(i => SkillSelectionPanel.CanRerollSlot(member, i)).ToArray() : Array.Empty<bool>(),
                cameraPosition = Camera.main != null ? Camera.main.transform.position - (member?.Room?.Origin ?? Vector3.zero) : Vector3.zero,
                cameraSize = Camera.main != null ? Camera.main.orthographicSize : 0,
                cameraPitch = Camera.main != null ? Camera.main.transform.eulerAngles.x : 0,
                cameraZoom = GetComponent<RoomDirectory>().CameraView?.Zoom ?? 1f,
                cameraFits = GetComponent<RoomDirectory>().CameraView?.Fits ?? false,
                canArrangeSkills = member?.CanArrangeSkills ?? false,
                dungeonStage = room?.DungeonStage.ToString() ?? "", dungeonNode = room?.DungeonNode?.id ?? "", dungeonContour = room != null && room.Mode == GameMode.Dungeon && room.TryGetDungeonPlayableRegion(out var dungeonContourPoints, out _) ? dungeonContourPoints : Array.Empty<Vector3>(),
                dungeonCanPractice = room != null && room.DungeonCanPractice, traps = FindObjectsByType<NetworkHunterArea>(FindObjectsSortMode.None).Count(a => a.IsSpawned && a.Room == room && a.IsTrap),
                rains = FindObjectsByType<NetworkHunterArea>(FindObjectsSortMode.None).Count(a => a.IsSpawned && a.Room == room && !a.IsTrap),
                mode = room != null ? room.Mode.ToString() : "",
                arenaGrid = room?.ArenaGrid ?? "", startError = room?.StartError ?? "", arenaSeed = room?.ArenaSeed ?? 0,
                crateHits = room == null ? Array.Empty<int>() : Enumerable.Range(0, ArenaRules.Current.crateCells).Select(room.CrateRemaining).ToArray(),
                teamWins = room == null ? Array.Empty<int>() : Enumerable.Range(0, room.Tuning.maxPlayers + 1).Select(room.Wins).ToArray(),
                professions = SkillSelection.Professions(SkillCatalog.Current), dummyMaxHealth = room?.Dummy?.MaxHealth ?? room?.DummyMaxHealth ?? 0, dummyLastIntent = room?.Dummy?.LastDamageIntent ?? 0, dummyLastSourceThreat = room?.Dummy?.LastSourceThreat ?? 0,
                dummyStunned = room?.Dummy?.GetComponent<NetworkControl>()?.Stunned ?? false,
                dummyDebuffs = room?.Dummy != null ? TimedStatusHud.Collect(null, room.Dummy.GetComponent<NetworkControl>()).Where(s => s.Negative).Select(s => s.Id).ToArray() : Array.Empty<string>(),
                dummyStunEnd = room?.Dummy?.GetComponent<NetworkControl>()?.StunEnd ?? 0,
                dummyTauntEnd = room?.Dummy?.GetComponent<NetworkControl>()?.TauntEnd ?? 0,
                command = command, roomCount = FindObjectsByType<NetworkRoom>(FindObjectsSortMode.None).Length, round = room != null ? room.Round : 0,
                epoch = room != null ? room.Epoch : 0, winner = room != null ? room.Winner : 0, dummyHealth = room?.Dummy != null ? room.Dummy.Health : 0, dummyHits = room?.Dummy != null ? room.Dummy.Hits : 0, dummyDefeats = room?.Dummy != null ? room.Dummy.Defeats : 0,
                damageNumbers = DamageNumbers.ActiveCount, dummyDamageEvents = room?.Dummy != null ? room.Dummy.DamageEventCount : 0, dummyLastDamage = room?.Dummy != null ? room.Dummy.LastDamage.Amount : 0, dummyLastCritical = room?.Dummy != null && room.Dummy.LastDamage.Critical, dummyDamageKind = room?.Dummy != null ? room.Dummy.LastDamage.Kind.ToString() : "",
                role = role, status = session.Status, phase = room != null ? room.Phase.ToString() : "", room = room != null ? room.Code : "", graphics = SystemInfo.graphicsDeviceType.ToString(), error = error,
                practiceLearning = room?.PracticeLearning ?? false, nextRoundPending = room?.NextRoundPending ?? false, learningRequests = room?.LearningRequests ?? 0,
                strideDistance = strideDistance, dashDistance = dashDistance,
                panelOpen = setup.IsOpen, panelReadOnly = setup.IsReadOnly, panelBlocksInput = RoomScreen.CombatInputBlocked,
                readOnlyEditsDenied = readOnlyEditsDenied, previewRotation = setup.PreviewRotation, previewDragging = setup.PreviewDragging,
                draftEquipment = setup.Draft != null ? new[] { setup.Draft.weaponId, setup.Draft.armorId, setup.Draft.accessoryId } : Array.Empty<string>(),
                previewInventoryIds = setup.Draft != null ? setup.PreviewInventoryIds : Array.Empty<string>(),
                previewInventoryInstances = setup.Draft != null ? setup.VisibleInstances.Select(x => x.instanceId).ToArray() : Array.Empty<string>(),
                previewEquipmentLevels = setup.Draft != null ? setup.VisibleInstances.Select(x => x.level).ToArray() : Array.Empty<int>(),
                equipmentFrameTiers = Enumerable.Range(0, 6).Select(EquipmentIcons.FrameTier).ToArray(),
                previewDetails = setup.Draft != null ? setup.VisibleInstances.Select(x => CharacterUi.EquipmentDetails(CharacterBalance.Current.Item(x.definitionId), CharacterBalance.Current.Item(x.definitionId).slot, x)).ToArray() : Array.Empty<string>(),
                draftValid = setup.Draft == null || CharacterRules.Validate(setup.Draft, CharacterBalance.Current, out string draftError), equipmentDragging = setup.EquipmentDragging,
                previewPlatforms = FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Platform" && t.parent != null && t.parent.name == "Accepted character setup preview"),
                previewWeaponVisualId = GameObject.Find("Accepted character setup preview")?.GetComponentInChildren<StylizedCharacter>()?.WeaponVisualId ?? "",
                previewWeaponAnchored = GameObject.Find("Accepted character setup preview")?.GetComponentInChildren<StylizedCharacter>()?.WeaponAnchored ?? false,
                inspectedWeapon = setup.IsReadOnly ? setup.Draft.weaponId : "", inspectedStats = setup.IsReadOnly ? setup.DisplayedStats : null,
                connected = manager.IsConnectedClient, passed = error == "", self = manager.LocalClientId, leader = room != null ? room.Leader : 0, peers = peers,
                projectilePositions = FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None).Where(a => a.IsSpawned).Select(a => a.transform.position).ToArray(),
                projectileLongshots = FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None).Where(a => a.IsSpawned).Select(a => a.LongshotProjectile).ToArray(),
                projectileArcHeights = FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None).Where(a => a.IsSpawned).Select(a => a.ArcVisualHeight).ToArray(),
                projectileHunterVisuals = FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None).Where(a => a.IsSpawned).Select(a => a.HunterVisualKind).ToArray(),
                projectilePriestVisuals = FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None).Where(a => a.IsSpawned).Select(a => a.PriestVisualKind).ToArray(), projectileMagicVisuals = FindObjectsByType<NetworkArrow>(FindObjectsSortMode.None).Where(a => a.IsSpawned).Select(a => a.IsMagicVisual).ToArray(),
            };
            // The snapshot goes to a .tmp file first, so a reader never opens a half-written path.
            string path = Path.Combine(output, role + "-" + suffix + ".json"); File.WriteAllText(path + ".tmp", JsonUtility.ToJson(snapshot, true));
            // File.Move does not overwrite, so an older snapshot with the same name is deleted
            // first. Between these two steps the path is briefly absent.
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }
    }
}

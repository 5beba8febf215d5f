/*
 * Runs a networked player body under server authority. The owning client reads keyboard and mouse
 * in Update and sends movement, dash, weapon-choice and attack requests as owner-only RPCs. The
 * server checks each request against the epoch, control state, sequence and cooldown gates before
 * it moves the motor, runs a melee sweep or spawns a projectile. Results return through
 * NetworkVariables (facing, weapon, cooldown deadlines, accept and reject counters) and through
 * SwordEffectRpc, and LateUpdate reads these to pose the body, the character art and the weapon
 * model. The server gates are built in OnNetworkSpawn, so every server RPC and round call depends
 * on spawn having run first.
 */
using System.Linq;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LabScavs
{
    /// Server-authoritative movement and weapon attacks for a networked body.
    public sealed class NetworkPlayer : NetworkBehaviour
    {
        /// <summary>
        /// Weapon kind stored as an int so it can sync. Only the server writes it, in
        /// SelectWeaponRpc and ApplyCharacterServer, and it is read back through the Weapon
        /// property.
        /// </summary>
        private readonly NetworkVariable<int> weapon = new NetworkVariable<int>((int)WeaponKind.Sword);
        /// <summary>
        /// Authoritative aim direction. Accepted move aims, dashes, attacks and mage facing write
        /// it, and LateUpdate uses it to turn bodies that this client does not drive with local
        /// input.
        /// </summary>
        private readonly NetworkVariable<Vector3> facing = new NetworkVariable<Vector3>(Vector3.forward);
        /// <summary>
        /// Server time at which the next attack is allowed, copied from gate.NextAllowedTime.
        /// CooldownRemaining subtracts the current server time from it.
        /// </summary>
        private readonly NetworkVariable<double> nextAttack = new NetworkVariable<double>();
        /// <summary>
        /// Incremented once per executed attack. LateUpdate compares it with shownArtAttacks so
        /// each increment plays exactly one attack animation.
        /// </summary>
        private readonly NetworkVariable<int> attacks = new NetworkVariable<int>();
        /// <summary>
        /// Counts rejected attack packets and also rejected weapon selections from room members.
        /// </summary>
        private readonly NetworkVariable<int> rejected = new NetworkVariable<int>();
        /// <summary>
        /// Starts at -1, which matches no WeaponKind, so the first fallback LateUpdate always
        /// builds a weapon model.
        /// </summary>
        private WeaponKind shownWeapon = (WeaponKind)(-1);
        /// <summary>
        /// Set by SwordEffectRpc. Until swingUntil passes, it overrides the facing used for the
        /// character art.
        /// </summary>
        private Vector3 swingDirection = Vector3.forward;
        /// <summary>
        /// Next allowed dash time in server time, mirrored from dashGate after an accepted dash or
        /// a refresh.
        /// </summary>
        private readonly NetworkVariable<double> nextDash = new NetworkVariable<double>();
        /// <summary>
        /// Server time when the current dash ends. DashActive compares against it, and the server
        /// zeroes it whenever the motor is no longer dashing.
        /// </summary>
        private readonly NetworkVariable<double> dashUntil = new NetworkVariable<double>();
        /// <summary>
        /// Accepted and rejected dash counters, exposed through AcceptedDashes and RejectedDashes.
        /// </summary>
        private readonly NetworkVariable<int> dashes = new NetworkVariable<int>();
        private readonly NetworkVariable<int> rejectedDashes = new NetworkVariable<int>();

        /// <summary>
        /// Serialized references, which Configure can also assign at runtime.
        /// </summary>
        [SerializeField] private CombatTuning tuning;
        [SerializeField] private Transform visualRoot;
        [SerializeField] private GameObject sword;
        [SerializeField] private GameObject bow;
        [SerializeField] private GameObject arrowPrefab;
        /// <summary>
        /// Weapon model used only on the fallback path without character art. It is destroyed once
        /// character art exists.
        /// </summary>
        private GameObject weaponModel;
        private PlayerMotor motor;
        private StylizedCharacter characterArt;
        /// <summary>
        /// previousArtPosition and artPositionReady produce a per-frame velocity. Ready is false on
        /// the first frame and after the art is rebuilt, so no velocity is computed from a stale
        /// position.
        /// </summary>
        private Vector3 previousArtPosition;
        private bool artPositionReady;
        /// <summary>
        /// Last counter values already animated, compared each frame with the networked counters to
        /// detect new attacks, casts and hits.
        /// </summary>
        private int shownArtAttacks;
        private int shownArtCasts;
        private int shownArtHits;
        private RoomMember member;
        /// <summary>
        /// Both gates are created only on the server in OnNetworkSpawn and stay null on clients.
        /// </summary>
        private AttackGate gate;
        private DashGate dashGate;
        /// <summary>
        /// Client-side sequence counters are pre-incremented, so the first packet of each kind
        /// carries 1.
        /// </summary>
        private uint dashSequence;
        private Vector3 spawnPoint;
        private uint moveSequence;
        private uint attackSequence;
        /// <summary>
        /// Highest accepted move sequence. hasMove lets the very first packet through whatever its
        /// value.
        /// </summary>
        private uint lastMoveSequence;
        private bool hasMove;
        /// <summary>
        /// Server time of the last accepted move packet, used by the input timeout in Update.
        /// </summary>
        private double lastInputAt;
        /// <summary>
        /// Earliest server time at which another position reset is honoured.
        /// </summary>
        private double nextReset;
        /// <summary>
        /// Client-side throttles in unscaled time. They limit how often movement is sent and
        /// attacks are attempted, and they hold how long the swing visual lasts.
        /// </summary>
        private float nextInputSend;
        private float nextLocalAttack;
        private float swingUntil;
        /// <summary>
        /// Latest local aim on the ground plane (x, z), sent with movement and used to face the
        /// owner's own body.
        /// </summary>
        private Vector2 localAim = Vector2.up;
        private CameraTuning visualTuning;
        private readonly PlayerVisualPosition visualPosition = new PlayerVisualPosition();
        /// <summary>
        /// Client-only preview state for directed attacks: whether the button is held, the
        /// highlight and range objects, and the currently chosen target.
        /// </summary>
        private bool attackHeld;
        private GameObject attackHighlight;
        private GameObject attackRangePreview;
        private NetworkObject attackTarget;
        public bool AttackPreviewVisible => attackHeld
                                            && attackTarget != null;

        /// <summary>
        /// ulong.MaxValue is the "no target" value used in every attack packet.
        /// </summary>
        public ulong AttackPreviewTarget => attackTarget == null
            ? ulong.MaxValue
            : attackTarget.NetworkObjectId;
        /// <summary>
        /// Validates a taunt source as the attack target. It returns the source only when the
        /// source shares this room, is alive, lies inside the attack range circle, and is visible
        /// unless longshot is active. Because &amp;&amp; binds tighter than ||, the last clause is
        /// (!LongshotAttack &amp;&amp; !Visible).
        /// </summary>
        private NetworkObject ForcedTarget(RoomMember source) => source.Room != member.Room
                                                                 || source.Health <= 0
                                                                 || !CombatGeometry.InCircle(
                                                                     transform.position,
                                                                     source.GetComponent<Collider>(),
                                                                     AttackRange)
                                                                 || !LongshotAttack
                                                                 && !SkillTargets.Visible(
                                                                     member,
                                                                     source.NetworkObject)
                ? null
                : source.NetworkObject;
        /// <summary>
        /// Returns the sequence even when not spawned or not owner, so callers can still track
        /// numbering. The direction point is sent as the intent and the mouse point separately for
        /// the server's own target search.
        /// </summary>
        public uint FireDirected(Vector3 mouse, ulong target,
            Vector3? directionPoint = null)
        {
            // Incremented before the spawn check, so the numbers stay unique even for packets that
            // are never sent.
            var sequence = ++attackSequence;
            if (IsSpawned && IsOwner)
            {
                AttackRpc(sequence, directionPoint ?? mouse, true,
                    Epoch, target, mouse);
            }

            return sequence;
        }

        /// <summary>
        /// Null checks let this run before the preview objects have been created.
        /// </summary>
        public void CancelAttackPreview()
        {
            attackHeld = false;
            attackTarget = null;
            if (attackHighlight != null)
                attackHighlight.SetActive(false);
            if (attackRangePreview != null)
                attackRangePreview.SetActive(false);
        }

        /// <summary>
        /// A verificationMouse point replaces the camera raycast and skips the focus and
        /// pointer-over-controls checks. The left button still has to be pressed and a mouse device
        /// still has to exist.
        /// </summary>
        private void PollPrimaryAttack(bool blocked,
            Vector3? verificationMouse = null)
        {
            Mouse mouseDevice = Mouse.current;
            NetworkSkills skills = GetComponent<NetworkSkills>();
            // Any block, inability to act, pending or consuming skill, active storm, or action-bar
            // key press this frame clears the preview and sends nothing.
            if (blocked || !CanAct(Epoch)
                        || !verificationMouse.HasValue && !Application.isFocused
                        || mouseDevice == null
                        || !mouseDevice.leftButton.isPressed
                        || !verificationMouse.HasValue
                        && (Camera.main == null
                            || RoomScreen.PointerOverControls(mouseDevice.position.ReadValue()))
                        || skills?.ConsumesPrimaryInput == true
                        || skills?.PendingSlot >= 0
                        || skills?.StormActive == true
                        || PrimaryActionPressed())
            {
                CancelAttackPreview();
                return;
            }

            if (DirectedAttack)
            {
                Vector3 mouse;
                if (verificationMouse.HasValue)
                {
                    mouse = verificationMouse.Value;
                }
                else
                {
                    // Projects the cursor onto a horizontal plane at body height. If the ray never
                    // meets that plane, the preview is dropped.
                    Ray ray = Camera.main.ScreenPointToRay(
                        mouseDevice.position.ReadValue());
                    var plane = new Plane(Vector3.up, transform.position);
                    if (!plane.Raycast(ray, out float distance))
                    {
                        CancelAttackPreview();
                        return;
                    }

                    mouse = ray.GetPoint(distance);
                }
                attackHeld = true;
                UpdateAttackPreview(mouse);
                // Magic weapons need a previewed target before they fire, while other directed
                // weapons may fire at empty ground. The preview keeps updating during cooldown.
                if (attackTarget == null && WeaponDefinition.IsMagic
                    || CooldownRemaining > 0f
                    || Time.unscaledTime < nextLocalAttack)
                    return;

                // The target accepted by the preview travels unchanged to the
                // server, which validates it again.
                Vector3 directionPoint = mouse;
                // The direction point is taken at attack height through CombatAim, separately from
                // the body-plane mouse point. Verification input uses the same point for both.
                if (!verificationMouse.HasValue
                    && !CombatAim.TryPoint(
                        Camera.main, mouseDevice.position.ReadValue(),
                        transform.position, Tuning.attackHeight, out directionPoint))
                    return;
                ulong target = attackTarget != null
                    ? attackTarget.NetworkObjectId
                    : ulong.MaxValue;
                FireDirected(mouse, target, directionPoint);
            }
            else
            {
                // Non-directed weapons show no preview. The press point alone decides the shot.
                CancelAttackPreview();
                var mouse = verificationMouse ?? Vector3.zero;
                if (!verificationMouse.HasValue
                    && !CombatAim.TryPoint(
                        Camera.main, mouseDevice.position.ReadValue(),
                        transform.position, Tuning.attackHeight, out mouse))
                    return;
                // localAim is updated before the cooldown check, so the body turns toward the
                // cursor even while the attack is throttled.
                if (SkillAim.TryDirection(
                    transform.position, mouse, out Vector3 directionalAim))
                    localAim = new Vector2(directionalAim.x, directionalAim.z);
                if (CooldownRemaining > 0f
                    || Time.unscaledTime < nextLocalAttack)
                    return;
                FireAt(mouse);
            }
            // Reached only after a packet was sent, because each branch returns early otherwise.
            // For example, an interval of 0.5 at time 10 blocks local attempts until 10.5.
            nextLocalAttack = Time.unscaledTime + AttackInterval;
        }

        /// <summary>
        /// Returns true when the cancel-aim key or any of the four action-bar keys was pressed this
        /// frame. Slots whose action value is 3 are skipped. A LeftShift binding also matches the
        /// right shift key.
        /// </summary>
        private static bool PrimaryActionPressed()
        {
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            if (SkillInput.Button(
                    SkillCatalog.Current.Data.rules.cancelAimKey,
                    keyboard, mouse)?.wasPressedThisFrame == true)
                return true;
            for (var slot = 0; slot < 4; slot += 1)
            {
                if (ActionBarBindings.Current.actions[slot] == 3)
                    continue;
                string key = ActionBarBindings.KeyAt(slot);
                if (SkillInput.Button(key, keyboard, mouse)
                    ?.wasPressedThisFrame == true
                    || (key == "LeftShift"
                        && keyboard?.rightShiftKey.wasPressedThisFrame == true))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// A taunt target takes priority over the nearest enemy to the mouse. The highlight and
        /// range objects are created lazily once and then reused, and the highlight is lifted above
        /// the target by the presentation line width.
        /// </summary>
        private void UpdateAttackPreview(Vector3 mouse)
        {
            RoomMember forcedTarget = GetComponent<NetworkControl>()
                ?.TauntTarget;
            attackTarget = forcedTarget != null
                ? ForcedTarget(forcedTarget)
                : SkillTargets.Nearest(member, mouse, AttackRange,
                    LongshotAttack);
            if (attackHighlight == null)
                attackHighlight = SkillVisuals.Target();
            if (attackRangePreview == null)
                attackRangePreview = SkillVisuals.LegalRange();
            attackHighlight.SetActive(attackTarget != null);
            attackRangePreview.SetActive(true);
            SkillVisuals.UpdateLegalRange(attackRangePreview, member,
                AttackRange, !LongshotAttack);
            if (attackTarget != null)
                attackHighlight.transform.position =
                    attackTarget.transform.position
                    + Vector3.up * SkillCatalog.Current.Data.presentation.lineWidth;
        }

        /// <summary>
        /// Probe-only entry that runs the normal primary-attack path with a supplied world point.
        /// </summary>
        public void PollPrimaryForVerification(Vector3 mouse)
        {
            if (LobbySmokeProbe.Enabled && IsOwner)
                PollPrimaryAttack(RoomScreen.CombatInputBlocked, mouse);
        }

        /// <summary>
        /// Probe-only directed input with three actions. "attack-press" cancels skills and starts
        /// holding, "attack-cancel" clears the preview, and "attack-release" fires if the attack
        /// was held and either a target exists or the weapon is not magic. While held, the preview
        /// follows the given mouse.
        /// </summary>
        public void DirectedInputForVerification(string action, Vector3 mouse)
        {
            if (!LobbySmokeProbe.Enabled || !IsOwner || !DirectedAttack
                || !CanAct(Epoch))
                return;
            if (action == "attack-press")
            {
                GetComponent<NetworkSkills>()?.Cancel();
                attackHeld = true;
            }
            if (action == "attack-cancel")
                CancelAttackPreview();
            if (attackHeld)
                UpdateAttackPreview(mouse);
            if (action == "attack-release")
            {
                if (attackHeld
                    && (attackTarget != null || !WeaponDefinition.IsMagic))
                    FireDirected(mouse, attackTarget != null
                        ? attackTarget.NetworkObjectId
                        : ulong.MaxValue);
                CancelAttackPreview();
            }
        }

        /// <summary>
        /// Preview objects are created outside this hierarchy, so they are destroyed here
        /// explicitly.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (attackHighlight != null)
                Destroy(attackHighlight);
            if (attackRangePreview != null)
                Destroy(attackRangePreview);
        }

        /// <summary>
        /// Without a RoomMember the epoch is 0, which matches packets that were built the same way.
        /// </summary>
        private int Epoch => member != null ? member.Epoch : 0;

        /// <summary>
        /// Without a character, takes the first catalog item in the "weapon" slot whose kind
        /// matches Weapon, falling back to the unarmed definition. With a character, looks up the
        /// character's weaponId.
        /// </summary>
        public EquipmentDefinition WeaponDefinition => member?.Character == null
            ? CharacterBalance.Current.items.FirstOrDefault(item =>
                item.slot == "weapon" && item.Kind == Weapon)
              ?? CharacterBalance.Current.unarmed
            : CharacterBalance.Current.Weapon(member.Character.weaponId);
        /// <summary>
        /// Magic weapons are always directed. Projectiles are directed only with ranged precision
        /// or longshot. Melee weapons never are.
        /// </summary>
        public bool DirectedAttack => WeaponDefinition.IsMagic
                                      || WeaponDefinition.IsProjectile
                                      && (GetComponent<NetworkSkills>()?.RangedPrecision == true
                                          || LongshotAttack);

        public bool LongshotAttack => GetComponent<NetworkSkills>()
            ?.LongshotAttacks == true;
        public int AcceptedDashes => dashes.Value;
        public int RejectedDashes => rejectedDashes.Value;
        public bool DashActive => IsSpawned
                                  && NetworkManager.ServerTime.Time < dashUntil.Value;

        /// <summary>
        /// The reduction is clamped at zero before the multiplier applies. For example, base 3,
        /// reduction 1 and multiplier 0.5 give max(0, 2) × 0.5 = 1 second.
        /// </summary>
        public float DashCooldown =>
            Mathf.Max(0f, CharacterBalance.Current.dash.baseCooldown
                      - (GetComponent<NetworkSkills>()?.DashReduction ?? 0f))
            * (member?.Stats?.dashCooldownMultiplier ?? 1f);

        /// <summary>
        /// Reports 0 when not spawned, because server time is meaningful only on the network.
        /// </summary>
        public float DashCooldownRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(nextDash.Value
                                    - NetworkManager.ServerTime.Time))
            : 0f;

        /// <summary>
        /// True under training, room or lobby smoke runs. Update then skips all local device input.
        /// </summary>
        public bool AutomatedInput { get; set; }

        public WeaponKind Weapon => (WeaponKind)weapon.Value;
        public int AcceptedAttacks => attacks.Value;
        public int RejectedAttacks => rejected.Value;
        public CombatTuning Tuning => tuning;
        public bool BodyVisible => visualRoot != null
                                   && visualRoot.gameObject.activeSelf;

        /// <summary>
        /// Without stats, the per-weapon tuning cooldown is used.
        /// </summary>
        public float AttackInterval => member?.Stats == null
            ? tuning.Cooldown(Weapon)
            : member.Stats.attackInterval;

        /// <summary>
        /// The ranged bonus applies only to projectile weapons. For example, a stats range of 8
        /// with a bonus of 2 gives 10 for a bow, while a melee weapon stays at 8.
        /// </summary>
        public float AttackRange => (member?.Stats == null
                                        ? Weapon == WeaponKind.Bow
                                            ? tuning.arrowRange
                                            : tuning.swordRange
                                        : member.Stats.attackRange)
                                    + (WeaponDefinition.IsProjectile
                                       ? GetComponent<NetworkSkills>()?
                                             .RangedRangeBonus ?? 0f
                                       : 0f);

        /// <summary>
        /// Root or knockback blocks movement and dashes.
        /// </summary>
        private bool PhysicalMovementBlocked
        {
            get
            {
                NetworkControl control = GetComponent<NetworkControl>();
                return control != null
                       && (control.Rooted || control.BeingKnockedBack);
            }
        }

        /// <summary>
        /// Adds the mage block for walking only. DashRpc checks the physical block alone.
        /// </summary>
        private bool MovementBlocked => PhysicalMovementBlocked
                                        || GetComponent<NetworkSkills>()
                                            ?.MageMovementBlocked == true;

        /// <summary>
        /// Re-reads the dash gate at the current time and mirrors its deadline for clients.
        /// </summary>
        public void RefreshDashServer()
        {
            if (!IsServer)
                return;
            dashGate.Refresh(NetworkManager.ServerTime.Time);
            nextDash.Value = dashGate.NextAllowedTime;
        }

        public Vector3 Aim => facing.Value;

        /// Smoothed render pose derived from the authoritative pose/facing
        /// snapshot pair; server uses the controller-synced motor pose.
        public Vector3 RenderPosition
        {
            get
            {
                // The server returns the controller-synced motor pose directly and skips
                // smoothing.
                if (IsServer && motor != null)
                    return motor.RenderedPosition;
                if (!IsSpawned)
                    return transform.position;
                if (visualTuning == null)
                    visualTuning = CameraTuning.Load();
                // The final argument is true while dashing, while hidden, or outside the combat
                // phase. It is passed to Sample together with the epoch so the smoothing can react
                // to those states.
                return visualPosition.Sample(transform.position,
                    Time.unscaledTimeAsDouble, Epoch, visualTuning,
                    DashActive || member?.BodyVisible == false
                    || member?.Room?.Phase != RoomPhase.Combat);
            }
        }

        /// <summary>
        /// Like DashCooldownRemaining, clamped at zero and 0 when not spawned.
        /// </summary>
        public float CooldownRemaining => IsSpawned
            ? Mathf.Max(0f, (float)(nextAttack.Value
                                    - NetworkManager.ServerTime.Time))
            : 0f;

        /// Binds the combat tuning, visual root and weapon prefabs.
        public void Configure(CombatTuning values, Transform visual,
            GameObject swordModel, GameObject bowModel, GameObject arrow)
        {
            tuning = values;
            visualRoot = visual;
            sword = swordModel;
            bow = bowModel;
            arrowPrefab = arrow;
        }

        public override void OnNetworkSpawn()
        {
            // Presentation is configured before any component lookup.
            NetworkPresentation.Configure(this);
            motor = GetComponent<PlayerMotor>();
            member = GetComponent<RoomMember>();
            // Only the server simulates the motor and the CharacterController. Clients take their
            // position from replication.
            motor.enabled = IsServer;
            GetComponent<CharacterController>().enabled = IsServer;
            // Remembered for ResetPositionRpc.
            spawnPoint = transform.position;
            if (IsServer)
            {
                // The gates are keyed by the owner's client id and exist only on the server.
                gate = new AttackGate(OwnerClientId);
                dashGate = new DashGate(OwnerClientId);
                lastInputAt = NetworkManager.ServerTime.Time;
            }

            // Automated runs suppress local device input in Update.
            AutomatedInput = TrainingSession.SmokeEnabled
                             || TrainingSession.RoomSmokeEnabled
                             || LobbySmokeProbe.Enabled;
            // Expects a child named "Graybox body" with a Renderer. The owner's body gets a cyan
            // tint and everyone else's a green one, applied through a property block.
            var renderer = visualRoot
                .Find("Graybox body")
                .GetComponent<Renderer>();
            var properties = new MaterialPropertyBlock();
            properties.SetColor("_BaseColor",
                IsOwner ? new Color(.12f, .82f, .85f)
                    : new Color(.55f, .9f, .35f));
            renderer.SetPropertyBlock(properties);
        }

        private void Update()
        {
            // The server pass comes first, and the owner input pass follows below.
            if (!IsSpawned)
                return;
            // When movement is not allowed, the server zeroes intent, cancels any dash and clears
            // the dash deadline every frame.
            if (IsServer && (!CanMove(Epoch) || MovementBlocked))
            {
                motor.SubmitMoveIntent(Vector2.zero);
                motor.CancelDash();
                dashUntil.Value = 0;
            }
            // If no move packet was accepted within inputTimeout, intent is zeroed. For example,
            // with lastInputAt 10 and a timeout of 0.5, the body stops at 10.6.
            if (IsServer && NetworkManager.ServerTime.Time - lastInputAt
                > tuning.inputTimeout)
                motor.SubmitMoveIntent(Vector2.zero);
            // Clears the dash deadline when the motor ended its dash early, so DashActive turns
            // false for everyone.
            if (IsServer && !motor.IsDashing
                && dashUntil.Value > NetworkManager.ServerTime.Time)
                dashUntil.Value = 0;
            if (!IsOwner || AutomatedInput)
                return;
            // Stops owner input and hides the preview while movement is disallowed.
            if (!CanMove(Epoch))
            {
                CancelAttackPreview();
                return;
            }
            bool blocked = RoomScreen.CombatInputBlocked;
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            // Aim follows the cursor only with a mouse and a camera present. Otherwise the
            // previous localAim remains.
            if (!blocked && mouse != null && Camera.main != null
                && TryPrimaryScreenAim(
                    Camera.main, mouse.position.ReadValue(),
                    out Vector3 screenAim))
                localAim = new Vector2(screenAim.x, screenAim.z);

            Vector2 move = Vector2.zero;
            if (!blocked && keyboard != null && Application.isFocused)
            {
                // Each axis is -1, 0 or 1. Holding D and A together gives 0.
                move.x = (keyboard.dKey.isPressed
                          || keyboard.rightArrowKey.isPressed
                              ? 1 : 0)
                         - (keyboard.aKey.isPressed
                            || keyboard.leftArrowKey.isPressed
                                ? 1 : 0);
                move.y = (keyboard.wKey.isPressed
                          || keyboard.upArrowKey.isPressed
                              ? 1 : 0)
                         - (keyboard.sKey.isPressed
                            || keyboard.downArrowKey.isPressed
                                ? 1 : 0);
                // Weapon hotkeys and the position reset apply only to bodies without a RoomMember.
                if (member == null && keyboard.digit1Key.wasPressedThisFrame)
                    SelectWeapon(WeaponKind.Sword);
                if (member == null && keyboard.digit2Key.wasPressedThisFrame)
                    SelectWeapon(WeaponKind.Bow);
                if (member == null && keyboard.rKey.wasPressedThisFrame)
                    ResetPositionRpc(Epoch);
            }

            // Sends even zero movement on the interval, so the server's input timeout keeps being
            // refreshed.
            if (Time.unscaledTime >= nextInputSend)
            {
                SubmitMovement(move, localAim);
                nextInputSend = Time.unscaledTime + tuning.inputSendInterval;
            }

            if (CanAct(Epoch))
            {
                PollPrimaryAttack(
                    blocked || DungeonUi.BlocksCombat);
            }
            else
            {
                CancelAttackPreview();
            }
        }

        /// <summary>
        /// Skipped entirely on a null graphics device.
        /// </summary>
        private void LateUpdate()
        {
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return;

            if (!IsSpawned)
                return;
            // Places the visuals at the smoothed pose, hidden when the member's body is not
            // visible.
            visualRoot.position = RenderPosition;
            visualRoot.gameObject.SetActive(member == null
                                            || member.BodyVisible);
            // The owner with live input faces its local aim for responsiveness. Others use the
            // synced facing.
            var visualFacing = IsOwner && !AutomatedInput
                ? new Vector3(localAim.x, 0, localAim.y)
                : facing.Value;
            // Both weapon objects are hidden every frame. Visible weapons come from character art
            // or WeaponVisuals instead.
            sword.SetActive(false);
            bow.SetActive(false);
            // Rebuilds the art when the appearance maps to a different model id, and resets
            // velocity tracking.
            if (characterArt != null
                && characterArt.ModelId
                != CharacterSpatialRules.Model(
                    member?.Character?.appearance).id)
            {
                Destroy(characterArt.gameObject);
                characterArt = null;
                artPositionReady = false;
            }
            if (characterArt == null && SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null)
            {
                characterArt = StylizedCharacter.Create(
                    visualRoot, motor.BodyHeight,
                    member?.Character?.appearance);
                if (characterArt != null)
                {
                    // Once art exists, the graybox renderer and the facing marker are hidden.
                    visualRoot
                        .Find("Graybox body")
                        .GetComponent<Renderer>().enabled = false;
                    Transform facingMarker = visualRoot.Find("Facing marker");
                    if (facingMarker != null)
                        facingMarker.gameObject.SetActive(false);
                }
            }
            if (characterArt != null)
            {
                // Drops any fallback weapon model left from frames before the art existed.
                if (weaponModel != null)
                {
                    Destroy(weaponModel);
                    weaponModel = null;
                }
                // Customization may change without re-entering
                // OnNetworkSpawn, so apply it idempotently every visible frame.
                characterArt.Apply(member?.Character?.appearance);
                characterArt.Weapon(Weapon);
                // Velocity is the render-position delta over the frame time, with the time floored
                // at 0.001 to avoid dividing by zero. The vertical part is removed.
                Vector3 artVelocity = artPositionReady
                    ? (RenderPosition - previousArtPosition)
                      / Mathf.Max(Time.deltaTime, 0.001f)
                    : Vector3.zero;
                artVelocity.y = 0;
                float artSpeed = artVelocity.magnitude;
                previousArtPosition = RenderPosition;
                artPositionReady = true;
                // The melee arc is passed to the attack animation, and projectiles pass 0.
                if (shownArtAttacks != AcceptedAttacks)
                {
                    shownArtAttacks = AcceptedAttacks;
                    characterArt.Attack(
                        AttackInterval,
                        WeaponDefinition.IsProjectile
                            ? 0f
                            : WeaponDefinition.arcDegrees);
                }
                var skills = GetComponent<NetworkSkills>();
                if (skills != null
                    && shownArtCasts != skills.AcceptedCasts)
                {
                    shownArtCasts = skills.AcceptedCasts;
                    characterArt.Cast();
                }
                // Counter comparison plays one hit reaction per new damage event.
                if (member != null && shownArtHits != member.DamageEventCount)
                {
                    shownArtHits = member.DamageEventCount;
                    characterArt.Hit();
                }
                // While aiming, casting or busy, CharacterMotion may prefer the intended facing
                // over the movement direction.
                bool acting = characterArt.AimFacingActive
                                || skills?.PendingSlot >= 0
                                || skills?.MageBusy == true;
                // A recent swing holds the swing direction until swingUntil.
                Vector3 intendedFacing = Time.time < swingUntil
                    ? swingDirection
                    : visualFacing;
                visualRoot.rotation = Quaternion.LookRotation(
                    CharacterMotion.Facing(
                        artVelocity, intendedFacing, acting, DashActive,
                        ArtTuning.Current.moveThreshold));
                characterArt.Presentation(artSpeed, DashActive,
                    member != null && member.Health <= 0,
                    member != null ? member.VisualColor : Color.cyan,
                    member?.HitFlashActive == true,
                    motor.Tuning.bodyRadius);
                // Returns so the fallback weapon path below does not run.
                return;
            }
            // Fallback path without character art: face directly and rebuild the weapon model when
            // the kind changes.
            visualRoot.rotation = Quaternion.LookRotation(visualFacing);
            if (shownWeapon != Weapon)
            {
                if (weaponModel != null)
                    Destroy(weaponModel);
                weaponModel = WeaponVisuals.Create(visualRoot, Weapon);
                shownWeapon = Weapon;
            }
            // Sweeps the model across the arc during the swing. For example, with
            // swingVisualSeconds 0.25, an arc of 90 and 0.125 elapsed, Lerp(-45, 45, 0.5) gives 0
            // degrees.
            float elapsed = swingUntil - Time.time;
            float arc = WeaponDefinition.arcDegrees;
            if (weaponModel != null)
                weaponModel.transform.localRotation = elapsed > 0
                    ? Quaternion.Euler(0,
                        Mathf.Lerp(-arc * .5f, arc * .5f,
                            1 - elapsed / tuning.swingVisualSeconds), 0)
                    : Quaternion.identity;
        }

        /// Converts the same cursor ray used by bow authority into held-weapon
        /// yaw. Passing no camera leaves command-line/headless play on the
        /// movement-facing fallback.
        public bool TryPrimaryScreenAim(Camera camera, Vector2 screen,
            out Vector3 direction)
        {
            // Set first so every false return leaves a zero direction.
            direction = Vector3.zero;
            if (camera == null)
                return false;
            if (!CombatAim.TryPoint(camera, screen, transform.position,
                    tuning.attackHeight, out Vector3 mouse))
                return false;
            return SkillAim.TryDirection(
                transform.position, mouse, out direction);
        }

        /// Submits the latest local movement snapshot with a fresh sequence.
        public void SubmitMovement(Vector2 move, Vector2 aim)
        {
            // Each call gets a new sequence so the server can drop older or duplicate unreliable
            // packets.
            if (IsSpawned && IsOwner)
                MoveRpc(move, aim, ++moveSequence, Epoch);
        }

        /// Submits one discrete action and gives it a monotonically increasing
        /// session sequence. The server still validates range and cooldown.
        public uint Dash(Vector2 direction)
        {
            // Like the attack methods, increments even when nothing is sent.
            uint sequence = ++dashSequence;
            if (IsSpawned && IsOwner)
                DashRpc(sequence, direction, Epoch);
            return sequence;
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void DashRpc(uint sequence, Vector2 intent, int epoch,
            RpcParams rpc = default)
        {
            // Checks run in order: member, epoch and physical block, then mage warp, an active
            // dash and the gate, then the motor. Each failure increments rejectedDashes, and state
            // changes only after BeginDash succeeds.
            if (!IsServer)
                return;
            // A body without a RoomMember can never dash.
            if (member == null || !CanAct(epoch)
                               || PhysicalMovementBlocked)
            {
                rejectedDashes.Value++;
                return;
            }
            if (GetComponent<NetworkSkills>()?.MageWarpWaiting == true
                || motor.IsDashing || !dashGate.TryAccept(
                    rpc.Receive.SenderClientId, sequence, intent,
                    NetworkManager.ServerTime.Time, DashCooldown,
                    out Vector3 direction))
            {
                rejectedDashes.Value++;
                return;
            }
            DashSettings settings = CharacterBalance.Current.dash;
            if (!motor.BeginDash(direction, settings.distance,
                    settings.duration))
            {
                rejectedDashes.Value++;
                return;
            }
            // Cooldown, end time and facing are published only for a dash the motor actually
            // started.
            nextDash.Value = dashGate.NextAllowedTime;
            dashUntil.Value = NetworkManager.ServerTime.Time
                              + settings.duration;
            facing.Value = direction;
            dashes.Value++;
            GetComponent<NetworkSkills>()?.OnDashServer();
        }

        /// Replays the retained action once, reproducing ordinary packet loss
        /// or equally fast old/new action ordering for the proof seam.
        public void ReplayDashForVerification(uint sequence,
            Vector2 direction, int epoch)
        {
            // Sends the given sequence, direction and epoch unchanged, so the server's gate sees a
            // replay.
            if (LobbySmokeProbe.Enabled && IsSpawned && IsOwner)
                DashRpc(sequence, direction, epoch);
        }

        /// Owner weapon change; the server validates the selection.
        public void SelectWeapon(WeaponKind selected)
        {
            if (IsSpawned && IsOwner)
                SelectWeaponRpc((int)selected, Epoch);
        }

        /// <summary>
        /// The aim vector is sent as a direction (worldPoint false) with no target and a zero mouse
        /// point.
        /// </summary>
        public uint Fire(Vector2 aim)
        {
            uint sequence = ++attackSequence;
            if (IsSpawned && IsOwner)
                AttackRpc(sequence, new Vector3(aim.x, 0, aim.y), false,
                    Epoch, ulong.MaxValue, Vector3.zero);
            return sequence;
        }

        /// Submits a world-space press target. The server validates this point
        /// independently and still computes the authoritative direction.
        public uint FireAt(Vector3 point)
        {
            // The point serves as both the intent and the server's target-search point.
            uint sequence = ++attackSequence;
            if (IsSpawned && IsOwner)
                AttackRpc(sequence, point, true, Epoch, ulong.MaxValue,
                    point);
            return sequence;
        }

        /// Replays one retained packet exactly (including its original epoch)
        /// to verify sequence and cooldown duplicate rejection in real Netcode.
        public void ReplayPointForVerification(uint sequence, Vector3 point,
            int epoch)
        {
            // Keeps the supplied epoch, so stale-epoch rejection can be exercised as well.
            if (LobbySmokeProbe.Enabled && IsSpawned && IsOwner)
                AttackRpc(sequence, point, true, epoch, ulong.MaxValue, point);
        }

        /// Replays the identical retained packet to verify duplicate rejection.
        public void ReplayForVerification(uint sequence, Vector2 aim)
        {
            // Uses the current epoch and is gated by the training smoke flag rather than the lobby
            // probe.
            if (TrainingSession.SmokeEnabled && IsSpawned && IsOwner)
                AttackRpc(sequence, new Vector3(aim.x, 0, aim.y), false,
                    Epoch, ulong.MaxValue, Vector3.zero);
        }

        /// <summary>
        /// Unreliable delivery, so order is restored by sequence. The uint difference cast to int
        /// rejects old or repeated packets and survives wraparound. For example, last 4294967295
        /// and new 1 give a difference of 2, which is accepted.
        /// </summary>
        [Rpc(SendTo.Server, Delivery = RpcDelivery.Unreliable, InvokePermission = RpcInvokePermission.Owner)]
        private void MoveRpc(Vector2 move, Vector2 aim, uint sequence,
            int epoch, RpcParams rpc = default)
        {
            if (!IsServer || !CanMove(epoch)
                          || rpc.Receive.SenderClientId != OwnerClientId
                          || hasMove && (int)(sequence - lastMoveSequence) <= 0)
                return;
            // Accepting a packet refreshes the input timeout.
            hasMove = true;
            lastMoveSequence = sequence;
            lastInputAt = NetworkManager.ServerTime.Time;
            // A restrained body can still update its aim, but cannot move.
            motor.SubmitMoveIntent(MovementBlocked ? Vector2.zero : move);
            // Facing updates only when AttackGate.TryDirection accepts the aim.
            if (AttackGate.TryDirection(aim, out Vector3 authoritativeFacing))
                facing.Value = authoritativeFacing;
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void SelectWeaponRpc(int selected, int epoch,
            RpcParams rpc = default)
        {
            if (!IsServer || !CanAct(epoch)
                          || rpc.Receive.SenderClientId != OwnerClientId)
                return;
            // Room members keep their character's weapon. The request counts as a rejected attack.
            if (member != null)
            {
                rejected.Value++;
                return;
            }
            // Any other value is ignored without counting.
            if (selected == (int)WeaponKind.Sword
                || selected == (int)WeaponKind.Bow)
                weapon.Value = selected;
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void AttackRpc(uint sequence, Vector3 intent,
            bool worldPoint, int epoch, ulong target, Vector3 mouse,
            RpcParams rpc = default)
        {
            if (!IsServer)
                return;
            // Failures are collected in accepted instead of returning early, so gate.TryAccept
            // still makes the final decision and reports a reason.
            bool accepted = CanAct(epoch)
                            && GetComponent<NetworkSkills>()?.StormActive
                            != true && GetComponent<NetworkSkills>()?.MageBusy
                            != true;
            accepted &= CombatAim.TryServerDirection(
                transform.position, intent, worldPoint, out Vector3 aimDirection);
            var aim = new Vector2(aimDirection.x, aimDirection.z);
            NetworkObject chosen = null;
            RoomMember forcedTarget = GetComponent<NetworkControl>()
                ?.TauntTarget;
            // The server repeats the target search from the client's mouse point. With no target
            // found, the attack is rejected for magic, for a client-claimed target or under taunt.
            // With a target found and no taunt, its id must match the client's. For example,
            // client 42 against server 57 is rejected.
            if (DirectedAttack)
            {
                chosen = forcedTarget != null
                    ? ForcedTarget(forcedTarget)
                    : SkillTargets.Nearest(member,
                        mouse, AttackRange, LongshotAttack);
                if (chosen == null
                        ? WeaponDefinition.IsMagic || target != ulong.MaxValue
                            || forcedTarget != null
                        : forcedTarget == null && chosen.NetworkObjectId
                            != target)
                    accepted = false;
            }
            // Aim is replaced by the flat-plane direction to the taunt source or the chosen
            // target. A taunt redirects non-directed attacks too.
            if (forcedTarget != null || chosen != null)
            {
                Vector3 selectedDirection = (forcedTarget != null
                    ? forcedTarget.transform.position
                    : chosen.transform.position) - transform.position;
                aim = new Vector2(selectedDirection.x, selectedDirection.z);
            }
            if (!gate.TryAccept(
                    rpc.Receive.SenderClientId, sequence, Weapon,
                    aim,
                    NetworkManager.ServerTime.Time, AttackInterval,
                    out Vector3 authoritativeAim, out AttackRejection reason,
                    accepted))
            {
                rejected.Value++;
                if (TrainingSession.SmokeEnabled)
                    Debug.Log($"ATTACK_REJECT owner={OwnerClientId} seq={sequence} reason={reason}");
                return;
            }

            // Published only for accepted attacks.
            nextAttack.Value = gate.NextAllowedTime;
            HitDiagnostics.RecordAttack(
                this, sequence, worldPoint, intent, authoritativeAim);
            // Skills are notified before the attack executes.
            GetComponent<NetworkSkills>()?.WeaponAttackStartedServer(
                authoritativeAim, chosen, epoch, chosen != null);
            ExecuteAttackServer(authoritativeAim, chosen, epoch);
        }

        /// <summary>
        /// Entry for extra attacks. A directed call needs a selected enemy that is visible (unless
        /// longshot) and within range. The direction is then recomputed flat and normalized, and a
        /// target at the same horizontal position returns false.
        /// </summary>
        public bool ExtraAttackServer(Vector3 direction,
            NetworkObject selected, int epoch, bool directed)
        {
            if (!IsServer || !CanAct(epoch)
                          || GetComponent<NetworkSkills>()?.MageBusy == true
                          || directed && (selected == null
                                          || !SkillTargets.Enemies(member)
                                              .Contains(selected)
                                          || !LongshotAttack
                                          && !SkillTargets.Visible(
                                              member, selected)
                                          || !CombatGeometry.InCircle(
                                              transform.position,
                                              selected.GetComponent<Collider>(),
                                              AttackRange)))
                return false;
            if (directed)
            {
                direction = selected.transform.position - transform.position;
                direction.y = 0;
                if (direction.sqrMagnitude <= 0)
                    return false;
                direction.Normalize();
            }
            ExecuteAttackServer(direction, selected, epoch);
            return true;
        }

        public void SetMageFacingServer(Vector3 direction)
        {
            // Zero vectors are ignored so facing always stays a usable direction.
            if (IsServer && direction.sqrMagnitude > 0)
                facing.Value = direction;
        }

        private void ExecuteAttackServer(Vector3 direction,
            NetworkObject selected, int epoch)
        {
            // Every executed attack, including extra attacks, updates facing and bumps the attack
            // counter.
            facing.Value = direction;
            attacks.Value++;
            var origin = transform.position
                         + Vector3.up * tuning.attackHeight;
            if (TrainingSession.SmokeEnabled)
                Debug.Log($"ATTACK_ACCEPT owner={OwnerClientId} weapon={Weapon} origin={origin:F3} aim={direction:F3}");
            // Without stats, the flat tuning damage for sword or bow is used. Otherwise
            // CharacterRules rolls with Random.value, and projectiles add the ranged critical
            // bonus.
            DamageResult damage = member?.Stats == null
                ? new DamageResult(
                    Weapon == WeaponKind.Sword ? tuning.swordDamage
                        : tuning.bowDamage, DamageKind.Physical,
                    false, DamageSource.Other)
                : CharacterRules.WeaponDamage(
                    member.Stats, WeaponDefinition, Random.value,
                    WeaponDefinition.IsProjectile
                        ? GetComponent<NetworkSkills>()
                            ?.RangedCriticalBonus ?? 0f : 0f);
            var skills = GetComponent<NetworkSkills>();
            // A positive strikeAmp marks the attack as empowered for the damage, the melee effect
            // and the projectile.
            float strikeAmp = skills?.BeginEmpoweredAttackServer() ?? 0f;
            if (skills != null)
                damage = skills.EmpowerAttack(damage, strikeAmp);
            // Disposed at the end of this method, after both branches and the equipment action.
            using var magicEvent = skills?.BeginMagicEvent();
            if (!WeaponDefinition.IsProjectile)
            {
                // Inside a room, candidates are the room's enemies plus crate bodies. Otherwise a
                // physics overlap around the origin is used.
                Collider[] candidates = member != null
                    && member.Room != null
                    ? SkillTargets.Enemies(member)
                        .Select(target => target.GetComponent<Collider>())
                        .Concat(ArenaCrateGeometry.Bodies(member.Room))
                        .ToArray()
                    : Physics.OverlapSphere(
                        origin, AttackRange, tuning.combatMask,
                        QueryTriggerInteraction.Ignore);
                var contacts =
                    new System.Collections.Generic.List<(Collider target,
                        float distance)>();
                // Distinct stops one collider from being counted twice when it appears in both
                // sources.
                foreach (Collider target in candidates.Distinct())
                {
                    // Keeps enabled combat targets or crates that CombatTargets.Ignore does not
                    // exclude.
                    if (target == null || !target.enabled
                        || !CombatTargets.IsTarget(target)
                           && target.GetComponent<ArenaCrate>() == null
                        || CombatTargets.Ignore(member, target))
                        continue;
                    Vector3 contactPoint;
                    // Crates use their own box test, and other targets use a line or sector test
                    // depending on the weapon's attack shape.
                    bool inContact =
                        target is BoxCollider crateBody
                            ? ArenaCrateGeometry.Contact(
                                origin, direction, crateBody, AttackRange,
                                WeaponDefinition.attackShape == "Line",
                                WeaponDefinition.lineWidth,
                                WeaponDefinition.arcDegrees, out contactPoint)
                            : (WeaponDefinition.attackShape == "Line"
                                ? CombatGeometry.TryLineContact(
                                    origin, direction, target, AttackRange,
                                    WeaponDefinition.lineWidth, out contactPoint)
                                : CombatGeometry.TrySectorContact(
                                    origin, direction, target, AttackRange,
                                    WeaponDefinition.arcDegrees, out contactPoint));
                    if (!inContact
                        || !CombatGeometry.ClearPath(origin, contactPoint,
                            target, tuning, member, true))
                        continue;
                    // Sort key is the distance along the swing. For example, a contact 3 ahead and
                    // 1 to the side gives 3.
                    contacts.Add((target, Vector3.Dot(
                        contactPoint - origin, direction)));
                }
                (Collider target, float distance)[] struck = contacts
                    .OrderBy(hit => hit.distance)
                    .ThenBy(hit => hit.target.GetInstanceID()).ToArray();
                // For line weapons, the visual stops at a wall, and at the first struck target
                // when only the first is hit.
                float visualRange = AttackRange;
                if (WeaponDefinition.attackShape == "Line")
                {
                    visualRange = SkillTargets.WallDistance(
                        origin, direction, AttackRange, tuning);
                    if (WeaponDefinition.firstTargetOnly
                        && struck.Length > 0)
                        visualRange = Mathf.Min(
                            visualRange, Mathf.Max(0, struck[0].distance));
                }
                foreach ((Collider target, _) in struck)
                {
                    // Stops after the nearest target for first-target-only weapons.
                    CombatTargets.Damage(member, target, damage, epoch);
                    if (WeaponDefinition.firstTargetOnly)
                        break;
                }
                SwordEffectRpc(origin, direction, strikeAmp > 0, visualRange);
            }
            else
            {
                // Projectile path: the arrow is configured fully before Spawn.
                var arrow = Instantiate(arrowPrefab, origin,
                    Quaternion.LookRotation(direction));
                arrow.GetComponent<NetworkArrow>().Launch(
                    tuning, direction, member, epoch, damage, AttackRange,
                    WeaponDefinition.projectileSpeed, selected,
                    WeaponDefinition.projectileRadius,
                    WeaponDefinition.IsMagic,
                    WeaponDefinition.projectileLifetime,
                    WeaponDefinition.IsMagic);
                if (strikeAmp > 0)
                    arrow.GetComponent<NetworkArrow>().ConfigureMageWeapon();
                arrow.GetComponent<NetworkArrow>().ConfigureDistanceBonus(
                    GetComponent<NetworkSkills>()
                        ?.DistanceDamageBonus ?? 0f,
                    damage.Critical ? member.Stats.criticalDamage : 1f);
                if (LongshotAttack)
                    arrow.GetComponent<NetworkArrow>().ConfigureLongshot();
                // Room scoping is applied before Spawn.
                if (member != null)
                    FindFirstObjectByType<RoomDirectory>()
                        .Scope(arrow.GetComponent<NetworkObject>(),
                            member.Room.Code);
                arrow.GetComponent<NetworkObject>().Spawn();
            }
            // Runs for melee and projectile attacks alike.
            skills?.EquipmentAttackActionServer();
        }

        [Rpc(SendTo.ClientsAndHost, InvokePermission = RpcInvokePermission.Server)]
        private void SwordEffectRpc(Vector3 origin, Vector3 direction,
            bool empowered, float visualRange)
        {
            // Sets the swing window that LateUpdate reads for facing and the fallback weapon
            // rotation.
            swingUntil = Time.time + tuning.swingVisualSeconds;
            swingDirection = direction;
            if (WeaponDefinition.attackShape == "Line")
                CombatVisuals.Thrust(
                    origin, direction, tuning,
                    Mathf.Clamp(visualRange, 0, AttackRange),
                    WeaponDefinition.lineWidth, member, empowered);
            else
                CombatVisuals.SwordArc(origin, direction, tuning, AttackRange,
                    member, WeaponDefinition.arcDegrees, empowered);
        }

        [Rpc(SendTo.Server, InvokePermission = RpcInvokePermission.Owner)]
        private void ResetPositionRpc(int epoch, RpcParams rpc = default)
        {
            // Only bodies without a RoomMember may reset, once per resetCooldown.
            if (!IsServer || member != null
                          || !CanAct(epoch)
                          || rpc.Receive.SenderClientId != OwnerClientId
                          || NetworkManager.ServerTime.Time < nextReset)
                return;
            nextReset = NetworkManager.ServerTime.Time + tuning.resetCooldown;
            motor.TeleportTo(spawnPoint);
            // Teleporting both the motor and the NetworkTransform moves the body without an
            // interpolated slide.
            GetComponent<Unity.Netcode.Components.NetworkTransform>()
                .Teleport(transform.position, transform.rotation,
                    transform.localScale);
        }

        /// Server-only character application immediately after spawn.
        public void ApplyCharacterServer(WeaponKind selected,
            DerivedStats stats)
        {
            if (!IsServer)
                return;
            weapon.Value = (int)selected;
            // Looks up the motor here in case OnNetworkSpawn has not done so yet.
            if (motor == null)
                motor = GetComponent<PlayerMotor>();
            // Speed is the base speed times a multiplier floored at zero. For example, 5 × 1.2
            // gives 6, and a negative multiplier gives 0.
            motor.AuthorityMoveSpeed = CharacterBalance.Current.baseMoveSpeed
                                       * Mathf.Max(0, stats.moveSpeedMultiplier);
        }

        /// Stops authoritative movement and any dash before round gameplay
        /// freezes.
        public void ServerStop()
        {
            // Same stop as the blocked-movement branch in Update.
            if (IsServer)
            {
                motor.SubmitMoveIntent(Vector2.zero);
                motor.CancelDash();
                dashUntil.Value = 0;
            }
        }

        /// Reopens attack authority without making a leftover button press fire.
        public void BeginRoundServer()
        {
            if (!IsServer)
                return;
            // Refreshes both gates to the round start and mirrors their deadlines for clients.
            gate.Refresh(NetworkManager.ServerTime.Time);
            dashGate.Refresh(NetworkManager.ServerTime.Time);
            nextAttack.Value = gate.NextAllowedTime;
            nextDash.Value = dashGate.NextAllowedTime;
        }

        /// Moves this server-owned body to the given spawn position.
        public void ServerReset(Vector3 position)
        {
            if (!IsServer)
                return;
            dashUntil.Value = 0;
            motor.TeleportTo(position);
            // The controller is re-enabled only for bodies with no member or with health above
            // zero.
            GetComponent<CharacterController>().enabled = member == null
                                                           || member.Health > 0;
            GetComponent<Unity.Netcode.Components.NetworkTransform>()
                .Teleport(transform.position, transform.rotation,
                    transform.localScale);
            // Refreshed so the input timeout does not zero movement at once after the reset.
            lastInputAt = NetworkManager.ServerTime.Time;
        }

        /// Sends a deliberately old/wrong-epoch packet through the real RPC seam.
        public void StaleAttackForVerification(uint sequence, Vector2 aim,
            int epoch)
        {
            // Sends the supplied epoch unchanged to test stale rejection.
            if (LobbySmokeProbe.Enabled && IsSpawned && IsOwner)
                AttackRpc(sequence, new Vector3(aim.x, 0, aim.y), false,
                    epoch, ulong.MaxValue, Vector3.zero);
        }

        private void OnApplicationFocus(bool focused)
        {
            // Losing focus hides the preview and sends a zero-move packet right away instead of
            // waiting for the send interval.
            if (!focused)
                CancelAttackPreview();
            // Transmit zero movement immediately when focus is lost.
            if (!focused && !AutomatedInput && IsSpawned && IsOwner)
                SubmitMovement(Vector2.zero, localAim);
        }

        /// Postpones the server attack gate when the dungeon weapon changes.
        public void DungeonWeaponChanged()
        {
            if (!IsServer)
                return;
            // Requires a member with stats. The next attack is pushed one attack interval into the
            // future.
            gate.Postpone(NetworkManager.ServerTime.Time
                          + member.Stats.attackInterval);
            nextAttack.Value = gate.NextAllowedTime;
            GetComponent<NetworkSkills>()?.CancelPendingWeaponAttacksServer();
            // Tells the owner to drop its preview and pending skill input.
            DungeonCancelWeaponRpc();
        }

        [Rpc(SendTo.Owner, InvokePermission = RpcInvokePermission.Server)]
        private void DungeonCancelWeaponRpc()
        {
            CancelAttackPreview();
            GetComponent<NetworkSkills>()?.Cancel();
        }

        /// <summary>
        /// In a dungeon, an alive member in the current epoch that has not exited may move even
        /// when CanAct fails. A stun blocks all movement.
        /// </summary>
        private bool CanMove(int epoch) =>
            ((member?.Room?.Mode == GameMode.Dungeon && !member.DungeonExited
              && member.Room.DungeonCanMove && member.Health > 0
              && member.Epoch == epoch) || CanAct(epoch))
            && GetComponent<NetworkControl>()?.Stunned != true;

        /// <summary>
        /// Bodies without a member act freely unless stunned.
        /// </summary>
        private bool CanAct(int epoch) => (member == null
                                           || member.CanAct(epoch))
                                          && GetComponent<NetworkControl>()
                                              ?.Stunned != true;
    }
}

/*
 * Loads a character prefab, tints its per-renderer material copies from an appearance, attaches a
 * weapon model to a hand bone, and drives legacy Animation clips from game state. Create
 * instantiates the prefab and then runs Initialize before Apply, because Apply needs the material
 * arrays that Initialize collects. Presentation receives motion, dash, defeat and flash state and
 * chooses between the defeat, roll, hit, action and locomotion clips. It reads the actionUntil,
 * aimUntil and rollUntil time stamps, which Attack, Cast and Hit set so that their clips are not
 * overridden early. LateUpdate re-poses the weapon after the bones are animated, using
 * SwordHandBinding for swords and per-weapon art entries for other weapons.
 */
using System.Linq;
using System;
using UnityEngine;

namespace LabScavs
{
    /// <summary>The released source character. Its original clips and textures drive a mechanically matched capsule body.</summary>
    public sealed class StylizedCharacter : MonoBehaviour
    {
        Animation animationPlayer;
        Renderer[] renderers;
        /// <summary>
        /// Arrays from Renderer.materials, which are per-renderer instances; Apply and Presentation
        /// write shader properties into them, and OnDestroy releases them.
        /// </summary>
        Material[][] ownedMaterials;
        /// <summary>
        /// Time.time stamp; while Time.time is below it, Presentation leaves the current action or
        /// hit clip playing.
        /// </summary>
        float actionUntil;
        /// <summary>
        /// Time.time stamp behind AimFacingActive, set by attacks and casts and cleared by Hit and
        /// by a dash start.
        /// </summary>
        float aimUntil;
        /// <summary>
        /// Time.time stamp that ends a roll, covering the dash itself plus its recovery.
        /// </summary>
        float rollUntil;
        /// <summary>
        /// Key of the last appearance applied; Apply returns early when the incoming key matches
        /// it.
        /// </summary>
        string appearanceKey = "";
        /// <summary>
        /// Name of the clip last started through Play, Hit or the roll branch, used to avoid
        /// restarting clips and to test the current state.
        /// </summary>
        string playing = "";
        WeaponKind weapon = (WeaponKind)(-1);
        GameObject weaponModel;
        Transform rightHand;
        bool rolling;
        /// <summary>
        /// Set when a hit arrives during a roll, so that the hit plays once the roll ends.
        /// </summary>
        bool pendingHit;
        /// <summary>
        /// Dash flag from the previous Presentation call, used to detect when a dash starts and
        /// ends.
        /// </summary>
        bool dashWasActive;
        SwordHandBinding swordBinding;
        OrdinaryWeaponEntry ordinaryWeapon;
        Transform ordinaryHand;
        Transform ordinaryIndex;
        Transform ordinaryPinky;
        /// <summary>
        /// Flash flag from the previous call, so that a hit reaction is triggered only on the frame
        /// the flash turns on.
        /// </summary>
        bool wasFlashed;
        LineRenderer ring;
        public string ModelId { get; private set; }
        public bool Ready => animationPlayer != null;
        public string PlayingClip => playing;
        public int ClipCount => animationPlayer == null ? 0 : animationPlayer.GetClipCount();
        public string WeaponVisualId => weaponModel == null ? "" : weaponModel.name;
        /// <summary>
        /// True only when the model's parent is the bone Weapon attached it to: the ordinary-weapon
        /// hand if one was found, otherwise rightHand.
        /// </summary>
        public bool WeaponAnchored => weaponModel != null && weaponModel.transform.parent == (ordinaryHand != null ? ordinaryHand : rightHand);
        public bool AimFacingActive => Time.time < aimUntil;
        /// <summary>
        /// Reports the wide slash only while AttackSlash2 is the current clip, its action window is
        /// open and no roll is running.
        /// </summary>
        public bool SweepActive => playing == "AttackSlash2" && Time.time < actionUntil && !rolling;
        public Vector3 BladeDirection => weaponModel == null ? transform.forward : weaponModel.transform.up;
        /// <summary>
        /// World position of the sword's primary grip: the tuning's primaryGrip, with x negated,
        /// taken into the model's frame; zero when there is no sword binding or model.
        /// </summary>
        public Vector3 SwordGripPoint => weaponModel == null || swordBinding == null ? Vector3.zero : weaponModel.transform.position + weaponModel.transform.rotation * SwordHandBinding.ReflectX(ArtTuning.Current.swordBinding.primaryGrip);
        public float SwordSupportGap => swordBinding == null || !swordBinding.Ready || weaponModel == null ? 0 : swordBinding.SupportGap(weaponModel.transform);
        /// <summary>
        /// Returns null when the model is unavailable or its resource fails to load; the whole
        /// instance is scaled uniformly by height, and every descendant is moved to the given
        /// layer.
        /// </summary>
        public static StylizedCharacter Create(Transform parent, float height, CharacterAppearance appearance, int layer = 0)
        {
            var model = CharacterSpatialRules.Model(appearance);
            if (!model.available) return null;
            var resource = Resources.Load<GameObject>(model.prefabResource); if (resource == null) return null;
            var instance = UnityEngine.Object.Instantiate(resource, parent, false); instance.name = "Accepted character model";
            instance.transform.localScale = Vector3.one * height;
            foreach (var transform in instance.GetComponentsInChildren<Transform>()) transform.gameObject.layer = layer;
            var character = instance.AddComponent<StylizedCharacter>(); character.ModelId = model.id; character.Initialize(); character.Apply(appearance); return character;
        }
        void Initialize()
        {
            // Runs three bone searches, each overwriting the last; with no break, the last match
            // in hierarchy order wins within each search.
            animationPlayer = GetComponentInChildren<Animation>();
            renderers = GetComponentsInChildren<Renderer>();
            ownedMaterials = new Material[renderers.Length][];
            for (int r = 0; r < renderers.Length; r++) ownedMaterials[r] = renderers[r].materials;
            foreach (var transform in GetComponentsInChildren<Transform>())
                if (transform.name == "hand_r" || transform.name == "Hand.R" || transform.name.EndsWith("RightHand") || transform.name == "RightHand") rightHand = transform;
            // Fallback search: a case-insensitive name containing "hand" that also ends in ".R" or
            // contains "right".
            if (rightHand == null) foreach (var transform in GetComponentsInChildren<Transform>()) if (transform.name.ToLowerInvariant().Contains("hand")) if (transform.name.EndsWith(".R") || transform.name.ToLowerInvariant().Contains("right")) rightHand = transform;
            // A RightWeaponSocket, when present, overrides both name searches.
            var socket = GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == "RightWeaponSocket"); if (socket != null) rightHand = socket;
            if (ArtTuning.Current.swordBinding != null) swordBinding = new SwordHandBinding(transform, ArtTuning.Current.swordBinding);
        }
        public void Apply(CharacterAppearance appearance)
        {
            // A null appearance is replaced by a default one before the key check.
            appearance = appearance ?? new(); if (appearanceKey == appearance.Key) return; appearanceKey = appearance.Key;
            // When a MaleColorBinding is present, it handles all colouring and the materials are
            // left untouched.
            var binding = GetComponent<MaleColorBinding>(); if (binding != null) { binding.ApplyColors(appearance.colors); return; }
            for (int r = 0; r < ownedMaterials.Length; r++) foreach (var material in ownedMaterials[r])
                {
                    // Strips the instance suffix and the name prefixes so the name can be matched
                    // against PartIds; an unknown name gives region -1, no tint flag and a white
                    // tint.
                    var name = material.name.Replace(" (Instance)", "").Replace("Color_", "").Replace("Character_", "");
                    int region = Array.IndexOf(CharacterAppearance.PartIds, name);
                    // ArmBand is not looked up: for example, "Color_ArmBand (Instance)" becomes
                    // "ArmBand" and gets _Region 8 and colour slot 6.
                    int color = name == "ArmBand" ? 6 : region;
                    material.SetFloat("_Region", name == "ArmBand" ? 8 : region);
                    material.SetFloat("_UseColor", color >= 0 && appearance.HasColor(color) ? 1 : 0);
                    material.SetColor("_TintColor", color >= 0 ? appearance.ColorFor(color).linear : Color.white);
                    // The belt (slot 4) and lime (slot 6) colours are written to every material,
                    // whatever its region.
                    material.SetFloat("_UseBelt", appearance.HasColor(4) ? 1 : 0); material.SetColor("_BeltColor", appearance.ColorFor(4).linear);
                    material.SetFloat("_UseLime", appearance.HasColor(6) ? 1 : 0); material.SetColor("_LimeColor", appearance.ColorFor(6).linear);
                }
        }
        public void Weapon(WeaponKind kind)
        {
            // A repeated kind does nothing; otherwise the old model is destroyed before the new
            // one is built.
            if (weapon == kind) return; weapon = kind; if (weaponModel != null) Destroy(weaponModel);
            // Only kinds other than Unarmed and Sword use the art lookup; their finger bones are
            // found by replacing "_Hand" in the hand bone's name.
            ordinaryWeapon = kind != WeaponKind.Unarmed && kind != WeaponKind.Sword ? OrdinaryWeaponArt.Current.Find(kind) : null;
            ordinaryHand = ordinaryWeapon != null ? GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == ordinaryWeapon.handBone) : null;
            ordinaryIndex = ordinaryHand != null ? GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == ordinaryHand.name.Replace("_Hand", "_IndexProximal")) : null;
            ordinaryPinky = ordinaryHand != null ? GetComponentsInChildren<Transform>().FirstOrDefault(t => t.name == ordinaryHand.name.Replace("_Hand", "_PinkyProximal")) : null;
            // The attachment prefers the ordinary-weapon hand, then rightHand, then the character
            // root.
            Transform attachment = rightHand != null ? rightHand : transform;
            if (ordinaryHand != null) attachment = ordinaryHand;
            if (kind == WeaponKind.Sword)
            {
                var tuning = ArtTuning.Current;
                // The sword is sized from swordLength, with width 0.25 and depth 0.14 of its
                // length.
                weaponModel = WorldArt.Model("Sword", attachment, Vector3.zero, new Vector3(tuning.swordLength * .25f, tuning.swordLength, tuning.swordLength * .14f), 0, gameObject.layer);
                // The sword is pushed down its rotated axis by swordGripFraction of its length, so
                // the grip rather than the centre sits on the bone; for example, length 1 and
                // fraction 0.2 give 0.2 before scaling. Position and scale are divided by the
                // bone's lossyScale to cancel the scale it inherits.
                if (weaponModel != null) { weaponModel.transform.localRotation = Quaternion.Euler(tuning.swordGripRotation); weaponModel.transform.localPosition = Vector3.Scale(weaponModel.transform.localRotation * (Vector3.down * tuning.swordLength * tuning.swordGripFraction), InverseScale(attachment.lossyScale)); weaponModel.transform.localScale = Vector3.Scale(weaponModel.transform.localScale, InverseScale(attachment.lossyScale)); } UpdateSwordBinding(); return;
            }
            // Unarmed leaves no model; other weapons start at the bone origin with inherited scale
            // cancelled, and UpdateSwordBinding may then move them.
            if (kind != WeaponKind.Unarmed) { weaponModel = WeaponVisuals.Create(attachment, kind, gameObject.layer); weaponModel.transform.localPosition = Vector3.zero; weaponModel.transform.localScale = InverseScale(attachment.lossyScale); weaponModel.transform.localRotation = Quaternion.Euler(ArtTuning.Current.swordGripRotation); UpdateSwordBinding(); }
        }
        /// <summary>
        /// Each component becomes the reciprocal of its absolute value, floored at 0.0001 so that a
        /// zero scale gives 10000 rather than infinity; for example, a scale of 0.5 becomes 2.
        /// </summary>
        static Vector3 InverseScale(Vector3 scale) => new(1 / Mathf.Max(.0001f, Mathf.Abs(scale.x)), 1 / Mathf.Max(.0001f, Mathf.Abs(scale.y)), 1 / Mathf.Max(.0001f, Mathf.Abs(scale.z)));
        /// <summary>
        /// Runs after animation has posed the bones, so the weapon follows the hand each frame.
        /// </summary>
        void LateUpdate()
        {
            UpdateSwordBinding();
        }
        void UpdateSwordBinding()
        {
            // For a sword with a binding, SwordHandBinding sets the whole pose and the ordinary
            // path is skipped.
            if (weapon == WeaponKind.Sword && swordBinding != null && weaponModel != null)
            {
                swordBinding.Apply(weaponModel.transform);
                return;
            }
            if (ordinaryWeapon == null || ordinaryHand == null || weaponModel == null) return;
            // The anchor is the palm centre, the average of hand, index and pinky, when both
            // fingers exist; otherwise it is the wrist.
            var anchor = ordinaryIndex != null && ordinaryPinky != null ? (ordinaryHand.position + ordinaryIndex.position + ordinaryPinky.position) / 3 : ordinaryHand.position;
            // gripOffsetCm is in the hand's local frame and converted from centimetres to metres.
            anchor += ordinaryHand.rotation * (ordinaryWeapon.gripOffsetCm * .01f);
            // "swordFrame" borrows the sword binding's rotation when that binding is ready;
            // otherwise the hand rotation is combined with the authored Euler angles.
            var rotation = ordinaryWeapon.bindingMode == "swordFrame" && swordBinding != null && swordBinding.Ready ? swordBinding.Rotation : ordinaryHand.rotation * Quaternion.Euler(ordinaryWeapon.rotationDegrees);
            // "aimFrame" ignores the hand and follows the character root, so the weapon keeps the
            // body's facing.
            if (ordinaryWeapon.bindingMode == "aimFrame") rotation = transform.rotation * Quaternion.Euler(ordinaryWeapon.rotationDegrees);
            weaponModel.transform.SetPositionAndRotation(anchor, rotation);
        }
        public void Presentation(float speed, bool dash, bool defeated, Color identity, bool flash, float radius)
        {
            // Flash and desaturation are rewritten on every material on each call.
            foreach (var materials in ownedMaterials) foreach (var material in materials) { material.SetFloat("_Flash", flash ? 1 : 0); material.SetFloat("_Desaturate", defeated ? 1 : 0); }
            if (ring == null) { var go = new GameObject("Team identity ring"); go.layer = gameObject.layer; go.transform.SetParent(transform, false); ring = go.AddComponent<LineRenderer>(); ring.useWorldSpace = false; ring.loop = true; ring.positionCount = 32; ring.sharedMaterial = WorldArt.Material("Identity"); ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; ring.receiveShadows = false; }
            // Width and points are divided by the root's x scale so they stay in world units under
            // the scaled model.
            ring.startColor = ring.endColor = identity; ring.startWidth = ring.endWidth = ArtTuning.Current.teamRingWidth / transform.localScale.x;
            // Places 32 points evenly around a circle of the given radius, just above the root's
            // origin.
            for (int i = 0; i < ring.positionCount; i++) { float angle = i * Mathf.PI * 2 / ring.positionCount; ring.SetPosition(i, new Vector3(Mathf.Cos(angle) * radius, 0.025f, Mathf.Sin(angle) * radius) / transform.localScale.x); }
            var motion = ArtTuning.Current.motion;
            bool dashStarted = dash && !dashWasActive;
            // A dash start extends the roll by the recovery time; for example, at t=10 with
            // duration 0.3 and recovery 0.2, rollUntil becomes 10.5.
            if (dashStarted) rollUntil = Time.time + CharacterBalance.Current.dash.duration + motion.rollRecoverySeconds;
            // An early end shortens only the remaining recovery: a dash ending at 10.1 gives
            // min(10.5, 10.3), which is 10.3.
            if (!dash && dashWasActive) rollUntil = Mathf.Min(rollUntil, Time.time + motion.rollRecoverySeconds);
            dashWasActive = dash; rolling = dash || Time.time < rollUntil;
            // Defeat overrides everything: it drops the roll and any deferred hit and holds the
            // Hit clip.
            if (defeated) { pendingHit = false; rollUntil = 0; rolling = false; Play("Hit", false); return; }
            // A hit reaction starts only when flash turns on and no hit is already playing.
            if (flash && !wasFlashed && playing != "Hit") Hit(); wasFlashed = flash;
            if (rolling)
            {
                // A hit clip interrupted by a roll is replayed after the roll.
                if (playing == "Hit") pendingHit = true;
                // Only a new dash rewinds the roll and cancels the attack and aim windows.
                if (dashStarted && animationPlayer != null && animationPlayer["DashRoll"] != null) { animationPlayer["DashRoll"].time = 0; actionUntil = aimUntil = 0; }
                if (playing != "DashRoll" && animationPlayer != null && animationPlayer["DashRoll"] != null) { playing = "DashRoll"; animationPlayer.CrossFade("DashRoll", ArtTuning.Current.motion.poseBlendSeconds); }
                // ClampForever holds the last frame, and the speed stretches the clip over dash
                // plus recovery; for example, a clip length of 1 over 0.5 seconds plays at speed
                // 2.
                if (animationPlayer != null && animationPlayer["DashRoll"] != null) { animationPlayer["DashRoll"].wrapMode = WrapMode.ClampForever; animationPlayer["DashRoll"].speed = animationPlayer["DashRoll"].length / (CharacterBalance.Current.dash.duration + motion.rollRecoverySeconds); }
                return;
            }
            if (pendingHit) { pendingHit = false; Hit(); }
            // An open action window keeps the action or hit clip from being replaced by
            // locomotion.
            if (Time.time < actionUntil) return;
            string clip = speed > ArtTuning.Current.moveThreshold ? "Run" : (weapon == WeaponKind.Bow ? "BowIdle" : "Idle");
            Play(clip, false);
            // Run playback follows ground speed against the reference speed, clamped between the
            // tuned minimum and 1.6.
            if (clip == "Run" && animationPlayer != null && animationPlayer[clip] != null) animationPlayer[clip].speed = Mathf.Clamp(speed / ArtTuning.Current.runReferenceSpeed, motion.runMinimumPlaybackSpeed, 1.6f);
        }
        public void Attack(float interval, float arcDegrees = -1)
        {
            InterruptRecovery();
            // Bows use BowRelease and the listed casting weapons use CastShot; for other weapons,
            // an arc of 0 picks AttackSlash, and any other value, including the default -1, picks
            // the AttackSlash2 that SweepActive reports.
            string clip = weapon == WeaponKind.Bow ? "BowRelease" : weapon == WeaponKind.Crossbow || weapon == WeaponKind.Staff || weapon == WeaponKind.Scepter || weapon == WeaponKind.Spellbook || weapon == WeaponKind.CrystalOrb ? "CastShot" : arcDegrees == 0 ? "AttackSlash" : "AttackSlash2";
            if (animationPlayer == null || animationPlayer[clip] == null) return;
            // The duration never exceeds the clip length, so the clip only speeds up; it aims at
            // 90% of the interval with a 0.12 s floor. For example, length 1 and interval 0.5 give
            // 0.45, a speed of about 2.22.
            float duration = Mathf.Min(animationPlayer[clip].length, Mathf.Max(.12f, interval * .9f));
            animationPlayer[clip].speed = animationPlayer[clip].length / duration; animationPlayer[clip].time = 0; actionUntil = aimUntil = Time.time + duration; Play(clip, true);
        }
        public void IdlePreview() { if (Time.time >= actionUntil) Play(weapon == WeaponKind.Bow ? "BowIdle" : "Idle", false); }
        /// <summary>
        /// Cancels only the recovery after a dash, never a dash in progress.
        /// </summary>
        void InterruptRecovery() { if (!dashWasActive) { rollUntil = 0; rolling = false; } }
        /// <summary>
        /// CastShot restarts from time zero, and the action and aim windows last one clip length.
        /// </summary>
        public void Cast() { InterruptRecovery(); if (animationPlayer != null && animationPlayer["CastShot"] != null) { animationPlayer["CastShot"].time = 0; actionUntil = aimUntil = Time.time + animationPlayer["CastShot"].length; Play("CastShot", true); } }
        public void Hit()
        {
            if (animationPlayer == null || animationPlayer["Hit"] == null) return;
            // Hits during a roll are deferred and replayed by Presentation.
            if (rolling) { pendingHit = true; return; }
            var motion = ArtTuning.Current.motion;
            // The speed makes the clip last exactly hitReactionSeconds, and aiming is cancelled.
            aimUntil = 0; animationPlayer["Hit"].time = 0; animationPlayer["Hit"].speed = animationPlayer["Hit"].length / motion.hitReactionSeconds; playing = "Hit"; animationPlayer.CrossFade("Hit", motion.hitBlendSeconds);
            actionUntil = Time.time + motion.hitReactionSeconds;
        }
        void Play(string clip, bool force)
        {
            // Clips that do not exist are ignored; without force, the current clip is not
            // restarted.
            if (animationPlayer == null || animationPlayer[clip] == null || (!force && playing == clip)) return;
            playing = clip;
            animationPlayer.CrossFade(clip, ArtTuning.Current.characterBlendSeconds);
        }
        void OnDestroy()
        {
            // Destroy is not allowed outside play mode, so DestroyImmediate is used there.
            if (ownedMaterials != null) foreach (var materials in ownedMaterials) foreach (var material in materials) if (material != null) { if (Application.isPlaying) Destroy(material); else DestroyImmediate(material); }
        }
    }

    /// <summary>Genuinely authored handswap arm corrections. All distances and angles are visible, serializable art inputs.</summary>
    [System.Serializable] public sealed class SwordBindingTuning
    {
        /// <summary>
        /// mode "twoHand" aims the blade between both hands, and anchor "palm" uses finger bones;
        /// the bone names are matched exactly under the root.
        /// </summary>
        public string mode; public string primaryBone; public string secondaryBone; public string anchor;
        /// <summary>
        /// offsetCm is in centimetres, and the grip points lie in the sword's local frame with
        /// their x negated when used.
        /// </summary>
        public Vector3 offsetCm; public Vector3 rotationDegrees; public Vector3 primaryGrip; public Vector3 secondaryGrip; public float bladeRollDegrees; public bool reverseBlade;
    }

    public sealed class SwordHandBinding
    {
        /// <summary>
        /// Bones are resolved once by name; finger bones come from replacing "_Hand" in each hand
        /// bone's name.
        /// </summary>
        readonly Transform primary, secondary, index, pinky, supportIndex, supportPinky; readonly SwordBindingTuning config;
        public SwordHandBinding(Transform root, SwordBindingTuning config)
        {
            this.config = config;
            foreach (var transform in root.GetComponentsInChildren<Transform>())
            {
                if (transform.name == config.primaryBone) primary = transform;
                if (transform.name == config.secondaryBone) secondary = transform;
                if (transform.name == config.primaryBone.Replace("_Hand", "_IndexProximal")) index = transform;
                if (transform.name == config.primaryBone.Replace("_Hand", "_PinkyProximal")) pinky = transform;
                if (transform.name == config.secondaryBone.Replace("_Hand", "_IndexProximal")) supportIndex = transform;
                if (transform.name == config.secondaryBone.Replace("_Hand", "_PinkyProximal")) supportPinky = transform;
            }
        }
        /// <summary>
        /// Both hands are required; Apply checks this, while MainPoint, SupportPoint and Rotation
        /// assume it.
        /// </summary>
        public bool Ready => primary != null && secondary != null;
        /// <summary>
        /// The palm centre is used only for anchor "palm", a wrist named with "_Hand" and both
        /// fingers found; otherwise the wrist position is used.
        /// </summary>
        Vector3 Anchor(Transform wrist, Transform finger, Transform little) => config.anchor == "palm" && wrist.name.EndsWith("_Hand") && finger != null && little != null ? (wrist.position + finger.position + little.position) / 3 : wrist.position;
        /// <summary>
        /// The primary anchor is shifted by offsetCm, with x negated, converted to metres and taken
        /// into the primary hand's frame.
        /// </summary>
        public Vector3 MainPoint => Anchor(primary, index, pinky) + primary.rotation * ReflectX(config.offsetCm * .01f);
        public Vector3 SupportPoint => Anchor(secondary, supportIndex, supportPinky);
        public static Vector3 ReflectX(Vector3 value) => new(-value.x, value.y, value.z);
        public Quaternion Rotation
        {
            get
            {
                // Outside two-hand mode, the rotation is the wrist's rotation with authored x,
                // negated y and negated z axis turns applied in that order.
                if (config.mode != "twoHand") return primary.rotation * Quaternion.AngleAxis(config.rotationDegrees.x, Vector3.right) * Quaternion.AngleAxis(-config.rotationDegrees.y, Vector3.up) * Quaternion.AngleAxis(-config.rotationDegrees.z, Vector3.forward);
                // The two grip points define the blade axis; the wrist retains the exact weapon roll.
                var axis = Anchor(primary, index, pinky) - SupportPoint;
                // When the two grip points coincide, the axis is undefined, so the wrist rotation
                // is used.
                if (axis.sqrMagnitude < 1e-8f) return primary.rotation;
                axis.Normalize();
                // The wrist's forward direction, made perpendicular to the blade axis, sets the
                // roll; if it lies along the axis, world left is used instead.
                var roll = primary.rotation * Vector3.forward;
                roll -= axis * Vector3.Dot(roll, axis); if (roll.sqrMagnitude < 1e-6f) { roll = Vector3.left; roll -= axis * Vector3.Dot(roll, axis); } roll.Normalize();
                // The local up runs along the axis from the support hand toward the main hand,
                // then the authored blade roll turns the sword about that axis.
                var bindingRotation = Quaternion.LookRotation(roll, axis) * Quaternion.AngleAxis(-config.bladeRollDegrees, Vector3.up);
                // A half turn about forward flips the blade to point the other way.
                if (config.reverseBlade) bindingRotation *= Quaternion.AngleAxis(180, Vector3.forward);
                return bindingRotation;
            }
        }
        public void Apply(Transform sword)
        {
            if (!Ready || sword == null) return;
            var rotation = Rotation;
            // The sword is placed so that its primary grip point lands on MainPoint.
            sword.SetPositionAndRotation(MainPoint - rotation * ReflectX(config.primaryGrip), rotation);
        }
        /// <summary>
        /// Distance from the support hand's anchor to the sword's secondary grip; zero means both
        /// hands sit on their grips.
        /// </summary>
        public float SupportGap(Transform sword) => Vector3.Distance(SupportPoint, sword.position + sword.rotation * ReflectX(config.secondaryGrip));
    }
}

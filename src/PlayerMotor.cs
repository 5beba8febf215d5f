/*
 * Moves a CharacterController on the horizontal plane in FixedUpdate from a clamped move intent,
 * with gravity and fixed-distance dashes. Configure sizes the collider and graybox body from
 * tuning times the character length scale. A dash samples positions along its path and may exclude
 * the water layer when DashWaterTraversal allows crossing. On cancel it rewinds to the newest
 * sample where the body can land, then restores unit collisions and layers. Previous and current
 * simulated positions let RenderedPosition interpolate between fixed steps.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LabScavs
{
    /// <summary>Horizontal isometric movement with a CharacterController.</summary>
    [RequireComponent(typeof(CharacterController))]
    public sealed class PlayerMotor : MonoBehaviour
    {
        [SerializeField] PrototypeTuning tuning;
        [SerializeField] Transform visualRoot;
        /// <summary>
        /// Multiplies body height, radius and skin width; 1 keeps the tuned sizes.
        /// </summary>
        float characterLengthScale = 1f;
        CharacterController controller;
        Vector2 moveIntent;
        float verticalVelocity;
        Vector3 dashDirection;
        float dashRemaining;
        float dashSpeed;
        bool crossingWater;
        LayerMask previousExcludedLayers;
        DashUnitCollision dashUnits;
        readonly List<Vector3> dashPath = new List<Vector3>();
        /// <summary>
        /// Positions before and after the latest fixed step; presentationReady marks them as valid
        /// for interpolation.
        /// </summary>
        Vector3 previousSimulation;
        Vector3 currentSimulation;
        bool presentationReady;

        public float CharacterLengthScale => characterLengthScale;
        public float BodyHeight => tuning.bodyHeight * characterLengthScale;
        public float BodyRadius => tuning.bodyRadius * characterLengthScale;

        /// <summary>
        /// The blend factor is the time since the last fixed step over the step length, clamped to
        /// 0..1; with 0.02 s steps and 0.01 s elapsed the result lies halfway between the two
        /// positions.
        /// </summary>
        public Vector3 RenderedPosition => presentationReady && isActiveAndEnabled
            ? Vector3.Lerp(previousSimulation, currentSimulation,
                Mathf.Clamp01((float)((Time.timeAsDouble - Time.fixedTimeAsDouble)
                / Time.fixedDeltaTime)))
            : transform.position;
        public bool IsDashing => dashRemaining > 0f;
        /// <summary>
        /// When set it replaces the tuned move speed in FixedUpdate; null falls back to
        /// tuning.moveSpeed.
        /// </summary>
        public float? AuthorityMoveSpeed { get; set; }

        public PrototypeTuning Tuning => tuning;
        public Vector2 MoveIntent => moveIntent;

        void Awake()
        {
            controller = GetComponent<CharacterController>();
            if (tuning != null)
            {
                Configure(tuning, visualRoot);
            }
        }

        /// <summary>Applies the tuning to the collider and the graybox body.</summary>
        public void Configure(PrototypeTuning values, Transform visual)
        {
            tuning = values;
            visualRoot = visual;
            controller = GetComponent<CharacterController>();
            controller.height = BodyHeight;
            controller.radius = BodyRadius;
            // Centering at half height puts the capsule bottom at the object's origin.
            controller.center = Vector3.up * (BodyHeight * 0.5f);
            controller.skinWidth = values.skinWidth * characterLengthScale;
            // With zero step offset and zero minimum distance, every requested move is applied,
            // however small, and steps are not climbed automatically.
            controller.stepOffset = 0f;
            controller.minMoveDistance = 0f;
            Transform body = visual != null ? visual.Find("Graybox body") : null;
            if (body != null)
            {
                body.localPosition = Vector3.up * BodyHeight * 0.5f;
                body.localScale = new Vector3(BodyRadius * 2f, BodyHeight * 0.5f, BodyRadius * 2f);
            }
        }

        /// <summary>
        /// Changes the authored character radius and height uniformly.
        /// </summary>
        public void ApplyCharacterLengthScale(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value) || value <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }
            // A scale that is effectively unchanged returns without reconfiguring the collider.
            if (Mathf.Approximately(characterLengthScale, value))
            {
                return;
            }
            characterLengthScale = value;
            if (tuning != null)
            {
                Configure(tuning, visualRoot);
            }
        }

        /// <summary>
        /// The motor intentionally accepts an intent, not a raw device snapshot.
        /// </summary>
        public void SubmitMoveIntent(Vector2 intent)
        {
            if (float.IsNaN(intent.x) || float.IsNaN(intent.y)
                || float.IsInfinity(intent.x) || float.IsInfinity(intent.y))
            {
                intent = Vector2.zero;
            }
            // Longer intents are scaled down, so (1, 1) becomes about (0.707, 0.707) and diagonal
            // movement is no faster than straight movement.
            moveIntent = Vector2.ClampMagnitude(intent, 1f);
        }

        public bool BeginDash(Vector3 direction, float distance, float duration)
        {
            // Refuses while a dash runs, when AttackGate.TryDirection rejects the horizontal
            // direction, or when distance or duration is not a positive finite number; the negated
            // comparisons also reject NaN.
            if (IsDashing
                || !AttackGate.TryDirection(new Vector2(direction.x, direction.z), out dashDirection)
                || !(distance > 0f) || float.IsInfinity(distance)
                || !(duration > 0f) || float.IsInfinity(duration))
            {
                return false;
            }
            dashPath.Clear();
            // The start position is the oldest rewind candidate for CancelDash.
            dashPath.Add(transform.position);
            dashUnits = new DashUnitCollision(controller);
            dashUnits.Refresh(distance);
            if (DashWaterTraversal.CanCross(controller, transform.position, dashDirection, distance, true))
            {
                // Layer 4 is Unity's built-in Water layer.
                crossingWater = true;
                // The prior mask is saved so CancelDash can put it back exactly.
                previousExcludedLayers = controller.excludeLayers;
                controller.excludeLayers = previousExcludedLayers.value | DashWaterTraversal.WaterMask;
            }
            // For example 6 units over 0.3 seconds gives 20 units per second.
            dashSpeed = distance / duration;
            dashRemaining = duration;
            return true;
        }

        public void CancelDash()
        {
            dashRemaining = 0f;
            if (dashUnits != null)
            {
                // If the current position cannot land, samples are scanned from newest to oldest;
                // if none can land the body stays where it is.
                if (!DashWaterTraversal.CanLand(controller, transform.position))
                {
                    // Rewind to the latest dash sample where the body can land.
                    for (int i = dashPath.Count - 1; i >= 0; i--)
                    {
                        if (!DashWaterTraversal.CanLand(controller, dashPath[i]))
                            continue;
                        bool enabled = controller.enabled;
                        // The controller is disabled around the direct position write because an
                        // enabled CharacterController can override transform changes.
                        controller.enabled = false;
                        transform.position = dashPath[i];
                        controller.enabled = enabled;
                        break;
                    }
                }
                dashUnits.Restore();
                dashUnits = null;
                dashPath.Clear();
            }
            if (crossingWater)
            {
                crossingWater = false;
                controller.excludeLayers = previousExcludedLayers;
            }
        }

        void FixedUpdate()
        {
            if (tuning == null || !tuning.IsUsable || !controller.enabled)
            {
                return;
            }
            // While grounded, a downward velocity is reset to the tuned grounded value instead of
            // growing without bound.
            if (controller.isGrounded && verticalVelocity < 0f)
            {
                verticalVelocity = tuning.groundedVelocity;
            }
            verticalVelocity += tuning.gravity * Time.fixedDeltaTime;

            Vector3 movement = new Vector3(moveIntent.x, 0f, moveIntent.y);
            Vector3 displacement =
                movement * (AuthorityMoveSpeed ?? tuning.moveSpeed) * Time.fixedDeltaTime;
            // A dash replaces the intent movement; the last step is cut to the time left, so a
            // 0.05 s dash with 0.02 s steps moves for 0.02, 0.02, then 0.01 s.
            if (IsDashing)
            {
                dashUnits?.Refresh(dashSpeed * Time.fixedDeltaTime);
                float dashStep = Mathf.Min(Time.fixedDeltaTime, dashRemaining);
                displacement = dashDirection * dashSpeed * dashStep;
                dashRemaining = Mathf.Max(0f, dashRemaining - dashStep);
            }
            Vector3 startPosition = transform.position;
            // If the transform moved since the last step by more than 0.001 units, both samples
            // snap to the current position so interpolation does not slide from the old spot.
            if (!presentationReady || (currentSimulation - startPosition).sqrMagnitude > 0.000001f)
            {
                previousSimulation = currentSimulation = startPosition;
            }
            else
            {
                // Preserve the latest completed simulation so fixed steps and
                // display frames can proceed on independent clocks.
                previousSimulation = currentSimulation;
            }
            CollisionFlags movementFlags = controller.Move(
                displacement + Vector3.up * verticalVelocity * Time.fixedDeltaTime);
            if (dashUnits != null)
            {
                // Sample count is the distance travelled over dashRecoveryStep, rounded up and at
                // least one; moving 1.0 with a step of 0.25 adds 4 samples at quarter intervals.
                int samples = Mathf.Max(1, Mathf.CeilToInt(
                    Vector3.Distance(startPosition, transform.position) / tuning.dashRecoveryStep));
                for (int i = 1; i <= samples; i++)
                {
                    dashPath.Add(Vector3.Lerp(startPosition, transform.position, i / (float)samples));
                }
                // A side hit or the dash time running out ends the dash, which also runs the
                // landing check.
                if ((movementFlags & CollisionFlags.Sides) != 0 || !IsDashing)
                {
                    CancelDash();
                }
            }

            if (visualRoot != null && movement.sqrMagnitude > 0.001f)
            {
                // The visual root carries only facing; the collider remains
                // perfectly axis-aligned and independent of animation state.
                visualRoot.rotation = Quaternion.RotateTowards(
                    visualRoot.rotation,
                    Quaternion.LookRotation(movement),
                    tuning.turnSpeed * Time.fixedDeltaTime);
            }
            currentSimulation = transform.position;
            presentationReady = true;
        }

        public void ResetToSpawn()
        {
            TeleportTo(tuning.spawnPosition);
        }

        /// <summary>
        /// Ends any dash, moves with the controller disabled, clears velocity and intent, and marks
        /// presentation not ready so interpolation restarts at the new spot.
        /// </summary>
        public void TeleportTo(Vector3 position)
        {
            CancelDash();
            controller.enabled = false;
            transform.position = position;
            controller.enabled = true;
            CancelDash();
            verticalVelocity = 0f;
            moveIntent = Vector2.zero;
            presentationReady = false;
        }

        /// <summary>
        /// Disabling stops movement and ends any dash so the water mask and unit collisions are
        /// restored.
        /// </summary>
        void OnDisable()
        {
            moveIntent = Vector2.zero;
            CancelDash();
            presentationReady = false;
        }
    }
}

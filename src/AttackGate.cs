/*
 * Gates the attack requests of a single owning client. A request is accepted only if it comes from
 * that owner, carries a sequence newer than the last one seen, passes the direction, weapon and
 * number checks, and arrives no earlier than the cooldown set by the previous accepted attack. The
 * tuning overload looks up the weapon's cooldown and hands off to the float overload. Refresh and
 * Postpone let other code reset the next allowed time or push it later.
 */
using System;
using UnityEngine;
namespace LabScavs {
public sealed class AttackGate {
    private readonly ulong owner; private bool hasSequence; private uint lastSequence;
    public double NextAllowedTime { get; private set; }
    public AttackGate(ulong ownerClientId) { owner = ownerClientId; }
    public void Refresh(double now) { NextAllowedTime = now; }
    public void Postpone(double deadline) { NextAllowedTime = Math.Max(NextAllowedTime, deadline); }
    public bool TryAccept(ulong sender, uint sequence, WeaponKind weapon, Vector2 direction,
        double serverTime, CombatTuning tuning, out Vector3 aim, out AttackRejection rejection) {
        if (tuning == null || !tuning.IsUsable) { aim = Vector3.forward; rejection = AttackRejection.InvalidInput; return false; }
        return TryAccept(sender, sequence, weapon, direction, serverTime, tuning.Cooldown(weapon),
            out aim, out rejection, true);
    }
    public bool TryAccept(ulong sender, uint sequence, WeaponKind weapon, Vector2 direction,
        double serverTime, float cooldown, out Vector3 aim, out AttackRejection rejection, bool additionalValid = true) {
        aim = Vector3.forward; rejection = AttackRejection.None;
        if (sender != owner) { rejection = AttackRejection.WrongOwner; return false; }
        // The wrapping signed difference treats 0 after 4294967295 as newer, since the difference
        // is 1. The sequence is recorded before the later checks, so a request that is invalid or
        // still cooling down still uses up its number.
        if (hasSequence && unchecked((int)(sequence - lastSequence)) <= 0) { rejection = AttackRejection.Replay; return false; }
        hasSequence = true; lastSequence = sequence;
        if (!additionalValid || !TryDirection(direction, out aim) || !Enum.IsDefined(typeof(WeaponKind), weapon)
            || cooldown <= 0f || float.IsNaN(cooldown) || float.IsInfinity(cooldown)
            || double.IsNaN(serverTime) || double.IsInfinity(serverTime)) { rejection = AttackRejection.InvalidInput; return false; }
        if (serverTime < NextAllowedTime) { rejection = AttackRejection.Cooldown; return false; }
        NextAllowedTime = serverTime + cooldown; return true;
    }
    public static bool TryDirection(Vector2 value, out Vector3 direction) {
        direction = Vector3.forward;
        // The squared-length bounds accept input lengths from 0.01 to 1000. The 2D y maps onto
        // world z, so the aim stays flat on the ground plane.
        if (!IsFinite(value) || value.sqrMagnitude < 0.0001f || value.sqrMagnitude > 1000000f) return false;
        direction = new Vector3(value.x, 0f, value.y).normalized;
        return true;
    }
    public static bool IsFinite(Vector2 value) => !float.IsNaN(value.x) && !float.IsNaN(value.y) && !float.IsInfinity(value.x) && !float.IsInfinity(value.y);
}
}

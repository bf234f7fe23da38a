/*
 * Moves the player each frame and keeps animation, footstep audio and the saved position in step
 * with that movement. HandleMovement runs a fixed order of states, and the first one that applies
 * ends the frame: knockback, casting, pickup and get-up locks, hard control, fear, and the
 * personal stall. After those it picks a direction from joystick or keyboard, then a click
 * destination with waypoints, then following a target, then auto-run. A chosen direction goes
 * through the root check, rotation, a step through ResolveSafeStep, and stuck detection that may
 * teleport the player or call PlanMovePathTo. It then picks the locomotion animation, plays
 * footsteps and writes the position into Stats.CharData; with no direction it settles the idle
 * height and picks an idle pose. UpdateLocomotionFootsteps times steps from the locomotion clip's
 * normalized time when it can, and from distance moved when it can't.
 */
using System;
using System.Linq;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Outer;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Works in per-frame deltas from Time.deltaTime. Each early return ends all movement
        /// handling for this frame, so a branch higher up overrides every branch below it.
        /// </summary>
        void HandleMovement(RensarenWorldManager wm)
        {
            float dt = Time.deltaTime;
            // Knockback slides the player horizontally at the stored velocity and blocks
            // everything else until the timer runs out. On the frame the timer crosses zero,
            // control falls through, so normal movement resumes in that same frame.
            if (_knockbackTimer > 0f)
            {
                _knockbackTimer -= dt;
                Vector3 knock = _knockbackVel; knock.y = 0f;
                float kbm = knock.magnitude;
                // Dividing by the magnitude gives a unit direction, and kbm*dt gives the step
                // length. The 0.01 guard avoids dividing by almost zero. Example: a velocity of
                // (30,0,40) has magnitude 50, so with dt 0.02 the player steps 1 unit along
                // (0.6,0,0.8).
                if (kbm > 0.01f)
                {
                    transform.position = ResolveSafeStep(wm, transform.position, knock / kbm, kbm * dt);
                }
                if (_knockbackTimer > 0f) return;
            }

            // A cast keeps the player in place without cancelling the cast; only the run VFX is
            // switched off.
            if (Combat != null && Combat.IsCasting)
            {
                Assembler?.SyncNasrunRunVfx(false);
                return;
            }
            // Pickup and get-up locks stop movement without touching the current animation.
            if (Time.time < _pickupLockUntil || Time.time < _getupUntil) return;

            // Hard control first clears the destination, the normal attack, footstep tracking and
            // the locomotion visuals. Frozen or stoned freezes the animator. Knocked down plays
            // the down-wait pose only after both the knockdown-entry and flinch windows have
            // passed, and until then leaves the current clip alone. Stun and sleep play the stun
            // pose.
            if (Stats != null && Stats.IsHardControlled)
            {
                CancelMovement();
                Combat?.CancelNormalAttack();
                ResetFootstepTracking();
                Assembler?.SyncAvatarWingLocomotion(false);
                Assembler?.SyncNasrunRunVfx(false);
                if (Stats.IsFrozenOrStoned)
                {
                    Assembler?.SetAnimFrozen(true);
                    return;
                }
                if (Stats.IsKnockedDown)
                {
                    if (Time.time >= _knockdownEnterUntil && Time.time >= _hitFlinchUntil)
                    {
                        Assembler?.PlayActionState("downwait", Stats.CharData.weaponId, forceRestart: true, crossFade: 0.08f);
                        return;
                    }
                }
                else if (Stats.IsStunned || Stats.IsSleeping)
                {
                    Assembler?.PlayActionState("stun", Stats.CharData.weaponId, forceRestart: true, crossFade: 0.1f);
                    return;
                }
                return;
            }

            // Fear takes over steering. The player keeps running in _fearRunDir, and that
            // direction is picked again at most every 0.75 s.
            if (Stats != null && Stats.IsFeared)
            {
                CancelMovement();
                Combat?.CancelNormalAttack();
                if (Time.time >= _fearRetargetAt)
                {
                    _fearRetargetAt = Time.time + 0.75f;
                    // The run points away from the fear source when there is one, and otherwise
                    // opposite the current facing. A random offset of up to 40 degrees either way
                    // is then added. Example: with the source due south, away is north, and a
                    // jitter of 25 gives a heading 25 degrees off north.
                    Vector3 away = _hasFearSource ? (transform.position - _fearSourcePos) : -VisualForward;
                    away.y = 0f;
                    // When the player stands on the fear source, away is nearly zero, so world
                    // forward is used instead to give Normalize a usable vector.
                    if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
                    away.Normalize();
                    float jitter = UnityEngine.Random.Range(-40f, 40f);
                    _fearRunDir = (Quaternion.Euler(0f, jitter, 0f) * away).normalized;
                }
                // Fear speed is 92% of the effective move speed but never below 20. Example:
                // effective 40 gives 36.8, and effective 15 gives 20.
                float fearSpeed = Mathf.Max(20f, Stats.EffectiveMoveSpeed * 0.92f);
                transform.position = ResolveSafeStep(wm, transform.position, _fearRunDir, fearSpeed * dt);
                // Turning is capped at 540 degrees per second, the same rate used for normal
                // movement.
                transform.rotation = Quaternion.RotateTowards(transform.rotation, LookRotationVisual(_fearRunDir), 540f * dt);
                // The animation follows the same order as normal locomotion (mounted, Nasrun,
                // wings, run), but walk mode is ignored here, so a feared player always uses the
                // running variants.
                if (wm.CompanionCtrl != null && wm.CompanionCtrl.IsMounted)
                {
                    Assembler?.PlayActionState("ride_run", 0, forceRestart: true);
                    Assembler?.SyncNasrunRunVfx(false);
                }
                else if (Stats.IsNasrunAwakened)
                {
                    Assembler?.PlayActionState("nasrun_run", Stats.CharData.weaponId, forceRestart: true);
                    Assembler?.SyncNasrunRunVfx(true);
                }
                else if (Assembler != null && Assembler.HasAnimatedAvatarWings)
                {
                    Assembler.PlayActionState("avatar_fly", Stats.CharData.weaponId, forceRestart: true);
                    Assembler.SyncNasrunRunVfx(false);
                }
                else
                {
                    Assembler?.PlayActionState("run", Stats.CharData.weaponId, forceRestart: true);
                    Assembler?.SyncNasrunRunVfx(false);
                }
                Assembler?.SyncAvatarWingLocomotion(true);
                return;
            }

            // While a personal stall is open, movement input only calls BlockIfInStall. That means
            // joystick input with squared magnitude above 0.15, or a fresh WASD press while no
            // InputField is focused. This frame still shows the vendor pose with weapons hidden
            // and returns, so the player can only start moving on a later frame once
            // IsInPersonalStall is false.
            if (IsInPersonalStall)
            {
                // Đã mở gian hàng: bấm WASD hoặc joystick → huỷ gian hàng để di chuyển
                if (MobileMoveInput.sqrMagnitude > 0.15f)
                {
                    BlockIfInStall();
                }
                else if (Keyboard.current != null &&
                    (Keyboard.current.wKey.wasPressedThisFrame || Keyboard.current.sKey.wasPressedThisFrame || Keyboard.current.aKey.wasPressedThisFrame || Keyboard.current.dKey.wasPressedThisFrame))
                {
                    var es0 = EventSystem.current;
                    // Only a focused component of type InputField counts as typing; no other kind
                    // of text input component is checked.
                    bool typingField = es0 != null && es0.currentSelectedGameObject != null && es0.currentSelectedGameObject.GetComponent<InputField>() != null;
                    if (!typingField) BlockIfInStall();
                }
                CancelMovement();
                ResetFootstepTracking();
                Assembler?.SyncAvatarWingLocomotion(false);
                Assembler?.SyncNasrunRunVfx(false);
                Assembler?.SetWeaponsTemporarilyHidden(true);
                Assembler?.PlayActionState("vendor", 0, forceRestart: true, crossFade: 0.12f);
                return;
            }

            var kb = Keyboard.current;
            // All direct input is relative to the camera. Without a camera, dir stays zero, and
            // only click-to-move, following and auto-run can still move the player.
            Camera cam = RensarenGameFlowManager.Instance?.CameraCtrl?.UnityCamera;
            Vector3 dir = Vector3.zero;

            if (cam != null)
            {
                // The camera axes are flattened to the ground plane so camera pitch doesn't change
                // direction or speed. If the camera looks straight down, the flattened forward
                // normalizes to zero and only left/right input has any effect.
                Vector3 camForward = cam.transform.forward;
                camForward.y = 0;
                camForward.Normalize();
                Vector3 camRight = cam.transform.right;
                camRight.y = 0;
                camRight.Normalize();

                // 1. Xử lý Input từ Joystick Mobile (Ưu tiên cao nhất)
                if (MobileMoveInput.sqrMagnitude > 0.01f)
                {
                    Vector2 input = MobileMoveInput;
                    // dir is normalized afterwards, so a partly deflected stick still moves at
                    // full speed. The stick only picks the direction.
                    if (input.sqrMagnitude > 1f) input.Normalize();
                    dir = (camForward * input.y) + (camRight * input.x);
                    if (dir.sqrMagnitude > 0.001f) dir.Normalize();

                    // Steering by hand drops the click destination, the normal attack, the
                    // auto-attack target and sitting. Stats is used here without a null check.
                    CancelMovement();
                    Combat?.CancelNormalAttack();
                    _autoAttackTarget = null;
                    Stats.IsSitting = false;
                }
                else if (kb != null)
                {
                    var es = EventSystem.current;
                    bool isTyping = es != null && es.currentSelectedGameObject != null && es.currentSelectedGameObject.GetComponent<InputField>() != null;

                    if (!isTyping)
                    {
                        // A and D give the horizontal axis. W/S or the up/down arrows give the
                        // vertical axis. Opposite keys cancel to 0, and a diagonal is normalized
                        // so it is no faster than a straight move.
                        float h = (kb.dKey.isPressed ? 1f : 0f) - (kb.aKey.isPressed ? 1f : 0f);
                        float v = (kb.wKey.isPressed || kb.upArrowKey.isPressed ? 1f : 0f) - (kb.sKey.isPressed || kb.downArrowKey.isPressed ? 1f : 0f);

                        if (Mathf.Abs(h) > 0.01f || Mathf.Abs(v) > 0.01f)
                        {
                            Vector3 keyboardDirection = (camForward * v) + (camRight * h);
                            dir = keyboardDirection.normalized;

                            CancelMovement();
                            Combat?.CancelNormalAttack();
                            _autoAttackTarget = null;
                            Stats.IsSitting = false;
                        }
                    }
                }
            }

            Vector3 moveDir = Vector3.zero;
            float destRemaining = 0f;
            if (dir.sqrMagnitude > 0.01f)
            {
                // Phím / joystick luôn thắng click đích — bỏ mục tiêu khi người chơi tự cầm lái
                moveDir = dir;
            }
            else if (_hasDestination && _moveDest.HasValue)
            {
                // There is a further waypoint only while the index is not yet on the last entry,
                // so the final leg is the last waypoint or a plain destination.
                bool hasMoreWp = _navWaypoints.Count > 0 && _navWaypointIdx < _navWaypoints.Count - 1;
                // When approaching a mob, movement stops if the mob is dead or inactive. On the
                // final leg the destination follows the mob's live position every frame. On
                // earlier legs the path is replanned only when the mob has moved more than 65 from
                // the planned end point, and at most every 0.8 s.
                if (_approachTargetMob != null)
                {
                    if (_approachTargetMob.IsDead || !_approachTargetMob.gameObject.activeInHierarchy)
                    {
                        CancelMovement();
                        return;
                    }
                    Vector3 livePos = _approachTargetMob.transform.position;
                    if (!hasMoreWp) _moveDest = livePos;
                    else if (HorizontalDist(livePos, _navFinalDest) > 65f && Time.time >= _navReplanCooldownAt)
                    {
                        _navReplanCooldownAt = Time.time + 0.8f;
                        PlanMovePathTo(livePos);
                        hasMoreWp = _navWaypoints.Count > 0 && _navWaypointIdx < _navWaypoints.Count - 1;
                    }
                }

                // Distances to the current waypoint are measured in the horizontal plane, so
                // height differences never block reaching a waypoint.
                Vector3 toMid = _moveDest.Value - transform.position;
                toMid.y = 0f;
                float distMid = toMid.magnitude;
                if (hasMoreWp)
                {
                    bool tightenAhead = wm.ActiveNavGrid != null &&
                                        wm.ActiveNavGrid.IsBridgeArea(_moveDest.Value.x, _moveDest.Value.z);
                    // A waypoint counts as reached inside this band: 6.5 on a local path, 14 when
                    // the waypoint lies on a bridge area, and 26 otherwise. The loop can skip
                    // several waypoints in one frame. Example: with band 26 and waypoints 10, 20
                    // and 40 away, it advances straight to the 40 one.
                    float advanceBand = _navUsesLocalPath ? 6.5f : (tightenAhead ? 14f : 26f);
                    while (hasMoreWp && distMid <= advanceBand)
                    {
                        _navWaypointIdx++;
                        _moveDest = _navWaypoints[_navWaypointIdx];
                        hasMoreWp = _navWaypointIdx < _navWaypoints.Count - 1;
                        toMid = _moveDest.Value - transform.position;
                        toMid.y = 0f;
                        distMid = toMid.magnitude;

                        // Không qua chốt vòng ngoài ngay khi chưa đụng chốt local.
                        if ((_navLocalLegEndIdx >= 0 && _navWaypointIdx > _navLocalLegEndIdx) ||
                            (distMid > 60f && Time.time >= _navReplanCooldownAt &&
                             !HasClearPhysicsLine(transform.position, _moveDest.Value, 2f, wm)))
                        {
                            if (HorizontalDist(transform.position, _navFinalDest) > 18f)
                            {
                                _navReplanCooldownAt = Time.time + 0.8f;
                                PlanMovePathTo(_navFinalDest, false);
                                hasMoreWp = _navWaypoints.Count > 0 && _navWaypointIdx < _navWaypoints.Count - 1;
                                if (!_moveDest.HasValue) break;
                                toMid = _moveDest.Value - transform.position;
                                toMid.y = 0f;
                                distMid = toMid.magnitude;
                                break;
                            }
                        }
                    }
                }

                // When an arrival action is waiting, a teleport-gate NPC counts as reached within
                // 125 of the NPC, and any other approach counts within _approachStopDist of the
                // final destination. This check ignores the waypoints.
                bool arrivedNpc = false;
                if (_onArriveAction != null)
                {
                    if (_approachTargetNpc != null && _approachTargetNpc.IsTeleportGate
                        && HorizontalDist(transform.position, _approachTargetNpc.transform.position) <= 125f)
                        arrivedNpc = true;
                    else if (HorizontalDist(transform.position, _navFinalDest) <= _approachStopDist)
                        arrivedNpc = true;
                }

                // The path state is cleared and the action is taken into a local variable before
                // it is invoked. This way a callback that starts new movement keeps its new
                // destination and its new _onArriveAction.
                if (arrivedNpc || (!hasMoreWp && distMid <= _approachStopDist))
                {
                    _hasDestination = false;
                    _navWaypoints.Clear();
                    _navWaypointIdx = 0;
                    _approachTargetMob = null;
                    _approachTargetNpc = null;
                    var action = _onArriveAction;
                    _onArriveAction = null;
                    ResetFootstepTracking();
                    if (action != null)
                    {
                        action.Invoke();
                        return;
                    }
                    // When there is no action, arrival picks an idle pose in this order: riding,
                    // combat stance, Nasrun, and plain idle. A mounted idle passes weapon id 0.
                    bool manualRiding = wm.CompanionCtrl != null && wm.CompanionCtrl.IsMounted;
                    string idleAction = manualRiding
                        ? "ride_idle"
                        : Combat != null && Combat.IsInCombatStance
                            ? "battle_idle"
                            : Stats.IsNasrunAwakened
                                ? "nasrun_idle"
                                : "idle";
                    Assembler?.PlayActionState(idleAction,
                        manualRiding ? 0 : Stats.CharData.weaponId,
                        forceRestart: true);
                    Assembler?.SyncAvatarWingLocomotion(false);
                    Assembler?.SyncNasrunRunVfx(false);
                    return;
                }
                // destRemaining is set only on the final leg, to clamp the step so the player
                // doesn't overshoot. Example: 3 units left with speed*dt of 5 gives a step of 3.
                destRemaining = hasMoreWp ? 0f : distMid;
                moveDir = distMid > 0.001f ? toMid / distMid : Vector3.zero;
            }
            else if (IsFollowingTarget)
            {
                // Following prefers a live selected monster over a selected NPC and stops
                // following when neither exists. The player only moves while more than 24 away, so
                // inside that range the idle branch runs.
                Transform tLoc = (SelectedMonster != null && !SelectedMonster.IsDead) ? SelectedMonster.transform : (SelectedNpc != null ? SelectedNpc.transform : null);
                if (tLoc == null) IsFollowingTarget = false;
                else
                {
                    Vector3 toT = tLoc.position - transform.position; toT.y = 0;
                    if (toT.magnitude > 24f) moveDir = toT.normalized;
                }
            }
            else if (IsAutoRunning)
            {
                // Auto-run keeps moving along the current visual facing, flattened to the ground.
                moveDir = VisualForward;
                moveDir.y = 0f;
                if (moveDir.sqrMagnitude > 0.001f) moveDir.Normalize();
            }

            // Being rooted wipes the direction and drops the click destination, but the waypoint
            // list and arrival action are kept. The HUD toast appears at most every 1.8 s.
            if (moveDir.sqrMagnitude > 0.01f && Stats != null && Stats.IsRooted)
            {
                if (Time.time >= _lastRootToastAt)
                {
                    _lastRootToastAt = Time.time + 1.8f;
                    wm.Hud?.ShowToast("Đang bị Trói chân, không thể di chuyển!", true);
                }
                moveDir = Vector3.zero;
                _hasDestination = false;
            }

            if (moveDir.sqrMagnitude > 0.01f)
            {
                // Moving cancels the normal attack. It cancels the return-scroll and companion
                // casts only after they have run 0.22 s, so moving right at the start of a cast
                // leaves the cast running.
                if (Combat != null && Combat.IsNormalAttacking) Combat.CancelNormalAttack();
                if (wm.IsCastingReturn && wm.ReturnCastElapsed > 0.22f)
                    wm.CancelReturnCast("Di chuyển đã hủy Cuộn Hồi Thành.");
                if (wm.IsCastingCos && wm.CosCastElapsed > 0.22f)
                    wm.CancelCosCast("Di chuyển đã hủy thao tác triệu hồi / thu hồi thú.");

                // Any active wall-shield buff ends as soon as the player moves.
                if (Stats.ActiveBuffs != null && Stats.ActiveBuffs.Exists(b => b.isWallShield))
                    Stats.CancelActiveWallBuff();

                Quaternion targetRot = LookRotationVisual(moveDir);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRot, 540f * dt);

                // The dot product of facing and move direction maps from -1..1 to 0..1, and speed
                // scales from 75% to 100% with it. Example: moving directly backwards gives 0.75x,
                // and moving sideways gives 0.875x, until the rotation catches up.
                float alignBlend = Mathf.Clamp01(Vector3.Dot(VisualForward, moveDir) * 0.5f + 0.5f);
                float turnFactor = Mathf.Lerp(0.75f, 1.0f, alignBlend);

                float speed = Stats.EffectiveMoveSpeed * turnFactor;
                float intendedMove = speed * dt;
                float moveStep = destRemaining > 0f ? Mathf.Min(intendedMove, destRemaining) : intendedMove;
                RensarenCityDef city = wm.CurrentCity;
                Vector3 nextPos = ResolveSafeStep(wm, transform.position, moveDir, moveStep);
                // movedDist is horizontal only, so a height change from ResolveSafeStep never
                // counts as travel in the stuck checks or the footstep distance.
                Vector3 before = new Vector3(transform.position.x, 0f, transform.position.z);
                Vector3 after = new Vector3(nextPos.x, 0f, nextPos.z);
                float movedDist = Vector3.Distance(before, after);
                transform.position = nextPos;

                // Manual stuck detection moves the anchor whenever the player gets more than 5
                // from it. Otherwise it adds up time spent moving within 5 units. After 1.65 s,
                // and outside the 2.4 s cooldown since the last escape, it tries to move the
                // player out. This runs for click-to-move too, not only for hand steering.
                if (HorizontalDist(transform.position, _manualStuckAnchor) > 5f)
                {
                    _manualStuckAnchor = transform.position;
                    _manualStuckTimer = 0f;
                }
                else if (Time.time >= _lastAutoUnstuckAt)
                {
                    _manualStuckTimer += dt;
                    if (_manualStuckTimer >= 1.65f)
                    {
                        _manualStuckTimer = 0f;
                        _lastAutoUnstuckAt = Time.time + 2.4f;
                        Vector3 escPos = transform.position;
                        bool found = false;

                        Vector3 away = new Vector3(moveDir.x, 0f, moveDir.z);
                        if (away.sqrMagnitude > 0.001f)
                        {
                            away.Normalize();
                            // Escape points are tried at 18, 30, 44 and 60 ahead along the move
                            // direction. Each is snapped to safe flat ground within 24, and the
                            // first one at least 4 away that passes HasOpenWalkableEgress is used.
                            float[] escDists = { 18f, 30f, 44f, 60f };
                            for (int di = 0; di < escDists.Length; di++)
                            {
                                Vector3 tryPos = transform.position + away * escDists[di];
                                Vector3 safe = wm.FindSafeFlatGroundNear(tryPos, 24f);
                                if (HorizontalDist(safe, transform.position) >= 4f
                                    && wm.HasOpenWalkableEgress(safe, 12f, 4))
                                {
                                    escPos = safe;
                                    found = true;
                                    break;
                                }
                            }
                        }
                        // The fallback searches safe ground within 95 of a point 26 ahead, and
                        // accepts it if it is at least 3.5 away. moveDir is non-zero in this
                        // branch, so normalized is valid.
                        if (!found)
                        {
                            Vector3 wideAway = transform.position + moveDir.normalized * 26f;
                            Vector3 wideEsc = wm.FindSafeFlatGroundNear(wideAway, 95f);
                            if (HorizontalDist(wideEsc, transform.position) >= 3.5f)
                            {
                                escPos = wideEsc;
                                found = true;
                            }
                        }

                        // After a teleport the anchor moves too. A pending destination gets its
                        // escape-failure and stuck counters cleared and is replanned from the new
                        // spot.
                        if (found)
                        {
                            transform.position = escPos;
                            _manualStuckAnchor = escPos;
                            if (_hasDestination)
                            {
                                _navEscapeFails = 0;
                                _navStuckTimer = 0f;
                                PlanMovePathTo(_navFinalDest);
                            }
                            wm.Hud?.ShowToast("Đã tự động thoát khỏi vị trí kẹt!", true);
                        }
                    }
                }

                // Progress counts only when the distance to the current waypoint beats the best so
                // far by more than 8. Progress restarts the 1.45 s window and forgives one escape
                // failure. noProgress means the window expired with the player less than 9.5 from
                // the window's anchor while still more than 16 from the final destination.
                if (_hasDestination && _moveDest.HasValue)
                {
                    float distFinal = HorizontalDist(transform.position, _navFinalDest);
                    float distLocal = HorizontalDist(transform.position, _moveDest.Value);
                    if (distLocal < _navProgressBestDist - 8f)
                    {
                        _navProgressBestDist = distLocal;
                        _navProgressAnchorPos = transform.position;
                        _navProgressCheckAt = Time.time + 1.45f;
                        if (_navEscapeFails > 0) _navEscapeFails = Mathf.Max(0, _navEscapeFails - 1);
                    }
                    bool noProgress = Time.time >= _navProgressCheckAt
                        && HorizontalDist(transform.position, _navProgressAnchorPos) < 9.5f
                        && distFinal > 16f;
                    // The anchor and window are re-armed every time the window expires, whether or
                    // not progress was made.
                    if (Time.time >= _navProgressCheckAt)
                    {
                        _navProgressAnchorPos = transform.position;
                        _navProgressCheckAt = Time.time + 1.45f;
                    }

                    // A frame moving less than 0.08 adds dt to the stuck timer, and a no-progress
                    // window adds 0.55 at once.
                    if (movedDist < 0.08f || noProgress)
                    {
                        _navStuckTimer += noProgress ? 0.55f : dt;

                        // If an arrival action is waiting and the player is stuck within
                        // _approachStopDist + 16 of the final point, this counts as arrival and
                        // the action runs.
                        if (_onArriveAction != null && _navStuckTimer >= 0.25f && distFinal <= _approachStopDist + 16f)
                        {
                            _navStuckTimer = 0f;
                            _approachStuckTimer = 0f;
                            _hasDestination = false;
                            _approachTargetMob = null;
                            var action = _onArriveAction;
                            _onArriveAction = null;
                            ResetFootstepTracking();
                            action?.Invoke();
                            return;
                        }
                        // After 0.35 s stuck, more than 14 from the goal and outside the 0.85 s
                        // cooldown, each attempt counts as an escape failure. On the 4th and 8th
                        // failure it teleports to safe ground within 90 of a point 28 toward the
                        // goal. Above 12 failures it gives up. Otherwise it replans and may add an
                        // escape point.
                        if (_navStuckTimer >= 0.35f && Time.time >= _navReplanCooldownAt && distFinal > 14f)
                        {
                            _navStuckTimer = 0f;
                            _navReplanCooldownAt = Time.time + 0.85f;
                            _navEscapeFails++;
                            if (_navEscapeFails == 4 || _navEscapeFails == 8)
                            {
                                Vector3 towardB = _navFinalDest - transform.position;
                                towardB.y = 0f;
                                Vector3 escapeOffset = towardB.sqrMagnitude > 1f ? towardB.normalized * 28f : Vector3.zero;
                                Vector3 wideEscape = wm.FindSafeFlatGroundNear(transform.position + escapeOffset, 90f);
                                if (HorizontalDist(wideEscape, transform.position) >= 4f)
                                {
                                    transform.position = wideEscape;
                                    _manualStuckAnchor = wideEscape;
                                    _navProgressAnchorPos = wideEscape;
                                    PlanMovePathTo(_navFinalDest, false);
                                    return;
                                }
                            }
                            if (_navEscapeFails > 12)
                            {
                                _navEscapeFails = 0;
                                CancelMovement();
                                return;
                            }
                            Vector3 retargetDest = _navFinalDest;
                            PlanMovePathTo(retargetDest, false);
                            bool needEscapePoint = noProgress
                                || (_moveDest.HasValue && !IsLocalEdgeClear(transform.position, _moveDest.Value, 1.35f, true));
                            if (needEscapePoint &&
                                TryFindOpenEscapePoint(transform.position, retargetDest, wm, out Vector3 esc))
                            {
                                // The escape point goes in as the first waypoint and becomes the
                                // current target. The best distance resets to it, so progress is
                                // measured toward the escape point.
                                _navWaypoints.Insert(0, esc);
                                _navWaypointIdx = 0;
                                _moveDest = esc;
                                _navProgressBestDist = HorizontalDist(transform.position, esc);
                            }
                        }
                        else if (_navStuckTimer >= 3.2f)
                        {
                            _navStuckTimer = 0f;
                            CancelMovement();
                            return;
                        }
                    }
                    else
                    {
                        _navStuckTimer = 0f;
                        _approachStuckTimer = 0f;
                    }
                }
                else
                {
                    _navStuckTimer = 0f;
                    _approachStuckTimer = 0f;
                }

                // wingLocomotion marks the Nasrun and avatar-wing states, and those states skip
                // footstep sounds.
                bool wingLocomotion = false;
                if (wm.CompanionCtrl != null && wm.CompanionCtrl.IsMounted)
                {
                    Assembler?.PlayActionState(
                        Stats.IsWalkMode ? "ride_walk" : "ride_run",
                        0,
                        forceRestart: true);
                    Assembler?.SyncNasrunRunVfx(false);
                }
                else if (Stats.IsNasrunAwakened && !Stats.IsWalkMode)
                {
                    wingLocomotion = true;
                    Assembler?.PlayActionState("nasrun_run",
                        Stats.CharData.weaponId,
                        forceRestart: true);
                    Assembler?.SyncNasrunRunVfx(true);
                }
                else if (!Stats.IsWalkMode
                    && Assembler != null
                    && Assembler.HasAnimatedAvatarWings)
                {
                    wingLocomotion = true;
                    Assembler.PlayActionState("avatar_fly",
                        Stats.CharData.weaponId,
                        forceRestart: true);
                    Assembler.SyncNasrunRunVfx(false);
                }
                else
                {
                    string locoState = Stats.IsWalkMode ? "walk" : "run";
                    // The clip's own speed from the Assembler is used when it is above 2, with
                    // 10.88 for walking and 34 for running as defaults. The playback scale is
                    // speed divided by that value, clamped to 0.6..1.65. Example: speed 40 running
                    // on the default gives about 1.18, and speed 80 is capped at 1.65.
                    float locoWalk = Assembler != null && Assembler.CurrentLocomotionWalkSpeed > 2f
                        ? Assembler.CurrentLocomotionWalkSpeed
                        : (Stats.IsWalkMode ? 10.88f : 34f);
                    Assembler?.PlayActionState(locoState,
                        Stats.CharData.weaponId,
                        forceRestart: true);
                    float speedScale = Mathf.Clamp(speed / locoWalk, 0.6f, 1.65f);
                    Assembler?.SetLocomotionSpeedScale(speedScale);
                    Assembler?.SyncNasrunRunVfx(false);
                }
                // Wing locomotion is switched on whenever not in walk mode, including while
                // mounted, even though footsteps are chosen by wingLocomotion.
                Assembler?.SyncAvatarWingLocomotion(!Stats.IsWalkMode);
                if (!wingLocomotion)
                    UpdateLocomotionFootsteps(wm, city, nextPos, movedDist);
                else
                    ResetFootstepTracking();
                // The position and yaw are saved into CharData on every moving frame, and
                // hasWorldPos marks that a world position is stored.
                Stats.CharData.posX = nextPos.x;
                Stats.CharData.posY = nextPos.y;
                Stats.CharData.posZ = nextPos.z;
                Stats.CharData.yawDeg = transform.eulerAngles.y;
                Stats.CharData.hasWorldPos = true;
            }
            else
            {
                // While idle and not mounted, the height is checked every 0.25 s and only ever
                // raised. A walkable step counts if it is 0.04 to 14 above. Terrain counts if it
                // is a finite value under 50000, more than 0.05 and at most 80 above. The higher
                // of the two is used. Example: y=10 with a step at 12 and terrain at 11 gives 12.
                if (Time.time >= _idleGroundSettleAt && wm != null)
                {
                    if (wm.CompanionCtrl == null || !wm.CompanionCtrl.IsMounted)
                    {
                        _idleGroundSettleAt = Time.time + 0.25f;
                        float idleY = transform.position.y;
                        float idleTerrain = RensarenWorldManager.SampleTerrainY(transform.position, idleY);
                        bool hasTerrain = !float.IsNaN(idleTerrain) && Mathf.Abs(idleTerrain) < 50000f;
                        float newIdleY = idleY;
                        if (wm.TrySampleWalkableStep(transform.position, transform.position,
                                out float snapY, out bool onBridge))
                        {
                            float rise = snapY - idleY;
                            if (rise > 0.04f && rise <= 14f)
                                newIdleY = snapY;
                        }
                        if (hasTerrain && idleY < idleTerrain - 0.05f && idleTerrain - idleY <= 80f)
                            newIdleY = Mathf.Max(newIdleY, idleTerrain);
                        if (newIdleY > idleY + 0.04f)
                        {
                            Vector3 idlePos = transform.position;
                            idlePos.y = newIdleY;
                            transform.position = idlePos;
                        }
                    }
                }
                ResetFootstepTracking();
                Assembler?.SyncAvatarWingLocomotion(false);
                Assembler?.SyncNasrunRunVfx(false);
                // While idle but still attacking, the player turns toward a live target at up to
                // 720 degrees per second. Within about 0.2 units, facing is left alone.
                if (Combat != null && Combat.IsNormalAttacking && Combat.NormalAttackTarget != null && !Combat.NormalAttackTarget.IsDead)
                {
                    Vector3 look = Combat.NormalAttackTarget.transform.position - transform.position;
                    look.y = 0f;
                    if (look.sqrMagnitude > 0.04f)
                        transform.rotation = Quaternion.RotateTowards(transform.rotation, LookRotationVisual(look.normalized), 720f * dt);
                }

                // Flinch, casting, attacking and one-shot clips keep playing; the idle pose only
                // takes over once they end.
                if (Time.time < _hitFlinchUntil
                    || (Combat != null && (Combat.IsCasting || Combat.IsNormalAttacking))
                    || (Assembler != null && Assembler.IsPlayingOneShotClip))
                    return;

                if (wm.CompanionCtrl != null && wm.CompanionCtrl.IsMounted)
                {
                    Assembler?.PlayActionState("ride_idle", 0, forceRestart: true);
                    return;
                }

                // Sitting beats battle stance. Battle stance comes from the combat stance or a
                // live auto-attack target, and Nasrun idle comes before plain idle.
                bool inBattleStance = !Stats.IsSitting
                    && ((Combat != null && Combat.IsInCombatStance)
                        || (_autoAttackTarget != null && !_autoAttackTarget.IsDead));
                string idleStateName = Stats.IsSitting
                    ? "sit"
                    : inBattleStance
                        ? "battle_idle"
                        : Stats.IsNasrunAwakened
                            ? "nasrun_idle"
                            : "idle";
                Assembler?.PlayActionState(idleStateName,
                    Stats.CharData.weaponId,
                    forceRestart: true);
            }
        }

        /// <summary>
        /// Clearing these makes the next locomotion frame only record a new baseline, so stopping
        /// and starting again doesn't fire a step at once.
        /// </summary>
        private void ResetFootstepTracking()
        {
            _footstepDistAccum = 0f;
            _lastFootstepClip = "";
            _lastLocomotionNormTime = 0f;
        }

        /// <summary>
        /// With a locomotion clip available, a new clip name or a normalized time that went
        /// backwards only resets the baseline. Otherwise a step fires each time the cycle passes
        /// 0.38 or 0.80. Example: going from 1.30 to 1.42 moves floor(t-0.38) from 0 to 1, so a
        /// step fires.
        /// </summary>
        private void UpdateLocomotionFootsteps(RensarenWorldManager wm, RensarenCityDef city, Vector3 worldPos, float movedDist)
        {
            bool fire = false;
            if (Assembler != null && Assembler.TryGetLocomotionCycle(
                    out string clipName, out float normTime, out _))
            {
                if (!string.Equals(_lastFootstepClip, clipName, StringComparison.Ordinal)
                    || normTime < _lastLocomotionNormTime)
                {
                    _lastFootstepClip = clipName;
                    _lastLocomotionNormTime = normTime;
                }
                else
                {
                    if (Mathf.FloorToInt(normTime - 0.38f) > Mathf.FloorToInt(_lastLocomotionNormTime - 0.38f)
                        || Mathf.FloorToInt(normTime - 0.80f) > Mathf.FloorToInt(_lastLocomotionNormTime - 0.80f))
                        fire = true;
                    _lastLocomotionNormTime = normTime;
                }
            }
            else
            {
                // Without clip timing, steps fire every 8.5 units walking or 12.5 running. The
                // counter then resets to zero and any extra distance is dropped.
                _footstepDistAccum += movedDist;
                float stepDist = Stats.IsWalkMode ? 8.5f : 12.5f;
                if (_footstepDistAccum >= stepDist)
                {
                    _footstepDistAccum = 0f;
                    fire = true;
                }
            }

            if (!fire || wm == null) return;

            // Steps use the stone sound inside a city safe zone and the dirt sound elsewhere,
            // including when there is no city. The last argument is 0.72 when walking and 0.88
            // when running.
            bool safe = city != null && RensarenWorldDatabase.IsInsideSafeZone(city, worldPos);
            string surface = safe ? "STONE" : "DIRT";
            RensarenAudioManager.Instance?.PlayFootstep(Stats.IsWalkMode, surface, Stats.IsWalkMode ? 0.72f : 0.88f);
        }
    }
}

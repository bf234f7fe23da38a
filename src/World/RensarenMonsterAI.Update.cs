/*
 * Runs one frame of a monster's behaviour. Allied job NPCs only escort the player. Other job NPCs
 * despawn once their conditions fail, and idle mobs far from the player skip the frame. After
 * that, debuff and status timers tick, and a hard status effect (freeze, stone, stun, sleep,
 * knockdown, fear, charm) may take over and end the frame. Otherwise one of three branches runs:
 * walking back to _homePos, chasing and attacking _chaseTarget, or patrolling and scanning for the
 * player. Movement steps go through TryMoveMobWithWallSlide, then write transform.position and
 * face the step actually taken. GetPreferredEngageRange sets the distance where chasing turns into
 * attacking, PickNextDataSkill rotates data skills with per-skill cooldowns, and
 * IsGroundAnchoredMobEfp classifies effect paths by substring.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.InputSystem;
using RENSAREN.Core;
using RENSAREN.World;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenMonsterAI : MonoBehaviour
    {
        /// <summary>
        /// Each early return below ends the whole frame for this mob, so later steps such as the
        /// cooldown tick, status visuals or the aggro scan are skipped in that case.
        /// </summary>
        private void Update()
        {
            // A dead mob runs no AI at all, including its cooldown and debuff timers.
            if (IsDead) return;
            RensarenWorldManager wm = RensarenWorldManager.Instance;
            
            // NPC đồng minh đi săn: chỉ hồi cooldown và hộ tống player
            if (IsAlliedJobNpc)
            {
                // For allied NPCs only the attack cooldown ticks here; debuffs, status effects and
                // the chase and patrol logic below never run for them.
                _atkCooldown = Mathf.Max(0f, _atkCooldown - Time.deltaTime);
                UpdateAlliedHunterEscort(wm, Time.deltaTime);
                return;
            }

            // Job NPCs are removed when the player is in a safe zone, when the job-suit check
            // fails, or when the player is more than 430 away. Lifetime expiry alone is not
            // enough: the NPC must also be more than 95 from the player, so an expired NPC next to
            // the player stays until the player moves away.
            if (JobNpcRole > 0 && wm?.PlayerCtrl != null)
            {
                Vector3 playerPos = wm.PlayerCtrl.transform.position;
                bool inSafeZone = wm.CurrentCity != null &&
                                  RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, playerPos);
                bool tradeSuit = wm.Stats?.CharData != null &&
                                 RensarenJobTradeSystem.IsWearingJobSuit(wm.Stats.CharData, RensarenJobTradeSystem.JobNone);
                // This is a full 3D distance, so height difference counts toward the 95 and 430
                // limits.
                float dist = Vector3.Distance(transform.position, playerPos);
                bool expired = Time.time - _jobNpcSpawnTime > _jobNpcMaxLifeSec && dist > 95f;
                if (inSafeZone || !tradeSuit || dist > 430f || expired)
                {
                    DespawnJobNpcInSmoke();
                    return;
                }

                // While a job NPC chases and has drifted more than 160 from home, home is moved to
                // its current spot. The 220/290 leash and the return walk then measure from this
                // recent point instead of the original spawn.
                if (_chaseTarget != null && Vector3.Distance(_homePos, transform.position) > 160f)
                    _homePos = transform.position;
            }

            // Quái tạo muộn không được treo lơ lửng khi mới đặt vào scene.
            // Chỉ nâng lên khi có nền đi được thật ngay phía trên vị trí hiện tại.
            if (!_checkedInitialGroundLift)
            {
                // The flag is set before sampling, so the lift is attempted only once even when no
                // ground is found.
                _checkedInitialGroundLift = true;
                // The lift happens only when the sampled walkable ground is more than 0.5 and at
                // most 14 above the mob. For a mob at y=10, ground at 18 lifts it by 8, ground at
                // 10.3 leaves it, and ground at 30 (20 higher) also leaves it.
                if (RensarenWorldManager.TrySampleEntityWalkableGroundY(
                        transform.position, transform.position.y, out float spawnGroundY, 14f, 18f) &&
                    spawnGroundY > transform.position.y + 0.5f &&
                    spawnGroundY - transform.position.y <= 14f)
                {
                    Vector3 liftedPos = transform.position;
                    liftedPos.y = spawnGroundY;
                    transform.position = liftedPos;
                    if (JobNpcRole > 0)
                    {
                        // A job NPC's home follows the lift, so returning later walks to the
                        // lifted spot rather than the buried one.
                        _homePos = liftedPos;
                    }

                    // The last safe position is kept in step with the teleport.
                    _lastSafeMobPos = liftedPos;
                }
            }

            // Quái thường đang rảnh và ở quá xa player (680) thì bỏ qua cập nhật.
            if (!IsUniqueBoss && _chaseTarget == null && _lastAttacker == null)
            {
                // Only the horizontal distance is compared, squared to avoid a square root.
                // Bosses, chasing mobs and mobs with a recorded attacker always update. Skipped
                // mobs also stop ticking their cooldown and status timers while far away.
                if (wm?.PlayerCtrl != null)
                {
                    Vector3 delta = wm.PlayerCtrl.transform.position - transform.position;
                    float distSq = delta.x * delta.x + delta.z * delta.z;
                    if (distSq > 462400f) // 680^2
                        return;
                }
            }

            float dt = Time.deltaTime;
            _atkCooldown = Mathf.Max(0f, _atkCooldown - dt);
            
            // 1. Quản lý Debuff Timers
            if (_debuffTimers.Count > 0)
            {
                // Keys are copied into the reused scratch list first, because removing or
                // assigning dictionary entries while enumerating its Keys would throw.
                _debuffKeyScratch.Clear();
                foreach (var key in _debuffTimers.Keys)
                    _debuffKeyScratch.Add(key);
                for (int i = 0; i < _debuffKeyScratch.Count; i++)
                {
                    string key = _debuffKeyScratch[i];
                    float remaining = _debuffTimers[key] - dt;
                    if (remaining <= 0f)
                    {
                        // An expired debuff is removed from all three dictionaries together, so
                        // they always share the same keys.
                        _debuffTimers.Remove(key);
                        _debuffMaxTimers.Remove(key);
                        _debuffMagnitudes.Remove(key);
                    }
                    else
                    {
                        _debuffTimers[key] = remaining;
                    }
                }
            }

            // 2. Trạng thái chi phối cục bộ (Stun, Root, DOT...)
            if (_statusTimer > 0f)
            {
                // The status timer counts down before the DOT check, so a DOT can still tick on
                // the frame its status ends.
                _statusTimer -= dt;
                
                // Xử lý DOT (burn / combust / poison / bleed / disease)
                if (_statusEffect == "burn" || _statusEffect == "combust" || _statusEffect == "poison" || _statusEffect == "bleed" || _statusEffect == "disease")
                {
                    // A DOT deals one tick per second. The timer is reset to exactly 1.0, so any
                    // overshoot past zero is dropped.
                    _dotTimer -= dt;
                    if (_dotTimer <= 0f)
                    {
                        _dotTimer = 1.0f;
                        // Without a stored DOT value, the damage is maxHp / 26 in integer division
                        // with a floor of 4. For example, maxHp 2600 gives 100 and maxHp 52 gives
                        // 2, which is raised to 4.
                        int dmg = _statusDotDmg > 0 ? _statusDotDmg : Mathf.Max(4, Def.maxHp / 26);
                        CurrentHp = Mathf.Max(0, CurrentHp - dmg);
                        // Poison ticks show green, bleed ticks red, and every other DOT orange.
                        Color col = _statusEffect == "poison" ? new Color(0.45f, 0.95f, 0.35f) :
                                    _statusEffect == "bleed"  ? new Color(0.95f, 0.25f, 0.30f) :
                                    new Color(1.0f, 0.52f, 0.20f);
                        RensarenVfxPlayer.SpawnPk2HitCount(transform.position, dmg, RensarenVfxPlayer.RensarenHitCountKind.DotTick, col);
                        
                        // A DOT kill starts the death coroutine and ends the frame immediately.
                        if (CurrentHp <= 0)
                        {
                            StartCoroutine(CoDieAndRespawn());
                            return;
                        }
                    }
                }
                
                if (_statusTimer <= 0f)
                {
                    // Which effect ended is captured first, because _statusEffect is cleared on
                    // the next lines.
                    bool wasKd = _statusEffect == "knockdown";
                    bool wasStoneOrFreeze = _statusEffect == "freeze" || _statusEffect == "stone";
                    _statusEffect = "";
                    _statusDotDmg = 0;
                    // Every status ends with a cleared DOT value and knockdown entry timer,
                    // whatever the effect was.
                    _kdEnterTimer = 0f;
                    if (wasStoneOrFreeze)
                        SetAnimFrozen(false);
                    // Only a knockdown ending plays the one-shot stand-up animation.
                    if (wasKd)
                        PlayAnim("downup", false); // Stand back up from knockdown
                }
            }

            // Cập nhật hiệu ứng hiển thị trạng thái.
            UpdateMonsterStatusVisualOverlay(dt);

            // NẾU ĐỐI TƯỢNG ĐANG BỊ DEBUFF CỨNG, KHÔNG THỰC HIỆN CÁC THAO TÁC DI CHUYỂN/TẤN CÔNG AI KHÁC
            if (_statusEffect == "freeze" || _statusEffect == "stone")
            {
                // Freeze and stone hold the animation still and stop all movement and attacks for
                // the frame.
                AiState = RensarenMonsterState.Controlled;
                SetAnimFrozen(true);
                return;
            }
            else if (_animFrozen)
            {
                // This resumes animation when _animFrozen is still set but the current effect is
                // no longer freeze or stone.
                SetAnimFrozen(false);
            }

            // Stun and sleep keep the mob standing in place with no movement or attack.
            if (_statusEffect == "stun" || _statusEffect == "sleep")
            {
                AiState = RensarenMonsterState.Controlled;
                PlayAnim("stand", true);
                return;
            }
            if (_statusEffect == "knockdown")
            {
                AiState = RensarenMonsterState.Controlled;
                // While _kdEnterTimer is positive, the mob waits for the down animation. After
                // that it loops "downwait" until the status timer ends.
                if (_kdEnterTimer > 0f)
                {
                    _kdEnterTimer -= dt;
                    return; // "downup" anim is playing — wait for it to finish before holding "downwait"
                }
                PlayAnim("downwait", true); // Stay on ground
                return;
            }

            // TRẠNG THÁI FEAR: BỎ CHẠY TỨ TÁN
            if (_statusEffect == "fear")
            {
                // Fear only acts when the player controller exists; otherwise the mob falls
                // through to the normal AI with the fear status still set.
                if (wm?.PlayerCtrl != null)
                {
                    AiState = RensarenMonsterState.Controlled;
                    if (IsStationary)
                    {
                        PlayAnim("stand", true);
                        return;
                    }
                    // The flee direction points horizontally away from the player. If the mob is
                    // almost on top of the player (squared length 0.01 or less), it does not move
                    // but still ends the frame.
                    Vector3 fleeDir = transform.position - wm.PlayerCtrl.transform.position;
                    fleeDir.y = 0f;
                    if (fleeDir.sqrMagnitude > 0.01f)
                    {
                        // Flee speed is 55% of runSpeed when runSpeed is above 5, otherwise 22,
                        // clamped to 14..28. For example, runSpeed 40 gives 22, runSpeed 60 gives
                        // 33 clamped to 28, and runSpeed 4 gives 22.
                        float fleeSpeed = Mathf.Clamp(Def.runSpeed > 5f ? Def.runSpeed * 0.55f : 22f, 14f, 28f);
                        _humanoidMoveSpeed = fleeSpeed;
                        if (TryMoveMobWithWallSlide(wm, fleeDir.normalized * (fleeSpeed * dt), false, out Vector3 fleePos, out _))
                        {
                            Vector3 fleeActual = fleePos - transform.position;
                            transform.position = fleePos;
                            // The mob faces its actual step when that step is longer than 0.02
                            // (the square root of 0.0004). Otherwise it faces the intended
                            // direction, so a blocked or sliding mob still turns sensibly.
                            SmoothFaceDirection(fleeActual.sqrMagnitude > 0.0004f ? fleeActual : fleeDir, dt);
                            PlayAnim("run", true);
                        }
                        else
                        {
                            PlayAnim("stand", true);
                        }
                    }
                    return;
                }
            }

            // TRẠNG THÁI CHARM: TẤN CÔNG LẪN NHAU
            if (_statusEffect == "charm")
            {
                // A charmed mob targets the nearest other living mob strictly closer than 90. If
                // none is found, it falls through to its normal behaviour.
                if (wm?.ActiveMobs != null)
                {
                    RensarenMonsterAI nearbyEnemy = null;
                    float nearestEnemyDist = 90f;
                    for (int i = 0; i < wm.ActiveMobs.Count; i++)
                    {
                        RensarenMonsterAI other = wm.ActiveMobs[i];
                        if (other == null || other == this || other.IsDead) continue;
                        float d = Vector3.Distance(transform.position, other.transform.position);
                        if (d < nearestEnemyDist)
                        {
                            nearestEnemyDist = d;
                            nearbyEnemy = other;
                        }
                    }

                    if (nearbyEnemy != null)
                    {
                        Vector3 charmDir = nearbyEnemy.transform.position - transform.position;
                        charmDir.y = 0f;
                        // Farther than 16 horizontally, the mob runs toward the target at a fixed
                        // 26. Within 16, it attacks instead.
                        if (charmDir.magnitude > 16f)
                        {
                            _humanoidMoveSpeed = 26f;
                            if (TryMoveMobWithWallSlide(wm, charmDir.normalized * (26f * dt), false, out Vector3 charmPos, out _))
                            {
                                Vector3 charmActual = charmPos - transform.position;
                                transform.position = charmPos;
                                SmoothFaceDirection(charmActual.sqrMagnitude > 0.0004f ? charmActual : charmDir, dt);
                                PlayAnim("run", true);
                            }
                            else
                            {
                                PlayAnim("stand", true);
                            }
                        }
                        else
                        {
                            SmoothFaceDirection(charmDir, dt);
                            if (_atkCooldown <= 0f)
                            {
                                // A charmed hit uses a fixed 1.6 s cooldown and the integer
                                // average of minAtk and maxAtk, at least 5. For example, minAtk 20
                                // and maxAtk 31 give 51 / 2 = 25.
                                _atkCooldown = 1.6f;
                                PlayAnim("attack", false);
                                nearbyEnemy.TakeDamage(Mathf.Max(5, (Def.minAtk + Def.maxAtk) / 2), false, transform);
                            }
                        }
                        return;
                    }
                }
            }

            // Slow effects (frostbite, slow, dull) halve the speed, and an active speed buff
            // multiplies it further. The modifier is applied only to chase and patrol speeds; the
            // return, flee and charm speeds ignore it.
            float moveModifier = _statusEffect == "freeze" ? 0.15f : (_statusEffect == "frostbite" || _statusEffect == "slow" || _statusEffect == "dull" ? 0.5f : 1f);
            if (Time.time < _mobSpdBuffUntil)
                moveModifier *= _mobSpdBuffMult;
                
            // A rooted or stationary mob never steps toward its target, but it can still attack
            // once the target is inside engage range.
            bool isRooted = _statusEffect == "root" || IsStationary;

            if (_isReturning)
            {
                // Returning takes priority over chasing and over the idle aggro scan, so a
                // returning mob ignores the player until it is home.
                AiState = RensarenMonsterState.Returning;
                Vector3 returnDir = _homePos - transform.position;
                returnDir.y = 0f;
                float returnDist = returnDir.magnitude;

                // Within 6.5 horizontally, the mob snaps home and fully resets: HP, the boss
                // summon wave index and all debuffs are restored or cleared, and a new patrol
                // point is chosen.
                if (returnDist <= 6.5f)
                {
                    transform.position = _homePos;
                    _lastSafeMobPos = _homePos;
                    _isReturning = false;
                    CurrentHp = EffectiveMaxHp; // Restore HP on reset
                    _bossSummonWaveIdx = 0;     // Reset intro spawn wave tracking
                    _debuffTimers.Clear();      // Clear all debuffs
                    _debuffMaxTimers.Clear();
                    _debuffMagnitudes.Clear();
                    AiState = RensarenMonsterState.Idle;
                    PlayAnim("stand", true);
                    PickNewPatrolPoint(); // Pick new patrol point for wandering
                }
                else
                {
                    // Return speed is 78% of runSpeed when runSpeed is above 5, otherwise 34,
                    // clamped to 24..64 (runSpeed 50 gives 39). The step is capped at the
                    // remaining distance, so the mob never overshoots home.
                    float returnSpeed = Mathf.Clamp(Def.runSpeed > 5f ? Def.runSpeed * 0.78f : 34f, 24f, 64f);
                    _humanoidMoveSpeed = returnSpeed;
                    if (TryMoveMobWithWallSlide(wm, returnDir.normalized * Mathf.Min(returnDist, returnSpeed * dt), true, out Vector3 returnPos, out _))
                    {
                        Vector3 returnActual = returnPos - transform.position;
                        transform.position = returnPos;
                        SmoothFaceDirection(returnActual.sqrMagnitude > 0.0004f ? returnActual : returnDir, dt);
                        PlayAnim("run", true);
                    }
                    else
                    {
                        // If the move is rejected, the mob teleports home and refills HP. Unlike
                        // arrival, this path leaves debuffs, the summon wave index and the patrol
                        // point as they are.
                        transform.position = _homePos;
                        _lastSafeMobPos = _homePos;
                        _isReturning = false;
                        CurrentHp = EffectiveMaxHp;
                        AiState = RensarenMonsterState.Idle;
                        PlayAnim("stand", true);
                    }
                }
            }
            else if (_chaseTarget != null)
            {
                // The chase is dropped when any of these holds: player stats are missing or the
                // player is dead, the target or the mob stands in a safe zone, the player is
                // revive-untouchable, the mob is a role-1 NPC facing a 1-star safe trader, or the
                // mob is beyond its leash from home (290 for unique bosses, 220 otherwise).
                bool targetInSafeZone = wm?.CurrentCity != null &&
                    RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, _chaseTarget.position);
                bool mobInSafeZone = wm?.CurrentCity != null &&
                    RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, transform.position);
                bool traderImmune = wm != null &&
                                    (wm.IsReviveUntouchable ||
                                     (JobNpcRole == 1 && wm.Stats?.CharData != null &&
                                      RensarenJobTradeSystem.Is1StarSafeTrader(wm.Stats.CharData)));
                float maxLeash = IsUniqueBoss ? 290f : 220f;
                if ((wm == null || wm.Stats == null || wm.Stats.IsDead) ||
                    targetInSafeZone || mobInSafeZone || traderImmune ||
                    Vector3.Distance(transform.position, _homePos) > maxLeash)
                {
                    // A mob that ends up inside a safe zone is placed straight at home instead of
                    // walking out.
                    if (mobInSafeZone)
                    {
                        transform.position = _homePos;
                        _lastSafeMobPos = _homePos;
                    }
                    EnterReturningState();
                    return;
                }

                Vector3 toTarget = _chaseTarget.position - transform.position;
                toTarget.y = 0f;
                float dist = toTarget.magnitude;
                float engageRange = GetPreferredEngageRange();

                if (dist > engageRange && !isRooted)
                {
                    AiState = RensarenMonsterState.Chase;
                    // Chase speed for mobs with a humanoid assembler is 60% of runSpeed (or 36),
                    // clamped to 26..56; for others it is 52% (or 22), clamped to 16..46. The
                    // modifier is applied after the clamp, so non-humanoid runSpeed 60 gives 31.2,
                    // and 15.6 when slowed.
                    float speed = (_humanoidAsm != null)
                        ? Mathf.Clamp(Def.runSpeed > 5f ? Def.runSpeed * 0.60f : 36f, 26f, 56f) * moveModifier
                        : Mathf.Clamp(Def.runSpeed > 5f ? Def.runSpeed * 0.52f : 22f, 16f, 46f) * moveModifier;
                    _humanoidMoveSpeed = speed;
                    _mobMoveSpeed = speed;

                    // Anti-stuck: detect when mob lost ground progress for a couple of seconds
                    if (_chaseProgressCheckAt <= 0f)
                    {
                        _chaseProgressPos = transform.position;
                        _chaseProgressCheckAt = Time.time + 0.55f;
                    }
                    else if (Time.time >= _chaseProgressCheckAt)
                    {
                        float progressed = Vector2.Distance(
                            new Vector2(transform.position.x, transform.position.z),
                            new Vector2(_chaseProgressPos.x, _chaseProgressPos.z));
                        _chaseProgressPos = transform.position;
                        _chaseProgressCheckAt = Time.time + 0.55f;
                        // Less than 2.4 of horizontal progress in a sample counts as stuck.
                        // Starting from zero, the second stuck sample reaches 1.1 and flips the
                        // steering side, and the side keeps flipping on each stuck sample after
                        // that. Seven stuck samples in a row (3.85) pass 3.8 and send the mob
                        // home. Each good sample removes 0.55, down to zero.
                        if (progressed < 2.4f)
                        {
                            _chaseStuckTime += 0.55f;
                            if (_chaseStuckTime >= 1.1f)
                                _chaseSteerSign = -_chaseSteerSign; // flip side every ~1.1s
                            _chaseBypassUntil = Time.time + 1.15f;
                            // Long stuck: bail out to homePos instead of looping forever
                            if (_chaseStuckTime >= 3.8f)
                            {
                                EnterReturningState();
                                return;
                            }
                        }
                        else
                        {
                            _chaseStuckTime = Mathf.Max(0f, _chaseStuckTime - 0.55f);
                        }
                    }

                    // During a bypass window, the chase direction is turned 80 degrees around the
                    // vertical axis, to the side given by _chaseSteerSign, to steer around
                    // obstacles.
                    Vector3 chaseDir = toTarget.normalized;
                    if (Time.time < _chaseBypassUntil)
                    {
                        Quaternion yaw = Quaternion.Euler(0f, _chaseSteerSign * 80f, 0f);
                        chaseDir = yaw * chaseDir;
                    }

                    // The separation push is added to the step as is, not scaled by speed.
                    Vector3 mobPush = ComputeMobSeparationPush(wm, dt);
                    Vector3 desiredStep = chaseDir * (speed * dt) + mobPush;
                    Vector3 predictedPos = transform.position + desiredStep;
                    // The safe-zone test uses the intended step, before wall sliding. A mob about
                    // to enter a safe zone gives up instead.
                    if (wm.CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, predictedPos))
                    {
                        EnterReturningState();
                        return;
                    }

                    // A successful move that touched a wall starts a short 0.45 s bypass, unless a
                    // longer one is already running.
                    if (TryMoveMobWithWallSlide(wm, desiredStep, false, out Vector3 chasePos, out bool hitWall))
                    {
                        Vector3 chaseActual = chasePos - transform.position;
                        transform.position = chasePos;
                        SmoothFaceDirection(chaseActual.sqrMagnitude > 0.0004f ? chaseActual : chaseDir, dt);
                        PlayAnim("run", true);
                        if (hitWall && Time.time >= _chaseBypassUntil)
                            _chaseBypassUntil = Time.time + 0.45f;
                    }
                    else
                    {
                        // A fully rejected move adds the frame time to the same stuck counter,
                        // flips the steering side and starts a 0.9 s bypass. Once the counter
                        // reaches 3.2, the mob returns home.
                        _chaseStuckTime += dt;
                        _chaseSteerSign = -_chaseSteerSign;
                        _chaseBypassUntil = Time.time + 0.9f;
                        SmoothFaceDirection(toTarget, dt);
                        PlayAnim("stand", true);
                        if (_chaseStuckTime >= 3.2f)
                        {
                            EnterReturningState();
                            return;
                        }
                    }

                    // Boss Uruchi: cast a skill while still closing in
                    if (IsUruchiBoss && dist <= 120f && _atkCooldown <= 0f)
                    {
                        // This boss has already moved this frame. Within 120 and off cooldown, it
                        // calls the boss skill attack with 2 and ends the frame, so no melee
                        // follows.
                        ExecuteUniqueBossSkillAttack(wm, 2);
                        return;
                    }
                }
                else if (dist > engageRange && isRooted)
                {
                    // A rooted mob out of range only turns to face the target; it neither moves
                    // nor attacks.
                    AiState = RensarenMonsterState.Controlled;
                    SmoothFaceDirection(toTarget, dt);
                    PlayAnim("stand", true);
                }
                else
                {
                    // Reaching engage range clears the stuck counter and any bypass, so the next
                    // chase starts fresh.
                    AiState = RensarenMonsterState.Attack;
                    _chaseStuckTime = 0f;
                    _chaseBypassUntil = 0f;
                    if (!isRooted)
                    {
                        // In range, 75% of the separation push is still applied, so mobs crowding
                        // one target spread out while attacking.
                        Vector3 halfPush = ComputeMobSeparationPush(wm, dt);
                        if (halfPush.sqrMagnitude > 0.0001f &&
                            TryMoveMobWithWallSlide(wm, halfPush * 0.75f, false, out Vector3 adjusted, out _))
                        {
                            transform.position = adjusted;
                        }
                    }
                    SmoothFaceDirection(toTarget, dt);
                    PlayAnim("stand", true);

                    // Attack priority: classic-seven bosses use the boss skill attack with -1,
                    // mobs with data skills use the data-driven attack, and all others fall back
                    // to the plain melee below. The first two paths do not set _atkCooldown here.
                    if (_atkCooldown <= 0f)
                    {
                        if (IsClassicSevenBoss)
                        {
                            ExecuteUniqueBossSkillAttack(wm, -1);
                            return;
                        }
                        // Data-driven skill attack
                        if (Def.skills != null && Def.skills.Length > 0)
                        {
                            ExecuteDataDrivenSkillAttack(wm, dist);
                            return;
                        }
                        // A plain melee hit waits 2.8 s under freeze, frostbite, slow or dull, and
                        // 2.0 s otherwise.
                        _atkCooldown = _statusEffect == "freeze" || _statusEffect == "frostbite" || _statusEffect == "slow" || _statusEffect == "dull" ? 2.8f : 2.0f;
                        PlayAnim("attack", false);

                        // The extra miss roll runs after the cooldown and animation are committed,
                        // so a miss still costs the full attack cycle and never reaches
                        // TakeDamage.
                        if (ExtraMissChance > 0f && UnityEngine.Random.value < ExtraMissChance)
                        {
                            RensarenVfxPlayer.SpawnPk2HitCount(_chaseTarget.position,
                                0, RensarenVfxPlayer.RensarenHitCountKind.MissPlayer);
                            return;
                        }
                        // The rolled attack is scaled by OutgoingDamageMult and rounded to the
                        // nearest integer; for example, 100 at 1.25 gives 125.
                        int atkToUse   = Mathf.RoundToInt(UnityEngine.Random.Range(EffectiveMinAtk, EffectiveMaxAtk + 1) * OutgoingDamageMult);
                        // The hit rate passed on is reduced by HitRatePenalty and never drops
                        // below 0.
                        int hitRateP = Mathf.Max(0, Def.hitRate - HitRatePenalty);

                        // The player stats return the damage actually applied and a result string,
                        // and every branch below switches on that string.
                        int applied = wm.Stats.TakeDamage(atkToUse, false, hitRateP, out string resultType, this);

                        // An "untouchable" result only shows text. It skips the combat stance, the
                        // return-cast cancel and the death check.
                        if (resultType == "untouchable")
                        {
                            RensarenVfxPlayer.SpawnFloatingDamage(_chaseTarget.position + Vector3.up * 13f, "Bất khả xâm phạm", new Color(0.55f, 0.92f, 1f));
                        }
                        else
                        {
                            // Any strike that actually reaches the player drops him into combat stance.
                            wm.Combat?.TouchCombatStance(4.5f);
                            RensarenSavedCharacter myChar = wm.Stats.CharData;
                            if (resultType == "wall_absorb")
                            {
                                // A wall absorb shows how much the wall took, instead of a hit
                                // number.
                                RensarenVfxPlayer.SpawnFloatingDamage(_chaseTarget.position + Vector3.up * 12f, $"Tường đỡ -{applied}", new Color(0.40f, 0.88f, 1.0f));
                            }
                            else if (resultType == "miss")
                            {
                                RensarenVfxPlayer.SpawnPk2HitCount(_chaseTarget.position,
                                    0, RensarenVfxPlayer.RensarenHitCountKind.MissPlayer);
                                if (myChar != null)
                                    RensarenAudioManager.Instance?.PlayCharVoice(myChar.charRefId, myChar.race, myChar.gender, "avoid", false, 0.72f);
                            }
                            else if (resultType == "block")
                            {
                                RensarenVfxPlayer.SpawnPk2HitCount(_chaseTarget.position,
                                    0, RensarenVfxPlayer.RensarenHitCountKind.BlockPlayer);
                                // Guard buffs are recognised either by overlap slot or by buff
                                // family name; spear and sword guards are checked separately.
                                bool shieldSwordGuard = wm.Stats.ActiveBuffs != null &&
                                    wm.Stats.ActiveBuffs.Exists(b => b.overlapSlot == 79 || b.overlapSlot == 80 ||
                                        b.buffFamily == "SKILL_CH_SWORD_SHIELD_DEF" ||
                                        b.buffFamily == "SKILL_CH_SWORD_SHIELD_BLK" ||
                                        b.buffFamily == "SKILL_CH_SWORD_SHIELD");
                                bool shieldSpearGuard = wm.Stats.ActiveBuffs != null &&
                                    wm.Stats.ActiveBuffs.Exists(b => b.overlapSlot == 81 || b.overlapSlot == 82 ||
                                        b.buffFamily == "SKILL_CH_SPEAR_SPIN");
                                // Sound order: a spear guard with no shield (shieldId 0 or below)
                                // plays the spear sound first. Otherwise a sword guard plays the
                                // sword sound, a remaining spear guard plays the spear sound, and
                                // with no guard buff the plain shield block sound plays.
                                if (shieldSpearGuard && (myChar == null || myChar.shieldId <= 0))
                                    RensarenAudioManager.Instance?.PlaySfx("csk_spear_shield.wav", 0.92f);
                                else if (shieldSwordGuard)
                                    RensarenAudioManager.Instance?.PlaySfx("csk_sword_shield.wav", 0.92f);
                                else if (shieldSpearGuard)
                                    RensarenAudioManager.Instance?.PlaySfx("csk_spear_shield.wav", 0.92f);
                                else
                                    RensarenAudioManager.Instance?.PlayShieldBlock();
                                if (myChar != null)
                                {
                                    // The block action is skipped while the combat controller
                                    // reports a cast in progress.
                                    if (wm.Combat == null || !wm.Combat.IsCasting)
                                        wm.PlayerCtrl?.Assembler?.PlaySkillAction("default", 22, myChar.weaponId, false);
                                    RensarenAudioManager.Instance?.PlayCharVoice(myChar.charRefId, myChar.race, myChar.gender, "avoid", false, 0.75f);
                                }

                                bool shieldSwordGuardVfx = shieldSwordGuard;
                                // The effect uses the same spear-without-shield test as the sound,
                                // and that flag chooses which transform GetWeaponOrHandTransform
                                // returns.
                                bool shieldSpearGuardVfx = shieldSpearGuard &&
                                    (myChar == null || myChar.shieldId <= 0);
                                Transform guardOrigin = wm.PlayerCtrl?.Assembler?.GetWeaponOrHandTransform(!shieldSpearGuardVfx);
                                // Without an assembler transform, the block effect appears 8.5
                                // above the target's position.
                                Vector3 guardPos = guardOrigin != null
                                    ? guardOrigin.position
                                    : _chaseTarget.position + Vector3.up * 8.5f;

                                // Block effect at the weapon/hand of the player.
                                if (!RensarenEfpRuntime.SpawnPhaseEfp(
                                        "system/ch_blocking.efp", guardPos, Quaternion.identity,
                                        new Color(0.62f, 0.9f, 1f), 0.48f))
                                {
                                    // Fallback when the block effect is unavailable.
                                    RensarenEfpRuntime.SpawnPhaseEfp(
                                        "hiteffect/hit_3_normal.efp", guardPos, Quaternion.identity,
                                        new Color(0.55f, 0.88f, 1f), 0.45f);
                                }
                            }
                            else
                            {
                                // A normal hit shows the applied damage, a blood effect 9.5 above
                                // the target and a slightly pitch-varied punch sound.
                                RensarenVfxPlayer.SpawnPk2HitCount(_chaseTarget.position,
                                    applied, RensarenVfxPlayer.RensarenHitCountKind.MobToPlayerNormal);
                                RensarenEfpRuntime.SpawnPhaseEfp(
                                    "hiteffect/hit_2_redblood.efp",
                                    _chaseTarget.position + Vector3.up * 9.5f,
                                    Quaternion.identity,
                                    Color.white,
                                    0.65f,
                                    null,
                                    0.85f);
                                RensarenAudioManager.Instance?.PlaySfxPitch("batpunchhit1a.wav", 0.65f, 0.92f, 1.08f);
                                if (!wm.Stats.IsDead)
                                {
                                    // A hit counts as heavy when it exceeds 12% of the character's
                                    // max HP. With maxHp 1000, a hit of 121 is heavy and 120 is
                                    // not; heavy hits change the stagger and the voice.
                                    bool heavy = myChar != null && applied > myChar.maxHp * 0.12f;
                                    wm.PlayerCtrl?.OnPlayerStruck(transform, applied, false, heavy);
                                    if (myChar != null)
                                        RensarenAudioManager.Instance?.PlayCharVoice(myChar.charRefId, myChar.race, myChar.gender, "moan", heavy, 0.82f);
                                }

                                // Cold / Fire Ganggi aura counter: only while the matching buff is active.
                                if (!wm.Stats.IsDead && wm.Stats.ActiveBuffs != null && wm.PlayerCtrl != null)
                                {
                                    // The counter effect spawns at the player's pelvis when the
                                    // assembler exists, otherwise 9.5 above the target.
                                    var pAsm = wm.PlayerCtrl.Assembler;
                                    Vector3 hitPos = pAsm != null
                                        ? pAsm.transform.TransformPoint(pAsm.GetPelvisLocalPosition())
                                        : _chaseTarget.position + Vector3.up * 9.5f;
                                    // The counter effect is rotated to face from the player toward
                                    // this mob, horizontally. It falls back to the identity
                                    // rotation when the two positions overlap.
                                    Vector3 counterDir = transform.position - _chaseTarget.position;
                                    counterDir.y = 0f;
                                    Quaternion counterRot = counterDir.sqrMagnitude > 0.001f
                                        ? Quaternion.LookRotation(counterDir.normalized, Vector3.up)
                                        : Quaternion.identity;
                                    // Every active buff is checked, so two matching Ganggi buffs
                                    // spawn two effects. Codes ending in _C, _D or _E pick the
                                    // larger "b" effect; other codes pick "a".
                                    for (int gi = 0; gi < wm.Stats.ActiveBuffs.Count; gi++)
                                    {
                                        var gb = wm.Stats.ActiveBuffs[gi];
                                        var gdef = RensarenWorldDatabase.Instance?.GetSkill(gb.skillId);
                                        if (gdef == null || string.IsNullOrEmpty(gdef.baseCode)) continue;
                                        if (gdef.baseCode.StartsWith("SKILL_CH_COLD_GANGGI_", System.StringComparison.OrdinalIgnoreCase))
                                        {
                                            bool bigCounter = gdef.baseCode.EndsWith("_C", System.StringComparison.OrdinalIgnoreCase) ||
                                                              gdef.baseCode.EndsWith("_D", System.StringComparison.OrdinalIgnoreCase) ||
                                                              gdef.baseCode.EndsWith("_E", System.StringComparison.OrdinalIgnoreCase);
                                            RensarenEfpRuntime.SpawnPhaseEfp(
                                                bigCounter ? "skill/china/cold_ganggi_damage_b.efp" : "skill/china/cold_ganggi_damage_a.efp",
                                                hitPos, counterRot, new Color(0.45f, 0.85f, 1f), 0.55f,
                                                follow: wm.PlayerCtrl.transform);
                                        }
                                        else if (gdef.baseCode.StartsWith("SKILL_CH_FIRE_GANGGI_", System.StringComparison.OrdinalIgnoreCase))
                                        {
                                            bool bigCounter = gdef.baseCode.EndsWith("_C", System.StringComparison.OrdinalIgnoreCase) ||
                                                              gdef.baseCode.EndsWith("_D", System.StringComparison.OrdinalIgnoreCase) ||
                                                              gdef.baseCode.EndsWith("_E", System.StringComparison.OrdinalIgnoreCase);
                                            RensarenEfpRuntime.SpawnPhaseEfp(
                                                bigCounter ? "skill/china/fire_ganggi_damage_b.efp" : "skill/china/fire_ganggi_damage_a.efp",
                                                hitPos, counterRot, new Color(1f, 0.55f, 0.18f), 0.55f,
                                                follow: wm.PlayerCtrl.transform);
                                        }
                                    }
                                }
                            }

                            // Any hit during Cuộn Hồi Thành cast breaks the cast.
                            if (!wm.IsCastingInstantReturn)
                                wm.CancelReturnCast("Bị tấn công đã làm gián đoạn Cuộn Hồi Thành!");

                            // The death check runs only after all hit feedback, so effects for the
                            // killing blow still play.
                            if (wm.Stats.IsDead) wm.HandlePlayerDeath();
                        }
                    }
                }
            }
            else
            {
                // Boss hồi máu chậm từ từ theo thời gian
                if (IsUniqueBoss && CurrentHp < EffectiveMaxHp)
                {
                    // An idle boss below full HP regenerates once per accumulated second. The
                    // accumulator resets to zero, dropping any overshoot.
                    _bossRegenAccum += dt;
                    if (_bossRegenAccum >= 1.0f)
                    {
                        _bossRegenAccum = 0f;
                        // Regen is 2.5% of effective max HP, at least 5000, capped at max. For
                        // example, 400000 max gives 10000 per second and 100000 max gives 2500,
                        // raised to 5000.
                        int regenAmt = Mathf.Max(5000, Mathf.RoundToInt(EffectiveMaxHp * 0.025f));
                        CurrentHp = Mathf.Min(EffectiveMaxHp, CurrentHp + regenAmt);
                        if (CurrentHp >= EffectiveMaxHp) _bossSummonWaveIdx = 0; // Chỉ reset sóng boss sau khi hồi full HP
                    }
                }

                // The mob patrols while its patrol target is more than 2 away horizontally;
                // otherwise it idles.
                Vector3 patrolDir = _patrolTarget - transform.position;
                patrolDir.y = 0f;
                if (!IsStationary && patrolDir.magnitude > 2f)
                {
                    AiState = RensarenMonsterState.Patrol;
                    // Patrol speed for humanoid mobs is 75% of walkSpeed clamped to 12..19, and
                    // for others 25% clamped to 8..16, then scaled by the modifier. For example,
                    // non-humanoid walkSpeed 40 gives 10.
                    float speed = (_humanoidAsm != null)
                        ? Mathf.Clamp(Def.walkSpeed * 0.75f, 12f, 19f) * moveModifier
                        : Mathf.Clamp(Def.walkSpeed * 0.25f, 8f, 16f) * moveModifier;
                    _humanoidMoveSpeed = speed;
                    _mobMoveSpeed = speed;
                    Vector3 mobPush = ComputeMobSeparationPush(wm, dt);
                    // Patrol uses only 65% of the separation push, a lighter spread than while
                    // chasing.
                    Vector3 desiredStep = patrolDir.normalized * (speed * dt) + mobPush * 0.65f;
                    if (TryMoveMobWithWallSlide(wm, desiredStep, false, out Vector3 moved, out bool hitWall))
                    {
                        Vector3 patrolActual = moved - transform.position;
                        transform.position = moved;
                        SmoothFaceDirection(patrolActual.sqrMagnitude > 0.0004f ? patrolActual : patrolDir, dt);
                        PlayAnim("walk", true);
                        // Touching a wall or having the move rejected both choose a new patrol
                        // point instead of pushing into the obstacle.
                        if (hitWall)
                            PickNewPatrolPoint();
                    }
                    else
                    {
                        PickNewPatrolPoint();
                    }
                }
                else
                {
                    AiState = RensarenMonsterState.Idle;
                    PlayAnim("stand", true);
                    // The idle countdown runs for stationary mobs too, and they keep picking new
                    // patrol points even though they never walk to them.
                    _stateTimer -= dt;
                    if (_stateTimer <= 0f) PickNewPatrolPoint();
                }

                // Quét phát hiện player khi đang nhàn rỗi
                if (IsAggressiveEffective)
                {
                    // Aggro needs a live player who is not protected from preemptive aggro against
                    // this mob's definition, not disguised, not stealthed, and not inside a safe
                    // zone.
                    if (wm?.PlayerCtrl != null && wm.Stats != null && !wm.Stats.IsDead &&
                        !wm.Stats.IsProtectedFromPreemptiveAggro(Def) &&
                        !wm.Stats.IsDisguised && !wm.Stats.IsStealthed)
                    {
                        if (wm.CurrentCity == null || !RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, wm.PlayerCtrl.transform.position))
                        {
                            float distToP = Vector3.Distance(transform.position, wm.PlayerCtrl.transform.position);
                            // Detection radius is 68 for unique bosses, 54 for party grades and 48
                            // otherwise. The player must also be within 165 of home (220 for
                            // bosses), so a player luring from far away is ignored.
                            float detectR = IsUniqueBoss ? 68f : (IsAnyPartyGrade ? 54f : 48f);
                            if (distToP < detectR)
                            {
                                // Chỉ đuổi khi player còn gần điểm gốc của quái (165, boss 220)
                                if (Vector3.Distance(_homePos, wm.PlayerCtrl.transform.position) < (IsUniqueBoss ? 220f : 165f))
                                {
                                    // Setting the target here only takes effect next frame,
                                    // because this frame's branch has already run; nearby pack
                                    // members are alerted at once.
                                    _chaseTarget = wm.PlayerCtrl.transform;
                                    AlertSocialPack(_chaseTarget);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Two bosses use fixed ranges. Others start at 34 for unique bosses, 24 for giants or 18,
        /// and any skill range larger than the current value replaces it, clamped to 18..130. For
        /// example, a base of 18 with skill ranges 12, 60 and 200 becomes 60, then 130.
        /// </summary>
        private float GetPreferredEngageRange()
        {
            if (IsIsyutaruBoss) return 92f;
            if (IsUruchiBoss) return 38f;
            float preferred = IsUniqueBoss ? 34f : (IsGiant ? 24f : 18f);
            if (Def?.skills != null)
            {
                for (int i = 0; i < Def.skills.Length; i++)
                {
                    var sk = Def.skills[i];
                    if (sk == null) continue;
                    // Khoảng cách đứng đánh an toàn cho thổi thuật
                    if (sk.range > preferred)
                        preferred = Mathf.Clamp(sk.range, 18f, 130f);
                }
            }
            return preferred;
        }

        /// <summary>Pick next data-driven skill respecting per-skill cooldown and cast range.</summary>
        private RensarenMobSkillDef PickNextDataSkill(float dist)
        {
            // A mob without skills returns null.
            if (Def?.skills == null || Def.skills.Length == 0) return null;
            int n = Def.skills.Length;
            // The ready-time array is rebuilt whenever the skill count changes, which clears every
            // per-skill cooldown.
            if (_skillReadyAt == null || _skillReadyAt.Length != n)
                _skillReadyAt = new float[n];
            float now = Time.time;
            // The search is round-robin, starting at _skillCycleIdx. The first skill that is off
            // cooldown and within its cast range wins, and the cycle index moves past it.
            for (int k = 0; k < n; k++)
            {
                int idx = (_skillCycleIdx + k) % n;
                var sk = Def.skills[idx];
                if (sk == null) continue;
                if (now < _skillReadyAt[idx]) continue;
                // Cast range is the skill range plus 12, at least 24. Range 8 gives 24 and range
                // 50 gives 62.
                float castRange = Mathf.Max(24f, sk.range + 12f);
                if (dist > castRange) continue;
                _skillCycleIdx = (idx + 1) % n;
                // The cooldown is cooldownMs in seconds, clamped to 1.8..10. So 500 ms becomes 1.8
                // s and 15000 ms becomes 10 s.
                float cdSec = Mathf.Clamp(sk.cooldownMs / 1000f, 1.8f, 10f);
                _skillReadyAt[idx] = now + cdSec;
                return sk;
            }
            // Fallback: rotate regardless of cooldown (avoid dead air)
            var fb = Def.skills[_skillCycleIdx % n];
            // When nothing qualifies, the next skill in the cycle is returned anyway, ignoring
            // cooldown and range and without setting its ready time.
            _skillCycleIdx = (_skillCycleIdx + 1) % n;
            return fb;
        }

        /// <summary>EFP paths of mob effects that are anchored to the ground.</summary>
        private static bool IsGroundAnchoredMobEfp(string efpPath)
        {
            // Null or empty paths never match. The match is a lowercase substring test, so broad
            // words like "area", "ground", "circle" or "wave" match any path that contains them
            // anywhere.
            if (string.IsNullOrEmpty(efpPath)) return false;
            string lower = efpPath.ToLowerInvariant();
            return lower.Contains("howling") || lower.Contains("sandstorm") ||
                   lower.Contains("icearea") || lower.Contains("wind_force") ||
                   lower.Contains("fire_ready") || lower.Contains("spell_ready") ||
                   lower.Contains("dust_") || lower.Contains("_dust") || lower.Contains("stone_s_break") ||
                   lower.Contains("attack02_hit") || lower.Contains("area") ||
                   lower.Contains("quake") || lower.Contains("ground") ||
                   lower.Contains("circle") || lower.Contains("wave");
        }
    }
}

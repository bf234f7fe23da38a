/*
 * Handles the player's skill casting. TryCastSkill runs a fixed series of checks and returns early
 * on the first failure. Once all pass, an action-overlap buff, imbue, teleport or speed skill runs
 * at once through ExecuteInstantSkill; any other skill stops movement and normal attacks and
 * starts the CoExecuteSkill coroutine. ExecuteInstantSkill pays mana, starts the cooldown and
 * plays audio and animation. It then either moves the player (blink or dash) or calls
 * ApplyBuffEntry, which turns the skill definition into a RensarenActiveBuff in
 * wm.Stats.ActiveBuffs and recalculates stats. The members share _isCasting, the single queued
 * skill slot and the active buff list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenCombatSystem : MonoBehaviour
    {
        /// <summary>
        /// Returns true when the skill was started, queued, deferred behind an approach walk, or
        /// when an active wall was taken down. Returns false on any refusal, and no refusal spends
        /// mana or changes state. With silent set, refusal toasts are suppressed and an existing
        /// wall is never removed.
        /// </summary>
        public bool TryCastSkill(
            int skillId,
            RensarenMonsterAI target,
            bool silent = false)
        {
            RensarenWorldManager wm = RensarenWorldManager.Instance;
            RensarenSkillDef sk = RensarenWorldDatabase.Instance.GetSkill(skillId);
            if (wm == null || sk == null || wm.Stats.IsDead || wm.PlayerCtrl == null)
            {
                return false;
            }

            // Passive skills always return false here, so they can never be cast or queued through
            // this method.
            if (sk.skillType == "passive") // Bộ nội công tự kích
            {
                return false;
            }

            // 1. Xử lý trạng thái khống chế cứng (hoảng, choáng, đóng băng, hóa đá, úp mặt, ngủ)
            if (wm.Stats.IsHardControlled || wm.Stats.IsFeared)
            {
                if (!silent)
                {
                    // The toast names the first bad status found, checked in the order freeze,
                    // stone, knockdown, sleep, fear; if none of these matches, the stun label is
                    // used.
                    string reason = wm.Stats.HasBadStatus("freeze") ? "Đóng băng" : 
                                    wm.Stats.HasBadStatus("stone") ? "Hóa đá" : 
                                    wm.Stats.HasBadStatus("knockdown") ? "Ngã quỵ" : 
                                    wm.Stats.HasBadStatus("sleep") ? "Ngủ mê" : 
                                    wm.Stats.HasBadStatus("fear") ? "Hoảng loạn" : "Choáng";
                    wm.Hud?.ShowToast($"Đang bị {reason}, không thể thi triển kỹ năng! (Dùng Giải Độc Đan để hóa giải)", true);
                }
                return false;
            }
            
            // Hỗ trợ dùng lại phím kỹ năng để tháo nhanh Bĩ Y / Đồng Tính / Hèo Thạch Giáp hộ thể
            if (string.Equals(sk.subKind, "wall", System.StringComparison.OrdinalIgnoreCase))
            {
                // A wall in the same overlapSlot is treated as a toggle. Removing it happens
                // before the cooldown, weapon and mana checks, so taking a wall down costs nothing
                // and works even while the skill is on cooldown.
                RensarenActiveBuff existingWall = wm.Stats.ActiveBuffs.Find(b => b.isWallShield && b.overlapSlot == sk.overlapSlot);
                if (existingWall != null)
                {
                    // Silent callers get false here, so automated casts cannot remove a wall the
                    // player put up.
                    if (silent) return false;
                    wm.Stats.CancelActiveWallBuff(sk.name + ": Đã giải trừ tường chắn!");
                    return true;
                }
            }

            // Remaining times of 0.01 seconds or less count as ready, so float leftovers do not
            // block a cast.
            float cooldownRemaining = GetCooldownRemaining(sk);
            if (cooldownRemaining > 0.01f)
            {
                if (!silent)
                {
                    wm.Hud?.ShowToast($"{sk.name} đang hồi chiêu ({cooldownRemaining:0.0}s).", true);
                }
                return false;
            }

            if (!ValidateWeaponAndShield(sk, out string weaponError))
            {
                if (!silent)
                {
                    wm.Hud?.ShowToast(weaponError, true);
                }
                return false;
            }

            // The reduction percent becomes a factor. Example: mpCost 40 with 25% reduction gives
            // 0.25 and RoundToInt(40 * 0.75) = 30. A reduction above 100% is clamped to a cost of
            // 0.
            float manaRed = wm.Stats.GetEffectiveManaReducePct(sk) * 0.01f;
            int mpCost = Mathf.Max(0, Mathf.RoundToInt(sk.mpCost * (1f - manaRed)));
            // Mana is only checked here. It is deducted later, by ExecuteInstantSkill or by
            // whatever runs the CoExecuteSkill path.
            if (wm.Stats.CharData.mp < mpCost)
            {
                if (!silent)
                {
                    wm.Hud?.ShowToast($"Không đủ Nội lực (cần {mpCost}, hiện có {Mathf.FloorToInt(wm.Stats.CharData.mp)})!", true);
                }
                return false;
            }

            if (sk.hpCostPct > 0)
            {
                // A cost of 50% or more is a flat quarter of max HP; below that it is the
                // percentage plus 2. Example: maxHp 1000 at 10% needs 102, at 60% needs 250. The
                // player must have strictly more HP than the cost.
                float hpCost = sk.hpCostPct >= 50 ? (wm.Stats.CharData.maxHp * 0.25f) : ((wm.Stats.CharData.maxHp * (sk.hpCostPct * 0.01f)) + 2f);
                if (wm.Stats.CharData.hp <= hpCost)
                {
                    if (!silent)
                    {
                        wm.Hud?.ShowToast($"Không đủ Sinh lực để thi triển {sk.name} (tiêu hao {sk.hpCostPct}% Sinh lực)!", true);
                    }
                    return false;
                }
            }

            // While another cast runs, a non-overlapping skill is stored as the single queued
            // skill, replacing any earlier one, and true is returned. Range, target and protection
            // checks have not run yet for the queued skill.
            if (_isCasting && !sk.actionOverlap)
            {
                _queuedSkillId = skillId;
                _queuedSkillTarget = target;
                return true; // Submitted to queue
            }

            // With no weapon, typeId is 0 and the melee range path is used. Weapon type ids 6 and
            // 12 are treated as ranged, with at least 180 units of range.
            RensarenGameItemDef weapon = RensarenWorldDatabase.Instance.GetItem(wm.Stats.CharData.weaponId);
            int weaponTypeId = weapon != null ? weapon.typeId4 : 0;
            bool isRanged = weaponTypeId == 6 || weaponTypeId == 12;
            float weaponRange = isRanged ? Mathf.Max(weapon.range, 180f) : GetEffectiveWeaponRange(weapon);

            // A skill range of 3 or less counts as 16. Example: weapon range 20 and skill range 2
            // gives 20; skill range 120 gives 120.
            float skillReach = Mathf.Max(weaponRange, sk.range > 3f ? sk.range : 16f);
            // Mastery 514 skills get WizardRangeBonus when UsesWizardRangeBonus allows it. Other
            // attack skills get BonusRange, but only with a ranged weapon type.
            if (sk.masteryId == 514)
            {
                if (wm.Stats.WizardRangeBonus > 0 && RensarenPlayerStats.UsesWizardRangeBonus(sk))
                {
                    skillReach += wm.Stats.WizardRangeBonus;
                }
            }
            else if (sk.skillType == "attack")
            {
                if (weaponTypeId == 6 || weaponTypeId == 12)
                {
                    if (wm.Stats.BonusRange > 0)
                    {
                        skillReach += wm.Stats.BonusRange;
                    }
                }
            }

            // For mastery 273 skills whose base code contains COLD_BINGPAN_, a skill range above 3
            // replaces the reach entirely, dropping the weapon range and any bonus added above.
            if (sk.masteryId == 273 && sk.baseCode != null && sk.baseCode.IndexOf("COLD_BINGPAN_", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (sk.range > 3f) skillReach = sk.range;
            }
            if (sk.subKind == "charge")
            {
                skillReach = Mathf.Max(skillReach, 65f);
            }

            // The revive, job-suit and safe-zone blocks only stop attack and debuff skills. Buffs
            // and other skill types can still be used in those states.
            bool enforcesProtection = sk.skillType == "attack" || sk.skillType == "debuff";
            if (enforcesProtection)
            {
                if (wm.IsReviveUntouchable)
                {
                    if (!silent) wm.Hud?.ShowToast($"Bất khả xâm phạm - Không thể tấn công hoặc bị tấn công trong 5 giây! (Còn {Mathf.CeilToInt(wm.ReviveUntouchableRemaining)} giây)", true);
                    return false;
                }
                if (wm.IsJobSuitActivationLocked)
                {
                    if (!silent) wm.Hud?.ShowToast($"Không thể tấn công trong 10 giây kể từ lúc mang trang bị nghề nghiệp vào! (Còn {Mathf.CeilToInt(wm.JobSuitActivationLockRemaining)} giây)", true);
                    return false;
                }
                if (wm.IsInSafeZoneNow)
                {
                    if (!silent) wm.Hud?.ShowToast("Không thể tấn công trong khu vực an toàn!", true);
                    return false;
                }
            }

            // A target is needed only for attack or debuff skills that are flagged targetRequired
            // and are not wall, teleport, trap or aggro_drop. Self-circle skills are exempt,
            // except those of mastery 514.
            bool requiresTarget = enforcesProtection && sk.targetRequired && 
                                  sk.subKind != "wall" && 
                                  sk.subKind != "teleport" && 
                                  sk.subKind != "trap" && 
                                  sk.subKind != "aggro_drop" && 
                                  (sk.aoeShape != "self_circle" || sk.masteryId == 514);
            if (requiresTarget)
            {
                if (target == null || target.IsDead)
                {
                    // With no live target, the nearest monster is picked within reach plus 95, but
                    // never under 160. Example: reach 20 searches 160 units; reach 120 searches
                    // 215.
                    float nearestSearchRange = Mathf.Max(skillReach + 95f, 160f);
                    wm.PlayerCtrl.SelectNearestMonster(nearestSearchRange);
                    target = wm.PlayerCtrl.SelectedMonster;
                    if (target == null || target.IsDead)
                    {
                        if (!silent)
                        {
                            bool inCity = RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, wm.PlayerCtrl.transform.position);
                            wm.Hud?.ShowToast(inCity
                                ? "Bạn đang ở trong thành (vùng an toàn), hãy ra bãi quái để dùng kỹ năng!"
                                : "Chưa có quái vật ở gần — hãy chọn mục tiêu trước!", true);
                        }
                        return false;
                    }
                }

                // The knockdown requirement is checked against the target's own
                // ActiveStatusEffect, not the player's state.
                if (sk.reqKnockdown && !string.Equals(target.ActiveStatusEffect, "knockdown", System.StringComparison.OrdinalIgnoreCase))
                {
                    if (!silent)
                    {
                        wm.Hud?.ShowToast($"{sk.name}: Mục tiêu phải đang bị Ngã mới thi triển được!", true);
                    }
                    return false;
                }

                Vector3 offset = target.transform.position - wm.PlayerCtrl.transform.position;
                // Distance is measured on the ground plane only, with 6 units of slack. Example:
                // reach 16 allows a cast up to 22 units away, and an approach stops at 10.
                if (Mathf.Sqrt(offset.x * offset.x + offset.z * offset.z) > (skillReach + 6f))
                {
                    float targetStopRange = Mathf.Max(6f, skillReach - 6f);
                    // The callback calls TryCastSkill again from the start once the player
                    // arrives, so cooldown, mana and target are checked again at that time. The
                    // call still returns true now, though nothing has been cast.
                    wm.PlayerCtrl.ApproachTarget(target, targetStopRange, () =>
                    {
                        TryCastSkill(skillId, target, silent);
                    });
                    return true;
                }
            }

            // Cancelling the return-to-town cast happens only after every check has passed, so a
            // refused skill leaves it running.
            wm.CancelReturnCast("Thi triển kỹ năng đã hủy cuộn giấy về thành.");

            // The instant path does not cancel movement or the normal attack routine, so these
            // skills can be used while walking or fighting.
            if (sk.actionOverlap && (sk.skillType == "buff" || sk.skillType == "imbue" || sk.subKind == "teleport" || sk.subKind == "speed"))
            {
                ExecuteInstantSkill(wm, sk, mpCost, target);
                return true;
            }

            wm.PlayerCtrl.CancelMovement();
            CancelNormalAttackRoutine();

            StartCoroutine(CoExecuteSkill(sk, mpCost, target));
            return true;
        }

        /// <summary>
        /// Pays the mana cost (never going below 0) and starts the cooldown before any effect runs.
        /// OnCooldownOrCastChanged is raised on every exit.
        /// </summary>
        void ExecuteInstantSkill(RensarenWorldManager wm, RensarenSkillDef sk, int mpCost, RensarenMonsterAI target)
        {
            var ch = wm.Stats.CharData;
            ch.mp = Mathf.Max(0f, ch.mp - mpCost);

            StartSkillCooldown(sk);

            Color fxCol = RensarenVfxPlayer.ParseHexColor(sk.castColorHex, new Color(0.55f, 0.90f, 1f));

            // The voice shout is skipped for teleports and for mastery 274 skills whose base code
            // contains LIGHTNING_GYEONGGONG_.
            bool isSoulAssault = sk.masteryId == 274 && sk.baseCode != null && sk.baseCode.IndexOf("LIGHTNING_GYEONGGONG_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            if (!isSoulAssault && sk.subKind != "teleport")
            {
                RensarenAudioManager.Instance?.PlayCharVoice(ch.charRefId, ch.race, ch.gender, "shout1", false, 0.85f);
            }

            string castSfx = !string.IsNullOrEmpty(sk.sfxCast) ? sk.sfxCast : sk.sfxHit;
            if (!string.IsNullOrEmpty(castSfx))
            {
                RensarenAudioManager.Instance?.PlaySfx(castSfx, 0.92f);
            }

            // The cast animation is only played when no cast is running, so an overlapping instant
            // skill does not replace the current cast animation.
            if (sk.shotAid > 0 && !_isCasting)
            {
                wm.PlayerCtrl.Assembler?.PlaySkillAction(sk.aniGroup, sk.shotAid, ch.weaponId, false, 0.05f, 0f);
            }

            // Teleports add no buff entry. Mastery 514 skills with a PSYCHICA_TELEPORT_ base code
            // blink at once; every other teleport runs the dash coroutine, and the change event
            // below fires before the dash has finished.
            if (sk.subKind == "teleport")
            {
                if (sk.masteryId == 514 && sk.baseCode != null && sk.baseCode.IndexOf("PSYCHICA_TELEPORT_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    ExecuteWizardBlinkTeleport(wm, wm.PlayerCtrl.Assembler, ch, sk, fxCol);
                }
                else
                {
                    StartCoroutine(CoPerformPhantomDash(wm, wm.PlayerCtrl.Assembler, ch, sk, target, fxCol));
                }
                OnCooldownOrCastChanged?.Invoke();
                return;
            }

            ApplyBuffEntry(wm, sk);
            // ApplyBuffEntry has already spawned the hawk companion, so the cast effects below are
            // skipped for summon_hawk.
            if (sk.subKind == "summon_hawk")
            {
                OnCooldownOrCastChanged?.Invoke();
                return;
            }

            // The counts of effect events spawned for the SHOT, ACT_S and ACT_OS phases are added
            // up. The fallback effect below is only used when all three phases spawned nothing.
            int actionEvents = 0;
            actionEvents += SpawnPhaseEvents(wm, sk, "SHOT", fxCol, 0.88f, false, false, null, null, true, castSfx, true);
            actionEvents += SpawnPhaseEvents(wm, sk, "ACT_S", fxCol, 0.95f, false, false, null, null, true, castSfx, false);
            actionEvents += SpawnPhaseEvents(wm, sk, "ACT_OS", fxCol, 0.95f, false, false, null, null, true, castSfx, false);
            if (actionEvents == 0)
            {
                string instantFx = !string.IsNullOrEmpty(sk.castEfp) ? sk.castEfp : sk.hitEfp;
                // The fallback effect is skipped when it is the same file as buffEfp, because
                // ApplyBuffEntry has already called EnsureLoopingBuffEfp for the buff aura.
                bool isStableBuffAura = !string.IsNullOrEmpty(sk.buffEfp)
                    && string.Equals(instantFx, sk.buffEfp, System.StringComparison.OrdinalIgnoreCase);
                if (!isStableBuffAura && !RensarenEfpRuntime.SpawnPhaseEfp(instantFx, wm.PlayerCtrl.transform.position, wm.PlayerCtrl.transform.rotation, fxCol, 0.88f, wm.PlayerCtrl.transform, 1f, 0f, 1f, false, false))
                {
                    RensarenVfxPlayer.SpawnSkillImpactVfx(sk, wm.PlayerCtrl.transform.position, false);
                }
            }
            OnCooldownOrCastChanged?.Invoke();
        }

        /// <summary>
        /// Moves the player instantly along a path checked by ResolveSafeDashPath. A skill range
        /// above 10 is clamped to 60–240 units, otherwise 100 is used. Example: range 300 gives 240
        /// and range 5 gives 100. A resolved move under 2 units counts as 0 and the player stays in
        /// place.
        /// </summary>
        static void ExecuteWizardBlinkTeleport(
            RensarenWorldManager wm,
            RensarenCharacterAssembler asm,
            RensarenSavedCharacter ch,
            RensarenSkillDef sk,
            Color fxCol)
        {
            if (wm?.PlayerCtrl == null || sk == null)
            {
                return;
            }

            wm.PlayerCtrl.CancelMovement();
            Vector3 from = wm.PlayerCtrl.transform.position;
            Vector3 forward = wm.PlayerCtrl.VisualForward;
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            float desiredDist = sk.range > 10f ? Mathf.Clamp(sk.range, 60f, 240f) : 100f;
            wm.ResolveSafeDashPath(from, forward, desiredDist, out Vector3 dest, out float teleDist, false);
            if (teleDist < 2f)
            {
                dest = from;
                teleDist = 0f;
            }

            Color col = RensarenVfxPlayer.ParseHexColor(sk.hitColorHex, fxCol);
            string blinkFx = !string.IsNullOrEmpty(sk.castEfp) ? sk.castEfp : sk.hitEfp;
            // The departure effect is left at the old position, while the arrival effect below is
            // parented to the player so it moves with them.
            if (!RensarenEfpRuntime.SpawnPhaseEfp(blinkFx, from, Quaternion.identity, col, 0f, null, 1f, 0f, 1f, false, false))
            {
                RensarenVfxPlayer.SpawnSkillImpactVfx(sk, from, false);
            }
            wm.PlayerCtrl.transform.position = dest;
            if (!RensarenEfpRuntime.SpawnPhaseEfp(blinkFx, dest, Quaternion.identity, col, 0f, wm.PlayerCtrl.transform, 1f, 0f, 1f, false, false))
            {
                RensarenVfxPlayer.SpawnSkillImpactVfx(sk, dest, false);
            }
            // Units are shown as tenths of a metre: a 240-unit blink shows "24m".
            RensarenVfxPlayer.SpawnFloatingDamage(dest + Vector3.up * 18f, $"{sk.name} ({teleDist * 0.1f:0.#}m)", col, false);
        }

        /// <summary>
        /// Moves the player over 0.5 seconds toward a live target more than 12 units away, or else
        /// along the facing direction. The length is the skill range clamped to 60–260 units (100
        /// when the range is 10 or less). It is cut to stop 10 units short of a target inside that
        /// length: with a 100-unit dash and a target 70 units away, the dash is 60, never under 10.
        /// </summary>
        static IEnumerator CoPerformPhantomDash(
            RensarenWorldManager wm,
            RensarenCharacterAssembler asm,
            RensarenSavedCharacter ch,
            RensarenSkillDef sk,
            RensarenMonsterAI target,
            Color fxCol)
        {
            if (wm?.PlayerCtrl == null || sk == null) yield break;

            wm.PlayerCtrl.CancelMovement();
            Vector3 p0 = wm.PlayerCtrl.transform.position;
            Vector3 fwd;
            if (target != null && !target.IsDead && Vector3.Distance(p0, target.transform.position) > 12f)
            {
                fwd = target.transform.position - p0;
            }
            else
            {
                fwd = wm.PlayerCtrl.VisualForward; // Tự động chạy thẳng về phương hướng thân xác (hướng camera)
            }
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.001f) fwd = wm.PlayerCtrl.VisualForward;
            fwd.Normalize();
            wm.PlayerCtrl.FaceTowards(p0 + fwd * 25f);

            // 1. Tính toán và kiểm tra khoảng cách dịch chuyển an toàn (100m - 260m trên Unity)
            float teleDist = sk.range > 10f ? Mathf.Clamp(sk.range, 60f, 260f) : 100f;
            if (target != null && !target.IsDead)
            {
                float distToTarget = Vector3.Distance(p0, target.transform.position);
                if (distToTarget > 12f && distToTarget < teleDist + 10f)
                {
                    // Nếu quái vật gần hơn chiều dài dịch chuyển, thu ngắn khoảng cách rượt đuổi để bám sát quái vật
                    teleDist = Mathf.Max(10f, distToTarget - 10f);
                }
            }

            // The planned length is replaced by the distance the safe path allows. Trail spacing
            // and the final text use this resolved value.
            wm.ResolveSafeDashPath(p0, fwd, teleDist, out Vector3 dest, out float resolvedTeleDist, false);
            teleDist = resolvedTeleDist;

            // The first effect event with an efp path sets the trail effect in place of castEfp,
            // and its optStep above 1 sets the trail step.
            string trailEfp = !string.IsNullOrEmpty(sk.castEfp) ? sk.castEfp : null;
            float trailStep = 10f;
            if (sk.effectEvents != null)
            {
                for (int ei = 0; ei < sk.effectEvents.Length; ei++)
                {
                    RensarenSkillEffectEvent ev = sk.effectEvents[ei];
                    if (ev == null) continue;
                    if (!string.IsNullOrEmpty(ev.efpPath))
                    {
                        trailEfp = ev.efpPath;
                        if (ev.optStep > 1f) trailStep = ev.optStep;
                        break;
                    }
                }
            }

            // Phát động idle tư thế khiêng vũ khí khi bay
            if (sk.waitAid > 0 && asm != null && ch != null)
            {
                asm.PlaySkillAction(sk.aniGroup, sk.waitAid, ch.weaponId, true, 0.05f, 0f);
            }

            // The trail effects face against the dash direction.
            Quaternion dashRot = Quaternion.LookRotation(-fwd, Vector3.up);
            if (!RensarenEfpRuntime.SpawnPhaseEfp(trailEfp, p0, dashRot, fxCol, 0f))
            {
                RensarenVfxPlayer.SpawnSkillImpactVfx(sk, p0, false);
            }

            // Chỉ cắm trail rải rác, không rải đều chằng chịt cả quãng đường
            float trailSpacing = Mathf.Max(18f, trailStep * 2f);
            float nextTrailDist = trailSpacing;
            float elapsed = 0f;
            float dashDur = 0.50f;
            Vector3 lastSafeDashPos = p0;
            
            while (elapsed < dashDur)
            {
                // If the player goes missing or dies during the dash, the coroutine stops, leaving
                // the player wherever the last frame put them.
                if (wm == null || wm.PlayerCtrl == null || (wm.Stats != null && wm.Stats.IsDead)) yield break;
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / dashDur);
                
                // Lướt đều đến đích
                Vector3 pos = Vector3.Lerp(p0, dest, t);
                // A sampled ground height is used only if the step rises no more than 5.5 units
                // from the last position. Otherwise the height is interpolated between the start
                // and end heights.
                if (wm.TrySampleWalkableStep(lastSafeDashPos, pos, out float sampledY, out _) && sampledY - lastSafeDashPos.y <= 5.5f)
                {
                    pos.y = sampledY;
                }
                else
                {
                    pos.y = Mathf.Lerp(p0.y, dest.y, t);
                }
                lastSafeDashPos = pos;
                wm.PlayerCtrl.transform.position = pos;

                // Distance-driven trail: do not emit a new trail every frame.
                float traveled = t * teleDist;
                // This inner loop catches up on every trail point passed in one frame, so a long
                // frame still places all of them.
                while (traveled >= nextTrailDist && nextTrailDist < teleDist - 6f)
                {
                    Vector3 trailPos = p0 + fwd * nextTrailDist;
                    if (wm.TrySampleWalkableStep(lastSafeDashPos, trailPos, out float trailY, out _))
                    {
                        trailPos.y = trailY;
                    }
                    else
                    {
                        trailPos.y = pos.y;
                    }
                    RensarenEfpRuntime.SpawnPhaseEfp(trailEfp, trailPos, dashRot, fxCol, 0f);
                    nextTrailDist += trailSpacing;
                }
                yield return null;
            }

            // Chuẩn xác thi triển đòn tấn công khi đến nơi
            if (wm != null && wm.PlayerCtrl != null)
            {
                // After the loop the player is snapped exactly onto dest, in case the last frame
                // stopped just short of it.
                wm.PlayerCtrl.transform.position = dest;
                if (!RensarenEfpRuntime.SpawnPhaseEfp(!string.IsNullOrEmpty(sk.hitEfp) ? sk.hitEfp : trailEfp, dest, dashRot, fxCol, 0f))
                {
                    RensarenVfxPlayer.SpawnSkillImpactVfx(sk, dest, false);
                }
                if (asm != null && ch != null)
                {
                    asm.PlayWeaponOrPoseIdle(ch.weaponId);
                }
                RensarenVfxPlayer.SpawnFloatingDamage(dest, $"{sk.name} ({teleDist * 0.1f:0.#}m)", fxCol, false);
            }
        }

        /// <summary>
        /// Removes a buff if it comes from the same skill, or shares the overlapSlot when that slot
        /// is above 1, or else shares the buffFamily. When the new skill is an imbue, every imbue
        /// buff is removed too. Stats and visuals are refreshed only if something was removed and
        /// refreshVisuals is set.
        /// </summary>
        static void RemoveSameFamilyBuffs(RensarenWorldManager wm, RensarenSkillDef sk, bool refreshVisuals)
        {
            if (wm?.Stats?.ActiveBuffs == null || sk == null) return;
            int removed = wm.Stats.ActiveBuffs.RemoveAll(b =>
                b.skillId == sk.id ||
                (sk.overlapSlot > 1 && b.overlapSlot == sk.overlapSlot) ||
                (sk.overlapSlot <= 1 && !string.IsNullOrEmpty(sk.buffFamily) && b.buffFamily == sk.buffFamily) ||
                (b.isImbue && sk.skillType == "imbue"));
            if (removed > 0 && refreshVisuals)
            {
                wm.Stats.Recalculate();
                RensarenVfxPlayer.EnsureBuffAuraEmitter(wm);
                RensarenEfpRuntime.EnsureLoopingBuffEfp(wm);
            }
        }

        void ApplyBuffEntry(RensarenWorldManager wm, RensarenSkillDef sk)
        {
            // A duration of 1 second or less falls back to 20 seconds. Stealth skills add
            // StealthDurBonusSec on top.
            float dur = sk.buffDurationSec > 1f ? sk.buffDurationSec : 20f;
            if (string.Equals(sk.subKind, "stealth", System.StringComparison.OrdinalIgnoreCase) && wm.Stats.StealthDurBonusSec > 0f)
            {
                dur += wm.Stats.StealthDurBonusSec;
            }
            // Mastery 516 skills scale some bonuses by BlessBonusPct. Example: 20% gives ×1.2, so
            // magDefBonus 50 becomes 60. This scaling applies to defence, magic defence, damage,
            // HP, MP and magic attack only.
            float wizardBonusMul = sk.masteryId == 516 && wm.Stats.BlessBonusPct > 0
                ? 1f + wm.Stats.BlessBonusPct * 0.01f
                : 1f;
            // For mastery 276 skills with a WATER_HARMONY_ base code, healAmount becomes
            // regenSpeedBonusPct instead of starting the periodic heal.
            bool isHarmonyRecovery = sk.masteryId == 276 && sk.baseCode != null &&
                sk.baseCode.IndexOf("WATER_HARMONY_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // If any of these special fields or subkinds is set, the default defence bonus of 6 is
            // not given.
            bool customProceduralBuff = sk.magDefBonus > 0
                || sk.magDmgBonusPct > 0
                || sk.speedBonusPct > 0
                || sk.blockBonus > 0
                || sk.rangeBonus > 0
                || sk.hitRateBonus > 0
                || sk.phyDmgBonusPct != 0
                || sk.reflectDmgPct > 0
                || sk.critBonus > 0
                || sk.hpPassiveBonus > 0
                || sk.mpPassiveBonus > 0
                || sk.manaReducePct > 0
                || sk.healAmount > 0
                || sk.magAtkBonus > 0
                || sk.hpPctPenalty > 0
                || sk.critResistPct > 0
                || sk.statusResistPct > 0
                || sk.aggroModPct != 0
                || sk.mpStealPct > 0
                || sk.retaliateStunChance > 0
                || sk.phyAbsorbPct > 0
                || sk.subKind == "noise"
                || sk.subKind == "disguise"
                || sk.subKind == "stealth"
                || sk.subKind == "mp_shield"
                || sk.subKind == "summon_hawk";
            int defBonus = sk.defBonus != 0 ? sk.defBonus : (customProceduralBuff ? 0 : 6);
            // Imbues use the average of the minimum and the larger of minimum and maximum; other
            // buffs use 60% of the minimum. Example: min 10 and max 30 gives 20 for an imbue and 6
            // otherwise. summon_hawk ignores atkBonus.
            int dmgBonus = sk.atkBonus > 0 && sk.subKind != "summon_hawk" ? sk.atkBonus : (sk.minBonusDmg > 0 ? (sk.skillType == "imbue" ? Mathf.RoundToInt((sk.minBonusDmg + Mathf.Max(sk.minBonusDmg, sk.maxBonusDmg)) * 0.5f) : Mathf.RoundToInt(sk.minBonusDmg * 0.6f)) : 0);
            bool isWallShield = string.Equals(sk.subKind, "wall", StringComparison.OrdinalIgnoreCase);
            bool isPhysicalWall = isWallShield && (sk.masteryId == 273 || (sk.baseCode != null && sk.baseCode.IndexOf("BINGBYEOK", StringComparison.OrdinalIgnoreCase) >= 0));
            // A wall with no explicit wallShieldHp gets at least 500 HP, or hpPassiveBonus if that
            // is higher. A wall's hpPassiveBonus feeds the wall and not the buff's hpBonus.
            int wallHp = sk.wallShieldHp > 0 ? sk.wallShieldHp : (isWallShield ? Mathf.Max(500, sk.hpPassiveBonus) : 0);

            // Negative defence bonuses are kept unscaled. Speed buffs with no explicit value get
            // 28%, based on subKind or on marker words in the code. The wall upkeep interval is
            // dotIntervalMs in seconds when that is 1000 ms or more, otherwise 5 seconds.
            RensarenActiveBuff buffEntry = new RensarenActiveBuff
            {
                skillId = sk.id,
                name = sk.name,
                icon = sk.icon,
                totalSec = dur,
                remainingSec = dur,
                overlapSlot = sk.overlapSlot,
                buffFamily = sk.buffFamily,
                tierRank = sk.tierRank,
                defBonus = defBonus > 0 ? Mathf.RoundToInt(defBonus * wizardBonusMul) : defBonus,
                magDefBonus = Mathf.RoundToInt(sk.magDefBonus * wizardBonusMul),
                dmgBonus = Mathf.RoundToInt(dmgBonus * wizardBonusMul),
                magDmgBonusPct = sk.magDmgBonusPct,
                speedBonusPct = sk.speedBonusPct != 0
                    ? sk.speedBonusPct
                    : (sk.subKind == "speed"
                        || sk.code.Contains("GYEONGGONG") || sk.code.Contains("SPEED") || sk.code.Contains("MARCH")
                        ? 28
                        : 0),
                mpShieldPct = sk.mpShieldPct,
                phyAbsorbPct = sk.phyAbsorbPct,
                hpBonus = isWallShield ? 0 : Mathf.RoundToInt(sk.hpPassiveBonus * wizardBonusMul),
                mpBonus = Mathf.RoundToInt(sk.mpPassiveBonus * wizardBonusMul),
                phyDmgBonusPct = sk.phyDmgBonusPct,
                blockBonus = sk.blockBonus,
                critBonus = sk.critBonus,
                rangeBonus = sk.rangeBonus,
                hitRateBonus = sk.hitRateBonus,
                evadeBonus = sk.evadeBonus,
                reflectDmgPct = sk.reflectDmgPct,
                manaReducePct = sk.manaReducePct,
                magAtkBonus = Mathf.RoundToInt(sk.magAtkBonus * wizardBonusMul),
                hpPctPenalty = sk.hpPctPenalty,
                critResistPct = sk.critResistPct,
                statusResistPct = sk.statusResistPct,
                aggroModPct = sk.aggroModPct,
                mpStealPct = sk.mpStealPct,
                retaliateStunChance = sk.retaliateStunChance,
                hasNoise = string.Equals(sk.subKind, "noise", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(sk.specialTag, "noise", StringComparison.OrdinalIgnoreCase),
                noiseProtectMaxLv = sk.resTargetMaxLv,
                noiseProtectTier = sk.noiseProtectTier > 0 ? sk.noiseProtectTier : 1,
                regenSpeedBonusPct = isHarmonyRecovery ? sk.healAmount : 0,
                isHarmonyFieldBuff = isHarmonyRecovery,
                isDisguise = string.Equals(sk.subKind, "disguise", StringComparison.OrdinalIgnoreCase),
                isImbue = sk.skillType == "imbue",
                isPhyAtkOnly = sk.reqShield && sk.defBonus < 0 && sk.atkBonus > 0,
                isWallShield = isWallShield && wallHp > 0,
                isPhysicalWall = isPhysicalWall,
                wallShieldHp = wallHp,
                wallShieldMaxHp = wallHp,
                wallMpDrainPerTick = sk.wallMpDrainPerTick,
                wallUpkeepIntervalSec = sk.dotIntervalMs >= 1000 ? (sk.dotIntervalMs / 1000f) : 5f,
                wallUpkeepTimer = 0f,
                wallDefenseEfp = sk.defenseEfp,
                wallDefenseSfx = !string.IsNullOrEmpty(sk.sfxDefense) ? sk.sfxDefense : (isPhysicalWall ? "csk_cold_hosin_hit.wav" : "")
            };

            // Old buffs are removed before the new entry is added, so the skillId match cannot
            // remove the entry just built. Visuals are refreshed once below rather than inside the
            // removal.
            RemoveSameFamilyBuffs(wm, sk, false);
            wm.Stats.ActiveBuffs.Add(buffEntry);

            wm.Stats.Recalculate();

            // Kích hoạt hào quang chân và mũi tên công / thủ
            RensarenVfxPlayer.EnsureBuffAuraEmitter(wm);
            RensarenEfpRuntime.EnsureLoopingBuffEfp(wm);

            // Only the first matching branch shows a toast or extra visual; most other buffs show
            // no toast here.
            if (sk.subKind == "summon_hawk")
            {
                RensarenEfpRuntime.EnsureHawkCompanion(wm, sk, dur);
            }
            else if (sk.subKind == "stealth")
            {
                RensarenEfpRuntime.ApplyStealthVisual(wm, dur);

                string prox = sk.aoeRadius > 1f ? $" đồng đội {sk.aoeRadius * 0.1f:0.#}m" : "";
                string dbg = sk.speedBonusPct < 0 ? $", tốc độ {sk.speedBonusPct}%" : "";
                wm.Hud?.ShowToast($"{sk.name}: Tàng hình bậc {Mathf.Max(1, sk.cureDegree)}{prox}{dbg} ({dur:0}s)!", true);
            }
            else if (sk.subKind == "detect")
            {
                wm.Hud?.ShowToast($"{sk.name}: Dò tàng hình bậc {Mathf.Max(1, sk.cureDegree)} trong bán kính {sk.aoeRadius * 0.1f:0.#}m ({dur:0}s)!", true);
            }
            else if (sk.subKind == "noise")
            {
                wm.Hud?.ShowToast($"{sk.name}: Quái vật thường sẽ không chủ động tấn công ({dur:0}s)!", true);
            }
            else if (sk.subKind == "disguise")
            {
                wm.Hud?.ShowToast($"{sk.name}: Đã ngụy trang trước quái vật ({dur:0}s)!", true);
            }
            else if (sk.phyAbsorbPct > 0)
            {
                wm.Hud?.ShowToast($"{sk.name}: Giáp Thổ hấp thụ {sk.phyAbsorbPct}% sát thương vật lý ({dur:0}s)!", true);
            }
            else if (sk.masteryId == 514 && sk.hpPctPenalty > 0 && sk.magDmgBonusPct > 0)
            {
                wm.Hud?.ShowToast($"{sk.name}: Công Phép +{sk.magDmgBonusPct}% (+{sk.magAtkBonus}), Sinh lực tối đa -{sk.hpPctPenalty}% ({dur:0}s)!", true);
            }

            Color fxCol = RensarenVfxPlayer.ParseHexColor(sk.castColorHex, new Color(0.75f, 0.85f, 1f));
            // A periodic aura attack starts for codes containing WARLOCK_SOULA_CHAOS that also
            // have damage over time.
            if (sk.code != null && sk.code.IndexOf("WARLOCK_SOULA_CHAOS", StringComparison.OrdinalIgnoreCase) >= 0 && sk.dotDmgPerSec > 0)
            {
                StartCoroutine(CoAuraPulseAttack(wm, sk, fxCol));
            }

            // Dòng DOT hồi phục (Recovery: Hục Phục, Sảng Khoái, Huy Chương, Troy Troy)
            if (sk.healAmount > 0 && !isHarmonyRecovery && (sk.dotIntervalMs >= 1000
                || sk.subKind == "dance"
                || (sk.code != null && sk.code.IndexOf("RECOVERYA_GROUP", StringComparison.OrdinalIgnoreCase) >= 0)
                || (sk.code != null && sk.code.IndexOf("CYCLE", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                // The periodic heal starts only for non-harmony skills with a heal amount that
                // also have an interval of at least 1000 ms, the dance subkind, or a
                // RECOVERYA_GROUP or CYCLE code marker.
                StartCoroutine(CoPeriodicRegenBuff(wm, sk, fxCol));
            }
        }

        /// <summary>
        /// Sets a harmony field buff with a given time left. The duration defaults to 300 seconds,
        /// and the remaining time is clamped between 0.5 seconds and that duration: 400 becomes 300
        /// and 0 becomes 0.5. It removes any existing harmony field buff, the same skill, and
        /// same-slot buffs above slot 1, but not buffFamily matches or imbues. The new entry
        /// carries only noise protection and regen speed, without the 516 scaling.
        /// </summary>
        public static void ApplyHarmonyFieldBuff(RensarenWorldManager wm, RensarenSkillDef sk, float remainingSec)
        {
            if (wm?.Stats == null || sk == null) return;
            float dur = sk.buffDurationSec > 1f ? sk.buffDurationSec : 300f;
            float rem = Mathf.Clamp(remainingSec, 0.5f, dur);
            wm.Stats.ActiveBuffs.RemoveAll(b =>
                b.isHarmonyFieldBuff ||
                b.skillId == sk.id ||
                (sk.overlapSlot > 1 && b.overlapSlot == sk.overlapSlot));
            wm.Stats.ActiveBuffs.Add(new RensarenActiveBuff
            {
                skillId = sk.id,
                name = sk.name,
                icon = sk.icon,
                totalSec = dur,
                remainingSec = rem,
                overlapSlot = sk.overlapSlot,
                buffFamily = sk.buffFamily,
                tierRank = sk.tierRank,
                hasNoise = true,
                noiseProtectMaxLv = sk.resTargetMaxLv,
                noiseProtectTier = sk.noiseProtectTier > 0 ? sk.noiseProtectTier : 1,
                regenSpeedBonusPct = sk.healAmount,
                isHarmonyFieldBuff = true
            });
            wm.Stats.Recalculate();
            RensarenVfxPlayer.EnsureBuffAuraEmitter(wm);
            RensarenEfpRuntime.EnsureLoopingBuffEfp(wm);
        }
    }
}

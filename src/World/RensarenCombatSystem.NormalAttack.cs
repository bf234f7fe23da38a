/*
 * Runs one normal attack for the player as a coroutine, then resolves each hit with a separate
 * method. The coroutine takes the next animation id from the base skill's combo and plays the
 * clip. It then either launches a projectile that applies the hit through a callback, or waits for
 * one or two melee hit moments timed as fractions of the clip length. ApplyNormalAttackHit rolls
 * miss, block and crit, computes damage against the target's defences, spawns effects, steals MP,
 * applies imbue statuses and may chain to a nearby mob. Shared state is _normalComboIdx, which
 * advances on each attack, and _normalAtkCo/_normalAtkTarget, which every exit path of the
 * coroutine clears.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// Xử lý tấn công thường phạm vi, ngựa chiến và vị trí đòn bọc lót (Stealth).
    /// </summary>
    public partial class RensarenCombatSystem : MonoBehaviour
    {
        /// <summary>
        /// Timing is driven by the played clip length (effClipDur), with cycleSec as the fallback
        /// and upper bound; prepSec is used only when the base skill has an explicit cast time.
        /// </summary>
        private IEnumerator CoExecuteNormalAttack(
            RensarenWorldManager wm,
            RensarenMonsterAI target,
            RensarenGameItemDef weap,
            int tid4,
            RensarenSkillDef baseSk,
            RensarenSkillDef activeImbueSk,
            bool openedFromStealth,
            float prepSec,
            float cycleSec)
        {
            var saved = wm.Stats.CharData;
            var asm = wm.PlayerCtrl?.Assembler;
            // The combo position wraps on read as well as on advance, so a combo of a different
            // length than the previous attack still indexes safely. Example: length 3 with
            // _normalComboIdx 2 picks combo[2], marks it as the cross-slash finisher and resets
            // the index to 0.
            int[] combo = ParseBaseComboAids(baseSk, tid4);
            int aid = combo[_normalComboIdx % combo.Length];
            bool crossSlash = combo.Length > 1 && (_normalComboIdx % combo.Length) == combo.Length - 1;
            _normalComboIdx = (_normalComboIdx + 1) % combo.Length;

            string aniGroup = baseSk != null && !string.IsNullOrEmpty(baseSk.aniGroup) ? baseSk.aniGroup : null;
            // The clip is capped at 94% of the cycle; without an assembler the whole cycle is
            // treated as the clip.
            float effClipDur = asm != null
                ? asm.PlaySkillAction(aniGroup, aid, saved.weaponId, false, 0.05f, cycleSec * 0.94f)
                : cycleSec;
            // A near-zero clip length would collapse every later timing fraction, so it falls back
            // to the cycle length.
            if (effClipDur <= 0.1f) effClipDur = cycleSec;

            RensarenAudioManager.Instance?.PlayWeaponSwing(tid4, crossSlash, wm.Stats.IsBerserkActive);
            // A voice line plays on about 68% of swings; the combo finisher uses the stronger
            // shout.
            if (UnityEngine.Random.value < 0.68f)
            {
                RensarenAudioManager.Instance?.PlayCharVoice(saved.charRefId, saved.race, saved.gender, crossSlash ? "shout2" : "shout1", crossSlash, 0.76f);
            }

            // Without a base skill, magic is inferred from weapon type ids 10, 11, 14 and 15.
            bool isMagicWeap = baseSk != null ? baseSk.isMagic : (tid4 == 10 || tid4 == 11 || tid4 == 14 || tid4 == 15);
            // A projectile mesh or effect on the base skill selects the ranged path; everything
            // below this block is the melee path.
            if (baseSk != null && (!string.IsNullOrEmpty(baseSk.projMesh) || !string.IsNullOrEmpty(baseSk.projEfp)))
            {
                bool hasExplicitCast = baseSk != null && baseSk.castMs > 0;
                float releaseRatio = isMagicWeap ? 0.46f : (tid4 == 6 ? 0.48f : 0.42f);
                // Example without cast time: bow (ratio 0.48), clip 1.0, cycle 1.2 gives 0.48,
                // inside [0.18, min(0.86, 0.744)]. With cast time, prepSec 0.1 is raised to the
                // 0.24 floor, and the upper bound is min(0.78, 0.816).
                float releaseDelay = hasExplicitCast
                    ? UnityEngine.Mathf.Clamp(prepSec, 0.24f, UnityEngine.Mathf.Min(effClipDur * 0.78f, cycleSec * 0.68f))
                    : UnityEngine.Mathf.Clamp(effClipDur * releaseRatio, 0.18f, UnityEngine.Mathf.Min(0.86f, cycleSec * 0.62f));
                yield return new WaitForSeconds(releaseDelay);
                // The player or target may have died or been removed during the wait, so the
                // attack ends and clears its shared state without firing.
                if (wm == null || wm.Stats.IsDead || wm.PlayerCtrl == null || target == null || target.IsDead)
                {
                    _normalAtkCo = null;
                    _normalAtkTarget = null;
                    yield break;
                }

                wm.PlayerCtrl.FaceTowards(target.transform.position);

                // Bows and magic types 11 and 14 release from the left hand; everything else
                // releases from the right.
                string releaseBone = (tid4 == 6 || (isMagicWeap && (tid4 == 11 || tid4 == 14)))
                    ? "Bip01 L Hand"
                    : "Bip01 R Hand";
                string movType = tid4 == 6 ? "MOV_UPR" : "MOV_STRAIGHT";
                float projSpeed = isMagicWeap ? 200f : 450f;
                // The first effect event can override bone, movement and speed, but bows keep the
                // left-hand bone and speeds of 10 or less are ignored.
                if (baseSk.effectEvents != null && baseSk.effectEvents.Length > 0 && baseSk.effectEvents[0] != null)
                {
                    var ev0 = baseSk.effectEvents[0];
                    if (tid4 != 6 && !string.IsNullOrEmpty(ev0.startBone)) releaseBone = ev0.startBone;
                    if (!string.IsNullOrEmpty(ev0.movType)) movType = ev0.movType;
                    if (ev0.movSpeed > 10f) projSpeed = ev0.movSpeed;
                }

                // Fallback origin 11 units above the player's feet, used when no blade point or
                // bone transform is found.
                Vector3 projFrom = wm.PlayerCtrl.transform.position + Vector3.up * 11f;
                if (asm != null)
                {
                    Transform weaponProjectileQuery;
                    Vector3 weaponBladeQuery;
                    Transform boneTfQuery;
                    // Magic weapons fire from the blade segment point; otherwise, or when that
                    // lookup fails, the release bone plus its offset is used.
                    if (isMagicWeap && asm.TryGetWeaponBladeSegment(false, out weaponProjectileQuery, out _, out weaponBladeQuery) && weaponProjectileQuery != null)
                    {
                        projFrom = weaponProjectileQuery.TransformPoint(weaponBladeQuery);
                    }
                    else
                    {
                        boneTfQuery = asm.GetSkillBoneTransform(releaseBone, out Vector3 localOffsetQuery, out bool usedInferredOffsetQuery);
                        if (boneTfQuery != null)
                        {
                            projFrom = boneTfQuery.TransformPoint(localOffsetQuery);
                        }
                    }
                }

                Vector3 projTo = target.transform.position + Vector3.up * 8.5f;
                float dist = Vector3.Distance(projFrom, projTo);
                // Example: distance 90 at speed 450 gives 0.2 s; distance 400 at speed 200 gives 2
                // s, clamped to 0.9. The speed floor of 80 keeps a low speed from making the
                // flight time explode.
                float liveTime = UnityEngine.Mathf.Clamp(dist / UnityEngine.Mathf.Max(80f, projSpeed), 0.08f, 0.9f);
                // Only upward-arc movement gets height. Example: distance 60 gives 3.3, kept
                // within 1.8–7.5.
                float arc = string.Equals(movType, "MOV_UPR", StringComparison.OrdinalIgnoreCase)
                    ? UnityEngine.Mathf.Clamp(dist * 0.055f, 1.8f, 7.5f)
                    : 0f;
                Color imbueProjectileColor = activeImbueSk != null
                    ? RensarenVfxPlayer.ParseHexColor(activeImbueSk.castColorHex, Color.white)
                    : Color.white;
                // The callback holds its own reference, so the hit is resolved against this
                // attack's target whenever the spawner calls it.
                RensarenMonsterAI capturedTarget = target;
                // The hit is handed to the projectile spawner's callback with isRanged true rather
                // than applied here; ApplyNormalAttackHit re-checks liveness when that callback
                // runs.
                RensarenEfpRuntime.SpawnProjectileWithEfp(baseSk, projFrom, projTo, imbueProjectileColor, liveTime, capturedTarget.transform, arc, 0f, false, 0f, 0f, () =>
                {
                    ApplyNormalAttackHit(wm, capturedTarget, tid4, baseSk, activeImbueSk, openedFromStealth, isMagicWeap, isRanged: true);
                });

                // Example: clip 1.0 and release 0.48 leave 0.46 of recovery, capped at 0.45;
                // remainders of 0.04 or less are skipped.
                float remainAfterRelease = UnityEngine.Mathf.Max(0f, effClipDur - releaseDelay - 0.06f);
                if (remainAfterRelease > 0.04f) yield return new WaitForSeconds(UnityEngine.Mathf.Min(remainAfterRelease, 0.45f));
                _normalAtkCo = null;
                _normalAtkTarget = null;
                yield break;
            }

            // A trail ribbon is drawn when berserk, an imbue or the skill's own mirage texture is
            // present.
            if (asm != null && (wm.Stats.IsBerserkActive || activeImbueSk != null || (baseSk != null && !string.IsNullOrEmpty(baseSk.mirageTex))))
            {
                RensarenSkillDef ribbonSk;
                if (wm.Stats.IsBerserkActive)
                {
                    // Berserk overrides the imbue and base skill with a fixed ribbon definition.
                    ribbonSk = new RensarenSkillDef
                    {
                        mirageTex = "mirage_texture_hwan.ddj",
                        hitColorHex = "#FFFFFF",
                        mirageLen = 160,
                    };
                }
                else
                {
                    ribbonSk = activeImbueSk ?? baseSk;
                }

                // Example: a 1.0 clip gives a 0.82 ribbon, kept between 0.30 and 1.15.
                float ribbonLifetime = UnityEngine.Mathf.Clamp(effClipDur * 0.82f, 0.30f, 1.15f);
                var mainRibbon = RensarenVfxPlayer.SpawnContinuousMirageRibbon(ribbonSk, asm, ribbonLifetime);
                // Created ribbons are kept in _activeNormalMirages; a null result is not stored.
                if (mainRibbon != null) _activeNormalMirages.Add(mainRibbon);
                // An offhand weapon gets its own ribbon with the same definition and lifetime.
                if (asm.HasOffhandWeapon)
                {
                    var offRibbon = RensarenVfxPlayer.SpawnContinuousMirageRibbon(ribbonSk, asm, ribbonLifetime, true);
                    if (offRibbon != null) _activeNormalMirages.Add(offRibbon);
                }
            }

            // 1. ĐÁNH VẬT LÝ CẬN CHIẾN THƯỜNG (Vũ khí vật lý / Tay trần) kèm thời gian trễ hai đòn.
            int rawHits = baseSk != null && baseSk.hitCount >= 2 ? 2 : 1;
            // Melee lands one or two hits; any skill hitCount of 2 or more is treated as exactly
            // 2.
            int hitCount = rawHits;
            if (hitCount == 2)
            {
                // The second hit is kept at least 0.16 after the first. Example: clip 1.0 puts the
                // first hit at 0.28 and the second at 0.6, inside [0.44, 0.78]. A 0.4 clip puts
                // the first at the 0.14 floor, and 0.24 is raised to 0.30.
                float hit2At = UnityEngine.Mathf.Clamp(effClipDur * 0.6f, UnityEngine.Mathf.Clamp(effClipDur * 0.28f, 0.14f, 0.42f) + 0.16f, UnityEngine.Mathf.Max(UnityEngine.Mathf.Clamp(effClipDur * 0.28f, 0.14f, 0.42f) + 0.18f, effClipDur * 0.78f));
                // Same first-hit expression as inside hit2At, so the gap waited below is never
                // negative.
                float releaseDelay = UnityEngine.Mathf.Clamp(effClipDur * 0.28f, 0.14f, 0.42f);
                yield return new WaitForSeconds(releaseDelay);
                // Liveness is re-checked after each wait because the hit timings span several
                // frames.
                if (wm == null || wm.Stats.IsDead || wm.PlayerCtrl == null || target == null || target.IsDead)
                {
                    _normalAtkCo = null;
                    _normalAtkTarget = null;
                    yield break;
                }

                wm.PlayerCtrl.FaceTowards(target.transform.position);
                ApplyNormalAttackHit(wm, target, tid4, baseSk, activeImbueSk, openedFromStealth, isMagicWeap, isRanged: false);

                // Only the gap between the two hits is waited, since releaseDelay has already
                // elapsed.
                yield return new WaitForSeconds(hit2At - releaseDelay);
                if (wm == null || wm.Stats.IsDead || wm.PlayerCtrl == null || target == null || target.IsDead)
                {
                    _normalAtkCo = null;
                    _normalAtkTarget = null;
                    yield break;
                }

                wm.PlayerCtrl.FaceTowards(target.transform.position);
                RensarenAudioManager.Instance?.PlayWeaponSwing(tid4, false, wm.Stats.IsBerserkActive);
                // The follow-up hit never counts as a stealth opener, so it gets neither the
                // guaranteed crit nor the 1.85 multiplier.
                ApplyNormalAttackHit(wm, target, tid4, baseSk, activeImbueSk, openedFromStealth: false, isMagicWeap, isRanged: false);

                // Recovery after two hits is capped at 0.48.
                float remainAfter2 = UnityEngine.Mathf.Clamp(effClipDur - hit2At - 0.05f, 0f, 0.48f);
                if (remainAfter2 > 0.04f) yield return new WaitForSeconds(remainAfter2);
            }
            else
            {
                // Example: clip 1.0 hits at 0.44, inside [0.18, 0.62]; clip 0.3 gives 0.132,
                // raised to 0.18 (upper bound max(0.22, 0.186)).
                float hit1At = UnityEngine.Mathf.Clamp(effClipDur * 0.44f, 0.18f, UnityEngine.Mathf.Max(0.22f, effClipDur * 0.62f));
                yield return new WaitForSeconds(hit1At);
                if (wm == null || wm.Stats.IsDead || wm.PlayerCtrl == null || target == null || target.IsDead)
                {
                    _normalAtkCo = null;
                    _normalAtkTarget = null;
                    yield break;
                }

                wm.PlayerCtrl.FaceTowards(target.transform.position);
                ApplyNormalAttackHit(wm, target, tid4, baseSk, activeImbueSk, openedFromStealth, isMagicWeap, isRanged: false);

                // Single-hit recovery is capped at 0.68, longer than the two-hit case.
                float remainAfter1 = UnityEngine.Mathf.Clamp(effClipDur - hit1At - 0.05f, 0f, 0.68f);
                if (remainAfter1 > 0.04f) yield return new WaitForSeconds(remainAfter1);
            }
            // Normal completion clears the same state as the early exits, allowing the next attack
            // to start.
            _normalAtkCo = null;
            _normalAtkTarget = null;
        }

        /// <summary>
        /// Resolves one landed or missed strike; it is called from each melee hit moment and from
        /// the projectile callback. The order is: avoidance rolls, damage, effects, damage
        /// application, MP steal, imbue statuses, then an optional chain.
        /// </summary>
        private void ApplyNormalAttackHit(
            RensarenWorldManager wm,
            RensarenMonsterAI target,
            int tid4,
            RensarenSkillDef baseSk,
            RensarenSkillDef activeImbueSk,
            bool openedFromStealth,
            bool isMagicWeap,
            bool isRanged)
        {
            // This repeats the coroutine's check because the projectile callback can run after
            // either side has died.
            if (wm == null || wm.Stats.IsDead || wm.PlayerCtrl == null || target == null || target.IsDead) return;
            {
                // Parry is reduced by the target's parry penalty and never goes below 0.
                int effMobParry = Mathf.Max(0, target.Def.parryRate - target.ParryPenalty);
                // Example: HitRate 30 against parry 10 gives 0.88 + 0.16 = 1.04, clamped to 0.98.
                // HitRate 0 against parry 50 gives 0.48, raised to 0.58.
                float hitChance = Mathf.Clamp(0.88f + (wm.Stats.HitRate - effMobParry) * 0.008f, 0.58f, 0.98f);
                // A miss only shows a marker and draws aggro; no damage or effects follow.
                if (UnityEngine.Random.value > hitChance)
                {
                    RensarenVfxPlayer.SpawnPk2HitCount(target.transform.position, 0, RensarenVfxPlayer.RensarenHitCountKind.Miss);
                    target.NotifyAggroOnly(wm.PlayerCtrl.transform);
                    return;
                }
                // Only non-magic hits can be blocked, at blockRatio percent capped at 50.
                if (!isMagicWeap && target.Def.blockRatio > 0
                    && UnityEngine.Random.Range(0, 100) < Mathf.Clamp(target.Def.blockRatio, 0, 50))
                {
                    RensarenVfxPlayer.SpawnPk2HitCount(target.transform.position, 0, RensarenVfxPlayer.RensarenHitCountKind.Block);
                    RensarenAudioManager.Instance?.PlayShieldBlock();
                    target.NotifyAggroOnly(wm.PlayerCtrl.transform);
                    return;
                }
            }

            // Crit: base bonus (cap 85 %).
            float critChance = Mathf.Clamp(0.04f + wm.Stats.CritBonus * 0.01f, 0.04f, 0.85f);
            // A stealth opener always counts as a crit; otherwise the chance runs from 4% up to
            // the 85% cap.
            bool playerCritHit = openedFromStealth || UnityEngine.Random.value < critChance;
            // Example: dmgFactorPct 150 gives 1.5; zero or negative values leave 1.
            float skillMult = baseSk != null && baseSk.dmgFactorPct > 0 ? baseSk.dmgFactorPct / 100f : 1f;

            float berserkDmgMult = wm.Stats.IsBerserkActive ? 1f + wm.Stats.BerserkDmgBonusPct * 0.01f : 1f;
            int rawMin = isMagicWeap ? wm.Stats.MagAtkMin : wm.Stats.PhyAtkMin;
            int rawMax = isMagicWeap ? wm.Stats.MagAtkMax : wm.Stats.PhyAtkMax;
            // The integer Random.Range excludes its maximum, so the +1 lets rawMax itself be
            // rolled.
            int baseAttack = UnityEngine.Random.Range(rawMin, rawMax + 1);
            // The imbue flat bonus applies only to physical hits and is scaled by the berserk
            // damage bonus.
            if (!isMagicWeap) baseAttack += Mathf.RoundToInt(wm.Stats.ImbueBonusDmg * berserkDmgMult);

            int targetDef = isMagicWeap ? target.EffectiveMagDef : target.EffectivePhyDef;
            // Defence is first scaled by the target's multipliers, then reduced by the matching
            // weaken/decay penalty, and floored at 0.
            targetDef = Mathf.RoundToInt(targetDef * target.DivisionDefMult * target.ActiveDefBuffMult);
            targetDef = Mathf.Max(0, targetDef - (isMagicWeap ? target.WeakenMagDefPenalty : target.DecayPhyDefPenalty));
            int absorb = isMagicWeap ? target.Def.magAbsorb : target.Def.phyAbsorb;
            // Example: absorb 100 gives 100/145 ≈ 0.69 of the damage.
            float absorbMult = absorb > 0 ? 100f / (100f + absorb * 0.45f) : 1f;
            float typeMult = isMagicWeap ? target.MagDamageTakenMult : target.PhyDamageTakenMult;
            // Unique bosses get an extra defence-based reduction. Example: defence 380 halves the
            // damage.
            float uniqueBossFin = target.IsUniqueBoss ? (1f / (1f + targetDef / 380f)) : 1f;
            // Example: attack 200, all multipliers 1, defence 100 gives 200 − 32 = 168; a crit
            // makes it 277 and a stealth opener 311. Damage never drops below 2.
            int rawFin = Mathf.Max(
                2,
                Mathf.RoundToInt((baseAttack * skillMult * typeMult * uniqueBossFin * absorbMult - targetDef * 0.32f)
                                 * (openedFromStealth ? 1.85f : (playerCritHit ? 1.65f : 1f))));

            // Tia chớp & va chạm hiệu ứng thường.
            Vector3 hitPoint = target.transform.position + Vector3.up * 8.5f;
            // The direction is flattened, and the effect faces back toward the player; a near-zero
            // offset uses the identity rotation.
            Vector3 hitDir = target.transform.position - wm.PlayerCtrl.transform.position; hitDir.y = 0f;
            Quaternion rot = hitDir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-hitDir.normalized, Vector3.up) : Quaternion.identity;
            Color hitColor = Color.white;

            if (wm.Stats.IsBerserkActive)
            {
                RensarenEfpRuntime.SpawnPhaseEfp(wm.Stats.GetActiveBerserkHitEfp(), hitPoint, rot, Color.white, 0.72f, null, 1.05f);
            }

            if (baseSk != null && !string.IsNullOrEmpty(baseSk.damageEfp))
                RensarenEfpRuntime.SpawnPhaseEfp(baseSk.damageEfp, hitPoint, rot, hitColor, 0.72f, null, 0.9f);
            // The critical cut effect shows only on physical melee crits.
            if (playerCritHit && !isRanged && !isMagicWeap)
            {
                RensarenEfpRuntime.SpawnPhaseEfp("hiteffect/hit_1_cut_critical.efp", hitPoint, rot, new Color(1f, 0.85f, 0.45f), 0.72f, null, 0.95f);
            }

            if (activeImbueSk != null)
            {
                // The superlative ice imbue skips the generic imbue visuals here because
                // ApplyActiveImbueStatus spawns its own hit effect.
                bool isSuperlativeIce = activeImbueSk.masteryId == 273
                    && activeImbueSk.baseCode != null
                    && activeImbueSk.baseCode.IndexOf("COLD_GIGONGTA_", StringComparison.OrdinalIgnoreCase) >= 0;
                if (!isSuperlativeIce)
                {
                    if (!string.IsNullOrEmpty(activeImbueSk.damageEfp))
                        RensarenEfpRuntime.SpawnPhaseEfp(activeImbueSk.damageEfp, hitPoint, rot, RensarenVfxPlayer.ParseHexColor(activeImbueSk.hitColorHex, Color.white), 0.72f, null, 0.85f);
                    else if (!isRanged)
                        RensarenVfxPlayer.SpawnSkillImpactVfx(activeImbueSk, target.transform.position, false);
                }
            }

            // Stealth hit marker.
            if (openedFromStealth)
            {
                RensarenVfxPlayer.SpawnFloatingDamage(
                    target.transform.position + Vector3.up * 22f,
                    "Ám Sát!",
                    new Color(0.72f, 0.55f, 1f));
            }

            // Damage is applied after the effects are spawned, with the player's transform as the
            // attacker.
            target.TakeDamage(rawFin, isCrit: playerCritHit, wm.PlayerCtrl.transform);

            if (wm.Stats.MpStealPct > 0 && rawFin > 0)
            {
                // Example: 10% steal on a 200 hit returns 5 MP (at least 2), capped at maxMp.
                int stolen = Mathf.Max(2, Mathf.RoundToInt(rawFin * wm.Stats.MpStealPct * 0.0025f));
                wm.Stats.CharData.mp = Mathf.Min(wm.Stats.CharData.maxMp, wm.Stats.CharData.mp + stolen);
            }

            // Statuses come from every active imbue buff, not only activeImbueSk.
            ApplyActiveImbueStatus(wm, target);
            // Chain imbues with a radius above 1 jump once to the nearest other living mob.
            if (activeImbueSk != null
                && string.Equals(activeImbueSk.aoeShape, "chain", StringComparison.OrdinalIgnoreCase)
                && activeImbueSk.aoeRadius > 1f)
            {
                RensarenMonsterAI nextMob = null;
                // The search starts at radius + 5 and shrinks to each closer mob found, so the
                // nearest one wins.
                float chainRange = activeImbueSk.aoeRadius + 5f;
                for (int i = 0; i < wm.ActiveMobs.Count; i++)
                {
                    RensarenMonsterAI mob = wm.ActiveMobs[i];
                    if (mob == null || mob == target || mob.IsDead) continue;
                    float dist = Vector3.Distance(target.transform.position, mob.transform.position);
                    if (dist <= chainRange)
                    {
                        chainRange = dist;
                        nextMob = mob;
                    }
                }
                if (nextMob != null)
                {
                    // Example: a 100 hit chains for 65, never less than 4; the chain hit is never
                    // a crit.
                    int chainDamage = Mathf.Max(4, Mathf.RoundToInt(rawFin * 0.65f));
                    RensarenEfpRuntime.SpawnChainArc(hitPoint, nextMob.transform.position + Vector3.up * 8.5f, new Color(0.55f, 0.9f, 1f), 0.3f, "vfx/lightning5");
                    nextMob.TakeDamage(chainDamage, false, wm.PlayerCtrl.transform);
                    // The chained mob also rolls imbue statuses, but the chain does not continue
                    // from it.
                    ApplyActiveImbueStatus(wm, nextMob);
                }
            }

            RensarenAudioManager.Instance?.PlayWeaponHit(tid4, playerCritHit, wm.Stats.IsBerserkActive);
        }

        /// <summary>
        /// Rolls status effects for each imbue buff on the player; each buff is looked up in the
        /// skill database, and unknown ids are skipped.
        /// </summary>
        private static void ApplyActiveImbueStatus(RensarenWorldManager wm, RensarenMonsterAI target)
        {
            if (wm?.Stats == null || target == null || target.IsDead) return;
            foreach (var b in wm.Stats.ActiveBuffs)
            {
                if (!b.isImbue) continue;
                var sk = RensarenWorldDatabase.Instance.GetSkill(b.skillId);
                if (sk == null) continue;
                // The superlative ice imbue has its own rules: a 5% roll freezes for 6 s, and
                // otherwise a second independent roll applies frostbite. At the default 25% that
                // is about 23.75% of hits overall.
                if (sk.masteryId == 273 && sk.baseCode != null && sk.baseCode.IndexOf("COLD_GIGONGTA_", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Color iceColor = RensarenVfxPlayer.ParseHexColor(sk.castColorHex, new Color(0.25f, 0.7f, 1f));
                    // Without a player controller the effect rotation falls back to the
                    // world-forward direction.
                    Vector3 origin = wm.PlayerCtrl != null ? (target.transform.position - wm.PlayerCtrl.transform.position) : Vector3.forward;
                    origin.y = 0f;
                    Quaternion rot = origin.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-origin.normalized, Vector3.up) : Quaternion.identity;
                    if (!string.IsNullOrEmpty(sk.damageEfp))
                        RensarenEfpRuntime.SpawnPhaseEfp(sk.damageEfp, target.transform.position + Vector3.up * 8.5f, rot, iceColor, 0.72f, null, 0.85f);
                    if (!string.IsNullOrEmpty(sk.sfxHit)) RensarenAudioManager.Instance?.PlaySfx(sk.sfxHit, 0.88f);
                    int frostbiteChance = sk.statusChancePct > 0 ? sk.statusChancePct : 25;
                    float duration = sk.statusDurationSec > 0.5f ? sk.statusDurationSec : 10f;
                    if (UnityEngine.Random.Range(0, 100) < 5)
                    {
                        target.ApplyStatusEffect("freeze", 6f, wm.PlayerCtrl.transform);
                        RensarenEfpRuntime.AttachMonsterStatusVfx(target, "freeze", 6f);
                    }
                    else if (UnityEngine.Random.Range(0, 100) < frostbiteChance)
                    {
                        target.ApplyStatusEffect("frostbite", duration, wm.PlayerCtrl.transform);
                        RensarenEfpRuntime.AttachMonsterStatusVfx(target, "frostbite", duration);
                    }
                    // Ice imbues never fall through to the generic status roll.
                    continue;
                }
                if (string.IsNullOrEmpty(sk.statusEffect)) continue;
                // The chance has a 20% floor. Example: statusChancePct 10 rolls at 20%.
                if (UnityEngine.Random.Range(0, 100) >= Mathf.Max(20, sk.statusChancePct)) continue;
                // Without a configured duration above 0.5 s, statuses last 4 s.
                float applyDuration = sk.statusDurationSec > 0.5f ? sk.statusDurationSec : 4f;
                target.ApplyStatusEffect(sk.statusEffect, applyDuration, wm.PlayerCtrl.transform);
                RensarenEfpRuntime.AttachMonsterStatusVfx(target, sk.statusEffect, applyDuration);
            }
        }

        /// <summary>
        /// Computes how far a skill can reach from the equipped weapon, the skill's own range and
        /// the player's range bonuses. It returns 16 when there is no character data or skill.
        /// </summary>
        public float GetEffectiveSkillRange(RensarenSkillDef sk)
        {
            var mgr = RensarenWorldManager.Instance;
            if (mgr?.Stats?.CharData == null || sk == null) return 16f;
            var weapRange = RensarenWorldDatabase.Instance.GetItem(mgr.Stats.CharData.weaponId);
            // A missing weapon item reads as type 0, which takes the non-ranged branch.
            int weapTid4Range = weapRange != null ? weapRange.typeId4 : 0;
            // Bows (typeId4 6) and crossbows (12): at least 180 reach instead of the weapon range.
            bool isRanged = weapTid4Range == 6 || weapTid4Range == 12;
            // Bows and crossbows always reach at least 180.
            float effWeaponRange = isRanged ? Mathf.Max(weapRange.range, 180f) : GetEffectiveWeaponRange(weapRange);
            // Explicit skill range only extends reach.
            float baseRange = Mathf.Max(effWeaponRange, sk.range > 3 ? sk.range : 16f);
            // Mastery 514 skills gain the wizard range bonus only when the player stats say that
            // skill qualifies.
            if (sk.masteryId == 514)
            {
                if (mgr.Stats.WizardRangeBonus > 0 && RensarenPlayerStats.UsesWizardRangeBonus(sk))
                    baseRange += mgr.Stats.WizardRangeBonus;
            }
            else if (sk.skillType == "attack")
            {
                // Bow and crossbow attack skills add BonusRange. Example: weapon range 100 becomes
                // 180, skill range 0 uses 16, so reach is 180, and a bonus of 20 makes it 200.
                if (weapTid4Range == 6 || weapTid4Range == 12)
                {
                    if (mgr.Stats.BonusRange > 0) baseRange += mgr.Stats.BonusRange;
                }
            }
            // This ice skill with an explicit range replaces everything computed above, including
            // bonuses.
            if (sk.masteryId == 273 && sk.baseCode != null && sk.baseCode.IndexOf("COLD_BINGPAN_", StringComparison.OrdinalIgnoreCase) >= 0
                && sk.range > 3)
            {
                baseRange = sk.range;
            }
            // Charge skills always reach at least 65.
            if (sk.subKind == "charge") baseRange = Mathf.Max(baseRange, 65f);
            return baseRange;
        }

    }
}

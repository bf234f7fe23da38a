/*
 * These methods resolve the moment a player skill lands: trap bursts, chained bolt hops,
 * multi-step hits with splash, spread hops, taunt hits and debuff hits. Each full method first
 * returns if the world manager, its stats or the player controller is missing. It then asks
 * RensarenEfpRuntime.SpawnPhaseEfp for an effect and uses RensarenVfxPlayer.SpawnSkillImpactVfx
 * when that returns false, plays a sound, and sends damage through ApplySkillHit, or through
 * RollSkillHit and ComputeSkillDamage for debuffs. Area variants add living mobs from
 * wm.ActiveMobs within a radius and scale their damage by a falloff taken from secondaryDmgPct.
 * Camera shake, drains and damage-over-time start only when the step's hit index is 0.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenCombatSystem : MonoBehaviour
    {
        /// <summary>AoE spell trap mark (efp_log tg_kemona); trigger → area hit.</summary>
        private void ApplyTrapBurst(
            RensarenWorldManager wm,
            RENSAREN.Core.RensarenSkillDef trapSk,
            Vector3 pos,
            RensarenMonsterAI triggerMob,
            Color trapCol)
        {
            // The hit path below is handed wm, so a missing manager, stats or controller makes the
            // trap do nothing at all, effects included.
            if (wm == null || wm.Stats == null || wm.PlayerCtrl == null)
            {
                return;
            }

            // Lift the trap burst above the tile spawn point.
            if (!RensarenEfpRuntime.SpawnPhaseEfp(
                trapSk.hitEfp,
                pos + Vector3.up * 4f,
                Quaternion.identity,
                trapCol,
                0f,
                null))
            {
                // Reached only when SpawnPhaseEfp returns false for the skill's hit effect, so the
                // generic area impact is shown instead.
                RensarenVfxPlayer.SpawnSkillImpactVfx(trapSk, pos, isAoE: true);
            }

            // The same clip plays for every trap, whatever skill set it.
            RensarenAudioManager.Instance?.PlaySfx("usk_wizard_fire_hit_b.wav", 0.94f);
            if (trapSk.shakeCam > 0)
            {
                // Shake strength is 42% of the skill's shakeCam for 0.28 seconds; shakeCam 5 gives
                // 2.1.
                wm.WorldCam?.TriggerShake(trapSk.shakeCam * 0.42f, 0.28f);
            }

            // A radius of 1 or less counts as unset and falls back to 70 units.
            float rad = trapSk.aoeRadius > 1f ? trapSk.aoeRadius : 70f;
            // Clamped to at least one, so maxTargets of 0 or below still hits one mob and the list
            // capacity stays positive.
            int maxHit = Mathf.Max(1, trapSk.maxTargets);
            // A secondaryDmgPct strictly between 0 and 100 becomes the fraction left after the
            // cut, so 30 gives 0.7; 0, 100 or anything outside that range gives 0.65.
            float falloff = trapSk.secondaryDmgPct > 0 && trapSk.secondaryDmgPct < 100
                ? 1f - trapSk.secondaryDmgPct * 0.01f
                : 0.65f;

            var targets = new List<RensarenMonsterAI>(maxHit);
            // Adding the trigger mob first gives it index 0, and with it full damage. It also
            // counts toward maxHit.
            if (triggerMob != null && !triggerMob.IsDead)
            {
                targets.Add(triggerMob);
            }

            if (wm.ActiveMobs != null)
            {
                // The scan stops as soon as maxHit is reached. Mobs are taken in ActiveMobs order,
                // not sorted by distance, so list order decides who is hit when more mobs qualify
                // than fit.
                for (int i = 0; i < wm.ActiveMobs.Count && targets.Count < maxHit; i++)
                {
                    RensarenMonsterAI mob = wm.ActiveMobs[i];
                    // Skipping the trigger mob here keeps it from being hit twice.
                    if (mob == null || mob == triggerMob || mob.IsDead)
                    {
                        continue;
                    }

                    // The distance is full 3D, so a height difference also counts against the
                    // radius.
                    if (Vector3.Distance(pos, mob.transform.position) <= rad)
                    {
                        targets.Add(mob);
                    }
                }
            }

            for (int ti = 0; ti < targets.Count; ti++)
            {
                // Only index 0 is unscaled. If the trigger mob was null or dead, the first mob
                // found in the radius takes full damage instead.
                float scale = ti == 0 ? 1f : falloff;
                // Each target gets a separate ApplySkillHit call with the same two flags that the
                // bolt and spread hops pass.
                ApplySkillHit(wm, trapSk, targets[ti], scale, true, false);
            }
        }

        /// <summary>Chained bolt hop: lands the bolt FX and damages the hop target.</summary>
        private void ApplyBoltHop(
            RensarenWorldManager wm,
            RENSAREN.Core.RensarenSkillDef sk,
            Color boltCol,
            string impactSfx,
            float secRet,
            int hopIdx,
            RensarenMonsterAI mob,
            Vector3 impGround)
        {
            // Nothing happens, effects included, unless the manager, stats and controller all
            // exist.
            if (wm == null || wm.Stats == null || wm.PlayerCtrl == null)
            {
                return;
            }

            // A bolt hop shows the skill's damageEfp, not its hitEfp, raised 10 units above the
            // impact ground point.
            if (!RensarenEfpRuntime.SpawnPhaseEfp(
                sk.damageEfp,
                impGround + Vector3.up * 10f,
                Quaternion.identity,
                boltCol,
                0f,
                null))
            {
                RensarenVfxPlayer.SpawnSkillImpactVfx(sk, impGround, isAoE: false);
            }

            // The first hop plays at 0.94 volume and every later hop at 0.78.
            RensarenAudioManager.Instance?.PlaySfx(impactSfx, hopIdx == 0 ? 0.94f : 0.78f);
            // The effect and sound play even if the hop target died in flight; only the damage is
            // skipped.
            if (mob != null && !mob.IsDead)
            {
                // Hop 0 deals full damage and every later hop uses the same secRet factor, with no
                // compounding. With secRet 0.6 the hops scale 1, 0.6, 0.6.
                ApplySkillHit(wm, sk, mob, hopIdx == 0 ? 1f : secRet, true, false);
            }
        }

        /// <summary>
        /// Resolves one step hit: optional impact FX, the primary hit, area splash,
        /// then drain and damage-over-time follow-ups.
        /// </summary>
        private void ResolveStepHit(
            RensarenWorldManager wm,
            RENSAREN.Core.RensarenSkillDef sk,
            RENSAREN.Data.RensarenSavedCharacter ch,
            Color fxCol,
            RENSAREN.Core.RensarenSkillDef capStepSk,
            RensarenMonsterAI capTarget,
            Vector3 capFallbackPos,
            RENSAREN.Core.RensarenSkillShotFx capShotFx,
            int capHitIdx,
            bool stepStealthCrit,
            float perHitScale,
            bool useExactStepMultipliers,
            bool fromProjectileArrival)
        {
            // A missing manager, stats or controller aborts the whole step, including drain and
            // damage-over-time.
            if (wm == null || wm.Stats == null || wm.PlayerCtrl == null)
            {
                return;
            }

            // The live target's position anchors the effects; a dead or null target falls back to
            // capFallbackPos.
            Vector3 hitPos = capTarget != null && !capTarget.IsDead
                ? capTarget.transform.position
                : capFallbackPos;

            if (fromProjectileArrival)
            {
                // Targeted instant bursts spawn hit VFX + SFX when the snapshot fires (PK2 act_s);
                // replaying hit_1 again here has arrived too late to read and looks like a second cast.
                bool usesGigongjangHitFx =
                    !string.IsNullOrEmpty(capStepSk.hitEfp)
                    && capStepSk.hitEfp.IndexOf("geomgi_hit", StringComparison.OrdinalIgnoreCase) >= 0;
                // The "cold_gigongjang_hit" path does not contain "geomgi_hit", so the two
                // gigongjang flags never overlap. Together with the bow flags they choose the
                // impact height, scale and facing.
                bool usesColdGigongjangHitFx =
                    !string.IsNullOrEmpty(capStepSk.hitEfp)
                    && capStepSk.hitEfp.IndexOf("cold_gigongjang_hit", StringComparison.OrdinalIgnoreCase) >= 0;
                // Either the "hit_3_critical" or the "hit_3_bowcritical" substring marks the bow
                // critical impact.
                bool usesBowCriticalImpactFx =
                    !string.IsNullOrEmpty(capStepSk.hitEfp)
                    && (capStepSk.hitEfp.IndexOf("hit_3_critical", StringComparison.OrdinalIgnoreCase) >= 0
                        || capStepSk.hitEfp.IndexOf("hit_3_bowcritical", StringComparison.OrdinalIgnoreCase) >= 0);
                // Critical is excluded here because "hit_3_bowcritical" also contains "hit_3_bow";
                // without this, both bow flags would be set.
                bool usesBowImpactFx = !usesBowCriticalImpactFx
                    && !string.IsNullOrEmpty(capStepSk.hitEfp)
                    && capStepSk.hitEfp.IndexOf("hit_3_bow", StringComparison.OrdinalIgnoreCase) >= 0;
                // Cold gigongjang effects sit 10 units up, the other flagged effects 8.5 units up,
                // and any other effect sits at the hit position.
                Vector3 impactPos = usesColdGigongjangHitFx
                    ? hitPos + Vector3.up * 10f
                    : usesGigongjangHitFx || usesBowCriticalImpactFx || usesBowImpactFx
                        ? hitPos + Vector3.up * 8.5f
                        : hitPos;
                // Compact PK2 atk1 hits, plus warlock pencil strikes: keep the base
                // raw hit_1 readable without letting crit/bow variants become visual noise.
                float hitFxScale = usesGigongjangHitFx ? 0.78f : usesBowCriticalImpactFx ? 0.62f : usesBowImpactFx ? 0.65f : 1f;
                // This is the flat direction from the player to the target. The bow and cold
                // effects below turn to face along it.
                Vector3 awayHitDir = hitPos - wm.PlayerCtrl.transform.position;
                // Zeroing y keeps a height difference from tilting the effect.
                awayHitDir.y = 0f;
                // Bow and cold impacts face back toward the player because the direction is
                // negated. If the target is within 0.1 units horizontally (sqrMagnitude 0.01 or
                // less), identity is used, since the direction would be near zero.
                Quaternion impactRot = (usesBowCriticalImpactFx || usesBowImpactFx || usesColdGigongjangHitFx)
                    && awayHitDir.sqrMagnitude > 0.01f
                        ? Quaternion.LookRotation(-awayHitDir.normalized, Vector3.up)
                        : Quaternion.identity;
                // The result is kept so the generic impact fallback below runs only when this
                // effect did not spawn.
                bool stepHitSpawned = RensarenEfpRuntime.SpawnPhaseEfp(capStepSk.hitEfp, impactPos, impactRot, fxCol, 0.9f, null, hitFxScale);
                // damageEfp spawns as a second layer, 6 units up, only when it differs from hitEfp
                // (ignoring case), so the same effect never plays twice.
                if (!string.IsNullOrEmpty(capStepSk.damageEfp)
                    && !string.Equals(capStepSk.damageEfp, capStepSk.hitEfp, StringComparison.OrdinalIgnoreCase))
                {
                    RensarenEfpRuntime.SpawnPhaseEfp(
                        capStepSk.damageEfp,
                        hitPos + Vector3.up * 6f,
                        impactRot,
                        fxCol,
                        0.72f);
                }

                // The shot's second hit effect is added at ground level, with the same rule that
                // skips it when it matches hitEfp.
                if (capShotFx != null
                    && !string.IsNullOrEmpty(capShotFx.hitEfp2)
                    && !string.Equals(capShotFx.hitEfp2, capStepSk.hitEfp, StringComparison.OrdinalIgnoreCase))
                {
                    RensarenEfpRuntime.SpawnPhaseEfp(capShotFx.hitEfp2, hitPos, Quaternion.identity, fxCol, 1f);
                }
                // Blood shows only for non-magic skills on a live target. It uses the impact
                // facing, or the player's rotation when that facing is identity.
                if (capStepSk.bloodSplash && capTarget != null && !capTarget.IsDead && !capStepSk.isMagic)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp(
                        "hiteffect/hit_2_redblood.efp",
                        hitPos + Vector3.up * 8.5f,
                        impactRot != Quaternion.identity ? impactRot : wm.PlayerCtrl.transform.rotation,
                        Color.white,
                        0.45f,
                        null,
                        0.78f);
                }
                // The fallback is the area version when the step skill's radius is over 1.
                if (!stepHitSpawned)
                {
                    RensarenVfxPlayer.SpawnSkillImpactVfx(capStepSk, hitPos, isAoE: capStepSk.aoeRadius > 1f);
                }
                // The hit sound plays here only on the projectile-arrival path.
                if (!string.IsNullOrEmpty(capStepSk.sfxHit))
                {
                    RensarenAudioManager.Instance?.PlaySfx(capStepSk.sfxHit, 0.9f);
                }
            }

            // Primary damage goes only to a live target. The fifth argument is true on hit index 0
            // or for any skill with a positive statusChancePct. stepStealthCrit is passed only for
            // this target, never for splash victims.
            if (capTarget != null && !capTarget.IsDead)
            {
                ApplySkillHit(wm, capStepSk, capTarget, perHitScale, capHitIdx == 0 || capStepSk.statusChancePct > 0, useExactStepMultipliers, stepStealthCrit);
            }

            // primary stays empty when there is no splash, so the drain and damage-over-time code
            // below then only touches capTarget.
            var primary = new List<RensarenMonsterAI>();
            // aoeRadius over 1 is used as it stands. Otherwise untargeted skills get 24 and
            // targeted single skills get 0, which fails the range check below.
            float range = capStepSk.aoeRadius > 1f
                ? capStepSk.aoeRadius
                : (!capStepSk.targetRequired ? 24f : 0f);
            // Splash needs a range and at least one of these: more than one max target, no
            // required target, or the "self_circle" shape. A targeted skill with aoeRadius 40 and
            // maxTargets 1 does not splash.
            if (range > 1f && (capStepSk.maxTargets > 1 || !capStepSk.targetRequired || capStepSk.aoeShape == "self_circle"))
            {
                // A "self_circle" always centres on capFallbackPos; other shapes centre on the
                // live target when there is one.
                var anchorPos = capTarget != null && !capTarget.IsDead && capStepSk.aoeShape != "self_circle"
                    ? capTarget.transform.position
                    : capFallbackPos;
                var casterPos = wm.PlayerCtrl.transform.position;
                // Aim toward the live target, otherwise along the player's visual forward.
                Vector3 fwd = capTarget != null && !capTarget.IsDead
                    ? (capTarget.transform.position - casterPos)
                    : wm.PlayerCtrl.VisualForward;
                fwd.y = 0f;
                // A target standing on the caster would give a near-zero vector, so the visual
                // forward is used before normalizing.
                if (fwd.sqrMagnitude < 0.01f)
                {
                    fwd = wm.PlayerCtrl.VisualForward;
                }

                fwd.Normalize();

                // CollectAoeTargets gets the step skill, primary target, caster and anchor
                // positions, flat forward and range. It returns the victims and point pairs that
                // are drawn as chain arcs further down.
                primary = CollectAoeTargets(wm, capStepSk, capTarget, casterPos, anchorPos, fwd, range,
                    out var chainSegments);
                // Same rule as the trap falloff, but the default is 0.85; a secondaryDmgPct of 40
                // gives 0.6.
                float falloff = capStepSk.secondaryDmgPct > 0 && capStepSk.secondaryDmgPct < 100
                    ? 1f - capStepSk.secondaryDmgPct * 0.01f
                    : 0.85f;
                // Per-victim effects play on hit index 0 or for skills with a real radius, so
                // repeated steps of a non-area skill don't stack splash effects.
                bool firstHopForEfp = capHitIdx == 0 || capStepSk.aoeRadius > 1f;
                // Marks the case where there was no live target to hit directly, which changes the
                // first victim's scale and the self_circle sound below.
                bool usedAnchorAsSoleTarget = capTarget == null || capTarget.IsDead;
                // With the chain shape and falloff 0.85, victims scale 0.85, 0.7225, 0.614 by
                // index. Without a live target the first gets 1 and the second still gets 0.7225.
                // Other shapes use a flat 0.85.
                for (int i = 0; i < primary.Count; i++)
                {
                    var t = primary[i];
                    // With no live target, the first victim takes full damage; the rest use node falloff.
                    float dmgScale = usedAnchorAsSoleTarget && i == 0
                        ? 1f
                        : capStepSk.aoeShape == "chain"
                            ? Mathf.Pow(falloff, i + 1)
                            : falloff;
                    // The final scale is dmgScale times perHitScale; chain index 1 with
                    // perHitScale 0.5 gives about 0.361. Splash hits never receive the
                    // stealth-crit flag.
                    ApplySkillHit(
                        wm,
                        capStepSk,
                        t,
                        dmgScale * perHitScale,
                        capHitIdx == 0 || capStepSk.statusChancePct > 0,
                        useExactStepMultipliers);
                    if (firstHopForEfp)
                    {
                        // Debuff steps with no damageEfp, whose hitEfp equals the shot's
                        // followEfp, skip this per-victim splash effect; the slash streak and
                        // blood below still apply.
                        bool fxOwnedBySecondarySpray =
                            string.IsNullOrEmpty(capStepSk.damageEfp)
                            && string.Equals(capStepSk.subKind, "debuff", StringComparison.OrdinalIgnoreCase)
                            && capShotFx != null
                            && !string.IsNullOrEmpty(capShotFx.followEfp)
                            && string.Equals(capStepSk.hitEfp, capShotFx.followEfp, StringComparison.OrdinalIgnoreCase);
                        // damageEfp is preferred for the splash, with hitEfp used when it is
                        // empty.
                        string splashFx = !string.IsNullOrEmpty(capStepSk.damageEfp) ? capStepSk.damageEfp : capStepSk.hitEfp;
                        if (!fxOwnedBySecondarySpray)
                        {
                            bool usesCriticalSparkFx = !string.IsNullOrEmpty(splashFx)
                                && splashFx.IndexOf("hit_3_critical", StringComparison.OrdinalIgnoreCase) >= 0;
                            bool usesNormalSparkFx = !string.IsNullOrEmpty(splashFx)
                                && splashFx.IndexOf("hit_3_normal", StringComparison.OrdinalIgnoreCase) >= 0;
                            // Critical sparks scale to 0.58, normal sparks to 0.68, and everything
                            // else to 0.9.
                            float sparkScale = usesCriticalSparkFx ? 0.58f : (usesNormalSparkFx ? 0.68f : 0.9f);
                            // Dust effects get 0 for this argument instead of 0.72.
                            float dustParticleRate = !string.IsNullOrEmpty(splashFx)
                                && splashFx.IndexOf("hit_4_dust_", StringComparison.OrdinalIgnoreCase) >= 0
                                    ? 0f
                                    : 0.72f;
                            // The effect spawns 8.5 units above each victim; if it fails to spawn,
                            // the single-target impact is shown there instead.
                            if (!RensarenEfpRuntime.SpawnPhaseEfp(
                                splashFx,
                                t.transform.position + Vector3.up * 8.5f,
                                Quaternion.identity,
                                fxCol,
                                dustParticleRate,
                                null,
                                sparkScale))
                            {
                                RensarenVfxPlayer.SpawnSkillImpactVfx(capStepSk, t.transform.position, isAoE: false);
                            }
                        }

                        // Any slashEfp whose path lacks "pierce" draws a streak on each victim,
                        // using the shot's slashRotDeg and the player's rotation.
                        if (capShotFx != null && !string.IsNullOrEmpty(capShotFx.slashEfp)
                            && capShotFx.slashEfp.IndexOf("pierce", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            RensarenEfpRuntime.SpawnSlashStreak(
                                capShotFx.slashEfp,
                                t.transform.position,
                                fxCol,
                                capShotFx.slashRotDeg,
                                0.38f,
                                wm.PlayerCtrl.transform.rotation);
                        }
                        // Splash blood is a little smaller than the primary blood (0.72 against
                        // 0.78) and always uses the player's rotation.
                        if (capStepSk.bloodSplash && !capStepSk.isMagic)
                        {
                            RensarenEfpRuntime.SpawnPhaseEfp(
                                "hiteffect/hit_2_redblood.efp",
                                t.transform.position + Vector3.up * 8.5f,
                                wm.PlayerCtrl.transform.rotation,
                                Color.white,
                                0.42f,
                                null,
                                0.72f);
                        }
                    }
                }

                // A self_circle step with no live target, at least one victim and not arriving
                // from a projectile never ran the arrival branch that plays sfxHit, so the sound
                // plays here instead.
                if (usedAnchorAsSoleTarget && primary.Count > 0 && !fromProjectileArrival
                    && string.Equals(capStepSk.aoeShape, "self_circle", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(capStepSk.sfxHit))
                {
                    // The sound is skipped when it is the same clip as the shot's swing sound, so
                    // that clip is not heard twice.
                    if (capShotFx == null || !string.Equals(capStepSk.sfxHit, capShotFx.swingSfx, StringComparison.OrdinalIgnoreCase))
                    {
                        RensarenAudioManager.Instance?.PlaySfx(capStepSk.sfxHit, 0.88f);
                    }
                }

                // Arcs are drawn only on hit index 0, only when CollectAoeTargets returned
                // segments, and never for masteryId 259.
                if (capHitIdx == 0 && chainSegments.Count > 0 && capStepSk.masteryId != 259)
                {
                    // Only the chain shape or masteryId 274 draws arcs.
                    if (capStepSk.aoeShape == "chain" || capStepSk.masteryId == 274)
                    {
                        string chainFx = capStepSk.masteryId == 259
                            ? "vfx/etc_mirage_fire"
                            : "vfx/lightning5";
                        // One arc is drawn per segment, from its first point to its second, in the
                        // step colour.
                        foreach (var seg in chainSegments)
                        {
                            RensarenEfpRuntime.SpawnChainArc(seg.Item1, seg.Item2, fxCol, 0.32f, chainFx);
                        }
                    }
                }
            }

            // Shake reads sk, the outer skill, not capStepSk; it lasts 0.22 seconds at 42%
            // strength.
            if (capHitIdx == 0 && sk.shakeCam > 0)
            {
                wm.WorldCam?.TriggerShake(sk.shakeCam * 0.42f, 0.22f);
            }

            // The drain reads sk and needs a live capTarget. Splash victims alone do not trigger
            // it.
            if (capHitIdx == 0 && sk.subKind == "hp_drain" && capTarget != null && !capTarget.IsDead)
            {
                // The base heal is healAmount plus 45% of MagAtkMin, with a floor of 35.
                // healAmount 20 and MagAtkMin 100 give 65.
                int heal = Mathf.Max(35, sk.healAmount + Mathf.RoundToInt(wm.Stats.MagAtkMin * 0.45f));
                // Each splash victim adds 65% of the base, rounded. A heal of 65 with two victims
                // gives 65 + 2×42 = 149. Every listed victim counts, including ones this step
                // killed.
                int total = heal + primary.Count * Mathf.RoundToInt(heal * 0.65f);
                // The saved character's hp is changed directly and capped at maxHp.
                ch.hp = Mathf.Min(ch.maxHp, ch.hp + total);
                // The floating text shows the full amount, even when the cap lowered the real
                // gain.
                RensarenVfxPlayer.SpawnFloatingDamage(wm.PlayerCtrl.transform.position + Vector3.up * 14f,
                    $"+{total} Sinh lực", new Color(0.95f, 0.35f, 0.55f));
                // A projectile runs from the target back to the player to show the drain.
                RensarenEfpRuntime.SpawnProjectileWithEfp(sk, capTarget.transform.position + Vector3.up * 9f,
                    wm.PlayerCtrl.transform.position + Vector3.up * 11f, new Color(0.95f, 0.25f, 0.55f),
                    0.28f, wm.PlayerCtrl.transform, -1f, 0f, false);
                // Only victims still alive get a return projectile, although every victim counted
                // toward the heal.
                for (int i = 0; i < primary.Count; i++)
                {
                    if (primary[i] != null && !primary[i].IsDead)
                    {
                        RensarenEfpRuntime.SpawnProjectileWithEfp(sk, primary[i].transform.position + Vector3.up * 9f,
                            wm.PlayerCtrl.transform.position + Vector3.up * 11f, new Color(0.95f, 0.25f, 0.55f),
                            0.32f, wm.PlayerCtrl.transform);
                    }
                }
            }
            else if (capHitIdx == 0 && sk.subKind == "mp_drain" && capTarget != null && !capTarget.IsDead)
            {
                // The restore is dotDmgPerSec when it is positive, otherwise mpPassiveBonus, plus
                // 45% of MagAtkMin, with a floor of 40. An mpPassiveBonus of 30 and MagAtkMin 100
                // give 75. Splash victims add nothing.
                int restore = Mathf.Max(40, (sk.dotDmgPerSec > 0 ? sk.dotDmgPerSec : sk.mpPassiveBonus)
                    + Mathf.RoundToInt(wm.Stats.MagAtkMin * 0.45f));
                // mp is capped at maxMp.
                ch.mp = Mathf.Min(ch.maxMp, ch.mp + restore);
                RensarenVfxPlayer.SpawnFloatingDamage(wm.PlayerCtrl.transform.position + Vector3.up * 14f,
                    $"+{restore} Nội lực", new Color(0.4f, 0.78f, 1f));
                RensarenEfpRuntime.SpawnProjectileWithEfp(sk, capTarget.transform.position + Vector3.up * 9f,
                    wm.PlayerCtrl.transform.position + Vector3.up * 11f, new Color(0.4f, 0.78f, 1f),
                    0.28f, wm.PlayerCtrl.transform);
            }

            if (capHitIdx == 0)
            {
                // Both curse and field kinds start one tick coroutine for the target and one for
                // each living splash victim, on hit index 0 only.
                if (sk.subKind == "dot_curse" || sk.subKind == "dot_field")
                {
                    if (capTarget != null && !capTarget.IsDead)
                    {
                        // The coroutines run on this component, so they stop if its GameObject is
                        // disabled or destroyed.
                        StartCoroutine(CoApplyDotTicks(wm, capTarget, sk, fxCol, false));
                    }

                    for (int i = 0; i < primary.Count; i++)
                    {
                        if (primary[i] != null && !primary[i].IsDead)
                        {
                            StartCoroutine(CoApplyDotTicks(wm, primary[i], sk, fxCol, false));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// This overload always marks the call as a projectile arrival, so its callers get the
        /// impact effects and hit sound.
        /// </summary>
        private void ResolveStepHit(
            RensarenWorldManager wm,
            RENSAREN.Core.RensarenSkillDef sk,
            RENSAREN.Data.RensarenSavedCharacter ch,
            Color fxCol,
            RENSAREN.Core.RensarenSkillDef capStepSk,
            RensarenMonsterAI capTarget,
            Vector3 capFallbackPos,
            RENSAREN.Core.RensarenSkillShotFx capShotFx,
            int capHitIdx,
            bool stepStealthCrit,
            float perHitScale,
            bool useExactStepMultipliers)
        {
            ResolveStepHit(wm, sk, ch, fxCol, capStepSk, capTarget, capFallbackPos, capShotFx, capHitIdx, stepStealthCrit, perHitScale, useExactStepMultipliers, true);
        }

        private void ApplySpreadHop(
            RensarenWorldManager wm,
            Color fxCol,
            RENSAREN.Core.RensarenSkillDef capSpSk,
            bool capStealth,
            RensarenMonsterAI mob,
            Vector3 impPos,
            int hopIdx,
            float hopRetention,
            float perHitScale)
        {
            // Nothing happens, effects included, unless the manager, stats and controller all
            // exist.
            if (wm == null || wm.Stats == null || wm.PlayerCtrl == null)
            {
                return;
            }

            // The spread hop's hitEfp spawns at impPos with no height offset.
            if (!RensarenEfpRuntime.SpawnPhaseEfp(
                    capSpSk.hitEfp,
                    impPos,
                    Quaternion.identity,
                    fxCol,
                    0.9f,
                    null))
            {
                RensarenVfxPlayer.SpawnSkillImpactVfx(capSpSk, impPos, isAoE: false);
            }

            // Skills with no sfxHit stay silent here.
            if (!string.IsNullOrEmpty(capSpSk.sfxHit))
            {
                RensarenAudioManager.Instance?.PlaySfx(capSpSk.sfxHit, 0.92f);
            }

            // The effect and sound still play if the mob is gone; only the damage needs a live
            // mob.
            if (mob != null && !mob.IsDead)
            {
                // Retention compounds per hop: retention 0.7 at hop 2 with perHitScale 1 gives
                // 0.49, and hop 0 always gets just perHitScale.
                float scaleHop = Mathf.Pow(hopRetention, hopIdx) * perHitScale;
                // A forced stealth crit can only happen on hop 0, and only when capStealth is set.
                ApplySkillHit(
                    wm,
                    capSpSk,
                    mob,
                    scaleHop,
                    true,
                    false,
                    forceStealthCrit: hopIdx == 0 && capStealth);
            }
        }
        /// <summary>
        /// Lands a taunt: shows an effect, pulls the target's aggro and rolls for a status effect.
        /// It deals no damage.
        /// </summary>
        private void ApplyTauntHit(
            RensarenWorldManager wm,
            RENSAREN.Core.RensarenSkillDef sk,
            RensarenMonsterAI capTarget,
            Vector3 capFallback,
            string hitEfpPath,
            Vector3 tgtOff,
            Color hitCol)
        {
            // Nothing happens, effects included, unless the manager, stats and controller all
            // exist.
            if (wm == null || wm.Stats == null || wm.PlayerCtrl == null)
            {
                return;
            }

            // A dead or null target falls back to capFallback for the effect position.
            Vector3 hitPos = capTarget != null && !capTarget.IsDead
                ? capTarget.transform.position
                : capFallback;

            // tgtOff shifts only this effect; the fallback impact sits at the unshifted position.
            if (!RensarenEfpRuntime.SpawnPhaseEfp(hitEfpPath, hitPos + tgtOff, Quaternion.identity, hitCol, 0f, null))
            {
                RensarenVfxPlayer.SpawnSkillImpactVfx(sk, hitPos, isAoE: false);
            }

            if (capTarget != null && !capTarget.IsDead)
            {
                // A positive aggroModPct forces a taunt; otherwise the mob is only told about the
                // player as an aggro source.
                if (sk.aggroModPct > 0)
                    capTarget.ForceTaunt(wm.PlayerCtrl.transform);
                else
                    capTarget.NotifyAggroOnly(wm.PlayerCtrl.transform);
                // A statusChancePct of 0 or below defaults to 80. A duration of 1 or below,
                // including exactly 1, defaults to 10 seconds.
                int chance = sk.statusChancePct > 0 ? sk.statusChancePct : 80;
                float dur = sk.statusDurationSec > 1f ? sk.statusDurationSec : 10f;
                // The integer Range gives 0 to 99, so a chance of 80 succeeds on 80 of 100 rolls
                // and a chance of 100 or more always succeeds.
                if (UnityEngine.Random.Range(0, 100) < chance)
                {
                    // A skill with no statusEffect applies "impotent".
                    string se = string.IsNullOrEmpty(sk.statusEffect) ? "impotent" : sk.statusEffect;
                    // The magnitude source depends on the effect; any effect not listed gets 0.
                    int eVal = se switch
                    {
                        "parry_down" or "blind" or "decay" or "weaken" => sk.debuffFlatValue,
                        "impotent" => sk.debuffAtkPct,
                        "division" => sk.debuffPhyDefPct,
                        _ => 0
                    };
                    // The resolved magnitude is passed as the status strength.
                    capTarget.ApplyStatusEffect(se, dur, wm.PlayerCtrl.transform, magnitude: eVal);
                    // The status visual lasts as long as the status itself.
                    RensarenEfpRuntime.AttachMonsterStatusVfx(capTarget, se, dur);
                }
                else
                {
                    // A failed roll shows a resist marker 20 units up, with no status and no
                    // status visual.
                    RensarenVfxPlayer.SpawnPk2HitCount(hitPos + Vector3.up * 20f, 0, RensarenVfxPlayer.RensarenHitCountKind.Resist);
                }
            }
        }
        /// <summary>
        /// Applies a debuff skill to a target and, for area skills, to nearby mobs. Each mob gets
        /// its own hit roll, damage and a status chosen by the skill's status effect.
        /// </summary>
        private void ApplyDebuffHit(
            RensarenWorldManager wm,
            RENSAREN.Core.RensarenSkillDef sk,
            RensarenMonsterAI debuffTarget,
            Vector3 c0,
            Color fxCol,
            bool spawnHitEfp)
        {
            // This guard also stops when the player is dead, which the other methods here do not
            // check.
            if (wm == null || wm.Stats == null || wm.Stats.IsDead || wm.PlayerCtrl == null)
            {
                return;
            }

            // A dead or null target falls back to c0, which then also centres the area scan below.
            Vector3 hitAnchor = debuffTarget != null && !debuffTarget.IsDead
                ? debuffTarget.transform.position
                : c0;
            // When false, no effect spawns here; damage, status and the final sound still happen.
            if (spawnHitEfp)
            {
                // Effects are tried in order: the skill's "ACT_S" phase events first, then hitEfp
                // only if those returned 0, then the generic impact only if hitEfp also failed to
                // spawn.
                if (SpawnPhaseEvents(wm, sk, "ACT_S", fxCol, 0.95f, false,
                    false, debuffTarget?.transform,
                    hitAnchor, false, sk.sfxHit, false) == 0
                    && !RensarenEfpRuntime.SpawnPhaseEfp(sk.hitEfp, hitAnchor, Quaternion.identity, fxCol, 0.95f, null))
                {
                    RensarenVfxPlayer.SpawnSkillImpactVfx(sk, hitAnchor, isAoE: sk.aoeRadius > 1f);
                }
            }

            // A skill with no statusEffect applies "impotent".
            string stEff = string.IsNullOrEmpty(sk.statusEffect) ? "impotent" : sk.statusEffect;
            // statusDurationSec over 1 is used as it stands. Otherwise 35% of buffDurationSec is
            // clamped to 3.5–12, so 20 gives 7 and 50 gives 12. With neither set, the duration is
            // 6.
            float stDur = sk.statusDurationSec > 1f ? sk.statusDurationSec
                : sk.buffDurationSec > 1f ? Mathf.Clamp(sk.buffDurationSec * 0.35f, 3.5f, 12f) : 6f;
            // The warlock passive takes precedence. Mastery 515's curse bonus extends only poison;
            // 6 s with a 25% bonus becomes 7.5 s.
            if (RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk) && wm.Stats.WarlockDotDurBonusPct > 0)
            {
                stDur *= (1f + wm.Stats.WarlockDotDurBonusPct * 0.01f);
            }
            else if (sk.masteryId == 515 && wm.Stats.CurseDurBonusPct > 0 && stEff == "poison")
            {
                stDur *= (1f + wm.Stats.CurseDurBonusPct * 0.01f);
            }

            // The warlock bonus again comes first. Mastery 515's poison bonus also boosts bleed;
            // 40 per second with 20% gives 48.
            int dotDps = sk.dotDmgPerSec;
            if (dotDps > 0 && RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk) && wm.Stats.WarlockDotDmgBonusPct > 0)
            {
                dotDps = Mathf.RoundToInt(dotDps * (1f + wm.Stats.WarlockDotDmgBonusPct * 0.01f));
            }
            else if (dotDps > 0 && sk.masteryId == 515 && wm.Stats.PoisonDmgBonusPct > 0)
            {
                if (stEff == "poison" || stEff == "bleed")
                {
                    dotDps = Mathf.RoundToInt(dotDps * (1f + wm.Stats.PoisonDmgBonusPct * 0.01f));
                }
            }

            // Counts every live mob processed, whether or not its roll hit, and limits the area
            // scan.
            int hits = 0;
            // Area debuffs hit at least 3 mobs even when maxTargets is lower; single-target
            // debuffs hit 1. The primary target counts toward the cap.
            int maxHit = sk.aoeRadius > 1f ? Mathf.Max(3, sk.maxTargets) : 1;

            // A local function that shares stEff, stDur, dotDps and hits with the surrounding
            // method, so each mob uses the same adjusted values.
            void Apply(RensarenMonsterAI mob)
            {
                if (mob == null || mob.IsDead)
                {
                    return;
                }

                // The attack angle from the player's facing to the mob feeds the hit roll.
                float hitDir = UnitFacingHitDirDeg(wm.PlayerCtrl.transform.position, mob.transform.position, wm.PlayerCtrl.transform);
                // Only the hit result is used; the other outputs are discarded.
                RollSkillHit(
                    sk,
                    wm.Stats,
                    mob.CurrentLevel,
                    mob.DefenseRate(),
                    mob.PhysicalDefense(),
                    mob.MagicalDefense(),
                    out _,
                    out bool hit,
                    out _,
                    weaponAttackRate: GetDamageRate(),
                    attackerShortBow: IsShortBowEquipped(),
                    playerParty: wm.IsPlayerPartyAttackParticipant(mob),
                    defHuman: mob.pk2TwKind == 1,
                    defParty: mob.pk2Glow == 1,
                    defUnique: mob.monsterGrade >= 5,
                    hitOrientationDeg: hitDir);

                int dmg = 0;
                if (hit)
                {
                    // Damage is computed only on a hit. A miss leaves 0, and the status branches
                    // below check hit before using it.
                    dmg = ComputeSkillDamage(sk, mob.CurrentLevel, mob.PhysicalDefense(), mob.MagicalDefense(), DamageRate(mob), PassiveDamageRateForTarget(mob), critMult: CritMultForMob(mob));
                    if (dotDps > 0 && stEff == "poison")
                    {
                        // Poison adds 18% of its total damage-over-time up front: 48 per second
                        // for 7.5 s adds 64.8, rounded to 65.
                        dmg += Mathf.RoundToInt(dotDps * stDur * 0.18f);
                    }
                }

                switch (stEff)
                {
                    case "impotent":
                        // The weaken applies even on a miss; the poison tick and the status need a
                        // hit.
                        mob.ApplyWarlockWeaken(sk.debuffAtkPct, true);
                        if (hit)
                        {
                            mob.ApplyStatusDamageOverTime(dmg, "poison");
                            mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform, dmg, sk.debuffAtkPct, spreadPoison: false);
                        }
                        break;
                    case "division":
                        // Division applies its weaken and status on a hit or a miss, with no
                        // damage.
                        mob.ApplyWarlockWeaken(sk.debuffPhyDefPct, false);
                        mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform, 0, sk.debuffPhyDefPct);
                        break;
                    case "invalid_light":
                    case "invalid_recovery":
                        // A boss leaves the switch with no heal block or status, but it still gets
                        // the status visual and counts toward hits.
                        if (mob.isBoss)
                        {
                            break;
                        }

                        // The larger of the current and new block is kept. invalid_recovery uses
                        // debuffAtkPct and invalid_light uses hpCostPct, each reduced by magic
                        // resist: 40 with a ratio of 0.25 gives 30.
                        mob.BlockHealingRatePct = Mathf.Max(
                            mob.BlockHealingRatePct,
                            (stEff == "invalid_recovery" ? sk.debuffAtkPct : sk.hpCostPct)
                                * (1f - mob.MagicResistRatio()));
                        mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform);
                        break;
                    case "bleed":
                    case "curse":
                        // Masteries 515 and 516 wound the mob whether or not the roll hit.
                        if (sk.masteryId == 515 || sk.masteryId == 516)
                        {
                            mob.ReceivePk2Wounded();
                        }

                        if (hit)
                        {
                            // Bleed ticks as bleed and curse ticks as poison.
                            mob.ApplyStatusDamageOverTime(dmg, stEff == "bleed" ? "bleed" : "poison");
                            // Other masteries spread debuffFlatValue. 515 and 516 roll 16 +
                            // 2×Pk2CourageSphereLv percent; on success the spread is max(5,
                            // level×0.2) plus a random float between MagAtkMin and max(MagAtkMin,
                            // MagAtkMax)+1, rounded. At level 50 with 100–150 this gives 110 to
                            // 161, and on failure it is 0.
                            int spread = sk.masteryId != 515 && sk.masteryId != 516
                                ? sk.debuffFlatValue
                                : UnityEngine.Random.Range(0, 100) < (16 + wm.Stats.Pk2CourageSphereLv * 2)
                                    ? Mathf.RoundToInt(Mathf.Max(5f, mob.CurrentLevel * 0.2f)
                                        + UnityEngine.Random.Range(
                                            (float)wm.Stats.MagAtkMin,
                                            Mathf.Max(
                                                wm.Stats.MagAtkMin + 1,
                                                wm.Stats.MagAtkMax + 1)))
                                    : 0;
                            mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform, dmg, spread, spreadPoison: true);
                        }
                        break;
                    case "slow":
                        if (hit)
                        {
                            // Slow ticks as ice and passes a fixed magnitude of 300, only on a
                            // hit.
                            mob.ApplyStatusDamageOverTime(dmg, "ice");
                            mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform, dmg, magnitude: 300);
                        }
                        break;
                    case "parry_down":
                    case "blind":
                        // These statuses apply debuffFlatValue whether or not the roll hit.
                        mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform, 0, sk.debuffFlatValue);
                        break;
                    case "decay":
                        // Decay takes the same form, also applied on a hit or a miss.
                        mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform, 0, sk.debuffFlatValue);
                        break;
                    case "weaken":
                        // Mastery 514 uses a single 0–99 roll. Below debuffAtkPct gives the first
                        // parameter; from there up to 89 gives the second; 90 or more gives
                        // nothing. With 30 this splits into 0–29, 30–89 and 90–99.
                        if (sk.masteryId == 514)
                        {
                            int rand = UnityEngine.Random.Range(0, 100);
                            if (rand < sk.debuffAtkPct)
                            {
                                mob.ApplyStatusEffect("parry_down", stDur, wm.PlayerCtrl.transform, 0, GetPk2HealSkillParam1(sk));
                            }
                            else if (rand < 90)
                            {
                                mob.ApplyStatusEffect("parry_down", stDur, wm.PlayerCtrl.transform, 0, GetPk2HealSkillParam2(sk));
                            }
                        }
                        else
                        {
                            mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform, 0, sk.debuffFlatValue);
                        }
                        break;
                    default:
                        // Any other effect applies with no magnitude, on a hit or a miss.
                        mob.ApplyStatusEffect(stEff, stDur, wm.PlayerCtrl.transform);
                        break;
                }
                // The status visual is attached to every live mob processed, even on a miss.
                RensarenEfpRuntime.AttachMonsterStatusVfx(mob, stEff, stDur);
                hits++;
            }

            // The primary target is handled first and uses up one slot of maxHit.
            if (debuffTarget != null && !debuffTarget.IsDead)
            {
                Apply(debuffTarget);
            }
            if (sk.aoeRadius > 1f)
            {
                // Mobs are taken in ActiveMobs list order within 3D distance of hitAnchor, until
                // hits reaches maxHit.
                for (int mi = 0; mi < wm.ActiveMobs.Count && hits < maxHit; mi++)
                {
                    RensarenMonsterAI mob = wm.ActiveMobs[mi];
                    if (mob == null || mob == debuffTarget || mob.IsDead)
                    {
                        continue;
                    }

                    if (Vector3.Distance(hitAnchor, mob.transform.position) <= sk.aoeRadius)
                    {
                        Apply(mob);
                    }
                }
            }

            // The hit sound plays once per call, after all mobs, whether or not any roll hit.
            if (!string.IsNullOrEmpty(sk.sfxHit))
            {
                RensarenAudioManager.Instance?.PlaySfx(sk.sfxHit, 0.9f);
            }
        }

        private void ApplyDebuffHit(
            RensarenWorldManager wm,
            RENSAREN.Core.RensarenSkillDef sk,
            RensarenMonsterAI debuffTarget,
            Vector3 c0,
            Color fxCol)
        {
            // Callers of this overload always get the hit effects.
            ApplyDebuffHit(wm, sk, debuffTarget, c0, fxCol, true);
        }
    }
}

/*
 * Timed coroutines and a target picker that play out skill effects after a cast: delayed sounds
 * and impact effects, frost nova status rolls, brief weapon hiding, knockback slides,
 * damage-over-time ticks, sky-rain projectile volleys, aura damage pulses and periodic
 * regeneration. Most of them take the world manager and skill definition as arguments and check
 * them again after each wait, because the player, the monster or the manager can be destroyed
 * while the coroutine is suspended. Damage goes through monster TakeDamage or ApplySkillHit, and
 * area targets come from CollectAoeTargets, which never returns the primary target. The looping
 * buffs stop as soon as the player dies or the buff for the skill id leaves ActiveBuffs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>Skill triggers, coroutines, FX spawns.</summary>
    public partial class RensarenCombatSystem : MonoBehaviour
    {
        /// <summary>
        /// Waits only when the delay is above 0.01 seconds, then plays the sound; if there is no
        /// audio manager instance, nothing plays.
        /// </summary>
        private static IEnumerator CoPlayDelayedSfx(string sfx, float delay, float vol)
        {
            if (delay > 0.01f) yield return new WaitForSeconds(delay);
            RensarenAudioManager.Instance?.PlaySfx(sfx, vol);
        }

        private static IEnumerator CoApplyFrostNovaStatusOnWave(RensarenWorldManager wm, RensarenSkillDef sk,
            RensarenMonsterAI mob, Color fxCol, float delaySec)
        {
            // The delay staggers each monster's hit to match the travelling nova wave, so the
            // liveness checks must come after the wait.
            if (delaySec > 0.01f)
                yield return new WaitForSeconds(delaySec);
            if (wm == null || wm.PlayerCtrl == null || mob == null || mob.IsDead)
                yield break;

            // A positive aggro modifier makes the monster taunt onto the player; otherwise it only
            // registers the player as an aggro source.
            if (sk.aggroModPct > 0)
                mob.ForceTaunt(wm.PlayerCtrl.transform);
            else
                mob.NotifyAggroOnly(wm.PlayerCtrl.transform);

            if (!string.IsNullOrEmpty(sk.hitEfp))
                RensarenEfpRuntime.SpawnPhaseEfp(sk.hitEfp, mob.transform.position, Quaternion.identity, fxCol, 0f, null, 1f, 0f, 1f);

            // Defaults are a 50 percent chance and 6 seconds when the skill leaves these at zero.
            // Random.Range(0, 100) returns 0 to 99, so a chance of 50 freezes on 50 of the 100
            // values, and 100 or more always freezes.
            int chancePct = sk.statusChancePct > 0 ? sk.statusChancePct : 50;
            float dur = sk.statusDurationSec > 0.5f ? sk.statusDurationSec : 6f;
            if (UnityEngine.Random.Range(0, 100) < chancePct)
            {
                mob.ApplyStatusEffect("freeze", dur, wm.PlayerCtrl.transform, 0, 0);
                RensarenEfpRuntime.AttachMonsterStatusVfx(mob, "freeze", dur);
            }
            else
            {
                // A failed freeze roll always falls back to a 10 second frostbite, ignoring
                // statusDurationSec.
                mob.ApplyStatusEffect("frostbite", 10f, wm.PlayerCtrl.transform, 0, 0);
                RensarenEfpRuntime.AttachMonsterStatusVfx(mob, "frostbite", 10f);
            }
        }

        private static IEnumerator CoHideWeaponBriefly(RensarenCharacterAssembler asm, float durSec)
        {
            // Durations of 0.02 seconds or less skip the hide entirely.
            if (asm == null || durSec <= 0.02f) yield break;
            asm.SetWeaponsTemporarilyHidden(true);
            yield return new WaitForSeconds(durSec);
            // After the wait the assembler is checked again, since a destroyed Unity object
            // compares equal to null.
            if (asm != null) asm.SetWeaponsTemporarilyHidden(false);
        }

        private static IEnumerator CoKnockbackSlide(RensarenWorldManager wm, RensarenMonsterAI mob, Vector3 dir, float dist, float durSec)
        {
            // Knockbacks of 0.5 units or less are ignored.
            if (wm == null || mob == null || mob.IsDead || dist <= 0.5f) yield break;
            Vector3 p0 = mob.transform.position;
            // ResolveSafeDashPath supplies the reachable end point p1 and the usable span. If it
            // fails or the span is 0.5 or less, the monster does not move.
            if (!wm.ResolveSafeDashPath(p0, dir, dist, out Vector3 p1, out float span, true) || span <= 0.5f)
                yield break;
            float elapsed = 0f;
            // Clamped so that a zero or negative duration still animates over at least 0.08
            // seconds.
            float tTotal = Mathf.Max(0.08f, durSec);
            Vector3 lastSafe = p0;
            while (elapsed < tTotal && mob != null && !mob.IsDead)
            {
                elapsed += Time.deltaTime;
                float u = Mathf.Clamp01(elapsed / tTotal);
                // Quadratic ease-out: at u = 0.5 the ease is 0.75, so the monster covers three
                // quarters of the path in the first half of the time.
                float ease = 1f - (1f - u) * (1f - u);
                Vector3 step = Vector3.Lerp(p0, p1, ease);
                // Height comes from a walkable sample taken from the previous frame's position. A
                // rise of more than 5.5 units is rejected, and the height is then interpolated
                // between the start and end heights instead.
                if (wm.TrySampleWalkableStep(lastSafe, step, out float ty, out _) && (ty - lastSafe.y) <= 5.5f)
                    step.y = ty;
                else
                    step.y = Mathf.Lerp(p0.y, p1.y, ease);
                lastSafe = step;
                mob.transform.position = step;
                yield return null;
            }
            // The final snap puts the monster exactly on p1, including p1's height, which replaces
            // whatever height was sampled on the last frame.
            if (mob != null && !mob.IsDead)
                mob.transform.position = p1;
        }

        private IEnumerator CoApplyDotTicks(RensarenWorldManager wm, RensarenMonsterAI m, RensarenSkillDef sk, Color col,
            bool alreadyDealtInitialPulse = false)
        {
            // Any skill without a status name is treated as poison.
            string dotType = string.IsNullOrEmpty(sk.statusEffect) ? "poison" : sk.statusEffect;
            bool isWarlockDarkLine = RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk);
            // Only the warlock dark line reads dotIntervalMs, and only when it is at least 500 ms.
            // Every other case ticks once per second.
            float intervalSec = isWarlockDarkLine && sk.dotIntervalMs >= 500
                ? sk.dotIntervalMs / 1000f
                : 1f;
            int tickDmg;
            int tickCount;
            if (isWarlockDarkLine)
            {
                // Example: a 12 second duration with a 25 percent bonus gives 15 seconds. At a 1
                // second interval that is floor(15.01) = 15 ticks, which the clamp then cuts to
                // 14.
                float hypDur = (sk.buffDurationSec > 1f ? sk.buffDurationSec : 12f)
                    * (1f + wm.Stats.WarlockDotDurBonusPct * 0.01f);
                int fullTicks = Mathf.Clamp(
                    Mathf.FloorToInt(hypDur / Mathf.Max(0.5f, intervalSec) + 0.01f), 1, 14);
                // When the caller has already dealt the first pulse, one tick is dropped so the
                // total count stays the same.
                tickCount = alreadyDealtInitialPulse ? Mathf.Max(0, fullTicks - 1) : fullTicks;
                // Example: MagAtk 100 to 140 gives mat 120 and bonus damage 20 to 40 gives prof
                // 30, so the base is 120 + 13.5 = 133.5. With a factor of 1 and a taken multiplier
                // of 1 this rounds to 134; an effective magic defence of 50 then removes 15,
                // leaving 119 per tick.
                float mat = (wm.Stats.MagAtkMin + wm.Stats.MagAtkMax) * 0.5f;
                float prof = (sk.minBonusDmg + Mathf.Max(sk.minBonusDmg, sk.maxBonusDmg)) * 0.5f;
                float fd = Mathf.Max(0.25f, sk.dmgFactorPct * 0.01f)
                    * (1f + wm.Stats.WarlockDotDmgBonusPct * 0.01f);
                int perTickThreeS = Mathf.RoundToInt(
                    (mat + prof * 0.45f) * fd * (m != null ? m.MagDamageTakenMult : 1f));
                int mDef = m != null
                    ? Mathf.Max(0, Mathf.RoundToInt(m.EffectiveMagDef * m.DivisionDefMult * m.ActiveDefBuffMult) - m.WeakenMagDefPenalty)
                    : 0;
                // Each tick deals at least 12 damage, however high the defence.
                tickDmg = Mathf.Max(12, perTickThreeS - Mathf.RoundToInt(mDef * 0.3f));
                // Picks the status visual name: burn shows as combust, poison shows as
                // warlock_toxin, and any other type uses its own name.
                string hit = dotType == "burn" ? "combust" : (dotType == "poison" ? "warlock_toxin" : dotType);
                RensarenEfpRuntime.AttachMonsterStatusVfx(m, hit, hypDur + 0.15f);
            }
            else
            {
                // Uses dotDmgPerSec, or a quarter of MagAtkMin when that is unset, with a floor of
                // 18 per tick.
                tickDmg = Mathf.Max(18, sk.dotDmgPerSec > 0 ? sk.dotDmgPerSec : Mathf.RoundToInt(wm.Stats.MagAtkMin * 0.25f));

                // The mastery 515 damage bonus applies to both poison and bleed.
                if (sk.masteryId == 515 && wm.Stats.PoisonDmgBonusPct > 0)
                {
                    if (dotType == "poison" || dotType == "bleed")
                        tickDmg = Mathf.RoundToInt(tickDmg * (1f + (wm.Stats.PoisonDmgBonusPct * 0.01f)));
                }

                tickCount = 5; // default 5 ticks

                if (sk.masteryId == 515 && wm.Stats.CurseDurBonusPct > 0 && dotType == "poison")
                {
                    // Example: a 40 percent duration bonus gives round(7.0) = 7 ticks. The count
                    // is clamped between 5 and 10 ticks.
                    tickCount = Mathf.Clamp(Mathf.RoundToInt(5 * (1f + (wm.Stats.CurseDurBonusPct * 0.01f))), 5, 10);
                }

                // The visual lasts for the full tick time plus 0.2 seconds.
                RensarenEfpRuntime.AttachMonsterStatusVfx(m, dotType, tickCount * intervalSec + 0.2f);
            }

            for (int i = 0; i < tickCount; i++)
            {
                // Each tick waits first, so the first damage lands one interval after the
                // coroutine starts.
                yield return new WaitForSeconds(intervalSec);
                if (m == null || m.IsDead) yield break;

                m.TakeDamage(tickDmg, false, wm.PlayerCtrl?.transform);
                RensarenVfxPlayer.SpawnFloatingDamage(m.transform.position, $"-{tickDmg}", col);

                // Each tick can roll a secondary status, but only on the warlock line and only
                // while the monster has no active status, so an existing status is never
                // overwritten.
                if (isWarlockDarkLine && m != null && !m.IsDead
                    && sk.statusChancePct > 0 && string.IsNullOrEmpty(m.ActiveStatusEffect)
                    && UnityEngine.Random.Range(0, 100) < sk.statusChancePct)
                {
                    float sec = sk.statusDurationSec > 0.5f ? sk.statusDurationSec : 10f;
                    // The inner status damage is dotDmgPerSec scaled by the warlock damage bonus;
                    // a zero value stays zero.
                    int inner = sk.dotDmgPerSec;
                    if (inner > 0 && wm.Stats.WarlockDotDmgBonusPct > 0)
                        inner = Mathf.RoundToInt(inner * (1f + wm.Stats.WarlockDotDmgBonusPct * 0.01f));
                    m.ApplyStatusEffect(dotType, sec, wm.PlayerCtrl?.transform, inner, 0);
                    RensarenEfpRuntime.AttachMonsterStatusVfx(m, dotType, sec);
                }
            }
        }

        private IEnumerator CoSpawnColdSkyRain(RensarenWorldManager wm, RensarenSkillDef sk, RensarenMonsterAI primaryTarget, Vector3 centerPos, Color fxCol)
        {
            if (wm == null || sk?.effectEvents == null) yield break;

            // Only SHOT-phase, AT_TARGET events that have an effect path become falling drops.
            // They are kept in array order.
            List<RensarenSkillEffectEvent> drops = new List<RensarenSkillEffectEvent>(20);
            for (int i = 0; i < sk.effectEvents.Length; i++)
            {
                RensarenSkillEffectEvent ev = sk.effectEvents[i];
                if (ev == null || !string.Equals(ev.phase, "SHOT", StringComparison.OrdinalIgnoreCase)
                                || !string.Equals(ev.actType, "AT_TARGET", StringComparison.OrdinalIgnoreCase)
                                || string.IsNullOrEmpty(ev.efpPath))
                    continue;
                drops.Add(ev);
            }

            if (drops.Count == 0) yield break;

            // movDelayMs is treated as an offset from the start, so each drop waits only for the
            // difference. Delays of 0, 150, 150 and 400 produce waits of 0, 150, 0 and 250 ms. An
            // earlier value that appears out of order waits 0 and leaves prevDelayMs at its
            // maximum.
            int prevDelayMs = 0;
            for (int i = 0; i < drops.Count; i++)
            {
                RensarenSkillEffectEvent ev = drops[i];
                int delayMs = Mathf.Max(0, ev.movDelayMs - prevDelayMs);
                if (delayMs > 0)
                    yield return new WaitForSeconds(delayMs / 1000f);
                prevDelayMs = Mathf.Max(prevDelayMs, ev.movDelayMs);
                // Ends the whole volley if the player or stats disappeared during the wait.
                if (wm == null || wm.Stats == null || wm.PlayerCtrl == null)
                    yield break;

                if (!string.IsNullOrEmpty(ev.sndBegin))
                    RensarenAudioManager.Instance?.PlaySfx(ev.sndBegin, 0.88f);
                if (ev.shakeCam > 0) wm.WorldCam?.TriggerShake(ev.shakeCam * 0.36f, 0.2f);

                Vector3 landPos = new Vector3(
                    centerPos.x + ev.tgtOffX,
                    centerPos.y,
                    centerPos.z + ev.tgtOffZ);
                // The landing point is the centre plus the target offset, dropped onto the terrain
                // height.
                float terY = RensarenWorldManager.SampleTerrainY(landPos, centerPos.y);
                landPos.y = terY;

                // Spawns at least 60 units above the terrain at the landing point.
                Vector3 spawnPos = new Vector3(
                    centerPos.x + ev.offX,
                    terY + Mathf.Max(60f, ev.offY),
                    centerPos.z + ev.offZ);

                float spd = ev.movSpeed > 25f ? ev.movSpeed : 200f;
                float spdEnd = ev.movSpeedEnd > 25f ? ev.movSpeedEnd : 300f;
                float dist = Vector3.Distance(spawnPos, landPos);
                // Travel time is distance divided by the average of the start and end speeds,
                // clamped to 0.25 to 0.65 seconds. Example: 125 units at 200 and 300 gives 125 /
                // 250 = 0.5 seconds.
                float travel = Mathf.Clamp(dist / (0.5f * (spd + spdEnd)), 0.25f, 0.65f);

                // Per-iteration copies are made for the landing callback, which runs later.
                RensarenSkillEffectEvent capEv = ev;
                Vector3 capLand = landPos;
                RensarenEfpRuntime.SpawnProjectileWithEfp(
                    sk, spawnPos, capLand, fxCol, travel, null, 0f, 0f, false, 0f, 0f,
                    () =>
                    {
                        // Runs when the projectile lands, so the player is checked again at that
                        // moment.
                        if (wm == null || wm.Stats == null || wm.PlayerCtrl == null)
                            return;

                        if (!string.IsNullOrEmpty(capEv.obj2Efp))
                            RensarenEfpRuntime.SpawnPhaseEfp(capEv.obj2Efp, capLand, Quaternion.identity, fxCol, 0f, null, 1f, 0f, 1f);
                        if (!string.IsNullOrEmpty(capEv.sndEnd))
                            RensarenAudioManager.Instance?.PlaySfx(capEv.sndEnd, 0.86f);

                        // Only drops flagged dmgEvent deal damage. Each of them hits the living
                        // primary target again at full strength.
                        if (!capEv.dmgEvent) return;

                        Vector3 casterPos = wm.PlayerCtrl.transform.position;
                        Vector3 aimDir = (centerPos - casterPos);
                        aimDir.y = 0f;
                        // Falls back to the player's facing when the centre sits on the caster,
                        // because a zero vector cannot be normalized.
                        if (aimDir.sqrMagnitude < 0.001f) aimDir = wm.PlayerCtrl.VisualForward;
                        aimDir.Normalize();

                        float aoeR = sk.aoeRadius > 1f ? sk.aoeRadius : 60f;
                        // Example: secondaryDmgPct 30 gives 0.7 for secondary targets. Values
                        // outside 1 to 99 give 0.65.
                        float secMul = sk.secondaryDmgPct > 0 && sk.secondaryDmgPct < 100
                            ? 1f - sk.secondaryDmgPct * 0.01f
                            : 0.65f;
                        bool hasPrimary = primaryTarget != null && !primaryTarget.IsDead;

                        if (hasPrimary)
                        {
                            ApplySkillHit(wm, sk, primaryTarget, 1f);
                            if (!string.IsNullOrEmpty(sk.damageEfp))
                                RensarenEfpRuntime.SpawnPhaseEfp(sk.damageEfp, primaryTarget.transform.position + Vector3.up * 8.5f, Quaternion.identity, fxCol, 0f, null, 1f, 0f, 1f);
                        }

                        List<RensarenMonsterAI> aoeTargets = CollectAoeTargets(wm, sk, hasPrimary ? primaryTarget : null,
                            casterPos, centerPos, aimDir, aoeR, out _);
                        for (int a = 0; a < aoeTargets.Count; a++)
                        {
                            RensarenMonsterAI mob = aoeTargets[a];
                            if (mob == null || mob.IsDead) continue;
                            // Without a living primary, the first collected target (the
                            // best-scored one, or the first chain hop) takes full damage instead.
                            float mul = (!hasPrimary && a == 0) ? 1f : secMul;
                            ApplySkillHit(wm, sk, mob, mul);
                            if (!string.IsNullOrEmpty(sk.damageEfp))
                                RensarenEfpRuntime.SpawnPhaseEfp(sk.damageEfp, mob.transform.position + Vector3.up * 8.5f, Quaternion.identity, fxCol, 0f, null, 1f, 0f, 1f);
                        }
                    },
                    capEv.fadeInMs, spd, spdEnd);
            }
        }

        private IEnumerator CoSpawnSkyRainWaves(RensarenWorldManager wm, RensarenSkillDef sk, Vector3 centerPos, Color fxCol)
        {
            // Visual-only volley: step 0 is skipped, up to 18 AT_TARGET steps are launched 0.07
            // seconds apart, and no damage is dealt.
            if (sk?.shotSteps == null) yield break;

            int cnt = 0;
            for (int i = 1; i < sk.shotSteps.Length && cnt < 18; i++)
            {
                RensarenSkillShotFx st = sk.shotSteps[i];
                if (st == null || !string.Equals(st.actType, "AT_TARGET", StringComparison.OrdinalIgnoreCase)) continue;

                Vector3 spawn = centerPos + new Vector3(st.offX, Mathf.Max(55f, st.offY), st.offZ);
                // The landing point is pulled in to 52 percent of the spawn offset and 2 units
                // above the centre, with no terrain sampling.
                Vector3 land = centerPos + new Vector3(st.offX * 0.52f, 2f, st.offZ * 0.52f);
                RensarenEfpRuntime.SpawnProjectileWithEfp(sk, spawn, land, fxCol, 0.34f);
                if (!string.IsNullOrEmpty(st.hitEfp2))
                    wm?.StartCoroutine(CoSpawnDelayedImpactEfp(st.hitEfp2, land, fxCol, 0.34f));
                cnt++;
                yield return new WaitForSeconds(0.07f);
            }
        }

        private IEnumerator CoAuraPulseAttack(RensarenWorldManager wm, RensarenSkillDef sk, Color col)
        {
            // Example: 150 ms is not above 200, so the interval becomes 2 seconds; 8000 ms is
            // clamped to 5 seconds.
            float stepSec = Mathf.Clamp(sk.dotIntervalMs > 200 ? sk.dotIntervalMs / 1000f : 2f, 1f, 5f);
            float r = Mathf.Max(35f, sk.aoeRadius);
            // The radius is at least 35 and the number of targets hit per pulse is at least 3.
            int cap = Mathf.Max(3, sk.maxTargets);

            while (wm != null && wm.Stats != null && !wm.Stats.IsDead && wm.PlayerCtrl != null)
            {
                yield return new WaitForSeconds(stepSec);
                if (wm == null || wm.Stats == null || wm.Stats.IsDead) yield break;
                // The aura ends on the first pulse after its buff is gone from ActiveBuffs.
                if (!wm.Stats.ActiveBuffs.Exists(b => b.skillId == sk.id)) yield break;

                Vector3 o = wm.PlayerCtrl.transform.position;
                int hits = 0;
                // Mobs are taken in ActiveMobs order, so the cap keeps the first ones in range
                // rather than the nearest.
                for (int i = 0; i < wm.ActiveMobs.Count && hits < cap; i++)
                {
                    RensarenMonsterAI m = wm.ActiveMobs[i];
                    if (m == null || m.IsDead) continue;
                    if (Vector3.Distance(o, m.transform.position) > r) continue;
                    int dmg = Mathf.Max(20, sk.dotDmgPerSec + Mathf.RoundToInt(wm.Stats.MagAtkMin * 0.35f));
                    m.TakeDamage(dmg, false, wm.PlayerCtrl.transform);
                    if (!string.IsNullOrEmpty(sk.hitEfp))
                        RensarenEfpRuntime.SpawnPhaseEfp(sk.hitEfp, m.transform.position, Quaternion.identity, col, 0.65f);
                    hits++;
                }
                // One hit sound plays per pulse, not one per monster.
                if (hits > 0 && !string.IsNullOrEmpty(sk.sfxHit))
                    RensarenAudioManager.Instance?.PlaySfx(sk.sfxHit, 0.72f);
            }
        }

        private IEnumerator CoPeriodicRegenBuff(RensarenWorldManager wm, RensarenSkillDef sk, Color col)
        {
            // Example: 300 ms is not above 400, so the interval is 2.5 seconds. The result is
            // clamped to 1.5 to 6 seconds.
            float stepSec = Mathf.Clamp(sk.dotIntervalMs > 400 ? sk.dotIntervalMs / 1000f : 2.5f, 1.5f, 6f);
            bool isMp = string.Equals(sk.subKind, "mp_drain", StringComparison.OrdinalIgnoreCase);
            bool isHarmony = sk.masteryId == 276 &&
                             sk.baseCode != null && sk.baseCode.IndexOf("WATER_HARMONY_", StringComparison.OrdinalIgnoreCase) >= 0;

            // Harmony runs for its buff duration (300 seconds by default) divided by the interval,
            // plus 2 ticks; at 2.5 seconds that is 122 ticks. Other regen buffs stop after 16
            // ticks.
            int maxTicks = isHarmony ? Mathf.CeilToInt((sk.buffDurationSec > 1f ? sk.buffDurationSec : 300f) / stepSec) + 2 : 16;
            int ticks = 0;

            while (ticks < maxTicks && wm != null && wm.Stats != null && !wm.Stats.IsDead && wm.PlayerCtrl != null)
            {
                yield return new WaitForSeconds(stepSec);
                if (wm == null || wm.Stats == null || wm.Stats.IsDead) yield break;

                if (isHarmony)
                {
                    RensarenHarmonyFieldBehaviour harmonyBeh = RensarenHarmonyFieldBehaviour.ActiveInstance;
                    // Stops when no harmony field is active or the active field belongs to a
                    // different skill.
                    if (harmonyBeh == null || harmonyBeh.Skill == null || harmonyBeh.Skill.id != sk.id)
                    {
                        yield break;
                    }

                    // The tick is counted even while the player is outside the field, so time
                    // outside still uses up the duration.
                    ticks++;
                    if (harmonyBeh.IsPlayerInside)
                    {
                        RensarenSavedCharacter cHar = wm.Stats.CharData;
                        // Heals only when HP or MP is more than half a point below its maximum.
                        if (cHar != null && (cHar.hp < cHar.maxHp - 0.5f || cHar.mp < cHar.maxMp - 0.5f))
                        {
                            float sitBoost = wm.Stats.IsSitting ? 1.6f : 1f;
                            // Example: healAmount 100 gives 55 per tick, or 88 while sitting, with
                            // a minimum of 15. The same amount is added to both HP and MP.
                            int per = Mathf.Max(15, Mathf.RoundToInt(sk.healAmount * 0.55f * sitBoost));
                            cHar.hp = Mathf.Min(cHar.maxHp, cHar.hp + per);
                            cHar.mp = Mathf.Min(cHar.maxMp, cHar.mp + per);
                            RensarenVfxPlayer.SpawnFloatingDamage(wm.PlayerCtrl.transform.position + Vector3.up * 12f,
                                $"+{per} Sinh/Nội lực", new Color(0.98f, 0.9f, 0.42f));
                        }
                    }
                }
                else
                {
                    if (!wm.Stats.ActiveBuffs.Exists(b => b.skillId == sk.id)) yield break;

                    ticks++;
                    RensarenSavedCharacter c = wm.Stats.CharData;
                    if (isMp)
                    {
                        // Integer division: healAmount 100 contributes 33. The total is at least
                        // 25.
                        int per = Mathf.Max(25, sk.healAmount / 3 + Mathf.RoundToInt(wm.Stats.MagAtkMin * 0.2f));
                        c.mp = Mathf.Min(c.maxMp, c.mp + per);
                        RensarenVfxPlayer.SpawnFloatingDamage(wm.PlayerCtrl.transform.position + Vector3.up * 12f,
                            $"+{per} Nội lực", new Color(0.4f, 0.78f, 1f));
                    }
                    else
                    {
                        int per = Mathf.Max(30, sk.healAmount + Mathf.RoundToInt(wm.Stats.MagAtkMin * 0.3f));
                        c.hp = Mathf.Min(c.maxHp, c.hp + per);
                        RensarenVfxPlayer.SpawnFloatingDamage(wm.PlayerCtrl.transform.position + Vector3.up * 12f,
                            $"+{per} Sinh lực", new Color(0.35f, 1f, 0.55f));
                    }
                }
            }
        }

        /// <summary>
        /// Returns additional targets only, never the primary. hopEdges is filled only for the
        /// chain shape and is empty for every other shape.
        /// </summary>
        private static List<RensarenMonsterAI> CollectAoeTargets(
            RensarenWorldManager wm, RensarenSkillDef sk, RensarenMonsterAI primary, Vector3 casterPos,
            Vector3 center, Vector3 aimDir, float aoeR,
            out List<(Vector3 a, Vector3 b)> hopEdges)
        {
            hopEdges = new List<(Vector3, Vector3)>();
            List<RensarenMonsterAI> outLis = new List<RensarenMonsterAI>();
            if (wm?.ActiveMobs == null || aoeR <= 1f)
                return outLis;

            // A maxTargets of 1 or less falls back to 3. A living primary takes one of those
            // slots, so a pack of 3 with a primary collects 2 extra targets.
            int maxPack = Mathf.Max(sk.maxTargets > 1 ? sk.maxTargets : 3, 1);
            int needExtra = Mathf.Max(0, (maxPack - (primary != null && !primary.IsDead ? 1 : 0)));
            if (needExtra <= 0)
                return outLis;

            // Any shape not handled below is treated as a circle around the centre.
            string shape = string.IsNullOrEmpty(sk.aoeShape) ? "circle" : sk.aoeShape;

            // Chain is a greedy nearest-neighbour walk: each hop picks the closest unused mob
            // within aoeR + 5 of the previous target and moves the anchor to it.
            if (shape == "chain")
            {
                HashSet<RensarenMonsterAI> used = new HashSet<RensarenMonsterAI>();
                if (primary != null && !primary.IsDead)
                    used.Add(primary);
                Vector3 anchor = (primary != null && !primary.IsDead) ? primary.transform.position : center;

                for (int h = 0; h < needExtra; h++)
                {
                    RensarenMonsterAI bestN = null;
                    float bestDn = aoeR + 5f;
                    for (int i = 0; i < wm.ActiveMobs.Count; i++)
                    {
                        RensarenMonsterAI m = wm.ActiveMobs[i];
                        if (m == null || m.IsDead || used.Contains(m))
                            continue;
                        float dp = Vector3.Distance(anchor, m.transform.position);
                        // Equal distances replace the current best, so the later mob in the list
                        // wins a tie.
                        if (dp > bestDn) continue;
                        bestDn = dp;
                        bestN = m;
                    }
                    if (bestN == null) break;
                    used.Add(bestN);
                    outLis.Add(bestN);
                    // Each hop records a segment raised 8.5 units, the same height the damage
                    // effects use.
                    hopEdges.Add((anchor + Vector3.up * 8.5f, bestN.transform.position + Vector3.up * 8.5f));
                    anchor = bestN.transform.position;
                }
                return outLis;
            }

            List<(RensarenMonsterAI m, float score)> scored = new List<(RensarenMonsterAI m, float score)>();
            // Self circle, cone and line are measured from the caster; every other shape is
            // measured from the target centre.
            Vector3 measure = (shape == "self_circle" || shape == "front_cone" || shape == "line_pierce")
                ? casterPos
                : center;
            // The angle is compared against the aim direction as a half-angle: the default of 60
            // degrees gives a cosine of 0.5, which keeps mobs within 60 degrees on either side.
            // The angle is clamped to 20 to 110 degrees.
            float coneMinDot = Mathf.Cos(Mathf.Clamp(sk.aoeWidth > 5f ? sk.aoeWidth : 60f, 20f, 110f) * Mathf.Deg2Rad);
            float lineHalfW = Mathf.Max(14f, sk.aoeWidth > 1f ? sk.aoeWidth : 18f);

            for (int i = 0; i < wm.ActiveMobs.Count; i++)
            {
                RensarenMonsterAI m = wm.ActiveMobs[i];
                if (m == null || m == primary || m.IsDead) continue;

                Vector3 vec = m.transform.position - measure;
                vec.y = 0f;
                float flat = vec.magnitude;

                bool keep = false;
                if (shape == "line_pierce")
                {
                    // Line targets must lie between 6 units behind the caster and 12 units past
                    // aoeR along the aim. Their sideways distance, taken from the cross-product
                    // magnitude, must be within the half-width. They are scored by distance along
                    // the line.
                    float along = Vector3.Dot(vec, aimDir);
                    if (along >= -6f && along <= aoeR + 12f)
                    {
                        float lateral = Vector3.Cross(aimDir, vec).magnitude;
                        keep = lateral <= lineHalfW;
                        if (keep) scored.Add((m, along));
                    }
                    continue;
                }

                if (shape == "front_cone")
                {
                    // The cone reaches at least 26 units. Mobs within 12 units are kept whatever
                    // their angle.
                    if (flat > Mathf.Max(26f, aoeR)) continue;
                    if (flat > 12f && Vector3.Dot(vec.normalized, aimDir) < coneMinDot)
                        continue;
                    keep = true;
                }
                else if (flat <= aoeR)
                    keep = true;

                if (keep) scored.Add((m, flat));
            }

            // Scores are sorted in ascending order, so the closest or earliest mobs fill the
            // needed slots first.
            scored.Sort((a, b) => a.score.CompareTo(b.score));
            for (int i = 0; i < scored.Count && outLis.Count < needExtra; i++)
                outLis.Add(scored[i].m);

            return outLis;
        }

        private static IEnumerator CoSpawnDelayedImpactEfp(string efpPath, Vector3 pos, Color col, float delay)
        {
            // The impact effect is spawned after the delay, at the given position, and without
            // rotation.
            if (delay > 0.01f) yield return new WaitForSeconds(delay);
            RensarenEfpRuntime.SpawnPhaseEfp(efpPath, pos, Quaternion.identity, col, 1.1f, null, 1f, 0f, 1f);
        }
    }
}

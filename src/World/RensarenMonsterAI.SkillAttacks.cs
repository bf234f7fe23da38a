/*
 * Runs monster skill attacks along two paths. A table-driven path serves ordinary and unique
 * monsters and reads one picked skill definition; a scripted path serves named unique bosses and
 * rotates through fixed attack patterns. Both paths set _atkCooldown, play an animation and build
 * a facing direction and effect anchor points from the monster and player positions. They roll
 * damage and crit once at cast time, then deliver the hit at once, after a coroutine delay, or
 * when a projectile lands. Damage always reaches the player through ApplyBossHitToPlayer, whose
 * optional callback is where knockback and bad statuses are applied.
 */
using System.Collections;
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenMonsterAI : MonoBehaviour
    {
        /// <summary>
        /// Returns the ground height under pos for placing effects. It first asks for a walkable
        /// entity surface, passing the 36 and 60 arguments through as they stand, and reads plain
        /// terrain height only when that sample fails; both calls use fallbackY.
        /// </summary>
        private static float SampleMobVfxGroundY(Vector3 pos, float fallbackY)
        {
            if (RensarenWorldManager.TrySampleEntityWalkableGroundY(pos, fallbackY, out float y, 36f, 60f))
                return y;
            return RensarenWorldManager.SampleTerrainY(pos, fallbackY);
        }

        /// <summary>
        /// Performs one table-driven skill cast at a player dist units away. Order matters:
        /// cooldown and animation are committed before the miss roll, and a pure buff skill returns
        /// before any damage is rolled. Otherwise damage, crit and the hit split are fixed here and
        /// captured by applyHit, which one of three delivery routes invokes.
        /// </summary>
        private void ExecuteDataDrivenSkillAttack(RensarenWorldManager wm, float dist)
        {
            // The null-conditional on wm makes a null manager fail this check too, so nothing
            // below needs to test wm again before the lambda.
            if (wm?.Stats == null || wm.PlayerCtrl == null || wm.Stats.IsDead)
                return;

            var sk = PickNextDataSkill(dist);
            // A null pick means no skill fits this distance; the method returns before touching
            // the cooldown, so the monster can try again next tick.
            if (sk == null)
                return;

            // Frostbite, slow and dull on this monster stretch the cooldown by 30% two lines
            // below.
            bool dazed = _statusEffect is "frostbite" or "slow" or "dull";
            // cooldownMs 3000 gives 2.25 s; 400 is not above 500 and takes the 2.1 s default; 8000
            // gives 6 s, clamped to 4.2. Unique bosses have a 2.2 s floor instead of 1.7, and a
            // dazed monster multiplies the result, e.g. 2.25 × 1.3 = 2.925.
            float cooldown = Mathf.Clamp(sk.cooldownMs > 500 ? sk.cooldownMs * 0.00075f : 2.1f, IsUniqueBoss ? 2.2f : 1.7f, 4.2f);
            _atkCooldown = cooldown * (dazed ? 1.3f : 1f);
            // Skills without an animation hint fall back to the first attack clip.
            string anim = !string.IsNullOrEmpty(sk.animHint) ? sk.animHint : "attack01";
            PlayAnim(anim, loop: false);

            // The miss roll comes after the cooldown is set, so a missed cast still waits out the
            // full cooldown. The miss marker is drawn at _chaseTarget rather than at the player
            // transform.
            if (ExtraMissChance > 0f && Random.value < ExtraMissChance)
            {
                RensarenVfxPlayer.SpawnPk2HitCount(_chaseTarget.position, 0, RensarenVfxPlayer.RensarenHitCountKind.MissPlayer);
                return;
            }

            Vector3 playerPos = wm.PlayerCtrl.transform.position;
            // Flat direction toward the player. When both stand almost on one spot (squared length
            // under 0.01), the monster's forward is used so Normalize and LookRotation get a
            // usable vector. The hit lambdas capture this vector, so knockback follows where the
            // player stood at cast time.
            Vector3 away = playerPos - transform.position; away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = transform.forward; away.Normalize();
            _gfxEnhancer?.TriggerAttackMotionImpulse(away, IsUniqueBoss ? 1.25f : 0.85f);
            Quaternion faceTargetRot = Quaternion.LookRotation(away, Vector3.up);
            // Unique bosses get the largest cast effects, giants the next size, everything else is
            // slightly shrunk.
            float castScale = IsUniqueBoss ? 1.2f : IsGiant ? 1.1f : 0.95f;
            // The cast point sits 9 units ahead for unique bosses and 3.5 for the rest. Its height
            // is 0.42 × _headLift clamped to 7.5..22, so a _headLift of 30 lifts it 12.6 units.
            Vector3 castPos = transform.position + away * (IsUniqueBoss ? 9f : 3.5f) + Vector3.up * Mathf.Clamp(_headLift * 0.42f, 7.5f, 22f);
            // Feet-level anchor: the monster's own x/z on sampled ground, raised 1.5 so the effect
            // does not sink into the surface.
            Vector3 groundedCastPos = new Vector3(transform.position.x, SampleMobVfxGroundY(transform.position, transform.position.y) + 1.5f, transform.position.z);

            if (!string.IsNullOrEmpty(sk.castEfp))
            {
                // Ground-anchored cast effects sit at the feet and keep the body's rotation; the
                // rest float at castPos, turned to face the player.
                bool castGroundAnchored = IsGroundAnchoredMobEfp(sk.castEfp);
                RensarenEfpRuntime.SpawnPhaseEfp(sk.castEfp,
                    castGroundAnchored ? groundedCastPos : castPos,
                    castGroundAnchored ? transform.rotation : faceTargetRot,
                    Color.white,
                    1.15f,
                    transform,
                    castScale);
            }

            if (!string.IsNullOrEmpty(sk.sfxCast))
                RensarenAudioManager.Instance?.PlaySfxPitch(sk.sfxCast, 0.72f, 0.94f, 1.06f);

            // Shake fires for any skill with shakeCam set. For unique bosses it also fires when
            // the area radius exceeds 20, even without the flag.
            if (sk.shakeCam > 0 || (IsUniqueBoss && sk.aoeRadius > 20f))
                wm.WorldCam?.TriggerShake(IsUniqueBoss ? 0.45f : 0.25f, IsUniqueBoss ? 0.30f : 0.16f);

            // Taken only when the skill names a buff and has no attack values at all. Every path
            // inside returns, so buff skills never deal damage. Duration defaults to 10 s unless
            // above 1 s; pct defaults to 20 and is clamped to 5..150.
            if (!string.IsNullOrEmpty(sk.buffType) && sk.minAtk <= 0 && sk.maxAtk <= 0)
            {
                float dur = sk.buffDurationSec > 1f ? sk.buffDurationSec : 10f;
                int pct = Mathf.Clamp(sk.buffPct > 0 ? sk.buffPct : 20, 5, 150);
                if (sk.buffType == "heal")
                {
                    // pct is scaled by 0.005, so the heal is half of pct as a share of max HP. pct
                    // 20 on 10000 max HP gives 1000, raised to at least 50. A BlockHealingRatePct
                    // of 30 then trims it to 700, and 100 or more blocks it to 0.
                    int healAmt = Mathf.Max(50, Mathf.RoundToInt(EffectiveMaxHp * (pct * 0.005f)));
                    healAmt = Mathf.RoundToInt(healAmt * (1f - Mathf.Clamp01(BlockHealingRatePct * 0.01f)));
                    CurrentHp = Mathf.Min(EffectiveMaxHp, CurrentHp + healAmt);
                    RensarenVfxPlayer.SpawnFloatingDamage(transform.position + Vector3.up * (_headLift * 0.85f),
                        $"+{healAmt} HP", new Color(0.45f, 1f, 0.55f));
                    return;
                }
                if (sk.buffType == "atk_up")
                {
                    // Buffs overwrite rather than stack: a second atk_up replaces the multiplier
                    // and restarts the expiry. pct 20 gives 1.2 until Time.time + dur.
                    _mobAtkBuffMult = 1f + pct * 0.01f;
                    _mobAtkBuffUntil = Time.time + dur;
                    RensarenVfxPlayer.SpawnFloatingDamage(transform.position + Vector3.up * (_headLift * 0.85f),
                        $"Tăng công +{pct}%", new Color(1f, 0.58f, 0.28f));
                    return;
                }
                if (sk.buffType == "def_up")
                {
                    _mobDefBuffMult = 1f + pct * 0.01f;
                    _mobDefBuffUntil = Time.time + dur;
                    RensarenVfxPlayer.SpawnFloatingDamage(transform.position + Vector3.up * (_headLift * 0.85f),
                        $"Tăng thủ +{pct}%", new Color(0.45f, 0.85f, 1f));
                    return;
                }
                // spd_up sets its multiplier with no floating text. Any unrecognised buffType
                // reaches the return below and does nothing.
                if (sk.buffType == "spd_up")
                {
                    _mobSpdBuffMult = 1f + pct * 0.01f;
                    _mobSpdBuffUntil = Time.time + dur;
                }
                return;
            }
            // Skill attack values are scaled by the grade multiplier; when a skill has none, the
            // monster's own effective range is used unscaled.
            float gm = GetGradeAtkMultiplier();
            // A skill with no attack values but a statusEffect is a pure debuff. It deals a token
            // 1 damage, never crits, and exists to carry the status roll in the final hit.
            bool debuffOnly = sk.minAtk <= 0 && sk.maxAtk <= 0 && !string.IsNullOrEmpty(sk.statusEffect);
            int mn = debuffOnly ? 0 :
                (sk.minAtk > 0 ? Mathf.RoundToInt(sk.minAtk * gm) : EffectiveMinAtk);
            // maxAtk is tested against the already scaled mn. With gm 1.5, minAtk 100 gives mn
            // 150, so maxAtk 120 fails the test and mx becomes max(153, EffectiveMaxAtk). The +3
            // keeps the range from collapsing to one value.
            int mx = debuffOnly ? 0 :
                (sk.maxAtk > mn ? Mathf.RoundToInt(sk.maxAtk * gm) : Mathf.Max(mn + 3, EffectiveMaxAtk));
            // dmgFactorPct 0 means 100%, i.e. ×1. A value of 300 gives 3, clamped to 2.5 for
            // non-bosses but kept for unique bosses, whose ceiling is 4.8. Anything below 50 is
            // raised to ×0.5.
            float factor = debuffOnly ? 0f :
                Mathf.Clamp((sk.dmgFactorPct > 0 ? sk.dmgFactorPct : 100) / 100f, 0.5f, IsUniqueBoss ? 4.8f : 2.5f);
            // Integer Random.Range excludes its upper bound, hence mx + 1, which makes mx itself
            // reachable.
            int rawDmg = debuffOnly ? 1 : Mathf.RoundToInt(Random.Range(mn, mx + 1) * factor * OutgoingDamageMult);
            // critRatio is a percent: 10 gives 0.10, 0 falls back to 0.02, and 50 is clamped to
            // 0.30. A crit doubles the whole roll before it is split.
            float critRate = Mathf.Clamp(Def.critRatio > 0 ? Def.critRatio * 0.01f : 0.02f, 0.01f, 0.30f);
            bool isCrit = !debuffOnly && Random.value < critRate;
            if (isCrit) rawDmg = Mathf.RoundToInt(rawDmg * 2f);
            // rawDmg 100 over hitCount 3 gives 33 per hit: 99 in total, with the remainder
            // dropped. A hitCount of 0 or less counts as 1 and above 5 as 5; per-hit damage never
            // drops below 1.
            int hits = Mathf.Clamp(sk.hitCount, 1, 5);
            int perHitDmg = Mathf.Max(1, rawDmg / hits);
            // Skills without their own hit effect get a fire burst if magic, a blood splash
            // otherwise.
            string hitEfp = !string.IsNullOrEmpty(sk.hitEfp)
                ? sk.hitEfp
                : (sk.isMagic ? "hiteffect/hit_4_fire_hit_a.efp" : "hiteffect/hit_2_redblood.efp");
            // applyHit may run well after the cast, when a projectile lands or a coroutine fires.
            // It therefore re-checks that both sides are still alive and that the manager
            // references still exist.
            System.Action applyHit = () =>
            {
                if (IsDead || wm == null || wm.Stats == null || wm.PlayerCtrl == null || wm.Stats.IsDead)
                    return;
                if (!string.IsNullOrEmpty(sk.sfxHit))
                    RensarenAudioManager.Instance?.PlaySfxPitch(sk.sfxHit, 0.72f, 0.94f, 1.06f);
                // Each sub-hit goes through ApplyBossHitToPlayer, and the loop stops early once
                // the player dies.
                for (int h = 0; h < hits; h++)
                {
                    if (wm.Stats.IsDead) break;
                    // Knockback and statuses are rolled once per cast, inside the last sub-hit's
                    // callback, so a five-hit skill does not roll them five times. The crit flag
                    // is passed only on the first sub-hit.
                    bool applyStatusesNow = h == hits - 1;
                    ApplyBossHitToPlayer(wm, perHitDmg, sk.isMagic, isCrit && h == 0, hitEfp,
                        () =>
                        {
                            if (!applyStatusesNow) return;
                            // A quarter of EffectiveMinAtk, at least 10: 80 gives 20. A
                            // non-positive EffectiveMinAtk uses 24, whose quarter 6 is raised to
                            // 10.
                            int inflictPower = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                            // Knockback needs a distance above 1 and then lands 60% of the time,
                            // pushing along the cast-time direction.
                            if (sk.knockbackDist > 1f && Random.value < 0.6f)
                                wm.PlayerCtrl.ApplyKnockback(away, sk.knockbackDist);
                            if (!string.IsNullOrEmpty(sk.statusEffect))
                            {
                                // Chance defaults to 35% and is clamped to 1..100.
                                // Random.Range(0,100) yields 0..99, so a chance of 100 always
                                // lands. Duration defaults to 7 s unless above 0.5 s.
                                int chance = Mathf.Clamp(sk.statusChancePct > 0 ? sk.statusChancePct : 35, 1, 100);
                                if (Random.Range(0, 100) < chance)
                                {
                                    float stDur = sk.statusDurationSec > 0.5f ? sk.statusDurationSec : 7f;
                                    wm.Stats.ApplyBadStatus(sk.statusEffect, stDur, inflictPower, 0, transform.position);
                                }
                            }
                            if (!string.IsNullOrEmpty(sk.status2Effect))
                            {
                                // The second status defaults to a 25% chance and always lasts a
                                // fixed 6.5 s, ignoring any duration on the skill.
                                int chance2 = Mathf.Clamp(sk.status2ChancePct > 0 ? sk.status2ChancePct : 25, 1, 100);
                                if (Random.Range(0, 100) < chance2)
                                    wm.Stats.ApplyBadStatus(sk.status2Effect, 6.5f, inflictPower, 0, transform.position);
                            }
                        });
                }
            };
            // Picks a delivery route. An effect projectile is used when the skill has one and the
            // player is beyond 16 units. Otherwise long-range skills (range 70 or more) with the
            // player beyond 26 units get a plain projectile timed by a coroutine. Anything else
            // lands at once.
            if (!string.IsNullOrEmpty(sk.projEfp) && dist > 16f)
            {
                // dist 110 gives 0.5 s of travel, while dist 20 gives 0.09, raised to 0.16. The
                // throwaway skill def carries only visual fields, and applyHit goes in as onHit,
                // so damage waits for arrival.
                float travel = Mathf.Clamp(dist / 220f, 0.16f, 0.75f);
                RensarenEfpRuntime.SpawnProjectileWithEfp(
                    new RensarenSkillDef { projEfp = sk.projEfp, hitEfp = hitEfp, isMagic = sk.isMagic },
                    castPos, playerPos + Vector3.up * 9.5f,
                    sk.isMagic ? new Color(0.7f, 0.85f, 1f) : new Color(1f, 0.85f, 0.45f),
                    travel, wm.PlayerCtrl.transform, onHit: applyHit);
            }
            else if (sk.range >= 70f && dist > 26f)
            {
                // This projectile is visual only. The coroutine fires applyHit after the same fly
                // time, e.g. dist 120 gives 0.5 s, so damage and visuals line up.
                float fly = Mathf.Clamp(dist / 240f, 0.14f, 0.65f);
                RensarenVfxPlayer.SpawnProjectile(castPos, playerPos + Vector3.up * 9.5f,
                    sk.isMagic ? new Color(0.55f, 0.82f, 1f) : new Color(1f, 0.88f, 0.52f), fly);
                StartCoroutine(CoDelayedImpact(fly, applyHit));
            }
            else
            {
                applyHit();
            }
        }

        /// <summary>
        /// As a coroutine on this MonoBehaviour it stops if the monster's GameObject is deactivated
        /// or destroyed first; cb is then never called.
        /// </summary>
        private IEnumerator CoDelayedImpact(float delay, System.Action cb)
        {
            yield return new WaitForSeconds(delay);
            cb?.Invoke();
        }

        /// <summary>
        /// Six dust bursts around center, one every 0.1 s, stepping about 60 degrees (1.047 rad)
        /// with jitter. The first two land close (4..14 units) and the rest on an outer ring
        /// (16..42). Each is snapped to ground and lifted 1.4.
        /// </summary>
        private IEnumerator CoSpawnTahometRockfallVfx(Vector3 center)
        {
            for (int i = 0; i < 6; i++)
            {
                float ang = i * 1.047f + Random.Range(-0.25f, 0.25f);
                float rad = i < 2 ? Random.Range(4f, 14f) : Random.Range(16f, 42f);
                Vector3 spot = center + new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                spot.y = SampleMobVfxGroundY(spot, center.y);
                RensarenEfpRuntime.SpawnPhaseEfp("monster/rm_tahomet_stone_dust.efp", spot + Vector3.up * 1.4f,
                    Quaternion.identity, new Color(0.95f, 0.72f, 0.48f), 1.15f,
                    null, 1.3f, 0f, 1f, false, false);
                yield return new WaitForSeconds(0.1f);
            }
        }

        /// <summary>
        /// Five break effects, 0.08 s apart, stepping about 72 degrees (1.2566 rad). The first sits
        /// exactly on center (radius 0) and the rest scatter 12..34 units out, each re-grounded.
        /// </summary>
        private IEnumerator CoSpawnKerberosQuakeVfx(Vector3 center)
        {
            for (int i = 0; i < 5; i++)
            {
                float ang = i * 1.2566f + Random.Range(-0.2f, 0.2f);
                float rad = i == 0 ? 0f : Random.Range(12f, 34f);
                Vector3 spot = center + new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                spot.y = SampleMobVfxGroundY(spot, center.y);
                RensarenEfpRuntime.SpawnPhaseEfp("monster/eu/skill/skill_kerberos_ac3_stone_s_break.efp", spot + Vector3.up * 1.2f,
                    Quaternion.identity, new Color(1f, 0.65f, 0.35f), 1.1f, null, 1.2f);
                yield return new WaitForSeconds(0.08f);
            }
        }

        /// <summary>
        /// Scripted attack for a named unique boss. _bossAttackCount advances first, so without
        /// forceMode a boss with three skills cycles modes 1, 2, 0, 1, and so on; a non-negative
        /// forceMode picks the mode directly. Damage and crit are rolled once from the matching
        /// Def.skills entry. Each boss branch then reduces the mode with its own modulus to pick a
        /// sub-attack, set the cooldown and deliver the hit.
        /// </summary>
        private void ExecuteUniqueBossSkillAttack(RensarenWorldManager wm, int forceMode)
        {
            if (wm?.Stats == null || wm.PlayerCtrl == null || wm.Stats.IsDead) return;
            _bossAttackCount++;
            // With no skill table maxSk defaults to 3. The lifted comparison is false whenever Def
            // or skills is null.
            int maxSk   = Def?.skills?.Length > 0 ? Def.skills.Length : 3;
            int atkMode = forceMode >= 0 ? forceMode : (_bossAttackCount % maxSk);
            bool dazed  = _statusEffect == "frostbite" || _statusEffect == "slow" || _statusEffect == "dull";

            Vector3 playerPos = wm.PlayerCtrl.transform.position;
            Vector3 away = playerPos - transform.position; away.y = 0f;
            float dist0 = away.magnitude;
            // Normalises by the already measured length. dist0 is kept separately to time
            // projectiles and delayed hits.
            if (dist0 < 0.01f) away = transform.forward;
            else away /= dist0;
            _gfxEnhancer?.TriggerAttackMotionImpulse(away, 1.35f);
            Quaternion faceTargetRot = Quaternion.LookRotation(away, Vector3.up);
            Vector3 groundedBossPos = new Vector3(transform.position.x, SampleMobVfxGroundY(transform.position, transform.position.y) + 1.5f, transform.position.z);
            // Face-level cast point. It sits 0.55 × collisionRadius ahead, clamped 7..18, so the
            // default radius 18 gives 9.9. It rises 0.45 × _headLift, clamped 9..26.
            Vector3 faceBossCast = transform.position
                + away * Mathf.Clamp((Def?.collisionRadius ?? 18f) * 0.55f, 7f, 18f)
                + Vector3.up * Mathf.Clamp(_headLift * 0.45f, 9f, 26f);
            Vector3 groundedTargetPos = new Vector3(playerPos.x, SampleMobVfxGroundY(playerPos, playerPos.y) + 1.5f, playerPos.z);

            // The modulo keeps the index inside the table even when forceMode exceeds its length;
            // with no table, pkSk stays null and the Def values below are used.
            var pkSk = (Def?.skills?.Length > 0)
                ? Def.skills[atkMode % Def.skills.Length] : null;
            int bMin = (pkSk != null && pkSk.minAtk > 0) ? pkSk.minAtk : Def.minAtk;
            // Same fallback pattern as the table-driven path but without the grade multiplier. The
            // damage factor defaults to 2.2 and is not clamped here, so dmgFactorPct 400 gives ×4.
            int bMax = (pkSk != null && pkSk.maxAtk > bMin) ? pkSk.maxAtk : Mathf.Max(bMin + 5, Def.maxAtk);
            float dF = (pkSk != null && pkSk.dmgFactorPct > 0) ? pkSk.dmgFactorPct / 100f : 2.2f;
            int rawDmg = Mathf.RoundToInt(Random.Range(bMin, bMax + 1) * dF * OutgoingDamageMult);
            // Boss crits default to 5% and are clamped to 2..25%; a crit doubles rawDmg, which
            // every sub-attack below uses as rolled.
            float bossCritRate = Mathf.Clamp(Def.critRatio > 0 ? Def.critRatio * 0.01f : 0.05f, 0.02f, 0.25f);
            bool bCrit = Random.value < bossCritRate;
            if (bCrit) rawDmg = Mathf.RoundToInt(rawDmg * 2f);

            if (pkSk != null && !string.IsNullOrEmpty(pkSk.sfxCast))
                RensarenAudioManager.Instance?.PlaySfxPitch(pkSk.sfxCast, 0.75f, 0.94f, 1.06f);

            // Three sub-attacks: an instant melee, a howl whose hit lands 0.22 s later, and a
            // curse projectile. The curse carries the longer 3.2 s cooldown.
            if (IsTigerGirlBoss)
            {
                int sub = atkMode % 3;
                _atkCooldown = (sub == 2 ? 3.2f : 2.3f) * (dazed ? 1.28f : 1f);
                PlayAnim(sub == 2 ? "attack03" : sub == 1 ? "attack02" : "attack01", loop: false);
                if (sub == 0)
                {
                    ApplyBossHitToPlayer(wm, rawDmg, false, bCrit, "hiteffect/hit_3_normal.efp");
                }
                else if (sub == 1)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_tigerwoman_howling.efp", groundedBossPos, transform.rotation,
                        new Color(0.82f, 0.52f, 1f), 1.35f, transform, 1.15f);
                    wm.WorldCam?.TriggerShake(0.38f, 0.24f);
                    StartCoroutine(CoDelayedImpact(0.22f, () => ApplyBossHitToPlayer(wm, rawDmg, false, bCrit, "hiteffect/hit_3_normal.efp")));
                }
                else
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_tigerwoman_curse_motion.efp", faceBossCast, faceTargetRot,
                        new Color(0.75f, 0.4f, 1f), 1.0f, transform, 1.05f);
                    // Flight time scales with distance: dist0 105 gives 0.5 s, clamped 0.16..0.65.
                    float tFly = Mathf.Clamp(dist0 / 210f, 0.16f, 0.65f);
                    RensarenEfpRuntime.SpawnProjectileWithEfp(
                        new RensarenSkillDef { projEfp = "monster/skill_tigerwoman_curse_hit.efp", hitEfp = "monster/skill_tigerwoman_curse_hit.efp", isMagic = true },
                        faceBossCast,
                        playerPos + Vector3.up * 9.5f,
                        new Color(0.76f, 0.42f, 1f), tFly, wm.PlayerCtrl.transform,
                        onHit: () => ApplyBossHitToPlayer(wm, rawDmg, true, bCrit, "hiteffect/hit_4_fire_hit_a.efp", () =>
                        {
                            // The curse callback applies two statuses in a row, dull then slow;
                            // the slow call passes 1 where other calls pass 0.
                            int inf = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                            wm.Stats.ApplyBadStatus("dull", 7.5f, inf, 0, transform.position);
                            wm.Stats.ApplyBadStatus("slow", 6.5f, inf, 1, transform.position);
                        }));
                }
            }
            else if (IsKerberosBoss)
            {
                int sub = atkMode % 3;
                _atkCooldown = (sub == 2 ? 3.4f : 2.4f) * (dazed ? 1.28f : 1f);
                PlayAnim(sub == 2 ? "attack03" : sub == 1 ? "attack02" : "attack01", loop: false);
                if (sub == 0)
                {
                    // The hand dust is placed 12 units toward the player and re-grounded there,
                    // since the ground under that spot may differ from the boss's feet.
                    Vector3 handFx = groundedBossPos + away * 12f;
                    handFx.y = SampleMobVfxGroundY(handFx, groundedBossPos.y) + 1.2f;
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/eu/dust/dust_kerberos_ac1_hit.efp", handFx, faceTargetRot,
                        new Color(0.95f, 0.8f, 0.6f), 1f, null, 1.15f);
                    ApplyBossHitToPlayer(wm, rawDmg, false, bCrit, "hiteffect/hit_3_hand.efp");
                }
                else if (sub == 1)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/eu/skill/skill_kerberos_ac2_fire_spray.efp", faceBossCast, faceTargetRot,
                        new Color(1f, 0.48f, 0.18f), 1.25f, transform, 1.15f);
                    // Fire spray has no projectile. The delay stands in for travel: dist0 110
                    // gives 0.5 s, clamped 0.18..0.55, and the hit then applies burn and slow
                    // together.
                    float mFly = Mathf.Clamp(dist0 / 220f, 0.18f, 0.55f);
                    StartCoroutine(CoDelayedImpact(mFly, () => ApplyBossHitToPlayer(wm, rawDmg, true, bCrit, "hiteffect/hit_4_fire_hit_b.efp", () =>
                    {
                        int inf = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                        wm.Stats.ApplyBadStatus("burn", 8.5f, inf, 0, transform.position);
                        wm.Stats.ApplyBadStatus("slow", 5.5f, inf, 1, transform.position);
                    })));
                }
                else
                {
                    // The quake ring is centred on the player's grounded position and plays over
                    // about 0.4 s, while damage lands after 0.25 s.
                    wm.WorldCam?.TriggerShake(0.45f, 0.28f);
                    StartCoroutine(CoSpawnKerberosQuakeVfx(groundedTargetPos));
                    StartCoroutine(CoDelayedImpact(0.25f, () => ApplyBossHitToPlayer(wm, rawDmg, false, bCrit, "hiteffect/hit_3_pierce_hit_a.efp")));
                }
            }
            else if (IsIvyBoss)
            {
                // Ivy alone uses four sub-attacks here. Modes come from _bossAttackCount % maxSk,
                // so sub 3 is reached only when Def holds four or more skills or forceMode
                // supplies it.
                int sub = atkMode % 4;
                _atkCooldown = (sub == 3 ? 3.2f : 2.3f) * (dazed ? 1.28f : 1f);
                // Sub 3 gets no clip of its own and plays attack01.
                PlayAnim(sub == 2 ? "attack03" : sub == 1 ? "attack02" : "attack01", loop: false);
                if (sub == 0 || sub == 1)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/eu/skill/skill_ivy_ac2_wield_arm.efp", faceBossCast, faceTargetRot,
                        new Color(0.6f, 0.95f, 0.65f), 0.95f, transform, 1.05f);
                    // Subs 0 and 1 share the arm-wield cast and differ only in projectile, hit
                    // effect and the 60% knockback that sub 1 adds.
                    string ivProj = sub == 0 ? "skill/china/force_bow_gwantong_a.efp" : "skill/china/force_bow_chain_b.efp";
                    string ivHit  = sub == 0 ? "hiteffect/hit_4_fire_hit_c.efp" : "hiteffect/hit_3_bow.efp";
                    float ivFly = Mathf.Clamp(dist0 / 240f, 0.15f, 0.65f);
                    RensarenEfpRuntime.SpawnProjectileWithEfp(
                        new RensarenSkillDef { projEfp = ivProj, hitEfp = ivHit, isMagic = true },
                        faceBossCast,
                        playerPos + Vector3.up * 9.5f,
                        new Color(0.55f, 0.95f, 0.6f), ivFly, wm.PlayerCtrl.transform,
                        onHit: () => ApplyBossHitToPlayer(wm, rawDmg, true, bCrit, ivHit,
                            () =>
                            {
                                if (sub == 1 && Random.value < 0.6f)
                                    wm.PlayerCtrl.ApplyKnockback(away, 8f);
                            }));
                }
                else if (sub == 2)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/eu/skill/skill_ivy_ac4_drake_wind_force.efp", groundedBossPos,
                        transform.rotation, new Color(0.45f, 0.96f, 0.62f), 1.35f, transform, 1.15f);
                    wm.WorldCam?.TriggerShake(0.36f, 0.24f);
                    StartCoroutine(CoDelayedImpact(0.22f, () =>
                    {
                        ApplyBossHitToPlayer(wm, rawDmg, true, bCrit, "hiteffect/hit_4_wind_hit_b.efp", () =>
                        {
                            // Negating away pushes the player toward the boss rather than away
                            // from it.
                            if (Random.value < 0.6f)
                                wm.PlayerCtrl.ApplyKnockback(-away, 9f);
                        });
                    }));
                }
                else
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/eu/skill/skill_ivy_ac5_hwan_absorption.efp", faceBossCast,
                        transform.rotation, new Color(0.65f, 0.92f, 1f), 1.3f, transform, 1.1f);
                    StartCoroutine(CoDelayedImpact(0.24f, () =>
                    {
                        // The heal is rolled separately from bMin..bMax times 0.45 of dF, with a
                        // minimum of 45. With dF 2.2 and a roll of 100 it heals 99. The player
                        // takes half of rawDmg, at least 8, never as a crit.
                        int healAmt = Mathf.Max(45, Mathf.RoundToInt(Random.Range(bMin, bMax + 1) * (dF * 0.45f)));
                        ApplyBossHitToPlayer(wm, Mathf.Max(8, rawDmg / 2), true, false, "hiteffect/hit_4_fire_hit_a.efp");
                        CurrentHp = Mathf.Min(EffectiveMaxHp, CurrentHp + healAmt);
                        RensarenVfxPlayer.SpawnFloatingDamage(transform.position + Vector3.up * 14.5f,
                            $"+{healAmt} HP", new Color(0.45f, 1f, 0.55f));
                    }));
                }
            }
            else if (IsIsyutaruBoss)
            {
                // Three sub-attacks: a frost wand projectile, an ice area, and a storm that
                // carries the longest 3.8 s cooldown.
                int sub = atkMode % 3;
                _atkCooldown = (sub == 2 ? 3.8f : 2.6f) * (dazed ? 1.28f : 1f);
                PlayAnim(sub == 2 ? "attack03" : sub == 1 ? "attack02" : "attack01", loop: false);
                if (sub == 0)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_isyutaru_wand_motion.efp", faceBossCast,
                        faceTargetRot, new Color(0.58f, 0.72f, 1f), 1.0f, transform, 1.05f);
                    float fFly = Mathf.Clamp(dist0 / 220f, 0.16f, 0.65f);
                    RensarenEfpRuntime.SpawnProjectileWithEfp(
                        new RensarenSkillDef { projEfp = "monster/skill_isyutaru_wand_shot.efp", hitEfp = "monster/skill_isyutaru_wand_hit.efp", isMagic = true },
                        faceBossCast,
                        playerPos + Vector3.up * 9.5f,
                        new Color(0.38f, 0.68f, 1f), fFly, wm.PlayerCtrl.transform,
                        onHit: () => ApplyBossHitToPlayer(wm, rawDmg, true, bCrit, "monster/skill_isyutaru_wand_hit.efp", () =>
                        {
                            int inf = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                            wm.Stats.ApplyBadStatus("frostbite", 6.8f, inf, 0, transform.position);
                        }));
                }
                else if (sub == 1)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_isyutaru_icearea_motion.efp", groundedBossPos,
                        transform.rotation, new Color(0.24f, 0.8f, 1f), 1.45f, transform, 1.25f);
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_isyutaru_icearea_shot.efp", groundedTargetPos,
                        Quaternion.identity, new Color(0.22f, 0.9f, 1f), 1.45f, null, 1.35f);
                    wm.WorldCam?.TriggerShake(0.38f, 0.25f);
                    StartCoroutine(CoDelayedImpact(0.25f, () =>
                        ApplyBossHitToPlayer(wm, rawDmg, true, bCrit, "monster/skill_isyutaru_icearea_hit.efp", () =>
                        {
                            int inf = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                            wm.Stats.ApplyBadStatus("frostbite", 9f, inf, 0, transform.position);
                        })));
                }
                else
                {
                    // With three skills and no forceMode, sub 2 comes on counts 2, 5, 8, 11, 14,
                    // so the toast shows on counts 2, 8 and 14: every other storm.
                    if (_bossAttackCount % 6 == 2)
                        wm.Hud?.ShowToast("Băng Chúa Nhi thi triển Bão Băng Tận Thế!", true);
                    wm.WorldCam?.TriggerShake(0.55f, 0.38f);
                    StartCoroutine(CoSpawnIsyutaruIceStormVfx(groundedTargetPos));
                    StartCoroutine(CoDelayedImpact(0.32f, () =>
                    {
                        // The storm hits 1.65× the roll, so 200 becomes 330. Its status power uses
                        // a third of EffectiveMinAtk with a floor of 12, and it adds a 55%
                        // knockback.
                        int largeDmg = Mathf.RoundToInt(rawDmg * 1.65f);
                        ApplyBossHitToPlayer(wm, largeDmg, true, bCrit, "monster/skill_isyutaru_icestorm_hit.efp", () =>
                        {
                            int inf = Mathf.Max(12, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 3);
                            wm.Stats.ApplyBadStatus("frostbite", 12f, inf, 0, transform.position);
                            if (Random.value < 0.55f)
                                wm.PlayerCtrl.ApplyKnockback(away, 9f);
                        });
                    }));
                }
            }
            else if (IsBoneLordBoss)
            {
                // Two sub-attacks, both fire hits delayed about a quarter second that apply a 7 s
                // burn; sub 1 is the heavier one.
                int sub = atkMode % 2;
                _atkCooldown = (sub == 1 ? 3.2f : 2.5f) * (dazed ? 1.28f : 1f);
                PlayAnim(sub == 1 ? "attack02" : "attack01", loop: false);
                if (sub == 0)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_bonelord_act1_fire_ready.efp", groundedBossPos,
                        transform.rotation, new Color(1f, 0.45f, 0.18f), 1.35f, transform, 1.2f);
                    wm.WorldCam?.TriggerShake(0.42f, 0.26f);
                    StartCoroutine(CoDelayedImpact(0.26f, () =>
                        ApplyBossHitToPlayer(wm, rawDmg, true, bCrit, "monster/skill_bonelord_act1_fire_explosion.efp", () =>
                        {
                            int infPower = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                            wm.Stats.ApplyBadStatus("burn", 7f, infPower, 0, transform.position);
                        })));
                }
                else
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_bonelord_attack02_hit.efp", groundedBossPos,
                        transform.rotation, new Color(1f, 0.58f, 0.22f), 1.35f, transform, 1.25f);
                    // A second copy of the effect marks the player's grounded position, unparented
                    // so it stays where the player stood.
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_bonelord_attack02_hit.efp", groundedTargetPos,
                        Quaternion.identity, new Color(1f, 0.52f, 0.2f), 1.15f, null, 1.05f);
                    wm.WorldCam?.TriggerShake(0.52f, 0.32f);
                    StartCoroutine(CoDelayedImpact(0.24f, () =>
                        ApplyBossHitToPlayer(wm, rawDmg, true, bCrit, "hiteffect/hit_4_fire_hit_a.efp", () =>
                        {
                            int infPower = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                            wm.Stats.ApplyBadStatus("burn", 7f, infPower, 0, transform.position);
                        })));
                }
            }
            else if (IsTahometBoss)
            {
                // Sub 0 is the heavy spell: 3.5 s cooldown, rockfall visuals, and a 14-unit
                // knockback with no chance roll. Sub 1 is an instant hit with a 35% burn.
                int sub = atkMode % 2;
                _atkCooldown = (sub == 0 ? 3.5f : 2.5f) * (dazed ? 1.28f : 1f);
                PlayAnim(sub == 1 ? "attack02" : "attack01", loop: false);
                if (sub == 0)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/rm_tahomet_spell_ready.efp", groundedBossPos,
                        transform.rotation, new Color(1f, 0.42f, 0.2f), 1.45f, transform, 1.25f);
                    wm.WorldCam?.TriggerShake(0.55f, 0.35f);
                    StartCoroutine(CoSpawnTahometRockfallVfx(groundedTargetPos));
                    StartCoroutine(CoDelayedImpact(0.32f, () =>
                        ApplyBossHitToPlayer(wm, rawDmg, false, bCrit, "hiteffect/tahomet_circles_jump.efp", () => wm.PlayerCtrl.ApplyKnockback(away, 14f))));
                }
                else
                {
                    ApplyBossHitToPlayer(wm, rawDmg, false, bCrit, "hiteffect/hit_4_fire_hit_d.efp", () =>
                    {
                        if (Random.value < 0.35f)
                        {
                            int infPower = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                            wm.Stats.ApplyBadStatus("burn", 8f, infPower, 0, transform.position);
                        }
                    });
                }
            }
            else
            {
                // Uruchi
                int sub = atkMode % 3;
                // For the remaining boss, sub 0 (sandstorm) carries the 3.2 s cooldown and the two
                // others 2.5 s.
                _atkCooldown = (sub == 0 ? 3.2f : 2.5f) * (dazed ? 1.28f : 1f);
                PlayAnim(sub == 2 ? "attack03" : sub == 1 ? "attack02" : "attack01", loop: false);
                if (sub == 0)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_uruchi_sandstorm_shot.efp", groundedBossPos,
                        transform.rotation, new Color(0.92f, 0.78f, 0.55f), 1.4f, transform, 1.2f);
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_uruchi_sandstorm_shot.efp", groundedTargetPos,
                        Quaternion.identity, new Color(0.95f, 0.76f, 0.48f), 1.2f, null, 1.05f);
                    wm.WorldCam?.TriggerShake(0.48f, 0.30f);
                    // With three skills and no forceMode, sub 0 falls on counts 3, 6, 9, 12, so
                    // this toast shows only on 6 and 12. The sub 1 toast below likewise fires on
                    // counts 1 and 7 of 1, 4, 7, 10.
                    if (_bossAttackCount % 6 == 0)
                        wm.Hud?.ShowToast("Ô Lỗ Tề tung Bão Cát Cuồng Phong!", true);
                    StartCoroutine(CoDelayedImpact(0.24f, () =>
                    {
                        // Sandstorm multiplies the roll by 1.55 and howling by 1.35. Both always
                        // knock back 10 units and stun, with no chance roll.
                        int largeDmg = Mathf.RoundToInt(rawDmg * 1.55f);
                        ApplyBossHitToPlayer(wm, largeDmg, false, bCrit, "hiteffect/hit_6_hit_d.efp", () =>
                        {
                            int inf = Mathf.Max(12, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 3);
                            wm.Stats.ApplyBadStatus("dull", 12f, inf, 0, transform.position);
                            wm.Stats.ApplyBadStatus("stun", 2f, inf, 0, transform.position);
                            wm.PlayerCtrl.ApplyKnockback(away, 10f);
                        });
                    }));
                }
                else if (sub == 1)
                {
                    RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_uruchi_howling.efp", groundedBossPos + Vector3.up * 1.5f,
                        transform.rotation, new Color(0.75f, 0.8f, 1f), 1.45f, transform, 1.25f);
                    wm.WorldCam?.TriggerShake(0.42f, 0.28f);
                    if (_bossAttackCount % 6 == 1)
                        wm.Hud?.ShowToast("Ô Lỗ Tề gầm vang — Cuồng Nộ Gầm Vang!", true);
                    StartCoroutine(CoDelayedImpact(0.24f, () =>
                    {
                        int largeDmg = Mathf.RoundToInt(rawDmg * 1.35f);
                        ApplyBossHitToPlayer(wm, largeDmg, false, bCrit, "hiteffect/hit_6_hit_c.efp", () =>
                        {
                            int inf = Mathf.Max(10, (EffectiveMinAtk > 0 ? EffectiveMinAtk : 24) / 4);
                            wm.Stats.ApplyBadStatus("stun", 2.8f, inf, 0, transform.position);
                            wm.Stats.ApplyBadStatus("poison", 10f, inf, 0, transform.position);
                            wm.PlayerCtrl.ApplyKnockback(away, 10f);
                        });
                    }));
                }
                else
                {
                    // A plain sword projectile with no status callback; timing follows distance,
                    // e.g. dist0 115 gives 0.5 s.
                    float uFly = Mathf.Clamp(dist0 / 230f, 0.16f, 0.65f);
                    RensarenEfpRuntime.SpawnProjectileWithEfp(
                        new RensarenSkillDef { projEfp = "monster/skill_uruchi_swordforce_shot.efp", hitEfp = "monster/skill_uruchi_swordforce_hit.efp", isMagic = false },
                        faceBossCast,
                        playerPos + Vector3.up * 9.5f,
                        new Color(1f, 0.88f, 0.48f), uFly, wm.PlayerCtrl.transform,
                        onHit: () => ApplyBossHitToPlayer(wm, rawDmg, false, bCrit, "monster/skill_uruchi_swordforce_hit.efp"));
                }
            }
        }

        /// <summary>
        /// Ten spots, 0.08 s apart, stepping about 36 degrees (0.6283 rad). The first three land
        /// within 4..16 units and the rest 18..44 out. Each spot gets a falling shot 26 units up
        /// and a ground hit, so the visuals run about 0.8 s while damage lands at 0.32 s.
        /// </summary>
        private IEnumerator CoSpawnIsyutaruIceStormVfx(Vector3 center)
        {
            for (int i = 0; i < 10; i++)
            {
                float ang = i * 0.6283f + Random.Range(-0.25f, 0.25f);
                float rad = i < 3 ? Random.Range(4f, 16f) : Random.Range(18f, 44f);
                Vector3 spot = center + new Vector3(Mathf.Cos(ang) * rad, 0f, Mathf.Sin(ang) * rad);
                spot.y = SampleMobVfxGroundY(spot, center.y);
                RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_isyutaru_icestorm_shot.efp",
                    spot + Vector3.up * 26f, Quaternion.identity, new Color(0.55f, 0.9f, 1f), 0.75f, null, 1f);
                RensarenEfpRuntime.SpawnPhaseEfp("monster/skill_isyutaru_icestorm_hit.efp",
                    spot + Vector3.up * 1.5f, Quaternion.identity, new Color(0.45f, 0.76f, 1f), 1.1f, null, 1f);
                yield return new WaitForSeconds(0.08f);
            }
        }
    }
}

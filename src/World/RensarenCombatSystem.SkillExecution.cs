using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>The cast of a non-instant skill: cast time, effect events, shots and the hit paths.</summary>
    public partial class RensarenCombatSystem : MonoBehaviour
    {
        /// <summary>
        /// Runs one skill from start to end. Mana, the HP cost and the cooldown are spent as the cast
        /// begins; the READY and WAIT phases play for the cast time; then the SHOT phase and the
        /// skill's shots land through the trap, wall, buff, heal, debuff, taunt, chain, pierce or
        /// plain step paths; the cast ends after the action time and a queued skill follows.
        /// </summary>
        private IEnumerator CoExecuteSkill(RensarenSkillDef sk, int mpCost, RensarenMonsterAI target)
        {
            var wm = RensarenWorldManager.Instance;
            if (wm?.Stats?.CharData == null || wm.PlayerCtrl == null || sk == null) yield break;
            RensarenSavedCharacter ch = wm.Stats.CharData;
            RensarenCharacterAssembler asm = wm.PlayerCtrl.Assembler;
            Color fxCol = RensarenVfxPlayer.ParseHexColor(sk.castColorHex, new Color(0.55f, 0.90f, 1f));

            ch.mp = Mathf.Max(0f, ch.mp - mpCost);
            // Same HP cost as TryCastSkill checks: a quarter of max HP at 50% or more, else the
            // percentage plus 2; it never takes the last point.
            if (sk.hpCostPct > 0)
                ch.hp = Mathf.Max(1f, ch.hp - (sk.hpCostPct >= 50 ? ch.maxHp * 0.25f : ch.maxHp * (sk.hpCostPct * 0.01f) + 2f));
            StartSkillCooldown(sk);

            // A skill that breaks stealth opens with the stealth crit, like the first basic swing.
            bool openedFromStealth = wm.Stats.ActiveBuffs.RemoveAll(b =>
                string.Equals(RensarenWorldDatabase.Instance?.GetSkill(b.skillId)?.subKind, "stealth", StringComparison.OrdinalIgnoreCase)) > 0;
            if (openedFromStealth)
            {
                RensarenEfpRuntime.ClearStealthVisual(wm);
                wm.Stats.Recalculate();
                _stealthOpenerActive = true;
            }

            _isCasting = true;
            ActiveCastLabel = sk.name;
            CastProgress = 0f;
            OnCooldownOrCastChanged?.Invoke();
            TouchCombatStance(Mathf.Max(4.5f, sk.durMs / 1000f + 2.5f));
            if (target != null && !target.IsDead)
                wm.PlayerCtrl.FaceTowards(target.transform.position);
            RensarenAudioManager.Instance?.PlayCharVoice(ch.charRefId, ch.race, ch.gender, "shout1", false, 0.85f);

            // ── Cast time: READY then WAIT, with the hand effect and a bow's ready arrow. ──
            float castSec = Mathf.Max(sk.prepMs, sk.castMs) / 1000f;
            if (castSec > 0.05f)
            {
                if (sk.readyAid > 0) asm?.PlaySkillAction(sk.aniGroup, sk.readyAid, ch.weaponId, false, 0.06f, castSec * 0.5f);
                SpawnPhaseEvents(wm, sk, "READY", fxCol, castSec, false, true);
                if (!string.IsNullOrEmpty(sk.handEfp) && asm != null)
                {
                    Transform hand = asm.GetWeaponOrHandTransform(false);
                    var handGo = hand != null ? RensarenEfpRuntime.SpawnPhaseEfpHandle(sk.handEfp, hand.position, hand.rotation, fxCol, castSec + 0.2f, hand) : null;
                    if (handGo != null) _activeHandEfxs.Add(handGo);
                }
                var weap = RensarenWorldDatabase.Instance?.GetItem(ch.weaponId);
                if (weap != null && weap.typeId4 == 6)
                    TrackCastEfx(0, RensarenEfpRuntime.SpawnBowReadyArrow(asm, wm.PlayerCtrl.transform, sk, fxCol, castSec + 0.3f, target?.transform));

                bool waitStarted = false;
                float t = 0f;
                while (t < castSec)
                {
                    yield return null;
                    t += Time.deltaTime;
                    CastProgress = Mathf.Clamp01(t / castSec);
                    if (!waitStarted && t >= castSec * 0.5f)
                    {
                        waitStarted = true;
                        if (sk.waitAid > 0) asm?.PlaySkillAction(sk.aniGroup, sk.waitAid, ch.weaponId, true, 0.08f, 0f);
                        SpawnPhaseEvents(wm, sk, "WAIT", fxCol, castSec - t, false, true);
                    }
                    // Death or a hard control breaks the cast; what was spent stays spent.
                    if (wm == null || wm.Stats.IsDead || wm.PlayerCtrl == null || wm.Stats.IsHardControlled)
                    {
                        EndSkillCast(wm, ch, asm);
                        yield break;
                    }
                }
            }

            // ── Shot: the action, its SHOT events and the cast effect. ──
            CastProgress = 1f;
            FadeOutAllCastEfxs();
            float actSec = sk.durMs > 0 ? sk.durMs / 1000f : 0.6f;
            if (sk.shotAid > 0 && asm != null)
            {
                float clip = asm.PlaySkillAction(sk.aniGroup, sk.shotAid, ch.weaponId, false, 0.05f, Mathf.Clamp(actSec, 0.3f, 3f));
                if (clip > 0.1f && sk.durMs <= 0) actSec = clip;
            }
            actSec = Mathf.Clamp(actSec, 0.3f, 3f);
            string castSfx = !string.IsNullOrEmpty(sk.sfxCast) ? sk.sfxCast : null;
            if (castSfx != null) RensarenAudioManager.Instance?.PlaySfx(castSfx, 0.92f);
            if (SpawnPhaseEvents(wm, sk, "SHOT", fxCol, actSec, false, true, null, null, false, castSfx) == 0 && !string.IsNullOrEmpty(sk.castEfp))
                RensarenEfpRuntime.SpawnPhaseEfp(sk.castEfp, wm.PlayerCtrl.transform.position, wm.PlayerCtrl.transform.rotation, fxCol, actSec, wm.PlayerCtrl.transform);
            if (sk.shakeCam > 0) wm.WorldCam?.TriggerShake(sk.shakeCam * 0.3f, 0.18f);

            Vector3 fwd = wm.PlayerCtrl.VisualForward;
            fwd.y = 0f;
            fwd = fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward;
            Vector3 fallbackPos = target != null && !target.IsDead
                ? target.transform.position
                : wm.PlayerCtrl.transform.position + fwd * Mathf.Min(sk.range > 3f ? sk.range : 16f, 30f);
            float shotStart = Time.time;

            if (sk.subKind == "trap")
            {
                RensarenEfpRuntime.SpawnGroundTrap(sk, wm.PlayerCtrl.transform.position, fxCol,
                    (trapSk, pos, mob) => ApplyTrapBurst(wm, trapSk, pos, mob, fxCol));
            }
            else if (sk.subKind == "wall")
            {
                ApplyBuffEntry(wm, sk);
                RensarenEfpRuntime.SpawnPersistentWall(sk, wm.PlayerCtrl.transform.position + fwd * 18f, fwd, fxCol, sk.buffDurationSec > 1f ? sk.buffDurationSec : 20f);
            }
            else if (sk.masteryId == 276 && sk.baseCode != null && sk.baseCode.IndexOf("WATER_HARMONY_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                RensarenEfpRuntime.SpawnHarmonySanctuaryField(wm, sk, wm.PlayerCtrl.transform.position, fxCol);
                if (_harmonyRegenCo != null) StopCoroutine(_harmonyRegenCo);
                _harmonyRegenCo = StartCoroutine(CoPeriodicRegenBuff(wm, sk, fxCol));
            }
            else if (sk.skillType == "buff" || sk.skillType == "imbue")
            {
                ApplyBuffEntry(wm, sk);
            }
            else if (sk.skillType == "heal" || sk.subKind == "cure" || sk.subKind == "resurrect")
            {
                ApplySelfHeal(wm, ch, sk, fxCol);
            }
            else if (sk.subKind == "aggro_drop")
            {
                float r = sk.aoeRadius > 1f ? sk.aoeRadius : 60f;
                foreach (var m in wm.ActiveMobs)
                    if (m != null && !m.IsDead && Vector3.Distance(m.transform.position, wm.PlayerCtrl.transform.position) <= r)
                        m.ClearAggro();
            }
            else if (sk.skillType == "debuff")
            {
                ApplyDebuffHit(wm, sk, target, fallbackPos, fxCol);
            }
            else if (sk.aggroModPct > 0 && sk.dmgFactorPct <= 0 && sk.maxBonusDmg <= 0)
            {
                ApplyTauntHit(wm, sk, target, fallbackPos, sk.hitEfp, Vector3.up * 8.5f, RensarenVfxPlayer.ParseHexColor(sk.hitColorHex, fxCol));
            }
            else if (sk.aoeShape == "chain" && sk.maxTargets > 1)
            {
                var hops = new List<RensarenMonsterAI>();
                if (target != null && !target.IsDead) hops.Add(target);
                hops.AddRange(CollectAoeTargets(wm, sk, target, wm.PlayerCtrl.transform.position, fallbackPos, fwd, sk.aoeRadius > 1f ? sk.aoeRadius : 150f, out _));
                // Every hop after the first keeps the share secondaryDmgPct leaves (35% lost by default).
                float secRet = sk.secondaryDmgPct > 0 && sk.secondaryDmgPct < 100 ? 1f - sk.secondaryDmgPct * 0.01f : 0.65f;
                string impactSfx = !string.IsNullOrEmpty(sk.sfxHit) ? sk.sfxHit : "usk_wizard_light_hit_a.wav";
                Vector3 from = wm.PlayerCtrl.transform.position + Vector3.up * 11f;
                Action<int, RensarenMonsterAI, Vector3> onHop = (i, mob, pos) => ApplyBoltHop(wm, sk, fxCol, impactSfx, secRet, i, mob, pos);
                if (sk.isMagic)
                    RensarenEfpRuntime.SpawnWizardChainLightning(sk, from, hops, fallbackPos, fxCol, 900f, onHop);
                else
                    RensarenEfpRuntime.SpawnChainBounceSwordProjectile(sk, from, hops, fallbackPos, fxCol, 520f, onHop);
            }
            else if (sk.aoeShape == "line_pierce")
            {
                float dist = sk.aoeRadius > 1f ? sk.aoeRadius : Mathf.Max(60f, sk.range);
                var pierced = new List<RensarenMonsterAI>();
                if (target != null && !target.IsDead) pierced.Add(target);
                pierced.AddRange(CollectAoeTargets(wm, sk, target, wm.PlayerCtrl.transform.position, fallbackPos, fwd, dist, out _));
                float retention = sk.secondaryDmgPct > 0 && sk.secondaryDmgPct < 100 ? 1f - sk.secondaryDmgPct * 0.01f : 0.85f;
                float perHit = 1f / Mathf.Max(1, sk.hitCount);
                bool stealth = openedFromStealth;
                Vector3 from = wm.PlayerCtrl.transform.position + Vector3.up * 10f;
                Action<int, RensarenMonsterAI, Vector3> onPierce = (i, mob, pos) => ApplySpreadHop(wm, fxCol, sk, stealth, mob, pos, i, retention, perHit);
                int tid = RensarenWorldDatabase.Instance?.GetItem(ch.weaponId)?.typeId4 ?? 0;
                if (tid == 6 || tid == 12)
                    RensarenEfpRuntime.SpawnPiercingArrowProjectile(sk, from, fwd, dist, 520f, fxCol, pierced, onPierce);
                else if (tid == 4 || tid == 5)
                    RensarenEfpRuntime.SpawnPiercingSpearProjectile(sk, from, fwd, dist, 420f, fxCol, pierced, onPierce);
                else
                    RensarenEfpRuntime.SpawnPiercingEfpProjectile(sk, from, fwd, dist, 420f, fxCol, pierced, onPierce);
            }
            else
            {
                if (sk.subKind == "charge" && target != null && !target.IsDead)
                    yield return CoPerformPhantomDash(wm, asm, ch, sk, target, fxCol);
                // Cold sky drops carry their own damage on each landing.
                if (sk.masteryId == 273 && HasPhaseEvents(sk, "SHOT") && string.Equals(sk.vfxKind, "meteor", StringComparison.OrdinalIgnoreCase))
                {
                    StartCoroutine(CoSpawnColdSkyRain(wm, sk, target, fallbackPos, fxCol));
                }
                else
                {
                    if (string.Equals(sk.statusEffect, "freeze", StringComparison.OrdinalIgnoreCase) && sk.aoeShape == "self_circle")
                    {
                        // The frost wave reaches each monster at its distance over 260 units a second.
                        float r = sk.aoeRadius > 1f ? sk.aoeRadius : 60f;
                        foreach (var m in wm.ActiveMobs)
                        {
                            if (m == null || m.IsDead) continue;
                            float d = Vector3.Distance(m.transform.position, wm.PlayerCtrl.transform.position);
                            if (d <= r) StartCoroutine(CoApplyFrostNovaStatusOnWave(wm, sk, m, fxCol, d / 260f));
                        }
                    }
                    yield return CoRunSkillSteps(wm, sk, ch, asm, target, fallbackPos, fxCol, openedFromStealth, actSec);
                }
            }

            // ── End: the rest of the action time, then the next queued skill. ──
            float left = actSec - (Time.time - shotStart);
            if (left > 0.02f) yield return new WaitForSeconds(left);
            EndSkillCast(wm, ch, asm);
            if (_queuedSkillId != 0 && wm != null && !wm.Stats.IsDead)
            {
                int next = _queuedSkillId;
                RensarenMonsterAI nextTarget = _queuedSkillTarget;
                _queuedSkillId = 0;
                _queuedSkillTarget = null;
                TryCastSkill(next, nextTarget != null && !nextTarget.IsDead ? nextTarget : target, true);
            }
        }

        /// <summary>
        /// The plain attack steps: each shot step that carries damage (or, without steps, each of the
        /// skill's hits spread over the action) plays its effects and lands one share of the skill;
        /// a step that flies as a projectile lands on arrival.
        /// </summary>
        private IEnumerator CoRunSkillSteps(RensarenWorldManager wm, RensarenSkillDef sk, RensarenSavedCharacter ch,
            RensarenCharacterAssembler asm, RensarenMonsterAI target, Vector3 fallbackPos, Color fxCol, bool stealth, float actSec)
        {
            var steps = new List<RensarenSkillShotFx>();
            if (sk.shotSteps != null)
                foreach (var st in sk.shotSteps)
                    if (st != null) steps.Add(st);
            int dmgSteps = steps.FindAll(st => st.dmgEvent).Count;
            // Steps without any damage flag let the last step carry the hit.
            bool lastCarries = steps.Count > 0 && dmgSteps == 0;
            int hits = steps.Count > 0 ? Mathf.Max(1, dmgSteps) : Mathf.Max(1, sk.hitCount);
            float perHit = 1f / hits;
            int count = steps.Count > 0 ? steps.Count : hits;
            float start = Time.time;
            int hitIdx = 0;
            for (int i = 0; i < count; i++)
            {
                RensarenSkillShotFx shot = steps.Count > 0 ? steps[i] : null;
                float at = shot != null ? shot.startEvent / 1000f : actSec * (0.35f + 0.5f * i / Mathf.Max(1, count));
                float wait = at - (Time.time - start);
                if (wait > 0.01f) yield return new WaitForSeconds(wait);
                if (wm == null || wm.Stats.IsDead || wm.PlayerCtrl == null) yield break;
                if (target != null && !target.IsDead) wm.PlayerCtrl.FaceTowards(target.transform.position);

                bool damages = shot == null || shot.dmgEvent || (lastCarries && i == count - 1);
                if (shot != null && shot.shakeCam > 0) wm.WorldCam?.TriggerShake(shot.shakeCam * 0.36f, 0.2f);
                int capIdx = hitIdx;
                bool capStealth = stealth && hitIdx == 0;
                RensarenSkillShotFx capShot = shot;
                SpawnShotStepVfxAndAudio(wm, asm, ch, sk, shot, target, fallbackPos, fxCol, damages,
                    damages ? () => ResolveStepHit(wm, sk, ch, fxCol, sk, target, fallbackPos, capShot, capIdx, capStealth, perHit, false) : (Action)null,
                    out bool deferred);
                if (damages)
                {
                    if (!deferred)
                        ResolveStepHit(wm, sk, ch, fxCol, sk, target, fallbackPos, shot, hitIdx, capStealth, perHit, false, false);
                    hitIdx++;
                }
            }
        }

        private void EndSkillCast(RensarenWorldManager wm, RensarenSavedCharacter ch, RensarenCharacterAssembler asm)
        {
            _isCasting = false;
            CastProgress = 0f;
            ActiveCastLabel = "";
            FadeOutAllCastEfxs();
            for (int i = 0; i < _activeHandEfxs.Count; i++)
                if (_activeHandEfxs[i] != null) Destroy(_activeHandEfxs[i]);
            _activeHandEfxs.Clear();
            if (wm != null && !wm.Stats.IsDead && ch != null) asm?.PlayWeaponOrPoseIdle(ch.weaponId);
            OnCooldownOrCastChanged?.Invoke();
        }

        /// <summary>
        /// Heals, cures and self-resurrection skills work on the caster: HP by the first heal value
        /// plus the second as a share of max HP, MP by mpPassiveBonus, then up to cureCount bad
        /// statuses are cured.
        /// </summary>
        private void ApplySelfHeal(RensarenWorldManager wm, RensarenSavedCharacter ch, RensarenSkillDef sk, Color fxCol)
        {
            int hp = GetPk2HealSkillParam1(sk) + Mathf.RoundToInt(ch.maxHp * GetPk2HealSkillParam2(sk) * 0.01f);
            if (hp > 0)
            {
                ch.hp = Mathf.Min(ch.maxHp, ch.hp + hp);
                RensarenVfxPlayer.SpawnFloatingDamage(wm.PlayerCtrl.transform.position + Vector3.up * 14f, $"+{hp} Sinh lực", new Color(0.35f, 1f, 0.55f));
            }
            if (sk.mpPassiveBonus > 0) ch.mp = Mathf.Min(ch.maxMp, ch.mp + sk.mpPassiveBonus);
            if (sk.subKind == "cure" && sk.cureCount > 0) wm.Stats.CureBadStatuses(sk.cureCount, null);
            if (!string.IsNullOrEmpty(sk.projEfp) && wm.PlayerCtrl.Assembler != null)
                StartCoroutine(CoWaterChainHealSweep(wm, sk, wm.PlayerCtrl.Assembler.GetWeaponOrHandTransform(false).position, fxCol));
            else if (!RensarenEfpRuntime.SpawnPhaseEfp(sk.hitEfp, wm.PlayerCtrl.transform.position, Quaternion.identity, fxCol, 0f, wm.PlayerCtrl.transform))
                RensarenVfxPlayer.SpawnSkillImpactVfx(sk, wm.PlayerCtrl.transform.position);
            if (!string.IsNullOrEmpty(sk.sfxHit)) RensarenAudioManager.Instance?.PlaySfx(sk.sfxHit, 0.9f);
        }

        // ── Skill hit rules (the debuff path rolls and computes through these) ──

        /// <summary>Angle in degrees, flat on the ground, between the attacker's facing and the line to the target; 0 is dead ahead.</summary>
        private static float UnitFacingHitDirDeg(Vector3 attackerPos, Vector3 targetPos, Transform attacker)
        {
            Vector3 to = targetPos - attackerPos;
            to.y = 0f;
            Vector3 facing = attacker != null ? attacker.forward : Vector3.forward;
            facing.y = 0f;
            if (to.sqrMagnitude < 0.0001f || facing.sqrMagnitude < 0.0001f) return 0f;
            return Mathf.Abs(Mathf.Atan2(facing.x * to.z - facing.z * to.x, facing.x * to.x + facing.z * to.z)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// The skill hit roll, on the normal attack's rule: 88% plus 0.8% per point of hit rate
        /// (times the weapon's rate) over the defender's parry. A defender above the player's level
        /// takes 1% off per level, a party-grade monster fought outside a party 10%, and a short bow
        /// shooting over 45° off its facing 5%; the result is kept to 58–98%. Defences and the human
        /// and unique flags belong to the damage side and do not move the roll.
        /// </summary>
        private static void RollSkillHit(RensarenSkillDef sk, RensarenPlayerStats stats, int defLevel, int defParry, int defPhy, int defMag,
            out float hitChance, out bool hit, out float roll,
            float weaponAttackRate = 1f, bool attackerShortBow = false, bool playerParty = false,
            bool defHuman = false, bool defParty = false, bool defUnique = false, float hitOrientationDeg = 0f)
        {
            int playerLevel = stats?.CharData != null ? stats.CharData.level : 1;
            float chance = 0.88f + ((stats != null ? stats.HitRate : 0) * weaponAttackRate - defParry) * 0.008f;
            chance -= Mathf.Max(0, defLevel - playerLevel) * 0.01f;
            if (defParty && !playerParty) chance -= 0.10f;
            if (attackerShortBow && hitOrientationDeg > 45f) chance -= 0.05f;
            hitChance = Mathf.Clamp(chance, 0.58f, 0.98f);
            roll = UnityEngine.Random.value;
            hit = roll <= hitChance;
        }

        /// <summary>
        /// Skill damage through the normal attack's formula with the skill's rate: the attack roll
        /// (magic or physical, imbue added to physical) plus 45% of the skill's bonus roll, times
        /// dmgFactorPct, the target's damage rate and the caster's passive rate, less 32% of the
        /// matching defence, times the crit multiplier; a target above the player's level takes 2%
        /// less per level (at most 40%), and the result is at least 2.
        /// </summary>
        private static int ComputeSkillDamage(RensarenSkillDef sk, int defLevel, int defPhy, int defMag, float damageRate, float passiveRate, float critMult = 1f)
        {
            var st = RensarenWorldManager.Instance?.Stats;
            if (st == null || sk == null) return 0;
            bool magic = sk.isMagic;
            float berserk = st.IsBerserkActive ? 1f + st.BerserkDmgBonusPct * 0.01f : 1f;
            int atk = magic ? UnityEngine.Random.Range(st.MagAtkMin, st.MagAtkMax + 1) : UnityEngine.Random.Range(st.PhyAtkMin, st.PhyAtkMax + 1);
            if (!magic) atk += Mathf.RoundToInt(st.ImbueBonusDmg * berserk);
            int bonus = UnityEngine.Random.Range(sk.minBonusDmg, Mathf.Max(sk.minBonusDmg, sk.maxBonusDmg) + 1);
            float rate = sk.dmgFactorPct > 0 ? sk.dmgFactorPct / 100f : 1f;
            int playerLevel = st.CharData != null ? st.CharData.level : 1;
            float levelRate = 1f - Mathf.Clamp(defLevel - playerLevel, 0, 20) * 0.02f;
            int def = magic ? defMag : defPhy;
            return Mathf.Max(2, Mathf.RoundToInt(((atk + bonus * 0.45f) * rate * damageRate * passiveRate * levelRate - def * 0.32f) * critMult));
        }

        /// <summary>The weapon's condition: full rate from 35% durability up, falling to 80% at 10%.</summary>
        private float GetDamageRate()
        {
            var ch = RensarenWorldManager.Instance?.Stats?.CharData;
            if (ch == null || ch.equipDurabilityPct >= 35) return 1f;
            return Mathf.Lerp(0.8f, 1f, Mathf.Clamp01((ch.equipDurabilityPct - 10) / 25f));
        }

        /// <summary>The crossbow counts as the short bow.</summary>
        private bool IsShortBowEquipped()
        {
            var ch = RensarenWorldManager.Instance?.Stats?.CharData;
            var weap = ch != null ? RensarenWorldDatabase.Instance?.GetItem(ch.weaponId) : null;
            return weap != null && weap.typeId4 == 12;
        }

        /// <summary>The damage-taken rate both kinds of hit share on this monster (division, parry down).</summary>
        private static float DamageRate(RensarenMonsterAI mob)
        {
            return mob != null ? Mathf.Min(mob.PhyDamageTakenMult, mob.MagDamageTakenMult) : 1f;
        }

        /// <summary>The caster's passive rate against a target: the berserk damage bonus while berserk.</summary>
        private static float PassiveDamageRateForTarget(RensarenMonsterAI mob)
        {
            var st = RensarenWorldManager.Instance?.Stats;
            if (st == null || mob == null) return 1f;
            return st.IsBerserkActive ? 1f + st.BerserkDmgBonusPct * 0.01f : 1f;
        }

        /// <summary>The normal attack's crit roll (4% plus the crit bonus, at most 85%): 1.65 on a crit, else 1.</summary>
        private static float CritMultForMob(RensarenMonsterAI mob)
        {
            var st = RensarenWorldManager.Instance?.Stats;
            if (st == null || mob == null) return 1f;
            float chance = Mathf.Clamp(0.04f + st.CritBonus * 0.01f, 0.04f, 0.85f);
            return UnityEngine.Random.value < chance ? 1.65f : 1f;
        }

        /// <summary>A heal skill's first value: its flat amount.</summary>
        private static int GetPk2HealSkillParam1(RensarenSkillDef sk) => sk != null ? sk.healAmount : 0;

        /// <summary>A heal skill's second value: its share in percent.</summary>
        private static int GetPk2HealSkillParam2(RensarenSkillDef sk) => sk != null ? sk.resHpMpPct : 0;
    }
}

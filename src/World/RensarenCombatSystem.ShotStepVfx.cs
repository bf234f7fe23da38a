/*
 * Chooses and spawns the visual effects and sounds for one step of a player skill shot.
 * SpawnShotStepVfxAndAudio places trail, follow and slash effects from the shot data, then asks
 * IsFlyingProjectileStep whether the step travels as a projectile. If it does, it spawns the
 * projectile with the caller's arrival callback and returns before any hit, damage or blood
 * effect, reporting through deferredToProjectile that the callback carries the impact. Otherwise
 * it layers hit, damage, blood and fallback impact effects, tracking a taken flag so a fallback
 * only fires when nothing earlier stood in for the hit. CoWaterChainHealSweep flies an orb from
 * the hand to above the player, and SpawnBicheonSpecialMultiProjectiles fans several projectiles
 * over assigned targets with per-sword callbacks.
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
        /// Coroutine, so it must be run through StartCoroutine. A carrier object holds the projEfp
        /// effect and moves for 0.34 s along a cubic Bezier curve from handOrig to 9.8 units above
        /// the player. The end point is recomputed every frame so the orb follows a moving player.
        /// After the flight it spawns hitEfp there, waits 0.4 s and destroys the carrier.
        /// </summary>
        private IEnumerator CoWaterChainHealSweep(RensarenWorldManager wm, RensarenSkillDef sk, Vector3 handOrig, Color actCol)
        {
            // Returns before the carrier is created, so a missing player or skill leaves no stray
            // GameObject.
            if (wm?.PlayerCtrl == null || sk == null)
                yield break;
            var carrier = new GameObject("WaterChainHealOrb");
            Vector3 fwd = wm.PlayerCtrl.VisualForward;
            // A near-zero visual forward falls back to world forward; y is then flattened so the
            // curve's sideways bow stays horizontal.
            if (fwd.sqrMagnitude < 0.01f)
                fwd = Vector3.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Horizontal axis perpendicular to fwd; for fwd (0,0,1) this gives right (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            carrier.transform.position = handOrig;
            carrier.transform.rotation = Quaternion.LookRotation(fwd, Vector3.up);
            // The carrier's transform is passed as the parent, so the effect rides along as the
            // carrier moves.
            RensarenEfpRuntime.SpawnPhaseEfpHandle(sk.projEfp, handOrig, carrier.transform.rotation, actCol, 0.85f, carrier.transform, 1f, 0f, 1f, false, false, 1f);
            float travel = 0.34f;
            float elapsed = 0f;
            Vector3 prevPos = handOrig;
            while (elapsed < travel)
            {
                // Unity's null check also catches destroyed objects, so the flight stops cleanly
                // if the manager, player or carrier goes away mid-flight.
                if (wm == null || wm.PlayerCtrl == null || carrier == null)
                    break;
                elapsed += Time.deltaTime;
                // Normalised progress; for example, elapsed 0.17 s gives t = 0.5, and the clamp
                // pins the last frame to exactly 1.
                float t = Mathf.Clamp01(elapsed / travel);
                Vector3 targetPos = wm.PlayerCtrl.transform.position + Vector3.up * 9.8f;
                // The first control point is pushed to the right and the second to the left of the
                // travel line, giving an S-shaped sweep rather than a straight rise.
                Vector3 p1 = handOrig + fwd * 11.5f + right * 7.5f + Vector3.up * 5f;
                Vector3 p2 = targetPos + fwd * 11.5f - right * 7.5f + Vector3.up * 4.5f;
                float u = 1f - t;
                // Cubic Bezier in Bernstein form: t = 0 gives handOrig and t = 1 gives targetPos;
                // at t = 0.5 the four weights are 0.125, 0.375, 0.375 and 0.125.
                Vector3 pos = u * u * u * handOrig + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * targetPos;
                carrier.transform.position = pos;
                Vector3 dir = pos - prevPos;
                // The orb is only re-aimed after moving more than 0.02 units (square root of
                // 0.0004), which keeps LookRotation away from a zero vector.
                if (dir.sqrMagnitude > 0.0004f)
                    carrier.transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
                prevPos = pos;
                yield return null;
            }
            // The burst is skipped when the player vanished during the flight, but the carrier is
            // still cleaned up below.
            if (wm != null && wm.PlayerCtrl != null)
            {
                if (!string.IsNullOrEmpty(sk.hitEfp))
                {
                    Vector3 burstPos = wm.PlayerCtrl.transform.position + Vector3.up * 9.8f;
                    RensarenEfpRuntime.SpawnPhaseEfp(sk.hitEfp, burstPos, Quaternion.identity, actCol, 0f, wm.PlayerCtrl.transform, 1f, 0f, 1f, false, false);
                }
            }
            // The carrier and its attached effect linger 0.4 s past arrival before removal.
            yield return new WaitForSeconds(0.4f);
            if (carrier != null)
                Destroy(carrier);
        }

        /// <summary>
        /// The exclusions come first: self_circle areas, charge steps and MOV_HWAN movement are
        /// never flying, even with a projEfp set. After that, a projectile effect or mesh, an
        /// arrow, AT_MOV_1TAR, AT_MOV_SPLASH, or AT_TARGET with offY at least 40 makes the step
        /// fly. A null shotFx is allowed, and then only the skill's own fields decide.
        /// </summary>
        private static bool IsFlyingProjectileStep(RensarenSkillDef stepSk, RensarenSkillShotFx shotFx)
        {
            if (stepSk == null)
                return false;
            if (string.Equals(stepSk.aoeShape, "self_circle", StringComparison.OrdinalIgnoreCase))
                return false;
            if (string.Equals(stepSk.subKind, "charge", StringComparison.OrdinalIgnoreCase))
                return false;
            if (shotFx != null
                && string.Equals(shotFx.movType, "MOV_HWAN", StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrEmpty(stepSk.projEfp) || !string.IsNullOrEmpty(stepSk.projMesh))
                return true;
            if (shotFx != null)
            {
                if (shotFx.isArrow)
                    return true;
                if (string.Equals(shotFx.actType, "AT_MOV_1TAR", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(shotFx.actType, "AT_MOV_SPLASH", StringComparison.OrdinalIgnoreCase))
                    return true;
                // The same AT_TARGET/offY ≥ 40 test appears as flyingFromServerCoords and
                // isSkyDropShot in the dispatcher, so the threshold has to change in all three
                // places together.
                if (string.Equals(shotFx.actType, "AT_TARGET", StringComparison.OrdinalIgnoreCase) && shotFx.offY >= 40f)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Has three branches: shotFx present, shotFx null but flying, and everything else. stepSk
        /// and wm.PlayerCtrl are dereferenced without checks, so both must be non-null.
        /// deferredToProjectile is set true only when a projectile was spawned with a non-null
        /// onArriveImpact. playImpactSound gates the projectile and most impact effects as well as
        /// audio.
        /// </summary>
        private void SpawnShotStepVfxAndAudio(
            RensarenWorldManager wm,
            RensarenCharacterAssembler asm,
            RensarenSavedCharacter ch,
            RensarenSkillDef stepSk,
            RensarenSkillShotFx shotFx,
            RensarenMonsterAI target,
            Vector3 fallbackPos,
            Color fxCol,
            bool playImpactSound,
            Action onArriveImpact,
            out bool deferredToProjectile,
            bool hasContinuousMirage = false)
        {
            deferredToProjectile = false;
            // A null or dead target falls back to fallbackPos for every impact placement below.
            Vector3 hitImpactPos = target != null && !target.IsDead ? target.transform.position : fallbackPos;
            // NaN is passed when shotFx gives neither a non-zero slash rotation nor a slash
            // effect.
            float slashRotDeg = shotFx != null && (Mathf.Abs(shotFx.slashRotDeg) > 0.01f || !string.IsNullOrEmpty(shotFx.slashEfp)) ? shotFx.slashRotDeg : float.NaN;
            // The trail only plays for non-magic steps with a visible weapon, range at most 32,
            // and no continuous mirage already running.
            if (playImpactSound && !hasContinuousMirage && !stepSk.isMagic && !stepSk.hideWeapon && stepSk.range <= 32f)
                RensarenVfxPlayer.SpawnMirageSlashTrail(stepSk, asm, 0.34f, slashRotDeg);

            if (shotFx != null)
            {
                // The shot's swing sound plays when impact sound is requested or shotFx.dmgEvent
                // is set. Otherwise short-range physical steps get a weapon hit keyed by the
                // weapon's typeId4, which is 0 for an unknown item, plus the berserk flag.
                if (!string.IsNullOrEmpty(shotFx.swingSfx) && (playImpactSound || shotFx.dmgEvent))
                    RensarenAudioManager.Instance?.PlaySfx(shotFx.swingSfx, 0.9f);
                else if (playImpactSound && !stepSk.isMagic && stepSk.range <= 32f)
                {
                    var wdef = RensarenWorldDatabase.Instance.GetItem(ch.weaponId);
                    RensarenAudioManager.Instance?.PlayWeaponHit(wdef != null ? wdef.typeId4 : 0, false, wm.Stats.IsBerserkActive);
                }

                // Steps matching these action types have their followEfp skipped by the chain
                // below.
                bool flyingFromServerCoords =
                    string.Equals(shotFx.actType, "AT_MOV_1TAR", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(shotFx.actType, "AT_MOV_SPLASH", StringComparison.OrdinalIgnoreCase)
                    || (string.Equals(shotFx.actType, "AT_TARGET", StringComparison.OrdinalIgnoreCase) && shotFx.offY >= 40f);

                // Spawns six radial ground waves from the player. optLifeMs over 100 is read as
                // milliseconds, so 2500 gives 2.5 s, while 80 falls back to 1.8 s.
                if (string.Equals(shotFx.actType, "AT_MOV_OPTION", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(shotFx.followEfp))
                {
                    float wLife = shotFx.optLifeMs > 100 ? shotFx.optLifeMs / 1000f : 1.8f;
                    RensarenEfpRuntime.SpawnRadialGroundWaves(
                        shotFx.followEfp,
                        wm.PlayerCtrl.transform.position,
                        shotFx.movSpeed,
                        6,
                        wLife,
                        fxCol);
                }
                else if (string.Equals(shotFx.movType, "MOV_HWAN", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(shotFx.followEfp))
                {
                    // For MOV_HWAN the effect starts 8.5 units above the impact point. A mover is
                    // given the drop point, then the hand position, then 0.28, so it travels
                    // opposite to an ordinary projectile.
                    Vector3 dropOrig = hitImpactPos + Vector3.up * 8.5f;
                    Vector3 handOrig = asm != null ? asm.GetWeaponOrHandTransform(false).position : wm.PlayerCtrl.transform.position + Vector3.up * 11f;
                    var efp = RensarenEfpRuntime.SpawnPhaseEfpHandle(shotFx.followEfp, dropOrig, Quaternion.identity, fxCol, 0.35f, null, 1f, 0f, 1f, false, false, 1f);
                    if (efp != null)
                    {
                        var mover = efp.AddComponent<RensarenEfpProjectileMover>();
                        mover.Begin(dropOrig, handOrig, 0.28f, stepSk, fxCol, wm.PlayerCtrl.transform, -1f, 0f, false, 0f, 0f, null, null);
                    }
                }
                else if (!flyingFromServerCoords && !string.IsNullOrEmpty(shotFx.followEfp))
                {
                    // Effects whose name contains mirage_bow_fire keep white; all others take the
                    // step's tint.
                    Color efpColor = shotFx.followEfp.IndexOf("mirage_bow_fire", StringComparison.OrdinalIgnoreCase) >= 0
                        ? Color.white
                        : fxCol;
                    // The base scale is shotFx.scale when above 0.1, otherwise 1, and a name-based
                    // multiplier is then applied. Only the first matching substring in this chain
                    // applies, so spear_roundarea_shoot_d must stay ahead of the general
                    // spear_roundarea_shoot_ test.
                    float efpScale = shotFx.scale > 0.1f ? shotFx.scale : 1f;
                    if (shotFx.followEfp.IndexOf("hit_1_cut_chain", StringComparison.OrdinalIgnoreCase) >= 0)
                        efpScale *= 0.56f;
                    else if (shotFx.followEfp.IndexOf("sword_knockdown_wait_b", StringComparison.OrdinalIgnoreCase) >= 0)
                        efpScale *= 0.3f;
                    else if (shotFx.followEfp.IndexOf("sword_knockdown_wait_a", StringComparison.OrdinalIgnoreCase) >= 0)
                        efpScale *= 0.42f;
                    else if (shotFx.followEfp.IndexOf("hit_1_cut_downattack", StringComparison.OrdinalIgnoreCase) >= 0)
                        efpScale *= 0.8f;
                    else if (shotFx.followEfp.IndexOf("hit_1_pierce_smash", StringComparison.OrdinalIgnoreCase) >= 0)
                        efpScale *= 0.85f;
                    else if (shotFx.followEfp.IndexOf("spear_pierce_shoot_b", StringComparison.OrdinalIgnoreCase) >= 0)
                        efpScale *= 0.58f;
                    else if (shotFx.followEfp.IndexOf("spear_pierce_shoot_a", StringComparison.OrdinalIgnoreCase) >= 0)
                        efpScale *= 0.88f;
                    else if (shotFx.followEfp.IndexOf("spear_roundarea_shoot_d", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        float sweepRadius = stepSk.aoeRadius > 1f ? stepSk.aoeRadius : 45f;
                        // For example, aoeRadius 0 uses 45, and 45/86 ≈ 0.52 stays inside the
                        // clamp; aoeRadius 86 gives 1, which clamps to 0.62.
                        efpScale *= Mathf.Clamp(sweepRadius / 86f, 0.42f, 0.62f);
                    }
                    else if (shotFx.followEfp.IndexOf("spear_roundarea_shoot_", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        float sweepRadius = stepSk.aoeRadius > 1f ? stepSk.aoeRadius : 30f;
                        // For example, the default 30 gives 30/48 = 0.625; aoeRadius 60 gives
                        // 1.25, which clamps to 0.9.
                        efpScale *= Mathf.Clamp(sweepRadius / 48f, 0.42f, 0.9f);
                    }
                    else if (shotFx.followEfp.IndexOf("hit_1_cut_split", StringComparison.OrdinalIgnoreCase) >= 0)
                        efpScale *= 0.62f;
                    bool isSpearPierceShootStep = shotFx.followEfp.IndexOf("spear_pierce_shoot_", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isSpearRoundSweepStep = shotFx.followEfp.IndexOf("spear_roundarea_shoot_", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Only low AT_TARGET/AT_TARGET_F effects are target-centred; AT_TARGET at offY
                    // 40 or more counts as flying instead.
                    bool isTargetCenteredSkillFx =
                        (string.Equals(shotFx.actType, "AT_TARGET", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(shotFx.actType, "AT_TARGET_F", StringComparison.OrdinalIgnoreCase))
                        && shotFx.offY < 40f;
                    bool isWizardEarthGroundFx = shotFx.followEfp.IndexOf("wizard_earth_ground_", StringComparison.OrdinalIgnoreCase) >= 0;
                    // The spawn rotation is decoded from rotSpeed and combined with the player's
                    // or bone's rotation in most branches below.
                    Quaternion efpRot = RensarenEfpRuntime.DecodeSkillEffectRotation(shotFx.rotSpeed);
                    // Placement is picked by the first match: target-centred, wizard earth ground,
                    // spear pierce, spear round sweep, bone-attached, then player-local offset.
                    if (isTargetCenteredSkillFx)
                    {
                        // AT_TARGET_F follows a living target; otherwise the effect stays at its
                        // world spawn point.
                        Transform anchor = string.Equals(shotFx.actType, "AT_TARGET_F", StringComparison.OrdinalIgnoreCase)
                            && target != null && !target.IsDead
                            ? target.transform
                            : null;
                        Vector3 spawnPos = hitImpactPos + new Vector3(shotFx.offX, shotFx.offY, shotFx.offZ);
                        RensarenEfpRuntime.SpawnPhaseEfp(
                            shotFx.followEfp,
                            spawnPos,
                            efpRot,
                            efpColor,
                            0f,
                            anchor,
                            efpScale,
                            0f,
                            1f,
                            false,
                            false);
                    }
                    else if (isWizardEarthGroundFx)
                    {
                        Vector3 wizGroundPos = wm.PlayerCtrl.transform.position;
                        RensarenEfpRuntime.SpawnPhaseEfp(shotFx.followEfp,
                            wizGroundPos, wm.PlayerCtrl.transform.rotation * efpRot, efpColor, 0f,
                            wm.PlayerCtrl.transform, efpScale, 0f, 1f, false, false);
                    }
                    else if (isSpearPierceShootStep)
                    {
                        // An offY of 1 or less is replaced by a 10.5 height in the player's local
                        // space.
                        float pierceLocalY = shotFx.offY > 1f ? shotFx.offY : 10.5f;
                        Vector3 pierceOrig = wm.PlayerCtrl.transform.TransformPoint(new Vector3(shotFx.offX, pierceLocalY, shotFx.offZ));
                        RensarenEfpRuntime.SpawnPhaseEfp(shotFx.followEfp,
                            pierceOrig, wm.PlayerCtrl.transform.rotation, efpColor, 0.62f,
                            wm.PlayerCtrl.transform, efpScale, 0f, 1f, false, false);
                    }
                    else if (isSpearRoundSweepStep)
                    {
                        Vector3 sweepCenter = wm.PlayerCtrl.transform.position + Vector3.up * 9.5f;
                        RensarenEfpRuntime.SpawnPhaseEfp(shotFx.followEfp,
                            sweepCenter, wm.PlayerCtrl.transform.rotation, efpColor, 0.72f,
                            wm.PlayerCtrl.transform, efpScale, 0f, 1f, false, false);
                    }
                    else if (!string.IsNullOrEmpty(shotFx.bone) && asm != null)
                    {
                        // When the bone cannot be resolved, nothing is spawned; there is no
                        // fallback to the player-local placement.
                        Transform boneTr = asm.GetSkillBoneTransform(shotFx.bone, out Vector3 boneLo, out bool boneIsWeaponMesh);
                        if (boneTr != null)
                        {
                            Vector3 spawnPos = boneTr.TransformPoint(boneLo + new Vector3(shotFx.offX, shotFx.offY, shotFx.offZ));
                            // Weapon-mesh bones use their own rotation so the effect lines up with
                            // the blade; body bones use the player's facing.
                            Quaternion fxRot = (boneIsWeaponMesh ? boneTr.rotation : wm.PlayerCtrl.transform.rotation) * efpRot;
                            RensarenEfpRuntime.SpawnPhaseEfp(shotFx.followEfp, spawnPos, fxRot, efpColor, 0.5f,
                                boneTr, efpScale, 0f, 1f, boneIsWeaponMesh, false);
                        }
                    }
                    else
                    {
                        Vector3 spawnPos = wm.PlayerCtrl.transform.TransformPoint(
                            new Vector3(shotFx.offX, shotFx.offY, shotFx.offZ));
                        RensarenEfpRuntime.SpawnPhaseEfp(shotFx.followEfp, spawnPos,
                            wm.PlayerCtrl.transform.rotation * efpRot, efpColor, 0.55f,
                            wm.PlayerCtrl.transform, efpScale, 0f, 1f, false, false);
                    }
                }

                // True when there is no live target on a self_circle step. It suppresses the slash
                // streak, the damage effect and the hit sound below.
                bool knockdownHoldTail = (target == null || target.IsDead)
                    && string.Equals(stepSk.aoeShape, "self_circle", StringComparison.OrdinalIgnoreCase);

                if (!string.IsNullOrEmpty(shotFx.slashEfp))
                {
                    // Pierce-type slash effects take their rotation from slashRotDeg when it is
                    // non-zero, otherwise from rotSpeed.
                    if (shotFx.slashEfp.IndexOf("pierce", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        float furyRot = Mathf.Abs(shotFx.slashRotDeg) > 0.01f
                            ? shotFx.slashRotDeg
                            : shotFx.rotSpeed;
                        Quaternion pierceRot = wm.PlayerCtrl.transform.rotation
                            * RensarenEfpRuntime.DecodeSkillEffectRotation(furyRot);
                        // When the rotation value lies within 1 of 630, the effect is placed in
                        // player space at least 3 units up and parented to the player. Otherwise
                        // it sits unparented 9 units above the impact point.
                        if (Mathf.Abs(furyRot - 630f) < 1f)
                        {
                            float furyLocalY = Mathf.Max(3f, shotFx.offY);
                            Vector3 furyCenter = wm.PlayerCtrl.transform.TransformPoint(new Vector3(
                                shotFx.offX,
                                furyLocalY,
                                shotFx.offZ));
                            RensarenEfpRuntime.SpawnPhaseEfp(shotFx.slashEfp, furyCenter, pierceRot, fxCol, 0.55f,
                                wm.PlayerCtrl.transform, 0.85f, 0f, 1f, false, false);
                        }
                        else
                        {
                            Vector3 hitFxPos = hitImpactPos + Vector3.up * 9f;
                            // Effects whose name contains pierce_chain scale to 0.88; other pierce
                            // effects scale to 0.78.
                            float pierceScale = shotFx.slashEfp.IndexOf("pierce_chain", StringComparison.OrdinalIgnoreCase) >= 0
                                ? 0.88f
                                : 0.78f;
                            RensarenEfpRuntime.SpawnPhaseEfp(shotFx.slashEfp, hitFxPos, pierceRot, fxCol, 0.5f,
                                null, pierceScale, 0f, 1f, false, false);
                        }
                    }
                    else if (!knockdownHoldTail)
                        RensarenEfpRuntime.SpawnSlashStreak(shotFx.slashEfp, hitImpactPos, fxCol, shotFx.slashRotDeg, 0.42f,
                            wm.PlayerCtrl.transform.rotation);
                }

                if (playImpactSound)
                {
                    // A flying step spawns the projectile and returns early. No hit, damage, blood
                    // or hit-sound effect is spawned here; the caller's onArriveImpact is expected
                    // to carry the impact.
                    if (IsFlyingProjectileStep(stepSk, shotFx))
                    {
                        // The energy bolt baseCode check is case-sensitive, while the gigong check
                        // below ignores case.
                        bool isEnergyBoltSkill = stepSk.masteryId == 257 && stepSk.baseCode != null && stepSk.baseCode.Contains("GEOMGI_");
                        bool isGigongShieldThrow = stepSk.masteryId == 273 && stepSk.baseCode != null
                            && stepSk.baseCode.IndexOf("COLD_GIGONGJANG_", StringComparison.OrdinalIgnoreCase) >= 0;
                        bool isStraightShot = string.Equals(shotFx.movType, "MOV_STRAIGHT", StringComparison.OrdinalIgnoreCase);
                        bool throwsWeaponMesh = string.Equals(stepSk.projMesh, "WEAPON", StringComparison.OrdinalIgnoreCase);
                        bool isSkyDropShot = string.Equals(shotFx.actType, "AT_TARGET", StringComparison.OrdinalIgnoreCase)
                            && shotFx.offY >= 40f;
                        bool useClientOriginForEnergyBolt = isEnergyBoltSkill;
                        // A local emitter offset is used only for non-sky-drop shots with no bone
                        // and any offset component beyond 0.01.
                        bool hasLocalEmitterOffset = !isSkyDropShot
                            && string.IsNullOrEmpty(shotFx.bone)
                            && (Mathf.Abs(shotFx.offX) > 0.01f
                                || Mathf.Abs(shotFx.offY) > 0.01f
                                || Mathf.Abs(shotFx.offZ) > 0.01f);
                        // The player-local origin uses offY when above 1, otherwise 10. Without
                        // such an origin, the weapon or hand position is used, or 11 units above
                        // the player when there is no assembler.
                        Vector3 handOrig = useClientOriginForEnergyBolt || hasLocalEmitterOffset
                            ? wm.PlayerCtrl.transform.TransformPoint(new Vector3(shotFx.offX, shotFx.offY > 1f ? shotFx.offY : 10f, shotFx.offZ))
                            : (asm != null ? asm.GetWeaponOrHandTransform(false).position : wm.PlayerCtrl.transform.position + Vector3.up * 11f);
                        // The bone origin applies only when neither override above applies; an
                        // unresolved bone keeps the hand position.
                        if (!useClientOriginForEnergyBolt && !hasLocalEmitterOffset && !string.IsNullOrEmpty(shotFx.bone) && asm != null)
                        {
                            Transform originBone = asm.GetSkillBoneTransform(shotFx.bone, out Vector3 originLo, out bool originIsWeaponMesh);
                            if (originBone != null)
                            {
                                handOrig = originBone.TransformPoint(originLo);
                            }
                        }
                        // Sky drops start at the shot offset above the impact point, so they fall
                        // onto the target rather than leaving the hand.
                        if (isSkyDropShot)
                            handOrig = hitImpactPos + new Vector3(shotFx.offX, shotFx.offY, shotFx.offZ);
                        // The aim height above the impact is 2 for sky drops, 10 for energy bolts
                        // and gigong throws, and 8.5 otherwise.
                        float tgtY = isSkyDropShot ? 2f : (isEnergyBoltSkill || isGigongShieldThrow ? 10f : 8.5f);
                        Vector3 impactCenter = hitImpactPos;
                        float dist = Vector3.Distance(handOrig, impactCenter + Vector3.up * tgtY);
                        // A movSpeed above 25 is clamped to 120–650; below that, a per-kind
                        // default speed is used.
                        float speed = shotFx.movSpeed > 25f ? Mathf.Clamp(shotFx.movSpeed, 120f, 650f) : (isSkyDropShot ? 210f : (isEnergyBoltSkill ? 300f : 280f));
                        // Flight time is dist/speed clamped per kind. For example, dist 140 at the
                        // default 280 gives 0.5, which the default and arrow ranges cut to 0.45;
                        // an energy bolt at 300 gives 0.467, which stays within its range.
                        float notch = isSkyDropShot
                            ? Mathf.Clamp(dist / speed, 0.28f, 0.48f)
                            : ((isGigongShieldThrow || (isStraightShot && shotFx.movSpeed > 25f))
                                ? Mathf.Clamp(dist / speed, 0.06f, 1.25f)
                                : (isEnergyBoltSkill
                                    ? Mathf.Clamp(dist / speed, 0.14f, 0.52f)
                                    : (shotFx.isArrow ? Mathf.Clamp(dist / speed, 0.08f, 0.45f) : Mathf.Clamp(dist / speed, 0.14f, 0.45f))));
                        // Arc height is 0 for sky drops, energy bolts and straight shots. Arrows
                        // use dist × 0.032 clamped to 0.8–3.8, so dist 100 gives 3.2; every other
                        // shot passes −1.
                        float arcH = isSkyDropShot || isEnergyBoltSkill || isStraightShot
                            ? 0f
                            : (shotFx.isArrow ? Mathf.Clamp(dist * 0.032f, 0.8f, 3.8f) : -1f);
                        // A thrown weapon mesh hides the real weapon for 0.9 × notch, clamped to
                        // 0.14–0.36; notch 0.45 gives 0.405, which clamps to 0.36.
                        if (throwsWeaponMesh && asm != null)
                        {
                            float hideDur = Mathf.Clamp(notch * 0.9f, 0.14f, 0.36f);
                            StartCoroutine(CoHideWeaponBriefly(asm, hideDur));
                        }
                        // Sky drops get no target transform, so they land on the computed point;
                        // every other shot passes the target, when present.
                        RensarenEfpRuntime.SpawnProjectileWithEfp(stepSk, handOrig, impactCenter + Vector3.up * tgtY, fxCol, notch,
                            isSkyDropShot ? null : target?.transform, arcH, 0f, false, 0f, 0f, onArriveImpact);
                        deferredToProjectile = onArriveImpact != null;
                        return;
                    }
                    // Cone and self_circle steps centre their hit effects on the player rather
                    // than the target.
                    Vector3 hitFxSpawn = string.Equals(stepSk.aoeShape, "front_cone", StringComparison.OrdinalIgnoreCase)
                        || string.Equals(stepSk.aoeShape, "self_circle", StringComparison.OrdinalIgnoreCase)
                        ? wm.PlayerCtrl.transform.position
                        : hitImpactPos;
                    // This is treated as "the follow effect already shows the hit": hitEfp equals
                    // followEfp, or hitEfp is a generic cut or pierce hit.
                    bool shotMatchesHitEfp = !string.IsNullOrEmpty(shotFx.followEfp)
                        && !string.IsNullOrEmpty(stepSk.hitEfp)
                        && (string.Equals(stepSk.hitEfp, shotFx.followEfp, StringComparison.OrdinalIgnoreCase)
                            || stepSk.hitEfp.IndexOf("hit_1_cut_", StringComparison.OrdinalIgnoreCase) >= 0
                            || stepSk.hitEfp.IndexOf("hit_1_pierce_", StringComparison.OrdinalIgnoreCase) >= 0);
                    // This is treated as "the damage effect already shows the hit": hitEfp equals
                    // damageEfp, or hitEfp is a hit_3_ effect.
                    bool dmgMatchesHitEfp = !string.IsNullOrEmpty(stepSk.hitEfp)
                        && (string.Equals(stepSk.hitEfp, stepSk.damageEfp, StringComparison.OrdinalIgnoreCase)
                            || stepSk.hitEfp.IndexOf("hit_3_", StringComparison.OrdinalIgnoreCase) >= 0);
                    // hitFxTaken records whether anything has stood in for the hit so far; any
                    // slash effect counts.
                    bool hitFxTaken = shotMatchesHitEfp
                        || !string.IsNullOrEmpty(shotFx.slashEfp);
                    // hitEfp is spawned only when no other effect covers it and it differs from
                    // the slash effect. Its boolean result feeds the taken flag.
                    if (!shotMatchesHitEfp && !dmgMatchesHitEfp
                        && !string.IsNullOrEmpty(stepSk.hitEfp)
                        && !string.Equals(stepSk.hitEfp, shotFx.slashEfp, StringComparison.OrdinalIgnoreCase))
                        hitFxTaken |= RensarenEfpRuntime.SpawnPhaseEfp(stepSk.hitEfp, hitFxSpawn, wm.PlayerCtrl.transform.rotation, fxCol, 0.8f);
                    // Falls back to the skill's ACT_S phase events; any spawned event counts as
                    // taken.
                    if (!hitFxTaken && !dmgMatchesHitEfp)
                        hitFxTaken |= SpawnPhaseEvents(wm, stepSk, "ACT_S", fxCol, 0.85f, false, false, target?.transform, hitImpactPos, false, stepSk.sfxHit) > 0;
                    if (!knockdownHoldTail && !string.IsNullOrEmpty(stepSk.damageEfp))
                    {
                        // When the damage effect names the same file as hitEfp, it is only spawned
                        // if one of the match flags says hitEfp itself was skipped.
                        if (shotMatchesHitEfp || dmgMatchesHitEfp
                            || !string.Equals(stepSk.damageEfp, stepSk.hitEfp, StringComparison.OrdinalIgnoreCase))
                        {
                            // Critical hit_3 effects scale to 0.58, normal ones to 0.68, and all
                            // other effects keep 1.
                            float dmgFxScale = stepSk.damageEfp.IndexOf("hit_3_critical", StringComparison.OrdinalIgnoreCase) >= 0
                                ? 0.58f
                                : (stepSk.damageEfp.IndexOf("hit_3_normal", StringComparison.OrdinalIgnoreCase) >= 0
                                    ? 0.68f
                                    : 1f);
                            // Dust effects get 0 as the fifth argument; all other damage effects
                            // get 0.62.
                            float dmgFxLead = stepSk.damageEfp.IndexOf("hit_4_dust_", StringComparison.OrdinalIgnoreCase) >= 0
                                ? 0f
                                : 0.62f;
                            hitFxTaken |= RensarenEfpRuntime.SpawnPhaseEfp(stepSk.damageEfp, hitImpactPos + Vector3.up * 8.5f, Quaternion.identity, fxCol, dmgFxLead, null,
                                dmgFxScale);
                        }
                    }
                    // Blood is only shown on a living target and never for magic steps.
                    if (stepSk.bloodSplash && target != null && !target.IsDead && !stepSk.isMagic)
                        RensarenEfpRuntime.SpawnPhaseEfp("hiteffect/hit_2_redblood.efp", hitImpactPos + Vector3.up * 8.5f,
                            wm.PlayerCtrl.transform.rotation, Color.white, 0.45f, null,
                            0.78f);
                    // Generic impact fallback when nothing above spawned; it is treated as an area
                    // impact when aoeRadius exceeds 1.
                    if (!hitFxTaken)
                        RensarenVfxPlayer.SpawnSkillImpactVfx(stepSk, hitFxSpawn, stepSk.aoeRadius > 1f);
                    // The hit sound is skipped when it is the same clip as the swing sound already
                    // played above.
                    if (!knockdownHoldTail && !string.IsNullOrEmpty(stepSk.sfxHit)
                        && !string.Equals(stepSk.sfxHit, shotFx.swingSfx, StringComparison.OrdinalIgnoreCase))
                        RensarenAudioManager.Instance?.PlaySfx(stepSk.sfxHit, 0.88f);
                }
            }
            else if (playImpactSound && IsFlyingProjectileStep(stepSk, null))
            {
                Vector3 handOrig = asm != null ? asm.GetWeaponOrHandTransform(false).position : wm.PlayerCtrl.transform.position + Vector3.up * 11f;
                float notch = Mathf.Clamp(Vector3.Distance(handOrig, hitImpactPos + Vector3.up * 8.5f) / 260f, 0.14f, 0.42f);
                RensarenEfpRuntime.SpawnProjectileWithEfp(stepSk, handOrig, hitImpactPos + Vector3.up * 8.5f, fxCol, notch,
                    target?.transform, -1f, 0f, false, 0f, 0f, onArriveImpact);
                deferredToProjectile = onArriveImpact != null;
            }
            else
            {
                Vector3 hitFxSpawn = string.Equals(stepSk.aoeShape, "front_cone", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(stepSk.aoeShape, "self_circle", StringComparison.OrdinalIgnoreCase)
                    ? wm.PlayerCtrl.transform.position
                    : hitImpactPos;
                // hitEfp is tried first, then the ACT_S phase events, then the generic impact. The
                // damage effect sits 6 units up, unlike the 8.5 used in the shotFx branch.
                bool hitPhaseTaken = RensarenEfpRuntime.SpawnPhaseEfp(stepSk.hitEfp, hitFxSpawn, wm.PlayerCtrl.transform.rotation, fxCol, 0.8f);
                if (!hitPhaseTaken)
                    hitPhaseTaken = SpawnPhaseEvents(wm, stepSk, "ACT_S", fxCol, 0.85f, false, false, target?.transform, hitImpactPos, false, stepSk.sfxHit) > 0;
                if (!string.IsNullOrEmpty(stepSk.damageEfp) && !string.Equals(stepSk.damageEfp, stepSk.hitEfp, StringComparison.OrdinalIgnoreCase))
                    RensarenEfpRuntime.SpawnPhaseEfp(stepSk.damageEfp, hitImpactPos + Vector3.up * 6f, Quaternion.identity, fxCol, 0.72f);
                if (!hitPhaseTaken)
                    RensarenVfxPlayer.SpawnSkillImpactVfx(stepSk, hitFxSpawn, stepSk.aoeRadius > 1f);
                if (playImpactSound)
                {
                    if (!string.IsNullOrEmpty(stepSk.sfxHit))
                        RensarenAudioManager.Instance?.PlaySfx(stepSk.sfxHit, 0.85f);
                    else if (!stepSk.isMagic)
                    {
                        // Physical hits without their own sound fall back to a weapon hit keyed by
                        // typeId4, which is 0 when the item is unknown.
                        int wt5 = RensarenWorldDatabase.Instance.GetItem(ch.weaponId)?.typeId4 ?? 0;
                        RensarenAudioManager.Instance?.PlayWeaponHit(wt5, false, wm.Stats.IsBerserkActive);
                    }
                }
            }
        }

        /// <summary>
        /// Spawns one projectile per sword. The first assignedTargets.Count swords go to their
        /// assigned monsters and the rest go to primaryTarget. Swords spread symmetrically around
        /// the middle index; with four swords, swordIdx is −1.5, −0.5, 0.5 and 1.5. Each arrival
        /// reports the sword index, its monster, whether the slot had an assigned target, and the
        /// position at arrival time.
        /// </summary>
        private static void SpawnBicheonSpecialMultiProjectiles(
            RensarenWorldManager wm,
            RensarenSkillDef sk,
            Vector3 baseOrig,
            Vector3 centerGroundPos,
            Color fxCol,
            List<RensarenMonsterAI> assignedTargets,
            RensarenMonsterAI primaryTarget,
            int swordCount,
            Action<int, RensarenMonsterAI, bool, Vector3> onSwordArrive)
        {
            // The player's right axis is flattened; if it is missing or vertical, world right is
            // used instead.
            Vector3 rightAxis = wm?.PlayerCtrl != null ? wm.PlayerCtrl.transform.right : Vector3.right;
            rightAxis.y = 0f;
            if (rightAxis.sqrMagnitude < 0.001f)
                rightAxis = Vector3.right;
            rightAxis.Normalize();
            int assigned = assignedTargets?.Count ?? 0;
            for (int si = 0; si < swordCount; si++)
            {
                bool hasAssignedTarget = si < assigned;
                RensarenMonsterAI swordTarget = hasAssignedTarget ? assignedTargets[si] : primaryTarget;
                float swordIdx = si - (swordCount - 1) * 0.5f;
                float lateral = swordIdx * 3.6f;
                // Forward stagger per index is 11.5 for four swords and 10.5 otherwise; for
                // example, idx 1.5 with four swords gives 17.25.
                float fwdStag = swordIdx * (swordCount == 4 ? 11.5f : 10.5f);
                // Odd swords arc 4.8 higher, and outer swords rise 1.4 per index; for example,
                // sword 3 of 4 gives 12.5 + 4.8 + 2.1 = 19.4.
                float arcH = 12.5f + (si % 2) * 4.8f + Mathf.Abs(swordIdx) * 1.4f;
                Vector3 swordOrig = baseOrig
                    + rightAxis * lateral
                    + Vector3.up * (1.2f + (si % 2) * 1.5f);
                Vector3 swordImpactCenter = swordTarget != null && !swordTarget.IsDead
                    ? swordTarget.transform.position
                    : centerGroundPos;
                Vector3 swordImpactFx = swordImpactCenter + Vector3.up * 8.5f;
                // Swords without an assigned target shift their landing sideways 3.2 per index so
                // they do not stack on one point.
                if (!hasAssignedTarget)
                    swordImpactFx = swordImpactFx + rightAxis * (swordIdx * 3.2f);
                // Flight time is distance/235 clamped to 0.36–0.72, plus 0.032 per sword to
                // stagger arrivals; for example, dist 94 gives 0.4, so sword 2 takes 0.464.
                float spreadSpeed = Mathf.Clamp(
                    Vector3.Distance(swordOrig, swordImpactFx) / 235f,
                    0.36f,
                    0.72f) + si * 0.032f;
                float pathSecond = swordCount == 4 ? 32f : 26f;
                // Per-iteration copies for the lambda; a for-loop variable is shared across
                // iterations, so capturing si directly would report its final value.
                int capIdx = si;
                RensarenMonsterAI capMob = swordTarget;
                bool capHitSlot = hasAssignedTarget;
                Vector3 capFallbackGround = swordImpactCenter;
                RensarenEfpRuntime.SpawnProjectileWithEfp(sk, swordOrig, swordImpactFx, fxCol, spreadSpeed,
                    swordTarget != null && !swordTarget.IsDead ? swordTarget.transform : null,
                    arcH, fwdStag, true, pathSecond, si * 2.1f, () =>
                    {
                        // The target is re-checked on arrival, so a monster that died in flight
                        // reports the ground fallback position instead.
                        Vector3 pos = capMob != null && !capMob.IsDead
                            ? capMob.transform.position
                            : capFallbackGround;
                        onSwordArrive?.Invoke(capIdx, capMob, capHitSlot, pos);
                    });
            }
        }
    }
}

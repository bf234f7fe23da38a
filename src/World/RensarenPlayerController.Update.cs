/*
 * Runs the player's per-frame logic: guards, hotkeys, then either a death branch with an optional
 * timed auto-resurrect or the live path that mirrors status effects onto the avatar, handles input
 * and movement, and drives combat assist. Combat assist either fights the current auto-attack
 * target with berserk, Nasrun, skills and basic attacks, or, when there is no target, polls to
 * chase loot, leash back to an anchor, walk to mob packs or roam at random. Later blocks handle
 * auto pickup, pet HGP drain and pet loot tasks, equipment wear and repair, potions, emergency or
 * low-supply return, auto-buying and speed scrolls. Each subsystem is throttled by its own
 * Time.time deadline field, and each deadline is moved forward before its work runs.
 * ShouldAutoActivateBerserk turns the configured berserk mode and the target's grade into a yes or
 * no.
 */
using System;
using RENSAREN.Core;
using RENSAREN.Data;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.AI;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        private void Update()
        {
            // Nothing runs until the world manager, the stats and the saved character data all
            // exist, so every later block may dereference Stats.CharData.
            var wm = RensarenWorldManager.Instance;
            if (wm == null || Stats == null || Stats.CharData == null)
                return;

            // Hotkeys are handled before the death check, so they still work while the character
            // is dead.
            HandleHotkeys(wm);

            if (Stats.IsDead)
            {
                // Clearing the destination and the auto target stops a revived character from
                // resuming a stale walk or attack.
                _hasDestination = false;
                _autoAttackTarget = null;
                // While dead, the animation freeze is lifted, the eyes are forced closed, and
                // wing, Nasrun run and berserk visuals are all switched off.
                if (Assembler != null)
                    Assembler.SetAnimFrozen(false);
                Assembler?.SetEyesForcedClosed(true);
                Assembler?.SyncAvatarWingLocomotion(false);
                Assembler?.SyncNasrunRunVfx(false);
                Assembler?.SyncBerserkVisuals(false, 0, false);
                // Auto-resurrect is a two-step timer. The first dead frame arms a deadline 3.5 s
                // ahead, and a later frame past it respawns. For example, dying at t=100 respawns
                // at t≥103.5. Mode 1 respawns in the current city and mode 2 on the spot. Any
                // other positive mode only hides the revive modal when the deadline passes.
                if (IsCombatAssistActive && Stats.CharData != null && Stats.CharData.autoHuntResurrectMode > 0)
                {
                    if (_autoResurrectAt <= 0f)
                    {
                        _autoResurrectAt = Time.time + 3.5f;
                    }
                    else if (Time.time >= _autoResurrectAt)
                    {
                        // The deadline is cleared before respawning, so the respawn call cannot
                        // fire again on the next frame.
                        _autoResurrectAt = 0f;
                        wm.Hud?.HideDeathReviveModal();
                        if (Stats.CharData.autoHuntResurrectMode == 1)
                        {
                            wm.Hud?.ShowToast("[Tự động săn] Tự động hồi sinh về thành!", true);
                            wm.RespawnInCurrentCity();
                        }
                        else if (Stats.CharData.autoHuntResurrectMode == 2)
                        {
                            wm.Hud?.ShowToast("[Tự động săn] Tự động hồi sinh tại chỗ!", true);
                            wm.RespawnAtCurrentSpot();
                        }
                    }
                }
                else
                {
                    // Without combat assist or a resurrect mode, the timer stays cleared, so
                    // turning assist on later starts a fresh 3.5 s wait.
                    _autoResurrectAt = 0f;
                }
                // The return skips every later block while dead: no pickup, potions, wear or pet
                // logic.
                return;
            }

            // Clearing the timer on every living frame means the next death always waits the full
            // delay again.
            _autoResurrectAt = 0f;
            if (Assembler != null)
            {
                // Visual state is pushed every frame from current stats, so freeze, sleep, berserk
                // and the primary bad status always match the stats without separate change
                // events.
                Assembler.SetAnimFrozen(Stats.IsFrozenOrStoned);
                Assembler.SetEyesForcedClosed(Stats.IsSleeping);
                Assembler.SyncBerserkVisuals(
                    Stats.IsBerserkActive,
                    Stats.HwanLevel,
                    Stats.IsBerserkLinkActive);
                var visualBad = Stats.GetPrimaryVisualBadStatus();
                Assembler.SetStatusVisualState(visualBad);
            }
            // Input and movement are processed before the combat logic below, which reads
            // _hasDestination as they left it on this frame.
            HandleMouseInteraction(wm);
            HandleMovement(wm);
            UpdateTargetSelectionRing();

            // Hồi thành: không đánh / không vòng săn
            if (wm.IsCastingReturn)
            {
                // While a return-to-town cast is running, the target is dropped and patrol walking
                // stops, so combat assist neither attacks nor roams.
                _autoAttackTarget = null;
                if (IsCombatAssistActive)
                    _isAutoPatrolWalk = false;
            }

            // In buff-only mode, any target is dropped and a pending normal attack is cancelled on
            // every frame.
            if (IsCombatAssistActive && Stats.CharData != null && Stats.CharData.autoHuntBuffOnly && _autoAttackTarget != null)
            {
                _autoAttackTarget = null;
                Combat?.CancelNormalAttack();
            }

            // Tự săn khi aggro: trong lúc đi tuần tra (nhánh bên dưới), vẫn liên tục quét MOB gần nhất để tự đuổi (kích tiếng = aggro).
            if (!wm.IsCastingReturn && IsCombatAssistActive && _isAutoPatrolWalk && _hasDestination && _autoAttackTarget == null &&
                Time.time >= _autoPatrolScanAt && Combat != null && !Combat.IsCasting &&
                !Stats.IsHardControlled && !Stats.IsFeared)
            {
                // While patrol-walking with no target, the surroundings are rescanned every 0.35 s
                // so that aggro interrupts the walk. The radius is autoHuntRadius (300 when unset)
                // clamped to 150..2000; for example 100 becomes 150 and 5000 becomes 2000. Safe
                // zones and buff-only mode suppress the scan.
                _autoPatrolScanAt = Time.time + 0.35f;
                var cpatrol = Stats.CharData;
                if (cpatrol != null && !cpatrol.autoHuntBuffOnly && !RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, transform.position))
                {
                    float patrolScanRadius = Mathf.Clamp(
                        cpatrol.autoHuntRadius > 0 ? cpatrol.autoHuntRadius : 300,
                        150,
                        2000);
                    // The anchor is passed only when the party-range option is on and an anchor
                    // has been recorded; otherwise the scan gets null.
                    Vector3? patrolScanAnchor =
                        cpatrol.autoHuntPartyRange && _hasAutoHuntAnchor
                            ? _autoHuntAnchorPos
                            : null;
                    if (TryTargetNearestAndAttack(patrolScanRadius, patrolScanAnchor))
                    {
                        // Ending the patrol walk on success lets the attack branch below take over
                        // on later frames.
                        _isAutoPatrolWalk = false;
                    }
                }
            }

            // Hard control and fear suppress the attack branch entirely; in that state the idle
            // poll below does not run either.
            if (_autoAttackTarget != null && !Stats.IsHardControlled && !Stats.IsFeared)
            {
                // A dead or inactive target is dropped, and the idle poll can pick a new one on a
                // later frame.
                if (_autoAttackTarget.IsDead || !_autoAttackTarget.gameObject.activeInHierarchy)
                    _autoAttackTarget = null;
                else
                {
                    // The attack logic acts only when no cast is in progress and the character is
                    // standing still. Under assist it also acts while the current destination is
                    // the approach to this same target, so skills can start during the approach.
                    if (Combat != null && !Combat.IsCasting &&
                        (!_hasDestination || (IsCombatAssistActive && _approachTargetMob == _autoAttackTarget)))
                    {
                        var ch = Stats.CharData;
                        if (IsCombatAssistActive)
                        {
                            // Auto berserk needs the mode to accept this target, at least 5 orbs
                            // and berserk not already active. The toast appears only when
                            // activation actually succeeds.
                            if (ShouldAutoActivateBerserk(ch, _autoAttackTarget) && Stats.BerserkOrbs >= 5 && !Stats.IsBerserkActive)
                            {
                                if (Stats.TryActivateBerserk())
                                {
                                    wm.Hud?.ShowToast($"[Auto] {Stats.GetBerserkActivateToast()}", true);
                                }
                            }

                            // Nasrun is toggled only when enabled, when an avatar spirit is set,
                            // when it is not already awakened and when its cooldown is effectively
                            // zero. The 0.01 tolerance absorbs float leftovers.
                            if (ch.autoHuntAutoNasrun && ch.avatarSpiritId > 0 && !Stats.IsNasrunAwakened &&
                                Stats.NasrunCooldownSec <= 0.01f)
                            {
                                wm.TryToggleNasrunAwakening();
                            }

                            // Skill attempts are gated by _autoSkillCastAt, which this method only
                            // reads and never sets.
                            if (Time.time >= _autoSkillCastAt)
                            {
                                // Support skills take precedence. Combat skills are tried only if
                                // no support skill fired, skills are enabled, and at least one
                                // configured skill id is positive.
                                bool castedSupport = TryCastAutoSupportSkill(ch, _autoAttackTarget);
                                bool hasCombatSkills = ch.autoAttackSkillIds != null &&
                                    ch.autoAttackSkillIds.Exists(id => id > 0);
                                if (!castedSupport && ch.autoHuntUseSkills && hasCombatSkills)
                                    castedSupport = TryCastAutoCombatSkill(ch, _autoAttackTarget);

                                // The fallback runs only when no skill fired and the character is
                                // not moving, so it never interrupts an approach.
                                if (!castedSupport && !_hasDestination)
                                {
                                    if (ch.autoHuntBasicAttack)
                                    {
                                        // Before a basic attack, the configured primary weapon is
                                        // swapped in if another weapon is equipped.
                                        if (ch.autoPrimaryWeaponItemId > 0 && ch.weaponId != ch.autoPrimaryWeaponItemId)
                                        {
                                            wm.TryAutoSwapWeapon(ch.autoPrimaryWeaponItemId, true);
                                        }

                                        Combat.TryNormalAttack(_autoAttackTarget);
                                    }
                                    else
                                    {
                                        // Without basic attacks, the character only keeps a
                                        // distance. It approaches when farther than the approach
                                        // range plus 4, stopping at max(12, range − 8); otherwise
                                        // it just faces the target. For example, a range of 40
                                        // approaches beyond 44 and stops at 32, while a range of
                                        // 15 stops at 12.
                                        float maxGap = GetAutoCombatApproachRange(ch);
                                        if (HorizontalDist(transform.position, _autoAttackTarget.transform.position) > maxGap + 4f)
                                        {
                                            ApproachTarget(_autoAttackTarget, Mathf.Max(12f, maxGap - 8f));
                                        }
                                        else
                                        {
                                            FaceTowards(_autoAttackTarget.transform.position);
                                        }
                                    }
                                }
                            }
                        }
                        else if (!_hasDestination)
                        {
                            // Without combat assist, a selected auto target is still hit with
                            // normal attacks, but only while standing still.
                            Combat.TryNormalAttack(_autoAttackTarget);
                        }
                    }
                }
            }
            else if (!wm.IsCastingReturn && IsCombatAssistActive && Time.time >= _autoAssistPollAt && !_hasDestination &&
                     Combat != null && !Combat.IsCasting &&
                     !Stats.IsHardControlled && !Stats.IsFeared)
            {
                // The idle assist poll runs every 0.45 s, only with no target, no destination, no
                // cast, and no control or fear effects.
                _autoAssistPollAt = Time.time + 0.45f;
                var ch = Stats.CharData;

                if (ShouldAutoActivateBerserk(ch, null) && Stats.BerserkOrbs >= 5 && !Stats.IsBerserkActive)
                {
                    if (Stats.TryActivateBerserk())
                    {
                        wm.Hud?.ShowToast($"[Auto] {Stats.GetBerserkActivateToast()}", true);
                    }
                }

                if (ch.autoHuntAutoNasrun && ch.avatarSpiritId > 0 && !Stats.IsNasrunAwakened &&
                    Stats.NasrunCooldownSec <= 0.01f)
                {
                    wm.TryToggleNasrunAwakening();
                }

                // A successful support cast uses up this poll. Buff-only mode never moves to hunt.
                if (!TryCastAutoSupportSkill(ch, null) && !ch.autoHuntBuffOnly)
                {
                    float autoRoamRadius = Mathf.Clamp(
                        ch.autoHuntRadius > 0 ? ch.autoHuntRadius : 300,
                        150,
                        2000);
                    // Loot is chased when pickup is enabled and drops exist, and either loot has
                    // priority or no live mob remains in the world list.
                    bool lootChasing = false;
                    if (ch.autoHuntPickup && wm.ActiveLootDrops.Count > 0 &&
                        (ch.autoLootPriority || !wm.ActiveMobs.Exists(m => !m.IsDead)))
                    {
                        // The loot scan range is autoLootRange (150 when unset) clamped to
                        // 80..350.
                        float lootScanRange = Mathf.Clamp(
                            ch.autoLootRange > 0 ? ch.autoLootRange : 150,
                            80,
                            350);
                        RensarenWorldLootDrop bestDrop = null;
                        float bestDist = lootScanRange;
                        // This finds the nearest eligible drop within scan range; bestDist shrinks
                        // as closer drops appear. In party-range mode, drops more than 1.15× the
                        // roam radius from the anchor are skipped, for example beyond 345 when the
                        // radius is 300.
                        for (int li = wm.ActiveLootDrops.Count - 1; li >= 0; li--)
                        {
                            var d = wm.ActiveLootDrops[li];
                            if (d == null || !CanAutoPickupDrop(ch, d)) continue;
                            float dist = HorizontalDist(transform.position, d.transform.position);
                            if (dist > bestDist) continue;
                            if (ch.autoHuntPartyRange && _hasAutoHuntAnchor &&
                                HorizontalDist(_autoHuntAnchorPos, d.transform.position) >
                                autoRoamRadius * 1.15f)
                                continue;
                            bestDist = dist;
                            bestDrop = d;
                        }

                        if (bestDrop != null)
                        {
                            // A successful loot request marks this poll as loot chasing, which
                            // skips mob targeting and roaming until the next poll.
                            RequestPickupLoot(bestDrop);
                            lootChasing = true;
                        }
                    }

                    bool insideSafeZone =
                        RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, transform.position);
                    if (!lootChasing && !insideSafeZone)
                {
                    // The hunt anchor is recorded on the first hunting poll outside a safe zone,
                    // and this method never clears it.
                    if (!_hasAutoHuntAnchor)
                    {
                        _autoHuntAnchorPos = transform.position;
                        _hasAutoHuntAnchor = true;
                    }

                    // In party-range mode, pack searches centre on the fixed anchor; otherwise
                    // they centre on wherever the character stands now.
                    Vector3 stillHuntAnchor =
                        ch.autoHuntPartyRange ? _autoHuntAnchorPos : transform.position;

                    Vector3? partyAggroAnchor =
                        ch.autoHuntPartyRange ? _autoHuntAnchorPos : null;

                    // Leash: in party-range mode, a character more than 1.08× the radius from the
                    // anchor (324 for 300) walks back before any targeting.
                    if (ch.autoHuntPartyRange &&
                        HorizontalDist(transform.position, _autoHuntAnchorPos) > autoRoamRadius * 1.08f)
                    {
                        SetAutoPatrolDestination(_autoHuntAnchorPos);
                    }
                    else if (!TryTargetNearestAndAttack(autoRoamRadius, partyAggroAnchor))
                    {
                        // If no mob was targeted and walk-back-to-centre is on, the character
                        // returns to the anchor once it is beyond max(65, 0.72 × radius), which is
                        // 216 for 300. The 2.5 s delay holds off random roaming.
                        if (ch.autoHuntWalkBackCenter && _hasAutoHuntAnchor &&
                            HorizontalDist(transform.position, _autoHuntAnchorPos) >
                            Mathf.Max(65f, autoRoamRadius * 0.72f))
                        {
                            SetAutoPatrolDestination(_autoHuntAnchorPos);
                            _autoPatrolNextAt = Time.time + 2.5f;
                        }
                        else
                        {
                            // The next choice is the nearest field pack within the radius. Packs
                            // closer than 48 units are ignored, so the character does not shuffle
                            // in place.
                            if (wm.TryFindNearestFieldPackPos(
                                    stillHuntAnchor,
                                    autoRoamRadius,
                                    out Vector3 packCenter) &&
                                HorizontalDist(transform.position, packCenter) > 48f)
                            {
                                SetAutoPatrolDestination(packCenter);
                                _autoPatrolNextAt = Time.time + 2.8f;
                            }
                            else if (Time.time >= _autoPatrolNextAt)
                            {
                                // Random roaming happens at most every 3 s. Targets fall in a ring
                                // around the anchor, or around the current spot when no anchor
                                // exists. Outer is 0.72 × radius clamped to 90..1450, and inner is
                                // min(70, 0.35 × outer). For example, a radius of 300 gives 216
                                // and 70, and a radius of 150 gives 108 and 37.8.
                                _autoPatrolNextAt = Time.time + 3f;
                                Vector3 roamCenter = _hasAutoHuntAnchor
                                    ? _autoHuntAnchorPos
                                    : transform.position;
                                float roamOuter = Mathf.Clamp(
                                    autoRoamRadius * 0.72f,
                                    90f,
                                    1450f);
                                float roamInner = Mathf.Min(70f, roamOuter * 0.35f);
                                // Up to 8 random points are sampled. Points in a safe zone or on a
                                // nav-grid cell with flag 0 are rejected, and the first point that
                                // passes is used. If all 8 fail, no destination is set until the
                                // next roam slot.
                                for (int roamTry = 0; roamTry < 8; roamTry++)
                                {
                                    float ang = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                                    float dist = UnityEngine.Random.Range(roamInner, roamOuter);
                                    Vector3 dest = new Vector3(
                                        roamCenter.x + Mathf.Cos(ang) * dist,
                                        roamCenter.y,
                                        roamCenter.z + Mathf.Sin(ang) * dist);
                                    if (RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, dest))
                                        continue;
                                    if (wm.ActiveNavGrid != null &&
                                        wm.ActiveNavGrid.GetCellFlag(dest.x, dest.z) == 0)
                                        continue;
                                    // Height is taken from the terrain near the character's
                                    // current height rather than the anchor's, so the destination
                                    // sits on the ground.
                                    dest.y = RensarenWorldManager.SampleTerrainY(
                                        dest,
                                        transform.position.y,
                                        false);
                                    SetAutoPatrolDestination(dest);
                                    break;
                                }
                            }
                        }
                    }
                }
                }
            }

            // Auto pickup grabs at most one drop within 55 horizontal units per pass. It shares
            // _grabPetPollAt with the pet block below, so a pickup also delays the pet's next poll
            // by 0.45 s.
            if (RensarenWorldWindowsUI.OptAutoPickup &&
                !IsInPersonalStall &&
                !Stats.IsDead &&
                !wm.IsCastingReturn &&
                wm.ActiveLootDrops != null &&
                wm.ActiveLootDrops.Count > 0 &&
                Time.time >= _grabPetPollAt)
            {
                if (Combat == null || !Combat.IsCasting)
                {
                    for (int gi = wm.ActiveLootDrops.Count - 1; gi >= 0; gi--)
                    {
                        var nearDrop = wm.ActiveLootDrops[gi];
                        if (nearDrop == null || nearDrop.IsPickedUp)
                            continue;
                        if (HorizontalDist(transform.position, nearDrop.transform.position) > 55f)
                            continue;
                        wm.PickupLootDrop(nearDrop, false);
                        // The poll delay is set only when a drop was actually picked up. Otherwise
                        // scanning continues every frame.
                        _grabPetPollAt = Time.time + 0.45f;
                        break;
                    }
                }
            }

            // The pet poll runs every 0.85 s whenever an attack pet or a grab pet is active.
            if (Stats.CharData.activeAttackPetItemId > 0 || Stats.CharData.activeGrabPetItemId > 0)
            {
                if (Time.time >= _grabPetPollAt)
                {
                    _grabPetPollAt = Time.time + 0.85f;
                    var ch = Stats.CharData;
                    // Each poll has an 8% chance to drain 1 HGP from an active attack pet, floored
                    // at 0. The warning toast appears only on the drain that crosses from 300 or
                    // more to below 300.
                    if (ch.activeAttackPetItemId > 0 && ch.petHgp > 0 && UnityEngine.Random.value < 0.08f)
                    {
                        int before = ch.petHgp;
                        ch.petHgp = Mathf.Max(0, ch.petHgp - 1);
                        if (before >= 300 && ch.petHgp < 300)
                        {
                            wm.Hud?.ShowToast("Cảnh báo: HGP Thú chiến đấu dưới 30% — tất cả chỉ số giảm 50%!", true);
                        }
                    }
                    // A new grab target is assigned only when auto grab is on and the companion
                    // has no loot task in progress, so a running task is never replaced.
                    if (ch.activeGrabPetItemId > 0 && ch.petAutoGrabEnabled &&
                        wm.ActiveLootDrops.Count > 0 &&
                        wm.CompanionCtrl != null && !wm.CompanionCtrl.HasActiveLootTask)
                    {
                        // The pet picks the nearest drop within 175 units using full 3D distance,
                        // unlike the horizontal distances used elsewhere.
                        const float grabPickupRange = 175f;
                        RensarenWorldLootDrop gBest = null;
                        float gBestD = grabPickupRange;
                        for (int gi = wm.ActiveLootDrops.Count - 1; gi >= 0; gi--)
                        {
                            var gd = wm.ActiveLootDrops[gi];
                            if (gd == null || gd.IsPickedUp)
                                continue;
                            float gDist = Vector3.Distance(transform.position, gd.transform.position);
                            if (gDist > gBestD)
                                continue;
                            // With loot sync on, the pet uses the player's auto-loot filter.
                            // Otherwise gold uses petLootGold, consumables use petLootPotion,
                            // alchemy and talisman items use petLootMisc, and everything else uses
                            // petLootEquip. A drop with no gold and no item definition is skipped.
                            if (!(ch.autoLootSyncPet
                                    ? MatchesAutoLootFilter(ch, gd)
                                    : gd.GoldAmount > 0
                                        ? ch.petLootGold
                                        : gd.ItemDef != null && (gd.ItemDef.slot == "consumable"
                                            ? ch.petLootPotion
                                            : gd.ItemDef.slot == "alchemy" ||
                                              gd.ItemDef.slot == "talisman"
                                                ? ch.petLootMisc
                                                : ch.petLootEquip)))
                                continue;
                            gBestD = gDist;
                            gBest = gd;
                        }

                        if (gBest != null)
                            wm.CompanionCtrl.AssignGrabLootTarget(gBest);
                    }
                }
            }

            // Wears the primary defense piece only while actively engaging a MOB (not while walking).
            if (Stats.CharData != null)
            {
                var cw = Stats.CharData;
                // Durability outside 1..100, including 0, is reset to 100 before wear is applied.
                if (cw.equipDurabilityPct <= 0 || cw.equipDurabilityPct > 100)
                    cw.equipDurabilityPct = 100;

                // Wear counts only while engaging: either a live auto target, or a live selected
                // monster within 180 units.
                bool combatWear = (_autoAttackTarget != null && !_autoAttackTarget.IsDead) ||
                                  (SelectedMonster != null && !SelectedMonster.IsDead &&
                                   Vector3.Distance(transform.position, SelectedMonster.transform.position) <= 180f);
                if (combatWear && Time.time >= _equipWearPollAt)
                {
                    // Each 15 s of engagement removes 1 point, and durability never drops below 10
                    // through wear. For example, at 11 it goes to 10 and then stays there.
                    _equipWearPollAt = Time.time + 15f;
                    if (cw.equipDurabilityPct > 10)
                    {
                        cw.equipDurabilityPct = Mathf.Max(10, cw.equipDurabilityPct - 1);
                    }
                }

                // Auto repair triggers at 35% or below, either with remote repair or with combat
                // assist in repair mode 0. It retries every 6 s, and after a failed repair it
                // waits 20 s instead.
                if ((cw.autoRepairRemote || (IsCombatAssistActive && cw.autoHuntRepairMode == 0)) &&
                    cw.equipDurabilityPct <= 35 && Time.time >= _autoRepairPollAt)
                {
                    _autoRepairPollAt = Time.time + 6f;
                    if (wm != null && !wm.RepairAllEquipment(true, true))
                        _autoRepairPollAt = Time.time + 20f;
                }
            }

            // The potion block polls every 0.1 s, so emergency potions react within a few frames.
            if ((IsAutoPotionActive || IsCombatAssistActive) && Time.time >= _autoPotionPollAt && Stats.CharData != null)
            {
                _autoPotionPollAt = Time.time + 0.1f; // poll gần realtime để khẩn thuốc kịp
                var ch = Stats.CharData;
                var wdb = RensarenWorldDatabase.Instance;

                // With a max of 0, the ratio counts as full (1), which avoids a division by zero
                // and prevents any potion use.
                float hpPct = ch.maxHp > 0 ? ch.hp / ch.maxHp : 1f;
                float mpPct = ch.maxMp > 0 ? ch.mp / ch.maxMp : 1f;

                // Configured thresholds are clamped before use: HP and MP to 10..95%, vigor to
                // 10..80% (30 when unset), and emergency return to 5..45% (15 when unset). For
                // example, an HP setting of 5 becomes 0.10.
                float autoPotHp = Mathf.Clamp(ch.autoPotHpPct, 10, 95) / 100f;
                float autoPotMp = Mathf.Clamp(ch.autoPotMpPct, 10, 95) / 100f;
                float autoPotVigor = Mathf.Clamp(ch.autoPotVigorPct > 0 ? ch.autoPotVigorPct : 30, 10, 80) / 100f;
                float autoReturnHp =
                    Mathf.Clamp(
                        ch.autoReturnHpPct > 0 ? ch.autoReturnHpPct : 15,
                        5,
                        45) /
                    100f;

                bool insideSafeZone = RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, transform.position);
                // The emergency return uses the first teleport scroll in the inventory. It fires
                // on every poll until IsCastingReturn reports the cast, and never fires inside a
                // safe zone.
                if (ch.autoReturnEmergency &&
                    !wm.IsCastingReturn &&
                    hpPct < autoReturnHp &&
                    !insideSafeZone)
                {
                    int scrollIdx = ch.inventory.FindIndex(
                        d => {
                            var def = wdb.GetItem(d.itemId);
                            return def != null &&
                                   def.slot == "consumable" &&
                                   (def.subType == "teleport" ||
                                    (def.effect != null && (
                                     def.effect.action == "teleport" ||
                                     def.effect.action == "teleport_to_town")));
                        });
                    if (scrollIdx >= 0)
                    {
                        wm.Hud?.ShowToast(
                            $"[Auto Khẩn Cấp] Sinh lực dưới {Mathf.RoundToInt(autoReturnHp * 100f)}% — tự niệm Cuộn Hồi Thành!", true);
                        wm.UseOrEquipInventoryIndex(scrollIdx);
                    }
                }

                // 1. Thuốc giải trạng thái xấu (Cure pills / talisman cure).
                if (ch.autoPotCurePill && Stats.ActiveBadStatuses.Count > 0)
                {
                    // The cure search passes the configured pill id plus a predicate for
                    // consumable pills or codes containing CURE_. It runs only while at least one
                    // bad status is active.
                    int cureIdx = FindPotionIndex(ch.autoPotPillItemId, d =>
                        d.slot == "consumable" &&
                            (d.subType == "pill" || d.code.IndexOf("CURE_", StringComparison.OrdinalIgnoreCase) >= 0));
                    if (cureIdx >= 0)
                        wm.UseOrEquipInventoryIndex(cureIdx);
                }

                // 2. Thuốc sức sống (Vigor)
                if ((ch.autoPotVigor && (hpPct < autoPotVigor || mpPct < autoPotVigor * 0.8f)) ||
                    (ch.autoHuntUseEnergyOfLife && hpPct < 0.45f))
                {
                    // Vigor fires when HP is under the vigor threshold, when MP is under 0.8 of it
                    // (24% for 30%), or when HP is under 45% with energy-of-life on. It matches
                    // vigor items or consumables restoring both HP and MP, ranked by flat HP plus
                    // 100 × percent HP.
                    int vigorIdx = FindPotionIndex(ch.autoPotVigorItemId, d =>
                        d.slot == "consumable" &&
                        (d.subType == "vigor" || ((d.hpRestore > 0 || d.hpRestorePct > 0) && (d.mpRestore > 0 || d.mpRestorePct > 0))),
                        d => d.hpRestore + d.hpRestorePct * 100);
                    if (vigorIdx >= 0) wm.UseOrEquipInventoryIndex(vigorIdx);
                }

                // 3. Thuốc HP
                if (hpPct < autoPotHp)
                {
                    // HP potions must restore HP and no MP, and codes containing _COS_ are
                    // excluded, so mixed potions stay reserved for the vigor step.
                    int hpIdx = FindPotionIndex(ch.autoPotHpItemId, d =>
                        d.slot == "consumable" && (d.hpRestore > 0 || d.hpRestorePct > 0) && d.mpRestore <= 0 && d.mpRestorePct <= 0 && d.code.IndexOf("_COS_", StringComparison.OrdinalIgnoreCase) < 0,
                        d => d.hpRestore + d.hpRestorePct * 100);
                    if (hpIdx >= 0) wm.UseOrEquipInventoryIndex(hpIdx);
                }

                // 4. Thuốc MP
                if (mpPct < autoPotMp)
                {
                    // MP potions must restore MP and no HP, ranked by flat MP plus 100 × percent
                    // MP.
                    int mpIdx = FindPotionIndex(ch.autoPotMpItemId, d =>
                        d.slot == "consumable" && (d.mpRestore > 0 || d.mpRestorePct > 0) && d.hpRestore <= 0 && d.hpRestorePct <= 0,
                        d => d.mpRestore + d.mpRestorePct * 100);
                    if (mpIdx >= 0) wm.UseOrEquipInventoryIndex(mpIdx);
                }

                // 4b. Thuốc HGP cho thú chiến đấu đang triệu hồi.
                if (ch.autoPotPetHgp && ch.activeAttackPetItemId > 0)
                {
                    // The pet threshold is in HGP points: the percent (40 when unset, clamped to
                    // 10..90) times 10. For example, 40 gives 400 and 5 gives 100.
                    int petHgpThresholdHpPoints =
                        Mathf.Clamp(
                            ch.autoPotPetHgpPct > 0 ? ch.autoPotPetHgpPct : 40,
                            10,
                            90) *
                        10;
                    if (ch.petHgp < petHgpThresholdHpPoints)
                    {
                        int petHgpIdx = ch.inventory.FindIndex(d =>
                        {
                            var variantDef = wdb.GetItem(d.itemId);
                            return variantDef != null &&
                                   variantDef.slot == "consumable" &&
                                   (variantDef.subType == "petHgp" || variantDef.petHgpKind > 0);
                        });
                        if (petHgpIdx >= 0)
                            wm.UseOrEquipInventoryIndex(petHgpIdx);
                    }
                }

                if (ch.autoBuyPotions && Time.time >= _autoBuyPollAt)
                {
                    // Auto-buy runs every 3 s and buys at most one category per pass, in the order
                    // HP, MP, vigor, cure, then pet HGP. Batch size is the setting (50 when unset)
                    // clamped to 10..250. Fallback ids depend on level brackets; for example,
                    // level 40 uses HP id 7 and MP id 14.
                    _autoBuyPollAt = Time.time + 3f;
                    int batchQty = Mathf.Clamp(ch.autoBuyPotionBatchQty > 0 ? ch.autoBuyPotionBatchQty : 50, 10, 250);
                    int defaultHpPotionId = ch.level >= 55 ? 8 : ch.level >= 35 ? 7 : ch.level >= 20 ? 6 : 5;
                    int defaultMpPotionId = ch.level >= 55 ? 15 : ch.level >= 35 ? 14 : ch.level >= 20 ? 13 : 12;
                    int defaultVigorPotionId = ch.level >= 40 ? 20 : ch.level >= 20 ? 19 : 18;
                    int defaultCurePillId = ch.level >= 55 ? 59 : ch.level >= 40 ? 58 : ch.level >= 25 ? 57 : 56;
                    bool bought = TryCheckoutPresetBatch(
                        ch.autoPotHpItemId,
                        defaultHpPotionId,
                        5,
                        batchQty);
                    if (!bought)
                    {
                        bought = TryCheckoutPresetBatch(
                            ch.autoPotMpItemId,
                            defaultMpPotionId,
                            5,
                            batchQty);
                    }

                    if (!bought && ch.autoPotVigor)
                    {
                        bought = TryCheckoutPresetBatch(
                            ch.autoPotVigorItemId,
                            defaultVigorPotionId,
                            5,
                            batchQty);
                    }

                    if (!bought && ch.autoPotCurePill)
                    {
                        bought = TryCheckoutPresetBatch(
                            ch.autoPotPillItemId,
                            defaultCurePillId,
                            5,
                            batchQty);
                    }

                    if (!bought && ch.autoPotPetHgp && ch.activeAttackPetItemId > 0)
                    {
                        bought = TryCheckoutPresetBatch(0, 7553, 3, batchQty);
                    }
                }

                // 5. Move the pet bag into the inventory ONLY when the pet bag holds 26+ items and the inventory has space.
                if (ch.autoHuntMovePetInvWhenFull && Time.time >= _autoPetTransferPollAt)
                {
                    // The pet bag moves into the inventory only when it holds 26 or more entries
                    // and the inventory has room. The 4 s delay is set only when a move happens.
                    if (ch.petInventory != null && ch.petInventory.Count >= 26)
                    {
                        if (ch.inventory.Count < RensarenWorldManager.GetEffectiveMaxInventorySlots(ch))
                        {
                            _autoPetTransferPollAt = Time.time + 4f;
                            wm.MoveAllPetBagToPlayer();
                        }
                    }
                }

                // Under combat assist, supplies are checked every 5 s outside safe zones, counting
                // stack totals of pure HP and pure MP potions. _COS_ HP items are not counted.
                if (IsCombatAssistActive && Time.time >= _autoReturnCheckAt &&
                    !wm.IsCastingReturn && !RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, transform.position))
                {
                    if (ch.autoHuntReturnLowPot10 || ch.autoHuntReturnMode > 0)
                    {
                        _autoReturnCheckAt = Time.time + 5f;
                        int hpPots = 0, mpPots = 0;
                        for (int i = 0; i < ch.inventory.Count; i++)
                        {
                            var entry = ch.inventory[i];
                            if (entry.count <= 0) continue;
                            var def = wdb.GetItem(entry.itemId);
                            if (def == null || def.slot != "consumable") continue;
                            if (def.hpRestore > 0 && def.mpRestore <= 0 && def.code.IndexOf("_COS_", StringComparison.OrdinalIgnoreCase) < 0) hpPots += entry.count;
                            else if (def.mpRestore > 0 && def.hpRestore <= 0) mpPots += entry.count;
                        }

                        string returnReason = null;
                        // Reasons are checked in order. Fewer than 10 of either potion, or none at
                        // all in modes 1 and 3, count only when auto-buy is off. A full inventory
                        // counts in modes 2 and 3. The first matching reason triggers the scroll.
                        if (ch.autoHuntReturnLowPot10 && !ch.autoBuyPotions && (hpPots < 10 || mpPots < 10))
                            returnReason = "Thuốc HP/MP dưới 10 bình";
                        else if ((ch.autoHuntReturnMode == 1 || ch.autoHuntReturnMode == 3) && !ch.autoBuyPotions && (hpPots <= 0 || mpPots <= 0))
                            returnReason = "Đã hết thuốc HP/MP";
                        else if ((ch.autoHuntReturnMode == 2 || ch.autoHuntReturnMode == 3) && ch.inventory.Count >= RensarenWorldManager.GetEffectiveMaxInventorySlots(ch))
                            returnReason = $"Hành trang đã đầy ({ch.inventory.Count}/{RensarenWorldManager.GetEffectiveMaxInventorySlots(ch)})";

                        if (!string.IsNullOrEmpty(returnReason))
                        {
                            int scrollIdx = ch.inventory.FindIndex(d =>
                            {
                                var def = wdb.GetItem(d.itemId);
                                return def != null && def.slot == "consumable" && (def.subType == "teleport" || (def.effect != null && (def.effect.action == "teleport" || def.effect.action == "teleport_to_town")));
                            });
                            if (scrollIdx >= 0)
                            {
                                wm.Hud?.ShowToast($"[Tự động về thành] {returnReason} — đang niệm Cuộn Hồi Thành!", true);
                                wm.UseOrEquipInventoryIndex(scrollIdx);
                            }
                        }
                    }
                }

                // 6. Tốc hóa thần dược (Scroll of Speed)
                if (ch.autoScrollSpeedDrug && Time.time >= _autoScrollPollAt && Stats.MoveSpeedBonusPct < 5f)
                {
                    // The speed scroll check runs every 4 s, only while the move speed bonus is
                    // below 5%. It matches consumables by the speed effect action or by one of the
                    // listed name fragments, and skips empty stacks.
                    _autoScrollPollAt = Time.time + 4f;
                    int speedScrollIdx = ch.inventory.FindIndex(d =>
                    {
                        if (d.count <= 0)
                            return false;
                        var def = wdb.GetItem(d.itemId);
                        if (def == null || def.slot != "consumable")
                            return false;
                        if (def.effect != null && def.effect.action == "move_speed_cartel")
                            return true;
                        return def.name != null &&
                               (def.name.IndexOf("Twinkling Diamond", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                def.name.IndexOf("Speed Hwalgi", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                def.name.IndexOf("Scroll of Speed", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                def.name.IndexOf("Speed Scroll", StringComparison.OrdinalIgnoreCase) >= 0);
                    });
                    if (speedScrollIdx >= 0)
                        wm.UseOrEquipInventoryIndex(speedScrollIdx);
                }
            }
        }

        /// <summary>
        /// Mode 4 and a disabled option never activate. Modes 1–3 need a target of the listed
        /// grades, so with a null target, as in the idle poll, they never fire. Mode 0 and any
        /// other value always return true, even with no target.
        /// </summary>
        private static bool ShouldAutoActivateBerserk(RensarenSavedCharacter ch, RensarenMonsterAI tgt)
        {
            if (ch == null || !ch.autoHuntAutoBerserk || ch.autoHuntBerserkMode == 4) return false;
            switch (ch.autoHuntBerserkMode)
            {
                case 1: // Tinh Anh (Elite grade and above)
                    return tgt != null && (tgt.IsChampion || tgt.IsPartyChampion || tgt.IsElite || tgt.IsSubBoss || tgt.IsGiant || tgt.IsPartyGiant || tgt.IsUniqueBoss);
                case 2: // Quái Vương (Giant and above)
                    return tgt != null && (tgt.IsGiant || tgt.IsPartyGiant || tgt.IsUniqueBoss);
                case 3: // Quái Thường Chi Tùy Thuộc Grade Quái
                    return tgt != null && (tgt.IsAnyPartyGrade || tgt.IsUniqueBoss);
                default: // 0: Mọi Mục Tiêu
                    return true;
            }
        }
    }
}

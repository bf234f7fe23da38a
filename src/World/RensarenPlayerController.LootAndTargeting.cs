/*
 * Drives the player's automatic skill rotation, the combat-assist and PK mode switches, emotes and
 * facing, ground-loot pickup, and the target ground ring. Auto-loot works as a chain:
 * TryPickupNearestMatchingLoot scans world drops through CanAutoPickupDrop, which applies
 * MatchesAutoLootFilter and a per-drop skip table. RequestPickupLoot then either picks up at once
 * or walks closer and picks up on arrival. PerformGroundPickup puts a drop on a 20-second skip
 * when the world manager refuses it. The skill cursor, cast gap, auto-attack target and skip table
 * are shared state across these methods. Selection changes clear the auto-attack target as needed,
 * refresh the ring and raise OnTargetChanged.
 */
using RENSAREN.Core;
using RENSAREN.Data;
using System;
using UnityEngine;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Round-robin over the configured skill ids, starting at _autoAtkSkillCursor, casting the
        /// first skill that passes every filter. Example: ids [5,7,9] with cursor 1; skill 7 fails
        /// the weapon check and skill 9 casts, so the cursor becomes (2+1)%3 = 0 and the next call
        /// starts at skill 5.
        /// </summary>
        private bool TryCastAutoCombatSkill(RensarenSavedCharacter chA, RensarenMonsterAI target)
        {
            // _autoSkillCastAt gates casts to at most one per 0.22 s gap; SetCombatAssistActive
            // resets it to 0 so the first tick can cast immediately.
            if (chA == null || !chA.autoHuntUseSkills || target == null || target.IsDead || Combat == null || Time.time < _autoSkillCastAt)
                return false;
            if (chA.autoAttackSkillIds == null || chA.autoAttackSkillIds.Count == 0)
                return false;
            int count = chA.autoAttackSkillIds.Count;
            // The list may have shrunk since the last cast, so an out-of-range cursor restarts at
            // 0 to keep idx valid.
            if (_autoAtkSkillCursor < 0 || _autoAtkSkillCursor >= count) _autoAtkSkillCursor = 0;
            // Counts as chasing only while a destination is active and the approach target is this
            // same mob.
            bool chasingTarget = _hasDestination && _approachTargetMob == target;
            float dTarget = HorizontalDist(transform.position, target.transform.position);
            var wm = RensarenWorldManager.Instance;
            for (int step = 0; step < count; step++)
            {
                // Wrapping modulo count visits each entry exactly once per call.
                int idx = (_autoAtkSkillCursor + step) % count;
                int sid = chA.autoAttackSkillIds[idx];
                if (sid <= 0) continue;
                var skill = RensarenWorldDatabase.Instance.GetSkill(sid);
                if (skill == null) continue;
                // Only non-basic attack or debuff skills are rotated here; basic attacks and other
                // skill types are skipped.
                if (skill.skillType != "attack" && skill.skillType != "debuff") continue;
                if (skill.isBasic) continue;
                if (!CanAutoCastWithConfiguredWeapons(chA, skill, target, false))
                    continue;
                // While chasing, skills whose effective range plus 4 units cannot reach are
                // skipped: range 30 at distance 36 is skipped, range 30 at distance 33 is tried.
                // When not chasing, distance is not checked here.
                if (chasingTarget && dTarget > Combat.GetEffectiveSkillRange(skill) + 4f)
                    continue;
                // Weapon preparation runs before the cast attempt; if the cast then fails, the
                // loop simply moves to the next skill and the cursor is left unchanged.
                if (!PrepareAutoWeaponForSkill(chA, skill, false, wm)) continue;
                if (!Combat.TryCastSkill(skill.id, target, true)) continue;
                _autoAtkSkillCursor = (idx + 1) % count;
                _autoSkillCastAt = Time.time + 0.22f;
                return true;
            }
            return false;
        }

        /// <summary>Bật/tắt đánh tự động.</summary>
        public void SetCombatAssistActive(bool active)
        {
            IsCombatAssistActive = active;
            // Enabling also turns on auto potion, anchors the hunt at the current position and
            // restarts the rotation; buff-only mode keeps no attack target.
            if (active)
            {
                IsAutoPotionActive = true;
                _autoHuntAnchorPos = transform.position;
                _hasAutoHuntAnchor = true;
                _autoAtkSkillCursor = 0;
                _autoSkillCastAt = 0f;
                if (Stats?.CharData != null && Stats.CharData.autoHuntBuffOnly)
                {
                    _autoAttackTarget = null;
                }
            }
            else
            {
                // Disabling stops movement and the normal attack so the character halts at once.
                _autoAttackTarget = null;
                CancelMovement();
                Combat?.CancelNormalAttack();
            }
            RensarenWorldManager.Instance?.Hud?.RefreshCombatAssistHud();
        }

        /// <summary>Bật chế độ PK: Hòa bình, Đối kháng, Đồ sát.</summary>
        public void SetPkCombatMode(RensarenPkCombatMode mode, bool showToast = true)
        {
            // Any non-Peace mode is refused while the job-suit check is true; the HUD is still
            // refreshed so the toggle shows the unchanged mode. Peace is never blocked.
            if (mode != RensarenPkCombatMode.Peace && Stats?.CharData != null)
            {
                if (RensarenJobTradeSystem.IsWearingJobSuit(Stats.CharData, RensarenJobTradeSystem.JobNone))
                {
                    if (showToast)
                    {
                        RensarenWorldManager.Instance?.Hud?.ShowToast("Không thể bật chế độ Đối kháng / Đồ sát khi đang mặc Trang phục Nghề nghiệp!", true);
                    }
                    RensarenWorldManager.Instance?.Hud?.RefreshCombatAssistHud();
                    return;
                }
            }
            // Re-selecting the current mode skips the effects and the toast.
            if (PkCombatMode == mode)
            {
                RensarenWorldManager.Instance?.Hud?.RefreshCombatAssistHud();
                return;
            }
            PkCombatMode = mode;
            // Both FreePvp and Murder count as free PvP.
            IsFreePvpActive = mode == RensarenPkCombatMode.FreePvp || mode == RensarenPkCombatMode.Murder;

            if (mode == RensarenPkCombatMode.FreePvp)
            {
                RensarenVfxPlayer.SpawnHitBurst(transform.position + Vector3.up * 8f, new Color(1.0f, 0.56f, 0.16f), 6.5f);
                // Entering FreePvp dismisses an active attack pet by clearing its item id, then
                // resyncs the companion and the pet HUD.
                if (Stats?.CharData != null && Stats.CharData.activeAttackPetItemId > 0)
                {
                    Stats.CharData.activeAttackPetItemId = 0;
                    RensarenWorldManager.Instance?.CompanionCtrl?.SyncFromSaved(false, false);
                    RensarenWorldManager.Instance?.Hud?.RefreshCosHud();
                    RensarenWorldManager.Instance?.Hud?.ShowToast("Nếu bạn sử dụng khăn choàng đối kháng tự do, thú chiến đấu sẽ tự động biến mất.", true);
                }
            }
            else if (mode == RensarenPkCombatMode.Murder)
            {
                RensarenVfxPlayer.SpawnHitBurst(transform.position + Vector3.up * 8f, new Color(0.95f, 0.12f, 0.14f), 8.0f);
            }

            if (showToast)
            {
                string msg;
                switch (mode)
                {
                    case RensarenPkCombatMode.FreePvp: msg = "Đã bật chế độ Đối kháng (PvP tự do — Đeo cờ Đối kháng)!"; break;
                    case RensarenPkCombatMode.Murder:  msg = "Đã bật chế độ Đồ sát (PK tự do — Cẩn thận điểm sát khí)!"; break;
                    default:                      msg = "Đã chuyển về chế độ Hòa bình (Tắt PK / Đối kháng / Đồ sát)."; break;
                }
                RensarenWorldManager.Instance?.Hud?.ShowToast(msg, true);
            }
            RensarenWorldManager.Instance?.Hud?.RefreshCombatAssistHud();
            RensarenWorldManager.Instance?.Hud?.RequestStateIconsRefresh();
        }

        /// <summary>Bật/tắt chế độ PK Đối kháng Tự do (FreePvp mode=1).</summary>
        public void ToggleFreePvp()
        {
            // From FreePvp this goes to Peace; from any other mode, including Murder, it goes to
            // FreePvp.
            SetPkCombatMode(PkCombatMode == RensarenPkCombatMode.FreePvp ? RensarenPkCombatMode.Peace : RensarenPkCombatMode.FreePvp, true);
        }

        /// <summary>Biểu cảm nhân vật: ngồi, tấn công, kỹ năng... kèm âm thanh giọng nói.</summary>
        public void PlayEmote(string label, string animState, string voiceKind)
        {
            // Emotes are ignored while dead or without character data; otherwise they cancel
            // movement, the auto-attack target and sitting.
            if (Stats == null || Stats.IsDead || Stats.CharData == null) return;
            // Hủy di chuyển và tắt đánh tự động hiện tại
            CancelMovement();
            _autoAttackTarget = null;
            Stats.IsSitting = false; // reset

            var ch = Stats.CharData;
            // Only "sit", "attack" and "skill" pass through as action states; any other label
            // plays idle with the third argument set to true.
            if (animState == "sit")
            {
                Assembler?.PlayActionState("sit", ch.weaponId);
            }
            else if (animState == "attack" || animState == "skill")
            {
                Assembler?.PlayActionState(animState, ch.weaponId);
            }
            else
            {
                Assembler?.PlayActionState("idle", ch.weaponId, true);
            }

            Assembler?.TriggerMouthExpression(0.7f, 0.65f);
            RensarenAudioManager.Instance?.PlayCharVoice(ch.charRefId, ch.race, ch.gender, voiceKind, true, 0.92f);

            Color sparkColor = animState switch {
                "attack" => new Color(1f, 0.45f, 0.22f),
                "skill" => new Color(1f, 0.85f, 0.35f),
                "sit" => new Color(0.65f, 0.90f, 1f),
                _ => new Color(0.85f, 1f, 0.72f)
            };
            RensarenVfxPlayer.SpawnHitBurst(transform.position + Vector3.up * 12f, sparkColor, 4.5f);
            RensarenWorldManager.Instance?.Hud?.ShowToast($"{ch.characterName}: 【{label}】", true);
        }

        /// <summary>Forward direction of the character mesh.</summary>
        public Vector3 VisualForward => -transform.forward;

        /// <summary>
        /// The mesh faces -transform.forward, so the direction is negated. A near-zero horizontal
        /// input returns identity instead of calling LookRotation on a zero vector.
        /// </summary>
        public static Quaternion LookRotationVisual(Vector3 moveDir)
        {
            var f = new Vector3(moveDir.x, 0f, moveDir.z);
            if (f.sqrMagnitude < 0.0001f)
                return Quaternion.identity;
            return Quaternion.LookRotation(-f.normalized, Vector3.up);
        }

        public void FaceTowards(Vector3 worldPos)
        {
            var flat = worldPos - transform.position;
            flat.y = 0f;
            // A squared threshold of 0.01 ignores points within 0.1 units, where the direction
            // would be unstable.
            if (flat.sqrMagnitude > 0.01f)
                transform.rotation = LookRotationVisual(flat.normalized);
        }

        /// <summary>
        /// Manual pickup clears sitting, auto-attack, auto-run and follow. Within 16.5 horizontal
        /// units it picks up immediately; otherwise it approaches to 13.5 units, inside that reach,
        /// and picks up from the arrival callback.
        /// </summary>
        public void RequestPickupLoot(RensarenWorldLootDrop drop)
        {
            if (drop == null || drop.IsPickedUp || Stats == null || Stats.IsDead)
                return;
            Stats.IsSitting = false;
            _autoAttackTarget = null;
            IsAutoRunning = false;
            IsFollowingTarget = false;

            Vector3 del = drop.transform.position - transform.position;
            del.y = 0f;
            if (del.magnitude <= 16.5f)
            {
                CancelMovement();
                PerformGroundPickup(drop);
                return;
            }

            ApproachTarget(drop.transform.position, 13.5f, () => PerformGroundPickup(drop));
        }

        /// <summary>
        /// Checks run in order: a null character accepts any live drop, and gold depends only on
        /// autoLootGold. Equipment then goes by slot group, then seal, blue or normal, then minimum
        /// degree. Anything else goes by alchemy, consumable subtype, or the misc flag.
        /// </summary>
        public static bool MatchesAutoLootFilter(RensarenSavedCharacter ch, RensarenWorldLootDrop d)
        {
            if (d == null || d.IsPickedUp)
                return false;
            if (ch == null)
                return true;
            if (d.GoldAmount > 0)
                return ch.autoLootGold;
            var def = d.ItemDef;
            if (def == null)
                return false;
            string slot = def.slot ?? "";
            string sub = def.subType ?? "";
            string code = def.code ?? "";

            bool isEquip = slot == "weapon" || slot == "shield" || slot == "head" || slot == "shoulder" || slot == "chest" || slot == "legs" || slot == "hands" || slot == "feet" || slot == "earring" || slot == "necklace" || slot == "ring";
            if (isEquip)
            {
                if ((slot == "weapon" || slot == "shield") && !ch.autoLootWeapon) return false;
                if ((slot == "head" || slot == "shoulder" || slot == "chest" || slot == "legs" || slot == "hands" || slot == "feet") && !ch.autoLootArmor) return false;
                if ((slot == "earring" || slot == "necklace" || slot == "ring") && !ch.autoLootAccessory) return false;

                bool isSeal = def.sealTier > 0;
                // Blue means a non-seal item whose item entry carries at least one magic option.
                bool isBlue = !isSeal && d.ItemEntry != null && d.ItemEntry.magicOpts != null && d.ItemEntry.magicOpts.Count > 0;

                // Seal items return here, so the blue, normal and degree rules never apply to
                // them.
                if (isSeal) return ch.autoLootSealEquip;
                if (isBlue && !ch.autoLootBlueEquip) return false;
                if (!isBlue && !ch.autoLootNormalEquip) return false;

                // Degree applies only when both values are positive: a minimum of 5 rejects degree
                // 3 and accepts degree 0.
                if (ch.autoLootMinDegree > 0 && def.degree > 0 && def.degree < ch.autoLootMinDegree)
                    return false;
                return true;
            }
            if (slot == "alchemy")
                return ch.autoLootAlchemy;
            if (slot == "consumable")
            {
                // Pet and COS items are checked first, so a pet_food item whose code contains
                // RETURN still falls under misc.
                if (sub == "pet_food" || sub == "pet_cure" || sub == "pet_revive" || sub == "pet_extend" || code.IndexOf("_COS_", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ch.autoLootMisc;
                if (sub == "pill" || sub == "return" || sub == "speed" || sub == "arrow" || sub == "bolt" || code.IndexOf("CURE_", StringComparison.OrdinalIgnoreCase) >= 0 || code.IndexOf("RETURN", StringComparison.OrdinalIgnoreCase) >= 0)
                    return ch.autoLootPillScroll;
                // Potions are matched after pills and scrolls, so an item with sub "pill" and
                // hpRestore > 0 uses the pill/scroll flag.
                if (sub == "hp" || sub == "mp" || sub == "vigor" || def.hpRestore > 0 || def.mpRestore > 0)
                    return ch.autoLootPotion;
                return ch.autoLootMisc;
            }
            return ch.autoLootMisc;
        }

        /// <summary>
        /// Picks the nearest acceptable drop strictly closer than maxDist. Scanning runs backward
        /// and uses strict &lt;, so on equal distances the higher index wins. The return value
        /// means a pickup was requested, not that it succeeded.
        /// </summary>
        public bool TryPickupNearestMatchingLoot(float maxDist = 260f)
        {
            var wm = RensarenWorldManager.Instance;
            var ch = Stats?.CharData;
            if (wm == null || ch == null || Stats.IsDead || wm.ActiveLootDrops == null || wm.ActiveLootDrops.Count == 0)
                return false;

            RensarenWorldLootDrop best = null;
            float bestD = maxDist;
            for (int i = wm.ActiveLootDrops.Count - 1; i >= 0; i--)
            {
                var d = wm.ActiveLootDrops[i];
                if (!CanAutoPickupDrop(ch, d)) continue;
                float dist = HorizontalDist(transform.position, d.transform.position);
                if (dist < bestD)
                {
                    bestD = dist;
                    best = d;
                }
            }
            if (best == null)
                return false;
            RequestPickupLoot(best);
            return true;
        }

        private bool CanAutoPickupDrop(RensarenSavedCharacter ch, RensarenWorldLootDrop d)
        {
            if (d == null || d.IsPickedUp)
                return false;
            // Drops that recently failed pickup are skipped until their time passes; entries are
            // keyed by the drop's hash code.
            if (_skipLootUntil.TryGetValue(d.GetHashCode(), out float skipUntil) && Time.time < skipUntil)
                return false;
            if (!MatchesAutoLootFilter(ch, d))
                return false;
            // Gold is taken regardless of inventory space.
            if (d.GoldAmount > 0)
                return true;
            if (ch == null || d.ItemDef == null)
                return false;
            // With a free slot, any filtered item is accepted. When full, only a stackable item
            // already present in the inventory is accepted, whichever way autoLootStopWhenFull is
            // set.
            if (ch.inventory.Count < RensarenWorldManager.GetEffectiveMaxInventorySlots(ch))
                return true;
            
            if (ch.autoLootStopWhenFull)
            {
                return d.ItemDef.maxStack > 1 && ch.inventory.Exists(x => x != null && x.itemId == d.ItemDef.id);
            }
            else
            {
                return d.ItemDef.maxStack > 1 && ch.inventory.Exists(x => x != null && x.itemId == d.ItemDef.id);
            }
        }

        private void PerformGroundPickup(RensarenWorldLootDrop drop)
        {
            if (drop == null || drop.IsPickedUp || Stats == null || Stats.IsDead)
                return;
            var wm = RensarenWorldManager.Instance;
            if (wm == null)
                return;
            FaceTowards(drop.transform.position);
            // Success plays the pickup animation and sets a 0.34 s pickup lock. Failure skips this
            // drop for 20 s so the auto-loot scan does not retry it every tick.
            if (wm.PickupLootDrop(drop, false))
            {
                Assembler?.PlayActionState("pickup", Stats.CharData.weaponId, false, 0.05f);
                _pickupLockUntil = Time.time + 0.34f;
            }
            else
            {
                _skipLootUntil[drop.GetHashCode()] = Time.time + 20f;
            }
        }

        /// <summary>
        /// A live selected monster takes priority over a selected NPC; with neither, the ring is
        /// hidden and the cached target is cleared.
        /// </summary>
        private void UpdateTargetSelectionRing()
        {
            Transform want = null;
            if (SelectedMonster != null && !SelectedMonster.IsDead)
                want = SelectedMonster.transform;
            else if (SelectedNpc != null)
                want = SelectedNpc.transform;

            if (want == null)
            {
                if (_targetRingGo != null && _targetRingGo.activeSelf)
                    _targetRingGo.SetActive(false);
                _lastRingTargetTf = null;
                return;
            }

            if (_targetRingGo == null)
            {
                // Created lazily on first need. The collider is removed so the quad has no physics
                // presence, and the 90° X rotation lays it flat on the ground.
                _targetRingGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                _targetRingGo.name = "RensarenTargetGroundRing";
                Destroy(_targetRingGo.GetComponent<Collider>());
                _targetRingGo.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                _targetRingMr = _targetRingGo.GetComponent<MeshRenderer>();
                _targetRingMr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _targetRingMr.receiveShadows = false;

                // Falls back to the built-in ring texture when the vfx path does not resolve.
                var ringTex = RensarenEfpRuntime.ResolveVfxTexture("vfx/circle_double") ?? RensarenVfxPlayer.GetRingTexture();
                _targetRingMat = RensarenEfpRuntime.MakeEfpMaterial(ringTex, new Color(1f, 0.30f, 0.24f, 0.85f), true, 1.55f, 1f);
                _targetRingMr.sharedMaterial = _targetRingMat;
                _lastRingColor = Color.clear;
            }

            if (!_targetRingGo.activeSelf)
                _targetRingGo.SetActive(true);

            // Size and color are recomputed only when the target changes. Size is 1.45 × the
            // larger horizontal collider extent, clamped to 14–64: a 20-wide mob gives 29. NPCs
            // and colliderless mobs keep 16.5.
            if (_lastRingTargetTf != want)
            {
                _lastRingTargetTf = want;
                float baseN = 16.5f;
                if (SelectedMonster != null)
                {
                    var col = SelectedMonster.GetComponent<Collider>();
                    if (col != null)
                        baseN = Mathf.Clamp(Mathf.Max(col.bounds.size.x, col.bounds.size.z) * 1.45f, 14f, 64f);
                }
                _lastRingBaseSize = baseN;

                if (_targetRingMat != null)
                {
                    // Mobs with maxHp of 45000 or more get a gold tint, other mobs red, and NPCs
                    // cyan. The material is written only when the color differs from the last one,
                    // using whichever of _BaseColor or _Color it has.
                    Color ringCol = SelectedMonster != null
                        ? (SelectedMonster.Def != null && SelectedMonster.Def.maxHp >= 45000 ? new Color(1f, 0.78f, 0.22f, 0.92f) : new Color(1f, 0.30f, 0.24f, 0.85f))
                        : new Color(0.45f, 0.88f, 1f, 0.8f);
                    if (ringCol != _lastRingColor)
                    {
                        _lastRingColor = ringCol;
                        if (_targetRingMat.HasProperty("_BaseColor"))
                            _targetRingMat.SetColor("_BaseColor", ringCol);
                        else if (_targetRingMat.HasProperty("_Color"))
                            _targetRingMat.SetColor("_Color", ringCol);
                    }
                }
            }

            // The ring pulses ±5%: a base of 29 swings between 27.55 and 30.45.
            float shimmer = 1f + 0.05f * Mathf.Sin(Time.time * 4.5f);
            float s = _lastRingBaseSize * shimmer;

            // Raised 0.55 above the target pivot and spun 38° per second about its own axis.
            _targetRingGo.transform.position = want.position + Vector3.up * 0.55f;
            _targetRingGo.transform.localScale = new Vector3(s, s, 1f);
            _targetRingGo.transform.Rotate(0f, 0f, 38f * Time.deltaTime, Space.Self);
        }

        public void SelectMonster(RensarenMonsterAI mob)
        {
            // Reselecting the same monster keeps the auto-attack target; only a real change drops
            // it.
            if (SelectedMonster != mob)
                _autoAttackTarget = null;
            SelectedMonster = mob;
            SelectedNpc = null;
            UpdateTargetSelectionRing();
            OnTargetChanged?.Invoke();
        }

        public void SelectNpc(RensarenNpcInteractable npc)
        {
            // Selecting an NPC always drops the auto-attack target.
            _autoAttackTarget = null;
            SelectedNpc = npc;
            SelectedMonster = null;
            UpdateTargetSelectionRing();
            OnTargetChanged?.Invoke();
        }

        public void ClearTarget()
        {
            _autoAttackTarget = null;
            SelectedMonster = null;
            SelectedNpc = null;
            UpdateTargetSelectionRing();
            OnTargetChanged?.Invoke();
        }
    }
}

/*
 * Runs the player's combat state in a Unity component. It gates and starts normal attacks, times
 * skill cooldowns per skill group, spawns and tracks skill-phase effects, and checks a skill's
 * weapon and shield needs. TryNormalAttack passes a chain of checks, walks toward a target that is
 * out of range, strips stealth buffs, works out the attack cooldown and duration from the basic
 * attack skill, then hands off to the CoExecuteNormalAttack coroutine held in _normalAtkCo.
 * Cooldowns sit in two tables keyed by groupId: StartSkillCooldown writes them and
 * GetCooldownRemaining and TryGetSkillCooldown read them. Effects spawned by SpawnPhaseEvents go
 * into lists that the fade and cleanup methods empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.World;

namespace RENSAREN.World
{
    public partial class RensarenCombatSystem : MonoBehaviour
    {
        /// <summary>
        /// True while an attack coroutine handle is stored; CancelNormalAttackRoutine and OnDisable
        /// set it back to false.
        /// </summary>
        public bool IsNormalAttacking => _normalAtkCo != null;
        public RensarenMonsterAI NormalAttackTarget => _normalAtkTarget;
        /// <summary>
        /// Combat stance holds while casting, while a normal attack coroutine is live, or until
        /// _combatStanceUntil runs out.
        /// </summary>
        public bool IsInCombatStance => _isCasting || _normalAtkCo != null || Time.time < _combatStanceUntil;

        /// <summary>
        /// Time.time value before which TryNormalAttack refuses to start another attack.
        /// </summary>
        private float _normalAtkCooldownEnd;
        /// <summary>
        /// Only TouchCombatStance sets this here, and it never moves the deadline earlier.
        /// </summary>
        private float _combatStanceUntil;
        private int _normalComboIdx;
        /// <summary>
        /// Handle of the running CoExecuteNormalAttack; it is stopped before a new one starts, so
        /// at most one runs through TryNormalAttack.
        /// </summary>
        private Coroutine _normalAtkCo;
        private RensarenMonsterAI _normalAtkTarget;
        private bool _isCasting;
        /// <summary>Vòng đầu cuộn giấy: aggro quái + cú đánh kế chí mạng; reset mỗi lần chuyển quái / dừng đánh.</summary>
        private bool _stealthOpenerActive;
        /// <summary>
        /// OnDisable resets the queued skill to id 0 with a null target.
        /// </summary>
        private int _queuedSkillId;
        private RensarenMonsterAI _queuedSkillTarget;
        private Coroutine _harmonyRegenCo;

        /// <summary>
        /// Matched as case-insensitive substrings of an effect path; in SHOT and ACT_S phases a
        /// match makes SpawnPhaseEvents pass a life of 0 to the spawner.
        /// </summary>
        private static readonly string[] OneShotEfxMarkers =
        {
            "lightning_gwantong_effect", "fire_gongup_effect", "fire_shield_effect", "water_hpheal_effect",
            "water_cure_effect", "water_cureall_effect", "water_resurrection_effect", "water_harmony_effect",
            "water_juhwa_motion", "wizard_earth_barrier_a", "wizard_earth_ground_", "wizard_earth_root_",
            "wizard_earth_shock_", "wizard_light_control_apply_a", "wizard_cold_invisible_a", "wizard_cold_manadrain_",
            "wizard_cold_snow_", "skill_cast_icebolt_motion_shoot", "skill_cast_firebolt_motion_shoot", "wizard_fire_bolt_hit_b",
            "wizard_fire_trap_hit", "wizard_fire_detect_", "skill_cast_lighting_motion_shoot", "wizard_light_charged_",
            "wizard_light_shock_", "wizard_light_teleport_", "hit_4_spirit_a", "hit_4_break_a",
            "hit_4_lightning_attack_b"
        };

        /// <summary>
        /// In the SHOT phase, with optLifeMs of at least 200, a match makes the effect's life
        /// follow optLifeMs with a 0.45 s floor and ignore the phase duration.
        /// </summary>
        private static readonly string[] FootCastEfxMarkers =
        {
            "skill_cast_foot_earth_a", "skill_cast_foot_water_a", "skill_cast_foot_fire_a", "skill_cast_foot_lighting_a"
        };

        public event Action OnCooldownOrCastChanged;

        /// <summary>
        /// An explicit cooldownMs wins. Otherwise a durMs of 200 or less (zero included) gives 0.8
        /// s, and longer durations are clamped to 0.5–1.2 s. Examples: durMs 300 gives 0.5, durMs
        /// 900 gives 0.9, durMs 2000 gives 1.2. A null skill gives 0.
        /// </summary>
        public static float GetEffectiveCooldownSec(RensarenSkillDef sk)
        {
            if (sk == null) return 0f;
            if (sk.cooldownMs > 0)
                return sk.cooldownMs / 1000f;
            if (sk.durMs <= 200)
                return 0.8f;
            
            // Fallback for skills without explicit cooldown data (Clamp 0.5 to 1.2s)
            return Mathf.Clamp(sk.durMs / 1000f, 0.5f, 1.2f);
        }

        /// <summary>
        /// Cooldowns are keyed by groupId, so skills in the same group block each other. The
        /// duration is stored too, so TryGetSkillCooldown can report the total. A cooldownMs of 10
        /// gives 0.01 s, which is skipped and starts no cooldown.
        /// </summary>
        private void StartSkillCooldown(RensarenSkillDef sk)
        {
            if (sk == null) return;
            var eff = GetEffectiveCooldownSec(sk);
            if (eff <= 0.01f) return;
            _cooldownDurByGroup[sk.groupId] = eff;
            _cooldownEndByGroup[sk.groupId] = Time.time + eff;
        }

        /// <summary>
        /// Mathf.Max means a shorter hold never cuts down a longer stance already running, for
        /// example 4.5 s asked while 6 s remain keeps 6 s.
        /// </summary>
        public void TouchCombatStance(float holdSec = 4.5f)
        {
            _combatStanceUntil = Mathf.Max(_combatStanceUntil, Time.time + holdSec);
            RensarenWorldManager.Instance?.NotifyCombatActivity(false);
        }

        /// <summary>
        /// Public entry that stops the attack coroutine, ends its mirage trails and drops the
        /// current target.
        /// </summary>
        public void CancelNormalAttack()
        {
            CancelNormalAttackRoutine();
            _normalAtkTarget = null;
        }

        /// <summary>
        /// TryNormalAttack calls this before storing a new target, because this routine clears
        /// _normalAtkTarget.
        /// </summary>
        void CancelNormalAttackRoutine()
        {
            if (_normalAtkCo != null)
            {
                StopCoroutine(_normalAtkCo);
                _normalAtkCo = null;
            }
            _normalAtkTarget = null;
            // Destroyed mirages fail Unity's null check and are skipped; the list is emptied
            // either way.
            for (int i = 0; i < _activeNormalMirages.Count; i++)
            {
                if (_activeNormalMirages[i] != null)
                    _activeNormalMirages[i].StopEmitting();
            }
            _activeNormalMirages.Clear();
        }

        /// <summary>
        /// Resets the coroutine handle, casting flag and queued skill, so IsNormalAttacking and
        /// IsCasting read false after the component is enabled again. It also destroys cast and
        /// hand effects at once.
        /// </summary>
        private void OnDisable()
        {
            CancelNormalAttackRoutine();
            CleanupCastEfxs();
            _isCasting = false;
            _queuedSkillId = 0;
            _queuedSkillTarget = null;
        }

        /// <summary>
        /// Every effect goes into the flat list. Only a positive effId also files it by id, so a
        /// later event's killId can fade it; each id list starts with a capacity of 4.
        /// </summary>
        private void TrackCastEfx(int effId, GameObject go)
        {
            if (go == null) return;
            _activeCastEfxs.Add(go);
            if (effId > 0)
            {
                if (!_activeCastEfxsById.TryGetValue(effId, out var list))
                {
                    list = new List<GameObject>(4);
                    _activeCastEfxsById[effId] = list;
                }
                list.Add(go);
            }
        }

        /// <summary>
        /// Fades only the effects filed under killId and takes them out of the flat list, so
        /// FadeOutAllCastEfxs will not touch them again. Graph effects fade over the longer of
        /// fadeSec and their own setting, for example 0.18 against 0.4 gives 0.4. Arrow-aligner
        /// objects are destroyed at once and others after fadeSec. The id's list is emptied but its
        /// key stays.
        /// </summary>
        private void FadeOutCastEfxsById(int killId, float fadeSec = 0.18f)
        {
            if (killId <= 0 || !_activeCastEfxsById.TryGetValue(killId, out var list)) return;
            for (int i = 0; i < list.Count; i++)
            {
                var go = list[i];
                if (go == null) continue;
                _activeCastEfxs.Remove(go);
                var graph = go.GetComponent<RensarenEfpGraphInstance>();
                if (graph != null)
                    graph.BeginFadeOut(Mathf.Max(fadeSec, graph.ConfiguredFadeOutSec));
                else if (go.GetComponent<RensarenBowReadyArrowAligner>() != null)
                    Destroy(go);
                else
                    Destroy(go, fadeSec);
            }
            list.Clear();
        }

        /// <summary>
        /// Same per-object treatment as the by-id fade, applied to every tracked cast effect, then
        /// both indexes are emptied; hand effects are left alone.
        /// </summary>
        private void FadeOutAllCastEfxs(float fadeSec = 0.16f)
        {
            for (int i = 0; i < _activeCastEfxs.Count; i++)
            {
                var go = _activeCastEfxs[i];
                if (go == null) continue;
                var graph = go.GetComponent<RensarenEfpGraphInstance>();
                if (graph != null)
                    graph.BeginFadeOut(Mathf.Max(fadeSec, graph.ConfiguredFadeOutSec));
                else if (go.GetComponent<RensarenBowReadyArrowAligner>() != null)
                    Destroy(go);
                else
                    Destroy(go, fadeSec);
            }
            _activeCastEfxs.Clear();
            _activeCastEfxsById.Clear();
        }

        /// <summary>
        /// Destroys tracked cast effects at once, with no fade, and empties both indexes.
        /// </summary>
        private void CleanupGroundCastEfxs()
        {
            for (int i = 0; i < _activeCastEfxs.Count; i++)
            {
                if (_activeCastEfxs[i] != null)
                    Destroy(_activeCastEfxs[i]);
            }
            _activeCastEfxs.Clear();
            _activeCastEfxsById.Clear();
        }

        /// <summary>
        /// Also destroys hand effects; OnDisable uses this for a full teardown.
        /// </summary>
        private void CleanupCastEfxs()
        {
            CleanupGroundCastEfxs();
            for (int i = 0; i < _activeHandEfxs.Count; i++)
            {
                if (_activeHandEfxs[i] != null)
                    Destroy(_activeHandEfxs[i]);
            }
            _activeHandEfxs.Clear();
        }

        /// <summary>
        /// Counts only events in the phase (case-insensitive) that carry an effect path; sound-only
        /// events do not make it true.
        /// </summary>
        private static bool HasPhaseEvents(RensarenSkillDef sk, string phase)
        {
            if (sk?.effectEvents == null) return false;
            for (int i = 0; i < sk.effectEvents.Length; i++)
            {
                var ev = sk.effectEvents[i];
                if (ev != null && string.Equals(ev.phase, phase, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(ev.efpPath))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Looks for the path in ACT_L or ACT_OL events; SpawnPhaseEvents uses this to skip an
        /// effect that a loop phase already plays.
        /// </summary>
        private static bool HasLoopEventWithPath(RensarenSkillDef sk, string efpPath)
        {
            if (sk?.effectEvents == null || string.IsNullOrEmpty(efpPath)) return false;
            for (int i = 0; i < sk.effectEvents.Length; i++)
            {
                var ev = sk.effectEvents[i];
                if (ev == null) continue;
                bool isLoopPhase = string.Equals(ev.phase, "ACT_L", StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(ev.phase, "ACT_OL", StringComparison.OrdinalIgnoreCase);
                if (isLoopPhase && string.Equals(ev.efpPath, efpPath, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Case-insensitive substring test; path must be non-null, which callers ensure by checking
        /// efpPath first.
        /// </summary>
        static bool ContainsAnyMarker(string path, string[] markers)
        {
            for (int i = 0; i < markers.Length; i++)
                if (path.IndexOf(markers[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// Works in two passes. The first fades effects named by this phase's killIds, so old
        /// effects begin fading before new ones appear. The second plays each event's start sound
        /// and spawns its effect. It returns how many effect objects were created, and tracks them
        /// only when trackAsCast is set.
        /// </summary>
        private int SpawnPhaseEvents(RensarenWorldManager wm, RensarenSkillDef sk, string phase, Color fxCol, float durSec, bool loop, bool trackAsCast,
            Transform customRoot = null, Vector3? customWorldPos = null, bool skipIfSameAsBuffLoop = false, string alreadyPlayedSfx = null, bool casterFollowOnly = false)
        {
            if (sk?.effectEvents == null) return 0;

            foreach (var ev in sk.effectEvents)
            {
                // fadeOutMs above 30 is turned into seconds, otherwise 0.18 s is used. Example:
                // 250 gives 0.25 and 20 gives 0.18.
                if (ev != null && ev.killId > 0 && string.Equals(ev.phase, phase, StringComparison.OrdinalIgnoreCase))
                    FadeOutCastEfxsById(ev.killId, ev.fadeOutMs > 30 ? ev.fadeOutMs / 1000f : 0.18f);
            }

            int spawned = 0;
            foreach (var ev in sk.effectEvents)
            {
                if (ev == null || !string.Equals(ev.phase, phase, StringComparison.OrdinalIgnoreCase)) continue;

                // Sound plays before the efpPath check, so sound-only events still play. A match
                // with alreadyPlayedSfx on the full path or on the file name alone (for example
                // "a/b/hit.wav" against "hit.wav") suppresses it.
                if (!string.IsNullOrEmpty(ev.sndBegin))
                {
                    bool sfxAlreadyPlayed = !string.IsNullOrEmpty(alreadyPlayedSfx) &&
                        (string.Equals(ev.sndBegin, alreadyPlayedSfx, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(Path.GetFileName(ev.sndBegin), Path.GetFileName(alreadyPlayedSfx), StringComparison.OrdinalIgnoreCase));
                    if (!sfxAlreadyPlayed)
                        RensarenAudioManager.Instance?.PlaySfx(ev.sndBegin, 0.9f);
                }

                if (string.IsNullOrEmpty(ev.efpPath)) continue;
                bool isFollowOrLoop = string.Equals(ev.actType, "AT_ONE_FOLLOW", StringComparison.OrdinalIgnoreCase) ||
                                      string.Equals(ev.actType, "AT_LOOP", StringComparison.OrdinalIgnoreCase);
                // With casterFollowOnly set, only AT_ONE_FOLLOW and AT_LOOP events spawn.
                if (casterFollowOnly && !isFollowOrLoop) continue;
                if (skipIfSameAsBuffLoop && HasLoopEventWithPath(sk, ev.efpPath)) continue;

                bool isOneFollow = string.Equals(ev.actType, "AT_ONE_FOLLOW", StringComparison.OrdinalIgnoreCase);
                bool waitFollow = string.Equals(phase, "WAIT", StringComparison.OrdinalIgnoreCase) && isOneFollow;
                bool readyFollow = string.Equals(phase, "READY", StringComparison.OrdinalIgnoreCase) && isOneFollow;
                bool isShotPhase = string.Equals(phase, "SHOT", StringComparison.OrdinalIgnoreCase);
                bool oneShotEfx = (isShotPhase || string.Equals(phase, "ACT_S", StringComparison.OrdinalIgnoreCase)) &&
                                  ContainsAnyMarker(ev.efpPath, OneShotEfxMarkers);
                // AT_ONE_FOLLOW events in WAIT or READY never loop, whatever the loop argument
                // says.
                bool doLoop = waitFollow || readyFollow ? false : loop;

                float life;
                // Life choice. In SHOT, a foot marker with optLifeMs 300 gives max(0.45, 0.3) =
                // 0.45 and 800 gives 0.8 even when durSec is larger. Otherwise optLifeMs above 120
                // gives max(durSec, opt), and anything else gives durSec.
                if (isShotPhase && ContainsAnyMarker(ev.efpPath, FootCastEfxMarkers) && ev.optLifeMs >= 200)
                    life = Mathf.Max(0.45f, ev.optLifeMs / 1000f);
                else if (ev.optLifeMs > 120)
                    life = Mathf.Max(durSec, ev.optLifeMs / 1000f);
                else
                    life = durSec;

                // A WAIT follow adds 0.55 s with a 2.65 s floor: life 1.0 gives 2.65 and 3.0 gives
                // 3.55. A READY follow has a 1.55 s floor. Only non-follow one-shot markers drop
                // to 0.
                if (waitFollow)
                    life = Mathf.Max(life + 0.55f, 2.65f);
                else if (readyFollow)
                    life = Mathf.Max(life, 1.55f);
                else if (oneShotEfx)
                    life = 0f;

                // Spawning may return null; only objects actually created are counted and tracked.
                var go = RensarenEfpRuntime.SpawnSkillEffectEvent(wm, ev, fxCol, life, doLoop, customRoot, customWorldPos);
                if (go != null)
                {
                    spawned++;
                    if (trackAsCast)
                        TrackCastEfx(ev.effId, go);
                }
            }
            return spawned;
        }

        public bool IsCasting => _isCasting;
        public float CastProgress { get; private set; }

        /// <summary>
        /// Expired entries stay in the table and just give 0 here.
        /// </summary>
        public float GetCooldownRemaining(RensarenSkillDef sk)
        {
            if (sk == null) return 0f;
            if (_cooldownEndByGroup.TryGetValue(sk.groupId, out float end))
                return Mathf.Max(0f, end - Time.time);
            return 0f;
        }

        /// <summary>
        /// Returns false when no entry exists or 0.001 s or less remains. If the stored duration is
        /// missing or 0.01 s or less, the total falls back to max(remaining, effective cooldown),
        /// for example remaining 0.7 and effective 0.5 gives 0.7, so remaining never exceeds total.
        /// </summary>
        public bool TryGetSkillCooldown(RensarenSkillDef sk, out float remaining, out float total)
        {
            remaining = 0f;
            total = 0f;
            if (sk == null) return false;
            if (_cooldownEndByGroup.TryGetValue(sk.groupId, out float end))
            {
                remaining = Mathf.Max(0f, end - Time.time);
                if (remaining > 0.001f)
                {
                    if (!_cooldownDurByGroup.TryGetValue(sk.groupId, out total) || total <= 0.01f)
                        total = Mathf.Max(remaining, GetEffectiveCooldownSec(sk));
                    return true;
                }
            }
            return false;
        }

        /// <summary>True khi skill không yêu cầu vũ khí, hoặc vũ khí hiện tại khớp req_item_mastery.</summary>
        public bool IsWeaponValidForSkill(RensarenSkillDef sk)
        {
            return ValidateWeaponAndShield(sk, out _);
        }

        /// <summary>
        /// Checks a given item instead of the equipped weapon; an id of 0 or less falls back to the
        /// equipped check. The shield rule is checked before the reqWeapon1 == 255 shortcut, so a
        /// skill that needs a shield needs it even when that shortcut applies. With a shield
        /// required, the override item must also pass IsOneHandWeaponType.
        /// </summary>
        public bool IsWeaponValidForSkillWithWeapon(RensarenSkillDef sk, int weaponIdOverride)
        {
            if (sk == null) return false;
            if (weaponIdOverride <= 0)
                return ValidateWeaponAndShield(sk, out _);
            var c = RensarenWorldManager.Instance?.Stats?.CharData;
            if (c == null) return false;
            var overrideWeapon = RensarenWorldDatabase.Instance?.GetItem(weaponIdOverride);
            if (overrideWeapon == null) return false;
            if (sk.reqShield)
            {
                var mainIsOneHand = RensarenWorldManager.IsOneHandWeaponType(overrideWeapon.typeId4);
                var shield = RensarenWorldDatabase.Instance?.GetItem(c.shieldId);
                if (!mainIsOneHand || shield == null) return false;
            }
            if (sk.reqWeapon1 == 255) return true;
            int tid = overrideWeapon.typeId4;
            return tid == sk.reqWeapon1 || tid == sk.reqWeapon2;
        }

        /// <summary>
        /// Fills errMsg with user-facing text when it fails; a null skill fails with an empty
        /// message. No equipped weapon gives tid 0, which passes only if a requirement field equals
        /// 0.
        /// </summary>
        public bool ValidateWeaponAndShield(RensarenSkillDef sk, out string errMsg)
        {
            errMsg = "";
            if (sk == null) return false;
            var c = RensarenWorldManager.Instance?.Stats?.CharData;
            if (c == null)
            {
                errMsg = "Nhân vật chưa sẵn sàng.";
                return false;
            }
            if (sk.reqShield)
            {
                var shield = RensarenWorldDatabase.Instance.GetItem(c.shieldId);
                if (shield == null)
                {
                    errMsg = "Cần trang bị Khiên để sử dụng " + sk.name + ".";
                    return false;
                }
            }
            if (sk.reqWeapon1 == 255) return true;
            var wc = RensarenWorldDatabase.Instance.GetItem(c.weaponId);
            int tid = wc != null ? wc.typeId4 : 0;
            if (tid == sk.reqWeapon1 || tid == sk.reqWeapon2) return true;
            errMsg = "Cần trang bị " + DescribeReqWeaponVi(sk.reqWeapon1, sk.reqWeapon2) + " để sử dụng " + sk.name + ".";
            return false;
        }

        /// <summary>
        /// Unknown type ids map to empty names and are dropped. Two different known names are
        /// joined with "/", a pair like (2, 2) gives one name, and two unknown ids give a generic
        /// phrase.
        /// </summary>
        static string DescribeReqWeaponVi(int w1, int w2)
        {
            string Name(int t) =>
                t switch
                {
                    2 => "Kiếm", 3 => "Đao", 4 => "Thương", 5 => "Đại đao", 6 => "Cung",
                    7 => "Kiếm 1 tay", 8 => "Đại kiếm 2 tay", 9 => "Song rìu", 10 => "Trượng Thuật Sĩ",
                    11 => "Quyền trượng 2 tay", 12 => "Nỏ", 13 => "Đoản đao", 14 => "Đàn Hạc", 15 => "Trượng Mục Sư", _ => ""
                };
            string a = Name(w1), b = Name(w2);
            if (!string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(b) && a != b) return a + "/" + b;
            if (!string.IsNullOrEmpty(a)) return a;
            if (!string.IsNullOrEmpty(b)) return b;
            return "vũ khí phù hợp";
        }

        /// <summary>
        /// Raises the item's range to a floor set by type, and some types also add a stat bonus.
        /// Example: a type-6 item with range 150 and BonusRange 20 gives 180 + 20 = 200. A null
        /// weapon gives 16, and the default case keeps the item range only if it is above 3.
        /// </summary>
        public static float GetEffectiveWeaponRange(RensarenGameItemDef weap)
        {
            if (weap == null) return 16f;
            switch (weap.typeId4)
            {
                case 6: // Cung
                    return Mathf.Max(weap.range, 180f) + (RensarenWorldManager.Instance?.Stats?.BonusRange ?? 0);
                case 12: // Nỏ (Cung Thủ đánh thường)
                    return Mathf.Max(weap.range, 180f);
                case 11: // Quyền trượng 2 tay (Thuật Sĩ/Mục Sư)
                    return Mathf.Max(weap.range, 150f) + (RensarenWorldManager.Instance?.Stats?.WizardRangeBonus ?? 0);
                case 10: // Trượng Thuật Sĩ (Đánh thường / Skill Gọi Sấm / Trừ Tà)
                case 14: // Đàn Hạc (Wavy bard)
                case 15: // Trượng Mục Sư (Elec)
                    return Mathf.Max(weap.range, 150f);
                case 4:  // Thương 1 tay
                case 5:  // Đại đao
                    return Mathf.Max(weap.range, 26f);
                case 8:  // Kiếm 2 tay
                    return Mathf.Max(weap.range, 26f);
                case 2:  // Kiếm 1 tay
                case 3:  // Đao
                case 7:  // Kiếm 1 tay server
                case 9:  // Song rìu
                    return Mathf.Max(weap.range, 20f);
                case 13: // Đoản đao
                    return Mathf.Max(weap.range, 16f);
                default:
                    return weap.range > 3f ? weap.range : 16f;
            }
        }

        /// <summary>
        /// Maps a weapon type to a basic attack skill code; unknown types, and codes missing from
        /// the database, fall back to SKILL_PUNCH_01. It returns null if the database instance is
        /// absent or the punch skill is missing.
        /// </summary>
        public static RensarenSkillDef ResolveBasicAttackSkill(int tid4)
        {
            string[] codes = tid4 == 2 || tid4 == 3 ? new[] { "SKILL_CH_SWORD_BASE_01" }
                : tid4 == 4 || tid4 == 5 ? new[] { "SKILL_CH_SPEAR_BASE_01" }
                : tid4 == 6 ? new[] { "SKILL_CH_BOW_BASE_01" } // Cung
                : tid4 == 7 ? new[] { "SKILL_EU_SWORD_BASE_01" } // Kiếm 1 tay
                : tid4 == 8 ? new[] { "SKILL_EU_TSWORD_BASE_01" } // Kiếm 2 tay
                : tid4 == 9 ? new[] { "SKILL_EU_AXE_BASE_01" } // Song rìu
                : tid4 == 10 ? new[] { "SKILL_EU_WAND_WARLOCK_BASE_01" } // Trượng Thuật Sĩ
                : tid4 == 11 ? new[] { "SKILL_EU_STAFF_BASE_01" } // Quyền trượng 2 tay (Thuật Sĩ/Mục Sư)
                : tid4 == 12 ? new[] { "SKILL_EU_CROSSBOW_BASE_01" } // Nỏ
                : tid4 == 13 ? new[] { "SKILL_EU_DAGGER_BASE_01" } // Đoản đao
                : tid4 == 14 ? new[] { "SKILL_EU_HARP_BASE_01" } // Đàn Hạc
                : tid4 == 15 ? new[] { "SKILL_EU_WAND_CLERIC_BASE_01" } // Trượng Mục Sư
                : new[] { "SKILL_PUNCH_01" };
            string targetCode = codes[0];
            var sk = RensarenWorldDatabase.Instance?.GetSkillByCode(targetCode);
            if (sk == null)
            {
                if (RensarenWorldDatabase.Instance == null) return null;
                sk = RensarenWorldDatabase.Instance.GetSkillByCode("SKILL_PUNCH_01");
            }
            return sk;
        }

        /// <summary>
        /// Type 8 always gets a fixed chain. Otherwise vfxKind must start with "base_combo:"
        /// followed by comma-separated ids; for example "base_combo: 3, x, 7,-1" gives [3, 7]
        /// because entries that don't parse and ids of 0 or less are dropped. An empty result falls
        /// back to DefaultComboAids.
        /// </summary>
        static int[] ParseBaseComboAids(RensarenSkillDef baseSk, int tid4)
        {
            // Nếu là Kiếm 2 tay (tid4 == 8) thì ép chuỗi đánh thường là 2, 5, 16
            if (tid4 == 8) return new int[] { 2, 5, 16 };

            if (baseSk == null || string.IsNullOrEmpty(baseSk.vfxKind) ||
                !baseSk.vfxKind.StartsWith("base_combo:", StringComparison.OrdinalIgnoreCase))
                return DefaultComboAids;
            var parts = baseSk.vfxKind.Substring("base_combo:".Length).Split(',');
            var list = new List<int>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
                if (int.TryParse(parts[i].Trim(), out int aid) && aid > 0) list.Add(aid);
            return list.Count > 0 ? list.ToArray() : DefaultComboAids;
        }

        /// <summary>
        /// Returns true both when an attack starts and when the player only begins walking toward
        /// the target. On arrival the approach callback calls this method again, which runs every
        /// check anew.
        /// </summary>
        public bool TryNormalAttack(RensarenMonsterAI target)
        {
            // Rejects dead or missing targets, attacks during a cast, and attacks before the
            // previous attack's cooldown has ended.
            if (target == null || target.IsDead || _isCasting || Time.time < _normalAtkCooldownEnd) return false;

            var wm = RensarenWorldManager.Instance;
            if (wm == null || wm.Stats.IsDead || wm.PlayerCtrl == null) return false;
            if (wm.Stats.IsHardControlled) return false;
            
            // The blocking checks show a toast and return false, with no change to combat state.
            if (wm.IsReviveUntouchable)
            {
                wm.Hud?.ShowToast($"Bất khả xâm phạm - Không thể tấn công hoặc bị tấn công trong 5 giây! (Còn {Mathf.CeilToInt(wm.ReviveUntouchableRemaining)} giây)", true);
                return false;
            }

            if (wm.IsJobSuitActivationLocked)
            {
                wm.Hud?.ShowToast($"Không thể tấn công trong 10 giây kể từ lúc mang trang bị nghề nghiệp vào! (Còn {Mathf.CeilToInt(wm.JobSuitActivationLockRemaining)} giây)", true);
                return false;
            }

            if (wm.IsInSafeZoneNow)
            {
                wm.Hud?.ShowToast("Không thể tấn công trong khu vực an toàn!", true);
                return false;
            }

            // Runs only after all gates pass: the player stands up and any return-to-town scroll
            // cast is cancelled.
            wm.Stats.IsSitting = false;
            wm.CancelReturnCast("Chiến đấu đã hủy cuộn giấy về thành.");

            var c = wm.Stats.CharData;
            var weap = RensarenWorldDatabase.Instance.GetItem(c.weaponId);
            int tid4 = weap != null ? weap.typeId4 : 0;

            var baseSk = ResolveBasicAttackSkill(tid4);
            float effRange = GetEffectiveWeaponRange(weap);

            var toT = target.transform.position - wm.PlayerCtrl.transform.position;
            // Distance is horizontal only, with 4 units of slack. With range 20, a target 23 away
            // is hit, while at 25 the player approaches to max(6, 17) = 17.
            if (Mathf.Sqrt(toT.x * toT.x + toT.z * toT.z) > effRange + 4f)
            {
                wm.PlayerCtrl.ApproachTarget(target, Mathf.Max(6f, effRange - 3f), () => TryNormalAttack(target));
                return true;
            }

            wm.PlayerCtrl.CancelMovement();
            wm.PlayerCtrl.FaceTowards(target.transform.position);



            // Removes every buff whose skill subKind is "stealth" and recalculates stats only if
            // one was removed; the flag goes on to the attack coroutine.
            bool bkStealthStripped = wm.Stats.ActiveBuffs.RemoveAll(b =>
                string.Equals(RensarenWorldDatabase.Instance?.GetSkill(b.skillId)?.subKind, "stealth",
                    StringComparison.OrdinalIgnoreCase)) > 0;
            if (bkStealthStripped)
            {
                RensarenEfpRuntime.ClearStealthVisual(wm);
                wm.Stats.Recalculate();
            }

            // Only the first imbue buff found is passed to the attack.
            RensarenSkillDef imbueSk = null;
            foreach (var b in wm.Stats.ActiveBuffs)
            {
                if (b.isImbue) { imbueSk = RensarenWorldDatabase.Instance.GetSkill(b.skillId); break; }
            }

            // Cooldown source order is cooldownMs, then durMs, then 1200 ms. A type-6 weapon below
            // 1200 ms is raised to 1240 ms.
            int normalCdMs = baseSk != null && baseSk.cooldownMs > 0 ? baseSk.cooldownMs :
                             (baseSk != null && baseSk.durMs > 0 ? baseSk.durMs : 1200);
            if (tid4 == 6 && normalCdMs < 1200) normalCdMs = 1240;

            // Cast time uses castMs, then durMs, then the cooldown just chosen.
            int normalCastMs = baseSk != null && baseSk.castMs > 0 ? baseSk.castMs :
                               (baseSk != null && baseSk.durMs > 0 ? baseSk.durMs : normalCdMs);

            float berserkAtkMult = wm.Stats.IsBerserkActive ? 0.8f : 1.0f;
            float statusPenalty = (wm.Stats.HasBadStatus("frostbite") || wm.Stats.HasBadStatus("dull")) ? 1.25f : 1.0f;
            
            // Example: 1000 ms with berserk (0.8) and frostbite (1.25) gives 1.0 s, clamped to
            // 0.55–2.35. Duration is capped at 72% of the cooldown, so castMs 900 gives min(0.9,
            // 0.72) = 0.72 s. The 0.28 floor always stays below that cap.
            float normalAtkCdSec = Mathf.Clamp((normalCdMs / 1000f) * berserkAtkMult * statusPenalty, 0.55f, 2.35f);
            float normalAtkDurSec = Mathf.Clamp((normalCastMs / 1000f) * berserkAtkMult * statusPenalty, 0.28f, normalAtkCdSec * 0.72f);
            _normalAtkCooldownEnd = Time.time + normalAtkCdSec;
            // Keeps the stance at least 2.5 s past the cooldown and never under 4.5 s.
            TouchCombatStance(Mathf.Max(4.5f, normalAtkCdSec + 2.5f));

            // Cancels first because it clears _normalAtkTarget; the new target is stored only
            // afterward.
            CancelNormalAttackRoutine();
            _normalAtkTarget = target;
            _normalAtkCo = StartCoroutine(CoExecuteNormalAttack(wm, target, weap, tid4, baseSk, imbueSk, bkStealthStripped, normalAtkDurSec, normalAtkCdSec));
            return true;
        }
    }
}

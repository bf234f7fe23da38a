/*
 * Tracks one monster's stats, spawn grade, debuff effects and textures, and sets up humanoid job
 * NPCs and mounted riders. The grade comes from SpawnGrade or Def.rarity through a fixed priority
 * chain, so at most one grade property is true at a time. ApplyGradeStatsAndScale turns that grade
 * into HP, attack, defence and size multipliers, resets HP to full, then picks variant textures,
 * refreshes the name plate and rebuilds the boss ground aura, in that order. The debuff properties
 * read the single status effect and the per-key debuff timers and magnitudes, and turn them into
 * damage, defence and miss multipliers that combat code can query at any time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using RENSAREN.Core;

namespace RENSAREN.World {
    [DefaultExecutionOrder(80)]
    public partial class RensarenMonsterAI : MonoBehaviour {
        public RensarenMobDef Def { get; private set; }
        public RensarenMonsterState AiState { get; private set; }
        public int CurrentHp { get; private set; }
        public int EffectiveMaxHp { get; private set; }
        public int EffectiveMinAtk { get; private set; }
        public int EffectiveMaxAtk { get; private set; }
        public int EffectivePhyDef { get; private set; }
        public int EffectiveMagDef { get; private set; }
        /// <summary>
        /// Grade code compared together with Def.rarity by every grade property (3, 20, 4, 17, 8,
        /// 6, 16, 1); 0 matches none of them, so the grade then depends on Def.rarity alone.
        /// </summary>
        public int SpawnGrade { get; private set; } = 0;
        public float NextRespawnTime { get; private set; }
        /// <summary>
        /// Returns 0 while the mob is alive; once dead it counts down to NextRespawnTime and is
        /// clamped at 0, e.g. NextRespawnTime 105 at Time.time 100 gives 5, and at 107 gives 0
        /// rather than -2.
        /// </summary>
        public float RemainingRespawnSec {
            get {
                if (!IsDead) {
                    return 0f;
                }
                return Mathf.Max(0f, NextRespawnTime - Time.time);
            }
        }
        public bool IsDead { get; private set; }
        private int _initialSpawnGrade = -1;
        private bool _isReturning;
        private float _socialLinkCooldownAt;
        private Vector3 _homePos;
        private List<Vector3> _altHomePositions;
        private int _altSpawnIdx;
        private Vector3 _patrolTarget;
        private float _stateTimer;
        private float _atkCooldown;
        private float[] _skillReadyAt;
        private int _skillCycleIdx;
        private Animation _anim;
        private RensarenModelMetadata _meta;
        private Transform _chaseTarget;

        // ── Name plate ──
        private RectTransform _plateRt;
        private Text _gradeTagLabel;
        private RectTransform _nameRowRt;
        private Image _partyBadgeImg;
        private Image _gradeBadgeImg;
        private Text _nameLabel;
        private GameObject _hpBgGo;
        private RectTransform _hpBgRt;
        private Outline _hpBgOutline;
        private Image _hpFill;
        private GameObject _gradeAuraGo;

        // ── Status / damage over time ──
        private float _statusTimer;
        private float _dotTimer;
        private int _statusDotDmg;

        /// <summary>True khi đang chạy Returning (path về home).</summary>
        public bool IsReturning { get { return _isReturning; } }
        /// <summary>
        /// Maps AiState to a fixed Vietnamese display label; any state not listed falls through to
        /// the default label.
        /// </summary>
        public string StateNameVi {
            get {
                switch (AiState) {
                    case RensarenMonsterState.Patrol:     return "Tuần tra";
                    case RensarenMonsterState.Chase:      return "Truy đuổi";
                    case RensarenMonsterState.Attack:     return "Chiến đấu";
                    case RensarenMonsterState.Returning:  return "Quay về bãi";
                    case RensarenMonsterState.Controlled: return "Bị khống chế";
                    case RensarenMonsterState.Dead:       return "Đã tiêu diệt";
                    case RensarenMonsterState.Respawning: return "Chờ hồi sinh";
                    default:                          return "Đứng yên";
                }
            }
        }
        public bool IsBossSummon { get; set; } = false;
        public int JobNpcRole { get; set; } = 0;
        public int JobStarTier { get; set; } = 0;
        /// <summary>
        /// Only role 5 counts as allied; roles 1, 2 and 3 get their own labels in
        /// TargetGradeLabelVi but are not allied here.
        /// </summary>
        public bool IsAlliedJobNpc { get { return JobNpcRole == 5; } }

        // Humanoid weapon attachment for special job NPCs
        private RensarenCharacterAssembler _humanoidAsm;
        private int _humanoidWeaponId = 0;
        private float _humanoidAnimLockUntil = 0f;
        private int _humanoidComboIdx = 0;
        private float _humanoidMoveSpeed = 3f;
        private float _jobNpcSpawnTime = 0f;
        private GameObject _jobImbueLoopGo = null;

        /// <summary>
        /// Must be called after the NPC is placed, because it samples ground at the current
        /// position and seeds _lastSafeMobPos from the final position.
        /// </summary>
        public void SetHumanoidAssembler(RensarenCharacterAssembler asm, int weaponId, GameObject imbueLoopGo = null, float maxLifeSec = 140f) {
            _humanoidAsm = asm;
            _humanoidWeaponId = weaponId;
            _jobImbueLoopGo = imbueLoopGo;
            _jobNpcSpawnTime = Time.time;
            // The lifetime has a 45 s floor, so a requested 30 s becomes 45 s while the 140 s
            // default passes through unchanged.
            _jobNpcMaxLifeSec = Mathf.Max(45f, maxLifeSec);
            float groundY;
            if (RensarenWorldManager.TrySampleEntityWalkableGroundY(transform.position, transform.position.y, out groundY, 18f, 32f)) {
                // Lifts only when the ground is more than 0.4 above the NPC and at most 18 above
                // it, and never moves it down: at y 10, ground 15 lifts to 15, ground 10.3 is
                // ignored as noise, and ground 30 (20 higher) is ignored.
                if (groundY > transform.position.y + 0.4f && (groundY - transform.position.y) <= 18f) {
                    Vector3 lifted = transform.position;
                    lifted.y = groundY;
                    transform.position = lifted;
                }
            }
            _lastSafeMobPos = transform.position;
        }

        private RensarenMonsterAI _allyCombatMob;
        private float _kdEnterTimer;
        private Transform _lastAttacker;
        private int _bossAttackCount;
        private int _bossSummonWaveIdx;
        private float _bossRegenAccum;
        private Animation _riderAnim;
        private RensarenModelMetadata _riderMeta;

        /// <summary>
        /// True only with a loaded Def whose walk and run speeds are both at or below 0.05; with no
        /// Def it is false.
        /// </summary>
        public bool IsStationary {
            get { return Def != null && Def.walkSpeed <= 0.05f && Def.runSpeed <= 0.05f; }
        }

        /// <summary>
        /// The stored defence multiplier applies only while Time.time is before _mobDefBuffUntil;
        /// after that the property falls back to 1.
        /// </summary>
        public float ActiveDefBuffMult { get { return Time.time < _mobDefBuffUntil ? _mobDefBuffMult : 1f; } }

        /// <summary>Carry a humanoid rider on the mount.</summary>
        public void SetMountedRider(GameObject riderGo) {
            if (riderGo == null) return;
            // The rider gets the same clarity pass and graphics enhancer as the mob, reusing an
            // existing enhancer instead of adding a second one.
            EnhanceMobModelClarity(riderGo);
            RensarenMobGraphicsEnhancer gfx = riderGo.GetComponent<RensarenMobGraphicsEnhancer>();
            if (gfx == null) gfx = riderGo.AddComponent<RensarenMobGraphicsEnhancer>();
            // Uses Def.code as the key, or the rider's object name when there is no Def or code,
            // and offsets the rider's breath phase by 0.8 from the mob's own.
            gfx.Initialize(Def?.code ?? riderGo.name, IsUniqueBoss, false, _mobBreathPhase + 0.8f, 18f, true);
            _riderMeta = riderGo.GetComponent<RensarenModelMetadata>();
            _riderAnim = riderGo.GetComponent<Animation>();
            // An Animation component is added when the rider has none, so _riderAnim is never null
            // after this point.
            if (_riderAnim == null) _riderAnim = riderGo.AddComponent<Animation>();
            _riderAnim.cullingType = AnimationCullingType.BasedOnRenderers;
            if (_riderMeta != null && _riderMeta.clips != null) {
                foreach (var clip in _riderMeta.clips) {
                    // Clips from the rider's metadata are added only when no clip of that name is
                    // already present, so calling this twice adds no duplicates.
                    if (clip != null && _riderAnim.GetClip(clip.name) == null) _riderAnim.AddClip(clip, clip.name);
                }
            }
            // Marks the status property block for reapplication.
            _mobStatusMpbDirty = true;
        }
        /// <summary>
        /// True while the mob either has a chase target or remembers a last attacker.
        /// </summary>
        public bool IsEngaged {
            get { return _chaseTarget != null || _lastAttacker != null; }
        }

        private bool _appliedVisualGroundLift = false;
        private float _visualGroundLiftApplied = 0f;
        private Vector3 _lastSafeMobPos = Vector3.zero;
        private bool _checkedInitialGroundLift = false;

        private Vector3 _chaseProgressPos = Vector3.zero;
        private float _chaseProgressCheckAt = 0f;
        private float _chaseStuckTime = 0f;
        private float _chaseBypassUntil = 0f;

        // ── Visual FX + ground clamp state ──
        private float _mobHitFlashTimer;
        private MaterialPropertyBlock _mobStatusMpb;
        private bool _mobStatusMpbDirty;
        private float _mobAnimLockUntil;
        private float _mobMoveSpeed = 1f;
        private float _mobBreathPhase;

        private RensarenMobGraphicsEnhancer _gfxEnhancer;

        private bool _appliedAuthenticChampTex = false;
        // Variant swaps chosen by this component, keyed by renderer.
        private Dictionary<Renderer, Texture2D> _activeVariantTexByRenderer;

        // ── Timed buff state ──
        private float _mobAtkBuffUntil;
        private float _mobDefBuffUntil;
        private float _mobSpdBuffUntil;
        private bool _animFrozen = false;

        public string ActiveStatusEffect { get { return _statusTimer > 0f ? _statusEffect : ""; } }
        public float ActiveStatusRemainingSec { get { return _statusTimer > 0f ? _statusTimer : 0f; } }
        /// <summary>All currently active debuff buffer entries (key→seconds remaining).</summary>
        public IReadOnlyDictionary<string, float> ActiveDebuffTimers { get { return _debuffTimers; } }
        /// <summary>0 = expired, 1 = freshly applied.</summary>
        public float GetDebuffFill01(string key) {
            // A null or empty key always reports 0.
            if (string.IsNullOrEmpty(key)) return 0f;
            // The single status effect is checked first with a case-insensitive name match, and
            // its fill uses _statusMaxDuration with a 0.1 floor to avoid dividing by zero.
            if (string.Equals(_statusEffect, key, StringComparison.OrdinalIgnoreCase) && _statusTimer > 0f) {
                return Mathf.Clamp01(_statusTimer / Mathf.Max(0.1f, _statusMaxDuration));
            }
            float t;
            if (_debuffTimers.TryGetValue(key, out t) && t > 0f) {
                float max;
                // When no maximum was recorded, or it is 0.1 or less, the remaining time stands in
                // as its own maximum, so the fill reads 1; with 3 s left of a 6 s debuff it reads
                // 0.5.
                if (!_debuffMaxTimers.TryGetValue(key, out max) || max <= 0.1f) max = t;
                return Mathf.Clamp01(t / max);
            }
            return 0f;
        }

        // ── Boss identification ──
        public bool IsTigerGirlBoss { get { return Def != null && (Def.code ?? "").IndexOf("TIGERWOMAN", StringComparison.OrdinalIgnoreCase) >= 0; } }
        /// <summary>
        /// Each boss check is a case-insensitive substring test on Def.code, with a null code
        /// treated as empty, so one code can satisfy more than one check.
        /// </summary>
        public bool IsKerberosBoss { get { return Def != null && (Def.code ?? "").IndexOf("KERBEROS", StringComparison.OrdinalIgnoreCase) >= 0; } }
        public bool IsIvyBoss { get { return Def != null && (Def.code ?? "").IndexOf("_IVY", StringComparison.OrdinalIgnoreCase) >= 0; } }
        public bool IsUruchiBoss { get { return Def != null && (Def.code ?? "").IndexOf("URUCHI", StringComparison.OrdinalIgnoreCase) >= 0; } }
        public bool IsIsyutaruBoss { get { return Def != null && (Def.code ?? "").IndexOf("ISYUTARU", StringComparison.OrdinalIgnoreCase) >= 0; } }
        public bool IsBoneLordBoss { get { return Def != null && (Def.code ?? "").IndexOf("BONELORD", StringComparison.OrdinalIgnoreCase) >= 0; } }
        public bool IsTahometBoss {
            get {
                return Def != null
                    && ((Def.code ?? "").IndexOf("TAHOMET", StringComparison.OrdinalIgnoreCase) >= 0
                        || (Def.code ?? "").IndexOf("DEVILSAYTAN", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }
        /// <summary>
        /// True when any of the seven individual boss checks matches.
        /// </summary>
        public bool IsClassicSevenBoss {
            get { return IsTigerGirlBoss || IsKerberosBoss || IsIvyBoss || IsUruchiBoss || IsIsyutaruBoss || IsBoneLordBoss || IsTahometBoss; }
        }

        // ── Spawn grades ──
        public bool IsUniqueBoss {
            // Unique when rarity or SpawnGrade is 3, when the code marks Uruchi or Isyutaru, or
            // when the code contains UNIQUE; always false without a Def, unlike the lower grades.
            get {
                return Def != null
                    && (Def.rarity == 3 || SpawnGrade == 3 || IsUruchiBoss || IsIsyutaruBoss
                        || (Def.code ?? "").IndexOf("UNIQUE", StringComparison.OrdinalIgnoreCase) >= 0);
            }
        }
        /// <summary>
        /// Grade priority chain: each grade below excludes every grade above it, in the order
        /// unique, party giant (20), giant (4), party champion (17), sub-boss (8), elite (6), party
        /// (16), champion (1). For example, SpawnGrade 1 with Def.rarity 6 makes IsElite true and
        /// IsChampion false, because elite ranks higher.
        /// </summary>
        public bool IsPartyGiant {
            get { return !IsUniqueBoss && (SpawnGrade == 20 || (Def != null && Def.rarity == 20)); }
        }
        public bool IsGiant {
            get { return !IsUniqueBoss && !IsPartyGiant && (SpawnGrade == 4 || (Def != null && Def.rarity == 4)); }
        }
        public bool IsPartyChampion {
            get { return !IsUniqueBoss && !IsPartyGiant && !IsGiant && (SpawnGrade == 17 || (Def != null && Def.rarity == 17)); }
        }
        public bool IsSubBoss {
            get { return !IsUniqueBoss && !IsPartyGiant && !IsGiant && !IsPartyChampion && (SpawnGrade == 8 || (Def != null && Def.rarity == 8)); }
        }
        public bool IsElite {
            get { return !IsUniqueBoss && !IsPartyGiant && !IsGiant && !IsPartyChampion && !IsSubBoss && (SpawnGrade == 6 || (Def != null && Def.rarity == 6)); }
        }
        public bool IsParty {
            get { return !IsUniqueBoss && !IsPartyGiant && !IsGiant && !IsPartyChampion && !IsSubBoss && !IsElite && (SpawnGrade == 16 || (Def != null && Def.rarity == 16)); }
        }
        public bool IsChampion {
            get { return !IsUniqueBoss && !IsPartyGiant && !IsGiant && !IsPartyChampion && !IsSubBoss && !IsElite && !IsParty && (SpawnGrade == 1 || (Def != null && Def.rarity == 1)); }
        }
        /// <summary>
        /// True for any of the three party grades: party, party champion or party giant.
        /// </summary>
        public bool IsAnyPartyGrade {
            get { return IsParty || IsPartyChampion || IsPartyGiant; }
        }
        /// <summary>
        /// True for any grade except a plain mob.
        /// </summary>
        public bool IsSpecialGrade {
            get { return IsUniqueBoss || IsPartyGiant || IsGiant || IsPartyChampion || IsSubBoss || IsElite || IsParty || IsChampion; }
        }

        /// <summary>
        /// Follows the same priority order as the grade properties and falls back to the plain-mob
        /// label.
        /// </summary>
        public string GradeTitleVi {
            get {
                if (IsUniqueBoss)     return "Quái Đặc biệt";
                if (IsPartyGiant)     return "Khổng lồ nhóm";
                if (IsGiant)          return "Khổng lồ";
                if (IsPartyChampion)  return "Thủ lĩnh nhóm";
                if (IsSubBoss)        return "Á Thủ lĩnh";
                if (IsElite)          return "Tinh nhuệ";
                if (IsParty)          return "Quái nhóm";
                if (IsChampion)       return "Thủ lĩnh";
                return "Quái thường";
            }
        }
        public string TargetGradeLabelVi {
            get {
                // Job NPC roles override the grade label entirely: roles 1 and 2 share a label, 3
                // and 5 have their own, and any other positive role gets the last fixed label;
                // champion grade picks the leader variant of each.
                if (JobNpcRole > 0) {
                    if (JobNpcRole == 1 || JobNpcRole == 2) return IsChampion ? "Thủ Lĩnh Đạo Tặc" : "Đạo Tặc";
                    if (JobNpcRole == 3) return IsChampion ? "Đội Trưởng Bảo Tiêu" : "Bảo Tiêu";
                    if (JobNpcRole == 5) return IsChampion ? "Đội Trưởng Hộ Tống" : "Bảo Tiêu Hộ Tống";
                    return "Thương Nhân";
                }
                if (IsUniqueBoss)     return "Đặc biệt";
                if (IsPartyGiant)     return "Khổng lồ (Nhóm)";
                if (IsGiant)          return "Khổng lồ";
                if (IsPartyChampion)  return "Thủ lĩnh (Nhóm)";
                if (IsSubBoss)        return "Á Thủ lĩnh";
                if (IsElite)          return "Tinh nhuệ";
                if (IsParty)          return "Thường (Nhóm)";
                if (IsChampion)       return "Thủ lĩnh";
                return "Thường";
            }
        }
        /// <summary>
        /// Returns the unique label first, then the party-mode label for any party grade, else the
        /// solo label.
        /// </summary>
        public string ModeTitleVi {
            get {
                if (IsUniqueBoss) return "Độc nhất";
                if (IsAnyPartyGrade) return "Chế độ Nhóm";
                return "Đơn lẻ";
            }
        }
        public bool IsAggressiveEffective {
            get {
                // Unique bosses are never aggressive by this rule; party and giant grades at level
                // 6 or higher are aggressive even when Def.aggressive is false, so a
                // non-aggressive party mob of level 5 stays passive but one of level 6 attacks.
                return Def != null && !IsUniqueBoss
                    && (Def.aggressive || ((IsAnyPartyGrade || IsGiant) && Def.level >= 6));
            }
        }
        public bool IsSocialLinkEffective {
            // Party grades always link socially, whatever Def.socialLink says.
            get { return Def != null && (Def.socialLink || IsAnyPartyGrade); }
        }

        /// <summary>
        /// Unique bosses keep their defined attack (1×); the other grades scale from 1.2 for
        /// champion up to 1.65 for party giant.
        /// </summary>
        public float GetGradeAtkMultiplier() {
            if (IsUniqueBoss)     return 1f;
            if (IsPartyGiant)     return 1.65f;
            if (IsGiant)          return 1.45f;
            if (IsPartyChampion)  return 1.42f;
            if (IsSubBoss)        return 1.38f;
            if (IsElite)          return 1.32f;
            if (IsParty)          return 1.28f;
            if (IsChampion)       return 1.2f;
            return 1f;
        }

        private void ApplyGradeStatsAndScale() {
            if (Def == null) return;
            // Party champion is tested before giant here, which is harmless because the grade
            // properties never overlap.
            double hpMult = IsUniqueBoss ? 1d
                : IsPartyGiant ? 200d
                : IsPartyChampion ? 20d
                : IsGiant ? 20d
                : IsSubBoss ? 100d
                : IsParty ? 10d
                : IsElite ? 4d
                : IsChampion ? 2d
                : 1d;
            float atkMult = GetGradeAtkMultiplier();
            float defMult = IsUniqueBoss ? 1f
                : IsPartyGiant ? 1.32f
                : IsPartyChampion ? 1.24f
                : IsGiant ? 1.22f
                : IsSubBoss ? 1.22f
                : IsElite ? 1.18f
                : IsParty ? 1.15f
                : IsChampion ? 1.1f
                : 1f;
            // Unique bosses and job NPCs keep their defined size; giants of either kind triple,
            // and party champions share the champion size.
            float sizeMult = (IsUniqueBoss || JobNpcRole > 0) ? 1f
                : (IsGiant || IsPartyGiant) ? 3f
                : IsElite ? 1.7f
                : (IsChampion || IsPartyChampion) ? 1.5f
                : 1f;
            // Computed in double and clamped to 25..2e9 so the int cast cannot overflow: maxHp
            // 1500 on a party giant gives 300000, while 20,000,000 × 200 = 4e9 is cut to 2e9.
            double hp = Math.Round(Def.maxHp * hpMult);
            if (hp < 25d) hp = 25d;
            if (hp > 2e9) hp = 2e9;
            EffectiveMaxHp = (int)hp;
            // Minimum attack is at least 4 and maximum at least two above minimum; an elite with
            // base 10/10 gets 13 from the multiplier and then a maximum raised from 13 to 15.
            EffectiveMinAtk = Mathf.Max(4, Mathf.RoundToInt(Def.minAtk * atkMult));
            EffectiveMaxAtk = Mathf.Max(EffectiveMinAtk + 2, Mathf.RoundToInt(Def.maxAtk * atkMult));
            EffectivePhyDef = Mathf.Max(1, Mathf.RoundToInt(Def.phyDef * defMult));
            EffectiveMagDef = Mathf.Max(1, Mathf.RoundToInt(Def.magDef * defMult));
            // Resets HP to full, so calling this mid-fight also heals the mob.
            CurrentHp = EffectiveMaxHp;
            // A defined scale of 0.05 or less is treated as 1; Def.scale 1.2 on a giant gives 3.6.
            float scale = (Def.scale > 0.05f ? Def.scale : 1f) * sizeMult;
            transform.localScale = Vector3.one * scale;
            // Head height for the plate is only recomputed for models taller than 4, clamped to
            // 19..165; a model of height 20 at size 1.5 gives 35.5.
            if (_baseModelHeight > 4f) {
                _headLift = Mathf.Clamp(_baseModelHeight * sizeMult + 5.5f, 19f, 165f);
            }
            // Textures, plate and aura all read the grade just applied, so they follow the stat
            // changes.
            ApplyMonsterVariantTextures();
            RefreshPlateGradeVisuals();
            RefreshGradeGroundAura();
        }

        private void ApplyMonsterVariantTextures() {
            // Clears the previous choice first so a change of grade never leaves stale swaps
            // behind.
            if (_activeVariantTexByRenderer != null) _activeVariantTexByRenderer.Clear();
            _appliedAuthenticChampTex = false;
            if (Def == null) return;
            // Champion grades prefer their own swaps; everything else falls back
            // to the general variant swaps.
            bool useChampSwaps = (IsChampion || IsPartyChampion)
                && Def.champTexSwaps != null && Def.champTexSwaps.Length > 0;
            string[] sw = useChampSwaps
                ? Def.champTexSwaps
                : (Def.variantTexSwaps != null && Def.variantTexSwaps.Length > 0
                    ? Def.variantTexSwaps : null);
            // Even with no swaps, the overlay is refreshed so textures cleared above stop showing.
            if (sw == null || sw.Length == 0) {
                _mobStatusMpbDirty = true;
                UpdateMonsterStatusVisualOverlay(0f);
                return;
            }
            // Includes inactive renderers, so hidden parts also get their swap ready.
            Renderer[] rends = GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < rends.Length; r++) {
                Renderer rend = rends[r];
                if (rend == null) continue;
                Material mat = rend.sharedMaterial;
                // Materials without the base-map property cannot take a swapped texture and are
                // skipped.
                if (mat == null || !mat.HasProperty(PropBaseMap)) continue;
                string matKey = SanitizeMatKey(mat.name);
                Texture curTex = mat.GetTexture(PropBaseMap);
                string texKey = curTex != null ? SanitizeMatKey(curTex.name) : "";
                Texture2D tex = null;
                for (int i = 0; i < sw.Length; i++) {
                    string e = sw[i];
                    if (string.IsNullOrEmpty(e)) continue;
                    // Each entry is read as material key, texture key and resource path separated
                    // by '|'; entries with fewer than three parts are ignored.
                    string[] p = e.Split('|');
                    if (p.Length < 3) continue;
                    string mn = p[0], tn = p[1], ab = p[2];
                    // A material matches exactly or as a prefix followed by '_', so a material
                    // named Orc Body (Instance) sanitizes to orc_body_instance and matches the key
                    // orc_body; texture keys match exactly or as a suffix after '_'.
                    bool nameMatch = !string.IsNullOrEmpty(mn)
                        && (matKey == mn || matKey.StartsWith(mn + "_"));
                    bool texMatch = !string.IsNullOrEmpty(tn)
                        && (texKey == tn || texKey.EndsWith("_" + tn));
                    if (!(nameMatch || texMatch)) continue;
                    // The first matching entry whose texture actually loads wins; a match whose
                    // resource is missing lets later entries still be tried.
                    tex = LoadMobVariantTex(ab);
                    if (tex != null) break;
                }
                // Fallback: a single swap entry on a single-renderer model.
                // Skip when multiple renderers exist so we never smear one swap
                // across helmet + body.
                if (tex == null && sw.Length == 1 && rends.Length == 1) {
                    string[] p0 = sw[0].Split('|');
                    if (p0.Length >= 3) tex = LoadMobVariantTex(p0[2]);
                }
                if (tex != null) {
                    if (_activeVariantTexByRenderer == null)
                        _activeVariantTexByRenderer = new Dictionary<Renderer, Texture2D>(4);
                    // Swaps are stored per renderer and applied by the overlay update, not written
                    // into shared materials.
                    _activeVariantTexByRenderer[rend] = tex;
                    if (useChampSwaps) _appliedAuthenticChampTex = true;
                }
            }
            _mobStatusMpbDirty = true;
            UpdateMonsterStatusVisualOverlay(0f);
        }

        private void RefreshGradeGroundAura() {
            // Destroys any previous aura first, so repeated calls never stack auras and mobs that
            // are not unique bosses lose theirs.
            if (_gradeAuraGo != null) {
                Destroy(_gradeAuraGo);
                _gradeAuraGo = null;
            }
            if (!IsUniqueBoss) return;
            string code = (Def?.code ?? "").ToUpperInvariant();
            Color tint;
            // Tint groups are tested in order and the first substring hit wins; codes matching
            // none get the gold tint.
            if (code.Contains("ISYUTARU") || code.Contains("TIGERWOMAN") || code.Contains("SPIRITS")) {
                tint = new Color(0.36f, 0.88f, 1f, 0.9f);
            } else if (code.Contains("BONELORD") || code.Contains("TAHOMET") || code.Contains("DEVILSAYTAN")
                       || code.Contains("KERBEROS") || code.Contains("ANUBIS") || code.Contains("SETH")) {
                tint = new Color(0.95f, 0.3f, 0.22f, 0.9f);
            } else if (code.Contains("IVY") || code.Contains("SNAKE")) {
                tint = new Color(0.45f, 0.95f, 0.5f, 0.9f);
            } else {
                tint = new Color(1f, 0.8f, 0.24f, 0.9f);
            }
            // Radius is 1.65 × collisionRadius clamped to 34..120; a collision radius of 40 gives
            // 66 and 10 gives 34.
            float radius = Mathf.Clamp((Def != null ? Def.collisionRadius : 28f) * 1.65f, 34f, 120f);
            _gradeAuraGo = RensarenWorldManager.AttachBossGroundAura(transform, tint, radius);
        }

        /// <summary>
        /// Lowercases the name, keeps ASCII letters and digits, turns each run of other characters
        /// into one underscore, never starts with one and trims trailing ones; non-ASCII letters
        /// count as separators.
        /// </summary>
        private static string SanitizeMatKey(string s) {
            if (string.IsNullOrEmpty(s)) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            bool lastUnderscore = false;
            for (int i = 0; i < s.Length; i++) {
                char c = char.ToLowerInvariant(s[i]);
                bool isAlnum = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                if (isAlnum) { sb.Append(c); lastUnderscore = false; }
                else if (!lastUnderscore && sb.Length > 0) { sb.Append('_'); lastUnderscore = true; }
            }
            int end = sb.Length;
            while (end > 0 && sb[end - 1] == '_') end--;
            return sb.ToString(0, end);
        }

        private static Texture2D LoadMobVariantTex(string resPath) {
            Texture2D tex;
            if (string.IsNullOrEmpty(resPath)) return null;
            // The cache is static and shared by every monster; it also stores null results, so a
            // missing resource is looked up only once.
            if (_mobVariantTexCache.TryGetValue(resPath, out tex)) return tex;
            tex = Resources.Load<Texture2D>(resPath);
            _mobVariantTexCache[resPath] = tex;
            return tex;
        }

        public bool HasDebuff(string key) {
            float v;
            // The status effect matches case-insensitively; a buffer entry counts only while its
            // timer is above zero.
            return !string.IsNullOrEmpty(key)
                   && (string.Equals(ActiveStatusEffect, key, StringComparison.OrdinalIgnoreCase)
                       || (_debuffTimers.TryGetValue(key, out v) && v > 0f));
        }
        private int GetDebuffMag(string key, int fallback) {
            int v;
            // A stored magnitude is used only when positive; otherwise the caller's default
            // applies.
            return (_debuffMagnitudes.TryGetValue(key, out v) && v > 0) ? v : fallback;
        }

        /// <summary>
        /// Each penalty is zero without its debuff and uses the default magnitude when none was
        /// stored.
        /// </summary>
        public int DecayPhyDefPenalty { get { return HasDebuff("decay") ? (GetDebuffMag("decay", 152)) : 0; } }
        public int WeakenMagDefPenalty { get { return HasDebuff("weaken") ? (GetDebuffMag("weaken", 318)) : 0; } }
        /// <summary>
        /// Defence factor is 1 minus magnitude percent, clamped to 0.4..0.9: the default 35 gives
        /// 0.65, 5 gives 0.9 and 80 gives 0.4.
        /// </summary>
        public float DivisionDefMult { get { return HasDebuff("division") ? Mathf.Clamp((1f - GetDebuffMag("division", 35) * 0.01f), 0.4f, 0.9f) : 1f; } }
        public int ParryPenalty { get { return HasDebuff("parry_down") ? (GetDebuffMag("parry_down", 65)) : 0; } }
        public float ParryDamageBonusMult {
            get {
                int p = ParryPenalty;
                if (p <= 0) return 1f;
                // The bonus is magnitude × 0.0028 clamped to 0.08..0.28; the default 65 gives
                // 1.182.
                return 1f + Mathf.Clamp(p * 0.0028f, 0.08f, 0.28f);
            }
        }
        public int HitRatePenalty { get { return HasDebuff("blind") ? (GetDebuffMag("blind", 63)) : 0; } }
        public float PhyDamageTakenMult {
            get {
                // Division and decay multiply together and then with parry: default division
                // (1.35) and default decay (152/1200 ≈ 0.127, raised to 0.14) give about 1.539.
                float mult = HasDebuff("division") ? 1f + GetDebuffMag("division", 35) * 0.01f : 1f;
                if (HasDebuff("decay")) mult *= 1f + Mathf.Clamp(DecayPhyDefPenalty / 1200f, 0.14f, 0.45f);
                return mult * ParryDamageBonusMult;
            }
        }
        public float MagDamageTakenMult {
            get {
                float mult = HasDebuff("division") ? 1f + GetDebuffMag("division", 35) * 0.01f : 1f;
                // Default weaken adds 318/1600 ≈ 0.199, giving about 1.199 before division and
                // parry are applied.
                if (HasDebuff("weaken")) mult *= 1f + Mathf.Clamp(WeakenMagDefPenalty / 1600f, 0.16f, 0.5f);
                return mult * ParryDamageBonusMult;
            }
        }
        public float OutgoingDamageMult {
            get {
                // Impotent uses the same clamped factor as division, and shock multiplies it
                // further: default impotent with shock gives 0.65 × 0.8 = 0.52, before any active
                // attack buff.
                float mult = HasDebuff("impotent") ? Mathf.Clamp((1f - GetDebuffMag("impotent", 35) * 0.01f), 0.4f, 0.9f) : 1f;
                if (HasDebuff("shock")) mult *= 0.8f;
                if (Time.time < _mobAtkBuffUntil) mult *= _mobAtkBuffMult;
                return mult;
            }
        }
        public float ExtraMissChance {
            get {
                // Blind is checked first, so darkness is ignored while blind is active; default
                // blind gives 63 × 0.0052 ≈ 0.328, inside the 0.25..0.48 clamp.
                if (HasDebuff("blind")) return Mathf.Clamp(HitRatePenalty * 0.0052f, 0.25f, 0.48f);
                if (HasDebuff("darkness")) return 0.40f;
                return 0f;
            }
        }
    }
}

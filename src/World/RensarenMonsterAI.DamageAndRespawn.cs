/*
 * Handles the monster's side of combat, its per-frame visuals and its death and respawn cycle.
 * ApplyBossHitToPlayer sends a monster hit to the player; TakeDamage handles a hit on the monster:
 * it lowers HP, sets the chase target, starts a hit flash and fires boss summon waves. When HP
 * reaches zero, TakeDamage starts CoDieAndRespawn, which shows the corpse, hides the model for the
 * rest of the wait, then calls FinishRespawn to pick a position and reset state. TakeDamage and
 * UpdateMonsterStatusVisualOverlay share _mobHitFlashTimer and _mobStatusMpbDirty, so a hit forces
 * the renderers' property blocks to be rebuilt on the next overlay pass. LateUpdate keeps the
 * nameplate over the head.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.Outer;

namespace RENSAREN.World
{
    /// <summary>
    /// Runtime monster controller — drives .ban animations, patrols, aggros, and attacks on hit-frame only.
    /// </summary>
    public partial class RensarenMonsterAI : MonoBehaviour
    {
        /// <summary>
        /// Total respawn wait. CoDieAndRespawn raises it to at least 5 seconds and splits it into a
        /// corpse window and a hidden gap.
        /// </summary>
        public float RespawnSec { get; private set; } = 10f;

        /// <summary>Zone name where this mob spawned/anchored (e.g., "Konen", "Samarkand"). Set at spawn for unique bosses and job NPCs.</summary>
        public string SpawnZoneName { get; private set; } = "";

        /// <summary>
        /// Also the upper bound of the respawn scatter ring in FinishRespawn, which uses at least
        /// 28 even when this is smaller.
        /// </summary>
        private float _patrolRadius = 42f;
        /// <summary>Nameplate lift over the model head.</summary>
        private float _headLift = 21f;
        /// <summary>Estimated bind-pose height (Y), fed to the breath shader parameters.</summary>
        private float _baseModelHeight = 20f;
        /// <summary>
        /// Main status key. TakeDamage clears it when it is "sleep", and FinishRespawn resets it to
        /// empty.
        /// </summary>
        private string _statusEffect = "";
        private float _statusMaxDuration = 1f;
        /// <summary>Lifetime of allied job-imbue NPCs.</summary>
        private float _jobNpcMaxLifeSec = 140f;

        /// <summary>±1 — exploration &quot;steer&quot; when the straight approach line hits obstacles or steep terrain.</summary>
        private int _chaseSteerSign = 1;

        /// <summary>
        /// Status key last pushed to the renderers. When it changes, the overlay rebuilds its
        /// property blocks; otherwise it skips the work.
        /// </summary>
        private string _lastMobVisualStatus = "";
        /// <summary>
        /// Buff multipliers start at 1, the neutral value.
        /// </summary>
        private float _mobAtkBuffMult = 1f;
        private float _mobDefBuffMult = 1f;
        private float _mobSpdBuffMult = 1f;

        /// <summary>Per-key debuff durations, tracked alongside <c>_statusEffect</c>; the first active key drives
        /// the status tint when no main status is set.</summary>
        private readonly Dictionary<string, float> _debuffTimers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Kept per key, case-insensitive like _debuffTimers. FinishRespawn clears all three
        /// dictionaries together.
        /// </summary>
        private readonly Dictionary<string, float> _debuffMaxTimers = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _debuffMagnitudes = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static readonly List<string> _debuffKeyScratch = new List<string>(8);

        private string _curAnim = "";

        /// <summary>
        /// Static, so every monster instance shares this 24-slot buffer.
        /// </summary>
        private static readonly RaycastHit[] _mobHitBuf = new RaycastHit[24];
        /// <summary>LOS path array kept separate from secondary raycast hit buffers used inside loops.</summary>
        private static readonly RaycastHit[] _mobLosRayBuf = new RaycastHit[16];
        /// <summary>
        /// Static overlap buffer shared by all instances.
        /// </summary>
        private static readonly Collider[] _mobOvBuf = new Collider[16];

        /// <summary>Applies a monster hit to the player: damage, hit VFX and sound, and return-cast interruption.
        /// onLanded fires only on a real hit, so callers can defer knockback until impact frame.</summary>
        private void ApplyBossHitToPlayer(RensarenWorldManager wm, int rawDmg, bool isMagic, bool isCrit, string hitEfp, Action onLanded = null)
        {
            // Hit rate is floored at zero. For example, a hitRate of 30 with a penalty of 40 is
            // passed as 0.
            int atkOnPlayer = Mathf.Max(0, Def.hitRate - HitRatePenalty);
            // Returns the applied amount and a result tag; the tag selects one of the branches
            // below.
            int applied = wm.Stats.TakeDamage(rawDmg, isMagic, attackerHitRate: atkOnPlayer, out string text, attacker: this);
            // An untouchable result returns before combat stance, return-cast cancellation and the
            // death check.
            if (text == "untouchable")
            {
                RensarenVfxPlayer.SpawnFloatingDamage(wm.PlayerCtrl.transform.position + Vector3.up * 13f, "Bất khả xâm phạm", new Color(0.55f, 0.92f, 1f));
                return;
            }
            wm.Combat?.TouchCombatStance();
            var pc = wm.Stats.CharData;
            Vector3 hp = wm.PlayerCtrl.transform.position;
            // Wall absorb shows the absorbed amount as a floating number instead of a hit count.
            if (text == "wall_absorb")
            {
                RensarenVfxPlayer.SpawnFloatingDamage(hp + Vector3.up * 12f, $"Tường đỡ -{applied}", new Color(0.40f, 0.88f, 1f));
            }
            else if (text == "miss")
            {
                // A miss shows a zero hit count and plays the character's dodge voice.
                RensarenVfxPlayer.SpawnPk2HitCount(hp, 0, RensarenVfxPlayer.RensarenHitCountKind.MissPlayer);
                if (pc != null)
                    RensarenAudioManager.Instance?.PlayCharVoice(pc.charRefId, pc.race, pc.gender, "avoid", false, 0.72f);
            }
            else if (text == "block")
            {
                RensarenVfxPlayer.SpawnPk2HitCount(hp, 0, RensarenVfxPlayer.RensarenHitCountKind.BlockPlayer);
                RensarenAudioManager.Instance?.PlayShieldBlock(false);
                // The block animation plays only when the player is not casting.
                if (pc != null && (wm.Combat == null || !wm.Combat.IsCasting))
                    wm.PlayerCtrl?.Assembler?.PlaySkillAction("default", 22, pc.weaponId, false, 0.04f);
                RensarenEfpRuntime.SpawnPhaseEfp(
                    "system/ch_blocking.efp",
                    hp + Vector3.up * 9.5f, Quaternion.identity, new Color(0.62f, 0.9f, 1f), 0.55f,
                    null, 1f);
            }
            else
            {
                // A real hit. The hit count kind and the effect scale both grow on a crit.
                RensarenVfxPlayer.SpawnPk2HitCount(hp, applied, isCrit ? RensarenVfxPlayer.RensarenHitCountKind.MobToPlayerCrit : RensarenVfxPlayer.RensarenHitCountKind.MobToPlayerNormal);
                RensarenEfpRuntime.SpawnPhaseEfp(
                    hitEfp,
                    hp + Vector3.up * 10f, Quaternion.identity, Color.white, 0.72f,
                    null, isCrit ? 1.25f : 0.95f);
                // A crit adds the critical overlay. A physical non-crit adds a red-blood burst,
                // unless hitEfp is already that effect, so it never appears twice.
                if (isCrit)
                    RensarenEfpRuntime.SpawnPhaseEfp(
                        "hiteffect/hit_1_cut_critical.efp",
                        hp + Vector3.up * 10f, Quaternion.identity, new Color(1f, 0.85f, 0.45f), 0.72f,
                        null, 0.95f);
                else if (!isMagic && !string.Equals(hitEfp, "hiteffect/hit_2_redblood.efp", StringComparison.OrdinalIgnoreCase))
                    RensarenEfpRuntime.SpawnPhaseEfp(
                        "hiteffect/hit_2_redblood.efp",
                        hp + Vector3.up * 9.5f, Quaternion.identity, Color.white, 0.45f,
                        null, 0.75f);
                // Randomised pitch between 0.88 and 1.05.
                RensarenAudioManager.Instance?.PlaySfxPitch("batpunchhit1a.wav", 0.72f, 0.88f, 1.05f);
                // Struck reaction, voice and onLanded happen only if the player survived the hit.
                if (!wm.Stats.IsDead)
                {
                    // Heavier player-struck reaction when the blow is a crit or deals at least ~12% of player max HP.
                    bool heavy = isCrit || (pc != null && applied > pc.maxHp * 0.12f);
                    // Worked example: with maxHp 1000, 121 damage counts as heavy and 120 does
                    // not.
                    wm.PlayerCtrl?.OnPlayerStruck(transform, applied, isCrit, heavy);
                    if (pc != null)
                        RensarenAudioManager.Instance?.PlayCharVoice(pc.charRefId, pc.race, pc.gender, "moan", heavy);
                    // This is the only place onLanded fires. Miss, block, wall absorb and a
                    // killing blow never trigger it.
                    onLanded?.Invoke();
                }
            }
            // Every result except untouchable cancels a pending return scroll, including a miss or
            // a block. The message depends on whether the attacker is a unique boss.
            if (!wm.IsCastingInstantReturn)
                wm.CancelReturnCast(IsUniqueBoss
                    ? "Đòn tấn công của Boss đã làm gián đoạn Cuộn Hồi Thành!"
                    : "Đòn tấn công của quái vật đã làm gián đoạn Cuộn Hồi Thành!");

            // The death check comes last, after all feedback for the killing blow has been
            // spawned.
            if (wm.Stats.IsDead)
                wm.HandlePlayerDeath();
        }

        /// <summary>Variant atlas override slot.</summary>
        private static readonly int PropBaseMap = Shader.PropertyToID("_BaseMap");
        /// <summary>URP Lit host material base property overridden per match (authentic atlas vs neutral hide tint).</summary>
        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        /// <summary>URP Lit host emission override (champion path only; otherwise inherited from data materials).</summary>
        private static readonly int PropEmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Fur and breath shader property IDs, looked up once and reused by the overlay's
        /// property-block writes.
        /// </summary>
        private static readonly int PropDetailSharp = Shader.PropertyToID("_DetailSharpness");
        private static readonly int PropMicroBump = Shader.PropertyToID("_MicroBump");
        private static readonly int PropRimStrength = Shader.PropertyToID("_RimStrength");
        private static readonly int PropFurParams = Shader.PropertyToID("_FurParams");
        private static readonly int PropBreathParams = Shader.PropertyToID("_BreathParams");

        /// <summary>Cache of loaded variant atlases, keyed case-insensitively.</summary>
        private static readonly Dictionary<string, Texture2D> _mobVariantTexCache =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs each tick. It decays the hit flash, picks the status to show, and rewrites every
        /// eligible renderer's property block, but only when something has changed since the last
        /// pass.
        /// </summary>
        private void UpdateMonsterStatusVisualOverlay(float dt)
        {
            // The timer counts down from the 0.14 that TakeDamage sets. Each tick while it runs
            // marks the blocks dirty, so the flash fades smoothly.
            if (_mobHitFlashTimer > 0f)
            {
                _mobHitFlashTimer = Mathf.Max(0f, _mobHitFlashTimer - dt);
                _mobStatusMpbDirty = true;
            }

            // With no main status, the first debuff found with more than 0.05 s left drives the
            // tint.
            string status = ActiveStatusEffect;
            if (string.IsNullOrEmpty(status) && _debuffTimers.Count > 0)
            {
                foreach (var kv in _debuffTimers)
                {
                    if (kv.Value > 0.05f) { status = kv.Key; break; }
                }
            }
            // A changed status, compared ordinally, forces a rebuild even when no flash is
            // running.
            if (!string.Equals(_lastMobVisualStatus, status, StringComparison.Ordinal))
            {
                _lastMobVisualStatus = status;
                _mobStatusMpbDirty = true;
            }

            // Early out, so the renderer walk costs nothing while the status and flash are
            // unchanged.
            if (!_mobStatusMpbDirty)
                return;
            _mobStatusMpbDirty = false;

            // Flash strength scales from 0.85 down to 0. For example, 0.07 s left gives
            // 0.07/0.14*0.85 = 0.425.
            float flash = _mobHitFlashTimer > 0f ? (_mobHitFlashTimer / 0.14f) * 0.85f : 0f;
            // The flash strength is stored in the w component of the status parameters.
            RensarenCharacterAssembler.GetStatusShaderParams(_lastMobVisualStatus, out Color tintCol, out Vector4 p);
            p.w = flash;

            // When both the tint and the flash are invisible, renderers get a clear tint and zero
            // parameters instead of leftovers.
            bool clr = tintCol.a <= 0.001f && flash <= 0.001f;
            // One block is reused for all renderers. Each renderer's own block is read into it
            // first, at the GetPropertyBlock call.
            _mobStatusMpb ??= new MaterialPropertyBlock();

            // Champion material treatment applies only to champions that have no job NPC role.
            bool championMat = (IsChampion || IsPartyChampion) && JobNpcRole == 0;
            // The base color override is needed only until the authentic champion texture has been
            // applied.
            bool needChampionMatFix = championMat && !_appliedAuthenticChampTex;
            bool furredOrFeatheredMat = IsFurredOrFeatheredSpecies();

            // Fur tuning has three tiers: unique boss strongest, then furred or feathered species,
            // then the rest.
            float furDetailSharpness = IsUniqueBoss ? 0.64f : (furredOrFeatheredMat ? 0.52f : 0.44f);
            float furMicroBump = IsUniqueBoss ? 0.8f : (furredOrFeatheredMat ? 0.64f : 0.52f);
            float furRimStrength = IsUniqueBoss ? 0.3f : (furredOrFeatheredMat ? 0.22f : 0.16f);
            float furCutStrength = furredOrFeatheredMat ? (IsUniqueBoss ? 0.54f : 0.42f) : (IsUniqueBoss ? 0.26f : 0.14f);
            float furCutCoverage = furredOrFeatheredMat ? (IsUniqueBoss ? 0.78f : 0.6f) : (IsUniqueBoss ? 0.45f : 0.3f);

            // Breathing motion applies only to non-humanoid mobs that move; others get zero
            // amplitude.
            float breathYAmp = (_humanoidAsm == null && !IsStationary)
                ? (IsUniqueBoss ? 0.018f : 0.014f)
                : 0f;
            float breathFreq = IsUniqueBoss ? 1.85f : 2.35f;
            // Height is clamped for the shader. For example, 120 becomes 95 and 4 becomes 10.
            float modelH = Mathf.Clamp(_baseModelHeight, 10f, 95f);

            // The true argument includes inactive children, so hidden parts keep their state too.
            var rends = GetComponentsInChildren<Renderer>(true);
            foreach (var r in rends)
            {
                if (r == null) continue;
                // Grade aura renderers keep their own look.
                if (_gradeAuraGo != null && r.transform.IsChildOf(_gradeAuraGo.transform))
                    continue;

                // Fur shells, fins, hair cards and groom fur get their status tint from the graphics enhancer below.
                string rName = r.gameObject.name;
                if (rName.StartsWith("FurShell_", StringComparison.Ordinal)
                 || rName.StartsWith("FurFin_", StringComparison.Ordinal)
                 || rName.StartsWith("HairCard_", StringComparison.Ordinal)
                 || rName.StartsWith("GroomFur_", StringComparison.Ordinal))
                    continue;

                // Renderers without a shared material are skipped.
                var sm = r.sharedMaterial;
                if (sm == null) continue;

                bool hasStatusTintProp = sm.HasProperty(RensarenCharacterAssembler.PropStatusTint);
                bool hasBaseMapProp = sm.HasProperty(PropBaseMap);
                bool hasFurParamsProp = sm.HasProperty(PropFurParams);

                Texture2D activeMobTex = null;
                _activeVariantTexByRenderer?.TryGetValue(r, out activeMobTex);

                // A renderer with nothing to receive is skipped, so its block stays untouched.
                if (!hasStatusTintProp && !hasFurParamsProp && activeMobTex == null && !championMat)
                    continue;

                // Reading the renderer's current block first keeps values it already holds that
                // this pass does not set.
                r.GetPropertyBlock(_mobStatusMpb);
                // The variant atlas is set only where the material exposes _BaseMap.
                if (activeMobTex != null && hasBaseMapProp)
                    _mobStatusMpb.SetTexture(PropBaseMap, activeMobTex);

                // Alpha-tested or cull-off materials get a nonzero cutout threshold. Unity's
                // CullMode.Off is 0, hence the check below 0.5.
                if (hasFurParamsProp)
                {
                    // Alpha-tested or double-sided materials get a cutout threshold.
                    float cutThresholdForMat = (sm.IsKeywordEnabled("_ALPHATEST_ON")
                                                || (sm.HasProperty("_Cull") && sm.GetFloat("_Cull") < 0.5f))
                        ? (IsUniqueBoss ? 0.34f : 0.22f)
                        : 0f;
                    float hairBandRate = IsUniqueBoss ? 3.4f : 4.2f;
                    _mobStatusMpb.SetFloat(PropDetailSharp, furDetailSharpness);
                    _mobStatusMpb.SetFloat(PropMicroBump, furMicroBump);
                    _mobStatusMpb.SetFloat(PropRimStrength, furRimStrength);
                    _mobStatusMpb.SetVector(PropFurParams, new Vector4(furCutStrength, furCutCoverage, cutThresholdForMat, hairBandRate));
                    // The breath vector packs amplitude, frequency, clamped model height and the
                    // per-mob phase.
                    _mobStatusMpb.SetVector(PropBreathParams, new Vector4(breathYAmp, breathFreq, modelH, _mobBreathPhase));
                }

                if (championMat)
                {
                    // The emission color is neutral grey once the authentic texture is on, and a
                    // warm dark tint before that.
                    if (r.sharedMaterial.HasProperty(PropEmissionColor))
                        _mobStatusMpb.SetColor(PropEmissionColor,
                            _appliedAuthenticChampTex
                                ? new Color(0.14f, 0.14f, 0.14f, 1f)
                                : new Color(0.11f, 0.08f, 0.06f, 1f));
                    // The base color override is set only while the authentic champion texture is
                    // still missing.
                    if (needChampionMatFix && r.sharedMaterial.HasProperty(PropBaseColor))
                        _mobStatusMpb.SetColor(PropBaseColor, new Color(0.84f, 0.80f, 0.78f, 1f));
                }

                // Status tint and parameters are written only to materials that declare the tint
                // property.
                if (hasStatusTintProp)
                {
                    _mobStatusMpb.SetColor(RensarenCharacterAssembler.PropStatusTint, clr ? Color.clear : tintCol);
                    _mobStatusMpb.SetVector(RensarenCharacterAssembler.PropStatusParams, clr ? Vector4.zero : p);
                }
                // Writes the block back, including the values kept from the earlier read.
                r.SetPropertyBlock(_mobStatusMpb);
            }

            // Shells / fins / hair cards / groom fur were skipped above; pass them the variant textures and
            // the status tint in one go.
            _gfxEnhancer?.SyncFurVariantAndStatus(
                _activeVariantTexByRenderer,
                clr ? Color.clear : tintCol,
                clr ? Vector4.zero : p,
                !IsDead);
        }

        /// <summary>Nameplate follows the model's head every frame.</summary>
        private void LateUpdate()
        {
            // With no nameplate there is nothing to place.
            if (_plateRt == null) return;
            var fl = RensarenGameFlowManager.Instance;
            var cam = fl?.CameraCtrl?.UnityCamera;
            // Without a camera, the plate keeps its last active state.
            if (cam == null) return;

            var wm = RensarenWorldManager.Instance;
            bool selected = (wm?.PlayerCtrl?.SelectedMonster == this);
            float sightMul = RensarenWorldWindowsUI.OptCharSightMultiplier;

            // Visibility range scales with the sight option. For example, a multiplier of 1.5
            // gives 420 for a normal mob. Squared distances avoid a square root.
            float showRadius = (IsUniqueBoss ? 360f : 280f) * sightMul;
            Vector3 camPos = cam.transform.position;
            Vector3 mobPos = transform.position;
            Vector3 worldDiff = mobPos - camPos;
            float sqrWorldDist = worldDiff.sqrMagnitude;
            float sqrShowRadius = showRadius * showRadius;

            // Hidden when the mob is dead, out of range, or has names switched off and is not
            // selected. It is also hidden when it sits more than 14 units behind the camera plane
            // along its forward axis.
            if (IsDead || sqrWorldDist > sqrShowRadius || (!RensarenWorldWindowsUI.OptShowMonsterNames && !selected) || Vector3.Dot(cam.transform.forward, worldDiff) <= -14f)
            {
                if (_plateRt.gameObject.activeSelf) _plateRt.gameObject.SetActive(false);
                return;
            }

            // An ordinary, unselected, full-HP mob is hidden past the detail radius. With a
            // multiplier of 1, one at distance 200 is hidden unless it is damaged.
            float detailRadius = 195f * sightMul;
            bool unusual = JobNpcRole > 0 || IsUniqueBoss || IsGiant || IsPartyGiant || IsPartyChampion;
            bool damaged = CurrentHp < EffectiveMaxHp;
            if (!selected && !unusual && sqrWorldDist >= detailRadius * detailRadius && !damaged)
            {
                if (_plateRt.gameObject.activeSelf) _plateRt.gameObject.SetActive(false);
                return;
            }

            float lift = _headLift;
            // Projects a point above the mob, lifted by the nameplate offset, into screen space.
            Vector3 sp = cam.WorldToScreenPoint(new Vector3(mobPos.x, mobPos.y + lift, mobPos.z));
            // A depth above 0.5 means the point is in front of the camera.
            bool vis = sp.z > 0.5f;
            if (_plateRt.gameObject.activeSelf != vis)
                _plateRt.gameObject.SetActive(vis);
            if (vis)
            {
                // The position is snapped to whole pixels and written only when it moves by more
                // than 0.1.
                float roundedX = Mathf.Round(sp.x);
                float roundedY = Mathf.Round(sp.y);
                var currentPos = _plateRt.position;
                if (Mathf.Abs(currentPos.x - roundedX) > 0.1f || Mathf.Abs(currentPos.y - roundedY) > 0.1f)
                {
                    _plateRt.position = new Vector3(roundedX, roundedY, 0f);
                }

                // The HP bar needs the option on, plus the mob being either selected or damaged.
                bool showBar = RensarenWorldWindowsUI.OptShowMobHpBar && (selected || CurrentHp < EffectiveMaxHp);
                if (_hpBgGo != null && _hpBgGo.activeSelf != showBar)
                    _hpBgGo.SetActive(showBar);
                if (showBar && _hpFill != null)
                {
                    // Max(1, …) keeps the division valid at zero max HP. For example, 450 of 1000
                    // gives 0.45.
                    float frac = Mathf.Clamp01((float)CurrentHp / (float)Mathf.Max(1, EffectiveMaxHp));
                    // Changes smaller than 0.001 are not written.
                    if (Mathf.Abs(_hpFill.fillAmount - frac) > 0.001f)
                        _hpFill.fillAmount = frac;
                }
                if (_nameLabel != null && wm?.Stats?.CharData != null)
                {
                    Color nameCol;
                    // Job NPC roles get fixed name colors. Every other value, including 0, uses a
                    // color from the mob level against the player level.
                    if (JobNpcRole == 1 || JobNpcRole == 2)
                    {
                        nameCol = new Color32(255, 0x62, 0x62, 255);
                    }
                    else if (JobNpcRole == 3)
                    {
                        nameCol = new Color32(26, 0xBA, 0xFF, 255);
                    }
                    else if (JobNpcRole == 5)
                    {
                        nameCol = new Color32(0x52, 0xF0, 0xA8, 255);
                    }
                    else if (JobNpcRole == 4)
                    {
                        nameCol = new Color32(255, 0xD8, 0x7A, 255);
                    }
                    else
                    {
                        nameCol = RensarenUiFactory.GetMonsterLevelColor(Def.level, wm.Stats.CharData.level);
                    }
                    // The color is assigned only when it differs.
                    if (_nameLabel.color != nameCol) _nameLabel.color = nameCol;
                }
            }
        }

        /// <summary>
        /// Applies a hit to this monster. It returns early when the monster is dead, when an allied
        /// job NPC is hit by a player, or when the monster is returning home. Otherwise it lowers
        /// HP, aggros, spawns feedback, and either plays a hit animation or starts the death
        /// coroutine.
        /// </summary>
        public void TakeDamage(int amount, bool isCrit, Transform attacker)
        {
            if (IsDead) return;
            // Allied job NPCs ignore damage from anything with a player controller up their
            // hierarchy.
            if (IsAlliedJobNpc
                && attacker != null
                && attacker.GetComponentInParent<RensarenPlayerController>() != null)
                return;
            // While returning home, a hit shows a resist marker and deals no damage.
            if (_isReturning)
            {
                RensarenVfxPlayer.SpawnPk2HitCount(transform.position + Vector3.up * 16f, 0, RensarenVfxPlayer.RensarenHitCountKind.Resist);
                return;
            }

            // Captured before the chase target is overwritten, so the social pack is alerted only
            // on the first aggro.
            bool wasIdle = _chaseTarget == null;
            // HP is floored at zero. Overkill damage does not go negative.
            CurrentHp = Mathf.Max(0, CurrentHp - amount);
            if (!IsAlliedJobNpc)
                _chaseTarget = attacker;
            if (wasIdle && attacker != null && !IsAlliedJobNpc)
                AlertSocialPack(attacker);

            // 0.14 matches the divisor the overlay uses for the flash fade.
            _mobHitFlashTimer = 0.14f;
            _mobStatusMpbDirty = true;

            // The effect height for a boss is 45% of the head lift, clamped to 14–52. For example,
            // a head lift of 21 gives 9.45, which is raised to 14.
            float hitfxLift = IsUniqueBoss
                ? Mathf.Clamp(_headLift * 0.45f, 14f, 52f)
                : 8.5f;
            Vector3 vfxAt = transform.position + Vector3.up * hitfxLift;

            const string redBloodHit = "hiteffect/hit_2_redblood.efp";
            // The Isyutaru boss always shows the ice effect. Other mobs show a knockdown variant
            // while knocked down, and red blood otherwise.
            RensarenEfpRuntime.SpawnPhaseEfp(
                IsIsyutaruBoss ? "hiteffect/hit_2_ice.efp"
                    : (ActiveStatusEffect == "knockdown" ? "hiteffect/hit_2_redblood_down.efp" : redBloodHit),
                vfxAt, Quaternion.identity, Color.white, 0.65f,
                null, isCrit ? 1.25f : 0.92f);
            if (isCrit)
                RensarenEfpRuntime.SpawnPhaseEfp(
                    "hiteffect/hit_3_critical.efp",
                    vfxAt, Quaternion.identity, new Color(1f, 0.86f, 0.35f), 0.7f,
                    null, 1.05f);
            // Anchored above hit_2_ice / red-blood FX when a unique boss is struck.
            float dmgNumLift = IsUniqueBoss
                ? Mathf.Clamp(_headLift * 0.52f, 12f, 64f)
                : 0f;
            // Normal mobs show damage numbers at their base, since the lift is 0.
            RensarenVfxPlayer.SpawnPk2HitCount(transform.position + Vector3.up * dmgNumLift, amount, isCrit ? RensarenVfxPlayer.RensarenHitCountKind.PlayerToMobCrit : RensarenVfxPlayer.RensarenHitCountKind.PlayerToMobNormal);

            // Summon waves fire at 80, 60, 40 and 20 percent HP. The while loop lets one big hit
            // cross several thresholds: going from 90% to 35% spawns waves 0, 1 and 2.
            if (IsUniqueBoss && CurrentHp > 0 && EffectiveMaxHp > 0)
            {
                float frac = (float)CurrentHp / (float)EffectiveMaxHp;
                float[] waves = { 0.80f, 0.60f, 0.40f, 0.20f };
                while (_bossSummonWaveIdx < waves.Length && frac <= waves[_bossSummonWaveIdx])
                {
                    RensarenWorldManager.Instance?.SpawnBossSummonMinions(this, _bossSummonWaveIdx, attacker);
                    _bossSummonWaveIdx++;
                }
            }

            // Any damage breaks sleep, including the killing blow.
            if (_statusEffect == "sleep")
            {
                _statusEffect = "";
                _statusTimer = 0;
            }

            // Zero HP starts the death coroutine. Otherwise a hit or knockdown-hit animation
            // plays.
            if (CurrentHp <= 0)
            {
                StartCoroutine(CoDieAndRespawn());
            }
            else
            {
                PlayAnim(ActiveStatusEffect == "knockdown" ? "downdamage" : "hit", false);
            }
        }

        /// <summary>
        /// Runs the death sequence: mark dead, disable the collider, play the die animation and
        /// notify the world. It then keeps the corpse for a decay window, then either despawns a
        /// boss summon or hides the model until FinishRespawn.
        /// </summary>
        private IEnumerator CoDieAndRespawn()
        {
            IsDead = true;
            _isReturning = false;
            AiState = RensarenMonsterState.Dead;
            SetAnimFrozen(false);
            _chaseTarget = null;

            // The collider stays disabled until FinishRespawn turns it on again.
            var col = GetComponent<Collider>();
            if (col != null)
            {
                col.enabled = false;
            }

            PlayAnim("die", false);

            var wm = RensarenWorldManager.Instance;
            // The world is notified right away, before any waiting.
            wm?.OnMonsterKilled(this);

            // Wait is floored at 5 s. A unique boss's kill is recorded with this same wait.
            float waitSec = Mathf.Max(5f, RespawnSec);
            if (IsUniqueBoss)
                RensarenWorldManager.RecordBossKilled(Def.id, waitSec);

            // Keep the corpse for the decay time, then hide it for the rest of the respawn wait.
            float decaySec = Def != null && Def.decayTimeMs >= 1500
                ? Mathf.Clamp(Def.decayTimeMs / 1000f, 2.5f, 8f)
                : 3.5f;
            // Decay time examples: 5000 ms gives 5 s, 12000 ms is clamped to 8 s, and anything
            // under 1500 ms uses 3.5 s.
            yield return new WaitForSeconds(decaySec);

            // Boss summons leave the active list and are destroyed, so they never reach
            // FinishRespawn.
            if (IsBossSummon)
            {
                // Summoned trash has no map slot and must despawn with its own corpse window.
                RensarenWorldManager.Instance?.ActiveMobs.Remove(this);
                Destroy(this.gameObject);
                yield break;
            }

            // Model hidden until respawn.
            AiState = RensarenMonsterState.Respawning;

            // Without the true argument, only renderers on active objects are hidden.
            foreach (var rend in GetComponentsInChildren<Renderer>())
                rend.enabled = false;

            // Empty gap tail so total wall-time ≈ waitSec.
            float gapSec = Mathf.Max(2f, waitSec - decaySec);
            // The gap is at least 2 s. For example, a 10 s wait with a 3.5 s decay leaves a 6.5 s
            // gap; a 5 s wait with an 8 s decay still gets 2 s, for 10 s in total.
            NextRespawnTime = Time.time + gapSec;

            yield return new WaitForSeconds(gapSec);
            // Passes the collider captured at death so it can be re-enabled.
            FinishRespawn(col);
        }

        /// <summary>
        /// Brings the monster back in one of three ways. A unique boss with several alternate homes
        /// moves to the next one, an ungraded common mob re-rolls its grade, and any other mob
        /// simply refills HP. Then it picks a position, resets state and shows the model.
        /// </summary>
        private void FinishRespawn(Collider col)
        {
            // Alternate homes are used in a cycle. With 3 homes and index 2, the next index is 0.
            if (IsUniqueBoss && _altHomePositions != null && _altHomePositions.Count > 1)
            {
                _altSpawnIdx = (_altSpawnIdx + 1) % _altHomePositions.Count;
                Vector3 p = _altHomePositions[_altSpawnIdx];
                if (RensarenWorldManager.TrySampleEntityWalkableGroundY(p, p.y, out float gy, 32f, 55f))
                    p.y = gy;
                else
                    p.y = RensarenWorldManager.SampleTerrainY(p, p.y);
                _homePos = p;
                // HP is refilled to at least 25.
                CurrentHp = Mathf.Max(25, EffectiveMaxHp);
                var city = RensarenWorldManager.Instance?.CurrentCity;
                if (city != null)
                {
                    // The zone name is updated only when the lookup returns a non-empty name;
                    // otherwise the old one is kept.
                    string zoneName = RensarenWorldDatabase.Instance.GetZoneNameAtWorldPos(city, _homePos);
                    if (!string.IsNullOrEmpty(zoneName))
                        SpawnZoneName = zoneName;
                }
            }
            else if (!IsUniqueBoss && _initialSpawnGrade == 0 && Def != null && Def.rarity == 0)
            {
                // Re-roll the grade on each respawn, as on the initial spawn.
                var wm = RensarenWorldManager.Instance;
                // Without a world manager, the grade falls back to 0.
                SpawnGrade = wm != null ? wm.ResolveEffectiveMobGrade(Def, 0, true) : 0;
                ApplyGradeStatsAndScale();
            }
            else
            {
                // Refills HP, with the same floor of 25.
                CurrentHp = Mathf.Max(25, EffectiveMaxHp);
            }
            // Clears the respawn timestamp set during the hidden gap.
            NextRespawnTime = 0f;
            Vector3 spawnPos = _homePos;
            // Non-boss mobs scatter on a ring around home, between 18 and the patrol radius (at
            // least 28). A candidate is rejected when it is unwalkable, within 28 units of another
            // live mob, or blocked. After 10 failed tries, the mob uses _homePos.
            if (!IsUniqueBoss)
            {
                var wm = RensarenWorldManager.Instance;
                // Squared so the distance check below needs no square root.
                float minSep2 = 28f * 28f;
                for (int attempt = 0; attempt < 10; attempt++)
                {
                    // A full circle in radians.
                    float ang = UnityEngine.Random.Range(0f, 6.28318548f);
                    float rad = UnityEngine.Random.Range(18f, Mathf.Max(28f, _patrolRadius));
                    Vector3 candidate = new Vector3(
                        _homePos.x + Mathf.Cos(ang) * rad,
                        _homePos.y,
                        _homePos.z + Mathf.Sin(ang) * rad);
                    if (!IsWalkableMobPos(wm, candidate))
                        continue;
                    bool tooClose = false;
                    if (wm?.ActiveMobs != null)
                    {
                        for (int i = 0; i < wm.ActiveMobs.Count; i++)
                        {
                            var other = wm.ActiveMobs[i];
                            if (other == null || other == this || other.IsDead || !other.gameObject.activeInHierarchy)
                                continue;
                            Vector3 ot = other.transform.position;
                            float dx = candidate.x - ot.x;
                            float dz = candidate.z - ot.z;
                            // Only horizontal distance counts; height differences are ignored.
                            if (dx * dx + dz * dz < minSep2)
                            {
                                tooClose = true;
                                break;
                            }
                        }
                    }
                    if (tooClose)
                        continue;
                    // The candidate is snapped to walkable ground if found, otherwise to terrain
                    // height.
                    if (RensarenWorldManager.TrySampleEntityWalkableGroundY(candidate, _homePos.y, out float gy, 28f, 50f))
                        candidate.y = gy;
                    else
                        candidate.y = RensarenWorldManager.SampleTerrainY(candidate, _homePos.y);
                    // Checked with this mob's own capsule radius.
                    if (!RensarenWorldManager.IsSpawnClearOfSolidObstacles(
                            candidate,
                            GetMobCollisionCapsuleRadius()))
                    {
                        continue;
                    }
                    spawnPos = candidate;
                    break;
                }
            }
            transform.position = spawnPos;
            _lastSafeMobPos = spawnPos;
            _checkedInitialGroundLift = false;
            // Unique bosses always face the 180° yaw. Others get a random yaw.
            transform.rotation = Quaternion.Euler(0f, IsUniqueBoss ? 180f : UnityEngine.Random.Range(0f, 360f), 0f);

            // State is reset only after the monster has been placed.
            IsDead = false;
            _isReturning = false;
            AiState = RensarenMonsterState.Idle;
            PickNewPatrolPoint();
            // Resetting the wave index makes summon waves fire again in the next life.
            _bossSummonWaveIdx = 0;
            _bossAttackCount = 0;
            _statusEffect = "";
            _statusTimer = 0;
            _statusDotDmg = 0;
            _debuffTimers.Clear();
            _debuffMaxTimers.Clear();
            _debuffMagnitudes.Clear();
            _mobHitFlashTimer = 0f;
            _lastMobVisualStatus = "";
            // Marks the blocks dirty and calls the overlay with a zero step, so the renderers lose
            // any old tint before the model is shown.
            _mobStatusMpbDirty = true;
            UpdateMonsterStatusVisualOverlay(0f);

            // The collider comes back only after the state reset.
            if (col != null)
            {
                col.enabled = true;
            }

            // Shows the renderers hidden during the gap.
            foreach (var rend in GetComponentsInChildren<Renderer>())
                rend.enabled = true;

            PlayAnim("stand", true);
            // Announce a unique boss's return with a 'unique' notice banner.
            if (IsUniqueBoss)
            {
                // Zone label falls back to the current city name, then to a fixed default.
                string zoneLabel = string.IsNullOrEmpty(SpawnZoneName)
                    ? (RensarenWorldManager.Instance?.CurrentCity?.name ?? "Con Đường Tơ Lụa")
                    : SpawnZoneName;
                RensarenWorldManager.Instance?.Hud?.ShowNoticeBanner(
                    $"★ Quái Vật Đặc Biệt [{Def.name}] (Cấp {Def.level}) đã xuất hiện tại {zoneLabel}! ★",
                    "unique",
                    true);
            }
        }

        /// <summary>
        /// Destroys the nameplate and the job-imbue loop object, which this component holds by
        /// reference, along with the monster.
        /// </summary>
        private void OnDestroy()
        {
            if (_plateRt != null)
                Destroy(_plateRt.gameObject);
            if (_jobImbueLoopGo != null)
                Destroy(_jobImbueLoopGo);
        }
    }
}

/*
 * Runs part of a monster AI component: it tunes mob texture sampling, checks a species by
 * substring of its definition code, plays clips on a separate rider model, and drives a job NPC
 * that escorts the player. Each frame the escort update either despawns the NPC in smoke, or pulls
 * it back near the player. It then chases and attacks the nearest hostile job NPC, or falls back
 * to a slot behind and to the right of the player. The chosen target, attack cooldown, move speed
 * and AiState live in fields and carry over between frames.
 */
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenMonsterAI : MonoBehaviour
    {
        /// <summary>
        /// Sharpens mob textures: 16x anisotropic, trilinear filtering and a negative mip bias.
        /// </summary>
        private static void EnhanceMobModelClarity(GameObject root)
        {
            // A null root is ignored.
            if (root == null)
            {
                return;
            }

            // Passing true includes renderers on inactive children, so hidden parts are tuned as
            // well.
            foreach (var rend in root.GetComponentsInChildren<Renderer>(true))
            {
                if (rend == null)
                {
                    continue;
                }

                // These are shared materials, and the settings below change the texture objects
                // themselves, so every object sampling the same texture is affected too.
                var mats = rend.sharedMaterials;
                if (mats == null)
                {
                    continue;
                }

                for (int i = 0; i < mats.Length; i++)
                {
                    var m = mats[i];
                    if (m == null)
                    {
                        continue;
                    }

                    Texture2D tex = null;
                    // _BaseMap is tried before _MainTex, and only one texture per material is
                    // tuned; a texture that is not a Texture2D turns into null through the cast
                    // and is skipped.
                    if (m.HasProperty("_BaseMap"))
                    {
                        tex = m.GetTexture("_BaseMap") as Texture2D;
                    }
                    if (tex == null && m.HasProperty("_MainTex"))
                    {
                        tex = m.GetTexture("_MainTex") as Texture2D;
                    }

                    if (tex == null)
                    {
                        continue;
                    }

                    tex.anisoLevel = 16;
                    // A negative bias makes sampling pick a sharper mip level than the viewing
                    // distance alone would choose.
                    tex.mipMapBias = -0.65f;
                    tex.filterMode = FilterMode.Trilinear;
                }
            }
        }

        private bool IsFurredOrFeatheredSpecies()
        {
            // A null Def or code yields false, since no listed substring can match.
            var code = (Def?.code ?? "").ToUpperInvariant();
            // Matching is by substring, so a code that merely contains a short token such as "DOG"
            // or "ROC" inside a longer word also counts.
            return code.Contains("TIGER")
                || code.Contains("WOLF")
                || code.Contains("BEAR")
                || code.Contains("LION")
                || code.Contains("KERBEROS")
                || code.Contains("YETI")
                || code.Contains("MONKEY")
                || code.Contains("FOX")
                || code.Contains("BIRD")
                || code.Contains("EAGLE")
                || code.Contains("HAWK")
                || code.Contains("ROC")
                || code.Contains("KOKORU")
                || code.Contains("PIG")
                || code.Contains("BOAR")
                || code.Contains("HYENA")
                || code.Contains("ISYUTARU")
                || code.Contains("IVY")
                || code.Contains("URUCHI")
                || code.Contains("SPIDER")
                || code.Contains("SHEEP")
                || code.Contains("GOAT")
                || code.Contains("HORSE")
                || code.Contains("DOG")
                || code.Contains("TAHOMET")
                || code.Contains("BONELORD");
        }

        private void PlayRiderAnim(string hint, bool loop)
        {
            // Without a rider Animation or its metadata, nothing is played.
            if (_riderAnim == null || _riderMeta == null)
            {
                return;
            }

            AnimationClip c;
            // Each hint maps to a chain of clip names, and ?? moves on to the next candidate
            // whenever a lookup returns null; an unknown hint uses the stand chain.
            switch (hint)
            {
                case "stand":
                    c = _riderMeta.FindClip("stand01") ?? _riderMeta.GetActionClip("default", 0) ?? _riderMeta.FindClip("stand");
                    break;
                case "walk":
                    c = _riderMeta.FindClip("walk") ?? _riderMeta.GetActionClip("default", 1);
                    break;
                case "run":
                    c = _riderMeta.FindClip("run") ?? _riderMeta.GetActionClip("default", 7) ?? _riderMeta.FindClip("walk");
                    break;
                case "attack01":
                    c = _riderMeta.FindClip("attack01") ?? _riderMeta.FindClip("attack");
                    break;
                case "attack02":
                    c = _riderMeta.FindClip("attack02") ?? _riderMeta.FindClip("attack01") ?? _riderMeta.FindClip("attack");
                    break;
                case "attack03":
                    c = _riderMeta.FindClip("attack03") ?? _riderMeta.FindClip("attack02") ?? _riderMeta.FindClip("attack01") ?? _riderMeta.FindClip("attack");
                    break;
                case "attack":
                    c = _riderMeta.FindClip("attack01") ?? _riderMeta.FindClip("attack");
                    break;
                case "hit":
                    c = _riderMeta.FindClip("damage01") ?? _riderMeta.FindClip("damage");
                    break;
                case "down":
                    c = _riderMeta.FindClip("damage02") ?? _riderMeta.FindClip("damage01") ?? _riderMeta.FindClip("damage");
                    break;
                case "downwait":
                    c = _riderMeta.FindClip("damage02") ?? _riderMeta.FindClip("stand01");
                    break;
                case "die":
                    c = _riderMeta.FindClip("die");
                    break;
                default:
                    c = _riderMeta.FindClip("stand01") ?? _riderMeta.GetActionClip("default", 0);
                    break;
            }

            // If the whole chain fails, the first listed clip plays as a last resort, so "die" on
            // a rider with no "die" clip still plays clips[0].
            if (c == null && _riderMeta.clips != null && _riderMeta.clips.Count > 0)
            {
                c = _riderMeta.clips[0];
            }
            if (c == null)
            {
                return;
            }

            // A clip is registered under its own name only once, so repeated calls do not add
            // duplicates.
            if (_riderAnim.GetClip(c.name) == null)
            {
                _riderAnim.AddClip(c, c.name);
            }

            var wm = loop ? WrapMode.Loop : WrapMode.Once;
            // The wrap mode is written to both the clip asset and the Animation state, so the
            // state matches the requested looping.
            c.wrapMode = wm;
            _riderAnim[c.name].wrapMode = wm;
            _riderAnim.CrossFade(c.name, 0.14f, PlayMode.StopAll);
        }

        private void DespawnJobNpcInSmoke()
        {
            // IsDead is set first so that loops running later this frame skip the NPC, because
            // Destroy only takes effect at the end of the frame.
            IsDead = true;
            // Roles 1 and 2 get a reddish puff; every other role gets a blue one.
            var pop = (JobNpcRole == 1 || JobNpcRole == 2) ? new Color(0.85f, 0.22f, 0.28f) : new Color(0.32f, 0.78f, 1f);
            RensarenEfpRuntime.SpawnPhaseEfp("system/system_apear.efp", transform.position + Vector3.up * 4f, transform.rotation, pop, 1.1f, null, 0.9f);
            RensarenWorldManager.Instance?.ActiveMobs.Remove(this);
            Destroy(gameObject);
        }

        /// <summary>
        /// Allied job NPC: stays beside the player and attacks nearby job NPCs.
        /// </summary>
        private void UpdateAlliedHunterEscort(RensarenWorldManager wm, float dt)
        {
            // Without a player controller or stats, or with a dead player, there is nothing to
            // escort.
            if (wm?.PlayerCtrl == null || wm.Stats == null || wm.Stats.IsDead)
            {
                DespawnJobNpcInSmoke();
                return;
            }

            var cd = wm.Stats.CharData;
            // The NPC also leaves once its lifetime is over, when character data is missing, or
            // when the job-suit check with JobNone returns false.
            if (Time.time - _jobNpcSpawnTime > _jobNpcMaxLifeSec
                || cd == null
                || !RensarenJobTradeSystem.IsWearingJobSuit(cd, RensarenJobTradeSystem.JobNone))
            {
                DespawnJobNpcInSmoke();
                return;
            }

            Vector3 pp = wm.PlayerCtrl.transform.position;
            // Past 280 units the NPC is teleported to 24 units behind and 14 to the right of the
            // player. It lands on the player's own position if no walkable ground is found there
            // or the spot is blocked.
            if (Vector3.Distance(transform.position, pp) > 280f)
            {
                var away = pp - wm.PlayerCtrl.VisualForward * 24f + wm.PlayerCtrl.transform.right * 14f;
                if (RensarenWorldManager.TrySampleEntityWalkableGroundY(away, pp.y, out float gy, 18f, 32f))
                {
                    away.y = gy;
                }
                else
                {
                    away = pp;
                }
                if (!RensarenWorldManager.IsSpawnClearOfSolidObstacles(away, GetMobCollisionCapsuleRadius()))
                {
                    away = pp;
                }

                transform.position = away;
                // The teleport target is also stored as the last safe position.
                _lastSafeMobPos = away;
            }

            // The target is dropped when it is gone, dead, inactive, or more than 240 units from
            // the player (measured from the player, not from this NPC).
            if (_allyCombatMob == null || _allyCombatMob.IsDead || !_allyCombatMob.gameObject.activeInHierarchy
                || Vector3.Distance(pp, _allyCombatMob.transform.position) > 240f)
            {
                _allyCombatMob = null;
                // Only candidates closer than 215 units to this NPC qualify, and the nearest wins;
                // with candidates at 100 and 180 the one at 100 is picked, and one at 220 alone
                // gives no target.
                float best = 215f;
                for (int i = 0; i < wm.ActiveMobs.Count; i++)
                {
                    var m = wm.ActiveMobs[i];
                    if (m == null || m == this || m.IsDead || m.IsAlliedJobNpc || !m.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    // Only job NPCs of role 1 or 2 are enemies; other allied NPCs were already
                    // skipped above.
                    if (m.JobNpcRole != 1 && m.JobNpcRole != 2)
                    {
                        continue;
                    }

                    float d = Vector3.Distance(transform.position, m.transform.position);
                    if (d < best)
                    {
                        best = d;
                        _allyCombatMob = m;
                    }
                }
            }

            if (_allyCombatMob != null)
            {
                Vector3 toT = _allyCombatMob.transform.position - transform.position;
                // Height is flattened out so that a slope does not count toward the engage
                // distance.
                toT.y = 0f;
                float d = toT.magnitude;
                float engage = GetPreferredEngageRange();
                if (d > engage)
                {
                    AiState = RensarenMonsterState.Chase;
                    // The chase speed is 62% of runSpeed, clamped to 30..56: runSpeed 100 gives
                    // 62, so 56; runSpeed 40 gives 24.8, so 30.
                    float spd = Mathf.Clamp(Def.runSpeed * 0.62f, 30f, 56f);
                    _humanoidMoveSpeed = spd;
                    if (TryMoveMobWithWallSlide(wm, toT.normalized * (spd * dt), true, out var slid, out bool _))
                    {
                        var step = slid - transform.position;
                        transform.position = slid;
                        // A step shorter than 0.02 units (squared 0.0004) is too small to face
                        // along, so the NPC faces the target instead.
                        SmoothFaceDirection(step.sqrMagnitude > 0.0004f ? step : toT, dt);
                        PlayAnim("run", true);
                    }
                    else
                    {
                        SmoothFaceDirection(toT, dt);
                        PlayAnim("stand", true);
                    }
                    return;
                }

                AiState = RensarenMonsterState.Attack;
                SmoothFaceDirection(toT, dt);
                PlayAnim("stand", true);
                if (_atkCooldown <= 0f)
                {
                    var picked = PickNextDataSkill(d);
                    // The cooldown is cooldownMs × 0.00075, clamped to 1.55..2.8 s: 3000 ms gives
                    // 2.25 s, 1000 ms gives 0.75, so 1.55 s; without a skill it is 1.75 s.
                    _atkCooldown = picked != null ? Mathf.Clamp(picked.cooldownMs * 0.00075f, 1.55f, 2.8f) : 1.75f;
                    PlayAnim(picked != null && !string.IsNullOrEmpty(picked.animHint) ? picked.animHint : "attack01", false);
                    // The integer Random.Range excludes its maximum, so the +1 makes
                    // EffectiveMaxAtk reachable; damage never drops below 35.
                    int dmg = Mathf.Max(35, Random.Range(EffectiveMinAtk, EffectiveMaxAtk + 1));
                    // Only factors above 100 change damage, e.g. 200 at 150% gives 300; factors of
                    // 100 or below leave it as is.
                    if (picked != null && picked.dmgFactorPct > 100)
                    {
                        dmg = Mathf.RoundToInt(dmg * (picked.dmgFactorPct / 100f));
                    }

                    // A 14% chance of a crit multiplies damage by 1.85, turning 300 into 555.
                    bool crit = Random.value < 0.14f;
                    if (crit)
                    {
                        dmg = Mathf.RoundToInt(dmg * 1.85f);
                    }

                    var shotFrom = transform.position + Vector3.up * 11f;
                    var aimTo = _allyCombatMob.transform.position + Vector3.up * 10f;
                    if (picked != null && !string.IsNullOrEmpty(picked.castEfp))
                    {
                        RensarenEfpRuntime.SpawnPhaseEfp(picked.castEfp, shotFrom, transform.rotation, Color.white, 0.9f);
                    }
                    if (picked != null && !string.IsNullOrEmpty(picked.sfxCast))
                    {
                        RensarenAudioManager.Instance?.PlaySfxPitch(picked.sfxCast, 0.65f, 0.94f, 1.06f);
                    }

                    // The target is captured now, so a delayed hit still strikes this mob even if
                    // _allyCombatMob changes; the callback rechecks it for null or death on
                    // impact.
                    var capMob = _allyCombatMob;
                    string hitPath = picked != null && !string.IsNullOrEmpty(picked.hitEfp) ? picked.hitEfp : "hiteffect/hit_1_cut_critical.efp";
                    // A projectile is used only when the skill has one and the target is over 26
                    // units away. Travel time is d/230 clamped to 0.14..0.6 s: at 92 units it is
                    // 0.4 s, and at 200 units 0.87 is clamped to 0.6.
                    if (picked != null && !string.IsNullOrEmpty(picked.projEfp) && d > 26f)
                    {
                        float travel = Mathf.Clamp(d / 230f, 0.14f, 0.6f);
                        RensarenEfpRuntime.SpawnProjectileWithEfp(
                            new RensarenSkillDef { projEfp = picked.projEfp, hitEfp = hitPath, isMagic = picked.isMagic },
                            shotFrom,
                            aimTo,
                            new Color(0.45f, 0.85f, 1f),
                            travel,
                            capMob.transform,
                            -1f,
                            0f,
                            false,
                            onHit: () =>
                            {
                                if (capMob != null && !capMob.IsDead)
                                {
                                    capMob.TakeDamage(dmg, crit, transform);
                                }
                            });
                    }
                    else
                    {
                        // Otherwise the hit effect spawns at the target and damage lands at once.
                        RensarenEfpRuntime.SpawnPhaseEfp(hitPath, aimTo, Quaternion.identity, Color.white, 0.7f);
                        capMob.TakeDamage(dmg, crit, transform);
                    }
                }

                // While a target exists, escort movement is skipped.
                return;
            }

            // The escort slot is 24 units behind the player and 15 to the right, one unit wider
            // than the teleport point.
            Vector3 escort = pp - wm.PlayerCtrl.VisualForward * 24f + wm.PlayerCtrl.transform.right * 15f;
            Vector3 toSp = escort - transform.position;
            toSp.y = 0f;
            float dsp = toSp.magnitude;
            // Within 9.5 units of the slot the NPC idles, so it does not jitter around the point.
            if (dsp > 9.5f)
            {
                AiState = RensarenMonsterState.Patrol;
                // Beyond 38 units it catches up at a fixed 52. Otherwise it matches 105% of the
                // player's move speed, clamped to 24..48.
                float spd2 = dsp > 38f ? 52f : Mathf.Clamp(wm.Stats.EffectiveMoveSpeed * 1.05f, 24f, 48f);
                _humanoidMoveSpeed = spd2;
                // The step is capped at the remaining distance, so the NPC does not overshoot the
                // slot.
                if (TryMoveMobWithWallSlide(wm, toSp.normalized * Mathf.Min(dsp, spd2 * dt), true, out var postE, out bool _))
                {
                    var delta = postE - transform.position;
                    transform.position = postE;
                    SmoothFaceDirection(delta.sqrMagnitude > 0.0004f ? delta : toSp, dt);
                    // Walk plays only at the 24 floor; any faster speed uses run.
                    PlayAnim(spd2 > 24f ? "run" : "walk", true);
                }
                else
                {
                    PlayAnim("stand", true);
                }
            }
            else
            {
                AiState = RensarenMonsterState.Idle;
                PlayAnim("stand", true);
            }
        }
    }
}

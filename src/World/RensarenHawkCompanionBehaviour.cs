/*
 * Drives a companion bird that circles above its owner and periodically dives at a monster to
 * damage it. Update runs a state machine held in _diveState. In orbit (0) it picks a target on a
 * cooldown. In dive (1) it eases toward a point above the target. In hold (2) it plays the attack
 * clip and strikes partway through. In climb (3) it eases back to the orbit point. The bird
 * destroys itself when its time runs out, the player or stats are missing, the player is dead, or
 * the linked buff is gone. OnDestroy empties the static ActiveInstance slot if that slot still
 * points at this bird.
 */
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>Chim ưng đồng hành Bow Master (quay vòng quanh chủ nhân, bổ nhào tấn công mục tiêu).</summary>
    public class RensarenHawkCompanionBehaviour : MonoBehaviour
    {
        public static RensarenHawkCompanionBehaviour ActiveInstance;

        public Transform ownerRoot;
        public Animation hawkAnim;
        public string flyClipName;
        public string attackClipName;
        public RensarenWorldManager wm;
        public int skillId;
        public int atkDmg;
        public float remainingSec = 30f;
        public float intervalSec = 3.5f;
        public bool isLightningHawk; // Tinh chỉnh cho Lightning mechanics
        public Color tint = new Color(0.32f, 0.88f, 1f);
        private float _ang;
        private float _atkCd = 1.8f;
        private int _diveState; // 0 orbit, 1 dive to target, 2 hold pose, 3 climb back to orbit
        private float _diveT;
        private bool _strikeDealt;
        private Vector3 _diveStartW;
        private Vector3 _diveStrikeAnchorW;
        private Vector3 _strikeFaceDir;
        private RensarenMonsterAI _diveTarget;

        void OnDestroy()
        {
            if (ActiveInstance == this)
                ActiveInstance = null;
        }

        /// <summary>
        /// The orbit point has radius 7.4 around the owner and sits 20 above it, bobbing ±1.15 at
        /// twice the orbit frequency. It falls back to the player, then to the world origin, when
        /// there is no owner.
        /// </summary>
        Vector3 ComputeOrbitWorldPos()
        {
            Vector3 o = ownerRoot != null
                ? ownerRoot.position
                : wm?.PlayerCtrl != null ? wm.PlayerCtrl.transform.position : Vector3.zero;
            return new Vector3(
                o.x + Mathf.Cos(_ang) * 7.4f,
                o.y + 20f + Mathf.Sin(_ang * 2f) * 1.15f,
                o.z + Mathf.Sin(_ang) * 7.4f);
        }

        /// <summary>
        /// Silently does nothing when the Animation component or the named clip is missing, so
        /// unset clip names are harmless.
        /// </summary>
        void PlayClipSafe(string clipName, float fadeSec = 0.12f, float speed = 1f)
        {
            if (hawkAnim == null || string.IsNullOrEmpty(clipName) || hawkAnim.GetClip(clipName) == null) return;
            var st = hawkAnim[clipName];
            if (st != null) st.speed = speed;
            hawkAnim.CrossFade(clipName, fadeSec);
        }

        /// <summary>
        /// The flag is set before the validity checks, so a strike whose target already died still
        /// counts as spent and is not retried during the hold.
        /// </summary>
        void TriggerStrikeHit()
        {
            if (_strikeDealt) return;
            _strikeDealt = true;
            if (_diveTarget == null || _diveTarget.IsDead || wm == null || wm.Stats == null || wm.Stats.IsDead || wm.PlayerCtrl == null)
                return;

            RensarenAudioManager.Instance?.PlaySfx("csk_bow_hawk_attack.wav", 0.85f);

            Vector3 hitAnchor = _diveTarget.transform.position + Vector3.up * 8.8f;
            RensarenEfpRuntime.SpawnPhaseEfp("hiteffect/hit_3_normal.efp", hitAnchor, Quaternion.identity, tint, 0.65f, null, 0.82f, 0f, 1f, false, false);
            if (isLightningHawk)
            {
                RensarenEfpRuntime.SpawnPhaseEfp("skill/china/bow_bird_a.efp", hitAnchor, Quaternion.identity, tint, 0.58f, null, 1.15f, 0f, 1f, false, false);
            }

            // Damage is floored at 25. The lightning flag is passed through, and the player's
            // transform is given as the source.
            _diveTarget.TakeDamage(Mathf.Max(25, atkDmg), isLightningHawk, wm.PlayerCtrl.transform);
        }

        void Update()
        {
            float dt = Time.deltaTime;
            remainingSec -= dt;
            if (remainingSec <= 0f || wm == null || wm.Stats == null || wm.PlayerCtrl == null || wm.Stats.IsDead)
            {
                Destroy(gameObject);
                return;
            }

            if (ownerRoot == null) ownerRoot = wm.PlayerCtrl.transform;

            // When skillId is set, the hawk lives only while the player has an active buff with
            // that skill id.
            if (skillId > 0 && !wm.Stats.ActiveBuffs.Exists(b => b.skillId == skillId))
            {
                Destroy(gameObject);
                return;
            }

            // Advances 1.45 radians per second, so one lap takes about 4.3 s.
            _ang += dt * 1.45f;

            // Keeps the position from before this frame's move, because every state turns the bird
            // along the distance it moved this frame.
            Vector3 pos0 = transform.position;
            // Farther than 165 from the owner, the hawk snaps straight to the orbit point and
            // drops any dive in progress.
            if (Vector3.Distance(transform.position, ownerRoot.position) > 165f)
            {
                _diveState = 0;
                _diveTarget = null;
                transform.position = ComputeOrbitWorldPos();
                PlayClipSafe(flyClipName, 0.1f);
                return;
            }

            if (_diveState == 1)
            {
                // The dive lasts 0.24 s as _diveT goes from 0 to 1.
                _diveT += dt / 0.24f;
                // If the target is gone, the point 14.5 below the last anchor is used as its
                // position, so the dive keeps heading to roughly the last place it was aimed at.
                Vector3 tp = _diveTarget != null && !_diveTarget.IsDead ? _diveTarget.transform.position : _diveStrikeAnchorW - Vector3.up * 14.5f;
                Vector3 flat = tp - _diveStartW;
                flat.y = 0f;
                Vector3 faceDir = flat.sqrMagnitude > 0.01f ? flat.normalized : _strikeFaceDir;
                _strikeFaceDir = faceDir;

                bool hasSwoopClip = !string.IsNullOrEmpty(attackClipName) && hawkAnim != null && hawkAnim.GetClip(attackClipName) != null;
                // With a swoop clip, the end point is 15.5 above the target and 7.5 back along the
                // facing. Without one, it is 10.2 directly above and the hit lands on arrival.
                Vector3 endW = hasSwoopClip
                    ? tp + Vector3.up * 15.5f - faceDir * 7.5f
                    : tp + Vector3.up * 10.2f;
                _diveStrikeAnchorW = endW;

                float u0 = Mathf.Clamp01(_diveT);
                // Smoothstep easing: u0 of 0.25 gives about 0.156 and 0.5 gives 0.5, so the dive
                // starts and ends slowly.
                float u = u0 * u0 * (3f - 2f * u0);
                Vector3 mid = Vector3.Lerp(_diveStartW, endW, u);
                // Adds an upward bump that is zero at both ends and peaks at 1.8 mid-dive.
                float arc = Mathf.Sin(u0 * Mathf.PI) * 1.8f;
                mid.y += arc;
                transform.position = mid;

                Vector3 seg = mid - pos0;
                // Skips turning when the bird moved less than 0.02 units, which keeps LookRotation
                // away from near-zero vectors.
                if (seg.sqrMagnitude > 0.0004f)
                {
                    var wantD = Quaternion.LookRotation(seg.normalized, Vector3.up);
                    transform.rotation = Quaternion.Slerp(transform.rotation, wantD, Mathf.Clamp01(dt * 14f));
                }

                if (u0 >= 1f)
                {
                    // Re-arms the strike so the hold or the direct hit below can deal exactly one
                    // hit.
                    _strikeDealt = false;
                    if (hasSwoopClip)
                    {
                        _diveState = 2;
                        _diveT = 0f;
                        transform.rotation = Quaternion.LookRotation(faceDir, Vector3.up);
                        PlayClipSafe(attackClipName, 0.06f, 1.05f);
                    }
                    else
                    {
                        // With no swoop clip, the hit lands at once and the climb starts from the
                        // current position.
                        TriggerStrikeHit();
                        _diveState = 3;
                        _diveT = 0f;
                        _diveStartW = transform.position;
                    }
                }
                return;
            }

            if (_diveState == 2)
            {
                _diveT += dt;
                if (_diveTarget != null && !_diveTarget.IsDead)
                {
                    Vector3 look = _diveTarget.transform.position - transform.position;
                    look.y = 0f;
                    if (look.sqrMagnitude > 0.04f)
                    {
                        var wantL = Quaternion.LookRotation(look.normalized, Vector3.up);
                        transform.rotation = Quaternion.Slerp(transform.rotation, wantL, Mathf.Clamp01(dt * 10f));
                    }
                }

                // The strike lands 0.36 s into a hold that ends at 0.82 s.
                const float StrikeMarkSec = 0.36f;
                if (!_strikeDealt && _diveT >= StrikeMarkSec)
                    TriggerStrikeHit();

                if (_diveT >= 0.82f)
                {
                    _diveState = 3;
                    _diveT = 0f;
                    _diveStartW = transform.position;
                    PlayClipSafe(flyClipName, 0.14f, 1.15f);
                }
                return;
            }

            if (_diveState == 3)
            {
                // The climb lasts 0.38 s. The orbit point is recomputed each frame because it
                // keeps moving with the owner and the angle.
                _diveT += dt / 0.38f;
                float u0 = Mathf.Clamp01(_diveT);
                float u = u0 * u0 * (3f - 2f * u0);
                Vector3 dest = ComputeOrbitWorldPos();
                Vector3 mid = Vector3.Lerp(_diveStartW, dest, u);
                float arc = Mathf.Sin(u0 * Mathf.PI) * 1.4f;
                mid.y += arc;
                transform.position = mid;
                Vector3 seg = mid - pos0;
                if (seg.sqrMagnitude > 0.0004f)
                {
                    var wantRiB = Quaternion.LookRotation(seg.normalized, Vector3.up);
                    transform.rotation = Quaternion.Slerp(transform.rotation, wantRiB, Mathf.Clamp01(dt * 10f));
                }

                if (u0 >= 1f)
                {
                    _diveState = 0;
                    _diveTarget = null;
                    PlayClipSafe(flyClipName, 0.15f, 1f);
                }
                return;
            }

            Vector3 p1 = ComputeOrbitWorldPos();
            float d = Vector3.Distance(transform.position, p1);
            // Exponential smoothing: at 60 fps, k of 4.2 closes about 6.8% of the gap per frame.
            // Beyond 18 units, k of 6.5 closes about 10%.
            float k = d > 18f ? 6.5f : 4.2f;
            Vector3 mv = Vector3.Lerp(transform.position, p1, 1f - Mathf.Exp(-k * dt));
            transform.position = mv;

            Vector3 seg2 = mv - pos0;
            // When the bird has barely moved, it faces along the orbit tangent derived from _ang.
            Vector3 orbitFace = seg2.sqrMagnitude > 0.0004f
                ? seg2.normalized
                : new Vector3(-Mathf.Sin(_ang), 0f, Mathf.Cos(_ang));
            // Limits the vertical part of the facing to ±0.35 before renormalising.
            orbitFace.y = Mathf.Clamp(orbitFace.y, -0.35f, 0.35f);
            if (orbitFace.sqrMagnitude > 0.0001f)
            {
                // Banks 16 degrees while settled in orbit and 8 degrees while catching up from
                // farther than 18.
                float bankDeg = d > 18f ? 8f : 16f;
                Quaternion want = Quaternion.LookRotation(orbitFace.normalized, Vector3.up) * Quaternion.Euler(0f, 0f, bankDeg);
                transform.rotation = Quaternion.Slerp(transform.rotation, want, 1f - Mathf.Exp(-7.5f * dt));
            }

            if (hawkAnim != null && !string.IsNullOrEmpty(flyClipName) && hawkAnim[flyClipName] != null)
                hawkAnim[flyClipName].speed = d > 18f ? 1.35f : 1f;

            // With no attack damage set, the hawk only orbits and never dives.
            if (atkDmg > 0)
            {
                _atkCd -= dt;
                if (_atkCd <= 0f)
                {
                    // The cooldown is never shorter than 1.5 s, whatever intervalSec holds.
                    _atkCd = Mathf.Max(1.5f, intervalSec);
                    RensarenMonsterAI tm = null;
                    float maxRange = 100f;

                    Vector3 oRoot = ownerRoot.position;

                    // The player's selected monster wins if it is alive and within 100 of the
                    // owner.
                    var sel = wm.PlayerCtrl.SelectedMonster;
                    if (sel != null && !sel.IsDead && Vector3.Distance(oRoot, sel.transform.position) <= maxRange)
                    {
                        tm = sel;
                    }

                    if (tm == null)
                    {
                        // Otherwise the hawk takes the nearest engaged mob within 100, and failing
                        // that the nearest other mob within 65.
                        float bestE = maxRange;
                        RensarenMonsterAI bestE2 = null;
                        float bestNE = 65f;
                        RensarenMonsterAI bestNE2 = null;
                        for (int i = 0; i < wm.ActiveMobs.Count; i++)
                        {
                            var mm = wm.ActiveMobs[i];
                            if (mm == null || mm.IsDead) continue;
                            float dd = Vector3.Distance(oRoot, mm.transform.position);
                            if (mm.IsEngaged && dd <= bestE)
                            {
                                bestE = dd;
                                bestE2 = mm;
                            }
                            else if (dd <= bestNE)
                            {
                                bestNE = dd;
                                bestNE2 = mm;
                            }
                        }

                        tm = bestE2 ?? bestNE2;
                    }

                    if (tm != null)
                    {
                        _diveTarget = tm;
                        _diveStartW = transform.position;
                        Vector3 flat0 = tm.transform.position - transform.position;
                        flat0.y = 0f;
                        _strikeFaceDir = flat0.sqrMagnitude > 0.01f ? flat0.normalized : transform.forward;
                        // Seeds the anchor so that a target lost on the first dive frame still
                        // yields a position one unit above where it stood.
                        _diveStrikeAnchorW = tm.transform.position + Vector3.up * 15.5f;
                        _diveState = 1;
                        _diveT = 0f;
                        _strikeDealt = false;
                        // Plays the fly clip faster during the dive. The attack clip only starts
                        // in the hold state.
                        PlayClipSafe(flyClipName, 0.08f, 1.45f);
                    }
                }
            }
        }
    }
}

/*
 * Moves short-lived visual projectiles frame by frame and links their arrival to impact or damage
 * callbacks. The single-shot mover goes from a start point to an end point over a set duration,
 * with an optional speed ramp, vertical and sideways sine arcs, and wobble. The two hop movers fly
 * one curved or jagged segment per target in a list and call back at each target. The piercing
 * mover travels a straight, terrain-following line and calls back as it passes each target's
 * distance along that line. Each mover is set up by a Begin call before its Update runs, follows
 * live targets while flying, and destroys its own game object after a final fade or follow-through
 * window.
 */
using System;
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>
    /// Flies one projectile from a fixed start to a possibly moving end over _dur seconds. On
    /// arrival it runs either the caller's callback or the skill's default impact, releases its
    /// trail children so they can fade, and destroys itself.
    /// </summary>
    public class RensarenEfpProjectileMover : MonoBehaviour
    {
        /// <summary>
        /// Begin must run before the first Update, because all flight state, including _dur, is
        /// only filled here. A negative arcHeightOverride means "pick automatically", and the
        /// accelStart/End pair takes priority over accelerate100To400.
        /// </summary>
        public void Begin(Vector3 from, Vector3 to, float dur, RensarenSkillDef sk, Color col, Transform targetTf = null,
            float arcHeightOverride = -1f, float lateralArc = 0f, bool accelerate100To400 = false, float wobbleDeg = 0f, float wobblePhase = 0f, Action onArrive = null,
            Transform rollMeshTf = null, float accelStartSpeed = 0f, float accelEndSpeed = 0f)
        {
            _from = from;
            _to = to;
            // The 0.05 s floor keeps _t / _dur finite. For example, dur = 0 becomes 0.05, so the
            // flight lasts about three frames at 60 fps.
            _dur = Mathf.Max(0.05f, dur);
            _sk = sk;
            _col = col;
            _targetTf = targetTf;
            _onArrive = onArrive;
            _rollMeshTf = rollMeshTf;
            bool isSlashWave = sk != null && !string.IsNullOrEmpty(sk.projMesh) && sk.projMesh.Contains("sword_skill_");
            // Only meshes whose name contains "sword_skill_" get an automatic arc, and it scales
            // with distance. Distance 80 gives 9.6, distance 30 gives 3.6 raised to 6.5, and
            // distance 200 gives 24 capped at 14. Other projectiles fly flat unless an override is
            // given.
            _arcHeight = arcHeightOverride >= 0f ? arcHeightOverride : (isSlashWave ? Mathf.Clamp(Vector3.Distance(from, to) * 0.12f, 6.5f, 14f) : 0f);
            _lateralArc = lateralArc;
            _accel100To400 = accelerate100To400;
            // Win64 <c>CrossCtrl::Update</c> accel path — velocity integral <c>v0*t + 0.5*(v1-v0)*t²</c>.
            _accelV0 = accelStartSpeed;
            _accelV1 = accelEndSpeed;
            _wobbleDeg = wobbleDeg;
            _wobblePhase = wobblePhase;
            // The sideways axis comes from the horizontal start-to-end direction and is fixed
            // here, so lateral bending keeps this axis even when a tracked target moves later.
            Vector3 horiz = to - from;
            horiz.y = 0f;
            // If start and end share X and Z (a vertical shot), the cross product would be zero,
            // so world forward is used instead. This makes the right axis world +X.
            if (horiz.sqrMagnitude < 0.001f) horiz = Vector3.forward;
            _rightAxis = Vector3.Cross(Vector3.up, horiz.normalized).normalized;
        }

        /// <summary>
        /// Each frame advances elapsed time, maps it to progress u in [0,1], re-aims at a tracked
        /// target, adds the arc offsets, turns the projectile to face its movement, and handles
        /// arrival once u reaches 1.
        /// </summary>
        void Update()
        {
            _t += Time.deltaTime;
            float u = Mathf.Clamp01(_t / _dur);
            // _from stays fixed while _to follows the live target 8.5 units above its pivot, so
            // the straight-line part of the path bends toward a moving target.
            if (_targetTf != null)
                _to = _targetTf.position + Vector3.up * 8.5f;
            // eased is the fraction of the start-to-end line covered. With v0 = 100, v1 = 400 and
            // u = 0.5: (50 + 150 × 0.25) / 250 = 0.35, and at u = 1: (100 + 150) / 250 = 1. The
            // fixed ramp gives 0.13 + 0.185 = 0.315 at u = 0.5. Both speeds must exceed 1 and
            // differ by more than 1, otherwise the next branch is used.
            float eased;
            // Win64 CrossCtrl::Update speed path — integral of <c>v0 + (v1-v0)*u</c> over <c>[0, u]</c>,
            // normalised by average so the full flight reaches the target at <c>u = 1</c>.
            if (_accelV0 > 1f && _accelV1 > 1f && Mathf.Abs(_accelV1 - _accelV0) > 1f)
                eased = (_accelV0 * u + 0.5f * (_accelV1 - _accelV0) * u * u) / (0.5f * (_accelV0 + _accelV1));
            else if (_accel100To400)
                eased = 0.26f * u + 0.74f * u * u;
            else
                eased = u;
            Vector3 mid = Vector3.Lerp(_from, _to, eased);
            // sin(u·π) is 0 at both ends and peaks at u = 0.5, so the vertical and lateral bulges
            // never move the launch or landing point. A negative _lateralArc bends the path to the
            // left of travel.
            float sinW = Mathf.Sin(u * Mathf.PI);
            if (_arcHeight > 0.01f)
                mid.y += sinW * _arcHeight;
            if (Mathf.Abs(_lateralArc) > 0.01f)
                mid += _rightAxis * (_lateralArc * sinW);

            // The heading comes from the previous frame's position, which is why the position is
            // written only after the rotation. Tiny moves are skipped so LookRotation never
            // receives a zero vector.
            Vector3 delta = mid - transform.position;
            if (delta.sqrMagnitude > 0.0001f)
            {
                Vector3 fwd = delta.normalized;
                // When travel is almost straight up or down, forward and world up are nearly
                // parallel and LookRotation would be unstable, so world forward serves as the up
                // reference.
                Vector3 upRef = Mathf.Abs(Vector3.Dot(fwd, Vector3.up)) > 0.99f ? Vector3.forward : Vector3.up;
                Quaternion look = Quaternion.LookRotation(fwd, upRef);
                // Optional tip flip / wobble (axe flip, snipe in-flight wobble)
                if (Mathf.Abs(_wobbleDeg) > 0.1f)
                    look *= Quaternion.Euler(0f, 0f, Mathf.Sin(_t * 18f + _wobblePhase) * _wobbleDeg);
                transform.rotation = look;
            }
            // The roll mesh turns at 1080°/s, three full turns a second, independent of flight
            // progress.
            if (_rollMeshTf != null)
                _rollMeshTf.Rotate(0f, 0f, 1080f * Time.deltaTime, Space.Self);
            transform.position = mid;

            // The final frame has already placed the projectile exactly at _to, since u clamps to
            // 1.
            if (u >= 1f)
            {
                // A caller callback replaces the default impact entirely. If both the callback and
                // the skill are null, nothing is spawned.
                if (_onArrive != null)
                {
                    _onArrive();
                }
                else if (_sk != null)
                {
                    // _to was lifted 8.5 units above the target pivot, so subtracting 7.5 puts the
                    // impact 1 unit above the pivot when a target is tracked.
                    Vector3 hitPos = _to - Vector3.up * 7.5f;
                    // The skill's hit phase effect is tried first. The generic impact VFX is
                    // spawned only when that call returns false, using its area form when
                    // aoeRadius exceeds 1.
                    if (!RensarenEfpRuntime.SpawnPhaseEfp(_sk.hitEfp, hitPos, Quaternion.identity, _col, 0.9f))
                        RensarenVfxPlayer.SpawnSkillImpactVfx(_sk, hitPos, _sk.aoeRadius > 1f);
                }

                // These checks match substrings of projEfp without regard to case. For the ice
                // match, the children are left attached, so they are destroyed together with this
                // object.
                bool iceFollowThrough = _sk != null && !string.IsNullOrEmpty(_sk.projEfp)
                    && _sk.projEfp.IndexOf("cold_gigongsul_ice_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool fireBoltA = _sk != null && !string.IsNullOrEmpty(_sk.projEfp)
                    && _sk.projEfp.IndexOf("wizard_fire_bolt_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool fireBoltB = _sk != null && !string.IsNullOrEmpty(_sk.projEfp)
                    && _sk.projEfp.IndexOf("wizard_fire_bolt_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (!iceFollowThrough)
                {
                    // The loop runs backward because SetParent(null) removes the child from this
                    // transform, which would shift the indices of the children after it.
                    for (int i = transform.childCount - 1; i >= 0; i--)
                    {
                        Transform child = transform.GetChild(i);
                        if (child.name == "ProjEfp")
                        {
                            // With worldPositionStays set to true, the detached effect keeps its
                            // current world position instead of snapping elsewhere.
                            child.SetParent(null, true);
                            RensarenEfpGraphInstance efpInst = child.GetComponent<RensarenEfpGraphInstance>();
                            if (efpInst != null)
                            {
                                // Each fire bolt gets its own trail-fade time (0.68 s or 0.45 s),
                                // and every other effect graph gets a 0.24 s fade-out.
                                if (fireBoltB) efpInst.DetachForTrailFade(0.68f);
                                else if (fireBoltA) efpInst.DetachForTrailFade(0.45f);
                                else efpInst.BeginFadeOut(0.24f);
                            }
                            else
                                Destroy(child.gameObject, 0.24f);
                        }
                        else if (child.name == "CoreTrail")
                        {
                            // The core trail is detached so it can outlive the projectile by 0.24
                            // s.
                            child.SetParent(null, true);
                            Destroy(child.gameObject, 0.24f);
                        }
                    }
                }

                Destroy(gameObject);
            }
        }

        Vector3 _from;
        Vector3 _to;
        Vector3 _rightAxis;
        float _dur;
        /// <summary>
        /// Elapsed flight time. It is advanced only in Update and starts at zero on a newly added
        /// component.
        /// </summary>
        float _t;
        float _arcHeight;
        float _lateralArc;
        float _wobbleDeg;
        float _wobblePhase;
        float _accelV0;
        float _accelV1;
        bool _accel100To400;
        RensarenSkillDef _sk;
        Color _col;
        Transform _targetTf;
        Transform _rollMeshTf;
        Action _onArrive;
    }

    /// <summary>United slash-wave hops (Katar / Sword <c>MAGICSP_*</c>) — follows live mob transforms like Windows.</summary>
    public class RensarenEfpSplashSwordMover : MonoBehaviour
    {
        /// <summary>
        /// A filtered copy of the caller's list. Begin drops null entries, so hop indices count
        /// only non-null targets. The capacity of 4 is only an initial size.
        /// </summary>
        readonly System.Collections.Generic.List<RensarenMonsterAI> _targets = new System.Collections.Generic.List<RensarenMonsterAI>(4);
        float _speed = 400f;
        float _segDur = 0.25f;
        float _arcH = 8.5f;
        float _latArc = 6.5f;

        /// <summary>
        /// The list is copied, so the caller may reuse or change theirs. With an empty list, a
        /// single hop flies to fallbackPos and calls back with index 0 and a null mob.
        /// </summary>
        public void Begin(Vector3 startPos, System.Collections.Generic.List<RensarenMonsterAI> hopTargets, Vector3 fallbackPos, float speedUnitsPerSec, Action<int, RensarenMonsterAI, Vector3> onHopArrive)
        {
            _targets.Clear();
            if (hopTargets != null)
                for (int i = 0; i < hopTargets.Count; i++)
                    if (hopTargets[i] != null) _targets.Add(hopTargets[i]);
            _fallbackPos = fallbackPos;
            // Speed has a floor of 180, so a requested 100 becomes 180.
            _speed = Mathf.Max(180f, speedUnitsPerSec);
            _onHopArrive = onHopArrive;
            _hopIdx = 0;
            _inFollowThrough = false;
            StartSegment(startPos);
        }

        Vector3 _segFrom, _segTo, _segRight, _fallbackPos, _followThroughDir;
        float _segT;
        int _hopIdx;
        bool _inFollowThrough;
        float _followThroughT;
        Action<int, RensarenMonsterAI, Vector3> _onHopArrive;

        /// <summary>
        /// Sets up the hop at _hopIdx, running from fromPos to the current target, or to the
        /// fallback point once targets run out, lifted 8.5 units.
        /// </summary>
        void StartSegment(Vector3 fromPos)
        {
            _segFrom = fromPos;
            _segT = 0f;
            RensarenMonsterAI mob = _hopIdx < _targets.Count ? _targets[_hopIdx] : null;
            _segTo = (mob != null ? mob.transform.position : _fallbackPos) + Vector3.up * 8.5f;
            float chord = Vector3.Distance(_segFrom, _segTo);
            // With speed 400, a chord of 100 gives 0.25 s. A chord of 20 gives 0.05 s, raised to
            // 0.16 s on the first hop or 0.14 s after it. A chord of 300 gives 0.75 s, capped at
            // 0.44 s. Actual speed therefore only roughly matches _speed.
            _segDur = Mathf.Clamp(chord / _speed, _hopIdx == 0 ? 0.16f : 0.14f, 0.44f);
            // For a chord of 100, the first hop gets an arc of 11, and later hops get 14 capped at
            // 11.
            _arcH = _hopIdx == 0 ? Mathf.Clamp(chord * 0.11f, 6.5f, 13f) : Mathf.Clamp(chord * 0.14f, 5f, 11f);
            // Even hops bend right and odd hops bend left, which gives the zigzag between targets.
            // A chord of 100 gives 13, capped at 11.5.
            float side = _hopIdx % 2 == 0 ? 1f : -1f;
            _latArc = side * Mathf.Clamp(chord * 0.13f, 4.5f, 11.5f);
            Vector3 horiz = _segTo - _segFrom;
            horiz.y = 0f;
            if (horiz.sqrMagnitude < 0.001f) horiz = transform.forward;
            _segRight = Vector3.Cross(Vector3.up, horiz.normalized).normalized;
        }

        /// <summary>
        /// Runs in two phases: hop flight, then a short straight follow-through after the last hop.
        /// </summary>
        void Update()
        {
            if (_inFollowThrough)
            {
                _followThroughT += Time.deltaTime;
                // Continue straight at the last mob for a beat after the final hop — keeps the wave alive.
                transform.position += _followThroughDir * (_speed * 0.65f * Time.deltaTime);
                if (_followThroughT >= 0.14f)
                    Destroy(gameObject);
                return;
            }

            _segT += Time.deltaTime;
            float u = Mathf.Clamp01(_segT / Mathf.Max(0.05f, _segDur));
            RensarenMonsterAI mob = _hopIdx < _targets.Count ? _targets[_hopIdx] : null;
            // The end point follows a target only while it is alive. Once the target dies, _segTo
            // keeps its last tracked position.
            if (mob != null && !mob.IsDead)
                _segTo = mob.transform.position + Vector3.up * 8.5f;

            Vector3 mid = Vector3.Lerp(_segFrom, _segTo, u);
            float sinW = Mathf.Sin(u * Mathf.PI);
            mid.y += sinW * _arcH;
            mid += _segRight * (_latArc * sinW);
            Vector3 delta = mid - transform.position;
            if (delta.sqrMagnitude > 0.0001f)
            {
                // Slight roll on the sword, not a full tumble — Win64 frame shows the edge leading.
                float spin = (_latArc >= 0f ? -20f : 20f) * sinW;
                // The roll leans up to 20° against the side of the lateral bend, scaled by the arc
                // so it is zero at both ends of the hop.
                transform.rotation = Quaternion.LookRotation(delta.normalized) * Quaternion.Euler(0f, 0f, spin);
                // Records the last movement direction so the follow-through keeps the same
                // heading.
                _followThroughDir = delta.normalized;
            }
            transform.position = mid;

            if (u >= 1f)
            {
                // Removing the 8.5 lift reports the hit at pivot height. The mob passed on may be
                // null or already dead.
                Vector3 hitPos = _segTo - Vector3.up * 8.5f;
                _onHopArrive?.Invoke(_hopIdx, mob, hitPos);
                _hopIdx++;
                if (_hopIdx < _targets.Count)
                    StartSegment(transform.position);
                else
                {
                    _inFollowThrough = true;
                    _followThroughT = 0f;
                    // If the wave never moved far enough to record a heading, the follow-through
                    // uses its facing direction.
                    if (_followThroughDir.sqrMagnitude < 0.01f)
                        _followThroughDir = transform.forward;
                }
            }
        }
    }

    /// <summary>
    /// Versus your client's <c>SkillStar</c> filter: <c>EffCore lightning_jacpum_b</c> + <c>lightning_jacpum_damage_e</c>,
    /// named skill <c>MAGE_CHAINLIGHTNING</c>. Single-chain when Win/United drop a fragment — server still walks <c>SKILLTYPE_STRIKING</c> targets.
    /// </summary>
    public class RensarenEfpChainLightningMover : MonoBehaviour
    {
        readonly System.Collections.Generic.List<RensarenMonsterAI> _targets = new System.Collections.Generic.List<RensarenMonsterAI>(4);
        float _speed = 400f;
        float _segDur = 0.14f;

        public void Begin(Vector3 startPos, System.Collections.Generic.List<RensarenMonsterAI> hopTargets, Vector3 fallbackPos, float speedUnitsPerSec,
            RensarenEfpGraphInstance efpInst, Action<int, RensarenMonsterAI, Vector3> onHopArrive)
        {
            _targets.Clear();
            if (hopTargets != null)
                for (int i = 0; i < hopTargets.Count; i++)
                    if (hopTargets[i] != null) _targets.Add(hopTargets[i]);
            _fallbackPos = fallbackPos;
            // The speed floor is 240, and the effect graph is kept so its trail can be faded after
            // the last hop.
            _speed = Mathf.Max(240f, speedUnitsPerSec);
            _efpInst = efpInst;
            _onHopArrive = onHopArrive;
            _hopIdx = 0;
            _fadingOut = false;
            StartSegment(startPos);
        }

        Vector3 _segFrom, _segTo, _segRight, _segUp, _fallbackPos;
        float _segT;
        float _fadeT;
        int _hopIdx;
        bool _fadingOut;
        RensarenEfpGraphInstance _efpInst;
        Action<int, RensarenMonsterAI, Vector3> _onHopArrive;

        /// <summary>
        /// Unlike the sword mover, the direction here keeps its vertical part, so the right and up
        /// jog axes are perpendicular to the real 3D segment. Targets are lifted 11 units.
        /// </summary>
        void StartSegment(Vector3 fromPos)
        {
            _segFrom = fromPos;
            _segT = 0f;
            RensarenMonsterAI mob = _hopIdx < _targets.Count ? _targets[_hopIdx] : null;
            _segTo = (mob != null ? mob.transform.position : _fallbackPos) + Vector3.up * 11f;
            float chord = Vector3.Distance(_segFrom, _segTo);
            // A chord of 60 at speed 400 gives 0.15 s. The result is held between 0.06 s and 0.42
            // s.
            _segDur = Mathf.Clamp(chord / _speed, 0.06f, 0.42f);
            Vector3 horiz = _segTo - _segFrom;
            if (horiz.sqrMagnitude < 0.001f) horiz = transform.forward;
            horiz.Normalize();
            _segRight = Vector3.Cross(Vector3.up, horiz);
            // For a purely vertical segment, Cross(up, horiz) is zero, so world right is used and
            // the up axis is built from it.
            if (_segRight.sqrMagnitude < 0.001f) _segRight = Vector3.right;
            _segRight.Normalize();
            _segUp = Vector3.Cross(horiz, _segRight).normalized;
        }

        /// <summary>Deterministic jog per hop so the bolt does not read as a laser.</summary>
        static float ChainKink(int hop, int idx, int salt)
        {
            // Knots 0 and 5 are the segment endpoints and return 0, so the bolt leaves from and
            // lands exactly on its points. Only knots 1 to 4 jog.
            if (idx <= 0 || idx >= 5) return 0f;
            // Integer mixing of hop, knot and salt, with unchecked wraparound. The same inputs
            // give the same value every frame, so the jag shape stays still during a hop while
            // differing between hops and between the lateral (salt 1) and vertical (salt 2) axes.
            uint h = unchecked((uint)(hop * 197 + idx * 71 + salt * 31) * 747796405u + 2891336453u);
            h = ((h >> (int)((h >> 28) + 4u)) ^ h) * 277803737u;
            h = (h >> 22) ^ h;
            // The low 24 bits are scaled to the range [-1, 1].
            float r = (h & 0x00FFFFFFu) / 16777215f * 2f - 1f;
            // The result's size is between 0.55 and 1.0, so every interior knot jogs visibly. Its
            // sign is the knot-parity sign multiplied by the sign of r.
            return (idx % 2 == 1 ? 1f : -1f) * (0.55f + 0.45f * Mathf.Abs(r)) * Mathf.Sign(r == 0f ? 1f : r);
        }

        void Update()
        {
            // After the last hop the mover only waits 0.48 s; the trail fade runs in the effect
            // graph itself.
            if (_fadingOut)
            {
                _fadeT += Time.deltaTime;
                if (_fadeT >= 0.48f)
                    Destroy(gameObject);
                return;
            }

            _segT += Time.deltaTime;
            float u = Mathf.Clamp01(_segT / Mathf.Max(0.04f, _segDur));
            RensarenMonsterAI mob = _hopIdx < _targets.Count ? _targets[_hopIdx] : null;
            if (mob != null && !mob.IsDead)
                _segTo = mob.transform.position + Vector3.up * 11f;

            Vector3 mid = Vector3.Lerp(_segFrom, _segTo, u);
            // Progress is split into five spans between knots. At u = 0.5, along = 2.5, i0 = 2 and
            // lf = 0.5, halfway between knots 2 and 3. At u = 1, i0 is capped at 4 and lf = 1,
            // which lands on knot 5, where the offset is zero.
            float along = u * 5f;
            int i0 = Mathf.Clamp(Mathf.FloorToInt(along), 0, 4);
            float lf = along - i0;
            float lateral = Mathf.Lerp(ChainKink(_hopIdx, i0, 1), ChainKink(_hopIdx, i0 + 1, 1), lf) * 3.8f;
            float vert = Mathf.Lerp(ChainKink(_hopIdx, i0, 2), ChainKink(_hopIdx, i0 + 1, 2), lf) * 2.1f;
            Vector3 pos = mid + _segRight * lateral + _segUp * vert;
            Vector3 delta = pos - transform.position;
            if (delta.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(delta.normalized, Vector3.up);
            transform.position = pos;

            if (u >= 1f)
            {
                Vector3 hitPos = _segTo - Vector3.up * 11f;
                _onHopArrive?.Invoke(_hopIdx, mob, hitPos);
                _hopIdx++;
                if (_hopIdx < _targets.Count)
                    StartSegment(_segTo);
                else
                {
                    _fadingOut = true;
                    _fadeT = 0f;
                    if (_efpInst != null)
                        _efpInst.DetachForTrailFade(0.45f);
                }
            }
        }
    }

    /// <summary>
    /// Win64 (<c>CrossAttackMissile*Node</c> / <c>CrossCtrl::Crash</c>): one spear ticks damage on <b>each</b>
    /// <c>SKILLTYPE_STRIKING</c> mob along the cast line — not a multi-hop chain like Katar slash waves to distinct targets.
    /// </summary>
    public class RensarenEfpPiercingSpearMover : MonoBehaviour
    {
        /// <summary>
        /// A struct held in a list: every change is made on a copy and written back with _slots[i]
        /// = s. projDist is how far along the line the mob is met, and hit ensures one callback per
        /// slot.
        /// </summary>
        struct PierceSlot
        {
            public RensarenMonsterAI mob;
            public float projDist;
            public bool hit;
        }

        readonly System.Collections.Generic.List<PierceSlot> _slots = new System.Collections.Generic.List<PierceSlot>(4);
        Vector3 _startPos;
        Vector3 _dir;
        float _flightDist;
        float _speed;
        float _traveled;
        float _fadeTimer;
        bool _fadingOut;
        int _hitsDealt;
        Transform _spinMeshTf;
        RensarenEfpGraphInstance _efpInst;
        Action<int, RensarenMonsterAI, Vector3> _onPierce;

        /// <param name="pierceTargets">Ordered along <paramref name="flatDir"/> (closest projection first).</param>
        public void Begin(Vector3 startPos, Vector3 flatDir, float flightDist, float speedUnitsPerSec,
            Transform spinMeshTf, RensarenEfpGraphInstance efpInst, System.Collections.Generic.List<RensarenMonsterAI> pierceTargets,
            Action<int, RensarenMonsterAI, Vector3> onPierce)
        {
            _startPos = startPos;
            _dir = flatDir.normalized;
            // The flight is at least 32 units long and the speed at least 160.
            _flightDist = Mathf.Max(32f, flightDist);
            _speed = Mathf.Max(160f, speedUnitsPerSec);
            _spinMeshTf = spinMeshTf;
            _efpInst = efpInst;
            _onPierce = onPierce;
            _traveled = 0f;
            _hitsDealt = 0;
            _fadingOut = false;
            _fadeTimer = 0f;
            _slots.Clear();
            if (pierceTargets != null)
            {
                for (int i = 0; i < pierceTargets.Count; i++)
                {
                    RensarenMonsterAI m = pierceTargets[i];
                    // Targets that are null or already dead when the cast starts get no slot.
                    if (m == null || m.IsDead) continue;
                    Vector3 rel = m.transform.position - _startPos;
                    rel.y = 0f;
                    // Only the distance along the line counts, not the sideways offset. With
                    // flightDist 120, a mob behind the caster at -10 is met at 6, and one at 200
                    // is met at 120.
                    float proj = Mathf.Clamp(Vector3.Dot(rel, _dir), 6f, _flightDist);
                    _slots.Add(new PierceSlot { mob = m, projDist = proj, hit = false });
                }
                // Slots are sorted by distance so callbacks fire in the order the spear reaches
                // them, whatever order the caller used.
                _slots.Sort((a, b) => a.projDist.CompareTo(b.projDist));
            }
        }

        void Update()
        {
            float dt = Time.deltaTime;
            // The spin continues during the fade-out phase too.
            if (_spinMeshTf != null)
                _spinMeshTf.Rotate(0f, 0f, 1080f * dt, Space.Self);

            if (_fadingOut)
            {
                _fadeTimer += dt;
                if (_fadeTimer >= 0.24f)
                    Destroy(gameObject);
                return;
            }

            _traveled += _speed * dt;
            float d = Mathf.Min(_traveled, _flightDist);
            Vector3 pos = _startPos + _dir * d;
            float sampled = RensarenWorldManager.SampleTerrainY(pos, _startPos.y - 9.5f);
            // Height blends from the launch height to 9.5 above terrain over the first 35 units,
            // so the spear starts at the caster's hand height. At d = 17.5 it is halfway.
            pos.y = Mathf.Lerp(_startPos.y, sampled + 9.5f, Mathf.Clamp01(d / 35f));
            transform.position = pos;

            for (int i = 0; i < _slots.Count; i++)
            {
                PierceSlot s = _slots[i];
                if (s.hit) continue;
                // A slot fires 4 units before its point, and several slots can fire in the same
                // frame.
                if (_traveled >= s.projDist - 4f)
                {
                    s.hit = true;
                    _slots[i] = s;
                    // If the mob has died or been destroyed, the hit point falls back to 8.5 units
                    // below the spear.
                    Vector3 tgt = s.mob != null && !s.mob.IsDead ? s.mob.transform.position : pos - Vector3.up * 8.5f;
                    // The first argument counts hits dealt so far, not the slot index.
                    _onPierce?.Invoke(_hitsDealt, s.mob, tgt);
                    _hitsDealt++;
                }
            }

            if (_traveled >= _flightDist)
            {
                // Any slot still unhit fires here, keeping one callback per slot.
                for (int i = 0; i < _slots.Count; i++)
                {
                    PierceSlot s = _slots[i];
                    if (s.hit) continue;
                    s.hit = true;
                    _slots[i] = s;
                    Vector3 tgt = s.mob != null && !s.mob.IsDead ? s.mob.transform.position : pos - Vector3.up * 8.5f;
                    _onPierce?.Invoke(_hitsDealt, s.mob, tgt);
                    _hitsDealt++;
                }

                // The spear mesh is hidden, the effect fades over 0.2 s, and the object is
                // destroyed 0.24 s later.
                if (_spinMeshTf != null)
                    _spinMeshTf.gameObject.SetActive(false);
                if (_efpInst != null)
                    _efpInst.BeginFadeOut(0.2f);
                _fadingOut = true;
                _fadeTimer = 0f;
            }
        }
    }
}

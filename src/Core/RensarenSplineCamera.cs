/*
 * Moves a camera using three mutually exclusive motions: Catmull-Rom keyframe splines, smoothstep
 * orbit lerps and plain position/rotation lerps. Update advances them in that priority order, with
 * the frame delta capped at 0.033 s. Poses are given in orbit form: a look-at point,
 * pitch/yaw/roll in radians and a boom distance, with the eye placed boomDist behind the point
 * along the camera's forward axis. Each method that starts a motion or sets a pose clears the
 * flags of the other motions. The spline, keyframe and orbit paths also keep the _cur* fields up
 * to date, so the next LerpToRensarenTarget starts from the pose on screen.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace RENSAREN.Core
{
    /// <summary>Spline cam with explicit Catmull-Rom eval, MSAA 4x and SMAA for max anti-aliasing.</summary>
    public class RensarenSplineCamera : MonoBehaviour
    {
        private Camera _cam;
        /// <summary>
        /// Working copy of the keyframes. Angles are unwrapped so consecutive frames differ by at
        /// most half a turn, and EvaluateSplineAt reads only this list.
        /// </summary>
        private readonly List<RensarenCameraKeyframe> _frames = new List<RensarenCameraKeyframe>();
        private bool _playingSpline;
        private bool _reverse;
        /// <summary>
        /// Spline playhead in seconds relative to the first keyframe, kept within 0.._duration. The
        /// absolute time is _t + _frames[0].timeSec.
        /// </summary>
        private float _t;
        private float _duration;
        /// <summary>
        /// Completion callbacks are copied to a local and cleared before they are invoked. A
        /// callback that starts another spline or orbit therefore keeps the new callback it
        /// installs.
        /// </summary>
        private System.Action _onSplineComplete;
        private System.Action _onOrbitComplete;

        /// <summary>
        /// Fields for the plain lerp started by LerpTo and LerpToRotation. The timing and FOV
        /// fields here are reused by the orbit lerp, which works because starting either lerp stops
        /// the other.
        /// </summary>
        private bool _lerpingTarget;
        private Vector3 _targetPos;
        private Quaternion _targetRot;
        private float _lerpElapsed;
        private Vector3 _startPos;
        private Quaternion _startRot;
        private float _startFov;
        private float _targetFov = 60f;
        private float _lerpTime = 1f;

        /// <summary>
        /// Current orbit state: the look-at point, angles in radians and boom distance. Splines,
        /// keyframes and RensarenTarget setters keep it current so an orbit lerp can start from where
        /// the camera really is.
        /// </summary>
        private Vector3 _curTarget;
        private float _curPitchRad;
        private float _curYawRad;
        private float _curRollRad;
        private float _curBoomDist;

        /// <summary>
        /// Orbit lerp endpoints. Destination angles are unwrapped near the start angles so the
        /// interpolation turns the short way round.
        /// </summary>
        private bool _lerpRensarenOrbit;
        private Vector3 _startOrbitTarget, _dstOrbitTarget;
        private float _startOrbitPitch, _dstOrbitPitch;
        private float _startOrbitYaw, _dstOrbitYaw;
        private float _startOrbitRoll, _dstOrbitRoll;
        private float _startOrbitBoom, _dstOrbitBoom;

        public Camera UnityCamera => _cam;
        public bool IsSplinePlaying => _playingSpline;
        public bool IsCameraBusy => _playingSpline || _lerpRensarenOrbit || _lerpingTarget;
        public float CurrentElapsed => _t;

        private void Awake()
        {
            _cam = GetComponent<Camera>();
            if (_cam == null) _cam = Camera.main;

            // These QualitySettings are global, so 4x MSAA and forced anisotropic filtering apply
            // to every camera, not only this one.
            QualitySettings.antiAliasing = 4;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            if (_cam != null)
            {
                _cam.allowMSAA = true;
                // URP per-camera data. SMAA runs as a post-process, so post-processing is enabled
                // on this camera as well.
                var uac = _cam.GetUniversalAdditionalCameraData();
                if (uac != null)
                {
                    uac.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                    uac.antialiasingQuality = AntialiasingQuality.High;
                    uac.renderPostProcessing = true;
                }
            }
        }

        /// <summary>
        /// Cancels every motion and drops pending callbacks without calling them. The orbit state
        /// is left as it was, so a later LerpToRensarenTarget starts from the last orbit pose, not this
        /// one.
        /// </summary>
        public void SetImmediate(Vector3 pos, Quaternion rot, float fov = 60f)
        {
            _playingSpline = false;
            _lerpingTarget = false;
            _lerpRensarenOrbit = false;
            _onSplineComplete = null;
            _onOrbitComplete = null;
            transform.SetPositionAndRotation(pos, rot);
            if (_cam != null) _cam.fieldOfView = fov;
        }

        public void SetImmediateRensarenAngles(Vector3 pos, float pitchRad, float yawRad, float rollRad, float fov = 60f)
        {
            // A boom distance of 0 puts the eye exactly at pos, so the angles rotate the camera in
            // place.
            SetImmediateRensarenTarget(pos, pitchRad, yawRad, rollRad, 0f, fov);
        }

        public void SetImmediateRensarenTarget(Vector3 targetPos, float pitchRad, float yawRad, float rollRad,
                                          float boomDist, float fov = 60f)
        {
            _playingSpline = false;
            _lerpingTarget = false;
            _lerpRensarenOrbit  = false;
            _onSplineComplete = null;
            _onOrbitComplete  = null;
            _curTarget   = targetPos;
            _curPitchRad = pitchRad;
            _curYawRad   = yawRad;
            _curRollRad  = rollRad;
            _curBoomDist = boomDist;
            var rot = RensarenAnglesToQuaternion(pitchRad, yawRad, rollRad);
            var eyePos = ComputeRensarenEyePosition(targetPos, rot, boomDist);
            transform.SetPositionAndRotation(eyePos, rot);
            // FOV values of 5 degrees or less keep the current FOV; SetImmediate, by contrast,
            // applies any value.
            if (_cam != null && fov > 5f) _cam.fieldOfView = fov;
        }

        public void SetImmediateLookAt(Vector3 eyePos, Vector3 lookAtPos, float fov = 60f)
        {
            var fwd = lookAtPos - eyePos;
            // When the eye and the look-at point are within 0.01 units of each other (squared
            // 0.0001), there is no usable direction, so the identity rotation is used.
            var rot = fwd.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(fwd.normalized, Vector3.up) : Quaternion.identity;
            SetImmediate(eyePos, rot, fov);
        }

        public void LerpTo(Vector3 targetPos, Vector3 targetLookAt, float fov, float durationSec = 1f)
        {
            _playingSpline = false;
            _lerpRensarenOrbit = false;
            _startPos = transform.position;
            _startRot = transform.rotation;
            _startFov = _cam != null ? _cam.fieldOfView : 60f;
            _targetPos = targetPos;
            var dir = targetLookAt - targetPos;
            // The look direction runs from the destination eye position, not the current one. A
            // degenerate direction keeps the start rotation, so only position and FOV change.
            _targetRot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized, Vector3.up) : _startRot;
            _targetFov = fov;
            // Duration is floored at 0.05 s so the per-frame division by _lerpTime in Update never
            // divides by zero.
            _lerpTime = Mathf.Max(0.05f, durationSec);
            _lerpElapsed = 0f;
            _lerpingTarget = true;
        }

        public void LerpToRotation(Vector3 targetPos, Quaternion targetRot, float fov, float durationSec = 1f)
        {
            _playingSpline = false;
            _lerpRensarenOrbit = false;
            _startPos = transform.position;
            _startRot = transform.rotation;
            _startFov = _cam != null ? _cam.fieldOfView : 60f;
            _targetPos = targetPos;
            _targetRot = targetRot;
            _targetFov = fov;
            _lerpTime = Mathf.Max(0.05f, durationSec);
            _lerpElapsed = 0f;
            _lerpingTarget = true;
        }

        /// <summary>Smoothstep orbit lerp — same geometry as <see cref="RensarenCameraKeyframe"/>.</summary>
        public void LerpToRensarenTarget(Vector3 targetPos, float pitchRad, float yawRad, float rollRad,
                                    float boomDist, float fov = 60f, float durationSec = 0.85f,
                                    System.Action onComplete = null)
        {
            _playingSpline = false;
            _lerpingTarget = false;
            _startOrbitTarget = _curTarget;
            _startOrbitPitch  = _curPitchRad;
            _startOrbitYaw    = _curYawRad;
            _startOrbitRoll   = _curRollRad;
            _startOrbitBoom   = _curBoomDist;
            // Without a camera the start FOV equals the target FOV, so the FOV blend changes
            // nothing.
            _startFov         = _cam != null ? _cam.fieldOfView : fov;
            _dstOrbitTarget = targetPos;
            // Example: a start yaw of 3.0 rad and a target of −3.0 rad differ by 6.0, which is
            // more than π. UnwrapNear turns the target into about 3.28 rad, so the camera turns
            // 0.28 rad instead of nearly a full circle.
            _dstOrbitPitch  = UnwrapNear(_startOrbitPitch, pitchRad);
            _dstOrbitYaw    = UnwrapNear(_startOrbitYaw, yawRad);
            _dstOrbitRoll   = UnwrapNear(_startOrbitRoll, rollRad);
            _dstOrbitBoom   = boomDist;
            _targetFov      = fov;
            _onOrbitComplete = onComplete;
            _lerpTime = Mathf.Max(0.05f, durationSec);
            _lerpElapsed = 0f;
            _lerpRensarenOrbit = true;
        }

        public void PlaySpline(List<RensarenCameraKeyframe> keyframes, bool reverse = false, System.Action onComplete = null)
        {
            _frames.Clear();
            // Fewer than two keyframes cannot form a segment. The callback fires at once, nothing
            // moves, and any running orbit or plain lerp keeps going.
            if (keyframes == null || keyframes.Count < 2)
            {
                _playingSpline = false;
                onComplete?.Invoke();
                return;
            }

            for (int i = 0; i < keyframes.Count; i++)
            {
                var kf = keyframes[i];
                if (i > 0)
                {
                    // Each frame is unwrapped against the previous, already unwrapped, frame. A
                    // yaw sequence of 3.0, −3.0, −2.8 becomes 3.0, 3.28, 3.48.
                    kf.pitchRad = UnwrapNear(_frames[i - 1].pitchRad, kf.pitchRad);
                    kf.yawRad = UnwrapNear(_frames[i - 1].yawRad, kf.yawRad);
                    kf.rollRad = UnwrapNear(_frames[i - 1].rollRad, kf.rollRad);
                }
                _frames.Add(kf);
            }

            _duration = _frames[_frames.Count - 1].timeSec - _frames[0].timeSec;
            // When keyframe times are within 0.01 s of each other, 1 s is used instead. Because
            // EvaluateSplineAt clamps past the last keyframe, the end pose then holds for the rest
            // of that second.
            if (_duration <= 0.01f) _duration = 1f;
            _reverse = reverse;
            _t = reverse ? _duration : 0f;
            _onSplineComplete = onComplete;
            _lerpingTarget = false;
            _lerpRensarenOrbit = false;
            _onOrbitComplete = null;
            _playingSpline = true;
            // Applies the start pose immediately so the next rendered frame is already on the
            // spline.
            EvaluateSplineAt(_t + _frames[0].timeSec);
        }

        public void SkipSplineToEnd()
        {
            // Jumps to the end pose (the first keyframe when reversed) and fires the completion
            // callback once.
            if (!_playingSpline || _frames.Count == 0) return;
            _t = _reverse ? 0f : _duration;
            EvaluateSplineAt(_t + _frames[0].timeSec);
            _playingSpline = false;
            var done = _onSplineComplete;
            _onSplineComplete = null;
            done?.Invoke();
        }

        private void Update()
        {
            // The delta is capped at 0.033 s, so a long frame hitch slows the motion rather than
            // skipping ahead; playback can run longer than its nominal duration.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            if (_playingSpline)
            {
                _t += _reverse ? -dt : dt;
                // Completion is decided before clamping, so the final frame still evaluates
                // exactly at the end pose before the callback runs.
                bool complete = _reverse ? _t <= 0f : _t >= _duration;
                _t = Mathf.Clamp(_t, 0f, _duration);
                EvaluateSplineAt(_t + _frames[0].timeSec);
                if (complete)
                {
                    _playingSpline = false;
                    var cb = _onSplineComplete;
                    _onSplineComplete = null;
                    cb?.Invoke();
                }
            }
            else if (_lerpRensarenOrbit)
            {
                _lerpElapsed += dt;
                float u = Mathf.Clamp01(_lerpElapsed / _lerpTime);
                // Smoothstep 3u² − 2u³ eases in and out. For example, u = 0.25 gives s ≈ 0.156 and
                // u = 0.5 gives s = 0.5.
                float s = u * u * (3f - 2f * u);
                _curTarget = Vector3.Lerp(_startOrbitTarget, _dstOrbitTarget, s);
                _curPitchRad = Mathf.Lerp(_startOrbitPitch, _dstOrbitPitch, s);
                _curYawRad = Mathf.Lerp(_startOrbitYaw, _dstOrbitYaw, s);
                _curRollRad = Mathf.Lerp(_startOrbitRoll, _dstOrbitRoll, s);
                _curBoomDist = Mathf.Lerp(_startOrbitBoom, _dstOrbitBoom, s);
                var rot = RensarenAnglesToQuaternion(_curPitchRad, _curYawRad, _curRollRad);
                var pos = ComputeRensarenEyePosition(_curTarget, rot, _curBoomDist);
                transform.SetPositionAndRotation(pos, rot);
                // FOV is blended only when the target FOV is above 5 degrees, matching the
                // 5-degree check in SetImmediateRensarenTarget, EvaluateSplineAt and
                // ApplyKeyframe.
                if (_cam != null && _targetFov > 5f) _cam.fieldOfView = Mathf.Lerp(_startFov, _targetFov, s);
                if (u >= 1f)
                {
                    _lerpRensarenOrbit = false;
                    var done = _onOrbitComplete;
                    _onOrbitComplete = null;
                    done?.Invoke();
                }
            }
            else if (_lerpingTarget)
            {
                _lerpElapsed += dt;
                float u = Mathf.Clamp01(_lerpElapsed / _lerpTime);
                float s = u * u * (3f - 2f * u);
                transform.SetPositionAndRotation(Vector3.Lerp(_startPos, _targetPos, s), Quaternion.Slerp(_startRot, _targetRot, s));
                if (_cam != null) _cam.fieldOfView = Mathf.Lerp(_startFov, _targetFov, s);
                // The plain lerp has no completion callback and leaves the orbit state untouched.
                if (u >= 1f) _lerpingTarget = false;
            }
        }

        private void EvaluateSplineAt(float absTime)
        {
            int n = _frames.Count;
            if (n == 0) return;

            // Times outside the keyframe range snap to the first or last keyframe, which also
            // covers reverse playback ending at _t = 0.
            if (absTime <= _frames[0].timeSec)
            {
                var f = _frames[0];
                ApplyKeyframe(in f);
                return;
            }
            if (absTime >= _frames[n - 1].timeSec)
            {
                var f = _frames[n - 1];
                ApplyKeyframe(in f);
                return;
            }

            int seg = 0;
            // Linear search for the segment containing absTime. A time equal to an interior
            // keyframe matches the segment that ends at that keyframe, with u = 1.
            for (int i = 0; i < n - 1; i++)
            {
                if (absTime >= _frames[i].timeSec && absTime <= _frames[i + 1].timeSec) { seg = i; break; }
            }

            // At either end the missing neighbour is replaced by the end point itself (index
            // clamped), which flattens the tangent there.
            var p0 = _frames[Mathf.Max(0, seg - 1)];
            var p1 = _frames[seg];
            var p2 = _frames[seg + 1];
            var p3 = _frames[Mathf.Min(n - 1, seg + 2)];
            float span = Mathf.Max(0.0001f, p2.timeSec - p1.timeSec);
            // u is the 0..1 position within the segment; for example, keyframes at 2 s and 4 s
            // with absTime 2.5 s give u = 0.25.
            float u = (absTime - p1.timeSec) / span;

            Vector3 pos = CatmullRom(p0.worldPos, p1.worldPos, p2.worldPos, p3.worldPos, u);
            float pitch = CatmullRomScalar(p0.pitchRad, p1.pitchRad, p2.pitchRad, p3.pitchRad, u);
            float yaw = CatmullRomScalar(p0.yawRad, p1.yawRad, p2.yawRad, p3.yawRad, u);
            float roll = CatmullRomScalar(p0.rollRad, p1.rollRad, p2.rollRad, p3.rollRad, u);
            float boom = CatmullRomScalar(p0.boomDist, p1.boomDist, p2.boomDist, p3.boomDist, u);
            // FOV is blended linearly between the two segment keyframes only, unlike the spline
            // channels.
            float fov = Mathf.Lerp(p1.fovDeg, p2.fovDeg, u);

            // The interpolated pose becomes the current orbit so that a later orbit lerp continues
            // from this point.
            _curTarget = pos;
            _curPitchRad = pitch;
            _curYawRad   = yaw;
            _curRollRad  = roll;
            _curBoomDist = boom;

            var rot = RensarenAnglesToQuaternion(pitch, yaw, roll);
            var eyePos = ComputeRensarenEyePosition(pos, rot, boom);
            transform.SetPositionAndRotation(eyePos, rot);
            if (_cam != null && fov > 5f) _cam.fieldOfView = fov;
        }

        private void ApplyKeyframe(in RensarenCameraKeyframe kf)
        {
            _curTarget   = kf.worldPos;
            _curPitchRad = kf.pitchRad;
            _curYawRad   = kf.yawRad;
            _curRollRad  = kf.rollRad;
            _curBoomDist = kf.boomDist;
            var rot = RensarenAnglesToQuaternion(kf.pitchRad, kf.yawRad, kf.rollRad);
            var eyePos = ComputeRensarenEyePosition(kf.worldPos, rot, kf.boomDist);
            transform.SetPositionAndRotation(eyePos, rot);
            if (_cam != null && kf.fovDeg > 5f) _cam.fieldOfView = kf.fovDeg;
        }

        public static Quaternion RensarenAnglesToQuaternion(float pitchRad, float yawRad, float rollRad = 0f)
        {
            return Quaternion.Euler(
                pitchRad * Mathf.Rad2Deg,
                yawRad * Mathf.Rad2Deg,
                rollRad * Mathf.Rad2Deg);
        }

        public static Vector3 ComputeRensarenEyePosition(Vector3 targetPos, Quaternion camRot, float boomDist)
        {
            // The eye is pulled back from the target along the rotated forward axis. With the
            // identity rotation, target (0,1,0) and boom 5, the eye sits at (0,1,−5) facing the
            // target.
            return targetPos - camRot * Vector3.forward * boomDist;
        }

        /// <summary>
        /// Shifts angleRad by whole turns until it lies within π of referenceRad. The result can
        /// fall outside ±π; it is meant as an interpolation endpoint, not a normalized angle.
        /// </summary>
        private static float UnwrapNear(float referenceRad, float angleRad)
        {
            const float tau = Mathf.PI * 2f;
            float d = angleRad - referenceRad;
            while (d > Mathf.PI)
            {
                angleRad -= tau;
                d = angleRad - referenceRad;
            }

            while (d < -Mathf.PI)
            {
                angleRad += tau;
                d = angleRad - referenceRad;
            }

            return angleRad;
        }

        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            // Uniform Catmull-Rom: it returns p1 at t = 0 and p2 at t = 1, with tangents (p2 −
            // p0)/2 and (p3 − p1)/2.
            return 0.5f * (2f * p1 +
                           (-p0 + p2) * t +
                           (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                           (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        private static float CatmullRomScalar(float p0, float p1, float p2, float p3, float t)
        {
            float t2 = t * t;
            float t3 = t2 * t;
            // The same polynomial applied to one channel, so angles and boom pass through every
            // keyframe value but can overshoot slightly between keyframes.
            return 0.5f * (2f * p1 +
                           (-p0 + p2) * t +
                           (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 +
                           (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }
    }
}

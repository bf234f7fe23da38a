/*
 * Drives an orbit camera around a target transform. Each LateUpdate, mouse, keyboard and touch
 * input change the desired yaw, pitch and boom distance. Smoothed copies of those values then feed
 * ApplyTransform, which sphere-casts from a focus point above the target to pull the camera in
 * front of obstacles, adds any active shake, places and aims the camera, and refreshes nameplates
 * through the world manager. Initialize must supply both a camera and a target first: LateUpdate
 * and SnapNow do nothing while either is null.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;

namespace RENSAREN.World
{
    /// <summary>
    /// An order value of 50 makes this LateUpdate run after components with lower order values,
    /// within the same frame phase.
    /// </summary>
    [DefaultExecutionOrder(50)]
    public class RensarenWorldCamera : MonoBehaviour
    {
        /// <summary>
        /// Boom is the distance from the focus point back to the camera. Every zoom path clamps
        /// TargetBoom to 16..200, but obstacle avoidance in ApplyTransform can still pull the
        /// camera as close as 14.
        /// </summary>
        public const float MinBoom = 16f;
        public const float MaxBoom = 200f;

        /// <summary>
        /// Target, YawDeg, PitchDeg and TargetBoom are the desired state written by input. The
        /// private _smoothYaw, _smoothPitch and _curBoom chase these values and are what actually
        /// place the camera.
        /// </summary>
        public Transform Target { get; set; }
        public float YawDeg { get; set; }
        public float PitchDeg { get; set; } = 22f;
        public float TargetBoom { get; set; } = 78f;
        /// <summary>0 = Standard orbit, 1 = Behind player, 2 = Top-down</summary>
        public int ViewMode { get; set; }
        /// <summary>
        /// When true, the mouse wheel never changes the zoom.
        /// </summary>
        public bool WheelControlsQuickSlot { get; set; }
        /// <summary>
        /// Clamped to 0.35..2.5 when used, and only for mouse drag; touch orbit uses fixed gains.
        /// </summary>
        public float OrbitSensitivity { get; set; } = 1f;

        private Camera _cam;
        private float _smoothYaw;
        private float _smoothPitch;
        private float _curBoom = 78f;
        private bool _orbitDragging;
        /// <summary>
        /// -1 means no finger currently owns single-finger orbit.
        /// </summary>
        private int _touchOrbitFingerId = -1;
        /// <summary>
        /// Touch ids that began over UI; they stay ignored until that finger lifts.
        /// </summary>
        private readonly System.Collections.Generic.HashSet<int> _uiTouchIds = new System.Collections.Generic.HashSet<int>();
        private float _shakeTimer;
        private float _shakeDuration;
        private float _shakeAmp;
        /// <summary>
        /// The sphere cast stores at most 32 hits; any hits beyond that are not seen.
        /// </summary>
        private readonly RaycastHit[] _camHitBuf = new RaycastHit[32];

        public float CurrentBoom => _curBoom;

        public void ApplyViewMode(int mode)
        {
            // Out-of-range modes clamp, so 5 becomes top-down (2). Mode 1 without a target falls
            // through to the last branch, which only lowers a pitch above 40.
            ViewMode = Mathf.Clamp(mode, 0, 2);
            if (ViewMode == 2)
                PitchDeg = 44f;
            else if (ViewMode == 1 && Target != null)
            {
                YawDeg = Target.eulerAngles.y + 180f;
                PitchDeg = 20f;
            }
            else if (PitchDeg > 40f)
                PitchDeg = 22f;
        }

        public void TriggerShake(float amplitude, float duration = 0.22f)
        {
            if (amplitude <= 0.01f)
                return;
            // Max keeps the stronger of a running shake and the new one, clamped to 0.2..2.2, so
            // TriggerShake(5) gives 2.2. Duration is replaced and the timer restarts.
            _shakeAmp = Mathf.Max(_shakeAmp, Mathf.Clamp(amplitude, 0.2f, 2.2f));
            _shakeDuration = Mathf.Max(0.1f, duration);
            _shakeTimer = _shakeDuration;
        }

        public void Initialize(Camera cam, Transform target, float initialYawDeg = 0f)
        {
            // Resets every desired and smoothed value to the defaults, then snaps, so the first
            // frame shows no easing.
            _cam = cam;
            Target = target;
            YawDeg = initialYawDeg;
            _smoothYaw = initialYawDeg;
            PitchDeg = 22f;
            _smoothPitch = 22f;
            TargetBoom = 78f;
            _curBoom = 78f;
            _orbitDragging = false;
            _touchOrbitFingerId = -1;
            ApplySharpAntiAliasing(_cam);
            SnapNow();
        }

        /// <summary>Evita bordes dentados (aliasing tipo escalera): MSAA en cámara + SMAA en URP.</summary>
        public static void ApplySharpAntiAliasing(Camera cam)
        {
            // These are global quality settings and are applied even when cam is null.
            QualitySettings.antiAliasing = 4;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            if (cam == null)
                return;
            cam.allowMSAA = true;
            var perCam = cam.GetUniversalAdditionalCameraData();
            if (perCam != null)
            {
                perCam.antialiasing = AntialiasingMode.SubpixelMorphologicalAntiAliasing;
                perCam.antialiasingQuality = AntialiasingQuality.High;
                perCam.renderPostProcessing = true;
            }
        }

        public void AdjustZoom(float deltaBoom)
        {
            // Positive deltas move the camera farther out; for example, TargetBoom 190 plus 20
            // clamps to 200.
            TargetBoom = Mathf.Clamp(TargetBoom + deltaBoom, MinBoom, MaxBoom);
        }

        public void ResetView()
        {
            if (Target != null)
                YawDeg = Target.eulerAngles.y + 180f;
            PitchDeg = 22f;
            TargetBoom = 78f;
        }

        public void SnapNow()
        {
            if (_cam == null || Target == null)
                return;
            // Copying the desired values into the smoothed ones, together with immediate: true,
            // skips both the angle easing and the boom easing.
            _smoothYaw = YawDeg;
            _smoothPitch = PitchDeg;
            _curBoom = TargetBoom;
            ApplyTransform(immediate: true);
        }

        void LateUpdate()
        {
            if (_cam == null || Target == null)
                return;

            var mouse = Mouse.current;
            // Sampled once per frame. A right-drag cannot start over UI, but a drag already in
            // progress keeps orbiting over UI.
            bool pointerOverUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            if (mouse != null)
            {
                if (mouse.rightButton.wasPressedThisFrame && !pointerOverUi)
                    _orbitDragging = true;
                if (!mouse.rightButton.isPressed)
                    _orbitDragging = false;

                if (_orbitDragging)
                {
                    var delta = mouse.delta.ReadValue();
                    float sens = Mathf.Clamp(OrbitSensitivity, 0.35f, 2.5f);
                    YawDeg += delta.x * 0.28f * sens;
                    if (ViewMode != 2)
                        PitchDeg = Mathf.Clamp(PitchDeg - delta.y * 0.22f * sens, -8f, 68f);
                }

                if (!pointerOverUi)
                {
                    float scroll = mouse.scroll.ReadValue().y;
                    if (Mathf.Abs(scroll) > 0.001f && !WheelControlsQuickSlot)
                    {
                        // Magnitudes of 40 or more are treated as raw wheel units of 120 per
                        // notch. Scroll 120 gives 1 step, which is 24 units closer; scroll 1 stays
                        // 1 step; scroll 0.5 moves in 12.
                        float steps = Mathf.Abs(scroll) >= 40f ? scroll / 120f : scroll;
                        TargetBoom = Mathf.Clamp(TargetBoom - steps * 24f, MinBoom, MaxBoom);
                    }

                    if (mouse.middleButton.wasPressedThisFrame)
                        ResetView();
                }
            }
            // This runs every frame, so top-down mode forces 44 even after ResetView changes the
            // pitch.
            if (ViewMode == 2)
                PitchDeg = 44f;
            else if (ViewMode == 1 && !_orbitDragging && Target != null)
            {
                // In follow mode, yaw eases toward the target heading plus 180 at rate 4.5, with
                // dt capped at 0.05. At 60 fps that covers about 7% of the gap per frame. Mouse
                // drag suspends this easing.
                YawDeg = Mathf.LerpAngle(YawDeg, Target.eulerAngles.y + 180f, 1f - Mathf.Exp(-4.5f * Mathf.Min(Time.deltaTime, 0.05f)));
            }

            HandleTouchInput();

            var kb = Keyboard.current;
            // Keys are ignored only while a legacy UnityEngine.UI.InputField is selected; other
            // selected objects still allow keyboard control.
            if (kb != null && (EventSystem.current == null || EventSystem.current.currentSelectedGameObject == null ||
                EventSystem.current.currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>() == null))
            {
                if (kb.leftArrowKey.isPressed)
                    YawDeg -= 95f * Time.deltaTime;
                if (kb.rightArrowKey.isPressed)
                    YawDeg += 95f * Time.deltaTime;
                if (kb.pageUpKey.isPressed)
                    TargetBoom = Mathf.Clamp(TargetBoom - 150f * Time.deltaTime, MinBoom, MaxBoom);
                if (kb.pageDownKey.isPressed)
                    TargetBoom = Mathf.Clamp(TargetBoom + 150f * Time.deltaTime, MinBoom, MaxBoom);
                if (kb.homeKey.wasPressedThisFrame)
                    ResetView();
            }

            // Capping dt stops a frame hitch from jumping the angles. At 60 fps, rate 20 closes
            // about 28% of the remaining gap per frame.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            // LerpAngle takes the short way across the 360 wrap. YawDeg itself is never wrapped
            // and can grow without bound.
            _smoothYaw = Mathf.LerpAngle(_smoothYaw, YawDeg, 1f - Mathf.Exp(-20f * dt));
            _smoothPitch = Mathf.Lerp(_smoothPitch, PitchDeg, 1f - Mathf.Exp(-20f * dt));
            ApplyTransform(immediate: false);
        }

        private void HandleTouchInput()
        {
            var touchscreen = Touchscreen.current;
            if (touchscreen == null) return;

            UnityEngine.InputSystem.Controls.TouchControl t0 = null;
            UnityEngine.InputSystem.Controls.TouchControl t1 = null;

            // Picks the first two pressed touches that are not UI touches, in the order of the
            // touches array. Released touches drop out of the UI set here.
            foreach (var t in touchscreen.touches)
            {
                int tid = t.touchId.ReadValue();
                if (!t.press.isPressed) { _uiTouchIds.Remove(tid); continue; }
                if (_uiTouchIds.Contains(tid)) continue;
                if (t.phase.ReadValue() == UnityEngine.InputSystem.TouchPhase.Began &&
                    EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(tid))
                {
                    _uiTouchIds.Add(tid);
                    continue;
                }
                if (t0 == null) { t0 = t; continue; }
                if (t1 == null) { t1 = t; break; }
            }

            // Pinch compares the finger spacing now with the spacing one delta ago. Spreading the
            // fingers 20 px farther apart lowers TargetBoom by 7. Clearing the orbit finger means
            // the finger left after a pinch won't orbit until a new touch begins.
            if (t0 != null && t1 != null)
            {
                _touchOrbitFingerId = -1;
                var p0 = t0.position.ReadValue();
                var p1 = t1.position.ReadValue();
                var p0Prev = p0 - t0.delta.ReadValue();
                var p1Prev = p1 - t1.delta.ReadValue();
                float dist = Vector2.Distance(p0, p1);
                float prevDist = Vector2.Distance(p0Prev, p1Prev);
                float delta = dist - prevDist;

                if (Mathf.Abs(delta) > 0.05f)
                {
                    TargetBoom = Mathf.Clamp(TargetBoom - delta * 0.35f, MinBoom, MaxBoom);
                }
                return;
            }

            if (t0 != null)
            {
                int fid = t0.touchId.ReadValue();
                var phase = t0.phase.ReadValue();
                if (phase == UnityEngine.InputSystem.TouchPhase.Began)
                {
                    if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(fid))
                        return;
                    _touchOrbitFingerId = fid;
                }
                else if (_touchOrbitFingerId == fid &&
                    (phase == UnityEngine.InputSystem.TouchPhase.Moved || phase == UnityEngine.InputSystem.TouchPhase.Stationary))
                {
                    // Same gains as mouse orbit, but without OrbitSensitivity.
                    var delta = t0.delta.ReadValue();
                    YawDeg += delta.x * 0.28f;
                    if (ViewMode != 2)
                        PitchDeg = Mathf.Clamp(PitchDeg - delta.y * 0.22f, -8f, 68f);
                }
                return;
            }

            // With no usable touch, single-finger orbit is released.
            _touchOrbitFingerId = -1;
        }

        private void ApplyTransform(bool immediate)
        {
            // The camera looks at a point 13.5 units above the target's pivot.
            var focus = Target.position + Vector3.up * 13.5f;
            var rot = Quaternion.Euler(_smoothPitch, _smoothYaw, 0f);
            var back = rot * Vector3.back;

            float desired = TargetBoom;
            // Radius 1.1 on all layers, triggers ignored, out to the desired boom. NonAlloc
            // results are unordered, so they are sorted next.
            int hits = Physics.SphereCastNonAlloc(focus, 1.1f, back, _camHitBuf, desired, ~0, QueryTriggerInteraction.Ignore);
            if (hits > 0)
            {
                // An insertion sort puts the hits in ascending distance, so the loop below finds
                // the nearest blocker first.
                for (int i = 1; i < hits; i++)
                {
                    var key = _camHitBuf[i];
                    float kd = key.distance;
                    int j = i - 1;
                    while (j >= 0 && _camHitBuf[j].distance > kd)
                    {
                        _camHitBuf[j + 1] = _camHitBuf[j];
                        j--;
                    }

                    _camHitBuf[j + 1] = key;
                }

                // The first hit not on the target, an NPC, monster, companion, companion marker or
                // loot drop sets the boom to 1.2 short of the hit, with a floor of 14. A wall at
                // 40 gives 38.8; a wall at 5 gives 14.
                for (int hi = 0; hi < hits; hi++)
                {
                    var hit = _camHitBuf[hi];
                    if (hit.collider == null) continue;
                    if (hit.collider.transform.IsChildOf(Target)) continue;
                    if (hit.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenWorldLootDrop>() != null) continue;
                    desired = Mathf.Max(14f, hit.distance - 1.20f);
                    break;
                }
            }

            // Moving closer snaps at once so the camera does not pass into geometry. Moving out
            // eases at rate 20, using the uncapped deltaTime.
            if (immediate || desired < _curBoom)
                _curBoom = desired;
            else
                _curBoom = Mathf.Lerp(_curBoom, desired, 1f - Mathf.Exp(-20f * Time.deltaTime));

            var pos = focus + back * _curBoom;
            // The shake timer runs on scaled deltaTime, while the wobble phase uses unscaled time.
            // Fade falls linearly from 1 to 0, and the amplitude resets at the end so the next
            // TriggerShake's Max starts fresh.
            if (_shakeTimer > 0f)
            {
                _shakeTimer -= Time.deltaTime;
                float fade = Mathf.Clamp01(_shakeTimer / Mathf.Max(0.05f, _shakeDuration));
                float shake = _shakeAmp * fade;
                pos += new Vector3(
                    Mathf.Sin(Time.unscaledTime * 57f) * shake,
                    Mathf.Cos(Time.unscaledTime * 71f) * shake * 0.7f,
                    Mathf.Sin(Time.unscaledTime * 43f) * shake * 0.5f);
                if (_shakeTimer <= 0f)
                    _shakeAmp = 0f;
            }
            _cam.transform.SetPositionAndRotation(pos, Quaternion.LookRotation((focus - pos).normalized, Vector3.up));
            // Field of view is held at 56 every frame, and is written only when it has drifted by
            // more than 0.1.
            if (Mathf.Abs(_cam.fieldOfView - 56f) > 0.1f)
                _cam.fieldOfView = 56f;

            // Nameplates are synced after the camera moves, so they use this frame's pose.
            var mgr = RensarenWorldManager.Instance;
            if (mgr != null)
            {
                mgr.PlayerCtrl?.SyncPlayerNameplate(_cam);
                mgr.CompanionCtrl?.SyncCompanionNameplates(_cam);
            }
        }
    }
}

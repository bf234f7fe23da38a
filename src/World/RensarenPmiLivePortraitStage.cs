/*
 * Renders one character's face into a 256×256 RenderTexture from a hidden studio placed at a fixed
 * far-off world origin, where it is seen and lit only on layer 28. EnsureStage builds the camera,
 * two directional lights and an empty character holder the first time the texture or a sync is
 * requested. SyncCharacter then rebuilds the character from a stripped copy of the saved data,
 * freezes its animator and frames the camera on the face. Callers feed mood through SetMoodState
 * and the Trigger methods. LateUpdate decays the timers, eases the smoothed mood weights and calls
 * Render manually at a throttled rate, adding camera sway, expression weights and mood-tinted
 * lights.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>
    /// Live character portrait rendered off-screen into a RenderTexture.
    /// The character is assembled without weapons or headgear, framed on the face,
    /// and animated through blinking, camera sway and mood-driven lighting.
    /// </summary>
    public class RensarenPmiLivePortraitStage : MonoBehaviour
    {
        /// <summary>
        /// The camera culling mask and both lights use 1 &lt;&lt; this value, so only objects moved
        /// onto this layer are drawn and lit. It must stay within 0..31.
        /// </summary>
        public const int PortraitLayer = 28;
        private const int   RtSize    = 256;

        /// <summary>
        /// The studio root sits here and the camera, lights and character are its children, so all
        /// framing below is done in root-local space.
        /// </summary>
        private static readonly Vector3 StageOrigin = new Vector3(-4200f, -250f, -4200f);

        private GameObject   _stageRoot;
        private Camera       _cam;
        private Light        _keyLight;
        private Light        _rimLight;
        private RenderTexture _rt;

        private GameObject        _charGo;
        private RensarenCharacterAssembler _asm;
        private Transform         _headBone;

        /// <summary>
        /// Holds the signature of the last character built, so SyncCharacter can skip a rebuild
        /// when nothing it hashes has changed.
        /// </summary>
        private int     _lastSig = int.MinValue;
        private Mesh    _faceMesh;
        private Vector3[] _baseVerts;
        private Vector3[] _workVerts;
        private float[] _wUpperLid;
        private float[] _wInnerBrow;
        private float[] _wOuterBrow;
        private float[] _wMouthCorner;
        private float[] _wLowerLip;
        private float[] _sideSign;

        /// <summary>
        /// Drives camera distance in PositionPortraitCamera. This default applies until
        /// SetupFaceMorphAndCameraFraming clamps a measured value into 1.8..4.2.
        /// </summary>
        private float   _faceHeight = 2.4f;
        /// <summary>
        /// Camera pivot relative to the studio root. The default is used before the first framing
        /// pass.
        /// </summary>
        private Vector3 _faceLocalCenter = new Vector3(0f, 16.2f, 0f);
        private Vector3 _faceWorldAnchor;
        private bool    _hasFramedBounds;

        // Mood state
        private RensarenPortraitMood _mood;
        /// <summary>
        /// Seconds remaining, counted down in LateUpdate with unscaled time, so they keep running
        /// when timeScale is zero.
        /// </summary>
        private float _hurtTimer;
        private float _joyTimer;
        private float _combatTimer;
        private float _renderAccum;

        /// <summary>
        /// Each weight eases toward 1 while its mood is active and toward 0 otherwise, so
        /// expressions and lighting blend instead of snapping.
        /// </summary>
        private float _smoothAngry;
        private float _smoothHurt;
        private float _smoothJoy;
        private float _smoothBerserk;
        private float _smoothDead;
        private float _smoothBlink;

        // Procedural blink state
        private float _blinkTimer = 2.4f;
        /// <summary>
        /// A negative value means no blink is running. From 0 to 1 it is the progress through one
        /// blink.
        /// </summary>
        private float _blinkPhase = -1f;
        /// <summary>
        /// Starts true so the first LateUpdate after setup renders at once, without waiting for the
        /// throttle accumulator.
        /// </summary>
        private bool  _forceRenderNext = true;

        /// <summary>
        /// Reading this builds the studio if needed, so a valid texture exists even before
        /// SyncCharacter; until then it shows only the background colour.
        /// </summary>
        public RenderTexture PortraitTexture { get { EnsureStage(); return _rt; } }
        /// <summary>
        /// True as soon as EnsureStage has run, because the character holder object is created
        /// there even before any character is assembled.
        /// </summary>
        public bool          IsReady         => _rt != null && _charGo != null;

        /// <summary>
        /// Max keeps whichever timer is longer. A 0.65 s trigger while 1.2 s remain leaves 1.2 s.
        /// </summary>
        public void TriggerHurt(float duration = 0.65f)  { _hurtTimer   = Mathf.Max(_hurtTimer,   duration); }
        public void TriggerJoy(float duration = 2.2f)    { _joyTimer    = Mathf.Max(_joyTimer,    duration); }
        public void TriggerCombat(float duration = 2.8f) { _combatTimer = Mathf.Max(_combatTimer, duration); }

        /// <summary>
        /// Priority is dead, berserk, hurt, joy, combat, normal. LateUpdate never re-evaluates
        /// mood, so a triggered hurt or joy shows only if this is called while its timer is still
        /// above 0.01, and the chosen mood persists until the next call.
        /// </summary>
        public void SetMoodState(bool isDead, bool isBerserk, bool isLowHp, bool isInCombat)
        {
            var prev = _mood;
            if (isDead)          _mood = RensarenPortraitMood.Dead;
            else if (isBerserk)  _mood = RensarenPortraitMood.Berserk;
            else if (_hurtTimer > 0.01f || isLowHp) _mood = RensarenPortraitMood.Hurt;
            else if (_joyTimer > 0.01f)            _mood = RensarenPortraitMood.Joy;
            else if (isInCombat || _combatTimer > 0.01f) _mood = RensarenPortraitMood.Combat;
            else                                   _mood = RensarenPortraitMood.Normal;

            // Forces a render so a mood change appears at once rather than after up to a quarter
            // second of throttling.
            if (_mood != prev) _forceRenderNext = true;
        }

        public void SyncCharacter(RensarenSavedCharacter ch, bool force = false)
        {
            // A null character returns before the studio is built.
            if (ch == null) return;
            EnsureStage();

            int sig = ComputePortraitSignature(ch);
            // Only the fields hashed in ComputePortraitSignature trigger a rebuild. Changes to
            // armorIndex or the shoulder, legs, hands or feet items show only when force is true.
            if (!force && sig == _lastSig) return;
            _lastSig = sig;
            _forceRenderNext = true;

            // Portrait shows no weapons / helmet / flag / base-body anim.
            var view = new RensarenSavedCharacter
            {
                charRefId = ch.charRefId,
                race = ch.race, gender = ch.gender,
                heightIndex = ch.heightIndex, volumeIndex = ch.volumeIndex,
                bodyIndex = ch.bodyIndex, armorIndex = ch.armorIndex,
                chestItemId = ch.chestItemId, shoulderItemId = ch.shoulderItemId,
                legsItemId = ch.legsItemId, handsItemId = ch.handsItemId, feetItemId = ch.feetItemId,
                headItemId = 0, weaponId = 0, shieldId = 0,
                avatarDressId = ch.avatarDressId,
                avatarHatId = 0, avatarAttachId = 0, avatarSpiritId = 0, avatarFlagId = 0,
            };

            // Clears face mesh state before the assembler replaces the character.
            ReleaseFaceMesh();
            _asm.ApplyCharacterFromSaved(view, -1, -1, false, false, false);

            // Moves the newly assembled parts onto the portrait layer so the camera's culling mask
            // and the lights' masks include them.
            RensarenEfpRuntime.SetLayerAndCamRecursive(_charGo, PortraitLayer, _cam);

            var anim = _charGo.GetComponentInChildren<Animator>(true);
            if (anim != null)
            {
                // Evaluates the animator once before freezing it, so the held pose is an evaluated
                // one; speed 0 then keeps it static.
                anim.Update(0f);
                anim.speed = 0f;   // freeze pose, no walking
            }

            // Found before framing because SetupFaceMorphAndCameraFraming falls back to the head
            // bone when no usable face renderer exists.
            _headBone = FindHeadBone(_charGo.transform);
            SetupFaceMorphAndCameraFraming();

            // Renders at once so the texture shows the new character immediately; the forced flag
            // makes LateUpdate render again with mood effects applied.
            if (_cam != null) _cam.Render();
        }

        private static int ComputePortraitSignature(RensarenSavedCharacter ch)
        {
            // Multiply-add with 31 is allowed to wrap on overflow instead of throwing.
            unchecked
            {
                int h = 23;
                h = h * 31 + ch.charRefId;
                h = h * 31 + ch.race;
                h = h * 31 + ch.gender;
                h = h * 31 + ch.bodyIndex;
                h = h * 31 + ch.heightIndex;
                h = h * 31 + ch.volumeIndex;
                h = h * 31 + ch.chestItemId;
                h = h * 31 + ch.avatarDressId;
                return h;
            }
        }

        /// <summary>
        /// An exact, case-insensitive "Bip01 Head" match wins. Otherwise the first transform whose
        /// name contains "Head" is used, searching the root and inactive children too.
        /// </summary>
        private static Transform FindHeadBone(Transform root)
        {
            if (root == null) return null;
            var all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
                if (string.Equals(all[i].name, "Bip01 Head", System.StringComparison.OrdinalIgnoreCase)) return all[i];
            for (int i = 0; i < all.Length; i++)
                if (all[i].name.IndexOf("Head", System.StringComparison.OrdinalIgnoreCase) >= 0) return all[i];
            return null;
        }

        private void SetupFaceMorphAndCameraFraming()
        {
            _hasFramedBounds = false;
            if (_charGo == null) return;

            // Prefer face-like meshes for framing; fall back to head bone.
            var renderers = _charGo.GetComponentsInChildren<Renderer>(true);
            Renderer best = null;
            // Any name containing "face" ends the search at once. Otherwise the last "head" match
            // seen is kept, and names such as "forehead" also count.
            foreach (var r in renderers)
            {
                if (r == null) continue;
                var n = r.gameObject.name.ToLowerInvariant();
                if (!n.Contains("face") && !n.Contains("head")) continue;

                best = r;
                if (n.Contains("face")) break;
            }

            Bounds fb = default(Bounds);
            if (best != null)
            {
                fb = best.bounds;
                // Renderer bounds are in world space. Heights of 0.2 or less are rejected so a
                // flat or empty mesh cannot collapse the framing.
                _hasFramedBounds = fb.size.y > 0.2f;
            }

            // Fallback box: 2.2 × 2.8 × 2.2, centred 0.85 above the head bone, or 16 above the
            // studio root when no bone was found.
            if (!_hasFramedBounds)
            {
                var centerW = _headBone != null
                    ? _headBone.position
                    : _stageRoot.transform.position + new Vector3(0f, 16f, 0f);
                fb = new Bounds(centerW + new Vector3(0f, 0.85f, 0f), new Vector3(2.2f, 2.8f, 2.2f));
            }

            // Example: the fallback box height of 2.8 passes unchanged, while a 5.0 tall head mesh
            // is clamped to 4.2.
            _faceHeight = Mathf.Clamp(fb.size.y, 1.8f, 4.2f);
            // Portrait uses face/head framing, NOT shoulders+head body centering.
            _faceWorldAnchor = new Vector3(fb.center.x, fb.center.y - _faceHeight * 0.04f, fb.center.z);
            // A plain subtraction gives the local offset because the studio root is never rotated
            // or scaled.
            _faceLocalCenter = _faceWorldAnchor - _stageRoot.transform.position;

            // Neutral camera placement.
            PositionPortraitCamera(Vector3.zero, 0f, 0f);
        }

        private void BuildFacialRegionWeights(Mesh m)
        {
            if (m == null) return;

            _baseVerts = m.vertices;
            int count = _baseVerts.Length;
            if (count == 0) return;

            _workVerts    = new Vector3[count];
            _wUpperLid    = new float[count];
            _wInnerBrow   = new float[count];
            _wOuterBrow   = new float[count];
            _wMouthCorner = new float[count];
            _wLowerLip    = new float[count];
            _sideSign     = new float[count];

            var bounds = m.bounds;
            float minY    = bounds.min.y;
            float sizeY   = Mathf.Max(0.1f, bounds.size.y);
            float halfX   = Mathf.Max(0.1f, bounds.extents.x);
            float centerX = bounds.center.x;
            float minZ    = bounds.min.z;
            float sizeZ   = Mathf.Max(0.1f, bounds.size.z);

            for (int i = 0; i < count; i++)
            {
                var v = _baseVerts[i];
                _workVerts[i] = v;

                float side    = (v.x - centerX) / halfX;
                float absSide = Mathf.Abs(side);
                float height  = (v.y - minY) / sizeY;
                float front   = Mathf.Clamp01(1f - (v.z - minZ) / (sizeZ * 0.56f));

                _sideSign[i] = side >= 0f ? 1f : -1f;
                if (front <= 0.05f) continue;

                // Upper eyelid band
                float lidRow  = Mathf.Exp(-Mathf.Pow((height - 0.51f) / 0.065f, 2f));
                float lidCol  = Mathf.Exp(-Mathf.Pow((absSide - 0.3f) / 0.16f, 2f));
                _wUpperLid[i] = lidRow * lidCol * front;

                // Brows
                float browRow  = Mathf.Exp(-Mathf.Pow((height - 0.6f) / 0.065f, 2f));
                float innerCol = Mathf.Exp(-Mathf.Pow((absSide - 0.15f) / 0.13f, 2f));
                _wInnerBrow[i] = browRow * innerCol * front;
                float outerCol = Mathf.Exp(-Mathf.Pow((absSide - 0.42f) / 0.15f, 2f));
                _wOuterBrow[i] = browRow * outerCol * front;

                // Mouth corners
                float mouthRow   = Mathf.Exp(-Mathf.Pow((height - 0.27f) / 0.065f, 2f));
                float cornerCol  = Mathf.Exp(-Mathf.Pow((absSide - 0.22f) / 0.12f, 2f));
                _wMouthCorner[i] = mouthRow * cornerCol * front;

                // Lower lip
                float lipRow  = Mathf.Exp(-Mathf.Pow((height - 0.21f) / 0.075f, 2f));
                float lipCol  = Mathf.Exp(-Mathf.Pow(absSide / 0.2f, 2f));
                _wLowerLip[i] = lipRow * lipCol * front;
            }
        }

        // ------------------------------------------------------------------------
        // Studio
        // ------------------------------------------------------------------------
        private void EnsureStage()
        {
            if (_stageRoot != null) return;

            // 16-bit depth buffer, 8-bit RGBA colour, no MSAA on the target itself.
            _rt = new RenderTexture(RtSize, RtSize, 16, RenderTextureFormat.ARGB32)
            {
                name = "RensarenPmiLivePortraitRT",
                antiAliasing = 1,
                filterMode = FilterMode.Bilinear,
            };
            _rt.Create();

            _stageRoot = new GameObject("RensarenPmiLivePortraitStudio");
            // Only the studio root survives scene loads, not this component's object. OnDestroy
            // tears the studio down.
            DontDestroyOnLoad(_stageRoot);
            _stageRoot.transform.position = StageOrigin;

            var camGo = new GameObject("PmiPortraitCam");
            camGo.transform.SetParent(_stageRoot.transform, false);
            _cam = camGo.AddComponent<Camera>();
            _cam.clearFlags = CameraClearFlags.SolidColor;
            _cam.backgroundColor = new Color(0.055f, 0.052f, 0.062f, 1f);
            _cam.cullingMask = 1 << PortraitLayer;
            _cam.fieldOfView = 22f;
            _cam.nearClipPlane = 0.3f;
            _cam.farClipPlane = 60f;
            _cam.targetTexture = _rt;
            _cam.allowHDR = false;
            _cam.allowMSAA = true;
            // Disabled so the camera draws only when SyncCharacter or LateUpdate calls Render,
            // which allows the throttling in LateUpdate.
            _cam.enabled = false;   // manual Render() only

            // Turns off URP post-processing, shadows and the extra colour and depth copies for
            // this off-screen camera.
            var urp = camGo.AddComponent<UniversalAdditionalCameraData>();
            urp.renderPostProcessing = false;
            urp.renderShadows = false;
            urp.requiresColorTexture = false;
            urp.requiresDepthTexture = false;

            var keyGo = new GameObject("PortraitKeyLight");
            keyGo.transform.SetParent(_stageRoot.transform, false);
            // For directional lights only rotation matters. The key light faces mostly forward,
            // and the rim light below comes from 172° yaw, behind the face.
            keyGo.transform.localRotation = Quaternion.Euler(16f, 18f, 0f);
            _keyLight = keyGo.AddComponent<Light>();
            _keyLight.type = LightType.Directional;
            _keyLight.color = new Color(1f, 0.96f, 0.91f);
            _keyLight.intensity = 1.48f;
            _keyLight.cullingMask = 1 << PortraitLayer;
            _keyLight.shadows = LightShadows.None;

            var rimGo = new GameObject("PortraitRimLight");
            rimGo.transform.SetParent(_stageRoot.transform, false);
            rimGo.transform.localRotation = Quaternion.Euler(12f, 172f, 0f);
            _rimLight = rimGo.AddComponent<Light>();
            _rimLight.type = LightType.Directional;
            _rimLight.color = new Color(0.76f, 0.85f, 1f);
            _rimLight.intensity = 0.72f;
            _rimLight.cullingMask = 1 << PortraitLayer;
            _rimLight.shadows = LightShadows.None;

            _charGo = new GameObject("PmiPortraitChar");
            _charGo.transform.SetParent(_stageRoot.transform, false);
            _charGo.transform.localPosition = Vector3.zero;
            _charGo.transform.localRotation = Quaternion.identity;
            // The assembler lives on the holder object and builds the character under it in
            // SyncCharacter.
            _asm = _charGo.AddComponent<RensarenCharacterAssembler>();
        }

        private void PositionPortraitCamera(Vector3 offset, float yawDeg, float pitchDeg)
        {
            if (_cam == null) return;

            // Distance is 3.35 × face height, clamped to 6.2..11.2. A height of 2.4 gives 8.04,
            // 1.8 gives 6.03 raised to 6.2, and 4.2 gives 14.07 cut to 11.2.
            float d = Mathf.Clamp(_faceHeight * 3.35f, 6.2f, 11.2f);
            Vector3 pivot = _faceLocalCenter + offset;
            var orbit = Quaternion.Euler(pitchDeg, yawDeg, 0f);
            // Places the camera d units behind the pivot and 0.08 up, then orbits it. Positive
            // pitch raises the camera so it looks down on the face; negative pitch lowers it.
            Vector3 pos = pivot + orbit * new Vector3(0f, 0.08f, -d);
            _cam.transform.localPosition = pos;
            _cam.transform.localRotation = Quaternion.LookRotation((pivot - pos).normalized, Vector3.up);
        }

        private void LateUpdate()
        {
            if (_cam == null || _charGo == null) return;

            // Unscaled and capped at 0.05 s, so a long frame cannot jump timers, blinks or
            // smoothing forward in one step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // Tick mood timers
            if (_hurtTimer > 0f)   _hurtTimer   = Mathf.Max(0f, _hurtTimer - dt);
            if (_joyTimer > 0f)    _joyTimer    = Mathf.Max(0f, _joyTimer - dt);
            if (_combatTimer > 0f) _combatTimer = Mathf.Max(0f, _combatTimer - dt);

            // Blink scheduler (paused while dead)
            if (_mood != RensarenPortraitMood.Dead)
            {
                if (_blinkPhase >= 0f)
                {
                    // One blink lasts 0.16 s; the phase runs 0 to 1 over that time.
                    _blinkPhase += dt / 0.16f;
                    if (_blinkPhase >= 1f)
                    {
                        _blinkPhase = -1f;
                        // The next blink starts a random 3.0 to 5.2 seconds after this one ends.
                        _blinkTimer = Random.Range(3.0f, 5.2f);
                    }
                }
                else
                {
                    _blinkTimer -= dt;
                    if (_blinkTimer <= 0f) _blinkPhase = 0f;
                }
            }

            // Dead holds the eyes fully closed. Otherwise sin(phase × π) rises 0 → 1 → 0 across
            // the blink.
            float blink = _mood == RensarenPortraitMood.Dead ? 1f
                        : _blinkPhase >= 0f ? Mathf.Sin(_blinkPhase * Mathf.PI) : 0f;

            // Frame-rate independent easing. At 60 fps k ≈ 0.17, and each weight covers about 63%
            // of the gap in 0.09 s; blink uses a faster rate of 26.
            float smoothK = 1f - Mathf.Exp(-11f * dt);
            _smoothAngry    = Mathf.Lerp(_smoothAngry,    (_mood == RensarenPortraitMood.Combat || _mood == RensarenPortraitMood.Berserk) ? 1f : 0f, smoothK);
            _smoothBerserk  = Mathf.Lerp(_smoothBerserk,  _mood == RensarenPortraitMood.Berserk ? 1f : 0f, smoothK);
            _smoothHurt     = Mathf.Lerp(_smoothHurt,     _mood == RensarenPortraitMood.Hurt ? 1f : 0f, smoothK);
            _smoothJoy      = Mathf.Lerp(_smoothJoy,      _mood == RensarenPortraitMood.Joy ? 1f : 0f, smoothK);
            _smoothDead     = Mathf.Lerp(_smoothDead,     _mood == RensarenPortraitMood.Dead ? 1f : 0f, smoothK);
            _smoothBlink    = Mathf.Lerp(_smoothBlink,    blink, 1f - Mathf.Exp(-26f * dt));

            // Any running blink, timer, non-normal mood or not-yet-faded weight counts as
            // activity.
            bool hasActiveMood = _blinkPhase >= 0f
                              || _hurtTimer > 0f || _joyTimer > 0f || _combatTimer > 0f
                              || _mood != RensarenPortraitMood.Normal
                              || _smoothBerserk > 0.02f || _smoothAngry > 0.02f || _smoothHurt > 0.02f
                              || _smoothJoy > 0.02f || _smoothDead > 0.02f || _smoothBlink > 0.01f;

            // Renders at about 20 fps while anything is changing and about 4 fps when idle.
            float maxStep = hasActiveMood ? (1f / 20f) : (1f / 4f);
            _renderAccum += dt;
            // Timers, blinks and weights advance every frame even when the render is skipped, so a
            // skipped render loses no state.
            if (!_forceRenderNext && _renderAccum < maxStep) return;

            _forceRenderNext = false;
            _renderAccum = 0f;

            // 1) Facial expression (blink and mouth weights)
            if (_asm != null)
            {
                // Berserk eye pulse swings between 0.40 and 0.96 at full berserk.
                float berserkEyes = _smoothBerserk * (0.68f + 0.28f * Mathf.Sin(Time.unscaledTime * 7.5f));
                // Death above half weight forces fully closed eyes. Otherwise the terms are summed
                // and clamped, so full hurt with no blink gives 0.35.
                float blinkWeight = Mathf.Clamp01(_smoothDead > 0.5f ? 1f : _smoothBlink + _smoothHurt * 0.35f + _smoothAngry * 0.14f);
                // Summed and clamped to 0..1. For example, full joy alone gives 0.22 and full hurt
                // alone gives 0.52.
                float mouthWeight = Mathf.Clamp01(berserkEyes * 0.85f + _smoothHurt * 0.52f + _smoothJoy * 0.22f + _smoothAngry * 0.18f + _smoothDead * 0.25f);
                _asm.SetPortraitExpressionOverride(blinkWeight, mouthWeight);
            }

            // 2) Procedural breath + gentle yaw + mood-driven framing & lighting
            float breath  = Mathf.Sin(Time.unscaledTime * 2.1f) * 0.04f * (1f - _smoothDead);
            // Sideways shake of ±0.14 at full strength while at least 0.5 s of hurt remains,
            // fading to zero over the last half second.
            float shake   = _hurtTimer > 0.01f ? (Mathf.Sin(Time.unscaledTime * 36f) * 0.14f * Mathf.Clamp01(_hurtTimer * 2f)) : 0f;
            // Slow ±2.4° sway, plus a fast ±3° jitter while the hurt timer runs.
            float yaw     = Mathf.Sin(Time.unscaledTime * 0.85f) * 2.4f * (1f - _smoothDead) + (_hurtTimer > 0.01f ? Mathf.Sin(Time.unscaledTime * 28f) * 3f : 0f);
            // Base pitch is −1.5 ± 1.2. Berserk lowers it by 4.5, anger raises it by 2.5 and death
            // by 10, so full berserk, which also drives anger, sits at about −3.5.
            float pitchP  = -1.5f + Mathf.Sin(Time.unscaledTime * 1.3f) * 1.2f * (1f - _smoothDead) - _smoothBerserk * 4.5f + _smoothDead * 10f + _smoothAngry * 2.5f;

            PositionPortraitCamera(new Vector3(shake, breath, 0f), yaw, pitchP);

            // Mood-dependent lighting and background
            if (_keyLight != null && _rimLight != null)
            {
                var normKey  = new Color(1f, 0.96f, 0.90f);
                var normRim  = new Color(0.76f, 0.86f, 1f);
                var normBg   = new Color(0.055f, 0.052f, 0.065f, 1f);

                float keyInt = 1.48f, rimInt = 0.72f;

                // Only the first branch whose weight exceeds 0.05 applies, so a fading berserk
                // tint still blocks the hurt, joy and dead tints. Colours restart from the neutral
                // values on each render, so no tint accumulates.
                if (_smoothBerserk > 0.05f)
                {
                    // Rim intensity target pulses between 0.6 and 1.1 times 1.85.
                    float pulse = 0.85f + 0.25f * Mathf.Sin(Time.unscaledTime * 6.5f);
                    normKey  = Color.Lerp(normKey,  new Color(1f, 0.68f, 0.86f), _smoothBerserk);
                    normRim  = Color.Lerp(normRim,  new Color(1f, 0.18f, 0.62f), _smoothBerserk);
                    normBg   = Color.Lerp(normBg,   new Color(0.24f, 0.03f, 0.15f, 1f), _smoothBerserk);
                    rimInt   = Mathf.Lerp(rimInt, 1.85f * pulse, _smoothBerserk);
                }
                else if (_smoothHurt > 0.05f)
                {
                    // Flicker between 0.4 and 1.0 scales how strongly the rim turns red.
                    float flick = 0.7f + 0.3f * Mathf.Sin(Time.unscaledTime * 7.5f);
                    normKey = Color.Lerp(normKey,  new Color(1f, 0.78f, 0.75f), _smoothHurt * 0.7f);
                    normRim = Color.Lerp(normRim,  new Color(1f, 0.18f, 0.14f), _smoothHurt * flick);
                    normBg  = Color.Lerp(normBg,   new Color(0.18f, 0.03f, 0.03f, 1f), _smoothHurt * 0.75f);
                    rimInt  = Mathf.Lerp(rimInt, 1.35f, _smoothHurt);
                }
                else if (_smoothJoy > 0.05f)
                {
                    normKey = Color.Lerp(normKey,  new Color(1f, 0.96f, 0.78f), _smoothJoy);
                    normRim = Color.Lerp(normRim,  new Color(1f, 0.86f, 0.36f), _smoothJoy);
                    normBg  = Color.Lerp(normBg,   new Color(0.12f, 0.09f, 0.04f, 1f), _smoothJoy);
                    keyInt  = Mathf.Lerp(keyInt, 1.65f, _smoothJoy);
                }
                else if (_smoothDead > 0.05f)
                {
                    normKey = Color.Lerp(normKey,  new Color(0.55f, 0.58f, 0.66f), _smoothDead);
                    normRim = Color.Lerp(normRim,  new Color(0.32f, 0.36f, 0.44f), _smoothDead);
                    keyInt  = Mathf.Lerp(keyInt, 0.78f, _smoothDead);
                    rimInt  = Mathf.Lerp(rimInt, 0.35f, _smoothDead);
                }

                _keyLight.color = normKey;
                _keyLight.intensity = keyInt;
                _rimLight.color = normRim;
                _rimLight.intensity = rimInt;
                _cam.backgroundColor = normBg;
            }

            _cam.Render();
        }

        private void ReleaseFaceMesh()
        {
            if (_faceMesh != null) { Destroy(_faceMesh); _faceMesh = null; }
            _baseVerts = null;
            _workVerts = null;
        }

        /// <summary>
        /// The studio root was kept across scene loads, so it must be destroyed here. The texture
        /// is released on the GPU before its object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseFaceMesh();
            if (_stageRoot != null) Destroy(_stageRoot);
            if (_rt != null) { _rt.Release(); Destroy(_rt); }
        }
    }
}

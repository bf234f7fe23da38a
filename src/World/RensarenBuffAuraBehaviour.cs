/*
 * Builds short-lived visual effects for the player and for skills out of spawned primitives,
 * prefabs and materials, and each effect is driven frame by frame by its own MonoBehaviour. The
 * buff aura polls the world manager's stats every frame. On a 0.24 s beat it creates a quad and
 * hands it to the billboard and expand-fade components, which then turn, animate and destroy it
 * with no further help. The other components follow one pattern: a caller creates the object and
 * calls Init with a duration and scales, then Update advances a timer, derives a 0..1 progress
 * value and destroys the object once the duration runs out. The level-up celebration builds its
 * whole hierarchy in Init and releases every material it created when it is destroyed.
 */
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Outer;
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// Periodic spark emitter for active <b>imbue</b> buffs: every 0.24 s it spawns a single billboarded
    /// spark behind the local player's weapon (or hand), tinted by the skill's cast colour. Skills that
    /// carry their own buff EFP get no spark. Nothing is spawned while the player is dead or has no buffs.
    /// </summary>
    public class RensarenBuffAuraBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Countdown to the next spark, in seconds. It starts at zero, so the first frame that has
        /// buffs spawns a spark at once.
        /// </summary>
        float _tick;

        void Update()
        {
            var wm = RensarenWorldManager.Instance;
            // Returns early while the world manager, the stats or the player controller is
            // missing, or the player is dead. The countdown is not advanced then, so a pending
            // beat resumes where it left off.
            if (!wm || !wm.Stats || wm.Stats.IsDead || !wm.PlayerCtrl) return;
            var buffs = wm.Stats.ActiveBuffs;
            // An empty or null buff list likewise pauses the countdown rather than resetting it.
            if (buffs == null || buffs.Count == 0) return;
            _tick -= Time.deltaTime;
            // When the countdown reaches zero or below it is reloaded to a flat 0.24 s, and any
            // overshoot is dropped. At 60 fps, 15 frames of 1/60 s pass before the value falls to
            // zero or below, so a beat lands every 15 frames.
            if (_tick > 0f) return;
            _tick = 0.24f;

            var asm = wm.PlayerCtrl.Assembler;
            // With no assembler there is no weapon or hand transform to anchor a spark to, so the
            // beat is used up and nothing spawns.
            if (asm == null) return;
            // Buffs are walked in list order, and the first imbue buff whose skill resolves
            // decides what happens on the whole beat.
            foreach (var ab in buffs)
            {
                // Non-imbue buffs, and buffs whose skill id yields no skill, are skipped so that a
                // later buff can still supply the spark.
                if (!ab.isImbue) continue;
                var sk = RensarenWorldDatabase.Instance.GetSkill(ab.skillId);
                if (sk == null) continue;
                // When the skill carries a buff EFP the loop ends here, so no buff after it in the
                // list yields a spark on this beat either.
                if (!string.IsNullOrEmpty(sk.buffEfp))
                {
                    break;
                }

                // Cyan is passed as the fallback colour for the skill's cast colour, and alpha is
                // then forced to 0.78 whatever the parsed colour held.
                var col = RensarenVfxPlayer.ParseHexColor(sk.castColorHex, Color.cyan);
                col.a = 0.78f;
                var tr = asm.GetWeaponOrHandTransform(false);
                // A missing anchor ends the beat without trying the remaining buffs.
                if (!tr) break;
                var spark = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // The collider is removed so the quad takes no part in physics or raycasts.
                Destroy(spark.GetComponent<Collider>());
                spark.name = "Vfx_ImbueSpark";
                // The random offsets place the spark between −0.5 and 1.8 units vertically and 0.5
                // to 3.8 units opposite the assembler's forward, so sparks trail behind the
                // player.
                spark.transform.position = tr.position + Vector3.up * Random.Range(-0.5f, 1.8f)
                                           + -asm.transform.forward * Random.Range(0.5f, 3.8f);
                // The base scale is set before the fade component's Init, which captures it as its
                // reference. With Init(0.32, 0.7, 1.4) the quad grows from 2.38 to 4.76 units over
                // 0.32 s.
                spark.transform.localScale = Vector3.one * 3.4f;
                var sr = spark.GetComponent<MeshRenderer>();
                // Texture chain: the skill's hit texture, then a shared shine texture, then the
                // generated soft glow. Each lookup that returns null passes on to the next.
                var tex = RensarenVfxPlayer.ResolveVfxTex(sk.hitTex)
                          ?? RensarenVfxPlayer.ResolveVfxTex("vfx/eu_multi_shine")
                          ?? RensarenVfxPlayer.GetSoftGlowTexture();
                var sparkMat = RensarenEfpRuntime.MakeEfpMaterial(tex, col, additive: true);
                sr.material = sparkMat;
                // Components are added only after the material and scale are in place, because the
                // fade's Init reads both at call time.
                spark.AddComponent<RensarenBillboardFaceCamera>();
                spark.AddComponent<RensarenTimedExpandFade>().Init(0.32f, 0.7f, 1.4f);
                // The created material is destroyed here only if the renderer does not hold it as
                // its shared material. Otherwise the fade component's OnDestroy releases the
                // material it took from the renderer.
                if (sr.sharedMaterial != sparkMat) Destroy(sparkMat);
                // single spark per beat is plenty — the aura stays understated
                break;
            }
        }
    }

    /// <summary>
    /// Copies the main camera's rotation onto its object every frame, so a quad lies parallel to
    /// the view plane. On frames with no cached camera it does nothing and keeps the last rotation.
    /// </summary>
    public class RensarenBillboardFaceCamera : MonoBehaviour
    {
        /// <summary>
        /// LateUpdate runs after every Update, so any camera motion applied during Update is
        /// already in place when the rotation is copied.
        /// </summary>
        void LateUpdate()
        {
            var cam = RensarenGameFlowManager.GetCachedMainCamera();
            if (cam) transform.rotation = cam.transform.rotation;
        }
    }

    /// <summary>Simple local-scale growth + alpha fade then destroy (for authored EFP primitives).</summary>
    public class RensarenTimedExpandFade : MonoBehaviour
    {
        /// <summary>
        /// Seconds since updating began. It is compared against _maxLife to end the effect.
        /// </summary>
        float _life;
        float _maxLife;
        float _startScale;
        float _endScale;
        /// <summary>
        /// Captured in Init. The start and end multipliers scale this value, not whatever scale the
        /// object has later.
        /// </summary>
        Vector3 _baseScale;
        Material _mat;
        /// <summary>
        /// Used when no MeshRenderer is found. Otherwise Init replaces it with the material's
        /// alpha, with a floor of 0.45.
        /// </summary>
        float _initAlpha = 0.92f;

        /// <summary>
        /// Must be called once the object's scale and material are final. The duration is floored
        /// at 0.08 s, so zero or negative input still plays briefly instead of dividing by zero.
        /// </summary>
        public void Init(float duration, float startMult, float endMult)
        {
            _maxLife = Mathf.Max(0.08f, duration);
            _startScale = startMult;
            _endScale = endMult;
            _baseScale = transform.localScale;
            // Searches this object and its children and takes the first MeshRenderer found. Only
            // that renderer's material is faded.
            var r = GetComponentInChildren<MeshRenderer>();
            if (r != null)
            {
                _mat = r.material;
                _initAlpha = Mathf.Max(0.45f, _mat.color.a);
            }
        }

        void OnDestroy()
        {
            // Releases the material reference taken in Init when the object goes away.
            if (_mat != null) Destroy(_mat);
        }

        void Update()
        {
            _life += Time.deltaTime;
            // Progress is clamped at 1, so a final frame that overshoots the duration lands
            // exactly on the end scale and zero alpha.
            float u = Mathf.Clamp01(_life / _maxLife);
            transform.localScale = _baseScale * Mathf.Lerp(_startScale, _endScale, u);
            if (_mat != null)
            {
                var c = _mat.color;
                // Alpha follows u squared, so the fade starts slowly. At half life u·u is 0.25,
                // and alpha still keeps three quarters of its start value.
                c.a = Mathf.Lerp(_initAlpha, 0f, u * u);
                _mat.color = c;
                // _BaseColor is also written when the shader has it, so shaders that read that
                // property fade as well.
                if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", c);
            }
            // Removing the whole GameObject also triggers OnDestroy and the material release.
            if (_life >= _maxLife) Destroy(gameObject);
        }
    }

    /// <summary>Expand + spin in plane + fade (hit bursts).</summary>
    public class RensarenSpinExpandFade : MonoBehaviour
    {
        float _life;
        float _maxLife;
        float _startScale;
        float _endScale;
        float _spinDeg;
        Vector3 _baseScale;
        Material _mat;
        float _initAlpha = 0.85f;

        /// <summary>
        /// Same contract as the expand fade, plus a spin rate in degrees per second around the
        /// local Z axis. The duration is again floored at 0.08 s.
        /// </summary>
        public void Init(float duration, float s0, float s1, float spinDegPerSec)
        {
            _maxLife = Mathf.Max(0.08f, duration);
            _startScale = s0;
            _endScale = s1;
            _spinDeg = spinDegPerSec;
            _baseScale = transform.localScale;
            var r = GetComponentInChildren<MeshRenderer>();
            if (r != null)
            {
                _mat = r.material;
                _initAlpha = Mathf.Max(0.45f, _mat.color.a);
            }
        }

        void Update()
        {
            _life += Time.deltaTime;
            float u = Mathf.Clamp01(_life / _maxLife);
            // Scale follows the square root of progress, so growth is front-loaded. At a quarter
            // of the life the scale is already halfway from s0 to s1.
            transform.localScale = _baseScale * Mathf.Lerp(_startScale, _endScale, Mathf.Sqrt(u));
            // The spin is applied a little each frame in local space, so the total turn is rate
            // times elapsed time. For example, 360 degrees per second over 0.5 s gives half a
            // turn.
            transform.Rotate(0f, 0f, _spinDeg * Time.deltaTime, Space.Self);
            if (_mat != null)
            {
                var c = _mat.color;
                // Alpha falls linearly here, unlike the squared curve of the timed expand fade.
                c.a = Mathf.Lerp(_initAlpha, 0f, u);
                _mat.color = c;
                if (_mat.HasProperty("_BaseColor")) _mat.SetColor("_BaseColor", c);
            }
            if (_life >= _maxLife) Destroy(gameObject);
        }
    }

    /// <summary>Linear flight between two points then burst VFX and destroy (projectile arc flavor).</summary>
    public class RensarenSkillProjectileFlight : MonoBehaviour
    {
        RensarenSkillDef _sk;
        Vector3 _a;
        Vector3 _b;
        float _t;
        float _dur;
        float _impactScale;
        Color _col;

        /// <summary>
        /// Stores the path and the payload. The 0.08 s floor keeps the progress division finite.
        /// The object's current position is overwritten on the first Update.
        /// </summary>
        public void Init(RensarenSkillDef sk, Vector3 a, Vector3 b, float dur, Color col, float impactScale = 6f)
        {
            _sk = sk;
            _a = a;
            _b = b;
            _dur = Mathf.Max(0.08f, dur);
            _col = col;
            _impactScale = impactScale;
        }

        void Update()
        {
            _t += Time.deltaTime;
            float u = Mathf.Clamp01(_t / _dur);
            // Position is a straight lerp from a to b. Only skills whose vfxKind is "arrow" add a
            // vertical arc of sin(u·π)·1.4, which is zero at both ends and peaks at 1.4 units at
            // the midpoint.
            transform.position = Vector3.Lerp(_a, _b, u)
                                 + Vector3.up * (_sk != null && _sk.vfxKind == "arrow" ? Mathf.Sin(u * Mathf.PI) * 1.4f : 0f);
            // The impact fires once, because the object is destroyed in the same frame that
            // progress reaches 1.
            if (u >= 1f)
            {
                // With a skill, that skill's impact effect spawns 6 units below b. Without one, a
                // generic hit burst in the stored colour and impact scale spawns 2 units below b.
                if (_sk != null)
                    RensarenVfxPlayer.SpawnSkillImpactVfx(_sk, _b - Vector3.up * 6f, false);
                else
                    RensarenVfxPlayer.SpawnHitBurst(_b - Vector3.up * 2f, _col, _impactScale);
                Destroy(gameObject);
            }
        }
    }

    /// <summary>
    /// Drives a Light's intensity through a quick rise and a slower curved fall, then destroys this
    /// component's GameObject when the duration is up.
    /// </summary>
    public class RensarenLevelUpLightFade : MonoBehaviour
    {
        /// <summary>
        /// The light can belong to any object. Only its intensity is written, and that step is
        /// skipped while the reference is null.
        /// </summary>
        Light _light;
        /// <summary>
        /// Defaults that apply if Init is never called.
        /// </summary>
        float _dur = 2.6f;
        float _peak = 8.5f;
        float _t;

        public void Init(Light l, float dur, float peak)
        {
            _light = l;
            // The duration is floored at 0.4 s.
            _dur = Mathf.Max(0.4f, dur);
            _peak = peak;
        }

        void Update()
        {
            _t += Time.deltaTime;
            // The timer is checked before the light, so the object is still destroyed on time even
            // if the light was never set or is gone.
            if (_t >= _dur) { Destroy(gameObject); return; }
            if (_light == null) return;
            float u = _t / _dur;
            // Envelope: a linear rise over the first 14% of the duration, then one minus the
            // progress through the remaining 86%, raised to the power 1.65. With peak 8.5, u =
            // 0.07 gives 4.25. At u = 0.57, halfway down the tail, 0.5^1.65 ≈ 0.32, or about 2.7.
            float k = u < 0.14f ? u / 0.14f : Mathf.Pow(1f - (u - 0.14f) / 0.86f, 1.65f);
            _light.intensity = _peak * Mathf.Clamp01(k);
        }
    }

    /// <summary>
    /// Multi-phase level-up celebration built from client effect textures and meshes.
    /// <para>Composition:</para>
    /// <list type="bullet">
    ///   <item><description><b>Outer curtain</b> — `res/fx_bms/levelup01.bms` (cylinder fallback), a spinning sweep of gold light.</description></item>
    ///   <item><description><b>Inner vortex</b> — `res/fx_bms/cho-won-001.bms` (or `levelup02.bms`), a tall rising column of energy.</description></item>
    ///   <item><description><b>Ground rings ×2</b> — `vfx/hoon-out-light-02` and `vfx/ouras_hue`, expanding and counter-rotating.</description></item>
    ///   <item><description><b>Spark helix</b> — two trailed heads spiralling upward.</description></item>
    ///   <item><description><b>Sparkle bursts</b> — 18 `vfx/n-light-y` particles orbiting outward + upward.</description></item>
    ///   <item><description><b>Center flare</b> — `vfx/demage05-01-b` burst core that pops, spins and fades.</description></item>
    /// </list>
    /// Sparks are born at scale 0 and grow in after a short random delay.
    /// </summary>
    public class RensarenLevelUpCelebrationBehaviour : MonoBehaviour
    {
        /// <summary>
        /// Every part's progress is derived from this, and the object is destroyed once the elapsed
        /// time reaches it.
        /// </summary>
        const float TotalDur = 2.65f;
        float _t;

        Transform _outerPillar;
        Material _outerPillarMat;
        Transform _innerVortex;
        Material _innerVortexMat;
        Transform _ringA;
        Material _ringAMat;
        Transform _ringB;
        Material _ringBMat;
        Transform _coreFlare;
        Material _coreFlareMat;
        /// <summary>
        /// Each entry is a parent that holds the trail and one quad child. Update moves the parent
        /// and billboards only the child.
        /// </summary>
        readonly Transform[] _helixHeads = new Transform[2];
        readonly Material[] _helixMats = new Material[2];
        /// <summary>
        /// Per-spark orbit values fixed in Init: start angle, radius, start height, upward speed
        /// per second, peak scale, and the delay before the spark appears.
        /// </summary>
        readonly List<(Transform t, Material m, float ang, float radius, float startY, float driftY, float scaleMax, float restDelay)> _sparks
            = new List<(Transform, Material, float, float, float, float, float, float)>();
        /// <summary>
        /// Every material created in Init is registered here through TrackMat and destroyed in
        /// OnDestroy.
        /// </summary>
        readonly List<Material> _ownedMats = new List<Material>();

        /// <summary>
        /// Returns its argument so creation and registration fit in one expression. Nulls are not
        /// recorded.
        /// </summary>
        Material TrackMat(Material m) { if (m != null) _ownedMats.Add(m); return m; }

        /// <summary>
        /// Builds the whole effect under this object's transform. A missing outer-curtain mesh is
        /// replaced by a primitive, while a missing inner vortex is left null, and Update skips
        /// null parts.
        /// </summary>
        public void Init(Transform host)
        {
            // The catalog may be null, in which case both prefab lookups below yield null and the
            // fallbacks are used.
            var catalog = RensarenDatabase.Instance?.Catalog;

            // ---- texture lookups -----------------------------------------------------------------
            var ovalTex   = RensarenVfxPlayer.ResolveVfxTex("vfx/levelup")              // gold oval plate
                             ?? RensarenVfxPlayer.ResolveVfxTex("vfx/won-light-up-i")
                             ?? RensarenVfxPlayer.GetSoftGlowTexture();
            var wonTex    = RensarenVfxPlayer.ResolveVfxTex("vfx/won-light-up-sb")       // re-color pillar feedstock
                             ?? ovalTex;
            var hoonTex   = RensarenVfxPlayer.ResolveVfxTex("vfx/hoon-out-light-02")    // gold/red circle ring
                             ?? RensarenVfxPlayer.GetRingTexture();
            var hueTex    = RensarenVfxPlayer.ResolveVfxTex("vfx/ouras_hue")            // cyan/orange ring
                             ?? RensarenVfxPlayer.ResolveVfxTex("vfx/binggul-y")
                             ?? RensarenVfxPlayer.GetRingTexture();
            var sparkTex  = RensarenVfxPlayer.ResolveVfxTex("vfx/n-light-y")              // halo light particle
                             ?? RensarenVfxPlayer.GetSoftGlowTexture();
            var coreTex   = RensarenVfxPlayer.ResolveVfxTex("vfx/demage05-01-b")          // classic launch burst core
                             ?? sparkTex;

            // ---- outer curtain: levelup01.bms cylinder + classic gold oval plate -----------------
            _outerPillarMat = TrackMat(RensarenEfpRuntime.MakeEfpMaterial(ovalTex, new Color(1.0f, 0.94f, 0.52f, 0.96f),
                                                                    true, 3.15f, 1f));
            var pillarPrefab = catalog?.GetModelPrefab("res/fx_bms/levelup01.bms");
            if (pillarPrefab != null)
            {
                // Instantiated as a child, with its colliders stripped and the tracked material
                // applied through its hierarchy.
                var sweep = Instantiate(pillarPrefab, transform);
                sweep.name = "LvlUp_OuterCurtain";
                RensarenEfpRuntime.StripColliders(sweep);
                RensarenEfpRuntime.ApplyEfpMaterialRecursive(sweep, _outerPillarMat, false);
                sweep.transform.localPosition = new Vector3(0f, 0.6f, 0f);
                sweep.transform.localScale = new Vector3(1.85f, 2.35f, 1.85f);
                _outerPillar = sweep.transform;
            }
            else
            {
                // Fallback cylinder. Update rewrites this part's scale, position and rotation
                // every frame, so the 16-unit values here hold only until the first Update.
                var sweep = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                Destroy(sweep.GetComponent<Collider>());
                sweep.transform.SetParent(transform, false);
                sweep.transform.localPosition = new Vector3(0f, 16f, 0f);
                sweep.transform.localScale = new Vector3(16f, 16f, 16f);
                sweep.GetComponent<Renderer>().sharedMaterial = _outerPillarMat;
                _outerPillar = sweep.transform;
            }

            // ---- inner vortex: cho-won-001/levelup02.bms rising spindle -------------------------
            _innerVortexMat = TrackMat(RensarenEfpRuntime.MakeEfpMaterial(wonTex, new Color(0.75f, 0.92f, 1.0f, 0.92f),
                                                                    true, 2.95f, 1f));
            // Tries the first mesh, then the second. If both are missing, no inner vortex exists.
            var vortexPrefab = catalog?.GetModelPrefab("res/fx_bms/cho-won-001.bms")
                              ?? catalog?.GetModelPrefab("res/fx_bms/levelup02.bms");
            if (vortexPrefab != null)
            {
                var spindle = Instantiate(vortexPrefab, transform);
                spindle.name = "LvlUp_InnerVortex";
                RensarenEfpRuntime.StripColliders(spindle);
                RensarenEfpRuntime.ApplyEfpMaterialRecursive(spindle, _innerVortexMat, false);
                spindle.transform.localPosition = new Vector3(0f, 1.0f, 0f);
                spindle.transform.localScale = new Vector3(1.45f, 5.2f, 1.45f);
                _innerVortex = spindle.transform;
            }

            // ---- ground rings: hoon-out-light-02 + ouras_hue (counter rotating) -----------------
            _ringAMat = TrackMat(RensarenEfpRuntime.MakeEfpMaterial(hoonTex, new Color(1.0f, 0.92f, 0.42f, 0.96f),
                                                                true, 3.1f, 1f));
            var ringA = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(ringA.GetComponent<Collider>());
            ringA.name = "LvlUp_GroundRingGold";
            ringA.transform.SetParent(transform, false);
            ringA.transform.localPosition = new Vector3(0f, 1.35f, 0f);
            // The 90° turn about X lays the quad flat in the horizontal plane. Update keeps that
            // tilt and only adds spin about the local Y.
            ringA.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ringA.transform.localScale = new Vector3(14f, 14f, 1f);
            var ringARenderer = ringA.GetComponent<MeshRenderer>();
            ringARenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ringARenderer.receiveShadows = false;
            ringARenderer.sharedMaterial = _ringAMat;
            _ringA = ringA.transform;

            _ringBMat = TrackMat(RensarenEfpRuntime.MakeEfpMaterial(hueTex, new Color(0.58f, 0.88f, 1.0f, 0.92f),
                                                                true, 2.95f, 1f));
            var ringB = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(ringB.GetComponent<Collider>());
            ringB.name = "LvlUp_GroundRingAura";
            ringB.transform.SetParent(transform, false);
            ringB.transform.localPosition = new Vector3(0f, 1.75f, 0f);
            ringB.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ringB.transform.localScale = new Vector3(18f, 18f, 1f);
            var ringBRenderer = ringB.GetComponent<MeshRenderer>();
            ringBRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ringBRenderer.receiveShadows = false;
            ringBRenderer.sharedMaterial = _ringBMat;
            _ringB = ringB.transform;

            // ---- launch core burst: demage05-01-b plate that pops then fades --------------------
            _coreFlareMat = TrackMat(RensarenEfpRuntime.MakeEfpMaterial(coreTex, new Color(1.0f, 0.95f, 0.65f, 1f),
                                                                    true, 3.3f, 1f));
            var core = GameObject.CreatePrimitive(PrimitiveType.Quad);
            Destroy(core.GetComponent<Collider>());
            core.name = "LvlUp_CoreBurst";
            core.transform.SetParent(transform, false);
            // Placed 11 units up. Its rotation is replaced every frame by the camera billboard
            // plus a roll.
            core.transform.localPosition = new Vector3(0f, 11f, 0f);
            core.transform.localScale = Vector3.one * 18f;
            var coreRenderer = core.GetComponent<MeshRenderer>();
            coreRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            coreRenderer.receiveShadows = false;
            coreRenderer.sharedMaterial = _coreFlareMat;
            _coreFlare = core.transform;

            // ---- spark helix: two ascending particle hosts with broad particle glow trails -------
            const int helixCount = 2;
            for (var h = 0; h < helixCount; h++)
            {
                var step = new GameObject($"LvlUp_Helix_{h}");
                step.transform.SetParent(transform, false);
                // Angles 0 and π put the two heads on opposite sides of a 9.5-unit circle. Update
                // replaces this start position on its first frame.
                var offAngle = h * Mathf.PI;
                step.transform.localPosition = new Vector3(Mathf.Cos(offAngle) * 9.5f, 2f, Mathf.Sin(offAngle) * 9.5f);

                // quad head on a small trail
                var head = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(head.GetComponent<Collider>());
                head.transform.SetParent(step.transform, false);
                head.transform.localScale = Vector3.one * 5.2f;
                var headColorStart = h == 0 ? new Color(1f, 0.92f, 0.45f, 1f) : new Color(0.62f, 0.9f, 1f, 1f);
                var headMat = TrackMat(RensarenEfpRuntime.MakeEfpMaterial(sparkTex, headColorStart, true, 3.2f, 1f));
                var headRenderer = head.GetComponent<MeshRenderer>();
                headRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                headRenderer.receiveShadows = false;
                headRenderer.sharedMaterial = headMat;

                // trail
                var trail = step.AddComponent<TrailRenderer>();
                trail.time = 0.55f;
                trail.minVertexDistance = 0.35f;
                trail.startWidth = 2.6f;
                trail.endWidth = 0.08f;
                trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                trail.receiveShadows = false;
                var trailMat = TrackMat(RensarenEfpRuntime.MakeEfpMaterial(RensarenVfxPlayer.GetSoftGlowTexture(), headColorStart,
                                                                      true, 2.85f, 1f));
                trail.sharedMaterial = trailMat;
                // The gradient runs white at the head, shifts to the head colour by 35% of the
                // length, and fades alpha from 0.98 to 0 at the tail.
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[]
                    {
                        new GradientColorKey(Color.white, 0f),
                        new GradientColorKey(headColorStart, 0.35f),
                        new GradientColorKey(headColorStart, 1f),
                    },
                    new[]
                    {
                        new GradientAlphaKey(0.98f, 0f),
                        new GradientAlphaKey(0.72f, 0.55f),
                        new GradientAlphaKey(0f, 1f),
                    });
                trail.colorGradient = gradient;

                _helixHeads[h] = step.transform;
                _helixMats[h] = headMat;
            }

            // ---- 18 sparkle bursts ---------------------------------------------------------------
            const int sparkCount = 18;
            for (var i = 0; i < sparkCount; i++)
            {
                var sparkGo = GameObject.CreatePrimitive(PrimitiveType.Quad);
                Destroy(sparkGo.GetComponent<Collider>());
                sparkGo.name = $"LvlUp_Spark_{i}";
                sparkGo.transform.SetParent(transform, false);
                var sparkColor = i % 3 == 0 ? new Color(0.7f, 0.94f, 1f, 1f) : new Color(1f, 0.92f, 0.48f, 1f);
                var sparkMat = TrackMat(RensarenEfpRuntime.MakeEfpMaterial(sparkTex, sparkColor,
                                                                      true, 3f, 1f));
                var sparkRenderer = sparkGo.GetComponent<MeshRenderer>();
                sparkRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                sparkRenderer.receiveShadows = false;
                sparkRenderer.sharedMaterial = sparkMat;
                // Base angles are spread evenly at 2π/18, or 20°, apart, each jittered by ±0.2
                // rad.
                var ang = i / (float)sparkCount * Mathf.PI * 2f + UnityEngine.Random.Range(-0.2f, 0.2f);
                var radius = UnityEngine.Random.Range(4.5f, 12.5f);
                var startY = UnityEngine.Random.Range(1.0f, 11f);
                var driftY = UnityEngine.Random.Range(10f, 22f);
                var scaleMax = UnityEngine.Random.Range(2.4f, 4.6f);
                var restDelay = UnityEngine.Random.Range(0f, 0.45f);
                // Each spark starts invisible at zero scale, and Update keeps it there until its
                // delay has passed.
                sparkGo.transform.localScale = Vector3.zero;
                _sparks.Add((sparkGo.transform, sparkMat, ang, radius, startY, driftY, scaleMax, restDelay));
            }
        }

        // material alpha helper covering both _BaseColor and _Color names
        static void SetMatAlpha(Material m, float a)
        {
            // Writes the clamped alpha into whichever of _BaseColor and _Color the shader has
            // (both if both), so one fade call covers either property name. Null does nothing.
            if (m == null) return;
            if (m.HasProperty("_BaseColor"))
            {
                var c = m.GetColor("_BaseColor"); c.a = Mathf.Clamp01(a); m.SetColor("_BaseColor", c);
            }
            if (m.HasProperty("_Color"))
            {
                var c = m.GetColor("_Color"); c.a = Mathf.Clamp01(a); m.SetColor("_Color", c);
            }
        }

        void Update()
        {
            _t += Time.deltaTime;
            // Once the total duration is reached the effect is removed before any part is updated
            // again.
            if (_t >= TotalDur)
            {
                Destroy(gameObject);
                return;
            }

            var u = _t / TotalDur; // 0..1
            var cam = RensarenGameFlowManager.GetCachedMainCamera();
            // Without a camera, billboarded parts fall back to the identity rotation.
            var billboard = cam != null ? cam.transform.rotation : Quaternion.identity;

            // ---- outer curtain: rises quickly, holds, then fades, slowly spinning ----------------
            var pillarIntro = u < 0.1f ? u / 0.1f : u < 0.62f ? 1f : Mathf.Pow(1f - (u - 0.62f) / 0.38f, 1.35f);
            // pillarIntro is shared by both columns and both rings. It rises linearly over the
            // first 10%, stays full until 62%, then falls on a curve. At u = 0.05 it is 0.5, and
            // at u = 0.81 it is 0.5^1.35 ≈ 0.39.
            if (_outerPillar != null)
            {
                var grow = Mathf.Lerp(1.75f, 2.35f, u);
                // Height ramps on a smoothstep that completes at u ≈ 0.69 (1/1.45) and then holds
                // at 2.95, while the pillar keeps rising by 6 units over the whole effect.
                var up = Mathf.Lerp(1.1f, 2.95f, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, u * 1.45f)));
                _outerPillar.localScale = new Vector3(grow, up, grow);
                _outerPillar.localPosition = new Vector3(0f, 0.6f + u * 6f, 0f);
                _outerPillar.localRotation = Quaternion.Euler(0f, _t * 155f, 0f);
                SetMatAlpha(_outerPillarMat, pillarIntro * 0.92f);
            }

            // ---- inner vortex: ascends straighter, brighter early -------------------------------
            if (_innerVortex != null)
            {
                var grow = Mathf.Lerp(1.65f, 0.95f, u);
                var up = Mathf.Lerp(3.2f, 7.2f, u);
                _innerVortex.localScale = new Vector3(grow, up, grow);
                _innerVortex.localPosition = new Vector3(0f, 1f + u * 10f, 0f);
                // Spins the opposite way to the outer curtain and faster, at 280 against 155
                // degrees per second.
                _innerVortex.localRotation = Quaternion.Euler(0f, -_t * 280f, 0f);
                SetMatAlpha(_innerVortexMat, pillarIntro * 0.85f);
            }

            // ---- ground rings: expand & decelerate ----------------------------------------------
            if (_ringA != null)
            {
                // Ease-out factor 1 − (1 − u)², so ring A expands fast and then slows. At u = 0.5
                // the factor is 0.75 and the scale is 27.5. Ring B below grows linearly and spins
                // the other way.
                var s = Mathf.Lerp(14f, 32f, 1f - (1f - u) * (1f - u));
                _ringA.localScale = new Vector3(s, s, 1f);
                _ringA.localRotation = Quaternion.Euler(90f, _t * 130f, 0f);
                SetMatAlpha(_ringAMat, pillarIntro * 0.95f);
            }
            if (_ringB != null)
            {
                var s = Mathf.Lerp(18f, 38f, u);
                _ringB.localScale = new Vector3(s, s, 1f);
                _ringB.localRotation = Quaternion.Euler(90f, -_t * 175f, 0f);
                SetMatAlpha(_ringBMat, pillarIntro * 0.88f);
            }

            // ---- core flare: pop & fade ----------------------------------------------------------
            if (_coreFlare != null)
            {
                // The flare runs on its own 0.95 s clock. After that, local stays 1 and popIntro
                // is 0, so the flare sits invisible at size 34 until the effect ends.
                var local = Mathf.Clamp01(_t / 0.95f);
                var popIntro = local < 0.16f ? local / 0.16f : Mathf.Pow(1f - (local - 0.16f) / 0.84f, 1.6f);
                var size = Mathf.Lerp(8f, 34f, local);
                _coreFlare.localScale = Vector3.one * size;
                // World rotation: the camera's rotation followed by a roll of 95 degrees per
                // second about the view axis.
                _coreFlare.rotation = billboard * Quaternion.Euler(0f, 0f, _t * 95f);
                SetMatAlpha(_coreFlareMat, popIntro);
            }

            // ---- spark trail heads ---------------------------------------------------------------
            var headT = Mathf.Clamp01(_t / 1.95f);
            // The heads run on a 1.95 s clock. They fade in over the first 8%, hold until 78%,
            // then fade linearly to zero at 1.95 s and stay invisible for the rest of the effect.
            var headIntro = headT < 0.08f ? headT / 0.08f : headT < 0.78f ? 1f : (1f - (headT - 0.78f) / 0.22f);
            for (var h = 0; h < _helixHeads.Length; h++)
            {
                if (_helixHeads[h] == null) continue;
                // The phase advances 5.2π over the head clock, which is 2.6 turns, with the second
                // head π ahead. Radius shrinks from 10.5 to 4.2 while height climbs from 1.6 to
                // 33, giving a narrowing upward spiral.
                var helixPhase = h * Mathf.PI + headT * Mathf.PI * 5.2f;
                var helixRadius = Mathf.Lerp(10.5f, 4.2f, headT);
                var helixY = Mathf.Lerp(1.6f, 33f, headT);
                _helixHeads[h].localPosition = new Vector3(Mathf.Cos(helixPhase) * helixRadius, helixY,
                                                            Mathf.Sin(helixPhase) * helixRadius);
                if (_helixHeads[h].childCount > 0)
                    _helixHeads[h].GetChild(0).rotation = billboard; // only the quad child billboards
                SetMatAlpha(_helixMats[h], headIntro);
            }

            // ---- sparks --------------------------------------------------------------------------
            for (var i = 0; i < _sparks.Count; i++)
            {
                var s = _sparks[i];
                if (s.t == null) continue;
                // Each spark's clock starts at its own delay, not at the effect's start.
                float time = _t - s.restDelay;
                if (time <= 0f)
                {
                    s.t.localScale = Vector3.zero;
                    continue;
                }
                // Life is normalised over the time left after the delay, so every spark finishes
                // exactly when the effect does, whatever its delay.
                var life = Mathf.Clamp01(time / (TotalDur - s.restDelay));
                // intro rises over the first 15% of life, then falls linearly to 0 at the end.
                var intro = life < 0.15f ? life / 0.15f : 1f - (life - 0.15f) / 0.85f;
                var angle = s.ang + time * 1.75f;
                // The orbit radius tightens to 75% by the end. Height grows at driftY units per
                // second; for example, driftY 16 over 2 s adds 32 units.
                var radius = s.radius * (1f - life * 0.25f);
                s.t.localPosition = new Vector3(Mathf.Cos(angle) * radius, s.startY + s.driftY * time,
                                                 Mathf.Sin(angle) * radius);
                s.t.rotation = billboard;
                // punch swings between 0.5 and 1.0 at 16 rad/s and is offset by the index, so the
                // sparks twinkle out of step. Because intro is multiplied by 1.35 and clamped,
                // full size is reached once intro passes about 0.74.
                var punch = 0.75f + 0.25f * Mathf.Sin(time * 16f + i);
                s.t.localScale = Vector3.one * (s.scaleMax * punch * Mathf.Clamp01(intro * 1.35f));
                SetMatAlpha(s.m, intro);
            }
        }

        /// <summary>
        /// Only the tracked materials are destroyed here. The child objects go with this
        /// GameObject.
        /// </summary>
        void OnDestroy()
        {
            for (var i = 0; i < _ownedMats.Count; i++)
            {
                if (_ownedMats[i] != null) Destroy(_ownedMats[i]);
            }
            _ownedMats.Clear();
        }
    }
}

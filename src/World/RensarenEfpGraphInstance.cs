/*
 * Builds and animates a live effect graph from a RensarenEfpDef: Init turns each emitter into one
 * or more RuntimeParticle items, each backed by a child GameObject (an instantiated model, a quad,
 * a LineRenderer or a TrailRenderer) with its own material. Substrings of the definition path set
 * a large group of family flags, and these decide clone counts, color boosts, placement and motion
 * for each kind of effect. Update advances _elapsed and destroys the object once a manual fade,
 * the non-loop duration or the expiry has passed; otherwise it calls UpdateVisuals. UpdateVisuals
 * works out each item's age within its cycle and then sets its position, rotation, scale and
 * color. Callers can change the lifetime afterwards with BeginFadeOut, DetachForTrailFade and
 * RefreshExpiry, and OnDestroy destroys the per-item materials.
 */
using System.Collections.Generic;
using System.IO;
using RENSAREN.Core;
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>Live .efp graph — link ribbons, ribbons, and mesh pipes.</summary>
    public class RensarenEfpGraphInstance : MonoBehaviour
    {
        /// <summary>
        /// Camera used by every camera-dependent step in UpdateVisuals: y-billboards, vertical
        /// billboards, full billboards and slash placement. When unset, Camera.main is looked up
        /// again on each UpdateVisuals call. With no camera at all, those steps are skipped and
        /// items fall through to the placement-rotation branch.
        /// </summary>
        public Camera overrideCamera;

        /// <summary>
        /// Holds every piece built by Init, in build order. UpdateVisuals walks it each frame and
        /// uses the list index k as a hash seed for orbit radius jitter and blade-mote placement,
        /// so inserting or reordering items changes those per-item offsets. OnDestroy and
        /// DetachForTrailFade walk the same list.
        /// </summary>
        private readonly List<RuntimeParticle> _items = new List<RuntimeParticle>(32);
        /// <summary>
        /// Default ceiling for an ordinary emitter that asks for several clones: Clamp(emitCount,
        /// 2, 14), so 30 requested becomes 14. Many families replace this with their own fixed
        /// counts (20, 28, 32 and so on) in the clone-count chain in Init, and barrier cast uses
        /// this value directly.
        /// </summary>
        private const int MaxClonesPerEmitter = 14;
        /// <summary>
        /// Lifetime in seconds for a non-looping graph; Update destroys the object once _elapsed
        /// reaches it. Init seeds it with overrideDur or 0.6. When no override is given, each
        /// emitter can raise it to its own end time, capped at 5 s (9 s for
        /// water_resurrection_effect). Looping graphs do not use it.
        /// </summary>
        private float _totalDur = 1f;
        /// <summary>
        /// Seconds since the graph started, summed from Time.deltaTime in Update. It is the one
        /// clock behind fades, expiry and every item's age. Init renders once with t = 0 before the
        /// first Update.
        /// </summary>
        private float _elapsed;
        /// <summary>
        /// Absolute _elapsed time at which Update destroys the object; any value of 0.05 or less
        /// means no expiry. Init sets it from overrideDur for looping graphs only. RefreshExpiry
        /// replaces it, while BeginFadeOut (earth cast foot) and DetachForTrailFade only push it
        /// later.
        /// </summary>
        private float _expireAfter;
        /// <summary>
        /// Fade-in length in seconds, 0 to 1.5, from SetFadeMs. ComputeGlobalFadeAlpha ramps alpha
        /// up from 0 over this span, and earth cast-foot rocks also rise during its first 65%.
        /// </summary>
        private float _fadeInSec;
        /// <summary>
        /// Scheduled fade-out length in seconds, 0 to 2. It applies before the end time (expiry, or
        /// duration for non-loop graphs) while no manual fade is running, and is also exposed as
        /// ConfiguredFadeOutSec.
        /// </summary>
        private float _fadeOutSec;
        /// <summary>
        /// Elapsed time at which BeginFadeOut started a manual fade; -1 means none. Nothing resets
        /// it, so later BeginFadeOut calls are ignored, and Update destroys the object once
        /// _manualFadeOutDur has passed from this point.
        /// </summary>
        private float _manualFadeOutStart = -1f;
        private float _manualFadeOutDur;
        /// <summary>
        /// When true, items cycle instead of the graph ending at _totalDur, and the graph ends only
        /// through expiry or a manual fade.
        /// </summary>
        private bool _loop;
        /// <summary>
        /// Size multiplier from Init, floored at 0.15. It applies to item scales, trail and line
        /// widths, and rising-flame heights.
        /// </summary>
        private float _scaleMult = 1f;
        /// <summary>
        /// Multiplier on orbit and ban-path radii, floored at 0.25 in Init.
        /// </summary>
        private float _radiusMult = 1f;
        /// <summary>
        /// Height added to each emitter's base offset in GetBaseOffset. It is skipped when
        /// bone-attached or when this object sits more than 2 units above or below its parent.
        /// </summary>
        private float _layerYOffset;
        /// <summary>
        /// Scales orbit and ban-clip playback speed. Init replaces any value within 0.05 of zero
        /// with 1; negative values reverse the direction.
        /// </summary>
        private float _orbitSpeedMult = 1f;
        /// <summary>
        /// Set by Init. When true, GetBaseOffset zeroes large heights, and like having a parent it
        /// enables the trail routes for link pipes.
        /// </summary>
        private bool _attachToBone;
        /// <summary>
        /// Tint used by SampleColor when an emitter has no color keys; enchant items also take it
        /// as their whole color.
        /// </summary>
        private UnityEngine.Color _fallbackTint = UnityEngine.Color.white;
        /// <summary>
        /// True when this GameObject's name starts with ArrowForceEfp (ordinal, case-sensitive). It
        /// rules out world-space emission and one-shot links, and it changes the density-dimming
        /// exponent and the particle boost.
        /// </summary>
        private bool _isAttachedForce;
        /// <summary>
        /// The flags from here to _isReturnScrollUseEfp are set once in Init by case-insensitive
        /// substring tests on the definition path. They then steer clone counts, boosts, placement
        /// and motion both in Init and in UpdateVisuals. Some are unions: a path that sets a more
        /// specific flag also sets its broader one.
        /// </summary>
        private bool _isHawkAttach;
        /// <summary>
        /// Set for hawk attach or lightning_motion_keep graphs. Their single-emit loop items replay
        /// on the whole-graph period _graphPeriod instead of their own cycle, so the emitter delays
        /// keep their stagger.
        /// </summary>
        private bool _isStaggeredLoopGraph;
        private bool _isForceGanggiKeep;
        private bool _isLightGwantongShot;
        private bool _isHarmonyKeep;
        private bool _isHarmonyEffect;
        private bool _isWaterSelfHeal;
        private bool _isWaterCure;
        private bool _isWaterCureAll;
        private bool _isWaterHealLine;
        private bool _isWaterResurrection;
        private bool _isWaterJuhwa;
        private bool _isWaterJuhwaShot;
        private bool _isEarthCastFoot;
        private bool _isEarthGround;
        private bool _isEarthShock;
        private bool _isEarthShockB;
        private bool _isEarthBarrierCast;
        private bool _isEarthBarrierKeep;
        private bool _isEarthBarrierKeepB;
        private bool _isMentalCastFoot;
        private bool _isWizardLifeControlLoop;
        private bool _isWizardLifeControlApply;
        private bool _isWaterCastFoot;
        private bool _isWizardBlizzard;
        private bool _isWizardSnowWind;
        private bool _isWizardInvisible;
        private bool _isWizardManaDrain;
        private bool _isFireCastFoot;
        private bool _isWizardFireLaunch;
        private bool _isWizardFireBoltA;
        private bool _isWizardFireBoltB;
        private bool _isWizardFireHitA;
        private bool _isWizardFireBlowA;
        private bool _isWizardFireBlowB;
        private bool _isWizardFireMeteorHit;
        private bool _isWizardFireTrap;
        private bool _isWizardFireDetect;
        private bool _isLightCastFoot;
        private bool _isWizardLightLaunch;
        private bool _isWizardLightBoltC;
        private bool _isWizardLightBolt;
        private bool _isWizardLightChargedB;
        private bool _isWizardLightCharged;
        private bool _isWizardLightShockB;
        private bool _isWizardLightShock;
        private bool _isWizardLightTeleport;
        private bool _isWizardLightSpiritHit;
        private bool _isWizardLightBreakHit;
        private bool _isWizardLightAttackHit;
        private bool _isStatusEshock;
        private bool _isWarlockCastFoot;
        private bool _isWarlockCastFoot02;
        private bool _isHwanEfp;
        private bool _isHwan2Efp;
        private bool _isHwan2LinkEfp;
        private bool _isHwanKeepSmall;
        private bool _isWarlockDarkSingle;
        private bool _isWarlockDarkAoE;
        private bool _isWarlockDarkBreath;
        private bool _isWarlockRazeHit;
        private bool _isItemRareEfp;
        private bool _isItemEnchantEfp;
        private bool _isItemRareShield;
        private bool _isLevelUpEfp;
        private bool _isReturnScrollEfp;
        private bool _isReturnScrollUseEfp;
        /// <summary>
        /// Local blade endpoints from SetBladeSpan. Item rare graphs without a ban orbit stream
        /// their multi-clone motes along this segment when _hasBladeSpan is set.
        /// </summary>
        private bool _hasBladeSpan;
        private Vector3 _bladeSpanStart;
        private Vector3 _bladeSpanEnd;
        /// <summary>
        /// Set by DetachForTrailFade. From then on, UpdateVisuals hides items that are neither
        /// world-space nor link pipes. It also stops the moving offsets of fire bolt B and light
        /// bolt trails, and hides looping world-space items once their cycle rolls over.
        /// </summary>
        private bool _detachedFromMover;
        /// <summary>
        /// Latest delay plus clamped life over all emitters, computed in Init; it is the replay
        /// period for staggered loop graphs. Example: emitters ending at 0.9 and 1.6 s give 1.6.
        /// </summary>
        private float _graphPeriod;
        /// <summary>
        /// Set by SetSlashRollDeg. Plates are then placed along a camera-rolled slash line, and
        /// camera-facing billboards use _slashRollDeg as their fixed roll.
        /// </summary>
        private bool _hasSlashRoll;
        private float _slashRollDeg;

        /// <summary>
        /// Records a blade segment in local space. The span counts only when longer than 0.5 units
        /// (squared length above 0.25); shorter spans still overwrite the endpoints but switch the
        /// blade motes off. It can be called at any time, since UpdateVisuals reads these fields
        /// every frame.
        /// </summary>
        public void SetBladeSpan(Vector3 localStart, Vector3 localEnd)
        {
            _hasBladeSpan = (localEnd - localStart).sqrMagnitude > 0.25f;
            _bladeSpanStart = localStart;
            _bladeSpanEnd = localEnd;
        }

        /// <summary>
        /// Turns on slash mode for the rest of this graph's life, since nothing clears
        /// _hasSlashRoll. Calling it again only changes the angle, in degrees about the camera's
        /// forward axis.
        /// </summary>
        public void SetSlashRollDeg(float deg)
        {
            _hasSlashRoll = true;
            _slashRollDeg = deg;
        }

        /// <summary>Configured fade-out seconds (for mover trail decay).</summary>
        public float ConfiguredFadeOutSec => _fadeOutSec;

        /// <summary>
        /// Converts milliseconds to seconds and clamps: 800 and 2500 ms give 0.8 s fade-in and 2 s
        /// fade-out, and negative input gives 0. ComputeGlobalFadeAlpha treats values of 0.01 s or
        /// less as no fade.
        /// </summary>
        public void SetFadeMs(int fadeInMs, int fadeOutMs)
        {
            _fadeInSec = Mathf.Clamp(fadeInMs / 1000f, 0f, 1.5f);
            _fadeOutSec = Mathf.Clamp(fadeOutMs / 1000f, 0f, 2f);
        }

        /// <summary>
        /// Starts a manual fade at the current elapsed time. Alpha then falls linearly to zero over
        /// the duration, and Update destroys the object when it ends, whether or not the graph
        /// loops or has an expiry. Durations are floored at 0.08 s, or clamped to 0.16–0.35 s for
        /// skill_cast_foot_earth_a: 0.5 becomes 0.35 there, and 0.05 becomes 0.08 elsewhere.
        /// </summary>
        public void BeginFadeOut(float durSec = 0.25f)
        {
            // First call wins: a fade already in progress is neither restarted nor shortened.
            if (_manualFadeOutStart >= 0f)
                return;
            _manualFadeOutStart = _elapsed;
            _manualFadeOutDur = _isEarthCastFoot ? Mathf.Clamp(durSec, 0.16f, 0.35f) : Mathf.Max(0.08f, durSec);
            // Instant-tap cast: keep expiry from firing before the fade animation finishes.
            if (_isEarthCastFoot && _expireAfter > 0.05f)
                _expireAfter = Mathf.Max(_expireAfter, _manualFadeOutStart + _manualFadeOutDur);
        }

        /// <summary>Keep in-flight point clones so the trail stays after the mover despawns.</summary>
        public void DetachForTrailFade(float trailFadeSec = 0.5f)
        {
            // UpdateVisuals reads this flag on every later frame; the loop below acts at once on
            // trails and on items bound to the mover.
            _detachedFromMover = true;
            // Trail fade length, floored at 0.18 s; it sizes both the expiry extension and the
            // manual fade.
            float trailDur = Mathf.Max(0.18f, trailFadeSec);

            // Trails keep the segments already laid but stop adding new ones. Other items that are
            // not world-space are hidden, while world-space items stay active where they were
            // born. Destroyed children compare equal to null through Unity's object equality and
            // are skipped.
            for (int ii = 0; ii < _items.Count; ii++)
            {
                var it = _items[ii];
                if (it?.go == null)
                    continue;
                if (it.trail != null)
                    it.trail.emitting = false;
                else if (!it.worldSpaceEmit)
                    it.go.SetActive(false);
            }

            // Only an existing expiry is pushed out, to now plus the fade plus 0.05 s; with no
            // expiry set, the manual fade below ends the object on its own. Example: at elapsed 2
            // with a 0.5 s fade, an expiry of 2.2 becomes 2.55.
            if (_expireAfter > 0.05f)
                _expireAfter = Mathf.Max(_expireAfter, _elapsed + trailDur + 0.05f);
            // If a manual fade was already running, this call is ignored and the earlier fade
            // timing stands.
            BeginFadeOut(trailDur);
        }

        /// <summary>
        /// Moves the end of a looping graph to now plus remainingSec, which can also bring it
        /// earlier. Non-looping graphs and values of 0.1 s or less are ignored. Example: at elapsed
        /// 3 with remainingSec 2, the object expires at 5.
        /// </summary>
        public void RefreshExpiry(float remainingSec)
        {
            if (!_loop || remainingSec <= 0.1f)
                return;
            _expireAfter = _elapsed + remainingSec;
        }

        /// <summary>Collect ban-driven orbit directions (plate halos) in world space for aim-line offset.</summary>
        public void AppendLiveOrbitAnglesDeg(float layerYawDeg, List<float> outAngles)
        {
            // A null output list is a no-op. The method makes two passes. Ban-driven items are
            // sampled at the current time and give one angle per distinct ban name. Only if that
            // pass adds nothing does the fallback use the first item with an analytic orbit.
            // Angles are in degrees from +X toward +Z, relative to layerYawDeg.
            if (outAngles == null)
                return;
            // Ban names are compared case-insensitively, so emitters sharing one path report a
            // single angle; items with an empty ban name are never deduplicated.
            var seenBans = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            bool added = false;
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                if (it?.banClip?.keys == null || it.banClip.keys.Length == 0)
                    continue;
                string banKey = it.def?.orbitBan ?? "";
                if (!string.IsNullOrEmpty(banKey) && !seenBans.Add(banKey))
                    continue;
                float dur = Mathf.Max(0.1f, it.banClip.duration);
                // Uses the same loop position the items use: time scaled by orbit speed, wrapped
                // to the clip length, with the length floored at 0.1 s. Example: elapsed 2.5,
                // speed 1 and duration 1 give u = 0.5.
                float u = Mathf.Clamp01(Mathf.Repeat(_elapsed * _orbitSpeedMult, dur) / dur);
                SampleBanNormalized(it.banClip, u, out var localPos, out var rot);
                var world = it.baseRot * localPos;
                // Points within 0.5 units of the vertical axis are skipped because they have no
                // usable horizontal direction.
                if (world.x * world.x + world.z * world.z <= 0.25f)
                    continue;
                // Example: a sample rotated to (0, y, 5) gives atan2(5, 0) = 90°, minus the layer
                // yaw.
                outAngles.Add(Mathf.Atan2(world.z, world.x) * Mathf.Rad2Deg - layerYawDeg);
                added = true;
            }

            if (added)
                return;

            // Fallback for orbit-only graphs: the first item with orbitRadius above 0.1 reports
            // its analytic angle, and the loop stops. A speed of 0.5 °/s or less is treated as
            // -180 °/s, the same rate as the speedless orbit branch in UpdateVisuals.
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                if (it?.def == null || it.def.orbitRadius <= 0.1f)
                    continue;
                float spd = Mathf.Abs(it.def.orbitSpeedDeg) > 0.5f ? it.def.orbitSpeedDeg : -180f;
                outAngles.Add(it.def.orbitDeg + spd * _elapsed * _orbitSpeedMult - layerYawDeg);
                break;
            }
        }

        /// <summary>
        /// Builds every item for the definition and renders the first frame. It stores the
        /// multipliers and tint, derives the family flags from def.path, seeds duration and expiry,
        /// and computes _graphPeriod. Each emitter then goes to one of four builders: ban ribbon
        /// link pipe, hwan launch-flame link pipe, parented trail link pipe, or the general clone
        /// builder. A second call appends to _items without clearing it.
        /// </summary>
        public void Init(RensarenEfpDef def, Color fallbackTint, float overrideDur, bool loop, float scaleMult,
            float layerHeightOffset = 0f, float layerOrbitSpeedMult = 1f, bool attachToBone = false, float pelvisLocalY = 9.87f,
            float radiusMult = 1f)
        {
            _fallbackTint = fallbackTint;
            _loop = loop;
            // These floors keep a tiny scale from collapsing everything: scaleMult 0.05 becomes
            // 0.15, and radiusMult 0.1 becomes 0.25.
            _scaleMult = Mathf.Max(0.15f, scaleMult);
            _radiusMult = Mathf.Max(0.25f, radiusMult);
            _layerYOffset = layerHeightOffset;
            // A multiplier within 0.05 of zero would freeze orbits, so it is replaced by 1;
            // negative values pass through and run orbits backwards.
            _orbitSpeedMult = Mathf.Abs(layerOrbitSpeedMult) > 0.05f ? layerOrbitSpeedMult : 1f;
            _attachToBone = attachToBone;
            _isAttachedForce = gameObject.name.StartsWith("ArrowForceEfp", System.StringComparison.Ordinal);
            // A null def gives an empty path, so every path flag is false, and the emitter check
            // below returns early.
            string ipath = def?.path ?? "";
            _isHawkAttach = ipath.IndexOf("bow_bird_", System.StringComparison.OrdinalIgnoreCase) >= 0
                            || ipath.IndexOf("mirage_blackeagle", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isStaggeredLoopGraph = _isHawkAttach || ipath.IndexOf("lightning_motion_keep", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isForceGanggiKeep = ipath.IndexOf("cold_ganggi_keep", System.StringComparison.OrdinalIgnoreCase) >= 0
                                 || ipath.IndexOf("fire_ganggi_keep", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isLightGwantongShot = ipath.IndexOf("lightning_gwantong_effect", System.StringComparison.OrdinalIgnoreCase) >= 0
                                    || ipath.IndexOf("hit_4_cold_assist_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isHarmonyKeep = ipath.IndexOf("water_harmony_keep", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isHarmonyEffect = ipath.IndexOf("water_harmony_effect", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWaterSelfHeal = ipath.IndexOf("water_hpheal_effect", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWaterCureAll = ipath.IndexOf("water_cureall_effect", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // Composite flags are built from a more specific one set just before.
            // water_cureall_effect also counts as cure, wizard_earth_shock_b as shock and
            // barrier_keep_b as barrier keep. The same pattern covers lighting c, charged b, shock
            // b, debuff 02b, enchant and returnscroll_use.
            _isWaterCure = _isWaterCureAll || ipath.IndexOf("water_cure_effect", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWaterHealLine = ipath.IndexOf("water_hpheal_line", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWaterResurrection = ipath.IndexOf("water_resurrection_effect", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWaterJuhwa = ipath.IndexOf("water_juhwa_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWaterJuhwaShot = ipath.IndexOf("water_juhwa_shot", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isEarthCastFoot = ipath.IndexOf("skill_cast_foot_earth_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isEarthGround = ipath.IndexOf("wizard_earth_ground_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isEarthShockB = ipath.IndexOf("wizard_earth_shock_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isEarthShock = _isEarthShockB || ipath.IndexOf("wizard_earth_shock_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isEarthBarrierCast = ipath.IndexOf("wizard_earth_barrier_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isEarthBarrierKeepB = ipath.IndexOf("wizard_earth_barrier_keep_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isEarthBarrierKeep = _isEarthBarrierKeepB || ipath.IndexOf("wizard_earth_barrier_keep_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isMentalCastFoot = ipath.IndexOf("skill_cast_foot_mental_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLifeControlLoop = ipath.IndexOf("wizard_light_control_loop_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLifeControlApply = ipath.IndexOf("wizard_light_control_apply_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWaterCastFoot = ipath.IndexOf("skill_cast_foot_water_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardBlizzard = ipath.IndexOf("wizard_cold_snow_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardSnowWind = ipath.IndexOf("wizard_cold_snow_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardInvisible = ipath.IndexOf("wizard_cold_invisible_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardManaDrain = ipath.IndexOf("wizard_cold_manadrain_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isFireCastFoot = ipath.IndexOf("skill_cast_foot_fire_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireLaunch = ipath.IndexOf("skill_cast_firebolt_motion_shoot", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireBoltA = ipath.IndexOf("wizard_fire_bolt_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireBoltB = ipath.IndexOf("wizard_fire_bolt_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireHitA = ipath.IndexOf("hit_4_fire_hit_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireBlowA = ipath.IndexOf("wizard_fire_blow_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireBlowB = ipath.IndexOf("wizard_fire_blow_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireMeteorHit = ipath.IndexOf("wizard_fire_bolt_hit_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireTrap = ipath.IndexOf("wizard_fire_trap_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardFireDetect = ipath.IndexOf("wizard_fire_detect_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isLightCastFoot = ipath.IndexOf("skill_cast_foot_lighting_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightLaunch = ipath.IndexOf("skill_cast_lighting_motion_shoot", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightBoltC = ipath.IndexOf("wizard_light_lighting_c", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightBolt = _isWizardLightBoltC || ipath.IndexOf("wizard_light_lighting_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightChargedB = ipath.IndexOf("wizard_light_charged_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightCharged = _isWizardLightChargedB || ipath.IndexOf("wizard_light_charged_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightShockB = ipath.IndexOf("wizard_light_shock_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightShock = _isWizardLightShockB || ipath.IndexOf("wizard_light_shock_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightTeleport = ipath.IndexOf("wizard_light_teleport_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightSpiritHit = ipath.IndexOf("hit_4_spirit_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightBreakHit = ipath.IndexOf("hit_4_break_a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWizardLightAttackHit = ipath.IndexOf("hit_4_lightning_attack_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isStatusEshock = ipath.IndexOf("status_bad_eshock", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWarlockCastFoot02 = ipath.IndexOf("skill_cast_foot_debuff_02b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWarlockCastFoot = _isWarlockCastFoot02 || ipath.IndexOf("skill_cast_foot_debuff_01a", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWarlockDarkSingle = ipath.IndexOf("warlock_dark_blaze_a", System.StringComparison.OrdinalIgnoreCase) >= 0
                                   || ipath.IndexOf("warlock_dark_toxin_a", System.StringComparison.OrdinalIgnoreCase) >= 0
                                   || ipath.IndexOf("warlock_dark_decadent_a", System.StringComparison.OrdinalIgnoreCase) >= 0
                                   || ipath.IndexOf("status_dark_blaze", System.StringComparison.OrdinalIgnoreCase) >= 0
                                   || ipath.IndexOf("status_dark_toxin", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWarlockDarkAoE = ipath.IndexOf("warlock_dark_blaze_b", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || ipath.IndexOf("warlock_dark_toxin_b", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || ipath.IndexOf("warlock_dark_decadent_b", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWarlockDarkBreath = ipath.IndexOf("warlock_dark_dotstun_", System.StringComparison.OrdinalIgnoreCase) >= 0
                                   || ipath.IndexOf("status_bad_blunt", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isWarlockRazeHit = ipath.IndexOf("warlock_raze_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isItemEnchantEfp = ipath.IndexOf("system_enchant", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isItemRareEfp = _isItemEnchantEfp || ipath.IndexOf("system_rare", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isItemRareShield = ipath.IndexOf("rareshield", System.StringComparison.OrdinalIgnoreCase) >= 0
                                || ipath.IndexOf("enchantshield", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isLevelUpEfp = ipath.IndexOf("system_levelup", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isReturnScrollUseEfp = ipath.IndexOf("item_returnscroll_use", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isReturnScrollEfp = _isReturnScrollUseEfp || ipath.IndexOf("item_returnscroll", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isHwanEfp = ipath.IndexOf("system_hwan", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isHwan2LinkEfp = ipath.IndexOf("system_hwan2link_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // system_hwan is also a substring of system_hwan2_ and system_hwan2link_ paths, so
            // _isHwanEfp is true for both hwan2 variants; _isHwan2Efp and _isHwan2LinkEfp are kept
            // mutually exclusive.
            _isHwan2Efp = !_isHwan2LinkEfp && ipath.IndexOf("system_hwan2_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            _isHwanKeepSmall = _isHwanEfp && ipath.IndexOf("_keep_s", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // Cap on how far emitter end times can grow the duration: 9 s for
            // water_resurrection_effect, 5 s otherwise.
            float maxSec = _isWaterResurrection ? 9f : 5f;
            // A non-looping graph with an override above 0.1 s gets that fixed duration, which
            // later steps never grow. Otherwise the duration starts at 0.6 s, and emitters may
            // raise it when no override was given. For a looping graph the override becomes the
            // expiry instead. Example: a loop with overrideDur 3 expires at 3 s, while a non-loop
            // with 0 starts at 0.6 and grows.
            _totalDur = (!loop && overrideDur > 0.1f) ? overrideDur : 0.6f;
            _expireAfter = (loop && overrideDur > 0.1f) ? overrideDur : 0f;

            // With no emitters, nothing is built and the first UpdateVisuals is skipped; a
            // non-looping graph then lives only for its 0.6 s or its override.
            if (def?.emitters == null || def.emitters.Length == 0)
                return;

            // Floor for each emitter's life: 0.05 s for blizzard, 0.12 s otherwise; the ceiling
            // below is 8 s.
            float minParticleLife = _isWizardBlizzard ? 0.05f : 0.12f;
            // Terrain height sampled once at build time for the blizzard and passed to snow-column
            // materials through _GroundFade; other graphs use 0.
            float snowGroundY = _isWizardBlizzard
                ? RensarenWorldManager.SampleTerrainY(transform.position, transform.position.y - 10f, false)
                : 0f;

            // Every non-null emitter counts here, including those with emitCount 0 that build
            // nothing. Life falls back to 0.65 s when it is 0.02 or less. Example: delay 0.4 and
            // life 1.2 give an end of 1.6.
            _graphPeriod = 0f;
            foreach (var gem in def.emitters)
            {
                if (gem == null) continue;
                float gul = Mathf.Clamp(gem.life > 0.02f ? gem.life : 0.65f, minParticleLife, 8f);
                float gend = gem.delay + gul;
                if (gend > _graphPeriod)
                    _graphPeriod = gend;
            }

            // The emitter index ei matters: many family rules below pick emitters by index, and it
            // seeds the hashes, so reordering emitters in a definition changes the result.
            for (int ei = 0; ei < def.emitters.Length; ei++)
            {
                var em = def.emitters[ei];
                if (em == null || em.emitCount <= 0)
                    continue;

                // Anything other than an alpha blend, including a missing blend name, is treated
                // as additive.
                bool additive = !string.Equals(em.blend, "alpha", System.StringComparison.OrdinalIgnoreCase);
                bool linkpipe = string.Equals(em.kind, "linkpipe", System.StringComparison.OrdinalIgnoreCase);
                bool isPlate = !linkpipe && string.Equals(em.kind, "plate", System.StringComparison.OrdinalIgnoreCase);
                // isRibbonMesh applies only to non-plate, non-link emitters whose mesh name
                // contains one of the listed fragments, and it only affects texture wrapping
                // below.
                bool isRibbonMesh = !isPlate && !linkpipe && !string.IsNullOrEmpty(em.mesh)
                                   && (em.mesh.IndexOf("geomin-won", System.StringComparison.OrdinalIgnoreCase) >= 0
                                       || em.mesh.IndexOf("cho-won", System.StringComparison.OrdinalIgnoreCase) >= 0
                                       || em.mesh.IndexOf("levelup01", System.StringComparison.OrdinalIgnoreCase) >= 0
                                       || em.mesh.IndexOf("levelup02", System.StringComparison.OrdinalIgnoreCase) >= 0
                                       || em.mesh.IndexOf("levelup04", System.StringComparison.OrdinalIgnoreCase) >= 0
                                       || em.mesh.IndexOf("wind-won", System.StringComparison.OrdinalIgnoreCase) >= 0
                                       || em.mesh.IndexOf("fire-ball", System.StringComparison.OrdinalIgnoreCase) >= 0
                                       || em.mesh.IndexOf("ball-f", System.StringComparison.OrdinalIgnoreCase) >= 0);

                // Wrap modes are set on the resolved texture when it is animated or stretched.
                // Atlases clamp both axes so neighbouring cells do not bleed into each other.
                // Otherwise U repeats, and V repeats only for UV sliding. Textures used plainly
                // keep their wrap modes.
                Texture2D tex = ResolveEfpTexture(em);
                if (tex != null && (em.uvCols > 1 || em.uvRows > 1 || em.uvSlide || isRibbonMesh
                                    || (_isWizardBlizzard && !isPlate)))
                {
                    bool atlas = em.uvCols > 1 || em.uvRows > 1;
                    tex.wrapModeU = atlas ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;
                    tex.wrapModeV = atlas ? TextureWrapMode.Clamp : (em.uvSlide ? TextureWrapMode.Repeat : TextureWrapMode.Clamp);
                }

                // Peak alpha over the emitter's color keys. It is passed to SampleColor as
                // minPeakAlpha: it sets the alpha for key-less emitters and, at 0.6 or more,
                // enables the mid-life alpha floor. Faint emitters (0.35 or less) are also exempt
                // from density dimming. Below 0.03 it becomes 0.65, except for blizzard.
                float maxAlpha = 0f;
                if (em.colorKeys != null)
                {
                    for (int ci = 0; ci < em.colorKeys.Length; ci++)
                    {
                        if (em.colorKeys[ci].a > maxAlpha)
                            maxAlpha = em.colorKeys[ci].a;
                    }
                }
                if (maxAlpha < 0.03f && !_isWizardBlizzard)
                    maxAlpha = 0.65f;

                // Looks up the orbit path clip by name in the world database. It is null when the
                // name is empty or the database is unavailable, which keeps the emitter out of the
                // ban-based routes.
                var banClip = !string.IsNullOrEmpty(em.orbitBan)
                    ? RensarenWorldDatabase.Instance?.GetBanClip(em.orbitBan)
                    : null;

                // Per-clone life is clamped between the minimum and 8 s, with 0.65 s for unset
                // values. emitLife, the emitter's active window, falls back to life. Example: life
                // 0 and emitLife 0 both give 0.65.
                float life = Mathf.Clamp(em.life > 0.02f ? em.life : 0.65f, minParticleLife, 8f);
                float emitLife = em.emitLife > 0.02f ? em.emitLife : life;
                int cloneCount = Mathf.Max(1, em.emitCount);

                // Route 1: a link pipe with a ban clip of at least two keys becomes one
                // LineRenderer drawn along the clip by UpdateBanRibbon; emitCount does not create
                // clones here.
                if (linkpipe && banClip != null && banClip.keys != null && banClip.keys.Length >= 2)
                {
                    // Extra color boost passed to the material for additive ribbons of a few
                    // families (1.85, 2.15, 2.65); -1 for the rest and for alpha-blended ribbons.
                    float ringColorBoost = (_isLightGwantongShot || _isWaterResurrection || _isWizardLifeControlLoop) && additive
                        ? 1.85f
                        : _isHarmonyKeep && additive
                            ? 2.15f
                            : _isItemRareEfp && additive
                                ? 2.65f
                                : -1;
                    var mat = RensarenEfpRuntime.MakeEfpMaterial(tex, Color.white, additive, ringColorBoost, em.colorBoost);
                    var go = new GameObject($"EfpBanRibbon_{ei}");
                    go.transform.SetParent(transform, false);
                    var lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = false;
                    lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    lr.receiveShadows = false;
                    lr.numCapVertices = _isHarmonyKeep || _isItemRareEfp ? 4 : 2;
                    lr.numCornerVertices = _isHarmonyKeep || _isItemRareEfp ? 4 : 2;
                    // Stretch maps the texture once along the whole ribbon; Tile repeats it along
                    // the length.
                    lr.textureMode = _isHarmonyKeep || _isWizardLifeControlLoop || _isItemRareEfp
                        ? LineTextureMode.Stretch : LineTextureMode.Tile;
                    lr.sharedMaterial = mat;

                    var baseOff = GetBaseOffset(em);
                    Quaternion baseRot = GetEmitterBaseRotation(em);
                    // Item life on the ribbon. For gwantong, resurrection and life-control loop it
                    // is the clip plus a tail of 0.25–0.85 s, so a 1.2 s clip with life 2 gives
                    // 2.05; otherwise it is the longer of life and clip. Clips shorter than 0.45 s
                    // count as 0.45.
                    float banDur = Mathf.Max(0.45f, banClip.duration);
                    float lifeCap = _isLightGwantongShot || _isWaterResurrection || _isWizardLifeControlLoop
                        ? banDur + Mathf.Clamp(life, 0.25f, 0.85f)
                        : Mathf.Max(life, banDur);
                    // Only when no override duration was given does the graph duration grow to
                    // this ribbon's end, capped by maxSec; the same rule recurs in each builder
                    // below.
                    if (overrideDur <= 0.1f && em.delay + lifeCap > _totalDur)
                        _totalDur = Mathf.Min(maxSec, em.delay + lifeCap);
                    // Item rare ribbons get staggered phases of ei × 0.33 wrapped to 1 (0, 0.33,
                    // 0.66, 0.99 for the first four); other ribbons start in phase. Ban ribbons
                    // keep their banClip so UpdateVisuals can send them to UpdateBanRibbon.
                    _items.Add(new RuntimeParticle
                    {
                        def = em,
                        banClip = banClip,
                        go = go,
                        mat = mat,
                        line = lr,
                        fallbackTint = _fallbackTint,
                        basePos = baseOff,
                        baseRot = baseRot,
                        maxColorAlpha = maxAlpha,
                        phaseNorm = _isItemRareEfp ? (ei * 0.33f % 1f) : 0f,
                        spawnDelay = em.delay,
                        partLife = lifeCap,
                        cycleSpan = lifeCap,
                        additive = additive,
                        isLinkPipe = true,
                        emitterIdx = ei
                    });
                    // Each route ends with continue, so an emitter that a route builds is built by
                    // that route alone.
                    continue;
                }

                // Route 2: hwan link pipes without a ban clip. Only emitters that launch strongly
                // upward (cone speed of 15 or more, or upward force of 50 or more) are built here;
                // the others fall through to the routes below.
                if (_isHwanEfp && linkpipe && banClip == null)
                {
                    bool launchFlame = (em.coneVel != null && em.coneVel.y >= 15f)
                                       || (em.force != null && em.force.y >= 50f);
                    if (launchFlame)
                    {
                        // Two flame ribbons per emitter, 180° apart around the base and turned a
                        // further 67° per emitter index, so consecutive emitters do not coincide.
                        int hwanBodies = 2;
                        float risingDur = Mathf.Max(0.36f, life);
                        // Colors are sampled at four fixed points of the key track and laid into
                        // one gradient shared by both flames. Alpha keys get floors and boosts,
                        // and the tip goes to 0: a top alpha of 0.4 becomes max(0.4, 0.52) × 1.45
                        // = 0.754.
                        var ribTop = SampleColor(em.colorKeys, 0.02f, _fallbackTint, maxAlpha);
                        var ribBody = SampleColor(em.colorKeys, 0.35f, _fallbackTint, maxAlpha);
                        var ribMid = SampleColor(em.colorKeys, 0.72f, _fallbackTint, maxAlpha);
                        var ribTip = SampleColor(em.colorKeys, 1f, _fallbackTint, maxAlpha);
                        var ribGrad = new Gradient();
                        ribGrad.SetKeys(
                            new[]
                            {
                                new GradientColorKey(ribTop, 0f),
                                new GradientColorKey(ribBody, 0.35f),
                                new GradientColorKey(ribMid, 0.72f),
                                new GradientColorKey(ribTip, 1f)
                            },
                            new[]
                            {
                                new GradientAlphaKey(Mathf.Clamp01(Mathf.Max(ribTop.a, 0.52f) * 1.45f), 0f),
                                new GradientAlphaKey(Mathf.Clamp01(Mathf.Max(ribBody.a, 0.34f) * 1.35f), 0.38f),
                                new GradientAlphaKey(Mathf.Clamp01(ribMid.a * 1.25f), 0.75f),
                                new GradientAlphaKey(0f, 1f)
                            });
                        var ribScale = SampleScale(em.scaleKeys, 0f);
                        // Width comes from the first scale key: scale.x × 0.56 clamped to 1.3–4.2,
                        // times scaleMult. Example: scale.x 5 gives 2.8.
                        float ribW = Mathf.Clamp(ribScale.x * 0.56f, 1.3f, 4.2f) * _scaleMult;
                        var ribWCurve = new AnimationCurve(
                            new Keyframe(0f, 0.94f),
                            new Keyframe(0.22f, 1f),
                            new Keyframe(0.62f, 0.45f),
                            new Keyframe(1f, 0.04f)
                        );
                        for (int hb = 0; hb < hwanBodies; hb++)
                        {
                            var flameMat = RensarenEfpRuntime.MakeEfpMaterial(tex, Color.white, additive, 2.1f, em.colorBoost);
                            var flameGo = new GameObject($"EfpHwanFlame_{ei}_{hb}");
                            flameGo.transform.SetParent(transform, false);
                            var flameLr = flameGo.AddComponent<LineRenderer>();
                            flameLr.useWorldSpace = false;
                            // Ten points, which UpdateVisuals rewrites every frame into a rising,
                            // swaying curl.
                            flameLr.positionCount = 10;
                            flameLr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            flameLr.receiveShadows = false;
                            flameLr.numCapVertices = 2;
                            flameLr.numCornerVertices = 2;
                            flameLr.textureMode = LineTextureMode.Stretch;
                            flameLr.widthMultiplier = ribW;
                            flameLr.widthCurve = ribWCurve;
                            flameLr.colorGradient = ribGrad;
                            flameLr.sharedMaterial = flameMat;
                            // Example: body 1 of emitter 2 sits at 180 + 134 = 314°, 0.65 units
                            // from the base and 0.25 up.
                            float ang = (hb * 180f + ei * 67f) * Mathf.Deg2Rad;
                            Vector3 flameBase = GetBaseOffset(em) + new Vector3(Mathf.Cos(ang) * 0.65f, 0.25f, Mathf.Sin(ang) * 0.65f);
                            // The phase (hb + 0.5 ei) / 2 feeds the sway roll in UpdateVisuals,
                            // and isHwanRisingFlame sends the item to that branch.
                            _items.Add(new RuntimeParticle
                            {
                                def = em,
                                go = flameGo,
                                mat = flameMat,
                                line = flameLr,
                                fallbackTint = _fallbackTint,
                                basePos = flameBase,
                                baseRot = Quaternion.identity,
                                maxColorAlpha = maxAlpha,
                                phaseNorm = (hb + 0.5f * ei) / hwanBodies,
                                spawnDelay = em.delay,
                                partLife = risingDur,
                                cycleSpan = risingDur,
                                additive = additive,
                                isLinkPipe = true,
                                isHwanRisingFlame = true,
                                emitterIdx = ei,
                                symCopyIdx = hb
                            });
                        }

                        // Emitter 0 also gets a run trail when the graph is parented or
                        // bone-attached. A TrailRenderer lays segments only as its transform
                        // moves, so the trail is built only where the graph follows something.
                        if (ei == 0 && (transform.parent != null || _attachToBone))
                        {
                            var runMat = RensarenEfpRuntime.MakeEfpMaterial(tex, Color.white, additive, additive ? 2.45f : -1, em.colorBoost);
                            var runGo = new GameObject($"EfpHwanRunTrail_{ei}");
                            runGo.transform.SetParent(transform, false);
                            var runTrail = runGo.AddComponent<TrailRenderer>();
                            runTrail.time = 0.62f;
                            runTrail.minVertexDistance = 0.12f;
                            runTrail.numCapVertices = 3;
                            runTrail.numCornerVertices = 2;
                            runTrail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            runTrail.receiveShadows = false;
                            runTrail.textureMode = LineTextureMode.Stretch;
                            runTrail.sharedMaterial = runMat;
                            runTrail.widthMultiplier = Mathf.Clamp(ribScale.x * 0.65f, 1.85f, 3f) * _scaleMult;
                            runTrail.widthCurve = new AnimationCurve(
                                new Keyframe(0f, 1f),
                                new Keyframe(0.35f, 0.88f),
                                new Keyframe(0.72f, 0.52f),
                                new Keyframe(1f, 0.04f)
                            );
                            var runGrad = new Gradient();
                            runGrad.SetKeys(
                                new[]
                                {
                                    new GradientColorKey(ribTop, 0f),
                                    new GradientColorKey(ribBody, 0.35f),
                                    new GradientColorKey(ribMid, 0.72f),
                                    new GradientColorKey(ribTip, 1f)
                                },
                                new[]
                                {
                                    new GradientAlphaKey(Mathf.Clamp01(Mathf.Max(ribTop.a, 0.78f) * 1.25f), 0f),
                                    new GradientAlphaKey(Mathf.Clamp01(Mathf.Max(ribBody.a, 0.62f) * 1.2f), 0.35f),
                                    new GradientAlphaKey(Mathf.Clamp01(Mathf.Max(ribMid.a, 0.34f) * 1.15f), 0.72f),
                                    new GradientAlphaKey(0f, 1f)
                                });
                            runTrail.colorGradient = runGrad;
                            _items.Add(new RuntimeParticle
                            {
                                def = em,
                                go = runGo,
                                mat = runMat,
                                trail = runTrail,
                                fallbackTint = _fallbackTint,
                                basePos = GetBaseOffset(em),
                                baseRot = GetBaseRotation(em),
                                vel = Vector3.zero,
                                maxColorAlpha = maxAlpha,
                                phaseNorm = 0.25f,
                                spawnDelay = em.delay,
                                partLife = Mathf.Max(life, emitLife),
                                cycleSpan = Mathf.Max(0.35f, emitLife),
                                additive = additive,
                                isLinkPipe = true,
                                emitterIdx = ei
                            });
                        }

                        // Launch flames skip every later route; non-launching hwan link pipes
                        // continue below.
                        continue;
                    }
                }

                // Route 3: link pipes on a parented or bone-attached graph become TrailRenderers
                // that draw the path the mover takes. Unparented link pipes fall through to the
                // general builder, which makes them 8-point LineRenderer pipes unless a model
                // prefab is found.
                if (linkpipe)
                {
                    if (transform.parent != null || _attachToBone)
                    {
                        bool useTwoCloneTrail = _isWizardFireBoltA || _isWizardFireBoltB;
                        bool isWizardLightBoltTrail = useTwoCloneTrail || _isWizardLightBolt;
                        // The listed families get one trail. Otherwise the clone count is clamped
                        // to 1–3, with 10 or more going straight to 3: 2 gives 2, and 7 gives 3.
                        int trailClones = (_isHawkAttach || _isWaterHealLine || _isWaterJuhwaShot || isWizardLightBoltTrail)
                                          || _isHwanEfp
                            ? 1
                            : Mathf.Clamp(cloneCount >= 10 ? 3 : cloneCount, 1, 3);
                        // Only used to grow the graph duration; each trail's own time is chosen
                        // below.
                        float trailTime = Mathf.Max(0.28f, life);
                        for (int trailClone = 0; trailClone < trailClones; trailClone++)
                        {
                            // Boost by family for additive trails: 2.45 for hwan, 2.18 for light
                            // bolt C and 2.08 for other light bolts, 1.9 for hawk, heal line,
                            // juhwa shot and fire bolts; -1 otherwise.
                            float trailColorBoost = _isHwanEfp && additive
                                ? 2.45f
                                : _isWizardLightBolt && additive
                                ? _isWizardLightBoltC ? 2.18f : 2.08f
                                : ((_isHawkAttach || _isWaterHealLine || _isWaterJuhwaShot || _isWizardFireBoltA || _isWizardFireBoltB) && additive)
                                ? 1.9f : -1;
                            // Bolt and hwan trails get a white material because their gradients
                            // carry the color; other trails bake in the key color at 25% of life.
                            var mat = RensarenEfpRuntime.MakeEfpMaterial(tex,
                                isWizardLightBoltTrail || _isHwanEfp
                                    ? Color.white
                                    : SampleColor(em.colorKeys, 0.25f, _fallbackTint, maxAlpha),
                                additive, trailColorBoost, em.colorBoost);
                            var go = new GameObject($"EfpTrail_{ei}_{trailClone}");
                            go.transform.SetParent(transform, false);
                            var trail = go.AddComponent<TrailRenderer>();
                            // Trail length in seconds by family. Hawk clamps life to 0.26–0.42 and
                            // the default to 0.18–0.45, so a life of 0.6 gives 0.42 and 0.45.
                            trail.time = _isHwanEfp
                                ? 0.62f
                                : _isWizardFireBoltB ? 0.42f : _isWizardFireBoltA ? 0.28f : _isWizardLightBolt ? 0.45f
                                : _isHawkAttach
                                    ? Mathf.Clamp(life, 0.26f, 0.42f) : Mathf.Clamp(life, 0.18f, 0.45f);
                            // Light bolt trails add a vertex only after 4.2 units of travel, so
                            // the 20-per-second jitter in UpdateVisuals draws long straight
                            // segments; the others sample much more finely.
                            trail.minVertexDistance = _isWizardLightBolt ? 4.2f : (_isHwanEfp ? 0.12f : 0.14f);
                            if (_isHwanEfp)
                            {
                                trail.numCapVertices = 3;
                                trail.numCornerVertices = 2;
                            }
                            trail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                            trail.receiveShadows = false;
                            trail.textureMode = LineTextureMode.Stretch;
                            trail.sharedMaterial = mat;
                            var sc25 = SampleScale(em.scaleKeys, 0.25f);
                            if (_isHwanEfp)
                            {
                                trail.widthMultiplier = Mathf.Clamp(sc25.x * 2.85f, 1.85f, 3.1f) * _scaleMult;
                                trail.widthCurve = new AnimationCurve(
                                    new Keyframe(0f, 1f),
                                    new Keyframe(0.35f, 0.88f),
                                    new Keyframe(0.72f, 0.52f),
                                    new Keyframe(1f, 0.04f)
                                );
                                var htTop = SampleColor(em.colorKeys, 0.02f, _fallbackTint, maxAlpha);
                                var htBody = SampleColor(em.colorKeys, 0.24f, _fallbackTint, maxAlpha);
                                var htMid = SampleColor(em.colorKeys, 0.52f, _fallbackTint, maxAlpha);
                                var htTip = SampleColor(em.colorKeys, 1f, _fallbackTint, maxAlpha);
                                var htGrad = new Gradient();
                                htGrad.SetKeys(
                                    new[]
                                    {
                                        new GradientColorKey(htTop, 0f),
                                        new GradientColorKey(htBody, 0.35f),
                                        new GradientColorKey(htMid, 0.72f),
                                        new GradientColorKey(htTip, 1f)
                                    },
                                    new[]
                                    {
                                        new GradientAlphaKey(Mathf.Clamp01(Mathf.Max(htTop.a, 0.78f) * 1.25f), 0f),
                                        new GradientAlphaKey(Mathf.Clamp01(Mathf.Max(htBody.a, 0.62f) * 1.2f), 0.35f),
                                        new GradientAlphaKey(Mathf.Clamp01(Mathf.Max(htMid.a, 0.34f) * 1.15f), 0.72f),
                                        new GradientAlphaKey(0f, 1f)
                                    });
                                trail.colorGradient = htGrad;
                            }
                            else if (isWizardLightBoltTrail)
                            {
                                // Base width for bolt trails by family and emitter index, times
                                // scaleMult. Light bolt C emitter 0 is 4.4, and emitter 7 falls to
                                // the default 3.2; plain light bolt emitter 1 is 2.4.
                                float trailSpawnW = _isWizardFireBoltB
                                    ? 4.4f
                                    : _isWizardFireBoltA
                                        ? 3.2f
                                        : _isWizardLightBoltC
                                            ? (ei switch
                                            {
                                                4 => 2.2f,
                                                3 => 2f,
                                                2 => 2.8f,
                                                1 => 2f,
                                                0 => 4.4f,
                                                _ => 3.2f
                                            })
                                            : (ei switch
                                            {
                                                2 => 1.5f,
                                                1 => 2.4f,
                                                0 => 3.2f,
                                                _ => 2.1f
                                            });
                                trail.widthMultiplier = trailSpawnW * _scaleMult;
                                trail.widthCurve = _isWizardFireBoltB
                                    ? new AnimationCurve(
                                        new Keyframe(0f, 0.72f),
                                        new Keyframe(0.08f, 1f),
                                        new Keyframe(0.55f, 0.52f),
                                        new Keyframe(1f, 0.05f)
                                    )
                                    : _isWizardLightBolt
                                        ? new AnimationCurve(
                                            new Keyframe(0f, 0.94f),
                                            new Keyframe(0.1f, 1f),
                                            new Keyframe(0.68f, 0.62f),
                                            new Keyframe(1f, 0.08f)
                                        )
                                        : new AnimationCurve(
                                            new Keyframe(0f, 0.8f),
                                            new Keyframe(0.1f, 1f),
                                            new Keyframe(0.55f, 0.48f),
                                            new Keyframe(1f, 0.04f)
                                        );
                                // Colors are sampled near the start, at about a third, at about
                                // two thirds and at the end of the key track, with fire bolt B
                                // using slightly different points. Alpha is scaled by
                                // wbAlphaBoost, and the last key is 0 so the trail tail vanishes.
                                var wbTop = SampleColor(em.colorKeys, _isWizardFireBoltB ? 0.05f : 0.03f, _fallbackTint, maxAlpha);
                                var wbMid = SampleColor(em.colorKeys, _isWizardFireBoltB ? 0.32f : 0.28f, _fallbackTint, maxAlpha);
                                var wbBase = SampleColor(em.colorKeys, _isWizardFireBoltB ? 0.62f : 0.72f, _fallbackTint, maxAlpha);
                                var wbBot = SampleColor(em.colorKeys, 1f, _fallbackTint, maxAlpha);
                                var wbGrad = new Gradient();
                                // Alpha boost: 1.35 for fire bolt B, 1.3 for additive or 0.78 for
                                // alpha-blended light bolts, and 1.05 for fire bolt A.
                                float wbAlphaBoost = _isWizardFireBoltB ? 1.35f
                                    : _isWizardLightBolt ? (additive ? 1.3f : 0.78f) : 1.05f;
                                wbGrad.SetKeys(
                                    new[]
                                    {
                                        new GradientColorKey(wbTop, 0f),
                                        new GradientColorKey(wbMid, 0.3f),
                                        new GradientColorKey(wbBase, 0.68f),
                                        new GradientColorKey(wbBot, 1f)
                                    },
                                    new[]
                                    {
                                        new GradientAlphaKey(Mathf.Clamp01(wbTop.a * wbAlphaBoost), 0f),
                                        new GradientAlphaKey(Mathf.Clamp01(wbMid.a * wbAlphaBoost), 0.3f),
                                        new GradientAlphaKey(Mathf.Clamp01(wbBase.a * wbAlphaBoost), 0.68f),
                                        new GradientAlphaKey(0f, 1f)
                                    });
                                trail.colorGradient = wbGrad;
                            }
                            else
                            {
                                // Simple trails use a start width and a 0.06 end width. Hawk, heal
                                // line and juhwa shot have fixed values. The rest use 45% of the
                                // larger scale axis, clamped to 0.45–3.2, or 1.15 when both axes
                                // are 0.15 or less. Example: scale (4, 2) gives 1.8.
                                float effectW = _isHawkAttach
                                    ? (additive ? 0.62f : 0.95f)
                                    : _isWaterHealLine ? 1.55f : _isWaterJuhwaShot ? 1.45f
                                    : Mathf.Clamp(Mathf.Max(sc25.x, sc25.y) > 0.15f ? Mathf.Max(sc25.x, sc25.y) * 0.45f : 1.15f, 0.45f, 3.2f);
                                trail.startWidth = effectW;
                                trail.endWidth = 0.06f;
                            }
                            // The cone velocity is seeded with the trail clone index, so clones of
                            // one emitter differ deterministically.
                            var vel = SampleConeVelocity(em, ei, trailClone);
                            var trailBase = GetBaseOffset(em);
                            // Hawk and juhwa shot trails are spread on a small grid by emitter
                            // index: ei % 3 − 1 gives −1, 0 or 1 sideways, and ei % 2 gives half a
                            // step down or up. Hawk emitter 5 sits 0.28 across and 0.08 up.
                            if (_isHawkAttach)
                                trailBase += new Vector3((ei % 3 - 1) * 0.28f, (ei % 2 - 0.5f) * 0.16f, 0f);
                            else if (_isWaterJuhwaShot)
                                trailBase += new Vector3((ei % 3 - 1) * 0.65f, (ei % 2 - 0.5f) * 0.55f, 0f);

                            if (overrideDur <= 0.1f && em.delay + trailTime > _totalDur)
                                _totalDur = Mathf.Min(maxSec, em.delay + trailTime);
                            // phaseNorm staggers the trails. Hawk uses the emitter's share of the
                            // emitter count, fire bolt B uses (ei − 8) % 3 / 3 (emitter 10 gives
                            // 2/3), and the others use clone index over clone count. UpdateVisuals
                            // uses it to offset each trail's wobble or spin.
                            _items.Add(new RuntimeParticle
                            {
                                def = em,
                                go = go,
                                mat = mat,
                                trail = trail,
                                fallbackTint = _fallbackTint,
                                basePos = trailBase,
                                baseRot = GetBaseRotation(em),
                                vel = vel,
                                maxColorAlpha = maxAlpha,
                                phaseNorm = _isHawkAttach
                                    ? (float)ei / Mathf.Max(1, def.emitters.Length)
                                    : (_isWizardFireBoltB ? ((ei - 8) % 3) / 3f : (float)trailClone / Mathf.Max(1, trailClones)),
                                spawnDelay = em.delay,
                                partLife = Mathf.Max(life, emitLife),
                                cycleSpan = Mathf.Max(0.35f, emitLife),
                                additive = additive,
                                isLinkPipe = true,
                                emitterIdx = ei
                            });
                        }
                        // Parented link pipes are finished here; unparented ones reach the general
                        // builder.
                        continue;
                    }
                }

                // Route 4, the general builder. BuffLayer_ objects are recognised by their name;
                // for them, multi-clone ban emitters that emit for longer than a particle lives
                // get density-based clone counts.
                bool isBuffLayer = gameObject.name.StartsWith("BuffLayer_", System.StringComparison.Ordinal);
                // harmonyCollect covers looping water_harmony_keep with a ban clip and several
                // clones. banSplatDensity adds buff layers, ganggi keep and earth barrier keep
                // when the emit window outlasts particle life by more than 0.05 s. Both set each
                // item's cycle to life. Example of the density count set below: 20 clones over
                // emitLife 2 with life 0.8 give round(20 / 2 × 0.8) = 8, clamped to 4–12.
                bool harmonyCollect = _isHarmonyKeep && loop && banClip != null && cloneCount > 1;
                bool banSplatDensity = harmonyCollect
                                       || ((isBuffLayer || _isForceGanggiKeep || _isEarthBarrierKeep) && loop && banClip != null
                                           && cloneCount > 1 && emitLife > life + 0.05f);
                // Earth Shock (skill efp): b spreads an actual ground shock wave; a is a low ring flash with rising rock pieces.
                bool shockRadial = (_isEarthGround && (ei == 3 || ei == 4))
                                   || (_isEarthShock && !_isEarthShockB
                                       ? (ei == 3 || ei == 6)
                                       : (_isEarthShockB && (ei == 3 || ei == 4)));
                // Radial ring emitters are picked by index: earth ground 3 and 4, earth shock a 3
                // and 6, and shock b 3 and 4 (the shockRadial expression above). Light charged 9
                // and charged b 15 and 16 join them. They get 20 clones laid around a circle, and
                // UpdateVisuals moves them analytically.
                bool lightShockWaist = _isWizardLightCharged && !_isWizardLightChargedB && ei == 9;
                bool lightShockBSpoke = _isWizardLightChargedB && (ei == 15 || ei == 16);
                bool radialRingEm = shockRadial || lightShockWaist || lightShockBSpoke;
                // Light shock b emitters 4–7 form six spokes of 7 clones each; earth ground
                // emitter 5 is a burst of 20 ballistic rocks.
                bool lightShockRadialEm = _isWizardLightShockB && ei >= 4 && ei <= 7;
                bool earthQuakeClone = _isEarthGround && ei == 5;
                bool meshEm = string.Equals(em.kind, "mesh", System.StringComparison.OrdinalIgnoreCase)
                              && !string.IsNullOrEmpty(em.mesh);
                bool stoneEm = meshEm && em.mesh.IndexOf("stone.bms", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool quakeRockEm = _isEarthShockB && string.Equals(em.nodeName, "rocks", System.StringComparison.OrdinalIgnoreCase);
                bool castFootRock = _isEarthCastFoot && stoneEm;
                bool barrierKeepStone = (_isEarthBarrierKeep || _isEarthBarrierCast) && stoneEm && cloneCount == 1;
                bool solidRockStone = (_isEarthShockB || _isEarthGround) && stoneEm;
                // Stone meshes in cast foot, barrier (single clone), shock b and ground graphs,
                // plus the rocks node of shock b, use the solid rock material instead of a tinted
                // effect material, and UpdateMaterialProps leaves them untouched.
                bool solidRockEm = quakeRockEm || castFootRock || barrierKeepStone || solidRockStone;
                // A single barrier-cast clone on a ban path lives only for the clip plus 0.15 s.
                if (_isEarthBarrierCast && banClip != null && cloneCount == 1)
                    life = Mathf.Min(life, banClip.duration + 0.15f);
                // Baseline clone count: 1 stays 1, and larger counts are clamped to 2–14.
                int localClones = cloneCount == 1 ? 1 : Mathf.Clamp(cloneCount, 2, MaxClonesPerEmitter);
                // The chain below replaces the baseline, and the first matching case wins. Harmony
                // collect uses tiers: 60 requested gives 55, 40 gives 39, 20 gives 31, and fewer
                // gives 19. Density emitters use the rate estimate above, item rare keeps 2–16
                // with a ban or 2–22 without, and other ban emitters are capped by burstCap.
                if (radialRingEm || earthQuakeClone)
                    localClones = 20;
                else if (lightShockRadialEm)
                    localClones = 7;
                else if ((_isWizardFireBlowA || _isWizardFireBlowB) && cloneCount > 1)
                    localClones = 20;
                else if (_isWizardBlizzard && (ei == 0 || ei == 1))
                    localClones = ei == 0 ? 28 : 18;
                else if (_isLevelUpEfp && (ei == 3 || ei == 4))
                    localClones = ei == 3 ? 32 : 20;
                else if (_isWizardFireBoltB && (ei == 11 || ei == 12))
                    localClones = 28;
                else if (harmonyCollect)
                    localClones = cloneCount >= 50 ? 55 : cloneCount >= 35 ? 39 : cloneCount >= 18 ? 31 : 19;
                else if (banSplatDensity)
                    localClones = Mathf.Clamp(
                        Mathf.RoundToInt(cloneCount / Mathf.Max(0.1f, emitLife) * life),
                        4, 12);
                else if (_isItemRareEfp && !_isItemEnchantEfp)
                {
                    // Item rare single-clone emitters with these textures are doubled to 2, and
                    // multi-clone ones are bounded according to whether a ban path drives them.
                    // Enchant graphs skip this case.
                    string itexRare = (em.tex ?? "").ToLowerInvariant();
                    if (cloneCount == 1 && (itexRare.Contains("eu_multi_shine")
                                            || itexRare.Contains("circle_double")
                                            || itexRare.Contains("01basic2")))
                        localClones = 2;
                    else if (cloneCount > 1)
                        localClones = Mathf.Clamp(cloneCount, 2, banClip != null ? 16 : 22);
                }
                else if (banClip != null)
                {
                    // Annul/Nasun serpent segments should be visible but not a pooled spam cloud.
                    if (_isWaterResurrection && !string.IsNullOrEmpty(em.orbitBan)
                        && em.orbitBan.IndexOf("nasun", System.StringComparison.OrdinalIgnoreCase) >= 0)
                        localClones = Mathf.Clamp(cloneCount, 2, 16);
                    else if (_isEarthBarrierCast && cloneCount > 1)
                        localClones = MaxClonesPerEmitter;
                    else
                    {
                    // This branch only caps and never raises: 12 for gwantong and harmony effect,
                    // 10 for resurrection or when 15 or more are requested, and 6 otherwise.
                    // Example: 20 requested becomes 14 from the baseline, then 10.
                    int burstCap = _isLightGwantongShot || _isHarmonyEffect ? 12
                        : _isWaterResurrection ? 10
                        : cloneCount >= 15 ? 10
                        : 6;
                    if (localClones > burstCap)
                        localClones = burstCap;
                    }
                }
                else
                {
                    // Without a ban clip, most emitters keep the baseline. When more than 14 are
                    // requested, heal and resurrection allow up to 28 if attraction is below −1
                    // and 20 otherwise, and cure allows up to 20. Return scroll swirls take the
                    // fixed counts 18, 12 and 6.
                    if ((_isWaterSelfHeal || _isWaterResurrection) && cloneCount > MaxClonesPerEmitter)
                        localClones = Mathf.Clamp(cloneCount, 2, em.attraction < -1f ? 28 : 20);
                    else if (_isWaterCure && cloneCount > MaxClonesPerEmitter)
                        localClones = Mathf.Clamp(cloneCount, 2, 20);
                    else if (_isReturnScrollEfp && !_isReturnScrollUseEfp && (ei == 0 || ei == 1 || ei == 6))
                        localClones = ei == 0 ? 18 : ei == 1 ? 12 : 6;
                    else if (_isHwanEfp && loop && (cloneCount > 1 || em.vbillboard))
                    {
                        // Hwan loop emitters. Vertical billboards use life divided by the emit
                        // interval, clamped to 2–3, so life 1 at interval 0.5 gives 2. Others use
                        // that ratio only when the emitter outlasts life by 40%, clamped to 2–3
                        // for keep_s and 3–4 otherwise.
                        if (em.vbillboard)
                            localClones = Mathf.Clamp(
                                em.emitInterval > 0.01f ? Mathf.RoundToInt(life / em.emitInterval) : cloneCount,
                                2, 3);
                        else
                        {
                            int denseHwan = em.emitInterval > 0.01f && emitLife > life * 1.4f
                                ? Mathf.RoundToInt(life / em.emitInterval)
                                : cloneCount;
                            localClones = _isHwanKeepSmall
                                ? Mathf.Clamp(denseHwan, 2, 3)
                                : Mathf.Clamp(denseHwan, 3, 4);
                        }
                    }
                }
                // Dense swirl/keep .efp only — warp core must stay explicit (2 clones).
                bool hwanDense = _isHwanEfp && loop && (em.vbillboard || (cloneCount > 1 && emitLife > life * 1.4f));
                // Looping return scroll swirls, like dense hwan, use life as their cycle span and
                // spread their starts over 92% of life.
                bool dedupReturnSwirl = _isReturnScrollEfp && !_isReturnScrollUseEfp && loop && localClones > 1;
                // Cycle span per item. Single life-control clones on a ban clip get the clip plus
                // 0.75 s. Density, dense hwan and return swirls use life. All others use the
                // longer of life and emitLife; example: life 0.6 and emitLife 1.5 give 1.5.
                float life2 = _isWizardLifeControlLoop && banClip != null && localClones == 1
                    ? Mathf.Max(0.45f, banClip.duration) + 0.75f
                    : banSplatDensity || hwanDense || dedupReturnSwirl
                        ? life
                        : Mathf.Max(life, emitLife);
                // Window over which clone start times are spread: 92% of life for dense hwan and
                // return swirls, emitLife minus one interval for multi-clone emitters (1.5 − 0.1 =
                // 1.4), and 0 for a single clone. A few emitters get fixed short windows, and
                // barrier cast stays within 92% of its clip.
                float emitWindow = hwanDense || dedupReturnSwirl
                    ? life * 0.92f
                    : cloneCount > 1 ? Mathf.Max(0f, emitLife - em.emitInterval) : 0f;
                if (_isWizardBlizzard && (ei == 0 || ei == 1))
                    emitWindow = 0.45f;
                else if (_isWizardFireBoltB && (ei == 11 || ei == 12))
                    emitWindow = 0.38f;
                else if (_isWizardFireBoltA && (ei == 2 || ei == 3))
                    emitWindow = 0.36f;
                if (_isEarthBarrierCast && banClip != null && cloneCount > 1)
                    emitWindow = Mathf.Min(emitWindow, banClip.duration * 0.92f);
                // A one-shot link is a single demagecutwon-02 mesh clone with link mode 1 on a
                // parented graph that is neither a buff layer nor ArrowForce. It plays once in
                // world space, because it also counts as worldSwirl, and shrinks to 28% size; it
                // never cycles.
                bool oneShotLink = em.linkMode == 1 && localClones == 1
                    && transform.parent != null && !isBuffLayer && !_isAttachedForce
                    && !string.IsNullOrEmpty(em.mesh)
                    && em.mesh.IndexOf("demagecutwon-02", System.StringComparison.OrdinalIgnoreCase) >= 0;
                // World-space emission applies to multi-clone link-mode-1 emitters with no ban
                // clip, outside the long list of excluded families and the index-selected rings
                // and rocks. Their clones are placed from the world pose captured at the start of
                // each cycle, so a moving parent leaves them behind.
                bool worldSwirl = (!_isReturnScrollEfp
                                   && !_isItemRareEfp
                                   && !isBuffLayer && !_isAttachedForce
                                   && !_isWaterSelfHeal && !_isWaterResurrection && !_isHarmonyEffect
                                   && !(_isWaterJuhwa && !_isWaterJuhwaShot)
                                   && !_isWizardLifeControlLoop && !_isWizardLifeControlApply && !_isWizardBlizzard
                                   && !_isWizardSnowWind && !_isWizardInvisible && !_isWizardManaDrain
                                   && !_isWizardFireBlowA && !_isWizardFireBlowB && !_isWizardFireMeteorHit
                                   && !_isWizardFireTrap && !_isWizardFireDetect
                                   && !_isWizardLightCharged && !_isWizardLightShock
                                   && !_isWizardLightTeleport
                                   && !_isWizardLightSpiritHit && !_isWizardLightBreakHit
                                   && !_isWizardLightAttackHit
                                   && !radialRingEm && !earthQuakeClone && !quakeRockEm
                                   && em.linkMode == 1 && banClip == null && localClones > 1) || oneShotLink;

                // Families whose particles wrap around the body; this flag only softens the
                // density-dimming exponent below.
                bool bodyEngulf = _isReturnScrollEfp || _isHwanEfp || _isLevelUpEfp || _isItemRareEfp
                                  || _isHarmonyKeep || _isHarmonyEffect || _isWaterSelfHeal || _isWaterCure || _isWaterHealLine || _isWaterResurrection || _isWaterJuhwa
                                  || _isWizardLifeControlLoop || _isWizardLifeControlApply || _isWizardBlizzard
                                  || _isWizardSnowWind || _isWizardInvisible || _isWizardManaDrain
                                  || _isWizardFireLaunch || _isWizardFireBoltA || _isWizardFireBoltB || _isWizardFireHitA
                                  || _isWizardFireBlowA || _isWizardFireBlowB || _isWizardFireMeteorHit
                                  || _isWizardFireTrap || _isWizardFireDetect
                                  || _isLightCastFoot || _isWizardLightLaunch || _isWizardLightBolt || _isWizardLightCharged
                                  || _isWizardLightShock || _isWizardLightTeleport || _isWizardLightSpiritHit
                                  || _isWizardLightBreakHit || _isWizardLightAttackHit || _isStatusEshock;

                // Alpha scale for dense additive stacks, stored as alphaDensityScale. Some
                // families keep 1, and a few blizzard and fire bolt b emitters get fixed values.
                // Otherwise it is 1/(clones/3)^0.42 above 4 clones. Force, ganggi, gwantong and
                // body-wrapping families use 1/(clones/5)^0.22 (0.14 for body-wrapping) above 6.
                // Examples: 14 clones give about 0.52, and 20 body-wrapping clones about 0.82.
                // Alpha-blended or faint emitters keep 1.
                float sizeCompCap = (harmonyCollect || _isItemRareEfp || _isLevelUpEfp || _isHwanEfp || _isReturnScrollEfp) ? 1f
                    : (_isWizardBlizzard && (ei == 0 || ei == 51))
                        ? 0.55f
                        : (_isWizardFireBoltB && ei == 11)
                            ? 0.68f
                            : !(_isAttachedForce || _isForceGanggiKeep || _isLightGwantongShot || bodyEngulf)
                                ? (!additive || localClones <= 4 || maxAlpha <= 0.35f
                                    ? 1f
                                    : 1f / Mathf.Pow(localClones / 3.0f, 0.42f))
                                : (!additive || localClones <= 6 || maxAlpha <= 0.35f
                                    ? 1f
                                    : 1f / Mathf.Pow(localClones / 5.0f, bodyEngulf ? 0.14f : 0.22f));

                bool snowColumn = _isWizardBlizzard && ei >= 2 && ei <= 49;
                bool mugwortDiffuse = _isWizardFireBoltB && ei == 1
                                     || _isWizardFireMeteorHit && ei == 7;
                // The item rare texture name is lowercased once for the substring tests below.
                string itex = _isItemRareEfp
                    ? (em.tex ?? "").ToLowerInvariant() : "";
                bool itemDiffuse = _isItemRareEfp && (itex.Contains("circle_double")
                    || itex.Contains("color_hall")
                    || itex.Contains("oura_18")
                    || itex.Contains("oura_19")
                    || itex.Contains("01blurred"));
                // Color boost for the effect material, taken from the first matching family; -1
                // when none matches or the emitter is alpha-blended. Example: an additive level-up
                // emitter takes 3.25 even if later cases would also match.
                float particleBoost = _isLevelUpEfp && additive ? 3.25f
                    : (_isReturnScrollEfp && additive) ? 2.25f
                    : (_isHwanEfp && additive) ? (em.vbillboard ? 2.55f : 2.05f)
                    : (_isAttachedForce && additive && !isPlate && !linkpipe) ? 2.4f
                    : _isItemRareEfp && additive ? (itemDiffuse ? 3.25f : 2.65f)
                    : (_isHawkAttach && additive && isPlate) ? 2.35f
                    : (_isHarmonyKeep && additive) ? 2.35f
                    : ((mugwortDiffuse || (_isWizardFireMeteorHit && ei == 8)) && additive) ? 2.05f
                    : (_isLightGwantongShot && additive) ? 1.85f
                    : (_isWaterCureAll && additive) ? 1.88f
                    : (snowColumn && additive) ? 1.32f
                    : (_isWizardBlizzard && additive) ? 1.38f
                    : (_isWizardFireBoltB && ei == 11 && additive) ? 1.42f
                    : ((_isWaterHealLine || _isWaterJuhwa || _isWizardFireLaunch || _isWizardFireBoltA || _isWizardFireBoltB
                                         || _isWizardFireHitA || _isWizardFireBlowA || _isWizardFireBlowB
                                         || _isWizardFireMeteorHit || _isWizardLightLaunch
                                         || _isWizardLightCharged || _isWizardLightShock
                                         || _isWizardLightTeleport || _isWizardLightAttackHit || _isStatusEshock
                                         || _isWarlockDarkSingle || _isWarlockDarkAoE || _isWarlockRazeHit) && additive)
                    ? 1.85f
                    : (_isForceGanggiKeep || _isWarlockCastFoot) && additive ? 1.62f
                    : ((_isWaterSelfHeal || _isHarmonyEffect || _isWizardLifeControlLoop || _isWizardSnowWind
                                         || _isWizardManaDrain
                                         || _isWizardFireTrap || _isWizardFireDetect
                                         || _isWizardLightSpiritHit || _isWizardLightBreakHit) && additive)
                    ? 1.58f
                    : ((_isWaterCure || _isWaterResurrection || _isWizardLifeControlApply
                                      || _isWizardInvisible || _isLightCastFoot) && additive)
                    ? 1.52f
                    : -1;

                // Mesh emitters look up a model prefab by mesh name; when none is found, they fall
                // back to a quad or a pipe.
                GameObject proto = null;
                if (meshEm)
                    proto = RensarenDatabase.Instance?.Catalog?.GetModelPrefab(em.mesh);

                // Number of rotated copies of the whole emitter around Y: 2 for barrier keep b
                // with a ban path, 4 for some cast-foot emitters, 6 spokes for light shock b, and
                // 3 for blizzard emitters 30–50. Copy s turns by s × 360 / count degrees, so 4
                // copies sit at 0, 90, 180 and 270.
                int stripCount = _isEarthBarrierKeepB && banClip != null
                    ? 2
                    : (_isWaterCastFoot && (ei == 47 || ei == 48)) || (_isLightCastFoot && ei >= 47 && ei <= 55)
                        ? 4
                        : lightShockRadialEm
                            ? 6
                            : (_isWizardBlizzard && ei >= 30 && ei <= 50 ? 3 : 1);
                for (int strip = 0; strip < stripCount; strip++)
                {
                    for (int cloneIdx = 0; cloneIdx < localClones; cloneIdx++)
                    {
                        // Initial tint at age 0; UpdateMaterialProps overwrites it every frame
                        // except on solid rock. Blizzard and dark breath keep faint alphas rather
                        // than having them lifted.
                        var c = SampleColor(em.colorKeys, 0f, _fallbackTint, maxAlpha,
                            allowLowAlphaFloor: !_isWizardBlizzard && !_isWarlockDarkBreath);
                        // Each clone gets its own material, because UpdateMaterialProps sets color
                        // and atlas frame per item; OnDestroy destroys these materials.
                        var mat = solidRockEm
                            ? RensarenEfpRuntime.MakeSolidRockMaterial(tex, proto, quakeRockEm)
                            : RensarenEfpRuntime.MakeEfpMaterial(tex, c,
                                additive, particleBoost, em.colorBoost);
                        // Snow column shaders that expose _GroundFade receive the ground height
                        // and 18 through it.
                        if (snowColumn && mat != null && mat.HasProperty("_GroundFade"))
                            mat.SetVector("_GroundFade", new Vector4(snowGroundY, 18f, 0, 0));
                        GameObject go = null;
                        Material coreMat = null;
                        LineRenderer lr = null;
                        bool useLnVisual = isPlate;

                        // Model clones have their colliders stripped, and stone meshes and snow
                        // columns get mesh adjustments before the material is applied to the whole
                        // hierarchy.
                        if (proto != null)
                        {
                            go = Instantiate(proto, transform, false);
                            RensarenEfpRuntime.StripColliders(go);
                            if (stoneEm)
                                RensarenEfpRuntime.ApplyFixedStoneMesh(go);
                            else if (snowColumn)
                                RensarenEfpRuntime.ApplySoftTwistMesh(go);
                            RensarenEfpRuntime.ApplyEfpMaterialRecursive(go, mat, solidRockEm);
                            // Charred core: a second copy of the model nested inside at 94% size,
                            // with a non-additive material at render queue 2990.
                            // UpdateMaterialProps drives it white at 1.15 times the outer alpha.
                            if (mugwortDiffuse && tex != null)
                            {
                                var core = UnityEngine.Object.Instantiate(proto, go.transform, false);
                                core.name = "CharredCore";
                                core.transform.localScale = Vector3.one * 0.94f;
                                RensarenEfpRuntime.StripColliders(core);
                                if (stoneEm)
                                    RensarenEfpRuntime.ApplyFixedStoneMesh(core);
                                coreMat = RensarenEfpRuntime.MakeEfpMaterial(tex, Color.white, false, -1, 1f);
                                coreMat.renderQueue = 2990;
                                RensarenEfpRuntime.ApplyEfpMaterialRecursive(core, coreMat, false);
                            }
                        }
                        
                        // Without a model, unparented link pipes become 8-point LineRenderers that
                        // UpdateVisuals stretches along their velocity; everything else becomes a
                        // quad, which counts as a plate for billboarding.
                        if (go == null)
                        {
                            if (linkpipe)
                            {
                                go = new GameObject($"EfpPipe_{ei}_{cloneIdx}");
                                go.transform.SetParent(transform, false);
                                lr = go.AddComponent<LineRenderer>();
                                lr.useWorldSpace = false;
                                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                                lr.receiveShadows = false;
                                lr.positionCount = 8;
                                lr.sharedMaterial = mat;
                            }
                            else
                            {
                                go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                                UnityEngine.Object.Destroy(go.GetComponent<Collider>());
                                go.transform.SetParent(transform, false);
                                var rend = go.GetComponent<Renderer>();
                                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                                rend.receiveShadows = false;
                                rend.sharedMaterial = mat;
                                useLnVisual = true;
                            }
                        }

                        // A deterministic direction on the unit sphere. Each strip shifts the seed
                        // by 31, so rotated copies scatter differently.
                        var scatter = DeterministicScatter(ei + strip * 31, cloneIdx);
                        var basePos = GetBaseOffset(em)
                            + SampleSpawnVolume(em, scatter, ei + strip * 31, cloneIdx);
                        // Level-up placements by emitter: emitter 12 is pinned 70 units up,
                        // several emitters get stacked heights of 0.55 + (ei % 4) × 0.18, and
                        // others are kept at least 0.2 above the ground plane.
                        if (_isLevelUpEfp)
                        {
                            if (ei == 12)
                                basePos = new Vector3(0f, 70f, 0f);
                            else if (ei == 2 || ei == 9 || ei == 11 || ei == 13)
                                basePos.y = 0.55f + (ei % 4) * 0.18f;
                            else if (ei == 0 || ei == 1 || ei == 5 || ei == 6 || ei == 7 || ei == 8 || ei == 10 || ei == 14)
                                basePos.y = Mathf.Max(0.2f, basePos.y);
                        }

                        // Return scroll layouts replace the sampled spawn point with fixed heights
                        // or hashed rings, chosen by emitter index and by scroll variant.
                        if (_isReturnScrollEfp)
                        {
                            if ((!_isReturnScrollUseEfp && ei == 2) || (_isReturnScrollUseEfp && ei == 0))
                                basePos = new Vector3(0f, 0.25f, 0f);
                            else if (!_isReturnScrollUseEfp && ei == 0)
                            {
                                // Ring spread: clone i of n sits at i × 360/n degrees plus up to
                                // 28° of jitter, at radius 1.6–8.2 and height 0.8–6.5. Example:
                                // clone 3 of 18 lies between 60° and 88°.
                                float a = (cloneIdx * (360f / Mathf.Max(1, localClones)) + Hash01(cloneIdx * 31 + 7) * 28f) * Mathf.Deg2Rad;
                                float r = Mathf.Lerp(1.6f, 8.2f, Hash01(cloneIdx * 19 + 3));
                                basePos = new Vector3(Mathf.Cos(a) * r, Mathf.Lerp(0.8f, 6.5f, Hash01(cloneIdx * 47 + 11)), Mathf.Sin(a) * r);
                            }
                            else if (!_isReturnScrollUseEfp && ei == 1)
                            {
                                // A higher ring for emitter 1: radius 3.2–9.2 at height 16.5–23.5,
                                // with up to 22° of jitter.
                                float a = (cloneIdx * (360f / Mathf.Max(1, localClones)) + Hash01(cloneIdx * 23 + 5) * 22f) * Mathf.Deg2Rad;
                                float r = Mathf.Lerp(3.2f, 9.2f, Hash01(cloneIdx * 37 + 13));
                                basePos = new Vector3(Mathf.Cos(a) * r, Mathf.Lerp(16.5f, 23.5f, Hash01(cloneIdx * 53 + 17)), Mathf.Sin(a) * r);
                            }
                            else if (!_isReturnScrollUseEfp && (ei == 3 || ei == 4 || ei == 8))
                                basePos = new Vector3(0f, 0.3f, 0f);
                            else if (!_isReturnScrollUseEfp && (ei == 5 || ei == 9))
                                basePos = new Vector3(0f, ei == 5 ? 0.65f : 2.15f, 0f);
                            else if (!_isReturnScrollUseEfp && ei == 6)
                                basePos = new Vector3(0f, 7.2f, 0f);
                            else if (!_isReturnScrollUseEfp && ei == 7)
                                basePos = new Vector3(0f, 1f, 0f);
                            else if (_isReturnScrollUseEfp && basePos.y < 0.6f)
                                basePos.y = 0.65f + ((ei % 3) * 0.45f);
                        }

                        // Selected warlock cast-foot emitters are kept at least 0.35 above the
                        // ground plane.
                        if (_isWarlockCastFoot && (_isWarlockCastFoot02 ? (ei == 0 || ei == 3) : (ei <= 2 || ei == 19 || ei == 20)))
                            basePos.y = Mathf.Max(0.35f, basePos.y);

                        // Blizzard emitters 0, 1 and 51 are flipped above the origin, and emitter
                        // 0 then drops 7 units.
                        if (_isWizardBlizzard && (ei == 0 || ei == 1 || ei == 51))
                            basePos.y = Mathf.Abs(basePos.y) + (ei == 0 ? -7f : 0f);
                        var baseRot = GetEmitterBaseRotation(em);
                        // Copies after the first turn by their strip angle. The position turns too
                        // only for water and light cast foot and for blizzard; other copies rotate
                        // in place.
                        if (stripCount > 1 && strip > 0)
                        {
                            var spin = Quaternion.Euler(0f, strip * (360f / stripCount), 0f);
                            if (_isWaterCastFoot || _isLightCastFoot || _isWizardBlizzard)
                                basePos = spin * basePos;
                            baseRot = spin * baseRot;
                        }
                        // Recorded per item; it decides between billboarding and placed rotation,
                        // and it sets the acceleration scale for harmony keep.
                        bool hasExplicitRot = HasExplicitRotation(em);

                        // Velocity is the fixed vel, plus a cone sample when the cone has any
                        // speed, plus rvel scaled per axis by the scatter direction.
                        var vel = em.vel != null
                            ? new Vector3(em.vel.x, em.vel.y, em.vel.z)
                            : Vector3.zero;
                        if (em.coneVel != null && (Mathf.Abs(em.coneVel.x) > 0.01f || Mathf.Abs(em.coneVel.y) > 0.01f))
                            vel += SampleConeVelocity(em, ei + strip * 31, cloneIdx);
                        if (em.rvel != null && Mathf.Abs(em.rvel.x) + Mathf.Abs(em.rvel.y) + Mathf.Abs(em.rvel.z) > 0.001f)
                            vel += Vector3.Scale(new Vector3(em.rvel.x, em.rvel.y, em.rvel.z), scatter);

                        // Acceleration is the force, plus a cone acceleration sample when that
                        // cone is not trivial.
                        var acc = em.force != null
                            ? new Vector3(em.force.x, em.force.y, em.force.z)
                            : Vector3.zero;
                        if (em.coneForce != null && (Mathf.Abs(em.coneForce.x) > 0.05f || Mathf.Abs(em.coneForce.y) > 0.05f))
                            acc += SampleConeAccel(em, ei + strip * 31, cloneIdx);

                        // Return scroll motion overrides: the centre piece stays still, ring
                        // emitters rise at hashed speeds (15–32 and 22–38), emitter 6 sinks at 6.5
                        // and emitter 7 rises at 14.5, all without acceleration.
                        if (_isReturnScrollEfp)
                        {
                            if ((!_isReturnScrollUseEfp && ei == 2) || (_isReturnScrollUseEfp && ei == 0))
                            {
                                vel = Vector3.zero;
                                acc = Vector3.zero;
                            }
                            else if (!_isReturnScrollUseEfp && ei == 0)
                            {
                                vel = new Vector3(0f, Mathf.Lerp(15f, 32f, Hash01(cloneIdx * 61 + 13)), 0f);
                                acc = Vector3.zero;
                            }
                            else if (!_isReturnScrollUseEfp && ei == 1)
                            {
                                vel = new Vector3(0f, Mathf.Lerp(22f, 38f, Hash01(cloneIdx * 71 + 19)), 0f);
                                acc = Vector3.zero;
                            }
                            else if (!_isReturnScrollUseEfp && ei == 6)
                            {
                                vel = new Vector3(0f, -6.5f, 0f);
                                acc = Vector3.zero;
                            }
                            else if (!_isReturnScrollUseEfp && ei == 7)
                            {
                                vel = new Vector3(0f, 14.5f, 0f);
                                acc = Vector3.zero;
                            }
                        }

                        // Hwan vertical billboards sit on a ring of radius 2.05–3.55 around the
                        // body, evenly spaced, offset 67° per emitter, with up to 19° of hashed
                        // jitter. They fly outward at 1–2.8, or 1.5 by default, and plazma
                        // textures sit lower. Render queue 3085 places them after the default
                        // transparent queue. Other looping hwan plates get at least 4.5 upward
                        // speed.
                        if (_isHwanEfp && em.vbillboard)
                        {
                            bool heartDense = !string.IsNullOrEmpty(em.tex)
                                              && em.tex.IndexOf("plazma", System.StringComparison.OrdinalIgnoreCase) >= 0;
                            float hwanAng = (cloneIdx * (360f / Mathf.Max(1, localClones)) + ei * 67f
                                             + (Hash01(ei * 41 + cloneIdx * 19) - 0.5f) * 38f) * Mathf.Deg2Rad;
                            float hwanR = Mathf.Lerp(2.05f, 3.55f, Hash01(ei * 23 + cloneIdx * 17));
                            // Dense warp core keeps a low, shallow profile; keep-shine halos sit higher.
                            float hwanHeight = heartDense
                                ? Mathf.Lerp(-3.2f, 2.2f, Hash01(ei * 89 + cloneIdx * 13))
                                : Mathf.Lerp(-2f, 4.8f, Hash01(ei * 89 + cloneIdx * 13));
                            basePos = new Vector3(Mathf.Cos(hwanAng) * hwanR, hwanHeight, Mathf.Sin(hwanAng) * hwanR);
                            // Halo clones point upward when this hash is at least 0.45, and
                            // downward otherwise.
                            float ySign = Hash01(ei * 67 + cloneIdx * 29) >= 0.45f ? 1f : -1f;
                            float outY = heartDense
                                ? Mathf.Lerp(-0.78f, 0.52f, Hash01(ei * 67 + cloneIdx * 29))
                                : ySign * Mathf.Lerp(0.2f, 0.88f, Hash01(ei * 31 + cloneIdx * 17));
                            // The horizontal share is floored at sqrt(0.12) ≈ 0.35, so steep
                            // directions still move outward.
                            float outXZ = Mathf.Sqrt(Mathf.Max(0.12f, 1f - outY * outY));
                            float hwanOutAng = hwanAng + (Hash01(ei * 53 + cloneIdx * 37) - 0.5f) * 0.65f;
                            var hwanDir = new Vector3(outXZ * Mathf.Cos(hwanOutAng), outY, outXZ * Mathf.Sin(hwanOutAng)).normalized;
                            float outSpeed = em.coneVel != null && em.coneVel.y > 0.2f
                                ? Mathf.Clamp(em.coneVel.y * 0.65f, 1f, 2.8f)
                                : 1.5f;
                            vel = hwanDir * outSpeed;
                            if (mat != null)
                                mat.renderQueue = 3085;
                        }
                        else if (_isHwanEfp && useLnVisual && loop && vel.y < 3.5f)
                            vel.y = Mathf.Max(vel.y, 4.5f);

                        // Radial rings and quake rocks get no ballistic motion, because
                        // UpdateVisuals computes their positions directly.
                        if (radialRingEm || quakeRockEm)
                        {
                            vel = Vector3.zero;
                            acc = Vector3.zero;
                        }
                        else if (lightShockRadialEm)
                        {
                            // Spoke s points at s × 60° ± 7°, and its clones run outward with
                            // ease-out spacing from 6 to 114 units; the middle clone of 7 (t 0.5,
                            // eased 0.75) sits at 87. Waist height is hashed between −2.6 and 4.9.
                            float spokeA = (strip * 60f + (Hash01(ei * 37 + cloneIdx * 13 + strip * 7) - 0.5f) * 14f) * Mathf.Deg2Rad;
                            float spokeT = localClones > 1 ? (float)cloneIdx / (localClones - 1) : 0f;
                            float eased = 1f - (1f - spokeT) * (1f - spokeT);
                            float spokeLen = Mathf.Lerp(6f, 114f, eased);
                            float waist = (Hash01(ei * 53 + cloneIdx * 29 + strip * 11) - 0.35f) * 7.5f;
                            basePos = new Vector3(Mathf.Cos(spokeA) * spokeLen, waist,
                                                  Mathf.Sin(spokeA) * spokeLen);
                            // The velocity, or 2 upward when it is near zero, is turned with the
                            // spoke.
                            vel = Quaternion.Euler(0f, strip * 60f, 0f) * (vel.sqrMagnitude > 0.01f ? vel : new Vector3(0f, 2f, 0f));
                            acc = Vector3.zero;
                        }
                        else if (earthQuakeClone)
                        {
                            // Rocks burst from a 3.5-unit ring at 1.5 up, with outward speed 36–76
                            // and upward speed 42–74 under −135 gravity. An upward speed of 60
                            // peaks about 60² / 270 ≈ 13 units higher.
                            float burstA = (cloneIdx * (360f / localClones) + 4.5f) * Mathf.Deg2Rad;
                            float burstR = Mathf.Lerp(36f, 76f, Hash01(ei * 47 + cloneIdx * 13));
                            float burstUp = Mathf.Lerp(42f, 74f, Hash01(ei * 61 + cloneIdx * 29));
                            basePos = new Vector3(Mathf.Cos(burstA) * 3.5f, 1.5f, Mathf.Sin(burstA) * 3.5f);
                            vel = new Vector3(Mathf.Cos(burstA) * burstR, burstUp, Mathf.Sin(burstA) * burstR);
                            acc = new Vector3(0f, -135f, 0f);
                        }
                        else if (_isWizardFireMeteorHit)
                        {
                            // Meteor hit: emitters 0 and 3 launch upward at 5 or more. Emitters 7
                            // and 8 spray debris outward from a small ring under −125 gravity, 7
                            // as pairs 180° apart and 8 spread evenly with jitter.
                            if (ei == 0 || ei == 3)
                            {
                                vel.y = Mathf.Abs(vel.y) + 5f;
                            }
                            else if (ei == 7 || ei == 8)
                            {
                                float a = ei == 7
                                    ? (cloneIdx * 180f + 35f) * Mathf.Deg2Rad
                                    : (cloneIdx * (360f / Mathf.Max(1, localClones)) + Hash01(ei * 31 + cloneIdx * 17) * 24f) * Mathf.Deg2Rad;
                                float spray = ei == 7
                                    ? Mathf.Lerp(22f, 34f, Hash01(ei * 43 + cloneIdx * 19))
                                    : Mathf.Lerp(30f, 64f, Hash01(ei * 43 + cloneIdx * 19));
                                float sideSpray = ei == 7
                                    ? Mathf.Lerp(40f, 52f, Hash01(ei * 67 + cloneIdx * 23))
                                    : Mathf.Lerp(44f, 70f, Hash01(ei * 67 + cloneIdx * 23));
                                float launchR = ei == 7 ? 2.5f : 3.5f;
                                basePos = new Vector3(Mathf.Cos(a) * launchR, 2.2f, Mathf.Sin(a) * launchR);
                                vel = new Vector3(Mathf.Cos(a) * spray, sideSpray, Mathf.Sin(a) * spray);
                                acc = new Vector3(0f, -125f, 0f);
                            }
                        }
                        if (harmonyCollect)
                        {
                            // Keep a wide horizontal halo, but pin the flight height to a collect band above the character.
                            bool pinnedYTipDisc = !em.billboard && !em.ybillboard && hasExplicitRot;
                            bool halfDownLamps = em.billboard && cloneCount < 50;
                            float maxH = em.ybillboard ? 1.2f : 2.1f;
                            basePos.x = Mathf.Clamp(basePos.x, -maxH, maxH);
                            basePos.z = Mathf.Clamp(basePos.z, -maxH, maxH);
                            if (halfDownLamps)
                                basePos.y = Mathf.Clamp(Mathf.Abs(basePos.y), 0.4f, 2.2f);
                            else
                                basePos.y = Mathf.Clamp(Mathf.Abs(basePos.y), 0f,
                                    em.ybillboard ? 0.6f : (pinnedYTipDisc ? 0.8f : 1.5f));
                            vel.x *= 0.22f;
                            vel.z *= 0.22f;
                            vel.y = Mathf.Clamp(Mathf.Abs(vel.y), 0.3f,
                                em.ybillboard || pinnedYTipDisc ? 1.4f : 2.5f);
                        }

                        // Random size factor per clone: with randScaleMin r below 0.99 (clamped
                        // 0.25–1), a hashed value between r and 1, so r 0.5 gives 0.5 to 1.
                        float rs = Mathf.Clamp(em.randScaleMin, 0.25f, 1f);
                        float randScale = rs < 0.99f
                            ? Mathf.Lerp(rs, 1f, Hash01(ei * 73 + cloneIdx * 19 + strip * 13))
                            : 1f;
                        // One-shot links shrink to 28%, and the two meteor debris emitters grow by
                        // 1.65 and 1.45.
                        if (oneShotLink) randScale *= 0.28f;
                        else if (_isWizardFireMeteorHit && ei == 7) randScale *= 1.65f;
                        else if (_isWizardFireMeteorHit && ei == 8) randScale *= 1.45f;

                        float densityPop = sizeCompCap;
                        // Starts are spread over at most 72% of the cycle, except for non-looping
                        // ban emitters, which use the full window.
                        float spawnAt = loop
                            ? Mathf.Min(emitWindow, life2 * 0.72f)
                            : (banClip != null ? emitWindow : Mathf.Min(emitWindow, life2 * 0.72f));
                        // Clone i of n starts at i/n of that span, while radial ring clones all
                        // start together. Example: 4 clones over 0.8 s start at 0, 0.2, 0.4 and
                        // 0.6.
                        float emitOff = radialRingEm ? 0f
                            : (cloneIdx > 0 ? (float)cloneIdx / localClones * spawnAt : 0f);
                        float partSpawnDelay = em.delay + emitOff;
                        if (lightShockRadialEm)
                        {
                            // Spoke clones start from the centre outward over 0.62 s, so the burst
                            // sweeps outward.
                            float u = localClones > 1 ? (float)cloneIdx / (localClones - 1) : 0f;
                            partSpawnDelay = em.delay + u * 0.62f;
                        }
                        else if (_isWizardFireBoltB && (ei == 11 || ei == 12) && cloneIdx > 0)
                        {
                            // Fire bolt B emitters 11 and 12 get ±0.007 s of hashed start jitter,
                            // never below 0.005 s.
                            partSpawnDelay = Mathf.Max(0.005f,
                                partSpawnDelay + (Hash01(ei * 53 + cloneIdx * 19) - 0.5f) * 0.014f);
                        }
                        // Each clone's end time can grow the graph duration, capped at maxSec,
                        // when no override duration was given.
                        float emitEnd = partSpawnDelay + life;
                        if (overrideDur <= 0.1f && emitEnd > _totalDur)
                            _totalDur = Mathf.Min(maxSec, emitEnd);

                        // Most fields copy the values chosen above. phaseNorm is the clone's share
                        // i/n of its cycle, and spinAngleOffset spreads billboard spin by 360/n.
                        // Ring clones on odd emitters shift by 9° so neighbouring rings
                        // interleave. Ring radius is 48 for earth ground, 88 for light charged and
                        // 96 otherwise. Cast-foot rocks keep the emitter position as their offset
                        // from the ban path, and the birth pose is the graph's current world pose.
                        _items.Add(new RuntimeParticle
                        {
                            def = em,
                            banClip = banClip,
                            go = go,
                            mat = mat,
                            coreMat = coreMat,
                            line = lr,
                            fallbackTint = _fallbackTint,
                            basePos = basePos,
                            baseRot = baseRot,
                            vel = vel,
                            accel = acc,
                            randScale = randScale,
                            alphaDensityScale = densityPop,
                            maxColorAlpha = maxAlpha,
                            phaseNorm = (float)cloneIdx / Mathf.Max(1, localClones),
                            spawnDelay = partSpawnDelay,
                            partLife = _isWizardLifeControlLoop && banClip != null && localClones == 1
                                ? Mathf.Max(0.45f, banClip.duration)
                                : _isHwanEfp && em.vbillboard
                                    ? Mathf.Max(life, 0.3f)
                                    : life,
                            cycleSpan = _isHwanEfp && em.vbillboard
                                ? Mathf.Min(life2, 0.56f)
                                : life2,
                            spinAngleOffset = cloneIdx * (360f / Mathf.Max(1, localClones)),
                            isPlate = useLnVisual,
                            hasExplicitRot = hasExplicitRot,
                            additive = additive,
                            isLinkPipe = linkpipe,
                            worldSpaceEmit = worldSwirl,
                            oneShotDetach = oneShotLink,
                            isEarthRadialRing = radialRingEm,
                            isLightShockRadialSpoke = lightShockRadialEm,
                            earthRadialAngleRad = radialRingEm
                                ? (cloneIdx * (360f / localClones)
                                   + ((radialRingEm && ei % 2 == 1) ? 9f : 0f)) * Mathf.Deg2Rad
                                : 0f,
                            earthRadialRadius = _isEarthGround ? 48f
                                : (_isWizardLightCharged && !_isWizardLightChargedB ? 88f : 96f),
                            isEarthQuakeRock = quakeRockEm,
                            isEarthCastRock = castFootRock,
                            isSolidRock = solidRockEm,
                            banChildOffset = castFootRock && em.pos != null
                                ? new Vector3(em.pos.x, em.pos.y, em.pos.z)
                                : Vector3.zero,
                            emitterIdx = ei,
                            symCopyIdx = strip,
                            birthWorldPos = transform.position,
                            birthWorldRot = transform.rotation
                        });
                    }
                }
            }
            // Places, colors and hides every item once with t = 0, so nothing shows at its raw
            // spawn transform before the first Update.
            UpdateVisuals(0f);
        }

        /// <summary>
        /// Texture lookup order: the emitter's texture name, then the mesh file name without its
        /// extension, then the shared soft glow texture.
        /// </summary>
        private Texture2D ResolveEfpTexture(RensarenEfpEmitterDef em)
        {
            if (em == null)
                return RensarenVfxPlayer.GetSoftGlowTexture();
            Texture2D tex = string.IsNullOrEmpty(em.tex)
                ? null
                : RensarenEfpRuntime.ResolveVfxTexture(em.tex);
            if (tex == null && !string.IsNullOrEmpty(em.mesh))
                tex = RensarenEfpRuntime.ResolveVfxTexture(Path.GetFileNameWithoutExtension(em.mesh));
            return tex != null ? tex : RensarenVfxPlayer.GetSoftGlowTexture();
        }

        private Vector3 GetBaseOffset(RensarenEfpEmitterDef em)
        {
            // The base offset takes parentPos over pos, and zero when neither is set.
            var off = em.parentPos != null
                ? new Vector3(em.parentPos.x, em.parentPos.y, em.parentPos.z)
                : em.pos != null
                    ? new Vector3(em.pos.x, em.pos.y, em.pos.z)
                    : Vector3.zero;
            // High geujuk_ meshes with strong downward force start lower: y 40 becomes 15.2.
            if (off.y >= 18f && em.force != null && em.force.y <= -200f
                && !string.IsNullOrEmpty(em.mesh)
                && em.mesh.IndexOf("geujuk_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                off.y *= 0.38f;
            // Bone-attached graphs zero any base height beyond ±4.5.
            if (_attachToBone && Mathf.Abs(off.y) > 4.5f)
                off.y = 0f;
            // The layer offset is not added when the graph is bone-attached, or when this object
            // already sits more than 2 units above or below its parent.
            bool underMoverLayer = transform.parent != null && Mathf.Abs(transform.localPosition.y) > 2f;
            if (!_attachToBone && !underMoverLayer)
                off.y += _layerYOffset;
            return off;
        }

        private Quaternion GetEmitterBaseRotation(RensarenEfpEmitterDef em)
        {
            // Item rare graphs use the negated Euler angles combined with shapeRot; every other
            // graph uses GetBaseRotation.
            if (_isItemRareEfp)
            {
                Quaternion shapeOnly = Quaternion.identity;
                // An all-zero shapeRot (summed component sizes of 0.001 or less) is treated as
                // identity rather than normalized.
                if (em.shapeRot != null
                    && (Mathf.Abs(em.shapeRot.x) + Mathf.Abs(em.shapeRot.y) + Mathf.Abs(em.shapeRot.z) + Mathf.Abs(em.shapeRot.w)) > 0.001f)
                {
                    shapeOnly = new Quaternion(em.shapeRot.x, em.shapeRot.y, em.shapeRot.z, em.shapeRot.w).normalized;
                }
                return Quaternion.Euler(-em.rotX, -em.rotY, -em.rotZ) * shapeOnly;
            }
            return GetBaseRotation(em);
        }

        private static Quaternion GetBaseRotation(RensarenEfpEmitterDef em)
        {
            // Emitter rotation: shapeRot, normalized, is applied first and the Euler rotation from
            // rotX/Y/Z outermost. It also rotates the cone velocity and acceleration samples.
            var q = Quaternion.identity;
            if (em.shapeRot != null
                && (Mathf.Abs(em.shapeRot.x) + Mathf.Abs(em.shapeRot.y) + Mathf.Abs(em.shapeRot.z) + Mathf.Abs(em.shapeRot.w)) > 0.001f)
            {
                q = new Quaternion(em.shapeRot.x, em.shapeRot.y, em.shapeRot.z, em.shapeRot.w).normalized;
            }
            return Quaternion.Euler(em.rotX, em.rotY, em.rotZ) * q;
        }

        private static bool HasExplicitRotation(RensarenEfpEmitterDef em)
        {
            // Any Euler angle beyond 0.2°, or a shapeRot whose w is below 0.999 in size, counts as
            // an explicit rotation. Such plates are placed by their rotation instead of being
            // turned to face the camera.
            if (Mathf.Abs(em.rotX) > 0.2f || Mathf.Abs(em.rotY) > 0.2f || Mathf.Abs(em.rotZ) > 0.2f)
                return true;
            if (em.shapeRot != null && Mathf.Abs(em.shapeRot.w) < 0.999f)
                return true;
            return false;
        }

        private static Vector3 SampleSpawnVolume(RensarenEfpEmitterDef em, Vector3 scatter, int ei, int ci)
        {
            // Spawn offset inside the emitter's volumes, as the sum of a sphere scaled per axis by
            // spherePos and a cone ring.
            var spawn = Vector3.zero;
            if (em.spherePos != null && (Mathf.Abs(em.spherePos.x) + Mathf.Abs(em.spherePos.y) + Mathf.Abs(em.spherePos.z)) > 0.01f)
            {
                // The radius factor sqrt(hash) pushes more points toward the shell than a plain
                // hash would.
                float r = Mathf.Sqrt(Hash01(ei * 41 + ci * 13 + 7));
                float heightAxis = scatter.y;
                // Ground slab: an emitter at or near ground level with a tall sphere and a strong,
                // narrow upward cone spawns only in the upper half.
                bool isGroundSlab = (em.pos == null || em.pos.y <= 0.5f)
                                    && (em.parentPos == null || em.parentPos.y <= 0.5f)
                                    && em.spherePos.y >= 4f
                                    && em.coneVel != null && em.coneVel.y >= 10f
                                    && em.coneVel.z <= 45f;
                if (isGroundSlab)
                    heightAxis = Mathf.Abs(heightAxis);
                spawn += new Vector3(
                    scatter.x * em.spherePos.x,
                    heightAxis * em.spherePos.y,
                    scatter.z * em.spherePos.z) * r;
            }
            if (em.conePos != null && (Mathf.Abs(em.conePos.x) + Mathf.Abs(em.conePos.y) + Mathf.Abs(em.conePos.z)) > 0.01f)
            {
                // Cone ring: radius between conePos.x and the larger of x and y, at a random
                // angle, with height up to conePos.z (clamped to ±20) times a hash.
                float shell = Mathf.Lerp(em.conePos.x, Mathf.Max(em.conePos.x, em.conePos.y), Hash01(ei * 59 + ci * 23));
                float ang = Hash01(ei * 97 + ci * 31) * Mathf.PI * 2f;
                spawn += new Vector3(Mathf.Cos(ang) * shell,
                    Mathf.Clamp(em.conePos.z, -20f, 20f) * Hash01(ci * 17 + 3),
                    Mathf.Sin(ang) * shell);
            }
            return spawn;
        }

        private static Vector3 SampleConeVelocity(RensarenEfpEmitterDef em, int ei, int ci)
        {
            if (em.coneVel == null)
                return Vector3.zero;
            // Velocity in a cone around +Y: speed between coneVel.x and the larger of x and y,
            // direction within half of coneVel.z degrees of the axis. coneVel.z 90 gives cosines
            // from 0.71 to 1. The result is rotated by the emitter rotation, and speed is capped
            // at 95.
            float speed = Mathf.Lerp(em.coneVel.x, Mathf.Max(em.coneVel.x, em.coneVel.y), Hash01(ei * 61 + ci * 11));
            float coneCos = Mathf.Lerp(Mathf.Cos(Mathf.Clamp(em.coneVel.z * 0.5f, 0f, 180f) * Mathf.Deg2Rad), 1f, Hash01(ei * 37 + ci * 29));
            float yy = Mathf.Sqrt(Mathf.Max(0f, 1f - coneCos * coneCos));
            float twist = Hash01(ei * 83 + ci * 43) * Mathf.PI * 2f;
            var dir = new Vector3(yy * Mathf.Cos(twist), coneCos, yy * Mathf.Sin(twist));
            return GetBaseRotation(em) * dir * Mathf.Min(speed, 95f);
        }

        private static Vector3 SampleConeAccel(RensarenEfpEmitterDef em, int ei, int ci)
        {
            if (em.coneForce == null)
                return Vector3.zero;
            // Same cone sampling for acceleration, using coneForce and different seeds, with the
            // magnitude clamped to ±200.
            float mag = Mathf.Lerp(em.coneForce.x, Mathf.Max(em.coneForce.x, em.coneForce.y), Hash01(ei * 101 + ci * 17));
            float coneCos = Mathf.Lerp(Mathf.Cos(Mathf.Clamp(em.coneForce.z * 0.5f, 0f, 180f) * Mathf.Deg2Rad), 1f, Hash01(ei * 53 + ci * 31));
            float yy = Mathf.Sqrt(Mathf.Max(0f, 1f - coneCos * coneCos));
            float twist = Hash01(ei * 71 + ci * 47) * Mathf.PI * 2f;
            var dir = new Vector3(yy * Mathf.Cos(twist), coneCos, yy * Mathf.Sin(twist));
            return GetBaseRotation(em) * dir * Mathf.Clamp(mag, -200f, 200f);
        }

        private static float Hash01(int seed)
        {
            // Deterministic integer hash to [0, 1]; every placement uses it, so layouts repeat
            // identically on every run. Arithmetic wraps in unchecked mode, and the low 24 bits
            // divided by 2^24 − 1 give a value from 0 to 1 inclusive.
            unchecked
            {
                uint x = (uint)(seed * 747796405 + -1403630843);
                x = ((x >> ((int)(x >> 28) + 4)) ^ x) * 277803737u;
                x = (x >> 22) ^ x;
                return (x & 0xffffff) / 16777215f;
            }
        }

        private void Update()
        {
            // Order matters: a finished manual fade ends the graph first, then the non-loop
            // duration or the expiry, and UpdateVisuals runs only while the graph lives. Each
            // return keeps an object that Destroy will remove at the end of the frame from being
            // updated.
            _elapsed += Time.deltaTime;
            if (_manualFadeOutStart >= 0f && _elapsed - _manualFadeOutStart >= _manualFadeOutDur)
            {
                Destroy(gameObject);
                return;
            }
            if ((!_loop && _elapsed >= _totalDur)
                || (_expireAfter > 0.05f && _elapsed >= _expireAfter))
            {
                Destroy(gameObject);
                return;
            }
            UpdateVisuals(_elapsed);
        }

        /// <summary>Releases the runtime materials created for each item.</summary>
        private void OnDestroy()
        {
            // Materials created at runtime are not released when the GameObjects using them are
            // destroyed, so each item's material and core material is destroyed here.
            for (int i = 0; i < _items.Count; i++)
            {
                var it = _items[i];
                if (it == null)
                    continue;
                if (it.mat != null)
                    Destroy(it.mat);
                if (it.coreMat != null)
                    Destroy(it.coreMat);
            }
        }

        private float ComputeGlobalFadeAlpha(float t)
        {
            // Global alpha is the fade-in times either the manual fade or the scheduled fade-out.
            // Examples: fade-in 0.5 at t 0.2 gives 0.4; with end 3 and fade-out 1, t 2.5 gives
            // 0.5. Looping graphs without an expiry have no scheduled end.
            float gf = 1f;
            if (_fadeInSec > 0.01f && t < _fadeInSec)
                gf *= Mathf.Clamp01(t / _fadeInSec);
            if (_manualFadeOutStart >= 0f)
                gf *= 1f - Mathf.Clamp01((t - _manualFadeOutStart) / Mathf.Max(0.05f, _manualFadeOutDur));
            else if (_fadeOutSec > 0.01f)
            {
                float endT = _expireAfter > 0.05f ? _expireAfter : (!_loop ? _totalDur : 0f);
                if (endT > 0.05f && t > endT - _fadeOutSec)
                    gf *= Mathf.Clamp01((endT - t) / _fadeOutSec);
            }
            return gf;
        }

        private void UpdateVisuals(float t)
        {
            // For each item, every frame: decide whether it is alive and its age in the current
            // cycle, and capture world birth poses. It is then drawn through one branch: ban
            // ribbon, trail, link line, or a transform-based particle with position, rotation,
            // scale and color. Every branch finishes in UpdateMaterialProps.
            var cam = overrideCamera != null ? overrideCamera : Camera.main;
            float globalFade = ComputeGlobalFadeAlpha(t);

            for (int k = 0; k < _items.Count; k++)
            {
                var it = _items[k];
                if (it.go == null)
                    continue;
                // After detachment, items bound to the mover are kept hidden.
                if (_detachedFromMover && !it.worldSpaceEmit && !it.isLinkPipe)
                {
                    if (it.go.activeSelf)
                        it.go.SetActive(false);
                    continue;
                }

                float localAge;
                int lifeIdx = 0;
                // Items cycle when the graph loops or the emitter loops on its own, except for
                // one-shot links.
                bool loopCycle = (_loop || it.def.loopEmit) && !it.oneShotDetach;
                if (loopCycle)
                {
                    float cycSpan = Mathf.Max(0.25f, it.cycleSpan);
                    // World-space items under a parent, or detached, count cycles from their own
                    // spawn delay, and a change of lifeIdx captures a new birth pose below. Once
                    // detached, an item that rolls into a new cycle is hidden, so no new copies
                    // appear.
                    if (it.worldSpaceEmit && (transform.parent != null || _detachedFromMover))
                    {
                        float rel = t - it.spawnDelay;
                        if (rel < 0f)
                        {
                            if (it.go.activeSelf) it.go.SetActive(false);
                            continue;
                        }
                        lifeIdx = Mathf.FloorToInt(rel / cycSpan);
                        localAge = Mathf.Repeat(rel, cycSpan);
                        if (_detachedFromMover && it.lastCycleIdx != -9999 && lifeIdx != it.lastCycleIdx)
                        {
                            if (it.go.activeSelf) it.go.SetActive(false);
                            continue;
                        }
                    }
                    else if (_isWizardFireBoltA && !it.worldSpaceEmit && !it.isLinkPipe)
                    {
                        // Fire bolt A clones cycle from graph start, offset by their phase and
                        // ignoring the delay.
                        float cycAge = t + it.phaseNorm * cycSpan;
                        lifeIdx = Mathf.FloorToInt(cycAge / cycSpan);
                        localAge = Mathf.Repeat(cycAge, cycSpan);
                    }
                    else if (_isStaggeredLoopGraph && !it.isLinkPipe && it.def.emitCount <= 1 && _graphPeriod > cycSpan + 0.08f)
                    {
                        // Staggered graphs replay every _graphPeriod, and an item shows only
                        // between its delay and its delay plus life within each period. Example:
                        // period 2, delay 0.5, life 0.8 at t 4.7 gives 0.7 − 0.5 = 0.2, so the
                        // item is visible.
                        localAge = Mathf.Repeat(t, _graphPeriod) - it.def.delay;
                        if (localAge < 0f || localAge > it.partLife)
                        {
                            if (it.go.activeSelf) it.go.SetActive(false);
                            continue;
                        }
                    }
                    else if (_isLightCastFoot && !it.isLinkPipe && it.emitterIdx >= 47)
                    {
                        // Light cast-foot emitters 47 and above repeat every 1.15 s, with each
                        // strip starting 0.08 s after the one before.
                        float sweepAge = t - it.symCopyIdx * 0.08f;
                        if (sweepAge < 0f)
                        {
                            if (it.go.activeSelf) it.go.SetActive(false);
                            continue;
                        }
                        localAge = Mathf.Repeat(sweepAge, 1.15f) - it.def.delay;
                        if (localAge < 0f || localAge > it.partLife)
                        {
                            if (it.go.activeSelf) it.go.SetActive(false);
                            continue;
                        }
                    }
                    else if ((_isMentalCastFoot || _isWaterCastFoot || _isFireCastFoot
                              || (_isLightCastFoot && it.emitterIdx < 47))
                        && !it.isLinkPipe && it.def.emitCount <= 1 && it.def.delay > 0.01f)
                    {
                        // Delayed single-emit cast-foot items repeat on a fixed 4.1 s period and
                        // are visible between their delay and delay plus life.
                        localAge = Mathf.Repeat(t, 4.1f) - it.def.delay;
                        if (localAge < 0f || localAge > it.partLife)
                        {
                            if (it.go.activeSelf) it.go.SetActive(false);
                            continue;
                        }
                    }
                    else if (_isWizardLifeControlLoop && it.banClip != null)
                    {
                        // Life-control ban items start at their delay and cycle without a phase
                        // offset.
                        float ctlAge = t - it.def.delay;
                        if (ctlAge < 0f)
                        {
                            if (it.go.activeSelf) it.go.SetActive(false);
                            continue;
                        }
                        lifeIdx = Mathf.FloorToInt(ctlAge / cycSpan);
                        localAge = Mathf.Repeat(ctlAge, cycSpan);
                    }
                    else
                    {
                        // Default: the phase shifts clones through the cycle, so 4 clones with a 1
                        // s span are 0, 0.25, 0.5 and 0.75 s apart.
                        float cycAge = t - it.def.delay + it.phaseNorm * cycSpan;
                        lifeIdx = Mathf.FloorToInt(cycAge / cycSpan);
                        localAge = Mathf.Repeat(cycAge, cycSpan);
                    }
                }
                else
                {
                    // Non-cycling items show once, from spawnDelay to spawnDelay + partLife.
                    localAge = t - it.spawnDelay;
                    if (localAge < 0f || localAge > it.partLife)
                    {
                        if (it.go.activeSelf) it.go.SetActive(false);
                        continue;
                    }
                }

                if (!it.go.activeSelf) it.go.SetActive(true);
                // Normalized age from 0 to 1, used to sample keys, with partLife floored at 0.05
                // s.
                float u = Mathf.Clamp01(localAge / Mathf.Max(0.05f, it.partLife));

                // Captures the graph's world pose at the start of each cycle. lastCycleIdx starts
                // at −9999, so the first visible frame captures too.
                if (it.worldSpaceEmit && lifeIdx != it.lastCycleIdx)
                {
                    it.lastCycleIdx = lifeIdx;
                    it.birthWorldPos = transform.position;
                    it.birthWorldRot = transform.rotation;
                }

                // Ban ribbons are drawn entirely by UpdateBanRibbon.
                if (it.isLinkPipe && it.banClip != null && it.line != null)
                {
                    UpdateBanRibbon(it, localAge, u, globalFade);
                    continue;
                }

                // Trail items only move their transform; the TrailRenderer records the path.
                if (it.isLinkPipe && it.trail != null)
                {
                    // Hawk trails wobble ±0.1 at 9 rad/s, with the phase shifted per trail.
                    if (_isHawkAttach)
                    {
                        float wingWobble = Mathf.Sin(t * 9f + it.phaseNorm * 6.283f) * 0.1f;
                        it.go.transform.localPosition = it.basePos + new Vector3(wingWobble, wingWobble * 0.5f, 0f);
                    }
                    else if (_isWizardFireBoltA)
                    {
                        it.go.transform.localPosition = it.basePos;
                    }
                    else if (_isWizardFireBoltB)
                    {
                        // Fire bolt B trails circle 2.2 units around the local Z axis at 540°/s,
                        // and they stop moving once detached.
                        if (!_detachedFromMover)
                        {
                            var mugSpin = Quaternion.AngleAxis(
                                t * 540f + it.phaseNorm * 360f, Vector3.forward)
                                          * new Vector3(2.2f, 0f, 0f);
                            it.go.transform.localPosition = it.basePos + mugSpin;
                        }
                    }
                    else if (_isWizardLightBolt)
                    {
                        if (!_detachedFromMover)
                        {
                            // Lightning bolts: jittery radial stabs from the cast point (not a circling helix).
                            int bs = Mathf.FloorToInt(t * 20f);
                            // Jitter amplitude is spherePos.x (4 when unset) times 0.78 or 0.82,
                            // clamped to 2.2–4.4; spherePos.x 5 gives 3.9. The offset jumps to a
                            // new hashed point 20 times a second and stops once detached.
                            float radial = Mathf.Clamp(
                                (it.def.spherePos != null && it.def.spherePos.x > 0.5f ? it.def.spherePos.x : 4f)
                                * (_isWizardLightBoltC ? 0.82f : 0.78f),
                                2.2f, 4.4f);
                            float jx = (Hash01(bs * 73 + it.emitterIdx * 19 + 3) - 0.5f) * 2f * radial;
                            float jy = (Hash01(bs * 97 + it.emitterIdx * 31 + 11) - 0.5f) * 2f * radial;
                            it.go.transform.localPosition = it.basePos + new Vector3(jx, jy, 0f);
                        }
                    }
                    else if (_isHwanEfp)
                    {
                        // Tumble / wobble in place rather than a radial slide.
                        float wob = it.phaseNorm * 6.28318f + it.emitterIdx * 1.3f;
                        // The wobble is a small 3D loop (±0.34 sideways, ±0.26 around 0.22 up)
                        // with a phase per trail and per emitter.
                        var hwanWobble = new Vector3(
                            Mathf.Cos(t * 4.8f + wob) * 0.34f,
                            Mathf.Sin(t * 4.2f + wob) * 0.26f + 0.22f,
                            Mathf.Sin(t * 4.5f + wob) * 0.34f);
                        it.go.transform.localPosition = it.basePos + hwanWobble;
                    }
                    else
                    {
                        // Other trails trace an ellipse 0.45 by 0.25 at 420° per second of age.
                        var spin = Quaternion.AngleAxis(localAge * 420f + it.phaseNorm * 360f, Vector3.forward)
                                   * new Vector3(0.45f, 0.25f, 0f);
                        it.go.transform.localPosition = it.basePos + spin;
                    }
                    // Gradient-colored trails get white with the global fade; the rest use the key
                    // color at this age times the fade.
                    var trailColor = (_isWizardFireBoltA || _isWizardFireBoltB || _isWizardLightBolt || _isHwanEfp)
                        ? new Color(1f, 1f, 1f, globalFade)
                        : SampleColor(it.def.colorKeys, u, it.fallbackTint, it.maxColorAlpha);
                    if (!_isWizardFireBoltA && !_isWizardFireBoltB && !_isWizardLightBolt && !_isHwanEfp)
                        trailColor.a *= globalFade;
                    UpdateMaterialProps(it, trailColor, localAge, u);
                    continue;
                }

                if (it.isLinkPipe && it.line != null)
                {
                    // Rising flame: each point rises linearly to curlAmp (a pulse between 6.8 and
                    // 10.2, times scaleMult). It also sways sideways by an amount that grows with
                    // the square of its height fraction, up to 1.25 × scaleMult at the tip.
                    if (it.isHwanRisingFlame)
                    {
                        float roll = it.phaseNorm * 6.28318f + it.symCopyIdx * 2.4f + it.emitterIdx * 1.1f;
                        float curlAmp = Mathf.Lerp(6.8f, 10.2f, 0.5f + 0.5f * Mathf.Sin(t * 5.2f + roll)) * _scaleMult;
                        int riseSegs = it.line.positionCount;
                        for (int seg = 0; seg < riseSegs; seg++)
                        {
                            float tEnd = seg / (float)(riseSegs - 1);
                            float rise = tEnd * tEnd * (1.25f * _scaleMult);
                            float wx = Mathf.Sin(t * 7.8f - tEnd * 4.4f + roll) * rise;
                            float wz = Mathf.Cos(t * 6.9f - tEnd * 3.9f + roll * 1.3f) * rise;
                            it.line.SetPosition(seg, it.basePos + new Vector3(wx, curlAmp * tEnd, wz));
                        }
                        UpdateMaterialProps(it, new Color(1f, 1f, 1f, globalFade), localAge, u);
                        continue;
                    }
                    // Unparented link pipe: width is scale.x × 0.4 clamped to 0.4–3.5, and length
                    // is speed × life × 0.45 clamped to 4–22, swelling and shrinking as sin(uπ).
                    // Speed 20 with life 1 gives 9 units at mid-life.
                    var sc = SampleScale(it.def.scaleKeys, u) * _scaleMult;
                    it.line.startWidth = Mathf.Clamp(sc.x * 0.4f, 0.4f, 3.5f);
                    it.line.endWidth = 0.08f;
                    Vector3 dir = it.vel.sqrMagnitude > 0.05f ? it.vel.normalized : Vector3.up;
                    float len = Mathf.Clamp(it.vel.magnitude * it.partLife * 0.45f, 4f, 22f) * Mathf.Sin(u * Mathf.PI);
                    for (int seg = 0; seg < it.line.positionCount; seg++)
                    {
                        float tt = seg / (float)(it.line.positionCount - 1);
                        it.line.SetPosition(seg, it.basePos + dir * (len * tt));
                    }
                    var c = SampleColor(it.def.colorKeys, u, it.fallbackTint, it.maxColorAlpha);
                    c.a *= globalFade;
                    UpdateMaterialProps(it, c, localAge, u);
                    continue;
                }

                // Harmony keep scales acceleration down: 0.055 for y-billboards, 0.11 for 50 or
                // more clones, and 0.14 for explicitly rotated or smaller emitters. keep_s hwan
                // scales strong upward acceleration by 0.13.
                float quadIntegrateScale = it.def.ybillboard ? 0.055f
                    : (!it.def.billboard && it.hasExplicitRot ? 0.14f : (it.def.emitCount >= 50 ? 0.11f : 0.14f));
                var acc = _isHarmonyKeep ? it.accel * quadIntegrateScale
                    : (_isHwanKeepSmall && it.accel.y > 50f ? it.accel * 0.13f : it.accel);
                // Ballistic path: base + v·t + ½a·t²; the cases below delay one of the terms.
                var pos = it.basePos + it.vel * localAge + acc * (0.5f * localAge * localAge);
                if (_isWizardFireBlowA)
                {
                    // Fire blow A: gravity starts 0.55 s into life.
                    float t0 = Mathf.Max(0f, localAge - 0.55f);
                    pos = it.basePos + it.vel * localAge + acc * (0.5f * t0 * t0);
                }
                else if (_isWizardBlizzard && (it.emitterIdx == 0 || it.emitterIdx == 52 || it.emitterIdx == 53))
                {
                    // Blizzard major emitters delay acceleration by 0.35 s (emitter 0) or 0.1 s.
                    float tMajor = Mathf.Max(0f, localAge - (it.emitterIdx == 0 ? 0.35f : 0.1f));
                    pos = it.basePos + it.vel * localAge + acc * (0.5f * tMajor * tMajor);
                }
                else if (_isWizardFireMeteorHit && (it.emitterIdx == 7 || it.emitterIdx == 8))
                {
                    // Meteor debris: gravity starts after 0.15 s, and height never goes below 1.2
                    // units.
                    float tb = Mathf.Max(0f, localAge - 0.15f);
                    pos = it.basePos + it.vel * localAge + acc * (0.5f * tb * tb);
                    if (pos.y < 1.2f)
                        pos.y = 1.2f;
                }
                if (_isLevelUpEfp && (it.emitterIdx == 0 || it.emitterIdx == 6))
                {
                    // Level-up emitters 0 and 6 start moving after 1.833 s and 0.133 s, while
                    // acceleration is not delayed.
                    float delay = it.emitterIdx == 0 ? 1.833f : 0.133f;
                    float tb = Mathf.Max(0f, localAge - delay);
                    pos = it.basePos + it.vel * tb + acc * (0.5f * localAge * localAge);
                }
                if ((_isMentalCastFoot && it.emitterIdx >= 3 && it.emitterIdx <= 6)
                    || ((_isWaterCastFoot || _isFireCastFoot || _isLightCastFoot)
                        && (it.emitterIdx >= 15 && it.emitterIdx <= 18)))
                {
                    // Selected cast-foot emitters bob ±0.75 units.
                    pos.y += Mathf.Sin(localAge * 1.85f + it.emitterIdx * 0.7f) * 0.75f;
                }
                if (it.isEarthRadialRing)
                {
                    // Ring height: light charged rises from −2.5 to 0.5, plates from 3.5 to 11,
                    // and others arc from 2.2 to 6.7 and back.
                    float radStart;
                    if (_isWizardLightCharged)
                        radStart = -2.5f + 3f * u;
                    else if (it.isPlate)
                        radStart = 3.5f + 7.5f * u;
                    else
                        radStart = 2.2f + 4.5f * Mathf.Sin(u * Mathf.PI);
                    // Ring radius eases out, so u 0.5 gives 0.75 of the radius: an earth ground
                    // ring is at 36 of 48.
                    float rad = 1f - (1f - u) * (1f - u);
                    float radius = it.earthRadialRadius * rad;
                    pos = new Vector3(Mathf.Cos(it.earthRadialAngleRad) * radius,
                        radStart,
                        Mathf.Sin(it.earthRadialAngleRad) * radius);
                }
                else if (it.isEarthQuakeRock)
                {
                    // Quake rock height over age: it rises at 400/s to 100 at 0.25 s, holds, bumps
                    // to 102 at 0.4, and settles at 101. It then sinks at 240/s after 0.65 or 0.7
                    // s. Terrain height under the rock, relative to the graph, is added.
                    float activeEnd = it.def.delay >= 0.2f ? 0.65f : 0.7f;
                    float offsetY;
                    if (localAge < 0.25f)
                        offsetY = 400f * localAge;
                    else if (localAge < 0.3f)
                        offsetY = 100f;
                    else if (localAge < 0.4f)
                        offsetY = 100f + 20f * (localAge - 0.3f);
                    else if (localAge < 0.45f)
                        offsetY = 102f - 20f * (localAge - 0.4f);
                    else if (localAge < activeEnd)
                        offsetY = 101f;
                    else
                        offsetY = 101f - 240f * (localAge - activeEnd);
                    float groundY = RensarenWorldManager.SampleTerrainY(
                        transform.TransformPoint(new Vector3(it.basePos.x, 0f, it.basePos.z)),
                        transform.position.y, false) - transform.position.y;
                    pos = new Vector3(it.basePos.x, it.basePos.y + groundY + offsetY, it.basePos.z);
                }
                // Slash-mode plates are placed in world space 9.5 units above the graph and swept
                // tip to tip (±5.5) along the camera-rolled down axis over their life. The rest of
                // the placement for this frame is skipped.
                if (_hasSlashRoll && it.isPlate && cam != null)
                {
                    // Attack slash: translate only.
                    const float arcUp = 9.5f;
                    const float tipHalf = 5.5f;

                    var rollQ = cam.transform.rotation * Quaternion.AngleAxis(_slashRollDeg, Vector3.forward);
                    var slashAxis = rollQ * Vector3.down;
                    float along = Mathf.Lerp(-tipHalf, tipHalf, u);

                    it.go.transform.position = transform.position + Vector3.up * arcUp + slashAxis * along;
                    it.go.transform.rotation = rollQ;

                    var slashScale = SampleScale(it.def.scaleKeys, u) * (it.randScale * _scaleMult);
                    it.go.transform.localScale = new Vector3(
                        Mathf.Clamp(slashScale.x, 0.25f, 12f),
                        Mathf.Clamp(slashScale.y * 0.72f, 2f, 34f),
                        1f);

                    var slashColor = SampleColor(it.def.colorKeys, u, it.fallbackTint, it.maxColorAlpha);
                    slashColor.a *= it.alphaDensityScale * globalFade;
                    UpdateMaterialProps(it, slashColor, localAge, u);
                    continue;
                }

                // Attraction changes the distance from the local origin by ½·attraction·age², kept
                // between 0 and three times the original. Example: distance 10, attraction −4 and
                // age 1 give 8.
                if (Mathf.Abs(it.def.attraction) > 0.05f)
                {
                    float delayedDist = pos.magnitude;
                    if (delayedDist > 0.01f)
                    {
                        float attractVel = it.def.attraction;
                        float newDist = delayedDist + 0.5f * attractVel * localAge * localAge;
                        newDist = Mathf.Clamp(newDist, 0f, delayedDist * 3f);
                        pos = pos * (newDist / delayedDist);
                    }
                }

                // rot stays identity unless a ban clip is sampled below, and it feeds the
                // placement rotation.
                var rot = Quaternion.identity;
                // Blizzard analytic motion runs on graph time t. Columns rise from −60 at 40/s.
                // Hail and the ring orbit at radius 49.497 × radiusMult at 80°/s, in three copies
                // 120° apart.
                bool snowColumn = _isWizardBlizzard && it.emitterIdx >= 2 && it.emitterIdx <= 29;
                bool hail = _isWizardBlizzard && it.emitterIdx >= 30 && it.emitterIdx <= 49;
                bool snowRing = _isWizardBlizzard && it.emitterIdx == 50;
                if (snowColumn)
                {
                    pos = new Vector3(0f, -60f + 40f * t, 0f);
                }
                else if (hail)
                {
                    float hailAng = (45f + it.symCopyIdx * 120f + 80f * t * _orbitSpeedMult) * Mathf.Deg2Rad;
                    float hailR = 49.497f * _radiusMult;
                    pos = new Vector3(Mathf.Cos(hailAng) * hailR, -60f + 50f * t, Mathf.Sin(hailAng) * hailR);
                }
                else if (snowRing)
                {
                    float ringAng = (45f + it.symCopyIdx * 120f + 80f * t * _orbitSpeedMult) * Mathf.Deg2Rad;
                    float ringR = 49.497f * _radiusMult;
                    var basePar = it.def.parentPos != null
                        ? Quaternion.Euler(0f, it.symCopyIdx * 120f, 0f)
                            * new Vector3(it.def.parentPos.x, it.def.parentPos.y, it.def.parentPos.z)
                        : Vector3.zero;
                    var ringOff = it.basePos - basePar;
                    pos = new Vector3(
                        Mathf.Cos(ringAng) * ringR + ringOff.x,
                        -60f + 50f * t + ringOff.y + 0.5f * it.accel.y * localAge * localAge,
                        Mathf.Sin(ringAng) * ringR + ringOff.z);
                }
                else if (_isWizardFireBlowB && it.banClip != null && it.banClip.keys != null && it.banClip.keys.Length > 0)
                {
                    // Push straight along the boulder's launch direction with gravity and sideways drift.
                    float dur = Mathf.Max(0.25f, it.banClip.duration);
                    // The ban is sampled at the particle's birth time (t − age), so each boulder
                    // keeps the launch direction it was born with.
                    float uNorm = Mathf.Repeat(Mathf.Max(0f, t - localAge), dur) / dur;
                    SampleBanNormalized(it.banClip, uNorm, out _, out rot);
                    var extraMatrix = Quaternion.Euler(it.def.rotX * 0.45f, 0f, 0f);
                    var launchForward = rot * extraMatrix * Vector3.forward;
                    // Forward speed comes from vel.z when its size is above 1, and is 82
                    // otherwise.
                    float launchSpeed = it.def.vel != null && Mathf.Abs(it.def.vel.z) > 1f
                        ? it.def.vel.z
                        : 82f;
                    var sideDrift = new Vector3(it.vel.x, it.vel.y, 0f);
                    float lateT0 = Mathf.Max(0f, localAge - 0.55f);
                    pos = it.basePos
                        + launchForward * (launchSpeed * localAge)
                        + sideDrift * (localAge * 0.45f)
                        + acc * (0.5f * lateT0 * lateT0);
                }
                else if (it.banClip != null && it.banClip.keys != null && it.banClip.keys.Length > 0)
                {
                    // The clip length is the particle life for cast-foot rocks and item rare, and
                    // the clip duration otherwise.
                    float banDur = it.isEarthCastRock || _isItemRareEfp
                        ? Mathf.Max(0.1f, it.partLife)
                        : Mathf.Max(0.1f, it.banClip.duration);
                    float banU;
                    // Multi-clone items read the orbit at their birth time, scaled by orbit speed.
                    // Harmony keep shifts that by 0.382 per cycle, so each respawn lands
                    // elsewhere, and the phase wraps when looping and clamps otherwise. Single
                    // clones follow global time when looping or past the clip, and their own age
                    // otherwise. Life control follows age.
                    if (it.def.emitCount > 1)
                    {
                        float phase = (t - localAge + (_isHarmonyKeep ? lifeIdx * 0.382f : 0f))
                                      * _orbitSpeedMult;
                        banU = loopCycle
                            ? Mathf.Repeat(phase, banDur)
                            : Mathf.Clamp(phase, 0f, banDur);
                    }
                    else if (_isWizardLifeControlLoop)
                    {
                        banU = Mathf.Clamp(localAge, 0f, banDur);
                    }
                    else
                        banU = loopCycle || localAge > banDur
                            ? Mathf.Repeat(t * _orbitSpeedMult, banDur)
                            : localAge;
                    float uNorm = Mathf.Clamp01(banU / banDur);
                    SampleBanNormalized(it.banClip, uNorm, out var banPos, out rot);

                    if (it.isEarthCastRock)
                    {
                        // Cast-foot rocks ride the ban path with their offset rotated by the
                        // path's orientation, and during fade-in they rise from at most 2.2 over
                        // its first 65%.
                        var surface = banPos + rot * it.banChildOffset;
                        pos = it.basePos + it.baseRot * (surface * _radiusMult);
                        if (_manualFadeOutStart < 0f && _fadeInSec > 0.05f && t < _fadeInSec)
                        {
                            float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / (_fadeInSec * 0.65f)));
                            pos.y = Mathf.Lerp(Mathf.Min(pos.y, 2.2f), pos.y, rise);
                        }
                    }
                    else if (_isHarmonyKeep)
                    {
                        // Uniform halo around the character (not an elliptical moon belt).
                        float banXZ = Mathf.Sqrt(banPos.x * banPos.x + banPos.z * banPos.z);
                        // Harmony halo: the horizontal radius becomes 60 × radiusMult whatever the
                        // ban radius, so ban point (30, y, 40) becomes (36, y, 48). The height
                        // then follows the terrain plus 0.5.
                        if (banXZ > 1f)
                        {
                            float baseR = 60f * _radiusMult;
                            banPos.x = banPos.x / banXZ * baseR;
                            banPos.z = banPos.z / banXZ * baseR;
                        }
                        else
                            banPos *= _radiusMult;
                        pos += banPos;
                        float harmonyGround = RensarenWorldManager.SampleTerrainY(
                                          transform.TransformPoint(new Vector3(pos.x, 0f, pos.z)),
                                          transform.position.y, false) - transform.position.y;
                        pos.y += harmonyGround + 0.5f;
                    }
                    else
                        pos += it.baseRot * (banPos * _radiusMult);
                    // An emitter with vertical velocity adds vel.y times the gap between orbit
                    // phase and age.
                    if (it.def.vel != null && Mathf.Abs(it.def.vel.y) > 0.5f)
                        pos.y += it.def.vel.y * (banU - localAge);
                }
                else if (it.def.orbitRadius > 0.1f)
                {
                    if (Mathf.Abs(it.def.orbitSpeedDeg) > 0.5f)
                    {
                        // Lines around the body (wand clouds, book glyph rings): wider halo + slight radial jitter.
                        float omega = it.def.orbitSpeedDeg * Mathf.Deg2Rad * _orbitSpeedMult;
                        // Jitter is seeded by the item index. The angle lags by 72% of age, so
                        // particles trail the orbit. The radius grows with horizontal speed × age
                        // × 0.2 and is at least 1.2.
                        float radialJitter = (Hash01(k * 37 + 11) - 0.5f) * 0.28f;
                        float ang = it.def.orbitDeg * Mathf.Deg2Rad + omega * (t - localAge * 0.72f) + radialJitter;
                        float r = it.def.orbitRadius * _radiusMult
                                  + (Hash01(k * 53 + 7) - 0.5f) * 0.85f
                                  + Mathf.Sqrt(it.vel.x * it.vel.x + it.vel.z * it.vel.z) * localAge * 0.2f;
                        r = Mathf.Max(1.2f, r);
                        pos = new Vector3(Mathf.Cos(ang) * r, pos.y, Mathf.Sin(ang) * r);
                    }
                    else
                    {
                        // Speedless orbit: fixed radius at −180°/s, with height basePos.y +
                        // offsetY.
                        float a = it.def.orbitDeg * Mathf.Deg2Rad - t * Mathf.PI * _orbitSpeedMult;
                        pos = new Vector3(
                            Mathf.Cos(a) * (it.def.orbitRadius * _radiusMult),
                            it.basePos.y + it.def.offsetY,
                            Mathf.Sin(a) * (it.def.orbitRadius * _radiusMult));
                    }
                }
                else if (_isItemRareEfp && !_isItemEnchantEfp && !_isItemRareShield
                    && _hasBladeSpan && it.banClip == null && it.def.emitCount > 1)
                {
                    // No ban orbit: stream motes along the blade while they drift around it.
                    float along = Mathf.Repeat(Hash01(k * 29 + 7) + lifeIdx * 0.37f, 1f);
                    // Each mote's place along the blade is hashed per item and moves 0.37 of the
                    // blade per cycle. It circles the edge at 0.16–0.58 units and drifts 0.32/s
                    // along it.
                    var bladePt = Vector3.Lerp(_bladeSpanStart, _bladeSpanEnd, along);
                    var edgeDir = (_bladeSpanEnd - _bladeSpanStart).normalized;
                    // A reference axis that is not nearly parallel to the edge is picked before
                    // the cross product, so the tangents stay well defined.
                    var tangentA = Mathf.Abs(Vector3.Dot(edgeDir, Vector3.up)) < 0.9f
                        ? Vector3.Cross(edgeDir, Vector3.up).normalized
                        : Vector3.Cross(edgeDir, Vector3.forward).normalized;
                    var tangentB = Vector3.Cross(edgeDir, tangentA).normalized;
                    float wOff = Hash01(k * 43 + 11) * 6.28318f + localAge * 2.1f;
                    float side = 0.16f + Hash01(k * 17 + 5) * 0.42f;
                    pos = bladePt
                          + (tangentA * Mathf.Cos(wOff) + tangentB * Mathf.Sin(wOff)) * side
                          + edgeDir * (localAge * 0.32f);
                }
                // World-space items use the captured birth pose; the others move with the graph.
                if (it.worldSpaceEmit)
                    it.go.transform.position = it.birthWorldPos + it.birthWorldRot * pos;
                else
                    it.go.transform.localPosition = pos;
                // The spin axis comes from rotAxis, or up by default, and the spin angle is rotVel
                // × age with rotVel clamped to ±1800°/s.
                var rotAxis = it.def.rotAxis != null && (Mathf.Abs(it.def.rotAxis.x) + Mathf.Abs(it.def.rotAxis.y) + Mathf.Abs(it.def.rotAxis.z)) > 0.01f
                    ? new Vector3(it.def.rotAxis.x, it.def.rotAxis.y, it.def.rotAxis.z).normalized
                    : Vector3.up;
                float rotZ = Mathf.Clamp(it.def.rotVel, -1800f, 1800f) * localAge;

                if (it.def.ybillboard && cam != null)
                {
                    // Y-billboards turn about the vertical axis only, with +Z pointing away from
                    // the camera, as in the camera-aligned billboards below.
                    var toCam = cam.transform.position - it.go.transform.position;
                    toCam.y = 0f;
                    if (toCam.sqrMagnitude > 0.001f)
                        it.go.transform.rotation = Quaternion.LookRotation(-toCam.normalized, Vector3.up);
                }
                else if (it.def.vbillboard && cam != null)
                {
                    // Vertical billboards align their up axis with the current flow (velocity,
                    // acceleration and attraction) and turn about it toward the camera.
                    var flow = it.vel + it.accel * localAge;
                    if (Mathf.Abs(it.def.attraction) > 0.05f && pos.sqrMagnitude > 0.01f)
                        flow += pos.normalized * (it.def.attraction * Mathf.Max(0.05f, localAge));
                    if (flow.sqrMagnitude > 0.0001f)
                    {
                        var flowDir = (it.worldSpaceEmit ? it.birthWorldRot : transform.rotation) * flow.normalized;
                        var toCam = cam.transform.position - it.go.transform.position;
                        var side = Vector3.Cross(flowDir, toCam);
                        if (side.sqrMagnitude > 0.0001f)
                        {
                            var faceAxis = Vector3.Cross(side, flowDir).normalized;
                            it.go.transform.rotation = Quaternion.LookRotation(faceAxis, flowDir);
                        }
                    }
                }
                else if ((it.def.billboard || (it.isPlate && !it.hasExplicitRot && !it.def.ybillboard && !it.def.vbillboard
                                               && !_isWizardFireLaunch && !_isWizardLightLaunch))
                         && cam != null)
                {
                    // eu_multi_shine item sprites that have no spin of their own turn slowly at
                    // 22°/s.
                    float batteryItemSpin = _isItemRareEfp
                        && Mathf.Abs(it.def.rotVel) < 0.1f
                        && !string.IsNullOrEmpty(it.def.tex)
                        && it.def.tex.IndexOf("eu_multi_shine", System.StringComparison.OrdinalIgnoreCase) >= 0
                        ? 22f * t : 0f;
                    // Slash mode uses a fixed roll. Plates roll about the view axis, and other
                    // billboards roll about rotAxis.
                    float angle = _hasSlashRoll ? _slashRollDeg
                        : rotZ + batteryItemSpin + it.spinAngleOffset;
                    Vector3 axis = (!it.isPlate && !_hasSlashRoll) ? rotAxis : Vector3.forward;
                    it.go.transform.rotation = cam.transform.rotation * Quaternion.AngleAxis(angle, axis);
                }
                else if (snowColumn || hail)
                {
                    // Snow columns: slow self-spin so additive stack does not read as a solid pillar.
                    // Hail: quick layered tumble in flight.
                    float snowSpin = snowColumn
                        ? 220f * t
                        : it.symCopyIdx * 120f + (80f * _orbitSpeedMult + 220f) * t;
                    // Snow columns spin at 220°/s, and hail adds its copy angle and the orbit
                    // rate.
                    var q = Quaternion.Euler(0f, snowSpin, 0f);
                    if (it.worldSpaceEmit)
                        it.go.transform.rotation = it.birthWorldRot * q;
                    else
                        it.go.transform.localRotation = q;
                }
                else
                {
                    // Placement rotation differs by case. Cast-foot rocks use spin only. Harmony
                    // ban items lie flat (90° about X) and turn by spin plus their offset. Other
                    // harmony items put the ban rotation outermost; all remaining items put the
                    // base rotation outermost.
                    Quaternion finalRot = Mathf.Abs(rotZ) > 0.01f
                        ? Quaternion.AngleAxis(rotZ, rotAxis)
                        : Quaternion.identity;
                    Quaternion placementRot = it.isEarthCastRock
                        ? finalRot
                        : (_isHarmonyKeep && it.banClip != null
                            ? Quaternion.Euler(90f, rotZ + it.spinAngleOffset, 0f)
                            : (_isHarmonyKeep ? rot * it.baseRot * finalRot : it.baseRot * rot * finalRot));
                    if (it.worldSpaceEmit)
                        it.go.transform.rotation = it.birthWorldRot * placementRot;
                    else
                        it.go.transform.localRotation = placementRot;
                }

                // Scale comes from the scale keys times the random scale and scaleMult.
                var scale = SampleScale(it.def.scaleKeys, u) * (it.randScale * _scaleMult);
                if (it.isEarthCastRock)
                {
                    // Cast-foot rocks shrink with the fade: a fade of 0.5 gives 0.73 size.
                    float shrink = Mathf.Pow(Mathf.Clamp01(globalFade), 0.45f);
                    scale *= shrink;
                }
                else if (it.isSolidRock && !it.isEarthQuakeRock)
                {
                    // Solid rocks scale by 1.25 × global fade, and non-looping ones also shrink
                    // over the last 18% of life.
                    float fade = Mathf.Clamp01(globalFade * 1.25f);
                    if (!_loop && u > 0.82f)
                        fade *= Mathf.Clamp01((1f - u) / 0.18f);
                    scale *= fade;
                }
                bool harmonyEdgeDisc = _isHarmonyKeep && it.banClip == null && it.isPlate;
                bool harmonyBeltShell = _isHarmonyKeep && it.banClip != null && !it.def.billboard && !it.def.ybillboard;
                bool harmonyCoreSphere = _isHarmonyKeep && it.banClip != null && it.def.billboard && it.def.emitCount >= 50;
                bool harmonyClusterPair = _isHarmonyKeep && it.banClip != null && it.def.billboard && it.def.emitCount < 50;
                if (harmonyEdgeDisc)
                    scale *= 0.36f;
                else if (_isHarmonyKeep && it.banClip != null && it.def.ybillboard)
                {
                    // Harmony y-billboard pillars are widened and stretched, then lifted by 36% of
                    // their height.
                    scale.x = Mathf.Clamp(scale.x * 1.45f, 3.0f, 10.2f);
                    scale.y = Mathf.Clamp(scale.y * 0.56f, 9f, 26f);
                    it.go.transform.localPosition = new Vector3(
                        it.go.transform.localPosition.x,
                        it.go.transform.localPosition.y + scale.y * 0.36f,
                        it.go.transform.localPosition.z);
                }
                else if (harmonyBeltShell)
                    scale *= 1.35f;
                else if (harmonyCoreSphere)
                {
                    // Harmony core spheres are lifted by 24% of their height.
                    it.go.transform.localPosition = new Vector3(
                        it.go.transform.localPosition.x,
                        it.go.transform.localPosition.y + scale.y * 0.24f,
                        it.go.transform.localPosition.z);
                }
                else if (harmonyClusterPair)
                    scale *= 1.15f;
                else if (_isItemEnchantEfp && it.isPlate)
                    scale *= _isItemRareShield ? 0.72f : 0.84f;
                else if (_isItemRareEfp && it.isPlate)
                {
                    string rtex = (it.def.tex ?? "").ToLowerInvariant();
                    if (rtex.Contains("smoke") || rtex.Contains("blurred"))
                        scale *= _isItemRareShield ? 0.82f : 0.94f;
                    else if (rtex.Contains("shine") || rtex.Contains("circle") || rtex.Contains("basic"))
                        scale *= _isItemRareShield ? 0.72f : 0.88f;
                    else
                        scale *= _isItemRareShield ? 0.8f : 0.84f;
                }
                else if (_isHwanEfp && it.def.vbillboard)
                {
                    scale = new Vector3(scale.x * 0.92f, scale.y * 1.05f, scale.z * 0.96f);
                }
                else if (_isHwanEfp && it.isPlate)
                    scale *= _isHwanKeepSmall ? 1.02f : 1.06f;
                // Upper scale limit by family. Rocks that shrink to nearly zero are set to exactly
                // zero instead of the 0.01 floor.
                float maxScale = _isWizardManaDrain || _isWizardBlizzard ? 240f : it.isPlate ? 150f : _isEarthShockB ? 150f : 110f;
                if (it.isSolidRock && scale.sqrMagnitude < 0.0005f)
                    it.go.transform.localScale = Vector3.zero;
                else
                    it.go.transform.localScale = new Vector3(
                        Mathf.Clamp(scale.x, 0.01f, maxScale),
                        Mathf.Clamp(scale.y, 0.01f, maxScale),
                        Mathf.Clamp(scale.z, 0.01f, maxScale));

                // Color at this age, followed by family alpha multipliers; enchant items take the
                // fallback tint's color outright.
                var color = SampleColor(it.def.colorKeys, u, it.fallbackTint, it.maxColorAlpha,
                    allowLowAlphaFloor: !_isWizardBlizzard && !_isWarlockDarkBreath);
                // Level-up alpha multipliers by emitter: 1.75 for 0, 1 and 12, 1.05 for 3 and 4,
                // and 1.25 for the rest.
                if (_isLevelUpEfp)
                {
                    if (it.emitterIdx == 0 || it.emitterIdx == 1 || it.emitterIdx == 12)
                        color.a = Mathf.Clamp01(color.a * 1.75f);
                    else if (it.emitterIdx == 3 || it.emitterIdx == 4)
                        color.a = Mathf.Clamp01(color.a * 1.05f);
                    else
                        color.a = Mathf.Clamp01(color.a * 1.25f);
                }
                else if (_isHwanEfp)
                {
                    // Hwan alpha by texture: plazma or lightning ×1.48, line oura ×2.05, and
                    // n-light ×2.35 capped at 0.76. Others are capped at 0.8 or 0.86.
                    string hwanT = (it.def.tex ?? "").ToLowerInvariant();
                    if (hwanT.Contains("plazma") || hwanT.Contains("lightning"))
                        color.a = Mathf.Clamp01(color.a * 1.48f);
                    else if (hwanT.Contains("line oura"))
                        color.a = Mathf.Clamp01(color.a * 2.05f);
                    else if (hwanT.Contains("n-light"))
                        color.a = Mathf.Min(0.76f, Mathf.Clamp01(color.a * 2.35f));
                    else
                        color.a = Mathf.Min(_isHwanKeepSmall ? 0.8f : 0.86f,
                            Mathf.Clamp01(color.a * (_isHwan2Efp || _isHwan2LinkEfp ? 1.48f : 1.78f)));
                }
                else if (_isItemEnchantEfp)
                    color = new Color(it.fallbackTint.r, it.fallbackTint.g, it.fallbackTint.b,
                        Mathf.Clamp01(color.a * it.fallbackTint.a * 1.65f));
                else if (_isItemRareEfp)
                    color.a = Mathf.Clamp01(color.a * 1.52f);
                else if (_isWizardBlizzard && it.emitterIdx >= 2 && it.emitterIdx <= 49)
                {
                    // Blizzard snow and hail alphas are boosted, then capped between 0.23 and 0.32
                    // depending on blend and on the wind emitters.
                    bool snowWindEm = (it.emitterIdx >= 26 && it.emitterIdx <= 29)
                                      || (it.emitterIdx >= 46 && it.emitterIdx <= 49);
                    if (!it.additive)
                        color.a = Mathf.Clamp(color.a * (hail ? 2.55f : 2.05f),
                            0f, hail ? 0.28f : 0.26f);
                    else if (snowWindEm)
                        color.a = Mathf.Clamp(color.a * (hail ? 0.85f : 0.62f),
                            0f, hail ? 0.24f : 0.23f);
                    else
                        color.a = Mathf.Clamp(color.a * (hail ? 2.15f : 1.55f),
                            0f, hail ? 0.32f : 0.3f);
                }
                else if (_isWizardBlizzard)
                {
                    if (it.emitterIdx == 52 || it.emitterIdx == 53)
                        color.a *= 0.9f;
                }
                // Harmony parts get alpha boosts with caps: core ×2.15 up to 0.86, pillars ×1.75
                // up to 0.92, and belt shells ×1.45 up to 0.95.
                if (harmonyCoreSphere)
                    color.a = Mathf.Min(0.86f, color.a * 2.15f);
                else if (_isHarmonyKeep && it.banClip != null && it.def.ybillboard)
                    color.a = Mathf.Min(0.92f, color.a * 1.75f);
                else if (harmonyBeltShell)
                    color.a = Mathf.Min(0.95f, color.a * 1.45f);
                else if (harmonyClusterPair)
                    color.a = Mathf.Clamp01(color.a * 1.15f);
                // Final alpha is multiplied by the density scale and the global fade, with harmony
                // edge discs at 62%.
                color.a *= it.alphaDensityScale * globalFade * (harmonyEdgeDisc ? 0.62f : 1f);

                if (_isWizardLifeControlLoop && it.banClip != null && !it.isLinkPipe)
                {
                    // Life-control pillars fade over 0.18 s after their clip ends.
                    float pillarDur = Mathf.Max(0.1f, it.banClip.duration);
                    if (localAge > pillarDur)
                        color.a *= Mathf.Clamp01(1f - (localAge - pillarDur) / 0.18f);
                }
                UpdateMaterialProps(it, color, localAge, u);
            }
        }

        /// <summary>Ribbon follows the .efp ban key list (e.g. proring-a orbit path).</summary>
        private void UpdateBanRibbon(RuntimeParticle it, float age, float u, float globalFade)
        {
            // Draws the part of the ban path between the tail and head positions (each 0–1 along
            // the clip). A path counts as closed when it has at least four keys and its ends lie
            // within 1.5 units; closed looping paths wrap the tail around. Each call rebuilds the
            // width curve and gradient for the special families.
            var keys = it.banClip.keys;
            int keyCount = keys.Length;
            float clipDur = Mathf.Max(0.25f, it.banClip.duration);
            // Segment life is def.life (0.5 when unset), clamped between 0.2 and 85% of the clip;
            // life 0.8 with a 1 s clip gives 0.8.
            float segLife = Mathf.Clamp(it.def.life > 0.05f ? it.def.life : 0.5f, 0.2f, clipDur * 0.85f);
            float headU, tailU;
            bool closedLoop = keyCount >= 4
                              && Vector3.Distance(new Vector3(keys[0].x, keys[0].y, keys[0].z),
                                  new Vector3(keys[keyCount - 1].x, keys[keyCount - 1].y, keys[keyCount - 1].z)) < 1.5f;
            float loopSpan = _isHarmonyKeep ? 0.985f : 0.62f;
            if (_isWizardLifeControlLoop)
            {
                // One clip traversal per cycle; tail trails the head on the keys.
                headU = Mathf.Clamp01(age / clipDur);
                // The head moves once along the clip over its duration, the tail follows segLife
                // behind, and both stop at 1.
                tailU = Mathf.Clamp01((age - segLife) / clipDur);
            }
            else if (_loop)
            {
                // Looping closed paths keep a fixed span behind the head (98.5% for harmony, 62%
                // otherwise). That span may go negative and wraps during sampling, while open
                // paths stop at 0. Example: head 0.3 on a harmony ring gives tail −0.685.
                headU = Mathf.Repeat(u, 1f);
                tailU = closedLoop
                    ? headU - loopSpan
                    : Mathf.Max(0f, headU - 0.62f);
            }
            else if (_isLightGwantongShot || _isWaterResurrection)
            {
                // Full clip traversal once: segment-by-segment scroll, then fade.
                headU = Mathf.Clamp01(age / clipDur);
                // Gwantong and resurrection traverse the clip once, with the tail segLife behind
                // the head.
                tailU = Mathf.Clamp01((age - segLife) / clipDur);
            }
            else
            {
                headU = u;
                tailU = Mathf.Max(0f, headU - 0.62f);
            }
            // Point count: 64 for harmony, otherwise the key count clamped to 10–28.
            int segs = _isHarmonyKeep ? 64 : Mathf.Clamp(keyCount, 10, 28);
            it.line.positionCount = segs;
            // spherePos also serves as a wobble amplitude for ribbon points.
            var glow = it.def.spherePos != null
                ? new Vector3(it.def.spherePos.x, it.def.spherePos.y, it.def.spherePos.z)
                : Vector3.zero;
            bool hasGlow = glow.sqrMagnitude > 0.01f;
            for (int seg = 0; seg < segs; seg++)
            {
                float tSeg = seg / (float)(segs - 1);
                float sampleU = _loop && closedLoop
                    ? Mathf.Repeat(Mathf.Lerp(tailU, headU, tSeg), 1f)
                    : Mathf.Lerp(tailU, headU, tSeg);
                SampleBanNormalized(it.banClip, sampleU, out var pos, out var rot);
                if (hasGlow)
                {
                    // The wobble angle differs per emitter (90° apart) and advances 14 rad across
                    // the clip.
                    float ang = it.emitterIdx * 1.5707963f + sampleU * 14f;
                    pos += new Vector3(
                        glow.x * 0.65f * Mathf.Cos(ang),
                        glow.y * 0.35f * Mathf.Sin(ang * 1.3f + it.emitterIdx),
                        glow.z * 0.65f * Mathf.Sin(ang));
                }
                if (_isHarmonyKeep)
                {
                    // Harmony ribbons are flattened onto the same 60 × radiusMult ring as the
                    // particles and follow the terrain plus 0.85.
                    float banXZ = Mathf.Sqrt(pos.x * pos.x + pos.z * pos.z);
                    if (banXZ > 1f)
                    {
                        float baseR = 60f * _radiusMult;
                        pos.x = pos.x / banXZ * baseR;
                        pos.z = pos.z / banXZ * baseR;
                    }
                    else
                        pos *= _radiusMult;
                    var segPos = it.basePos + pos;
                    float harmonyGround = RensarenWorldManager.SampleTerrainY(
                                      transform.TransformPoint(segPos), transform.position.y, false) - transform.position.y;
                    segPos.y += harmonyGround + 0.85f;
                    it.line.SetPosition(seg, segPos);
                }
                else if (_isItemRareEfp)
                    it.line.SetPosition(seg, it.basePos + it.baseRot * (pos * _radiusMult));
                else
                    it.line.SetPosition(seg, it.basePos + it.baseRot * pos);
            }

            // Harmony ribbon: a gold-to-lance gradient with an alpha peak of 0.55–0.88 and a taper
            // 2.4–6.8 wide; the global fade goes through the material color.
            if (_isHarmonyKeep)
            {
                var gold = SampleColor(it.def.colorKeys, 0.5f, it.fallbackTint, it.maxColorAlpha);
                var lance = Color.Lerp(gold, new Color(1f, 0.84f, 0.36f, 1f), 0.42f);
                float peakA = Mathf.Clamp(Mathf.Max(gold.a * 1.45f, 0.6f), 0.55f, 0.88f);
                var taper = new AnimationCurve(
                    new Keyframe(0f, 2.4f),
                    new Keyframe(0.2f, 6.2f),
                    new Keyframe(0.8f, 6.8f),
                    new Keyframe(1f, 2.6f));
                it.line.widthCurve = taper;
                it.line.widthMultiplier = _scaleMult;
                var lg = new Gradient();
                lg.SetKeys(
                    new[]
                    {
                        new GradientColorKey(gold, 0f),
                        new GradientColorKey(lance, 0.55f),
                        new GradientColorKey(Color.Lerp(lance, Color.white, 0.25f), 0.86f),
                        new GradientColorKey(gold, 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(peakA * 0.35f, 0f),
                        new GradientAlphaKey(peakA * 0.9f, 0.24f),
                        new GradientAlphaKey(peakA, 0.82f),
                        new GradientAlphaKey(peakA * 0.4f, 1f)
                    });
                it.line.colorGradient = lg;
                UpdateMaterialProps(it, new Color(1f, 1f, 1f, globalFade), age, u);
                return;
            }

            if (_isLightGwantongShot || _isWaterResurrection || _isWizardLifeControlLoop)
            {
                // Zones: bright head / long mid scroll / fading tail.
                float uBirth = Mathf.Clamp01((age - headU * clipDur) / segLife);
                // The zone ages measure how long ago the head, a point 55% along, and the tail
                // passed, each normalized by segLife; they pick widths and colors from the scale
                // and color keys.
                float uNear = Mathf.Clamp01((age - Mathf.Lerp(tailU, headU, 0.55f) * clipDur) / segLife);
                float uTail = Mathf.Clamp01((age - tailU * clipDur) / segLife);
                // Width scale: 3.8 for resurrection, 1.65 for life control, and 1.15 for gwantong.
                float spanW = _isWaterResurrection ? 3.8f
                    : _isWizardLifeControlLoop ? 1.65f : 1.15f;
                float wTail = Mathf.Clamp(SampleScale(it.def.scaleKeys, Mathf.Max(0.07f, uBirth)).x * _scaleMult * spanW, _isWaterResurrection ? 0.55f : 0.25f, 3.6f);
                float wMid = Mathf.Clamp(SampleScale(it.def.scaleKeys, Mathf.Max(0.3f, uNear)).x * _scaleMult * spanW, _isWaterResurrection ? 0.35f : 0.2f, 3.2f);
                float wHead = Mathf.Clamp(SampleScale(it.def.scaleKeys, Mathf.Max(0.85f, uTail)).x * _scaleMult * spanW, 0.06f, 1.4f);
                var widthCurve = new AnimationCurve(
                    new Keyframe(0f, wHead),
                    new Keyframe(0.55f, wMid),
                    new Keyframe(0.92f, wTail),
                    new Keyframe(1f, wTail * 0.72f));
                it.line.widthCurve = widthCurve;
                it.line.widthMultiplier = 1f;
                var lanceTail = SampleColor(it.def.colorKeys, Mathf.Clamp(uTail, 0.75f, 0.98f),
                    it.fallbackTint, it.maxColorAlpha);
                var lanceMid = SampleColor(it.def.colorKeys, Mathf.Clamp(uNear, 0.32f, 0.68f),
                    it.fallbackTint, it.maxColorAlpha);
                var lanceHead = SampleColor(it.def.colorKeys, Mathf.Clamp(uBirth, 0.05f, 0.28f),
                    it.fallbackTint, it.maxColorAlpha);
                var sg = new Gradient();
                sg.SetKeys(
                    new[]
                    {
                        new GradientColorKey(lanceTail, 0f),
                        new GradientColorKey(lanceMid, 0.5f),
                        new GradientColorKey(lanceHead, 0.94f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(lanceTail.a * 0.25f, 0f),
                        new GradientAlphaKey(lanceMid.a, 0.45f),
                        new GradientAlphaKey(lanceHead.a, 0.95f),
                        new GradientAlphaKey(0f, 1f)
                    });
                it.line.colorGradient = sg;
                // After the clip ends, the ribbon fades over segLife. Example: clip 1, segLife 0.5
                // and age 1.25 give 0.5.
                float fade = Mathf.Clamp01(1f - Mathf.Max(0f, age - clipDur) / Mathf.Max(0.15f, segLife));
                UpdateMaterialProps(it, new Color(1f, 1f, 1f, globalFade * fade), age, u);
                return;
            }

            if (_isItemRareEfp)
            {
                var gTip = SampleColor(it.def.colorKeys, 0.22f, it.fallbackTint,
                    Mathf.Max(0.75f, it.maxColorAlpha));
                var gMid = SampleColor(it.def.colorKeys, 0.45f, it.fallbackTint,
                    Mathf.Max(0.55f, it.maxColorAlpha));
                var gBase = SampleColor(it.def.colorKeys, 0.78f, it.fallbackTint, 0.28f);
                // Open item rare paths fade in over the first 14% and out over the last 12% of the
                // head's travel; closed paths stay at full strength.
                float trailFade = closedLoop ? 1f
                    : Mathf.Clamp01(headU / 0.14f) * Mathf.Clamp01((1f - headU) / 0.12f);
                float peakA = Mathf.Clamp(Mathf.Max(gTip.a * 1.65f, 0.78f), 0.74f, 1f) * trailFade;
                float callWidth = Mathf.Max(0.32f, SampleScale(it.def.scaleKeys, 0.45f).x);
                // Width follows the object's world scale on X, clamped to 0.65–2.8, so the ribbon
                // scales with what it is drawn on.
                float wearScale = Mathf.Clamp(base.transform.lossyScale.x, 0.65f, 2.8f);
                float halfW = Mathf.Clamp(callWidth * wearScale * (_isItemRareShield ? 1.15f : 1.38f), 0.36f, 1.85f);
                var widthCurve = new AnimationCurve(
                    new Keyframe(0f, halfW * 0.06f),
                    new Keyframe(0.35f, halfW * 0.54f),
                    new Keyframe(0.84f, halfW),
                    new Keyframe(1f, halfW * 0.42f));
                it.line.widthCurve = widthCurve;
                it.line.widthMultiplier = 1f;
                var bg = new Gradient();
                bg.SetKeys(
                    new[]
                    {
                        new GradientColorKey(gBase, 0f),
                        new GradientColorKey(gMid, 0.45f),
                        new GradientColorKey(Color.Lerp(gTip, Color.white, 0.32f), 0.88f),
                        new GradientColorKey(Color.white, 1f)
                    },
                    new[]
                    {
                        new GradientAlphaKey(0f, 0f),
                        new GradientAlphaKey(peakA * 0.56f, 0.38f),
                        new GradientAlphaKey(peakA, 0.86f),
                        new GradientAlphaKey(peakA * 0.32f, 1f)
                    });
                it.line.colorGradient = bg;
                UpdateMaterialProps(it, new Color(1f, 1f, 1f, globalFade), age, u);
                return;
            }

            // Widen / fade ban ribbons (books, ganggi segments): width and alpha track the .efp keys.
            var wScale = SampleScale(it.def.scaleKeys, u) * _scaleMult;
            // Plain ban ribbon width is scale.x × 1.15 (1.05 when scale.x is below 0.1), clamped
            // to 0.65–3.2, narrowing to a quarter at the start; scale.x 2 gives 2.3.
            float w = Mathf.Clamp(wScale.x > 0.1f ? wScale.x * 1.15f : 1.05f, 0.65f, 3.2f);
            it.line.startWidth = w * 0.25f;
            it.line.endWidth = w;
            var c = SampleColor(it.def.colorKeys, u, it.fallbackTint, it.maxColorAlpha);
            c.a *= globalFade;
            UpdateMaterialProps(it, c, age, u);
        }

        private static void UpdateMaterialProps(RuntimeParticle it, Color c, float age, float u)
        {
            // Pushes color and UV animation to the item's material. Solid rocks are skipped so
            // their material keeps its own look. Both _BaseColor and _Color are set when present,
            // and the charred core copy gets white at 1.15 times the alpha.
            if (it.mat == null || it.isSolidRock) return;
            if (it.mat.HasProperty("_BaseColor")) it.mat.SetColor("_BaseColor", c);
            if (it.mat.HasProperty("_Color")) it.mat.SetColor("_Color", c);
            if (it.coreMat != null)
            {
                var core = new Color(1f, 1f, 1f, Mathf.Clamp01(c.a * 1.15f));
                if (it.coreMat.HasProperty("_BaseColor")) it.coreMat.SetColor("_BaseColor", core);
                if (it.coreMat.HasProperty("_Color")) it.coreMat.SetColor("_Color", core);
            }
            if ((it.def.uvCols > 1 || it.def.uvRows > 1) && it.mat.HasProperty("_BaseMap"))
            {
                int cols = Mathf.Max(1, it.def.uvCols);
                int rows = Mathf.Max(1, it.def.uvRows);
                int total = cols * rows;
                var fps = it.def.uvFps > 0.05f ? it.def.uvFps : 15f;
                // Atlas frame: 3×3 sheets at 22 fps or more play once across the life, and others
                // loop at their fps (15 by default). Cell rows count from the top. Example: a 4×2
                // sheet at age 0.5 and 15 fps shows frame 7, column 3, row 1, offset (0.75, 0).
                int aliveIdx = (cols == 3 && rows == 3 && fps >= 22f)
                    ? Mathf.Clamp(Mathf.FloorToInt(u * total), 0, total - 1)
                    : (Mathf.FloorToInt(age * fps) % total);
                int col = aliveIdx % cols;
                int row = aliveIdx / cols;
                it.mat.SetTextureScale("_BaseMap", new Vector2(1f / cols, 1f / rows));
                it.mat.SetTextureOffset("_BaseMap", new Vector2(col / (float)cols, 1f - ((row + 1f) / rows)));
            }
            else if (it.def.uvSlide && it.mat.HasProperty("_BaseMap"))
            {
                // UV slide scrolls the texture 1.4 per second along V.
                it.mat.SetTextureScale("_BaseMap", Vector2.one);
                it.mat.SetTextureOffset("_BaseMap", new Vector2(0f, -age * 1.4f));
            }
        }

        private static void SampleBanNormalized(RensarenEfpBanClip clip, float uNorm, out Vector3 pos, out Quaternion rot)
        {
            // Samples a ban clip at a normalized time. Keys are taken in ascending t, and position
            // lerps while rotation slerps between the pair around u. Outside the key range, the
            // first or last pair is clamped. Example: keys at t 0, 0.5 and 1 with u 0.75 give the
            // midpoint of the second pair.
            var keys = clip.keys;
            if (keys == null || keys.Length == 0)
            {
                pos = Vector3.zero;
                rot = Quaternion.identity;
                return;
            }
            if (keys.Length == 1)
            {
                pos = new Vector3(keys[0].x, keys[0].y, keys[0].z);
                rot = new Quaternion(keys[0].qx, keys[0].qy, keys[0].qz, keys[0].qw);
                return;
            }
            float u = Mathf.Clamp01(uNorm);
            for (int i = 0; i < keys.Length - 1; i++)
            {
                if (u <= keys[i + 1].t || i == keys.Length - 2)
                {
                    float span = Mathf.Max(0.0001f, keys[i + 1].t - keys[i].t);
                    float local = Mathf.Clamp01((u - keys[i].t) / span);
                    pos = Vector3.Lerp(new Vector3(keys[i].x, keys[i].y, keys[i].z),
                        new Vector3(keys[i + 1].x, keys[i + 1].y, keys[i + 1].z), local);
                    rot = Quaternion.Slerp(new Quaternion(keys[i].qx, keys[i].qy, keys[i].qz, keys[i].qw),
                        new Quaternion(keys[i + 1].qx, keys[i + 1].qy, keys[i + 1].qz, keys[i + 1].qw), local);
                    return;
                }
            }
            var last = keys[keys.Length - 1];
            pos = new Vector3(last.x, last.y, last.z);
            rot = new Quaternion(last.qx, last.qy, last.qz, last.qw);
        }

        private static Vector3 DeterministicScatter(int emitterIdx, int cloneIdx)
        {
            // A unit direction per emitter and clone with no randomness: the angle steps 137.5°
            // per clone, and height takes one of 13 levels between −0.65 and 0.65. Example:
            // emitter 0, clone 1 gives 29 % 13 = 3, so y is −0.325.
            float a = (emitterIdx * 73.13f + cloneIdx * 137.5f) * Mathf.Deg2Rad;
            float y = -0.65f + ((emitterIdx * 17 + cloneIdx * 29) % 13) / 12f * 1.3f;
            float xz = Mathf.Sqrt(Mathf.Max(0.1f, 1f - y * y));
            return new Vector3(Mathf.Cos(a) * xz, y, Mathf.Sin(a) * xz).normalized;
        }

        private static Vector3 SampleScale(RensarenEfpScaleKey[] keys, float u)
        {
            // Scale at a normalized age, interpolated the same way as ban keys; no keys give 1.
            if (keys == null || keys.Length == 0)
                return Vector3.one;
            if (keys.Length == 1)
                return new Vector3(keys[0].x, keys[0].y, keys[0].z);
            for (int i = 0; i < keys.Length - 1; i++)
            {
                if (u <= keys[i + 1].t || i == keys.Length - 2)
                {
                    float span = Mathf.Max(0.001f, keys[i + 1].t - keys[i].t);
                    float local = Mathf.Clamp01((u - keys[i].t) / span);
                    return Vector3.Lerp(new Vector3(keys[i].x, keys[i].y, keys[i].z),
                        new Vector3(keys[i + 1].x, keys[i + 1].y, keys[i + 1].z), local);
                }
            }
            var last = keys[keys.Length - 1];
            return new Vector3(last.x, last.y, last.z);
        }

        private static Color SampleColor(RensarenEfpColorKey[] keys, float u, Color fallback,
            float minPeakAlpha = 0.65f, bool allowLowAlphaFloor = true)
        {
            // Color at a normalized age. Without keys it returns the fallback color with alpha
            // falling from minPeakAlpha to 15% of it, so 0.65 at u 1 gives about 0.1. A single key
            // is returned as is. When allowed, a near-zero alpha in mid-life (0.1–0.85) is lifted
            // to 0.45 for an emitter whose peak is at least 0.6.
            if (keys == null || keys.Length == 0)
                return new Color(fallback.r, fallback.g, fallback.b, minPeakAlpha * (1f - u * 0.85f));
            var a = new Color(keys[0].r, keys[0].g, keys[0].b, keys[0].a);
            for (int i = 0; i < keys.Length - 1; i++)
            {
                if (u <= keys[i + 1].t || i == keys.Length - 2)
                {
                    float span = Mathf.Max(0.001f, keys[i + 1].t - keys[i].t);
                    float local = Mathf.Clamp01((u - keys[i].t) / span);
                    a = Color.Lerp(new Color(keys[i].r, keys[i].g, keys[i].b, keys[i].a),
                        new Color(keys[i + 1].r, keys[i + 1].g, keys[i + 1].b, keys[i + 1].a), local);
                    break;
                }
            }
            if (allowLowAlphaFloor && a.a < 0.01f && minPeakAlpha >= 0.6f && u > 0.1f && u < 0.85f)
                a.a = 0.45f;
            return a;
        }

        /// <summary>
        /// Per-item state. It is a class, so UpdateVisuals can update the cycle index and birth
        /// pose in place.
        /// </summary>
        private class RuntimeParticle
        {
            public RensarenEfpEmitterDef def;
            public RensarenEfpBanClip banClip;
            public GameObject go;
            public Material mat;
            public Material coreMat;
            public LineRenderer line;
            public TrailRenderer trail;
            public Color fallbackTint;
            /// <summary>
            /// Local spawn offset where ballistic motion starts.
            /// </summary>
            public Vector3 basePos;
            public Quaternion baseRot;
            public Vector3 vel;
            public Vector3 accel;
            /// <summary>
            /// Share of the cycle, or wobble phase; 0 to 1 for clones.
            /// </summary>
            public float phaseNorm;
            /// <summary>
            /// Start time in graph seconds for non-cycling items.
            /// </summary>
            public float spawnDelay;
            /// <summary>
            /// Visible life; normalized age is age divided by this.
            /// </summary>
            public float partLife;
            /// <summary>
            /// Cycle length for looping items, floored at 0.25 s where it is used.
            /// </summary>
            public float cycleSpan;
            public float randScale = 1f;
            /// <summary>
            /// Alpha multiplier that dims dense additive stacks.
            /// </summary>
            public float alphaDensityScale = 1f;
            public float maxColorAlpha = 1f;
            public float spinAngleOffset;
            /// <summary>
            /// A quad or plate, drawn as a billboard unless it is explicitly rotated.
            /// </summary>
            public bool isPlate;
            public bool hasExplicitRot;
            public bool additive;
            public bool isLinkPipe;
            public bool isHwanRisingFlame;
            /// <summary>
            /// Placed from the world birth pose instead of following the graph.
            /// </summary>
            public bool worldSpaceEmit;
            public bool oneShotDetach;
            public bool isEarthRadialRing;
            public bool isLightShockRadialSpoke;
            public float earthRadialAngleRad;
            public float earthRadialRadius;
            public bool isEarthQuakeRock;
            public bool isEarthCastRock;
            public bool isSolidRock;
            public Vector3 banChildOffset;
            public int emitterIdx;
            /// <summary>
            /// Index of the rotated copy (strip) or of the flame body.
            /// </summary>
            public int symCopyIdx;
            public Vector3 birthWorldPos;
            /// <summary>
            /// Last cycle whose birth pose was captured; −9999 means none yet.
            /// </summary>
            public int lastCycleIdx = -9999;
            public Quaternion birthWorldRot = Quaternion.identity;
        }
    }
}

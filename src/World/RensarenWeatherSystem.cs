/*
 * Runs a per-city weather state machine for one singleton component and drives the scene lighting
 * that goes with it. A JSON catalog, read once in Awake, supplies environment profiles and
 * per-climate weather chances. A hash roll over the city and a 240-second time window picks a
 * target weather. Update fades the current intensity to zero, switches to the target, then ramps
 * the intensity back up. Each intensity change feeds ApplyParticleStates, which starts, stops and
 * rescales six world-space particle systems. ApplyEnvironmentLighting blends sun, ambient, fog,
 * skybox and camera colors from time-of-day profile slots plus a weather tint.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Outer;

namespace RENSAREN.World
{
    public class RensarenWeatherSystem : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake or EnsureInstance and cleared in OnDestroy, so callers elsewhere must
        /// null-check it.
        /// </summary>
        public static RensarenWeatherSystem Instance { get; private set; }
        /// <summary>
        /// When false, the weather is forced to Clear, Update skips the timers and fades, and the
        /// HUD badge shows the disabled label.
        /// </summary>
        public bool WeatherEnabled { get; private set; } = true;
        /// <summary>
        /// CurrentWeather is what is shown, while _targetWeather is where the state machine is
        /// heading. They differ only during a fade-out, and Update copies the target over once the
        /// intensity drops to 0.02 or below.
        /// </summary>
        public RensarenWeatherKind CurrentWeather { get; private set; } = RensarenWeatherKind.Clear;
        /// <summary>
        /// Ranges from 0 to 1. It scales both the particle emission rates and how strongly the
        /// weather tints are blended into the lighting; 0.92 is used right after an immediate roll.
        /// </summary>
        public float WeatherIntensity { get; private set; } = 0f;
        /// <summary>
        /// Read by ApplyEnvironmentLighting only after clamping to 0.55–1.95, so values outside
        /// that range have no further effect.
        /// </summary>
        public float BrightnessMultiplier { get; set; } = 1.0f;

        /// <summary>
        /// Set before parsing starts, so a missing asset or a failed parse is never retried during
        /// this instance's life.
        /// </summary>
        private bool _catalogLoaded = false;
        /// <summary>
        /// Keyed by profile id. A later entry in the catalog with the same id replaces an earlier
        /// one.
        /// </summary>
        private readonly Dictionary<int, RensarenEnvProfileDef> _profilesById = new Dictionary<int, RensarenEnvProfileDef>();
        /// <summary>
        /// Keyed by the catalog's cityId field, which is matched against ResolveClimateKey's result
        /// rather than against the raw city id.
        /// </summary>
        private readonly Dictionary<int, RensarenCityClimateDef> _cityClimates = new Dictionary<int, RensarenCityClimateDef>();

        /// <summary>
        /// Starts at 1. A first OnEnterCityOrZone(1, ...) therefore does not count as a city change
        /// and does not trigger a roll.
        /// </summary>
        private int _currentCityId = 1;
        private bool _isInField = false;

        // State Machine variables
        private float _weatherSwitchTimer = 95f;
        /// <summary>
        /// The first reroll happens 95 seconds after the world becomes active. After each roll, the
        /// wait is reset to a random 120–220 seconds.
        /// </summary>
        private RensarenWeatherKind _targetWeather = RensarenWeatherKind.Clear;

        // Storm parameters
        private float _thunderTimer = 8f;
        /// <summary>
        /// Peaks at 0.85 when a bolt fires and decays at 4.5 per second, so a flash lasts about
        /// 0.19 s. It brightens the sun color, the sun intensity and the sky exposure only while
        /// the weather is Storm.
        /// </summary>
        private float _thunderFlash = 0f;

        // Cached base colors
        private Color _baseSunCol = new Color(1.0f, 0.96f, 0.88f, 1f);
        /// <summary>
        /// These start as fixed defaults and are overwritten only when a matching profile with
        /// slots exists. Without one, lighting keeps the last sampled colors.
        /// </summary>
        private Color _baseAmbCol = new Color(0.64f, 0.66f, 0.70f, 1f);
        private Color _baseFogCol = new Color(0.64f, 0.76f, 0.84f, 1f);
        private Color _baseSkyTopCol = new Color(0.38f, 0.60f, 0.85f, 1f);
        private Color _baseSkyHorCol = new Color(0.66f, 0.78f, 0.86f, 1f);

        /// <summary>
        /// Child anchor that Update moves to the player each frame. The particle systems simulate
        /// in world space, so particles already emitted stay where they spawned.
        /// </summary>
        private Transform _vfxHost;
        private ParticleSystem _rainPs;
        private ParticleSystem _rainSplashPs;
        private ParticleSystem _snowPs;
        private ParticleSystem _sandPs;
        private ParticleSystem _sandMistPs;
        private ParticleSystem _cloudPs;
        /// <summary>
        /// Every material made by MakeWeatherMat is kept here, so OnDestroy can destroy it
        /// explicitly.
        /// </summary>
        private readonly List<Material> _weatherMats = new List<Material>();
        /// <summary>
        /// Seconds since the last lighting refresh. Update refreshes once this reaches 0.2 s, or
        /// every frame while a flash or fade is running.
        /// </summary>
        private float _envLightAccum;

        /// <summary>
        /// Returns the existing instance or creates a new scene-persistent GameObject for it.
        /// AddComponent runs Awake synchronously, so the catalog and the particle systems exist
        /// before this returns.
        /// </summary>
        public static RensarenWeatherSystem EnsureInstance()
        {
            if (Instance != null) return Instance;
            GameObject go = new GameObject("RensarenWeatherSystem_PK2");
            UnityEngine.Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<RensarenWeatherSystem>();
            return Instance;
        }

        /// <summary>
        /// A second copy destroys its own GameObject and returns early. That keeps the first
        /// instance's particle systems and materials the only ones ever built.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            Instance = this;
            LoadCatalog();
            BuildWeatherParticleSystems();
        }

        /// <summary>
        /// Runs for the discarded duplicate too. Its material list is empty, and the Instance check
        /// stops it from clearing the live singleton.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < _weatherMats.Count; i++)
            {
                if (_weatherMats[i] != null) UnityEngine.Object.Destroy(_weatherMats[i]);
            }
            _weatherMats.Clear();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// A missing or empty asset leaves both dictionaries empty. In that case every roll yields
        /// Clear and lighting falls back to the cached default colors.
        /// </summary>
        private void LoadCatalog()
        {
            if (_catalogLoaded) return;
            _catalogLoaded = true;

            TextAsset asset = Resources.Load<TextAsset>("RENSAREN/Data/weather_environment_pk2");
            if (asset == null || string.IsNullOrEmpty(asset.text))
            {
                return;
            }

            try
            {
                // JsonUtility ignores fields it cannot map. A malformed document throws, and the
                // catch below turns that into a warning while keeping whatever was already added.
                RensarenWeatherEnvironmentCatalog root = JsonUtility.FromJson<RensarenWeatherEnvironmentCatalog>(asset.text);
                if (root != null)
                {
                    if (root.profiles != null)
                    {
                        foreach (RensarenEnvProfileDef p in root.profiles)
                        {
                            if (p != null) _profilesById[p.id] = p;
                        }
                    }
                    if (root.cities != null)
                    {
                        foreach (RensarenCityClimateDef c in root.cities)
                        {
                            if (c != null) _cityClimates[c.cityId] = c;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[RensarenWeatherSystem] Failed parsing weather_environment_pk2.json: {e.Message}");
            }
        }

        /// <summary>
        /// Disabling clears live particles at once and snaps the weather to Clear. Enabling rolls
        /// without the immediate flag, so CurrentWeather stays as it was and Update fades toward
        /// the new target. Either way, lighting blends gradually rather than snapping.
        /// </summary>
        public void SetWeatherEnabled(bool enabled)
        {
            WeatherEnabled = enabled;
            if (!enabled)
            {
                _targetWeather = RensarenWeatherKind.Clear;
                CurrentWeather = RensarenWeatherKind.Clear;
                WeatherIntensity = 0f;
                ApplyParticleStates(clearOld: true);
            }
            else
            {
                RollWeatherForCity(_currentCityId, false);
            }
            ApplyEnvironmentLighting(false);
            RensarenWorldManager.Instance?.Hud?.RefreshBottomBarTelemetry();
        }

        /// <summary>
        /// A change between field and town within the same city only swaps the environment profile.
        /// Lighting is applied with immediate=true, so colors snap instead of blending. A city
        /// change also rolls the weather immediately, skipping the fade.
        /// </summary>
        public void OnEnterCityOrZone(int cityId, bool inField)
        {
            bool cityChanged = (cityId != _currentCityId);
            _currentCityId = cityId;
            _isInField = inField;

            if (cityChanged)
            {
                RollWeatherForCity(cityId, true);
            }
            ApplyEnvironmentLighting(true);
        }

        /// <summary>
        /// Steps the target through enum values 0 to 5 and wraps after 5. It shows the new weather
        /// at full intensity and clears old particles. It also holds the weather for 180 seconds
        /// before the next automatic roll can replace it.
        /// </summary>
        public void CycleWeatherForTest()
        {
            int nextVal = (int)_targetWeather + 1;
            if (nextVal >= 6) nextVal = 0;
            _targetWeather = (RensarenWeatherKind)nextVal;
            CurrentWeather = _targetWeather;
            WeatherIntensity = _targetWeather == RensarenWeatherKind.Clear ? 0f : 1.0f;
            _weatherSwitchTimer = 180f;
            ApplyParticleStates(clearOld: true);
            ApplyEnvironmentLighting(false);
            RensarenWorldManager.Instance?.Hud?.RefreshBottomBarTelemetry();
        }

        /// <summary>
        /// Maps city ids to the climate keys used in _cityClimates. Any id not listed falls back to
        /// key 1.
        /// </summary>
        private int ResolveClimateKey(int cityId)
        {
            switch (cityId)
            {
                case 1: case 60: return 1;
                case 2: case 30: case 65: case 75: return 2;
                case 5: case 35: case 45: case 70: return 3;
                case 20: case 55: return 4;
                case 25: return 5;
                case 40: case 50: return 6;
                default: return 1;
            }
        }

        /// <summary>
        /// Chooses _targetWeather from the climate's chances and resets the switch timer. Only when
        /// immediate is true does it also update CurrentWeather and the particles; otherwise Update
        /// performs the fade.
        /// </summary>
        private void RollWeatherForCity(int cityId, bool immediate)
        {
            if (!WeatherEnabled)
            {
                _targetWeather = RensarenWeatherKind.Clear;
                CurrentWeather = RensarenWeatherKind.Clear;
                WeatherIntensity = 0f;
                // clearOld=false stops emission but lets particles already in the air finish their
                // lifetime.
                ApplyParticleStates(clearOld: false);
                return;
            }

            int climateKey = ResolveClimateKey(cityId);
            if (!_cityClimates.TryGetValue(climateKey, out RensarenCityClimateDef climate))
            {
                // With no climate entry, the result is Clear, but the timer below is still reset.
                _targetWeather = RensarenWeatherKind.Clear;
            }
            else
            {
                // Divides Unix seconds by 240, so every call for the same cityId within one
                // 4-minute window produces the same roll.
                int timeBucket = (int)(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 240);
                // The seed mixes the raw cityId rather than the climate key. Cities that share a
                // climate can therefore roll different weather in the same window.
                uint seed = unchecked((uint)((uint)cityId * 2654435761u ^ (uint)timeBucket * 2246822519u));
                uint h = (seed ^ (seed >> 13)) * 3266489917u;
                // Keeps the low 16 bits and divides by 65535, giving a roll from 0 to 1 inclusive.
                float roll = ((h ^ (h >> 16)) & 65535u) / 65535.0f;

                // The thresholds are cumulative. For example, with rainChance 0.2, snowChance 0.1,
                // sandChance 0 and cloudChance 0.3, a roll below 0.07 is Storm, below 0.2 is Rain,
                // below 0.3 is Snow, below 0.6 is Cloudy, and anything else is Clear. Storm takes
                // its share out of the rain chance rather than adding to it.
                float p = climate.rainChance;
                if (roll < p * 0.35f) { _targetWeather = RensarenWeatherKind.Storm; }
                else if (roll < p) { _targetWeather = RensarenWeatherKind.Rain; }
                else if (roll < (p += climate.snowChance)) { _targetWeather = RensarenWeatherKind.Snow; }
                else if (roll < (p += climate.sandChance)) { _targetWeather = RensarenWeatherKind.Sandstorm; }
                else if (roll < (p += climate.cloudChance)) { _targetWeather = RensarenWeatherKind.Cloudy; }
                else { _targetWeather = RensarenWeatherKind.Clear; }
            }

            _weatherSwitchTimer = UnityEngine.Random.Range(120f, 220f);

            if (immediate)
            {
                CurrentWeather = _targetWeather;
                // An immediate roll starts at 0.92 rather than 1, and Update's ramp takes it the
                // rest of the way.
                WeatherIntensity = _targetWeather == RensarenWeatherKind.Clear ? 0f : 0.92f;
                ApplyParticleStates(clearOld: true);
            }
        }

        /// <summary>
        /// The additive flag selects the blend mode and also passes 1.12 instead of 1 as the fourth
        /// argument. The render queue of 3120 sorts these after the default transparent queue of
        /// 3000.
        /// </summary>
        private Material MakeWeatherMat(string resPath, bool additive, Color tint)
        {
            Texture2D tex = Resources.Load<Texture2D>(resPath);
            Material m = RensarenEfpRuntime.MakeEfpMaterial(tex, tint, additive, additive ? 1.12f : 1f, 1f);
            m.renderQueue = 3120;
            _weatherMats.Add(m);
            return m;
        }

        /// <summary>
        /// The anchor must exist before any CreateWeatherPs call, because each system is parented
        /// to _vfxHost. The closing ApplyParticleStates then stops everything unless the world is
        /// already active.
        /// </summary>
        private void BuildWeatherParticleSystems()
        {
            GameObject hostGo = new GameObject("WeatherVfxAnchor");
            hostGo.transform.SetParent(transform, false);
            _vfxHost = hostGo.transform;

            // Rain is emitted from a thin box 128 units above the anchor and falls at about 195
            // units per second. Stretch rendering uses the 0.011 velocity scale so drops appear as
            // streaks.
            _rainPs = CreateWeatherPs("PK2_Rain", MakeWeatherMat("RENSAREN/Weather/rain1", true, new Color(0.80f, 0.90f, 1.00f, 0.36f)),
                420, 130f, 0.92f, 0.56f, new Vector3(240f, 18f, 240f), new Vector3(0f, 128f, 0f), new Vector3(10f, -195f, 5f), true, 9.2f, 0.011f);

            // Splashes have zero velocity, so the velocity module stays disabled. They lie flat
            // just above the anchor as horizontal billboards.
            _rainSplashPs = CreateWeatherPs("PK2_RainSplash", MakeWeatherMat("RENSAREN/Weather/rain2", true, new Color(0.76f, 0.88f, 1.00f, 0.30f)),
                80, 24f, 0.46f, 3.2f, new Vector3(165f, 0.4f, 165f), new Vector3(0f, 0.35f, 0f), Vector3.zero, false, 1f, horizontalGround: true);
            ParticleSystem.SizeOverLifetimeModule splashSol = _rainSplashPs.sizeOverLifetime;
            splashSol.enabled = true;
            // Each splash grows from 22% to full size over its lifetime.
            splashSol.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.22f, 1f, 1f));

            _snowPs = CreateWeatherPs("PK2_Snow", MakeWeatherMat("RENSAREN/Weather/snow1", true, new Color(0.95f, 0.98f, 1.00f, 0.72f)),
                300, 72f, 4.5f, 1.48f, new Vector3(250f, 22f, 250f), new Vector3(0f, 110f, 0f), new Vector3(8f, -19f, 4f), false, 1f);
            // Noise on snow adds drift on top of the slow fall of about 19 units per second.
            var snowNoise = _snowPs.noise;
            snowNoise.enabled = true;
            snowNoise.strength = 5.2f;
            snowNoise.frequency = 0.30f;
            snowNoise.scrollSpeed = 0.24f;

            // Sand reuses the snow2 texture with a sand tint. The box is offset 40 units to one
            // side so that the mostly sideways velocity carries grains across the player.
            _sandPs = CreateWeatherPs("PK2_SandGrains", MakeWeatherMat("RENSAREN/Weather/snow2", true, new Color(0.96f, 0.82f, 0.56f, 0.26f)),
                180, 45f, 3.1f, 0.44f, new Vector3(260f, 52f, 260f), new Vector3(-40f, 26f, 0f), new Vector3(26f, -3.5f, 8f), false, 1f);
            var sandNoise = _sandPs.noise;
            sandNoise.enabled = true;
            sandNoise.strength = 4.2f;
            sandNoise.frequency = 0.28f;
            sandNoise.scrollSpeed = 0.32f;

            // The mist is a few large, very faint alpha-blended sprites, with a tint alpha of
            // 0.032. The slow random spin below keeps them from looking static.
            _sandMistPs = CreateWeatherPs("PK2_SandMist", MakeWeatherMat("RENSAREN/Weather/smog", false, new Color(0.94f, 0.82f, 0.58f, 0.032f)),
                24, 3.5f, 5.5f, 36f, new Vector3(320f, 26f, 320f), new Vector3(-60f, 24f, 0f), new Vector3(18f, 0.3f, 5f), false, 1f);
            var mistRot = _sandMistPs.rotationOverLifetime;
            mistRot.enabled = true;
            mistRot.z = new ParticleSystem.MinMaxCurve(-0.18f, 0.18f);

            // Clouds come from a wide box 215 units up and drift sideways with no vertical speed.
            _cloudPs = CreateWeatherPs("PK2_Clouds", MakeWeatherMat("RENSAREN/Weather/cloud1", false, new Color(0.92f, 0.94f, 0.98f, 0.09f)),
                20, 2.8f, 11.0f, 95f, new Vector3(560f, 24f, 560f), new Vector3(-90f, 215f, 0f), new Vector3(16f, 0f, 5f), false, 1f);

            ApplyParticleStates(clearOld: true);
        }

        /// <summary>
        /// Every value passed in is a midpoint that gets randomized. For rain, a lifetime of 0.92
        /// becomes 0.72–1.06 s and a y velocity of -195 becomes -171.6 to -218.4.
        /// </summary>
        private ParticleSystem CreateWeatherPs(string name, Material mat, int maxParticles, float rate, float lifetime, float startSize, Vector3 boxSize, Vector3 localOffset, Vector3 velocity, bool stretched, float lengthScale, float velocityScale = 0.015f, bool horizontalGround = false)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_vfxHost, false);
            go.transform.localPosition = localOffset;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before configuration, so nothing emits until
            // SetPsState calls Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = maxParticles;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.78f, lifetime * 1.15f);
            // With a start speed of 0, all motion comes from the velocity-over-lifetime module.
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(startSize * 0.74f, startSize * 1.28f);
            main.startColor = Color.white;

            var em = ps.emission;
            em.rateOverTime = rate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = boxSize;

            var vel = ps.velocityOverLifetime;
            // A near-zero velocity, as with the splash system, leaves the module off.
            vel.enabled = velocity.sqrMagnitude > 0.001f;
            if (vel.enabled)
            {
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(velocity.x * 0.85f, velocity.x * 1.15f);
                vel.y = new ParticleSystem.MinMaxCurve(velocity.y * 0.88f, velocity.y * 1.12f);
                vel.z = new ParticleSystem.MinMaxCurve(velocity.z * 0.85f, velocity.z * 1.15f);
            }

            var col = ps.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            // Alpha fades in over the first 14% of each particle's life and out after 80%, so
            // particles never pop in or out.
            g.SetKeys(
                new GradientColorKey[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new GradientAlphaKey[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.14f), new GradientAlphaKey(1f, 0.80f), new GradientAlphaKey(0f, 1f) }
            );
            col.color = g;

            ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = mat;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            if (horizontalGround)
            {
                pr.renderMode = ParticleSystemRenderMode.HorizontalBillboard;
            }
            else if (stretched)
            {
                pr.renderMode = ParticleSystemRenderMode.Stretch;
                pr.lengthScale = lengthScale;
                pr.velocityScale = velocityScale;
            }
            else
            {
                pr.renderMode = ParticleSystemRenderMode.Billboard;
            }

            return ps;
        }

        /// <summary>
        /// An active system never emits below 12% of its full rate, because the intensity is
        /// clamped to at least 0.12. For example, Storm at intensity 0.5 gives rain 360 × 0.5 = 180
        /// per second. When the world is inactive or weather is disabled, every system is turned
        /// off.
        /// </summary>
        private void ApplyParticleStates(bool clearOld = false)
        {
            bool sceneActive = WeatherEnabled && RensarenWorldManager.Instance != null && RensarenWorldManager.Instance.IsWorldActive;
            float intensity = Mathf.Clamp(WeatherIntensity, 0.12f, 1.0f);

            bool rainInScene = sceneActive && (CurrentWeather == RensarenWeatherKind.Rain || CurrentWeather == RensarenWeatherKind.Storm);
            bool isStorm = (CurrentWeather == RensarenWeatherKind.Storm);

            SetPsState(_rainPs, rainInScene, (isStorm ? 360f : 200f) * intensity, clearOld);
            SetPsState(_rainSplashPs, rainInScene, (isStorm ? 64f : 36f) * intensity, clearOld);
            SetPsState(_snowPs, sceneActive && CurrentWeather == RensarenWeatherKind.Snow, 135f * intensity, clearOld);
            SetPsState(_sandPs, sceneActive && CurrentWeather == RensarenWeatherKind.Sandstorm, 78f * intensity, clearOld);
            SetPsState(_sandMistPs, sceneActive && CurrentWeather == RensarenWeatherKind.Sandstorm, 3.5f * intensity, clearOld);
            // Clouds also accompany Rain and Storm, at a denser 4.2 base rate than the 2.8 used
            // for plain Cloudy.
            SetPsState(_cloudPs, sceneActive && (CurrentWeather == RensarenWeatherKind.Cloudy || CurrentWeather == RensarenWeatherKind.Rain || CurrentWeather == RensarenWeatherKind.Storm), (CurrentWeather == RensarenWeatherKind.Cloudy ? 2.8f : 4.2f) * intensity, clearOld);
        }

        /// <summary>
        /// Null systems are skipped. Turning a system off sets its rate to 0 and either clears live
        /// particles or only stops emission, depending on clearOld.
        /// </summary>
        private static void SetPsState(ParticleSystem ps, bool on, float rate, bool clearOld = false)
        {
            if (ps == null) return;
            var em = ps.emission;
            em.rateOverTime = on ? rate : 0f;
            if (on)
            {
                if (!ps.isPlaying) ps.Play();
            }
            else
            {
                if (clearOld)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                else if (ps.isPlaying)
                {
                    ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        /// <summary>
        /// Returns a fixed whole-hour offset from UTC for each city, with 7 as the fallback. It
        /// must list the same city ids as ResolveClimateKey to stay consistent with it.
        /// </summary>
        private static int GetCityUtcOffset(int cityId)
        {
            switch (cityId)
            {
                case 1: case 60: return 8;
                case 2: case 30: case 65: case 75: return 6;
                case 5: case 35: case 45: case 70: return 5;
                case 20: case 55: return 3;
                case 25: return 5;
                case 40: case 50: return 2;
                default: return 7;
            }
        }

        /// <summary>
        /// Returns the fraction of the day in the city's local time. For example, 14:30:00 gives
        /// (50400 + 1800) / 86400, about 0.604.
        /// </summary>
        private static float GetNormalizedRegionDayTime(int cityId)
        {
            DateTime utcNow = DateTime.UtcNow;
            int offset = GetCityUtcOffset(cityId);
            DateTime regionTime = utcNow.AddHours(offset);

            return (regionTime.Hour * 3600f + regionTime.Minute * 60f + regionTime.Second) / 86400f;
        }

        /// <summary>
        /// Expects the slots sorted by ascending t and takes the first pair that brackets tNorm.
        /// Outside every pair it spans the first and last slot, with u clamped, so it returns the
        /// first slot's color before the range and the last slot's after it. For example, slots at
        /// t 0.25 and 0.5 with tNorm 0.3 give u = 0.2. The picked array needs at least three
        /// entries; alpha is always 1.
        /// </summary>
        private static Color SampleSlotColor(RensarenEnvTimeSlot[] slots, float tNorm, Func<RensarenEnvTimeSlot, float[]> pick, Color fallback)
        {
            if (slots == null || slots.Length == 0) return fallback;

            RensarenEnvTimeSlot left = slots[0];
            RensarenEnvTimeSlot right = slots[slots.Length - 1];

            for (int i = 0; i < slots.Length - 1; i++)
            {
                if (tNorm >= slots[i].t && tNorm <= slots[i + 1].t)
                {
                    left = slots[i];
                    right = slots[i + 1];
                    break;
                }
            }

            // The minimum span stops a division by zero when two slots share the same t or when
            // there is only one slot.
            float span = Mathf.Max(0.0001f, right.t - left.t);
            float u = Mathf.Clamp01((tNorm - left.t) / span);

            float[] L = pick(left);
            float[] R = pick(right);

            if (L == null || L.Length < 3 || R == null || R.Length < 3) return fallback;

            return new Color(
                Mathf.Lerp(L[0], R[0], u),
                Mathf.Lerp(L[1], R[1], u),
                Mathf.Lerp(L[2], R[2], u),
                1f
            );
        }

        /// <summary>
        /// Builds target colors, then moves the live values toward them by blendK. With
        /// immediate=false and 60 fps, blendK is about 0.016 × 1.8 = 0.03 of the remaining gap per
        /// call.
        /// </summary>
        private void ApplyEnvironmentLighting(bool immediate)
        {
            RensarenWorldManager wm = RensarenWorldManager.Instance;
            if (wm == null || !wm.IsWorldActive) return;

            int climateKey = ResolveClimateKey(_currentCityId);
            // Used when the climate entry is missing. If no profile has that id either, the cached
            // base colors carry over unchanged.
            int envId = 15;
            if (_cityClimates.TryGetValue(climateKey, out RensarenCityClimateDef climate))
            {
                envId = _isInField ? climate.fieldEnvId : climate.townEnvId;
            }

            float tNorm = GetNormalizedRegionDayTime(_currentCityId);
            // Daylight follows a half sine between t 0.22 and 0.78. For example, t 0.22 gives
            // 0.68, t 0.5 gives 1.0, and any time outside that window stays at the 0.68 floor.
            float su = Mathf.Clamp01((tNorm - 0.22f) / 0.56f);
            float sky01 = Mathf.Sin(su * Mathf.PI);
            float daylight = Mathf.Lerp(0.68f, 1.0f, Mathf.Clamp01(sky01));

            if (_profilesById.TryGetValue(envId, out RensarenEnvProfileDef profile) && profile.slots != null && profile.slots.Length > 0)
            {
                _baseSunCol = SampleSlotColor(profile.slots, tNorm, s => s.sun, new Color(1.0f, 0.96f, 0.88f));
                _baseAmbCol = SampleSlotColor(profile.slots, tNorm, s => s.amb, new Color(0.64f, 0.66f, 0.70f));
                _baseFogCol = SampleSlotColor(profile.slots, tNorm, s => s.fog, new Color(0.64f, 0.76f, 0.84f));
                _baseSkyTopCol = SampleSlotColor(profile.slots, tNorm, s => s.skyTop, new Color(0.38f, 0.60f, 0.85f));
                _baseSkyHorCol = SampleSlotColor(profile.slots, tNorm, s => s.skyHor, new Color(0.66f, 0.78f, 0.86f));
            }

            Color sunCol = _baseSunCol;
            Color ambientCol = _baseAmbCol;
            Color fogCol = _baseFogCol;

            // The sky shows at most 55% of the profile color; the rest comes from a fixed blue.
            Color skyTopCol = Color.Lerp(new Color(0.38f, 0.60f, 0.86f), _baseSkyTopCol, 0.55f);
            Color skyHorCol = Color.Lerp(new Color(0.66f, 0.78f, 0.86f), _baseSkyHorCol, 0.55f);

            float intensityMult = 1.0f;
            float exposureFactor = 1.08f;

            // The tint weight is WeatherIntensity times a per-channel factor. During a fade, the
            // tint therefore shrinks and grows along with the particles.
            if (WeatherEnabled && WeatherIntensity > 0.01f)
            {
                float wt = WeatherIntensity;
                switch (CurrentWeather)
                {
                    case RensarenWeatherKind.Cloudy:
                        sunCol = Color.Lerp(sunCol, new Color(0.84f, 0.87f, 0.92f), wt * 0.35f);
                        fogCol = Color.Lerp(fogCol, new Color(0.64f, 0.68f, 0.74f), wt * 0.42f);
                        skyTopCol = Color.Lerp(skyTopCol, new Color(0.50f, 0.56f, 0.65f), wt * 0.55f);
                        skyHorCol = Color.Lerp(skyHorCol, new Color(0.66f, 0.70f, 0.76f), wt * 0.55f);
                        intensityMult = Mathf.Lerp(1.0f, 0.88f, wt);
                        exposureFactor = Mathf.Lerp(1.08f, 0.96f, wt);
                        break;

                    case RensarenWeatherKind.Rain:
                        sunCol = Color.Lerp(sunCol, new Color(0.72f, 0.80f, 0.92f), wt * 0.48f);
                        ambientCol = Color.Lerp(ambientCol, new Color(0.50f, 0.57f, 0.68f), wt * 0.45f);
                        fogCol = Color.Lerp(fogCol, new Color(0.50f, 0.56f, 0.66f), wt * 0.58f);
                        skyTopCol = Color.Lerp(skyTopCol, new Color(0.34f, 0.41f, 0.52f), wt * 0.72f);
                        skyHorCol = Color.Lerp(skyHorCol, new Color(0.50f, 0.56f, 0.66f), wt * 0.72f);
                        intensityMult = Mathf.Lerp(1.0f, 0.78f, wt);
                        exposureFactor = Mathf.Lerp(1.08f, 0.88f, wt);
                        break;

                    case RensarenWeatherKind.Storm:
                        sunCol = Color.Lerp(sunCol, new Color(0.62f, 0.70f, 0.84f), wt * 0.58f);
                        ambientCol = Color.Lerp(ambientCol, new Color(0.42f, 0.48f, 0.60f), wt * 0.52f);
                        fogCol = Color.Lerp(fogCol, new Color(0.38f, 0.44f, 0.56f), wt * 0.68f);
                        skyTopCol = Color.Lerp(skyTopCol, new Color(0.24f, 0.30f, 0.42f), wt * 0.80f);
                        skyHorCol = Color.Lerp(skyHorCol, new Color(0.38f, 0.44f, 0.56f), wt * 0.80f);
                        // The flash is added on top of the storm darkening. At full intensity and
                        // peak flash, the multiplier is 0.68 + 0.85 × 0.85, about 1.40.
                        intensityMult = Mathf.Lerp(1.0f, 0.68f, wt) + (_thunderFlash * 0.85f);
                        exposureFactor = Mathf.Lerp(1.08f, 0.80f, wt) + (_thunderFlash * 0.35f);
                        break;

                    case RensarenWeatherKind.Snow:
                        sunCol = Color.Lerp(sunCol, new Color(0.88f, 0.94f, 1.00f), wt * 0.42f);
                        ambientCol = Color.Lerp(ambientCol, new Color(0.70f, 0.78f, 0.88f), wt * 0.45f);
                        fogCol = Color.Lerp(fogCol, new Color(0.82f, 0.88f, 0.95f), wt * 0.60f);
                        skyTopCol = Color.Lerp(skyTopCol, new Color(0.68f, 0.78f, 0.88f), wt * 0.65f);
                        skyHorCol = Color.Lerp(skyHorCol, new Color(0.82f, 0.88f, 0.95f), wt * 0.68f);
                        intensityMult = Mathf.Lerp(1.0f, 0.92f, wt);
                        exposureFactor = Mathf.Lerp(1.08f, 1.04f, wt);
                        break;

                    case RensarenWeatherKind.Sandstorm:
                        sunCol = Color.Lerp(sunCol, new Color(0.96f, 0.82f, 0.56f), wt * 0.48f);
                        ambientCol = Color.Lerp(ambientCol, new Color(0.78f, 0.66f, 0.48f), wt * 0.45f);
                        fogCol = Color.Lerp(fogCol, new Color(0.82f, 0.71f, 0.52f), wt * 0.62f);
                        skyTopCol = Color.Lerp(skyTopCol, new Color(0.74f, 0.64f, 0.48f), wt * 0.76f);
                        skyHorCol = Color.Lerp(skyHorCol, new Color(0.82f, 0.71f, 0.52f), wt * 0.82f);
                        intensityMult = Mathf.Lerp(1.0f, 0.88f, wt);
                        exposureFactor = Mathf.Lerp(1.08f, 0.98f, wt);
                        break;
                }
            }

            // The final sun, ambient and fog colors keep 56%, 52% and 72% of the computed value,
            // with the rest pulled toward fixed neutrals.
            sunCol = Color.Lerp(new Color(0.92f, 0.93f, 0.96f), sunCol, 0.56f);
            ambientCol = Color.Lerp(new Color(0.74f, 0.76f, 0.80f), ambientCol, 0.52f);
            fogCol = Color.Lerp(new Color(0.68f, 0.77f, 0.85f), fogCol, 0.72f);

            float userBrightness = Mathf.Clamp(BrightnessMultiplier, 0.55f, 1.95f);

            float blendK = immediate ? 1f : Mathf.Min(1f, Time.deltaTime * 1.8f);

            Light sun = RensarenGameFlowManager.Instance?.SunLight;
            if (sun != null)
            {
                sun.color = Color.Lerp(sun.color, sunCol + (Color.white * (_thunderFlash * 0.35f)), blendK);
                // For example, clear noon with brightness 1 gives 1.52. Full rain at night gives
                // 1.52 × 0.68 × 0.78, about 0.81. The result is always clamped to 0.55–2.95.
                float intensityTarget = Mathf.Clamp(1.52f * daylight * intensityMult * userBrightness, 0.55f, 2.95f);
                sun.intensity = Mathf.Lerp(sun.intensity, intensityTarget, blendK);
            }

            Color ambOut = ambientCol * daylight * userBrightness;
            RenderSettings.ambientLight = Color.Lerp(RenderSettings.ambientLight, ambOut, blendK);
            RenderSettings.ambientSkyColor = Color.Lerp(RenderSettings.ambientSkyColor, Color.Lerp(ambOut, skyTopCol, 0.25f) * 1.15f, blendK);
            RenderSettings.ambientEquatorColor = Color.Lerp(RenderSettings.ambientEquatorColor, ambOut, blendK);
            RenderSettings.ambientGroundColor = Color.Lerp(RenderSettings.ambientGroundColor, ambOut * 0.82f, blendK);
            // Unlike the colors, this value is set directly without blending.
            RenderSettings.ambientIntensity = Mathf.Clamp(userBrightness * daylight, 0.55f, 1.95f);

            RenderSettings.fogColor = Color.Lerp(RenderSettings.fogColor, fogCol, blendK);

            Material sky = RenderSettings.skybox;
            if (sky != null)
            {
                // Each property is written only if the current skybox shader has it, so different
                // skybox materials can be used without errors.
                if (sky.HasProperty("_SkyColor")) sky.SetColor("_SkyColor", Color.Lerp(sky.GetColor("_SkyColor"), skyTopCol, blendK));
                if (sky.HasProperty("_HorizonColor")) sky.SetColor("_HorizonColor", Color.Lerp(sky.GetColor("_HorizonColor"), skyHorCol, blendK));
                if (sky.HasProperty("_FogColor")) sky.SetColor("_FogColor", Color.Lerp(sky.GetColor("_FogColor"), fogCol, blendK));
                if (sky.HasProperty("_SkyTint")) sky.SetColor("_SkyTint", Color.Lerp(sky.GetColor("_SkyTint"), skyTopCol, blendK));
                if (sky.HasProperty("_GroundColor")) sky.SetColor("_GroundColor", Color.Lerp(sky.GetColor("_GroundColor"), fogCol * 0.55f, blendK));
                if (sky.HasProperty("_Exposure")) sky.SetFloat("_Exposure", Mathf.Lerp(sky.GetFloat("_Exposure"), exposureFactor * Mathf.Lerp(0.82f, 1.08f, daylight), blendK));
            }

            Camera cam = RensarenGameFlowManager.GetCachedMainCamera();
            if (cam != null)
            {
                // The camera background is copied from the blended fog color after it is set, so
                // the two stay equal.
                cam.backgroundColor = RenderSettings.fogColor;
            }
        }

        /// <summary>
        /// Order matters here. The anchor is moved first, then the roll timer, then the intensity
        /// fade or ramp, then thunder, and finally the throttled lighting refresh, which reads the
        /// values just updated.
        /// </summary>
        private void Update()
        {
            RensarenWorldManager wm = RensarenWorldManager.Instance;
            if (wm == null || !wm.IsWorldActive)
            {
                // While the world is inactive, a clear happens only if rain, sand or snow is still
                // playing. That call turns off all six systems.
                if ((_rainPs != null && _rainPs.isPlaying) ||
                    (_sandPs != null && _sandPs.isPlaying) ||
                    (_snowPs != null && _snowPs.isPlaying))
                {
                    ApplyParticleStates(clearOld: true);
                }
                return;
            }

            Camera cam = RensarenGameFlowManager.GetCachedMainCamera();
            // Follows the player object if there is one, otherwise the main camera. With neither,
            // the anchor stays where it was.
            Transform local = wm.PlayerGo != null ? wm.PlayerGo.transform : cam != null ? cam.transform : null;
            if (_vfxHost != null && local != null)
            {
                _vfxHost.position = local.position;
            }

            if (WeatherEnabled)
            {
                _weatherSwitchTimer -= Time.deltaTime;
                if (_weatherSwitchTimer <= 0f)
                {
                    RollWeatherForCity(_currentCityId, false);
                }

                float prevIntensity = WeatherIntensity;
                if (CurrentWeather != _targetWeather)
                {
                    // The fade-out runs at 0.28 per second, so going from 1.0 to 0.02 takes about
                    // 3.5 s. The swap then happens, and the ramp up at 0.25 per second takes about
                    // 4 s more.
                    WeatherIntensity = Mathf.MoveTowards(WeatherIntensity, 0f, Time.deltaTime * 0.28f);
                    if (WeatherIntensity <= 0.02f)
                    {
                        CurrentWeather = _targetWeather;
                        ApplyParticleStates(clearOld: false);
                        wm.Hud?.RefreshBottomBarTelemetry();
                    }
                    else if (Mathf.Abs(WeatherIntensity - prevIntensity) > 0.001f)
                    {
                        ApplyParticleStates(clearOld: false);
                    }
                }
                else
                {
                    // Clear ramps toward 0 and every other weather ramps toward full intensity.
                    float target = CurrentWeather == RensarenWeatherKind.Clear ? 0f : 1f;
                    WeatherIntensity = Mathf.MoveTowards(WeatherIntensity, target, Time.deltaTime * 0.25f);
                    if (Mathf.Abs(WeatherIntensity - prevIntensity) > 0.001f)
                    {
                        ApplyParticleStates(clearOld: false);
                    }
                }

                // Thunder flash generation
                if (CurrentWeather == RensarenWeatherKind.Storm && WeatherIntensity > 0.5f)
                {
                    // The countdown runs only while the storm is above half intensity, so no bolts
                    // fire during its fade-in or fade-out.
                    _thunderTimer -= Time.deltaTime;
                    if (_thunderTimer <= 0f)
                    {
                        _thunderFlash = 0.85f;
                        _thunderTimer = UnityEngine.Random.Range(7f, 18f);
                    }
                }
                if (_thunderFlash > 0f)
                {
                    _thunderFlash = Mathf.Max(0f, _thunderFlash - Time.deltaTime * 4.5f);
                }
            }

            // Lighting is refreshed every frame while a flash decays or a weather swap is pending,
            // and otherwise about five times a second.
            bool needsLightUpdate = (_thunderFlash > 0.001f) || (CurrentWeather != _targetWeather);
            _envLightAccum += Time.deltaTime;
            if (needsLightUpdate || _envLightAccum >= 0.2f)
            {
                _envLightAccum = 0f;
                ApplyEnvironmentLighting(false);
            }
        }

        /// <summary>
        /// Returns a rich-text label chosen by CurrentWeather. Local hours before 6 or from 19 on
        /// switch only the Clear label to its night variant.
        /// </summary>
        public string GetHudWeatherBadge()
        {
            if (!WeatherEnabled) return "<color=#a0aeb8>☀ Tắt thời tiết</color>";
            DateTime regionTime = DateTime.UtcNow.AddHours(GetCityUtcOffset(_currentCityId));
            int h = regionTime.Hour;
            bool isNight = (h < 6 || h >= 19);

            string sub;
            switch (CurrentWeather)
            {
                case RensarenWeatherKind.Cloudy: sub = "<color=#c8d6e6>⛅ Nhiều mây</color>"; break;
                case RensarenWeatherKind.Rain: sub = "<color=#74c8ff>🌧 Mưa rào</color>"; break;
                case RensarenWeatherKind.Storm: sub = "<color=#94a8ff>⛈ Mưa bão</color>"; break;
                case RensarenWeatherKind.Snow: sub = "<color=#e2f4ff>❄ Tuyết rơi</color>"; break;
                case RensarenWeatherKind.Sandstorm: sub = "<color=#f2c478>🌪 Bão cát</color>"; break;
                default: sub = isNight ? "<color=#b8d0ff>🌙 Đêm quang</color>" : "<color=#ffe478>☀ Nắng đẹp</color>"; break;
            }
            return sub;
        }
    }
}

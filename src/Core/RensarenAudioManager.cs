/*
 * Plays all game audio from one persistent singleton, looking up each clip by file name in the
 * RensarenDatabase catalog. Music uses two looping sources that CrossfadeBgm swaps between.
 * Ambience is one looping source plus a coroutine that adds random one-shots. Effects, voice,
 * footsteps and combat each have their own one-shot source. Every play scales a clamped category
 * volume, which reads as zero while muted, by a per-call factor. Most helpers pick a clip name,
 * check that it exists, then fall back to a simpler name. Character voices try ordered tiers of
 * names until one tier has a clip that exists. The sources are only created in Awake, so the other
 * methods assume Awake has already run.
 */
using System.Collections;
using System.IO;
using UnityEngine;

namespace RENSAREN.Core
{
    /// <summary>
    /// Meant to exist once per process. The first instance to wake claims Instance and survives
    /// scene loads, and any later copy destroys itself.
    /// </summary>
    public class RensarenAudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set only in Awake, by the first instance to wake.
        /// </summary>
        public static RensarenAudioManager Instance { get; private set; }

        /// <summary>
        /// The setter clamps to 0..1 (1.5 becomes 1, -0.2 becomes 0) and pushes the new level to
        /// the live sources at once. While a crossfade runs, the music sources are left alone, but
        /// CrossfadeBgm reads EffectiveBgm every frame, so the change still takes effect.
        /// </summary>
        public float BgmVolume
        {
            get => _bgmVolume;
            set { _bgmVolume = Mathf.Clamp01(value); ApplyLiveVolumes(); }
        }

        public float AmbVolume
        {
            get => _ambVolume;
            set { _ambVolume = Mathf.Clamp01(value); ApplyLiveVolumes(); }
        }

        public float SfxVolume
        {
            get => _sfxVolume;
            set { _sfxVolume = Mathf.Clamp01(value); ApplyLiveVolumes(); }
        }

        /// <summary>
        /// Muting keeps the stored volume. EffectiveBgm returns 0 while muted, so unmuting brings
        /// back the earlier level with no extra bookkeeping.
        /// </summary>
        public bool BgmMuted
        {
            get => _bgmMuted;
            set { _bgmMuted = value; ApplyLiveVolumes(); }
        }

        public bool AmbMuted
        {
            get => _ambMuted;
            set { _ambMuted = value; ApplyLiveVolumes(); }
        }

        public bool SfxMuted
        {
            get => _sfxMuted;
            set { _sfxMuted = value; ApplyLiveVolumes(); }
        }

        /// <summary>
        /// All seven sources are components on this GameObject. They are created in Awake and stay
        /// null until then.
        /// </summary>
        private AudioSource _bgmA, _bgmB, _ambSource, _sfxSource;
        private AudioSource _voiceSource, _footstepSource, _combatSource;
        /// <summary>
        /// Checked only when playback is routed to _voiceSource. Combat, footstep and effect sounds
        /// ignore it.
        /// </summary>
        public bool VoiceEnabled { get; set; } = true;
        /// <summary>
        /// Static, and written by TryPlayRandomInTiers with the clip name of each successful play,
        /// whichever channel that play used.
        /// </summary>
        public static string LastVoiceClipName { get; private set; } = "";
        /// <summary>
        /// True means _bgmA carries the current track. CrossfadeBgm flips it at the start of a
        /// fade, so the incoming track counts as current at once.
        /// </summary>
        private bool _usingA = true;
        /// <summary>
        /// _fadeRoutine is non-null only while CrossfadeBgm runs. It is cleared at the end of the
        /// fade or replaced when a new fade starts.
        /// </summary>
        private Coroutine _fadeRoutine, _ambRoutine;
        /// <summary>
        /// Lowercased file names, compared so that asking again for the track or loop already
        /// playing does not restart it.
        /// </summary>
        private string _currentBgmName = "";
        private string _currentAmbName = "";
        /// <summary>
        /// Unscaled-time stamps used for throttling. They start at -10 so the first call always
        /// passes the gap checks.
        /// </summary>
        private float _lastVoiceTime = -10f;
        private float _lastMoanTime = -10f;
        private float _lastStepTime = -10f;
        private float _bgmVolume = 0.45f;
        private float _ambVolume = 0.22f;
        private float _sfxVolume = 0.95f;
        /// <summary>
        /// The loop scale from the last PlayAmbientProfile call. ApplyLiveVolumes reuses it when
        /// ambient volume changes later.
        /// </summary>
        private float _ambVolumeScale = 0.14f;
        private bool _bgmMuted;
        private bool _ambMuted;
        private bool _sfxMuted;

        /// <summary>
        /// A mute flag overrides the slider: a muted category reads 0 here, and every play and
        /// volume calculation goes through these.
        /// </summary>
        private float EffectiveBgm => _bgmMuted ? 0f : _bgmVolume;
        private float EffectiveAmb => _ambMuted ? 0f : _ambVolume;
        private float EffectiveSfx => _sfxMuted ? 0f : _sfxVolume;

        /// <summary>
        /// Updates only the AudioSources. During a crossfade it leaves the music sources untouched,
        /// because CrossfadeBgm sets both volumes every frame and at the end. Ambient level works
        /// out as volume × loop scale × 2; with the defaults that is 0.22 × 0.14 × 2 = 0.0616.
        /// </summary>
        public void ApplyLiveVolumes()
        {
            // Do not fight BGM crossfade; only update AudioSources, not RensarenSettings.
            if (_fadeRoutine == null)
            {
                AudioSource active = _usingA ? _bgmA : _bgmB;
                AudioSource fading = _usingA ? _bgmB : _bgmA;
                // Outside a fade only the current music source carries volume. The other one is
                // forced to 0 in case it is still playing.
                if (active != null && active.isPlaying) active.volume = EffectiveBgm;
                if (fading != null) fading.volume = 0f;
            }
            // A stopped ambient source is not changed. The next PlayAmbientProfile that starts a
            // loop sets its volume afresh.
            if (_ambSource != null && _ambSource.isPlaying)
                _ambSource.volume = EffectiveAmb * _ambVolumeScale * 2f;
        }

        private void Awake()
        {
            // A duplicate destroys its whole GameObject and returns before adding any sources, so
            // the surviving instance keeps the only channels.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
            // Keeps music and ambience playing across scene loads.
            DontDestroyOnLoad(gameObject);

            _bgmA = gameObject.AddComponent<AudioSource>();
            _bgmB = gameObject.AddComponent<AudioSource>();
            _ambSource = gameObject.AddComponent<AudioSource>();
            _sfxSource = gameObject.AddComponent<AudioSource>();
            _voiceSource = gameObject.AddComponent<AudioSource>();
            _footstepSource = gameObject.AddComponent<AudioSource>();
            _combatSource = gameObject.AddComponent<AudioSource>();

            // Only music and ambience loop. The other channels are driven by PlayOneShot, so
            // several clips can overlap on one source.
            _bgmA.loop = true;
            _bgmB.loop = true;
            _ambSource.loop = true;
            _bgmA.playOnAwake = false;
            _bgmB.playOnAwake = false;
            _ambSource.playOnAwake = false;
            _sfxSource.playOnAwake = false;
            _voiceSource.playOnAwake = false;
            _footstepSource.playOnAwake = false;
            _combatSource.playOnAwake = false;
        }

        /// <summary>
        /// Keys the loop by its lowercased file name. A different name stops the old loop and
        /// starts the new clip. The same name only updates the volume. A null or empty loopWav
        /// clears the key and leaves the loop stopped. With no catalog the call returns at once and
        /// changes nothing, not even the stored scale.
        /// </summary>
        public void PlayAmbientProfile(string loopWav, float volumeScale = 0.14f, params string[] occasionalWavs)
        {
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null) return;

            // Stored before the name check, so calling again with the same loop and a new scale
            // changes the live volume through the else branch.
            _ambVolumeScale = volumeScale;
            // Drops any directory part and lowercases, so "Sounds/Wind.WAV" becomes "wind.wav"
            // before lookup and comparison.
            string loopKey = string.IsNullOrEmpty(loopWav) ? "" : Path.GetFileName(loopWav).ToLowerInvariant();
            if (_currentAmbName != loopKey)
            {
                // The key is recorded before the lookup. If the clip is missing, the source stays
                // stopped, and later calls with the same name go to the volume branch.
                _currentAmbName = loopKey;
                _ambSource.Stop();
                if (!string.IsNullOrEmpty(loopKey))
                {
                    var clip = cat.GetSfx(loopKey);
                    if (clip != null)
                    {
                        _ambSource.clip = clip;
                        _ambSource.volume = EffectiveAmb * _ambVolumeScale * 2f;
                        _ambSource.Play();
                    }
                }
            }
            else if (_ambSource.isPlaying)
            {
                _ambSource.volume = EffectiveAmb * _ambVolumeScale * 2f;
            }

            // Always ends the previous one-shot coroutine, so at most one runs. A call with no
            // occasional names leaves ambience as a plain loop.
            if (_ambRoutine != null) { StopCoroutine(_ambRoutine); _ambRoutine = null; }
            if (occasionalWavs != null && occasionalWavs.Length > 0)
                _ambRoutine = StartCoroutine(PlayOccasionalAmbient(occasionalWavs, volumeScale));
        }

        public void StopAmbient()
        {
            _currentAmbName = "";
            if (_ambSource != null) _ambSource.Stop();
            if (_ambRoutine != null) { StopCoroutine(_ambRoutine); _ambRoutine = null; }
        }

        /// <summary>
        /// Runs until stopped. Each round waits 5.5 to 13 real seconds, so it is not slowed by
        /// timeScale. The one-shot goes onto the ambient source without stopping its loop. Its
        /// volume is EffectiveAmb × clamp(scale × 3.5, 0.25, 0.9). With scale 0.14 that is 0.22 ×
        /// 0.49 = 0.1078; with scale 0.05, 0.175 clamps up to 0.25.
        /// </summary>
        private IEnumerator PlayOccasionalAmbient(string[] wavs, float volumeScale)
        {
            while (true)
            {
                yield return new WaitForSecondsRealtime(Random.Range(5.5f, 13f));
                // Ends the routine when the array is empty.
                if (wavs.Length == 0) yield break;
                // Skips the round while ambience is muted or near zero, but keeps looping so
                // one-shots come back after unmuting.
                if (EffectiveAmb <= 0.001f) continue;
                var cat = RensarenDatabase.Instance?.Catalog;
                if (cat == null) continue;
                // The integer Random.Range excludes its upper bound, so the index is 0..Length-1.
                // These names are passed as given, not lowercased like the loop key.
                string name = wavs[Random.Range(0, wavs.Length)];
                var clip = cat.GetSfx(name);
                if (clip == null || _ambSource == null) continue;
                _ambSource.PlayOneShot(clip, EffectiveAmb * Mathf.Clamp(volumeScale * 3.5f, 0.25f, 0.9f));
            }
        }

        /// <summary>
        /// Returns without change for an empty name, for the name already playing on the current
        /// source, or for a clip missing from the catalog, so the current track keeps playing.
        /// Durations below 0.05 s are raised to 0.05, so 0 or a negative value still fades briefly.
        /// </summary>
        public void PlayBgm(string oggFilename, float crossfadeSec = 1.2f)
        {
            if (string.IsNullOrEmpty(oggFilename)) return;
            string name = Path.GetFileName(oggFilename).ToLowerInvariant();
            if (_currentBgmName == name && (_usingA ? _bgmA : _bgmB).isPlaying) return;

            var cat = RensarenDatabase.Instance.Catalog;
            if (cat == null) return;
            var clip = cat.GetMusic(name);
            if (clip == null) return;

            _currentBgmName = name;
            // If a fade is still running, _usingA has already flipped. The new fade therefore
            // fades out the half-faded incoming source from its current volume, and reuses the
            // outgoing source, which Play restarts with the new clip at volume 0.
            if (_fadeRoutine != null) StopCoroutine(_fadeRoutine);
            _fadeRoutine = StartCoroutine(CrossfadeBgm(clip, Mathf.Max(0.05f, crossfadeSec)));
        }

        /// <summary>
        /// Fades in the idle source and fades out the current one together, using unscaled time so
        /// it also runs while the game is paused. The fade-in target is read from EffectiveBgm
        /// every frame, so volume or mute changes during the fade follow at once. With duration 1.2
        /// and volume 0.45, after 0.6 s a = 0.5: fade-in is 0.225 and fade-out has dropped from
        /// 0.45 to 0.225.
        /// </summary>
        private IEnumerator CrossfadeBgm(AudioClip nextClip, float duration)
        {
            AudioSource fadeOut = _usingA ? _bgmA : _bgmB;
            AudioSource fadeIn = _usingA ? _bgmB : _bgmA;
            _usingA = !_usingA;

            fadeIn.clip = nextClip;
            fadeIn.volume = 0f;
            fadeIn.Play();

            // A source that is not playing starts from 0, so the Lerp has nothing to fade.
            float startOutVol = fadeOut.isPlaying ? fadeOut.volume : 0f;
            float t = 0f;
            while (t < duration)
            {
                t += Time.unscaledDeltaTime;
                float a = Mathf.Clamp01(t / duration);
                fadeIn.volume = EffectiveBgm * a;
                if (fadeOut.isPlaying)
                    fadeOut.volume = Mathf.Lerp(startOutVol, 0f, a);
                yield return null;
            }

            // Snaps to the exact target, since the last frame can overshoot and a is clamped. It
            // then stops the old source and clears _fadeRoutine so ApplyLiveVolumes may touch the
            // music sources again.
            fadeIn.volume = EffectiveBgm;
            fadeOut.Stop();
            fadeOut.volume = 0f;
            _fadeRoutine = null;
        }

        /// <summary>
        /// Plays on _sfxSource at EffectiveSfx × scale; for example 0.95 × 0.9 = 0.855. It does not
        /// set pitch, so the clip plays at whatever pitch PlaySfxPitch last left on that source.
        /// </summary>
        public void PlaySfx(string wavFilename, float volumeScale = 1f)
        {
            if (EffectiveSfx <= 0.001f) return;
            var cat = RensarenDatabase.Instance.Catalog;
            if (cat == null || string.IsNullOrEmpty(wavFilename)) return;
            var clip = cat.GetSfx(wavFilename);
            if (clip != null)
                _sfxSource.PlayOneShot(clip, EffectiveSfx * volumeScale);
        }

        /// <summary>
        /// Fixed name and scale shortcuts. A missing clip is dropped silently inside PlaySfx.
        /// </summary>
        public void PlayUiClick() => PlaySfx("uibutton_a.wav", 0.9f);
        public void PlayUiHover() => PlaySfx("uibutton_b.wav", 0.55f);
        public void PlayUiOpen() => PlaySfx("uiwinopen.wav", 0.85f);
        public void PlayUiClose() => PlaySfx("uiwinclose.wav", 0.85f);
        public void PlayUiError() => PlaySfx("error.wav", 0.9f);
        public void PlayBiff() => PlaySfx("biff.wav", 0.85f);
        public void PlayQuestOpen() => PlaySfx("questopen.wav", 0.85f);
        public void PlayGateIn() => PlaySfx("gatein.wav", 0.85f);

        public void PlayAlchemyUse() => PlaySfx("elixir_use.wav", 0.65f);
        public void PlayAlchemySuccess() => PlaySfx("elixir_suc.wav", 1f);
        public void PlayAlchemyFailure() => PlaySfx("elixir_fail.wav", 1f);
        public void PlayAlchemyDestroy() => PlaySfx("elixir_des.wav", 1f);

        public void PlaySocketPunch() => PlaySfx("socket_add.wav", 0.85f);
        public void PlaySocketInsert() => PlaySfx("socket_magic.wav", 0.92f);
        public void PlaySocketRemove() => PlaySfx("socket_destroy.wav", 0.9f);

        /// <summary>
        /// Always plays the ready sound first. Only the two listed subtypes then add a creature
        /// sound, chosen by a substring of the uppercased code; a null code counts as empty. Both
        /// play on _sfxSource, and the second call gives that source a random pitch.
        /// </summary>
        public void PlayCosSummon(string subType, string code)
        {
            PlaySfx("csk_heal_ready_a.wav", 0.68f);
            string upper = (code ?? "").ToUpperInvariant();
            if (subType == "mount_pet")
            {
                string mount = upper.Contains("OSTRICH") ? "cos_ostrich_moan1.wav" : "cos_horse_stand.wav";
                PlaySfxPitch(mount, 0.72f, 0.96f, 1.04f, _sfxSource);
            }
            else if (subType == "attack_pet")
            {
                string pick = upper.Contains("BEAR") ? "cos_bear2_stand1.wav" : "cos_wolf_02_stand1.wav";
                PlaySfxPitch(pick, 0.75f, 0.96f, 1.04f, _sfxSource);
            }
        }

        /// <summary>
        /// Swaps to a fallback name if the chosen clip is missing. The fallback itself is not
        /// checked; PlaySfxPitch returns silently if it is absent too.
        /// </summary>
        public void PlayCosAttack(string code)
        {
            string upper = (code ?? "").ToUpperInvariant();
            string pick = upper.Contains("BEAR") ? "cos_bear2_shout1.wav" : "cos_wolf_02_shout.wav";
            if (RensarenDatabase.Instance?.Catalog?.GetSfx(pick) == null)
                pick = "cos_wolf_01_shout.wav";
            PlaySfxPitch(pick, 0.65f, 0.94f, 1.06f, _combatSource);
        }

        /// <summary>
        /// Same check-then-fallback pattern as the helpers below: a null database or catalog makes
        /// the check null, so the fallback name is used.
        /// </summary>
        public void PlayGrabPetPickup()
        {
            string pick = RensarenDatabase.Instance?.Catalog?.GetSfx("pet_pickup.wav") != null
                ? "pet_pickup.wav" : "itpickup.wav";
            PlaySfxPitch(pick, 0.8f, 0.96f, 1.05f, _sfxSource);
        }

        public void PlayStallOpen()
        {
            string pick = RensarenDatabase.Instance?.Catalog?.GetSfx("obj_boxopen.wav") != null
                ? "obj_boxopen.wav" : "uiwinopen.wav";
            PlaySfx(pick, 0.82f);
        }

        /// <summary>
        /// Unique with the alarm clip present plays the alarm at 0.9. Unique without it plays biff
        /// at 0.92. Not unique plays questopen at 0.78.
        /// </summary>
        public void PlayNoticeBanner(bool isUnique)
        {
            if (isUnique && RensarenDatabase.Instance?.Catalog?.GetSfx("alarm_sound.wav") != null)
            {
                PlaySfx("alarm_sound.wav", 0.9f);
                return;
            }
            PlaySfx(isUnique ? "biff.wav" : "questopen.wav", isUnique ? 0.92f : 0.78f);
        }

        public void PlayAlarmSound()
        {
            string pick = RensarenDatabase.Instance?.Catalog?.GetSfx("alarm_sound.wav") != null
                ? "alarm_sound.wav" : "biff.wav";
            PlaySfx(pick, 0.92f);
        }

        public void PlayBuffDisappear()
        {
            string pick = RensarenDatabase.Instance?.Catalog?.GetSfx("buf_disappear.wav") != null
                ? "buf_disappear.wav" : "uibutton_b.wav";
            PlaySfx(pick, 0.72f);
        }

        public void PlayCountdownTick()
        {
            string pick = RensarenDatabase.Instance?.Catalog?.GetSfx("countstart.wav") != null
                ? "countstart.wav" : "uibutton_a.wav";
            PlaySfx(pick, 0.86f);
        }

        /// <summary>
        /// A missing pickup clip falls back to the UI click, and still gets the random pitch from
        /// PlaySfxPitch.
        /// </summary>
        public void PlayItemPickup(bool isGold)
        {
            string pick = isGold ? "itgold.wav" : "itpickup.wav";
            if (RensarenDatabase.Instance?.Catalog?.GetSfx(pick) == null)
                pick = "uibutton_a.wav";
            PlaySfxPitch(pick, isGold ? 0.9f : 0.92f, 0.97f, 1.03f, _sfxSource);
        }

        /// <summary>
        /// Flags are checked in the order gold, rare, alchemy, equip, so isRare and isEquip both
        /// true gives the rare box sound. The fallback is the gold or bag name. Only isRare raises
        /// the volume to 0.98; every other case, gold included, uses 0.78.
        /// </summary>
        public void PlayItemDrop(bool isGold, bool isRare, bool isAlchemy, bool isEquip)
        {
            string pick = isGold ? "itgold.wav"
                : isRare ? "itfly_rarebox.wav"
                : isAlchemy ? "itfly_elixir.wav"
                : isEquip ? "itfly_box.wav"
                : "itfly_bag.wav";
            if (RensarenDatabase.Instance?.Catalog?.GetSfx(pick) == null)
                pick = isGold ? "itgold.wav" : "itfly_bag.wav";
            PlaySfxPitch(pick, isRare ? 0.98f : 0.78f, 0.96f, 1.04f, _sfxSource);
        }

        /// <summary>
        /// Maps the listed tid4 values to clip names. Any other value, or a missing clip, gives the
        /// UI click. It goes through PlaySfx, so no random pitch is applied.
        /// </summary>
        public void PlayWeaponEquipSfx(int tid4)
        {
            string pick;
            switch (tid4)
            {
                case 2: case 3: case 7: pick = "itsword.wav"; break;
                case 8: pick = "ittsword.wav"; break;
                case 4: case 5: pick = "itspear.wav"; break;
                case 6: case 12: pick = "itbow.wav"; break;
                case 9: pick = "itaxe.wav"; break;
                case 13: pick = "itchakram.wav"; break;
                case 10: case 11: case 14: case 15: pick = "itstaff.wav"; break;
                default: pick = "uibutton_a.wav"; break;
            }
            if (RensarenDatabase.Instance.Catalog?.GetSfx(pick) == null)
                pick = "uibutton_a.wav";
            PlaySfx(pick, 0.95f);
        }

        /// <summary>
        /// Only values 1 to 3 are named. Any other value takes the same name as 3.
        /// </summary>
        public void PlayArmorEquipSfx(int armorIndex)
        {
            var cat = RensarenDatabase.Instance.Catalog;
            string pick;
            switch (armorIndex)
            {
                case 1: pick = "itbreastplate.wav"; break;
                case 2: pick = "itmetal.wav"; break;
                case 3: pick = "itrobe.wav"; break;
                default: pick = "itrobe.wav"; break;
            }
            if (cat?.GetSfx(pick) == null)
                pick = "uibutton_a.wav";
            PlaySfx(pick, 0.9f);
        }

        /// <summary>
        /// The random pitch is drawn from [pitchMin, pitchMax]. When max is not above min, pitch is
        /// 1, so (1, 1) plays unshifted. The pitch is set on the source itself and stays there for
        /// later one-shots that do not set it. A null channel means _sfxSource. The voice channel
        /// is silenced when VoiceEnabled is false.
        /// </summary>
        public void PlaySfxPitch(string wavFilename, float volumeScale = 1f,
            float pitchMin = 0.96f, float pitchMax = 1.04f, AudioSource channel = null)
        {
            if (EffectiveSfx <= 0.001f) return;
            if (channel == _voiceSource && !VoiceEnabled) return;
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null || string.IsNullOrEmpty(wavFilename)) return;
            var clip = cat.GetSfx(wavFilename);
            if (clip == null) return;
            var src = channel ?? _sfxSource;
            src.pitch = pitchMax > pitchMin ? Random.Range(pitchMin, pitchMax) : 1f;
            src.PlayOneShot(clip, EffectiveSfx * volumeScale);
        }

        /// <summary>
        /// Wraps one candidate list as a single tier.
        /// </summary>
        private bool TryPlayRandomExisting(string[] candidates, float volumeScale,
            float pitchMin, float pitchMax, AudioSource channel)
        {
            return TryPlayRandomInTiers(new[] { candidates }, volumeScale, pitchMin, pitchMax, channel);
        }

        /// <summary>Tries each tier in order: character glob first, then generic fallbacks.</summary>
        private bool TryPlayRandomInTiers(string[][] tiers, float volumeScale,
            float pitchMin, float pitchMax, AudioSource channel)
        {
            // Collects the clips of a tier that exist in the catalog, and the first tier with at
            // least one wins. Choosing at random among found clips means missing names only narrow
            // the choice. If a tier lists a, b and c and only b exists, b always plays. Returns
            // true only when a clip actually played. It returns false with no catalog, no tier
            // with a found clip, effects muted, or voice disabled on the voice channel.
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null || tiers == null) return false;

            // One list reused for every tier and cleared before each.
            var playable = new System.Collections.Generic.List<AudioClip>(8);
            for (int t = 0; t < tiers.Length; t++)
            {
                var tier = tiers[t];
                if (tier == null || tier.Length == 0) continue;
                playable.Clear();
                for (int i = 0; i < tier.Length; i++)
                {
                    if (string.IsNullOrEmpty(tier[i])) continue;
                    var clip = cat.GetSfx(tier[i]);
                    if (clip != null) playable.Add(clip);
                }
                if (playable.Count == 0) continue;
                // These checks run only after a tier has a playable clip, and they end the search
                // instead of moving on to later tiers.
                if (EffectiveSfx <= 0.001f) return false;
                if (channel == _voiceSource && !VoiceEnabled) return false;
                var pick = playable[Random.Range(0, playable.Count)];
                LastVoiceClipName = pick.name;
                var src = channel ?? _sfxSource;
                src.pitch = pitchMax > pitchMin ? Random.Range(pitchMin, pitchMax) : 1f;
                src.PlayOneShot(pick, EffectiveSfx * volumeScale);
                return true;
            }
            return false;
        }

        /// <summary>
        /// A substring in the character code decides first; only when neither is present does
        /// gender 1 mean female. With no database or record the code is empty, so gender alone
        /// decides.
        /// </summary>
        public static bool IsFemaleCharacter(int charRefId, int gender)
        {
            var rec = RensarenDatabase.Instance?.GetCharById(charRefId);
            string code = (rec?.code ?? "").ToUpperInvariant();
            if (code.Contains("_WOMAN_")) return true;
            if (code.Contains("_MAN_")) return false;
            return gender == 1;
        }

        /// <summary>
        /// Treats a character as the vc* family when race is 0 or its code contains "_CH_", even
        /// for other race values. Inside each branch the first matching substring wins. A female
        /// vc* code with both "FOX" and "ASSASSIN" gets vcf_ct, and a male vc* "MERCHANT" gets
        /// vcm_bt before the necromancer test. Both spellings listed are matched. Codes that match
        /// nothing get the "_at" prefix for their group.
        /// </summary>
        public static string ResolveVoicePrefix(int charRefId, int race, int gender)
        {
            var rec = RensarenDatabase.Instance?.GetCharById(charRefId);
            string code = (rec?.code ?? "").ToUpperInvariant();
            bool female = IsFemaleCharacter(charRefId, gender);
            bool chinese = race == 0 || code.Contains("_CH_");

            if (chinese)
            {
                if (female)
                {
                    if (code.Contains("WARRIOR")) return "vcf_bt";
                    if (code.Contains("FOX") || code.Contains("MERCHANT")
                        || code.Contains("NECROMENCERB") || code.Contains("NECROMANCERB"))
                        return "vcf_ct";
                    if (code.Contains("ADVENTURER") || code.Contains("SCHOLAR"))
                        return "vcf_dt";
                    if (code.Contains("ASSASSIN") || code.Contains("KISAENG") || code.Contains("NOBLEGIRL")
                        || code.Contains("NECROMENCERW") || code.Contains("NECROMANCERW"))
                        return "vcf_et";
                    return "vcf_at";
                }
                if (code.Contains("BOGY") || code.Contains("FIGHTER") || code.Contains("MERCHANT"))
                    return "vcm_bt";
                if (code.Contains("NECROMANCER") || code.Contains("NECROMENCER")
                    || code.Contains("PRIEST") || code.Contains("TATTOO"))
                    return "vcm_dt";
                if (code.Contains("MONKEY")) return "vcm_et";
                return "vcm_at";
            }

            // Non-vc* branch: the same first-match-wins order, with its own substrings and the vu*
            // prefixes.
            if (female)
            {
                if (code.Contains("ADVENTURER") || code.Contains("SUMMONER") || code.Contains("ANGEL"))
                    return "vuf_bt";
                if (code.Contains("AMAZONESS") || code.Contains("GLADIATOR") || code.Contains("KNIGHT")
                    || code.Contains("MERCHANT"))
                    return "vuf_ct";
                if (code.Contains("DEVIL") || code.Contains("SUCCUBUS")) return "vuf_dt";
                return "vuf_at";
            }

            if (code.Contains("ANGEL") || code.Contains("PRIEST")) return "vum_bt";
            if (code.Contains("EXORCIST") || code.Contains("GLADIATOR") || code.Contains("MERCHANT"))
                return "vum_ct";
            if (code.Contains("WARRIOR") || code.Contains("BARBARIAN") || code.Contains("WEREWOLF"))
                return "vum_dt";
            if (code.Contains("NECROMENCER") || code.Contains("NECROMANCER")) return "vum_ft";
            if (code.Contains("DEVIL")) return "vum_gt";
            return "vum_at";
        }

        /// <summary>RENSAREN-style character voice. kind: shout1, shout2, moan, avoid, die, sit, stand, emo_*</summary>
        public void PlayCharVoice(int charRefId, int race, int gender, string kind,
            bool critical = false, float volumeScale = 0.95f)
        {
            // Throttles repeat voices. Moans share one timer with a 0.28 s gap, and every other
            // throttled kind shares another with a 0.26 s gap. "die", "sit", "stand" and any
            // "emo_" kind are never throttled. A shout at 10.00 s drops one at 10.20 s, but a moan
            // at 10.20 s still plays because it uses the other timer.
            if (string.IsNullOrEmpty(kind)) return;
            float t = Time.unscaledTime;
            bool isDeath = kind == "die";
            bool isBusy = kind.StartsWith("emo_", System.StringComparison.OrdinalIgnoreCase) || kind == "sit" || kind == "stand";
            if (!isDeath && !isBusy)
            {
                if (kind == "moan" && t - _lastMoanTime < 0.28f) return;
                if (kind != "moan" && t - _lastVoiceTime < 0.26f) return;
            }

            // Gender and race are recomputed here, by the same rules as ResolveVoicePrefix, to
            // choose the neutral sets.
            bool female = IsFemaleCharacter(charRefId, gender);
            var rec = RensarenDatabase.Instance?.GetCharById(charRefId);
            string code = (rec?.code ?? "").ToUpperInvariant();
            bool chinese = race == 0 || code.Contains("_CH_");
            string prefix = ResolveVoicePrefix(charRefId, race, gender);
            // The race-matched default set, the second tier for shouts, moans, avoid and die. For
            // vc* characters it equals vcNeutral, so those tiers list the same names twice.
            string neutral = chinese
                ? (female ? "vcf_at" : "vcm_at")
                : (female ? "vuf_at" : "vum_at");
            // This is always the vc* neutral set of the same gender, used as the
            // last fallback for any race.
            string vcNeutral = female ? "vcf_at" : "vcm_at";

            // Tiers run from most to least specific. A male vu* warrior shouting tries vum_dt
            // shout names, then vum_at names, then vcm_at names, and plays a random existing clip
            // from the first tier that has any.
            string[][] tiers;
            switch (kind)
            {
                case "shout1":
                    tiers = new[]
                    {
                        new[] { prefix + "_shout1_a.wav", prefix + "_shout1_b.wav",
                            prefix + "_shout1_c.wav", prefix + "_shout1_d.wav", prefix + "_shout1.wav" },
                        new[] { neutral + "_shout1_a.wav", neutral + "_shout1_b.wav",
                            neutral + "_shout1_c.wav", neutral + "_shout1.wav" },
                        new[] { vcNeutral + "_shout1_a.wav", vcNeutral + "_shout1.wav" }
                    };
                    break;
                case "shout2":
                    tiers = new[]
                    {
                        new[] { prefix + "_shout2_a.wav", prefix + "_shout2_b.wav",
                            prefix + "_shout2_c.wav", prefix + "_shout2_d.wav", prefix + "_shout2.wav" },
                        new[] { neutral + "_shout2_a.wav", neutral + "_shout2_b.wav",
                            neutral + "_shout2_c.wav", neutral + "_shout2.wav" },
                        new[] { vcNeutral + "_shout2_a.wav", vcNeutral + "_shout2.wav" }
                    };
                    break;
                case "moan":
                    // A critical hit prefers moan2 clips, then the character's own moan1 clips,
                    // then the neutral moan1 clips.
                    tiers = critical
                        ? new[]
                        {
                            new[] { prefix + "_moan2_a.wav", prefix + "_moan2_b.wav",
                                prefix + "_moan2_c.wav", prefix + "_moan2_d.wav", prefix + "_moan2.wav" },
                            new[] { prefix + "_moan1_a.wav", prefix + "_moan1_b.wav",
                                prefix + "_moan1_c.wav", prefix + "_moan1.wav" },
                            new[] { neutral + "_moan1_a.wav", neutral + "_moan1.wav",
                                vcNeutral + "_moan1_a.wav", vcNeutral + "_moan1.wav" }
                        }
                        : new[]
                        {
                            new[] { prefix + "_moan1_a.wav", prefix + "_moan1_b.wav",
                                prefix + "_moan1_c.wav", prefix + "_moan1.wav" },
                            new[] { neutral + "_moan1_a.wav", neutral + "_moan1.wav",
                                vcNeutral + "_moan1_a.wav", vcNeutral + "_moan1.wav" }
                        };
                    break;
                case "avoid":
                    // The first tier mixes "_avoid_" and "_avod_" file names, so either naming
                    // found on disk can be picked.
                    tiers = new[]
                    {
                        new[] { prefix + "_avoid_a.wav", prefix + "_avoid_b.wav", prefix + "_avoid_c.wav",
                            prefix + "_avod_a.wav", prefix + "_avod_b.wav", prefix + "_avoid.wav" },
                        new[] { neutral + "_avoid_a.wav", neutral + "_avoid.wav",
                            vcNeutral + "_avoid_a.wav", vcNeutral + "_avoid.wav" }
                    };
                    break;
                case "die":
                    tiers = new[]
                    {
                        new[] { prefix + "_die_a.wav", prefix + "_die_b.wav", prefix + "_die_c.wav",
                            prefix + "_die_d.wav", prefix + "_die.wav" },
                        new[] { neutral + "_die_a.wav", neutral + "_die.wav",
                            vcNeutral + "_die_a.wav", vcNeutral + "_die.wav" }
                    };
                    break;
                case "sit":
                    // Sit and stand use the emo_down and emo_up clips, with only the vc* neutral
                    // set as fallback and no race-matched tier.
                    tiers = new[] { new[] { prefix + "_emo_down.wav" }, new[] { vcNeutral + "_emo_down.wav" } };
                    break;
                case "stand":
                    tiers = new[] { new[] { prefix + "_emo_up.wav" }, new[] { vcNeutral + "_emo_up.wav" } };
                    break;
                case "emo_hi":
                    tiers = new[]
                    {
                        new[] { prefix + "_emo_hi.wav", prefix + "_emo_ye.wav" },
                        new[] { vcNeutral + "_emo_hi.wav", vcNeutral + "_emo_ye.wav" }
                    };
                    break;
                case "emo_ye":
                    tiers = new[]
                    {
                        new[] { prefix + "_emo_ye.wav", prefix + "_emo_ok.wav" },
                        new[] { vcNeutral + "_emo_ye.wav", vcNeutral + "_emo_ok.wav" }
                    };
                    break;
                case "emo_ok":
                    tiers = new[] { new[] { prefix + "_emo_ok.wav" }, new[] { vcNeutral + "_emo_ok.wav" } };
                    break;
                case "emo_no":
                    tiers = new[] { new[] { prefix + "_emo_no.wav" }, new[] { vcNeutral + "_emo_no.wav" } };
                    break;
                case "emo_charge":
                    // A missing charge emote falls back to the character's shout1 clips before the
                    // vc* neutral ones.
                    tiers = new[]
                    {
                        new[] { prefix + "_emo_charge.wav" },
                        new[] { prefix + "_shout1_a.wav", prefix + "_shout1_b.wav", prefix + "_shout1.wav" },
                        new[] { vcNeutral + "_emo_charge.wav", vcNeutral + "_shout1_a.wav", vcNeutral + "_shout1.wav" }
                    };
                    break;
                case "emo_down":
                    tiers = new[] { new[] { prefix + "_emo_down.wav" }, new[] { vcNeutral + "_emo_down.wav" } };
                    break;
                // Any other kind, including emo_ names not listed above, plays the ok emote.
                default:
                    tiers = new[] { new[] { prefix + "_emo_ok.wav" }, new[] { vcNeutral + "_emo_ok.wav" } };
                    break;
            }

            // Timestamps advance only when something played, so a failed lookup does not block the
            // next voice.
            if (TryPlayRandomInTiers(tiers, volumeScale, 0.96f, 1.04f, _voiceSource))
            {
                if (kind == "moan") _lastMoanTime = t;
                else _lastVoiceTime = t;
            }

            // The death thud goes to the combat channel whether or not a voice clip played, so
            // VoiceEnabled does not silence it.
            if (isDeath)
                PlaySfxPitch(female ? "cm_gyo_thud.wav" : "cm_beye_thud.wav", 0.72f, 0.95f, 1.05f, _combatSource);
        }

        public void PlayFootstep(bool isWalk, string fieldType = "STONE", float volumeScale = 0.78f)
        {
            // A 0.09 s gap is shared by walking and running. The stamp is set before lookup, so a
            // call whose clips are all missing still blocks steps for that gap.
            float t = Time.unscaledTime;
            if (t - _lastStepTime < 0.09f) return;
            _lastStepTime = t;

            // Null becomes "STONE". Matching is case-insensitive through uppercasing. STONE and
            // any unknown type use the default pool.
            string ft = (fieldType ?? "STONE").ToUpperInvariant();
            string[] candidates;
            switch (ft)
            {
                case "WOOD":
                    candidates = isWalk
                        ? new[] { "mvwalkhwood_a.wav", "mvwalkhwood_b.wav", "mvwalkhwood.wav" }
                        : new[] { "mvrunhwood.wav", "mvwalkhwood_a.wav" };
                    break;
                case "GRASS":
                    candidates = isWalk
                        ? new[] { "mvwalkgrass.wav" }
                        : new[] { "mvrungrass.wav", "mvwalkgrass.wav" };
                    break;
                case "SAND":
                    candidates = isWalk
                        ? new[] { "mvwalksand.wav", "mvwalkgravel.wav" }
                        : new[] { "mvrungravel.wav", "mvwalksand.wav" };
                    break;
                case "DIRT":
                    candidates = isWalk
                        ? new[] { "mvwalkground.wav" }
                        : new[] { "mvrunground.wav", "mvwalkground.wav" };
                    break;
                default:
                    candidates = isWalk
                        ? new[] { "mvwalkhground.wav", "mvwalkground.wav" }
                        : new[] { "mvrunhground.wav", "mvrunground.wav" };
                    break;
            }
            // Candidates missing from the catalog are skipped, and a random existing one plays
            // with pitch between 0.93 and 1.07.
            TryPlayRandomExisting(candidates, volumeScale, 0.93f, 1.07f, _footstepSource);
        }

        /// <summary>
        /// Berserk selects its own pool per tid4 and ignores isHeavy. Outside berserk, isHeavy
        /// changes the pool only for the 2–6 cases. Unlisted ids use the punch swing.
        /// </summary>
        public void PlayWeaponSwing(int tid4, bool isHeavy = false, bool isBerserk = false)
        {
            string[] pool;
            if (isBerserk)
            {
                switch (tid4)
                {
                    case 2: case 3: pool = new[] { "hwswordswing.wav" }; break;
                    case 4: case 5: pool = new[] { "hwbladeswing.wav" }; break;
                    case 6: pool = new[] { "hwbowswing.wav" }; break;
                    case 7: case 8: pool = new[] { "hwbattswordswing1.wav", "hwbattswordswing2.wav" }; break;
                    case 9: pool = new[] { "hwbatduelaxeswing1.wav" }; break;
                    case 10: case 11: case 15: pool = new[] { "hwbatwandswing1.wav" }; break;
                    case 12: pool = new[] { "hwbatcbowswing1.wav" }; break;
                    case 13: pool = new[] { "hwbatdaggerswing1.wav" }; break;
                    case 14: pool = new[] { "hwbatharpswing1.wav" }; break;
                    default: pool = new[] { "batpunchswing.wav" }; break;
                }
            }
            else
            {
                switch (tid4)
                {
                    case 2: case 3:
                        pool = isHeavy
                            ? new[] { "batswordswing2.wav", "swordswing5.wav", "swordswing8.wav" }
                            : new[] { "batswordswing1.wav", "batswordswing2.wav" };
                        break;
                    case 4: case 5:
                        pool = isHeavy
                            ? new[] { "batspearswing2.wav", "csk_spear_swing_a.wav" }
                            : new[] { "batspearswing1.wav", "batspearswing2.wav" };
                        break;
                    case 6:
                        pool = isHeavy
                            ? new[] { "batbowswing2.wav", "batbowswing3.wav" }
                            : new[] { "batbowswing1.wav", "batbowswing2.wav" };
                        break;
                    case 7: pool = new[] { "bateuswordswing1.wav", "bateuswordswing2.wav" }; break;
                    case 8: pool = new[] { "battswordswing1.wav", "battswordswing2.wav" }; break;
                    case 9: pool = new[] { "batduelaxeswing1.wav", "batduelaxeswing2.wav" }; break;
                    case 10: case 11: case 15: pool = new[] { "batwandswing1.wav", "batwandswing2.wav" }; break;
                    case 12: pool = new[] { "batcbowswing1.wav", "batcbowswing2.wav" }; break;
                    case 13: pool = new[] { "batdaggerswing1.wav", "batdaggerswing2.wav" }; break;
                    case 14: pool = new[] { "batharpswing1.wav", "batharpswing2.wav" }; break;
                    default: pool = new[] { "batpunchswing.wav" }; break;
                }
            }
            TryPlayRandomExisting(pool, 0.85f, 0.95f, 1.05f, _combatSource);
        }

        public void PlayWeaponHit(int tid4, bool isCrit = false, bool isBerserk = false)
        {
            if (isBerserk)
            {
                // Berserk skips the tid4 switch entirely and uses one of two fixed hit names,
                // chosen by isCrit.
                PlaySfxPitch(isCrit ? "bathwancrihit.wav" : "bathwanhit.wav", 0.9f, 0.95f, 1.05f, _combatSource);
                return;
            }

            // Each listed tid4 has a critical and a normal pool. Unlisted ids fall to the punch
            // pool, or the generic critical hit when isCrit is set.
            string[] pool;
            switch (tid4)
            {
                case 2: case 3: case 7:
                    pool = isCrit
                        ? new[] { "batcrihit.wav", "batswordhit2a.wav" }
                        : new[] { "batswordhit1n.wav", "batswordhit2n.wav", "batswordhit1a.wav" };
                    break;
                case 4: case 5:
                    pool = isCrit
                        ? new[] { "batcrihit.wav", "batspearhit2a.wav" }
                        : new[] { "batspearhit1n.wav", "batspearhit2n.wav", "batspearhit1a.wav" };
                    break;
                case 6:
                    pool = isCrit
                        ? new[] { "batcrihit.wav", "batbowhit2a.wav" }
                        : new[] { "batbowhit1n.wav", "batbowhit2n.wav" };
                    break;
                case 8:
                    pool = isCrit
                        ? new[] { "battswordchit1.wav", "batcrihit.wav" }
                        : new[] { "battswordhit1.wav", "battswordhit2.wav" };
                    break;
                case 9:
                    pool = isCrit
                        ? new[] { "batduelaxechit1.wav", "batcrihit.wav" }
                        : new[] { "batduelaxehit1.wav", "batduelaxehit2.wav" };
                    break;
                case 10: case 11: case 15:
                    pool = isCrit
                        ? new[] { "batwandchit1.wav", "batcrihit.wav" }
                        : new[] { "batwandhit1.wav", "batwandhit2.wav" };
                    break;
                case 12:
                    pool = isCrit
                        ? new[] { "batcbowchit1.wav", "batcrihit.wav" }
                        : new[] { "batcbowhit1.wav", "batcbowhit2.wav" };
                    break;
                case 13:
                    pool = isCrit
                        ? new[] { "batdaggerchit1.wav", "batcrihit.wav" }
                        : new[] { "batdaggerhit1.wav", "batdaggerhit2.wav" };
                    break;
                case 14:
                    pool = isCrit
                        ? new[] { "batharpchit1.wav", "batharpchit2.wav" }
                        : new[] { "batharphit1.wav", "batharphit2.wav" };
                    break;
                default:
                    pool = isCrit
                        ? new[] { "batcrihit.wav" }
                        : new[] { "batpunchhit1n.wav", "batpunchhit1a.wav" };
                    break;
            }
            TryPlayRandomExisting(pool, 0.85f, 0.94f, 1.06f, _combatSource);
        }

        public void PlayShieldBlock(bool ranged = false, bool critical = false)
        {
            // Four fixed names chosen by the two flags, with no existence fallback.
            string name = ranged
                ? (critical ? "batblockbow2_b.wav" : "batblockbow1.wav")
                : (critical ? "batblock2.wav" : "batblock1.wav");
            PlaySfxPitch(name, 0.88f, 0.96f, 1.04f, _combatSource);
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive slot string. A null def or an unknown slot plays
        /// the UI open sound. In the armor slots, armorStyle 3 selects the first name listed and
        /// any other value the second. Weapon and chest hand typeId4 and armorStyle to their
        /// mapping helpers.
        /// </summary>
        public void PlayItemEquipSfx(RensarenGameItemDef def)
        {
            if (def == null) { PlayUiOpen(); return; }
            switch (def.slot)
            {
                case "weapon":
                    PlayWeaponEquipSfx(def.typeId4);
                    break;
                case "shield":
                    PlaySfxPitch("itshield.wav", 0.92f, 0.98f, 1.02f, _sfxSource);
                    break;
                case "chest":
                    PlayArmorEquipSfx(def.armorStyle);
                    break;
                case "head":
                    PlaySfxPitch(def.armorStyle == 3 ? "itcap.wav" : "ithelm.wav", 0.9f, 0.98f, 1.02f, _sfxSource);
                    break;
                case "shoulder":
                    PlaySfxPitch(def.armorStyle == 3 ? "itrobe.wav" : "itpauldron.wav", 0.9f, 0.98f, 1.02f, _sfxSource);
                    break;
                case "legs":
                    PlaySfxPitch(def.armorStyle == 3 ? "itrobe.wav" : "itcuisse.wav", 0.9f, 0.98f, 1.02f, _sfxSource);
                    break;
                case "hands":
                    PlaySfxPitch(def.armorStyle == 3 ? "itglove.wav" : "itgauntlet.wav", 0.9f, 0.98f, 1.02f, _sfxSource);
                    break;
                case "feet":
                    PlaySfxPitch(def.armorStyle == 3 ? "itshoes.wav" : "itgreave.wav", 0.9f, 0.98f, 1.02f, _sfxSource);
                    break;
                case "ring":
                case "necklace":
                case "earring":
                    PlaySfxPitch("itring.wav", 0.9f, 0.98f, 1.02f, _sfxSource);
                    break;
                default:
                    PlayUiOpen();
                    break;
            }
        }

        /// <summary>
        /// Fixed one-line sounds. Passing equal pitch bounds resets the source to pitch 1.
        /// PlayBuffExpire passes no channel, so it uses _sfxSource.
        /// </summary>
        public void PlayPotionDrink() => PlaySfxPitch("itpotiondrink.wav", 0.85f, 0.97f, 1.03f, _sfxSource);
        public void PlayLevelUp() => PlaySfxPitch("itlevelup.wav", 0.95f, 1f, 1f, _sfxSource);
        public void PlayRevive() => PlaySfxPitch("itrevive.wav", 0.92f, 1f, 1f, _sfxSource);
        public void PlayBerserkReady() => PlaySfxPitch("hyanget.wav", 0.85f, 1f, 1f, _sfxSource);
        public void PlayBerserkActivate() => PlaySfxPitch("hwanchange.wav", 0.95f, 1f, 1f, _sfxSource);
        public void PlayBerserkEnd() => PlaySfxPitch("hwanreturn.wav", 0.85f, 1f, 1f, _sfxSource);
        public void PlayBuffExpire() => PlaySfxPitch("buf_disappear.wav", 0.65f, 0.98f, 1.02f);
    }
}

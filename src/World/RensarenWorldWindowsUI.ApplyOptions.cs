/*
 * Saves the options-window state and pushes it into the running game. PersistOptionState writes
 * every field of a SilkroadOptionState to PlayerPrefs, then to two files through
 * RensarenLocalization. ApplyOptionStateToEngine sends the same state to audio, quality and shadow
 * settings, lighting, post-processing, the display mode, the world camera, static option flags and
 * the language. It calls ApplyInWorldSightAndFog and ApplyUrpExposureAndBloom along the way. Sight
 * and fog read OptBgSightMultiplier, so the apply method sets that multiplier before calling them.
 * The button builders at the end make the system-menu buttons in the same skin.
 */
using RENSAREN.Core;
using RENSAREN.Outer;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UIOutline = UnityEngine.UI.Outline;
using Application = UnityEngine.Application;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        // ---- 28.1 Cài đặt — đổi hiệu lực ngay lập tức (không chờ áp dụng) -------------------------
        void PersistOptionState(SilkroadOptionState s)
        {   // File người dùng riêng cho bản build — không đổi config.ini / media.pk2 / registry server.
            // Each option has its own "rensaren_opt_" key. Booleans are stored as 1 or 0, so
            // loading code must compare with 1 and not read a bool directly.
            PlayerPrefs.SetInt("rensaren_opt_res", s.resIndex);
            PlayerPrefs.SetInt("rensaren_opt_bright", s.brightness);
            PlayerPrefs.SetInt("rensaren_opt_fs", s.fullScreen ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_camview", s.cameraViewMode);
            PlayerPrefs.SetInt("rensaren_opt_qual", s.graphicQuality);
            PlayerPrefs.SetInt("rensaren_opt_sight", s.sightRange);
            PlayerPrefs.SetInt("rensaren_opt_csight", s.charSight);
            PlayerPrefs.SetInt("rensaren_opt_bgsight", s.bgSight);
            PlayerPrefs.SetInt("rensaren_opt_shadow", s.shadowDetail);
            PlayerPrefs.SetInt("rensaren_opt_efq", s.effectQuality);
            PlayerPrefs.SetInt("rensaren_opt_efm", s.effectMode);
            PlayerPrefs.SetInt("rensaren_opt_water", s.waterDetail);
            PlayerPrefs.SetInt("rensaren_opt_light", s.lightEffect ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_bloom", s.bloomEffect ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_wref", s.waterReflect ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_ref", s.reflectEffect ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_weather", s.weatherEffect ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_cloth", s.waveCloth ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_sens", s.camSensIdx);
            PlayerPrefs.SetInt("rensaren_opt_vsync", s.vsyncOn ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_bgm", s.bgmStep);
            PlayerPrefs.SetInt("rensaren_opt_sfx", s.sfxStep);
            PlayerPrefs.SetInt("rensaren_opt_amb", s.ambStep);
            PlayerPrefs.SetInt("rensaren_opt_bgm_m", s.bgmMute ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_sfx_m", s.sfxMute ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_amb_m", s.ambMute ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_wheel", s.wheelQuickSlot ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_guide", s.dispGuide ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_notice", s.dispNotice ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_dmg", s.dispDamage ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_autohide", s.dispAutoHideSys ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_qpbuff", s.dispQuickPartyBuff ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_fastintro", s.dispFastIntro ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_mobhp", s.dispMobHpBar ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_cshadow", s.dispCharShadow ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_d_dropnames", s.dispDropNames ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_c_pt", s.commPartyInvite ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_c_ex", s.commExchange ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_c_wh", s.commWhisper ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_c_sys", s.commSystemMsg ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_c_gd", s.commGuildInvite ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_c_ac", s.commAcademyInvite ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_n_self", s.nameSelf ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_n_mob", s.nameMonster ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_n_guild", s.nameGuild ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_n_other", s.nameOtherChar ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_n_npc", s.nameNpc ? 1 : 0);
            // This key ends in "_v2", so a value stored under any other beginner-mark key is not
            // read back through it.
            PlayerPrefs.SetInt("rensaren_opt_n_beg_v2", s.nameBeginner ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_o_save", s.otherAutoSave ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_o_voice", s.otherVoice ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_o_pickup", s.otherAutoPickup ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_o_lockhud", s.otherLockHud ? 1 : 0);
            PlayerPrefs.SetInt("rensaren_opt_lang", s.langId);
            // Flushes all the keys set above to disk at once, before the file writes below, so
            // PlayerPrefs is already saved even if a file write fails.
            PlayerPrefs.Save();
            // Clamps the stored index into the table, so an out-of-range resIndex such as 99 uses
            // the last entry and -1 uses the first.
            var resDims = OptResolutions[Mathf.Clamp(s.resIndex, 0, OptResolutions.Length - 1)];
            RensarenLocalization.WriteSilkCfgDat(resDims.w, resDims.h, s.fullScreen, s.langId, s.graphicQuality);
            // Byte positions follow field order, so any reader depends on this exact sequence. The
            // comm flags and some display flags (auto-hide, quick party buff, fast intro, drop
            // names) go only to PlayerPrefs and not into this array.
            RensarenLocalization.WriteRensarenOptionSetDat(new byte[]
            {
                (byte)s.resIndex, (byte)s.brightness, (byte)(s.fullScreen ? 1 : 0), (byte)s.cameraViewMode,
                (byte)s.graphicQuality, (byte)s.sightRange, (byte)s.charSight, (byte)s.bgSight,
                (byte)s.shadowDetail, (byte)s.effectQuality, (byte)s.effectMode, (byte)s.waterDetail,
                (byte)(s.lightEffect ? 1 : 0), (byte)(s.bloomEffect ? 1 : 0), (byte)(s.waterReflect ? 1 : 0),
                (byte)(s.reflectEffect ? 1 : 0), (byte)(s.weatherEffect ? 1 : 0), (byte)(s.waveCloth ? 1 : 0),
                (byte)s.camSensIdx, (byte)(s.vsyncOn ? 1 : 0), (byte)s.bgmStep, (byte)s.sfxStep, (byte)s.ambStep,
                (byte)(s.bgmMute ? 1 : 0), (byte)(s.sfxMute ? 1 : 0), (byte)(s.ambMute ? 1 : 0),
                (byte)(s.wheelQuickSlot ? 1 : 0), (byte)(s.dispGuide ? 1 : 0), (byte)(s.dispNotice ? 1 : 0),
                (byte)(s.dispDamage ? 1 : 0), (byte)(s.dispMobHpBar ? 1 : 0), (byte)(s.dispCharShadow ? 1 : 0),
                (byte)(s.nameSelf ? 1 : 0), (byte)(s.nameMonster ? 1 : 0), (byte)(s.nameGuild ? 1 : 0),
                (byte)(s.nameOtherChar ? 1 : 0), (byte)(s.nameNpc ? 1 : 0), (byte)(s.nameBeginner ? 1 : 0),
                (byte)(s.otherAutoSave ? 1 : 0), (byte)(s.otherVoice ? 1 : 0), (byte)(s.otherAutoPickup ? 1 : 0),
                (byte)(s.otherLockHud ? 1 : 0), (byte)s.langId
            });
        }

        /// <summary>Từ bảng Hệ thống / Tùy chọn → TB_SightLev (0..3) + fog GameVisual — hiệu lực ngay khi gọi.</summary>
        public static void ApplyInWorldSightAndFog(Camera cam, int sightRangeOverride = -1)
        {
            // A non-negative override wins, else the saved pref (default 2) is used. Both are
            // clamped to 0..3, so an override of 5 gives level 3.
            int lev = sightRangeOverride >= 0
                ? Mathf.Clamp(sightRangeOverride, 0, 3)
                : Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_sight", 2), 0, 3);
            // These three tables are indexed by the same level. Fog always ends before the clip
            // plane: at level 2 the camera clips at 6000 while fog runs from 3250 to 5550.
            float[] coll = { 3200f, 4500f, 6000f, 7800f };
            float[] fs = { 1600f, 2350f, 3250f, 4400f };
            float[] fe = { 2950f, 4150f, 5550f, 7200f };
            if (cam != null)
            {
                // With no camera, only the fog and region refresh below still run.
                cam.farClipPlane = coll[lev];
                {
                    // One entry per Unity layer. A zero entry makes that layer use farClipPlane,
                    // so only layers 8 and 9 get shorter cull distances.
                    var _cullM = new float[32];
                    // Scales by the background-sight multiplier, then clamps. At 0.65, layer 8
                    // gets 312 clamped to 320 and layer 9 gets 682.5 raised to 750.
                    _cullM[8] = Mathf.Clamp(480f * OptBgSightMultiplier, 320f, 620f);
                    _cullM[9] = Mathf.Clamp(1050f * OptBgSightMultiplier, 750f, 1350f);
                    cam.layerCullDistances = _cullM;
                }
                // Spherical culling measures straight distance from the camera, so turning the
                // camera does not pop objects on these layers in and out.
                cam.layerCullSpherical = true;
                // The sky rig is resized to the new far clip so it stays inside the visible range.
                RensarenGameFlowManager.Instance?.SyncSkyRigToFarClip(cam.farClipPlane);
            }
            // Fog is forced on in linear mode whatever the level, so the fog distances above take
            // effect.
            RenderSettings.fog = true;
            RenderSettings.fogMode = FogMode.Linear;
            RenderSettings.fogStartDistance = fs[lev];
            RenderSettings.fogEndDistance = fe[lev];
            // Regions page in/out as the RENSAREN Content sphere changes with TB_SightLev.
            RensarenWorldManager.Instance?.RefreshRegionStreamingForSightChange();
        }

        /// <summary>
        /// applyDisplayMode gates the resolution change and whether SetLanguage saves the language.
        /// Every other setting is applied either way.
        /// </summary>
        private void ApplyOptionStateToEngine(SilkroadOptionState s, bool applyDisplayMode)
        {
            // ---- Âm thanh (BGM/SFX/Amb) ----
            var au = RensarenAudioManager.Instance;
            if (au != null)
            {
                // Volume steps are tenths, so step 7 gives 0.7 and step 10 gives full volume.
                au.BgmVolume = s.bgmStep / 10f; au.SfxVolume = s.sfxStep / 10f; au.AmbVolume = s.ambStep / 10f;
                au.BgmMuted = s.bgmMute; au.SfxMuted = s.sfxMute; au.AmbMuted = s.ambMute;
                au.VoiceEnabled = s.otherVoice;
            }
            // ---- Đồ họa (quality level + LOD bias + anisotropy) ----
            int topLevel = Mathf.Max(1, QualitySettings.names.Length - 1);
            // Maps graphicQuality 0..3 onto the project's quality levels. With six levels topLevel
            // is 5, and quality 2 gives round(3.33) = 3.
            int target = Mathf.Clamp(Mathf.RoundToInt(s.graphicQuality / 3f * topLevel), 0, topLevel);
            // Only switches when the level differs. The true argument also applies expensive
            // changes such as anti-aliasing.
            if (QualitySettings.GetQualityLevel() != target) QualitySettings.SetQualityLevel(target, true);
            float[] lodBias = { 0.65f, 0.90f, 1.15f, 1.45f };
            QualitySettings.lodBias = lodBias[Mathf.Clamp(s.graphicQuality, 0, lodBias.Length - 1)];
            // Quality 2 and 3 force anisotropic filtering, 1 enables it per texture, and 0
            // disables it.
            QualitySettings.anisotropicFiltering = s.graphicQuality >= 2
                ? UnityEngine.AnisotropicFiltering.ForceEnable
                : (s.graphicQuality == 1 ? UnityEngine.AnisotropicFiltering.Enable : UnityEngine.AnisotropicFiltering.Disable);
            // Graphic Option → shadows, RENSAREN distances: VeryLow none, Low 110, Medium 175, High 250.
            QualitySettings.shadows = s.shadowDetail == 0 ? UnityEngine.ShadowQuality.Disable
                : s.shadowDetail == 1 ? UnityEngine.ShadowQuality.HardOnly : UnityEngine.ShadowQuality.All;
            // Any shadowDetail of 3 or above falls through to 250.
            float shadowDist = s.shadowDetail == 0 ? 0f : s.shadowDetail == 1 ? 110f : s.shadowDetail == 2 ? 175f : 250f;
            QualitySettings.shadowDistance = shadowDist;
            // This is null when the active pipeline is not URP, and then only the QualitySettings
            // values above apply.
            var urpShadowAsset = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
            if (urpShadowAsset != null)
            {
                urpShadowAsset.shadowDistance = shadowDist;
                // Two cascades from detail 2 up, one below.
                urpShadowAsset.shadowCascadeCount = s.shadowDetail >= 2 ? 2 : 1;
                urpShadowAsset.msaaSampleCount = 1;                   // RENSAREN UI/BG parity; reduces shimmering
                urpShadowAsset.supportsCameraDepthTexture = false;
                urpShadowAsset.supportsCameraOpaqueTexture = false;
            }
            // Vsync and frame pacing are handled in the flow manager.
            RensarenGameFlowManager.ApplyStableFramePacing(s.vsyncOn);
            // Five brightness multipliers. Level 2 gives 1.12, and out-of-range levels clamp to
            // the ends.
            float[] brightMul = { 0.56f, 0.84f, 1.12f, 1.44f, 1.82f };
            float bright = brightMul[Mathf.Clamp(s.brightness, 0, brightMul.Length - 1)];
            // With the light effect off, ambient light is 85% of the brightness value, so level 2
            // gives 0.952.
            RenderSettings.ambientIntensity = s.lightEffect ? bright : bright * 0.85f;
            // EnsureInstance is not null-checked here, unlike the other managers.
            var weather = RensarenWeatherSystem.EnsureInstance();
            weather.BrightnessMultiplier = bright; weather.SetWeatherEnabled(s.weatherEffect);
            Light sun = RensarenGameFlowManager.Instance?.SunLight;
            if (sun != null)
            {
                // Light on at brightness 4 gives 1.56 × 1.82 ≈ 2.84, inside the 0.45–2.95 clamp.
                // Light off at brightness 0 gives 1.12 × 0.56 ≈ 0.63.
                sun.intensity = Mathf.Clamp((s.lightEffect ? 1.56f : 1.12f) * bright, 0.45f, 2.95f);
                sun.shadows = s.shadowDetail == 0 ? UnityEngine.LightShadows.None
                    : s.shadowDetail == 1 ? UnityEngine.LightShadows.Hard : UnityEngine.LightShadows.Soft;
                // Strength rises with detail and is 0 when shadows are off.
                sun.shadowStrength = s.shadowDetail == 0 ? 0f : s.shadowDetail == 1 ? 0.45f : s.shadowDetail == 2 ? 0.6f : 0.74f;
            }
            // Brightness is applied three ways: the HUD overlay here, the sun and ambient above,
            // and the post-exposure volume in the next call.
            _hud?.ApplyScreenBrightnessLevel(s.brightness);
            ApplyUrpExposureAndBloom(s.brightness, s.bloomEffect);
            // ---- Độ phân giải & cửa sổ — KHÔNG gọi Screen.SetResolution khi không đổi (bật tab Cài đặt
            //      / OK đều gọi Apply → trước đây mỗi lần Apply đều SetResolution → flicker resize). ----
            if (applyDisplayMode && !UnityEngine.Application.isMobilePlatform)
            {
                // Desktop only. The mode change and resize run only when width, height or window
                // mode actually differ from the current screen.
                var res = OptResolutions[Mathf.Clamp(s.resIndex, 0, OptResolutions.Length - 1)];
                var mode = s.fullScreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
                if (Screen.width != res.w || Screen.height != res.h || Screen.fullScreenMode != mode)
                    Screen.SetResolution(res.w, res.h, mode);
            }
            // ---- Xoay camera (Camera View Mode) ----
            var wCam = _hud?.World?.WorldCam;
            if (wCam != null)
            {
                // All camera settings are skipped when the HUD, world or camera is missing.
                wCam.ApplyViewMode(s.cameraViewMode);
                // Five sensitivity steps, so index 2 keeps the base speed of 1.
                float[] sens = { 0.5f, 0.75f, 1f, 1.3f, 1.6f };
                wCam.OrbitSensitivity = sens[Mathf.Clamp(s.camSensIdx, 0, sens.Length - 1)];
                wCam.WheelControlsQuickSlot = s.wheelQuickSlot;
            }
            // One three-step table serves both character and background sight. For example, level
            // 1 gives 0.85.
            float[] cOpt = { 0.65f, 0.85f, 1.05f };
            OptCharSightMultiplier = cOpt[Mathf.Clamp(s.charSight, 0, cOpt.Length - 1)];
            OptBgSightMultiplier = cOpt[Mathf.Clamp(s.bgSight, 0, cOpt.Length - 1)];
            // Must run after OptBgSightMultiplier is set above, because the layer cull distances
            // read it. Camera.main is used when the flow camera is unavailable.
            ApplyInWorldSightAndFog(RensarenGameFlowManager.Instance?.CameraCtrl?.UnityCamera ?? UnityEngine.Camera.main, s.sightRange);
            // ---- Hiệu ứng & hiển thị ----
            _optShowMonsterNames = s.nameMonster; _optShowDamageNumbers = s.dispDamage;
            _optVoiceEnabled = s.otherVoice;
            // All skill effects are shown only when effectMode is 0.
            OptShowDamageNumbers = s.dispDamage; OptShowAllSkillEffects = s.effectMode == 0;
            OptEffectMode = s.effectMode;
            OptEffectQuality = s.effectQuality;
            OptLightEffect = s.lightEffect;
            OptWeatherEffect = s.weatherEffect;
            OptWaveCloth = s.waveCloth;
            OptShowSelfName = s.nameSelf; OptShowGuildName = s.nameGuild;
            OptShowMonsterNames = s.nameMonster; OptShowNpcNames = s.nameNpc; OptShowBeginnerMark = s.nameBeginner;
            OptAutoSaveEnabled = s.otherAutoSave;
            OptShowMobHpBar = s.dispMobHpBar;
            OptShowDropItemNames = s.dispDropNames;
            OptShowPartyBuffs = s.dispQuickPartyBuff;
            OptAutoPickup = s.otherAutoPickup;
            OptLockHud = s.otherLockHud;
            OptDispGuide = s.dispGuide;
            OptDispNotice = s.dispNotice;
            OptCommSystemMsg = s.commSystemMsg;
            OptDispCharShadow = s.dispCharShadow;
            // Locks or unlocks HUD widget dragging to match the lock option.
            _hud?.SetAllHudWidgetsLocked(s.otherLockHud);
            var pGo = _hud?.World?.PlayerGo;
            if (pGo != null)
            {
                // The true argument includes inactive children, so hidden parts also get the new
                // shadow mode.
                var rs = pGo.GetComponentsInChildren<UnityEngine.Renderer>(true);
                var mode = s.dispCharShadow ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                for (int i = 0; i < rs.Length; i++) if (rs[i] != null) rs[i].shadowCastingMode = mode;
            }
            // Self/Monster/NPC/Other toggles drive visibility — when all of them are off the whole 3D world
            // nameplate layer goes away.
            if (_hud?.World?.WorldNameplateLayer != null)
                _hud.World.WorldNameplateLayer.gameObject.SetActive(
                    s.nameSelf || s.nameMonster || s.nameNpc || s.nameOtherChar);
            // Ngôn ngữ — đồng bộ RensarenLocalization + layout/part taskbar, đổi chữ mọi panel không rebuild UI.
            int prevLang = RensarenLocalization.CurrentLanguageId;
            // The language is saved only when options are applied, not when they are loaded at start.
            RensarenLocalization.SetLanguage(s.langId, applyDisplayMode);
            // When the language id is unchanged, titles and live text are refreshed here directly.
            if (s.langId == prevLang)
            {
                UpdateLocalizedWindowTitles();
                ApplyLiveLocalizationEverywhere();
            }
        }

        /// <summary>● Exposure + Bloom global (RENSAREN LPTEnvironmentSet: PostProcessLight / bloom thresholds).</summary>
        private static void ApplyUrpExposureAndBloom(int brightnessLevel, bool bloomEnabled)
        {
            // Every step is inside this catch-all, so any failure stops the remaining steps
            // without an error.
            try
            {
                // Bloom riêng (component "*Bloom*") — Lighting chi phối cả Bloom và Color Adjustments/Vignette.
                foreach (var vol in UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None))
                {
                    // The instance profile is tried before the shared one. A volume with neither
                    // is skipped.
                    var prof = vol?.profile ?? vol?.sharedProfile;
                    if (prof == null || prof.components == null) continue;
                    for (int i = 0; i < prof.components.Count; i++)
                    {
                        var c = prof.components[i];
                        if (c == null) continue;
                        // Case-insensitive substring match on the type name, so any component type
                        // whose name contains "Bloom" is toggled.
                        if (c.GetType().Name.IndexOf("Bloom", System.StringComparison.OrdinalIgnoreCase) >= 0)
                            c.active = bloomEnabled;
                    }
                }
                // PostProcessing UI toggle must see m_RenderPostProcessing=1 — enable only, never force a global render-scale downsample.
                var appCam = RensarenGameFlowManager.Instance?.CameraCtrl?.UnityCamera ?? UnityEngine.Camera.main;
                if (appCam != null)
                {
                    var cd = UnityEngine.Rendering.Universal.CameraExtensions.GetUniversalAdditionalCameraData(appCam);
                    // Post-processing is only ever turned on here, never off, so disabling bloom
                    // leaves the camera still rendering post effects.
                    if (cd != null && !cd.renderPostProcessing) cd.renderPostProcessing = true;
                }
                // Brightness slider (client SilkroadWindow → FogOfW gamma): global ColorAdjustments in-world.
                if (_rensarenBrightnessVolume == null)
                {
                    // Created once and kept with DontDestroyOnLoad, so later calls reuse it across
                    // scene loads. Priority 99 lets it override lower-priority global volumes.
                    var go = new GameObject("RensarenGlobalBrightnessVolume");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _rensarenBrightnessVolume = go.AddComponent<Volume>();
                    _rensarenBrightnessVolume.isGlobal = true;
                    _rensarenBrightnessVolume.priority = 99f;
                    var prof = ScriptableObject.CreateInstance<VolumeProfile>();
                    // Keeps the ColorAdjustments reference so later calls can change values
                    // without searching the profile.
                    _rensarenBrightnessColorAdj = prof.Add<ColorAdjustments>(overrides: true);
                    _rensarenBrightnessVolume.profile = prof;
                }
                if (_rensarenBrightnessColorAdj != null)
                {
                    // Levels clamp to 0..4. Level 3, for example, sets post-exposure 0.58 and
                    // contrast 6.
                    int clam = Mathf.Clamp(brightnessLevel, 0, 4);
                    float[] post = { -0.75f, -0.30f, 0.22f, 0.58f, 1.05f };
                    float[] cont = { -4f, -1f, 3f, 6f, 10f };
                    _rensarenBrightnessColorAdj.active = true;
                    _rensarenBrightnessColorAdj.postExposure.overrideState = true;
                    _rensarenBrightnessColorAdj.postExposure.value = post[clam];
                    _rensarenBrightnessColorAdj.contrast.overrideState = true;
                    _rensarenBrightnessColorAdj.contrast.value = cont[clam];
                }
            }
            catch { /* URP/PostFX optional — runtime PC build may omit Volume profiles */ }
        }

        void ApplyLiveLocalizationEverywhere()
        {
            // Re-entry guard: a refresh triggered from inside this method returns at once. The
            // finally block clears it even when a step throws.
            if (_applyingLiveLoc) return;
            _applyingLiveLoc = true;
            try
            {
                int langId = RensarenLocalization.CurrentLanguageId;
                // Database text is switched first, so the nameplate and HUD refreshes below read
                // names in the new language.
                RensarenWorldDatabase.Instance?.ApplyLanguage(langId);
                var world = _hud?.World;
                if (world != null)
                {
                    // Null lists and null entries are skipped, so partly loaded worlds do not stop
                    // the refresh.
                    if (world.ActiveMobs != null)
                        for (int i = 0; i < world.ActiveMobs.Count; i++)
                            world.ActiveMobs[i]?.RefreshNameplateText();
                    if (world.ActiveNpcs != null)
                        for (int i = 0; i < world.ActiveNpcs.Count; i++)
                            world.ActiveNpcs[i]?.RefreshNameplateText();
                    world.CompanionCtrl?.RefreshPetNameplateText();
                    world.PlayerCtrl?.ForceRefreshPlayerNameplate();
                }
                // Dropped-item nameplates are refreshed through a static call, so this step runs
                // even without a world.
                RensarenWorldLootDrop.RefreshAllNameplates();
                // An open tooltip is rechecked or hidden, so it does not keep text in the old
                // language.
                _hud?.RequestTooltipVerifyOrHide();
                UpdateLocalizedWindowTitles();
                _hud?.RefreshPlayerMiniInfo();
                _hud?.RefreshTargetWindow();
                _hud?.RefreshZoneHeader();
                _hud?.RefreshBottomBarTelemetry();
                _hud?.RefreshQuickBar();
                _hud?.RefreshQuestTracker();
                _hud?.RefreshCosHud();
                _hud?.RefreshQuickPartyHud();
                _hud?.RefreshCombatAssistHud();
                // Open windows are rebuilt after the HUD parts above.
                RefreshOpenWindows();
                // Canvas UI không thuộc HUD_Root (Game Document...).
                var canvases = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
                for (int i = 0; i < canvases.Length; i++)
                    if (canvases[i] != null && canvases[i].isRootCanvas)
                        RensarenLocalization.ApplyToHierarchy(canvases[i].transform);
                // The HUD's own localization pass runs last, after the generic hierarchy pass.
                _hud?.RefreshHudLocalization();
            }
            finally
            {
                _applyingLiveLoc = false;
            }
        }

        void UpdateLocalizedWindowTitles()
        {
            // Looks for a Text at child path Header/Title and does nothing when the window or
            // label is missing.
            void SetTitle(GameObject win, string txt)
            {
                var t = win != null ? win.transform.Find("Header/Title")?.GetComponent<UnityEngine.UI.Text>() : null;
                if (t != null) t.text = txt;
            }
            // T takes a key and the text used when the key has no entry.
            SetTitle(_sysWin, RensarenLocalization.T("sys_title", "Hệ thống"));
            SetTitle(_optWin, RensarenLocalization.T("opt_title", "Tùy chọn"));
            SetTitle(_helpWin, RensarenLocalization.T("sys_help", "Trợ giúp & Hỗ trợ"));
        }

        /// <summary>
        /// The button is anchored and pivoted at the parent's top-left, so pos is measured from
        /// that corner.
        /// </summary>
        Button MakeSysMenuButton(Transform parent, string name, Vector2 pos, Vector2 size, string label, System.Action onClick)
        {
            var r = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size, Color.white, 1f, false);
            var img = r.GetComponent<UnityEngine.UI.Image>();
            // Falls back to the common mid button sprite. If both are missing, the solid brown
            // color below is used.
            var sys = UiSp("interface/system/sys_button.png") ?? UiSp("interface/ifcommon/com_mid_button02.png");
            img.sprite = sys;
            // Sliced only when the sprite has borders, so borderless art stretches as a simple
            // image.
            if (sys != null && sys.border.sqrMagnitude > 0.1f)
                img.type = UnityEngine.UI.Image.Type.Sliced;
            if (sys == null) img.color = new Color(0.24f, 0.20f, 0.12f, 1f);
            var t = _hud.MakeText(r, "Lbl", Vector2.zero, size, 11, TextAnchor.MiddleCenter, new Color(0.996f, 0.984f, 0.847f, 1f), bold: true);
            t.fontStyle = FontStyle.Bold;
            t.text = label;
            var btn = r.gameObject.AddComponent<UnityEngine.UI.Button>();
            btn.targetGraphic = img;
            // Sets the button's sprite state from the system button source.
            RensarenUiFactory.ApplyButtonSpriteState(btn, "interface/system/sys_button.ddj");
            // The click sound plays before the callback, and a null callback only plays the sound.
            btn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
            return btn;
        }

        /// <summary>
        /// Unlike MakeSysMenuButton, no sprite state is applied. The tint colors the box and also
        /// serves as the fallback color.
        /// </summary>
        Button MakeSysPk2Btn(Transform parent, string name, Vector2 pos, Vector2 size, string label, System.Action onClick, Color? tint = null, int fontSize = 11)
        {
            var r = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size, tint ?? Color.white, 1f, false);
            var img = r.GetComponent<UnityEngine.UI.Image>();
            var pk2 = UiSp("interface/ifcommon/com_button.png");
            img.sprite = pk2;
            if (pk2 != null && pk2.border.sqrMagnitude > 0.1f)
                img.type = UnityEngine.UI.Image.Type.Sliced;
            // When the sprite is missing, the tint is used if given, else a dark brown.
            if (pk2 == null) img.color = tint ?? new Color(0.22f, 0.18f, 0.10f, 1f);
            var t = _hud.MakeText(r, "Lbl", Vector2.zero, size, fontSize, TextAnchor.MiddleCenter, new Color(1f, 0.96f, 0.82f, 1f), bold: true);
            t.fontStyle = FontStyle.Bold;
            t.text = label;
            var btn = r.gameObject.AddComponent<UnityEngine.UI.Button>();
            btn.targetGraphic = img;
            btn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
            return btn;
        }
    }
}

/*
 * Shows the full-screen loading screen used when entering the world and when teleporting, and
 * builds its UI lazily on first use. Two modes share one gauge. Outside code drives teleport mode
 * through ShowAuthenticTeleportScreen, SetTeleportProgress and HideAuthenticTeleportScreen.
 * BeginWorldLoad instead runs the LoadSequence coroutine, which preloads data, calls the supplied
 * world-init routine and then hides the screen itself. Progress calls set _targetFill and may jump
 * _displayedFill part way, and Update eases the rest each frame while either mode is active; when
 * no city artwork resolves, an animated emblem is shown instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.Outer
{
    /// <summary>
    /// Màn loadscreen vào thế giới 
    /// </summary>
    public class Step6LoadingMissionUI : MonoBehaviour
    {
        private RensarenGameFlowManager _flow;
        private RectTransform _root;
        private Image _bgImage;
        private Image _startAnimImg;
        /// <summary>
        /// Ten emblem animation frames, filled in BuildUi; any entry may stay null when the catalog
        /// lacks that sprite.
        /// </summary>
        private Sprite[] _startFrames = new Sprite[10];
        private Image _gaugeFill;
        private Text _statusLabel;
        private Coroutine _loadRoutine;
        private bool _uiBuilt;
        /// <summary>
        /// Gauge value currently on screen; Update moves it toward _targetFill only while
        /// _manualTeleportMode is true or _loadRoutine is set.
        /// </summary>
        private float _displayedFill;
        private float _targetFill;
        /// <summary>
        /// True between ShowAuthenticTeleportScreen and HideAuthenticTeleportScreen, so Update
        /// keeps easing the gauge even though no load coroutine is running.
        /// </summary>
        private bool _manualTeleportMode;

        /// <summary>
        /// Stores the flow manager and hides the screen; the UI is built only when a show method
        /// first runs.
        /// </summary>
        public void Initialize(RensarenGameFlowManager flow)
        {
            _flow = flow;
            gameObject.SetActive(false);
        }

        private void EnsureUiBuilt()
        {
            // The flag is set before BuildUi runs, so the canvas is built at most once per
            // component.
            if (_uiBuilt)
                return;
            _uiBuilt = true;
            BuildUi();
        }

        private void BuildUi()
        {
            // The catalog may be null, in which case every sprite lookup below yields null and the
            // panels are built without art.
            var cat = RensarenDatabase.Instance.Catalog;
            _root = RensarenScreenScaler.CreateFullCanvas("Step6_LoadingCanvas", 920);
            _root.SetParent(transform, false);
            _root.localPosition = Vector3.zero;
            _root.localScale = Vector3.one;

            // The D2 format produces paths start_loading_01 through start_loading_10.
            for (int i = 0; i < 10; i++)
                _startFrames[i] = cat?.GetUiSprite($"interface/loading/start_loading_{i + 1:D2}.ddj");

            // Full-screen black layer beneath the artwork; it fills any area the background leaves
            // uncovered and, unlike the images above it, is a raycast target.
            var opaque = new GameObject("BlackBacking");
            opaque.transform.SetParent(_root, false);
            var opr = opaque.AddComponent<RectTransform>();
            opr.anchorMin = Vector2.zero;
            opr.anchorMax = Vector2.one;
            opr.offsetMin = Vector2.zero;
            opr.offsetMax = Vector2.zero;
            var opImg = opaque.AddComponent<Image>();
            opImg.color = Color.black;
            opImg.raycastTarget = true;

            var bgGo = new GameObject("LoadingBg");
            bgGo.transform.SetParent(_root, false);
            var bgRt = bgGo.AddComponent<RectTransform>();
            bgRt.anchorMin = Vector2.zero;
            bgRt.anchorMax = Vector2.one;
            bgRt.offsetMin = Vector2.zero;
            bgRt.offsetMax = Vector2.zero;
            _bgImage = bgGo.AddComponent<Image>();
            _bgImage.preserveAspect = false;
            _bgImage.raycastTarget = false;
            // EnvelopeParent at 4:3 enlarges the background until it covers the canvas and crops
            // whichever side overflows, so preserveAspect stays off on the image itself.
            var bgFit = bgGo.AddComponent<AspectRatioFitter>();
            bgFit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            bgFit.aspectRatio = 4f / 3f;

            // The emblem starts hidden, and the show methods turn it on only when no background
            // sprite was found.
            var emblemRt = RensarenScreenScaler.CreateCenteredPanel(_root, "StartLoadingEmblem", 400, 148, _startFrames[0]);
            emblemRt.anchoredPosition = new Vector2(0f, 40f);
            _startAnimImg = emblemRt.GetComponent<Image>();
            if (_startAnimImg == null) _startAnimImg = emblemRt.gameObject.AddComponent<Image>();
            _startAnimImg.preserveAspect = true;
            _startAnimImg.raycastTarget = false;
            _startAnimImg.gameObject.SetActive(false);

            var frameSpr = cat?.GetUiSprite("interface/loading/loading_form.ddj");
            // The bar frame is anchored to the bottom centre with its pivot on its own bottom
            // edge, so it sits 124 units above the screen bottom at any height.
            var loadingFrame = RensarenScreenScaler.CreateCenteredPanel(_root, "LoadingFrame", 1121, 64, frameSpr);
            loadingFrame.anchorMin = new Vector2(0.5f, 0f);
            loadingFrame.anchorMax = new Vector2(0.5f, 0f);
            loadingFrame.pivot = new Vector2(0.5f, 0f);
            loadingFrame.anchoredPosition = new Vector2(0f, 124f);

            RensarenScreenScaler.ScaleHudWidget(loadingFrame, 1.15f);

            // A horizontally filled image: a fillAmount from 0 to 1 reveals the bar from the left,
            // and every progress path writes this value.
            var fillRt = RensarenScreenScaler.CreatePanel(loadingFrame, "GaugeFill", 28, 14, 1064, 20,
                cat?.GetUiSprite("interface/loading/gauge_loading.ddj"));
            _gaugeFill = fillRt.GetComponent<Image>();
            if (_gaugeFill == null) _gaugeFill = fillRt.gameObject.AddComponent<Image>();
            _gaugeFill.type = Image.Type.Filled;
            _gaugeFill.fillMethod = Image.FillMethod.Horizontal;
            _gaugeFill.fillAmount = 0f;
            _gaugeFill.raycastTarget = false;

            var nowLoadingSpr = cat?.GetUiSprite("interface/loading/nowloading.ddj");
            var badgeRt = RensarenScreenScaler.CreatePanel(loadingFrame, "NowLoadingBadge", 28, -32, 144, 20, nowLoadingSpr);
            RensarenScreenScaler.ScaleHudWidget(badgeRt, 1.25f);
            if (badgeRt.TryGetComponent<Image>(out var nlImg))
            {
                nlImg.preserveAspect = true;
                nlImg.raycastTarget = false;
            }

            // Chữ trạng thái
            _statusLabel = RensarenUiFactory.CreateRensarenText(_root, "LoadDetail",
                0, 0, 820, 32, "", 16, TextAnchor.MiddleCenter, new Color(0.95f, 0.9f, 0.72f, 0.95f));
            // Anchored the same way as the bar frame but 72 units above the bottom, which places
            // it beneath the frame.
            _statusLabel.raycastTarget = false;
            var statusRt = _statusLabel.rectTransform;
            statusRt.anchorMin = new Vector2(0.5f, 0f);
            statusRt.anchorMax = new Vector2(0.5f, 0f);
            statusRt.pivot = new Vector2(0.5f, 0f);
            statusRt.anchoredPosition = new Vector2(0f, 72f);
        }

        /// <summary>
        /// Maps a city id to a loading artwork path and loads that sprite. Ids 35 and 45 share one
        /// image, as do 5 and 70. Any unlisted id uses the China or Europe default chosen by
        /// isEuropeFallback; for example, cityId 99 with the flag set resolves the constantinople
        /// file.
        /// </summary>
        public static Sprite ResolveCityLoadingArtwork(int cityId, bool isEuropeFallback = false)
        {
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null) return null;
            string file = cityId switch
            {
                1 => "interface/loading/loading_zangan.ddj",
                2 => "interface/loading/loading_dunwhang.ddj",
                5 => "interface/loading/loading_hotan.ddj",
                20 => "interface/loading/loading_constantinople.ddj",
                25 => "interface/loading/loading_samarkand.ddj",
                30 => "interface/loading/loading_desert.ddj",
                35 => "interface/loading/loading_loksan.ddj",
                40 => "interface/loading/loading_alex.ddj",
                45 => "interface/loading/loading_loksan.ddj",
                50 => "interface/loading/loading_pharaoh.ddj",
                55 => "interface/loading/loading_valley.ddj",
                60 => "interface/loading/loading_china_1.ddj",
                65 => "interface/loading/loading_dungeons_donwhang.ddj",
                70 => "interface/loading/loading_hotan.ddj",
                75 => "interface/loading/loading_thiefzone.ddj",
                _ => isEuropeFallback ? "interface/loading/loading_constantinople.ddj" : "interface/loading/loading_zangan.ddj"
            };
            var spr = cat.GetUiSprite(file);
            // If the city's sprite is missing, tries the region's general artwork and then the
            // default. The result can still be null, which callers treat as the cue to show the
            // emblem animation.
            if (spr == null)
                spr = cat.GetUiSprite(isEuropeFallback ? "interface/loading/loading_europe_1.ddj" : "interface/loading/loading_china_1.ddj")
                       ?? cat.GetUiSprite("interface/loading/loading_default.ddj");
            return spr;
        }

        private  void Update()
        {
            if (!gameObject.activeInHierarchy) return;
            if (_manualTeleportMode || _loadRoutine != null)
            {
                // Moves at 3.8 units per unscaled second, so a full sweep from 0 to 1 takes about
                // 0.26 s and still runs while Time.timeScale is 0.
                _displayedFill = Mathf.MoveTowards(_displayedFill, _targetFill, Time.unscaledDeltaTime * 3.8f);
                if (_gaugeFill != null)
                    _gaugeFill.fillAmount = _displayedFill;
            }
            // Animates only while the emblem is visible and at least its first frame has loaded.
            if (_startAnimImg != null && _startAnimImg.gameObject.activeSelf && _startFrames[0] != null)
            {
                // Runs at ten frames per second. At unscaledTime 2.37, floor(23.7) = 23 and 23 %
                // 10 = 3, which selects the fourth sprite; a null frame leaves the previous sprite
                // in place.
                int frame = Mathf.FloorToInt(Time.unscaledTime * 10f) % _startFrames.Length;
                if (_startFrames[frame] != null) _startAnimImg.sprite = _startFrames[frame];
            }
        }

        /// <summary>Màn hình dịch chuyển với ảnh nền theo thành phố và thanh tiến trình.</summary>
        public void ShowAuthenticTeleportScreen(int cityId, string cityName, bool isEuropeFallback = false)
        {
            EnsureUiBuilt();
            // Any running world load is stopped, so its progress reports and this screen's cannot
            // both drive the gauge.
            if (_loadRoutine != null)
            {
                StopCoroutine(_loadRoutine);
                _loadRoutine = null;
            }

            _manualTeleportMode = true;
            // The gauge opens slightly filled and eases toward 0.08 until SetTeleportProgress
            // reports more.
            _displayedFill = 0.05f;
            _targetFill = 0.08f;
            gameObject.SetActive(true);
            _bgImage.sprite = ResolveCityLoadingArtwork(cityId, isEuropeFallback);
            if (_startAnimImg != null)
                _startAnimImg.gameObject.SetActive(_bgImage.sprite == null && _startFrames[0] != null);
            if (_gaugeFill != null)
                _gaugeFill.fillAmount = _displayedFill;
            if (_statusLabel != null) _statusLabel.text = string.IsNullOrEmpty(cityName) ? "" : cityName;
        }

        /// <summary>
        /// Unlike SetLoadProgressTarget, this method lets the target drop. The displayed value
        /// jumps only when the target is ahead, by 55% of the gap, and Update eases the rest in
        /// either direction. Example: displayed 0.10 with progress 0.5 becomes 0.10 + 0.55 × 0.40 =
        /// 0.32 at once. A null or empty subtitle keeps the current text.
        /// </summary>
        public void SetTeleportProgress(float progress01, string subtitle = null)
        {
            _targetFill = Mathf.Clamp01(progress01);
            if (_targetFill > _displayedFill)
                _displayedFill = Mathf.Lerp(_displayedFill, _targetFill, 0.55f);
            if (_gaugeFill != null)
                _gaugeFill.fillAmount = _displayedFill;
            if (_statusLabel != null && !string.IsNullOrEmpty(subtitle))
                _statusLabel.text = subtitle;
        }

        /// <summary>
        /// Leaves the gauge full as the screen hides; the next show call resets the fill.
        /// </summary>
        public void HideAuthenticTeleportScreen()
        {
            _manualTeleportMode = false;
            if (_gaugeFill != null)
                _gaugeFill.fillAmount = 1f;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Starts world-load mode. It picks the starting city's artwork, status line and town
        /// music, then runs LoadSequence, which calls worldInitRoutine and hides the screen when it
        /// finishes.
        /// </summary>
        public void BeginWorldLoad(RensarenSavedCharacter ch, Func<RensarenSavedCharacter, Action<float>, IEnumerator> worldInitRoutine)
        {
            EnsureUiBuilt();
            _manualTeleportMode = false;
            gameObject.SetActive(true);
            bool isEurope = ch.race == 1;
            // A cityId of 0 or below falls back to city 20 for race 1 and to city 1 otherwise.
            int startCity = ch.cityId > 0 ? ch.cityId : (isEurope ? 20 : 1);
            _bgImage.sprite = ResolveCityLoadingArtwork(startCity, isEurope);
            if (_startAnimImg != null)
                _startAnimImg.gameObject.SetActive(_bgImage.sprite == null && _startFrames[0] != null);
            _gaugeFill.fillAmount = 0f;

            string raceLabel = isEurope ? "Constantinople (Châu Âu)" : "Trường An (Trung Hoa)";
            string music = isEurope ? "easterneurope_town.ogg" : "jangan_town.ogg";
            _statusLabel.text = $"{raceLabel}  •  {ch.characterName} (Cấp {ch.level})";

            RensarenAudioManager.Instance?.PlayGateIn();
            RensarenAudioManager.Instance?.PlayBgm(music, 1.5f);

            // Replaces any earlier load coroutine so that only one sequence updates _targetFill.
            if (_loadRoutine != null) StopCoroutine(_loadRoutine);
            _loadRoutine = StartCoroutine(LoadSequence(ch, worldInitRoutine));
        }

        /// <summary>
        /// Raises the target but never lowers it, because it takes the maximum with the old target,
        /// so later smaller reports cannot move the gauge back. Unless immediate is set, the
        /// displayed value closes 35% of the gap now and Update eases the rest; for example,
        /// displayed 0.20 with p01 0.24 becomes 0.214.
        /// </summary>
        private void SetLoadProgressTarget(float p01, bool immediate = false)
        {
            _targetFill = Mathf.Clamp01(Mathf.Max(_targetFill, p01));
            if (immediate || _targetFill > _displayedFill)
            {
                if (immediate)
                    _displayedFill = _targetFill;
                else
                    _displayedFill = Mathf.Lerp(_displayedFill, _targetFill, 0.35f);
            }
            if (_gaugeFill != null)
                _gaugeFill.fillAmount = _displayedFill;
        }

        private IEnumerator LoadSequence(RensarenSavedCharacter ch, Func<RensarenSavedCharacter, Action<float>, IEnumerator> worldInitRoutine)
        {
            // Background asset loading runs at high priority during the sequence, and the previous
            // setting is restored once world init returns.
            var prevPrio = Application.backgroundLoadingPriority;
            Application.backgroundLoadingPriority = ThreadPriority.High;

            _displayedFill = 0.04f;
            _targetFill = 0.06f;
            if (_gaugeFill != null) _gaugeFill.fillAmount = _displayedFill;
            // Yields one frame so the screen renders before preloading starts.
            yield return null;

            // 1) Nạp trước các phần dữ liệu thế giới
            for (int step = 0; step < 3; step++)
            {
                RensarenWorldDatabase.Instance.PreloadSection(step);
                SetLoadProgressTarget(0.06f + ((step + 1) * 0.045f));
                yield return null;
            }

            bool isEurope = ch.race == 1;
            // An unknown cityId falls back to the race's starter city. The artwork and status text
            // change only when some city is found.
            var city = RensarenWorldDatabase.Instance.GetCity(ch.cityId) ?? RensarenWorldDatabase.Instance.GetStarterCity((RensarenRace)ch.race);
            if (city != null)
            {
                _bgImage.sprite = ResolveCityLoadingArtwork(city.id, isEurope);
                if (_statusLabel != null)
                    _statusLabel.text = $"{city.name}  •  {ch.characterName} (Cấp {ch.level})";
            }

            var cat0 = RensarenDatabase.Instance?.Catalog;
            if (cat0 != null)
            {
                string charBundle = isEurope ? "models_chars_eu" : "models_chars_ch";
                // City ids 20 and above use the west mob bundle except 30, 35, 45, 60, 65 and 70.
                // For example, city 25 gets west; city 30, city 5 and a missing city get east.
                string mobBundle = (city != null && city.id >= 20 && city.id != 30 && city.id != 35 && city.id != 45 && city.id != 60 && city.id != 65 && city.id != 70)
                    ? "models_mobs_west" : "models_mobs_east";
                string mapCluster = city != null ? cat0.GetMapBundleName(city.cluster) : null;
                var preloadList = new List<string>(5) { "ui_hud", charBundle, "models_npcs_cos", mobBundle };
                if (!string.IsNullOrEmpty(mapCluster)) preloadList.Add(mapCluster);
                // The bundle preload runs as its own coroutine and is not awaited, so the sequence
                // continues while bundles are still loading.
                StartCoroutine(cat0.PreloadBundlesAsync(preloadList.ToArray()));
            }

            // 0.24 marks the end of the preload phase; world init then fills the range from 0.24
            // to 0.99.
            SetLoadProgressTarget(0.24f);
            yield return null;

            if (worldInitRoutine != null)
            {
                // The callback maps init progress p in 0..1 to 0.24 + 0.75p, so p = 0.5 gives
                // 0.615 and p = 1 gives 0.99; the final step to 1 is set below.
                yield return worldInitRoutine(ch, (p) =>
                {
                    SetLoadProgressTarget(0.24f + (p * 0.75f));
                });
            }

            Application.backgroundLoadingPriority = prevPrio;

            // Snaps the gauge to full, then waits for the end of this frame and one more frame so
            // the full bar is drawn before the screen hides.
            SetLoadProgressTarget(1f, immediate: true);
            yield return new WaitForEndOfFrame();
            yield return null;

            // Clearing the handle stops Update's easing and marks that no load is running.
            _loadRoutine = null;
            gameObject.SetActive(false);
        }
    }
}

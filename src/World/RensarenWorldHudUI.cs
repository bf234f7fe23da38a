/*
 * Holds the field state of a HUD MonoBehaviour and adds static helpers that load and cache
 * sprites, map world positions onto city and continent map UVs, size the minimap, and pick a
 * weapon icon name. Each sprite loader first checks a name-keyed dictionary, then loads from a
 * Resources folder, building a Sprite from a raw Texture2D when it has to, and caches only
 * non-null results. The sheet slicers build on PmiOrigSp and cut a texture into a grid from the
 * top row down. The map helpers turn world x/z into region coordinates by dividing by 1920 and
 * adding the city origin, then apply either a fitted linear map or a min/max range. Public methods
 * let other code reset or lock every draggable widget and react to equipment changes.
 */
using System;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        private RensarenWorldWindowsUI _windows;
        private GameObject _hudRoot;

        // Bottom-left PMI NotiWND93 (#5024): player portrait + name / Lv. The
        // button columns (다시하기 / 문하생 / 소비아이템 / 채팅 / 일반 / 시스템) live
        // as separate ImgButtonSet11 widgets lower on the action bar matching
        // the source layout — keeping them here too would just double up.
        private Text _pmiNameText;
        private Text _pmiLvText;
        private Button _pmiPlusBtn;
        private Image _pmiPortrait;
        private RawImage _pmiPortrait3DRaw;
        private RensarenPmiLivePortraitStage _pmiLivePortrait;
        private Image _pmiLowHpWarnGlow;
        private Image _pmiRaceMark;
        private Image _pmiPartyLeaderMark;
        private Image _pmiZerkFaceGlow;
        private Image _pmiHwanFrameGlow;
        private Image _pmiHpCautionImg;
        private Image _pmiMpCautionImg;
        private Image _pmiHpFill;
        private Image _pmiMpFill;
        private Text _pmiHpText;
        private Text _pmiMpText;
        private Transform _buffStrip;
        private float _uiBadgePollAt;
        private float _pmiBurnAnimAccum;
        private int _pmiBurnAnimTick;
        private Material _pmiBurnAdditiveMat;
        private float _pmiHwanGlowAlpha;
        private bool _pmiWasBerserkActive;
        private Button _zerkBtn;
        private Image _zerkBtnImg;
        private GameObject _pmiCInfoPanel;
        private Text _pmiCInfoStr, _pmiCInfoInt;
        private Text _pmiCInfoPhyAtk, _pmiCInfoPhyDef;
        private Text _pmiCInfoMagAtk, _pmiCInfoMagDef;
        private Text _pmiCInfoPhyBal, _pmiCInfoMagBal;
        private Text _pmiCInfoHit, _pmiCInfoParry;

        private Sprite[] _pmiBurnFrames1;
        private Sprite[] _pmiBurnFrames2;

        // Quick party HP / MP bars — hQPMINotiWND1 canvas (211×66), text BIT_18/555
        private GameObject _quickPartyRoot;
        private RectTransform _quickPartyRt;
        private RensarenDraggableHudWidget _quickPartyDrag;
        private Image _quickPartyLockImg;
        private Image _quickPartyModeImg;
        private Text _quickPartyHdrText;
        private Text _quickPartyCollapseTxt;
        private GameObject _quickPartySoloHintGo;
        private bool _quickPartyCollapsed;
        private bool _quickPartyLocked;
        private GameObject _cosHudRoot;
        private RectTransform _cosHudRt;
        private Transform _cosHudBody;
        private RensarenDraggableHudWidget _cosHudDrag;
        private float _cosHudPollAt;
        private Image _cosHudActiveHgpFill;
        private Sprite[] _pmiHpCautionFrames;
        private Sprite[] _pmiMpCautionFrames;
        private int _selectedCosHudItemId;
        private const float QuickPartySlotScale = 0.88f;
        private const float QuickPartySlotStrideCompact = 38.5f;
        private const float QuickPartySlotStrideWithBuffs = 50f;
        private const int QuickPartyMaxBuffIcons = 7;
        private const float QuickPartyCardW = 146f;
        private const float QuickPartyHdrW = 150f;
        private const float QuickPartyColStepX = 152f;
        private float _partyVitalPollAt;
        private float _partyProxPollAt;

        // Native target frame.
        private const float TargetWinScale = 1.05f;
        private GameObject _targetWin;
        private RectTransform _targetFrameRt;
        private Image _targetFrameImg;
        private Image _targetGemImg;
        private Text _targetNameText;
        private GameObject _targetSpecialRowGo;
        private RectTransform _targetGradeCenterRowRt;
        private Text _targetLevelText;
        private Image _targetGradeIconImg;
        private Text _targetSubText;
        private Image _targetHpFill;
        private RectTransform _targetDebuffRt;
        private Transform _targetDebuffStrip;

        // Minimap — 지역명 + 좌표 두 줄 컴팩트 바.
        private Text _mmZoneText;
        private Text _mmCoordText;
        private RectTransform _mmMapImgRt;
        private RawImage _mmMapRaw;
        private RectTransform _mmPlayerDot;
        private Transform _mmMarkersParent;
        private RectTransform _mmMaskRt;
        private float _combatAssistPollAt;
        private float _mmRadarPollAt;
        private float _cdUiPollAt;
        private float _netReachPollAt;
        private const int MaxMmMobDots = 128;
        private const int MaxMmUniqueDots = 8;
        private const int MaxMmPetDots = 3;

        private RensarenDraggableHudWidget MakeHudDraggable(RectTransform target, string key)
        {
            return null;
        }

        /// <summary>
        /// Resets every widget in _draggableHudWidgets and skips null entries through the
        /// null-conditional call. PlayerPrefs.Save runs once after the loop, so any preference
        /// changes made during the resets are written in a single flush rather than once per
        /// widget.
        /// </summary>
        public void ResetAllHudWidgetPositions()
        {
            for (int i = 0; i < _draggableHudWidgets.Count; i++) _draggableHudWidgets[i]?.ResetToDefault();
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Sets the same Locked value on every non-null widget in the list. Unlike
        /// ResetAllHudWidgetPositions, it does not call PlayerPrefs.Save.
        /// </summary>
        public void SetAllHudWidgetsLocked(bool locked)
        {
            for (int i = 0; i < _draggableHudWidgets.Count; i++)
                if (_draggableHudWidgets[i] != null) _draggableHudWidgets[i].Locked = locked;
        }

        /// <summary>
        /// Fans one equipment change out to three consumers in order: the windows UI, the live
        /// portrait (which is resynced with the flag set to true), and the main attack weapon icon.
        /// If World or Stats is missing, the null-conditional chain passes null character data to
        /// the last two calls instead of throwing.
        /// </summary>
        public void NotifyEquipmentChanged()
        {
            _windows?.NotifyEquipmentChanged();
            _pmiLivePortrait?.SyncCharacter(World?.Stats?.CharData, true);
            RefreshMainAttackWeaponIcon(World?.Stats?.CharData);
        }

        // Quest tracker (under minimap, visible only on active quest)
        private GameObject _questTrackerBox;
        private Text _questTrackerText;
        private Button _qtActionBtn;
        private Image _qtActionBgImg;
        private Text _qtActionLabel;
        private Button _qtAbandonBtn;
        private Text _qtAbandonLabel;
        private int _qtPrimaryQuestId;

        private Image _hudMailboxIcon;
        private GameObject _hudMailboxBadgeGo;
        private Text _hudMailboxBadgeText;
        private bool _hudMailboxHasUnread;
        private GameObject _mobileHudGo;
        private Image _bottomExpFill;
        private Image _bottomSpExpFill;
        private Text _bottomExpStatusText;
        private Text _bottomNetStatusText;
        private Text _bottomRegionTimeText;
        private Image _hudTelExpIcon, _hudTelPingIcon, _hudTelFpsIcon, _hudTelClockIcon;
        private Text _hudTelPingText, _hudTelFpsText, _hudTelClockText, _hudTelWeatherText;
        private Sprite[] _telExpIcons, _telPingIcons, _telFpsIcons, _telClockIcons;
        private float _bottomTelemetryAccum;
        private int _fpsFrameCount;
        private float _fpsAccum;
        private Text _pageCycleText;
        private Image _mainAttackWeaponImg;
        private int _quickPage;
        private Image _hudAutoBg, _hudAutoRing, _hudAutoIcon;
        private Text _hudAutoLabel;
        private Image _hudBerserkBg, _hudBerserkRing, _hudBerserkIcon;
        private Text _hudBerserkLabel;
        private GameObject _hudPkPopupGo;
        private Sprite _pkIconPeace, _pkIconFreePvp, _pkIconMurder;

        /// <summary>
        /// These sprites are static, so one set is shared by every instance of this component
        /// rather than built per HUD.
        /// </summary>
        private static Sprite _circleSprite;
        private static Sprite _pureCircleMaskSprite;
        private static Sprite _slotRimRingedSprite;
        private static Sprite _slotRimPlainSprite;

        private RectTransform _hudBerserkWaveBackRt, _hudBerserkWaveFrontRt;
        private Image _hudBerserkFlameA, _hudBerserkFlameB;

        private GameObject _hudGokuStandingRoot;
        private CanvasGroup _hudGokuStandingCg;
        private RectTransform _hudGokuStandingRt;
        private GameObject _hudGokuChargingRoot;
        private Image _hudGokuChargingImg;
        private RectTransform _hudGokuChargingRt;
        private GameObject _hudGokuGoldHairRoot;
        private Image _hudGokuGoldHairImg;
        private RectTransform _hudGokuGoldHairRt;
        private GameObject _hudGokuSsjRoot;
        private Image _hudGokuSsjImg;
        private RectTransform _hudGokuSsjRt;
        private Image _hudGokuGroundRing;
        private Image _hudGokuLightning;
        private Image _hudGokuShockwave;
        private RectTransform _hudGokuSparksRt;
        private CanvasGroup _hudGokuSparksCg;
        private Sprite[] _hudGokuAuraFrames;
        private bool _gokuStateInitialized;
        private bool _gokuPrevBerserkActive;
        private float _gokuVisualFill01;

        // Nasrun skill button
        private Image _hudNasrunBg, _hudNasrunRing, _hudNasrunIcon, _hudNasrunFlame, _hudNasrunCdMask;
        private Image _brightnessVeilImg;
        private Text _hudNasrunLabel;
        private Sprite _nasrunIdleSprite, _nasrunDemonSprite;

        // RensarenNetUIManager v2 — gear menu bar, main menu, chat, castbar
        private GameObject _gearMenuBar;
        private GameObject _mainMenuPanel;
        private GameObject _chatBoxGo;
        private RectTransform _chatRootRt;
        private Image _chatPanelBgImg;
        private RectTransform _chatBodyRt;
        private RectTransform _chatTopBarRt, _chatInputBarRt;
        private ScrollRect _chatScrollRect;
        private Text _chatLogText;
        private InputField _chatInputField;
        private Text _chatModeBadgeText;
        private Image _chatModeBadgeIcon;
        private GameObject _chatModePopupGo;
        private GameObject _chatFilterPopupGo;
        private int _chatActiveTab;

        // 모바일 버전 채팅 모드 — 옛 CChatCOM::SetCommunityMode(BYTE Mode) [sub_588C60]
        // 채널 전환 + 텍스트 프리픽스 변경.
        //   -1 = 일반 (마을/전체 채팅) : 기본 채널
        //    0 = 파티 채팅
        //    1 = 문파 채팅 (옛 "길드 채팅" → 우리는 Protector/Guild 매핑)
        //  >=2 = 귓속말 (whisper) — target 이름을 사용자가 입력하거나 nametag 클릭으로 설정
        private int _chatSendChannel;

        private bool _chatMinimalMode;
        private GameObject _castBarGo;
        private Image _castFill;
        private Text _castLabel;
        private GameObject _toastGo;
        private RectTransform _toastRt;
        private CanvasGroup _toastCg;
        private Text _toastText;
        private Image _toastRibbonTint;
        private float _toastStartAt;
        private float _toastHideAt;
        private RectTransform _sysFeedStackRt;
        private GameObject _regionViewGo;
        private CanvasGroup _regionViewCg;
        private Text _regionViewNameTxt;
        private Text _regionViewExplainTxt;
        private Text _regionViewLvTxt;
        private GameObject _timerWndGo;
        private CanvasGroup _timerWndCg;
        private Text _timerWndTitleTxt;
        private Image _timerWndDigitImg;
        private Image _timerWndGoImg;
        private Sprite _timerGoSprite;
        private bool _forceStateIconsRefresh;
        private GameObject _deathModal;
        private GameObject _deathWaitBtnGo;
        private Text _deathCityHintText;

        // ─────────────────────────────────────────────────────────────────
        //  SetUpToolTip — RE sub_544550/5447D0 (14-slot BT_140 system)
        // ─────────────────────────────────────────────────────────────────
        private GameObject _tooltipGo;
        private RectTransform _tooltipRt;
        private Image _tooltipSignLeft;
        private Image _tooltipSignRight;
        private bool _verifyTooltipNextLateUpdate;
        private Text _tooltipTitleText;
        private Text _tooltipBodyText;
        private Font _font;

        public Canvas CanvasComp { get; private set; }

        /// Nameplate layer RT — child of CanvasComp. CompactNameTag root must live
        /// under a RectTransform so WorldSpaceFollower can use RectTransformUtility.WorldToScreenPoint.
        public Transform NameplateLayer { get; private set; }

        public RensarenWorldManager World { get; private set; }
        public RensarenWorldWindowsUI Windows => _windows;
        public RensarenVirtualJoystick MobileJoystick { get; private set; }
        public int CurrentQuickPage => _quickPage;

        // ─────────────────────────────────────────────────────────────────
        //  Sprite helpers — load ip_ui atlases via the already-loaded catalog
        // ─────────────────────────────────────────────────────────────────

        /// <summary>Public helper for the NPC Window and other subsystems that also need PAK-extracted atlas frames.</summary>
        public static Sprite AuthUiSp(string name) {
            // A null or empty name returns null straight away, so it is never used as a cache key
            // or a Resources path.
            if (string.IsNullOrEmpty(name)) return null;
            // A cached entry counts only if it still compares non-null under Unity's overloaded
            // equality, so a destroyed sprite is loaded again instead of being returned.
            if (_authUiSpCache.TryGetValue(name, out var sp) && sp != null) return sp;
            sp = Resources.Load<Sprite>("RENSAREN/AuthenticUi/" + name);
            // Failed loads are not cached, so asking for a missing name repeats the Resources.Load
            // on every call.
            if (sp != null) _authUiSpCache[name] = sp;
            return sp;
        }

        /// <summary>리치 NPC 대사 봉투·배지 등 — Capy_UI atlas의 decomposition element.</summary>
        private static Sprite UiSp(string key) =>
            RensarenDatabase.Instance?.Catalog?.GetUiSprite(key);

        /// <summary>Force refresh of state icons on next frame. Call if data didn't update properly.</summary>
        public void RequestStateIconsRefresh() => _forceStateIconsRefresh = true;

        // ─────────────────────────────────────────────────────────────────
        //  City map blueprint helpers — CitySelectUI · minimap CityMapBG RawImage
        // ─────────────────────────────────────────────────────────────────

        public static bool HasCityBlueprint(RensarenCityDef city) =>
            city != null
            && !string.IsNullOrEmpty(city.cityMapTex)
            && city.cityMapDrawW > 0
            && city.cityMapDrawH > 0;

        /// <summary>도시 청사진 RawImage UV — 텍스처의 사용 폭/높이만 표시(아틀라스 균일 배율 보존).</summary>
        public static Rect GetCityMapUvRect(RensarenCityDef city, bool useBlueprint = false)
        {
            // A null city falls back to the full texture rect (0,0,1,1).
            if (city == null) return new Rect(0, 0, 1, 1);
            // The blueprint branch runs only when HasCityBlueprint passes and all four size fields
            // are positive, which rules out dividing by zero below.
            if (useBlueprint && HasCityBlueprint(city)
                && city.cityMapTexW > 0f && city.cityMapTexH > 0f
                && city.cityMapUsedW > 0f && city.cityMapUsedH > 0f)
            {
                // UV origin is bottom-left, so the rect is anchored at y = 1 - uh to show the used
                // top-left part of the texture. For example, used 768×512 on a 1024×1024 texture
                // gives uw 0.75 and uh 0.5, so the rect is (0, 0.5, 0.75, 0.5). Clamp01 caps a
                // used size that exceeds the texture.
                float uw = Mathf.Clamp01(city.cityMapUsedW / city.cityMapTexW);
                float uh = Mathf.Clamp01(city.cityMapUsedH / city.cityMapTexH);
                return new Rect(0f, 1f - uh, uw, uh);
            }
            // When the blueprint is not used or not valid, the same used/texture ratio math is
            // applied to the regular map size fields.
            if (city.mapTexW > 0f && city.mapTexH > 0f && city.mapUsedW > 0f && city.mapUsedH > 0f)
            {
                float uw = Mathf.Clamp01(city.mapUsedW / city.mapTexW);
                float uh = Mathf.Clamp01(city.mapUsedH / city.mapTexH);
                return new Rect(0f, 1f - uh, uw, uh);
            }
            // With no usable size data on either map, the whole texture is shown.
            return new Rect(0, 0, 1, 1);
        }

        /// <summary>월드 좌표 → 도시 맵 UV. useBlueprint 시 텍스처 왼쪽 상단 청사진에서 샘플.</summary>
        public static Vector2 WorldToCityMapUv(RensarenCityDef city, Vector3 worldPos, bool useBlueprint = false)
        {
            // A null city maps to the centre of the map.
            if (city == null) return new Vector2(0.5f, 0.5f);
            // World units are divided by 1920 and added to the city origin to get a region
            // coordinate, and world z supplies the second axis. For example, originRx 100 with
            // world x 960 gives rx 100.5.
            float rx = city.originRx + worldPos.x / 1920f;
            float ry = city.originRy + worldPos.z / 1920f;
            // The fitted blueprint mapping is used only when the x slope magnitude exceeds 0.01.
            if (useBlueprint && HasCityBlueprint(city) && Mathf.Abs(city.cityMapFitAx) > 0.01f)
            {
                // The linear fit turns a region coordinate into a pixel in the draw area, and the
                // result is then divided by the draw size. For example, Ax 136, Bx -13600, rx
                // 100.5 and DrawW 272 give (13668 - 13600) / 272 = 0.25. v is flipped with 1 - v
                // so that increasing pixel rows map to decreasing UV v.
                float u = (city.cityMapFitAx * rx + city.cityMapFitBx) / city.cityMapDrawW;
                float v = (city.cityMapFitAy * ry + city.cityMapFitBy) / city.cityMapDrawH;
                return new Vector2(Mathf.Clamp01(u), Mathf.Clamp01(1f - v));
            }
            // This is the same fitted mapping against the regular map, and it also needs positive
            // draw sizes.
            if (city.mapDrawW > 0 && city.mapDrawH > 0 && Mathf.Abs(city.mapFitAx) > 0.01f)
            {
                float cu = (city.mapFitAx * rx + city.mapFitBx) / city.mapDrawW;
                float cv = (city.mapFitAy * ry + city.mapFitBy) / city.mapDrawH;
                return new Vector2(Mathf.Clamp01(cu), Mathf.Clamp01(1f - cv));
            }
            // The last fallback spreads the min..max region range plus one cell across 0..1 and
            // does not flip v. For example, minRx 100 and maxRx 101 give a span of 2, so rx 100.5
            // maps to 0.25. Max(1, …) keeps the divisor at least 1 when the range is empty or
            // inverted.
            float u2 = (rx - city.mapMinRx) / Mathf.Max(1f, city.mapMaxRx - city.mapMinRx + 1f);
            float v2 = (ry - city.mapMinRy) / Mathf.Max(1f, city.mapMaxRy - city.mapMinRy + 1f);
            return new Vector2(Mathf.Clamp01(u2), Mathf.Clamp01(v2));
        }

        // Minimap 시각 크기 — region 수 × 136 px × 줌 (hud.mm_zoom). 매핑 없는 도시는 404² px.
        private Vector2 ComputeMinimapImageSize(RensarenCityDef city)
        {
            // Each region cell is 136 px scaled by the current zoom, so a city spanning 3×2
            // regions at zoom 1 gives a 408×272 image.
            float unitPx = 136f * _mmZoomScale;
            // The cell-based size is used only when max is not below min on both axes. Otherwise a
            // 404 px square scaled by zoom is returned, including for a null city.
            if (city != null && city.mapMaxRx >= city.mapMinRx && city.mapMaxRy >= city.mapMinRy)
            {
                float wCells = Mathf.Max(1f, city.mapMaxRx - city.mapMinRx + 1f);
                float hCells = Mathf.Max(1f, city.mapMaxRy - city.mapMinRy + 1f);
                return new Vector2(wCells * unitPx, hCells * unitPx);
            }
            return new Vector2(404f * _mmZoomScale, 404f * _mmZoomScale);
        }

        /// <summary>월드 → 대륙맵 UV (행상 지도). originRx/Ry + 경험적 fit.</summary>
        public static Vector2 WorldToContinentMapUv(RensarenCityDef city, Vector3 worldPos)
        {
            // A null city maps to the centre of the continent map.
            if (city == null) return new Vector2(0.5f, 0.5f);
            float rx = city.originRx + worldPos.x / 1920f;
            float ry = city.originRy + worldPos.z / 1920f;
            // Fixed bounds span region x 46..178 and y 70..114 with no v flip. For example, rx 112
            // gives (112 - 46) / 132 = 0.5, and values outside the bounds clamp to the edge.
            float u = (rx - 46f) / 132f;
            float v = (ry - 70f) / 44f;
            return new Vector2(Mathf.Clamp01(u), Mathf.Clamp01(v));
        }

        /// <summary>점표(화살표) 각도 — 게임 표준: "현재 바라보는 방향이 위쪽(↑)".
        /// 360° 연속 회전. forward가 XZ 평면에 거의 직교하면 90°(↑) fallback.</summary>
        public static float ComputeMapArrowAngleDeg(Transform playerTf)
        {
            // With no transform the arrow points up. In the Atan2 convention 0° is +x and 90° is
            // +z.
            if (playerTf == null) return 90f;
            // The negated forward vector is what gets projected onto XZ. A near-zero horizontal
            // length (below 1e-6 squared) returns the 90° default, and otherwise Atan2 gives a
            // continuous angle in the -180..180 range.
            Vector3 lookDir = -playerTf.forward;
            // 거의 수직(카메라가 머리 위 짜리)이면 ↑ 기본
            if (lookDir.x * lookDir.x + lookDir.z * lookDir.z < 1e-6f) return 90f;
            // atan2(Z, X) → 시각각도. 부호 반전 없이 360° 연속 회전.
            return Mathf.Atan2(lookDir.z, lookDir.x) * Mathf.Rad2Deg;
        }

        private static Sprite PmiOrigSp(string name)
        {
            // A null or empty name returns null, so it never reaches the cache or Resources.
            if (string.IsNullOrEmpty(name)) return null;
            if (_pmiOrigSprites.TryGetValue(name, out var cached) && cached != null) return cached;
            // The Sprite import of the asset is tried first. The Texture2D path below runs only
            // when no Sprite asset exists under that name.
            Sprite sp = Resources.Load<Sprite>("RENSAREN/PmiOrig/" + name);
            if (sp == null)
            {
                Texture2D tex = Resources.Load<Texture2D>("RENSAREN/PmiOrig/" + name);
                if (tex != null)
                {
                    // These settings change the loaded texture object itself. The sprite is then
                    // built over the whole texture with a centre pivot at 100 pixels per unit.
                    tex.filterMode = FilterMode.Bilinear;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                }
            }
            // Only successful loads are cached, so a missing asset is looked up again on each
            // call.
            if (sp != null) _pmiOrigSprites[name] = sp;
            return sp;
        }

        private static Sprite[] PmiOrigSheet(string name, int cols, int rows, int maxFrames = -1)
        {
            // Empty names and non-positive grid sizes return null without touching the cache.
            if (string.IsNullOrEmpty(name) || cols <= 0 || rows <= 0) return null;
            int total = cols * rows;
            // maxFrames trims the grid only when it is positive and smaller than the cell count.
            // For example, 4×4 with maxFrames 10 gives 10 frames, while -1 or 20 gives all 16.
            int count = maxFrames > 0 && maxFrames < total ? maxFrames : total;
            // The frame count is part of the key, so the same texture sliced with different limits
            // gets separate cache entries.
            string key = string.Format("{0}_{1}x{2}_{3}", name, cols, rows, count);
            if (_pmiOrigSheets.TryGetValue(key, out var cached) && cached != null) return cached;
            Sprite src = PmiOrigSp(name);
            // The loaded sprite's texture is reused when there is one. Otherwise the raw texture
            // is loaded directly.
            Texture2D tex = src != null ? src.texture : Resources.Load<Texture2D>("RENSAREN/PmiOrig/" + name);
            if (tex == null) return null;
            // Integer division drops leftover pixels. For example, a 130 px wide texture with 4
            // columns gives 32 px cells and leaves the right 2 px unused.
            int cellW = tex.width / cols;
            int cellH = tex.height / rows;
            if (cellW <= 0 || cellH <= 0) return null;
            var frames = new Sprite[count];
            int idx = 0;
            for (int row = 0; row < rows && idx < count; row++)
            {
                // Rect y is measured from the bottom, so row 0 is placed at the top. With height
                // 128 and 4 rows, row 0 starts at y 96 and row 3 at y 0. Frames are ordered left
                // to right, then top to bottom.
                int y = tex.height - (row + 1) * cellH;
                for (int col = 0; col < cols && idx < count; col++)
                    frames[idx++] = Sprite.Create(tex, new Rect(col * cellW, y, cellW, cellH), new Vector2(0.5f, 0.5f), 100f);
            }
            _pmiOrigSheets[key] = frames;
            return frames;
        }

        private static Sprite[] PmiOrigSheetExactCell(string name, int cols, int origTexW, int origTexH, int cellW, int cellH, int frameCount)
        {
            // Any empty name or non-positive size or count returns null.
            if (string.IsNullOrEmpty(name) || cols <= 0 || origTexW <= 0 || origTexH <= 0
                || cellW <= 0 || cellH <= 0 || frameCount <= 0) return null;
            // Every sizing parameter is in the key, so different cell layouts over the same
            // texture never share a cached frame array.
            string key = string.Format("{0}_exact_{1}_{2}x{3}_{4}x{5}_{6}", name, cols, origTexW, origTexH, cellW, cellH, frameCount);
            if (_pmiOrigSheets.TryGetValue(key, out var cached) && cached != null) return cached;
            Sprite src = PmiOrigSp(name);
            Texture2D tex = src != null ? src.texture : Resources.Load<Texture2D>("RENSAREN/PmiOrig/" + name);
            if (tex == null) return null;
            // Cell sizes are given in the original texture's pixels and scaled to the loaded
            // texture. For example, an original width of 1024 loaded at 512 gives scale 0.5, so a
            // 100 px cell becomes 50 px.
            float scaleX = (float)tex.width / origTexW;
            float scaleY = (float)tex.height / origTexH;
            float w = cellW * scaleX;
            float h = cellH * scaleY;
            // Cells half a pixel or smaller after scaling are treated as unusable.
            if (w <= 0.5f || h <= 0.5f) return null;
            // Ceiling division sets the row count, so 10 frames in 4 columns need 3 rows.
            int rows = (frameCount + cols - 1) / cols;
            var frames = new Sprite[frameCount];
            int idx = 0;
            for (int row = 0; row < rows && idx < frameCount; row++)
            {
                float y = tex.height - (row + 1) * h;
                // If the rows run past the bottom of the texture, y is clamped to 0, so those
                // frames read from the bottom edge.
                if (y < 0f) y = 0f;
                for (int col = 0; col < cols && idx < frameCount; col++)
                    frames[idx++] = Sprite.Create(tex, new Rect(col * w, y, w, h), new Vector2(0.5f, 0.5f), 100f);
            }
            _pmiOrigSheets[key] = frames;
            return frames;
        }

        private static void ApplyPmiOrigButtonStates(Button btn, string baseName)
        {
            // Builds sprite-swap states from the "_focus" and "_press" variants of baseName. If
            // neither exists, the button keeps its current transition.
            if (btn == null) return;
            Sprite focus = PmiOrigSp(baseName + "_focus");
            Sprite press = PmiOrigSp(baseName + "_press");
            if (focus == null && press == null) return;
            btn.transition = Selectable.Transition.SpriteSwap;
            SpriteState state = btn.spriteState;
            // Highlighted and selected both use the focus sprite. Pressed falls back to focus when
            // there is no press sprite.
            state.highlightedSprite = focus;
            state.selectedSprite = focus;
            state.pressedSprite = press ?? focus;
            btn.spriteState = state;
        }

        private static Sprite MobileHudSp(string name)
        {
            // Unlike PmiOrigSp, this loads only a Texture2D from the MobileHud folder and always
            // builds the sprite itself.
            if (string.IsNullOrEmpty(name)) return null;
            if (_mobileHudSprites.TryGetValue(name, out var cached) && cached != null) return cached;
            Texture2D tex = Resources.Load<Texture2D>("MobileHud/" + name);
            if (tex == null) return null;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            Sprite sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
            // The cache is written only after a texture was found, because a failed load returns
            // early.
            _mobileHudSprites[name] = sp;
            return sp;
        }

        private static Sprite MobileHudSlicedSp(string name, float borderPx = 12f)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // The key formats the border as a whole number, so borders that round alike share one
            // cached sprite. For example, 12 and 12.4 both become "name_12", and the first one
            // built is reused.
            string key = string.Format("{0}_{1:0}", name, borderPx);
            if (_mobileHudSlicedSprites.TryGetValue(key, out var cached) && cached != null) return cached;
            Texture2D tex = Resources.Load<Texture2D>("MobileHud/" + name);
            if (tex == null) return null;
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            // The border is capped at 42% of the smaller side so opposite borders never overlap. A
            // 20×20 texture with the default 12 gets 8.4 px borders.
            float border = Mathf.Min(borderPx, Mathf.Min(tex.width, tex.height) * 0.42f);
            // A FullRect mesh with equal borders on all four sides makes the sprite usable for
            // nine-slice Image drawing.
            Sprite sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f,
                0u, SpriteMeshType.FullRect, new Vector4(border, border, border, border));
            _mobileHudSlicedSprites[key] = sp;
            return sp;
        }

        private static string ResolveWeaponAttackIconName(RensarenSavedCharacter ch)
        {
            // No character, or a non-positive weaponId, gives the fist icon.
            if (ch == null || ch.weaponId <= 0) return "wep_fist";
            // The world database item is tried first for both the type code and the item code
            // string.
            RensarenGameItemDef item = RensarenWorldDatabase.Instance?.GetItem(ch.weaponId);
            int typeId4 = item != null ? item.typeId4 : 0;
            string code = (item != null ? item.code : null) ?? "";
            // The legacy item table is consulted only when no positive typeId4 was found. Its code
            // is used only when the first lookup left the code empty.
            if (typeId4 <= 0)
            {
                RensarenItemDef legacy = RensarenDatabase.Instance?.GetItemById(ch.weaponId);
                if (legacy != null)
                {
                    typeId4 = legacy.TypeId4;
                    if (string.IsNullOrEmpty(code)) code = legacy.code ?? "";
                }
            }
            // Known type codes map straight to icon names, and 2 and 7 both give the sword icon.
            // Any other value falls through to matching on the item code.
            switch (typeId4)
            {
                case 2: return "wep_sword";
                case 3: return "wep_blade";
                case 4: return "wep_spear";
                case 5: return "wep_glavie";
                case 6: return "wep_bow";
                case 7: return "wep_sword";
                case 8: return "wep_tsword";
                case 9: return "wep_axe";
                case 10: return "wep_darkstaff";
                case 11: return "wep_staff";
                case 12: return "wep_xbow";
                case 13: return "wep_dagger";
                case 14: return "wep_harp";
                case 15: return "wep_rod";
            }
            // Order matters because the checks match substrings: TBLADE is tested before BLADE,
            // TSWORD before SWORD, CROSSBOW/XBOW before BOW, and DARKSTAFF before STAFF, so the
            // more specific code wins.
            string upper = code.ToUpperInvariant();
            if (upper.Contains("TBLADE") || upper.Contains("GLAVIE")) return "wep_glavie";
            if (upper.Contains("TSWORD")) return "wep_tsword";
            if (upper.Contains("BLADE")) return "wep_blade";
            if (upper.Contains("SWORD")) return "wep_sword";
            if (upper.Contains("SPEAR")) return "wep_spear";
            if (upper.Contains("CROSSBOW") || upper.Contains("XBOW")) return "wep_xbow";
            if (upper.Contains("BOW")) return "wep_bow";
            if (upper.Contains("AXE")) return "wep_axe";
            if (upper.Contains("DARKSTAFF")) return "wep_darkstaff";
            if (upper.Contains("STAFF") || upper.Contains("TSTAFF")) return "wep_staff";
            if (upper.Contains("DAGGER")) return "wep_dagger";
            if (upper.Contains("HARP")) return "wep_harp";
            if (upper.Contains("ROD")) return "wep_rod";
            // A weapon that matches no type or code gets the blade icon, not the fist icon.
            return "wep_blade";
        }
    }
}

using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>
    /// Hệ thống các khung cửa sổ game cổ điển: Character (C), Inventory (I), Skill (K), Quest (Q), Action (H), WorldMap (M), NPC Store/Jobs, Repair.
    /// Form Inventory có modal xác nhận vứt đồ; Form Character rebuild mỗi lần mở theo stat thật.
    /// MENM-style main popup windows with EMenu2_ResTH3_RMain resources.
    /// </summary>
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        public RensarenMenuFeatureWindowsUI MenuFeatures => _menuFeatures;

        private RensarenWorldHudUI _hud;
        private Transform _windowsParent;
        private Font _font;


        /// <summary>
        /// Returns null when the database or catalog is missing; callers chain ?? fallbacks or
        /// leave the sprite empty.
        /// </summary>
        private static Sprite UiSp(string key)
        {
            return RensarenDatabase.Instance?.Catalog?.GetUiSprite(key);
        }

        // Window roots
        private GameObject _charWin;
        private GameObject _invWin;
        private GameObject _skillWin;
        private GameObject _questWin;
        private GameObject _actionWin;
        private GameObject _mapWin;
        private GameObject _npcTalkWin;
        private GameObject _npcWin;
        private GameObject _learnRecipeWin;
        private GameObject _sysWin;
        private GameObject _optWin;
        private GameObject _helpWin;
        private GameObject _revWin;
        private RectTransform _revBody;
        private Text _revTitleText;
        private int _revItemId = 0;
        private bool _revMapPickerMode = false;

        // Teleport paging state; MENM-style sub-menus.
        private int _teleportPage = 0;
        private RensarenMenuFeatureWindowsUI _menuFeatures;

        // Local toggle so clicking equip can focus the server-synced 3D IroCharacter slots.
        private bool _equipAvatarMode = false;
        private bool _pendingRefreshInv;
        private bool _pendingRefreshSkill;

        // Character window data controls
        // Character sheet is NOT rebuilt every frame/open; data-bound fields are refreshed only.
        private Image _charRaceEmblemImg;
        private Text _charCurExpText;
        private Text _charNextExpText;
        private Text _charStatPtsValText;
        private Text _charHonorPtsText;
        private Text _charStrValText;
        private Text _charIntValText;
        private Image _charHpFill;
        private Image _charMpFill;
        private Text _charHpText;
        private Text _charMpText;
        private Text _charLeftStatsText;
        private Text _charRightStatsText;
        private Text _charFooterInfoText;

        // Inventory window controls
        private Transform _invPaperdollRoot;
        private Transform _invGridParent;
        private RawImage _invPaperdoll3DRaw;          // WorldTpose web-aligned live preview, equip/unequip mirrored via ProcessAllEquippedItems
        private RensarenEquipmentPreviewStage _equipPreviewStage;
        private Text _invGoldText;
        private int _invPage = 0; // Real RENSAREN-style inventory pages.

        private static Material _uiAdditiveMat;

        // Match CGI_IFCommon_SkillColors/skillbar01/2 atlases for the actual skill rows,
        // while keeping the authentic left tree + right preview layout.

        // UI Refs Skill Window
        private Transform _skillCatTabs;      // Class groups + ALL tabs.
        private Transform _skillMasteryTabs;  // Weapon/Mastery category tabs.
        private Transform _skillListParent;
        private ScrollRect _skillScrollRect;
        private ScrollRect _skillDetailScrollRect; // Own scrollbars for narrow upper/lower skill-info panels.

        // Selected-tree header/detail refs. Server data supplies names/costs;
        // Silkroad interface resources supply icons/frames.
        private Image _skillMasteryIcon;      // panel 421: selected mastery/type header icon
        private Image _skillDetailIcon;       // panel 422/423: selected skill icon + fallback
        private Image _skillMasteryLvUpImg;
        private Button _skillMasteryLvUpBtn;
        private Outline _skillMasteryLvUpOutline;
        private Outline _skillDetailLearnOutline;
        private Text _skillMasteryNameText;
        private Text _skillMasteryLvText;
        private Text _skillSpText;
        private Text _skillTotalMasteryText;
        private Text _skillDetailTitleText;
        private Text _skillDetailSubText;
        private Button _skillDetailActBtn;
        private Button _skillDetailLearnBtn;
        private Text _skillDetailActLabel;
        private Text _skillDetailLearnLabel;
        private RawImage _skillPreviewRawImg;
        private Text _skillPreviewCaption;
        private RensarenSkillPreviewStage _skillPreviewStage;
        private int _selectedSkillTabId = -1; // nil => SelectTab(nil): All Tree
        private int _selectedMasteryId = 0;   // 0 = auto first mastery
        private int _selectedSkillId = -1;
        private GameObject _skillPracticeWin;
        private RectTransform _skillPracticeBody;
        private Text _skillPracticeTitleText;

        // UI Refs Quest Window
        private RectTransform _questBody;
        private int _questTab = 0;          // 0=Journal, 1=Log
        private int _selectedQuestId = 0;

        // UI Refs Action Window
        private Transform _actionCmdGrid;
        private Transform _actionEmoteGrid;
        private Text _actionStatusText;

        // RENSAREN IFWorldMap-like teleport atlas + quick travel branch panel.
        private RawImage _worldMapBigImg;
        private RectTransform _worldMapFrameRt;
        private RectTransform _worldMapImgRt;
        private Transform _worldMapMarkersParent;
        private RectTransform _worldMapPlayerArrow;
        private RectTransform _worldMapWaypointPin;
        private Text _worldMapInfoText;
        private Text _worldMapCursorText;
        private Text _worldMapZoomText;
        private bool _mapCityDetailMode = false;
        private bool _mapExpanded = false;
        private int _mapInspectCityId = 1;
        private RensarenWorldMapPanZoom _mapPanZoom;
        private bool _mapReverseReturnMode = false;
        private float _mapRevPinAnimTimer = 0f;
        private bool _mapRevPinAnimFrame = false;

        // Map Guide mob spawn viewer.
        private RectTransform _mapGuidePanelRt;
        private Transform _mapGuideListParent;
        private GameObject _mapGuideDetailBox;
        private Text _mapGuideDetailText;
        private Button _mapGuideWalkBtn;
        private Text _mapGuideWalkBtnText;
        private Text _mapGuideFilterBtnText;
        private Image _mapGuideToggleBtnImg;
        private Image _mapGuideTab0Img;
        private Image _mapGuideTab1Img;
        private Image _mapGuideTab2Img;
        private bool _mapGuideOpen = false;
        private int _mapGuideGroupIdx = 0;
        private int _mapGuideSelectedMobId = 0;

        // Map Guide zone dropdown selector.
        private GameObject _mapGuideDropdownPanel;
        private Transform _mapGuideDropdownContent;
        private bool _mapGuideDropdownOpen = false;

        // Strict separated native popup windows (restored transparency/crop and button actions).
        private RectTransform _sysBody;
        private RectTransform _optBody;
        private RectTransform _helpBody;
        private int _sysConfirmMode = 0; // 0 none, 1 log out, 2 return char, 3 return retail, 4 exit
        private int _helpTab = 0;
        private int _optMainTab = 0;       // 0=Sound, 1=Video, 2=Game
        private int _optVideoSubTab = 0;   // 0=VideoSet, 1=Texture, 2=SpecialEffect, 3=Effect
        private int _optGameSubTab = 0;    // 0=GameMode, 1=Hotkey, 2=Tooltip, 3=Others

        // Transient navigation/service state for authentic ferry service and branch destinations.
        private RensarenFerryDockDef _activeFerryDock;

        // Separated NPC service windows + requested Learn Recipe form.
        private RectTransform _npcTalkBody;
        private Text _npcTalkTitleText;
        private RectTransform _npcBody;
        private Text _npcStoreTitleText;
        private RensarenNpcSpawnDef _activeNpc;
        private RensarenShopDef _activeShop;
        // Real EMenu2_ResTH3_Npcwin NPC/store/job windows.
        private NpcWinMode _npcWinMode = NpcWinMode.None;
        private int _npcTalkQuestId = 0;               // MENU QID for news/quest continuation sub-selection
        private RectTransform _learnRecipeBody;
        private ScrollRect _learnRecipeScrollRect;
        private int _learnSelectedRecipeId = 0;
        // Actual NpcWin2 layouts: JobLc/JobSub/JobNews/Alias.
        private int _npcTalkJobSubMode = 0;      // 0 JobLc, 1 JobSub, 2 JobNews, 3 Alias
        private int _npcTalkJobType = 0;         // raw JobKind: 0 Hunting,1 Trading,2 Thief/Smuggling
        private InputField _npcTalkAliasInput;

        // Shop state: authentic category/page browsing, not one table per NPC.
        private int _activeShopGroupIdx = 0;
        private int _activeShopTab = 0;  // Pages are authored by NPC (Book/Weapon/Shield...), not fixed first+1
        private int _activeShopPage = 0;
        private int _storagePage = 0;            // Real storage page state; item list stays per character.
        private bool _shopRepairPickerOpen = false; // repair/item-select mode
        private bool _shopBuyModalOpen = false;
        private int _shopBuyModalItemId = 0;
        private int _shopBuyModalPrice = 0;

        private bool _applyingLiveLoc = false;

        // Self-contained double-DDJ brightness: game Options Video Tab brightness write/read.
        private static UnityEngine.Rendering.Volume _rensarenBrightnessVolume;
        private static UnityEngine.Rendering.Universal.ColorAdjustments _rensarenBrightnessColorAdj;

        // Inventory UX modal + independent rare-star additive material.
        private static Material _uiRareStarAdditiveMat;
        private GameObject _invDiscardModal;

        public void Initialize(RensarenWorldHudUI hud, Font font)
        {
            Initialize(hud, transform, font);
        }

        public void Initialize(RensarenWorldHudUI hud, Transform parent, Font font)
        {
            _hud = hud;
            // A null parent falls back to this object's transform, so windows always have a
            // parent.
            _windowsParent = parent != null ? parent : transform;
            _font = font;

            // 1. Build the Character sheet
            _charWin = BuildWindowFrame("Win_Character", "Thông tin Nhân vật (C)", new Vector2(-210f, 16f), new Vector2(416f, 412f), out RectTransform charBody);
            BuildCharacterBody(charBody);

            // 2. Build the Inventory sheet (paper doll look with equipment preview)
            _invWin = BuildWindowFrame("Win_Inventory", "Hành trang & Trang bị (I)", new Vector2(190f, 12f), new Vector2(522f, 514f), out RectTransform invBody);
            BuildInventoryBody(invBody);

            // 3. Build the Skill window. Skill set tree with local interface icons.
            _skillWin = BuildWindowFrame("Win_Skill", "Kỹ năng (K)", new Vector2(0f, 10f), new Vector2(556f, 638f), out RectTransform skillBody);
            BuildSkillBody(skillBody);

            // 4. Build the Quest sheet
            _questWin = BuildWindowFrame("Win_Quest", "Nhiệm vụ (Q)", new Vector2(0f, 10f), new Vector2(816f, 542f), out RectTransform questBody);
            BuildQuestBody(questBody);

            // 5. Build the Action sheet
            _actionWin = BuildWindowFrame("Win_Action", "Hành động & Biểu cảm (H)", new Vector2(0f, 16f), new Vector2(458f, 424f), out RectTransform actionBody);
            BuildActionBody(actionBody);

            // 6. Build the World Map window.
            _mapWin = BuildWindowFrame("Win_WorldMap", "Bản đồ Thế giới (M)", new Vector2(0f, 10f), new Vector2(732f, 526f), out RectTransform mapBody);
            BuildMapBody(mapBody);

            // Popup separation: NPC_Talk (EMenu2_ResTH3_Npcwin iftalk panel) is separate from NPC Store; Learn Recipe has its own form.
            _npcTalkWin = BuildWindowFrame("Win_NpcTalk", "Đối thoại NPC", new Vector2(-210f, 14f), new Vector2(386f, 454f), out _npcTalkBody);
            // The title Text is looked up by the frame's path, so renaming Header/Title in the
            // frame builder leaves these fields null.
            _npcTalkTitleText = _npcTalkWin.transform.Find("Header/Title")?.GetComponent<UnityEngine.UI.Text>();
            _npcWin = BuildWindowFrame("Win_NPC", "Cửa hàng", new Vector2(-245f, 12f), new Vector2(367f, 496f), out RectTransform npcBody);
            _npcStoreTitleText = _npcWin.transform.Find("Header/Title")?.GetComponent<UnityEngine.UI.Text>();
            BuildNpcBody(npcBody);
            _learnRecipeWin = BuildWindowFrame("Win_LearnRecipe", "Học công thức", new Vector2(-40f, 14f), new Vector2(540f, 436f), out _learnRecipeBody);

            // 7. Build the System popup/menu
            _sysWin = BuildWindowFrame("Win_System", "Hệ thống", new Vector2(0f, 16f), new Vector2(216f, 258f), out RectTransform sysBody);
            BuildSystemBody(sysBody);

            // 8. Build the Option popup/menu.
            _optWin = BuildWindowFrame("Win_Option", "Tùy chọn", new Vector2(0f, 12f), new Vector2(700f, 500f), out RectTransform optBody);
            _optBody = optBody;

            // 9. Build the Help popup/menu.
            _helpWin = BuildWindowFrame("Win_Help", "Trợ giúp & Hỗ trợ", new Vector2(0f, 16f), new Vector2(468f, 388f), out RectTransform helpBody);
            _helpBody = helpBody;

            // Message-box style local modal frames for the Reverse Return warper and skill practice.
            _revWin = BuildAuthenticMsgBoxFrame("Win_ReverseReturn", "Xác nhận", new Vector2(0f, 18f), new Vector2(300f, 204f), out RectTransform revBody, out _revTitleText);
            _revBody = revBody;
            _skillPracticeWin = BuildAuthenticMsgBoxFrame("Win_SkillPractice", "Nâng cấp kỹ năng", new Vector2(0f, 16f), new Vector2(320f, 336f), out RectTransform skillPracticeBody, out _skillPracticeTitleText);
            _skillPracticeBody = skillPracticeBody;

            // Options are loaded/applied only after all menu panels exist.
            LoadPersistedOptionsAndApply();

            // The existing component is reused on a second Initialize call, which keeps duplicate
            // feature components off the object.
            _menuFeatures = gameObject.GetComponent<RensarenMenuFeatureWindowsUI>();
            if (_menuFeatures == null) _menuFeatures = gameObject.AddComponent<RensarenMenuFeatureWindowsUI>();
            _menuFeatures.Initialize(_hud, this, _font);

            // Tab switching must be attached after ALL menu roots are built.
            AttachMainPopupSideTabs(_charWin, "char");
            AttachMainPopupSideTabs(_invWin, "inv");
            AttachMainPopupSideTabs(_skillWin, "skill");
            AttachMainPopupSideTabs(_actionWin, "action");
            AttachMainPopupSideTabs(_questWin, "quest");

            // Subscribe once.
            RensarenLocalization.OnLanguageChanged -= OnGlobalLanguageChanged;
            RensarenLocalization.OnLanguageChanged += OnGlobalLanguageChanged;

            // Every window starts closed; the build calls above leave windows active.
            CloseAll();
        }

        private void OnDestroy()
        {
            // Unsubscribing here stops the static event from holding on to, and calling into, a
            // destroyed object.
            RensarenLocalization.OnLanguageChanged -= OnGlobalLanguageChanged;
        }

        /// <summary>Invoked from RensarenLocalization setters (same path as retail OnOption write).</summary>
        private void OnGlobalLanguageChanged(int langId)
        {
            // The incoming id is clamped to the language table range, and the draft is synced so
            // the options form does not show a stale language.
            _optApplied.langId = Mathf.Clamp(langId, 0, RensarenLocalization.Languages.Length - 1);
            _optDraft.langId = _optApplied.langId;
            ApplyLiveLocalizationEverywhere();
        }

        public void AttachMainPopupSideTabs(GameObject winGo, string activeKey)
        {
            if (winGo == null)
            {
                return;
            }

            RectTransform winRt = winGo.GetComponent<RectTransform>();
            if (winRt == null)
            {
                return;
            }

            float winHeight = winRt.sizeDelta.y;
            // Rail scale follows window height: 328 is the rail's base height and 14 the frame
            // allowance, clamped to 0.95..1.18. Example: a 412-high window gives (412-14)/328 ≈
            // 1.21, clamped to 1.18, so the rail is about 56.6 wide and 387 high.
            float railScale = Mathf.Min(1.18f, Mathf.Max(0.95f, (winHeight - 14f) / 328f));
            float railWidth = 48f * railScale;
            float railHeight = 328f * railScale;
            // The rail top sits 48% of the spare height down, kept within 6..66. For 412 high with
            // scale 1.18: (412-387)*0.48 ≈ 12.
            float railY = Mathf.Clamp((winHeight - railHeight) * 0.48f, 6f, 66f);

            GameObject rail = new GameObject("MainPopupSideTabRail");
            rail.transform.SetParent(winRt, false);
            // The rail is the first child so the window body draws over it; it sits outside the
            // left edge and only shows where the body does not cover it.
            rail.transform.SetAsFirstSibling();

            var railRt = rail.AddComponent<RectTransform>();
            railRt.anchorMin = new Vector2(0f, 1f);
            railRt.anchorMax = new Vector2(0f, 1f);
            railRt.pivot = new Vector2(0f, 1f);
            // Side tabs sit on the outside LEFT edge of the EMenu2_ResTH3_RMain popup, aligned with the main body.
            railRt.anchoredPosition = new Vector2(-42f * railScale, -railY);
            railRt.sizeDelta = new Vector2(railWidth, railHeight);

            Image railImage = rail.AddComponent<Image>();
            railImage.sprite = UiSp("interface/mainpopup/main_systab_02.png") ?? UiSp("interface/mainpopup/main_systab.png");
            railImage.color = Color.white;
            // Reserve extra width for the rail in the mobile window fitter.
            var tuner = winGo.GetComponent<RENSAREN.Core.BraviTraleWindowFitter>();
            // The fitter must reserve room for the rail, otherwise the part of the rail outside
            // the window can be pushed off screen on small displays.
            if (tuner != null) tuner.SetLeftRailExtraWidth(56f);
            // The rail takes raycasts so clicks between tabs land on the rail and do not fall
            // through to the world behind the window.
            railImage.raycastTarget = true;

            float tabPitch = 42f * railScale;
            float firstTabTop = 23f * railScale;
            // Tab order and pitch follow MainPopupSideTabs; tab i sits at firstTabTop +
            // i*tabPitch, so at scale 1 the tabs start at 23, 65, 107...
            for (int i = 0; i < MainPopupSideTabs.Length; i++)
            {
                var tabDef = MainPopupSideTabs[i];
                // Matching ignores case, so the key given to this method only has to match a tab
                // key up to case.
                bool active = string.Equals(tabDef.key, activeKey, StringComparison.OrdinalIgnoreCase);
                GameObject tab = new GameObject("SideTab_" + tabDef.key);
                tab.transform.SetParent(railRt, false);

                var tabRt = tab.AddComponent<RectTransform>();
                tabRt.anchorMin = new Vector2(0f, 1f);
                tabRt.anchorMax = new Vector2(0f, 1f);
                tabRt.pivot = new Vector2(0f, 1f);
                tabRt.anchoredPosition = new Vector2(6f * railScale, -(firstTabTop + i * tabPitch));
                tabRt.sizeDelta = new Vector2(28f * railScale, 28f * railScale);

                Image tabImg = tab.AddComponent<Image>();
                // Retail RMain main-popup side tabs are mutually exclusive:
                // active window = _press/_focus icon, inactive windows = normal icon.
                Sprite activePressIcon =
                    UiSp(tabDef.icon + "_press.png")
                    ?? UiSp(tabDef.icon + "_focus.png")
                    ?? UiSp(tabDef.icon + ".png");
                Sprite normalIcon = UiSp(tabDef.icon + ".png");
                tabImg.sprite = active ? activePressIcon : normalIcon;
                tabImg.color = active ? new Color(1f, 0.96f, 0.8f, 1f) : Color.white;

                var btn = tab.AddComponent<Button>();
                btn.targetGraphic = tabImg;
                // Inactive tabs get a real SpriteState per button for normal/over/press/focus states.
                // The CURRENT window's own tab stays locked as the active/pressed marker.
                if (!active)
                {
                    RensarenUiFactory.ApplyButtonSpriteState(btn, tabDef.icon + ".ddj");
                }
                else
                {
                    // Keep the active tab visually locked: no hover/press state that can look like it leads somewhere.
                    btn.transition = UnityEngine.UI.Selectable.Transition.None;
                }
                // Copied into locals so each listener keeps its own tab key and does not share the
                // loop variable.
                string targetKey = tabDef.key;
                string fromKey = activeKey;
                btn.onClick.AddListener(() =>
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    // Side tabs are real retail-style switchers:
                    // close current window, then immediately open the destination.
                    SwitchMainPopupWindow(fromKey, targetKey);
                });

                // Hover tooltip with the tab hint; the open window's tab is marked.
                string tipTitle = tabDef.label;
                // Title and text are captured once at build time; they do not follow later
                // language changes unless the rail is rebuilt.
                string tipDesc = active ? tabDef.tip + "\n<color=#f4dc5e>(Đang mở)</color>" : tabDef.tip;
                var tooltip = tab.AddComponent<RensarenHudSimpleTooltip>();
                tooltip.Configure(_hud, () => tipTitle, () => tipDesc, null);
            }
        }

        /// <summary>Retail Silkroad semantics: opening another window switches via frame/tab, and the current window closes.</summary>
        public void SwitchMainPopupWindow(string fromKey, string toKey)
        {
            if (string.IsNullOrEmpty(toKey))
            {
                return;
            }

            // Selecting the window that is already open refreshes it and does not close and reopen
            // it, which would cause a flicker.
            if (string.Equals(fromKey, toKey, StringComparison.OrdinalIgnoreCase))
            {
                RefreshWindow(toKey);
                return;
            }

            if (!string.IsNullOrEmpty(fromKey))
            {
                // Hide the old popup first, then open the target popup.
                SetWindowOpen(fromKey, false);
            }

            SetWindowOpen(toKey, true);
        }

        private void SetWindowOpen(string key, bool open)
        {
            // Keys handled by the menu feature windows are delegated; the rest are separate roots here.
            if (_menuFeatures != null && _menuFeatures.HandlesKey(key))
            {
                _menuFeatures.SetOpen(key, open);
                return;
            }

            // Unknown keys, and NPC, recipe and reverse windows, map to null and are ignored here;
            // those windows open through their own paths.
            GameObject win = key switch
            {
                "char" => _charWin,
                "inv" => _invWin,
                "skill" => _skillWin,
                "quest" => _questWin,
                "action" => _actionWin,
                "map" => _mapWin,
                "system" => _sysWin,
                "option" => _optWin,
                "help" => _helpWin,
                _ => null
            };

            if (win == null)
            {
                return;
            }

            // Visual/input hard-off: never leave inactive panels in place.
            win.SetActive(open);

            if (open)
            {
                // Last sibling puts the opened window in front of its siblings under the same
                // parent.
                win.transform.SetAsLastSibling();
                // Opening the world map must show the full world map
                // and not stay in the reverse-return or city-detail state.
                if (key == "map")
                {
                    _mapReverseReturnMode = false;
                    _mapRevDungeonGroupOpen = -1;
                    _mapInspectCityId = _hud.World?.CurrentCity?.id ?? 1;
                    _mapWorldMode = true;
                    _mapCityDetailMode = false;
                }
                if (key == "skill")
                {
                    // The 3D preview stages are toggled along with their window so they do not
                    // keep rendering while hidden.
                    _skillPreviewStage?.SetVisible(true);
                }
                if (key == "inv")
                {
                    _equipPreviewStage?.SetVisible(true);
                }
                // Refresh only the window being opened.
                RefreshWindow(key);
                // Apply the hierarchy localizer unless language 5 is active.
                if (RensarenLocalization.CurrentLanguageId != 5)
                {
                    RensarenLocalization.ApplyToHierarchy(win.transform, true);
                }
            }
            else
            {
                if (key == "skill")
                {
                    _skillPreviewStage?.SetVisible(false);
                }
                if (key == "inv")
                {
                    _equipPreviewStage?.SetVisible(false);
                }
            }
        }

        // =========== PANELS BUILDER CORE ===========

        /// <summary>Shared feature/UI toolkit for the remaining windows.</summary>
        public GameObject CreateSharedWindowFrame(string name, string title, Vector2 offset, Vector2 size, out RectTransform bodyRt)
            => BuildWindowFrame(name, title, offset, size, out bodyRt);

        public GameObject CreateSharedScrollList(Transform parent, Vector2 pos, Vector2 size, out Transform contentParent, bool addScrollbar = true)
            => MakeScrollList(parent, pos, size, out contentParent, false, default, addScrollbar);

        public GameObject CreateSharedRowAction(Transform parent, Sprite icon, string title, string subtitle, string btnLabel, Action onClick, bool compactWidth = false, bool highlight = false)
        {
            GameObject rowGo = new GameObject("Row");
            rowGo.transform.SetParent(parent, false);
            Image rowImg = rowGo.AddComponent<Image>();
            rowImg.color = highlight ? new Color(0.16f, 0.22f, 0.14f, 0.96f) : new Color(0.11f, 0.1f, 0.085f, 0.95f);
            if (highlight) _hud.AddGoldBorder(rowGo.GetComponent<RectTransform>(), new Color(0.88f, 0.76f, 0.34f, 0.95f));
            LayoutElement rowLe = rowGo.AddComponent<LayoutElement>();
            // Compact rows are 42 high, normal rows 48; the title and subtitle offsets below are
            // set to fit inside those heights.
            rowLe.preferredHeight = compactWidth ? 42f : 48f;

            float iconSlotW = compactWidth ? 30f : 36f;
            float textLeft = 6f;
            if (icon != null)
            {
                GameObject iconGo = new GameObject("Icon");
                iconGo.transform.SetParent(rowGo.transform, false);
                RectTransform iconRt = iconGo.AddComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0f,0.5f); iconRt.anchorMax = new Vector2(0f,0.5f); iconRt.pivot = new Vector2(0f,0.5f);
                iconRt.anchoredPosition = new Vector2(5f,0f); iconRt.sizeDelta = new Vector2(iconSlotW, iconSlotW);
                Image iconImg = iconGo.AddComponent<Image>(); iconImg.sprite = icon; iconImg.preserveAspect = true;
                // With an icon, the text starts after the icon slot plus margin: 36+10 = 46
                // normal, 30+10 = 40 compact; with no icon it starts at 6.
                textLeft = iconSlotW + 10f;
            }
            float btnW = compactWidth ? 60f : 86f;
            // Text stops short of the button plus a 12 margin: 86+12 = 98 normal, 60+12 = 72
            // compact.
            float textRight = btnW + 12f;
            Text rowTitle = _hud.MakeText(rowGo.transform, "Title", Vector2.zero, Vector2.zero, compactWidth ? 10 : 11, TextAnchor.MiddleLeft, new Color(1f,0.93f,0.6f,1f), true);
            rowTitle.rectTransform.anchorMin = new Vector2(0f,1f); rowTitle.rectTransform.anchorMax = new Vector2(1f,1f); rowTitle.rectTransform.pivot = new Vector2(0f,1f);
            rowTitle.rectTransform.offsetMin = new Vector2(textLeft, -21f); rowTitle.rectTransform.offsetMax = new Vector2(-textRight, -3f);
            rowTitle.supportRichText = true; rowTitle.horizontalOverflow = HorizontalWrapMode.Wrap; rowTitle.verticalOverflow = VerticalWrapMode.Truncate; rowTitle.text = title;

            Text rowSub = _hud.MakeText(rowGo.transform, "Sub", Vector2.zero, Vector2.zero, 9, TextAnchor.UpperLeft, new Color(0.86f,0.87f,0.85f,1f), false);
            rowSub.rectTransform.anchorMin = new Vector2(0f,1f); rowSub.rectTransform.anchorMax = new Vector2(1f,1f); rowSub.rectTransform.pivot = new Vector2(0f,1f);
            rowSub.rectTransform.offsetMin = new Vector2(textLeft, compactWidth ? -40f : -46f); rowSub.rectTransform.offsetMax = new Vector2(-textRight, compactWidth ? -20f : -22f);
            rowSub.supportRichText = true; rowSub.horizontalOverflow = HorizontalWrapMode.Wrap; rowSub.verticalOverflow = VerticalWrapMode.Truncate; rowSub.text = subtitle;

            GameObject actGo = new GameObject("ActBtn");
            actGo.transform.SetParent(rowGo.transform, false);
            RectTransform actRt = actGo.AddComponent<RectTransform>();
            actRt.anchorMin = new Vector2(1f,0.5f); actRt.anchorMax = new Vector2(1f,0.5f); actRt.pivot = new Vector2(1f,0.5f);
            actRt.anchoredPosition = new Vector2(-5f,0f); actRt.sizeDelta = new Vector2(btnW,24f);
            Image actImg = actGo.AddComponent<Image>();
            Sprite comButton = UiSp("interface/ifcommon/com_button.png");
            actImg.sprite = comButton;
            // Sliced mode is used only when the sprite has borders; slicing a sprite with no
            // borders would give a broken stretch.
            if (comButton != null && comButton.border.sqrMagnitude > 0.1f) actImg.type = Image.Type.Sliced;
            actImg.color = Color.white;
            Button actBtn = actGo.AddComponent<Button>();
            // The callback may be null; the click sound still plays.
            actBtn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
            Text actTxt = new GameObject("Text").AddComponent<Text>();
            actTxt.transform.SetParent(actGo.transform,false); RectTransform atTr = actTxt.GetComponent<RectTransform>();
            atTr.anchorMin=Vector2.zero; atTr.anchorMax=Vector2.one; atTr.offsetMin=Vector2.zero; atTr.offsetMax=Vector2.zero;
            actTxt.font=_font; actTxt.fontSize=10; actTxt.fontStyle=FontStyle.Bold; actTxt.alignment=TextAnchor.MiddleCenter; actTxt.color=new Color(1f,0.96f,0.8f,1f); actTxt.text=btnLabel;
            return rowGo;
        }
    }
}

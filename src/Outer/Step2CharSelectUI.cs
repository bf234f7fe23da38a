/*
 * Runs the character-selection step and its race-picking overlay. It builds a screen-space UI
 * once, then spawns a 3D stage with props, two idols, a lizard and up to four saved characters,
 * and turns clicks into camera moves and flow transitions. EnterCharSelect is the entry point: it
 * builds the UI lazily, rebuilds the stage from the save store and refreshes the buttons. The
 * selection lives in _selectedIndex and the _podiums list, which Update, LateUpdate,
 * RefreshButtons and the button handlers all read. The handlers that move on to login, character
 * creation or the world each call ClearStage, either before leaving or in the camera callback, and
 * delete and restore share one modal whose mode is held in _deleteModalIsRestore.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RENSAREN.Outer
{
    /// <summary>
    /// MonoBehaviour that stays inactive until EnterCharSelect. While it is active, Update handles
    /// pointer picking and the pending-delete countdown, and LateUpdate keeps the name plates over
    /// the characters.
    /// </summary>
    public class Step2CharSelectUI : MonoBehaviour
    {
        /// <summary>
        /// Flow manager supplied by Initialize and used for the camera controller, map cluster
        /// activation, flow state and the transitions out of this step. Most methods dereference it
        /// without a null check, so Initialize must run before EnterCharSelect.
        /// </summary>
        private RensarenGameFlowManager _flow;
        /// <summary>
        /// Full-screen canvas built by BuildUi. It sits under this object, so deactivating the
        /// GameObject hides the whole UI along with it.
        /// </summary>
        private RectTransform _root;

        // Canvases
        private GameObject _charSelectUi;
        /// <summary>
        /// The two panels are siblings under _root and are shown one at a time: the char-select
        /// panel during selection, and the race panel only after the race-select camera spline
        /// completes.
        /// </summary>
        private GameObject _raceSelectUi;

        // Right Info Panel
        private GameObject _infoWindow;
        /// <summary>
        /// The info panel texts and gauges are written by RefreshButtons from the selected save
        /// whenever the selection or the camera state changes.
        /// </summary>
        private Text _infoNameText;
        /// <summary>
        /// Images of type Filled with horizontal fill; a fillAmount in 0..1 crops the gauge sprite
        /// from left to right.
        /// </summary>
        private Image _hpFill;
        private Image _mpFill;
        private Text _expText;
        private Text _spText;
        private Text _levelText;

        // Remain Window (bottom center, for pending delete)
        private GameObject _remainWindow;
        /// <summary>
        /// Rich-text countdown that Update rewrites every frame while a pending-delete character is
        /// selected.
        /// </summary>
        private Text _remainTimeText;
        /// <summary>
        /// Filled horizontally by the ratio of remaining minutes to the store's full delete delay.
        /// </summary>
        private Image _remainGaugeFill;

        // Delete Confirm Modal
        private GameObject _deleteModal;
        private Text _deleteModalName;
        private Text _deleteModalBody;
        private Text _deleteModalConfirmLbl;
        /// <summary>
        /// False while the modal asks for deletion and true while it asks for restoration.
        /// OnDeleteClicked or OnRestoreClicked sets it, and OnConfirmDeleteOrRestore reads it, so a
        /// single confirm button serves both modes.
        /// </summary>
        private bool _deleteModalIsRestore;

        // Bottom action buttons
        private Button _startBtn;
        /// <summary>
        /// Create, delete and restore share one slot in the action bar, and RefreshButtons keeps
        /// exactly one of them visible at a time.
        /// </summary>
        private Button _createBtn;
        private Button _deleteBtn;
        private Button _restoreBtn;
        private Button _backBtn;

        // Race select overlay buttons
        private Button _raceBackBtn;

        // World entities
        private GameObject _chinaIdolGo;
        /// <summary>
        /// Idol references let Update map a raycast hit on either idol, or on any child of it, to a
        /// race choice. ClearStage sets them to null.
        /// </summary>
        private GameObject _europeIdolGo;
        /// <summary>
        /// Spawned hidden. It is shown only by the crawl-in coroutine once race select opens, and
        /// hidden again at the end of the run-off coroutine.
        /// </summary>
        private GameObject _lizardGo;
        /// <summary>
        /// Handle of the running lizard coroutine, so a new crawl-in or run-off can stop the
        /// previous one and ClearStage can stop it too.
        /// </summary>
        private Coroutine _lizardCo;
        /// <summary>
        /// Parent of every spawned stage object, so destroying it in ClearStage removes the props
        /// and character roots together.
        /// </summary>
        private Transform _worldStageRoot;

        /// <summary>
        /// One entry per spawned character, in save order, and _selectedIndex indexes into it. The
        /// prefab item is the character root GameObject created in SpawnOuterStagePropsAndPodiums,
        /// not an asset. The label item is the name plate under the char-select canvas, outside the
        /// stage root, so ClearStage destroys it separately.
        /// </summary>
        private readonly List<(RensarenSavedCharacter save, RensarenCharacterAssembler assembler, GameObject prefab, RectTransform label, Text text, GameObject ring)> _podiums = new();
        /// <summary>
        /// Instantiated models from SpawnProp, kept so ClearStage can destroy them.
        /// </summary>
        private readonly List<GameObject> _props = new();

        /// <summary>
        /// Index into _podiums, or -1 when nothing is selected; SelectPodium maps any out-of-range
        /// value to -1. OnBackClicked reads it to choose between deselecting and leaving the step.
        /// </summary>
        private int _selectedIndex = -1;

        // Track if we're in race selection
        private bool _inRaceSelect = false;
        
        // Clickable race banner cards
        private RectTransform _chinaBannerRt;
        private RectTransform _europeBannerRt;

        // Lazy build flag — UI is built on the first EnterCharSelect, not in Awake.
        private bool _uiBuilt;

        /// <summary>
        /// The running destination-prewarm coroutine, replaced when a different race and city pair
        /// is requested.
        /// </summary>
        private Coroutine _bgPrewarmCo;

        /// <summary>
        /// Nothing is built here. The UI cost is paid on the first EnterCharSelect, which needs the
        /// flow stored by this call.
        /// </summary>
        public void Initialize(RensarenGameFlowManager flow)
        {
            _flow = flow;
            // Start deactivated; EnterCharSelect activates it when entering this step.
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Makes sure BuildUi runs at most once per component. The flag is set before building, so
        /// a failure partway through is not retried.
        /// </summary>
        private void EnsureUiBuilt()
        {
            if (_uiBuilt) return;
            _uiBuilt = true;
            BuildUi();
        }

        /// <summary>
        /// Builds both panels under one canvas. Each sprite lookup tries the Europe-styled asset
        /// first and falls back to the plain one through ??, and a panel without a sprite gets a
        /// flat translucent colour. The remain window, delete modal and race overlay are switched
        /// off as soon as they are built; EnterCharSelect and RefreshButtons set the visibility of
        /// the rest later.
        /// </summary>
        private void BuildUi()
        {
            var cat = RensarenDatabase.Instance.Catalog;
            var db = RensarenDatabase.Instance;

            // The canvas is parented without keeping its world position. Because it sits under
            // this object, the SetActive(false) in Initialize hides it and everything below it.
            _root = RensarenScreenScaler.CreateFullCanvas("Step2_CharSelectCanvas", 25);
            _root.SetParent(transform, false);
            // Top and bottom bars are 172 units tall, and CreateEdgeBar adds a black seal strip
            // behind each one.
            CreateEdgeBar(_root, "TopBar", true, 172f,
                          cat?.GetUiSprite("interface/outer/blackbar_up_europe.ddj") ?? cat?.GetUiSprite("interface/outer/blackbar_up.ddj"));
            CreateEdgeBar(_root, "BottomBar", false, 172f,
                          cat?.GetUiSprite("interface/outer/blackbar_down_europe.ddj") ?? cat?.GetUiSprite("interface/outer/blackbar_down.ddj"));
            Sprite btnSp = cat?.GetUiSprite("interface/outer/button_europe.ddj") ?? cat?.GetUiSprite("interface/outer/button.ddj");

            // ---------------------------------------------------------------
            // 1. CHAR SELECT UI
            // ---------------------------------------------------------------
            _charSelectUi = new GameObject("CharSelectUI");
            _charSelectUi.transform.SetParent(_root, false);
            var csRt = _charSelectUi.AddComponent<RectTransform>();
            StretchFull(csRt);

            // Center Title
            RensarenScreenScaler.ScaleHudWidget(RensarenScreenScaler.CreatePanel(csRt, "TitleCharSelect", 47, 104, 368, 36,
                cat?.GetUiSprite("interface/outer/text-characterselect.ddj")), RensarenScreenScaler.HudTitleScale);

            // Right Info Panel
            Sprite infoSp = cat?.GetUiSprite("interface/outer/info_europe.ddj")
                         ?? cat?.GetUiSprite("interface/outer/info.ddj");
            RectTransform infoRt = new GameObject("InfoWindow").AddComponent<RectTransform>();
            infoRt.SetParent(csRt, false);
            // Anchor and pivot are both the top-right corner. The offset (-61.32, -212) therefore
            // moves the panel's top-right corner that far left and down from the canvas corner,
            // before HUD scaling.
            infoRt.anchorMin = new Vector2(1f, 1f);
            infoRt.anchorMax = new Vector2(1f, 1f);
            infoRt.pivot = new Vector2(1f, 1f);
            infoRt.anchoredPosition = new Vector2(-61.32f, -212f);
            infoRt.sizeDelta = new Vector2(228f, 140f);
            RensarenScreenScaler.ScaleHudWidget(infoRt, RensarenScreenScaler.HudScale);
            // Both branches add an Image and differ only in fill: the sprite when it exists,
            // otherwise a dark translucent colour.
            if (infoSp != null)
            {
                var infoImg = infoRt.gameObject.AddComponent<Image>();
                infoImg.sprite = infoSp;
            }
            else
            {
                var infoImg = infoRt.gameObject.AddComponent<Image>();
                infoImg.color = new Color(0.1f, 0.08f, 0.07f, 0.88f);
            }
            _infoWindow = infoRt.gameObject;

            _infoNameText = RensarenUiFactory.CreateCrispRensarenText3x(infoRt, "CharName", 20f, 23f, 188f, 20f, "", 13, TextAnchor.MiddleCenter, new Color(1f, 0.93f, 0.68f, 1f), shadow: true, bold: true, shadowColor: new Color(0f, 0f, 0f, 0.95f), shadowDist: new Vector2(1.4f, -1.4f));
            // The name is player data set at runtime, so the tag keeps it out of localization.
            _infoNameText.gameObject.AddComponent<RensarenSkipLocalizationTag>();

            Sprite hpGaugeSp = cat?.GetUiSprite("interface/outer/hp.ddj");
            RectTransform hpBg = RensarenScreenScaler.CreatePanel(infoRt, "HpGauge", 46, 50, 136, 8, hpGaugeSp);
            // CreatePanel may or may not attach an Image, so an existing one is reused and a new
            // one is added only if needed, before it is switched to Filled mode. The MP gauge
            // below follows the same steps.
            _hpFill = hpBg.GetComponent<Image>();
            if (_hpFill == null) _hpFill = hpBg.gameObject.AddComponent<Image>();
            _hpFill.type = Image.Type.Filled;
            _hpFill.fillMethod = Image.FillMethod.Horizontal;

            Sprite mpGaugeSp = cat?.GetUiSprite("interface/outer/mp.ddj");
            RectTransform mpBg = RensarenScreenScaler.CreatePanel(infoRt, "MpGauge", 46, 62, 136, 8, mpGaugeSp);
            _mpFill = mpBg.GetComponent<Image>();
            if (_mpFill == null) _mpFill = mpBg.gameObject.AddComponent<Image>();
            _mpFill.type = Image.Type.Filled;
            _mpFill.fillMethod = Image.FillMethod.Horizontal;

            Color cream = new Color(0.95f, 0.86f, 0.6f, 1f);
            Color invShade = new Color(0f, 0f, 0f, 0.95f);
            // Labels take their text from db.GetText by key. The value texts start as placeholder
            // strings that RefreshButtons overwrites.
            var expLbl = RensarenUiFactory.CreateCrispRensarenText3x(infoRt, "LblExp", 28f, 79f, 32f, 16f, db.GetText("UIO_CHARINFO_STT_EXP", "KN"), 11, TextAnchor.MiddleLeft, cream, shadow: true, bold: true, shadowColor: invShade, shadowDist: new Vector2(1.2f, -1.2f));
            _expText = RensarenUiFactory.CreateCrispRensarenText3x(infoRt, "ValExp", 60f, 79f, 56f, 16f, "0%", 11, TextAnchor.MiddleLeft, Color.white, shadow: true, bold: true, shadowColor: invShade, shadowDist: new Vector2(1.2f, -1.2f));

            var spLbl = RensarenUiFactory.CreateCrispRensarenText3x(infoRt, "LblSp", 118f, 79f, 32f, 16f, db.GetText("UIO_CHARINFO_STT_SP", "Điểm"), 11, TextAnchor.MiddleLeft, cream, shadow: true, bold: true, shadowColor: invShade, shadowDist: new Vector2(1.2f, -1.2f));
            _spText = RensarenUiFactory.CreateCrispRensarenText3x(infoRt, "ValSp", 150f, 79f, 60f, 16f, "0", 11, TextAnchor.MiddleLeft, Color.white, shadow: true, bold: true, shadowColor: invShade, shadowDist: new Vector2(1.2f, -1.2f));

            var lvLbl = RensarenUiFactory.CreateCrispRensarenText3x(infoRt, "LblLv", 66f, 101f, 52f, 16f, db.GetText("UIO_CHARINFO_STT_LEVEL", "Cấp độ"), 12, TextAnchor.MiddleLeft, cream, shadow: true, bold: true, shadowColor: invShade, shadowDist: new Vector2(1.2f, -1.2f));
            _levelText = RensarenUiFactory.CreateCrispRensarenText3x(infoRt, "ValLv", 120f, 101f, 54f, 16f, "1", 12, TextAnchor.MiddleLeft, new Color(1f, 0.91f, 0.48f, 1f), shadow: true, bold: true, shadowColor: invShade, shadowDist: new Vector2(1.2f, -1.2f));

            // Delete Window (pending delete notice)
            Sprite remainSp = cat?.GetUiSprite("interface/outer/delete_time_window.ddj");
            // Created centred, then re-anchored to the top centre with a top pivot, so it hangs
            // 196 units below the top edge before the 1.38 scale is applied.
            RectTransform remRt = RensarenScreenScaler.CreateCenteredPanel(csRt, "RemainWindow", 328f, 92f, remainSp);
            remRt.anchorMin = new Vector2(0.5f, 1f);
            remRt.anchorMax = new Vector2(0.5f, 1f);
            remRt.pivot = new Vector2(0.5f, 1f);
            remRt.anchoredPosition = new Vector2(0f, -196f);
            RensarenScreenScaler.ScaleHudWidget(remRt, 1.38f);
            _remainWindow = remRt.gameObject;
            if (remainSp == null)
            {
                var remImg = _remainWindow.AddComponent<Image>();
                remImg.color = new Color(0.12f, 0.08f, 0.08f, 0.9f);
            }

            var remTitle = RensarenUiFactory.CreateCrispRensarenText3x(remRt, "RemTitle", 8f, 10f, 312f, 18f, db.GetText("UIO_STT_CHAR_DEL_WAITING", "Việc xóa nhân vật đang được xử lý"), 12, TextAnchor.MiddleCenter, new Color(1f, 0.8f, 0.42f, 1f), shadow: true, bold: true, shadowColor: invShade, shadowDist: new Vector2(1.2f, -1.2f));
            _remainTimeText = RensarenUiFactory.CreateCrispRensarenText3x(remRt, "RemClock", 8f, 32f, 312f, 22f, "", 11, TextAnchor.MiddleCenter, Color.white, false, true, invShade, new Vector2(1.2f, -1.2f));
            // Rich text is required because Update wraps the day, hour and minute numbers in
            // <color> and <b> tags.
            _remainTimeText.supportRichText = true;
            _remainTimeText.gameObject.AddComponent<RensarenSkipLocalizationTag>();

            // Countdown gauge background and fill.
            Sprite remainBgSp = cat?.GetUiSprite("interface/outer/delete_time_gauge_up.ddj");
            // Background and fill share the same 280x8 rect. The fill is created second, so as the
            // later sibling it is drawn on top.
            RensarenScreenScaler.CreatePanel(remRt, "RemBg", 24, 63, 280, 8, remainBgSp);
            Sprite remainGaugeSp = cat?.GetUiSprite("interface/outer/delete_time_gauge.ddj");
            RectTransform remGaugeRt = RensarenScreenScaler.CreatePanel(remRt, "RemGauge", 24, 63, 280, 8, remainGaugeSp);
            _remainGaugeFill = remGaugeRt.GetComponent<Image>();
            if (_remainGaugeFill == null) _remainGaugeFill = remGaugeRt.gameObject.AddComponent<Image>();
            _remainGaugeFill.type = Image.Type.Filled;
            _remainGaugeFill.fillMethod = Image.FillMethod.Horizontal;
            
            // Stays hidden until RefreshButtons finds a pending-delete selection.
            _remainWindow.SetActive(false);

            // Bottom Action Bar (bottom-right action button row).
            var barRt = new GameObject("ActionBar").AddComponent<RectTransform>();
            barRt.SetParent(csRt, false);
            // Anchored to the bottom-right corner with a right-middle pivot, so the 360x48 bar
            // sits 24 units in from the right with its centre 86 units above the bottom.
            barRt.anchorMin = new Vector2(1f, 0f);
            barRt.anchorMax = new Vector2(1f, 0f);
            barRt.pivot = new Vector2(1f, 0.5f);
            barRt.anchoredPosition = new Vector2(-24f, 86f);
            barRt.sizeDelta = new Vector2(360f, 48f);
            RensarenScreenScaler.ScaleHudWidget(barRt, RensarenScreenScaler.HudScale);

            // Start is at x 60, the shared create/delete/restore slot at 164 and Back at 268. Each
            // is 92 wide, so they sit 12 units apart and Back ends exactly at the bar's 360 width.
            _startBtn = RensarenUiFactory.CreateCrispRensarenButton3x(barRt, "BtnStart", 60, 4, 92, 40, btnSp, db.GetText("UIO_SELCHAR_CTL_START", "Vào game"), OnStartClicked, 12, true, 4f, 4f);
            _createBtn = RensarenUiFactory.CreateCrispRensarenButton3x(barRt, "BtnCreate", 164, 4, 92, 40, btnSp, db.GetText("UIO_COMMON_CTL_CREATE", "Tạo mới"), OnCreateClicked, 12, true, 4f, 4f);
            _deleteBtn = RensarenUiFactory.CreateCrispRensarenButton3x(barRt, "BtnDelete", 164, 4, 92, 40, btnSp, db.GetText("UIO_SELCHAR_CTL_DELETE", "Xóa"), OnDeleteClicked, 12, true, 4f, 4f);
            _restoreBtn = RensarenUiFactory.CreateCrispRensarenButton3x(barRt, "BtnRestore", 164, 4, 92, 40, btnSp, db.GetText("UIO_STT_CHAR_RECOVERY", "Khôi phục"), OnRestoreClicked, 12, true, 4f, 4f);
            _backBtn = RensarenUiFactory.CreateCrispRensarenButton3x(barRt, "BtnBack", 268, 4, 92, 40, btnSp, db.GetText("UIO_COMMON_CTL_CANCEL", "Quay lại"), OnBackClicked, 12, true, 4f, 4f);

            // Delete Modal Popup with its confirm/cancel action row.
            Sprite warnSp = cat?.GetUiSprite("interface/outer/warning_delete.ddj");
            // The warning button falls back to the common button sprite, while the focus and press
            // sprites may remain null.
            Sprite warnBtnSp = cat?.GetUiSprite("interface/outer/warning_button.ddj") ?? btnSp;
            Sprite warnBtnFocus = cat?.GetUiSprite("interface/outer/warning_button_focus.ddj");
            Sprite warnBtnPress = cat?.GetUiSprite("interface/outer/warning_button_press.ddj");
            // Centred 344x192 modal scaled by 1.42. It is a child of the char-select panel, so
            // hiding that panel hides the modal as well.
            RectTransform modalRt = RensarenScreenScaler.CreateCenteredPanel(csRt, "DeleteModal", 344f, 192f, warnSp);
            RensarenScreenScaler.ScaleHudWidget(modalRt, 1.42f);
            _deleteModal = modalRt.gameObject;
            if (warnSp == null)
            {
                var modalImg = _deleteModal.AddComponent<Image>();
                modalImg.color = new Color(0.12f, 0.08f, 0.07f, 0.95f);
            }

            _deleteModalName = RensarenUiFactory.CreateCrispRensarenText3x(modalRt, "DelCharName", 10f, 14f, 324f, 20f, "", 13, TextAnchor.MiddleCenter, new Color(1f, 0.88f, 0.45f, 1f), shadow: true, bold: true, shadowColor: invShade, shadowDist: new Vector2(1.3f, -1.3f));
            _deleteModalName.gameObject.AddComponent<RensarenSkipLocalizationTag>();

            // The starting body text uses the delete wording. OnDeleteClicked and OnRestoreClicked
            // rewrite it each time the modal opens, because both modes share this field.
            _deleteModalBody = RensarenUiFactory.CreateCrispRensarenText3x(modalRt, "DelBody", 18f, 38f, 308f, 98f,
                "Nhân vật sẽ bị xóa.\nNếu chọn xóa, nhân vật sẽ được giữ lại trong 7 ngày.\nBạn có thể khôi phục nhân vật trong thời gian này.\nSau 7 ngày, nhân vật sẽ bị xóa vĩnh viễn.\n\nBạn có muốn xóa nhân vật này không?", 10, TextAnchor.MiddleCenter, Color.white, false, true, invShade, new Vector2(1.1f, -1.1f));
            _deleteModalBody.lineSpacing = 1.15f;
            _deleteModalBody.gameObject.AddComponent<RensarenSkipLocalizationTag>();

            // The confirm callback picks delete or restore from _deleteModalIsRestore, which lets
            // one button serve both modes.
            var confirmBtn = RensarenUiFactory.CreateCrispRensarenButton3x(modalRt, "BtnWAccept", 76, 144, 88, 32, warnBtnSp, "Xóa", OnConfirmDeleteOrRestore, 11, true, 4f, 4f);
            // Cancel only hides the modal and leaves the save and the mode flag unchanged.
            var cancelBtn = RensarenUiFactory.CreateCrispRensarenButton3x(modalRt, "BtnWCancel", 180, 144, 88, 32, warnBtnSp, "Hủy bỏ", () =>
            {
                RensarenAudioManager.Instance?.PlayUiClose();
                _deleteModal.SetActive(false);
            }, 11, true, 4f, 4f);

            // Local helper that switches a button to sprite swap only when at least one of the
            // focus or press sprites exists. Missing states fall back in order: pressed uses
            // press, then focus, then the base sprite; highlighted and selected use focus, then
            // the base sprite; disabled always uses the base sprite.
            void ApplyWarningButtonStates(Button b)
            {
                if (b == null || (warnBtnFocus == null && warnBtnPress == null)) return;
                b.transition = Selectable.Transition.SpriteSwap;
                b.spriteState = new SpriteState
                {
                    highlightedSprite = warnBtnFocus ?? warnBtnSp,
                    pressedSprite = warnBtnPress ?? warnBtnFocus ?? warnBtnSp,
                    selectedSprite = warnBtnFocus ?? warnBtnSp,
                    disabledSprite = warnBtnSp
                };
            }

            ApplyWarningButtonStates(confirmBtn);
            ApplyWarningButtonStates(cancelBtn);

            // The confirm label text is set per mode, so keep it out of localization.
            _deleteModalConfirmLbl = confirmBtn != null ? confirmBtn.GetComponentInChildren<Text>(true) : null;
            if (_deleteModalConfirmLbl != null)
            {
                _deleteModalConfirmLbl.gameObject.AddComponent<RensarenSkipLocalizationTag>();
            }
            // Stays closed until a delete or restore handler opens it.
            _deleteModal.SetActive(false);

            // ---------------------------------------------------------------
            // 2. RACE SELECT UI (Overlay Step 2.2)
            // ---------------------------------------------------------------
            _raceSelectUi = new GameObject("RaceSelectUI");
            _raceSelectUi.transform.SetParent(_root, false);
            var rsRt = _raceSelectUi.AddComponent<RectTransform>();
            StretchFull(rsRt);

            // Title
            Sprite regionTitle = cat?.GetUiSprite("interface/outer/text-region.ddj");
            // Same position and title scale as the char-select title, but narrower to fit the
            // region title sprite.
            RensarenScreenScaler.ScaleHudWidget(RensarenScreenScaler.CreatePanel(rsRt, "TitleRaceSelect", 47, 104, 292, 36, regionTitle), RensarenScreenScaler.HudTitleScale);

            // Europe Card: 440x152 panel positioned 335px left of center.
            _europeBannerRt = CreateRaceCard(rsRt, "EuropeCard", new Vector2(-335f, -155f), new Rect(250f, 9f, 92f, 15f),
                cat?.GetUiSprite("interface/outer/europe.ddj"),
                db.GetText("UIO_NEWCHAR_CTL_EUROPEAN", "Châu Âu"),
                db.GetText("UIO_NEWCHAR_CTL_EUROPEAN_TT", "Chủng tộc Châu Âu chuyên biệt theo vai trò tổ đội và ma pháp."),
                () => OnPickRace(RensarenRace.Europe));

            // China Card: 440x152 panel positioned 335px right of center.
            _chinaBannerRt = CreateRaceCard(rsRt, "ChinaCard", new Vector2(335f, -155f), new Rect(318f, 9f, 92f, 15f),
                cat?.GetUiSprite("interface/outer/china.ddj"),
                db.GetText("UIO_NEWCHAR_CTL_CHINESE", "Trung Hoa"),
                db.GetText("UIO_NEWCHAR_CTL_CHINESE_TT", "Chủng tộc Trung Hoa mạnh về võ học độc lập và nội công thâm hậu."),
                () => OnPickRace(RensarenRace.China));

            // Back Button holder, no background.
            var raceBackHolder = new GameObject("RaceBackHolder").AddComponent<RectTransform>();
            // The back holder copies the action bar's anchor, pivot and offset, and its button
            // runs from x 18 to the holder's 110 width. Its right edge therefore lines up with the
            // Back button of the char-select bar.
            raceBackHolder.SetParent(rsRt, false);
            raceBackHolder.anchorMin = new Vector2(1f, 0f);
            raceBackHolder.anchorMax = new Vector2(1f, 0f);
            raceBackHolder.pivot = new Vector2(1f, 0.5f);
            raceBackHolder.anchoredPosition = new Vector2(-24f, 86f);
            raceBackHolder.sizeDelta = new Vector2(110f, 48f);
            RensarenScreenScaler.ScaleHudWidget(raceBackHolder, RensarenScreenScaler.HudScale);
            _raceBackBtn = RensarenUiFactory.CreateCrispRensarenButton3x(raceBackHolder, "BtnRaceBack", 18, 4, 92, 40, btnSp, db.GetText("UIO_COMMON_CTL_CANCEL", "Quay lại"), OnBackToCharSelectClicked, 12, true, 4f, 4f);

            // The race overlay starts hidden, and OnCreateClicked reveals it in its spline
            // callback.
            _raceSelectUi.SetActive(false);
        }

        /// <summary>
        /// Builds one clickable race card: a centred 440x152 panel scaled by 1.32, with a Button, a
        /// hover sound, a dark body backdrop, a title tag at tabRect and the description text. A
        /// click plays the UI click sound and then invokes onClick. The card's RectTransform is
        /// returned to the caller.
        /// </summary>
        private RectTransform CreateRaceCard(RectTransform parent, string name, Vector2 centerOffset, Rect tabRect, Sprite bgSp, string title, string body, Action onClick)
        {
            // 440x152 panel
            var card = RensarenScreenScaler.CreateCenteredPanel(parent, name, 440f, 152f, bgSp);
            // centerOffset is applied after the factory centres the panel. For example, (-335,
            // -155) places the Europe card left of and below the centre.
            card.anchoredPosition = centerOffset;
            RensarenScreenScaler.ScaleHudWidget(card, 1.32f);

            var img = card.GetComponent<Image>();
            // The Image also serves as the button's target graphic, so one is ensured even when
            // the factory added none.
            if (img == null) img = card.gameObject.AddComponent<Image>();
            if (bgSp == null)
            {
                img.color = new Color(0.12f, 0.1f, 0.08f, 0.9f);
            }

            var btn = card.gameObject.AddComponent<Button>();
            btn.targetGraphic = img;
            var colors = btn.colors;
            // The highlight uses channel values above 1, and the pressed tint scales the graphic
            // to 0.85.
            colors.highlightedColor = new Color(1.15f, 1.12f, 1f, 1f);
            colors.pressedColor = new Color(0.85f, 0.85f, 0.85f, 1f);
            btn.colors = colors;

            // Apply native button sprite states
            if (bgSp != null && !string.IsNullOrEmpty(bgSp.name))
            {
                RensarenUiFactory.ApplyButtonSpriteState(btn, "interface/outer/" + bgSp.name + ".ddj");
            }

            btn.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });

            card.gameObject.AddComponent<RensarenUiHoverSound>();

            // Dark inner description panel behind the body text.
            var bodyBackdrop = new GameObject("BodyBackdrop");
            bodyBackdrop.transform.SetParent(card, false);
            var bdRt = bodyBackdrop.AddComponent<RectTransform>();
            RensarenScreenScaler.SetRensarenRect(bdRt, 20f, 47f, 399f, 88f);
            var bdImg = bodyBackdrop.AddComponent<Image>();
            bdImg.color = new Color(0.02f, 0.02f, 0.025f, 0.78f);
            bdImg.raycastTarget = false;

            // Inset race title tag.
            var titleLbl = RensarenUiFactory.CreateCrispRensarenText3x(card, "Title", tabRect.x, tabRect.y - 1f, tabRect.width, tabRect.height + 2f, title, 11, TextAnchor.MiddleCenter,
                new Color(0.08f, 0.04f, 0.01f, 1f), true, false, new Color(1f, 0.94f, 0.74f, 0.6f), new Vector2(1.2f, -1.2f));
            // The title sits one unit above tabRect and is two units taller, so Europe's (250, 9,
            // 92, 15) becomes (250, 8, 92, 17). Overflow mode lets a longer title run past the tab
            // width instead of wrapping.
            if (titleLbl != null)
            {
                titleLbl.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            // Description text filling the inner body panel.
            var descLbl = RensarenUiFactory.CreateCrispRensarenText3x(card, "Desc", 24f, 49f, 391f, 84f, body, 11, TextAnchor.UpperLeft,
                new Color(0.98f, 0.96f, 0.91f, 1f), false, true, new Color(0f, 0f, 0f, 0.96f), new Vector2(1.4f, -1.4f));
            // The description rect (24, 49, 391x84) sits 4 units inside the width and 2 inside the
            // height of the backdrop at (20, 47, 399x88).
            if (descLbl != null)
            {
                descLbl.lineSpacing = 1.15f;
            }

            return card;
        }

        // ===================================================================
        // STEP 2.1 ENTRY & STAGE SPAWNER
        // ===================================================================
        public void EnterCharSelect(bool playSpline1)
        {
            // Activate GO here.
            gameObject.SetActive(true);

            // Ensure lazy UI build runs before any widget access.
            EnsureUiBuilt();

            // Reset before anything else, so that Update and LateUpdate use the char-select branch
            // even when this method is entered from race select or from the countdown reload.
            _inRaceSelect = false;
            _flow.ActivateMapCluster("outer_west", RensarenFlowState.CharSelect);

            RensarenAudioManager.Instance?.PlayBgm("maintheme_cut.ogg", 0.8f);
            RensarenAudioManager.Instance?.PlayAmbientProfile("sea_wave1.wav", 0.11f, "day_bird02.wav", "day_bird03.wav");

            // The whole stage is rebuilt from the save store on every entry. This clears the old
            // podiums and runs SelectPodium(-1), so the selection starts empty.
            SpawnOuterStagePropsAndPodiums();
            // Only the char-select panel is shown. The modal is forced closed in case it was open
            // when the step was re-entered.
            _raceSelectUi.SetActive(false);
            _charSelectUi.SetActive(true);
            _deleteModal.SetActive(false);

            // With the spline, the camera moves from z 700 to the resting pose at z 660 over two
            // seconds and refreshes the buttons when it finishes. Without it, the camera snaps to
            // that same resting pose, whose values match the spline's last keyframe.
            if (playSpline1)
            {
                _flow.CameraCtrl.PlaySpline(BuildSpline1Frames(), false, onComplete: RefreshButtons);
            }
            else
            {
                _flow.CameraCtrl.SetImmediateRensarenTarget(new Vector3(60f, -15f, 660f), 0.1f, 3f, 0f, 30f, 60f);
                RefreshButtons();
            }
        }

        /// <summary>
        /// Two keyframes that differ only in z, 700 then 660. The second equals the resting pose
        /// used by EnterCharSelect and OnBackClicked and the first keyframe of BuildSpline2Frames.
        /// </summary>
        private List<RensarenCameraKeyframe> BuildSpline1Frames()
        {
            return new List<RensarenCameraKeyframe>
            {
                new RensarenCameraKeyframe { timeSec = 0f, worldPos = new Vector3(60f, -15f, 700f), pitchRad = 0.1f, yawRad = 3f, rollRad = 0f, fovDeg = 60f, boomDist = 30f },
                new RensarenCameraKeyframe { timeSec = 2f, worldPos = new Vector3(60f, -15f, 660f), pitchRad = 0.1f, yawRad = 3f, rollRad = 0f, fovDeg = 60f, boomDist = 30f }
            };
        }

        /// <summary>
        /// Destroys any previous stage, then spawns the props and one podium per saved character on
        /// the selected server, capped at four. Characters go on evenly spaced lanes between
        /// spawnRoot and spawnEnd, each with a pick collider, an assembled model, a hidden
        /// selection ring and a screen-space name plate. The method ends with no selection and
        /// starts prewarming the first character's destination.
        /// </summary>
        private void SpawnOuterStagePropsAndPodiums()
        {
            ClearStage();
            _worldStageRoot = new GameObject("OuterStagePropsAndChars").transform;

            // Spawn stage models at absolute map coordinates.
            SpawnProp("res/interface/box.bsr", new Vector3(155f, -20f, 652f), 3f, clickable: false);
            // Yaw arguments are radians and are converted inside SpawnProp. Only the two idols get
            // pick colliders; the lizard is spawned but stays hidden until race select.
            _europeIdolGo = SpawnProp("res/interface/interface_idol_europe.bsr", new Vector3(157f, -20f, 654.4f), 3.31f, clickable: true);
            _chinaIdolGo = SpawnProp("res/interface/interface_idol_china.bsr", new Vector3(156.2f, -20f, 651.6f), 3.03f, clickable: true);
            _lizardGo = SpawnProp("res/interface/interface_lizard.bsr", new Vector3(155.6f, -20f, 651.6f), 3f, clickable: false);
            if (_lizardGo != null) _lizardGo.SetActive(false);

            var chars = RensarenSaveProfileStore.GetServerCharacters(RensarenSaveProfileStore.Store.selectedServer);
            // Lane order follows the order of the store's list, and entries past the fourth are
            // not shown.
            int count = Mathf.Min(chars.Count, 4);

            // Characters are spread along a line between these two points.
            Vector3 spawnRoot = new Vector3(95f, -27.6f, 654f);
            Vector3 spawnEnd = new Vector3(29f, -27.6f, 644f);
            float spawnYaw = -183.3465f;
            float spawnEndYaw = -191.94086f;

            for (int i = 0; i < count; i++)
            {
                // With four characters, t takes the values 1/8, 3/8, 5/8 and 7/8. The first lands
                // at x 95 - 66 * 0.125 = 86.75 and z 654 - 10 * 0.125 = 652.75, with a yaw of
                // about -184.42. A single character gets t = 0.5 and stands at x 62, z 649.
                float t = (i * 2 + 1) / (count * 2f); // Center of lanes
                Vector3 pos = Vector3.Lerp(spawnRoot, spawnEnd, t);
                float yaw = Mathf.Lerp(spawnYaw, spawnEndYaw, t);

                RensarenSavedCharacter sc = chars[i];
                GameObject go = new GameObject("PodiumChar_" + i + "_" + sc.characterName);
                go.transform.SetParent(_worldStageRoot, false);
                go.transform.position = pos;
                go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);

                // Body radius and height collider for click picking
                var col = go.AddComponent<CapsuleCollider>();
                // A standing capsule spans y 0 to 19 around centre 9.5. A pending-delete character
                // gets a shorter 12.5 capsule centred at 6.2 to match its lower pose, and
                // OnConfirmDeleteOrRestore sets these same values when the state changes.
                col.height = sc.IsPendingDelete ? 12.5f : 19f;
                col.radius = 4.2f;
                col.center = new Vector3(0f, sc.IsPendingDelete ? 6.2f : 9.5f, 0f);

                // Assemble character and sync weapon
                var assembler = go.AddComponent<RensarenCharacterAssembler>();
                // The pending pose is applied without a transition, so a pending character is
                // already posed on its first frame.
                assembler.ApplyCharacterFromSaved(sc, -1, -1, false, false, false);
                if (sc.IsPendingDelete)
                {
                    assembler.SetDeletePendingPose(true, animateTransition: false, weaponId: sc.weaponId);
                }

                // Yellow selection circle.
                GameObject ring = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                ring.name = "SelectionRing";
                // The primitive's collider is destroyed, so podium raycasts reach the character's
                // capsule or model rather than the ring.
                Destroy(ring.GetComponent<Collider>());
                ring.transform.SetParent(go.transform, false);
                ring.transform.localPosition = new Vector3(0f, 0.25f, 0f);
                ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                ring.transform.localScale = new Vector3(11.5f, 11.5f, 1f);
                var ringRenderer = ring.GetComponent<Renderer>();
                var ringMat = RensarenDatabase.Instance.Catalog?.selectionRingMat;
                // The catalog's shared material is used when available. Otherwise a translucent
                // yellow Sprites/Default material is built for each podium, and if that shader is
                // missing too the primitive keeps its default material.
                if (ringMat != null)
                {
                    ringRenderer.sharedMaterial = ringMat;
                }
                else
                {
                    Shader sh = Shader.Find("Sprites/Default");
                    if (sh != null)
                    {
                        var mat = new Material(sh);
                        mat.color = new Color(1f, 0.84f, 0.28f, 0.72f);
                        ringRenderer.sharedMaterial = mat;
                    }
                }
                ring.SetActive(false);

                // Floating name label (UGUI Text synced in LateUpdate)
                RectTransform plateRt = RensarenScreenScaler.CreatePanel(_charSelectUi.transform, "Plate_" + i, 0, 0, 220, 32, null);
                // With a centre pivot, the position written in LateUpdate is the middle of the
                // plate.
                plateRt.pivot = new Vector2(0.5f, 0.5f);
                RensarenScreenScaler.ScaleHudWidget(plateRt, 1.32f);
                string nametext = sc.characterName;
                // The suffix marks pending-delete characters. SelectPodium and RefreshPodiumLabels
                // later rebuild the same text and colours.
                if (sc.IsPendingDelete) nametext += " [Đang xóa]";
                var namelbl = RensarenUiFactory.CreateCrispRensarenText3x(plateRt, "Lbl", 0f, 0f, 220f, 32f, nametext, 13, TextAnchor.MiddleCenter, sc.IsPendingDelete ? new Color(1f, 0.55f, 0.45f, 1f) : Color.white, shadow: true, bold: true, shadowColor: new Color(0f, 0f, 0f, 0.92f), shadowDist: new Vector2(1.3f, -1.3f));
                namelbl.gameObject.AddComponent<RensarenSkipLocalizationTag>();

                _podiums.Add((sc, assembler, go, plateRt, namelbl, ring));
            }

            // Clears the selection, hides the rings, sets the label colours and refreshes the
            // buttons without moving the camera.
            SelectPodium(-1, false);

            // Start prewarming the first character's destination in the background.
            if (_podiums.Count > 0)
            {
                // Prewarming starts for the first podium even before anything is selected.
                StartBackgroundPrewarmForCharacter(_podiums[0].save);
            }
        }

        /// <summary>
        /// Race and city key of the last prewarm started. A request with the same key is skipped,
        /// and the comparison ignores case.
        /// </summary>
        private string _lastPrewarmedKey = "";

        /// <summary>
        /// StartCoroutine needs an active GameObject, hence the early return while this object is
        /// inactive. A new key stops any running prewarm before starting the next one, so only one
        /// runs at a time. For example, race 1 with city 25 gives the key "1_25", and selecting
        /// another character with that race and city does nothing.
        /// </summary>
        private void StartBackgroundPrewarmForCharacter(RensarenSavedCharacter ch)
        {
            if (ch == null || !gameObject.activeInHierarchy) return;

            string targetKey = ch.race + "_" + ch.cityId;
            if (string.Equals(_lastPrewarmedKey, targetKey, StringComparison.OrdinalIgnoreCase)) return;
            _lastPrewarmedKey = targetKey;

            if (_bgPrewarmCo != null) StopCoroutine(_bgPrewarmCo);
            _bgPrewarmCo = StartCoroutine(PrewarmCharacterDestinationAsync(ch));
        }

        /// <summary>
        /// Preloads world sections 0 to 2, one per frame. It then resolves the destination city and
        /// waits first for its map cluster and then for the bundle set for that race and region.
        /// </summary>
        private IEnumerator PrewarmCharacterDestinationAsync(RensarenSavedCharacter ch)
        {
            // 1. Preload the first world sections, one per frame
            for (int step = 0; step < 3; step++)
            {
                RensarenWorldDatabase.Instance.PreloadSection(step);
                yield return null;
            }

            // 2. Request asynchronous destination map and bundle streaming
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null) yield break;

            // A race value of 1 is treated as Europe; any other value takes the China cluster and
            // character bundle.
            bool isEurope = ch.race == 1;
            // Falls back to the race's starter city when the saved city id is not found. The cast
            // assumes the saved race value matches a RensarenRace value.
            RensarenCityDef city = RensarenWorldDatabase.Instance.GetCity(ch.cityId) ?? RensarenWorldDatabase.Instance.GetStarterCity((RensarenRace)ch.race);
            string clusterName = city != null && !string.IsNullOrEmpty(city.cluster)
                ? city.cluster
                : (isEurope ? "constantinople_world" : "jangan_world");
            string charBundle = isEurope ? "models_chars_eu" : "models_chars_ch";
            // The west mob bundle is chosen for a resolved city with id 20 or higher, except 30,
            // 35, 45, 60, 65 and 70. Every other case takes east, including when no city was
            // found. So city 25 takes west, while cities 30 and 10 take east.
            string mobBundle = city != null && city.id >= 20 && city.id != 30 && city.id != 35 && city.id != 45 && city.id != 60 && city.id != 65 && city.id != 70
                ? "models_mobs_west"
                : "models_mobs_east";

            // The two waits run one after the other: the map cluster first, then the bundle list.
            yield return cat.PrewarmMapClusterAsync(clusterName);
            yield return cat.PreloadBundlesAsync(new[] { "ui_hud", charBundle, "models_npcs_cos", mobBundle });
        }

        /// <summary>
        /// Registers every clip the metadata knows onto the Animation component, from the flat clip
        /// list and from each action entry's clip name through FindClip. A clip is added under its
        /// own name only when no clip of that name exists, so repeated calls and clips shared
        /// between groups add nothing twice. A null metadata or component makes the call do
        /// nothing.
        /// </summary>
        private static void RegisterAllClips(RensarenModelMetadata meta, Animation anim)
        {
            if (meta == null || anim == null) return;

            if (meta.clips != null)
            {
                foreach (var clip in meta.clips)
                {
                    if (clip != null && anim.GetClip(clip.name) == null)
                    {
                        anim.AddClip(clip, clip.name);
                    }
                }
            }

            if (meta.actionGroups != null)
            {
                foreach (var group in meta.actionGroups)
                {
                    if (group?.actions != null)
                    {
                        foreach (var entry in group.actions)
                        {
                            var clip = meta.FindClip(entry?.clipName);
                            if (clip != null && anim.GetClip(clip.name) == null)
                            {
                                anim.AddClip(clip, clip.name);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Instantiates a catalog model under the stage root at an absolute position and records it
        /// in _props. It returns null when the catalog or the model is missing, so callers must
        /// check the result. Yaw is given in radians and negated on conversion, so 3 radians gives
        /// about -171.9 degrees around y.
        /// </summary>
        private GameObject SpawnProp(string bsr, Vector3 pos, float yawRad, bool clickable, bool playIdle = false)
        {
            var prefab = RensarenDatabase.Instance.Catalog?.GetModelPrefab(bsr);
            if (prefab == null) return null;
            GameObject go = Instantiate(prefab, _worldStageRoot);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, -yawRad * Mathf.Rad2Deg, 0f);
            _props.Add(go);

            var meta = go.GetComponent<RensarenModelMetadata>();
            // An Animation component is added and filled only when the metadata actually has clips
            // or action groups.
            if (meta != null && ((meta.clips != null && meta.clips.Count > 0) || (meta.actionGroups != null && meta.actionGroups.Count > 0)))
            {
                var anim = go.GetComponent<Animation>();
                if (anim == null) anim = go.AddComponent<Animation>();
                RegisterAllClips(meta, anim);

                if (playIdle)
                {
                    // Idle is action slot 0 of the default group, or else a clip named stand. It
                    // is set to loop on both the clip and its animation state, and Sample applies
                    // its first frame at once.
                    var idle = meta.GetActionClip("default", 0) ?? meta.FindClip("stand");
                    if (idle != null)
                    {
                        idle.wrapMode = WrapMode.Loop;
                        if (anim.GetClip(idle.name) == null) anim.AddClip(idle, idle.name);
                        anim[idle.name].wrapMode = WrapMode.Loop;
                        anim.clip = idle;
                        anim.Play(idle.name);
                        anim.Sample();
                    }
                }
            }

            if (clickable)
            {
                // The pick box is fitted to the combined world-space bounds of all child
                // renderers, enlarged by 40 percent and at least 3 on each axis, with its centre
                // converted into local space. Bounds of 2 x 10 x 2 therefore give 3 x 14 x 3. With
                // no renderers, a 4-unit cube is used.
                var rends = go.GetComponentsInChildren<Renderer>();
                var bc = go.AddComponent<BoxCollider>();
                if (rends.Length > 0)
                {
                    var b = rends[0].bounds;
                    for (int i = 1; i < rends.Length; i++) b.Encapsulate(rends[i].bounds);
                    bc.center = go.transform.InverseTransformPoint(b.center);
                    bc.size = Vector3.Max(b.size * 1.4f, Vector3.one * 3.0f);
                }
                else
                {
                    bc.size = Vector3.one * 4f;
                }
            }

            return go;
        }

        // ===================================================================
        // SELECTION & CAMERA FOCUS
        // ===================================================================
        public void SelectPodium(int idx, bool zoomCamera = true)
        {
            // Any out-of-range index, including -1, means no selection.
            _selectedIndex = idx >= 0 && idx < _podiums.Count ? idx : -1;

            // Only the selected podium shows its ring. Labels turn yellowish when selected and
            // reddish when pending delete, and the suffix is rebuilt from the save.
            for (int i = 0; i < _podiums.Count; i++)
            {
                bool sel = i == _selectedIndex;
                bool pending = _podiums[i].save.IsPendingDelete;
                _podiums[i].ring.SetActive(sel);
                _podiums[i].text.text = _podiums[i].save.characterName + (pending ? " [Đang xóa]" : "");
                _podiums[i].text.color = pending
                    ? (sel ? new Color(1f, 0.62f, 0.46f, 1f) : new Color(0.95f, 0.46f, 0.4f, 0.92f))
                    : (sel ? new Color(1f, 0.92f, 0.48f, 1f) : new Color(0.9f, 0.9f, 0.9f, 0.94f));
            }

            // Zooming uses the same lane parameter t as spawning. The focus sits 1.5 units off in
            // x and z and 10.2 above the feet, or 5.8 for a pending character. The camera moves
            // there over 1 second and then refreshes the buttons.
            if (zoomCamera && _selectedIndex >= 0)
            {
                if (_flow?.CameraCtrl != null)
                {
                    int count = _podiums.Count;
                    float t = count > 0 ? (_selectedIndex * 2 + 1) / (count * 2f) : 0.5f;
                    float dynYaw = Mathf.Lerp(-3.2f, -3.35f, t);

                    Vector3 charPos = _podiums[_selectedIndex].prefab.transform.position;
                    float hitY = _podiums[_selectedIndex].save.IsPendingDelete ? 5.8f : 10.2f;
                    Vector3 focus = new Vector3(charPos.x + 1.5f, charPos.y + hitY, charPos.z + 1.5f);
                    // The yaw passed to the camera is derived from the dynYaw lerp. For the middle
                    // lanes of four (t = 3/8), dynYaw is about -3.256, which makes camYaw about
                    // 3.649.
                    float camYaw = 0.3925f - dynYaw;
                    // For the last of four lanes (t = 7/8), dynYaw is -3.33125 and camYaw is
                    // 3.72375.
                    _flow.CameraCtrl.LerpToRensarenTarget(focus, 0.08f, camYaw, 0f, 23.5f, 60f, 1.0f, onComplete: RefreshButtons);
                }
            }

            // Prewarm selected character destination dynamically
            if (_selectedIndex >= 0 && _selectedIndex < _podiums.Count)
            {
                // Each selection starts a prewarm for that character's destination, which is
                // skipped when its race and city key matches the last one.
                StartBackgroundPrewarmForCharacter(_podiums[_selectedIndex].save);
            }

            // Buttons refresh immediately and again when the zoom completes, because they are
            // disabled while the camera is busy.
            RefreshButtons();
        }

        /// <summary>
        /// Derives the info panel and the button states from the current selection and camera
        /// state. Without a selection only Create shows, enabled below four characters. A pending
        /// selection shows only Restore, and a normal one shows Start and Delete. Back always
        /// shows, and every shown button is disabled while the camera is busy.
        /// </summary>
        private void RefreshButtons()
        {
            bool busy = _flow?.CameraCtrl != null && _flow.CameraCtrl.IsCameraBusy;
            bool hasSelection = _selectedIndex >= 0 && _selectedIndex < _podiums.Count;

            // Update Info Window
            _infoWindow.SetActive(hasSelection);
            if (hasSelection)
            {
                var sc = _podiums[_selectedIndex].save;
                _infoNameText.text = sc.characterName;
                // A gauge shows full when its maximum is zero or less; otherwise the ratio is
                // clamped into 0..1.
                _hpFill.fillAmount = sc.maxHp > 0 ? Mathf.Clamp01(sc.hp / sc.maxHp) : 1f;
                _mpFill.fillAmount = sc.maxMp > 0 ? Mathf.Clamp01(sc.mp / sc.maxMp) : 1f;
                // Experience is shown as a percentage with two decimals, so 250 of 1000 shows
                // 25.00%. A non-positive maximum shows 0.00%.
                float expPct = sc.maxExp > 0 ? (100f * sc.exp / sc.maxExp) : 0f;
                _expText.text = string.Format("{0:F2}%", expPct);
                _spText.text = sc.sp.ToString();
                _levelText.text = sc.level.ToString();

                bool pending = sc.IsPendingDelete;
                _remainWindow.SetActive(pending);

                if (pending)
                {
                    _createBtn.gameObject.SetActive(false);
                    _startBtn.gameObject.SetActive(false);
                    _startBtn.interactable = false;
                    _deleteBtn.gameObject.SetActive(false);
                    _deleteBtn.interactable = false;
                    _restoreBtn.gameObject.SetActive(true);
                    _restoreBtn.interactable = !busy;
                }
                else
                {
                    _createBtn.gameObject.SetActive(false);
                    _startBtn.gameObject.SetActive(true);
                    _startBtn.interactable = !busy;
                    _deleteBtn.gameObject.SetActive(true);
                    _deleteBtn.interactable = !busy;
                    _restoreBtn.gameObject.SetActive(false);
                    _restoreBtn.interactable = false;
                }
            }
            else
            {
                _remainWindow.SetActive(false);
                _startBtn.gameObject.SetActive(false);
                _deleteBtn.gameObject.SetActive(false);
                _restoreBtn.gameObject.SetActive(false);

                _createBtn.gameObject.SetActive(true);
                // The same cap of four applies in the spawn loop and in OnCreateClicked.
                _createBtn.interactable = _podiums.Count < 4 && !busy;
            }

            _backBtn.gameObject.SetActive(true);
            _backBtn.interactable = !busy;
        }

        /// <summary>
        /// Keeps each name plate over its character. The anchor point is lifted 20.5 units above
        /// the root when standing and 13.4 when kneeling, blended by the assembler's
        /// DeleteKneelBlend so the plate follows the transition; a blend of 0.5 gives 16.95. Plates
        /// whose point is at or behind the camera (screen z not above 0.1) are hidden. The method
        /// is skipped in race select, where the plates are hidden along with the char-select panel.
        /// </summary>
        private void LateUpdate()
        {
            if (!gameObject.activeInHierarchy) return;
            if (_inRaceSelect) return;

            var cam = _flow.CameraCtrl.UnityCamera;
            if (cam == null) return;

            for (int i = 0; i < _podiums.Count; i++)
            {
                var p = _podiums[i];
                if (p.prefab != null && p.label != null)
                {
                    float lift = p.assembler != null
                        ? Mathf.Lerp(20.5f, 13.4f, p.assembler.DeleteKneelBlend)
                        : (p.save.IsPendingDelete ? 13.4f : 20.5f);
                    var worldPos = p.prefab.transform.position + Vector3.up * lift;
                    Vector3 screenPos = cam.WorldToScreenPoint(worldPos);
                    bool onScreen = screenPos.z > 0.1f;
                    p.label.gameObject.SetActive(onScreen);
                    if (onScreen)
                    {
                        // Writes the pixel coordinates straight into the RectTransform's world
                        // position, with z set to 0.
                        p.label.position = new Vector3(screenPos.x, screenPos.y, 0);
                    }
                }
            }
        }

        /// <summary>
        /// Handles pointer presses every frame in two modes. In race select, only idol hits count,
        /// and only while no spline is playing. Otherwise it ticks the pending-delete countdown and
        /// then selects the podium under the pointer, provided the pointer is not over UI, the
        /// modal is closed and the camera is idle.
        /// </summary>
        private void Update()
        {
            if (!gameObject.activeInHierarchy) return;
            
            var cam = _flow.CameraCtrl.UnityCamera;
            if (_inRaceSelect)
            {
                // Raycast idol interactions only (no UI intercept)
                if (!(EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) && !_flow.CameraCtrl.IsSplinePlaying)
                {
                    if (Pointer.current != null && Pointer.current.press.wasPressedThisFrame && cam != null)
                    {
                        Vector2 mp = Pointer.current.position.ReadValue();
                        Ray rayI = cam.ScreenPointToRay(new Vector3(mp.x, mp.y, 0));
                        // Rays reach at most 500 units. A hit on the idol object or any of its
                        // children counts, and China is checked before Europe.
                        if (Physics.Raycast(rayI, out var hitI, 500f))
                        {
                            if (_chinaIdolGo != null && (hitI.collider.gameObject == _chinaIdolGo || hitI.collider.transform.IsChildOf(_chinaIdolGo.transform)))
                            {
                                RensarenAudioManager.Instance?.PlayUiClick();
                                OnPickRace(RensarenRace.China);
                            }
                            else if (_europeIdolGo != null && (hitI.collider.gameObject == _europeIdolGo || hitI.collider.transform.IsChildOf(_europeIdolGo.transform)))
                            {
                                RensarenAudioManager.Instance?.PlayUiClick();
                                OnPickRace(RensarenRace.Europe);
                            }
                        }
                    }
                }
                return;
            }

            // Pending-delete countdown ticker (bottom window)
            if (_selectedIndex >= 0 && _selectedIndex < _podiums.Count && _podiums[_selectedIndex].save.IsPendingDelete)
            {
                // The text shows the days, hours and minutes of the remaining TimeSpan. For
                // example, 3 days, 4 hours and 5 minutes puts the numbers 3, 4 and 5 in
                // highlighted bold.
                var timeLeft = RensarenSaveProfileStore.GetRemainingDeleteTime(_podiums[_selectedIndex].save);
                _remainTimeText.text = $"Nhân vật sẽ bị xóa hoàn toàn trong <color=#FFD051><b>{timeLeft.Days}</b></color> ngày <color=#FFD051><b>{timeLeft.Hours}</b></color> giờ <color=#FFD051><b>{timeLeft.Minutes}</b></color> phút.";
                // The gauge ratio is the remaining minutes over the store's full delay, clamped to
                // 0..1, so it drains from full toward empty; half the delay left gives 0.5.
                _remainGaugeFill.fillAmount = Mathf.Clamp01((float)(timeLeft.TotalMinutes / RensarenSaveProfileStore.DeleteDelayMinutes));

                // Once time runs out, the store is reloaded and the step re-entered without the
                // intro spline, which rebuilds the podiums from the reloaded saves. The method
                // then returns at once, because the podium list has just been replaced.
                if (timeLeft <= TimeSpan.Zero)
                {
                    RensarenSaveProfileStore.Load();
                    EnterCharSelect(false);
                    return;
                }
            }

            // Raycast podium clicks
            if (!(EventSystem.current != null && EventSystem.current.IsPointerOverGameObject()) && !_deleteModal.activeSelf && !_flow.CameraCtrl.IsCameraBusy)
            {
                // Picking is blocked while the modal is open or the camera is moving, so the
                // selection cannot change under an open delete prompt or in the middle of a zoom.
                if (Pointer.current != null && Pointer.current.press.wasPressedThisFrame && cam != null)
                {
                    Vector2 mp = Pointer.current.position.ReadValue();
                    Ray ray = cam.ScreenPointToRay(new Vector3(mp.x, mp.y, 0));
                    if (Physics.Raycast(ray, out var hit, 500f))
                    {
                        for (int i = 0; i < _podiums.Count; i++)
                        {
                            // The first podium whose root or a descendant owns the hit collider
                            // wins, so both the root capsule and any collider inside the model
                            // qualify.
                            if (hit.collider.gameObject == _podiums[i].prefab || hit.collider.transform.IsChildOf(_podiums[i].prefab.transform))
                            {
                                RensarenAudioManager.Instance?.PlayUiClick();
                                SelectPodium(i, true);
                                break;
                            }
                        }
                    }
                }
            }
        }


        // ===================================================================
        // STEP 2.2 CAMERA SPLINE
        // ===================================================================
        private List<RensarenCameraKeyframe> BuildSpline2Frames()
        {
            // Four keyframes over 5 seconds, placed at thirds. They start at the char-select
            // resting pose and end at the race-select pose, which is also the first keyframe
            // OnPickRace builds, so picking a race continues from where this spline stops.
            return new List<RensarenCameraKeyframe>
            {
                new RensarenCameraKeyframe { timeSec = 0f, worldPos = new Vector3(60f, -15f, 660f), pitchRad = 0.1f, yawRad = 3f, rollRad = 0f, fovDeg = 60f, boomDist = 30f },
                new RensarenCameraKeyframe { timeSec = 5f/3f, worldPos = new Vector3(100f, -15f, 625f), pitchRad = -0.1f, yawRad = 2.2f, rollRad = 0f, fovDeg = 60f, boomDist = 30f },
                new RensarenCameraKeyframe { timeSec = 10f/3f, worldPos = new Vector3(150f, -10f, 642f), pitchRad = -0.01f, yawRad = 1.8f, rollRad = 0f, fovDeg = 60f, boomDist = 30f },
                new RensarenCameraKeyframe { timeSec = 5f, worldPos = new Vector3(165.2f, -33.9f, 640.3f), pitchRad = 0.62f, yawRad = 2.53f, rollRad = 0f, fovDeg = 60f, boomDist = 30f }
            };
        }

        // ===================================================================
        // BUTTON HANDLERS
        // ===================================================================
        private void OnCreateClicked()
        {
            // Enters race select, or shows an alert at the four-character cap. _inRaceSelect is
            // set first so that Update switches to idol picking. Both panels stay hidden while the
            // camera flies along spline 2, and only the spline callback shows the race overlay and
            // starts the lizard.
            if (_podiums.Count >= 4)
            {
                RensarenMessageBox.Instance.ShowAlert("Giới hạn nhân vật", "Đã đạt tối đa 4 nhân vật trên máy chủ này.", null);
                return;
            }

            _inRaceSelect = true;
            _charSelectUi.SetActive(false);
            _raceSelectUi.SetActive(false);
            _flow.State = RensarenFlowState.RaceSelect;

            // Warm the character creation map cluster while the camera moves,
            // then reveal the race controls when the spline completes.
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat != null)
            {
                // The creation map cluster is prewarmed during the flight, and it is the same
                // cluster whichever race is later picked.
                StartCoroutine(cat.PrewarmMapClusterAsync("create_china"));
            }

            _flow.CameraCtrl.PlaySpline(BuildSpline2Frames(), false, onComplete: () =>
            {
                _raceSelectUi.SetActive(true);
                RensarenAudioManager.Instance?.PlayUiOpen();
                StartLizardCrawlIn();
            });
        }

        private void OnBackToCharSelectClicked()
        {
            // Leaves race select: the overlay hides and the lizard runs off immediately. The
            // char-select panel returns, with a button refresh, only when the spline 2 keyframes
            // played with the second argument true finish.
            _raceSelectUi.SetActive(false);
            _inRaceSelect = false;
            
            StartLizardRunOff();
            
            _flow.State = RensarenFlowState.CharSelect;
            _flow.CameraCtrl.PlaySpline(BuildSpline2Frames(), true, onComplete: () =>
            {
                _charSelectUi.SetActive(true);
                RefreshButtons();
                RensarenAudioManager.Instance?.PlayUiOpen();
            });
        }

        private void OnPickRace(RensarenRace race)
        {
            // Hides the overlay, sends the lizard off and moves the camera for one second from the
            // race-select pose to a point near the chosen idol. Only after the camera arrives is
            // the stage cleared and the flow sent to character creation.
            _raceSelectUi.SetActive(false);
            StartLizardRunOff();

            Vector3 endTarget = race == RensarenRace.Europe ? new Vector3(168.5f, -34.9f, 639.1f) : new Vector3(165.8f, -35.1f, 636.7f);
            float endPitch = 0.62f;
            float endYaw = 2.53f;

            List<RensarenCameraKeyframe> frames = new List<RensarenCameraKeyframe>
            {
                new RensarenCameraKeyframe { timeSec = 0f, worldPos = new Vector3(165.2f, -33.9f, 640.3f), pitchRad = 0.62f, yawRad = 2.53f, rollRad = 0f, fovDeg = 60f, boomDist = 30f },
                new RensarenCameraKeyframe { timeSec = 1f, worldPos = endTarget, pitchRad = endPitch, yawRad = endYaw, rollRad = 0f, fovDeg = 60f, boomDist = 30f }
            };

            _flow.CameraCtrl.PlaySpline(frames, false, onComplete: () =>
            {
                ClearStage();
                _flow.GoToCharCreate(race);
            });
        }


        private void OnStartClicked()
        {
            // Ignored without a valid selection. A pending-delete character is refused with an
            // alert.
            if (_selectedIndex < 0 || _selectedIndex >= _podiums.Count) return;
            var sc = _podiums[_selectedIndex].save;

            if (sc.IsPendingDelete)
            {
                RensarenMessageBox.Instance.ShowAlert("Không thể vào game", "Nhân vật này đang trong thời gian chờ xóa.", null);
                return;
            }

            // The stage is cleared before the save is handed to the loading flow.
            ClearStage();
            _flow.GoToLoadingToWorld(sc);
        }

        private void OnDeleteClicked()
        {
            // A character in a guild or an academy is refused with an alert, with the guild
            // checked first. Otherwise the modal opens in delete mode with the delete wording and
            // label.
            if (_selectedIndex < 0 || _selectedIndex >= _podiums.Count) return;
            var sc = _podiums[_selectedIndex].save;

            // Protection: Guild/Academy members cannot delete
            if (!string.IsNullOrEmpty(sc.guildName))
            {
                RensarenMessageBox.Instance.ShowAlert("Không thể xóa nhân vật", "Nếu bạn là người đứng đầu một hội, hãy giải tán hội trước khi xóa nhân vật.", null);
                return;
            }
            if (!string.IsNullOrEmpty(sc.academyName))
            {
                RensarenMessageBox.Instance.ShowAlert("Không thể xóa nhân vật", "Để xóa nhân vật, bạn phải giải tán học viện.", null);
                return;
            }

            _deleteModalIsRestore = false;
            _deleteModalName.text = sc.characterName;
            if (_deleteModalBody != null) _deleteModalBody.text = "Nhân vật sẽ bị xóa.\nNếu chọn xóa, nhân vật sẽ được giữ lại trong 7 ngày.\nBạn có thể khôi phục nhân vật trong thời gian này.\nSau 7 ngày, nhân vật sẽ bị xóa vĩnh viễn.\n\nBạn có muốn xóa nhân vật này không?";
            if (_deleteModalConfirmLbl != null) _deleteModalConfirmLbl.text = "Xóa";
            _deleteModal.SetActive(true);
            RensarenAudioManager.Instance?.PlayUiOpen();
        }

        private void OnRestoreClicked()
        {
            // Opens the same modal in restore mode, replacing its body text and confirm label. No
            // guild or academy check applies here.
            if (_selectedIndex < 0 || _selectedIndex >= _podiums.Count) return;
            var sc = _podiums[_selectedIndex].save;

            _deleteModalIsRestore = true;
            _deleteModalName.text = sc.characterName;
            if (_deleteModalBody != null) _deleteModalBody.text = "Nhân vật sẽ được khôi phục.\nNếu bạn khôi phục nhân vật, việc giữ lại sẽ tự hủy\nnên bạn có thể sử dụng nhân vật như bình thường.\nNếu bạn hủy bỏ khôi phục thì nhân vật sẽ được giữ lại.\n\nBạn muốn khôi phục nhân vật không?";
            if (_deleteModalConfirmLbl != null) _deleteModalConfirmLbl.text = "Khôi phục";
            _deleteModal.SetActive(true);
            RensarenAudioManager.Instance?.PlayUiOpen();
        }

        private void OnConfirmDeleteOrRestore()
        {
            // Applies the modal's mode to the selected save, then updates the scene in place
            // without rebuilding it. The pose animates into or out of pending, the capsule is
            // resized to the values used at spawn, and the camera re-frames at the new focus
            // height over 0.85 seconds. willBePendingDelete comes from the mode, not from reading
            // the save again.
            if (_selectedIndex < 0 || _selectedIndex >= _podiums.Count) return;
            var pod = _podiums[_selectedIndex];
            var sc = pod.save;

            bool willBePendingDelete;
            if (_deleteModalIsRestore)
            {
                RensarenSaveProfileStore.RestoreCharacter(sc);
                willBePendingDelete = false;
            }
            else
            {
                RensarenSaveProfileStore.RequestDelete(sc);
                willBePendingDelete = true;
            }

            // Apply the delete-pending pose or restore the normal standing pose.
            if (pod.assembler != null)
            {
                pod.assembler.SetDeletePendingPose(willBePendingDelete, animateTransition: true, weaponId: sc.weaponId);
            }
            if (pod.prefab != null)
            {
                var col = pod.prefab.GetComponent<CapsuleCollider>();
                if (col != null)
                {
                    col.height = willBePendingDelete ? 12.5f : 19f;
                    col.center = new Vector3(0f, willBePendingDelete ? 6.2f : 9.5f, 0f);
                }

                if (_flow?.CameraCtrl != null)
                {
                    // Same lane and yaw computation as SelectPodium, so the camera angle stays the
                    // same and only the focus height changes, from 10.2 to 5.8 on delete.
                    int count = _podiums.Count;
                    float t = count > 0 ? (_selectedIndex * 2 + 1) / (count * 2f) : 0.5f;
                    float dynYaw = Mathf.Lerp(-3.2f, -3.35f, t);

                    Vector3 charPos = pod.prefab.transform.position;
                    float hitY = willBePendingDelete ? 5.8f : 10.2f;
                    Vector3 focus = new Vector3(charPos.x + 1.5f, charPos.y + hitY, charPos.z + 1.5f);
                    float camYaw = 0.3925f - dynYaw;
                    _flow.CameraCtrl.LerpToRensarenTarget(focus, 0.08f, camYaw, 0f, 23.5f, 60f, 0.85f, onComplete: RefreshButtons);
                }
            }

            // Closing the modal lets Update pick podiums again once the camera settles.
            _deleteModal.SetActive(false);
            RensarenAudioManager.Instance?.PlayUiClose();
            // Labels and buttons update immediately, and the buttons refresh again when the camera
            // move ends.
            RefreshPodiumLabels();
            RefreshButtons();
        }

        /// <summary>
        /// Uses the same label text and colour rules as SelectPodium, without touching the rings or
        /// the camera.
        /// </summary>
        private void RefreshPodiumLabels()
        {
            for (int i = 0; i < _podiums.Count; i++)
            {
                bool sel = i == _selectedIndex;
                bool pending = _podiums[i].save.IsPendingDelete;
                _podiums[i].text.text = _podiums[i].save.characterName + (pending ? " [Đang xóa]" : "");
                _podiums[i].text.color = pending
                    ? (sel ? new Color(1f, 0.62f, 0.46f, 1f) : new Color(0.95f, 0.46f, 0.4f, 0.92f))
                    : (sel ? new Color(1f, 0.92f, 0.48f, 1f) : new Color(0.9f, 0.9f, 0.9f, 0.94f));
            }
        }

        private void OnBackClicked()
        {
            // Back works in two stages. With a selection, it clears it, hides the rings, greys the
            // labels and lerps the camera back to the resting pose over 2 seconds. Without one, it
            // hides the panel, plays spline 1 with the second argument true and, when that
            // finishes, clears the stage and returns to login.
            if (_selectedIndex >= 0)
            {
                // Clear selection, restore wide view
                RensarenAudioManager.Instance?.PlayUiClose();
                _selectedIndex = -1;
                for (int i = 0; i < _podiums.Count; i++)
                {
                    _podiums[i].ring.SetActive(false);
                    _podiums[i].text.color = new Color(0.85f, 0.85f, 0.85f, 0.9f);
                }
                _flow.CameraCtrl.LerpToRensarenTarget(new Vector3(60f, -15f, 660f), 0.1f, 3f, 0f, 30f, 60f, 2.0f, onComplete: RefreshButtons);
                RefreshButtons();
                return;
            }

            // Deselected -> Go back to Step 1 Login
            _charSelectUi.SetActive(false);
            _flow.CameraCtrl.PlaySpline(BuildSpline1Frames(), true, onComplete: () =>
            {
                ClearStage();
                _flow.GoBackToLogin();
            });
        }

        // ===================================================================
        // RESOURCE CLEANUP
        // ===================================================================
        public void ClearStage()
        {
            // Destroys everything the stage spawn created and resets the references that Update
            // and the lizard code check for null. The labels sit under the canvas rather than the
            // stage root, so they are destroyed one by one here; destroying the stage root
            // afterwards removes its remaining children.
            foreach (var p in _podiums)
            {
                if (p.prefab != null) Destroy(p.prefab);
                if (p.label != null) Destroy(p.label.gameObject);
            }
            _podiums.Clear();

            foreach (var prop in _props)
            {
                if (prop != null) Destroy(prop);
            }
            _props.Clear();

            // Cleanup lizard coroutine & references
            if (_lizardCo != null) { StopCoroutine(_lizardCo); _lizardCo = null; }
            // The lizard coroutine is stopped before the lizard itself goes away with the stage
            // root.
            _lizardGo = null;
            _chinaIdolGo = null;
            _europeIdolGo = null;

            if (_worldStageRoot != null)
            {
                Destroy(_worldStageRoot.gameObject);
                _worldStageRoot = null;
            }
        }

        private void StartLizardCrawlIn()
        {
            // Does nothing when the lizard failed to spawn. Otherwise it restarts the crawl-in,
            // even if another lizard coroutine is already running.
            if (_lizardGo == null) return;
            if (_lizardCo != null) StopCoroutine(_lizardCo);
            _lizardCo = StartCoroutine(CoLizardCrawlIn());
        }

        private void StartLizardRunOff()
        {
            // Runs only when the lizard is visible, so backing out before it appeared leaves it
            // hidden and starts no coroutine.
            if (_lizardGo == null || !_lizardGo.activeSelf) return;
            if (_lizardCo != null) StopCoroutine(_lizardCo);
            _lizardCo = StartCoroutine(CoLizardRunOff());
        }

        /// <summary>
        /// Shows the lizard and plays its move clip once (action slot 1, or else a clip named
        /// move), clamped on its last frame. After waiting the clip's length it cross-fades into
        /// the looping idle over 0.2 seconds, but only if the lizard is still active. Clearing
        /// _lizardCo at the end lets the next start skip StopCoroutine.
        /// </summary>
        private IEnumerator CoLizardCrawlIn()
        {
            if (_lizardGo == null) yield break;
            _lizardGo.SetActive(true);

            var meta = _lizardGo.GetComponent<RensarenModelMetadata>();
            var anim = _lizardGo.GetComponent<Animation>();
            if (anim == null) anim = _lizardGo.AddComponent<Animation>();
            RegisterAllClips(meta, anim);

            var moveClip = meta?.GetActionClip("default", 1) ?? meta?.FindClip("move");
            var idle = meta?.GetActionClip("default", 0) ?? meta?.FindClip("stand");

            if (moveClip != null)
            {
                if (anim.GetClip(moveClip.name) == null) anim.AddClip(moveClip, moveClip.name);
                moveClip.wrapMode = WrapMode.ClampForever;
                anim[moveClip.name].wrapMode = WrapMode.ClampForever;
                anim.Play(moveClip.name, PlayMode.StopAll);
                anim.Sample();
                yield return new WaitForSeconds(moveClip.length);
            }

            if (_lizardGo != null && _lizardGo.activeInHierarchy && idle != null)
            {
                if (anim.GetClip(idle.name) == null) anim.AddClip(idle, idle.name);
                idle.wrapMode = WrapMode.Loop;
                anim[idle.name].wrapMode = WrapMode.Loop;
                anim.CrossFade(idle.name, 0.2f);
            }
            _lizardCo = null;
        }

        /// <summary>
        /// Cross-fades into the run clip (action slot 7, or else a clip named run) over 0.12
        /// seconds, waits its length and then hides the lizard. Without a run clip, the lizard is
        /// hidden at once.
        /// </summary>
        private IEnumerator CoLizardRunOff()
        {
            if (_lizardGo == null) yield break;
            var meta = _lizardGo.GetComponent<RensarenModelMetadata>();
            var anim = _lizardGo.GetComponent<Animation>();
            if (anim == null) anim = _lizardGo.AddComponent<Animation>();
            RegisterAllClips(meta, anim);

            var runClip = meta?.GetActionClip("default", 7) ?? meta?.FindClip("run");
            if (runClip != null)
            {
                if (anim.GetClip(runClip.name) == null) anim.AddClip(runClip, runClip.name);
                runClip.wrapMode = WrapMode.ClampForever;
                anim[runClip.name].wrapMode = WrapMode.ClampForever;
                anim.CrossFade(runClip.name, 0.12f);
                yield return new WaitForSeconds(runClip.length);
            }

            if (_lizardGo != null) _lizardGo.SetActive(false);
            _lizardCo = null;
        }

        // ===================================================================
        // HELPERS
        // ===================================================================
        private static void StretchFull(RectTransform rt)
        {
            // Anchors the rect to all four parent edges with zero offsets, so it fills its parent
            // at any resolution.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Builds a black seal strip and then the sprite bar at the top or bottom edge. The seal is
        /// 20 tall and pushed 8 units past the edge, leaving 12 inside; it is created first so the
        /// bar draws over it. The bar is height + 5 tall and pushed 5 past the edge, so a height of
        /// 172 gives a 177-tall bar with 172 on screen. Without a sprite, the bar is plain black.
        /// </summary>
        private static void CreateEdgeBar(RectTransform parent, string name, bool top, float height, Sprite sp)
        {
            var seal = new GameObject(name + "_EdgeSeal");
            seal.transform.SetParent(parent, false);
            var seal_rt = seal.AddComponent<RectTransform>();
            seal_rt.anchorMin = top ? new Vector2(0, 1) : new Vector2(0, 0);
            seal_rt.anchorMax = top ? new Vector2(1, 1) : new Vector2(1, 0);
            seal_rt.pivot = new Vector2(0.5f, top ? 1 : 0);
            seal_rt.sizeDelta = new Vector2(0, 20f);
            seal_rt.anchoredPosition = top ? new Vector2(0, 8f) : new Vector2(0, -8f);
            var seal_img = seal.AddComponent<Image>();
            seal_img.color = Color.black;
            // The seal takes no raycasts, so it does not catch clicks near the screen edge.
            seal_img.raycastTarget = false;

            var bar = new GameObject(name);
            bar.transform.SetParent(parent, false);
            var rt = bar.AddComponent<RectTransform>();
            rt.anchorMin = top ? new Vector2(0, 1) : new Vector2(0, 0);
            rt.anchorMax = top ? new Vector2(1, 1) : new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, top ? 1 : 0);
            rt.sizeDelta = new Vector2(0, height + 5f);
            rt.anchoredPosition = top ? new Vector2(0, 5f) : new Vector2(0, -5f);

            var img = bar.AddComponent<Image>();
            if (sp != null)
            {
                img.sprite = sp;
            }
            else
            {
                img.color = Color.black;
            }
        }
    }
}

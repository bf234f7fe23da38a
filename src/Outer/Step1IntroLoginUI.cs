/*
 * Builds and drives the title sequence: a black pre-logo splash, then a camera cinematic through
 * the roc_intro map with letterbox bars, a fading big logo and scripted smoke effects, and finally
 * the login form with server and language pickers. Initialize creates every UI object once and
 * hides the component. The flow manager then calls EnterPreLogoAndIntro or EnterLoginDirectly, and
 * both paths end in ShowLoginUi. The cinematic coroutine, the smoke coroutine and
 * SpawnAllRocSmokesImmediately share _spawnedVfxCount as a cursor into the time-sorted smoke
 * events, so spawning "the rest" picks up where timed playback stopped until CleanupVfx resets it.
 * Once the login window is up, Update adds Tab and Enter handling, and OnConnectClicked passes the
 * credentials to the online client before handing off to character select.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace RENSAREN.Outer
{
    /// <summary>
    /// PRE_LOGO intro cinematic and title login screen.
    /// Background uses pre_logo.ddj on a solid black background, while the intro plays with black letterbox bars
    /// (blackbar_up_18 / blackbar_down_copyright).
    /// Login UI uses logo-big / login_window textures directly from Media extraction.
    /// </summary>
    public class Step1IntroLoginUI : MonoBehaviour
    {
        /// <summary>
        /// Flow manager received in Initialize. It supplies the map clusters, the camera controller
        /// and the active map root, and it receives the hand-off to character select after a
        /// successful login.
        /// </summary>
        private RensarenGameFlowManager _flow;
        private RectTransform _root;

        // Containers phân tách theo từng giai đoạn
        private GameObject _preLogoGroup;
        /// <summary>
        /// Holds the letterbox bars, the big logo and the skip hint. It stays active behind the
        /// login screen, and EnterLoginDirectly also switches it on.
        /// </summary>
        private GameObject _introBarsGroup;
        private Image _bigLogoImg;
        /// <summary>
        /// The cinematic loop drives this alpha every frame. It starts at 0 and is set back to 0
        /// whenever the cinematic ends or is bypassed.
        /// </summary>
        private CanvasGroup _bigLogoCg;
        private GameObject _titleLoginGroup;
        private Image _smallLogoImg;
        private CanvasGroup _smallLogoCg;
        /// <summary>
        /// The login window and the server window are shown one at a time. Update checks which of
        /// them is active to decide what Enter does.
        /// </summary>
        private GameObject _loginWindow;
        private InputField _idInput;
        private InputField _pwInput;
        private Text _serverValueText;
        private Text _lblIdText, _lblPwText, _lblSrvText;
        private Text _skipHintText;
        private Button _connectBtn;
        private Button _exitBtn;
        /// <summary>
        /// One entry per language row, in RensarenLocalization.Languages order. The Image stored as
        /// dot is the row background that OnLanguageChangedRefresh tints for the current language.
        /// </summary>
        private readonly List<(int id, Image dot, Text txt)> _langRows = new();

        /// <summary>
        /// Set while a LoginAsync call is outstanding, so neither the Connect button nor the Enter
        /// key can start a second request. Cleared in the login callback.
        /// </summary>
        private bool _authBusy;
        /// <summary>
        /// Handle to the prewarm coroutine, so that a repeated ShowLoginUi stops the previous run
        /// before starting a new one.
        /// </summary>
        private Coroutine _bgPrewarmCo;
        private Button _srvSelectBtn, _srvCancelBtn;
        /// <summary>
        /// One tuple per server row, in the same order as db.Servers. SelectPendingServer matches
        /// rows by name to recolour their backgrounds.
        /// </summary>
        private readonly List<(string name, Button row, Image bg)> _serverRows = new();
        private Text _langBtnText;
        private GameObject _langPopup;
        private GameObject _serverWindow;
        /// <summary>
        /// Server highlighted in the server window but not yet committed. Only
        /// OnConfirmServerSelect copies it into the profile and the displayed value.
        /// </summary>
        private string _pendingServer;

        // Trạng thái cinematic
        private Coroutine _introRoutine;
        /// <summary>
        /// Coroutine that spawns smokes on the script timeline. It is stopped when the cinematic
        /// ends so that SpawnAllRocSmokesImmediately can spawn the remainder.
        /// </summary>
        private Coroutine _vfxRoutine;
        /// <summary>
        /// True only while the camera cinematic runs. The spline completion callback or a skip
        /// clears it, and Update ignores keys while it is set.
        /// </summary>
        private bool _introActive;
        private bool _splineSkipped;
        /// <summary>
        /// Unscaled time at which ShowLoginUi ran. Update uses it to ignore keys for a short window
        /// afterwards.
        /// </summary>
        private float _loginShownAtRealtime;

        private readonly List<GameObject> _spawnedVfx = new();
        /// <summary>
        /// Index of the next smoke event to spawn, shared by timed and immediate spawning.
        /// CleanupVfx resets it to 0.
        /// </summary>
        private int _spawnedVfxCount;

        /// <summary>
        /// Builds the whole UI once and leaves the GameObject inactive. It stays hidden until
        /// EnterPreLogoAndIntro or EnterLoginDirectly reactivates it.
        /// </summary>
        public void Initialize(RensarenGameFlowManager flow)
        {
            _flow = flow;
            BuildUi();
            gameObject.SetActive(false);
        }

        private void BuildUi()
        {
            var cat = RensarenDatabase.Instance.Catalog;
            var db = RensarenDatabase.Instance;
            // Full-screen canvas that every group below is parented to. Later siblings draw above
            // earlier ones, so the order is pre-logo, then bars, then title/login.
            _root = RensarenScreenScaler.CreateFullCanvas("Step1_IntroLoginCanvas", 20);
            _root.SetParent(transform, false);

            // 1. PreLogoGroup is active only during PRE_LOGO; the room intro starts afterwards.
            _preLogoGroup = new GameObject("PreLogoGroup");
            _preLogoGroup.transform.SetParent(_root, false);
            StretchFull(_preLogoGroup.AddComponent<RectTransform>());
            // An opaque black full-screen Image. Anything behind it stays hidden during the
            // splash, including the map cluster the intro activates.
            _preLogoGroup.AddComponent<Image>().color = Color.black;

            // Logo xuất hiện ở giữa màn hình black
            Sprite logoBlackSprite = cat?.GetUiSprite("interface/outer/pre_logo.ddj");
            // Falls back to the big logo when pre_logo is absent from the catalog.
            if (logoBlackSprite == null) logoBlackSprite = cat?.GetUiSprite("interface/outer/logo-big.ddj");

            var splashRt = new GameObject("PreLogoSplash");
            splashRt.transform.SetParent(_preLogoGroup.transform, false);
            // Box size depends on the texture. A texture wider than 1000 gets a 1600-wide box,
            // otherwise 896, and one taller than 600 gets 1200, otherwise 300. For example,
            // 1024x768 gives 1600x1200 and 800x200 gives 896x300. preserveAspect then fits the
            // sprite inside that box.
            StretchCenteredFit(splashRt.AddComponent<RectTransform>(), logoBlackSprite != null && logoBlackSprite.texture.width > 1000 ? 1600 : 896,
                logoBlackSprite != null && logoBlackSprite.texture.height > 600 ? 1200 : 300);
            var splashImg = splashRt.AddComponent<Image>();
            splashImg.preserveAspect = true;
            // Without any sprite the splash becomes a dark blue-grey panel of the fallback size.
            if (logoBlackSprite != null) splashImg.sprite = logoBlackSprite;
            else splashImg.color = new Color(0.08f, 0.10f, 0.15f);

            // 2. Intro bars group active only during roc_intro
            _introBarsGroup = new GameObject("LetterboxBars");
            _introBarsGroup.transform.SetParent(_root, false);
            var barsRt = _introBarsGroup.AddComponent<RectTransform>();
            StretchFull(barsRt);

            // Each ?? tries the europe variant of the bar sprite first and falls back to the plain
            // one. If both are missing, CreateEdgeBar draws a plain black bar.
            CreateEdgeBar(barsRt, "TopBar", true, 172f, cat?.GetUiSprite("interface/outer/blackbar_up_18_europe.ddj") ?? cat?.GetUiSprite("interface/outer/blackbar_up_18.ddj"));
            CreateEdgeBar(barsRt, "BottomBar", false, 172f, cat?.GetUiSprite("interface/outer/blackbar_down_copyright_europe.ddj") ?? cat?.GetUiSprite("interface/outer/blackbar_down_copyright.ddj"));

            // Big Logo nằm độc lập trong Bars group
            var bigLogoContainer = RensarenScreenScaler.CreateCenteredPanel(_introBarsGroup.transform, "BigLogo", 967.68f, 324f, cat?.GetUiSprite("interface/outer/logo-big.ddj"));
            // Raised 10 units above centre. The CanvasGroup added below starts at alpha 0, so the
            // logo is invisible until the cinematic loop fades it in.
            bigLogoContainer.anchoredPosition = new Vector2(0, 10f);
            _bigLogoImg = bigLogoContainer.GetComponent<Image>();
            if (_bigLogoImg == null) _bigLogoImg = bigLogoContainer.gameObject.AddComponent<Image>();
            _bigLogoImg.preserveAspect = true;
            _bigLogoImg.raycastTarget = false;
            _bigLogoCg = bigLogoContainer.gameObject.AddComponent<CanvasGroup>();
            _bigLogoCg.alpha = 0;

            // The text is created under a wrapper object. The lines below position that wrapper
            // through the Text's parent rather than the Text itself.
            _skipHintText = RensarenUiFactory.CreateSharpRensarenText(_introBarsGroup.transform, "SkipHint", 0, 0, 720f, 36f, 
                RensarenLocalization.T("login_skip", "Nhấn chuột hoặc phím Space / Enter để bỏ qua đoạn mở đầu"), 18, TextAnchor.MiddleCenter, new Color(0.95f, 0.9f, 0.78f, 0.88f), false);
            var hintRt = _skipHintText.transform.parent.GetComponent<RectTransform>();
            hintRt.anchorMin = new Vector2(0.5f, 0f); hintRt.anchorMax = new Vector2(0.5f, 0f);
            hintRt.pivot = new Vector2(0.5f, 0f);
            // Bottom-centre anchor, 192 units up. That places the hint 20 units above the 172-unit
            // bottom bar.
            hintRt.anchoredPosition = new Vector2(0, 192);


            // 3. TitleLoginGroup active only after ROC room cinematic (TITLE_LOGIN)
            _titleLoginGroup = new GameObject("TitleLoginGroup");
            // Created after the bars group, so the login widgets draw on top of the letterbox that
            // stays visible behind them.
            _titleLoginGroup.transform.SetParent(_root, false);
            var titleLoginRt = _titleLoginGroup.AddComponent<RectTransform>();
            StretchFull(titleLoginRt);

            // Scales the badge's design size. For example, 184x36 becomes 242.88x47.52, rounded to
            // 243x48.
            const float pixelFrameScale = 1.32f;

            var titleBadgeSp = cat?.GetUiSprite("interface/outer/text-connect.ddj");
            // The badge is decorative, so it stops receiving raycasts and cannot block clicks.
            if (RensarenScreenScaler.CreatePanel(titleLoginRt, "TitleBadge", 47, 104, Mathf.RoundToInt(184 * pixelFrameScale), Mathf.RoundToInt(36 * pixelFrameScale), titleBadgeSp).TryGetComponent<Image>(out var titleImg))
                titleImg.raycastTarget = false;

            // Logo nhỏ căn giữa phía trên
            var smallLogoContainer = RensarenScreenScaler.CreateCenteredPanel(titleLoginRt, "SmallLogo", 619.76f, 209.84f, cat?.GetUiSprite("interface/outer/logo.ddj"));
            // Placed 168 units above centre, clear of the login window, which sits 56 units below
            // centre.
            smallLogoContainer.anchoredPosition = new Vector2(0, 168f);
            _smallLogoImg = smallLogoContainer.GetComponent<Image>();
            if (_smallLogoImg == null) _smallLogoImg = smallLogoContainer.gameObject.AddComponent<Image>();
            _smallLogoImg.preserveAspect = true;
            _smallLogoImg.raycastTarget = false;
            _smallLogoCg = smallLogoContainer.gameObject.AddComponent<CanvasGroup>();

            // Every login-window coordinate below is a design-space value multiplied by this
            // factor. For example, the window is 288x140, which becomes 420.48x204.4.
            const float loginFrameScale = 1.46f;
            var loginWinSp = cat?.GetUiSprite("interface/outer/login_window_europe.ddj") ?? cat?.GetUiSprite("interface/outer/login_window.ddj");
            var loginWin = RensarenScreenScaler.CreateCenteredPanel(titleLoginRt, "LoginWindow", 288 * loginFrameScale, 140 * loginFrameScale, loginWinSp);
            loginWin.anchoredPosition = new Vector2(0, -56f);
            _loginWindow = loginWin.gameObject;
            // Without the window sprite, the panel gets a translucent dark brown fill so the
            // inputs stay readable.
            if (loginWinSp == null) _loginWindow.AddComponent<Image>().color = new Color(0.10f, 0.08f, 0.07f, 0.90f);

            // Login labels and inputs
            int fontSmall = Mathf.RoundToInt(12.5f * loginFrameScale);
            // Rounded font sizes: 12.5 * 1.46 = 18.25 gives 18 for labels, and 13.5 * 1.46 = 19.71
            // gives 20 for inputs and buttons.
            int fontInput = Mathf.RoundToInt(13.5f * loginFrameScale);
            int fontBtn = Mathf.RoundToInt(13.5f * loginFrameScale);
            var goldHeader = new Color(0.95f, 0.90f, 0.75f, 1f);

            _lblIdText = RensarenUiFactory.CreateSharpRensarenText(loginWin, "LblID", 34f * loginFrameScale, 31f * loginFrameScale, 70f * loginFrameScale, 21f * loginFrameScale, RensarenLocalization.T("login_id", db.GetText("UIO_CTL_ID", "Tài khoản")), fontSmall, TextAnchor.MiddleLeft, goldHeader);
            // Account field, limited to 24 characters. Its label above takes the database text
            // UIO_CTL_ID as the fallback for the localization key.
            _idInput = RensarenUiFactory.CreateSharpRensarenInput(loginWin, "EditID", 107.5f * loginFrameScale, 32.5f * loginFrameScale, 138f * loginFrameScale, 18.5f * loginFrameScale, fontInput, false, charLimit: 24, placeholder: "Tên tài khoản");

            _lblPwText = RensarenUiFactory.CreateSharpRensarenText(loginWin, "LblPW", 34f * loginFrameScale, 59f * loginFrameScale, 70f * loginFrameScale, 21f * loginFrameScale, RensarenLocalization.T("login_pw", db.GetText("UIO_CTL_PASSWORD", "Mật khẩu")), fontSmall, TextAnchor.MiddleLeft, goldHeader);
            _pwInput = RensarenUiFactory.CreateSharpRensarenInput(loginWin, "EditPW", 107.5f * loginFrameScale, 60.5f * loginFrameScale, 138f * loginFrameScale, 18.5f * loginFrameScale, fontInput, true, charLimit: 24, placeholder: "Mật khẩu");

            _lblSrvText = RensarenUiFactory.CreateSharpRensarenText(loginWin, "LblSrv", 34f * loginFrameScale, 87f * loginFrameScale, 70f * loginFrameScale, 21f * loginFrameScale, RensarenLocalization.T("login_server", db.GetText("UIO_CTL_SELECT_SERVER", "Máy chủ")), fontSmall, TextAnchor.MiddleLeft, goldHeader);
            // Starts empty. ShowLoginUi fills it from the saved profile, and OnConfirmServerSelect
            // updates it.
            _serverValueText = RensarenUiFactory.CreateSharpRensarenText(loginWin, "ServerValue", 111f * loginFrameScale, 88f * loginFrameScale, 85f * loginFrameScale, 19f * loginFrameScale, "", Mathf.RoundToInt(13 * loginFrameScale), TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.64f, 1f));
            var btnServerSp = cat?.GetUiSprite("interface/outer/list_button.ddj");
            // Shows "..." only when the list_button sprite is missing, so the button still has a
            // visible label.
            RensarenUiFactory.CreateSharpRensarenButton(loginWin, "BtnServer", 202.5f * loginFrameScale, 85.5f * loginFrameScale, 48f * loginFrameScale, 24f * loginFrameScale, btnServerSp, btnServerSp == null ? "..." : "", OnOpenServerSelect, Mathf.RoundToInt(12f * loginFrameScale));

            var mainBtnSp = cat?.GetUiSprite("interface/outer/button_europe.ddj") ?? cat?.GetUiSprite("interface/outer/button.ddj");
            // Exit prefers the plain button sprite, while Connect prefers the europe variant. Each
            // falls back to the other.
            var closeBtnSp = cat?.GetUiSprite("interface/outer/button.ddj") ?? mainBtnSp;
            // The rounding keeps the button on whole units. For example, x = 52 * 1.46 = 75.92
            // becomes 76 and height = 40 * 1.46 = 58.4 becomes 58.
            _connectBtn = RensarenUiFactory.CreateCrispRensarenButton3x(loginWin, "BtnConnect", Mathf.RoundToInt(52f * loginFrameScale), Mathf.RoundToInt(150f * loginFrameScale), Mathf.RoundToInt(88f * loginFrameScale), Mathf.RoundToInt(40f * loginFrameScale), mainBtnSp, RensarenLocalization.T("login_connect", db.GetText("UIO_CTL_CONNECT", "Kết nối")), OnConnectClicked, fontBtn, true, 4f, 4f);
            _exitBtn = RensarenUiFactory.CreateCrispRensarenButton3x(loginWin, "BtnExit", Mathf.RoundToInt(148f * loginFrameScale), Mathf.RoundToInt(150f * loginFrameScale), Mathf.RoundToInt(88f * loginFrameScale), Mathf.RoundToInt(40f * loginFrameScale), closeBtnSp, RensarenLocalization.T("login_exit", db.GetText("UIO_CTL_EXIT", "Thoát")), OnExitClicked, fontBtn, true, 4f, 4f);

            // Both corner buttons are parented to the title group, so they appear and disappear
            // with the login screen.
            BuildPk2LanguageSelector(titleLoginRt, cat);

            BuildOfficialWebsiteButton(titleLoginRt, cat);


            // Server select window (server_window.ddj)
            const float serverFrameScale = 1.38f;
            // Server window coordinates use their own 1.38 scale. For example, 240x340 becomes
            // 331.2x469.2, centred 30 units above the middle.
            var serverWinSp = cat?.GetUiSprite("interface/outer/server_window.ddj");
            var serverWin = RensarenScreenScaler.CreateCenteredPanel(titleLoginRt, "ServerWindow", 240 * serverFrameScale, 340 * serverFrameScale, serverWinSp);
            serverWin.anchoredPosition = new Vector2(0, 30f);
            _serverWindow = serverWin.gameObject;
            // Without the server_window sprite, the panel gets a nearly opaque dark fill.
            if (serverWinSp == null) _serverWindow.AddComponent<Image>().color = new Color(0.10f, 0.08f, 0.07f, 0.94f);

            // Scroll view khu vực list máy chủ
            var listArea = new GameObject("ServerListArea").AddComponent<RectTransform>();
            listArea.SetParent(serverWin, false);
            // The list area is the ScrollRect viewport. The RectMask2D added next clips rows that
            // scroll outside it.
            RensarenScreenScaler.SetRensarenRect(listArea, 14f * serverFrameScale, 34f * serverFrameScale, 212f * serverFrameScale, 290f * serverFrameScale);
            listArea.gameObject.AddComponent<RectMask2D>();
            var scroll = listArea.gameObject.AddComponent<ScrollRect>();
            scroll.horizontal = false; scroll.vertical = true;

            var content = new GameObject("Content");
            content.transform.SetParent(listArea, false);
            var contentRt = content.AddComponent<RectTransform>();
            // Content stretches across the viewport width and is pinned to its top edge. The
            // ContentSizeFitter below sets only its height.
            contentRt.anchorMin = new Vector2(0, 1); contentRt.anchorMax = new Vector2(1, 1);
            contentRt.pivot = new Vector2(0.5f, 1);
            contentRt.offsetMin = Vector2.zero; contentRt.offsetMax = Vector2.zero;
            contentRt.anchoredPosition = Vector2.zero;

            var vlay = content.AddComponent<VerticalLayoutGroup>();
            vlay.spacing = 4f * serverFrameScale;
            int pad = Mathf.RoundToInt(4f * serverFrameScale);
            vlay.padding = new RectOffset(pad, pad, pad, pad);
            vlay.childControlWidth = true; vlay.childControlHeight = true;
            vlay.childForceExpandWidth = true; vlay.childForceExpandHeight = false;
            // Grows Content to the summed preferred heights of the rows plus spacing and padding.
            // Without it the ScrollRect would have nothing to scroll.
            var csf = content.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            // Content and viewport must both be assigned for dragging and clamping to work.
            scroll.content = contentRt;
            scroll.viewport = listArea;

            var serverRowSp = cat?.GetUiSprite("interface/outer/server_select.ddj");
            // Builds one clickable row per configured server, in database order. An empty server
            // list yields an empty scroll area.
            foreach (var sName in db.Servers)
            {
                var go = new GameObject("Srv_" + sName);
                go.transform.SetParent(contentRt, false);
                var le = go.AddComponent<LayoutElement>();
                // Fixed row height of 25 * 1.38 = 34.5. With childForceExpandHeight off, rows do
                // not stretch to fill the viewport.
                le.preferredHeight = 25f * serverFrameScale;
                le.minHeight = 25f * serverFrameScale;
                var img = go.AddComponent<Image>();
                if (serverRowSp != null) img.sprite = serverRowSp;
                // Dim initial tint. SelectPendingServer later switches rows between 0.10 and a
                // gold 0.90 alpha.
                img.color = new Color(1, 1, 1, 0.14f);
                var btn = go.AddComponent<Button>();
                btn.targetGraphic = img;
                string captured = sName;
                // The closure passes this row's own name, so clicking a row only moves the
                // highlight. Nothing is saved until Select is pressed.
                btn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); SelectPendingServer(captured); });
                go.AddComponent<RensarenUiHoverSound>();

                // Cột Tên máy chủ
                var rowName = new GameObject("ColName");
                rowName.transform.SetParent(go.transform, false);
                var rtName = rowName.AddComponent<RectTransform>();
                // The name column takes the left 68 percent of the row, inset 10 * 1.38 units from
                // the left.
                rtName.anchorMin = new Vector2(0, 0); rtName.anchorMax = new Vector2(0.68f, 1);
                rtName.offsetMin = new Vector2(10f * serverFrameScale, 0); rtName.offsetMax = Vector2.zero;
                RensarenUiFactory.CreateSharpChildText(rtName, sName, Mathf.RoundToInt(13f * serverFrameScale), TextAnchor.MiddleLeft, Color.white);

                // Cột Trạng thái (luôn Ổn định - Xanh lá)
                var rowStatus = new GameObject("ColStatus");
                rowStatus.transform.SetParent(go.transform, false);
                var rtStatus = rowStatus.AddComponent<RectTransform>();
                rtStatus.anchorMin = new Vector2(0.68f, 0); rtStatus.anchorMax = new Vector2(1, 1);
                rtStatus.offsetMin = Vector2.zero; rtStatus.offsetMax = new Vector2(-10f * serverFrameScale, 0);
                // The status column shows the same fixed text and colour for every server.
                RensarenUiFactory.CreateSharpChildText(rtStatus, "Ổn định", Mathf.RoundToInt(12f * serverFrameScale), TextAnchor.MiddleRight, new Color(0.45f, 0.95f, 0.55f, 1f));

                _serverRows.Add((sName, btn, img));
            }

            int fontSrvBtn = Mathf.RoundToInt(13.5f * serverFrameScale);
            // Select and Cancel reuse the login window's main button sprite, placed at design x 21
            // and 130, 350 down.
            _srvSelectBtn = RensarenUiFactory.CreateCrispRensarenButton3x(serverWin, "BtnSrvSelect", Mathf.RoundToInt(21f * serverFrameScale), Mathf.RoundToInt(350f * serverFrameScale), Mathf.RoundToInt(92f * serverFrameScale), Mathf.RoundToInt(40f * serverFrameScale), mainBtnSp, RensarenLocalization.T("login_select", db.GetText("UIO_CTL_SELECT", "Chọn")), OnConfirmServerSelect, fontSrvBtn, true, 4f, 4f);
            _srvCancelBtn = RensarenUiFactory.CreateCrispRensarenButton3x(serverWin, "BtnSrvCancel", Mathf.RoundToInt(130f * serverFrameScale), Mathf.RoundToInt(350f * serverFrameScale), Mathf.RoundToInt(92f * serverFrameScale), Mathf.RoundToInt(40f * serverFrameScale), mainBtnSp, RensarenLocalization.T("login_cancel", db.GetText("UIO_COMMON_CTL_CANCEL", "Quay lại")), OnCancelServerSelect, fontSrvBtn, true, 4f, 4f);

            // Hidden until OnOpenServerSelect. ShowLoginUi also forces it off.
            _serverWindow.SetActive(false);

            // Removing the handler before adding it keeps a repeated BuildUi from registering the
            // refresh twice on the static event.
            RensarenLocalization.OnLanguageChanged -= OnLanguageChangedRefresh;
            RensarenLocalization.OnLanguageChanged += OnLanguageChangedRefresh;
            // Runs the refresh once now so the labels and row highlights match whichever language
            // is already current.
            OnLanguageChangedRefresh(RensarenLocalization.CurrentLanguageId);
        }

        /// <summary>
        /// The event is static. Without this unsubscribe, it would keep calling the handler on a
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            RensarenLocalization.OnLanguageChanged -= OnLanguageChangedRefresh;
        }

        /// <summary>
        /// Builds the top-right language button and its popup list. Rows are laid out at fixed
        /// offsets from the popup's top, one per entry in RensarenLocalization.Languages.
        /// </summary>
        private void BuildPk2LanguageSelector(RectTransform parent, RensarenAssetCatalog cat)
        {
            // Góc trên bên phải: nút chọn ngôn ngữ lấy từ PK2 media indexes.
            var btnGo = new GameObject("BtnPk2Language");
            btnGo.transform.SetParent(parent, false);
            var btnRt = btnGo.AddComponent<RectTransform>();
            btnRt.anchorMin = new Vector2(1, 1);
            btnRt.anchorMax = new Vector2(1, 1);
            btnRt.pivot = new Vector2(1, 1);
            // Top-right anchor, 36 units in from the right and 108 down. The website button
            // mirrors this on the left.
            btnRt.anchoredPosition = new Vector2(-36f, -108f);
            btnRt.sizeDelta = new Vector2(178f, 38f);

            var btnImg = btnGo.AddComponent<Image>();
            var btnSp = cat?.GetUiSprite("interface/outer/button_europe.ddj") ?? cat?.GetUiSprite("interface/ifcommon/com_mid_button02.ddj");
            if (btnSp != null) { btnImg.sprite = btnSp; btnImg.color = Color.white; }
            else btnImg.color = new Color(0.14f, 0.12f, 0.09f, 0.94f);

            var btn = btnGo.AddComponent<Button>();
            btn.targetGraphic = btnImg;
            // Applies the pressed and highlighted sprites that the factory derives for this path.
            RensarenUiFactory.ApplyButtonSpriteState(btn, "interface/outer/button_europe.ddj");
            // Toggles the popup. The null check covers clicks that arrive before _langPopup is
            // assigned at the end of this method.
            btn.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                if (_langPopup != null)
                {
                    _langPopup.SetActive(!_langPopup.activeSelf);
                    // Making it the last sibling draws the open popup above everything else in the
                    // title group, including the server window.
                    if (_langPopup.activeSelf) _langPopup.transform.SetAsLastSibling();
                }
            });
            btnGo.AddComponent<RensarenUiHoverSound>();

            // Label format is code, bullet, native name, then a down arrow.
            // OnLanguageChangedRefresh rebuilds it the same way.
            _langBtnText = RensarenUiFactory.CreateCrispChildText3x(btnRt, RensarenLocalization.CurrentLanguageInfo.code + " • " + RensarenLocalization.CurrentLanguageInfo.nativeName + " ▾", 13, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.72f, 1f), true, true, new Color(0f, 0f, 0f, 0.96f), new Vector2(1.4f, -1.4f));
            _langBtnText.gameObject.AddComponent<RensarenSkipLocalizationTag>();

            var popupGo = new GameObject("Pk2LanguageSelectFrame");
            popupGo.transform.SetParent(parent, false);
            var popupRt = popupGo.AddComponent<RectTransform>();
            popupRt.anchorMin = new Vector2(1, 1);
            popupRt.anchorMax = new Vector2(1, 1);
            popupRt.pivot = new Vector2(1, 1);
            // Sits 150 units from the top. That is 4 units below the button, which spans 108 to
            // 146.
            popupRt.anchoredPosition = new Vector2(-36f, -150f);
            popupRt.sizeDelta = new Vector2(224f, 286f);

            var popupImg = popupGo.AddComponent<Image>();
            var frameSp = cat?.GetUiSprite("interface/outer/sf_language_select_frame.ddj");
            if (frameSp != null)
            {
                popupImg.sprite = frameSp;
                popupImg.color = Color.white;
            }
            else
            {
                popupImg.color = new Color(0.06f, 0.065f, 0.08f, 0.96f);
            }

            var hdr = RensarenUiFactory.CreateSharpRensarenText(popupRt, "LangHdr", 10f, 8f, 204f, 24f, RensarenLocalization.T("lang_select", "Chọn ngôn ngữ"), 14, TextAnchor.MiddleCenter, new Color(1f, 0.88f, 0.45f, 1f));
            hdr.raycastTarget = false;

            // Clears rows from any earlier build so the highlight loop only sees the current row
            // objects.
            _langRows.Clear();
            for (int i = 0; i < RensarenLocalization.Languages.Length; i++)
            {
                var info = RensarenLocalization.Languages[i];
                var rowGo = new GameObject("LangRow_" + info.code);
                rowGo.transform.SetParent(popupRt, false);
                var rowRt = rowGo.AddComponent<RectTransform>();
                // Row i starts at y = 36 + 29.5 * i and is 27 tall. For example, row 0 is at 36
                // and row 2 at 95, leaving 2.5 units between rows.
                RensarenScreenScaler.SetRensarenRect(rowRt, 12, 36 + i * 29.5f, 200, 27);

                var rowImg = rowGo.AddComponent<Image>();
                rowImg.color = new Color(1, 1, 1, 0.08f);

                var txt = RensarenUiFactory.CreateSharpChildText(rowRt, "[" + info.code + "]  " + info.nativeName, 13, TextAnchor.MiddleLeft, Color.white, true, 10f);
                txt.gameObject.AddComponent<RensarenSkipLocalizationTag>();

                // Copies the id into a local that the click closure captures.
                int capId = info.id;
                var rowBtn = rowGo.AddComponent<Button>();
                rowBtn.targetGraphic = rowImg;
                rowBtn.onClick.AddListener(() =>
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    // Switches the language and closes the popup. The highlight and label update
                    // happen through OnLanguageChangedRefresh if that event fires.
                    RensarenLocalization.SetLanguage(capId, true);
                    _langPopup.SetActive(false);
                });
                rowGo.AddComponent<RensarenUiHoverSound>();

                _langRows.Add((info.id, rowImg, txt));
            }

            // Assigned only after every row exists. Until then the button's toggle does nothing.
            _langPopup = popupGo;
            _langPopup.SetActive(false);
        }

        /// <summary>
        /// Top-left button built like the language button. Clicking it opens the portal address in
        /// the system handler.
        /// </summary>
        private void BuildOfficialWebsiteButton(Transform parent, RensarenAssetCatalog cat)
        {
            var go = new GameObject("BtnOfficialWebsite");
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1);
            rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            // 36 units in from the left, 108 down. It is 204 wide, which is wider than the
            // 178-wide language button.
            rt.anchoredPosition = new Vector2(36f, -108f);
            rt.sizeDelta = new Vector2(204f, 38f);

            var img = go.AddComponent<Image>();
            var sp = cat?.GetUiSprite("interface/outer/button_europe.ddj") ?? cat?.GetUiSprite("interface/ifcommon/com_mid_button02.ddj");
            if (sp != null) { img.sprite = sp; img.color = Color.white; }
            else img.color = new Color(0.14f, 0.12f, 0.09f, 0.94f);

            var btn = go.AddComponent<Button>();
            btn.targetGraphic = img;
            RensarenUiFactory.ApplyButtonSpriteState(btn, "interface/outer/button_europe.ddj");
            btn.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                // Application.OpenURL hands the address to the operating system. The label below
                // is a fixed string tagged with RensarenSkipLocalizationTag.
                Application.OpenURL("https://www.game-portal.example/");
            });
            go.AddComponent<RensarenUiHoverSound>();

            var txt = RensarenUiFactory.CreateCrispChildText3x(rt, "Trang chủ • game-portal.example", 13, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.72f, 1f), true, true, new Color(0f, 0f, 0f, 0.96f), new Vector2(1.4f, -1.4f));
            txt.gameObject.AddComponent<RensarenSkipLocalizationTag>();
        }

        /// <summary>
        /// Re-reads every translatable label for the new language and moves the gold highlight to
        /// the row whose id matches langId. Null checks let it run before every widget exists.
        /// </summary>
        private void OnLanguageChangedRefresh(int langId)
        {
            if (_lblIdText != null) _lblIdText.text = RensarenLocalization.T("login_id", "Tài khoản");
            if (_lblPwText != null) _lblPwText.text = RensarenLocalization.T("login_pw", "Mật khẩu");
            if (_lblSrvText != null) _lblSrvText.text = RensarenLocalization.T("login_server", "Máy chủ");
            if (_skipHintText != null) _skipHintText.text = RensarenLocalization.T("login_skip", "Nhấn chuột hoặc phím Space / Enter để bỏ qua đoạn mở đầu");
            // Button captions are reached through the first Text found under each button.
            if (_connectBtn != null) { var t = _connectBtn.GetComponentInChildren<Text>(); if (t != null) t.text = RensarenLocalization.T("login_connect", "Kết nối"); }
            if (_exitBtn != null) { var t = _exitBtn.GetComponentInChildren<Text>(); if (t != null) t.text = RensarenLocalization.T("login_exit", "Thoát"); }
            if (_srvSelectBtn != null) { var t = _srvSelectBtn.GetComponentInChildren<Text>(); if (t != null) t.text = RensarenLocalization.T("login_select", "Chọn"); }
            if (_srvCancelBtn != null) { var t = _srvCancelBtn.GetComponentInChildren<Text>(); if (t != null) t.text = RensarenLocalization.T("login_cancel", "Quay lại"); }
            if (_langBtnText != null)
            {
                _langBtnText.text = RensarenLocalization.CurrentLanguageInfo.code + " • " + RensarenLocalization.CurrentLanguageInfo.nativeName + " ▾";
            }

            // The matching row gets a gold background at 0.36 alpha and pale-gold text. The others
            // get 0.06 white and light grey, replacing the 0.08 tint they were built with.
            for (int i = 0; i < _langRows.Count; i++)
            {
                var row = _langRows[i];
                bool active = row.id == langId;
                if (row.dot != null) row.dot.color = active ? new Color(0.85f, 0.68f, 0.24f, 0.36f) : new Color(1, 1, 1, 0.06f);
                if (row.txt != null) row.txt.color = active ? new Color(1f, 0.94f, 0.54f, 1f) : new Color(0.92f, 0.93f, 0.95f, 1f);
            }
        }

        /// <summary>
        /// Keyboard shortcuts for the login screen. Active only after the cinematic, while the
        /// title group is visible.
        /// </summary>
        private void Update()
        {
            if (!_introActive && _titleLoginGroup != null && _titleLoginGroup.activeSelf)
            {
                // Drops keys for 0.40 unscaled seconds after the login screen appears. For
                // example, shown at 10.00, keys first count at 10.41.
                if (Time.unscaledTime - _loginShownAtRealtime <= 0.40f)
                    return;

                // No shortcuts while a message box is open, so dismissing an alert with Enter does
                // not also resubmit the login.
                if (Keyboard.current != null && !RensarenMessageBox.Instance.IsOpen)
                {
                    // Tab moves focus from the account field to the password field. From any other
                    // state it focuses the account field.
                    if (Keyboard.current.tabKey.wasPressedThisFrame && _loginWindow.activeSelf)
                    {
                        if (_idInput.isFocused) _pwInput.ActivateInputField();
                        else _idInput.ActivateInputField();
                    }
                    else if (Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.numpadEnterKey.wasPressedThisFrame)
                    {
                        // Enter confirms the server choice when that window is open, and submits
                        // the login otherwise.
                        if (_serverWindow.activeSelf) OnConfirmServerSelect();
                        else if (_loginWindow.activeSelf) OnConnectClicked();
                    }
                }
            }
        }

        /// <summary>
        /// Starts the full sequence from the splash. It first stops any running intro and smoke
        /// coroutines and destroys earlier smokes, so calling it again restarts cleanly.
        /// </summary>
        public void EnterPreLogoAndIntro()
        {
            // Unity cannot start a coroutine on an inactive GameObject, and Initialize left this
            // one inactive.
            gameObject.SetActive(true);
            CleanupVfx();
            if (_vfxRoutine != null)
            {
                StopCoroutine(_vfxRoutine);
                _vfxRoutine = null;
            }
            // Stops an earlier intro so two copies never drive the same groups and alpha values.
            if (_introRoutine != null) StopCoroutine(_introRoutine);
            _introRoutine = StartCoroutine(RunPreLogoAndRocRoutine());
        }

        /// <summary>
        /// Skips both splash and cinematic. It shows the login over the letterbox bars, with the
        /// big logo at alpha 0 and the skip hint hidden, and places every scripted smoke at once.
        /// </summary>
        public void EnterLoginDirectly()
        {
            gameObject.SetActive(true);
            CleanupVfx();
            if (_vfxRoutine != null) { StopCoroutine(_vfxRoutine); _vfxRoutine = null; }
            if (_introRoutine != null) StopCoroutine(_introRoutine);
            _introRoutine = null;
            _introActive = false;
            _preLogoGroup.SetActive(false);
            // Turns the bars on because the pre-logo group that normally precedes them is switched
            // off here.
            _introBarsGroup.SetActive(true);
            _bigLogoCg.alpha = 0f;
            _introBarsGroup.transform.Find("SkipHint")?.gameObject.SetActive(false);
            ShowLoginUi();
            // CleanupVfx just reset the cursor, so this spawns every smoke event from the first
            // one.
            SpawnAllRocSmokesImmediately();
        }

        /// <summary>
        /// Runs splash, camera cinematic, then login in one coroutine. Each phase waits on
        /// per-frame loops so that a skip key can end it early.
        /// </summary>
        private IEnumerator RunPreLogoAndRocRoutine()
        {
            _introActive = false;
            _splineSkipped = false;
            
            // Bước 1: Trình chiếu Pre-logo full-screen (không có thanh đen, không hiện logo lớn)
            _preLogoGroup.SetActive(true);
            _introBarsGroup.SetActive(false);
            _titleLoginGroup.SetActive(false);
            _bigLogoCg.alpha = 0;

            // The map cluster loads while the opaque black pre-logo group covers the screen.
            _flow.ActivateMapCluster("roc_intro", RensarenFlowState.IntroRoc);

            // Phát ambience prologue cực kỳ êm ái, không có âm thanh chiến đấu thô cứng.
            RensarenAudioManager.Instance?.PlayBgm("roc_bgm_total.ogg", 0.6f);
            // The same BGM and ambience are requested again by ShowLoginUi, with the BGM at 0.8
            // instead of 0.6.
            RensarenAudioManager.Instance?.PlayAmbientProfile("night_wind.wav", 0.13f, "night_bird03.wav", "night_bird04.wav");

            // Splash; no fade sequence between preLoad and ROC room.
            float t = 0f;
            // The splash lasts 1.5 scaled seconds unless a skip is pressed.
            while (t < 1.5f)
            {
                t += Time.deltaTime;
                // No frame passes between this break and the cinematic loop below. The same
                // frame's press is therefore still reported when that loop checks IsSkipPressed.
                if (IsSkipPressed()) { break; }
                yield return null;
            }

            // Bước 2: Sau 1.5s, cắt thẳng vào phòng Roc + thanh đen ngay trong 1 frame đồng nhất
            _preLogoGroup.SetActive(false);
            // Swaps splash for bars in the same frame, with no fade between them.
            _introBarsGroup.SetActive(true);

            _introBarsGroup.transform.Find("SkipHint")?.gameObject.SetActive(true);

            // Setting this before PlaySpline lets the completion callback clear it, whichever
            // comes first.
            _introActive = true;
            _bigLogoCg.alpha = 0f;

            // Chơi camera cinematic trôi từ từ phòng Roc (kèm fade big logo)
            var frames = ParseRocCameraFrames();
            // The camera follows the keyframes from script_roc, or the two-frame fallback, and
            // calls OnRocSplineFinished when it completes.
            _flow.CameraCtrl.PlaySpline(frames, false, onComplete: OnRocSplineFinished);
            // Smokes spawn on their own timeline in parallel with the camera.
            _vfxRoutine = StartCoroutine(RunRocScriptEffects());

            float introElapsed = 0f;
            // Runs until the spline stops playing, the completion callback clears _introActive, or
            // a skip is pressed.
            while (_introActive)
            {
                if (!_flow.CameraCtrl.IsSplinePlaying) break;
                // The logo fades in over 3 s and holds at 1 until 39.5 s, then fades out over 3 s
                // to 0 at 42.5 s. For example, 1.5 s gives 0.5, and 41 s gives 1 - 1.5/3 = 0.5.
                introElapsed += Time.deltaTime;
                // Big Logo hiện dần lúc bắt đầu, mờ dần sau 39.5s
                if (introElapsed <= 3.5f)
                    _bigLogoCg.alpha = Mathf.Clamp01(introElapsed / 3.0f);
                else if (introElapsed >= 39.5f)
                    _bigLogoCg.alpha = Mathf.Clamp01(1f - ((introElapsed - 39.5f) / 3.0f));
                else
                    _bigLogoCg.alpha = 1f;

                // A skip sends the camera to the end of the path instead of just stopping it. This
                // leaves the camera at the final pose.
                if (IsSkipPressed())
                {
                    _splineSkipped = true;
                    _flow.CameraCtrl.SkipSplineToEnd();
                    break;
                }
                yield return null;
            }

            // Kết thúc cinematic roc_intro, chuyển sang đăng nhập
            _bigLogoCg.alpha = 0f;
            _introActive = false;
            _introBarsGroup.transform.Find("SkipHint")?.gameObject.SetActive(false);
            // The smoke coroutine is stopped before the remainder spawns, so both cannot advance
            // the shared cursor in the same frame.
            if (_vfxRoutine != null) { StopCoroutine(_vfxRoutine); _vfxRoutine = null; }
            // Spawns every event the timeline had not reached yet, starting from the current
            // cursor.
            SpawnAllRocSmokesImmediately();

            // Spawn login UI with fades
            ShowLoginUi();
            RensarenAudioManager.Instance?.PlayUiOpen();

            // ShowLoginUi set the small logo's alpha to 1, but this loop overwrites it before the
            // next yield. The logo therefore fades from near 0 to 1 over 0.5 scaled seconds.
            float loginFade = 0f;
            while (loginFade < 0.5f)
            {
                loginFade += Time.deltaTime;
                _smallLogoCg.alpha = Mathf.Clamp01(loginFade / 0.5f);
                yield return null;
            }
            _smallLogoCg.alpha = 1f;
        }

        /// <summary>
        /// Spline completion callback. Clearing the flag ends the cinematic loop at its next check.
        /// </summary>
        private void OnRocSplineFinished() { _introActive = false; }

        /// <summary>
        /// Reads S_EffectCreate lines from script_roc into time, world position and scale. The list
        /// is sorted by time so that index order matches spawn order. A missing asset yields an
        /// empty list.
        /// </summary>
        private List<(float timeSec, Vector3 pos, float scriptScale)> ParseRocSmokeEvents()
        {
            var list = new List<(float timeSec, Vector3 pos, float scriptScale)>();
            var ta = Resources.Load<TextAsset>("RENSAREN/Data/script_roc");
            if (ta == null) return list;

            // Splitting on newline leaves a carriage return on CRLF text. The Trim below removes
            // it before the fields are split.
            string[] lines = ta.text.Split('\n');
            foreach (var raw in lines)
            {
                string l = raw.Trim();
                var parts = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                // Needs at least 11 fields with the command in the second. Time is field 0, sector
                // integers are fields 4 and 5, x/y/z are 6 to 8, and scale is 10. A line with any
                // unparsable field among these is skipped.
                if (parts.Length >= 11 && parts[1] == "S_EffectCreate")
                {
                    if (float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float timeSec) &&
                        int.TryParse(parts[4], out int sx) && int.TryParse(parts[5], out int sz) &&
                        float.TryParse(parts[6], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                        float.TryParse(parts[7], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) &&
                        float.TryParse(parts[8], NumberStyles.Float, CultureInfo.InvariantCulture, out float z) &&
                        float.TryParse(parts[10], NumberStyles.Float, CultureInfo.InvariantCulture, out float scale))
                    {
                        // Sector offsets are turned into world units. For example, sx = 190 with x
                        // = 100 gives (190 - 189) * 1920 + 100 = 2020, and sz = 100 with z = 50
                        // gives -1920 + 50 = -1870.
                        float gx = (sx - 189) * 1920f + x;
                        float gz = (sz - 101) * 1920f + z;
                        // Scale is raised to at least 1, so a 0 or negative script scale still
                        // produces a visible smoke.
                        list.Add((timeSec, new Vector3(gx, y, gz), Mathf.Max(1f, scale)));
                    }
                }
            }
            // Timed playback walks the list by index and fires every event whose time has passed.
            // It relies on this ascending order.
            list.Sort((a, b) => a.timeSec.CompareTo(b.timeSec));
            return list;
        }

        /// <summary>
        /// Instantiates the roc_smoke prefab under the active map root at a world position and
        /// records it for CleanupVfx. When the prefab is missing nothing is spawned, but the caller
        /// has already advanced the cursor.
        /// </summary>
        private void SpawnRocSmokeAt(Vector3 pos, float scriptScale)
        {
            var prefab = RensarenDatabase.Instance.Catalog?.GetFxPrefab("roc_smoke");
            if (prefab != null)
            {
                var go = Instantiate(prefab, _flow.ActiveMapRoot);
                go.transform.position = pos;
                // Script scale times 0.24. For example, scale 1 gives 0.24 and scale 5 gives 1.2.
                go.transform.localScale = Vector3.one * (scriptScale * 0.24f);
                _spawnedVfx.Add(go);
            }
        }

        /// <summary>
        /// Parses the events again and spawns from the shared cursor to the end. After timed
        /// playback it adds only the missing smokes, and after CleanupVfx it adds all of them.
        /// </summary>
        private void SpawnAllRocSmokesImmediately()
        {
            var events = ParseRocSmokeEvents();
            while (_spawnedVfxCount < events.Count)
            {
                var ev = events[_spawnedVfxCount++];
                SpawnRocSmokeAt(ev.pos, ev.scriptScale);
            }
        }

        /// <summary>
        /// Spawns each smoke once unscaled-independent scaled time reaches its script time. It ends
        /// when every event is spawned or the GameObject becomes inactive.
        /// </summary>
        private IEnumerator RunRocScriptEffects()
        {
            var events = ParseRocSmokeEvents();
            if (events.Count == 0) yield break;
            
            float elapsed = 0f;
            // The activeInHierarchy check ends the coroutine if the screen is hidden mid-intro.
            while (_spawnedVfxCount < events.Count && gameObject.activeInHierarchy)
            {
                elapsed += Time.deltaTime;
                // The inner loop releases every event due this frame. For example, events at 1.0 s
                // and 1.02 s both fire on a frame where elapsed goes from 0.99 to 1.03.
                while (_spawnedVfxCount < events.Count && elapsed >= events[_spawnedVfxCount].timeSec)
                {
                    var ev = events[_spawnedVfxCount++];
                    SpawnRocSmokeAt(ev.pos, ev.scriptScale);
                }
                yield return null;
            }
        }

        /// <summary>
        /// Builds camera keyframes from S_CameraInsert lines in script_roc. If the asset is missing
        /// or has no such lines, a fixed two-frame path is used instead.
        /// </summary>
        private List<RensarenCameraKeyframe> ParseRocCameraFrames()
        {
            var frames = new List<RensarenCameraKeyframe>();
            var ta = Resources.Load<TextAsset>("RENSAREN/Data/script_roc");
            if (ta != null)
            {
                string[] lines = ta.text.Split('\n');
                foreach (var raw in lines)
                {
                    string l = raw.Trim();
                    var parts = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    // Field layout differs from effect lines. Here time is field 2, sectors are
                    // fields 3 and 4, position is 5 to 7, pitch/yaw/roll are 8 to 10, and an
                    // optional boom distance is field 11.
                    if (parts.Length >= 11 && parts[1] == "S_CameraInsert")
                    {
                        float tSec = ParseF(parts[2]);
                        // The float fields go through ParseF, which turns bad text into 0. The
                        // sector fields use int.Parse, which throws on non-integer text.
                        int sx = int.Parse(parts[3]);
                        int sz = int.Parse(parts[4]);
                        float x = ParseF(parts[5]);
                        float y = ParseF(parts[6]);
                        float z = ParseF(parts[7]);
                        float pitch = ParseF(parts[8]);
                        float yaw = ParseF(parts[9]);
                        float roll = ParseF(parts[10]);
                        // Boom distance defaults to 10 when the line has only 11 fields.
                        float boom = parts.Length >= 12 ? ParseF(parts[11]) : 10f;

                        // Same sector-to-world conversion as the smoke events, so camera and
                        // effects share one coordinate space.
                        float gx = (sx - 189) * 1920f + x;
                        float gz = (sz - 101) * 1920f + z;

                        // Every keyframe uses a 60 degree field of view. Roll stays at its default
                        // in the fallback frames.
                        frames.Add(new RensarenCameraKeyframe
                        {
                            timeSec = tSec,
                            worldPos = new Vector3(gx, y, gz),
                            pitchRad = pitch,
                            yawRad = yaw,
                            rollRad = roll,
                            fovDeg = 60f,
                            boomDist = boom
                        });
                    }
                }
            }
            
            // Fallback default Roc intro path if script missing or empty
            if (frames.Count == 0)
            {
                // Two keyframes, 0 s and 43 s apart. The end pose equals the landing pose that
                // ShowLoginUi sets.
                frames.Add(new RensarenCameraKeyframe { timeSec = 0f, worldPos = new Vector3(998.9f, 2007.49f, 1169.56f), pitchRad = -0.469f, yawRad = 3.11f, fovDeg = 60f, boomDist = 10f });
                frames.Add(new RensarenCameraKeyframe { timeSec = 39f + 4.0f, worldPos = new Vector3(917.95f, 497.13f, 2382.61f), pitchRad = 0.341f, yawRad = 0.175f, fovDeg = 60f, boomDist = 10f });
            }
            return frames;
        }


        /// <summary>
        /// Shows the title/login screen and fills its fields from the saved profile. Both intro
        /// paths call it once the cinematic is over or bypassed.
        /// </summary>
        private void ShowLoginUi()
        {
            _loginShownAtRealtime = Time.unscaledTime;
            // Same cluster as the intro but with the TitleLogin flow state.
            _flow.ActivateMapCluster("roc_intro", RensarenFlowState.TitleLogin);
            
            RensarenAudioManager.Instance?.PlayBgm("roc_bgm_total.ogg", 0.8f);
            // Sets the camera straight to the landing pose, which matches the fallback path's
            // final keyframe. It is used whether or not the spline actually ran.
            RensarenAudioManager.Instance?.PlayAmbientProfile("night_wind.wav", 0.13f, "night_bird03.wav", "night_bird04.wav");

            // Đặt camera về tư thế landing của màn hình tiêu đề trong phòng Roc
            _flow.CameraCtrl.SetImmediateRensarenTarget(new Vector3(917.95f, 497.13f, 2382.61f), 0.341f, 0.175f, 0f, 10f, 60f);

            _titleLoginGroup.SetActive(true);
            _loginWindow.SetActive(true);
            _serverWindow.SetActive(false);

            var store = RensarenSaveProfileStore.Store;
            // Null profile values become empty strings, so the inputs never hold null.
            _idInput.text = store.lastLoginId ?? "";
            _pwInput.text = store.lastPassword ?? "";
            // Repairs the saved server when it is empty or no longer listed by switching to the
            // first server. With no servers configured, the saved value is left as is.
            if (RensarenDatabase.Instance.Servers.Count > 0)
            {
                if (string.IsNullOrEmpty(store.selectedServer) || !RensarenDatabase.Instance.Servers.Contains(store.selectedServer))
                    store.selectedServer = RensarenDatabase.Instance.Servers[0];
            }

            // The pending and displayed server start equal, so opening the server window
            // highlights the saved one.
            _pendingServer = store.selectedServer;
            _serverValueText.text = _pendingServer;

            _smallLogoCg.gameObject.SetActive(true);
            _smallLogoCg.alpha = 1f;
            // Restarts the prewarm each time the login screen is shown.
            if (_bgPrewarmCo != null) StopCoroutine(_bgPrewarmCo);
            _bgPrewarmCo = StartCoroutine(PrewarmNextScreensQuietly());
        }

        /// <summary>
        /// After a short delay, loads assets for the screens that follow. The steps run one after
        /// another, and it returns early when no catalog exists.
        /// </summary>
        private IEnumerator PrewarmNextScreensQuietly()
        {
            // Realtime wait, so a zero timeScale does not stall it.
            yield return new WaitForSecondsRealtime(0.25f);
            var cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null) yield break;
            yield return cat.PrewarmMapClusterAsync("outer_west");
            yield return cat.PreloadBundlesAsync("ui_hud", "models_npcs_cos");
        }

        /// <summary>
        /// Replaces the login window and small logo with the server list and highlights the
        /// currently displayed server.
        /// </summary>
        private void OnOpenServerSelect()
        {
            RensarenAudioManager.Instance?.PlayUiOpen();
            _loginWindow.SetActive(false);
            _smallLogoCg.gameObject.SetActive(false);
            _serverWindow.SetActive(true);
            // Seeds the pending choice from the displayed value. Cancelling therefore leaves
            // nothing changed.
            SelectPendingServer(_serverValueText.text);
        }

        /// <summary>
        /// Records the pending server and recolours every row. Matching ignores case, and a name
        /// matching no row leaves every row dim.
        /// </summary>
        private void SelectPendingServer(string serverName)
        {
            _pendingServer = serverName;
            foreach (var row in _serverRows)
            {
                bool active = string.Equals(row.name, _pendingServer, StringComparison.OrdinalIgnoreCase);
                row.bg.color = active ? new Color(1f, 0.88f, 0.55f, 0.90f) : new Color(1f, 1f, 1f, 0.10f);
            }
        }

        /// <summary>
        /// Commits a non-empty pending server to the profile and the displayed value, then switches
        /// back to the login window. An empty pending value just closes the window.
        /// </summary>
        private void OnConfirmServerSelect()
        {
            RensarenAudioManager.Instance?.PlayUiClose();
            if (!string.IsNullOrEmpty(_pendingServer))
            {
                var store = RensarenSaveProfileStore.Store;
                store.selectedServer = _pendingServer;
                RensarenSaveProfileStore.Save();
                _serverValueText.text = _pendingServer;
            }

            _serverWindow.SetActive(false);
            _loginWindow.SetActive(true);
            _smallLogoCg.gameObject.SetActive(true);
        }

        /// <summary>
        /// Closes the list without touching the profile or the displayed server.
        /// </summary>
        private void OnCancelServerSelect()
        {
            RensarenAudioManager.Instance?.PlayUiClose();
            _serverWindow.SetActive(false);
            _loginWindow.SetActive(true);
            _smallLogoCg.gameObject.SetActive(true);
        }

        /// <summary>
        /// Checks the inputs, then starts LoginAsync with the Connect button disabled. The callback
        /// re-enables the button and either shows the failure message or saves the profile and
        /// moves on.
        /// </summary>
        private void OnConnectClicked()
        {
            // Ignores repeat submits while a request is outstanding, whether from a click or from
            // Enter.
            if (_authBusy) return;
            // The account name is trimmed, but the password is used exactly as typed.
            string id = _idInput.text.Trim();
            string pw = _pwInput.text;
            if (string.IsNullOrEmpty(id)) { RensarenMessageBox.Instance.ShowAlert("Đăng nhập", "Vui lòng nhập Tên tài khoản.", null); return; }
            if (string.IsNullOrEmpty(pw)) { RensarenMessageBox.Instance.ShowAlert("Đăng nhập", "Vui lòng nhập Mật khẩu.", null); return; }
            // Set before the async call so a second submit in the meantime is rejected.
            _authBusy = true;
            if (_connectBtn != null) _connectBtn.interactable = false;
            RensarenOnlineClient.Instance.LoginAsync(id, pw, (ok, msg) =>
            {
                _authBusy = false;
                if (_connectBtn != null) _connectBtn.interactable = true;
                if (!ok) { RensarenMessageBox.Instance.ShowAlert("Đăng nhập thất bại", msg, null); return; }
                var store = RensarenSaveProfileStore.Store;
                store.lastLoginId = id;
                store.lastPassword = pw;
                // Saves the server shown in the login window, not _pendingServer. A server picked
                // but cancelled is not saved.
                store.selectedServer = _serverValueText.text;
                RensarenSaveProfileStore.SaveLocalOnly();
                CleanupVfx();
                // Smokes belong to the title map, so they are destroyed before the flow leaves for
                // character select.
                _flow.GoToCharSelect(fromLogin: true);
            });
        }

        /// <summary>
        /// Asks for confirmation and quits only when the user confirms. In the Unity editor,
        /// Application.Quit does nothing.
        /// </summary>
        private void OnExitClicked()
        {
            RensarenMessageBox.Instance.ShowConfirm("Thoát trò chơi", "Bạn có muốn thoát Con Đường Tơ Lụa không?", () =>
            {
                Application.Quit();
            });
        }

        /// <summary>
        /// Destroys every recorded smoke instance, skipping ones Unity has already destroyed. It
        /// then resets the cursor so the next intro or direct login spawns from the first event.
        /// </summary>
        private void CleanupVfx()
        {
            foreach (var go in _spawnedVfx)
            {
                if (go != null) Destroy(go);
            }
            _spawnedVfx.Clear();
            _spawnedVfxCount = 0;
        }

        /// <summary>
        /// Skip input is Space, Enter or Escape on the keyboard, or any pointer press, in the
        /// current frame only. Numpad Enter does not count here.
        /// </summary>
        private static bool IsSkipPressed()
        {
            if (Keyboard.current != null)
            {
                if (Keyboard.current.spaceKey.wasPressedThisFrame || Keyboard.current.enterKey.wasPressedThisFrame || Keyboard.current.escapeKey.wasPressedThisFrame)
                    return true;
            }
            // Pointer covers mouse, pen and touch devices alike.
            if (Pointer.current != null && Pointer.current.press.wasPressedThisFrame)
                return true;
            return false;
        }

        /// <summary>
        /// Parses with invariant culture and returns 0 on failure. For example, "1.5" gives 1.5,
        /// while "1,5" gives 0 because thousands separators are not allowed.
        /// </summary>
        private static float ParseF(string s)
        {
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return v;
            return 0f;
        }

        /// <summary>
        /// Fills the parent completely with zero margins.
        /// </summary>
        private static void StretchFull(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Centres a fixed-size box on the parent's centre.
        /// </summary>
        private static void StretchCenteredFit(RectTransform rt, float w, float h)
        {
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Creates a black seal strip and then the bar above it, anchored to the top or bottom
        /// edge. Because the seal is created first, the bar draws over it. It returns the bar's
        /// RectTransform.
        /// </summary>
        private static RectTransform CreateEdgeBar(RectTransform parent, string name, bool top, float height, Sprite sp)
        {
            // Dải đen che mép ngoài của thanh letterbox
            var sealGo = new GameObject(name + "_EdgeSeal");
            sealGo.transform.SetParent(parent, false);
            var sealRt = sealGo.AddComponent<RectTransform>();
            sealRt.anchorMin = top ? new Vector2(0, 1) : new Vector2(0, 0);
            sealRt.anchorMax = top ? new Vector2(1, 1) : new Vector2(1, 0);
            sealRt.pivot = new Vector2(0.5f, top ? 1f : 0f);
            sealRt.sizeDelta = new Vector2(0f, 20f);
            // The 20-unit seal is pushed 8 units past the screen edge, so it covers the outer 12
            // units on screen with black.
            sealRt.anchoredPosition = top ? new Vector2(0f, 8f) : new Vector2(0f, -8f);
            var sealImg = sealGo.AddComponent<Image>();
            sealImg.color = Color.black;
            sealImg.raycastTarget = false;

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = top ? new Vector2(0, 1) : new Vector2(0, 0);
            rt.anchorMax = top ? new Vector2(1, 1) : new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, top ? 1f : 0f);
            // The bar is height + 5 tall and shifted 5 units outward. For example, 172 gives 177,
            // of which 172 shows on screen.
            rt.sizeDelta = new Vector2(0f, height + 5f);
            rt.anchoredPosition = top ? new Vector2(0f, 5f) : new Vector2(0f, -5f);

            var img = go.AddComponent<Image>();
            // With a sprite, the Image keeps its default white colour so the sprite shows
            // untinted. Without one, the bar is plain black.
            if (sp != null)
            {
                img.sprite = sp;
                return rt;
            }
            img.color = Color.black;
            return rt;
        }
    }
}

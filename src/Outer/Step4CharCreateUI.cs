/*
 * Builds and runs the character-creation screen. The overlay is a uGUI layer built once on first
 * entry. Behind it sits a preview rig whose camera draws only layer 30 into a screen-sized
 * RenderTexture, shown full-screen under the panels. EnterCreate resets every selection for a
 * race, switches the world scene, swaps the race art and rebuilds the preview stage and its
 * assembler. Stepper callbacks then change the selection indices and re-dress the model through
 * the assembler. Update turns the stage and advances the camera dolly, LateUpdate keeps the full
 * body in frame from measured screen bounds, and creation saves the character before CleanupStage
 * returns control to character select.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.Outer;

namespace RENSAREN.Outer
{
    /// <summary>
    /// Step 4: character creation screen — race-specific edge bars, left customize panel, right
    /// explanation and rotate windows, bottom action bar (Confirm / Back), a 3D character preview
    /// rendered into a RenderTexture, and the final creation confirm modal.
    /// </summary>
    public class Step4CharCreateUI : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize. EnterCreate and Update use it for scene switching and the world
        /// camera without a null check, so Initialize must run before EnterCreate.
        /// </summary>
        private RensarenGameFlowManager _flow;
        /// <summary>
        /// Selection state. EnterCreate overwrites both fields on every entry, so these initial
        /// values only matter before the first entry.
        /// </summary>
        private RensarenRace _race = RensarenRace.Chinese;
        private RensarenGender _gender = RensarenGender.Male;

        /// <summary>
        /// Canvas root created on PreviewLayer by BuildUi; every panel, bar and the modal hang
        /// under it.
        /// </summary>
        private RectTransform _root;
        /// <summary>
        /// EnterCreate swaps these sprites to the Chinese or Europe variant on each entry.
        /// </summary>
        private Image _topBarImg, _bottomBarImg;
        private Image _customBgImg, _explainBgImg;
        /// <summary>
        /// Kept so EnterCreate can resize the window: 212x180 for Chinese, 220x236 for Europe.
        /// </summary>
        private RectTransform _explainRt;
        private Image _confirmBtnImg, _backBtnImg;
        /// <summary>
        /// Read by ValidateName. The field is created with a 12-character cap, which matches the
        /// upper bound ValidateName enforces.
        /// </summary>
        private InputField _nameInput;
        private Button _maleBtn, _femaleBtn;
        private Image _maleImg, _femaleImg;

        // Steppers
        private RensarenStepSlider _figureSlider, _heightSlider, _volumeSlider;
        /// <summary>
        /// Protector's range is rebuilt by ApplyWeaponSelectionRules and weapon's range by
        /// EnterCreate, so the ranges given in BuildUi are only provisional.
        /// </summary>
        private RensarenStepSlider _protectorSlider, _weaponSlider;
        /// <summary>
        /// Label rects kept so EnterCreate can swap the protector and weapon rows per race.
        /// </summary>
        private RectTransform _protectorLabelRt, _weaponLabelRt;
        /// <summary>
        /// Slider rects moved together with the labels above, using the same y pairs (229/224 and
        /// 260/255).
        /// </summary>
        private RectTransform _protectorSliderRt, _weaponSliderRt;

        // Character explanation window
        private Text _explainTitle, _explainBody;

        // Zoom toggle button icon
        private Button _zoomBtn;
        /// <summary>
        /// Image on the zoom button; UpdateZoomVisuals switches its sprite between the zoom-in and
        /// zoom-out icons.
        /// </summary>
        private Image _zoomImg;
        private Sprite _zoomInSp, _zoomOutSp;

        // Final creation confirm modal
        private GameObject _wCreateModal;
        /// <summary>
        /// Filled with the validated name just before the modal is shown.
        /// </summary>
        private Text _wCreateNameText;

        // Preview-only display assets
        private const int PreviewLayer = 30;
        /// <summary>
        /// Parent of the assembled character and its yaw pivot. It is recreated on each EnterCreate
        /// and destroyed by CleanupStage; Update and LateUpdate do nothing while it is null.
        /// </summary>
        private GameObject _charStageGo;
        /// <summary>
        /// Lives on _charStageGo, so it is replaced whenever the stage is rebuilt and cleared in
        /// CleanupStage.
        /// </summary>
        private RensarenCharacterAssembler _assembler;
        /// <summary>
        /// Character templates for the current race and gender; the figure stepper's value indexes
        /// into this list.
        /// </summary>
        private List<RensarenCharDef> _availChars = new List<RensarenCharDef>();
        /// <summary>
        /// Starter weapons for the current race; the weapon stepper's value indexes into this list.
        /// </summary>
        private List<RensarenItemDef> _availWeapons = new List<RensarenItemDef>();

        // Preview rig
        private GameObject _previewRigRoot;
        /// <summary>
        /// Renders only PreviewLayer into _previewRt. CleanupStage disables it and EnsurePreviewRig
        /// re-enables it.
        /// </summary>
        private Camera _previewCam;
        /// <summary>
        /// Owned here: EnsurePreviewRenderTexture replaces it when the screen size changes, and
        /// OnDestroy releases it.
        /// </summary>
        private RenderTexture _previewRt;
        /// <summary>
        /// Full-screen RawImage that composites _previewRt over the world view.
        /// </summary>
        private RawImage _previewRawImg;
        /// <summary>
        /// World point the world camera orbits, set per race in EnterCreate.
        /// </summary>
        private Vector3 _panTarget;
        /// <summary>
        /// Seconds since entry, capped per frame like every other Update step. It drives the slow
        /// orbit of the world camera.
        /// </summary>
        private float _panElapsed;

        // Preview camera state (smoothstep dolly interpolation)
        private float _curCamBoom = 34f, _dstCamBoom = 34f, _startCamBoom = 34f;
        /// <summary>
        /// Current and target look points. The body view looks at x 0.45 with a variable height,
        /// and the face view looks at the head.
        /// </summary>
        private Vector3 _curCamLook = new Vector3(0.45f, 10.35f, 0), _dstCamLook = new Vector3(0.45f, 10.35f, 0);
        /// <summary>
        /// Look height last chosen by LateUpdate's auto-framing. UpdateCameraTarget reuses it for
        /// the body view, so leaving face zoom returns to the last framed height rather than a
        /// fixed one.
        /// </summary>
        private float _autoFrameTargetY = 10.35f;
        /// <summary>
        /// Look point captured when a dolly starts; together with _startCamBoom it forms the fixed
        /// start of the smoothstep blend.
        /// </summary>
        private Vector3 _startCamLook;
        /// <summary>
        /// While true, Update advances the dolly and LateUpdate's auto-framing is paused so the two
        /// do not fight over the look height.
        /// </summary>
        private bool _previewCamLerping;
        /// <summary>
        /// Dolly time in seconds, clamped to 0..1 in Update, so every zoom transition takes one
        /// second.
        /// </summary>
        private float _previewCamLerpT;
        /// <summary>
        /// Set after any change to the body's size or gear. LateUpdate then corrects the framing in
        /// up to 4 passes at once instead of easing, and clears the flag once it has measured
        /// something.
        /// </summary>
        private bool _snapVerticalFrameNext;
        // Preview camera boom and pitches for the full-body and face-zoom views.
        private const float BodyPreviewBoom = 34f, BodyPreviewPitchRad = 0.08f;
        /// <summary>
        /// Pitch used instead of BodyPreviewPitchRad while the face close-up is active.
        /// </summary>
        private const float FacePreviewPitchRad = 0.12f;
        // Current character selection state
        private int _figIdx = 0, _heightIdx = 2, _volumeIdx = 2, _weaponIdx = 0, _armorSlotIdx = 1;
        /// <summary>
        /// Armor tiers the protector stepper can reach, in stepper order; rebuilt by
        /// ApplyWeaponSelectionRules whenever the weapon or gender changes.
        /// </summary>
        private int[] _allowedArmors = new int[] { 0, 1, 2, 3 };
        private bool _isFaceZoom = false;

        // The character turns while a rotate button is held; the angular velocity ramps up while
        // held and coasts down after release.
        private bool _rotLeftHeld, _rotRightHeld;
        /// <summary>
        /// True from a press that did not start over UI until the pointer is released; Update turns
        /// the stage directly while it is true.
        /// </summary>
        private bool _draggingViewport;
        /// <summary>
        /// Pointer position from the previous drag frame; each frame's horizontal delta becomes
        /// yaw.
        /// </summary>
        private Vector2 _lastDragPos;
        /// <summary>
        /// Stage yaw in degrees, unbounded. Button rotation and pointer drag both add to it, and
        /// Update writes it to the stage every frame.
        /// </summary>
        private float _stageYawDeg;
        /// <summary>
        /// Signed yaw speed in degrees per second; positive turns the stage the same way as the
        /// rotate-left button.
        /// </summary>
        private float _yawVelocityDeg;

        // Asset cache
        private Sprite _manOn, _manOff, _womanOn, _womanOff;
        /// <summary>
        /// Chinese and Europe panel art. A Europe sprite falls back to its Chinese one when
        /// missing.
        /// </summary>
        private Sprite _chCustom, _euCustom, _chExplain, _euExplain;
        private Sprite _chTopBar, _chBotBar, _euTopBar, _euBotBar;
        /// <summary>
        /// Button art applied to Confirm and Back per race.
        /// </summary>
        private Sprite _chBtn, _euBtn;

        /// <summary>
        /// Takes the flow manager and hides the screen. The UI itself is built lazily by the first
        /// EnterCreate.
        /// </summary>
        public void Initialize(RensarenGameFlowManager flow)
        {
            _flow = flow;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Guard for the one-time UI build.
        /// </summary>
        private bool _uiBuilt;

        /// <summary>
        /// The flag is set before BuildUi runs, so a build that throws part way is not retried.
        /// </summary>
        private void EnsureUiBuilt()
        {
            if (_uiBuilt) return;
            _uiBuilt = true;
            BuildUi();
        }

        /// <summary>
        /// Builds the whole overlay once: backdrop, edge bars, preview RawImage, left customize
        /// panel, right explain and rotate windows, action bar and the confirm modal. Sprites are
        /// looked up with null-conditional calls, so a missing catalog or sprite leaves a flat
        /// colour or black in its place.
        /// </summary>
        private void BuildUi()
        {
            // cat may be null and is only used through ?. The database instance db is used
            // directly, so it must exist here.
            var cat = RensarenDatabase.Instance.Catalog;
            RensarenDatabase db = RensarenDatabase.Instance;

            // The canvas is created on PreviewLayer; EnterCreate hides that layer from the world
            // camera.
            _root = RensarenScreenScaler.CreateFullCanvas("Step4_CharCreateCanvas", PreviewLayer);
            _root.SetParent(transform, false);

            // Dark, faintly transparent backdrop.
            var dimGo = new GameObject("BackdropDim");
            dimGo.transform.SetParent(_root, false);
            var dimRt = dimGo.AddComponent<RectTransform>();
            dimRt.anchorMin = Vector2.zero; dimRt.anchorMax = Vector2.one;
            dimRt.offsetMin = Vector2.zero; dimRt.offsetMax = Vector2.zero;
            var dimImg = dimGo.AddComponent<Image>();
            dimImg.color = new Color(0.03f, 0.04f, 0.07f, 0.36f);
            // Not a raycast target, so a press on empty screen is not reported as over UI and
            // Update can start a viewport drag.
            dimImg.raycastTarget = false;

            // Define asset handles
            _chTopBar = cat?.GetUiSprite("interface/outer/redbar_up.ddj");
            _chBotBar = cat?.GetUiSprite("interface/outer/redbar_down.ddj");
            // Europe bars fall back to the Chinese bars when their sprites are missing.
            _euTopBar = cat?.GetUiSprite("interface/outer/redbar_up_europe.ddj") ?? _chTopBar;
            _euBotBar = cat?.GetUiSprite("interface/outer/redbar_down_europe.ddj") ?? _chBotBar;

            _chCustom = cat?.GetUiSprite("interface/outer/customize_window.ddj");
            _euCustom = cat?.GetUiSprite("interface/outer/customize_window_europe.ddj") ?? _chCustom;

            _chExplain = cat?.GetUiSprite("interface/outer/explain-window.ddj");
            _euExplain = cat?.GetUiSprite("interface/outer/explain-window_02.ddj") ?? _chExplain;

            _chBtn = cat?.GetUiSprite("interface/outer/button.ddj");
            _euBtn = cat?.GetUiSprite("interface/outer/button_europe.ddj") ?? _chBtn;

            // Gender icons
            _manOn = cat?.GetUiSprite("interface/outer/man_on.ddj");
            _manOff = cat?.GetUiSprite("interface/outer/man_off.ddj");
            _womanOn = cat?.GetUiSprite("interface/outer/woman_on.ddj");
            _womanOff = cat?.GetUiSprite("interface/outer/woman_off.ddj");

            // Zoom icons: zoomed out shows the full body; zoomed in frames the face.
            _zoomInSp = cat?.GetUiSprite("interface/outer/zoomin.ddj");
            _zoomOutSp = cat?.GetUiSprite("interface/outer/zoomout.ddj");

            // Top & bottom edge bars, sealed past the screen edge with a black underlay.
            _topBarImg = CreateEdgeBar(_root, "TopBar", top: true, height: 172f, sp: _chTopBar);
            _bottomBarImg = CreateEdgeBar(_root, "BottomBar", top: false, height: 172f, sp: _chBotBar);

            // Top title
            var titleWidget = RensarenScreenScaler.CreatePanel(_root, "TitleCreate", 47, 104, 428, 36,
                cat?.GetUiSprite("interface/outer/text-custom.ddj"));
            // HudTitleScale is the scaler's preset for titles, while the panels below use a
            // literal 1.38.
            RensarenScreenScaler.ScaleHudWidget(titleWidget, RensarenScreenScaler.HudTitleScale);

            // Full-screen RawImage showing the preview RenderTexture, below the panels and buttons.
            var charWidget = new GameObject("CharPreviewComposite");
            // Added after the bars and title, so it draws over them; the safe-area panels added
            // next draw over it.
            charWidget.transform.SetParent(_root, false);
            var charRt = charWidget.AddComponent<RectTransform>();
            charRt.anchorMin = Vector2.zero;
            charRt.anchorMax = Vector2.one;
            charRt.offsetMin = Vector2.zero;
            charRt.offsetMax = Vector2.zero;

            // No texture is set yet; EnsurePreviewRenderTexture assigns _previewRt once the rig
            // exists.
            _previewRawImg = charWidget.AddComponent<RawImage>();
            _previewRawImg.color = Color.white;
            // Like the backdrop, it must not catch raycasts, or every press would count as over UI
            // and drag rotation could never start.
            _previewRawImg.raycastTarget = false;

            // Safe-area UI panels. Only the panels' outer frames are scaled; inner element
            // positions keep their base layout.
            RectTransform safeUi = RensarenScreenScaler.CreateSafeAreaContainer(_root, "SafeUiLayer", true, false);

            // Customize Panel (Left, anchored Left-Center)
            var leftPanel = new GameObject("CustomizeWindow").AddComponent<RectTransform>();
            // Anchored and pivoted at its left-middle, so the 264x316 panel sits 72 units from the
            // left edge and is centred vertically before the 1.38 scale.
            leftPanel.SetParent(safeUi, false);
            leftPanel.anchorMin = new Vector2(0f, 0.5f); leftPanel.anchorMax = new Vector2(0f, 0.5f);
            leftPanel.pivot = new Vector2(0f, 0.5f);
            leftPanel.anchoredPosition = new Vector2(72f, 0f);
            leftPanel.sizeDelta = new Vector2(264f, 316f);
            RensarenScreenScaler.ScaleHudWidget(leftPanel, 1.38f);
            _customBgImg = leftPanel.gameObject.AddComponent<Image>();
            // Without the sprite, a dark translucent fill keeps the panel readable.
            if (_chCustom != null) _customBgImg.sprite = _chCustom;
            else _customBgImg.color = new Color(0.11f, 0.08f, 0.07f, 0.9f);

            // Label "Name"
            RensarenUiFactory.CreateCrispRensarenText3x(leftPanel, "LblName", 32, 35, 56, 16, db.GetText("UIO_NEWCHAR_STT_NAME", "Tên"),
                12, TextAnchor.MiddleLeft, shadow: true);

            // Edit Name, capped at 12 chars.
            _nameInput = RensarenUiFactory.CreateRensarenInput(leftPanel, "EditName", 92, 32, 135, 20, false, 12, placeholder: "Tên nhân vật");
            // Only tints the field when its target graphic is an Image; the factory may return
            // null, which is checked first.
            if (_nameInput != null && _nameInput.targetGraphic is Image nImg)
                nImg.color = new Color(0.03f, 0.03f, 0.04f, 0.85f);

            // Overlap Check Button
            var overlapIcon = cat?.GetUiSprite("interface/outer/overlap.ddj");
            // Runs the same validation as Confirm but only reports the result.
            RensarenUiFactory.CreateCrispRensarenButton3x(leftPanel, "BtnOverlap", 156, 57, 75, 25, overlapIcon, db.GetText("UIO_NEWCHAR_CTL_CHECK_OVERLAP", "Kiểm tra"),
                OnCheckOverlap, 10);

            // Sex
            RensarenUiFactory.CreateCrispRensarenText3x(leftPanel, "LblSex", 32, 100, 56, 16, db.GetText("UIO_NEWCHAR_STT_SEX", "Giới tính"),
                11, TextAnchor.MiddleLeft, shadow: true);

            // Gender icon buttons: an exclusive two-way toggle, picking a gender lights its icon
            // and dims the other.
            _maleBtn = RensarenUiFactory.CreateCrispRensarenButton3x(leftPanel, "BtnMale", 86, 94, 72, 28, _manOn, db.GetText("UIO_NEWCHAR_CTL_MALE", "Nam"), () => { SetGender(RensarenGender.Male); }, 11, true, 24f, 4f);
            // Male starts lit and female dimmed, matching the Male default. Each button calls
            // SetGender, which updates both icons.
            _femaleBtn = RensarenUiFactory.CreateCrispRensarenButton3x(leftPanel, "BtnFemale", 164, 94, 72, 28, _womanOff, db.GetText("UIO_NEWCHAR_CTL_FEMALE", "Nữ"), () => { SetGender(RensarenGender.Female); }, 11, true, 4f, 28f);
            // Images cached so SetGender can swap sprites directly.
            _maleImg = _maleBtn.GetComponent<Image>(); _femaleImg = _femaleBtn.GetComponent<Image>();

            // Steppers: Figure, Height, Volume, Protector, Weapon.
            var arrowL = cat?.GetUiSprite("interface/outer/arrow_left.ddj");
            // Arrow and thumb sprites shared by all five steppers.
            var arrowR = cat?.GetUiSprite("interface/outer/arrow_right.ddj");
            var sliderThumb = cat?.GetUiSprite("interface/outer/slider.ddj");

            // Figure stepper (y = 137)
            RensarenUiFactory.CreateCrispRensarenText3x(leftPanel, "LblFigure", 32, 137, 56, 16, db.GetText("UIO_NEWCHAR_STT_FIGURE", "Ngoại hình"),
                10, TextAnchor.MiddleLeft, shadow: true);
            // Range 0..12 is provisional; SetGender resets it to the gender's character count. A
            // change updates the explanation and rebuilds the whole model.
            _figureSlider = CreateSlider(leftPanel, "SliFigure", 88, 131, 0, 12, 0, arrowL, arrowR, sliderThumb, (val) => { _figIdx = val; ShowCharacterExplanation(); RefreshCharacterModel(); });

            // Height stepper (y = 167)
            RensarenUiFactory.CreateCrispRensarenText3x(leftPanel, "LblHeight", 32, 167, 56, 16, db.GetText("UIO_NEWCHAR_STT_HEIGHT", "Chiều cao"),
                10, TextAnchor.MiddleLeft, shadow: true);
            // Five height steps, starting at the middle step 2. Only body scale is reapplied. In
            // face zoom the camera is re-aimed because the head moves; otherwise the next
            // LateUpdate snaps the body frame.
            _heightSlider = CreateSlider(leftPanel, "SliHeight", 88, 162, 0, 4, 2, arrowL, arrowR, sliderThumb, (val) =>
            {
                _heightIdx = val;
                SetExplain(db.GetText("UIO_NEWCHAR_STT_HEIGHT", "Chiều cao"), db.GetText("UIO_NEWCHAR_EXPLANATION_HEIGHT", "Điều chỉnh chiều cao cho nhân vật."));
                _assembler?.ApplyBodyScale(_heightIdx, _volumeIdx);
                if (_isFaceZoom) UpdateCameraTarget(false);
                else _snapVerticalFrameNext = true;
            });

            // Volume stepper (y = 198)
            RensarenUiFactory.CreateCrispRensarenText3x(leftPanel, "LblVolume", 32, 198, 56, 16, db.GetText("UIO_NEWCHAR_STT_VOLUME", "Thể hình"),
                10, TextAnchor.MiddleLeft, shadow: true);
            // Volume only changes body scale, so unlike height it leaves the camera alone.
            _volumeSlider = CreateSlider(leftPanel, "SliVolume", 88, 193, 0, 4, 2, arrowL, arrowR, sliderThumb, (val) =>
            {
                _volumeIdx = val;
                SetExplain(db.GetText("UIO_NEWCHAR_STT_VOLUME", "Thể hình"), db.GetText("UIO_NEWCHAR_EXPLANATION_VOLUME", "Điều chỉnh thể hình cho nhân vật."));
                _assembler?.ApplyBodyScale(_heightIdx, _volumeIdx);
            });

            // Protector + Weapon pair; their rows are swapped per race in EnterCreate.
            _protectorLabelRt = RensarenUiFactory.CreateCrispRensarenText3x(leftPanel, "LblProtector", 32, 229, 56, 16, db.GetText("UIO_NEWCHAR_STT_PROTECTOR", "Trang phục"),
                10, TextAnchor.MiddleLeft, shadow: true).transform.parent as RectTransform;
            // The value is a slot in _allowedArmors. The tier it maps to drives the equip sound,
            // the explanation text and a re-dress of armor and weapon only, not the whole
            // character.
            _protectorSlider = CreateSlider(leftPanel, "SliProtector", 88, 224, 0, 3, 1, arrowL, arrowR, sliderThumb, (val) =>
            {
                _armorSlotIdx = val;
                int eqTier = GetSelectedArmorTier();
                RensarenAudioManager.Instance?.PlayArmorEquipSfx(eqTier);
                ShowArmorExplanation(eqTier);
                RefreshArmorAndWeapons();
            });
            // Cached with the label rect so EnterCreate can move the whole row.
            _protectorSliderRt = _protectorSlider.GetComponent<RectTransform>();

            // Takes the parent of the returned Text's transform, so SetRensarenRect in EnterCreate
            // moves that parent rather than the Text itself.
            _weaponLabelRt = RensarenUiFactory.CreateCrispRensarenText3x(leftPanel, "LblWeapon", 32, 260, 56, 16, db.GetText("UIO_NEWCHAR_STT_WEAPON", "Vũ khí"),
                10, TextAnchor.MiddleLeft, shadow: true).transform.parent as RectTransform;
            // Range 0..4 is provisional; EnterCreate resets it to the race's weapon count. A
            // change re-derives the allowed armor and rebuilds the model.
            _weaponSlider = CreateSlider(leftPanel, "SliWeapon", 88, 255, 0, 4, 0, arrowL, arrowR, sliderThumb, (val) =>
            {
                _weaponIdx = val;
                ApplyWeaponSelectionRules();
            });
            // Cached with the label rect so EnterCreate can move the whole row.
            _weaponSliderRt = _weaponSlider.GetComponent<RectTransform>();

            // Rotation Window (Right, anchored Bottom-Right). Only the outer frame is scaled.
            var rotSprite = cat?.GetUiSprite("interface/outer/rotate_window.ddj");
            // Anchored and pivoted bottom-right, 18 units in from the right edge and 190 units up.
            var rotPanel = new GameObject("RotateWindow").AddComponent<RectTransform>();
            rotPanel.SetParent(safeUi, false);
            rotPanel.anchorMin = new Vector2(1f, 0f); rotPanel.anchorMax = new Vector2(1f, 0f);
            rotPanel.pivot = new Vector2(1f, 0f);
            rotPanel.anchoredPosition = new Vector2(-18f, 190f);
            rotPanel.sizeDelta = new Vector2(152f, 56f);
            RensarenScreenScaler.ScaleHudWidget(rotPanel, 1.38f);
            // A dark fill stands in when the rotate-window sprite is missing.
            if (rotSprite != null)
                rotPanel.gameObject.AddComponent<Image>().sprite = rotSprite;
            else
                rotPanel.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.09f, 0.07f, 0.9f);

            // Layout: [rotate-left][zoom toggle][rotate-right].
            var btnLRot = RensarenUiFactory.CreateRensarenButton(rotPanel, "BtnLRot", 11, 10, 44, 36, cat?.GetUiSprite("interface/outer/rotate_left.ddj"), "", null, fontSize: 14);
            // Each press adds an impulse of 42 deg/s, clamped to ±150, before Update's ramp. From
            // rest a press starts at 42 and ramps to 125 in about (125-42)/480 ≈ 0.17 s.
            BindHoldEvents(btnLRot.gameObject,
                held => { _rotLeftHeld = held; if (held) _yawVelocityDeg = Mathf.Clamp(_yawVelocityDeg + 42f, -150f, 150f); });

            // The zoom button has a normal click handler, unlike the rotate buttons, which only
            // use hold events.
            _zoomBtn = RensarenUiFactory.CreateRensarenButton(rotPanel, "BtnZoom", 56, 10, 40, 36, _zoomInSp, "", OnToggleZoom, fontSize: 14);
            _zoomImg = _zoomBtn.GetComponent<Image>();

            var btnRRot = RensarenUiFactory.CreateRensarenButton(rotPanel, "BtnRRot", 97, 10, 44, 36, cat?.GetUiSprite("interface/outer/rotate_right.ddj"), "", null, fontSize: 14);
            // Mirror of the left button: the impulse is −42 and Update ramps toward −125.
            BindHoldEvents(btnRRot.gameObject,
                held => { _rotRightHeld = held; if (held) _yawVelocityDeg = Mathf.Clamp(_yawVelocityDeg - 42f, -150f, 150f); });

            // Character Explanation Window (Right, above Rotate). Title at y=16, body at y=42.
            _explainRt = new GameObject("ExplainWindow").AddComponent<RectTransform>();
            // Pivoted on its right-middle, so resizing in EnterCreate grows the window leftward
            // and about its vertical centre.
            _explainRt.SetParent(safeUi, false);
            _explainRt.anchorMin = new Vector2(1f, 0.5f); _explainRt.anchorMax = new Vector2(1f, 0.5f);
            _explainRt.pivot = new Vector2(1f, 0.5f);
            // EnterCreate restores this same position on each entry.
            _explainRt.anchoredPosition = new Vector2(-18f, 36f);
            _explainRt.sizeDelta = new Vector2(212f, 180f);
            RensarenScreenScaler.ScaleHudWidget(_explainRt, 1.38f);
            _explainBgImg = _explainRt.gameObject.AddComponent<Image>();
            if (_chExplain != null) _explainBgImg.sprite = _chExplain;
            else _explainBgImg.color = new Color(0.11f, 0.08f, 0.07f, 0.88f);

            // Dark inner shade inset 10px from each card edge, behind the text.
            var innerGo = new GameObject("InnerShade");
            // Added before the texts, so it draws beneath them.
            innerGo.transform.SetParent(_explainRt, false);
            var innerRt = innerGo.AddComponent<RectTransform>();
            innerRt.anchorMin = Vector2.zero; innerRt.anchorMax = Vector2.one;
            innerRt.offsetMin = new Vector2(10f, 10f); innerRt.offsetMax = new Vector2(-10f, -10f);
            var innerImg = innerGo.AddComponent<Image>();
            innerImg.color = new Color(0.03f, 0.03f, 0.05f, 0.78f);
            innerImg.raycastTarget = false;

            // Empty until a stepper change or SetGender writes into it through SetExplain.
            _explainTitle = RensarenUiFactory.CreateCrispRensarenText3x(_explainRt, "ExplainTitle", 15, 16, 182, 18, "", 13,
                TextAnchor.MiddleLeft, col: new Color(1f, 0.88f, 0.48f, 1), shadow: true, shadowColor: new Color(0, 0, 0, 0.96f), shadowDist: new Vector2(1.4f, -1.4f));
            // EnterCreate resizes the body's parent rect and font per race.
            _explainBody = RensarenUiFactory.CreateCrispRensarenText3x(_explainRt, "ExplainBody", 15, 42, 182, 126, "", 11,
                TextAnchor.UpperLeft, col: new Color(0.97f, 0.96f, 0.93f, 1), shadow: true, shadowColor: new Color(0, 0, 0, 0.94f), shadowDist: new Vector2(1.2f, -1.2f));

            // Bottom Action Bar (Right aligned) — Confirm & Back buttons
            var actionWidget = new GameObject("CreateActionBar");
            // Parented to the safe-area layer like the panels, so the bar respects the same
            // insets.
            actionWidget.transform.SetParent(safeUi, false);
            var actRt = actionWidget.AddComponent<RectTransform>();
            actRt.anchorMin = new Vector2(1f, 0f); actRt.anchorMax = new Vector2(1f, 0f);
            actRt.pivot = new Vector2(1f, 0.5f);
            // Pivot y 0.5 with y 86 puts the bar's centre 86 units above the bottom edge before
            // scaling.
            actRt.anchoredPosition = new Vector2(-18f, 86f);
            actRt.sizeDelta = new Vector2(196f, 41f);
            RensarenScreenScaler.ScaleHudWidget(actRt, 1.38f);

            // Confirm only validates and opens the modal; creation happens from the modal's Create
            // button.
            var confirmBtn = RensarenUiFactory.CreateCrispRensarenButton3x(actRt, "BtnConfirm", 0, 0, 92, 41, _chBtn, db.GetText("UIO_NEWCHAR_CTL_CONFIRM", "Xác nhận"),
                OnConfirmCreateClicked, fontSize: 13);
            // Back abandons creation through OnCancelCreateClicked.
            var backBtn = RensarenUiFactory.CreateCrispRensarenButton3x(actRt, "BtnBack", 104, 0, 92, 41, _chBtn, db.GetText("UIO_COMMON_CTL_CANCEL", "Quay lại"),
                OnCancelCreateClicked, fontSize: 13);
            // Images cached so EnterCreate can swap button art per race.
            _confirmBtnImg = confirmBtn.GetComponent<Image>();
            _backBtnImg = backBtn.GetComponent<Image>();

            // Final creation confirm modal: a centered 248x128 panel with the name, a question
            // and Create / Cancel buttons.
            var warningSpriteWcreate = cat?.GetUiSprite("interface/outer/warning_create.ddj");
            // Modal buttons fall back to the Chinese button art.
            var warningBtnSprite     = cat?.GetUiSprite("interface/outer/warning_button.ddj")
                                       ?? _chBtn;
            // Parented to _root rather than the safe-area layer, and added last, so it draws above
            // every panel.
            var wCreateRt = RensarenScreenScaler.CreateCenteredPanel(_root, "WCreateModal", 248f, 128f, warningSpriteWcreate);
            RensarenScreenScaler.ScaleHudWidget(wCreateRt, 1.42f);
            _wCreateModal = wCreateRt.gameObject;
            // A dark fill is added only when the modal sprite is missing.
            if (warningSpriteWcreate == null)
                _wCreateModal.AddComponent<Image>().color = new Color(0.12f, 0.08f, 0.07f, 0.95f);

            // The name line, filled by OnConfirmCreateClicked.
            _wCreateNameText = RensarenUiFactory.CreateCrispRensarenText3x(wCreateRt, "WName", 4, 22, 240, 18, "", 13,
                TextAnchor.MiddleCenter, col: new Color(1f, 0.88f, 0.45f, 1), shadow: true);
            RensarenUiFactory.CreateCrispRensarenText3x(wCreateRt, "WMsg", 8, 46, 232, 20, db.GetText("UIO_NEWCHAR_MSG_CREATE", "Tạo nhân vật này?"),
                12, TextAnchor.MiddleCenter, col: Color.white, shadow: true);

            // Runs creation, which validates the name again first.
            RensarenUiFactory.CreateCrispRensarenButton3x(wCreateRt, "BtnWCreate", 42, 76, 76, 32, warningBtnSprite, db.GetText("UIO_COMMON_CTL_CREATE", "Tạo mới"), OnExecuteCreateCharacter,
                fontSize: 12);
            // Cancel only hides the modal; every selection and the typed name stay as they were.
            RensarenUiFactory.CreateCrispRensarenButton3x(wCreateRt, "BtnWCancel", 130, 76, 76, 32, warningBtnSprite, db.GetText("UIO_COMMON_CTL_CANCEL", "Hủy"), () => {
                RensarenAudioManager.Instance?.PlayUiClose();
                _wCreateModal.SetActive(false);
            }, fontSize: 12);

            // Hidden until Confirm passes validation.
            _wCreateModal.SetActive(false);
        }

        /// <summary>
        /// Wraps a 140x24 panel in a step slider. min, max and initial go straight to Init, and
        /// onChanged receives the new integer value.
        /// </summary>
        private RensarenStepSlider CreateSlider(RectTransform parent, string name, int x, int y, int min, int max, int initial, Sprite leftArrow, Sprite rightArrow, Sprite thumbSprite, Action<int> onChanged)
        {
            // 140x24 stepper control.
            var trackRt = RensarenScreenScaler.CreatePanel(parent, name, x, y, 140, 24);
            var slider = trackRt.gameObject.AddComponent<RensarenStepSlider>();
            slider.Init(trackRt, min, max, initial, leftArrow, rightArrow, thumbSprite, onChanged);
            return slider;
        }

        /// <summary>
        /// Entry point for each visit. Builds the UI if needed, resets every selection to its
        /// default, switches the world scene and art to the race, rebuilds the preview stage, and
        /// snaps the camera. Order matters: SetGender needs the new assembler and weapon list, and
        /// SnapCamera runs after the model is dressed.
        /// </summary>
        public void EnterCreate(RensarenRace race)
        {
            // Must run first, because every field touched below comes from BuildUi.
            EnsureUiBuilt();
            _race = race;
            // Full reset: male, first figure, middle height and volume, first weapon, armor slot
            // 1, body view and no spin.
            _gender = RensarenGender.Male;
            _figIdx = 0;
            _heightIdx = 2;
            _volumeIdx = 2;
            _weaponIdx = 0;
            _armorSlotIdx = 1;
            _isFaceZoom = false;
            _rotLeftHeld = _rotRightHeld = false;
            _yawVelocityDeg = 0f;
            _stageYawDeg = 0f;  // fresh entry: start facing the camera
            _panElapsed = 0f;

            // Clears the name from any previous visit.
            _nameInput.text = "";
            _wCreateModal.SetActive(false);

            // Activated before the rig and scene setup so Update and LateUpdate run from the next
            // frame.
            gameObject.SetActive(true);

            // Switch to the race-specific creation scene.
            EnsurePreviewRig();
            // Every race other than Europe takes the Chinese branch and art.
            bool isEuropeRace = race == RensarenRace.Europe;
            if (isEuropeRace)
            {
                // Europe loads the "outer_west" cluster and orbits its own scene point.
                _flow.ActivateMapCluster("outer_west", RensarenFlowState.CreateEurope);
                _panTarget = new Vector3(-3505f, 140f, 1460f);
            }
            else
            {
                // Chinese loads "create_china" and orbits a different point.
                _flow.ActivateMapCluster("create_china", RensarenFlowState.CreateChina);
                _panTarget = new Vector3(960.419f, 52f, 458.26f);
            }

            // Hide the preview layer from the world camera while the creation screen is open.
            var stepCam = _flow.CameraCtrl?.UnityCamera;
            // Clears bit 30 (1 << 30) from the world camera mask so the preview stage is not drawn
            // twice; CleanupStage sets the bit again.
            if (stepCam != null)
                stepCam.cullingMask &= ~(1 << PreviewLayer);

            // Places the world camera at the start of its orbit; Update then changes only the
            // third argument over time.
            _flow.CameraCtrl.SetImmediateRensarenTarget(_panTarget, 0.08f, 0.391f, 0f, 0.1f, 60f);

            // Start ambient + BGM per race.
            RensarenAudioManager.Instance?.PlayBgm(isEuropeRace ? "easterneurope_town.ogg" : "jangan_town.ogg", 1f);
            // The same ambient wind and bird profile is used for both races.
            RensarenAudioManager.Instance?.PlayAmbientProfile("day_wind.wav", 0.12f, new string[] { "day_bird02.wav", "day_bird03.wav" });

            // Race-specific bars, panels and buttons
            _topBarImg.sprite = isEuropeRace ? _euTopBar : _chTopBar;
            // Bars, panel and explain frame are swapped together to the race's sprites.
            _bottomBarImg.sprite = isEuropeRace ? _euBotBar : _chBotBar;
            _customBgImg.sprite = isEuropeRace ? _euCustom : _chCustom;
            _explainBgImg.sprite = isEuropeRace ? _euExplain : _chExplain;

            // Reset base layout for both races
            _explainRt.anchoredPosition = new Vector2(-18f, 36f);
            // The explain window is restored to its base position and resized per race: 220x236
            // for Europe, 212x180 for Chinese.
            _explainRt.sizeDelta = new Vector2(isEuropeRace ? 220f : 212f, isEuropeRace ? 236f : 180f);
            // The body text area grows to 190x182 for Europe and stays 182x126 for Chinese, inset
            // 15,42 inside the window.
            if (_explainBody.transform.parent is RectTransform bodyRt)
                RensarenScreenScaler.SetRensarenRect(bodyRt, 15f, 42f, isEuropeRace ? 190 : 182, isEuropeRace ? 182 : 126);
            // The nominal size is multiplied by 3 before being written to fontSize: 33 for Europe,
            // 30 for Chinese.
            _explainBody.fontSize = (isEuropeRace ? 11 : 10) * 3;

            // Confirm and Back take the race's button art.
            _confirmBtnImg.sprite = isEuropeRace ? _euBtn : _chBtn;
            _backBtnImg.sprite = isEuropeRace ? _euBtn : _chBtn;

            // Also swap the button sprite states to the race's button template.
            string buttonTpl = isEuropeRace ? "interface/outer/button_europe.ddj" : "interface/outer/button.ddj";
            // The button's state sprites come from the same template as its base sprite, so the
            // art stays consistent per race.
            RensarenUiFactory.ApplyButtonSpriteState(_confirmBtnImg?.GetComponent<Button>(), buttonTpl);
            RensarenUiFactory.ApplyButtonSpriteState(_backBtnImg?.GetComponent<Button>(), buttonTpl);

            // Europe lists Weapon above Protector; Chinese lists Protector above Weapon.
            if (isEuropeRace)
            {
                // Europe: the weapon row takes the upper slot (y 229/224) and the protector row
                // the lower (260/255).
                RensarenScreenScaler.SetRensarenRect(_weaponLabelRt, 32, 229, 50, 16);
                RensarenScreenScaler.SetRensarenRect(_weaponSliderRt, 88, 224, 140, 24);
                RensarenScreenScaler.SetRensarenRect(_protectorLabelRt, 32, 260, 50, 16);
                RensarenScreenScaler.SetRensarenRect(_protectorSliderRt, 88, 255, 140, 24);
            }
            else
            {
                // Chinese: the protector row takes the upper slot and the weapon row the lower.
                RensarenScreenScaler.SetRensarenRect(_protectorLabelRt, 32, 229, 50, 16);
                RensarenScreenScaler.SetRensarenRect(_protectorSliderRt, 88, 224, 140, 24);
                RensarenScreenScaler.SetRensarenRect(_weaponLabelRt, 32, 260, 50, 16);
                RensarenScreenScaler.SetRensarenRect(_weaponSliderRt, 88, 255, 140, 24);
            }

            // Rebuild Stage child characters
            if (_charStageGo != null)
            {
                // Deactivated first because Destroy is deferred to the end of the frame, so the
                // old model disappears at once.
                _charStageGo.SetActive(false);
                Destroy(_charStageGo);
            }

            // The race is in the name, so the stage is identifiable per entry.
            _charStageGo = new GameObject($"CharCreateStage_{race}");
            _charStageGo.transform.SetParent(_previewRigRoot.transform, false);

            // World-space position, not local, so the stage sits at (3, 0.5, 0) wherever the rig
            // root is.
            _charStageGo.transform.position = new Vector3(3f, 0.5f, 0f);
            // _stageYawDeg was reset to 0 above, so the character starts facing the camera.
            _charStageGo.transform.rotation = Quaternion.Euler(0f, _stageYawDeg, 0);
            _charStageGo.transform.localScale = Vector3.one;

            // A fresh assembler for each stage; the stage is empty until SetGender leads to
            // RefreshCharacterModel.
            _assembler = _charStageGo.AddComponent<RensarenCharacterAssembler>();
            _availWeapons = RensarenDatabase.Instance.GetCreateWeapons(_race);

            // Rebuilt from the race's weapon list. With no weapons the range collapses to 0..0,
            // and GetSelectedWeapon returns null.
            _weaponSlider.SetRange(0, Mathf.Max(0, _availWeapons.Count - 1), 0, false);

            // Set initial slider displays
            _heightSlider.SetValue(_heightIdx, false);
            // Shows the reset height and volume on the steppers; the model gets them through
            // ApplyCharacter.
            _volumeSlider.SetValue(_volumeIdx, false);

            // Loads the character list, clamps the figure, derives the armor options and builds
            // the first model.
            SetGender(RensarenGender.Male);
            // Sets the zoom icon to the body-view state after the reset.
            UpdateZoomVisuals();
            // Snaps the camera to the body view at the default look height and flags LateUpdate to
            // frame the new model.
            SnapCamera(true);
        }

        /// <summary>
        /// Creates the preview studio once (camera and two lights under this object), then on every
        /// call makes sure the RenderTexture matches the screen and that the rig and camera are
        /// active again after CleanupStage.
        /// </summary>
        private void EnsurePreviewRig()
        {
            // Only the first call builds the rig; later calls reuse it.
            if (_previewRigRoot == null)
            {
                _previewRigRoot = new GameObject("Step4_CharPreviewStudio");
                _previewRigRoot.transform.SetParent(transform, false);

                // Camera rendering only the preview layer into a transparent RenderTexture.
                var camGo = new GameObject("CharPreviewCamera");
                // The camera is a child of the rig root; Update places it in world space each
                // frame.
                camGo.transform.SetParent(_previewRigRoot.transform, false);
                _previewCam = camGo.AddComponent<Camera>();
                // Clears to fully transparent black, so only the character shows over the world
                // view through the RawImage.
                _previewCam.clearFlags = CameraClearFlags.SolidColor;
                _previewCam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // Renders layer 30 only, which holds the stage and also the canvas.
                _previewCam.cullingMask = 1 << PreviewLayer;
                // The tight clip range (0.35 to 120) suits a character a few tens of units away.
                // The face boom of 9.2 stays well above the near plane.
                _previewCam.nearClipPlane = 0.35f;
                _previewCam.farClipPlane = 120f;
                _previewCam.fieldOfView = 45f;
                _previewCam.allowHDR = false;
                // MSAA is allowed here, and the RenderTexture itself is made with 4 samples.
                _previewCam.allowMSAA = true;

                // URP per-camera data: post-processing and the colour and depth texture
                // requirements are turned off for this camera.
                var uacd = camGo.AddComponent<UnityEngine.Rendering.Universal.UniversalAdditionalCameraData>();
                uacd.renderPostProcessing = false;
                uacd.requiresColorOption = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;
                uacd.requiresDepthOption = UnityEngine.Rendering.Universal.CameraOverrideOption.Off;

                // Key and fill directional lights limited to the preview layer.
                var keyGo = new GameObject("PreviewKeyLight");
                // Key light from upper front-left; fill light from the other side with a cooler
                // colour at about half the intensity.
                keyGo.transform.SetParent(_previewRigRoot.transform, false);
                keyGo.transform.rotation = Quaternion.LookRotation(new Vector3(0.45f, -0.35f, 0.82f).normalized, Vector3.up);
                var keyLight = keyGo.AddComponent<Light>();
                keyLight.type = LightType.Directional;
                keyLight.color = new Color(1f, 0.97f, 0.92f, 1f);
                keyLight.intensity = 1.38f;
                // Both lights are limited to PreviewLayer and rendering layer 2.
                // SetLayerRecursively gives the character's renderers the same mask, so they
                // receive this light.
                keyLight.cullingMask = 1 << PreviewLayer;
                keyLight.renderingLayerMask = 2;
                // No shadows on either preview light.
                keyLight.shadows = LightShadows.None;

                var fillGo = new GameObject("PreviewFillLight");
                fillGo.transform.SetParent(_previewRigRoot.transform, false);
                fillGo.transform.rotation = Quaternion.LookRotation(new Vector3(-0.6f, -0.1f, 0.78f).normalized, Vector3.up);
                var fillLight = fillGo.AddComponent<Light>();
                fillLight.type = LightType.Directional;
                fillLight.color = new Color(0.82f, 0.88f, 1f, 1f);
                fillLight.intensity = 0.68f;
                fillLight.cullingMask = 1 << PreviewLayer;
                fillLight.renderingLayerMask = 2;
                // The fill light is shadowless too.
                fillLight.shadows = LightShadows.None;
            }

            // Creates or resizes the RenderTexture before the rig is shown.
            EnsurePreviewRenderTexture();
            // Re-activates a rig that CleanupStage deactivated.
            _previewRigRoot.SetActive(true);
            if (_previewCam != null)
                _previewCam.enabled = true;
        }

        // Keeps the preview RenderTexture at the current screen size (24-bit depth, MSAA 4).
        private void EnsurePreviewRenderTexture()
        {
            // Each side is at least 64 pixels, even on a tiny or zero-sized screen.
            int w = Mathf.Max(64, Screen.width);
            int h = Mathf.Max(64, Screen.height);
            // Same size means nothing to do. Update calls this every frame, so a resize such as
            // 1920x1080 to 1280x720 is picked up on the next frame.
            if (_previewRt != null && _previewRt.width == w && _previewRt.height == h)
                return;

            // The camera is detached before the old texture is released and destroyed.
            if (_previewRt != null)
            {
                if (_previewCam != null) _previewCam.targetTexture = null;
                _previewRt.Release();
                Destroy(_previewRt);
            }

            // ARGB32, so the texture keeps the transparent background alpha used for compositing.
            _previewRt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default);
            _previewRt.antiAliasing = 4;
            // Created at once so the camera and RawImage get a live texture.
            _previewRt.Create();

            // Both the camera and the RawImage are pointed at the new texture; either may still be
            // null on early calls.
            if (_previewCam != null)
                _previewCam.targetTexture = _previewRt;
            if (_previewRawImg != null)
                _previewRawImg.texture = _previewRt;
        }

        /// <summary>
        /// Moves a hierarchy onto a layer depth-first. Each Renderer also gets rendering layer mask
        /// 2 so the preview lights reach it. Skinned meshes update their bounds off-screen, so the
        /// bounds follow the animated pose that MeasurePreviewViewportYSpan reads.
        /// </summary>
        private static void SetLayerRecursively(GameObject go, int layer)
        {
            if (go == null) return;
            go.layer = layer;
            if (go.TryGetComponent<Renderer>(out var r))
            {
                r.renderingLayerMask = 2u; // matches the preview lights' renderingLayerMask
                if (r is SkinnedMeshRenderer sk)
                    sk.updateWhenOffscreen = true;
            }
            foreach (Transform child in go.transform)
                SetLayerRecursively(child.gameObject, layer);
        }

        private void SetGender(RensarenGender gender)
        {
            // The gender is stored before the character list is reloaded, because GetCreateChars
            // reads _gender.
            _gender = gender;

            // Swap gender icon sprite states ON/OFF (man_on.ddj / woman_on.ddj)
            bool isMale = (gender == RensarenGender.Male);
            // Exactly one gender icon shows its "on" sprite.
            if (_maleImg != null) _maleImg.sprite = isMale ? _manOn : _manOff;
            if (_femaleImg != null) _femaleImg.sprite = isMale ? _womanOff : _womanOn;

            // The buttons' state sprites follow the same on/off choice as the base images.
            RensarenUiFactory.ApplyButtonSpriteState(_maleBtn, isMale ? "interface/outer/man_on.ddj" : "interface/outer/man_off.ddj");
            RensarenUiFactory.ApplyButtonSpriteState(_femaleBtn, isMale ? "interface/outer/woman_off.ddj" : "interface/outer/woman_on.ddj");

            // The list depends on race and gender, so the figure stepper's meaning changes with
            // gender.
            _availChars = RensarenDatabase.Instance.GetCreateChars(_race, _gender);

            // Recalibrate character slider range & index for the gender's character list
            _figIdx = Mathf.Clamp(_figIdx, 0, Mathf.Max(0, _availChars.Count - 1));
            // The figure keeps its index when the new list is long enough. An empty list gives the
            // range 0..0.
            _figureSlider.SetRange(0, Mathf.Max(0, _availChars.Count - 1), _figIdx, false);

            // Re-derives armor options and rebuilds the model; this is also how EnterCreate gets
            // its first model.
            ApplyWeaponSelectionRules();
        }

        /// <summary>
        /// Derives the allowed armor tiers from race and weapon type and resets the protector
        /// stepper. It then plays the equip sound, shows the weapon text and rebuilds the model.
        /// Runs on weapon change and from SetGender.
        /// </summary>
        private void ApplyWeaponSelectionRules()
        {
            var weap = GetSelectedWeapon();
            // With no weapon the type is 0, so Europe falls to the default list {0, 1, 2}.
            int typ = weap != null ? weap.TypeId4 : 0;

            // Armor tiers: 0 = none, 1 = heavy, 2 = light, 3 = clothes / robe.
            if (_race == RensarenRace.Chinese)
            {
                // Chinese allows every tier and keeps the current slot, clamped into range.
                _allowedArmors = new int[] { 0, 1, 2, 3 };
                _armorSlotIdx = Mathf.Clamp(_armorSlotIdx, 0, _allowedArmors.Length - 1);
            }
            else
            {
                // Europe: the allowed tiers depend on the weapon type.
                switch (typ)
                {
                    case 7: case 8: case 9:    // one-hand sword, two-hand sword, dual axe
                        // The order here is {0, 2, 1}, so the last slot (the starting one below)
                        // is heavy. Example: one-hand sword gives slot 2, which is tier 1.
                        _allowedArmors = new int[] { 0, 2, 1 }; break;
                    case 10: case 11: case 14: // dark staff, two-hand staff, harp
                        // Caster and harp types get none or clothes/robe; starting on slot 1 gives
                        // tier 3.
                        _allowedArmors = new int[] { 0, 3 }; break;
                    case 12: case 13:          // crossbow, dagger
                        // Example: dagger (13) gives {0, 2}, so the slot starts at 1, which is
                        // light armor.
                        _allowedArmors = new int[] { 0, 2 }; break;
                    case 15:                   // one-hand staff
                        // One-hand staff allows none, light or robe, starting on robe (tier 3).
                        _allowedArmors = new int[] { 0, 2, 3 }; break;
                    default: _allowedArmors = new int[] { 0, 1, 2 }; break;
                }
                // Europe starts on the last listed tier.
                _armorSlotIdx = _allowedArmors.Length - 1;
            }
            // Redisplays the stepper at the new slot, since the slot was set here rather than by
            // the user.
            _protectorSlider.SetRange(0, Mathf.Max(0, _allowedArmors.Length - 1), _armorSlotIdx, false);
            // The stepper is disabled when only one tier is allowed.
            _protectorSlider.SetInteractable(_allowedArmors.Length > 1);

            if (weap != null)
            {
                // Only played when a weapon exists.
                RensarenAudioManager.Instance?.PlayWeaponEquipSfx(weap.TypeId4);
            }

            // Overwrites any character text written earlier by the figure callback.
            ShowWeaponExplanation(weap);
            // Rebuilds the full character so the new weapon, shield and armor are applied
            // together.
            RefreshCharacterModel();
        }

        /// <summary>
        /// Rebuilds the whole character from the current selections and moves it onto the preview
        /// layer. It does nothing before a stage exists or when no template is available.
        /// </summary>
        private void RefreshCharacterModel()
        {
            if (_assembler == null || _availChars == null || _availChars.Count == 0) return;

            // The figure index is clamped again, so a stale index cannot go out of range.
            var charDef = _availChars[Mathf.Clamp(_figIdx, 0, _availChars.Count - 1)];
            var weap = GetSelectedWeapon();

            int weapId = weap != null ? weap.id : 0;
            // Zero means no shield; only some weapon types get the race's starter shield.
            int shieldId = ResolveShieldId(weap);
            int armorId = GetSelectedArmorTier();

            // Template, race, gender, armor tier, weapon, shield, height and volume are all passed
            // in one call.
            _assembler.ApplyCharacter(charDef.id, _race, _gender, armorId, weapId, shieldId, _heightIdx, _volumeIdx);
            // Runs after dressing so every object now under the stage, including any added by the
            // assembler, is on PreviewLayer and lit by the preview lights.
            SetLayerRecursively(_charStageGo, PreviewLayer);

            // In face zoom the camera re-aims at the new head position with a dolly. Otherwise the
            // next LateUpdate snaps the body framing.
            if (_isFaceZoom) UpdateCameraTarget(false);
            else _snapVerticalFrameNext = true;
        }

        /// <summary>
        /// Lighter path used by the protector stepper: re-dresses armor and weapon, and replays the
        /// weapon or idle pose, without rebuilding the character.
        /// </summary>
        private void RefreshArmorAndWeapons()
        {
            if (_assembler == null) return;
            var weap = GetSelectedWeapon();

            int weapId = weap != null ? weap.id : 0;
            int shieldId = ResolveShieldId(weap);
            int armorId = GetSelectedArmorTier();

            _assembler.ApplyArmor(_race, _gender, armorId);
            _assembler.ApplyWeaponAndShield(_gender, weapId, shieldId, 0, 0);
            // The pose is chosen from the weapon id; 0 when no weapon is selected.
            _assembler.PlayWeaponOrPoseIdle(weapId);
            // Re-applied because the new armor and weapon objects must also be on the preview
            // layer.
            SetLayerRecursively(_charStageGo, PreviewLayer);
            // Unlike RefreshCharacterModel, face zoom is left as is here.
            if (!_isFaceZoom) _snapVerticalFrameNext = true;
        }

        /// <summary>
        /// Returns the race's starter shield id for weapon types 2, 3, 7, 10 and 15, and 0 for any
        /// other type, for a null weapon, or when the race has no starter shield.
        /// </summary>
        private int ResolveShieldId(RensarenItemDef weap)
        {
            if (weap == null) return 0;
            // Sword, blade, one-hand sword, dark staff and one-hand staff carry the starter shield.
            bool needsShield = weap.TypeId4 == 2 || weap.TypeId4 == 3 ||
                               weap.TypeId4 == 7 || weap.TypeId4 == 10 ||
                               weap.TypeId4 == 15;
            // A null starter shield falls back to 0 through ?? rather than throwing.
            return needsShield ? (RensarenDatabase.Instance.GetStarterShield(_race)?.id ?? 0) : 0;
        }

        /// <summary>
        /// Maps the protector slot to a tier. Example: Europe with a sword has {0, 2, 1} and slot
        /// 1, which gives tier 2 (light). An empty or null list gives 0.
        /// </summary>
        private int GetSelectedArmorTier()
        {
            if (_allowedArmors == null || _allowedArmors.Length == 0) return 0;
            // The slot is clamped, so a slot left over from a longer list cannot index past the
            // end.
            return _allowedArmors[Mathf.Clamp(_armorSlotIdx, 0, _allowedArmors.Length - 1)];
        }

        /// <summary>
        /// Returns the weapon at the clamped index, or null when the race has no creation weapons.
        /// </summary>
        private RensarenItemDef GetSelectedWeapon()
        {
            if (_availWeapons == null || _availWeapons.Count == 0) return null;
            return _availWeapons[Mathf.Clamp(_weaponIdx, 0, _availWeapons.Count - 1)];
        }

        /// <summary>
        /// Per-frame work while the screen is open: stage yaw from buttons or drag, world camera
        /// orbit, RenderTexture size, and preview camera placement with the zoom dolly.
        /// </summary>
        private void Update()
        {
            // Stops once CleanupStage has cleared the stage, even if the object is still active.
            if (!gameObject.activeInHierarchy || _charStageGo == null) return;

            // Caps the frame step at 0.033 s, so a 0.2 s hitch advances spin, orbit and dolly as
            // if only 0.033 s had passed.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);

            // Rotate buttons: angular velocity ramps up while held and coasts down after release.
            if (_rotLeftHeld)
                _yawVelocityDeg = Mathf.MoveTowards(_yawVelocityDeg, 125f, 480f * dt);
            else if (_rotRightHeld)
                _yawVelocityDeg = Mathf.MoveTowards(_yawVelocityDeg, -125f, 480f * dt);
            // Pointer drag over the stage area spins the character directly
            if (Pointer.current != null && !_wCreateModal.activeSelf)
            {
                // The pointer is read directly, so mouse and touch both work. Drag is disabled
                // while the confirm modal is open.
                bool pressed = Pointer.current.press.isPressed;
                bool pressedThisFrame = Pointer.current.press.wasPressedThisFrame;
                Vector2 mPos = Pointer.current.position.ReadValue();

                // A drag only starts on the frame the press begins, and only when the EventSystem
                // does not report UI under the pointer.
                if (pressedThisFrame)
                {
                    // Only initiate drag if not over a UI element
                    if (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject())
                    {
                        // With no EventSystem present, every press counts as a viewport drag.
                        _draggingViewport = true;
                        _lastDragPos = mPos;
                    }
                }
                // Releasing ends the drag even if it never started.
                if (!pressed) _draggingViewport = false;

                if (_draggingViewport)
                {
                    // 0.45 degrees per pixel, and the sign is inverted: a 100-pixel drag to the
                    // right lowers the yaw by 45 degrees.
                    _stageYawDeg -= (mPos.x - _lastDragPos.x) * 0.45f;
                    _lastDragPos = mPos;
                }
            }

            // Coast the yaw (button rotation only; the drag path above is direct).
            if (Mathf.Abs(_yawVelocityDeg) > 0.05f)
            {
                _stageYawDeg += _yawVelocityDeg * dt;
                // Coasting only starts after both buttons are released. 0.05^dt removes 95% of the
                // speed per second at any frame rate, so 125 deg/s falls to about 6.25 after one
                // second and stops below 0.05.
                if (!_rotLeftHeld && !_rotRightHeld)
                    _yawVelocityDeg *= Mathf.Pow(0.05f, dt);
            }
            // Written every frame, so drag and button yaw share one angle.
            _charStageGo.transform.rotation = Quaternion.Euler(0f, _stageYawDeg, 0f);

            // Slowly pan the world camera around the scene target.
            _panElapsed += dt;
            // The orbit parameter starts at 0.391, matching EnterCreate, and grows by 1/30 per
            // second of capped elapsed time.
            if (_flow.CameraCtrl != null)
            {
                _flow.CameraCtrl.SetImmediateRensarenTarget(_panTarget, 0.08f, 0.391f + (_panElapsed / 30f), 0f, 0.1f, 60f);
            }

            // Preview camera: advance the zoom dolly and place the camera
            EnsurePreviewRenderTexture();
            // The RenderTexture check above runs every frame, so a resized window updates before
            // the camera renders.
            if (_previewCam != null)
            {
                // A one-second dolly: t is elapsed seconds clamped to 0..1, eased with smoothstep.
                // For example t = 0.25 gives 0.15625 and t = 0.5 gives 0.5.
                if (_previewCamLerping)
                {
                    _previewCamLerpT += dt;
                    float t = Mathf.Clamp01(_previewCamLerpT);
                    float eased = t * t * (3.0f - 2.0f * t);
                    _curCamLook = Vector3.Lerp(_startCamLook, _dstCamLook, eased);
                    _curCamBoom = Mathf.Lerp(_startCamBoom, _dstCamBoom, eased);
                    // At t = 1 the dolly ends exactly at the target, and LateUpdate framing can
                    // resume.
                    if (t >= 1.0f) _previewCamLerping = false;
                }

                // The pitch follows the current zoom mode at once, while look and boom ease over
                // the dolly.
                float pitchRad = _isFaceZoom ? FacePreviewPitchRad : BodyPreviewPitchRad;
                Quaternion rot = RensarenSplineCamera.RensarenAnglesToQuaternion(pitchRad, 0f);

                // The eye is placed back from the look point along the rotation by the boom
                // distance, through the spline-camera helper.
                Vector3 eye = RensarenSplineCamera.ComputeRensarenEyePosition(_curCamLook, rot, _curCamBoom);
                _previewCam.transform.SetPositionAndRotation(eye, rot);
            }
        }

        /// <summary>
        /// Runs after Update has posed the camera and stage. It measures the character's on-screen
        /// vertical extent and shifts the body-view look height so the body fits between about 0.15
        /// and 0.97 of viewport height.
        /// </summary>
        private void LateUpdate()
        {
            if (!gameObject.activeInHierarchy || _charStageGo == null || _previewCam == null)
                return;

            // Face zoom and a running dolly control the look point themselves, so framing waits.
            if (_isFaceZoom || _previewCamLerping)
                return;

            // Full-body framing: measure the character's viewport-y span and shift the look
            // point vertically to keep it inside the frame. After a change the correction is
            // snapped in up to 4 passes; otherwise it is damped once per frame.
            int passes = _snapVerticalFrameNext ? 4 : 1;
            // Same per-frame cap as Update, used for the damped correction.
            float dt = Mathf.Min(Time.deltaTime, 0.033f);
            bool measuredAny = false;
            // Each pass re-measures after moving the camera, so a snap can converge within one
            // frame.
            for (int pass = 0; pass < passes; pass++)
            {
                // Nothing measurable (for example an empty stage) ends the passes early.
                if (!MeasurePreviewViewportYSpan(out float minVpY, out float maxVpY))
                    break;
                measuredAny = true;

                float yOffset = 0.0f;
                // Head above 0.972: look up by the overshoot, but only by as much as the feet can
                // drop before 0.032. Example: min 0.10 and max 1.02 give min(0.048, 0.068) =
                // 0.048.
                if (maxVpY > 0.972f)
                {
                    float safeHeadShift = (minVpY < 0.032f) ? 0.0f : (minVpY - 0.032f);
                    yOffset = Mathf.Min(maxVpY - 0.972f, safeHeadShift);
                }
                else if (minVpY < 0.152f && maxVpY < 0.966f)
                {
                    // Feet below 0.152 while the head has room: look down by the smaller of the
                    // foot gap and the head room. Example: min 0.10 and max 0.90 give −min(0.052,
                    // 0.066) = −0.052.
                    yOffset = -Mathf.Min(0.152f - minVpY, 0.966f - maxVpY);
                }
                else if (minVpY > 0.167f)
                {
                    // Feet higher than 0.167: look up by 65% of the gap above 0.152. Example: min
                    // 0.25 gives 0.098 × 0.65 ≈ 0.064.
                    yOffset = (minVpY - 0.152f) * 0.65f;
                }

                // Snapping uses a tighter dead band (0.002) than steady tracking (0.007), so small
                // jitter does not move the camera each frame.
                float deadBand = _snapVerticalFrameNext ? 0.002f : 0.007f;
                if (Mathf.Abs(yOffset) <= deadBand)
                    break;

                // Viewport offset is turned into world height at 26 units per full viewport.
                // Example: 0.048 gives +1.248 to the look height.
                float requestedLookY = _curCamLook.y + yOffset * 26f;
                // Keep the look point within a fixed vertical range.
                float clampedLookY = Mathf.Clamp(requestedLookY, 8.2f, 15.2f);
                // Snap writes the height directly. Otherwise it eases by 1 − e^(−10·dt), about 15%
                // of the way per 60 fps frame.
                if (_snapVerticalFrameNext)
                    _curCamLook.y = clampedLookY;
                else
                    _curCamLook.y = Mathf.Lerp(_curCamLook.y, clampedLookY, 1f - Mathf.Exp(-10f * dt));

                // The framed height is stored as the body-view target and the dolly destination,
                // so a later UpdateCameraTarget or dolly does not pull back to an old height.
                _autoFrameTargetY = _curCamLook.y;
                _dstCamLook.y = _curCamLook.y;
                // Re-places the camera so the next pass measures the new pose.
                ApplyBodyPreviewCameraTransform();
            }
            // The snap flag is kept when nothing could be measured, so the next frame tries again.
            if (_snapVerticalFrameNext && measuredAny)
                _snapVerticalFrameNext = false;
        }

        /// <summary>Re-applies the body-framing pose from the current look/boom state
        /// without advancing the dolly lerp.</summary>
        private void ApplyBodyPreviewCameraTransform()
        {
            // Does nothing before the rig exists.
            if (_previewCam == null) return;

            Quaternion rot = RensarenSplineCamera.RensarenAnglesToQuaternion(BodyPreviewPitchRad, 0f);
            Vector3 eye = RensarenSplineCamera.ComputeRensarenEyePosition(_curCamLook, rot, _curCamBoom);
            _previewCam.transform.SetPositionAndRotation(eye, rot);
        }

        /// <summary>Extremal viewport-y of the preview character: world AABB corners of enabled
        /// SkinnedMeshRenderer / MeshRenderer parts plus the "ai_end" / "ai_start" marker
        /// transforms.</summary>
        private bool MeasurePreviewViewportYSpan(out float minVpY, out float maxVpY)
        {
            // Starting at the extreme float values, the min and max update on the first point.
            minVpY = float.MaxValue;
            maxVpY = float.MinValue;
            bool any = false;
            // Only active objects are searched.
            var renderers = _charStageGo.GetComponentsInChildren<Renderer>(false);
            foreach (var r in renderers)
            {
                // Disabled renderers and renderer types other than mesh and skinned mesh are
                // skipped.
                if (r == null || !r.enabled) continue;
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;

                Bounds b = r.bounds;
                // Skips boxes with near-zero size or any side over 40 units, so a stray huge or
                // empty bound does not skew the frame.
                if (b.size.sqrMagnitude < 0.0001f || b.size.y > 40f || b.size.x > 40f || b.size.z > 40f)
                    continue; // degenerate or oversized bounds

                Vector3 lo = b.min;
                Vector3 hi = b.max;
                // All 8 corners of the world box are projected, so the measurement is a
                // conservative on-screen extent.
                for (int xi = 0; xi < 2; xi++)
                    for (int yi = 0; yi < 2; yi++)
                        for (int zi = 0; zi < 2; zi++)
                        {
                            Vector3 world = new Vector3(xi == 0 ? lo.x : hi.x, yi == 0 ? lo.y : hi.y, zi == 0 ? lo.z : hi.z);
                            Vector3 vp = _previewCam.WorldToViewportPoint(world);
                            // Points behind the camera or within 0.1 units in front of it are
                            // ignored, because their viewport y is not meaningful.
                            if (vp.z <= 0.1f) continue;
                            if (vp.y < minVpY) minVpY = vp.y;
                            if (vp.y > maxVpY) maxVpY = vp.y;
                            any = true;
                        }
            }

            // Marker transforms named "ai_end" / "ai_start" also count toward the extremes.
            var transforms = _charStageGo.GetComponentsInChildren<Transform>(false);
            // Name matching ignores case, so "AI_END" also counts.
            foreach (var t in transforms)
            {
                if (t == null) continue;
                string nm = t.name;
                if (!string.Equals(nm, "ai_end", System.StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(nm, "ai_start", System.StringComparison.OrdinalIgnoreCase))
                    continue;
                Vector3 vpA = _previewCam.WorldToViewportPoint(t.position);
                // Markers use the same in-front test as the box corners.
                if (vpA.z <= 0.1f) continue;
                if (vpA.y < minVpY) minVpY = vpA.y;
                if (vpA.y > maxVpY) maxVpY = vpA.y;
                any = true;
            }

            // False when nothing projected, or when every point shares one y, so LateUpdate never
            // divides the frame by an empty span.
            return any && minVpY < maxVpY;
        }

        /// <summary>
        /// Flips between body and face view and starts a one-second dolly to the new target.
        /// </summary>
        private void OnToggleZoom()
        {
            _isFaceZoom = !_isFaceZoom;
            UpdateZoomVisuals();
            // Not immediate, so the move eases from the current pose.
            UpdateCameraTarget(false);
        }

        /// <summary>
        /// Keeps the zoom button's art in step with _isFaceZoom.
        /// </summary>
        private void UpdateZoomVisuals()
        {
            if (_zoomImg != null)
            {
                // Show zoom-in when showing the full body; zoom-out while the face close-up is active.
                _zoomImg.sprite = _isFaceZoom ? (_zoomOutSp ?? _zoomInSp) : _zoomInSp;
            }
            // The state sprites use the same icon choice as the base image.
            RensarenUiFactory.ApplyButtonSpriteState(_zoomBtn, _isFaceZoom ? "interface/outer/zoomout.ddj" : "interface/outer/zoomin.ddj");
        }

        /// <summary>
        /// Alias for UpdateCameraTarget; called from EnterCreate with immediate set to true.
        /// </summary>
        private void SnapCamera(bool immediate) => UpdateCameraTarget(immediate);

        /// <summary>
        /// Computes the look point and boom for the current mode, then jumps there (immediate) or
        /// starts a dolly from the current pose.
        /// </summary>
        private void UpdateCameraTarget(bool immediate)
        {
            // The height-step scale feeds the head estimate used when no head position is
            // available.
            float heightScale = RensarenDatabase.Instance.GetHeightScale(_heightIdx);

            // Head bone world position, used only for the face zoom
            Vector3? headWorld = _isFaceZoom ? _assembler?.GetHeadWorldPosition() : null;

            // A found head gives its y minus 0.15. Otherwise the estimate is 15.8 (male) or 14.8
            // (female) times the height scale plus 0.5; a scale of 1 gives 16.3 for a male.
            float headY = headWorld.HasValue
                ? headWorld.Value.y - 0.15f
                : ((_gender == RensarenGender.Male ? 15.8f : 14.8f) * heightScale + 0.5f);

            // The head's x minus 0.35, or 2.65 when no head position is available.
            float headX = headWorld.HasValue ? (headWorld.Value.x - 0.35f) : 2.65f;

            // Face close-up looks at the head with a short boom; the body view uses the
            // auto-framed look height.
            Vector3 targetLook = _isFaceZoom ? new Vector3(headX, headY, 0)
                : new Vector3(0.45f, _autoFrameTargetY, 0f);

            // The face view moves in to a boom of 9.2 from the body view's 34.
            float targetBoom = _isFaceZoom
                ? 9.2f
                : BodyPreviewBoom;

            // Face zoom uses a slightly steeper pitch.
            float pitch = _isFaceZoom ? FacePreviewPitchRad : BodyPreviewPitchRad;

            // The immediate path sets current and target together and stops any running dolly.
            if (immediate)
            {
                // Body view on entry: the look height is reset to 10.35 and LateUpdate is flagged
                // to snap-frame, so a height left from the previous visit is not kept.
                if (!_isFaceZoom)
                {
                    // On entry start from the default look height and let LateUpdate snap the frame.
                    _autoFrameTargetY = 10.35f;
                    targetLook.y = _autoFrameTargetY;
                    _snapVerticalFrameNext = true;
                }

                // Current and destination are made equal, so no motion follows.
                _curCamLook = targetLook;
                _dstCamLook = targetLook;
                _curCamBoom = targetBoom;
                _dstCamBoom = targetBoom;

                // The camera is placed now so the first rendered frame already shows the new pose.
                _previewCamLerping = false;
                if (_previewCam != null)
                {
                    Quaternion rotation = RensarenSplineCamera.RensarenAnglesToQuaternion(pitch, 0f);

                    Vector3 eye = RensarenSplineCamera.ComputeRensarenEyePosition(_curCamLook, rotation, _curCamBoom);
                    _previewCam.transform.SetPositionAndRotation(eye, rotation);
                }
            }
            else
            {
                // The dolly starts from wherever the camera is, so toggling mid-dolly continues
                // smoothly from that point.
                _startCamLook = _curCamLook;
                _startCamBoom = _curCamBoom;
                _dstCamLook = targetLook;
                _dstCamBoom = targetBoom;
                _previewCamLerpT = 0f;
                _previewCamLerping = true;
            }
        }

        /// <summary>
        /// Validates the trimmed name: 2 to 12 characters, only letters, digits or '_', and not
        /// already in the local profile store. Returns the trimmed name and an error message, or
        /// null on success.
        /// </summary>
        private bool ValidateName(out string cleanName, out string errMsg)
        {
            // A null text becomes empty, which then fails the length check.
            cleanName = (_nameInput.text ?? "").Trim();
            // Leading and trailing spaces are trimmed first, so "  ab  " passes as "ab".
            if (cleanName.Length < 2 || cleanName.Length > 12)
            {
                errMsg = "Tên nhân vật phải dài từ 2 đến 12 ký tự.";
                return false;
            }

            // char.IsLetterOrDigit accepts Unicode letters, so accented letters pass; spaces
            // inside the name fail.
            foreach (char c in cleanName)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    errMsg = "Tên chỉ được chứa chữ cái, chữ số và dấu '_'.";
                    return false;
                }
            }

            // Check for a duplicate in the local profile store
            if (RensarenSaveProfileStore.CharacterNameExists(cleanName))
            {
                // The duplicate check only covers the local store; the server can still reject the
                // name during an online creation.
                errMsg = "Tên nhân vật này đã được sử dụng.";
                return false;
            }

            // Success leaves errMsg null.
            errMsg = null;
            return true;
        }

        /// <summary>
        /// Reports the validation result in a message box and changes nothing.
        /// </summary>
        private void OnCheckOverlap()
        {
            if (ValidateName(out string clean, out string err))
                RensarenMessageBox.Instance.ShowAlert("Kiểm tra tên", "Tên '" + clean + "' có thể sử dụng!");
            else
                RensarenMessageBox.Instance.ShowAlert("Kiểm tra tên", err);
        }

        /// <summary>
        /// Validates before showing the modal, so the modal only ever displays a name that passed
        /// the checks.
        /// </summary>
        private void OnConfirmCreateClicked()
        {
            if (!ValidateName(out string clean, out string err))
            {
                RensarenMessageBox.Instance.ShowAlert("Tên không hợp lệ", err);
                return;
            }

            // Shows the trimmed name, not the raw input.
            _wCreateNameText.text = clean;
            _wCreateModal.SetActive(true);
            RensarenAudioManager.Instance?.PlayUiOpen();
        }

        /// <summary>
        /// Builds a saved character from the current selections and creates it. When signed in
        /// online, the server must accept it first; otherwise it is stored locally. On success the
        /// stage is torn down and the flow returns to character select.
        /// </summary>
        private void OnExecuteCreateCharacter()
        {
            // Validation runs again at the moment of creation.
            if (!ValidateName(out string cleanName, out string err))
            {
                _wCreateModal.SetActive(false); // Modal dismissed so the error box is not covered
                RensarenMessageBox.Instance.ShowAlert("Tên không hợp lệ", err);
                return;
            }

            // Reloads the templates if the list is empty, and aborts with an alert if it is still
            // empty.
            if (_availChars == null || _availChars.Count == 0)
            {
                _availChars = RensarenDatabase.Instance.GetCreateChars(_race, _gender);
                if (_availChars == null || _availChars.Count == 0)
                {
                    _wCreateModal.SetActive(false); // Dismiss modal so the error box is visible
                    RensarenMessageBox.Instance.ShowAlert("Lỗi tạo nhân vật", "Không tìm thấy dữ liệu mẫu nhân vật.");
                    return;
                }
            }

            // Same clamped lookup as the preview, so the saved template matches the one shown.
            var charDef = _availChars[Mathf.Clamp(_figIdx, 0, _availChars.Count - 1)];
            var weap = GetSelectedWeapon();

            // bodyIndex stores the figure index and armorIndex stores the armor tier, not the
            // protector slot. Silk is copied from the online client only when signed in. cityId is
            // 20 for Europe and 1 for every other race.
            var saved = new RensarenSavedCharacter
            {
                characterName = cleanName,
                serverName = RensarenSaveProfileStore.Store.selectedServer,
                race = (int)_race,
                gender = (int)_gender,
                charRefId = charDef.id,
                bodyIndex = _figIdx,
                heightIndex = _heightIdx,
                volumeIndex = _volumeIdx,
                armorIndex = GetSelectedArmorTier(),
                weaponId = weap != null ? weap.id : 0,
                shieldId = ResolveShieldId(weap),
                cityId = (_race == RensarenRace.Europe) ? 20 : 1,
                level = 1,
                strPoints = 20,
                intPoints = 20,
                statPoints = 0,
                hp = 200f,
                maxHp = 200f,
                mp = 200f,
                maxMp = 200f,
                exp = 0,
                maxExp = RensarenWorldDatabase.Instance.GetExpForLevel(1),
                sp = 0,
                gold = 0,
                silkBalance = (RensarenOnlineClient.Instance != null && RensarenOnlineClient.Instance.IsAuthenticated)
                    ? RensarenOnlineClient.Instance.SilkBalance : 0
            };

            // When online, the server creates the character; it is saved locally only after
            // the server accepts it.
            if (RensarenOnlineClient.Instance != null && RensarenOnlineClient.Instance.IsAuthenticated)
            {
                // The world data is prepared before the sync; the callback decides whether the
                // character is kept.
                RensarenWorldDatabase.Instance?.EnsureCharacterWorldInitialized(saved);
                RensarenOnlineClient.Instance.SyncCharacterImmediate(saved, (ok, msg) =>
                {
                    // On rejection the modal stays open, and the server's message is shown, or a
                    // default when it is empty.
                    if (!ok)
                    {
                        // Rejected by the server: do not save locally.
                        RensarenMessageBox.Instance?.ShowAlert(
                            "Tạo nhân vật",
                            !string.IsNullOrEmpty(msg) ? msg : "Tên nhân vật đã có người sử dụng trên máy chủ Thiên Bình!");
                        return;
                    }
                    // Stored locally only after the server accepts.
                    RensarenSaveProfileStore.AddCharacter(saved);
                    if (_wCreateModal != null) _wCreateModal.SetActive(false);
                    RensarenAudioManager.Instance?.PlayBiff();
                    // Tear down the 3D creation stage before the scene switch.
                    CleanupStage();
                    // The stage is cleaned up before leaving, so the world camera gets its preview
                    // layer back.
                    _flow.GoToCharSelect(enterWorld: false);
                });
                return;
            }

            // Offline path: stores directly, with no server check.
            RensarenSaveProfileStore.AddCharacter(saved);
            if (_wCreateModal != null) _wCreateModal.SetActive(false);
            RensarenAudioManager.Instance?.PlayBiff();
            CleanupStage();
            _flow.GoToCharSelect(enterWorld: false);
        }

        /// <summary>
        /// Back discards every selection and returns to character select without saving.
        /// </summary>
        private void OnCancelCreateClicked()
        {
            CleanupStage();
            _flow.GoToCharSelect(enterWorld: false);
        }

        /// <summary>
        /// Tears down the preview for leaving this screen: destroys the stage, disables the camera,
        /// hides the rig and restores bit 30 in the world camera's mask. The rig and RenderTexture
        /// are kept for the next EnterCreate. Clearing the stage also stops Update and LateUpdate.
        /// </summary>
        public void CleanupStage()
        {
            if (_charStageGo != null)
            {
                Destroy(_charStageGo);
                _charStageGo = null;
            }
            if (_previewCam != null)
                _previewCam.enabled = false;
            if (_previewRigRoot != null)
                _previewRigRoot.SetActive(false);
            var stepCam = _flow?.CameraCtrl?.UnityCamera;
            if (stepCam != null)
                stepCam.cullingMask |= 1 << PreviewLayer; // restore the world camera's preview layer
            _assembler = null;
        }

        /// <summary>
        /// Frees the RenderTexture, which is not released on leaving the screen; the camera is
        /// detached first.
        /// </summary>
        private void OnDestroy()
        {
            if (_previewRt != null)
            {
                if (_previewCam != null) _previewCam.targetTexture = null;
                _previewRt.Release();
                Destroy(_previewRt);
                _previewRt = null;
            }
        }

        /// <summary>
        /// Shows the selected template's title and description. The key is built from the code by
        /// prefix replacement; for example "CHAR_EU_MAN_X" becomes "UIO_NEWCHAR_EU_MAN_X".
        /// </summary>
        private void ShowCharacterExplanation()
        {
            // An empty list leaves the previous text in place.
            if (_availChars.Count == 0) return;
            var charDef = _availChars[Mathf.Clamp(_figIdx, 0, _availChars.Count - 1)];
            RensarenDatabase db = RensarenDatabase.Instance;
            string raw = charDef.code ?? "";

            // Map the character code to its UIO_NEWCHAR_* text key.
            string key = raw.Replace("CHAR_CH_MAN_", "UIO_NEWCHAR_MAN_")
                            .Replace("CHAR_CH_WOMAN_", "UIO_NEWCHAR_FEMALE_")
                            .Replace("CHAR_EU_MAN_", "UIO_NEWCHAR_EU_MAN_")
                            .Replace("CHAR_EU_WOMAN_", "UIO_NEWCHAR_EU_FEMALE_")
                            .Replace("NECROMENCER", "NECROMANCER");
            // Codes ending in "W_WITCH" are not covered by the prefix rules above, so they map to
            // a fixed key.
            if (key.EndsWith("W_WITCH")) key = "UIO_NEWCHAR_EU_FEMALE_WITCH"; // CHAR_EU_W_WITCH

            // The title falls back to the raw code and the body to empty text, so a missing key
            // still shows something.
            string explainTitle = db.GetText(key, raw);
            string explainBody = db.GetText(key + "_EXPLANATION", "");
            SetExplain(explainTitle, explainBody);
        }

        /// <summary>
        /// Picks title and body keys by weapon type. Unknown types use the generic weapon keys, and
        /// the title falls back to the weapon's code.
        /// </summary>
        private void ShowWeaponExplanation(RensarenItemDef weap)
        {
            // A null weapon leaves the current text.
            if (weap == null) return;
            RensarenDatabase db = RensarenDatabase.Instance;

            (string titleKey, string bodyKey) = weap.TypeId4 switch
            {
                2  => ("UIO_NEWCHAR_STT_SWORD", "UIO_NEWCHAR_EXPLANATION_SWORD"),
                3  => ("UIO_NEWCHAR_STT_BLADE", "UIO_NEWCHAR_EXPLANATION_BLADE"),
                4  => ("UIO_NEWCHAR_STT_SPEAR", "UIO_NEWCHAR_EXPLANATION_SPEAR"),
                5  => ("UIO_NEWCHAR_STT_TBLADE", "UIO_NEWCHAR_EXPLANATION_TBLADE"),
                6  => ("UIO_NEWCHAR_STT_BOW", "UIO_NEWCHAR_EXPLANATION_BOW"),
                7  => ("UIO_NEWCHAR_STT_EU_ONEHANDSWORD", "UIO_NEWCHAR_EXPLANATION_ONEHANDSWORD"),
                8  => ("UIO_NEWCHAR_STT_EU_TWOHANDSWORD", "UIO_NEWCHAR_EXPLANATION_TWOHANDSWORD"),
                9  => ("UIO_NEWCHAR_STT_EU_DUELAXE", "UIO_NEWCHAR_EXPLANATION_DUELAXE"),
                10 => ("UIO_NEWCHAR_STT_EU_DARKSTAFF", "UIO_NEWCHAR_EXPLANATION_DARKSTAFF"),
                11 => ("UIO_NEWCHAR_STT_EU_TWOHANDSTAFF", "UIO_NEWCHAR_EXPLANATION_TWOHANDSTAFF"),
                12 => ("UIO_NEWCHAR_STT_EU_CROSSBOW", "UIO_NEWCHAR_EXPLANATION_CROSSBOW"),
                13 => ("UIO_NEWCHAR_STT_EU_DAGGER", "UIO_NEWCHAR_EXPLANATION_DAGGER"),
                14 => ("UIO_NEWCHAR_STT_EU_HARP", "UIO_NEWCHAR_EXPLANATION_HARP"),
                15 => ("UIO_NEWCHAR_STT_EU_ONEHANDSTAFF", "UIO_NEWCHAR_EXPLANATION_ONEHANDSTAFF"),
                _  => ("UIO_NEWCHAR_STT_WEAPON", "UIO_NEWCHAR_EXPLANATION_ARMY_SELECT"),
            };

            SetExplain(db.GetText(titleKey, weap.code), db.GetText(bodyKey, ""));
        }

        /// <summary>
        /// Shows text for an armor tier. Tier 0 uses fixed text; otherwise keys depend on race, and
        /// any tier other than 1 or 2 maps to robe (Europe) or clothes (Chinese).
        /// </summary>
        private void ShowArmorExplanation(int tier)
        {
            RensarenDatabase db = RensarenDatabase.Instance;
            if (tier == 0)
            {
                SetExplain("Mặc định", "Trang phục vải cơ bản khởi đầu không có giáp bảo vệ.");
                return;
            }
            (string titleKey, string bodyKey) = _race == RensarenRace.Europe
                ? tier switch
                {
                    1 => ("UIO_NEWCHAR_STT_EU_HEAVY_ARMOR", "UIO_NEWCHAR_EXPLANATION_EU_HEAVY_ARMOR"),
                    2 => ("UIO_NEWCHAR_STT_EU_LIGHT_ARMOR", "UIO_NEWCHAR_EXPLANATION_EU_LIGHT_ARMOR"),
                    _ => ("UIO_NEWCHAR_STT_EU_ROBE", "UIO_NEWCHAR_EXPLANATION_EU_ROBE"),
                }
                : tier switch
                {
                    1 => ("UIO_NEWCHAR_STT_HEAVY_ARMOR", "UIO_NEWCHAR_EXPLANATION_HEAVY_ARMOR"),
                    2 => ("UIO_NEWCHAR_STT_LIGHT_ARMOR", "UIO_NEWCHAR_EXPLANATION_LIGHT_ARMOR"),
                    _ => ("UIO_NEWCHAR_STT_CLOTHES", "UIO_NEWCHAR_EXPLANATION_CLOTHES"),
                };
            // A missing title key falls back to a fixed title, and a missing body to empty.
            SetExplain(db.GetText(titleKey, "Giáp"), db.GetText(bodyKey, ""));
        }

        /// <summary>
        /// Null title or body becomes empty; the texts may not exist before BuildUi.
        /// </summary>
        private void SetExplain(string title, string body)
        {
            if (_explainTitle != null) _explainTitle.text = title ?? "";
            if (_explainBody != null) _explainBody.text = body ?? "";
        }

        /// <summary>
        /// Calls setHeld(true) on pointer down, and setHeld(false) on pointer up or when the
        /// pointer leaves the button. So sliding off a held rotate button stops the ramp, and the
        /// stage coasts. An existing EventTrigger is reused.
        /// </summary>
        private static void BindHoldEvents(GameObject target, Action<bool> setHeld)
        {
            var trig = target.GetComponent<EventTrigger>();
            if (trig == null) trig = target.AddComponent<EventTrigger>();
            AddTrig(trig, EventTriggerType.PointerDown,   () => setHeld(true) );
            AddTrig(trig, EventTriggerType.PointerUp,     () => setHeld(false));
            AddTrig(trig, EventTriggerType.PointerExit,   () => setHeld(false));
        }

        /// <summary>
        /// Adds one entry per call; the event data is ignored and cb is invoked.
        /// </summary>
        private static void AddTrig(EventTrigger trig, EventTriggerType type, Action cb)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(_ => cb());
            trig.triggers.Add(entry);
        }

        /// <summary>
        /// Builds a black underlay first and then the art bar over it, both stretched full width
        /// and pinned to the top or bottom edge. For a 172 bar the art rect is 177 tall and offset
        /// 5 past the edge, and the 20-unit underlay reaches 8 past it.
        /// </summary>
        private static Image CreateEdgeBar(RectTransform parent, string name, bool top, float height, Sprite sp)
        {
            // A black 20px underlay extends 8px past the screen edge, and the art bar extends 5px
            // past it, so nothing behind leaks through at the screen edge after rounding.
            var bgGo = new GameObject(name + "_EdgeSeal");
            bgGo.transform.SetParent(parent, false);
            var bgRt = bgGo.AddComponent<RectTransform>();
            bgRt.anchorMin = top ? new Vector2(0, 1) : new Vector2(0, 0);
            bgRt.anchorMax = top ? new Vector2(1, 1) : new Vector2(1, 0);
            bgRt.pivot = new Vector2(0.5f, top ? 1f : 0f);
            bgRt.sizeDelta = new Vector2(0, 20f);
            // 8 of the underlay's 20 units lie past the edge and 12 lie inside, under the bar.
            bgRt.anchoredPosition = top ? new Vector2(0, 8f) : new Vector2(0, -8f);
            var bgImg = bgGo.AddComponent<Image>();
            bgImg.color = Color.black;
            bgImg.raycastTarget = false;

            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = top ? new Vector2(0, 1) : new Vector2(0, 0);
            rt.anchorMax = top ? new Vector2(1, 1) : new Vector2(1, 0);
            rt.pivot = new Vector2(0.5f, top ? 1f : 0f);
            // 5 extra units of height make up for the 5-unit offset past the edge, so 172 units
            // show on screen.
            rt.sizeDelta = new Vector2(0, height + 5f);
            rt.anchoredPosition = top ? new Vector2(0, 5f) : new Vector2(0, -5f);

            var img = go.AddComponent<Image>();
            // A missing sprite leaves a plain black bar.
            if (sp != null) img.sprite = sp;
            else img.color = Color.black;
            return img;
        }
    }
}

/*
 * Builds the whole mobile HUD at runtime out of plain UGUI objects. It places a stretched
 * MobileHudLayer under _hudRoot and fills it with an EXP bar, a telemetry row, a virtual joystick,
 * twelve quick slots, four weapon slots, several action buttons, a PK mode popup and the Nasrun
 * orb. The images, texts and handlers that other code will update are kept in fields and in the
 * tuple lists _quickBtns and _weaponQuickSlots, with each entry's list position matching its slot
 * index. Each slot handler gets this object and its index, so the handler and the HUD can call
 * back into each other. The top-right tool buttons are parented to _hudRoot itself, outside the
 * mobile layer, and the method ends by building the main menu panel.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Networking;
using UnityEngine.InputSystem;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine.SceneManagement;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Needs _hudRoot to exist before it is called. It fills the quick-slot and weapon lists
        /// only after clearing them, so a repeated call leaves one set of entries in the lists. It
        /// does not remove an older MobileHudLayer; it only repoints _mobileHudGo at the new one.
        /// </summary>
        private void BuildMobileHudFromImage4()
        {
            // Mobile HUD layer
            var canvasGo = new GameObject("MobileHudLayer");
            // worldPositionStays is false, so the new object keeps its local values and is not
            // moved to hold its world pose; every SetParent call in this method follows the same
            // rule.
            canvasGo.transform.SetParent(_hudRoot.transform, false);

            var canvasRt = canvasGo.AddComponent<RectTransform>();
            StretchFull(canvasRt); 

            // Everything parented to canvasRt below lives under this root. The top-right tool
            // buttons in step 9 go straight under _hudRoot, so anything that acts on _mobileHudGo
            // does not reach them.
            _mobileHudGo = canvasGo;
            // One soft circle sprite is fetched once and reused as the fallback for every mobile
            // sprite that fails to load, and as the base for the glow rings.
            Sprite circleSp = GetSoftCircleSprite();

            // 1. Bottom EXP bar
            var tb = MakeBox(canvasRt, "BottomExpFrame", Vector2.zero, new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 5f),
                                 new Color(0.025f, 0.042f, 0.032f, 0.96f), 0f, true);
            
            // Thanh phát sáng nhẹ ở viền trên và bóng đổ dưới của thanh EXP dưới đen
            var topBarGlint = MakeBox(tb, "TopSteelLine", new Vector2(0, 1f), new Vector2(1f, 1f), Vector2.zero, new Vector2(0f, 0.7f), 
                                      new Color(0.42f, 0.56f, 0.46f, 0.68f), 1f, true);
            // Both glint lines are only 0.7 units tall and purely decorative, so raycasts are
            // turned off and taps pass through to whatever lies beneath.
            topBarGlint.GetComponent<Image>().raycastTarget = false;
            var bottomBarGlint = MakeBox(tb, "BotSteelLine", new Vector2(0, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, 0.7f), 
                                         new Color(0.08f, 0.12f, 0.09f, 0.92f), 0f, true);
            bottomBarGlint.GetComponent<Image>().raycastTarget = false;

            var bottomFillGo = new GameObject("ExpFill");
            bottomFillGo.transform.SetParent(tb, false);
            var bottomFillRt = bottomFillGo.AddComponent<RectTransform>();
            bottomFillRt.anchorMin = Vector2.zero;
            bottomFillRt.anchorMax = Vector2.one;
            // The fill sits 1 unit in from each side and 0.8 in from top and bottom. Inside the
            // 5-unit frame that leaves a 3.4-unit band, so the frame colour shows as a thin
            // border.
            bottomFillRt.offsetMin = new Vector2(1f, 0.8f);
            bottomFillRt.offsetMax = new Vector2(-1f, -0.8f);
            _bottomExpFill = bottomFillGo.AddComponent<Image>();
            // The Filled image type needs a sprite to cut; the three-stop gradient gives that
            // sprite, and color stays white so the gradient shows untinted.
            _bottomExpFill.sprite = MakeCrispBarGradientSprite(new Color32(126, 255, 148, 255), new Color32(36, 214, 78, 255), new Color32(16, 134, 44, 255));
            // With a horizontal fill from the left, fillAmount is the shown fraction of the bar.
            // For example, 0.37 shows the left 37 percent.
            _bottomExpFill.type = Image.Type.Filled;
            _bottomExpFill.fillMethod = Image.FillMethod.Horizontal;
            _bottomExpFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            _bottomExpFill.color = Color.white;
            _bottomExpFill.raycastTarget = false;

            _bottomSpExpFill = null;

            // Nine ticks at 0.1, 0.2 … 0.9 of the width split the bar into ten equal parts. They
            // are added after the fill, so they draw on top of it.
            for (int i = 1; i <= 9; i++)
            {
                float xPos = i * 0.1f;
                var dividerDark = new GameObject($"ExpTickD_{i}").AddComponent<RectTransform>();
                dividerDark.SetParent(tb, false);
                dividerDark.anchorMin = new Vector2(xPos, 0f);
                dividerDark.anchorMax = new Vector2(xPos, 1f);
                dividerDark.pivot = new Vector2(0.5f, 0.5f);
                // The dark tick is 1 wide and centred 0.5 left of its anchor, so it covers x from
                // -1 to 0. The light tick below it is 0.8 wide at +0.5, so it covers 0.1 to 0.9.
                // Together they form a shadow-and-highlight groove. A sizeDelta y of -1.2 makes
                // both ticks 1.2 shorter than the frame, 0.6 at each end.
                dividerDark.anchoredPosition = new Vector2(-0.5f, 0f);
                dividerDark.sizeDelta = new Vector2(1f, -1.2f);
                var dImg = dividerDark.gameObject.AddComponent<Image>();
                dImg.color = new Color(0.02f, 0.04f, 0.03f, 0.95f);
                dImg.raycastTarget = false;

                var dividerLight = new GameObject($"ExpTickH_{i}").AddComponent<RectTransform>();
                dividerLight.SetParent(tb, false);
                dividerLight.anchorMin = new Vector2(xPos, 0f);
                dividerLight.anchorMax = new Vector2(xPos, 1f);
                dividerLight.pivot = new Vector2(0.5f, 0.5f);
                dividerLight.anchoredPosition = new Vector2(0.5f, 0f);
                dividerLight.sizeDelta = new Vector2(0.8f, -1.2f);
                var hImg = dividerLight.gameObject.AddComponent<Image>();
                hImg.color = new Color(0.76f, 0.94f, 0.8f, 0.44f);
                hImg.raycastTarget = false;
            }

            // Runs before _telExpIcons, _telPingIcons, _telFpsIcons and _telClockIcons are indexed
            // in the cell calls below.
            EnsureTelemetryDynamicIcons();

            // Hàng thông số telemetry nằm dưới EXP, tách khỏi bảng chữ nhật.
            var telRow = new GameObject("BottomLeftTelemetryRow");
            telRow.transform.SetParent(canvasRt, false);
            var telRowRt = telRow.AddComponent<RectTransform>();
            telRowRt.anchorMin = Vector2.zero;
            telRowRt.anchorMax = Vector2.zero;
            telRowRt.pivot = Vector2.zero;
            // Pinned by its own bottom-left corner 8 units in from the layer's bottom-left. Its
            // lower edge is therefore 3 units above the top of the 5-unit EXP frame.
            telRowRt.anchoredPosition = new Vector2(8f, 8f);
            // The row is a fixed 450 units wide: the five cells take 18 + txtW each (74 + 44 + 48 +
            // 58 + 84 + 5 × 18 = 398), plus 4 × 10 spacing and 12 padding.
            telRowRt.sizeDelta = new Vector2(450f, 20f);
            telRow.AddComponent<Image>().color = new Color(0.03f, 0.04f, 0.055f, 0.44f);
            telRow.GetComponent<Image>().raycastTarget = false;
            // All child-control and force-expand flags are off, so the layout only positions the
            // cells in a row. Each cell keeps the width it was created with, which is what the
            // fixed 450-unit row width relies on.
            var telLay = telRow.AddComponent<HorizontalLayoutGroup>();
            telLay.padding = new RectOffset(6, 6, 1, 1);
            telLay.spacing = 10f;
            telLay.childAlignment = TextAnchor.MiddleLeft;
            telLay.childControlWidth = false;
            telLay.childControlHeight = false;
            telLay.childForceExpandWidth = false;
            telLay.childForceExpandHeight = false;

            // Cells are laid out left to right in call order: EXP, ping, FPS, clock, weather. Each
            // call hands back the icon and text through out fields that other code updates later;
            // the EXP cell's text goes to _bottomExpStatusText.
            CreateTelemetryCell(telRowRt, "TelExp", 74f, _telExpIcons[0], new Color(1f, 0.96f, 0.68f, 1f), out _hudTelExpIcon, out _bottomExpStatusText);
            CreateTelemetryCell(telRowRt, "TelPing", 44f, _telPingIcons[3], new Color(0.50f, 1f, 0.65f, 1f), out _hudTelPingIcon, out _hudTelPingText);
            CreateTelemetryCell(telRowRt, "TelFps", 48f, _telFpsIcons[2], new Color(0.62f, 0.92f, 1f, 1f), out _hudTelFpsIcon, out _hudTelFpsText);
            CreateTelemetryCell(telRowRt, "TelClock", 58f, _telClockIcons[0], new Color(1f, 0.93f, 0.68f, 1f), out _hudTelClockIcon, out _hudTelClockText);
            // The weather badge carries its own glyph, so its cell shows no icon.
            CreateTelemetryCell(telRowRt, "TelWeather", 84f, null, new Color(0.85f, 0.93f, 1f, 1f), out Image weatherIcon, out _hudTelWeatherText);
            // The weather cell is created with a null sprite, and its icon image is disabled so it
            // takes no space visually.
            weatherIcon.enabled = false;

            // Not used
            _bottomNetStatusText = null;
            _bottomRegionTimeText = null;

            // 2. Virtual joystick area
            var joyBgSprite = MobileHudSp("joy_outer") ?? circleSp;
            var joyHorseHandleSprite = MobileHudSp("joy_knob") ?? circleSp;
            var lightHorseIconSprite = MobileHudSp("ic_joy_horse") ?? UiSp("icon/action/icon_cha_run.png");

            var slotRingedSprite = MobileHudSp("slot_ringed") ?? circleSp;
            var slotPlainSprite = MobileHudSp("slot_plain") ?? circleSp;
            var plusSprite = MobileHudSp("ic_plus");

            // The stick is a 148-unit square whose bottom-left corner sits 46 right of and 40
            // above the layer's bottom-left corner.
            var joyContainer = new GameObject("VirtualJoystick").AddComponent<RectTransform>();
            joyContainer.SetParent(canvasRt, false);
            joyContainer.anchorMin = new Vector2(0, 0);
            joyContainer.anchorMax = new Vector2(0, 0);
            joyContainer.pivot = new Vector2(0f, 0f);
            joyContainer.anchoredPosition = new Vector2(46f, 40f);
            joyContainer.sizeDelta = new Vector2(148f, 148f);

            var joyBgImg = joyContainer.gameObject.AddComponent<Image>();
            joyBgImg.sprite = joyBgSprite;
            joyBgImg.color = Color.white;

            var innerKnobRt = new GameObject("Knob").AddComponent<RectTransform>();
            innerKnobRt.SetParent(joyContainer, false);
            innerKnobRt.anchorMin = new Vector2(0.5f, 0.5f);
            innerKnobRt.anchorMax = new Vector2(0.5f, 0.5f);
            innerKnobRt.pivot = new Vector2(0.5f, 0.5f);
            // A 60-unit knob centred in the 148-unit ring starts at the stick's centre.
            innerKnobRt.sizeDelta = new Vector2(60f, 60f);
            var joyKnobImg = innerKnobRt.gameObject.AddComponent<Image>();
            joyKnobImg.sprite = joyHorseHandleSprite;
            joyKnobImg.color = Color.white;
            // The knob does not take raycasts, so touches fall through to the container. That
            // container hosts RensarenVirtualJoystick and receives the drag.
            joyKnobImg.raycastTarget = false;

            // The emblem is a child of the knob, so it moves with it. preserveAspect keeps a
            // non-square icon from stretching inside the 40-unit box.
            var knobMarkRt = new GameObject("CenterEmblem").AddComponent<RectTransform>();
            knobMarkRt.SetParent(innerKnobRt, false);
            knobMarkRt.anchorMin = new Vector2(0.5f, 0.5f);
            knobMarkRt.anchorMax = new Vector2(0.5f, 0.5f);
            knobMarkRt.pivot = new Vector2(0.5f, 0.5f);
            knobMarkRt.sizeDelta = new Vector2(40f, 40f);
            var kMarkImg = knobMarkRt.gameObject.AddComponent<Image>();
            kMarkImg.sprite = lightHorseIconSprite;
            kMarkImg.preserveAspect = true;
            kMarkImg.color = Color.white;
            kMarkImg.raycastTarget = false;

            // The container's background image is its only raycast target, because the knob and
            // the emblem have raycasts off. The joystick component on the container therefore
            // receives every touch in the 148-unit square.
            MobileJoystick = joyContainer.gameObject.AddComponent<RensarenVirtualJoystick>();
            // The stick's vector becomes the player controller's mobile move input.
            MobileJoystick.Initialize(joyContainer, innerKnobRt, HudScope().SetMobileMoveInput);

            // Chat window
            BuildAuthenticCenterChatWindow(canvasRt);

            // 4. Quick slots
            _quickBtns.Clear();
            // Both lists are filled in row-major order from r*4+c. That makes the list index equal
            // to capturedIdx for every slot, which code that looks slots up by index can rely on.
            _quickSlotHandlers.Clear();
            float[] rowYs = { 38f, 82f, 126f }; 
            // Slot centres are measured from the layer's bottom-right corner. For example, index 6
            // is row 1, column 2, so x = -298 + 2×44 = -210 and y = 82. Each row starts 14 units
            // further right than the one below it, and within a row the 38-unit slots sit 44
            // apart, leaving a 6-unit gap.
            float[] xStarts = { -312f, -298f, -284f }; // Progressive offset per row for a slanted grid

            for (int r = 0; r < 3; r++)
            {
                // Rows 0 and 1 get the ringed frame and the 2.6 mask inset. Row 2 gets the plain
                // frame and a 1.5 inset. The same flag picks the rim overlay sprite further down.
                bool isOuterCell = (r < 2);

                for (int c = 0; c < 4; c++)
                {
                    // A copy is made inside the loop because the lambdas below would otherwise all
                    // capture the shared loop variables. With the copy, each click and right-click
                    // reports its own slot.
                    int capturedIdx = r * 4 + c;
                    Vector2 pos = new Vector2(xStarts[r] + c * 44f, rowYs[r]); 

                    var slotRt = new GameObject($"MobSlot_{capturedIdx}").AddComponent<RectTransform>();
                    slotRt.SetParent(canvasRt, false);
                    slotRt.anchorMin = new Vector2(1f, 0f);
                    slotRt.anchorMax = new Vector2(1f, 0f);
                    slotRt.pivot = new Vector2(0.5f, 0.5f);
                    slotRt.anchoredPosition = pos;
                    slotRt.sizeDelta = new Vector2(38f, 38f); 

                    var slotImg = slotRt.gameObject.AddComponent<Image>();
                    slotImg.sprite = isOuterCell ? slotRingedSprite : slotPlainSprite;
                    slotImg.color = Color.white;

                    var btn = slotRt.gameObject.AddComponent<Button>();
                    var dropHandler = slotRt.gameObject.AddComponent<RensarenQuickSlotHandler>();

                    Graphic plusGraphic;
                    // When the plus sprite is missing, a text "+" takes its place. Either way the
                    // graphic is kept in plusGraphic, so the tuple holds it for later show or
                    // hide.
                    if (plusSprite != null)
                    {
                        var plusGo = new GameObject("Plus");
                        plusGo.transform.SetParent(slotRt, false);
                        var pRt = plusGo.AddComponent<RectTransform>();
                        pRt.anchorMin = new Vector2(0.5f, 0.5f);
                        pRt.anchorMax = new Vector2(0.5f, 0.5f);
                        pRt.pivot = new Vector2(0.5f, 0.5f);
                        pRt.anchoredPosition = Vector2.zero;
                        pRt.sizeDelta = new Vector2(24f, 24f);  
                        var pImg = plusGo.AddComponent<Image>();
                        pImg.sprite = plusSprite;
                        pImg.color = Color.white;
                        pImg.raycastTarget = false;
                        plusGraphic = pImg;
                    }
                    else
                    {
                        var plus = MakeText(slotRt, "Plus", Vector2.zero, new Vector2(38f, 38f), 17, TextAnchor.MiddleCenter, new Color(0.95f, 0.96f, 0.98f, 0.85f));
                        plus.text = "+"; 
                        plusGraphic = plus;
                    }

                    // Circular mask holding the slot icon
                    float maskInset = isOuterCell ? 2.6f : 1.5f;
                    var maskGo = new GameObject("Mask").AddComponent<RectTransform>();
                    maskGo.SetParent(slotRt, false);
                    maskGo.anchorMin = Vector2.zero;
                    maskGo.anchorMax = Vector2.one;
                    maskGo.offsetMin = new Vector2(maskInset, maskInset);
                    maskGo.offsetMax = new Vector2(-maskInset, -maskInset);
                    var maskImg = maskGo.gameObject.AddComponent<Image>();
                    maskImg.sprite = GetPureCircleMaskSprite();
                    maskImg.raycastTarget = false;
                    // The mask sprite only defines the clip shape; with showMaskGraphic off it is
                    // not drawn, so only its children show inside the circle.
                    maskGo.gameObject.AddComponent<Mask>().showMaskGraphic = false;

                    var iconGo = new GameObject("Icon").AddComponent<RectTransform>();
                    iconGo.SetParent(maskGo, false);
                    iconGo.anchorMin = Vector2.zero; iconGo.anchorMax = Vector2.one;
                    // The icon overhangs the mask by 1.8 on every side. The circular clip then
                    // trims any transparent edge of the source art.
                    iconGo.offsetMin = new Vector2(-1.8f, -1.8f); iconGo.offsetMax = new Vector2(1.8f, 1.8f);
                    var iconImg = iconGo.gameObject.AddComponent<Image>();
                    // A clear tint hides the icon while the slot is empty, without disabling the
                    // Image.
                    iconImg.color = Color.clear;
                    iconImg.raycastTarget = false;

                    // Radial cooldown overlay
                    var maskCdGo = new GameObject("Cd").AddComponent<RectTransform>();
                    maskCdGo.SetParent(maskGo, false);
                    StretchFull(maskCdGo);
                    var cdImg = maskCdGo.gameObject.AddComponent<Image>();
                    cdImg.sprite = GetPureCircleMaskSprite();
                    // Starts at fillAmount 0, so no shadow is shown. The radial fill starts at the
                    // top and runs counterclockwise; a fillAmount of 0.25 darkens the quarter
                    // between twelve and nine o'clock at 72 percent black.
                    cdImg.type = Image.Type.Filled;
                    cdImg.fillMethod = Image.FillMethod.Radial360;
                    cdImg.fillOrigin = (int)Image.Origin360.Top;
                    cdImg.fillClockwise = false;
                    cdImg.fillAmount = 0f;
                    cdImg.color = new Color(0, 0, 0, 0.72f);
                    cdImg.raycastTarget = false;

                    // Cooldown clock hand, hidden by default.
                    var clockHandGo = new GameObject("CdHand").AddComponent<RectTransform>();
                    clockHandGo.SetParent(maskGo, false);
                    clockHandGo.anchorMin = new Vector2(0.5f, 0.5f);
                    clockHandGo.anchorMax = new Vector2(0.5f, 0.5f);
                    // The pivot sits at the bottom of the hand and at the mask centre, so rotating
                    // the hand sweeps it around the centre like a clock. Its 19-unit length is
                    // longer than the mask radius (16.4 for a ringed slot), so the mask trims the
                    // tip at the circle edge.
                    clockHandGo.pivot = new Vector2(0.5f, 0.0f);
                    clockHandGo.anchoredPosition = Vector2.zero;
                    clockHandGo.sizeDelta = new Vector2(1.6f, 19f);
                    var clockHandImg = clockHandGo.gameObject.AddComponent<Image>();
                    clockHandImg.color = new Color(1f, 0.94f, 0.62f, 0.92f);
                    clockHandImg.raycastTarget = false;
                    clockHandGo.gameObject.SetActive(false);

                    // Circular rim overlay
                    var capGo = new GameObject("CircleRimOverlay").AddComponent<RectTransform>();
                    capGo.SetParent(slotRt, false);
                    StretchFull(capGo);
                    var capImg = capGo.gameObject.AddComponent<Image>();
                    // Added after the mask, so the rim draws over the icon, the cooldown shadow
                    // and the hand. Its sprite follows the same ringed or plain choice as the
                    // frame.
                    capImg.sprite = GetSlotRimOverlaySprite(isOuterCell);
                    capImg.color = Color.white;
                    capImg.raycastTarget = false;

                    // Quantity count on slot (bottom-right corner).
                    var qtyTxt = MakeText(slotRt, "Qty", Vector2.zero, new Vector2(38f, 38f), 11, TextAnchor.LowerRight, new Color(1f, 0.96f, 0.74f, 1f), true);
                    var qtyRt = qtyTxt.GetComponent<RectTransform>();
                    qtyRt.anchorMin = Vector2.zero;
                    qtyRt.anchorMax = Vector2.one;
                    qtyRt.offsetMin = new Vector2(1f, 1f);
                    qtyRt.offsetMax = new Vector2(-2f, -1f);
                    qtyTxt.fontStyle = FontStyle.Bold;
                    // Overflow in both directions keeps wide or tall counts visible past the
                    // 38-unit box instead of cutting them off.
                    qtyTxt.horizontalOverflow = HorizontalWrapMode.Overflow;
                    qtyTxt.verticalOverflow = VerticalWrapMode.Overflow;
                    var qtyOutline = qtyTxt.GetComponent<Outline>();
                    // MakeText may or may not attach an Outline, so the outline is restyled only
                    // when one is present.
                    if (qtyOutline != null) { qtyOutline.effectColor = new Color(0f, 0f, 0f, 0.98f); qtyOutline.effectDistance = new Vector2(1.15f, -1.15f); }

                    // Displays countdown inside the slot according to elapsed seconds
                    var cdTxt = MakeText(slotRt, "CdText", Vector2.zero, new Vector2(38f, 38f), 13, TextAnchor.MiddleCenter, new Color(1f, 0.97f, 0.8f, 1f), true);
                    var cdTxtRt = cdTxt.GetComponent<RectTransform>();
                    cdTxtRt.anchorMin = Vector2.zero;
                    cdTxtRt.anchorMax = Vector2.one;
                    cdTxtRt.offsetMin = Vector2.zero;
                    cdTxtRt.offsetMax = Vector2.zero;
                    cdTxt.fontStyle = FontStyle.Bold;
                    cdTxt.horizontalOverflow = HorizontalWrapMode.Overflow;
                    cdTxt.verticalOverflow = VerticalWrapMode.Overflow;
                    cdTxt.text = "";
                    var cdOutline = cdTxt.GetComponent<Outline>();
                    if (cdOutline != null) { cdOutline.effectColor = new Color(0f, 0f, 0f, 0.96f); cdOutline.effectDistance = new Vector2(1.1f, -1.1f); }

                    // The handler gets this HUD, the slot index, and the frame and icon images it
                    // may change. It is added to the list in the same order as the index.
                    dropHandler.Initialize(this, capturedIdx, slotImg, iconImg);
                    _quickSlotHandlers.Add(dropHandler);
                    btn.onClick.AddListener(() => TapQuickSlot(capturedIdx));
                    slotRt.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () => RightClickQuickSlot(capturedIdx);

                    // Tuple order is button, icon, cooldown fill, clock hand RectTransform,
                    // cooldown text, quantity text, plus graphic, index. Code that unpacks these
                    // entries must use this same order.
                    _quickBtns.Add((btn, iconImg, cdImg, clockHandGo.GetComponent<RectTransform>(), cdTxt, qtyTxt, plusGraphic, capturedIdx));
                }
            }

            // 3. Weapon row F1 - F4
            _weaponQuickSlots.Clear();
            // Cleared before the refill for the same reason as the quick-slot lists. The weapon
            // lists also end with list index equal to capW.
            _weaponQuickSlotHandlers.Clear();
            float wpRowY = 170f;
            float wpRowX = -270f;      
            for (int i = 0; i < 4; i++)
            {
                // A per-iteration copy of the loop index, so each tap and right-click lambda gets
                // its own weapon slot number from 0 to 3.
                int capW = i; // mapping F1-F4
                // Slots sit 44 apart on a row at y = 170, measured from the bottom-right corner.
                // The x centres for F1 to F4 are -270, -226, -182 and -138.
                Vector2 pos = new Vector2(wpRowX + i * 44f, wpRowY);

                var slotRt = new GameObject($"WeaponSlot_F{i + 1}").AddComponent<RectTransform>();
                slotRt.SetParent(canvasRt, false);
                slotRt.anchorMin = new Vector2(1f, 0f);
                slotRt.anchorMax = new Vector2(1f, 0f);
                slotRt.pivot = new Vector2(0.5f, 0.5f);
                slotRt.anchoredPosition = pos;
                slotRt.sizeDelta = new Vector2(38f, 38f);

                var slotImg = slotRt.gameObject.AddComponent<Image>();
                slotImg.sprite = slotRingedSprite;
                slotImg.color = new Color(0.95f, 0.93f, 0.86f, 0.96f);

                // "Skill line" highlight on the weapon cell currently being wielded.
                var activeGo = new GameObject("ActiveRing").AddComponent<RectTransform>();
                activeGo.SetParent(slotRt, false);
                activeGo.anchorMin = new Vector2(0.5f, 0.5f);
                activeGo.anchorMax = new Vector2(0.5f, 0.5f);
                activeGo.pivot = new Vector2(0.5f, 0.5f);
                // The ring is 43 units across, 2.5 larger than the slot on each side. It starts
                // clear, so it stays invisible until its colour is changed.
                activeGo.sizeDelta = new Vector2(38f + 5f, 38f + 5f);
                var activeImg = activeGo.gameObject.AddComponent<Image>();
                activeImg.sprite = slotRingedSprite;
                activeImg.color = Color.clear;
                activeImg.raycastTarget = false;

                // Container frame holding circular icon at 100%
                var wMaskGo = new GameObject("Mask").AddComponent<RectTransform>();
                wMaskGo.SetParent(slotRt, false);
                wMaskGo.anchorMin = Vector2.zero;
                wMaskGo.anchorMax = Vector2.one;
                // The inset is fixed at 2.6, the same as the ringed quick slots, because every
                // weapon slot uses the ringed frame.
                wMaskGo.offsetMin = new Vector2(2.6f, 2.6f);
                wMaskGo.offsetMax = new Vector2(-2.6f, -2.6f);
                var wMaskImg = wMaskGo.gameObject.AddComponent<Image>();
                wMaskImg.sprite = GetPureCircleMaskSprite();
                wMaskImg.raycastTarget = false;
                wMaskGo.gameObject.AddComponent<Mask>().showMaskGraphic = false;

                var iconGo = new GameObject("Icon").AddComponent<RectTransform>();
                iconGo.SetParent(wMaskGo, false);
                iconGo.anchorMin = Vector2.zero; iconGo.anchorMax = Vector2.one;
                iconGo.offsetMin = new Vector2(-1.8f, -1.8f); iconGo.offsetMax = new Vector2(1.8f, 1.8f);
                var iconImg = iconGo.gameObject.AddComponent<Image>();
                iconImg.color = Color.clear;
                iconImg.preserveAspect = false;
                iconImg.raycastTarget = false;

                // Circular rim overlay
                var lCapGo = new GameObject("CircleRimOverlay").AddComponent<RectTransform>();
                lCapGo.SetParent(slotRt, false);
                StretchFull(lCapGo);
                var lCapImg = lCapGo.gameObject.AddComponent<Image>();
                lCapImg.sprite = GetSlotRimOverlaySprite(true);
                lCapImg.color = Color.white;
                lCapImg.raycastTarget = false;

                // F1..F4 key tag, centered on the slot
                var keyTagText = MakeText(slotRt, "KeyTag", Vector2.zero, new Vector2(38f, 38f), 9, TextAnchor.MiddleCenter, 
                                         new Color(1f, 0.94f, 0.72f, 0.76f), true); // Gold-ish faint
                var keyTagRt = keyTagText.GetComponent<RectTransform>();
                keyTagRt.anchorMin = Vector2.zero;
                keyTagRt.anchorMax = Vector2.one;
                keyTagRt.offsetMin = Vector2.zero;
                keyTagRt.offsetMax = Vector2.zero;
                keyTagText.fontStyle = FontStyle.Normal;
                // The label reads F1 to F4, from i + 1.
                keyTagText.text = $"F{i + 1}";
                var keyOutline = keyTagText.GetComponent<Outline>();
                if (keyOutline != null) { keyOutline.effectColor = new Color(0f, 0f, 0f, 0.85f); keyOutline.effectDistance = new Vector2(0.9f, -0.9f); }

                // Quantity, bottom-right
                var qtyTxt = MakeText(slotRt, "Qty", Vector2.zero, new Vector2(38f, 38f), 10, TextAnchor.LowerRight, new Color(1f, 0.96f, 0.78f, 1f), true);
                var qtyRt = qtyTxt.GetComponent<RectTransform>();
                qtyRt.anchorMin = Vector2.zero;
                qtyRt.anchorMax = Vector2.one;
                qtyRt.offsetMin = new Vector2(1f, 1f);
                qtyRt.offsetMax = new Vector2(-2f, -1f);
                qtyTxt.fontStyle = FontStyle.Bold;
                qtyTxt.text = ""; // Ẩn mặc định nếu ô trống
                var qtyOutline = qtyTxt.GetComponent<Outline>();
                if (qtyOutline != null) { qtyOutline.effectColor = new Color(0f, 0f, 0f, 0.95f); qtyOutline.effectDistance = new Vector2(1.0f, -1.0f); }

                var wHandler = slotRt.gameObject.AddComponent<RensarenWeaponQuickSlotHandler>();
                // Unlike the quick-slot handler, this one receives only the frame image, not the
                // icon.
                wHandler.Initialize(this, capW, slotImg);
                _weaponQuickSlotHandlers.Add(wHandler);

                var wtBtn = slotRt.gameObject.AddComponent<Button>();
                // Setting the frame as the target graphic makes the button's colour transition
                // tint the frame when it is pressed.
                wtBtn.targetGraphic = slotImg;
                wtBtn.onClick.AddListener(() => TapWeaponSlotF(capW));

                slotRt.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () => RightClickWeaponSlot(capW);

                // Tuple order is frame, active ring, icon, key tag, quantity text, index.
                _weaponQuickSlots.Add((slotImg, activeImg, iconImg, keyTagText, qtyTxt, capW));
            }

            // 4. Slot page-cycle toggle button
            Image pageCycleFrameImg, pageCycleInnerImg;
            var pageCycleRt = CreateMobileHudSlot(canvasRt, "BtnPageCycle", new Vector2(-128f, 38f), 38f, slotPlainSprite, 
                                               MobileHudSp("ic_cycle_ring"), 33f, out pageCycleFrameImg, out pageCycleInnerImg, TapPageCycle, null, false);
            // The page number is parented to the RectTransform returned by CreateMobileHudSlot and
            // centred on it.
            _pageCycleText = MakeSharpText(pageCycleRt, "PageNum", Vector2.zero, new Vector2(22f, 22f), 13, TextAnchor.MiddleCenter, Color.white, true);
            var pageRt = _pageCycleText.rectTransform;
            pageRt.anchorMin = new Vector2(0.5f, 0.5f); pageRt.anchorMax = new Vector2(0.5f, 0.5f);
            pageRt.pivot = new Vector2(0.5f, 0.5f); pageRt.anchoredPosition = Vector2.zero;
            // The counter starts at page 1.
            _pageCycleText.text = "1";

            // 5. Standard attack slot
            CreateMobileHudSlot(canvasRt, "BtnMainAttack", new Vector2(-58f, 56f), 78f, slotRingedSprite, 
                                MobileHudSp("wep_blade"), 48f, out pageCycleInnerImg, out _mainAttackWeaponImg, TapMainAttack, null, false)
                .gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(this, () => "Đánh thường", () => "Tấn công mục tiêu gần nhất bằng vũ khí đang cầm.");

            // 6. Target nearest monster
            CreateMobileHudSlot(canvasRt, "BtnTargetCross", new Vector2(-118f, 88f), 38f, slotPlainSprite, MobileHudSp("ic_target"), 31f, out pageCycleInnerImg, out pageCycleFrameImg, PickNearestMonster, null, false)
                .gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(this, () => "Chọn mục tiêu gần nhất", () => "Khóa nhanh quái vật gần nhất xung quanh nhân vật.");

            // 6.5 Auto bot config shortcut
            CreateMobileHudSlot(canvasRt, "BtnHudAutoCfg", new Vector2(-100f, 134f), 38f, slotPlainSprite, MobileHudSp("ic_gear"), 30f, out pageCycleFrameImg, out pageCycleInnerImg, ToggleHudAutoConfig, null, false)
                .gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(this, () => "Cấu hình Auto Bot", () => "Mở bảng Auto Bot: chọn kỹ năng, phạm vi tìm quái, tự dùng thuốc, tự mua/sửa đồ & nhặt đồ.");

            // 6.6 Auto hunting one-tap toggle
            var hudAutoGo = CreateMobileHudSlot(canvasRt, "BtnHudAuto", new Vector2(-48f, 124f), 38f, slotPlainSprite, MobileHudSp("ic_auto_monitor"), 30f, out _hudAutoBg, out _hudAutoIcon, TapHudAutoToggle, OpenHudAutoCfg, false);

            // Prepare glowing rings mask overlay wrapper (default transparent)
            var hudAutoRingGo = new GameObject("Ring").AddComponent<RectTransform>();
            hudAutoRingGo.SetParent(hudAutoGo, false);
            // First sibling means the ring draws before the button's other children. Its icon and
            // label therefore sit on top of it, while the slot's own background image still draws
            // beneath it.
            hudAutoRingGo.SetAsFirstSibling();
            hudAutoRingGo.anchorMin = Vector2.zero;
            hudAutoRingGo.anchorMax = Vector2.one;
            // The ring reaches 2.5 beyond the 38-unit slot on each side, so a glow colour shows as
            // a 43-unit halo.
            hudAutoRingGo.offsetMin = new Vector2(-2.5f, -2.5f);
            hudAutoRingGo.offsetMax = new Vector2(2.5f, 2.5f);
            _hudAutoRing = hudAutoRingGo.gameObject.AddComponent<Image>();
            _hudAutoRing.sprite = circleSp;
            _hudAutoRing.color = Color.clear;
            _hudAutoRing.raycastTarget = false;

            // Anchored and pivoted at the bottom centre and moved 3 units down, so the label hangs
            // at and just below the slot's lower edge. It starts empty.
            _hudAutoLabel = MakeText(hudAutoGo, "Lbl", Vector2.zero, new Vector2(48f, 14f), 8, TextAnchor.LowerCenter, new Color(0.66f, 1f, 0.74f, 1f), true);
            var hudAutoLabelRt = _hudAutoLabel.rectTransform;
            hudAutoLabelRt.anchorMin = new Vector2(0.5f, 0.0f);
            hudAutoLabelRt.anchorMax = new Vector2(0.5f, 0.0f);
            hudAutoLabelRt.pivot = new Vector2(0.5f, 0.0f);
            hudAutoLabelRt.anchoredPosition = new Vector2(0f, -3f);
            _hudAutoLabel.fontStyle = FontStyle.Bold;
            _hudAutoLabel.text = "";

            // Title and body are delegates, so the title reads _hudAutoAttack each time the
            // tooltip is shown and stays in step with the toggle.
            hudAutoGo.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(
                this,
                () => _hudAutoAttack ? "Auto Bot: ĐANG BẬT" : "Auto Bot: Đang TẮT",
                () => "Nhấp trái: Bật / Tắt Auto Bot (tự đánh, Buff, tự dùng thuốc, Cuồng Nộ & Nasrun).\nNhấp phải: Mở bảng cấu hình Auto Bot."
            );

            // 7. Nasrun orb sprites and PK mode button
            var nBgSprite = MobileHudSp("berserk_cavity_hd") ?? UiSp("interface/mobile_hud/berserk_orb_glass.png") ?? slotRingedSprite;
            // The gloss may end null when both paths fail. In that case the gloss overlay is
            // skipped at step 8.
            var nGlossSprite = MobileHudSp("orb_crystal_gloss_hd") ?? UiSp("interface/mobile_hud/berserk_orb_gloss.png");
            // This sprite has no fallback, so the ornate bezel overlay is built only when this
            // sprite is found.
            var nojankSprite = MobileHudSp("nasrun_bezel_hd");
            var nFlameSprite = UiSp("interface/mobile_hud/berserk_orb_flame_a.png");

            // Both portrait chains share the same second path. When the active portrait is missing
            // entirely, the demon sprite falls back to the idle one, so swapping between them
            // never yields a null from this chain alone.
            _nasrunIdleSprite = MobileHudSp("nasrun_portrait_idle_hd") ?? UiSp("interface/mobile_hud/nasrun_demon_transform.png") ?? UiSp("icon/skill/etc/mall_nasrun_eccentricdemon.png");
            _nasrunDemonSprite = MobileHudSp("nasrun_portrait_active_hd") ?? UiSp("interface/mobile_hud/nasrun_demon_transform.png") ?? _nasrunIdleSprite;

            // Runs before _pkIconPeace and the other PK icons are read for the button and the
            // popup options.
            EnsurePkMinimalistIcons();

            var pkGo = new GameObject("BtnHudPkMode").AddComponent<RectTransform>();
            pkGo.SetParent(canvasRt, false);
            pkGo.anchorMin = new Vector2(1f, 0f);
            pkGo.anchorMax = new Vector2(1f, 0f);
            pkGo.pivot = new Vector2(0.5f, 0.5f);
            // The PK button sits in one column with the auto toggle and the Nasrun orb. They are
            // all at x = -48 from the right edge, at y = 124, 166 and 224.
            pkGo.anchoredPosition = new Vector2(-48f, 224f);
            pkGo.sizeDelta = new Vector2(38f, 38f);

            var pkFlameGo = new GameObject("PkFlameHalo").AddComponent<RectTransform>();
            pkFlameGo.SetParent(pkGo, false);
            pkFlameGo.anchorMin = new Vector2(0.5f, 0.5f);
            pkFlameGo.anchorMax = new Vector2(0.5f, 0.5f);
            pkFlameGo.pivot = new Vector2(0.5f, 0.5f);
            // The halo is 46 across against the 38-unit button, 4 units larger on each side. It
            // starts clear, so it is hidden until coloured.
            pkFlameGo.sizeDelta = new Vector2(46f, 46f);
            _hudBerserkFlameA = pkFlameGo.gameObject.AddComponent<Image>();
            _hudBerserkFlameA.sprite = circleSp;
            _hudBerserkFlameA.color = Color.clear;
            _hudBerserkFlameA.raycastTarget = false;
            
            // This layout builds only one flame halo, so the second flame field is left null.
            _hudBerserkFlameB = null;

            var pkRingGo = new GameObject("Ring").AddComponent<RectTransform>();
            pkRingGo.SetParent(pkGo, false);
            pkRingGo.anchorMin = Vector2.zero;
            pkRingGo.anchorMax = Vector2.one;
            pkRingGo.offsetMin = new Vector2(-2.2f, -2.2f);
            pkRingGo.offsetMax = new Vector2(2.2f, 2.2f);
            _hudBerserkRing = pkRingGo.gameObject.AddComponent<Image>();
            _hudBerserkRing.sprite = circleSp;
            _hudBerserkRing.color = Color.clear;
            _hudBerserkRing.raycastTarget = false;

            // The background is the button object's own Image, so it draws beneath every child:
            // the halo, the ring and the icon all draw over it.
            _hudBerserkBg = pkGo.gameObject.AddComponent<Image>();
            _hudBerserkBg.sprite = slotPlainSprite ?? circleSp;
            _hudBerserkBg.color = Color.white;

            var pkIconGo = new GameObject("PkModeIcon").AddComponent<RectTransform>();
            pkIconGo.SetParent(pkGo, false);
            pkIconGo.anchorMin = new Vector2(0.5f, 0.5f);
            pkIconGo.anchorMax = new Vector2(0.5f, 0.5f);
            pkIconGo.pivot = new Vector2(0.5f, 0.5f);
            pkIconGo.sizeDelta = new Vector2(28f, 28f);
            _hudBerserkIcon = pkIconGo.gameObject.AddComponent<Image>();
            // The button icon starts as the peace icon with a near-white tint, matching the first
            // popup option.
            _hudBerserkIcon.sprite = _pkIconPeace;
            _hudBerserkIcon.preserveAspect = true;
            _hudBerserkIcon.color = new Color(0.95f, 0.97f, 1f, 0.96f);
            _hudBerserkIcon.raycastTarget = false;

            // None of these effect objects is created by this layout. Setting the fields to null
            // keeps them from still pointing at objects from an earlier build.
            _hudGokuStandingRoot = null;
            _hudGokuStandingCg = null;
            _hudGokuStandingRt = null;
            _hudGokuChargingRoot = null;
            _hudGokuChargingImg = null;
            _hudGokuChargingRt = null;
            _hudGokuGoldHairRoot = null;
            _hudGokuGoldHairImg = null;
            _hudGokuGoldHairRt = null;
            _hudGokuSsjRoot = null;
            _hudGokuSsjImg = null;
            _hudGokuSsjRt = null;
            _hudGokuGroundRing = null;
            _hudGokuLightning = null;
            _hudGokuShockwave = null;
            _hudGokuSparksRt = null;
            _hudGokuSparksCg = null;
            _hudBerserkWaveFrontRt = null;
            _hudBerserkWaveBackRt = null;

            _hudBerserkLabel = MakeText(pkGo, "PkTag", Vector2.zero, new Vector2(54f, 13f), 8, TextAnchor.MiddleCenter, new Color(0.92f, 0.94f, 0.96f, 1f), true);
            var pkLabelRt = _hudBerserkLabel.rectTransform;
            pkLabelRt.anchorMin = new Vector2(0.5f, 0.5f);
            pkLabelRt.anchorMax = new Vector2(0.5f, 0.5f);
            pkLabelRt.pivot = new Vector2(0.5f, 0.5f);
            // The button's half-height is 19, so the label centre at -22 sits 3 units below the
            // button's lower edge.
            pkLabelRt.anchoredPosition = new Vector2(0f, -22f);
            _hudBerserkLabel.fontStyle = FontStyle.Bold;
            _hudBerserkLabel.text = "PK";

            var pkPopupGo = new GameObject("PkModePopup").AddComponent<RectTransform>();
            pkPopupGo.SetParent(pkGo, false);
            pkPopupGo.anchorMin = new Vector2(0f, 0.5f);
            pkPopupGo.anchorMax = new Vector2(0f, 0.5f);
            // The popup is anchored to the button's left-middle with its own right-middle as
            // pivot, 8 units out. It therefore opens leftward from the button, vertically centred
            // on it.
            pkPopupGo.pivot = new Vector2(1f, 0.5f);
            pkPopupGo.anchoredPosition = new Vector2(-8f, 0f);
            pkPopupGo.sizeDelta = new Vector2(274f, 36f);
            pkPopupGo.gameObject.AddComponent<Image>().color = new Color(0.04f, 0.05f, 0.065f, 0.82f);
            AddGoldBorder(pkPopupGo, new Color(0.75f, 0.80f, 0.87f, 0.36f));
            _hudPkPopupGo = pkPopupGo.gameObject;

            // Array order fixes each option's index: 0 Peace, 1 FreePvp, 2 Murder. That index is
            // also the slot in _hudPkOptionBgs.
            var options = new (RensarenPkCombatMode, string, Sprite, Color, Color)[] {
                (RensarenPkCombatMode.Peace, "Tắt PK", _pkIconPeace, new Color(0.95f,0.97f,1f,0.96f), new Color(0.90f,0.95f,1f,1f)),
                (RensarenPkCombatMode.FreePvp, "\u0110\u1ed1i kh\u00e1ng", _pkIconFreePvp, new Color(1.00f,0.82f,0.36f,0.98f), new Color(1.00f,0.84f,0.40f,1f)),
                (RensarenPkCombatMode.Murder, "\u0110\u1ed3 s\u00e1t", _pkIconMurder, new Color(1.00f,0.42f,0.44f,0.98f), new Color(1.00f,0.48f,0.48f,1f))
            };
            for (int oi = 0; oi < options.Length; oi++)
            {
                var opt = options[oi];
                var optRt = new GameObject($"PkOpt_{opt.Item1}").AddComponent<RectTransform>();
                optRt.SetParent(pkPopupGo, false);
                optRt.anchorMin = new Vector2(0f, 0.5f);
                optRt.anchorMax = new Vector2(0f, 0.5f);
                optRt.pivot = new Vector2(0f, 0.5f);
                // Option buttons are 86 wide on an 89-unit stride starting at 5, so they begin at
                // 5, 94 and 183. The last one ends at 269, leaving a 5-unit margin inside the
                // 274-unit popup on both sides.
                optRt.anchoredPosition = new Vector2(5f + oi * 89f, 0f);
                optRt.sizeDelta = new Vector2(86f, 28f);
                var optBg = optRt.gameObject.AddComponent<Image>();
                optBg.color = new Color(0.10f, 0.12f, 0.15f, 0.72f);
                // Written at indexes 0 to 2, so _hudPkOptionBgs must already hold at least three
                // entries.
                _hudPkOptionBgs[oi] = optBg;
                var iconDiscRt = new GameObject("IcDisc").AddComponent<RectTransform>();
                iconDiscRt.SetParent(optRt, false);
                iconDiscRt.anchorMin = new Vector2(0f, 0.5f);
                iconDiscRt.anchorMax = new Vector2(0f, 0.5f);
                iconDiscRt.pivot = new Vector2(0f, 0.5f);
                iconDiscRt.anchoredPosition = new Vector2(3f, 0f);
                iconDiscRt.sizeDelta = new Vector2(22f, 22f);
                var iconDiscImg = iconDiscRt.gameObject.AddComponent<Image>();
                iconDiscImg.sprite = slotPlainSprite ?? circleSp;
                iconDiscImg.color = new Color(1f, 1f, 1f, 0.92f);
                iconDiscImg.raycastTarget = false;
                var iconRt = new GameObject("Ic").AddComponent<RectTransform>();
                iconRt.SetParent(iconDiscRt, false);
                iconRt.anchorMin = new Vector2(0.5f, 0.5f);
                iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.sizeDelta = new Vector2(18f, 18f);
                var iconImg = iconRt.gameObject.AddComponent<Image>();
                iconImg.sprite = opt.Item3;
                iconImg.color = opt.Item4;
                iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;
                var label = MakeText(optRt, "Lbl", new Vector2(27f, 0f), new Vector2(57f, 24f), 9, TextAnchor.MiddleLeft, opt.Item5, true);
                label.rectTransform.anchorMin = new Vector2(0f, 0.5f);
                label.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                label.rectTransform.pivot = new Vector2(0f, 0.5f);
                label.rectTransform.anchoredPosition = new Vector2(27f, 0f);
                label.fontStyle = FontStyle.Bold;
                label.resizeTextForBestFit = true;
                label.resizeTextMinSize = 8;
                label.resizeTextMaxSize = 10;
                label.text = opt.Item2;
                // Copied to a local so each option's click lambda selects its own mode.
                var capMode = opt.Item1;
                var btn = optRt.gameObject.AddComponent<Button>();
                btn.targetGraphic = optBg;
                btn.onClick.AddListener(() => SelectHudPkCombatMode(capMode));
            }

            // The popup is hidden only after all its options are built. It starts closed, and
            // TapHudPkMode is wired to the button below.
            _hudPkPopupGo.SetActive(false);

            var berserkHit = pkGo.gameObject.AddComponent<Button>();
            berserkHit.targetGraphic = _hudBerserkBg;
            // No colour transition runs, so pressing the button leaves the background's colour
            // unchanged.
            berserkHit.transition = Selectable.Transition.None; // Loại bỏ hoàn toàn hiệu ứng vàng hóa đen nháy màu do nền PNG khung transition sinh ra
            berserkHit.onClick.AddListener(TapHudPkMode);
            // The title picks its text from _combatModeUiIndex each time it is shown: 2 and 1 get
            // their own strings, and any other value falls to the peace text.
            pkGo.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(
                this,
                () => "Chế độ PK HUD: " + (_combatModeUiIndex == 2 ? "\u0110\u1ed3 S\u00e1t (PK)" : (_combatModeUiIndex == 1 ? "\u0110\u1ed1i Kh\u00e1ng (V\u00f5 Thu\u1eadt)" : "Hòa Bình (Olive)")),
                () => "Nhấn để mở bảng chọn nhanh:\n• <color=#d8e8f8>Tắt PK (Hòa bình)</color>: An toàn, không tấn công người chơi khác.\n• <color=#ffca58>Đối kháng (PvP tự do)</color>: Giao đấu công bằng với người chơi bật Đối kháng.\n• <color=#ff5858>Đồ sát (PK tự do)</color>: Cho phép tấn công tất cả người chơi ngoài khu an toàn."
            );

            // 8. Nasrun Eccentric Demon skill orb — click casts.
            var nasrunGo = new GameObject("BtnHudNasrun").AddComponent<RectTransform>();
            nasrunGo.SetParent(canvasRt, false);
            nasrunGo.anchorMin = new Vector2(1f, 0f);
            nasrunGo.anchorMax = new Vector2(1f, 0f);
            nasrunGo.pivot = new Vector2(0.5f, 0.5f);
            // Centred 48 units in from the right and 166 up, between the auto toggle and the PK
            // button.
            nasrunGo.anchoredPosition = new Vector2(-48f, 166f);
            nasrunGo.sizeDelta = new Vector2(36f, 36f);

            var nFlameGo = new GameObject("DemonFlame").AddComponent<RectTransform>();
            nFlameGo.SetParent(nasrunGo, false);
            nFlameGo.anchorMin = new Vector2(0.5f, 0.5f);
            nFlameGo.anchorMax = new Vector2(0.5f, 0.5f);
            nFlameGo.pivot = new Vector2(0.5f, 0.5f);
            nFlameGo.anchoredPosition = new Vector2(0f, 3f);
            // The 64-unit flame is much larger than the 36-unit orb and is shifted up 3 units. It
            // starts clear.
            nFlameGo.sizeDelta = new Vector2(64f, 64f);
            _hudNasrunFlame = nFlameGo.gameObject.AddComponent<Image>();
            _hudNasrunFlame.sprite = nFlameSprite;
            _hudNasrunFlame.color = Color.clear;
            _hudNasrunFlame.raycastTarget = false;

            var nRingGo = new GameObject("Ring").AddComponent<RectTransform>();
            nRingGo.SetParent(nasrunGo, false);
            nRingGo.anchorMin = Vector2.zero;
            nRingGo.anchorMax = Vector2.one;
            nRingGo.offsetMin = new Vector2(-2.2f, -2.2f);
            nRingGo.offsetMax = new Vector2(2.2f, 2.2f);
            _hudNasrunRing = nRingGo.gameObject.AddComponent<Image>();
            _hudNasrunRing.sprite = circleSp;
            _hudNasrunRing.color = Color.clear;
            _hudNasrunRing.raycastTarget = false;

            // As with the PK button, the orb's own Image draws under all of its children.
            _hudNasrunBg = nasrunGo.gameObject.AddComponent<Image>();
            _hudNasrunBg.sprite = nBgSprite;
            _hudNasrunBg.color = Color.white;

            // Icon stretched across the orb
            var nIconGo = new GameObject("Icon").AddComponent<RectTransform>();
            nIconGo.SetParent(nasrunGo, false);
            // The portrait fills the whole orb and starts as the idle sprite; the demon sprite
            // kept in _nasrunDemonSprite is there for swapping.
            StretchFull(nIconGo);
            _hudNasrunIcon = nIconGo.gameObject.AddComponent<Image>();
            _hudNasrunIcon.sprite = _nasrunIdleSprite;
            _hudNasrunIcon.color = Color.white;
            _hudNasrunIcon.raycastTarget = false;

            var nMaskGo = new GameObject("CdMask").AddComponent<RectTransform>();
            nMaskGo.SetParent(nasrunGo, false);
            nMaskGo.anchorMin = Vector2.zero;
            nMaskGo.anchorMax = Vector2.one;
            // The cooldown circle is inset 2.8, giving 30.4 units across in the 36-unit orb. Like
            // the quick-slot cooldowns, it starts at fill 0.
            nMaskGo.offsetMin = new Vector2(2.8f, 2.8f);
            nMaskGo.offsetMax = new Vector2(-2.8f, -2.8f);
            _hudNasrunCdMask = nMaskGo.gameObject.AddComponent<Image>();
            _hudNasrunCdMask.sprite = GetPureCircleMaskSprite();
            _hudNasrunCdMask.type = Image.Type.Filled;
            _hudNasrunCdMask.fillMethod = Image.FillMethod.Radial360;
            _hudNasrunCdMask.fillOrigin = (int)Image.Origin360.Top;
            _hudNasrunCdMask.fillClockwise = false;
            _hudNasrunCdMask.fillAmount = 0f;
            _hudNasrunCdMask.color = new Color(0f, 0f, 0f, 0.72f);
            _hudNasrunCdMask.raycastTarget = false;

            // Crystal gloss and ornate bezel overlays
            if (nGlossSprite != null)
            {
                // Gloss and bezel are added after the portrait and the cooldown mask, so they draw
                // over both. The bezel, added last among the images, draws topmost before the
                // label.
                var nGlossGo = new GameObject("CrystalGloss").AddComponent<RectTransform>();
                nGlossGo.SetParent(nasrunGo, false);
                StretchFull(nGlossGo);
                var nGlossImg = nGlossGo.gameObject.AddComponent<Image>();
                nGlossImg.sprite = nGlossSprite;
                nGlossImg.color = new Color(1f, 0.94f, 0.96f, 0.72f);
                nGlossImg.raycastTarget = false;
            }
            // Skipped when the bezel sprite failed to load; the orb then shows without its frame.
            if (nojankSprite != null)
            {
                var nNojankGo = new GameObject("OrnateBezel").AddComponent<RectTransform>();
                nNojankGo.SetParent(nasrunGo, false);
                StretchFull(nNojankGo);
                var nNojankImg = nNojankGo.gameObject.AddComponent<Image>();
                nNojankImg.sprite = nojankSprite;
                nNojankImg.color = Color.white;
                nNojankImg.raycastTarget = false;
            }

            // Compact title label
            _hudNasrunLabel = MakeText(nasrunGo, "Lbl", Vector2.zero, new Vector2(46f, 14f), 9, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.72f, 1f), true);
            var nLabelRt = _hudNasrunLabel.rectTransform;
            nLabelRt.anchorMin = new Vector2(0.5f, 0.5f);
            nLabelRt.anchorMax = new Vector2(0.5f, 0.5f);
            nLabelRt.pivot = new Vector2(0.5f, 0.5f);
            // Sits 10 units below the orb centre, inside the 36-unit orb. It starts empty.
            nLabelRt.anchoredPosition = new Vector2(0f, -10f);
            _hudNasrunLabel.fontStyle = FontStyle.Bold;
            _hudNasrunLabel.text = "";
            var nLabelOutline = _hudNasrunLabel.GetComponent<Outline>();
            if (nLabelOutline != null) { nLabelOutline.effectColor = new Color(0f, 0f, 0f, 0.98f); nLabelOutline.effectDistance = new Vector2(1.25f, -1.25f); }

            var nHit = nasrunGo.gameObject.AddComponent<Button>();
            nHit.targetGraphic = _hudNasrunBg;
            // A click calls ActivateNasrunDemonSkill directly. The button tints the orb background
            // on press.
            nHit.onClick.AddListener(ActivateNasrunDemonSkill);
            // The body checks _nasrunSkillIcon each time it is shown. It uses the skill's name and
            // description when the icon is set, and fixed text otherwise.
            nasrunGo.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(
                this,
                () => "Ác Quỷ Giáng Thế — Nasrun (Phím N)",
                () => _nasrunSkillIcon != null ? $"Hiệu ứng: {_nasrunSkillIcon.SkillNameVi}\n{_nasrunSkillIcon.Description}" : "Tài giỏi thần chiến của Tư Tế Bóng Tối (Mall Skill)"
            );

            // 9. Top-right quick tool row
            var topMapSpec = new (string name, string iconPath, string label, Vector2 size, string tip, Action action)[]
            {
                ("TopBarV2_Char",   "interface/underbar/ub_new_character.png",   "Nhân vật", new Vector2(40f, 40f), "Thông tin Nhân vật (C)",       (Action)ToggleCharInfoPanel),
                ("TopBarV2_Inv",    "interface/underbar/ub_new_inventory.png",   "Túi đồ",   new Vector2(40f, 40f), "Trang bị & Hành trang (I)",    (Action)ToggleInventoryPanel),
                ("TopBarV2_Skill",  "interface/underbar/ub_new_skill.png",       "Kỹ năng",  new Vector2(40f, 40f), "Bảng Kỹ năng (K)",             (Action)ToggleSkillPanel),
                ("TopBarV2_Menu",   "interface/underbar/ub_new_menu_round.png",  "Menu",     new Vector2(40f, 40f), "Mở danh sách Menu chức năng",  (Action)ToggleMainMenuPanel)
            };

            // The rightmost button's right edge sits 170 units left of the screen's top-right
            // corner.
            float topStartX = -170f;
            for (int i = 0; i < topMapSpec.Length; i++)
            {
                var spec = topMapSpec[i];
                
                // Buttons laid out right to left, 62px apart
                int reverseIdx = (topMapSpec.Length - 1) - i;
                // reverseIdx runs 3, 2, 1, 0 for i = 0 to 3, so the first entry lands furthest
                // left. For i = 0, bx = -170 - 3×62 = -356; for i = 3, bx = -170. The 58-unit
                // buttons on a 62-unit stride leave a 4-unit gap.
                float bx = Mathf.Round(topStartX - (reverseIdx * 62f));
                
                var slotGo = new GameObject(spec.name);
                // Parented to _hudRoot rather than the mobile layer, and pivoted at the top-right,
                // so bx positions each button's right edge.
                slotGo.transform.SetParent(_hudRoot.transform, false);
                var slotRt = slotGo.AddComponent<RectTransform>();
                slotRt.anchorMin = new Vector2(1f, 1f);
                slotRt.anchorMax = new Vector2(1f, 1f);
                slotRt.pivot = new Vector2(1f, 1f);
                slotRt.anchoredPosition = new Vector2(bx, -8f);
                slotRt.sizeDelta = new Vector2(58f, 58f);
                var btnBg = slotGo.AddComponent<Image>();
                // An almost fully transparent background keeps the box invisible. As a raycast
                // target it still lets the whole 58-unit square take taps, not just the icon.
                btnBg.color = new Color(0f, 0f, 0f, 0.001f);

                var iconGo = new GameObject("Icon");
                iconGo.transform.SetParent(slotRt, false);
                var iconRt = iconGo.AddComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0.5f, 1f);
                iconRt.anchorMax = new Vector2(0.5f, 1f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.anchoredPosition = new Vector2(0f, -20f);
                iconRt.sizeDelta = spec.size;
                var icon = iconGo.AddComponent<Image>();
                icon.sprite = UiSp(spec.iconPath) ?? UiSp("interface/underbar/ub_menu_button.png");
                icon.preserveAspect = true;
                // When both icon paths fail, the image falls back to a muted gold tint in place of
                // white.
                icon.color = icon.sprite != null ? Color.white : new Color(0.65f, 0.58f, 0.42f, 1f);
                icon.raycastTarget = false;

                var lblGo = new GameObject("Lbl");
                lblGo.transform.SetParent(slotRt, false);
                var lblRt = lblGo.AddComponent<RectTransform>();
                lblRt.anchorMin = new Vector2(0.5f, 1f);
                lblRt.anchorMax = new Vector2(0.5f, 1f);
                lblRt.pivot = new Vector2(0.5f, 1f);
                lblRt.anchoredPosition = new Vector2(0f, -42f);
                lblRt.sizeDelta = new Vector2(112f, 30f);
                // Half scale turns the 112 by 30 box into 56 by 15 on screen. The best-fit font
                // range of 13 to 20 then shows as 6.5 to 10.
                lblRt.localScale = new Vector3(0.5f, 0.5f, 1f);

                var text = lblGo.AddComponent<Text>();
                text.font = _font;
                text.fontSize = 20; 
                text.resizeTextForBestFit = true;
                text.resizeTextMinSize = 13;
                text.resizeTextMaxSize = 20;
                text.fontStyle = FontStyle.Bold;
                text.alignment = TextAnchor.UpperCenter;
                text.color = new Color(0.99f, 0.98f, 0.94f, 1f);
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                text.verticalOverflow = VerticalWrapMode.Overflow;
                text.raycastTarget = false;
                text.text = spec.label;

                var lblOutline = lblGo.AddComponent<Outline>();
                lblOutline.effectColor = new Color(0f, 0f, 0f, 0.94f);
                lblOutline.effectDistance = new Vector2(1.35f, -1.35f);

                var lblShadow = lblGo.AddComponent<Shadow>();
                lblShadow.effectColor = new Color(0f, 0f, 0f, 0.80f);
                lblShadow.effectDistance = new Vector2(0f, -2.2f);

                // Attach drag controller for flexible positioning
                var dragComp = MakeHudDraggable(slotRt, spec.name);

                // Capture specific default reference to protect against click conflicts
                var capturedAct = spec.action;
                    
                // The icon, not the near-transparent background, is the target graphic, so the
                // colour states tint the icon.
                var btn = slotGo.AddComponent<Button>();
                btn.targetGraphic = icon;

                var colors = btn.colors;
                colors.normalColor = Color.white;
                // Components above 1 brighten the white icon slightly when highlighted; the
                // pressed colour darkens it.
                colors.highlightedColor = new Color(1.14f, 1.12f, 1.04f, 1f);
                colors.pressedColor = new Color(0.84f, 0.80f, 0.72f, 1f);
                btn.colors = colors;

                // The drag check runs first, so a release that ends a drag neither plays the click
                // sound nor runs the action.
                btn.onClick.AddListener(() =>
                {
                    // Ignore clicks immediately after finishing a drag movement
                    if (dragComp != null && dragComp.WasRecentlyDragged()) return;
                    RensarenAudioManager.Instance?.PlayUiClick();
                    capturedAct?.Invoke();
                });
                
                string tipTitle = spec.tip;
                slotGo.AddComponent<RensarenHudSimpleTooltip>().Configure(this, () => tipTitle, () => "Nhấn để mở.");
            }

            // 10. Main menu panel
            BuildMainMenuPanel();
            // This layout has no gear menu bar, so the field is left null after the main menu
            // panel is built.
            _gearMenuBar = null;
        }
    }
}

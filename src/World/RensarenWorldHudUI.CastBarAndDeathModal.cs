/*
 * Builds hidden HUD widgets under _hudRoot and switches the layout mode. The widgets are a
 * return-cast progress bar with a cancel button, a notice toast, a four-line system feed, a region
 * banner, a countdown timer, and the revive dialog with its reopen button.
 * BuildCastBarToastAndDeathModal creates them all and calls BuildAuthenticRebirthModal last, so
 * _hudRoot must already exist. Each root is stored in a field and deactivated, and other code
 * shows, fills and hides them through those fields. The revive dialog's choices are forwarded to a
 * DeathModalScope object, which is shared by its frame pieces and its three buttons.
 */
using System.IO;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Runs once per HUD build and assigns every cast, toast, feed, region and timer field used
        /// elsewhere. Every root starts inactive, so nothing appears until other code turns it on.
        /// </summary>
        private void BuildCastBarToastAndDeathModal()
        {
            // Cast bar root, anchored to the bottom centre with its pivot on the bottom edge, so
            // it sits 196 units above the bottom of the screen and keeps a 240x45 size.
            var castGo = new GameObject("CastBar_CIFDelayInfo");
            castGo.transform.SetParent(_hudRoot.transform, false);
            var castRt = castGo.AddComponent<RectTransform>();
            castRt.anchorMin = new Vector2(0.5f, 0f);
            castRt.anchorMax = new Vector2(0.5f, 0f);
            castRt.pivot = new Vector2(0.5f, 0f);
            castRt.anchoredPosition = new Vector2(0f, 196f);
            castRt.sizeDelta = new Vector2(240f, 45f);
            AddRensarenSprite(castRt, UiSp("interface/ifcommon/com_casting_window.png"), Color.white);

            // Gauge well, placed from the top-left corner at (7.5, -33.125) and 225 wide, so it
            // leaves a 7.5 margin on each side of the 240-wide window.
            var castWell = new GameObject("GDR_DI_GAUGE_DELAY").AddComponent<RectTransform>();
            castWell.SetParent(castRt, false);
            castWell.anchorMin = new Vector2(0f, 1f);
            castWell.anchorMax = new Vector2(0f, 1f);
            castWell.pivot = new Vector2(0f, 1f);
            castWell.anchoredPosition = new Vector2(7.5f, -33.125f);
            castWell.sizeDelta = new Vector2(225f, 6.875f);
            _castFill = castWell.gameObject.AddComponent<Image>();
            _castFill.sprite = UiSp("interface/ifcommon/com_casting_gauge_return.png");
            // The filled-horizontal type with a left origin makes fillAmount (0 to 1) reveal the
            // gauge from left to right. For example, 0.5 shows the left 112.5 units.
            _castFill.type = Image.Type.Filled;
            _castFill.fillMethod = Image.FillMethod.Horizontal;
            _castFill.fillOrigin = (int)Image.OriginHorizontal.Left;
            // When the gauge sprite fails to load, a plain orange tint stands in so the progress
            // still shows as a coloured bar.
            _castFill.color = _castFill.sprite != null ? Color.white : new Color(0.95f, 0.68f, 0.18f, 1f);
            // The gauge is display only, so it does not catch clicks meant for the cancel button
            // or the world.
            _castFill.raycastTarget = false;

            var cancelWell = new GameObject("GDR_DI_CANCEL").AddComponent<RectTransform>();
            cancelWell.SetParent(castRt, false);
            cancelWell.anchorMin = new Vector2(0f, 1f);
            cancelWell.anchorMax = new Vector2(0f, 1f);
            cancelWell.pivot = new Vector2(0f, 1f);
            // At x = 213.125 with a width of 25, the cancel button ends at 238.125, inside the
            // right edge of the 240-wide window.
            cancelWell.anchoredPosition = new Vector2(213.125f, -4.375f);
            cancelWell.sizeDelta = new Vector2(25f, 25f);
            var cancelImg = cancelWell.gameObject.AddComponent<Image>();
            cancelImg.sprite = UiSp("interface/ifcommon/com_casting_cancel.png");
            cancelImg.color = cancelImg.sprite != null ? Color.white : new Color(0.55f, 0.16f, 0.16f, 0.92f);
            var cancelBtn = cancelWell.gameObject.AddComponent<Button>();
            cancelBtn.targetGraphic = cancelImg;
            // ApplyButtonSpriteState is given the cancel graphic's path for the button's state
            // sprites, while the plain image above uses the .png path.
            RensarenUiFactory.ApplyButtonSpriteState(cancelBtn, "interface/ifcommon/com_casting_cancel.ddj");
            cancelBtn.onClick.AddListener(() =>
            {
                // The null-conditional calls mean a missing audio manager or world makes the click
                // a silent no-op rather than an exception.
                RensarenAudioManager.Instance?.PlayUiClick();
                World?.CancelReturnCast("Đã hủy sử dụng bùa dịch chuyển.");
            });

            var labelGo = new GameObject("GDR_DI_NAME");
            labelGo.transform.SetParent(castRt, false);
            var labelRt = labelGo.AddComponent<RectTransform>();
            labelRt.anchorMin = new Vector2(0f, 1f);
            labelRt.anchorMax = new Vector2(0f, 1f);
            labelRt.pivot = new Vector2(0f, 1f);
            labelRt.anchoredPosition = new Vector2(3.75f, -4.375f);
            // The label is laid out at twice its visible size and then scaled by 0.5, so it takes
            // up 203.75x21.25 on screen with font size 21 drawn at half scale.
            labelRt.sizeDelta = new Vector2(407.5f, 42.5f);
            labelRt.localScale = new Vector3(0.5f, 0.5f, 1f);
            _castLabel = labelGo.AddComponent<Text>();
            RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_castLabel, 21, Color.white);
            _castLabel.alignment = TextAnchor.MiddleCenter;
            // _castBarGo keeps the root so that show and hide logic can toggle the whole bar,
            // including the gauge, cancel button and label.
            _castBarGo = castGo;
            _castBarGo.SetActive(false);

            var toastGo = new GameObject("NoticeBanner_CIFNotify");
            toastGo.transform.SetParent(_hudRoot.transform, false);
            // Toast banner, anchored to the top centre and hanging 114 units below the top edge,
            // 600x30.
            _toastRt = toastGo.AddComponent<RectTransform>();
            _toastRt.anchorMin = new Vector2(0.5f, 1f);
            _toastRt.anchorMax = new Vector2(0.5f, 1f);
            _toastRt.pivot = new Vector2(0.5f, 1f);
            _toastRt.anchoredPosition = new Vector2(0f, -114f);
            _toastRt.sizeDelta = new Vector2(600f, 30f);
            _toastCg = toastGo.AddComponent<CanvasGroup>();
            _toastCg.interactable = false;
            // A non-interactive CanvasGroup that does not block raycasts lets clicks pass through
            // the banner. The group's alpha can also fade the whole banner at once.
            _toastCg.blocksRaycasts = false;
            _toastRibbonTint = null;
            // The notice sprites from AuthUiSp are preferred, with UiSp's .png files used when
            // AuthUiSp returns null.
            var qCornerSp = AuthUiSp("com_notice_corner") ?? UiSp("interface/ifcommon/com_notice_corner.png");
            var qEdgeSp = AuthUiSp("com_notice_edge") ?? UiSp("interface/ifcommon/com_notice_edge.png");
            // A three-piece background: a 40-unit left corner, a middle edge stretched between
            // 40-unit insets, and the same corner sprite on the right. With a width of 600, the
            // middle piece is 520 wide.
            _toastNoticeParts[0] = SegIm("BgLeft", qCornerSp, new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0f), new Vector2(40f, 0f));
            _toastNoticeParts[1] = SegIm("BgMid", qEdgeSp, new Vector2(0f, 0f), new Vector2(1f, 1f), new Vector2(40f, 0f), new Vector2(-40f, 0f));
            _toastNoticeParts[2] = SegIm("BgRight", qCornerSp, new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-40f, 0f), new Vector2(0f, 0f), true);

            var textGo = new GameObject("Text");
            textGo.transform.SetParent(_toastRt, false);
            var textRt = textGo.AddComponent<RectTransform>();
            textRt.anchorMin = new Vector2(0.5f, 0.5f);
            textRt.anchorMax = new Vector2(0.5f, 0.5f);
            textRt.pivot = new Vector2(0.5f, 0.5f);
            textRt.anchoredPosition = Vector2.zero;
            // The text is laid out at 1100x52 and scaled by 0.5, so it fills 550x26 on screen and
            // fits inside the 600x30 banner.
            textRt.sizeDelta = new Vector2(1100f, 52f);
            textRt.localScale = new Vector3(0.5f, 0.5f, 1f);
            _toastText = textGo.AddComponent<Text>();
            RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_toastText, 24, new Color32(255, 244, 210, 255));
            _toastText.resizeTextForBestFit = true;
            // Best fit shrinks long messages from size 24 down to 19 before they overflow. Rich
            // text allows colour tags in toast messages.
            _toastText.resizeTextMinSize = 19;
            _toastText.resizeTextMaxSize = 24;
            _toastText.supportRichText = true;
            // RensarenSkipLocalizationTag marks the banner, and the feed, region and timer roots
            // below, so their text can be told apart from localized HUD text.
            toastGo.AddComponent<RensarenSkipLocalizationTag>();
            _toastGo = toastGo;
            _toastGo.SetActive(false);

            var sysFeedRoot = new GameObject("SystemNotifyStack");
            sysFeedRoot.transform.SetParent(_hudRoot.transform, false);
            sysFeedRoot.AddComponent<RensarenSkipLocalizationTag>();
            _sysFeedStackRt = sysFeedRoot.AddComponent<RectTransform>();
            _sysFeedStackRt.anchorMin = new Vector2(0.5f, 1f);
            _sysFeedStackRt.anchorMax = new Vector2(0.5f, 1f);
            _sysFeedStackRt.pivot = new Vector2(0.5f, 1f);
            _sysFeedStackRt.anchoredPosition = new Vector2(0f, -160f);
            // The feed stack is 680x108 and hangs 160 units below the top, under the toast.
            _sysFeedStackRt.sizeDelta = new Vector2(680f, 108f);
            var nStripSp = MobileHudSp("rensaren_notice_feed_bar");
            // Clearing the list first keeps _sysFeedSlots at exactly four entries if this builder
            // runs again.
            _sysFeedSlots.Clear();
            for (var i = 0; i < 4; i++)
            {
                var lineGo = new GameObject(string.Format("SysLine_{0}", i));
                lineGo.transform.SetParent(_sysFeedStackRt, false);
                var lrt = lineGo.AddComponent<RectTransform>();
                lrt.anchorMin = new Vector2(0.5f, 1f);
                lrt.anchorMax = new Vector2(0.5f, 1f);
                lrt.pivot = new Vector2(0.5f, 1f);
                // Each line is 24 tall and spaced 25 apart, at y = 0, -25, -50 and -75, so the
                // fourth line ends at -99, inside the 108-unit stack.
                lrt.anchoredPosition = new Vector2(0f, -i * 25f);
                lrt.sizeDelta = new Vector2(660f, 24f);
                var strip = lineGo.AddComponent<Image>();
                strip.sprite = nStripSp;
                // If the feed strip sprite is missing, a dark, half-transparent fill keeps the
                // line readable. The sprite itself gets a slight transparency (alpha 0.94).
                strip.color = nStripSp != null ? new Color(1f, 1f, 1f, 0.94f) : new Color(0.05f, 0.055f, 0.08f, 0.56f);
                strip.raycastTarget = false;
                // A CanvasGroup on each line lets that line fade on its own without catching
                // input.
                var lcg = lineGo.AddComponent<CanvasGroup>();
                lcg.interactable = false;
                lcg.blocksRaycasts = false;
                var lt = MakeSharpText(lrt, "Txt", new Vector2(14f, -1f), new Vector2(632f, 22f), 12, TextAnchor.MiddleCenter, new Color(1f, 0.95f, 0.68f, 1f), true);
                lt.resizeTextForBestFit = true;
                lt.resizeTextMinSize = 10;
                lt.resizeTextMaxSize = 12;
                lt.supportRichText = true;
                lineGo.SetActive(false);
                // Each slot keeps its object, group and text together, so the feed logic can fill,
                // fade and toggle a line through one entry.
                _sysFeedSlots.Add(new SysFeedSlot { go = lineGo, cg = lcg, txt = lt });
            }

            var rvRoot = new GameObject("RegionBanner_CIFRegionView");
            rvRoot.transform.SetParent(_hudRoot.transform, false);
            rvRoot.AddComponent<RensarenSkipLocalizationTag>();
            var rvR = rvRoot.AddComponent<RectTransform>();
            rvR.anchorMin = new Vector2(0.5f, 1f);
            rvR.anchorMax = new Vector2(0.5f, 1f);
            rvR.pivot = new Vector2(0.5f, 1f);
            // Region banner, 206 units below the top and 680x68 in size.
            rvR.anchoredPosition = new Vector2(0f, -206f);
            rvR.sizeDelta = new Vector2(680f, 68f);
            _regionViewCg = rvRoot.AddComponent<CanvasGroup>();
            _regionViewCg.interactable = false;
            _regionViewCg.blocksRaycasts = false;
            // The name, description and level lines sit at y = 0, -31 and -49 with heights of 30,
            // 18 and 16. The last one ends at -65, inside the 68-unit banner.
            _regionViewNameTxt = MakeSharpText(rvR, "GDR_STA_REGIONNAME", new Vector2(0f, 0f), new Vector2(680f, 30f), 22, TextAnchor.MiddleCenter, new Color32(61, 253, 255, 255), true);
            _regionViewExplainTxt = MakeSharpText(rvR, "GDR_STA_REGIONEXPLAIN", new Vector2(0f, -31f), new Vector2(680f, 18f), 12, TextAnchor.MiddleCenter, Color.white);
            _regionViewLvTxt = MakeSharpText(rvR, "GDR_STA_LVEXPLAIN", new Vector2(0f, -49f), new Vector2(680f, 16f), 11, TextAnchor.MiddleCenter, new Color32(255, 255, 92, 255));
            _regionViewGo = rvRoot;
            _regionViewGo.SetActive(false);

            var tmRoot = new GameObject("TimerCountdown_CIFTimerWnd");
            tmRoot.transform.SetParent(_hudRoot.transform, false);
            tmRoot.AddComponent<RensarenSkipLocalizationTag>();
            var tmR = tmRoot.AddComponent<RectTransform>();
            tmR.anchorMin = new Vector2(0.5f, 1f);
            tmR.anchorMax = new Vector2(0.5f, 1f);
            tmR.pivot = new Vector2(0.5f, 1f);
            // Countdown window, 278 units below the top, with a title line above a single digit
            // image.
            tmR.anchoredPosition = new Vector2(0f, -278f);
            tmR.sizeDelta = new Vector2(360f, 118f);
            _timerWndCg = tmRoot.AddComponent<CanvasGroup>();
            _timerWndCg.interactable = false;
            _timerWndCg.blocksRaycasts = false;
            _timerWndTitleTxt = MakeSharpText(tmR, "TimerTitle", new Vector2(0f, 0f), new Vector2(360f, 22f), 13, TextAnchor.MiddleCenter, new Color32(255, 214, 92, 255), true);
            // This fills indexes 0 to 9 of _timerDigitSprites, so the array must hold at least ten
            // entries. A digit d is shown later by looking up index d.
            for (var i = 0; i < 10; i++)
                _timerDigitSprites[i] = UiSp(string.Format("interface/timer/timer_{0}.png", i));

            _timerGoSprite = UiSp("interface/timer/go.png");
            var digs = new GameObject("TimerDigit");
            digs.transform.SetParent(tmR, false);
            var drt = digs.AddComponent<RectTransform>();
            drt.anchorMin = new Vector2(0.5f, 1f);
            drt.anchorMax = new Vector2(0.5f, 1f);
            drt.pivot = new Vector2(0.5f, 1f);
            // The digit image sits just under the 22-unit title. preserveAspect keeps each digit
            // sprite's own proportions inside the 64x76 box.
            drt.anchoredPosition = new Vector2(0f, -26f);
            drt.sizeDelta = new Vector2(64f, 76f);
            _timerWndDigitImg = digs.AddComponent<Image>();
            _timerWndDigitImg.preserveAspect = true;
            _timerWndDigitImg.raycastTarget = false;
            var gos = new GameObject("TimerGo");
            gos.transform.SetParent(tmR, false);
            var grt = gos.AddComponent<RectTransform>();
            grt.anchorMin = new Vector2(0.5f, 1f);
            grt.anchorMax = new Vector2(0.5f, 1f);
            grt.pivot = new Vector2(0.5f, 1f);
            // The wider "go" image overlaps the digit area and starts hidden, so it can replace
            // the digit at the end of the countdown.
            grt.anchoredPosition = new Vector2(0f, -24f);
            grt.sizeDelta = new Vector2(210f, 80f);
            _timerWndGoImg = gos.AddComponent<Image>();
            _timerWndGoImg.sprite = _timerGoSprite;
            _timerWndGoImg.preserveAspect = true;
            _timerWndGoImg.raycastTarget = false;
            gos.SetActive(false);
            _timerWndGo = tmRoot;
            _timerWndGo.SetActive(false);
            // The revive dialog is built last, using the same HUD root as the other widgets.
            BuildAuthenticRebirthModal(_hudRoot.transform);
        }

        /// <summary>
        /// Builds the revive dialog and its reopen button, then stores them in _deathModal,
        /// _deathCityHintText and _deathWaitBtnGo. All of the dialog's actions go through one
        /// DeathModalScope object.
        /// </summary>
        private void BuildAuthenticRebirthModal(Transform hudParent)
        {
            // The catalog may be null, and MsgSp then returns null for every sprite, so each art
            // step below falls back to flat colours.
            var cat = RensarenDatabase.Instance?.Catalog;
            // Turns a '/'-separated path under the data folder into a platform path. It loads the
            // sprite only if that file exists on disk, and returns null otherwise.
            Sprite MsgSp(string rel)
            {
                var full = Path.Combine(GetDataPath(), rel.Replace('/', Path.DirectorySeparatorChar));
                return File.Exists(full) ? cat?.EnsureRuntimeSprite(full) : null;
            }

            // A 286x288 box centred on the screen, with a near-opaque dark fill used when no paper
            // tile loads.
            var dBox = MakeBox(hudParent, "DeathModal_Rebirth", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(286f, 288f), new Color(0.08f, 0.085f, 0.095f, 0.98f), 0.5f);
            var bgIm = dBox.GetComponent<Image>();
            // Tile B is tried first, then tile A. With a tile loaded, the background becomes a
            // white-tinted sliced image, so the tile's borders keep their size as the box scales.
            var paper = MsgSp("interface/ifcommon/bg_tile/com_bg_tile_b.png")
                ?? MsgSp("interface/ifcommon/bg_tile/com_bg_tile_a.png");
            if (paper != null)
            {
                bgIm.sprite = paper;
                bgIm.type = Image.Type.Sliced;
                bgIm.color = Color.white;
            }

            // The frame pieces and the three choices are the death dialog's scope (HUD.HandlerScopes).
            var deathScope = new DeathModalScope { cat = cat, dBox = dBox, owner = this };
            // This local SegIm shadows the class's SegIm inside this method and passes every piece
            // to deathScope.AddFramePiece, which takes a file-name suffix.
            void SegIm(string n, string suffix, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, bool tiled) => deathScope.AddFramePiece(n, suffix, aMin, aMax, oMin, oMax, tiled);

            // The frame is 12 units thick: the four edges are tiled between 12-unit insets, and
            // the four 12x12 corners are not tiled.
            SegIm("Fr_T", "mid_up.png", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(12f, -12f), new Vector2(-12f, 0f), true);
            SegIm("Fr_B", "mid_down.png", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(12f, 0f), new Vector2(-12f, 12f), true);
            SegIm("Fr_L", "left_side.png", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 12f), new Vector2(12f, -12f), true);
            SegIm("Fr_R", "right_side.png", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-12f, 12f), new Vector2(0f, -12f), true);
            SegIm("Fr_TL", "left_up.png", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -12f), new Vector2(12f, 0f), false);
            SegIm("Fr_TR", "right_up.png", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-12f, -12f), new Vector2(0f, 0f), false);
            SegIm("Fr_BL", "left_down.png", new Vector2(0f, 0f), new Vector2(0f, 0f), Vector2.zero, new Vector2(12f, 12f), false);
            SegIm("Fr_BR", "right_down.png", new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-12f, 0f), new Vector2(0f, 12f), false);

            // At x = 14 and 258 wide, the title keeps 14-unit margins in the 286-wide box.
            var title = MakeSharpText(dBox, "Title", new Vector2(14f, -11f), new Vector2(258f, 20f), 12, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.62f, 1f), true);
            title.text = "Hồi sinh";

            var artBox = MakeBox(dBox.transform, "RebirthArt", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -34f), new Vector2(222f, 78f), Color.white, 1f);
            var artIm = artBox.GetComponent<Image>();
            // If the rebirth art is missing, the box gets a dark brown fill and a gold border so
            // the area is still framed.
            var artSp = MsgSp("interface/messagebox/msgbox_rebirth.png");
            if (artSp != null)
            {
                artIm.sprite = artSp;
                artIm.preserveAspect = false;
                artIm.color = Color.white;
            }
            else
            {
                artIm.color = new Color(0.22f, 0.17f, 0.08f, 0.95f);
                AddGoldBorder(artBox, new Color(0.82f, 0.68f, 0.3f, 0.9f));
            }

            // The art takes no clicks, so it cannot block the choices.
            artIm.raycastTarget = false;

            var desc1 = MakeSharpText(dBox, "Desc1", new Vector2(16f, -118f), new Vector2(254f, 20f), 11, TextAnchor.MiddleCenter, new Color(0.95f, 0.94f, 0.9f, 1f));
            desc1.supportRichText = true;
            desc1.text = "Nhân vật hiện đang <color=#FFD953>bất tỉnh</color>.";
            var desc2 = MakeSharpText(dBox, "Desc2", new Vector2(16f, -137f), new Vector2(254f, 18f), 11, TextAnchor.MiddleCenter, new Color(0.88f, 0.87f, 0.82f, 1f));
            desc2.text = "Hãy chọn phương thức hồi sinh.";
            // Kept in a field so the named revive point can be changed later. The text set here is
            // only its starting value.
            _deathCityHintText = MakeSharpText(dBox, "CityHint", new Vector2(16f, -155f), new Vector2(254f, 16f), 10, TextAnchor.MiddleCenter, new Color(0.94f, 0.82f, 0.48f, 0.95f));
            _deathCityHintText.text = "Điểm chỉ định: Trường An";

            // These helpers load a file on each call. The focus and press versions fall back to
            // the normal button sprite when their own file is absent.
            Sprite RebirthBtnNorm()
            {
                return MsgSp("interface/messagebox/msgbox_rebirth_button.png");
            }

            Sprite RebirthBtnFoc()
            {
                return MsgSp("interface/messagebox/msgbox_rebirth_button_focus.png") ?? MsgSp("interface/messagebox/msgbox_rebirth_button.png");
            }

            Sprite RebirthBtnPrs()
            {
                return MsgSp("interface/messagebox/msgbox_rebirth_button_press.png") ?? MsgSp("interface/messagebox/msgbox_rebirth_button.png");
            }

            var tugRes = new GameObject("BtnRebirthHere").AddComponent<RectTransform>();
            tugRes.SetParent(dBox, false);
            tugRes.anchorMin = new Vector2(0.5f, 0.5f);
            tugRes.anchorMax = new Vector2(0.5f, 0.5f);
            tugRes.pivot = new Vector2(0.5f, 0.5f);
            tugRes.sizeDelta = new Vector2(216f, 31f);
            // The three choices are 31 tall and spaced 34 apart (y = -178, -212, -246 from the box
            // centre), which leaves a 3-unit gap between them.
            tugRes.anchoredPosition = new Vector2(0f, -178f);
            var imT = tugRes.gameObject.AddComponent<Image>();
            imT.sprite = RebirthBtnNorm();
            var btT = tugRes.gameObject.AddComponent<Button>();
            btT.targetGraphic = imT;
            var tugNs = RebirthBtnNorm();
            var tugFs = RebirthBtnFoc();
            var tugPs = RebirthBtnPrs();
            // Sprite swapping is turned on only when the normal sprite loaded. Otherwise the
            // button keeps Unity's default transition on its plain image. The selected state
            // reuses the focus sprite.
            if (tugNs != null)
            {
                btT.transition = Selectable.Transition.SpriteSwap;
                btT.spriteState = new SpriteState { highlightedSprite = tugFs, pressedSprite = tugPs, selectedSprite = tugFs };
                // Each sprite-skinned button gets a full-stretch child image with zero offsets, so
                // it covers the whole button.
                var tgX = new GameObject("X").AddComponent<RectTransform>();
                tgX.SetParent(tugRes, false);
                tgX.anchorMin = Vector2.zero;
                tgX.anchorMax = Vector2.one;
                tgX.offsetMin = Vector2.zero;
                tgX.offsetMax = Vector2.zero;
                tgX.gameObject.AddComponent<Image>();
            }

            var tgT = MakeSharpText(tugRes, "Label", new Vector2(4f, 0f), new Vector2(200f, 30f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.58f, 1f), true);
            // Labels ignore raycasts, so clicks on the text reach the button beneath it.
            tgT.raycastTarget = false;
            tgT.text = "Hồi sinh tại vị trí hiện tại";
            // Each choice calls its own DeathModalScope method, and this one revives on the spot.
            btT.onClick.AddListener(deathScope.ReviveHere);

            var tugRb = new GameObject("BtnRebirthPoint").AddComponent<RectTransform>();
            tugRb.SetParent(dBox, false);
            tugRb.anchorMin = new Vector2(0.5f, 0.5f);
            tugRb.anchorMax = new Vector2(0.5f, 0.5f);
            tugRb.pivot = new Vector2(0.5f, 0.5f);
            tugRb.sizeDelta = new Vector2(216f, 31f);
            tugRb.anchoredPosition = new Vector2(0f, -212f);
            var imB = tugRb.gameObject.AddComponent<Image>();
            imB.sprite = RebirthBtnNorm();
            var btB = tugRb.gameObject.AddComponent<Button>();
            btB.targetGraphic = imB;
            if (RebirthBtnNorm() != null)
            {
                btB.transition = Selectable.Transition.SpriteSwap;
                btB.spriteState = new SpriteState { highlightedSprite = RebirthBtnFoc(), pressedSprite = RebirthBtnPrs(), selectedSprite = RebirthBtnFoc() };
                var bgX = new GameObject("X").AddComponent<RectTransform>();
                bgX.SetParent(tugRb, false);
                bgX.anchorMin = Vector2.zero;
                bgX.anchorMax = Vector2.one;
                bgX.offsetMin = Vector2.zero;
                bgX.offsetMax = Vector2.zero;
                bgX.gameObject.AddComponent<Image>();
            }

            var tgB = MakeSharpText(tugRb, "Label", new Vector2(4f, 0f), new Vector2(200f, 30f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.58f, 1f), true);
            tgB.raycastTarget = false;
            tgB.text = "Hồi sinh tại điểm chỉ định";
            // Revives at the named point shown in the city hint line.
            btB.onClick.AddListener(deathScope.ReviveInCity);

            var tugWt = new GameObject("BtnRebirthWait").AddComponent<RectTransform>();
            tugWt.SetParent(dBox, false);
            tugWt.anchorMin = new Vector2(0.5f, 0.5f);
            tugWt.anchorMax = new Vector2(0.5f, 0.5f);
            tugWt.pivot = new Vector2(0.5f, 0.5f);
            tugWt.sizeDelta = new Vector2(216f, 31f);
            tugWt.anchoredPosition = new Vector2(0f, -246f);
            var imX = tugWt.gameObject.AddComponent<Image>();
            imX.sprite = RebirthBtnNorm();
            var btX = tugWt.gameObject.AddComponent<Button>();
            btX.targetGraphic = imX;
            if (RebirthBtnNorm() != null)
            {
                btX.transition = Selectable.Transition.SpriteSwap;
                btX.spriteState = new SpriteState { highlightedSprite = RebirthBtnFoc(), pressedSprite = RebirthBtnPrs(), selectedSprite = RebirthBtnFoc() };
                var xgX = new GameObject("X").AddComponent<RectTransform>();
                xgX.SetParent(tugWt, false);
                xgX.anchorMin = Vector2.zero;
                xgX.anchorMax = Vector2.one;
                xgX.offsetMin = Vector2.zero;
                xgX.offsetMax = Vector2.zero;
                xgX.gameObject.AddComponent<Image>();
            }

            var tgW = MakeSharpText(tugWt, "Label", new Vector2(4f, 0f), new Vector2(200f, 30f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.58f, 1f), true);
            tgW.raycastTarget = false;
            tgW.text = "Đợi người khác giúp đỡ";
            // Listeners run in the order they were added, so the click sound plays before
            // WaitForRevive.
            btX.onClick.AddListener(() => RensarenAudioManager.Instance.PlayUiClick());
            btX.onClick.AddListener(deathScope.WaitForRevive);

            _deathModal = dBox.gameObject;
            _deathModal.SetActive(false);

            // This reopen button sits 112 units below the top and uses the rebirth button sprite
            // when it loads. Otherwise it gets a brown fill with a gold border.
            var waitReopen = MakeBox(hudParent, "DeathWaitReopenBtn", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -112f), new Vector2(210f, 30f), RebirthBtnNorm() != null ? Color.white : new Color(0.32f, 0.28f, 0.2f, 0.96f));
            var wrIm = waitReopen.GetComponent<Image>();
            if (RebirthBtnNorm() != null) wrIm.sprite = RebirthBtnNorm();
            else AddGoldBorder(waitReopen, new Color(0.8f, 0.68f, 0.34f, 0.95f));
            var wrBtn = waitReopen.gameObject.AddComponent<Button>();
            wrBtn.targetGraphic = wrIm;
            if (RebirthBtnNorm() != null)
            {
                wrBtn.transition = Selectable.Transition.SpriteSwap;
                wrBtn.spriteState = new SpriteState { highlightedSprite = RebirthBtnFoc(), pressedSprite = RebirthBtnPrs(), selectedSprite = RebirthBtnFoc() };
            }
            // Clicking it calls ShowDeathReviveModal, which brings the revive dialog back after it
            // has been dismissed to wait.
            wrBtn.onClick.AddListener(ShowDeathReviveModal);
            var wrTxt = MakeSharpText(waitReopen, "Label", new Vector2(4f, 0f), new Vector2(202f, 30f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.58f, 1f), true);
            wrTxt.raycastTarget = false;
            wrTxt.text = "Mở bảng Hồi sinh";
            _deathWaitBtnGo = waitReopen.gameObject;
            // Both the dialog and this button start hidden. Death-handling code decides which of
            // the two is visible.
            _deathWaitBtnGo.SetActive(false);
        }

        /// <summary>
        /// Records the layout flag, shows or hides the mobile HUD when it exists, and rebuilds the
        /// quick bar so it matches the new mode.
        /// </summary>
        public void SetLayoutMode(bool mobile)
        {
            IsMobileLayout = mobile;
            _mobileHudGo?.SetActive(mobile);
            RefreshQuickBar();
        }

        /// <summary>
        /// Flips only the gear menu bar's visibility, and does nothing when that bar was never
        /// built. IsMobileLayout stays the same.
        /// </summary>
        public void ToggleLayoutMode()
        {
            if (_gearMenuBar != null)
                _gearMenuBar.SetActive(!_gearMenuBar.activeSelf);
        }
    }
}

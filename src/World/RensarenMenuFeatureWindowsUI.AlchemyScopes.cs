/*
 * Builds the alchemy panel's slots and handles its clicks. BuildSlot makes one 48x48 slot box with
 * an optional overlay or icon, text, highlight, click handlers and tooltip. The small sealed scope
 * classes hold per-tab, per-item or per-recipe values so that UI callbacks can act on them later.
 * Most handlers only write state fields on the owning window, such as picker mode, pending confirm
 * kind and selected inventory indices, and then call RefreshAlchemy to redraw from that state.
 * While _alchFusing is set, most action handlers cancel the running fuse instead of doing their
 * normal work. Actions that need confirming store a kind, title and body, and AlchConfirmScope
 * later passes that kind to BeginAlchemyFuse.
 */
using System;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        private sealed partial class AlchemyScope
        {
            /// <summary>
            /// Slot content follows a priority: the closed overlay wins over the item icon, and the
            /// icon wins over the "+" placeholder. The highlight border, under-label, handlers and
            /// tooltip are added whatever content was chosen. The slot box is returned so callers
            /// can add more children to it.
            /// </summary>
            internal RectTransform BuildSlot(string name, float px, float py, bool showClosedOverlay, Sprite closedOvSp, Sprite itemSp, string topLeftCount, string botLeftTag, bool activeHighlight, Action onClick, Action onRightClick, string tipT, string tipB, string underLabel = "", bool showPlusWhenEmpty = false)
            {
                // The top-left anchor and pivot make px and py offsets from mainPanel's top-left
                // corner, and the box is always 48x48.
                RectTransform b = window._hud.MakeBox(mainPanel, name, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(px, py), new Vector2(48f, 48f), Color.white, 1f, false);
                // Without an open-slot sprite, the slot gets a dark fill and a muted gold border
                // so it still shows up.
                if (slotOpenSp != null)
                {
                    b.GetComponent<Image>().sprite = slotOpenSp;
                    b.GetComponent<Image>().color = Color.white;
                }
                else
                {
                    b.GetComponent<Image>().color = new Color(0.06f, 0.065f, 0.075f, 1f);
                    window._hud.AddGoldBorder(b, new Color(0.5f, 0.48f, 0.4f, 0.9f));
                }
                if (showClosedOverlay)
                {
                    // The overlay is 32x32 and centered. It is turned off as a raycast target
                    // below, so the slot box stays the graphic that the pointer hits.
                    Image ov = window._hud.MakeBox(b, "ClosedOv", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(32f, 32f), Color.white, 0.5f, false).GetComponent<Image>();
                    if (closedOvSp != null)
                    {
                        ov.sprite = closedOvSp;
                        ov.color = Color.white;
                        ov.preserveAspect = true;
                    }
                    else
                    {
                        ov.color = new Color(0.16f, 0.16f, 0.18f, 0.95f);
                    }
                    ov.raycastTarget = false;
                }
                else if (itemSp != null)
                {
                    // The icon is 34x34, smaller than the 48x48 slot, which leaves a margin for
                    // the count and tag text on the left.
                    Image img = window._hud.MakeBox(b, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34f, 34f), Color.white, 0.5f, false).GetComponent<Image>();
                    img.sprite = itemSp;
                    img.preserveAspect = true;
                    img.raycastTarget = false;

                    // The count and the bottom tag only appear when an item icon is drawn. Closed
                    // or empty slots never show them, even when strings are passed in.
                    if (!string.IsNullOrEmpty(topLeftCount))
                    {
                        Text cnt = window._hud.MakeSharpText(b, "Cnt", new Vector2(4f, -3f), new Vector2(40f, 13f), 9, TextAnchor.UpperLeft, Color.white, true);
                        cnt.text = topLeftCount;
                    }

                    if (!string.IsNullOrEmpty(botLeftTag))
                    {
                        // Placed at y -29 with a height of 13, the tag ends 42 pixels down, inside
                        // the lower part of the 48-pixel slot.
                        Text deg = window._hud.MakeSharpText(b, "Deg", new Vector2(4f, -29f), new Vector2(40f, 13f), 9, TextAnchor.LowerLeft, new Color(1f, 0.95f, 0.72f, 1f), true);
                        deg.text = botLeftTag;
                    }

                    // The glow effect is created only when its sprite exists and the slot is
                    // highlighted, and only for a slot that shows an item.
                    if (stuffFxSp != null && activeHighlight)
                    {
                        GameObject fxObj = new GameObject("StuffFx");
                        fxObj.transform.SetParent(b, false);
                        RectTransform fxRt = fxObj.AddComponent<RectTransform>();
                        fxRt.anchorMin = new Vector2(0.5f, 0.5f);
                        fxRt.anchorMax = new Vector2(0.5f, 0.5f);
                        fxRt.pivot = new Vector2(0.5f, 0.5f);
                        fxRt.anchoredPosition = Vector2.zero;
                        // At 54x54 the effect spills 3 pixels past each edge of the 48x48 slot.
                        fxRt.sizeDelta = new Vector2(54f, 54f);
                        
                        RawImage raw = fxObj.AddComponent<RawImage>();
                        // The RawImage uses the sprite's whole texture, not the sprite's own rect.
                        // The uvRect below then picks the region to show.
                        raw.texture = stuffFxSp.texture;
                        // This UV rect covers the top-left quarter-by-quarter cell of the texture:
                        // u from 0 to 0.25, v from 0.75 to 1.
                        raw.uvRect = new Rect(0f, 0.75f, 0.25f, 0.25f);
                        if (addMat != null) raw.material = addMat;
                        raw.color = new Color(1f, 0.95f, 0.74f, 0.9f);
                        raw.raycastTarget = false;
                        
                        // The effect starts visible only if a fuse is already running. It is kept
                        // in window._alchStuffRaws so the window holds a reference to every effect
                        // image made by this build.
                        fxObj.SetActive(window._alchFusing);
                        window._alchStuffRaws.Add(raw);
                    }
                }
                else if (showPlusWhenEmpty)
                {
                    Text plus = window._hud.MakeSharpText(b, "Plus", Vector2.zero, new Vector2(48f, 48f), 16, TextAnchor.MiddleCenter, new Color(0.84f, 0.8f, 0.66f, 0.85f), false);
                    plus.text = "+";
                }

                // The highlight border is added after the content. On a slot without an open
                // sprite, this is a second border call on top of the muted fallback border.
                if (activeHighlight)
                {
                    window._hud.AddGoldBorder(b, new Color(0.92f, 0.78f, 0.34f, 0.94f));
                }

                if (!string.IsNullOrEmpty(underLabel))
                {
                    // The label is parented to mainPanel, not to the slot, and is centered under
                    // it. The slot center is px+24, and the label, 76 wide starting at px-14, is
                    // also centered at px+24. Placing it at py-49 puts it one pixel below the
                    // slot's 48-pixel height.
                    Text ulbl = window._hud.MakeSharpText(mainPanel, name + "_Lbl", new Vector2(px - 14f, py - 49f), new Vector2(76f, 16f), 8, TextAnchor.MiddleCenter, activeHighlight ? new Color(1f, 0.94f, 0.64f, 1f) : new Color(0.78f, 0.78f, 0.74f, 1f), activeHighlight);
                    ulbl.text = underLabel;
                }

                if (onClick != null)
                {
                    // A Button is added only when onClick is given. Clicks during a fuse are
                    // ignored. Otherwise the click sound plays, skipped if there is no audio
                    // manager instance, and then onClick runs.
                    Button btn = b.gameObject.AddComponent<Button>();
                    btn.onClick.AddListener(delegate
                    {
                        if (window._alchFusing) return;
                        RensarenAudioManager.Instance?.PlayUiClick();
                        onClick();
                    });
                }

                if (onRightClick != null)
                {
                    // Right-click uses the same fusing guard but plays no sound.
                    RensarenPointerRightClick pr = b.gameObject.AddComponent<RensarenPointerRightClick>();
                    pr.OnRightClick = delegate
                    {
                        if (!window._alchFusing)
                        {
                            onRightClick();
                        }
                    };
                }

                if (!string.IsNullOrEmpty(tipT))
                {
                    // A tooltip is attached only when the title is non-empty, and the body may be
                    // empty. The lambdas return the strings captured when the slot was built, so
                    // the tooltip does not change until the next rebuild.
                    RensarenHudSimpleTooltip tip = b.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                    tip.Configure(window._hud, () => tipT, () => tipB, null);
                }
                return b;
            }

            internal void BuildSocketSlot(int idx, bool showClosedDiamond, Sprite itemSp, string topLeftCount, string botLeftTag, bool activeHighlight, Action onClick, string tipT, string tipB, string underLabel = "")
            {
                // Socket slots take their x from sockX[idx] and share one sockY, so idx must be a
                // valid index into sockX. They always use slotClosedSp as the closed sprite and
                // never have a right-click handler or "+" placeholder. For example, idx 2 produces
                // the name "AlchSock_2".
                BuildSlot("AlchSock_" + idx, sockX[idx], sockY, showClosedDiamond, slotClosedSp, itemSp, topLeftCount, botLeftTag, activeHighlight, onClick, null, tipT, tipB, underLabel);
            }
            internal void OpenPrimaryPicker()
            {
                // The material tab opens picker mode 3 and every other tab opens mode 1. Unlike
                // the toggles below, this does not check _alchFusing.
                window._alchPickerMode = window._alchTab == ALCHEMY_TAB_MATERIAL ? 3 : 1;
                window.RefreshAlchemy();
            }
            internal void ToggleUpgradeStonePicker()
            {
                if (window._alchFusing) return;
                RensarenAudioManager.Instance?.PlayUiClick();
                // Mode 6 toggles with 0. If a different picker is open, such as mode 2, this
                // switches to mode 6 instead of closing.
                window._alchPickerMode = window._alchPickerMode == 6 ? 0 : 6;
                window.RefreshAlchemy();
            }
            internal string GetUpgradeStoneTipTitle()
            {
                // When no stone is selected, the fallback strings describe the empty slot.
                return selUpgStDef != null ? selUpgStDef.name : "Ô đặt Đá Thức Tỉnh / Đá Quý Tăng Hạng";
            }
            internal string GetUpgradeStoneTipBody()
            {
                return selUpgStDef != null ? selUpgStDef.desc + "\n<color=#88ff99>Nhấp để đổi đá từ Hành trang.</color>" : "Nhấp để chọn Đá Thức Tỉnh (D11–D14) hoặc Đá Quý Tăng Hạng.";
            }
            internal void ToggleStonePicker()
            {
                // ToggleStonePicker and ToggleStonePickerFromSlot have the same body, and both
                // toggle between mode 2 and 0.
                window._alchPickerMode = window._alchPickerMode == 2 ? 0 : 2;
                window.RefreshAlchemy();
            }
            internal void DisableStoneMode()
            {
                window._alchUseStoneMode = false;
                window.RefreshAlchemy();
            }
            internal void ToggleStonePickerFromSlot()
            {
                window._alchPickerMode = window._alchPickerMode == 2 ? 0 : 2;
                window.RefreshAlchemy();
            }
            internal void TogglePowder()
            {
                // lPow is checked before any change. Without powder, a toast shows the level from
                // eqDegForPow and the flag stays as it is in both directions. ClearPowder turns it
                // off without this check.
                if (lPow <= 0)
                {
                    window._hud.ShowToast(string.Format("Không có Bột May Mắn Cấp {0} hoặc Bột Hảo Hạng trong hành trang!", eqDegForPow), true);
                    return;
                }
                window._alchUsePowder = !window._alchUsePowder;
                window.RefreshAlchemy();
            }
            internal void ClearPowder()
            {
                // The method refreshes only when the flag actually changes, which avoids a rebuild
                // when nothing changed.
                if (window._alchUsePowder)
                {
                    window._alchUsePowder = false;
                    window.RefreshAlchemy();
                }
            }
            internal void ToggleRatio100()
            {
                // Unlike TogglePowder, this toggle has no inventory check.
                window._alchUseRatio100 = !window._alchUseRatio100;
                window.RefreshAlchemy();
            }
            internal void ClearRatio100()
            {
                if (window._alchUseRatio100)
                {
                    window._alchUseRatio100 = false;
                    window.RefreshAlchemy();
                }
            }
            internal void OnAwakenClick()
            {
                // During a fuse, this click cancels it by clearing the flag and the elapsed time,
                // and the refresh redraws the idle state.
                if (window._alchFusing)
                {
                    window._alchFusing = false;
                    window._alchFuseElapsed = 0f;
                    window.RefreshAlchemy();
                    return;
                }
                // Checks run in order, equipment first and then stone. Each failure opens the
                // picker for the missing piece and shows a toast, and none of them starts
                // anything.
                if (selDef == null)
                {
                    window._alchPickerMode = 1;
                    window._hud.ShowToast("Hãy đặt trang bị đạt (+7) trở lên!", true);
                    window.RefreshAlchemy();
                    return;
                }
                if (selUpgStDef == null)
                {
                    window._alchPickerMode = 6;
                    window._hud.ShowToast("Hãy đặt Đá Thức Tỉnh hoặc Đá Quý Tăng Hạng!", true);
                    window.RefreshAlchemy();
                    return;
                }
                // On success this only stores confirm kind 8 with its title and body. The fuse
                // itself starts when AlchConfirmScope.OnConfirm runs.
                window._alchConfirmActionKind = 8;
                window._alchConfirmTitle = "Xác nhận Thức Tỉnh / Tăng Hạng";
                window._alchConfirmBody = string.Format("Thực hiện với <color=#ffd866><b>{0} (+{1})</b></color>\nvà <color=#88e8ff><b>{2}</b></color>?\n• Tỉ lệ thành công: <color=#78ff98><b>30%</b></color> (Thất bại chỉ mất Đá, trang bị an toàn).", selDef.name, selEnt.optLevel, selUpgStDef.name);
                window.RefreshAlchemy();
            }
            internal void OnBackClick()
            {
                if (window._alchFusing)
                {
                    window._alchFusing = false;
                    window._alchFuseElapsed = 0f;
                    window.RefreshAlchemy();
                    return;
                }
                // Outside a fuse, this switches the window back to the alchemy module. During a
                // fuse it only cancels.
                window._alchModule = ALCHEMY_MODULE_ALCHEMY;
                window.RefreshAlchemy();
            }
            internal void OnPunchSocketClick()
            {
                if (window._alchFusing)
                {
                    window._alchFusing = false;
                    window._alchFuseElapsed = 0f;
                    window.RefreshAlchemy();
                    return;
                }
                if (selDef == null)
                {
                    window._alchPickerMode = 1;
                    window._hud.ShowToast("Hãy đặt Vũ khí hoặc Giáp trụ cần đục lỗ!", true);
                    window.RefreshAlchemy();
                    return;
                }
                // Punching a socket has no confirm step and starts fuse kind 5 directly once
                // equipment is selected.
                window.BeginAlchemyFuse(5, "Hủy bỏ");
            }
            internal void OnInsertSocketStoneClick()
            {
                if (window._alchFusing)
                {
                    window._alchFusing = false;
                    window._alchFuseElapsed = 0f;
                    window.RefreshAlchemy();
                    return;
                }
                if (selDef == null)
                {
                    window._alchPickerMode = 1;
                    window._hud.ShowToast("Hãy chọn trang bị đã đục lỗ!", true);
                    window.RefreshAlchemy();
                    return;
                }
                // A socket stone is required as well as the equipment. Without one, picker mode 5
                // opens.
                if (selSockStDef == null)
                {
                    window._alchPickerMode = 5;
                    window._hud.ShowToast("Hãy chọn Đá Khảm ở góc trên phải!", true);
                    window.RefreshAlchemy();
                    return;
                }
                window._alchConfirmActionKind = 6;
                window._alchConfirmTitle = "Xác nhận Khảm Đá";
                // The slot is shown 1-based, so _alchSelectedSocketSlot 0 appears as 1.
                window._alchConfirmBody = string.Format("Bạn sẽ thêm <color=#ffd866><b>[{0}]</b></color>\nvào <color=#88e8ff><b>Lỗ {1}</b></color> của <color=#ffd866><b>{2}</b></color>?", selSockStDef.name, window._alchSelectedSocketSlot + 1, selDef.name);
                window.RefreshAlchemy();
            }
            internal void OnRemoveSocketStoneClick()
            {
                if (window._alchFusing)
                {
                    window._alchFusing = false;
                    window._alchFuseElapsed = 0f;
                    window.RefreshAlchemy();
                    return;
                }
                if (selDef == null)
                {
                    window._alchPickerMode = 1;
                    window._hud.ShowToast("Hãy chọn trang bị cần gỡ Đá Khảm!", true);
                    window.RefreshAlchemy();
                    return;
                }
                // The dialog is built from the selected socket index alone, and confirming later
                // starts kind 7.
                window._alchConfirmActionKind = 7;
                window._alchConfirmTitle = "Xác nhận Xóa Bỏ Đá Khảm";
                window._alchConfirmBody = string.Format("Dùng <color=#ffd866>1 Đơn dược khảm đá</color> để xóa đá ở <color=#88e8ff><b>Lỗ {0}</b></color>?\n<color=#ff7b73><b>Cảnh báo: Viên Đá Khảm bị xóa sẽ biến mất!</b></color>", window._alchSelectedSocketSlot + 1);
                window.RefreshAlchemy();
            }
            internal void OnDisjointClick()
            {
                if (window._alchFusing)
                {
                    window._alchFusing = false;
                    window._alchFuseElapsed = 0f;
                    window.RefreshAlchemy();
                    return;
                }
                // A single disjoint needs a selected material. Without one, picker mode 3 opens.
                if (selMatDef == null)
                {
                    window._alchPickerMode = 3;
                    window._hud.ShowToast("Hãy đặt phụ phẩm Giả Kim từ Hành trang!", true);
                    window.RefreshAlchemy();
                    return;
                }
                // Single and all-mode disjoint both start fuse kind 2, and only
                // _alchDisjointAllMode tells them apart. The flag is set before BeginAlchemyFuse
                // is called.
                window._alchDisjointAllMode = false;
                window.BeginAlchemyFuse(2, "Hủy bỏ");
            }
            internal void OnDisjointAllClick()
            {
                if (window._alchFusing)
                {
                    window._alchFusing = false;
                    window._alchFuseElapsed = 0f;
                    window.RefreshAlchemy();
                    return;
                }
                // All-mode needs no selected material before starting.
                window._alchDisjointAllMode = true;
                window.BeginAlchemyFuse(2, "Hủy bỏ");
            }
            internal void ClosePicker()
            {
                // This closes the picker but leaves _alchUseStoneMode as it is.
                // ClosePickerAndStoneMode also turns stone mode off.
                window._alchPickerMode = 0;
                window.RefreshAlchemy();
            }
            internal void ClosePickerAndStoneMode()
            {
                window._alchUseStoneMode = false;
                window._alchPickerMode = 0;
                window.RefreshAlchemy();
            }
            internal void CancelConfirm()
            {
                // Zero is the same value that tab switching and OnConfirm use to clear a pending
                // confirmation.
                window._alchConfirmActionKind = 0;
                window.RefreshAlchemy();
            }
            internal void CloseGuidePopup()
            {
                window._alchShowGuidePopup = false;
                window.RefreshAlchemy();
            }
            internal void AddGuideSection(string heading, string body, float height, ref GuideListScope guide)
            {
                // guide is passed by ref, but only its gList is read, as the parent of a 316-wide
                // section box.
                RectTransform sec = window._hud.MakeBox(guide.gList, "GSec", Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(316f, height), new Color(0.085f, 0.09f, 0.108f, 0.96f), 1f, false);
                window._hud.AddGoldBorder(sec, new Color(0.46f, 0.42f, 0.3f, 0.75f));
                LayoutElement sle = sec.gameObject.AddComponent<LayoutElement>();
                // preferredHeight lets a layout on gList size the section. The inner text is 300
                // wide, inset 8 pixels, and 10 pixels shorter, so a height of 60 gives a text box
                // 50 tall.
                sle.preferredHeight = height;

                Text stx = window._hud.MakeSharpText(sec, "Txt", new Vector2(8f, -5f), new Vector2(300f, height - 10f), 9, TextAnchor.UpperLeft, new Color(0.92f, 0.91f, 0.87f, 1f), false);
                stx.supportRichText = true;
                stx.lineSpacing = 1.18f;
                stx.horizontalOverflow = HorizontalWrapMode.Wrap;
                // heading and body are inserted unescaped, so rich-text tags inside them are
                // applied.
                stx.text = "<color=#ffd866><b>" + heading + "</b></color>\n" + body;
            }
        }

        /// <summary>
        /// Each tab button gets its own instance, which holds the tab index and the tooltip strings
        /// captured when it was built.
        /// </summary>
        private sealed class AlchTabScope
        {
            public int capIdx;
            public string capTT;
            public string capTD;
            public AlchemyScope scope;
            internal void OnClick()
            {
                // Tabs cannot change during a fuse. A switch resets the picker, any pending
                // confirm and the last outcome and result. Recipe mode survives only when the
                // target is the tablet tab.
                if (scope.window._alchFusing) return;
                RensarenAudioManager.Instance?.PlayUiClick();
                scope.window._alchTab = capIdx;
                if (capIdx != ALCHEMY_TAB_TABLET) scope.window._alchCraftRecipeMode = false;
                scope.window._alchPickerMode = 0;
                scope.window._alchConfirmActionKind = 0;
                scope.window._alchLastOutcome = 0;
                scope.window._alchLastResult = "";
                scope.window.RefreshAlchemy();
            }
            internal string GetTipTitle()
            {
                return capTT;
            }
            internal string GetTipBody()
            {
                return capTD;
            }
        }

        /// <summary>
        /// The main action button holds the action kind to start and the label to restore on
        /// cancel.
        /// </summary>
        private sealed class AlchFuseScope
        {
            public string idleBtnLabel;
            public int targetActKind;
            public AlchemyScope scope;
            internal void OnClick()
            {
                // Cancelling here resets the progress fill and the button label directly and shows
                // a toast, without calling RefreshAlchemy.
                if (scope.window._alchFusing)
                {
                    scope.window._alchFusing = false;
                    scope.window._alchFuseElapsed = 0f;
                    if (scope.window._alchProgressFill != null) scope.window._alchProgressFill.fillAmount = 0f;
                    if (scope.window._alchFuseBtnLabel != null) scope.window._alchFuseBtnLabel.text = idleBtnLabel;
                    scope.window._hud.ShowToast("Quá trình luyện kim đã bị hủy bỏ.", true);
                    return;
                }

                // Validate required selections
                if (scope.primaryDef == null)
                {
                    // The picker to open comes from scope.primaryPickerKind. Kind 4 selects the
                    // tablet message, and any other kind selects the equipment message.
                    scope.window._alchPickerMode = scope.primaryPickerKind;
                    scope.window._hud.ShowToast(scope.primaryPickerKind == 4 ? "Hãy chọn một Tấm Lót từ Hành trang!" : "Hãy chọn một trang bị từ Hành trang để đặt vào ô Giả kim!", true);
                    scope.window.RefreshAlchemy();
                    return;
                }
                // A stone is required only on the upgrade tab with stone mode on.
                if (scope.window._alchTab == ALCHEMY_TAB_UPGRADE && scope.window._alchUseStoneMode && scope.selStoneDef == null)
                {
                    scope.window._alchPickerMode = 2;
                    scope.window._hud.ShowToast("Hãy chọn Đá Luyện Kim / Đá Thuộc Tính / LKD Cao Cấp để tăng cường!", true);
                    scope.window.RefreshAlchemy();
                    return;
                }

                // Kind 3 with selected equipment always goes through a confirm. From degree 12 up,
                // the count is (degree-10)*2 plus the option level, clamped to 2..20. Degree 12 at
                // +5 gives 4+5=9, and degree 14 at +15 gives 8+15=23, which clamps to 20. Below
                // degree 12 the count comes from GetRequiredDestroyerRondoCount. The degree shown
                // in the text is at least 1.
                if (targetActKind == 3 && scope.selDef != null)
                {
                    bool isD12 = scope.selDef.degree >= 12;
                    int reqRondoCount = isD12 ? Mathf.Clamp((scope.selDef.degree - 10) * 2 + (scope.selEnt != null ? scope.selEnt.optLevel : 0), 2, 20) : RensarenWorldManager.GetRequiredDestroyerRondoCount(scope.selDef, scope.selEnt);
                    scope.window._alchConfirmActionKind = 3;
                    scope.window._alchConfirmTitle = "Xác nhận Tháo rời Trang bị";
                    scope.window._alchConfirmBody = string.Format("Tháo rời <color=#ffd866><b>{0} (Cấp {1})</b></color>\nbằng <color=#88e8ff>{2} {3}</color>?\n<color=#ff7b73><b>Trang bị sẽ bị phá hủy để thu hồi {4}!</b></color>", scope.selDef.name, Mathf.Max(1, scope.selDef.degree), reqRondoCount, isD12 ? "Rondo Cao Cấp" : "Đơn dược phân ly", isD12 ? "LKD Enhancer & Nguyên Tố" : "Nguyên Tố & Đá");
                    scope.window.RefreshAlchemy();
                    return;
                }

                // Protection is counted differently by degree. From degree 12 up, owned
                // ownD12Charm counts. Below that, immCntOnEq counts.
                bool hasImmCount = scope.eqDegForPow >= 12 ? scope.ownD12Charm > 0 : scope.immCntOnEq > 0;
                // The warning is shown only for kind 1 at +4 or higher, with no stone mode, no
                // ratio-100, no protection and not isNasrunEquip. For example, +4 is shown as "+4
                // → +5". In every other case the fuse starts right away below.
                if (targetActKind == 1 && !scope.window._alchUseStoneMode && !scope.window._alchUseRatio100 && scope.selDef != null && scope.selEnt != null && scope.selEnt.optLevel >= 4 && !hasImmCount && !scope.isNasrunEquip)
                {
                    scope.window._alchConfirmActionKind = 1;
                    scope.window._alchConfirmTitle = "Cảnh báo Cường hóa (+4 trở lên)";
                    scope.window._alchConfirmBody = string.Format("<color=#ffd866><b>{0} (+{1} → +{2})</b></color>\nchưa có <color=#78ff98><b>{3}</b></color>!\n<color=#ff7b73><b>Nếu thất bại, trang bị sẽ BỊ PHÁ HỦY hoàn toàn!</b></color>", scope.selDef.name, scope.selEnt.optLevel, scope.selEnt.optLevel + 1, scope.eqDegForPow >= 12 ? string.Format("Đá Bảo Hộ Cấp {0}", scope.eqDegForPow) : "Đá Bất Diệt 99%");
                    scope.window.RefreshAlchemy();
                    return;
                }

                scope.window.BeginAlchemyFuse(targetActKind, "Hủy bỏ");
            }
        }

        /// <summary>
        /// Each equipment picker entry holds its inventory index, definition and entry for its
        /// click and tooltip.
        /// </summary>
        private sealed class AlchEquipPickScope
        {
            public int capIdx;
            public RensarenGameItemDef capDef;
            public RensarenInvItemEntry capEnt;
            public AlchemyScope scope;
            internal void OnPick()
            {
                scope.window._alchEquipInvIdx = capIdx;
                // Clearing _alchKeepEquipSlotEmpty lets the chosen item fill the slot after a
                // manual clear. The last outcome is reset so the old result text goes away.
                scope.window._alchKeepEquipSlotEmpty = false;
                scope.window._alchPickerMode = 0;
                scope.window._alchLastOutcome = 0;
                scope.window._alchLastResult = "";
                scope.window.RefreshAlchemy();
            }
            internal string GetTipTitle()
            {
                // The tooltip passes a count of 1 and marks the item magic only when magicOpts is
                // non-null and non-empty.
                return RensarenWorldWindowsUI.BuildItemTooltipTitle(capDef, capEnt.optLevel, 1, capEnt.magicOpts != null && capEnt.magicOpts.Count > 0);
            }
            internal string GetTipBody()
            {
                return RensarenWorldWindowsUI.BuildItemTooltipBody(scope.ch, capDef, false, capEnt.optLevel, capEnt.whitePct, capEnt.whiteStats, capEnt.magicOpts, capEnt.socketSlotCount, capEnt.socketStones);
            }
            internal string GetSignSpritePath()
            {
                return RensarenWorldWindowsUI.GetItemSignSpritePath(capDef, capEnt.optLevel, capEnt.magicOpts);
            }
        }

        private sealed class AlchStonePickScope
        {
            public int capIdx;
            public RensarenGameItemDef capDef;
            public RensarenInvItemEntry capEnt;
            public AlchemyScope scope;
            internal void OnPick()
            {
                scope.window._alchStoneInvIdx = capIdx;
                // Picking a stone also turns stone mode on, so choosing one is enough to use it.
                scope.window._alchUseStoneMode = true;
                scope.window._alchPickerMode = 0;
                scope.window.RefreshAlchemy();
            }
            internal string GetTipTitle()
            {
                // The stone tooltip uses option level 0 and shows the stack's count.
                return RensarenWorldWindowsUI.BuildItemTooltipTitle(capDef, 0, capEnt.count, false);
            }
            internal string GetTipBody()
            {
                return RensarenWorldWindowsUI.BuildItemTooltipBody(scope.ch, capDef, false);
            }
        }

        private sealed class AlchMatPickScope
        {
            public int capIdx;
            public AlchemyScope scope;
            internal void OnPick()
            {
                scope.window._alchMatInvIdx = capIdx;
                // As with equipment, this clears the keep-empty flag so the chosen material fills
                // a slot that was cleared by hand.
                scope.window._alchKeepMatSlotEmpty = false;
                scope.window._alchPickerMode = 0;
                scope.window.RefreshAlchemy();
            }
        }

        private sealed class AlchTabletPickScope
        {
            public int capIdx;
            public AlchemyScope scope;
            internal void OnPick()
            {
                // Tablet picks set no keep-empty flag and do not reset the last outcome.
                scope.window._alchTabletInvIdx = capIdx;
                scope.window._alchPickerMode = 0;
                scope.window.RefreshAlchemy();
            }
        }

        private sealed class AlchSocketStonePickScope
        {
            public int capIdx;
            public RensarenGameItemDef capDef;
            public AlchemyScope scope;
            internal void OnPick()
            {
                // Only the index is stored. The tooltip reads name and description straight from
                // the captured definition.
                scope.window._alchSocketStoneInvIdx = capIdx;
                scope.window._alchPickerMode = 0;
                scope.window.RefreshAlchemy();
            }
            internal string GetTipTitle()
            {
                return capDef.name;
            }
            internal string GetTipBody()
            {
                return capDef.desc;
            }
        }

        private sealed class AlchUpgradeStonePickScope
        {
            public int capIdx;
            public RensarenGameItemDef capDef;
            public AlchemyScope scope;
            internal void OnPick()
            {
                // This follows the same pattern as the socket stone pick, using the upgrade stone
                // index.
                scope.window._alchUpgradeStoneInvIdx = capIdx;
                scope.window._alchPickerMode = 0;
                scope.window.RefreshAlchemy();
            }
            internal string GetTipTitle()
            {
                return capDef.name;
            }
            internal string GetTipBody()
            {
                return capDef.desc;
            }
        }

        private sealed class AlchConfirmScope
        {
            public int pendingAct;
            public AlchemyScope scope;
            internal void OnConfirm()
            {
                // The pending kind is cleared before the fuse starts, so the dialog is gone on the
                // refresh that follows.
                scope.window._alchConfirmActionKind = 0;
                scope.window.BeginAlchemyFuse(pendingAct, "Hủy bỏ");
                scope.window.RefreshAlchemy();
            }
        }

        private sealed class AlchRecipeScope
        {
            public RensarenCraftRecipeDef selRec;
            public AlchemyScope scope;
            internal void OnCraftOne()
            {
                // A craft of 1 or 5 refreshes all open windows and then the alchemy panel, but
                // only when TryCraftRecipe returns true. A failed craft leaves the UI untouched
                // here.
                if (scope.window._hud.World.TryCraftRecipe(selRec, 1))
                {
                    scope.window._owner.RefreshOpenWindows();
                    scope.window.RefreshAlchemy();
                }
            }
            internal void OnCraftFive()
            {
                if (scope.window._hud.World.TryCraftRecipe(selRec, 5))
                {
                    scope.window._owner.RefreshOpenWindows();
                    scope.window.RefreshAlchemy();
                }
            }
        }

        private sealed class AlchRecipeCatScope
        {
            public string cc;
            public AlchRecipeScope recipeScope;
            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                // Switching category sets the selection to -1, so no recipe stays selected in the
                // new category.
                recipeScope.scope.window._alchRecipeCat = cc;
                recipeScope.scope.window._alchRecipeSelectedId = -1;
                recipeScope.scope.window.RefreshAlchemy();
            }
        }

        private sealed class AlchRecipeRowScope
        {
            public RensarenCraftRecipeDef capR;
            public AlchRecipeScope recipeScope;
            internal void OnClick()
            {
                // Rows select by recipe id and play no click sound, unlike category buttons.
                recipeScope.scope.window._alchRecipeSelectedId = capR.id;
                recipeScope.scope.window.RefreshAlchemy();
            }
        }

        private sealed class RecipeTipScope
        {
            /// <summary>
            /// RecipeTipScope holds fixed tooltip strings captured when it was built.
            /// </summary>
            public string capRT;
            public string capRB;
            internal string GetTipTitle()
            {
                return capRT;
            }
            internal string GetTipBody()
            {
                return capRB;
            }
        }

        private sealed class AlchSlotClearScope
        {
            public int capInv;
            public AlchemyScope scope;
            internal void OnClear()
            {
                // The slot is cleared only if the captured inventory index still matches the
                // current selection on the current tab. The keep-empty flag stops the slot from
                // being filled again. The last outcome is reset in every case.
                if (scope.window._alchTab == ALCHEMY_TAB_MATERIAL && scope.window._alchMatInvIdx == capInv)
                {
                    scope.window._alchMatInvIdx = -1;
                    scope.window._alchKeepMatSlotEmpty = true;
                }
                else if (scope.window._alchTab == ALCHEMY_TAB_EQUIP && scope.window._alchEquipInvIdx == capInv)
                {
                    scope.window._alchEquipInvIdx = -1;
                    scope.window._alchKeepEquipSlotEmpty = true;
                }
                scope.window._alchLastOutcome = 0;
                scope.window._alchLastResult = "";
                scope.window.RefreshAlchemy();
            }
        }

        private sealed class SocketSlotScope
        {
            public int si;
            public AlchemyScope scope;
            internal bool MatchesSlot(RensarenItemSocketOpt x)
            {
                // This is null-safe and matches on slotIndex, so it fits a Predicate over socket
                // options.
                return x != null && x.slotIndex == si;
            }
        }

        private sealed class SocketSlotClickScope
        {
            public int capSi;
            public SocketSlotScope slotScope;
            internal void OnClick()
            {
                // This selected index is what the insert and remove confirm texts show, as
                // index+1.
                slotScope.scope.window._alchSelectedSocketSlot = capSi;
                slotScope.scope.window.RefreshAlchemy();
            }
        }

        private sealed class CraftScope
        {
            public RensarenMenuFeatureWindowsUI window;
            public RensarenWorldDatabase wdb;
            public RensarenSavedCharacter ch;
            public RensarenCraftRecipeDef selRec;
            internal int CountOwned(string code)
            {
                // An unknown code gives 0. Otherwise the counts of every inventory entry with the
                // matching item id are added up, so stacks of 3 and 7 give 10.
                RensarenGameItemDef d = wdb.GetItemByCode(code);
                if (d == null) return 0;
                int cnt = 0; for (int j = 0; j < ch.inventory.Count; j++) { if (ch.inventory[j].itemId == d.id) cnt += ch.inventory[j].count; }
                return cnt;
            }
            internal void OnCraft()
            {
                // The batch size comes from window._craftBatchQty. On success the crafting panel
                // is refreshed, not the alchemy panel.
                if (window._hud.World.TryCraftRecipe(selRec, window._craftBatchQty))
                {
                    window._owner.RefreshOpenWindows();
                    window.RefreshCrafting();
                }
            }
        }

        private sealed class CraftFilterScope
        {
            public string c;
            public CraftScope craftScope;
            internal void OnClick()
            {
                // The filter string is only stored here, and RefreshCrafting rebuilds the list
                // from it.
                craftScope.window._craftFilter = c;
                craftScope.window.RefreshCrafting();
            }
        }

        private sealed partial class CraftRecipeRowScope
        {
            /// <summary>
            /// Each recipe row holds its recipe and a link back to the shared CraftScope.
            /// </summary>
            public RensarenCraftRecipeDef rec;
            public CraftScope craftScope;
        }
    }
}

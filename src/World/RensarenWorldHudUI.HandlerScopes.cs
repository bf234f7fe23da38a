/*
 * Nested helper classes for the HUD that hold captured state, so their methods can serve as UI
 * callbacks and builders. DeferredHudScope carries the root rect, telemetry row and slot sprites,
 * and builds pills, round buttons and skill buttons under them. QuickSlotScope, WeaponSlotScope
 * and PkModeScope each capture an index or a mode plus a DeferredHudScope, and reach the HUD
 * through its owner. MainMenuScope adds sections and rows to one content rect and records each row
 * in owner._menuDynamicRows. DeathModalScope builds frame pieces and buttons inside the dialog
 * box. The fields must be assigned before any method runs, because most methods dereference owner
 * without a check.
 */
using System;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>Shared state for the deferred HUD builders: root rect, telemetry row and slot sprites.</summary>
        private sealed class DeferredHudScope
        {
            /// <summary>
            /// Root rect that receives every button made by MakeRoundButton; the buttons anchor to
            /// its bottom-right corner.
            /// </summary>
            public RectTransform mrt;
            /// <summary>
            /// HUD instance whose font, quick page, popups and window methods the builders and
            /// handlers read and call.
            /// </summary>
            public RensarenWorldHudUI owner;
            /// <summary>
            /// Row that receives each telemetry pill built by MakeTelemetryPill.
            /// </summary>
            public RectTransform telRowRt;
            /// <summary>
            /// Base sprite that MakeSkillButton passes to MakeRoundButton for every skill button.
            /// </summary>
            public Sprite slotRingedSp;
            /// <summary>
            /// Used for both the ring behind a skill button and its radial cooldown overlay.
            /// </summary>
            public Sprite circleSp;

            /// <summary>
            /// Builds one pill from a 15-px icon at the left edge and a label that starts at x =
            /// 18. The pill is 18 + txtW wide, so txtW = 40 gives a 58 x 18 pill. The icon and
            /// label go back through out parameters so the caller can change the sprite and text
            /// later.
            /// </summary>
            internal void MakeTelemetryPill(string cName, float txtW, Sprite initSp, Color txtCol, out Image icImg, out Text lbl)
            {
                GameObject pillGo = new GameObject(cName);
                pillGo.transform.SetParent(telRowRt, false);
                RectTransform pillRt = pillGo.AddComponent<RectTransform>();
                // Width is set on both the rect and the LayoutElement (min and preferred), so the
                // pill keeps its size whether or not a layout controls this row.
                pillRt.sizeDelta = new Vector2(18f + txtW, 18f);
                LayoutElement pillLe = pillGo.AddComponent<LayoutElement>();
                pillLe.minWidth = 18f + txtW;
                pillLe.preferredWidth = 18f + txtW;
                pillLe.preferredHeight = 18f;

                GameObject icGo = new GameObject("Ic");
                icGo.transform.SetParent(pillRt, false);
                RectTransform icRt = icGo.AddComponent<RectTransform>();
                icRt.anchorMin = new Vector2(0f, 0.5f);
                icRt.anchorMax = new Vector2(0f, 0.5f);
                icRt.pivot = new Vector2(0f, 0.5f);
                icRt.anchoredPosition = new Vector2(0f, 0f);
                icRt.sizeDelta = new Vector2(15f, 15f);
                icImg = icGo.AddComponent<Image>();
                icImg.sprite = initSp;
                icImg.preserveAspect = true;
                icImg.raycastTarget = false;

                GameObject txtGo = new GameObject("Txt");
                txtGo.transform.SetParent(pillRt, false);
                RectTransform txtRt = txtGo.AddComponent<RectTransform>();
                txtRt.anchorMin = new Vector2(0f, 0.5f);
                txtRt.anchorMax = new Vector2(0f, 0.5f);
                txtRt.pivot = new Vector2(0f, 0.5f);
                txtRt.anchoredPosition = new Vector2(18f, 0f);
                // The text is laid out at double size and then scaled by half. A rect of txtW*2 by
                // 28 at scale 0.5 takes up txtW by 14 on screen, and the 20-pt font appears at
                // half that size.
                txtRt.sizeDelta = new Vector2(txtW * 2f, 28f);
                txtRt.localScale = new Vector3(0.5f, 0.5f, 1f);
                lbl = txtGo.AddComponent<Text>();
                lbl.font = owner._font;
                lbl.fontSize = 20;
                lbl.fontStyle = FontStyle.Bold;
                lbl.alignment = TextAnchor.MiddleLeft;
                lbl.color = txtCol;
                lbl.supportRichText = true;
                // Both overflow modes let a long value run past the rect instead of wrapping or
                // being cut.
                lbl.horizontalOverflow = HorizontalWrapMode.Overflow;
                lbl.verticalOverflow = VerticalWrapMode.Overflow;
                lbl.raycastTarget = false;
                // An Outline and a Shadow are stacked, both near-black with offsets of about one
                // pixel down and to the right.
                Outline outline = txtGo.AddComponent<Outline>();
                outline.effectColor = new Color(0f, 0f, 0f, 0.96f);
                outline.effectDistance = new Vector2(1.1f, -1.1f);
                Shadow shadow = txtGo.AddComponent<Shadow>();
                shadow.effectColor = new Color(0f, 0f, 0f, 0.88f);
                shadow.effectDistance = new Vector2(1.2f, -1.4f);
            }

            /// <summary>
            /// Hands a move vector to the player controller. If the world or controller is missing,
            /// the input is dropped without an error.
            /// </summary>
            internal void SetMobileMoveInput(Vector2 vec)
            {
                if (owner.World?.PlayerCtrl != null)
                {
                    owner.World.PlayerCtrl.MobileMoveInput = vec;
                }
            }

            /// <summary>
            /// Creates a square button anchored to the bottom-right corner of mrt, so centerPos is
            /// measured from that corner (negative x moves left, positive y moves up). The
            /// background Image is the Button's target graphic, and the icon sits in a child. Both
            /// Images come back through out parameters, and the button's rect is returned.
            /// </summary>
            internal RectTransform MakeRoundButton(string bName, Vector2 centerPos, float sz, Sprite baseSp, Sprite iconSp, float iconSz,
                out Image bgOut, out Image icOut, Action onLeftClick, Action onRightClick = null, bool maskIcon = false)
            {
                RectTransform btnRt = new GameObject(bName).AddComponent<RectTransform>();
                btnRt.SetParent(mrt, false);
                btnRt.anchorMin = new Vector2(1f, 0f);
                btnRt.anchorMax = new Vector2(1f, 0f);
                btnRt.pivot = new Vector2(0.5f, 0.5f);
                btnRt.anchoredPosition = centerPos;
                btnRt.sizeDelta = new Vector2(sz, sz);
                bgOut = btnRt.gameObject.AddComponent<Image>();
                bgOut.sprite = baseSp;
                bgOut.color = Color.white;

                Transform iconParent = btnRt;
                // With maskIcon, the icon goes under a circular Mask inset 4 px on each side, with
                // its own graphic hidden. For sz = 60 the clipping circle is 52 x 52.
                if (maskIcon)
                {
                    RectTransform maskRt = new GameObject("Mask").AddComponent<RectTransform>();
                    maskRt.SetParent(btnRt, false);
                    maskRt.anchorMin = Vector2.zero;
                    maskRt.anchorMax = Vector2.one;
                    maskRt.offsetMin = new Vector2(4f, 4f);
                    maskRt.offsetMax = new Vector2(-4f, -4f);
                    Image maskImg = maskRt.gameObject.AddComponent<Image>();
                    maskImg.sprite = GetPureCircleMaskSprite();
                    maskImg.raycastTarget = false;
                    maskRt.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                    iconParent = maskRt;
                }

                RectTransform iconRt = new GameObject("Icon").AddComponent<RectTransform>();
                iconRt.SetParent(iconParent, false);
                iconRt.anchorMin = new Vector2(0.5f, 0.5f);
                iconRt.anchorMax = new Vector2(0.5f, 0.5f);
                iconRt.pivot = new Vector2(0.5f, 0.5f);
                iconRt.anchoredPosition = Vector2.zero;
                iconRt.sizeDelta = new Vector2(iconSz, iconSz);
                icOut = iconRt.gameObject.AddComponent<Image>();
                icOut.sprite = iconSp;
                icOut.preserveAspect = true;
                // With no sprite, the icon is made fully transparent; otherwise an Image with no
                // sprite would draw a solid white square.
                icOut.color = iconSp != null ? Color.white : Color.clear;
                icOut.raycastTarget = false;

                Button btn = btnRt.gameObject.AddComponent<Button>();
                btn.targetGraphic = bgOut;
                ColorBlock colors = btn.colors;
                colors.normalColor = Color.white;
                // The normal tint stays white so the base sprite shows unchanged; the highlight
                // tint has components above 1 and the pressed tint components below 1.
                colors.highlightedColor = new Color(1.18f, 1.16f, 1.08f, 1f);
                colors.pressedColor = new Color(0.84f, 0.82f, 0.78f, 1f);
                btn.colors = colors;
                // A left click plays the UI click sound when an audio manager exists, then runs
                // the callback. A null callback still gives the sound.
                btn.onClick.AddListener(() =>
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    onLeftClick?.Invoke();
                });
                // The right-click component is added only when a handler is given, so buttons
                // without one carry no extra component.
                if (onRightClick != null)
                {
                    btnRt.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () =>
                    {
                        RensarenAudioManager.Instance?.PlayUiClick();
                        onRightClick();
                    };
                }
                return btnRt;
            }

            /// <summary>
            /// Moves through pages 0, 1 and 2 and wraps with modulo 3: page 2 becomes (2 + 1) % 3 =
            /// 0.
            /// </summary>
            internal void CycleQuickPage()
            {
                owner.SetQuickPage((owner._quickPage + 1) % 3);
            }

            /// <summary>
            /// Like the other World?.PlayerCtrl? chains here, the call does nothing when the world
            /// or controller is missing.
            /// </summary>
            internal void AttackNearestTarget()
            {
                owner.World?.PlayerCtrl?.TargetNearestAndAttack(300f, null);
            }

            internal void SelectNearestMonster()
            {
                owner.World?.PlayerCtrl?.SelectNearestMonster(420f, null);
            }

            /// <summary>
            /// Uses the same window key as OpenRecoverSettings, so both entry points reach
            /// ToggleWindow("recover").
            /// </summary>
            internal void OpenRecoverWindow()
            {
                owner.ToggleWindow("recover");
            }

            /// <summary>
            /// Toggles the assist first, then refreshes the HUD indicator and any open windows, so
            /// they read the new state. Refreshing before the toggle would show the old value.
            /// </summary>
            internal void ToggleCombatAssist()
            {
                owner.World?.PlayerCtrl?.ToggleCombatAssist();
                owner.RefreshCombatAssistHud();
                owner._windows?.RefreshOpenWindows();
            }

            internal void OpenRecoverSettings()
            {
                owner.ToggleWindow("recover");
            }

            /// <summary>
            /// With no world or controller, the inactive label is returned, so a missing controller
            /// reads as off.
            /// </summary>
            internal string CombatAssistTooltip()
            {
                if (owner.World?.PlayerCtrl == null || !owner.World.PlayerCtrl.IsCombatAssistActive)
                {
                    return "AUTO BOT: ĐANG TẮT";
                }
                return "AUTO BOT: ĐANG BẬT";
            }

            /// <summary>
            /// Builds on MakeRoundButton with slotRingedSp, a masked icon of sz - 10, and no
            /// right-click handler. It then adds a ring, a cooldown overlay and a caption. For sz =
            /// 56 the icon is 46, the mask circle is 48 and the ring is 60, reaching 2 px past the
            /// button.
            /// </summary>
            internal RectTransform MakeSkillButton(string bName, Vector2 centerPos, float sz, Sprite icSp, string caption,
                out Image bgOut, out Image ringOut, out Image icOut, out Image cdMaskOut, out Text lblOut, Action onLeftClick)
            {
                RectTransform btnRt = MakeRoundButton(bName, centerPos, sz, slotRingedSp, icSp, sz - 10f, out bgOut, out icOut, onLeftClick, null, true);

                RectTransform ringRt = new GameObject("Ring").AddComponent<RectTransform>();
                ringRt.SetParent(btnRt, false);
                // Moved to first sibling so the ring draws before, and so beneath, the
                // background's children. It stays transparent until a caller gives it a colour.
                ringRt.SetAsFirstSibling();
                ringRt.anchorMin = Vector2.zero;
                ringRt.anchorMax = Vector2.one;
                ringRt.offsetMin = new Vector2(-2f, -2f);
                ringRt.offsetMax = new Vector2(2f, 2f);
                ringOut = ringRt.gameObject.AddComponent<Image>();
                ringOut.sprite = circleSp;
                ringOut.color = Color.clear;
                ringOut.raycastTarget = false;

                // Looks up the child named "Mask" that MakeRoundButton creates when maskIcon is
                // true, so the overlay is clipped to the icon's circle. If that child is missing
                // the overlay falls back to the button itself, so the two names must stay in step.
                Transform maskTr = btnRt.Find("Mask");
                RectTransform cdRt = new GameObject("CdMask").AddComponent<RectTransform>();
                cdRt.SetParent(maskTr != null ? maskTr : btnRt, false);
                StretchFull(cdRt);
                cdMaskOut = cdRt.gameObject.AddComponent<Image>();
                cdMaskOut.sprite = circleSp;
                // A radial fill from the top, counter-clockwise, starting empty. A caller sets
                // fillAmount between 0 and 1 to shade that share of the circle in 70% black.
                cdMaskOut.type = Image.Type.Filled;
                cdMaskOut.fillMethod = Image.FillMethod.Radial360;
                cdMaskOut.fillOrigin = (int)Image.Origin360.Top;
                cdMaskOut.fillClockwise = false;
                cdMaskOut.fillAmount = 0f;
                cdMaskOut.color = new Color(0f, 0f, 0f, 0.7f);
                cdMaskOut.raycastTarget = false;

                // The caption is 8 px wider than the button and anchored bottom-centre, 3 px below
                // the button's lower edge, so it can extend past the sides.
                lblOut = owner.MakeText(btnRt, "Lbl", Vector2.zero, new Vector2(sz + 8f, 14f), 8, TextAnchor.LowerCenter, new Color(0.95f, 0.94f, 0.88f, 1f), true);
                RectTransform lblRt = lblOut.rectTransform;
                lblRt.anchorMin = new Vector2(0.5f, 0f);
                lblRt.anchorMax = new Vector2(0.5f, 0f);
                lblRt.pivot = new Vector2(0.5f, 0f);
                lblRt.anchoredPosition = new Vector2(0f, -3f);
                lblOut.fontStyle = FontStyle.Bold;
                lblOut.text = caption;
                return btnRt;
            }

            /// <summary>
            /// The click sound plays even when the popup does not exist. The HUD is refreshed only
            /// after the popup's visibility actually flips.
            /// </summary>
            internal void TogglePkPopup()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                if (owner._hudPkPopupGo != null)
                {
                    owner._hudPkPopupGo.SetActive(!owner._hudPkPopupGo.activeSelf);
                    owner.RefreshCombatAssistHud();
                }
            }

            /// <summary>
            /// With no controller, the enum's default value is used, and the switch picks whichever
            /// case matches it. Any mode other than FreePvp or Murder gets the default-branch text.
            /// </summary>
            internal string PkModeTooltip()
            {
                RensarenPkCombatMode mode = owner.World?.PlayerCtrl != null ? owner.World.PlayerCtrl.PkCombatMode : default(RensarenPkCombatMode);
                string tip;
                switch (mode)
                {
                    case RensarenPkCombatMode.FreePvp:
                        tip = "Chế độ PK: Đối kháng (Đang bật)";
                        break;
                    case RensarenPkCombatMode.Murder:
                        tip = "Chế độ PK: Đồ sát (Đang bật)";
                        break;
                    default:
                        tip = "Chế độ PK: Hòa bình (Tắt PK)";
                        break;
                }
                return tip;
            }

            /// <summary>
            /// The HUD is refreshed after the toggle attempt whatever its outcome, and even when
            /// World is null.
            /// </summary>
            internal void ToggleNasrun()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                owner.World?.TryToggleNasrunAwakening();
                owner.RefreshCombatAssistHud();
            }

            /// <summary>
            /// The checks run in priority order: no stats, no spirit equipped (avatarSpiritId &lt;=
            /// 0), awakened with time left, cooldown, ready. Awakened is tested before cooldown, so
            /// an active form shows its remaining time even if a cooldown value is also set. A
            /// cooldown of 0.05 s is under the 0.1 threshold and counts as ready. The color tags
            /// only render where the Text has rich text enabled.
            /// </summary>
            internal string NasrunTooltip()
            {
                RensarenPlayerStats stats = owner.World?.Stats;
                if (stats == null || stats.CharData == null)
                {
                    return "Kích hoạt kỹ năng Linh Hồn Ác Quỷ (Nasrun).";
                }
                if (stats.CharData.avatarSpiritId <= 0)
                {
                    return "<color=#ff8878>Chưa trang bị Linh Hồn Ác Quỷ (Nasrun) trong túi Avatar (I)!</color>";
                }
                if (stats.IsNasrunAwakened)
                {
                    return "<color=#ff9888>Đang Biến Hình Ác Quỷ (" + FormatCompactSec(stats.NasrunRemainingSec) + ")</color>\n+20% Sát thương • +10% Tốc độ • Chế độ Bay!";
                }
                if (stats.NasrunCooldownSec > 0.1f)
                {
                    return "Đang hồi chiêu Nasrun (" + FormatCompactSec(stats.NasrunCooldownSec) + ").";
                }
                return "<color=#88ff99>Sẵn sàng biến hình Ác Quỷ!</color>\n+20% Sát thương • +10% Tốc độ (10 phút).";
            }

            internal void OpenCharacter()
            {
                owner.ToggleWindow("char");
            }

            internal void OpenInventory()
            {
                owner.ToggleWindow("inv");
            }

            internal void OpenSkills()
            {
                owner.ToggleWindow("skill");
            }
        }

        /// <summary>Click handlers for one quick slot on the current page.</summary>
        private sealed class QuickSlotScope
        {
            /// <summary>
            /// Used to ignore a click that ends a drag on this slot.
            /// </summary>
            public RensarenQuickSlotHandler dropHandler;
            /// <summary>
            /// Index within the current page. The global slot is _quickPage * QuickSlotsPerPage +
            /// capturedIdx, so page 1, index 3 maps to QuickSlotsPerPage + 3. The page is read at
            /// click time, so one scope serves every page.
            /// </summary>
            public int capturedIdx;
            public DeferredHudScope hud;

            internal void UseSlot()
            {
                // A click that follows a drag is swallowed, so dropping something onto the slot
                // does not also use it.
                if (dropHandler.WasRecentlyDragged())
                {
                    return;
                }
                RensarenAudioManager.Instance?.PlayUiClick();
                hud.owner.World?.UseQuickSlot(hud.owner._quickPage * RensarenWorldManager.QuickSlotsPerPage + capturedIdx);
            }

            /// <summary>
            /// No drag check or sound here. The quick bar is redrawn right after the slot is
            /// cleared.
            /// </summary>
            internal void ClearSlot()
            {
                hud.owner.World?.ClearQuickSlot(hud.owner._quickPage * RensarenWorldManager.QuickSlotsPerPage + capturedIdx);
                hud.owner.RefreshQuickBar();
            }
        }

        /// <summary>Click handlers for one weapon quick slot.</summary>
        private sealed class WeaponSlotScope
        {
            /// <summary>
            /// Passed directly as the weapon slot index, with no page offset.
            /// </summary>
            public int capW;
            public DeferredHudScope hud;

            internal void UseWeaponSlot()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                hud.owner.World?.UseWeaponQuickSlot(capW);
            }

            /// <summary>
            /// Plays the click sound, unlike QuickSlotScope.ClearSlot, and does not refresh the HUD
            /// itself.
            /// </summary>
            internal void ClearWeaponSlot()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                hud.owner.World?.ClearWeaponQuickSlot(capW);
            }
        }

        /// <summary>Click handler for one entry of the PK mode popup.</summary>
        private sealed class PkModeScope
        {
            public RensarenPkCombatMode capMode;
            public DeferredHudScope hud;

            /// <summary>
            /// Sets the captured mode, closes the popup if present, then refreshes the HUD. The
            /// refresh runs even when no controller took the mode.
            /// </summary>
            internal void SelectMode()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                hud.owner.World?.PlayerCtrl?.SetPkCombatMode(capMode, true);
                if (hud.owner._hudPkPopupGo != null)
                {
                    hud.owner._hudPkPopupGo.SetActive(false);
                }
                hud.owner.RefreshCombatAssistHud();
            }
        }

        /// <summary>Builds sections and rows of the main menu panel.</summary>
        private sealed class MainMenuScope
        {
            public RensarenWorldHudUI owner;
            /// <summary>
            /// Content rect that receives sections and rows in the order they are added, so their
            /// order in the hierarchy follows the call order.
            /// </summary>
            public RectTransform crt;

            internal void CloseMenu()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                // Unlike the row click handler, this does not check _mainMenuPanel for null.
                owner._mainMenuPanel.SetActive(false);
            }

            /// <summary>
            /// Adds a 24-px heading whose text is indented by two leading spaces. It has no Button
            /// and raycasting is off, so it takes no clicks.
            /// </summary>
            internal void AddSection(string secTitle)
            {
                GameObject secGo = new GameObject("Sec_" + secTitle);
                secGo.transform.SetParent(crt, false);
                LayoutElement secLe = secGo.AddComponent<LayoutElement>();
                secLe.minHeight = 24f;
                secLe.preferredHeight = 24f;
                Text secText = secGo.AddComponent<Text>();
                secText.font = owner._font;
                secText.fontSize = 12;
                secText.fontStyle = FontStyle.Bold;
                secText.alignment = TextAnchor.MiddleLeft;
                secText.color = new Color(0.92f, 0.8f, 0.46f, 1f);
                secText.text = "  " + secTitle;
                secText.raycastTarget = false;
            }

            /// <summary>
            /// Builds a 34-px clickable row with an icon at x = 8 and a label from x = 42 to 6 px
            /// short of the right edge. Its id, background, icon and label are kept in
            /// owner._menuDynamicRows.
            /// </summary>
            internal void AddRow(string rowId, string iconPath, string label, Action onClick, bool keepOpen = false)
            {
                GameObject rowGo = new GameObject("Row_" + rowId);
                rowGo.transform.SetParent(crt, false);
                LayoutElement rowLe = rowGo.AddComponent<LayoutElement>();
                rowLe.minHeight = 34f;
                rowLe.preferredHeight = 34f;
                Image rowBg = rowGo.AddComponent<Image>();
                rowBg.color = new Color(0.105f, 0.135f, 0.125f, 0.96f);

                GameObject iconGo = new GameObject("Icon");
                iconGo.transform.SetParent(rowGo.transform, false);
                RectTransform iconRt = iconGo.AddComponent<RectTransform>();
                iconRt.anchorMin = new Vector2(0f, 0.5f);
                iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.pivot = new Vector2(0f, 0.5f);
                iconRt.anchoredPosition = new Vector2(8f, 0f);
                iconRt.sizeDelta = new Vector2(26f, 26f);
                Image iconImg = iconGo.AddComponent<Image>();
                iconImg.sprite = UiSp(iconPath);
                iconImg.preserveAspect = true;
                // A missing sprite leaves a grey square as a placeholder instead of white.
                iconImg.color = iconImg.sprite != null ? Color.white : new Color(0.55f, 0.55f, 0.52f, 1f);
                iconImg.raycastTarget = false;

                GameObject labelGo = new GameObject("Label");
                labelGo.transform.SetParent(rowGo.transform, false);
                RectTransform labelRt = labelGo.AddComponent<RectTransform>();
                labelRt.anchorMin = Vector2.zero;
                labelRt.anchorMax = Vector2.one;
                labelRt.offsetMin = new Vector2(42f, 0f);
                labelRt.offsetMax = new Vector2(-6f, 0f);
                Text labelText = labelGo.AddComponent<Text>();
                labelText.font = owner._font;
                labelText.fontSize = 13;
                labelText.fontStyle = FontStyle.Normal;
                labelText.alignment = TextAnchor.MiddleLeft;
                labelText.color = new Color(0.95f, 0.96f, 0.95f, 1f);
                labelText.text = label;
                labelText.raycastTarget = false;

                Button rowBtn = rowGo.AddComponent<Button>();
                rowBtn.targetGraphic = rowBg;
                ColorBlock colors = rowBtn.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1.38f, 1.44f, 1.38f, 1f);
                colors.pressedColor = new Color(0.85f, 0.9f, 0.85f, 1f);
                rowBtn.colors = colors;
                // On click: play the sound, run the callback, refresh the menu states, then close
                // the panel unless keepOpen. The refresh comes before the close, so rows are
                // current when the panel stays open.
                rowBtn.onClick.AddListener(() =>
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    onClick?.Invoke();
                    owner.RefreshMainMenuStates();
                    if (!keepOpen && owner._mainMenuPanel != null)
                    {
                        owner._mainMenuPanel.SetActive(false);
                    }
                });
                // Each call appends an entry, so adding the same rowId twice gives two entries.
                owner._menuDynamicRows.Add((rowId, rowBg, iconImg, labelText));
            }

            /// <summary>
            /// Each opener passes a fixed window key to ToggleWindow.
            /// </summary>
            internal void OpenRanking() { owner.ToggleWindow("ranking"); }
            internal void OpenAction() { owner.ToggleWindow("action"); }
            internal void OpenQuest() { owner.ToggleWindow("quest"); }
            internal void OpenParty() { owner.ToggleWindow("party"); }
            internal void OpenPartyMatching() { owner.ToggleWindow("ptm"); }
            internal void OpenCommunity() { owner.ToggleWindow("commu"); }
            internal void OpenGuild() { owner.ToggleWindow("guild"); }
            internal void OpenAcademy() { owner.ToggleWindow("academy"); }
            internal void OpenJob() { owner.ToggleWindow("job"); }
            internal void OpenFortress() { owner.ToggleWindow("fortress"); }
            internal void OpenAlchemy() { owner.ToggleWindow("alchemy"); }
            internal void OpenStall() { owner.ToggleWindow("stall"); }
            internal void OpenStallNetwork() { owner.ToggleWindow("stallnet"); }
            internal void OpenPetAttack() { owner.ToggleWindow("pet_attack"); }
            internal void OpenPetGrab() { owner.ToggleWindow("pet_grab"); }
            internal void OpenRecover() { owner.ToggleWindow("recover"); }
            internal void OpenMall() { owner.ToggleWindow("mall"); }
            internal void OpenOptions() { owner.ToggleWindow("option"); }
        }

        /// <summary>Builds the frame and buttons of the death / revive dialog.</summary>
        private sealed class DeathModalScope
        {
            /// <summary>
            /// May be null; UiSprite then returns null and AddFramePiece adds nothing.
            /// </summary>
            public RensarenAssetCatalog cat;
            public RectTransform dBox;
            public RensarenWorldHudUI owner;
            /// <summary>
            /// If btnNorm is null, AddButton switches to a flat colour with a gold border and the
            /// Button's default transition.
            /// </summary>
            public Sprite btnNorm;
            public Sprite btnFoc;
            public Sprite btnPrs;

            /// <summary>
            /// Null-safe lookup of a UI sprite from the catalog by path.
            /// </summary>
            internal Sprite UiSprite(string p)
            {
                return cat?.GetUiSprite(p);
            }

            /// <summary>
            /// Looks for the messagebox sprite for the suffix first, then the frame sprite. If
            /// neither exists, the piece is skipped. Otherwise the piece is placed by the given
            /// anchors and offsets and is tiled unless tiled is false.
            /// </summary>
            internal void AddFramePiece(string n, string suffix, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, bool tiled = true)
            {
                Sprite sp = UiSprite("interface/messagebox/msgbox_window_" + suffix) ?? UiSprite("interface/frame/mframe_wnd_" + suffix);
                if (sp == null)
                {
                    return;
                }
                GameObject pieceGo = new GameObject(n);
                pieceGo.transform.SetParent(dBox, false);
                RectTransform pieceRt = pieceGo.AddComponent<RectTransform>();
                pieceRt.anchorMin = aMin;
                pieceRt.anchorMax = aMax;
                pieceRt.offsetMin = oMin;
                pieceRt.offsetMax = oMax;
                Image pieceImg = pieceGo.AddComponent<Image>();
                pieceImg.sprite = sp;
                pieceImg.type = tiled ? Image.Type.Tiled : Image.Type.Simple;
                pieceImg.raycastTarget = false;
            }

            /// <summary>
            /// Creates a 232 x 30 box anchored to the top centre of dBox, with yTop as its vertical
            /// anchored position. Sprites are swapped on hover, press and select when btnNorm is
            /// set, and the focus sprite is used for both highlighted and selected.
            /// </summary>
            internal void AddButton(string name, float yTop, string label, Action onClick)
            {
                RectTransform btnRt = owner.MakeBox(dBox, name, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, yTop), new Vector2(232f, 30f),
                    btnNorm != null ? Color.white : new Color(0.32f, 0.28f, 0.2f, 0.96f), 1f, false);
                Image btnImg = btnRt.GetComponent<Image>();
                if (btnNorm != null)
                {
                    btnImg.sprite = btnNorm;
                }
                else
                {
                    owner.AddGoldBorder(btnRt, new Color(0.76f, 0.66f, 0.38f, 0.9f));
                }
                Button btn = btnRt.gameObject.AddComponent<Button>();
                btn.targetGraphic = btnImg;
                if (btnNorm != null)
                {
                    btn.transition = Selectable.Transition.SpriteSwap;
                    btn.spriteState = new SpriteState { highlightedSprite = btnFoc, pressedSprite = btnPrs, selectedSprite = btnFoc };
                }
                btn.onClick.AddListener(() => onClick?.Invoke());
                // The label box is 220 wide and shifted 6 px right inside the 232-px button.
                Text btnText = owner.MakeSharpText(btnRt, "Label", new Vector2(6f, 0f), new Vector2(220f, 30f), 11, TextAnchor.MiddleCenter, new Color(0.98f, 0.95f, 0.84f, 1f), true);
                btnText.raycastTarget = false;
                btnText.text = label;
            }

            /// <summary>
            /// The modal is hidden before the respawn request, in both revive paths.
            /// </summary>
            internal void ReviveHere()
            {
                owner.HideDeathReviveModal();
                owner.World?.RespawnAtCurrentSpot();
            }

            internal void ReviveInCity()
            {
                owner.HideDeathReviveModal();
                owner.World?.RespawnInCurrentCity();
            }

            /// <summary>
            /// Hides the modal without respawning and shows the wait button. SetAsLastSibling makes
            /// it draw last among its siblings, and a toast explains how to choose again.
            /// </summary>
            internal void WaitForRevive()
            {
                if (owner._deathModal != null)
                {
                    owner._deathModal.SetActive(false);
                }
                if (owner._deathWaitBtnGo != null)
                {
                    owner._deathWaitBtnGo.SetActive(true);
                    owner._deathWaitBtnGo.transform.SetAsLastSibling();
                }
                owner.ShowToast("Đang chờ hồi sinh — nhấn nút Hồi sinh phía trên để chọn lại.", true);
            }
        }

        /// <summary>
        /// Holds a callback so a method can be bound as a listener before the action is known. Fire
        /// does nothing while onClick is null.
        /// </summary>
        private sealed class ClickRelay
        {
            public Action onClick;

            internal void Fire()
            {
                onClick?.Invoke();
            }
        }

        private sealed partial class TopBarScope
        {
            /// <summary>
            /// Like the other scopes, this holds the HUD instance that its handlers act on.
            /// </summary>
            public RensarenWorldHudUI owner;
            public RectTransform topBar;
            public Sprite pillOffSp;
            public RectTransform mPop;
        }
    }
}

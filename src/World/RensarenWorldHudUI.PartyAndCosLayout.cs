/*
 * Builds two HUD panels under _hudRoot: a draggable quick-party list with seven member slots, and
 * a small COS status panel, both created hidden. BuildQuickPartyHud creates every slot's widgets
 * once and stores them in _quickPartySlots. Its click, right-click and tooltip handlers look up
 * the slot's boundMember only when they fire, so they always reflect whatever member the slot
 * holds at that moment. Showing slots and filling them with data is left to RefreshQuickPartyHud.
 * Selecting a COS item stores the id and calls RefreshCosHud at once.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Creates the quick-party panel once: a header with lock, mode icon, open-party label and
        /// collapse button, a solo hint, and seven hidden slots. The panel root is also left
        /// inactive, so nothing shows until later code activates and binds the slots.
        /// </summary>
        void BuildQuickPartyHud()
        {
            const float ps = QuickPartySlotScale;
            const float slotStrideWithBuffs = QuickPartySlotStrideWithBuffs;
            const float cardW = QuickPartyCardW;
            const float hdrW = QuickPartyHdrW;
            const float colStepX = QuickPartyColStepX;
            // The nearly transparent Image (alpha 0.001) still catches raycasts, so the holder can
            // be dragged and clicked while looking invisible. The same trick is used on the header
            // label button.
            var holder = CreateChildRect(_hudRoot.transform, "QuickPartyHud", 8f, 112f, 158f, 390f);
            holder.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            _quickPartyRt = holder;
            _quickPartyRoot = holder.gameObject;
            _quickPartyDrag = MakeHudDraggable(holder, "HUD_QuickParty");

            var header = CreateChildRect(holder, "QpHeader", 2f, 0f, hdrW, 19f);
            header.gameObject.AddComponent<Image>().color = new Color(0.06f, 0.07f, 0.09f, 0.86f);
            AddGoldBorder(header, new Color(0.56f, 0.5f, 0.3f, 0.86f));

            var lockR = CreateChildRect(header, "BtnLock", 2f, 2f, 15f, 15f);
            _quickPartyLockImg = lockR.gameObject.AddComponent<Image>();
            // Falls back to the unlock sprite when the lock sprite does not load, so the button is
            // not left without an icon.
            _quickPartyLockImg.sprite = UiSp("interface/ifcommon/quickparty_move_lock.png") ?? UiSp("interface/ifcommon/quickparty_move_unlock.png");
            _quickPartyLockImg.color = Color.white; _quickPartyLockImg.raycastTarget = false;

            var modeR = CreateChildRect(header, "ModeIcon", 17f + 2f, 3f, 12f, 12f);
            _quickPartyModeImg = modeR.gameObject.AddComponent<Image>();
            _quickPartyModeImg.sprite = UiSp("interface/party/pt_association.png");
            _quickPartyModeImg.raycastTarget = false;

            // The label fills the header between the 32-unit left icon area and the collapse
            // button at the right edge. It is 52 units narrower than the header so the two do not
            // overlap.
            float hdrLabelW = hdrW - 52f;
            var hdrOpen = CreateChildRect(header, "BtnOpenParty", 32f, 0f, hdrLabelW, 19f);
            hdrOpen.gameObject.AddComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            hdrOpen.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                // Ending a drag over the header would otherwise also fire the click and toggle the
                // party window, so a recent drag cancels the click.
                if (_quickPartyDrag != null && _quickPartyDrag.WasRecentlyDragged()) return;
                RensarenAudioManager.Instance?.PlayUiClick(); ToggleWindow("party");
            });
            _quickPartyHdrText = this.MakeSharpText(hdrOpen, "Label", new Vector2(2f, -1f), new Vector2(hdrLabelW - 2f, 17f), 9, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.58f, 1f), true);
            _quickPartyHdrText.text = "Tổ đội (0/8)";

            var colBtn = CreateChildRect(header, "BtnCollapse", hdrW - 17f, 2f, 15f, 15f);
            colBtn.gameObject.AddComponent<Image>().color = new Color(0.14f, 0.16f, 0.2f, 0.9f);
            _quickPartyCollapseTxt = this.MakeSharpText(colBtn, "Arrow", new Vector2(0f, -1f), new Vector2(15f, 13f), 8, TextAnchor.MiddleCenter, new Color(0.92f, 0.94f, 0.98f, 1f), true);
            _quickPartyCollapseTxt.text = "▲";
            colBtn.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                // This only flips the flag. Showing or hiding the slots and changing the arrow are
                // left to RefreshQuickPartyHud.
                _quickPartyCollapsed = !_quickPartyCollapsed;
                RefreshQuickPartyHud();
            });

            var soloHint = CreateChildRect(holder, "SoloHint", 2f, 21f, QuickPartyHdrW, 22f);
            soloHint.gameObject.AddComponent<Image>().color = new Color(0.055f, 0.068f, 0.088f, 0.84f);
            AddGoldBorder(soloHint, new Color(0.42f, 0.44f, 0.36f, 0.78f));
            var soloTxt = MakeSharpText(soloHint, "Txt", new Vector2(4f, -2f), new Vector2(QuickPartyHdrW - 8f, 18f), 8, TextAnchor.MiddleCenter, new Color(0.76f, 0.92f, 1f, 1f), false);
            soloTxt.text = "Chờ đồng đội... (P)";
            var soloBtn = soloHint.gameObject.AddComponent<Button>();
            soloBtn.onClick.AddListener(() =>
            {
                if (_quickPartyDrag != null && _quickPartyDrag.WasRecentlyDragged()) return;
                RensarenAudioManager.Instance?.PlayUiClick(); ToggleWindow("party");
            });
            _quickPartySoloHintGo = soloHint.gameObject;
            // The solo hint starts hidden, and this method never activates it.
            _quickPartySoloHintGo.SetActive(false);

            // Sprites are loaded once before the loop and shared by all seven slots rather than
            // loaded per slot. Any that fail to load stay null, and the HP and MP bars below check
            // for that.
            var frameSprite = UiSp("interface/quickparty/qpt_window.png");
            var selectSprite = UiSp("interface/quickparty/qpt_grope_select.png");
            var portMaskSprite = UiSp("interface/quickparty/qpt_face.png");
            var farawaySprite = UiSp("interface/quickparty/qpt_face_faraway.png");
            var lowHpSprite = UiSp("interface/quickparty/qpt_face_warning.png");
            var hpBarSprite = UiSp("interface/quickparty/qpt_hp.png");
            var mpBarSprite = UiSp("interface/quickparty/qpt_mp.png");
            var leaderFlagSprite = UiSp("interface/ifcommon/com_pt_leader.png");
            var raceEuroSprite = UiSp("interface/ifcommon/com_kindred_china16.png");

            for (var slot = 0; slot < 7; slot++)
            {
                // Slots stack vertically from y = 22 with a fixed stride, so slot 3 starts at 22 +
                // 3 × stride. The stride leaves room for the buff strip under each frame.
                var slotY = 22f + slot * slotStrideWithBuffs;
                var slotRoot = CreateChildRect(holder, "QpSlot_" + slot, 3f, slotY, 148f, slotStrideWithBuffs);

                // The select glow is 3 units larger on each side than the frame and starts hidden,
                // so it can surround the frame when the slot is shown as selected.
                var glowGo = CreateChildRect(slotRoot, "SelectGlow", -3f, -3.5f, 152f, 44f); var glow = glowGo.gameObject.AddComponent<Image>(); glow.sprite = selectSprite; glow.color = Color.white; glow.raycastTarget = false; glowGo.gameObject.SetActive(false);
                var frameGo = CreateChildRect(slotRoot, "Frame", 0f, 0f, 146f, 42.5f); var frame = frameGo.gameObject.AddComponent<Image>(); frame.sprite = frameSprite; frame.color = Color.white; frame.raycastTarget = true;

                // The Mask with showMaskGraphic off clips the portrait and both overlays to the
                // shape of the face sprite without drawing the mask itself.
                var portMask = CreateChildRect(slotRoot, "PortMask", 4.75f, 4.75f, 26.5f, 26.5f); var portMaskImg = portMask.gameObject.AddComponent<Image>(); portMaskImg.sprite = portMaskSprite; portMaskImg.raycastTarget = false; portMask.gameObject.AddComponent<Mask>().showMaskGraphic = false;
                var portImgGo = CreateChildRect(portMask, "Portrait", 0f, 0f, 26.5f, 26.5f); var portImg = portImgGo.gameObject.AddComponent<Image>(); portImg.color = Color.white; portImg.raycastTarget = false;
                var faraway = CreateChildRect(portMask, "FarawayOverlay", 0f, 0f, 26.5f, 26.5f); var farawayImg = faraway.gameObject.AddComponent<Image>(); farawayImg.sprite = farawaySprite; farawayImg.color = Color.white; farawayImg.raycastTarget = false; faraway.gameObject.SetActive(false);
                var warn = CreateChildRect(portMask, "LowHpWarn", 0f, 0f, 26.5f, 26.5f); var warnImg = warn.gameObject.AddComponent<Image>(); warnImg.sprite = lowHpSprite; warnImg.color = new Color(1f, 1f, 1f, 0.65f); warnImg.raycastTarget = false; warn.gameObject.SetActive(false);

                var raceMark = CreateChildRect(slotRoot, "RaceMark", -1.5f, 1f, 14f, 14f); var raceImg = raceMark.gameObject.AddComponent<Image>(); raceImg.sprite = raceEuroSprite; raceImg.preserveAspect = true; raceImg.raycastTarget = false;

                var lvPill = CreateChildRect(slotRoot, "LvPill", 2.5f, 34.5f, 31f, 12.2f); var lvBg = lvPill.gameObject.AddComponent<Image>(); lvBg.color = new Color(0.06f, 0.075f, 0.1f, 0.92f); lvBg.raycastTarget = false; AddGoldBorder(lvPill, new Color(0.64f, 0.54f, 0.28f, 0.85f));
                // Font size is 9 scaled by the slot scale, rounded and never below 8. The
                // skip-localization tag keeps the number from being translated.
                var lvText = MakeSharpText(lvPill, "Lv", Vector2.zero, new Vector2(31f, 12.2f), Mathf.Max(8, Mathf.RoundToInt(9f * ps)), TextAnchor.MiddleCenter, new Color(1f, 0.93f, 0.62f, 1f), true); lvText.raycastTarget = false; lvText.gameObject.AddComponent<RensarenSkipLocalizationTag>();

                var leaderFlag = CreateChildRect(slotRoot, "LeaderFlag", 28f, 5f, 11f, 11f); var leaderImg = leaderFlag.gameObject.AddComponent<Image>(); leaderImg.sprite = leaderFlagSprite; leaderImg.preserveAspect = true; leaderImg.raycastTarget = false;
                leaderFlag.gameObject.SetActive(false);

                // RectMask2D cuts off long names at 104 units, so they cannot run past the frame.
                var nameClip = CreateChildRect(slotRoot, "NameClip", 40f, 3f, 141f - 37f, 14.5f);
                nameClip.gameObject.AddComponent<RectMask2D>();
                var nameStr = MakeSharpText(nameClip, "Name", Vector2.zero, new Vector2(141f - 37f, 14.5f), Mathf.Max(9, Mathf.RoundToInt(14f * 0.64f)), TextAnchor.MiddleLeft, Color.white, true); nameStr.gameObject.AddComponent<RensarenSkipLocalizationTag>();

                var hpBg = CreateChildRect(slotRoot, "HpBar", 39f, 20.8f, 101f, 4f);
                // A horizontal filled image anchored left lets later code show HP as fillAmount
                // from 0 to 1 without resizing the rect.
                var hpFill = hpBg.gameObject.AddComponent<Image>(); hpFill.sprite = hpBarSprite; hpFill.type = Image.Type.Filled; hpFill.fillMethod = Image.FillMethod.Horizontal; hpFill.fillOrigin = (int)Image.OriginHorizontal.Left;
                // Without the bar sprite, the fill falls back to a flat tint so the bar stays
                // visible.
                hpFill.color = hpBarSprite != null ? Color.white : new Color(QuickPartySlotScale, 0.16f, 0.16f, 1f); hpFill.raycastTarget = false;
                var mpBg = CreateChildRect(slotRoot, "MpBar", 39f, 26.2f, 101f, 4f);
                var mpFill  = mpBg.gameObject.AddComponent<Image>(); mpFill.sprite = mpBarSprite; mpFill.type = Image.Type.Filled; mpFill.fillMethod = Image.FillMethod.Horizontal; mpFill.fillOrigin = (int)Image.OriginHorizontal.Left;
                mpFill.color = mpBarSprite != null ? Color.white : new Color(0.20f, 0.50f, 0.96f, 1f); mpFill.raycastTarget = false;

                var buffStripRt = CreateChildRect(slotRoot, "BuffStrip", 39f, 32.2f, 101f + 2f, 14f);
                var buffIcons = new Image[7]; var buffBorders = new Image[7]; var buffMoreDots = new GameObject[7]; var titlesArr = new string[7]; var bodiesArr = new string[7];
                for (var bi = 0; bi < 7; bi++)
                {
                    // Each buff cell is 13 units wide and placed 14.5 units apart, so cell 6
                    // starts at 87 and ends at 100, inside the 103-unit strip.
                    var bSlot = CreateChildRect(buffStripRt, "B_" + bi, bi * (13f + 1.5f), 0f, 13f, 13f);
                    var bBorder = bSlot.gameObject.AddComponent<Image>(); bBorder.color = new Color(0.08f, 0.10f, 0.14f, 0.94f); AddGoldBorder(bSlot, new Color(0.68f, 0.58f, 0.3f, 0.86f));
                    var bIcGo = CreateChildRect(bSlot, "Ic", 1f, 1f, 13f - 2f, 13f - 2f);
                    var bIc = bIcGo.gameObject.AddComponent<Image>(); bIc.color = Color.white; bIc.preserveAspect = true; bIc.raycastTarget = false;
                    var dotsGo = new GameObject("MoreDots"); dotsGo.transform.SetParent(bSlot, false);
                    var dotsRt = dotsGo.AddComponent<RectTransform>(); StretchFull(dotsRt);
                    // Three 2-unit dots sit at x = 2.6, 5.5 and 8.4. The dot holder starts hidden.
                    for (var d = 0; d < 3; d++) { var dx = 2.6f + d * (2f + 0.9f); var dotGo = CreateChildRect(dotsRt, "D" + d, dx, 5.4f, 2f, 2f); var dotImg = dotGo.gameObject.AddComponent<Image>(); dotImg.color = new Color(1f, QuickPartySlotScale, 0.44f, 1f); dotImg.raycastTarget = false; }
                    dotsGo.SetActive(false);

                    // The closures need copies, because a C# for-loop variable is one variable
                    // shared across iterations. Capturing slot or bi directly would read 7 once
                    // the loops finish and go out of range.
                    var capS = slot; var capB = bi;
                    var bTip = bSlot.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                    // Tooltip text is read when the tooltip is shown, from the slot's current
                    // title and body arrays. A missing slot or array gives an empty string.
                    bTip.Configure(this, () => _quickPartySlots[capS]?.buffTitles?[capB] ?? "", () => _quickPartySlots[capS]?.buffBodies?[capB] ?? "");
                    bSlot.gameObject.SetActive(false);
                    buffBorders[bi] = bBorder; buffIcons[bi] = bIc; buffMoreDots[bi] = dotsGo;
                }

                // The slot's widget references and its buff arrays are bundled here. Refresh code
                // reaches these widgets only through _quickPartySlots.
                var slotUi = new QuickPartySlotUi { root = slotRoot.gameObject, rootRt = slotRoot, selectGlow = glow, frameImg = frame, portraitImg = portImg, farawayOverlayImg = farawayImg, lowHpWarnImg = warnImg, raceMarkImg = raceImg, leaderFlagImg = leaderImg, nameText = nameStr, levelText = lvText, hpFill = hpFill, mpFill = mpFill, buffStripGo = buffStripRt.gameObject, buffIcons = buffIcons, buffBorders = buffBorders, buffMoreDots = buffMoreDots, buffTitles = titlesArr, buffBodies = bodiesArr };
                _quickPartySlots[slot] = slotUi;

                int capturedIdx = slot;
                frameGo.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    if (_quickPartyDrag != null && _quickPartyDrag.WasRecentlyDragged()) return;
                    var slUi = _quickPartySlots[capturedIdx];
                    // Empty slots with no bound member name ignore the click entirely, without
                    // even playing the click sound.
                    if (slUi == null || string.IsNullOrEmpty(slUi.boundMemberName)) return;

                    RensarenAudioManager.Instance?.PlayUiClick();
                    var memberMap = _windows?.MenuFeatures;
                    if (memberMap != null)
                    {
                        memberMap.SelectQuickPartyMember(slUi.boundMemberName);

                        var mInfo = slUi.boundMember;
                        if (mInfo != null)
                        {
                            // Three cases: a near member shows distance. A member farther than
                            // 5000 units is in another area and shows cityName. Otherwise the
                            // member is far in the same area. For example, a distance of 6000
                            // gives the other-area message, while 240 gives the far message with
                            // 120 m.
                            if (mInfo.isNear)
                            {
                                // The on-screen distance is half the raw distanceToPlayer,
                                // rounded, so 87 shows as 44 m.
                                ShowToast($"Đã chọn đồng đội: {mInfo.name} (Ở gần • {Mathf.RoundToInt(mInfo.distanceToPlayer * 0.5f)}m)");
                            }
                            else if (mInfo.distanceToPlayer > 5000f)
                            {
                                ShowToast($"Đồng đội {mInfo.name} đang ở khu vực khác ({mInfo.cityName}) — ngoài tầm hỗ trợ!");
                            }
                            else
                            {
                                ShowToast($"Đồng đội {mInfo.name} đang ở xa ({Mathf.RoundToInt(mInfo.distanceToPlayer * 0.5f)}m) — ngoài tầm hỗ trợ!");
                            }
                        }
                    }
                });

                var frameDbl = frameGo.gameObject.AddComponent<RensarenPointerRightClick>();
                frameDbl.OnDoubleClick = () => ToggleWindow("party");
                // Right-click on a far member calls GatherPartyMembersNearPlayer and does not open
                // the window. For a near member or an empty slot, it toggles the party window.
                frameDbl.OnRightClick = () =>
                {
                    var sl = _quickPartySlots[capturedIdx];
                    var mInfo = sl?.boundMember;
                    if (mInfo != null && !mInfo.isNear)
                    {
                        _windows?.MenuFeatures?.GatherPartyMembersNearPlayer();
                        return;
                    }
                    ToggleWindow("party");
                };

                var qpTip = frameGo.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                qpTip.Configure(
                    this,
                    () =>
                    {
                        var sl = _quickPartySlots[capturedIdx];
                        var mInfo = sl?.boundMember;
                        if (mInfo == null) return "";
                        // The leader is matched by name against ActivePartyLeader. If MenuFeatures
                        // is missing, nobody is marked as leader.
                        bool isLeader = _windows?.MenuFeatures != null && mInfo.name == _windows.MenuFeatures.ActivePartyLeader;
                        return isLeader ? $"★ {mInfo.name} (Đội trưởng • Cấp {mInfo.level})" : $"{mInfo.name} (Cấp {mInfo.level})";
                    },
                    () =>
                    {
                        var sl = _quickPartySlots[capturedIdx];
                        var mInfo = sl?.boundMember;
                        if (mInfo == null) return "";
                        // Only race 1 gets the first label. Any other value, including 0, gets the
                        // second.
                        string raceStr = mInfo.race == 1 ? "Châu Âu" : "Trung Hoa";
                        string guildStr = string.IsNullOrEmpty(mInfo.guild) ? "" : $"\nBang hội: <color=#ffd866>{mInfo.guild}</color>";
                        // The status line uses the same 5000-unit split and halved distance as the
                        // click toast, so the two texts agree.
                        string nearStr = mInfo.isNear
                            ? $"<color=#78ff9c>● Đang ở gần ({Mathf.RoundToInt(mInfo.distanceToPlayer * 0.5f)}m — Nhận chia KN & Buff)</color>"
                            : (mInfo.distanceToPlayer > 5000f ? "<color=#88b0e8>○ Khác khu vực (" + mInfo.cityName + ") — Ngoài tầm hỗ trợ</color>"
                                                              : $"<color=#88b0e8>○ Đang ở xa ({Mathf.RoundToInt(mInfo.distanceToPlayer * 0.5f)}m) — Ngoài tầm hỗ trợ</color>");
                        // HP and MP are shown as whole percentages, for example hpPct 0.456 shows
                        // 46%. For far members the numbers are replaced, since they are not being
                        // updated.
                        string hpMpStr = mInfo.isNear
                            ? $"Sinh lực: <color=#ff7878>{Mathf.RoundToInt(mInfo.hpPct * 100f)}%</color>   •   Nội lực: <color=#78c8ff>{Mathf.RoundToInt(mInfo.mpPct * 100f)}%</color>"
                            : "<color=#9aa4b2>Sinh lực / Nội lực: Tạm dừng cập nhật (Ở xa)</color>";
                        string footerStr = mInfo.isNear ? "<color=#88ff99>Nhấp chọn • Nhấp đúp mở Tổ đội (P)</color>" : "<color=#88d8ff>Chuột phải để Tập hợp gần bạn • Nhấp đúp mở Tổ đội (P)</color>";
                        return $"Chủng tộc: {raceStr}  •  Vai trò: {mInfo.role}{guildStr}\n{nearStr}\n{hpMpStr}\n{footerStr}";
                    });
                // Each slot starts hidden. Refresh code must activate only the slots that have
                // members.
                slotRoot.gameObject.SetActive(false);
            }
            _quickPartyRoot.SetActive(false);
        }

        /// <summary>
        /// Creates the COS panel pinned to the top-right corner of _hudRoot and leaves it inactive.
        /// Its contents and visibility are left to other code, such as RefreshCosHud.
        /// </summary>
        void BuildCosStatusHud()
        {
            var parent = _hudRoot.transform;

            var hudGo = new GameObject("CosStatusHud");
            hudGo.transform.SetParent(parent, false);

            var rt = hudGo.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(1f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            // With anchor and pivot both at the top-right, the offset places the panel's own
            // top-right corner 172 units left of and 72 units below the screen corner.
            rt.pivot = new Vector2(1f, 1f);
            rt.anchoredPosition = new Vector2(-172f, -72f);
            rt.sizeDelta = new Vector2(96f, 64f);

            _cosHudRt = rt;
            _cosHudRoot = hudGo;

            var body = CreateChildRect(rt, "ScaleWrap", 0f, 0f, 120f, 80f);
            // The 120×80 body scaled by 0.82 becomes about 98×66, close to the 96×64 outer rect.
            body.localScale = new Vector3(0.82f, 0.82f, 1f);
            _cosHudBody = body;

            // The drag handle is set to null, so this panel gets no drag support here.
            _cosHudDrag = null;
            _cosHudRoot.SetActive(false);
        }

        public int SelectedCosHudItemId => _selectedCosHudItemId;

        public void SelectCosHudItem(int itemId)
        {
            // The id is stored without checking whether it changed, and the HUD is redrawn right
            // away to show the new selection.
            _selectedCosHudItemId = itemId;
            RefreshCosHud();
        }
    }
}

/*
 * Builds the player mini-info block of the HUD and fills its quick-stat dropdown.
 * BuildPlayerMiniInfo runs once and creates a draggable panel holding a frame, a masked portrait,
 * five orbs with flame overlays, a toggle button, name and level text, HP and MP bars with caution
 * effects, and a hidden stat dropdown. It also creates a separate draggable grid for buff icons.
 * It stores the images, texts and buttons in fields of the partial class, so other code can update
 * them later; many overlays start inactive or at zero alpha. RefreshPmiCInfoDropdown reads
 * World.Stats into the dropdown texts, and it does nothing until those fields exist and the
 * dropdown is open.
 */
using System;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;
using Image = UnityEngine.UI.Image;
using Button = UnityEngine.UI.Button;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Children are created in back-to-front order, because each new sibling draws above the
        /// ones before it. Most sizes and offsets are base values multiplied by 1.35; for example,
        /// 297 is 220 × 1.35 and 102.6 is 76 × 1.35.
        /// </summary>
        private void BuildPlayerMiniInfo()
        {
            // The panel image is almost fully transparent, but it is still a Graphic with raycasts
            // on, which gives MakeHudDraggable a surface to grab while nothing visible is drawn.
            RectTransform rt = CreateChildRect(_hudRoot.transform, "PlayerMiniInfo", 8f, 6f, 297f, 102.6f);
            Image panelBg = rt.gameObject.AddComponent<Image>();
            panelBg.color = new Color(0f, 0f, 0f, 0.001f);
            MakeHudDraggable(rt, "HUD_PlayerMiniInfo");
            // The shared additive material is copied before _Boost is set, so the change affects
            // only this block's flames and not other users of the shared material.
            Material pmiBurnMat = RensarenWorldWindowsUI.GetUiAdditiveMaterial();
            if (pmiBurnMat != null)
            {
                _pmiBurnAdditiveMat = new Material(pmiBurnMat);
                if (_pmiBurnAdditiveMat.HasProperty("_Boost"))
                    _pmiBurnAdditiveMat.SetFloat("_Boost", 1f);
            }
            RectTransform glowRt = CreateChildRect(rt, "HwanFrameGlow", -5.4f, -4.05f, 297f, 108f);
            _pmiHwanFrameGlow = glowRt.gameObject.AddComponent<Image>();
            // Every sprite here first tries PmiOrigSp; the path-based UiSp lookup is used only
            // when that returns null.
            _pmiHwanFrameGlow.sprite = PmiOrigSp("pmi_jahwan_glow") ?? UiSp("interface/playerminiinfo/pmi_jahwan_glow.png");
            _pmiHwanFrameGlow.color = new Color(1f, 1f, 1f, 0f);
            _pmiHwanFrameGlow.raycastTarget = false;
            glowRt.gameObject.SetActive(false);
            RectTransform frameRt = CreateChildRect(rt, "PmiFrame", 0f, 0f, 297f, 102.6f);
            Image frameImg = frameRt.gameObject.AddComponent<Image>();
            frameImg.sprite = PmiOrigSp("pmi_window") ?? UiSp("interface/playerminiinfo/pmi_window.png");
            frameImg.color = Color.white;
            frameImg.raycastTarget = false;

            // The Mask clips the portrait and both face overlays to the shape of this sprite.
            // Because showMaskGraphic is false, the mask sprite itself is never drawn, and the
            // minimap alpha sprite is the last fallback shape.
            RectTransform maskRt = CreateChildRect(frameRt, "PortraitMask", 20.25f, 9.45f, 64.8f, 64.8f);
            Image maskImg = maskRt.gameObject.AddComponent<Image>();
            maskImg.sprite = PmiOrigSp("pmi_face") ?? UiSp("interface/playerminiinfo/pmi_face.png") ?? UiSp("interface/minimap/mm_alpha.png");
            maskImg.color = Color.white;
            maskImg.raycastTarget = false;
            Mask portraitMask = maskRt.gameObject.AddComponent<Mask>();
            portraitMask.showMaskGraphic = false;

            // The portrait is the only image in the masked group that takes raycasts. The two
            // overlays added after it set raycastTarget false, so clicks pass through them and
            // still reach this Button.
            RectTransform portraitRt = CreateChildRect(maskRt, "Portrait", 0f, 0f, 64.8f, 64.8f);
            _pmiPortrait = portraitRt.gameObject.AddComponent<Image>();
            _pmiPortrait.sprite = UiSp("interface/character/char_ch_man1.png");
            _pmiPortrait.preserveAspect = true;
            _pmiPortrait.color = Color.white;
            _pmiPortrait.raycastTarget = true;
            Button portraitBtn = portraitRt.gameObject.AddComponent<Button>();
            portraitBtn.onClick.AddListener(() => TogglePanel(1));

            RectTransform warnRt = CreateChildRect(maskRt, "LowHpWarnGlow", 0f, 0f, 64.8f, 64.8f);
            _pmiLowHpWarnGlow = warnRt.gameObject.AddComponent<Image>();
            _pmiLowHpWarnGlow.sprite = PmiOrigSp("pmi_face_warning") ?? UiSp("interface/playerminiinfo/pmi_face_warning.png");
            _pmiLowHpWarnGlow.color = new Color(1f, 1f, 1f, 0.55f);
            _pmiLowHpWarnGlow.raycastTarget = false;
            warnRt.gameObject.SetActive(false);
            // This overlay starts inactive and at zero alpha, so nothing shows until other code
            // enables it and raises its alpha.
            RectTransform zfgRt = CreateChildRect(maskRt, "ZerkFaceGlow", 0f, 0f, 64.8f, 64.8f);
            _pmiZerkFaceGlow = zfgRt.gameObject.AddComponent<Image>();
            _pmiZerkFaceGlow.sprite = PmiOrigSp("pmi_jahwan_face") ?? UiSp("interface/playerminiinfo/pmi_jahwan_face.png");
            _pmiZerkFaceGlow.color = new Color(1f, 1f, 1f, 0f);
            _pmiZerkFaceGlow.raycastTarget = false;
            zfgRt.gameObject.SetActive(false);

            // These are unscaled positions for the five orbs and are multiplied by 1.35 in the
            // loop; for example, (7, 13) becomes (9.45, 17.55).
            Vector2[] orbOffsets = new Vector2[]
            {
                new Vector2(7f, 13f), new Vector2(4f, 28f), new Vector2(7f, 43f), new Vector2(17f, 54f), new Vector2(31f, 60f)
            };
            Sprite orbSprite = PmiOrigSp("pmi_jahwan") ?? UiSp("interface/playerminiinfo/pmi_jahwan.png");
            // The loop writes five entries, so _zerkOrbs must hold at least five slots.
            for (int i = 0; i < 5; i++)
            {
                RectTransform orbRt = CreateChildRect(frameRt, $"ZerkOrb_{i}", orbOffsets[i].x * 1.35f, orbOffsets[i].y * 1.35f, 10.8f, 10.8f);
                Image orbImg = orbRt.gameObject.AddComponent<Image>();
                orbImg.sprite = orbSprite;
                orbImg.color = Color.white;
                orbImg.raycastTarget = false;
                _zerkOrbs[i] = orbImg;
            }

            RectTransform zerkBtnRt = CreateChildRect(frameRt,
                "ZerkBtn", 43.2f, -6.75f, 32f, 32f);
            _zerkBtnImg = zerkBtnRt.gameObject.AddComponent<Image>();
            _zerkBtnImg.sprite = PmiOrigSp("pmi_jahwan_button") ?? UiSp("interface/playerminiinfo/pmi_jahwan_button.png");
            _zerkBtnImg.color = Color.white;
            _zerkBtn = zerkBtnRt.gameObject.AddComponent<Button>();
            _zerkBtn.targetGraphic = _zerkBtnImg;
            ApplyPmiOrigButtonStates(_zerkBtn, "pmi_jahwan_button");
            _zerkBtn.onClick.AddListener(() => ToggleZerkMode());

            // Both flame animations are cut from sheets into eight 64×48 cells. Only the first
            // frame of the first sheet is assigned here, and it is skipped when the sheet is
            // missing or empty.
            _pmiBurnFrames1 = PmiOrigSheetExactCell("pmi_jahwan_burn", 8, 64, 48);
            _pmiBurnFrames2 = PmiOrigSheetExactCell("pmi_jahwan_02_burn", 8, 64, 48);
            // Each flame offset equals the matching orb offset plus (-5, -19) before the same 1.35
            // scaling; for example, the orb at (7, 13) gets its flame at (2, -6). This positions
            // the 28.8×50.4 flame around its 10.8×10.8 orb.
            Vector2[] orbFlameOffsets = new Vector2[]
            {
                new Vector2(2f, -6f), new Vector2(-1f, 9f), new Vector2(2f, 24f), new Vector2(12f, 35f), new Vector2(26f, 41f)
            };
            for (int i = 0; i < 5; i++)
            {
                RectTransform flameRt = CreateChildRect(frameRt, $"ZerkOrbFlame_{i}", orbFlameOffsets[i].x * 1.35f, orbFlameOffsets[i].y * 1.35f, 28.8f, 50.4f);
                Image flameImg = flameRt.gameObject.AddComponent<Image>();
                if (_pmiBurnFrames1 != null && _pmiBurnFrames1.Length > 0) flameImg.sprite = _pmiBurnFrames1[0];
                // The material choice prefers the boosted copy, then the shared additive material,
                // and otherwise leaves the image's default material in place.
                if (_pmiBurnAdditiveMat != null)
                    flameImg.material = _pmiBurnAdditiveMat;
                else if (pmiBurnMat != null)
                    flameImg.material = pmiBurnMat;
                // Flames start inactive and fully transparent, so the same fade-in code path can
                // run whether or not any frames were loaded.
                flameImg.color = new Color(1f, 1f, 1f, 0f);
                flameImg.raycastTarget = false;
                flameRt.gameObject.SetActive(false);
                _zerkOrbFlames[i] = flameImg;
            }

            RectTransform leaderMarkRt = CreateChildRect(frameRt, "PartyLeaderMark", 71.55f, 16.2f, 16.2f, 16.2f);
            _pmiPartyLeaderMark = leaderMarkRt.gameObject.AddComponent<Image>();
            _pmiPartyLeaderMark.sprite = PmiOrigSp("com_pt_leader") ?? UiSp("interface/ifcommon/com_pt_leader.png");
            _pmiPartyLeaderMark.color = Color.white;
            _pmiPartyLeaderMark.raycastTarget = false;
            leaderMarkRt.gameObject.SetActive(false);
            // This button only opens or closes the quick-stat dropdown; the character window is
            // opened through the portrait click instead.
            RectTransform btnCInfo = CreateChildRect(frameRt, "BtnCInfo", 55.350002f, 75.6f, 20.25f, 20.25f);
            Image cInfoImg = AddRensarenSprite(btnCInfo, PmiOrigSp("pmi_button") ?? UiSp("interface/playerminiinfo/pmi_button.png"), Color.white, true);
            Button cInfoBtn = btnCInfo.gameObject.AddComponent<Button>();
            cInfoBtn.targetGraphic = cInfoImg;
            ApplyPmiOrigButtonStates(cInfoBtn, "pmi_button");
            cInfoBtn.onClick.AddListener(TogglePmiCInfoDropdown);
            // The tooltip title and body are supplied as callbacks rather than fixed strings.
            btnCInfo.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(this,
                () => "Bảng chỉ số nhanh (PMI)",
                () => "Nhấp để mở rộng hoặc thu gọn bảng chỉ số nhanh ngay dưới thanh HP/MP (nhấp ảnh chân dung hoặc phím C để mở cửa sổ Nhân vật).");

            RectTransform raceMark = CreateChildRect(frameRt, "RaceMark", 71.55f, 55.350002f, 24.3f, 24.3f);
            _pmiRaceMark = raceMark.gameObject.AddComponent<Image>();
            _pmiRaceMark.sprite = PmiOrigSp("com_kindred_china") ?? UiSp("interface/ifcommon/com_kindred_china.png");
            _pmiRaceMark.preserveAspect = true;
            _pmiRaceMark.color = Color.white;
            _pmiRaceMark.raycastTarget = true;
            // For the race mark, the title and body come from method groups, so the tooltip text
            // can follow the current character. The race mark takes raycasts so the tooltip
            // component can receive pointer events.
            raceMark.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(this, PmiRaceTooltipTitle, PmiRaceTooltipBody);

            _pmiNameText = CreateHudText(frameRt, "Name", 95.85f, 4.05f, 110.700005f, 21.6f, 11, TextAnchor.MiddleLeft, Color.white, true);

            RectTransform plusRt = CreateChildRect(frameRt, "StatPlusBtn", 202.5f, 4.05f, 16.2f, 16.2f);
            AddRensarenSprite(plusRt, PmiOrigSp("com_plus_button") ?? UiSp("interface/ifcommon/com_plus_button.png"), Color.white, true);
            _pmiPlusBtn = plusRt.gameObject.AddComponent<Button>();
            // The plus button does not toggle a panel directly; it hands off to
            // BeginWindowDragClick with the CharacterStats window type.
            _pmiPlusBtn.onClick.AddListener(() => BeginWindowDragClick(UiWindowType.CharacterStats));

            _pmiLvText = CreateHudText(frameRt, "Level", 220.05f, 6.75f, 38.7f, 15.3f, 10, TextAnchor.MiddleRight, new Color(1f, 0.85f, 0.33f, 1f), true);

            RectTransform hpBarRt = CreateChildRect(frameRt, "HpBar", 106.65f, 33.75f, 124.65f, 12.15f);
            _pmiHpFill = hpBarRt.gameObject.AddComponent<Image>();
            _pmiHpFill.sprite = PmiOrigSp("pmi_hp") ?? UiSp("interface/playerminiinfo/pmi_hp.png");
            _pmiHpFill.type = Image.Type.Filled;
            _pmiHpFill.fillMethod = Image.FillMethod.Horizontal;
            // When neither HP sprite is found, a red tint is used so the bar still has a visible
            // color; with a sprite, white keeps the sprite's own colors.
            _pmiHpFill.color = _pmiHpFill.sprite != null ? Color.white : new Color(0.85f, 0.14f, 0.14f);
            _pmiHpFill.raycastTarget = false;
            // The caution animation is cut from a 4×2 sheet. Its rect overhangs the HP bar by 5.4
            // on the left, 3.6 on the right, 5.4 above and 2.7 below, so the effect surrounds the
            // bar.
            _pmiHpCautionFrames = PmiOrigSheet("pmi_hp_cha_effect_caution", 4, 2);
            RectTransform hpCautionRt = CreateChildRect(frameRt, "HpCautionFx", 101.25f, 28.35f, 133.65f, 20.25f);
            _pmiHpCautionImg = hpCautionRt.gameObject.AddComponent<Image>();
            if (_pmiHpCautionFrames != null && _pmiHpCautionFrames.Length > 0) _pmiHpCautionImg.sprite = _pmiHpCautionFrames[0];
            // Unlike the flames, both caution effects use the shared additive material directly
            // and not the boosted copy.
            if (pmiBurnMat != null) _pmiHpCautionImg.material = pmiBurnMat;
            _pmiHpCautionImg.color = new Color(1f, 1f, 1f, 0.8f);
            _pmiHpCautionImg.raycastTarget = false;
            hpCautionRt.gameObject.SetActive(false);
            // The HP text uses the same rect as the HP bar and is created after the caution
            // effect, so the number draws on top of both.
            _pmiHpText = CreateHudText(frameRt, "HpVal", 106.65f, 33.75f, 124.65f, 12.15f, 9, TextAnchor.MiddleCenter, Color.white);

            RectTransform mpBarRt = CreateChildRect(frameRt, "MpBar", 106.65f, 55.350002f, 124.65f, 12.15f);
            _pmiMpFill = mpBarRt.gameObject.AddComponent<Image>();
            _pmiMpFill.sprite = PmiOrigSp("pmi_mp") ?? UiSp("interface/playerminiinfo/pmi_mp.png");
            _pmiMpFill.type = Image.Type.Filled;
            _pmiMpFill.fillMethod = Image.FillMethod.Horizontal;
            // The blue tint follows the same missing-sprite fallback as the HP bar.
            _pmiMpFill.color = _pmiMpFill.sprite != null ? Color.white : new Color(0.14f, 0.42f, 0.9f);
            _pmiMpFill.raycastTarget = false;
            // The MP caution effect uses the same 4×2 sheet layout and the same overhang around
            // its bar as the HP one.
            _pmiMpCautionFrames = PmiOrigSheet("pmi_mp_cha_effect_caution", 4, 2);
            RectTransform mpCautionRt = CreateChildRect(frameRt, "MpCautionFx", 101.25f, 49.95f, 133.65f, 20.25f);
            _pmiMpCautionImg = mpCautionRt.gameObject.AddComponent<Image>();
            if (_pmiMpCautionFrames != null && _pmiMpCautionFrames.Length > 0) _pmiMpCautionImg.sprite = _pmiMpCautionFrames[0];
            if (pmiBurnMat != null) _pmiMpCautionImg.material = pmiBurnMat;
            _pmiMpCautionImg.color = new Color(1f, 1f, 1f, 0.8f);
            _pmiMpCautionImg.raycastTarget = false;
            mpCautionRt.gameObject.SetActive(false);
            _pmiMpText = CreateHudText(frameRt, "MpVal", 106.65f, 55.350002f, 124.65f, 12.15f, 9, TextAnchor.MiddleCenter, Color.white);

            // The dropdown is a child of the frame, so it moves with the panel when the panel is
            // dragged. It stays hidden until TogglePmiCInfoDropdown shows it.
            _pmiCInfoPanelRt = CreateChildRect(frameRt, "PmiCInfoDropdown", 97.200005f, 76.950005f, 182.25f, 255.15001f);
            Image pmiDropdownBg = _pmiCInfoPanelRt.gameObject.AddComponent<Image>();
            pmiDropdownBg.color = new Color(0.06f, 0.068f, 0.088f, 0.9f);
            AddGoldBorder(_pmiCInfoPanelRt, new Color(0.56f, 0.49f, 0.3f, 0.88f));
            // The same gold is reused for the STR and INT labels created directly below.
            pmiPanelLblGold = new Color(0.937f, 0.855f, 0.643f, 1f);
            // Label texts are set once here; only the value Text objects are kept in fields for
            // RefreshPmiCInfoDropdown to update.
            CreateHudText(_pmiCInfoPanelRt, "LblStr", 10f, 10f, 89f, 17f, 9, TextAnchor.MiddleLeft, pmiPanelLblGold).text = "STR";
            _pmiCInfoStr = CreateHudText(_pmiCInfoPanelRt, "ValStr", 109f, 10f, 43f, 17f, 9, TextAnchor.MiddleRight, Color.white);
            CreateHudText(_pmiCInfoPanelRt, "LblInt", 156f, 10f, 89f, 17f, 9, TextAnchor.MiddleLeft, pmiPanelLblGold).text = "INT";
            _pmiCInfoInt = CreateHudText(_pmiCInfoPanelRt, "ValInt", 255f, 10f, 43f, 17f, 9, TextAnchor.MiddleRight, Color.white);

            // Rows are spaced 20 units apart, from y 28 to 168, below the STR/INT line at y 10.
            _pmiCInfoPhyAtk = PmiCInfoRow("PhyAtk", "Vật công", 28f);
            _pmiCInfoPhyDef = PmiCInfoRow("PhyDef", "Vật thủ", 48f);
            _pmiCInfoMagAtk = PmiCInfoRow("MagAtk", "Phép công", 68f);
            _pmiCInfoMagDef = PmiCInfoRow("MagDef", "Phép thủ", 88f);
            _pmiCInfoPhyBal = PmiCInfoRow("PhyBal", "CB Vật lý", 108f);
            _pmiCInfoMagBal = PmiCInfoRow("MagBal", "CB Phép", 128f);
            _pmiCInfoHit = PmiCInfoRow("Hit", "Chính xác", 148f);
            _pmiCInfoParry = PmiCInfoRow("Parry", "Né tránh", 168f);
            // The GameObject reference is what RefreshPmiCInfoDropdown checks with activeSelf to
            // decide whether to update.
            _pmiCInfoPanel = _pmiCInfoPanelRt.gameObject;
            _pmiCInfoPanel.SetActive(false);

            // The buff strip is parented to the HUD root rather than the panel, so it is placed
            // and dragged separately under its own key.
            GameObject stripGo = new GameObject("BuffStrip");
            stripGo.transform.SetParent(_hudRoot.transform, false);
            RectTransform stripRt = stripGo.AddComponent<RectTransform>();
            // With anchors and pivot at the top-left, the anchored position places the strip
            // 274.05 right and 18 down from the HUD root's top-left corner.
            stripRt.anchorMin = new Vector2(0f, 1f);
            stripRt.anchorMax = new Vector2(0f, 1f);
            stripRt.pivot = new Vector2(0f, 1f);
            stripRt.anchoredPosition = new Vector2(274.05f, -18f);
            stripRt.sizeDelta = new Vector2(188.55f, 54f);
            Image stripBg = stripGo.AddComponent<Image>();
            stripBg.color = new Color(0f, 0f, 0f, 0.001f);
            // Eight columns take 8 × 19.8 + 7 × 3 = 179.4 of the 188.55 width. Two rows take 2 ×
            // 22.5 + 3.6 = 48.6 of the 54 height, so a third row would extend past the strip's
            // rect.
            GridLayoutGroup grid = stripGo.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(19.8f, 22.5f);
            grid.spacing = new Vector2(3f, 3.6f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 8;
            grid.childAlignment = TextAnchor.UpperLeft;
            MakeHudDraggable(stripRt, "HUD_BuffStrip");
            _buffStrip = stripGo.transform;
        }

        /// <summary>
        /// Updates the dropdown values only while the dropdown is open. It returns early, leaving
        /// the texts unchanged, when the panel was never built, is hidden, or World, Stats or
        /// CharData is null.
        /// </summary>
        private void RefreshPmiCInfoDropdown()
        {
            if (_pmiCInfoPanel == null || !_pmiCInfoPanel.activeSelf) return;
            RensarenPlayerStats stats = World?.Stats;
            RensarenSavedCharacter cd = stats?.CharData;
            // CharData is only checked for presence; none of its fields are read below.
            if (stats == null || cd == null) return;

            if (_pmiCInfoStr != null)
            {
                _pmiCInfoStr.text = stats.TotalStr.ToString();
                // A positive bonus tints the value light blue; otherwise it resets to white, so a
                // lost bonus does not leave a stale tint.
                _pmiCInfoStr.color = stats.BonusStr > 0 ? new Color(0.55f, 0.92f, 1f, 1f) : Color.white;
            }
            if (_pmiCInfoInt != null)
            {
                _pmiCInfoInt.text = stats.TotalInt.ToString();
                _pmiCInfoInt.color = stats.BonusInt > 0 ? new Color(0.55f, 0.92f, 1f, 1f) : Color.white;
            }

            // berColor is only used while ber is true. It is light blue when HwanLevel is at least
            // 1 and the link flag is off, and orange otherwise; for example, HwanLevel 2 with the
            // link active gives orange.
            bool ber = stats.IsBerserkActive;
            Color berColor = stats.HwanLevel >= 1 && !stats.IsBerserkLinkActive
                ? new Color(0.45f, 0.92f, 1f, 1f)
                : new Color(1f, 0.58f, 0.42f, 1f);

            if (_pmiCInfoPhyAtk != null)
            {
                _pmiCInfoPhyAtk.text = $"{stats.PhyAtkMin}~{stats.PhyAtkMax}";
                _pmiCInfoPhyAtk.color = ber ? berColor : Color.white;
            }
            if (_pmiCInfoPhyDef != null)
            {
                _pmiCInfoPhyDef.text = stats.PhyDef.ToString();
                // The defense rows use berColor only when the defense bonus percentage is
                // positive, while the attack rows use it whenever ber is true.
                _pmiCInfoPhyDef.color = ber && stats.BerserkDefBonusPct > 0 ? berColor : Color.white;
            }
            if (_pmiCInfoMagAtk != null)
            {
                _pmiCInfoMagAtk.text = $"{stats.MagAtkMin}~{stats.MagAtkMax}";
                _pmiCInfoMagAtk.color = ber ? berColor : Color.white;
            }
            if (_pmiCInfoMagDef != null)
            {
                _pmiCInfoMagDef.text = stats.MagDef.ToString();
                _pmiCInfoMagDef.color = ber && stats.BerserkDefBonusPct > 0 ? berColor : Color.white;
            }
            // The "0" format rounds to a whole number, so a balance of 87.6 shows as "88%". The
            // balance, hit and parry rows are never recolored and keep the color they were created
            // with.
            if (_pmiCInfoPhyBal != null)
                _pmiCInfoPhyBal.text = $"{stats.PhyBalance:0}%";
            if (_pmiCInfoMagBal != null)
                _pmiCInfoMagBal.text = $"{stats.MagBalance:0}%";
            if (_pmiCInfoHit != null)
                _pmiCInfoHit.text = stats.HitRate.ToString();
            if (_pmiCInfoParry != null)
                _pmiCInfoParry.text = stats.ParryRate.ToString();
        }
    }
}

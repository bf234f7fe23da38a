/*
 * Builds the character window's body under a given RectTransform, stacking a header with the race
 * emblem and experience values, a stat panel, three job-progress rows and a footer from top to
 * bottom at fixed pixel offsets. Texts and fill images that show character values are kept in
 * fields of this partial class, so they can be filled after the build. The plus buttons call the
 * world's stat allocation and then RefreshCharacter. Sprites are loaded by path through UiSp, and
 * a missing sprite leaves the box's own color or a fallback tint in place. A static helper adds a
 * lattice border of up to six sprite pieces around any box.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        private void BuildCharacterBody(RectTransform body)
        {
            // Both background tiles are loaded once and reused by several sections. A null result
            // leaves each box with the flat color passed to MakeBox.
            Sprite npBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            Sprite pgBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_d.png");

            // --- HEADER: EMBLEM & EXP ---
            RectTransform hdr = _hud.MakeBox(body, "ExpHeader", new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 40), new Color(0.08f, 0.07f, 0.06f, 0.96f), 1f, true);
            // The color is reset to white so that the tiled sprite is not tinted by the dark
            // fallback color.
            if (pgBg != null) { hdr.GetComponent<Image>().sprite = pgBg; hdr.GetComponent<Image>().type = Image.Type.Tiled; hdr.GetComponent<Image>().color = Color.white; }

            // Race emblem
            RectTransform emblem = _hud.MakeBox(hdr, "RaceEmblem", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8, 0), new Vector2(26, 26), Color.white, 0.5f, false);
            // The emblem image is kept in a field. Other code can then swap the sprite after the
            // build, and the China emblem set on the next line is only the starting value.
            _charRaceEmblemImg = emblem.GetComponent<Image>();
            _charRaceEmblemImg.sprite = UiSp("interface/ifcommon/com_kindred_china.png");
            _charRaceEmblemImg.preserveAspect = true;

            RensarenHudSimpleTooltip emblemTip = emblem.gameObject.AddComponent<RensarenHudSimpleTooltip>();
            // The label lambda reads CharData each time it is called, so the text follows the
            // current race. Race 1 gives the first string, and any other value gives the second,
            // including a missing World, Stats or CharData.
            emblemTip.Configure(_hud,
                () => {
                    if (_hud.World?.Stats?.CharData != null && _hud.World.Stats.CharData.race == 1) // Europe
                        return "Chủng tộc: Châu Âu";
                    return "Chủng tộc: Trung Hoa";
                },
                () => {
                    return "Biểu tượng chủng tộc chính thức Con Đường Tơ Lụa.";
                },
                null);

            // The header texts sit to the right of the emblem, which ends at x 34 (8 + 26). Labels
            // at x 40 and 204 pair with value texts at x 108 and 274.
            _hud.MakeSharpText(hdr, "LblCurExp", new Vector2(40, -10), new Vector2(68, 18), 10, TextAnchor.MiddleLeft, new Color(0.88f, 0.88f, 0.82f)).text = "KN hiện tại";
            _charCurExpText = _hud.MakeSharpText(hdr, "ValCurExp", new Vector2(108, -10), new Vector2(90, 18), 10, TextAnchor.MiddleLeft, Color.white, true);
            _hud.MakeSharpText(hdr, "LblNextExp", new Vector2(204, -10), new Vector2(68, 18), 10, TextAnchor.MiddleLeft, new Color(0.88f, 0.88f, 0.82f)).text = "KN cấp kế";
            _charNextExpText = _hud.MakeSharpText(hdr, "ValNextExp", new Vector2(274, -10), new Vector2(110, 18), 10, TextAnchor.MiddleLeft, Color.white, true);

            // --- GOLD DIVIDER 1 ---
            RectTransform div1 = _hud.MakeBox(body, "Div1", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -40), new Vector2(0, 12), new Color(0.18f, 0.14f, 0.09f, 1f), 1f, true);
            Sprite tGold = UiSp("interface/character/chr_window_mid_mid01.png");
            if (tGold != null) { div1.GetComponent<Image>().sprite = tGold; div1.GetComponent<Image>().color = Color.white; }

            // --- MID PANEL: STAT POINTS, HONOR, STATS (STR / HP / INT / MP) ---
            RectTransform midPanel = _hud.MakeBox(body, "MidStatPanel", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -52), new Vector2(0, 200), new Color(0.08f, 0.07f, 0.06f, 0.96f), 1f, true);
            if (npBg != null) { midPanel.GetComponent<Image>().sprite = npBg; midPanel.GetComponent<Image>().type = Image.Type.Tiled; midPanel.GetComponent<Image>().color = Color.white; }

            _hud.MakeSharpText(midPanel, "LblStatPt", new Vector2(10, -6), new Vector2(92, 18), 10, TextAnchor.MiddleLeft, new Color(0.96f, 0.88f, 0.52f)).text = "Điểm tiềm năng";
            _charStatPtsValText = _hud.MakeSharpText(midPanel, "ValStatPt", new Vector2(104, -6), new Vector2(60, 18), 11, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.42f), true);
            _hud.MakeSharpText(midPanel, "LblHonor", new Vector2(200, -6), new Vector2(94, 18), 10, TextAnchor.MiddleLeft, new Color(0.96f, 0.88f, 0.52f)).text = "Điểm danh dự";
            _charHonorPtsText = _hud.MakeSharpText(midPanel, "ValHonor", new Vector2(298, -6), new Vector2(72, 18), 11, TextAnchor.MiddleLeft, Color.white, true);

            Sprite npStatOn = UiSp("interface/character/chr_stat_window.png");

            // Cụm chỉ số 1: SỨC MẠNH & SINH LỰC
            RectTransform strCard = _hud.MakeBox(midPanel, "StrHpRow", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -28), new Vector2(0, 28), new Color(0.10f, 0.09f, 0.08f, 0.96f), 1f, true);
            // Setting offsetMin and offsetMax replaces the position and size given to MakeBox.
            // With top-stretched anchors, the row is inset 6 px on each side and runs from 28 to
            // 56 px below the panel's top, so it is 28 px tall.
            strCard.offsetMin = new Vector2(6, -56); 
            strCard.offsetMax = new Vector2(-6, -28);
            if (npStatOn != null) { strCard.GetComponent<Image>().sprite = npStatOn; strCard.GetComponent<Image>().color = Color.white; }

            _hud.MakeSharpText(strCard, "LblStr", new Vector2(6, -4), new Vector2(54, 20), 10, TextAnchor.MiddleLeft, new Color(0.96f, 0.9f, 0.65f)).text = "Sức mạnh";
            MakeRensarenPlusBtn(strCard, new Vector2(62, -5), new Vector2(18, 18), () => { 
                // Allocation is attempted only when Stats exists, and the window is refreshed only
                // when AllocateStat returns true. A null Stats or a false result both show the
                // same toast.
                if (_hud.World?.Stats != null && _hud.World.Stats.AllocateStat(isStr: true)) RefreshCharacter();
                else _hud.ShowToast("Không còn Điểm tiềm năng!", true);
            });
            _charStrValText = _hud.MakeSharpText(strCard, "ValStr", new Vector2(82, -4), new Vector2(34, 20), 11, TextAnchor.MiddleCenter, Color.white, true);

            _hud.MakeSharpText(strCard, "LblHp", new Vector2(120, -4), new Vector2(46, 20), 10, TextAnchor.MiddleLeft, new Color(0.96f, 0.9f, 0.65f)).text = "Sinh lực";
            // The bar frame is centered on the value text that overlays it. The bar spans y -7 to
            // -21 and the text spans -4 to -24, so both centers sit at -14.
            RectTransform hpFrame = _hud.MakeBox(strCard, "ChrHpFill", new Vector2(0, 1), new Vector2(0, 1), new Vector2(170, -7), new Vector2(194, 14), Color.white, 1f, false);
            _charHpFill = hpFrame.GetComponent<Image>();
            _charHpFill.sprite = UiSp("interface/character/chr_hp.png") ?? UiSp("interface/playerminiinfo/pmi_hp.png");
            // Horizontal Filled mode means the bar's length is set through fillAmount rather than
            // by resizing the RectTransform.
            _charHpFill.type = Image.Type.Filled; 
            _charHpFill.fillMethod = Image.FillMethod.Horizontal;
            if (_charHpFill.sprite == null) _charHpFill.color = new Color(0.84f, 0.16f, 0.16f, 1f);
            _charHpText = _hud.MakeSharpText(strCard, "HpVal", new Vector2(170, -4), new Vector2(194, 20), 10, TextAnchor.MiddleCenter, Color.white, true);

            // Cụm chỉ số 2: TRÍ TUỆ & NỘI LỰC
            RectTransform intCard = _hud.MakeBox(midPanel, "IntMpRow", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -60), new Vector2(0, 28), new Color(0.10f, 0.09f, 0.08f, 0.96f), 1f, true);
            // This row has the same layout as StrHpRow, moved down 32 px: it runs from 60 to 88 px
            // below the top, leaving a 4 px gap under the first row.
            intCard.offsetMin = new Vector2(6, -88); 
            intCard.offsetMax = new Vector2(-6, -60);
            if (npStatOn != null) { intCard.GetComponent<Image>().sprite = npStatOn; intCard.GetComponent<Image>().color = Color.white; }

            _hud.MakeSharpText(intCard, "LblInt", new Vector2(6, -4), new Vector2(54, 20), 10, TextAnchor.MiddleLeft, new Color(0.68f, 0.88f, 1f)).text = "Trí tuệ";
            MakeRensarenPlusBtn(intCard, new Vector2(62, -5), new Vector2(18, 18), () => { 
                // isStr false sends the point to the INT side. The success and failure paths match
                // the STR button.
                if (_hud.World?.Stats != null && _hud.World.Stats.AllocateStat(isStr: false)) RefreshCharacter();
                else _hud.ShowToast("Không còn Điểm tiềm năng!", true);
            });
            _charIntValText = _hud.MakeSharpText(intCard, "ValInt", new Vector2(82, -4), new Vector2(34, 20), 11, TextAnchor.MiddleCenter, Color.white, true);

            _hud.MakeSharpText(intCard, "LblMp", new Vector2(120, -4), new Vector2(46, 20), 10, TextAnchor.MiddleLeft, new Color(0.68f, 0.88f, 1f)).text = "Nội lực";
            RectTransform mpFrame = _hud.MakeBox(intCard, "ChrMpFill", new Vector2(0, 1), new Vector2(0, 1), new Vector2(170, -7), new Vector2(194, 14), Color.white, 1f, false);
            _charMpFill = mpFrame.GetComponent<Image>();
            _charMpFill.sprite = UiSp("interface/character/chr_mp.png") ?? UiSp("interface/playerminiinfo/pmi_mp.png");
            _charMpFill.type = Image.Type.Filled; 
            _charMpFill.fillMethod = Image.FillMethod.Horizontal;
            if (_charMpFill.sprite == null) _charMpFill.color = new Color(0.16f, 0.42f, 0.88f, 1f);
            _charMpText = _hud.MakeSharpText(intCard, "MpVal", new Vector2(170, -4), new Vector2(194, 20), 10, TextAnchor.MiddleCenter, Color.white, true);

            // The two stat columns start 96 px below the panel's top and are 100 px tall, ending
            // at -196 inside the 200 px panel.
            _charLeftStatsText = _hud.MakeSharpText(midPanel, "LeftCol", new Vector2(12, -96), new Vector2(180, 100), 11, TextAnchor.UpperLeft, new Color(0.95f, 0.93f, 0.88f));
            _charRightStatsText = _hud.MakeSharpText(midPanel, "RightCol", new Vector2(200, -96), new Vector2(184, 100), 11, TextAnchor.UpperLeft, new Color(0.95f, 0.93f, 0.88f));

            // --- GOLD DIVIDER 2 ---
            RectTransform div2 = _hud.MakeBox(body, "Div2", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -252), new Vector2(0, 12), new Color(0.18f, 0.14f, 0.09f, 1f), 1f, true);
            Sprite tGold2 = UiSp("interface/character/chr_window_mid_mid02.png");
            if (tGold2 != null) { div2.GetComponent<Image>().sprite = tGold2; div2.GetComponent<Image>().color = Color.white; }

            // --- JOB PANEL: Thương nhân, Bảo tiêu, Đạo tặc ---
            RectTransform jobPanel = _hud.MakeBox(body, "JobPanel", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -264), new Vector2(0, 70), new Color(0.08f, 0.07f, 0.06f, 0.96f), 1f, true);
            if (npBg != null) { jobPanel.GetComponent<Image>().sprite = npBg; jobPanel.GetComponent<Image>().type = Image.Type.Tiled; jobPanel.GetComponent<Image>().color = Color.white; }

            // Each tuple holds the row's display text (Item1), its icon path (Item2) and its
            // bar-fill sprite path (Item3). The index i is shared with the three field arrays and
            // the fallback colors.
            var jobData = new[]
            {
                ("Thương nhân Cấp 0", "interface/ifcommon/com_job_merchant.png", "interface/character/chr_merchant_bar.png"),
                ("Bảo tiêu     Cấp 0", "interface/ifcommon/com_job_hunter.png", "interface/character/chr_hunter_bar.png"),
                ("Đạo tặc      Cấp 0", "interface/ifcommon/com_job_thief.png", "interface/character/chr_thief_bar.png")
            };

            Sprite npStatOn2 = UiSp("interface/character/chr_stat_window02.png");
            // The whole job panel acts as one button that toggles the "job" window. For this
            // reason, the icons, texts and bars built below turn off raycastTarget, so they do not
            // catch pointer events over the panel.
            jobPanel.gameObject.AddComponent<Button>().onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); _hud.ToggleWindow("job"); });

            for (int i = 0; i < jobData.Length; i++)
            {
                // Rows are spaced 21 px apart: i = 0, 1, 2 give y offsets -4, -25 and -46. The
                // last 16 px row ends at -62, inside the 70 px panel.
                float yo = -(4 + i * 21);

                RectTransform iconFrame = _hud.MakeBox(jobPanel, $"JIcon_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, yo), new Vector2(16, 16), Color.white, 1f, false);
                Sprite iconSp = UiSp(jobData[i].Item2);
                if (iconSp != null) iconFrame.GetComponent<Image>().sprite = iconSp;
                iconFrame.GetComponent<Image>().raycastTarget = false;

                // This assigns into the field arrays by index up to 2, so _charJobNameTexts,
                // _charJobBarFills and _charJobExpTexts must each have at least three slots, or an
                // IndexOutOfRangeException is thrown.
                _charJobNameTexts[i] = _hud.MakeSharpText(jobPanel, $"JName_{i}", new Vector2(32, yo - 1), new Vector2(178, 18), 10, TextAnchor.MiddleLeft, new Color(0.92f, 0.92f, 0.88f));
                _charJobNameTexts[i].text = jobData[i].Item1;
                _charJobNameTexts[i].raycastTarget = false;

                // The bar is placed at yo + 1 and the name at yo - 1 so their 15 px and 18 px
                // heights line up around the same midline.
                RectTransform barBg = _hud.MakeBox(jobPanel, $"JBar_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(216, yo + 1), new Vector2(152, 15), new Color(0.04f, 0.04f, 0.04f, 0.95f), 1f, false);
                if (npStatOn2 != null) { barBg.GetComponent<Image>().sprite = npStatOn2; barBg.GetComponent<Image>().color = Color.white; }
                barBg.GetComponent<Image>().raycastTarget = false;

                GameObject fillObj = new GameObject("Fill");
                fillObj.transform.SetParent(barBg, false);
                RectTransform fillRect = fillObj.AddComponent<RectTransform>();
                fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = Vector2.one;
                // The fill stretches over the bar background, inset 2 px on every side, so the
                // background's edge stays visible around it.
                fillRect.offsetMin = new Vector2(2, 2); fillRect.offsetMax = new Vector2(-2, -2);
                Image fillImg = fillObj.AddComponent<Image>();
                fillImg.sprite = UiSp(jobData[i].Item3);
                fillImg.type = Image.Type.Filled; 
                fillImg.fillMethod = Image.FillMethod.Horizontal; 
                fillImg.fillOrigin = (int)Image.OriginHorizontal.Left;
                // Without a fill sprite, each job gets a fixed tint by index: gold for 0, blue for
                // 1 and red for 2. A loaded sprite is drawn untinted.
                fillImg.color = fillImg.sprite != null ? Color.white : (i == 1 ? new Color(0.28f, 0.72f, 1f) : (i == 0 ? new Color(0.96f, 0.78f, 0.22f) : new Color(0.95f, 0.28f, 0.28f)));
                // Bars start empty. Progress appears only when fillAmount is later set on the
                // stored image.
                fillImg.fillAmount = 0; 
                fillImg.raycastTarget = false;
                _charJobBarFills[i] = fillImg;

                // The value text is a child of the bar background at its full 152 × 15 size, so it
                // overlays the fill. It starts as "0 / 0" until updated.
                _charJobExpTexts[i] = _hud.MakeSharpText(barBg, "Val", Vector2.zero, new Vector2(152, 15), 9, TextAnchor.MiddleCenter, new Color(0.92f, 0.92f, 0.9f));
                _charJobExpTexts[i].text = "0 / 0";
                _charJobExpTexts[i].raycastTarget = false;
            }

            // --- FOOTER WANTED BADGE ---
            RectTransform footer = _hud.MakeBox(body, "FooterBox", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -334), new Vector2(0, 34), new Color(0.10f, 0.08f, 0.06f, 0.96f), 1f, true);
            Sprite tGoldFoot = UiSp("interface/character/chr_window_mid_down.png");
            if (tGoldFoot != null) { footer.GetComponent<Image>().sprite = tGoldFoot; footer.GetComponent<Image>().color = Color.white; }

            RectTransform wantedIcon = _hud.MakeBox(footer, "WantedIcon", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -8), new Vector2(18, 18), Color.white, 1f, false);
            Sprite wantedSp = UiSp("interface/targetwindow/tw_job_wanted_rank.png");
            if (wantedSp != null) wantedIcon.GetComponent<Image>().sprite = wantedSp;

            // The footer text starts at x 34, just right of the 18 px wanted icon placed at x 10.
            _charFooterInfoText = _hud.MakeSharpText(footer, "FooterTxt", new Vector2(34, -6), new Vector2(342, 22), 10, TextAnchor.MiddleLeft, new Color(1f, 0.9f, 0.58f), true);
        }

        private void MakeRensarenPlusBtn(Transform parent, Vector2 pos, Vector2 size, Action onClick)
        {
            // SetParent with false keeps the local anchor, position and size values set below,
            // rather than preserving a world position.
            RectTransform rt = new GameObject("PlusBtn").AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            // Top-left anchors and pivot make pos the offset of the button's top-left corner from
            // the parent's top-left. Negative y moves the button down.
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(0, 1); rt.pivot = new Vector2(0, 1);
            rt.anchoredPosition = pos; rt.sizeDelta = size;
            Image img = rt.gameObject.AddComponent<Image>();
            // If the common plus sprite cannot be loaded, the stat-on sprite is used.
            img.sprite = UiSp("interface/ifcommon/com_plus_button.png") ?? UiSp("interface/character/chr_stat_on.png");
            img.color = Color.white;
            // The click sound plays before the callback, and a null onClick only plays the sound.
            rt.gameObject.AddComponent<Button>().onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
        }


        // Reusable lattice outline: adds the side and corner pieces around
        // a box. A piece whose sprite can't be loaded is skipped, so
        // builders can call this unconditionally.
        internal static void AddLatticeOutline(RectTransform box)
        {
            // Each piece is a non-raycast child of box, sized by anchors plus offsets. Pieces
            // anchored to a single edge or corner get their 4 px thickness from the offsets alone.
            void Piece(string n, string suffix, Vector2 aMin, Vector2 aMax, Vector2 oMin, Vector2 oMax, bool tiled)
            {
                // This static method calls UiSp, so UiSp must be static as well. The sprite path
                // is the fixed lattice folder plus the suffix.
                Sprite sp = UiSp($"interface/ifcommon/lattice_window/com_lattice_outline_{suffix}");
                if (sp == null) return;
                GameObject go = new GameObject(n);
                go.transform.SetParent(box, false);
                RectTransform rt = go.AddComponent<RectTransform>();
                rt.anchorMin = aMin; rt.anchorMax = aMax;
                rt.offsetMin = oMin; rt.offsetMax = oMax;
                Image img = go.AddComponent<Image>();
                img.sprite = sp;
                img.type = tiled ? Image.Type.Tiled : Image.Type.Simple;
                img.color = Color.white;
                img.raycastTarget = false;
            }

            // Left + Right (vertical, tiled along Y). 4px thick, inset so
            // the corners overlap cleanly.
            Piece("Lat_L", "left_side.png",    new Vector2(0,0), new Vector2(0,1), new Vector2(0,  4), new Vector2( 4, -4), true);
            // The right side is anchored at x = 1 and extends 4 px inward. Its y offsets of 4 and
            // -4 leave the corner areas free: in a 100 px tall box, each side piece is 92 px long.
            Piece("Lat_R", "right_side.png",   new Vector2(1,0), new Vector2(1,1), new Vector2(-4,  4), new Vector2( 0, -4), true);
            // Corners.
            Piece("Lat_TL", "left_up.png", new Vector2(0,1), new Vector2(0,1), new Vector2(0, -4), new Vector2( 4,  0), false);
            Piece("Lat_TR", "right_up.png",new Vector2(1,1), new Vector2(1,1), new Vector2(-4, -4), new Vector2( 0,  0), false);
            Piece("Lat_BL", "left_down.png", new Vector2(0,0), new Vector2(0,0), new Vector2(0, 0), new Vector2( 4,  4), false);
            Piece("Lat_BR", "right_down.png",new Vector2(1,0), new Vector2(1,0), new Vector2(-4, 0), new Vector2( 0,  4), false);
        }
    }
}

/*
 * Builds the fortress window's contents and rebuilds them from scratch on every call, as three
 * tabs: a registration table with fortress details, a siege schedule with participating guilds,
 * and tax management. The selected tab, selected fortress, registered fortress ids, per-fortress
 * tax rates, tax targets and vault amounts live in fields, so they survive each rebuild. Every
 * interactive control follows the same pattern: its callback changes one of those fields and then
 * calls RefreshFortress again to redraw. Fortress rows come from the world database, while the
 * guild list, schedule and region names are fixed in code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Redraws the whole fortress panel under _fortContent from the current field state. The
        /// tax tab expects _fortCustomTaxRate to hold at least one entry, _fortTaxVault to be at
        /// least as long, and _fortTaxTargets to hold at least seven flags.
        /// </summary>
        private void RefreshFortress()
        {
            // Both the world and its stats are reached through null-conditional access, so ch may
            // be null; the guild list and tax collection below both handle that case.
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            var db = RensarenWorldDatabase.Instance;
            // Returns before Clear when the content root or the database is missing, so whatever
            // was drawn last stays on screen.
            if (_fortContent == null || db == null) return;
            Clear(_fortContent);

            List<RensarenFortressDef> forts = db.Fortresses;
            int n = forts != null ? forts.Count : 0;
            // Any out-of-range selection falls back to 0, including when there are no fortresses.
            // The n > 0 checks below keep forts from being indexed in that case.
            if (_fortSelectedIdx < 0 || _fortSelectedIdx >= n) _fortSelectedIdx = 0;

            // =========================================================
            // TAB HEADERS
            // =========================================================
            MakeTabBtn(_fortContent, "FTab0", new Vector2(6, -2), new Vector2(138, 24), "Đăng ký CTC", _fortTab == 0, () => { _fortTab = 0; RefreshFortress(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
            // Each tab button only sets _fortTab and rebuilds. Any _fortTab value other than 0 or
            // 1 lands in the tax branch.
            MakeTabBtn(_fortContent, "FTab1", new Vector2(146, -2), new Vector2(140, 24), "Lịch & Quản lý", _fortTab == 1, () => { _fortTab = 1; RefreshFortress(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
            MakeTabBtn(_fortContent, "FTab2", new Vector2(288, -2), new Vector2(140, 24), "Quản lý Thuế", _fortTab == 2, () => { _fortTab = 2; RefreshFortress(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);

            // Main Panel Area
            RectTransform panel = _fortPanel = _hud.MakeBox(_fortContent, "FortPanel", new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -26), new Vector2(424, 414), new Color(0.055f, 0.060f, 0.072f, 0.98f), 1f, false);
            Sprite bgB = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            Sprite tileE = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png");
            // The tiled background is added only when its sprite loads; otherwise the plain box
            // colour shows through.
            if (bgB != null) { Image biTile = _hud.MakeBox(panel, "BgB", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(408, 398), Color.white, 1f, false).GetComponent<Image>(); biTile.sprite = bgB; biTile.type = Image.Type.Tiled; biTile.raycastTarget = false; }
            AddInnerFrame(panel, "interface/inventory/int_window_");

            if (_fortTab == 0)
            {
                // --- [1] SCHEDULE & POLICY BLOCK (WnD_Base_F style) ---
                RectTransform polFrame = _hud.MakeBox(panel, "SchedFrame", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -12), new Vector2(400, 82), new Color(0.05f, 0.055f, 0.068f, 0.90f), 1f, false);
                AddInnerFrame(polFrame, "interface/frame/frameg_wnd_");

                _hud.MakeText(polFrame, "AppDate", new Vector2(14, -12), new Vector2(372, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.68f, 1f)).text = "Thời gian đăng ký: <color=#ffffff>Thứ Hai 00:00 ~ Thứ Bảy 23:59</color>";
                _hud.MakeText(polFrame, "WarDate", new Vector2(14, -34), new Vector2(372, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.68f, 1f)).text = "Thời gian Công Thành Chiến: <color=#88ff99>Chủ Nhật 20:00 ~ 21:30</color>";
                _hud.MakeText(polFrame, "FeeNote", new Vector2(14, -56), new Vector2(372, 16), 9, TextAnchor.MiddleLeft, new Color(0.80f, 0.84f, 0.88f, 1f)).text = "Phí đăng ký: Trường An / Hòa Điền 1,000,000 Vàng • Sơn Tặc 500,000 Vàng";

                // --- [2] FORTRESS REGISTRY TABLE (FortressList_Bg style) ---
                RectTransform tableBg = _fortTableBox = _hud.MakeBox(panel, "FortTable", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -102), new Vector2(400, 186), new Color(0.04f, 0.044f, 0.055f, 0.96f), 1f, false);
                AddInnerFrame(tableBg, "interface/ifcommon/com_blacksquare_");
                _fortHdrBarSp = UiSp("interface/ifcommon/com_bar02_mid.png");

                FortHeader("H0", 4f, 146f, "Tên Pháo đài");
                FortHeader("H1", 151f, 134f, "Bang chiếm giữ");
                FortHeader("H2", 286f, 110f, "Đăng ký CTC");

                Sprite selTileSp = UiSp("interface/fort/fort_selectbar.png");
                for (int i = 0; i < n; i++)
                {
                    // C# shares one loop variable across all iterations of a for loop, so this
                    // per-iteration copy is what the row and button lambdas capture. Without it,
                    // every callback would see the final value of i.
                    int fi = i;
                    RensarenFortressDef fort = forts[i];
                    bool isSel = fi == _fortSelectedIdx;
                    // Registration state is kept only in _fortRegisteredIds, keyed by fortress id
                    // rather than list position.
                    bool isReg = _fortRegisteredIds.Contains(fort.id);

                    // Rows are 40 tall on a 44 step, starting below the header strip. For example,
                    // the third row (i = 2) is placed at -32 - 88 = -120.
                    float rowY = -32 - i * 44;
                    RectTransform row = _hud.MakeBox(tableBg, $"FortRow_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, rowY), new Vector2(388, 40), isSel ? new Color(0.18f, 0.16f, 0.10f, 0.92f) : new Color(0.07f, 0.075f, 0.09f, 0.90f), 1f, false);

                    if (isSel)
                    {
                        // The selected row uses the select-bar sprite with a white tint, or a gold
                        // border when that sprite is missing.
                        if (selTileSp != null) { Image rowImg = row.GetComponent<Image>(); rowImg.sprite = selTileSp; rowImg.color = Color.white; }
                        else _hud.AddGoldBorder(row, new Color(0.86f, 0.74f, 0.34f, 0.90f));
                    }

                    // Castle Badge Icon
                    RectTransform logo = _hud.MakeBox(row, "Emblem", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8, 0), new Vector2(20, 20), Color.white, 0.5f, false);
                    // If the emblem for this index does not resolve to a sprite, a generic
                    // fortress-return icon is used instead.
                    logo.GetComponent<Image>().sprite = UiSp(GetFortressEmblemPath(fi)) ?? UiSp("icon/action/icon_cha_fortreturn.png");
                    logo.GetComponent<Image>().preserveAspect = true;
                    logo.GetComponent<Image>().raycastTarget = false;

                    _hud.MakeText(row, "FName", new Vector2(34, -4), new Vector2(114, 32), 10, TextAnchor.MiddleLeft, Color.white).text = $"<b>{fort.name}</b>";
                    _hud.MakeText(row, "FGuild", new Vector2(150, -4), new Vector2(130, 32), 10, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.56f, 1f)).text = fort.ownerGuild;

                    // Inline Pk2 Dual Button controls inside table row
                    var btnReg = MakePk2Btn(row, "BtnApply", new Vector2(288, -8), new Vector2(92, 24), isReg ? "Hủy đăng ký" : "Đăng ký", () =>
                    {
                        // isReg was captured when this row was built, so the click toggles the
                        // opposite of what the label showed. The click also selects the row, and
                        // the rebuild then relabels the button.
                        if (isReg) _fortRegisteredIds.Remove(fort.id);
                        else _fortRegisteredIds.Add(fort.id);
                        _fortSelectedIdx = fi;
                        RefreshFortress();
                    });
                    // The whole row gets a Button so that clicking anywhere on it selects that
                    // fortress. The apply button inside the row handles its own click.
                    row.gameObject.AddComponent<Button>().onClick.AddListener(() => { _fortSelectedIdx = fi; RefreshFortress(); });
                }

                // --- [3] FORTRESS DETAILS BLOCK (FortDetailPopUp_I_01 style) ---
                if (n > 0)
                {
                    // Safe to index here because _fortSelectedIdx was clamped into [0, n) above.
                    RensarenFortressDef selFort = forts[_fortSelectedIdx];
                    RensarenCityDef selCity = db.GetCity(selFort.cityId);
                    // A rate edited on the tax tab overrides the database value for that position.
                    // Positions past the end of _fortCustomTaxRate fall back to the fortress
                    // definition's taxRate.
                    int currTaxRate = _fortSelectedIdx < _fortCustomTaxRate.Length ? _fortCustomTaxRate[_fortSelectedIdx] : selFort.taxRate;

                    RectTransform detBox = _hud.MakeBox(panel, "FortDet", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -296), new Vector2(400, 106), new Color(0.05f, 0.055f, 0.068f, 0.94f), 1f, false);
                    AddInnerFrame(detBox, "interface/frame/frameg_wnd_");

                    Text d = _hud.MakeText(detBox, "DT", new Vector2(14, -10), new Vector2(372, 56), 10, TextAnchor.UpperLeft, new Color(0.9f, 0.92f, 0.94f, 1f));
                    // When GetCity returns null, a fixed city name is shown in its place.
                    d.text = $"<color=#ffd866><b>{selFort.name}</b></color>  •  Thành chủ quản: <b>{selCity?.name ?? "Trường An"}</b>\n" +
                             $"Bang chiếm giữ: <color=#88ff99>{selFort.ownerGuild}</color>  •  Thuế suất: <b>{currTaxRate}%</b>  •  Thủ vệ tối đa: <b>Cấp {GetFortressMaxGuardLv(_fortSelectedIdx)}</b>\n" +
                             $"Phí đăng ký công thành: <color=#ffd866>{GetFortressRegFee(_fortSelectedIdx):N0} Vàng</color>";

                    // Warp Button inside Details Block
                    var btnWarp = MakePk2Btn(detBox, "BtnWarpFort", new Vector2(122, -72), new Vector2(156, 24), $"Về {selFort.name}", () =>
                    {
                        // The toast is shown first, then the player is moved to the fortress's
                        // world coordinates, and finally the fortress window is hidden.
                        ShowToast($"<color=#ffd866>[Hệ thống] Dịch chuyển tức thời đến Pháo đài {selFort.name}...</color>");
                        TeleportPlayerToPos(selFort.worldX, selFort.worldY, selFort.worldZ);
                        if (_fortWindow != null) _fortWindow.SetActive(false);
                    }, null, 10);
                }
            }
            else if (_fortTab == 1)
            {
                // --- TAB 1: GUILD WAR SCHEDULE & REGISTERED GUILDS ---
                RensarenFortressDef currFort = n > 0 ? forts[_fortSelectedIdx] : null;

                Text hdr = _hud.MakeText(panel, "PlanHdr", new Vector2(20, -14), new Vector2(380, 18), 11, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.68f, 1f));
                // With no fortresses, currFort is null and a fixed title name is used.
                hdr.text = "<b>Lịch Công Thành Chiến — " + (currFort?.name ?? "Pháo Đài Trường An") + "</b>";

                MakeFortScheduleRow("PrevWar", 40, "Trận Công Thành gần nhất:", "Chủ Nhật tuần trước — 20:00 ~ 21:30");
                MakeFortScheduleRow("NextWar", 92, "Trận Công Thành kế tiếp:", "Chủ Nhật tuần này — 20:00 ~ 21:30 (Đăng ký đang mở)");

                // Registered Guilds List Block (PartyView style)
                Text glHdr = _hud.MakeText(panel, "AppHdr", new Vector2(24, -148), new Vector2(376, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.68f, 1f));
                glHdr.text = "<b>Danh sách Bang hội tham chiến:</b>";

                RectTransform glBox = _fortGuildBox = _hud.MakeBox(panel, "GuildListBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(20, -170), new Vector2(384, 224), new Color(0.04f, 0.044f, 0.055f, 0.96f), 1f, false);
                AddInnerFrame(glBox, "interface/ifcommon/com_blacksquare_");
                _fortHdrBarSp = UiSp("interface/ifcommon/com_bar02_mid.png");

                FortGuildHdr("GH0", 4f, 184f, "Tên Bang hội");
                FortGuildHdr("GH1", 189f, 64f, "Cấp");
                FortGuildHdr("GH2", 254f, 126f, "Vai trò");

                List<(string name, int lv, string role)> glRegs = new List<(string, int, string)>();
                // The list is rebuilt locally on every refresh. The first entry is the current
                // owner acting as defender, and the next two are fixed attacker entries.
                glRegs.Add((currFort?.ownerGuild ?? "Thiên Long Bang", 5, "Thủ thành"));
                glRegs.Add(("Hoàng Kim Các", 5, "Công thành"));
                glRegs.Add(("Valhalla_EU", 4, "Công thành"));

                // The player's guild is added only after the selected fortress has been registered
                // on the first tab.
                if (currFort != null && _fortRegisteredIds.Contains(currFort.id))
                {
                    // Without a guild name, a label is built from the character name, or from a
                    // fixed word when there is no character. The level shown is never below 1,
                    // even when ch is null.
                    string mGName = !string.IsNullOrEmpty(ch?.guildName) ? ch.guildName : "Bang của " + (ch?.characterName ?? "Bạn");
                    glRegs.Add((mGName, Mathf.Max(1, ch?.guildLevel ?? 1), "Công thành (Bạn)"));
                }

                for (int i = 0; i < glRegs.Count; i++)
                {
                    var reg = glRegs[i];
                    // Guild rows are 24 tall on a 28 step. For example, the fourth entry (i = 3)
                    // sits at -32 - 84 = -116.
                    float rowY = -32 - i * 28;
                    // Row 0, the defender, gets a warmer background and a gold role colour to set
                    // it apart from the attackers.
                    RectTransform gRow = _hud.MakeBox(glBox, $"GR_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, rowY), new Vector2(372, 24), i == 0 ? new Color(0.15f, 0.13f, 0.08f, 0.90f) : new Color(0.07f, 0.075f, 0.09f, 0.88f), 1f, false);
                    _hud.MakeText(gRow, "N", new Vector2(8, -2), new Vector2(174, 20), 10, TextAnchor.MiddleLeft, Color.white).text = reg.name;
                    _hud.MakeText(gRow, "L", new Vector2(186, -2), new Vector2(60, 20), 10, TextAnchor.MiddleCenter, new Color(0.9f, 0.9f, 0.84f, 1f)).text = $"Lv.{reg.lv}";
                    _hud.MakeText(gRow, "R", new Vector2(250, -2), new Vector2(118, 20), 10, TextAnchor.MiddleCenter, i == 0 ? new Color(1f, 0.9f, 0.5f, 1f) : new Color(0.76f, 0.94f, 1f, 1f)).text = reg.role;
                }
            }
            else
            {
                // --- TAB 2: TAX MANAGEMENT (FortDetailPopUp_Cost_T_01 style) ---
                int clFort = Mathf.Clamp(_fortSelectedIdx, 0, Mathf.Max(0, _fortCustomTaxRate.Length - 1));
                // clFort is the selection clamped to the tax-rate array rather than to the
                // fortress count. For example, with a selection of 5 and three rates, clFort is 2.
                // Index 0 and 1 get their own region names, and any other index gets the third
                // name.
                string clRegionName = clFort == 0 ? "Trường An" : (clFort == 1 ? "Hòa Điền" : "Đôn Hoàng");

                // Block 1: Section selection
                RectTransform sP1 = _hud.MakeBox(panel, "TaxSec1", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, -12), new Vector2(396, 174), new Color(0.05f, 0.055f, 0.068f, 0.92f), 1f, false);
                AddInnerFrame(sP1, "interface/option/opt_inner_box_");

                _hud.MakeText(sP1, "T1", new Vector2(12, -6), new Vector2(200, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.68f, 1f)).text = "<b>Đối tượng thu thuế</b>";
                _hud.MakeText(sP1, "RL", new Vector2(14, -30), new Vector2(64, 20), 10, TextAnchor.MiddleLeft, new Color(0.88f, 0.88f, 0.82f, 1f)).text = "Khu vực:";

                // Region selection Tabs
                for (int i = 0; i < 3; i++)
                {
                    // This is a per-iteration copy for the lambda, for the same reason as fi in
                    // the table loop.
                    int capR = i;
                    string rName = i == 0 ? "Trường An" : (i == 1 ? "Hòa Điền" : "Đôn Hoàng");
                    // A region tab writes _fortSelectedIdx directly, so switching region here also
                    // changes the fortress selected on the other tabs.
                    MakeTabBtn(sP1, $"TaxReg_{i}", new Vector2(80 + i * 102, -29), new Vector2(98, 22), rName, clFort == i, () => { _fortSelectedIdx = capR; RefreshFortress(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 9);
                }

                // Checkbox list
                RectTransform chkFrame = _hud.MakeBox(sP1, "ChkFrm", new Vector2(0, 1), new Vector2(0, 1), new Vector2(12, -56), new Vector2(372, 108), new Color(0.045f, 0.048f, 0.06f, 0.92f), 1f, false);
                AddInnerFrame(chkFrame, "interface/frame/frameg01_wnd_");

                string[] taxTypes = { "Tiệm Vũ Khí", "Tiệm Giáp Trụ", "Tiệm Tạp Hóa", "Tiệm Dược Phẩm", "Dịch Chuyển", "Tiệm Đặc Sản", "Cổng Thành" };
                for (int i = 0; i < taxTypes.Length; i++)
                {
                    // This copy keeps each checkbox callback tied to its own flag index.
                    int capT = i;
                    // The first four tax types go in the left column and the remaining three in
                    // the right. For example, i = 5 gives x 200 and y -10 - 24 = -34.
                    float cx = i < 4 ? 16 : 200;
                    float cy = -10 - (i < 4 ? i : i - 4) * 24;
                    // The callback only flips the stored flag and does not call RefreshFortress
                    // itself.
                    DrawPk2Check(chkFrame, $"TaxChk_{i}", new Vector2(cx, cy), 166, taxTypes[i], _fortTaxTargets[i], () => _fortTaxTargets[capT] = !_fortTaxTargets[capT], 10);
                }

                // Block 2: Tax Rate selection (FortDetailPopUp_Cost_SliderView.ddj style)
                RectTransform sP2 = _hud.MakeBox(panel, "TaxSec2", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, -194), new Vector2(396, 112), new Color(0.05f, 0.055f, 0.068f, 0.92f), 1f, false);
                AddInnerFrame(sP2, "interface/option/opt_inner_box_");

                _hud.MakeText(sP2, "T2", new Vector2(12, -6), new Vector2(220, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.68f, 1f)).text = "<b>Điều chỉnh Thuế suất (" + clRegionName + ")</b>";
                _hud.MakeText(sP2, "RateL", new Vector2(14, -32), new Vector2(64, 20), 10, TextAnchor.MiddleLeft, Color.white).text = "Thuế suất:";

                // Figure badge for value
                RectTransform fig = _hud.MakeBox(sP2, "FigBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(82, -32), new Vector2(44, 20), Color.white, 1f, false);
                Image figImg = fig.GetComponent<Image>();
                figImg.sprite = UiSp("interface/pet/pt_figure.png");
                if (figImg.sprite == null) figImg.color = new Color(0.04f, 0.045f, 0.055f, 0.96f);
                // The badge shows the stored rate for the clamped index, not the fortress
                // definition's taxRate.
                _hud.MakeText(fig, "Val", Vector2.zero, new Vector2(44, 20), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.64f, 1f)).text = $"{_fortCustomTaxRate[clFort]}%";

                // Rates move in steps of 5 and are held within 0 to 20. For example, 3 minus 5
                // gives 0, and 18 plus 5 gives 20.
                var btnTaxM = MakePk2Btn(sP2, "TaxM", new Vector2(138, -31), new Vector2(56, 22), "-5%", () => { _fortCustomTaxRate[clFort] = Mathf.Max(0, _fortCustomTaxRate[clFort] - 5); RefreshFortress(); });
                var btnTaxP = MakePk2Btn(sP2, "TaxP", new Vector2(198, -31), new Vector2(56, 22), "+5%", () => { _fortCustomTaxRate[clFort] = Mathf.Min(20, _fortCustomTaxRate[clFort] + 5); RefreshFortress(); });
                // The apply button only reports the current rate in a toast; the +/- buttons have
                // already stored it.
                var btnApply = MakePk2Btn(sP2, "TaxApply", new Vector2(298, -30), new Vector2(84, 23), "Chỉnh sửa", () => ShowToast($"<color=#ffd866>[Pháo đài {clRegionName}] Đã cập nhật thuế suất thành {_fortCustomTaxRate[clFort]}%.</color>"), null, 10);

                // Track bar progress (0% - 20%)
                float barVal = (_fortCustomTaxRate[clFort] - 0) / 20f;
                // barVal maps the 0–20% range onto 0–1. For example, a 10% rate gives 0.5.
                RectTransform bg = _hud.MakeBox(sP2, "TaxBarBg", new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -64), new Vector2(364, 16), new Color(0.04f, 0.044f, 0.055f, 0.98f), 1f, false);
                _hud.AddGoldBorder(bg, new Color(0.48f, 0.42f, 0.25f, 0.85f));

                // The fill is anchored to the bar's left edge, and its width scales 360 by barVal.
                // A rate of 10% therefore fills 180 of the 364-wide bar, inside a 2-unit inset.
                RectTransform fill = _hud.MakeBox(bg, "Fill", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(2, 0), new Vector2(360f * barVal, 12), Color.white, 0.5f, false);
                Image fillImg = fill.GetComponent<Image>();
                fillImg.sprite = UiSp("interface/recovery/re_selectbar.png");
                if (fillImg.sprite == null) fillImg.color = new Color(0.86f, 0.72f, 0.26f, 0.95f);
                fillImg.raycastTarget = false;

                // The scale labels are spaced with plain text, so they line up with the bar only
                // approximately.
                _hud.MakeText(sP2, "Scale", new Vector2(16, -84), new Vector2(364, 14), 9, TextAnchor.MiddleCenter, new Color(0.8f, 0.82f, 0.86f, 1f)).text = "0%              5%              10%              15%              20%";

                // Block 3: Collection (FortDetailPopUp_Cost_TaxGold style)
                RectTransform sP3 = _hud.MakeBox(panel, "TaxSec3", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, -314), new Vector2(396, 88), new Color(0.05f, 0.055f, 0.068f, 0.92f), 1f, false);
                AddInnerFrame(sP3, "interface/option/opt_inner_box_");

                _hud.MakeText(sP3, "T3", new Vector2(12, -8), new Vector2(260, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.68f, 1f)).text = "<b>Thu ngân sách Thuế Pháo đài</b>";
                _hud.MakeText(sP3, "VL", new Vector2(16, -38), new Vector2(78, 22), 10, TextAnchor.MiddleLeft, Color.white).text = "Ngân khố:";

                RectTransform vBox = _hud.MakeBox(sP3, "VaultBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(96, -38), new Vector2(186, 22), new Color(0.04f, 0.044f, 0.055f, 0.98f), 1f, false);
                AddInnerFrame(vBox, "interface/ifcommon/com_blacksquare_");
                // The vault amount is read from _fortTaxVault at the same clamped index and
                // formatted with thousands separators.
                _hud.MakeText(vBox, "V", new Vector2(8, -2), new Vector2(170, 18), 10, TextAnchor.MiddleRight, new Color(1f, 0.92f, 0.54f, 1f), true).text = $"{_fortTaxVault[clFort]:N0} Vàng";

                var btnCollect = MakePk2Btn(sP3, "BtnCollectTax", new Vector2(294, -37), new Vector2(88, 24), "Thu thuế", () =>
                {
                    // Collection requires the character to exist and to belong to the guild that
                    // holds this fortress.
                    bool canCollect = ch != null && clFort < n && !string.IsNullOrEmpty(ch.guildName) && forts[clFort].ownerGuild == ch.guildName;
                    // The clFort < n check is needed because clFort is clamped against the
                    // tax-rate array, which can be longer than the fortress list. Without it,
                    // forts[clFort] could run out of range.
                    if (!canCollect)
                    {
                        // On failure the callback stops here; neither gold nor the vault changes.
                        ShowToast("<color=#ff6666>[Hệ thống] Bạn không đủ điều kiện thu thuế (Yêu cầu cấp bậc Thành chủ/Bang phó quản lý).</color>");
                        return;
                    }
                    // The whole vault is moved into the character's gold and the vault is then
                    // zeroed, so a second click adds nothing until the vault is refilled.
                    ch.gold += _fortTaxVault[clFort];
                    _fortTaxVault[clFort] = 0;
                    // SetDirty is called after the gold change. The rebuild that follows then
                    // redraws the vault box showing zero.
                    _hud.SetDirty();
                    ShowToast($"<color=#88ff99>[Pháo đài {clRegionName}] Thu hồi thành công tiền Thuế về kho.</color>");
                    RefreshFortress();
                }, null, 10);
            }
        }
    }
}

/*
 * Builds two party-matching dialogs inside the `_ptmContent` panel: a register/edit form and an
 * auto-match form. It also fills the guild member and academy apprentice lists with fixed sample
 * entries. Each dialog is a dimming layer that covers the panel, with a centred dialog on top
 * whose sections are stacked at fixed negative y offsets. Option clicks write straight to shared
 * fields and then send `"pty_modal_minimal"` through `Cmd`, while the confirm and cancel buttons
 * send `"pty_modal_ok"` and `"pty_modal_cancel"`. Both dialogs read and write `_ptmRegPurpose` and
 * `_ptmCreateExpShare`, so a choice made in one shows as selected in the other.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Data;
namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Draws the register/edit dialog from the current `_ptm*` fields. Selections are read only
        /// at build time, so icons and labels match the state as it was when this ran.
        /// </summary>
        private void BuildPartyRegisterModal(RensarenSavedCharacter ch)
        {
            // The box is anchored from corner to corner and its offsets are then zeroed
            // explicitly. This makes it fill the panel exactly, whatever `MakeBox` did with the
            // zero position and size. At 0.58 alpha it darkens the content behind the dialog.
            var wnd = _hud.MakeBox(_ptmContent, "RegDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.58f), 0.5f, false); wnd.offsetMin = Vector2.zero; wnd.offsetMax = Vector2.zero;
            var dlg = _hud.MakeBox(wnd, "RegDlg", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(396, 356), new Color(0.065f, 0.072f, 0.088f, 0.99f), 0.5f, false);
            _hud.AddGoldBorder(dlg, new Color(0.76f, 0.64f, 0.32f, 0.96f));
            var hdr = _hud.MakeBox(dlg, "Hdr", new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 28), new Color(0.11f, 0.12f, 0.15f, 1), 1f, true);
            // The same builder serves editing and new registration; only the title text changes
            // with `_ptmModalModifyMode`.
            _hud.MakeText(hdr, "T", Vector2.zero, new Vector2(396, 28), 12, TextAnchor.MiddleCenter, new Color(1, 0.93f, 0.62f, 1f), true).text = _ptmModalModifyMode ? "Sửa thông tin Ghép tổ đội" : "Đăng ký phòng Ghép tổ đội";
            // The sprites are looked up once per build and shared by every radio row and diamond
            // below.
            var keySp = UiSp("interface/party/pt_key.png");
            var rbOn = UiSp("interface/ifcommon/com_radiobutton_on.png");
            var rbOff = UiSp("interface/ifcommon/com_radiobutton_off.png");
            var diamondSp = UiSp("interface/ifcommon/com_diamond.png");
            // Each section header sits 24 px above its box (-36/-60, -104/-128, -174/-198), and 26
            // px above the title input (-246/-272).
            PartyBuildHeader(dlg, keySp, -36, "Mục đích");
            var optBox1 = _hud.MakeBox(dlg, "B1", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -60), new Vector2(-28, 36), new Color(0.045f, 0.05f, 0.062f, 0.96f), 1f, true);
            _hud.AddGoldBorder(optBox1, new Color(0.35f, 0.34f, 0.28f, 0.7f));
            string[] purps1 = new[] { "Luyện cấp", "Nhiệm vụ", "Đi Buôn", "Săn Boss" };
            // Options are 84 px wide at x = 8 + i*88, so the fourth (i=3) spans 272 to 356. The
            // value is copied into `ob` so each listener keeps its own option; a listener that
            // captured `i` would see 4 after the loop. A row is highlighted only on an exact
            // string match with `_ptmRegPurpose`, so an unmatched value leaves every icon off.
            for (int i = 0; i < purps1.Length; i++) { string ob = purps1[i]; bool isSel = _ptmRegPurpose == ob; var rb = _hud.MakeBox(optBox1, "Rb_" + i, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8 + i * 88, 0), new Vector2(84, 24), new Color(0, 0, 0, 0.001f), 0.5f, false); var ic = _hud.MakeBox(rb, "Ic", new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero, new Vector2(16, 16), Color.white, 0.5f, false); ic.GetComponent<Image>().sprite = isSel ? rbOn : rbOff; _hud.MakeText(rb, "L", new Vector2(20, -2), new Vector2(64, 20), 10, TextAnchor.MiddleLeft, isSel ? new Color(1, 0.94f, 0.6f, 1f) : Color.white).text = ob; rb.gameObject.AddComponent<Button>().onClick.AddListener(() => { _ptmRegPurpose = ob; Cmd("pty_modal_minimal"); }); }
            PartyBuildHeader(dlg, keySp, -104, "Giới hạn Cấp độ");
            var optBox2 = _hud.MakeBox(dlg, "B2", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -128), new Vector2(-28, 38), new Color(0.045f, 0.05f, 0.062f, 0.96f), 1f, true);
            _hud.AddGoldBorder(optBox2, new Color(0.35f, 0.34f, 0.28f, 0.7f));
            _hud.MakeText(optBox2, "LMin", new Vector2(10, -7), new Vector2(66, 24), 10, TextAnchor.MiddleLeft).text = "Thấp nhất:";
            // The level boxes show the current `_ptmRegMinLv`/`_ptmRegMaxLv`, with "1" and "100"
            // as placeholders. Their text is not parsed here; the input objects are kept in fields
            // so the typed values stay reachable after the build.
            _ptmRegMinInput = MakeInput(optBox2, "RegMin", new Vector2(78, -7), new Vector2(74, 24), "1", _ptmRegMinLv.ToString());
            _hud.MakeText(optBox2, "LMax", new Vector2(190, -7), new Vector2(66, 24), 10, TextAnchor.MiddleLeft).text = "Cao nhất:";
            _ptmRegMaxInput = MakeInput(optBox2, "RegMax", new Vector2(256, -7), new Vector2(74, 24), "100", _ptmRegMaxLv.ToString());
            PartyBuildHeader(dlg, keySp, -174, "Hình thức Tổ đội");
            var optBox3 = _hud.MakeBox(dlg, "B3", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -198), new Vector2(-28, 40), new Color(0.045f, 0.05f, 0.062f, 0.96f), 1f, true);
            _hud.AddGoldBorder(optBox3, new Color(0.35f, 0.34f, 0.28f, 0.7f));
            var togExp = _hud.MakeBox(optBox3, "TogExp", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(10, 0), new Vector2(168, 26), new Color(0.1f, 0.12f, 0.16f, 0.95f), 0.5f, false);
            _hud.AddGoldBorder(togExp, new Color(0.48f, 0.44f, 0.28f, 0.8f));
            var d1 = _hud.MakeBox(togExp, "D1", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(6, 0), new Vector2(14, 14), Color.white, 0.5f, false);
            if (diamondSp != null) d1.GetComponent<Image>().sprite = diamondSp;
            // The label reflects `_ptmCreateExpShare` at build time: "8/8" for shared EXP and
            // "4/4" for free.
            _hud.MakeText(togExp, "T", new Vector2(24, -2), new Vector2(140, 22), 10, TextAnchor.MiddleLeft, new Color(1, 0.93f, 0.62f, 1f), true).text = _ptmCreateExpShare ? "EXP: Chia đều (8/8)" : "EXP: Tự do (4/4)";
            // Clicking flips the flag and sends the command. Because the label was set above, it
            // changes only when the dialog is built again.
            togExp.gameObject.AddComponent<Button>().onClick.AddListener(() => { _ptmCreateExpShare = !_ptmCreateExpShare; Cmd("pty_modal_minimal"); });
            var togItem = _hud.MakeBox(optBox3, "TogItem", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(188, 0), new Vector2(168, 26), new Color(0.1f, 0.12f, 0.16f, 0.95f), 0.5f, false);
            _hud.AddGoldBorder(togItem, new Color(0.48f, 0.44f, 0.28f, 0.8f));
            var d2 = _hud.MakeBox(togItem, "D2", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(6, 0), new Vector2(14, 14), Color.white, 0.5f, false);
            if (diamondSp != null) d2.GetComponent<Image>().sprite = diamondSp;
            // This label works like the EXP toggle but reads `_ptmCreateItemShare`.
            _hud.MakeText(togItem, "T", new Vector2(24, -2), new Vector2(140, 22), 10, TextAnchor.MiddleLeft, new Color(0.84f, 0.94f, 1f, 1f), true).text = _ptmCreateItemShare ? "Vật phẩm: Chia đều" : "Vật phẩm: Tự nhặt";
            togItem.gameObject.AddComponent<Button>().onClick.AddListener(() => { _ptmCreateItemShare = !_ptmCreateItemShare; Cmd("pty_modal_minimal"); });
            PartyBuildHeader(dlg, keySp, -246, "Tiêu đề phòng");
            // The title box is prefilled from `_ptmRegTitle`, so editing shows the earlier text.
            _ptmRegTitleInput = MakeInput(dlg, "RegTitle", new Vector2(14, -272), new Vector2(368, 28), "Nhập tiêu đề chiêu mộ Tổ đội...", _ptmRegTitle);
            // The two 104 px buttons span 88 to 192 and 204 to 308. Their midpoint, 198, is half
            // the 396 px dialog width, so the pair sits centred with a 12 px gap.
            MakePk2Btn(dlg, "BtnOk", new Vector2(88, -314), new Vector2(104, 28), "Xác nhận", () => Cmd("pty_modal_ok"), new Color(0.76f, 1f, 0.84f, 1f));
            MakePk2Btn(dlg, "BtnCancel", new Vector2(204, -314), new Vector2(104, 28), "Hủy bỏ", () => Cmd("pty_modal_cancel"), new Color(1f, 0.78f, 0.76f, 1f));
        }
        /// <summary>
        /// Draws the auto-match dialog, which is 290 px tall instead of 356. It has no level or
        /// title inputs and adds a race choice stored in `_ptmAutoRace`.
        /// </summary>
        private void BuildPartyAutoMatchModal(RensarenSavedCharacter ch)
        {
            var wnd = _hud.MakeBox(_ptmContent, "AutoDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.58f), 0.5f, false); wnd.offsetMin = Vector2.zero; wnd.offsetMax = Vector2.zero;
            var dlg = _hud.MakeBox(wnd, "AutoDlg", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(396, 290), new Color(0.065f, 0.072f, 0.088f, 0.99f), 0.5f, false);
            _hud.AddGoldBorder(dlg, new Color(0.52f, 0.72f, 0.88f, 0.96f));
            var hdr = _hud.MakeBox(dlg, "Hdr", new Vector2(0, 1), new Vector2(1, 1), Vector2.zero, new Vector2(0, 28), new Color(0.1f, 0.14f, 0.2f, 1f), 1f, true);
            _hud.MakeText(hdr, "T", Vector2.zero, new Vector2(396, 28), 12, TextAnchor.MiddleCenter, new Color(0.8f, 0.95f, 1f, 1f), true).text = "Ghép Tổ đội Tự động";
            var keySp = UiSp("interface/party/pt_key.png");
            var rbOn = UiSp("interface/ifcommon/com_radiobutton_on.png");
            var rbOff = UiSp("interface/ifcommon/com_radiobutton_off.png");
            PartyBuildHeader(dlg, keySp, -36, "Mục đích");
            var optBox1 = _hud.MakeBox(dlg, "AB1", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -60), new Vector2(-28, 36), new Color(0.045f, 0.05f, 0.062f, 0.96f), 1f, true);
            _hud.AddGoldBorder(optBox1, new Color(0.35f, 0.34f, 0.28f, 0.7f));
            string[] purps1 = new[] { "Luyện cấp", "Nhiệm vụ", "Đi Buôn", "Săn Boss" };
            // This row reuses the register dialog's purpose list and field, so a purpose picked
            // here is also selected in the register form. Child names use the prefix "ARb_"
            // instead of "Rb_".
            for (int i = 0; i < purps1.Length; i++) { string ob = purps1[i]; bool isSel = _ptmRegPurpose == ob; var rb = _hud.MakeBox(optBox1, "ARb_" + i, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(8 + i * 88, 0), new Vector2(84, 24), new Color(0, 0, 0, 0.001f), 0.5f, false); var ic = _hud.MakeBox(rb, "Ic", new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero, new Vector2(16, 16), Color.white, 0.5f, false); ic.GetComponent<Image>().sprite = isSel ? rbOn : rbOff; _hud.MakeText(rb, "L", new Vector2(20, -2), new Vector2(64, 20), 10, TextAnchor.MiddleLeft, isSel ? new Color(1, 0.94f, 0.6f, 1f) : Color.white).text = ob; rb.gameObject.AddComponent<Button>().onClick.AddListener(() => { _ptmRegPurpose = ob; Cmd("pty_modal_minimal"); }); }
            PartyBuildHeader(dlg, keySp, -104, "Chủng tộc");
            var optBox2 = _hud.MakeBox(dlg, "AB2", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -128), new Vector2(-28, 36), new Color(0.045f, 0.05f, 0.062f, 0.96f), 1f, true);
            _hud.AddGoldBorder(optBox2, new Color(0.35f, 0.34f, 0.28f, 0.7f));
            // Each entry pairs a label with the int stored in `_ptmAutoRace`; -1 is the "all"
            // choice.
            var races = new[] { ("Tất cả", -1), ("Trung Hoa", 0), ("Châu Âu", 1) };
            // Buttons are 108 px wide at x = 14 + i*116, so the third (i=2) spans 246 to 354.
            // Selection uses int equality with `_ptmAutoRace`, and `rv` is copied out of the tuple
            // for each listener, as in the purpose loop.
            for (int i = 0; i < races.Length; i++) { var rv = races[i].Item2; var ob = races[i].Item1; bool isSel = _ptmAutoRace == rv; var rb = _hud.MakeBox(optBox2, "RRb_" + i, new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(14 + i * 116, 0), new Vector2(108, 24), new Color(0, 0, 0, 0.001f), 0.5f, false); var ic = _hud.MakeBox(rb, "Ic", new Vector2(0, 0.5f), new Vector2(0, 0.5f), Vector2.zero, new Vector2(16, 16), Color.white, 0.5f, false); ic.GetComponent<Image>().sprite = isSel ? rbOn : rbOff; _hud.MakeText(rb, "L", new Vector2(22, -2), new Vector2(84, 20), 10, TextAnchor.MiddleLeft, isSel ? new Color(1, 0.94f, 0.6f, 1f) : Color.white).text = ob; rb.gameObject.AddComponent<Button>().onClick.AddListener(() => { _ptmAutoRace = rv; Cmd("pty_modal_minimal"); }); }
            PartyBuildHeader(dlg, keySp, -174, "Hình thức Tổ đội");
            var optBox3 = _hud.MakeBox(dlg, "AB3", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -198), new Vector2(-28, 36), new Color(0.045f, 0.05f, 0.062f, 0.96f), 1f, true);
            _hud.AddGoldBorder(optBox3, new Color(0.35f, 0.34f, 0.28f, 0.7f));
            // A single button stands in for the two toggles here. It flips only
            // `_ptmCreateExpShare`, and its label is fixed from that flag at build time; item
            // sharing is not offered in this dialog.
            MakePk2Btn(optBox3, "BtnAutoMode", new Vector2(10, -6), new Vector2(348, 24), _ptmCreateExpShare ? "Ưu tiên Tổ đội Chia đều EXP (8/8 Auto Share)" : "Ưu tiên Tổ đội Tự do (4/4)", () => { _ptmCreateExpShare = !_ptmCreateExpShare; Cmd("pty_modal_minimal"); }, new Color(1f, 0.94f, 0.66f, 1f));
            // Confirm sends the same `"pty_modal_ok"` command as the register dialog.
            MakePk2Btn(dlg, "BtnAutoGo", new Vector2(88, -248), new Vector2(104, 28), "Tìm & Vào ngay", () => Cmd("pty_modal_ok"), new Color(0.76f, 1f, 0.84f, 1f));
            MakePk2Btn(dlg, "BtnAutoCancel", new Vector2(204, -248), new Vector2(104, 28), "Hủy bỏ", () => Cmd("pty_modal_cancel"), new Color(1f, 0.78f, 0.76f, 1f));
        }
        /// <summary>
        /// Each list is cleared before it is filled, so calling this again replaces the samples
        /// instead of adding duplicates.
        /// </summary>
        private void SeedGuildAndAcademySamples()
        {
            _guildMembers.Clear();
            // Tuple order is name, rank text, level, then a second int and a bool.
            _guildMembers.Add(new ValueTuple<string, string, int, int, bool>("KiếmThánh_VN", "Phó Bang", 80, 1450, true));
            _guildMembers.Add(new ValueTuple<string, string, int, int, bool>("ThiênNữ_CH", "Chiến Tướng", 78, 920, true));
            _guildMembers.Add(new ValueTuple<string, string, int, int, bool>("HỏaLong_RENSAREN", "Thành Viên", 74, 540, true));
            _guildMembers.Add(new ValueTuple<string, string, int, int, bool>("BăngTâm_EU", "Thành Viên", 71, 310, false));
            // Each apprentice has a name, a level and an `expAccum` total.
            _apprentices.Clear();
            _apprentices.Add(new AcademyApprentice { name = "TânThủ_TrườngAn", level = 32, expAccum = 48000 });
            _apprentices.Add(new AcademyApprentice { name = "TiểuKiếmKhách", level = 24, expAccum = 22500 });
        }
    }
}

/*
 * Builds the guild window content from the current character's data, clearing and rebuilding it on
 * every call. With no guild name it shows a founding form whose button checks level, job suit,
 * name and gold before charging 500,000 gold and creating a level 1 guild. With a guild it shows a
 * header plus one of three tabs chosen by _guildTab: the member roster from _guildMembers, a
 * management panel for the notice, SP donation, upgrades and disbanding, and the ally and enemy
 * lists. Each action changes the character data or the in-memory lists, then calls RefreshGuild so
 * the display matches.
 */
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Every button handler below calls this method again after changing state, so the whole
        /// panel is rebuilt from scratch rather than patched in place.
        /// </summary>
        private void RefreshGuild()
        {
            // If the world, stats or character data is missing, it returns before Clear, so
            // whatever the panel showed last stays on screen.
            var ch = _hud.World?.Stats?.CharData;
            if (ch == null || _guildContent == null) return;
            // Clearing first means the many MakeBox/MakeText calls below never stack on top of the
            // previous build's widgets.
            Clear(_guildContent);

            // A whitespace-only name counts as having no guild; disbanding sets the name to "",
            // which also lands here.
            if (string.IsNullOrWhiteSpace(ch.guildName))
            {
                // ====================== CHƯA CÓ BANG: LẬP BANG HỘI ======================
                RectTransform charter = _hud.MakeBox(_guildContent, "GCharter", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -2), new Vector2(0, 102), Color.white, 1f, true);
                Sprite charterBg = UiSp("interface/guild/gil_windo01.png"); // Khung Charter Setup
                // When the guild window sprite cannot be loaded, a dark fill with a gold border is
                // used instead so the box is still visible.
                if (charterBg != null) charter.GetComponent<Image>().sprite = charterBg;
                else
                {
                    charter.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.11f, 0.96f);
                    _hud.AddGoldBorder(charter, new Color(0.70f, 0.58f, 0.28f, 0.90f));
                }
                _hud.MakeText(charter, "TopTitle", new Vector2(12, -5), new Vector2(540, 22), 11, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.58f), true).text = "<b>Thành lập Bang Hội (Chuẩn Silkroad PK2)</b>  •  Yêu cầu: <color=#82dcff>Cấp 20+</color>  •  Phí: <color=#88ff99>500,000 Vàng</color>";
                RectTransform crest = _hud.MakeBox(charter, "Mark", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, -40), new Vector2(46, 46), Color.white, 1f);
                // Falls back to the common guild mark sprite if the arena dragon sprite is absent.
                crest.GetComponent<Image>().sprite = UiSp("interface/guild/gil_arena_dragon_team.png") ?? UiSp("interface/ifcommon/com_guildmark_a.png");
                _hud.MakeText(charter, "Info", new Vector2(70, -38), new Vector2(486, 52), 10, TextAnchor.MiddleLeft, Color.white, true).text = "• Yêu cầu nhân vật đạt <b>Cấp 20 trở lên</b>, <b>không mặc trang phục Nghề nghiệp</b> và có <b>500,000 Vàng</b>.\n• Lập Bang mở khóa Nâng cấp Bang (Cấp 1 → 5), Kho Bang (tới 120 ô), Liên Minh (8 Bang) & Công Thành Chiến!";
                // _guildInput holds the name field here but the notice field on the management
                // tab; each handler reads whichever field the current build created.
                _guildInput = MakeInput(_guildContent, "GuildInp", new Vector2(6, -112), new Vector2(364, 30), "Nhập tên Bang hội mới...", "Thiên Hạ Đệ Nhất");
                MakePk2Btn(_guildContent, "BtnCreateGuild", new Vector2(376, -112), new Vector2(188, 30), "Lập Bang (500,000 Vàng)", () =>
                {
                    // Checks run in the order level, job suit, name, gold, and nothing is charged
                    // until all of them pass.
                    if (ch.level < 20) { _hud.ShowToast("Cần đạt Cấp 20 trở lên để thành lập Bang hội!", true); return; }
                    if (RensarenJobTradeSystem.GetEquippedJobSuitType(ch) != 0) { _hud.ShowToast("Không thể lập Bang khi đang mặc trang phục Nghề nghiệp!", true); return; }
                    // A null text yields a null name, which the empty check on the next line
                    // rejects just like a blank one.
                    string n = _guildInput.text?.Trim();
                    if (string.IsNullOrEmpty(n)) { _hud.ShowToast("Hãy nhập tên Bang hội!", true); return; }
                    if (ch.gold < 500000) { _hud.ShowToast("Cần 500,000 Vàng để lập Bang hội!", true); return; }
                    // Founding always starts at level 1 with 0 GP, whatever was stored before.
                    ch.gold -= 500000; ch.guildName = n; ch.guildLevel = 1; ch.guildPoints = 0;
                    ch.guildNotice = "Chào mừng anh em gia nhập Bang hội [" + n + "]! Tập trung Công Thành Chiến Chủ Nhật 20:00!";
                    // The profile is saved before the toast and the rebuild, so the deducted gold
                    // and the new guild are stored even if the UI refresh fails.
                    RensarenSaveProfileStore.Save(); RensarenAudioManager.Instance?.PlayLevelUp();
                    _hud.ShowToast("Chúc mừng! Đã thành lập Bang hội [" + n + "] (Cấp 1)!", true);
                    // RefreshOpenWindows lets other open windows show the reduced gold;
                    // RefreshGuild then switches this panel to the management view, since
                    // guildName is now set.
                    _owner.RefreshOpenWindows(); RefreshGuild();
                }, new Color(1f, 0.92f, 0.65f), 10, "interface/ifcommon/com_button.png");

                RectTransform perksBox = _hud.MakeBox(_guildContent, "Perks", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -152), new Vector2(0, 272), new Color(0.06f, 0.065f, 0.078f, 0.96f), 1f, true);
                AddInnerFrame(perksBox, "interface/inventory/int_window_");
                _hud.MakeText(perksBox, "PT", new Vector2(14, -10), new Vector2(540, 250), 10, TextAnchor.UpperLeft, new Color(0.9f, 0.92f, 0.94f), false).text =
                    "<color=#ffd866><b>Bảng Cấp Bậc & Đặc Quyền Bang Hội:</b></color>\n\n" +
                    "• <b>Bang Cấp 1 (Lập Bang — 500,000 Vàng):</b> Tối đa <b>15</b> thành viên • Chat Bang & Thông báo.\n" +
                    "• <b>Bang Cấp 2 (5,400 GP + 3,000,000 V):</b> Tối đa <b>20</b> thành viên • <b>Kho Bang 30 ô</b> • Lập <b>Liên Minh (8 Bang)</b>.\n" +
                    "• <b>Bang Cấp 3 (50,400 GP + 9,000,000 V):</b> Tối đa <b>25</b> thành viên • <b>Kho Bang 60 ô</b> • Đặt <b>Danh Hiệu Bang</b>.\n" +
                    "• <b>Bang Cấp 4 (135,000 GP + 15,000,000 V):</b> Tối đa <b>35</b> thành viên • <b>Kho Bang 90 ô</b> • <b>Biểu tượng Bang</b> & <b>Lính Đánh Thuê</b>.\n" +
                    "• <b>Bang Cấp 5 (378,000 GP + 21,000,000 V):</b> Tối đa <b>50</b> thành viên • <b>Kho Bang 120 ô</b> • <b>Biểu tượng Liên Minh</b> & <b>Lãnh Chúa Pháo Đài</b>.\n\n" +
                    $"<color=#82dcff>Trạng thái: Nhân vật Cấp <b>{ch.level}</b> • Đang có <b>{ch.gold:N0} Vàng</b> • SP: <b>{ch.sp:N0}</b>.</color>";
                // Returning here keeps the management layout below from being built for a
                // character without a guild.
                return;
            }

            // ====================== ĐÃ CÓ BANG: QUẢN LÝ BANG ======================
            RectTransform hdr = _hud.MakeBox(_guildContent, "GHdr", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -2), new Vector2(0, 102), Color.white, 1f, true);
            Sprite hdrBg = UiSp("interface/guild/gil_windo01.png"); // Khung Union Setup Header / Management
            if (hdrBg != null) hdr.GetComponent<Image>().sprite = hdrBg;
            else
            {
                hdr.GetComponent<Image>().color = new Color(0.08f, 0.09f, 0.11f, 0.96f);
                _hud.AddGoldBorder(hdr, new Color(0.75f, 0.62f, 0.28f, 0.90f));
            }

            // Member cap by guild level: 1→15, 2→20, 3→25, 4→35; any other level, including 5,
            // uses MaxMailboxCapacity.
            int limit = ch.guildLevel == 1 ? 15 : ch.guildLevel == 2 ? 20 : ch.guildLevel == 3 ? 25 : ch.guildLevel == 4 ? 35 : MaxMailboxCapacity;

            _hud.MakeText(hdr, "GTopStrip", new Vector2(12, -5), new Vector2(548, 22), 11, TextAnchor.MiddleLeft, Color.white, true).text =
                $"<color=#ffd866><b>Bang: {ch.guildName}</b></color>   •   Cấp <color=#88ff99><b>{ch.guildLevel}/5</b></color>   •   GP: <color=#78e8ff><b>{ch.guildPoints:N0}</b></color>   •   Thành viên: <b>{1 + _guildMembers.Count}/{limit}</b>";

            RectTransform mark = _hud.MakeBox(hdr, "Mark", new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, -40), new Vector2(46, 46), Color.white, 1f);
            mark.GetComponent<Image>().sprite = UiSp("interface/guild/gil_arena_dragon_team.png") ?? UiSp("interface/underbar/ub_new_icon_guild.png");
            _hud.MakeText(hdr, "HTxt", new Vector2(70, -38), new Vector2(490, 54), 10, TextAnchor.MiddleLeft, Color.white, true).text =
                $"Bang chủ: <b>{ch.characterName}</b> (Cấp {ch.level})   •   Thưởng EXP Bang: <color=#88ff99>+{ch.guildLevel * 2}%</color>\n" +
                $"<color=#d0d8e0>Thông báo: {ch.guildNotice}</color>";

            // Each tab button sets _guildTab and rebuilds; the active tab is drawn with the "on"
            // sprite.
            MakeTabBtn(_guildContent, "GTab0", new Vector2(2, -108), new Vector2(174, 25), $"Thành viên ({1 + _guildMembers.Count})", _guildTab == 0, () => { _guildTab = 0; RefreshGuild(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png");
            MakeTabBtn(_guildContent, "GTab1", new Vector2(180, -108), new Vector2(190, 25), "Quản lý & Nâng cấp Bang", _guildTab == 1, () => { _guildTab = 1; RefreshGuild(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png");
            MakeTabBtn(_guildContent, "GTab2", new Vector2(374, -108), new Vector2(194, 25), "Liên minh & Đối địch", _guildTab == 2, () => { _guildTab = 2; RefreshGuild(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png");

            // Only 0 and 1 are tested, so any other _guildTab value shows the alliance tab.
            if (_guildTab == 0)
            {
                _owner.CreateSharedScrollList(_guildContent, new Vector2(2, -138), new Vector2(566, 258), out Transform gcs);
                Sprite onSp = UiSp("interface/guild/gil_contact_on.png") ?? UiSp("interface/underbar/ub_new_icon_guild.png");
                // If the offline sprite is missing, offline members reuse the online sprite.
                Sprite offSp = UiSp("interface/guild/gil_contact_off.png") ?? onSp;
                // The leader row is always added first; race 1 is labelled Europe and every other
                // value China, and its button opens the fortress window.
                _owner.CreateSharedRowAction(gcs, onSp, "★ " + ch.characterName + "  <color=#ffd866>[Bang Chủ]</color>", $"Cấp {ch.level} • {(ch.race == 1 ? "Châu Âu" : "Trung Hoa")} • Đóng góp: {ch.guildPoints:N0} GP • <color=#88ff99>Đang trực tuyến</color>", "Pháo đài", () => SetOpen("fortress", true), false, true);
                // Tuple fields are read as name, rank, level, GP contribution and online flag, in
                // that order.
                foreach (var m in _guildMembers)
                {
                    // The lambda captures this copy of the name, so each row's message button
                    // toasts its own member.
                    string name = m.Item1;
                    _owner.CreateSharedRowAction(gcs, m.Item5 ? onSp : offSp, m.Item1 + "  <color=#82dcff>[" + m.Item2 + "]</color>", $"Cấp {m.Item3} • Đóng góp: {m.Item4:N0} GP • {(m.Item5 ? "<color=#88ff99>Trực tuyến</color>" : "<color=#90949c>Ngoại tuyến</color>")}", "Nhắn tin", () => { _hud.ShowToast("Đã gửi lời nhắn Bang hội tới [" + name + "]!", true); }, false, false);
                }
                MakePk2Btn(_guildContent, "BtnRecruitG", new Vector2(2, -402), new Vector2(186, 30), "Chiêu mộ Thành viên", () =>
                {
                    // Recomputed inside the handler with the same ladder as limit above.
                    int maxMem = ch.guildLevel == 1 ? 15 : ch.guildLevel == 2 ? 20 : ch.guildLevel == 3 ? 25 : ch.guildLevel == 4 ? 35 : MaxMailboxCapacity;
                    // The cap includes the leader: at guild level 1 with 14 listed members, 1 + 14
                    // = 15 reaches the limit of 15 and recruiting is refused.
                    if (1 + _guildMembers.Count >= maxMem) { _hud.ShowToast("Bang hội đã đủ thành viên! Hãy nâng cấp Bang.", true); return; }
                    // UnityEngine.Random.Range with ints excludes the upper bound, so the suffix
                    // falls in 100–998.
                    string newMem = "HiệpKhách_" + Random.Range(100, 999);
                    // The new member's level is the character's level minus 0–11, clamped to
                    // 10–90; a level 15 leader produces a member of level 10 to 15. The member is
                    // added online and is not saved to the profile.
                    _guildMembers.Add((newMem, "Thành Viên", Mathf.Clamp(ch.level - Random.Range(0, 12), 10, 90), MaxMailboxCapacity, true));
                    _hud.ShowToast("[" + newMem + "] đã gia nhập Bang hội [" + ch.guildName + "]!", true); RefreshGuild();
                }, new Color(0.78f, 1f, 0.84f), 10, "interface/ifcommon/com_button.png");
                MakePk2Btn(_guildContent, "BtnOpenFort", new Vector2(380, -402), new Vector2(186, 30), "Công Thành Chiến Pháo Đài", () => SetOpen("fortress", true), new Color(1f, 0.90f, 0.62f), 10, "interface/ifcommon/com_button.png");
            }
            else if (_guildTab == 1)
            {
                RectTransform mg = _hud.MakeBox(_guildContent, "MgBox", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -138), new Vector2(0, 294), new Color(0.06f, 0.065f, 0.078f, 0.96f), 1f, true);
                AddInnerFrame(mg, "interface/inventory/int_window_");
                _hud.MakeText(mg, "NL", new Vector2(12, -10), new Vector2(260, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.92f, 0.56f), true).text = "<b>Thông báo Bang hội:</b>";
                // The field is prefilled with the current notice so editing starts from the
                // existing text.
                _guildInput = MakeInput(mg, "NoticeInp", new Vector2(12, -32), new Vector2(414, 28), "Nhập thông báo Bang hội...", ch.guildNotice);
                MakePk2Btn(mg, "BtnSaveNotice", new Vector2(432, -32), new Vector2(126, 28), "Lưu Thông báo", () =>
                {
                    // Null input text becomes an empty notice instead of null.
                    ch.guildNotice = _guildInput.text?.Trim() ?? "";
                    RensarenSaveProfileStore.Save(); _hud.ShowToast("Đã cập nhật thông báo Bang hội!", true); RefreshGuild();
                }, null, 10, "interface/ifcommon/com_button.png");

                // Costs depend on the current level and are captured by the button handlers below;
                // level 5 yields 0 GP and 0 gold.
                int needGp = ch.guildLevel == 1 ? 5400 : ch.guildLevel == 2 ? 50400 : ch.guildLevel == 3 ? 135000 : ch.guildLevel == 4 ? 378000 : 0;
                long needGold = ch.guildLevel == 1 ? 3000000L : ch.guildLevel == 2 ? 9000000L : ch.guildLevel == 3 ? 15000000L : ch.guildLevel == 4 ? 21000000L : 0L;
                // Bank slots per level: 1→0, 2→30, 3→60, 4→90, 5 or any other→120.
                int bankSlots = ch.guildLevel == 1 ? 0 : ch.guildLevel == 2 ? 30 : ch.guildLevel == 3 ? 60 : ch.guildLevel == 4 ? 90 : 120;

                MakePk2Btn(mg, "BtnDonateGp", new Vector2(12, -76), new Vector2(178, 34), "Cống hiến SP (+1,000 GP)", () =>
                {
                    // SP converts 1:1 into GP, in fixed steps of 1,000; with less than 1,000 SP
                    // nothing changes.
                    if (ch.sp < 1000) { _hud.ShowToast("Cần 1,000 Điểm KN (SP) để cống hiến +1,000 GP cho Bang!", true); return; }
                    ch.sp -= 1000; ch.guildPoints += 1000; RensarenSaveProfileStore.Save();
                    _hud.ShowToast("Đã cống hiến 1,000 SP → +1,000 Điểm Bang (GP)!", true); _owner.RefreshOpenWindows(); RefreshGuild();
                }, new Color(0.80f, 1f, 0.85f), 9, "interface/ifcommon/com_button.png");

                // At level 5 the label changes and the handler refuses, so the 0 costs from above
                // are never charged.
                MakePk2Btn(mg, "BtnUpGuild", new Vector2(196, -76), new Vector2(184, 34), ch.guildLevel >= 5 ? "Bang Cấp tối đa (5)" : $"Thăng Cấp {ch.guildLevel + 1} ({needGp:N0} GP)", () =>
                {
                    if (ch.guildLevel >= 5) { _hud.ShowToast("Bang hội đã đạt cấp tối đa (Cấp 5)!", true); return; }
                    // Both GP and gold must suffice; e.g. at level 2 the guild needs 50,400 GP and
                    // 9,000,000 gold to reach level 3.
                    if (ch.guildPoints < needGp || ch.gold < needGold) { _hud.ShowToast($"Cần {needGp:N0} GP và {needGold:N0} Vàng để thăng Bang Cấp {ch.guildLevel + 1}!", true); return; }
                    // Costs are deducted before the level increments, so the costs charged match
                    // the level being left; the rebuild after this recomputes them for the next
                    // level.
                    ch.guildPoints -= needGp; ch.gold -= needGold; ch.guildLevel++; RensarenAudioManager.Instance?.PlayLevelUp(); RensarenSaveProfileStore.Save();
                    _hud.ShowToast($"Bang hội [{ch.guildName}] đã thăng lên Cấp {ch.guildLevel}!", true); RefreshGuild();
                }, new Color(1f, 0.92f, 0.65f), 9, "interface/ifcommon/com_button.png");

                MakePk2Btn(mg, "BtnDisband", new Vector2(386, -76), new Vector2(172, 34), "Giải tán Bang hội", () =>
                {
                    // Disbanding clears the name and resets level and GP without returning any
                    // gold, then saves; the rebuild shows the founding form again.
                    string old = ch.guildName; ch.guildName = ""; ch.guildLevel = 1; ch.guildPoints = 0; RensarenSaveProfileStore.Save();
                    _hud.ShowToast("Đã giải tán Bang hội [" + old + "].", true); RefreshGuild();
                }, new Color(1f, 0.72f, 0.72f), 9, "interface/ifcommon/com_button.png");

                _hud.MakeText(mg, "BuffTxt", new Vector2(14, -124), new Vector2(540, 162), 10, TextAnchor.UpperLeft, new Color(0.88f, 0.92f, 0.95f), false).text =
                    $"<color=#ffd866><b>Thông số Bang Cấp {ch.guildLevel}/5:</b></color>\n" +
                    $"• Giới hạn thành viên: <b>{limit} người</b>  •  Kho chứa Bang hội: <b>{bankSlots} ô</b> ({(bankSlots / 30)} trang)\n" +
                    $"• Liên Minh: <b>{(ch.guildLevel >= 2 ? "Đã mở (tối đa 8 Bang)" : "Mở từ Cấp 2")}</b>  •  Lính Đánh Thuê: <b>{(ch.guildLevel >= 4 ? "Đã mở (500k V / 50k GP)" : "Mở từ Cấp 4")}</b>\n" +
                    $"• Điều kiện thăng cấp tiếp theo: <b>{(ch.guildLevel >= 5 ? "Đã đạt tối đa" : $"{needGp:N0} GP + {needGold:N0} Vàng")}</b>\n" +
                    $"• Tổng Điểm Bang tích lũy: <color=#78e8ff><b>{ch.guildPoints:N0} GP</b></color>  •  Lịch Công Thành Chiến: <b>Chủ Nhật 20:00 ~ 21:30</b>";
            }
            else
            {
                _owner.CreateSharedScrollList(_guildContent, new Vector2(2, -138), new Vector2(566, 294), out Transform relCs);
                // Allies are listed first, then enemies, in one scroll list.
                foreach (var a in _guildAllies)
                {
                    // A per-iteration copy that the lambda captures, so each row names its own
                    // guild.
                    string am = a;
                    _owner.CreateSharedRowAction(relCs, UiSp("interface/guild/gil_blue_flag.png") ?? UiSp("interface/underbar/ub_new_icon_guild.png"), "[Liên Minh] " + am, "Trạng thái: Đồng minh chiến lược Công Thành Chiến Pháo Đài", "Xem", () => { _hud.ShowToast("Bang [" + am + "] đang trong Liên Minh cùng [" + ch.guildName + "].", true); }, false, true);
                }
                foreach (var e in _guildEnemies)
                {
                    string em = e;
                    // Making peace removes that name from _guildEnemies and rebuilds, so the row
                    // disappears; the change is not written to the profile here.
                    _owner.CreateSharedRowAction(relCs, UiSp("interface/guild/gil_arena_tiger_team.png") ?? UiSp("interface/underbar/ub_new_icon_guild.png"), "[Đối Địch] " + em, "Trạng thái: Tuyên chiến Bang hội — Giao tranh tự do ngoài thành!", "Hòa giải", () => { _guildEnemies.Remove(em); _hud.ShowToast("Đã chấm dứt chiến tranh với Bang [" + em + "].", true); RefreshGuild(); }, false, false);
                }
            }
        }
    }
}

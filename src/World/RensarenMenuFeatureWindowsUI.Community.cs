/*
 * Builds the community panel and holds small lookup tables for fortress data. RefreshCommunity
 * throws away the panel's contents and rebuilds them from the character data. It shows three tabs
 * chosen by _commuTab: 0 lists friends, 1 lists blocked players, and any other value shows fixed
 * system-mail rows. Every add or remove action edits the character's list in place, saves the
 * profile, shows a toast and calls RefreshCommunity again. The fortress helpers map an index to an
 * emblem path, a fee and a guard level, with index 2 treated specially.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENSAREN.Data;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        private void RefreshCommunity()
        {
            // If the world, its stats or the character data is missing, the method returns without
            // drawing anything.
            var ch = _hud.World != null && _hud.World.Stats != null ? _hud.World.Stats.CharData : null;
            if (ch == null || _commuContent == null) return;

            // Empty lists are created and stored on the character, so the counts and Contains
            // checks below never see null and a later save includes the lists.
            if (ch.friends == null) ch.friends = new List<string>();
            if (ch.blockedPlayers == null) ch.blockedPlayers = new List<string>();

            // Each tab click and each action rebuilds the panel, so it is cleared first to start
            // from an empty container.
            Clear(_commuContent);

            // Tab labels are built from live counts, so three friends shows "(3)". Each tab's
            // callback sets _commuTab and then redraws.
            MakeTabBtn(_commuContent, "CTab0", new UnityEngine.Vector2(2, -2), new UnityEngine.Vector2(148, 25), string.Format("Bạn bè ({0})", ch.friends.Count), _commuTab == 0, () => { _commuTab = 0; RefreshCommunity(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 11);
            MakeTabBtn(_commuContent, "CTab1", new UnityEngine.Vector2(154, -2), new UnityEngine.Vector2(148, 25), string.Format("Chặn ({0})", ch.blockedPlayers.Count), _commuTab == 1, () => { _commuTab = 1; RefreshCommunity(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 11);
            MakeTabBtn(_commuContent, "CTab2", new UnityEngine.Vector2(306, -2), new UnityEngine.Vector2(150, 25), "Thư hệ thống", _commuTab == 2, () => { _commuTab = 2; RefreshCommunity(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 11);

            if (_commuTab < 2)
            {
                // The field is reassigned on every rebuild. The button's callback reads it when
                // clicked, so it always gets the input created in the same rebuild.
                _commuNameInput = MakeInput(_commuContent, "CommuInp", new Vector2(2, -33), new UnityEngine.Vector2(320, 26), _commuTab == 0 ? "Nhập tên nhân vật cần kết bạn..." : "Nhập tên nhân vật cần chặn...", "", null);
                MakePk2Btn(_commuContent, "BtnAddCommu", new UnityEngine.Vector2(328, -33), new UnityEngine.Vector2(130, 26), _commuTab == 0 ? "Thêm Bạn bè" : "Thêm Chặn", () =>
                {
                    // The ?. guards null text, and Trim turns a whitespace-only name into an empty
                    // one, which is rejected.
                    var n = _commuNameInput.text?.Trim();
                    if (string.IsNullOrEmpty(n)) { _hud.ShowToast("Hãy nhập tên nhân vật!", true); return; }
                    var lst = _commuTab == 0 ? ch.friends : ch.blockedPlayers;
                    // List.Contains compares strings case-sensitively, so "Abc" and "abc" are both
                    // added. A duplicate is skipped, but the save and the toast still run.
                    if (!lst.Contains(n)) lst.Add(n);
                    RensarenSaveProfileStore.Save();
                    _hud.ShowToast(_commuTab == 0 ? $"Đã thêm [{n}] vào Bạn bè!" : $"Đã chặn [{n}].", true);
                    RefreshCommunity();
                }, null, 10, "interface/ifcommon/com_button.png");
            }

            Transform sListC;
            // Without the input row the list starts 32 units higher and is 32 taller: -65 plus 314
            // and -33 plus 346 both end at -379.
            _owner.CreateSharedScrollList(_commuContent, new Vector2(2, _commuTab < 2 ? -65f : -33f), new Vector2(458, _commuTab < 2 ? 314f : 346f), out sListC, true);

            if (_commuTab == 0)
            {
                if (ch.friends.Count == 0) { var t = _hud.MakeText(sListC, "Emp", Vector2.zero, new Vector2(420, 44), 11, TextAnchor.MiddleCenter, new Color(0.84f, 0.84f, 0.8f, 1), false); t.text = "Danh sách bạn bè trống. Nhập tên ở trên để thêm bạn mới!"; t.gameObject.AddComponent<LayoutElement>().preferredHeight = 46; }
                // Rows are built from a copy of the list. Each row's Remove callback captures its
                // own name.
                foreach (var fn in new List<string>(ch.friends))
                {
                    // List.Remove deletes only the first equal entry. Because adds skip
                    // duplicates, that entry is normally the only one.
                    _owner.CreateSharedRowAction(sListC, UiSp("interface/underbar/ub_new_icon_commu.png"), fn, "Trạng thái: Đang trực tuyến tại Con Đường Tơ Lụa", "Xóa", () => { ch.friends.Remove(fn); RensarenSaveProfileStore.Save(); _hud.ShowToast($"Đã xóa [{fn}] khỏi Bạn bè.", true); RefreshCommunity(); }, false, false);
                }
            }
            else if (_commuTab == 1)
            {
                if (ch.blockedPlayers.Count == 0) { var t = _hud.MakeText(sListC, "Emp", Vector2.zero, new Vector2(420, 44), 11, TextAnchor.MiddleCenter, new Color(0.84f, 0.84f, 0.8f, 1), false); t.text = "Chưa có nhân vật nào trong danh sách chặn."; t.gameObject.AddComponent<LayoutElement>().preferredHeight = 46; }
                foreach (var bn in new List<string>(ch.blockedPlayers))
                {
                    _owner.CreateSharedRowAction(sListC, UiSp("interface/underbar/ub_new_icon_commu.png"), bn, "Đã chặn tin nhắn & lời mời giao dịch", "Bỏ chặn", () => { ch.blockedPlayers.Remove(bn); RensarenSaveProfileStore.Save(); _hud.ShowToast($"Đã bỏ chặn [{bn}].", true); RefreshCommunity(); }, false, false);
                }
            }
            else
            {
                // The unread count is read once when the row is built. It changes only on the next
                // refresh.
                _owner.CreateSharedRowAction(sListC, UiSp("icon/etc/letteralarm_1.png"), "Hộp thư Silkroad (Tin nhắn cá nhân, Bang & Liên minh)", $"Hiện có {GetUnreadLetterCount(ch)} thư chưa đọc • Nhấn để mở giao diện Hộp thư chuẩn gốc.", "Mở Hộp thư", () => SetOpen("mailbox", true), false, false);
                _owner.CreateSharedRowAction(sListC, UiSp("icon/etc/qstinfoic_1.png"), "[Hệ thống] Chào mừng đến Con Đường Tơ Lụa 3D!", "Tặng sẵn 5,000 Silk, Giả Kim Dược, Thời trang Avatar và Thú nhặt đồ để trải nghiệm.", "Đã đọc", () => _hud.ShowToast("Chúc bạn phiêu lưu vui vẻ!", true), false, false);
                _owner.CreateSharedRowAction(sListC, UiSp("interface/underbar/ub_new_icon_collection.png"), "[Thế Giới Lãng Quên] Sự kiện Bộ Sưu Tập", "Thu thập đủ 8 lá bùa trong Bộ sưu tập để nhận Vũ khí Nhật Ấn (+5) & 2,000,000 Vàng!", "Mở ngay", () => SetOpen("collection", true), false, false);
            }
        }

        /// <summary>
        /// Any index other than 0 or 1, including a negative one, gets the default emblem.
        /// </summary>
        private static string GetFortressEmblemPath(int fortressIndex)
        {
            switch (fortressIndex)
            {
                case 0: return "icon/etc/fort_jangan.png";
                case 1: return "icon/etc/fort_hotan.png";
                default: return "icon/etc/fort_bijeokdan.png";
            }
        }

        private static long GetFortressRegFee(int fortressIndex)
        {
            // Index 2 costs 500000, and every other index costs 1000000.
            return fortressIndex == 2 ? 500000L : 1000000L;
        }

        private static int GetFortressMaxGuardLv(int fortressIndex)
        {
            // Index 2 allows level 96, and every other index allows 63.
            return fortressIndex == 2 ? 96 : 63;
        }
    }
}

/*
 * Builds the party and academy windows as Unity UI objects under their content roots. On every
 * change the whole tree is wiped and rebuilt rather than updated in place. The party window reads
 * the room held in _joinedParty and draws one clickable row per member with vital bars, followed
 * by invite, gather, setup and leave actions. Each handler that changes state ends by calling
 * RefreshPartyWindow again. The setup dialog edits three draft fields and copies them into the
 * room only on confirm. The academy window follows the same rebuild pattern over _apprentices and
 * _acadNoticeText, switched by _acadTab.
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
        /// <summary>
        /// Rebuilds the party window (P) from the joined room: its members with their vitals, the
        /// selected member's profile, invite, leave, gather and the leader's setup dialog. Without
        /// a party it offers party matching.
        /// </summary>
        private void RefreshPartyWindow()
        {
            // Both the character and the content root must exist, or nothing is drawn. Because
            // Clear runs only after this check, the previous contents then stay on screen.
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            if (ch == null || _partyContent == null) return;
            Clear(_partyContent);

            // With no joined room, only a hint and a button that opens party matching are built.
            // The member list and the actions are skipped.
            PartyRoom room = _joinedParty;
            if (room == null)
            {
                _hud.MakeText(_partyContent, "NoParty", new Vector2(20, -120), new Vector2(370, 60), 11, TextAnchor.MiddleCenter, new Color(0.86f, 0.88f, 0.9f, 1f), true).text =
                    "Bạn chưa tham gia Tổ đội nào.\nHãy vào Ghép tổ đội (E) để gia nhập hoặc lập Tổ đội mới!";
                MakePk2Btn(_partyContent, "BtnOpenPtm", new Vector2(130, -200), new Vector2(150, 28), "Ghép tổ đội", OpenPartyMatchingWindow, new Color(1f, 0.96f, 0.82f, 1f), 10);
                return;
            }

            // Leadership is an exact, case-sensitive comparison of the room leader with this
            // character's name. It gates both the setup button's handler and the setup dialog at
            // the end.
            bool isLeader = room.leader == ch.characterName;
            RectTransform head = _hud.MakeBox(_partyContent, "PtHead", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -4), new Vector2(-8, 46), new Color(0.08f, 0.085f, 0.1f, 0.98f), 1f, false);
            _hud.AddGoldBorder(head, new Color(0.58f, 0.52f, 0.34f, 0.92f));
            _hud.MakeText(head, "Title", new Vector2(10, -4), new Vector2(390, 18), 11, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.62f, 1f), true).text = room.title;
            _hud.MakeText(head, "Info", new Vector2(10, -24), new Vector2(390, 18), 9, TextAnchor.MiddleLeft, new Color(0.84f, 0.88f, 0.92f, 1f), false).text =
                $"Đội trưởng: {room.leader}  •  {room.purpose}  •  {(room.expShare ? "EXP chia đều" : "EXP tự do")} / {(room.itemShare ? "Vật phẩm chia đều" : "Tự nhặt")}  •  {room.members.Count}/{room.maxMembers}";

            _owner.CreateSharedScrollList(_partyContent, new Vector2(2, -56), new Vector2(404, 250), out Transform list, true);
            for (int i = 0; i < room.members.Count; i++)
            {
                RensarenPartyMemberInfo m = room.members[i];
                // Selection matches member names while ignoring case, so the highlighted row
                // follows the stored selection regardless of casing.
                bool isSel = string.Equals(m.name, SelectedQuickPartyMember, StringComparison.OrdinalIgnoreCase);
                RectTransform row = _hud.MakeBox(list, "PtMem_" + i, new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(386, 44), isSel ? new Color(0.2f, 0.17f, 0.09f, 0.94f) : new Color(0.06f, 0.065f, 0.08f, 0.9f));
                // The LayoutElement gives the row a preferred height of 44, matching its box, for
                // the layout that arranges the scroll list.
                row.gameObject.AddComponent<LayoutElement>().preferredHeight = 44f;
                if (isSel) _hud.AddGoldBorder(row, new Color(0.9f, 0.76f, 0.34f, 0.9f));
                RectTransform pic = _hud.MakeBox(row, "Pic", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(4, 0), new Vector2(36, 36), Color.white, 0.5f, false);
                Image picImg = pic.GetComponent<Image>();
                picImg.sprite = GetPartyMemberPortrait(m, ch);
                // The portrait does not take raycasts, so a click on it reaches the row's Button
                // instead.
                picImg.raycastTarget = false;
                // Members with isNear false get a grey name and an out-of-range suffix on the role
                // line. The leader's row, matched by exact name, gets a star prefix.
                _hud.MakeText(row, "Name", new Vector2(46, -2), new Vector2(200, 18), 10, TextAnchor.MiddleLeft, m.isNear ? Color.white : new Color(0.6f, 0.62f, 0.66f, 1f), true).text =
                    (m.name == room.leader ? "★ " : "") + $"{m.name}  Lv.{m.level}";
                _hud.MakeText(row, "Role", new Vector2(46, -22), new Vector2(200, 18), 9, TextAnchor.MiddleLeft, new Color(0.8f, 0.84f, 0.88f, 1f), false).text =
                    m.isNear ? m.role : $"{m.role} • ngoài tầm hỗ trợ";
                DrawPartyVitalBar(row, "Hp", -8, m.hpPct, new Color(0.86f, 0.24f, 0.22f, 1f));
                DrawPartyVitalBar(row, "Mp", -26, m.mpPct, new Color(0.24f, 0.46f, 0.92f, 1f));
                // The name is copied into a local so the click handler keeps the string as it was
                // read when the row was built.
                string capName = m.name;
                row.gameObject.AddComponent<Button>().onClick.AddListener(() => SelectQuickPartyMember(capName));
            }

            // The profile rounds HP and MP to percentages, so hpPct 0.456 shows as 46%. A distance
            // of 9999 or more is shown as another area instead of metres, a null city prints as
            // empty, and a missing guild shows a dash.
            RensarenPartyMemberInfo sel = FindPartyMemberByName(SelectedQuickPartyMember);
            _hud.MakeText(_partyContent, "Profile", new Vector2(8, -312), new Vector2(396, 36), 9, TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.84f, 1f), false).text = sel == null
                ? "Nhấp vào một thành viên để xem thông tin."
                : $"{sel.name} • Cấp {sel.level} • {sel.role} • Bang: {(string.IsNullOrEmpty(sel.guild) ? "—" : sel.guild)}\nHP {Mathf.RoundToInt(sel.hpPct * 100f)}% • MP {Mathf.RoundToInt(sel.mpPct * 100f)}% • {(sel.cityName ?? "")} ({(sel.distanceToPlayer >= 9999f ? "khác khu vực" : $"{sel.distanceToPlayer:0} m")})";

            // Invite and leave capture the ch read at this refresh, while gather takes no
            // character.
            MakePk2Btn(_partyContent, "BtnPtInvite", new Vector2(6, -354), new Vector2(96, 26), "Mời", () => InviteRecruitToParty(ch), new Color(0.76f, 1f, 0.84f, 1f), 10);
            MakePk2Btn(_partyContent, "BtnPtGather", new Vector2(108, -354), new Vector2(96, 26), "Tập hợp", GatherPartyMembersNearPlayer, null, 10);
            // The leader test uses isLeader as computed when the window was built. For the leader,
            // the room's current settings are copied into the draft fields and the modal flag is
            // set. The redraw is what makes the dialog appear.
            MakePk2Btn(_partyContent, "BtnPtSetup", new Vector2(210, -354), new Vector2(96, 26), "Cài đặt", () =>
            {
                if (!isLeader) { _hud.ShowToast("Chỉ Đội trưởng mới có thể đổi cài đặt Tổ đội!", true); return; }
                _partySetupDraftExp = room.expShare;
                _partySetupDraftItem = room.itemShare;
                _partySetupDraftAllowInv = room.allowMemberInvite;
                _partySetupModalOpen = true;
                RefreshPartyWindow();
            }, null, 10);
            MakePk2Btn(_partyContent, "BtnPtLeave", new Vector2(312, -354), new Vector2(96, 26), "Rời tổ đội", () => LeaveCurrentParty(ch), new Color(1f, 0.78f, 0.76f, 1f), 10);

            // The dialog is built last, so it is the final child of the content root and draws
            // over everything before it. A non-leader never gets it, even if the flag is left set.
            if (_partySetupModalOpen && isLeader) BuildPartySetupModal(room);
        }

        /// <summary>
        /// Draws a 126×12 bar at x 252 in a row. The fill's right anchor is pct clamped to 0–1, so
        /// 0.5 fills half the bar, negative values fill none and values above 1 fill all of it. The
        /// 1-pixel offsets keep the fill inside the dark background.
        /// </summary>
        private void DrawPartyVitalBar(RectTransform row, string name, float y, float pct, Color col)
        {
            RectTransform bg = _hud.MakeBox(row, name, new Vector2(0, 1), new Vector2(0, 1), new Vector2(252, y), new Vector2(126, 12), new Color(0.03f, 0.03f, 0.04f, 0.96f), 1f, false);
            RectTransform fill = _hud.MakeBox(bg, "Fill", Vector2.zero, new Vector2(Mathf.Clamp01(pct), 1f), Vector2.zero, Vector2.zero, col, 1f, false);
            fill.offsetMin = new Vector2(1, 1);
            fill.offsetMax = new Vector2(-1, -1);
            fill.GetComponent<Image>().raycastTarget = false;
        }

        /// <summary>
        /// The party fills from the recruit list: the leader (or anyone, when the room allows
        /// member invites) adds the next recruit not already in it, up to the room's size.
        /// </summary>
        private void InviteRecruitToParty(RensarenSavedCharacter ch)
        {
            PartyRoom room = _joinedParty;
            if (room == null) return;
            // The leader may always invite; other members may invite only when allowMemberInvite
            // is set.
            if (room.leader != ch.characterName && !room.allowMemberInvite)
            {
                _hud.ShowToast("Chỉ Đội trưởng mới có thể mời thành viên!", true);
                return;
            }
            if (room.members.Count >= room.maxMembers)
            {
                _hud.ShowToast($"Tổ đội này đã đủ {room.maxMembers}/{room.maxMembers} thành viên!", true);
                return;
            }
            // Takes the first template, in array order, whose name is not already a member,
            // comparing names exactly.
            int ti = Array.FindIndex(_recruitTemplates, t => !room.members.Exists(m => m.name == t.name));
            if (ti < 0)
            {
                _hud.ShowToast("Không còn người chơi nào gần đây để mời!", true);
                return;
            }
            var rc = _recruitTemplates[ti];
            // The level is the inviter's level shifted by the template index: ti % 3 − 1 gives −1,
            // 0 or +1. At level 50, index 0 gives 49, index 4 gives 50 and index 5 gives 51. The
            // result is clamped to 1–140.
            room.members.Add(new RensarenPartyMemberInfo
            {
                name = rc.name, level = Mathf.Clamp(ch.level + ti % 3 - 1, 1, 140), race = rc.race, gender = rc.gender,
                portraitIndex = rc.portrait, role = rc.classType, guild = rc.guild
            });
            // Positions are assigned after the add so the new member is included. The quick party
            // HUD and this window then redraw with the new count.
            EnsurePartyMemberSpatialPositions(room, false);
            _hud.ShowToast($"[{rc.name}] đã gia nhập Tổ đội ({room.members.Count}/{room.maxMembers})!", true);
            _hud.RefreshQuickPartyHud();
            RefreshPartyWindow();
        }

        /// <summary>
        /// Lays a translucent overlay across the whole party content and centres the dialog on it.
        /// Ticking a box flips only its draft field and redraws, leaving the room unchanged until
        /// confirm. Cancel just clears the flag; the drafts are re-read from the room the next time
        /// setup opens.
        /// </summary>
        private void BuildPartySetupModal(PartyRoom room)
        {
            RectTransform dim = _hud.MakeBox(_partyContent, "SetupDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.58f), 0.5f, false);
            dim.offsetMin = Vector2.zero;
            dim.offsetMax = Vector2.zero;
            RectTransform dlg = _hud.MakeBox(dim, "SetupDlg", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300, 176), new Color(0.065f, 0.072f, 0.088f, 0.99f), 0.5f, false);
            _hud.AddGoldBorder(dlg, new Color(0.76f, 0.64f, 0.32f, 0.96f));
            _hud.MakeText(dlg, "T", new Vector2(0, -6), new Vector2(300, 22), 12, TextAnchor.MiddleCenter, new Color(1, 0.93f, 0.62f, 1f), true).text = "Cài đặt Tổ đội";
            DrawPk2Check(dlg, "ChkExp", new Vector2(20, -36), 260, "Chia đều EXP (8 người)", _partySetupDraftExp, () => { _partySetupDraftExp = !_partySetupDraftExp; RefreshPartyWindow(); });
            DrawPk2Check(dlg, "ChkItem", new Vector2(20, -62), 260, "Chia đều Vật phẩm", _partySetupDraftItem, () => { _partySetupDraftItem = !_partySetupDraftItem; RefreshPartyWindow(); });
            DrawPk2Check(dlg, "ChkInv", new Vector2(20, -88), 260, "Thành viên được mời người khác", _partySetupDraftAllowInv, () => { _partySetupDraftAllowInv = !_partySetupDraftAllowInv; RefreshPartyWindow(); });
            MakePk2Btn(dlg, "BtnSetupOk", new Vector2(40, -132), new Vector2(100, 26), "Xác nhận", () =>
            {
                room.expShare = _partySetupDraftExp;
                room.itemShare = _partySetupDraftItem;
                room.allowMemberInvite = _partySetupDraftAllowInv;
                // The size cap follows EXP sharing. With sharing on it is 8; with sharing off it
                // is the larger of 4 and the current count. So 6 members keep a cap of 6, and 2
                // members get 4.
                room.maxMembers = room.expShare ? 8 : Mathf.Max(4, room.members.Count);
                _partySetupModalOpen = false;
                _hud.RefreshQuickPartyHud();
                RefreshPartyWindow();
            }, new Color(0.76f, 1f, 0.84f, 1f), 10);
            MakePk2Btn(dlg, "BtnSetupCancel", new Vector2(160, -132), new Vector2(100, 26), "Hủy bỏ", () => { _partySetupModalOpen = false; RefreshPartyWindow(); }, new Color(1f, 0.78f, 0.76f, 1f), 10);
        }

        /// <summary>
        /// Rebuilds the academy window (L): the apprentices with the experience they brought and
        /// an invite by name, or the academy notice and its editor.
        /// </summary>
        private void RefreshAcademy()
        {
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            if (ch == null || _acadContent == null) return;
            Clear(_acadContent);

            // Both tab handlers set _acadTab and rebuild. The apprentice count in the first label
            // is read at build time.
            MakeTabBtn(_acadContent, "AcadTab0", new Vector2(2, -2), new Vector2(150, 25), $"Học viên ({_apprentices.Count})", _acadTab == 0, () => { _acadTab = 0; RefreshAcademy(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
            MakeTabBtn(_acadContent, "AcadTab1", new Vector2(156, -2), new Vector2(150, 25), "Thông báo", _acadTab == 1, () => { _acadTab = 1; RefreshAcademy(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);

            if (_acadTab == 1)
            {
                // An empty stored notice displays a default welcome text, but the stored value
                // stays empty until a notice is saved.
                string notice = string.IsNullOrEmpty(_acadNoticeText) ? "Chào mừng các Học viên! Hãy cùng luyện cấp và nhận thưởng tốt nghiệp." : _acadNoticeText;
                RectTransform nBox = _hud.MakeBox(_acadContent, "NoticeBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, -34), new Vector2(520, 200), new Color(0.04f, 0.045f, 0.056f, 0.96f), 1f, false);
                AddInnerFrame(nBox, "interface/ifcommon/com_blacksquare_");
                Text nTxt = _hud.MakeText(nBox, "Notice", new Vector2(10, -8), new Vector2(500, 184), 10, TextAnchor.UpperLeft, new Color(0.94f, 0.94f, 0.9f, 1f), true);
                nTxt.horizontalOverflow = HorizontalWrapMode.Wrap;
                nTxt.text = notice;
                // _acadInput is reassigned on every rebuild, so the save and invite handlers read
                // whichever input the latest rebuild created.
                _acadInput = MakeInput(_acadContent, "AcadNoticeInp", new Vector2(4, -244), new Vector2(400, 26), "Nhập thông báo mới...", "");
                MakePk2Btn(_acadContent, "BtnAcadNotice", new Vector2(410, -244), new Vector2(114, 26), "Lưu thông báo", () =>
                {
                    // The text is trimmed. Blank input is refused with a toast and the old notice
                    // stays.
                    string t = _acadInput != null ? _acadInput.text.Trim() : "";
                    if (string.IsNullOrEmpty(t)) { _hud.ShowToast("Hãy nhập nội dung thông báo!", true); return; }
                    _acadNoticeText = t;
                    _hud.ShowToast("Đã cập nhật thông báo Học viện.", true);
                    RefreshAcademy();
                }, null, 10);
                return;
            }

            _acadInput = MakeInput(_acadContent, "AcadInviteInp", new Vector2(4, -34), new Vector2(360, 26), "Nhập tên nhân vật cần mời vào Học viện...", "");
            MakePk2Btn(_acadContent, "BtnAcadInvite", new Vector2(370, -34), new Vector2(154, 26), "Mời vào Học viện", () =>
            {
                string n = _acadInput != null ? _acadInput.text.Trim() : "";
                if (string.IsNullOrEmpty(n)) { _hud.ShowToast("Hãy nhập tên nhân vật!", true); return; }
                // Duplicate names are refused while ignoring case. A new apprentice always starts
                // at level 1, with accumulated EXP left at its default.
                if (_apprentices.Exists(a => string.Equals(a.name, n, StringComparison.OrdinalIgnoreCase))) { _hud.ShowToast($"[{n}] đã là Học viên.", true); return; }
                _apprentices.Add(new AcademyApprentice { name = n, level = 1 });
                _hud.ShowToast($"Đã mời [{n}] vào Học viện!", true);
                RefreshAcademy();
            }, null, 10);

            _hud.MakeText(_acadContent, "Master", new Vector2(6, -66), new Vector2(516, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.62f, 1f), true).text = $"Sư phụ: {ch.characterName} (Cấp {ch.level})";
            _owner.CreateSharedScrollList(_acadContent, new Vector2(2, -88), new Vector2(524, 340), out Transform list, true);
            // With no apprentices only a placeholder is added, and the loop below then draws
            // nothing.
            if (_apprentices.Count == 0)
            {
                _hud.MakeText(list, "Emp", Vector2.zero, new Vector2(480, 44), 11, TextAnchor.MiddleCenter, new Color(0.84f, 0.84f, 0.8f, 1), false).text = "Học viện chưa có Học viên.";
            }
            foreach (AcademyApprentice a in _apprentices)
            {
                // N0 prints whole numbers with group separators, so 12345 reads 12,345 in an
                // English culture. The row's button only shows a toast with the same details.
                _owner.CreateSharedRowAction(list, UiSp("interface/underbar/ub_new_icon_commu.png"), $"{a.name}  (Cấp {a.level})", $"EXP tích lũy cho Sư phụ: {a.expAccum:N0}", "Xem", () => _hud.ShowToast($"{a.name} • Cấp {a.level} • EXP tích lũy {a.expAccum:N0}", true));
            }
        }
    }
}

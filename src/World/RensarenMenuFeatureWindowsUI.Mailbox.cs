/*
 * Builds the mailbox panel from scratch on every call. It reads the current character's letter
 * list and picks one of four layouts from _mailMode: 0 for the inbox list, 1 for reading a letter,
 * 2 for composing and 3 for choosing several recipients. Every button handler only changes the
 * _mail* selection, sort or draft fields and then calls RefreshMailbox again, so the panel is
 * rebuilt rather than patched in place. Opening an unread letter marks it read and saves the
 * profile. Sending goes through RensarenWorldClient.TrySendMail. The multi-recipient view passes
 * its ticked names to the compose page as one comma-joined recipient string.
 */
using System;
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
        /// Returns without drawing anything when the HUD chain has no character data or the content
        /// root is missing. Callers can therefore invoke it at any time, and nothing appears until
        /// both exist.
        /// </summary>
        private void RefreshMailbox()
        {
            // Any null link in the null-conditional chain yields a null character, which ends the
            // refresh in the next check.
            RensarenSavedCharacter ch = _hud?.World?.Stats?.CharData;
            if (ch == null || _mailboxContent == null) return;
            // Runs before any drawing, so whatever it places in ch.letters is already counted and
            // listed in this rebuild.
            EnsureDefaultLettersSeeded(ch);

            // Runs before any element is created, so the elements of the previous rebuild are
            // cleared before new ones are added.
            Clear(_mailboxContent);
            // Either sprite may come back null. Each use below checks for that and leaves the
            // plain coloured box visible instead.
            Sprite frameSp = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            Sprite texSp = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png");

            // A 452x318 frame anchored top-left at (4,-4) holds every mode. Modes 0 and 3 put
            // their side buttons at about x 350 inside it, to the right of the 336-wide list area.
            RectTransform box = _hud.MakeBox(_mailboxContent, "LetterFrame", new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, -4), new Vector2(452, 318), new Color(0.055f, 0.06f, 0.072f, 0.98f), 1f, false);
            if (frameSp != null)
            {
                Image frameImg = _hud.MakeBox(box, "TileB", new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -6), new Vector2(440, 306), Color.white, 1f, false).GetComponent<Image>();
                frameImg.sprite = frameSp; frameImg.type = Image.Type.Sliced; frameImg.raycastTarget = false;
            }
            AddInnerFrame(box, "interface/frame/frameg01_wnd_");

            if (_mailMode == 1) // Read Letter Page
            {
                // The id can be stale if the letter was deleted. The mode then drops to 0 and the
                // method calls itself once to draw the inbox, and the return stops the read layout
                // being drawn over it.
                RensarenLetterEntry letter = ch.letters.Find(l => l.id == _mailSelectedId);
                if (letter == null) { _mailMode = 0; RefreshMailbox(); return; }

                // Only the first opening saves and refreshes the HUD badge. Later redraws of the
                // same page, for example after claiming a gift, skip both.
                if (!letter.isRead)
                {
                    letter.isRead = true;
                    RensarenSaveProfileStore.Save();
                    _hud.RefreshMailboxHudBadge();
                }

                RectTransform readBox = _hud.MakeBox(box, "LetterRead", new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -6), new Vector2(440, 306), new Color(0.05f, 0.055f, 0.068f, 0.98f), 1f, false);
                if (frameSp != null)
                {
                    Image frameImg = _hud.MakeBox(readBox, "ReadTileB", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(424, 290), Color.white, 1f, false).GetComponent<Image>();
                    frameImg.sprite = frameSp; frameImg.type = Image.Type.Sliced; frameImg.raycastTarget = false;
                }
                AddInnerFrame(readBox, "interface/messagebox/msgbox2_window_");
                Text rHdr = _hud.MakeText(readBox, "ReadHdr", new Vector2(14, -10), new Vector2(412, 20), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.56f, 1), true); rHdr.fontStyle = FontStyle.Bold; rHdr.text = "Đọc thư";
                _hud.MakeText(readBox, "SenderLbl", new Vector2(18, -38), new Vector2(72, 22), 10, TextAnchor.MiddleLeft, new Color(0.95f, 0.9f, 0.72f, 1), true).text = "Người gửi:";
                RectTransform sBox = _hud.MakeBox(readBox, "SenderBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(92, -36), new Vector2(330, 26), new Color(0.04f, 0.045f, 0.056f, 0.96f), 1f, false);
                if (texSp != null) { Image tForm = sBox.GetComponent<Image>(); tForm.sprite = texSp; tForm.type = Image.Type.Sliced; tForm.color = Color.white; }
                AddInnerFrame(sBox, "interface/ifcommon/com_blacksquare_");
                RectTransform readRaceIc = _hud.MakeBox(sBox, "RaceIc", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(7, 0), new Vector2(16, 16), Color.white, 0.5f, false);
                // A senderRace of 1 selects the europe icon; every other value, including 0,
                // selects the china icon.
                readRaceIc.GetComponent<Image>().sprite = UiSp(letter.senderRace == 1 ? "interface/ifcommon/com_kindred_europe16.png" : "interface/ifcommon/com_kindred_china16.png");
                readRaceIc.GetComponent<Image>().preserveAspect = true; readRaceIc.GetComponent<Image>().raycastTarget = false;
                _hud.MakeText(sBox, "SenderVal", new Vector2(28, -3), new Vector2(165, 20), 10, TextAnchor.MiddleLeft, Color.white, true).text = $"<b>{letter.sender}</b>";
                _hud.MakeText(sBox, "TimeVal", new Vector2(194, -3), new Vector2(128, 20), 9, TextAnchor.MiddleRight, new Color(0.76f, 0.84f, 0.92f, 1), true).text = letter.receivedTime;
                _hud.MakeText(readBox, "TitleLbl", new Vector2(18, -68), new Vector2(72, 20), 10, TextAnchor.MiddleLeft, new Color(0.95f, 0.9f, 0.72f, 1), true).text = "Tiêu đề:";
                _hud.MakeText(readBox, "TitleVal", new Vector2(94, -68), new Vector2(328, 20), 10, TextAnchor.MiddleLeft, new Color(1f, 0.92f, 0.58f, 1), true).text = $"<b>{letter.title}</b>";
                // True only while the attachment is unclaimed and at least one of gold, silk or
                // item id is positive. A claimed letter with attachments shows no gift bar.
                bool hasGift = !letter.attachmentClaimed && (letter.attachGold > 0 || letter.attachSilk > 0 || letter.attachItemId > 0);
                // The body starts at y -92. At 124 high it ends at -216, just above the gift bar
                // at -220 to -254. Without a gift, 162 high reaches -254, and the buttons at -264
                // stay clear in both cases.
                float bodyH = hasGift ? 124f : 162f;
                RectTransform bodyBox = _hud.MakeBox(readBox, "BodyBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -92), new Vector2(408, bodyH), new Color(0.035f, 0.04f, 0.052f, 0.96f), 1f, false);
                if (texSp != null)
                {
                    Image bForm = _hud.MakeBox(bodyBox, "Te", new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, -4), new Vector2(400, bodyH - 8f), Color.white, 1f, false).GetComponent<Image>();
                    bForm.sprite = texSp; bForm.type = Image.Type.Sliced; bForm.raycastTarget = false;
                }
                AddInnerFrame(bodyBox, "interface/ifcommon/com_blacksquare_");
                // Wrapping plus vertical truncation cuts a long body at the box height, so it
                // cannot run over the gift bar or buttons.
                Text bTxt = _hud.MakeText(bodyBox, "BodyTxt", new Vector2(10, -8), new Vector2(388, bodyH - 16f), 10, TextAnchor.UpperLeft, new Color(0.94f, 0.94f, 0.9f, 1), true); bTxt.horizontalOverflow = HorizontalWrapMode.Wrap; bTxt.verticalOverflow = VerticalWrapMode.Truncate; bTxt.lineSpacing = 1.18f;
                bTxt.text = letter.body;

                if (hasGift)
                {
                    RectTransform giftBar = _hud.MakeBox(readBox, "GiftBar", new Vector2(0, 1), new Vector2(0, 1), new Vector2(16, -220), new Vector2(408, 34), new Color(0.11f, 0.1f, 0.05f, 0.95f), 1f, false);
                    _hud.AddGoldBorder(giftBar, new Color(0.86f, 0.72f, 0.28f, 0.85f));
                    var giftList = new List<string>();
                    if (letter.attachGold > 0) giftList.Add($"<color=#ffe066>{letter.attachGold:N0} Vàng</color>");
                    if (letter.attachSilk > 0) giftList.Add($"<color=#7ce8ff>{letter.attachSilk:N0} Silk</color>");
                    if (letter.attachItemId > 0)
                    {
                        RensarenGameItemDef def = RensarenWorldDatabase.Instance?.GetItem(letter.attachItemId);
                        // The count shown is at least 1, so an attachItemCount of 0 displays x1. A
                        // missing database or unknown item id shows a generic item label instead
                        // of a name.
                        giftList.Add($"<color=#99ff99>{(def != null ? def.name : "Vật phẩm")} x{Mathf.Max(1, letter.attachItemCount)}</color>");
                    }
                    _hud.MakeText(giftBar, "GiftTxt", new Vector2(10, -6), new Vector2(278, 22), 9, TextAnchor.MiddleLeft, Color.white, true).text = $"Quà đính kèm: {string.Join(" + ", giftList)}";
                    // After the claim the rebuild recomputes hasGift from the letter, so the bar
                    // is drawn again only if attachmentClaimed is still false.
                    MakePk2Btn(giftBar, "BtnClaimGift", new Vector2(294, -5), new Vector2(106, 24), "Nhận đính kèm", () => { ClaimLetterAttachment(ch, letter); _hud.AddMsg("[Thư điện tử] Nhận quà đính kèm thành công!"); RefreshMailbox(); _hud.RefreshLeft(); }, new Color(1f, 0.9f, 0.44f, 1f), 9, "interface/ifcommon/com_button.png");
                }

                // Reply fills only the recipient draft with the sender's name. The title and body
                // drafts keep whatever they already held.
                MakePk2Btn(readBox, "BtnReply", new Vector2(76, -264), new Vector2(92, 26), "Trả lời", () => { _mailMode = 2; _mailDraftTo = letter.sender; RefreshMailbox(); });
                // After the delete, the rebuild still runs in mode 1, finds no letter with that
                // id, and falls back to the inbox through the missing-letter check above.
                MakePk2Btn(readBox, "BtnDel", new Vector2(174, -264), new Vector2(92, 26), "Xóa thư", () => { DeleteLetter(ch, letter.id); _hud.AddMsg("[Thư điện tử] Đã xóa bức thư đã chọn!"); _hud.RefreshMailboxHudBadge(); RefreshMailbox(); _hud.RefreshLeft(); }, new Color(1f, 0.72f, 0.68f, 1f));
                MakePk2Btn(readBox, "BtnCloseRead", new Vector2(272, -264), new Vector2(92, 26), "Đóng", () => { _mailMode = 0; RefreshMailbox(); });
                return;
            }

            if (_mailMode == 2) // Write Letter Page
            {
                RectTransform writeBox = _hud.MakeBox(box, "LetterWrite", new Vector2(0, 1), new Vector2(0, 1), new Vector2(6, -6), new Vector2(440, 306), new Color(0.05f, 0.055f, 0.068f, 0.98f), 1f, false);
                if (frameSp != null)
                {
                    Image frameImg = _hud.MakeBox(writeBox, "WriteTileB", new Vector2(0, 1), new Vector2(0, 1), new Vector2(8, -8), new Vector2(424, 290), Color.white, 1f, false).GetComponent<Image>();
                    frameImg.sprite = frameSp; frameImg.type = Image.Type.Sliced; frameImg.raycastTarget = false;
                }
                AddInnerFrame(writeBox, "interface/messagebox/msgbox2_window_");
                Text wHdr = _hud.MakeText(writeBox, "WriteHdr", new Vector2(14, -10), new Vector2(412, 20), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.56f, 1), true); wHdr.fontStyle = FontStyle.Bold; wHdr.text = "Soạn thư";

                _hud.MakeText(writeBox, "ToLbl", new Vector2(18, -38), new Vector2(78, 22), 10, TextAnchor.MiddleLeft, new Color(0.95f, 0.9f, 0.72f, 1), true).text = "Người nhận:";
                // Each rebuild creates fresh input fields seeded from the _mailDraft* fields. The
                // send handler reads the typed text from the inputs, not from the drafts.
                _mailToInput = MakeInput(writeBox, "MailToInp", new Vector2(98, -36), new Vector2(324, 24), "Nhập tên nhân vật nhận thư...", _mailDraftTo);
                _hud.MakeText(writeBox, "SubjLbl", new Vector2(18, -68), new Vector2(78, 22), 10, TextAnchor.MiddleLeft, new Color(0.95f, 0.9f, 0.72f, 1), true).text = "Tiêu đề:";
                _mailTitleInput = MakeInput(writeBox, "MailTitleInp", new Vector2(98, -66), new Vector2(324, 24), "Nhập tiêu đề thư...", _mailDraftTitle);
                _mailBodyInput = MakeInput(writeBox, "MailBodyInp", new Vector2(16, -98), new Vector2(408, 152), "Nhập nội dung thư cần gửi...", _mailDraftBody);
                // Multi-line newline mode lets Enter insert line breaks in the body. The text and
                // placeholder are aligned upper-left so both start at the top of the 152-high box.
                _mailBodyInput.lineType = InputField.LineType.MultiLineNewline;
                if (_mailBodyInput.textComponent != null) _mailBodyInput.textComponent.alignment = TextAnchor.UpperLeft;
                Text mailInputPh = _mailBodyInput.placeholder as Text;
                if (mailInputPh != null) mailInputPh.alignment = TextAnchor.UpperLeft;

                MakePk2Btn(writeBox, "BtnDoSend", new Vector2(118, -262), new Vector2(96, 26), "Gửi thư", () =>
                {
                    // Uses Unity's object truth test, so it also returns if the stored input has
                    // already been destroyed by a later rebuild.
                    if (!_mailToInput) return;
                    // All three values are trimmed. Only recipient and subject are required, so an
                    // empty body can still be sent.
                    string to = _mailToInput.text.Trim(); string sub = _mailTitleInput.text.Trim(); string body = _mailBodyInput.text.Trim();
                    if (string.IsNullOrEmpty(to) || string.IsNullOrEmpty(sub)) { _hud.AddMsg("[Báo lỗi] Cần nhập người nhận và tiêu đề thư!"); return; }
                    // On failure the client's stored error text is shown if it has one, and a
                    // generic not-found message otherwise. The compose page stays open with the
                    // typed text intact.
                    if (!RensarenWorldClient.TrySendMail(to, sub, body))
                    {
                        if (RensarenWorldClient.TryGetLastMailError(out string mailErr))
                            _hud.AddMsg("[Thư điện tử] " + mailErr);
                        else
                            _hud.AddMsg("[Báo lỗi] Không tìm thấy người chơi ngoại tuyến đó trên máy chủ!");
                        return;
                    }
                    _hud.AddMsg($"[Thư điện tử] Bức thư đã gửi đến {to}.");
                    // The chained assignment sets all three drafts to "" before returning to the
                    // inbox, so the next compose starts blank.
                    _mailMode = 0; _mailDraftTo = _mailDraftTitle = _mailDraftBody = ""; _hud.RefreshMailboxHudBadge(); RefreshMailbox();
                }, new Color(1f, 0.92f, 0.56f, 1f));
                MakePk2Btn(writeBox, "BtnCancelWrite", new Vector2(226, -262), new Vector2(96, 26), "Hủy", () => { _mailMode = 0; RefreshMailbox(); });
                return;
            }

            // Multi-Send Mode
            if (_mailMode == 3)
            {
                // Name is the value that is selected and joined into the recipient string; Race
                // only picks the icon; Rank is display text only.
                List<(string Name, int Race, string Rank)> targets = new List<(string, int, string)>();
                // Union mode always lists the same three fixed leader entries.
                if (_mailMultiIsUnion)
                {
                    targets.Add(("LongHổMôn (Bang chủ)", 0, "Liên minh Trường An"));
                    targets.Add(("ThiênLongHội (Bang chủ)", 0, "Liên minh Hòa Điền"));
                    targets.Add(("TemplarEU (Bang chủ)", 1, "Liên minh Constantinople"));
                }
                else
                {
                    // Null or blank friend names are skipped. Every friend gets the player's own
                    // race and the same rank label, and the four fixed entries are used only when
                    // no friend name remains.
                    if (ch.friends != null) for (int i = 0; i < ch.friends.Count; i++) if (!string.IsNullOrWhiteSpace(ch.friends[i])) targets.Add((ch.friends[i], ch.race, "Thành viên Bang"));
                    if (targets.Count == 0)
                    {
                        targets.Add(("HỏaLongKiếm", 0, "Phó Bang chủ"));
                        targets.Add(("BăngTuyếtNhi", 0, "Trưởng lão"));
                        targets.Add(("ThươngVương", 0, "Thành viên Bang"));
                        targets.Add(("ApolloKnight", 1, "Thành viên Bang"));
                    }
                }

                RectTransform multiBox = _hud.MakeBox(box, "MultiBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -12), new Vector2(336, 294), new Color(0.035f, 0.04f, 0.052f, 0.96f), 1f, false);
                AddInnerFrame(multiBox, "interface/ifcommon/com_blacksquare_");
                Sprite subjSp = UiSp("interface/guild/gil_subj_button09.png") ?? UiSp("interface/guild/gil_subj_button10.png");
                RectTransform selAllBtn = _hud.MakeBox(multiBox, "BtnSelAll", new Vector2(0, 1), new Vector2(0, 1), new Vector2(4, -4), new Vector2(62, 22), Color.white);
                selAllBtn.GetComponent<Image>().sprite = UiSp("interface/guild/gil_subj_button04.png") ?? subjSp;
                _hud.MakeText(selAllBtn, "T", Vector2.zero, new Vector2(62, 22), 9, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.72f, 1), true).text = "Chọn";
                // If the selected count is at least the target count, everything is cleared;
                // otherwise every target name is added. With 4 targets and 2 ticked, one click
                // ticks all 4 and a second click clears them.
                selAllBtn.gameObject.AddComponent<Button>().onClick.AddListener(() => { if (_mailMultiSelected.Count >= targets.Count) _mailMultiSelected.Clear(); else _mailMultiSelected.UnionWith(targets.ConvertAll(t => t.Name)); RefreshMailbox(); });

                RectTransform mHdr = _hud.MakeBox(multiBox, "NameHdr", new Vector2(0, 1), new Vector2(0, 1), new Vector2(67, -4), new Vector2(265, 22), Color.white);
                mHdr.GetComponent<Image>().sprite = subjSp;
                _hud.MakeText(mHdr, "T", Vector2.zero, new Vector2(265, 22), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.72f, 1), true).text = (_mailMultiIsUnion ? "Chủ Bang Liên Minh" : "Thành viên Bang hội");

                // Uses the same geometry as the inbox list, and rows are parented to the returned
                // mc transform.
                _owner.CreateSharedScrollList(multiBox, new Vector2(4, -28), new Vector2(328, 260), out Transform mc, true);
                for (int i = 0; i < targets.Count; i++)
                {
                    var t = targets[i]; bool isChk = _mailMultiSelected.Contains(t.Name);
                    // Ticked rows get the highlight colour. Unticked rows alternate between two
                    // shades by index parity.
                    RectTransform row = _hud.MakeBox(mc, $"MRow_{i}", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(310, 28), isChk ? new Color(0.18f, 0.16f, 0.08f, 0.92f) : (i % 2 == 0 ? new Color(0.06f, 0.065f, 0.08f, 0.85f) : new Color(0.045f, 0.05f, 0.065f, 0.85f)));
                    row.gameObject.AddComponent<LayoutElement>().preferredHeight = 28f;
                    _hud.MakeText(row, "Chk", new Vector2(10, -4), new Vector2(24, 20), 11, TextAnchor.MiddleCenter, isChk ? new Color(0.45f, 1f, 0.55f, 1) : new Color(0.55f, 0.58f, 0.62f, 1), true).text = isChk ? "☑" : "☐";
                    RectTransform mRaceIc = _hud.MakeBox(row, "RIc", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(42, 0), new Vector2(16, 16), Color.white, 0.5f);
                    mRaceIc.GetComponent<Image>().sprite = UiSp(t.Race == 1 ? "interface/ifcommon/com_kindred_europe16.png" : "interface/ifcommon/com_kindred_china16.png");
                    mRaceIc.GetComponent<Image>().preserveAspect = true;
                    _hud.MakeText(row, "Nm", new Vector2(64, -4), new Vector2(142, 20), 10, TextAnchor.MiddleLeft, Color.white, true).text = t.Name;
                    _hud.MakeText(row, "Rl", new Vector2(206, -4), new Vector2(98, 20), 9, TextAnchor.MiddleRight, new Color(0.8f, 0.82f, 0.78f, 1), true).text = t.Rank;
                    // The name is copied into a local so each row's closure toggles its own entry
                    // rather than a shared loop variable.
                    string cap = t.Name; row.gameObject.AddComponent<Button>().onClick.AddListener(() => { if (_mailMultiSelected.Contains(cap)) _mailMultiSelected.Remove(cap); else _mailMultiSelected.Add(cap); RefreshMailbox(); });
                }

                // Needs at least one tick. The ticked names are joined with commas into the
                // recipient draft, so two ticks give "A,B". The title and body drafts are left
                // unchanged.
                MakePk2Btn(box, "BtnComposeMulti", new Vector2(354, -44), new Vector2(88, 26), "Soạn thư", () => { if (_mailMultiSelected.Count == 0) { _hud.AddMsg("[Thị thực] Chưa tick đối tượng x3!"); return; } _mailMode = 2; _mailDraftTo = string.Join(",", _mailMultiSelected); _hud.AddMsg($"[Thư điện tử] Soạn thư cho {_mailMultiSelected.Count} đối tượng!"); RefreshMailbox(); }, new Color(1f, 0.92f, 0.56f, 1f));
                MakePk2Btn(box, "BtnBackInbox", new Vector2(354, -76), new Vector2(88, 26), "Quay lại", () => { _mailMode = 0; RefreshMailbox(); });
                return;
            }

            // Inbox Listing (Default Mode)
            RectTransform inbox = _hud.MakeBox(box, "InboxBlackSq", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -12), new Vector2(336, 294), new Color(0.035f, 0.04f, 0.052f, 0.96f), 1f, false);
            // The inbox list sits in the same 336x294 area that mode 3 uses.
            AddInnerFrame(inbox, "interface/ifcommon/com_blacksquare_");
            // Stored in the colSp field rather than a local. The guild header sprite falls back to
            // a plain bar sprite when it is missing.
            colSp = UiSp("interface/guild/gil_subj_button10.png") ?? UiSp("interface/ifcommon/com_bar02_mid.png");
            // Only the active sort column gets an arrow: up for ascending, down for descending.
            string sn = _mailSortBySender ? (_mailSortAsc ? " ▲" : " ▼") : "";
            string tn = !_mailSortBySender ? (_mailSortAsc ? " ▲" : " ▼") : "";
            // Clicking the active column flips its direction, while switching to sender starts
            // ascending. Both column handlers reset the scroll to 0 and set _mailNeedScrollApply
            // so the new order is shown from the top.
            MailColButton(inbox, "ColSender", 4, 178, "Người gửi" + sn, () => { if (_mailSortBySender) _mailSortAsc = !_mailSortAsc; else { _mailSortBySender = true; _mailSortAsc = true; } _mailInboxScroll = 0f; _mailNeedScrollApply = true; RefreshMailbox(); });
            // Switching to time starts descending by SortTimeTicks, the reverse of the sender
            // column's starting direction.
            MailColButton(inbox, "ColTime", 183, 134, "Thời gian" + tn, () => { if (!_mailSortBySender) _mailSortAsc = !_mailSortAsc; else { _mailSortBySender = false; _mailSortAsc = false; } _mailInboxScroll = 0f; _mailNeedScrollApply = true; RefreshMailbox(); });
            RectTransform colEnd = _hud.MakeBox(inbox, "ColEnd", new Vector2(0, 1), new Vector2(0, 1), new Vector2(318, -4), new Vector2(14, 22), Color.white, 1f, false);
            colEnd.GetComponent<Image>().sprite = UiSp("interface/guild/gil_shape.png") ?? colSp; colEnd.GetComponent<Image>().raycastTarget = false;

            // Sorting a copy keeps the order of the saved ch.letters list unchanged.
            var sorted = new List<RensarenLetterEntry>(ch.letters);
            // Sender order is culture-aware and case-insensitive. Descending order swaps the
            // compared arguments instead of reversing the list afterwards.
            if (_mailSortBySender) sorted.Sort((a, b) => _mailSortAsc ? string.Compare(a.sender, b.sender, StringComparison.CurrentCultureIgnoreCase) : string.Compare(b.sender, a.sender, StringComparison.CurrentCultureIgnoreCase));
            else sorted.Sort((a, b) => _mailSortAsc ? a.SortTimeTicks.CompareTo(b.SortTimeTicks) : b.SortTimeTicks.CompareTo(a.SortTimeTicks));
            // A selection that matches no letter moves to the first row in the current sort order.
            // An empty list leaves _mailSelectedId unchanged.
            if (sorted.Count > 0 && !sorted.Exists(l => l.id == _mailSelectedId)) _mailSelectedId = sorted[0].id;

            _owner.CreateSharedScrollList(inbox, new Vector2(4, -28), new Vector2(328, 260), out Transform sc, true);
            // An empty list shows one message row sized by a 52-high LayoutElement in place of
            // letter rows.
            if (sorted.Count == 0)
            {
                Text em = _hud.MakeText(sc, "Empty", Vector2.zero, new Vector2(310, 48), 10, TextAnchor.MiddleCenter, new Color(0.76f, 0.78f, 0.8f, 1), true);
                em.text = "Hộp thư hiện đang trống.\nNhấn [Gửi thư] để gửi tin nhắn mới!";
                em.gameObject.AddComponent<LayoutElement>().preferredHeight = 52f;
            }
            else
            {
                for (int i = 0; i < sorted.Count; i++)
                {
                    RensarenLetterEntry l = sorted[i]; bool isSel = l.id == _mailSelectedId;
                    bool hasGift = !l.attachmentClaimed && (l.attachGold > 0 || l.attachSilk > 0 || l.attachItemId > 0);
                    // The selected row gets a warmer fill and a gold border. Other rows alternate
                    // shades by index parity.
                    RectTransform row = _hud.MakeBox(sc, $"LSlot_{i}", new Vector2(0, 1), new Vector2(0, 1), Vector2.zero, new Vector2(312, 32), isSel ? new Color(0.22f, 0.19f, 0.1f, 0.94f) : (i % 2 == 0 ? new Color(0.06f, 0.065f, 0.08f, 0.88f) : new Color(0.045f, 0.05f, 0.062f, 0.88f)));
                    row.gameObject.AddComponent<LayoutElement>().preferredHeight = 32f;
                    if (isSel) _hud.AddGoldBorder(row, new Color(0.9f, 0.76f, 0.34f, 0.9f));

                    // A filled dot marks unread letters and a hollow dot marks read ones. Raycasts
                    // are disabled on the row's labels and icon.
                    Text readDot = _hud.MakeText(row, "Dot", new Vector2(4, -6), new Vector2(14, 20), 10, TextAnchor.MiddleCenter, !l.isRead ? new Color(0.32f, 0.86f, 1f, 1) : new Color(0.45f, 0.48f, 0.52f, 0.75f), true);
                    readDot.text = !l.isRead ? "●" : "○"; readDot.raycastTarget = false;
                    RectTransform raceIc = _hud.MakeBox(row, "Race", new Vector2(0, 0.5f), new Vector2(0, 0.5f), new Vector2(19, 0), new Vector2(16, 16), Color.white, 0.5f);
                    raceIc.GetComponent<Image>().sprite = UiSp(l.senderRace == 1 ? "interface/ifcommon/com_kindred_europe16.png" : "interface/ifcommon/com_kindred_china16.png");
                    raceIc.GetComponent<Image>().preserveAspect = true; raceIc.GetComponent<Image>().raycastTarget = false;
                    string giftMark = hasGift ? " <color=#ffe066>[Quà]</color>" : "";
                    // Unread senders are bold and white. The gift tag is appended whenever hasGift
                    // is true, whatever the read state.
                    Text sender = _hud.MakeText(row, "Sender", new Vector2(39, -1), new Vector2(150, 16), 10, TextAnchor.MiddleLeft, !l.isRead ? Color.white : new Color(0.76f, 0.78f, 0.8f, 1), true); sender.text = (!l.isRead ? "<b>" + l.sender + "</b>" : l.sender) + giftMark; sender.raycastTarget = false;
                    Text subj = _hud.MakeText(row, "Subj", new Vector2(39, -16), new Vector2(162, 14), 9, TextAnchor.MiddleLeft, !l.isRead ? new Color(1f, 0.92f, 0.6f, 1) : new Color(0.62f, 0.66f, 0.7f, 1), true); subj.text = l.title; subj.raycastTarget = false;
                    Text time = _hud.MakeText(row, "Time", new Vector2(198, -6), new Vector2(110, 20), 9, TextAnchor.MiddleRight, new Color(0.76f, 0.82f, 0.88f, 1), true); time.text = l.receivedTime; time.raycastTarget = false;
                    // A row click selects the letter and opens it at once in mode 1, copying
                    // _mailScrollSaved into _mailInboxScroll first.
                    int capId = l.id; row.gameObject.AddComponent<Button>().onClick.AddListener(() => { _mailSelectedId = capId; _mailMode = 1; _mailInboxScroll = _mailScrollSaved; RefreshMailbox(); });
                }
            }

            // The counter compares the full letter count, not the sorted view, against
            // MaxMailboxCapacity.
            Text cntTxt = _hud.MakeText(box, "LetterCount", new Vector2(350, -18), new Vector2(94, 20), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.68f, 1), true); cntTxt.fontStyle = FontStyle.Bold; cntTxt.text = $"Thư: {ch.letters.Count}/{MaxMailboxCapacity}";
            // Starting a fresh letter clears all three drafts, unlike Reply, which keeps the title
            // and body.
            MakePk2Btn(box, "BtnMailSend", new Vector2(352, -48), new Vector2(90, 25), "Gửi thư", () => { _mailMode = 2; _mailDraftTo = _mailDraftTitle = _mailDraftBody = ""; RefreshMailbox(); }, new Color(1f, 0.94f, 0.68f, 1));
            // Does nothing unless the selected id matches an existing letter, so a stale or empty
            // selection cannot open the read page.
            MakePk2Btn(box, "BtnMailRead", new Vector2(352, -78), new Vector2(90, 25), "Đọc thư", () => { RensarenLetterEntry l = ch.letters.Find(x => x.id == _mailSelectedId); if (l != null) { _mailMode = 1; _mailInboxScroll = _mailScrollSaved; RefreshMailbox(); } });
            // Acts only when the selected id is positive. After the rebuild, the selection check
            // re-points it at the first remaining letter.
            MakePk2Btn(box, "BtnMailDel", new Vector2(352, -108), new Vector2(90, 25), "Xóa thư", () => { if (_mailSelectedId > 0) { DeleteLetter(ch, _mailSelectedId); _hud.AddMsg("[Thư điện tử] Đã xóa bức thư đã chọn!"); _hud.RefreshMailboxHudBadge(); RefreshMailbox(); } }, new Color(1f, 0.74f, 0.7f, 1));
            // Guild and union buttons both clear earlier ticks and differ only in
            // _mailMultiIsUnion, which decides the target list that mode 3 builds.
            MakePk2Btn(box, "BtnMailGuild", new Vector2(352, -138), new Vector2(90, 25), "Thư Bang", () => { _mailMode = 3; _mailMultiIsUnion = false; _mailMultiSelected.Clear(); RefreshMailbox(); });
            MakePk2Btn(box, "BtnMailUnion", new Vector2(352, -168), new Vector2(90, 25), "Thư L.Minh", () => { _mailMode = 3; _mailMultiIsUnion = true; _mailMultiSelected.Clear(); RefreshMailbox(); });

            // The unread total drives both the text and its colour. A zero total shows an all-read
            // message in grey.
            int unreadSum = GetUnreadLetterCount(ch);
            _hud.MakeText(box, "UnreadSum", new Vector2(350, -256), new Vector2(94, 44), 9, TextAnchor.MiddleCenter, unreadSum > 0 ? new Color(0.54f, 0.9f, 1f, 1) : new Color(0.68f, 0.72f, 0.74f, 1), true).text = unreadSum > 0 ? $"Chưa đọc:\n<b>{unreadSum} thư</b>" : "Đã đọc hết\ntất cả thư";
        }
    }
}

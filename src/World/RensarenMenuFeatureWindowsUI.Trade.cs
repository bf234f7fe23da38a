/*
 * Builds the trade window's content and rebuilds it whenever the offer state changes. RefreshTrade
 * clears the content root, then draws two exchange subframes (partner on top, own offer below), a
 * message panel and the confirm/cancel buttons. All of it is driven by shared fields:
 * _tradeOfferInvIndices (inventory positions offered), _tradeOfferGold, _tradeLocked,
 * _tradePanelMode (0 log, 1 item picker, 2 gold entry) and _tradeLog. Nearly every button handler
 * changes those fields and then calls RefreshTrade, so the widgets are recreated rather than
 * updated in place. Cancel instead resets the fields and closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Draws one 346x142 exchange panel at yTop pixels below the parent's top. isSelf switches
        /// between the interactive own-offer view (item slots, money button, portrait, offered
        /// gold) and a passive partner view that shows only empty slots, a waiting icon and zero
        /// gold. ch and wdb are read only on the self path.
        /// </summary>
        private void DrawExchangeSubframe(Transform parent, string name, float yTop, string title, bool isSelf, RensarenSavedCharacter ch, RensarenWorldDatabase wdb)
        {
            // The top-left anchors (0,1) mean a position of -yTop moves the panel down from the
            // parent's top edge. This is how the two subframes stack at 2 and 148.
            RectTransform sf = _hud.MakeBox(parent, name, new Vector2(0, 1), new Vector2(0, 1), new Vector2(3, -yTop), new Vector2(346, 142), new Color(0.055f,0.06f,0.072f,0.98f), 1, false);
            
            Sprite tileB = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            Sprite tileE = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png");
            // The tiled background is added only when the sprite resolves; otherwise the
            // subframe's own dark fill shows through.
            if (tileB != null)
            {
                RectTransform bgRt = _hud.MakeBox(sf, "BgB", new Vector2(0,1), new Vector2(0,1), new Vector2(12, -24), new Vector2(226, 108), Color.white, 1, false);
                Image bgIm = bgRt.GetComponent<Image>();
                bgIm.sprite = tileB;
                bgIm.type = Image.Type.Tiled;
                bgIm.raycastTarget = false;
            }
            
            AddInnerFrame(sf, "interface/frame/sframe_wnd_");

            // Title bar
            Text t1 = _hud.MakeText(sf, "Hdr", new Vector2(14, -5), new Vector2(220, 18), 10, TextAnchor.MiddleLeft, isSelf ? new Color(1f, 0.94f, 0.68f, 1f) : new Color(0.82f,0.88f,0.94f, 1f), true);
            t1.fontStyle = FontStyle.Bold;
            t1.text = title;

            // Only the own side reflects _tradeLocked, with a green colour and the locked label.
            // The partner tag always shows the waiting text.
            Text t2 = _hud.MakeText(sf, "StTag", new Vector2(240, -5), new Vector2(96, 18), 9, TextAnchor.MiddleCenter, (isSelf && _tradeLocked) ? new Color(0.58f, 1f, 0.68f, 1f) : new Color(0.76f,0.78f,0.82f, 1f), true);
            t2.text = isSelf ? (_tradeLocked ? "Đã khóa ✓" : "Chưa khóa") : "Đang chờ";

            // The 224x80 lattice box holds the grid inset by 4px. Six columns of 36px make 216 and
            // two rows make 72, so the 12 cells fill the 216x72 grid exactly.
            RectTransform latOut = _hud.MakeBox(sf, "LatOut", new Vector2(0,1), new Vector2(0,1), new Vector2(10, -25), new Vector2(224, 80), new Color(0.03f,0.034f,0.042f,0.98f), 1, false);
            RensarenWorldWindowsUI.AddLatticeOutline(latOut);

            // Slot grid (2 rows x 6 cols)
            GameObject gridGo = new GameObject("ExchGrid");
            gridGo.transform.SetParent(latOut, false);
            RectTransform gridRt = gridGo.AddComponent<RectTransform>();
            gridRt.anchorMin = new Vector2(0, 1); gridRt.anchorMax = new Vector2(0, 1);
            gridRt.pivot = new Vector2(0, 1);
            gridRt.anchoredPosition = new Vector2(4, -4);
            gridRt.sizeDelta = new Vector2(216, 72);

            GridLayoutGroup gl = gridGo.AddComponent<GridLayoutGroup>();
            gl.cellSize = new Vector2(36, 36);
            gl.spacing = Vector2.zero;
            gl.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // With a fixed count of 6 columns, child i lands at row i/6 and column i%6, matching
            // the sprite choice in the loop below.
            gl.constraintCount = 6;

            Sprite slotSpUp = UiSp("interface/ifcommon/lattice_window/com_lattice_left_up.png");
            Sprite slotSpUpR = UiSp("interface/ifcommon/lattice_window/com_lattice_right_up.png");
            Sprite slotSpDn = UiSp("interface/ifcommon/lattice_window/com_lattice_left_down.png");
            Sprite slotSpDnR = UiSp("interface/ifcommon/lattice_window/com_lattice_right_down.png");

            // Twelve slots are created on both sides. This matches the 12-item cap the picker
            // enforces when adding offers.
            for (int i = 0; i < 12; i++)
            {
                int row = i / 6;
                int col = i % 6;
                Sprite slotSp;
                // Corner sprites alternate in a checkerboard. For example i=7 gives row 1, col 1,
                // so it takes the right-down sprite, while i=6 gives row 1, col 0 and takes the
                // left-down sprite.
                if (row % 2 == 0)
                {
                    slotSp = (col % 2 == 0) ? slotSpUp : slotSpUpR;
                }
                else
                {
                    slotSp = (col % 2 == 0) ? slotSpDn : slotSpDnR;
                }
                // A missing variant falls back to the left-up sprite. If that is missing too, the
                // colour line below gives the slot a plain dark fill instead of white.
                if (slotSp == null) slotSp = slotSpUp;

                GameObject slotObj = new GameObject($"Slot_{i}");
                slotObj.transform.SetParent(gridGo.transform, false);
                Image slotIm = slotObj.AddComponent<Image>();
                slotIm.sprite = slotSp;
                slotIm.color = slotSp != null ? Color.white : new Color(0.06f, 0.065f, 0.075f, 0.96f);

                // Partner slots get no button, icon or tooltip, so they are purely decorative.
                if (isSelf)
                {
                    // Slot i shows the i-th entry of the offer list, so offered items fill the
                    // leading slots in the order they were added. Slots past Count become add
                    // buttons.
                    if (i < _tradeOfferInvIndices.Count)
                    {
                        int invIdx = _tradeOfferInvIndices[i];
                        // A stale or negative index yields no entry and leaves the slot blank.
                        // RefreshTrade prunes out-of-range indices before drawing, so this is a
                        // second guard.
                        RensarenInvItemEntry entry = (invIdx >= 0 && invIdx < ch.inventory.Count) ? ch.inventory[invIdx] : null;
                        RensarenGameItemDef item = entry != null ? wdb.GetItem(entry.itemId) : null;
                        // If the item definition is missing, the slot stays blank and gets no
                        // handlers at all, not even the add button.
                        if (item != null && entry != null)
                        {
                            GameObject iconGo = new GameObject("Ic");
                            iconGo.transform.SetParent(slotObj.transform, false);
                            RectTransform iconRt = iconGo.AddComponent<RectTransform>();
                            iconRt.anchorMin = new Vector2(0, 0); iconRt.anchorMax = new Vector2(1, 1);
                            iconRt.offsetMin = new Vector2(3, 3); iconRt.offsetMax = new Vector2(-3, -3);
                            Image iconImg = iconGo.AddComponent<Image>();
                            // UiSp is given the item's icon path with the .ddj extension appended.
                            iconImg.sprite = UiSp(item.icon + ".ddj");
                            iconImg.preserveAspect = true;
                            iconImg.raycastTarget = false;

                            // A quantity badge in the lower-right corner appears only for stacks
                            // larger than one.
                            if (entry.count > 1)
                            {
                                GameObject qGo = new GameObject("Qty");
                                qGo.transform.SetParent(slotObj.transform, false);
                                RectTransform qRt = qGo.AddComponent<RectTransform>();
                                qRt.anchorMin = new Vector2(0, 0); qRt.anchorMax = new Vector2(1, 1);
                                qRt.offsetMin = new Vector2(2, 2); qRt.offsetMax = new Vector2(-3, -2);
                                Text qTxt = qGo.AddComponent<Text>();
                                qTxt.font = _font; qTxt.fontSize = 9; qTxt.fontStyle = FontStyle.Bold;
                                qTxt.alignment = TextAnchor.LowerRight;
                                qTxt.color = new Color(1f, 0.96f, 0.72f, 1f);
                                qTxt.text = entry.count.ToString();
                                qTxt.raycastTarget = false;
                            }

                            int capInv = invIdx;
                            
                            // The action removes by inventory index value, not slot position.
                            // List.Remove drops the first matching entry, then the whole window is
                            // rebuilt so the remaining items shift left.
                            Action removeAction = () =>
                            {
                                // A locked offer cannot be edited. Only Cancel clears
                                // _tradeLocked.
                                if (_tradeLocked)
                                {
                                    _hud.ShowToast("Đã khóa bảng giao dịch — nhấn Hủy bỏ để thay đổi!", true);
                                    return;
                                }
                                _tradeOfferInvIndices.Remove(capInv);
                                RefreshTrade();
                            };

                            // A left click only plays the click sound. Withdrawal is bound to
                            // right-click and double-click through RensarenPointerRightClick.
                            Button b = slotObj.AddComponent<Button>();
                            b.onClick.AddListener(() =>
                            {
                                RensarenAudioManager.Instance?.PlayUiClick();
                            });

                            RensarenPointerRightClick rc = slotObj.AddComponent<RensarenPointerRightClick>();
                            rc.OnRightClick = removeAction;
                            rc.OnDoubleClick = removeAction;

                            // items tooltips (rensaren-db item)
                            bool hasAwakening = entry.magicOpts != null && entry.magicOpts.Count > 0;
                            // Tooltip strings are computed now, and the lambdas return these
                            // captured values. They stay current only because any change to the
                            // offer rebuilds the slots.
                            string tName = RensarenWorldWindowsUI.BuildItemTooltipTitle(item, entry.optLevel, entry.count, hasAwakening);
                            string tBody = RensarenWorldWindowsUI.BuildItemTooltipBody(ch, item, false, entry.optLevel,
                                entry.whitePct, entry.whiteStats, entry.magicOpts) +
                                "\n<color=#ff9888>Nhấp chuột phải để rút vật phẩm khỏi bàn giao dịch.</color>";
                            string tSign = RensarenWorldWindowsUI.GetItemSignSpritePath(item, entry.optLevel, entry.magicOpts);
                            slotObj.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => tName, () => tBody, () => tSign);
                        }
                    }
                    else
                    {
                        // An empty own slot opens the inventory picker (mode 1). While locked, the
                        // click is ignored without a sound.
                        Button b = slotObj.AddComponent<Button>();
                        b.onClick.AddListener(() =>
                        {
                            if (_tradeLocked) return;
                            RensarenAudioManager.Instance?.PlayUiClick();
                            _tradePanelMode = 1;
                            RefreshTrade();
                        });
                    }
                }
            }

            // vertical divider line (x=236, width 8px, yOff -20px, height 114px)
            RectTransform vLine = _hud.MakeBox(sf, "VLine", new Vector2(0, 1), new Vector2(0, 1), new Vector2(236, -20), new Vector2(8, 114), Color.white, 1, false);
            // The divider is 8px wide at x=236, separating the slot grid from the 92px visual box
            // that starts at x=246.
            Image vLineIm = vLine.GetComponent<Image>();
            vLineIm.sprite = UiSp("interface/exchange/ch_line.png");
            vLineIm.raycastTarget = false;

            // right visual window (x=246, top=10+16=26, w=92, h=106)
            RectTransform visMain = _hud.MakeBox(sf, "VisualBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(246, -26), new Vector2(92, 106), new Color(0.035f,0.04f,0.048f,0.98f), 1, false);
            // The tiled E background replaces the visual box's flat fill only when the sprite
            // loads.
            if (tileE != null)
            {
                Image vlIm = visMain.GetComponent<Image>();
                vlIm.sprite = tileE; vlIm.type = Image.Type.Tiled;
            }
            AddInnerFrame(visMain, "interface/ifcommon/com_blacksquare_");

            if (isSelf)
            {
                // Race 1 selects the eu portrait set, and anything else selects ch. Gender 1
                // selects woman, and anything else selects man.
                string eth = ch.race == 1 ? "eu" : "ch";
                string gndr = ch.gender == 1 ? "woman" : "man";
                // bodyIndex is treated as zero-based and clamped to portrait numbers 1..13. For
                // example bodyIndex 0 gives char_ch_man1 and bodyIndex 20 gives number 13. If the
                // resulting sprite is missing, the ch man1 portrait is used.
                int idx1 = Mathf.Clamp(ch.bodyIndex + 1, 1, 13);
                Sprite charSp = UiSp($"interface/character/char_{eth}_{gndr}{idx1}.png");
                if (charSp == null) charSp = UiSp("interface/character/char_ch_man1.png");

                RectTransform portR = _hud.MakeBox(visMain, "SelfPort", new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -12), new Vector2(56, 56), Color.white, 1, false);
                Image portImg = portR.GetComponent<Image>(); portImg.sprite = charSp; portImg.preserveAspect = true; portImg.raycastTarget = false;

                Text tLv = _hud.MakeText(visMain, "SelfLv", new Vector2(4, -76), new Vector2(84, 24), 9, TextAnchor.MiddleCenter, Color.white, true);
                // The label shows the level and, on a second line, a region name chosen by the
                // same race==1 test as the portrait set.
                tLv.text = "Cấp " + ch.level + "\n" + (ch.race == 1 ? "Châu Âu" : "Trung Hoa");
            }
            else
            {
                // The partner side shows a generic exchange action icon and placeholder text, with
                // no character data.
                RectTransform waitIcon = _hud.MakeBox(visMain, "OtherIcon", new Vector2(0.5f, 1), new Vector2(0.5f, 1), new Vector2(0, -18), new Vector2(40, 40), new Color(0.75f,0.78f,0.84f, 0.85f), 1, false);
                Sprite wi = UiSp("icon/action/icon_cha_exchange.png");
                waitIcon.GetComponent<Image>().sprite = wi;
                waitIcon.GetComponent<Image>().preserveAspect = true;
                waitIcon.GetComponent<Image>().raycastTarget = false;

                Text tWait = _hud.MakeText(visMain, "WaitT", new Vector2(4, -66), new Vector2(84, 34), 9, TextAnchor.MiddleCenter, new Color(0.74f,0.76f,0.8f, 1f), true);
                tWait.text = "Chưa có\nđối tác";
            }

            // horizontal divider line (y=108, offX=10)
            RectTransform hLine = _hud.MakeBox(sf, "HLine", new Vector2(0, 1), new Vector2(0, 1), new Vector2(10, -108), new Vector2(224, 4), Color.white, 1, false);
            Image hlIm = hLine.GetComponent<Image>();
            hlIm.sprite = UiSp("interface/exchange/exc_sub_window_line.png");
            hlIm.type = Image.Type.Tiled; hlIm.raycastTarget = false;

            // Money button (x=28, y=114, size 20x20)
            RectTransform mBtn = _hud.MakeBox(sf, "MoneyBtn", new Vector2(0, 1), new Vector2(0, 1), new Vector2(28, -114), new Vector2(20, 20), Color.white, 1, false);
            Image mBtnIm = mBtn.GetComponent<Image>();
            // The disabled money sprite appears on the partner side and on the own side while
            // locked. The button below still exists when locked, but its handler returns early.
            mBtnIm.sprite = UiSp(isSelf && !_tradeLocked ? "interface/ifcommon/com_moneybutton.png" : "interface/ifcommon/com_moneybutton_disable.png");
            if (isSelf)
            {
                Button b = mBtn.gameObject.AddComponent<Button>();
                b.onClick.AddListener(() => {
                            if (_tradeLocked) return;
                            RensarenAudioManager.Instance?.PlayUiClick();
                            // The button toggles between gold entry (2) and the log view (0).
                            // Pressing it while the picker (1) is open switches straight to gold
                            // entry.
                            _tradePanelMode = _tradePanelMode == 2 ? 0 : 2;
                            RefreshTrade();
                        });
                mBtn.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => "Nhập số Vàng giao dịch", () => "Nhấn để nhập số Vàng muốn trao đổi.", null);
            }

            // Gold bar (x=56, y=114, w=108, h=20)
            RectTransform gBox = _hud.MakeBox(sf, "GoldBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(56, -114), new Vector2(108, 20), Color.white, 1, false);
            Image gBoxIm = gBox.GetComponent<Image>();
            gBoxIm.sprite = UiSp("interface/exchange/exc_box.png");
            // When the box sprite is missing, the image keeps a dark colour so the gold value
            // stays readable.
            if (gBoxIm.sprite == null)
            {
                gBoxIm.color = new Color(0.04f,0.044f,0.055f, 0.96f);
            }
            gBoxIm.raycastTarget = false;

            Text gTxt = _hud.MakeText(gBox, "GoldVal", new Vector2(6, -2), new Vector2(96, 16), 10, TextAnchor.MiddleRight, new Color(1f, 0.92f, 0.54f, 1f), true);
            // N0 adds digit grouping using the current culture, for example 1234567 becomes
            // 1,234,567 in an English culture. The partner side always shows 0.
            gTxt.text = isSelf ? _tradeOfferGold.ToString("N0") : "0";

            Text gLbl = _hud.MakeText(sf, "GoldLbl", new Vector2(170, -116), new Vector2(46, 16), 10, TextAnchor.MiddleLeft, new Color(0.92f, 0.9f, 0.82f, 1f), true);
            gLbl.text = "Vàng";
        }

        /// <summary>
        /// Rebuilds the whole trade window from the shared offer fields. It does nothing if no
        /// character data is loaded or the content root is unset.
        /// </summary>
        private void RefreshTrade()
        {
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (ch == null || _tradeContent == null) return;
            // The old widgets are destroyed first. Without this, each refresh would stack a new
            // copy of the window on top of the previous one.
            Clear(_tradeContent);
            // Offered indices that no longer fall inside the inventory are dropped. This must run
            // before drawing and before the picker's count text. Duplicates are not removed here.
            _tradeOfferInvIndices.RemoveAll(idx => idx < 0 || idx >= ch.inventory.Count);

            // The partner subframe sits at y=2 and the own one at 148 (2 + 142 height + 4 gap).
            // The message box at 296 and the buttons at 434 continue the same stacking.
            DrawExchangeSubframe(_tradeContent, "OtherSub", 2f, "Đối phương", false, ch, wdb);
            DrawExchangeSubframe(_tradeContent, "MySub", 148f, ch.characterName, true, ch, wdb);

            // Exch message content panel (x=3, y=290+6=296, w=346, h=128)
            RectTransform tMsg = _hud.MakeBox(_tradeContent, "ExchMsgBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(3, -296), new Vector2(346, 128), new Color(0.04f,0.044f,0.055f, 0.98f), 1, false);
            Sprite tileE = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png");
            if (tileE != null)
            {
                Image tmIm = tMsg.GetComponent<Image>();
                tmIm.sprite = tileE; tmIm.type = Image.Type.Tiled;
            }
            AddInnerFrame(tMsg, "interface/frame/frame_msg_");

            // Mode 1 lists the inventory so items can be added to or withdrawn from the offer.
            if (_tradePanelMode == 1)
            {
                _hud.MakeText(tMsg, "PickHdr", new Vector2(10, -6), new Vector2(240, 16), 9, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.65f, 1f), true).text = $"<b>Chọn vật phẩm đặt lên ({_tradeOfferInvIndices.Count}/12):</b>";
                MakePk2Btn(tMsg, "BtnPickDone", new Vector2(276, -4), new Vector2(60, 19), "Đóng", () => { _tradePanelMode = 0; RefreshTrade(); }, null, 9, "interface/ifcommon/com_button.png");

                Transform sc;
                _owner.CreateSharedScrollList(tMsg, new Vector2(8, -26), new Vector2(330, 94), out sc, true);
                // Items without a definition are skipped, but idx still records the real inventory
                // position, which is what the offer list stores.
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    int idx = i;
                    RensarenInvItemEntry e = ch.inventory[i];
                    RensarenGameItemDef item = wdb.GetItem(e.itemId);
                    if (item == null) continue;
                    // offered is a snapshot taken at build time. The row's click handler relies on
                    // it, which stays consistent because every click rebuilds the list.
                    bool offered = _tradeOfferInvIndices.Contains(idx);
                    _owner.CreateSharedRowAction(sc, UiSp(item.icon + ".ddj"), item.name + (e.count > 1 ? $" x{e.count}" : ""),
                        offered ? "<color=#88ff99>Đang đặt trên bàn giao dịch</color>" : "Nhấn để đưa lên bàn giao dịch", offered ? "Rút lại" : "Đặt lên", () =>
                    {
                        if (offered) _tradeOfferInvIndices.Remove(idx);
                        else
                        {
                            // The cap of 12 matches the number of slots drawn in each subframe.
                            if (_tradeOfferInvIndices.Count >= 12) { _hud.ShowToast("Bàn giao dịch tối đa 12 ô vật phẩm!", true); return; }
                            _tradeOfferInvIndices.Add(idx);
                        }
                        RefreshTrade();
                    }, compactWidth: true, highlight: offered);
                }
            }
            else if (_tradePanelMode == 2)
            {
                // Mode 2 lets the player type a gold amount or adjust it with fixed steps.
                _hud.MakeText(tMsg, "GoldHdr", new Vector2(12, -10), new Vector2(322, 18), 10, TextAnchor.MiddleLeft, new Color(1f, 0.94f, 0.68f, 1f), true).text = $"Nhập số Vàng giao dịch (Hiện có: {ch.gold:N0} Vàng):";
                // The input is kept in a field so the Set button's handler can read its text. It
                // is prefilled with the current offer.
                _tradeGoldInput = MakeInput(tMsg, "ExGoldInp", new Vector2(12, -34), new Vector2(226, 24), "Nhập số Vàng...", _tradeOfferGold.ToString());
                _tradeGoldInput.contentType = InputField.ContentType.IntegerNumber;

                MakePk2Btn(tMsg, "BtnSetGold", new Vector2(246, -34), new Vector2(86, 24), "Đặt Vàng", () =>
                {
                    // Text that does not parse, and negative values, leave the offer unchanged
                    // without a message, but still return to the log view. For example "abc"
                    // changes nothing.
                    if (_tradeGoldInput != null && long.TryParse(_tradeGoldInput.text.Trim(), out long v) && v >= 0)
                    {
                        // An amount above the balance shows a toast and returns before the mode
                        // change, so the gold form stays open.
                        if (v > ch.gold) { _hud.ShowToast("Số Vàng vượt quá số dư hiện có!", true); return; }
                        _tradeOfferGold = v;
                        _tradeLog.Add($"Đã đặt {_tradeOfferGold:N0} Vàng lên bàn giao dịch.");
                    }
                    _tradePanelMode = 0; RefreshTrade();
                }, null, 10, "interface/ifcommon/com_button.png");

                // Increments are capped at the current balance. For example, with 25,000 gold and
                // an offer of 20,000, +10,000 yields 25,000. Unlike the Set button, these steps
                // add no log entry.
                MakePk2Btn(tMsg, "BtnG10k", new Vector2(12, -68), new Vector2(78, 22), "+10,000", () => { _tradeOfferGold = Math.Min(ch.gold, _tradeOfferGold + 10000); RefreshTrade(); }, null, 9, "interface/ifcommon/com_button.png");
                MakePk2Btn(tMsg, "BtnG100k", new Vector2(96, -68), new Vector2(78, 22), "+100,000", () => { _tradeOfferGold = Math.Min(ch.gold, _tradeOfferGold + 100000); RefreshTrade(); }, null, 9, "interface/ifcommon/com_button.png");
                MakePk2Btn(tMsg, "BtnGZero", new Vector2(180, -68), new Vector2(68, 22), "Đặt lại 0", () => { _tradeOfferGold = 0; RefreshTrade(); }, null, 9, "interface/ifcommon/com_button.png");
                MakePk2Btn(tMsg, "BtnGBack", new Vector2(254, -68), new Vector2(78, 22), "Quay lại", () => { _tradePanelMode = 0; RefreshTrade(); }, null, 9, "interface/ifcommon/com_button.png");
            }
            else
            {
                // Only the last four log entries are shown. For example, with 6 entries the loop
                // runs i = 2..5.
                StringBuilder logSb = new StringBuilder();
                for (int i = Mathf.Max(0, _tradeLog.Count - 4); i < _tradeLog.Count; i++)
                    logSb.AppendLine("• " + _tradeLog[i]);
                _hud.MakeText(tMsg, "ExLog", new Vector2(10, -8), new Vector2(326, 82), 9, TextAnchor.UpperLeft, new Color(0.9f, 0.9f, 0.84f, 1f), true).text = logSb.ToString().TrimEnd();

                // Item and gold entry can only be opened while unlocked. Opening the stall window
                // is always allowed.
                MakePk2Btn(tMsg, "BtnPickBag", new Vector2(12, -96), new Vector2(104, 22), "Thêm vật phẩm", () => { if (!_tradeLocked) { _tradePanelMode = 1; RefreshTrade(); } }, null, 9, "interface/ifcommon/com_button.png");
                MakePk2Btn(tMsg, "BtnPutGold", new Vector2(122, -96), new Vector2(96, 22), "Nhập Vàng", () => { if (!_tradeLocked) { _tradePanelMode = 2; RefreshTrade(); } }, null, 9, "interface/ifcommon/com_button.png");
                MakePk2Btn(tMsg, "BtnOpenStl", new Vector2(224, -96), new Vector2(110, 22), "Mở Gian hàng", () => SetOpen("stall", true), null, 9, "interface/ifcommon/com_button.png");
            }

            // Agree / Cancel buttons
            MakePk2Btn(_tradeContent, "BtnExConfirm", new Vector2(86, -434), new Vector2(82, 24), _tradeLocked ? "Chấp nhận" : "Xác nhận", () =>
            {
                // The first press locks the offer, returns to the log view and records a summary.
                // Once locked, the button shows a different label, and pressing it only shows a
                // toast. Nothing is exchanged here.
                if (!_tradeLocked)
                {
                    _tradeLocked = true;
                    _tradePanelMode = 0;
                    _tradeLog.Add($"Đã khóa đề nghị ({_tradeOfferInvIndices.Count} vật phẩm, {_tradeOfferGold:N0} Vàng). Đang chờ đối phương xác nhận...");
                    _hud.ShowToast("Đã khóa vật phẩm giao dịch! Đang chờ đối phương xác nhận.", true);
                    RefreshTrade();
                }
                else
                {
                    _hud.ShowToast("Chưa có người chơi đối tác trực tuyến — hãy dùng Gian hàng cá nhân hoặc Tìm gian hàng (F) để giao dịch!", true);
                }
            }, null, 10, "interface/ifcommon/com_button.png");
            MakePk2Btn(_tradeContent, "BtnExCancel", new Vector2(184, -434), new Vector2(82, 24), "Hủy bỏ", () =>
            {
                // Cancel resets the lock, gold and offered items and closes the trade window
                // through SetOpen. The log entries are kept.
                _tradeLocked = false;
                _tradeOfferGold = 0;
                _tradeOfferInvIndices.Clear();
                _tradePanelMode = 0;
                SetOpen("trade", false);
                _hud.ShowToast("Đã hủy giao dịch.", true);
            }, null, 10, "interface/ifcommon/com_button.png");
        }
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>
    /// Members the feature windows call: window helpers, the alchemy and crafting handlers (bodies
    /// in the scopes of MF.AlchemyScopes), the fortress builders and the mailbox helpers
    /// (MF.RecoverClosures/.MailboxClosures), the party-matching commands and the entry points
    /// other windows use.
    /// </summary>
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        // Alchemy modules are the side medallions; tabs are the four icon tabs of the alchemy module.
        private const int ALCHEMY_MODULE_ALCHEMY = 0;
        private const int ALCHEMY_MODULE_SOCKET = 1;
        private const int ALCHEMY_MODULE_UPGRADE = 2;
        private const int ALCHEMY_TAB_MATERIAL = 0;
        private const int ALCHEMY_TAB_EQUIP = 1;
        private const int ALCHEMY_TAB_TABLET = 2;
        private const int ALCHEMY_TAB_UPGRADE = 3;

        /// <summary>Scope of the latest alchemy build; its slots and buttons act through it.</summary>
        private AlchemyScope _alchScope;
        private Sprite _alchStuffFxSp;
        private Transform _alchGuideList;
        private int _alchChanterDots;
        private AlchemyChant _alchEntity;

        // Fortress window parts the header and row builders draw into.
        private Sprite _fortHdrBarSp;
        private RectTransform _fortPanel, _fortTableBox, _fortGuildBox;
        private GameObject _fortWindow => _wins.TryGetValue("fortress", out GameObject w) ? w : null;

        // Mailbox inbox: the column sprite and the remembered scroll of the letter list.
        private Sprite colSp;
        private float _mailInboxScroll;
        private float _mailScrollSaved;
        private bool _mailNeedScrollApply;

        /// <summary>The chant an alchemy entity plays while fusing; interrupting it ends the fuse.</summary>
        private sealed class AlchemyChant
        {
            internal RensarenMenuFeatureWindowsUI owner;

            internal void InterruptChanting()
            {
                owner._alchFusing = false;
                owner._alchFuseElapsed = 0f;
            }
        }

        // ───────── Shared window helpers ─────────

        /// <summary>One piece of an inner frame: an edge stretched along its side or a fixed corner.</summary>
        private static void AddInnerEdgeSprite(RectTransform box, string name, string spritePath, Vector2 aMin, Vector2 aMax, Vector2 offMin, Vector2 offMax, bool stretched)
        {
            Sprite sp = UiSp(spritePath);
            if (box == null || sp == null) return;
            GameObject go = new GameObject(name);
            go.transform.SetParent(box, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = aMin;
            rt.anchorMax = aMax;
            rt.offsetMin = offMin;
            rt.offsetMax = offMax;
            Image img = go.AddComponent<Image>();
            img.sprite = sp;
            img.type = stretched ? Image.Type.Tiled : Image.Type.Simple;
            img.raycastTarget = false;
        }

        private static void AddTriggerEvent(EventTrigger trig, EventTriggerType type, Action action)
        {
            var entry = new EventTrigger.Entry { eventID = type };
            entry.callback.AddListener(_ => action());
            trig.triggers.Add(entry);
        }

        private void ShowToast(string msg)
        {
            _hud?.ShowToast(msg, true);
        }

        /// <summary>
        /// Applies to the open windows what RefreshByKey does after a rebuild, for handlers that
        /// rebuild a window directly.
        /// </summary>
        private void ApplyWindowsMenuSkins()
        {
            if (RensarenLocalization.CurrentLanguageId == 5) return;
            foreach (KeyValuePair<string, GameObject> kv in _wins)
            {
                if (kv.Value != null && kv.Value.activeSelf)
                    RensarenLocalization.ApplyToHierarchy(kv.Value.transform, true);
            }
        }

        /// <summary>A settings group: a title tab at tabY and the box under it at boxY; returns the box.</summary>
        private RectTransform MakePk2OptGroup(Transform parent, string name, int tabY, int boxY, int boxH, string title, Sprite tabSp, out RectTransform tab)
        {
            tab = _hud.MakeBox(parent, name + "_Tab", new Vector2(0, 1), new Vector2(0, 1), new Vector2(42, -tabY), new Vector2(130, 22), new Color(0.1f, 0.11f, 0.13f, 0.96f), 1f, false);
            Image tabImg = tab.GetComponent<Image>();
            if (tabSp != null) { tabImg.sprite = tabSp; tabImg.color = Color.white; }
            tabImg.raycastTarget = false;
            _hud.MakeText(tab, "T", Vector2.zero, new Vector2(130, 22), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.68f, 1f), true).text = title;
            RectTransform box = _hud.MakeBox(parent, name, new Vector2(0, 1), new Vector2(0, 1), new Vector2(34, -boxY), new Vector2(266, boxH), new Color(0.045f, 0.05f, 0.062f, 0.94f), 1f, false);
            AddInnerFrame(box, "interface/option/opt_inner_box_");
            return box;
        }

        /// <summary>Mount and transport windows are the stable; both are redrawn when open.</summary>
        private void RefreshStableWindow()
        {
            RefreshWindow("pet_mount");
            RefreshWindow("pet_transport");
        }

        public bool IsStallWindowOpen => _wins.TryGetValue("stall", out GameObject w) && w != null && w.activeSelf;

        public bool IsMountWindowOpen => _wins.TryGetValue("pet_mount", out GameObject w) && w != null && w.activeSelf;

        /// <summary>Opens a window from a button of another window; "rank" opens the ranking on the character's job.</summary>
        private void OpenFeature(string key, string tab)
        {
            if (key == "rank")
            {
                new JobTradeScope { owner = this, ch = _hud.World?.Stats?.CharData }.OpenJobRanking();
                return;
            }
            SetOpen(key, true);
        }

        private void OnOpenSpecialtyShopClicked()
        {
            new JobTradeScope { owner = this }.OpenSpecialtyShop();
        }

        /// <summary>Right-click on the grab pet portrait: its pickup settings.</summary>
        public void OpenGoldPickupMenu(RensarenGameItemDef grabPet)
        {
            OpenPetWindowTab(2, grabPet != null ? grabPet.id : 0);
        }

        /// <summary>The pet window the companion bar opens, on the given tab (for the grab pet, its settings tab).</summary>
        public RensarenCosPetWindowUI OpenCosPetWindow(int tab = 0)
        {
            OpenPetWindowTab(tab);
            return new RensarenCosPetWindowUI(this, _hud);
        }

        // ───────── Alchemy (handler bodies in AlchemyScope, MF.AlchemyScopes) ─────────

        private static bool IsSocketableGear(RensarenGameItemDef def)
        {
            return def != null && RensarenWorldManager.CanEquipHaveSockets(def);
        }

        private bool IsFuseableGear(RensarenGameItemDef def)
        {
            return IsEquippableForAlchemy(def);
        }

        private RectTransform H_AddGridSocket(string name, float px, float py, bool showClosedOverlay, Sprite closedOvSp, Sprite itemSp, string topLeftCount, string botLeftTag, bool activeHighlight, Action onClick, Action onRightClick, string tipT, string tipB, string underLabel = "", bool showPlusWhenEmpty = false)
        {
            _alchScope.stuffFxSp = _alchStuffFxSp;
            return _alchScope.BuildSlot(name, px, py, showClosedOverlay, closedOvSp, itemSp, topLeftCount, botLeftTag, activeHighlight, onClick, onRightClick, tipT, tipB, underLabel, showPlusWhenEmpty);
        }

        private void H_AddGuideSec(string heading, string body, float height, ref Transform guideList)
        {
            GuideListScope guide = new GuideListScope { gList = guideList };
            (_alchScope ?? new AlchemyScope { window = this }).AddGuideSection(heading, body, height, ref guide);
        }

        /// <summary>Puts the picked inventory entry into the slot of the picker kind (1 gear … 6 upgrade stone; 2 with -1 returns to the elixir).</summary>
        private void SetAlchPickerTarget(int kind, int invIdx)
        {
            switch (kind)
            {
                case 1: new AlchEquipPickScope { capIdx = invIdx, scope = _alchScope }.OnPick(); break;
                case 2:
                    if (invIdx < 0) _alchScope.DisableStoneMode();
                    else new AlchStonePickScope { capIdx = invIdx, scope = _alchScope }.OnPick();
                    break;
                case 3: new AlchMatPickScope { capIdx = invIdx, scope = _alchScope }.OnPick(); break;
                case 4: new AlchTabletPickScope { capIdx = invIdx, scope = _alchScope }.OnPick(); break;
                case 5: new AlchSocketStonePickScope { capIdx = invIdx, scope = _alchScope }.OnPick(); break;
                case 6: new AlchUpgradeStonePickScope { capIdx = invIdx, scope = _alchScope }.OnPick(); break;
            }
        }

        /// <summary>Starts (or cancels) the fuse of the dismantle (3), manufacture (4) or strengthen (1) button.</summary>
        private void ToggleFuseInit(int targetActKind)
        {
            string idle = targetActKind == 1 ? "Tăng cường" : (targetActKind == 4 ? "Sản xuất" : "Tháo rời");
            new AlchFuseScope { idleBtnLabel = idle, targetActKind = targetActKind, scope = _alchScope }.OnClick();
        }

        private void ToggleAlchemyRefine(int actKind)
        {
            _alchScope.OnAwakenClick();
        }

        private void ToggleSocketing(int actKind)
        {
            if (actKind == 5) _alchScope.OnPunchSocketClick();
            else if (actKind == 6) _alchScope.OnInsertSocketStoneClick();
            else _alchScope.OnRemoveSocketStoneClick();
        }

        private void ToggleDisjoint(bool all)
        {
            if (all) _alchScope.OnDisjointAllClick();
            else _alchScope.OnDisjointClick();
        }

        /// <summary>OK of the confirm dialog: starts the fuse of the confirmed action kind.</summary>
        private void CommitAlchAction(int actKind)
        {
            new AlchConfirmScope { pendingAct = actKind, scope = _alchScope }.OnConfirm();
        }

        private void IssueCraftRecipeInit(int recipeId, int qty)
        {
            RensarenCraftRecipeDef rec = RensarenWorldDatabase.Instance?.CraftRecipes.Find(r => r != null && r.id == recipeId);
            if (rec == null || _hud.World == null) return;
            var recipe = new AlchRecipeScope { selRec = rec, scope = new AlchemyScope { window = this } };
            if (qty >= 5) recipe.OnCraftFive();
            else recipe.OnCraftOne();
        }

        // ───────── Crafting (bodies in CraftScope) ─────────

        /// <summary>How many of the item with this code the character holds.</summary>
        private int CountOwnedByCode(string code)
        {
            var wdb = RensarenWorldDatabase.Instance;
            var ch = _hud.World?.Stats?.CharData;
            if (wdb == null || ch == null) return 0;
            return new CraftScope { window = this, wdb = wdb, ch = ch }.CountOwned(code);
        }

        private void DoCraftAction(int recipeId, int batchQty)
        {
            var wdb = RensarenWorldDatabase.Instance;
            RensarenCraftRecipeDef rec = wdb?.CraftRecipes.Find(r => r != null && r.id == recipeId);
            if (rec == null || _hud.World == null) return;
            _craftBatchQty = batchQty;
            new CraftScope { window = this, wdb = wdb, ch = _hud.World.Stats?.CharData, selRec = rec }.OnCraft();
        }

        // ───────── Stall network ─────────

        /// <summary>A filter of the stall network: its label and a box that opens list ddIndex (1 class, 2 type, 3 degree).</summary>
        private void CreateStallStyledDropdown(string name, float lblX, float y, string label, float boxX, float boxW, string value, int ddIndex)
        {
            _hud.MakeText(_stallNetContent, "Lbl" + name, new Vector2(lblX, -y), new Vector2(boxX - lblX - 4f, 22f), 10, TextAnchor.MiddleLeft, new Color(0.94f, 0.86f, 0.64f, 1f), true).text = label;
            RectTransform box = _hud.MakeBox(_stallNetContent, "Dd" + name, new Vector2(0, 1), new Vector2(0, 1), new Vector2(boxX, -y), new Vector2(boxW, 22f), new Color(0.03f, 0.035f, 0.045f, 0.98f), 1f, false);
            _hud.AddGoldBorder(box, _stallNetOpenDropdown == ddIndex ? new Color(0.92f, 0.78f, 0.34f, 0.95f) : new Color(0.5f, 0.46f, 0.32f, 0.85f));
            _hud.MakeText(box, "V", new Vector2(6f, 0f), new Vector2(boxW - 26f, 22f), 10, TextAnchor.MiddleLeft, Color.white, true).text = value;
            RectTransform arrow = _hud.MakeBox(box, "Arrow", new Vector2(1, 0.5f), new Vector2(1, 0.5f), new Vector2(-2f, 0f), new Vector2(18f, 18f), Color.white, 0.5f, false);
            Image arrowImg = arrow.GetComponent<Image>();
            arrowImg.sprite = UiSp("interface/ifcommon/com_qst_downarrow_button.png");
            if (arrowImg.sprite == null) arrowImg.color = new Color(0.7f, 0.64f, 0.44f, 0.9f);
            arrowImg.raycastTarget = false;
            box.gameObject.AddComponent<Button>().onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                _stallNetOpenDropdown = _stallNetOpenDropdown == ddIndex ? 0 : ddIndex;
                RefreshStallNetwork();
            });
        }

        private string HandleInfo(RensarenGameItemDef def)
        {
            return RensarenWorldWindowsUI.BuildItemTooltipBody(_hud.World?.Stats?.CharData, def, false);
        }

        // ───────── Fortress (bodies in FortressClosure) ─────────

        private FortressClosure FortScope()
        {
            return new FortressClosure { owner = this, ch = _hud.World?.Stats?.CharData, panel = _fortPanel, tileE = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png") };
        }

        private void FortHeader(string n, float x, float w, string lbl)
        {
            FortTableHeaderScope a = new FortTableHeaderScope { tableBox = _fortTableBox, hdrBarSp = _fortHdrBarSp };
            FortScope().MakeTableHeader(n, x, w, lbl, ref a);
        }

        private void FortGuildHdr(string n, float x, float w, string lbl)
        {
            FortGuildHeaderScope a = new FortGuildHeaderScope { gBox = _fortGuildBox, hdrBarSp = _fortHdrBarSp };
            FortScope().MakeGroupHeader(n, x, w, lbl, ref a);
        }

        private void MakeFortScheduleRow(string n, float y, string label, string val)
        {
            FortScope().MakeInfoRow(n, y, label, val);
        }

        /// <summary>Warps the player to a point of the selected fortress's city.</summary>
        private void TeleportPlayerToPos(float x, float y, float z)
        {
            RensarenWorldManager wm = _hud.World;
            List<RensarenFortressDef> forts = RensarenWorldDatabase.Instance?.Fortresses;
            if (wm == null || forts == null || _fortSelectedIdx >= forts.Count) return;
            wm.TeleportToCity(forts[_fortSelectedIdx].cityId, 0, 0, new Vector3(x, y, z));
        }

        // ───────── Mailbox ─────────

        /// <summary>The first time a character opens the mailbox it finds the welcome letter.</summary>
        private void EnsureDefaultLettersSeeded(RensarenSavedCharacter ch)
        {
            if (ch.seededDefaultLetters) return;
            ch.seededDefaultLetters = true;
            ch.letters.Add(new RensarenLetterEntry
            {
                id = NextLetterId(ch),
                sender = "[Hệ thống]",
                title = "Thư chào mừng",
                body = "Hộp thư lưu tối đa 50 thư. Nhấn [Gửi thư] để viết thư cho nhân vật khác.",
                receivedTime = FormatAuthenticLetterTime(DateTime.Now),
                attachmentClaimed = true
            });
            RensarenSaveProfileStore.Save();
        }

        private static int GetUnreadLetterCount(RensarenSavedCharacter ch)
        {
            return ch?.letters == null ? 0 : ch.letters.FindAll(l => l != null && !l.isRead).Count;
        }

        private void ClaimLetterAttachment(RensarenSavedCharacter ch, RensarenLetterEntry letter)
        {
            new LetterScope { letter = letter, mailbox = new MailboxScope { window = this, ch = ch } }.ClaimAttachment();
        }

        /// <summary>Removes the letter; the page the caller redraws picks the next selection.</summary>
        private void DeleteLetter(RensarenSavedCharacter ch, int letterId)
        {
            ch.letters.RemoveAll(l => l.id == letterId);
            RensarenSaveProfileStore.Save();
        }

        private void MailColButton(RectTransform inbox, string n, int x, int w, string lbl, Action onClick)
        {
            new MailboxScope { window = this, inboxBox = inbox, colSp = colSp }.MakeColumnButton(n, x, w, lbl, onClick);
        }

        private int NextLetterId(RensarenSavedCharacter ch)
        {
            int id = 1;
            foreach (RensarenLetterEntry l in ch.letters) id = Math.Max(id, l.id + 1);
            return id;
        }

        /// <summary>The receive time as the mailbox sorts it back (see RensarenLetterEntry.SortTimeTicks).</summary>
        private static string FormatAuthenticLetterTime(DateTime t)
        {
            return t.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // ───────── Party matching dialogs ─────────

        private void PartyBuildHeader(RectTransform dlg, Sprite keySp, int y, string title)
        {
            RectTransform key = _hud.MakeBox(dlg, "Key_" + y, new Vector2(0, 1), new Vector2(0, 1), new Vector2(14, y - 3), new Vector2(16, 16), Color.white, 1f, false);
            Image keyImg = key.GetComponent<Image>();
            keyImg.sprite = keySp;
            keyImg.raycastTarget = false;
            _hud.MakeText(dlg, "Hdr_" + y, new Vector2(34, y), new Vector2(340, 22), 11, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.62f, 1f), true).text = title;
        }

        /// <summary>
        /// Commands of the register and auto-match dialogs: "pty_modal_minimal" redraws,
        /// "pty_modal_ok" confirms the open dialog, "pty_modal_cancel" closes it.
        /// </summary>
        private void Cmd(string cmd)
        {
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            // The register dialog is rebuilt on every toggle, so what was typed is kept first.
            if (_ptmModal == 1 && _ptmRegTitleInput != null)
            {
                _ptmRegTitle = _ptmRegTitleInput.text.Trim();
                if (int.TryParse(_ptmRegMinInput.text, out int mn)) _ptmRegMinLv = Mathf.Clamp(mn, 1, 140);
                if (int.TryParse(_ptmRegMaxInput.text, out int mx)) _ptmRegMaxLv = Mathf.Clamp(mx, 1, 140);
            }
            if (cmd == "pty_modal_cancel")
            {
                _ptmModal = 0;
            }
            else if (cmd == "pty_modal_ok" && ch != null)
            {
                if (_ptmModal == 1) ConfirmPartyRegister(ch);
                else if (_ptmModal == 2) ConfirmPartyAutoMatch(ch);
                return;
            }
            RefreshPartyMatch();
        }

        private void ConfirmPartyRegister(RensarenSavedCharacter ch)
        {
            string title = _ptmRegTitle;
            if (string.IsNullOrEmpty(title)) { _hud.ShowToast("Hãy nhập tiêu đề phòng Tổ đội!", true); return; }
            PartyRoom room = _ptmModalModifyMode ? _partyRooms.Find(r => r.roomId == _ptmSelectedRoomId) : null;
            if (room == null)
            {
                room = new PartyRoom { roomId = _nextPartyRoomId++, leader = ch.characterName, leaderRace = ch.race, city = _hud.World?.CurrentCity?.name ?? "Trường An" };
                _partyRooms.Add(room);
            }
            room.title = title;
            room.purpose = _ptmRegPurpose;
            room.minLv = _ptmRegMinLv;
            room.maxLv = _ptmRegMaxLv;
            room.expShare = _ptmCreateExpShare;
            room.itemShare = _ptmCreateItemShare;
            room.maxMembers = _ptmCreateExpShare ? 8 : 4;
            _ptmModal = 0;
            if (_ptmModalModifyMode)
            {
                _hud.ShowToast("Đã cập nhật thông tin Ghép tổ đội.", true);
                RefreshPartyMatch();
                return;
            }
            JoinPartyRoomInternal(room, ch);
        }

        private void ConfirmPartyAutoMatch(RensarenSavedCharacter ch)
        {
            PartyRoom match = _partyRooms.Find(r => r != _joinedParty && r.members.Count < r.maxMembers
                && r.purpose == _ptmRegPurpose && r.expShare == _ptmCreateExpShare
                && (_ptmAutoRace < 0 || r.leaderRace == _ptmAutoRace)
                && ch.level >= r.minLv && ch.level <= r.maxLv);
            if (match == null)
            {
                _hud.ShowToast("Không tìm thấy Tổ đội phù hợp, hãy thử điều kiện khác!", true);
                return;
            }
            JoinPartyRoomInternal(match, ch);
        }
    }
}

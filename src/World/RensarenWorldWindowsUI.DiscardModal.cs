/*
 * Builds a modal that asks the player to confirm discarding either one inventory entry or the
 * whole inventory, and applies the choice. The modal root is kept in the shared _invDiscardModal
 * field, so only one exists at a time and every button can find and close it. Confirm buttons
 * change the character's inventory list, either through ItemService.DiscardOne or by removing
 * entries directly followed by RefreshAfterInventoryMutation. They then close the modal and call
 * ShowInventory to redraw. Cancel buttons pass no action, so the shared click handler only closes
 * the modal.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Data;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// An invIdx inside the inventory range opens single-item mode; any other value, such as -1
        /// or Count, opens whole-inventory mode.
        /// </summary>
        public void ShowInvDiscardModal(int invIdx)
        {
            // Dọn dẹp modal cũ nếu có
            if (_invDiscardModal != null)
            {
                // Destroy only takes effect at the end of the frame, so the field is cleared at
                // once so that later checks see no modal.
                UnityEngine.Object.Destroy(_invDiscardModal);
                _invDiscardModal = null;
            }

            var ch = _hud?.World?.Stats?.CharData;
            // The old modal is already gone here, so an empty or missing inventory just leaves no
            // modal open.
            if (ch == null || ch.inventory == null || ch.inventory.Count == 0) return;

            // Example: with 3 entries, invIdx 2 selects single-item mode and invIdx 3 selects
            // whole-inventory mode.
            bool isSpecific = invIdx >= 0 && invIdx < ch.inventory.Count;
            RensarenInvItemEntry e = isSpecific ? ch.inventory[invIdx] : null;
            RensarenGameItemDef d = e != null ? RensarenWorldDatabase.Instance.GetItem(e.itemId) : null;
            // Single-item mode needs the definition for the icon and name, so an unknown itemId
            // opens nothing.
            if (isSpecific && d == null) return;

            // Mở một cửa sổ Modal mới độc lập trên _windowsParent
            var canvasGO = new GameObject("InvDiscardModal");
            // Passing false keeps the local layout values instead of keeping a world position.
            canvasGO.transform.SetParent(_windowsParent, false);
            var canvasRT = canvasGO.AddComponent<RectTransform>();
            // The zero offsets and 0 to 1 anchors stretch the root over the whole parent, so the
            // dimmed Image covers the windows beneath and catches clicks aimed at them.
            canvasRT.anchorMin = Vector2.zero;
            canvasRT.anchorMax = Vector2.one;
            canvasRT.offsetMin = Vector2.zero;
            canvasRT.offsetMax = Vector2.zero;

            var blocker = canvasGO.AddComponent<Image>();
            blocker.color = new Color(0f, 0f, 0f, 0.45f);
            // Being the last sibling makes the modal draw above the other windows under
            // _windowsParent.
            canvasGO.transform.SetAsLastSibling();
            // The field is set before the buttons are made so that their handlers can close this
            // modal.
            _invDiscardModal = canvasGO;

            var box = _hud.MakeBox(canvasGO.transform, "ConfirmBox", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(336, 168), new Color(0.06f, 0.065f, 0.075f, 0.98f), 0.5f, false);
            box.pivot = new Vector2(0.5f, 0.5f);
            // If the tiled sprite fails to load, the box keeps the flat colour it was given in
            // MakeBox.
            var boxBg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_a.png");
            if (boxBg != null) { var boxImg = box.GetComponent<Image>(); boxImg.sprite = boxBg; boxImg.type = Image.Type.Tiled; boxImg.color = Color.white; }
            AddEdgeFrame(box, "interface/inventory/int_window_", 11, 11);

            var titleBar = _hud.MakeBox(box, "Title", new Vector2(0,1), new Vector2(1,1), new Vector2(0, -6), new Vector2(-16, 24), new Color(0.1f, 0.11f, 0.13f, 0.92f), 1, true);
            titleBar.anchoredPosition = new Vector2(8, -8);
            var titleTxt = _hud.MakeText(titleBar, "T", Vector2.zero, new Vector2(320, 24), 11, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.55f, 1f), true);
            titleTxt.fontStyle = FontStyle.Bold; titleTxt.text = isSpecific ? "Xác nhận xóa bỏ vật phẩm" : "Xác nhận xóa toàn bộ túi đồ";

            if (isSpecific)
            {
                var icBg = _hud.MakeBox(box, "IcBg", new Vector2(0,1), new Vector2(0,1), new Vector2(20, -46), new Vector2(40, 40), new Color(0.03f, 0.035f, 0.045f, 0.96f), 1, false);
                _hud.AddGoldBorder(icBg, new Color(0.62f, 0.56f, 0.34f, 0.9f));
                var ic = _hud.MakeBox(icBg, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(34, 34), Color.white, 0.5f, false);
                ic.GetComponent<Image>().sprite = UiSp(d.icon + ".ddj"); ic.GetComponent<Image>().preserveAspect = true;
                // Example: count 5 and optLevel 2 display as "name (+2) x5", while count 1 and
                // optLevel 0 display as the bare name.
                string cnt = e.count > 1 ? $" x{e.count}" : ""; string opt = e.optLevel > 0 ? $" (+{e.optLevel})" : "";
                var msgTxt = _hud.MakeText(box, "Msg", new Vector2(70, -44), new Vector2(248, 52), 10, TextAnchor.UpperLeft, Color.white, true);
                msgTxt.text = $"Bạn có chắc muốn xóa bỏ vĩnh viễn:\n<color=#ffd866><b>{d.name}{opt}{cnt}</b></color>\nkhỏi túi đồ không?";
            }
            else
            {
                var msgTxt = _hud.MakeText(box, "Msg", new Vector2(18, -44), new Vector2(300, 54), 10, TextAnchor.MiddleCenter, Color.white, true);
                msgTxt.text = $"Bạn có chắc muốn xóa bỏ <color=#ff8878><b>toàn bộ {ch.inventory.Count} vật phẩm</b></color>\nđang có trong túi đồ không?\n<color=#b8c2ce>(Hành động này không thể hoàn tác!)</color>";
            }

            // This local function adds a 32-high button anchored to the box's bottom-left corner;
            // pos is measured from that corner.
            void MakeButton(string name, Vector2 pos, float w, string label, Color txtCol, Action action)
            {
                var btnBox = _hud.MakeBox(box, name, new Vector2(0, 0), new Vector2(0, 0), pos, new Vector2(w, 32), new Color(0.1f, 0.11f, 0.13f, 0.96f), 1, false);
                _hud.AddGoldBorder(btnBox, new Color(0.56f, 0.52f, 0.4f, 0.9f));
                var btnText = _hud.MakeText(btnBox, "L", new Vector2(0, -1), new Vector2(w-8, 26), 10, TextAnchor.MiddleCenter, txtCol, true);
                btnText.fontStyle = FontStyle.Bold; btnText.text = label;
                
                var btn = btnBox.gameObject.AddComponent<Button>();
                btn.targetGraphic = btnText;
                // A null action means cancel, so the handler only destroys the modal and clears
                // the field.
                btn.onClick.AddListener(() =>
                {
                    if (action != null) action();
                    else if (_invDiscardModal != null) { UnityEngine.Object.Destroy(_invDiscardModal); _invDiscardModal = null; }
                });
            }

            if (isSpecific)
            {
                MakeButton("BtnDelOne", new Vector2(16, 18), 96, "Xóa món này", new Color(1f, 0.78f, 0.7f, 1f), delegate
                {
                    _hud.ItemService.DiscardOne(_hud, invIdx);
                    // SetActive(false) hides the modal at once, because Destroy is deferred to the
                    // end of the frame.
                    _invDiscardModal.SetActive(false); UnityEngine.Object.Destroy(_invDiscardModal); _invDiscardModal = null;
                    ShowInventory();
                });
                MakeButton("BtnDelAll", new Vector2(120, 18), 104, "Xóa sạch túi", new Color(1f, 0.56f, 0.52f, 1f), delegate
                {
                    // Removing from the end keeps the lower indices valid during the loop. There
                    // is no per-item service call here; a single refresh follows.
                    for (int i = ch.inventory.Count - 1; i >= 0; i--)
                    {
                        ch.inventory.RemoveAt(i);
                    }
                    _hud.ItemService.RefreshAfterInventoryMutation(_hud);
                    _invDiscardModal.SetActive(false); UnityEngine.Object.Destroy(_invDiscardModal); _invDiscardModal = null;
                    ShowInventory();
                });
                // A null action makes this button close the modal without changing the inventory.
                MakeButton("BtnCancel", new Vector2(232, 18), 88, "Hủy bỏ", Color.white, null);
            }
            else
            {
                MakeButton("BtnDelAllOnly", new Vector2(46, 18), 116, "Xóa toàn bộ", new Color(1f, 0.62f, 0.56f, 1f), delegate
                {
                    // The whole list is emptied directly; the refresh on the next line brings
                    // dependent state up to date with it.
                    ch.inventory.Clear();
                    _hud.ItemService.RefreshAfterInventoryMutation(_hud);
                    _invDiscardModal.SetActive(false); UnityEngine.Object.Destroy(_invDiscardModal); _invDiscardModal = null;
                    ShowInventory();
                });
                MakeButton("BtnCancel", new Vector2(178, 18), 112, "Hủy bỏ", Color.white, null);
            }
        }
    }
}

/*
 * Handles one of the four F1–F4 weapon quick slots, which act as drop targets and hover tooltips
 * but never as drag sources. The slot index points into the character's weaponQuickSlots array,
 * where an id of 0 or a missing entry means the slot is empty. Dropping an item with a positive id
 * assigns it through the world manager. Any other drop shows a toast. Either way the drop is
 * marked handled, the drag ends and all quick-bar highlights are cleared.
 */
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>Ô đổi Vũ khí nhanh F1–F4.</summary>
    public class RensarenWeaponQuickSlotHandler : MonoBehaviour,
        IDropHandler, IPointerEnterHandler, IPointerExitHandler, IRensarenHoverTooltipProvider
    {
        private RensarenWorldHudUI _hud;
        private int _slotIdx;
        private Image _bg;
        private RectTransform _rt;
        /// <summary>
        /// The resting colour is an off-white tint. HoverBg uses components above 1 for the
        /// highlight.
        /// </summary>
        private static readonly Color NormalBg = new Color(0.95f, 0.93f, 0.86f, 0.96f);
        private static readonly Color HoverBg = new Color(1.36f, 1.24f, 0.72f, 1f);

        public void Initialize(RensarenWorldHudUI hud, int slotIdx, Image bg)
        {
            _hud = hud;
            _slotIdx = slotIdx;
            _bg = bg;
            _rt = GetComponent<RectTransform>();
        }

        public bool ContainsScreenPoint(Vector2 screenPos)
        {
            if (_rt == null || !gameObject.activeInHierarchy) return false;
            return RectTransformUtility.RectangleContainsScreenPoint(_rt, screenPos, null);
        }

        public void SetDragHover(bool hovered)
        {
            if (_bg != null) _bg.color = hovered ? HoverBg : NormalBg;
        }

        public void ResetHighlight()
        {
            if (_bg != null) _bg.color = NormalBg;
        }

        private void OnDisable()
        {
            ResetHighlight();
            _hud?.RequestTooltipVerifyOrHide();
        }

        public void RefreshHoverTooltip(Vector2 screenPos)
        {
            if (RensarenUiDragManager.IsDragging) return;
            var c = _hud?.World?.Stats?.CharData;
            if (c == null) return;
            // A null array or an index past its end counts as an empty slot (id 0). Non-positive
            // ids skip the database lookup.
            int qsId = c.weaponQuickSlots != null && _slotIdx < c.weaponQuickSlots.Length ? c.weaponQuickSlots[_slotIdx] : 0;
            var item = qsId > 0 ? RensarenWorldDatabase.Instance.GetItem(qsId) : null;
            if (item != null)
            {
                var title = RensarenWorldWindowsUI.BuildItemTooltipTitle(item) + $"  <color=#ffe46b>[F{_slotIdx + 1}]</color>";
                // The third argument is true when the slotted item is the one currently worn as
                // weapon or shield.
                var body = RensarenWorldWindowsUI.BuildItemTooltipBody(c, item, c.weaponId == qsId || c.shieldId == qsId)
                    + $"\n\n<color=#ffe46b>Nhấn F{_slotIdx + 1} hoặc nhấp trái: Đổi nhanh • Chuột phải: Gỡ ô</color>";
                _hud.ShowHoverTooltip(title, body, screenPos);
                return;
            }
            // When the slot is empty, or its id no longer resolves to an item, a usage hint is
            // shown instead.
            _hud.ShowHoverTooltip(
                $"Ô đổi Vũ khí nhanh [F{_slotIdx + 1}]",
                "Kéo thả Vũ khí hoặc Khiên từ Hành trang (I) vào ô này.\nNhấn phím F1 / F2 / F3 / F4 để đổi vũ khí tức thời khi chiến đấu!",
                screenPos);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (RensarenUiDragManager.IsDragging)
            {
                // Lights up for a drag of any kind. Only the drop checks the kind.
                SetDragHover(true);
                return;
            }
            RefreshHoverTooltip(eventData != null ? eventData.position : RensarenUiDragManager.GetPointerScreenPos());
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            ResetHighlight();
            _hud?.RequestTooltipVerifyOrHide();
        }

        public void OnDrop(PointerEventData eventData)
        {
            ExecuteDropFromDragManager();
        }

        public bool ExecuteDropFromDragManager()
        {
            ResetHighlight();
            if (!RensarenUiDragManager.IsDragging || _hud?.World == null) return false;
            // The kind must equal "item" exactly, and the id must be positive.
            if (RensarenUiDragManager.DragKind == "item" && RensarenUiDragManager.DragRefId > 0)
            {
                _hud.World.AssignWeaponQuickSlot(_slotIdx, RensarenUiDragManager.DragRefId);
                RensarenUiDragManager.DropHandled = true;
            }
            else
            {
                _hud.ShowToast($"Ô F{_slotIdx + 1} chỉ nhận Vũ khí hoặc Khiên từ Hành trang!", true);
                // Marking a rejected drop as handled keeps a quick-bar source's OnEndDrag from
                // also trying its fallback drop.
                RensarenUiDragManager.DropHandled = true;
            }
            RensarenUiDragManager.EndDrag();
            _hud.ResetAllQuickBarDragHighlights();
            // Once a drag is active, this returns true whether the drop was accepted or rejected.
            return true;
        }
    }
}

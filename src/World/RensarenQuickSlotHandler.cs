/*
 * Each quick-bar slot acts both as a drag source and as a drop target. A slot's real index is page
 * * 12 + visual index. Visual indices from 8 up form the item row, and lower ones hold skills. A
 * drag starts only from a slot with a saved entry, runs through RensarenUiDragManager, and ends in
 * OnEndDrag. If no target handled the drop, OnEndDrag asks the HUD for a fallback drop.
 * ExecuteDropFromDragManager keeps items and skills in their own rows, then swaps slots or assigns
 * the dragged entry through the world manager. Every drag step moves _suppressClickUntil forward,
 * so WasRecentlyDragged can tell callers to ignore a click that follows a drag.
 */
using System;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>Ô thanh phím tắt: nguồn kéo / đích thả (hàng Vật phẩm và 2 hàng Kỹ năng).</summary>
    public class RensarenQuickSlotHandler : MonoBehaviour,
        IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler,
        IPointerEnterHandler, IPointerExitHandler, IRensarenHoverTooltipProvider
    {
        /// <summary>
        /// Example: page 2 with visual index 9 gives slot 2 * 12 + 9 = 33.
        /// </summary>
        private const int SlotsPerPage = 12;
        /// <summary>
        /// Visual indices from 8 up are the item row. The item number there is the visual index
        /// minus 7, so index 10 is item #3.
        /// </summary>
        private const int ItemRowStart = 8;

        private RensarenWorldHudUI _hud;
        private int _visualIdx;
        private Image _bg;
        private Image _icon;
        private RectTransform _rt;

        /// <summary>
        /// True only while a drag that this slot started is running, so OnDrag and OnEndDrag act
        /// only for the source slot.
        /// </summary>
        private bool _didDrag;
        /// <summary>
        /// Measured in unscaled time, so a changed Time.timeScale does not stretch or shrink the
        /// window.
        /// </summary>
        private float _suppressClickUntil;
        private static readonly Color NormalBg = Color.white;
        private static readonly Color HoverBg = new Color(1.36f, 1.24f, 0.8f, 1f);

        public void Initialize(RensarenWorldHudUI hud, int visualIdx, Image bg, Image icon)
        {
            _hud = hud;
            _visualIdx = visualIdx;
            _bg = bg;
            _icon = icon;
            _rt = GetComponent<RectTransform>();
        }

        public bool WasRecentlyDragged()
        {
            return Time.unscaledTime < _suppressClickUntil;
        }

        public bool ContainsScreenPoint(Vector2 screenPos)
        {
            if (_rt == null || !gameObject.activeInHierarchy) return false;
            // Passing a null camera treats the rect as part of a Screen Space - Overlay canvas.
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
            // Clears the drag flag so a drag cut short by deactivation is not carried into the
            // next OnEndDrag.
            _didDrag = false;
            _hud?.RequestTooltipVerifyOrHide();
        }

        public void OnBeginDrag(PointerEventData eventData)
        {
            // Only the left button starts a drag. A null event is let through.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left) return;

            if (_hud?.World?.Stats?.CharData == null) return;
            int srcSlot = _hud.CurrentQuickPage * SlotsPerPage + _visualIdx;
            RensarenQuickSlotEntry rec = _hud.World.Stats.CharData.quickSlots.Find(q => q.slot == srcSlot);
            // An empty slot has no entry, so it cannot be dragged.
            if (rec == null) return;

            _didDrag = true;
            // The click-suppression window is 0.35 s at the start of a drag, 0.25 s after each
            // drag step, and 0.16 s after the drag ends or a drop lands.
            _suppressClickUntil = Time.unscaledTime + 0.35f;

            Sprite dragSpr = _icon != null ? _icon.sprite : null;
            RensarenUiDragManager.BeginDrag(_hud, rec.kind, rec.refId, dragSpr, srcSlot, eventData, -1, true);
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (_didDrag)
            {
                _suppressClickUntil = Time.unscaledTime + 0.25f;
                RensarenUiDragManager.UpdateDrag(eventData);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            ResetHighlight();
            if (_didDrag)
            {
                _didDrag = false;
                _suppressClickUntil = Time.unscaledTime + 0.16f;

                // Still dragging with no target having set DropHandled means the release missed
                // every target. The HUD then tries a drop at the release position.
                if (RensarenUiDragManager.IsDragging && !RensarenUiDragManager.DropHandled && eventData != null)
                {
                    _hud?.TryCompleteFallbackDrop(eventData.position);
                }

                _hud?.ResetAllQuickBarDragHighlights();
                RensarenUiDragManager.EndDrag();
                _hud?.Windows?.FlushDeferredRefreshes();
            }
        }

        public void RefreshHoverTooltip(Vector2 screenPos)
        {
            if (RensarenUiDragManager.IsDragging) return;
            if (_hud?.World?.Stats?.CharData == null) return;

            RensarenSavedCharacter c = _hud.World.Stats.CharData;
            int srcSlot = _hud.CurrentQuickPage * SlotsPerPage + _visualIdx;
            RensarenQuickSlotEntry rec = c.quickSlots.Find(q => q.slot == srcSlot);

            // A tooltip for a filled slot is built only for entries that are not skills. Skill
            // entries, a failed build, and empty skill-row slots show nothing from here.
            if (rec != null && !string.Equals(rec.kind, "skill", StringComparison.OrdinalIgnoreCase))
            {
                if (RensarenWorldWindowsUI.BuildQuickSlotTooltip(c, rec, out string title, out string body))
                {
                    _hud.ShowHoverTooltip(title, body, screenPos);
                    return;
                }
            }
            else if (rec == null && _visualIdx >= ItemRowStart)
            {
                // The hint tooltip appears only for empty slots in the item row.
                int itemNo = _visualIdx - ItemRowStart + 1;
                _hud.ShowHoverTooltip(
                    $"Ô Vật phẩm nhanh #{itemNo}",
                    "Hàng ô này dành riêng cho Vật phẩm.\nKéo thả Thuốc HP/MP, Cuộn Hồi Thành, Vạn Năng Đan hoặc Vật phẩm từ Hành trang (I) vào đây.",
                    screenPos);
            }
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (RensarenUiDragManager.IsDragging)
            {
                bool isItemRow = _visualIdx >= ItemRowStart;
                bool isItemDrag = string.Equals(RensarenUiDragManager.DragKind, "item", StringComparison.OrdinalIgnoreCase);

                // The slot lights up only when the drag fits its row: an item drag over the item
                // row, or any other kind over the skill rows. No tooltip is shown during a drag.
                if (isItemRow == isItemDrag)
                {
                    SetDragHover(true);
                }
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
            // Returns false when no drag is active or there is no world, which tells the caller
            // nothing was done.
            if (!RensarenUiDragManager.IsDragging || _hud?.World == null) return false;

            // STRICT SEGREGATION ENFORCEMENT:
            bool isItemRow = _visualIdx >= ItemRowStart;
            bool isItemDrag = string.Equals(RensarenUiDragManager.DragKind, "item", StringComparison.OrdinalIgnoreCase);
            bool isSkillDrag = string.Equals(RensarenUiDragManager.DragKind, "skill", StringComparison.OrdinalIgnoreCase);

            // Each rejection below still sets DropHandled, so the source's OnEndDrag skips the
            // fallback drop, then ends the drag and clears the highlights.
            if (isItemRow && !isItemDrag)
            {
                _hud.ShowToast("Hàng ô trên cùng chỉ dành cho Vật phẩm! Hãy kéo Kỹ năng vào 2 dòng ô bên dưới.", true);
                RensarenUiDragManager.DropHandled = true;
                RensarenUiDragManager.EndDrag();
                _hud.ResetAllQuickBarDragHighlights();
                _suppressClickUntil = Time.unscaledTime + 0.16f;
                return true;
            }
            // A kind that is neither "item" nor "skill" is rejected on every row.
            if (!isItemRow && !isSkillDrag)
            {
                _hud.ShowToast("2 dòng ô bên dưới chỉ dành cho Kỹ năng! Hãy kéo Vật phẩm vào hàng ô trên cùng.", true);
                RensarenUiDragManager.DropHandled = true;
                RensarenUiDragManager.EndDrag();
                _hud.ResetAllQuickBarDragHighlights();
                _suppressClickUntil = Time.unscaledTime + 0.16f;
                return true;
            }

            // Only item drags from outside the quick bar must carry DragCanBindQuick. Items moved
            // between quick slots skip this check.
            if (isItemDrag && RensarenUiDragManager.DragFromQuickSlot < 0 && !RensarenUiDragManager.DragCanBindQuick)
            {
                _hud.ShowToast("Vật phẩm này không thể gán vào ô vật phẩm!", true);
                RensarenUiDragManager.DropHandled = true;
                RensarenUiDragManager.EndDrag();
                _hud.ResetAllQuickBarDragHighlights();
                _suppressClickUntil = Time.unscaledTime + 0.16f;
                return true;
            }

            int actualSlot = _hud.CurrentQuickPage * SlotsPerPage + _visualIdx;

            if (RensarenUiDragManager.DragFromQuickSlot >= 0)
            {
                bool srcIsItemRow = RensarenWorldManager.IsQuickSlotItemRow(RensarenUiDragManager.DragFromQuickSlot);
                // A move between slots is also refused when the source slot is in the other row,
                // so a swap never crosses between rows.
                if (srcIsItemRow != isItemRow)
                {
                    _hud.ShowToast(isItemRow ? "Hàng ô trên cùng chỉ dành cho Vật phẩm!" : "2 dòng ô bên dưới chỉ dành cho Kỹ năng!", true);
                    RensarenUiDragManager.DropHandled = true;
                    RensarenUiDragManager.EndDrag();
                    _hud.ResetAllQuickBarDragHighlights();
                    _suppressClickUntil = Time.unscaledTime + 0.16f;
                    return true;
                }
                _hud.World.SwapQuickSlots(RensarenUiDragManager.DragFromQuickSlot, actualSlot);
            }
            else
            {
                // New entries replace the slot's binding through the world manager. The toast
                // shows the number within the row: visual index + 1 for skills, or visual index -
                // 7 for items.
                _hud.World.AssignQuickSlot(actualSlot, RensarenUiDragManager.DragKind, RensarenUiDragManager.DragRefId);
                if (isSkillDrag)
                {
                    RensarenSkillDef skd = RensarenWorldDatabase.Instance.GetSkill(RensarenUiDragManager.DragRefId);
                    if (skd != null) _hud.ShowToast($"Đã gán {skd.name} vào ô kỹ năng {_visualIdx + 1}!", true);
                }
                else if (isItemDrag)
                {
                    RensarenGameItemDef itd = RensarenWorldDatabase.Instance.GetItem(RensarenUiDragManager.DragRefId);
                    if (itd != null) _hud.ShowToast($"Đã gán {itd.name} vào ô vật phẩm {_visualIdx - ItemRowStart + 1}!", true);
                }
            }

            // Only the success path plays the click sound. Both paths mark the drop handled before
            // ending the drag.
            RensarenUiDragManager.DropHandled = true;
            RensarenAudioManager.Instance?.PlayUiClick();
            RensarenUiDragManager.EndDrag();
            _hud.ResetAllQuickBarDragHighlights();
            _suppressClickUntil = Time.unscaledTime + 0.16f;
            return true;
        }
    }
}

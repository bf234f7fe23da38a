/*
 * Shows a generic hover tooltip for a HUD block. Its title, body and optional sign path come from
 * delegates passed to Configure, so the text is read again on every hover. Pointer enter asks the
 * HUD to show the tooltip at the pointer. Pointer exit and disabling the component ask the HUD to
 * verify or hide it. The static ShouldSuppressOnMobileTap is a name check for HUD objects that
 * should get no tap tooltip on mobile.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace RENSAREN.World
{
    /// <summary>Tooltip đơn giản cho các khối HUD chưa gắn tooltip riêng.</summary>
    public class RensarenHudSimpleTooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IRensarenHoverTooltipProvider
    {
        private RensarenWorldHudUI _hud;
        private Func<string> _getTitle;
        private Func<string> _getBody;
        private Func<string> _getSignPath;

        /// <summary>Mobile: không tap-tooltip trên tiền tệ / HUD phụ trợ (TopBar, Auto…).</summary>
        public static bool ShouldSuppressOnMobileTap(GameObject go)
        {
            if (go == null) return false;
            // A null name is treated as empty, so it matches none of the checks below.
            string n = go.name ?? "";
            // The prefix test ignores case, but the button names below must match exactly,
            // including case.
            if (n.StartsWith("TopBarV2_", StringComparison.OrdinalIgnoreCase)) return true;
            return n == "BtnMainAttack" || n == "BtnTargetCross" || n == "BtnHudAuto" || n == "BtnHudAutoCfg"
                || n == "BtnHudPkMode" || n == "BtnHudNasrun" || n == "BtnHudMailbox" || n == "BtnHudFanpage" || n == "BtnHudWebsite";
        }

        public void Configure(RensarenWorldHudUI hud, Func<string> getTitle, Func<string> getBody, Func<string> getSignPath = null)
        {
            _hud = hud;
            _getTitle = getTitle;
            _getBody = getBody;
            _getSignPath = getSignPath;
        }

        public void RefreshHoverTooltip(Vector2 screenPos)
        {
            // Nothing is shown while a UI drag is active, or before Configure has supplied both
            // the HUD and a title getter. A missing body getter gives an empty body, and a missing
            // sign-path getter passes null.
            if (RensarenUiDragManager.IsDragging || _hud == null || _getTitle == null) return;
            _hud.ShowHoverTooltip(_getTitle(), _getBody != null ? _getBody() : "", screenPos, _getSignPath != null ? _getSignPath() : null);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            // If the event has no data, the drag manager's pointer position is used instead.
            RefreshHoverTooltip(eventData != null ? eventData.position : RensarenUiDragManager.GetPointerScreenPos());
        }

        public void OnPointerDown(PointerEventData eventData)
        {
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            _hud?.RequestTooltipVerifyOrHide();
        }

        private void OnDisable()
        {
            // Also asks for a check when the block is deactivated, so a tooltip it opened is not
            // left on screen.
            _hud?.RequestTooltipVerifyOrHide();
        }
    }
}

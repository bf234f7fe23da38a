using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// Optional panel/widget hook for hover tooltips.
    /// </summary>
    public interface IRensarenHoverTooltipProvider
    {
        /// <summary>
        /// screenPos is a Unity screen-space position passed in by the caller on each hover
        /// refresh.
        /// </summary>
        void RefreshHoverTooltip(Vector2 screenPos);
    }
}

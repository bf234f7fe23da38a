/*
 * Builds a modal yes/no dialog on the world HUD canvas with the HUD's own box, text and button
 * makers. Both buttons destroy the whole dialog, so each Show call lasts until one button is
 * pressed.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>Yes/no box over the HUD; the accept action runs only from the accept button.</summary>
    public static class ConfirmDialogUI
    {
        public static void Show(RensarenWorldHudUI ui, string title, string message, string acceptLabel, string declineLabel, Action onAccept)
        {
            // Without a HUD canvas nothing is shown, and onAccept is never called.
            if (ui == null || ui.CanvasComp == null) return;
            // Full-screen dimmer that also blocks clicks to the windows underneath.
            RectTransform root = ui.MakeBox(ui.CanvasComp.transform, "ConfirmDialog", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0f, 0f, 0f, 0.45f), 0.5f);
            // With the 0..1 anchors, zero offsets stretch the dimmer exactly over the canvas.
            root.offsetMin = Vector2.zero;
            root.offsetMax = Vector2.zero;
            // As last sibling it draws above every HUD window already there, so it takes clicks
            // first.
            root.SetAsLastSibling();

            RectTransform box = ui.MakeBox(root, "Box", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(320f, 150f), new Color(0.06f, 0.065f, 0.075f, 0.98f), 0.5f);
            ui.AddGoldBorder(box, new Color(0.62f, 0.56f, 0.34f, 0.9f));
            Text t = ui.MakeText(box, "Title", new Vector2(0f, -8f), new Vector2(320f, 22f), 12, TextAnchor.MiddleCenter, new Color(1f, 0.9f, 0.55f, 1f), true);
            t.fontStyle = FontStyle.Bold;
            t.text = title;
            ui.MakeText(box, "Msg", new Vector2(14f, -36f), new Vector2(292f, 64f), 11, TextAnchor.UpperCenter, Color.white, true).text = message;

            Color btnCol = new Color(0.16f, 0.15f, 0.12f, 0.96f);
            // The dialog is destroyed before onAccept runs, so the callback may open a new dialog;
            // Unity removes the old one at frame end.
            ui.MakeButton(box, "BtnAccept", new Vector2(40f, -110f), new Vector2(110f, 26f), acceptLabel, () => { UnityEngine.Object.Destroy(root.gameObject); onAccept?.Invoke(); }, btnCol, 11);
            ui.MakeButton(box, "BtnDecline", new Vector2(170f, -110f), new Vector2(110f, 26f), declineLabel, () => UnityEngine.Object.Destroy(root.gameObject), btnCol, 11);
        }
    }
}

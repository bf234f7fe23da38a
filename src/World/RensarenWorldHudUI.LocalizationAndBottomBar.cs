/*
 * Re-applies the current language to the world database and then to every language-dependent HUD
 * text: chat, quest tracker, target window, zone header, 3D nameplates and the root canvas tree.
 * The database goes first so that each later refresh reads text in the new language. The same pass
 * ends by redrawing the bottom bar, where ping, FPS, local clock and weather each get a colour and
 * icon chosen by threshold bands. Static helpers look up quick-slot entries and assign UI values
 * only when they differ.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        public void RefreshOpenWindowsIfAny()
        {
            // Does nothing while the window manager has not been created.
            _windows?.RefreshOpenWindows();
        }

        // ═══════════════════════════════════════════════════════════════════
        //  Reaplica el idioma actual a la base de datos y a los textos del HUD.
        // ═══════════════════════════════════════════════════════════════════
        public void RefreshHudLocalization()
        {
            var db = RensarenWorldDatabase.Instance;
            // With no database instance this step is skipped, but the refreshes below still run
            // against whatever text is already loaded.
            db?.ApplyLanguage(RensarenLocalization.CurrentLanguageId);

            // Refrescar textos derivados de catálogos.
            SetChatSendChannel(_chatSendChannel);
            RebuildChatLogDisplay();
            RefreshQuestTracker();
            RefreshTargetWindow();
            RefreshZoneHeader();

            // Nameplates 3D: NPCs / mobs / mascota.
            if (World != null)
            {
                // Either list may be null, and null entries are skipped, so partly torn-down
                // worlds do not throw.
                if (World.ActiveMobs != null)
                    for (int i = 0; i < World.ActiveMobs.Count; i++)
                        World.ActiveMobs[i]?.RefreshNameplateText();
                if (World.ActiveNpcs != null)
                    for (int i = 0; i < World.ActiveNpcs.Count; i++)
                        World.ActiveNpcs[i]?.RefreshNameplateText();
                World.CompanionCtrl?.RefreshPetNameplateText();
            }
            // Runs even when World is null, since loot drops are refreshed through a static call.
            RensarenWorldLootDrop.RefreshAllNameplates();

            // Reaplica {tag} a los hijos del Canvas raíz: ventanas construidas,
            // botones del HUD, etc.
            if (CanvasComp != null)
                RensarenLocalization.ApplyToHierarchy(CanvasComp.transform, true);

            // Runs last, after the canvas pass, so the telemetry texts keep their colour markup.
            RefreshBottomBarTelemetry();
        }

        // ═══════════════════════════════════════════════════════════════════
        //  Telemetría visual del HUD inferior (icono + texto).
        // ═══════════════════════════════════════════════════════════════════
        public void RefreshBottomBarTelemetry()
        {
            if (_hudTelPingText != null)
            {
                // Bands are below 55, below 110, below 160, else red; for example 80 ms shows
                // yellow.
                string c = _simPingMs < 55 ? "#6eff9c" : _simPingMs < 110 ? "#ffd966" : _simPingMs < 160 ? "#ffa240" : "#ff6e6e";
                _hudTelPingText.text = "<color=" + c + ">" + _simPingMs + "ms</color>";
                // With fewer than four sprites the icon is left as it was. The best band maps to
                // the highest index, so 80 ms picks index 2.
                if (_hudTelPingIcon != null && _telPingIcons != null && _telPingIcons.Length >= 4)
                {
                    int tIdx = _simPingMs < 55 ? 3 : _simPingMs < 110 ? 2 : _simPingMs < 160 ? 1 : 0;
                    _hudTelPingIcon.sprite = _telPingIcons[tIdx];
                }
            }
            if (_hudTelFpsText != null)
            {
                // For example, 45 FPS fails the 50 check, passes 30, and shows yellow with icon
                // index 1.
                string c = _curFps >= 50 ? "#7eeeff" : _curFps >= 30 ? "#ffd966" : "#ff6e6e";
                _hudTelFpsText.text = "<color=" + c + ">" + _curFps + " FPS</color>";
                if (_hudTelFpsIcon != null && _telFpsIcons != null && _telFpsIcons.Length >= 3)
                {
                    int tIdx = _curFps >= 50 ? 2 : _curFps >= 30 ? 1 : 0;
                    _hudTelFpsIcon.sprite = _telFpsIcons[tIdx];
                }
            }
            if (_hudTelClockText != null)
            {
                var dt = DateTime.Now;
                int hour = dt.Hour;
                // Hours 5–10 give 0, 11–16 give 1, 17–18 give 2, and 19–4 give 3; for example
                // 18:30 gives 2.
                int tIdx = (hour >= 5 && hour < 11)  ? 0
                         : (hour >= 11 && hour < 17) ? 1
                         : (hour >= 17 && hour < 19) ? 2
                         : 3;
                // Bands 0 and 1 share the same colour; only the icon tells them apart.
                string c = tIdx == 3 ? "#b8dcff" : tIdx == 2 ? "#ffb07a" : "#ffe79c";
                _hudTelClockText.text = "<color=" + c + ">" + dt.ToString("HH:mm:ss") + "</color>";
                if (_hudTelClockIcon != null && _telClockIcons != null && _telClockIcons.Length >= 4)
                    _hudTelClockIcon.sprite = _telClockIcons[tIdx];
            }
            // Without a weather system instance the badge keeps its previous text.
            if (_hudTelWeatherText != null && RensarenWeatherSystem.Instance != null)
                _hudTelWeatherText.text = RensarenWeatherSystem.Instance.GetHudWeatherBadge();
        }

        // ═══════════════════════════════════════════════════════════════════
        //  Helpers
        // ═══════════════════════════════════════════════════════════════════
        private static RensarenQuickSlotEntry FindQuickSlotEntry(RensarenSavedCharacter ch, int slotIdx)
        {
            // A null character or slot list yields null.
            if (ch?.quickSlots == null) return null;
            var list = ch.quickSlots;
            for (int i = 0; i < list.Count; i++)
            {
                var e = list[i];
                // Null entries are skipped and the first entry with the slot wins, so later
                // duplicates are ignored.
                if (e != null && e.slot == slotIdx) return e;
            }
            return null;
        }

        // Setters diff-aware: evitan re-asignar valores idénticos a cada frame.
        private static void SetColorIfChanged(Graphic g, Color c) { if (g != null && g.color != c) g.color = c; }
        /// <summary>
        /// Uses an ordinal comparison, so the text is replaced only when a character actually
        /// differs.
        /// </summary>
        private static void SetTextIfChanged (Text t, string s)   { if (t != null && !string.Equals(t.text, s, StringComparison.Ordinal)) t.text = s; }
    }
}

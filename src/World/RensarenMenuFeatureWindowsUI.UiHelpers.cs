/*
 * Builds small uGUI pieces for the feature windows and gathers the pet items a character owns.
 * Each draw helper asks _hud for a box, puts a sprite from UiSp on it with a plain colour
 * fallback, adds a label, and hooks a Button that plays the UI click sound and then runs the
 * caller's action. The look is set once, when the piece is drawn, and no click handler here
 * changes it. CollectOwnedCosBySubType looks at the active item id first, then at each inventory
 * entry, and keeps each matching pet item once.
 */
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>
    /// Primitivos de UI em estilo Pk2 para janelas de funções (liga baseada em
    /// ref_client/Media/interface/ifcommon/com_radiobutton_*.ddj2,
    /// com_checkbutton_*.ddj2 e molduras 256×256 de interface/pet, interface/animal).
    /// </summary>
    public partial class RensarenMenuFeatureWindowsUI
    {
        /// <summary>
        /// Radio estilo Pk2 (com_radiobutton_on/off) + label; toda a linha é clicável.
        /// </summary>
        private void DrawPk2Radio(Transform parent, string name, Vector2 pos, float width, string label, bool selected, System.Action onClick)
        {
            // The row box is nearly transparent (alpha 0.001), so it stays invisible but still
            // catches clicks across the whole 20-unit row for the Button added below.
            RectTransform row = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, new Vector2(width, 20f), new Color(0f, 0f, 0f, 0.001f), 1f);
            Image ic = _hud.MakeBox(row, "Ic", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0f), new Vector2(16f, 16f), Color.white, 0.5f).GetComponent<Image>();
            ic.sprite = UiSp(selected
                ? "interface/ifcommon/com_radiobutton_on.png"
                : "interface/ifcommon/com_radiobutton_off.png");
            ic.preserveAspect = true;
            // The icon takes no raycasts, so clicks on it fall through to the row box.
            ic.raycastTarget = false;
            // The label starts 20 units in, past the 16-unit icon, and is 20 units narrower, so it
            // ends at the row's right edge. A selected row gets a warmer colour.
            Text lbl = _hud.MakeText(row, "Lbl", new Vector2(20f, 0f), new Vector2(width - 20f, 20f), 10, TextAnchor.MiddleLeft,
                selected ? new Color(1f, 0.95f, 0.72f, 1f) : new Color(0.84f, 0.85f, 0.88f, 1f));
            lbl.text = label;
            Button btn = row.gameObject.AddComponent<Button>();
            // Both calls are null-conditional: with no audio manager only the action runs, and
            // with a null onClick only the sound plays. The icon and colour stay as drawn until
            // the caller redraws.
            btn.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });
        }

        /// <summary>
        /// Checkbox estilo Pk2 (com_checkbutton_on/off) + label; toda a linha é clicável.
        /// </summary>
        private void DrawPk2Check(Transform parent, string name, Vector2 pos, float width, string label, bool isOn, System.Action onClick, int fontSize = 10)
        {
            // Row height follows the font: 11 or larger gives 20, and the default 10 gives 18. The
            // label below uses the same height.
            float rowH = fontSize >= 11 ? 20f : 18f;
            RectTransform row = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, new Vector2(width, rowH), new Color(0f, 0f, 0f, 0.001f), 1f);
            Image ic = _hud.MakeBox(row, "Ic", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0f), new Vector2(16f, 16f), Color.white, 0.5f).GetComponent<Image>();
            ic.sprite = UiSp(isOn
                ? "interface/ifcommon/com_checkbutton_on.png"
                : "interface/ifcommon/com_checkbutton_off.png");
            ic.preserveAspect = true;
            ic.raycastTarget = false;
            Text lbl = _hud.MakeText(row, "Lbl", new Vector2(20f, 0f), new Vector2(width - 20f, rowH), fontSize, TextAnchor.MiddleLeft,
                isOn ? new Color(1f, 0.95f, 0.72f, 1f) : new Color(0.84f, 0.86f, 0.88f, 1f));
            lbl.text = label;
            Button btn = row.gameObject.AddComponent<Button>();
            btn.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });
        }

        /// <summary>
        /// Barra de stats estilo Pk2 (Dialog_CharacterInfo): nome à esquerda,
        /// barra de fundo + fill + valor centralizados à direita (textura nativa).
        /// </summary>
        private void DrawCosStatGaugeRow(Transform parent, string name, Vector2 pos, string label,
            string gaugeSpritePath, float fill01, string centerValText, Color? labelColor = null)
        {
            // Pk2 pt_stat_window.ddj: barra ornada 256×32 — label à esquerda dentro da
            // moldura, fill pt_stat_gage_red/blue e valor centralizados.
            float w = 284f, h = 24f;
            // The row has a fixed size of 284×24, anchored top-left at pos.
            RectTransform rowBox = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, new Vector2(w, h), Color.white, 1f);
            Image barFrame = rowBox.GetComponent<Image>();
            Sprite frame = UiSp("interface/pet/pt_stat_window.png");
            // If the frame sprite cannot be loaded, the row falls back to a dark flat colour.
            if (frame != null)
            {
                barFrame.sprite = frame;
            }
            else
            {
                barFrame.color = new Color(0.06f, 0.065f, 0.08f, 0.96f);
            }
            barFrame.raycastTarget = false;

            Text lbl = _hud.MakeText(rowBox, "Lbl", new Vector2(10f, -5f), new Vector2(36f, 14f), 10, TextAnchor.MiddleLeft,
                labelColor ?? new Color(0.95f, 0.9f, 0.74f, 1f));
            lbl.fontStyle = FontStyle.Bold;
            lbl.text = label;

            // fill01 is clamped to 0..1. For example, 0.5 gives a fill 114 wide (228 × 0.5), and
            // 1.4 clamps to the full 228.
            float fw01 = Mathf.Clamp01(fill01);
            // At 0.001 or less no fill object is made at all, so an empty gauge shows only the
            // frame.
            if (fw01 > 0.001f)
            {
                // The track runs from x 51 to 279, inside the 284-wide row.
                Image fill = _hud.MakeBox(rowBox, "Fill", new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(51f, -6f), new Vector2(228f * fw01, 12f), Color.white, 1f).GetComponent<Image>();
                fill.sprite = UiSp(gaugeSpritePath);
                // If the gauge sprite is missing, the fill is drawn flat red.
                if (fill.sprite == null)
                {
                    fill.color = new Color(0.84f, 0.25f, 0.24f, 1f);
                }

                fill.raycastTarget = false;
            }

            // The value text spans x 54 to 276 and is centred over the fill track.
            _hud.MakeText(rowBox, "Val", new Vector2(54f, -5f), new Vector2(222f, 14f), 10, TextAnchor.MiddleCenter, Color.white).text = centerValText;
        }

        /// <summary>
        /// Slot Pk2 estilo "back of CosCmd management" (am_ctrl_window_back /
        /// am_ctrl_window_middle) com ícone grande e foco visual por borda dourada.
        /// </summary>
        private void DrawPk2CosCmdSlot(Transform parent, string name, Vector2 pos, string framePath, string iconPath,
            string tipTitle, string tipDesc, System.Action onClick, bool activeGlow = false)
        {
            // The slot is a 36×36 box anchored top-left at pos.
            RectTransform box = _hud.MakeBox(parent, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, new Vector2(36f, 36f), Color.white, 1f);
            Image bg = box.GetComponent<Image>();
            // Frame lookup goes framePath first, then am_ctrl_window_middle. If neither loads, the
            // box gets a flat colour and a muted gold border.
            bg.sprite = UiSp(framePath) ?? UiSp("interface/animal/am_ctrl_window_middle.png");
            if (bg.sprite == null)
            {
                bg.color = new Color(0.08f, 0.085f, 0.1f, 0.96f);
                _hud.AddGoldBorder(box, new Color(0.55f, 0.48f, 0.28f, 0.85f));
            }
            else if (activeGlow)
            {
                // The tint is applied only when activeGlow is set and a frame sprite exists.
                bg.color = new Color(1.18f, 1.12f, 0.78f, 1f);
            }

            // The 26×26 icon is centred, which leaves 5 units of frame on each side.
            Image icon = _hud.MakeBox(box, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(26f, 26f), Color.white, 0.5f).GetComponent<Image>();
            icon.sprite = UiSp(iconPath);
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            if (activeGlow)
            {
                _hud.AddGoldBorder(box, new Color(1f, 0.9f, 0.42f, 0.92f)); // foco / slot ativo
            }

            Button b = box.gameObject.AddComponent<Button>();
            b.onClick.AddListener(() =>
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                onClick?.Invoke();
            });

            RensarenHudSimpleTooltip tt = box.gameObject.AddComponent<RensarenHudSimpleTooltip>();
            // The tooltip getters return the title and text captured when the slot was drawn.
            tt.Configure(_hud, () => tipTitle, () => tipDesc, null);
        }

        /// <summary>
        /// Coleciona, sem duplicar, os cosmos do jogador do subtipo pedido
        /// (ativo + inventário).
        /// </summary>
        private List<RensarenGameItemDef> CollectOwnedCosBySubType(RensarenSavedCharacter ch, string subType, int activeId)
        {
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            List<RensarenGameItemDef> owned = new List<RensarenGameItemDef>();
            // Only items in the "pet" slot qualify. "transport_pet" and "mount_pet" use the
            // companion controller's checks. Any other subType must match exactly and must be
            // neither transport nor mount.
            bool Matches(RensarenGameItemDef d)
            {
                if (d == null || d.slot != "pet")
                    return false;
                if (subType == "transport_pet")
                    return RensarenCompanionController.IsTransportPetItem(d);
                if (subType == "mount_pet")
                    return RensarenCompanionController.IsMountPetItem(d);
                return !RensarenCompanionController.IsTransportPetItem(d)
                       && !RensarenCompanionController.IsMountPetItem(d)
                       && d.subType == subType;
            }

            // An id of 0 or below is skipped. So is any item Matches rejects, including a null
            // definition, and any id already in the list.
            void TryAdd(int id)
            {
                if (id <= 0) return;
                RensarenGameItemDef d = wdb.GetItem(id);
                if (!Matches(d)) return;
                if (owned.Exists(x => x.id == d.id)) return;
                owned.Add(d);
            }

            // When the active item matches, it is always first in the list. After it, inventory
            // items follow in inventory order. With a null inventory, the list holds at most the
            // active item.
            TryAdd(activeId);
            if (ch.inventory != null)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    TryAdd(ch.inventory[i].itemId);
                }
            }

            return owned;
        }
    }
}

/*
 * Builds the inventory window's body: a row of three page tabs, a bag panel with a 4-column slot
 * grid and a gold bar, and a paper-doll panel with a 3D preview and rotate buttons. Boxes and
 * labels come from _hud's MakeBox/MakeText, and sprites come from UiSp. Where UiSp returns null, a
 * box keeps its flat fill colour. The tab widgets, grid parent, gold text, preview image and
 * paper-doll root are stored in fields of the partial class, so other code can fill slots, update
 * gold and switch pages. Tab clicks go to SetInventoryPage, and rotate clicks go to the preview
 * stage.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    /// <summary>
    /// Vỏ hành trang / trang bị — lưới 4 cột, vùng paper-doll với xem trước 3D, thanh tiền.
    /// </summary>
    public partial class RensarenWorldWindowsUI
    {
        private void BuildInventoryBody(RectTransform body)
        {
            // The bag panel and the paper-doll box share one tiled background sprite.
            Sprite bg = UiSp("interface/ifcommon/bg_tile/com_bg_tile_d.png");
            Sprite tOn = UiSp("interface/ifcommon/com_tab_on.png");
            Sprite tOff = UiSp("interface/ifcommon/com_tab_off.png");
            string[] pageLabels = { "Trang 1", "Trang 2", "Trang 3" };
            // Each tab is 74 px wide on a 76 px step, so tab 3 (pi = 2) starts at x = 6 + 152 =
            // 158. The _invPageBgs, _invPageLbls and _invPageBtns arrays need at least three
            // entries.
            for (int pi = 0; pi < 3; pi++)
            {
                // A C# for-loop variable is shared by every closure that captures it. Without this
                // copy, every tab click and tooltip would see the final value 3 instead of its own
                // page.
                int pageIdx = pi;
                RectTransform tabRt = _hud.MakeBox(body, $"InvPageTab_{pi + 1}", new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(6f + pi * 76f, -2f), new Vector2(74f, 25f), Color.white, 1f, false);
                Image img = tabRt.GetComponent<Image>();
                // Only the tab matching _invPage at build time gets the "on" sprite.
                img.sprite = pi == _invPage ? tOn : tOff;
                if (img.sprite != null)
                {
                    // Slicing is only turned on when the sprite has a border; a borderless sprite
                    // would gain nothing from it.
                    if (img.sprite.border.sqrMagnitude > 0.1f)
                        img.type = Image.Type.Sliced;
                }

                // White lets the sprite show in its own colours, while the dark fill stands in
                // when no sprite loaded.
                img.color = img.sprite != null ? Color.white : new Color(0.14f, 0.16f, 0.22f, 0.96f);
                _invPageBgs[pi] = img;
                Text lbl = _hud.MakeText(tabRt, "Lbl", Vector2.zero, new Vector2(74f, 24f), 10, TextAnchor.MiddleCenter, Color.white, true);
                lbl.fontStyle = FontStyle.Bold;
                lbl.text = pageLabels[pi];
                _invPageLbls[pi] = lbl;
                Button b = tabRt.gameObject.AddComponent<Button>();
                b.targetGraphic = img;
                b.onClick.AddListener(() => SetInventoryPage(pageIdx));
                tabRt.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(
                    _hud,
                    () => pageIdx == 0 ? "Hành trang — Trang 1" : "Hành trang — Trang " + (pageIdx + 1),
                    () => "Thùng đồ đồng bộ máy chủ: trang 1, 2, 3 (mục 30 slot từ máy chủ).",
                    null);
                _invPageBtns[pi] = b;
            }

            // --- Bag host: frame, 4-column lattice and gold bar. ---
            RectTransform bagPanel = _hud.MakeBox(body, "BagPanel", new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(2f, -26f), new Vector2(236f, 438f), new Color(0.05f, 0.055f, 0.06f, 0.98f), 1f, false);
            // When the background sprite is missing, the panel keeps the dark fill passed to
            // MakeBox.
            if (bg != null)
            {
                Image bgi = bagPanel.GetComponent<Image>();
                bgi.sprite = bg;
                bgi.type = Image.Type.Tiled;
                bgi.color = Color.white;
            }

            AddEdgeFrame(bagPanel, "interface/inventory/int_window_", 11f, 11f);

            // The lattice frame is 192×376 and the grid below is inset 4 px on each side, giving
            // 184×368. That is exactly 4 columns and 8 rows of 46 px cells.
            RectTransform gridFrame = _hud.MakeBox(bagPanel, "LatticeFrame", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Vector2(0f, -13f), new Vector2(192f, 376f), new Color(0.02f, 0.022f, 0.026f, 0.98f), 1f, false);
            AddLatticeOutline(gridFrame);

            GameObject gridGo = new GameObject("BagLatticeGrid");
            gridGo.transform.SetParent(gridFrame, false);
            RectTransform gridRt = gridGo.AddComponent<RectTransform>();
            gridRt.anchorMin = Vector2.zero;
            gridRt.anchorMax = Vector2.one;
            gridRt.offsetMin = new Vector2(4f, 4f);
            gridRt.offsetMax = new Vector2(-4f, -4f);
            // A fixed column count lets the layout wrap whatever slot objects are later parented
            // under _invGridParent into rows of four.
            GridLayoutGroup grid = gridGo.AddComponent<GridLayoutGroup>();
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 4;
            // 46px cells, no spacing: gridline-only lattice.
            grid.cellSize = new Vector2(46f, 46f);
            grid.spacing = Vector2.zero;
            grid.childAlignment = TextAnchor.UpperCenter;
            _invGridParent = grid.transform;

            // --- Bottom gold bar: attached under bagPanel (part of inventory window height). ---
            RectTransform goldBarRt = _hud.MakeBox(
                bagPanel,
                "GoldBar",
                new Vector2(0.5f, 0f),
                new Vector2(0.5f, 0f),
                new Vector2(0f, 3f),
                new Vector2(232f, 36f),
                new Color(0.08f, 0.085f, 0.09f, 0.98f),
                0f,
                false);
            // The downbox sprite, when present, replaces the flat fill of the gold bar.
            Sprite boxSpr = UiSp("interface/inventory/int_window_downbox.png");
            if (boxSpr != null)
            {
                Image bim = goldBarRt.GetComponent<Image>();
                bim.sprite = boxSpr;
                bim.color = Color.white;
            }

            // The coin is pinned to the bar's left-middle edge at x = 13 so it stays put if the
            // bar is resized.
            RectTransform iconRt = new GameObject("Coin").AddComponent<RectTransform>();
            iconRt.SetParent(goldBarRt, false);
            iconRt.anchorMin = new Vector2(0f, 0.5f);
            iconRt.anchorMax = new Vector2(0f, 0.5f);
            iconRt.pivot = new Vector2(0f, 0.5f);
            iconRt.anchoredPosition = new Vector2(13f, 0f);
            iconRt.sizeDelta = new Vector2(24f, 24f);
            Image coin = iconRt.gameObject.AddComponent<Image>();
            coin.sprite = UiSp("interface/ifcommon/com_moneybutton.png");
            // The gold text is left empty here; the reference is kept so the amount can be written
            // in later.
            _invGoldText = _hud.MakeText(goldBarRt, "GoldTxt", new Vector2(48f, -7f), new Vector2(130f, 22f), 11, TextAnchor.MiddleRight, new Color(1f, 0.93f, 0.52f), true);
            _invGoldText.fontStyle = FontStyle.Bold;
            Text goldUnit = _hud.MakeText(goldBarRt, "GoldUnit", new Vector2(184f, -7f), new Vector2(42f, 22f), 10, TextAnchor.MiddleCenter, new Color(0.92f, 0.89f, 0.78f), true);
            goldUnit.text = "Vàng";
            goldBarRt.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(
                _hud,
                () => "Ngân lượng (Vàng)",
                () => "Tổng số Vàng hiện có trong hành trang.",
                null);

            // --- Paper-doll host (tall, right of bag). ---
            RectTransform eqBox = _hud.MakeBox(body, "PaperdollBox", new Vector2(0f, 1f), new Vector2(0f, 1f),
                new Vector2(244f, -2f), new Vector2(252f, 462f), new Color(0.05f, 0.055f, 0.06f, 0.98f), 1f, false);
            if (bg != null)
            {
                Image bgi = eqBox.GetComponent<Image>();
                bgi.sprite = bg;
                bgi.type = Image.Type.Tiled;
                bgi.color = Color.white;
            }

            AddEdgeFrame(eqBox, "interface/equipment/equip_window_", 11f, 11f);

            GameObject viewGo = new GameObject("Equip3DViewport");
            RectTransform viewRt = viewGo.AddComponent<RectTransform>();
            viewRt.SetParent(eqBox, false);
            viewRt.anchorMin = new Vector2(0.5f, 1f);
            viewRt.anchorMax = new Vector2(0.5f, 1f);
            viewRt.pivot = new Vector2(0.5f, 1f);
            viewRt.anchoredPosition = new Vector2(0f, -16f);
            viewRt.sizeDelta = new Vector2(158f, 396f);
            _invPaperdoll3DRaw = viewGo.AddComponent<RawImage>();
            _invPaperdoll3DRaw.color = Color.white;
            // An existing preview stage on this GameObject is reused, so building the body again
            // does not stack a second one.
            _equipPreviewStage = gameObject.GetComponent<RensarenEquipmentPreviewStage>();
            if (_equipPreviewStage == null) _equipPreviewStage = gameObject.AddComponent<RensarenEquipmentPreviewStage>();
            // The stage is bound to the window before its PreviewTexture is read for the raw
            // image.
            _equipPreviewStage.BindWindow(_invWin);
            _invPaperdoll3DRaw.texture = _equipPreviewStage.PreviewTexture;
            // The drag component gets the same stage, so dragging on the viewport acts on the
            // model shown in it.
            viewGo.AddComponent<RensarenEquipViewportDrag>().Configure(_equipPreviewStage);
            // The three buttons sit 36 px apart around the centre. Their actions use ?. so a click
            // does nothing if the stage reference is null.
            AddEquipRotateIconBtn("BtnRotLeft", "interface/equipment/equip_rotate_left_button",
                new Vector2(-36f, 18f), new Vector2(38f, 22f), true, false, () => _equipPreviewStage?.RotateLeft());
            AddEquipRotateIconBtn("BtnRotReset", "interface/equipment/equip_rotate_reset_button",
                new Vector2(0f, 18f), new Vector2(22f, 22f), false, false, () => _equipPreviewStage?.ResetPreview());
            AddEquipRotateIconBtn("BtnRotRight", "interface/equipment/equip_rotate_right_button",
                new Vector2(36f, 18f), new Vector2(38f, 22f), false, true, () => _equipPreviewStage?.RotateRight());

            // This host stretches over the whole box and is added after the viewport. UGUI draws
            // later siblings on top, so equipment slots placed under _invPaperdollRoot appear over
            // the 3D preview.
            GameObject paperHost = new GameObject("PaperdollSlots");
            paperHost.transform.SetParent(eqBox, false);
            RectTransform prt = paperHost.AddComponent<RectTransform>();
            prt.anchorMin = Vector2.zero;
            prt.anchorMax = Vector2.one;
            prt.offsetMin = Vector2.zero;
            prt.offsetMax = Vector2.zero;
            _invPaperdollRoot = paperHost.transform;

        }
    }
}

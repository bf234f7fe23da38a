/*
 * Routes NPC interactions through the shared NPC window: a talk window comes first, then store or
 * warehouse modes that open the inventory beside it, plus ferry and teleport boards that reuse the
 * same window and body. Shared fields carry state between calls: _activeNpc and _activeShop name
 * who is being served, _npcWinMode decides how RenderNpcContent and inventory drops behave, and
 * the page fields hold pagination. Each opener resets the relevant page and modal flags, positions
 * the window, brings it to the front, plays the open sound and then renders. Ferry rows are
 * rebuilt from scratch on every page change, and their buttons pass fee and level to the world
 * manager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Data;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        #region Inventory Hookup
        /// <summary>
        /// Shows the inventory docked to the right of the NPC window and brings it to the front.
        /// With no inventory window it returns early, so the preview stage is not shown and nothing
        /// is refreshed.
        /// </summary>
        private void OpenInventoryBesideNpc()
        {
            if (_invWin == null)
            {
                return;
            }

            RectTransform invRt = _invWin.GetComponent<RectTransform>();
            if (invRt != null)
            {
                invRt.anchoredPosition = new Vector2(226f, 12f); // Dán sát vai phải của hội thoại NPC
            }

            _invWin.SetActive(true);
            // SetAsLastSibling draws it above the NPC window opened just before, since later
            // siblings render on top.
            _invWin.transform.SetAsLastSibling();
            _equipPreviewStage?.SetVisible(true);
            RefreshInventory();
        }

        /// <summary>
        /// Handles an inventory item dropped on the NPC window. It returns true whenever the drop
        /// lands inside a visible NPC window in Store or Storage mode, even if the sell or store
        /// call returns false, so the drop still counts as handled. Any other mode, or a point
        /// outside the rectangle, returns false and leaves the drop to other targets.
        /// </summary>
        public bool TryDropInvItemOnNpcWindow(int invIdx, Vector2 screenPos, Camera cam)
        {
            if (_npcWin == null || !_npcWin.activeSelf)
            {
                return false;
            }

            RectTransform npcRt = _npcWin.GetComponent<RectTransform>();
            // cam is passed through so the hit test matches the canvas; screen space overlay
            // canvases use a null camera here.
            if (npcRt == null || !RectTransformUtility.RectangleContainsScreenPoint(npcRt, screenPos, cam))
            {
                return false;
            }

            if (_npcWinMode == NpcWinMode.Store)
            {
                // In store mode a drop sells the item. Only on a true result are the store view,
                // the open inventory and the quick bar redrawn, so they reflect the changed
                // inventory.
                if (_hud.World.SellInventoryItem(invIdx))
                {
                    RenderNpcContent();
                    if (_invWin.activeSelf)
                    {
                        RefreshInventory();
                    }
                    _hud.RefreshQuickBar();
                }
                return true;
            }
            else if (_npcWinMode == NpcWinMode.Storage)
            {
                // In storage mode a drop moves the item into the warehouse. The quick bar is not
                // refreshed on this path.
                if (_hud.World.StoreItemToWarehouse(invIdx))
                {
                    RenderNpcContent();
                    if (_invWin.activeSelf)
                    {
                        RefreshInventory();
                    }
                }
                return true;
            }
            return false;
        }
        #endregion
        #region NPC Dialogue & Store Mode
        /// <summary>
        /// Starts a conversation with an NPC. It records the NPC as active, looks up its shop by
        /// shopGroup, and clears quest, recipe, job sub-mode and feedback state plus all shop and
        /// storage paging, so nothing carries over from the previous NPC. A null NPC leaves
        /// everything unchanged.
        /// </summary>
        public void OpenNpcDialogue(RensarenNpcSpawnDef npc)
        {
            if (npc == null)
            {
                return;
            }

            _activeNpc = npc;
            _activeShop = RensarenWorldDatabase.Instance.GetShop(npc.shopGroup);
            _npcTalkQuestId = 0;
            _learnRecipeMsg = "";
            _npcTalkJobSubMode = 0;
            _npcTalkFeedback = "";

            _activeShopGroupIdx = 0;
            _activeShopTab = 0;
            _activeShopPage = 0;
            _storagePage = 0;
            _shopRepairPickerOpen = false;
            _shopBuyModalOpen = false;

            // The store and recipe windows are hidden so that only the talk window shows.
            // OpenNpcStoreMode and OpenNpcStorageMode later hide the talk window again.
            if (_npcWin != null)
            {
                _npcWin.SetActive(false);
            }

            if (_learnRecipeWin != null)
            {
                _learnRecipeWin.SetActive(false);
            }

            if (_npcTalkWin != null)
            {
                RectTransform talkRt = _npcTalkWin.GetComponent<RectTransform>();
                if (talkRt != null)
                {
                    talkRt.anchoredPosition = new Vector2(-210f, 14f); // Trục trái màn hình
                }

                _npcTalkWin.SetActive(true);
                _npcTalkWin.transform.SetAsLastSibling();
            }

            RensarenAudioManager.Instance?.PlayUiOpen();
            RenderNpcTalkWindow();
        }

        /// <summary>
        /// True only while the NPC window is visible in Store mode and the active NPC's code or
        /// shop group contains _SPECIAL, compared in upper case. For example, a code of
        /// city_special matches.
        /// </summary>
        public bool IsSpecialtyShopOpen()
        {
            if (_npcWin == null || !_npcWin.activeSelf || _npcWinMode != NpcWinMode.Store || _activeNpc == null)
            {
                return false;
            }
            string code = (_activeNpc.code ?? "").ToUpperInvariant();
            string sg = (_activeNpc.shopGroup ?? "").ToUpperInvariant();
            return code.Contains("_SPECIAL") || sg.Contains("_SPECIAL");
        }

        /// <summary>
        /// Unlike IsSpecialtyShopOpen, this checks only the active NPC and not whether any window
        /// is open. A code or shop group containing SPECIAL2 or THIEF, in any case, matches.
        /// </summary>
        public bool IsThiefSpecialtyNpcActive()
        {
            if (_activeNpc == null)
            {
                return false;
            }
            string code = (_activeNpc.code ?? "").ToUpperInvariant();
            string sg = (_activeNpc.shopGroup ?? "").ToUpperInvariant();
            return code.Contains("SPECIAL2") || code.Contains("THIEF") || sg.Contains("SPECIAL2") || sg.Contains("THIEF");
        }

        /// <summary>
        /// Lets callers redraw the NPC window after state changes without reopening it. A hidden
        /// window is left alone.
        /// </summary>
        public void RefreshActiveNpcWindow()
        {
            if (_npcWin != null && _npcWin.activeSelf)
            {
                RenderNpcContent();
            }
        }

        /// <summary>
        /// Finds the specialty merchant for the current city and opens its store. The merchant is
        /// the first entry in NpcSpawns with the city's id and a code ending in _SPECIAL; if there
        /// is none, a toast reports it. Returns true only when the window opens right away. Returns
        /// false when the world, city, database or merchant is missing, or when the player is first
        /// sent toward the merchant.
        /// </summary>
        public bool OpenCurrentCitySpecialtyShop()
        {
            RensarenWorldManager world = _hud?.World;
            RensarenCityDef city = world?.CurrentCity;
            if (world == null || city == null)
            {
                return false;
            }

            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (wdb == null)
            {
                return false;
            }

            RensarenNpcSpawnDef specialNpc = null;
            for (int i = 0; i < wdb.NpcSpawns.Count; i++)
            {
                RensarenNpcSpawnDef n = wdb.NpcSpawns[i];
                if (n != null && n.cityId == city.id && !string.IsNullOrEmpty(n.code) && 
                    n.code.ToUpperInvariant().EndsWith("_SPECIAL", StringComparison.Ordinal))
                {
                    specialNpc = n;
                    break;
                }
            }

            if (specialNpc == null)
            {
                _hud.ShowToast("Thành " + city.name + " không có Thương nhân đặc sản.", true);
                return false;
            }

            // When the player is outside the city safe zone and the NPC has at least three
            // position values, the player is moved toward the NPC instead. The store then opens
            // from the callback passed to ApproachTarget.
            if (world.PlayerCtrl != null && !RensarenWorldDatabase.IsInsideSafeZone(city, world.PlayerCtrl.transform.position) && 
                specialNpc.pos != null && specialNpc.pos.Length >= 3)
            {
                // Copied into a local so the callback uses this NPC even if _activeNpc changes
                // before the callback runs.
                RensarenNpcSpawnDef capNpc = specialNpc;
                world.PlayerCtrl.ApproachTarget(new Vector3(specialNpc.pos[0], specialNpc.pos[1], specialNpc.pos[2]), 28f, 
                    delegate
                    {
                        _activeNpc = capNpc;
                        _activeShop = wdb.GetShop(capNpc.shopGroup);
                        if (_activeShop != null && _activeShop.tabs != null && _activeShop.tabs.Length > 0)
                        {
                            OpenNpcStoreMode(0);
                        }
                        else
                        {
                            OpenNpcDialogue(capNpc);
                        }
                    });
                _hud.ShowToast("Đang tự di chuyển tới " + specialNpc.name + " (" + city.name + ")...", true);
                return false;
            }
            _activeNpc = specialNpc;
            _activeShop = wdb.GetShop(specialNpc.shopGroup);

            // Store mode needs at least one tab; a shop that is missing or has no tabs falls back
            // to the talk window.
            if (_activeShop == null || _activeShop.tabs == null || _activeShop.tabs.Length <= 0)
            {
                OpenNpcDialogue(specialNpc);
                return true;
            }
            OpenNpcStoreMode(0);
            return true;
        }

        /// <summary>
        /// Switches the NPC window to store mode for shop group groupIdx, clamped to at least 0,
        /// and resets the tab, the page, the repair picker and the buy modal. It requires
        /// _activeNpc and uses whatever _activeShop the caller has already chosen.
        /// </summary>
        private void OpenNpcStoreMode(int groupIdx)
        {
            if (_activeNpc == null)
            {
                return;
            }

            _npcWinMode = NpcWinMode.Store;
            _activeShopGroupIdx = Mathf.Max(0, groupIdx);
            _activeShopTab = 0;
            _activeShopPage = 0;
            _shopRepairPickerOpen = false;
            _shopBuyModalOpen = false;

            if (_npcTalkWin != null)
            {
                _npcTalkWin.SetActive(false);
            }

            RectTransform rt = _npcWin.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchoredPosition = new Vector2(-245f, 12f); // Trục trái khi mở chợ cùng
            }

            _npcWin.SetActive(true);
            _npcWin.transform.SetAsLastSibling();

            RensarenAudioManager.Instance?.PlayUiOpen();
            RenderNpcContent();
            
            // This check runs after the window is shown and the mode is set, because
            // IsSpecialtyShopOpen returns false while the window is inactive or in another mode.
            // Specialty shops get the transport panel beside them instead of the inventory.
            if (IsSpecialtyShopOpen())
            {
                _menuFeatures?.OpenTransportBesideSpecialtyShop();
            }
            else
            {
                OpenInventoryBesideNpc();
            }
        }

        /// <summary>
        /// Storage mode mirrors store mode. It resets the warehouse page and modal flags, hides the
        /// talk window, and shows the NPC window at the same left position. It then opens the
        /// inventory beside it so items can be dropped in through TryDropInvItemOnNpcWindow.
        /// </summary>
        private void OpenNpcStorageMode()
        {
            if (_activeNpc == null)
            {
                return;
            }

            _npcWinMode = NpcWinMode.Storage;
            _storagePage = 0;
            _shopRepairPickerOpen = false;
            _shopBuyModalOpen = false;

            if (_npcTalkWin != null)
            {
                _npcTalkWin.SetActive(false);
            }

            RectTransform rt = _npcWin.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchoredPosition = new Vector2(-245f, 12f);
            }

            _npcWin.SetActive(true);
            _npcWin.transform.SetAsLastSibling();

            RensarenAudioManager.Instance?.PlayUiOpen();
            RenderNpcContent();
            OpenInventoryBesideNpc();
        }
        #endregion
        #region Ferry Docks (Bến Đò / Bến Thuyền)
        /// <summary>
        /// Shows the ferry board for the dock the player is at. _activeShop is cleared and the page
        /// is reset to the first. _activeNpc is kept, so the board can offer a way back to that
        /// NPC's talk window.
        /// </summary>
        public void OpenFerryBoard(RensarenFerryDockDef srcDock)
        {
            if (srcDock == null)
            {
                return;
            }

            _activeShop = null;
            _activeFerryDock = srcDock;
            _npcWinMode = NpcWinMode.Ferry;
            _teleportPage = 0;
            if (_npcTalkWin != null)
            {
                _npcTalkWin.SetActive(false);
            }

            RectTransform rt = _npcWin.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchoredPosition = new Vector2(0f, 12f); // Canh giữa
            }

            _npcWin.SetActive(true);
            _npcWin.transform.SetAsLastSibling();

            RensarenAudioManager.Instance?.PlayUiOpen();
            if (_npcStoreTitleText != null)
            {
                // Title chosen by dock kind. RenderFerryBoardContent sets the title again right
                // after, and its value is the one that remains shown.
                _npcStoreTitleText.text = srcDock.kind == "flyship" ? "Bến Phi Thuyền" : 
                                          srcDock.kind == "harbor" ? "Bến Cảng Viễn Dương" : "Bến Đò & Bến Thuyền";
            }

            RenderFerryBoardContent(srcDock);
        }

        /// <summary>
        /// Picks the dock icon by kind. Each path falls back to the generic ferry sprite or the
        /// loading_port sprite when the first choice does not load, and a null dock gets the ferry
        /// sprite.
        /// </summary>
        private static Sprite GetFerryDockIcon(RensarenFerryDockDef dock)
        {
            if (dock == null)
            {
                return UiSp("interface/worldmap/map/xy_ferry.png");
            }

            if (dock.kind == "flyship")
            {
                return UiSp("interface/worldmap/map/xy_flyship.png") ?? UiSp("interface/worldmap/map/xy_ferry.png");
            }
            if (dock.kind == "harbor")
            {
                return RensarenWorldHudUI.AuthUiSp("loading_port") ?? UiSp("interface/worldmap/map/xy_ferry.png");
            }
            return UiSp("interface/worldmap/map/xy_ferry.png") ?? RensarenWorldHudUI.AuthUiSp("loading_port");
        }

        /// <summary>
        /// Chooses the scene art for a destination row, checking dock codes and primary city ids
        /// first. A code containing JANGAN or _CH_, or city id 1, gets the first scene; DONWHANG,
        /// _WH_ or id 2 gets the second. Otherwise the city portrait is used, and if that is null
        /// too, the generic scene or the dock icon.
        /// </summary>
        private static Sprite GetFerryScenePortrait(RensarenFerryDockDef dstDock, RensarenCityDef dstCity)
        {
            if (dstDock != null)
            {
                string key = (dstDock.code ?? "").ToUpperInvariant();
                if (key.Contains("JANGAN") || key.Contains("_CH_") || dstDock.primaryCityId == 1)
                {
                    return RensarenWorldHudUI.AuthUiSp("tpt_scene_jangan") ?? UiSp("interface/teleport/tpt_window_zangan.png");
                }
                if (key.Contains("DONWHANG") || key.Contains("_WH_") || dstDock.primaryCityId == 2)
                {
                    return RensarenWorldHudUI.AuthUiSp("tpt_scene_donwhang") ?? UiSp("interface/teleport/tpt_window_donhwang.png");
                }
            }
            if (dstCity != null)
            {
                Sprite cityArt = GetTeleportCityPortrait(dstCity);
                if (cityArt != null)
                {
                    return cityArt;
                }
            }
            return RensarenWorldHudUI.AuthUiSp("tpt_scene_jangan") ?? GetFerryDockIcon(dstDock);
        }

        /// <summary>
        /// Rebuilds the ferry board from nothing into _npcBody: background, title banner, up to
        /// five destination rows for the current page, an optional footer, page controls and
        /// buttons. Each call clears the body first, so the page buttons can simply call it again.
        /// </summary>
        private void RenderFerryBoardContent(RensarenFerryDockDef srcDock)
        {
            if (_npcBody == null)
            {
                return;
            }

            ClearChildren(_npcBody);
            if (srcDock == null)
            {
                return;
            }

            RensarenSavedCharacter activeChar = _hud.World?.Stats?.CharData;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;

            if (_npcStoreTitleText != null)
            {
                // Runs on every render and replaces the title written by OpenFerryBoard.
                _npcStoreTitleText.text = RensarenLocalization.TranslateUiText(srcDock.kind == "flyship" ? "Bến Khinh Khí Cầu" : "Dịch chuyển");
            }

            Sprite bgSprite = UiSp("interface/ifcommon/bg_tile/com_bg_tile_b.png");
            if (bgSprite != null)
            {
                Image bg = _hud.MakeBox(_npcBody, "FerryBg", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f, false).GetComponent<Image>();
                bg.sprite = bgSprite;
                bg.type = Image.Type.Tiled;
                bg.raycastTarget = false;
            }

            RectTransform titleBanner = _hud.MakeBox(_npcBody, "GDR_TB_TITLE_BG", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -6f), new Vector2(0f, 34f), new Color(0.055f, 0.058f, 0.068f, 0.94f), 1f, true);
            titleBanner.offsetMin = new Vector2(8f, -40f);
            titleBanner.offsetMax = new Vector2(-8f, -6f);
            AddEdgeFrame(titleBanner, "interface/inventory/int_window_", 5f, 5f);
            
            Text titleTxt = _hud.MakeText(titleBanner, "GDR_TB_STATIC_TARGET", new Vector2(8f, -4f), new Vector2(310f, 26f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.95f, 0.72f, 1f), true);
            titleTxt.fontStyle = FontStyle.Bold;
            titleTxt.text = "Chọn khu vực muốn di chuyển";

            List<RensarenFerryLinkDef> links = wdb.GetFerryLinksFrom(srcDock.tpId);
            // Five links per page. With 12 links there are CeilToInt(2.4) = 3 pages, and
            // zero-based page 2 starts at index 10 with 2 rows. With no links there is still one
            // page, showing zero rows.
            int totalPages = Mathf.Max(1, Mathf.CeilToInt(links.Count / 5f));
            // The clamp keeps the stored page valid if the link count shrank since the last
            // render.
            _teleportPage = Mathf.Clamp(_teleportPage, 0, totalPages - 1);
            
            int linkStartIdx = _teleportPage * 5;
            int activeSlotCount = Mathf.Min(5, Mathf.Max(0, links.Count - linkStartIdx));

            for (int i = 0; i < activeSlotCount; i++)
            {
                int llinkIdx = linkStartIdx + i;
                RensarenFerryLinkDef link = links[llinkIdx];
                RensarenFerryDockDef dstDock = wdb.GetFerryDockByTpId(link.dstTpId);
                // A link whose destination dock is missing is skipped, but its row position is not
                // reused. The other rows keep their places, and a gap is left.
                if (dstDock == null)
                {
                    continue;
                }

                RensarenCityDef dstCity = wdb.GetCity(dstDock.primaryCityId);
                int fee = link.fee;
                int minLv = link.minLevel;

                // With no character data both checks pass. They only pick the price color, which
                // turns red when level or gold is short; the fee and level are passed to
                // TravelByFerryDock, which makes the actual decision.
                bool meetsMinLv = activeChar == null || minLv <= 0 || activeChar.level >= minLv;
                bool metesGold = activeChar == null || activeChar.gold >= fee;

                // Rows step down by 72 from -48. Row 0 spans -48 to -114 and row 1 starts at -120,
                // leaving a 6 unit gap.
                float offY = -48f - (i * 72f);
                RectTransform slot = _hud.MakeBox(_npcBody, string.Format("GDR_TB_TASLOT{0}", i + 1), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, offY), new Vector2(0f, 66f), 
                                                  new Color(0.062f, 0.066f, 0.078f, 0.94f), 1f, true);
                slot.offsetMin = new Vector2(8f, offY - 66f);
                slot.offsetMax = new Vector2(-8f, offY);
                AddEdgeFrame(slot, "interface/inventory/int_window_", 5f, 5f);

                RectTransform tasIcon = _hud.MakeBox(slot, "GDR_TAS_STATIC_ICON", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(56f, 54f), 
                                                    new Color(0.03f, 0.04f, 0.05f, 0.98f), 0.5f, false);
                _hud.AddGoldBorder(tasIcon, new Color(0.68f, 0.58f, 0.30f, 0.92f));

                RectTransform tasImgHost = _hud.MakeBox(tasIcon, "Img", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f, false);
                tasImgHost.offsetMin = new Vector2(2f, 2f);
                tasImgHost.offsetMax = new Vector2(-2f, -2f);
                Image tasImg = tasImgHost.GetComponent<Image>();
                tasImg.sprite = GetFerryScenePortrait(dstDock, dstCity);
                tasImg.preserveAspect = false;
                tasImg.raycastTarget = false;

                Text nameTxt = _hud.MakeText(slot, "GDR_TAS_STATIC_PLACE", new Vector2(66f, -9f), new Vector2(166f, 22f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.95f, 0.68f, 1f), true);
                nameTxt.fontStyle = FontStyle.Bold;
                nameTxt.text = dstDock.name;

                string reqTxt = minLv > 0 ? string.Format(" (Lv.{0}+)", minLv) : "";
                Text priceTxt = _hud.MakeText(slot, "GDR_TAS_STATIC_PRICE", new Vector2(66f, -35f), new Vector2(166f, 20f), 10, TextAnchor.MiddleCenter, meetsMinLv && metesGold ? new Color(0.95f, 0.90f, 0.72f, 1f) : new Color(1f, 0.48f, 0.44f, 1f), false);
                priceTxt.text = string.Format("{0:N0} Vàng{1}", fee, reqTxt);

                // fee and minLv are declared inside the loop, so each button's callback keeps its
                // own row's values; the two dock locals serve the same purpose.
                RensarenFerryDockDef capSrc = srcDock;
                RensarenFerryDockDef capDst = dstDock;

                MakePk2ComButton(slot, "GDR_TAS_BTN_MOVE", new Vector2(236f, -19f), new Vector2(82f, 28f), "Di chuyển", delegate
                {
                    // The board closes only when travel succeeds; on failure it stays open.
                    bool success = _hud.World.TravelByFerryDock(capSrc, capDst, fee, minLv);
                    if (success)
                    {
                        _npcWin.SetActive(false);
                    }
                }, 10);
            }

            // The footer sits below the last row. Max(1, ...) keeps it one row down even with no
            // rows; for an empty page, footerY = -48 - 72 - 6 = -126.
            float footerY = -48f - (Mathf.Max(1, activeSlotCount) * 72f) - 6f;
            // The note is shown only when the page has room, that is, fewer than five rows.
            if (activeSlotCount < 5)
            {
                RectTransform noteBg = _hud.MakeBox(_npcBody, "OriginDockNote", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, footerY), new Vector2(0f, 36f), 
                                                    new Color(0.045f, 0.052f, 0.062f, 0.8f), 1f, true);
                noteBg.offsetMin = new Vector2(8f, footerY - 36f);
                noteBg.offsetMax = new Vector2(-8f, footerY);
                _hud.AddGoldBorder(noteBg, new Color(0.45f, 0.4f, 0.24f, 0.55f));

                Text noteTxt = _hud.MakeText(noteBg, "T", new Vector2(8f, -4f), new Vector2(310f, 28f), 9, TextAnchor.MiddleCenter, new Color(0.78f, 0.84f, 0.9f, 0.95f), false);
                noteTxt.text = string.Format("Vị trí hiện tại: {0} (X:{1}, Y:{2})", srcDock.name, srcDock.rensarenX, srcDock.rensarenY);
            }

            // Page buttons are built only when there is more than one page. Their callbacks clamp
            // the page and rebuild with the same source dock, using totalPages from this render.
            if (totalPages > 1)
            {
                BuildPk2SpinControl(_npcBody, new Vector2(138f, -394f), 1.35f, string.Format("{0}/{1}", _teleportPage + 1, totalPages), _teleportPage > 0, _teleportPage < totalPages - 1, 
                    delegate
                    {
                        _teleportPage = Mathf.Max(0, _teleportPage - 1);
                        RenderFerryBoardContent(srcDock);
                    },
                    delegate
                    {
                        _teleportPage = Mathf.Min(totalPages - 1, _teleportPage + 1);
                        RenderFerryBoardContent(srcDock);
                    });
            }

            // The back button appears only when an NPC is active and returns to that NPC's talk
            // window.
            if (_activeNpc != null)
            {
                MakePk2ComButton(_npcBody, "BtnFerryBackTalk", new Vector2(8f, -418f), new Vector2(102f, 26f), "Đối thoại", delegate
                {
                    OpenNpcDialogue(_activeNpc);
                }, 10);
            }

            MakePk2ComButton(_npcBody, "BtnFerryClose", new Vector2(246f, -418f), new Vector2(88f, 26f), "Đóng", delegate
            {
                _npcWin.SetActive(false);
            }, 10);

            // Localization runs last, over the whole window, so every text built above is
            // translated in one pass.
            if (_npcWin != null)
            {
                RensarenLocalization.ApplyToHierarchy(_npcWin.transform, true);
            }
        }
        #endregion
        #region Teleport Gates (Cánh Cổng)
        /// <summary>
        /// Opens the gate board in the shared NPC window in Teleport mode, with the page reset to
        /// the first and the window centered like the ferry board. It then hands currentCity to the
        /// teleport renderer.
        /// </summary>
        public void OpenTeleportBoard(RensarenCityDef currentCity)
        {
            _activeShop = null;
            _npcWinMode = NpcWinMode.Teleport;
            _teleportPage = 0;
            if (_npcTalkWin != null)
            {
                _npcTalkWin.SetActive(false);
            }

            RectTransform rt = _npcWin.GetComponent<RectTransform>();
            if (rt != null)
            {
                rt.anchoredPosition = new Vector2(0f, 12f);
            }

            _npcWin.SetActive(true);
            _npcWin.transform.SetAsLastSibling();

            RensarenAudioManager.Instance?.PlayUiOpen();
            if (_npcStoreTitleText != null)
            {
                _npcStoreTitleText.text = "Cánh Cổng Không Gian";
            }

            RenderTeleportBoardContent(currentCity);
        }

        /// <summary>
        /// Returns the portrait for a city. The codes JANGAN and DONWHANG, compared exactly in
        /// upper case, map to fixed pictures; other cities use their mapTex with .png appended.
        /// Every path falls back to the gate sprite, which is also used for a null city.
        /// </summary>
        private static Sprite GetTeleportCityPortrait(RensarenCityDef city)
        {
            if (city == null)
            {
                return UiSp("interface/worldmap/map/xy_gate.ddj");
            }
            string key = (city.code ?? "").ToUpperInvariant();
            if (key == "JANGAN")
            {
                return UiSp("interface/teleport/tpt_window_zangan.png") ?? UiSp("interface/worldmap/map/xy_gate.ddj");
            }
            if (key == "DONWHANG")
            {
                return UiSp("interface/teleport/tpt_window_donhwang.png") ?? UiSp("interface/worldmap/map/xy_gate.ddj");
            }
            return UiSp(city.mapTex + ".png") ?? UiSp("interface/worldmap/map/xy_gate.ddj");
        }
        #endregion
    }
}

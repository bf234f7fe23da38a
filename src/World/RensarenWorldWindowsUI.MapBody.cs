/*
 * Builds the body of the world map window and keeps the widget references that the other parts of
 * this partial class use. BuildMapBody creates, from top to bottom, a banner with an info line and
 * icon buttons, a row of city shortcut buttons ending in a travel button, a guide drawer that
 * starts hidden, the clipped map frame holding the map image and its overlays, and a bottom status
 * bar. Pan, zoom, hover and click on the map go through a RensarenWorldMapPanZoom component, which
 * calls back into this class. ApplyMapGuideDrawerLayout closes the drawer and its dropdown.
 * CountGuideMobsInGroup counts guide monsters for one region group.
 */
namespace RENSAREN.World
{
    using System;
    using RENSAREN.Core;
    using UnityEngine;
    using UnityEngine.UI;
    public partial class RensarenWorldWindowsUI
    {
        /// <summary>
        /// Builds every map widget under body and stores the references in fields. The vertical
        /// layout depends on shared numbers: the banner is 26 high, the city row sits at y -30 and
        /// is 23 high, and the map frame and guide drawer both stop 57 below the top and 28 above
        /// the bottom. The bottom bar is 24 high at y 2. If one of these changes, the others must
        /// be changed with it.
        /// </summary>
        private void BuildMapBody(RectTransform body)
        {
            Sprite topFrame = UiSp("interface/worldmap/wmap_name_middle.png");
            RectTransform topBar = _hud.MakeBox(body, "MapTopBanner",
                new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -1f), new Vector2(0f, 26f),
                new Color(0.08f, 0.08f, 0.07f, 0.96f), 1f, true);
            // The flat banner colour is kept only when the frame sprite fails to load; when the
            // sprite loads it is shown untinted.
            if (topFrame != null) { var topImg = topBar.GetComponent<Image>(); topImg.sprite = topFrame; topImg.color = Color.white; }
            _worldMapInfoText = _hud.MakeText(topBar, "MapInfo", new Vector2(8f,-2f), new Vector2(360f,22f), 11,
                TextAnchor.MiddleLeft, new Color(1f,0.93f,0.6f,1f), true); _worldMapInfoText.fontStyle = FontStyle.Bold;
            // The eight icon buttons share the banner and differ only in their x offset, sprite
            // path, tooltip and click handler. The offsets step by 28, except for a step of 26
            // between the two zoom buttons, so changing one offset can make neighbouring buttons
            // overlap.
            MakeMapRetailIconButton(topBar, "BtnMapExpand", "interface/worldmap/wmap_button_windowsize.png", -4f, "Phóng to / Thu nhỏ cửa sổ Bản đồ", () => OnClickMapWholeScreen());
            MakeMapRetailIconButton(topBar, "BtnMapCenter", "interface/worldmap/wmap_button_location.png", -32f, "Đưa tâm về vị trí Nhân vật", () => OnClickMapCenterPlayer());
            MakeMapRetailIconButton(topBar, "BtnMapMobs", "interface/worldmap/wmap_monster_icon.png", -60f, "Hiện / Ẩn Boss Đặc Biệt trên Bản đồ Thế giới", () => OnClickMapToggleMonsters());
            MakeMapRetailIconButton(topBar, "BtnMapContinent", "interface/worldmap/wmap_big_button_world.png", -88f, "Quay về Bản đồ Thế giới (Giấy cổ Con Đường Tơ Lụa)", () => OnClickMapWorld());
            MakeMapRetailIconButton(topBar, "BtnMapCityDetail", "interface/worldmap/map/xy_gate.ddj", -116f, "Xem Bản đồ Nội thành chi tiết (NPC & Cửa hàng)", () => OnClickMapCityInterior());
            MakeMapRetailIconButton(topBar, "BtnMapZoomIn", "interface/worldmap/wmap_up_button.png", -144f, "Phóng to Bản đồ (+)", () => OnClickMapZoomIn());
            MakeMapRetailIconButton(topBar, "BtnMapZoomOut", "interface/worldmap/wmap_down_button.png", -170f, "Thu nhỏ Bản đồ (-)", () => OnClickMapZoomOut());
            MakeMapRetailIconButton(topBar, "BtnMapNpcNames", "interface/worldmap/map/xy_npc.ddj", -198f, "Hiện / Ẩn Địa danh & Tên NPC trên Bản đồ", () => OnClickMapToggleNames());
            // Only non-null cities with id 40 or lower get a shortcut button. cityCount is at
            // least 1, so the width formula below never divides by zero when no city matches.
            var mainCities = RensarenWorldDatabase.Instance.Cities.FindAll(c => c != null && c.id <= 40);
            int cityCount = Mathf.Max(1, mainCities.Count);
            float dropWidth = 78f;
            // Button width splits 710 minus the travel button (78), a 6 margin and 2.5 gaps
            // between buttons, then clamps the result to 58..96. For example, 4 cities give
            // floor(618.5/4)=154, clamped to 96. 10 cities give floor(60.35)=60. 12 cities give
            // floor(49.875)=49, clamped to 58, so the row can then run past 710.
            float btnW = Mathf.Clamp(Mathf.Floor((710f - dropWidth - 6f - (cityCount - 1) * 2.5f) / cityCount), 58f, 96f);
            float hubX = 2f;
            // The id-to-image map is rebuilt from empty on each build, so it cannot keep images
            // from an earlier build. Each button is stored under its city id, and a repeated id
            // overwrites the earlier entry.
            _mapHubBtnImgs.Clear();
            foreach (var city in mainCities)
            {
                // The id is copied into a local so that each button's click handler calls
                // SetMapView with its own city.
                int cid = city.id;
                // Four city codes get fixed short labels. Every other city uses its name with one
                // prefix removed and another shortened, which keeps the labels inside the narrow
                // buttons.
                string btnLabel = city.code == "CONSTANTINOPLE" ? "Constantin" :
                                  city.code == "TAKLAMAKAN" ? "Taklamakan" :
                                  city.code == "ROCMOUNTAIN" ? "Núi Roc" :
                                  city.code == "ALEXANDRIA" ? "Alexandria" :
                                  city.name.Replace("Sa Mạc ", "").Replace("Núi Thần ", "Núi ");
                // Buttons are laid out left to right from x 2 at y -30. The font drops from 11 to
                // 9 when there are more than six cities, because the buttons get narrower.
                var cityBtnImg = _hud.MakeButton(body, "BtnGo_" + city.code, new Vector2(hubX, -30f), new Vector2(btnW, 23f), btnLabel,
                    () => SetMapView(cid), new Color(0.16f, 0.13f, 0.08f, 0.96f), cityCount > 6 ? 9 : 11).GetComponent<Image>();
                if (cityBtnImg != null)
                {
                    _mapHubBtnImgs[cid] = cityBtnImg;
                }
                hubX += btnW + 2.5f;
            }
            // The travel button starts 2 past the last city button, at the hubX left after the
            // loop.
            _hud.MakeButton(body, "BtnTravelInspected", new Vector2(hubX + 2f, -30f), new Vector2(dropWidth, 23f), "Dịch chuyển",
                () => OnClickMapTravelToInspected(), new Color(0.15f, 0.34f, 0.17f, 0.96f), 10);
            // The guide drawer is a 234-wide column on the left of the body. Its bottom and top
            // offsets (28, -57) are the same as the map frame's, so when open it covers the left
            // part of the map.
            var guideRoot = new GameObject("WorldMapGuideDrawer");
            guideRoot.transform.SetParent(body, false);
            _mapGuidePanelRt = guideRoot.AddComponent<RectTransform>();
            _mapGuidePanelRt.anchorMin = new Vector2(0f, 0f);
            _mapGuidePanelRt.anchorMax = new Vector2(0f, 1f);
            _mapGuidePanelRt.pivot = new Vector2(0f, 0.5f);
            _mapGuidePanelRt.offsetMin = new Vector2(2f, 28f);
            _mapGuidePanelRt.offsetMax = new Vector2(236f, -57f);
            guideRoot.AddComponent<Image>().color = new Color(0.068f, 0.058f, 0.045f, 0.98f);
            _hud.AddGoldBorder(_mapGuidePanelRt, new Color(0.62f, 0.50f, 0.25f, 0.92f));
            // The three tab images and the filter label are stored so that other methods can
            // change their colour and text. The tab colours given here are only the starting
            // colours.
            var btnTab0 = _hud.MakeButton(_mapGuidePanelRt, "TabGuideArea", new Vector2(4f, -4f), new Vector2(72f, 22f), "Map (15)", () => OnClickGuideTabMap(),
                new Color(0.16f, 0.13f, 0.09f, 0.96f), 9);
            _mapGuideTab0Img = btnTab0.GetComponent<Image>();
            var btnTab1 = _hud.MakeButton(_mapGuidePanelRt, "TabGuideMob", new Vector2(80f, -4f), new Vector2(74f, 22f), "Quái vật", () => OnClickGuideTabMonster(),
                new Color(0.36f, 0.26f, 0.09f, 0.96f), 9);
            _mapGuideTab1Img = btnTab1.GetComponent<Image>();
            var btnTab2 = _hud.MakeButton(_mapGuidePanelRt, "TabGuideBoss", new Vector2(158f, -4f), new Vector2(72f, 22f), "★ Boss", () => OnClickGuideTabBoss(),
                new Color(0.28f, 0.10f, 0.30f, 0.96f), 9);
            _mapGuideTab2Img = btnTab2.GetComponent<Image>();
            var btnRegion = _hud.MakeButton(_mapGuidePanelRt, "BtnGuideRegionFilter", new Vector2(4f, -30f), new Vector2(226f, 22f), "Vùng: Tất cả (190) ▾", () => OnClickGuideRegionFilter(),
                new Color(0.14f, 0.12f, 0.08f, 0.98f), 9);
            _mapGuideFilterBtnText = btnRegion.GetComponentInChildren<Text>();
            // The scrolling list fills the drawer between the filter button, whose bottom edge is
            // at -52, and the detail box, whose top edge is at 80. This gives the offsets -55 at
            // the top and 84 at the bottom.
            var mainScrollGo = new GameObject("GuideScrollHost");
            mainScrollGo.transform.SetParent(_mapGuidePanelRt, false);
            var mainScrollRt = mainScrollGo.AddComponent<RectTransform>();
            mainScrollRt.anchorMin = Vector2.zero;
            mainScrollRt.anchorMax = Vector2.one;
            mainScrollRt.offsetMin = new Vector2(4f, 84f);
            mainScrollRt.offsetMax = new Vector2(-4f, -55f);
            mainScrollGo.AddComponent<Image>().color = new Color(0.045f, 0.040f, 0.033f, 0.96f);
            _hud.AddGoldBorder(mainScrollRt, new Color(0.42f, 0.35f, 0.18f, 0.65f));
            var viewportGo = new GameObject("Viewport");
            viewportGo.transform.SetParent(mainScrollRt, false);
            var viewportRt = viewportGo.AddComponent<RectTransform>();
            viewportRt.anchorMin = Vector2.zero;
            viewportRt.anchorMax = Vector2.one;
            viewportRt.offsetMin = new Vector2(1f, 1f);
            // The viewport ends 9 short of the right edge to leave room for the 6-wide scrollbar
            // placed at -7..-1 below.
            viewportRt.offsetMax = new Vector2(-9f, -1f);
            var viewportImg = viewportGo.AddComponent<Image>();
            // The almost transparent image gives the viewport a raycast target, so drags over
            // empty space still reach the ScrollRect. The RectMask2D clips rows that scroll
            // outside it.
            viewportImg.color = new Color(0f, 0f, 0f, 0.001f);
            viewportGo.AddComponent<RectMask2D>();
            var scrollRect = mainScrollGo.AddComponent<ScrollRect>();
            scrollRect.viewport = viewportRt;
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 32f;
            // Clamped movement stops the list at its ends instead of letting it bounce past them.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            var contentGo = new GameObject("Content");
            contentGo.transform.SetParent(viewportRt, false);
            RectTransform listContentRt = contentGo.AddComponent<RectTransform>();
            // Content is anchored and pivoted at the top edge. The layout group sizes the rows,
            // and the size fitter sets the content height to their total, so the list grows
            // downward and the ScrollRect gets a scroll range that matches it.
            listContentRt.anchorMin = new Vector2(0f, 1f);
            listContentRt.anchorMax = new Vector2(1f, 1f);
            listContentRt.pivot = new Vector2(0.5f, 1f);
            listContentRt.offsetMin = Vector2.zero;
            listContentRt.offsetMax = Vector2.zero;
            VerticalLayoutGroup vlg = contentGo.AddComponent<VerticalLayoutGroup>();
            vlg.spacing = 1f;
            vlg.padding = new RectOffset(2, 2, 2, 2);
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandWidth = true;
            vlg.childForceExpandHeight = false;
            ContentSizeFitter csf = contentGo.AddComponent<ContentSizeFitter>();
            csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.content = listContentRt;
            // The list content is stored in _mapGuideListParent for other methods of this class.
            _mapGuideListParent = listContentRt;
            var scrollbarGo = new GameObject("Scrollbar");
            scrollbarGo.transform.SetParent(mainScrollRt, false);
            var scrollbarRt = scrollbarGo.AddComponent<RectTransform>();
            scrollbarRt.anchorMin = new Vector2(1f, 0f);
            scrollbarRt.anchorMax = new Vector2(1f, 1f);
            scrollbarRt.pivot = new Vector2(1f, 0.5f);
            scrollbarRt.offsetMin = new Vector2(-7f, 2f);
            scrollbarRt.offsetMax = new Vector2(-1f, -2f);
            scrollbarGo.AddComponent<Image>().color = new Color(0.08f, 0.07f, 0.055f, 0.88f);
            var slidingGo = new GameObject("SlidingArea");
            slidingGo.transform.SetParent(scrollbarRt, false);
            var slidingRt = slidingGo.AddComponent<RectTransform>();
            slidingRt.anchorMin = Vector2.zero;
            slidingRt.anchorMax = Vector2.one;
            slidingRt.offsetMin = new Vector2(1f, 2f);
            slidingRt.offsetMax = new Vector2(-1f, -2f);
            var handleGo = new GameObject("Handle");
            handleGo.transform.SetParent(slidingRt, false);
            var handleRt = handleGo.AddComponent<RectTransform>();
            handleRt.anchorMin = Vector2.zero;
            handleRt.anchorMax = Vector2.one;
            handleRt.offsetMin = Vector2.zero;
            handleRt.offsetMax = Vector2.zero;
            var handleImg = handleGo.AddComponent<Image>();
            handleImg.color = new Color(0.76f, 0.62f, 0.30f, 0.92f);
            // The scrollbar runs bottom to top, so value 1 is the top of the list, matching the
            // ScrollRect's vertical normalized position. It is configured before being attached to
            // the ScrollRect and is set to stay visible.
            var vbar = scrollbarGo.AddComponent<Scrollbar>();
            vbar.direction = Scrollbar.Direction.BottomToTop;
            vbar.handleRect = handleRt;
            vbar.targetGraphic = handleImg;
            // RensarenCompactScrollbarThumb is given the scrollbar, the ScrollRect and the value
            // 20.
            scrollbarGo.AddComponent<RensarenCompactScrollbarThumb>().Configure(vbar, scrollRect, 20f);
            scrollRect.verticalScrollbar = vbar;
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            // The detail box is anchored to the bottom of the drawer and is 76 high, from 4 to 80.
            // Its text area holds 44 of that height, above the two buttons at y -50.
            var guideDetailBoxGo = new GameObject("GuideDetailBox");
            guideDetailBoxGo.transform.SetParent(_mapGuidePanelRt, false);
            var guideDetailBoxRt = guideDetailBoxGo.AddComponent<RectTransform>();
            guideDetailBoxRt.anchorMin = new Vector2(0f, 0f);
            guideDetailBoxRt.anchorMax = new Vector2(1f, 0f);
            guideDetailBoxRt.pivot = new Vector2(0.5f, 0f);
            guideDetailBoxRt.offsetMin = new Vector2(4f, 4f);
            guideDetailBoxRt.offsetMax = new Vector2(-4f, 80f);
            guideDetailBoxGo.AddComponent<Image>().color = new Color(0.095f, 0.078f, 0.05f, 0.97f);
            _hud.AddGoldBorder(guideDetailBoxRt, new Color(0.72f, 0.58f, 0.26f, 0.85f));
            _mapGuideDetailBox = guideDetailBoxGo;
            _mapGuideDetailText = _hud.MakeText(guideDetailBoxRt, "DetailTxt", new Vector2(6f, -4f), new Vector2(214f, 44f), 9, TextAnchor.UpperLeft, new Color(0.96f, 0.93f, 0.8f, 1f), true);
            // Rich text, wrapping and best fit between sizes 8 and 9 let longer stat text fit the
            // fixed 214x44 area by shrinking slightly rather than spilling over.
            _mapGuideDetailText.supportRichText = true;
            _mapGuideDetailText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _mapGuideDetailText.resizeTextForBestFit = true;
            _mapGuideDetailText.resizeTextMinSize = 8;
            _mapGuideDetailText.resizeTextMaxSize = 9;
            _mapGuideDetailText.text = "Chọn 1 quái vật hoặc Boss ở danh sách trên để xem chỉ số & đi tới bãi!";
            _mapGuideWalkBtn = _hud.MakeButton(guideDetailBoxRt, "BtnGuideWalk", new Vector2(6f, -50f), new Vector2(150f, 22f), "Tự đi tới bãi", () => OnClickGuideWalkSelectedMob(),
                new Color(0.16f, 0.40f, 0.18f, 0.98f), 9);
            // The walk button and its label are kept in fields so that other methods can change
            // them.
            _mapGuideWalkBtnText = _mapGuideWalkBtn.GetComponentInChildren<Text>();
            _hud.MakeButton(guideDetailBoxRt, "BtnGuideClear", new Vector2(160f, -50f), new Vector2(60f, 22f), "Xóa vùng", () => OnClickGuideWalkClear(),
                new Color(0.28f, 0.14f, 0.12f, 0.95f), 9);
            // The region dropdown lies over the list area, from 44 above the drawer bottom up to
            // just under the filter button. It is added after the list, so it draws over it.
            _mapGuideDropdownPanel = new GameObject("GuideRegionDropdown");
            _mapGuideDropdownPanel.transform.SetParent(_mapGuidePanelRt, false);
            var drFrame = _mapGuideDropdownPanel.AddComponent<RectTransform>();
            drFrame.anchorMin = Vector2.zero; drFrame.anchorMax = Vector2.one;
            drFrame.offsetMin = new Vector2(4f, 44f); drFrame.offsetMax = new Vector2(-4f, -54f);
            _mapGuideDropdownPanel.AddComponent<Image>().color = new Color(0.055f, 0.048f, 0.036f, 0.99f);
            _hud.AddGoldBorder(drFrame, new Color(0.84f, 0.68f, 0.30f, 0.96f));
            // The mask sits on the dropdown panel itself, so rows of the dropdown content outside
            // the panel are clipped.
            _mapGuideDropdownPanel.AddComponent<RectMask2D>();
            var scr = _mapGuideDropdownPanel.AddComponent<ScrollRect>();
            scr.horizontal = false; scr.vertical = true; scr.scrollSensitivity = 28f;
            // The dropdown content uses the same top-anchored layout and size fitter setup as the
            // main list, with 3 padding instead of 2.
            var dropContentGo = new GameObject("DropdownContent");
            dropContentGo.transform.SetParent(drFrame, false);
            var dropContentRt = dropContentGo.AddComponent<RectTransform>();
            dropContentRt.anchorMin = new Vector2(0f, 1f); dropContentRt.anchorMax = new Vector2(1f, 1f); dropContentRt.pivot = new Vector2(0.5f, 1f);
            dropContentRt.offsetMin = Vector2.zero; dropContentRt.offsetMax = Vector2.zero;
            VerticalLayoutGroup dvlg = dropContentGo.AddComponent<VerticalLayoutGroup>();
            dvlg.spacing = 1f; dvlg.padding = new RectOffset(3, 3, 3, 3); dvlg.childControlWidth = true; dvlg.childControlHeight = true; dvlg.childForceExpandWidth = true; dvlg.childForceExpandHeight = false;
            ContentSizeFitter dcsf = dropContentGo.AddComponent<ContentSizeFitter>(); dcsf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scr.content = dropContentRt;
            _mapGuideDropdownContent = dropContentRt;
            // The dropdown and the whole drawer start hidden, and other methods show them.
            _mapGuideDropdownPanel.SetActive(false);
            guideRoot.SetActive(false);
            // The map frame clips the map image with RectMask2D, so a zoomed or panned map never
            // draws outside the frame.
            var frame = new GameObject("MapFrame");
            frame.transform.SetParent(body, false);
            _worldMapFrameRt = frame.AddComponent<RectTransform>();
            _worldMapFrameRt.anchorMin = Vector2.zero; _worldMapFrameRt.anchorMax = Vector2.one;
            _worldMapFrameRt.offsetMin = new Vector2(2f, 28f); _worldMapFrameRt.offsetMax = new Vector2(-2f, -57f);
            frame.AddComponent<Image>().color = new Color(0.08f, 0.068f, 0.052f, 1f); frame.AddComponent<RectMask2D>();
            _hud.AddGoldBorder(_worldMapFrameRt, new Color(0.58f, 0.48f, 0.24f, 0.88f));
            var img = new GameObject("MapImg");
            img.transform.SetParent(_worldMapFrameRt, false);
            _worldMapImgRt = img.AddComponent<RectTransform>();
            // The map image is centred in the frame and starts at _mapBaseSize. Panning and
            // zooming move and resize this rect.
            _worldMapImgRt.anchorMin = new Vector2(0.5f, 0.5f); _worldMapImgRt.anchorMax = new Vector2(0.5f, 0.5f); _worldMapImgRt.pivot = new Vector2(0.5f, 0.5f);
            _worldMapImgRt.sizeDelta = _mapBaseSize; _worldMapBigImg = img.AddComponent<RawImage>(); _worldMapBigImg.color = Color.white;
            var markers = new GameObject("Markers"); markers.transform.SetParent(_worldMapImgRt, false);
            // The markers layer stretches over the whole map image, so markers stay aligned with
            // the map as the image moves and scales.
            var markerRt = markers.AddComponent<RectTransform>(); markerRt.anchorMin = Vector2.zero; markerRt.anchorMax = Vector2.one; markerRt.offsetMin = Vector2.zero; markerRt.offsetMax = Vector2.zero;
            _worldMapMarkersParent = markerRt;
            var pinGo = new GameObject("WaypointPin"); pinGo.transform.SetParent(_worldMapImgRt, false);
            _worldMapWaypointPin = pinGo.AddComponent<RectTransform>(); _worldMapWaypointPin.sizeDelta = new Vector2(22f, 26f);
            // The waypoint pin starts hidden, and it ignores raycasts so that clicks on the map
            // under it still reach the map.
            var pinImg = pinGo.AddComponent<Image>(); pinImg.sprite = UiSp("interface/worldmap/wmap_sign_location.png"); pinImg.preserveAspect = true; pinImg.color = Color.white; pinImg.raycastTarget = false; pinGo.SetActive(false);
            var arrowGo = new GameObject("PlayerArrow"); arrowGo.transform.SetParent(_worldMapImgRt, false);
            _worldMapPlayerArrow = arrowGo.AddComponent<RectTransform>(); _worldMapPlayerArrow.pivot = new Vector2(0.5f, 0.5f); _worldMapPlayerArrow.sizeDelta = new Vector2(20f,20f);
            // The arrow sprite is tried as png first and then as ddj. If neither loads, a yellow
            // tint makes the plain image still show as a marker.
            var arrowImg = arrowGo.AddComponent<Image>(); arrowImg.sprite = UiSp("interface/minimap/mm_sign_character.png") ?? UiSp("interface/minimap/mm_sign_character.ddj"); arrowImg.preserveAspect = true; arrowImg.color = arrowImg.sprite != null ? Color.white : new Color(1f,0.92f,0.25f,1f); arrowImg.raycastTarget = false;
            _mapPanZoom = frame.AddComponent<RensarenWorldMapPanZoom>();
            // Configure receives the frame and image rects, a change callback that ignores its
            // argument and calls UpdateMapView, and the hover and click handlers that take map UV
            // positions. This must run after _worldMapImgRt is created.
            _mapPanZoom.Configure(_worldMapFrameRt, _worldMapImgRt, _ => UpdateMapView(), OnMapCursorHoverUv, OnMapClickWalkUv);
            var botBar = _hud.MakeBox(body, "MapBottomBar", new Vector2(0f,0f), new Vector2(1f,0f), new Vector2(0f,2f), new Vector2(0f,24f), new Color(0.07f,0.07f,0.065f,0.96f), 0f, true);
            // As with the top banner, the bottom frame sprite replaces the flat colour only when
            // it loads.
            var botFrame = UiSp("interface/worldmap/wmap_wnd_bottom_frame.png"); if (botFrame!=null){ botBar.GetComponent<Image>().sprite=botFrame; botBar.GetComponent<Image>().color=Color.white; }
            _worldMapCursorText = _hud.MakeText(botBar, "CursorCoord", new Vector2(8f,-2f), new Vector2(540f,20f), 10, TextAnchor.MiddleLeft, new Color(0.95f,0.94f,0.86f,1f), true);
            _worldMapCursorText.text = "Nhấn chuột trái / phải: Tự chạy tránh vật cản & qua cầu  •  Kéo chuột: Di chuyển bản đồ  •  Cuộn: Thu phóng";
            _worldMapZoomText = _hud.MakeText(botBar, "ZoomTxt", new Vector2(-8f,-2f), new Vector2(120f,20f), 10, TextAnchor.MiddleRight, new Color(1f,0.9f,0.5f,1f), true);
            // The zoom label is anchored and pivoted at the bar's top-right corner, so its -8 x
            // offset measures in from the right edge.
            _worldMapZoomText.rectTransform.anchorMin = new Vector2(1f,1f); _worldMapZoomText.rectTransform.anchorMax = new Vector2(1f,1f); _worldMapZoomText.rectTransform.pivot = new Vector2(1f,1f); _worldMapZoomText.rectTransform.anchoredPosition = new Vector2(-8f,-2f);
            _worldMapZoomText.text = "Thu phóng: 235%";
            // InitMapGuideGroups runs last, after every guide field above has been assigned.
            InitMapGuideGroups();
        }

        /// <summary>
        /// Closes both the drawer and its dropdown and clears their open flags. It also puts the
        /// map frame's bottom-left offset back to (2, 28), the value set in BuildMapBody, so the
        /// map fills the body width again. Each null check lets this run before BuildMapBody has
        /// created the widgets.
        /// </summary>
        private void ApplyMapGuideDrawerLayout()
        {
            _mapGuideOpen = false;
            _mapGuideDropdownOpen = false;
            if (_mapGuideDropdownPanel != null) _mapGuideDropdownPanel.SetActive(false);
            if (_mapGuidePanelRt != null) _mapGuidePanelRt.gameObject.SetActive(false);
            if (_worldMapFrameRt != null) _worldMapFrameRt.offsetMin = new Vector2(2f, 28f);
        }

        private int CountGuideMobsInGroup(int groupIdx)
        {
            // A missing database, missing map data or missing guide list each give 0.
            var mapData = RensarenWorldDatabase.Instance?.AuthenticWorldMap;
            if (mapData?.guideMonsters == null) return 0;
            // Index 0 and any out-of-range index mean "all groups" and return the full array
            // length, null entries included.
            if (groupIdx <= 0 || groupIdx >= _mapGuideGroups.Count) return mapData.guideMonsters.Length;
            string selected = _mapGuideGroups[groupIdx];
            int count = 0;
            // Group names are compared by ordinal, ignoring case, and null entries are skipped.
            // For example, group "desert" also matches entries tagged "Desert".
            for (int i = 0; i < mapData.guideMonsters.Length; i++) if (mapData.guideMonsters[i] != null && string.Equals(mapData.guideMonsters[i].group, selected, StringComparison.OrdinalIgnoreCase)) count++;
            return count;
        }
    }
}

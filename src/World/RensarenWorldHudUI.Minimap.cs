/*
 * Builds the top-right minimap column, a row of utility buttons and a quest tracker panel at
 * runtime, and turns minimap clicks and zoom presses into world actions.
 * BuildMinimapAndQuestTracker creates every object once and keeps the pieces that later code
 * updates in fields: the map image rect, the pooled marker dots, the player arrow, the text labels
 * and the tracker buttons. Clicks on the circular mask report a UV over the map image to
 * OnMinimapClickUv. It maps the UV to region and world coordinates, adjusts the point against the
 * nav grid and terrain, and sets the player's move destination. AdjustMinimapAndCamZoom changes
 * the shared zoom scale, resizes the map image and invalidates cached layout state.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using UnityEngine.Events;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Must run after _hudRoot exists, because every top-level object here is parented to it.
        /// Each call creates a fresh set of objects and overwrites the stored references, so it is
        /// meant to run once per HUD.
        /// </summary>
        private void BuildMinimapAndQuestTracker()
        {
            var columnGo = new GameObject("MinimapColumn");
            columnGo.transform.SetParent(_hudRoot.transform, false);
            var column = columnGo.AddComponent<RectTransform>();
            column.anchorMin = new Vector2(1f, 1f);
            column.anchorMax = new Vector2(1f, 1f);
            column.pivot = new Vector2(1f, 1f);
            column.anchoredPosition = new Vector2(-6f, -4f);
            column.sizeDelta = new Vector2(156.8f, 206.08f);
            // The column gets its own Canvas and GraphicRaycaster, so it draws and handles pointer
            // events as a separate canvas nested under the HUD root.
            var columnCanvas = columnGo.AddComponent<Canvas>();
            columnCanvas.pixelPerfect = false;
            columnGo.AddComponent<GraphicRaycaster>();
            var columnBg = columnGo.AddComponent<Image>();
            // An alpha of 0.001 keeps the background invisible in practice while still giving the
            // column a raycastable graphic over its whole rectangle, which the drag handler added
            // next can use.
            columnBg.color = new Color(0f, 0f, 0f, 0.001f);
            MakeHudDraggable(column, "HUD_Minimap");

            var frame = CreateChildRect(column, "MmFrame", 0f, 0f, 156.8f, 206.08f);

            // The mask's rect is stored in _mmMaskRt. Children of this rect are clipped to the
            // mm_alpha sprite's shape, and showMaskGraphic = false stops that sprite from drawing.
            var maskRt = CreateChildRect(frame, "MapCircleMask", 12.32f, 62.72f, 117.6f, 117.6f);
            _mmMaskRt = maskRt;
            var maskImg = maskRt.gameObject.AddComponent<Image>();
            maskImg.sprite = UiSp("interface/minimap/mm_alpha.png");
            maskImg.color = Color.white;
            var mask = maskRt.gameObject.AddComponent<Mask>();
            mask.showMaskGraphic = false;

            // The dark fill fills the mask and is the first child, so it shows through wherever
            // the map texture does not cover the circle.
            StretchFull(MakeBox(maskRt, "VoidBg", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.05f, 0.06f, 0.07f, 1f), 1f, false));

            var mapTexGo = new GameObject("MapTex");
            mapTexGo.transform.SetParent(maskRt, false);
            _mmMapImgRt = mapTexGo.AddComponent<RectTransform>();
            _mmMapImgRt.anchorMin = new Vector2(0.5f, 0.5f);
            _mmMapImgRt.anchorMax = new Vector2(0.5f, 0.5f);
            _mmMapImgRt.pivot = new Vector2(0.5f, 0.5f);
            // At 404 by 404 the map image is far larger than the 117.6 mask, so only a central
            // window shows. AdjustMinimapAndCamZoom later replaces this size.
            _mmMapImgRt.sizeDelta = new Vector2(404f, 404f);
            _mmMapRaw = mapTexGo.AddComponent<RawImage>();
            // With raycasting off on the map texture, pointer events fall through to the mask
            // object, where the click handler below is attached.
            _mmMapRaw.raycastTarget = false;
            var clickHandler = maskRt.gameObject.AddComponent<RensarenMinimapClickMove>();
            // The handler is given the map image rect, so the UV it reports is measured over the
            // whole texture, not the visible circle. OnMinimapClickUv is the callback that
            // receives it.
            clickHandler.Configure(_mmMapImgRt, OnMinimapClickUv);

            var markerHost = new GameObject("Markers");
            markerHost.transform.SetParent(_mmMapImgRt, false);
            // The marker host is stretched over the map image, so anything placed under it moves
            // and scales with the texture.
            StretchFull(markerHost.AddComponent<RectTransform>());
            _mmMarkersParent = markerHost.transform;

            // Initialize Monster / Enemy Dots
            var monsterSpr = UiSp("interface/minimap/mm_sign_monster.png");
            // Mob dots form a fixed pool created inactive and parented to the map image, so
            // positions set later are in map-image space. _mmMobDots must hold at least
            // MaxMmMobDots entries.
            for (int i = 0; i < MaxMmMobDots; i++)
            {
                var go = new GameObject($"MmMobDot_{i}");
                go.transform.SetParent(_mmMapImgRt, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(8.5f, 8.5f);
                var img = go.AddComponent<Image>();
                img.sprite = monsterSpr;
                // If the sprite fails to load, the dot still shows as a plain red square instead
                // of disappearing. The other pools use the same fallback-colour pattern.
                img.color = monsterSpr != null ? Color.white : new Color(0.95f, 0.18f, 0.16f, 1f);
                img.raycastTarget = false;
                go.SetActive(false);
                _mmMobDots[i] = rt;
            }

            // Initialize Unique / Champion Dots
            var uniqueSpr = UiSp("interface/minimap/mm_sign_unique.png");
            // Eight unique dots are written, so _mmUniqueDots needs at least eight slots. They are
            // drawn larger (13.5) than mob dots (8.5).
            for (int i = 0; i < 8; i++)
            {
                var go = new GameObject($"MmUniqueDot_{i}");
                go.transform.SetParent(_mmMapImgRt, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(13.5f, 13.5f);
                var img = go.AddComponent<Image>();
                img.sprite = uniqueSpr;
                img.color = uniqueSpr != null ? Color.white : new Color(0.86f, 0.32f, 1f, 1f);
                img.raycastTarget = false;
                go.SetActive(false);
                _mmUniqueDots[i] = rt;
            }

            // Initialize Pet Dots
            var petSpr = UiSp("interface/minimap/mm_sign_animal.png");
            // Three pet dot slots are written into _mmPetDots.
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject($"MmPetDot_{i}");
                go.transform.SetParent(_mmMapImgRt, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(9f, 9f);
                var img = go.AddComponent<Image>();
                img.sprite = petSpr;
                img.color = petSpr != null ? Color.white : new Color(0.95f, 0.65f, 0.25f, 1f);
                img.raycastTarget = false;
                go.SetActive(false);
                _mmPetDots[i] = rt;
            }

            // Initialize Party Member Dots & Off-Screen Arrows
            var partySpr = UiSp("interface/minimap/mm_sign_party.png");
            var partyArrowSpr = UiSp("interface/minimap/mm_sign_partyarrow.png");
            // Seven party slots are created. Each one has a dot on the map image and an arrow on
            // the mask, in matching indices of _mmPartyDots and _mmPartyArrows.
            for (int i = 0; i < 7; i++)
            {
                var go = new GameObject($"MmPartyDot_{i}");
                go.transform.SetParent(_mmMapImgRt, false);
                var rt = go.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f); rt.anchorMax = new Vector2(0.5f, 0.5f); rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(10f, 10f);
                var img = go.AddComponent<Image>();
                img.sprite = partySpr;
                img.color = partySpr != null ? Color.white : new Color(0.32f, 0.96f, 0.62f, 1f);
                img.raycastTarget = false;
                go.SetActive(false);
                _mmPartyDots[i] = rt;

                var arrowGo = new GameObject($"MmPartyArrow_{i}");
                // The arrow is parented to the mask rather than the map image, so it stays in the
                // circle's own coordinates and does not pan with the map. That suits a pointer
                // placed at the edge of the circle.
                arrowGo.transform.SetParent(maskRt, false);
                var arrowRt = arrowGo.AddComponent<RectTransform>();
                arrowRt.anchorMin = new Vector2(0.5f, 0.5f); arrowRt.anchorMax = new Vector2(0.5f, 0.5f); arrowRt.pivot = new Vector2(0.5f, 0.5f);
                arrowRt.sizeDelta = new Vector2(13f, 13f);
                var arrowImg = arrowGo.AddComponent<Image>();
                arrowImg.sprite = partyArrowSpr;
                arrowImg.color = partyArrowSpr != null ? Color.white : new Color(0.28f, 0.95f, 0.52f, 1f);
                arrowImg.raycastTarget = false;
                arrowGo.SetActive(false);
                _mmPartyArrows[i] = arrowRt;
            }

            // Player Character Pin Pointer
            var playerGo = new GameObject("PlayerArrow");
            // The player arrow also sits on the mask and is centred there. The map image moves
            // beneath it, and the arrow does not.
            playerGo.transform.SetParent(maskRt, false);
            _mmPlayerDot = playerGo.AddComponent<RectTransform>();
            _mmPlayerDot.anchorMin = new Vector2(0.5f, 0.5f);
            _mmPlayerDot.anchorMax = new Vector2(0.5f, 0.5f);
            _mmPlayerDot.pivot = new Vector2(0.5f, 0.5f);
            _mmPlayerDot.sizeDelta = new Vector2(16f, 16f);
            var playerImg = playerGo.AddComponent<Image>();
            playerImg.sprite = UiSp("interface/minimap/mm_sign_character.png");
            // The colour is checked against the assigned sprite, so a missing sprite leaves a
            // plain yellow square.
            playerImg.color = playerImg.sprite != null ? Color.white : Color.yellow;
            playerImg.raycastTarget = false;

            // The ring is created after the mask, so it draws over the map and its markers as a
            // frame. It has raycasting off so clicks still reach the map.
            var ringImg = CreateChildRect(frame, "MmRing", 0f, 0f, 156.8f, 206.08f).gameObject.AddComponent<Image>();
            ringImg.sprite = UiSp("interface/minimap/mm_window.png");
            ringImg.raycastTarget = false;

            _mmZoneText = MakeSharpText(frame, "Zone", new Vector2(10.08f, -5.6f), new Vector2(122.08f, 21.28f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.88f, 0.54f, 1f), true);
            _mmZoneText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _mmZoneText.verticalOverflow = VerticalWrapMode.Truncate;
            // Best fit shrinks long zone names down to size 11 and lets short ones grow to 22
            // within the 21.28-high box. Wrap plus Truncate cuts off anything that still does not
            // fit.
            _mmZoneText.resizeTextForBestFit = true; _mmZoneText.resizeTextMinSize = 11; _mmZoneText.resizeTextMaxSize = 22;
            _mmCoordText = MakeSharpText(frame, "Coords", new Vector2(5.6f, -29.12f), new Vector2(131.04f, 17.92f), 10, TextAnchor.MiddleCenter, new Color(0.92f, 0.96f, 1f, 1f), true);

            var mapBtn = CreateChildRect(frame, "BtnMap", 108.08f, 49.84f, 32.48f, 32.48f);
            var mapImg = AddRensarenSprite(mapBtn, UiSp("interface/minimap/mm_map_button.png"), Color.white, true);
            var mapButton = mapBtn.gameObject.AddComponent<Button>();
            mapButton.targetGraphic = mapImg;
            RensarenUiFactory.ApplyButtonSpriteState(mapButton, "interface/minimap/mm_map_button.ddj");
            // Toggles the window registered under the key "map".
            mapButton.onClick.AddListener(() => ToggleWindow("map"));

            var zoomInBtn = CreateChildRect(frame, "BtnZoomIn", 119.28f, 151.76f, 23.52f, 23.52f);
            var zoomInImg = AddRensarenSprite(zoomInBtn, UiSp("interface/minimap/mm_zoomin.png"), Color.white, true);
            var zoomInButton = zoomInBtn.gameObject.AddComponent<Button>();
            zoomInButton.targetGraphic = zoomInImg;
            RensarenUiFactory.ApplyButtonSpriteState(zoomInButton, "interface/minimap/mm_zoomin.ddj");
            // Each zoom press changes the minimap by 0.08 and the camera boom by 2, in opposite
            // directions. Zoom in grows the map scale and shortens the boom. Zoom out does the
            // reverse.
            zoomInButton.onClick.AddListener(() => AdjustMinimapAndCamZoom(0.08f, -2.00f));

            var zoomOutBtn = CreateChildRect(frame, "BtnZoomOut", 100.24f, 169.68001f, 23.52f, 23.52f);
            var zoomOutImg = AddRensarenSprite(zoomOutBtn, UiSp("interface/minimap/mm_zoomout.png"), Color.white, true);
            var zoomOutButton = zoomOutBtn.gameObject.AddComponent<Button>();
            zoomOutButton.targetGraphic = zoomOutImg;
            RensarenUiFactory.ApplyButtonSpriteState(zoomOutButton, "interface/minimap/mm_zoomout.ddj");
            zoomOutButton.onClick.AddListener(() => AdjustMinimapAndCamZoom(-0.08f, 2.00f));

            var pillSpr = MobileHudSlicedSp("chat_glass_panel", 12f);
            var utilRowGo = new GameObject("QuestUtilityStrip");
            utilRowGo.transform.SetParent(_hudRoot.transform, false);
            // The strip is anchored to the top-right corner like the column. Its offset of -209
            // places it just under the column, which spans from -4 down to about -210.
            utilRowGo.AddComponent<RectTransform>().anchorMin = new Vector2(1f, 1f);
            utilRowGo.transform.GetComponent<RectTransform>().anchorMax = new Vector2(1f, 1f);
            utilRowGo.transform.GetComponent<RectTransform>().pivot = new Vector2(1f, 1f);
            utilRowGo.transform.GetComponent<RectTransform>().anchoredPosition = new Vector2(-6f, -209f);
            utilRowGo.transform.GetComponent<RectTransform>().sizeDelta = new Vector2(102f, 32f);

            // The three action buttons sit at x offsets 0, 36 and 72 inside the 102-wide strip.
            // Only the mailbox call keeps its icon, through _hudMailboxIcon. The others discard
            // theirs with out _.
            var mboxBtn = CreateHudActionBtn(utilRowGo.transform, "BtnHudMailbox", 0f, UiSp("icon/etc/letteralarm_1.png"), "Hộp thư (Tin nhắn)", "Xem thư đến, soạn thư, gửi thư Bang hội & Liên minh\n(Chuẩn dữ liệu gốc Silkroad Online)", OnHudMailboxClick, out _hudMailboxIcon);

            // Unread mail counter badge (top-right corner of the mailbox icon)
            var mbxBadgeRt = new GameObject("UnreadBadge").AddComponent<RectTransform>();
            // The anchor is the button's top-right corner and the pivot is the centre, so the
            // badge's centre sits 2 units inside that corner.
            mbxBadgeRt.SetParent(mboxBtn, false);
            mbxBadgeRt.anchorMin = new Vector2(1f, 1f);
            mbxBadgeRt.anchorMax = new Vector2(1f, 1f);
            mbxBadgeRt.pivot = new Vector2(0.5f, 0.5f);
            mbxBadgeRt.anchoredPosition = new Vector2(-2f, -2f);
            mbxBadgeRt.sizeDelta = new Vector2(14f, 14f);

            var mbxBadgeBgImg = mbxBadgeRt.gameObject.AddComponent<Image>();
            mbxBadgeBgImg.sprite = GetSoftCircleSprite();
            mbxBadgeBgImg.color = new Color(0.92f, 0.16f, 0.14f, 1f); // Vibrant ruby red
            mbxBadgeBgImg.raycastTarget = false;

            _hudMailboxBadgeText = MakeSharpText(mbxBadgeRt, "Cnt", new Vector2(-0.5f, -0.5f), new Vector2(15f, 14f), 9, TextAnchor.MiddleCenter, Color.white, true);
            // The count starts at "0". The badge object stays hidden until other code activates it
            // and sets the text.
            _hudMailboxBadgeText.text = "0";
            _hudMailboxBadgeText.raycastTarget = false;

            _hudMailboxBadgeGo = mbxBadgeRt.gameObject;
            _hudMailboxBadgeGo.SetActive(false); // Hidden by default until unread mail exists

            var fbBtn = CreateHudActionBtn(utilRowGo.transform, "BtnHudFanpage", 36f, UiSp("icon/etc/hud_facebook_fanpage.png"), "Fanpage Facebook", "Theo dõi tin tức, sự kiện & cộng đồng Con Đường Tơ Lụa 3D", OnFanpageClick, out _);
            var wbBtn = CreateHudActionBtn(utilRowGo.transform, "BtnHudWebsite", 72f, LoadSocialIconSprite("RENSAREN/UI/hud_website_globe", "icon/etc/hud_website_globe.png"), "Website", "Truy cập Trang chủ chính thức Con Đường Tơ Lụa 3D — Tin tức, Tải game & Giftcode", OnWebsiteClick, out _);

            // The tracker is anchored top-right at -244, below the utility strip, and is 226 by
            // 124.
            var qtBox = MakeBox(_hudRoot.transform, "QuestTracker",
                new Vector2(1f, 1f), new Vector2(1f, 1f),
                new Vector2(-6f, -244f), new Vector2(226f, 124f),
                Color.white, 1f, false);
            var trackerImg = qtBox.GetComponent<Image>();
            // With the sliced glass sprite, the panel is a tinted nine-slice. Without it, the
            // panel falls back to a translucent dark fill with a gold border, so the tracker still
            // has a visible edge.
            if (pillSpr != null)
            {
                trackerImg.sprite = pillSpr;
                trackerImg.type = Image.Type.Sliced;
                trackerImg.color = new Color(1f, 1f, 1f, 0.86f);
            }
            else
            {
                trackerImg.color = new Color(0.045f, 0.055f, 0.075f, 0.62f);
                AddGoldBorder(qtBox, new Color(0.86f, 0.76f, 0.5f, 0.34f));
            }
            var qtDrag = MakeHudDraggable(qtBox, "HUD_QuestTracker_v2");
            // _questTrackerBox is the object the toggle listener at the end of this method acts
            // on.
            _questTrackerBox = qtBox.gameObject;

            var qIcon = new GameObject("QIcon").AddComponent<RectTransform>();
            qIcon.transform.SetParent(qtBox, false);
            qIcon.anchorMin = new Vector2(0f, 1f);
            qIcon.anchorMax = new Vector2(0f, 1f);
            qIcon.pivot = new Vector2(0f, 1f);
            qIcon.anchoredPosition = new Vector2(7f, -4f);
            qIcon.sizeDelta = new Vector2(14f, 14f);
            var qIconImg = qIcon.gameObject.AddComponent<Image>();
            // If the first quest icon path gives null, the second path is tried. If the result is
            // still null, the icon object is disabled below.
            qIconImg.sprite = UiSp("interface/underbar/ub_new_icon_quest.png") ?? UiSp("icon/action/icon_cha_quest.png");
            qIconImg.preserveAspect = true;
            qIconImg.color = new Color(1f, 0.92f, 0.62f, 0.96f);
            qIconImg.raycastTarget = false;
            if (qIconImg.sprite == null)
                qIcon.gameObject.SetActive(false);

            var qtTitle = MakeSharpText(qtBox, "Title", new Vector2(24f, -3f), new Vector2(194f, 18f), 11, TextAnchor.MiddleLeft, new Color(1f, 0.9f, 0.54f, 1f), true);
            qtTitle.text = "Nhiệm vụ (Q)";

            var hairline = new GameObject("Hairline").AddComponent<RectTransform>();
            hairline.SetParent(qtBox, false);
            hairline.anchorMin = new Vector2(0f, 1f);
            hairline.anchorMax = new Vector2(1f, 1f);
            hairline.pivot = new Vector2(0.5f, 1f);
            hairline.anchoredPosition = new Vector2(0f, -22f);
            hairline.sizeDelta = new Vector2(-14f, 1f);
            var hairImg = hairline.gameObject.AddComponent<Image>();
            hairImg.color = new Color(0.86f, 0.76f, 0.5f, 0.24f);
            hairImg.raycastTarget = false;

            _questTrackerText = MakeSharpText(qtBox, "Body", new Vector2(8f, -25f), new Vector2(210f, 68f), 11, TextAnchor.UpperLeft, new Color(0.96f, 0.97f, 0.99f, 1f), false);
            _questTrackerText.supportRichText = true;
            _questTrackerText.lineSpacing = 1.12f;
            _questTrackerText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // The body wraps horizontally and truncates vertically, so quest text longer than the
            // 68-high area is cut off rather than overflowing the panel.
            _questTrackerText.verticalOverflow = VerticalWrapMode.Truncate;

            var qtPillOn = MobileHudSlicedSp("chat_pill_on", 9f);
            var qtPillOff = MobileHudSlicedSp("chat_pill_off", 9f);
            // The action pill gets the "on" sprite and a width of 114 from x 7. It returns its
            // background image and label so other code can restyle them. The abandon pill uses the
            // "off" sprite at x 125 and keeps only its label.
            _qtActionBtn = CreateTinyPillButton(qtBox, "BtnQtAction", 7f, 114f, qtPillOn, new Color(0.56f, 0.84f, 1f, 0.96f), new Color(0.95f, 0.98f, 1f, 1f), "Đi tới mục tiêu", OnClickQuestTrackerPrimary, out _qtActionBgImg, out _qtActionLabel);
            _qtAbandonBtn = CreateTinyPillButton(qtBox, "BtnQtAbandon", 125f, 94f, qtPillOff, new Color(1f, 0.56f, 0.58f, 0.92f), new Color(1f, 0.84f, 0.84f, 1f), "Hủy nhiệm vụ", OnClickQuestTrackerAbandon, out _, out _qtAbandonLabel);

            // A Button on the whole tracker box makes a click anywhere on the panel play a pop and
            // flip the body text's visibility. The header and pills stay shown.
            var qtToggleButton = _questTrackerBox.AddComponent<Button>();
            qtToggleButton.onClick.AddListener(() =>
            {
                RensarenScreenTransition.PlayPop(_questTrackerBox.transform);
                if (_questTrackerText != null)
                {
                    _questTrackerText.gameObject.SetActive(!_questTrackerText.gameObject.activeSelf);
                }
            });
        }

        /// <summary>
        /// Without a current city or player controller the click is ignored. Otherwise the UV is
        /// turned into region coordinates (rx, ry), then world position, then a ground-adjusted
        /// destination.
        /// </summary>
        private void OnMinimapClickUv(Vector2 uv)
        {
            if (World?.CurrentCity == null || World.PlayerCtrl == null) return;
            var cityDef = World.CurrentCity;
            float rx, ry;
            // The linear fit is used only when the draw size is positive and both slopes are
            // larger than 0.01 in magnitude, which keeps the division away from zero. In every
            // other case the min/max region bounds are used.
            if (cityDef.mapDrawW > 0 && cityDef.mapDrawH > 0 && Mathf.Abs(cityDef.mapFitAx) > 0.01f && Mathf.Abs(cityDef.mapFitAy) > 0.01f)
            {
                rx = (uv.x * cityDef.mapDrawW - cityDef.mapFitBx) / cityDef.mapFitAx;
                // The fit solves pixel = A * region + B for region. V is flipped here because the
                // fit's pixel Y runs opposite to UV Y. For example, with mapDrawW 1000, Bx 0 and
                // Ax 10, uv.x 0.5 gives pixel 500 and rx 50.
                ry = ((1f - uv.y) * cityDef.mapDrawH - cityDef.mapFitBy) / cityDef.mapFitAy;
            }
            else
            {
                // The fallback spreads the UV over the inclusive region range, which is why 1 is
                // added. It does not flip V. For example, min 100 and max 103 give a span of 4, so
                // uv.x 0.5 gives rx 102. Max(1, …) keeps the span at least 1.
                rx = cityDef.mapMinRx + uv.x * Mathf.Max(1f, cityDef.mapMaxRx - cityDef.mapMinRx + 1f);
                ry = cityDef.mapMinRy + uv.y * Mathf.Max(1f, cityDef.mapMaxRy - cityDef.mapMinRy + 1f);
            }
            
            // The region offset from the city origin is scaled by 1920 to give local X/Z. The
            // lines at 330 apply the inverse of this conversion.
            float lx = (rx - (float)cityDef.originRx) * 1920.0f;
            float lz = (ry - (float)cityDef.originRy) * 1920.0f;
            
            Vector3 playerPos = World.PlayerCtrl.transform.position;
            // For now the target keeps the player's current height. It is replaced below only for
            // nearby targets.
            float ly = playerPos.y;
            
            Vector3 rawTarget = new Vector3(lx, ly, lz);
            
            // If target cell is blocked, find nearest walkable point within 18 cells radius
            if (World.ActiveNavGrid != null && World.ActiveNavGrid.GetCellFlag(lx, lz) == 0)
            {
                // rawTarget is passed as both input and out parameter, so the found point replaces
                // the clicked one.
                World.ActiveNavGrid.TryFindNearestWalkableWorldPos(rawTarget, out rawTarget, 18);
            }
            
            // Only snap to terrain and safe ground when the target is within 1850 units
            Vector2 posXZ = new Vector2(playerPos.x, playerPos.z);
            Vector2 targetXZ = new Vector2(rawTarget.x, rawTarget.z);
            float distSq = Vector2.SqrMagnitude(targetXZ - posXZ);
            // Squared distances avoid a square root, and 3422500 is 1850 squared. For example,
            // offsets of 1000 and 1500 give 3,250,000, which counts as nearby.
            bool isNearby = distSq <= 3422500f;
            
            rawTarget.y = isNearby ? RensarenWorldManager.SampleTerrainY(rawTarget, ly, true) : ly;
            
            // Distant targets skip both the terrain sample and the flat-ground search, keeping the
            // player's height.
            Vector3 finalDest = isNearby ? World.FindSafeFlatGroundNear(rawTarget, 120.0f, true, false) : rawTarget;
            
            World.PlayerCtrl.SetMoveDestination(finalDest);
            
            // The destination is converted back to region coordinates, so the toast shows where
            // the player will actually go after any nav and ground adjustment, not where the click
            // landed.
            float curRx = cityDef.originRx + (finalDest.x / 1920.0f);
            float curRy = cityDef.originRy + (finalDest.z / 1920.0f);
            float curK = (curRx - 135.0f) * 192.0f;
            float curA = (curRy - 92.0f) * 192.0f;
            ShowToast($"Đang tự chạy tới (X:{Mathf.RoundToInt(curK)}, Y:{Mathf.RoundToInt(curA)})!", true);
        }

        /// <summary>
        /// The minimap scale is clamped to 0.55 to 2.2. For example, 2.18 plus 0.08 would be 2.26
        /// and is held at 2.2. The camera delta is applied unclamped here, and any limit is left to
        /// the camera.
        /// </summary>
        private void AdjustMinimapAndCamZoom(float mmDelta, float camDeltaBoom)
        {
            _mmZoomScale = Mathf.Clamp(_mmZoomScale + mmDelta, 0.55f, 2.2f);
            if (_mmMapImgRt != null)
            {
                // The size comes from ComputeMinimapImageSize for the current city, which may be
                // null here.
                _mmMapImgRt.sizeDelta = ComputeMinimapImageSize(World?.CurrentCity);
            }
            // NaN compares unequal to every value, including NaN, so the cached clamped offset can
            // never match the next computed one. Resetting the poll time alongside it lets the
            // minimap layout be redone after a zoom change.
            _lastMmClampedOff = new Vector2(float.NaN, float.NaN);
            _mmRadarPollAt = 0f;
            World?.WorldCam?.AdjustZoom(camDeltaBoom);
        }
    }
}

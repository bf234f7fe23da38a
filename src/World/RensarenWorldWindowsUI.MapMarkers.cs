/*
 * Rebuilds the map window's image and all of its markers from scratch on each call. _mapWorldMode
 * selects one of two modes: a continent view or a single-city view. Each run clears
 * _worldMapMarkersParent and _mapRevPinImgs, sizes _worldMapImgRt from the frame size times
 * _mapZoom, then adds pins whose anchors are map UVs, so they move and scale with the image.
 * Several pin click handlers write shared fields such as _mapGuideSelectedMobId or
 * _mapRevDungeonGroupOpen and then call RefreshMap again, so this method is also the redraw path
 * for its own buttons. Last, it places the player arrow, applies the zoom and optionally scrolls
 * the view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Redraws the map. recenterOnPlayer resets zoom to the mode's default and scrolls to the
        /// player. focusContinentUv scrolls to a given continent UV instead, and is used in world
        /// mode only. overrideZoom, also world mode only, replaces the zoom and is clamped to
        /// 1..5.5. With everything off, as in RefreshMap(false), the current zoom and scroll are
        /// kept, which is how toggles redraw without moving the view.
        /// </summary>
        private void RefreshMap(bool recenterOnPlayer = true, Vector2? focusContinentUv = null, float? overrideZoom = null)
        {
            RensarenWorldManager wm = _hud.World;
            // Nothing is drawn without a current city and the big map image; the city branch below
            // uses CurrentCity without checking it again.
            if (wm?.CurrentCity == null || _worldMapBigImg == null) return;

            var catalog = RensarenDatabase.Instance.Catalog;

            ApplyMapGuideDrawerLayout();
            // Markers are rebuilt rather than updated, so the previous pins are cleared first.
            // _mapRevPinImgs is emptied so that it lists only the reverse-return flags built in
            // this pass.
            ClearChildren(_worldMapMarkersParent);
            _mapRevPinImgs.Clear();

            // Forces a layout pass so the frame rect reports its current size. A width or height
            // of 100 or less is treated as not laid out yet and replaced by 704 or 400.
            Canvas.ForceUpdateCanvases();
            float content_width = _worldMapFrameRt != null && _worldMapFrameRt.rect.width > 100f ? _worldMapFrameRt.rect.width : 704f;
            float content_height = _worldMapFrameRt != null && _worldMapFrameRt.rect.height > 100f ? _worldMapFrameRt.rect.height : 400f;

            // An inspected city (_mapInspectCityId > 0) takes priority over the player's city; 0
            // or less means none is being inspected.
            int target_city_id = _mapInspectCityId > 0 ? _mapInspectCityId : wm.CurrentCity.id;

            // Tints hub buttons in three levels: the target city brightest, the player's own city
            // a mid tone when it is not the target, and every other city dark. Null entries are
            // skipped.
            foreach (var kv in _mapHubBtnImgs)
            {
                if (kv.Value == null) continue;
                kv.Value.color = kv.Key == target_city_id ? new Color(0.46f, 0.34f, 0.10f, 0.98f) :
                                  kv.Key == wm.CurrentCity.id ? new Color(0.24f, 0.22f, 0.12f, 0.96f) :
                                  new Color(0.16f, 0.13f, 0.08f, 0.96f);
            }

            // Continent view: one world texture covers the whole UV range, and markers are
            // anchored by continent UVs.
            if (_mapWorldMode)
            {
                // Without a player controller, the header shows the city name instead of the zone
                // at the player's position.
                string zone = wm.PlayerCtrl != null ? RensarenWorldDatabase.Instance.GetZoneNameAtWorldPos(wm.CurrentCity, wm.PlayerCtrl.transform.position) : wm.CurrentCity.name;
                _worldMapInfoText.text = RensarenLocalization.TranslateUiText($"Bản đồ Thế giới  |  Đang ở: {zone}");

                // Tries three catalog paths in order and takes the first sprite found. If none is
                // found, the previous texture stays on the image, but the UV rect below is still
                // reset to the full texture.
                Sprite world_full = catalog?.GetUiSprite("interface/worldmap/map/map_world_full.png") ??
                                     catalog?.GetUiSprite("interface/worldmap/map/map_world_full.ddj") ??
                                     catalog?.GetUiSprite("interface/worldmap/map_world_full.png");

                if (world_full != null)
                {
                    _worldMapBigImg.texture = world_full.texture;
                }
                _worldMapBigImg.uvRect = new Rect(0f, 0f, 1f, 1f);

                // The base size keeps the texture's aspect and covers the frame at zoom 1.
                // Example: a 3000x1000 texture gives aspect 3. With a 704x400 frame, fit_height =
                // max(400, 704/3 ≈ 234.7) = 400 and fit_width = 1200. Without a texture the aspect
                // defaults to 3.
                float world_aspect = world_full != null && world_full.texture != null && world_full.texture.height > 0 ? (float)world_full.texture.width / world_full.texture.height : 3.0f;
                float fit_height = Mathf.Max(content_height, content_width / world_aspect);
                float fit_width = fit_height * world_aspect;
                _mapBaseSize = new Vector2(fit_width, fit_height);

                // Zoom precedence is: an explicit overrideZoom clamped to 1..5.5, else 2.35 when
                // recentering, else the zoom left from the previous call. At 2.35 the example
                // above becomes 2820x940.
                if (overrideZoom.HasValue)
                {
                    _mapZoom = Mathf.Clamp(overrideZoom.Value, 1.0f, 5.5f);
                }
                else if (recenterOnPlayer)
                {
                    _mapZoom = 2.35f;
                }
                _worldMapImgRt.sizeDelta = _mapBaseSize * _mapZoom;

                var auth = RensarenWorldDatabase.Instance.AuthenticWorldMap;

                // The selected guide mob, set by clicking a boss pin, gets habitat boxes and a
                // hunt pin. They are created first, so markers added later are drawn above them.
                RensarenWorldMapGuideMobDef selectedGuideMob = FindGuideMobById(_mapGuideSelectedMobId);
                if (selectedGuideMob != null)
                {
                    // boxes is a flat array of UV rectangles, four floats each in the order minU,
                    // minV, maxU, maxV. The loop stops at the last complete group, so a length of
                    // 10 gives two boxes and ignores the final two values. Zero offsets make each
                    // box span exactly its anchors, so it scales with the map. raycastTarget false
                    // keeps the boxes from catching clicks meant for pins.
                    if (selectedGuideMob.boxes != null && selectedGuideMob.boxes.Length >= 4)
                    {
                        Color habTint = selectedGuideMob.isBoss ? new Color(0.86f, 0.16f, 0.72f, 0.44f) : new Color(0.94f, 0.24f, 0.12f, 0.42f);
                        for (int bx = 0; bx + 3 < selectedGuideMob.boxes.Length; bx += 4)
                        {
                            float minU = selectedGuideMob.boxes[bx];
                            float minV = selectedGuideMob.boxes[bx + 1];
                            float maxU = selectedGuideMob.boxes[bx + 2];
                            float maxV = selectedGuideMob.boxes[bx + 3];

                            GameObject habBox = new GameObject($"HabBox_{bx}");
                            habBox.transform.SetParent(_worldMapMarkersParent, false);
                            RectTransform habTransform = habBox.AddComponent<RectTransform>();
                            habTransform.anchorMin = new Vector2(minU, minV);
                            habTransform.anchorMax = new Vector2(maxU, maxV);
                            habTransform.offsetMin = Vector2.zero;
                            habTransform.offsetMax = Vector2.zero;
                            Image habImg = habBox.AddComponent<Image>();
                            habImg.color = habTint;
                            habImg.raycastTarget = false;
                        }
                    }

                    // Places a 22-pixel pin at the mob's UV. Bosses use the unique-grade icon with
                    // a catalog fallback; other mobs use the hunting-point sign.
                    GameObject huntPin = new GameObject("SelectedMobHuntPin");
                    huntPin.transform.SetParent(_worldMapMarkersParent, false);
                    RectTransform huntTransform = huntPin.AddComponent<RectTransform>();
                    huntTransform.anchorMin = new Vector2(selectedGuideMob.u, selectedGuideMob.v);
                    huntTransform.anchorMax = new Vector2(selectedGuideMob.u, selectedGuideMob.v);
                    huntTransform.pivot = new Vector2(0.5f, 0.5f);
                    huntTransform.anchoredPosition = Vector2.zero;
                    huntTransform.sizeDelta = new Vector2(22f, 22f);
                    Image huntImg = huntPin.AddComponent<Image>();
                    huntImg.sprite = selectedGuideMob.isBoss
                        ? RensarenUiFactory.GetMobGradeIcon("mob_icon_unique") ?? UiSp("interface/targetwindow/tw_icon_unique.png")
                        : UiSp("interface/worldmap/wmap_sign_huntingpoint.png");
                    huntImg.preserveAspect = true;
                    huntImg.color = Color.white;
                    huntImg.raycastTarget = false;
                }

                // Draws the map icons. An icon with cityId > 0 is handled as a capital: larger,
                // clickable and with a templated tooltip. Icons with no texture path, or whose
                // sprite is not in the catalog, are skipped.
                if (auth?.icons != null)
                {
                    for (int ic = 0; ic < auth.icons.Length; ic++)
                    {
                        var icon = auth.icons[ic];
                        if (icon == null || string.IsNullOrEmpty(icon.tex)) continue;
                        Sprite tex = catalog?.GetUiSprite(icon.tex);
                        if (tex == null) continue;
                        bool is_capital = icon.cityId > 0;

                        // Pin size is the icon's own size, scaled and clamped. Example: a capital
                        // 60 wide gives 60*0.58 = 34.8, which is inside 26..42. A landmark 10 wide
                        // gives 7.2, which is raised to the 14 minimum.
                        float pw = is_capital ? 0.58f : 0.72f;
                        float pin_w = Mathf.Clamp((float)icon.w * pw, is_capital ? 26f : 14f, is_capital ? 42f : 28f);
                        float pin_h = Mathf.Clamp((float)icon.h * pw, is_capital ? 26f : 14f, is_capital ? 42f : 28f);

                        GameObject ip = new GameObject($"WMapIc_{icon.id}");
                        ip.transform.SetParent(_worldMapMarkersParent, false);
                        RectTransform ipt = ip.AddComponent<RectTransform>();
                        ipt.anchorMin = new Vector2(icon.u, icon.v);
                        ipt.anchorMax = new Vector2(icon.u, icon.v);
                        ipt.pivot = new Vector2(0.5f, 0.5f);
                        ipt.anchoredPosition = Vector2.zero;
                        ipt.sizeDelta = new Vector2(pin_w, pin_h);
                        Image ii = ip.AddComponent<Image>();
                        ii.sprite = tex;
                        ii.preserveAspect = true;
                        ii.color = Color.white;

                        if (is_capital)
                        {
                            // Falls back to the icon's name when the city id is unknown. capNm,
                            // capDef and capCid are declared inside the loop body, so each button
                            // and tooltip closure keeps its own city.
                            RensarenCityDef capDef = RensarenWorldDatabase.Instance.GetCity(icon.cityId);
                            string capNm = RensarenLocalization.TranslateUiText(capDef != null ? capDef.name : icon.name);
                            int capCid = icon.cityId;

                            Button capBtn = ip.AddComponent<Button>();
                            capBtn.targetGraphic = ii;

                            // Looks up focus and press variants by removing a .png suffix and
                            // appending _focus.png or _press.png; for example, a/cap.png becomes
                            // a/cap_focus.png. Sprite swap is turned on only if at least one
                            // variant exists, and each missing state falls back to the next
                            // available sprite.
                            string capFx = icon.tex.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? icon.tex.Substring(0, icon.tex.Length - 4) : icon.tex;
                            Sprite capFocus = catalog?.GetUiSprite($"{capFx}_focus.png");
                            Sprite capPress = catalog?.GetUiSprite($"{capFx}_press.png");
                            if (capFocus != null || capPress != null)
                            {
                                capBtn.transition = Selectable.Transition.SpriteSwap;
                                capBtn.spriteState = new SpriteState
                                {
                                    highlightedSprite = capFocus ?? tex,
                                    pressedSprite = capPress ?? capFocus ?? tex
                                };
                            }

                            // Clicking a capital hands its city id to SelectMapDestinationCity.
                            capBtn.onClick.AddListener(delegate { SelectMapDestinationCity(capCid); });

                            // The title template's {capital} and {area} placeholders are both
                            // filled with the translated city name, or with the icon name when the
                            // city is unknown.
                            ip.AddComponent<RensarenHudSimpleTooltip>().Configure(
                                _hud,
                                () => RensarenLocalization.T("map_capital_with_name").Replace("{capital}", capNm).Replace("{area}", capDef != null ? RensarenLocalization.TranslateUiText(capDef.name) : capNm),
                                () => RensarenLocalization.T("map_capital_tt")
                            );
                        }
                        else if (!string.IsNullOrEmpty(icon.name))
                        {
                            // Named non-capital icons get a fixed tooltip. Unnamed ones have
                            // raycasts turned off below, so they neither block clicks nor respond
                            // to the pointer.
                            string capNm = RensarenLocalization.TranslateUiText(icon.name);
                            ip.AddComponent<RensarenHudSimpleTooltip>().Configure(_hud, () => capNm, () => "Địa danh trên Con Đường Tơ Lụa.");
                        }
                        else
                        {
                            ii.raycastTarget = false;
                        }
                    }
                }

                // Text labels follow the name toggle. City labels sit 18 px below their anchor,
                // and city and region labels are bold. Font size is clamped to 8..12, and the
                // color comes from 0..255 channel values divided by 255.
                if (_mapShowNpcNames && auth?.labels != null)
                {
                    for (int lb = 0; lb < auth.labels.Length; lb++)
                    {
                        var label = auth.labels[lb];
                        if (label == null || string.IsNullOrEmpty(label.text)) continue;

                        GameObject lp = new GameObject($"WMapLbl_{label.id}");
                        lp.transform.SetParent(_worldMapMarkersParent, false);
                        RectTransform lpt = lp.AddComponent<RectTransform>();
                        lpt.anchorMin = new Vector2(label.u, label.v);
                        lpt.anchorMax = new Vector2(label.u, label.v);
                        lpt.pivot = new Vector2(0.5f, 0.5f);
                        lpt.anchoredPosition = new Vector2(0f, label.kind == "city" ? -18f : 0f);
                        lpt.sizeDelta = new Vector2(180f, 18f);
                        Text lt = lp.AddComponent<Text>();
                        lt.font = _font;
                        lt.fontSize = Mathf.Clamp(label.fontSize, 8, 12);
                        lt.fontStyle = (label.kind == "city" || label.kind == "region") ? FontStyle.Bold : FontStyle.Normal;
                        lt.alignment = TextAnchor.MiddleCenter;
                        lt.horizontalOverflow = HorizontalWrapMode.Overflow;
                        lt.verticalOverflow = VerticalWrapMode.Overflow;
                        lt.color = new Color(label.r / 255f, label.g / 255f, label.b / 255f, 0.98f);
                        lt.raycastTarget = false;
                        lt.text = RensarenLocalization.TranslateUiText(label.text);
                        // The Outline and a second Shadow both draw dark copies of the glyphs,
                        // offset down and to the right.
                        Outline lo = lp.AddComponent<Outline>();
                        lo.effectColor = new Color(0.06f, 0.04f, 0.02f, 0.94f);
                        lo.effectDistance = new Vector2(1f, -1f);
                        Shadow ls = lp.AddComponent<Shadow>();
                        ls.effectColor = new Color(0f, 0f, 0f, 0.85f);
                        ls.effectDistance = new Vector2(1.2f, -1.4f);
                    }
                }

                // Boss markers: only guide monsters flagged isBoss are drawn. For a boss that
                // belongs to the player's current city, ActiveMobs is searched for a live
                // unique-boss instance with the same mob id, and the first match wins.
                if (_mapShowMonsters && auth?.guideMonsters != null)
                {
                    Sprite bossIcon = RensarenUiFactory.GetMobGradeIcon("mob_icon_unique") ?? catalog?.GetUiSprite("interface/targetwindow/tw_icon_unique.png");
                    for (int m = 0; m < auth.guideMonsters.Length; m++)
                    {
                        RensarenWorldMapGuideMobDef bm = auth.guideMonsters[m];
                        if (bm == null || !bm.isBoss) continue;

                        bool isHereBoss = wm.CurrentCity != null && wm.CurrentCity.id == bm.cityId;
                        RensarenMonsterAI activeBoss = null;
                        if (isHereBoss && wm.ActiveMobs != null)
                        {
                            for (int am = 0; am < wm.ActiveMobs.Count; am++)
                            {
                                if (wm.ActiveMobs[am] != null && wm.ActiveMobs[am].Def != null && wm.ActiveMobs[am].Def.id == bm.mobId && wm.ActiveMobs[am].IsUniqueBoss)
                                {
                                    activeBoss = wm.ActiveMobs[am];
                                    break;
                                }
                            }
                        }

                        // Dead state and live position exist only when an instance was found. In
                        // that case the pin follows the mob's world position converted to
                        // continent UV. Otherwise it stays at the guide's fixed u,v and is shown
                        // as alive.
                        bool isBossDead = activeBoss != null && activeBoss.IsDead;
                        Vector2 bossUv = new Vector2(bm.u, bm.v);
                        if (activeBoss != null)
                        {
                            bossUv = RensarenWorldHudUI.WorldToContinentMapUv(wm.CurrentCity, activeBoss.transform.position);
                        }

                        GameObject bp = new GameObject($"WorldBoss_{bm.code}");
                        bp.transform.SetParent(_worldMapMarkersParent, false);
                        RectTransform bpt = bp.AddComponent<RectTransform>();
                        bpt.anchorMin = bossUv;
                        bpt.anchorMax = bossUv;
                        bpt.pivot = new Vector2(0.5f, 0.5f);
                        bpt.anchoredPosition = Vector2.zero;
                        bpt.sizeDelta = new Vector2(18f, 18f);
                        Image bi = bp.AddComponent<Image>();
                        bi.sprite = bossIcon;
                        bi.preserveAspect = true;
                        bi.color = isBossDead ? new Color(0.55f, 0.55f, 0.62f, 0.85f) : Color.white;

                        // Respawn time is formatted as minutes:seconds; for example, 125 s gives
                        // 02:05. The string is built here and the tooltip lambda returns it as is,
                        // so the countdown shown is the one from the last refresh.
                        string bossStatusTxt = isBossDead ? $"Hồi sinh sau {Mathf.FloorToInt(activeBoss.RemainingRespawnSec / 60f):00}:{Mathf.FloorToInt(activeBoss.RemainingRespawnSec % 60f):00}" : "Đang xuất hiện";
                        RensarenWorldMapGuideMobDef capBm = bm;
                        Vector3 walkPos = activeBoss != null ? activeBoss.transform.position : (bm.worldPos != null && bm.worldPos.Length >= 3 ? new Vector3(bm.worldPos[0], bm.worldPos[1], bm.worldPos[2]) : Vector3.zero);

                        var bpTooltip = bp.AddComponent<RensarenHudSimpleTooltip>();
                        bpTooltip.Configure(
                            _hud,
                            () => $"{capBm.name}\nTrạng thái: {bossStatusTxt}",
                            () => "Nhấn để tự động rẽ hướng đến chốt săn Boss!"
                        );

                        // Clicking a boss selects it as the guide mob and redraws, focused on the
                        // pin's UV at zoom 4.8, which is inside the 1..5.5 clamp. That redraw adds
                        // its habitat boxes and hunt pin. bossUv and capBm are loop-body locals,
                        // so each button keeps its own boss.
                        Button bb = bp.AddComponent<Button>();
                        bb.onClick.AddListener(delegate
                        {
                            _mapGuideSelectedMobId = capBm.mobId;
                            PlayUiSfx(UiSfxType.Confirm);
                            RefreshMap(false, bossUv, 4.8f);
                        });
                    }
                }

                // Reverse-return pick mode. The ticket count sums inventory stacks whose item has
                // subType reverse_return or a code containing REVERSE_RETURN, ignoring case. Empty
                // stacks, unknown items and missing CharData add nothing.
                if (_mapReverseReturnMode)
                {
                    var revPoints = RensarenWorldDatabase.Instance.ReverseReturnPoints;
                    var chData = wm.Stats?.CharData;
                    int revScrolls = 0;
                    if (chData != null)
                    {
                        for (int i = 0; i < chData.inventory.Count; i++)
                        {
                            RensarenInvItemEntry e = chData.inventory[i];
                            if (e == null || e.count <= 0) continue;
                            RensarenGameItemDef it = RensarenWorldDatabase.Instance.GetItem(e.itemId);
                            if (it == null) continue;
                            if (it.subType == "reverse_return" || (it.code != null && it.code.IndexOf("REVERSE_RETURN", StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                revScrolls += e.count;
                            }
                        }
                    }

                    // Shows the summed ticket count in the header, and cancel hints in the cursor
                    // text when that element exists.
                    _worldMapInfoText.text = $"Dịch Chuyển Ngược — Chọn địa điểm trên Bản đồ (Còn x{revScrolls})";
                    if (_worldMapCursorText != null)
                    {
                        _worldMapCursorText.text = "Nhấn vào mốc Dịch Chuyển Ngược (cờ vàng đỏ) trên Bản đồ để dịch chuyển tức thì  •  Nhấn X hoặc Esc để hủy";
                    }

                    // Flag and floor-bar sprites each fall back in the order normal, focus, press,
                    // so a missing state reuses the previous sprite. revFlag and revBar themselves
                    // can still be null.
                    Sprite revFlag = RensarenWorldHudUI.AuthUiSp("xy_returnicon_0") ?? RensarenWorldHudUI.AuthUiSp("xy_returnicon");
                    Sprite revFlagFocus = RensarenWorldHudUI.AuthUiSp("xy_returnicon_focus") ?? revFlag;
                    Sprite revFlagPress = RensarenWorldHudUI.AuthUiSp("xy_returnicon_press") ?? revFlagFocus;
                    Sprite revBar = RensarenWorldHudUI.AuthUiSp("map_return");
                    Sprite revBarFocus = RensarenWorldHudUI.AuthUiSp("map_return_focus") ?? revBar;
                    Sprite revBarPress = RensarenWorldHudUI.AuthUiSp("map_return_press") ?? revBarFocus;

                    // Only points with mapPoint == 1 get a flag on the map. Points with mapPoint
                    // == 0 are dungeon floors, listed under their group's flag. Every flag image
                    // is added to _mapRevPinImgs.
                    for (int rp = 0; rp < revPoints.Count; rp++)
                    {
                        RensarenReverseReturnPointDef rv = revPoints[rp];
                        if (rv == null || rv.mapPoint != 1) continue;

                        GameObject flag = new GameObject($"RevPin_{rv.id}");
                        flag.transform.SetParent(_worldMapMarkersParent, false);
                        RectTransform flagRt = flag.AddComponent<RectTransform>();
                        flagRt.anchorMin = new Vector2(rv.u, rv.v);
                        flagRt.anchorMax = new Vector2(rv.u, rv.v);
                        // A pivot y of 0.25 puts the point a quarter of the way up the 28-pixel
                        // flag, so most of the flag rises above the spot it marks.
                        flagRt.pivot = new Vector2(0.5f, 0.25f);
                        flagRt.anchoredPosition = Vector2.zero;
                        flagRt.sizeDelta = new Vector2(28f, 28f);
                        Image flagImg = flag.AddComponent<Image>();
                        flagImg.sprite = revFlag;
                        flagImg.preserveAspect = true;
                        flagImg.color = Color.white;
                        _mapRevPinImgs.Add(flagImg);
                        Button flagBtn = flag.AddComponent<Button>();
                        flagBtn.targetGraphic = flagImg;
                        if (revFlagFocus != null || revFlagPress != null)
                        {
                            flagBtn.transition = Selectable.Transition.SpriteSwap;
                            flagBtn.spriteState = new SpriteState
                            {
                                highlightedSprite = revFlagFocus ?? revFlag,
                                pressedSprite = revFlagPress ?? revFlagFocus ?? revFlag,
                                selectedSprite = revFlagFocus ?? revFlag
                            };
                        }
                        int capRevId = rv.id;

                        RensarenReverseReturnPointDef capPt = rv;
                        // regionGroup > 0 marks a dungeon hub: clicking it toggles the floor list
                        // instead of teleporting.
                        bool isDungeonHub = rv.regionGroup > 0;
                        int regGroup = rv.regionGroup;
                        string reqTxt = capPt.minLevel > 0 ? $"\nYêu cầu: Cấp {capPt.minLevel}+" : "";
                        string actTxt = isDungeonHub ? "Nhấn để mở danh sách tầng Động (map_return.ddj)." : "Nhấn để Dịch Chuyển Ngược tới vị trí này!";

                        flagBtn.onClick.AddListener(delegate
                        {
                            PlayUiSfx(UiSfxType.Confirm);
                            if (isDungeonHub)
                            {
                                // Clicking the group that is already open closes it (sets 0);
                                // clicking any other hub opens that group, so at most one group is
                                // open. RefreshMap(false) redraws with the same zoom and scroll.
                                _mapRevDungeonGroupOpen = _mapRevDungeonGroupOpen == regGroup ? 0 : regGroup;
                                RefreshMap(false);
                            }
                            else
                            {
                                // The result of TryReverseReturnInventory is read as follows: 0 or
                                // more is success, -1000 is the missing-ticket case, and any other
                                // negative value is reported as an unmet level requirement. On
                                // success, pick mode ends, the window is hidden and the map
                                // redraws around the player.
                                int uses = _hud.World.TryReverseReturnInventory(capRevId);
                                if (uses >= 0)
                                {
                                    _mapReverseReturnMode = false;
                                    TryHideWindow(HudWindowId.WorldMap);
                                    RefreshMap(true);
                                }
                                else if (uses == -1000)
                                {
                                    _hud.ShowNotice("Dịch chuyển thất bại! Cần Vé Dịch Chuyển Ngược trong ô tiêu hao.", new Color(1f, 0.4f, 0.35f));
                                }
                                else
                                {
                                    _hud.ShowNotice($"Cấp độ quá thấp! Yêu cầu Cấp {capPt.minLevel}+ để dịch chuyển tới đây.", new Color(1f, 0.4f, 0.35f));
                                }
                            }
                        });

                        flag.AddComponent<RensarenHudSimpleTooltip>().Configure(
                            _hud,
                            () => $"{capPt.name}{reqTxt}",
                            () => actTxt
                        );

                        // The floor list is built only for the open group, under its hub flag. It
                        // collects every mapPoint == 0 point with the same regionGroup, in list
                        // order.
                        if (isDungeonHub && _mapRevDungeonGroupOpen == rv.regionGroup)
                        {
                            var floors = new List<RensarenReverseReturnPointDef>();
                            for (int fr = 0; fr < revPoints.Count; fr++)
                            {
                                if (revPoints[fr] != null && revPoints[fr].regionGroup == rv.regionGroup && revPoints[fr].mapPoint == 0)
                                {
                                    floors.Add(revPoints[fr]);
                                }
                            }

                            GameObject dungeonWrap = new GameObject($"RevDungeonFloors_{rv.regionGroup}");
                            dungeonWrap.transform.SetParent(_worldMapMarkersParent, false);
                            RectTransform dwRt = dungeonWrap.AddComponent<RectTransform>();
                            dwRt.anchorMin = new Vector2(rv.u, rv.v);
                            dwRt.anchorMax = new Vector2(rv.u, rv.v);
                            // The panel is pivoted at its bottom, sits 24 px above the flag point
                            // and grows upward with the floor count: 22 px per 20-pixel bar plus 6
                            // px of padding. Example: three floors give 3*22+6 = 72 px, and bar
                            // index 2 sits at y = -3-44 = -47 from the panel top.
                            dwRt.pivot = new Vector2(0.5f, 0f);
                            dwRt.anchoredPosition = new Vector2(0f, 24f);
                            float barH = floors.Count * 22f + 6f;
                            dwRt.sizeDelta = new Vector2(170f, barH);
                            Image bgImg = dungeonWrap.AddComponent<Image>();
                            bgImg.color = new Color(0.05f, 0.04f, 0.03f, 0.90f);
                            _hud.AddGoldBorder(dwRt, new Color(0.78f, 0.62f, 0.28f, 0.92f));

                            for (int fi = 0; fi < floors.Count; fi++)
                            {
                                RensarenReverseReturnPointDef capFl = floors[fi];
                                GameObject bar = new GameObject($"FloorBar_{capFl.id}");
                                bar.transform.SetParent(dwRt, false);
                                RectTransform barRt = bar.AddComponent<RectTransform>();
                                barRt.anchorMin = new Vector2(0.5f, 1f);
                                barRt.anchorMax = new Vector2(0.5f, 1f);
                                barRt.pivot = new Vector2(0.5f, 1f);
                                barRt.anchoredPosition = new Vector2(0f, -3f - (fi * 22f));
                                barRt.sizeDelta = new Vector2(164f, 20f);
                                Image barImg = bar.AddComponent<Image>();
                                barImg.sprite = revBar;
                                // Without a bar sprite, a plain brown fill is shown and no sprite
                                // swap is set.
                                barImg.color = revBar != null ? Color.white : new Color(0.32f, 0.22f, 0.08f, 0.96f);
                                Button barBtn = bar.AddComponent<Button>();
                                barBtn.targetGraphic = barImg;
                                if (revBar != null)
                                {
                                    barBtn.transition = Selectable.Transition.SpriteSwap;
                                    barBtn.spriteState = new SpriteState
                                    {
                                        highlightedSprite = revBarFocus,
                                        pressedSprite = revBarPress,
                                        selectedSprite = revBarFocus
                                    };
                                }
                                int capFlId = capFl.id;
                                // Handles results the same way as the flag click, using this
                                // floor's id and minimum level.
                                barBtn.onClick.AddListener(delegate
                                {
                                    PlayUiSfx(UiSfxType.Confirm);
                                    int flUses = _hud.World.TryReverseReturnInventory(capFlId);
                                    if (flUses >= 0)
                                    {
                                        _mapReverseReturnMode = false;
                                        TryHideWindow(HudWindowId.WorldMap);
                                        RefreshMap(true);
                                    }
                                    else if (flUses == -1000)
                                    {
                                        _hud.ShowNotice("Dịch chuyển thất bại! Cần Vé Dịch Chuyển Ngược trong ô tiêu hao.", new Color(1f, 0.4f, 0.35f));
                                    }
                                    else
                                    {
                                        _hud.ShowNotice($"Cấp độ quá thấp! Yêu cầu Cấp {capFl.minLevel}+ để dịch chuyển tới đây.", new Color(1f, 0.4f, 0.35f));
                                    }
                                });
                                // The text fills the bar minus 4 px on each side and shrinks
                                // between 10 and 8 points to fit. The level suffix is added only
                                // when minLevel > 0.
                                Text ft = _hud.MakeText(barRt, "T", Vector2.zero, new Vector2(158f, 20f), 9, TextAnchor.MiddleCenter, new Color(1f, 0.95f, 0.78f, 1f), true);
                                ft.rectTransform.anchorMin = Vector2.zero;
                                ft.rectTransform.anchorMax = Vector2.one;
                                ft.rectTransform.offsetMin = new Vector2(4f, 0f);
                                ft.rectTransform.offsetMax = new Vector2(-4f, 0f);
                                ft.resizeTextForBestFit = true;
                                ft.resizeTextMinSize = 8;
                                ft.resizeTextMaxSize = 10;
                                ft.text = capFl.minLevel > 0 ? $"{capFl.name} (Lv.{capFl.minLevel}+)" : capFl.name;
                            }
                        }
                    }
                }

                // The arrow is hidden when there is no player controller. Focus then defaults to
                // the map centre (0.5, 0.5) unless a focus UV was passed. SetAsLastSibling moves
                // the arrow after its siblings, so it is drawn above them.
                _worldMapPlayerArrow.gameObject.SetActive(wm.PlayerCtrl != null);
                Vector2 focusUv = new Vector2(0.5f, 0.5f);
                if (wm.PlayerCtrl != null)
                {
                    Vector2 uv = RensarenWorldHudUI.WorldToContinentMapUv(wm.CurrentCity, wm.PlayerCtrl.transform.position);
                    _worldMapPlayerArrow.anchorMin = uv;
                    _worldMapPlayerArrow.anchorMax = uv;
                    _worldMapPlayerArrow.anchoredPosition = Vector2.zero;
                    _worldMapPlayerArrow.localRotation = Quaternion.Euler(0f, 0f, RensarenWorldHudUI.ComputeMapArrowAngleDeg(wm.PlayerCtrl.transform));
                    _worldMapPlayerArrow.SetAsLastSibling();
                    focusUv = uv;
                }

                // An explicit focus UV takes priority over the player's position. Scrolling
                // happens only when recentering or when a focus UV was given; otherwise the view
                // stays where it was.
                if (focusContinentUv.HasValue) focusUv = focusContinentUv.Value;
                SetMapZoom(_mapZoom);
                if (recenterOnPlayer || focusContinentUv.HasValue)
                {
                    CenterMapOnUv(focusUv);
                }
            }
            else
            {
                // City view. Uses the inspected city, or the current city when that id resolves to
                // nothing. Cities with a blueprint use their detailed inner map, and the rest use
                // their area map.
                RensarenCityDef city = RensarenWorldDatabase.Instance.GetCity(_mapInspectCityId) ?? wm.CurrentCity;
                bool isHere = city.id == wm.CurrentCity.id;
                bool hasDetail = RensarenWorldHudUI.HasCityBlueprint(city);
                
                string mapKind = hasDetail ? "Bản đồ Nội thành" : "Toàn khu vực";
                _worldMapInfoText.text = RensarenLocalization.TranslateUiText($"{city.name} — {mapKind}  |  {(isHere ? "Chuột phải để tự đi" : "Nhấn 'Dịch chuyển' để đi")}");

                // Tries the texture as .png, then .ddj. If both are missing, the previous texture
                // stays, but the UV rect is still replaced.
                string mapTex = hasDetail ? city.cityMapTex : city.mapTex;
                Sprite tex = catalog?.GetUiSprite($"{mapTex}.png");
                if (tex == null) tex = catalog?.GetUiSprite($"{mapTex}.ddj");

                if (tex != null)
                {
                    _worldMapBigImg.texture = tex.texture;
                }

                _worldMapBigImg.uvRect = RensarenWorldHudUI.GetCityMapUvRect(city, hasDetail);
                
                int drawW = hasDetail ? city.cityMapDrawW : city.mapDrawW;
                int drawH = hasDetail ? city.cityMapDrawH : city.mapDrawH;
                // cityAspect is draw width divided by draw height, or 1 when either value is zero
                // or less. Example: 1024x512 gives 2. With a 704x400 frame, fitH = min(704, 800) =
                // 704, fitW = 704/2 = 352 and fillH = max(704, 800) = 800. A detailed map then
                // gets 800x400, and an area map gets 704x352.
                float cityAspect = (drawW > 0 && drawH > 0) ? (float)drawW / drawH : 1f;
                
                float fitH = Mathf.Min(content_width, content_height * cityAspect);
                float fitW = fitH / cityAspect;
                float fillH = Mathf.Max(content_width, content_height * cityAspect);

                _mapBaseSize = hasDetail ? new Vector2(fillH, fillH / cityAspect) : new Vector2(fitH, fitW);
                // Recentering resets zoom to 1.05 for detailed maps and 1.35 for area maps;
                // otherwise the previous zoom carries over.
                if (recenterOnPlayer) _mapZoom = hasDetail ? 1.05f : 1.35f;
                _worldMapImgRt.sizeDelta = _mapBaseSize * _mapZoom;

                // The waypoint pin is hidden while another city is inspected; in the player's own
                // city its state is left unchanged.
                if (!isHere && _worldMapWaypointPin != null)
                {
                    _worldMapWaypointPin.gameObject.SetActive(false);
                }

                // occupiedPins records the UVs of NPCs that already have a label, so labels close
                // together can be staggered. Names appear only on detailed maps with the toggle
                // on.
                List<RensarenNpcSpawnDef> npcs = RensarenWorldDatabase.Instance.GetCityNpcs(city.id);
                List<Vector2> occupiedPins = new List<Vector2>();
                bool showNames = _mapShowNpcNames && hasDetail;

                foreach (RensarenNpcSpawnDef n in npcs)
                {
                    // n.pos must hold at least three values. Detailed maps use 17-pixel pins and
                    // area maps use 11-pixel pins.
                    Vector3 pos = new Vector3(n.pos[0], n.pos[1], n.pos[2]);
                    Vector2 capNpcUv = RensarenWorldHudUI.WorldToCityMapUv(city, pos, hasDetail);
                    
                    GameObject g = new GameObject($"Pin_{n.code}");
                    g.transform.SetParent(_worldMapMarkersParent, false);
                    RectTransform rt = g.AddComponent<RectTransform>();
                    rt.anchorMin = capNpcUv;
                    rt.anchorMax = capNpcUv;
                    rt.pivot = new Vector2(0.5f, 0.5f);
                    rt.anchoredPosition = Vector2.zero;
                    rt.sizeDelta = hasDetail ? new Vector2(17f, 17f) : new Vector2(11f, 11f);
                    
                    Image i = g.AddComponent<Image>();
                    // A missing mapIcon, or a sprite the catalog cannot resolve, falls back to the
                    // generic NPC icon. If that is missing as well, the image has no sprite and is
                    // tinted yellow.
                    string iconPath = string.IsNullOrEmpty(n.mapIcon) ? "interface/worldmap/map/xy_npc.ddj" : n.mapIcon;
                    i.sprite = catalog?.GetUiSprite(iconPath) ?? catalog?.GetUiSprite("interface/worldmap/map/xy_npc.ddj");
                    i.preserveAspect = true;
                    i.color = i.sprite != null ? Color.white : new Color(0.95f, 0.85f, 0.35f);

                    // Badge state 0 or less shows nothing, 2 shows '?', and any other positive
                    // value shows '!'. The tooltip hint below only adds text for 1 and 2.
                    int npcQBadge = wm.GetNpcQuestBadgeState(n.code);
                    if (npcQBadge > 0)
                    {
                        Text qb = _hud.MakeText(rt, "Q", new Vector2(-2f, 11f), new Vector2(14f, 14f), 11, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.16f, 1f), true);
                        qb.fontStyle = FontStyle.Bold;
                        qb.text = npcQBadge == 2 ? "?" : "!";
                    }

                    if (showNames)
                    {
                        // Counts the labelled pins within 0.045 UV of this one, then places the
                        // label: with none nearby it goes 15 px below, with one it goes 16 px
                        // above, and with two or more it goes 27 px below. Only the count matters,
                        // so a fourth close pin reuses the third pin's slot.
                        int labelSameSlots = 0;
                        for (int oc = 0; oc < occupiedPins.Count; oc++)
                        {
                            if (Vector2.Distance(occupiedPins[oc], capNpcUv) < 0.045f) labelSameSlots++;
                        }
                        occupiedPins.Add(capNpcUv);

                        float labelYOff = (labelSameSlots == 0) ? -15f : (labelSameSlots == 1) ? 16f : -27f;

                        // Cuts the name at the first " [" that is not at position 0; for example,
                        // "Name [Tag]" becomes "Name".
                        string pinLabelText = n.name ?? "";
                        int pbrkt = pinLabelText.IndexOf(" [");
                        if (pbrkt > 0) pinLabelText = pinLabelText.Substring(0, pbrkt);

                        GameObject pinBg = new GameObject("MapNameBg");
                        pinBg.transform.SetParent(rt, false);
                        RectTransform pinBgRt = pinBg.AddComponent<RectTransform>();
                        pinBgRt.anchorMin = new Vector2(0.5f, 0.5f);
                        pinBgRt.anchorMax = new Vector2(0.5f, 0.5f);
                        pinBgRt.pivot = new Vector2(0.5f, 0.5f);
                        pinBgRt.anchoredPosition = new Vector2(0f, labelYOff);
                        // Background width is 5.6 px per character plus 10, clamped to 48..148.
                        // Example: 10 characters give 66, 3 give 48 and 30 give 148.
                        float pinBgW = Mathf.Clamp(pinLabelText.Length * 5.6f + 10f, 48f, 148f);
                        pinBgRt.sizeDelta = new Vector2(pinBgW, 13f);
                        Image pinBgImg = pinBg.AddComponent<Image>();
                        pinBgImg.color = new Color(0.03f, 0.04f, 0.06f, 0.66f);
                        pinBgImg.raycastTarget = false;
                        // The role sets the label color: shop, storage or warehouse, stable and
                        // teleport each get their own color, and other roles get a neutral tone.
                        // Bold applies only to shop, storage and stable.
                        Color roleColor = n.role == "shop" ? new Color(0.56f, 1f, 0.66f, 1f) :
                                          n.role == "storage" || n.role == "warehouse" ? new Color(1f, 0.88f, 0.44f, 1f) :
                                          n.role == "stable" ? new Color(1f, 0.82f, 0.5f, 1f) :
                                          n.role == "teleport" ? new Color(0.52f, 0.92f, 1f, 1f) : new Color(0.96f, 0.93f, 0.82f, 1f);
                        Text nameTxt = _hud.MakeText(pinBgRt, "Name", Vector2.zero, new Vector2(pinBgW + 8f, 14f), 9, TextAnchor.MiddleCenter, roleColor, true);
                        nameTxt.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                        nameTxt.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                        nameTxt.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                        nameTxt.rectTransform.anchoredPosition = Vector2.zero;
                        nameTxt.horizontalOverflow = HorizontalWrapMode.Overflow;
                        nameTxt.fontStyle = (n.role == "shop" || n.role == "storage" || n.role == "stable") ? FontStyle.Bold : FontStyle.Normal;
                        nameTxt.text = pinLabelText;
                    }

                    string nName = n.name;
                    // Sets the role title shown in the tooltip; storage and warehouse share one
                    // title.
                    string roleVi;
                    switch (n.role)
                    {
                        case "storage": roleVi = "Thủ Khố"; break;
                        case "warehouse": roleVi = "Thủ Khố"; break;
                        case "stable": roleVi = "Chủ Chuồng Ngựa"; break;
                        case "teleport": roleVi = "Cổng Dịch Chuyển"; break;
                        case "shop": roleVi = "Thương Nhân"; break;
                        default: roleVi = "NPC Thành thị"; break;
                    }
                    string qHint = npcQBadge == 2 ? "\n<color=#88ff99>Có nhiệm vụ sẵn sàng trả (?)</color>" : (npcQBadge == 1 ? "\n<color=#ffd855>Có nhiệm vụ mới (!)</color>" : "");
                    // Copies are declared inside the loop body, so each pin's closures keep their
                    // own NPC code, name, UV and position.
                    string nCode = n.code;
                    Vector2 capUv = capNpcUv;
                    Vector3 walkPos = pos;

                    g.AddComponent<RensarenHudSimpleTooltip>().Configure(
                        _hud,
                        () => $"{nName}\nChức vụ: {roleVi}{qHint}",
                        () => "Nhấn đúp ngay trên chấm NPC trên bản đồ để tự động chạy tới NPC này"
                    );

                    // On click, starts an auto-walk to the NPC. When a selected actor is
                    // available, the destination is first clamped to the navmesh relative to the
                    // player's position; otherwise the raw spawn position is used. The NPC's code
                    // and name are passed with the point.
                    Button b = g.AddComponent<Button>();
                    b.onClick.AddListener(delegate
                    {
                        Vector3 worldDest = walkPos;
                        if (TryGetSelectedActor(out global::RENSAREN.World.RensarenPlayerController player_controller, out global::RENSAREN.World.RensarenNetworkCharacter _) && _hud != null)
                        {
                            worldDest = RensarenWorldHudUI.ClampWorldDestinationToNavmesh(walkPos, player_controller.transform.position);
                        }
                        _hud.BeginAutoWalkTo(worldDest, nCode, nName);
                    });
                }

                // The city gate gets a 20-pixel pin at its interact position. It uses gate art,
                // then ferry art, or a cyan tint when neither sprite exists.
                Vector3 gatePos = RensarenWorldDatabase.GetGateInteractPosition(city);
                Vector2 gateUv = RensarenWorldHudUI.WorldToCityMapUv(city, gatePos, hasDetail);
                GameObject gateG = new GameObject("Pin_Gate");
                gateG.transform.SetParent(_worldMapMarkersParent, false);
                RectTransform gateRt = gateG.AddComponent<RectTransform>();
                gateRt.anchorMin = gateUv;
                gateRt.anchorMax = gateUv;
                gateRt.pivot = new Vector2(0.5f, 0.5f);
                gateRt.anchoredPosition = Vector2.zero;
                gateRt.sizeDelta = new Vector2(20f, 20f);
                Image gateImg = gateG.AddComponent<Image>();
                gateImg.sprite = catalog?.GetUiSprite("interface/worldmap/map/xy_gate.ddj") ?? catalog?.GetUiSprite("interface/worldmap/map/xy_ferry.ddj");
                gateImg.preserveAspect = true;
                gateImg.color = gateImg.sprite != null ? Color.white : Color.cyan;

                // The gate label sits 17 px above the pin and follows the same name toggle as the
                // NPC labels.
                if (showNames)
                {
                    GameObject gatePinBg = new GameObject("GateNameBg");
                    gatePinBg.transform.SetParent(gateRt, false);
                    RectTransform gatePinBgRt = gatePinBg.AddComponent<RectTransform>();
                    gatePinBgRt.anchorMin = new Vector2(0.5f, 0.5f);
                    gatePinBgRt.anchorMax = new Vector2(0.5f, 0.5f);
                    gatePinBgRt.pivot = new Vector2(0.5f, 0.5f);
                    gatePinBgRt.anchoredPosition = new Vector2(0f, 17f);
                    gatePinBgRt.sizeDelta = new Vector2(102f, 14f);
                    Image gatePinBgImg = gatePinBg.AddComponent<Image>();
                    gatePinBgImg.color = new Color(0.03f, 0.08f, 0.14f, 0.78f);
                    gatePinBgImg.raycastTarget = false;
                    Text gateNameTxt = _hud.MakeText(gatePinBgRt, "Name", Vector2.zero, new Vector2(110f, 14f), 9, TextAnchor.MiddleCenter, new Color(0.52f, 0.95f, 1f, 1f), true);
                    gateNameTxt.rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
                    gateNameTxt.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
                    gateNameTxt.rectTransform.pivot = new Vector2(0.5f, 0.5f);
                    gateNameTxt.rectTransform.anchoredPosition = Vector2.zero;
                    gateNameTxt.fontStyle = FontStyle.Bold;
                    gateNameTxt.text = "Cổng Dịch Chuyển";
                }

                gateG.AddComponent<RensarenHudSimpleTooltip>().Configure(
                    _hud,
                    () => "Cổng Dịch Chuyển\nVua Cổng / Sứ Giả",
                    () => "Nhấn để tự động chạy tới Cổng Dịch Chuyển"
                );

                // Uses the same auto-walk flow as the NPC pins, with a fixed gate code and title.
                Button gateBtn = gateG.AddComponent<Button>();
                gateBtn.onClick.AddListener(delegate
                {
                    Vector3 gateAutoWalkDest = gatePos;
                    if (TryGetSelectedActor(out global::RENSAREN.World.RensarenPlayerController player_controller, out global::RENSAREN.World.RensarenNetworkCharacter _) && _hud != null)
                    {
                        gateAutoWalkDest = RensarenWorldHudUI.ClampWorldDestinationToNavmesh(gatePos, player_controller.transform.position);
                    }
                    _hud.BeginAutoWalkTo(gateAutoWalkDest, "npc_citygate_m", "Cổng Dịch Chuyển");
                });

                // The arrow is shown only in the player's own city. In any other city, recentering
                // resets the scroll to the origin instead of centring on the player; SetMapZoom
                // runs on both paths.
                _worldMapPlayerArrow.gameObject.SetActive(isHere);
                if (isHere && wm.PlayerCtrl != null)
                {
                    Vector2 uv = RensarenWorldHudUI.WorldToCityMapUv(city, wm.PlayerCtrl.transform.position, hasDetail);
                    _worldMapPlayerArrow.anchorMin = uv;
                    _worldMapPlayerArrow.anchorMax = uv;
                    _worldMapPlayerArrow.anchoredPosition = Vector2.zero;
                    _worldMapPlayerArrow.localRotation = Quaternion.Euler(0f, 0f, RensarenWorldHudUI.ComputeMapArrowAngleDeg(wm.PlayerCtrl.transform));
                    _worldMapPlayerArrow.SetAsLastSibling();
                    SetMapZoom(_mapZoom);
                    if (recenterOnPlayer) CenterMapOnUv(uv);
                }
                else
                {
                    SetMapZoom(_mapZoom);
                    if (recenterOnPlayer) _worldMapImgRt.anchoredPosition = Vector2.zero;
                }
            }
        }
    }
}

/*
 * Builds the Reverse Return window in two modes and holds the closing and refresh helpers of this
 * partial UI class. RefreshReverseReturnWindow clears its body container and redraws it from the
 * character's saved data, the item and city database and the world manager. Every button that
 * changes _revMapPickerMode, _revSubTab or the bookmark list calls it again to redraw. Teleport
 * rows pass a target position to wm.UseReverseReturn and close all windows only when that call
 * returns true. CloseTop hides one window at a time in a fixed priority order, CloseAll hides
 * everything, and the refresh methods redraw open windows and then reapply localization for
 * non-English languages.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Redraws the whole window each time it is called, choosing the confirmation panel or the
        /// map picker panel from _revMapPickerMode and, in picker mode, the list from _revSubTab.
        /// </summary>
        private void RefreshReverseReturnWindow()
        {
            // Without the body container or the window there is nothing to draw into, so the
            // previous contents stay as they are.
            if (_revBody == null || _revWin == null) return;
            // The clear is what makes re-calling safe: handlers below call this method again after
            // changing state, and without it the new rows would stack under the old ones.
            ClearChildren(_revBody);

            // Any missing link in the HUD, world manager, stats or character chain yields null
            // here and is caught by the check below, leaving the body empty.
            RensarenWorldManager wm = _hud?.World;
            RensarenSavedCharacter ch = wm?.Stats?.CharData;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            if (wm == null || ch == null || db == null) return;

            // Sums stack counts of every matching entry, so stacks of 3 and 2 give 5. Null
            // entries, entries with a count of zero or less, and ids the database does not know
            // are skipped.
            int scrollCount = 0;
            for (int i = 0; i < ch.inventory.Count; i++)
            {
                RensarenInvItemEntry e = ch.inventory[i];
                if (e == null || e.count <= 0) continue;
                RensarenGameItemDef def = db.GetItem(e.itemId);
                if (def == null) continue;
                // An item matches by an exact, case-sensitive subType or by its code containing
                // the marker anywhere, ignoring case; either test alone is enough.
                if (def.subType == "reverse_return" || (def.code != null && def.code.IndexOf("REVERSE_RETURN", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    scrollCount += e.count;
                }
            }

            RectTransform panelRT = _revWin.GetComponent<RectTransform>();

            // A city id of zero or less means no saved return point. The position is built either
            // way but is only used when hasLast is true, and lastCity may still be null if the id
            // is not in the database.
            bool hasLast = ch.lastReturnCityId > 0;
            RensarenCityDef lastCity = hasLast ? db.GetCity(ch.lastReturnCityId) : null;
            Vector3 lastPos = new Vector3(ch.lastReturnX, ch.lastReturnY, ch.lastReturnZ);

            bool hasDeath = ch.lastDeathCityId > 0;
            RensarenCityDef deathCity = hasDeath ? db.GetCity(ch.lastDeathCityId) : null;
            Vector3 deathPos = new Vector3(ch.lastDeathX, ch.lastDeathY, ch.lastDeathZ);

            // The confirmation panel stacks four buttons 31 pixels apart, at y -40, -71, -102 and
            // -133, in a 300 by 204 panel.
            if (!_revMapPickerMode)
            {
                if (panelRT != null) panelRT.sizeDelta = new Vector2(300f, 204f);
                if (_revTitleText != null) _revTitleText.text = "Xác nhận";

                Text prompt = _hud.MakeText(_revBody, "Prompt", new Vector2(12f, -8f), new Vector2(252f, 26f), 11, TextAnchor.MiddleCenter, new Color32(239, 218, 164, 255), false);
                prompt.resizeTextForBestFit = true;
                prompt.resizeTextMinSize = 9;
                prompt.resizeTextMaxSize = 11;
                prompt.text = "Hãy chọn địa điểm sử dụng Dịch Chuyển Ngược.";

                string returnDesc = hasLast 
                    ? $"Điểm dùng Giấy Hồi Thành gần nhất:\n<color=#8be8ff>{FormatRensarenCoords(lastCity, lastPos)}</color>\nCuộn Dịch Chuyển Ngược còn: x{scrollCount}"
                    : "Chưa có vị trí dùng Cuộn Hồi Thành trước đó.";
                // The button is enabled only when a point exists and scrolls remain, and the
                // handler checks both again with a chat message. Both values come from when the
                // window was last drawn.
                MakeAuthenticReturnButton(_revBody, "BtnLastReturn", new Vector2(12f, -40f), new Vector2(252f, 24f), "Di chuyển đến điểm hồi thành gần nhất.", new Color32(255, 255, 255, 255), hasLast && scrollCount > 0, delegate
                {
                    if (!hasLast) { _hud.AddSystemChatMessage("Chưa có vị trí hồi thành."); return; }
                    if (scrollCount <= 0) { _hud.AddSystemChatMessage("Túi không còn Cuộn Dịch Chuyển Ngược nào."); return; }
                    // The window closes only when the teleport call succeeds; on false it stays
                    // open.
                    if (wm.UseReverseReturn(true, lastPos)) { CloseAll(); }
                }, "Điểm hồi thành gần nhất", returnDesc);

                string deathDesc = hasDeath
                    ? $"Vị trí tử trận gần nhất:\n<color=#ff9890>{FormatRensarenCoords(deathCity, deathPos)}</color>\nCuộn Dịch Chuyển Ngược còn: x{scrollCount}"
                    : "Nhân vật chưa có vị trí tử trận gần đây.";
                MakeAuthenticReturnButton(_revBody, "BtnLastDeath", new Vector2(12f, -71f), new Vector2(252f, 24f), "Di chuyển đến vị trí vừa tử trận.", new Color32(255, 255, 255, 255), hasDeath && scrollCount > 0, delegate
                {
                    if (!hasDeath) { _hud.AddSystemChatMessage("Chưa có vị trí tử trận."); return; }
                    if (scrollCount <= 0) { _hud.AddSystemChatMessage("Túi không còn Cuộn Dịch Chuyển Ngược nào."); return; }
                    if (wm.UseReverseReturn(true, deathPos)) { CloseAll(); }
                }, "Vị trí vừa tử trận", deathDesc);

                // Entering the picker sets the flag before the redraw, so the recursive call draws
                // the picker rather than this panel again. It also puts the HUD into map mode and
                // hides the world map window.
                MakeAuthenticReturnButton(_revBody, "BtnMapPoint", new Vector2(12f, -102f), new Vector2(252f, 24f), "Di chuyển đến địa điểm chỉ định trên bản đồ.", new Color32(254, 251, 216, 255), scrollCount > 0, delegate
                {
                    if (scrollCount <= 0) { _hud.AddSystemChatMessage("Túi không còn Cuộn Dịch Chuyển Ngược nào."); return; }
                    _revMapPickerMode = true;
                    _hud.EnterReverseReturnMapMode();
                    if (_mapWin != null) _mapWin.SetActive(false);
                    RefreshReverseReturnWindow();
                }, "Địa điểm chỉ định trên bản đồ", $"Mở Bản đồ Thế giới Con Đường Tơ Lụa với các mốc Dịch Chuyển Ngược để chọn điểm dịch chuyển trực tiếp.\nCuộn Dịch Chuyển Ngược còn: x{scrollCount}");

                // Cancel hides only this window and leaves the other windows and the mode flag as
                // they are.
                MakeAuthenticReturnButton(_revBody, "BtnCancel", new Vector2(12f, -133f), new Vector2(252f, 24f), "Hủy bỏ", new Color32(255, 255, 255, 255), true, delegate
                {
                    _revWin.SetActive(false);
                }, null, null);
            }
            else
            {
                // The picker panel is 444 by 434, with a back button, the scroll count, three tabs
                // and a 420 by 330 list panel below them.
                if (panelRT != null) panelRT.sizeDelta = new Vector2(444f, 434f);
                if (_revTitleText != null) _revTitleText.text = "Chọn địa điểm Dịch Chuyển Ngược";

                // Going back undoes the entry steps in the same order: it clears the flag, leaves
                // the HUD map teleport mode and redraws the confirmation panel.
                MakeOptionMidBtn(_revBody, "BtnBackMode0", new Vector2(0f, -2f), new Vector2(92f, 24f), "← Quay lại", delegate
                {
                    _revMapPickerMode = false;
                    _hud.ExitMapTeleportMode();
                    RefreshReverseReturnWindow();
                }, 10);

                Component iconBox = _hud.MakeBox(_revBody, "RevIc", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(102f, -2f), new Vector2(24f, 24f), Color.white, 1f, false);
                iconBox.GetComponent<Image>().sprite = UiSp("icon/item/etc/mall_reverse_return_scroll.png");
                iconBox.GetComponent<Image>().preserveAspect = true;
                iconBox.GetComponent<Image>().raycastTarget = false;
                Text revCnt = _hud.MakeText(_revBody, "RevCnt", new Vector2(130f, -2f), new Vector2(288f, 24f), 10, TextAnchor.MiddleLeft, Color.white, true);
                revCnt.supportRichText = true;
                revCnt.text = $"<color=#efdaa4>Cuộn Dịch Chuyển Ngược</color>  <color=#88ff9e>(Còn x{scrollCount})</color>";

                // On-screen order differs from the stored values. The first tab is cap 1, the
                // second cap 0 and the third cap 2, and the cap value is what selects the list
                // below. For example, clicking the second tab (i = 1, x = 141) sets _revSubTab to
                // 0.
                var tabs = new (int cap, string txt)[] {
                    (1, "Mốc Bản đồ & Boss"),
                    (0, "Điểm lưu của tôi"),
                    (2, "Đồng đội PT")
                };

                for (int i = 0; i < tabs.Length; i++)
                {
                    // The copy gives each delegate its own value; a C# for-loop variable is shared
                    // by all closures, so reading tabs[i] inside the delegate would see the final
                    // i.
                    int capT = tabs[i].cap;
                    MakeOptTabBtn(_revBody, "RevTab_" + capT, new Vector2(i * 141f, -32f), new Vector2(138f, 24f), tabs[i].txt, _revSubTab == capT, delegate
                    {
                        _revSubTab = capT;
                        RefreshReverseReturnWindow();
                    }, "interface/option/opt_long_tab_on.png", "interface/option/opt_long_tab_off.png", 10);
                }

                RectTransform listPanel = _hud.MakeBox(_revBody, "RevListPanel", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, -58f), new Vector2(420f, 330f), new Color(0.05f, 0.055f, 0.068f, 0.96f), 1f, false);
                _hud.AddGoldBorder(listPanel, new Color(0.55f, 0.45f, 0.25f, 0.85f));

                // The list defaults to top -6 and height 318. The bookmark tab moves it down by 32
                // and shortens it by 32 to make room for the save button row.
                float listTopY = -6f;
                float listFillH = 318f;

                if (_revSubTab == 0)
                {
                    // The label shows the bookmark count out of 6 and is refreshed by the redraw
                    // that follows a successful save.
                    int bmCount = ch.reverseBookmarks?.Count ?? 0;
                    MakeOptionMidBtn(listPanel, "BtnSaveHere", new Vector2(8f, -8f), new Vector2(198f, 24f), $"+ Lưu vị trí hiện tại ({bmCount}/6)", delegate
                    {
                        if (wm.SaveCurrentReverseBookmark())
                        {
                            RefreshReverseReturnWindow();
                        }
                    }, 10);

                    // The label is left empty when there is no current city or no player object.
                    _hud.MakeText(listPanel, "CurPosLbl", new Vector2(212f, -8f), new Vector2(200f, 24f), 9, TextAnchor.MiddleLeft, new Color(0.84f, 0.9f, 0.96f, 1f), false).text = 
                        (wm.CurrentCity != null && wm.PlayerGo != null) 
                            ? FormatRensarenCoords(wm.CurrentCity, wm.PlayerGo.transform.position) 
                            : "";

                    listTopY = -38f;
                    listFillH = 286f;
                }

                // The list rows are parented to listRoot, received through the out parameter.
                // Spacing and padding are set only if that root carries a vertical layout group.
                MakeScrollList(listPanel, new Vector2(6f, listTopY), new Vector2(408f, listFillH), out Transform listRoot, false, default(Vector2), true);
                VerticalLayoutGroup lGroup = listRoot.GetComponent<VerticalLayoutGroup>();
                if (lGroup != null)
                {
                    lGroup.spacing = 4f;
                    lGroup.padding = new RectOffset(2, 2, 2, 4);
                }

                // The sprite from AuthUiSp is preferred, and the path-loaded sprite is used only
                // when it returns null.
                Sprite mapRetBar = RensarenWorldHudUI.AuthUiSp("map_return") ?? UiSp("interface/worldmap/map/map_return.png");
                Sprite mapRetPin = RensarenWorldHudUI.AuthUiSp("xy_returnicon") ?? UiSp("interface/worldmap/map/xy_returnicon.png");

                if (_revSubTab == 0)
                {
                    // An empty or null bookmark list shows one placeholder row and returns. The
                    // LayoutElement's minHeight of 72 gives that row its height inside the
                    // vertical layout.
                    if (ch.reverseBookmarks == null || ch.reverseBookmarks.Count == 0)
                    {
                        GameObject emptyRow = new GameObject("Empty");
                        emptyRow.transform.SetParent(listRoot, false);
                        LayoutElement le = emptyRow.AddComponent<LayoutElement>();
                        le.minHeight = 72f;

                        _hud.MakeText(emptyRow.transform, "T", new Vector2(8f, -6f), new Vector2(390f, 60f), 10, TextAnchor.MiddleCenter, new Color(0.75f, 0.8f, 0.86f, 1f), false).text = "Chưa có điểm lưu tùy chỉnh nào.\nHãy bấm nút '+ Lưu vị trí hiện tại' khi đang đứng tại bãi train hoặc bãi Boss yêu thích!";
                        return;
                    }

                    for (int i = 0; i < ch.reverseBookmarks.Count; i++)
                    {
                        var bm = ch.reverseBookmarks[i];
                        RensarenCityDef c = db.GetCity(bm.cityId);
                        Vector3 bPos = new Vector3(bm.x, bm.y, bm.z);
                        // The index copy is captured by the delete handler so that each row
                        // removes its own entry.
                        int capBi = i;

                        // The subtitle falls back to the raw city id when the database has no city
                        // for it.
                        AddMapPointRow(listRoot, mapRetBar, mapRetPin, "★ " + bm.name, c != null ? c.name : $"Khu vực #{bm.cityId}", new Color(1f, 0.88f, 0.44f), delegate
                        {
                            if (wm.UseReverseReturn(true, bPos)) CloseAll();
                        }, delegate
                        {
                            ConfirmDialogUI.Show(ui: _hud, title: "Xác nhận xóa",
                                message: $"Bạn có chắc chắn muốn xóa điểm lưu '{bm.name}' không?",
                                acceptLabel: "Đồng ý", declineLabel: "Hủy bỏ", onAccept: delegate
                                {
                                    // The entry is removed only after the player accepts. The
                                    // check keeps RemoveAt within range if the list is shorter
                                    // than when this row was drawn.
                                    if (ch.reverseBookmarks != null && capBi < ch.reverseBookmarks.Count)
                                    {
                                        ch.reverseBookmarks.RemoveAt(capBi);
                                        RefreshReverseReturnWindow();
                                    }
                                });
                        });
                    }
                    return;
                }

                if (_revSubTab == 1)
                {
                    // This row's target is found at click time, not draw time. The handler takes
                    // the current city's spawn nearest to the player and does nothing, leaving the
                    // window open, if no usable spawn exists.
                    AddMapPointRow(listRoot, mapRetBar, mapRetPin, "⚔ Bãi quái gần nhất (Bản đồ hiện tại)", "Khu vực: " + (wm.CurrentCity?.name ?? "Trường An"), new Color(0.55f, 1f, 0.65f), delegate
                    {
                        RensarenCityDef curCity = wm.CurrentCity;
                        if (curCity == null || wm.PlayerGo == null) return;
                        Vector3 playerPos = wm.PlayerGo.transform.position;
                        List<RensarenMobSpawnDef> nearSpawns = db.GetCityMobSpawns(curCity.id);
                        bool found = false;
                        Vector3 nearest = Vector3.zero;
                        float nearestDist = float.MaxValue;
                        for (int n = 0; n < nearSpawns.Count; n++)
                        {
                            RensarenMobSpawnDef sp = nearSpawns[n];
                            // Spawns without at least three coordinates are skipped because x, y
                            // and z are read by index.
                            if (sp == null || sp.pos == null || sp.pos.Length < 3) continue;
                            Vector3 p = new Vector3(sp.pos[0], sp.pos[1], sp.pos[2]);
                            // Squared distance orders points the same way as true distance without
                            // a square root. With 25 and 9 the 9 wins, and the strict less-than
                            // keeps the first of equal distances.
                            float d = (p - playerPos).sqrMagnitude;
                            if (d < nearestDist) { nearestDist = d; nearest = p; found = true; }
                        }
                        if (found && wm.UseReverseReturn(true, nearest)) CloseAll();
                    }, null);

                    // 1. Starter Gates
                    for (int ci = 0; ci < db.Cities.Count; ci++)
                    {
                        // One gate row is added per non-null city, targeting that city's starter
                        // spawn, which is computed once when the row is drawn.
                        RensarenCityDef gateCity = db.Cities[ci];
                        if (gateCity == null) continue;

                        Vector3 gateSpot = RensarenWorldDatabase.GetCityStarterSpawn(gateCity);
                        string gateDesc;
                        // The description is picked by city id, and any id not listed gets the
                        // generic default text.
                        switch (gateCity.id)
                        {
                            case 1: gateDesc = "Lv.1–20 • Trường An & Lăng Tần Thủy Hoàng (81–90)"; break;
                            case 2: gateDesc = "Lv.21–40 • Đôn Hoàng, Tarim & Thạch Động (61–70)"; break;
                            case 5: gateDesc = "Lv.41–60 • Hòa Điền & Tuyết Sơn Karakoram"; break;
                            case 20: gateDesc = "Lv.1–20 • Đông Âu (Constantinople)"; break;
                            case 25: gateDesc = "Lv.21–40 • Tiểu Á (Asia Minor) & Samarkand"; break;
                            case 30: gateDesc = "Lv.61–80 • Sa Mạc Taklamakan"; break;
                            case 35: gateDesc = "Lv.70–90 • Đỉnh Lạc Khắc Sơn (Roc Mountain)"; break;
                            case 40: gateDesc = "Lv.100–110 • Ai Cập"; break;
                            default: gateDesc = "Mốc bản đồ Con Đường Tơ Lụa"; break;
                        }

                        AddMapPointRow(listRoot, mapRetBar, mapRetPin, "⚑ " + gateCity.name, gateDesc, new Color(0.74f, 0.9f, 1f), delegate
                        {
                            if (wm.UseReverseReturn(true, gateSpot)) CloseAll();
                        }, null);
                    }

                    // 2. Bosses
                    HashSet<int> emittedBossIds = new HashSet<int>();
                    // Bosses are gathered across all cities in city-then-spawn order.
                    // emittedBossIds keeps only the first spawn of each mob id, so a boss placed
                    // in several spots gets a single row.
                    for (int c = 0; c < db.Cities.Count; c++)
                    {
                        RensarenCityDef city = db.Cities[c];
                        List<RensarenMobSpawnDef> spawns = db.GetCityMobSpawns(city.id);
                        for (int i = 0; i < spawns.Count; i++)
                        {
                            RensarenMobSpawnDef s = spawns[i];
                            if (s == null || s.pos == null || s.pos.Length < 3) continue;

                            RensarenMobDef mob = db.GetMob(s.mobId);
                            if (mob == null) continue;

                            // A spawn counts as a boss if either its own grade or the mob
                            // definition's rarity is 3.
                            bool isBoss = s.grade == 3 || mob.rarity == 3;
                            if (!isBoss) continue;

                            if (!emittedBossIds.Add(mob.id)) continue; // De-duplicate Bosses

                            // The target is the spawn position moved 38 units down along z.
                            Vector3 moveSpot = new Vector3(s.pos[0], s.pos[1], s.pos[2] - 38f);
                            Color textColor = new Color(1f, 0.62f, 0.92f); // Pink for Boss
                            // The zone label falls back to the city name when the spawn has no
                            // zone name.
                            string zoneN = string.IsNullOrEmpty(s.zoneName) ? city.name : s.zoneName;

                            AddMapPointRow(listRoot, mapRetBar, mapRetPin, $"♛ Boss: {mob.name} (Lv.{mob.level})", $"{zoneN} — {city.name}", textColor, delegate
                            {
                                if (wm.UseReverseReturn(true, moveSpot)) CloseAll();
                            }, null);
                        }
                    }
                    return;
                }

                // The party tab lists members from _menuFeatures and skips null entries and the
                // player's own name, compared ignoring case.
                var members = _menuFeatures?.ActivePartyMembers;
                int ptCount = 0;
                if (members != null && members.Count > 0)
                {
                    for (int i = 0; i < members.Count; i++)
                    {
                        var mem = members[i];
                        // ptCount counts only the rows actually drawn, so a party holding just the
                        // player still shows the empty placeholder below.
                        if (mem == null || string.Equals(mem.name, ch.characterName, StringComparison.OrdinalIgnoreCase)) continue;

                        ptCount++;
                        // The city name comes from the member, then the current city, then a fixed
                        // default. It is then matched to a city ignoring case, and the current
                        // city is used when nothing matches.
                        string cityName = string.IsNullOrEmpty(mem.cityName) ? (wm.CurrentCity?.name ?? "Trường An") : mem.cityName;
                        RensarenCityDef targetCity = db.Cities.Find((RensarenCityDef c) => c.name.Equals(cityName, StringComparison.OrdinalIgnoreCase)) ?? wm.CurrentCity;
                        // The member's reported world position is preferred; otherwise the target
                        // is the starter spawn of the resolved city.
                        Vector3 mPos = mem.hasWorldPos ? mem.worldPos : RensarenWorldDatabase.GetCityStarterSpawn(targetCity);

                        // The HP fraction is shown as a rounded percentage, so 0.456 becomes 45.6
                        // and then 46.
                        AddMapPointRow(listRoot, mapRetBar, mapRetPin, $"♦ {mem.name} (Lv.{mem.level} • {mem.role})", $"Vị trí: {cityName} • HP {Mathf.RoundToInt(mem.hpPct * 100f)}%", new Color(0.55f, 0.88f, 1f), delegate
                        {
                            if (wm.UseReverseReturn(true, mPos)) CloseAll();
                        }, null);
                    }
                }

                // This covers both having no member list and having only the player in it.
                if (ptCount == 0)
                {
                    GameObject emptyRow = new GameObject("NoPt");
                    emptyRow.transform.SetParent(listRoot, false);
                    LayoutElement le = emptyRow.AddComponent<LayoutElement>();
                    le.minHeight = 96f;

                    _hud.MakeText(emptyRow.transform, "T", new Vector2(8f, -6f), new Vector2(390f, 52f), 10, TextAnchor.MiddleCenter, new Color(0.8f, 0.84f, 0.9f, 1f), false).text = "Bạn hiện chưa có đồng đội trong Tổ đội (PT).\nHãy tham gia hoặc lập Tổ đội để dịch chuyển nhanh đến vị trí đồng đội!";
                    // All windows are closed before the party panel is toggled. Nothing opens if
                    // the HUD object lacks the menu component.
                    MakeOptionMidBtn(emptyRow.transform, "BtnOpenPt", new Vector2(132f, -62f), new Vector2(140f, 26f), "Mở Tổ đội (P)", delegate
                    {
                        CloseAll();
                        var menu = _hud.GetComponent<RensarenMenuFeatureWindowsUI>();
                        if (menu != null) menu.Toggle("party");
                    }, 10);
                }
            }
        }

        /// <summary>
        /// Closes at most one window per call and reports whether anything was closed. Menu feature
        /// windows are tried first; otherwise the first active window in the array's order is
        /// hidden, so the practice window goes before the skill window.
        /// </summary>
        public bool CloseTop()
        {
            if (_menuFeatures != null && _menuFeatures.CloseTop())
            {
                return true;
            }
            foreach (GameObject win in new GameObject[] { _skillPracticeWin, _revWin, _optWin, _helpWin, _learnRecipeWin, _npcWin, _npcTalkWin, _mapWin, _skillWin, _questWin, _actionWin, _invWin, _charWin, _sysWin })
            {
                if (win != null && win.activeSelf)
                {
                    win.SetActive(false);
                    // Closing the skill window also hides its preview stage and the practice
                    // window, and closing the inventory hides the equipment preview.
                    if (win == _skillWin)
                    {
                        if (_skillPreviewStage != null) _skillPreviewStage.SetVisible(false);
                        if (_skillPracticeWin != null) _skillPracticeWin.SetActive(false);
                    }
                    if (win == _invWin)
                    {
                        if (_equipPreviewStage != null) _equipPreviewStage.SetVisible(false);
                    }
                    return true;
                }
            }
            // False means no listed window was open, letting the caller handle the input another
            // way.
            return false;
        }

        /// <summary>
        /// Hides every listed window whether or not it is open and skips null ones. It also closes
        /// the menu feature windows and hides both preview stages.
        /// </summary>
        public void CloseAll()
        {
            foreach (GameObject win in new GameObject[] { _skillPracticeWin, _revWin, _charWin, _invWin, _skillWin, _questWin, _actionWin, _mapWin, _npcTalkWin, _npcWin, _learnRecipeWin, _sysWin, _optWin, _helpWin })
            {
                if (win != null) win.SetActive(false);
            }
            _menuFeatures?.CloseAll();
            if (_skillPreviewStage != null) _skillPreviewStage.SetVisible(false);
            if (_equipPreviewStage != null) _equipPreviewStage.SetVisible(false);
        }

        public void RefreshCharWindowIfOpen()
        {
            // The character window is redrawn only when it exists and is open.
            if (_charWin != null && _charWin.activeSelf) RefreshCharacter();
        }

        /// <summary>
        /// Redraws each window that is currently open. The map is refreshed with false here and
        /// with true in RefreshWindow.
        /// </summary>
        public void RefreshOpenWindows()
        {
            if (_charWin.activeSelf) RefreshCharacter(); if (_invWin.activeSelf) RefreshInventory();
            if (_skillWin.activeSelf) RefreshSkillWindow();
            if (_questWin.activeSelf) RefreshQuests(); if (_actionWin.activeSelf) RefreshActionWindow();
            if (_mapWin.activeSelf) RefreshMap(false);
            if (_npcTalkWin != null && _npcTalkWin.activeSelf && _activeNpc != null) RenderNpcTalkWindow();
            // The NPC window is redrawn only with an active NPC, or in Teleport or Ferry mode,
            // where no NPC is required.
            if (_npcWin.activeSelf && (_activeNpc != null || _npcWinMode == NpcWinMode.Teleport || _npcWinMode == NpcWinMode.Ferry)) RenderNpcContent();
            if (_learnRecipeWin != null && _learnRecipeWin.activeSelf) RenderLearnRecipeWindow();
            if (_sysWin.activeSelf) RefreshSystemWindow();
            if (_optWin != null && _optWin.activeSelf) RefreshOptionWindow();
            if (_helpWin != null && _helpWin.activeSelf) RefreshHelpWindow();
            _hud?.RefreshQuestTracker();
            if (_menuFeatures != null) _menuFeatures.RefreshOpenWindows();

            // Localization runs after all redraws so that newly created texts are covered too, and
            // it is skipped when the language is English.
            if (RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangEN)
            {
                if (_hud?.CanvasComp != null) RensarenLocalization.ApplyToHierarchy(_hud.CanvasComp.transform, true);
            }
        }

        /// <summary>
        /// Maps a window key to its refresh method. An unknown key refreshes nothing but still
        /// reapplies localization.
        /// </summary>
        private void RefreshWindow(string key)
        {
            if (key == "char") RefreshCharacter();
            else if (key == "inv") RefreshInventory();
            else if (key == "skill") RefreshSkillWindow();
            else if (key == "quest") RefreshQuests();
            else if (key == "action") RefreshActionWindow();
            else if (key == "map") RefreshMap(true);
            else if (key == "system") RefreshSystemWindow();
            else if (key == "option") RefreshOptionWindow();
            else if (key == "help") RefreshHelpWindow();

            if (RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangEN)
            {
                if (_hud?.CanvasComp != null) RensarenLocalization.ApplyToHierarchy(_hud.CanvasComp.transform, true);
            }
        }
    }
}

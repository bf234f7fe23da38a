/*
 * Builds and refreshes the map guide panel. It has three list tabs (0 shows cities, 1 shows guide
 * monsters filtered by region group, 2 shows every boss), plus a region dropdown, a detail text,
 * an action button and zoom and centering helpers for the world map image. Row clicks write the
 * shared selection fields (_mapGuideSelectedMobId, _mapInspectCityId, _mapWorldMode,
 * _mapCityDetailMode), rebuild the list and re-centre the map. RefreshMapGuideList always ends by
 * calling RefreshMapGuideDetail, and tab 1 also calls RefreshMapGuideDropdown.
 * OnClickGuideWalkSelectedMob reads the same selection to walk, pathfind or teleport, and all
 * guide data comes from RensarenWorldDatabase.Instance.AuthenticWorldMap.guideMonsters.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using RENSAREN.Core;

namespace RENSAREN.World
{
public partial class RensarenWorldWindowsUI : MonoBehaviour
{
    /// <summary>
    /// Rebuilds the region dropdown for tab 1. On tab 1 the filter button label is refreshed even
    /// while the panel is hidden. Option rows are rebuilt only when the panel is actually shown, so
    /// a closed dropdown costs no object creation.
    /// </summary>
    private void RefreshMapGuideDropdown()
    {
        if (_mapGuideDropdownPanel == null || _mapGuideDropdownContent == null) return;
        
        // The panel is visible only if the guide is open, tab 1 is active and the dropdown flag is
        // set; a stale open flag on another tab keeps it hidden.
        bool show = _mapGuideOpen && _mapGuideTab == 1 && _mapGuideDropdownOpen;
        _mapGuideDropdownPanel.SetActive(show);
        
        if (_mapGuideTab == 1 && _mapGuideFilterBtnText != null)
        {
            // An out-of-range group index falls back to the same label InitMapGuideGroups puts at
            // index 0.
            string fn = _mapGuideGroupIdx >= 0 && _mapGuideGroupIdx < _mapGuideGroups.Count ? _mapGuideGroups[_mapGuideGroupIdx] : "Tất cả";
            int fc = CountGuideMobsInGroup(_mapGuideGroupIdx);
            // The arrow reflects the computed visibility, so it points up only while the option
            // list is really shown.
            _mapGuideFilterBtnText.text = string.Format("Vùng: {0} ({1}) {2}", fn, fc, show ? "▴" : "▾");
        }
        
        if (!show) return;
        
        // Moving the panel to the last sibling draws it above the list rows so they cannot cover
        // the options.
        _mapGuideDropdownPanel.transform.SetAsLastSibling();
        // Old option rows are removed first; without this, every refresh would append a second set
        // of options.
        ClearChildren(_mapGuideDropdownContent);
        
        for (int g = 0; g < _mapGuideGroups.Count; g++)
        {
            // A per-iteration copy for the click closure, because all iterations of a C# for loop
            // share the variable g; capturing g directly would give every button the value
            // _mapGuideGroups.Count.
            int capIdx = g;
            string gn = _mapGuideGroups[g];
            int gc = CountGuideMobsInGroup(g);
            bool gSel = g == _mapGuideGroupIdx;
            
            GameObject goGo = new GameObject("GuideDropOpt_" + g);
            goGo.transform.SetParent(_mapGuideDropdownContent, false);
            Image goBg = goGo.AddComponent<Image>();
            // The selected group gets a highlight colour, and the others alternate between two
            // dark shades by even or odd index.
            goBg.color = gSel ? new Color(0.42f, 0.29f, 0.09f, 0.98f) : (g % 2 == 0 ? new Color(0.115f, 0.102f, 0.08f, 0.96f) : new Color(0.088f, 0.078f, 0.062f, 0.96f));
            LayoutElement goLe = goGo.AddComponent<LayoutElement>();
            goLe.minHeight = 23f;
            goLe.preferredHeight = 23f;
            RectTransform goRt = goGo.GetComponent<RectTransform>();
            goRt.sizeDelta = new Vector2(0f, 23f);
            
            Text goTxt = _hud.MakeText(goRt, "Lbl", new Vector2(8f, 0f), new Vector2(200f, 23f), 9, TextAnchor.MiddleLeft, gSel ? new Color(1f, 0.94f, 0.54f, 1f) : new Color(0.94f, 0.91f, 0.82f, 1f));
            goTxt.fontStyle = gSel ? FontStyle.Bold : FontStyle.Normal;
            goTxt.text = gSel ? string.Format("✓ {0} ({1})", gn, gc) : string.Format("{0} ({1})", gn, gc);
            
            Button b = goGo.AddComponent<Button>();
            b.targetGraphic = goBg;
            ColorBlock cb = b.colors;
            cb.normalColor = Color.white;
            // The button tint multiplies the background colour, so components above 1 brighten the
            // row on hover while the white normal colour leaves the set background unchanged.
            cb.highlightedColor = new Color(1.28f, 1.2f, 1.05f, 1f);
            cb.pressedColor = new Color(0.88f, 0.84f, 0.76f, 1f);
            b.colors = cb;
            // The order matters. Setting the group and closing the flag first means the dropdown
            // refresh hides the panel and updates the label, and the list refresh then filters by
            // the new group.
            b.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); _mapGuideGroupIdx = capIdx; _mapGuideDropdownOpen = false; RefreshMapGuideDropdown(); RefreshMapGuideList(); });
        }
    }

    /// <summary>
    /// Rebuilds the group names: index 0 is the unfiltered entry, followed by each non-empty
    /// guide-monster group in order of first appearance. Duplicates are skipped by exact,
    /// case-sensitive comparison.
    /// </summary>
    private void InitMapGuideGroups()
    {
        _mapGuideGroups.Clear();
        _mapGuideGroups.Add("Tất cả");
        RensarenAuthenticWorldMapJson aj = RensarenWorldDatabase.Instance?.AuthenticWorldMap;
        if (aj?.guideMonsters != null)
        {
            for (int i = 0; i < aj.guideMonsters.Length; i++)
            {
                string grp = aj.guideMonsters[i]?.group;
                if (!string.IsNullOrEmpty(grp) && !_mapGuideGroups.Contains(grp)) _mapGuideGroups.Add(grp);
            }
        }
    }

    /// <summary>
    /// Linear search over the guide monsters that returns the first match. Ids of zero or below
    /// return null at once, so _mapGuideSelectedMobId = 0 acts as "no selection".
    /// </summary>
    private RensarenWorldMapGuideMobDef FindGuideMobById(int mobId)
    {
        RensarenAuthenticWorldMapJson aj = RensarenWorldDatabase.Instance?.AuthenticWorldMap;
        if (aj?.guideMonsters == null || mobId <= 0) return null;
        for (int i = 0; i < aj.guideMonsters.Length; i++)
            if (aj.guideMonsters[i] != null && aj.guideMonsters[i].mobId == mobId) return aj.guideMonsters[i];
        return null;
    }

    /// <summary>
    /// Rebuilds the guide list for the active tab: it clears the rows, recolours the tab buttons,
    /// sets the filter label, creates one clickable row per entry and then refreshes the detail
    /// text. Click handlers call this method again, so the highlight always follows the latest
    /// selection.
    /// </summary>
    private void RefreshMapGuideList()
    {
        if (_mapGuideListParent == null) return;
        ClearChildren(_mapGuideListParent);
        
        // The active tab button gets the bright colour and inactive tabs a dim one; tab 2 uses its
        // own purple pair.
        if (_mapGuideTab0Img != null) _mapGuideTab0Img.color = _mapGuideTab == 0 ? new Color(0.44f, 0.31f, 0.09f, 1f) : new Color(0.14f, 0.12f, 0.08f, 0.95f);
        if (_mapGuideTab1Img != null) _mapGuideTab1Img.color = _mapGuideTab == 1 ? new Color(0.44f, 0.31f, 0.09f, 1f) : new Color(0.14f, 0.12f, 0.08f, 0.95f);
        if (_mapGuideTab2Img != null) _mapGuideTab2Img.color = _mapGuideTab == 2 ? new Color(0.46f, 0.16f, 0.44f, 1f) : new Color(0.20f, 0.10f, 0.22f, 0.95f);

        RensarenWorldManager mgr = _hud.World;
        // Falls back to level 1 when the manager, stats or character data is missing. It only
        // affects how tab 1 colours monster levels.
        int playerLv = mgr?.Stats?.CharData?.level ?? 1;

        // Local helper shared by all three tabs. A selected row gets a gold bar on its left edge.
        // Every row gets a Button that plays the UI click sound (if an audio manager exists)
        // before running the tab-specific action.
        void SetupGuideRowButton(GameObject rowGo, Image bgImg, bool isSelected, Action onClick)
        {
            // Highlight left selection indicator bar
            if (isSelected)
            {
                GameObject sel = new GameObject("SelBar");
                sel.transform.SetParent(rowGo.transform, false);
                RectTransform sRt = sel.AddComponent<RectTransform>();
                sRt.anchorMin = new Vector2(0f, 0f);
                sRt.anchorMax = new Vector2(0f, 1f);
                sRt.offsetMin = Vector2.zero;
                // Both anchors sit at x 0 and span the full height, so an offset of 3 on the right
                // makes a bar 3 units wide and as tall as the row.
                sRt.offsetMax = new Vector2(3f, 0f);
                Image sIm = sel.AddComponent<Image>();
                sIm.color = new Color(1f, 0.84f, 0.28f, 1f);
                // The bar ignores raycasts so clicks on it still reach the row's Button.
                sIm.raycastTarget = false;
            }
            
            // Add click & hover interactive feedback
            Button b = rowGo.AddComponent<Button>();
            b.targetGraphic = bgImg;
            ColorBlock cb = b.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1.26f, 1.18f, 1.02f, 1f);
            cb.pressedColor = new Color(0.88f, 0.84f, 0.76f, 1f);
            cb.fadeDuration = 0.05f;
            b.colors = cb;
            b.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
        }

        if (_mapGuideTab == 0)
        {
            List<RensarenCityDef> cities = RensarenWorldDatabase.Instance.Cities;
            // Tab 0 has no dropdown, so the filter button shows the total city count instead.
            if (_mapGuideFilterBtnText != null) _mapGuideFilterBtnText.text = $"Tất cả {cities.Count} Bản đồ & Phụ bản";
            
            for (int i = 0; i < cities.Count; i++)
            {
                RensarenCityDef city = cities[i];
                int cid = city.id;
                bool isHere = mgr?.CurrentCity != null && mgr.CurrentCity.id == cid;
                bool isSel = cid == _mapInspectCityId;
                // Cities with an id of 45 or above get the purple background and the ◆ marker.
                bool isInst = cid >= 45;
                
                GameObject rowGo = new GameObject("GuideArea_" + city.code);
                rowGo.transform.SetParent(_mapGuideListParent, false);
                Image rowBg = rowGo.AddComponent<Image>();
                // Background precedence: a selected row wins, then ids from 45 upward alternate
                // purple shades, and other rows alternate brown shades.
                rowBg.color = isSel ? new Color(0.36f, 0.25f, 0.08f, 0.98f) : (isInst ? (i % 2 == 0 ? new Color(0.145f, 0.095f, 0.19f, 0.94f) : new Color(0.115f, 0.078f, 0.155f, 0.94f)) : (i % 2 == 0 ? new Color(0.11f, 0.098f, 0.078f, 0.94f) : new Color(0.082f, 0.074f, 0.06f, 0.94f)));
                LayoutElement rowLe = rowGo.AddComponent<LayoutElement>();
                rowLe.minHeight = 25f;
                rowLe.preferredHeight = 25f;
                RectTransform rowRt = rowGo.GetComponent<RectTransform>();
                rowRt.sizeDelta = new Vector2(0f, 25f);
                
                // The player's current city gets green text and a ★ label, which override the
                // instance styling.
                Text rowTxt = _hud.MakeText(rowRt, "L", new Vector2(8f, 0f), new Vector2(198f, 25f), 10, TextAnchor.MiddleLeft, isHere ? new Color(0.58f, 1f, 0.66f, 1f) : (isInst ? new Color(1f, 0.84f, 0.56f, 1f) : new Color(0.96f, 0.91f, 0.74f, 1f)));
                rowTxt.fontStyle = isHere || isSel ? FontStyle.Bold : FontStyle.Normal;
                rowTxt.resizeTextForBestFit = true;
                rowTxt.resizeTextMinSize = 8;
                rowTxt.resizeTextMaxSize = 10;
                rowTxt.text = isHere ? "★ " + city.name + " (Đang ở đây)" : (isInst ? "◆ " + city.name : city.name);
                
                // Selecting a city clears the monster selection, so the detail text switches to
                // the city message. The map then centres on the city's starter spawn, converted to
                // continent-map UV, at zoom 2.35.
                SetupGuideRowButton(rowGo, rowBg, isSel, () =>
                {
                    _mapInspectCityId = cid;
                    _mapGuideSelectedMobId = 0;
                    _mapWorldMode = true;
                    _mapCityDetailMode = false;
                    Vector2 targetUv = RensarenWorldHudUI.WorldToContinentMapUv(city, RensarenWorldDatabase.GetCityStarterSpawn(city));
                    RefreshMapGuideList();
                    RefreshMap(true, targetUv, 2.35f);
                });
            }
            // The detail text is refreshed after the rows are built, so it matches the selection
            // that was just highlighted.
            RefreshMapGuideDetail();
        }
        else if (_mapGuideTab == 2)
        {
            RensarenAuthenticWorldMapJson aj = RensarenWorldDatabase.Instance?.AuthenticWorldMap;
            List<RensarenWorldMapGuideMobDef> bossList = new List<RensarenWorldMapGuideMobDef>();
            if (aj?.guideMonsters != null)
            {
                for (int i = 0; i < aj.guideMonsters.Length; i++)
                {
                    RensarenWorldMapGuideMobDef gm = aj.guideMonsters[i];
                    if (gm != null && gm.isBoss) bossList.Add(gm);
                }
            }
            // Bosses are sorted by ascending level. List.Sort is not stable, so bosses of equal
            // level may appear in any order.
            bossList.Sort((RensarenWorldMapGuideMobDef a, RensarenWorldMapGuideMobDef b) => a.level.CompareTo(b.level));
            
            if (_mapGuideFilterBtnText != null) _mapGuideFilterBtnText.text = $"★ Boss Đặc Biệt toàn cầu ({bossList.Count})";
            
            for (int i = 0; i < bossList.Count; i++)
            {
                RensarenWorldMapGuideMobDef gm = bossList[i];
                bool isSel = gm.mobId == _mapGuideSelectedMobId;
                
                // Remaining respawn time in seconds. Values above 0.5 show a countdown: for
                // example, 125.4 gives floor(125.4/60) = 2 and floor(125.4 % 60) = 5, which
                // displays as "2p05s". Anything smaller shows the alive label in green.
                float remSec = RensarenWorldManager.GetBossRespawnRemaining(gm.mobId);
                string stTxt = remSec > 0.5f ? string.Format("<color=#ffcc44>{0}p{1:00}s</color>", Mathf.FloorToInt(remSec / 60f), Mathf.FloorToInt(remSec % 60f)) : "<color=#66ff88>Sống</color>";
                
                GameObject rowGo = new GameObject("GuideBoss_" + gm.mobId);
                rowGo.transform.SetParent(_mapGuideListParent, false);
                Image rowBg = rowGo.AddComponent<Image>();
                rowBg.color = isSel ? new Color(0.5f, 0.2f, 0.14f, 0.98f) : (i % 2 == 0 ? new Color(0.18f, 0.08f, 0.22f, 0.95f) : new Color(0.135f, 0.062f, 0.17f, 0.95f));
                LayoutElement rowLe = rowGo.AddComponent<LayoutElement>();
                rowLe.minHeight = 25f;
                rowLe.preferredHeight = 25f;
                RectTransform rowRt = rowGo.GetComponent<RectTransform>();
                rowRt.sizeDelta = new Vector2(0f, 25f);
                
                Text lvTxt = _hud.MakeText(rowRt, "Lv", new Vector2(6f, 0f), new Vector2(38f, 25f), 9, TextAnchor.MiddleLeft, new Color(1f, 0.88f, 0.36f, 1f));
                lvTxt.fontStyle = FontStyle.Bold;
                lvTxt.text = string.Format("Lv.{0}", gm.level);
                
                Text nmTxt = _hud.MakeText(rowRt, "Nm", new Vector2(44f, 0f), new Vector2(124f, 25f), 9, TextAnchor.MiddleLeft, Color.white);
                nmTxt.fontStyle = FontStyle.Bold;
                nmTxt.resizeTextForBestFit = true;
                nmTxt.resizeTextMinSize = 8;
                nmTxt.resizeTextMaxSize = 10;
                nmTxt.text = gm.name;
                
                // Rich text is enabled because the status string carries colour tags.
                Text stText = _hud.MakeText(rowRt, "St", new Vector2(168f, 0f), new Vector2(42f, 25f), 9, TextAnchor.MiddleRight, Color.white);
                stText.supportRichText = true;
                stText.fontStyle = FontStyle.Bold;
                stText.text = stTxt;
                
                RensarenWorldMapGuideMobDef capGm = gm;
                SetupGuideRowButton(rowGo, rowBg, isSel, () =>
                {
                    _mapGuideSelectedMobId = capGm.mobId;
                    // A boss with no city id (0 or less) keeps the previously inspected city.
                    _mapInspectCityId = capGm.cityId > 0 ? capGm.cityId : _mapInspectCityId;
                    _mapWorldMode = true;
                    _mapCityDetailMode = false;
                    RefreshMapGuideList();
                    // The map is zoomed in further than for a city (2.75) and centred on the guide
                    // entry's stored map UV.
                    RefreshMap(true, new Vector2(capGm.u, capGm.v), 2.75f);
                });
            }
            RefreshMapGuideDetail();
        }
        else
        {
            // The name of the current group, with the same fallback as the dropdown label.
            string curGrp = _mapGuideGroupIdx >= 0 && _mapGuideGroupIdx < _mapGuideGroups.Count ? _mapGuideGroups[_mapGuideGroupIdx] : "Tất cả";
            List<RensarenWorldMapGuideMobDef> filtered = new List<RensarenWorldMapGuideMobDef>();
            RensarenAuthenticWorldMapJson aj = RensarenWorldDatabase.Instance?.AuthenticWorldMap;
            if (aj?.guideMonsters != null)
            {
                for (int i = 0; i < aj.guideMonsters.Length; i++)
                {
                    RensarenWorldMapGuideMobDef gm = aj.guideMonsters[i];
                    if (gm == null) continue;
                    // Index 0 disables filtering. Any other index keeps only mobs whose group
                    // matches the selected name, ignoring case.
                    if (_mapGuideGroupIdx != 0 && !string.Equals(gm.group, curGrp, StringComparison.OrdinalIgnoreCase)) continue;
                    filtered.Add(gm);
                }
            }
            // Sorted by level, and within the same level bosses come first: when a is a boss and b
            // is not, false.CompareTo(true) returns -1, so a sorts earlier.
            filtered.Sort((RensarenWorldMapGuideMobDef a, RensarenWorldMapGuideMobDef b) =>
            {
                int cmp = a.level.CompareTo(b.level);
                return cmp != 0 ? cmp : b.isBoss.CompareTo(a.isBoss);
            });
            
            // This label uses the filtered count. RefreshMapGuideDropdown overwrites it right
            // after using CountGuideMobsInGroup, unless the dropdown panel or its content is
            // missing.
            if (_mapGuideFilterBtnText != null) _mapGuideFilterBtnText.text = $"Vùng: {curGrp} ({filtered.Count}) {(_mapGuideDropdownOpen ? "▴" : "▾")}";
            RefreshMapGuideDropdown();
            
            for (int i = 0; i < filtered.Count; i++)
            {
                RensarenWorldMapGuideMobDef gm = filtered[i];
                bool isSel = gm.mobId == _mapGuideSelectedMobId;
                
                GameObject rowGo = new GameObject("GuideMob_" + gm.mobId);
                rowGo.transform.SetParent(_mapGuideListParent, false);
                Image rowBg = rowGo.AddComponent<Image>();
                rowBg.color = isSel ? new Color(0.45f, 0.22f, 0.09f, 0.98f) : (gm.isBoss ? new Color(0.2f, 0.08f, 0.24f, 0.95f) : (i % 2 == 0 ? new Color(0.105f, 0.095f, 0.078f, 0.94f) : new Color(0.078f, 0.071f, 0.058f, 0.94f)));
                LayoutElement rowLe = rowGo.AddComponent<LayoutElement>();
                rowLe.minHeight = 24f;
                rowLe.preferredHeight = 24f;
                RectTransform rowRt = rowGo.GetComponent<RectTransform>();
                rowRt.sizeDelta = new Vector2(0f, 24f);
                
                // Bosses always show their level in gold. Other levels are coloured relative to
                // the player's level.
                Color lvCol = gm.isBoss ? new Color(1f, 0.84f, 0.3f, 1f) : RensarenUiFactory.GetMonsterLevelColor(gm.level, playerLv);
                Text lvTxt = _hud.MakeText(rowRt, "Lv", new Vector2(6f, 0f), new Vector2(40f, 24f), 9, TextAnchor.MiddleLeft, lvCol);
                lvTxt.fontStyle = FontStyle.Bold;
                lvTxt.text = gm.isBoss ? string.Format("★{0}", gm.level) : string.Format("Lv.{0}", gm.level);
                
                Text nmTxt = _hud.MakeText(rowRt, "L", new Vector2(46f, 0f), new Vector2(162f, 24f), 10, TextAnchor.MiddleLeft, gm.isBoss ? new Color(1f, 0.9f, 0.42f, 1f) : (isSel ? Color.white : new Color(0.94f, 0.92f, 0.85f, 1f)));
                nmTxt.fontStyle = gm.isBoss || isSel ? FontStyle.Bold : FontStyle.Normal;
                nmTxt.resizeTextForBestFit = true;
                nmTxt.resizeTextMinSize = 8;
                nmTxt.resizeTextMaxSize = 10;
                nmTxt.text = gm.name;
                
                RensarenWorldMapGuideMobDef capGm = gm;
                SetupGuideRowButton(rowGo, rowBg, isSel, () =>
                {
                    _mapGuideSelectedMobId = capGm.mobId;
                    _mapInspectCityId = capGm.cityId > 0 ? capGm.cityId : _mapInspectCityId;
                    _mapWorldMode = true;
                    _mapCityDetailMode = false;
                    RefreshMapGuideList();
                    RefreshMap(true, new Vector2(capGm.u, capGm.v), 2.75f);
                });
            }
            RefreshMapGuideDetail();
        }
    }

    /// <summary>
    /// Fills the detail text and the action button label. With no valid selected mob, tab 0
    /// describes the inspected city and every other case shows a prompt. With a mob selected, it
    /// shows name, level, HP, a type line, the zone and the respawn time.
    /// </summary>
    private void RefreshMapGuideDetail()
    {
        if (_mapGuideDetailText == null) return;
        
        RensarenWorldMapGuideMobDef gm = FindGuideMobById(_mapGuideSelectedMobId);
        RensarenWorldManager mgr = _hud.World;
        
        if (gm == null)
        {
            // The inspected city is looked up only here, so a leftover _mapInspectCityId is
            // ignored on tabs 1 and 2.
            RensarenCityDef selCity = RensarenWorldDatabase.Instance?.GetCity(_mapInspectCityId);
            if (_mapGuideTab == 0 && selCity != null)
            {
                _mapGuideDetailText.text = $"<b>{selCity.name}</b>\nNhấn nút Dịch chuyển bên trên để đến ngay khu vực này!";
                if (_mapGuideWalkBtnText != null) _mapGuideWalkBtnText.text = "Dịch chuyển -> Map";
                return;
            }
            
            _mapGuideDetailText.text = "Chọn 1 quái vật hoặc Boss ở danh sách trên để xem chỉ số, thời gian hồi sinh & dịch chuyển ngay!";
            if (_mapGuideWalkBtnText != null) _mapGuideWalkBtnText.text = "Tự đi tới bãi";
            return;
        }
        
        RensarenMobDef gameDef = RensarenWorldDatabase.Instance?.GetMob(gm.mobId);
        bool isCurrent = mgr?.CurrentCity != null && mgr.CurrentCity.id == gm.cityId;
        
        // Bosses show their configured respawn time as minutes plus two-digit seconds. Normal mobs
        // show plain seconds.
        string respawnTxt = gm.isBoss ? string.Format("{0}p{1:00}s", gm.respawnSec / 60, gm.respawnSec % 60) : string.Format("{0}s", gm.respawnSec);
        string liveStat = "";
        if (gm.isBoss)
        {
            // Only bosses get the live countdown or alive status appended.
            float remSec = RensarenWorldManager.GetBossRespawnRemaining(gm.mobId);
            liveStat = remSec > 0.5f ? string.Format(" • <color=#ffcc44>Hồi sinh {0}p{1:00}s</color>", Mathf.FloorToInt(remSec / 60f), Mathf.FloorToInt(remSec % 60f)) : " • <color=#66ff88>Đang sống</color>";
        }
        
        // The ATK range appears only when the game mob definition exists. N0 adds thousands
        // separators.
        string stats = gameDef != null ? $"  ATK:{gameDef.minAtk:N0}-{gameDef.maxAtk:N0}" : "";
        // Bosses show the boss tag and live status; normal mobs show their group name and ATK
        // range.
        string typeStr = gm.isBoss ? "<color=#ffd855>★ BOSS ĐẶC BIỆT</color>" + liveStat : $"<color=#9be2ff>{gm.group}</color>" + stats;
        _mapGuideDetailText.text = string.Format("<b>{0}</b> (Lv.{1}) • HP:{2:N0}\n{3}\n{4} • Hồi sinh: {5}", gm.name, gm.level, gm.maxHp, typeStr, gm.zone, respawnTxt);
        
        if (_mapGuideWalkBtnText != null)
        {
            if (gm.isBoss) _mapGuideWalkBtnText.text = "Dịch chuyển tới Boss";
            else
            {
                RensarenCityDef selCity = RensarenWorldDatabase.Instance?.GetCity(gm.cityId);
                // In the current city the button offers walking. Otherwise it names the target
                // city, or "Map" if the city lookup fails.
                _mapGuideWalkBtnText.text = isCurrent ? "Tự đi tới bãi (A*)" : $"Dịch chuyển -> {selCity?.name ?? "Map"}";
            }
        }
    }

    /// <summary>
    /// Runs the action button for the current selection. In order, it handles a city on tab 0, then
    /// bosses, then walking within the current city, then teleporting to another city. It does
    /// nothing when there is no world manager.
    /// </summary>
    private void OnClickGuideWalkSelectedMob()
    {
        RensarenWorldManager mgr = _hud.World;
        if (mgr == null) return;
        
        RensarenWorldMapGuideMobDef gm = FindGuideMobById(_mapGuideSelectedMobId);
        if (gm == null)
        {
            // With no mob selected, only tab 0 with a chosen city acts. It shows a toast if the
            // player is already there and otherwise teleports to the city.
            if (_mapGuideTab == 0 && _mapInspectCityId > 0)
            {
                if (mgr.CurrentCity != null && mgr.CurrentCity.id == _mapInspectCityId)
                {
                    _hud.ShowToast("Đang ở khu vực này!");
                    return;
                }
                mgr.TeleportToCity(_mapInspectCityId, 0);
                return;
            }
            _hud.ShowToast("Hãy chọn một quái vật hoặc Boss trong danh sách trước!");
            return;
        }
        
        // Bosses never use walking; they always go through the manager's boss teleport.
        if (gm.isBoss) { mgr.TeleportToBossById(gm.mobId); return; }
        
        // A world position needs at least three components. Without one the destinations stay
        // zero, and the same-city walking branch is skipped.
        bool hasWp = gm.worldPos != null && gm.worldPos.Length >= 3;
        Vector3 dest = hasWp ? new Vector3(gm.worldPos[0], gm.worldPos[1], gm.worldPos[2]) : Vector3.zero;
        // The teleport landing point sits 28 units lower on z than the mob spot. The walking
        // destination uses the exact spot.
        Vector3 offsetDest = hasWp ? new Vector3(gm.worldPos[0], gm.worldPos[1], gm.worldPos[2] - 28f) : Vector3.zero;
        
        // Walking is tried only when the mob is in the player's current city and has a world
        // position.
        if (mgr.CurrentCity != null && mgr.CurrentCity.id == gm.cityId && hasWp)
        {
            // Starts true, so when there is no nav grid or no player controller the player is sent
            // walking without a path check.
            bool hasDir = true;
            if (mgr.ActiveNavGrid != null && mgr.PlayerCtrl != null)
            {
                List<Vector3> path = new List<Vector3>();
                // The route counts only if a path is found and it has at least one point.
                hasDir = mgr.ActiveNavGrid.FindPath(mgr.PlayerCtrl.transform.position, dest, path) && path.Count > 0;
                // A path whose last point lies more than 480 units from the target in the XZ plane
                // is treated as unreachable. For example, a path ending at (0, 0, 0) with the
                // target at (300, 0, 400) is 500 away, so the player teleports instead.
                if (hasDir && path.Count > 0 && Vector2.Distance(new Vector2(path[path.Count - 1].x, path[path.Count - 1].z), new Vector2(dest.x, dest.z)) > 480f) hasDir = false;
            }
            
            if (!hasDir) mgr.TeleportToPositionInCurrentCity(offsetDest, gm.mobId, $"Đã dịch chuyển thẳng tới bãi [{gm.name} (Cấp {gm.level})] ({gm.zone})!");
            else
            {
                mgr.PlayerCtrl?.SetMoveDestination(dest);
                if (_worldMapWaypointPin != null)
                {
                    _worldMapWaypointPin.gameObject.SetActive(true);
                    // The pin is anchored at the mob's map UV and raised 8 units. Moving it to the
                    // last sibling draws it above other map elements.
                    _worldMapWaypointPin.anchorMin = _worldMapWaypointPin.anchorMax = new Vector2(gm.u, gm.v);
                    _worldMapWaypointPin.anchoredPosition = new Vector2(0f, 8f);
                    _worldMapWaypointPin.SetAsLastSibling();
                }
                _hud.ShowToast($"Đang tự động di chuyển tới bãi [{gm.name} (Lv.{gm.level})] qua cầu & đường bộ!");
            }
        }
        else if (gm.cityId > 0)
        {
            // Also reached in the current city when there is no world position. A mob with no city
            // id outside the current city falls through both branches and nothing happens.
            mgr.TeleportToCity(gm.cityId, 0, 0, hasWp ? offsetDest : default(Vector3?), $"Đã dịch chuyển tới bãi [{gm.name} (Cấp {gm.level})] ({gm.zone})!", gm.mobId);
        }
    }

    /// <summary>
    /// Zoom is clamped to 1 through 5.5 in world mode and 1 through 4.5 otherwise, and the image is
    /// resized to base size times zoom. For example, asking for 7 in world mode gives 5.5, which
    /// displays as 550%.
    /// </summary>
    private void SetMapZoom(float nextZoom)
    {
        float zMax = _mapWorldMode ? 5.5f : 4.5f;
        _mapZoom = Mathf.Clamp(nextZoom, 1f, zMax);
        if (_worldMapImgRt != null)
        {
            _worldMapImgRt.sizeDelta = _mapBaseSize * _mapZoom;
            // The pan is re-clamped after resizing, because the previous position may no longer
            // fit the new size.
            _mapPanZoom?.ClampPan();
        }
        if (_worldMapZoomText != null) _worldMapZoomText.text = string.Format("Thu phóng: {0}%", Mathf.RoundToInt(_mapZoom * 100f));
    }

    /// <summary>
    /// Centres the map on a UV point by offsetting the image by the distance from its centre to
    /// that point. For example, UV (0.75, 0.5) on a 1000-wide image gives x = -250. It reads the
    /// current size, so it should run after any zoom change.
    /// </summary>
    private void CenterMapOnUv(Vector2 uv)
    {
        if (_worldMapImgRt == null) return;
        Vector2 rtSize = _worldMapImgRt.sizeDelta;
        _worldMapImgRt.anchoredPosition = new Vector2((0.5f - uv.x) * rtSize.x, (0.5f - uv.y) * rtSize.y);
        _mapPanZoom?.ClampPan();
    }
}
}

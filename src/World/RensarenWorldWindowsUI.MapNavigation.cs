/*
 * Converts positions on the world map and city map into world positions, for the cursor readout
 * and for click-to-walk. It also keeps the player arrow and the waypoint pin on the open map in
 * step with the player, loads the saved options, and captures key presses for rebinding. The map
 * handlers branch on _mapWorldMode. The continent view maps UV straight into a fixed region range,
 * while the city view goes through MapUvToWorldPos for the city chosen by _mapInspectCityId, which
 * a continent click can change. A click turns into a world goal, is snapped to walkable ground
 * when a nav grid exists, is handed to the player controller and gets a pin;
 * UpdateWorldMapPlayerArrowLive hides that pin once the controller has no active destination.
 * Update also animates the reverse-return pins and runs key capture while _optRebindKeyId is
 * non-empty.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Inverts the map drawing for the given city to get a world point; returns Vector3.zero
        /// for a null city. It picks one of three mappings: the city-detail blueprint fit, the
        /// general map fit, or a plain linear span over the city's map region bounds.
        /// </summary>
        private Vector3 MapUvToWorldPos(RensarenCityDef city, Vector2 uv)
        {
            if (city == null) return Vector3.zero;
            float rx, ry;
            // The fit branches invert draw = a * region + b, so each slope must be clearly
            // non-zero; the 0.01 guard keeps near-zero slopes from producing huge or infinite
            // coordinates.
            if (_mapCityDetailMode && RensarenWorldHudUI.HasCityBlueprint(city) &&
                Mathf.Abs(city.cityMapFitAx) > 0.01f && Mathf.Abs(city.cityMapFitAy) > 0.01f)
            {
                rx = (uv.x * city.cityMapDrawW - city.cityMapFitBx) / city.cityMapFitAx;
                // V is flipped with (1 - uv.y) before applying the fit, so UV and the drawn image
                // count the vertical axis from opposite edges; the fallback branch below does not
                // flip.
                ry = ((1f - uv.y) * city.cityMapDrawH - city.cityMapFitBy) / city.cityMapFitAy;
            }
            else if (city.mapDrawW > 0 && city.mapDrawH > 0 && Mathf.Abs(city.mapFitAx) > 0.01f && Mathf.Abs(city.mapFitAy) > 0.01f)
            {
                rx = (uv.x * city.mapDrawW - city.mapFitBx) / city.mapFitAx;
                ry = ((1f - uv.y) * city.mapDrawH - city.mapFitBy) / city.mapFitAy;
            }
            else
            {
                // The span includes the last region cell (max - min + 1) and is at least 1.
                // Example: mapMinRx 100, mapMaxRx 102, uv.x 0.5 gives span 3 and rx 101.5.
                rx = city.mapMinRx + uv.x * Mathf.Max(1f, city.mapMaxRx - city.mapMinRx + 1f);
                ry = city.mapMinRy + uv.y * Mathf.Max(1f, city.mapMaxRy - city.mapMinRy + 1f);
            }
            // Region coordinates become world units relative to the city origin, at 1920 world
            // units per region.
            float wx = (rx - city.originRx) * 1920f;
            float wz = (ry - city.originRy) * 1920f;
            // The player's height is the reference for the terrain sample; it falls back to 0 when
            // no player controller is reachable.
            float py = _hud?.World?.PlayerCtrl != null ? _hud.World.PlayerCtrl.transform.position.y : 0f;
            float wy = RensarenWorldManager.SampleTerrainY(new Vector3(wx, py, wz), py, true);
            return new Vector3(wx, wy, wz);
        }

        /// <summary>
        /// Uses the same inclusive test as the click handler, with maxRx + 1 and maxRy + 1 so the
        /// whole last cell counts. It returns the first match in database order, or null.
        /// </summary>
        private RensarenCityDef FindCityOwningRegion(float rxF, float ryF)
        {
            RensarenCityDef cur = _hud?.World?.CurrentCity;
            // The current city is tested first, so where bounds overlap the player's own city
            // wins.
            if (cur != null && rxF >= cur.minRx && rxF <= cur.maxRx + 1f && ryF >= cur.minRy && ryF <= cur.maxRy + 1f) return cur;
            foreach (RensarenCityDef city in RensarenWorldDatabase.Instance.Cities)
            {
                if (rxF >= city.minRx && rxF <= city.maxRx + 1f && ryF >= city.minRy && ryF <= city.maxRy + 1f) return city;
            }
            return null;
        }

        private void OnMapCursorHoverUv(Vector2 uv)
        {
            // Nothing is shown without a cursor label or a bound world.
            if (_worldMapCursorText == null || _hud?.World == null) return;

            if (_mapWorldMode)
            {
                // Continent UV maps linearly onto regions 46..178 and 70..114. Example: uv (0.5,
                // 0.5) gives rx 112, ry 92, and then game X -4416 and game Y 0 from the lines
                // below.
                float rx = 46f + uv.x * (178f - 46f);
                float ry = 70f + uv.y * (114f - 70f);
                int gameX = Mathf.RoundToInt((rx - 135f) * 192f);
                int gameY = Mathf.RoundToInt((ry - 92f) * 192f);
                // The zone lookup takes the floored region cell; an empty result falls back to the
                // fixed place label on the next line.
                string subzone = RensarenWorldDatabase.Instance.GetZoneName(Mathf.FloorToInt(rx), Mathf.FloorToInt(ry));
                string place = string.IsNullOrEmpty(subzone) ? "Con Đường Tơ Lụa" : subzone;
                _worldMapCursorText.text = RensarenLocalization.TranslateUiText($"{place}  |  Con trỏ: X:{gameX}  Y:{gameY}  |  Nhấn chuột trái/phải để tự đi qua cầu & tránh vật cản");
                return;
            }

            // An unknown or unset inspect id falls back to the player's current city.
            RensarenCityDef inspect = RensarenWorldDatabase.Instance.GetCity(_mapInspectCityId) ?? _hud.World.CurrentCity;
            if (inspect == null) return;

            Vector3 worldPos = MapUvToWorldPos(inspect, uv);
            // Undoes the *1920 step in MapUvToWorldPos to recover region coordinates, so the
            // readout uses the same game-coordinate formula as the continent view.
            float rx2 = inspect.originRx + worldPos.x / 1920f;
            float ry2 = inspect.originRy + worldPos.z / 1920f;
            int gameXC = Mathf.RoundToInt((rx2 - 135f) * 192f);
            int gameYC = Mathf.RoundToInt((ry2 - 92f) * 192f);

            bool inSafeZoneC = RensarenWorldDatabase.IsInsideSafeZone(inspect, worldPos);
            string subzoneName = RensarenWorldDatabase.Instance.GetZoneNameAtWorldPos(inspect, worldPos);
            // Label priority: a named subzone first, then the safe-zone label, otherwise the
            // outskirts label.
            string locationName = !string.IsNullOrEmpty(subzoneName) ? subzoneName : (inSafeZoneC ? $"{inspect.name} (Khu an toàn)" : $"Ngoại thành {inspect.name}");

            _worldMapCursorText.text = RensarenLocalization.TranslateUiText($"{locationName}  |  Con trỏ: X:{gameXC}  Y:{gameYC}  |  Nhấn chuột trái/phải để tự đi");
        }

        /// <summary>
        /// Works only with a current city and a player controller. The continent branch walks only
        /// inside the player's city; the city branch walks only when the inspected city is the
        /// player's city. Other clicks show a toast, and a continent click can also change the
        /// inspected city.
        /// </summary>
        private void OnMapClickWalkUv(Vector2 uv)
        {
            if (_hud?.World?.CurrentCity == null || _hud.World.PlayerCtrl == null) return;

            RensarenCityDef playerCity = _hud.World.CurrentCity;

            if (_mapWorldMode)
            {
                float rx = 46f + uv.x * (178f - 46f);
                float ry = 70f + uv.y * (114f - 70f);
                // The same inclusive bounds test used in FindCityOwningRegion. A click outside the
                // player's city never moves the player.
                if (!(rx >= playerCity.minRx && rx <= playerCity.maxRx + 1f && ry >= playerCity.minRy && ry <= playerCity.maxRy + 1f))
                {
                    // Detect which city region was clicked
                    RensarenCityDef clickedCity = FindCityOwningRegion(rx, ry);
                    if (clickedCity != null)
                    {
                        // Switch the map inspection viewing lens 
                        _mapInspectCityId = clickedCity.id;
                        _hud.ShowToast($"Vị trí thuộc [{clickedCity.name}] — nhấn nút 'Dịch chuyển' để tới khu vực này!", true);
                        return;
                    }
                    _hud.ShowToast("Vị trí ngoài biên giới khu vực hiện tại — hãy dịch chuyển sang khu vực đó trước!", true);
                    return;
                }

                // World goal relative to the player city's origin. Its height starts at the
                // player's current y until the distance check below decides whether to sample
                // terrain.
                float x = (rx - playerCity.originRx) * 1920f;
                float z = (ry - playerCity.originRy) * 1920f;
                Vector3 cur = _hud.World.PlayerCtrl.transform.position;
                float yRef = cur.y;
            Vector3 gt = new Vector3(x, yRef, z);

            if (_hud.World.ActiveNavGrid != null)
            {
                int flagNow = _hud.World.ActiveNavGrid.GetCellFlag(x, z);
                // A cell flag of 0 makes the goal get replaced through
                // TryFindNearestWalkableWorldPos, called with 24 as its search limit. The result
                // is written straight back into gt.
                if (flagNow == 0)
                {
                    _hud.World.ActiveNavGrid.TryFindNearestWalkableWorldPos(gt, out gt, 24);
                }
            }

            // Uses the squared horizontal distance so it can be compared with 1850 squared
            // (3,422,500) without a square root.
            float distToGt = Vector2.SqrMagnitude(new Vector2(gt.x - cur.x, gt.z - cur.z));
            bool samePocket = distToGt <= (1850f * 1850f);
            // Terrain height and flat-ground search are used only for goals within 1850 units;
            // farther goals keep the player's height and the unadjusted point.
            gt.y = samePocket ? RensarenWorldManager.SampleTerrainY(gt, yRef, true) : yRef;

            Vector3 pathDest = samePocket
                ? _hud.World.FindSafeFlatGroundNear(gt, 160f, true, false)
                : gt;

            // The destination is handed over once; the pin is hidden later by
            // UpdateWorldMapPlayerArrowLive when HasActiveDestination turns false.
            _hud.World.PlayerCtrl.SetMoveDestination(pathDest);

            // The pin is placed from pathDest, not the raw click, so it shows where the player
            // will actually head.
            Vector2 pinOnMap = RensarenWorldHudUI.WorldToContinentMapUv(playerCity, pathDest);
            if (_worldMapWaypointPin != null)
            {
                _worldMapWaypointPin.gameObject.SetActive(true);
                _worldMapWaypointPin.anchorMin = pinOnMap;
                _worldMapWaypointPin.anchorMax = pinOnMap;
                // The anchor sits on the destination and the pin is lifted 8 units above it.
                // SetAsLastSibling draws it above the other map children.
                _worldMapWaypointPin.anchoredPosition = new Vector2(0f, 8f);
                _worldMapWaypointPin.SetAsLastSibling();
            }

            // The toast coordinates come from the adjusted destination, using the same region and
            // game-coordinate conversion as the hover readout.
            float clickRx = playerCity.originRx + pathDest.x / 1920f;
            float clickRy = playerCity.originRy + pathDest.z / 1920f;
            int showX = Mathf.RoundToInt((clickRx - 135f) * 192f);
            int showY = Mathf.RoundToInt((clickRy - 92f) * 192f);
            _hud.ShowToast($"Đang tự chạy tới (X:{showX}, Y:{showY}) — tự tránh vật cản & qua cầu!", true);
                return;
            }

            RensarenCityDef target = RensarenWorldDatabase.Instance.GetCity(_mapInspectCityId) ?? playerCity;
            // Viewing another city only prompts a teleport; walking is limited to the player's own
            // city.
            if (target.id != playerCity.id)
            {
                _hud.ShowToast($"Đang xem {target.name} — nhấn 'Dịch chuyển' để sang thành này!", true);
                return;
            }

            // Uses the same mapping as the hover readout, so the goal matches the coordinates the
            // cursor showed.
            Vector3 goal = MapUvToWorldPos(target, uv);

            if (_hud.World.ActiveNavGrid != null)
            {
                int flagNow = _hud.World.ActiveNavGrid.GetCellFlag(goal.x, goal.z);
                if (flagNow == 0)
                {
                    _hud.World.ActiveNavGrid.TryFindNearestWalkableWorldPos(goal, out goal, 24);
                }
            }

            Vector3 curPos = _hud.World.PlayerCtrl.transform.position;
            float distToGoal = Vector2.SqrMagnitude(new Vector2(goal.x - curPos.x, goal.z - curPos.z));
            bool samePocketGoal = distToGoal <= (1850f * 1850f);
            // Same 1850-unit rule as the continent branch: the flat-ground search runs only for
            // nearby goals, and farther goals go through as-is.
            Vector3 finalDestination = samePocketGoal ? _hud.World.FindSafeFlatGroundNear(goal, 160f, true, false) : goal;

            _hud.World.PlayerCtrl.SetMoveDestination(finalDestination);
            
            // The blueprint flag is the same condition MapUvToWorldPos used, so the pin is drawn
            // in the same layout the click was read from.
            Vector2 pinOnCityMap = RensarenWorldHudUI.WorldToCityMapUv(target, finalDestination, _mapCityDetailMode && RensarenWorldHudUI.HasCityBlueprint(target));
            if (_worldMapWaypointPin != null)
            {
                _worldMapWaypointPin.gameObject.SetActive(true);
                _worldMapWaypointPin.anchorMin = pinOnCityMap;
                _worldMapWaypointPin.anchorMax = pinOnCityMap;
                _worldMapWaypointPin.anchoredPosition = new Vector2(0f, 8f);
                _worldMapWaypointPin.SetAsLastSibling();
            }

            float rx3 = target.originRx + finalDestination.x / 1920f;
            float ry3 = target.originRy + finalDestination.z / 1920f;
            int showXC = Mathf.RoundToInt((rx3 - 135f) * 192f);
            int showYC = Mathf.RoundToInt((ry3 - 92f) * 192f);
            _hud.ShowToast($"Đang tự chạy tới (X:{showXC}, Y:{showYC}) — tự tránh vật cản & qua cầu!", true);
        }

        /// <summary>
        /// Keeps the body rect for the NPC window; building it does nothing else.
        /// </summary>
        private void BuildNpcBody(RectTransform body) { _npcBody = body; }

        private void BuildSystemBody(RectTransform body) { _sysBody = body; }

        /// <summary>
        /// Fills st, taken from _optApplied, from PlayerPrefs, then gives the draft a copy made by
        /// Clone and applies st to the engine.
        /// </summary>
        private void LoadPersistedOptionsAndApply()
        {
            SilkroadOptionState st = _optApplied;
            int currentResIdx = 0;
            // The default resolution index is the entry matching the current screen size, or 0 if
            // none matches.
            for (int i = 0; i < OptResolutions.Length; i++)
            {
                if (OptResolutions[i].Item1 == Screen.width && OptResolutions[i].Item2 == Screen.height)
                {
                    currentResIdx = i;
                    break;
                }
            }
            // Each stored int is clamped to its option's range, so out-of-range saved values are
            // pulled back (for example a stored brightness of 7 becomes 4). Booleans are stored as
            // 1 for on and anything else reads as off.
            st.resIndex = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_res", currentResIdx), 0, OptResolutions.Length - 1);
            st.brightness = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_bright", 2), 0, 4);
            st.fullScreen = PlayerPrefs.GetInt("rensaren_opt_fs", Screen.fullScreen ? 1 : 0) == 1;
            st.cameraViewMode = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_camview", 0), 0, 2);
            st.graphicQuality = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_qual", 2), 0, 3);
            st.sightRange = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_sight", 2), 0, 3);
            st.charSight = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_csight", 2), 0, 2);
            st.bgSight = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_bgsight", 2), 0, 2);
            st.shadowDetail = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_shadow", 2), 0, 3);
            st.effectQuality = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_efq", 2), 0, 2);
            st.effectMode = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_efm", 0), 0, 2);
            st.waterDetail = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_water", 2), 0, 2);
            st.lightEffect = PlayerPrefs.GetInt("rensaren_opt_light", 1) == 1;
            st.bloomEffect = PlayerPrefs.GetInt("rensaren_opt_bloom", 1) == 1;
            st.waterReflect = PlayerPrefs.GetInt("rensaren_opt_wref", 1) == 1;
            st.reflectEffect = PlayerPrefs.GetInt("rensaren_opt_ref", 1) == 1;
            st.weatherEffect = PlayerPrefs.GetInt("rensaren_opt_weather", 1) == 1;
            st.waveCloth = PlayerPrefs.GetInt("rensaren_opt_cloth", 1) == 1;
            st.camSensIdx = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_sens", 2), 0, 4);
            st.vsyncOn = PlayerPrefs.GetInt("rensaren_opt_vsync", 1) == 1;
            st.bgmStep = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_bgm", 5), 0, 10);
            st.sfxStep = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_sfx", 9), 0, 10);
            st.ambStep = Mathf.Clamp(PlayerPrefs.GetInt("rensaren_opt_amb", 4), 0, 10);
            st.bgmMute = PlayerPrefs.GetInt("rensaren_opt_bgm_m", 0) == 1;
            st.sfxMute = PlayerPrefs.GetInt("rensaren_opt_sfx_m", 0) == 1;
            st.ambMute = PlayerPrefs.GetInt("rensaren_opt_amb_m", 0) == 1;
            st.wheelQuickSlot = PlayerPrefs.GetInt("rensaren_opt_wheel", 0) == 1;
            
            st.dispGuide = PlayerPrefs.GetInt("rensaren_opt_d_guide", 1) == 1;
            st.dispNotice = PlayerPrefs.GetInt("rensaren_opt_d_notice", 1) == 1;
            st.dispDamage = PlayerPrefs.GetInt("rensaren_opt_d_dmg", 1) == 1;
            st.dispAutoHideSys = PlayerPrefs.GetInt("rensaren_opt_d_autohide", 0) == 1;
            st.dispQuickPartyBuff = PlayerPrefs.GetInt("rensaren_opt_d_qpbuff", 1) == 1;
            st.dispFastIntro = PlayerPrefs.GetInt("rensaren_opt_d_fastintro", 0) == 1;
            st.dispMobHpBar = PlayerPrefs.GetInt("rensaren_opt_d_mobhp", 1) == 1;
            st.dispCharShadow = PlayerPrefs.GetInt("rensaren_opt_d_cshadow", 1) == 1;
            st.dispDropNames = PlayerPrefs.GetInt("rensaren_opt_d_dropnames", 1) == 1;

            st.commPartyInvite = PlayerPrefs.GetInt("rensaren_opt_c_pt", 1) == 1;
            st.commExchange = PlayerPrefs.GetInt("rensaren_opt_c_ex", 1) == 1;
            st.commWhisper = PlayerPrefs.GetInt("rensaren_opt_c_wh", 1) == 1;
            st.commSystemMsg = PlayerPrefs.GetInt("rensaren_opt_c_sys", 1) == 1;
            st.commGuildInvite = PlayerPrefs.GetInt("rensaren_opt_c_gd", 1) == 1;
            st.commAcademyInvite = PlayerPrefs.GetInt("rensaren_opt_c_ac", 1) == 1;

            st.nameSelf = PlayerPrefs.GetInt("rensaren_opt_n_self", 1) == 1;
            st.nameMonster = PlayerPrefs.GetInt("rensaren_opt_n_mob", 1) == 1;
            st.nameGuild = PlayerPrefs.GetInt("rensaren_opt_n_guild", 1) == 1;
            st.nameOtherChar = PlayerPrefs.GetInt("rensaren_opt_n_other", 1) == 1;
            st.nameNpc = PlayerPrefs.GetInt("rensaren_opt_n_npc", 1) == 1;
            st.nameBeginner = PlayerPrefs.GetInt("rensaren_opt_n_beg_v2", 1) == 1;

            st.otherAutoSave = PlayerPrefs.GetInt("rensaren_opt_o_save", 1) == 1;
            st.otherVoice = PlayerPrefs.GetInt("rensaren_opt_o_voice", 1) == 1;
            st.otherAutoPickup = PlayerPrefs.GetInt("rensaren_opt_o_pickup", 0) == 1;
            st.otherLockHud = PlayerPrefs.GetInt("rensaren_opt_o_lockhud", 0) == 1;

            // The language is not read from PlayerPrefs; it comes from the localization system's
            // current language.
            st.langId = RensarenLocalization.CurrentLanguageId;
            
            // The options window edits _optDraft, so changes there don't reach st until applied.
            _optDraft = st.Clone();
            ApplyOptionStateToEngine(st, false);
        }

        /// <summary>The world camera is made after the windows, so the applied options are put into effect again once the HUD is bound to a world.</summary>
        public void ReapplyOptionsToWorld() => ApplyOptionStateToEngine(_optApplied, false);

        /// <summary>
        /// Runs each frame but returns at once unless the map window is open. The arrow is hidden
        /// when there is no world, player or current city.
        /// </summary>
        private void UpdateWorldMapPlayerArrowLive()
        {
            if (_mapWin == null || !_mapWin.activeSelf || _worldMapPlayerArrow == null) return;

            RensarenWorldManager w = _hud?.World;
            if (w == null || w.PlayerCtrl == null || w.CurrentCity == null)
            {
                if (_worldMapPlayerArrow.gameObject.activeSelf) _worldMapPlayerArrow.gameObject.SetActive(false);
                return;
            }

            bool isPlayerCity;
            Vector2 uv;
            float rotDeg;

            if (_mapWorldMode)
            {
                // The continent view always shows the player's own city, so the arrow is always
                // shown there.
                isPlayerCity = true;
                uv = RensarenWorldHudUI.WorldToContinentMapUv(w.CurrentCity, w.PlayerCtrl.transform.position);
            }
            else
            {
                RensarenCityDef inspect = RensarenWorldDatabase.Instance.GetCity(_mapInspectCityId) ?? w.CurrentCity;
                // In the city view the arrow appears only when the inspected city is the player's
                // city; the 0.5 UV is never shown because the arrow is hidden in that case.
                isPlayerCity = inspect != null && inspect.id == w.CurrentCity.id;
                bool hasBp = _mapCityDetailMode && RensarenWorldHudUI.HasCityBlueprint(inspect);
                uv = isPlayerCity
                    ? RensarenWorldHudUI.WorldToCityMapUv(inspect, w.PlayerCtrl.transform.position, hasBp)
                    : new Vector2(0.5f, 0.5f);
            }

            // SetActive is called only when the state changes.
            if (_worldMapPlayerArrow.gameObject.activeSelf != isPlayerCity) _worldMapPlayerArrow.gameObject.SetActive(isPlayerCity);
            if (!isPlayerCity) return;

            // Anchors are rewritten only when UV moves by more than a squared 1e-9, about 3e-5 in
            // UV, which skips needless layout updates.
            if ((_worldMapPlayerArrow.anchorMin - uv).sqrMagnitude > 1e-9f)
            {
                _worldMapPlayerArrow.anchorMin = uv;
                _worldMapPlayerArrow.anchorMax = uv;
                _worldMapPlayerArrow.anchoredPosition = Vector2.zero;
            }

            rotDeg = RensarenWorldHudUI.ComputeMapArrowAngleDeg(w.PlayerCtrl.transform);
            _worldMapPlayerArrow.localRotation = Quaternion.Euler(0f, 0f, rotDeg);

            // Hide the waypoint pin once the autorun destination is reached
            if (_worldMapWaypointPin != null && _worldMapWaypointPin.gameObject.activeSelf && !w.PlayerCtrl.HasActiveDestination)
            {
                _worldMapWaypointPin.gameObject.SetActive(false);
            }
        }

        private void Update()
        {
            UpdateWorldMapPlayerArrowLive();

            if (_mapReverseReturnMode)
            {
                // Closing the map ends reverse-return mode and drops the pin image list and open
                // dungeon group, so stale images are not animated.
                if (_mapWin == null || !_mapWin.activeSelf)
                {
                    _mapReverseReturnMode = false;
                    _mapRevDungeonGroupOpen = -1;
                    _mapRevPinImgs.Clear();
                }
                else if (_mapRevPinImgs.Count > 0)
                {
                    // Uses unscaled time so the pins keep blinking when timeScale is 0. The pin
                    // sprite alternates every 0.42 seconds.
                    _mapRevPinAnimTimer += Time.unscaledDeltaTime;
                    if (_mapRevPinAnimTimer >= 0.42f)
                    {
                        _mapRevPinAnimTimer = 0f;
                        _mapRevPinAnimFrame = !_mapRevPinAnimFrame;
                        Sprite pinFrame = RensarenWorldHudUI.AuthUiSp(_mapRevPinAnimFrame ? "xy_returnicon_1" : "xy_returnicon_0");
                        // If the sprite lookup returns null, the pins keep their current frame.
                        if (pinFrame != null)
                        {
                            for (int pi = 0; pi < _mapRevPinImgs.Count; pi++)
                            {
                                Image pimg = _mapRevPinImgs[pi];
                                if (pimg != null)
                                    pimg.sprite = pinFrame;
                            }
                        }
                    }
                }
            }

            // An empty _optRebindKeyId means no capture is pending; IsRebindingKey is kept in step
            // for other code to read.
            if (string.IsNullOrEmpty(_optRebindKeyId))
            {
                IsRebindingKey = false;
                return;
            }
            // Closing the options window cancels a pending rebind.
            if (_optWin == null || !_optWin.activeSelf)
            {
                _optRebindKeyId = "";
                IsRebindingKey = false;
                return;
            }
            IsRebindingKey = true;

            Keyboard kbd = Keyboard.current;
            if (kbd == null) return;

            // Escape cancels the capture without binding anything and refreshes the window.
            if (kbd.escapeKey.wasPressedThisFrame)
            {
                _optRebindKeyId = "";
                IsRebindingKey = false;
                RefreshOptionWindow();
                return;
            }

            // The first pressed key in allKeys order wins.
            foreach (var key in kbd.allKeys)
            {
                if (key != null && key.wasPressedThisFrame)
                {
                    Key k = key.keyCode;
                    // Escape, Enter and the modifier keys are skipped and can never be bound;
                    // capture keeps waiting for another key.
                    if (k == Key.None || k == Key.Escape || k == Key.Enter || k == Key.NumpadEnter ||
                        k == Key.LeftShift || k == Key.RightShift || k == Key.LeftCtrl || k == Key.RightCtrl ||
                        k == Key.LeftAlt || k == Key.RightAlt || k == Key.LeftMeta || k == Key.RightMeta)
                    {
                        continue;
                    }

                    string targetId = _optRebindKeyId;
                    // Capture is cleared before SetKey so that later frames stop listening, even
                    // if the rest of this branch fails.
                    _optRebindKeyId = "";
                    IsRebindingKey = false;

                    RensarenKeybindStore.SetKey(targetId, k);
                    RensarenAudioManager.Instance?.PlayUiClick();
                    _hud?.ShowToast($"Đã gán phím [{RensarenKeybindStore.FormatKeyLabel(k)}] thành công!", true);
                    RefreshOptionWindow();
                    return;
                }
            }
        }
    }
}

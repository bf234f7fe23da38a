/*
 * Handles the player's save, teleport, level-up and city-spawn work for the world manager. It
 * writes the player's position into the character data and saves when the app pauses, loses focus,
 * quits or the object is destroyed. It moves the player beside the nearest ordinary monster
 * outside the current city's safe zone and plays level-up effects and milestone notices. It spawns
 * a city's gate and NPCs either at once (SpawnCityNpcsAndGate) or in time-sliced frames
 * (SpawnCityNpcsAndGateAsync), which places the gate and nearby NPCs and queues NPCs farther than
 * 1200 units from the focus point in _deferredDistantNpcs. FinishDeferredCityEntitiesAsync then
 * spawns that queue and the packs in _deferredUniqueBosses, so it only has work after the async
 * spawner and the pack code have filled them. Both paths register every gate and NPC interactable
 * in ActiveNpcs.
 */
using System.Collections;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// The four lifecycle hooks share one guard: they save only when character data and a
        /// player object both exist. They copy the player's scene position into the character data
        /// before the immediate save, so the stored position matches the scene.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (paused && Stats?.CharData != null && _playerGo != null)
            {
                SyncCharWorldPos();
                RensarenSaveProfileStore.SaveImmediate();
            }
        }

        /// <summary>
        /// Losing focus triggers the same sync-and-save as pausing; regaining focus does nothing.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus)
        {
            if (!hasFocus && Stats?.CharData != null && _playerGo != null)
            {
                SyncCharWorldPos();
                RensarenSaveProfileStore.SaveImmediate();
            }
        }

        /// <summary>
        /// Quitting saves unconditionally apart from the character and player checks, with no pause
        /// or focus state involved.
        /// </summary>
        private void OnApplicationQuit()
        {
            if (Stats?.CharData != null && _playerGo != null)
            {
                SyncCharWorldPos();
                RensarenSaveProfileStore.SaveImmediate();
            }
        }

        private void OnDestroy()
        {
            if (Stats?.CharData != null && _playerGo != null)
            {
                SyncCharWorldPos();
                RensarenSaveProfileStore.SaveImmediate();
            }

            // The websocket is closed even when no character is loaded, because this check does
            // not depend on the save guard above.
            if (RensarenOnlineClient.Instance != null)
            {
                RensarenOnlineClient.Instance.DisconnectWebSocket();
            }
        }

        /// <summary>Dịch chuyển người chơi tới bãi quái thường gần nhất ngoài vùng an toàn.</summary>
        public bool TeleportToNearestMobCluster(bool selectNearest = true, bool showToast = true)
        {
            // Returns false with no player object, and also when neither spawned mobs nor stream
            // packs yield a target; it returns true only after the player has been moved.
            if (_playerGo == null)
            {
                return false;
            }

            var playerPos = _playerGo.transform.position;
            RensarenMonsterAI best = null;
            var bestDist = float.MaxValue;

            // First pass: among already spawned mobs, skip null, dead, inactive, unique-boss and
            // safe-zone ones and keep the one with the smallest straight-line distance to the
            // player.
            for (var i = 0; i < ActiveMobs.Count; i++)
            {
                var m = ActiveMobs[i];
                if (m == null || m.IsDead || !m.gameObject.activeInHierarchy)
                {
                    continue;
                }

                if (m.IsUniqueBoss)
                {
                    continue;
                }

                if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, m.transform.position))
                {
                    continue;
                }

                var d = Vector3.Distance(playerPos, m.transform.position);
                if (d < bestDist)
                {
                    bestDist = d;
                    best = m;
                }
            }

            if (best == null && _mobStreamPacks.Count > 0)
            {
                // Chưa có mob nào đã spawn: chọn theo khoảng cách tới TÂM bãi (kể cả bãi chưa instantiate).
                RensarenWorldManager.RensarenMobStreamPack bestPack = null;
                var bestPackDist = float.MaxValue;
                for (var p = 0; p < _mobStreamPacks.Count; p++)
                {
                    var pack = _mobStreamPacks[p];
                    if (pack == null || pack.spawn == null)
                    {
                        continue;
                    }

                    // Packs whose spawn grade is 3 are never chosen here.
                    if (pack.spawn.grade == 3)
                    {
                        continue;
                    }

                    if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, pack.centerPos))
                    {
                        continue;
                    }

                    var pd = Vector3.Distance(playerPos, pack.centerPos);
                    if (pd < bestPackDist)
                    {
                        bestPackDist = pd;
                        bestPack = pack;
                    }
                }

                if (bestPack != null)
                {
                    // Streaming is forced around the pack centre before the pack is instantiated
                    // and activated. Its first instance becomes the target; if the pack has no
                    // instances, best stays null and the method returns false.
                    UpdateRegionStreaming(CurrentCity, bestPack.centerPos, true);
                    EnsurePackInstantiated(bestPack);
                    SetPackActive(bestPack, true);
                    if (bestPack.instances.Count > 0)
                    {
                        best = bestPack.instances[0];
                    }
                }
            }

            if (best == null)
            {
                return false;
            }

            var mobPos = best.transform.position;
            // The direction runs from the city's starter spawn to the mob, flattened to the ground
            // plane. Without a city, or when the mob is under 0.1 units from the spawn (squared
            // length below 0.01), it falls back to -Z.
            var outward = CurrentCity != null
                ? (mobPos - RensarenWorldDatabase.GetCityStarterSpawn(CurrentCity))
                : new Vector3(0f, 0f, -1f);
            outward.y = 0f;
            if (outward.sqrMagnitude < 0.01f)
            {
                outward = new Vector3(0f, 0f, -1f);
            }

            // Điểm thả = mob + 26 m NGOÀI (dọc tia thành → mob); nếu rơi vào vùng an toàn thì lấy phía ngược lại.
            var dropPos = mobPos - outward.normalized * 26f;
            // Example: spawn at the origin and mob at (100,0,0) give outward (1,0,0). The first
            // try is (74,0,0), between spawn and mob; if that lies in the safe zone, (126,0,0)
            // beyond the mob is used instead.
            if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, dropPos))
            {
                dropPos = mobPos + outward.normalized * 26f;
            }

            // Ép xây terrain/entities NGAY theo pos đích trước khi đặt player — nếu không, NavMagnet
            // có thể snap player sang vùng terrain cũ (city spawn) nếu vùng field chưa được xây xong.
            UpdateRegionStreaming(CurrentCity, dropPos, true);
            // The ground search, with a 220 radius, runs only after the region around the drop
            // point has been streamed in, so it samples the new area. Movement is cancelled before
            // the transform is written.
            dropPos = FindSafeFlatGroundNear(dropPos, 220f);
            PlayerCtrl?.CancelMovement();
            _playerGo.transform.position = dropPos;
            // Pack streaming is refreshed at the new position so nearby packs are activated
            // immediately rather than on a later update.
            UpdateMonsterPackStreaming(dropPos, true);
            PlayerCtrl?.FaceTowards(mobPos);
            if (WorldCam != null)
            {
                // The camera yaw is set from the player's new facing and snapped, so the view does
                // not interpolate from the old location.
                WorldCam.YawDeg = _playerGo.transform.eulerAngles.y + 180f;
                WorldCam.SnapNow();
            }

            if (selectNearest)
            {
                PlayerCtrl?.SelectMonster(best);
            }

            // Cập nhật trạng thái vùng, nhãn và nhạc bãi theo vị trí mới.
            _inFieldZone = CurrentCity == null || !RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, dropPos);
            _currentSubZoneName = RensarenWorldDatabase.Instance.GetZoneNameAtWorldPos(CurrentCity, dropPos);
            if (_inFieldZone && CurrentCity != null)
            {
                RensarenAudioManager.Instance?.PlayBgm(CurrentCity.fieldBgm, 0.7f);
            }

            Hud?.RefreshZoneHeader();
            SyncCharWorldPos();
            // This uses the regular Save rather than SaveImmediate, after the position has been
            // synced.
            RensarenSaveProfileStore.Save();
            if (showToast)
            {
                Hud?.ShowToast($"Đã dịch chuyển ra bãi quái: {best.Def.name} [Cấp {best.Def.level}] ({_currentSubZoneName})", true);
            }

            return true;
        }

        private void HandleLeveledUp(int newLv)
        {
            if (_playerGo != null)
            {
                RensarenVfxPlayer.SpawnLevelUpPillar(_playerGo.transform, 1f);
                RensarenVfxPlayer.SpawnFloatingDamage(
                    _playerGo.transform.position + Vector3.up * 22f,
                    $"THĂNG CẤP {newLv}!",
                    new Color(1f, 0.92f, 0.36f),
                    isCrit: true);
            }

            // Shake, level-up sound and character voice play even when the player object is
            // missing; only the pillar and floating text need it.
            WorldCam?.TriggerShake(0.24f, 0.16f);
            RensarenAudioManager.Instance?.PlayLevelUp();
            var lvCh = Stats?.CharData;
            if (lvCh != null)
            {
                RensarenAudioManager.Instance?.PlayCharVoice(lvCh.charRefId, lvCh.race, lvCh.gender, "shout1", false, 0.78f);
            }

            var banner = $"★ CHÚC MỪNG! Bạn đã thăng lên Cấp {newLv}! (+1 Sức mạnh, +1 Trí tuệ, +3 Điểm tiềm năng) ★";
            Hud?.ShowNoticeBanner(banner, "levelup");
            Hud?.AppendSystemLog(
                $"Bạn đã lên Cấp {newLv}! Hồi đầy 100% Sinh lực & Nội lực (+1 Sức mạnh, +1 Trí tuệ, +3 Điểm tiềm năng).",
                "#ffe678");

            // The milestone branches are exclusive, so a level triggers at most one of the job,
            // title or equipment-tier notices.
            if (newLv == 20)
            {
                Hud?.ShowNoticeBanner("Đạt Cấp 20! Mở khóa hệ thống Nghề Nghiệp (Thương Nhân • Bảo Tiêu • Đạo Tặc) tại các Thành lớn!", "job");
            }
            else if (newLv == 95 || newLv == 100 || newLv == 105 || newLv == 110)
            {
                // Without Stats, the title falls back to an empty string and the defense bonus to
                // 10 percent.
                var hwanTitle = Stats != null ? Stats.HwanTitleVi : "";
                var berserkDefPct = Stats != null ? Stats.BerserkDefBonusPct : 10;
                // Only level 95 announces the new state; levels 100, 105 and 110 announce just the
                // defense bonus with the new title.
                var hwanOpenNewState = newLv == 95;
                var state = hwanOpenNewState
                    ? $" — Mở khóa Cuồng Nộ Xanh (+100% ST, +{berserkDefPct}% Thủ, Liên Nộ Tổ Đội +120% ST)!"
                    : $" (+{berserkDefPct}% Thủ khi Cuồng Nộ)!";
                Hud?.ShowNoticeBanner($"Danh hiệu Cuồng Nộ mới: [{hwanTitle}] (Cấp {newLv}){state}", "milestone");
            }
            else if (newLv == 8 || newLv == 16 || newLv == 24 || newLv == 32 || newLv == 42 || newLv == 52 || newLv == 64 || newLv == 76 || newLv == 90 || newLv == 101)
            {
                // The enclosing condition admits only the ten listed levels, so the default arm is
                // reached only by level 101, which maps to tier 11.
                var newTier = newLv switch
                {
                    8 => 2,
                    16 => 3,
                    24 => 4,
                    32 => 5,
                    42 => 6,
                    52 => 7,
                    64 => 8,
                    76 => 9,
                    90 => 10,
                    _ => 11
                };
                Hud?.AppendSystemLog($"Mở khóa trang bị Bậc {newTier} (Cấp {newLv}) tại các NPC Vũ khí / Giáp trụ / Trang sức.", "#98e6ff");
            }

            // After any level change the mini info and open windows are refreshed before NPC
            // badges are recomputed.
            Hud?.RefreshPlayerMiniInfo();
            Hud?.Windows?.RefreshOpenWindows();
            // Cấp đổi → NPC có thể giao/mở mission → cập nhật dấu "!" trên đầu mọi Hunter.
            RefreshAllNpcQuestBadges();
        }

        /// <summary>
        /// Synchronous variant: places the gate and every NPC in one call. It returns without
        /// spawning anything when the catalog is missing.
        /// </summary>
        private void SpawnCityNpcsAndGate(RensarenCityDef city)
        {
            var catalog = RensarenDatabase.Instance.Catalog;
            if (catalog == null)
            {
                return;
            }

            // Nameplates prefer WorldNameplateLayer, then the world HUD canvas transform; when
            // both are absent, null is passed to the interactables.
            var hpCanvas = WorldNameplateLayer != null
                ? WorldNameplateLayer
                : (WorldHudCanvas != null ? WorldHudCanvas.transform : null);

            // 1. Gate Beacon / Platform
            var gatePos = RensarenWorldDatabase.GetGateInteractPosition(city);
            // The gate's surface hint uses the Y from the city's gateInteractPos when that array
            // has at least three entries, otherwise the Y returned by GetGateInteractPosition.
            // SampleLowSurfaceY then sets the final height.
            var gateSurfaceY = city.gateInteractPos != null && city.gateInteractPos.Length >= 3
                ? city.gateInteractPos[1]
                : gatePos.y;
            gatePos.y = SampleLowSurfaceY(gatePos, gateSurfaceY);
            GameObject gateGo = null;
            if (!string.IsNullOrEmpty(city.gateBsr))
            {
                var prefab = catalog.GetModelPrefab(city.gateBsr);
                if (prefab != null)
                {
                    gateGo = Instantiate(prefab, _worldEntitiesRoot.transform);
                    gateGo.transform.position = gatePos;
                }
            }

            // With no gate model code or no matching prefab, an empty object stands in, so the
            // gate interaction exists either way.
            if (gateGo == null)
            {
                gateGo = new GameObject("GateBeacon_" + city.gateCode);
                gateGo.transform.SetParent(_worldEntitiesRoot.transform, false);
                gateGo.transform.position = gatePos;
            }

            // The name is overwritten whichever way the object was created.
            gateGo.name = $"Gate_{city.gateCode}";
            var gateInteract = gateGo.AddComponent<RensarenNpcInteractable>();
            gateInteract.InitGate(city, hpCanvas);
            ActiveNpcs.Add(gateInteract);

            // 2. Static NPCs
            var npcs = RensarenWorldDatabase.Instance.GetCityNpcs(city.id);
            foreach (var n in npcs)
            {
                var prefab = catalog.GetModelPrefab(n.bsr);
                // NPCs without a prefab or with fewer than three coordinates are skipped silently.
                if (prefab == null || n.pos == null || n.pos.Length < 3)
                {
                    continue;
                }

                var npcPos = new Vector3(n.pos[0], n.pos[1], n.pos[2]);
                // Ferry NPCs are those with role ferry or flyship, or a code containing WATERMAN
                // in any case. They snap to dock-or-ground height, while others use the NPC floor
                // sample.
                var isFerryNpc = n.role == "ferry" || n.role == "flyship"
                    || (n.code != null && n.code.IndexOf("WATERMAN", System.StringComparison.OrdinalIgnoreCase) >= 0);
                npcPos.y = isFerryNpc ? SampleDockOrGroundY(npcPos, npcPos.y) : SampleNpcFloorY(npcPos, npcPos.y);
                var npcGo = Instantiate(prefab, _worldEntitiesRoot.transform);
                npcGo.name = $"NPC_{n.code}";
                npcGo.transform.position = npcPos;

                // Hướng NPC: theo yaw dữ liệu, theo hậu tố lính gác, hoặc nhìn về điểm spawn của thành.
                Vector3 lookDir;
                var codeU = (n.code ?? "").ToUpperInvariant();
                // An explicit yaw beyond ±0.5 degrees wins; for example, yaw 90 gives sin 1, cos
                // 0, so the NPC looks along +X. The code is uppercased, so the soldier suffix
                // checks ignore case and are tried in order.
                if (Mathf.Abs(n.yawDeg) > 0.5f)
                {
                    var yawRad = n.yawDeg * Mathf.Deg2Rad;
                    lookDir = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
                }
                else if (codeU.Contains("_SOLDIER_EA"))
                {
                    lookDir = Vector3.left;   // đứng Đông, nhìn Tây vào quảng trường
                }
                else if (codeU.Contains("_SOLDIER_WE"))
                {
                    lookDir = Vector3.right;  // đứng Tây, nhìn Đông
                }
                else if (codeU.Contains("_SOLDIER_EM"))
                {
                    lookDir = Vector3.back;   // nhìn Nam
                }
                else if (codeU.Contains("_SOLDIER_SO"))
                {
                    lookDir = Vector3.forward; // nhìn Bắc
                }
                else
                {
                    lookDir = RensarenWorldDatabase.GetCityStarterSpawn(city) - npcPos;
                    lookDir.y = 0f;
                    // The 1200 here is a squared length: the NPC faces the starter spawn only when
                    // that spawn is more than about 34.6 units away, and otherwise faces -Z.
                    lookDir = lookDir.sqrMagnitude > 1200f ? lookDir.normalized : Vector3.back;
                }

                npcGo.transform.rotation = RensarenPlayerController.LookRotationVisual(lookDir);

                var inter = npcGo.AddComponent<RensarenNpcInteractable>();
                inter.InitNpc(n, hpCanvas);
                ActiveNpcs.Add(inter);
            }
        }

        /// <summary>
        /// NPC cách quảng trường >1200 m không cần trên frame đầu enter thành — spawn ở coroutine nền.
        /// </summary>
        private IEnumerator SpawnCityNpcsAndGateAsync(RensarenCityDef city, Vector3 focusPos)
        {
            // Ends immediately, spawning nothing, when the catalog or entity root is missing.
            var catalog = RensarenDatabase.Instance?.Catalog;
            if (catalog == null || _worldEntitiesRoot == null)
            {
                yield break;
            }

            var hpCanvas = WorldNameplateLayer != null
                ? WorldNameplateLayer
                : (WorldHudCanvas != null ? WorldHudCanvas.transform : null);

            // 1. Gate — luôn ngay frame đầu.
            var gatePos = RensarenWorldDatabase.GetGateInteractPosition(city);
            var gateSurfaceY = city.gateInteractPos != null && city.gateInteractPos.Length >= 3
                ? city.gateInteractPos[1]
                : gatePos.y;
            // The gate is placed before the first yield, using the same height and fallback rules
            // as the synchronous variant.
            gatePos.y = SampleLowSurfaceY(gatePos, gateSurfaceY);
            GameObject gateGo = null;
            if (!string.IsNullOrEmpty(city.gateBsr))
            {
                var prefab = catalog.GetModelPrefab(city.gateBsr);
                if (prefab != null)
                {
                    gateGo = Instantiate(prefab, _worldEntitiesRoot.transform);
                    gateGo.transform.position = gatePos;
                }
            }

            if (gateGo == null)
            {
                gateGo = new GameObject("GateBeacon_" + city.gateCode);
                gateGo.transform.SetParent(_worldEntitiesRoot.transform, false);
                gateGo.transform.position = gatePos;
            }

            gateGo.name = $"Gate_{city.gateCode}";
            var gateInteract = gateGo.AddComponent<RensarenNpcInteractable>();
            gateInteract.InitGate(city, hpCanvas);
            ActiveNpcs.Add(gateInteract);

            var npcs = RensarenWorldDatabase.Instance.GetCityNpcs(city.id);
            var npcSw = System.Diagnostics.Stopwatch.StartNew();
            for (var i = 0; i < npcs.Count; i++)
            {
                var n = npcs[i];
                // HasModelPrefab filters here, so missing models are neither spawned nor queued
                // for later.
                if (n == null || n.pos == null || n.pos.Length < 3 || !catalog.HasModelPrefab(n.bsr))
                {
                    continue;
                }

                var dx = n.pos[0] - focusPos.x;
                var dz = n.pos[2] - focusPos.z;
                // The distance is measured on the XZ plane only and compared squared against
                // 1,440,000. Example: dx 1000 and dz 800 give 1,640,000, so that NPC is queued
                // instead of spawned now.
                if (dx * dx + dz * dz > 1200f * 1200f)
                {
                    _deferredDistantNpcs.Add(n);
                    continue;
                }

                SpawnSingleCityNpc(city, n, catalog, hpCanvas);
                // The 48 ms check runs after each spawn, so a frame can run past the budget by one
                // NPC's cost before the coroutine yields.
                if (npcSw.ElapsedMilliseconds >= 48)
                {
                    yield return null;
                    npcSw.Restart();
                }
            }

            // The extra city-1 effect spawns only if the loop completes, after all nearby NPCs.
            if (city.id == 1)
            {
                SpawnJanganDragonFountainVfx();
            }
        }

        private void SpawnSingleCityNpc(
            RensarenCityDef city,
            RensarenNpcSpawnDef n,
            RensarenAssetCatalog catalog,
            Transform hpCanvas)
        {
            // Any missing argument, missing entity root or short position array makes this return
            // without spawning or registering anything. Placement and facing repeat the
            // synchronous loop's rules, so change both together.
            if (city == null || n == null || catalog == null || _worldEntitiesRoot == null
                || n.pos == null || n.pos.Length < 3)
            {
                return;
            }

            var prefab = catalog.GetModelPrefab(n.bsr);
            if (prefab == null)
            {
                return;
            }

            var npcPos = new Vector3(n.pos[0], n.pos[1], n.pos[2]);
            var isFerryNpc = n.role == "ferry" || n.role == "flyship"
                || (n.code != null && n.code.IndexOf("WATERMAN", System.StringComparison.OrdinalIgnoreCase) >= 0);
            npcPos.y = isFerryNpc ? SampleDockOrGroundY(npcPos, npcPos.y) : SampleNpcFloorY(npcPos, npcPos.y);
            var npcGo = Instantiate(prefab, _worldEntitiesRoot.transform);
            npcGo.name = $"NPC_{n.code}";
            npcGo.transform.position = npcPos;

            Vector3 lookDir;
            var codeU = (n.code ?? "").ToUpperInvariant();
            if (Mathf.Abs(n.yawDeg) > 0.5f)
            {
                var yawRad = n.yawDeg * Mathf.Deg2Rad;
                lookDir = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
            }
            else if (codeU.Contains("_SOLDIER_EA"))
            {
                lookDir = Vector3.left;
            }
            else if (codeU.Contains("_SOLDIER_WE"))
            {
                lookDir = Vector3.right;
            }
            else if (codeU.Contains("_SOLDIER_EM"))
            {
                lookDir = Vector3.back;
            }
            else if (codeU.Contains("_SOLDIER_SO"))
            {
                lookDir = Vector3.forward;
            }
            else
            {
                lookDir = RensarenWorldDatabase.GetCityStarterSpawn(city) - npcPos;
                lookDir.y = 0f;
                lookDir = lookDir.sqrMagnitude > 1200f ? lookDir.normalized : Vector3.back;
            }

            npcGo.transform.rotation = RensarenPlayerController.LookRotationVisual(lookDir);

            var inter = npcGo.AddComponent<RensarenNpcInteractable>();
            inter.InitNpc(n, hpCanvas);
            ActiveNpcs.Add(inter);
        }

        private IEnumerator FinishDeferredCityEntitiesAsync(RensarenCityDef city)
        {
            // Waits one frame before starting the deferred work.
            yield return null;
            // The catalog may be null here; SpawnSingleCityNpc then returns early, so each queued
            // NPC is skipped.
            var catalog = RensarenDatabase.Instance?.Catalog;
            var hpCanvas = WorldNameplateLayer != null
                ? WorldNameplateLayer
                : (WorldHudCanvas != null ? WorldHudCanvas.transform : null);

            var npcSw = System.Diagnostics.Stopwatch.StartNew();
            for (var i = 0; i < _deferredDistantNpcs.Count; i++)
            {
                // The city and root are checked on each iteration. An early exit leaves both lists
                // and _deferredEntityCo unchanged.
                if (CurrentCity != city || _worldEntitiesRoot == null)
                {
                    yield break;
                }

                SpawnSingleCityNpc(city, _deferredDistantNpcs[i], catalog, hpCanvas);
                // A tighter 8 ms budget is used than the 48 ms of the initial pass.
                if (npcSw.ElapsedMilliseconds >= 8)
                {
                    yield return null;
                    npcSw.Restart();
                }
            }

            _deferredDistantNpcs.Clear();

            var announcedRegionUnique = false;
            // Unique-boss packs are processed one per frame. The loop yields on every entry,
            // including null or already instantiated ones.
            for (var i = 0; i < _deferredUniqueBosses.Count; i++)
            {
                if (CurrentCity != city || _worldEntitiesRoot == null)
                {
                    yield break;
                }

                var pack = _deferredUniqueBosses[i];
                if (pack != null && !pack.instantiated)
                {
                    EnsurePackInstantiated(pack);
                    SetPackActive(pack, true);
                    // Chỉ 1 banner "đã nổi lên" mỗi lần vào thành, không spam.
                    if (!announcedRegionUnique && pack.mobDef != null)
                    {
                        // The flag ensures only the first newly instantiated pack with a
                        // definition raises a banner.
                        announcedRegionUnique = true;
                        Hud?.ShowNoticeBanner(FormatUniqueAppearNotice(pack.mobDef), "unique");
                    }
                }

                yield return null;
            }

            // Both queues are emptied and the handle cleared only after both loops finish for the
            // same city.
            _deferredUniqueBosses.Clear();
            _deferredEntityCo = null;
        }
    }
}

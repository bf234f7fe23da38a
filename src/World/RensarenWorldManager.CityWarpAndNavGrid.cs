/*
 * Moves the player into a city and supplies a baked navigation grid for that city's map cluster.
 * The warp coroutine clears the previous city's entities and starts preloading nearby asset
 * bundles. It then activates the map cluster, loads the nav grid, and places the player, companion
 * and camera. Next it spawns NPCs, the gate and monsters, and finally binds the HUD, trade, remote
 * players and online presence. The nav grid parses a binary asset into per-cell flags and heights,
 * caches each successful load by cluster name, and answers height, water and walkability queries.
 * Its A* search reuses scratch buffers through a generation counter and smooths the resulting path
 * with grid line-of-sight checks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Data;
using RENSAREN.Core;
using RENSAREN.Outer;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Holds the state of one repeating effect: whether it targets HP, the amount applied per
        /// tick, the ticks remaining, and the next tick time with its interval.
        /// </summary>
        private struct ActivePotionHoT
        {
            public bool isHp;
            public float perTick;
            public int ticksLeft;
            public float nextTickAt;
            public float interval;
        }

        /// <summary>
        /// onStatus receives a message and a progress fraction that rises from 0.02 to 0.98.
        /// _isTeleporting stays true for the whole coroutine and is cleared only at its final
        /// steps. autoWarpToField only has an effect when no customPos and no focus mob are given.
        /// </summary>
        private IEnumerator WarpToCityAsync(int cityId, System.Action<string, float> onStatus, Vector3? customPos = null, float yawDeg = 0f, bool autoWarpToField = false, RensarenCharacterAssembler existingAsm = null, int focusMobId = 0, string arrivalToast = null)
        {
            _isTeleporting = true;
            CancelReturnCast(null);
            RensarenEfpRuntime.ClearHarmonySanctuaryField(false);
            var flowMgr = RensarenGameFlowManager.Instance;
            var db = RensarenWorldDatabase.Instance;
            // An unknown city id falls back to the first entry of Cities, so that list must not be
            // empty.
            var city = db.GetCity(cityId) ?? db.Cities[0];

            CurrentCity = city;
            if (Stats?.CharData != null) Stats.CharData.cityId = city.id;

            onStatus?.Invoke($"Đang chuẩn bị dịch chuyển tới {city.name}...", 0.05f);

            // Stops the background spawner of the previous warp, so it cannot keep working on the
            // deferred lists that are cleared next.
            if (_deferredEntityCo != null)
            {
                StopCoroutine(_deferredEntityCo);
                _deferredEntityCo = null;
            }

            _deferredDistantNpcs.Clear();
            _deferredUniqueBosses.Clear();
            _pendingOuterVisualRegions.Clear();
            _pendingSolidColliderRegions.Clear();

            // Destroying the root removes every entity spawned under it for the old city. The
            // tracking lists below are cleared because their entries referred to those objects.
            if (_worldEntitiesRoot != null)
            {
                Destroy(_worldEntitiesRoot);
                _worldEntitiesRoot = null;
            }

            ActiveNpcs.Clear();
            ActiveMobs.Clear();
            ActiveLootDrops.Clear();
            _mobStreamPacks.Clear();
            // Resets the last streaming position to a point far from any real spawn.
            _lastStreamPos = new Vector3(1000000000f, 0f, 1000000000f);

            // Waits one frame so the Destroy calls above, which Unity applies at the end of the
            // frame, have taken effect.
            yield return null;

            Vector3 preSpawn = customPos ?? RensarenWorldDatabase.GetCityStarterSpawn(city);

            Coroutine preloadCo = null;
            RensarenAssetCatalog precatWarp = RensarenDatabase.Instance?.Catalog;
            if (precatWarp != null)
            {
                // Bundle names are trimmed and lowercased before going into a case-insensitive
                // set, so duplicates across NPCs and mobs load once; blank names are skipped.
                var preBsrSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                void AddPw(string b)
                {
                    if (string.IsNullOrWhiteSpace(b)) return;
                    preBsrSet.Add(b.Trim().ToLowerInvariant());
                }
                AddPw(city.gateBsr);
                var ncPw = db.GetCityNpcs(city.id);
                for (int i = 0; i < ncPw.Count; i++)
                {
                    var nw = ncPw[i];
                    if (nw == null || nw.pos == null || nw.pos.Length < 3) continue;
                    float ax = nw.pos[0] - preSpawn.x;
                    float az = nw.pos[2] - preSpawn.z;
                    // The distance is compared squared on the XZ plane, so no square root is
                    // needed. An NPC 1300 units away gives 1690000, which is more than 1562500 and
                    // is skipped.
                    if (ax * ax + az * az > 1250f * 1250f) continue;
                    AddPw(nw.bsr);
                }
                var mwPw = db.GetCityMobSpawns(city.id);
                for (int i = 0; i < mwPw.Count; i++)
                {
                    var sw = mwPw[i];
                    if (sw == null || sw.pos == null || sw.pos.Length < 3) continue;
                    float ax = sw.pos[0] - preSpawn.x;
                    float az = sw.pos[2] - preSpawn.z;
                    // Mob spawns use a wider radius than NPCs and also queue the rider bundle when
                    // the mob definition has one.
                    const float warpPreloadSpawnRadius = 1500f;
                    if (ax * ax + az * az > warpPreloadSpawnRadius * warpPreloadSpawnRadius) continue;
                    var mdw = db.GetMob(sw.mobId);
                    if (mdw == null) continue;
                    AddPw(mdw.bsr);
                    AddPw(mdw.riderBsr);
                }

                if (preBsrSet.Count > 0)
                {
                    var preBsr = new string[preBsrSet.Count];
                    preBsrSet.CopyTo(preBsr);
                    // The preload runs alongside map activation; it is awaited later, before any
                    // NPC or mob is spawned.
                    preloadCo = StartCoroutine(precatWarp.PreloadBundlesAsync(preBsr));
                }
            }

            // Never set to true in this method, so the region indexing and streaming calls guarded
            // by it always run.
            bool preWarpCulled = false;

            if (flowMgr != null)
            {
                // Map progress p in 0..1 is mapped onto 0.02..0.82, so p = 0.5 reports 0.42. The
                // root callback indexes the regions as soon as the cluster root exists.
                yield return flowMgr.ActivateMapClusterAsync(city.cluster,
                    RensarenFlowState.InWorld,
                    (msg, p) => onStatus?.Invoke($"Đang hoàn tất bản đồ {city.name}...", 0.02f + p * 0.80f),
                    root =>
                    {
                        if (!preWarpCulled)
                            IndexActiveMapRegions(root, city);
                    });
            }

            onStatus?.Invoke($"Đang hoàn tất bản đồ {city.name}...", 0.82f);
            // Indexes again from ActiveMapRoot after activation. Without a flow manager it passes
            // null.
            if (!preWarpCulled)
                IndexActiveMapRegions(flowMgr != null ? flowMgr.ActiveMapRoot : null, city);

            // Returns null when the cluster has no usable nav asset, so ActiveNavGrid can be null
            // after a warp.
            ActiveNavGrid = RensarenWorldNavGrid.LoadForCluster(city.cluster);

            _worldEntitiesRoot = new GameObject($"WorldEntities_{city.code}");
            Vector3 playerWorld = preSpawn;

            if (!preWarpCulled)
                UpdateRegionStreaming(city, playerWorld, true, true);

            yield return null;

            // A saved position keeps its XZ and only takes the sampled height when it is a number
            // within ±50000, then it is rescued if it sits inside a wall. The default spawn
            // instead searches for flat ground within 240 units.
            if (customPos.HasValue)
            {
                float savedY = SampleSavedPlayerPosY(playerWorld, playerWorld.y);
                if (!float.IsNaN(savedY) && Mathf.Abs(savedY) < 50000f)
                    playerWorld.y = savedY;
                playerWorld = RescueSavedSpawnIfTrappedInWall(playerWorld);
            }
            else
            {
                playerWorld = FindSafeFlatGroundNear(playerWorld, 240f, focusMobId <= 0, false);
            }

            if (_playerGo != null)
            {
                // A caller-supplied assembler is preferred over looking one up on the player
                // object.
                var asm = existingAsm ?? _playerGo.GetComponent<RensarenCharacterAssembler>();
                _playerGo.transform.position = playerWorld;
                _playerGo.transform.rotation = Quaternion.Euler(0, yawDeg, 0);

                if (asm != null)
                {
                    if (Stats?.CharData != null)
                    {
                        asm.ApplyCharacterFromSaved(Stats.CharData);
                    }
                }

                if (PlayerCtrl != null)
                {
                    // The controller is initialized only after the player has been moved and the
                    // saved character applied.
                    PlayerCtrl.Initialize(asm, Stats, Combat);
                    PlayerCtrl.ClearTarget();
                }

                // Get-or-add, so repeated warps reuse the same companion component.
                CompanionCtrl = _playerGo.GetComponent<RensarenCompanionController>();
                if (CompanionCtrl == null) CompanionCtrl = _playerGo.AddComponent<RensarenCompanionController>();
                CompanionCtrl.Initialize(PlayerCtrl, Stats, asm);
            }

            Camera cam = flowMgr?.CameraCtrl?.UnityCamera;
            if (cam != null && _playerGo != null)
            {
                // Places the camera 34 units up and 72 units back on -Z from the player, looking
                // at a point 13 units above the player.
                flowMgr.CameraCtrl.SetImmediateLookAt(
                    playerWorld + new Vector3(0, 34, -72), playerWorld + Vector3.up * 13f, 56f);
                WorldCam = cam.GetComponent<RensarenWorldCamera>();
                if (WorldCam == null) WorldCam = cam.gameObject.AddComponent<RensarenWorldCamera>();
                // The yaw is offset by 180 degrees relative to the player's facing.
                WorldCam.Initialize(cam, _playerGo.transform, yawDeg + 180f);
            }

            yield return null;

            onStatus?.Invoke($"Đang tải trước mô hình NPC & Quái vật {city.name}...", 0.83f);
            // Spawning waits for the bundle preload, so spawned NPCs and mobs find their bundles
            // already loaded.
            if (preloadCo != null)
            {
                yield return preloadCo;
            }

            onStatus?.Invoke($"Đang khởi tạo NPC & Cổng Dịch Chuyển {city.name}...", 0.86f);
            yield return SpawnCityNpcsAndGateAsync(city, playerWorld);

            onStatus?.Invoke($"Đang khởi tạo quái vật & khu vực {city.name}...", 0.90f);
            yield return SpawnCityMonstersAsync(city, playerWorld);
            // Runs a first monster pack streaming pass around the new player position, passing 5.
            yield return UpdateMonsterPackStreamingAsync(playerWorld, 5);
            // Entities put off by the spawn calls finish in a background coroutine. Its handle is
            // stored so the next warp can stop it.
            if (_deferredDistantNpcs.Count > 0 || _deferredUniqueBosses.Count > 0)
                _deferredEntityCo = StartCoroutine(FinishDeferredCityEntitiesAsync(city));

            onStatus?.Invoke($"Hoàn tất tiến vào {city.name}!", 0.98f);

            // Auto-warping to a mob cluster only happens for a default city entry with no saved
            // position and no focus mob.
            bool autoWarpToRespawnZone = autoWarpToField && focusMobId <= 0 && customPos == null;
            // Being outside the safe zone marks the player as in the field, which selects the
            // field BGM and is passed to the weather system.
            _inFieldZone = !RensarenWorldDatabase.IsInsideSafeZone(city, playerWorld);
            _currentSubZoneName = db.GetZoneNameAtWorldPos(city, playerWorld);

            RensarenWeatherSystem.EnsureInstance().OnEnterCityOrZone(city.id, _inFieldZone);
            RensarenAudioManager.Instance?.PlayBgm(_inFieldZone ? city.fieldBgm : city.bgm, 0.72f);
            RensarenAudioManager.Instance?.PlayAmbientProfile("day_wind.wav", 0.08f, "day_bird02.wav", "day_bird04.wav");

            Hud?.BindWorld(this);

            // Get-or-add of the trade system on this object, then rebinding to this manager on
            // every warp.
            if (JobTrade == null)
            {
                JobTrade = gameObject.GetComponent<RensarenJobTradeSystem>();
                if (JobTrade == null) JobTrade = gameObject.AddComponent<RensarenJobTradeSystem>();
            }
            JobTrade.Bind(this);

            if (RemotePlayers == null)
            {
                RemotePlayers = gameObject.GetComponent<RensarenRemotePlayerManager>();
                if (RemotePlayers == null) RemotePlayers = gameObject.AddComponent<RensarenRemotePlayerManager>();
            }
            RemotePlayers.Bind(this);

            // Send EnterGame broadcast to the active Online Cluster client
            if (Stats?.CharData != null && RensarenOnlineClient.Instance != null && RensarenOnlineClient.Instance.IsAuthenticated)
            {
                // Announces the new city, position and yaw only when the online client exists and
                // is authenticated.
                RensarenOnlineClient.Instance.EnterOnlineWorld(Stats.CharData, city.id, playerWorld, yawDeg);
            }

            if (Stats != null)
            {
                // Removing the handler before adding it keeps repeated warps from subscribing
                // HandleLeveledUp more than once.
                Stats.OnLeveledUp -= HandleLeveledUp;
                Stats.OnLeveledUp += HandleLeveledUp;
            }

            // The auto-warp branch hands placement to TeleportToNearestMobCluster. The focus,
            // save, toast and banner steps run only in the other branch.
            if (autoWarpToRespawnZone)
                TeleportToNearestMobCluster(true, true);
            else
            {
                ApplyPostEnterFocus(playerWorld, focusMobId);
                SyncCharWorldPos();
                RensarenSaveProfileStore.Save();
                if (!string.IsNullOrEmpty(arrivalToast))
                    Hud?.ShowToast(arrivalToast, true);
                // Arriving outside the safe zone grants 5 seconds of untouchable state.
                if (_playerGo != null && !RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, _playerGo.transform.position))
                    ActivateReviveUntouchable(5f, false);
                TriggerRegionViewBanner(null);
            }

            Hud?.RefreshBottomBarTelemetry();
            _isTeleporting = false;
            yield return null;
        }
    }

    /// <summary>
    /// The binary layout is "SRNV" at bytes 0..3, then seven int32 values at offsets 4..28, then
    /// one flag byte per cell, then one int16 terrain height per cell, then one int16 water height
    /// per cell. Cells are row-major, with index cz*Width+cx. Each region spans 1920 world units.
    /// </summary>
    public class RensarenWorldNavGrid
    {
        public string ClusterName { get; private set; } = "";
        public int OriginRx { get; private set; }
        public int OriginRy { get; private set; }
        public int MinRx { get; private set; }
        public int MaxRx { get; private set; }
        public int MinRy { get; private set; }
        public int MaxRy { get; private set; }
        public int CellsPerReg { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public float CellSize { get; private set; }
        
        /// <summary>
        /// Flag 0 is blocked and anything above 0 can be walked. Flags 2 and 3 are cheaper for
        /// pathing, and 3 is treated as a bridge.
        /// </summary>
        private byte[] _flags;
        /// <summary>
        /// Heights are whole world units; values at or below -20000 mean no data for that cell.
        /// </summary>
        private short[] _terY;
        private short[] _watY;

        /// <summary>
        /// Shared by every caller and keyed case-insensitively. Only successful loads are stored,
        /// and nothing here removes an entry.
        /// </summary>
        private static readonly Dictionary<string, RensarenWorldNavGrid> _cache
            = new Dictionary<string, RensarenWorldNavGrid>(System.StringComparer.OrdinalIgnoreCase);

        public static RensarenWorldNavGrid LoadForCluster(string clusterName)
        {
            if (string.IsNullOrEmpty(clusterName)) return null;
            if (_cache.TryGetValue(clusterName, out var cached)) return cached;

            TextAsset asset = UnityEngine.Resources.Load<TextAsset>($"RENSAREN/Data/NavGrids/{clusterName}.nav");
            // At least the 32-byte header must be present.
            if (asset == null || asset.bytes == null || asset.bytes.Length < 32) return null;

            byte[] data = asset.bytes;
            if (data[0] != (byte)'S' || data[1] != (byte)'R' || data[2] != (byte)'N' || data[3] != (byte)'V') return null;

            var grid = new RensarenWorldNavGrid
            {
                ClusterName = clusterName,
                OriginRx    = BitConverter.ToInt32(data, 4),
                OriginRy    = BitConverter.ToInt32(data, 8),
                MinRx       = BitConverter.ToInt32(data, 12),
                MaxRx       = BitConverter.ToInt32(data, 16),
                MinRy       = BitConverter.ToInt32(data, 20),
                MaxRy       = BitConverter.ToInt32(data, 24),
                CellsPerReg = BitConverter.ToInt32(data, 28)
            };

            // Example: MinRx 10, MaxRx 12 and CellsPerReg 8 give Width 3*8 = 24 and CellSize
            // 1920/8 = 240 units.
            grid.Width    = (grid.MaxRx - grid.MinRx + 1) * grid.CellsPerReg;
            grid.Height   = (grid.MaxRy - grid.MinRy + 1) * grid.CellsPerReg;
            grid.CellSize = 1920.0f / Mathf.Max(1, grid.CellsPerReg);

            int count = grid.Width * grid.Height;
            // Each cell needs 5 bytes: 1 flag byte plus two int16 heights.
            if (data.Length < 32 + count * 5) return null;

            grid._flags = new byte[count];
            grid._terY  = new short[count];
            grid._watY  = new short[count];

            // BitConverter and BlockCopy both read in the machine's byte order.
            Buffer.BlockCopy(data, 32, grid._flags, 0, count);
            Buffer.BlockCopy(data, 32 + count, grid._terY, 0, count * 2);
            Buffer.BlockCopy(data, 32 + count * 3, grid._watY, 0, count * 2);

            _cache[clusterName] = grid;
            return grid;
        }

        /// <summary>
        /// Points outside the grid return 0, the same as a blocked cell.
        /// </summary>
        public byte GetCellFlag(float wx, float wz)
        {
            if (_flags == null || !WorldToCell(wx, wz, out int cx, out int cz)) return 0;
            return _flags[cz * Width + cx];
        }

        public bool IsBridgeArea(float wx, float wz)
        {
            if (_flags == null || !WorldToCell(wx, wz, out int cx, out int cz)) return false;
            return _flags[cz * Width + cx] == 3;
        }

        /// <summary>
        /// On false, waterY is -32000.
        /// </summary>
        public bool TryGetWaterLevel(float wx, float wz, out float waterY)
        {
            waterY = -32000f;
            if (_watY == null || !WorldToCell(wx, wz, out int cx, out int cz)) return false;
            short val = _watY[cz * Width + cx];
            // A height at or below -20000 means the cell has no water.
            if (val <= -20000) return false;
            waterY = val;
            return true;
        }

        public bool TryGetBakedTerrainY(float wx, float wz, out float terrainY)
        {
            terrainY = 0f;
            if (_terY == null || !WorldToCell(wx, wz, out int cx, out int cz)) return false;
            short val = _terY[cz * Width + cx];
            if (val <= -20000) return false;
            terrainY = val;
            return true;
        }

        /// <summary>
        /// Converts world XZ to fractional region coordinates, then to cells. Example: OriginRx 10,
        /// MinRx 9, CellsPerReg 8 and wx 960 give regX 10.5 and cx = floor(1.5*8) = 12. The out
        /// values are set even when false is returned, so callers can clamp them.
        /// </summary>
        private bool WorldToCell(float wx, float wz, out int cx, out int cz)
        {
            float regX = OriginRx + (wx / 1920.0f);
            float regZ = OriginRy + (wz / 1920.0f);
            cx = Mathf.FloorToInt((regX - MinRx) * CellsPerReg);
            cz = Mathf.FloorToInt((regZ - MinRy) * CellsPerReg);
            return cx >= 0 && cx < Width && cz >= 0 && cz < Height;
        }

        /// <summary>
        /// Returns the cell centre: with the same numbers, cx 12 gives 9 + 12.5/8 = 10.5625
        /// regions, which is 1080 world units. Y is the baked height, or 0 when the value is -30000
        /// or lower.
        /// </summary>
        private Vector3 CellToWorld(int cx, int cz)
        {
            float localRx = MinRx + (cx + 0.5f) / CellsPerReg;
            float localRy = MinRy + (cz + 0.5f) / CellsPerReg;
            float wx = (localRx - OriginRx) * 1920.0f;
            float wz = (localRy - OriginRy) * 1920.0f;
            int idx = cz * Width + cx;
            float ty = _terY != null && idx >= 0 && idx < _terY.Length && _terY[idx] > -30000 ? _terY[idx] : 0f;
            return new Vector3(wx, ty, wz);
        }

        /// <summary>
        /// Positions off the grid are clamped to the nearest edge cell. If that cell's flag is 2 or
        /// more, the original XZ is kept with the cell's height. Otherwise rings up to
        /// maxCellRadius are scanned for the highest flag, and the result snaps to that cell's
        /// centre. Returns false only when every scanned cell is blocked.
        /// </summary>
        public bool TryFindNearestWalkableWorldPos(Vector3 worldPos, out Vector3 snappedPos, int maxCellRadius = 20)
        {
            snappedPos = worldPos;
            if (_flags == null) return false;

            WorldToCell(worldPos.x, worldPos.z, out int cx, out int cz);
            cx = Mathf.Clamp(cx, 0, Width - 1);
            cz = Mathf.Clamp(cz, 0, Height - 1);

            if (_flags[cz * Width + cx] >= 2) 
            {
                snappedPos = new Vector3(worldPos.x, CellToWorld(cx, cz).y, worldPos.z);
                return true;
            }

            int bestX = -1, bestZ = -1;
            int bestFlag = 0;

            for (int r = 0; r <= maxCellRadius; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dz = -r; dz <= r; dz++)
                    {
                        // Keeps only cells on the border of the square of radius r, so r = 2
                        // visits 16 cells and r = 0 visits just the centre.
                        if (r > 0 && Mathf.Abs(dx) != r && Mathf.Abs(dz) != r) continue;
                        int nx = cx + dx;
                        int nz = cz + dz;
                        if (nx < 0 || nx >= Width || nz < 0 || nz >= Height) continue;
                        byte cFlag = _flags[nz * Width + nx];
                        if (cFlag > bestFlag)
                        {
                            bestFlag = cFlag;
                            bestX = nx;
                            bestZ = nz;
                            // A flag of 2 or more ends the search; these checks also break the two
                            // outer loops.
                            if (cFlag >= 2) break;
                        }
                    }
                    if (bestFlag >= 2) break;
                }
                if (bestFlag >= 2) break;
            }

            if (bestX >= 0)
            {
                snappedPos = CellToWorld(bestX, bestZ);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts any cell with a flag above 0 and returns the first one in ring scan order, which
        /// is not always the closest by true distance. On failure the out values are the clamped
        /// input cell.
        /// </summary>
        private bool FindNearestWalkableCell(int cx, int cz, out int outX, out int outZ, int maxR = 14)
        {
            cx = Mathf.Clamp(cx, 0, Width - 1);
            cz = Mathf.Clamp(cz, 0, Height - 1);
            if (_flags[cz * Width + cx] > 0) { outX = cx; outZ = cz; return true; }

            for (int r = 1; r <= maxR; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dz = -r; dz <= r; dz++)
                    {
                        if (Mathf.Abs(dx) != r && Mathf.Abs(dz) != r) continue;
                        int nx = cx + dx, nz = cz + dz;
                        if (nx >= 0 && nx < Width && nz >= 0 && nz < Height && _flags[nz * Width + nx] > 0)
                        {
                            outX = nx; outZ = nz; return true;
                        }
                    }
                }
            }
            outX = cx; outZ = cz;
            return false;
        }

        /// <summary>
        /// Walks a Bresenham line from cell to cell and fails on leaving the grid or on any blocked
        /// cell. With clearance on, each non-bridge cell also needs all four side neighbours open.
        /// </summary>
        private bool HasWalkableLineOfSight(int x0, int z0, int x1, int z1, bool requireSafeBankClearance = false)
        {
            int dx = Mathf.Abs(x1 - x0), dz = Mathf.Abs(z1 - z0);
            int sx = x0 < x1 ? 1 : -1, sz = z0 < z1 ? 1 : -1;
            int err = dx - dz;
            int curX = x0, curZ = z0;

            while (true)
            {
                if (curX < 0 || curX >= Width || curZ < 0 || curZ >= Height) return false;
                byte f = _flags[curZ * Width + curX];
                if (f == 0) return false;
                if (requireSafeBankClearance && f != 3)
                {
                    if (curX > 0 && _flags[curZ * Width + curX - 1] == 0) return false;
                    if (curX + 1 < Width && _flags[curZ * Width + curX + 1] == 0) return false;
                    if (curZ > 0 && _flags[(curZ - 1) * Width + curX] == 0) return false;
                    if (curZ + 1 < Height && _flags[(curZ + 1) * Width + curX] == 0) return false;
                }
                if (curX == x1 && curZ == z1) return true;
                int e2 = 2 * err, prevX = curX, prevZ = curZ;
                if (e2 > -dz) { err -= dz; curX += sx; }
                if (e2 < dx) { err += dx; curZ += sz; }
                // On a diagonal step both corner cells must be open, so the line cannot slip
                // between two blocked cells.
                if (curX != prevX && curZ != prevZ) {
                    if (prevX >= 0 && prevX < Width && curZ >= 0 && curZ < Height && _flags[curZ * Width + prevX] == 0) return false;
                    if (curX >= 0 && curX < Width && prevZ >= 0 && prevZ < Height && _flags[prevZ * Width + curX] == 0) return false;
                }
            }
        }

        /// <summary>
        /// Clears outWaypoints and snaps start and goal to walkable cells within 16 and 18 rings.
        /// The waypoints exclude the start point. If the goal cannot be reached, the path leads to
        /// the explored cell nearest the goal.
        /// </summary>
        public bool FindPath(Vector3 startWorld, Vector3 goalWorld, List<Vector3> outWaypoints)
        {
            outWaypoints.Clear();
            if (_flags == null) return false;

            WorldToCell(startWorld.x, startWorld.z, out int x0, out int z0);
            WorldToCell(goalWorld.x, goalWorld.z, out int x1, out int z1);

            if (!FindNearestWalkableCell(x0, z0, out int sx, out int sz, 16)) return false;
            if (!FindNearestWalkableCell(x1, z1, out int gx, out int gz, 18)) return false;
            if (sx == gx && sz == gz) { outWaypoints.Add(goalWorld); return true; }

            // Targets within 14 cells on each axis with a clear, banked straight line skip A* and
            // return the goal as the only waypoint.
            if (Mathf.Abs(gx - sx) <= 14 && Mathf.Abs(gz - sz) <= 14 && HasWalkableLineOfSight(sx, sz, gx, gz, true))
            {
                outWaypoints.Add(goalWorld); return true;
            }

            int gridSize = Width * Height;
            // Scratch arrays are only reallocated when the grid size changes. The heap is capped
            // at 131072 entries, and pushes beyond that are dropped.
            if (_gScore == null || _gScore.Length != gridSize)
            {
                _gScore = new float[gridSize];
                _parent = new int[gridSize];
                _visitedGen = new int[gridSize];
                _heapNode = new int[Mathf.Min(gridSize + 4, 131072)];
                _heapF = new float[_heapNode.Length];
            }
            // A cell counts as visited in this search only when its stamp equals gen, which avoids
            // clearing the arrays. When the counter wraps to a non-positive value, the stamps are
            // cleared and counting restarts at 1.
            _genCounter++;
            if (_genCounter <= 0) { Array.Clear(_visitedGen, 0, gridSize); _genCounter = 1; }
            int gen = _genCounter;

            int startIdx = sz * Width + sx, goalIdx = gz * Width + gx;
            _visitedGen[startIdx] = gen; _gScore[startIdx] = 0; _parent[startIdx] = -1;

            int heapCount = 0;
            // Binary min-heap ordered by f. A cell can be pushed again with a better score, and
            // its older entries are popped and expanded later.
            void HeapPush(int node, float f)
            {
                if (heapCount >= _heapNode.Length) return;
                int idx = heapCount++;
                _heapNode[idx] = node; _heapF[idx] = f;
                while (idx > 0) {
                    int p = (idx - 1) >> 1;
                    if (_heapF[p] <= f) break;
                    int tn = _heapNode[p]; float tf = _heapF[p];
                    _heapNode[p] = _heapNode[idx]; _heapF[p] = f;
                    _heapNode[idx] = tn; _heapF[idx] = tf;
                    idx = p;
                }
            }
            int HeapPop()
            {
                int top = _heapNode[0]; heapCount--;
                if (heapCount > 0) {
                    _heapNode[0] = _heapNode[heapCount]; _heapF[0] = _heapF[heapCount];
                    int i = 0;
                    while (true) {
                        int c1 = (i << 1) + 1, c2 = c1 + 1, smallest = i;
                        if (c1 < heapCount && _heapF[c1] < _heapF[smallest]) smallest = c1;
                        if (c2 < heapCount && _heapF[c2] < _heapF[smallest]) smallest = c2;
                        if (smallest == i) break;
                        int tn = _heapNode[i]; float tf = _heapF[i];
                        _heapNode[i] = _heapNode[smallest]; _heapF[i] = _heapF[smallest];
                        _heapNode[smallest] = tn; _heapF[smallest] = tf;
                        i = smallest;
                    }
                }
                return top;
            }

            // Straight-line distance in cells times 0.85, the cheapest per-cell step cost, so the
            // estimate never exceeds the real remaining cost.
            float startH = Mathf.Sqrt((gx - sx) * (gx - sx) + (gz - sz) * (gz - sz)) * 0.85f;
            HeapPush(startIdx, startH);

            int bestIdx = startIdx;
            // Squared distance to the goal from the closest cell expanded so far, used as the
            // fallback end when the goal is not reached.
            float bestDist = (gx - sx) * (gx - sx) + (gz - sz) * (gz - sz);
            bool foundGoal = false;
            int iterations = 0;

            int[] dx = { -1, 1, 0, 0, -1, 1, -1, 1 };
            int[] dz = { 0, 0, -1, 1, -1, -1, 1, 1 };
            // Straight moves cost 1 and diagonal moves about √2, before the terrain multiplier.
            float[] cost = { 1.0f, 1.0f, 1.0f, 1.0f, 1.4142f, 1.4142f, 1.4142f, 1.4142f };

            // At most 140000 pops per search.
            while (heapCount > 0 && iterations < 140000)
            {
                int curIdx = HeapPop(); iterations++;
                if (curIdx == goalIdx) { foundGoal = true; break; }
                int cx = curIdx % Width, cz = curIdx / Width;
                float dSq = (gx - cx) * (gx - cx) + (gz - cz) * (gz - cz);
                if (dSq < bestDist) { bestDist = dSq; bestIdx = curIdx; }
                float gP = _gScore[curIdx];

                for (int i = 0; i < 8; i++)
                {
                    int nx = cx + dx[i], nz = cz + dz[i];
                    if (nx < 0 || nx >= Width || nz < 0 || nz >= Height) continue;
                    int nIdx = nz * Width + nx;
                    byte nf = _flags[nIdx];
                    if (nf == 0) continue;
                    if (i >= 4) {
                        // A diagonal move needs both side cells open, which blocks corner cutting.
                        if (_flags[cz * Width + nx] == 0 || _flags[nz * Width + cx] == 0) continue;
                    }
                    // Flags 2 and 3 multiply by 0.85 and any other open flag by 1.45. A straight
                    // step onto flag 1 costs 1.45, and a diagonal step onto flag 2 costs about
                    // 1.202.
                    float stepCost = nf == 2 || nf == 3 ? 0.85f : 1.45f;
                    float gCost = gP + cost[i] * stepCost;
                    if (_visitedGen[nIdx] != gen || gCost < _gScore[nIdx])
                    {
                        _visitedGen[nIdx] = gen; _gScore[nIdx] = gCost; _parent[nIdx] = curIdx;
                        float h = Mathf.Sqrt((gx - nx) * (gx - nx) + (gz - nz) * (gz - nz)) * 0.85f;
                        HeapPush(nIdx, gCost + h);
                    }
                }
            }

            int traceNodeIdx = foundGoal ? goalIdx : bestIdx;
            // If no cell other than the start was reached, there is no path to give.
            if (traceNodeIdx == startIdx) return false;

            var raw = new List<(int x, int z)>(256);
            int curP = traceNodeIdx;
            int pDepth = 0;
            // Follows parent links back from the end cell, capped at 4096 steps.
            while (curP >= 0 && curP != startIdx && pDepth++ < 4096)
            {
                raw.Add((curP % Width, curP / Width));
                curP = _parent[curP];
            }
            raw.Add((sx, sz));
            raw.Reverse();

            // Smoothing looks up to 18 points ahead and takes the farthest point it can reach in a
            // straight line; if none works, it advances by one. Spans with no bridge cell need the
            // clearance line check. Spans with a bridge cell are tried only for jumps of 2 and run
            // without clearance.
            int curI = 0;
            while (curI < raw.Count - 1)
            {
                int maxJ = Mathf.Min(raw.Count - 1, curI + 18);
                int nextI = curI + 1;
                for (int j = maxJ; j > curI + 1; j--)
                {
                    bool passesBank = false;
                    for (int k = curI; k <= j; k++)
                    {
                        if (_flags[raw[k].z * Width + raw[k].x] == 3) { passesBank = true; break; }
                    }
                    if (!passesBank || j - curI <= 2)
                    {
                        if (HasWalkableLineOfSight(raw[curI].x, raw[curI].z, raw[j].x, raw[j].z, !passesBank))
                        {
                            nextI = j; break;
                        }
                    }
                }
                // The exact goal position is used only for the last point of a path that reached
                // the goal. Every other waypoint is a cell centre at its baked terrain height.
                if (nextI == raw.Count - 1 && foundGoal) outWaypoints.Add(goalWorld);
                else outWaypoints.Add(CellToWorld(raw[nextI].x, raw[nextI].z));
                curI = nextI;
            }

            return outWaypoints.Count > 0;
        }

        /// <summary>
        /// Scratch buffers for FindPath, kept on the grid instance and sized to Width*Height.
        /// </summary>
        private float[] _gScore;
        private int[] _parent;
        private int[] _visitedGen;
        private int _genCounter;
        private int[] _heapNode;
        private float[] _heapF;
    }
}

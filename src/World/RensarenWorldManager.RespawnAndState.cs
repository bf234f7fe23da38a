/*
 * Revives the player, tears down the world session, and holds the session state that the rest of
 * the world manager shares: active entity lists, region streaming buckets and queues, mob stream
 * packs, cooldowns, timing stamps and preallocated physics buffers. Both respawn methods clear
 * item cooldowns, revive the stats, reopen the avatar's eyes and play revive audio before they
 * place the player. CleanupWorld saves position first, then stops deferred streaming, empties the
 * work queues and destroys the world roots. TryFindWalkableSpawnFloor casts a ray downward, takes
 * the nearest acceptable floor hit, then applies NavGrid, slope, water, clearance and egress
 * checks in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.Outer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Picks the resurrect city from GetResurrectCity and teleports to its starter spawn with a
        /// toast. If no city is returned, the player stays in place and only
        /// ActivateReviveUntouchable(5s) runs, with no toast. The city branch returns without
        /// calling ActivateReviveUntouchable here.
        /// </summary>
        public void RespawnInCurrentCity()
        {
            _itemCooldowns.Clear();
            Stats.ReviveInTown();
            // The null-conditionals skip this step when the controller or its assembler is absent,
            // so the revive still proceeds.
            PlayerCtrl?.Assembler?.SetEyesForcedClosed(false);
            RensarenAudioManager.Instance?.PlayRevive();
            var cur = GetResurrectCity();
            if (cur != null)
            {
                TeleportToCity(cur.id, 0, 0, RensarenWorldDatabase.GetCityStarterSpawn(cur),
                    "Đã hồi sinh tại " + cur.name + " (Bất khả xâm phạm 5 giây)!", 0);
                return;
            }
            ActivateReviveUntouchable(5.0f);
        }

        /// <summary>Respawn on the current field: HP restored in place, toast, 5s invulnerability.</summary>
        public void RespawnAtCurrentSpot()
        {
            // The guard is needed because weaponId is read below. RespawnInCurrentCity has no such
            // guard.
            if (Stats == null || Stats.CharData == null) return;
            _itemCooldowns.Clear();
            Stats.ReviveInTown();
            PlayerCtrl?.Assembler?.SetEyesForcedClosed(false);
            // Resets the pose to "stand" with the current weapon, since the player is not moved to
            // a new scene position here.
            PlayerCtrl?.Assembler?.PlayActionState("stand", Stats.CharData.weaponId);
            RensarenAudioManager.Instance?.PlayRevive();
            ActivateReviveUntouchable(5.0f);
            Hud?.ShowToast("Đã hồi sinh tại vị trí hiện tại — Bất khả xâm phạm 5 giây (không thể tấn công hoặc bị tấn công).", true);
        }

        /// <summary>
        /// Position is synced and saved before the player object is destroyed, so the saved profile
        /// holds the last world position.
        /// </summary>
        public void CleanupWorld()
        {
            SyncCharWorldPos();
            RensarenSaveProfileStore.SaveImmediate();
            _isTeleporting = false;
            // The coroutine is stopped before the deferred lists are cleared, so it cannot resume
            // against the emptied collections.
            if (_deferredEntityCo != null)
            {
                StopCoroutine(_deferredEntityCo);
                _deferredEntityCo = null;
            }
            _deferredDistantNpcs.Clear();
            _deferredUniqueBosses.Clear();
            _pendingOuterVisualRegions.Clear();
            _pendingSolidColliderRegions.Clear();
            _itemCooldowns.Clear();
            CancelReturnCast();
            RensarenEfpRuntime.ClearHarmonySanctuaryField(false);
            
            // Destroy runs at the end of the frame and these fields are not set to null here.
            // Later checks still work because Unity's null comparison is true for destroyed
            // objects.
            if (_worldEntitiesRoot != null) Destroy(_worldEntitiesRoot);
            if (_playerGo != null) Destroy(_playerGo);
            if (WorldCam != null) Destroy(WorldCam);
            
            // The lists only hold references, so clearing them destroys nothing. The objects go
            // with the roots destroyed above.
            ActiveNpcs.Clear();
            ActiveMobs.Clear();
            ActiveLootDrops.Clear();
        }

        public readonly List<RensarenNpcInteractable> ActiveNpcs = new();
        public readonly List<RensarenMonsterAI> ActiveMobs = new();
        public readonly List<RensarenWorldLootDrop> ActiveLootDrops = new();

        public string ReturnCastName { get; private set; } = "";
        public string CosCastName { get; private set; } = "";

        /// <summary>
        /// The -999 sentinels make "now minus last time" checks treat these events as long past
        /// when a session starts.
        /// </summary>
        private float _lastCombatActivityTime = -999f;
        private float _lastDamageTakenTime = -999f;
        private float _reviveUntouchableUntil = -999f;

        private float _attackPetFatigueUntil = -999f;

        private float _jobSuitEquippedAt = -999f;

        /// <summary>
        /// The far-off 1e9 sentinel makes the first distance test against the live position exceed
        /// any threshold. This forces an initial save or stream update.
        /// </summary>
        private Vector3 _lastSavedWorldPos = new Vector3(1e9f, 0, 1e9f);
        private string _currentSubZoneName = "";

        private Vector3 _lastStreamPos = new Vector3(1e9f, 0, 1e9f);

        /// <summary>
        /// One streaming cell: grid coordinates rx/ry, world-space XZ bounds, the terrain and props
        /// objects, and flags recording which activation, optimisation and collider stages have run
        /// for it.
        /// </summary>
        private class RensarenRegionStreamBucket
        {
            public int rx, ry;
            public float minX, maxX, minZ, maxZ;
            public bool isActive;
            public bool propsActive;
            public bool propsOptimized;
            public bool shadersRebound;
            public bool collidersActive;
            public bool propCollidersCached;
            public bool solidCollidersEnsured;
            public bool solidCollidersAddedAny;
            public int solidColliderCursor;
            public Collider[] propColliders;
            public GameObject terrainGo;
            public GameObject propsGo;
        }
        private readonly List<RensarenRegionStreamBucket> _regionBuckets = new List<RensarenRegionStreamBucket>();
        /// <summary>
        /// Buckets waiting for deferred visual or solid-collider work. CleanupWorld empties both
        /// queues.
        /// </summary>
        private readonly Queue<RensarenRegionStreamBucket> _pendingOuterVisualRegions = new Queue<RensarenRegionStreamBucket>();
        private readonly Queue<RensarenRegionStreamBucket> _pendingSolidColliderRegions = new Queue<RensarenRegionStreamBucket>();
        /// <summary>
        /// -1 means no scroll cast is in progress.
        /// </summary>
        private int _returnInvIdx = -1; // Inventory index of the Scroll in cast
        private string _reverseTargetLabel = "";

        // Town Scroll cast progress — shared by HUD bar.
        private float _returnCastStartedAt = -10f;

        public readonly List<RensarenBuybackEntry> ShopBuybackHistory = new List<RensarenBuybackEntry>();

        private readonly List<ActivePotionHoT> _activePotionHoTs = new List<ActivePotionHoT>(4);

        /// <summary>Khoảng cách bình phương đến prop interactable gần nhất.</summary>
        private float _lastPropActivateSq = 5.76e6f;

        /// <summary>
        /// Static buffers for the NonAlloc physics queries are shared by every instance. Hits
        /// beyond a buffer's length are dropped by the query.
        /// </summary>
        private static readonly RaycastHit[] _wmHeadroomRayBuf = new RaycastHit[16];

        private static readonly RaycastHit[] _wmTerrainRayBuf = new RaycastHit[64];
        private static readonly RaycastHit[] _wmStepRayBuf = new RaycastHit[64];
        private static readonly Collider[] _wmOvBuf = new Collider[32];
        private static readonly RaycastHit[] _wmDashWallBuf = new RaycastHit[16];

        /// <summary>
        /// Static, so it outlives a manager instance. CleanupWorld does not clear it.
        /// </summary>
        private static readonly Dictionary<int, float> _bossRespawnUntilByMobId = new();

        /// <summary>
        /// Returns true with outPos on a standable floor at column (wx, wz). preferNearRefY
        /// searches near refY, and strictFlat adds tighter slope, NavGrid, height and egress rules.
        /// </summary>
        private bool TryFindWalkableSpawnFloor(float wx, float wz, float refY, bool strictFlat, out Vector3 outPos, bool allowSafeZone, bool preferNearRefY)
        {
            // Preset so outPos still holds the column at refY when the method returns false.
            outPos = new Vector3(wx, refY, wz);
            if (!allowSafeZone
                && CurrentCity != null
                && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, outPos))
                return false;
            if (strictFlat && IsNearTeleportGateCenter(wx, wz, 22f)) return false;

            // Per the inline comments, 2 is open field, values below 2 are not open, and 0 is
            // blocked.
            byte flag = 2; // default OPEN if no NavGrid yet
            if (ActiveNavGrid != null) flag = ActiveNavGrid.GetCellFlag(wx, wz);

            // Example: with refY = 100 and preferNearRefY, the ray starts at 124 and travels 120,
            // reaching y = 4. Without it, the ray starts at max(900, 8500) = 8500 and travels
            // 11500.
            float rayStart = preferNearRefY ? refY + 24f : Mathf.Max(refY + 800f, 8500f);
            float rayMax = preferNearRefY ? 120f : rayStart + 3000f;
            int n = Physics.RaycastNonAlloc(new Vector3(wx, rayStart, wz), Vector3.down, _wmStepRayBuf, rayMax);
            // If the near search hits nothing, it falls back to the full-height cast.
            if (n <= 0 && preferNearRefY)
            {
                rayStart = Mathf.Max(refY + 800f, 8500f);
                n = Physics.RaycastNonAlloc(new Vector3(wx, rayStart, wz), Vector3.down, _wmStepRayBuf, rayStart + 3000f);
            }
            if (n <= 0) return false;

            // RaycastNonAlloc returns hits unordered, so sorting by distance makes the loop see
            // the topmost surface first.
            SortWmHitsByDistance(_wmStepRayBuf, n);
            var found = false;
            var flattenedRepairedFloor = false;
            RaycastHit floorHit = default;
            for (int i = 0; i < n; i++)
            {
                var h = _wmStepRayBuf[i];
                if (h.collider == null) continue;
                if (h.collider.isTrigger) continue;
                if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                // Terrain colliders are recognised only by the "Region_" name prefix.
                bool isTerr = h.collider.name.StartsWith("Region_", StringComparison.Ordinal);
                bool isEssentialWalkway = IsBridgeOrWalkwayCollider(h.collider);
                bool isFlattenedRepairedFloor = false;
                if (!isTerr && !isEssentialWalkway)
                {
                    // Check the hit mesh before the floor gate so plants/leaves cannot anchor
                    // a spawn and pull the character onto a harvest prop.
                    if (IsNonWalkableObstaclePropName(h.collider))
                        continue;

                    // normal.y is the cosine of the slope, so 0.78 rejects prop surfaces steeper
                    // than about 38.7 degrees.
                    if (h.normal.y < 0.78f) continue;
                    if (preferNearRefY && Mathf.Abs(h.point.y - refY) > 24f) continue;
                    if (!HasWalkableHeadroom(h.point, 9.5f)) continue;
                    // Props can have wooden decks/stairs/scaffolds below the visible mesh.
                    // After the surface is proven horizontal and has headroom, preserve
                    // the measured walk height even when the PK2 physical grid is coarse.
                    isFlattenedRepairedFloor = true;
                }
                floorHit = h;
                found = true;
                // Walkway or proven prop floors skip the NavGrid and water checks below, because
                // the coarse grid may mark them blocked.
                flattenedRepairedFloor = isEssentialWalkway || isFlattenedRepairedFloor;
                break;
            }

            if (!found) return false;

            // strictFlat must stay on surfaces the NavGrid classifies as open field;
            // non-strict only rejects blocked cells.
            if (!flattenedRepairedFloor && ActiveNavGrid != null)
            {
                if (strictFlat && flag < 2) return false;
                if (!strictFlat && flag == 0) return false;
            }

            // Thresholds: 0.84 allows about 32.9 degrees for strict placement, and 0.72 allows
            // about 44 degrees otherwise.
            float minNormalY = strictFlat ? 0.84f : 0.72f;
            if (floorHit.normal.y < minNormalY) return false;
            if (strictFlat && preferNearRefY && Mathf.Abs(floorHit.point.y - refY) > 14f) return false;

            // Rejects the spot when water stands more than 3.2 units above the floor.
            if (!flattenedRepairedFloor && ActiveNavGrid != null && ActiveNavGrid.TryGetWaterLevel(wx, wz, out float waterY)
                && waterY - floorHit.point.y > 3.2f)
                return false;

            // A radius-3 sphere centred 7.8 above the floor covers heights 4.8 to 10.8. Any
            // collider there that is not ignored rejects the spot.
            int hits = Physics.OverlapSphereNonAlloc(floorHit.point + Vector3.up * 7.8f, 3.0f, _wmOvBuf);
            if (hits > 0)
            {
                for (int i = 0; i < hits; i++)
                {
                    var c = _wmOvBuf[i];
                    if (c == null || c.isTrigger || c == floorHit.collider) continue;
                    if (c.name.StartsWith("Region_", StringComparison.Ordinal)) continue;
                    // Do not reject a spot inside a bridge/deck swept volume.
                    if (IsBridgeOrWalkwayCollider(c)) continue;
                    if (c.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (c.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (c.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (c.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    return false;
                }
            }

            // strictFlat must not place spawn centers in stair/bridge pockets without open egress.
            if (strictFlat && !HasOpenWalkableEgress(floorHit.point, 14f, 4)) return false;

            outPos = floorHit.point;
            return true;
        }

        private class RensarenMobStreamPack
        {
            /// <summary>
            /// null! only silences nullable warnings. The fields are expected to be assigned when a
            /// pack is built.
            /// </summary>
            public RensarenMobSpawnDef spawn = null!;
            public RensarenMobDef mobDef = null!;
            public Vector3 centerPos;
            public readonly List<RensarenMonsterAI> instances = new List<RensarenMonsterAI>();
            public bool instantiated;
            public bool active;
        }

        public class RensarenBuybackEntry
        {
            public int itemId;
            public int count;
            public int totalSellPrice;
            public int optLevel;
            public int whitePct;
            public int[] whiteStats;
            public List<RensarenItemMagicOpt> magicOpts;
        }

        [Serializable]
        private class RensarenDragonWaterfallJson
        {
            public float[] worldPos;
            public float yawDeg;
            public RensarenDragonWaterfallMeshEntry[] meshes;
        }

        [Serializable]
        private class RensarenDragonWaterfallMeshEntry
        {
            public string name;
            public string tex;
            public bool additive;
            public float scrollSpeed;
            public float[] verts;
            public float[] uvs;
            public int[] tris;
        }

        private sealed class RensarenWaterfallUvScroller : MonoBehaviour
        {
            public Material targetMat;
            public float scrollSpeed = 1.4f;
            private float _vOffset;

            /// <summary>
            /// Scrolls the V offset each frame, wrapping at 10 to keep the float small. It writes
            /// both _BaseMap and _MainTex so materials using either property name scroll.
            /// </summary>
            private void Update()
            {
                if (targetMat == null) return;
                _vOffset = (_vOffset + scrollSpeed * Time.deltaTime) % 10f;
                var offset = new Vector2(0f, _vOffset);
                if (targetMat.HasProperty("_BaseMap")) targetMat.SetTextureOffset("_BaseMap", offset);
                if (targetMat.HasProperty("_MainTex")) targetMat.SetTextureOffset("_MainTex", offset);
                targetMat.mainTextureOffset = offset;
            }
        }

        [Serializable]
        private class RensarenPk2AlchemyMaterialEntry
        {
            public string code;
            public int degree;
            public int earth;
            public int water;
            public int fire;
            public int wind;
            public int voidRondo;
            public int ratePct;
        }

        [Serializable]
        private class RensarenPk2AlchemyMaterialsJson
        {
            public RensarenPk2AlchemyMaterialEntry[] materials;
        }

        private readonly List<RensarenMobStreamPack> _mobStreamPacks = new List<RensarenMobStreamPack>();

        private readonly List<RensarenNpcSpawnDef> _deferredDistantNpcs = new List<RensarenNpcSpawnDef>();
        private readonly List<RensarenMobStreamPack> _deferredUniqueBosses = new List<RensarenMobStreamPack>();

        /// <summary>
        /// Keyed by string and reset by both respawns and CleanupWorld, so every cooldown expires
        /// on revive or teardown.
        /// </summary>
        private readonly Dictionary<string, (float, float)> _itemCooldowns = new Dictionary<string, (float, float)>();

        public RensarenWorldManager()
        {
        }
    }
}

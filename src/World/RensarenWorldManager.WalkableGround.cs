/*
 * Finds walkable ground heights for players, monsters and other entities, and adds missing prop
 * colliders so those height checks can hit streamed props. SampleTerrainY casts one tall downward
 * ray and is the base fallback for both step samplers. TrySampleWalkableStep is the stricter step
 * check, and HasOpenWalkableEgress, ResolveSafeDashPath and FindSafeFlatGroundNear all build on
 * it. EnsureBucketMissingSolidColliders can add colliders to a region bucket in slices, resuming
 * from a cursor stored on the bucket; FlushSolidCollidersAround runs it to completion near a point
 * before FindSafeFlatGroundNear starts casting. The casts reuse shared static hit buffers, so each
 * loop reads its hits before the next cast into the same buffer.
 */
using System;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using RenderSettings = UnityEngine.RenderSettings;
using UnityEngine.InputSystem;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Entity foot height sampling: walkable ground Y (terrain, bridges, decks, platforms) that ignores
        /// player, monster, NPC, companion and loot colliders. Allows a step-up of up to <paramref name="maxStepUp"/>.
        /// <see cref="TrySampleWalkableStep"/> stays tighter for its callers.
        /// </summary>
        public static bool TrySampleEntityWalkableGroundY(Vector3 nextXZ, float refY, out float outY, out bool onBridgeOrDeck, float maxStepUp = 10.5f, float maxDrop = 28f)
        {
            // A false return leaves outY at refY and onBridgeOrDeck false.
            outY = refY;
            onBridgeOrDeck = false;
            // The ray starts 5 above the highest accepted step and ends 27 below the deepest
            // accepted drop. With the defaults and refY 0, it starts at 15.5, is 70.5 long and
            // reaches -55.
            float rayTop = refY + maxStepUp + 5f;
            float rayDist = maxStepUp + maxDrop + 32f;
            // The non-alloc cast writes into the shared step buffer and returns at most that
            // buffer's length in hits.
            int terrainHits = Physics.RaycastNonAlloc(new Vector3(nextXZ.x, rayTop, nextXZ.z), Vector3.down, _wmStepRayBuf, rayDist);
            // Unity returns non-alloc hits in no set order. Sorting them nearest-first makes the
            // loop test surfaces from the top down on this downward ray.
            if (terrainHits > 0)
                SortWmHitsByDistance(_wmStepRayBuf, terrainHits);
            for (int ti = 0; ti < terrainHits; ti++)
            {
                RaycastHit th = _wmStepRayBuf[ti];
                // Triggers and any collider under a player, monster, NPC, companion or loot object
                // are skipped, so an entity never stands on itself or on another actor.
                if (th.collider == null || th.collider.isTrigger) continue;
                if (th.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                if (th.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                if (th.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                if (th.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                if (th.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                if (th.collider.GetComponentInParent<RensarenWorldLootDrop>() != null) continue;
                // Region terrain is recognised only by the ordinal "Region_" name prefix.
                bool isRegionTerrain = th.collider.name.StartsWith("Region_", StringComparison.Ordinal);
                bool isBridge = IsBridgeOrWalkwayCollider(th.collider);
                if (!isRegionTerrain && !isBridge)
                {
                    // Other props count as walkable only if their name is not listed as an
                    // obstacle and their normal.y is at least 0.72, which is a slope under about
                    // 44 degrees. They also need 9.5 of headroom above the hit point.
                    if (IsNonWalkableObstaclePropName(th.collider) || th.normal.y < 0.72f) continue;
                    if (!HasWalkableHeadroom(th.point, 9.5f)) continue;
                    // A walkable prop is reported as a deck, so onBridgeOrDeck covers both bridges
                    // and flat props.
                    onBridgeOrDeck = true;
                }
                else
                {
                    // Bridges and walkways accept a flatter normal than region terrain.
                    float minNormalY = isBridge ? 0.34f : 0.38f;
                    // A normal.y of 0.34 allows slopes up to about 70 degrees, and 0.38 allows
                    // about 68 degrees.
                    if (th.normal.y < minNormalY) continue;
                    onBridgeOrDeck = isBridge;
                }
                // The first hit inside the step window wins. Because hits run top-down, a surface
                // too high above refY is passed over for a lower one. With refY 0, an awning at 12
                // is skipped (12 > 10.5) and a floor at 0.4 is taken.
                float rise = th.point.y - refY;
                if (rise > maxStepUp) continue;
                if (refY - th.point.y > maxDrop) continue;
                outY = th.point.y;
                return true;
            }
            // This uses the terrain-only sample. When it finds nothing it returns refY, so dyT is
            // 0 and the method succeeds with outY unchanged. False is returned only when terrain
            // exists but lies outside the step-up or drop limits.
            float ty = SampleTerrainY(nextXZ, refY, true);
            float dyT = ty - refY;
            if (dyT <= maxStepUp && refY - ty <= maxDrop)
            {
                outY = ty;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Synchronously ensures solid prop colliders for every active region bucket whose XZ bounds
        /// lie within <paramref name="radius"/> of <paramref name="center"/>.
        /// </summary>
        public void FlushSolidCollidersAround(Vector3 center, float radius = 160f)
        {
            // Inactive buckets and buckets already ensured are skipped, so calling this again over
            // the same area only does work for buckets still unfinished.
            for (int i = 0; i < _regionBuckets.Count; i++)
            {
                var b = _regionBuckets[i];
                if (b == null || !b.isActive) continue;
                if (b.solidCollidersEnsured) continue;
                // Distance is measured to the nearest point of the bucket's XZ bounds.
                float px = Mathf.Clamp(center.x, b.minX, b.maxX);
                float pz = Mathf.Clamp(center.z, b.minZ, b.maxZ);
                float dx = center.x - px;
                float dz = center.z - pz;
                // Squared distances are compared so no square root is needed.
                if (dx * dx + dz * dz > radius * radius)
                    continue;
                // The default slice size is unlimited, so each bucket is finished in this one
                // call, continuing from wherever an earlier slice stopped.
                EnsureBucketMissingSolidColliders(b);
            }
        }

        private static bool IsSmallNonSolidFoliageName(string n)
        {
            // A null or empty name counts as not foliage, so the prop is still processed.
            if (string.IsNullOrEmpty(n)) return false;
            // These are case-insensitive substring tests, so any name containing a listed word
            // anywhere matches, for example "Fern_Cluster_03". A matching prop gets no collider
            // added.
            return n.IndexOf("grass", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("weed", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("bush", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("flower", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("leaf", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("shrub", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("reed", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("clover", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("fern", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("moss", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("vine", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("ivy", StringComparison.OrdinalIgnoreCase) >= 0
                // Decals / effects
                || n.IndexOf("shadow", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("decal", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("fog", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("cloud", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("light", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("smoke", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("fx_", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("butterfly", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("bird", StringComparison.OrdinalIgnoreCase) >= 0
                || n.IndexOf("fish", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds missing gameplay colliders to a bucket's props, in slices resumed from the bucket cursor:
        /// trees get a short trunk capsule, other props without any collider get mesh or capsule colliders.
        /// Returns true once the whole bucket is done.
        /// </summary>
        private static bool EnsureBucketMissingSolidColliders(RensarenRegionStreamBucket b, int maxPropsThisSlice = int.MaxValue)
        {
            // A null bucket, a bucket with no props object, or a finished bucket reports done at
            // once, so slice-driving callers stop.
            if (b == null || b.propsGo == null || b.solidCollidersEnsured) return true;
            Transform t = b.propsGo.transform;
            int childCount = t.childCount;
            bool anyAdded = false;
            int slice = 0;
            // The cursor is clamped to be non-negative, and each call resumes from the first child
            // not yet visited.
            int start = Mathf.Max(0, b.solidColliderCursor);
            int pi = start;
            // slice counts every child visited, skipped ones included. maxPropsThisSlice therefore
            // limits children examined, not colliders added.
            for (; pi < childCount && slice < maxPropsThisSlice; pi++, slice++)
            {
                Transform child = t.GetChild(pi);
                if (child == null) continue;
                string n = child.name;
                // Trees are tested first, and only non-trees are checked for foliage names. A tree
                // whose name also contains "leaf" still gets a trunk.
                bool treeish = IsTreePropName(n);
                bool smallFoliage = !treeish && IsSmallNonSolidFoliageName(n);
                if (smallFoliage)
                    continue;
                if (treeish)
                {
                    // The named trunk child marks a tree already handled, so a rerun does not add
                    // a second capsule.
                    if (child.Find("RensarenTrunkCollider") != null) continue;
                    // Every mesh collider in the tree, inactive ones included, is disabled. This
                    // leaves the trunk capsule added below as the tree's only mesh-shaped
                    // collision.
                    var mcs = child.GetComponentsInChildren<MeshCollider>(true);
                    for (int i = 0; i < mcs.Length; i++)
                    {
                        if (mcs[i] != null)
                            mcs[i].enabled = false;
                    }

                    // These defaults are used when neither readable vertices nor renderer bounds
                    // are available. The height stays 26 in every case.
                    float trunkRadius = 2.6f;
                    float trunkHeight = 26f;
                    Vector3 trunkCenter = new Vector3(0f, 12f, 0f);
                    bool fromTrunkVerts = false;

                    // A skinned mesh is preferred over a mesh filter as the source of trunk
                    // vertices.
                    Mesh trySharedMesh = null;
                    var smrTr = child.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (smrTr != null && smrTr.sharedMesh != null) trySharedMesh = smrTr.sharedMesh;
                    if (trySharedMesh == null)
                    {
                        var mfTr = child.GetComponentInChildren<MeshFilter>(true);
                        if (mfTr != null && mfTr.sharedMesh != null) trySharedMesh = mfTr.sharedMesh;
                    }
                    // Reading vertices on the CPU needs a readable mesh. Otherwise the bounds
                    // fallback below is used.
                    if (trySharedMesh != null && trySharedMesh.isReadable)
                    {
                        Vector3[] tv = trySharedMesh.vertices;
                        if (tv != null && tv.Length > 0)
                        {
                            float minY = float.MaxValue;
                            for (int i = 0; i < tv.Length; i++)
                                if (tv[i].y < minY) minY = tv[i].y;
                            // Only vertices within 18 units of the mesh's lowest point are treated
                            // as trunk base.
                            float band = minY + 18f;
                            float sx = 0f, sz = 0f;
                            int cnt = 0;
                            for (int i = 0; i < tv.Length; i++)
                            {
                                if (tv[i].y > band) continue;
                                sx += tv[i].x;
                                sz += tv[i].z;
                                cnt++;
                            }
                            // At least 4 base vertices are needed. Their average XZ becomes the
                            // trunk axis, and their mean horizontal distance from it sets the
                            // radius.
                            if (cnt >= 4)
                            {
                                float ax = sx / cnt;
                                float az = sz / cnt;
                                float sum = 0f;
                                for (int i = 0; i < tv.Length; i++)
                                {
                                    if (tv[i].y > band) continue;
                                    float ddx = tv[i].x - ax;
                                    float ddz = tv[i].z - az;
                                    sum += Mathf.Sqrt(ddx * ddx + ddz * ddz);
                                }
                                // Example: base vertices on a ring of radius 3 around x=1 give ax
                                // 1 and a mean of 3. 3 × 0.92 = 2.76, which is inside the [2, 6.2]
                                // clamp.
                                trunkRadius = Mathf.Clamp(sum / cnt * 0.92f, 2f, 6.2f);
                                // The center sits 13 above the lowest vertex, so the 26-high
                                // capsule reaches down to the mesh bottom.
                                trunkCenter = new Vector3(ax, minY + 13f, az);
                                fromTrunkVerts = true;
                            }
                        }
                    }
                    if (!fromTrunkVerts)
                    {
                        // Bounds come from the skinned renderer if one exists, otherwise from the
                        // first Renderer found in the tree, inactive ones included.
                        Bounds aabb = default(Bounds);
                        bool hasBounds = false;
                        if (smrTr != null)
                        {
                            aabb = smrTr.localBounds;
                            hasBounds = true;
                        }
                        else
                        {
                            var mr = child.GetComponentInChildren<Renderer>(true);
                            if (mr != null) { aabb = mr.localBounds; hasBounds = true; }
                        }
                        if (hasBounds)
                        {
                            // The smaller horizontal extent is used so a wide canopy on one axis
                            // does not inflate the trunk.
                            float minEx = Mathf.Min(aabb.extents.x, aabb.extents.z);
                            // Trees named big/old get a fatter trunk collider.
                            bool bigRoundTrunk = n.IndexOf("big", StringComparison.OrdinalIgnoreCase) >= 0
                                              || n.IndexOf("old", StringComparison.OrdinalIgnoreCase) >= 0;
                            // Example: extents 20 × 16 give minEx 16. A normal tree gets 16 × 0.19
                            // = 3.04. A big/old tree gets 16 × 0.24 = 3.84, inside its [3.2, 6]
                            // clamp.
                            trunkRadius = Mathf.Clamp(minEx * (bigRoundTrunk ? 0.24f : 0.19f),
                                                      bigRoundTrunk ? 3.2f : 2.1f,
                                                      6f);
                            trunkCenter = new Vector3(0f, aabb.min.y + 13f, 0f);
                        }
                    }

                    // The capsule sits on a child with an identity local transform. Its center and
                    // radius are therefore in the tree's local space and scale with the tree.
                    var col = new GameObject("RensarenTrunkCollider");
                    col.transform.SetParent(child, false);
                    col.transform.localPosition = Vector3.zero;
                    col.transform.localRotation = Quaternion.identity;
                    col.transform.localScale = Vector3.one;
                    var cap = col.AddComponent<CapsuleCollider>();
                    // Direction 1 aligns the capsule with the local Y axis.
                    cap.direction = 1;
                    cap.center = trunkCenter;
                    cap.radius = trunkRadius;
                    cap.height = trunkHeight;
                    anyAdded = true;
                }
                else if (child.GetComponentInChildren<Collider>(true) == null)
                {
                    // Props without any collider: each sub-mesh with enough vertices gets its own mesh
                    // collider; skinned-only props fall back to a capsule from their bounds.
                    var mfs = child.GetComponentsInChildren<MeshFilter>(true);
                    bool exactAddedThisProp = false;
                    for (int mi = 0; mi < mfs.Length; mi++)
                    {
                        MeshFilter mf = mfs[mi];
                        if (mf == null || mf.sharedMesh == null) continue;
                        // Meshes with fewer than 8 vertices, such as single quads, get no mesh
                        // collider.
                        if (mf.sharedMesh.vertexCount < 8) continue;
                        if (mf.GetComponent<Collider>() != null) continue;
                        var mc = mf.gameObject.AddComponent<MeshCollider>();
                        mc.sharedMesh = mf.sharedMesh;
                        exactAddedThisProp = true;
                        anyAdded = true;
                    }
                    // If any mesh collider was added, the capsule fallback is skipped for this
                    // prop.
                    if (exactAddedThisProp)
                        continue;

                    var smrProp = child.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (smrProp != null)
                    {
                        Bounds pb = smrProp.localBounds;
                        // A skinned prop gets a capsule only if it is at least 4 tall and 2.5
                        // wide. Smaller skinned props stay without a collider.
                        if (pb.size.y >= 4f && Mathf.Max(pb.size.x, pb.size.z) >= 2.5f)
                        {
                            var cap = child.gameObject.AddComponent<CapsuleCollider>();
                            cap.direction = 1;
                            cap.center = new Vector3(
                                pb.center.x,
                                // Lift the capsule a little so low steps stay negotiable.
                                pb.min.y + Mathf.Min(12f, pb.size.y * 0.5f),
                                pb.center.z);
                            // Example: bounds size (6, 20, 4) with min.y 0 give center y 0 +
                            // min(12, 10) = 10. The radius is 2 × 0.72 = 1.44, clamped up to 1.8,
                            // and the height is 20.
                            cap.radius = Mathf.Clamp(Mathf.Min(pb.extents.x, pb.extents.z) * 0.72f, 1.8f, 6.5f);
                            cap.height = Mathf.Clamp(pb.size.y, 12f, 30f);
                            anyAdded = true;
                        }
                    }
                }
            }

            // The cursor is saved even when the slice ended early, so the next call continues at
            // the first unvisited child.
            b.solidColliderCursor = pi;
            // This flag accumulates across slices, so the final slice knows whether any earlier
            // slice added colliders.
            if (anyAdded) b.solidCollidersAddedAny = true;

            if (pi >= childCount)
            {
                // When nothing was added in any slice, the bucket is still marked done but its
                // cached collider list is left as it was.
                b.solidCollidersEnsured = true;
                if (b.solidCollidersAddedAny)
                {
                    b.solidCollidersAddedAny = false;
                    b.propColliders = b.propsGo.GetComponentsInChildren<Collider>(true);
                    b.propCollidersCached = true;
                    b.collidersActive = true;
                    // SyncTransforms pushes the new colliders into the physics scene at once, so
                    // raycasts made right after this call, such as those in
                    // FindSafeFlatGroundNear, can hit them.
                    Physics.SyncTransforms();
                }
            }
            return b.solidCollidersEnsured;
        }

        private static void SortWmHitsByDistance(RaycastHit[] arr, int count)
        {
            // This is an in-place insertion sort by ascending distance over the first count
            // entries. It allocates nothing, and equal distances keep their order.
            for (int i = 1; i < count; i++)
            {
                RaycastHit key = arr[i];
                float d = key.distance;
                int j = i - 1;
                while (j >= 0 && arr[j].distance > d)
                {
                    arr[j + 1] = arr[j];
                    j--;
                }
                arr[j + 1] = key;
            }
        }

        /// <summary>
        /// Ground Y under <paramref name="worldPos"/>: the highest walkable hit of a tall downward ray.
        /// If <paramref name="terrainOnly"/> is true, only region terrain counts. Falls back to the first
        /// region hit, then the baked nav grid, then <paramref name="fallbackY"/>.
        /// </summary>
        public static float SampleTerrainY(Vector3 worldPos, float fallbackY, bool terrainOnly = false)
        {
            // Start far above ordinary play height so high platforms are not missed.
            const float cityVisualProbeTop = 8500f;
            // The ray always ends at y = -3000, because its length is rayTop + 3000. With
            // fallbackY 100, it starts at 8500 and is 11500 long.
            float rayTop = Mathf.Max(fallbackY + 800f, cityVisualProbeTop);
            int hitCount = Physics.RaycastNonAlloc(new Vector3(worldPos.x, rayTop, worldPos.z), Vector3.down,
                _wmTerrainRayBuf, rayTop + 3000f);
            // This records the highest region-terrain hit before any actor, slope or terrainOnly
            // filter is applied. It is the fallback when nothing passes those filters.
            float bestRegionTopY = float.NaN;
            if (hitCount > 0)
            {
                SortWmHitsByDistance(_wmTerrainRayBuf, hitCount);
                for (int i = 0; i < hitCount; i++)
                {
                    RaycastHit hit = _wmTerrainRayBuf[i];
                    if (hit.collider == null || hit.collider.isTrigger) continue;
                    bool isRegionTerrain = hit.collider.name.StartsWith("Region_", StringComparison.Ordinal);
                    if (isRegionTerrain && float.IsNaN(bestRegionTopY))
                        bestRegionTopY = hit.point.y;
                    if (terrainOnly && !isRegionTerrain) continue;
                    if (hit.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    // The first remaining hit with normal.y of at least 0.45 (slopes up to about
                    // 63 degrees) is the answer. Since hits are sorted, it is the highest such
                    // surface.
                    if (hit.normal.y >= 0.45f)
                        return hit.point.y;
                }

                // When no surface is flat enough, the top region hit is used even if it is steep.
                if (!float.IsNaN(bestRegionTopY))
                    return bestRegionTopY;
            }

            // This is reached only when no region terrain was hit at all. The retry passes
            // terrainOnly, so recursion is one level deep and ends in the nav-grid or fallbackY
            // branch.
            if (!terrainOnly)
                return SampleTerrainY(worldPos, fallbackY, true);
            // Instance or its nav grid may be null. The baked terrain height is then skipped.
            if (Instance?.ActiveNavGrid != null &&
                Instance.ActiveNavGrid.TryGetBakedTerrainY(worldPos.x, worldPos.z, out float terrainHint))
                return terrainHint;
            // Unless fallbackY itself is NaN, this method never returns NaN.
            return fallbackY;
        }

        /// <summary>
        /// Casts 8 horizontal rays from 8m above <paramref name="groundPos"/>. A direction is open when no
        /// wall blocks it within <paramref name="probeDist"/> and walkable ground lies at its end within 7.5m
        /// of height. True when at least <paramref name="minOpenDirs"/> directions are open.
        /// </summary>
        public bool HasOpenWalkableEgress(Vector3 groundPos, float probeDist = 14f, int minOpenDirs = 4)
        {
            int openCount = 0;
            // Rays start 8 above the ground, so curbs and small bumps are not taken as walls.
            Vector3 footL = groundPos + Vector3.up * 8f;
            bool oldBack = Physics.queriesHitBackfaces;
            // Backface hits are enabled for these casts. The previous setting is restored in the
            // finally block, even if an exception is thrown.
            Physics.queriesHitBackfaces = true;
            try
            {
                for (int i = 0; i < 8; i++)
                {
                    // The eight directions are 45 degrees apart, starting along +X.
                    float ang = i * (Mathf.PI * 2f / 8f);
                    var dir = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
                    bool blocked = false;
                    int nWall = Physics.RaycastNonAlloc(footL, dir, _wmHeadroomRayBuf, probeDist);
                    // Hit order does not matter here, because any single blocking hit closes the
                    // direction.
                    for (int wi = 0; wi < nWall; wi++)
                    {
                        RaycastHit w = _wmHeadroomRayBuf[wi];
                        if (w.collider == null || w.collider.isTrigger) continue;
                        if (w.collider.name.StartsWith("Region_", StringComparison.Ordinal)) continue;
                        if (IsBridgeOrWalkwayCollider(w.collider)) continue;
                        if (w.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                        if (w.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                        if (w.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                        if (w.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                        // Surfaces with normal.y of at least 0.55 are floors or gentle slopes, not
                        // walls. Any other solid, non-actor hit blocks the direction.
                        if (w.normal.y >= 0.55f) continue;
                        blocked = true;
                        break;
                    }
                    if (blocked) continue;

                    // Only the x and z of tipXZ are used by TrySampleWalkableStep.
                    var tipXZ = groundPos + dir * probeDist;
                    // An unblocked direction counts as open only if a step to the tip is walkable
                    // and ends within 7.5 of the start height. With the defaults, 4 of 8
                    // directions must pass.
                    if (TrySampleWalkableStep(groundPos, tipXZ, out float gy, out _)
                        && Mathf.Abs(gy - groundPos.y) <= 7.5f)
                        openCount++;
                }
            }
            finally
            {
                Physics.queriesHitBackfaces = oldBack;
            }
            return openCount >= minOpenDirs;
        }

        /// <summary>True when (wx, wz) lies within <paramref name="minClearRadius"/> of an active teleport-gate NPC or the current city's gate.</summary>
        public bool IsNearTeleportGateCenter(float wx, float wz, float minClearRadius = 24f)
        {
            // Squared XZ distances are compared against the squared radius. Height is ignored, and
            // the test is strict: a point exactly on the radius is outside.
            float m2 = minClearRadius * minClearRadius;
            for (int i = 0; i < ActiveNpcs.Count; i++)
            {
                var npc = ActiveNpcs[i];
                // Only active NPCs flagged as teleport gates count.
                if (npc == null || !npc.IsTeleportGate) continue;
                var p = npc.transform.position;
                float ddx = wx - p.x;
                float ddz = wz - p.z;
                if (ddx * ddx + ddz * ddz < m2)
                    return true;
            }

            if (CurrentCity != null)
            {
                // The current city's gate interact position is checked as well.
                var gate = RensarenWorldDatabase.GetGateInteractPosition(CurrentCity);
                float gdx = wx - gate.x;
                float gdz = wz - gate.z;
                if (gdx * gdx + gdz * gdz < m2)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Searches rings of growing radius around <paramref name="targetPos"/> (in two passes) for safe
        /// ground, after ensuring solid colliders nearby. Falls back to the terrain Y under the target.
        /// </summary>
        public Vector3 FindSafeFlatGroundNear(Vector3 targetPos, float maxSearchRadius = 260f, bool allowSafeZone = true, bool preferNearRefY = false)
        {
            // The extra 80 covers candidates on the outer ring and their 14-unit egress probes.
            // Their colliders are then in place before any cast.
            FlushSolidCollidersAround(targetPos, maxSearchRadius + 80f);
            // The rings grow in size, so the first radius past maxSearchRadius ends the ring loop.
            float[] rings = { 0, 22f, 46f, 76f, 112f, 155f, 205f, 260f };
            for (int pass = 0; pass < 2; pass++)
            {
                // Pass 0 also requires an open way out and distance from gates. Pass 1 retries the
                // same points without those checks.
                bool strict = pass == 0;
                for (int r = 0; r < rings.Length; r++)
                {
                    float radius = rings[r];
                    if (radius > maxSearchRadius) break;
                    if (radius <= 0.01f)
                    {
                        if (IsSafeGround(targetPos.x, targetPos.z, targetPos.y, strict, out Vector3 c)) return c;
                        continue;
                    }

                    // Rings up to 50 use 12 points, and wider rings use 16. With the defaults, a
                    // pass tests 1 + 2×12 + 5×16 = 105 points.
                    int segs = radius <= 50f ? 12 : 16;
                    for (int k = 0; k < segs; k++)
                    {
                        float a = (k / (float)segs) * Mathf.PI * 2f;
                        float px = targetPos.x + Mathf.Cos(a) * radius;
                        float pz = targetPos.z + Mathf.Sin(a) * radius;
                        if (IsSafeGround(px, pz, targetPos.y, strict, out Vector3 v)) return v;
                    }
                }
            }
            // If no point passes either pass, the result is the terrain-only height under the
            // target. That height may lie under platforms.
            Vector3 skyFallback = targetPos;
            skyFallback.y = SampleTerrainY(targetPos, targetPos.y, true);
            return skyFallback;

            // Tests one candidate column: ground under it, outside the safe zone unless allowed,
            // near the reference height when asked, with headroom; the first pass also wants an
            // open way out and no gate underfoot.
            bool IsSafeGround(float x, float z, float refY, bool strict, out Vector3 ground)
            {
                // Here the full sample is used, not terrain-only, so deck and platform tops count
                // as ground. A point with no ground reports refY.
                ground = new Vector3(x, SampleTerrainY(new Vector3(x, refY, z), refY), z);
                if (!allowSafeZone && CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, ground)) return false;
                // preferNearRefY rejects ground more than 40 above or below the target height.
                if (preferNearRefY && Mathf.Abs(ground.y - refY) > 40f) return false;
                if (!HasWalkableHeadroom(ground, 9.5f)) return false;
                // The strict pass keeps points at least 22 from a gate that have 4 of 8 open
                // directions within 14.
                return !strict || (!IsNearTeleportGateCenter(x, z, 22f) && HasOpenWalkableEgress(ground, 14f, 4));
            }
        }

        /// <summary>
        /// Samples the walkable ground Y at <paramref name="nextXZ"/> for a step from <paramref name="curPos"/>.
        /// Bridges win; a roof slab above is used when there is no headroom; otherwise a platform top or the
        /// terrain is chosen, limited by step height, slope and water depth.
        /// </summary>
        public bool TrySampleWalkableStep(Vector3 curPos, Vector3 nextXZ, out float outY, out bool isBridge)
        {
            // A false return leaves outY at the current height and isBridge false.
            outY = curPos.y;
            isBridge = false;

            // The ray starts 20 above the current height and reaches 200 below it.
            int stepHits = Physics.RaycastNonAlloc(new Vector3(nextXZ.x, curPos.y + 20f, nextXZ.z), Vector3.down, _wmStepRayBuf, 220f);
            bool foundBridge = false;
            float bridgeY = curPos.y;

            bool foundNonWall = false;
            float nonWallY = curPos.y;
            float nonWallNy = 0f;
            bool nonWallIsRegion = false;

            bool roofFlag = false;
            float blockedRoofY = curPos.y;

            if (stepHits > 0)
            {
                SortWmHitsByDistance(_wmStepRayBuf, stepHits);
                for (int i = 0; i < stepHits; i++)
                {
                    RaycastHit hit = _wmStepRayBuf[i];
                    if (hit.collider == null || hit.collider.isTrigger) continue;
                    if (hit.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;

                    // Roof slab: a walkable top surface just above head height.
                    if (hit.point.y > curPos.y + 10.5f &&
                        hit.point.y <= curPos.y + 18.5f &&
                        hit.normal.y >= 0.65f &&
                        !IsNonWalkableObstaclePropName(hit.collider) &&
                        HasWalkableHeadroom(hit.point, 10f))
                    {
                        // Only the first roof slab is recorded, which is the highest one since
                        // hits are sorted. Roof-slab hits never become floor candidates.
                        if (!roofFlag)
                        {
                            roofFlag = true;
                            blockedRoofY = hit.point.y;
                        }
                        continue;
                    }

                    // Ignore anything well above us — walls, slanted roofs or ceilings we pass under.
                    if (hit.point.y > curPos.y + 12.5f)
                        continue;
                    // Hits that get here are at most 12.5 above the current height. Hits between
                    // 10.5 and 12.5 that failed the roof-slab test can still be floors.
                    if (IsBridgeOrWalkwayCollider(hit.collider))
                    {
                        // Bridge and walkway tops are often thin or tapered, so a flatter normal is accepted.
                        if (!(hit.normal.y >= 0.32f && hit.point.y >= curPos.y - 26f))
                            continue;
                        // The first acceptable bridge within 26 below ends the scan. It wins even
                        // if a higher non-bridge surface was already recorded.
                        foundBridge = true;
                        bridgeY = hit.point.y;
                        break;
                    }
                    bool isRegionTerrain = hit.collider.gameObject.name.StartsWith("Region_", StringComparison.Ordinal);
                    if (!isRegionTerrain && IsNonWalkableObstaclePropName(hit.collider)) continue;
                    // Only the first, and so highest, hit with normal.y of at least 0.48 is kept
                    // as the non-wall candidate.
                    if (!foundNonWall && hit.normal.y >= 0.48f)
                    {
                        foundNonWall = true;
                        nonWallY = hit.point.y;
                        nonWallNy = hit.normal.y;
                        nonWallIsRegion = isRegionTerrain;
                    }
                }
            }

            if (foundBridge)
            {
                outY = bridgeY;
                isBridge = true;
                return true;
            }

            // A roof slab is used only when the current position lacks 11 of headroom. The entity
            // is then lifted 10.5 to 18.5 onto the slab.
            if (roofFlag && !HasWalkableHeadroom(curPos, 11f))
            {
                outY = blockedRoofY;
                return true;
            }

            // A platform is a non-terrain surface with normal.y of at least 0.5 that lies within
            // 12.5 above or 14 below the current height. It also needs 9.5 of headroom at the next
            // column.
            bool onPlatform = foundNonWall && !nonWallIsRegion && nonWallNy >= 0.5f
                && nonWallY - curPos.y <= 12.5f && curPos.y - nonWallY <= 14f
                && HasWalkableHeadroom(new Vector3(nextXZ.x, nonWallY, nextXZ.z), 9.5f);
            float curTerrY = SampleTerrainY(curPos, curPos.y, true);
            // Terrain under the current point becomes the reference only if it is above the entity
            // by at most 35. Example: y 10 with terrain at 30 gives 30. With terrain at 50 the
            // reference stays 10, since 40 > 35.
            float refTerrY = !float.IsNaN(curTerrY) && curTerrY > curPos.y && curTerrY - curPos.y <= 35f ? curTerrY : curPos.y;
            float nextTerrY = SampleTerrainY(nextXZ, refTerrY, true);
            float finalY;

            if (onPlatform)
            {
                // On a platform, terrain poking up to 2.5 through the deck is used instead.
                // Example: deck 20 with terrain 21.5 gives 21.5. With terrain 24 the result is 20.
                finalY = !float.IsNaN(nextTerrY) && nextTerrY > nonWallY && nextTerrY <= nonWallY + 2.5f ? nextTerrY : nonWallY;
            }
            else
            {
                if (nextTerrY > refTerrY + 12.5f) return false;
                // Off a platform, the higher of the non-wall hit and the terrain is used. Rise and
                // drop are both limited to 12.5 from the reference. Example: reference 0, hit 3
                // and terrain 1 give 3.
                finalY = foundNonWall ? Mathf.Max(nonWallY, nextTerrY) : nextTerrY;
                if (finalY > refTerrY + 12.5f) return false;
                if (refTerrY - finalY > 12.5f) return false;
            }

            // Probe four neighbouring points and lift onto a slightly higher flat surface if one is there.
            float cornerCeilY = finalY + 1.45f;
            for (int ci = 0; ci < 4; ci++)
            {
                // The probes sit 1.05 along +X, -X, +Z and -Z. Each ray runs from 4.5 above down
                // to 3.5 below the current result.
                float cornerX = nextXZ.x + (ci == 0 ? 1.05f : ci == 1 ? -1.05f : 0f);
                float cornerZ = nextXZ.z + (ci == 2 ? 1.05f : ci == 3 ? -1.05f : 0f);
                int cornerHits = Physics.RaycastNonAlloc(new Vector3(cornerX, finalY + 4.5f, cornerZ), Vector3.down, _wmHeadroomRayBuf, 8f);
                // Only the first hit left after filtering is judged, in the order the cast returns
                // them. Later probes compare against the raised finalY, but the ceiling stays
                // fixed.
                for (int hi = 0; hi < cornerHits; hi++)
                {
                    RaycastHit cornerHit = _wmHeadroomRayBuf[hi];
                    if (cornerHit.collider == null || cornerHit.collider.isTrigger) continue;
                    if (cornerHit.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (cornerHit.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (cornerHit.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (cornerHit.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    if (!cornerHit.collider.gameObject.name.StartsWith("Region_", StringComparison.Ordinal)
                        && IsNonWalkableObstaclePropName(cornerHit.collider)) continue;
                    if (cornerHit.normal.y >= 0.72f && cornerHit.point.y > finalY && cornerHit.point.y <= cornerCeilY)
                        finalY = cornerHit.point.y;
                    break;
                }
            }

            // This rejects a step that lands within 1 of a non-wall hit whose normal.y is from
            // 0.48 up to, but not including, 0.5.
            if (foundNonWall && nonWallNy < 0.5f && Mathf.Abs(finalY - nonWallY) < 1f)
                return false;

            // Reject steep climbs or drops relative to the horizontal step length.
            float stepDist = Vector2.Distance(new Vector2(curPos.x, curPos.z), new Vector2(nextXZ.x, nextXZ.z));
            // Very short steps and platform steps skip the slope test.
            if (stepDist > 0.35f && !onPlatform)
            {
                // Both the ratio and the absolute change must exceed the limits to reject.
                // Example: a step of 3 with a climb of 8 gives a ratio of 2.67 and is rejected. A
                // climb of 7 (ratio 2.33) passes, since 7 ≤ 7.8.
                if ((finalY - curPos.y) / stepDist > 2.25f && finalY - curPos.y > 7.8f)
                    return false;
                if ((curPos.y - finalY) / stepDist > 2.35f && curPos.y - finalY > 7.5f)
                    return false;
            }

            // Off a platform, a step is rejected where water stands more than 4.8 above the chosen
            // ground.
            if (!onPlatform &&
                ActiveNavGrid != null &&
                ActiveNavGrid.TryGetWaterLevel(nextXZ.x, nextXZ.z, out float waterY) &&
                waterY - finalY > 4.8f)
                return false;

            outY = finalY;
            return true;
        }

        /// <summary>
        /// Dash: walk along the flat direction in short segments up to the desired distance; stop at walls,
        /// blocked nav cells, safe zones (for monsters) or unwalkable steps verified via
        /// <see cref="TrySampleWalkableStep"/>. When stopped short, backs off 1.2m from the obstacle.
        /// </summary>
        public bool ResolveSafeDashPath(Vector3 startPos, Vector3 flatDir, float desiredDist,
            out Vector3 safeDest, out float actualDist, bool isMonster = false)
        {
            // safeDest starts at startPos, so a false return still gives a usable position.
            safeDest = startPos;
            actualDist = 0f;
            // Height is removed before the length check, so a vertical or near-zero direction
            // fails without being normalized.
            flatDir.y = 0f;
            if (flatDir.sqrMagnitude < 0.0001f || desiredDist <= 0.5f) return false;
            flatDir.Normalize();

            Vector3 at = startPos;
            float traveled = 0f;
            const float wallStepLen = 2.5f; // small segments so walls are found early
            const float backOffset = 1.2f;
            // Segments are 2.5 long, and the last one is clamped to desiredDist. Example: a dash
            // of 7 targets 2.5, 5 and 7, giving steps of 2.5, 2.5 and 2.
            int segs = Mathf.CeilToInt(desiredDist / wallStepLen);
            for (int s = 1; s <= segs; s++)
            {
                float want = Mathf.Min(desiredDist, s * wallStepLen);
                float step = want - traveled;
                if (step <= 0.05f) break;
                Vector3 segEnd = at + flatDir * step;
                // A cell flag of 0 at the segment end stops the dash before that segment.
                if (ActiveNavGrid != null && ActiveNavGrid.GetCellFlag(segEnd.x, segEnd.z) == 0)
                    break;
                // Monsters stop before a segment that would end inside the city safe zone.
                if (isMonster && CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, segEnd))
                    break;

                bool blocked = false;
                bool oldBack = Physics.queriesHitBackfaces;
                Physics.queriesHitBackfaces = true;
                try
                {
                    // Two 2.4-radius sphere casts run at 5.2 and 11.5 above the current point.
                    // Each reaches 1.2 past the segment end. The second runs only if the first
                    // found no wall.
                    for (int pass = 0; pass < 2 && !blocked; pass++)
                    {
                        float sy = pass == 0 ? 5.2f : 11.5f;
                        Vector3 o = at + Vector3.up * sy;
                        int nW = Physics.SphereCastNonAlloc(o, 2.4f, flatDir, _wmDashWallBuf, step + 1.2f);
                        for (int wi = 0; wi < nW; wi++)
                        {
                            RaycastHit h = _wmDashWallBuf[wi];
                            if (h.collider == null || h.collider.isTrigger) continue;
                            if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                            if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                            if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                            if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                            // The absolute value also lets ceilings, whose normals point down,
                            // pass as non-walls.
                            if (Mathf.Abs(h.normal.y) >= 0.58f) continue; // steep = wall / door jamb
                            blocked = true;
                            break;
                        }
                    }
                }
                finally
                {
                    Physics.queriesHitBackfaces = oldBack;
                }
                if (blocked) break;

                // Beyond a walkable step, each segment may climb at most 4.6 or drop at most 12.
                // The dash may also never end more than 18 above its start.
                if (!TrySampleWalkableStep(at, segEnd, out float gy, out _) ||
                    gy - at.y > 4.6f || gy - startPos.y > 18f || at.y - gy > 12f)
                    break;
                // The dash point is placed on the sampled ground height, so later segments cast
                // from the new height.
                at = new Vector3(segEnd.x, gy, segEnd.z);
                traveled = want;
            }

            // A dash stopped more than 1 short backs off 1.2 along its path, but only after more
            // than 2.5 of travel. Example: a dash of 10 stopped at 5 ends at 3.8.
            if (traveled < desiredDist - 1f && traveled > 2.5f)
            {
                Vector3 tipOnly = at - flatDir * backOffset;
                // If the back-off point is not walkable, the dash keeps its last reached point and
                // distance.
                if (TrySampleWalkableStep(at, tipOnly, out float tgy, out _))
                {
                    at = new Vector3(tipOnly.x, tgy, tipOnly.z);
                    traveled = Mathf.Max(0f, traveled - backOffset);
                }
            }

            safeDest = at;
            actualDist = traveled;
            // Moving 0.5 or less counts as a failed dash, although safeDest and actualDist are
            // still filled in.
            return traveled > 0.5f;
        }
    }
}

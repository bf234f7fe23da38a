/*
 * Resolves one movement step of the player against level geometry. ResolveSafeStep runs
 * ApplyWallSlide and clamps the result to the current city's region rectangle. It then asks the
 * world manager for a walkable height, retries along rotated and shortened directions if that
 * fails, and otherwise keeps the player in place on the terrain. ApplyWallSlide pushes out of
 * overlapping colliders, then casts the step and slides along blocking walls. IsSolidObstacleHit
 * and IsSolidObstacleCollider decide what counts as a wall, with CanStepUpObstacleHit excusing
 * hits that have a climbable ledge behind them. The physics queries reuse preallocated buffers
 * (_stepProbeHits, _wallHitBuf, _wallOvBuf), so each result set is read before the next query into
 * the same buffer.
 */
using UnityEngine;
using RENSAREN.Core;
using UnityEngine.Profiling;
using UnityEngine.Rendering;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>Degrau/rampa por trás do impacto (meia-capsula alta + CapsuleCast/Raycast do jogador perde no agachado; ex.: Monte Azzy).</summary>
        private bool CanStepUpObstacleHit(RaycastHit h, Vector3 refPos, Vector3 fallbackDir = default)
        {
            // Hits whose point is more than 12.2 above the feet are never steppable; zero-distance
            // hits skip this test because a cast that starts overlapping reports no usable point.
            if (h.distance > 0.001f && h.point.y > refPos.y + 12.2f)
                return false;
            Vector3 n = new Vector3(h.normal.x, 0f, h.normal.z);
            Vector3 away;
            // away points from the hit face into the obstacle, along the step the player is
            // taking; zero-distance overlaps and faces with a near-vertical normal fall back to
            // the flattened move direction, and with neither there is no direction to probe.
            if (n.sqrMagnitude >= 0.01f && h.distance > 0.001f)
            {
                n.Normalize();
                away = -n;
            }
            else if (fallbackDir.sqrMagnitude >= 0.01f)
                away = new Vector3(fallbackDir.x, 0f, fallbackDir.z).normalized;
            else
                return false;
            Vector3 onSurf = h.distance > 0.001f ? h.point : refPos;
            float bestTop = float.NaN;
            // Probe offsets are tried nearest first and the first one that passes all three checks
            // wins, so a close ledge is preferred over a farther one.
            float[] offs = { 1.6f, 3.4f, 6f, 9.2f };
            foreach (float outDist in offs)
            {
                // The drop ray starts 16.5 above the feet and is 18.5 long, so it reaches 2 below
                // the feet.
                Vector3 dropOrigin = new Vector3(onSurf.x + away.x * outDist, refPos.y + 16.5f, onSurf.z + away.z * outDist);
                int nh = Physics.RaycastNonAlloc(dropOrigin, Vector3.down, _stepProbeHits, 18.5f);
                if (nh <= 0) continue;
                float topY = float.NaN;
                for (int i = 0; i < nh; i++)
                {
                    RaycastHit ph = _stepProbeHits[i];
                    if (ph.collider == null || ph.collider.isTrigger) continue;
                    if (ph.collider.transform.IsChildOf(transform)) continue;
                    if (ph.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    // Only faces with normal.y of at least 0.54 count as a top, and the highest
                    // such point in (refPos.y + 0.05, refPos.y + 12.2] is kept, e.g. feet at 10
                    // accept tops from just over 10.05 up to 22.2.
                    if (ph.normal.y < 0.54f) continue;
                    float py = ph.point.y;
                    if (py <= refPos.y + 0.05f || py > refPos.y + 12.2f) continue;
                    if (float.IsNaN(topY) || py > topY) topY = py;
                }
                if (float.IsNaN(topY)) continue;

                Vector3 footTop = new Vector3(dropOrigin.x, topY, dropOrigin.z);
                bool headBlocked = false;
                // Head clearance: a ray from 1.4 above the top up to 11.9 above it must meet no
                // solid, non-character collider. This reuses _stepProbeHits, which is why topY is
                // settled before the cast.
                int ch = Physics.RaycastNonAlloc(footTop + Vector3.up * 1.4f, Vector3.up, _stepProbeHits, 10.5f);
                for (int i = 0; i < ch; i++)
                {
                    RaycastHit ph = _stepProbeHits[i];
                    if (ph.collider == null || ph.collider.isTrigger) continue;
                    if (ph.collider.transform.IsChildOf(transform)) continue;
                    if (ph.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    headBlocked = true;
                    break;
                }
                if (headBlocked) continue;

                bool abutsTallWall = false;
                // A steep face (normal.y < 0.45) within 1.8 further along, 8.5 above the top,
                // means the ledge is only the foot of a taller wall, so this offset is rejected.
                int fh = Physics.RaycastNonAlloc(footTop + Vector3.up * 8.5f, away, _stepProbeHits, 1.8f);
                for (int i = 0; i < fh; i++)
                {
                    RaycastHit ph = _stepProbeHits[i];
                    if (ph.collider == null || ph.collider.isTrigger) continue;
                    if (ph.collider.transform.IsChildOf(transform)) continue;
                    if (ph.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                    if (ph.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    if (ph.normal.y < 0.45f)
                    {
                        abutsTallWall = true;
                        break;
                    }
                }
                if (abutsTallWall) continue;

                bestTop = topY;
                break;
            }
            // bestTop is only used as found or not found; the height itself is not returned.
            return !float.IsNaN(bestTop);
        }

        /// <summary>
        /// Decides whether a cast hit blocks movement. Non-solid and character colliders are
        /// filtered first, then named colliders, bridges, walkable slopes, low geometry and finally
        /// steppable ledges, so the costly step probe runs only for hits that survive every cheaper
        /// test.
        /// </summary>
        private bool IsSolidObstacleHit(RaycastHit h, Vector3 refPos, Vector3 moveDir = default)
        {
            if (h.collider == null || h.collider.isTrigger) return false;
            if (h.collider.transform.IsChildOf(transform)) return false;
            if (h.collider.GetComponentInParent<RensarenWorldLootDrop>() != null) return false;
            if (h.collider.GetComponentInParent<RensarenCompanionController>() != null) return false;
            if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) return false;
            if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) return false;
            if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) return false;
            if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) return false;
            // Colliders named with the Region_ prefix never block, and the trunk collider always
            // blocks regardless of height or slope.
            if (h.collider.gameObject.name.StartsWith("Region_", System.StringComparison.Ordinal)) return false;
            if (h.collider.gameObject.name == "RensarenTrunkCollider") return true;

            // A bridge or walkway blocks only on a steep side face (normal.y < 0.42) hit more than
            // 4.2 above the feet; zero-distance overlaps never block, so standing on the deck does
            // not stop movement.
            if (RensarenWorldManager.IsBridgeOrWalkwayCollider(h.collider))
            {
                if (h.distance <= 0.001f || h.normal.y >= 0.42f) return false;
                if (h.point.y <= refPos.y + 4.2f) return false;
                return true;
            }

            // Faces with normal.y of 0.5 or more are slopes to walk over, not walls.
            if (h.normal.y >= 0.5f) return false;

            // Mounted thresholds are lower. On foot with feet at y = 10, a hit point at 15.8 or
            // below is ignored, and a collider whose bounds top is at 16.4 or below is ignored
            // even if the point is higher.
            bool mounted = RensarenWorldManager.Instance?.CompanionCtrl != null && RensarenWorldManager.Instance.CompanionCtrl.IsMounted;
            float pointClearance = mounted ? 5.2f : 5.8f;
            float boundsClearance = mounted ? 5.6f : 6.4f;
            if (h.distance > 0.001f && h.point.y <= refPos.y + pointClearance) return false;
            if (h.collider != null && h.collider.bounds.max.y <= refPos.y + boundsClearance) return false;
            if (CanStepUpObstacleHit(h, refPos, moveDir)) return false;
            return true;
        }

        /// <summary>
        /// Overlap-query counterpart of IsSolidObstacleHit: with no hit normal or point, it judges
        /// only by type, name and the collider's bounds top against 5.2 above the feet. Bridges and
        /// walkways never count here.
        /// </summary>
        private bool IsSolidObstacleCollider(Collider col, Vector3 refPos)
        {
            if (col == null || col.isTrigger) return false;
            if (col.GetComponentInParent<RensarenCompanionController>() != null) return false;
            if (col.GetComponentInParent<RensarenCompanionActorMarker>() != null) return false;
            if (col.GetComponentInParent<RensarenPlayerController>() != null) return false;
            if (col.GetComponentInParent<RensarenMonsterAI>() != null) return false;
            if (col.GetComponentInParent<RensarenNpcInteractable>() != null) return false;
            if (col.gameObject.name.StartsWith("Region_", System.StringComparison.Ordinal)) return false;
            if (col.gameObject.name == "RensarenTrunkCollider") return true;

            if (RensarenWorldManager.IsBridgeOrWalkwayCollider(col)) return false;

            if (col.bounds.max.y <= refPos.y + 5.2f) return false;
            return true;
        }


        /// <summary>
        /// Moves startPos by up to stepDist along moveDir without entering solid obstacles. It
        /// depenetrates first, then runs at most two cast passes: the first may turn the blocked
        /// remainder into a slide along the wall, and the second carries that slide out. Whatever
        /// is left after a second block is dropped.
        /// </summary>
        private Vector3 ApplyWallSlide(Vector3 startPos, Vector3 moveDir, float stepDist)
        {
            if (stepDist <= 0.0001f || moveDir.sqrMagnitude < 0.0001f) return startPos;
            Vector3 simPos = startPos;
            Vector3 residualMove = moveDir.normalized * stepDist;

            bool mounted = RensarenWorldManager.Instance?.CompanionCtrl != null && RensarenWorldManager.Instance.CompanionCtrl.IsMounted;
            // The mounted capsule is wider and starts lower (4.4 instead of 7.2 or 6.2 above the
            // feet); both shapes top out near 13.5 to 13.8, so low geometry under the capsule base
            // is left to the walkable sampling.
            float r = mounted ? 3.25f : 2.15f;
            Vector3 capBase = simPos + Vector3.up * (mounted ? 4.4f : 7.2f);
            Vector3 capTop = simPos + Vector3.up * 13.8f;
            int oc = Physics.OverlapCapsuleNonAlloc(capBase, capTop, r * 0.92f, _wallOvBuf);
            if (oc > 0)
            {
                Vector3 corrective = Vector3.zero;
                Vector3 pushProbe = simPos + Vector3.up * 8.5f;
                for (int i = 0; i < oc; i++)
                {
                    Collider col = _wallOvBuf[i];
                    if (!IsSolidObstacleCollider(col, simPos)) continue;
                    Vector3 cp;
                    // Collider.ClosestPoint only supports convex mesh colliders, so concave meshes
                    // use the nearest point on their bounding box.
                    if (col is MeshCollider mc && !mc.convex)
                        cp = col.bounds.ClosestPoint(pushProbe);
                    else
                        cp = col.ClosestPoint(pushProbe);
                    Vector3 away = pushProbe - cp;
                    away.y = 0f;
                    // A zero vector means the probe is inside the collider, so the push direction
                    // falls back to pointing away from its bounds centre.
                    if (away.sqrMagnitude < 0.001f)
                    {
                        away = pushProbe - col.bounds.center;
                        away.y = 0f;
                    }
                    if (away.sqrMagnitude > 0.0001f) corrective += away.normalized;
                }
                // Push directions from all overlaps are summed as unit vectors and normalized,
                // then applied with a length of min(0.85 × stepDist, 1.35), e.g. 0.85 for a step
                // of 1 and 1.35 for a step of 2.
                if (corrective.sqrMagnitude > 0.001f)
                    simPos += corrective.normalized * Mathf.Min(stepDist * 0.85f, 1.35f);
            }

            // Back faces are enabled so casts also register the inside faces of meshes. The global
            // flag is restored in finally, so a failing query cannot leave it changed for other
            // code.
            bool oldBack = Physics.queriesHitBackfaces;
            Physics.queriesHitBackfaces = true;

            try
            {
                for (int iter = 0; iter < 2; iter++)
                {
                    float rem = residualMove.magnitude;
                    if (rem < 0.002f) break;
                    Vector3 fwd = residualMove / rem;
                    Vector3 bot = simPos + Vector3.up * (mounted ? 4.4f : 6.2f);
                    Vector3 top = simPos + Vector3.up * 13.5f;

                    // The cast extends 0.9 past the remaining distance, so walls just beyond the
                    // step still give a slide direction.
                    int numHits = Physics.CapsuleCastNonAlloc(bot, top, r, fwd, _wallHitBuf, rem + 0.9f);

                    // If the capsule finds nothing, a thin ray at chest height (8.4) gets a second
                    // chance; with no hits at all the full remainder is applied.
                    if (numHits <= 0)
                    {
                        Vector3 rayOrigin = simPos + Vector3.up * 8.4f;
                        numHits = Physics.RaycastNonAlloc(rayOrigin, fwd, _wallHitBuf, rem + r + 0.4f);
                        if (numHits <= 0)
                        {
                            simPos += residualMove;
                            break;
                        }
                    }

                    // Hits are read from _wallHitBuf by index during the loop below, so nothing
                    // called inside it may query into that buffer; the probes use _stepProbeHits
                    // instead.
                    SortRaycastHitsByDistance(_wallHitBuf, numHits);

                    bool resolved = false;
                    for (int i = 0; i < numHits; i++)
                    {
                        RaycastHit h = _wallHitBuf[i];
                        if (!IsSolidObstacleHit(h, simPos, fwd)) continue;

                        Vector3 wn;
                        // A zero-distance hit means the cast started touching the collider, so its
                        // normal is not used and a wall direction is derived instead.
                        if (h.distance <= 0.001f)
                        {
                            bool sideOk = false;
                            wn = Vector3.zero;
                            // Back up 2.4 against the move and cast forward at two heights; the
                            // first positive-distance hit on the same collider supplies a
                            // horizontal normal, flipped to face against the move.
                            Vector3 back = simPos - fwd * 2.4f;
                            float[] dropHeights = { 8.4f, 4.5f };
                            for (int di = 0; di < dropHeights.Length && !sideOk; di++)
                            {
                                Vector3 o = back + Vector3.up * dropHeights[di];
                                int nh = Physics.RaycastNonAlloc(o, fwd, _stepProbeHits, rem + r + 3f);
                                if (nh <= 0) continue;
                                SortRaycastHitsByDistance(_stepProbeHits, nh);
                                for (int j = 0; j < nh; j++)
                                {
                                    RaycastHit q = _stepProbeHits[j];
                                    if (q.collider != h.collider) continue;
                                    if (q.distance <= 0.01f) continue;
                                    Vector3 a = new Vector3(q.normal.x, 0f, q.normal.z);
                                    if (a.sqrMagnitude <= 0.0004f) continue;
                                    a.Normalize();
                                    if (Vector3.Dot(fwd, a) > 0f) a = -a;
                                    wn = a;
                                    sideOk = true;
                                    break;
                                }
                            }
                            if (sideOk) { }
                            else
                            {
                                Vector3 pPush = simPos + Vector3.up * 8.5f;
                                // For a concave mesh a short forward ray must confirm the mesh is
                                // really ahead; otherwise the hit is skipped, and when confirmed
                                // the wall is treated as facing straight back at the move.
                                bool useBoundsPush = h.collider is MeshCollider mc && !mc.convex;
                                if (useBoundsPush)
                                {
                                    int np = Physics.RaycastNonAlloc(pPush, fwd, _stepProbeHits, r + 1.8f);
                                    bool rayHitMesh = false;
                                    for (int q = 0; q < np; q++)
                                    {
                                        if (_stepProbeHits[q].collider == h.collider && _stepProbeHits[q].distance > 0.01f)
                                        {
                                            rayHitMesh = true;
                                            break;
                                        }
                                    }
                                    if (!rayHitMesh) continue;
                                    wn = -fwd;
                                }
                                else
                                {
                                    Vector3 cp = h.collider.ClosestPoint(pPush);
                                    wn = pPush - cp;
                                    wn.y = 0f;
                                    if (wn.sqrMagnitude < 0.0004f)
                                    {
                                        wn = pPush - h.collider.bounds.center;
                                        wn.y = 0f;
                                    }
                                    if (wn.sqrMagnitude < 0.0004f)
                                        wn = -fwd;
                                    else
                                        wn.Normalize();
                                    // The obstacle must lie in front: a push direction that does
                                    // not oppose fwd by more than 0.08 means the collider is
                                    // beside or behind, so the hit is skipped.
                                    if (Vector3.Dot(fwd, wn) >= -0.08f) continue;
                                }
                            }
                        }
                        else
                        {
                            wn = new Vector3(h.normal.x, 0f, h.normal.z);
                            if (wn.sqrMagnitude < 0.0001f) continue;
                            wn.Normalize();
                            // The flattened normal is flipped to oppose the move so the projection
                            // below always removes the into-wall component.
                            if (Vector3.Dot(fwd, wn) > 0f) wn = -wn;
                        }

                        // Example: rem = 1, hit at 0.5, so move 0.2 (0.3 skin) and leftover 0.8.
                        // Head-on, wn = -fwd and the slide is zero; at 45° to a wall with wn =
                        // (-1,0,0), 0.8 × (0.707,0,0.707) projects to about (0,0,0.566).
                        if (Vector3.Dot(fwd, wn) < -0.02f)
                        {
                            resolved = true;
                            float safeToHit = Mathf.Max(0f, h.distance - 0.3f);
                            if (safeToHit > 0.005f)
                                simPos += fwd * Mathf.Min(safeToHit, rem);
                            float leftover = Mathf.Max(0f, rem - safeToHit);

                            Vector3 slidePart = Vector3.ProjectOnPlane(fwd * leftover, wn);
                            slidePart.y = 0f;
                            residualMove = slidePart;
                            break;
                        }
                    }

                    // No hit qualified as a wall, so the rest of the move is taken unchanged.
                    if (!resolved)
                    {
                        simPos += residualMove;
                        break;
                    }
                }
            }
            finally
            {
                Physics.queriesHitBackfaces = oldBack;
            }

            return simPos;
        }

        private Vector3 ClampToCityBounds(RensarenCityDef city, Vector3 p)
        {
            if (city == null) return p;
            // Region rectangle relative to the city's origin region, inset by 12: with originRx =
            // minRx = 0 and maxRx = 2, x is kept within [12, 5748].
            const float regionWorldSize = 1920f;
            const float edgeInset = 12f;
            float minX = (city.minRx - city.originRx) * regionWorldSize + edgeInset;
            float maxX = (city.maxRx - city.originRx + 1) * regionWorldSize - edgeInset;
            float minZ = (city.minRy - city.originRy) * regionWorldSize + edgeInset;
            float maxZ = (city.maxRy - city.originRy + 1) * regionWorldSize - edgeInset;
            p.x = Mathf.Clamp(p.x, minX, maxX);
            p.z = Mathf.Clamp(p.z, minZ, maxZ);
            return p;
        }

        // Wall sliding: push out of overlaps, cast the full remaining step, then slide along planes when blocked.
        private Vector3 ResolveSafeStep(RensarenWorldManager wm, Vector3 startPos, Vector3 moveDir, float stepDist)
        {
            var city = wm?.CurrentCity;
            Vector3 simPos = ClampToCityBounds(city, ApplyWallSlide(startPos, moveDir, stepDist));

            // The walkable sample decides the final height; without a world manager every attempt
            // falls through to the terrain fallback.
            if (wm != null
                && wm.TrySampleWalkableStep(startPos, simPos, out float wy, out _))
            {
                simPos.y = wy;
                return simPos;
            }

            Vector3 flat = new Vector3(moveDir.x, 0f, moveDir.z);
            if (flat.sqrMagnitude > 0.001f)
            {
                flat.Normalize();
                // Each probe angle is tried in order and the first walkable result is returned, so
                // earlier entries in _slideProbeAngles take priority.
                for (int ai = 0; ai < _slideProbeAngles.Length; ai++)
                {
                    float ang = _slideProbeAngles[ai];
                    Vector3 tryDir = Quaternion.Euler(0f, ang, 0f) * flat;
                    // The step is shortened by the angle's cosine, clamped to [0.35, 0.92]: 0°
                    // gives 0.92 × stepDist, 30° about 0.866 × stepDist and 80° the floor of 0.35
                    // × stepDist.
                    float tryDist = stepDist * Mathf.Clamp(Mathf.Cos(ang * Mathf.Deg2Rad), 0.35f, 0.92f);
                    Vector3 attempt = ClampToCityBounds(city, ApplyWallSlide(startPos, tryDir, tryDist));
                    if (wm != null
                        && wm.TrySampleWalkableStep(startPos, attempt, out float aY, out _))
                    {
                        attempt.y = aY;
                        return attempt;
                    }
                }
            }

            // Nothing walkable: stay at the start position, never lower than the sampled terrain
            // height.
            float fallbackY = RensarenWorldManager.SampleTerrainY(startPos, startPos.y, true);
            return new Vector3(startPos.x, Mathf.Max(startPos.y, fallbackY), startPos.z);
        }
    }
}

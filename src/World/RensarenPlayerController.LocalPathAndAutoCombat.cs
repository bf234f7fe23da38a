/*
 * Plans short movement paths around physics obstacles, turns player commands into movement state,
 * and picks support skills for the auto-combat bot to cast. TryBuildLocalPhysicsPath first tries a
 * straight line through HasClearPhysicsLine. That method samples ground heights along the line and
 * checks each segment with IsLocalEdgeClear. If the line is blocked, the method runs a bounded A*
 * search over a temporary grid and then shortens the resulting cell chain into waypoints. The
 * movement commands share the _hasDestination, _approachTarget*, _onArriveAction and
 * _isAutoPatrolWalk fields, and each command resets them before planning. For support casting,
 * CanAutoCastWithConfiguredWeapons and CanAutoCastSkill only test a skill,
 * PrepareAutoWeaponForSkill may swap weapons, and _autoSkillCastAt spaces the casts apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Decides whether a body can move in a straight horizontal line from a to b. A ray pair is
        /// tested in both directions at the lower of the two heights. A capsule sweep is added only
        /// when the radius is above 0.25. The start-escape mode ignores obstacles the body already
        /// overlaps at a.
        /// </summary>
        private bool IsLocalEdgeClear(Vector3 a, Vector3 b, float radius, bool isStartEscape = false)
        {
            Vector3 delta = new Vector3(b.x - a.x, 0f, b.z - a.z);
            float dist = delta.magnitude;
            // Segments shorter than 0.25 units horizontally are treated as clear without any
            // physics query.
            if (dist < 0.25f) return true;
            // The lower endpoint height is used so that both the rays and the capsule sweep start
            // from the same ground level even on slopes.
            float y = Mathf.Min(a.y, b.y);
            if (IsRayPairBlocked(a, b, y)) return false;
            // The reverse test also catches a surface seen from only one side, such as a
            // single-sided collider, which the forward test alone could miss.
            if (IsRayPairBlocked(b, a, y)) return false;
            if (radius > 0.25f)
            {
                Vector3 direction = delta / dist;
                // In escape mode the sweep starts a little ahead of a: a quarter of the segment,
                // capped at 0.85. For example, dist 2 gives castStart 0.5 and castDistance 1.5,
                // while dist 10 gives castStart 0.85 and castDistance 9.15.
                float castStart = isStartEscape ? Mathf.Min(0.85f, dist * 0.25f) : 0f;
                // The 0.1 floor keeps the sweep length positive even when castStart eats most of a
                // short segment.
                float castDistance = Mathf.Max(0.1f, dist - castStart);
                Vector3 from = new Vector3(a.x + direction.x * castStart, y, a.z + direction.z * castStart);
                // The capsule's axis runs from 5.8 to 13 units above the sampled height, so its
                // lowest reach is 5.8 minus the radius. The hit count is limited by the shared
                // _navHitBuf length, and any call to this method overwrites that buffer.
                int count = Physics.CapsuleCastNonAlloc(from + Vector3.up * 5.8f, from + Vector3.up * 13f, radius, direction, _navHitBuf, castDistance);
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = _navHitBuf[i];
                    // Unity reports distance 0 for colliders overlapping at the sweep's start. In
                    // escape mode those hits are skipped so the body is not blocked by what it
                    // already stands in.
                    if (isStartEscape && hit.distance <= 0.001f) continue;
                    // A single hit that IsSolidObstacleHit accepts fails the whole edge. Other
                    // hits are ignored.
                    if (IsSolidObstacleHit(hit, from, default)) return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for a nearby open point to step to when the player is boxed in. Each of 12
        /// headings relative to the goal direction is walked in steps of 10, 18, 26 and 34 units,
        /// stopping at the first step that fails. Each heading is scored as reach + 18 if the end
        /// is open + 6 × alignment with the goal. For example, a 90° heading reaching 34 in open
        /// space scores 52, and a straight-ahead heading reaching 18 scores 24. The method returns
        /// false, leaving escapePt at start, if no heading clears its first step.
        /// </summary>
        private bool TryFindOpenEscapePoint(Vector3 start, Vector3 towardGoal, RensarenWorldManager wm, out Vector3 escapePt)
        {
            escapePt = start;
            Vector3 away = towardGoal - start;
            away.y = 0f;
            // If the goal lies within 0.1 units of the start horizontally, the character's visual
            // facing is used instead.
            if (away.sqrMagnitude < 0.01f) away = VisualForward;
            away.y = 0f;
            // If the facing is also flat or zero, the method falls back to world forward so that
            // the rotations below always have a unit vector.
            away = away.sqrMagnitude > 0.001f ? away.normalized : Vector3.forward;

            // Side headings come first, and the strict greater-than below keeps the earliest
            // heading on a tie, so 90° beats -90° at equal scores.
            float[] angles = { 90f, -90f, 60f, -60f, 120f, -120f, 150f, -150f, 180f, 30f, -30f, 0f };
            float bestScore = float.NegativeInfinity;
            bool found = false;
            for (int a = 0; a < angles.Length; a++)
            {
                Vector3 dir = Quaternion.Euler(0f, angles[a], 0f) * away;
                float reached = 0f;
                Vector3 reachedPoint = start;
                for (float d = 10f; d <= 36f; d += 8f)
                {
                    Vector3 candidate = start + dir * d;
                    // A nav-grid cell flag of 0 ends this heading. Without an active grid, only
                    // the physics checks apply.
                    if (wm?.ActiveNavGrid != null && wm.ActiveNavGrid.GetCellFlag(candidate.x, candidate.z) == 0) break;
                    candidate.y = SampleLocalNavGroundY(candidate.x, candidate.z, start.y, wm);
                    // Every height is compared with the start, not with the previous step, so a
                    // heading stops once it climbs or drops more than 9 units overall.
                    if (Mathf.Abs(candidate.y - start.y) > 9f) break;
                    // Each candidate is tested from the start itself rather than from the previous
                    // step, with the escape sweep so that the player's own overlap is ignored.
                    if (!IsLocalEdgeClear(start, candidate, 1.35f, true)) break;
                    if (IsLocalPointBlocked(candidate, 1.85f)) break;
                    reached = d;
                    reachedPoint = candidate;
                }
                // A heading that failed even at 10 units is not considered.
                if (reached < 10f) continue;
                // The open bonus needs a 4.5-unit clearance at the end point. That is stricter
                // than the 1.85 used while stepping.
                bool open = !IsLocalPointBlocked(reachedPoint, 4.5f);
                float score = reached + (open ? 18f : 0f) + Vector3.Dot(dir, away) * 6f;
                if (score > bestScore) { bestScore = score; escapePt = reachedPoint; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Checks whether a walkable straight line exists from a to b by sampling ground points
        /// about every 18 units, with 1 to 64 samples. For dist 50 there are 3 samples, at t = 1/3,
        /// 2/3 and 1. Past 1152 units the 64-sample cap makes the segments longer than 18. Each
        /// sample's height feeds the next sample as its reference, so the line follows terrain step
        /// by step. Lines shorter than 1 unit pass without checks.
        /// </summary>
        private bool HasClearPhysicsLine(Vector3 a, Vector3 b, float radius, RensarenWorldManager wm)
        {
            float dist = HorizontalDist(a, b);
            if (dist < 1f) return true;
            int samples = Mathf.Clamp(Mathf.CeilToInt(dist / 18f), 1, 64);
            Vector3 prev = a;
            for (int i = 1; i <= samples; i++)
            {
                float t = (float)i / samples;
                float px = Mathf.Lerp(a.x, b.x, t);
                float pz = Mathf.Lerp(a.z, b.z, t);
                float groundY;
                bool bridgeSurface = false;
                // A bridge surface near the previous height takes priority, and the nav-grid flag
                // and water checks apply only when no bridge is found.
                if (TrySampleBridgeGroundY(px, pz, prev.y, out float bridgeY))
                {
                    groundY = bridgeY;
                    bridgeSurface = true;
                }
                else
                {
                    if (wm?.ActiveNavGrid != null && wm.ActiveNavGrid.GetCellFlag(px, pz) == 0) return false;
                    groundY = SampleLocalNavGroundY(px, pz, prev.y, wm);
                    // The line fails where the water surface is more than 4.2 units above the
                    // sampled ground.
                    if (wm?.ActiveNavGrid != null && wm.ActiveNavGrid.TryGetWaterLevel(px, pz, out float waterY) &&
                        waterY - groundY > 4.2f)
                        return false;
                }
                // Each height step is measured from the previous sample, not from a, and may be up
                // to 16 units on bridges and 11.5 elsewhere.
                if (Mathf.Abs(groundY - prev.y) > (bridgeSurface ? 16f : 11.5f)) return false;
                Vector3 current = new Vector3(px, groundY, pz);
                // Only the first segment uses escape mode, since only that one starts at the
                // mover's own position.
                if (!IsLocalEdgeClear(prev, current, radius, i == 1)) return false;
                prev = current;
            }
            return true;
        }

        /// <summary>
        /// Builds waypoints from start to goal. Short or directly clear trips give the goal as the
        /// only waypoint. Otherwise an A* search runs on a temporary grid padded around both
        /// points, stops at the goal cell or after an expansion budget, and falls back to the
        /// expanded cell closest to the goal. The chain of cells is then shortened by line-of-sight
        /// skipping. reachedExactGoal is true only when the goal cell itself was reached.
        /// </summary>
        private bool TryBuildLocalPhysicsPath(Vector3 start, Vector3 goal, RensarenWorldManager wm, List<Vector3> outWaypoints, out bool reachedExactGoal, bool wideBypass = false)
        {
            outWaypoints.Clear();
            reachedExactGoal = false;
            float dist = HorizontalDist(start, goal);
            // Trips under 6 units skip every check and are accepted as-is.
            if (dist < 6f || HasClearPhysicsLine(start, goal, 2.25f, wm))
            {
                outWaypoints.Add(goal);
                reachedExactGoal = true;
                return true;
            }

            // The padding grows with trip length within clamps. For a normal 400-unit trip, 400 ×
            // 0.58 = 232 is raised to 280. A wide bypass uses 680 to 860 so the search can detour
            // much further.
            float pad = wideBypass ? Mathf.Clamp(dist * 0.85f, 680f, 860f) : Mathf.Clamp(dist * 0.58f, 280f, 420f);
            float minLocalX = Mathf.Min(start.x, goal.x) - pad;
            float maxLocalX = Mathf.Max(start.x, goal.x) + pad;
            float minLocalZ = Mathf.Min(start.z, goal.z) - pad;
            float maxLocalZ = Mathf.Max(start.z, goal.z) + pad;
            float span = Mathf.Max(maxLocalX - minLocalX, maxLocalZ - minLocalZ);
            // The cell size aims for about 150 to 155 cells across the larger side. For a 400-unit
            // trip along x, span = 400 + 560 = 960, and 960 / 155 gives a cell of about 6.19.
            float cell = wideBypass ? Mathf.Clamp(span / 150f, 11f, 15.5f) : Mathf.Clamp(span / 155f, 5.5f, 8.5f);
            // The start cell is kept at least 4 cells from the low edge. Continuing the example,
            // round(280 / 6.19) = 45.
            int originCellX = Mathf.Clamp(Mathf.RoundToInt((start.x - minLocalX) / cell), 4, 176);
            int originCellZ = Mathf.Clamp(Mathf.RoundToInt((start.z - minLocalZ) / cell), 4, 176);
            // The grid origin is placed so that the start lies exactly on a cell coordinate, so
            // the first expansion begins from the true start position.
            float minX = start.x - originCellX * cell;
            float minZ = start.z - originCellZ * cell;
            // The width covers the far padded edge plus 2 cells, and is at least 8 cells past the
            // start and at most 184. In the example, ceil(958.6 / 6.19) + 2 = 157.
            int gw = Mathf.Clamp(Mathf.CeilToInt((maxLocalX - minX) / cell) + 2, originCellX + 8, 184);
            int gh = Mathf.Clamp(Mathf.CeilToInt((maxLocalZ - minZ) / cell) + 2, originCellZ + 8, 184);
            int count = gw * gh;
            // These are per-cell arrays indexed z × gw + x. Here, state values below 2 are
            // unwalkable, 3 or more are cheaper to cross, and 4 marks a bridge.
            byte[] state = new byte[count];
            float[] cellY = new float[count];
            float[] gCost = new float[count];
            int[] parent = new int[count];
            bool[] discovered = new bool[count];

            int startIdx = originCellZ * gw + originCellX;
            // The start cell is seeded as walkable so the search can always leave it, whatever
            // lies under the player.
            state[startIdx] = 2;
            cellY[startIdx] = start.y;
            int originalGoalCellX = ToLocalPhysicsCellX(goal.x);
            int originalGoalCellZ = ToLocalPhysicsCellZ(goal.z);
            float goalY = SampleLocalNavGroundY(goal.x, goal.z, start.y, wm);
            Vector3 exactGoal = new Vector3(goal.x, goalY, goal.z);
            // The goal cell may be moved to a nearby reachable cell, and if none can be chosen the
            // planner gives up.
            if (!TryResolveLocalPhysicsGoal(originalGoalCellX, originalGoalCellZ, exactGoal,
                out int goalCellX, out int goalCellZ))
                return false;
            int goalIdx = goalCellZ * gw + goalCellX;
            // When the resolved goal shares the start's cell, the exact goal is the only waypoint.
            if (startIdx == goalIdx) { outWaypoints.Add(exactGoal); reachedExactGoal = true; return true; }

            // The open set is a fixed-capacity binary heap of node indices with their f values.
            int[] heapNode = new int[24576];
            float[] heapF = new float[24576];
            int heapCount = 0;
            discovered[startIdx] = true;
            gCost[startIdx] = 0f;
            parent[startIdx] = -1;
            // The heuristic is the straight-line cell distance scaled by 0.85. Step costs here
            // range from 0.82 to about 1.84 per move.
            PushLocalPhysicsHeap(startIdx, Mathf.Sqrt((goalCellX - originCellX) * (goalCellX - originCellX) + (goalCellZ - originCellZ) * (goalCellZ - originCellZ)) * 0.85f);

            int bestIdx = startIdx;
            // This is kept as a squared distance because it is only compared, never added to
            // costs.
            float bestRemaining = (goalCellX - originCellX) * (goalCellX - originCellX) + (goalCellZ - originCellZ) * (goalCellZ - originCellZ);
            bool foundTarget = false;
            int expanded = 0;
            // This caps the number of cells popped, so a blocked or huge search ends with the best
            // partial path instead of running on.
            int expansionBudget = wideBypass ? 18500 : 15500;
            // The first 4 offsets are axial moves with cost 1, and the last 4 are diagonals with
            // cost √2.
            int[] dxs = { -1, 1, 0, 0, -1, 1, -1, 1 };
            int[] dzs = { 0, 0, -1, 1, -1, -1, 1, 1 };
            float[] costs = { 1f, 1f, 1f, 1f, 1.4142f, 1.4142f, 1.4142f, 1.4142f };
            while (heapCount > 0 && expanded < expansionBudget)
            {
                int current = PopLocalPhysicsHeap();
                expanded++;
                // The goal is confirmed only when popped, not when pushed, as usual for A*.
                if (current == goalIdx) { foundTarget = true; break; }
                int cx = current % gw, cz = current / gw;
                float cY = cellY[current];
                Vector3 currentPos = ResolveLocalPhysicsCellPosition(cx, cz, cY);
                float remaining = (goalCellX - cx) * (goalCellX - cx) + (goalCellZ - cz) * (goalCellZ - cz);
                // This records the expanded cell nearest the goal, to be used if the budget runs
                // out or the heap empties first.
                if (remaining < bestRemaining) { bestRemaining = remaining; bestIdx = current; }
                bool isStart = current == startIdx;
                float currentCost = gCost[current];
                for (int i = 0; i < 8; i++)
                {
                    int nx = cx + dxs[i], nz = cz + dzs[i];
                    if (nx < 0 || nx >= gw || nz < 0 || nz >= gh) continue;
                    // Neighbour cells are classified against the current cell's height, so the
                    // same cell can rate differently from different sides.
                    byte nState = GetLocalPhysicsState(nx, nz, cY);
                    if (nState < 2) continue;
                    // Diagonal moves may not cut corners: both orthogonal cells must be walkable.
                    // The start cell is exempt so the player can slip out of a tight spot.
                    if (i >= 4 && !isStart && (GetLocalPhysicsState(nx, cz, cY) < 2 || GetLocalPhysicsState(cx, nz, cY) < 2)) continue;
                    int neighbor = nz * gw + nx;
                    float nY = cellY[neighbor];
                    // Bridge limits apply when either end is a bridge. The current cell's state is
                    // read from the stored array.
                    bool bridgeCell = nState == 4 || state[current] == 4;
                    float deltaY = nY - cY;
                    // Off bridges the climb may be up to 9.5 and the drop up to 8.5. Bridges allow
                    // 16 either way.
                    if (!bridgeCell && (deltaY > 9.5f || deltaY < -8.5f)) continue;
                    if (bridgeCell && Mathf.Abs(deltaY) > 16f) continue;
                    Vector3 neighborPos = ResolveLocalPhysicsCellPosition(nx, nz, nY);
                    // The start edge uses the small escape sweep, bridges a slightly smaller
                    // radius, and other edges the full 1.7 radius.
                    if (!IsLocalEdgeClear(currentPos, neighborPos, isStart ? 1.35f : (bridgeCell ? 1.45f : 1.7f), isStart)) continue;
                    // Cells rated 3 or higher cost 0.82 per unit, and the rest cost 1.3. For
                    // example, a diagonal into a state-2 cell costs 1.4142 × 1.3 ≈ 1.84.
                    float weightedCost = nState >= 3 ? 0.82f : 1.3f;
                    float tentative = currentCost + costs[i] * weightedCost;
                    // There is no closed set. A cell found again more cheaply is pushed again, its
                    // older heap entry is later popped and re-expanded, and each pop counts
                    // against the budget.
                    if (discovered[neighbor] && tentative >= gCost[neighbor]) continue;
                    discovered[neighbor] = true;
                    gCost[neighbor] = tentative;
                    parent[neighbor] = current;
                    float neighborRemaining = Mathf.Sqrt((goalCellX - nx) * (goalCellX - nx) + (goalCellZ - nz) * (goalCellZ - nz)) * 0.85f;
                    PushLocalPhysicsHeap(neighbor, tentative + neighborRemaining);
                }
            }

            // Without the goal, the partial path ends at the expanded cell closest to the goal.
            int bestPathIndex = foundTarget ? goalIdx : bestIdx;
            reachedExactGoal = foundTarget;
            // If no expanded cell came closer than the start, there is nothing useful to walk, so
            // the planner returns false.
            if (bestPathIndex == startIdx) return false;
            List<Vector3> path = new List<Vector3>(160);
            int pathCursor = bestPathIndex;
            int pathSteps = 0;
            // The loop walks parent links back to the start, whose parent is -1. The 1536-step cap
            // bounds the loop even if the links were to form a cycle.
            while (pathCursor >= 0 && pathCursor != startIdx && pathSteps++ < 1536)
            {
                path.Add(ResolveLocalPhysicsCellPosition(pathCursor % gw, pathCursor / gw, cellY[pathCursor]));
                pathCursor = parent[pathCursor];
            }
            path.Add(start);
            // After reversing, path[0] is the real start and the last entry is the chosen end
            // cell.
            path.Reverse();

            // Aim at the player-clicked coordinate only when the planner reached
            // its final cell. It may remain unreachable because the ray is blocked.
            if (foundTarget && IsLocalEdgeClear(path[path.Count - 1], exactGoal, 1.35f, true))
                path[path.Count - 1] = exactGoal;

            // This shortens the path. From each point it tests up to 18 points ahead, farthest
            // first, and jumps to the first one with a clear 2.25-radius line, or else to the next
            // point. For example, from point 0 of 30, if point 12 is the farthest clear one,
            // path[12] becomes a waypoint and the scan resumes at 12. The start itself is never
            // emitted.
            for (int i = 0; i < path.Count - 1; )
            {
                int next = i + 1;
                for (int j = Mathf.Min(path.Count - 1, i + 18); j > i + 1; j--)
                {
                    if (HasClearPhysicsLine(path[i], path[j], 2.25f, wm))
                    {
                        next = j;
                        break;
                    }
                }
                outWaypoints.Add(path[next]);
                i = next;
            }

            // Every emitted waypoint comes from the shortened path, and the last one is always the
            // path's final point.
            return outWaypoints.Count > 0;

            // The search's helpers work on one PathGrid view of its grid; the heap ones also carry
            // the open set's count back into heapCount.
            PathGrid Grid() => new PathGrid { minX = minX, cell = cell, gw = gw, minZ = minZ, gh = gh, state = state, cellY = cellY, wm = wm, wideBypass = wideBypass };
            // Each helper builds a fresh PathGrid from the current locals and passes it by ref.
            // The arrays are shared, while scalar fields only live for that one call.
            int ToLocalPhysicsCellX(float x) { PathGrid g = Grid(); return NavCellX(x, ref g); }
            int ToLocalPhysicsCellZ(float z) { PathGrid g = Grid(); return NavCellZ(z, ref g); }
            bool TryResolveLocalPhysicsGoal(int ox, int oz, Vector3 exact, out int fx, out int fz) { PathGrid g = Grid(); return TryResolvePathSelectTarget(ox, oz, exact, out fx, out fz, ref g); }
            byte GetLocalPhysicsState(int x, int z, float refY) { PathGrid g = Grid(); return ClassifyNavCell(x, z, refY, ref g); }
            Vector3 ResolveLocalPhysicsCellPosition(int x, int z, float y) { PathGrid g = Grid(); return NavCellToWorld(x, z, y, ref g); }
            // The heap arrays are shared, but the count is a plain int, so it is copied into the
            // struct and written back after each push or pop to keep heapCount in step.
            void PushLocalPhysicsHeap(int node, float f)
            {
                PathGrid g = Grid();
                g.heapNode = heapNode; g.heapF = heapF; g.heapCount = heapCount;
                MinHeapPush(node, f, ref g);
                heapCount = g.heapCount;
            }
            int PopLocalPhysicsHeap()
            {
                PathGrid g = Grid();
                g.heapNode = heapNode; g.heapF = heapF; g.heapCount = heapCount;
                int top = MinHeapPop(ref g);
                heapCount = g.heapCount;
                return top;
            }
        }

        /// <summary>Set a PC movement destination.</summary>
        public void SetMoveDestination(Vector3 dest)
        {
            // Commands from a dead player are ignored, and BlockIfInStall can veto movement.
            if (Stats != null && Stats.IsDead) return;
            if (BlockIfInStall()) return; // Gian hàng mở, khóa di chuyển
            Stats.IsSitting = false;

            // A plain move command cancels auto-attack, any approach target and any pending
            // arrival callback, and resets the stop distance to 2.5.
            _autoAttackTarget = null;
            _approachTargetMob = null;
            _approachTargetNpc = null;
            _approachStopDist = 2.5f;
            _onArriveAction = null;
            _isAutoPatrolWalk = false;
            _hasDestination = true;

            PlanMovePathTo(dest, true);
        }

        /// <summary>AUTO-PATROL / tidy-return moves use normal SetMoveDestination,
        /// then mark the walk as an auto-patrol walk.</summary>
        private void SetAutoPatrolDestination(Vector3 dest)
        {
            // SetMoveDestination clears the patrol flag, so the flag must be set after that call,
            // not before.
            SetMoveDestination(dest);
            _isAutoPatrolWalk = true;
        }

        /// <summary>P3.6: Request movement to a target position and run a ONE-SHOT success callback when the player arrives within stopDist radius.</summary>
        public void ApproachTarget(Vector3 targetPos, float stopDist, Action onArrive)
        {
            if (Stats != null && Stats.IsDead) return;
            if (BlockIfInStall()) return;
            Stats.IsSitting = false;

            // Unlike SetMoveDestination, this keeps the auto-attack target.
            _approachTargetMob = null;
            _approachTargetNpc = null;
            // The arrival radius is at least 4. For example, a stopDist of 2 becomes 4.
            _approachStopDist = Mathf.Max(4f, stopDist);
            _onArriveAction = onArrive;
            _isAutoPatrolWalk = false;

            _hasDestination = true;
            PlanMovePathTo(targetPos, true);
        }

        /// <summary>AUTO-HUNT move variant — approach a LIVE monster. For close movement
        /// the destination is set straight to the mob's current position. When the target
        /// is distant, use the normal long-route planner.</summary>
        /// <param name="stopDist">Arrival radius before _onArriveAction fires (usually weapon skill/attack range).</param>
        public void ApproachTarget(RensarenMonsterAI mob, float stopDist, Action onArrive = null)
        {
            if (Stats != null && Stats.IsDead) return;
            if (BlockIfInStall()) return;
            // A missing or dead mob ends the request before any state changes.
            if (mob == null || mob.IsDead) return;
            Stats.IsSitting = false;

            _isAutoPatrolWalk = false;
            _approachTargetMob = mob;
            _approachTargetNpc = null;
            _approachStopDist = Mathf.Max(4f, stopDist);
            _onArriveAction = onArrive;
            _hasDestination = true;

            // Mobs more than 65 units away horizontally go through the full route planner.
            if (HorizontalDist(base.transform.position, mob.transform.position) > 65f)
            {
                PlanMovePathTo(mob.transform.position, true);
                return;
            }

            // For near mobs, the planned route is dropped and both destinations are set to the
            // mob's position at the time of this call.
            _navWaypoints.Clear();
            _navWaypointIdx = 0;
            _moveDest  = mob.transform.position;
            _navFinalDest = mob.transform.position;
        }

        /// <summary>Cancel current movement and stop auto-run and follow.</summary>
        public void CancelMovement()
        {
            // This leaves _autoAttackTarget as it is, and only movement, approach and arrival
            // state are reset.
            _hasDestination = false;
            _isAutoPatrolWalk = false;
            _navWaypoints.Clear();
            _navWaypointIdx = 0;
            _navStuckTimer = 0f;
            _onArriveAction = null;
            _approachTargetMob = null;
            _approachTargetNpc = null;

            IsAutoRunning = false;
            IsFollowingTarget = false;
        }

        /// <summary>Toggle auto-run mode (auto-move forward when no mouse/key input).</summary>
        public void ToggleAutoRun()
        {
            if (Stats != null && Stats.IsDead) return;
            IsAutoRunning = !IsAutoRunning;
            // Turning auto-run on drops follow mode, any destination and the auto-attack target.
            // Turning it off only clears the flag.
            if (IsAutoRunning)
            {
                IsFollowingTarget = false;
                _hasDestination = false;
                _autoAttackTarget = null;
                Stats.IsSitting = false;
            }
            RensarenWorldManager.Instance?.Hud?.ShowToast(
                IsAutoRunning ? "Đã bật Tự chạy." : "Đã tắt Tự chạy.", true);
        }

        /// <summary>Toggle follow mode (stops at a distance from selected monster or NPC).</summary>
        public void ToggleFollowTarget()
        {
            if (Stats != null && Stats.IsDead) return;
            if (IsFollowingTarget)
            {
                IsFollowingTarget = false;
                RensarenWorldManager.Instance?.Hud?.ShowToast("Đã dừng Đi theo mục tiêu.", true);
            }
            else
            {
                // Follow mode needs a selected monster or NPC, and the request stops here with a
                // toast if neither is set.
                if (SelectedMonster == null && SelectedNpc == null)
                {
                    RensarenWorldManager.Instance?.Hud?.ShowToast("Hãy chọn một mục tiêu hoặc NPC trước khi Đi theo!", true);
                    return;
                }
                IsAutoRunning = false;
                IsFollowingTarget = true;
                Stats.IsSitting = false;
                // A selected monster takes priority over a selected NPC for the displayed name.
                string name = SelectedMonster != null ? SelectedMonster.Def.name : SelectedNpc.NpcDef.name;
                RensarenWorldManager.Instance?.Hud?.ShowToast($"Đang đi theo {name}.", true);
            }
        }

        /// <summary>Turn the unified combat-assistance subsystem on or off.</summary>
        public void ToggleCombatAssist()
        {
            SetCombatAssistActive(!IsCombatAssistActive);
            // The buff-only setting is read after toggling, so the toast describes the new state.
            var chMsg = Stats?.CharData;
            bool buffOnly = chMsg != null && chMsg.autoHuntBuffOnly;
            RensarenWorldManager.Instance?.Hud?.ShowToast(
                IsCombatAssistActive
                    ? (buffOnly
                        ? "Đã BẬT Auto Bot (Chỉ Buff — tự Buff, tự dùng thuốc, không đánh quái)!"
                        : "Đã BẬT Auto Bot (Auto đánh, Buff, Thuốc, Nộ & Nasrun)!")
                    : "Đã TẮT Auto Bot — ngừng hoạt động Auto.", true);
        }

        /// <summary>Toggle auto-potion / emergency healing only (HP/MP usage).</summary>
        public void ToggleAutoPotion()
        {
            IsAutoPotionActive = !IsAutoPotionActive;
            // These thresholds only feed the message. They are clamped to 10–95 and default to 60
            // and 35 without character data.
            int hpT = Stats?.CharData != null ? Mathf.Clamp(Stats.CharData.autoPotHpPct, 10, 95) : 60;
            int mpT = Stats?.CharData != null ? Mathf.Clamp(Stats.CharData.autoPotMpPct, 10, 95) : 35;
            RensarenWorldManager.Instance?.Hud?.ShowToast(
                IsAutoPotionActive
                    ? $"Đã bật Tự dùng thuốc (Sinh lực < {hpT}%, Nội lực < {mpT}%)."
                    : "Đã tắt Tự dùng thuốc.", true);
            RensarenWorldManager.Instance?.Hud?.RefreshCombatAssistHud();
        }

        /// <summary>
        /// This sets the flag without a toast, unlike ToggleAutoPotion, but still refreshes the
        /// combat-assist HUD.
        /// </summary>
        public void SetAutoPotionActive(bool active)
        {
            IsAutoPotionActive = active;
            RensarenWorldManager.Instance?.Hud?.RefreshCombatAssistHud();
        }

        /// <summary>
        /// Decides whether casting a support skill would be redundant. A buff with 1.5 seconds or
        /// less left counts as expired, so it is recast just before it ends. Matches are by the
        /// same skill id, the same overlap slot above 1, any imbue for an imbue skill, or any wall
        /// shield for a wall skill.
        /// </summary>
        private bool IsAutoBuffAlreadyActive(RensarenSkillDef sk)
        {
            if (sk == null || Stats?.ActiveBuffs == null) return false;
            // Instant heals do not create a persistent buff.
            if (sk.skillType == "heal") return false;
            for (int i = 0; i < Stats.ActiveBuffs.Count; i++)
            {
                var b = Stats.ActiveBuffs[i];
                if (b == null || b.remainingSec <= 1.5f) continue;
                if (b.skillId == sk.id) return true;
                if (sk.overlapSlot > 1 && b.overlapSlot == sk.overlapSlot) return true;
                if (sk.skillType == "imbue" && b.isImbue) return true;
                if (string.Equals(sk.subKind, "wall", StringComparison.OrdinalIgnoreCase) &&
                    b.isWallShield) return true;
            }
            return false;
        }

        /// <summary>
        /// Tests, in order, the skill kind, cooldown, weapon, mana, health cost and knockdown
        /// requirement, without casting anything. For mana, an mpCost of 40 with a 25% reduction
        /// needs 30 mp. For health, a 10% cost at maxHp 1000 needs hp above 102, and any cost of
        /// 50% or more needs hp above 250.
        /// </summary>
        private bool CanAutoCastSkill(RensarenSavedCharacter chA, RensarenSkillDef sk, RensarenMonsterAI target, int overrideWeaponId = 0)
        {
            if (chA == null || sk == null || Combat == null || Stats == null) return false;
            if (sk.skillType == "passive" || sk.isBasic) return false;

            if (Combat.TryGetSkillCooldown(sk, out float cd, out _) && cd > 0.05f)
                return false;

            // A positive overrideWeaponId checks the skill against that weapon instead of the one
            // equipped.
            if (overrideWeaponId > 0)
            {
                if (!Combat.IsWeaponValidForSkillWithWeapon(sk, overrideWeaponId))
                    return false;
            }
            else if (!Combat.IsWeaponValidForSkill(sk))
                return false;

            int effMp = Mathf.Max(0, Mathf.RoundToInt(sk.mpCost * (1f - Stats.GetEffectiveManaReducePct(sk) * 0.01f)));
            if (chA.mp < effMp) return false;

            if (sk.hpCostPct > 0)
            {
                float hpCostAmt = sk.hpCostPct >= 50 ? chA.maxHp * 0.25f : chA.maxHp * (sk.hpCostPct * 0.01f) + 2f;
                if (chA.hp <= hpCostAmt) return false;
            }

            if (sk.reqKnockdown)
            {
                if (target == null || !string.Equals(target.ActiveStatusEffect, "knockdown", StringComparison.OrdinalIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true when the weapon id is equipped or any inventory entry carries that item id.
        /// </summary>
        private bool HasInventoryOrEquippedWeapon(RensarenSavedCharacter chA, int weaponId)
        {
            if (chA == null || weaponId <= 0) return false;
            if (chA.weaponId == weaponId) return true;
            if (chA.inventory != null)
            {
                for (int i = 0; i < chA.inventory.Count; i++)
                {
                    if (chA.inventory[i] != null && chA.inventory[i].itemId == weaponId) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Readies a weapon for the skill. Support skills use the secondary configured weapon
        /// first, and other skills the primary. If the preferred weapon is owned and valid, it is
        /// swapped in when needed. Otherwise the current weapon is accepted if valid, and after
        /// that the other configured weapon is tried. After a swap the result is re-checked against
        /// whatever is equipped then.
        /// </summary>
        private bool PrepareAutoWeaponForSkill(RensarenSavedCharacter chA, RensarenSkillDef sk, bool isSupportTable, RensarenWorldManager wm)
        {
            if (chA == null || sk == null || wm == null) return false;
            int targetWpId = isSupportTable ? chA.autoSecondaryWeaponItemId : chA.autoPrimaryWeaponItemId;
            if (targetWpId > 0 && HasInventoryOrEquippedWeapon(chA, targetWpId) && Combat.IsWeaponValidForSkillWithWeapon(sk, targetWpId))
            {
                if (chA.weaponId != targetWpId)
                {
                    wm.TryAutoSwapWeapon(targetWpId, true);
                }
                return Combat.IsWeaponValidForSkill(sk);
            }
            if (Combat.IsWeaponValidForSkill(sk)) return true;
            int alternateWpId = isSupportTable ? chA.autoPrimaryWeaponItemId : chA.autoSecondaryWeaponItemId;
            if (alternateWpId > 0 && HasInventoryOrEquippedWeapon(chA, alternateWpId) && Combat.IsWeaponValidForSkillWithWeapon(sk, alternateWpId))
            {
                wm.TryAutoSwapWeapon(alternateWpId, true);
                return Combat.IsWeaponValidForSkill(sk);
            }
            return false;
        }

        /// <summary>
        /// Uses the same weapon order as PrepareAutoWeaponForSkill, but only tests castability and
        /// never swaps.
        /// </summary>
        private bool CanAutoCastWithConfiguredWeapons(RensarenSavedCharacter chA, RensarenSkillDef sk, RensarenMonsterAI target, bool isSupportTable)
        {
            int cfgWpId = isSupportTable ? chA.autoSecondaryWeaponItemId : chA.autoPrimaryWeaponItemId;
            if (cfgWpId > 0 && HasInventoryOrEquippedWeapon(chA, cfgWpId) && CanAutoCastSkill(chA, sk, target, cfgWpId))
                return true;
            if (CanAutoCastSkill(chA, sk, target)) return true;
            int alternateWpId = isSupportTable ? chA.autoPrimaryWeaponItemId : chA.autoSecondaryWeaponItemId;
            if (alternateWpId > 0 && HasInventoryOrEquippedWeapon(chA, alternateWpId) && CanAutoCastSkill(chA, sk, target, alternateWpId))
                return true;
            return false;
        }

        /// <summary>
        /// Returns the range to close to before attacking. This is the smallest range among
        /// auto-attack skills that are attack or debuff, non-basic and valid for the current
        /// weapon, each raised to at least the weapon range. Ranges of 3 or less count as 16. For
        /// example, weapon range 5 with skills of range 30 and 2 gives 16. With no such skill the
        /// result is max(22, weapon range).
        /// </summary>
        private float GetAutoCombatApproachRange(RensarenSavedCharacter chA)
        {
            float baseWeaponRange = RensarenCombatSystem.GetEffectiveWeaponRange(chA != null ? RensarenWorldDatabase.Instance.GetItem(chA.weaponId) : null);
            float skillRange = 0f;
            if (chA?.autoAttackSkillIds != null)
            {
                for (int i = 0; i < chA.autoAttackSkillIds.Count; i++)
                {
                    int sid = chA.autoAttackSkillIds[i];
                    if (sid <= 0) continue;
                    var sk = RensarenWorldDatabase.Instance.GetSkill(sid);
                    if (sk == null || (sk.skillType != "attack" && sk.skillType != "debuff")) continue;
                    if (sk.isBasic || !Combat.IsWeaponValidForSkill(sk)) continue;
                    float localRange = Mathf.Max(baseWeaponRange, sk.range > 3f ? sk.range : 16f);
                    if (skillRange <= 0f || localRange < skillRange) skillRange = localRange;
                }
            }
            return skillRange > 3f ? skillRange : Mathf.Max(22f, baseWeaponRange);
        }

        /// <summary>
        /// Casts at most one support skill per call, in three passes: party members in priority
        /// order, the configured support list for self, and skill quick slots when no support list
        /// is set. The caller can tell from the return value whether a cast happened.
        /// </summary>
        private bool TryCastAutoSupportSkill(RensarenSavedCharacter chA, RensarenMonsterAI target)
        {
            if (chA == null || !chA.autoHuntUseBuffs || Combat == null || Time.time < _autoSkillCastAt)
                return false;

            bool hasSupportIds = chA.autoSupportSkillIds != null && chA.autoSupportSkillIds.Exists(id => id > 0);
            RensarenWorldManager wmAny = RensarenWorldManager.Instance;
            RensarenMenuFeatureWindowsUI featureUiAny = wmAny?.Hud?.Windows?.MenuFeatures;
            // The party pass needs support ids, party buffing enabled, a non-empty priority list
            // and an active party in the menu UI.
            if (hasSupportIds && chA.autoPartyBuffEnabled && chA.autoPartyBuffPriority != null && chA.autoPartyBuffPriority.Count > 0 && featureUiAny != null && featureUiAny.HasActiveParty)
            {
                var members = featureUiAny.ActivePartyMembers;
                for (int prio = 0; prio < chA.autoPartyBuffPriority.Count; prio++)
                {
                    string targetPlayerName = chA.autoPartyBuffPriority[prio];
                    if (string.IsNullOrWhiteSpace(targetPlayerName)) continue;

                    RensarenMenuFeatureWindowsUI.RensarenPartyMemberInfo pm = null;
                    for (int j = 0; j < members.Count; j++)
                    {
                        if (members[j] != null && string.Equals(members[j].name, targetPlayerName, StringComparison.OrdinalIgnoreCase))
                        {
                            pm = members[j];
                            break;
                        }
                    }
                    // Names not found among the party members, or members not nearby, are skipped.
                    if (pm == null || !pm.isNear) continue;

                    bool isSelf = string.Equals(pm.name, chA.characterName, StringComparison.OrdinalIgnoreCase);
                    for (int bIdx = 0; bIdx < chA.autoSupportSkillIds.Count; bIdx++)
                    {
                        int skAuthoritative = chA.autoSupportSkillIds[bIdx];
                        if (skAuthoritative <= 0) continue;
                        var sk = RensarenWorldDatabase.Instance.GetSkill(skAuthoritative);
                        if (sk == null || (sk.skillType != "buff" && sk.skillType != "imbue" && sk.skillType != "heal")) continue;
                        // Imbue skills are only cast on the player's own character.
                        if (!isSelf && sk.skillType == "imbue") continue; // Imbue table chỉ áp dụng cho chính bản thân

                        if (!CanAutoCastWithConfiguredWeapons(chA, sk, target, true)) continue;

                        if (isSelf)
                        {
                            if (!IsAutoBuffAlreadyActive(sk))
                            {
                                // Self-heals are skipped above 72% health. For example, 700 of
                                // 1000 is 0.7, so the heal is allowed.
                                if (sk.skillType == "heal" && chA.hp / Mathf.Max(1f, chA.maxHp) > 0.72f) continue;
                                if (PrepareAutoWeaponForSkill(chA, sk, true, wmAny) && Combat.TryCastSkill(sk.id, target, true))
                                {
                                    // The next cast is spaced 0.24 seconds out for skills with
                                    // actionOverlap and 0.30 seconds otherwise.
                                    _autoSkillCastAt = Time.time + (sk.actionOverlap ? 0.24f : 0.30f);
                                    return true;
                                }
                            }
                        }
                        else
                        {
                            if (sk.skillType == "heal")
                            {
                                // Heals for other members are skipped while their recorded health
                                // is above 78%.
                                if (pm.hpPct > 0.78f) continue;
                                if (!PrepareAutoWeaponForSkill(chA, sk, true, wmAny)) continue;
                                // The member is selected in the party UI just before the cast.
                                featureUiAny.SelectQuickPartyMember(pm.name);
                                if (Combat.TryCastSkill(sk.id, target, true))
                                {
                                    // This raises the member's locally recorded health by 0.30,
                                    // capped at 1, so the same member is not healed again right
                                    // away before fresh data arrives.
                                    pm.hpPct = Mathf.Clamp01(pm.hpPct + 0.30f);
                                    wmAny.Hud?.RefreshQuickPartyHud();
                                    wmAny.Hud?.AppendSystemLog($"[Auto Buff #{prio + 1}] Đã hồi phục [{sk.name}] cho [{pm.name}]!", "#78f0a8");
                                    _autoSkillCastAt = Time.time + 0.35f;
                                    return true;
                                }
                            }
                            else
                            {
                                string memberBuffKey = $"{pm.name}:{sk.id}";
                                // Buffs on other members are tracked by a "name:skill id" key and
                                // skipped while more than 2 seconds remain.
                                if (_partyMemberBuffUntil.TryGetValue(memberBuffKey, out float memberBuffUntil) && memberBuffUntil > Time.time + 2f) continue;
                                if (!PrepareAutoWeaponForSkill(chA, sk, true, wmAny)) continue;
                                featureUiAny.SelectQuickPartyMember(pm.name);
                                if (Combat.TryCastSkill(sk.id, target, true))
                                {
                                    // The duration comes from buffDurationSec, then durMs, then 60
                                    // seconds, clamped to 20–600. For example, a durMs of 1500
                                    // gives 1.5, which rises to 20.
                                    float duration = Mathf.Clamp(sk.buffDurationSec > 0f ? sk.buffDurationSec : (sk.durMs > 0 ? sk.durMs / 1000f : 60f), 20f, 600f);
                                    _partyMemberBuffUntil[memberBuffKey] = Time.time + duration;
                                    wmAny.Hud?.AppendSystemLog($"[Auto Buff #{prio + 1}] Đã buff [{sk.name}] cho [{pm.name}]!", "#82d8ff");
                                    _autoSkillCastAt = Time.time + 0.35f;
                                    return true;
                                }
                            }
                        }
                    }
                }
            }


            // With a support list configured, the method returns false after this loop even if
            // nothing was cast, so quick slots are used only when the list has no positive id.
            if (hasSupportIds)
            {
                for (int i = 0; i < chA.autoSupportSkillIds.Count; i++)
                {
                    int sid = chA.autoSupportSkillIds[i];
                    if (sid <= 0) continue;
                    var sk = RensarenWorldDatabase.Instance.GetSkill(sid);
                    if (sk == null || (sk.skillType != "buff" && sk.skillType != "imbue" && sk.skillType != "heal")) continue;

                    if (IsAutoBuffAlreadyActive(sk)) continue;
                    if (sk.skillType == "heal")
                    {
                        if (chA.hp / Mathf.Max(1f, chA.maxHp) > 0.72f) continue;
                    }

                    if (CanAutoCastWithConfiguredWeapons(chA, sk, target, true))
                    {
                        if (!PrepareAutoWeaponForSkill(chA, sk, true, wmAny)) continue;
                        if (Combat.TryCastSkill(sk.id, target, true))
                        {
                            _autoSkillCastAt = Time.time + (sk.actionOverlap ? 0.24f : 0.30f);
                            return true;
                        }
                    }
                }
                return false;
            }

            // Quick-slot skills are tested against the current weapon only, and no weapon swap is
            // attempted.
            for (int i = 0; i < chA.quickSlots.Count; i++)
            {
                var q = chA.quickSlots[i];
                if (q == null || q.kind != "skill") continue;
                var sk = RensarenWorldDatabase.Instance.GetSkill(q.refId);
                if (sk == null || (sk.skillType != "buff" && sk.skillType != "imbue" && sk.skillType != "heal")) continue;

                if (IsAutoBuffAlreadyActive(sk)) continue;
                if (sk.skillType == "heal")
                {
                    if (chA.hp / Mathf.Max(1f, chA.maxHp) > 0.72f) continue;
                }

                if (CanAutoCastSkill(chA, sk, target))
                {
                    if (Combat.TryCastSkill(sk.id, target, true))
                    {
                        _autoSkillCastAt = Time.time + (sk.actionOverlap ? 0.24f : 0.30f);
                        return true;
                    }
                }
            }
            return false;
        }
    }
}

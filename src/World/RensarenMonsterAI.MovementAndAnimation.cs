/*
 * Moves a monster across the world and drives its animations. TryMoveMobWithWallSlide takes a
 * desired horizontal step and runs four phases in order. It first pushes the body out of any solid
 * collider it already overlaps, then sweeps a capsule up to twice to slide along walls, then
 * checks the end point for walkability, chest-height blockers, ground height and slope, and
 * finally tries four steered headings before giving up. The solid-collider filters, normal
 * resolver, ground sampler and walkability check are shared with patrol-point picking. Animation
 * requests go either to the humanoid assembly or to the legacy Animation component, with time
 * locks that keep one-shot actions from being cut off by idle or locomotion requests.
 */
using System;
using UnityEngine;

namespace RENSAREN.World
{
    public partial class RensarenMonsterAI : MonoBehaviour
    {
        /// <summary>
        /// Decides whether a collider blocks a monster standing at refPos. Triggers, objects whose
        /// name starts with Region_, bridges and walkways, and anything under a monster, player,
        /// NPC, companion, companion marker or loot drop are ignored, so creatures pass through
        /// each other and over walkways.
        /// </summary>
        private static bool IsMobSolidObstacleCollider(Collider col, Vector3 refPos)
        {
            if (col == null || col.isTrigger)
            {
                return false;
            }

            string colName = col.gameObject.name;
            // Bỏ qua vùng trigger
            if (colName.StartsWith("Region_", StringComparison.Ordinal)) return false;

            // Bỏ qua cầu/lối đi nội bộ và các thực thể khác
            if (RensarenWorldManager.IsBridgeOrWalkwayCollider(col)) return false;
            // GetComponentInParent searches ancestors as well, so child colliders of any of these
            // actors are ignored too.
            if (col.GetComponentInParent<RensarenMonsterAI>() != null) return false;
            if (col.GetComponentInParent<RensarenPlayerController>() != null) return false;
            if (col.GetComponentInParent<RensarenNpcInteractable>() != null) return false;
            if (col.GetComponentInParent<RensarenCompanionController>() != null) return false;
            if (col.GetComponentInParent<RensarenCompanionActorMarker>() != null) return false;
            if (col.GetComponentInParent<RensarenWorldLootDrop>() != null) return false;

            // An object named exactly RensarenTrunkCollider always blocks; anything else blocks
            // only if its bounds top is more than 1.45 above refPos, e.g. with refPos.y 10 a rock
            // topping out at 11.2 is ignored and one at 12 blocks.
            if (colName == "RensarenTrunkCollider") return true;

            // Tường cao (gốc cây cổ thụ, cung điện) chắn hoàn toàn quái
            if (col.bounds.max.y <= refPos.y + 1.45f) return false;

            return true;
        }

        /// <summary>
        /// Refines the collider test for one contact: a collider that counts as solid still lets
        /// the hit through when the touched face is flat enough to walk or step onto.
        /// </summary>
        private static bool IsMobSolidObstacleHit(RaycastHit h, Vector3 refPos)
        {
            if (h.collider == null || h.collider.isTrigger)
            {
                return false;
            }

            if (!IsMobSolidObstacleCollider(h.collider, refPos)) return false;

            // Hits at distance zero come from casts that start inside the collider, where the
            // reported point and normal are not a real contact, so only genuine contacts get the
            // step tests. A fairly flat face (normal.y at least 0.58) passes if the world manager
            // allows stepping onto its lip within 3.2.
            if (h.distance > 0.001f && h.normal.y >= 0.58f && RensarenWorldManager.CanStepOntoWalkableLip(h, refPos, 3.2f))
            {
                return false;
            }

            // A low contact, no more than 1.35 above the feet, on a face nearly that flat is
            // treated as a step rather than a wall.
            if (h.distance > 0.001f && h.point.y <= refPos.y + 1.35f && h.normal.y >= 0.56f)
            {
                return false;
            }

            // normal.y is the cosine of the surface tilt, so 0.72 lets through any face tilted
            // less than about 44 degrees, at any distance.
            if (h.normal.y >= 0.72f)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Finds a horizontal direction pointing away from col by trying four methods in turn and
        /// returning at the first one that yields a vector longer than 0.02 (the squared threshold
        /// 0.0004). outNormal stays zero when false is returned. The shared _mobLosRayBuf is
        /// overwritten by every call.
        /// </summary>
        private static bool TryResolveObstacleNormal(Collider col, Vector3 originMid, Vector3 moveDir, Vector3 refPos, out Vector3 outNormal)
        {
            outNormal = Vector3.zero;
            if (col == null) return false;

            // ClosestPoint only works on primitive colliders and convex meshes, so concave mesh
            // colliders skip straight to the ray probes. When originMid lies inside the collider,
            // ClosestPoint returns originMid itself, the offset is zero and the next method runs.
            if (!(col is MeshCollider mc) || mc.convex)
            {
                Vector3 closest = col.ClosestPoint(originMid);
                Vector3 awayFromSurface = originMid - closest;
                awayFromSurface.y = 0f;
                if (awayFromSurface.sqrMagnitude > 0.0004f)
                {
                    outNormal = awayFromSurface.normalized;
                    return true;
                }
            }

            // Second method: a ray that starts 2.4 behind the origin along the move direction and
            // reaches 6 units, so it also catches a face the origin has already crossed.
            // RaycastNonAlloc does not sort its hits, hence the search for the nearest solid one.
            Vector3 aheadFlat = new Vector3(moveDir.x, 0f, moveDir.z);
            if (aheadFlat.sqrMagnitude > 0.0001f)
            {
                aheadFlat.Normalize();
                int rn = Physics.RaycastNonAlloc(originMid - aheadFlat * 2.4f, aheadFlat, _mobLosRayBuf, 6f);
                float best = float.MaxValue;
                for (int i = 0; i < rn; i++)
                {
                    RaycastHit h = _mobLosRayBuf[i];
                    if (!IsMobSolidObstacleHit(h, refPos)) continue;
                    if (h.distance < best)
                    {
                        Vector3 n = new Vector3(h.normal.x, 0f, h.normal.z);
                        if (n.sqrMagnitude > 0.0004f)
                        {
                            best = h.distance;
                            outNormal = n.normalized;
                        }
                    }
                }
                if (outNormal.sqrMagnitude > 0.0004f)
                {
                    return true;
                }
            }

            // Third method: eight flat rays 45 degrees apart, each 4.5 long. Every direction that
            // meets a solid obstacle is subtracted once, so the sum points toward open space; e.g.
            // blocked along +x (angle 0) and +z (angle 90 degrees) gives (-1, 0, -1), normalized
            // to the opposite diagonal.
            Vector3 radial = Vector3.zero;
            const int kRadialRays = 8;
            float step = Mathf.PI * 2f / kRadialRays;
            for (int i = 0; i < kRadialRays; i++)
            {
                float a = i * step;
                Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                int rn = Physics.RaycastNonAlloc(originMid, dir, _mobLosRayBuf, 4.5f);
                for (int j = 0; j < rn; j++)
                {
                    if (IsMobSolidObstacleHit(_mobLosRayBuf[j], refPos))
                    {
                        radial -= dir;
                        break;
                    }
                }
            }
            radial.y = 0f;
            if (radial.sqrMagnitude > 0.0004f)
            {
                outNormal = radial.normalized;
                return true;
            }

            // Last method: push straight away from the collider's bounds center, which fails only
            // when the origin sits directly above or below that center.
            Vector3 fromCenter = originMid - col.bounds.center;
            fromCenter.y = 0f;
            if (fromCenter.sqrMagnitude > 0.0004f)
            {
                outNormal = fromCenter.normalized;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true if any of nine rays hits a solid obstacle between the two points: three
        /// heights above fromPos, each with a center ray and two side rays. This catches overhangs
        /// and tall walls that ground sampling misses. fromPos is also the reference for the height
        /// filter.
        /// </summary>
        private static bool HasChestHeightObstacle(Vector3 fromPos, Vector3 toPos, float mobRad)
        {
            Vector3 d = new Vector3(toPos.x - fromPos.x, 0f, toPos.z - fromPos.z);
            float dist = d.magnitude;
            // Horizontal moves shorter than 0.01 have no direction to probe and are never blocked.
            if (dist < 0.01f) return false;

            Vector3 dir = d / dist;
            Vector3 right = new Vector3(-dir.z, 0f, dir.x);
            // Side offset and look-ahead grow with the radius but are clamped; e.g. mobRad 2 gives
            // side = clamp(1.3, 1.1, 3.4) = 1.3 and rayLen = dist + 1.1.
            float side = Mathf.Clamp(mobRad * 0.65f, 1.1f, 3.4f);
            float rayLen = dist + Mathf.Clamp(mobRad * 0.55f, 1.1f, 3f);

            float[] heights = { 3.2f, 6.5f, 10.2f };
            float[] sideOffsets = { 0f, -side, side };

            for (int hi = 0; hi < heights.Length; hi++)
            {
                float h = heights[hi];
                for (int si = 0; si < sideOffsets.Length; si++)
                {
                    Vector3 from = fromPos + Vector3.up * h + right * sideOffsets[si];
                    int rn = Physics.RaycastNonAlloc(from, dir, _mobLosRayBuf, rayLen);
                    for (int i = 0; i < rn; i++)
                    {
                        if (IsMobSolidObstacleHit(_mobLosRayBuf[i], fromPos)) return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the walkable ground height at nextXZ, or false with outY left at curY. maxStepUp
        /// bounds how far above curY an accepted surface may be.
        /// </summary>
        private static bool SampleMobGroundY(
            RensarenWorldManager wm,
            Vector3 nextXZ,
            float curY,
            out float outY,
            float maxStepUp = 8.5f)
        {
            outY = curY;
            if (!RensarenWorldManager.TrySampleEntityWalkableGroundY(
                    nextXZ,
                    curY,
                    out float gy,
                    out bool walkableTop,
                    maxStepUp,
                    22f))
            {
                return false;
            }

            // When the sampled surface is not a walkable top and the nav grid reports a water
            // level more than 4.5 above it, the spot is rejected; e.g. ground 2 with water 7.5
            // gives 5.5 and fails, while water 6 gives 4 and passes.
            if (!walkableTop && wm?.ActiveNavGrid != null)
            {
                if (wm.ActiveNavGrid.TryGetWaterLevel(
                        nextXZ.x,
                        nextXZ.z,
                        out float wl)
                    && wl - gy > 4.5f)
                {
                    return false;
                }
            }

            outY = gy;
            return true;
        }

        /// <summary>
        /// Moves by the horizontal part of desiredDelta, since height always comes from ground
        /// sampling. Returns true with finalPos set when a valid place is found; on false finalPos
        /// is the start position. hitObstacle reports any contact and stays true even when a
        /// steered fallback succeeds. The caller applies finalPos; only _lastSafeMobPos is written
        /// here.
        /// </summary>
        private bool TryMoveMobWithWallSlide(
            RensarenWorldManager wm,
            Vector3 desiredDelta,
            bool allowSafeZone,
            out Vector3 finalPos,
            out bool hitObstacle)
        {
            Vector3 startPos = transform.position;
            finalPos = startPos;
            hitObstacle = false;

            Vector3 moveDir = new Vector3(desiredDelta.x, 0f, desiredDelta.z);
            float rem = moveDir.magnitude;
            if (rem < 0.001f) return false;

            float rad = GetMobCollisionCapsuleRadius();
            Vector3 posAcc = startPos;

            // Phase one: a slightly thinner capsule from 5 to 12.2 above the feet checks whether
            // the body already overlaps something, which a sweep cannot report. Starting the
            // capsule above the feet keeps the terrain underfoot out of the result.
            int entitiesInside = Physics.OverlapCapsuleNonAlloc(
                posAcc + Vector3.up * 5f,
                posAcc + Vector3.up * 12.2f,
                rad * 0.92f,
                _mobOvBuf);

            if (entitiesInside > 0)
            {
                Vector3 resolveSum = Vector3.zero;
                Vector3 solidOriginMid = posAcc + Vector3.up * 7.2f;
                for (int oi = 0; oi < entitiesInside; oi++)
                {
                    Collider col0 = _mobOvBuf[oi];
                    if (!IsMobSolidObstacleCollider(col0, posAcc)) continue;
                    if (TryResolveObstacleNormal(col0, solidOriginMid, moveDir, posAcc, out Vector3 n))
                    {
                        resolveSum += n;
                    }
                }

                // Escape normals from all overlapping solids are summed, and the body is pushed
                // along their average by min(rem * 0.95 + 0.45, 2.25); e.g. rem 1 pushes 1.4, and
                // rem 2 would push 2.35 but is capped at 2.25. If the pushed spot fails the
                // walkability, ground or chest-height checks, the push is dropped and the sweep
                // starts from the unpushed position.
                if (resolveSum.sqrMagnitude > 0.001f)
                {
                    Vector3 resolveDir = resolveSum.normalized;
                    float push = Mathf.Min(rem * 0.95f + 0.45f, 2.25f);
                    Vector3 pushed = posAcc + resolveDir * push;

                    if (allowSafeZone || IsWalkableMobPos(wm, pushed))
                    {
                        if (SampleMobGroundY(wm, pushed, posAcc.y, out float pushGy, 8.5f) &&
                            !HasChestHeightObstacle(posAcc, pushed, rad * 0.65f))
                        {
                            pushed.y = pushGy;
                            posAcc = pushed;
                        }
                    }
                }
            }

            // Phase two: at most two sweeps, the first along the full step and the second along
            // the slide left after a wall. If the second sweep is also blocked, only the travel up
            // to that wall is kept.
            const int maxCastIterations = 2;
            for (int iteration = 0; iteration < maxCastIterations; iteration++)
            {
                float dist = moveDir.magnitude;
                if (dist < 0.002f) break;

                Vector3 dirUnit = moveDir / dist;
                Vector3 castOriginLow = posAcc + Vector3.up * 4.8f;
                Vector3 castOriginHigh = posAcc + Vector3.up * 12.2f;
                // The cast reaches 0.95 beyond the step, so walls just past the end still count.
                // The capsule spans 4.8 to 12.2 above the feet, so ground and low steps are not
                // swept.
                int hitCount = Physics.CapsuleCastNonAlloc(
                    castOriginLow,
                    castOriginHigh,
                    rad,
                    dirUnit,
                    _mobHitBuf,
                    dist + 0.95f);

                if (hitCount <= 0)
                {
                    posAcc += moveDir;
                    break;
                }

                // Hits come back unsorted, and the first solid hit facing the motion has to be the
                // nearest one.
                SortMobHitsByDistance(_mobHitBuf, hitCount);

                bool blockedThisStep = false;
                for (int hi = 0; hi < hitCount; hi++)
                {
                    RaycastHit h = _mobHitBuf[hi];
                    if (!IsMobSolidObstacleHit(h, posAcc)) continue;

                    Vector3 normalFlat;
                    // A zero-distance hit means the capsule starts inside this collider. Its real
                    // normal is recovered; if none can be found the move stops dead, and if the
                    // move already points away from the collider the hit is ignored so the monster
                    // can walk out.
                    if (h.distance <= 0.001f)
                    {
                        Vector3 originMid = posAcc + Vector3.up * 7.2f;
                        if (!TryResolveObstacleNormal(h.collider, originMid, dirUnit, posAcc, out normalFlat))
                        {
                            blockedThisStep = true;
                            hitObstacle = true;
                            moveDir = Vector3.zero;
                            break;
                        }
                        if (Vector3.Dot(dirUnit, normalFlat) >= -0.02f) continue;
                    }
                    else
                    {
                        normalFlat = new Vector3(h.normal.x, 0f, h.normal.z);
                        // A normal with no horizontal part, such as a floor or ceiling, gives no
                        // slide plane and is skipped.
                        if (normalFlat.sqrMagnitude < 0.0001f) continue;
                        normalFlat.Normalize();
                    }

                    // Only faces the move points into block the step, so walls running parallel to
                    // the motion are passed. Zero-distance hits that reach this test always
                    // satisfy it, since they already passed the -0.02 check.
                    if (Vector3.Dot(dirUnit, normalFlat) < -0.01f)
                    {
                        blockedThisStep = true;
                        hitObstacle = true;

                        // Advances up to 0.35 short of the contact and slides the rest along the
                        // wall. E.g. dist 1 with a wall at 0.8 advances 0.45 and projects the
                        // remaining 0.55 onto the wall. A wall at 1.5, inside the look-ahead,
                        // advances the full 1 and leaves 0 to slide, so the next sweep ends on its
                        // length check.
                        float travel = Mathf.Max(0f, h.distance - 0.35f);
                        if (travel > 0.005f)
                        {
                            posAcc += dirUnit * Mathf.Min(travel, dist);
                        }

                        float leftover = Mathf.Max(0f, dist - travel);
                        Vector3 slideDir = Vector3.ProjectOnPlane(dirUnit * leftover, normalFlat);
                        slideDir.y = 0f;
                        moveDir = slideDir;
                        break;
                    }
                }

                if (!blockedThisStep)
                {
                    posAcc += moveDir;
                    break;
                }
            }

            // Phase three: the end point is kept only if it moved more than 0.004 horizontally, is
            // walkable (or safe zones are allowed), has no chest-height blocker on the path from
            // the start, and has ground. Because of short-circuiting, resolvedGroundY stays at the
            // start height when an earlier test fails.
            float movedXZ = Vector2.Distance(
                new Vector2(startPos.x, startPos.z),
                new Vector2(posAcc.x, posAcc.z));
            float resolvedGroundY = startPos.y;

            bool canSettleMove = movedXZ > 0.004f &&
                                 (allowSafeZone || IsWalkableMobPos(wm, posAcc)) &&
                                 !HasChestHeightObstacle(startPos, posAcc, rad) &&
                                 SampleMobGroundY(wm, posAcc, startPos.y, out resolvedGroundY);
            float slopeRise = resolvedGroundY - startPos.y;
            // A rise of up to 4.2 is always accepted; a larger rise needs a gradient no steeper
            // than 1.45 over a run of at least 0.5. E.g. moving 2 with a rise of 2.8 passes on the
            // first rule, while a rise of 5 gives 2.5 and fails.
            bool legitimateStep = slopeRise <= 4.2f || slopeRise / Mathf.Max(0.5f, movedXZ) <= 1.45f;

            if (canSettleMove && legitimateStep)
            {
                posAcc.y = resolvedGroundY;
                finalPos = posAcc;
                _lastSafeMobPos = finalPos;
                return true;
            }

            // Phase four: the direct result failed, so four steered headings are tried from the
            // start position, 65 and then 105 degrees to each side, with the side given by
            // _chaseSteerSign first at each angle. Quaternion.Euler about y turns positive angles
            // clockwise when seen from above.
            hitObstacle = true;
            Vector3 fallbackDir = new Vector3(desiredDelta.x, 0f, desiredDelta.z).normalized;
            float[] steerAngles = { _chaseSteerSign * 65f, -_chaseSteerSign * 65f, _chaseSteerSign * 105f, -_chaseSteerSign * 105f };
            for (int si = 0; si < steerAngles.Length; si++)
            {
                Vector3 trialDir = Quaternion.Euler(0f, steerAngles[si], 0f) * fallbackDir;

                // The probe capsule is slightly thinner than the body and reaches 0.85 past the
                // step, but only hits within rem + 0.35 count as blocking.
                int checkHitCount = Physics.CapsuleCastNonAlloc(
                    startPos + Vector3.up * 4.8f,
                    startPos + Vector3.up * 12.2f,
                    rad * 0.94f,
                    trialDir,
                    _mobHitBuf,
                    rem + 0.85f);

                bool obstacleFound = false;
                for (int ci = 0; ci < checkHitCount; ci++)
                {
                    if (IsMobSolidObstacleHit(_mobHitBuf[ci], startPos) &&
                        _mobHitBuf[ci].distance <= rem + 0.35f)
                    {
                        obstacleFound = true;
                        break;
                    }
                }

                if (!obstacleFound)
                {
                    // A clear heading moves the full original step length from the start,
                    // discarding any partial progress from the sweeps. It must pass the same
                    // walkability, chest-height, ground and slope rules as the direct move.
                    Vector3 trialPos = startPos + trialDir * rem;
                    if (!allowSafeZone && !IsWalkableMobPos(wm, trialPos)) continue;
                    if (HasChestHeightObstacle(startPos, trialPos, rad)) continue;
                    if (!SampleMobGroundY(wm, trialPos, startPos.y, out float side))
                    {
                        continue;
                    }

                    float side0Rise = side - startPos.y;
                    if (side0Rise > 4.2f && side0Rise / Mathf.Max(0.5f, rem) > 1.45f)
                    {
                        continue;
                    }

                    trialPos.y = side;
                    finalPos = trialPos;
                    _lastSafeMobPos = finalPos;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Turns toward flatDir by closing 1 - exp(-14 dt) of the remaining angle each frame, so
        /// the result does not depend on frame rate. That is about 21% per frame at 60 fps and 37%
        /// at 30 fps, so two 60 fps frames equal one 30 fps frame. Directions shorter than about
        /// 0.03 are ignored.
        /// </summary>
        private void SmoothFaceDirection(Vector3 flatDir, float dt)
        {
            flatDir.y = 0f;
            if (flatDir.sqrMagnitude < 0.001f) return;

            Quaternion targetRot = RensarenPlayerController.LookRotationVisual(flatDir.normalized);
            transform.rotation = Quaternion.Slerp(transform.rotation, targetRot, 1f - Mathf.Exp(-14f * dt));
        }

        /// <summary>
        /// With no world manager every spot counts as walkable. Otherwise, positions inside the
        /// current city's safe zone and nav grid cells with flag 0 are refused;
        /// TryMoveMobWithWallSlide skips this check when allowSafeZone is set.
        /// </summary>
        private static bool IsWalkableMobPos(RensarenWorldManager wm, Vector3 p)
        {
            if (wm == null) return true;
            // Bị chặn bước chân tuyệt đối bên trong vòng Safe Zone vùng của phe mình
            if (wm.CurrentCity != null && RENSAREN.Core.RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, p))
            {
                return false;
            }
            if (wm.ActiveNavGrid != null && wm.ActiveNavGrid.GetCellFlag(p.x, p.z) == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Gọi đồng loại 3–4 con cùng chủng tộc vào team.
        /// </summary>
        private void AlertSocialPack(Transform attacker)
        {
            // The 6 second cooldown is set before any ally is found, so a call that reaches nobody
            // still uses it up.
            if (attacker == null || Def == null || !IsSocialLinkEffective || Time.time < _socialLinkCooldownAt) return;
            _socialLinkCooldownAt = Time.time + 6f;

            RensarenWorldManager wm = RensarenWorldManager.Instance;
            if (wm?.ActiveMobs == null) return;

            // Party-grade monsters rally one more ally over a wider radius. Allies are taken in
            // ActiveMobs order rather than by distance. Only allies with the same Def.id that are
            // alive, active, not engaged and not returning can answer.
            int maxReply = IsAnyPartyGrade ? 4 : 3;
            float radius = IsAnyPartyGrade ? 96f : 78f;
            int replied = 0;

            for (int i = 0; i < wm.ActiveMobs.Count && replied < maxReply; i++)
            {
                RensarenMonsterAI ally = wm.ActiveMobs[i];
                if (ally == null || ally == this || ally.IsDead || !ally.gameObject.activeInHierarchy) continue;
                if (ally.IsEngaged || ally.IsReturning) continue;
                if (ally.Def == null || ally.Def.id != Def.id) continue;

                float d = Vector3.Distance(transform.position, ally.transform.position);
                if (d > radius) continue;

                ally.NotifyAggroOnly(attacker);
                replied++;
            }

            // The floating callout appears only if at least one ally answered.
            if (replied > 0)
            {
                RensarenVfxPlayer.SpawnFloatingDamage(
                    transform.position + Vector3.up * (_headLift * 0.85f),
                    IsAnyPartyGrade ? "Liên kết nhóm!" : "Gọi bầy!",
                    IsAnyPartyGrade ? new Color(0.4f, 0.88f, 1f) : new Color(1f, 0.72f, 0.28f),
                    false);
            }
        }

        /// <summary>Quay về mốc spawn — xoá mục tiêu, không auto-đuổi player vào trù.</summary>
        private void EnterReturningState()
        {
            // Clearing the stuck and bypass timers keeps an old chase from steering the walk home.
            _chaseTarget = null;
            _lastAttacker = null;
            _isReturning = true;
            _chaseStuckTime = 0f;
            _chaseBypassUntil = 0f;
            AiState = RensarenMonsterState.Returning;
            _patrolTarget = _homePos;
        }

        /// <summary>
        /// Tries ten random points in a ring between 25% and 100% of _patrolRadius around home. A
        /// point must be walkable, have ground within a 12 step-up of the home height, leave room
        /// for the collision capsule, and lie more than 24 units horizontally from every other live
        /// monster.
        /// </summary>
        private void PickNewPatrolPoint()
        {
            const float kMinDistBetweenMobSq = 24f * 24f;
            RensarenWorldManager wm = RensarenWorldManager.Instance;
            Vector3 fallback = _homePos;
            bool hasFallback = false;

            for (int i = 0; i < 10; i++)
            {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float radius = UnityEngine.Random.Range(_patrolRadius * 0.25f, _patrolRadius);
                Vector3 target = _homePos + new Vector3(Mathf.Cos(angle) * radius, 0f, Mathf.Sin(angle) * radius);

                if (IsWalkableMobPos(wm, target) &&
                    SampleMobGroundY(wm, target, _homePos.y, out float sampledY, 12f))
                {
                    target.y = sampledY;
                    if (!RensarenWorldManager.IsSpawnClearOfSolidObstacles(
                            target,
                            GetMobCollisionCapsuleRadius()))
                    {
                        continue;
                    }

                    // The first point that passes the terrain checks is kept in case every
                    // candidate is too close to another monster; if no point passes, the monster
                    // patrols back to home.
                    if (!hasFallback)
                    {
                        fallback = target;
                        hasFallback = true;
                    }

                    bool tooCloseToMob = false;
                    if (wm?.ActiveMobs != null)
                    {
                        for (int m = 0; m < wm.ActiveMobs.Count; m++)
                        {
                            RensarenMonsterAI mob = wm.ActiveMobs[m];
                            if (mob == null || mob == this || mob.IsDead || !mob.gameObject.activeInHierarchy)
                            {
                                continue;
                            }

                            Vector3 otherPos = mob.transform.position;
                            float dx = target.x - otherPos.x;
                            float dz = target.z - otherPos.z;
                            if (dx * dx + dz * dz < kMinDistBetweenMobSq)
                            {
                                tooCloseToMob = true;
                                break;
                            }
                        }
                    }

                    if (!tooCloseToMob)
                    {
                        _patrolTarget = target;
                        // A successful pick waits 2.5 to 6 seconds; the fallback branch uses 2.5
                        // to 5.
                        _stateTimer = UnityEngine.Random.Range(2.5f, 6f);
                        return;
                    }
                }
            }

            _patrolTarget = hasFallback ? fallback : _homePos;
            _stateTimer = UnityEngine.Random.Range(2.5f, 5f);
        }

        /// <summary>
        /// Returns this frame's horizontal nudge away from nearby monsters. Unique bosses are never
        /// pushed. Only the first four neighbors inside the radius, in list order, are counted.
        /// </summary>
        private Vector3 ComputeMobSeparationPush(RensarenWorldManager wm, float dt)
        {
            if (wm?.ActiveMobs == null || IsUniqueBoss) return Vector3.zero;

            float sepR = (IsGiant || IsPartyGiant) ? 24f : 17f;
            float sepRSq = sepR * sepR;
            Vector3 myP = transform.position;
            Vector3 pushSum = Vector3.zero;
            int inRange = 0;

            for (int i = 0; i < wm.ActiveMobs.Count; i++)
            {
                RensarenMonsterAI o = wm.ActiveMobs[i];
                if (o == null || o == this || o.IsDead || !o.gameObject.activeInHierarchy) continue;

                Vector3 p = o.transform.position;
                float dx = myP.x - p.x;
                float dz = myP.z - p.z;
                // The per-axis check rejects far monsters before the squared distance is computed.
                if (Mathf.Abs(dx) >= sepR || Mathf.Abs(dz) >= sepR) continue;

                float dsq = dx * dx + dz * dz;
                if (dsq >= sepRSq) continue;

                if (dsq < 0.01f)
                {
                    // Monsters at the same spot give no direction, so each instance takes an angle
                    // from the low 8 bits of its hash code; 255 * 0.02454 is about 6.26, which
                    // spreads the angles over nearly a full turn.
                    float jitterAngle = (GetHashCode() & 255) * 0.02454f;
                    pushSum.x += Mathf.Cos(jitterAngle);
                    pushSum.z += Mathf.Sin(jitterAngle);
                }
                else
                {
                    float dist = Mathf.Sqrt(dsq);
                    // Linear falloff: with sepR 17, a neighbor at 8.5 weighs 0.5 and one at the
                    // edge weighs 0.
                    float w = (sepR - dist) / sepR;
                    pushSum.x += (dx / dist) * w;
                    pushSum.z += (dz / dist) * w;
                }

                if (++inRange >= 4) break;
            }

            if (inRange == 0 || pushSum.sqrMagnitude < 0.0001f) return Vector3.zero;
            // Only the direction of the sum is kept, so the push does not grow with the number of
            // neighbors. min(18, sepR * 0.85) gives 14.45 for normal monsters and 18 for giants,
            // scaled by dt.
            float push = Mathf.Min(18f, sepR * 0.85f);
            return pushSum.normalized * (push * dt);
        }

        /// <summary>
        /// The humanoid assembly handles its own freeze state. On the legacy component, a repeated
        /// freeze request zeroes every state again, so states added since the last freeze stop as
        /// well; a repeated unfreeze with the component present does nothing.
        /// </summary>
        private void SetAnimFrozen(bool frozen)
        {
            if (_humanoidAsm != null)
            {
                _animFrozen = frozen;
                _humanoidAsm.SetAnimFrozen(frozen);
                return;
            }

            if (_animFrozen == frozen && _anim != null)
            {
                if (frozen)
                {
                    foreach (AnimationState s in _anim)
                    {
                        if (s != null && s.speed != 0f) s.speed = 0f;
                    }
                }
                return;
            }

            _animFrozen = frozen;
            if (_anim == null) return;

            // Unfreezing sets every state to speed 1, including scaled locomotion clips, until the
            // next walk or run request syncs them.
            foreach (AnimationState s in _anim)
            {
                if (s == null) continue;
                s.speed = frozen ? 0f : 1f;
            }
        }

        /// <summary>
        /// Plays the animation named by a hint on whichever rig the monster has. While frozen, only
        /// die gets through. During an action lock, stand is dropped, and walk and run are dropped
        /// until 0.14 before the lock ends, so velocity-driven locomotion can switch in just before
        /// the action finishes. Die, down, downdamage and attacks bypass the lock.
        /// </summary>
        private void PlayAnim(string hint, bool loop)
        {
            if (_humanoidAsm != null)
            {
                if (_animFrozen && hint != "die") return;

                bool criticalHumanoid = hint == "die" || hint == "down" || hint == "downdamage";
                bool humanoidAttack = hint == "attack" || hint == "attack01" || hint == "attack02" ||
                                      hint == "attack03" || hint == "skill";
                if (!criticalHumanoid && !humanoidAttack && Time.time < _humanoidAnimLockUntil)
                {
                    if (hint == "stand" || hint == "hit") return;
                    if ((hint == "walk" || hint == "run") &&
                        Time.time < _humanoidAnimLockUntil - 0.14f)
                    {
                        return;
                    }
                }

                // A repeated looping hint does not restart the state; it only rescales locomotion
                // speed against the walk speed, floored at 10.
                if (loop && _curAnim == hint)
                {
                    if ((hint == "walk" || hint == "run") && _humanoidMoveSpeed > 1f)
                    {
                        _humanoidAsm.SetLocomotionSpeedScale(
                            _humanoidMoveSpeed /
                            Mathf.Max(10f, _humanoidAsm.CurrentLocomotionWalkSpeed));
                    }
                    return;
                }

                // attack02 and attack03/skill use fixed skill indices, while other attacks
                // alternate between two indices as _humanoidComboIdx toggles between 0 and 1.
                // _curAnim is cleared so the next locomotion request is not taken as a repeat.
                if (humanoidAttack)
                {
                    int skillIndex;
                    if (hint == "attack02") skillIndex = 26;
                    else if (hint == "attack03" || hint == "skill") skillIndex = 27;
                    else
                    {
                        _humanoidComboIdx = (_humanoidComboIdx + 1) & 1;
                        skillIndex = _humanoidComboIdx == 0 ? 2 : 5;
                    }

                    _curAnim = "";
                    float actionSeconds = _humanoidAsm.PlaySkillAction("", skillIndex, _humanoidWeaponId, false, 0.05f, 1.05f);
                    // A returned length of 0.05 or less counts as a failed play, so the generic
                    // attack or skill state is used with an assumed 0.72 seconds. The lock is 88%
                    // of the length, clamped to 0.42..1.05; e.g. 1.0 gives 0.88, the 0.72 fallback
                    // gives about 0.63, and 0.3 is raised to 0.42.
                    if (actionSeconds <= 0.05f)
                    {
                        _humanoidAsm.PlayActionState(hint == "attack02" || hint == "attack03" || hint == "skill" ? "skill" : "attack", _humanoidWeaponId, false, 0.05f);
                        actionSeconds = 0.72f;
                    }
                    _humanoidAnimLockUntil = Time.time + Mathf.Clamp(actionSeconds * 0.88f, 0.42f, 1.05f);
                    return;
                }

                string state;
                switch (hint)
                {
                    case "stand": state = _chaseTarget != null || _allyCombatMob != null ? "battle_idle" : "idle"; break;
                    case "walk": state = "walk"; break;
                    case "run": state = "run"; break;
                    case "hit": state = "hit"; break;
                    case "down": state = "down"; break;
                    case "downwait": state = "downwait"; break;
                    case "downdamage": state = "downdamage"; break;
                    case "downup": state = "downup"; break;
                    case "die": state = "die"; break;
                    default: state = "idle"; break;
                }

                // Only looping hints are remembered in _curAnim, so a one-shot can be replayed at
                // once. One-shot hit, downup and die set their own locks; die's 5 seconds keeps
                // idle and walk requests out while the death plays.
                _curAnim = loop ? hint : "";
                _humanoidAsm.PlayActionState(state, _humanoidWeaponId, loop, loop ? 0.12f : 0.05f);
                if (!loop)
                {
                    if (hint == "hit") _humanoidAnimLockUntil = Time.time + 0.28f;
                    else if (hint == "downup") _humanoidAnimLockUntil = Time.time + 0.65f;
                    else if (hint == "die") _humanoidAnimLockUntil = Time.time + 5.0f;
                }
                else if ((hint == "walk" || hint == "run") && _humanoidMoveSpeed > 1f)
                {
                    _humanoidAsm.SetLocomotionSpeedScale(_humanoidMoveSpeed / Mathf.Max(10f, _humanoidAsm.CurrentLocomotionWalkSpeed));
                }
                return;
            }

            // The legacy path needs both the clip metadata and the Animation component. Unlike the
            // humanoid path, a hit is dropped during a lock only for unique bosses.
            if (_meta == null || _anim == null) return;

            // Đang đóng băng — chỉ cho phép die
            if (_animFrozen && hint != "die") return;

            bool criticalMob = hint == "die" || hint == "down" || hint == "downdamage";
            bool isAttack = hint == "attack" || hint == "attack01" || hint == "attack02" ||
                            hint == "attack03" || hint == "skill";
            if (!criticalMob && !isAttack && Time.time < _mobAnimLockUntil)
            {
                if (hint == "stand" || (hint == "hit" && IsUniqueBoss)) return;
                // Locomotion theo world velocity — poll 200ms không được nuốt walk↔run.
                if ((hint == "walk" || hint == "run") &&
                    Time.time < _mobAnimLockUntil - 0.14f)
                {
                    return;
                }
            }

            if (loop && _curAnim == hint)
            {
                if (hint == "walk" || hint == "run")
                {
                    SyncNonHumanoidLocoSpeed(hint);
                }
                return;
            }

            AnimationClip clipToPlay = null;

            bool isDownFamily = (hint == "down" || hint == "downwait" || hint == "downdamage" || hint == "downup");

            // Down-family hints look for exactly named clips first, each with its own fallback
            // chain that ends at the default or stand clip. Other hints try numbered default
            // actions and named clips in the order shown.
            if (isDownFamily)
            {
                // Tìm đích danh chính xác tên xen file down.ani, downwait.ani...
                clipToPlay = FindExactSubClip(hint);

                if (clipToPlay == null && hint == "downwait") clipToPlay = FindExactSubClip("down");
                if (clipToPlay == null && hint == "downdamage")
                {
                    clipToPlay = FindExactSubClip("downwait") ?? FindExactSubClip("damage") ?? FindExactSubClip("hit");
                }
                if (clipToPlay == null && hint == "downup")
                {
                    clipToPlay = _meta.GetActionClip("default", 0) ?? _meta.FindClip("stand");
                }
                
                if (clipToPlay == null && hint == "down")
                {
                    clipToPlay = _meta.FindClip("damage") ?? _meta.GetActionClip("default", 0) ?? _meta.FindClip("stand");
                }
            }
            else if (hint == "stand") clipToPlay = _meta.GetActionClip("default", 0) ?? _meta.FindClip("stand");
            else if (hint == "walk") clipToPlay = _meta.GetActionClip("default", 1) ?? _meta.FindClip("walk") ?? _meta.FindClip("move");
            else if (hint == "run") clipToPlay = _meta.GetActionClip("default", 7) ?? _meta.FindClip("run") ?? _meta.FindClip("walk");
            else if (hint == "attack01") clipToPlay = _meta.FindClip("attack01") ?? _meta.GetActionClip("default", 2) ?? _meta.FindClip("attack");
            else if (hint == "attack02") clipToPlay = _meta.FindClip("attack02") ?? _meta.GetActionClip("default", 4) ?? _meta.FindClip("attack01") ?? _meta.FindClip("attack");
            else if (hint == "attack03") clipToPlay = _meta.FindClip("attack03") ?? _meta.GetActionClip("default", 5) ?? _meta.FindClip("attack01") ?? _meta.FindClip("attack");
            else if (hint == "attack") clipToPlay = _meta.GetActionClip("default", 3) ?? _meta.GetActionClip("default", 2) ?? _meta.FindClip("attack") ?? _meta.FindClip("atk");
            else if (hint == "hit") clipToPlay = _meta.FindClip("damage") ?? _meta.FindClip("hit");
            else if (hint == "die") clipToPlay = _meta.FindClip("die") ?? _meta.FindClip("dead");

            // A hint with no clip falls back to the first clip in the metadata; with no clips at
            // all, nothing plays.
            if (clipToPlay == null && _meta.clips != null && _meta.clips.Count > 0)
                clipToPlay = _meta.clips[0];

            if (clipToPlay == null) return;

            // Clips are attached to the Animation component on first use under their own name, so
            // the name lookups below find them.
            if (_anim.GetClip(clipToPlay.name) == null)
                _anim.AddClip(clipToPlay, clipToPlay.name);

            WrapMode wrap = loop ? WrapMode.Loop : WrapMode.Once;
            clipToPlay.wrapMode = wrap;

            AnimationState st = _anim[clipToPlay.name];
            st.wrapMode = wrap;
            // Locomotion clips play at a speed matched to the move speed; every other clip plays
            // at normal speed.
            if (hint == "walk" || hint == "run")
            {
                st.speed = ComputeNonHumanoidLocoClipSpeed(hint);
            }
            else
            {
                st.speed = 1f;
            }

            // Attacks blend in 0.09, hits 0.07, die 0.12 and everything else 0.22; StopAll fades
            // out every other clip on the component.
            float fade = isAttack ? 0.09f : hint == "hit" ? 0.07f : hint == "die" ? 0.12f : 0.22f;
            _curAnim = loop ? hint : "";
            _anim.CrossFade(clipToPlay.name, fade, PlayMode.StopAll);

            // A one-shot, non-critical clip sets a lock from its length clamped to 0.35..1.85:
            // attacks lock for 85% of it, hits for at most 0.28. E.g. a 0.4 clip locks an attack
            // for 0.34 and a hit for 0.26. The stand loop is then queued with CompleteOthers so it
            // starts after the one-shot ends; die, down and downdamage queue nothing.
            if (!loop && !criticalMob)
            {
                float maxSec = Mathf.Clamp(clipToPlay.length, 0.35f, 1.85f);
                if (isAttack) _mobAnimLockUntil = Time.time + maxSec * 0.85f;
                else if (hint == "hit") _mobAnimLockUntil = Time.time + Mathf.Min(0.28f, maxSec * 0.65f);

                AnimationClip stand = _meta.GetActionClip("default", 0) ?? _meta.FindClip("stand");
                if (stand != null)
                {
                    if (_anim.GetClip(stand.name) == null) _anim.AddClip(stand, stand.name);
                    stand.wrapMode = WrapMode.Loop;
                    _anim[stand.name].wrapMode = WrapMode.Loop;
                    _anim.CrossFadeQueued(stand.name, 0.2f, QueueMode.CompleteOthers);
                }
            }
            // Only the legacy path reaches this after starting a clip; every earlier return skips
            // the rider.
            PlayRiderAnim(hint, loop);
        }

        /// <summary>
        /// Scales locomotion playback by the ratio of current move speed to a reference speed taken
        /// from the definition. E.g. runSpeed 50 gives a reference of 26, so moving at 30 plays at
        /// 1.15; walkSpeed 40 gives 11.2, so moving at 6 gives 0.54, clamped up to 0.78. Move
        /// speeds of 0.5 or less play at 1.
        /// </summary>
        private float ComputeNonHumanoidLocoClipSpeed(string hint)
        {
            if (_mobMoveSpeed <= 0.5f) return 1f;
            float refClip = hint == "run"
                ? Mathf.Clamp(Def != null && Def.runSpeed > 5f ? Def.runSpeed * 0.52f : 24f, 14f, 44f)
                : Mathf.Clamp(Def != null && Def.walkSpeed > 2f ? Def.walkSpeed * 0.28f : 12f, 8f, 20f);
            return Mathf.Clamp(_mobMoveSpeed / Mathf.Max(6f, refClip), 0.78f, 1.48f);
        }

        /// <summary>
        /// Applies the speed to every enabled looping state, not only the clip for hint, so a
        /// looping stand that is still blending out also takes the locomotion speed.
        /// </summary>
        private void SyncNonHumanoidLocoSpeed(string hint)
        {
            if (_anim == null) return;
            float s = ComputeNonHumanoidLocoClipSpeed(hint);
            foreach (AnimationState state in _anim)
            {
                if (state != null && state.enabled && state.wrapMode == WrapMode.Loop)
                {
                    state.speed = s;
                }
            }
        }
    }
}

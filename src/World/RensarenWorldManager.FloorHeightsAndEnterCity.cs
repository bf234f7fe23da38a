/*
 * Works out standing heights for players, NPCs and dock spawns by casting rays down through the
 * scene, then uses them to place the player when a character enters the world or changes city.
 * Each height sampler casts one ray straight down into the shared static buffer _wmStepRayBuf and
 * sorts the hits nearest-first. It skips triggers and the colliders of players, monsters, NPCs and
 * companions, and keeps the first or best hit that passes its own slope and height window.
 * EnterWorldAsync must run first: it builds the avatar object and its stats, combat and controller
 * components, which EnterCity and EnterCityAsync then reuse. Both city-entry paths rebuild the
 * entity root, stream regions, place the player and camera, spawn NPCs and monsters, bind the
 * world systems and save.
 */
using System.Collections;
using System.Collections.Generic;
using RENSAREN.Data;
using RENSAREN.Core;
using RENSAREN.Outer;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>Lowest solid support under feet (prefer shallow walkways over tall dock/zone slabs).</summary>
        public static float SampleLowSurfaceY(Vector3 worldPos, float expectedY)
        {
            // Casts from 12 above the expected height and reaches 108 below it. With expectedY =
            // 50 the ray starts at 62, and the cap below only lets through surfaces at or below
            // 60.
            int n = Physics.RaycastNonAlloc(new Vector3(worldPos.x, expectedY + 12f, worldPos.z), Vector3.down, _wmStepRayBuf, 120f);
            if (n > 0)
            {
                // Hits are sorted nearest-first, so the first hit that passes the filters is the
                // highest usable surface under the point.
                SortWmHitsByDistance(_wmStepRayBuf, n);
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = _wmStepRayBuf[i];
                    if (h.collider == null || h.collider.isTrigger) continue;
                    if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    // A normal.y of 0.45 lets slopes up to about 63 degrees count as floor;
                    // anything steeper is treated as wall.
                    if (h.normal.y < 0.45f) continue;
                    if (h.point.y > expectedY + 10f) continue;
                    return h.point.y;
                }
            }
            // No usable collider was hit, so the height comes from terrain sampling instead.
            return SampleTerrainY(worldPos, expectedY, true);
        }

        /// <summary>Ground feet for NPCs / imported props — prefers real walkways over disconnected dock/mesh slabs floating above land.</summary>
        public static float SampleNpcFloorY(Vector3 worldPos, float expectedY)
        {
            // Terrain that lies within 35 units of the expected height lifts the reference height.
            // For example, expectedY 100 with terrain at 120 gives refY 120, while terrain at 160
            // is ignored and refY stays 100.
            float terrainY = SampleTerrainY(worldPos, expectedY, true);
            float refY = (!float.IsNaN(terrainY) && Mathf.Abs(terrainY - expectedY) <= 35f)
                ? Mathf.Max(expectedY, terrainY)
                : expectedY;

            // Casts from 28 above refY down to 62 below it. With refY 120 the ray covers 148 down
            // to 58, and the window check below keeps only hits from 110 to 146.
            int n = Physics.RaycastNonAlloc(new Vector3(worldPos.x, refY + 28f, worldPos.z), Vector3.down, _wmStepRayBuf, 90f);
            if (n > 0)
            {
                SortWmHitsByDistance(_wmStepRayBuf, n);
                // bestFloorY is the first hit that also has clear headroom. bestAnyY is the first
                // hit that only passes the basic filters and serves as the fallback.
                float bestFloorY = float.NaN;
                float bestAnyY = float.NaN;

                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = _wmStepRayBuf[i];
                    if (h.collider == null || h.collider.isTrigger) continue;
                    if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    // This check is stricter than SampleLowSurfaceY: normal.y must be at least
                    // 0.55, so slopes steeper than about 57 degrees are rejected.
                    if (h.normal.y < 0.55f) continue;
                    if (h.point.y > refY + 26f || h.point.y < refY - 10f) continue;

                    // Colliders named "Region_" are treated as terrain regions and, like bridges
                    // and walkways, may be accepted even in the top band above refY + 20.
                    bool isTerrainRegion = h.collider.name.StartsWith("Region_", System.StringComparison.Ordinal);
                    bool isBridgeNav = IsBridgeOrWalkwayCollider(h.collider);
                    bool isHighMesh = h.point.y > refY + 20f;
                    if (!isTerrainRegion && !isBridgeNav && isHighMesh)
                        continue; // unknown tall MeshCollider (dock / zone slab) — not someone's floor

                    if (float.IsNaN(bestAnyY)) bestAnyY = h.point.y;

                    bool blockedAbove = false;
                    // The upward check uses the second buffer, _wmTerrainRayBuf, so the downward
                    // hits in _wmStepRayBuf being iterated are not overwritten. The ray starts 2.2
                    // above the hit and reaches 13.5 up.
                    int up = Physics.RaycastNonAlloc(h.point + Vector3.up * 2.2f, Vector3.up, _wmTerrainRayBuf, 13.5f);
                    for (int k = 0; k < up; k++)
                    {
                        RaycastHit uh = _wmTerrainRayBuf[k];
                        if (uh.collider == null || uh.collider.isTrigger) continue;
                        if (uh.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                        if (uh.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                        if (uh.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                        if (uh.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                        // A solid hit within 11.5 of the ray origin means something sits between
                        // 2.2 and 13.7 above the floor, so the spot is treated as being under a
                        // roof or inside a structure.
                        if (uh.distance < 11.5f) { blockedAbove = true; break; }
                    }
                    if (blockedAbove) continue;

                    bestFloorY = h.point.y;
                    break;
                }

                // A floor with headroom wins. Otherwise the first filtered hit is used even though
                // something is overhead.
                if (!float.IsNaN(bestFloorY)) return bestFloorY;
                if (!float.IsNaN(bestAnyY)) return bestAnyY;
            }

            // Nothing usable was found in the window, so this falls back to the looser low-surface
            // sampler.
            return SampleLowSurfaceY(worldPos, expectedY);
        }

        /// <summary>Resume saved position — do not snap to stale city spawn when world pos is valid.</summary>
        public static float SampleSavedPlayerPosY(Vector3 worldPos, float savedY)
        {
            // Terrain counts only if sampling gives a finite-looking value within ±50000; the flag
            // controls whether results below are raised to the terrain height.
            float terrainRef = SampleTerrainY(worldPos, savedY, true);
            bool hasTerrain = !float.IsNaN(terrainRef) && Mathf.Abs(terrainRef) < 50000f;
            // A savedY of exactly 0 (within 0.001) is treated as unset when terrain lies more than
            // 15 away from zero. EnterWorldAsync writes 0 when the saved Y is NaN, so such saves
            // snap to terrain, or to 0 if there is no terrain.
            if (float.IsNaN(savedY) || float.IsInfinity(savedY)
                || (Mathf.Abs(savedY) < 0.001f && hasTerrain && Mathf.Abs(terrainRef) > 15f))
            {
                return hasTerrain ? terrainRef : 0f;
            }

            // Casts from 28 above the saved height down to 72 below it; the filter below drops
            // hits more than 24 above savedY.
            int n = Physics.RaycastNonAlloc(new Vector3(worldPos.x, savedY + 28f, worldPos.z), Vector3.down, _wmStepRayBuf, 100f);
            float bestNearY = float.NaN;
            float bestNearDist = float.MaxValue;
            float bestHeadroomHiY = float.NaN;
            if (n > 0)
            {
                SortWmHitsByDistance(_wmStepRayBuf, n);
                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = _wmStepRayBuf[i];
                    if (h.collider == null || h.collider.isTrigger) continue;
                    if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    if (h.normal.y < 0.45f) continue;
                    if (h.point.y > savedY + 24f) continue;

                    bool isTerrainRegion = h.collider.name.StartsWith("Region_", System.StringComparison.Ordinal);
                    bool isBridgeNav = IsBridgeOrWalkwayCollider(h.collider);
                    bool headroomOk = HasWalkableHeadroom(h.point, 10.5f);
                    // A hit qualifies if it is a terrain region or a bridge or walkway. Any other
                    // surface qualifies only with 10.5 of headroom and, when terrain exists, no
                    // more than 38 above it.
                    bool eligible = isTerrainRegion || isBridgeNav || (headroomOk && (!hasTerrain || h.point.y <= terrainRef + 38f));
                    if (!eligible) continue;

                    // Records only the first, and so highest, non-region surface with headroom
                    // lying between 2 below and 22 above the saved height. Typically this is an
                    // upper deck or a walkway the player may have been standing on.
                    if (headroomOk && !isTerrainRegion && h.point.y >= savedY - 2f && h.point.y <= savedY + 22f
                        && float.IsNaN(bestHeadroomHiY))
                        bestHeadroomHiY = h.point.y;

                    // Among eligible hits no higher than 12 above savedY, the one closest in
                    // height to the save wins.
                    if (h.point.y <= savedY + 12f)
                    {
                        float d = Mathf.Abs(h.point.y - savedY);
                        if (d < bestNearDist)
                        {
                            bestNearDist = d;
                            bestNearY = h.point.y;
                        }
                    }
                }

                if (!float.IsNaN(bestHeadroomHiY))
                {
                    // The upper deck is preferred when nothing near was found or it sits more than
                    // 3 above the nearest hit. With savedY 40, a ground hit at 40 and a deck at
                    // 45, the deck wins because 45 > 43, and the result is raised to terrain if
                    // terrain is higher.
                    if (float.IsNaN(bestNearY) || bestHeadroomHiY > bestNearY + 3f)
                        return hasTerrain ? Mathf.Max(bestHeadroomHiY, terrainRef) : bestHeadroomHiY;
                }
            }

            // Results are never returned below the sampled terrain when terrain exists.
            if (!float.IsNaN(bestNearY))
                return hasTerrain ? Mathf.Max(bestNearY, terrainRef) : bestNearY;
            // Empty underneath the saved spot — fall back to the terrain surface.
            if (!hasTerrain)
                return savedY;
            return terrainRef;
        }

        /// <summary>Moves a saved spawn to safe ground when it is enclosed, blocked overhead, near a gate or underwater.</summary>
        Vector3 RescueSavedSpawnIfTrappedInWall(Vector3 spawn)
        {
            // A spawn counts as trapped without 9.5 of headroom, within 22 of a teleport gate
            // centre, or if the egress check with radius 14 and count 4 fails.
            bool trapped = !HasWalkableHeadroom(spawn, 9.5f)
                || IsNearTeleportGateCenter(spawn.x, spawn.z, 22f)
                || !HasOpenWalkableEgress(spawn, 14f, 4);
            // The spawn also counts as trapped when the nav grid reports water more than 3.2 above
            // the feet.
            if (!trapped && ActiveNavGrid != null && ActiveNavGrid.TryGetWaterLevel(spawn.x, spawn.z, out float wLev)
                && wLev - spawn.y > 3.2f)
                trapped = true;

            if (!trapped)
            {
                // The capsule runs from 5.8 to 13.5 above the feet with radius 2.1, roughly where
                // a standing body would be. Any solid overlap other than terrain regions, walkways
                // or actors means the spawn is inside geometry.
                Vector3 a = spawn + Vector3.up * 5.8f;
                Vector3 b = spawn + Vector3.up * 13.5f;
                int hits = Physics.OverlapCapsuleNonAlloc(a, b, 2.1f, _wmOvBuf);
                for (int h = 0; h < hits; h++)
                {
                    Collider oc = _wmOvBuf[h];
                    if (oc == null || oc.isTrigger) continue;
                    if (oc.name.StartsWith("Region_", System.StringComparison.Ordinal)) continue;
                    if (IsBridgeOrWalkwayCollider(oc)) continue;
                    if (oc.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (oc.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (oc.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (oc.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    trapped = true;
                    break;
                }
            }

            if (!trapped) return spawn;
            // Trapped spawns are moved to flat ground searched within 240 units; untrapped spawns
            // are returned unchanged.
            return FindSafeFlatGroundNear(spawn, 240f, true, true);
        }

        /// <summary>Feet Y on an in-world dock/pier (not harbour water).</summary>
        public static float SampleDockOrGroundY(Vector3 worldPos, float expectedY)
        {
            float waterLevel = float.NegativeInfinity;
            // Water level is read only when a manager instance and nav grid exist; otherwise
            // hasWater is false and the water filters below are skipped.
            bool hasWater = Instance?.ActiveNavGrid != null
                && Instance.ActiveNavGrid.TryGetWaterLevel(worldPos.x, worldPos.z, out waterLevel);

            // Casts from 45 above expectedY down to 50 below it, a taller window than the other
            // samplers so that high piers are reached.
            int n = Physics.RaycastNonAlloc(new Vector3(worldPos.x, expectedY + 45f, worldPos.z), Vector3.down, _wmStepRayBuf, 95f);
            if (n > 0)
            {
                SortWmHitsByDistance(_wmStepRayBuf, n);
                float bestDock = float.NaN;
                float bestWalk = float.NaN;

                for (int i = 0; i < n; i++)
                {
                    RaycastHit h = _wmStepRayBuf[i];
                    if (h.collider == null || h.collider.isTrigger) continue;
                    if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    if (h.normal.y < 0.48f) continue;
                    // Surfaces less than 1.2 above the water are rejected so the harbour surface
                    // or seabed is not picked.
                    if (hasWater && h.point.y < waterLevel + 1.2f) continue;

                    // Dock detection is by name: the collider's own name plus its parent's name,
                    // lower-cased, are searched for the keywords below.
                    string hn = (h.collider.name + " " + (h.collider.transform.parent != null ? h.collider.transform.parent.name : "")).ToLowerInvariant();
                    bool isDock = hn.Contains("ferry") || hn.Contains("dock") || hn.Contains("pier") || hn.Contains("naru")
                        || hn.Contains("port") || hn.Contains("bridge") || hn.Contains("brg");

                    // Dock surfaces within 32 of expectedY keep the highest one. Other surfaces
                    // must be within 18 and keep the one closest in height to expectedY.
                    if (isDock && Mathf.Abs(h.point.y - expectedY) <= 32f)
                    {
                        if (float.IsNaN(bestDock) || h.point.y > bestDock) bestDock = h.point.y;
                    }
                    else if (Mathf.Abs(h.point.y - expectedY) <= 18f)
                    {
                        if (float.IsNaN(bestWalk) || Mathf.Abs(h.point.y - expectedY) < Mathf.Abs(bestWalk - expectedY))
                            bestWalk = h.point.y;
                    }
                }

                if (!float.IsNaN(bestDock)) return bestDock;
                if (!float.IsNaN(bestWalk)) return bestWalk;
            }

            // With no hit and no water the caller's height is used as is. Over water the feet are
            // held at least 2.5 above the surface.
            if (!hasWater) return expectedY;
            return Mathf.Max(expectedY, waterLevel + 2.5f);
        }

        public static Vector3 SampleDockOrGroundPos(Vector3 worldPos, float expectedY)
        {
            // Starts from the dock-or-ground height, then checks that something solid really sits
            // under those feet at the same x and z.
            float feetY = SampleDockOrGroundY(worldPos, expectedY);
            float waterLevel = float.NegativeInfinity;
            bool hasWater = Instance?.ActiveNavGrid != null
                && Instance.ActiveNavGrid.TryGetWaterLevel(worldPos.x, worldPos.z, out waterLevel);

            // Short confirmation ray from 12 above feetY down to 6 below it. The first hit above
            // the water margin fixes the height and ends the search.
            int n = Physics.RaycastNonAlloc(new Vector3(worldPos.x, feetY + 12f, worldPos.z), Vector3.down, _wmStepRayBuf, 18f);
            SortWmHitsByDistance(_wmStepRayBuf, n);
            bool onDock = false;
            for (int i = 0; i < n; i++)
            {
                RaycastHit h = _wmStepRayBuf[i];
                if (h.collider == null || h.collider.isTrigger || h.normal.y < 0.48f) continue;
                if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                if (hasWater && h.point.y < waterLevel + 1.2f) continue;
                feetY = h.point.y;
                onDock = true;
                break;
            }

            if (onDock)
                return new Vector3(worldPos.x, feetY, worldPos.z);

            // No support was found under the point, so nearby dock surfaces are searched on rings
            // of 8, 16, 24 and 34 units around it.
            float[] radii = { 8f, 16f, 24f, 34f };
            for (int r = 0; r < radii.Length; r++)
            {
                float radius = radii[r];
                for (int a = 0; a < 12; a++)
                {
                    // Twelve probes per ring at 30-degree steps, 48 probes in all. At radius 8,
                    // probe a = 3 lands at angle 90 degrees, which is (x, z + 8).
                    float ang = a * (Mathf.PI * 2f / 12f);
                    Vector3 probe = new Vector3(
                        worldPos.x + Mathf.Cos(ang) * radius,
                        expectedY,
                        worldPos.z + Mathf.Sin(ang) * radius);
                    // The probe hits are read in the order the physics query returns them; the
                    // first hit that passes the filters and has a dock-style name is returned.
                    int m = Physics.RaycastNonAlloc(new Vector3(probe.x, expectedY + 45f, probe.z), Vector3.down, _wmStepRayBuf, 95f);
                    for (int i = 0; i < m; i++)
                    {
                        RaycastHit h = _wmStepRayBuf[i];
                        if (h.collider == null || h.collider.isTrigger || h.normal.y < 0.52f) continue;
                        if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                        if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                        // The ring search asks for a larger water margin of 1.8 and a flatter
                        // normal of at least 0.52 than the centre check does.
                        if (hasWater && h.point.y < waterLevel + 1.8f) continue;
                        string hn = (h.collider.name + " " + (h.collider.transform.parent != null ? h.collider.transform.parent.name : "")).ToLowerInvariant();
                        // The ring search accepts the names ferry, dock, pier, naru, port and
                        // bridge.
                        if (!hn.Contains("ferry") && !hn.Contains("dock") && !hn.Contains("pier") && !hn.Contains("naru")
                            && !hn.Contains("port") && !hn.Contains("bridge"))
                            continue;
                        return new Vector3(probe.x, h.point.y, probe.z);
                    }
                }
            }

            // No dock was found nearby, so the sampled height is used at the original x and z.
            return new Vector3(worldPos.x, feetY, worldPos.z);
        }

        public IEnumerator EnterWorldAsync(RensarenSavedCharacter ch, RensarenWorldHudUI hud, System.Action<float> onProgress = null)
        {
            // HUD references are stored before any world setup runs. Without a HUD the nameplate
            // layer falls back to the canvas transform, or to null.
            Hud = hud;
            WorldHudCanvas = hud != null ? hud.CanvasComp : null;
            WorldNameplateLayer = hud != null ? hud.NameplateLayer : (WorldHudCanvas != null ? WorldHudCanvas.transform : null);

            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            db.ApplyLanguage(RensarenLocalization.CurrentLanguageId);
            // Database language and character world data are prepared before the city lookup. An
            // unknown cityId falls back to the starter city for the character's race.
            db.EnsureCharacterWorldInitialized(ch);
            RensarenCompanionController.EnsureCosSlotsMigrated(ch);
            RensarenCityDef cityForSpawn = db.GetCity(ch.cityId) ?? db.GetStarterCity((RENSAREN.Data.RensarenRace)ch.race);

            Vector3? customStart = null;
            // A saved position is used only if the save has one and its x and z are finite.
            if (ch.hasWorldPos && !float.IsNaN(ch.posX) && !float.IsNaN(ch.posZ)
                && !float.IsInfinity(ch.posX) && !float.IsInfinity(ch.posZ))
            {
                // Region-scale sanity only — coast/valley cities extend well past old ±2.2 km clamp.
                float minX = (cityForSpawn.minRx - cityForSpawn.originRx - 1) * 1920f;
                float maxX = (cityForSpawn.maxRx - cityForSpawn.originRx + 2) * 1920f;
                float minZ = (cityForSpawn.minRy - cityForSpawn.originRy - 1) * 1920f;
                float maxZ = (cityForSpawn.maxRy - cityForSpawn.originRy + 2) * 1920f;
                bool inCluster = ch.posX >= minX && ch.posX <= maxX && ch.posZ >= minZ && ch.posZ <= maxZ;
                // Positions outside the cluster leave customStart null, so the city's starter
                // spawn is used instead.
                if (inCluster)
                    customStart = new Vector3(ch.posX, float.IsNaN(ch.posY) ? 0f : ch.posY, ch.posZ);
            }

            // Any previous avatar is destroyed and rebuilt from scratch. DontDestroyOnLoad keeps
            // the new one alive when the active scene changes.
            if (_playerGo != null) Destroy(_playerGo);
            _playerGo = new GameObject("PlayerAvatar_" + ch.characterName);
            DontDestroyOnLoad(_playerGo);
            Stats = _playerGo.AddComponent<RensarenPlayerStats>();
            Combat = _playerGo.AddComponent<RensarenCombatSystem>();
            PlayerCtrl = _playerGo.AddComponent<RensarenPlayerController>();
            RensarenCharacterAssembler asm = _playerGo.AddComponent<RensarenCharacterAssembler>();
            // Stats are bound to the save before the quick-slot rows are normalised and before
            // EnterCityAsync reads Stats.CharData.
            Stats.Bind(ch);
            NormalizeQuickSlotRows(ch);

            // The saved facing is used only when the save has a world position; otherwise the
            // city's spawn yaw applies.
            float yaw = ch.hasWorldPos ? ch.yawDeg : cityForSpawn.spawnYaw;
            // Only the progress fraction is forwarded to onProgress; the status text is dropped.
            yield return EnterCityAsync(cityForSpawn.id, customStart, yaw, asm, false, 0, (_, p) => onProgress?.Invoke(p));
        }

        public void EnterWorld(RensarenSavedCharacter ch, RensarenWorldHudUI hud)
        {
            // Starts the coroutine without progress reporting, and the caller does not wait for it
            // to finish.
            StartCoroutine(EnterWorldAsync(ch, hud));
        }

        /// <summary>Ensures a fresh character always has a basic offensive skill in slot 0 (top-left of the quick bar).</summary>
        static void AutoGrantWeaponStarterSkill(RensarenSavedCharacter ch)
        {
            // Exits early if the character already knows a non-basic attack skill with an SP cost.
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            bool hasOffensive = false;
            foreach (int id in ch.learnedSkillIds)
            {
                RensarenSkillDef sk = db.GetSkill(id);
                if (sk != null && !sk.isBasic && sk.spCost > 0 && sk.skillType == "attack") { hasOffensive = true; break; }
            }
            if (hasOffensive) return;

            RensarenGameItemDef wpn = db.GetItem(ch.weaponId);
            // The weapon's typeId4 is the weapon type to match. With no weapon definition, a fixed
            // type is assumed based on race.
            int weaponType = wpn != null ? wpn.typeId4 : ((RENSAREN.Data.RensarenRace)ch.race == RENSAREN.Data.RensarenRace.Chinese ? 2 : 7);
            RensarenSkillDef pick = null;
            foreach (RensarenSkillDef sk in db.Skills)
            {
                if (sk.isBasic || sk.spCost <= 0 || sk.skillType != "attack") continue;
                // Skills are split by race through masteryId: below 500 for Chinese and 500 or
                // above for European. A race that is neither gets no skill.
                bool raceOk = ((RENSAREN.Data.RensarenRace)ch.race == RENSAREN.Data.RensarenRace.Chinese && sk.masteryId < 500)
                           || ((RENSAREN.Data.RensarenRace)ch.race == RENSAREN.Data.RensarenRace.European && sk.masteryId >= 500);
                if (!raceOk) continue;
                if (sk.skillLevel != 1) continue;
                if (sk.reqMasteryLevel > 5) continue; // very early, low-mastery skill
                // The first pass needs a level-1 skill with mastery requirement 5 or less that
                // lists the weapon type in either weapon requirement.
                if (sk.reqWeapon1 != weaponType && sk.reqWeapon2 != weaponType) continue;
                pick = sk; break;
            }
            // The second pass drops the weapon match so that any early race-appropriate attack
            // skill is chosen.
            if (pick == null)
            {
                // Fall back to any race-appropriate L1 attack skill
                foreach (RensarenSkillDef sk in db.Skills)
                {
                    if (sk.isBasic || sk.spCost <= 0 || sk.skillType != "attack" || sk.skillLevel != 1) continue;
                    if (sk.reqMasteryLevel > 5) continue;
                    bool raceOk = ((RENSAREN.Data.RensarenRace)ch.race == RENSAREN.Data.RensarenRace.Chinese && sk.masteryId < 500)
                               || ((RENSAREN.Data.RensarenRace)ch.race == RENSAREN.Data.RensarenRace.European && sk.masteryId >= 500);
                    if (!raceOk) continue;
                    pick = sk; break;
                }
            }
            if (pick == null) return;

            // Avoids a duplicate learned id if the skill is already known.
            if (!ch.learnedSkillIds.Contains(pick.id)) ch.learnedSkillIds.Add(pick.id);

            // Slot 0 is filled if empty and overwritten only if it holds an unknown or basic
            // skill. A slot 0 holding a non-skill entry is left untouched.
            RensarenQuickSlotEntry slot0 = ch.quickSlots.Find(q => q.slot == 0);
            if (slot0 == null)
            {
                ch.quickSlots.Add(new RensarenQuickSlotEntry { slot = 0, kind = "skill", refId = pick.id });
            }
            else if (slot0.kind == "skill")
            {
                RensarenSkillDef cur = db.GetSkill(slot0.refId);
                if (cur == null || cur.isBasic) slot0.refId = pick.id;
            }
        }

        public void EnterCity(int cityId, Vector3? customPos = null, float yawDeg = 0f, RensarenCharacterAssembler existingAsm = null,
            bool autoWarpToField = false, int focusMobId = 0)
        {
            // Any return cast in progress is cancelled before the map changes.
            CancelReturnCast();
            RensarenEfpRuntime.ClearHarmonySanctuaryField(false);
            RensarenGameFlowManager flow = RensarenGameFlowManager.Instance;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            // An unknown cityId falls back to the first city in the database.
            RensarenCityDef city = db.GetCity(cityId) ?? db.Cities[0];
            CurrentCity = city;
            if (Stats?.CharData != null) Stats.CharData.cityId = city.id;
            // The map cluster is activated and its regions indexed before the nav grid is loaded
            // for the same cluster, so water and nav queries below refer to the new city.
            flow.ActivateMapCluster(city.cluster, RensarenFlowState.InWorld);
            IndexActiveMapRegions(flow.ActiveMapRoot, city);
            ActiveNavGrid = RensarenWorldNavGrid.LoadForCluster(city.cluster);

            // Clears entity lists and stream packs from the previous city so stale actors are not
            // kept.
            if (_worldEntitiesRoot != null) Destroy(_worldEntitiesRoot);
            _worldEntitiesRoot = new GameObject("WorldEntities_" + city.code);
            ActiveNpcs.Clear();
            ActiveMobs.Clear();
            _mobStreamPacks.Clear();
            // The last streaming position is reset to a point far from any real position, so no
            // earlier position carries over into later streaming checks.
            _lastStreamPos = new Vector3(1e9f, 0f, 1e9f);

            Vector3 spawn = customPos ?? RensarenWorldDatabase.GetCityStarterSpawn(city);
            // Regions around the spawn are streamed in before height sampling, so that the
            // raycasts below can hit their colliders.
            UpdateRegionStreaming(city, spawn, force: true);
            if (customPos.HasValue)
            {
                // For a saved position the stored Y is re-snapped to the current geometry, but
                // only a finite-looking result replaces it, and the spot is then rescued if it is
                // enclosed.
                float syncedY = SampleSavedPlayerPosY(spawn, spawn.y);
                if (!float.IsNaN(syncedY) && Mathf.Abs(syncedY) < 50000f)
                    spawn.y = syncedY;
                spawn = RescueSavedSpawnIfTrappedInWall(spawn);
            }
            else
            {
                // Starter spawns are searched within 260 units. The third argument is true only
                // when no focus mob was requested.
                spawn = FindSafeFlatGroundNear(spawn, 260f, focusMobId <= 0);
            }

            // Falls back to the assembler already on the avatar, which EnterWorldAsync created.
            RensarenCharacterAssembler asm = existingAsm ?? _playerGo.GetComponent<RensarenCharacterAssembler>();
            _playerGo.transform.position = spawn;
            _playerGo.transform.rotation = UnityEngine.Quaternion.Euler(0f, yawDeg, 0f);
            asm.ApplyCharacterFromSaved(Stats.CharData, -1, -1, false, false, false);
            PlayerCtrl.Initialize(asm, Stats, Combat);
            PlayerCtrl.ClearTarget();

            CompanionCtrl = _playerGo.GetComponent<RensarenCompanionController>();
            if (CompanionCtrl == null) CompanionCtrl = _playerGo.AddComponent<RensarenCompanionController>();
            CompanionCtrl.Initialize(PlayerCtrl, Stats, asm);

            Camera cam = flow.CameraCtrl.UnityCamera;
            if (cam != null)
            {
                // The camera is placed 34 up and 72 back along -z from the spawn, looking at a
                // point 13 above the feet; the world camera then orbits from yaw + 180.
                flow.CameraCtrl.SetImmediateLookAt(spawn + new Vector3(0f, 34f, -72f), spawn + Vector3.up * 13f, 56f);
                WorldCam = cam.GetComponent<RensarenWorldCamera>();
                if (WorldCam == null) WorldCam = cam.gameObject.AddComponent<RensarenWorldCamera>();
                WorldCam.Initialize(cam, _playerGo.transform, yawDeg + 180f);
            }

            SpawnCityNpcsAndGate(city);

            // Monsters are registered first, then packs near the spawn are streamed in at once
            // with force: true.
            SpawnCityMonsters(city);
            UpdateMonsterPackStreaming(spawn, force: true);

            // Auto-warp applies only when entering at a starter spawn with no focus mob.
            bool autoWarp = autoWarpToField && focusMobId <= 0 && !customPos.HasValue;
            // Field status, sub-zone name and weather all come from the final spawn, after rescue
            // or search.
            _inFieldZone = !RensarenWorldDatabase.IsInsideSafeZone(city, spawn);
            _currentSubZoneName = db.GetZoneNameAtWorldPos(city, spawn);
            RensarenWeatherSystem.EnsureInstance().OnEnterCityOrZone(city.id, _inFieldZone);

            RensarenAudioManager.Instance?.PlayBgm(_inFieldZone ? city.fieldBgm : city.bgm, 0.72f);
            // Day wind pad + bird loops.
            RensarenAudioManager.Instance?.PlayAmbientProfile("day_wind.wav", 0.08f, new[] { "day_bird02.wav", "day_bird04.wav" });
            Hud?.BindWorld(this);
            // JobTrade and RemotePlayers are reused across city entries and created on this
            // GameObject only the first time.
            if (JobTrade == null)
                JobTrade = gameObject.GetComponent<RensarenJobTradeSystem>();
            if (JobTrade == null)
                JobTrade = gameObject.AddComponent<RensarenJobTradeSystem>();
            JobTrade.Bind(this);
            if (RemotePlayers == null)
                RemotePlayers = gameObject.GetComponent<RensarenRemotePlayerManager>();
            if (RemotePlayers == null)
                RemotePlayers = gameObject.AddComponent<RensarenRemotePlayerManager>();
            RemotePlayers.Bind(this);


            // The online world is entered only for authenticated clients and only after the final
            // spawn is known.
            if (Stats?.CharData != null && RensarenOnlineClient.Instance != null
                && RensarenOnlineClient.Instance.IsAuthenticated)
            {
                RensarenOnlineClient.Instance.EnterOnlineWorld(Stats.CharData, city.id, spawn, yawDeg);
            }

            // Removing the handler before adding it keeps exactly one subscription across repeated
            // city entries.
            Stats.OnLeveledUp -= HandleLeveledUp;
            Stats.OnLeveledUp += HandleLeveledUp;

            // The warp path returns before focus, position sync and save run.
            if (autoWarp)
            {
                TeleportToNearestMobCluster(showToast: true);
                return;
            }

            // The final position is written to the save data and then persisted.
            ApplyPostEnterFocus(spawn, focusMobId);
            SyncCharWorldPos();
            RensarenSaveProfileStore.Save();
        }

        void WakeDeferredPacksForMobId(int targetMobId)
        {
            if (targetMobId <= 0) return;
            // Iterates backwards because matching deferred packs are removed from the list as they
            // are woken.
            for (int i = _deferredUniqueBosses.Count - 1; i >= 0; i--)
            {
                RensarenMobStreamPack p = _deferredUniqueBosses[i];
                if (p == null || p.mobDef == null || p.mobDef.id != targetMobId) continue;
                if (!p.instantiated) EnsurePackInstantiated(p);
                SetPackActive(p, true);
                _deferredUniqueBosses.RemoveAt(i);
            }
            // Matching regular stream packs are instantiated and activated but stay in the stream
            // list.
            for (int i = 0; i < _mobStreamPacks.Count; i++)
            {
                RensarenMobStreamPack p = _mobStreamPacks[i];
                if (p == null || p.mobDef == null || p.mobDef.id != targetMobId) continue;
                if (!p.instantiated) EnsurePackInstantiated(p);
                SetPackActive(p, true);
            }
        }

        void ApplyPostEnterFocus(Vector3 spawn, int focusMobId)
        {
            // Deferred packs for the focus mob are woken first so their monsters are in ActiveMobs
            // for the search below.
            if (focusMobId > 0)
            {
                WakeDeferredPacksForMobId(focusMobId);
                RensarenMonsterAI target = null;
                float best = float.MaxValue;
                // Picks the closest living, active monster of the requested definition id.
                for (int i = 0; i < ActiveMobs.Count; i++)
                {
                    RensarenMonsterAI mob = ActiveMobs[i];
                    if (mob == null || mob.IsDead || !mob.gameObject.activeInHierarchy) continue;
                    if (mob.Def == null || mob.Def.id != focusMobId) continue;
                    float d = Vector3.Distance(spawn, mob.transform.position);
                    if (d < best) { best = d; target = mob; }
                }
                if (target != null)
                {
                    PlayerCtrl?.FaceTowards(target.transform.position);
                    // After facing the target, the camera yaw is set behind the player and snapped
                    // so it does not swing over.
                    if (WorldCam != null) { WorldCam.YawDeg = _playerGo.transform.eulerAngles.y + 180f; WorldCam.SnapNow(); }
                    PlayerCtrl?.SelectMonster(target);
                }
                else if (_inFieldZone)
                    PlayerCtrl?.SelectNearestMonster(320f);
            }
            else if (_inFieldZone)
                PlayerCtrl?.SelectNearestMonster(280f);
        }

        public IEnumerator EnterCityAsync(int cityId, Vector3? customPos = null, float yawDeg = 0f, RensarenCharacterAssembler existingAsm = null,
            bool autoWarpToField = false, int focusMobId = 0, System.Action<string, float> onStatus = null, string arrivalToast = null)
        {
            CancelReturnCast();
            RensarenEfpRuntime.ClearHarmonySanctuaryField(false);
            RensarenGameFlowManager flow = RensarenGameFlowManager.Instance;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            RensarenCityDef city = db.GetCity(cityId) ?? db.Cities[0];

            // Local helper that sends each stage both to the caller's callback and to the HUD
            // loading bar.
            void Status(string text, float p)
            {
                onStatus?.Invoke(text, p);
                Hud?.SetLoadingProgress(text, p);
            }

            Status($"Entering {city.name}…", 0.02f);
            // Each yield return null spreads the entry work across frames so the loading display
            // can update between stages.
            yield return null;

            CurrentCity = city;
            if (Stats?.CharData != null) Stats.CharData.cityId = city.id;
            flow.ActivateMapCluster(city.cluster, RensarenFlowState.InWorld);
            IndexActiveMapRegions(flow.ActiveMapRoot, city);
            ActiveNavGrid = RensarenWorldNavGrid.LoadForCluster(city.cluster);

            if (_worldEntitiesRoot != null) Destroy(_worldEntitiesRoot);
            _worldEntitiesRoot = new GameObject("WorldEntities_" + city.code);
            ActiveNpcs.Clear();
            ActiveMobs.Clear();
            _mobStreamPacks.Clear();
            _lastStreamPos = new Vector3(1e9f, 0f, 1e9f);

            Status("Loading region…", 0.1f);
            yield return null;

            // Same placement rules as EnterCity: saved positions are re-snapped and rescued,
            // starter spawns are searched within 260.
            Vector3 spawn = customPos ?? RensarenWorldDatabase.GetCityStarterSpawn(city);
            UpdateRegionStreaming(city, spawn, force: true);
            if (customPos.HasValue)
            {
                float syncedY = SampleSavedPlayerPosY(spawn, spawn.y);
                if (!float.IsNaN(syncedY) && Mathf.Abs(syncedY) < 50000f)
                    spawn.y = syncedY;
                spawn = RescueSavedSpawnIfTrappedInWall(spawn);
            }
            else
            {
                spawn = FindSafeFlatGroundNear(spawn, 260f, focusMobId <= 0);
            }

            Status("Spawning character…", 0.3f);
            yield return null;

            RensarenCharacterAssembler asm = existingAsm ?? _playerGo.GetComponent<RensarenCharacterAssembler>();
            _playerGo.transform.position = spawn;
            _playerGo.transform.rotation = UnityEngine.Quaternion.Euler(0f, yawDeg, 0f);
            // This call passes only three arguments, unlike the six-argument call in EnterCity.
            asm.ApplyCharacterFromSaved(Stats.CharData, -1, -1);
            PlayerCtrl.Initialize(asm, Stats, Combat);
            PlayerCtrl.ClearTarget();

            CompanionCtrl = _playerGo.GetComponent<RensarenCompanionController>();
            if (CompanionCtrl == null) CompanionCtrl = _playerGo.AddComponent<RensarenCompanionController>();
            CompanionCtrl.Initialize(PlayerCtrl, Stats, asm);

            Camera cam = flow.CameraCtrl.UnityCamera;
            if (cam != null)
            {
                flow.CameraCtrl.SetImmediateLookAt(spawn + new Vector3(0f, 34f, -72f), spawn + Vector3.up * 13f, 56f);
                WorldCam = cam.GetComponent<RensarenWorldCamera>();
                if (WorldCam == null) WorldCam = cam.gameObject.AddComponent<RensarenWorldCamera>();
                WorldCam.Initialize(cam, _playerGo.transform, yawDeg + 180f);
            }

            Status("Spawning city folk…", 0.55f);
            yield return null;

            SpawnCityNpcsAndGate(city);

            Status("Preparing monsters…", 0.82f);
            yield return null;
            SpawnCityMonsters(city);
            UpdateMonsterPackStreaming(spawn, force: true);

            bool autoWarp = autoWarpToField && focusMobId <= 0 && !customPos.HasValue;
            _inFieldZone = !RensarenWorldDatabase.IsInsideSafeZone(city, spawn);
            _currentSubZoneName = db.GetZoneNameAtWorldPos(city, spawn);
            RensarenWeatherSystem.EnsureInstance().OnEnterCityOrZone(city.id, _inFieldZone);

            // BGM is started without EnterCity's explicit 0.72 volume, and no ambient profile is
            // played here.
            RensarenAudioManager.Instance?.PlayBgm(_inFieldZone ? city.fieldBgm : city.bgm);
            Hud?.BindWorld(this);
            if (JobTrade == null)
                JobTrade = gameObject.GetComponent<RensarenJobTradeSystem>();
            if (JobTrade == null)
                JobTrade = gameObject.AddComponent<RensarenJobTradeSystem>();
            JobTrade.Bind(this);
            if (RemotePlayers == null)
                RemotePlayers = gameObject.GetComponent<RensarenRemotePlayerManager>();
            if (RemotePlayers == null)
                RemotePlayers = gameObject.AddComponent<RensarenRemotePlayerManager>();
            RemotePlayers.Bind(this);


            if (Stats?.CharData != null && RensarenOnlineClient.Instance != null
                && RensarenOnlineClient.Instance.IsAuthenticated)
            {
                RensarenOnlineClient.Instance.EnterOnlineWorld(Stats.CharData, city.id, spawn, yawDeg);
            }

            Stats.OnLeveledUp -= HandleLeveledUp;
            Stats.OnLeveledUp += HandleLeveledUp;

            // The warp branch reports progress 0.95 and ends the coroutine, so it never reaches 1,
            // the save or the arrival toast.
            if (autoWarp)
            {
                Status("Locating quest battlefield…", 0.95f);
                yield return null;
                TeleportToNearestMobCluster(showToast: true);
                yield break;
            }

            ApplyPostEnterFocus(spawn, focusMobId);

            Status("Entering the world…", 1f);
            yield return null;

            SyncCharWorldPos();
            RensarenSaveProfileStore.Save();

            // The arrival toast is shown only after the save on the normal path.
            if (!string.IsNullOrEmpty(arrivalToast))
                Hud?.ShowToast(arrivalToast);
        }

        bool HasLivingFieldMobNearby(Vector3 pos, float maxDist)
        {
            for (int i = 0; i < ActiveMobs.Count; i++)
            {
                RensarenMonsterAI mob = ActiveMobs[i];
                if (mob == null || mob.IsDead) continue;
                // Monsters inside the current city's safe zone are ignored; the distance test is
                // 3D and includes maxDist itself.
                if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, mob.transform.position)) continue;
                if (Vector3.Distance(pos, mob.transform.position) <= maxDist) return true;
            }
            return false;
        }

        public void SyncCharWorldPos()
        {
            // Does nothing without bound character data or an avatar.
            if (Stats?.CharData == null || _playerGo == null) return;
            // Buffs are copied into the save data along with the position.
            Stats.SyncBuffsToCharData();
            Vector3 p = _playerGo.transform.position;
            if (CurrentCity != null) Stats.CharData.cityId = CurrentCity.id;
            Stats.CharData.posX = p.x;
            Stats.CharData.posY = p.y;
            Stats.CharData.posZ = p.z;
            Stats.CharData.yawDeg = _playerGo.transform.eulerAngles.y;
            // Setting hasWorldPos makes the next EnterWorldAsync resume from this spot instead of
            // the city spawn, subject to the cluster bounds check.
            Stats.CharData.hasWorldPos = true;
        }
    }
}

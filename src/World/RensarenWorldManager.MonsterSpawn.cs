/*
 * Builds and streams a city's monster spawn packs. SpawnCityMonsters, or its coroutine form, turns
 * each usable spawn definition into a RensarenMobStreamPack in _mobStreamPacks, and creates mobs
 * at that point only for packs of grade 3 or rarity 3. UpdateMonsterPackStreaming and its async
 * variant wake, prewarm or sleep the other packs by horizontal distance from a focus point. To
 * wake a pack they call EnsurePackInstantiated, which places each mob with
 * FindSeparatedMobSpawnPos and IsSpawnClearOfSolidObstacles and registers it in both the pack and
 * ActiveMobs. ResolveEffectiveMobGrade picks each mob's grade, and the remaining helpers read the
 * same pack list or a static boss cooldown table.
 */
using System.Collections;
using System.Collections.Generic;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the pack list for a city in one call. Every pack whose spawn grade or mob
        /// rarity is 3 is created and activated at once, whatever its distance. The rest stay as
        /// records for the streaming pass. Spawns that are skipped here never appear in streaming,
        /// radar or pathing lookups, because all of those read only _mobStreamPacks.
        /// </summary>
        private void SpawnCityMonsters(RensarenCityDef city)
        {
            RensarenAssetCatalog cat = RensarenDatabase.Instance?.Catalog;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            // Returns before the Clear below, so a missing catalog or database leaves the previous
            // pack list in place.
            if (cat == null || wdb == null || city == null) return;

            // Only the list entries are dropped. Mobs already created for earlier packs are not
            // destroyed here and remain in ActiveMobs.
            _mobStreamPacks.Clear();
            List<RensarenMobSpawnDef> citySpawns = wdb.GetCityMobSpawns(city.id);
            for (int i = 0; i < citySpawns.Count; i++)
            {
                RensarenMobSpawnDef spawn = citySpawns[i];
                // Needs at least x, y and z in pos. Any entries after the third are ignored.
                if (spawn == null || spawn.pos == null || spawn.pos.Length < 3) continue;
                RensarenMobDef mobDef = wdb.GetMob(spawn.mobId);
                if (mobDef == null || string.IsNullOrEmpty(mobDef.bsr) || !cat.HasModelPrefab(mobDef.bsr)) continue;

                RensarenMobStreamPack pack = new RensarenMobStreamPack
                {
                    spawn = spawn,
                    mobDef = mobDef,
                    centerPos = new Vector3(spawn.pos[0], spawn.pos[1], spawn.pos[2]),
                    instantiated = false,
                    active = false
                };
                _mobStreamPacks.Add(pack);

                // Streaming methods skip grade-3 and rarity-3 packs entirely, so this is where
                // such packs get their mobs on the synchronous path.
                if (spawn.grade == 3 || mobDef.rarity == 3)
                {
                    EnsurePackInstantiated(pack);
                    SetPackActive(pack, true);
                }
            }
        }

        /// <summary>
        /// Coroutine form of SpawnCityMonsters that spreads boss creation across frames. Grade-3
        /// and rarity-3 packs within 1600 units horizontally of focusPos are created now. Farther
        /// ones are queued in _deferredUniqueBosses instead. Non-boss packs only become records
        /// here, so they never cost a yield.
        /// </summary>
        private IEnumerator SpawnCityMonstersAsync(RensarenCityDef city, Vector3 focusPos)
        {
            RensarenAssetCatalog cat = RensarenDatabase.Instance?.Catalog;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (cat == null || wdb == null || city == null) yield break;

            _mobStreamPacks.Clear();
            List<RensarenMobSpawnDef> citySpawns = wdb.GetCityMobSpawns(city.id);
            // Measures time spent since the last yield. It is restarted after each yield, so each
            // frame gets its own 22 ms budget.
            System.Diagnostics.Stopwatch mobSw = System.Diagnostics.Stopwatch.StartNew();
            for (int i = 0; i < citySpawns.Count; i++)
            {
                RensarenMobSpawnDef spawn = citySpawns[i];
                if (spawn == null || spawn.pos == null || spawn.pos.Length < 3) continue;
                RensarenMobDef mobDef = wdb.GetMob(spawn.mobId);
                if (mobDef == null || string.IsNullOrEmpty(mobDef.bsr) || !cat.HasModelPrefab(mobDef.bsr)) continue;

                RensarenMobStreamPack pack = new RensarenMobStreamPack
                {
                    spawn = spawn,
                    mobDef = mobDef,
                    centerPos = new Vector3(spawn.pos[0], spawn.pos[1], spawn.pos[2]),
                    instantiated = false,
                    active = false
                };
                _mobStreamPacks.Add(pack);

                if (spawn.grade == 3 || mobDef.rarity == 3)
                {
                    float bdx = pack.centerPos.x - focusPos.x;
                    float bdz = pack.centerPos.z - focusPos.z;
                    // Compares squared horizontal distance with 1600 squared and ignores height.
                    // For example, a pack 1000 across and 1300 ahead gives 1,000,000 + 1,690,000 =
                    // 2,690,000, which exceeds 2,560,000, so that boss is deferred.
                    if (bdx * bdx + bdz * bdz <= 1600f * 1600f)
                    {
                        EnsurePackInstantiated(pack);
                        SetPackActive(pack, true);
                        // The budget is checked only after a spawn has finished, so a single slow
                        // instantiate can run past 22 ms before the yield.
                        if (mobSw.ElapsedMilliseconds >= 22L)
                        {
                            yield return null;
                            mobSw.Restart();
                        }
                    }
                    else
                        _deferredUniqueBosses.Add(pack);
                }
            }
        }

        /// <summary>
        /// Creates the mob GameObjects for a pack once. A grade-3 or rarity-3 pack gets one mob at
        /// the spawn centre, snapped to the ground, with a ring fallback if the spot is blocked.
        /// Other packs get 1 to 5 mobs spread by FindSeparatedMobSpawnPos. Each mob gets a
        /// RensarenMonsterAI and an optional rider, and is appended to both pack.instances and
        /// ActiveMobs.
        /// </summary>
        private void EnsurePackInstantiated(RensarenMobStreamPack pack, bool flushCollidersSync = true)
        {
            // These early returns leave pack.instantiated false, so a later streaming pass can try
            // the same pack again.
            if (pack == null || pack.instantiated || _worldEntitiesRoot == null) return;
            RensarenAssetCatalog cat = RensarenDatabase.Instance?.Catalog;
            if (cat == null || pack.mobDef == null || pack.spawn == null) return;
            GameObject mobPrefab = cat.GetModelPrefab(pack.mobDef.bsr);
            if (mobPrefab == null) return;

            // Set before any placement, so any later call stops at the first check. The collider
            // flush below covers at least 140 units, or spawn.radius + 75 when that is larger; a
            // radius of 100 gives 175.
            pack.instantiated = true;
            // Opt-out instead of hammering a sync PhysX broadphase (plus city terrain mesh bake on async
            // stream bursts) every time a monster pack wakes — that pairing stalls the editor main thread.
            if (flushCollidersSync)
                FlushSolidCollidersAround(pack.centerPos, Mathf.Max(140f, pack.spawn.radius + 75f));

            // The nameplate parent is WorldNameplateLayer if present, else the HUD canvas
            // transform, else null. It is passed to each AI's Init.
            Transform parent = WorldNameplateLayer != null ? WorldNameplateLayer : (WorldHudCanvas != null ? WorldHudCanvas.transform : null);
            RensarenMobDef mobDef = pack.mobDef;
            RensarenMobSpawnDef spawn = pack.spawn;
            bool fixedGodCamp = spawn.grade == 3 || mobDef.rarity == 3;

            // Normal packs use spawn.count clamped to 1..5, so a count of 0 gives 1 and a count of
            // 9 gives 5. Their spread is at least 58 units or 1.25 × radius, so a radius of 60
            // yields 75. Grade-3 packs get one mob with a spread of at least 24.
            int count = fixedGodCamp ? 1 : Mathf.Clamp(spawn.count, 1, 5);
            float spreadRadius = fixedGodCamp ? Mathf.Max(24f, spawn.radius) : Mathf.Max(58f, spawn.radius * 1.25f);
            // A random pack rotation plus the golden angle (about 137.5° in radians) gives each
            // mob index a different starting bearing inside FindSeparatedMobSpawnPos.
            float packAngle = Random.Range(0f, Mathf.PI * 2f);
            float goldenAngle = 2.3999631f;
            // Holds positions already chosen in this pack, so later indices can keep their
            // distance from them.
            List<Vector3> placedInPack = new List<Vector3>(count);

            for (int idx = 0; idx < count; idx++)
            {
                Vector3 spawnPos = pack.centerPos;
                if (!fixedGodCamp)
                    spawnPos = FindSeparatedMobSpawnPos(pack.centerPos, spreadRadius, idx, count, packAngle, goldenAngle, placedInPack);
                else
                {
                    // Walkable ground is sampled first. Terrain sampling is the fallback when that
                    // fails.
                    if (!TrySampleEntityWalkableGroundY(spawnPos, pack.centerPos.y, out float raidFloor, 36f, 60f))
                        raidFloor = SampleTerrainY(spawnPos, pack.centerPos.y, true);
                    spawnPos.y = raidFloor;
                    // When the centre is blocked, 12 points 30° apart (0.5235988 rad) on a 14-unit
                    // ring are tried in order. A point is rejected if it lies in a city safe zone,
                    // if its ground is more than 12 units from raidFloor, or if obstacles remain
                    // within 5 units. If all 12 fail, the mob stays at the blocked centre.
                    if (!IsSpawnClearOfSolidObstacles(spawnPos, 5.2f))
                    {
                        for (int fb = 0; fb < 12; fb++)
                        {
                            float fa = fb * 0.5235988f;
                            Vector3 fp = new Vector3(spawnPos.x + Mathf.Cos(fa) * 14f, spawnPos.y, spawnPos.z + Mathf.Sin(fa) * 14f);
                            if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, fp))
                                continue;
                            if (!TrySampleEntityWalkableGroundY(fp, raidFloor, out float fg, 24f, 36f))
                                fg = SampleTerrainY(fp, raidFloor, true);
                            fp.y = fg;
                            if (Mathf.Abs(fp.y - raidFloor) > 12f || !IsSpawnClearOfSolidObstacles(fp, 5f))
                                continue;
                            spawnPos = fp;
                            break;
                        }
                    }
                }

                // Recorded before instantiation so that the next index's separation check already
                // sees this mob.
                placedInPack.Add(spawnPos);

                GameObject monsterGo = Instantiate(mobPrefab, _worldEntitiesRoot.transform);
                // Only non-grade-3 names get a suffix. ActiveMobs.Count grows by one per mob
                // below, so the names made within one call are distinct.
                monsterGo.name = fixedGodCamp ? mobDef.code : $"{mobDef.code}_{ActiveMobs.Count}";
                monsterGo.transform.position = spawnPos;
                // Grade-3 mobs always get a fixed 180° yaw. Other mobs get a random yaw.
                monsterGo.transform.rotation = Quaternion.Euler(0f, fixedGodCamp ? 180f : Random.Range(0f, 360f), 0f);

                RensarenMonsterAI ai = monsterGo.AddComponent<RensarenMonsterAI>();
                if (!string.IsNullOrEmpty(mobDef.riderBsr))
                {
                    GameObject riderPrefab = cat.GetModelPrefab(mobDef.riderBsr);
                    if (riderPrefab != null)
                    {
                        string riderLower = mobDef.riderBsr.ToLowerInvariant();
                        // Rider placement has three cases. For these two model keys the rider sits
                        // at the mob root's origin. Otherwise it sits on a descendant named saddle
                        // when one exists. Failing that, it uses a fixed local offset chosen by
                        // whether the key contains tigerwoman.
                        bool devilMountAnchor = riderLower.Contains("tahomet_devil") || riderLower.Contains("devilsaytan_devil");
                        Transform riderParent = devilMountAnchor ? null : FindDeepChildByName(monsterGo.transform, "saddle");
                        Transform mountedAnchor = riderParent != null ? riderParent : monsterGo.transform;
                        GameObject rider = Instantiate(riderPrefab, mountedAnchor);
                        rider.name = mobDef.code + "_Rider";

                        if (devilMountAnchor)
                        {
                            rider.transform.localPosition = Vector3.zero;
                            rider.transform.localRotation = Quaternion.identity;
                        }
                        else if (riderParent != null)
                        {
                            rider.transform.localPosition = Vector3.zero;
                            rider.transform.localRotation = Quaternion.identity;
                        }
                        else
                        {
                            rider.transform.localPosition = riderLower.Contains("tigerwoman")
                                ? new Vector3(0f, 26.02f, 0.04f)
                                : new Vector3(0f, 54.75f, -8.58f);
                            rider.transform.localRotation = Quaternion.identity;
                        }

                        // Overrides the rider prefab's own root scale after parenting. Parent
                        // scaling still applies.
                        rider.transform.localScale = Vector3.one;
                        ai.SetMountedRider(rider);
                    }
                }
                // Static placement passes isDynamicRespawn false, so the grade follows the fixed
                // table rules and no random roll is made.
                int effectiveGrade = ResolveEffectiveMobGrade(mobDef, spawn.grade, false);
                // The same spreadRadius used for placement is passed in, together with the spawn's
                // respawn time, zone name and alternate positions.
                ai.Init(mobDef, spawnPos, spreadRadius, parent, effectiveGrade, spawn.respawnSec, spawn.zoneName, spawn.altPositions);
                pack.instances.Add(ai);
                ActiveMobs.Add(ai);
            }
        }

        /// <summary>
        /// Returns true only for mobs of level 11 or higher while the menu reports an active party
        /// of four or more. The out values are filled from the party whenever one exists, even
        /// below four members. They stay 0 and false when the level or menu checks fail.
        /// </summary>
        public bool CanSpawnPartyGradeMobs(RensarenMobDef mobDef, out int activePartyCount, out bool isExpShareParty)
        {
            activePartyCount = 0;
            isExpShareParty = false;
            if (mobDef == null || mobDef.level < 11) return false;
            RensarenMenuFeatureWindowsUI menu = Hud?.Windows?.MenuFeatures;
            if (menu == null || !menu.HasActiveParty || menu.ActivePartyMembers == null) return false;
            activePartyCount = menu.ActivePartyMembers.Count;
            isExpShareParty = menu.ActivePartyExpShare;
            return activePartyCount >= 4;
        }

        /// <summary>
        /// Maps a requested grade to the grade a mob actually gets. Grade or rarity 3 always wins,
        /// followed by 6. Otherwise static spawns apply fixed level and party rules, while dynamic
        /// respawns ignore requestedGrade and roll one uniform random number against party-weighted
        /// bands.
        /// </summary>
        public int ResolveEffectiveMobGrade(RensarenMobDef mobDef, int requestedGrade, bool isDynamicRespawn)
        {
            if (mobDef == null) return requestedGrade;
            if (requestedGrade == 3 || mobDef.rarity == 3) return 3;
            if (requestedGrade == 6 || mobDef.rarity == 6) return 6;

            bool party4Plus = CanSpawnPartyGradeMobs(mobDef, out int activePartyCount, out bool expShare);
            int level = mobDef.level;
            if (!isDynamicRespawn)
            {
                // Grades 16, 17 and 20 keep their value only with a qualifying party. Without one,
                // 20 becomes 4 at level 5 or higher, 17 becomes 1 at level 3 or higher, and
                // everything else becomes 0. For example, a level-4 mob asking for 20 gets 0.
                if (requestedGrade == 16 || requestedGrade == 17 || requestedGrade == 20)
                {
                    if (!party4Plus)
                    {
                        if (requestedGrade == 20)
                            return level >= 5 ? 4 : 0;
                        if (requestedGrade == 17)
                            return level >= 3 ? 1 : 0;
                        return 0;
                    }
                    return requestedGrade;
                }
                // Grades 4 and 1 need levels 5 and 3 respectively. Any other grade passes through
                // unchanged.
                if (requestedGrade == 4 && level < 5) return 0;
                if (requestedGrade == 1 && level < 3) return 0;
                return requestedGrade;
            }

            // One roll decides the whole grade. Each band below covers a share of the 0..1 range
            // that equals its chance.
            float roll = Random.value;
            if (party4Plus)
            {
                // activityMul runs from 0.85 at 4 members to 1.35 at 8 or more, then is multiplied
                // by 1.25 with exp share or 0.9 without. For example, 6 members with exp share
                // gives a lerp at t = 0.5 of 1.1, and 1.1 × 1.25 = 1.375. That makes led 0.02475,
                // champion 0.089375 and strong 0.2475, each inside its clamp.
                float activityMul = Mathf.Lerp(0.85f, 1.35f, Mathf.Clamp01((activePartyCount - 4) / 4f)) * (expShare ? 1.25f : 0.9f);
                float led = Mathf.Clamp(0.018f * activityMul, 0.012f, 0.040f);
                float champion = Mathf.Clamp(0.065f * activityMul, 0.045f, 0.12f);
                float strong = Mathf.Clamp(0.180f * activityMul, 0.12f, 0.34f);
                float parent = 0.025f;
                float giant = 0.075f;
                // The thresholds are cumulative, so the bands never overlap. With the 6-member
                // example: 20 below 0.02475, 17 below 0.114125, 16 below 0.361625, 4 below
                // 0.386625, 1 below 0.461625, and 0 otherwise.
                if (roll < led) return 20;
                if (roll < led + champion) return 17;
                if (roll < led + champion + strong) return 16;
                if (roll < led + champion + strong + parent) return 4;
                if (roll < led + champion + strong + parent + giant) return 1;
                return 0;
            }

            // Without a qualifying party, level 5 or higher gets grade 4 below 0.032 and grade 1
            // from 0.032 to 0.115. Levels 3 and 4 get grade 1 for any roll below 0.115, an 11.5%
            // chance.
            if (level >= 5 && roll < 0.032f) return 4;
            if (level >= 3 && roll < 0.115f) return 1;
            return 0;
        }

        /// <summary>
        /// Probes two spheres above pos, at 5.4 and 9.2 units up, with the upper one at 85% of
        /// radius. The spot counts as blocked if any non-trigger collider reaches higher than 2
        /// units above pos. Region volumes, bridges and walkways, and anything under a player,
        /// monster, NPC, companion or loot drop are excluded. The shared _wmOvBuf caps how many
        /// hits each probe can see.
        /// </summary>
        public static bool IsSpawnClearOfSolidObstacles(Vector3 pos, float radius = 3.2f)
        {
            float[] bandLift = { 5.4f, 9.2f };
            for (int b = 0; b < bandLift.Length; b++)
            {
                float r = b == 0 ? radius : radius * 0.85f;
                int hits = Physics.OverlapSphereNonAlloc(pos + Vector3.up * bandLift[b], r, _wmOvBuf);
                for (int i = 0; i < hits; i++)
                {
                    Collider c = _wmOvBuf[i];
                    if (c == null || c.isTrigger) continue;
                    string n = c.gameObject.name;
                    if (n.StartsWith("Region_", System.StringComparison.Ordinal)) continue;
                    if (IsBridgeOrWalkwayCollider(c)) continue;
                    if (c.GetComponentInParent<RensarenPlayerController>() != null) continue;
                    if (c.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (c.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                    if (c.GetComponentInParent<RensarenCompanionController>() != null) continue;
                    if (c.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                    if (c.GetComponentInParent<RensarenWorldLootDrop>() != null) continue;
                    // Colliders whose top is at or below pos.y + 2 are treated as low geometry and
                    // never block.
                    if (c.bounds.max.y > pos.y + 2f)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries up to 32 candidates, in two passes of 16, around center. It returns the first one
        /// that passes every filter and keeps the pass's separation from pack mates and nearby live
        /// mobs. The second pass relaxes separation from 32 to 18 and the obstacle radius from 3.8
        /// to 2.6. If both passes fail, it returns the filtered candidate with the largest
        /// nearest-neighbour distance, or the ground-snapped center if none passed the filters.
        /// </summary>
        private Vector3 FindSeparatedMobSpawnPos(Vector3 center, float spreadRadius, int idx, int total, float baseAngle, float goldenAngle, List<Vector3> placedInPack)
        {
            // Single-mob packs have no minimum distance from center. Otherwise candidates keep at
            // least 22 units or 0.38 × spread; a spread of 75 gives minPackSep 28.5 and ringOuter
            // max(46.5, 75) = 75.
            float minPackSep = total <= 1 ? 0f : Mathf.Max(22f, spreadRadius * 0.38f);
            float ringOuter = Mathf.Max(minPackSep + 18f, spreadRadius);
            float bestScore = -1f;
            Vector3 bestPos = center;
            if (!TrySampleEntityWalkableGroundY(center, center.y, out float centerGn, 32f, 55f))
                centerGn = SampleTerrainY(center, center.y, true);
            bestPos.y = centerGn;

            for (int relaxStep = 0; relaxStep < 2; relaxStep++)
            {
                float relax = relaxStep == 0 ? 32f : 18f;
                float minMobSepSq = relax * relax;

                for (int attempt = 0; attempt < 16; attempt++)
                {
                    // Each attempt turns a further 22.5° (π/8), so 16 attempts sweep a full circle
                    // starting from the index's golden-angle bearing. Each angle also gets ±0.18
                    // rad of jitter.
                    float angle = baseAngle + idx * goldenAngle + attempt * (Mathf.PI * 0.125f) + Random.Range(-0.18f, 0.18f);
                    float slotT = total <= 1 ? 0.25f : (idx + 0.5f) / total;
                    // The first four attempts use a distance tied to the mob's slot. For idx 1 of
                    // 3, slotT is 0.5, so t = 0.325 plus a random 0.1..0.45. Later attempts pick
                    // any distance between 0.75 × minPackSep and 1.15 × ringOuter.
                    float dist = attempt < 4
                        ? Mathf.Lerp(minPackSep, ringOuter, Mathf.Clamp01(slotT * 0.65f + Random.Range(0.1f, 0.45f)))
                        : Random.Range(minPackSep * 0.75f, ringOuter * 1.15f);

                    Vector3 candidate = new Vector3(center.x + Mathf.Cos(angle) * dist, center.y, center.z + Mathf.Sin(angle) * dist);
                    if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, candidate)) continue;
                    // Cells whose nav flag is 0 are rejected whenever a nav grid is loaded.
                    if (ActiveNavGrid != null && ActiveNavGrid.GetCellFlag(candidate.x, candidate.z) == 0) continue;
                    if (!TrySampleEntityWalkableGroundY(candidate, center.y, out float sy, 32f, 55f))
                        sy = SampleTerrainY(candidate, center.y, true);
                    // The height limit is measured against center.y, not against the sampled
                    // ground at the center.
                    if (Mathf.Abs(sy - center.y) > 55f) continue;
                    // Rejects ground lying more than 4.2 units below the water surface reported
                    // for that cell.
                    if (ActiveNavGrid != null && ActiveNavGrid.TryGetWaterLevel(candidate.x, candidate.z, out float spawnWaterY) && spawnWaterY - sy > 4.2f)
                        continue;

                    candidate.y = sy;
                    if (!IsSpawnClearOfSolidObstacles(candidate, relaxStep == 0 ? 3.8f : 2.6f)) continue;

                    // Stays at MaxValue when no mob is near, so a candidate in an empty area
                    // passes at once.
                    float nearestSep2 = float.MaxValue;
                    for (int j = 0; j < placedInPack.Count; j++)
                    {
                        float dx = candidate.x - placedInPack[j].x;
                        float dz = candidate.z - placedInPack[j].z;
                        float d2 = dx * dx + dz * dz;
                        if (d2 < nearestSep2) nearestSep2 = d2;
                    }

                    // Live mobs are scanned only when the pack mates already pass. The per-axis
                    // checks against relax drop far mobs before any squared distance is computed.
                    if (nearestSep2 >= minMobSepSq)
                    {
                        for (int i = 0; i < ActiveMobs.Count; i++)
                        {
                            RensarenMonsterAI other = ActiveMobs[i];
                            if (other == null || other.IsDead || !other.gameObject.activeInHierarchy) continue;
                            Vector3 op = other.transform.position;
                            float dx = candidate.x - op.x;
                            if (Mathf.Abs(dx) > relax) continue;
                            float dz = candidate.z - op.z;
                            if (Mathf.Abs(dz) > relax) continue;
                            float d2 = dx * dx + dz * dz;
                            if (d2 < nearestSep2) nearestSep2 = d2;
                        }
                    }

                    if (nearestSep2 >= minMobSepSq) return candidate;

                    // Only candidates that got past every filter reach this scoring, so the
                    // fallback is always a filtered spot unless none qualified.
                    float score = nearestSep2;
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestPos = candidate;
                    }
                }
            }

            return bestPos;
        }

        /// <summary>
        /// pack.active stores the requested state even when some instances are skipped. A repeat
        /// request for the same state returns early, so skipped mobs are not revisited until the
        /// state flips.
        /// </summary>
        private static void SetPackActive(RensarenMobStreamPack pack, bool active)
        {
            if (pack == null || pack.active == active) return;
            pack.active = active;
            for (int i = 0; i < pack.instances.Count; i++)
            {
                RensarenMonsterAI ai = pack.instances[i];
                if (ai == null) continue;
                // Never yank fighters or corpses off the world when the player nudges outside the
                // streaming band for a frame — that raced respawn recycle and reads as vanishing mobs.
                if (!active && (ai.IsEngaged || ai.IsDead || ai.IsUniqueBoss))
                    continue;
                // Calls SetActive only when the object's own flag differs from the requested
                // state.
                if (ai.gameObject.activeSelf != active)
                    ai.gameObject.SetActive(active);
            }
        }

        /// <summary>
        /// Handles each streamed pack by horizontal distance from focusPos. Within 920 units the
        /// pack is created and activated, with at most maxNewPacksPerCall creations per call. From
        /// 920 up to 1420, packs not yet created only prewarm their bundles. At 1220 or more,
        /// active created packs go to sleep. With force, bundle readiness is not checked, colliders
        /// are flushed on creation, and the prewarm band is skipped.
        /// </summary>
        private void UpdateMonsterPackStreaming(Vector3 focusPos, bool force = false, int maxNewPacksPerCall = int.MaxValue)
        {
            if (_mobStreamPacks.Count == 0) return;
            RensarenAssetCatalog cat = RensarenDatabase.Instance?.Catalog;
            int materialized = 0;
            // Foreground priority: render/collider packs dead-center onscreen promptly.
            const float blockingFg = 920f;
            const float farPreload = 1420f;
            const float wakeMargin = 300f;
            // sleepFar is 1220, so a pack between 920 and 1220 keeps whatever state it had. For
            // example, a pack 1000 away wakes only once the focus comes within 920, and sleeps
            // again only past 1220.
            float sleepFar = blockingFg + wakeMargin;
            for (int i = 0; i < _mobStreamPacks.Count; i++)
            {
                RensarenMobStreamPack pack = _mobStreamPacks[i];
                if (pack == null || pack.spawn == null) continue;
                // Grade-3 and rarity-3 packs are created by the city spawn methods and are never
                // woken or put to sleep here.
                if (pack.spawn.grade == 3) continue;
                if (pack.mobDef != null && pack.mobDef.rarity == 3) continue;
                float dx = pack.centerPos.x - focusPos.x;
                float dz = pack.centerPos.z - focusPos.z;
                float horizSq = dx * dx + dz * dz;

                if (horizSq <= blockingFg * blockingFg)
                {
                    if (!pack.instantiated)
                    {
                        // Counts only packs created in this call. Packs in range that already
                        // exist are still activated after the cap is reached.
                        if (materialized >= maxNewPacksPerCall)
                            continue;
                        // Asset-bundle parking: never force an uncached prefab onto the main thread
                        // (hitch + missing-shader magenta). Blocked tiles retry when bundles finish.
                        if (!force && cat != null && pack.mobDef != null)
                        {
                            bool mobReady = cat.IsModelBundleReady(pack.mobDef.bsr);
                            bool riderReady = string.IsNullOrEmpty(pack.mobDef.riderBsr) || cat.IsModelBundleReady(pack.mobDef.riderBsr);
                            if (!mobReady || !riderReady)
                            {
                                // The missing bundles are requested and the pack is skipped for
                                // this call. It does not count toward the cap and is checked again
                                // on the next pass.
                                if (!mobReady) cat.RequestPrewarmModelBundleAsync(pack.mobDef.bsr);
                                if (!riderReady) cat.RequestPrewarmModelBundleAsync(pack.mobDef.riderBsr);
                                continue;
                            }
                        }
                        // Non-forced streaming creates the pack without the synchronous collider
                        // flush.
                        EnsurePackInstantiated(pack, flushCollidersSync: force);
                        materialized++;
                    }
                    if (!pack.active || force)
                        SetPackActive(pack, true);
                }
                else if (!force && !pack.instantiated && horizSq <= farPreload * farPreload)
                {
                    // Background pulse: pull monster/rider bundles into ready state only.
                    if (cat != null && pack.mobDef != null)
                    {
                        // Requested again on every pass for as long as the pack stays in this band
                        // and has not been created.
                        cat.RequestPrewarmModelBundleAsync(pack.mobDef.bsr);
                        if (!string.IsNullOrEmpty(pack.mobDef.riderBsr))
                            cat.RequestPrewarmModelBundleAsync(pack.mobDef.riderBsr);
                    }
                }
                else if (pack.instantiated && pack.active && horizSq >= sleepFar * sleepFar)
                    SetPackActive(pack, false);
            }
        }

        /// <summary>
        /// Coroutine pass that wakes, in list order, up to maxInitialPacks streamed packs within
        /// 1050 units of focusPos. It creates packs with the default synchronous collider flush and
        /// does not check bundle readiness. Packs that are already active still count toward
        /// maxInitialPacks. It yields a frame whenever 22 ms have passed since the last yield.
        /// </summary>
        private IEnumerator UpdateMonsterPackStreamingAsync(Vector3 focusPos, int maxInitialPacks = 5)
        {
            if (_mobStreamPacks.Count == 0) yield break;
            int woken = 0;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            const float blockingFg = 1050f;
            for (int i = 0; i < _mobStreamPacks.Count && woken < maxInitialPacks; i++)
            {
                RensarenMobStreamPack pack = _mobStreamPacks[i];
                if (pack == null || pack.spawn == null) continue;
                if (pack.spawn.grade == 3) continue;
                if (pack.mobDef != null && pack.mobDef.rarity == 3) continue;
                float dx = pack.centerPos.x - focusPos.x;
                float dz = pack.centerPos.z - focusPos.z;
                if (dx * dx + dz * dz <= blockingFg * blockingFg)
                {
                    if (!pack.instantiated)
                        EnsurePackInstantiated(pack);
                    SetPackActive(pack, true);
                    woken++;
                    if (sw.ElapsedMilliseconds >= 22L)
                    {
                        yield return null;
                        sw.Restart();
                    }
                }
            }
        }

        /// <summary>Golden-angle spread around inactive spawn packs so the radar fans out like loaded mobs.</summary>
        public void FillUnawakenedMobRadarPositions(Vector3 focusPos, float maxDist, List<Vector3> outPositions, int maxCount)
        {
            if (outPositions == null || maxCount <= 0 || _mobStreamPacks.Count == 0) return;
            float maxSq = maxDist * maxDist;
            for (int i = 0; i < _mobStreamPacks.Count && outPositions.Count < maxCount; i++)
            {
                RensarenMobStreamPack pack = _mobStreamPacks[i];
                if (pack == null || pack.spawn == null || pack.active) continue;
                if (pack.spawn.grade == 3) continue;
                if (pack.mobDef != null && pack.mobDef.rarity == 3) continue;
                float dx = pack.centerPos.x - focusPos.x;
                float dz = pack.centerPos.z - focusPos.z;
                if (dx * dx + dz * dz > maxSq) continue;

                // Only inactive, non-grade-3 packs within maxDist add markers, up to spawn.count
                // clamped to 1..5. The first marker sits at the pack center.
                int c = Mathf.Clamp(pack.spawn.count, 1, 5);
                // baseR is 0.55 × radius when the radius exceeds 10, otherwise 38, then clamped to
                // 18..95. A radius of 100 gives 55, and a radius of 200 gives 95.
                float baseR = Mathf.Clamp(pack.spawn.radius > 10f ? pack.spawn.radius * 0.55f : 38f, 18f, 95f);
                for (int k = 0; k < c && outPositions.Count < maxCount; k++)
                {
                    if (k == 0)
                    {
                        outPositions.Add(pack.centerPos);
                        continue;
                    }
                    // Marker positions are deterministic. They step by the golden angle with a
                    // 0.71 rad offset per pack index, on a ring that grows by 0.14 × baseR per
                    // marker. With baseR 55, k = 1 lies 32.45 from center and k = 4 lies 55.55
                    // from it.
                    float angle = k * 2.39996f + i * 0.71f;
                    float ring = baseR * (0.45f + 0.14f * k);
                    outPositions.Add(new Vector3(
                        pack.centerPos.x + Mathf.Cos(angle) * ring,
                        pack.centerPos.y,
                        pack.centerPos.z + Mathf.Sin(angle) * ring));
                }
            }
        }

        /// <summary>
        /// Spawns six copies of one mob in front of the player, one for each of grades 0, 1, 4, 16,
        /// 17 and 20. It returns the mob's name and level, or an empty string when nothing can be
        /// spawned. The mobs join ActiveMobs but no pack, so pack streaming never deactivates them.
        /// </summary>
        public string SpawnTestGradeShowcase()
        {
            RensarenAssetCatalog cat = RensarenDatabase.Instance?.Catalog;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            if (cat == null || wdb == null || PlayerCtrl == null || _worldEntitiesRoot == null) return "";

            Vector3 playerPos = PlayerCtrl.transform.position;
            Vector3 forward = PlayerCtrl.transform.forward;
            forward.y = 0f;
            // A near-vertical facing falls back to world forward, so right never comes from a zero
            // vector.
            if (forward.sqrMagnitude < 0.01f) forward = Vector3.forward;
            forward.Normalize();
            // The lateral and ahead tables lay the six mobs in a shallow arc, from 72 units left
            // to 78 right and 52 to 68 units ahead.
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;

            RensarenMobDef source = null;
            float bestSq = float.MaxValue;
            for (int p = 0; p < _mobStreamPacks.Count; p++)
            {
                RensarenMobStreamPack pack = _mobStreamPacks[p];
                if (pack?.mobDef == null || pack.mobDef.rarity == 3) continue;
                if (pack.spawn != null && pack.spawn.grade == 3) continue;
                if (string.IsNullOrEmpty(pack.mobDef.bsr) || cat.GetModelPrefab(pack.mobDef.bsr) == null) continue;
                float dx = pack.centerPos.x - playerPos.x;
                float dz = pack.centerPos.z - playerPos.z;
                float sq = dx * dx + dz * dz;
                if (sq < bestSq)
                {
                    bestSq = sq;
                    source = pack.mobDef;
                }
            }
            // Fallback walks the city's spawn list in order and takes the first usable mob. Only
            // mob rarity 3 is excluded on this path.
            if (source == null && CurrentCity != null)
            {
                List<RensarenMobSpawnDef> cityPacks = wdb.GetCityMobSpawns(CurrentCity.id);
                for (int p = 0; p < cityPacks.Count; p++)
                {
                    RensarenMobDef candidate = wdb.GetMob(cityPacks[p].mobId);
                    if (candidate == null || candidate.rarity == 3) continue;
                    if (string.IsNullOrEmpty(candidate.bsr) || cat.GetModelPrefab(candidate.bsr) == null) continue;
                    source = candidate;
                    break;
                }
            }
            if (source == null) return "";

            GameObject prefab = cat.GetModelPrefab(source.bsr);
            if (prefab == null) return "";
            Transform parent = WorldNameplateLayer != null ? WorldNameplateLayer : (WorldHudCanvas != null ? WorldHudCanvas.transform : null);
            int[] grades = { 0, 1, 4, 16, 17, 20 };
            float[] lateral = { -72f, -44f, -15f, 16f, 46f, 78f };
            float[] ahead = { 56f, 52f, 64f, 52f, 56f, 68f };
            int spawned = 0;
            for (int i = 0; i < grades.Length; i++)
            {
                Vector3 pos = playerPos + forward * ahead[i] + right * lateral[i];
                pos.y = SampleLowSurfaceY(pos, playerPos.y);
                // Switches to terrain sampling when the low-surface sample lands more than 65
                // units away from the player's height.
                if (Mathf.Abs(pos.y - playerPos.y) > 65f) pos.y = SampleTerrainY(pos, playerPos.y, true);
                GameObject go = Instantiate(prefab, _worldEntitiesRoot.transform);
                go.name = $"{source.code}_TestG{grades[i]}_{ActiveMobs.Count}";
                go.transform.position = pos;
                Vector3 faceDir = playerPos - pos;
                faceDir.y = 0f;
                go.transform.rotation = faceDir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-faceDir.normalized, Vector3.up) : Quaternion.identity;
                RensarenMonsterAI ai = go.AddComponent<RensarenMonsterAI>();
                // Each grade goes straight to Init, without ResolveEffectiveMobGrade, so the level
                // and party rules do not apply. The respawn time is fixed at 30.
                ai.Init(source, pos, 28f, parent, grades[i], 30f, CurrentCity?.name ?? "", null);
                ActiveMobs.Add(ai);
                spawned++;
            }
            Hud?.ShowToast("Đã triệu hồi 6 cấp bậc [" + source.name + "] để test!", true);
            return $"{source.name} Lv.{source.level}";
        }

        /// <summary>Call when a ranking/world boss is slain; blocks RENSAREN-timed respawn.</summary>
        public static void RecordBossKilled(int mobId, float respawnSec)
        {
            // Ids of 0 or below are ignored. Recording the same id again overwrites its previous
            // deadline.
            if (mobId <= 0) return;
            // The deadline uses real time since startup, so it ignores Time.timeScale, and the
            // cooldown is at least 5 seconds. For example, respawnSec 2 recorded at time 100
            // stores 105.
            _bossRespawnUntilByMobId[mobId] = Time.realtimeSinceStartup + Mathf.Max(5f, respawnSec);
        }

        /// <summary>Remaining RENSAREN cooldown in seconds; 0 means the boss may respawn.</summary>
        public static float GetBossRespawnRemaining(int mobId)
        {
            if (mobId <= 0) return 0f;
            if (!_bossRespawnUntilByMobId.TryGetValue(mobId, out float until)) return 0f;
            float left = until - Time.realtimeSinceStartup;
            // Entries with 0.1 s or less remaining are removed and reported as 0, so the table
            // shrinks as cooldowns run out.
            if (left <= 0.1f)
            {
                _bossRespawnUntilByMobId.Remove(mobId);
                return 0f;
            }
            return left;
        }

        /// <summary>Nearest grind packs (not farm-island yard clones) for movement fallbacks.</summary>
        public bool TryFindNearestFieldPackPos(Vector3 anchor, float maxRadius, out Vector3 packPos)
        {
            packPos = Vector3.zero;
            if (_mobStreamPacks.Count == 0 || CurrentCity == null) return false;
            float preferDistSq = maxRadius * maxRadius;
            float acceptSq = maxRadius * maxRadius;
            bool hasPreferred = false;
            bool hasFallback = false;
            Vector3 preferred = Vector3.zero;
            Vector3 fallback = Vector3.zero;
            // Falls back to measuring from anchor when there is no player controller.
            Vector3 playerOrigin = PlayerCtrl != null ? PlayerCtrl.transform.position : anchor;
            for (int i = 0; i < _mobStreamPacks.Count; i++)
            {
                RensarenMobStreamPack pack = _mobStreamPacks[i];
                if (pack == null || pack.spawn == null || pack.mobDef == null) continue;
                if (RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, pack.centerPos)) continue;
                float ax = pack.centerPos.x - anchor.x;
                float az = pack.centerPos.z - anchor.z;
                if (ax * ax + az * az > maxRadius * maxRadius) continue;
                float pdx = pack.centerPos.x - playerOrigin.x;
                float pdz = pack.centerPos.z - playerOrigin.z;
                float playerDistSq = pdx * pdx + pdz * pdz;
                // A pack that has not been created counts as available. A created pack qualifies
                // only while some instance is not dead.
                bool spawnedNow = !pack.instantiated;
                if (pack.instantiated)
                {
                    for (int m = 0; m < pack.instances.Count; m++)
                    {
                        RensarenMonsterAI ai = pack.instances[m];
                        if (ai != null && !ai.IsDead)
                        {
                            spawnedNow = true;
                            break;
                        }
                    }
                }
                if (spawnedNow && playerDistSq < preferDistSq)
                {
                    preferDistSq = playerDistSq;
                    preferred = pack.centerPos;
                    hasPreferred = true;
                }
                // The fallback ignores whether mobs are alive, but skips packs within 48 units of
                // the player.
                if (playerDistSq < acceptSq && playerDistSq > 48f * 48f)
                {
                    acceptSq = playerDistSq;
                    fallback = pack.centerPos;
                    hasFallback = true;
                }
            }
            if (hasPreferred)
            {
                packPos = preferred;
                return true;
            }
            if (hasFallback)
            {
                packPos = fallback;
                return true;
            }
            return false;
        }

    }
}

/*
 * Builds and places runtime humanoid job NPCs near the player and drives the world mode's
 * per-frame upkeep. Spawning clamps the level, picks race, role and archetype, then fills a mob
 * definition from a loaded stat entry where one exists, or from level-scaled formulas where it
 * doesn't. It then searches for a visible, walkable spot outside the city's safe zone, assembles
 * the gear and registers the mob in ActiveMobs. Update, TeleportToPositionInCurrentCity and the
 * boss and resurrect helpers share CurrentCity, _playerGo, ActiveMobs, _inFieldZone and
 * _currentSubZoneName. A teleport writes the last two directly, so the next streaming poll in
 * Update sees no zone transition and does not replay music or banners.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>
    /// World-mode orchestrator: city scene, zone streaming, teleports and runtime mob spawns
    /// around the player.
    /// </summary>
    public partial class RensarenWorldManager : MonoBehaviour
    {
        // ------------------------------------------------------------------
        // Runtime job-NPC spawner: assembles a geared humanoid mob with an
        // archetype-colored spawn effect near the player in the current field zone.
        // ------------------------------------------------------------------
        public RensarenMonsterAI SpawnDynamicJobNpc(int templateMobId, string displayName, int targetLevel,
            int grade, int jobRole, int starTier, bool isHostile, int poseIdx = -1)
        {
            // Without a player object or an entity root there is nothing to place the mob around
            // or under, so the method returns null before creating anything.
            if (_playerGo == null || _worldEntitiesRoot == null) return null;

            // No spawn while the player stands inside the current city's safe zone. The chosen
            // position is checked against the safe zone again several times below, because it can
            // drift into the zone.
            if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, _playerGo.transform.position))
            {
                return null;
            }

            var world = RensarenWorldDatabase.Instance;
            var db = RensarenDatabase.Instance;
            if (world == null || db == null) return null;

            // The level is held to 1..80. The gear degree is one step per ten levels, then capped
            // by ActiveMaxDegree: level 45 gives 44/10+1 = 5, and level 80 gives 8.
            int clampedLv = Mathf.Clamp(targetLevel, 1, 80);
            int clampedDegree = Mathf.Clamp((clampedLv - 1) / 10 + 1, 1, RensarenWorldDatabase.ActiveMaxDegree);
            // European visuals and gear are used when the city's race is 1 or its id is in this
            // fixed list. Anywhere else, including when there is no city, Chinese is used.
            bool isEU = CurrentCity != null && (CurrentCity.race == 1 || CurrentCity.id == 20 || CurrentCity.id == 25 || CurrentCity.id == 40 || CurrentCity.id == 50);
            RensarenRace race = isEU ? RensarenRace.Europe : RensarenRace.Chinese;
            // About 35% of spawns are female.
            RensarenGender gender = UnityEngine.Random.value < 0.35f ? RensarenGender.Female : RensarenGender.Male;

            // Role -> archetype index
            int roleIdx = jobRole == 1 || jobRole == 2 ? 2 : (jobRole == 3 || jobRole == 5 ? 3 : 1);
            // roleIdx maps jobRole 1 or 2 to 2, jobRole 3 or 5 to 3, and any other value to 1.
            // Only roleIdx 2 reads the THIEF table, so roles 1 and 3 both read the HUNTER entries.
            string codeRole = isEU ? (roleIdx == 2 ? "EU_THIEF" : "EU_HUNTER") : (roleIdx == 2 ? "CH_THIEF" : "CH_HUNTER");
            
            // Randomize or force archetype variant (0-9)
            int archetype = poseIdx >= 0 ? poseIdx % 10 : UnityEngine.Random.Range(0, 10);
            // The archetype is random in 0..9 unless poseIdx forces it: poseIdx 13 gives 13 % 10 =
            // 3. pk2Entry may be null, and every later use falls back when it is.
            RensarenJobNpcPk2Entry pk2Entry = world.GetJobNpcPk2Entry(codeRole, clampedLv, archetype);

            // Select mesh and body templates from the character creation list
            List<RensarenCharDef> chars = db.GetCreateChars(race, gender);
            // The body template is a random entry from the creation list for this race and gender.
            // A fixed id per race and gender is used only when the list is null or empty.
            int charId = (chars != null && chars.Count > 0) ? chars[UnityEngine.Random.Range(0, chars.Count)].id : (isEU ? (gender == RensarenGender.Female ? 14888 : 14875) : (gender == RensarenGender.Female ? 1920 : 1907));
            
            // An empty or missing armor class falls back to HEAVY for European and LIGHT for
            // Chinese. The weapon class falls back the same way on the next line.
            string bodyClass = !string.IsNullOrEmpty(pk2Entry?.a) ? pk2Entry.a : (isEU ? "HEAVY" : "LIGHT");
            string weapClass = !string.IsNullOrEmpty(pk2Entry?.w) ? pk2Entry.w : (isEU ? "twohand_sword" : "blade");
            string itemSubType = MapPk2JobWeaponToItemSubType(isEU, weapClass);
            // When an entry exists, its sh flag alone decides one-handedness. Otherwise the weapon
            // class list decides. This choice controls both the shield lookup and the fallback
            // block value.
            bool weaponIsOneHand = pk2Entry != null ? pk2Entry.sh == 1 : (weapClass == "blade" || weapClass == "sword" || weapClass == "onehand_sword" || weapClass == "darkstaff");

            // Select 6 armor items matching the body class
            int headId = FindItemForJobNpc(world, "head", (int)race, (int)gender, clampedDegree, null, bodyClass);
            // All six armor slots use the same race, gender and degree, and filter by body class
            // rather than by item subtype.
            int shoulderId = FindItemForJobNpc(world, "shoulder", (int)race, (int)gender, clampedDegree, null, bodyClass);
            int chestId = FindItemForJobNpc(world, "chest", (int)race, (int)gender, clampedDegree, null, bodyClass);
            int legsId = FindItemForJobNpc(world, "legs", (int)race, (int)gender, clampedDegree, null, bodyClass);
            int handsId = FindItemForJobNpc(world, "hands", (int)race, (int)gender, clampedDegree, null, bodyClass);
            int feetId = FindItemForJobNpc(world, "feet", (int)race, (int)gender, clampedDegree, null, bodyClass);
            
            // Weapon matching class/degree/class type
            int weaponId = FindItemForJobNpc(world, "weapon", (int)race, (int)gender, clampedDegree, itemSubType, null);
            // A return of zero or less means no weapon matched the mapped subtype, so the search
            // is repeated with any weapon of the slot and degree.
            if (weaponId <= 0)
            {
                weaponId = FindItemForJobNpc(world, "weapon", (int)race, (int)gender, clampedDegree, null, null);
            }

            // Only one-handed wielders get a shield. Zero means no shield.
            int shieldId = weaponIsOneHand ? FindItemForJobNpc(world, "shield", (int)race, (int)gender, clampedDegree, "shield", null) : 0;

            // Determine the matching job suit visual
            string suitCode = RensarenJobTradeSystem.GetStarterSuitCode((int)race, (int)gender, roleIdx);
            // At level 60 or above, or for any graded mob, the suit code is stepped up one tier: a
            // code ending in _04 becomes _05 and one ending in _01 becomes _02. The new code is
            // kept only if the database has that item.
            if ((clampedLv >= 60 || grade > 0))
            {
                string suitIlvlCode = suitCode.EndsWith("_04", System.StringComparison.Ordinal) ? suitCode.Substring(0, suitCode.Length - 3) + "_05" :
                                     suitCode.EndsWith("_01", System.StringComparison.Ordinal) ? suitCode.Substring(0, suitCode.Length - 3) + "_02" : suitCode;
                if (world.GetItemByCode(suitIlvlCode) != null) suitCode = suitIlvlCode;
            }

            var suitDef = world.GetItemByCode(suitCode);
            // A suitId of 0 skips the suit layering after assembly.
            int suitId = (suitDef != null) ? suitDef.id : 0;

            // Synthesize dynamic mob definition from pk2Entry numeric stat blocks
            // (HP/MN/MX/PD/MD/HIT/PRY/EXP) if loaded, else from level-scaled fallbacks.
            int synthHp = pk2Entry != null && pk2Entry.hp > 0 ? pk2Entry.hp : ComputeAuthenticJobNpcHp(clampedLv, archetype % 5, grade);
            // The fallback minimum attack is 138 × 1.05^(level−20), floored at 65. It stays at 138
            // up to level 20. At level 40, 138 × 2.653 ≈ 366.
            int synthMn = pk2Entry != null && pk2Entry.mn > 0 ? pk2Entry.mn : Mathf.Max(65, Mathf.RoundToInt(138f * Mathf.Pow(1.05f, Mathf.Max(0, clampedLv - 20))));
            // The loaded maximum is accepted only if it exceeds the minimum. Otherwise max(mn+24,
            // mn×1.18) is used: with mn 366 that is max(390, 432) = 432.
            int synthMx = pk2Entry != null && pk2Entry.mx > synthMn ? pk2Entry.mx : Mathf.Max(synthMn + 24, Mathf.RoundToInt(synthMn * 1.18f));
            // Physical defense scales as 60 × 1.044^(level−20) and magical defense as 100 ×
            // 1.044^(level−20), floored at 45 and 65.
            int synthPd = pk2Entry != null && pk2Entry.pd > 0 ? pk2Entry.pd : Mathf.Max(45, Mathf.RoundToInt(60f * Mathf.Pow(1.044f, Mathf.Max(0, clampedLv - 20))));
            int synthMd = pk2Entry != null && pk2Entry.md > 0 ? pk2Entry.md : Mathf.Max(65, Mathf.RoundToInt(100f * Mathf.Pow(1.044f, Mathf.Max(0, clampedLv - 20))));
            
            // Accuracy & evasion attributes from 1:1 source data
            int synthHit = pk2Entry != null && pk2Entry.hit > 0 ? pk2Entry.hit : (clampedLv <= 20 ? 65 : Mathf.RoundToInt(65f + (clampedLv - 20) * 1.53f));
            // The fallback hit is 65 up to level 20, then grows by 1.53 per level: level 40 gives
            // 65 + 30.6 ≈ 96. Parry reuses the hit value when the entry has none.
            int synthPry = pk2Entry != null && pk2Entry.pry > 0 ? pk2Entry.pry : synthHit;
            // When an entry exists, its block value is used even when it is zero. Without one,
            // one-handed (shield) wielders get 20.
            int synthBlk = pk2Entry != null ? pk2Entry.blk : (weaponIsOneHand ? 20 : 0);
            // The fallback exp is 470 × 1.041^(level−20): at level 40, 470 × 2.23 ≈ 1050. Skill
            // exp and gold later take half of this, floored at 200 and 420.
            int synthExp = pk2Entry != null && pk2Entry.exp > 0 ? pk2Entry.exp : Mathf.Max(470, Mathf.RoundToInt(470f * Mathf.Pow(1.041f, Mathf.Max(0, clampedLv - 20))));
            
            // Move Speeds & Scale from 1:1 source data
            float synthWS = pk2Entry != null && pk2Entry.ws > 5 ? pk2Entry.ws : 20f;
            // Loaded speeds count only above walk 5 and run 10, so zero or junk values fall back
            // to 20 and 63.
            float synthRS = pk2Entry != null && pk2Entry.rs > 10 ? pk2Entry.rs : 63f;
            // The scale percent is accepted only within 80..130, then multiplied by 1.06 for
            // graded mobs: sc 110 at grade 1 gives 1.1 × 1.06 = 1.166.
            float synthScale = (pk2Entry != null && pk2Entry.sc >= 80 && pk2Entry.sc <= 130 ? pk2Entry.sc * 0.01f : 1.0f) * (grade > 0 ? 1.06f : 1f);

            // Weapon labels
            string weaponLabel = weapClass switch
            {
                "blade" => "Đao Khiên",
                "sword" => "Kiếm Khiên",
                "glavie" => "Đại Đao",
                "spear" => "Thương Pháp",
                "bow" => "Cung Thủ",
                "twohand_sword" => "Đại Kiếm",
                "onehand_sword" => "Kiếm Khiên",
                "dual_axe" => "Song Phủ",
                "dagger" => "Song Chủy",
                "crossbow" => "Nỏ Thủ",
                "darkstaff" => "Phù Thủy",
                "staff" => archetype switch { 5 => "Pháp Sư Thổ", 6 => "Pháp Sư Băng", 7 => "Pháp Sư Hỏa", _ => "Pháp Sư Lôi" },
                _ => "Chiến Binh"
            };

            // With no display name, the label is built from role, weapon label and level.
            // Otherwise the weapon label is appended in parentheses.
            string displayLabel = string.IsNullOrEmpty(displayName) ? $"[{(roleIdx == 2 ? "Đạo Tặc" : "Bảo Tiêu")} {weaponLabel} Lv.{clampedLv}]" : $"{displayName} ({weaponLabel})";

            // The numeric code suffix combines level and archetype: level 45, archetype 7 gives
            // 44×10 + 7 + 1 = 448, written "0448". The highest reachable value is 800, so the 1200
            // cap never changes it.
            int synthCode = Mathf.Clamp((clampedLv - 1) * 10 + (archetype % 10) + 1, 1, 1200);
            // roleIdx 1 gets a TRADER code in both races. The huge respawnSec keeps the mob from
            // respawning. Role 5 is neither aggressive nor social-linked, whatever isHostile says.
            var def = new RensarenMobDef
            {
                id = templateMobId > 0 ? templateMobId : (roleIdx == 2 ? 2412 : 7775), // tmpl fallback
                code = isEU
                    ? (roleIdx == 3 ? $"MOB_EU_HUNTER_NPC_{synthCode:0000}" : (roleIdx == 2 ? $"MOB_EU_THIEF_NPC_{synthCode:0000}" : $"MOB_TRADER_NPC_{synthCode:0000}"))
                    : (roleIdx == 3 ? $"MOB_HUNTER_NPC_{synthCode:0000}" : (roleIdx == 2 ? $"MOB_THIEF_NPC_{synthCode:0000}" : $"MOB_TRADER_NPC_{synthCode:0000}")),
                name = displayLabel,
                level = clampedLv,
                maxHp = synthHp,
                minAtk = synthMn,
                maxAtk = synthMx,
                phyDef = synthPd,
                magDef = synthMd,
                phyAbsorb = 10,
                magAbsorb = 10,
                hitRate = synthHit,
                parryRate = synthPry,
                blockRatio = synthBlk,
                critRatio = weapClass == "dagger" || weapClass == "bow" || weapClass == "crossbow" || weapClass == "dual_axe" ? 10 : 6,
                exp = synthExp,
                spExp = Mathf.Max(200, synthExp / 2),
                goldDrop = Mathf.Max(420, synthExp / 2),
                walkSpeed = synthWS,
                runSpeed = synthRS,
                berserkSpeed = 100f,
                collisionRadius = 8.5f,
                decayTimeMs = 4500,
                bsr = "",
                scale = synthScale,
                rarity = grade,
                respawnSec = 99999f,
                aggressive = isHostile && jobRole != 5,
                socialLink = jobRole != 5,
                canKnockdown = true,
                canKnockback = true,
                koRecoverMs = 2400,
                skills = BuildAuthenticJobNpcSkills(isEU, pk2Entry, archetype, clampedLv, synthMn, synthMx)
            };

            // Spawn position near the player
            Vector3 playerPosDyn = _playerGo.transform.position;
            Vector3 cloneFacing = PlayerCtrl != null ? PlayerCtrl.VisualForward : Vector3.forward;
            // The battle direction runs from the city's starter spawn toward the player, so mobs
            // tend to appear further out from town. It is flattened to the ground plane before
            // use.
            Vector3 battleDir = CurrentCity != null ? playerPosDyn - RensarenWorldDatabase.GetCityStarterSpawn(CurrentCity) : cloneFacing;
            battleDir.y = 0f;
            // If the player is within one unit of the starter spawn (squared length under 1), the
            // direction is unusable and the player's facing is used instead.
            if (battleDir.sqrMagnitude < 1f) battleDir = cloneFacing;
            else battleDir.Normalize();

            // Ensure any just-enabled continent collider pieces are flushed
            FlushSolidCollidersAround(playerPosDyn, 150f);

            Vector3 rawPos = playerPosDyn;
            bool foundSpawn = false;

            // Role 5 spawns close, at 24 units. Other roles pick one random distance of 54..84 for
            // the whole search.
            float candidateDist = jobRole == 5 ? 24f : UnityEngine.Random.Range(54f, 84f);
            // Up to 16 candidates are tried. The first that passes the safe-zone, ground,
            // clearance and cover checks ends the loop.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                Vector3 candidate;

                if (attempt == 0 && jobRole == 5)
                {
                    // A role 5 NPC's first try sits 22 units behind the player with up to 16 units
                    // of sideways offset.
                    candidate = playerPosDyn - cloneFacing * 22f + _playerGo.transform.right * UnityEngine.Random.Range(-16f, 16f);
                }
                else if (attempt == 0)
                {
                    float jitter = UnityEngine.Random.Range(-65f, 65f);
                    // Other roles first try in front of the player, turned up to 65 degrees either
                    // way, at the chosen distance.
                    candidate = playerPosDyn + Quaternion.Euler(0, jitter, 0) * cloneFacing * candidateDist;
                }
                else
                {
                    // Later tries fan out around the battle direction in alternating 24-degree
                    // steps: attempt 1 is +24, 2 is −24, 3 is +48, and attempt 15 reaches +192.
                    // From attempt 9 on, the distance grows by 22.
                    float side = (attempt % 2 == 1 ? 1f : -1f) * ((attempt + 1) / 2) * 24f;
                    candidate = playerPosDyn + Quaternion.Euler(0, side, 0) * battleDir * (candidateDist + (attempt > 8 ? 22f : 0f));
                }

                if (CurrentCity == null || !RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, candidate))
                {
                    // A candidate with no walkable ground near the player's height is rejected,
                    // and its height is replaced by the sampled ground height.
                    if (TrySampleEntityWalkableGroundY(candidate, playerPosDyn.y, out float candidateY, 24f, 38f))
                    {
                        candidate.y = candidateY;

                        if (IsSpawnClearOfSolidObstacles(candidate, 3.2f))
                        {
                            // The line-of-sight ray runs between points 6.8 units above the player
                            // and the candidate, which avoids small ground clutter.
                            Vector3 rayOrigin = playerPosDyn + Vector3.up * 6.8f;
                            Vector3 target = candidate + Vector3.up * 6.8f;
                            Vector3 rayDir = target - rayOrigin;
                            float rayDist = rayDir.magnitude;

                            bool hasCover = false;
                            // Candidates closer than 4 units skip the cover test entirely.
                            if (rayDist > 4f)
                            {
                                // The hits land in the shared _wmStepRayBuf, so the hit count is
                                // capped by that buffer's length.
                                int hits = Physics.RaycastNonAlloc(rayOrigin, rayDir / rayDist, _wmStepRayBuf, rayDist);
                                for (int s = 0; s < hits; s++)
                                {
                                    var h = _wmStepRayBuf[s];
                                    // Triggers, region volumes, bridges and walkways, and any
                                    // player, monster, NPC or companion object are ignored, so
                                    // only static world geometry can block the view.
                                    if (h.collider == null || h.collider.isTrigger) continue;
                                    if (h.collider.name.StartsWith("Region_", System.StringComparison.Ordinal)) continue;
                                    if (IsBridgeOrWalkwayCollider(h.collider)) continue;
                                    if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                                    if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                                    if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                                    if (h.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                                    if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;

                                    // A hit whose normal has y below 0.65, steeper than about 49
                                    // degrees, counts as a wall and blocks the candidate. Floors
                                    // and gentle ramps do not.
                                    if (h.normal.y < 0.65f) { hasCover = true; break; }
                                }
                            }

                            // From attempt 10 on, cover is ignored so that crowded areas can still
                            // yield a spawn.
                            if (!hasCover || attempt >= 10)
                            {
                                rawPos = candidate;
                                foundSpawn = true;
                                break;
                            }
                        }
                    }
                }
            }

            // If all 16 candidates fail, the method returns null without creating any object.
            if (!foundSpawn) return null;

            // The raw point is snapped to flat ground within 65 units. That can move it into the
            // safe zone, which the next block handles.
            Vector3 spawnPos = FindSafeFlatGroundNear(rawPos, 65f, false, true);
            if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, spawnPos))
            {
                // If the snapped point is in the safe zone, the raw point is used instead, unless
                // that is also in the safe zone, which aborts the spawn.
                if (RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, rawPos))
                {
                    return null;
                }
                spawnPos = rawPos;
            }

            // When the final point is not clear, eight points on a 14-unit ring are tried at
            // 45-degree steps (0.785 rad). The first grounded, clear point outside the safe zone
            // wins. If none wins, the point is kept as is.
            if (!IsSpawnClearOfSolidObstacles(spawnPos, 3.2f))
            {
                for (int r = 0; r < 8; r++)
                {
                    float angle = r * 0.7853982f;
                    Vector3 tryPos = new Vector3(spawnPos.x + Mathf.Cos(angle) * 14f, spawnPos.y, spawnPos.z + Mathf.Sin(angle) * 14f);
                    if (TrySampleEntityWalkableGroundY(tryPos, playerPosDyn.y, out float tryY, 24f, 38f))
                    {
                        tryPos.y = tryY;
                        if (CurrentCity == null || !RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, tryPos))
                        {
                            if (IsSpawnClearOfSolidObstacles(tryPos, 3f))
                            {
                                spawnPos = tryPos;
                                break;
                            }
                        }
                    }
                }
            }

            // A final safe-zone check guards against every path above.
            if (CurrentCity != null && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, spawnPos))
            {
                return null;
            }

            // Nameplates go under the nameplate layer if one exists, then under the HUD canvas,
            // and otherwise get no parent.
            Transform dynNameplateParent = WorldNameplateLayer != null
                ? WorldNameplateLayer
                : WorldHudCanvas != null ? WorldHudCanvas.transform : null;

            var mobGo = new GameObject($"JobNpc_{def.code}_{ActiveMobs.Count}");
            mobGo.transform.SetParent(_worldEntitiesRoot.transform, false);
            mobGo.transform.position = spawnPos;
            Vector3 cloneFlat = playerPosDyn - spawnPos;
            cloneFlat.y = 0f;
            // The NPC starts out facing the player. If the two points are nearly the same, the
            // identity rotation is used.
            mobGo.transform.rotation = cloneFlat.sqrMagnitude > 0.01f ? RensarenPlayerController.LookRotationVisual(cloneFlat.normalized) : Quaternion.identity;

            // Load modular parts + weapon
            var cloneAssembler = mobGo.AddComponent<RensarenCharacterAssembler>();
            int jobRing = 0;
            int jobNecklace = 0;
            // The two values before ring and necklace are 4 and 3 for graded mobs and 2 and 2
            // otherwise. Ring and necklace are always 0 here.
            cloneAssembler.ApplyCharacterWithGear(charId, race, gender, headId, shoulderId, chestId, legsId, handsId, feetId, 0, weaponId, shieldId, grade > 0 ? 4 : 2, grade > 0 ? 3 : 2, jobRing, jobNecklace);
            
            // Layer the job suit visual
            if (suitId > 0)
            {
                // The job suit is layered after the base gear so it is applied on top of the
                // assembled parts.
                cloneAssembler.ApplyJobSuitVisual(suitId, false);
            }

            GameObject hitVfxPrefab = null;

            var cloneMonster = mobGo.AddComponent<RensarenMonsterAI>();
            // The IsBossSummon flag is what DespawnAllBossSummons uses to remove every spawned job
            // NPC in one pass.
            cloneMonster.IsBossSummon = true;
            cloneMonster.JobNpcRole = jobRole;
            cloneMonster.JobStarTier = starTier;

            // Role 5 passes 300 in place of 140 as the last humanoid argument.
            cloneMonster.SetHumanoidAssembler(cloneAssembler, weaponId, hitVfxPrefab, jobRole == 5 ? 300f : 140f);
            cloneMonster.Init(def, spawnPos, 68f, dynNameplateParent, grade, 10f, "", null);

            // Role 5 is never aggressive and never social-linked, even when isHostile is set.
            if (isHostile && jobRole != 5)
            {
                // Hostile NPCs are made aware of the player right away instead of waiting to
                // detect them.
                cloneMonster.NotifyAggroOnly(_playerGo.transform);
            }

            // Registering in ActiveMobs makes the mob visible to focus searches and to
            // DespawnAllBossSummons.
            ActiveMobs.Add(cloneMonster);

            // Summoning beam with archetype-colored aura on spawn
            Color auraColor = roleIdx == 3 ? new Color(0.32f, 0.82f, 1.0f) : (roleIdx == 2 ? new Color(1.0f, 0.25f, 0.25f) : new Color(1.0f, 0.86f, 0.35f));
            // The appear effect is tinted by role: cyan for roleIdx 3, red for thieves and gold
            // for traders. It is placed 2 units above the spawn point.
            RensarenEfpRuntime.SpawnPhaseEfp("system/system_apear.efp", spawnPos + Vector3.up * 2f, mobGo.transform.rotation, auraColor, 1.35f, null, 1.05f, 0f, 1f, false, false);
            
            // High-grade mobs get an extra fire pillar
            if (grade > 0)
            {
                // The fire effect is placed 9 units up and reuses the role tint.
                RensarenEfpRuntime.SpawnPhaseEfp("hiteffect/hit_4_fire_hit_a.efp", spawnPos + Vector3.up * 9f, Quaternion.identity, auraColor, 0.85f, null, 1.15f, 0f, 1f, false, false);
            }
            return cloneMonster;
        }

        public void DespawnAllBossSummons()
        {
            // The loop walks backward so that RemoveAt does not shift entries that are still to be
            // visited. Null entries are left in the list.
            for (int i = ActiveMobs.Count - 1; i >= 0; i--)
            {
                var m = ActiveMobs[i];
                if (m != null && m.IsBossSummon)
                {
                    ActiveMobs.RemoveAt(i);
                    Destroy(m.gameObject);
                }
            }
        }

        public bool TeleportToTestBoss40(bool showToast = true) => TeleportToUniqueBoss(40, showToast);

        /// <summary>
        /// The level is checked against the cap first, then a fixed table of boss ids, then a scan
        /// of the spawn lists. Only the scan depends on loaded world data.
        /// </summary>
        public bool TeleportToUniqueBoss(int targetLevel, bool showToast = true)
        {
            if (_playerGo == null) return false;
            
            // Level cap: max 80
            if (targetLevel > 80)
            {
                // Any level above 80 fails with an optional toast and moves nothing.
                if (showToast)
                {
                    Hud?.ShowToast($"Phiên bản hiện tại giới hạn tối đa Map {80} (chưa mở Boss Cấp {targetLevel}).", true);
                }
                return false;
            }
            
            // Known unique boss ids per level
            int bossMobId = targetLevel switch
            {
                20 => 1954,
                24 => 5871,
                30 => 14936,
                40 => 1982,
                60 => 2002,
                80 => 3810,
                90 => 3875,
                _ => 0
            };
            
            // Levels in the table go straight to TeleportToBossById, and its result is returned as
            // is.
            if (bossMobId > 0)
            {
                return TeleportToBossById(bossMobId, showToast);
            }
            
            var world = RensarenWorldDatabase.Instance;
            if (world != null)
            {
                // Search MobSpawns for Unique Bosses (rarity=3) matching this level
                for (int c = 0; c < world.Cities.Count; c++)
                {
                    var spawns = world.GetCityMobSpawns(world.Cities[c].id);
                    for (int m = 0; m < spawns.Count; m++)
                    {
                        var s = spawns[m];
                        var mobDef = s != null ? world.GetMob(s.mobId) : null;
                        // The first spawn found, in city order and then spawn order, whose mob has
                        // rarity 3 and exactly the requested level is used. There is no choice by
                        // distance.
                        if (mobDef != null && mobDef.rarity == 3 && mobDef.level == targetLevel)
                        {
                            return TeleportToBossById(mobDef.id, showToast);
                        }
                    }
                }
            }
            
            // A toast appears only when the caller asked for one. The method returns false when
            // the level is not in the table and no spawn matched.
            if (showToast)
            {
                Hud?.ShowToast($"Không tìm thấy Boss Đặc biệt Cấp {targetLevel} trên bản đồ!", true);
            }
            return false;
        }

        private void Update()
        {
            // Update does nothing until a city is loaded and the player exists.
            if (CurrentCity == null || _playerGo == null) return;

            float dt = Time.deltaTime;

            // Track last combat activity for SP regen, excluding safe zones.
            if (Combat != null && Combat.IsInCombatStance && !IsInSafeZoneNow)
            {
                // The timestamp is refreshed only while in a combat stance outside safe zones, so
                // safe-zone combat does not delay the SP regen timing based on it.
                _lastCombatActivityTime = Time.time;
            }

            // Handle revive untouchable cleanup
            if (_wasReviveUntouchable && Time.time >= _reviveUntouchableUntil)
            {
                // Clearing the flag first makes this cleanup, audio cue and feed message run once
                // per untouchable period.
                _wasReviveUntouchable = false;
                if (_untouchableVfxGo != null)
                {
                    Destroy(_untouchableVfxGo);
                    _untouchableVfxGo = null;
                }
                RensarenAudioManager.Instance?.PlayBuffDisappear();
                Hud?.ShowSystemFeed("Trạng thái Bất khả xâm phạm (5 giây) đã kết thúc.", "info", false);
                Hud?.RequestStateIconsRefresh();
            }

            // Every 8 seconds the position is saved, but only if the player moved at least 2 units
            // (squared distance 4). The timer resets either way.
            _saveTimer += dt;
            if (_saveTimer >= 8f)
            {
                _saveTimer = 0f;
                Vector3 posNow = _playerGo.transform.position;
                if ((posNow - _lastSavedWorldPos).sqrMagnitude >= 4f)
                {
                    _lastSavedWorldPos = posNow;
                    SyncCharWorldPos();
                    RensarenSaveProfileStore.Save();
                }
            }

            if (IsCastingReturn)
            {
                // Each cast counts down in real frame time and completes once the remainder
                // reaches zero or below.
                ReturnCastRemaining -= dt;
                if (ReturnCastRemaining <= 0f)
                {
                    CompleteReturnScrollCast();
                }
            }

            if (IsCastingCos)
            {
                CosCastRemaining -= dt;
                if (CosCastRemaining <= 0f)
                {
                    CompleteCosSummonCast();
                }
            }

            TickActivePotionHoT(dt);

            // At most one pending outer region is processed per frame.
            PumpPendingOuterRegions(1);

            // Streaming, sub-zone and safe-zone checks run five times per second instead of every
            // frame.
            if (Time.time >= _streamPollAt)
            {
                _streamPollAt = Time.time + 0.2f;
                // City streaming: load/unload region islands near the avatar.
                Vector3 streamPos = _playerGo.transform.position;
                UpdateRegionStreaming(CurrentCity, streamPos, false, false);
                UpdateMonsterPackStreaming(streamPos, false, 1);

                // Sub-zone name detection on every 0.2s poll.
                string newSubZone = RensarenWorldDatabase.Instance.GetZoneNameAtWorldPos(CurrentCity, streamPos);
                // An empty zone name is not a change, so walking out of a named area keeps the
                // last name.
                bool subZoneChanged = !string.IsNullOrEmpty(newSubZone) && newSubZone != _currentSubZoneName;
                if (subZoneChanged)
                {
                    _currentSubZoneName = newSubZone;
                    Hud?.RefreshZoneHeader();
                }

                // Safe-zone ↔ field BGM swap on transition.
                bool nowInField = !RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, streamPos);
                // On a field or safe-zone flip, weather, music and the HUD are refreshed. Entering
                // a safe zone also clears the combat lock. The banner shows the new sub-zone name
                // only when it changed in the same poll.
                if (nowInField != _inFieldZone)
                {
                    _inFieldZone = nowInField;
                    if (!nowInField)
                    {
                        ClearCombatLock();
                    }
                    RensarenWeatherSystem.EnsureInstance().OnEnterCityOrZone(CurrentCity.id, _inFieldZone);
                    RensarenAudioManager.Instance?.PlayBgm(
                        nowInField ? CurrentCity.fieldBgm : CurrentCity.bgm, 0.7f);
                    Hud?.RefreshZoneHeader();
                    Hud?.RefreshBottomBarTelemetry();
                    Hud?.RequestStateIconsRefresh();
                    
                    // Show the region banner.
                    TriggerRegionViewBanner(subZoneChanged ? newSubZone : null);
                }
                else if (subZoneChanged)
                {
                    // Same field/safe state but entered a new sub-zone.
                    TriggerRegionViewBanner(newSubZone);
                }
            }
        }

        public void OpenNpcInteraction(RensarenNpcInteractable npc)
        {
            if (npc == null) return;

            // Non-gate NPCs turn to face the player.
            if (!npc.IsTeleportGate && PlayerCtrl != null)
            {
                // Teleport gates keep their orientation, and every other NPC turns toward the
                // player before the modal opens.
                npc.FaceTowards(PlayerCtrl.transform.position);
            }

            RensarenAudioManager.Instance?.PlayUiOpen();
            Hud?.OpenNpcModal(npc.NpcDef);
        }

        public static bool IsHomeTownCity(RensarenCityDef city)
        {
            // Only this fixed set of city ids counts as a home town. A null city is not one.
            if (city == null) return false;
            return city.id == 1 || city.id == 2 || city.id == 5 ||
                   city.id == 20 || city.id == 25 || city.id == 40 || city.id == 75;
        }

        public RensarenCityDef GetResurrectCity()
        {
            var world = RensarenWorldDatabase.Instance;
            // The resurrect city is chosen in this order: the designated city if it is a home
            // town, then the current city if it is one, then the dungeon's host town, then the
            // race's starter city, then the first city.
            int cid = Stats?.CharData != null ? Stats.CharData.resurrectCityId : 0;
            if (cid > 0)
            {
                var c = world.GetCity(cid);
                if (c != null && IsHomeTownCity(c))
                {
                    return c;
                }
            }
            if (CurrentCity != null && IsHomeTownCity(CurrentCity)) return CurrentCity;

            // Dungeon fallback: if the player dies inside a dungeon, route them back to the host town.
            if (CurrentCity != null)
            {
                // These city ids send the player to city 5, and city 50 sends them to city 40.
                // Each is used only if the target city exists.
                if (CurrentCity.id == 30 || CurrentCity.id == 35 || CurrentCity.id == 45 || CurrentCity.id == 70)
                {
                    var nju = world.GetCity(5);
                    if (nju != null) return nju;
                }
                if (CurrentCity.id == 50)
                {
                    var se = world.GetCity(40);
                    if (se != null) return se;
                }
            }

            // With no character data the race defaults to 0. The result is null only when there is
            // no starter city and the city list is empty.
            return world.GetStarterCity((RensarenRace)(Stats?.CharData?.race ?? 0)) ?? (world.Cities.Count > 0 ? world.Cities[0] : null);
        }

        public void DesignateResurrectCity(RensarenCityDef city)
        {
            // The choice is saved at once, so it survives a restart even if no autosave follows.
            if (city == null || Stats?.CharData == null) return;
            Stats.CharData.resurrectCityId = city.id;
            RensarenSaveProfileStore.Save();

            RensarenAudioManager.Instance?.PlayQuestOpen();
            Hud?.ShowNoticeBanner("Đã chỉ định [" + city.name + "] làm điểm hồi thành / hồi sinh!", "system", true);
            Hud?.ShowToast("Điểm hồi thành hiện tại: " + city.name, true);
        }

        public bool TeleportToPositionInCurrentCity(Vector3 worldPos, int focusMobId = 0, string customToast = null)
        {
            if (_playerGo == null || CurrentCity == null) return false;

            Hud?.CloseAllModals();
            // Streaming at the target is forced before snapping, so that its ground colliders
            // exist for the ground search.
            UpdateRegionStreaming(CurrentCity, worldPos, true, false);

            // The search radius is 240 units. The third argument is true only when no focus mob
            // was requested.
            Vector3 snapped = FindSafeFlatGroundNear(worldPos, 240f, focusMobId <= 0, true);

            PlayerCtrl?.CancelMovement();
            _playerGo.transform.position = snapped;

            if (focusMobId > 0)
            {
                // Deferred packs holding the focus mob are woken before pack streaming, so the mob
                // can be among the live ActiveMobs searched below.
                WakeDeferredPacksForMobId(focusMobId);
            }

            UpdateMonsterPackStreaming(snapped, true, 4);

            // Focus target: prefer a live mob of the requested ID; otherwise aim at
            // the nearest alive mob in the destination zone (test monster teleports, area warps, etc.).
            RensarenMonsterAI focus = null;
            if (focusMobId > 0)
            {
                float bestFocus = float.MaxValue;
                for (int i = 0; i < ActiveMobs.Count; i++)
                {
                    var m = ActiveMobs[i];
                    // Only live, active mobs whose definition id matches count. The closest to the
                    // snapped point is chosen.
                    if (m == null || m.IsDead || !m.gameObject.activeInHierarchy || m.Def == null || m.Def.id != focusMobId) continue;
                    float d = Vector3.Distance(snapped, m.transform.position);
                    if (d < bestFocus)
                    {
                        bestFocus = d;
                        focus = m;
                    }
                }
            }

            // Without a matching mob, the nearest monster within 320 units is auto-selected, but
            // only outside the safe zone.
            if (focus != null)
            {
                PlayerCtrl?.FaceTowards(focus.transform.position);
                PlayerCtrl?.SelectMonster(focus);
            }
            else if (!RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, snapped))
            {
                // Zone warps / test monsters: aim with a wide radius so the player
                // gets a target even when the mob spawns far away.
                PlayerCtrl?.SelectNearestMonster(320f, null);
            }

            if (WorldCam != null)
            {
                // The camera yaw is set to the player's yaw plus 180 and snapped, so the view
                // doesn't swing in from the old position.
                WorldCam.YawDeg = _playerGo.transform.eulerAngles.y + 180f;
                WorldCam.SnapNow();
            }

            // Zone state is written here so the next Update poll finds no transition and does not
            // repeat the music change or banner. Unlike Update, an empty sub-zone name is stored
            // here as is.
            _inFieldZone = !RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, snapped);
            _currentSubZoneName = RensarenWorldDatabase.Instance.GetZoneNameAtWorldPos(CurrentCity, snapped);
            RensarenWeatherSystem.EnsureInstance().OnEnterCityOrZone(CurrentCity.id, _inFieldZone);
            RensarenAudioManager.Instance?.PlayBgm(
                _inFieldZone ? CurrentCity.fieldBgm : CurrentCity.bgm, 0.7f);
            RensarenAudioManager.Instance?.PlayGateIn();
            Hud?.RefreshZoneHeader();
            SyncCharWorldPos();
            RensarenSaveProfileStore.Save();

            if (!string.IsNullOrEmpty(customToast))
            {
                Hud?.ShowToast(customToast, true);
            }

            // Arriving in the field grants 5 seconds of untouchability. Safe-zone arrivals get
            // none.
            if (_inFieldZone)
            {
                ActivateReviveUntouchable(5.0f, false);
            }

            // The banner is shown with no sub-zone name.
            TriggerRegionViewBanner(null);
            return true;
        }
    }
}

/*
 * Handles boss teleport and boss summons, and builds hit points, gear and skills for job NPCs, as
 * part of the world manager. TeleportToBossById first looks for a live boss in ActiveMobs. If none
 * is found, it searches each city's fixed spawn list in the world database and uses either an
 * in-city or a cross-city teleport. SpawnBossSummonMinions places minions in a ring around a boss
 * and registers them in ActiveMobs, where a shared count caps live summons at ten. The static
 * helpers compute job NPC hit points from level bands, pick the best-scoring item for a slot, and
 * map weapon names to item sub-types. They also assemble the two-skill set an NPC fights with: a
 * regular attack plus a stronger one on a longer cooldown.
 */
using System;
using RENSAREN.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Dịch chuyển nhân vật tới vị trí xuất hiện của Boss theo ID.
        /// </summary>
        public bool TeleportToBossById(int mobId, bool showToast = true)
        {
            var wdb = RensarenWorldDatabase.Instance;
            // Returns false without a database or for a non-positive ID, before any lookup or
            // toast.
            if (wdb == null || mobId <= 0) return false;

            RensarenMobDef mobDef = wdb.GetMob(mobId);
            // An ID with no mob definition also returns false, and no toast is shown.
            if (mobDef == null) return false;

            WakeDeferredPacksForMobId(mobId);

            // 1. Kiểm tra nếu Boss đã được spawn sẵn trong ActiveMobs
            for (int i = 0; i < ActiveMobs.Count; i++)
            {
                var ai = ActiveMobs[i];
                // The first live entry whose definition ID matches is used; later entries with the
                // same ID are not looked at.
                if (ai != null && ai.Def != null && ai.Def.id == mobId)
                {
                    // The target is the boss position shifted 44 units down the Z axis: a boss at
                    // (100, 5, 200) gives a landing point of (100, 5, 156).
                    Vector3 targetPos = ai.transform.position + new Vector3(0, 0, -44f);
                    // When the mob has no spawn zone name, the label falls back to the current
                    // city name, and to an empty string when there is no current city.
                    string zoneName = string.IsNullOrEmpty(ai.SpawnZoneName) ? (CurrentCity?.name ?? "") : ai.SpawnZoneName;
                    string toastStr = showToast ? $"Đã dịch chuyển tới Boss [{mobDef.name}] (Cấp {mobDef.level}) tại {zoneName}!" : null;
                    // A live match teleports within the current city; the city spawn tables below
                    // are not searched.
                    return TeleportToPositionInCurrentCity(targetPos, mobId, toastStr);
                }
            }

            // 2. Nếu chưa spawn, tìm trong danh sách spawn cố định của các thành phố
            var cities = wdb.Cities;
            // Cities are scanned in database order, and the first matching spawn entry in any city
            // is used, so a boss listed in several cities resolves to the earliest one.
            for (int cIdx = 0; cIdx < cities.Count; cIdx++)
            {
                var city = cities[cIdx];
                var spawns = wdb.GetCityMobSpawns(city.id);
                for (int sIdx = 0; sIdx < spawns.Count; sIdx++)
                {
                    var spawn = spawns[sIdx];
                    // A spawn entry needs at least three coordinates; null entries and short or
                    // missing pos arrays are skipped instead of being indexed.
                    if (spawn != null && spawn.mobId == mobId && spawn.pos != null && spawn.pos.Length >= 3)
                    {
                        // The same 44-unit Z shift is applied to stored coordinates: pos {10, 0,
                        // 50} becomes (10, 0, 6).
                        Vector3 targetPos = new Vector3(spawn.pos[0], spawn.pos[1], spawn.pos[2] - 44f);
                        string zName = !string.IsNullOrEmpty(spawn.zoneName) ? spawn.zoneName : city.name;
                        string toastStr = showToast ? $"Đã dịch chuyển tới Boss [{mobDef.name}] (Cấp {mobDef.level}) tại {zName}!" : null;
                        // This is a cross-city teleport by city ID; the two zeros and the mob ID
                        // are passed as they stand.
                        return TeleportToCity(city.id, 0, 0, targetPos, toastStr, mobId);
                    }
                }
            }

            // Reached only when neither a live mob nor a spawn entry matched; with a null Hud no
            // toast appears, but false is still returned.
            if (showToast) Hud?.ShowToast($"Không tìm thấy vị trí xuất hiện của Boss [{mobDef.name}].", true);
            return false;
        }

        /// <summary>
        /// Returns the first transform, in GetComponentsInChildren order and including root itself,
        /// whose name equals targetName ignoring case; a null root or an empty name gives null.
        /// </summary>
        private static Transform FindDeepChildByName(Transform root, string targetName)
        {
            if (root == null || string.IsNullOrEmpty(targetName)) return null;

            // The true argument includes inactive children, so disabled objects can still be
            // found; the whole hierarchy is collected into a new array on each call.
            Transform[] all = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (string.Equals(all[i].name, targetName, StringComparison.OrdinalIgnoreCase))
                    return all[i];
            }
            return null;
        }

        /// <summary>
        /// Builds a flat, tinted quad under parent and returns it, sized so that its width is close
        /// to size units for a uniformly scaled parent.
        /// </summary>
        public static GameObject AttachBossGroundAura(Transform parent, Color tint, float size)
        {
            var aura = GameObject.CreatePrimitive(PrimitiveType.Quad);
            aura.name = "GradeGroundAura";
            // Removes the collider that CreatePrimitive adds, so the aura takes no part in physics
            // or raycasts.
            UnityEngine.Object.Destroy(aura.GetComponent<Collider>());
            aura.transform.SetParent(parent, false);
            
            // The parent's X scale is clamped to at least 0.15 so the division below cannot blow
            // up on a zero or tiny scale; with no parent the factor is 1.
            float parentX = parent != null ? Mathf.Max(0.15f, parent.localScale.x) : 1f;
            // Dividing by the parent scale cancels it out: size 20 under a parent scaled 4 gives a
            // local scale of 5, which is 20 units across once the parent scale applies.
            float scaleFactor = size / parentX;
            
            // The 0.55 lift is divided by the same factor, so it stays about 0.55 world units
            // above the parent origin when the parent is uniformly scaled.
            aura.transform.localPosition = new Vector3(0, 0.55f / parentX, 0);
            // A Unity quad faces along Z; turning it 90 degrees on X lays it flat on the ground
            // plane.
            aura.transform.localRotation = Quaternion.Euler(90, 0, 0);
            aura.transform.localScale = new Vector3(scaleFactor, scaleFactor, 1f);
            var mr = aura.GetComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // When the named VFX texture cannot be resolved, the ring texture is used instead.
            Texture2D tex = RensarenEfpRuntime.ResolveVfxTexture("vfx/circle_double") ?? RensarenVfxPlayer.GetRingTexture();
            mr.sharedMaterial = RensarenEfpRuntime.MakeEfpMaterial(tex, tint, true, 1.55f, 1f);
            return aura;
        }

        public void SpawnBossSummonMinions(RensarenMonsterAI boss, int waveIdx, Transform attacker)
        {
            // Needs a boss and an entity root to parent the minions to; otherwise nothing happens,
            // not even the effect.
            if (boss == null || _worldEntitiesRoot == null) return;

            var catalog = RensarenDatabase.Instance?.Catalog;
            var wdb = RensarenWorldDatabase.Instance;
            if (catalog == null || wdb == null) return;

            // Only living boss summons count, whichever boss called them, so the limit of ten is
            // shared by all bosses in ActiveMobs.
            int activeBossMinions = 0;
            for (int i = 0; i < ActiveMobs.Count; i++)
            {
                if (ActiveMobs[i] != null && !ActiveMobs[i].IsDead && ActiveMobs[i].IsBossSummon)
                    activeBossMinions++;
            }
            if (activeBossMinions >= 10) return;

            // The definition's own summon list is used when it is non-empty; otherwise the boss
            // flag picks one of two built-in ID sets.
            int[] summonIds = (boss.Def?.summonMobIds != null && boss.Def.summonMobIds.Length > 0)
                ? boss.Def.summonMobIds
                : (boss.IsIsyutaruBoss
                    ? new int[] { 1987, 1990, 1991 }
                    : new int[] { 1980, 1981 });

            // Four per wave at most, and never past the shared cap: with 8 summons alive, Min(4,
            // 2) gives 2.
            int spawnCount = Mathf.Min(4, 10 - activeBossMinions);
            // Minion HP bars go under the nameplate layer, else the HUD canvas, else null.
            Transform minionHpRoot = WorldNameplateLayer != null ? WorldNameplateLayer : (WorldHudCanvas != null ? WorldHudCanvas.transform : null);

            // One effect plays above the boss at the start of the wave, even if every minion slot
            // is skipped later.
            RensarenEfpRuntime.SpawnPhaseEfp(
                "hiteffect/hit_4_lightning_attack_a.efp",
                boss.transform.position + Vector3.up * 16f,
                Quaternion.identity,
                boss.IsIsyutaruBoss ? new Color(0.35f, 0.88f, 1f) : new Color(1f, 0.72f, 0.22f),
                1.2f,
                null,
                1.8f);

            int actualSpawned = 0;
            for (int i = 0; i < spawnCount; i++)
            {
                // IDs cycle through the list: with three IDs and four slots, the order is id0,
                // id1, id2, id0.
                int mobId = summonIds[i % summonIds.Length];
                var mobDef = wdb.GetMob(mobId);
                // A slot with no definition or no prefab is skipped and not retried, so fewer than
                // spawnCount minions can appear.
                if (mobDef == null) continue;

                GameObject rootPrefab = catalog.GetModelPrefab(mobDef.bsr);
                if (rootPrefab == null) continue;

                // Slots are spread evenly around a circle, and each wave turns the ring by 0.6
                // rad: with spawnCount 4, slot 1 in wave 2 sits at π/2 + 1.2 ≈ 2.77 rad.
                float angle = ((float)i / Mathf.Max(1, spawnCount)) * Mathf.PI * 2f + waveIdx * 0.6f;
                // Minions stand 34 units from the boss on the XZ plane; the height is replaced on
                // the next line.
                Vector3 pos = boss.transform.position + new Vector3(Mathf.Cos(angle) * 34f, 0f, Mathf.Sin(angle) * 34f);
                // The ground height is sampled at the ring point, with the boss height passed as
                // the reference.
                pos.y = SampleLowSurfaceY(pos, boss.transform.position.y);

                var instance = UnityEngine.Object.Instantiate(rootPrefab, _worldEntitiesRoot.transform);
                instance.name = $"BossSummon_{mobDef.code}_{waveIdx}_{i}";
                instance.transform.position = pos;
                instance.transform.rotation = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0);

                var monsterAI = instance.AddComponent<RensarenMonsterAI>();
                // The flag is set before Init, and it is what the cap count above reads on later
                // waves.
                monsterAI.IsBossSummon = true;
                monsterAI.Init(mobDef, pos, 45f, minionHpRoot, 0, 10f, "");

                // With an attacker given, each new minion is aggroed on it straight away;
                // otherwise they spawn without a target.
                if (attacker != null)
                    monsterAI.NotifyAggroOnly(attacker);

                // Adding to ActiveMobs makes the minion count toward the cap and visible to the
                // teleport scan.
                ActiveMobs.Add(monsterAI);

                RensarenEfpRuntime.SpawnPhaseEfp(
                    "hiteffect/hit_4_lightning_attack_a.efp",
                    pos + Vector3.up * 10f,
                    Quaternion.identity,
                    boss.IsIsyutaruBoss ? new Color(0.45f, 0.9f, 1f) : new Color(1f, 0.76f, 0.3f),
                    0.9f,
                    null,
                    1.1f);
                actualSpawned++;
            }

            // The announcement is shown only if at least one minion was actually created.
            if (actualSpawned > 0)
            {
                // The wave index only affects the text: 0 gives 80, 1 gives 60, 2 gives 40, and
                // any other value, negatives included, gives 20.
                int hpRatio = (waveIdx == 0) ? 80 : (waveIdx == 1) ? 60 : (waveIdx == 2) ? 40 : 20;
                string msg = $"[BOSS] {boss.Def.name} (HP {hpRatio}%) triệu hồi {actualSpawned} thủ hạ tinh nhuệ!";
                Hud?.ShowToast(msg, true);
            }
        }

        /// <summary>
        /// Base HP is interpolated linearly within 20-level bands, then scaled by archetype and
        /// floored at 450.
        /// </summary>
        private static int ComputeAuthenticJobNpcHp(int lv, int archetypeIdx, int grade)
        {
            float baseHp;
            // Levels 1 to 20 run from 65 to 1031, and the clamp pins levels at or below 1 to 65;
            // level 30 falls in the next band as Lerp(1031, 3121, 0.5) = 2076.
            if (lv <= 20)
                baseHp = Mathf.Lerp(65f, 1031f, Mathf.Clamp01((lv - 1f) / 19f));
            else if (lv <= 40)
                baseHp = Mathf.Lerp(1031f, 3121f, (lv - 20f) / 20f);
            else if (lv <= 60)
                baseHp = Mathf.Lerp(3121f, 7634f, (lv - 40f) / 20f);
            else if (lv <= 80)
                baseHp = Mathf.Lerp(7634f, 16563f, (lv - 60f) / 20f);
            else if (lv <= 100)
                baseHp = Mathf.Lerp(16563f, 33325f, (lv - 80f) / 20f);
            else
                baseHp = 33325f * Mathf.Pow(1.045f, lv - 100);

            // Beyond level 100, the else branch above grows 4.5% per level, compounded: level 110
            // gives 33325 × 1.045^10 ≈ 51,750. The multiplier here is 1 for archetypes 0 and 2,
            // 0.9 for 1, and 0.8 for every other index.
            float arch;
            switch (archetypeIdx)
            {
                case 0:
                case 2: arch = 1f; break;
                case 1: arch = 0.9f; break;
                default: arch = 0.8f; break;
            }

            // The floor catches low levels: level 1 with archetype 3 gives 65 × 0.8 = 52, raised
            // to 450. Level 30 with archetype 1 gives 2076 × 0.9 = 1868.
            return Mathf.Max(450, Mathf.RoundToInt(baseHp * arch));
        }

        /// <summary>
        /// Scans every item and returns the ID with the highest score among those passing the
        /// filters, or 0 when none passes.
        /// </summary>
        private static int FindItemForJobNpc(
            RensarenWorldDatabase wdb, string slot, int race, int gender, int targetDegree,
            string wantSubType, string codeContains = null)
        {
            if (wdb == null) return 0;
            // Gender 1 accepts codes containing _W_ or _F_; any other value accepts only _M_,
            // since both patterns are then the same.
            string g0 = gender == 1 ? "_W_" : "_M_";
            string g1 = gender == 1 ? "_F_" : "_M_";
            int pick = 0;
            // Starting at int.MinValue lets the first passing item win even with a very low score;
            // on ties the earlier item in dictionary enumeration stays.
            int best = int.MinValue;
            foreach (var kv in wdb.ItemsById)
            {
                var it = kv.Value;
                if (it == null || it.slot != slot) continue;
                if (string.IsNullOrEmpty(it.bsr)) continue;
                if (it.race != race) continue;
                // The code is upper-cased once, so the marker checks below are effectively
                // case-insensitive, and a null code becomes empty.
                string cu = (it.code ?? "").ToUpperInvariant();
                if (cu.Contains("AVATAR") || cu.Contains("EVENT") || cu.Contains("MALL") || cu.Contains("HONOR")) continue;
                // Weapons and shields skip the gender marker check; every other slot needs one of
                // the two markers.
                if (slot != "weapon" && slot != "shield" && cu.IndexOf(g0, StringComparison.Ordinal) < 0 &&
                    cu.IndexOf(g1, StringComparison.Ordinal) < 0) continue;
                if (!string.IsNullOrEmpty(wantSubType))
                {
                    bool sm = string.Equals(it.subType, wantSubType, StringComparison.OrdinalIgnoreCase);
                    // A request for w_rod also accepts items whose subType is darkstaff.
                    if (!sm && wantSubType == "w_rod"
                        && string.Equals(it.subType, "darkstaff", StringComparison.OrdinalIgnoreCase))
                        sm = true;
                    if (!sm) continue;
                }
                if (!string.IsNullOrEmpty(codeContains) && cu.IndexOf(codeContains, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                // A degree below 1 counts as 1. Each degree of distance costs 80, a seal tier
                // costs 15, and basic-looking codes gain 5. Target 5: a sealed degree-3 item with
                // _A_ scores 1000 − 160 − 15 + 5 = 830, below 1000 for an unsealed degree-5 item.
                int d = Mathf.Abs(Mathf.Max(1, it.degree) - targetDegree);
                int sc = 1000 - d * 80 - (it.sealTier > 0 ? 15 : 0);
                if (cu.Contains("_B_") || cu.Contains("_A_") || cu.Contains("_01") || cu.Contains("BASIC")) sc += 5;
                if (sc > best) { best = sc; pick = it.id; }
            }
            return pick;
        }

        /// <summary>
        /// Input is lower-cased and null becomes empty. Unknown names map to blade on the non-EU
        /// side and to tsword on the EU side.
        /// </summary>
        private static string MapPk2JobWeaponToItemSubType(bool isEu, string pk2Weapon)
        {
            string w = (pk2Weapon ?? "").ToLowerInvariant();
            if (!isEu)
                return w switch
                {
                    "blade" => "blade",
                    "sword" => "sword",
                    "glavie" => "tblade",
                    "spear" => "spear",
                    "bow" => "bow",
                    _ => "blade",
                };

            return w switch
            {
                "twohand_sword" => "tsword",
                "onehand_sword" => "sword",
                "dual_axe" => "axe",
                "dagger" => "dagger",
                "crossbow" => "crossbow",
                "staff" => "tstaff",
                "darkstaff" => "w_rod",
                _ => "tsword",
            };
        }

        /// <summary>
        /// Every branch returns exactly two skills sharing one attack range: the first at 100%
        /// damage on cd1, the second at 122–128% on the longer cd2.
        /// </summary>
        private static RensarenMobSkillDef[] BuildAuthenticJobNpcSkills(
            bool isEu,
            RensarenJobNpcPk2Entry pk2,
            int variantIdx,
            int lv,
            int minAtk,
            int maxAtk)
        {
            // Attack floors: min is at least 20 and max at least 10 above min, so minAtk 5 with
            // maxAtk 12 becomes 20 and 30.
            int ma = Mathf.Max(20, minAtk);
            int mb = Mathf.Max(ma + 10, maxAtk);
            // Without a PK2 entry, the weapon defaults by side. The magic and ranged flags then
            // come from the entry when there is one, and are otherwise inferred from the weapon
            // name.
            string weapon = (pk2?.w ?? (isEu ? "twohand_sword" : "blade")).ToLowerInvariant();
            bool magic = pk2 != null ? (pk2.mg == 1) : (weapon == "staff" || weapon == "darkstaff");
            bool ranged = pk2 != null ? (pk2.rg == 1) : (weapon == "bow" || weapon == "crossbow" || weapon == "staff" || weapon == "darkstaff");
            // The entry cooldown is used only when it is at least 800 ms, else 2200. The second
            // cooldown is at least 1400 ms longer and never under 3600: cd1 1000 gives 3600, cd1
            // 3000 gives 4400.
            int cd1 = pk2 != null && pk2.cd >= 800 ? pk2.cd : 2200;
            int cd2 = Mathf.Max(cd1 + 1400, 3600);
            string stLabel = pk2?.st ?? "";
            // Missing codes are generated: a blade at level 40 gets JOB_PK2_BLADE_40, and the
            // second skill gets JOB_PK2_BLADE_40_SP.
            string s1 = !string.IsNullOrEmpty(pk2?.s1) ? pk2.s1 : $"JOB_PK2_{weapon.ToUpperInvariant()}_{lv}";
            string s2 = !string.IsNullOrEmpty(pk2?.s2) ? pk2.s2 : s1 + "_SP";
            // The base range is 128 for ranged, 26 for the long melee weapons, and 22 otherwise;
            // several branches below override it.
            float range = ranged ? 128f : (weapon == "spear" || weapon == "glavie" || weapon == "twohand_sword" ? 26f : 22f);

            // On the non-EU side, bow and spear or glavie get their own pairs, and every other
            // weapon uses the melee pair at the end of this block.
            if (!isEu)
            {
                if (weapon == "bow")
                {
                    // The bow status comes from the entry label, else frostbite for a magic bow,
                    // else none; the hit and cast effects follow that choice.
                    string bowStatus = !string.IsNullOrEmpty(stLabel) ? stLabel : (magic ? "frostbite" : "");
                    string bowHit = bowStatus == "frostbite" ? "hiteffect/hit_4_cold_hit_a.efp" : (bowStatus == "burn" ? "hiteffect/hit_4_fire_hit_a.efp" : "hiteffect/hit_3_bow.efp");
                    string bowCast = bowStatus == "frostbite" ? "skill/china/cold_gigongta_motion_a.efp" : (magic ? "skill/china/fire_gigongta_motion_a.efp" : "skill/china/bow_range_motion_b.efp");

                    return new[]
                    {
                        new RensarenMobSkillDef
                        {
                            code = s1, isMagic = magic, dmgFactorPct = 100,
                            minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd1, range = range,
                            animHint = "attack01", castEfp = bowCast, projEfp = "skill/china/mirage_bow_chain.efp",
                            hitEfp = bowHit, sfxCast = "csk_bow_forceswing1.wav",
                            statusEffect = bowStatus, statusChancePct = string.IsNullOrEmpty(bowStatus) ? 0 : 32, statusDurationSec = 6f
                        },
                        new RensarenMobSkillDef
                        {
                            code = s2, isMagic = magic, dmgFactorPct = 122,
                            minAtk = ma, maxAtk = mb, hitCount = 2, cooldownMs = cd2, range = range,
                            animHint = "attack02", castEfp = "skill/china/bow_range_motion_b.efp",
                            projEfp = "skill/china/mirage_bow_critical.efp", hitEfp = "hiteffect/hit_3_critical.efp",
                            sfxCast = "csk_bow_forceswing2.wav", knockbackDist = 10f,
                            statusEffect = bowStatus, statusChancePct = string.IsNullOrEmpty(bowStatus) ? 0 : 38, statusDurationSec = 6f
                        }
                    };
                }

                if (weapon == "spear" || weapon == "glavie")
                {
                    // Freeze and frostbite labels both pick cold visuals, and burn picks fire. The
                    // label itself is passed through unchanged as the status, with freeze lasting
                    // 3.5 s on the first skill.
                    bool isFrost = stLabel == "freeze" || stLabel == "frostbite";
                    bool isBurn = stLabel == "burn";
                    string spearCast = isFrost ? "skill/china/cold_gigongta_motion_a.efp" : (isBurn ? "skill/china/fire_gigongta_motion_a.efp" : "skill/china/spear_shield_motion_a.efp");
                    string spearHit = isFrost ? "hiteffect/hit_4_cold_hit_a.efp" : (isBurn ? "hiteffect/hit_4_fire_hit_a.efp" : "hiteffect/hit_1_cut_critical.efp");
                    string spearProj = magic ? (isFrost ? "skill/china/cold_gigongjang_shot_b.efp" : "skill/china/fire_gigongsul_fire_d.efp") : "";

                    return new[]
                    {
                        new RensarenMobSkillDef
                        {
                            code = s1, isMagic = magic, dmgFactorPct = 100,
                            minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd1, range = magic ? 110f : range,
                            animHint = "attack01", castEfp = spearCast, projEfp = spearProj,
                            hitEfp = spearHit, sfxCast = magic ? (isFrost ? "csk_cold_binggong_fly.wav" : "csk_fire_ready.wav") : "csk_spear_swing_a.wav",
                            statusEffect = stLabel, statusChancePct = string.IsNullOrEmpty(stLabel) ? 0 : 32, statusDurationSec = stLabel == "freeze" ? 3.5f : 6f
                        },
                        new RensarenMobSkillDef
                        {
                            code = s2, isMagic = magic, dmgFactorPct = 124,
                            minAtk = ma, maxAtk = mb, hitCount = 2, cooldownMs = cd2, range = 30f, aoeRadius = 22f,
                            animHint = "attack02", castEfp = "skill/china/spear_shield_motion_a.efp", hitEfp = spearHit,
                            sfxCast = "csk_spear_swing_b.wav", knockbackDist = 11f,
                            statusEffect = stLabel, statusChancePct = string.IsNullOrEmpty(stLabel) ? 0 : 35, statusDurationSec = 5.5f
                        }
                    };
                }

                // Magic counts as burn for the visuals, so a magic NPC with no frost label shows
                // fire effects even when its status label is empty.
                bool melFrost = stLabel == "freeze" || stLabel == "frostbite";
                bool melBurn = stLabel == "burn" || magic;
                string melCast1 = melFrost ? "skill/china/cold_gigongta_motion_a.efp" : (melBurn ? "skill/china/fire_gigongta_motion_a.efp" : "skill/china/sword_shield_motion_a.efp");
                string melHit1 = melFrost ? "hiteffect/hit_4_cold_hit_a.efp" : (melBurn ? "hiteffect/hit_4_fire_hit_a.efp" : "hiteffect/hit_1_cut_chain.efp");

                return new[]
                {
                    new RensarenMobSkillDef
                    {
                        code = s1, isMagic = magic, dmgFactorPct = 100,
                        minAtk = ma, maxAtk = mb, hitCount = 2, cooldownMs = cd1, range = magic ? 96f : range,
                        animHint = "attack01", castEfp = melCast1, projEfp = magic ? (melFrost ? "skill/china/cold_gigongjang_shot_b.efp" : "skill/china/fire_gigongsul_fire_d.efp") : "",
                        hitEfp = melHit1, sfxCast = magic ? "csk_fire_gigong_hand.wav" : "csk_defense_ready_a.wav", sfxHit = "batpunchhit1a.wav",
                        statusEffect = stLabel, statusChancePct = string.IsNullOrEmpty(stLabel) ? 0 : 30, statusDurationSec = 6f
                    },
                    new RensarenMobSkillDef
                    {
                        code = s2, isMagic = false, dmgFactorPct = 122,
                        minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd2, range = 25f,
                        animHint = "attack02", castEfp = "skill/china/sword_shield_motion_a.efp",
                        hitEfp = "hiteffect/hit_1_cut_downattack.efp", sfxCast = "csk_spear_swing_b.wav",
                        knockbackDist = 10f, statusEffect = "knockdown", statusChancePct = 24, statusDurationSec = 2.5f
                    }
                };
            }

            // The EU side compares the raw PK2 weapon name. staff and any unlisted name fall
            // through to the wizard pair at the end.
            if (weapon == "twohand_sword")
            {
                return new[]
                {
                    new RensarenMobSkillDef
                    {
                        code = s1, isMagic = false, dmgFactorPct = 100,
                        minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd1, range = 26f,
                        animHint = "attack01", hitEfp = "battle/deco_force_twohand_cut.efp", sfxHit = "batpunchhit1a.wav"
                    },
                    new RensarenMobSkillDef
                    {
                        code = s2, isMagic = false, dmgFactorPct = 128,
                        minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd2, range = 28f,
                        animHint = "attack02", castEfp = "battle/deco_charge_light_a.efp",
                        hitEfp = "hiteffect/hit_1_cut_downattack.efp", knockbackDist = 12f, shakeCam = 1,
                        statusEffect = "knockdown", statusChancePct = 28, statusDurationSec = 2.6f
                    }
                };
            }
            if (weapon == "onehand_sword")
            {
                return new[]
                {
                    new RensarenMobSkillDef
                    {
                        code = s1, isMagic = false, dmgFactorPct = 100,
                        minAtk = ma, maxAtk = mb, hitCount = 2, cooldownMs = cd1, range = 22f,
                        animHint = "attack01", hitEfp = "battle/deco_force_onehand_cut.efp", sfxHit = "batpunchhit1a.wav"
                    },
                    new RensarenMobSkillDef
                    {
                        code = s2, isMagic = false, dmgFactorPct = 124,
                        minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd2, range = 24f,
                        animHint = "attack02", hitEfp = "hiteffect/hit_1_cut_smash.efp",
                        knockbackDist = 10f, statusEffect = "stun", statusChancePct = 22, statusDurationSec = 2f
                    }
                };
            }
            if (weapon == "dual_axe")
            {
                return new[]
                {
                    new RensarenMobSkillDef
                    {
                        code = s1, isMagic = false, dmgFactorPct = 100,
                        minAtk = ma, maxAtk = mb, hitCount = 2, cooldownMs = cd1, range = 23f,
                        animHint = "attack01", hitEfp = "battle/deco_force_twohand_cut.efp", sfxHit = "batpunchhit1a.wav"
                    },
                    new RensarenMobSkillDef
                    {
                        code = s2, isMagic = false, dmgFactorPct = 128,
                        minAtk = ma, maxAtk = mb, hitCount = 2, cooldownMs = cd2, range = 25f,
                        animHint = "attack02", castEfp = "battle/deco_charge_light_a.efp",
                        hitEfp = "hiteffect/hit_1_cut_critical.efp",
                        statusEffect = "bleed", statusChancePct = 36, statusDurationSec = 6f
                    }
                };
            }
            if (weapon == "dagger")
            {
                return new[]
                {
                    new RensarenMobSkillDef
                    {
                        code = s1, isMagic = false, dmgFactorPct = 100,
                        minAtk = ma, maxAtk = mb, hitCount = 2, cooldownMs = cd1, range = 20f,
                        animHint = "attack01", hitEfp = "battle/deco_force_dagger_cut.efp",
                        statusEffect = "poison", statusChancePct = 34, statusDurationSec = 6f
                    },
                    new RensarenMobSkillDef
                    {
                        code = s2, isMagic = false, dmgFactorPct = 126,
                        minAtk = ma, maxAtk = mb, hitCount = 2, cooldownMs = cd2, range = 22f,
                        animHint = "attack02", hitEfp = "hiteffect/hit_1_cut_critical.efp",
                        statusEffect = "bleed", statusChancePct = 38, statusDurationSec = 6f
                    }
                };
            }
            if (weapon == "crossbow")
            {
                return new[]
                {
                    new RensarenMobSkillDef
                    {
                        code = s1, isMagic = false, dmgFactorPct = 100,
                        minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd1, range = 128f,
                        animHint = "attack01", castEfp = "skill/europe/rog_crossbow_powerup.efp",
                        projEfp = "skill/china/mirage_bow_chain.efp", hitEfp = "hiteffect/hit_3_bow.efp",
                        sfxCast = "csk_bow_forceswing1.wav"
                    },
                    new RensarenMobSkillDef
                    {
                        code = s2, isMagic = false, dmgFactorPct = 126,
                        minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd2, range = 128f,
                        animHint = "attack02", castEfp = "skill/europe/rog_crossbow_power_motion_ready.efp",
                        projEfp = "skill/china/mirage_bow_critical.efp",
                        hitEfp = "skill/europe/rog_crossbow_power_motion_shoot.efp",
                        sfxCast = "csk_bow_forceswing2.wav", knockbackDist = 11f
                    }
                };
            }
            if (weapon == "darkstaff")
            {
                return new[]
                {
                    new RensarenMobSkillDef
                    {
                        code = s1, isMagic = true, dmgFactorPct = 100,
                        minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd1, range = 132f,
                        animHint = "attack01", castEfp = "skill/europe/skill_cast_foot_dark_a.efp",
                        projEfp = "skill/europe/warlock_blood_bolt_a.efp", hitEfp = "hiteffect/hit_4_dark_hit_a.efp",
                        statusEffect = "bleed", statusChancePct = 36, statusDurationSec = 6f
                    },
                    new RensarenMobSkillDef
                    {
                        code = s2, isMagic = true, dmgFactorPct = 125,
                        minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd2, range = 132f,
                        animHint = "attack02", castEfp = "skill/europe/skill_cast_foot_dark_a.efp",
                        hitEfp = "hiteffect/hit_4_dark_hit_a.efp",
                        statusEffect = "weaken", statusChancePct = 38, statusDurationSec = 7f
                    }
                };
            }

            // The element comes from variantIdx 6, 7 or 8, or from the status label. Frost is
            // tested first, so variant 6 or a freeze label beats a burn label.
            bool euFrosty = variantIdx == 6 || stLabel == "freeze" || stLabel == "frostbite";
            bool euFiery = variantIdx == 7 || stLabel == "burn";
            bool euHoly = variantIdx == 8;
            string euCast = euFrosty ? "skill/europe/skill_cast_foot_water_a.efp" :
                euFiery ? "skill/europe/skill_cast_foot_fire_a.efp" :
                euHoly ? "skill/europe/skill_cast_foot_light_a.efp" :
                "skill/europe/skill_cast_foot_earth_a.efp";
            string euProj = euFrosty ? "skill/europe/wizard_cold_bolt_a.efp" :
                euFiery ? "skill/europe/wizard_fire_bolt_a.efp" :
                euHoly ? "skill/europe/wizard_light_bolt_a.efp" :
                "skill/europe/wizard_earth_bolt_a.efp";
            string euHit = euFrosty ? "hiteffect/hit_4_cold_hit_a.efp" :
                euFiery ? "hiteffect/hit_4_fire_hit_a.efp" :
                euHoly ? "hiteffect/hit_4_lightning_hit_a.efp" :
                "hiteffect/hit_4_earth_hit_a.efp";
            // Only two cast sounds exist here: the cold one for frost, and the fire one for every
            // other element.
            string euCastSfx = euFrosty ? "usk_wizard_cold_ready_a.wav" : "usk_wizard_fire_ready_a.wav";
            // Holy maps to shock, and the earth default carries no status, so its chance is 0.
            // Only variant 5 gives the second skill a 24-radius area.
            string euStatus = euFrosty ? "freeze" : (euFiery ? "burn" : (euHoly ? "shock" : ""));
            return new[]
            {
                new RensarenMobSkillDef
                {
                    code = s1, isMagic = true, dmgFactorPct = 100,
                    minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd1, range = 138f,
                    animHint = "attack01", castEfp = euCast, projEfp = euProj,
                    hitEfp = euHit, sfxCast = euCastSfx,
                    statusEffect = euStatus, statusChancePct = string.IsNullOrEmpty(euStatus) ? 0 : 35, statusDurationSec = euStatus == "freeze" ? 3.5f : 6f
                },
                new RensarenMobSkillDef
                {
                    code = s2, isMagic = true, dmgFactorPct = 128,
                    minAtk = ma, maxAtk = mb, hitCount = 1, cooldownMs = cd2, range = 138f,
                    aoeRadius = variantIdx == 5 ? 24f : 0f, animHint = "attack02", castEfp = euCast,
                    projEfp = euProj, hitEfp = euHit, sfxCast = euCastSfx,
                    statusEffect = euStatus, statusChancePct = string.IsNullOrEmpty(euStatus) ? 0 : 42, statusDurationSec = euStatus == "freeze" ? 4f : 6f
                }
            };
        }
    }
}

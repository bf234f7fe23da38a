/*
 * Runs alchemy reinforcement on an inventory item of the character held by this world manager. It
 * finds the elixir and an optional catalyst, and for degree 12 and above a protection charm. It
 * consumes them, rolls for success, and then applies a level-up or one of several failure outcomes
 * before saving the profile. The static search helpers scan the inventory in ordered passes, so an
 * exact code match anywhere in the list beats any generic fallback. Other helpers build the
 * current-versus-next stat preview and read per-material Void Rondo counts from a lazily loaded
 * Resources JSON table. Two resolvers map magic-stone and attribute-stone definitions to stat
 * keys, white-stat indices and allowed slot lists, using subType or code substrings.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Text;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Returns the inventory index and definition of a protection charm for a degree 12+ item.
        /// All three passes scan the whole inventory, and the first hit of the earliest pass wins.
        /// Pass 0 wants the exact degree and grade code, pass 1 a fixed generic charm code, and
        /// pass 2 any charm code for the clamped degree. For example, equipDegree 13 with sealTier
        /// 2 first looks for ITEM_MALL_GOOD_LUCK_CHARM_13_RARE.
        /// </summary>
        public static bool FindD12ProtectionCharm(RensarenSavedCharacter ch, int equipDegree, int sealTier, out int invIdx, out RensarenGameItemDef charmDef)
        {
            invIdx = -1;
            charmDef = null;
            // A null character or inventory, or a degree below 12, returns false with invIdx -1
            // and charmDef null.
            if (ch?.inventory == null || equipDegree < 12) return false;

            var wdbCharm = RensarenWorldDatabase.Instance;
            // Only the upper clamp matters here, because degrees below 12 already returned; a
            // degree-16 item therefore searches for degree-15 charms.
            int charmDeg = Mathf.Clamp(equipDegree, 12, 15);
            // A sealTier of 3 or more maps to LEGEND and exactly 2 to RARE; 1, 0 and negative
            // values all fall to MAGIC.
            string charmGradeStr = sealTier >= 3 ? "LEGEND" : (sealTier == 2 ? "RARE" : "MAGIC");
            string exactCharmCode = $"ITEM_MALL_GOOD_LUCK_CHARM_{charmDeg}_{charmGradeStr}";

            // Pass 1: exact degree + tier match priority
            for (int pass = 0; pass < 3; pass++)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    // Entries with a count of zero or less are skipped, so an emptied stack is
                    // never chosen.
                    if (ch.inventory[i].count <= 0) continue;
                    var d = wdbCharm.GetItem(ch.inventory[i].itemId);
                    if (d == null || string.IsNullOrEmpty(d.code)) continue;
                    // Uppercasing lets the ordinal comparisons below match the upper-case target
                    // codes whatever the stored case.
                    string code = d.code.ToUpperInvariant();

                    if (pass == 0 && code == exactCharmCode)
                    {
                        invIdx = i; charmDef = d; return true;
                    }
                    else if (pass == 1 && code == "ITEM_MALL_GOOD_LUCK_CHARM_GREAT_01")
                    {
                        invIdx = i; charmDef = d; return true;
                    }
                    else if (pass == 2 && code.StartsWith($"ITEM_MALL_GOOD_LUCK_CHARM_{charmDeg}_", StringComparison.Ordinal))
                    {
                        invIdx = i; charmDef = d; return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the rich-text line comparing stats at the current and the next level. It returns
        /// an empty string for a null def or entry, and also for a weapon or defensive item whose
        /// per-level increments are all 0.01 or less. At the cap nextOpt equals currentOpt, yet the
        /// shown gain still reads at least +1.
        /// </summary>
        public static string BuildAlchemyStatPreviewLine(RensarenGameItemDef def, RensarenInvItemEntry ent)
        {
            if (def == null || ent == null) return "";
            int currentOpt = ent.optLevel;
            // Uses the same cap rule as TryAlchemyReinforce: avatar_spirit stops at 10, degree 12
            // and above at 15, and everything else at 12.
            int maxAllowed = def.slot == "avatar_spirit" ? 10 : (def.degree >= 12 ? 15 : 12);
            int nextOpt = Mathf.Min(maxAllowed, currentOpt + 1);

            if (def.slot == "avatar_spirit")
            {
                // The spirit preview is a flat 15% plus 1% per level, so an item at +3 shows +18%
                // → +19%.
                return $"Chỉ số: HP/MP +{15 + currentOpt}% → <color=#7cff98>+{15 + nextOpt}%</color>";
            }
            else
            {
                // A whitePct of zero or less falls back to 50 both for the roll lookup and for the
                // seed.
                int whitePct = ent.whitePct > 0 ? ent.whitePct : 50;
                // The seed XORs the item id with level×31 and whitePct×131, so changing any one of
                // them alone gives a different seed.
                int seed = def.id ^ (currentOpt * 31) ^ (whitePct * 131);
                var parts = new System.Text.StringBuilder();

                if (def.slot == "weapon")
                {
                    // Weapons read whiteStats index 0 for the physical roll and index 1 for the
                    // magical roll.
                    int pPct = RensarenItemVarianceUtil.GetStatPct(ent.whiteStats, 0, whitePct, seed);
                    int mPct = RensarenItemVarianceUtil.GetStatPct(ent.whiteStats, 1, whitePct, seed);
                    if (def.phyAtkMax > 0 && def.phyAtkInc > 0.01f)
                    {
                        // When a higher upper bound exists, the base is interpolated by the roll.
                        // For example, phyAtkMax 100, phyAtkMaxMax 120 and pPct 50 give a base of
                        // 110; with phyAtkInc 3, going from +2 to +3 shows 116→119 (+3).
                        float baseAtk = def.phyAtkMaxMax > def.phyAtkMax ? Mathf.Lerp(def.phyAtkMax, def.phyAtkMaxMax, pPct / 100f) : def.phyAtkMax;
                        int curr = Mathf.RoundToInt(baseAtk + def.phyAtkInc * currentOpt);
                        int next = Mathf.RoundToInt(baseAtk + def.phyAtkInc * nextOpt);
                        // Mathf.Max keeps the shown gain at least +1 even when rounding or the cap
                        // makes next equal curr.
                        parts.Append($"Công VL: {curr}→<color=#7cff98>{next} (+{Mathf.Max(1, next - curr)})</color>");
                    }
                    if (def.magAtkMax > 0 && def.magAtkInc > 0.01f)
                    {
                        // The separator is added only when the physical part has already been
                        // written.
                        if (parts.Length > 0) parts.Append(" • ");
                        float baseAtk = def.magAtkMaxMax > def.magAtkMax ? Mathf.Lerp(def.magAtkMax, def.magAtkMaxMax, mPct / 100f) : def.magAtkMax;
                        int curr = Mathf.RoundToInt(baseAtk + def.magAtkInc * currentOpt);
                        int next = Mathf.RoundToInt(baseAtk + def.magAtkInc * nextOpt);
                        parts.Append($"Công PT: {curr}→<color=#7cff98>{next} (+{Mathf.Max(1, next - curr)})</color>");
                    }
                    return parts.ToString();
                }
                else if (def.slot == "ring" || def.slot == "earring" || def.slot == "necklace")
                {
                    // Accessories show a per-level absorb rate instead of computed totals; an
                    // absorbInc of 0.01 or less falls back to 0.8.
                    float absorbPerOpt = def.absorbInc > 0.01f ? def.absorbInc : 0.8f;
                    return $"Hấp thụ VL/PT: <color=#7cff98>+{absorbPerOpt:0.0}% mỗi cấp (+{nextOpt})</color>";
                }
                else
                {
                    // Every other slot uses defense values, with physical and magical again read
                    // from whiteStats indices 0 and 1 and the same interpolation as weapons.
                    if (def.phyDefInc > 0.01f)
                    {
                        int defPct = RensarenItemVarianceUtil.GetStatPct(ent.whiteStats, 0, whitePct, seed);
                        float baseDef = def.phyDefMax > def.phyDef ? Mathf.Lerp(def.phyDef, def.phyDefMax, defPct / 100f) : def.phyDef;
                        int curr = Mathf.RoundToInt(baseDef + def.phyDefInc * currentOpt);
                        int next = Mathf.RoundToInt(baseDef + def.phyDefInc * nextOpt);
                        parts.Append($"Thủ VL: {curr}→<color=#7cff98>{next} (+{Mathf.Max(1, next - curr)})</color>");
                    }
                    if (def.magDefInc > 0.01f)
                    {
                        if (parts.Length > 0) parts.Append(" • ");
                        int defPct = RensarenItemVarianceUtil.GetStatPct(ent.whiteStats, 1, whitePct, seed);
                        float baseDef = def.magDefMax > def.magDef ? Mathf.Lerp(def.magDef, def.magDefMax, defPct / 100f) : def.magDef;
                        int curr = Mathf.RoundToInt(baseDef + def.magDefInc * currentOpt);
                        int next = Mathf.RoundToInt(baseDef + def.magDefInc * nextOpt);
                        parts.Append($"Thủ PT: {curr}→<color=#7cff98>{next} (+{Mathf.Max(1, next - curr)})</color>");
                    }
                    return parts.ToString();
                }
            }
        }

        /// <summary>
        /// Builds the case-insensitive code→entry map on the first call and caches it in the static
        /// field. Later calls return the cache, even when it ended up empty because the asset was
        /// missing or unparsable. Entries with a null or empty code are dropped, and a repeated
        /// code keeps the last entry.
        /// </summary>
        private static Dictionary<string, RensarenPk2AlchemyMaterialEntry> GetPk2AlchemyMaterials()
        {
            if (_pk2AlchemyMaterials != null) return _pk2AlchemyMaterials;
            _pk2AlchemyMaterials = new Dictionary<string, RensarenPk2AlchemyMaterialEntry>(StringComparer.OrdinalIgnoreCase);
            TextAsset ta = Resources.Load<TextAsset>("RENSAREN/Data/alchemy_materials_pk2");
            if (ta != null && !string.IsNullOrEmpty(ta.text))
            {
                // JsonUtility cannot parse a top-level array, so the asset is read through a
                // wrapper type whose materials list holds the entries.
                var msj = JsonUtility.FromJson<RensarenPk2AlchemyMaterialsJson>(ta.text);
                if (msj?.materials != null)
                {
                    foreach (var m in msj.materials)
                    {
                        if (m != null && !string.IsNullOrEmpty(m.code))
                        {
                            _pk2AlchemyMaterials[m.code] = m;
                        }
                    }
                }
            }
            return _pk2AlchemyMaterials;
        }

        /// <summary>
        /// Calculates Void Rondo requirement for a given alchemy item/material ID using direct file parity.
        /// </summary>
        public static int GetRequiredVoidRondoForMaterial(RensarenGameItemDef def, int qty = 1)
        {
            // A null def, or a qty of zero or less, needs no Void Rondo.
            if (def == null || qty <= 0) return 0;
            // Each item counts as 1 unless the table has its code, and table values below 1 are
            // raised to 1. For example, an entry with voidRondo 3 and qty 4 returns 12.
            int vrPerItem = 1;
            if (!string.IsNullOrEmpty(def.code))
            {
                var dict = GetPk2AlchemyMaterials();
                if (dict.TryGetValue(def.code, out var entry) && entry != null)
                {
                    vrPerItem = Mathf.Max(1, entry.voidRondo);
                }
            }
            return vrPerItem * qty;
        }

        /// <summary>
        /// Returns the inventory index of a usable elixir for this slot kind and degree, or -1, and
        /// sets foundDef and elixirGrade. When nothing is held, foundDef is still filled from the
        /// database where possible so the caller can name the missing item. A degree of 0 or less
        /// is treated as 1, and degrees above 15 as 15.
        /// </summary>
        public static int FindElixirInInventory(RensarenSavedCharacter ch, RensarenWorldDatabase wdb, string slotKind, int equipDegree, out RensarenGameItemDef foundDef, out int elixirGrade)
        {
            foundDef = null;
            elixirGrade = 2;
            int deg = Mathf.Clamp(equipDegree > 0 ? equipDegree : 1, 1, 15);

            if (deg >= 12)
            {
                elixirGrade = 3;
                // Weapon maps to WE, shield to SH, and ring, earring or necklace to AC; any other
                // slot kind, including armor, maps to AR.
                string prefix = slotKind == "weapon" ? "WE" : (slotKind == "shield" ? "SH" : (slotKind == "ring" || slotKind == "earring" || slotKind == "necklace" ? "AC" : "AR"));
                string exactCode = $"ITEM_ETC_ARCHEMY_ENHANCER_{prefix}_{deg}_N";
                const string greatCode = "ITEM_ETC_ARCHEMY_ENHANCER_GREAT_01";

                // Pass 0 looks only for the exact degree elixir and pass 1 only for the generic
                // great elixir, so an exact one anywhere in the inventory is used first.
                for (int pass = 0; pass < 2; pass++)
                {
                    string reqCode = pass == 0 ? exactCode : greatCode;
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        if (ch.inventory[i].count <= 0) continue;
                        var d = wdb.GetItem(ch.inventory[i].itemId);
                        if (d != null && string.Equals(d.code, reqCode, StringComparison.OrdinalIgnoreCase))
                        {
                            foundDef = d;
                            return i;
                        }
                    }
                }
                // With nothing held, foundDef becomes the exact elixir's definition if the
                // database has it, otherwise the great one, and may end up null.
                foundDef = wdb.GetItemByCode(exactCode) ?? wdb.GetItemByCode(greatCode);
                return -1;
            }
            else
            {
                string prefix = slotKind == "weapon" ? "REINFORCE_RECIPE_WEAPON_" :
                                slotKind == "shield" ? "REINFORCE_RECIPE_SHIELD_" :
                                slotKind == "ring" || slotKind == "earring" || slotKind == "necklace" ? "REINFORCE_RECIPE_ACCESSARY_" : "REINFORCE_RECIPE_ARMOR_";

                // Degrees 8–11 first try a degree-specific recipe whose code ends in the two-digit
                // degree; for example, degree 9 matches the suffix _09. Such a recipe counts as
                // grade 2.
                if (deg >= 8 && deg <= 11)
                {
                    string suffix = $"_{deg:00}";
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        if (ch.inventory[i].count <= 0) continue;
                        var d = wdb.GetItem(ch.inventory[i].itemId);
                        if (d != null && !string.IsNullOrEmpty(d.code))
                        {
                            string codeStr = d.code.ToUpperInvariant();
                            // Codes containing UPPER_REINFORCE are excluded both here and in the
                            // grade search below.
                            if (!codeStr.Contains("UPPER_REINFORCE") && codeStr.Contains(prefix) && codeStr.EndsWith(suffix, StringComparison.Ordinal))
                            {
                                foundDef = d;
                                elixirGrade = 2;
                                return i;
                            }
                        }
                    }
                }

                // Any recipe ending in _B (grade 2) anywhere in the inventory is taken before any
                // ending in _A (grade 1).
                for (int pass = 0; pass < 2; pass++)
                {
                    string targetGradeSuffix = pass == 0 ? "_B" : "_A";
                    for (int i = 0; i < ch.inventory.Count; i++)
                    {
                        if (ch.inventory[i].count <= 0) continue;
                        var d = wdb.GetItem(ch.inventory[i].itemId);
                        if (d != null && !string.IsNullOrEmpty(d.code))
                        {
                            string codeStr = d.code.ToUpperInvariant();
                            if (!codeStr.Contains("UPPER_REINFORCE") && codeStr.Contains(prefix) && codeStr.EndsWith(targetGradeSuffix, StringComparison.Ordinal))
                            {
                                foundDef = d;
                                elixirGrade = (pass == 0) ? 2 : 1;
                                return i;
                            }
                        }
                    }
                }

                // The fallback name source is the degree-specific level code for degrees 8–11,
                // then the _B code. For a degree-9 weapon this is
                // ITEM_ETC_ARCHEMY_LEVEL_REINFORCE_RECIPE_WEAPON_09.
                var discoveredDef = (deg >= 8 && deg <= 11) ? wdb.GetItemByCode($"ITEM_ETC_ARCHEMY_LEVEL_{prefix}{deg:00}") : null;
                if (discoveredDef == null) discoveredDef = wdb.GetItemByCode("ITEM_ETC_ARCHEMY_" + prefix + "B");
                foundDef = discoveredDef;
                return -1;
            }
        }

        public bool TryAlchemyReinforce(int invIdx, bool useLuckyPowder, out bool succeeded, out string msg)
        {
            // Both shorter overloads forward with useRatio100 false; this one also discards the
            // destroyed flag.
            return TryAlchemyReinforce(invIdx, useLuckyPowder, false, out succeeded, out _, out msg);
        }
        public bool TryAlchemyReinforce(int invIdx, bool useLuckyPowder, out bool succeeded, out bool destroyed, out string msg)
        {
            return TryAlchemyReinforce(invIdx, useLuckyPowder, false, out succeeded, out destroyed, out msg);
        }

        /// <summary>
        /// Runs one reinforcement attempt. It returns false with a message and consumes nothing
        /// when validation fails. Once an elixir is found it always consumes it, rolls, applies the
        /// outcome, saves, and returns true; succeeded and destroyed then report the result. Steps
        /// run in order: validate, find the elixir, choose a catalyst, consume, roll, and apply the
        /// outcome.
        /// </summary>
        public bool TryAlchemyReinforce(int invIdx, bool useLuckyPowder, bool useRatio100, out bool succeeded, out bool destroyed, out string msg)
        {
            succeeded = false;
            destroyed = false;
            msg = "";

            var ch = Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            if (ch == null || invIdx < 0 || invIdx >= ch.inventory.Count)
            {
                msg = "Chưa chọn trang bị để cường hóa!";
                return false;
            }

            // inv is a reference to the list entry, so changes to optLevel and magicOpts persist.
            // The destroy paths look it up with IndexOf because earlier removals can shift invIdx.
            var inv = ch.inventory[invIdx];
            var def = wdb.GetItem(inv.itemId);
            bool isSpiritItem = def != null && def.slot == "avatar_spirit";

            // Consumables, alchemy materials, talismans, pets, and every avatar_ slot except
            // avatar_spirit are rejected.
            if (def == null || def.slot == "consumable" || def.slot == "alchemy" || def.slot == "talisman" || def.slot == "pet" || (def.slot.StartsWith("avatar_") && !isSpiritItem))
            {
                msg = "Vật phẩm này không thể cường hóa Giả kim!";
                return false;
            }

            int deg = Mathf.Clamp(def.degree > 0 ? def.degree : 1, 1, 15);
            // The cap matches BuildAlchemyStatPreviewLine: 10 for spirits, 15 from degree 12,
            // otherwise 12.
            int maxAllowed = isSpiritItem ? 10 : (deg >= 12 ? 15 : 12);

            if (inv.optLevel >= maxAllowed)
            {
                msg = $"Trang bị đã đạt cấp cường hóa tối đa (+{maxAllowed})!";
                return false;
            }

            // This is only an initial value; FindElixirInInventory overwrites it with the grade it
            // actually found.
            int reqElixirGrade = (deg >= 12) ? 3 : 2;
            int elixirInvIdx = -1;
            RensarenGameItemDef elixirDef = null;

            // Spirit items prefer the dedicated upgrade stone, which is passed to the rate lookup
            // as grade 0. Otherwise they fall back to the ring-kind elixir search at the item's
            // degree.
            if (isSpiritItem)
            {
                var nasEl = wdb.GetItemByCode("ITEM_ETC_NASRUN_ARCHEMY_UPGRADE_STONE");
                int nasRunIdx = nasEl != null ? ch.inventory.FindIndex(x => x.itemId == nasEl.id) : -1;
                if (nasRunIdx >= 0)
                {
                    elixirInvIdx = nasRunIdx;
                    elixirDef = nasEl;
                    reqElixirGrade = 0;
                }
                else
                {
                    elixirInvIdx = FindElixirInInventory(ch, wdb, "ring", deg, out elixirDef, out reqElixirGrade);
                    // When nothing is found, the message names the upgrade stone if the database
                    // knows it, otherwise the ring-kind elixir.
                    if (elixirInvIdx < 0) elixirDef = nasEl ?? elixirDef;
                }

                if (elixirInvIdx < 0)
                {
                    msg = $"Cần {(elixirDef?.name ?? "Đá quý của Garvivia")} trong Hành trang để nâng cấp Hồn Ma Quỷ!";
                    return false;
                }
            }
            else
            {
                elixirInvIdx = FindElixirInInventory(ch, wdb, def.slot, deg, out elixirDef, out reqElixirGrade);
                if (elixirInvIdx < 0)
                {
                    msg = $"Cần {(elixirDef?.name ?? $"Luyện Kim Dược Cấp {deg}")} đúng loại & cấp độ trong Hành trang!";
                    return false;
                }
            }

            int lpTier = 0;
            int lpItemId = -1;
            bool resolvedRatio100 = false;

            // The ratio-100 catalyst takes precedence over lucky powder and is passed as tier 4;
            // spirit items never use either.
            if (!isSpiritItem && useRatio100 && FindRatio100Catalyst(ch, out var rIdx, out var rDef) && rDef != null)
            {
                lpTier = 4;
                lpItemId = rDef.id;
                resolvedRatio100 = true;
            }
            else if (!isSpiritItem && useLuckyPowder && FindLuckyPowderForDegree(ch, deg, out _, out var lpTierOut, out var lpDefOut))
            {
                lpTier = lpTierOut;
                lpItemId = lpDefOut != null ? lpDefOut.id : -1;
            }

            // The elixir is spent before the roll. Removing its stack shifts later indices, so the
            // catalyst is located again by item id rather than by a stored index.
            ch.inventory[elixirInvIdx].count--;
            if (ch.inventory[elixirInvIdx].count <= 0) ch.inventory.RemoveAt(elixirInvIdx);

            // One unit of the first stack with the catalyst's id is spent. If that id is no longer
            // present, nothing is spent and the chosen tier still applies.
            if (!isSpiritItem && lpItemId > 0 && (resolvedRatio100 || useLuckyPowder))
            {
                int lpIdx = ch.inventory.FindIndex(x => x.itemId == lpItemId);
                if (lpIdx >= 0)
                {
                    ch.inventory[lpIdx].count--;
                    if (ch.inventory[lpIdx].count <= 0) ch.inventory.RemoveAt(lpIdx);
                }
            }

            // The rates come from the item's level before the attempt, the catalyst tier and the
            // elixir grade.
            GetAuthenticAlchemyRates(inv.optLevel, lpTier, out int sucPct, out int desPct, reqElixirGrade);
            int luckVal = 0;
            if (inv.magicOpts != null)
            {
                for (int i = 0; i < inv.magicOpts.Count; i++)
                {
                    if (inv.magicOpts[i].statKey == "luck") luckVal += inv.magicOpts[i].value;
                }
            }
            // Each point of luck from the item's magic options adds 1% relative to the chance, so
            // luck 5 gives ×1.05.
            float luckMulti = 1f + (luckVal * 0.01f);
            // sucPct and desPct are added before scaling. For example, 40 and 20 with luck 5 give
            // 0.6×1.05 = 0.63; a resolved ratio-100 catalyst forces 1.
            float successChance = resolvedRatio100 ? 1f : Mathf.Clamp(((float)sucPct + (float)desPct) * 0.01f * luckMulti, 0f, 1f);
            // Random.value never exceeds 1, so a chance of 1 always succeeds.
            succeeded = Random.value <= successChance;

            if (succeeded)
            {
                inv.optLevel++;
                RensarenAudioManager.Instance?.PlayAlchemySuccess();
                if (_playerGo != null)
                {
                    RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 10f, new Color(1f, 0.85f, 0.28f), 9f);
                }
                msg = $"CƯỜNG HÓA THÀNH CÔNG! {def.name} đã lên (+{inv.optLevel})!";
                // Only results of +7 or higher raise the broadcast banner.
                if (inv.optLevel >= 7)
                {
                    Hud?.ShowNoticeBanner($"[{ch.characterName}] đã cường hóa thành công cấp [+{inv.optLevel}] của [{def.name}].", "alchemy", true);
                }
            }
            else
            {
                int previous = inv.optLevel;
                var astralOpt = inv.magicOpts?.Find(o => o.statKey == "astral" && o.value > 0);
                var immortalOpt = inv.magicOpts?.Find(o => o.statKey == "immortal" && o.value > 0);
                var solidOpt = inv.magicOpts?.Find(o => o.statKey == "solid" && o.value > 0);

                // Degree 12+ non-spirit items follow their own rules. A charm is spent and drops
                // the item one level; without one, levels below +4 reset to 0 and +4 or more
                // destroys the item. The solid, immortal and astral options are not consulted
                // here.
                if (deg >= 12 && !isSpiritItem)
                {
                    if (FindD12ProtectionCharm(ch, deg, def.sealTier, out int charmIdx, out RensarenGameItemDef charmDefUsed))
                    {
                        ch.inventory[charmIdx].count--;
                        if (ch.inventory[charmIdx].count <= 0) ch.inventory.RemoveAt(charmIdx);
                        RensarenAudioManager.Instance?.PlayAlchemyFailure();
                        // With a charm, +6 falls to +5 and +0 stays at 0.
                        inv.optLevel = Mathf.Max(0, previous - 1);
                        msg = $"Cường hóa thất bại! [{charmDefUsed.name}] đã bảo vệ {def.name} không bị vỡ (giảm xuống +{inv.optLevel})!";
                    }
                    else if (previous < 4)
                    {
                        RensarenAudioManager.Instance?.PlayAlchemyFailure();
                        inv.optLevel = 0;
                        msg = $"Cường hóa Cấp {deg} thất bại! {def.name} từ (+{previous}) trở về (+0).";
                    }
                    else
                    {
                        RensarenAudioManager.Instance?.PlayAlchemyDestroy();
                        destroyed = true;
                        // Removal goes by reference because consuming the elixir or catalyst may
                        // have shifted the item's index.
                        int idx = ch.inventory.IndexOf(inv);
                        if (idx >= 0) ch.inventory.RemoveAt(idx);
                        msg = $"CƯỜNG HÓA THẤT BẠI! {def.name} (+{previous}) đã bị PHÁ HỦY do không có Đá Bảo Hộ Cấp {deg}!";
                    }
                }
                else if (previous < 4 || isSpiritItem)
                {
                    RensarenAudioManager.Instance?.PlayAlchemyFailure();
                    inv.optLevel = 0;
                    string absorbMsg = "";
                    if (solidOpt != null)
                    {
                        solidOpt.value--;
                        if (solidOpt.value <= 0) inv.magicOpts.Remove(solidOpt);
                        absorbMsg = " (Đá Kiên Cố bảo vệ nguyên vẹn Độ bền)";
                    }
                    else if (inv.whiteStats != null && inv.whiteStats.Length > 2 && inv.whiteStats[2] > 10)
                    {
                        // For example, 35 becomes 25; a value of 10 or less is left unchanged.
                        inv.whiteStats[2] = Mathf.Max(0, inv.whiteStats[2] - 10);
                        absorbMsg = " (Độ bền tối đa bị giảm nhẹ)";
                    }
                    msg = $"Cường hóa thất bại! {def.name} từ (+{previous}) trở về (+0){absorbMsg}.";
                }
                else if (immortalOpt != null && astralOpt != null)
                {
                    RensarenAudioManager.Instance?.PlayAlchemyFailure();
                    astralOpt.value--;
                    if (astralOpt.value <= 0) inv.magicOpts.Remove(astralOpt);
                    immortalOpt.value--;
                    if (immortalOpt.value <= 0) inv.magicOpts.Remove(immortalOpt);
                    inv.optLevel = 4;
                    msg = $"Cường hóa thất bại! Tinh Thạch & Đá Bất Diệt bảo toàn {def.name} ở mức (+4)!";
                }
                else if (immortalOpt != null)
                {
                    RensarenAudioManager.Instance?.PlayAlchemyFailure();
                    immortalOpt.value--;
                    if (immortalOpt.value <= 0) inv.magicOpts.Remove(immortalOpt);
                    inv.optLevel = 0;
                    msg = $"Cường hóa thất bại! Đá Bất Diệt (99%) cứu {def.name} không bị vỡ (trở về +0)!";
                }
                else
                {
                    // With no protecting option the item is removed and destroyed is reported to
                    // the caller.
                    RensarenAudioManager.Instance?.PlayAlchemyDestroy();
                    destroyed = true;
                    int idx = ch.inventory.IndexOf(inv);
                    if (idx >= 0) ch.inventory.RemoveAt(idx);
                    msg = $"CƯỜNG HÓA THẤT BẠI! {def.name} (+{previous}) đã bị PHÁ HỦY do không có Đá Bất Diệt!";
                }
            }

            // The profile is saved after every attempt that reached the roll, whatever the
            // outcome.
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Maps a magic stone to a stat key by exact subType or by a substring of its upper-cased
        /// code. It returns an empty string when nothing matches or stDef is null.
        /// </summary>
        private static string ResolveMagicStoneStatKey(RensarenGameItemDef stDef)
        {
            string subType = stDef?.subType ?? "";
            string lowerSub = subType.ToLowerInvariant();
            string code = stDef?.code ?? "";
            string upperCode = code.ToUpperInvariant();

            // The first matching rule wins and the substrings are not anchored. _EVADE_BLOCK_ and
            // _EVADE_CRITICAL_ are tested before the plain _CRITICAL_ check, so an evade-critical
            // code yields crit_res rather than crit.
            if (lowerSub == "stone_str" || upperCode.Contains("_STR_")) return "str";
            if (lowerSub == "stone_int" || upperCode.Contains("_INT_")) return "int";
            if (lowerSub == "stone_hp" || upperCode.Contains("_HP_")) return "hp";
            if (lowerSub == "stone_mp" || upperCode.Contains("_MP_")) return "mp";
            if (lowerSub == "stone_hr" || upperCode.Contains("_HR_")) return "hr";
            if (lowerSub == "stone_er" || upperCode.Contains("_ER_")) return "er";
            if (lowerSub == "stone_dur" || upperCode.Contains("_DUR_")) return "dur";
            if (lowerSub == "stone_block" || upperCode.Contains("_EVADE_BLOCK_") || upperCode.Contains("_IRONWALL_")) return "block";
            if (lowerSub == "stone_crit_res" || upperCode.Contains("_EVADE_CRITICAL_")) return "crit_res";
            if (lowerSub == "stone_crit" || upperCode.Contains("_CRITICAL_") || upperCode.Contains("_SHARP_")) return "crit";
            if (lowerSub == "stone_regen" || upperCode.Contains("_DEVIL_") || upperCode.Contains("_REGENHPMP")) return "regen";

            if (lowerSub == "stone_res_freeze" || upperCode.Contains("_FROSTBITE_")) return "res_freeze";
            if (lowerSub == "stone_res_shock" || upperCode.Contains("_ESHOCK_")) return "res_shock";
            if (lowerSub == "stone_res_burn" || upperCode.Contains("_BURN_")) return "res_burn";
            if (lowerSub == "stone_res_poison" || upperCode.Contains("_POISON_")) return "res_poison";
            if (lowerSub == "stone_res_zombie" || upperCode.Contains("_ZOMBIE_")) return "res_zombie";

            if (lowerSub == "stone_res_stun" || upperCode.Contains("_GUARD_") || upperCode.Contains("_STUN_")) return "res_stun";
            if (lowerSub == "stone_res_sleep" || upperCode.Contains("_STUPOR_") || upperCode.Contains("_SLEEP_")) return "res_sleep";
            if (lowerSub == "stone_res_fear" || upperCode.Contains("_STRONGMIND_") || upperCode.Contains("_FEAR_")) return "res_fear";
            if (lowerSub == "stone_res_disease" || upperCode.Contains("_HEAT_") || upperCode.Contains("_DISEASE_")) return "res_disease";
            if (lowerSub == "stone_res_curse" || upperCode.Contains("_ABYSS_") || upperCode.Contains("_CSMP_")) return "res_curse";

            if (lowerSub == "stone_luck" || upperCode.Contains("_LUCK_")) return "luck";
            if (lowerSub == "stone_solid" || upperCode.Contains("_SOLID_")) return "solid";
            if (lowerSub == "stone_immortal" || upperCode.Contains("_ATHANASIA_")) return "immortal";
            if (lowerSub == "stone_astral" || upperCode.Contains("_ASTRAL_")) return "astral";
            if (lowerSub == "stone_repair" || upperCode.Contains("_REPAIR_")) return "repair";
            if (lowerSub == "stone_ape" || upperCode.Contains("_APE_")) return "ape";

            return "";
        }

        /// <summary>
        /// Maps an attribute stone to a whiteStats index and a comma-separated list of allowed slot
        /// kinds. Index 2 is the same durability slot the failure path in TryAlchemyReinforce
        /// reduces by 10. Each code pattern ends in an underscore right after its token, so
        /// ATTRSTONE_PA_ does not also match the PASTR or PAR codes.
        /// </summary>
        private static bool ResolveAttributeStoneSpec(RensarenGameItemDef stDef, out int whiteIdx, out string allowedMask)
        {
            string subType = stDef?.subType ?? "";
            string lowerSub = subType.ToLowerInvariant();
            string code = stDef?.code ?? "";
            string upperCode = code.ToUpperInvariant();

            if (lowerSub == "attr_pa" || upperCode.Contains("ATTRSTONE_PA_")) { whiteIdx = 0; allowedMask = "weapon"; return true; }
            if (lowerSub == "attr_ma" || upperCode.Contains("ATTRSTONE_MA_")) { whiteIdx = 1; allowedMask = "weapon"; return true; }
            if (lowerSub == "attr_pastr" || upperCode.Contains("ATTRSTONE_PASTR_")) { whiteIdx = 5; allowedMask = "weapon"; return true; }
            if (lowerSub == "attr_maint" || upperCode.Contains("ATTRSTONE_MAINT_")) { whiteIdx = 6; allowedMask = "weapon"; return true; }
            if (lowerSub == "attr_hr" || upperCode.Contains("ATTRSTONE_HR_")) { whiteIdx = 3; allowedMask = "weapon"; return true; }
            if (lowerSub == "attr_crit" || upperCode.Contains("ATTRSTONE_CRITICAL_")) { whiteIdx = 4; allowedMask = "weapon"; return true; }

            if (lowerSub == "attr_pd" || upperCode.Contains("ATTRSTONE_PD_")) { whiteIdx = 0; allowedMask = "armor,shield"; return true; }
            if (lowerSub == "attr_md" || upperCode.Contains("ATTRSTONE_MD_")) { whiteIdx = 1; allowedMask = "armor,shield"; return true; }
            if (lowerSub == "attr_pdstr" || upperCode.Contains("ATTRSTONE_PDSTR_")) { whiteIdx = 5; allowedMask = "armor,shield"; return true; }
            if (lowerSub == "attr_mdint" || upperCode.Contains("ATTRSTONE_MDINT_")) { whiteIdx = 6; allowedMask = "armor,shield"; return true; }
            if (lowerSub == "attr_er" || upperCode.Contains("ATTRSTONE_ER_")) { whiteIdx = 3; allowedMask = "armor"; return true; }
            if (lowerSub == "attr_br" || upperCode.Contains("ATTRSTONE_BR_")) { whiteIdx = 4; allowedMask = "shield"; return true; }

            if (lowerSub == "attr_par" || upperCode.Contains("ATTRSTONE_PAR_")) { whiteIdx = 5; allowedMask = "accessory"; return true; }
            if (lowerSub == "attr_mar" || upperCode.Contains("ATTRSTONE_MAR_")) { whiteIdx = 6; allowedMask = "accessory"; return true; }
            if (lowerSub == "attr_dur" || upperCode.Contains("ATTRSTONE_DUR_")) { whiteIdx = 2; allowedMask = "weapon,armor,shield"; return true; }

            // With no match, the outputs are index 0 and an empty mask alongside false, so callers
            // must check the return value before using whiteIdx.
            whiteIdx = 0; allowedMask = "";
            return false;
        }
    }
}

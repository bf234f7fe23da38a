/*
 * Applies alchemy consumables to the loaded character's equipment and breaks alchemy by-products
 * down into element items. TryAlchemyEnchantStone sorts the second item into one of three kinds,
 * checks that degrees and slot groups match, spends one unit, and then changes the equipment
 * entry's optLevel, whiteStats or magicOpts, with a coin-flip outcome on several paths.
 * TryAlchemyDisjoint collects materials, spends the counted rondo items per unit, rolls element
 * yields, then removes emptied entries, consumes the rondo items and adds element items. Both
 * methods return false for validation failures before any item is spent, and save the profile
 * after every spend.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Both indices point into ch.inventory. A true result means the stone was spent, even when
        /// the attempt then fails; msg carries the outcome either way.
        /// </summary>
        public bool TryAlchemyEnchantStone(int equipInvIdx, int stoneInvIdx, out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = Stats?.CharData;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            // Missing character data and out-of-range indices share one prompt message.
            if (ch == null || equipInvIdx < 0 || equipInvIdx >= ch.inventory.Count || stoneInvIdx < 0 || stoneInvIdx >= ch.inventory.Count)
            {
                msg = "Hãy chọn Trang bị và Đá Phép / Đá Thuộc Tính / Luyện Kim Dược Cao Cấp để khảm!";
                return false;
            }

            RensarenInvItemEntry equipEntry = ch.inventory[equipInvIdx];
            RensarenInvItemEntry stoneEntry = ch.inventory[stoneInvIdx];
            RensarenGameItemDef equipDef = db.GetItem(equipEntry.itemId);
            RensarenGameItemDef stoneDef = db.GetItem(stoneEntry.itemId);
            if (equipDef == null || stoneDef == null)
            {
                msg = "Vật phẩm khảm không hợp lệ!";
                return false;
            }

            // One item can match more than one kind. The branch order below gives the elixir first
            // claim, then the attribute stone, and magic stone handling runs last.
            string subType = stoneDef.subType ?? "";
            string codeUpper = (stoneDef.code ?? "").ToUpperInvariant();
            bool isMagicStone = subType.StartsWith("stone_", StringComparison.OrdinalIgnoreCase) || codeUpper.Contains("MAGICSTONE_");
            bool isAttrStone = subType.StartsWith("attr_", StringComparison.OrdinalIgnoreCase) || codeUpper.Contains("ATTRSTONE_");
            bool isAdvElixir = subType.StartsWith("adv_elixir_", StringComparison.OrdinalIgnoreCase) || codeUpper.Contains("UPPER_REINFORCE_RECIPE_");

            if (!isMagicStone && !isAttrStone && !isAdvElixir)
            {
                msg = "Vật phẩm khảm phải là Đá Phép, Đá Thuộc Tính hoặc Luyện Kim Dược Cao Cấp!";
                return false;
            }

            // A degree of zero or less counts as 1, so two undegreed items still match each other.
            int equipDeg = Mathf.Max(1, equipDef.degree);
            int stoneDeg = Mathf.Max(1, stoneDef.degree);
            // The slot group string is compared against "weapon", "shield", "armor" and
            // "accessory" in the branches below.
            string target = RensarenWorldDatabase.GetMagicOptionSlotGroup(equipDef.slot);

            // Creating the list here lets the Exists, Find and Add calls below skip null checks.
            if (equipEntry.magicOpts == null)
            {
                equipEntry.magicOpts = new List<RensarenItemMagicOpt>();
            }

            if (isAdvElixir)
            {
                if (stoneDeg != equipDeg)
                {
                    msg = $"Luyện Kim Dược Cao Cấp Bậc {stoneDeg} chỉ dùng cho trang bị Bậc {stoneDeg}!";
                    return false;
                }

                // For elixirs, the slot fit comes only from a marker inside the item code. For
                // example, a code containing "_SH_" works only when the equipment's group is
                // "shield".
                bool targetMatch = (codeUpper.Contains("_WE_") && target == "weapon") ||
                                   (codeUpper.Contains("_SH_") && target == "shield") ||
                                   (codeUpper.Contains("_AR_") && target == "armor") ||
                                   (codeUpper.Contains("_AC_") && target == "accessory");
                if (!targetMatch)
                {
                    msg = $"{stoneDef.name} không khớp loại trang bị ({equipDef.name})!";
                    return false;
                }

                // An "adv_opt" line acts as a once-per-item marker, so a second elixir is refused
                // before anything is spent.
                bool hasAdv = equipEntry.magicOpts.Exists(o => o.statKey == "adv_opt");
                if (hasAdv)
                {
                    msg = $"{equipDef.name} đã sử dụng Luyện Kim Dược Cao Cấp trước đó (chỉ dùng 1 lần/món)!";
                    return false;
                }

                // The "b" variant gives +2; every other elixir gives +1.
                int inc = 1;
                if (subType == "adv_elixir_b" || codeUpper.Contains("_B_")) inc = 2;

                // Removing the stone by index is safe here because equipEntry was taken as a
                // reference beforehand. Indices held by the caller may shift after this.
                stoneEntry.count--;
                if (stoneEntry.count <= 0) ch.inventory.RemoveAt(stoneInvIdx);

                // optLevel is capped at 15. For example, 14 with inc 2 becomes 15, while the
                // marker and message still show 2.
                equipEntry.optLevel = Mathf.Min(15, equipEntry.optLevel + inc);
                // The marker line stores the increment, which is also what the hasAdv check above
                // looks for.
                equipEntry.magicOpts.Add(new RensarenItemMagicOpt
                {
                    statKey = "adv_opt",
                    nameVi = "LKD Cao cấp",
                    fmtVi = "+{0}",
                    value = inc
                });

                RensarenAudioManager.Instance?.PlayAlchemySuccess();
                // The burst spawns 10 units above the player and only when a player object exists.
                // It is cosmetic and does not affect the result.
                if (_playerGo != null) RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 10f, new Color(1f, 0.88f, 0.35f), 9f);
                msg = $"THÀNH CÔNG! {equipDef.name} được tăng +{inc} lên (+{equipEntry.optLevel}) bằng {stoneDef.name}!";
                RensarenSaveProfileStore.Save();
                return true;
            }

            if (isAttrStone)
            {
                if (stoneDeg != equipDeg)
                {
                    msg = $"Đá Thuộc Tính Bậc {stoneDeg} chỉ dùng cho trang bị Bậc {stoneDeg} (không khớp {equipDef.name} Bậc {equipDeg})!";
                    return false;
                }

                // ResolveAttributeStoneSpec supplies the whiteStats index to overwrite and a
                // trigger text. The stone fits only when that text contains the equipment's slot
                // group name, ignoring case. An empty group always rejects.
                int whiteIdx;
                string statTrigger;
                if (!ResolveAttributeStoneSpec(stoneDef, out whiteIdx, out statTrigger) || string.IsNullOrEmpty(target) || statTrigger.IndexOf(target, StringComparison.OrdinalIgnoreCase) < 0)
                {
                    msg = $"{stoneDef.name} không khớp loại trang bị này ({equipDef.name})!";
                    return false;
                }

                // Missing or short arrays are re-rolled to a full set, so the writes to whiteIdx
                // and to the fixed index 2 below have an array to hit.
                if (equipEntry.whiteStats == null || equipEntry.whiteStats.Length < 7)
                {
                    equipEntry.whiteStats = RensarenItemVarianceUtil.RollNewWhiteStats(equipDef.sealTier > 0);
                }

                // The stone is spent before the roll, so it is lost on failure as well.
                stoneEntry.count--;
                if (stoneEntry.count <= 0) ch.inventory.RemoveAt(stoneInvIdx);

                // Random.value can return both 0 and 1, so this check passes for just over half of
                // the range.
                bool success = UnityEngine.Random.value <= 0.5f;
                if (success)
                {
                    // The int overload of Range excludes its upper bound, so the new value is 40
                    // to 100. It replaces the old value even if the old one was higher.
                    int roll = UnityEngine.Random.Range(40, 101);
                    equipEntry.whiteStats[whiteIdx] = roll;

                    RensarenAudioManager.Instance?.PlayAlchemySuccess();
                    if (_playerGo != null) RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 10f, new Color(0.95f, 0.85f, 0.42f), 8f);
                    msg = $"Đồng hóa thành công! {equipDef.name} cập nhật chỉ số trắng [{stoneDef.name}] thành (+{roll}%)!";
                }
                else
                {
                    RensarenAudioManager.Instance?.PlayAlchemyFailure();
                    // A "solid" line absorbs one failure: its value drops by one and the line is
                    // removed at zero. Without it, index 2 takes the loss instead.
                    var solids = equipEntry.magicOpts?.Find(o => o.statKey == "solid" && o.value > 0);
                    string extra = "";
                    if (solids != null)
                    {
                        solids.value--;
                        if (solids.value <= 0) equipEntry.magicOpts.Remove(solids);
                        extra = " (Đá Kiên Cố đã ngăn ngừa Đồng hóa thuộc tính!)";
                    }
                    else
                    {
                        // The drop is 5 to 15 and floors at 0. For example, 10 minus 12 leaves 0.
                        int wDrop = UnityEngine.Random.Range(5, 16);
                        equipEntry.whiteStats[2] = Mathf.Max(0, equipEntry.whiteStats[2] - wDrop);
                        extra = $" (Đồng hóa thuộc tính: Độ bền giảm -{wDrop}%!)";
                    }
                    msg = $"Đồng hóa thất bại! {stoneDef.name} tan vỡ" + extra;
                }
                RensarenSaveProfileStore.Save();
                return true;
            }

            // Magic stone path. Every item reaching this point matched only the magic stone test.
            if (stoneDeg != equipDeg)
            {
                msg = $"Đá Phép Bậc {stoneDeg} chỉ dùng cho trang bị Bậc {stoneDeg} (không khớp {equipDef.name} Bậc {equipDeg})!";
                return false;
            }

            // The stat key comes from the stone definition, and an empty key means there is no
            // handling for it.
            string targetStatKey = ResolveMagicStoneStatKey(stoneDef);
            if (string.IsNullOrEmpty(targetStatKey))
            {
                msg = $"Loại Đá Phép {stoneDef.name} chưa được hỗ trợ trên trang bị này!";
                return false;
            }
            // "repair" stones need equipment with a positive sealTier.
            if (targetStatKey == "repair" && equipDef.sealTier <= 0)
            {
                msg = "Đá Phục Hồi (Repair) chỉ có thể khảm lên trang bị Ấn / Danh dự!";
                return false;
            }

            // The first pass looks for an option with the same key and exactly the stone's degree.
            RensarenMagicOptionDef opt = null;
            for (int i = 0; i < db.MagicOptions.Count; i++)
            {
                var cand = db.MagicOptions[i];
                if (cand.statKey == targetStatKey && cand.degree == stoneDeg) { opt = cand; break; }
            }
            if (opt == null)
            {
                // The fallback keeps the latest candidate with the key and stops at the first one
                // whose degree is at least the stone's. With degrees listed 2, 4, 6 and a degree-5
                // stone, it picks 6; with only 2 and 4 listed, it keeps 4.
                for (int i = 0; i < db.MagicOptions.Count; i++)
                {
                    var cand = db.MagicOptions[i];
                    if (cand.statKey == targetStatKey)
                    {
                        opt = cand;
                        if (cand.degree >= stoneDeg) break;
                    }
                }
            }

            // The slot restriction applies only when an option was found, it lists slots, and the
            // equipment has a group. Otherwise any equipment passes.
            if (opt != null && opt.allowedSlots != null && opt.allowedSlots.Length > 0 && !string.IsNullOrEmpty(target))
            {
                bool match = false;
                for (int i = 0; i < opt.allowedSlots.Length; i++)
                {
                    if (string.Equals(opt.allowedSlots[i], target, StringComparison.OrdinalIgnoreCase)) { match = true; break; }
                }
                if (!match)
                {
                    msg = $"{stoneDef.name} không thể khảm lên loại trang bị này ({equipDef.name})!";
                    return false;
                }
            }

            // When maxMagicOpt is zero or less, the limit defaults to 9 lines. Restoning a key the
            // item already has updates that line in place, so it is never blocked by the limit.
            int limit = equipDef.maxMagicOpt > 0 ? equipDef.maxMagicOpt : 9;
            var ex = equipEntry.magicOpts.Find(o => o.statKey == targetStatKey);
            if (ex == null && equipEntry.magicOpts.Count >= limit)
            {
                msg = $"{equipDef.name} đã đạt tối đa {limit} dòng thuộc tính xanh!";
                return false;
            }

            // Without an option definition, values range from 1 to 6. maxV never falls below minV,
            // so the Range call below stays valid.
            int minV = opt != null ? opt.minVal : 1;
            int maxV = opt != null ? Mathf.Max(minV, opt.maxVal) : 6;
            // For these keys, value counts how many stones were applied, capped at maxV. Each one
            // adds 1 rather than rolling.
            bool isCumulative = targetStatKey == "solid" || targetStatKey == "immortal" || targetStatKey == "astral" || targetStatKey == "ape";

            // A full stack is refused here, before the stone is spent.
            if (isCumulative && ex != null && ex.value >= maxV)
            {
                msg = $"{equipDef.name} đã đạt giới hạn tối đa ({maxV} lần) cho thuộc tính {opt?.nameVi ?? stoneDef.name}!";
                return false;
            }

            // From here on the stone is gone whatever the outcome.
            stoneEntry.count--;
            if (stoneEntry.count <= 0) ch.inventory.RemoveAt(stoneInvIdx);

            // Luck, the cumulative keys and repair skip the 50% roll and always succeed.
            bool isLuck = targetStatKey == "luck";
            if (!isLuck && !isCumulative && targetStatKey != "repair")
            {
                bool success = UnityEngine.Random.value <= 0.5f;
                if (!success)
                {
                    RensarenAudioManager.Instance?.PlayAlchemyFailure();
                    // On failure, an "ape" line is used first, then a "solid" line, and each loses
                    // one charge. If neither exists, index 2 of whiteStats drops when the array is
                    // long enough. No magic option line is added on this path.
                    var solid = equipEntry.magicOpts?.Find(o => o.statKey == "solid" && o.value > 0);
                    var ape = equipEntry.magicOpts?.Find(o => o.statKey == "ape" && o.value > 0);
                    string earned = "";
                    if (ape != null)
                    {
                        ape.value--;
                        if (ape.value <= 0) equipEntry.magicOpts.Remove(ape);
                        earned = " (Đá Chống Đồng Hóa bảo toàn thuộc tính!)";
                    }
                    else if (solid != null)
                    {
                        solid.value--;
                        if (solid.value <= 0) equipEntry.magicOpts.Remove(solid);
                        earned = " (Đá Kiên Cố đã ngăn ngừa Đồng hóa thuộc tính!)";
                    }
                    else if (equipEntry.whiteStats != null && equipEntry.whiteStats.Length > 2)
                    {
                        int wDrop = UnityEngine.Random.Range(5, 16);
                        equipEntry.whiteStats[2] = Mathf.Max(0, equipEntry.whiteStats[2] - wDrop);
                        earned = $" (Đồng hóa thuộc tính: Độ bền giảm -{wDrop}%!)";
                    }

                    // Failure still returns true because the stone was spent and the profile
                    // changed.
                    msg = $"Khảm thất bại! {stoneDef.name} tan vỡ" + earned;
                    RensarenSaveProfileStore.Save();
                    return true;
                }
            }

            // Non-cumulative values are uniform from minV to maxV inclusive. For example, 3 to 8
            // uses Range(3, 9).
            int val = isCumulative ? 1 : UnityEngine.Random.Range(minV, maxV + 1);
            string name = opt != null ? opt.nameVi : stoneDef.name;
            string fmt = opt != null ? opt.fmtVi : "+{0} Tăng";

            // For an existing line, a cumulative key adds 1 up to maxV, while other keys are
            // replaced by the new roll, which can be lower. val is then reloaded so the message
            // shows the stored value.
            if (ex != null)
            {
                if (isCumulative) ex.value = Mathf.Min(maxV, ex.value + 1);
                else ex.value = val;
                val = ex.value;
            }
            else
            {
                // The line copies the option's display name and format, or falls back to the stone
                // name and a default format.
                equipEntry.magicOpts.Add(new RensarenItemMagicOpt { statKey = targetStatKey, nameVi = name, fmtVi = fmt, value = val });
            }

            RensarenAudioManager.Instance?.PlayAlchemySuccess();
            if (_playerGo != null) RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 10f, new Color(0.45f, 0.85f, 1f), 8f);
            // fmt is expected to hold a {0} placeholder for the value.
            msg = $"Khảm thành công! {equipDef.name} nhận thuộc tính xanh: {name} ({string.Format(fmt, val)})!";
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Sums counts over every stack whose itemId matches the definition found by code. It
        /// returns 0 for a null character, an empty code or an unknown code.
        /// </summary>
        private static int CountInventoryByCode(RensarenSavedCharacter ch, string code)
        {
            if (ch == null || string.IsNullOrEmpty(code)) return 0;
            var def = RensarenWorldDatabase.Instance.GetItemByCode(code);
            if (def == null) return 0;
            int sum = 0;
            for (int i = 0; i < ch.inventory.Count; i++)
            {
                if (ch.inventory[i].itemId == def.id) sum += ch.inventory[i].count;
            }
            return sum;
        }

        /// <summary>
        /// The total is checked first, so there is never a partial spend. A quantity of zero or
        /// less succeeds without touching the inventory.
        /// </summary>
        internal static bool ConsumeInventoryByCode(RensarenSavedCharacter ch, string code, int qty)
        {
            if (qty <= 0) return true;
            var def = RensarenWorldDatabase.Instance.GetItemByCode(code);
            if (def == null || CountInventoryByCode(ch, code) < qty) return false;
            // Walking backward keeps RemoveAt from skipping entries. For example, with stacks of 3
            // then 5 and qty 6, the later stack of 5 is emptied and removed, then 1 comes from the
            // first stack, leaving 2.
            for (int i = ch.inventory.Count - 1; i >= 0 && qty > 0; i--)
            {
                if (ch.inventory[i].itemId != def.id) continue;
                int use = Mathf.Min(qty, ch.inventory[i].count);
                ch.inventory[i].count -= use;
                qty -= use;
                if (ch.inventory[i].count <= 0) ch.inventory.RemoveAt(i);
            }
            return true;
        }

        /// <summary>
        /// A material qualifies through either its code prefix or its subType prefix. A null
        /// definition or empty code never qualifies.
        /// </summary>
        public static bool IsDisjointableMaterial(RensarenGameItemDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.code)) return false;
            if (def.code.StartsWith("ITEM_ETC_ARCHEMY_MATERIAL_", StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(def.subType) && def.subType.StartsWith("alchemy_material_", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Tablets are recognised only by one of three code prefixes.
        /// </summary>
        public static bool IsManufactureTablet(RensarenGameItemDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.code)) return false;
            return def.code.StartsWith("ITEM_ETC_ARCHEMY_MAGICTABLET_", StringComparison.OrdinalIgnoreCase) ||
                   def.code.StartsWith("ITEM_ETC_ARCHEMY_ATTRTABLET_", StringComparison.OrdinalIgnoreCase) ||
                   def.code.StartsWith("ITEM_ETC_ARCHEMY_POTIONTABLET_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The requirement is twice the degree (clamped to 1 to 11) plus the option level (at least
        /// 0), clamped to 1 to 30. For example, degree 5 at +3 needs 13, and degree 11 at +12 would
        /// be 34 but is capped at 30.
        /// </summary>
        public static int GetRequiredDestroyerRondoCount(RensarenGameItemDef eqDef, RensarenInvItemEntry eqEnt)
        {
            if (eqDef == null) return 1;
            int eqD = Mathf.Clamp(eqDef.degree > 0 ? eqDef.degree : 1, 1, 11);
            int opt = eqEnt != null ? Mathf.Max(0, eqEnt.optLevel) : 0;
            return Mathf.Clamp((eqD * 2) + opt, 1, 30);
        }

        /// <summary>
        /// With allSlots, every qualifying inventory entry is processed and matInvIdx is ignored.
        /// Otherwise only the entry at matInvIdx is processed.
        /// </summary>
        public bool TryAlchemyDisjoint(int matInvIdx, bool allSlots, out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = Stats?.CharData;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            if (ch == null)
            {
                msg = "Chưa tải nhân vật!";
                return false;
            }

            // This count is the rondo budget for the whole run. It is drawn down in memory and
            // consumed from the inventory only after the loop.
            int rondoCount = CountInventoryByCode(ch, "ITEM_ETC_ARCHEMY_RONDO_01");
            if (rondoCount <= 0)
            {
                msg = "Cần có Đơn Dược Phân Ly (Void Rondo) trong Hành trang để phân tách! (Mua tại Tiệm Tạp Hóa → Tab Giả kim)";
                return false;
            }

            List<RensarenInvItemEntry> targets = new List<RensarenInvItemEntry>();
            if (allSlots)
            {
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    RensarenInvItemEntry ent = ch.inventory[i];
                    RensarenGameItemDef def = db.GetItem(ent.itemId);
                    if (IsDisjointableMaterial(def)) targets.Add(ent);
                }
                if (targets.Count == 0)
                {
                    msg = "Không có phụ phẩm Giả Kim nào trong Hành trang để phân tách!";
                    return false;
                }
            }
            else
            {
                if (matInvIdx < 0 || matInvIdx >= ch.inventory.Count)
                {
                    msg = "Hãy đặt phụ phẩm Giả Kim (rơi từ quái vật) vào ô Phân tách!";
                    return false;
                }

                RensarenInvItemEntry mat = ch.inventory[matInvIdx];
                RensarenGameItemDef matDef = db.GetItem(mat.itemId);
                if (!IsDisjointableMaterial(matDef))
                {
                    msg = "Chỉ có thể dùng Đơn Dược Phân Ly cho phụ phẩm / nguyên liệu Giả Kim!";
                    return false;
                }
                targets.Add(mat);
            }

            // Rejects when fewer than three slots are free. For example, with a limit of 50, 48
            // entries are refused and 47 are allowed.
            if (ch.inventory.Count >= GetEffectiveMaxInventorySlots(ch) - 2)
            {
                msg = "Hành trang không đủ chỗ trống để nhận 4 Nguyên Tố (cần ít nhất 3 ô trống)!";
                return false;
            }

            int disassembled = 0;
            int consumed = 0;
            int aggregatedEarth = 0;
            int aggregatedWater = 0;
            int aggregatedFire = 0;
            int aggregatedWind = 0;
            // This ends up as the tier of the last processed target, and only that tier appears in
            // the message.
            int bTierVal = 1;
            // Element codes are tallied across all targets so that each code is added once at the
            // end.
            Dictionary<string, int> gained = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            Dictionary<string, RensarenPk2AlchemyMaterialEntry> gameMats = GetPk2AlchemyMaterials();

            for (int tIdx = 0; tIdx < targets.Count && rondoCount > 0; tIdx++)
            {
                var ent = targets[tIdx];
                RensarenGameItemDef def = db.GetItem(ent.itemId);
                if (def == null) continue;

                int tier = Mathf.Clamp(def.degree > 0 ? def.degree : 1, 1, 12);
                bTierVal = tier;

                // Materials missing from the table use these defaults: 1 rondo per unit, one base
                // roll per element, and a 60% rate.
                int vr = 1, e = 1, w = 1, f = 1, wn = 1;
                int ratePct = 60;
                if (!string.IsNullOrEmpty(def.code) && gameMats.TryGetValue(def.code, out var cMat) && cMat != null)
                {
                    vr = Mathf.Max(1, cMat.voidRondo);
                    e = Mathf.Max(0, cMat.earth);
                    w = Mathf.Max(0, cMat.water);
                    f = Mathf.Max(0, cMat.fire);
                    wn = Mathf.Max(0, cMat.wind);
                    // The rate is clamped to 20–200%, and element bases may be 0, which means no
                    // rolls for that element.
                    ratePct = Mathf.Clamp(cMat.ratePct, 20, 200);
                }

                // Integer division limits how many units can be paid for. For example, 7 rondo at
                // 3 per unit allows 2 units costing 6, and 1 carries over to later targets.
                int maxAllowed = rondoCount / vr;
                int amt = Mathf.Min(ent.count, maxAllowed);
                if (amt <= 0) continue;

                int cost = amt * vr;
                rondoCount -= cost;
                consumed += cost;
                // Counts drop now, but emptied entries are removed only after the loop. targets
                // holds references, so removing entries mid-loop is not needed.
                ent.count -= amt;

                int earthGot = 0, waterGot = 0, fireGot = 0, windGot = 0;
                float scale = ratePct * 0.01f;

                // Each roll yields the floor of base × rate, plus one more with probability equal
                // to the fraction. For example, base 1 at 60% gives 0 or 1, and base 3 at 150%
                // gives 4 or 5.
                int Rolls(int baseAmt)
                {
                    if (baseAmt <= 0) return 0;
                    float exp = baseAmt * scale;
                    int dbg = Mathf.FloorToInt(exp);
                    if (UnityEngine.Random.value <= exp - dbg) dbg += 1;
                    return dbg;
                }

                for (int i = 0; i < amt; i++)
                {
                    int r1 = Rolls(e);
                    int r2 = Rolls(w);
                    int r3 = Rolls(f);
                    int r4 = Rolls(wn);

                    // A unit that rolls nothing gets exactly one element, chosen evenly among the
                    // four.
                    if (r1 + r2 + r3 + r4 == 0)
                    {
                        int lucky = UnityEngine.Random.Range(0, 4);
                        if (lucky == 0) r1 = 1;
                        else if (lucky == 1) r2 = 1;
                        else if (lucky == 2) r3 = 1;
                        else r4 = 1;
                    }

                    earthGot += r1;
                    waterGot += r2;
                    fireGot += r3;
                    windGot += r4;
                }

                aggregatedEarth += earthGot;
                aggregatedWater += waterGot;
                aggregatedFire += fireGot;
                aggregatedWind += windGot;

                if (earthGot > 0)
                {
                    // The tier is written with two digits, so tier 3 builds a code ending in
                    // "_03".
                    string earthCode = $"ITEM_ETC_ARCHEMY_ELEMENT_EARTH_{tier:00}";
                    gained[earthCode] = (gained.TryGetValue(earthCode, out int ev) ? ev : 0) + earthGot;
                }
                if (waterGot > 0)
                {
                    string waterCode = $"ITEM_ETC_ARCHEMY_ELEMENT_WATER_{tier:00}";
                    gained[waterCode] = (gained.TryGetValue(waterCode, out int wv) ? wv : 0) + waterGot;
                }
                if (fireGot > 0)
                {
                    string fireCode = $"ITEM_ETC_ARCHEMY_ELEMENT_FIRE_{tier:00}";
                    gained[fireCode] = (gained.TryGetValue(fireCode, out int fv) ? fv : 0) + fireGot;
                }
                if (windGot > 0)
                {
                    string windCode = $"ITEM_ETC_ARCHEMY_ELEMENT_WIND_{tier:00}";
                    gained[windCode] = (gained.TryGetValue(windCode, out int wdv) ? wdv : 0) + windGot;
                }
                disassembled += amt;
            }

            // Nothing was paid for, so no counts were changed and the method can still fail
            // cleanly.
            if (disassembled <= 0)
            {
                msg = "Không đủ Đơn Dược Phân Ly (Void Rondo) theo chuẩn phụ phẩm này!";
                return false;
            }

            // This clears the stacks emptied above, along with any null entries.
            ch.inventory.RemoveAll(x => x == null || x.count <= 0);

            // This runs after the removal so that the index-based removal inside
            // ConsumeInventoryByCode sees the compacted list.
            ConsumeInventoryByCode(ch, "ITEM_ETC_ARCHEMY_RONDO_01", consumed);

            foreach (var kv in gained)
            {
                // Element codes missing from the database are skipped without notice.
                var elemDef = db.GetItemByCode(kv.Key);
                if (elemDef != null && kv.Value > 0)
                {
                    AddInventoryItem(elemDef.id, kv.Value);
                }
            }

            RensarenAudioManager.Instance?.PlayAlchemySuccess();
            if (_playerGo != null)
                RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 9f, new Color(0.42f, 0.96f, 0.72f), 7f);

            // The element totals cover all targets, but the tier shown is only the last one's.
            msg = $"Phân tách {disassembled} phụ phẩm thành công (-{consumed} Đơn Dược Phân Ly)! Thu được Nguyên Tố B{bTierVal}: Đất x{aggregatedEarth}, Nước x{aggregatedWater}, Lửa x{aggregatedFire}, Gió x{aggregatedWind}!";
            RensarenSaveProfileStore.Save();
            return true;
        }
    }
}

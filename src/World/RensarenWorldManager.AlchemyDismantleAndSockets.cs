/*
 * Runs the alchemy workflows on the current character's inventory: breaking equipment down into
 * element materials, turning a tablet plus elements into a result item, and opening, filling and
 * clearing socket slots on equipment. Each Try method reads the character from Stats.CharData and
 * item definitions from RensarenWorldDatabase.Instance, then checks the selected inventory index
 * and all requirements. Every failed check returns false with a message before any item is
 * consumed or granted. On success it consumes inputs, grants results through AddInventoryItem,
 * plays sound and a burst effect near the player, and persists through
 * RensarenSaveProfileStore.Save. The static helpers classify items and supply the socket rates and
 * stone specs that the socket methods rely on.
 */
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;
using System.Collections.Generic;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Returns true only after the equipment and the required Rondo have been consumed and
        /// materials granted. Degree 12 and above uses Rondo 04 and returns enhancers plus fixed
        /// element amounts; lower degrees use Rondo 02 and return random element amounts plus a
        /// chance at one stone or tablet.
        /// </summary>
        public bool TryAlchemyDismantle(int equipInvIdx, out string msg)
        {
            msg = "";
            RensarenSavedCharacter? c = Stats?.CharData;
            RensarenWorldDatabase? wdb = RensarenWorldDatabase.Instance;
            // Rejects a missing character or an index outside the inventory before anything is
            // read from the list.
            if (c == null || equipInvIdx < 0 || equipInvIdx >= c.inventory.Count)
            {
                msg = "Hãy chọn một trang bị trong Hành trang để phân giải!";
                return false;
            }

            RensarenInvItemEntry eqEntry = c.inventory[equipInvIdx];
            RensarenGameItemDef? eqDef = wdb.GetItem(eqEntry.itemId);
            // Blocks consumables, alchemy items, talismans, pets and any "avatar_" slot; every
            // other slot is accepted as dismantlable equipment.
            if (eqDef == null ||
                eqDef.slot == "consumable" ||
                eqDef.slot == "alchemy" ||
                eqDef.slot == "talisman" ||
                eqDef.slot == "pet" ||
                eqDef.slot.StartsWith("avatar_"))
            {
                msg = "Chỉ có thể phân giải trang bị (Vũ khí, Giáp trụ, Khiên, Trang sức)!";
                return false;
            }

            // A degree of 0 or less is treated as 1 and anything above 15 is capped, so degree 20
            // becomes 15; dg also selects the two-digit suffix of the element item codes.
            int dg = Mathf.Clamp(eqDef.degree > 0 ? eqDef.degree : 1, 1, 15);
            // Local helper that captures dg, so elements are always granted at the dismantled
            // item's degree; zero amounts and codes missing from the database are skipped.
            void GrantElem(string elemKey, int amt)
            {
                RensarenGameItemDef? eDef = wdb.GetItemByCode($"ITEM_ETC_ARCHEMY_ELEMENT_{elemKey}_{dg:00}");
                if (eDef != null && amt > 0)
                    AddInventoryItem(eDef.id, amt);
            }

            // Cấp 12–15 gốc: cần Rondo 04; trả về LKD Enhancer (cùng loại + cấp).
            if (dg >= 12)
            {
                // Example: dg 13 with optLevel 2 needs (13-10)*2+2 = 8 Rondo 04, kept within
                // 2..20.
                int reqR4 = Mathf.Clamp((dg - 10) * 2 + eqEntry.optLevel, 2, 20);
                int hasR4 = CountInventoryByCode(c, "ITEM_ETC_ARCHEMY_RONDO_04");
                if (hasR4 < reqR4)
                {
                    msg = $"Trang bị Cấp {dg} cần {reqR4}x Đơn Dược Cao Cấp Rondo (hiện có: {hasR4}) để tháo rời!";
                    return false;
                }
                // Fails when three or fewer slots are free, so at least four must be free before
                // any items are granted.
                if (c.inventory.Count >= GetEffectiveMaxInventorySlots(c) - 3)
                {
                    msg = "Hành trang cần ít nhất 4 ô trống để nhận LKD Enhancer và Nguyên Tố thu hồi!";
                    return false;
                }
                // Example: dg 13, sealTier 0, optLevel 2 gives (13-11)+max(1,0)+0 = 3 enhancers;
                // the total is kept within 1..6.
                int enhCount = Mathf.Clamp((dg - 11) + Mathf.Max(1, eqDef.sealTier) + (eqEntry.optLevel >= 5 ? 1 : 0), 1, 6);
                // Weapon maps to WE, shield to SH, ring, earring and necklace to AC, and every
                // other slot to AR.
                string enhFam = eqDef.slot == "weapon" ? "WE" :
                    eqDef.slot == "shield" ? "SH" :
                    (eqDef.slot == "ring" || eqDef.slot == "earring" || eqDef.slot == "necklace") ? "AC" : "AR";
                string enhCode = $"ITEM_ETC_ARCHEMY_ENHANCER_{enhFam}_{Mathf.Clamp(dg, 12, 15)}_N";
                // The equipment is removed by index before the Rondo is consumed, so equipInvIdx
                // still points at the equipment if consuming drops emptied stacks and shifts later
                // entries.
                c.inventory.RemoveAt(equipInvIdx);
                ConsumeInventoryByCode(c, "ITEM_ETC_ARCHEMY_RONDO_04", reqR4);
                // If the family-specific enhancer code is not in the database, the generic
                // enhancer code is used instead; if neither exists, no enhancer is granted but the
                // dismantle still succeeds.
                RensarenGameItemDef? enhDef = wdb.GetItemByCode(enhCode) ?? wdb.GetItemByCode("ITEM_ETC_ARCHEMY_ENHANCER_GREAT_01");
                if (enhDef != null)
                    AddInventoryItem(enhDef.id, enhCount);
                // Because this branch only runs for dg 12..15, ehv2 always equals dg.
                int ehv2 = Mathf.Clamp(dg, 12, 15);
                // Example: dg 13 with optLevel 2 gives 15+20+8 = 43 of each of the four elements.
                int elAmt2 = 15 + (dg - 11) * 10 + eqEntry.optLevel * 4;
                foreach (string k2 in new[] { "EARTH", "WATER", "FIRE", "WIND" })
                {
                    RensarenGameItemDef? e2 = wdb.GetItemByCode($"ITEM_ETC_ARCHEMY_ELEMENT_{k2}_{ehv2:00}");
                    if (e2 != null)
                        AddInventoryItem(e2.id, elAmt2);
                }
                RENSAREN.Core.RensarenAudioManager.Instance?.PlayAlchemySuccess();
                if (_playerGo != null)
                    RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 9f, new Color(0.95f, 0.78f, 1f), 8f);
                msg = $"Tháo rời Cấp {dg} [{eqDef.name}] thành công (-{reqR4} Rondo Cao Cấp)! Thu hồi {enhCount}x [{enhDef?.name ?? "LKD Enhancer"}] + Nguyên Tố Cấp {ehv2} (x{elAmt2} mỗi loại)!";
                RensarenSaveProfileStore.Save();
                return true;
            }

            int reqR2 = GetRequiredDestroyerRondoCount(eqDef, eqEntry);
            int hasR2 = CountInventoryByCode(c, "ITEM_ETC_ARCHEMY_RONDO_02");
            if (hasR2 < reqR2)
            {
                msg = $"Không đủ Đơn Dược Phá Hủy (Destroyer Rondo)! Hiện có: {hasR2} • Cần: {reqR2} (Mua tại Tiệm Tạp Hóa → Tab Giả kim).";
                return false;
            }

            // Cần thêm 3 ô trống phòng trường hợp rơi Đá/Bảng khắc ra hành trang
            if (c.inventory.Count >= GetEffectiveMaxInventorySlots(c) - 3)
            {
                msg = "Hành trang cần ít nhất 4 ô trống để nhận 4 Nguyên Tố và Đá/Bảng khắc thu hồi!";
                return false;
            }

            // sealTier 3 or higher counts as 3, exactly 2 counts as 2, and everything else,
            // including 0 and negatives, counts as 1.
            int tier = eqDef.sealTier >= 3 ? 3 : (eqDef.sealTier == 2 ? 2 : 1);
            // Example: dg 5, optLevel 2, sealTier 2 gives (10+6+4)*2 = 40.
            int mult = (dg * 2 + eqEntry.optLevel * 3 + 4) * tier;
            int baseReturn = mult;

            // The integer overload of Random.Range excludes its upper bound, so with dg 5 and a
            // base of 40 each element rolls from 40 to 58 inclusive.
            int retEarth = Random.Range(baseReturn, baseReturn + (dg * 3) + 4);
            int retWater = Random.Range(baseReturn, baseReturn + (dg * 3) + 4);
            int retFire = Random.Range(baseReturn, baseReturn + (dg * 3) + 4);
            int retWind = Random.Range(baseReturn, baseReturn + (dg * 3) + 4);

            // Tiêu hủy
            c.inventory.RemoveAt(equipInvIdx);
            // Inventory is only changed after all checks have passed, so a rejected dismantle
            // never costs the equipment or any Rondo.
            ConsumeInventoryByCode(c, "ITEM_ETC_ARCHEMY_RONDO_02", reqR2);

            // Trả 4 Nguyên Tố
            GrantElem("EARTH", retEarth);
            GrantElem("WATER", retWater);
            GrantElem("FIRE", retFire);
            GrantElem("WIND", retWind);

            // Tỉ lệ hoàn trả Đá/Bảng khắc
            float chanceStone = (eqDef.sealTier > 0 || eqEntry.optLevel >= 5) ? 1.0f : (eqEntry.optLevel >= 3 ? 0.65f : 0.40f);
            string extraMsg = "";
            // The stone chance is 100% when the item has any seal tier or optLevel 5 or more, 65%
            // at optLevel 3 or 4, and 40% otherwise; Random.value can reach 1.0, so the 100% case
            // always passes.
            if (Random.value <= chanceStone)
            {
                // A coin flip picks the tablet set or the stone set, then one of its six entries
                // is chosen uniformly.
                string[] pre = Random.value < 0.5f
                    ? new[] { "MAGICTABLET_STR", "MAGICTABLET_INT", "MAGICTABLET_HP", "MAGICTABLET_LUCK", "ATTRTABLET_PA", "ATTRTABLET_MA" }
                    : new[] { "MAGICSTONE_STR", "MAGICSTONE_INT", "MAGICSTONE_HP", "MAGICSTONE_LUCK", "ATTRSTONE_PA", "ATTRSTONE_MA" };
                // The stone degree follows the item degree but is capped at the database's active
                // maximum degree.
                int maxD2 = Mathf.Clamp(dg, 1, RensarenWorldDatabase.ActiveMaxDegree);
                string sCode = $"ITEM_ETC_ARCHEMY_{pre[Random.Range(0, pre.Length)]}_{maxD2:00}";
                // A code missing from the database falls back to the STR magic stone of the same
                // degree; if that is also missing, no stone is given and no extra text is added.
                RensarenGameItemDef? sDef = wdb.GetItemByCode(sCode) ?? wdb.GetItemByCode($"ITEM_ETC_ARCHEMY_MAGICSTONE_STR_{maxD2:00}");
                if (sDef != null)
                {
                    AddInventoryItem(sDef.id, 1);
                    extraMsg = $" + 1 {sDef.name}";
                }
            }

            // Hiệu ứng, SFX
            RensarenAudioManager.Instance?.PlayAlchemySuccess();
            if (_playerGo != null)
                RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 9f, new Color(0.92f, 0.72f, 1f), 7f);

            msg = $"Phân giải [{eqDef.name}] thành công (-{reqR2} Đơn Dược Phá Hủy)! Nhận Nguyên Tố B{dg} (Đ:{retEarth} N:{retWater} L:{retFire} G:{retWind}){extraMsg}!";
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Same behavior as TryAlchemyDismantle under a second name.
        /// </summary>
        public bool TryAlchemyDecompose(int equipInvIdx, out string msg)
        {
            return TryAlchemyDismantle(equipInvIdx, out msg);
        }

        /// <summary>
        /// Consumes one tablet and the four element amounts from the tablet's formula, then always
        /// grants exactly one result item; when it returns true, succeeded is also true.
        /// </summary>
        public bool TryAlchemyManufacture(
            int tabletInvIdx,
            out bool succeeded,
            out string msg
        )
        {
            succeeded = false;
            msg = "";
            RensarenSavedCharacter? c = Stats?.CharData;
            RensarenWorldDatabase? wdb = RensarenWorldDatabase.Instance;
            if (c == null || tabletInvIdx < 0 || tabletInvIdx >= c.inventory.Count)
            {
                msg = "Hãy đặt Bảng Khắc Ngọc / Hồng Ngọc vào ô Chế tạo trước!";
                return false;
            }

            RensarenInvItemEntry tab = c.inventory[tabletInvIdx];
            RensarenGameItemDef? tDef = wdb.GetItem(tab.itemId);
            // Only items that IsManufactureTablet accepts can continue; that check happens before
            // tDef is dereferenced below.
            if (!IsManufactureTablet(tDef))
            {
                msg = "Vật phẩm đặt vào phải là Bảng Khắc Ngọc / Bảng Hồng Ngọc / Bảng Lam Ngọc!";
                return false;
            }

            // The formula is looked up by the tablet's item code and names both the result item
            // and the four element costs.
            RensarenTabletFormulaDef? form = wdb.GetTabletFormula(tDef!.code);
            if (form == null)
            {
                msg = "Không tìm thấy công thức nguyên tố chuẩn cho " + tDef.name + "!";
                return false;
            }

            RensarenGameItemDef? resDef = wdb.GetItem(form.resultItemId);
            if (resDef == null)
            {
                msg = "Không tìm thấy vật phẩm thành phẩm trong dữ liệu PK2!";
                return false;
            }

            // Cân bằng nguyên tố & tỉ lệ
            int deg = Mathf.Clamp(form.degree > 0 ? form.degree : tDef.degree, 1, 15);
            // The degree comes from the formula, or from the tablet when the formula has none, and
            // is kept within 1..15; it picks which element stacks are counted and consumed.
            string eEarthCode = $"ITEM_ETC_ARCHEMY_ELEMENT_EARTH_{deg:00}";
            string eWaterCode = $"ITEM_ETC_ARCHEMY_ELEMENT_WATER_{deg:00}";
            string eFireCode = $"ITEM_ETC_ARCHEMY_ELEMENT_FIRE_{deg:00}";
            string eWindCode = $"ITEM_ETC_ARCHEMY_ELEMENT_WIND_{deg:00}";

            int hasEarth = CountInventoryByCode(c, eEarthCode);
            int hasWater = CountInventoryByCode(c, eWaterCode);
            int hasFire = CountInventoryByCode(c, eFireCode);
            int hasWind = CountInventoryByCode(c, eWindCode);

            // All four element counts must meet their costs; a shortage in any one aborts the
            // craft with nothing consumed.
            if (hasEarth < form.earthCost || hasWater < form.waterCost || hasFire < form.fireCost || hasWind < form.windCost)
            {
                msg = $"Không đủ 4 Nguyên Tố Bậc {deg}! Cần Đất:{form.earthCost} ({hasEarth}), Nước:{form.waterCost} ({hasWater}), Lửa:{form.fireCost} ({hasFire}), Gió:{form.windCost} ({hasWind}).";
                return false;
            }

            // A stackable result that is already in the inventory skips the full-inventory check,
            // on the assumption that it joins the existing stack.
            bool canFit = resDef.maxStack > 1 && c.inventory.Exists(x => x.itemId == resDef.id);
            if (!canFit && c.inventory.Count >= GetEffectiveMaxInventorySlots(c))
            {
                msg = "Hành trang đã đầy, không thể chế tạo Đá!";
                return false;
            }

            // KHÔNG CÓ CHẾ TẠO THẤT BẠI - LUÔN THÀNH CÔNG
            tab.count--;
            // The tablet entry is removed by reference once its stack reaches zero, which
            // tabletInvIdx alone could not do safely after earlier removals.
            if (tab.count <= 0)
                c.inventory.Remove(tab);

            ConsumeInventoryByCode(c, eEarthCode, form.earthCost);
            ConsumeInventoryByCode(c, eWaterCode, form.waterCost);
            ConsumeInventoryByCode(c, eFireCode, form.fireCost);
            ConsumeInventoryByCode(c, eWindCode, form.windCost);

            // No roll is made, so every craft that reaches this point succeeds.
            succeeded = true;
            AddInventoryItem(resDef.id, 1);

            RENSAREN.Core.RensarenAudioManager.Instance?.PlayAlchemySuccess();
            if (_playerGo != null)
                RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 10f, new Color(0.55f, 0.9f, 1f), 8f);

            msg = "CHẾ TẠO THÀNH CÔNG! Luyện thành 1x [" + resDef.name + "] từ " + tDef.name + "!";

            RensarenSaveProfileStore.Save();
            return true;
        }



        // ══════ KHẢM KIM THUẬT [SfSocketStone] ══════ 

        /// <summary>Trang bị loại nào được phép đục lỗ khảm (Vũ khí & Giáp trụ gồm Áo, Mũ, Vai, Quần, Găng, Giày).</summary>
        public static bool CanEquipHaveSockets(RensarenGameItemDef? def)
        {
            // Shields and accessory slots (ring, earring, necklace) are excluded, as is every
            // other slot not listed here.
            if (def == null) return false;
            return def.slot == "weapon" || def.slot == "chest" || def.slot == "head" || def.slot == "shoulder"
                   || def.slot == "legs" || def.slot == "hands" || def.slot == "feet";
        }

        /// <summary>Có phải Đá Khảm kim thuật hợp lệ hay không.</summary>
        public static bool IsSocketStoneItem(RensarenGameItemDef? def)
        {
            // The prefix match ignores case, so a lowercase stone code is still accepted.
            if (def == null || string.IsNullOrEmpty(def.code)) return false;
            return def.code.StartsWith("ITEM_ETC_SOCKET_STONE_", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Nhóm trang bị áp dụng: "weapon" | "armor".</summary>
        public static string GetSocketStoneTargetSlotGroup(RensarenGameItemDef? stoneDef)
        {
            if (stoneDef == null || string.IsNullOrEmpty(stoneDef.code)) return "";
            // The markers match the weapon entries in GetSocketStoneSpec; any other stone code,
            // including an unknown one, is treated as armor, and a null or empty code returns an
            // empty string.
            string cu = stoneDef.code.ToUpperInvariant();
            if (cu.Contains("_CRITICAL_") || cu.Contains("_ACTIONON_") || cu.Contains("_HEAL_") || cu.Contains("_MENTAL_") || cu.Contains("_HPI_") || cu.Contains("_HR_") || cu.Contains("_KB_"))
            {
                return "weapon"; // Đá dành cho Vũ khí
            }
            return "armor"; // Đá dành cho Giáp trụ (hoặc chung)
        }

        /// <summary>Tỉ lệ đục lỗ tùy theo số lỗ khảm hiện tại của trang bị: 0 lỗ = 100%, 1 lỗ = 75%, 2 lỗ = 50%, 3 lỗ = 0%.</summary>
        public static int GetMakeSocketSuccessRatePct(int curSocketCount)
        {
            // A negative count is treated like 0; a count of 3 or more gives 0%.
            if (curSocketCount <= 0) return 100;
            if (curSocketCount == 1) return 75;
            if (curSocketCount == 2) return 50;
            return 0;
        }

        /// <summary>Lấy thông tin bậc giá trị tùy theo mã đá khảm: giá trị level 1, 2, 3, 4, 5 cùng bonus text.</summary>
        public static (string statKey, string nameVi, int[] values, string effectFmt, string targetSlots) GetSocketStoneSpec(string stoneCode)
        {
            // Markers are tested top to bottom and the first one contained in the code wins; a
            // null code becomes empty and reaches the default entry.
            string cu = (stoneCode ?? "").ToUpperInvariant();

            if (cu.Contains("_SP_")) return ("sock_sp", "Đá Khảm Ma Luyện", new[] { 11, 12, 15 }, "+{0}% điểm kỹ năng (SP) săn quái", "armor");
            if (cu.Contains("_GOLD_")) return ("sock_gold", "Đá Khảm Hoàng Kim", new[] { 11, 12, 15 }, "+{0}% Vàng rơi khi săn quái", "armor");
            if (cu.Contains("_HWAN_")) return ("sock_hwan", "Đá Khảm Ảo Ảnh", new[] { 6, 7, 10 }, "+{0}% thời gian Cuồng Nộ (Hwan)", "armor");
            if (cu.Contains("_DMRETURN_")) return ("sock_dmreturn", "Đá Khảm Phản Đòn", new[] { 35, 40, 45, 55, 65 }, "Phản {0}% sát thương khi đỡ đòn", "armor");
            if (cu.Contains("_ER_")) return ("sock_er", "Đá Khảm Nhanh Nhẹn", new[] { 20, 23, 30 }, "+{0}% Tỉ lệ né tránh", "armor");
            if (cu.Contains("_AR_")) return ("sock_ar", "Đá Khảm Thiết Bích", new[] { 15, 15, 15 }, "Hấp thụ {0}% sát thương nhận vào", "armor");
            if (cu.Contains("_MPI_")) return ("sock_mpi", "Đá Khảm Nội Lực", new[] { 50, 50, 50 }, "+{0}% MP tối đa (duy trì tăng dần)", "armor");

            if (cu.Contains("_CRITICAL_")) return ("sock_crit", "Đá Khảm Tất Sát", new[] { 9, 11, 15 }, "+{0} Chí mạng (vĩnh viễn)", "weapon");
            if (cu.Contains("_ACTIONON_")) return ("sock_action", "Đá Khảm Giải Phóng", new[] { 40, 50, 80 }, "+{0}% kháng/giải trừ khống chế", "weapon");
            if (cu.Contains("_HEAL_")) return ("sock_heal", "Đá Khảm Hồi Phục", new[] { 60, 65, 70, 75, 85 }, "Hồi phục {0}% sinh lực (HP)", "weapon");
            if (cu.Contains("_MENTAL_")) return ("sock_mental", "Đá Khảm Tinh Thần", new[] { 20, 23, 30 }, "{0}% xác suất tung chiêu 0 MP", "weapon");
            if (cu.Contains("_HPI_")) return ("sock_hpi", "Đá Khảm Sinh Lực", new[] { 50, 50, 50 }, "+{0}% HP tối đa (duy trì tăng dần)", "weapon");
            if (cu.Contains("_HR_")) return ("sock_hr", "Đá Khảm Tập Trung", new[] { 20, 23, 30 }, "+{0}% Tỉ lệ đánh trúng", "weapon");
            if (cu.Contains("_KB_")) return ("sock_kb", "Đá Khảm Bộc Phát", new[] { 30, 40, 50, 60, 80 }, "{0}% đẩy lùi kẻ địch (tối đa 5)", "weapon");

            // Codes with no known marker get this generic three-level entry aimed at weapons.
            return ("sock_crit", "Đá Khảm", new[] { 5, 8, 12 }, "+{0}", "weapon");
        }

        /// <summary>Thao tác 1: Đục Lỗ Trang Bị Khảm Đá [Make Socket of Item]</summary>
        public bool TrySocketMakeHole(int equipInvIdx, out bool succeeded, out string msg)
        {
            // Returns true whenever a punch was attempted, whether it worked or not; succeeded
            // reports the outcome, and false means nothing was consumed.
            succeeded = false;
            msg = "";
            RensarenSavedCharacter? c = Stats?.CharData;
            RensarenWorldDatabase? wdb = RensarenWorldDatabase.Instance;
            if (c == null || equipInvIdx < 0 || equipInvIdx >= c.inventory.Count)
            {
                msg = "Hãy đặt Vũ khí hoặc Giáp trụ vào ô Khảm Kim Thuật!";
                return false;
            }

            RensarenInvItemEntry eqEntry = c.inventory[equipInvIdx];
            RensarenGameItemDef? eqDef = wdb.GetItem(eqEntry.itemId);
            if (!CanEquipHaveSockets(eqDef))
            {
                msg = "Không thể tạo lỗ khảm trên loại trang bị này (chỉ áp dụng Vũ khí & Giáp trụ)!";
                return false;
            }

            // Equipment that already has three sockets is rejected, so the 0% rate is never rolled
            // here.
            if (eqEntry.socketSlotCount >= 3)
            {
                msg = $"{eqDef!.name} đã đạt tối đa 3 lỗ khảm!";
                return false;
            }

            const string MAKE_SOCK_CODE = "ITEM_ETC_ARCHEMY_ETC_02";
            if (CountInventoryByCode(c, MAKE_SOCK_CODE) <= 0)
            {
                msg = "Cần 1x Đá Khắc Lỗ Trang Bị (Magic Stone of Sockets) trong Hành trang! (Mua tại Tiệm Tạp Hóa → Tab Giả kim)";
                return false;
            }

            // Tách 1 Đá Khắc Lỗ Trang Bị thành công cụ trước khi thực hiện đục lỗ
            int rateSock = GetMakeSocketSuccessRatePct(eqEntry.socketSlotCount);
            // The punching stone is spent before the roll, so it is lost even when the punch
            // fails.
            ConsumeInventoryByCode(c, MAKE_SOCK_CODE, 1);

            // Example: with one existing socket the rate is 75, so the punch works when
            // Random.value is at most 0.75; with no sockets it is 1.0, which always passes.
            succeeded = Random.value <= rateSock * 0.01f;
            if (succeeded)
            {
                // The Min keeps the count at 3 even if the check above were bypassed.
                eqEntry.socketSlotCount = Mathf.Min(3, eqEntry.socketSlotCount + 1);
                RENSAREN.Core.RensarenAudioManager.Instance?.PlaySocketPunch();
                if (_playerGo != null)
                    RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 10f, new Color(0.58f, 0.94f, 1f), 8f);
                msg = $"TẠO LỖ THÀNH CÔNG! {eqDef!.name} đã mở Lỗ Khảm số {eqEntry.socketSlotCount}/3!";
            }
            else
            {
                RENSAREN.Core.RensarenAudioManager.Instance?.PlayAlchemyFailure();
                // On failure the socket count and the stones already fitted stay unchanged.
                msg = $"Tạo Lỗ Khảm số {eqEntry.socketSlotCount + 1} thất bại (tỉ lệ {rateSock}%). Trang bị được bảo toàn nguyên vẹn!";
            }

            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>Thao tác 2: Khảm Đá Khảm vào Trang Bị [Insert Stone into Item]</summary>
        public bool TrySocketInsertStone(int equipInvIdx, int stoneInvIdx, int targetSlotIdx, out string msg)
        {
            // Fits one stone into a free socket and rolls its level; the stone is used up
            // whichever level is rolled.
            msg = "";
            RensarenSavedCharacter? c = Stats?.CharData;
            RensarenWorldDatabase? wdb = RensarenWorldDatabase.Instance;
            // Both indices must be inside the inventory before either entry is read.
            if (c == null || equipInvIdx < 0 || equipInvIdx >= c.inventory.Count || stoneInvIdx < 0 || stoneInvIdx >= c.inventory.Count)
            {
                msg = "Hãy chọn Trang bị đã đục lỗ và Đá Khảm tương ứng!";
                return false;
            }

            RensarenInvItemEntry eqEntry = c.inventory[equipInvIdx];
            RensarenInvItemEntry skEntry = c.inventory[stoneInvIdx];
            RensarenGameItemDef? eqDef = wdb.GetItem(eqEntry.itemId);
            RensarenGameItemDef? skDef = wdb.GetItem(skEntry.itemId);

            if (!CanEquipHaveSockets(eqDef))
            {
                msg = "Trang bị này không hỗ trợ Khảm Kim Thuật!";
                return false;
            }
            if (!IsSocketStoneItem(skDef))
            {
                msg = "Vật phẩm đặt vào không phải Đá Khảm hợp lệ!";
                return false;
            }

            if (eqEntry.socketSlotCount <= 0)
            {
                msg = $"{eqDef!.name} chưa có lỗ khảm nào! Hãy nhấn [Tạo Lỗ] bằng Đá Khắc Lỗ Trang Bị trước.";
                return false;
            }

            // Kiểm tra tương thích cấp độ
            if (skDef!.reqLevel > 0 && eqDef!.reqLevel > 0 && eqDef.reqLevel < skDef.reqLevel)
            {
                // Reached only when both the stone and the equipment have a positive level
                // requirement and the equipment's is lower; a zero on either side skips the check.
                msg = $"Cấp trang bị ({eqDef.reqLevel}) thấp hơn yêu cầu của {skDef.name} (Cấp {skDef.reqLevel})!";
                return false;
            }

            // Older entries may have no stone list, so one is created before any slot lookup.
            eqEntry.socketStones ??= new List<RensarenItemSocketOpt>();

            // Xác định targetSlotIdx
            if (targetSlotIdx < 0 || targetSlotIdx >= eqEntry.socketSlotCount)
            {
                // An out-of-range target means "first free socket": with 3 sockets and stones in
                // slots 0 and 2, slot 1 is chosen.
                targetSlotIdx = -1;
                for (int si = 0; si < eqEntry.socketSlotCount; si++)
                {
                    if (!eqEntry.socketStones.Exists(s => s != null && s.slotIndex == si))
                    {
                        targetSlotIdx = si;
                        break;
                    }
                }
                if (targetSlotIdx < 0)
                {
                    msg = "Không còn lỗ khảm trống nào trên trang bị này!";
                    return false;
                }
            }

            // An explicitly chosen occupied socket is refused instead of being overwritten.
            if (eqEntry.socketStones.Exists(s => s != null && s.slotIndex == targetSlotIdx))
            {
                msg = $"Lỗ khảm số {targetSlotIdx + 1} đã được khảm đá! Hãy chọn lỗ trống khác hoặc Gỡ Đá Khảm.";
                return false;
            }

            var spec = GetSocketStoneSpec(skDef.code);
            // Only a weapon slot counts as weapon; every other socketable slot counts as armor and
            // must match the stone's target group.
            string targetGrp = eqDef!.slot == "weapon" ? "weapon" : "armor";
            if (!string.Equals(spec.targetSlots, targetGrp, System.StringComparison.OrdinalIgnoreCase))
            {
                string expected = spec.targetSlots == "weapon" ? "Vũ khí" : "Giáp trụ";
                msg = $"{skDef.name} chỉ có thể khảm lên [{expected}], không thể khảm lên {eqDef.name}!";
                return false;
            }

            // Each stat kind may appear only once per item, compared without regard to case.
            if (eqEntry.socketStones.Exists(s => s != null && string.Equals(s.statKey, spec.statKey, System.StringComparison.OrdinalIgnoreCase)))
            {
                msg = $"{eqDef.name} đã khảm loại {spec.nameVi} này rồi! Không thể khảm trùng loại trên cùng một trang bị.";
                return false;
            }

            // Trừ Đá khảm khỏi Hành trang
            skEntry.count--;
            // The stone entry is removed by reference once emptied, so stoneInvIdx is not reused
            // after this point.
            if (skEntry.count <= 0)
                c.inventory.Remove(skEntry);

            // Random Level gem
            int tierCountAvail = spec.values.Length; // 3 (Lv 1-3) or 5 (Lv 1-5)
            // Five-level stones roll level 1..5 at 35/28/20/11/6 percent; three-level stones roll
            // level 1..3 at 55/30/15 percent.
            float rollGem = Random.value;
            int gemReqLevel;
            if (tierCountAvail >= 5)
            {
                if (rollGem < 0.35f) gemReqLevel = 1;
                else if (rollGem < 0.63f) gemReqLevel = 2;
                else if (rollGem < 0.83f) gemReqLevel = 3;
                else if (rollGem < 0.94f) gemReqLevel = 4;
                else gemReqLevel = 5;
            }
            else
            {
                if (rollGem < 0.55f) gemReqLevel = 1;
                else if (rollGem < 0.85f) gemReqLevel = 2;
                else gemReqLevel = 3;
            }

            // The level picks its value from the spec; for example, a KB stone at level 4 takes
            // 60, and the clamp keeps the index inside the array.
            int chosenVal = spec.values[Mathf.Clamp(gemReqLevel - 1, 0, tierCountAvail - 1)];
            string effText = string.Format(spec.effectFmt, chosenVal);

            eqEntry.socketStones.Add(new RensarenItemSocketOpt
            {
                slotIndex = targetSlotIdx,
                stoneItemId = skDef.id,
                stoneCode = skDef.code,
                skillLevel = gemReqLevel,
                statKey = spec.statKey,
                nameVi = spec.nameVi,
                effectVi = effText,
                value = chosenVal,
            });
            // Keeping the list sorted by slotIndex makes stones appear in socket order.
            eqEntry.socketStones.Sort((a, b) => a.slotIndex.CompareTo(b.slotIndex));

            RENSAREN.Core.RensarenAudioManager.Instance?.PlaySocketInsert();
            if (_playerGo != null)
                RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 10f, new Color(0.74f, 0.56f, 1f), 9f);

            msg = $"KHẢM ĐÁ THÀNH CÔNG! [{spec.nameVi}] đạt Cấp [{gemReqLevel}] ({effText}) tại Lỗ {targetSlotIdx + 1}!";
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>Thao tác 3: Gỡ Đá Khảm [Remove stone from item] - tháo Đá ra khỏi lỗ, vứt bỏ đá đã tháo (chỉ trả Lỗ trống trên món trang bị).</summary>
        public bool TrySocketRemoveStone(int equipInvIdx, int targetSlotIdx, out string msg)
        {
            // Clears one filled socket at the cost of one Rondo 03; the removed stone is
            // destroyed, not returned, and the socket count stays the same.
            msg = "";
            RensarenSavedCharacter? c = Stats?.CharData;
            RensarenWorldDatabase? wdb = RensarenWorldDatabase.Instance;
            if (c == null || equipInvIdx < 0 || equipInvIdx >= c.inventory.Count)
            {
                msg = "Hãy đặt trang bị cần gỡ Đá Khảm vào ô Khảm Kim Thuật!";
                return false;
            }

            RensarenInvItemEntry eqEntry = c.inventory[equipInvIdx];
            RensarenGameItemDef? eqDef = wdb.GetItem(eqEntry.itemId);
            // Unlike insertion, this does not check the equipment type; the definition is only
            // used for the item's name in the message.
            if (eqEntry.socketStones == null || eqEntry.socketStones.Count == 0)
            {
                msg = "Trang bị này chưa khảm viên Đá Khảm nào!";
                return false;
            }

            // An out-of-range or empty target finds nothing and is reported as an empty socket.
            var found = eqEntry.socketStones.Find(s => s != null && s.slotIndex == targetSlotIdx);
            if (found == null)
            {
                msg = $"Lỗ khảm số {targetSlotIdx + 1} đang trống, không có Đá Khảm để gỡ!";
                return false;
            }

            const string SPLIT_DISSEM_CODE = "ITEM_ETC_ARCHEMY_RONDO_03";
            if (CountInventoryByCode(c, SPLIT_DISSEM_CODE) <= 0)
            {
                msg = "Cần 1x Đơn Dược Phá Khảm (Destruction Rondo) trong Hành trang để gỡ Đá Khảm! (Mua tại Tiệm Tạp Hóa → Tab Giả kim)";
                return false;
            }

            // Tiêu hao 1 Đơn Dược Phá Khảm
            ConsumeInventoryByCode(c, SPLIT_DISSEM_CODE, 1);

            // The stone's name and level are read before it is removed so the message can still
            // show them.
            string removedName = $"{found.nameVi} Lv.{found.skillLevel}";
            // Tách đá và vứt bỏ Đá thô ra khỏi hành trang hoàn toàn (chỉ trả lỗ trống về lại trang bị)
            eqEntry.socketStones.Remove(found);

            RENSAREN.Core.RensarenAudioManager.Instance?.PlaySocketRemove();
            msg = $"Đã gỡ bỏ [{removedName}] khỏi {eqDef?.name ?? "trang bị"} (Đá đã tháo bị tiêu hủy, lỗ khảm đã trống)!";
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>Kiểm tra Đá Thức Tỉnh (Awaken) hoặc Nâng Bậc (Class Up).</summary>
        public static bool IsAwakenOrClassUpStone(RensarenGameItemDef? def)
        {
            // Matches any of three markers anywhere in the upper-cased code, so letter case and
            // any prefix before a marker do not matter.
            if (def == null || string.IsNullOrEmpty(def.code)) return false;
            string cu = def.code.ToUpperInvariant();
            return cu.Contains("ITEM_ETC_AWAKEN_") || cu.Contains("SPECIAL_AWAKEN_") || cu.Contains("ARCHEMY_CLASSUP");
        }
    }
}

/*
 * Equipment rules for a character, plus two small helpers: deleting a saved reverse bookmark and
 * turning a timed ticket's code or name into a duration. ValidateEquipCompatibility is the main
 * entry point. It checks the item against the character's level, gender and race, then against the
 * armour and weapon already worn, reading worn items from RensarenWorldDatabase. The static
 * type-id helpers decide which armour and weapon types go together and supply the text used in
 * rejection messages.
 */
namespace RENSAREN.World
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;
    using RENSAREN.Data;
    using RENSAREN.Core;

    public partial class RensarenWorldManager : MonoBehaviour
    {
        public bool DeleteReverseBookmark(int index)
        {
            // Returns false with no side effects if stats, the bookmark list or the index is
            // missing or out of range, so callers can pass any index.
            var ch = Stats?.CharData;
            if (ch?.reverseBookmarks == null || index < 0 || index >= ch.reverseBookmarks.Count) return false;
            ch.reverseBookmarks.RemoveAt(index);
            // The profile is saved only after the removal, so the stored data already lacks the
            // entry.
            RensarenSaveProfileStore.Save();
            RensarenAudioManager.Instance?.PlayUiClick();
            return true;
        }

        /// <summary>
        /// Shield checks use this; any weapon type id not listed counts as two-handed.
        /// </summary>
        public static bool IsOneHandWeaponType(int tid4)
        {
            return tid4 == 2 || tid4 == 3 || tid4 == 7 || tid4 == 10 || tid4 == 15;
        }

        public static bool IsArmorSlot(string slot)
        {
            return slot == "head" || slot == "shoulder" || slot == "chest" || slot == "legs" || slot == "hands" || slot == "feet";
        }

        /// <summary>
        /// Returns true when the armour type is outside 9–11 or there is no weapon (id ≤ 0), so
        /// only those three armour types restrict weapons. For example, armour 10 with weapon 12
        /// passes, but armour 11 with weapon 12 fails.
        /// </summary>
        public static bool IsEuArmorCompatibleWithWeapon(int armorTypeId3, int weaponTypeId4)
        {
            if (armorTypeId3 < 9 || armorTypeId3 > 11 || weaponTypeId4 <= 0) return true;
            switch (armorTypeId3)
            {
                case 11: return weaponTypeId4 == 7 || weaponTypeId4 == 8 || weaponTypeId4 == 9;
                case 10: return weaponTypeId4 == 7 || weaponTypeId4 == 8 || weaponTypeId4 == 9 || weaponTypeId4 == 12 || weaponTypeId4 == 13 || weaponTypeId4 == 15;
                case 9: return weaponTypeId4 == 10 || weaponTypeId4 == 11 || weaponTypeId4 == 14 || weaponTypeId4 == 15;
                default: return true;
            }
        }

        /// <summary>
        /// This and the two helpers below only build message text; unknown ids fall back to a
        /// generic label.
        /// </summary>
        public static string GetEuArmorTypeName(int armorTypeId3)
        {
            switch (armorTypeId3)
            {
                case 11: return "Giáp Nặng";
                case 10: return "Giáp Nhẹ";
                case 9: return "Giáp Vải (Pháp Bào)";
                default: return "Giáp Châu Âu";
            }
        }

        public static string GetEuArmorAllowedClassesVi(int armorTypeId3)
        {
            switch (armorTypeId3)
            {
                case 11: return "Chiến Binh";
                case 10: return "Chiến Binh / Đạo Chích / Mục Sư";
                case 9: return "Pháp Sư / Thuật Sĩ / Nhạc Công / Mục Sư";
                default: return "Châu Âu";
            }
        }

        public static string GetEuWeaponAllowedArmorsVi(int weaponTypeId4)
        {
            switch (weaponTypeId4)
            {
                case 7:
                case 8:
                case 9: return "Giáp Nặng hoặc Giáp Nhẹ (Chiến Binh)";
                case 12:
                case 13: return "Giáp Nhẹ (Đạo Chích)";
                case 10:
                case 11:
                case 14: return "Giáp Vải (Pháp Bào)";
                case 15: return "Giáp Vải hoặc Giáp Nhẹ (Mục Sư)";
                default: return "Giáp Châu Âu";
            }
        }

        /// <summary>
        /// On success reason stays null. Null inputs also return false with a null reason, so
        /// callers must not assume every failure carries a message.
        /// </summary>
        public static bool ValidateEquipCompatibility(RensarenSavedCharacter ch, RensarenGameItemDef def, out string reason)
        {
            reason = null;
            if (ch == null || def == null) return false;

            var wdb = RensarenWorldDatabase.Instance;
            if (ch.level < def.reqLevel)
            {
                reason = $"Yêu cầu Cấp độ {def.reqLevel}!";
                return false;
            }
            // Only reqGender 0 and 1 limit gender; any other value lets either gender equip the
            // item.
            if (def.reqGender == 0 && ch.gender != 0)
            {
                reason = "Trang bị này chỉ dành cho nhân vật Nam!";
                return false;
            }
            if (def.reqGender == 1 && ch.gender != 1)
            {
                reason = "Trang bị này chỉ dành cho nhân vật Nữ!";
                return false;
            }
            // Race locks by code marker apply only to items with a non-empty slot that does not
            // start with "avatar_". Codes containing "_CH_" need race 0 and codes containing
            // "_EU_" need race 1.
            if (!(string.IsNullOrEmpty(def.slot) || def.slot.StartsWith("avatar_", StringComparison.OrdinalIgnoreCase)))
            {
                if (def.code.Contains("_CH_") && ch.race != 0)
                {
                    reason = ch.race == 0 ? "Nhân vật Trung Hoa không thể mặc trang bị Châu Âu!" : "Nhân vật Châu Âu không thể mặc trang bị Trung Hoa!";
                    return false;
                }
                if (def.code.Contains("_EU_") && ch.race != 1)
                {
                    reason = ch.race == 0 ? "Nhân vật Trung Hoa không thể mặc trang bị Châu Âu!" : "Nhân vật Châu Âu không thể mặc trang bị Trung Hoa!";
                    return false;
                }
            }

            // EU/ CH armour compatibility rules
            var eqArmors = new System.Collections.Generic.List<RensarenGameItemDef>(6);
            // Collects the worn armour, skipping the slot the new item would fill, since that
            // piece is being replaced. Empty slots (id ≤ 0), ids the database cannot resolve and a
            // missing database add nothing.
            void CollectArm(string sk, int iid)
            {
                if (iid <= 0 || string.Equals(sk, def.slot, StringComparison.OrdinalIgnoreCase)) return;
                var ga = wdb?.GetItem(iid);
                if (ga != null) eqArmors.Add(ga);
            }
            CollectArm("head", ch.headItemId);
            CollectArm("shoulder", ch.shoulderItemId);
            CollectArm("chest", ch.chestItemId);
            CollectArm("legs", ch.legsItemId);
            CollectArm("hands", ch.handsItemId);
            CollectArm("feet", ch.feetItemId);

            if (IsArmorSlot(def.slot))
            {
                if (ch.race == 1 && def.typeId3 >= 9 && def.typeId3 <= 11)
                {
                    // Không được mặc đồng thời 2 loại giáp EU khác nhau
                    for (int i = 0; i < eqArmors.Count; i++)
                    {
                        int ot = eqArmors[i].typeId3;
                        // Type 9 cannot sit with 10 or 11, but 10 and 11 may mix. For example, a
                        // new 9 with a worn 10 is rejected, while a new 11 with a worn 10 passes.
                        if (ot >= 9 && ot <= 11 && (def.typeId3 == 9 && ot != 9 || (def.typeId3 != 9 && ot == 9)))
                        {
                            reason = "Châu Âu không thể mặc đồng thời Giáp Vải (Pháp Bào) cùng Giáp Nhẹ hoặc Giáp Nặng!";
                            return false;
                        }
                    }
                    // Kiểm tra yêu cầu tuyệt kỹ (EU armour mastery skill restrictions)
                    int[] reqMasteries = def.typeId3 == 11 ? new[] { 513 } : (def.typeId3 == 10 ? new[] { 513, 515, 518 } : new[] { 514, 516, 517, 518 });
                    bool hasMast = false;
                    if (ch.masteries != null)
                    {
                        for (int mi = 0; mi < reqMasteries.Length; mi++)
                        {
                            var lm = ch.masteries.Find(m => m.masteryId == reqMasteries[mi]);
                            // One matching mastery is enough. Its level must reach max(1,
                            // reqLevel), so an item with reqLevel 0 still needs level 1, and
                            // reqLevel 20 needs level 20. A null masteries list always fails.
                            if (lm != null && lm.level >= Mathf.Max(1, def.reqLevel))
                            {
                                hasMast = true;
                                break;
                            }
                        }
                    }
                    if (!hasMast)
                    {
                        reason = $"{GetEuArmorTypeName(def.typeId3)} yêu cầu Tuyệt kỹ {GetEuArmorAllowedClassesVi(def.typeId3)} Cấp {def.reqLevel}!";
                        return false;
                    }
                    // kiểm tra gắn kết & cầm vũ khí tương trưng pháp sư/ thuật sĩ / đạo sĩ
                    var wpn = wdb?.GetItem(ch.weaponId);
                    // With no weapon equipped, or one the database cannot find, this check is
                    // skipped.
                    if (wpn != null && !IsEuArmorCompatibleWithWeapon(def.typeId3, wpn.typeId4))
                    {
                        reason = $"Không thể mặc {GetEuArmorTypeName(def.typeId3)} khi đang cầm {wpn.name} (cần {GetEuWeaponAllowedArmorsVi(wpn.typeId4)})!";
                        return false;
                    }
                }
                else if (ch.race == 0 && def.typeId3 >= 1 && def.typeId3 <= 3)
                {
                    for (int i=0; i<eqArmors.Count; i++)
                    {
                        int ot = eqArmors[i].typeId3;
                        // Only types 1 and 3 exclude each other for race 0; type 2 mixes with
                        // either.
                        if ((def.typeId3 == 3 && ot == 1) || (def.typeId3 == 1 && ot == 3))
                        {
                            reason = "Trung Hoa không thể mặc đồng thời Giáp Nặng và Đạo Bào (Giáp Vải)!";
                            return false;
                        }
                    }
                }
            }
            else if (def.slot == "weapon" && ch.race == 1)
            {
                for (int i = 0; i < eqArmors.Count; i++)
                {
                    int ot = eqArmors[i].typeId3;
                    // Applies the same armour-to-weapon table in reverse: every worn EU armour
                    // piece must accept the incoming weapon type.
                    if (ot >= 9 && ot <= 11 && !IsEuArmorCompatibleWithWeapon(ot, def.typeId4))
                    {
                        reason = $"Không thể cầm {def.name} khi đang mặc {GetEuArmorTypeName(ot)} — chỉ tương thích {GetEuWeaponAllowedArmorsVi(def.typeId4)}!";
                        return false;
                    }
                }
            }
            else if (def.slot == "shield")
            {
                var eqWpn = wdb?.GetItem(ch.weaponId);
                // A shield with no weapon equipped passes. Otherwise the weapon must be one of the
                // one-hand types.
                if (eqWpn != null && !IsOneHandWeaponType(eqWpn.typeId4))
                {
                    reason = $"Không thể trang bị Khiên cùng vũ khí hai tay ({eqWpn.name})!";
                    return false;
                }
                // Race 1 also re-checks worn EU armour against the current weapon, so the shield
                // cannot complete a mismatched set.
                if (ch.race == 1 && eqWpn != null)
                {
                    for (int i = 0; i < eqArmors.Count; i++)
                    {
                        int ot = eqArmors[i].typeId3;
                        if (ot >= 9 && ot <= 11 && !IsEuArmorCompatibleWithWeapon(ot, eqWpn.typeId4))
                        {
                            reason = "Khiên Châu Âu phải kết hợp đúng bộ Giáp & Vũ khí một tay (Chiến Binh / Thuật Sĩ / Mục Sư)!";
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Both inputs are upper-cased, with null treated as empty, so matching ignores case.
        /// Checks run in order and the first hit wins. For example, "X_2W" misses the pine, "_1D"
        /// and "_1W" tests, matches "_2W" and returns 1209600 seconds (14 days).
        /// </summary>
        public static float ResolveTimedTicketDurationSec(string codeOrIcon, string displayName)
        {
            string cu = (codeOrIcon ?? "").ToUpperInvariant();
            string du = (displayName ?? "").ToUpperInvariant();
            if (cu.Contains("E091216_PINE") || du.Contains("LÁ THÔNG")) return 3600f; // 1h

            if (cu.Contains("_1D") || du.Contains("1 NGÀY") || du.Contains("1 DAY") || du.Contains("24 GIỜ")) return 86400f;
            if (cu.Contains("_1W") || du.Contains("1 TUẦN") || du.Contains("1 WEEK") ||
                du.Contains("7 NGÀY")) return 604800f; // 7 ngày

            if (cu.Contains("_2W") || du.Contains("2 TUẦN") || du.Contains("2 WEEK") || du.Contains("14 NGÀY")) return 1209600f;
            // The four-week value, 2419200 seconds (28 days), also covers codes with the gold,
            // silver or premium markers whatever their stated length.
            if (cu.Contains("_4W") || du.Contains("4 TUẦN") || du.Contains("4 WEEK") || du.Contains("28 NGÀY") || du.Contains("28 DAY") || cu.Contains("GOLDTIME") || cu.Contains("GOLD_TIME") || cu.Contains("SILVER_TIME") || cu.Contains("PREMIUM_")) return 2419200f;
            // Anything unmatched, including empty input, gets one hour.
            return 3600f;
        }
    }
}

/*
 * Sorts item definitions into the class and type categories of a player stall market, supplies
 * display labels for those categories, and builds the rich-text tooltip and price colour for each
 * listed offer. SeedMarketOffers fills the shared _marketOffers list with generated offers from
 * RensarenWorldDatabase. Each offer gets its category keys from ClassifyItemForStallNetwork, so
 * the filter labels from GetStallNetTypesForClass and GetStallNetTypeLabel match what the seeded
 * offers carry. A seeded System.Random makes the seller picks and option levels repeat when the
 * same items are visited in the same order. AddBlackSquarePanel is a separate styling helper for
 * the panels that host this view.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Returns the type filter entries for one class key, with "all" always first; an unknown
        /// or null class key gets only that "all" entry. Every class and type pair that
        /// ClassifyItemForStallNetwork can produce appears in one of these lists, so
        /// GetStallNetTypeLabel finds a label for each classified offer.
        /// </summary>
        static (string key, string label)[] GetStallNetTypesForClass(string classKey)
        {
            switch (classKey)
            {
                case "ch_weapon":
                    return new[] { ("all", "Tất cả"), ("sword", "Kiếm"), ("blade", "Đao"), ("spear", "Thương"), ("tblade", "Đại Đao"), ("bow", "Cung"), ("shield", "Khiên") };
                case "ch_armor":
                    return new[] { ("all", "Tất cả"), ("heavy", "Giáp nặng"), ("light", "Giáp nhẹ"), ("clothes", "Giáp vải") };
                case "ch_acc":
                    return new[] { ("all", "Tất cả"), ("ring", "Nhẫn"), ("earring", "Khuyên tai"), ("necklace", "Dây chuyền") };
                case "eu_weapon":
                    return new[] { ("all", "Tất cả"), ("sword", "Kiếm 1 tay"), ("tsword", "Đại kiếm"), ("axe", "Song rìu"), ("dagger", "Song đoản đao"), ("crossbow", "Nỏ"), ("tstaff", "Trượng phép"), ("c_rod", "Trượng ánh sáng"), ("w_rod", "Trượng hắc ám"), ("harp", "Đàn hạc"), ("shield", "Khiên") };
                case "eu_armor":
                    return new[] { ("all", "Tất cả"), ("heavy", "Giáp nặng"), ("light", "Giáp nhẹ"), ("clothes", "Áo choàng") };
                case "eu_acc":
                    return new[] { ("all", "Tất cả"), ("ring", "Nhẫn"), ("earring", "Khuyên tai"), ("necklace", "Dây chuyền") };
                case "alchemy":
                    return new[] { ("all", "Tất cả"), ("elixir", "Luyện kim dược"), ("stone", "Đá phép thuật"), ("lucky_powder", "Bột may mắn"), ("material", "Nguyên liệu giả kim") };
                case "articles":
                    return new[] { ("all", "Tất cả"), ("hp", "Bình Sinh lực"), ("mp", "Bình Nội lực"), ("vigor", "Hồi Sinh & Nội lực"), ("pill", "Thanh tẩy đan"), ("return", "Cuộn hồi thành"), ("speed", "Thuốc tăng tốc"), ("ammo", "Mũi tên / Tên nỏ") };
                case "cos":
                    return new[] { ("all", "Tất cả"), ("attack_pet", "Thú chiến đấu"), ("grab_pet", "Thú nhặt đồ"), ("mount_pet", "Thú cưỡi / Vận chuyển"), ("pet_food", "Thức ăn thú nuôi") };
                case "costume":
                    return new[] { ("all", "Tất cả"), ("avatar", "Thời trang Avatar"), ("nasrun", "Linh hồn Ác Quỷ"), ("guild", "Bang hội & Cờ chiến"), ("trade", "Hàng đi buôn") };
                case "etc":
                    return new[] { ("all", "Tất cả"), ("talisman", "Bùa Sưu Tập (FGW)"), ("other", "Vật phẩm khác") };
                default:
                    return new[] { ("all", "Tất cả") };
            }
        }

        /// <summary>
        /// Reports whether the string holds any precomposed Hangul syllable, the Unicode range
        /// U+AC00 to U+D7A3. The seeding loops use it to leave out items whose names contain such
        /// text.
        /// </summary>
        static bool ContainsHangul(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c >= 0xAC00 && c <= 0xD7A3) return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an item definition to a class key and a type key by testing its lower-cased subType
        /// in a fixed order, so the first match wins. It returns false only for a null def, which
        /// leaves etc/other in the outputs; every other def returns true, falling back to etc/other
        /// when nothing matches.
        /// </summary>
        static bool ClassifyItemForStallNetwork(RensarenGameItemDef def, out string classKey, out string typeKey)
        {
            classKey = "etc";
            typeKey = "other";
            if (def == null) return false;

            string raw = (def.subType ?? "").Trim();
            string st = raw.ToLowerInvariant();
            string code = (def.code ?? "").ToUpperInvariant();

            // Equipment rules depend on race: race 0 yields ch_ classes, race 1 yields eu_
            // classes, and any other race skips straight to the shared rules below. A race 0 item
            // with subType "staff" therefore finds no weapon match here.
            if (def.race == 0)
            {
                if (st == "sword" || st == "blade" || st == "spear" || st == "tblade" || st == "bow" || st == "shield")
                {
                    classKey = "ch_weapon"; typeKey = st; return true;
                }
                if (st == "heavy" || st == "light" || st == "clothes")
                {
                    classKey = "ch_armor"; typeKey = st; return true;
                }
                if (st == "ring" || st == "earring" || st == "necklace")
                {
                    classKey = "ch_acc"; typeKey = st; return true;
                }
            }
            else if (def.race == 1)
            {
                if (st == "sword" || st == "tsword" || st == "axe" || st == "dagger" || st == "crossbow" || st == "tstaff" || st == "harp" || st == "shield")
                {
                    classKey = "eu_weapon"; typeKey = st; return true;
                }
                // "staff" and "darkstaff" are folded into the c_rod and w_rod type keys, so race 1
                // items with either spelling land under the same filter entry.
                if (st == "c_rod" || st == "staff")
                {
                    classKey = "eu_weapon"; typeKey = "c_rod"; return true;
                }
                if (st == "w_rod" || st == "darkstaff")
                {
                    classKey = "eu_weapon"; typeKey = "w_rod"; return true;
                }
                if (st == "heavy" || st == "light" || st == "clothes")
                {
                    classKey = "eu_armor"; typeKey = st; return true;
                }
                if (st == "ring" || st == "earring" || st == "necklace")
                {
                    classKey = "eu_acc"; typeKey = st; return true;
                }
            }

            // Luyện kim phổ biến
            if (st.StartsWith("elixir_")) { classKey = "alchemy"; typeKey = "elixir"; return true; }
            // Prefix tests run before the consumable checks, so any subType beginning with
            // "stone_" is filed under alchemy.
            if (st.StartsWith("stone_")) { classKey = "alchemy"; typeKey = "stone"; return true; }
            if (st.StartsWith("lucky_powder")) { classKey = "alchemy"; typeKey = "lucky_powder"; return true; }
            // An "etc" subType counts as alchemy material only when the upper-cased code contains
            // one of these fragments or the name contains the given phrase, ignoring case. Because
            // this test comes before the race 1 "etc" rule further down, a race 1 "etc" item with
            // a REINFORCE code becomes alchemy/material, not costume/trade.
            if (st == "etc" && (code.Contains("ARCHEMY") || code.Contains("RONDO") || code.Contains("REINFORCE") || (def.name != null && def.name.IndexOf("Phân Rã", StringComparison.OrdinalIgnoreCase) >= 0)))
            {
                classKey = "alchemy"; typeKey = "material"; return true;
            }

            // Vật phẩm tiêu hao
            if (st == "hp" || st == "mp" || st == "vigor" || st == "pill" || st == "return" || st == "speed")
            {
                classKey = "articles"; typeKey = st; return true;
            }
            // Arrows and bolts share the single "ammo" type key, which is the key listed under
            // "articles".
            if (st == "arrow" || st == "bolt")
            {
                classKey = "articles"; typeKey = "ammo"; return true;
            }

            // Linh thú & Thức ăn
            if (st == "attack_pet" || st == "grab_pet" || st == "mount_pet" || st == "pet_food")
            {
                classKey = "cos"; typeKey = st; return true;
            }

            // Costume ("flag" và "guild" cùng nhóm cờ bang).
            if (st == "avatar" || st == "nasrun" || st == "trade")
            {
                classKey = "costume"; typeKey = st; return true;
            }
            if (st == "flag" || st == "guild")
            {
                classKey = "costume"; typeKey = "guild"; return true;
            }
            // Any "etc" item of race 1 that the alchemy rule did not take is filed as a costume
            // trade good.
            if (st == "etc" && def.race == 1)
            {
                classKey = "costume"; typeKey = "trade"; return true;
            }

            // The talisman test uses the untrimmed-case raw subType with a case-insensitive
            // comparison, so "theme_god_x" matches as well.
            if (raw.StartsWith("THEME_GOD_", StringComparison.OrdinalIgnoreCase))
            {
                classKey = "etc"; typeKey = "talisman"; return true;
            }

            classKey = "etc"; typeKey = "other"; return true;
        }

        /// <summary>
        /// Linear search of StallNetClasses by key; an unknown key gets the same label as the "all"
        /// filter entry.
        /// </summary>
        static string GetStallNetClassLabel(string key)
        {
            for (int i = 0; i < StallNetClasses.Length; i++)
                if (StallNetClasses[i].Item1 == key) return StallNetClasses[i].Item2;
            return "Tất cả";
        }

        /// <summary>
        /// Rebuilds the type list for the class on each call and searches it by key, falling back
        /// to the "all" label when the type key is not found.
        /// </summary>
        static string GetStallNetTypeLabel(string classKey, string typeKey)
        {
            var list = GetStallNetTypesForClass(classKey);
            for (int i = 0; i < list.Length; i++)
                if (list[i].key == typeKey) return list[i].label;
            return "Tất cả";
        }

        /// <summary>
        /// Chooses a text colour by price band, using inclusive lower bounds at 100,000, 1,000,000
        /// and 10,000,000. For example 1,500,000 gets the second colour and 99,999 gets the
        /// near-white default.
        /// </summary>
        static Color GetSilkroadPriceColor(long price)
        {
            if (price >= 10000000L) return new Color(1f, 0.56f, 0.28f, 1f);
            if (price >= 1000000L) return new Color(1f, 0.85f, 0.34f, 1f);
            if (price >= 100000L) return new Color(1f, 0.96f, 0.64f, 1f);
            return new Color(0.95f, 0.96f, 0.98f, 1f);
        }

        /// <summary>
        /// Builds Unity rich-text lines for one offer, reading stats from def and option level,
        /// seller and price from offer; both arguments are dereferenced and must be non-null.
        /// </summary>
        static string BuildStallNetTooltipBody(MarketOffer offer, RensarenGameItemDef def)
        {
            var sb = new System.Text.StringBuilder();
            string rName = def.race == 0 ? "Trung Hoa" : (def.race == 1 ? "Châu Âu" : "Chung");
            string gen = def.reqGender == 0 ? " • Nam" : (def.reqGender == 1 ? " • Nữ" : "");
            // Uses the offer's degree when it is positive and otherwise the definition's degree,
            // never showing less than 1.
            int itemDegree = Mathf.Max(1, offer.degree > 0 ? offer.degree : def.degree);

            // Seal tiers 1 to 3 each get a coloured heading line; tier 0 or any other value adds
            // no heading.
            string sealTag = def.sealTier == 3
                ? "<color=#ffd855><b>Nhật Ấn (Seal of Sun)</b></color>\n"
                : def.sealTier == 2
                    ? "<color=#e898ff><b>Nguyệt Ấn (Seal of Moon)</b></color>\n"
                    : def.sealTier == 1
                        ? "<color=#80e8ff><b>Khuê Ấn (Seal of Star)</b></color>\n"
                        : "";

            sb.Append(sealTag);
            sb.Append($"<color=#d0d8e4>Bậc {itemDegree} • Yêu cầu Cấp {Mathf.Max(1, def.reqLevel)} • {rName}{gen}</color>\n");

            int optLv = offer.optLevel;
            if (def.phyAtkMax > 0)
            {
                // The bonus per option level is phyAtkInc when positive, otherwise 6% of
                // phyAtkMax, with a floor of 3. For example phyAtkMax 200, phyAtkInc 0 and
                // optLevel 4 give max(3, 12) × 4 = 48, added to both ends of the range.
                int scale = Mathf.RoundToInt(optLv * Mathf.Max(3f, def.phyAtkInc > 0 ? def.phyAtkInc : def.phyAtkMax * 0.06f));
                sb.Append($"Công vật lý: <color=#ffffff>{def.phyAtkMin + scale} ~ {def.phyAtkMax + scale}</color>\n");
            }
            if (def.magAtkMax > 0)
            {
                int scale = Mathf.RoundToInt(optLv * Mathf.Max(3f, def.magAtkInc > 0 ? def.magAtkInc : def.magAtkMax * 0.06f));
                sb.Append($"Công phép thuật: <color=#88d8ff>{def.magAtkMin + scale} ~ {def.magAtkMax + scale}</color>\n");
            }
            if (def.phyDef > 0 || def.magDef > 0)
            {
                // Defence uses the same scaling with a floor of 2. Both bonuses are computed even
                // when only one defence value is shown.
                int pd = Mathf.RoundToInt(optLv * Mathf.Max(2f, def.phyDefInc > 0 ? def.phyDefInc : def.phyDef * 0.06f));
                int md = Mathf.RoundToInt(optLv * Mathf.Max(2f, def.magDefInc > 0 ? def.magDefInc : def.magDef * 0.06f));
                if (def.phyDef > 0) sb.Append($"Thủ vật lý: <color=#ffffff>{def.phyDef + pd}</color>  ");
                if (def.magDef > 0) sb.Append($"Thủ phép thuật: <color=#88d8ff>{def.magDef + md}</color>");
                sb.Append("\n");
            }

            // Hit rate and parry get a flat +1 per option level, while block ratio and crit are
            // shown unchanged.
            if (def.hitRate > 0) sb.Append($"Tỷ lệ đánh trúng: {def.hitRate + optLv}  ");
            if (def.parryRate > 0) sb.Append($"Né tránh: {def.parryRate + optLv}  ");
            if (def.blockRatio > 0) sb.Append($"Tỷ lệ đỡ đòn: {def.blockRatio}%  ");
            if (def.critRate > 0) sb.Append($"Chí mạng: {def.critRate}");
            // A newline closes the secondary stat line only when at least one of those four stats
            // was written.
            if (def.hitRate > 0 || def.parryRate > 0 || def.blockRatio > 0 || def.critRate > 0) sb.Append("\n");

            // The maximum shown is never below the current durability, even if durabilityMax is
            // smaller or zero.
            if (def.durability > 0) sb.Append($"Độ bền: {def.durability}/{Mathf.Max(def.durability, def.durabilityMax)}\n");
            if (!string.IsNullOrEmpty(def.desc)) sb.Append($"<color=#b8c4d4>{def.desc}</color>\n");

            sb.Append($"<color=#efdaa4>Người bán:</color> <b>{offer.seller}</b> ({offer.city})\n");
            // Lots of more than one unit also show a per-unit price, the total divided by count.
            // For example 185,000 for 5 shows 37,000 per unit.
            if (offer.count > 1)
            {
                sb.Append($"<color=#efdaa4>Giá lô ({offer.count} cái):</color> <color=#ffd866><b>{offer.goldPrice:N0} Vàng</b></color> ({(offer.goldPrice / offer.count):N0}/cái)\n");
            }
            else
            {
                sb.Append($"<color=#efdaa4>Giá bán:</color> <color=#ffd866><b>{offer.goldPrice:N0} Vàng</b></color>\n");
            }

            sb.Append("<color=#88ff99>Nhấp chọn dòng rồi bấm [Mua] hoặc [Nhắn riêng]</color>");
            return sb.ToString();
        }

        /// <summary>
        /// Rebuilds _marketOffers from scratch on each call. With no database or an empty item
        /// list, it leaves the list empty and returns.
        /// </summary>
        void SeedMarketOffers()
        {
            _marketOffers.Clear();
            var wdb = RensarenWorldDatabase.Instance;
            if (wdb == null || wdb.Items == null || wdb.Items.Count == 0) return;

            int nextId = 1;
            // The fixed seed makes each run produce the same sequence of seller picks and option
            // levels as long as the same items are visited in the same order.
            var rng = new System.Random(169841);

            // Tên người bán phổ biến
            var chSellers = new[]
            {
                ("ThợRèn_TrườngAn", "Trường An"),
                ("LongKiếm_VN",      "Trường An"),
                ("BạchHổ_ĐônHoàng",  "Đôn Hoàng"),
                ("GiảKimSư_HòaĐiền", "Hòa Điền"),
                ("ThiênLong_RENSAREN",    "Hòa Điền"),
                ("HuyềnVũ_TơLụa",   "Trường An"),
                ("PhiThiên_ThươngGia","Đôn Hoàng"),
                ("TửThần_HòaĐiền",  "Hòa Điền")
            };
            // The last European seller depends on RensarenWorldDatabase.IsCityAllowed(40), so the
            // seller pool always has six entries either way.
            var euSellers = new[]
            {
                ("Ares_Constantinople", "Constantinople"),
                ("Athena_EU",           "Constantinople"),
                ("Valhalla_Market",     "Samarkand"),
                ("SeraCleric_Shop",     "Constantinople"),
                ("ZephyrBard_EU",       "Samarkand"),
                RensarenWorldDatabase.IsCityAllowed(40) ? ("Alexandria_Trader", "Alexandria") : ("Khotan_Caravan", "Hòa Điền")
            };

            // Creates one offer, picking a random seller from the European list for race 1 and
            // from the Chinese list otherwise, and classifying the item again. A null def adds
            // nothing and does not advance nextId, so offer ids stay consecutive.
            void Add(RensarenGameItemDef def, int count, long total, int opt = 0, bool tipReq = false)
            {
                if (def == null) return;
                var sellerInfo = def.race == 1 ? euSellers[rng.Next(euSellers.Length)] : chSellers[rng.Next(chSellers.Length)];
                ClassifyItemForStallNetwork(def, out var cKey, out var tKey);
                _marketOffers.Add(new MarketOffer
                {
                    offerId = nextId++,
                    itemId = def.id,
                    classKey = cKey,
                    typeKey = tKey,
                    seller = sellerInfo.Item1,
                    city = sellerInfo.Item2,
                    count = count,
                    goldPrice = total,
                    degree = Mathf.Max(1, def.degree),
                    reqLevel = Mathf.Max(1, def.reqLevel),
                    optLevel = opt
                });
            }

            // Looks up an item by code and adds it. Since Add ignores null, a code missing from
            // the database silently yields no offer.
            void AddByCode(string itemCode, int count, long total, int opt = 0, bool tipReq = false)
            {
                Add(wdb.GetItemByCode(itemCode), count, total, opt, tipReq);
            }

            // Công thức Rèn
            AddByCode("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_WEAPON_B", 5, 185000L, 0, false);
            AddByCode("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ARMOR_B", 5, 125000L, 0, false);
            AddByCode("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_SHIELD_B", 5, 110000L, 0, false);
            AddByCode("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ACCESSORY_B", 5, 135000L, 0, false);
            // The code suffix is ActiveMaxDegree as two digits, so a max degree of 8 looks up a
            // code ending in "_08".
            AddByCode($"ITEM_ETC_ARCHEMY_REINFORCE_PROB_UP_A_{RensarenWorldDatabase.ActiveMaxDegree:00}", 10, 150000L, 0, false);

            // 1) Cục Đá Phép Thuật (Luyện kim)
            foreach (var d in wdb.Items)
            {
                // Null items, items with no subType and items whose names contain Hangul are
                // skipped here and in the next two loops.
                if (d == null || string.IsNullOrEmpty(d.subType) || ContainsHangul(d.name)) continue;
                string sub = d.subType.ToLowerInvariant();
                if (sub.StartsWith("stone_"))
                {
                    // Immortal and astral stones sell singly at 450,000. Other stones sell in lots
                    // of 3 at 85,000 each, for a total of 255,000.
                    long unit = (sub == "stone_immortal" || sub == "stone_astral") ? 450000L : 85000L;
                    int count = (sub == "stone_immortal" || sub == "stone_astral") ? 1 : 3;
                    Add(d, count, unit * count, 0, rng.Next(2) == 1);
                }
            }

            // 2) Vật phẩm tiêu hao (3 mỗi loại)
            int[] hpMpVigorPillCount = new int[7]; // 0:hp, 1:mp, 2:vigor, 3:pill, 4:return, 5:speed, 6:ammo
            foreach (var d in wdb.Items)
            {
                if (d == null || string.IsNullOrEmpty(d.subType) || ContainsHangul(d.name)) continue;
                string sub = d.subType.ToLowerInvariant();
                int slot;
                switch (sub)
                {
                    case "hp": slot = 0; break;
                    case "mp": slot = 1; break;
                    case "vigor": slot = 2; break;
                    case "pill": slot = 3; break;
                    case "return": slot = 4; break;
                    case "speed": slot = 5; break;
                    case "arrow":
                    case "bolt": slot = 6; break;
                    default: slot = -1; break;
                }
                if (slot >= 0 && hpMpVigorPillCount[slot] < 3)
                {
                    hpMpVigorPillCount[slot]++;
                    // Lot size is 250 for ammo, 10 for return and speed items, and 50 for the
                    // rest.
                    int q = (sub == "arrow" || sub == "bolt") ? 250 : (sub == "return" || sub == "speed") ? 10 : 50;
                    // The unit price is the item's own price when positive, otherwise 350, and
                    // never below 80. The total takes 8% off and truncates: price 120 in a lot of
                    // 50 gives 120 × 50 × 0.92 = 5,520.
                    long unit = Math.Max(80L, d.price > 0 ? d.price : 350L);
                    Add(d, q, (long)(unit * q * 0.92), 0, slot == 6 && sub == "bolt");
                }
            }

            // 3) Linh thú, Costume, Cờ bang, Đi buôn
            int petCount = 0, avatarCount = 0, demonCount = 0, flagCount = 0, tradeCount = 0, etcTalismanCount = 0;
            // The else-if chain puts each item in at most one branch. Once a branch's cap is
            // reached, later items of that subType are skipped and are not tried in the other
            // branches.
            foreach (var d in wdb.Items)
            {
                if (d == null || string.IsNullOrEmpty(d.subType) || ContainsHangul(d.name)) continue;
                string sub = d.subType.ToLowerInvariant();

                // The four pet subtypes share one cap of 10 offers. The price passed is the lot
                // total, so 20 pet food sell for 45,000 together.
                if ((sub == "attack_pet" || sub == "grab_pet" || sub == "mount_pet" || sub == "pet_food") && petCount < 10)
                {
                    petCount++;
                    long pUnit = sub == "pet_food" ? 45000L : sub == "mount_pet" ? 480000L : 360000L;
                    Add(d, sub == "pet_food" ? 20 : 1, pUnit, 0, rng.Next(2) == 1);
                }
                else if (sub == "avatar" && avatarCount < 8)
                {
                    avatarCount++;
                    // Prices rise with each avatar listed: the first costs 845,000 and the eighth
                    // 1,300,000.
                    Add(d, 1, 780000L + (avatarCount * 65000L), 0, true);
                }
                else if (sub == "nasrun" && demonCount < 4)
                {
                    demonCount++;
                    Add(d, 1, 2200000L + (demonCount * 150000L), 0, true);
                }
                else if ((sub == "flag" || sub == "guild") && flagCount < 6)
                {
                    flagCount++;
                    // Flags and guild items share a cap of six. A flag sells singly for 1,500,000,
                    // while a guild item sells as a lot of 5 for 180,000.
                    Add(d, sub == "flag" ? 1 : 5, sub == "flag" ? 1500000L : 180000L, 0, d.race == 1);
                }
                else if (sub == "trade" && tradeCount < 6)
                {
                    tradeCount++;
                    Add(d, 20, 95000L + (tradeCount * 15000L), 0, d.race == 1);
                }
                else if (sub == "etc" && etcTalismanCount < 6)
                {
                    etcTalismanCount++;
                    // Takes the first six items whose subType is "etc", priced 77,000 for the
                    // first lot of 10 and rising by 12,000 each time.
                    Add(d, 10, 65000L + (etcTalismanCount * 12000L), 0, d.race == 1);
                }
            }

            // Thêm tối đa 3 vật phẩm mỗi Theme Collection Book
            foreach (var b in wdb.CollectionBooks)
            {
                if (b?.items == null) continue;
                // Walks each book's entries until three usable items are added. added only grows
                // when an item resolves and its name has no Hangul, so skipped entries do not use
                // up the allowance, and the three prices come to 120,000, 175,000 and 230,000.
                for (int i = 0, added = 0; i < b.items.Length && added < 3; i++)
                {
                    var idef = wdb.GetItem(b.items[i].itemId);
                    if (idef != null && !ContainsHangul(idef.name))
                    {
                        Add(idef, 1, 120000L + (added * 55000L), 0, true);
                        added++;
                    }
                }
            }

            // 4) Trang bị theo bậc
            int activeMax = RensarenWorldDatabase.ActiveMaxDegree;
            var equipMap = new Dictionary<string, List<RensarenGameItemDef>>(StringComparer.OrdinalIgnoreCase);
            foreach (var d in wdb.Items)
            {
                // Only race 0 or 1 items with a degree from 1 to ActiveMaxDegree, a non-empty icon
                // and no Hangul in the name go into equipment grouping.
                if (d == null || (d.race != 0 && d.race != 1)) continue;
                if (d.degree < 1 || d.degree > activeMax || string.IsNullOrEmpty(d.icon) || ContainsHangul(d.name)) continue;
                ClassifyItemForStallNetwork(d, out string cKey, out string tKey);
                if (cKey != "ch_weapon" && cKey != "ch_armor" && cKey != "ch_acc" && cKey != "eu_weapon" && cKey != "eu_armor" && cKey != "eu_acc") continue;

                // Groups equipment by class, type and degree, as in "ch_weapon|sword|3". The
                // case-insensitive comparer merges keys that differ only in letter case.
                string key = $"{cKey}|{tKey}|{d.degree}";
                if (!equipMap.TryGetValue(key, out var lst)) { lst = new List<RensarenGameItemDef>(); equipMap[key] = lst; }
                lst.Add(d);
            }

            int[] showcaseDegrees = { 1, 3, 5, 7, 8, 9, 10, 11 };
            foreach (var kv in equipMap)
            {
                string[] sp = kv.Key.Split('|');
                string classKey = sp[0];
                int degree = int.Parse(sp[2]);
                // A degree is kept when it is in showcaseDegrees or is even. Every degree from 1
                // to 11 passes, while odd degrees above 11, such as 13, are dropped.
                if (Array.IndexOf(showcaseDegrees, degree) < 0 && (degree % 2 != 0)) continue;

                var group = kv.Value;
                bool isEu = classKey.StartsWith("eu_");

                RensarenGameItemDef basicDef = null;
                RensarenGameItemDef sealDef = null;
                for (int i = 0; i < group.Count; i++)
                {
                    var d = group[i];
                    // sealDef becomes the item with the highest seal tier, and the first one seen
                    // wins ties because the comparison is strict. basicDef is the first unsealed
                    // item in group order.
                    if (d.sealTier > 0) { if (sealDef == null || d.sealTier > sealDef.sealTier) sealDef = d; }
                    if (d.sealTier == 0 && basicDef == null) basicDef = d;
                }

                // Giá cơ bản theo bậc
                long baseTierPrice = (long)Mathf.Pow(degree, 2.35f) * 3200L;

                // An unsealed item is listed for degrees up to 9, and above that only when the
                // group has no sealed item.
                if (basicDef != null && (degree <= 9 || sealDef == null))
                {
                    // Random.Next excludes its upper bound, so the option level is 3 to 5 from
                    // degree 7 up and 0 to 3 below.
                    int opt = degree >= 7 ? rng.Next(3, 6) : rng.Next(0, 4);
                    // Each option level adds 24% before the price is rounded down to a multiple of
                    // 1,000, with a minimum of 2,500. For example degree 1, price 0 and option 2
                    // give 3,200 × 148 / 100 = 4,736, which becomes 4,000.
                    long marketPrice = Math.Max(basicDef.price, baseTierPrice) * (100 + opt * 24) / 100L;
                    marketPrice = (marketPrice / 1000L) * 1000L;
                    Add(basicDef, 1, Math.Max(2500L, marketPrice), opt, isEu);
                }
                // A sealed item is listed from degree 5 up, or at any degree when its seal tier is
                // 2 or higher.
                if (sealDef != null && (degree >= 5 || sealDef.sealTier >= 2))
                {
                    int opt = sealDef.sealTier == 3 ? rng.Next(5, 9) : sealDef.sealTier == 2 ? rng.Next(4, 7) : rng.Next(3, 6);
                    long tierMult = sealDef.sealTier == 3 ? 6L : sealDef.sealTier == 2 ? 3L : 2L;
                    // Takes the larger of the item price times the tier multiplier and the tier
                    // price times twice that multiplier, adds 22% per option level, and rounds
                    // down to a multiple of 5,000 with a floor of 35,000. For example degree 5,
                    // tier 1, price 0 and option 3 give 137,600 × 4 = 550,400, then × 166 / 100 =
                    // 913,664, which becomes 910,000.
                    long marketPrice = Math.Max(sealDef.price * tierMult, baseTierPrice * tierMult * 2L) * (100 + opt * 22) / 100L;
                    marketPrice = (marketPrice / 5000L) * 5000L;
                    Add(sealDef, 1, Math.Max(35000L, marketPrice), opt, isEu);
                }
            }
        }

        /// <summary>
        /// Styles a panel that must already have an Image component on rt. It tiles a shared
        /// background sprite when that sprite loads and otherwise falls back to a flat dark fill;
        /// darkFill only changes the tint of the tiled sprite.
        /// </summary>
        void AddBlackSquarePanel(RectTransform rt, bool darkFill = true)
        {
            var im = rt.GetComponent<Image>();
            var tile = UiSp("interface/ifcommon/bg_tile/com_bg_tile_e.png");
            if (tile != null)
            {
                im.sprite = tile;
                im.type = Image.Type.Tiled;
                im.color = darkFill ? new Color(0.88f, 0.9f, 0.92f, 0.98f) : Color.white;
            }
            else
            {
                im.color = new Color(0.03f, 0.035f, 0.045f, 0.98f);
            }
            // The border is added in both cases, after the fill has been chosen.
            _hud.AddGoldBorder(rt, new Color(0.38f, 0.4f, 0.42f, 0.92f));
        }
    }
}

/*
 * Builds Vietnamese display text for skill definitions: a weapon-requirement label, a skill-kind
 * label, a pipe-separated stat line and a target-scope label. All four methods are static and keep
 * no state. FormatSkillStatsVi does most of the work. It reads a RensarenSkillDef field by field
 * and adds one fragment for each stat that is set. For chained skills it follows chainNextId
 * through RensarenWorldDatabase.Instance to sum damage and to find the strongest debuffs. If no
 * fragment applies, it falls back to FormatSkillTypeVi, so a non-null skill never gets an empty
 * stat line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Maps two weapon type codes to names and joins them. Codes outside 2..15 map to the empty
        /// string, so they drop out of the result rather than showing as a blank.
        /// </summary>
        public static string FormatWeaponReqVi(int w1, int w2)
        {
            // The lookup is a local delegate that is built again on every call. It holds no state,
            // so the two lookups below are independent.
            Func<int, string> GetReqWpName = delegate(int type) {
                switch(type)
                {
                    case 2: return "Kiếm";
                    case 3: return "Đao";
                    case 4: return "Thương";
                    case 5: return "Đại đao";
                    case 6: return "Cung";
                    case 7: return "Kiếm 1 tay";
                    case 8: return "Đại kiếm 2 tay";
                    case 9: return "Song rìu";
                    case 10: return "Trượng Thuật Sĩ";
                    case 11: return "Quyền trượng 2 tay";
                    case 12: return "Nỏ";
                    case 13: return "Đoản đao";
                    case 14: return "Đàn Hạc";
                    case 15: return "Trượng Mục Sư";
                    default: return "";
                }
            };

            string s1 = GetReqWpName(w1);
            string s2 = GetReqWpName(w2);

            // Two known, different names are joined with " / ", so (2, 6) gives "Kiếm / Cung". The
            // same code twice, such as (2, 2), fails the s1 != s2 test and falls through to the
            // single-name branch.
            if (!string.IsNullOrEmpty(s1) && !string.IsNullOrEmpty(s2) && s1 != s2)
                return s1 + " / " + s2;
            if (!string.IsNullOrEmpty(s1)) return s1;
            if (!string.IsNullOrEmpty(s2)) return s2;
            // Reached only when neither code is known, for example (0, 0), and then returns the
            // catch-all weapon label.
            return "Mọi vũ khí";
        }

        /// <summary>Kiểu kỹ năng tiếng Việt theo skillType / subKind / statusEffect.</summary>
        public static string FormatSkillTypeVi(RensarenSkillDef sk)
        {
            // A null skill gets the generic label instead of throwing. FormatSkillStatsVi relies
            // on this method always returning a non-empty string as its fallback.
            if (sk == null) return "Kỹ năng";
            // skillType is checked before subKind, so a passive or imbue skill never gets a
            // subKind label. These comparisons use ==, so they are exact and case-sensitive.
            if (sk.skillType == "passive") return "Bị động";
            if (sk.skillType == "imbue") return "Cường hóa vũ khí";
            // A null or unmatched subKind matches no case and drops through to the attack label at
            // the end.
            switch (sk.subKind)
            {
                case "cure": return "Giải độc / Thanh tẩy";
                case "resurrect": return "Hồi sinh";
                case "mp_shield": return "Khiên hấp thụ Nội lực";
                case "stealth": return "Ẩn thân";
                case "teleport": return "Dịch chuyển";
                case "speed": return "Tăng tốc độ";
                case "wall": return "Tường chắn phép";
                case "trap": return "Đặt bẫy";
                case "detect": return "Dò tìm ẩn thân";
                case "summon_hawk": return "Triệu hồi Ưng";
                case "charge": return "Lao tới / Đột kích";
                case "taunt": return "Khiêu khích";
                case "aggro_drop": return "Giảm / Xóa thù hận";
                case "noise": return "Hộ thể chống quái chủ động";
                case "disguise": return "Ngụy trang / Ẩn danh";
                case "dance": return "Vũ điệu hỗ trợ";
                case "hp_drain": return "Hút Sinh lực";
                case "mp_drain": return "Hút Nội lực";
                // Only debuff looks at statusEffect, compared without regard to case, so "Root"
                // and "root" both choose the root wording.
                case "debuff":
                    return string.Equals(sk.statusEffect, "root", StringComparison.OrdinalIgnoreCase)
                        ? "Khống chế (Trói chân)" : "Nguyền rủa / Khống chế";
                case "dot_curse": return "Nguyền rủa / Sát thương duy trì";
                case "dot_field": return "Vùng sát thương duy trì";
                case "heal": return "Chữa trị / Hồi phục";
                case "buff": return "Hỗ trợ / Tăng cường";
            }
            // Every skill not matched above is labelled an attack, magic or physical according to
            // isMagic.
            return sk.isMagic ? "Tấn công Phép" : "Tấn công Vật lý";
        }

        /// <summary>Dòng chỉ số đầy đủ (Tiếng Việt) trong bảng Kỹ năng và tooltip Trang bị.</summary>
        public static string FormatSkillStatsVi(RensarenSkillDef sk, bool includeStatus = true)
        {
            // Unlike FormatSkillTypeVi, a null skill gives an empty string here, not a label.
            if (sk == null) return "";
            // Fragments are added in the fixed order of the checks below, and that order is the
            // display order of the final " | " join.
            List<string> parts = new List<string>(8);
            // The damage fragment needs both an attack skill type and a positive damage factor.
            // Cost, heal and buff fragments after this block apply to every skill type.
            if (sk.skillType == "attack" && sk.dmgFactorPct > 0)
            {
                // The bonus range appears only when maxBonusDmg is positive. For example, min 10
                // and max 20 give " (+10~20)".
                string bonusStr = sk.maxBonusDmg > 0 ? string.Format(" (+{0}~{1})", sk.minBonusDmg, sk.maxBonusDmg) : "";
                string dmgStr;
                // Bow chain kits are detected by mastery 259 together with a baseCode containing
                // BOW_CHAIN_. They sum arrows over up to 6, while the generic chain branch below
                // allows 12.
                bool isChainkit = (sk.masteryId == 259
                                   && sk.baseCode != null
                                   && sk.baseCode.IndexOf("BOW_CHAIN_", System.StringComparison.OrdinalIgnoreCase) >= 0);
                if (isChainkit)
                {
                    RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
                    // Each link adds its factor times max(1, hitCount). Trace: the own skill has
                    // 100% and 2 hits, so total is 200 and lo is 2. A link with 80% and 1 hit then
                    // gives total 280 and lo 3, shown as "280% (3 mũi tên)".
                    int n      = Mathf.Max(1, sk.hitCount);
                    int total  = sk.dmgFactorPct * n;
                    int lo     = n;
                    int nextId = sk.chainNextId;
                    // HashSet.Add returns false if id already seen,
                    // so revisited links terminate without burning the 6-link cap.
                    HashSet<int> seen = new HashSet<int>();
                    seen.Add(sk.id);
                    // The cap is tested before a link is added, so a multi-hit link can push the
                    // count past 6. For example, 5 arrows plus a 3-hit link gives 8.
                    while (nextId > 0 && lo < 6 && seen.Add(nextId))
                    {
                        // If the database instance is null, nx is null and the loop breaks. The
                        // fragment then shows only the skill's own hits.
                        RensarenSkillDef nx = db?.GetSkill(nextId);
                        if (nx == null) break;
                        int ln = Mathf.Max(1, nx.hitCount);
                        total += nx.dmgFactorPct * ln;
                        lo    += ln;
                        nextId = nx.chainNextId;
                    }
                    // This branch always shows the arrow count, even when it is 1.
                    dmgStr = string.Format("{0}% ({1} mũi tên)", total, lo);
                }
                else if (sk.chainNextId > 0)
                {
                    // Same summing walk as the bow branch, but it counts hits and stops at 12.
                    RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
                    int n      = Mathf.Max(1, sk.hitCount);
                    int total  = sk.dmgFactorPct * n;
                    int hits   = n;
                    int nextId = sk.chainNextId;
                    // HashSet.Add returns false if id already seen,
                    // so revisited links terminate without burning the 12-link cap.
                    HashSet<int> seen = new HashSet<int>();
                    seen.Add(sk.id);
                    while (nextId > 0 && hits < 12 && seen.Add(nextId))
                    {
                        RensarenSkillDef nx = db?.GetSkill(nextId);
                        if (nx == null) break;
                        int ln = Mathf.Max(1, nx.hitCount);
                        total += nx.dmgFactorPct * ln;
                        hits  += ln;
                        nextId = nx.chainNextId;
                    }
                    // With a single hit, total equals the own factor, so the plain percentage is
                    // shown without a hit count.
                    dmgStr = hits > 1
                        ? string.Format("{0}% ({1} đòn)", total, hits)
                        : string.Format("{0}%", sk.dmgFactorPct);
                }
                else
                {
                    // Unchained skills show their own hit count as a suffix, for example 150% with
                    // 3 hits gives "150% x3".
                    string hitsStr = sk.hitCount > 1 ? string.Format(" x{0}", sk.hitCount) : "";
                    dmgStr = string.Format("{0}%{1}", sk.dmgFactorPct, hitsStr);
                }
                string downMulStr;
                // The knockdown multiplier shows when the skill requires knockdown, or for mastery
                // 257 when code (not baseCode) contains DOWNATTACK.
                bool showDownMul = sk.reqKnockdown || (sk.masteryId == 257
                    && sk.code != null && sk.code.IndexOf("DOWNATTACK", System.StringComparison.OrdinalIgnoreCase) >= 0);
                if (showDownMul)
                {
                    // A stored downBonusPct of 105 or more is used directly, so 130 gives x1.3.
                    // Otherwise the value is 1.25 for a baseCode ending in "_A" (a case-sensitive
                    // test) and 1.5 for all others. The 0.## format prints 1.5, not 1.50.
                    float dmulTag = sk.downBonusPct >= 105 ? sk.downBonusPct / 100f
                        : (sk.baseCode != null && sk.baseCode.EndsWith("_A")) ? 1.25f : 1.5f;
                    // The "requires knockdown" prefix inside the bracket depends only on
                    // reqKnockdown, so DOWNATTACK skills without it show the multiplier alone.
                    downMulStr = string.Format(" [{0}Hạ Gục x{1:0.##}]",
                        sk.reqKnockdown ? "Cần Ngã | " : "", dmulTag);
                }
                else downMulStr = "";
                // This is always the first fragment for attack skills, because nothing is added to
                // parts before it.
                parts.Add("Sát thương " + dmgStr + bonusStr + downMulStr);
                // SPECIAL_ skills: derive targets, spread penalty and radius from the code when the DB lacks them.
                if (sk.masteryId == 257 && sk.baseCode != null
                    && sk.baseCode.IndexOf("SPECIAL_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Suffixes _B and _D choose the simultaneous-hit wording. Every other SPECIAL_
                    // suffix gets the sequential-pierce wording.
                    bool chain = sk.baseCode.EndsWith("_B", System.StringComparison.OrdinalIgnoreCase)
                              || sk.baseCode.EndsWith("_D", System.StringComparison.OrdinalIgnoreCase);
                    // A stored maxTargets above 1 wins. Otherwise the default is 4 targets for _D
                    // and 3 for all others.
                    int tgts = (sk.maxTargets > 1) ? sk.maxTargets : (sk.baseCode.EndsWith("_D", System.StringComparison.OrdinalIgnoreCase) ? 4 : 3);
                    // A positive stored secondaryDmgPct wins. Otherwise the default is 25 for _C,
                    // 30 for _D and 35 for all others, and it is shown as a penalty per jump or
                    // per target.
                    int sec = (sk.secondaryDmgPct > 0) ? sk.secondaryDmgPct
                              : (sk.baseCode.EndsWith("_C", System.StringComparison.OrdinalIgnoreCase) ? 25
                              : (sk.baseCode.EndsWith("_D", System.StringComparison.OrdinalIgnoreCase) ? 30 : 35));
                    // An aoeRadius of 1 or less counts as unset. A stored radius of 200 would show
                    // as 20m.
                    float rm = (sk.aoeRadius > 1f) ? sk.aoeRadius * 0.1f : 150f * 0.1f; // default range=150 → 15.0m
                    // The simultaneous wording prints the target count twice, once as the number
                    // of swords and once as the number of targets.
                    parts.Add(chain ? string.Format("Đồng loạt {0} kiếm ({1} mục tiêu, {2:0.#}m, -{3}%)", tgts, tgts, rm, sec)
                                    : string.Format("Xuyên nối tiếp {0} mục tiêu ({1:0.#}m, -{2}%/lần)", tgts, rm, sec));
                }
            }
            // HP cost and max-HP penalty are listed for any skill that sets them, whether or not
            // it deals damage.
            if (sk.hpCostPct > 0)
                parts.Add(string.Format("Tiêu hao {0}% Sinh lực", sk.hpCostPct));
            if (sk.hpPctPenalty > 0)
                parts.Add(string.Format("Sinh lực tối đa -{0}%", sk.hpPctPenalty));
            // Cure skills are left out here because the cure block below shows healAmount in its
            // own wording.
            if (sk.healAmount > 0 && sk.subKind != "cure")
            {
                // The three mastery-276 cases are tested in order by baseCode substring, and the
                // first match wins. Other heals take the plain line at the end.
                if (sk.masteryId == 276
                    && sk.baseCode != null
                    && sk.baseCode.IndexOf("WATER_HARMONY_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string tg = sk.noiseProtectTier >= 3 ? " (Thường & Thủ lĩnh)" : "";
                    // For this case healAmount is shown as a regen percentage, not as HP. An unset
                    // radius becomes 60, which is 6m, and a noiseProtectTier of 3 or more adds the
                    // suffix.
                    parts.Add(string.Format("Vòng Hòa Hợp {0:0.#}m | Tốc độ hồi Sinh/Nội lực +{1}% | Chống quái ≤Cấp {2}{3} chủ động",
                        (sk.aoeRadius > 1f ? sk.aoeRadius : 60f) * 0.1f, sk.healAmount, sk.resTargetMaxLv, tg));
                }
                else if (sk.masteryId == 276
                         && sk.baseCode != null
                         && sk.baseCode.IndexOf("WATER_SELFHEAL_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // N0 inserts group separators from the current culture, for example 12500
                    // shows as "12,500" under en-US.
                    parts.Add(string.Format("Hồi +{0:N0} Sinh lực (Bản thân)", sk.healAmount));
                }
                else if (sk.masteryId == 276
                         && sk.baseCode != null
                         && sk.baseCode.IndexOf("WATER_HEAL_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The chain suffix needs aoeShape "chain" and more than one target. Here
                    // secondaryDmgPct is shown as the heal percentage passed on down the chain.
                    string ch = (string.Equals(sk.aoeShape, "chain", StringComparison.OrdinalIgnoreCase) && sk.maxTargets > 1)
                        ? string.Format(" | Chuỗi {0} mục tiêu ({1:0.#}m, {2}%)", sk.maxTargets, sk.aoeRadius * 0.1f, sk.secondaryDmgPct)
                        : "";
                    parts.Add(string.Format("Hồi +{0:N0} Sinh lực (Tầm {1:0.#}m){2}", sk.healAmount, sk.range * 0.1f, ch));
                }
                else
                {
                    // The generic heal prints the raw number without N0 grouping, unlike the
                    // mastery-276 lines above.
                    parts.Add(string.Format("Hồi +{0} Sinh lực", sk.healAmount));
                }
            }
            if (sk.subKind == "cure")
            {
                // Both cureCount and curePower must be positive. Otherwise the skill drops to the
                // simple heal wording, which shows healAmount even if it is 0.
                if (sk.cureCount > 0 && sk.curePower > 0)
                {
                    // A radius above 1 picks the area wording with a max-allies count. Otherwise
                    // the single-target wording with cast range is used.
                    if (sk.aoeRadius > 1f)
                        parts.Add(string.Format("Giải {0} trạng thái xấu phạm vi {1:0.#}m (Tối đa {2} đồng đội, Cấp {3}, Bậc {4})",
                            sk.cureCount, sk.aoeRadius * 0.1f, sk.maxTargets, sk.curePower, sk.cureDegree));
                    else
                        parts.Add(string.Format("Giải {0} trạng thái xấu (Cấp {1}, Bậc {2}) | Tầm {3:0.#}m",
                            sk.cureCount, sk.curePower, sk.cureDegree, sk.range * 0.1f));
                }
                else
                {
                    parts.Add(string.Format("Giải độc +{0} Sinh lực", sk.healAmount));
                }
            }
            // A resurrect skill shows nothing here unless resTargetMaxLv is positive.
            if (sk.subKind == "resurrect" && sk.resTargetMaxLv > 0)
                parts.Add(string.Format("Hồi sinh ≤Cấp {0} (Sinh/Nội lực {1}%, Kinh nghiệm +{2}%) | Tầm {3:0.#}m",
                    sk.resTargetMaxLv, sk.resHpMpPct, sk.resExpRestorePct, sk.range * 0.1f));
            if (sk.mpShieldPct > 0) parts.Add(string.Format("Hấp thụ bằng Nội lực {0}%", sk.mpShieldPct));
            if (sk.phyAbsorbPct > 0) parts.Add(string.Format("Hấp thụ sát thương Vật lý {0}%", sk.phyAbsorbPct));
            if (sk.wallShieldHp > 0)
            {
                // A wall absorbs physical damage for mastery 273 or a baseCode containing
                // BINGBYEOK, and magic damage otherwise.
                bool wallPhy = (sk.masteryId == 273) || (sk.baseCode != null && sk.baseCode.IndexOf("BINGBYEOK", System.StringComparison.OrdinalIgnoreCase) >= 0);
                parts.Add(wallPhy ? string.Format("Hấp thụ Vật lý {0}", sk.wallShieldHp)
                                  : string.Format("Hấp thụ Phép {0}", sk.wallShieldHp));
                // A tick interval of 1000 ms or more is converted to seconds, so 2500 becomes
                // 2.5s. Anything shorter shows the 5s default.
                if (sk.wallMpDrainPerTick > 0)
                    parts.Add(string.Format("Duy trì -{0} Nội lực/{1:0.#}s", sk.wallMpDrainPerTick, sk.dotIntervalMs >= 1000 ? sk.dotIntervalMs / 1000f : 5f));
            }
            if (sk.hpPassiveBonus > 0) parts.Add(string.Format("Sinh lực +{0}", sk.hpPassiveBonus));
            if (sk.mpPassiveBonus > 0)
            {
                // Only an exact, case-sensitive "ManaRestore" switches the wording from a max-MP
                // bonus to an MP restore.
                bool isRegen = (sk.statusEffect == "ManaRestore");
                parts.Add(isRegen ? string.Format("Hồi +{0:N0} Nội lực", sk.mpPassiveBonus) : string.Format("Nội lực +{0:N0}", sk.mpPassiveBonus));
            }
            if (sk.phyDefPassiveBonus > 0) parts.Add(string.Format("Thủ Vật lý +{0}", sk.phyDefPassiveBonus));
            if (sk.defBonus != 0)
            {
                // A negative defBonus on a shield skill prints its own minus sign, so -20 gives
                // "Thủ Khiên -20%". Any other value gets an explicit "+" when positive and keeps
                // its own sign when negative.
                if (sk.defBonus < 0 && sk.reqShield) parts.Add(string.Format("Thủ Khiên {0}%", sk.defBonus));
                else parts.Add(string.Format("Thủ Vật lý {0}{1}", sk.defBonus > 0 ? "+" : "", sk.defBonus));
            }
            if (sk.magDefBonus > 0) parts.Add(string.Format("Thủ Phép +{0}", sk.magDefBonus));
            if (sk.atkBonus > 0)
            {
                // For hawk summons, atkBonus is the hawk's attack. Its interval comes from
                // dotIntervalMs when that is at least 500 ms, and is 3.5s otherwise.
                if (sk.subKind == "summon_hawk")
                {
                    float ia = sk.dotIntervalMs >= 500 ? sk.dotIntervalMs / 1000f : 3.5f;
                    parts.Add(string.Format("Ưng tấn công {0} (mỗi {1:0.#}s, tầm 10m)", sk.atkBonus, ia));
                }
                else parts.Add(sk.reqShield ? string.Format("Công Vật lý +{0}", sk.atkBonus) : string.Format("Công +{0}", sk.atkBonus));
            }
            if (sk.magAtkBonus > 0) parts.Add(string.Format("Công Phép +{0}", sk.magAtkBonus));
            // The signed format adds "+" only for positive values, so -10 prints "Vật lý -10%".
            if (sk.phyDmgBonusPct != 0) parts.Add(string.Format("Vật lý {0}{1}%", sk.phyDmgBonusPct > 0 ? "+" : "", sk.phyDmgBonusPct));
            // Mastery 514 element checks run in the order Earth, Cold, Fire, Psychic, and the
            // first substring match wins. Other masteries use the generic signed line.
            if (sk.magDmgBonusPct != 0)
            {
                // Pháp sư: dòng Tăng công phép theo hệ phép
                // (SPIRITP_EARTH/COLD/FIRE/PSYCHIC) → hiển thị kèm tên hệ.
                if (sk.masteryId == 514 && sk.baseCode != null
                    && sk.baseCode.IndexOf("SPIRITP_EARTH", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    parts.Add(string.Format("Công phép hệ Thổ +{0}%", sk.magDmgBonusPct));
                else if (sk.masteryId == 514 && sk.baseCode != null
                         && sk.baseCode.IndexOf("SPIRITP_COLD", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    parts.Add(string.Format("Công phép hệ Băng +{0}%", sk.magDmgBonusPct));
                else if (sk.masteryId == 514 && sk.baseCode != null
                         && sk.baseCode.IndexOf("SPIRITP_FIRE", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    parts.Add(string.Format("Công phép hệ Hỏa +{0}%", sk.magDmgBonusPct));
                else if (sk.masteryId == 514 && sk.baseCode != null
                         && sk.baseCode.IndexOf("SPIRITP_PSYCHIC", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    parts.Add(string.Format("Công phép hệ Lôi +{0}%", sk.magDmgBonusPct));
                else
                    parts.Add(string.Format("Phép {0}{1}%", sk.magDmgBonusPct > 0 ? "+" : "", sk.magDmgBonusPct));
            }
            // Mastery 514 gets class-scoped wording. Every other mastery gets the general
            // MP-reduction line.
            if (sk.manaReducePct > 0)
                parts.Add(sk.masteryId == 514 ? string.Format("Giảm Nội lực kỹ năng Pháp sư {0}%", sk.manaReducePct)
                    : string.Format("Giảm Nội lực {0}%", sk.manaReducePct));
            if (sk.speedBonusPct != 0) parts.Add(string.Format("Tốc {0}{1}%", sk.speedBonusPct > 0 ? "+" : "", sk.speedBonusPct));
            // Stealth and detect both reuse cureDegree as their tier number, and show nothing when
            // it is 0.
            if (sk.subKind == "stealth" && sk.cureDegree > 0) parts.Add(string.Format("Tàng hình bậc {0}", sk.cureDegree));
            if (sk.subKind == "detect" && sk.cureDegree > 0) parts.Add(string.Format("Dò tàng hình bậc {0} ({1:0.#}m)", sk.cureDegree, sk.aoeRadius * 0.1f));
            // A trap line appears only for mastery 514 with a set aoeWidth. Width is shown as the
            // trigger radius and aoeRadius as the blast radius.
            if (sk.subKind == "trap" && sk.masteryId == 514 && sk.aoeWidth > 1f)
                parts.Add(string.Format("Bẫy ẩn (kích hoạt {0:0.#}m, nổ {1:0.#}m, tối đa 1 bẫy / 30m)",
                    sk.aoeWidth * 0.1f, sk.aoeRadius * 0.1f));
            if (sk.subKind == "teleport" && sk.range > 1f)
            {
                // A PSYCHICA_TELEPORT_ baseCode on mastery 514 is shown as instant (0s). Every
                // other teleport shows a 0.5s delay.
                bool teleInstant = sk.masteryId == 514
                                   && sk.baseCode != null
                                   && sk.baseCode.IndexOf("PSYCHICA_TELEPORT_", System.StringComparison.OrdinalIgnoreCase) >= 0;
                parts.Add(teleInstant
                    ? string.Format("Dịch chuyển tức thời {0:0.#}m (0s)", sk.range * 0.1f)
                    : string.Format("Dịch chuyển {0:0.#}m (0.5s)", sk.range * 0.1f));
            }
            // An overlapSlot of 82 switches the block wording to magic block. Any other slot uses
            // plain block.
            if (sk.blockBonus > 0) parts.Add(sk.overlapSlot == 82 ? string.Format("Đỡ đòn Phép +{0}%", sk.blockBonus) : string.Format("Đỡ đòn +{0}%", sk.blockBonus));
            if (sk.critBonus > 0) parts.Add(string.Format("Chí mạng +{0}%", sk.critBonus));
            if (sk.critResistPct > 0) parts.Add(string.Format("Kháng Chí mạng +{0}%", sk.critResistPct));
            if (sk.statusResistPct > 0) parts.Add(string.Format("Kháng trạng thái +{0}%", sk.statusResistPct));
            if (sk.hitRateBonus > 0) parts.Add(string.Format("Chính xác +{0}", sk.hitRateBonus));
            if (sk.evadeBonus > 0) parts.Add(string.Format("Né +{0}", sk.evadeBonus));
            if (sk.rangeBonus > 0)
                parts.Add(sk.masteryId == 514 ? string.Format("Tầm kỹ năng Pháp sư +{0:0.#}m", sk.rangeBonus * 0.1f)
                    : string.Format("Tầm +{0:0.#}m", sk.rangeBonus * 0.1f));
            if (sk.reflectDmgPct > 0) parts.Add(string.Format("Phản đòn {0}%", sk.reflectDmgPct));
            if (sk.mpStealPct > 0) parts.Add(string.Format("Hút Nội lực {0}%", sk.mpStealPct));
            if (sk.retaliateStunChance > 0) parts.Add(string.Format("Phản Choáng {0}%", sk.retaliateStunChance));
            // The 0.1 threshold keeps tiny float residues from printing as "+0s".
            if (sk.stealthDurBonusSec > 0.1f) parts.Add(string.Format("Ẩn thân +{0:0.#}s", sk.stealthDurBonusSec));
            if (sk.poisonDmgBonusPct > 0)
            {
                // MINDP_DAMAGE on mastery 516 relabels the poison bonus as a branch damage bonus.
                // The number is the same field.
                bool isTox = sk.masteryId == 516 && sk.baseCode != null
                             && sk.baseCode.IndexOf("MINDP_DAMAGE", System.StringComparison.OrdinalIgnoreCase) >= 0;
                parts.Add(isTox ? string.Format("Sát thương nhánh Hắc Ám Nguyên Tố +{0}%", sk.poisonDmgBonusPct)
                                : string.Format("Sát thương Độc +{0}%", sk.poisonDmgBonusPct));
            }
            if (sk.curseDurBonusPct > 0)
            {
                // Nhánh Hắc Ám Nguyên Tố (MINDP_MAINTAIN): thời gian gốc 12s.
                bool isC = sk.masteryId == 516 && sk.baseCode != null
                            && sk.baseCode.IndexOf("MINDP_MAINTAIN", System.StringComparison.OrdinalIgnoreCase) >= 0;
                // Worked value: a 50% bonus gives 12 × (1 + 0.5) = 18s, printed as "12s → 18s".
                parts.Add(isC ? string.Format("Thời gian duy trì nhánh Hắc Ám Nguyên Tố +{0}% (12s → {1:0.#}s)", sk.curseDurBonusPct, 12f * (1f + sk.curseDurBonusPct * 0.01f))
                              : string.Format("Thời lượng Độc/Nguyền +{0}%", sk.curseDurBonusPct));
            }
            if (sk.blessBonusPct > 0) parts.Add(string.Format("Hiệu quả Hỗ trợ +{0}%", sk.blessBonusPct));
            // Dòng Thù hận / Khiêu khích: các kỹ năng khiêu khích đã biết hiển thị "Khiêu khích +X"
            // thay vì "Thù hận X%".
            if (sk.aggroModPct != 0)
            {
                bool isTauntRetaliation = sk.masteryId == 273
                             && sk.baseCode != null
                             && (sk.baseCode.IndexOf("COLD_GIGONGJANG_",  System.StringComparison.OrdinalIgnoreCase) >= 0
                              || sk.baseCode.IndexOf("COLD_BINGPAN_",    System.StringComparison.OrdinalIgnoreCase) >= 0);
                bool isSkill2or4 = sk.masteryId == 276
                             && sk.baseCode != null
                             && sk.baseCode.IndexOf("WATER_CANCEL_", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool isBlackAreaTaunt = sk.masteryId == 516
                             && sk.baseCode != null
                             && sk.baseCode.IndexOf("RAZEA_", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool isPsychicGroundTaunt = sk.masteryId == 514
                             && sk.baseCode != null
                             && (sk.baseCode.IndexOf("EARTHA_ABNORMAL_",  System.StringComparison.OrdinalIgnoreCase) >= 0
                              || sk.baseCode.IndexOf("COLDA_MANADRY_",    System.StringComparison.OrdinalIgnoreCase) >= 0);
                // Any one of the four known-taunt tests is enough to print the value as a flat
                // taunt instead of a signed hate percentage.
                bool isDebuffCast = isTauntRetaliation || isSkill2or4 || isBlackAreaTaunt || isPsychicGroundTaunt;
                parts.Add(isDebuffCast ? string.Format("Khiêu khích +{0}", sk.aggroModPct)
                                       : string.Format("Thù hận {0}{1}%", sk.aggroModPct > 0 ? "+" : "", sk.aggroModPct));
            }
            // These three subKinds add fixed text with no number, in addition to their kind label.
            if (sk.subKind == "noise") parts.Add("Chống quái chủ động tấn công");
            if (sk.subKind == "disguise") parts.Add("Ngụy trang trước quái vật");
            if (sk.subKind == "aggro_drop") parts.Add("Xóa thù hận quái vật xung quanh");
            // Phạt trạng thái (giảm thủ / giảm công) và sát thương duy trì. Cũng quét cuối chuỗi
            // chainNextId để các kỹ năng giảm thủ/độc ở cuối chuỗi hiển thị được giá trị thực.
            int dPhy = sk.debuffPhyDefPct, dMag = sk.debuffMagDefPct, dAtk = sk.debuffAtkPct;
            // dotStatus starts as the skill's own statusEffect. It is replaced only when a chain
            // link has a strictly higher DoT per second, so the bleed wording follows the
            // strongest DoT.
            int dotPerSec = sk.dotDmgPerSec; string dotStatus = sk.statusEffect;
            // stateLabels keeps the display order. seenStates ignores case, so "Freeze" and
            // "freeze" count as one state when deduplicating.
            List<string> stateLabels = new List<string>(4);
            HashSet<string> seenStates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // With includeStatus false no status labels are collected at all, but the chain scan
            // below still runs for debuff and DoT values.
            if (includeStatus)
            {
                // The skill's own label always comes first. Its statusEffect is recorded as seen
                // only when a label was actually produced.
                string l0 = FormatStatusEffectVi(sk);
                if (!string.IsNullOrEmpty(l0))
                {
                    stateLabels.Add(l0);
                    if (!string.IsNullOrEmpty(sk.statusEffect)) seenStates.Add(sk.statusEffect);
                }
                // These fixed labels for specific baseCodes are added whatever statusEffect holds,
                // and they are not recorded in seenStates.
                if (sk.masteryId == 259
                    && string.Equals(sk.baseCode, "SKILL_CH_BOW_AREA_D", StringComparison.OrdinalIgnoreCase))
                {
                    stateLabels.Add("Bóng tối 20% (10s)");
                }
                if (sk.masteryId == 273 && sk.baseCode != null
                    && sk.baseCode.IndexOf("COLD_GIGONGTA_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    stateLabels.Add("Đóng băng 5% (6s)");
                }
                if (sk.masteryId == 273 && sk.baseCode != null
                    && sk.baseCode.IndexOf("COLD_BINGPAN_", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    stateLabels.Add("Tê cóng 100% (10s)");
                }
                // The freeze-chance label is skipped when the skill's own labelled statusEffect is
                // already freeze, so freeze is not listed twice.
                if (sk.freezeChancePct > 0 && !seenStates.Contains("freeze"))
                {
                    stateLabels.Add(string.Format("Đóng băng {0}% (6s)", sk.freezeChancePct));
                }
            }
            // This scan allows 6 links counted by iterations, not by hits. It runs separately from
            // the damage walk, so a chained non-attack skill still takes on debuffs from its
            // links.
            if (sk.chainNextId > 0)
            {
                RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
                int nextId = sk.chainNextId;
                // DB may contain cyclic chain links (A→B→A). HashSet.Add returns
                // false on revisit so the loop terminates even inside the 6-link cap.
                HashSet<int> seenChain = new HashSet<int>();
                seenChain.Add(sk.id);
                for (int gi = 0; gi < 6 && nextId > 0 && seenChain.Add(nextId); gi++)
                {
                    RensarenSkillDef nx = db?.GetSkill(nextId);
                    if (nx == null) break;
                    // The maximum is taken across the chain. For example, an own defence cut of
                    // 10% with a link at 25% shows 25%.
                    if (nx.debuffPhyDefPct > dPhy) dPhy = nx.debuffPhyDefPct;
                    if (nx.debuffMagDefPct > dMag) dMag = nx.debuffMagDefPct;
                    if (nx.debuffAtkPct > dAtk)    dAtk = nx.debuffAtkPct;
                    // A link with an empty statusEffect can raise the DoT value without changing
                    // dotStatus.
                    if (nx.dotDmgPerSec > dotPerSec)
                    {
                        dotPerSec = nx.dotDmgPerSec;
                        if (!string.IsNullOrEmpty(nx.statusEffect)) dotStatus = nx.statusEffect;
                    }
                    if (includeStatus)
                    {
                        // A link label is added when its state is unseen or it has no
                        // statusEffect, and then only if the identical text is not already listed.
                        if (string.IsNullOrEmpty(nx.statusEffect) || !seenStates.Contains(nx.statusEffect))
                        {
                            string l = FormatStatusEffectVi(nx);
                            if (!string.IsNullOrEmpty(l) && !stateLabels.Contains(l))
                            {
                                stateLabels.Add(l);
                                if (!string.IsNullOrEmpty(nx.statusEffect)) seenStates.Add(nx.statusEffect);
                            }
                        }
                    }
                    // Advancing to the next link last means the for-condition checks the new id
                    // against seenChain before it is fetched.
                    nextId = nx.chainNextId;
                }
            }
            // WATER_CANCEL_ (masteryId 276) và RAZEA_ (masteryId 516): hiển thị kèm Bậc của kỹ năng.
            bool isSpiritualCancel = sk.masteryId == 276
                          && sk.baseCode != null
                          && sk.baseCode.IndexOf("WATER_CANCEL_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            bool isBlackAreaCancel = sk.masteryId == 516
                          && sk.baseCode != null
                          && sk.baseCode.IndexOf("RAZEA_", System.StringComparison.OrdinalIgnoreCase) >= 0;
            // The tier suffix is added only for these two cancel families and only when cureDegree
            // is positive. It is attached to every debuff line below.
            string skillTierSuffix = (isSpiritualCancel || isBlackAreaCancel) && sk.cureDegree > 0
                ? string.Format(" (Bậc {0})", sk.cureDegree) : "";
            // "division" with both defence cuts gives one combined line that shows the physical
            // value only.
            if (dPhy > 0 && dMag > 0 && sk.statusEffect == "division")
                parts.Add(string.Format("Giảm thủ VL & Phép -{0}%{1}", dPhy, skillTierSuffix));
            else
            {
                // A flat decay value takes priority over the percentage. A skill with only the
                // flat value still gets the line because of the second condition.
                if (dPhy > 0 || (sk.debuffFlatValue > 0 && sk.statusEffect == "decay"))
                    parts.Add((sk.debuffFlatValue > 0 && sk.statusEffect == "decay")
                        ? string.Format("Giảm thủ VL -{0}{1}", sk.debuffFlatValue, skillTierSuffix)
                        : string.Format("Giảm thủ VL -{0}%{1}", dPhy, skillTierSuffix));
                // Same rule for magic defence, with "weaken" as the flat-value status.
                if (dMag > 0 || (sk.debuffFlatValue > 0 && sk.statusEffect == "weaken"))
                    parts.Add((sk.debuffFlatValue > 0 && sk.statusEffect == "weaken")
                        ? string.Format("Giảm thủ Phép -{0}{1}", sk.debuffFlatValue, skillTierSuffix)
                        : string.Format("Giảm thủ Phép -{0}%{1}", dMag, skillTierSuffix));
            }
            // "impotent" widens the wording to physical and magic attack. The value is the chain
            // maximum either way.
            if (dAtk > 0)
                parts.Add(sk.statusEffect == "impotent"
                    ? string.Format("Giảm công VL & Phép -{0}%{1}", dAtk, skillTierSuffix)
                    : string.Format("Giảm công -{0}%{1}", dAtk, skillTierSuffix));
            // "Giảm Né" — giá trị phẳng debuffFlatValue với statusEffect="parry_down".
            if (sk.debuffFlatValue > 0 && sk.statusEffect == "parry_down")
                parts.Add(string.Format("Giảm Né -{0}", sk.debuffFlatValue));
            // Mù lòa — giảm Chính xác phẳng.
            if (sk.debuffFlatValue > 0 && sk.statusEffect == "blind")
                parts.Add(string.Format("Giảm Chính xác -{0}", sk.debuffFlatValue));
            // Spiritual cancel skills list their cast range here because their tier and debuff
            // lines carry no range.
            if (isSpiritualCancel && sk.range > 1f)
            {
                parts.Add(string.Format("Tầm {0:0.#}m", sk.range * 0.1f));
            }
            // A fixed knockback line for PSYCHICA_AREA_ on mastery 514. It reads no field.
            if (sk.masteryId == 514 && sk.baseCode != null
                && sk.baseCode.IndexOf("PSYCHICA_AREA_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                parts.Add("Đẩy lùi 80% (2m)");
            }
            // The DoT wording uses dotStatus, which may come from a chain link, and not the
            // skill's own statusEffect.
            if (dotPerSec > 0)
                parts.Add(dotStatus == "bleed" ? string.Format("Chảy máu {0}/s", dotPerSec) : string.Format("Đốt/Độc {0}/s", dotPerSec));
            // Số nhịp sát thương duy trì = thời gian duy trì / khoảng cách nhịp.
            if (sk.subKind == "dot_curse" && sk.dotIntervalMs >= 500 && sk.buffDurationSec > 1f)
            {
                // Trace: 10s with a 2000 ms interval gives 10 / 2 = 5, plus 0.01 then floored, so
                // 5 ticks. The 0.01 keeps a float result such as 4.9999 from flooring to 4, and
                // the value never drops below 1.
                int dur = Mathf.Max(1, Mathf.FloorToInt(sk.buffDurationSec / (sk.dotIntervalMs / 1000f) + 0.01f));
                parts.Add(string.Format("Sát thương duy trì {0:0.#}s (mỗi {1:0.#}s, {2} nhịp)",
                    sk.buffDurationSec, sk.dotIntervalMs / 1000f, dur));
            }
            // All status labels are joined into one fragment with ", ", so they sit together in
            // the " | " list.
            if (stateLabels.Count > 0) parts.Add("Trạng thái: " + string.Join(", ", stateLabels));
            // dot_curse is left out because its DoT line already shows the duration, and passives
            // have no duration to show.
            if (sk.buffDurationSec > 1f && sk.skillType != "passive" && sk.subKind != "dot_curse")
                parts.Add(string.Format("Duy trì {0:0.#}s", sk.buffDurationSec));

            // A skill whose every field yields nothing, for example a bare buff, shows its kind
            // label so the line is never empty.
            if (parts.Count <= 0) return FormatSkillTypeVi(sk);

            return string.Join(" | ", parts);
        }

        /// <summary>Phạm vi mục tiêu theo targetScope và hình dạng AOE.</summary>
        private static string FormatTargetScopeVi(RensarenSkillDef sk)
        {
            // A null skill is treated as self-targeted rather than raising an error.
            if (sk == null) return "Bản thân";
            if (sk.skillType == "passive") return "Bản thân (Bị động)";
            // targetScope cases are exact and case-sensitive. A "self" scope with aoeShape
            // "self_circle" is shown as an area around the caster.
            switch (sk.targetScope)
            {
                case "self":
                    return sk.aoeShape == "self_circle" ? "Tự thân (Diện rộng quanh người)" : "Bản thân";
                case "ally":   return "Đồng đội / Bản thân";
                case "party":  return "Tổ đội";
                case "corpse": return "Xác đồng đội";
                case "ground": return "Mặt đất";
                default:
                    // An unknown or null scope falls back on targetRequired: an enemy target when
                    // one is required, and free or area targeting otherwise.
                    return sk.targetRequired ? "Mục tiêu địch" : "Tự do / Khu vực";
            }
        }
    }
}

/*
 * Builds the rich-text body of an item tooltip from an item definition, the viewing character and
 * the item's rolled data. Non-equipment slots take a short path that returns early, while
 * equipment goes on to seeded white-stat percentages, per-slot stat lines, requirement checks,
 * European gear compatibility, magic options, socket stones and a footer. The two material getters
 * lazily create additive UI materials and keep them in shared static fields, and the seal overlay
 * uses the rare-star one. The last method runs inventory and skill window refreshes that were put
 * off, holding them back while a drag is in progress.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Returns a single string of color and bold tags with lines joined by newlines, or an
        /// empty string when def is null. ch may be null, and several checks below then treat every
        /// requirement as met. optLevel scales the per-level increments, whitePct and whiteStats
        /// feed the white-stat roll, and magicOpts, socketSlotCount and socketStones describe what
        /// has been added to this particular item.
        /// </summary>
        internal static string BuildItemTooltipBody(RensarenSavedCharacter ch, RensarenGameItemDef def, 
            bool isEquipped, int optLevel, int whitePct, int[] whiteStats, List<RensarenItemMagicOpt> magicOpts, int socketSlotCount = 0, List<RensarenItemSocketOpt> socketStones = null)
        {
            if (def == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            // The seal header appears only for tiers 1 to 3, and any other value adds no header
            // line.
            if (def.sealTier >= 1 && def.sealTier <= 3)
            {
                sb.AppendLine("<color=#f8dc58><b>" + RensarenWorldDatabase.GetLocalizedSealTitle(def.sealTier, RensarenLocalization.CurrentLanguageId) + "</b></color>");
            }
            
            // The "_CH_" marker is checked first, so a code holding both markers counts as
            // Chinese. This label is only printed on the equipment path further down.
            string raceStr = def.code.Contains("_CH_") ? "Trung Hoa" : (def.code.Contains("_EU_") ? "Châu Âu" : "Chung");

            // Each slot listed here gets the short tooltip and returns at the end of this block,
            // so none of the equipment sections below ever run for it.
            if (def.slot == "consumable" || def.slot == "alchemy" || def.slot == "talisman" || def.slot == "pet" || def.slot == "pet_equip" || def.slot.StartsWith("avatar_") || def.slot == "job_suit")
            {
                sb.AppendLine("<color=#e8dcb0>Loại vật phẩm: " + FormatSubTypeVi(def) + "</color>");

                if (def.reqLevel > 1)
                {
                    // When no character is given, this check reads as unmet and the level line
                    // uses the warning color. The equipment path treats a null character as
                    // meeting the requirement.
                    bool reqLvOkL = (ch != null && ch.level >= def.reqLevel);
                    sb.AppendLine($"<color={(reqLvOkL ? "#ffffff" : "#ff665e")}>Yêu cầu cấp độ: {def.reqLevel}</color>");
                }
                
                // Gender 0 and 1 each print a restriction line, and any other value prints none. A
                // null character counts as a match.
                if (def.reqGender == 0)
                {
                    bool isGenderOk = (ch == null || ch.gender == 0);
                    sb.AppendLine($"<color={(isGenderOk ? "#ffffff" : "#ff665e")}>Chỉ dành cho Nam</color>");
                }
                else if (def.reqGender == 1)
                {
                    bool isGenderOk = (ch == null || ch.gender == 1);
                    sb.AppendLine($"<color={(isGenderOk ? "#ffffff" : "#ff665e")}>Chỉ dành cho Nữ</color>");
                }
                
                sb.AppendLine();
                
                bool isConsumableRestore = (def.slot == "consumable" && (def.subType == "hp" || def.subType == "mp" || def.subType == "vigor" || def.subType == "pet_hp" || def.subType == "pet_food"));
                // The code is upper-cased once, so all the marker checks below compare against
                // upper-case text, and a null code becomes an empty string.
                string itConsL = (def.code ?? "").ToUpperInvariant();
                bool isPetConsL = def.subType == "pet_hp" || def.subType == "pet_food" || def.subType == "pet_cure" || itConsL.Contains("_COS_");
                bool isImmVigorL = def.subType == "vigor" || itConsL.Contains("SPOTION") || itConsL.Contains("ALL_POTION") || itConsL.Contains("ALL_SPOTION");

                // Pet equipment reuses the hpRestore, phyAtkMax and phyDef fields as bonuses for
                // the pet and prints them as such, never as restores.
                if (def.slot == "pet_equip")
                {
                    if (def.hpRestore > 0) sb.AppendLine($"Sinh lực tối đa Thú: <color=#8cf59a>+{def.hpRestore:N0}</color>");
                    if (def.phyAtkMax > 0) sb.AppendLine($"Tấn công Thú: <color=#ffe278>+{def.phyAtkMax:N0}</color>");
                    if (def.phyDef > 0) sb.AppendLine($"Phòng thủ Thú: <color=#80d8ff>+{def.phyDef:N0}</color>");
                }
                else if (isConsumableRestore)
                {
                    // The suffix is picked in priority order: pet consumables first, then instant
                    // vigor types, and every other type gets the three-second over-time text.
                    string durationStr = isPetConsL ? " (Thú nuôi)" : (isImmVigorL ? " (Hồi tức thì)" : " (Hồi từ từ 3 giây)");
                    // A flat amount wins over a percentage, so a def that sets both shows only the
                    // flat value. The same holds for the mana line.
                    if (def.hpRestore > 0) sb.AppendLine($"Hồi phục Sinh lực: <color=#8cf59a>+{def.hpRestore:N0}</color>{durationStr}");
                    else if (def.hpRestorePct > 0) sb.AppendLine($"Hồi phục Sinh lực: <color=#8cf59a>+{def.hpRestorePct}%</color>{durationStr}");
                    
                    if (def.mpRestore > 0) sb.AppendLine($"Hồi phục Nội lực: <color=#80d8ff>+{def.mpRestore:N0}</color>{durationStr}");
                    else if (def.mpRestorePct > 0) sb.AppendLine($"Hồi phục Nội lực: <color=#80d8ff>+{def.mpRestorePct}%</color>{durationStr}");
                }
                
                bool isSpeedTonic = def.speedBonusPct > 0 || def.subType == "speed";
                if (isSpeedTonic)
                {
                    // An explicit speedBonusPct always wins, and only the duration still comes
                    // from the code. Example: with bonus 0, SPEED_UP_BASIC gives +100% for 60
                    // minutes, SPEED_UP_02 gives +100% for 30, and any other code gives +50% for
                    // 30. With bonus 25 and SPEED_UP_BASIC it shows +25% for 60 minutes.
                    int sBonus = def.speedBonusPct > 0 ? def.speedBonusPct : (itConsL.Contains("SPEED_UP_BASIC") ? 100 : (itConsL.Contains("SPEED_UP_02") ? 100 : 50));
                    int dur = itConsL.Contains("SPEED_UP_BASIC") ? 60 : 30;
                    sb.AppendLine($"Tốc độ di chuyển: <color=#a8f0ff>+{sBonus}% ({dur} phút)</color>");
                }

                if (def.slot == "consumable")
                {
                    // Only the first cooldown rule that matches is printed, so this order matters.
                    // A pet consumable whose code also has CURE_ALL shows the pet text, and a
                    // "_SPOTION" code shows 4 seconds even if it also contains HP_POTION.
                    if (isPetConsL)
                    {
                        sb.AppendLine("Thời gian tái sử dụng: <color=#8cf59a>1 giây (Thuốc Thú nuôi)</color>");
                    }
                    else if (itConsL.Contains("CURE_SUPER"))
                    {
                        sb.AppendLine("Thời gian tái sử dụng: <color=#8cf59a>2 giây</color>");
                    }
                    else if (itConsL.Contains("CURE_ALL"))
                    {
                        sb.AppendLine("Thời gian tái sử dụng: <color=#8cf59a>1 giây</color>");
                    }
                    else if (itConsL.Contains("CURE_RANDOM"))
                    {
                        sb.AppendLine("Thời gian tái sử dụng: <color=#ffbb66>20 giây</color>");
                    }
                    else if (itConsL.Contains("_SPOTION") || def.hpRestorePct > 0 || def.mpRestorePct > 0)
                    {
                        sb.AppendLine("Thời gian tái sử dụng: <color=#ffd866>4 giây</color>");
                    }
                    else if (def.subType == "hp" || def.subType == "mp" || def.subType == "vigor" || itConsL.Contains("HP_POTION") || itConsL.Contains("MP_POTION") || itConsL.Contains("ALL_POTION"))
                    {
                        // EU characters get a 15-second potion cooldown, others 1 second
                        bool isEuCharacter = ch != null && ch.race == 1;
                        sb.AppendLine($"Thời gian tái sử dụng: <color={(isEuCharacter ? "#ffbb66" : "#8cf59a")}>{(isEuCharacter ? "15 giây (Châu Âu)" : "1 giây (Châu Á)")}</color>");
                    }

                    // Stack size appears only for consumables that can stack beyond one.
                    if (def.maxStack > 1)
                    {
                        sb.AppendLine($"Số lượng xếp chồng tối đa: <color=#e8dcb0>{def.maxStack}</color>");
                    }
                }

                if (def.slot == "avatar_dress")
                {
                    sb.AppendLine("<color=#66beff>+5% Sát thương • +150 Sinh lực • +1% May mắn • +1% Bỏ qua thủ quái\n(Trang phục Avatar — tối đa 4 dòng Phép thuật)</color>");
                }
                else if (def.slot == "avatar_hat")
                {
                    sb.AppendLine("<color=#66beff>+5% Hấp thụ sát thương (Thủ) • +150 Nội lực\n(Mũ Avatar — tối đa 2 dòng Phép thuật)</color>");
                }
                else if (def.slot == "avatar_attach")
                {
                    sb.AppendLine("<color=#66beff>+5% Tỷ lệ tấn công (HitRate)\n(Phụ kiện Avatar — tối đa 1 dòng Phép thuật)</color>");
                }
                else if (def.slot == "avatar_spirit")
                {
                    // The enhancement level is clamped to 0–10 and both bonuses are 15 plus that
                    // level. Example: optLevel 7 gives +22% and the extra +2% text, optLevel 4
                    // gives +19% and +1%, and a negative optLevel gives +15% and no extra text.
                    int enhL = Mathf.Clamp(optLevel, 0, 10);
                    int bonusL = 15 + enhL;
                    string poisonTxt = enhL >= 6 ? " • Đỡ đòn +2%" : (enhL >= 3 ? " • Đỡ đòn +1%" : "");
                    sb.AppendLine($"<color=#66beff>Bị động (khi đeo, +{enhL}): Sinh lực tối đa +{bonusL}% • Nội lực tối đa +{bonusL}%{poisonTxt}\nChủ động [Ác Quỷ Giáng Thế — Phím N]: Sát thương +20% • Tốc độ +10%\n(Cường hóa tối đa +10 • Duy trì 10 phút • Hồi 30 phút • Hạn 28 ngày)</color>");
                }
                else if (def.slot == "avatar_flag")
                {
                    sb.AppendLine("<color=#66beff>Sức mạnh (STR) +5 • Trí tuệ (INT) +5</color>");
                }
                else if (def.slot == "pet" && RensarenCompanionController.IsTransportPetItem(def))
                {
                    // Without a character, level 20 is passed in place of the character's level.
                    // Both pet kinds read their displayed stats from the returned struct.
                    var xStats = RensarenCompanionController.ComputeAuthenticStats(def, ch != null ? ch.level : 20, 1000, 28, ch);
                    sb.AppendLine($"<color=#ffd866>Thú thồ hàng Cấp {xStats.level} • HP {xStats.maxHp:N0} • Sức chứa {xStats.cargoSlots} ô ({xStats.cargoMaxUnits:N0} kiện) • Chạy {xStats.runSpeedMs:0.0} m/s</color>");
                }
                else if (def.slot == "pet" && RensarenCompanionController.IsMountPetItem(def))
                {
                    var xStats = RensarenCompanionController.ComputeAuthenticStats(def, ch != null ? ch.level : 20, 1000, 28, ch);
                    sb.AppendLine($"<color=#8cf59a>Thú cưỡi Cấp {xStats.level} • HP {xStats.maxHp:N0} • Đi bộ {xStats.walkSpeedMs:0.0} m/s • Chạy {xStats.runSpeedMs:0.0} m/s</color>");
                }
                else if (def.slot == "pet" && def.subType == "grab_pet")
                {
                    sb.AppendLine("<color=#8cf59a>Thú nhặt đồ 3D (Tốc độ chạy 12,0 m/s • Hạn 28 ngày) — Tự nhặt Vàng & vật phẩm</color>");
                }
                else if (def.slot == "pet" && def.subType == "attack_pet")
                {
                    string itConsL2 = (def.code ?? "").ToUpperInvariant();
                    // "BEAR" is checked before "WHITEWOLF", and any other attack-pet code falls
                    // through to the last, default text.
                    string petExp = itConsL2.Contains("BEAR") ? "Gấu Chiến Giáp Sắt (Lv.80: HP 28,908 • Thủ VL 812 / PT 1,300 • Tốc độ 6.8 m/s)" :
                                    (itConsL2.Contains("WHITEWOLF") ? "Bạch Lang Chiến Giáp (Lv.80: HP 28,908 • Thủ VL 812 / PT 1,300 • Tốc độ 14.4 m/s)" : "Sói Chiến Giáp (Lv.80: HP 28,908 • Thủ VL 812 / PT 1,300 • Tốc độ 14.4 m/s)");
                    sb.AppendLine($"<color=#8cf59a>{petExp}</color>");
                }

                // The description is converted to rich text first, and the line is skipped when
                // the result is empty.
                string cleanDesc = SanitizeSml2ToRichText(def.desc);
                if (!string.IsNullOrEmpty(cleanDesc))
                {
                    sb.AppendLine($"<color=#d8dce8>{cleanDesc}</color>");
                }
                
                // The footer line below is added with Append, not AppendLine, so when it is
                // present it stays the last line and carries no trailing newline.
                sb.AppendLine();
                if (def.slot == "alchemy")
                {
                    sb.Append("<color=#d6c27c>Chuột phải để mở cửa sổ Giả kim</color>");
                }
                else if (def.slot == "talisman")
                {
                    sb.Append("<color=#d6c27c>Chuột phải để đăng ký vào Bộ sưu tập</color>");
                }
                else if (def.slot == "pet")
                {
                    sb.Append("<color=#d6c27c>Chuột phải để triệu hồi / thu hồi</color>");
                }
                else if (def.slot == "pet_equip")
                {
                    sb.Append("<color=#d6c27c>Chuột phải để trang bị cho Thú chiến đấu</color>");
                }
                else if (def.slot.StartsWith("avatar_") || def.slot == "job_suit")
                {
                    sb.Append(isEquipped ? "<color=#d6c27c>Chuột phải để tháo ra Hành trang</color>" : "<color=#d6c27c>Chuột phải để trang bị</color>");
                }
                else
                {
                    // Consumables and job-free items with no sell price get no footer. The TrimEnd
                    // below then removes the blank lines left at the end.
                    if (def.sellPrice > 0)
                    {
                        sb.Append($"<color=#d6c27c>Giá bán: {def.sellPrice:N0} Vàng</color>");
                    }
                }
                return sb.ToString().TrimEnd();
            }

            // rare degree based on level (visual tier display)
            int degree = def.degree > 0 ? def.degree : Mathf.Clamp((def.reqLevel - 1) / 8 + 1, 1, 11);

            // Deterministic per-item white stat percentages
            int itemSeedW = def.id ^ (optLevel * 31) ^ (whitePct * 131);
            // Indices 0–6 fill the seven percentage slots. When there is neither a stats array nor
            // a whitePct, ZeroWhiteStats is passed in place of null. Armor reuses these slots for
            // other stats: index 0 for physical defense, 1 for magic defense, 3 for dodge and 4
            // for block.
            int pctWAtk = RensarenItemVarianceUtil.GetStatPct(whiteStats != null || whitePct != 0 ? whiteStats : ZeroWhiteStats, 0, whitePct, itemSeedW);
            int pctWPAtk = RensarenItemVarianceUtil.GetStatPct(whiteStats != null || whitePct != 0 ? whiteStats : ZeroWhiteStats, 1, whitePct, itemSeedW);
            int pctWDur = RensarenItemVarianceUtil.GetStatPct(whiteStats != null || whitePct != 0 ? whiteStats : ZeroWhiteStats, 2, whitePct, itemSeedW);
            int pctWRange = RensarenItemVarianceUtil.GetStatPct(whiteStats != null || whitePct != 0 ? whiteStats : ZeroWhiteStats, 3, whitePct, itemSeedW);
            int pctWCrit = RensarenItemVarianceUtil.GetStatPct(whiteStats != null || whitePct != 0 ? whiteStats : ZeroWhiteStats, 4, whitePct, itemSeedW);
            int pctWPhyDef = RensarenItemVarianceUtil.GetStatPct(whiteStats != null || whitePct != 0 ? whiteStats : ZeroWhiteStats, 5, whitePct, itemSeedW);
            int pctWMagDef = RensarenItemVarianceUtil.GetStatPct(whiteStats != null || whitePct != 0 ? whiteStats : ZeroWhiteStats, 6, whitePct, itemSeedW);

            // --- 1. TYPE & DEGREE ---
            sb.AppendLine("<color=#e8dcb0>Loại vật phẩm: " + FormatSubTypeVi(def) + "</color>");
            sb.AppendLine($"<color=#e8dcb0>Bậc: Bậc {degree}</color>");
            sb.AppendLine();

            // --- 2. CORE COMBAT STATS ---
            if (def.slot == "weapon")
            {
                if (def.phyAtkMax > 0)
                {
                    // Example: min 10→14, max 20→28, pct 50, increment 2.5 and optLevel 3 give
                    // dMin 12 and dMax 24. The bonus rounds 7.5 to 8, so the line shows 20 ~ 32.
                    int plusAtk = Mathf.RoundToInt(def.phyAtkInc * optLevel);
                    float dMin = (def.phyAtkMinMax > def.phyAtkMin) ? Mathf.Lerp(def.phyAtkMin, def.phyAtkMinMax, pctWAtk / 100f) : def.phyAtkMin;
                    float dMax = (def.phyAtkMaxMax > def.phyAtkMax) ? Mathf.Lerp(def.phyAtkMax, def.phyAtkMaxMax, pctWAtk / 100f) : def.phyAtkMax;
                    // The Max guards keep the minimum at least 1 and the maximum at least one
                    // above the minimum, even when the increments are negative or the bounds
                    // coincide.
                    int totalMin = Mathf.Max(1, Mathf.RoundToInt(dMin) + plusAtk);
                    int totalMax = Mathf.Max(totalMin + 1, Mathf.RoundToInt(dMax) + plusAtk);
                    sb.AppendLine($"Sát thương vật lý {totalMin} ~ {totalMax} <color=#e6c678>(+{pctWAtk}%)</color>");
                }
                if (def.magAtkMax > 0)
                {
                    int plusMag = Mathf.RoundToInt(def.magAtkInc * optLevel);
                    float dMin = (def.magAtkMinMax > def.magAtkMin) ? Mathf.Lerp(def.magAtkMin, def.magAtkMinMax, pctWPAtk / 100f) : def.magAtkMin;
                    float dMax = (def.magAtkMaxMax > def.magAtkMax) ? Mathf.Lerp(def.magAtkMax, def.magAtkMaxMax, pctWPAtk / 100f) : def.magAtkMax;
                    int totalMin = Mathf.Max(1, Mathf.RoundToInt(dMin) + plusMag);
                    int totalMax = Mathf.Max(totalMin + 1, Mathf.RoundToInt(dMax) + plusMag);
                    sb.AppendLine($"Sát thương phép thuật {totalMin} ~ {totalMax} <color=#e6c678>(+{pctWPAtk}%)</color>");
                }
                if (def.durability > 0)
                {
                    // Durability is shown as a full bar, with the same rolled value as both
                    // current and maximum.
                    int dyn = (def.durabilityMax > def.durability) ? Mathf.RoundToInt(Mathf.Lerp(def.durability, def.durabilityMax, pctWDur / 100f)) : def.durability;
                    sb.AppendLine($"Độ bền {dyn}/{dyn} <color=#e6c678>(+{pctWDur}%)</color>");
                }
                if (def.hitRate > 0)
                {
                    int dyn = (def.hitRateMax > def.hitRate) ? Mathf.RoundToInt(Mathf.Lerp(def.hitRate, def.hitRateMax, pctWRange / 100f)) : def.hitRate;
                    sb.AppendLine($"Tỷ lệ tấn công {dyn} <color=#e6c678>(+{pctWRange}%)</color>");
                }
                if (def.critMax > 0 || def.critRate > 0)
                {
                    // With a real upper bound, crit is interpolated between the two values.
                    // Otherwise the larger of critRate and critMax is shown.
                    int rawBase = (def.critMax > def.critRate) ? 
                        Mathf.RoundToInt(Mathf.Lerp(def.critRate, def.critMax, pctWCrit / 100f)) : 
                        Mathf.Max(def.critRate, def.critMax);
                    sb.AppendLine($"Chí mạng {rawBase} <color=#e6c678>(+{pctWCrit}%)</color>");
                }
                if (def.range > 0.5f)
                {
                    // The stored range is multiplied by 0.1 for display, so a range of 60 prints
                    // "6.0 m". Values at or below 0.5 print nothing.
                    sb.AppendLine($"Khoảng cách tấn công {(def.range * 0.1f):0.0} m");
                }
                if (def.phyReinfMax > 0.1f || def.phyReinfMin > 0.1f)
                {
                    float rMin = (def.phyReinfMinMax > def.phyReinfMin) ? Mathf.Lerp(def.phyReinfMin, def.phyReinfMinMax, pctWPhyDef / 100f) : def.phyReinfMin;
                    // When there is no upper bound, the upper value is raised to at least the
                    // lower one, so the range never prints backwards.
                    float rMax = (def.phyReinfMaxMax > def.phyReinfMax) ? Mathf.Lerp(def.phyReinfMax, def.phyReinfMaxMax, pctWPhyDef / 100f) : Mathf.Max(rMin, def.phyReinfMax);
                    sb.AppendLine($"Tăng cường vật lý {rMin:0.0}% ~ {rMax:0.0}% <color=#e6c678>(+{pctWPhyDef}%)</color>");
                }
                if (def.magReinfMax > 0.1f || def.magReinfMin > 0.1f)
                {
                    float rMin = (def.magReinfMinMax > def.magReinfMin) ? Mathf.Lerp(def.magReinfMin, def.magReinfMinMax, pctWMagDef / 100f) : def.magReinfMin;
                    float rMax = (def.magReinfMaxMax > def.magReinfMax) ? Mathf.Lerp(def.magReinfMax, def.magReinfMaxMax, pctWMagDef / 100f) : Mathf.Max(rMin, def.magReinfMax);
                    sb.AppendLine($"Tăng cường phép thuật {rMin:0.0}% ~ {rMax:0.0}% <color=#e6c678>(+{pctWMagDef}%)</color>");
                }
            }
            else if (def.slot == "ring" || def.slot == "earring" || def.slot == "necklace")
            {
                // Accessories fall back to reqLevel × 0.20 when physical absorb is 0.05 or less,
                // and magic absorb falls back to the physical base. Example: reqLevel 50 with no
                // absorb fields gives 10.0, and absorbInc 0.4 at optLevel 5 adds 2.0 for 12.0.
                // Both lines are always printed for accessories, even at zero.
                float baseAbsP = def.phyAbsorb > 0.05f ? def.phyAbsorb : def.reqLevel * 0.20f;
                float maxAbsP = (def.phyAbsorbMax > baseAbsP) ? def.phyAbsorbMax : baseAbsP;
                float baseAbsM = def.magAbsorb > 0.05f ? def.magAbsorb : baseAbsP;
                float maxAbsM = (def.magAbsorbMax > baseAbsM) ? def.magAbsorbMax : baseAbsM;

                float rawAbsP_final = Mathf.Lerp(baseAbsP, maxAbsP, pctWPhyDef / 100f) + def.absorbInc * optLevel;
                float rawAbsM_final = Mathf.Lerp(baseAbsM, maxAbsM, pctWMagDef / 100f) + def.absorbInc * optLevel;

                sb.AppendLine($"Hấp thụ vật lý {rawAbsP_final:0.0} <color=#e6c678>(+{pctWPhyDef}%)</color>");
                sb.AppendLine($"Hấp thụ phép thuật {rawAbsM_final:0.0} <color=#e6c678>(+{pctWMagDef}%)</color>");
            }
            else // armor + shield
            {
                if (def.phyDef > 0)
                {
                    // Defense never drops below 1 after the per-level increment is added.
                    int dynamicPhyDef = (def.phyDefMax > def.phyDef) ? Mathf.RoundToInt(Mathf.Lerp(def.phyDef, def.phyDefMax, pctWAtk / 100f)) : def.phyDef;
                    int dposPhyDef = Mathf.Max(1, dynamicPhyDef + Mathf.RoundToInt(def.phyDefInc * optLevel));
                    sb.AppendLine($"Phòng thủ vật lý {dposPhyDef} <color=#e6c678>(+{pctWAtk}%)</color>");
                }
                if (def.magDef > 0)
                {
                    int dynamicMagDef = (def.magDefMax > def.magDef) ? Mathf.RoundToInt(Mathf.Lerp(def.magDef, def.magDefMax, pctWPAtk / 100f)) : def.magDef;
                    int dposMagDef = Mathf.Max(1, dynamicMagDef + Mathf.RoundToInt(def.magDefInc * optLevel));
                    sb.AppendLine($"Phòng thủ phép thuật {dposMagDef} <color=#e6c678>(+{pctWPAtk}%)</color>");
                }
                if (def.durability > 0)
                {
                    int dyn = (def.durabilityMax > def.durability) ? Mathf.RoundToInt(Mathf.Lerp(def.durability, def.durabilityMax, pctWDur / 100f)) : def.durability;
                    sb.AppendLine($"Độ bền {dyn}/{dyn} <color=#e6c678>(+{pctWDur}%)</color>");
                }
                if (def.parryRate > 0)
                {
                    int dyn = (def.parryRateMax > def.parryRate) ? Mathf.RoundToInt(Mathf.Lerp(def.parryRate, def.parryRateMax, pctWRange / 100f)) : def.parryRate;
                    sb.AppendLine($"Tỷ lệ né tránh {dyn} <color=#e6c678>(+{pctWRange}%)</color>");
                }
                if (def.blockRatio > 0)
                {
                    int dyn = (def.blockRatioMax > def.blockRatio) ? Mathf.RoundToInt(Mathf.Lerp(def.blockRatio, def.blockRatioMax, pctWCrit / 100f)) : def.blockRatio;
                    sb.AppendLine($"Tỷ lệ đỡ đòn {dyn} <color=#e6c678>(+{pctWCrit}%)</color>");
                }
                if (def.phyReinfMin > 0.1f)
                {
                    // Armor shows one reinforcement value, interpolated from the minimum toward
                    // the larger of minimum and maximum. Only phyReinfMin gates the line.
                    float dyn = Mathf.Lerp(def.phyReinfMin, Mathf.Max(def.phyReinfMin, def.phyReinfMax), pctWPhyDef / 100f);
                    sb.AppendLine($"Tăng cường vật lý {dyn:0.0}% <color=#e6c678>(+{pctWPhyDef}%)</color>");
                }
                if (def.magReinfMin > 0.1f)
                {
                    float dyn = Mathf.Lerp(def.magReinfMin, Mathf.Max(def.magReinfMin, def.magReinfMax), pctWMagDef / 100f);
                    sb.AppendLine($"Tăng cường phép thuật {dyn:0.0}% <color=#e6c678>(+{pctWMagDef}%)</color>");
                }
            }
            sb.AppendLine();

            // --- 3. REQUIREMENTS (WHITE) ---
            bool reqLvOk = (ch == null || ch.level >= def.reqLevel);
            // "_CH_" gear requires race 0, "_EU_" gear requires race 1, and gear with neither
            // marker fits any race.
            bool raceOk = (ch == null || (def.code.Contains("_CH_") ? ch.race == 0 : (!def.code.Contains("_EU_") || ch.race == 1)));
            // A negative reqGender accepts any gender. Gender lines are only printed below for the
            // values 0 and 1.
            bool genderOk = (ch == null || def.reqGender < 0 || def.reqGender == ch.gender);

            sb.AppendLine($"<color={(reqLvOk ? "#ffffff" : "#ff665e")}>Yêu cầu cấp độ: {def.reqLevel}</color>");
            sb.AppendLine("<color=" + (raceOk ? "#ffffff" : "#ff665e") + ">Chủng tộc: " + raceStr + "</color>");

            if (def.reqGender == 0)
            {
                sb.AppendLine("<color=" + (genderOk ? "#ffffff" : "#ff665e") + ">Chỉ dành cho Nam</color>");
            }
            else if (def.reqGender == 1)
            {
                sb.AppendLine("<color=" + (genderOk ? "#ffffff" : "#ff665e") + ">Chỉ dành cho Nữ</color>");
            }
            
            // These compatibility hints appear only for European-coded gear.
            if (def.code.Contains("_EU_"))
            {
                if (RensarenWorldManager.IsArmorSlot(def.slot) && def.typeId3 >= 9 && def.typeId3 <= 11)
                {
                    // EU Robe (Light, Heavy, Dress) — weapon compatibility
                    RensarenGameItemDef currentWep = (ch != null && ch.weaponId > 0) ? RensarenWorldDatabase.Instance.GetItem(ch.weaponId) : null;
                    bool robeWeaponCompat = currentWep == null || RensarenWorldManager.IsEuArmorCompatibleWithWeapon(def.typeId3, currentWep.typeId4);
                    sb.AppendLine("<color=" + (robeWeaponCompat ? "#c8e6ff" : "#ff665e") + ">Tuyệt kỹ yêu cầu: " + RensarenWorldManager.GetEuArmorAllowedClassesVi(def.typeId3) + "</color>");
                    sb.AppendLine("<color=#b8b4a4>(" + RensarenWorldManager.GetEuArmorTypeName(def.typeId3) + " — không mặc chung Đạo Bào với Giáp Nhẹ/Nặng)</color>");
                }
                else if (def.slot == "weapon" && def.typeId4 >= 7 && def.typeId4 <= 15)
                {
                    // EU weapons — armor type info
                    sb.AppendLine("<color=#c8e6ff>Giáp Châu Âu tương thích: " + RensarenWorldManager.GetEuWeaponAllowedArmorsVi(def.typeId4) + "</color>");
                }
                else if (def.slot == "shield")
                {
                    RensarenGameItemDef currentWep = (ch != null && ch.weaponId > 0) ? RensarenWorldDatabase.Instance.GetItem(ch.weaponId) : null;
                    // The shield is compatible when no weapon is equipped or the equipped weapon
                    // is one-handed.
                    bool compatible = currentWep == null || RensarenWorldManager.IsOneHandWeaponType(currentWep.typeId4);
                    sb.AppendLine("<color=" + (compatible ? "#c8e6ff" : "#ff665e") + ">Yêu cầu Vũ khí 1 tay (Kiếm 1 tay / Trượng Thuật Sĩ / Trượng Mục Sư)</color>");
                }
            }

            // Magic option slot count comes from the item definition, default 9
            int maxPossibleSlots = def.maxMagicOpt > 0 ? def.maxMagicOpt : 9;
            // This count includes null and zero-value entries. It only bounds the loop, and those
            // entries are skipped inside it.
            int actualUnlockedCount = magicOpts != null ? magicOpts.Count : 0;
            int advOptVal = 0;

            sb.AppendLine();
            sb.AppendLine($"<color=#e0e4ec>Số tùy chọn phép thuật tối đa: {maxPossibleSlots} đơn vị</color>");

            if (actualUnlockedCount > 0)
            {
                int ciL = RensarenLocalization.CurrentLanguageId;
                for (int bl = 0; bl < actualUnlockedCount; bl++)
                {
                    RensarenItemMagicOpt sSpec = magicOpts[bl];
                    if (sSpec != null && sSpec.value > 0)
                    {
                        // "adv_opt" entries are not listed as magic lines. The last positive one
                        // is kept and changes the footer text instead.
                        if (sSpec.statKey == "adv_opt")
                        {
                            advOptVal = sSpec.value;
                        }
                        else
                        {
                            // Each option is shown as its first text followed by its localized
                            // text in parentheses, using the current language.
                            var (txtEng, txtLoc) = RensarenWorldDatabase.FormatLocalizedMagicOpt(sSpec, ciL);
                            sb.AppendLine($"<color=#66beff>{txtEng} ({txtLoc})</color>");
                        }
                    }
                }
            }
            
            // Socket stones
            if (socketSlotCount > 0 || (socketStones != null && socketStones.Count > 0))
            {
                // The slot count is the larger of the declared count and the number of stones,
                // clamped to 1–3. Example: 0 slots with 2 stones gives 2, and 5 slots gives 3.
                // Stones whose slotIndex is outside that range are counted in the header but never
                // listed.
                int slotCount = Mathf.Clamp(Mathf.Max(socketSlotCount, socketStones != null ? socketStones.Count : 0), 1, 3);
                sb.AppendLine();
                sb.AppendLine($"<color=#e6c8ff><b>Lỗ Khảm ({(socketStones != null ? socketStones.Count : 0)}/{slotCount}):</b></color>");
                
                for (int sIdx = 0; sIdx < slotCount; sIdx++)
                {
                    // Stones are matched by slotIndex, not by list position, and the first match
                    // wins when two share an index.
                    var sSpec = socketStones?.Find(x => x != null && x.slotIndex == sIdx);
                    if (sSpec != null)
                    {
                        sb.AppendLine($"<color=#d89eff>◆ [Lỗ {sIdx + 1}] {sSpec.nameVi} Lv.{sSpec.skillLevel}: {sSpec.effectVi}</color>");
                    }
                    else
                    {
                        sb.AppendLine($"<color=#9ca4b2>◇ [Lỗ {sIdx + 1}] Ô trống</color>");
                    }
                }
            }

            sb.AppendLine();
            // The footer shows the active advanced value when one was found above, and the generic
            // alchemy hint otherwise.
            if (advOptVal > 0)
            {
                sb.Append($"<color=#78e8ff>Luyện Kim Dược Cao Cấp đang kích hoạt [+{advOptVal}]</color>");
            }
            else
            {
                sb.Append("<color=#d6c27c>Có thể sử dụng Giả kim nâng cao</color>");
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// The material is cached in a static field. The Resources asset is copied as it is, while
        /// the shader fallback gets a _Boost of 1.75. If neither can be found, null is returned and
        /// the lookup is tried again on the next call.
        /// </summary>
        public static Material GetUiAdditiveMaterial()
        {
            if (_uiAdditiveMat != null) return _uiAdditiveMat;
            Material baseMat = Resources.Load<Material>("RENSAREN/RensarenUiAdditiveBase");
            if (baseMat != null)
            {
                _uiAdditiveMat = new Material(baseMat);
                return _uiAdditiveMat;
            }

            Shader sh = Shader.Find("RENSAREN/UiAdditive");
            if (sh != null)
            {
                _uiAdditiveMat = new Material(sh);
                if (_uiAdditiveMat.HasProperty("_Boost"))
                {
                    _uiAdditiveMat.SetFloat("_Boost", 1.75f);
                }
            }
            return _uiAdditiveMat;
        }

        /// <summary>
        /// This works like the general additive material but sets _Boost to 1.05 on both paths. If
        /// neither source exists, it returns the general material, which may also be null.
        /// </summary>
        public static Material GetUiRareStarAdditiveMaterial()
        {
            if (_uiRareStarAdditiveMat != null) return _uiRareStarAdditiveMat;
            Material baseMat = Resources.Load<Material>("RENSAREN/RensarenUiAdditiveBase");
            if (baseMat != null)
            {
                _uiRareStarAdditiveMat = new Material(baseMat);
                if (_uiRareStarAdditiveMat.HasProperty("_Boost"))
                {
                    _uiRareStarAdditiveMat.SetFloat("_Boost", 1.05f);
                }
                return _uiRareStarAdditiveMat;
            }

            Shader sh = Shader.Find("RENSAREN/UiAdditive");
            if (sh != null)
            {
                _uiRareStarAdditiveMat = new Material(sh);
                if (_uiRareStarAdditiveMat.HasProperty("_Boost"))
                {
                    _uiRareStarAdditiveMat.SetFloat("_Boost", 1.05f);
                }
            }
            return _uiRareStarAdditiveMat ?? GetUiAdditiveMaterial();
        }

        public void AttachSealSlotEffect(Transform slotTf, RensarenGameItemDef def)
        {
            // Items without a positive seal tier, or a missing slot or def, get no overlay.
            if (slotTf == null || def == null || def.sealTier <= 0) return;

            Sprite symbolSp = UiSp("icon/item/etc/icon_edge_rare.png");
            if (symbolSp == null || symbolSp.texture == null) return;

            Material baseMat = GetUiRareStarAdditiveMaterial();

            // Create a dedicated overlay child stretched over the item icon
            GameObject symbolObj = new GameObject("SealShimmer");
            // Passing false keeps local values, and the zero offsets with 0–1 anchors then stretch
            // the overlay over the whole slot rect. Each call adds a new child.
            symbolObj.transform.SetParent(slotTf, false);
            RectTransform symbolRt = symbolObj.AddComponent<RectTransform>();
            symbolRt.anchorMin = Vector2.zero;
            symbolRt.anchorMax = Vector2.one;
            symbolRt.offsetMin = Vector2.zero;
            symbolRt.offsetMax = Vector2.zero;

            // A RawImage draws the sprite's whole texture, not only the sprite's rect, using the
            // shared rare-star material.
            var symbolRawImg = symbolObj.AddComponent<RawImage>();
            symbolRawImg.texture = symbolSp.texture;
            symbolRawImg.material = baseMat;
            // Turning off raycasts lets clicks and drags pass through the overlay to the slot
            // beneath it.
            symbolRawImg.raycastTarget = false;
            symbolRawImg.color = Color.white;

            // Attach the shimmering seal symbol animation helper
            symbolObj.AddComponent<RensarenRareSealShimmer>().Configure(symbolRawImg, 0, 25f);
        }

        public void FlushDeferredRefreshes()
        {
            // While a drag is in progress the flags are kept, so the refreshes run on a later call
            // once the drag ends.
            if (RensarenUiDragManager.IsDragging) return;

            if (_pendingRefreshInv)
            {
                // Each flag is cleared before the window is checked, so a pending refresh for a
                // closed or inactive window is dropped, not kept.
                _pendingRefreshInv = false;
                if (_invWin != null && _invWin.activeSelf) RefreshInventory();
            }
            if (_pendingRefreshSkill)
            {
                _pendingRefreshSkill = false;
                if (_skillWin != null && _skillWin.activeSelf) RefreshSkillWindow();
            }
        }
    }
}

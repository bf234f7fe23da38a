/*
 * Fills the character window from the player's live stats and saved character record, and supplies
 * static helpers that turn item definitions into Vietnamese labels, item-sign sprite paths,
 * colored tooltip titles and Unity rich text. RefreshCharacter pulls everything from
 * _hud.World.Stats on each call and has no state of its own. It writes only to the widgets it
 * finds assigned, except the two stat-column texts, which it always writes. The item helpers are
 * pure functions of their arguments, apart from the regex fields used by SanitizeSml2ToRichText,
 * and FormatSubTypeVi reuses FormatSlotVi for its slot suffixes.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using RENSAREN.Core;
using RENSAREN.Data;

#pragma warning disable CS0618

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        // --- TRÌNH ĐƠN NHÂN VẬT (PHÍM C - CHARACTER WINDOW REPLICA) ---
        private void RefreshCharacter()
        {
            // When either the stats or the character data is missing the method returns before
            // touching any widget, so the window keeps whatever it showed last.
            RensarenPlayerStats st = _hud.World?.Stats;
            RensarenSavedCharacter ch = st?.CharData;
            if (st == null || ch == null) return;

            if (_charRaceEmblemImg != null)
            {
                // Only race 1 selects the Europe emblem; every other value, including 0, falls to
                // the China emblem.
                string emblemPath = (ch.race == 1) ? "interface/ifcommon/com_kindred_europe.png" : "interface/ifcommon/com_kindred_china.png";
                Sprite emblemSp = UiSp(emblemPath);
                // If the sprite fails to load, the previous emblem stays instead of being blanked.
                if (emblemSp != null) _charRaceEmblemImg.sprite = emblemSp;
            }

            if (_charCurExpText != null) _charCurExpText.text = string.Format("{0:N0}", ch.exp);
            if (_charNextExpText != null) _charNextExpText.text = string.Format("{0:N0}", ch.maxExp);
            if (_charStatPtsValText != null) _charStatPtsValText.text = ch.statPoints.ToString();
            if (_charHonorPtsText != null) _charHonorPtsText.text = ch.honorPoints.ToString("N0");

            if (_charStrValText != null)
            {
                // The number shown is the total including buffs; the ice-blue tint below is the
                // only sign that part of it comes from a bonus.
                _charStrValText.text = st.TotalStr.ToString();
                _charStrValText.color = st.BonusStr > 0 ? new Color(0.55f, 0.92f, 1.00f, 1f) : Color.white; // Xanh băng nếu có buff, Trắng nếu thường
            }
            if (_charIntValText != null)
            {
                _charIntValText.text = st.TotalInt.ToString();
                _charIntValText.color = st.BonusInt > 0 ? new Color(0.55f, 0.92f, 1.00f, 1f) : Color.white;
            }

            // The denominator is floored at 1 so a zero max cannot divide by zero: hp 350 of 500
            // gives 0.7, while hp 20 with maxHp 0 gives 20 and clamps to a full bar.
            if (_charHpFill != null) _charHpFill.fillAmount = Mathf.Clamp01(ch.hp / Mathf.Max(1f, ch.maxHp));
            if (_charMpFill != null) _charMpFill.fillAmount = Mathf.Clamp01(ch.mp / Mathf.Max(1f, ch.maxMp));
            if (_charHpText != null) _charHpText.text = string.Format("{0} / {1}", Mathf.RoundToInt(ch.hp), Mathf.RoundToInt(ch.maxHp));
            if (_charMpText != null) _charMpText.text = string.Format("{0} / {1}", Mathf.RoundToInt(ch.mp), Mathf.RoundToInt(ch.maxMp));

            float moveSpeed = st.EffectiveMoveSpeedMetersPerSec;
            float myPhyBalance = st.PhyBalance;
            float myMagBalance = st.MagBalance;

            bool berserk = st.IsBerserkActive;
            // One tint is shared by every berserk-highlighted cell and the footer: ice blue when
            // HwanLevel is at least 1 and the berserk link is off, orange in every other case.
            string buffHex = (st.HwanLevel >= 1 && !st.IsBerserkLinkActive) ? "#66e8ff" : "#ff8c66";

            string phyCell = berserk
                ? string.Format("<color={0}>{1} ~ {2} (+{3}%)</color>", buffHex, st.PhyAtkMin, st.PhyAtkMax, st.BerserkDmgBonusPct)
                : string.Format("{0} ~ {1}", st.PhyAtkMin, st.PhyAtkMax);
            string magCell = berserk
                ? string.Format("<color={0}>{1} ~ {2} (+{3}%)</color>", buffHex, st.MagAtkMin, st.MagAtkMax, st.BerserkDmgBonusPct)
                : string.Format("{0} ~ {1}", st.MagAtkMin, st.MagAtkMax);
            // Attack cells are tinted whenever berserk is active, but defense cells only when the
            // berserk defense bonus is positive.
            string phyDefCell = (berserk && st.BerserkDefBonusPct > 0)
                ? string.Format("<color={0}>{1} (+{2}%)</color>", buffHex, st.PhyDef, st.BerserkDefBonusPct)
                : string.Format("{0}", st.PhyDef);
            string magDefCell = (berserk && st.BerserkDefBonusPct > 0)
                ? string.Format("<color={0}>{1} (+{2}%)</color>", buffHex, st.MagDef, st.BerserkDefBonusPct)
                : string.Format("{0}", st.MagDef);

            // Left column holds physical values, right column magical ones; balance uses a
            // no-decimal format, so 87.6 prints as "88%".
            _charLeftStatsText.text =
                "<color=#d8d2c0>Công Vật lý</color>  " + phyCell + "\n" +
                "<color=#d8d2c0>Thủ Vật lý</color>   " + phyDefCell + "\n" +
                string.Format("<color=#d8d2c0>Chính xác</color>    {0}\n", st.HitRate) +
                string.Format("<color=#d8d2c0>Cân bằng VL</color>  {0:0}%", myPhyBalance);

            _charRightStatsText.text =
                "<color=#d8d2c0>Công Phép</color>    " + magCell + "\n" +
                "<color=#d8d2c0>Thủ Phép</color>     " + magDefCell + "\n" +
                string.Format("<color=#d8d2c0>Né tránh</color>     {0}\n", st.ParryRate) +
                string.Format("<color=#d8d2c0>Cân bằng Phép</color> {0:0}%", myMagBalance);

            // Hiển thị danh sách thẻ nghề nghiệp
            (int jid, string jname, int jlv, long jexp)[] jobs = new (int, string, int, long)[]
            {
                (1, "Thương nhân", Mathf.Max(1, ch.traderLevel), ch.traderExp),
                (3, "Bảo tiêu", Mathf.Max(1, ch.hunterLevel), ch.hunterExp),
                (2, "Đạo tặc",  Mathf.Max(1, ch.thiefLevel),  ch.thiefExp)
            };

            // The loop runs over exactly three cards in the fixed order trader (1), hunter (3),
            // thief (2), so index i selects the same card slot in all three widget arrays. A card
            // is starred when its jid equals ch.jobType, and the level is floored at 1 before it
            // is used to look up required exp.
            for (int i = 0; i < 3; i++)
            {
                bool active = ch.jobType == jobs[i].jid;
                long req = RensarenJobTradeSystem.GetJobExpRequired(jobs[i].jlv);
                if (_charJobNameTexts[i] != null)
                {
                    _charJobNameTexts[i].text = string.Format("{0}{1} C.{2}", active ? "★ " : "", jobs[i].jname, jobs[i].jlv);
                    _charJobNameTexts[i].color = active ? new Color(1.00f, 0.90f, 0.42f, 1f) : new Color(0.86f, 0.86f, 0.82f, 1f);
                }
                if (_charJobBarFills[i] != null)
                {
                    // Level 7 counts as capped and shows a full bar. Below it, fill is exp over
                    // required exp with the requirement floored at 1, e.g. 1,500 of 6,000 gives
                    // 0.25. The division is done in double so large long values keep their
                    // precision.
                    _charJobBarFills[i].fillAmount = jobs[i].jlv >= 7 ? 1f : Mathf.Clamp01((float)((double)jobs[i].jexp / Math.Max(1L, req)));
                }
                if (_charJobExpTexts[i] != null)
                {
                    _charJobExpTexts[i].text = jobs[i].jlv >= 7 ? "MAX (Cấp 7)" : string.Format("{0:N0} / {1:N0}", jobs[i].jexp, req);
                }
            }

            if (_charFooterInfoText != null)
            {
                // The Hwan title is appended in brackets only when it is non-empty, and it appears
                // in both the active and idle berserk text.
                string titleSuffix = string.IsNullOrEmpty(st.HwanTitleVi) ? "" : " [" + st.HwanTitleVi + "]";
                // While active, the remaining seconds round up, so 4.2 s shows as "5s". Otherwise
                // the orb count is shown out of a fixed 5.
                string berserkInfo = berserk
                    ? string.Format("<color={0}>Nộ: BẬT {1}s{2}</color>", buffHex, Mathf.CeilToInt(st.BerserkRemainingSec), titleSuffix)
                    : string.Format("Nộ: {0}/5{1}", st.BerserkOrbs, titleSuffix);
                // moveSpeed is already the effective speed; the "+100%" is a fixed label added
                // while berserk is active, not computed here.
                string speedCell = berserk
                    ? string.Format("<color={0}>{1:0.0} m/s (+100%)</color>", buffHex, moveSpeed)
                    : string.Format("{0:0.0} m/s", moveSpeed);
                _charFooterInfoText.text = string.Format("Truy nã: {0}   |   {1}   |   Tốc: {2}   |   C.{3}",
                    ch.jobWantedPoints, berserkInfo, speedCell, ch.level);
            }
        }

        /// <summary>
        /// Maps an internal slot key to its display name; any unknown key, including null, falls to
        /// the generic "Trang bị".
        /// </summary>
        private static string FormatSlotVi(string slot)
        {
            switch (slot)
            {
                case "weapon": return "Vũ khí";
                case "shield": return "Khiên";
                case "head": return "Mũ";
                case "shoulder": return "Giáp vai";
                case "chest": return "Áo giáp";
                case "legs": return "Quần giáp";
                case "hands": return "Găng tay";
                case "feet": return "Giày";
                case "earring": return "Khuyên tai";
                case "necklace": return "Dây chuyền";
                case "ring": return "Nhẫn";
                case "consumable": return "Tiêu hao";
                case "alchemy": return "Giả kim thuật";
                case "talisman": return "Bùa Bộ sưu tập";
                case "pet": return "Thú nuôi / Thú cưỡi";
                case "avatar_hat": return "Mũ Thời trang";
                case "avatar_dress": return "Trang phục Thời trang";
                case "avatar_attach": return "Phụ kiện Thời trang";
                case "avatar_spirit": return "Đá Quỷ (Nasrun)";
                case "avatar_flag": return "Chiến Kỳ";
                case "job_suit": return "Trang phục Nghề nghiệp";
                default: return "Trang bị";
            }
        }

        /// <summary>
        /// Checks run in priority order: weapon subtypes, then shield, jewelry, consumable,
        /// alchemy, talisman, pet, avatar and job suit, with armor style as the fallback for every
        /// other slot.
        /// </summary>
        private static string FormatSubTypeVi(RensarenGameItemDef def)
        {
            if (def == null) return "Trang bị";
            if (def.slot == "weapon")
            {
                // typeId4 picks the weapon kind; values outside 2 to 15 get the generic weapon
                // label.
                switch (def.typeId4)
                {
                    case 2: return "Kiếm (Một tay)";
                    case 3: return "Đao (Một tay)";
                    case 4: return "Thương (Hai tay)";
                    case 5: return "Đại Đao (Hai tay)";
                    case 6: return "Cung (Hai tay)";
                    case 7: return "Kiếm Một Tay";
                    case 8: return "Đại Kiếm Hai Tay";
                    case 9: return "Song Rìu";
                    case 10: return "Trượng Thuật Sĩ (Một tay)";
                    case 11: return "Quyền Trượng (Hai tay)";
                    case 12: return "Nỏ (Hai tay)";
                    case 13: return "Song Đoản Đao";
                    case 14: return "Đàn Hạc (Hai tay)";
                    case 15: return "Trượng Mục Sư (Một tay)";
                    default: return "Vũ khí";
                }
            }
            if (def.slot == "shield") return "Khiên";
            if (def.slot == "ring" || def.slot == "earring" || def.slot == "necklace") return "Trang sức • " + FormatSlotVi(def.slot);
            if (def.slot == "consumable") return "Vật phẩm tiêu hao";
            // Alchemy items whose subType starts with "stone_" are labeled magic stones; all
            // others are labeled enhancement materials.
            if (def.slot == "alchemy") return def.subType.StartsWith("stone_") ? "Đá Phép Giả kim (Magic Stone)" : "Nguyên liệu Cường hóa Giả kim";
            if (def.slot == "talisman") return "Bùa Bộ sưu tập (Thế Giới Lãng Quên)";
            // Transport is tested before mount, so an item that matches both is labeled as a pack
            // animal. A pet that is neither is a pickup pet only when its subType is "grab_pet",
            // otherwise a combat pet.
            if (def.slot == "pet") return RensarenCompanionController.IsTransportPetItem(def) ? "Thú Thồ Hàng (Chở đặc sản đi buôn)" : 
                                         RensarenCompanionController.IsMountPetItem(def) ? "Thú cưỡi (Cưỡi di chuyển)" : 
                                         def.subType == "grab_pet" ? "Thú nuôi Nhặt đồ tự động" : "Thú nuôi Chiến đấu";
            if (def.slot.StartsWith("avatar_")) return "Thời trang (Avatar) • " + FormatSlotVi(def.slot);
            if (def.slot == "job_suit") return "Trang phục Nghề nghiệp (Thương / Tiêu / Tặc)";

            // Any slot not matched above gets armor weight plus slot name, e.g. armorStyle 2 in
            // "chest" yields "Giáp Nhẹ • Áo giáp".
            string aTpe;
            switch (def.armorStyle)
            {
                case 1: aTpe = "Giáp Nặng"; break;
                case 2: aTpe = "Giáp Nhẹ"; break;
                case 3: aTpe = "Đạo Bào / Giáp Vải"; break;
                default: aTpe = "Giáp trụ"; break;
            }
            return aTpe + " • " + FormatSlotVi(def.slot);
        }

        /// <summary>
        /// Priority is seal tier, then plus level, then magic options, so a sealed +3 item still
        /// gets the rare sign. Returns null only for a null definition.
        /// </summary>
        internal static string GetItemSignSpritePath(RensarenGameItemDef def, int optLevel, List<RensarenItemMagicOpt> magicOpts)
        {
            if (def == null) return null;
            if (def.sealTier > 0) return "interface/ifcommon/com_itemsign_rare.png";
            if (optLevel > 0) return "interface/ifcommon/com_itemsign_plus.png";
            if (magicOpts != null && magicOpts.Count > 0) return "interface/ifcommon/com_itemsign_magic.png";
            return "interface/ifcommon/com_itemsign.png";
        }

        /// <summary>
        /// Name, plus level and stack count are joined as, e.g., "Blade (+3) (x5)". A seal tier
        /// colors the title gold ahead of the blue for magic options.
        /// </summary>
        internal static string BuildItemTooltipTitle(RensarenGameItemDef def, int optLevel = 0, int count = 1, bool hasMagicOpts = false)
        {
            if (def == null) return "";
            string plusStr = optLevel > 0 ? string.Format(" (+{0})", optLevel) : "";
            string countStr = count > 1 ? string.Format(" (x{0})", count) : "";
            string baseTitle = def.name + plusStr + countStr;
            if (def.sealTier > 0) return "<color=#f4dc5e>" + baseTitle + "</color>";
            if (hasMagicOpts) return "<color=#74bfff>" + baseTitle + "</color>";
            return "<color=#ffffff>" + baseTitle + "</color>";
        }

        internal static string SanitizeSml2ToRichText(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            // Fast path: text with neither a '<' nor a doubled quote comes back as the very same
            // string.
            if (raw.IndexOf('<') < 0 && raw.IndexOf("\"\"", StringComparison.Ordinal) < 0) return raw;
            // Doubled quotes are collapsed before the tag checks; if no '<' remains afterwards, no
            // regex runs.
            string cleaned = raw.Replace("\"\"", "\"");
            if (cleaned.IndexOf('<') < 0) return cleaned;
            // Order matters: unknown tags are stripped first, then breaks become newlines, strong
            // becomes bold, and font tags become color tags.
            cleaned = _rxSml2Tag.Replace(cleaned, "");
            cleaned = _rxBrTag.Replace(cleaned, "\n");
            cleaned = _rxStrongOpen.Replace(cleaned, "<b>");
            cleaned = _rxStrongClose.Replace(cleaned, "</b>");
            cleaned = _rxFontOpen.Replace(cleaned, m =>
            {
                // With four or more numbers the first is skipped and the next three are used, so
                // "255 120 80 40" gives #785028. With exactly three numbers all three are used.
                // Any other count keeps the default 236, 219, 156. A number too large for int
                // parses to 0.
                MatchCollection nums = _rxDigits.Matches(m.Groups[1].Value);
                int r = 236, g = 219, b = 156;
                if (nums.Count >= 4)
                {
                    int.TryParse(nums[1].Value, out r);
                    int.TryParse(nums[2].Value, out g);
                    int.TryParse(nums[3].Value, out b);
                }
                else if (nums.Count == 3)
                {
                    int.TryParse(nums[0].Value, out r);
                    int.TryParse(nums[1].Value, out g);
                    int.TryParse(nums[2].Value, out b);
                }
                // Clamping keeps each channel within two hex digits, so a value of 300 is written
                // as ff.
                r = Mathf.Clamp(r, 0, 255);
                g = Mathf.Clamp(g, 0, 255);
                b = Mathf.Clamp(b, 0, 255);
                return $"<color=#{r:x2}{g:x2}{b:x2}>";
            });
            cleaned = _rxFontClose.Replace(cleaned, "</color>");
            // Trimming removes whitespace left at the ends after tags are stripped or breaks are
            // turned into newlines.
            return cleaned.Trim();
        }

        internal static string BuildItemTooltipBody(RensarenSavedCharacter ch, RensarenGameItemDef def, bool isEquipped = false)
        {
            // The short overload passes the fixed values 0, 50, null, null, 0 and null for the
            // remaining parameters of the full overload.
            return BuildItemTooltipBody(ch, def, isEquipped, 0, 50, null, null, 0, null);
        }
    }
}

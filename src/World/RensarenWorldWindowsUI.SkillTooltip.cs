/*
 * Builds the Vietnamese rich-text strings for skill tooltips, the skill inspector, quick-slot item
 * tooltips and mastery descriptions, and opens the dialogs that learn or upgrade skills and
 * masteries. BuildSkillTooltip finds the group's highest level and passes it to
 * FormatSkillInspectorRichVi. That method assembles its lines from the smaller formatters (passive
 * scope note, area summary, prerequisites) and from external stat helpers. Several formatters read
 * RensarenWorldDatabase.Instance to follow grouped or chained skill rows. The practice-box methods
 * ask RensarenCombatSystem whether the step is allowed, show an error toast when it is not, and
 * pass a confirm callback that retries through the combat system.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Returns an applies-to note only for passive skills whose masteryId and a
        /// case-insensitive substring of baseCode match one of the fixed pairs below; the first
        /// matching check wins. Any other skill, including a null one, gets an empty string, which
        /// the inspector treats as "add no line".
        /// </summary>
        static string FormatPassiveScopeNoteVi(RensarenSkillDef sk)
        {
            if (sk == null || sk.skillType != "passive")
                return "";
            // A null baseCode becomes empty so the IndexOf calls below cannot throw and simply
            // fail to match.
            string bc = sk.baseCode ?? "";
            if (sk.masteryId == 516 && bc.IndexOf("MINDP_DAMAGE", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Áp dụng: 8 kỹ năng nhánh Hắc Ám Nguyên Tố (Hỏa Diễm Chú, Hắc Hỏa Chú, Độc Tố, Độc Tố Xâm Thực, Thối Rữa, Hắc Ám Thối Rữa, Hơi Thở Nguyền Rủa, Hơi Thở Bóng Tối)";
            if (sk.masteryId == 516 && bc.IndexOf("MINDP_MAINTAIN", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Áp dụng: Kéo dài thời gian duy trì 8 kỹ năng nhánh Hắc Ám Nguyên Tố (12 giây, nhịp 2 giây)";
            if (sk.masteryId == 514 && bc.IndexOf("SPIRITP_EARTH", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Áp dụng: Toàn bộ phép tấn công hệ Thổ";
            if (sk.masteryId == 514 && bc.IndexOf("SPIRITP_COLD", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Áp dụng: Toàn bộ phép tấn công hệ Băng";
            if (sk.masteryId == 514 && bc.IndexOf("SPIRITP_FIRE", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Áp dụng: Toàn bộ phép tấn công hệ Hỏa";
            if (sk.masteryId == 514 && bc.IndexOf("SPIRITP_PSYCHIC", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Áp dụng: Toàn bộ phép tấn công hệ Lôi";
            if (sk.masteryId == 514 && bc.IndexOf("MANAP_DECREASE", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Áp dụng: Giảm tiêu hao Nội lực toàn bộ kỹ năng Pháp Sư";
            if (sk.masteryId == 514 && bc.IndexOf("MANAP_RANGE", StringComparison.OrdinalIgnoreCase) >= 0)
                return "Áp dụng: Tăng tầm đánh các kỹ năng định hướng và mục tiêu Pháp Sư";
            return "";
        }

        /// <summary>
        /// Lists up to two prerequisite groups as "&lt;name&gt; Cấp &lt;level&gt;", joined with ",
        /// ", or returns empty when there are none. The group name is taken from the first row the
        /// database returns for that group. For example, reqGroupId 10 at level 3, whose first row
        /// is named "X", gives "X Cấp 3".
        /// </summary>
        static string FormatPrereqSummaryVi(RensarenSkillDef sk)
        {
            if (sk == null) return "";
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            var reqs = new List<string>(2);
            void AddGrp(int gid, int glv)
            {
                // A non-positive id or level means that prerequisite slot is unused. A missing
                // database also skips the entry instead of throwing.
                if (gid <= 0 || glv <= 0 || wdb == null) return;
                var rows = wdb.GetSkillsByGroup(gid);
                // An empty or missing group still yields a readable entry built from its numeric
                // id.
                string nm = (rows != null && rows.Count > 0) ? rows[0].name : $"Nhóm #{gid}";
                reqs.Add($"{nm} Cấp {glv}");
            }
            AddGrp(sk.reqGroupId, sk.reqGroupLevel);
            AddGrp(sk.reqGroupId2, sk.reqGroupLevel2);
            return reqs.Count > 0 ? string.Join(", ", reqs) : "";
        }

        /// <summary>
        /// Assembles newline-joined Unity rich-text lines for the skill inspector. The learned row
        /// is used if there is one, otherwise the representative row, and that row supplies the
        /// type, cost and stat lines. nextUnlearned drives the prerequisite line and the "next
        /// level" preview. maxLv is used only for captions and is supplied by the caller, as in
        /// BuildSkillTooltip.
        /// </summary>
        public static string FormatSkillInspectorRichVi(
            RensarenSavedCharacter ch,
            RensarenSkillDef rep,
            RensarenSkillDef curLearned,
            RensarenSkillDef nextUnlearned,
            int maxLv)
        {
            var sk = curLearned ?? rep;
            if (sk == null) return "";
            var lines = new List<string>(10);
            // With a shield required, a reqWeapon1 of 255 shows only the shield label; otherwise
            // the weapon text gets " + Khiên" appended.
            string wpnStr = sk.reqShield ? (sk.reqWeapon1 == 255 ? "Khiên" : FormatWeaponReqVi(sk.reqWeapon1, sk.reqWeapon2) + " + Khiên") : FormatWeaponReqVi(sk.reqWeapon1, sk.reqWeapon2);
            // The keep-weapon suffix is not added in the shield-only 255 case.
            if (sk.reqWeaponStay && sk.reqWeapon1 != 255) wpnStr += " (Giữ vũ khí)";
            lines.Add($"<color=#8ecaff>Loại:</color> {FormatSkillTypeVi(sk)}  |  <color=#8ecaff>Vũ khí:</color> <color=#ffd87a>{wpnStr}</color>");
            // The skill-point cost segment appears only when spCost is positive.
            lines.Add($"<color=#8ecaff>Mục tiêu:</color> {FormatTargetScopeVi(sk)}  |  <color=#8ecaff>Tầng Tuyệt kỹ:</color> Cấp {sk.reqMasteryLevel}" + (sk.spCost > 0 ? $"  |  <color=#8ecaff>Điểm KN:</color> {sk.spCost:N0}" : ""));

            if (sk.skillType == "passive")
            {
                string scopeNote = FormatPassiveScopeNoteVi(sk);
                lines.Add("<color=#8ecaff>Hiệu lực:</color> Bị động vĩnh viễn (tự động kích hoạt khi học)");
                if (!string.IsNullOrEmpty(scopeNote))
                    lines.Add("<color=#b6dcff>" + scopeNote + "</color>");
            }
            else
            {
                // Cast time is prep plus cast in milliseconds. For example, 300 + 700 gives 1.0,
                // shown as "1s". Anything at or below 0.01s is labeled instant.
                float castSec = (sk.prepMs + sk.castMs) / 1000f;
                string castStr = castSec > 0.01f ? $"{castSec:0.##}s" : "Tức thời (0s)";
                string durStr = sk.durMs > 0 ? $"  |  Thi triển: {sk.durMs / 1000f:0.##}s" : "";
                string cdStr = $"{sk.cooldownMs / 1000f:0.##}s";
                string hpStr = sk.hpCostPct > 0 ? $"  |  Sinh lực: <color=#ff727c>-{sk.hpCostPct}%</color>" : "";
                lines.Add($"<color=#6ec8ff>Nội lực:</color> {sk.mpCost:N0}{hpStr}  |  <color=#8ecaff>Niệm:</color> {castStr}{durStr}  |  <color=#8ecaff>Hồi:</color> {cdStr}");

                var rangeParts = new List<string>(2);
                // Range is stored in tenths of a metre: range 180 shows as "18m". Ranges of 1 or
                // less are treated as melee or self and left out.
                if (sk.range > 1f) rangeParts.Add($"Tầm đánh: {sk.range * 0.1f:0.#}m");
                string aoeLine = FormatAoeSummaryVi(sk);
                if (!string.IsNullOrEmpty(aoeLine)) rangeParts.Add("Phạm vi: " + aoeLine);
                if (rangeParts.Count > 0) lines.Add("<color=#8ecaff>" + string.Join("  |  ", rangeParts) + "</color>");
            }

            // When nothing is learned, the stats line is labeled as the level-1 values of the
            // representative row.
            string curCaption = curLearned != null ? $"Chỉ số hiện tại (Cấp {curLearned.skillLevel}/{maxLv}):" : "Chỉ số Cấp 1 (Chưa học):";
            lines.Add($"<color=#96f296>{curCaption}</color> " + FormatSkillStatsVi(sk, true));

            // Prerequisites describe the next level to learn when there is one, because those are
            // the conditions the player still has to meet.
            string reqStr = FormatPrereqSummaryVi(nextUnlearned ?? sk);
            if (!string.IsNullOrEmpty(reqStr)) lines.Add("<color=#ffb870>Điều kiện tiên quyết:</color> " + reqStr);

            if (nextUnlearned != null && ch != null)
            {
                // Only the caption output is used here. The boolean result is ignored, so the
                // caption is shown whether or not learning is currently allowed.
                RensarenCombatSystem.GetSkillLearnOrUpgradeState(ch, nextUnlearned, out _, out _, out _, out _, out string nextCaption);
                string nextStats = FormatSkillStatsVi(nextUnlearned, true);
                lines.Add($"<color=#ffe27a>Cấp kế (Cấp {nextUnlearned.skillLevel}/{maxLv}):</color> {nextCaption}  •  <color=#ffd866>{nextUnlearned.spCost:N0} Điểm KN</color>");
                if (!string.IsNullOrEmpty(nextStats))
                    lines.Add($"<color=#d8f5a2>→ Chỉ số Cấp {nextUnlearned.skillLevel}:</color> {nextStats}");
            }
            else if (curLearned != null)
            {
                lines.Add("<color=#7ce88c>Đã đạt cấp tối đa (MAX)</color>");
            }

            if (!string.IsNullOrEmpty(sk.desc))
            {
                // Line breaks in the description are turned into spaces so it stays on the single
                // "Mô tả" line.
                string desc = sk.desc.Replace("\r", " ").Replace("\n", " ").Trim();
                lines.Add("<color=#c8c5ba>Mô tả: " + desc + "</color>");
            }

            return string.Join("\n", lines);
        }

        /// <summary>
        /// Formats "&lt;status name&gt; &lt;chance&gt;% (&lt;duration or distance&gt;)" for a
        /// skill's status effect. It returns empty for ManaRestore and for mp_shield skills. Keys
        /// are matched after trimming and lowercasing, but an unknown key falls back to the raw
        /// statusEffect text.
        /// </summary>
        public static string FormatStatusEffectVi(RensarenSkillDef sk)
        {
            if (sk == null || string.IsNullOrEmpty(sk.statusEffect) || sk.statusEffect == "ManaRestore" || sk.subKind == "mp_shield") return "";
            string se = sk.statusEffect.Trim().ToLowerInvariant();
            string seName = se switch
            {
                "freeze" => "Đóng băng",
                "frostbite" => "Tê cóng",
                "burn" => "Bỏng",
                "shock" => "Sốc điện",
                "poison" => "Trúng độc",
                "bleed" => "Chảy máu",
                "slow" => "Trì độn",
                "dull" => "Trì độn",
                "stun" => "Choáng",
                "knockdown" => "Hất ngã",
                "knockback" => "Đẩy lùi",
                "root" => "Trói chân",
                "fear" => "Hoảng loạn",
                "sleep" => "Ngủ mê",
                "blind" => "Loạn thị",
                "parry_down" => "Giảm Né",
                "darkness" => "Bóng tối",
                "disease" => "Dịch bệnh",
                "division" => "Phá giáp",
                "decay" => "Phá thủ VL",
                "weaken" => "Phá thủ Phép",
                "impotent" => "Suy nhược",
                "combust" => "Khóa hồi máu",
                "panic" => "Nhiễu loạn",
                "charm" => "Mê hoặc",
                "trap_bomb" => "Bẫy nổ",
                _ => sk.statusEffect
            };

            // If the next skill in the chain applies the same status with a positive chance, the
            // chance is applied per hit, so "/đòn" is appended. Only one step of the chain is
            // checked.
            bool hasRepeats = false;
            if (sk.chainNextId > 0 && sk.statusChancePct > 0)
            {
                RensarenSkillDef nxt = RensarenWorldDatabase.Instance?.GetSkill(sk.chainNextId);
                if (nxt != null && string.Equals(nxt.statusEffect, sk.statusEffect, StringComparison.OrdinalIgnoreCase) && nxt.statusChancePct > 0)
                    hasRepeats = true;
            }

            string chance = sk.statusChancePct > 0 ? $" {sk.statusChancePct}%{(hasRepeats ? "/đòn" : "")}" : "";
            // The cure degree is shown only when cureDegree is positive and one of three cases
            // holds: masteryId 514 with root or slow, a skill the warlock passive helper accepts,
            // or masteryId 516 with a RAZEA_ baseCode.
            bool pCure = sk.masteryId == 516 && sk.baseCode != null && sk.baseCode.IndexOf("RAZEA_", StringComparison.OrdinalIgnoreCase) >= 0;
            bool sCure = sk.cureDegree > 0 && ((sk.masteryId == 514 && (se == "root" || se == "slow")) || RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk) || pCure);
            string cureStr = sCure ? $", Bậc {sk.cureDegree}" : "";
            string asthenStr = RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk) && sk.dotDmgPerSec > 0
                ? $", +{sk.dotDmgPerSec} ST"
                : "";
            // Knockback shows its distance in tenths of a metre (30 gives "3m"). Other effects
            // show their duration when it exceeds 0.5s, with the cure and damage suffixes. Failing
            // that, only the cure degree is shown. For example, burn at a 20% chance for 4s with
            // no cure gives "Bỏng 20% (4s)".
            string duration = se == "knockback" ? (sk.knockbackDist > 1f ? $" ({sk.knockbackDist * 0.1f:0.#}m)" : "")
                              : (sk.statusDurationSec > 0.5f ? $" ({sk.statusDurationSec:0.#}s{cureStr}{asthenStr})"
                                 : (sCure ? $" (Bậc {sk.cureDegree}{asthenStr})" : ""));
            return seName + chance + duration;
        }

        /// <summary>
        /// Describes a skill's area of effect, with the radius in tenths of a metre. A
        /// single-target skill may still report the area of later hits in its chain.
        /// </summary>
        public static string FormatAoeSummaryVi(RensarenSkillDef sk)
        {
            if (sk == null) return "";
            // A radius of 1 or less counts as single target. The chain is then scanned for
            // follow-up hits that do have an area.
            if (sk.aoeRadius <= 1f)
            {
                if (sk.chainNextId > 0)
                {
                    RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
                    var aoeHits = new List<int>(4);
                    RensarenSkillDef firstAoe = null;
                    // The first chained row is hit 2. The walk stops after hit 6, at a missing
                    // row, or when the visited set sees a repeated id, which prevents cycles. If
                    // hits 3 and 4 have areas, the result is "Đòn 3,4: " followed by hit 3's
                    // summary.
                    int cur = sk.chainNextId;
                    int hit = 2;
                    var visited = new HashSet<int> { sk.id };
                    while (cur > 0 && hit <= 6 && visited.Add(cur))
                    {
                        RensarenSkillDef nxt = wdb?.GetSkill(cur);
                        if (nxt == null) break;
                        if (nxt.aoeRadius > 1f)
                        {
                            aoeHits.Add(hit);
                            if (firstAoe == null) firstAoe = nxt;
                        }
                        cur = nxt.chainNextId;
                        hit++;
                    }
                    if (firstAoe != null)
                        return "Đòn " + string.Join(",", aoeHits) + ": " + FormatAoeSummaryVi(firstAoe);
                }
                return "";
            }

            // Multi-arrow bow skills are described by arrow count, with maxTargets raised to at
            // least 2, plus radius and damage drop.
            if (sk.masteryId == 259 && sk.baseCode != null && sk.baseCode.IndexOf("BOW_SPECIAL_", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                string ch = sk.secondaryDmgPct > 0 && sk.secondaryDmgPct < 100
                    ? $", -{sk.secondaryDmgPct}%"
                    : "";
                return $"Bắn chùm {Mathf.Max(2, sk.maxTargets)} mũi tên ({sk.aoeRadius * 0.1f:0.#}m{ch})";
            }

            // A front cone whose width lies in (0.1, 30] is narrow enough to be labeled a forward
            // thrust rather than a fan.
            string shapeStr = sk.aoeShape switch
            {
                "front_cone" => sk.aoeWidth > 0.1f && sk.aoeWidth <= 30f ? "Đâm xuyên trước" : "Hình quạt",
                "line_pierce" => "Xuyên thấu",
                "chain" => "Lan truyền",
                "self_circle" => "Vòng quanh thân",
                "trap" => "Bẫy đất",
                _ => "Phạm vi"
            };
            // The damage drop is shown only for values from 1 to 99 percent. The target-count
            // suffix is shown only when more than one target can be hit.
            string drop = sk.secondaryDmgPct > 0 && sk.secondaryDmgPct < 100 ? $", -{sk.secondaryDmgPct}%" : "";
            string cap = sk.maxTargets > 1 ? $" ({sk.maxTargets} mục tiêu{drop})" : "";
            return $"{shapeStr} {sk.aoeRadius * 0.1f:0.#}m{cap}";
        }

        /// <summary>
        /// Produces the title and body for a skill hover tooltip. sk.groupId and the database
        /// instance are dereferenced directly, so at least one of curLearned or rep must be
        /// non-null and the database must exist. maxLv starts at the shown row's level, so it is
        /// never lower than that level.
        /// </summary>
        public static void BuildSkillTooltip(RensarenSavedCharacter ch, RensarenSkillDef rep, RensarenSkillDef curLearned, RensarenSkillDef nextUnlearned,
            out string title, out string body)
        {
            var sk = curLearned ?? rep;
            var rows = RensarenWorldDatabase.Instance.GetSkillsByGroup(sk.groupId);
            int maxLv = sk.skillLevel;
            if (rows != null)
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    // Rows with a negative uiRow or a non-positive spCost are skipped and never
                    // raise the maximum level.
                    if (rows[i].uiRow < 0 || rows[i].spCost <= 0)
                        continue;
                    if (rows[i].skillLevel > maxLv)
                        maxLv = rows[i].skillLevel;
                }
            }
            title = curLearned != null ? $"{sk.name}  [Cấp {curLearned.skillLevel}/{maxLv}]" : $"{sk.name}  [Chưa học 0/{maxLv}]";
            string rich = FormatSkillInspectorRichVi(ch, rep, curLearned, nextUnlearned, maxLv);
            // The drag, bind and cast hint is added only for learned non-passive skills, since
            // those are the only ones that can be bound or cast.
            if (curLearned != null && sk.skillType != "passive")
                rich += "\n<color=#95b5d8><i>Kéo, chuột phải để gán phím, hoặc nhấp đúp để thi triển</i></color>";
            body = rich;
        }

        /// <summary>
        /// Assigns a skill to the first empty skill slot. The search starts on the current quick
        /// page and wraps through three pages, so from page 2 it checks pages 2, 0 and 1. Within
        /// each page it checks only the first QuickSkillSlotsPerPage sub-slots. A slot index is
        /// page * QuickSlotsPerPage + sub-slot.
        /// </summary>
        void BindSkillToNextFreeQuickSlot(RensarenSavedCharacter ch, RensarenSkillDef sk)
        {
            if (ch == null || sk == null || _hud?.World == null) return;
            int curPage = _hud.CurrentQuickPage;
            int targetSlot = -1;
            for (int pOff = 0; pOff < 3 && targetSlot < 0; pOff++)
            {
                int page = (curPage + pOff) % 3;
                for (int subSlot = 0; subSlot < RensarenWorldManager.QuickSkillSlotsPerPage; subSlot++)
                {
                    int candidate = page * RensarenWorldManager.QuickSlotsPerPage + subSlot;
                    if (!ch.quickSlots.Exists(q => q.slot == candidate))
                    {
                        targetSlot = candidate;
                        break;
                    }
                }
            }
            // When every checked slot is taken, the first slot of the current page is reused.
            if (targetSlot < 0)
                targetSlot = curPage * RensarenWorldManager.QuickSlotsPerPage;

            int targetPage = targetSlot / RensarenWorldManager.QuickSlotsPerPage;
            // The HUD switches to the chosen page before assigning, so the new binding is on
            // screen.
            if (targetPage != curPage)
                _hud.SetQuickPage(targetPage);

            _hud.World.AssignQuickSlot(targetSlot, "skill", sk.id);
            // The page and slot numbers in the toast are shown 1-based.
            _hud.ShowToast($"Đã gán {sk.name} vào Trang {targetPage + 1} - Ô kỹ năng {(targetSlot % RensarenWorldManager.QuickSlotsPerPage) + 1}!", true);
        }

        /// <summary>
        /// Builds a quick-slot tooltip and returns whether one was produced. Skill entries return
        /// false here. Item entries show the total count, summed over every inventory stack with
        /// the same item id. Unknown kinds or unknown item ids return false with empty strings.
        /// </summary>
        public static bool BuildQuickSlotTooltip(RensarenSavedCharacter ch, RensarenQuickSlotEntry entry, out string title, out string body)
        {
            title = "";
            body = "";
            if (ch == null || entry == null) return false;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;

            if (entry.kind == "skill")
            {
                return false;
            }
            else if (entry.kind == "item")
            {
                RensarenGameItemDef itm = wdb.GetItem(entry.refId);
                if (itm == null) return false;
                int totalCount = 0;
                foreach (var it in ch.inventory) if (it.itemId == itm.id) totalCount += it.count;
                title = $"{itm.name} (x{totalCount})";
                // Consumables show their restore amounts; every other slot value is shown as
                // equipment with attack ranges.
                body = itm.slot == "consumable"
                    ? $"Vật phẩm tiêu hao (Cấp {itm.reqLevel})\nHồi Sinh lực: +{itm.hpRestore} | Hồi Nội lực: +{itm.mpRestore}"
                    : $"Trang bị Cấp {itm.reqLevel}\nCông VL:{itm.phyAtkMin}~{itm.phyAtkMax} Phép:{itm.magAtkMin}~{itm.magAtkMax}";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps a mastery id to its fixed description text, with a generic text for any id not
        /// listed.
        /// </summary>
        static string GetMasteryExplanationVi(int masteryId)
        {
            switch (masteryId)
            {
                case 257: return "Kiếm pháp & Đao pháp Phi Thiên: Cân bằng công thủ, kết hợp Khiên để đỡ đòn, đánh ngã và tung liên hoàn kiếm khí uy lực.";
                case 258: return "Thương pháp & Đại Đao Hắc Sát: Sức công phá vật lý vượt trội, tăng Sinh lực tối đa, đánh đẩy lùi và càn quét diện rộng.";
                case 259: return "Cung thuật Phá Thiên: Bắn xa 18m chính xác tuyệt đối, tăng tầm bắn, tỷ lệ chí mạng và bắn xuyên phá nhiều mục tiêu.";
                case 273: return "Nội công Băng Hệ: Khắc chế đối thủ bằng Đóng Băng & Băng Giá, tăng Phòng thủ Vật lý và tạo Hộ Thể Băng hấp thụ sát thương.";
                case 274: return "Nội công Lôi Hệ: Tăng mạnh Tốc độ di chuyển (Thảo Thượng Phi), sát thương Phép thuật, né tránh và chiêu sét lan truyền.";
                case 275: return "Nội công Hỏa Hệ: Đốt cháy kẻ địch, gia tăng tối đa Công Vật lý, Phòng thủ Phép thuật và Khiên Lửa kháng dị trạng.";
                case 276: return "Nội công Hồi sinh & Trị liệu: Hồi phục Sinh lực, hóa giải dị trạng, hồi sinh đồng đội và gây suy yếu phòng thủ kẻ địch.";
                case 513: return "Chiến Binh Châu Âu: Thành thạo Kiếm 1 tay, Kiếm 2 tay và Rìu đôi; tiên phong bảo vệ đồng đội bằng Khiên sắt & san sẻ sát thương.";
                case 514: return "Pháp Sư Châu Âu: Chưởng pháp Đất, Băng, Hỏa, Lôi có sức hủy diệt lớn nhất Con Đường Tơ Lụa ở tầm xa.";
                case 515: return "Đạo Tặc Châu Âu: Tinh thông Nỏ và Dao găm, tàng hình ám sát chí mạng cao và cơ động tuyệt vời.";
                case 516: return "Thuật Sĩ Châu Âu: Khống chế chiến trường bằng lời nguyền giảm công thủ, gây độc, choáng, ngủ và rút sinh lực mục tiêu.";
                case 517: return "Nhạc Công Châu Âu: Dùng tiếng đàn tăng Tốc chạy tổ đội, hồi phục Nội lực, chống quái chủ động và gây sát thương sóng âm.";
                case 518: return "Mục Sư Châu Âu: Chuyên trị liệu diện rộng, ban phước tăng STR/INT, hồi sinh và tạo vòng bảo vệ cho toàn tổ đội.";
                default: return "Nâng cấp cấp độ Tuyệt kỹ để mở khóa các kỹ năng cao cấp hơn và gia tăng sức mạnh nhân vật.";
            }
        }

        /// <summary>
        /// Opens the confirm dialog for raising a mastery by one level. It needs character data and
        /// the practice window widgets. If GetMasteryUpgradeState refuses, an error sound plays and
        /// its reason is toasted. The body shows the per-character limit as min(level, 80) and the
        /// total mastery levels going up by one against the global cap.
        /// </summary>
        void OpenSkillPracticeBoxForMastery(int masteryId)
        {
            RensarenSavedCharacter ch = _hud?.World?.Stats?.CharData;
            if (ch == null || _skillPracticeWin == null || _skillPracticeBody == null) return;
            RensarenMasteryDef md = RensarenWorldDatabase.Instance?.GetMastery(masteryId);
            string masteryTitle = GetLocalizedMasteryTitle(masteryId, md?.name ?? "");
            if (!RensarenCombatSystem.GetMasteryUpgradeState(ch, masteryId, out int preLv, out int postLv, out int spCost, out string reqFailTip))
            {
                RensarenAudioManager.Instance?.PlayUiError();
                _hud.ShowToast(reqFailTip, true);
                return;
            }

            int totalLv = RensarenCombatSystem.GetTotalMasteryLevels(ch);
            int globalCap = RensarenCombatSystem.GetMasteryCap(ch);
            string body = GetMasteryExplanationVi(masteryId) + "\n\n" +
                          $"<color=#a8d8ff>• Cấp tuyệt kỹ:</color>  {preLv} → <color=#ffd953><b>{postLv}</b></color> (Tối đa theo cấp nhân vật: {Mathf.Min(ch.level, 80)})\n" +
                          $"<color=#a8d8ff>• Tổng cấp tuyệt kỹ:</color>  {totalLv} → {totalLv + 1} / {globalCap}";

            RenderSkillPracticeBox("Nâng cấp tuyệt kỹ [" + masteryTitle + "]", true, GetMasterySprite(masteryId, true), masteryTitle + " Tuyệt kỹ",
                postLv, body,
                $"Nâng cấp tuyệt kỹ [{masteryTitle}] lên cấp độ [{postLv}]", spCost, ch.sp, () =>
                {
                    // The dialog closes and the skill window refreshes only when the upgrade
                    // succeeds; a failed attempt leaves the dialog open.
                    if (_hud.World.Combat.TryUpgradeMastery(masteryId))
                    {
                        _skillPracticeWin.SetActive(false);
                        RefreshSkillWindow();
                    }
                });
        }

        /// <summary>
        /// Opens the confirm dialog for learning or upgrading the given skill row, after the same
        /// allow check as for masteries.
        /// </summary>
        void OpenSkillPracticeBoxForSkill(int skillId)
        {
            RensarenSavedCharacter ch = _hud?.World?.Stats?.CharData;
            RensarenSkillDef sk = RensarenWorldDatabase.Instance?.GetSkill(skillId);
            if (ch == null || sk == null || _skillPracticeWin == null || _skillPracticeBody == null) return;

            if (!RensarenCombatSystem.GetSkillLearnOrUpgradeState(ch, sk, out _, out _, out _, out _, out string reason))
            {
                RensarenAudioManager.Instance?.PlayUiError();
                _hud.ShowToast(reason, true);
                return;
            }

            // sk is the row about to be learned, so a level above 1 means the skill is being
            // upgraded rather than learned for the first time.
            bool isLearned = sk.skillLevel > 1;
            string masteryTitle = GetLocalizedMasteryTitle(sk.masteryId, "");
            var sb = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(sk.desc))
                sb.AppendLine(sk.desc.Trim());
            sb.AppendLine();
            sb.AppendLine($"<color=#a8d8ff>• Nhánh tuyệt kỹ:</color> {masteryTitle} (Yêu cầu Cấp {sk.reqMasteryLevel})");
            if (sk.mpCost > 0) sb.AppendLine($"<color=#78d4ff>• Tiêu hao Nội lực (MP):</color> {sk.mpCost:N0}");
            // Range is listed only above 3 tenths of a metre. Buff duration is listed only for
            // buff skills.
            if (sk.range > 3f) sb.AppendLine($"<color=#ffe088>• Phạm vi thi triển:</color> {(sk.range * 0.1f):0.#}m");
            if (sk.cooldownMs > 0) sb.AppendLine($"<color=#d0d8e4>• Thời gian hồi chiêu:</color> {(sk.cooldownMs / 1000f):0.##} giây");
            if (sk.dmgFactorPct > 0) sb.AppendLine($"<color=#ffba70>• Sát thương / Uy lực:</color> {sk.dmgFactorPct}%{(sk.hitCount > 1 ? $" ({sk.hitCount} đòn)" : "")}");
            if (sk.durMs > 0 && sk.skillType == "buff") sb.AppendLine($"<color=#88ffaa>• Thời gian duy trì:</color> {(sk.durMs / 1000f):0.#} giây");

            // If the skill's icon sprite cannot be resolved, the disabled mastery icon is used
            // instead.
            Sprite icon = UiSp(sk.icon + ".ddj") ?? UiSp("interface/skill/skl_mastery_disable.png");
            RenderSkillPracticeBox(isLearned ? "Nâng cấp kỹ năng [" + sk.name + "]" : "Luyện kỹ năng [" + sk.name + "]", false, icon,
                sk.name, sk.skillLevel, sb.ToString().TrimEnd(),
                isLearned ? $"Nâng cấp kỹ năng [{sk.name}] lên cấp độ [{sk.skillLevel}]" : "Luyện kỹ năng [" + sk.name + "]",
                sk.spCost, ch.sp, () =>
                {
                    // As with masteries, the window closes and refreshes only after TryLearnSkill
                    // succeeds.
                    if (_hud.World.Combat.TryLearnSkill(skillId))
                    {
                        _skillPracticeWin.SetActive(false);
                        RefreshSkillWindow();
                    }
                });
        }
    }
}

/*
 * Resolves one skill hit against one monster, and handles learning skills and raising masteries
 * for the saved character. ApplySkillHit combines player stats, the skill definition and the
 * monster's multipliers and defences into a single damage number, or only draws aggro. It can then
 * roll knockback and status procs, and it reads and may clear the _stealthOpenerActive flag. The
 * mastery and skill paths each pair a static check, which only reads the character and reports why
 * an action is blocked, with an instance Try method. That method runs the check first, then
 * deducts SP, changes the character data, recalculates stats, refreshes the HUD and saves the
 * profile last.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.Universal;
using RENSAREN.Data;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenCombatSystem : MonoBehaviour
    {
        private readonly System.Collections.Generic.Dictionary<int, float> _cooldownEndByGroup = new System.Collections.Generic.Dictionary<int, float>();
        private readonly System.Collections.Generic.Dictionary<int, float> _cooldownDurByGroup = new System.Collections.Generic.Dictionary<int, float>();
        private readonly System.Collections.Generic.List<GameObject> _activeCastEfxs = new System.Collections.Generic.List<GameObject>();
        private readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<GameObject>> _activeCastEfxsById =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<GameObject>>();
        private readonly System.Collections.Generic.List<GameObject> _activeHandEfxs = new System.Collections.Generic.List<GameObject>();
        private readonly List<RensarenWeaponMirageRibbon> _activeNormalMirages = new(2);

        private static readonly int[] DefaultComboAids = { 2, 5 };

        public string ActiveCastLabel { get; private set; } = "";

        /// <summary>
        /// Runs in three stages: damage (or taunt/aggro for skills with no damage), MP steal, then
        /// knockback and status procs when allowKbAndStatus is true. splashMult scales every damage
        /// value. isChainStep lowers the factor floor. forceStealthCrit forces the assassination
        /// multiplier without consuming the stealth opener flag.
        /// </summary>
        private void ApplySkillHit(RensarenWorldManager wm, RensarenSkillDef sk, RensarenMonsterAI m, float splashMult,
            bool allowKbAndStatus = true, bool isChainStep = false, bool forceStealthCrit = false)
        {
            // A missing or dead target gets nothing at all: no damage, no aggro, no MP steal and
            // no status rolls.
            if (m == null || m.IsDead)
                return;

            // Drain skills count as damaging even when both damage fields are zero, so they never
            // fall into the taunt or aggro-only branches.
            bool healOrDrainOnly = string.Equals(sk.subKind, "hp_drain", StringComparison.OrdinalIgnoreCase)
                || string.Equals(sk.subKind, "mp_drain", StringComparison.OrdinalIgnoreCase);
            // A skill with no percent factor and no max bonus deals no damage, so applied stays 0
            // and no MP is stolen.
            bool noDamage = !healOrDrainOnly && sk.dmgFactorPct <= 0 && sk.maxBonusDmg <= 0;
            int applied = 0;
            if (!noDamage)
            {
                // BerserkDmgBonusPct 20 gives 1.2. It scales drain amounts, the imbue bonus and
                // the skill bonus roll, but not the base attack roll.
                float berserkDmgMult = wm.Stats.IsBerserkActive
                    ? 1f + wm.Stats.BerserkDmgBonusPct * 0.01f
                    : 1f;
                if (healOrDrainOnly && sk.dmgFactorPct <= 0)
                {
                    // hp_drain uses healAmount plus 45% of MagAtkMin, with a floor of 25; mp_drain
                    // uses dotDmgPerSec plus 40%, with a floor of 30. Example: healAmount 40 and
                    // MagAtkMin 100 without berserk give 40 + 45 = 85.
                    int tickRaw = sk.subKind == "hp_drain"
                        ? Mathf.Max(25, Mathf.RoundToInt(sk.healAmount * berserkDmgMult) + Mathf.RoundToInt(wm.Stats.MagAtkMin * 0.45f))
                        : Mathf.Max(30, Mathf.RoundToInt(sk.dotDmgPerSec * berserkDmgMult) + Mathf.RoundToInt(wm.Stats.MagAtkMin * 0.4f));
                    // The drain path applies only splash and magic damage-taken, with a floor of
                    // 4, and skips crit and defence entirely: 85 at full splash and a multiplier
                    // of 1 lands as 85.
                    int tick = Mathf.Max(4, Mathf.RoundToInt(tickRaw * splashMult * m.MagDamageTakenMult));
                    applied = tick;
                    m.TakeDamage(tick, false, wm.PlayerCtrl.transform);
                }
                else
                {
                // The integer Random.Range excludes its max, so the +1 lets the top attack value
                // be rolled.
                int atk = sk.isMagic
                    ? UnityEngine.Random.Range(wm.Stats.MagAtkMin, wm.Stats.MagAtkMax + 1)
                    : UnityEngine.Random.Range(wm.Stats.PhyAtkMin, wm.Stats.PhyAtkMax + 1);
                    if (!sk.isMagic)
                        atk += Mathf.RoundToInt(wm.Stats.ImbueBonusDmg * berserkDmgMult);
                    // The Max keeps the range from inverting when maxBonusDmg is below
                    // minBonusDmg; the roll is then berserk-scaled.
                    int skBonus = Mathf.RoundToInt(UnityEngine.Random.Range(sk.minBonusDmg, Mathf.Max(sk.minBonusDmg, sk.maxBonusDmg) + 1) * berserkDmgMult);
                // The floor is 0.25 for chain steps and warlock passive skills and 0.8 otherwise.
                // dmgFactorPct 50 yields 0.5 on a chain step but 0.8 on a normal cast.
                float factor = Mathf.Max((isChainStep || RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk)) ? 0.25f : 0.8f, sk.dmgFactorPct / 100f);

                // Thuần Hệ mastery 514: baseCode encodes element sub-branch (EARTH/COLD/FIRE/…).
                if (sk.masteryId == 514 && sk.isMagic && !string.IsNullOrEmpty(sk.baseCode))
                {
                    // The first matching substring wins, and PSYCHICA_ draws on the light bonus.
                    // elemPct 15 multiplies factor by 1.15.
                    int elemPct = 0;
                    if (sk.baseCode.IndexOf("EARTHA_", StringComparison.OrdinalIgnoreCase) >= 0)
                        elemPct = wm.Stats.EarthMasteryBonusPct;
                    else if (sk.baseCode.IndexOf("COLDA_", StringComparison.OrdinalIgnoreCase) >= 0)
                        elemPct = wm.Stats.ColdMasteryBonusPct;
                    else if (sk.baseCode.IndexOf("FIREA_", StringComparison.OrdinalIgnoreCase) >= 0)
                        elemPct = wm.Stats.FireMasteryBonusPct;
                    else if (sk.baseCode.IndexOf("PSYCHICA_", StringComparison.OrdinalIgnoreCase) >= 0)
                        elemPct = wm.Stats.LightMasteryBonusPct;
                    if (elemPct > 0)
                        factor *= 1f + elemPct * 0.01f;
                }
                else if (RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk) && wm.Stats.WarlockDotDmgBonusPct > 0)
                    factor *= 1f + wm.Stats.WarlockDotDmgBonusPct * 0.01f;

                // Folding the damage-taken multiplier into factor makes it apply to both the
                // attack roll and the skill bonus.
                factor *= sk.isMagic ? m.MagDamageTakenMult : m.PhyDamageTakenMult;

                // Hạ gục / Quật ngã (masteryId 257, code chứa DOWNATTACK).
                // Khi mục tiêu đang bị knockdown/stun: nhân downBonusPct, nếu không có
                // thì *1.25 với baseCode _A, còn lại *1.5.
                if (sk.masteryId == 257 && sk.code.IndexOf("DOWNATTACK", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    string s = m.ActiveStatusEffect;
                    if (s == "knockdown" || s == "stun")
                    {
                        // A downBonusPct below 105 is ignored in favour of the fixed fallbacks;
                        // 130 gives x1.3.
                        float downMult = sk.downBonusPct >= 105
                            ? sk.downBonusPct / 100f
                            : (sk.baseCode != null && sk.baseCode.EndsWith("_A", StringComparison.OrdinalIgnoreCase) ? 1.25f : 1.5f);
                        factor *= downMult;
                        // The popup is shown only for chain steps or full-strength hits, so
                        // reduced splash hits don't stack text.
                        if (isChainStep || splashMult >= 0.99f)
                            RensarenVfxPlayer.SpawnFloatingDamage(m.transform.position + Vector3.up * 22f,
                                $"Hạ Gục x{downMult:0.##}!", new Color(1f, 0.85f, 0.25f));
                    }
                }

                // 6% base plus percentage points, clamped to 5–90%. CritBonus 10 plus a skill
                // critBonus of 4 gives 0.20.
                float critChance = Mathf.Clamp(0.06f + (wm.Stats.CritBonus + sk.critBonus) * 0.01f, 0.05f, 0.90f);
                // Stealth opener: guaranteed critical with a larger multiplier.
                bool stealthActive = forceStealthCrit
                    || (_stealthOpenerActive && !sk.isMagic);
                // Magic skills and forced stealth crits leave the flag set; only the first
                // physical hit while it is set clears it.
                if (!forceStealthCrit && stealthActive)
                    _stealthOpenerActive = false; // Stealth là opener 1 lần duy nhất
                bool crit = stealthActive || UnityEngine.Random.value < critChance;
                // The skill bonus counts at 45%, and stealth (1.85) replaces the crit multiplier
                // (1.65). Example: atk 200, skBonus 100, factor 1, full splash, crit → (200 + 45)
                // × 1.65 = 404.25 → 404.
                int rawHit = Mathf.RoundToInt((atk + skBonus * 0.45f) * factor * splashMult
                    * (stealthActive ? 1.85f : (crit ? 1.65f : 1f)));
                if (stealthActive)
                    RensarenVfxPlayer.SpawnFloatingDamage(m.transform.position + Vector3.up * 22f, "Ám Sát!",
                        new Color(0.72f, 0.55f, 1f));
                // Defence is scaled by division and buff multipliers, reduced by the weaken/decay
                // penalties and never below 0.
                int mobDef = Mathf.Max(0,
                    Mathf.RoundToInt((sk.isMagic ? m.EffectiveMagDef : m.EffectivePhyDef) * m.DivisionDefMult * m.ActiveDefBuffMult)
                    - (sk.isMagic ? m.WeakenMagDefPenalty : m.DecayPhyDefPenalty));
                int absorb = sk.isMagic ? m.Def.magAbsorb : m.Def.phyAbsorb;
                // absorb 100 gives 100 / 145, about 0.69; zero or negative absorb leaves damage
                // unchanged.
                float absorbMult = absorb > 0 ? 100f / (100f + absorb * 0.45f) : 1f;
                // Softer scaling against unique bosses with high defence.
                float uniqueDefBalance = m.IsUniqueBoss ? 1f / (1f + mobDef / 380f) : 1f;
                // flat def still shaves a chunk off; absorb rate % cuts proportionally.
                int reduced = Mathf.Max(4, Mathf.RoundToInt(rawHit * uniqueDefBalance * absorbMult) - Mathf.RoundToInt(mobDef * 0.3f));
                applied = reduced;
                    // The berserk hit effect spawns only on full-strength hits.
                    if (wm.Stats.IsBerserkActive && splashMult >= 0.99f)
                        RensarenEfpRuntime.SpawnPhaseEfp(wm.Stats.GetActiveBerserkHitEfp(), m.transform.position + Vector3.up * 9f,
                            Quaternion.identity, Color.white, 0.70f, null, 1.05f, 0f, 1f, false);
                m.TakeDamage(reduced, crit, wm.PlayerCtrl.transform);
                }
            }
            else if (sk.aggroModPct > 0)
                m.ForceTaunt(wm.PlayerCtrl.transform);
            else
                m.NotifyAggroOnly(wm.PlayerCtrl.transform);

            // Only hits that applied damage steal MP: applied × MpStealPct × 0.0025, at least 2,
            // capped at maxMp. 374 damage at 20% returns 18.7 → 19.
            if (applied > 0 && wm.Stats.MpStealPct > 0 && wm.Stats.CharData != null)
            {
                int mpBack = Mathf.Max(2, Mathf.RoundToInt(applied * wm.Stats.MpStealPct * 0.0025f));
                wm.Stats.CharData.mp = Mathf.Min(wm.Stats.CharData.maxMp, wm.Stats.CharData.mp + mpBack);
            }
            if (allowKbAndStatus)
            {
                // An unset statusChancePct defaults to 25, and this one chance drives both the
                // knockback and the status rolls.
                int procPct = sk.statusChancePct > 0 ? sk.statusChancePct : 25;
                // Psychic area skills under mastery 514 knock back at 80% regardless of their
                // status chance.
                int kbPct = (sk.masteryId == 514 && sk.baseCode != null
                    && sk.baseCode.IndexOf("PSYCHICA_AREA_", StringComparison.OrdinalIgnoreCase) >= 0) ? 80 : procPct;

                // Range(0, 100) yields 0–99, so a percentage of 25 succeeds 25 times in 100.
                if (sk.knockbackDist > 0.5f && wm.PlayerCtrl != null && UnityEngine.Random.Range(0, 100) < kbPct)
                {
                    // Unique bosses and defs with canKnockback false show a resist marker instead;
                    // a null Def still falls through to the knockback.
                    if (m.IsUniqueBoss || (m.Def != null && !m.Def.canKnockback))
                    {
                        RensarenVfxPlayer.SpawnPk2HitCount(m.transform.position + Vector3.up * 26f, 0,
                            RensarenVfxPlayer.RensarenHitCountKind.Resist);
                    }
                    else
                    {
                        Vector3 away = m.transform.position - wm.PlayerCtrl.transform.position;
                        away.y = 0f;
                        // Skips the push when the two positions nearly coincide, where normalizing
                        // would give no usable direction.
                        if (away.sqrMagnitude > 0.01f)
                        {
                            // The distance is clamped to 8–52, and the slide plays out over 0.18
                            // seconds in a coroutine.
                            float kbDist = Mathf.Clamp(sk.knockbackDist, 8f, 52f);
                            StartCoroutine(CoKnockbackSlide(wm, m, away.normalized, kbDist, 0.18f));
                            RensarenVfxPlayer.SpawnFloatingDamage(m.transform.position + Vector3.up * 20f,
                                "Đẩy lùi!", new Color(1f, 0.78f, 0.35f));
                        }
                    }
                }

                // A successful freeze roll (fixed at 6 s) replaces the skill's own status for this
                // hit. A "knockback" status is excluded because the push is handled above.
                if (sk.freezeChancePct > 0 && UnityEngine.Random.Range(0, 100) < sk.freezeChancePct)
                {
                    m.ApplyStatusEffect("freeze", 6f, wm.PlayerCtrl.transform);
                    RensarenEfpRuntime.AttachMonsterStatusVfx(m, "freeze", 6f);
                }
                else if (!string.IsNullOrEmpty(sk.statusEffect)
                    && !string.Equals(sk.statusEffect, "knockback", StringComparison.OrdinalIgnoreCase)
                    && UnityEngine.Random.Range(0, 100) < procPct)
                {
                    // Without a configured duration, knockdown lasts 3.5 s and any other status 4
                    // s.
                    float dur = sk.statusDurationSec > 0.1f ? sk.statusDurationSec
                        : (sk.statusEffect == "knockdown" ? 3.5f : 4f);
                    // The warlock and curse duration bonuses are exclusive, and the curse bonus
                    // applies only to poison under mastery 515.
                    if (RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk) && wm.Stats.WarlockDotDurBonusPct > 0)
                        dur *= 1f + wm.Stats.WarlockDotDurBonusPct * 0.01f;
                    else if (sk.masteryId == 515 && wm.Stats.CurseDurBonusPct > 0 && sk.statusEffect == "poison")
                        dur *= 1f + wm.Stats.CurseDurBonusPct * 0.01f;
                    // The mastery 515 damage bonus covers both poison and bleed, and only a
                    // positive per-second value is scaled.
                    int dotEff = sk.dotDmgPerSec;
                    if (dotEff > 0 && RensarenPlayerStats.UsesWarlockDarkMentalistPassive(sk) && wm.Stats.WarlockDotDmgBonusPct > 0)
                        dotEff = Mathf.RoundToInt(dotEff * (1f + wm.Stats.WarlockDotDmgBonusPct * 0.01f));
                    else if (dotEff > 0 && sk.masteryId == 515 && wm.Stats.PoisonDmgBonusPct > 0
                        && (sk.statusEffect == "poison" || sk.statusEffect == "bleed"))
                        dotEff = Mathf.RoundToInt(dotEff * (1f + wm.Stats.PoisonDmgBonusPct * 0.01f));
                    m.ApplyStatusEffect(sk.statusEffect, dur, wm.PlayerCtrl.transform, dotEff);
                    RensarenEfpRuntime.AttachMonsterStatusVfx(m, sk.statusEffect, dur);
                }
                // 20% Darkness (baseCode …_D).
                if (sk.masteryId == 259 && string.Equals(sk.baseCode, "SKILL_CH_BOW_AREA_D", StringComparison.OrdinalIgnoreCase)
                    && UnityEngine.Random.Range(0, 100) < 20)
                {
                    m.ApplyStatusEffect("darkness", 10f, wm.PlayerCtrl.transform);
                    RensarenEfpRuntime.AttachMonsterStatusVfx(m, "darkness", 10f);
                }
                // The imbue status is attempted on every hit that allows procs, after the skill's
                // own effects.
                ApplyActiveImbueStatus(wm, m);
            }
        }

        // ------------------------------------------------------------------
        // Mastery Upgrade / Learn Logic
        // ------------------------------------------------------------------
        public static int GetMasteryCap(RensarenSavedCharacter ch)
        {
            // A null character or race 0 gets 300; otherwise the cap is twice the level, counting
            // at most 80 levels. Level 45 gives 90, and the highest is 160.
            if (ch == null) return 300;
            if (ch.race == 0) return 300;
            return Mathf.Min(ch.level, 80) * 2;
        }

        public static int GetTotalMasteryLevels(RensarenSavedCharacter ch)
        {
            // Sums levels across every mastery, so the cap is shared by all of them.
            if (ch?.masteries == null) return 0;
            int sum = 0;
            for (int i = 0; i < ch.masteries.Count; i++) sum += ch.masteries[i].level;
            return sum;
        }

        /// <summary>
        /// Only reads the character. The out values are filled before the checks, so a caller can
        /// still show the cost and levels on failure. Checks run in order: total cap, per-mastery
        /// level limit, SP.
        /// </summary>
        public static bool GetMasteryUpgradeState(RensarenSavedCharacter ch, int masteryId,
            out int curLv, out int nextLv, out int spCost, out string errorReason)
        {
            curLv = 0;
            nextLv = 1;
            spCost = 0;
            errorReason = "";
            if (ch == null) { errorReason = "Không tìm thấy dữ liệu nhân vật."; return false; }

            RensarenLearnedMastery lm = ch.masteries?.Find(m => m.masteryId == masteryId);
            curLv = lm != null ? lm.level : 0;
            nextLv = curLv + 1;
            // The cost is for the next level, looked up before any check fails.
            spCost = RensarenWorldDatabase.Instance.GetMasterySpCost(nextLv);

            int cap = GetMasteryCap(ch);
            int total = GetTotalMasteryLevels(ch);
            // With a cap of 90 and 90 levels already spent, any further upgrade is blocked.
            if (total + 1 > cap)
            {
                errorReason = $"Không thể học do giới hạn tuyệt kỹ ({cap}).";
                return false;
            }

            int maxAllowedLv = Mathf.Min(ch.level, 80);
            // A single mastery can't exceed the character level, itself capped at 80.
            if (curLv >= maxAllowedLv)
            {
                errorReason = $"Không thể nâng tuyệt kỹ do cấp độ của bạn còn thấp (Cấp hiện tại: {maxAllowedLv}).";
                return false;
            }

            if (ch.sp < spCost)
            {
                errorReason = $"Không thể học tuyệt kỹ do thiếu điểm kỹ năng (Cần {spCost:N0} SP).";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Validates first, then creates the entry at level 0 if missing, deducts SP and sets the
        /// new level. Feedback, recalculation and saving follow.
        /// </summary>
        public bool TryUpgradeMastery(int masteryId)
        {
            RensarenWorldManager wm = RensarenWorldManager.Instance;
            RensarenSavedCharacter ch = wm?.Stats?.CharData;
            if (ch == null) return false;

            if (!GetMasteryUpgradeState(ch, masteryId, out int curLv, out int nextLv, out int spCost, out string err))
            {
                RensarenAudioManager.Instance?.PlayUiError();
                wm.Hud?.ShowToast(err, true);
                return false;
            }

            RensarenLearnedMastery lm = ch.masteries.Find(m => m.masteryId == masteryId);
            if (lm == null)
            {
                lm = new RensarenLearnedMastery { masteryId = masteryId, level = 0 };
                ch.masteries.Add(lm);
            }
            ch.sp -= spCost;
            lm.level = nextLv;
            RensarenAudioManager.Instance?.PlayLevelUp();

            if (wm.PlayerCtrl != null)
                RensarenEfpRuntime.SpawnPhaseEfp("system/system_levelup.efp", wm.PlayerCtrl.transform.position,
                    wm.PlayerCtrl.transform.rotation, new Color(0.55f, 0.88f, 1f), 2f, wm.PlayerCtrl.transform, 0.85f, 0f, 1f, false, false);

            // Stats are recalculated before the HUD refresh so the mini info shows the new
            // mastery.
            wm.Stats.Recalculate();
            wm.Hud?.RefreshPlayerMiniInfo();

            RensarenMasteryDef msk = RensarenWorldDatabase.Instance?.GetMastery(masteryId);
            // Falls back to the id when the definition or its name is missing.
            string name = msk != null && !string.IsNullOrEmpty(msk.name) ? msk.name : $"#{masteryId}";
            wm.Hud?.AppendChatLog(
                $"<color=#88e8ff>[Hệ thống] Đạt được tuyệt kỹ của kỹ năng [{name}] (Cấp {nextLv})!</color>");
            // Saves only after all changes, so a failed check leaves nothing to persist.
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Checks up to two group requirements, each active only when both its id and level are
        /// positive. The first failing one sets the message.
        /// </summary>
        public static bool AreSkillGroupPrereqsMet(RensarenSavedCharacter ch, RensarenSkillDef sk, out string missingText)
        {
            missingText = "";
            if (ch == null || sk == null) return false;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;

            if (sk.reqGroupId > 0 && sk.reqGroupLevel > 0)
            {
                if (!HasLearnedGroupLevel(ch, wdb, sk.reqGroupId, sk.reqGroupLevel, out string gName))
                {
                    missingText = $"Cần học {gName} Cấp {sk.reqGroupLevel} trước!";
                    return false;
                }
            }
            if (sk.reqGroupId2 > 0 && sk.reqGroupLevel2 > 0)
            {
                if (!HasLearnedGroupLevel(ch, wdb, sk.reqGroupId2, sk.reqGroupLevel2, out string gName))
                {
                    missingText = $"Cần học {gName} Cấp {sk.reqGroupLevel2} trước!";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The display name comes from the first skill in the group, or a "#id" fallback. It is set
        /// whether or not the check passes. The check passes when any learned skill in the group
        /// has reached minLevel.
        /// </summary>
        private static bool HasLearnedGroupLevel(RensarenSavedCharacter ch, RensarenWorldDatabase wdb, int groupId, int minLevel, out string groupSkillName)
        {
            groupSkillName = $"Kỹ năng #{groupId}";
            var allInGroup = wdb.GetSkillsByGroup(groupId);
            if (allInGroup != null && allInGroup.Count > 0)
            {
                groupSkillName = allInGroup[0].name;
            }
            
            foreach (var learnedId in ch.learnedSkillIds)
            {
                RensarenSkillDef learnedSk = wdb.GetSkill(learnedId);
                if (learnedSk != null && learnedSk.groupId == groupId && learnedSk.skillLevel >= minLevel)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks run in order: direct prerequisite, group prerequisites, level cap, mastery level,
        /// SP. Flags for checks after the first failure keep their default true.
        /// </summary>
        public static bool GetSkillLearnOrUpgradeState(RensarenSavedCharacter ch, RensarenSkillDef sk,
            out bool prereqOk, out bool mastOk, out bool spOk, out bool capOk, out string reason)
        {
            prereqOk = true; mastOk = true; spOk = true; capOk = true;
            reason = "Sẵn sàng học";

            if (ch == null || sk == null) { prereqOk = false; reason = "Không hợp lệ"; return false; }

            // A missing prerequisite is still accepted when it is an SP-free, hidden (uiRow < 0)
            // chain skill and the group already has level skillLevel − 1, at least 1. A level 3
            // skill then needs group level 2.
            if (sk.reqSkillId > 0 && !ch.learnedSkillIds.Contains(sk.reqSkillId))
            {
                var reqSk = RensarenWorldDatabase.Instance.GetSkill(sk.reqSkillId);
                // Chain check: các SP-0 chain member đã được học → pass
                bool chainSatisfied = reqSk != null && reqSk.spCost == 0 && reqSk.uiRow < 0
                    && HasLearnedGroupLevel(ch, RensarenWorldDatabase.Instance, sk.groupId,
                        Mathf.Max(1, sk.skillLevel - 1), out _);
                if (!chainSatisfied)
                {
                    prereqOk = false;
                    reason = $"Cần học {reqSk?.name ?? "cấp trước"} Cấp {sk.reqSkillLevel}";
                    return false;
                }
            }

            if (!AreSkillGroupPrereqsMet(ch, sk, out string grpReason))
            {
                prereqOk = false;
                reason = grpReason;
                return false;
            }

            int maxAllowedLv = Mathf.Min(ch.level, 80);
            // Compares the required mastery level with the character level capped at 80, which is
            // why the message names the character level.
            capOk = sk.reqMasteryLevel <= maxAllowedLv;
            if (!capOk) { reason = $"Cần Nhân vật Cấp {sk.reqMasteryLevel}"; return false; }

            RensarenLearnedMastery lm = ch.masteries.Find(m => m.masteryId == sk.masteryId);
            int curLv = lm != null ? lm.level : 0;
            mastOk = curLv >= sk.reqMasteryLevel;
            if (!mastOk) { reason = $"Cần Tuyệt kỹ Cấp {sk.reqMasteryLevel} (hiện Cấp {curLv})"; return false; }

            spOk = ch.sp >= sk.spCost;
            if (!spOk) { reason = $"Thiếu Điểm KN (cần {sk.spCost}, còn {ch.sp})"; return false; }

            return true;
        }

        public bool TryLearnSkill(int skillId)
        {
            RensarenWorldManager wm = RensarenWorldManager.Instance;
            RensarenSavedCharacter ch = wm?.Stats?.CharData;
            RensarenSkillDef sk = RensarenWorldDatabase.Instance.GetSkill(skillId);
            if (ch == null || sk == null) return false;
            // A skill that is already learned returns false without any toast.
            if (ch.learnedSkillIds.Contains(skillId)) return false;

            if (!GetSkillLearnOrUpgradeState(ch, sk, out bool prereqOk, out bool mastOk, out bool spOk, out bool capOk, out string reason))
            {
                wm.Hud?.ShowToast(reason, true);
                return false;
            }

            ch.sp -= sk.spCost;
            ch.learnedSkillIds.Add(skillId);

            // Auto-learn chain: chainNextId-linked SP-0 skills added automatically.
            {
                int nextId = sk.chainNextId;
                int safety = 0;
                // Walks at most 8 links and stops at a missing definition or a non-positive id. It
                // adds only SP-free skills not yet learned, but keeps walking past costed links.
                while (safety++ < 8 && nextId > 0)
                {
                    RensarenSkillDef chSk = RensarenWorldDatabase.Instance.GetSkill(nextId);
                    if (chSk == null) break;
                    if (chSk.spCost == 0 && !ch.learnedSkillIds.Contains(chSk.id))
                        ch.learnedSkillIds.Add(chSk.id);
                    nextId = chSk.chainNextId;
                }
            }

            // Tự động nâng quickslot nếu phụ thuộc reqSkillId
            if (sk.reqSkillId > 0)
            {
                // Quick slots still pointing at the prerequisite skill are retargeted to the newly
                // learned one.
                for (int i = 0; i < ch.quickSlots.Count; i++)
                {
                    if (ch.quickSlots[i].kind == "skill" && ch.quickSlots[i].refId == sk.reqSkillId)
                    {
                        ch.quickSlots[i].refId = skillId;
                    }
                }
                wm.Hud?.RefreshQuickBar();
            }

            // Feedback
            RensarenAudioManager.Instance?.PlayLevelUp();
            if (wm.PlayerCtrl != null)
            {
                RensarenEfpRuntime.SpawnPhaseEfp("system/system_levelup.efp", wm.PlayerCtrl.transform.position,
                    wm.PlayerCtrl.transform.rotation, new Color(1f, 0.9f, 0.45f), 2f, wm.PlayerCtrl.transform, 0.85f, 0f, 1f, false, false);
            }

            // Finishes in the same order as a mastery upgrade: recalculate, refresh, log, then
            // save.
            wm.Stats.Recalculate();
            wm.Hud?.RefreshPlayerMiniInfo();
            wm.Hud?.AppendChatLog($"<color=#ffe878>[Hệ thống] Đạt được kỹ năng [{sk.name}] (Cấp {sk.skillLevel})!</color>");
            RensarenSaveProfileStore.Save();
            return true;
        }
    }
}

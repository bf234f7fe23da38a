/*
 * Derives the player's combat numbers from the bound saved character and keeps them current while
 * equipment, buffs, bad statuses, berserk and Nasrun change. Bind loads a character and its saved
 * buffs. Recalculate then rebuilds every derived stat in one pass, from the weapon and gear, the
 * best matching mastery, the highest passive per group, the unpaused buffs and the bad-status
 * magnitudes. It writes maxHp and maxMp back into the save object and raises OnStatsChanged.
 * Methods that change these inputs generally call Recalculate afterwards, because the derived
 * properties are only refreshed there. TakeDamage and the reward methods read the private rule
 * fields Recalculate fills, and Update ticks the buff, status, berserk, Nasrun and regeneration
 * timers each frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>
    /// The player's stats component on the avatar. It holds the bound saved character, derives
    /// attack, defence, rates, HP/MP and speed from level, STR/INT, masteries, passive skills,
    /// equipment, buffs and berserk, and runs the timers of buffs, bad statuses, berserk and
    /// Nasrun.
    /// </summary>
    public class RensarenPlayerStats : MonoBehaviour
    {
        /// <summary>Nasrun cooldown after an awakening ends: "Duy trì: 10 phút (Hồi 30 phút)".</summary>
        public const float NasrunHunCooldownSec = 1800f;
        /// <summary>
        /// Ten-minute awakening length, used both when an awakening starts and when
        /// ResetNasrunCooldown refills one that is running.
        /// </summary>
        const float NasrunAwakenSec = 600f;
        /// <summary>
        /// Base berserk length before the hwan bonuses; BerserkDurationSec adds _hwanBonusSec and
        /// then scales by _hwanBonusPct. For example, 5 bonus seconds and 20% give (20 + 5) × 1.2 =
        /// 30 s.
        /// </summary>
        const float BerserkBaseSec = 20f;
        /// <summary>Five berserk orbs of 100 points each make the full bar.</summary>
        const int BerserkFullPoints = 500;
        /// <summary>Run and walk speeds in world units per second, the locomotion clips' reference speeds.</summary>
        const float RunSpeed = 34f, WalkSpeed = 10.88f;
        /// <summary>World units per metre of the speed tables (the pets' runSpeedMs use the same factor).</summary>
        const float SpeedUnitsPerMetre = 6.8f;

        /// <summary>
        /// Set only by Bind and null until then; most members return early, false or zero while it
        /// is null. Recalculate, TakeDamage, AddRewards and Update write hp, mp, maxHp, maxMp, exp
        /// and gold straight into this object.
        /// </summary>
        public RensarenSavedCharacter CharData { get; private set; }
        /// <summary>
        /// Live buffs. Update removes the expired ones, Recalculate sums the unpaused ones, and
        /// SyncBuffsToCharData mirrors them into CharData.activeBuffs for saving.
        /// </summary>
        public readonly List<RensarenActiveBuff> ActiveBuffs = new List<RensarenActiveBuff>();
        /// <summary>
        /// Holds one entry per status key, because ApplyBadStatus merges repeats into the existing
        /// entry. Keys are trimmed and lower-cased on the way in.
        /// </summary>
        public readonly List<RensarenActiveBadStatus> ActiveBadStatuses = new List<RensarenActiveBadStatus>();

        /// <summary>A plain delegate field, so windows outside this class can also raise it.</summary>
        public Action OnStatsChanged;
        /// <summary>
        /// Raised once for each level gained, with the level reached, in ascending order. For
        /// example, a jump from level 10 to 13 raises it with 11, 12 and 13.
        /// </summary>
        public event Action<int> OnLeveledUp;

        /// <summary>
        /// False while no character is bound. A character counts as dead once hp reaches zero, and
        /// TakeDamage and the damage-over-time tick both clamp hp at zero.
        /// </summary>
        public bool IsDead => CharData != null && CharData.hp <= 0f;
        /// <summary>
        /// Sitting multiplies natural recovery by eight (4% instead of 0.5% a second). Damage, a
        /// hard-control or fear status, and revival all clear it.
        /// </summary>
        public bool IsSitting { get; set; }
        public bool IsWalkMode { get; set; }

        /// <summary>
        /// These derived values are written only by Recalculate, so they keep their last results
        /// until the next call.
        /// </summary>
        public int PhyAtkMin { get; private set; }
        public int PhyAtkMax { get; private set; }
        public int MagAtkMin { get; private set; }
        public int MagAtkMax { get; private set; }
        public int PhyDef { get; private set; }
        public int MagDef { get; private set; }
        public int HitRate { get; private set; }
        public int ParryRate { get; private set; }
        public float CritBonus { get; private set; }
        /// <summary>
        /// Balance percentages are clamped to 0–120; the formula is in Recalculate.
        /// </summary>
        public float PhyBalance { get; private set; }
        public float MagBalance { get; private set; }
        /// <summary>
        /// Buff STR plus any "str" magic options or socket stones on the equipment; TotalStr adds
        /// the character's own points to it.
        /// </summary>
        public int BonusStr { get; private set; }
        public int BonusInt { get; private set; }
        public int TotalStr => (CharData != null ? CharData.strPoints : 0) + BonusStr;
        public int TotalInt => (CharData != null ? CharData.intPoints : 0) + BonusInt;
        /// <summary>
        /// The summed dmgBonus of imbue buffs, kept apart from the attack ranges; non-imbue buffs
        /// add their dmgBonus to the ranges instead.
        /// </summary>
        public float ImbueBonusDmg { get; private set; }
        public int MpStealPct { get; private set; }
        public int BonusRange { get; private set; }
        public int WizardRangeBonus { get; private set; }
        /// <summary>
        /// Only the buffs' speedBonusPct. Nasrun's 10% is added inside EffectiveMoveSpeed, not
        /// here.
        /// </summary>
        public float MoveSpeedBonusPct { get; private set; }
        /// <summary>
        /// Taken from the "sock_gold" socket stones alone.
        /// </summary>
        public int SocketGoldBonusPct { get; private set; }

        // Passive-skill bonuses read by the skill code.
        public float StealthDurBonusSec { get; private set; }
        /// <summary>
        /// The bonuses from here down to the mastery percentages are copied unchanged from the
        /// passive sums built in Recalculate.
        /// </summary>
        public int BlessBonusPct { get; private set; }
        public float WarlockDotDurBonusPct { get; private set; }
        public float WarlockDotDmgBonusPct { get; private set; }
        public int PoisonDmgBonusPct { get; private set; }
        public int CurseDurBonusPct { get; private set; }
        public int EarthMasteryBonusPct { get; private set; }
        public int ColdMasteryBonusPct { get; private set; }
        public int FireMasteryBonusPct { get; private set; }
        public int LightMasteryBonusPct { get; private set; }
        public int Pk2CourageSphereLv { get; private set; }

        // Rules that only TakeDamage, the rewards and the berserk timer read.
        int _blockPct, _phyAbsorbPct, _magAbsorbPct, _accPhyAbsorb, _accMagAbsorb, _mpShieldPct, _reflectPct, _retaliateStunPct, _statusResistPct;
        /// <summary>
        /// _hwanBonusSec comes from buffs and _hwanBonusPct from "sock_hwan" stones; both only
        /// lengthen berserk through BerserkDurationSec.
        /// </summary>
        int _expBonusPct, _spBonusPct, _hwanBonusSec, _hwanBonusPct, _regenBonusPct;
        /// <summary>
        /// _manaReduceAll sums buffs and non-wizard passives, while _manaReduceWizard holds only
        /// the wizard-mastery passives. GetEffectiveManaReducePct combines the two per skill.
        /// </summary>
        int _manaReduceAll, _manaReduceWizard;

        /// <summary>
        /// Above zero while berserk runs. Update counts it down, and Recalculate reads it through
        /// IsBerserkActive, so it must be recalculated whenever this crosses zero.
        /// </summary>
        float _berserkRemaining;
        /// <summary>
        /// Above zero while Nasrun runs. NasrunCooldownSec only ticks down while this is zero.
        /// </summary>
        float _nasrunRemaining;
        /// <summary>
        /// Gathers frame time so that recovery is applied once per whole second, whatever the frame
        /// rate.
        /// </summary>
        float _regenAccum;

        public bool IsBerserkActive => _berserkRemaining > 0f;
        public float BerserkRemainingSec => Mathf.Max(0f, _berserkRemaining);
        /// <summary>
        /// The result does not depend on the current bar, so the activation toast and
        /// TryActivateBerserk agree on the length.
        /// </summary>
        public float BerserkDurationSec => (BerserkBaseSec + _hwanBonusSec) * (1f + _hwanBonusPct * 0.01f);
        /// <summary>
        /// 100 points make one orb. For example, 350 points show 3 orbs, and anything from 500 up
        /// shows 5.
        /// </summary>
        public int BerserkOrbs => CharData != null ? Mathf.Clamp(CharData.berserkPoints / 100, 0, 5) : 0;
        /// <summary>Hwan titles open at levels 95, 100, 105 and 110, as the level-up banners announce.</summary>
        public int HwanLevel => CharData == null || CharData.level < 95 ? 0 : Mathf.Min(4, (CharData.level - 90) / 5);
        /// <summary>
        /// HwanLevel 1 gives the bare title, and levels 2–4 pick the suffixes "II"–"IV" by index
        /// HwanLevel − 2. For example, level 102 gives (102 − 90) / 5 = 2, so the suffix is "II";
        /// the level cap of 4 is reached at 110.
        /// </summary>
        public string HwanTitleVi => HwanLevel <= 0 ? "" : HwanLevel == 1 ? "Cuồng Nộ Xanh" : "Cuồng Nộ Xanh " + new[] { "II", "III", "IV" }[HwanLevel - 2];
        /// <summary>The party link ("Liên Nộ Tổ Đội") needs blue berserk and an active party.</summary>
        public bool IsBerserkLinkActive => IsBerserkActive && HwanLevel >= 1
            && RensarenWorldManager.Instance?.Hud?.Windows?.MenuFeatures != null
            && RensarenWorldManager.Instance.Hud.Windows.MenuFeatures.HasActiveParty;
        /// <summary>Blue berserk gives +100%, +120% when linked; plain berserk before it gives half.</summary>
        public int BerserkDmgBonusPct => HwanLevel >= 1 ? (IsBerserkLinkActive ? 120 : 100) : 50;
        /// <summary>10% defence while berserk, 5% more with each hwan title.</summary>
        public int BerserkDefBonusPct => 10 + HwanLevel * 5;

        /// <summary>
        /// Nasrun adds 20% to both attack multipliers in Recalculate and 10% to move speed.
        /// </summary>
        public bool IsNasrunAwakened => _nasrunRemaining > 0f;
        public float NasrunRemainingSec => Mathf.Max(0f, _nasrunRemaining);
        /// <summary>
        /// EndNasrun sets this to 1800 s, and Update lowers it only while no awakening runs.
        /// TryToggleNasrunAwakening refuses to start while it is above 0.1 s.
        /// </summary>
        public float NasrunCooldownSec { get; private set; }

        /// <summary>
        /// These flags go through HasBadStatus, so an entry whose time has run out no longer counts
        /// even before Update removes it.
        /// </summary>
        public bool IsRooted => HasBadStatus("root");
        public bool IsStunned => HasBadStatus("stun");
        public bool IsFeared => HasBadStatus("fear");
        public bool IsSleeping => HasBadStatus("sleep");
        public bool IsKnockedDown => HasBadStatus("knockdown");
        public bool IsFrozenOrStoned => HasBadStatus("freeze") || HasBadStatus("stone");
        /// <summary>
        /// Fear is not hard control. ApplyBadStatus still stops sitting for fear as well as for
        /// these.
        /// </summary>
        public bool IsHardControlled => IsStunned || IsSleeping || IsKnockedDown || IsFrozenOrStoned;
        /// <summary>
        /// True when any buff's skill, looked up in the database on each read, has the subKind
        /// "stealth" (case-insensitive). Item buffs with no matching skill and a missing database
        /// both count as not stealthed.
        /// </summary>
        public bool IsStealthed => ActiveBuffs.Exists(b => string.Equals(RensarenWorldDatabase.Instance?.GetSkill(b.skillId)?.subKind, "stealth", StringComparison.OrdinalIgnoreCase));
        public bool IsDisguised => ActiveBuffs.Exists(b => b.isDisguise && !b.isPaused);

        /// <summary>
        /// Run or walk speed, or the mount's when riding, scaled by buffs and Nasrun (+10%),
        /// doubled by berserk and halved by slowing statuses.
        /// </summary>
        public float EffectiveMoveSpeed
        {
            // Recomputed on every read, including the mount stats, so it always follows the
            // current buffs, statuses and mount state.
            get
            {
                float baseSpeed = IsWalkMode ? WalkSpeed : RunSpeed;
                var wm = RensarenWorldManager.Instance;
                // The mount only counts when the save names a mount item and the companion
                // controller reports the player as mounted; otherwise foot speed stays.
                if (CharData != null && CharData.activeMountItemId > 0 && wm?.CompanionCtrl != null && wm.CompanionCtrl.IsMounted)
                {
                    var mount = RensarenCompanionController.ComputeAuthenticStats(RensarenWorldDatabase.Instance.GetItem(CharData.activeMountItemId), CharData.level, CharData.petHgp, 28, CharData);
                    float ms = IsWalkMode ? mount.walkSpeedMs : mount.runSpeedMs;
                    // The mount's table speed is in metres per second. A speed of 8 becomes 54.4
                    // units/s, and a zero speed keeps the foot speed.
                    if (ms > 0f) baseSpeed = ms * SpeedUnitsPerMetre;
                }
                float pct = MoveSpeedBonusPct + (IsNasrunAwakened ? 10f : 0f);
                // For example, a run at 34 with a 20% bonus gives 40.8, and berserk doubles that
                // to 81.6. The 0.1 floor keeps a −95% bonus at 3.4 rather than zero or negative.
                float speed = baseSpeed * Mathf.Max(0.1f, 1f + pct * 0.01f) * (IsBerserkActive ? 2f : 1f);
                // Any of the three halves the speed once; several of them at the same time still
                // only halve it.
                if (HasBadStatus("slow") || HasBadStatus("dull") || HasBadStatus("frostbite")) speed *= 0.5f;
                return speed;
            }
        }

        /// <summary>
        /// Running speed 34 gives 5 m/s, and walking speed 10.88 gives 1.6 m/s.
        /// </summary>
        public float EffectiveMoveSpeedMetersPerSec => EffectiveMoveSpeed / SpeedUnitsPerMetre;

        /// <summary>
        /// Runtime-only state is reset even when the same character is bound again: statuses,
        /// berserk time, Nasrun time and the Nasrun cooldown all start at zero.
        /// </summary>
        public void Bind(RensarenSavedCharacter ch)
        {
            CharData = ch;
            ActiveBuffs.Clear();
            ActiveBadStatuses.Clear();
            _berserkRemaining = 0f;
            _nasrunRemaining = 0f;
            NasrunCooldownSec = 0f;
            IsSitting = false;
            // Unbinding with null leaves the derived properties at their last values, since
            // Recalculate would return early anyway.
            if (ch == null) return;
            // Saved buffs resume with the time they had left.
            if (ch.activeBuffs != null)
            {
                foreach (var s in ch.activeBuffs)
                {
                    // Saved entries that are null or already out of time are dropped instead of
                    // being revived.
                    if (s == null || s.remainingSec <= 0f) continue;
                    var b = new RensarenActiveBuff();
                    CopySameNamedFields(s, b);
                    ActiveBuffs.Add(b);
                }
            }
            // Runs after the saved buffs are restored, so their bonuses are part of the first
            // totals.
            Recalculate();
        }

        public void Recalculate()
        {
            var ch = CharData;
            if (ch == null) return;
            var db = RensarenWorldDatabase.Instance;
            // The level is held at least 1, so the per-level terms below never go negative.
            int lv = Mathf.Max(1, ch.level);

            // --- Equipment: white rolls, enhancement level, magic options and socket stones ---
            float wPhyMin = 0, wPhyMax = 0, wMagMin = 0, wMagMax = 0, phyReinfMin = 0, phyReinfMax = 0, magReinfMin = 0, magReinfMax = 0;
            float eqPhyDef = 0, eqMagDef = 0, armorPhyReinf = 0, armorMagReinf = 0, eqHit = 0, eqParry = 0, eqBlock = 0, eqCrit = 0, accPhyAbs = 0, accMagAbs = 0;
            // Case-insensitive sums of magic options and socket stones by statKey across all
            // slots. The same key on several items adds up.
            var opts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Stays 0 with no weapon, and then the mastery step is skipped.
            int weaponType = 0;
            foreach (var (slotKey, itemId) in EquippedSlots(ch))
            {
                // An empty slot holds id 0 and is skipped, as is an id the database does not know.
                RensarenGameItemDef def = itemId > 0 ? db.GetItem(itemId) : null;
                if (def == null) continue;
                RensarenItemInstanceMeta meta = RensarenWorldManager.GetEquipMeta(ch, slotKey);
                int opt = meta != null ? meta.optLevel : 0;
                // Without metadata an item rolls at the middle white percentage and enhancement 0.
                int whitePct = meta != null ? meta.whitePct : 50;
                // Built from the item id, enhancement and white percentage, so the same item
                // always rolls the same white stats across recalculations.
                int seed = def.id ^ (opt * 31) ^ (whitePct * 131);
                float P(int idx) => RensarenItemVarianceUtil.GetStatPct(meta?.whiteStats, idx, whitePct, seed) / 100f;
                // Interpolates between the base and maximum by the stat's white fraction;
                // Mathf.Lerp clamps that fraction to 0–1. For example, lo 10, hi 20 and a fraction
                // of 0.5 give 15, and when hi is not above lo the base is used.
                float Roll(float lo, float hi, int idx) => hi > lo ? Mathf.Lerp(lo, hi, P(idx)) : lo;
                // The weapon values are assigned, not added, because only one weapon slot exists.
                if (def.slot == "weapon")
                {
                    weaponType = def.typeId4;
                    // Each enhancement level adds the increment. For example, phyAtkInc 3 at
                    // enhancement 5 adds 15 to both ends of the range.
                    wPhyMin = Roll(def.phyAtkMin, def.phyAtkMinMax, 0) + def.phyAtkInc * opt;
                    wPhyMax = Roll(def.phyAtkMax, def.phyAtkMaxMax, 0) + def.phyAtkInc * opt;
                    wMagMin = Roll(def.magAtkMin, def.magAtkMinMax, 1) + def.magAtkInc * opt;
                    wMagMax = Roll(def.magAtkMax, def.magAtkMaxMax, 1) + def.magAtkInc * opt;
                    eqHit += Roll(def.hitRate, def.hitRateMax, 3);
                    eqCrit += Roll(def.critRate, def.critMax, 4);
                    phyReinfMin = Roll(def.phyReinfMin, def.phyReinfMinMax, 5);
                    // Raising the maximum to the minimum keeps the reinforcement range from
                    // inverting.
                    phyReinfMax = Mathf.Max(phyReinfMin, Roll(def.phyReinfMax, def.phyReinfMaxMax, 5));
                    magReinfMin = Roll(def.magReinfMin, def.magReinfMinMax, 6);
                    magReinfMax = Mathf.Max(magReinfMin, Roll(def.magReinfMax, def.magReinfMaxMax, 6));
                }
                else if (def.slot == "ring" || def.slot == "earring" || def.slot == "necklace")
                {
                    // Accessories with no absorb data fall back to 0.2 per required level, so a
                    // level-50 ring uses 10.
                    float baseP = def.phyAbsorb > 0.05f ? def.phyAbsorb : def.reqLevel * 0.20f;
                    float baseM = def.magAbsorb > 0.05f ? def.magAbsorb : baseP;
                    // Both rings go through this branch, because it tests the item's own slot
                    // rather than the slot keys "ring1" and "ring2".
                    accPhyAbs += Mathf.Lerp(baseP, Mathf.Max(baseP, def.phyAbsorbMax), P(5)) + def.absorbInc * opt;
                    accMagAbs += Mathf.Lerp(baseM, Mathf.Max(baseM, def.magAbsorbMax), P(6)) + def.absorbInc * opt;
                }
                else
                {
                    // Defence only rolls when the base value is positive, so gear without it adds
                    // nothing even if it has an increment.
                    if (def.phyDef > 0) eqPhyDef += Roll(def.phyDef, def.phyDefMax, 0) + def.phyDefInc * opt;
                    if (def.magDef > 0) eqMagDef += Roll(def.magDef, def.magDefMax, 1) + def.magDefInc * opt;
                    eqParry += Roll(def.parryRate, def.parryRateMax, 3);
                    eqBlock += Roll(def.blockRatio, def.blockRatioMax, 4);
                    // Armour reinforcement only counts when its minimum is above 0.1, and it is
                    // summed across all armour pieces.
                    if (def.phyReinfMin > 0.1f) armorPhyReinf += Mathf.Lerp(def.phyReinfMin, Mathf.Max(def.phyReinfMin, def.phyReinfMax), P(5));
                    if (def.magReinfMin > 0.1f) armorMagReinf += Mathf.Lerp(def.magReinfMin, Mathf.Max(def.magReinfMin, def.magReinfMax), P(6));
                }
                // Magic options of every equipped item are gathered here for the totals section
                // below.
                if (meta?.magicOpts != null)
                    foreach (var mo in meta.magicOpts)
                        if (mo != null && !string.IsNullOrEmpty(mo.statKey)) opts[mo.statKey] = Opt(opts, mo.statKey) + mo.value;
                if (meta?.socketStones != null)
                    foreach (var so in meta.socketStones)
                        if (so != null && !string.IsNullOrEmpty(so.statKey)) opts[so.statKey] = Opt(opts, so.statKey) + so.value;
            }

            // --- Masteries: the highest mastery that takes the equipped weapon adds 1% attack a level ---
            int masteryPct = 0;
            // Masteries need a weapon type to match against, so unarmed characters get no mastery
            // bonus.
            if (ch.masteries != null && weaponType > 0)
                foreach (var m in ch.masteries)
                {
                    var md = m != null ? db.GetMastery(m.masteryId) : null;
                    // The highest level wins rather than a sum. For example, two matching
                    // masteries at 40 and 60 give 60%.
                    if (md?.reqWeapons != null && Array.IndexOf(md.reqWeapons, weaponType) >= 0) masteryPct = Mathf.Max(masteryPct, m.level);
                }

            // --- Passive skills: only the highest learned level of each skill group counts ---
            var passives = new Dictionary<int, RensarenSkillDef>();
            // Only the highest-level passive of each group contributes, so learning levels 1–5 of
            // one passive counts only level 5.
            if (ch.learnedSkillIds != null)
                foreach (int sid in ch.learnedSkillIds)
                {
                    var sk = db.GetSkill(sid);
                    if (sk == null || sk.skillType != "passive") continue;
                    if (!passives.TryGetValue(sk.groupId, out var have) || have.skillLevel < sk.skillLevel) passives[sk.groupId] = sk;
                }
            int pHp = 0, pMp = 0, pPhyDef = 0, pCrit = 0, pBlock = 0, pHit = 0, pParry = 0, pRange = 0, pWizRange = 0, pMpSteal = 0, pPhyPct = 0, pMagPct = 0;
            float stealthSec = 0f, warlockDot = 0f, warlockDur = 0f;
            int poison = 0, curse = 0, bless = 0, earth = 0, cold = 0, fire = 0, light = 0, manaAll = 0, manaWiz = 0;
            foreach (var sk in passives.Values)
            {
                string bc = sk.baseCode ?? "";
                pHp += sk.hpPassiveBonus;
                // Passives with the status effect "ManaRestore" do not add their MP bonus to
                // maximum MP.
                if (sk.statusEffect != "ManaRestore") pMp += sk.mpPassiveBonus;
                pPhyDef += sk.phyDefPassiveBonus;
                pCrit += sk.critBonus; pBlock += sk.blockBonus; pHit += sk.hitRateBonus; pParry += sk.evadeBonus; pMpSteal += sk.mpStealPct;
                pPhyPct += sk.phyDmgBonusPct;
                stealthSec += sk.stealthDurBonusSec;
                bless += sk.blessBonusPct;
                // Wizard-mastery (514) range and MP-cost passives go to the wizard-only totals,
                // and every other mastery's go to the general ones.
                if (sk.masteryId == 514) { pWizRange += sk.rangeBonus; manaWiz += sk.manaReducePct; }
                else { pRange += sk.rangeBonus; manaAll += sk.manaReducePct; }
                // Only warlock-mastery (516) passives with these base codes feed the warlock
                // damage-over-time bonuses. Any other passive's poison and curse values, including
                // other 516 passives, feed the general ones.
                if (sk.masteryId == 516 && Has(bc, "MINDP_DAMAGE")) warlockDot += sk.poisonDmgBonusPct; else poison += sk.poisonDmgBonusPct;
                if (sk.masteryId == 516 && Has(bc, "MINDP_MAINTAIN")) warlockDur += sk.curseDurBonusPct; else curse += sk.curseDurBonusPct;
                // Wizard elemental passives are split by their base code into the earth, cold,
                // fire and light bonuses. Any other magic damage percentage goes to the general
                // magic multiplier.
                if (sk.masteryId == 514 && Has(bc, "SPIRITP_EARTH")) earth += sk.magDmgBonusPct;
                else if (sk.masteryId == 514 && Has(bc, "SPIRITP_COLD")) cold += sk.magDmgBonusPct;
                else if (sk.masteryId == 514 && Has(bc, "SPIRITP_FIRE")) fire += sk.magDmgBonusPct;
                else if (sk.masteryId == 514 && Has(bc, "SPIRITP_PSYCHIC")) light += sk.magDmgBonusPct;
                else pMagPct += sk.magDmgBonusPct;
            }

            // --- Buffs (paused buffs give nothing) ---
            int bStr = 0, bInt = 0, bHp = 0, bMp = 0, bDef = 0, bMagDef = 0, bPhyFlat = 0, bMagFlat = 0, bPhyPct = 0, bMagPct = 0, bSpeed = 0;
            int bCrit = 0, bHit = 0, bParry = 0, bBlock = 0, bRange = 0, bMpSteal = 0, bHpPenalty = 0, bShieldDefPct = 0, imbue = 0;
            // These rule fields are summed with += below, so they have to be zeroed first.
            // _hwanBonusPct is instead assigned outright in the totals.
            _phyAbsorbPct = _magAbsorbPct = _mpShieldPct = _reflectPct = _retaliateStunPct = _statusResistPct = 0;
            _expBonusPct = _spBonusPct = _hwanBonusSec = _regenBonusPct = _manaReduceAll = 0;
            foreach (var b in ActiveBuffs)
            {
                // A paused item buff contributes nothing until it is unpaused, but it stays in the
                // list.
                if (b == null || b.isPaused) continue;
                bStr += b.strBonus; bInt += b.intBonus; bHp += b.hpBonus; bMp += b.mpBonus;
                // A negative defence value on a physical-only buff scales defence as a percentage;
                // other defence values add flat points after scaling.
                if (b.isPhyAtkOnly && b.defBonus < 0) bShieldDefPct += b.defBonus; else bDef += b.defBonus;
                bMagDef += b.magDefBonus;
                // Imbue damage goes only to ImbueBonusDmg. Other damage bonuses add to the
                // physical range, and to the magic range too unless the buff is physical-only.
                if (b.isImbue) imbue += b.dmgBonus;
                else { bPhyFlat += b.dmgBonus; if (!b.isPhyAtkOnly) bMagFlat += b.dmgBonus; }
                bMagFlat += b.magAtkBonus;
                bPhyPct += b.phyDmgBonusPct; bMagPct += b.magDmgBonusPct; bSpeed += b.speedBonusPct;
                bCrit += b.critBonus; bHit += b.hitRateBonus; bParry += b.evadeBonus; bBlock += b.blockBonus; bRange += b.rangeBonus; bMpSteal += b.mpStealPct;
                // HP penalties are summed here and applied to maxHp at the end, clamped to 90%.
                bHpPenalty += b.hpPctPenalty;
                _phyAbsorbPct += b.phyAbsorbPct; _magAbsorbPct += b.magAbsorbPct; _mpShieldPct += b.mpShieldPct; _reflectPct += b.reflectDmgPct;
                _retaliateStunPct += b.retaliateStunChance; _statusResistPct += b.statusResistPct;
                _expBonusPct += b.expBonusPct; _spBonusPct += b.spBonusPct; _hwanBonusSec += b.hwanTimeBonusSec; _regenBonusPct += b.regenSpeedBonusPct;
                _manaReduceAll += b.manaReducePct;
            }

            // --- Totals ---
            BonusStr = bStr + Opt(opts, "str");
            // BonusStr and BonusInt must be set before TotalStr and TotalInt are read on the next
            // line, or str and intel would use the previous bonus.
            BonusInt = bInt + Opt(opts, "int");
            int str = TotalStr, intel = TotalInt;
            // IsBerserkActive and IsNasrunAwakened are read here, which is why every start or end
            // of berserk or Nasrun calls Recalculate.
            float berserkAtk = IsBerserkActive ? 1f + BerserkDmgBonusPct * 0.01f : 1f;
            float berserkDef = IsBerserkActive ? 1f + BerserkDefBonusPct * 0.01f : 1f;
            float nasrunPct = IsNasrunAwakened ? 20f : 0f;
            // Attack weakening lowers both multipliers by its magnitude, clamped to 90%. For
            // example, 30 gives 0.7.
            float impotent = 1f - Mathf.Clamp(BadMagnitude("impotent"), 0, 90) * 0.01f;
            // The percentages add before the berserk and weakening factors multiply. For example,
            // mastery 50, passive 10 and Nasrun 20 give 1.8, and blue berserk at +100% makes that
            // 3.6.
            float phyMul = (1f + (masteryPct + pPhyPct + bPhyPct + nasrunPct) * 0.01f) * berserkAtk * impotent;
            float magMul = (1f + (masteryPct + pMagPct + bMagPct + nasrunPct) * 0.01f) * berserkAtk * impotent;
            // STR and INT give half a point of attack each, plus one point per level.
            float phyBase = str * 0.5f + lv, magBase = intel * 0.5f + lv;
            // For example, weapon minimum 100, STR 40 and level 20 give 100 + 20 + 20 = 140.
            // Reinforcement of 10% makes 154, a multiplier of 1.5 makes 231, and flat buff damage
            // is added after rounding. The floor is 1.
            PhyAtkMin = Mathf.Max(1, Mathf.RoundToInt((wPhyMin + phyBase) * (1f + phyReinfMin * 0.01f) * phyMul) + bPhyFlat);
            // The maximum is always at least one above the minimum, even when the weapon rolls or
            // penalties would put it lower.
            PhyAtkMax = Mathf.Max(PhyAtkMin + 1, Mathf.RoundToInt((wPhyMax + phyBase) * (1f + phyReinfMax * 0.01f) * phyMul) + bPhyFlat);
            MagAtkMin = Mathf.Max(1, Mathf.RoundToInt((wMagMin + magBase) * (1f + magReinfMin * 0.01f) * magMul) + bMagFlat);
            MagAtkMax = Mathf.Max(MagAtkMin + 1, Mathf.RoundToInt((wMagMax + magBase) * (1f + magReinfMax * 0.01f) * magMul) + bMagFlat);
            // The totals section from here on assigns every derived property and rule field from
            // the sums above.
            ImbueBonusDmg = imbue;

            // Defence: equipment plus 0.4 a point of STR (physical) or INT (magical).
            float division = 1f - Mathf.Clamp(BadMagnitude("division"), 0, 90) * 0.01f;
            // For example, gear 80 and STR 50 (20 points) give 100. Reinforcement of 20% makes
            // 120, a −10% shield scale makes 108, and a flat +5 buff makes 113.
            float phyDef = (eqPhyDef + str * 0.4f + pPhyDef) * (1f + armorPhyReinf * 0.01f) * (1f + bShieldDefPct * 0.01f) + bDef;
            float magDef = (eqMagDef + intel * 0.4f) * (1f + armorMagReinf * 0.01f) + bMagDef;
            // Berserk and defence breaking scale the result before the "decay" magnitude is
            // subtracted. In the example, ×1.1 gives 124, and decay 4 leaves 120, floored at 0.
            PhyDef = Mathf.Max(0, Mathf.RoundToInt(phyDef * berserkDef * division) - BadMagnitude("decay"));
            MagDef = Mathf.Max(0, Mathf.RoundToInt(magDef * berserkDef * division) - BadMagnitude("weaken"));

            // For example, level 20 gives 30, and equipment hit 15 makes 45. Options of 20% make
            // 54, and blind of 4 leaves 50.
            HitRate = Mathf.Max(0, Mathf.RoundToInt((lv + 10 + eqHit + pHit + bHit) * (1f + (Opt(opts, "hr") + Opt(opts, "sock_hr")) * 0.01f)) - BadMagnitude("blind"));
            ParryRate = Mathf.Max(0, Mathf.RoundToInt((lv + 10 + eqParry + pParry + bParry) * (1f + (Opt(opts, "er") + Opt(opts, "sock_er")) * 0.01f)) - BadMagnitude("parry_down"));
            CritBonus = eqCrit + pCrit + bCrit + Opt(opts, "crit") + Opt(opts, "sock_crit");
            // Stored whole; TakeDamage caps the actual block chance at 50%.
            _blockPct = Mathf.RoundToInt((eqBlock + pBlock + bBlock) * (1f + Opt(opts, "block") * 0.01f));
            _accPhyAbsorb = Mathf.RoundToInt(accPhyAbs);
            _accMagAbsorb = Mathf.RoundToInt(accMagAbs);
            // The absorb socket stone adds the same percentage to both physical and magic
            // percentage absorb.
            _phyAbsorbPct += Opt(opts, "sock_ar");
            _magAbsorbPct += Opt(opts, "sock_ar");
            _spBonusPct += Opt(opts, "sock_sp");
            _hwanBonusPct = Opt(opts, "sock_hwan");
            _regenBonusPct += Opt(opts, "regen");
            _statusResistPct += Opt(opts, "sock_action");
            // Gold socket bonus is exposed for the reward code and does not affect any stat here.
            SocketGoldBonusPct = Opt(opts, "sock_gold");
            MpStealPct = pMpSteal + bMpSteal;
            BonusRange = pRange + bRange;
            WizardRangeBonus = pWizRange;
            MoveSpeedBonusPct = bSpeed;
            // Buffs already filled _manaReduceAll above, so the passives' share is added on top
            // instead of replacing it.
            _manaReduceAll += manaAll;
            _manaReduceWizard = manaWiz;
            StealthDurBonusSec = stealthSec;
            BlessBonusPct = bless;
            WarlockDotDmgBonusPct = warlockDot;
            WarlockDotDurBonusPct = warlockDur;
            PoisonDmgBonusPct = poison;
            CurseDurBonusPct = curse;
            EarthMasteryBonusPct = earth; ColdMasteryBonusPct = cold; FireMasteryBonusPct = fire; LightMasteryBonusPct = light;

            // Balance: the share of STR or INT against the 2.5 points a level the stats grow by.
            float par = 20f + (lv - 1) * 2.5f;
            // par is 20 at level 1 and grows 2.5 a level. For example, level 11 gives 45, so STR
            // 30 shows 66.7%; at level 1, STR 20 shows 100%.
            PhyBalance = Mathf.Clamp(100f * str / par, 0f, 120f);
            MagBalance = Mathf.Clamp(100f * intel / par, 0f, 120f);

            // HP and MP: ten a point of STR or INT and twenty a level, as a new character's
            // 20 STR / 20 INT give 200 / 200.
            float maxHp = (str * 10f + (lv - 1) * 20f + Opt(opts, "hp") + pHp) * (1f + Opt(opts, "sock_hpi") * 0.01f) + bHp;
            // MP follows the same pattern as HP on the line above.
            float maxMp = (intel * 10f + (lv - 1) * 20f + Opt(opts, "mp") + pMp) * (1f + Opt(opts, "sock_mpi") * 0.01f) + bMp;
            // For example, STR 50 at level 30 gives 500 + 580 = 1080. A 10% "sock_hpi" bonus makes
            // 1188, and a 25% buff penalty leaves 891. The maximum never drops below 1.
            ch.maxHp = Mathf.Max(1f, Mathf.Round(maxHp * (1f - Mathf.Clamp(bHpPenalty, 0, 90) * 0.01f)));
            ch.maxMp = Mathf.Max(1f, Mathf.Round(maxMp));
            // Current HP and MP are only lowered to fit a smaller maximum; a larger maximum does
            // not refill them.
            ch.hp = Mathf.Min(ch.hp, ch.maxHp);
            ch.mp = Mathf.Min(ch.mp, ch.maxMp);
            // Every successful recalculation notifies listeners, including the calls made from
            // inside other methods here.
            OnStatsChanged?.Invoke();
        }

        /// <summary>
        /// Yields the twelve equipment slots with their save-field ids. The slot key is only used
        /// to look up instance metadata; which branch an item takes depends on its definition's
        /// slot.
        /// </summary>
        static IEnumerable<(string, int)> EquippedSlots(RensarenSavedCharacter ch)
        {
            yield return ("weapon", ch.weaponId); yield return ("shield", ch.shieldId);
            yield return ("head", ch.headItemId); yield return ("shoulder", ch.shoulderItemId);
            yield return ("chest", ch.chestItemId); yield return ("legs", ch.legsItemId);
            yield return ("hands", ch.handsItemId); yield return ("feet", ch.feetItemId);
            yield return ("earring", ch.earringItemId); yield return ("necklace", ch.necklaceItemId);
            yield return ("ring1", ch.ring1ItemId); yield return ("ring2", ch.ring2ItemId);
        }

        /// <summary>
        /// A missing key reads as 0, so absent options add nothing.
        /// </summary>
        static int Opt(Dictionary<string, int> opts, string key) => opts.TryGetValue(key, out int v) ? v : 0;
        /// <summary>
        /// Case-insensitive substring test used to pick passives by their base code.
        /// </summary>
        static bool Has(string code, string part) => code.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Returns the first entry with this exact key whether or not its time has run out; keys
        /// are lower-case, as ApplyBadStatus stores them.
        /// </summary>
        int BadMagnitude(string key)
        {
            var s = ActiveBadStatuses.Find(x => x.key == key);
            return s != null ? s.magnitude : 0;
        }

        /// <summary>Wizard (514) passives only lower the MP cost of wizard skills.</summary>
        public float GetEffectiveManaReducePct(RensarenSkillDef sk)
        {
            // For example, a general 10% plus a wizard 15% gives 25% for a wizard skill and 10%
            // for any other. The total is clamped to 0–100.
            int pct = _manaReduceAll + (sk != null && sk.masteryId == 514 ? _manaReduceWizard : 0);
            return Mathf.Clamp(pct, 0, 100);
        }

        /// <summary>The wizard range passive reaches the directional and targeted wizard attacks.</summary>
        public static bool UsesWizardRangeBonus(RensarenSkillDef sk) =>
            sk != null && sk.masteryId == 514 && sk.skillType == "attack"
            && (sk.targetRequired || sk.aoeShape == "front_cone" || sk.aoeShape == "line_pierce");

        /// <summary>The warlock's dark elemental branch: its damage-over-time curse skills.</summary>
        public static bool UsesWarlockDarkMentalistPassive(RensarenSkillDef sk) =>
            sk != null && sk.masteryId == 516 && sk.subKind == "dot_curse";

        // ================================================================
        // DAMAGE TAKEN
        // ================================================================

        /// <summary>
        /// Resolves a monster hit: "untouchable", "miss", "block", "wall_absorb" or "hit".
        /// Returns the damage that reached HP (or the wall).
        /// </summary>
        public int TakeDamage(int rawDmg, bool isMagic, int attackerHitRate, out string resultType, RensarenMonsterAI attacker)
        {
            // Stays "miss" for the early returns, including an unbound or dead player, unless a
            // later branch replaces it.
            resultType = "miss";
            var ch = CharData;
            var wm = RensarenWorldManager.Instance;
            if (ch == null || IsDead) return 0;
            // While the world flags post-revive protection, nothing is rolled and no HP is
            // touched.
            if (wm != null && wm.IsReviveUntouchable) { resultType = "untouchable"; return 0; }

            // The same hit curve as the player's own attacks: 88% at equal hit and parry, 0.8% a
            // point of difference, held to 58–98%.
            float hitChance = Mathf.Clamp(0.88f + (attackerHitRate - ParryRate) * 0.008f, 0.58f, 0.98f);
            // For example, attacker hit 50 against parry 40 gives 0.96. A parry 50 points above
            // the hit rate would give 0.48, which is raised to 0.58.
            if (UnityEngine.Random.value > hitChance) return 0;
            // Only physical hits can be blocked, and the block chance is capped at 50% however
            // high _blockPct goes.
            if (!isMagic && _blockPct > 0 && UnityEngine.Random.Range(0, 100) < Mathf.Min(_blockPct, 50))
            {
                resultType = "block";
                if (attacker != null && _reflectPct > 0)
                    attacker.TakeDamage(Mathf.Max(1, rawDmg * _reflectPct / 100), false, transform);
                return 0;
            }

            // Defence comes off after absorb, like the player's hits on monsters; at least 1.
            int absorb = isMagic ? _accMagAbsorb : _accPhyAbsorb;
            // For example, absorb 100 gives 100 / 145 ≈ 0.69.
            float absorbMult = absorb > 0 ? 100f / (100f + absorb * 0.45f) : 1f;
            float pctCut = 1f - Mathf.Clamp(isMagic ? _magAbsorbPct : _phyAbsorbPct, 0, 90) * 0.01f;
            // For example, raw 200 with absorb 100 gives 137.9, a 10% cut gives 124.1, and
            // subtracting 32 for defence 100 leaves 92. A hit that reaches this point always does
            // at least 1.
            int dmg = Mathf.Max(1, Mathf.RoundToInt(rawDmg * absorbMult * pctCut - (isMagic ? MagDef : PhyDef) * 0.32f));

            // A wall of the matching kind takes the hit while it holds.
            var wall = ActiveBuffs.Find(b => b.isWallShield && b.isPhysicalWall != isMagic);
            // A wall only takes hits of its own kind: a physical wall takes the physical hits and
            // a magic wall the magic ones.
            if (wall != null)
            {
                int taken = Mathf.Min(dmg, wall.wallShieldHp);
                wall.wallShieldHp -= taken;
                dmg -= taken;
                // A broken wall ends every wall buff through CancelActiveWallBuff, which
                // recalculates and refreshes the HUD.
                if (wall.wallShieldHp <= 0) CancelActiveWallBuff(wall.name + ": Tường chắn đã vỡ!");
                if (dmg <= 0)
                {
                    resultType = "wall_absorb";
                    if (!string.IsNullOrEmpty(wall.wallDefenseSfx)) RensarenAudioManager.Instance?.PlaySfx(wall.wallDefenseSfx, 0.85f);
                    // When the wall swallowed the whole hit, the damage it took is returned and HP
                    // is untouched.
                    return taken;
                }
            }

            // The MP shield pays its share from MP while MP lasts.
            if (_mpShieldPct > 0 && ch.mp > 0f)
            {
                // For example, 100 damage with a 30% shield moves 30 to MP, but with only 12 MP,
                // 12 are paid and 88 reach HP. Whole MP is used, and nothing is drawn once MP runs
                // out.
                int fromMp = Mathf.Min(Mathf.RoundToInt(dmg * Mathf.Clamp(_mpShieldPct, 0, 100) * 0.01f), Mathf.FloorToInt(ch.mp));
                ch.mp -= fromMp;
                dmg -= fromMp;
            }

            resultType = "hit";
            // The remainder after the wall and the MP shield is what reaches HP, and that is the
            // value returned.
            ch.hp = Mathf.Max(0f, ch.hp - dmg);
            IsSitting = false;
            // Sleep ends when the sleeper is hurt.
            if (ActiveBadStatuses.RemoveAll(s => s.key == "sleep") > 0) wm?.Hud?.RefreshBuffStrip();
            // Reflect and retaliation stun only happen if the player survived this hit; reflect
            // uses the damage after the wall and the MP shield.
            if (attacker != null && !IsDead)
            {
                if (_reflectPct > 0) attacker.TakeDamage(Mathf.Max(1, dmg * _reflectPct / 100), false, transform);
                if (_retaliateStunPct > 0 && UnityEngine.Random.Range(0, 100) < _retaliateStunPct)
                    attacker.ApplyStatusEffect("stun", 2f, transform);
            }
            // HP and MP changed without Recalculate, so listeners are told directly.
            OnStatsChanged?.Invoke();
            return dmg;
        }

        // ================================================================
        // EXP, SP AND LEVEL-UP
        // ================================================================

        /// <summary>
        /// A kill's EXP and SP EXP from the monster, with the server rates and the EXP/SP
        /// bonuses applied. Out-levelling a monster by 10 or 15 levels cuts them to 40% or 18%,
        /// like the drops; unique bosses are never cut. totalSpPts is the SP the pool would
        /// hold after this kill.
        /// </summary>
        public void CalculateKillRewards(RensarenMobDef def, bool isUniqueBoss, out long baseExp, out int spExp, out int totalSpPts)
        {
            // All outputs are zero when there is no monster definition or no bound character.
            baseExp = 0; spExp = 0; totalSpPts = 0;
            if (def == null || CharData == null) return;
            int levelDiff = CharData.level - def.level;
            // For example, a level-60 player against a level-48 monster has a difference of 12, so
            // rewards drop to 40%. Monsters above the player's level are never cut.
            float penalty = isUniqueBoss ? 1f : (levelDiff >= 15 ? 0.18f : (levelDiff >= 10 ? 0.40f : 1f));
            baseExp = (long)Math.Round(def.exp * penalty * RensarenServerRates.ExpRate * (1f + _expBonusPct * 0.01f));
            spExp = Mathf.RoundToInt(def.spExp * penalty * RensarenServerRates.SpRate * (1f + _spBonusPct * 0.01f));
            // The division is integer. For example, 3 SP plus 300 stored and 250 new SP EXP at 400
            // a point gives 3 + 550 / 400 = 4.
            totalSpPts = CharData.sp + (CharData.spExp + spExp) / SpExpPerPoint();
        }

        /// <summary>SP EXP needed for one skill point, from the level table (400 when the table has none).</summary>
        int SpExpPerPoint()
        {
            // Looks up the level table on each call, keyed by the current level, so the rate
            // changes as the character levels.
            var le = RensarenWorldDatabase.Instance.GetLevelEntry(CharData.level);
            return le != null && le.spExpMax > 0 ? le.spExpMax : 400;
        }

        /// <summary>
        /// Adds EXP, SP EXP and gold. EXP over the level's maximum raises the level (up to the
        /// active cap) with +1 STR, +1 INT and +3 stat points and full HP/MP; each level raises
        /// OnLeveledUp. spPointsGained is the skill points the SP EXP made; levelsGained the
        /// levels reached.
        /// </summary>
        public void AddRewards(long exp, int spExp, long gold, out int spPointsGained, out int levelsGained)
        {
            spPointsGained = 0; levelsGained = 0;
            var ch = CharData;
            if (ch == null) return;
            var db = RensarenWorldDatabase.Instance;
            // Gold is added before the level loop, and the value is used as given.
            ch.gold += gold;

            ch.spExp += Mathf.Max(0, spExp);
            int per = SpExpPerPoint();
            // For example, at 400 a point, 950 SP EXP gives 2 points and leaves 150 stored.
            spPointsGained = ch.spExp / per;
            ch.spExp %= per;
            ch.sp += spPointsGained;

            ch.exp += Math.Max(0L, exp);
            // The maximum is filled in from the table when the save has none yet.
            if (ch.maxExp <= 0) ch.maxExp = db.GetExpForLevel(ch.level);
            // Loops so that a large reward can pass several levels at once. Each level subtracts
            // its own maximum and looks up the next one.
            while (ch.exp >= ch.maxExp && ch.level < RensarenWorldDatabase.ActiveLevelCap)
            {
                ch.exp -= ch.maxExp;
                ch.level++;
                ch.strPoints++;
                ch.intPoints++;
                ch.statPoints += 3;
                ch.maxExp = db.GetExpForLevel(ch.level);
                levelsGained++;
            }
            // At the cap, EXP is held at the current level's maximum instead of building up
            // without limit.
            if (ch.level >= RensarenWorldDatabase.ActiveLevelCap) ch.exp = Math.Min(ch.exp, ch.maxExp);

            if (levelsGained > 0)
            {
                // Recalculate has to run first, so the refill uses the new maximums from the
                // higher level and points.
                Recalculate();
                ch.hp = ch.maxHp;
                ch.mp = ch.maxMp;
                // Counts down so that listeners see each level in order, ending with the current
                // one.
                for (int i = levelsGained - 1; i >= 0; i--) OnLeveledUp?.Invoke(ch.level - i);
            }
            OnStatsChanged?.Invoke();
        }

        /// <summary>Debug key: gives exactly the EXP the current level still needs.</summary>
        public void DebugTriggerLevelUp()
        {
            if (CharData == null) return;
            // At least 1 EXP is given, so a save whose EXP already equals its maximum still levels
            // up.
            AddRewards(Math.Max(1L, CharData.maxExp - CharData.exp), 0, 0L, out _, out _);
        }

        /// <summary>Spends one stat point on STR or INT; false when none are left.</summary>
        public bool AllocateStat(bool isStr)
        {
            if (CharData == null || CharData.statPoints <= 0) return false;
            CharData.statPoints--;
            if (isStr) CharData.strPoints++; else CharData.intPoints++;
            // Recalculate comes before saving, so the written maximums reflect the new point.
            Recalculate();
            RensarenSaveProfileStore.Save();
            return true;
        }

        // ================================================================
        // BUFFS
        // ================================================================

        /// <summary>Timed item buffs (negative skill ids) can be paused; skill buffs run out.</summary>
        public static bool CanTogglePause(RensarenActiveBuff b) => b != null && b.skillId < 0 && b.totalSec > 0.1f;

        public bool ToggleBuffPaused(RensarenActiveBuff b)
        {
            // Rejects skill buffs, permanent buffs and buffs this component does not hold.
            if (!CanTogglePause(b) || !ActiveBuffs.Contains(b)) return false;
            b.isPaused = !b.isPaused;
            Recalculate();
            // The pause flag lives in the buff, so the save copy has to be rewritten before
            // saving.
            SyncBuffsToCharData();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>Writes the buffs into the save form; walls last only while cast, so they are not kept.</summary>
        public void SyncBuffsToCharData()
        {
            // The saved list is rebuilt from scratch each time, so saved buffs always match the
            // live list at that moment.
            if (CharData == null) return;
            CharData.activeBuffs ??= new List<RensarenSavedActiveBuff>();
            CharData.activeBuffs.Clear();
            foreach (var b in ActiveBuffs)
            {
                if (b == null || b.isWallShield) continue;
                var s = new RensarenSavedActiveBuff();
                CopySameNamedFields(b, s);
                CharData.activeBuffs.Add(s);
            }
        }

        /// <summary>The save form repeats the live buff's fields by name.</summary>
        static void CopySameNamedFields(object from, object to)
        {
            // Walks the target's public instance fields and copies each one the source has under
            // the same name with the same type. Fields with no match keep their defaults, and null
            // strings are written as "".
            foreach (FieldInfo f in to.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                FieldInfo src = from.GetType().GetField(f.Name, BindingFlags.Public | BindingFlags.Instance);
                if (src == null || src.FieldType != f.FieldType) continue;
                object v = src.GetValue(from);
                f.SetValue(to, v == null && f.FieldType == typeof(string) ? "" : v);
            }
        }

        public void CancelActiveWallBuff(string toast = null)
        {
            // Nothing is recalculated or shown when no wall buff was present.
            if (ActiveBuffs.RemoveAll(b => b.isWallShield) == 0) return;
            AfterBuffsRemoved();
            if (!string.IsNullOrEmpty(toast)) RensarenWorldManager.Instance?.Hud?.ShowToast(toast, true);
        }

        /// <summary>Death ends skill buffs and berserk; item buffs (negative ids) stay.</summary>
        public void ClearSkillBuffsOnDeath()
        {
            // Only positive skill ids are removed, so item buffs with negative ids, and any with
            // id 0, survive death.
            ActiveBuffs.RemoveAll(b => b.skillId > 0);
            _berserkRemaining = 0f;
            AfterBuffsRemoved();
        }

        /// <summary>
        /// Stats are recalculated and saved before the aura, looping effects and buff strip are
        /// refreshed from the list.
        /// </summary>
        void AfterBuffsRemoved()
        {
            var wm = RensarenWorldManager.Instance;
            Recalculate();
            SyncBuffsToCharData();
            if (wm == null) return;
            RensarenVfxPlayer.EnsureBuffAuraEmitter(wm);
            RensarenEfpRuntime.EnsureLoopingBuffEfp(wm);
            wm.Hud?.RefreshBuffStrip();
        }

        /// <summary>Noise buffs keep monsters up to their level, below their tier of rarity, from attacking first.</summary>
        public bool IsProtectedFromPreemptiveAggro(RensarenMobDef def) =>
            def != null && ActiveBuffs.Exists(b => b.hasNoise && !b.isPaused && def.level <= b.noiseProtectMaxLv && def.rarity < Mathf.Max(1, b.noiseProtectTier));

        // ================================================================
        // BAD STATUSES
        // ================================================================

        static readonly string[] DotKeys = { "burn", "poison", "bleed", "shock" };
        /// <summary>
        /// Hard-control statuses tint the avatar in this order of precedence.
        /// </summary>
        static readonly string[] VisualPriority = { "freeze", "stone", "knockdown", "sleep", "stun", "fear" };

        /// <summary>
        /// An entry only counts while it has time left, not merely because it is present.
        /// </summary>
        public bool HasBadStatus(string key) => ActiveBadStatuses.Exists(s => s.key == key && s.remainingSec > 0f);

        /// <summary>
        /// Applies a status from a monster. magnitude is the inflicting power: the damage per
        /// second of burn, poison, bleed and shock, and the size of stat debuffs. A repeat keeps
        /// the longer time and the larger magnitude. The fourth value grades the status for the
        /// caller and changes nothing here.
        /// </summary>
        public void ApplyBadStatus(string key, float durationSec, int magnitude, int grade, Vector3 sourcePos)
        {
            // Dead players and empty keys are ignored; the key is normalised so that lookups by
            // lower-case name match.
            if (IsDead || string.IsNullOrEmpty(key)) return;
            string k = key.Trim().ToLowerInvariant();
            // A successful resist roll drops the status entirely before any entry is made or
            // changed.
            if (_statusResistPct > 0 && UnityEngine.Random.Range(0, 100) < _statusResistPct) return;
            // Durations shorter than half a second are raised to 0.5 s.
            float dur = Mathf.Max(0.5f, durationSec);
            var s = ActiveBadStatuses.Find(x => x.key == k);
            if (s == null)
            {
                s = new RensarenActiveBadStatus { key = k };
                ActiveBadStatuses.Add(s);
            }
            // Repeats never shorten a status or weaken it: time, maximum time and magnitude each
            // keep the larger value.
            s.remainingSec = Mathf.Max(s.remainingSec, dur);
            s.maxSec = Mathf.Max(s.maxSec, dur);
            s.magnitude = Mathf.Max(s.magnitude, magnitude);
            // Only the burn, poison, bleed and shock keys take damage per second from the
            // magnitude; Update applies it once a second.
            if (Array.IndexOf(DotKeys, k) >= 0) s.dotDmgPerSec = Mathf.Max(s.dotDmgPerSec, magnitude);
            if (IsHardControlled || IsFeared) IsSitting = false;
            var wm = RensarenWorldManager.Instance;
            wm?.PlayerCtrl?.OnBadStatusApplied(k, dur, sourcePos);
            // The magnitude can feed the attack, defence, hit and parry formulas, so stats are
            // rebuilt after every application.
            Recalculate();
            wm?.Hud?.RefreshBuffStrip();
        }

        /// <summary>Cures up to count statuses (only the listed keys when keys is given); returns how many.</summary>
        public int CureBadStatuses(int count, IList<string> keys)
        {
            int cured = 0;
            // Works from the end of the list, so the most recently added entries are cured first.
            // A count of 0 cures nothing, and keys must match exactly, in lower case.
            for (int i = ActiveBadStatuses.Count - 1; i >= 0 && cured < count; i--)
            {
                if (keys != null && !keys.Contains(ActiveBadStatuses[i].key)) continue;
                bool wasDown = ActiveBadStatuses[i].key == "knockdown";
                ActiveBadStatuses.RemoveAt(i);
                cured++;
                // Curing a knockdown makes the controller play the get-up right away.
                if (wasDown) RensarenWorldManager.Instance?.PlayerCtrl?.TriggerGetupFromKnockdown();
            }
            if (cured > 0) AfterStatusesChanged();
            return cured;
        }

        public void ClearAllBadStatuses()
        {
            ActiveBadStatuses.Clear();
            AfterStatusesChanged();
        }

        void AfterStatusesChanged()
        {
            Recalculate();
            RensarenWorldManager.Instance?.Hud?.RefreshBuffStrip();
        }

        /// <summary>The status that tints the avatar: hard control first, else the first active one.</summary>
        public string GetPrimaryVisualBadStatus()
        {
            // Falls back to the first status with time left, and to "" when none are left.
            foreach (string k in VisualPriority)
                if (HasBadStatus(k)) return k;
            var first = ActiveBadStatuses.Find(s => s.remainingSec > 0f);
            return first != null ? first.key : "";
        }

        // ================================================================
        // BERSERK AND NASRUN
        // ================================================================

        public void AddBerserkPoints(int points)
        {
            // Points are not gathered while berserk runs, and the bar stays within 0–500.
            if (CharData == null || IsBerserkActive) return;
            CharData.berserkPoints = Mathf.Clamp(CharData.berserkPoints + points, 0, BerserkFullPoints);
        }

        /// <summary>Five full orbs start berserk for its duration and empty the bar.</summary>
        public bool TryActivateBerserk()
        {
            // Five orbs are needed, which is the full 500 points.
            if (CharData == null || IsDead || IsBerserkActive || BerserkOrbs < 5) return false;
            CharData.berserkPoints = 0;
            // The duration is fixed at activation from the current hwan bonuses; later changes to
            // those bonuses do not alter a running berserk.
            _berserkRemaining = BerserkDurationSec;
            RensarenAudioManager.Instance?.PlayBerserkActivate();
            // Recalculate applies the berserk attack and defence multipliers at once.
            Recalculate();
            return true;
        }

        public string GetBerserkActivateToast()
        {
            string title = string.IsNullOrEmpty(HwanTitleVi) ? "" : "[" + HwanTitleVi + "] ";
            // The percentages and seconds come from the same properties the stat formulas use, so
            // the toast matches the applied values.
            return $"{title}KÍCH HOẠT CUỒNG NỘ! +{BerserkDmgBonusPct}% Sát thương • +{BerserkDefBonusPct}% Thủ • +100% Tốc độ ({BerserkDurationSec:0}s)";
        }

        /// <summary>
        /// The link effect plays only while the party link holds; otherwise the plain berserk hit
        /// effect plays.
        /// </summary>
        public string GetActiveBerserkHitEfp() => IsBerserkLinkActive ? "system/system_hwan2link_get.efp" : "battle/hwan_v.efp";

        /// <summary>
        /// Toggles the spirit avatar's awakening: +20% damage, +10% speed for 10 minutes, then a
        /// 30-minute cooldown. Cancelling also starts the cooldown.
        /// </summary>
        public bool TryToggleNasrunAwakening(out bool enabled, out string message)
        {
            enabled = false;
            message = "";
            if (CharData == null || IsDead) return false;
            if (IsNasrunAwakened)
            {
                // Cancelling a running awakening always succeeds and starts the full cooldown
                // through EndNasrun.
                EndNasrun();
                message = "Đã thu hồi Hóa thân Ác Quỷ (Nasrun).";
                return true;
            }
            if (CharData.avatarSpiritId <= 0)
            {
                message = "Chưa trang bị Linh Hồn Ác Quỷ (Nasrun) trong túi Avatar (I)!";
                return false;
            }
            if (NasrunCooldownSec > 0.1f)
            {
                // Minutes are rounded up. For example, 1750 s left shows 30.
                message = $"Đang hồi chiêu Nasrun ({Mathf.CeilToInt(NasrunCooldownSec / 60f)} phút).";
                return false;
            }
            // The awakening can only start with a spirit equipped and no cooldown running.
            _nasrunRemaining = NasrunAwakenSec;
            enabled = true;
            message = "Ác Quỷ Giáng Thế! +20% Sát thương • +10% Tốc độ (10 phút)";
            Recalculate();
            return true;
        }

        public void ForceCancelNasrunAwakening()
        {
            if (IsNasrunAwakened) EndNasrun();
        }

        /// <summary>The extension stone clears the cooldown and refills a running awakening.</summary>
        public void ResetNasrunCooldown()
        {
            // Clearing the cooldown also restarts the ten minutes of an awakening that is running.
            NasrunCooldownSec = 0f;
            if (IsNasrunAwakened) _nasrunRemaining = NasrunAwakenSec;
        }

        void EndNasrun()
        {
            // Both the manual cancel and the timer ending pass through here, so the cooldown
            // always starts when an awakening ends.
            _nasrunRemaining = 0f;
            NasrunCooldownSec = NasrunHunCooldownSec;
            Recalculate();
        }

        // ================================================================
        // REVIVE, QUESTS, ACTIONS
        // ================================================================

        /// <summary>Full HP and MP on the spot (resurrection charm or scroll).</summary>
        public void ReviveFull() => Revive();

        /// <summary>Revive for the town and on-the-spot choices of the death window.</summary>
        public void ReviveInTown() => Revive();

        /// <summary>
        /// Both revive entry points share this path: statuses are cleared, then the stats are
        /// rebuilt before HP and MP are refilled to the new maximums.
        /// </summary>
        void Revive()
        {
            if (CharData == null) return;
            ActiveBadStatuses.Clear();
            IsSitting = false;
            Recalculate();
            CharData.hp = CharData.maxHp;
            CharData.mp = CharData.maxMp;
            OnStatsChanged?.Invoke();
            RensarenWorldManager.Instance?.Hud?.RefreshBuffStrip();
        }

        /// <summary>
        /// Another name for Recalculate.
        /// </summary>
        public void ApplyAll() => Recalculate();

        /// <summary>
        /// Buffs are copied into the save before the profile is written, so their remaining time is
        /// kept.
        /// </summary>
        public void PersistCharacter()
        {
            SyncBuffsToCharData();
            RensarenSaveProfileStore.Save();
        }

        /// <summary>Accepting through the world's quest rules also tracks the quest on the HUD.</summary>
        public void AcceptQuest(int questId)
        {
            var wm = RensarenWorldManager.Instance;
            // Tracking only changes when the world manager accepts the quest.
            if (wm == null || CharData == null || !wm.AcceptQuest(questId)) return;
            CharData.trackedQuestId = questId;
            wm.Hud?.RefreshQuestTracker();
        }

        public void ToggleTrackQuest(int questId)
        {
            if (CharData == null) return;
            // Choosing the quest that is already tracked clears tracking (0); any other quest
            // replaces it.
            CharData.trackedQuestId = CharData.trackedQuestId == questId ? 0 : questId;
            RensarenSaveProfileStore.Save();
            RensarenWorldManager.Instance?.Hud?.RefreshQuestTracker();
        }

        /// <summary>A bought offer's quest is added as taken, even past its prerequisites.</summary>
        public void UnlockBuffedFilteringQuest(string questName)
        {
            var ch = CharData;
            // The name is matched against either the quest title or its code; the first match is
            // used.
            var q = RensarenWorldDatabase.Instance.Quests?.Find(x => x != null && (x.title == questName || x.code == questName));
            // A quest already in the list is left as it is, so a repeat purchase does not add it
            // twice.
            if (ch == null || q == null || ch.quests.Exists(p => p.questId == q.id)) return;
            // Talk quests start with progress 1, and every other type starts at 0.
            ch.quests.Add(new RensarenQuestProgressEntry { questId = q.id, state = 1, progress = q.questType == "talk" ? 1 : 0 });
            ch.trackedQuestId = q.id;
            RensarenWorldManager.Instance?.Hud?.RefreshQuestTracker();
        }

        public void SetWalkMode(bool walk) => IsWalkMode = walk;

        public void SetSitting(bool sit)
        {
            // Goes through the controller's toggle, and only when the requested state differs from
            // the current one.
            if (sit != IsSitting) RensarenWorldManager.Instance?.PlayerCtrl?.ToggleSit();
        }

        // The action window's attack and target commands act through the controller.
        public bool IsAutoAttack => RensarenWorldManager.Instance?.Combat != null && RensarenWorldManager.Instance.Combat.IsNormalAttacking;
        /// <summary>
        /// Reads true while the controller has any monster selected.
        /// </summary>
        public bool IsAutoTarget => RensarenWorldManager.Instance?.PlayerCtrl?.SelectedMonster != null;

        public void SetAutoAttack(bool on)
        {
            var wm = RensarenWorldManager.Instance;
            // Turning it on targets the nearest monster and attacks; turning it off only stops the
            // normal attack and keeps the target.
            if (on) wm?.PlayerCtrl?.TargetNearestAndAttack();
            else wm?.Combat?.CancelNormalAttack();
        }

        public void SetAutoTarget(bool on)
        {
            var pc = RensarenWorldManager.Instance?.PlayerCtrl;
            if (on) pc?.SelectNearestMonster();
            else pc?.ClearTarget();
        }

        // The job window pays fees and job rewards here and redraws the suit after it changes.
        public void AddMoney(long gold)
        {
            // Negative amounts can pay fees, but gold never falls below zero.
            if (CharData != null) CharData.gold = Math.Max(0L, CharData.gold + gold);
        }

        /// <summary>
        /// Passes through AddRewards, so level-ups, the HP/MP refill and OnLeveledUp all happen as
        /// they do for kills.
        /// </summary>
        public void AddExp(long exp) => AddRewards(exp, 0, 0L, out _, out _);
        public void EquipJobSuitVisual(int jobType) => RensarenWorldManager.Instance?.RefreshPlayerEquipmentVisuals(false);
        public void UnequipJobSuitVisual() => RensarenWorldManager.Instance?.RefreshPlayerEquipmentVisuals(false);

        // ================================================================
        // TIMERS
        // ================================================================

        void Update()
        {
            // No timers run while unbound or dead, so buffs, statuses and cooldowns are frozen
            // until revival.
            if (CharData == null || IsDead) return;
            float dt = Time.deltaTime;
            var wm = RensarenWorldManager.Instance;
            bool buffsChanged = false, statusesChanged = false;

            // Walks backwards so that RemoveAt does not skip the next entry.
            for (int i = ActiveBuffs.Count - 1; i >= 0; i--)
            {
                var b = ActiveBuffs[i];
                // Totals of 0.1 s or less are permanent; paused buffs keep their time.
                if (b == null || b.isPaused || b.totalSec <= 0.1f) continue;
                b.remainingSec -= dt;
                // For example, a drain of 5 every 2 s takes 5 MP each 2 s, and the interval is
                // never shorter than 0.5 s. When MP cannot pay, the wall's time is set to zero and
                // it is removed below.
                if (b.isWallShield && b.wallMpDrainPerTick > 0)
                {
                    b.wallUpkeepTimer += dt;
                    if (b.wallUpkeepTimer >= Mathf.Max(0.5f, b.wallUpkeepIntervalSec))
                    {
                        b.wallUpkeepTimer = 0f;
                        if (CharData.mp < b.wallMpDrainPerTick) b.remainingSec = 0f;
                        else CharData.mp -= b.wallMpDrainPerTick;
                    }
                }
                if (b.remainingSec <= 0f)
                {
                    ActiveBuffs.RemoveAt(i);
                    buffsChanged = true;
                }
            }
            // Several buffs ending in one frame play one sound and cause one recalculation.
            if (buffsChanged)
            {
                RensarenAudioManager.Instance?.PlayBuffExpire();
                AfterBuffsRemoved();
            }

            for (int i = ActiveBadStatuses.Count - 1; i >= 0; i--)
            {
                var s = ActiveBadStatuses[i];
                s.remainingSec -= dt;
                // Damage over time is applied once per whole second of accumulated time; the
                // leftover fraction carries into the next tick.
                if (s.dotDmgPerSec > 0)
                {
                    s.dotTimer += dt;
                    if (s.dotTimer >= 1f)
                    {
                        s.dotTimer -= 1f;
                        CharData.hp = Mathf.Max(0f, CharData.hp - s.dotDmgPerSec);
                        if (wm?.PlayerCtrl != null)
                            RensarenVfxPlayer.SpawnFloatingDamage(wm.PlayerCtrl.transform.position + Vector3.up * 12f, "-" + s.dotDmgPerSec, new Color(1f, 0.45f, 0.2f));
                        OnStatsChanged?.Invoke();
                        // Death stops the frame right here, so other statuses, berserk, Nasrun and
                        // recovery are not ticked until later.
                        if (IsDead)
                        {
                            wm?.HandlePlayerDeath();
                            return;
                        }
                    }
                }
                if (s.remainingSec <= 0f)
                {
                    ActiveBadStatuses.RemoveAt(i);
                    statusesChanged = true;
                    // Expiry of a knockdown makes the controller play the get-up.
                    if (s.key == "knockdown") wm?.PlayerCtrl?.TriggerGetupFromKnockdown();
                }
            }
            if (statusesChanged) AfterStatusesChanged();

            if (_berserkRemaining > 0f)
            {
                _berserkRemaining -= dt;
                // Berserk's end is announced and the stats are rebuilt without its multipliers.
                if (_berserkRemaining <= 0f)
                {
                    _berserkRemaining = 0f;
                    RensarenAudioManager.Instance?.PlayBerserkEnd();
                    Recalculate();
                }
            }

            if (_nasrunRemaining > 0f)
            {
                _nasrunRemaining -= dt;
                if (_nasrunRemaining <= 0f)
                {
                    // The timed end also refreshes the equipment visuals and shows a toast, which
                    // a manual cancel does not do here.
                    EndNasrun();
                    wm?.RefreshPlayerEquipmentVisuals(true);
                    wm?.Hud?.ShowToast("Hóa thân Ác Quỷ (Nasrun) đã kết thúc.", true);
                }
            }
            else if (NasrunCooldownSec > 0f) NasrunCooldownSec = Mathf.Max(0f, NasrunCooldownSec - dt);

            // Natural recovery once a second: 0.5% of HP and MP, 4% while sitting, faster with
            // recovery buffs. Combust halves it and zombie stops HP recovery, as with potions.
            _regenAccum += dt;
            // For example, with 1000 max HP, standing restores 5 a second and sitting 40. A 50%
            // recovery bonus makes sitting 60, and combust halves that to 30.
            if (_regenAccum >= 1f)
            {
                _regenAccum -= 1f;
                float rate = (IsSitting ? 0.04f : 0.005f) * (1f + _regenBonusPct * 0.01f) * (HasBadStatus("combust") ? 0.5f : 1f);
                float hp0 = CharData.hp, mp0 = CharData.mp;
                // HP and MP are capped at their maximums, and zombie stops only HP recovery.
                if (!HasBadStatus("zombie")) CharData.hp = Mathf.Min(CharData.maxHp, CharData.hp + CharData.maxHp * rate);
                CharData.mp = Mathf.Min(CharData.maxMp, CharData.mp + CharData.maxMp * rate);
                // Listeners are only told when a value actually changed, so full HP and MP raise
                // no event each second.
                if (CharData.hp != hp0 || CharData.mp != mp0) OnStatsChanged?.Invoke();
            }
        }
    }
}

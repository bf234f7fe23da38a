/*
 * Serializable snapshot of one active buff: the skill that gave it, its remaining and total
 * seconds, its display text and icon, and whether it is paused. The rest are flat modifier values
 * and flags, so the whole effect of the buff is written with it.
 */
using System;
using UnityEngine;

namespace RENSAREN.Data
{
    [Serializable]
    public class RensarenSavedActiveBuff
    {
        public int skillId;
        /// <summary>
        /// Seconds left out of totalSec. For example, 30 of 120 means a quarter of the duration
        /// remains.
        /// </summary>
        public float remainingSec;
        public float totalSec;
        public string name = "";
        public string desc = "";
        public string icon = "";
        public bool isPaused;
        public int overlapSlot;
        public string buffFamily = "";
        public int tierRank;
        /// <summary>
        /// From here on the fields are int modifiers. Names ending in Pct hold whole percentages,
        /// and the others hold flat amounts. Each starts at 0 in a new instance.
        /// </summary>
        public int defBonus;
        public int magDefBonus;
        public int dmgBonus;
        public int magDmgBonusPct;
        public int speedBonusPct;
        public int mpShieldPct;
        public int phyAbsorbPct;
        public int hpBonus;
        public int mpBonus;
        public int phyDmgBonusPct;
        public int blockBonus;
        public int critBonus;
        public int rangeBonus;
        public int hitRateBonus;
        public int evadeBonus;
        public int reflectDmgPct;
        public int manaReducePct;
        public int magAtkBonus;
        public int hpPctPenalty;
        public int critResistPct;
        public int statusResistPct;
        public int aggroModPct;
        public int mpStealPct;
        public int retaliateStunChance;
        public bool hasNoise;
        public int noiseProtectMaxLv;
        public int noiseProtectTier;
        public int regenSpeedBonusPct;
        /// <summary>
        /// These flags are separate bools, so one buff can carry several of them at once.
        /// </summary>
        public bool isHarmonyFieldBuff;
        public bool isDisguise;
        public bool isImbue;
        public bool isPhyAtkOnly;
        /// <summary>
        /// Counted in seconds, like remainingSec and totalSec.
        /// </summary>
        public int hwanTimeBonusSec;
        public int strBonus;
        public int intBonus;
        public int expBonusPct;
        public int spBonusPct;
        public int magAbsorbPct;
    }
}

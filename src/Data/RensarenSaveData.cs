/*
 * Defines the saved state of one character as a single serializable record, with small nested
 * records for inventory items, item options, sockets, quick slots, quests, bookmarks and trade
 * cargo. Field initializers set the values a newly constructed character starts with, such as
 * level 1, 200 HP and MP, and most automation toggles switched on. The list fields that have
 * initializers start empty rather than null. RensarenItemVarianceUtil serves the whiteStats arrays
 * that both inventory entries and equipped-item metadata carry: it rolls new arrays, copies them
 * and reads a per-stat percentage with a seeded fallback when no stored value exists.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RENSAREN.Data
{
    [Serializable]
    public class RensarenSavedCharacter
    {
        /// <summary>
        /// The loading screen reads race as a switch: 1 selects the Europe artwork, music, text and
        /// character bundle, and any other value selects the China ones.
        /// </summary>
        public string characterName; public int race; public int gender;
        public int charRefId; public int bodyIndex; public int heightIndex; public int volumeIndex; public int armorIndex;
        public int weaponId; public int shieldId; public int headItemId; public int shoulderItemId;
        public int chestItemId; public int legsItemId; public int handsItemId; public int feetItemId;
        public int earringItemId; public int necklaceItemId; public int ring1ItemId; public int ring2ItemId;
        public int avatarHatId; public int avatarDressId; public int avatarAttachId; public int avatarSpiritId; public int avatarFlagId;
        public int jobSuitId; public int jobType;
        public string serverName = "Silkroad";
        public long traderExp; public long hunterExp; public long thiefExp;
        public string jobAlias = "";
        public int traderLevel = 1; public int hunterLevel = 1; public int thiefLevel = 1;
        public int jobWantedPoints; public int jobTradeRunsCompleted; public int jobThievesKilled; public int jobCaravansRobbed;
        public int activeTransportItemId; public int activeTransportHp;
        public bool transportFollowEnabled = true;
        public long jobLeaveCooldownEndUtcTicks;
        public long jobPenaltyEndUtcTicks;
        public int lastDetachedJobType;
        public long jobWeeklyDonationGold;
        public long jobWeeklyContributionPts;
        public int jobWeeklyRewardClaimedWeek;
        public List<RensarenTradeCargoEntry> tradeCargo = new List<RensarenTradeCargoEntry>();
        public int silkBalance; public int guildPoints; public int honorPoints;
        public string guildName = "";
        public int guildLevel = 1;
        public string guildNotice = "";
        public string academyName = "";
        public int lastDeathCityId; public float lastDeathX; public float lastDeathY; public float lastDeathZ;
        public List<RensarenReverseBookmark> reverseBookmarks = new List<RensarenReverseBookmark>();
        public int lastReturnCityId; public float lastReturnX; public float lastReturnY; public float lastReturnZ;
        public List<string> friends = new List<string>();
        public List<string> blockedPlayers = new List<string>();
        public List<RensarenLetterEntry> letters = new List<RensarenLetterEntry>();
        public bool seededDefaultLetters;
        public int activePetItemId; public int activeAttackPetItemId; public int activeGrabPetItemId; public int activeMountItemId;
        public int stallBoothItemId, stallColorIndex;
        public bool autoPotVigor;
        public bool petAutoRecallEnabled;
        public int petEquipClawId, petEquipScaleId, petEquipSaddleId, petEquipTattoId;
        public int autoLootMinDegree;
        public bool autoHuntBasicAttack, autoHuntBuffOnly, autoHuntPartyRange;
        public int autoHuntBerserkMode, autoHuntResurrectMode, autoHuntReturnMode, autoHuntRepairMode;
        public bool autoHuntReturnLowPot10, autoHuntAttackPillars;
        public bool autoPartyAutoAccept; public int autoPartyShareMode;
        public bool autoScrollSpeedDrug, autoScrollDetectStealth;
        public int autoPrimaryWeaponItemId, autoSecondaryWeaponItemId, autoPotHpItemId, autoPotMpItemId, autoPotVigorItemId, autoPotPillItemId;
        public bool autoBuyPotions, autoRepairRemote, autoReturnEmergency;
        public long grabPetExpireUtcTicks;
        public bool petGrabAllScope;
        public int petExpPct = 0;
        public long deleteCompleteUtcTicks;
        /// <summary>
        /// A positive tick count marks the character as scheduled for deletion; 0 or a negative
        /// value means no deletion is pending.
        /// </summary>
        public bool IsPendingDelete => deleteCompleteUtcTicks > 0;
        public long exp; public int sp; public int spExp; public int statPoints;
        /// <summary>
        /// The loading screen looks cityId up and falls back to the race's starter city when it is
        /// unknown; a value of 0 or below also makes its first artwork fall back to city 20 for
        /// race 1 and city 1 otherwise.
        /// </summary>
        public long gold; public int cityId;
        public int resurrectCityId;
        public bool hasWorldPos; public float posX, posY, posZ, yawDeg;
        public int quickSlotsLayoutVersion;
        public int trackedQuestId;
        public int extraInvSlots, mallInvSlots = 0;
        public int berserkPoints;

        /// <summary>Vàng gửi trong kho.</summary>
        public long storageGold = 0;
        public int autoPotHpPct = 60;
        public int autoPotMpPct = 35;
        public bool autoPotCurePill = true;
        public int autoPotVigorPct = 30;
        public bool autoPotPetHgp = true;
        public int autoPotPetHgpPct = 40;
        public bool petAutoHpEnabled = true;
        public int petAutoHpPct = 60;
        public bool petAutoCureEnabled = true;
        public bool petAutoReviveEnabled = true;
        /// <summary>
        /// Starts with the low four bits set.
        /// </summary>
        public int petAutoSkillMask = 0xF;
        /// <summary>
        /// Created with four entries, each 0, on construction.
        /// </summary>
        public int[] weaponQuickSlots = new int[4];
        public bool autoHuntPickup = true;
        public bool autoLootSyncPet = true;
        public bool autoLootPriority = true;
        public bool autoLootStopWhenFull = true;
        public int autoLootRange = 150;
        public bool autoLootGold = true;
        public bool autoLootWeapon = true;
        public bool autoLootArmor = true;
        public bool autoLootAccessory = true;
        public bool autoLootPotion = true;
        public bool autoLootPillScroll = true;
        public bool autoLootAlchemy = true;
        public bool autoLootMisc = true;
        public bool autoLootNormalEquip = true;
        public bool autoLootBlueEquip = true;
        public bool autoLootSealEquip = true;
        public bool autoHuntUseSkills = true;
        public bool autoHuntUseBuffs = true;
        public bool autoHuntAutoBerserk = true;
        public bool autoHuntUseEnergyOfLife = true;
        public bool autoHuntWalkBackCenter = true;
        public bool autoHuntMovePetInvWhenFull = true;
        public bool autoHuntAutoNasrun = true;
        public bool autoPartyBuffEnabled = true;
        /// <summary>
        /// Target-typed new() creates empty lists, the same as the explicit constructor calls
        /// elsewhere in this class.
        /// </summary>
        public List<string> autoPartyBuffPriority = new();
        public List<int> autoAttackSkillIds = new();
        public List<int> autoSupportSkillIds = new();
        public int autoBuyPotionBatchQty = 50;
        public int equipDurabilityPct = 100;
        public int autoReturnHpPct = 15;
        public int autoHuntRadius = 180;
        public int petHgp = 1000;
        public string petCustomName = "";
        public string attackPetCustomName = "";
        public string grabPetCustomName = "";
        public int attackPetLevel = 1;
        public int grabPetRentalDays = 28;
        public List<int> collectedTalismans = new List<int>();
        public List<string> claimedCollectionThemes = new List<string>();
        public List<int> learnedRecipeIds = new List<int>();
        public bool petAutoGrabEnabled = true;
        public bool petLootGold = true, petLootEquip = true, petLootPotion = true, petLootMisc = true;
        public bool petCombatEnabled = true, petAggressive = true;
        public List<RensarenInvItemEntry> petInventory = new List<RensarenInvItemEntry>();
        public List<RensarenInvItemEntry> storageItems = new List<RensarenInvItemEntry>();
        /// <summary>
        /// Starting vitals for a new character, with hp equal to maxHp and mp equal to maxMp; level
        /// is also shown on the loading screen's status line next to characterName.
        /// </summary>
        public int level  = 1; public float hp=200,maxHp=200,mp=200,maxMp=200;
        public long maxExp=118; public int strPoints=20,intPoints=20;
        public List<RensarenLearnedMastery> masteries = new();
        public List<int> learnedSkillIds = new();
        public List<RensarenInvItemEntry> inventory = new();
        public List<RensarenItemInstanceMeta> equippedMeta = new();
        public List<RensarenQuickSlotEntry> quickSlots = new();
        public List<RensarenQuestProgressEntry> quests = new();
        public List<RensarenSavedActiveBuff> activeBuffs = new();
        public int activeCosItemId;
        public string bodyModelCode = "", bodyModelCodeKr = "";
        /// <summary>Job association record kept by the job NPC's join and leave pages.</summary>
        public string jobName = "";
        public int jobGrade, jobActivity, jobContributionPts, weeklyJobActivity;
        public bool jobAliasChanged, moveTrackingActive;
        public long lastJobLeaveMs;
        /// <summary>Equipment by slot number, as the older job pages address it (not saved).</summary>
        [NonSerialized] public Dictionary<int, int> slots = new Dictionary<int, int>(), equippedItems = new Dictionary<int, int>();
        /// <summary>The job book's view of the profession: active while a job is held.</summary>
        public RensarenProfessionState profession => new RensarenProfessionState { active = jobType != 0 };
    }

    /// <summary>
    /// Plain holder returned by the profession property. That property builds a fresh instance on
    /// every read, with active true for any nonzero jobType and an empty history list.
    /// </summary>
    public class RensarenProfessionState { public bool active; public List<int> history = new List<int>(); }

    [Serializable] public class RensarenLearnedMastery { public int masteryId; public int level = 1; }
    [Serializable] public class RensarenItemMagicOpt { public string statKey; public string nameVi; public string fmtVi; public int value; }
    [Serializable]
    public class RensarenItemSocketOpt
    {
        public int slotIndex;
        public int stoneItemId;
        public string stoneCode;
        public string statKey;
        public string nameVi;
        public string effectVi;
        public int value;
        public int skillLevel = 1;
    }
    [Serializable]
    public class RensarenItemInstanceMeta
    {
        public string slotKey; public int optLevel;
        /// <summary>7 chỉ số trắng theo tỷ lệ 0–100, cùng thứ tự p_durability→p_balance (xem <see cref="RensarenArmorOptAffix"/> / weapon affixes).</summary>
        public int[] whiteStats;
        /// <summary>Số lỗ thực (0..RensarenMaxItemSocketSlots), mặc định rơi ra 0.</summary>
        public int socketSlotCount;
        /// <summary>
        /// Defaults to 50, the midpoint of the 0–100 scale that whiteStats uses.
        /// </summary>
        public int whitePct = 50;
        public List<RensarenItemMagicOpt> magicOpts = new();
        public List<RensarenItemSocketOpt> socketStones = new();
    }
    [Serializable]
    public class RensarenInvItemEntry
    {
        public int itemId; public int optLevel;
        /// <summary>7 chỉ số trắng theo tỷ lệ 0–100, cùng thứ tự p_durability→p_balance (xem <see cref="RensarenArmorOptAffix"/> / weapon affixes).</summary>
        public int[] whiteStats;
        /// <summary>Số lỗ thực (0..RensarenMaxItemSocketSlots), mặc định rơi ra 0.</summary>
        public int socketSlotCount;
        /// <summary>
        /// A new entry stands for a stack of one unless count is set.
        /// </summary>
        public int count = 1;
        public int whitePct = 50;
        public List<RensarenItemMagicOpt> magicOpts = new();
        public List<RensarenItemSocketOpt> socketStones = new();
    }

    /// <summary>
    /// Stateless helpers for the seven-value whiteStats arrays. Only RollNewWhiteStats draws from
    /// Unity's random generator; the other two methods are deterministic.
    /// </summary>
    public static class RensarenItemVarianceUtil
    {
        /// <summary>
        /// Returns a stat percentage in 0–100. When the array holds a non-negative entry at idx,
        /// that entry is returned, clamped. Otherwise the result is a deterministic value near
        /// fallbackPct derived from seed and idx. A negative stored entry counts as missing, so it
        /// also takes the fallback path.
        /// </summary>
        public static int GetStatPct(int[] whiteStats, int idx, int fallbackPct, int seed)
        {
            if (whiteStats != null && idx >= 0 && idx < whiteStats.Length && whiteStats[idx] >= 0)
                return Math.Max(0, Math.Min(100, whiteStats[idx]));
            // The fallback is clamped first, so both the hash and the final sum work from a value
            // in 0–100.
            int basePct = Math.Max(0, Math.Min(100, fallbackPct));
            // unchecked lets the products wrap around instead of throwing, so any seed yields a
            // hash, and the same seed, idx and basePct always give the same h.
            int h = unchecked(seed * 73_856_093 ^ (idx + 1) * 19_349_663 ^ basePct * 83_492_791);
            // Mixes the hash, keeps five bits (0..31) and shifts them to -15..16. With fallbackPct
            // 50 the result lands between 35 and 66; a fallback of 95 can reach at most 100 after
            // the clamp below.
            int noise = (((int)((uint)(h ^ (h >> 13)) * 1_274_126_177 >> 8) & 31) - 15);
            return Math.Max(0, Math.Min(100, basePct + noise));
        }

        /// <summary>
        /// Returns a separate copy so a new entry's stats can be edited without touching the source
        /// array; null and empty arrays both come back as null.
        /// </summary>
        public static int[] CloneOrNull(int[] src)
        {
            if (src == null || src.Length == 0)
                return null;
            var o = new int[src.Length];
            Array.Copy(src, o, src.Length);
            return o;
        }

        /// <summary>
        /// Unity's integer Random.Range excludes its upper bound, so each of the seven stats falls
        /// in 0..100, or in 40..100 when isSeal is true.
        /// </summary>
        public static int[] RollNewWhiteStats(bool isSeal)
        {
            var r = new int[7];
            int lo = isSeal ? 40 : 0;
            for (int i = 0; i < 7; i++)
                r[i] = UnityEngine.Random.Range(lo, 101);
            return r;
        }
    }

    [Serializable]
    public class RensarenQuickSlotEntry
    {
        public int slot;
        public string kind;
        public int refId;
    }

    [Serializable]
    public class RensarenQuestProgressEntry
    {
        public int questId;
        public int state;
        public int progress;
    }

    [Serializable]
    public class RensarenReverseBookmark
    {
        public string name;
        public int cityId;
        public float x;
        public float y;
        public float z;
    }

    /// <summary>Hàng hóa trong cốp xe thương buôn — khớp tinh thần ITEM_EVENT_CGW_CART_INFO (itemID + originCityID).</summary>
    [Serializable]
    public class RensarenTradeCargoEntry
    {
        public int itemId;
        public int originCityId;
        public int count;
        public bool isStolen;
        public int unitBuyPrice = 383;
        public int quality;
    }
}

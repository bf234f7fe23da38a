/*
 * Loads the game's data catalogs from JSON files in Unity Resources into one shared instance,
 * which is created on first use. While loading, it filters each catalog against the active level
 * cap, the degree cap and the city allow list, and indexes the entries by id, code or composite
 * key. Cities, items, shops, magic options and rare effects load eagerly in LoadAll. Skills,
 * effect catalogs and world entities load on first access, behind guard flags that are set before
 * reading so each load runs once. ApplyLanguage rewrites display text in place from a one-time
 * snapshot, language packs and runtime translation. The class also rolls item instances and
 * monster drops, and normalizes saved characters against the active catalog.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using RENSAREN.Data;
using RENSAREN.World;

namespace RENSAREN.Core
{
    /// <summary>
    /// Holds catalog lists and lookup dictionaries whose def objects are shared with callers and
    /// mutated in place, for example by ApplyLanguage rewriting names or LoadAll trimming shop
    /// tabs. A reference taken earlier therefore shows the current language text.
    /// </summary>
    public class RensarenWorldDatabase
    {
        /// <summary>
        /// First access runs LoadAll, which fills the eager catalogs and subscribes ApplyLanguage
        /// to language changes; later accesses return the same object.
        /// </summary>
        public static RensarenWorldDatabase Instance => _instance ?? (_instance = LoadAll());
        private static RensarenWorldDatabase _instance;
        /// <summary>
        /// Holds only cities that pass IsCityAllowed; _citiesById and _citiesByGateId index the
        /// same objects.
        /// </summary>
        public readonly List<RensarenCityDef> Cities = new List<RensarenCityDef>();
        /// <summary>
        /// Kept only when both gates belong to allowed cities and minLevel is within the cap, so
        /// destinations never point at a filtered city.
        /// </summary>
        public readonly List<RensarenTeleportLinkDef> TeleportLinks = new List<RensarenTeleportLinkDef>();
        /// <summary>
        /// Active items only. _allItemsById also holds the items that failed IsItemAllowed.
        /// </summary>
        public readonly List<RensarenGameItemDef> Items = new List<RensarenGameItemDef>();
        /// <summary>
        /// Filled in LoadAll with options whose degree is at most ActiveMaxDegree. ApplyLanguage
        /// and the magic-option snapshot refer to these entries by list index.
        /// </summary>
        public readonly List<RensarenMagicOptionDef> MagicOptions = new List<RensarenMagicOptionDef>();
        /// <summary>
        /// Shops whose tabs were trimmed in LoadAll to goods referencing active items; a shop is
        /// kept even when every tab was dropped.
        /// </summary>
        public readonly List<RensarenShopDef> Shops = new List<RensarenShopDef>();
        /// <summary>
        /// NPC spawns in allowed cities, filled by EnsureWorldEntitiesLoaded; always read them
        /// through NpcSpawns so that the load runs first.
        /// </summary>
        private readonly List<RensarenNpcSpawnDef> _npcSpawns = new List<RensarenNpcSpawnDef>();
        /// <summary>
        /// Mobs within the level cap. Spawns, guide monsters and quests are filtered against
        /// _mobsById, so mobs must load before them.
        /// </summary>
        private readonly List<RensarenMobDef> _mobs = new List<RensarenMobDef>();
        private readonly List<RensarenMobSpawnDef> _mobSpawns = new List<RensarenMobSpawnDef>();
        /// <summary>
        /// Masteries from the skills catalog, added unfiltered by EnsureSkillsLoaded; the Masteries
        /// property triggers that load.
        /// </summary>
        private readonly List<RensarenMasteryDef> _masteries = new List<RensarenMasteryDef>();
        /// <summary>
        /// Skill groups, added unfiltered. The language snapshot keys them by list index, so their
        /// order must stay fixed after load.
        /// </summary>
        private readonly List<RensarenSkillGroupDef> _skillGroups = new List<RensarenSkillGroupDef>();
        /// <summary>
        /// Skills passing IsSkillAllowed, also indexed by id, code and group id.
        /// </summary>
        private readonly List<RensarenSkillDef> _skills = new List<RensarenSkillDef>();
        /// <summary>
        /// Quests within the level cap whose target mob, when one is set, is loaded.
        /// </summary>
        private readonly List<RensarenQuestDef> _quests = new List<RensarenQuestDef>();
        private readonly List<RensarenCollectionBookThemeDef> _collectionBooks = new List<RensarenCollectionBookThemeDef>();
        private readonly List<RensarenFortressDef> _fortresses = new List<RensarenFortressDef>();
        /// <summary>
        /// Recipes within the degree and level caps whose result item, when set, is an active item.
        /// </summary>
        private readonly List<RensarenCraftRecipeDef> _craftRecipes = new List<RensarenCraftRecipeDef>();
        private readonly List<RensarenItemMallEntryDef> _itemMallEntries = new List<RensarenItemMallEntryDef>();
        /// <summary>
        /// Tablet formulas kept only when the tablet and result items, where set, are active; also
        /// indexed by tabletCode.
        /// </summary>
        private readonly List<RensarenTabletFormulaDef> _tabletFormulas = new List<RensarenTabletFormulaDef>();
        /// <summary>
        /// Keys ignore case; a later formula with the same tabletCode replaces the earlier one in
        /// this map but both stay in the list.
        /// </summary>
        private readonly Dictionary<string, RensarenTabletFormulaDef> _tabletByCode = new Dictionary<string, RensarenTabletFormulaDef>(StringComparer.OrdinalIgnoreCase);
        private readonly List<RensarenReverseReturnPointDef> _reverseReturnPoints = new List<RensarenReverseReturnPointDef>();
        private readonly List<RensarenFerryDockDef> _ferryDocks = new List<RensarenFerryDockDef>();
        private readonly List<RensarenFerryLinkDef> _ferryLinks = new List<RensarenFerryLinkDef>();
        /// <summary>
        /// Ferry docks by teleport id. Links are kept only when both their source and destination
        /// tpIds are keys here.
        /// </summary>
        private readonly Dictionary<int, RensarenFerryDockDef> _ferryDockByTpId = new Dictionary<int, RensarenFerryDockDef>();
        /// <summary>
        /// Only docks with npcObjId above zero are indexed here.
        /// </summary>
        private readonly Dictionary<int, RensarenFerryDockDef> _ferryDockByNpcObjId = new Dictionary<int, RensarenFerryDockDef>();
        /// <summary>
        /// Set before the file is read, so a missing or empty job_npc_pk2 file is not retried on
        /// later lookups.
        /// </summary>
        private bool _jobNpcPk2Loaded;
        /// <summary>
        /// Key format is group|level|variant, for example "G|30|2"; group comparison ignores case.
        /// </summary>
        private readonly Dictionary<string, RensarenJobNpcPk2Entry> _jobNpcPk2ByKey =
            new Dictionary<string, RensarenJobNpcPk2Entry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the job NPC table on first use; it is independent of the other Ensure loaders and
        /// of ApplyLanguage.
        /// </summary>
        private void EnsureJobNpcPk2Loaded()
        {
            if (_jobNpcPk2Loaded)
                return;
            _jobNpcPk2Loaded = true;
            var data = LoadJson<RensarenJobNpcPk2Json>("RENSAREN/Data/job_npc_pk2");
            if (data?.entries == null)
                return;
            for (int i = 0; i < data.entries.Length; i++)
            {
                var e = data.entries[i];
                // Entries without a group cannot form a key and are skipped.
                if (e == null || string.IsNullOrEmpty(e.g))
                    continue;
                // Same key layout GetJobNpcPk2Entry builds. Level and variant are stored
                // unclamped, so an entry outside the lookup ranges can never be found.
                var key = e.g + "|" + e.lv + "|" + e.v;
                // A later entry with the same key replaces the earlier one.
                _jobNpcPk2ByKey[key] = e;
            }
        }

        /// <summary>
        /// Returns the entry for a group, level and variant, falling back to variant 0 of the same
        /// level, or null when the group has no entry at that level.
        /// </summary>
        public RensarenJobNpcPk2Entry GetJobNpcPk2Entry(string group, int level, int variant)
        {
            EnsureJobNpcPk2Loaded();
            // Levels below 1 become 1 and above 120 become 120, so level 150 looks up level 120.
            int lv = Mathf.Clamp(level, 1, 120);
            // Wraps any variant into 0..9, including negatives. For example -3 gives ((-3 % 10) +
            // 10) % 10 = 7, and 23 gives 3.
            int v = ((variant % 10) + 10) % 10;
            if (_jobNpcPk2ByKey.TryGetValue(group + "|" + lv + "|" + v, out var e))
                return e;
            // Variant 0 is the fallback; when neither key exists the method returns null.
            if (_jobNpcPk2ByKey.TryGetValue(group + "|" + lv + "|0", out e))
                return e;
            return null;
        }

        private readonly Dictionary<int, RensarenCityDef> _citiesById = new Dictionary<int, RensarenCityDef>();
        /// <summary>
        /// A duplicate gateId maps to the last city loaded with it.
        /// </summary>
        private readonly Dictionary<int, RensarenCityDef> _citiesByGateId = new Dictionary<int, RensarenCityDef>();
        private readonly Dictionary<int, RensarenMobDef> _mobsById = new Dictionary<int, RensarenMobDef>();
        /// <summary>
        /// Mob codes are matched ignoring case; a later mob with the same code replaces the earlier
        /// one.
        /// </summary>
        private readonly Dictionary<string, RensarenMobDef> _mobsByCode = new Dictionary<string, RensarenMobDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Zone names keyed by region packed as ry &lt;&lt; 8 | rx. ApplyLanguage clears and
        /// rebuilds this map, so its contents depend on the applied language.
        /// </summary>
        private readonly Dictionary<int, string> _zoneNameByReg = new Dictionary<int, string>();
        private readonly Dictionary<int, RensarenSkillDef> _skillsById = new Dictionary<int, RensarenSkillDef>();
        private readonly Dictionary<string, RensarenSkillDef> _skillsByCode = new Dictionary<string, RensarenSkillDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Active items only. Lookups here reject items above the caps even though _allItemsById
        /// still holds them.
        /// </summary>
        private readonly Dictionary<int, RensarenGameItemDef> _itemsById = new Dictionary<int, RensarenGameItemDef>();
        public IReadOnlyDictionary<int, RensarenGameItemDef> ItemsById => _itemsById;
        private readonly Dictionary<int, RensarenGameItemDef> _allItemsById = new Dictionary<int, RensarenGameItemDef>(); // Catalog đầy đủ kể cả item vượt cap
        /// <summary>
        /// Item codes are matched ignoring case. GetItemByCode, and through it every code-built
        /// lookup in this class, sees only active items.
        /// </summary>
        private readonly Dictionary<string, RensarenGameItemDef> _itemsByCode = new Dictionary<string, RensarenGameItemDef>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shop lookup by shopGroup ignoring case; shops without a group appear only in Shops.
        /// </summary>
        private readonly Dictionary<string, RensarenShopDef> _shopsByGroup = new Dictionary<string, RensarenShopDef>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<int, RensarenQuestDef> _questsById = new Dictionary<int, RensarenQuestDef>();
        /// <summary>
        /// Max exp per level from level_table, read by GetExpForLevel.
        /// </summary>
        private readonly Dictionary<int, long> _expByLevel = new Dictionary<int, long>();
        private readonly Dictionary<int, RensarenLevelEntry> _levelEntryByLevel = new Dictionary<int, RensarenLevelEntry>();
        private readonly Dictionary<string, RensarenEfpDef> _efpsByPath = new Dictionary<string, RensarenEfpDef>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RensarenEfpBanClip> _banClipsByName = new Dictionary<string, RensarenEfpBanClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Rare-item effect parts by item code; only entries with at least one effect are stored.
        /// </summary>
        private readonly Dictionary<string, RensarenItemRareEfpPart[]> _rareEfpsByCode = new Dictionary<string, RensarenItemRareEfpPart[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RensarenItemEnchantEfpEntry> _enchantEfpsByCode = new Dictionary<string, RensarenItemEnchantEfpEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Skills per group id, sorted by skillLevel after loading; GetSkillsByGroup hands out
        /// these lists directly.
        /// </summary>
        private readonly Dictionary<int, List<RensarenSkillDef>> _skillsByGroup = new Dictionary<int, List<RensarenSkillDef>>();

        /// <summary>
        /// Set the first time ApplyLanguage runs. The snapshot is taken once, so text must not be
        /// overwritten before that first call.
        /// </summary>
        private bool _viBackupCaptured;
        /// <summary>
        /// The catalog text as loaded counts as the LangVI state, so ApplyLanguage(LangVI) before
        /// any other language returns right after taking the snapshot.
        /// </summary>
        private int _appliedDbLangId = RensarenLocalization.LangVI;
        /// <summary>
        /// Snapshot of item name and description by id, covering items above the cap too because it
        /// is filled from _allItemsById.
        /// </summary>
        private readonly Dictionary<int, (string nameVi, string descVi)> _viItems = new Dictionary<int, (string nameVi, string descVi)>();
        private readonly Dictionary<int, (string nameVi, string descVi)> _viSkills = new Dictionary<int, (string nameVi, string descVi)>();
        private readonly Dictionary<int, string> _viMobs = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by index in the filtered guideMonsters array, not by mob id.
        /// </summary>
        private readonly Dictionary<int, (string nameVi, string groupVi, string zoneVi)> _viGuideMobs = new Dictionary<int, (string nameVi, string groupVi, string zoneVi)>();
        /// <summary>
        /// Keyed by MagicOptions index. The snapshot is the only record of the original nameVi and
        /// fmtVi, because those fields are overwritten for other languages.
        /// </summary>
        private readonly Dictionary<int, (string nameVi, string fmtVi)> _viMagicOpts = new Dictionary<int, (string nameVi, string fmtVi)>();
        private readonly Dictionary<int, string> _viCities = new Dictionary<int, string>();
        /// <summary>
        /// Keyed by NPC code; the first spawn with a code sets the value, and every spawn sharing
        /// that code is restored to the same text.
        /// </summary>
        private readonly Dictionary<string, string> _viNpcs = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _viNpcGreetings = new Dictionary<string, string>();
        /// <summary>
        /// Key is shopGroup plus "|" plus tab index, for example "G|0"; tab indices are those left
        /// after LoadAll trimmed empty tabs.
        /// </summary>
        private readonly Dictionary<string, (string groupVi, string menuVi, string tabVi)> _viShopTabs = new Dictionary<string, (string groupVi, string menuVi, string tabVi)>();
        /// <summary>
        /// Quest title, objective and the three dialogues by quest id. For non-VI languages the
        /// title and objective are rebuilt from these values and the dialogues are regenerated.
        /// </summary>
        private readonly Dictionary<int, (string titleVi, string objVi, string offerVi, string progVi, string completeVi)> _viQuests = new Dictionary<int, (string titleVi, string objVi, string offerVi, string progVi, string completeVi)>();
        private readonly Dictionary<int, string> _viFerryDocks = new Dictionary<int, string>();
        /// <summary>
        /// Copy of the zone map as loaded. Restores and the non-VI translation fallback start from
        /// it.
        /// </summary>
        private readonly Dictionary<int, string> _viZones = new Dictionary<int, string>();
        private readonly Dictionary<int, (string nameVi, string descVi)> _viMasteries = new Dictionary<int, (string nameVi, string descVi)>();
        private readonly Dictionary<int, (string nameVi, string descVi)> _viSkillGroups = new Dictionary<int, (string nameVi, string descVi)>();
        private readonly Dictionary<int, string> _viFortresses = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _viCollectionBooks = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _viCraftRecipes = new Dictionary<int, string>();
        private readonly Dictionary<int, string> _viReversePoints = new Dictionary<int, string>();
        /// <summary>
        /// Language packs cached per language id, including a null result, so a pack file is read
        /// at most once per id.
        /// </summary>
        private readonly Dictionary<int, RensarenPk2EnStringsJson> _pk2LangPacks = new Dictionary<int, RensarenPk2EnStringsJson>();

        /// <summary>
        /// Level ceiling applied to items, mobs, skills, quests, links, recipes and characters
        /// throughout this class.
        /// </summary>
        public const int ActiveLevelCap = 80;
        /// <summary>
        /// Degree ceiling; also formats item codes as two digits, so 8 becomes "08" in codes such
        /// as "_08_B".
        /// </summary>
        public static int ActiveMaxDegree => 8;
        public static bool IsLevelAllowed(int level) => level <= ActiveLevelCap;
        public static bool IsDegreeAllowed(int degree) => degree <= ActiveMaxDegree;
        /// <summary>
        /// Rejects exactly four city ids; every other id passes, including 0.
        /// </summary>
        public static bool IsCityAllowed(int cityId) =>
            cityId != 35 &&
            cityId != 45 &&
            cityId != 40 &&
            cityId != 50;

        /// <summary>
        /// Maps a mob level to an item degree through fixed bands, then clamps to
        /// 1..ActiveMaxDegree.
        /// </summary>
        public static int GetDegreeForMobLevel(int mobLevel)
        {
            int degree;
            // Bands: 1-7 gives 1, 8-15 gives 2, and so on. For example level 45 falls in the 42-51
            // band and gives 6, and zero or negative levels give 1.
            if (mobLevel <= 7) degree = 1;
            else if (mobLevel <= 15) degree = 2;
            else if (mobLevel <= 23) degree = 3;
            else if (mobLevel <= 31) degree = 4;
            else if (mobLevel <= 41) degree = 5;
            else if (mobLevel <= 51) degree = 6;
            else if (mobLevel <= 63) degree = 7;
            else if (mobLevel <= 76) degree = 8;
            else if (mobLevel <= 90) degree = 9;
            else if (mobLevel <= 100) degree = 10;
            else degree = 11;
            // Levels 77 and above would give 9-11 but clamp to 8 while ActiveMaxDegree is 8; level
            // 80 therefore gives 8.
            return Mathf.Clamp(degree, 1, ActiveMaxDegree);
        }

        /// <summary>
        /// An item is active when both its degree and its required level are within the caps; null
        /// is never allowed.
        /// </summary>
        public static bool IsItemAllowed(RensarenGameItemDef it)
        {
            if (it == null)
                return false;
            if (it.degree > ActiveMaxDegree)
                return false;
            if (it.reqLevel > ActiveLevelCap)
                return false;
            return true;
        }

        /// <summary>
        /// Only the mob level is checked; city filtering is done on spawns, not on mob defs.
        /// </summary>
        public static bool IsMobAllowed(RensarenMobDef m) => m != null && m.level <= ActiveLevelCap;

        /// <summary>
        /// Checks the required mastery level, not any character level.
        /// </summary>
        public static bool IsSkillAllowed(RensarenSkillDef sk) => sk != null && sk.reqMasteryLevel <= ActiveLevelCap;

        /// <summary>
        /// Caps on the quest's minimum level only.
        /// </summary>
        public static bool IsQuestAllowed(RensarenQuestDef q) => q != null && q.minLevel <= ActiveLevelCap;

        /// <summary>Nhiệm vụ có nhận được cho nhân vật này không (level + race; quest đa chủng đã ghép composite từ pk2)</summary>
        public static bool IsQuestEligibleForRace(RensarenQuestDef q, RensarenSavedCharacter ch) =>
            q != null && ch != null && IsQuestAllowed(q) &&
            (q.race < 0 || q.race == ch.race);
        /// <summary>Điều kiện mở quest tuyến</summary>
        public static bool IsQuestPrereqMet(RensarenQuestDef q, RensarenSavedCharacter ch)
        {
            // A quest with no prerequisite id (zero or negative) is always open.
            if (q == null || q.prereqQuestId <= 0)
                return true;
            // With no quest list on the character, a quest that has a prerequisite counts as
            // locked.
            if (ch?.quests == null)
                return false;
            // Only an entry in state Completed satisfies the prerequisite; entries in any other
            // state do not match.
            return ch.quests.Exists(p => p != null && p.questId == q.prereqQuestId && p.state == (int)RensarenQuestState.Completed);
        }

        /// <summary>
        /// A database built here starts empty. Instance goes through LoadAll instead, and the lazy
        /// loaders filter crafts, mall entries and tablets against items that LoadAll indexes.
        /// </summary>
        public RensarenWorldDatabase() { }

        /// <summary>Bắt đầu nạp nhóm dữ liệu theo bước (0=world, 1=skills, 2=efp) — gọi từ loading coroutine để spread CPU.</summary>
        public void PreloadSection(int step)
        {
            // Lets a loading routine spread the three lazy loads over frames; any other step value
            // does nothing.
            switch (step)
            {
                case 0: EnsureWorldEntitiesLoaded(); break;
                case 1: EnsureSkillsLoaded(); break;
                case 2: EnsureEfpLoaded(); break;
            }
        }

        /// <summary>
        /// The three lazy-load flags; each Ensure method sets its flag before reading, so a missing
        /// file is not retried.
        /// </summary>
        private bool _skillsLoaded;
        private bool _efpLoaded;
        private bool _worldEntitiesLoaded;
        /// <summary>
        /// Triggers the skills load; returns the live list, so changes by callers affect every
        /// reader.
        /// </summary>
        public List<RensarenMasteryDef> Masteries
        {
            get
            {
                EnsureSkillsLoaded();
                return _masteries;
            }
        }
        /// <summary>
        /// Linear scan; returns the first mastery with the id, or null.
        /// </summary>
        public RensarenMasteryDef GetMastery(int masteryId)
        {
            EnsureSkillsLoaded();
            return _masteries.Find(m => m != null && m.id == masteryId);
        }
        public List<RensarenSkillGroupDef> SkillGroups
        {
            get
            {
                EnsureSkillsLoaded();
                return _skillGroups;
            }
        }
        public List<RensarenSkillDef> Skills
        {
            get
            {
                EnsureSkillsLoaded();
                return _skills;
            }
        }
        /// <summary>
        /// Triggers the world-entity load, which on first run may also apply the current language
        /// to these quests.
        /// </summary>
        public List<RensarenQuestDef> Quests
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _quests;
            }
        }
        public List<RensarenCollectionBookThemeDef> CollectionBooks
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _collectionBooks;
            }
        }
        public List<RensarenFortressDef> Fortresses
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _fortresses;
            }
        }
        public List<RensarenCraftRecipeDef> CraftRecipes
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _craftRecipes;
            }
        }
        public List<RensarenItemMallEntryDef> ItemMallEntries
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _itemMallEntries;
            }
        }
        public List<RensarenTabletFormulaDef> TabletFormulas
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _tabletFormulas;
            }
        }
        /// <summary>
        /// Returns null for null or empty codes and for tablets filtered out at load; matching
        /// ignores case.
        /// </summary>
        public RensarenTabletFormulaDef GetTabletFormula(string tabletCode)
        {
            EnsureWorldEntitiesLoaded();
            if (string.IsNullOrEmpty(tabletCode))
                return null;
            return _tabletByCode.TryGetValue(tabletCode, out var f) ? f : null;
        }
        public List<RensarenReverseReturnPointDef> ReverseReturnPoints
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _reverseReturnPoints;
            }
        }
        public List<RensarenNpcSpawnDef> NpcSpawns
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _npcSpawns;
            }
        }
        public List<RensarenMobDef> Mobs
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _mobs;
            }
        }
        public List<RensarenMobSpawnDef> MobSpawns
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _mobSpawns;
            }
        }

        private RensarenAuthenticWorldMapJson _authenticWorldMap;
        /// <summary>
        /// Map data with icons and guide monsters already filtered to allowed cities, the level cap
        /// and loaded mobs.
        /// </summary>
        public RensarenAuthenticWorldMapJson AuthenticWorldMap
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _authenticWorldMap;
            }
        }

        public List<RensarenFerryDockDef> FerryDocks
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _ferryDocks;
            }
        }

        public List<RensarenFerryLinkDef> FerryLinks
        {
            get
            {
                EnsureWorldEntitiesLoaded();
                return _ferryLinks;
            }
        }

        public RensarenFerryDockDef GetFerryDockByTpId(int tpId)
        {
            EnsureWorldEntitiesLoaded();
            return _ferryDockByTpId.TryGetValue(tpId, out var d) ? d : null;
        }

        public RensarenFerryDockDef GetFerryDockByNpcObjId(int npcObjId)
        {
            EnsureWorldEntitiesLoaded();
            return _ferryDockByNpcObjId.TryGetValue(npcObjId, out var d) ? d : null;
        }

        /// <summary>
        /// Builds a new list on each call by scanning every link; the result is empty when the dock
        /// has no outgoing links.
        /// </summary>
        public List<RensarenFerryLinkDef> GetFerryLinksFrom(int srcTpId)
        {
            EnsureWorldEntitiesLoaded();
            var list = new List<RensarenFerryLinkDef>();
            for (int i = 0; i < _ferryLinks.Count; i++)
            {
                var l = _ferryLinks[i];
                if (l != null && l.srcTpId == srcTpId)
                    list.Add(l);
            }
            return list;
        }

        /// <summary>Ghi đè tên/mô tả theo ngôn ngữ.</summary>
        public void ApplyLanguage(int langId)
        {
            // Timed only for the closing log line.
            var swTotal = Stopwatch.StartNew();
            // Both loads must finish before the snapshot is taken. If world entities were not
            // loaded yet and the current language is not VI, this call re-enters ApplyLanguage
            // through EnsureWorldEntitiesLoaded; that nested run takes the snapshot and applies
            // the language, so this outer run usually stops at the applied-language check.
            EnsureWorldEntitiesLoaded();
            EnsureSkillsLoaded();

            // Snapshot of every localizable field as loaded. It must be taken before any
            // overwrite, because each later switch restores from it first.
            if (!_viBackupCaptured)
            {
                _viBackupCaptured = true;
                // Uses the full catalog so items above the cap can also be restored.
                foreach (var kv in _allItemsById)
                {
                    var it = kv.Value;
                    if (it != null)
                        _viItems[it.id] = (it.name, it.desc);
                }
                for (int i = 0; i < _skills.Count; i++)
                {
                    var sk = _skills[i];
                    if (sk != null)
                        _viSkills[sk.id] = (sk.name, sk.desc);
                }
                for (int i = 0; i < _masteries.Count; i++)
                {
                    var m = _masteries[i];
                    // ContainsKey keeps the first value if a mastery id appears twice.
                    if (m != null && !_viMasteries.ContainsKey(m.id))
                        _viMasteries[m.id] = (m.name ?? "", m.desc ?? "");
                }
                for (int i = 0; i < _skillGroups.Count; i++)
                {
                    var g = _skillGroups[i];
                    // Skill groups are keyed by list position, since this snapshot does not use
                    // their ids.
                    if (g != null && !_viSkillGroups.ContainsKey(i))
                        _viSkillGroups[i] = (g.name ?? "", g.desc ?? "");
                }
                for (int i = 0; i < _mobs.Count; i++)
                {
                    var m = _mobs[i];
                    if (m != null)
                        _viMobs[m.id] = m.name;
                }
                // Guide monsters are keyed by position in the array already trimmed during the
                // world load.
                if (_authenticWorldMap?.guideMonsters != null)
                {
                    for (int i = 0; i < _authenticWorldMap.guideMonsters.Length; i++)
                    {
                        var m = _authenticWorldMap.guideMonsters[i];
                        if (m != null)
                            _viGuideMobs[i] = (m.name ?? "", m.group ?? "", m.zone ?? "");
                    }
                }
                // Stores the option's current nameVi and fmtVi, which for a non-VI language are
                // overwritten below with localized text.
                for (int i = 0; i < MagicOptions.Count; i++)
                {
                    var mo = MagicOptions[i];
                    if (mo != null)
                        _viMagicOpts[i] = (mo.nameVi ?? "", mo.fmtVi ?? "");
                }
                for (int i = 0; i < Cities.Count; i++)
                {
                    var c = Cities[i];
                    if (c != null)
                        _viCities[c.id] = c.name;
                }
                for (int i = 0; i < _fortresses.Count; i++)
                {
                    var f = _fortresses[i];
                    if (f != null)
                        _viFortresses[i] = f.name ?? "";
                }
                for (int i = 0; i < _collectionBooks.Count; i++)
                {
                    var c = _collectionBooks[i];
                    if (c != null)
                        _viCollectionBooks[i] = c.title ?? "";
                }
                for (int i = 0; i < _craftRecipes.Count; i++)
                {
                    var r = _craftRecipes[i];
                    if (r != null)
                        _viCraftRecipes[i] = r.name ?? "";
                }
                for (int i = 0; i < _reverseReturnPoints.Count; i++)
                {
                    var p = _reverseReturnPoints[i];
                    if (p != null)
                        _viReversePoints[i] = p.name ?? "";
                }
                // Only NPCs with a code are recorded; name and greeting are keyed by that code.
                for (int i = 0; i < _npcSpawns.Count; i++)
                {
                    var n = _npcSpawns[i];
                    if (n != null && !string.IsNullOrEmpty(n.code))
                    {
                        if (!_viNpcs.ContainsKey(n.code))
                            _viNpcs[n.code] = n.name;
                        if (!_viNpcGreetings.ContainsKey(n.code))
                            _viNpcGreetings[n.code] = n.greeting ?? "";
                    }
                }
                // Shops without tabs are skipped; tab keys pair the shop group with the tab index.
                for (int i = 0; i < Shops.Count; i++)
                {
                    var sh = Shops[i];
                    if (sh?.tabs == null)
                        continue;
                    for (int j = 0; j < sh.tabs.Length; j++)
                    {
                        var tab = sh.tabs[j];
                        if (tab != null)
                        {
                            var key = sh.shopGroup + "|" + j;
                            if (!_viShopTabs.ContainsKey(key))
                                _viShopTabs[key] = (tab.groupName ?? "", tab.groupMenuLabel ?? "", tab.tabName ?? "");
                        }
                    }
                }
                for (int i = 0; i < _quests.Count; i++)
                {
                    var q = _quests[i];
                    if (q != null && !_viQuests.ContainsKey(q.id))
                        _viQuests[q.id] = (q.title ?? "", q.objectiveText ?? "", q.offerDialogue ?? "", q.progressDialogue ?? "", q.completeDialogue ?? "");
                }
                // Docks are keyed by tpId; the first dock with a tpId wins.
                for (int i = 0; i < _ferryDocks.Count; i++)
                {
                    var d = _ferryDocks[i];
                    if (d != null && !_viFerryDocks.ContainsKey(d.tpId))
                        _viFerryDocks[d.tpId] = d.name ?? "";
                }

                // Copies zone names as loaded before any language replaces them.
                foreach (var zkv in _zoneNameByReg)
                    _viZones[zkv.Key] = zkv.Value;
            }

            // Decided before the early return, but used only after the restore pass.
            bool wantVi = langId == RensarenLocalization.LangVI;
            // Asking for the language already applied does nothing, apart from the one-time
            // snapshot above.
            if (_appliedDbLangId == langId)
                return;

            // Restore pass: every def is first reset to the snapshot, so switching from one
            // language to another does not layer the second over the first. Defs with no snapshot
            // entry keep their current text.
            foreach (var kv in _allItemsById)
            {
                var it = kv.Value;
                if (it != null && _viItems.TryGetValue(it.id, out var vi))
                {
                    it.name = vi.nameVi;
                    it.desc = vi.descVi;
                }
            }
            for (int i = 0; i < _skills.Count; i++)
            {
                var sk = _skills[i];
                if (sk != null && _viSkills.TryGetValue(sk.id, out var vs))
                {
                    sk.name = vs.nameVi;
                    sk.desc = vs.descVi;
                }
            }
            for (int i = 0; i < _masteries.Count; i++)
            {
                var m = _masteries[i];
                if (m != null && _viMasteries.TryGetValue(m.id, out var vm))
                {
                    m.name = vm.nameVi;
                    m.desc = vm.descVi;
                }
            }
            for (int i = 0; i < _skillGroups.Count; i++)
            {
                var g = _skillGroups[i];
                if (g != null && _viSkillGroups.TryGetValue(i, out var vg))
                {
                    g.name = vg.nameVi;
                    g.desc = vg.descVi;
                }
            }
            for (int i = 0; i < _mobs.Count; i++)
            {
                var mb = _mobs[i];
                if (mb != null && _viMobs.TryGetValue(mb.id, out var vmob))
                    mb.name = vmob;
            }
            if (_authenticWorldMap?.guideMonsters != null)
            {
                for (int i = 0; i < _authenticWorldMap.guideMonsters.Length; i++)
                {
                    var g = _authenticWorldMap.guideMonsters[i];
                    if (g != null && _viGuideMobs.TryGetValue(i, out var gui))
                    {
                        g.name = gui.nameVi;
                        g.group = gui.groupVi;
                        g.zone = gui.zoneVi;
                    }
                }
            }
            // Puts back the original option name and format, overwriting any name a previous
            // non-VI run wrote into nameVi.
            for (int i = 0; i < MagicOptions.Count; i++)
            {
                var mo = MagicOptions[i];
                if (mo != null && _viMagicOpts.TryGetValue(i, out var vmo))
                {
                    mo.nameVi = vmo.nameVi;
                    mo.fmtVi = vmo.fmtVi;
                }
            }
            for (int i = 0; i < Cities.Count; i++)
            {
                var ct = Cities[i];
                if (ct != null && _viCities.TryGetValue(ct.id, out var vct))
                    ct.name = vct;
            }
            for (int i = 0; i < _fortresses.Count; i++)
            {
                var f = _fortresses[i];
                if (f != null && _viFortresses.TryGetValue(i, out var vf))
                    f.name = vf;
            }
            for (int i = 0; i < _collectionBooks.Count; i++)
            {
                var c = _collectionBooks[i];
                if (c != null && _viCollectionBooks.TryGetValue(i, out var vc))
                    c.title = vc;
            }
            for (int i = 0; i < _craftRecipes.Count; i++)
            {
                var r = _craftRecipes[i];
                if (r != null && _viCraftRecipes.TryGetValue(i, out var vr))
                    r.name = vr;
            }
            for (int i = 0; i < _reverseReturnPoints.Count; i++)
            {
                var p = _reverseReturnPoints[i];
                if (p != null && _viReversePoints.TryGetValue(i, out var vp))
                    p.name = vp;
            }
            for (int i = 0; i < _npcSpawns.Count; i++)
            {
                var n = _npcSpawns[i];
                if (n != null && !string.IsNullOrEmpty(n.code))
                {
                    if (_viNpcs.TryGetValue(n.code, out var vn))
                        n.name = vn;
                    if (_viNpcGreetings.TryGetValue(n.code, out var vg))
                        n.greeting = vg;
                }
            }
            // Tabs are matched by shop group and index, the same key the snapshot used.
            for (int i = 0; i < Shops.Count; i++)
            {
                var sh = Shops[i];
                if (sh?.tabs == null)
                    continue;
                for (int j = 0; j < sh.tabs.Length; j++)
                {
                    var tab = sh.tabs[j];
                    if (tab != null && _viShopTabs.TryGetValue(sh.shopGroup + "|" + j, out var vt))
                    {
                        tab.groupName = vt.groupVi;
                        tab.groupMenuLabel = vt.menuVi;
                        tab.tabName = vt.tabVi;
                    }
                }
            }
            for (int i = 0; i < _quests.Count; i++)
            {
                var q = _quests[i];
                if (q != null && _viQuests.TryGetValue(q.id, out var vq))
                {
                    q.title = vq.titleVi;
                    q.objectiveText = vq.objVi;
                    q.offerDialogue = vq.offerVi;
                    q.progressDialogue = vq.progVi;
                    q.completeDialogue = vq.completeVi;
                }
            }
            for (int i = 0; i < _ferryDocks.Count; i++)
            {
                var d = _ferryDocks[i];
                if (d != null && _viFerryDocks.TryGetValue(d.tpId, out var vf))
                    d.name = vf;
            }

            // Clearing drops zone keys that only a previous language pack had added, then the
            // snapshot refills the map.
            _zoneNameByReg.Clear();
            foreach (var zkv in _viZones)
                _zoneNameByReg[zkv.Key] = zkv.Value;

            // For the VI language the restored snapshot is the final text.
            if (wantVi)
            {
                _appliedDbLangId = RensarenLocalization.LangVI;
                return;
            }

            // The target-language pack, or the English pack when the target file is missing.
            var posPack = GetOrLoadLanguagePack(langId);
            // For English the two references are the same object, so step 1 below is skipped.
            var enPack = langId != RensarenLocalization.LangEN ? GetOrLoadLanguagePack(RensarenLocalization.LangEN) : posPack;
            
            // Step 1: EN fallback for items/skills if missing in POS
            if (enPack != null && enPack != posPack)
            {
                // Only descriptions come from English here; item names stay as snapshot text until
                // the target pack or step 3 replaces them. Empty English descriptions are skipped.
                if (enPack.items != null)
                {
                    for (int i = 0; i < enPack.items.Length; i++)
                    {
                        var li = enPack.items[i];
                        if (li != null && !string.IsNullOrEmpty(li.d) && _allItemsById.TryGetValue(li.id, out var it))
                            it.desc = li.d;
                    }
                }

                if (enPack.skills != null)
                {
                    for (int i = 0; i < enPack.skills.Length; i++)
                    {
                        var ls = enPack.skills[i];
                        // Uses _skillsById, so only active skills receive pack text.
                        if (ls != null && !string.IsNullOrEmpty(ls.d) && _skillsById.TryGetValue(ls.id, out var sk))
                            sk.desc = ls.d;
                    }
                }
            }

            // Step 2: Apply POS Pack
            if (posPack != null)
            {
                // Target-pack text replaces only non-empty fields, so a missing name or
                // description keeps the English or snapshot value.
                if (posPack.items != null)
                {
                    for (int i = 0; i < posPack.items.Length; i++)
                    {
                        var li = posPack.items[i];
                        if (li != null && _allItemsById.TryGetValue(li.id, out var it))
                        {
                            if (!string.IsNullOrEmpty(li.n)) it.name = li.n;
                            if (!string.IsNullOrEmpty(li.d)) it.desc = li.d;
                        }
                    }
                }
                if (posPack.skills != null)
                {
                    for (int i = 0; i < posPack.skills.Length; i++)
                    {
                        var ls = posPack.skills[i];
                        if (ls != null && _skillsById.TryGetValue(ls.id, out var sk))
                        {
                            if (!string.IsNullOrEmpty(ls.n)) sk.name = ls.n;
                            if (!string.IsNullOrEmpty(ls.d)) sk.desc = ls.d;
                        }
                    }
                }
                // Mob names from the pack. Guide monsters and quest objectives below read these
                // updated names.
                if (posPack.mobs != null)
                {
                    for (int i = 0; i < posPack.mobs.Length; i++)
                    {
                        var li = posPack.mobs[i];
                        if (li != null && _mobsById.TryGetValue(li.id, out var m) && !string.IsNullOrEmpty(li.n))
                            m.name = li.n;
                    }
                }
                // City names come only from the pack; cities absent from it keep the snapshot
                // name.
                if (posPack.cities != null)
                {
                    for (int i = 0; i < posPack.cities.Length; i++)
                    {
                        var li = posPack.cities[i];
                        if (li != null && _citiesById.TryGetValue(li.id, out var c) && !string.IsNullOrEmpty(li.n))
                            c.name = li.n;
                    }
                }
                // Guide monsters take the localized name of their linked mob when it has one,
                // otherwise they are translated only if they still carry Vietnamese diacritics.
                // Group and zone always go through TranslateUiText.
                if (_authenticWorldMap?.guideMonsters != null)
                {
                    for (int i = 0; i < _authenticWorldMap.guideMonsters.Length; i++)
                    {
                        var g = _authenticWorldMap.guideMonsters[i];
                        if (g != null)
                        {
                            if (_mobsById.TryGetValue(g.mobId, out var m) && m != null && !string.IsNullOrEmpty(m.name))
                                g.name = m.name;
                            else if (RensarenLocalization.HasVietnameseDiacritics(g.name))
                                g.name = RensarenLocalization.TranslateUiText(g.name);
                            
                            if (!string.IsNullOrEmpty(g.group))
                                g.group = RensarenLocalization.TranslateUiText(g.group);
                            if (!string.IsNullOrEmpty(g.zone))
                                g.zone = RensarenLocalization.TranslateUiText(g.zone);
                        }
                    }
                }
                // Calls the formatter with value 1 only to obtain the localized name; the value
                // string is discarded and fmtVi is left as restored.
                for (int i = 0; i < MagicOptions.Count; i++)
                {
                    var mo = MagicOptions[i];
                    if (mo != null)
                    {
                        var tuple = FormatLocalizedMagicOpt(new RensarenItemMagicOpt { statKey = mo.statKey, nameVi = mo.nameVi, fmtVi = mo.fmtVi, value = 1 }, langId);
                        // An empty localized name leaves the restored name in place.
                        if (!string.IsNullOrEmpty(tuple.Item1))
                            mo.nameVi = tuple.Item1;
                    }
                }

                // Step 3: Final check for untranslated items
                foreach (var kv in _allItemsById)
                {
                    // Any item name or description still containing Vietnamese diacritics after
                    // the packs, including items missing from both packs, goes through runtime
                    // translation.
                    var it = kv.Value;
                    if (it != null)
                    {
                        if (RensarenLocalization.HasVietnameseDiacritics(it.name))
                            it.name = RensarenLocalization.TranslateUiText(it.name);
                        if (RensarenLocalization.HasVietnameseDiacritics(it.desc))
                            it.desc = RensarenLocalization.TranslateUiText(it.desc);
                    }
                }

                // Step 4: NPC name/greeting from PK2
                if (posPack.npcs != null)
                {
                    // Builds an NPC name map from pack entries with both key and name; a later
                    // duplicate key replaces the earlier one.
                    var npcByKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < posPack.npcs.Length; i++)
                    {
                        var li = posPack.npcs[i];
                        if (li != null && !string.IsNullOrEmpty(li.k) && !string.IsNullOrEmpty(li.n))
                            npcByKey[li.k] = li.n;
                    }

                    // Only names are set in this step; greetings are handled in step 6.
                    for (int i = 0; i < _npcSpawns.Count; i++)
                    {
                        var n = _npcSpawns[i];
                        if (n != null && !string.IsNullOrEmpty(n.code) && npcByKey.TryGetValue(n.code, out var nm))
                            n.name = nm;
                    }
                }

                // Step 5: Zone names from PK2
                if (posPack.zones != null)
                {
                    // Pack zone names are written under the pack's own region keys.
                    for (int i = 0; i < posPack.zones.Length; i++)
                    {
                        var z = posPack.zones[i];
                        if (z != null && !string.IsNullOrEmpty(z.n))
                            _zoneNameByReg[z.reg] = z.n;
                    }
                }

                // Force overwrite Vietnamese zone names with PK2's native language zone names (or English fallback)
                foreach (var zkv in _viZones)
                {
                    // Zones whose snapshot name is empty are left as they are.
                    if (!string.IsNullOrEmpty(zkv.Value))
                    {
                        // A zone is translated from its snapshot name when the pack has no name
                        // for it or the pack's name still has Vietnamese diacritics.
                        if (!_zoneNameByReg.ContainsKey(zkv.Key) || RensarenLocalization.HasVietnameseDiacritics(_zoneNameByReg[zkv.Key]))
                        {
                            string tName = RensarenLocalization.TranslateUiText(zkv.Value);
                            // An empty translation keeps the current value, which may be the pack
                            // name or nothing.
                            if (!string.IsNullOrEmpty(tName))
                                _zoneNameByReg[zkv.Key] = tName;
                        }
                    }
                }
            }

            // Step 6: NPC greetings via dictionary
            for (int i = 0; i < _npcSpawns.Count; i++)
            {
                // Steps 6 to 9 run for every non-VI language even when no pack could be loaded;
                // greetings are translated from the snapshot, not from the current greeting.
                var n = _npcSpawns[i];
                if (n != null && !string.IsNullOrEmpty(n.code) && _viNpcGreetings.TryGetValue(n.code, out var g) && !string.IsNullOrEmpty(g))
                    n.greeting = RensarenLocalization.TranslateUiText(g);
            }

            // Step 7: Shop tabs/groups via dictionary
            for (int i = 0; i < Shops.Count; i++)
            {
                // Shop tab labels are always rebuilt by translating the snapshot strings.
                var sh = Shops[i];
                if (sh?.tabs == null)
                    continue;
                for (int j = 0; j < sh.tabs.Length; j++)
                {
                    var tab = sh.tabs[j];
                    if (tab != null && _viShopTabs.TryGetValue(sh.shopGroup + "|" + j, out var vt))
                    {
                        tab.groupName = RensarenLocalization.TranslateUiText(vt.groupVi);
                        tab.groupMenuLabel = RensarenLocalization.TranslateUiText(vt.menuVi);
                        tab.tabName = RensarenLocalization.TranslateUiText(vt.tabVi);
                    }
                }
            }

            // Step 8: Ferry docks names via dictionary
            for (int i = 0; i < _ferryDocks.Count; i++)
            {
                // Dock names are translated from the snapshot; docks with an empty snapshot name
                // keep their restored text.
                var d = _ferryDocks[i];
                if (d != null && _viFerryDocks.TryGetValue(d.tpId, out var vf) && !string.IsNullOrEmpty(vf))
                    d.name = RensarenLocalization.TranslateUiText(vf);
            }

            // Step 9: Quests (fallback dịch động)
            var npcNameByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Builds NPC names after step 4, so quest objectives use localized names; the first
            // spawn with a code wins.
            for (int i = 0; i < _npcSpawns.Count; i++)
            {
                var n = _npcSpawns[i];
                if (n != null && !string.IsNullOrEmpty(n.code) && !string.IsNullOrEmpty(n.name) && !npcNameByCode.ContainsKey(n.code))
                    npcNameByCode[n.code] = n.name;
            }

            for (int i = 0; i < _quests.Count; i++)
            {
                var q = _quests[i];
                // Quests without a snapshot entry keep their current text.
                if (q == null || !_viQuests.TryGetValue(q.id, out var vq))
                    continue;

                // The title is translated from the snapshot, then embedded in the offer dialogue
                // below.
                q.title = RensarenLocalization.TranslateUiText(vq.titleVi);

                // Uses the mob name already localized above; a quest with no target mob or an
                // unknown one gets "".
                string targetMobName = q.targetMobId > 0 && _mobsById.TryGetValue(q.targetMobId, out var qm) && qm != null
                    ? qm.name
                    : "";

                // The deliver NPC name is looked up in the map built above; unknown codes give "".
                string deliverNpcName = !string.IsNullOrEmpty(q.deliverNpcCode) && npcNameByCode.TryGetValue(q.deliverNpcCode, out var qdn)
                    ? qdn
                    : "";

                string objective;
                // Kill quests with a known target get a templated objective. Example: targetCount
                // 0 is raised to 1, so the English text is "Defeat 1 " plus the mob name plus ".".
                if (string.Equals(q.questType, "kill", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(targetMobName))
                {
                    int tc = Mathf.Max(1, q.targetCount);
                    switch (langId)
                    {
                        case RensarenLocalization.LangKO: objective = targetMobName + " " + tc + "마리 처치."; break;
                        case RensarenLocalization.LangCN: objective = "击败 " + tc + " 只 " + targetMobName + "。"; break;
                        case RensarenLocalization.LangTW: objective = "擊敗 " + tc + " 隻 " + targetMobName + "。"; break;
                        case RensarenLocalization.LangJA: objective = targetMobName + " を " + tc + "体 討伐。"; break;
                        case RensarenLocalization.LangDE: objective = "Besiege " + tc + "x " + targetMobName + "."; break;
                        case RensarenLocalization.LangTR: objective = tc + " " + targetMobName + " öldür."; break;
                        default: objective = "Defeat " + tc + " " + targetMobName + "."; break;
                    }
                }
                else if (string.Equals(q.questType, "talk", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(deliverNpcName))
                {
                    // Talk quests with a known deliver NPC get a per-language "speak with"
                    // template; the default case covers English and any other id.
                    switch (langId)
                    {
                        case RensarenLocalization.LangKO: objective = deliverNpcName + "와(과) 대화하세요."; break;
                        case RensarenLocalization.LangCN: objective = "与 " + deliverNpcName + " 对话。"; break;
                        case RensarenLocalization.LangTW: objective = "與 " + deliverNpcName + " 對話。"; break;
                        case RensarenLocalization.LangJA: objective = deliverNpcName + " と会話する。"; break;
                        case RensarenLocalization.LangDE: objective = "Sprich mit " + deliverNpcName + "."; break;
                        case RensarenLocalization.LangTR: objective = deliverNpcName + " ile konuş."; break;
                        default: objective = "Speak with " + deliverNpcName + "."; break;
                    }
                }
                else
                {
                    // Quests of other types, or with a missing target name, fall back to
                    // translating the snapshot objective.
                    objective = RensarenLocalization.TranslateUiText(vq.objVi);
                }

                q.objectiveText = objective;
                
                // The progress dialogue is a localized prefix followed by the objective, replacing
                // any restored progress text.
                switch (langId)
                {
                    case RensarenLocalization.LangKO: q.progressDialogue = "목표: " + objective; break;
                    case RensarenLocalization.LangCN: q.progressDialogue = "目标: " + objective; break;
                    case RensarenLocalization.LangTW: q.progressDialogue = "目標: " + objective; break;
                    case RensarenLocalization.LangJA: q.progressDialogue = "目標: " + objective; break;
                    case RensarenLocalization.LangDE: q.progressDialogue = "Ziel: " + objective; break;
                    case RensarenLocalization.LangTR: q.progressDialogue = "Hedef: " + objective; break;
                    default: q.progressDialogue = "Objective: " + objective; break;
                }

                // The offer dialogue is built from the translated title in brackets, the objective
                // and a fixed reward sentence.
                switch (langId)
                {
                    case RensarenLocalization.LangKO: q.offerDialogue = "[" + q.title + "] " + objective + " 임무를 완수하면 보상을 드리겠습니다."; break;
                    case RensarenLocalization.LangCN: q.offerDialogue = "[" + q.title + "] " + objective + " 完成任务后请回来领取奖励。"; break;
                    case RensarenLocalization.LangTW: q.offerDialogue = "[" + q.title + "] " + objective + " 完成任務後請回來領取獎勵。"; break;
                    case RensarenLocalization.LangJA: q.offerDialogue = "[" + q.title + "] " + objective + " 任務を達成したら報酬をお渡しします。"; break;
                    case RensarenLocalization.LangDE: q.offerDialogue = "[" + q.title + "] " + objective + " Kehre nach Abschluss für deine Belohnung zurück."; break;
                    case RensarenLocalization.LangTR: q.offerDialogue = "[" + q.title + "] " + objective + " Görevi tamamladığında ödülünü almak için geri dön."; break;
                    default: q.offerDialogue = "[" + q.title + "] " + objective + " Return once completed to claim your reward."; break;
                }

                // Rewards use "N0", which adds group separators for the current culture and drops
                // decimals; for example an exp reward of 12500 prints as 12,500 under an English
                // culture.
                switch (langId)
                {
                    case RensarenLocalization.LangKO: q.completeDialogue = "수고했습니다! 보상을 받으세요 (" + q.expReward.ToString("N0") + " 경험치, " + q.goldReward.ToString("N0") + " 골드)."; break;
                    case RensarenLocalization.LangCN: q.completeDialogue = "做得好！请领取你的奖励（" + q.expReward.ToString("N0") + " 经验，" + q.goldReward.ToString("N0") + " 金币）。"; break;
                    case RensarenLocalization.LangTW: q.completeDialogue = "做得好！請領取你的獎勵（" + q.expReward.ToString("N0") + " 經驗，" + q.goldReward.ToString("N0") + " 金幣）。"; break;
                    case RensarenLocalization.LangJA: q.completeDialogue = "よくやった！報酬を受け取ってください（経験値 " + q.expReward.ToString("N0") + "、" + q.goldReward.ToString("N0") + " ゴールド）。"; break;
                    case RensarenLocalization.LangDE: q.completeDialogue = "Gut gemacht! Hier ist deine Belohnung (" + q.expReward.ToString("N0") + " EP, " + q.goldReward.ToString("N0") + " Gold)."; break;
                    case RensarenLocalization.LangTR: q.completeDialogue = "Aferin! Ödülünü al (" + q.expReward.ToString("N0") + " EXP, " + q.goldReward.ToString("N0") + " Altın)."; break;
                    default: q.completeDialogue = "Well done! Claim your reward (" + q.expReward.ToString("N0") + " EXP, " + q.goldReward.ToString("N0") + " Gold)."; break;
                }
            }

            // Final passes translate any mastery, group, NPC, mob, fortress, book, recipe or
            // reverse-point text that still carries Vietnamese diacritics.
            for (int i = 0; i < _masteries.Count; i++)
            {
                var m = _masteries[i];
                if (m != null)
                {
                    if (RensarenLocalization.HasVietnameseDiacritics(m.name))
                        m.name = RensarenLocalization.TranslateUiText(m.name);
                    if (RensarenLocalization.HasVietnameseDiacritics(m.desc))
                        m.desc = RensarenLocalization.TranslateUiText(m.desc);
                }
            }
            for (int i = 0; i < _skillGroups.Count; i++)
            {
                var g = _skillGroups[i];
                if (g != null)
                {
                    if (RensarenLocalization.HasVietnameseDiacritics(g.name))
                        g.name = RensarenLocalization.TranslateUiText(g.name);
                    if (RensarenLocalization.HasVietnameseDiacritics(g.desc))
                        g.desc = RensarenLocalization.TranslateUiText(g.desc);
                }
            }
            for (int i = 0; i < _npcSpawns.Count; i++)
            {
                var n = _npcSpawns[i];
                if (n != null && RensarenLocalization.HasVietnameseDiacritics(n.name))
                    n.name = RensarenLocalization.TranslateUiText(n.name);
            }
            for (int i = 0; i < _mobs.Count; i++)
            {
                var mb = _mobs[i];
                if (mb != null && RensarenLocalization.HasVietnameseDiacritics(mb.name))
                    mb.name = RensarenLocalization.TranslateUiText(mb.name);
            }
            for (int i = 0; i < _fortresses.Count; i++)
            {
                if (_fortresses[i] != null && RensarenLocalization.HasVietnameseDiacritics(_fortresses[i].name))
                    _fortresses[i].name = RensarenLocalization.TranslateUiText(_fortresses[i].name);
            }
            for (int i = 0; i < _collectionBooks.Count; i++)
            {
                if (_collectionBooks[i] != null && RensarenLocalization.HasVietnameseDiacritics(_collectionBooks[i].title))
                    _collectionBooks[i].title = RensarenLocalization.TranslateUiText(_collectionBooks[i].title);
            }
            for (int i = 0; i < _craftRecipes.Count; i++)
            {
                if (_craftRecipes[i] != null && RensarenLocalization.HasVietnameseDiacritics(_craftRecipes[i].name))
                    _craftRecipes[i].name = RensarenLocalization.TranslateUiText(_craftRecipes[i].name);
            }
            for (int i = 0; i < _reverseReturnPoints.Count; i++)
            {
                if (_reverseReturnPoints[i] != null && RensarenLocalization.HasVietnameseDiacritics(_reverseReturnPoints[i].name))
                    _reverseReturnPoints[i].name = RensarenLocalization.TranslateUiText(_reverseReturnPoints[i].name);
            }
            // Recorded only after every step, so the next call with the same id returns early.
            _appliedDbLangId = langId;

            UnityEngine.Debug.Log($"[RensarenLangProf] ApplyLanguage({langId}) completed in {swTotal.ElapsedMilliseconds}ms");
        }
        /// <summary>
        /// Returns the cached pack for a language, loading it on first request.
        /// </summary>
        private RensarenPk2EnStringsJson GetOrLoadLanguagePack(int langId)
        {
            if (_pk2LangPacks.TryGetValue(langId, out var pack))
                return pack;

            string path;
            // Language ids without a file of their own, including VI, map to the English file.
            switch (langId)
            {
                case RensarenLocalization.LangKO: path = "RENSAREN/Data/pk2_lang_kr"; break;
                case RensarenLocalization.LangCN: path = "RENSAREN/Data/pk2_lang_cn"; break;
                case RensarenLocalization.LangTW: path = "RENSAREN/Data/pk2_lang_tw"; break;
                case RensarenLocalization.LangJA: path = "RENSAREN/Data/pk2_lang_jp"; break;
                case RensarenLocalization.LangEN: path = "RENSAREN/Data/pk2_en_strings"; break;
                case RensarenLocalization.LangDE: path = "RENSAREN/Data/pk2_lang_de"; break;
                case RensarenLocalization.LangTR: path = "RENSAREN/Data/pk2_lang_tr"; break;
                default: path = "RENSAREN/Data/pk2_en_strings"; break;
            }

            // LoadJson logs a warning and returns null when the file is missing.
            pack = LoadJson<RensarenPk2EnStringsJson>(path);
            
            // Fallback to English when the language pack is missing
            if (pack == null) pack = LoadJson<RensarenPk2EnStringsJson>("RENSAREN/Data/pk2_en_strings");

            // Cached even when still null after the English fallback, so later calls do not retry
            // the load.
            _pk2LangPacks[langId] = pack;
            return pack;
        }

        /// <summary>
        /// Picks the seal title for tiers 1-3 from fixed arrays indexed directly by language id.
        /// </summary>
        public static string GetLocalizedSealTitle(int sealTier, int langId)
        {
            // Clamped to the array range 0..7, so each array's order must match the numeric values
            // of the RensarenLocalization language ids; for example id 9 reads index 7.
            langId = Mathf.Clamp(langId, 0, 7);
            if (sealTier == 1)
                return new[] { "별의 인장", "星印", "星印", "星の印", "Seal of Star", "Khuê Ấn", "Siegel des Sterns", "Yıldız Mührü" }[langId];
            if (sealTier == 2)
                return new[] { "달의 인장", "月印", "月印", "月の印", "Seal of Moon", "Nguyệt Ấn", "Siegel des Mondes", "Ay Mührü" }[langId];
            if (sealTier == 3)
                return new[] { "태양의 인장", "日印", "日印", "太陽の印", "Seal of Sun", "Nhật Ấn", "Siegel der Sonne", "Güneş Mührü" }[langId];

            // Tier 0 and any other value give "".
            return ""; // Normal items have no seal title
        }

        /// <summary>
        /// Stat names per stat key, eight entries each in language-id order; keys are matched
        /// ignoring case.
        /// </summary>
        private static readonly Dictionary<string, string[]> _magicOptNamesByLang = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["str"] = new[] { "힘 (STR)", "力量 (STR)", "力量 (STR)", "力 (STR)", "STR", "Sức mạnh (STR)", "Stärke (STR)", "Güç (STR)" },
            ["int"] = new[] { "지능 (INT)", "智力 (INT)", "智力 (INT)", "知力 (INT)", "INT", "Trí tuệ (INT)", "Intelligenz (INT)", "Zeka (INT)" },
            ["hp"] = new[] { "최대 HP", "最大生命值", "最大生命值", "最大HP", "HP", "Sinh lực tối đa", "Max. LP", "Maks. HP" },
            ["mp"] = new[] { "최대 MP", "最大魔法值", "最大魔法值", "最大MP", "MP", "Nội lực tối đa", "Max. MP", "Maks. MP" },
            ["dur"] = new[] { "최대 내구도", "最大耐久度", "最大耐久度", "最大耐久度", "Durability", "Độ bền tối đa", "Max. Haltbarkeit", "Maks. Dayanıklılık" },
            ["hr"] = new[] { "명중률", "攻击命中率", "攻擊命中率", "命中率", "Attack Rating", "Tỷ lệ tấn công", "Angriffsrate", "Saldırı Oranı" },
            ["er"] = new[] { "회피율", "回避率", "迴避率", "回避率", "Parry Ratio", "Tỷ lệ né tránh", "Ausweichrate", "Kaçınma Oranı" },
            ["block"] = new[] { "방패 막기", "格挡率", "格擋率", "ブロック率", "Blocking Ratio", "Tỷ lệ đỡ đòn", "Blockrate", "Blok Oranı" },
            ["crit"] = new[] { "크리티컬", "致命一击", "致命一擊", "クリティカル", "Critical", "Chí mạng", "Kritisch", "Kritik" },
            ["crit_res"] = new[] { "크리티컬 저항", "抗暴击", "抗暴擊", "クリティカル抵抗", "Critical Resistance", "Kháng chí mạng", "Krit.-Resistenz", "Kritik Direnci" },
            ["luck"] = new[] { "행운", "幸运", "幸運", "幸運", "Lucky", "May mắn", "Glück", "Şans" },
            ["solid"] = new[] { "견고 (Steady)", "坚固 (Steady)", "堅固 (Steady)", "堅固 (Steady)", "Steady", "Kiên cố (Steady)", "Stabil (Steady)", "Sağlam (Steady)" },
            ["immortal"] = new[] { "불멸 (Immortal)", "不朽 (Immortal)", "不朽 (Immortal)", "不滅 (Immortal)", "Immortal", "Bất tử (Immortal)", "Unsterblich (Immortal)", "Ölümsüz (Immortal)" },
            ["astral"] = new[] { "아스트랄 (Astral)", "星辰 (Astral)", "星辰 (Astral)", "アストラル (Astral)", "Astral", "Tinh tú (Astral)", "Astral", "Astral" },
            ["repair"] = new[] { "명예 수리", "荣誉修理", "榮譽修理", "名誉修理", "Repair", "Danh dự (Sửa chữa)", "Reparatur", "Onarım" },
            ["regen"] = new[] { "HP/MP 회복", "HP/MP恢复", "HP/MP恢復", "HP/MP回復", "HP/MP Recovery", "Hồi phục HP/MP", "LP/MP-Regeneration", "HP/MP Yenileme" },
            ["ape"] = new[] { "동화 방지", "防同化", "防同化", "同化防止", "Assimilation Prevention", "Phòng trừ đồng hóa", "Assimilationsschutz", "Asimilasyon Koruma" },
            ["res_burn"] = new[] { "화상 저항", "火焰抗性", "火焰抗性", "火傷耐性", "Burn Hour Reduce", "Kháng Thiêu đốt", "Brand-Resistenz", "Yanma Direnci" },
            ["res_freeze"] = new[] { "빙결 저항", "冰冻抗性", "冰凍抗性", "氷結耐性", "Freeze Hour Reduce", "Kháng Đóng băng/Băng giá", "Frost-Resistenz", "Donma Direnci" },
            ["res_shock"] = new[] { "감전 저항", "触电抗性", "觸電抗性", "感電耐性", "Electric Shock Reduce", "Kháng Tê liệt", "Schock-Resistenz", "Şok Direnci" },
            ["res_poison"] = new[] { "중독 저항", "中毒抗性", "中毒抗性", "毒耐性", "Poisoning Reduce", "Kháng Trúng độc", "Gift-Resistenz", "Zehir Direnci" },
            ["res_zombie"] = new[] { "좀비 저항", "僵尸抗性", "殭屍抗性", "ゾンビ耐性", "Zombie Hour Reduce", "Kháng Xác sống", "Zombie-Resistenz", "Zombi Direnci" },
            ["res_stun"] = new[] { "기절 저항", "眩晕抗性", "眩暈抗性", "気絶耐性", "Stun Reduce", "Kháng Choáng", "Betäub.-Resistenz", "Sersemletme Direnci" },
            ["res_sleep"] = new[] { "수면 저항", "睡眠抗性", "睡眠抗性", "睡眠耐性", "Sleep Reduce", "Kháng Ngủ mê", "Schlaf-Resistenz", "Uyku Direnci" },
            ["res_curse"] = new[] { "저주 저항", "诅咒抗性", "詛咒抗性", "呪い耐性", "Curse Reduce", "Kháng Nguyền rủa", "Fluch-Resistenz", "Lanet Direnci" },
            ["res_disease"] = new[] { "질병 저항", "疾病抗性", "疾病抗性", "病気耐性", "Disease Reduce", "Kháng Dịch bệnh", "Krankheits-Resistenz", "Hastalık Direnci" },
            ["res_fear"] = new[] { "공포 저항", "恐惧抗性", "恐懼抗性", "恐怖耐性", "Fear Reduce", "Kháng Hoảng loạn", "Furcht-Resistenz", "Korku Direnci" },
        };

        /// <summary>
        /// Builds the display name and the value text of one magic option for a language.
        /// </summary>
        public static (string nameDisp, string valStr) FormatLocalizedMagicOpt(RensarenItemMagicOpt mo, int langId)
        {
            if (mo == null)
                return ("", "");
            // Same 0..7 clamp as the seal titles, so the table arrays are indexed directly.
            langId = Mathf.Clamp(langId, 0, 7);

            string sk = mo.statKey ?? "";
            string nameDisp;
            // The length check covers arrays shorter than eight entries.
            if (_magicOptNamesByLang.TryGetValue(sk, out var trArr) && langId < trArr.Length)
            {
                nameDisp = trArr[langId];
            }
            else
            {
                // Stat keys outside the table use nameVi, or the stat key when nameVi is null; for
                // VI the text is used as is, otherwise it is translated.
                nameDisp = langId == RensarenLocalization.LangVI ? (mo.nameVi ?? sk) : RensarenLocalization.TranslateUiText(mo.nameVi ?? sk);
            }

            string valStr;
            // Only this prefix test ignores case; the branches below compare with ==, so they
            // match lowercase keys only, and any other key takes the plain "+value" format.
            if (sk.StartsWith("res_", StringComparison.OrdinalIgnoreCase))
            {
                string fmt = langId switch
                {
                    RensarenLocalization.LangKO => "{0}% 감소",
                    RensarenLocalization.LangCN => "减少 {0}%",
                    RensarenLocalization.LangTW => "減少 {0}%",
                    RensarenLocalization.LangJA => "{0}% 減少",
                    RensarenLocalization.LangEN => "{0}% Reduce",
                    RensarenLocalization.LangVI => "Giảm {0}%",
                    RensarenLocalization.LangDE => "-{0}% Dauer",
                    RensarenLocalization.LangTR => "%{0} Azaltma",
                    _ => "-{0}%"
                };
                // Example: res_poison with value 20 in English gives "20% Reduce".
                valStr = string.Format(fmt, mo.value);
            }
            else if (sk == "immortal" || sk == "astral" || sk == "solid" || sk == "repair" || sk == "ape")
            {
                string fmt = langId switch
                {
                    RensarenLocalization.LangKO => "+{0}회",
                    RensarenLocalization.LangCN => "+{0}次",
                    RensarenLocalization.LangTW => "+{0}次",
                    RensarenLocalization.LangJA => "+{0}回",
                    RensarenLocalization.LangEN => "+{0} Time(s)",
                    RensarenLocalization.LangVI => "+{0} lần",
                    RensarenLocalization.LangDE => "+{0}x",
                    RensarenLocalization.LangTR => "+{0} Kez",
                    _ => "+{0}"
                };
                // Count-type options; for example value 3 in English gives "+3 Time(s)".
                valStr = string.Format(fmt, mo.value);
            }
            else if (sk == "dur" || sk == "hr" || sk == "er" || sk == "block" || sk == "luck" || sk == "regen")
            {
                string fmt = langId switch
                {
                    RensarenLocalization.LangKO => "+{0}% 증가",
                    RensarenLocalization.LangCN => "+{0}% 提升",
                    RensarenLocalization.LangTW => "+{0}% 提升",
                    RensarenLocalization.LangJA => "+{0}% 上昇",
                    RensarenLocalization.LangEN => "+{0}% Increase",
                    RensarenLocalization.LangVI => "+{0}% Tăng",
                    RensarenLocalization.LangDE => "+{0}% Erhöht",
                    RensarenLocalization.LangTR => "+%{0} Artış",
                    _ => "+{0}%"
                };
                // Percentage options; for example hr with value 5 in English gives "+5% Increase".
                valStr = string.Format(fmt, mo.value);
            }
            else
            {
                string fmt = langId switch
                {
                    RensarenLocalization.LangKO => "+{0} 증가",
                    RensarenLocalization.LangCN => "+{0} 提升",
                    RensarenLocalization.LangTW => "+{0} 提升",
                    RensarenLocalization.LangJA => "+{0} 上昇",
                    RensarenLocalization.LangEN => "+{0} Increase",
                    RensarenLocalization.LangVI => "+{0} Tăng",
                    RensarenLocalization.LangDE => "+{0} Erhöht",
                    RensarenLocalization.LangTR => "+{0} Artış",
                    _ => "+{0}"
                };
                // Flat options such as str, hp or mp; for example value 4 in English gives "+4
                // Increase".
                valStr = string.Format(fmt, mo.value);
            }

            return (nameDisp, valStr);
        }

        /// <summary>
        /// Reads a Resources text asset (path given without extension) and parses it with
        /// JsonUtility into the given type.
        /// </summary>
        private static T LoadJson<T>(string resPath) where T : class
        {
            var ta = Resources.Load<TextAsset>(resPath);
            if (ta == null)
            {
                UnityEngine.Debug.LogWarning("[RensarenWorldDatabase] Missing Resources/" + resPath + ".json");
                // A missing asset is logged and gives null; every caller checks for null before
                // using the result.
                return null;
            }

            return JsonUtility.FromJson<T>(ta.text);
        }

        /// <summary>
        /// Builds the shared instance with the eagerly loaded catalogs; skills, effects and world
        /// entities stay unloaded until first access.
        /// </summary>
        private static RensarenWorldDatabase LoadAll()
        {
            var db = new RensarenWorldDatabase();

            var cities = LoadJson<RensarenWorldCitiesJson>("RENSAREN/Data/world_cities");
            if (cities?.cities != null)
            {
                foreach (var c in cities.cities)
                {
                    if (c == null) continue;
                    // Disallowed cities are dropped before indexing, so neither lookup map can
                    // return them.
                    if (!IsCityAllowed(c.id)) continue;
                    db.Cities.Add(c);
                    db._citiesById[c.id] = c;
                    db._citiesByGateId[c.gateId] = c;
                }
            }

            if (cities?.links != null)
            {
                foreach (var l in cities.links)
                {
                    if (l == null) continue;
                    // Both gates must belong to kept cities, which removes links into filtered
                    // cities.
                    if (db._citiesByGateId.ContainsKey(l.srcGateId) && db._citiesByGateId.ContainsKey(l.dstGateId))
                    {
                        if (l.minLevel > ActiveLevelCap)
                            continue;
                        db.TeleportLinks.Add(l);
                    }
                }
            }

            // The level table is not capped, so levels above ActiveLevelCap still have entries.
            var lv = LoadJson<RensarenLevelTableJson>("RENSAREN/Data/level_table");
            if (lv?.levels != null)
            {
                int lvCount = lv.levels.Length;
                for (int i = 0; i < lvCount; i++)
                {
                    var le = lv.levels[i];
                    // Later rows for the same level replace earlier ones in both maps.
                    db._expByLevel[le.level] = le.expMax;
                    db._levelEntryByLevel[le.level] = le;
                }
            }

            var itemsCat = LoadJson<RensarenItemsShopsCatalogJson>("RENSAREN/Data/items_shops_catalog");
            if (itemsCat?.items != null)
            {
                foreach (var it in itemsCat.items)
                {
                    if (it == null) continue;
                    // Every item goes into the full catalog before the cap check, which lets
                    // ClampEquipSlot and the language snapshot reach items above the cap.
                    db._allItemsById[it.id] = it;
                    if (!IsItemAllowed(it)) continue;
                    db.Items.Add(it);
                    db._itemsById[it.id] = it;
                    if (!string.IsNullOrEmpty(it.code)) db._itemsByCode[it.code] = it;
                }
            }

            // Shop tabs are rebuilt in place to keep goods for active items only; tabs left with
            // no goods are removed.
            if (itemsCat?.shops != null)
            {
                foreach (var sh in itemsCat.shops)
                {
                    if (sh == null) continue;
                    if (sh.tabs != null)
                    {
                        var keptTabs = new List<RensarenShopTabDef>(sh.tabs.Length);
                        for (int ti = 0; ti < sh.tabs.Length; ti++)
                        {
                            var tab = sh.tabs[ti];
                            if (tab == null || tab.goods == null)
                                continue;
                            var keptGoods = new List<RensarenShopGoodsEntry>(tab.goods.Length);
                            for (int gi = 0; gi < tab.goods.Length; gi++)
                            {
                                var g = tab.goods[gi];
                                if (g == null)
                                    continue;
                                if (!db._itemsById.ContainsKey(g.itemId))
                                    continue;
                                keptGoods.Add(g);
                            }
                            if (keptGoods.Count == 0)
                                continue;
                            // The tab's own goods array is replaced, so the trimmed list is what
                            // every reader sees.
                            tab.goods = keptGoods.ToArray();
                            keptTabs.Add(tab);
                        }
                        sh.tabs = keptTabs.ToArray();
                    }
                    db.Shops.Add(sh);
                    // Shops without a group are kept in Shops but cannot be found by GetShop.
                    if (!string.IsNullOrEmpty(sh.shopGroup)) db._shopsByGroup[sh.shopGroup] = sh;
                }
            }

            var magOpts = LoadJson<RensarenMagicOptionsCatalogJson>("RENSAREN/Data/magic_options_catalog");
            if (magOpts?.options != null)
            {
                foreach (var mo in magOpts.options)
                    if (mo != null && mo.degree <= ActiveMaxDegree)
                        db.MagicOptions.Add(mo);
            }

            var rareRel = LoadJson<RensarenItemRareEfpCatalogJson>("RENSAREN/Data/item_rare_efp_catalog");
            if (rareRel?.rareItems != null)
            {
                foreach (var r in rareRel.rareItems)
                {
                    // Only rare items with a code and at least one effect part are indexed.
                    if (!string.IsNullOrEmpty(r.code) && r.effects != null && r.effects.Length > 0)
                        db._rareEfpsByCode[r.code] = r.effects;
                }
            }
            if (rareRel?.enchantItems != null)
            {
                foreach (var e in rareRel.enchantItems)
                {
                    // Enchant entries need both a code and an effect path.
                    if (!string.IsNullOrEmpty(e.code) && !string.IsNullOrEmpty(e.efp))
                        db._enchantEfpsByCode[e.code] = e;
                }
            }

            // Removing before adding keeps a single subscription for this instance;
            // EnsureWorldEntitiesLoaded uses the same pattern with the same delegate.
            RensarenLocalization.OnLanguageChanged -= db.ApplyLanguage;
            RensarenLocalization.OnLanguageChanged += db.ApplyLanguage;

            return db;
        }

        /// <summary>
        /// Loads masteries, skill groups and skills on first use. The flag is set before reading,
        /// so a missing catalog leaves the lists empty without a retry.
        /// </summary>
        private void EnsureSkillsLoaded()
        {
            if (_skillsLoaded)
                return;

            _skillsLoaded = true;
            var skCat = LoadJson<RensarenSkillsCatalogJson>("RENSAREN/Data/skills_catalog");
            // Masteries and groups are added unfiltered; only skills pass the cap check.
            if (skCat?.masteries != null)
                _masteries.AddRange(skCat.masteries);
            if (skCat?.skillGroups != null)
                _skillGroups.AddRange(skCat.skillGroups);
            if (skCat?.skills != null)
            {
                foreach (var sk in skCat.skills)
                {
                    // IsSkillAllowed also rejects null entries.
                    if (!IsSkillAllowed(sk)) continue;
                    _skills.Add(sk);
                    _skillsById[sk.id] = sk;
                    if (!string.IsNullOrEmpty(sk.code)) _skillsByCode[sk.code] = sk;
                    // Creates the group bucket on first use; the buckets are sorted by skillLevel
                    // after all skills are added, and GetSkillsByGroup returns them in that order.
                    if (!_skillsByGroup.TryGetValue(sk.groupId, out var group))
                    {
                        group = new List<RensarenSkillDef>();
                        _skillsByGroup[sk.groupId] = group;
                    }
                    group.Add(sk);
                }
                // Sort groups by skill_level for easy tree rendering
                foreach (var group in _skillsByGroup.Values)
                    group.Sort((a, b) => a.skillLevel.CompareTo(b.skillLevel));
            }
        }

        /// <summary>
        /// Loads effect definitions and ban clips on first use.
        /// </summary>
        private void EnsureEfpLoaded()
        {
            if (_efpLoaded)
                return;

            _efpLoaded = true;
            var efpCat = LoadJson<RensarenEfpCatalogJson>("RENSAREN/Data/skill_efp_catalog");
            if (efpCat?.efps != null)
            {
                foreach (var e in efpCat.efps)
                    if (!string.IsNullOrEmpty(e.path)) _efpsByPath[e.path] = e;
            }
            if (efpCat?.banClips != null)
            {
                foreach (var b in efpCat.banClips)
                    if (!string.IsNullOrEmpty(b.name)) _banClipsByName[b.name] = b;
            }
        }

        /// <summary>
        /// Loads NPCs, mobs, spawns, zones, the world map, quests, menu systems, reverse points and
        /// ferries on first use. The order matters: mobs come before spawns, guide monsters and
        /// quests, and the item index filled in LoadAll must exist before the craft, mall and
        /// tablet filters.
        /// </summary>
        private void EnsureWorldEntitiesLoaded()
        {
            if (_worldEntitiesLoaded)
                return;

            _worldEntitiesLoaded = true;
            var npcs = LoadJson<RensarenWorldNpcsJson>("RENSAREN/Data/world_npcs");
            if (npcs?.npcs != null)
            {
                foreach (var n in npcs.npcs)
                {
                    if (n == null) continue;
                    // NPCs in disallowed cities are not loaded at all.
                    if (!IsCityAllowed(n.cityId)) continue;
                    _npcSpawns.Add(n);
                }
            }

            var mobs = LoadJson<RensarenWorldMobsJson>("RENSAREN/Data/world_mobs");
            if (mobs?.mobs != null)
            {
                foreach (var m in mobs.mobs)
                {
                    if (m == null) continue;
                    if (!IsMobAllowed(m)) continue;
                    _mobs.Add(m);
                    _mobsById[m.id] = m;
                    if (!string.IsNullOrEmpty(m.code)) _mobsByCode[m.code] = m;
                }
            }

            if (mobs?.spawns != null)
            {
                foreach (var sp in mobs.spawns)
                {
                    if (sp == null) continue;
                    if (!IsCityAllowed(sp.cityId)) continue;
                    // Spawns are kept only for mobs that passed the cap.
                    if (_mobsById.ContainsKey(sp.mobId))
                        _mobSpawns.Add(sp);
                }
            }

            var zones = LoadJson<RensarenWorldZonesJson>("RENSAREN/Data/world_zones");
            if (zones?.zones != null)
            {
                foreach (var z in zones.zones)
                {
                    // Zones without a name are skipped; GetZoneName then returns "" for that
                    // region.
                    if (string.IsNullOrEmpty(z.name))
                        continue;
                    // Packs the region into one int with ry in the high byte and rx in the low
                    // byte. Example: rx 168, ry 97 gives 97 * 256 + 168 = 25000; values outside
                    // 0..255 are masked.
                    int key = (z.ry & 0xFF) << 8 | (z.rx & 0xFF);
                    _zoneNameByReg[key] = z.name;
                }
            }

            // The map object is filtered in place below; the language code later reads the
            // filtered arrays.
            _authenticWorldMap = LoadJson<RensarenAuthenticWorldMapJson>("RENSAREN/Data/worldmap_authentic");
            if (_authenticWorldMap != null)
            {
                // Lọc icon thuộc city chưa mở — không hiển thị trên bản đồ
                if (_authenticWorldMap.icons != null)
                {
                    var keepIcons = new List<RensarenWorldMapIconDef>(_authenticWorldMap.icons.Length);
                    for (int i = 0; i < _authenticWorldMap.icons.Length; i++)
                    {
                        var ic = _authenticWorldMap.icons[i];
                        if (ic == null)
                            continue;
                        // Icons with no city id (0 or less) skip this test.
                        if (ic.cityId > 0 && !IsCityAllowed(ic.cityId))
                            continue;
                        var tex = (ic.tex ?? "").ToLowerInvariant();
                        // Removes icons by texture substring whenever the matching city id is
                        // disallowed, so these checks follow the allow list.
                        if (!IsCityAllowed(35) && tex.Contains("tahomet_gate"))
                            continue;
                        if (!IsCityAllowed(40) && tex.Contains("alexandria"))
                            continue;
                        keepIcons.Add(ic);
                    }
                    _authenticWorldMap.icons = keepIcons.ToArray();
                }
                if (_authenticWorldMap.guideMonsters != null)
                {
                    var keep = new List<RensarenWorldMapGuideMobDef>(_authenticWorldMap.guideMonsters.Length);
                    for (int i = 0; i < _authenticWorldMap.guideMonsters.Length; i++)
                    {
                        var g = _authenticWorldMap.guideMonsters[i];
                        // A guide monster must be within the level cap, in an allowed city when it
                        // names one, and linked to a loaded mob.
                        if (g == null || g.level > ActiveLevelCap)
                            continue;
                        if (g.cityId > 0 && !IsCityAllowed(g.cityId))
                            continue;
                        if (!_mobsById.ContainsKey(g.mobId))
                            continue;
                        keep.Add(g);
                    }

                    _authenticWorldMap.guideMonsters = keep.ToArray();
                }
            }

            var quests = LoadJson<RensarenQuestsCatalogJson>("RENSAREN/Data/quests_catalog");
            if (quests?.quests != null)
            {
                foreach (var q in quests.quests)
                {
                    if (q == null) continue;
                    if (!IsQuestAllowed(q)) continue;
                    // Quests with a target mob that was filtered out are dropped; quests without a
                    // target are kept.
                    if (q.targetMobId > 0 && !_mobsById.ContainsKey(q.targetMobId))
                        continue;
                    _quests.Add(q);
                    _questsById[q.id] = q;
                }
            }

            var menuCat = LoadJson<RensarenMenuSystemsCatalogJson>("RENSAREN/Data/menu_systems_catalog");
            if (menuCat != null)
            {
                if (menuCat.collectionBooks != null)
                {
                    foreach (var c in menuCat.collectionBooks)
                        if (c != null && c.degree <= ActiveMaxDegree)
                            _collectionBooks.Add(c);
                }
                // Fortresses are added without filtering.
                if (menuCat.fortresses != null)
                    _fortresses.AddRange(menuCat.fortresses);
                if (menuCat.craftRecipes != null)
                {
                    foreach (var r in menuCat.craftRecipes)
                    {
                        if (r == null || r.degree > ActiveMaxDegree || r.reqLevel > ActiveLevelCap)
                            continue;
                        // A result item id of zero passes; any other id must be an active item.
                        if (r.resultItemId > 0 && !_itemsById.ContainsKey(r.resultItemId))
                            continue;
                        _craftRecipes.Add(r);
                    }
                }
                if (menuCat.itemMallEntries != null)
                {
                    foreach (var m in menuCat.itemMallEntries)
                    {
                        // Mall entries for items above the caps are dropped.
                        if (m != null && _itemsById.ContainsKey(m.itemId))
                            _itemMallEntries.Add(m);
                    }
                }
                if (menuCat.tabletFormulas != null)
                {
                    foreach (var f in menuCat.tabletFormulas)
                    {
                        // Tablets need a code and must be within the degree cap; the item checks
                        // below apply only to ids above zero.
                        if (f == null || string.IsNullOrEmpty(f.tabletCode) || f.degree > ActiveMaxDegree)
                            continue;
                        if (f.tabletItemId > 0 && !_itemsById.ContainsKey(f.tabletItemId))
                            continue;
                        if (f.resultItemId > 0 && !_itemsById.ContainsKey(f.resultItemId))
                            continue;
                        _tabletFormulas.Add(f);
                        _tabletByCode[f.tabletCode] = f;
                    }
                }
            }

            var revCat = LoadJson<RensarenReverseReturnPointsJson>("RENSAREN/Data/reverse_return_points");
            if (revCat?.points != null)
            {
                foreach (var p in revCat.points)
                {
                    if (p == null)
                        continue;
                    if (!IsCityAllowed(p.cityId))
                        continue;
                    _reverseReturnPoints.Add(p);
                }
            }

            var ferryCat = LoadJson<RensarenWorldFerriesJson>("RENSAREN/Data/world_ferries");
            if (ferryCat?.docks != null)
            {
                foreach (var d in ferryCat.docks)
                {
                    if (d == null)
                        continue;
                    // Docks are filtered by their primary city only.
                    if (!IsCityAllowed(d.primaryCityId))
                        continue;
                    _ferryDocks.Add(d);
                    _ferryDockByTpId[d.tpId] = d;
                    if (d.npcObjId > 0)
                        _ferryDockByNpcObjId[d.npcObjId] = d;
                }
            }

            if (ferryCat?.links != null)
            {
                foreach (var l in ferryCat.links)
                {
                    if (l == null)
                        continue;
                    if (l.minLevel > ActiveLevelCap)
                        continue;
                    // A link is kept only when both of its docks survived the city filter.
                    if (!_ferryDockByTpId.ContainsKey(l.srcTpId) || !_ferryDockByTpId.ContainsKey(l.dstTpId))
                        continue;
                    _ferryLinks.Add(l);
                }
            }

            // Same delegate as in LoadAll, so remove-then-add still leaves one subscription.
            RensarenLocalization.OnLanguageChanged -= ApplyLanguage;
            RensarenLocalization.OnLanguageChanged += ApplyLanguage;
            // Applies a non-VI current language to the freshly loaded text; this may run inside an
            // ApplyLanguage call that triggered the load.
            if (RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangVI)
                ApplyLanguage(RensarenLocalization.CurrentLanguageId);
        }

        /// <summary>
        /// Needs no lazy load; LoadAll has already filled the city maps.
        /// </summary>
        public RensarenCityDef GetCity(int cityId) => _citiesById.TryGetValue(cityId, out var c) ? c : null;

        public RensarenCityDef GetCityByGate(int gateId) => _citiesByGateId.TryGetValue(gateId, out var c) ? c : null;

        public RensarenCityDef GetStarterCity(RensarenRace race)
        {
            // Europe maps to city 20 and every other race to city 1; when that city was filtered
            // out, the first loaded city is used, or null when none were loaded.
            int cityId = race == RensarenRace.Europe ? 20 : 1;
            return GetCity(cityId) ?? (Cities.Count > 0 ? Cities[0] : null);
        }

        public RensarenMobDef GetMob(int mobId)
        {
            EnsureWorldEntitiesLoaded();
            return _mobsById.TryGetValue(mobId, out var m) ? m : null;
        }

        public RensarenMobDef GetMobByCode(string code)
        {
            EnsureWorldEntitiesLoaded();
            return !string.IsNullOrEmpty(code) && _mobsByCode.TryGetValue(code, out var m) ? m : null;
        }

        /// <summary>
        /// Returns the zone name for a region pair, or "" when unknown.
        /// </summary>
        public string GetZoneName(int rx, int ry)
        {
            EnsureWorldEntitiesLoaded();
            int key = (ry & 0xFF) << 8 | (rx & 0xFF);
            return _zoneNameByReg.TryGetValue(key, out var n) ? n : "";
        }

        /// <summary>Ước lượng tên khu vực tại vị trí Unity — an toàn, luôn trả về giá trị string.</summary>
        public string GetZoneNameAtWorldPos(RensarenCityDef city, Vector3 worldPos)
        {
            if (city == null) return "";
            // Positions inside the city's safe zone report the city name itself.
            if (IsInsideSafeZone(city, worldPos))
                return city.name;

            // One region spans 1920 world units. Floor division maps negative offsets to the
            // region below: x = -100 gives FloorToInt(-0.052) = -1, so rx = originRx - 1.
            const float regionPitch = 1920f;
            int rx = city.originRx + Mathf.FloorToInt(worldPos.x / regionPitch);
            int ry = city.originRy + Mathf.FloorToInt(worldPos.z / regionPitch);
            string exact = GetZoneName(rx, ry);
            if (!string.IsNullOrEmpty(exact)) return exact;

            // Searches squares of radius 1 and then 2 around the region, taking the first name
            // found in dx, then dz order; the second square repeats the inner cells.
            for (int radius = 1; radius <= 2; radius++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dz = -radius; dz <= radius; dz++)
                    {
                        string n = GetZoneName(rx + dx, ry + dz);
                        if (!string.IsNullOrEmpty(n))
                            return n;
                    }
                }
            }

            // When no zone is named nearby, the result is a fixed prefix followed by the city
            // name.
            return "Ngoại thành " + city.name;
        }

        public RensarenSkillDef GetSkill(int skillId)
        {
            EnsureSkillsLoaded();
            return _skillsById.TryGetValue(skillId, out var s) ? s : null;
        }

        public RensarenSkillDef GetSkillByCode(string code)
        {
            EnsureSkillsLoaded();
            return !string.IsNullOrEmpty(code) && _skillsByCode.TryGetValue(code, out var s) ? s : null;
        }

        public RensarenEfpDef GetEfp(string path)
        {
            EnsureEfpLoaded();
            if (string.IsNullOrEmpty(path)) return null;
            // Backslashes become slashes and leading slashes are dropped; for example "\\fx\\a"
            // becomes "fx/a".
            string key = path.Replace('\\', '/').TrimStart('/');
            return _efpsByPath.TryGetValue(key, out var d) ? d : null;
        }

        public RensarenEfpBanClip GetBanClip(string name)
        {
            EnsureEfpLoaded();
            if (string.IsNullOrEmpty(name)) return null;
            // Only the file name is used as the key; for example "dir\\name" becomes "name".
            string key = Path.GetFileName(name.Replace('\\', '/'));
            return _banClipsByName.TryGetValue(key, out var b) ? b : null;
        }

        public List<RensarenSkillDef> GetSkillsByGroup(int groupId)
        {
            EnsureSkillsLoaded();
            // Returns the shared sorted list itself, or null for an unknown group.
            return _skillsByGroup.TryGetValue(groupId, out var g) ? g : null;
        }

        /// <summary>
        /// Active items only; an id filtered by the caps gives null here.
        /// </summary>
        public RensarenGameItemDef GetItem(int itemId) => _itemsById.TryGetValue(itemId, out var it) ? it : null;

        public RensarenGameItemDef GetItemByCode(string code)
        {
            return !string.IsNullOrEmpty(code) && _itemsByCode.TryGetValue(code, out var it) ? it : null;
        }

        public RensarenShopDef GetShop(string group)
        {
            return !string.IsNullOrEmpty(group) && _shopsByGroup.TryGetValue(group, out var sh) ? sh : null;
        }

        public RensarenQuestDef GetQuest(int questId)
        {
            EnsureWorldEntitiesLoaded();
            return _questsById.TryGetValue(questId, out var q) ? q : null;
        }

        /// <summary>
        /// Records a turned-in quest as completed, which opens the quests that need it, and
        /// applies the bag slots that completed quests give.
        /// </summary>
        public void ApplyQuestCompletionChain(RensarenSavedCharacter ch, int questId)
        {
            if (ch == null) return;
            // Drops every entry for the quest so exactly one Completed entry remains.
            ch.quests.RemoveAll(p => p.questId == questId);
            ch.quests.Add(new RensarenQuestProgressEntry { questId = questId, state = (int)RensarenQuestState.Completed });
            // Recomputes extra bag slots from the quest list and trims the bag to the resulting
            // cap.
            SyncExpandedInventorySlots(ch);
        }

        /// <summary>First quest in catalog order that the character can take now; 0 when none.</summary>
        public int GetRecommendedAvailableQuestId(RensarenSavedCharacter ch)
        {
            if (ch == null) return 0;
            // Uses catalog order. Any quest that already has an entry in any state is skipped.
            foreach (var q in Quests)
            {
                if (IsQuestEligibleForRace(q, ch) && q.minLevel <= ch.level && IsQuestPrereqMet(q, ch)
                    && !ch.quests.Exists(p => p.questId == q.id))
                    return q.id;
            }
            return 0;
        }

        /// <summary>System message text by id, from the localization table ("" when it has none).</summary>
        public string GetTooltipSys(int id) => RensarenLocalization.T("sys_" + id, "");

        /// <summary>
        /// Levels are clamped to 1..140 before the lookup.
        /// </summary>
        public RensarenLevelEntry GetLevelEntry(int level) =>
            _levelEntryByLevel.TryGetValue(Mathf.Clamp(level, 1, 140), out var e) ? e : null;

        public int GetMasterySpCost(int targetMasteryLevel)
        {
            int ml = Mathf.Clamp(targetMasteryLevel, 1, 140);
            if (_levelEntryByLevel.TryGetValue(ml, out var le) && le != null)
                return Mathf.Max(0, (int)le.expMastery);
            // Without a table row the cost is twice the level, at least 1; level 30 gives 60.
            return Mathf.Max(1, ml * 2);
        }

        /// <summary>
        /// The lookup clamps to 1..110 and floors the result at 100. Without a row the fallback
        /// uses the unclamped level: level 10 gives 10 * 10 * 120 = 12000, and level 0 gives the
        /// floor of 118.
        /// </summary>
        public long GetExpForLevel(int level) => _expByLevel.TryGetValue(Mathf.Clamp(level, 1, 110), out var exp) ? Math.Max(100L, exp) : Math.Max(118L, (long)level * level * 120L);

        /// <summary>
        /// Scans every NPC spawn and returns a new list for the city.
        /// </summary>
        public List<RensarenNpcSpawnDef> GetCityNpcs(int cityId)
        {
            var list = new List<RensarenNpcSpawnDef>();
            foreach (var n in NpcSpawns)
                if (n.cityId == cityId) list.Add(n);
            return list;
        }

        public List<RensarenMobSpawnDef> GetCityMobSpawns(int cityId)
        {
            var list = new List<RensarenMobSpawnDef>();
            foreach (var sp in MobSpawns)
                if (sp.cityId == cityId) list.Add(sp);
            return list;
        }

        /// <summary>
        /// Scans every teleport link and returns a new list of links leaving the gate.
        /// </summary>
        public List<RensarenTeleportLinkDef> GetTeleportDestinations(int srcGateId)
        {
            var list = new List<RensarenTeleportLinkDef>();
            foreach (var l in TeleportLinks)
                if (l.srcGateId == srcGateId) list.Add(l);
            return list;
        }

        public static Vector3 GetCityStarterSpawn(RensarenCityDef city)
        {
            // Needs at least three numbers; otherwise the spawn is the world origin.
            if (city?.spawnPos != null && city.spawnPos.Length >= 3)
                return new Vector3(city.spawnPos[0], city.spawnPos[1], city.spawnPos[2]);
            return Vector3.zero;
        }

        public static Vector3 GetGateInteractPosition(RensarenCityDef city)
        {
            // Prefers the interact point, then the gate position, then the starter spawn.
            if (city?.gateInteractPos != null && city.gateInteractPos.Length >= 3)
                return new Vector3(city.gateInteractPos[0], city.gateInteractPos[1], city.gateInteractPos[2]);
            if (city?.gatePos != null && city.gatePos.Length >= 3)
                return new Vector3(city.gatePos[0], city.gatePos[1], city.gatePos[2]);
            return GetCityStarterSpawn(city);
        }

        public static bool IsInsideSafeZone(RensarenCityDef city, Vector3 pos)
        {
            if (city == null)
                return false;
            // Safe bounds are read as minX, maxX, minZ, maxZ and ignore height.
            if (city.safeBounds != null && city.safeBounds.Length >= 4)
                return pos.x >= city.safeBounds[0] && pos.x <= city.safeBounds[1] && pos.z >= city.safeBounds[2] && pos.z <= city.safeBounds[3];
            var spawn = GetCityStarterSpawn(city);
            // Without bounds the safe zone is a 650-unit circle on the XZ plane around the spawn,
            // which is the origin when the city has no spawn.
            return Vector2.Distance(new Vector2(pos.x, pos.z), new Vector2(spawn.x, spawn.z)) <= 650f;
        }

        public RensarenItemRareEfpPart[] GetItemRareEfps(string code) =>
            !string.IsNullOrEmpty(code) && _rareEfpsByCode.TryGetValue(code, out var parts) ? parts : null;

        public RensarenItemEnchantEfpEntry GetItemEnchantEfp(string code)
        {
            if (string.IsNullOrEmpty(code)) return null;
            if (_enchantEfpsByCode.TryGetValue(code, out var e)) return e;
            // An exact code miss retries with "_RARE" appended, unless the code already ends with
            // it.
            if (!code.EndsWith("_RARE", StringComparison.OrdinalIgnoreCase) && _enchantEfpsByCode.TryGetValue(code + "_RARE", out var er))
                return er;
            return null;
        }

        /// <summary>
        /// The switch is case-sensitive; unknown slots give "", which disables magic options in
        /// RollItemInstance.
        /// </summary>
        public static string GetMagicOptionSlotGroup(string slot)
        {
            switch (slot)
            {
                case "weapon": return "weapon";
                case "shield": return "shield";
                case "ring":
                case "earring":
                case "necklace": return "accessory";
                case "head":
                case "legs":
                case "feet":
                case "shoulder":
                case "chest":
                case "hands": return "armor";
                default: return "";
            }
        }

        /// <summary>
        /// Builds one inventory entry for an item def, rolling white stats, an optional plus level
        /// and magic options from the def's seal tier and degree.
        /// </summary>
        public RensarenInvItemEntry RollItemInstance(RensarenGameItemDef def, bool fromMobDrop, int forcedOptLevel = -1, int minWhitePct = 0)
        {
            var entry = new RensarenInvItemEntry
            {
                itemId = def?.id ?? 0,
                count = 1,
                optLevel = 0,
                whitePct = 50,
            };
            // Null defs and consumables get a plain entry with count 1, whitePct 50 and nothing
            // rolled.
            if (def == null || def.slot == "consumable") return entry;

            // A positive minWhitePct overrides the tier floor (tier 3 gives 65, tier 2 gives 52,
            // tier 1 gives 42, unsealed gives 12).
            int whiteMin = Mathf.Clamp(minWhitePct > 0 ? minWhitePct : (def.sealTier >= 3 ? 65 : (def.sealTier == 2 ? 52 : (def.sealTier == 1 ? 42 : 12))), 0, 100);
            // Sealed items can reach 100; unsealed items cap at 96.
            int whiteMax = def.sealTier > 0 ? 100 : 96;
            entry.whiteStats = new int[7];
            int sum = 0;
            for (int i = 0; i < 7; i++)
            {
                // The int Range excludes its upper bound, hence the + 1.
                int pct = UnityEngine.Random.Range(whiteMin, whiteMax + 1);
                entry.whiteStats[i] = pct;
                sum += pct;
            }
            // whitePct is the rounded mean of the seven rolls; a total of 500 gives 71.43, which
            // rounds to 71.
            entry.whitePct = Mathf.Clamp(Mathf.RoundToInt(sum / 7f), 0, 100);

            // A forced level wins over the drop roll. Entries that are neither forced nor dropped
            // keep plus level 0.
            if (forcedOptLevel >= 0)
                entry.optLevel = forcedOptLevel;
            else if (fromMobDrop)
            {
                // One roll picks the plus level from cumulative bands; for unsealed items that is
                // 72% for 0, 17% for 1, 8% for 2 and 3% for 3.
                float r = UnityEngine.Random.value;
                if (def.sealTier >= 3)
                    entry.optLevel = r < 0.45f ? 0 : (r < 0.78f ? 2 : (r < 0.94f ? 3 : 5));
                else if (def.sealTier == 2)
                    entry.optLevel = r < 0.50f ? 0 : (r < 0.80f ? 1 : (r < 0.95f ? 3 : 4));
                else if (def.sealTier == 1)
                    entry.optLevel = r < 0.55f ? 0 : (r < 0.82f ? 1 : (r < 0.95f ? 2 : 3));
                else
                    entry.optLevel = r < 0.72f ? 0 : (r < 0.89f ? 1 : (r < 0.97f ? 2 : 3));
            }

            // Random magic options from magic_options_catalog
            string slotGroup = GetMagicOptionSlotGroup(def.slot);
            if (!string.IsNullOrEmpty(slotGroup) && MagicOptions.Count > 0)
            {
                // Degree comes from the item, or from its required level when the degree is 0 or
                // less.
                int targetDegree = def.degree > 0 ? def.degree : GetDegreeForMobLevel(def.reqLevel);
                targetDegree = Mathf.Clamp(targetDegree, 1, ActiveMaxDegree);
                var eligible = new List<RensarenMagicOptionDef>(16);
                for (int i = 0; i < MagicOptions.Count; i++)
                {
                    var mo = MagicOptions[i];
                    // The first pass keeps options of exactly the target degree that list the slot
                    // group.
                    if (mo == null || mo.degree != targetDegree || mo.allowedSlots == null)
                        continue;
                    for (int s = 0; s < mo.allowedSlots.Length; s++)
                    {
                        if (!string.Equals(mo.allowedSlots[s], slotGroup, StringComparison.OrdinalIgnoreCase))
                            continue;
                        eligible.Add(mo);
                        break;
                    }
                }
                // When none match exactly, the search widens to options within two degrees of the
                // target.
                if (eligible.Count == 0)
                {
                    for (int i = 0; i < MagicOptions.Count; i++)
                    {
                        var mo = MagicOptions[i];
                        if (mo == null || mo.allowedSlots == null || Mathf.Abs(mo.degree - targetDegree) > 2)
                            continue;
                        for (int s = 0; s < mo.allowedSlots.Length; s++)
                        {
                            if (!string.Equals(mo.allowedSlots[s], slotGroup, StringComparison.OrdinalIgnoreCase))
                                continue;
                            eligible.Add(mo);
                            break;
                        }
                    }
                }
                // Option counts by tier are 4-6, 3-5 and 2-4; unsealed items get 1-3 options with
                // 52% chance and none otherwise.
                int optCount = def.sealTier >= 3
                    ? UnityEngine.Random.Range(4, 7)
                    : (def.sealTier == 2 ? UnityEngine.Random.Range(3, 6)
                    : (def.sealTier == 1 ? UnityEngine.Random.Range(2, 5)
                    : (UnityEngine.Random.value < 0.52f ? UnityEngine.Random.Range(1, 4) : 0)));
                var usedStats = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Picks with replacement; a pick whose stat is already used still spends a roll,
                // so fewer options than optCount can result.
                for (int rolled = 0; rolled < optCount && eligible.Count > 0; rolled++)
                {
                    var mo = eligible[UnityEngine.Random.Range(0, eligible.Count)];
                    if (!usedStats.Add(mo.statKey))
                        continue;
                    int minV = Mathf.Max(1, mo.minVal);
                    int maxV = Mathf.Max(minV, mo.maxVal);
                    // Sealed items roll from the upper half of the range; min 10 and max 20 give
                    // Range(15, 21), that is 15 to 20.
                    int rolledValue = def.sealTier > 0
                        ? UnityEngine.Random.Range(Mathf.Max(minV, (minV + maxV) / 2), maxV + 1)
                        : UnityEngine.Random.Range(minV, maxV + 1);
                    entry.magicOpts.Add(new RensarenItemMagicOpt
                    {
                        statKey = mo.statKey,
                        nameVi  = mo.nameVi,
                        fmtVi   = mo.fmtVi,
                        value   = rolledValue
                    });
                }
            }

            return entry;
        }

        /// <summary>
        /// Picks a random piece of equipment for a monster drop and rolls it as a drop instance;
        /// returns null when nothing fits.
        /// </summary>
        public RensarenInvItemEntry RollMonsterDropEquipment(RensarenMobDef mob, int cityId, int playerRace = 0, int mobGrade = 0)
        {
            if (mob == null || Items.Count == 0)
                return null;

            // 1. Xác định chủng tộc rớt item (Original Client Behavior)
            int targetRace;
            // The drop race is set from the city; in city 25 it follows substrings of the mob
            // code, then the player's race.
            if (cityId == 20) 
            {
                targetRace = 1; // Europe
            }
            else if (cityId == 25) 
            {
                string mCode = (mob.code ?? "").ToUpperInvariant();
                if (mCode.Contains("_EU_") || mCode.Contains("KOKORU") || mCode.Contains("PERITON") || mCode.Contains("_AM_"))
                    targetRace = 1;
                else if (mCode.Contains("_CH_") || mCode.Contains("HUN"))
                    targetRace = 0;
                else
                    targetRace = playerRace == 1 ? 1 : 0; 
            }
            else 
            {
                targetRace = 0; // Chinese
            }

            // 2. Xác suất rớt theo cấp ấn (Drop Rates per Tier)
            float sealRateBoost = RensarenServerRates.SealDropRate;
            float starScrollRate, moonScrollRate, sunScrollRate;

            // Base chances per mob grade; any grade outside 1-4 uses the lowest set.
            switch (mobGrade)
            {
                case 4: // Elite / Giant / Unique / Uber
                    starScrollRate = 0.0040f;
                    moonScrollRate = 0.0180f;
                    sunScrollRate  = 0.0800f;
                    break;
                case 3: // Party / Champion
                    starScrollRate = 0.0008f;
                    moonScrollRate = 0.0045f;
                    sunScrollRate  = 0.0250f;
                    break;
                case 2: // Strong
                    starScrollRate = 0.00035f;
                    moonScrollRate = 0.0020f;
                    sunScrollRate  = 0.0120f;
                    break;
                case 1: // Normal
                    starScrollRate = 0.00012f;
                    moonScrollRate = 0.0007f;
                    sunScrollRate  = 0.0050f;
                    break;
                default: // Weak / Thief
                    starScrollRate = 0.00005f;
                    moonScrollRate = 0.0003f;
                    sunScrollRate  = 0.0025f;
                    break;
            }

            // Scaled chances are clamped to at most 1 each, although their sum can still exceed 1.
            starScrollRate = Mathf.Clamp01(starScrollRate * sealRateBoost);
            moonScrollRate = Mathf.Clamp01(moonScrollRate * sealRateBoost);
            sunScrollRate  = Mathf.Clamp01(sunScrollRate * sealRateBoost);

            float roll = UnityEngine.Random.value;
            // Cumulative test in star, moon, sun order gives tiers 3, 2 and 1. Example with grade
            // 1 and boost 1: below 0.00012 gives 3, below 0.00082 gives 2, below 0.00582 gives 1,
            // otherwise 0.
            int sealDrop = 
                roll < starScrollRate ? 3 : 
                roll < (starScrollRate + moonScrollRate) ? 2 : 
                roll < (starScrollRate + moonScrollRate + sunScrollRate) ? 1 : 0;

            int targetDegree = GetDegreeForMobLevel(mob.level);

            System.Collections.Generic.List<RensarenGameItemDef> cands = new System.Collections.Generic.List<RensarenGameItemDef>(64);

            // Refills the shared candidate list. sealFilter -1 accepts any tier; level and degree
            // bounds are inclusive.
            void Collect(int sealFilter, int minDeg, int maxDeg, int minLv, int maxLv)
            {
                cands.Clear();
                for (int i = 0; i < Items.Count; i++)
                {
                    var it = Items[i];
                    if (it == null || !IsItemAllowed(it)) continue;
                    if (string.IsNullOrEmpty(it.icon)) continue;
                    // Slots that are never dropped as equipment are excluded here.
                    if (it.slot == "consumable" || it.slot == "alchemy" || it.slot == "job_suit" || it.slot == "avatar" || it.slot == "pet")
                        continue;
                    
                    // The item race must equal the chosen race exactly.
                    if (it.race != targetRace) continue;

                    // LỌC HÀNG NỀN: Bỏ qua hoàn toàn trang bị bản gốc trắng bạc _DEF (chỉ rớt bản Reroll cao cấp)
                    if (!string.IsNullOrEmpty(it.code) && it.code.EndsWith("_DEF", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (it.degree < minDeg || it.degree > maxDeg) continue;
                    if (it.reqLevel < minLv || it.reqLevel > maxLv) continue;

                    if (sealFilter >= 0 && it.sealTier != sealFilter) continue;

                    cands.Add(it);
                }
            }

            // Level window from 7 below to 3 above the mob, capped; a level 40 mob gives 33 to 43.
            int minLvl = Mathf.Max(1, mob.level - 7);
            int maxLvl = Mathf.Min(ActiveLevelCap, mob.level + 3);

            Collect(sealDrop, targetDegree, targetDegree, minLvl, maxLvl);
            // Fallbacks widen step by step: any level for the rolled tier, then tier 1, then
            // unsealed, then any tier one degree lower or at the target.
            if (cands.Count == 0 && sealDrop > 0) Collect(sealDrop, targetDegree, targetDegree, 1, ActiveLevelCap);
            if (cands.Count == 0 && sealDrop > 0) Collect(1, targetDegree, targetDegree, 1, ActiveLevelCap);
            if (cands.Count == 0) Collect(0, targetDegree, targetDegree, 1, ActiveLevelCap);
            if (cands.Count == 0) Collect(-1, Mathf.Max(1, targetDegree - 1), targetDegree, 1, ActiveLevelCap);

            if (cands.Count == 0)
                return null;

            var pick = cands[UnityEngine.Random.Range(0, cands.Count)];
            // Uniform pick among candidates, rolled with drop plus-level chances.
            return RollItemInstance(pick, fromMobDrop: true);
        }

        /// <summary>Vật phẩm Alchemy MOB_xxx / CLON2: Vd MOB_bee_EF_C -> ITEM_ETC_ARCHEMY_MATERIAL_bee_EF_C1</summary>
        public List<RensarenGameItemDef> GetMonsterAlchemyMaterials(RensarenMobDef mob)
        {
            var list = new List<RensarenGameItemDef>(4);
            if (mob == null)
                return list;
            // Strips a leading "MOB_" (ignoring case) and the "_CLON2" and "_CLON" markers
            // (case-sensitive). For "MOB_X_CLON2" the candidates are "X_CLON2" and then "X".
            var key = mob.code ?? "";
            var withoutMonster = key.StartsWith("MOB_", StringComparison.OrdinalIgnoreCase)
                ? key.Substring(4)
                : key;
            var baseKey = withoutMonster.Replace("_CLON2", "").Replace("_CLON", "");
            var candidates = withoutMonster.Equals(baseKey, StringComparison.OrdinalIgnoreCase)
                ? new[] { withoutMonster }
                : new[] { withoutMonster, baseKey };

            // Tries material tiers 1-3 for each candidate and stops after the first candidate that
            // yields any active item.
            for (int c = 0; c < candidates.Length && list.Count == 0; c++)
            {
                for (int tier = 1; tier <= 3; tier++)
                {
                    var code = string.Format("ITEM_ETC_ARCHEMY_MATERIAL_{0}{1}", candidates[c], tier);
                    var it = GetItemByCode(code);
                    if (it != null && IsItemAllowed(it))
                        list.Add(it);
                }
            }

            if (list.Count == 0)
            {
                int deg = GetDegreeForMobLevel(mob.level);
                // Without a code match, every active item whose subType names the mob's degree is
                // used; degree 6 gives "alchemy_material_06".
                var sub = string.Format("alchemy_material_{0:00}", deg);
                foreach (var it in Items)
                {
                    if (it == null || !IsItemAllowed(it))
                        continue;
                    if (string.Equals(it.subType, sub, StringComparison.OrdinalIgnoreCase))
                        list.Add(it);
                }
            }

            return list;
        }

        /// <summary>
        /// Fills a character's gear, consumables, skills and quick slots at the active caps.
        /// </summary>
        private void ApplyLevel80TestGearAndSkills(RensarenSavedCharacter ch, RensarenRace race)
        {
            string raceCode = race == RensarenRace.Europe ? "EU" : "CH";
            string gender = ch.gender == 1 ? "W" : "M";
            string armorFam;
            switch (ch.armorIndex)
            {
                case 1: armorFam = "HEAVY"; break;
                case 2: armorFam = "LIGHT"; break;
                default: armorFam = "CLOTHES"; break;
            }

            // Degree formatted as two digits for code building, "08" with the current cap.
            string deg = string.Format("{0:00}", ActiveMaxDegree);
            var curWep = GetItem(ch.weaponId);
            // Without a current weapon, a race-default sword code is used as the base.
            string wepCode = curWep?.code ?? (race == RensarenRace.Europe ? "ITEM_EU_SWORD_01_A" : "ITEM_CH_SWORD_01_A");
            var upWep = GetItemByCode(UpgradeCodeToActiveMaxDegree(wepCode));
            // Replaces the weapon only when there is none or its required level is 5 or below.
            if (upWep != null && (curWep == null || curWep.reqLevel <= 5))
                ch.weaponId = upWep.id;

            // Weapon codes containing these substrings leave the shield slot alone.
            bool noShield = wepCode.Contains("SPEAR") || wepCode.Contains("TBLADE") || wepCode.Contains("_BOW_") || wepCode.Contains("TSWORD") ||
                            wepCode.Contains("_AXE_") || wepCode.Contains("CROSSBOW") || wepCode.Contains("DAGGER") || wepCode.Contains("_TSTAFF_") ||
                            wepCode.Contains("HARP");
            if (!noShield)
            {
                var shield = GetItemByCode("ITEM_" + raceCode + "_SHIELD_" + deg + "_B") ?? GetItemByCode("ITEM_" + raceCode + "_SHIELD_" + deg + "_C");
                // Fills an empty shield slot, or replaces a shield whose required level is 5 or
                // below; when the current shield id is unknown, the null comparison is false and
                // it stays.
                if (shield != null && ch.shieldId <= 0)
                    ch.shieldId = shield.id;
                else if (shield != null && GetItem(ch.shieldId)?.reqLevel <= 5)
                    ch.shieldId = shield.id;
            }

            // Example prefix for a Europe character with gender 1 and armorIndex 2:
            // "ITEM_EU_W_LIGHT_08".
            string armorPrefix = "ITEM_" + raceCode + "_" + gender + "_" + armorFam + "_" + deg;
            // Only empty slots are filled; when a code is not an active item, the slot keeps its
            // current value.
            if (ch.headItemId <= 0) ch.headItemId = GetItemByCode(armorPrefix + "_HA_C")?.id ?? ch.headItemId;
            if (ch.shoulderItemId <= 0) ch.shoulderItemId = GetItemByCode(armorPrefix + "_SA_C")?.id ?? ch.shoulderItemId;
            if (ch.chestItemId <= 0) ch.chestItemId = GetItemByCode(armorPrefix + "_BA_C")?.id ?? ch.chestItemId;
            if (ch.legsItemId <= 0) ch.legsItemId = GetItemByCode(armorPrefix + "_LA_C")?.id ?? ch.legsItemId;
            if (ch.handsItemId <= 0) ch.handsItemId = GetItemByCode(armorPrefix + "_AA_C")?.id ?? ch.handsItemId;
            if (ch.feetItemId <= 0) ch.feetItemId = GetItemByCode(armorPrefix + "_FA_C")?.id ?? ch.feetItemId;
            if (ch.ring1ItemId <= 0)
                ch.ring1ItemId = (GetItemByCode("ITEM_" + raceCode + "_RING_" + deg + "_C") ?? GetItemByCode("ITEM_" + raceCode + "_RING_" + deg + "_B"))?.id ?? ch.ring1ItemId;
            if (ch.ring2ItemId <= 0)
                ch.ring2ItemId = (GetItemByCode("ITEM_" + raceCode + "_RING_" + deg + "_B") ?? GetItemByCode("ITEM_" + raceCode + "_RING_" + deg + "_A"))?.id ?? ch.ring2ItemId;
            if (ch.earringItemId <= 0)
                ch.earringItemId = (GetItemByCode("ITEM_" + raceCode + "_EARRING_" + deg + "_C") ?? GetItemByCode("ITEM_" + raceCode + "_EARRING_" + deg + "_A"))?.id ?? ch.earringItemId;
            if (ch.necklaceItemId <= 0)
                ch.necklaceItemId = (GetItemByCode("ITEM_" + raceCode + "_NECKLACE_" + deg + "_C") ?? GetItemByCode("ITEM_" + raceCode + "_NECKLACE_" + deg + "_A"))?.id ?? ch.necklaceItemId;

            var hpPotion = GetItemByCode("ITEM_ETC_HP_POTION_05");
            var mpPotion = GetItemByCode("ITEM_ETC_MP_POTION_05");
            var cureAll = GetItemByCode("ITEM_ETC_CURE_ALL_05");
            var speedPotion = GetItemByCode("ITEM_ETC_ARCHEMY_POTION_SPEED_05");
            var returnScroll = GetItemByCode("ITEM_ETC_SCROLL_RETURN_01");
            // Raises each stack to at least the given count, or adds it when the bag has room.
            UpsertInventoryCount(ch, hpPotion, 50);
            UpsertInventoryCount(ch, mpPotion, 50);
            UpsertInventoryCount(ch, cureAll, 20);
            UpsertInventoryCount(ch, speedPotion, 10);
            UpsertInventoryCount(ch, returnScroll, 20);

            // Sets the layout version and binds items to slots 8-11; HP and MP overwrite existing
            // bindings, the others only fill empty slots.
            ch.quickSlotsLayoutVersion = 1204;
            if (hpPotion != null)
                UpsertQuickSlot(ch, 8, "item", hpPotion.id, overwrite: true);
            if (mpPotion != null)
                UpsertQuickSlot(ch, 9, "item", mpPotion.id, overwrite: true);
            if (cureAll != null)
                UpsertQuickSlot(ch, 10, "item", cureAll.id, overwrite: false);
            if (returnScroll != null)
                UpsertQuickSlot(ch, 11, "item", returnScroll.id, overwrite: false);

            // Skills must be learned before BindDefaultLv80QuickSlots, which reads
            // learnedSkillIds.
            EnsureAllMaxLv80SkillsForTest(ch, race);
            EnsureAllRaceWeaponsForTest(ch, race);
            EnsureSosTestGearForTest(ch, race);
            BindDefaultLv80QuickSlots(ch, race);
        }

        private void EnsureAllRaceWeaponsForTest(RensarenSavedCharacter ch, RensarenRace race)
        {
            if (ch == null)
                return;
            string d = string.Format("{0:00}", ActiveMaxDegree);
            var wepCodes = race == RensarenRace.Chinese
                ? new[]
                {
                    $"ITEM_CH_SWORD_{d}_B", $"ITEM_CH_BLADE_{d}_B", $"ITEM_CH_SPEAR_{d}_B",
                    $"ITEM_CH_TBLADE_{d}_B", $"ITEM_CH_BOW_{d}_B", $"ITEM_CH_SHIELD_{d}_B"
                }
                : new[]
                {
                    $"ITEM_EU_SWORD_{d}_B", $"ITEM_EU_TSWORD_{d}_B", $"ITEM_EU_AXE_{d}_B",
                    $"ITEM_EU_DAGGER_{d}_B", $"ITEM_EU_CROSSBOW_{d}_B", $"ITEM_EU_TSTAFF_{d}_B",
                    $"ITEM_EU_DARKSTAFF_{d}_B", $"ITEM_EU_HARP_{d}_B", $"ITEM_EU_STAFF_{d}_B", $"ITEM_EU_SHIELD_{d}_B"
                };
            // Weapons are added only while the bag has unlocked space.
            int maxUnlockedBag = RensarenWorldManager.GetEffectiveMaxInventorySlots(ch);
            foreach (var wc in wepCodes)
            {
                if (ch.inventory.Count >= maxUnlockedBag)
                    break;
                var it = GetItemByCode(wc);
                // Skips weapons that are already equipped or already in the bag.
                if (it == null || ch.weaponId == it.id || ch.shieldId == it.id)
                    continue;
                if (ch.inventory.Exists(x => x.itemId == it.id))
                    continue;
                // Each weapon gets plus 0 and white rolls from at least 45%.
                ch.inventory.Add(RollItemInstance(it, fromMobDrop: false, forcedOptLevel: 0, minWhitePct: 45));
            }
        }

        private void EnsureAllMaxLv80SkillsForTest(RensarenSavedCharacter ch, RensarenRace race)
        {
            if (ch == null)
                return;
            int cap = ActiveLevelCap;
            foreach (var m in Masteries)
            {
                // Masteries are matched to the race by casting the race enum to int.
                if (m.race != (int)race)
                    continue;
                SetMasteryLevel(ch, m.id, cap);
            }

            // Guarantees at least 500000 SP without lowering a higher balance.
            ch.sp = Math.Max(ch.sp, 500000);
            var learned = new HashSet<int>(ch.learnedSkillIds);
            var candidates = new List<RensarenSkillDef>();
            foreach (var sk in Skills)
            {
                if (sk.isBasic || sk.reqMasteryLevel > cap)
                    continue;
                // Mastery ids of 500 and above belong to one race and lower ids to the other;
                // Chinese characters skip the high range, Europe characters the low one.
                if (race == RensarenRace.Chinese ? sk.masteryId >= 500 : sk.masteryId < 500)
                    continue;
                candidates.Add(sk);
            }

            // Ordered by required mastery level, then skill level, then id, so prerequisites tend
            // to come first.
            candidates.Sort((a, b) =>
            {
                int c = a.reqMasteryLevel.CompareTo(b.reqMasteryLevel);
                if (c != 0)
                    return c;
                c = a.skillLevel.CompareTo(b.skillLevel);
                return c != 0 ? c : a.id.CompareTo(b.id);
            });

            // Each pass learns every skill whose prerequisites are already met; a prerequisite
            // later in the order is picked up on a following pass, up to 64 passes.
            for (int pass = 0; pass < 64; pass++)
            {
                bool any = false;
                for (int i = 0; i < candidates.Count; i++)
                {
                    var sk = candidates[i];
                    if (learned.Contains(sk.id))
                        continue;
                    if (sk.reqSkillId > 0 && !learned.Contains(sk.reqSkillId))
                        continue;
                    if (sk.reqGroupId > 0 && sk.reqGroupLevel > 0 &&
                        !HasGroupLevelInSet(learned, sk.reqGroupId, sk.reqGroupLevel))
                        continue;
                    if (sk.reqGroupId2 > 0 && sk.reqGroupLevel2 > 0 &&
                        !HasGroupLevelInSet(learned, sk.reqGroupId2, sk.reqGroupLevel2))
                        continue;
                    learned.Add(sk.id);
                    ch.learnedSkillIds.Add(sk.id);
                    any = true;
                }

                // Stops once a pass learns nothing new.
                if (!any)
                    break;
            }
        }

        private bool HasGroupLevelInSet(HashSet<int> learnedSet, int groupId, int minLv)
        {
            var inGroup = GetSkillsByGroup(groupId);
            // An unknown group counts as satisfied.
            if (inGroup == null)
                return true;
            for (int i = 0; i < inGroup.Count; i++)
            {
                // Met when any learned skill in the group is at or above the level.
                if (inGroup[i].skillLevel >= minLv && learnedSet.Contains(inGroup[i].id))
                    return true;
            }

            return false;
        }

        private void BindDefaultLv80QuickSlots(RensarenSavedCharacter ch, RensarenRace race)
        {
            var wep = GetItem(ch.weaponId);
            // The primary mastery comes from the equipped weapon's code.
            int primaryMastery = ResolvePrimaryMasteryId(race, wep?.code ?? "");
            var pick = new Dictionary<string, RensarenSkillDef>(StringComparer.OrdinalIgnoreCase);
            foreach (int rawId in ch.learnedSkillIds)
            {
                var sk = GetSkill(rawId);
                // Skips basic, passive and zero-cost skills.
                if (sk == null || sk.isBasic || sk.skillType == "passive" || sk.spCost <= 0)
                    continue;
                // Also allows Chinese masteries 273-275, and for Europe the other one of 514 and
                // 518.
                bool generalOk = sk.masteryId == primaryMastery ||
                    (race == RensarenRace.Chinese && (sk.masteryId == 275 || sk.masteryId == 274 || sk.masteryId == 273)) ||
                    (race == RensarenRace.Europe && sk.masteryId == (primaryMastery == 518 ? 514 : 518));
                if (!generalOk)
                    continue;
                // Groups by baseCode, or by name when it is empty, keeping the highest skill level
                // per group.
                string key = string.IsNullOrEmpty(sk.baseCode) ? sk.name : sk.baseCode;
                if (!pick.TryGetValue(key, out var prev) || sk.skillLevel > prev.skillLevel)
                    pick[key] = sk;
            }

            var list = new List<RensarenSkillDef>(pick.Values);
            list.Sort((a, b) =>
            {
                // Primary mastery first, then imbue or speed skills, then the rest; ties go to
                // higher required mastery level, then uiRow.
                int pa = a.masteryId == primaryMastery ? 0 : (a.skillType == "imbue" || a.subKind == "speed" ? 1 : 2);
                int pb = b.masteryId == primaryMastery ? 0 : (b.skillType == "imbue" || b.subKind == "speed" ? 1 : 2);
                if (pa != pb)
                    return pa.CompareTo(pb);
                if (a.reqMasteryLevel != b.reqMasteryLevel)
                    return b.reqMasteryLevel.CompareTo(a.reqMasteryLevel);
                return a.uiRow.CompareTo(b.uiRow);
            });
            int slot = 0;
            // Binds at most eight skills to slots 0-7, overwriting existing bindings.
            for (int i = 0; i < list.Count && slot < 8; i++)
                UpsertQuickSlot(ch, slot++, "skill", list[i].id, overwrite: true);
        }

        private static string UpgradeCodeToActiveMaxDegree(string code)
        {
            // Empty codes give a default sword code at the active degree.
            string target = $"_{ActiveMaxDegree:00}_B";
            if (string.IsNullOrEmpty(code))
                return "ITEM_CH_SWORD" + target;
            // Marks are tried in degree order, not by position. "ITEM_CH_SPEAR_03_C" becomes
            // "ITEM_CH_SPEAR_08_B", and everything after the mark is replaced.
            for (int d = 1; d <= 15; d++)
            {
                string mark = $"_{d:00}_";
                int i = code.IndexOf(mark, StringComparison.OrdinalIgnoreCase);
                if (i >= 0)
                    return code.Substring(0, i) + target;
            }

            // Codes with no "_NN_" mark stay unchanged.
            return code;
        }

        private static int ResolvePrimaryMasteryId(RensarenRace race, string wepCode)
        {
            var w = (wepCode ?? "").ToUpperInvariant();
            // Chinese codes map by substring; all other codes fall to 257.
            if (race == RensarenRace.Chinese)
            {
                if (w.Contains("SPEAR") || w.Contains("TBLADE"))
                    return 258;
                if (w.Contains("BOW"))
                    return 259;
                return 257;
            }

            // TSTAFF and DARKSTAFF are tested before STAFF, since "STAFF" is a substring of both.
            if (w.Contains("TSTAFF"))
                return 514;
            if (w.Contains("DARKSTAFF"))
                return 516;
            if (w.Contains("STAFF"))
                return 518;
            if (w.Contains("DAGGER") || w.Contains("CROSSBOW"))
                return 515;
            if (w.Contains("HARP"))
                return 517;
            return 513;
        }

        private static void SetMasteryLevel(RensarenSavedCharacter ch, int masteryId, int targetLv)
        {
            // Creates the mastery at the target level or raises it; it never lowers a level.
            var m = ch.masteries.Find(x => x.masteryId == masteryId);
            if (m == null)
            {
                m = new RensarenLearnedMastery { masteryId = masteryId, level = targetLv };
                ch.masteries.Add(m);
            }
            else if (m.level < targetLv)
                m.level = targetLv;
        }

        private static void UpsertInventoryCount(RensarenSavedCharacter ch, RensarenGameItemDef item, int minCount)
        {
            if (item == null) return;
            // An existing row is raised to at least minCount.
            var row = ch.inventory.Find(x => x.itemId == item.id);
            if (row != null)
            {
                row.count = Math.Max(row.count, minCount);
                return;
            }

            // A new row is added only when the bag is below its cap; otherwise nothing is granted.
            if (ch.inventory.Count < RensarenWorldManager.GetEffectiveMaxInventorySlots(ch))
                ch.inventory.Add(new RensarenInvItemEntry { itemId = item.id, count = minCount });
        }

        private static void UpsertQuickSlot(RensarenSavedCharacter ch, int slot, string kind, int refId, bool overwrite)
        {
            // An existing slot is replaced only when overwrite is set.
            var q = ch.quickSlots.Find(x => x.slot == slot);
            if (q != null)
            {
                if (!overwrite) return;
                q.kind = kind;
                q.refId = refId;
                return;
            }

            ch.quickSlots.Add(new RensarenQuickSlotEntry { slot = slot, kind = kind, refId = refId });
        }

        /// <summary>Khởi tạo dữ liệu thế giới và trang bị mặc định ban đầu cho nhân vật</summary>
        public void EnsureCharacterWorldInitialized(RensarenSavedCharacter ch)
        {
            if (ch == null) return;
            var race = (RensarenRace)ch.race;
            var city = GetStarterCity(race);
            // A character with no city gets the starter city and its saved position flag cleared.
            if (ch.cityId == 0 && city != null)
            {
                ch.cityId = city.id;
                ch.hasWorldPos = false;
            }

            // STR/INT tối thiểu 20
            if (ch.strPoints < 20) ch.strPoints = 20;
            if (ch.intPoints < 20) ch.intPoints = 20;
            if (ch.maxExp <= 0) ch.maxExp = GetExpForLevel(ch.level);
            // A max HP below 180 resets both max and current HP to 200; MP works the same way.
            if (ch.maxHp < 180) { ch.maxHp = 200f; ch.hp = 200f; }
            if (ch.maxMp < 180) { ch.maxMp = 200f; ch.mp = 200f; }

            // Missing lists are created before anything below reads them.
            ch.masteries ??= new List<RensarenLearnedMastery>();
            ch.learnedSkillIds ??= new List<int>();
            ch.inventory ??= new List<RensarenInvItemEntry>();
            ch.equippedMeta ??= new List<RensarenItemInstanceMeta>();
            ch.storageItems ??= new List<RensarenInvItemEntry>();
            ch.quickSlots ??= new List<RensarenQuickSlotEntry>();
            ch.quests ??= new List<RensarenQuestProgressEntry>();
            ch.friends ??= new List<string>();
            ch.blockedPlayers ??= new List<string>();
            ch.collectedTalismans ??= new List<int>();
            ch.claimedCollectionThemes ??= new List<string>();
            // Runs after the quest list exists, since the sync returns early when it is null.
            SyncExpandedInventorySlots(ch);

            // Auto-potion thresholds of zero or less become 60% HP and 35% MP.
            if (ch.autoPotHpPct <= 0) ch.autoPotHpPct = 60;
            if (ch.autoPotMpPct <= 0) ch.autoPotMpPct = 35;
            if (ch.silkBalance < 0) ch.silkBalance = 0;
            if (ch.gold < 0) ch.gold = 0;
            if (ch.sp < 0) ch.sp = 0;

            // A character with no masteries gets the race's mastery set at level 0.
            if (ch.masteries.Count == 0)
            {
                if (race == RensarenRace.Chinese)
                {
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 257, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 258, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 259, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 273, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 274, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 275, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 276, level = 0 });
                }
                else
                {
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 513, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 514, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 515, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 516, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 517, level = 0 });
                    ch.masteries.Add(new RensarenLearnedMastery { masteryId = 518, level = 0 });
                }
            }

            // Starter potions and scrolls only when the bag is empty; quick slots are bound only
            // when they are empty too.
            if (ch.inventory.Count == 0)
            {
                var potionHp = GetItemByCode("ITEM_ETC_HP_POTION_01");
                var potionMp = GetItemByCode("ITEM_ETC_MP_POTION_01");
                var scroll = GetItemByCode("ITEM_ETC_SCROLL_RETURN_01");
                if (potionHp != null)
                    ch.inventory.Add(new RensarenInvItemEntry { itemId = potionHp.id, count = 20 });
                if (potionMp != null)
                    ch.inventory.Add(new RensarenInvItemEntry { itemId = potionMp.id, count = 20 });
                if (scroll != null)
                    ch.inventory.Add(new RensarenInvItemEntry { itemId = scroll.id, count = 5 });
                if (ch.quickSlots.Count == 0)
                {
                    ch.quickSlotsLayoutVersion = 1204;
                    if (potionHp != null)
                        ch.quickSlots.Add(new RensarenQuickSlotEntry { slot = 8, kind = "item", refId = potionHp.id });
                    if (potionMp != null)
                        ch.quickSlots.Add(new RensarenQuickSlotEntry { slot = 9, kind = "item", refId = potionMp.id });
                    if (scroll != null)
                        ch.quickSlots.Add(new RensarenQuickSlotEntry { slot = 10, kind = "item", refId = scroll.id });
                }
            }

            // Starter armor only at level 1 or below with chest, legs and feet all empty;
            // armorIndex 0 uses style 3.
            if (ch.level <= 1 && ch.chestItemId == 0 && ch.legsItemId == 0 && ch.feetItemId == 0)
            {
                int style = ch.armorIndex > 0 ? ch.armorIndex : 3;
                var chest = FindStarterArmorItem(race, (RensarenGender)ch.gender, "chest", style);
                var legs  = FindStarterArmorItem(race, (RensarenGender)ch.gender, "legs",  style);
                var feet  = FindStarterArmorItem(race, (RensarenGender)ch.gender, "feet",  style);
                if (chest != null) ch.chestItemId = chest.id;
                if (legs  != null) ch.legsItemId  = legs.id;
                if (feet  != null) ch.feetItemId  = feet.id;
            }

            // Caps first, which can remap equipment ids; then the Europe class check, which can
            // move gear to the bag; then the bag size trim.
            EnforceActiveCapOnCharacter(ch, race);
            SanitizeEuArmorWeaponCompatibility(ch);
            EnforceUnlockedInventoryCapacity(ch);
        }

        private void EnforceActiveCapOnCharacter(RensarenSavedCharacter ch, RensarenRace race)
        {
            if (ch == null)
                return;
            // A disallowed city moves the character to the starter city.
            if (!IsCityAllowed(ch.cityId))
            {
                var theCity = GetStarterCity(race);
                if (theCity != null)
                {
                    ch.cityId = theCity.id;
                    ch.hasWorldPos = false;
                }
            }

            // A level above the cap is set to the cap with exp reset to 0.
            if (ch.level > ActiveLevelCap)
            {
                ch.level = ActiveLevelCap;
                ch.exp = 0;
                ch.maxExp = GetExpForLevel(ActiveLevelCap);
            }

            if (ch.attackPetLevel > ActiveLevelCap)
                ch.attackPetLevel = ActiveLevelCap;

            if (ch.masteries != null)
            {
                for (int i = 0; i < ch.masteries.Count; i++)
                {
                    if (ch.masteries[i] != null && ch.masteries[i].level > ActiveLevelCap)
                        ch.masteries[i].level = ActiveLevelCap;
                }
            }

            // Skills must be loaded before the id checks below.
            EnsureSkillsLoaded();
            if (ch.learnedSkillIds != null)
            {
                // Kỹ năng không còn trong catalog active thì loại bỏ
                ch.learnedSkillIds.RemoveAll(sid => !_skillsById.ContainsKey(sid));
                // Quick slots bound to removed skills are dropped too.
                if (ch.quickSlots != null)
                    ch.quickSlots.RemoveAll(q => q != null && q.kind == "skill" && !_skillsById.ContainsKey(q.refId));
            }

            // Keeps empty ids and active items. Other items are mapped by code to the active
            // degree, with sealed items falling back to the unsealed tier; otherwise the result is
            // 0, which empties the slot.
            int ClampEquipSlot(int id)
            {
                if (id <= 0)
                    return id;
                if (_itemsById.ContainsKey(id))
                    return id;
                if (_allItemsById.TryGetValue(id, out var old) && old != null && !string.IsNullOrEmpty(old.code))
                {
                    // Example: "ITEM_EU_SWORD_10_A_RARE" becomes "ITEM_EU_SWORD_08_A_RARE", then
                    // "ITEM_EU_SWORD_08_A" when the rare code is not active.
                    string code1 = DowngradeCodeToActiveMaxDegree(old.code);
                    var nd = GetItemByCode(code1);
                    if (nd != null)
                        return nd.id;

                    // Sealed item might not exist at the active max degree. Fall back to the non-rare tier.
                    if (old.sealTier > 0)
                    {
                        string codeBase = code1.Replace("_C_RARE", "_C").Replace("_B_RARE", "_B").Replace("_A_RARE", "_A");
                        var ndBase = GetItemByCode(codeBase);
                        if (ndBase != null)
                            return ndBase.id;
                    }
                }
                return 0;
            }

            ch.weaponId = ClampEquipSlot(ch.weaponId);
            ch.shieldId = ClampEquipSlot(ch.shieldId);
            ch.headItemId = ClampEquipSlot(ch.headItemId);
            ch.shoulderItemId = ClampEquipSlot(ch.shoulderItemId);
            ch.chestItemId = ClampEquipSlot(ch.chestItemId);
            ch.legsItemId = ClampEquipSlot(ch.legsItemId);
            ch.handsItemId = ClampEquipSlot(ch.handsItemId);
            ch.feetItemId = ClampEquipSlot(ch.feetItemId);
            ch.ring1ItemId = ClampEquipSlot(ch.ring1ItemId);
            ch.ring2ItemId = ClampEquipSlot(ch.ring2ItemId);
            ch.earringItemId = ClampEquipSlot(ch.earringItemId);
            ch.necklaceItemId = ClampEquipSlot(ch.necklaceItemId);
            // Bag and storage rows for inactive items are removed, with no degree remapping.
            if (ch.inventory != null)
                ch.inventory.RemoveAll(e => e == null || !_itemsById.ContainsKey(e.itemId));
            if (ch.storageItems != null)
                ch.storageItems.RemoveAll(e => e == null || !_itemsById.ContainsKey(e.itemId));
            // Item quick slots pointing at inactive items are removed.
            if (ch.quickSlots != null)
                ch.quickSlots.RemoveAll(q => q != null && q.kind == "item" && !_itemsById.ContainsKey(q.refId));
            // Xóa tiến độ nhiệm vụ không còn trong catalog active
            if (ch.quests != null)
                ch.quests.RemoveAll(qp => qp == null || !_questsById.ContainsKey(qp.questId));
        }

        /// <summary>
        /// Rewrites the first degree marker above the cap to the cap, checking degrees 15 down to
        /// 9.
        /// </summary>
        private static string DowngradeCodeToActiveMaxDegree(string code)
        {
            if (string.IsNullOrEmpty(code))
                return code;

            string target = $"_{ActiveMaxDegree:00}_";
            for (int d = 15; d > ActiveMaxDegree; d--)
            {
                string mark = $"_{d:00}_";
                int i = code.IndexOf(mark, StringComparison.OrdinalIgnoreCase);
                // A middle mark keeps the rest; "X_12_B" becomes "X_08_B".
                if (i >= 0)
                    return code.Substring(0, i) + target + code.Substring(i + mark.Length);

                string suffix = $"_{d:00}";
                // A trailing degree is replaced too; "X_12" becomes "X_08". Codes already at or
                // below the cap stay unchanged.
                if (code.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return code.Substring(0, code.Length - suffix.Length) + $"_{ActiveMaxDegree:00}";
            }

            return code;
        }

        public void SyncExpandedInventorySlots(RensarenSavedCharacter ch)
        {
            if (ch == null || ch.quests == null)
                return;

            EnsureWorldEntitiesLoaded();
            int sum = 0;
            for (int i = 0; i < ch.quests.Count; i++)
            {
                var qe = ch.quests[i];
                // Only Awarded entries add bag slots.
                if (qe == null || qe.state != (int)RensarenQuestState.Awarded)
                    continue;
                var def = GetQuest(qe.questId);
                if (def != null && def.invSlotExpansion > 0)
                    sum += def.invSlotExpansion;
            }

            // The total is clamped to 0..22; two quests giving 6 and 20 yield 22.
            ch.extraInvSlots = Mathf.Clamp(sum, 0, 22);
            EnforceUnlockedInventoryCapacity(ch);
        }

        /// <summary>
        /// Xử lý trường hợp túi bị thiếu ô so với số món đang giữ.
        /// Dịch các ô rớt hợp nhất vào Rương đồ (Storage) thay vì xóa trắng.
        /// </summary>
        public void EnforceUnlockedInventoryCapacity(RensarenSavedCharacter ch)
        {
            if (ch == null || ch.inventory == null) return;
            // The bag cap is computed outside this class from the character.
            int maxCap = RensarenWorldManager.GetEffectiveMaxInventorySlots(ch);

            // Gộp các ô trùng loại xếp chồng được
            for (int i = 0; i < ch.inventory.Count; i++)
            {
                var row = ch.inventory[i];
                if (row == null)
                    continue;
                var rowDef = GetItem(row.itemId);
                // Only stackable items (maxStack above 1) are merged; the merged count is not
                // limited by maxStack here.
                if (rowDef == null || rowDef.maxStack <= 1)
                    continue;
                // Walks backward so RemoveAt does not shift rows still to be visited.
                for (int j = ch.inventory.Count - 1; j > i; j--)
                {
                    var dup = ch.inventory[j];
                    if (dup != null && dup.itemId == row.itemId)
                    {
                        // A duplicate with a count of 0 or less still adds 1.
                        row.count += Mathf.Max(1, dup.count);
                        ch.inventory.RemoveAt(j);
                    }
                }
            }

            if (ch.inventory.Count > maxCap)
            {
                if (ch.storageItems == null)
                    ch.storageItems = new List<RensarenInvItemEntry>();

                // Trims from the end down to the cap, so the newest rows leave first.
                for (int i = ch.inventory.Count - 1; i >= maxCap; i--)
                {
                    var overflow = ch.inventory[i];
                    if (overflow != null)
                    {
                        var def = GetItem(overflow.itemId);
                        // Stackable overflow joins an existing storage row when there is one.
                        if (def != null && def.maxStack > 1)
                        {
                            var exist = ch.storageItems.Find(s => s != null && s.itemId == overflow.itemId);
                            if (exist != null)
                            {
                                exist.count += Mathf.Max(1, overflow.count);
                                ch.inventory.RemoveAt(i);
                                continue;
                            }
                        }
                        // With storage at 150 rows the row stays in the bag, so the bag can remain
                        // over its cap.
                        if (ch.storageItems.Count >= 150)
                            continue;
                        ch.storageItems.Add(overflow);
                    }
                    // Null overflow rows are simply removed.
                    ch.inventory.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// For Europe characters only. The first armor piece with typeId3 9-11 sets the class;
        /// pieces of the other side (robe versus non-robe) are unequipped, and a weapon
        /// incompatible with that class is replaced by an active-degree A_RARE weapon. The chest is
        /// read first, so it usually sets the class and is never removed itself. A piece with no
        /// room left in the bag or storage stays on.
        /// </summary>
        private void SanitizeEuArmorWeaponCompatibility(RensarenSavedCharacter ch)
        {
            if (ch == null || ch.race != (int)RensarenRace.Europe)
                return;

            // 1. Determine equipped armor slot type (9=Robe, 10=Leather, 11=Chain)
            int equippedArmorT3 = 0;
            // The chest is checked first, so it usually sets the armor class.
            int[] armorSlots = { ch.chestItemId, ch.legsItemId, ch.headItemId, ch.shoulderItemId, ch.handsItemId, ch.feetItemId };
            for (int i = 0; i < armorSlots.Length; i++)
            {
                var def = GetItem(armorSlots[i]);
                if (def != null && def.typeId3 >= 9 && def.typeId3 <= 11)
                {
                    equippedArmorT3 = def.typeId3;
                    break;
                }
            }

            // Nothing is changed when no piece has typeId3 in 9-11.
            if (equippedArmorT3 == 0)
                return; // No structural armor equipped

            // 2. Identify racial set mismatch in EU armor set!
            int maxInvCap = RensarenWorldManager.GetEffectiveMaxInventorySlots(ch);
            int FixSlot(int id, string slotKey)
            {
                var def = GetItem(id);
                if (def == null || def.typeId3 < 9 || def.typeId3 > 11)
                    return id;
                
                // Nếu lệch lớp giáp (Robe lẫn với Leather/Chain)
                bool mismatch = (equippedArmorT3 == 9 && def.typeId3 != 9) || (equippedArmorT3 != 9 && def.typeId3 == 9);
                if (!mismatch)
                    return id;

                // Cởi món giáp lệch lạc ra balo!
                if (ch.inventory.Count < maxInvCap)
                    ch.inventory.Add(new RensarenInvItemEntry { itemId = id, count = 1, whitePct = 60 });
                else if (ch.storageItems != null && ch.storageItems.Count < 150)
                    ch.storageItems.Add(new RensarenInvItemEntry { itemId = id, count = 1, whitePct = 60 });
                else
                    return id;
                
                // Drops the equipped metadata of the slot once the piece is off.
                ch.equippedMeta?.RemoveAll(m => string.Equals(m.slotKey, slotKey, StringComparison.OrdinalIgnoreCase));
                return 0;
            }

            // The chest is not passed through FixSlot, so it is never unequipped here.
            ch.headItemId = FixSlot(ch.headItemId, "head");
            ch.shoulderItemId = FixSlot(ch.shoulderItemId, "shoulder");
            ch.legsItemId = FixSlot(ch.legsItemId, "legs");
            ch.handsItemId = FixSlot(ch.handsItemId, "hands");
            ch.feetItemId = FixSlot(ch.feetItemId, "feet");

            // 3. Clean weapon mismatch with the equipped armor type
            var wepDef = GetItem(ch.weaponId);
            // The weapon is checked against the armor class chosen above.
            if (wepDef != null && !RensarenWorldManager.IsEuArmorCompatibleWithWeapon(equippedArmorT3, wepDef.typeId4))
            {
                // Move weapon to bag
                var oldMeta = ch.equippedMeta?.Find(m => string.Equals(m.slotKey, "weapon", StringComparison.OrdinalIgnoreCase));
                // The bag copy carries the equipped weapon's plus level, white stats and options
                // when metadata exists.
                var invEntry = new RensarenInvItemEntry
                {
                    itemId = wepDef.id,
                    count = 1,
                    optLevel = oldMeta?.optLevel ?? 0,
                    whitePct = oldMeta?.whitePct ?? 70,
                    whiteStats = RensarenItemVarianceUtil.CloneOrNull(oldMeta?.whiteStats),
                    magicOpts = new List<RensarenItemMagicOpt>(oldMeta?.magicOpts ?? new List<RensarenItemMagicOpt>()),
                };
                // With no room anywhere the method stops and the weapon stays equipped.
                if (ch.inventory.Count < maxInvCap)
                    ch.inventory.Add(invEntry);
                else if (ch.storageItems != null && ch.storageItems.Count < 150)
                    ch.storageItems.Add(invEntry);
                else
                    return;

                // Equip a matching EU weapon of the active max degree (A_RARE)
                string deg = string.Format("{0:00}", ActiveMaxDegree);
                // Robe with a shield gives STAFF, robe without one gives TSTAFF, 10 gives DAGGER,
                // 11 gives SWORD, all A_RARE at the active degree.
                string fixedCode = equippedArmorT3 == 9 ? 
                                   (ch.shieldId > 0 ? "ITEM_EU_STAFF_" + deg + "_A_RARE" : "ITEM_EU_TSTAFF_" + deg + "_A_RARE") :
                                   (equippedArmorT3 == 10 ? "ITEM_EU_DAGGER_" + deg + "_A_RARE" : "ITEM_EU_SWORD_" + deg + "_A_RARE");
                var fixDef = GetItemByCode(fixedCode);
                if (fixDef != null)
                {
                    ch.weaponId = fixDef.id;
                    // Not a one-handed weapon — shield slot should be empty
                    if (ch.shieldId > 0 && !RensarenWorldManager.IsOneHandWeaponType(fixDef.typeId4))
                    {
                        var shieldEntry = new RensarenInvItemEntry
                        {
                            itemId = ch.shieldId,
                            count = 1,
                            whitePct = 65,
                        };
                        if (ch.inventory.Count < maxInvCap)
                            ch.inventory.Add(shieldEntry);
                        else if (ch.storageItems != null && ch.storageItems.Count < 150)
                            ch.storageItems.Add(shieldEntry);
                        else
                            return;
                        ch.shieldId = 0;
                    }
                }
                else
                {
                    // Without the replacement weapon the copy is withdrawn, so the old weapon
                    // stays equipped and is not duplicated.
                    ch.inventory.Remove(invEntry);
                    ch.storageItems?.Remove(invEntry);
                }
            }
        }

        private void EnsureSosTestGearForTest(RensarenSavedCharacter ch, RensarenRace race)
        {
            if (ch == null || ch.inventory == null)
                return;

            string raceCode = race == RensarenRace.Chinese ? "CH" : "EU";
            string gender = ch.gender == (int)RensarenGender.Female ? "W" : "M";
            string armorFam;
            switch (ch.armorIndex)
            {
                case 1: armorFam = "HEAVY"; break;
                case 2: armorFam = "LIGHT"; break;
                default: armorFam = "CLOTHES"; break;
            }

            // For Europe the armor family follows the chest's armorStyle (1-3), or else the
            // weapon's typeId4 groups: 7-9 give HEAVY, 12-13 give LIGHT, anything else gives
            // CLOTHES.
            if (race == RensarenRace.Europe)
            {
                var b = GetItem(ch.chestItemId);
                if (b != null && b.armorStyle >= 1 && b.armorStyle <= 3)
                    armorFam = b.armorStyle == 1 ? "HEAVY" : (b.armorStyle == 2 ? "LIGHT" : "CLOTHES");
                else
                {
                    var wep = GetItem(ch.weaponId);
                    if (wep != null)
                    {
                        if (wep.typeId4 == 7 || wep.typeId4 == 8 || wep.typeId4 == 9)
                            armorFam = "HEAVY";
                        else if (wep.typeId4 == 12 || wep.typeId4 == 13)
                            armorFam = "LIGHT";
                        else
                            armorFam = "CLOTHES";
                    }
                }
            }

            string deg = string.Format("{0:00}", ActiveMaxDegree);
            var codes = new List<string>(64);
            var weaponFamilies = race == RensarenRace.Chinese
                ? new[] { "SWORD", "BLADE", "SPEAR", "TBLADE", "BOW", "SHIELD" }
                : new[] { "TSTAFF", "DARKSTAFF", "STAFF", "SWORD", "TSWORD", "AXE", "DAGGER", "CROSSBOW", "HARP", "SHIELD" };
            // Weapons come first in C, B, A order, then armor and accessories in the same tier
            // order.
            foreach (string tier in new[] { "C_RARE", "B_RARE", "A_RARE" })
            {
                foreach (var fam in weaponFamilies)
                    codes.Add($"ITEM_{raceCode}_{fam}_{deg}_{tier}");
            }
            foreach (string tier in new[] { "C_RARE", "B_RARE", "A_RARE" })
            {
                codes.Add($"ITEM_{raceCode}_{gender}_{armorFam}_{deg}_HA_{tier}");
                codes.Add($"ITEM_{raceCode}_{gender}_{armorFam}_{deg}_SA_{tier}");
                codes.Add($"ITEM_{raceCode}_{gender}_{armorFam}_{deg}_BA_{tier}");
                codes.Add($"ITEM_{raceCode}_{gender}_{armorFam}_{deg}_LA_{tier}");
                codes.Add($"ITEM_{raceCode}_{gender}_{armorFam}_{deg}_AA_{tier}");
                codes.Add($"ITEM_{raceCode}_{gender}_{armorFam}_{deg}_FA_{tier}");
                codes.Add($"ITEM_{raceCode}_RING_{deg}_{tier}");
                codes.Add($"ITEM_{raceCode}_EARRING_{deg}_{tier}");
                codes.Add($"ITEM_{raceCode}_NECKLACE_{deg}_{tier}");
            }

            int maxUnlockedBag = RensarenWorldManager.GetEffectiveMaxInventorySlots(ch);
            bool IsAlreadyEquipped(int id)
            {
                return ch.weaponId == id || ch.shieldId == id || ch.headItemId == id || ch.shoulderItemId == id || ch.chestItemId == id ||
                       ch.legsItemId == id || ch.handsItemId == id || ch.feetItemId == id || ch.ring1ItemId == id || ch.ring2ItemId == id ||
                       ch.earringItemId == id || ch.necklaceItemId == id;
            }

            // Grants a stack once; skips when the bag is full, the item is worn as an avatar, pet
            // or mount, or it is already in the bag.
            void GrantStackIfMissing(string code, int qty)
            {
                if (ch.inventory.Count >= maxUnlockedBag)
                    return;
                var itemDef = GetItemByCode(code);
                if (itemDef == null) return;
                if (ch.avatarHatId == itemDef.id || ch.avatarDressId == itemDef.id || ch.avatarAttachId == itemDef.id || ch.avatarSpiritId == itemDef.id || ch.avatarFlagId == itemDef.id ||
                    ch.activePetItemId == itemDef.id || ch.activeAttackPetItemId == itemDef.id || ch.activeGrabPetItemId == itemDef.id || ch.activeMountItemId == itemDef.id)
                    return;
                if (!ch.inventory.Exists(x => x.itemId == itemDef.id))
                    ch.inventory.Add(new RensarenInvItemEntry { itemId = itemDef.id, count = qty });
            }

            foreach (var code in codes)
            {
                // Stops when the bag reaches its unlocked size.
                if (ch.inventory.Count >= maxUnlockedBag)
                    break;
                var defRow = GetItemByCode(code);
                if (defRow == null || IsAlreadyEquipped(defRow.id) || ch.inventory.Exists(x => x.itemId == defRow.id))
                    continue;
                bool weaponTier = defRow.slot == "weapon" || defRow.slot == "shield";
                // Forced plus levels: tier 3 gives 7 for weapons or shields and 5 otherwise, tier
                // 2 gives 5 or 4, and lower tiers give 4 or 3.
                int forcedOpt = defRow.sealTier >= 3 ? (weaponTier ? 7 : 5) : (defRow.sealTier == 2 ? (weaponTier ? 5 : 4) : (weaponTier ? 4 : 3));
                // White floors are 85, 76 and 68 by tier.
                int whiteMin = defRow.sealTier >= 3 ? 85 : (defRow.sealTier == 2 ? 76 : 68);
                ch.inventory.Add(RollItemInstance(defRow, fromMobDrop: false, forcedOptLevel: forcedOpt, minWhitePct: whiteMin));
            }

            GrantStackIfMissing("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_WEAPON_B", 5);
            GrantStackIfMissing("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_SHIELD_B", 5);
            GrantStackIfMissing("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ARMOR_B", 5);
            GrantStackIfMissing("ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ACCESSARY_B", 5);
            GrantStackIfMissing("ITEM_ETC_ARCHEMY_REINFORCE_PROB_UP_A_" + deg, 10);
            GrantStackIfMissing("ITEM_ETC_ARCHEMY_MAGICSTONE_STR_" + deg, 3);
            GrantStackIfMissing("ITEM_ETC_ARCHEMY_MAGICSTONE_INT_" + deg, 3);
            GrantStackIfMissing("ITEM_ETC_ARCHEMY_MAGICSTONE_LUCK_" + deg, 3);
            GrantStackIfMissing(ch.gender == 1 ? "ITEM_MALL_AVATAR_W_ANGEL_WING_DRESS" : "ITEM_MALL_AVATAR_M_ANGEL_WING_DRESS", 1);
            GrantStackIfMissing(ch.gender == 1 ? "ITEM_MALL_AVATAR_W_PIRATE_HAT" : "ITEM_MALL_AVATAR_M_PIRATE_HAT", 1);
            GrantStackIfMissing("ITEM_COS_P_MONKEY_SCROLL", 1);
        }

        private RensarenGameItemDef FindStarterArmorItem(RensarenRace race, RensarenGender gender, string slot, int armorStyle)
        {
            int raceId = (int)race;
            int genderId = (int)gender;
            RensarenGameItemDef fallback = null;

            foreach (var item in Items)
            {
                // Only unsealed degree 1 items with required level 1 or below, of the slot and
                // race, qualify.
                if (item == null || item.slot != slot || item.degree != 1 || item.sealTier > 0 || item.reqLevel > 1 || item.race != raceId)
                    continue;

                // A reqGender of -1 or less accepts any gender.
                if (item.reqGender >= 0 && item.reqGender != genderId)
                    continue;

                // An exact armor style returns at once; otherwise the first qualifying item is
                // used.
                if (item.armorStyle == armorStyle)
                    return item;

                fallback ??= item;
            }

            return fallback;
        }
    }
}

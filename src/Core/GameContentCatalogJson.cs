/*
 * Plain serializable data classes hold game content catalogs: world cities and travel links, ferry
 * docks, NPC spawns, zone names, world map marks, mobs and their spawns, level thresholds, item
 * and enchant effects, skills and masteries, particle effect definitions, items and shops, magic
 * options, quests, menu systems and return points. Each catalog root holds arrays of row classes.
 * Rows in different arrays refer to each other only through int ids or string codes, such as a
 * spawn's mobId, a link's gate ids or a shop entry's itemId, never through object references. No
 * class has methods or validation, so every rule about matching ids, array lengths and missing
 * entries rests with the code that reads these objects. Fields with initializers keep their
 * non-zero defaults whenever a row is built and that value is never set.
 */
using System;

namespace RENSAREN.Core
{
    /// <summary>Thành phố task / quest destination (from WorldPositionProvider list in binary).</summary>
    [Serializable]
    public class RensarenCityDef
    {
        /// <summary>
        /// Other classes here hold a cityId of the same int type, but nothing in these classes ties
        /// the two together, so matching a row to its city is up to the reader.
        /// </summary>
        public int id;
        public string          code;
        public string          name;
        public int race;
        public string          cluster;
        /// <summary>
        /// The origin pair sits beside the min/max bounds below, and nothing here forces it to lie
        /// inside them or keeps each min at or below its max.
        /// </summary>
        public int originRx;
        public int originRy;
        public int minRx;
        public int maxRx;
        public int minRy;
        public int maxRy;
        /// <summary>
        /// Key that RensarenTeleportLinkDef.srcGateId and dstGateId are matched against; 0 is the
        /// int default, so a city whose gate is never set still reads as gate 0.
        /// </summary>
        public int gateId;
        public string          gateCode;
        /// <summary>
        /// gatePos, gateInteractPos and spawnPos are bare float arrays with no length rule here, so
        /// readers must check the length before indexing.
        /// </summary>
        public float[]         gatePos;
        public float[]         gateInteractPos;
        public string          gateBsr;
        public float[]         spawnPos;
        public float spawnYaw;
        public string          bgm;
        public string          fieldBgm;
        /// <summary>
        /// mapTex opens a group of draw size (ints), used and texture sizes (floats) and four fit
        /// values that the cityMap fields below repeat field for field.
        /// </summary>
        public string          mapTex;
        public int mapDrawW;
        public int mapDrawH;
        public float mapUsedW;
        public float mapUsedH;
        public float mapTexW;
        public float mapTexH;
        /// <summary>
        /// The four fit values are independent floats with no constraint between them, and all four
        /// stay 0 when unset.
        /// </summary>
        public float mapFitAx;
        public float mapFitBx;
        public float mapFitAy;
        public float mapFitBy;
        /// <summary>
        /// Flat float array; this class fixes neither how many values it holds nor their order.
        /// </summary>
        public float[]         safeBounds;
        /// <summary>GetBoundaryOfMapTex — RENSAREN mapCoord in MapRect minimap (not Worldmap2D atlas).</summary>
        public int mapMinRx;
        public int mapMaxRx;
        public int mapMinRy;
        public int mapMaxRy;
        public int mapOffX;
        public int mapOffY;
        /// <summary>MapTex2/CityMapTex — RENSAREN CCityMapRect (tab Thành phố minimap).</summary>
        public string          cityMapTex;
        /// <summary>
        /// cityMapDrawW through cityMapFitBy match the map* group in type and order, so code
        /// written for one group can take the other's values unchanged.
        /// </summary>
        public int cityMapDrawW;
        public int cityMapDrawH;
        public float cityMapUsedW;
        public float cityMapUsedH;
        public float cityMapTexW;
        public float cityMapTexH;
        public float cityMapFitAx;
        public float cityMapFitBx;
        public float cityMapFitAy;
        public float cityMapFitBy;
    }

    /// <summary>
    /// Gate links refer to RensarenCityDef.gateId values, not city ids; a link whose gate is not in
    /// cities has nothing to resolve to.
    /// </summary>
    [Serializable]
    public class RensarenTeleportLinkDef
    {
        /// <summary>
        /// Each record holds one source and one destination gate, so it names a single direction,
        /// and nothing in this class pairs it with a reverse record.
        /// </summary>
        public int srcGateId;
        public int dstGateId;
        /// <summary>
        /// fee and minLevel default to 0 when not set, and this class attaches no currency or upper
        /// limit to either.
        /// </summary>
        public int fee;
        public int minLevel;
    }

    /// <summary>
    /// Root of the city catalog; links point back into cities through gate ids, so both arrays are
    /// needed to resolve a trip.
    /// </summary>
    [Serializable]
    public class RensarenWorldCitiesJson
    {
        /// <summary>
        /// Array order carries no meaning here, and a lookup by id or gateId has to search or index
        /// the array itself.
        /// </summary>
        public RensarenCityDef[] cities;
        public RensarenTeleportLinkDef[] links;
    }

    /// <summary>
    /// CFerryCityPosMap / CFerryDockMapPosMap from ClientWorld.ifo.
    /// Uses the same WorldPositionProvider cell-local Unity space as towns.
    /// </summary>
    [Serializable]
    public class RensarenFerryCityPosDef
    {
        /// <summary>
        /// Ties one position to a city by id, so a dock that serves several cities can carry one of
        /// these per city.
        /// </summary>
        public int cityId;
        /// <summary>WorldPositionProvider x/y/z before scene root scale.</summary>
        public float[]         pos;
    }

    /// <summary>
    /// One ferry stop with its own tpId key, which ferry links use, separate from both city ids and
    /// city gate ids.
    /// </summary>
    [Serializable]
    public class RensarenFerryDockDef
    {
        /// <summary>
        /// Matched by RensarenFerryLinkDef.srcTpId and dstTpId.
        /// </summary>
        public int tpId;
        public string          code;
        /// <summary>
        /// npcObjId and npcCode give two separate handles on the dock NPC, with the same types as
        /// RensarenNpcSpawnDef.objId and code; nothing here checks that the two agree.
        /// </summary>
        public int npcObjId;
        public string          npcCode;
        public string          name;
        /// <summary>port | boat64 | ferry64 | ship64 | balloon64</summary>
        public string          kind;
        /// <summary>
        /// primaryCityId and primaryPos give one placement, while cityPositions can carry further
        /// positions per city.
        /// </summary>
        public int primaryCityId;
        /// <summary>
        /// rx/ry and rensarenX/rensarenY are two separate integer pairs, and this class does not
        /// convert between them.
        /// </summary>
        public int rx;
        public int ry;
        public int rensarenX;
        public int rensarenY;
        public float[]         primaryPos;
        /// <summary>
        /// Nested rows owned by this dock rather than references into another array, so each dock
        /// carries its own copies.
        /// </summary>
        public RensarenFerryCityPosDef[] cityPositions;
    }

    [Serializable]
    public class RensarenFerryLinkDef
    {
        /// <summary>
        /// Runs from srcTpId to dstTpId, the same shape as the city gate links but keyed by dock
        /// tpId.
        /// </summary>
        public int srcTpId;
        public int dstTpId;
        public int fee;
        public int minLevel;
        /// <summary>
        /// Initialized to true, so a link built without this value allows it; a serializer that
        /// only overwrites keys present in the data keeps that true when the key is missing.
        /// </summary>
        public bool allowTransport = true;
    }

    [Serializable]
    public class RensarenWorldFerriesJson
    {
        /// <summary>
        /// Free text kept with the catalog; nothing here parses it.
        /// </summary>
        public string source;
        public RensarenFerryDockDef[] docks;
        public RensarenFerryLinkDef[] links;
    }

    /// <summary>
    /// Flat row of short-named fields: one leading string, nineteen ints and five trailing strings,
    /// none with an initializer, so each starts at 0 or null.
    /// </summary>
    [Serializable]
    public class RensarenJobNpcPk2Entry
    {
        public string          g;
        public int lv;
        public int v;
        public int hp;
        public int pd;
        public int md;
        public int hit;
        public int blk;
        public int pry;
        public int exp;
        public int ws;
        public int rs;
        public int sc;
        public int mn;
        public int mx;
        public int cm;
        public int cd;
        public int rg;
        public int mg;
        public int sh;
        public string          w;
        public string          a;
        public string          st;
        public string          s1;
        public string          s2;
    }

    [Serializable]
    public class RensarenJobNpcPk2Json
    {
        public string source;
        public RensarenJobNpcPk2Entry[] entries;
    }

    /// <summary>Spawn position imported from CNpcSprite (DECLARE_NPC serialize-world).</summary>
    [Serializable]
    public class RensarenNpcSpawnDef
    {
        public int objId;
        public string          code;
        public string          name;
        /// <summary>
        /// An int key like RensarenCityDef.id, but nothing in this class checks that a matching
        /// city exists.
        /// </summary>
        public int cityId;
        public string          bsr;           // BSR path (no .bsr) for ModelLoader
        public float[]         pos;           // Unity-space final position (after rot flip)
        public float yawDeg;
        public string          role;          // "general" | "shop" | "teleport" | "quest" etc
        public string          shopGroup;     // sh_spear / INSHOP_G01 / etc culled if unknown
        public string          mapIcon;       // MI_NPC_00 etc — optional icon on /map
        public string          greeting;      // /ifo NPC dialog when no quest/talk script
    }

    [Serializable]
    public class RensarenWorldNpcsJson
    {
        public RensarenNpcSpawnDef[] npcs;
    }

    /// <summary>R.Textures zone display names (snrgn:550003:2228149).</summary>
    [Serializable]
    public class RensarenZoneNameEntry
    {
        /// <summary>
        /// A zone name is keyed by the rx and ry pair, not by a single id, and two entries with the
        /// same pair give one place two names with nothing here to pick between them.
        /// </summary>
        public int rx;
        public int ry;
        public string          name;
    }

    [Serializable]
    public class RensarenWorldZonesJson
    {
        public RensarenZoneNameEntry[] zones;
    }

    /// <summary>WorldMap2D.ifo Addr / Addr1 roots from CIcon / CIconGroup.</summary>
    [Serializable]
    public class RensarenWorldMapIconDef
    {
        public int id;
        /// <summary>Texture stem (unitygles: 22520_LandingPoint1_1). UI/... path.</summary>
        public string          tex;
        public string          name;
        public int cityId;
        /// <summary>
        /// u and v are floats while w and h are ints, and this class gives no range for either
        /// pair.
        /// </summary>
        public float u;
        public float v;
        public int w;
        public int h;
    }

    [Serializable]
    public class RensarenWorldMapLabelDef
    {
        public int id;
        public string          text;
        public float u;
        public float v;
        /// <summary>
        /// Color channels are stored as separate ints with no clamp, so any range is up to the
        /// reader.
        /// </summary>
        public int r;
        public int g;
        public int b;
        public int fontSize;
        public string          kind;
    }

    [Serializable]
    public class RensarenWorldMapGuideMobDef
    {
        /// <summary>
        /// mobId has the same type as RensarenMobDef.id; u and v place the mark on the map while
        /// worldPos gives a separate world point, and nothing keeps the two in step.
        /// </summary>
        public int mobId;
        public string          code;
        public string          name;
        public int level;
        public int maxHp;
        public int cityId;
        public string          group;
        public string          zone;
        public float u;
        public float v;
        public float[]         worldPos;
        public bool isBoss;
        public int respawnSec;
        /// <summary>
        /// Flat float array; how its values group is not fixed by this class.
        /// </summary>
        public float[]         boxes;
    }

    /// <summary>
    /// Three independent arrays; icons and guide monsters can name a city through cityId, while
    /// labels have no city field.
    /// </summary>
    [Serializable]
    public class RensarenAuthenticWorldMapJson
    {
        public RensarenWorldMapIconDef[] icons;
        public RensarenWorldMapLabelDef[] labels;
        public RensarenWorldMapGuideMobDef[] guideMonsters;
    }

    /// <summary>Per-mob combat skill from VSkillData.txt.</summary>
    [Serializable]
    public class RensarenMobSkillDef
    {
        public int id;
        public string          code;
        public bool isMagic;
        /// <summary>
        /// dmgFactorPct (100), hitCount (1), cooldownMs (2400), range (22) and animHint (attack01)
        /// all start non-zero, so a skill built without these values still has them.
        /// </summary>
        public int dmgFactorPct = 100;
        /// <summary>
        /// minAtk and maxAtk are separate ints, and nothing here keeps minAtk at or below maxAtk.
        /// </summary>
        public int minAtk;
        public int maxAtk;
        public int castMs;
        public int hitCount = 1;
        public int cooldownMs = 2400;
        public float aoeRadius;
        public float range = 22f;
        public string          castEfp;     // chain-cast FX (e.g. magic_cast_poisoning)
        public string          projEfp;     // projectile FX (e.g. magic_prop_poison)
        public string          hitEfp;      // hit FX (e.g. magic_hit_poison)
        public string          sfxCast;     // "poison_spit" etc.
        public string          sfxHit;
        public string          statusEffect;  // "Zombie" etc. (when /pk2/ExeUIEffect.txt available)
        /// <summary>
        /// statusChancePct and status2ChancePct are plain ints that this class does not limit.
        /// </summary>
        public int statusChancePct;
        public float statusDurationSec;
        /// <summary>OBJ2_efect_name1/2 — second debuff sprite.</summary>
        public string          status2Effect;
        public int status2ChancePct;
        public float knockbackDist;
        public int shakeCam;        // screen-shake intensity 0-3
        public string          animHint = "attack01";
        public string          buffType;    // "Defense" / "Recovery" / etc.
        public int buffPct;         // mobBuffUsePer 0-100
        public float buffDurationSec;
    }

    /// <summary>
    /// One mob type; spawns point to it through RensarenMobSpawnDef.mobId, and its own skills are
    /// nested in the skills array rather than kept in a separate catalog.
    /// </summary>
    [Serializable]
    public class RensarenMobDef
    {
        public int id;
        public string          code;
        public string          name;
        public int level;
        public int maxHp;
        /// <summary>
        /// As with the skill rows, nothing keeps minAtk at or below maxAtk.
        /// </summary>
        public int minAtk;
        public int maxAtk;
        public int phyDef;
        public int magDef;
        public int phyAbsorb;        // % absorb 0-255
        public int magAbsorb;
        public int hitRate;
        public int parryRate;
        public int blockRatio;
        public int critRatio;
        public int exp;
        public int spExp;
        public int goldDrop;
        public float walkSpeed;      // units/sec base
        public float runSpeed;
        public float collisionRadius; // 0.0125-0.1 typical
        public float berserkSpeed = 100f; // % chase run speed (e.g. 250)
        public string          bsr;
        public string          riderBsr;     // mounted npc skin (Bulldog Rider, …)
        /// <summary>
        /// Starts at 5000 ms so that a row which omits it is not 0; berserkSpeed, scale,
        /// respawnSec, koRecoverMs and both knock flags likewise start at non-zero or true values.
        /// </summary>
        public int decayTimeMs = 5000;
        public float scale = 1f;     // SCALE 66-384
        public int rarity;           // 0 normal | 1 champion | 2 giant | 3 titan/party boss
        public bool aggressive;      // PASSIVITY=0
        public bool socialLink;      // DAMAGE_SHARE=1
        public float respawnSec = 10f; // STATIC schedule from skybox excel
        public bool canKnockdown = true;
        public bool canKnockback = true;
        public int koRecoverMs = 3000; // KNOCKED_DOWN_RECOVER
        public int creepType;        // CREEP_TYPE 92/40/190/...
        public int materialSetId;    // MATERIAL texture swap
        public string[]        variantTexSwaps; // VariantMaterials cosmetic palettes (male/female)
        public string[]        champTexSwaps;   // ChampMaterials palettes (align with spwn rest2)
        public string          zoneName;
        /// <summary>
        /// Ids of the same kind as RensarenMobDef.id, so a summon resolves back into the mobs
        /// array; an id with no matching mob has nothing to resolve to.
        /// </summary>
        public int[]           summonMobIds; // OBJ2_crt_type1 minions
        /// <summary>
        /// Owned by this mob rather than shared, so two mobs with identical skills each carry their
        /// own copies.
        /// </summary>
        public RensarenMobSkillDef[] skills;
    }

    [Serializable]
    public class RensarenMobSpawnDef
    {
        /// <summary>
        /// Matched against RensarenMobDef.id; the spawn keeps no copy of the mob's stats.
        /// </summary>
        public int mobId;
        public int cityId;
        public float[]         pos;         // Unity axes
        /// <summary>
        /// A flat float array, not an array of points, so its length and grouping must be checked
        /// before it is split into positions.
        /// </summary>
        public float[]         altPositions; // extra spots when spwn.txt cnt > 1
        /// <summary>
        /// count and radius default to 0, and this class does not require count to match the number
        /// of positions in pos and altPositions.
        /// </summary>
        public int count;
        public float radius;
        public int grade;            // -1 purple | 1 bat/spider | PARTY3 0
        public string          zoneName;  // snrgn LAND_NAME after CODE prefix
        /// <summary>
        /// The spawn keeps its own respawn time apart from RensarenMobDef.respawnSec; both default to 10
        /// s.
        /// </summary>
        public float respawnSec = 10f;
    }

    /// <summary>
    /// Mob types and spawns sit in separate arrays linked only by mobId, so a spawn can name a mob
    /// type that is missing from mobs.
    /// </summary>
    [Serializable]
    public class RensarenWorldMobsJson
    {
        public RensarenMobDef[] mobs;
        public RensarenMobSpawnDef[] spawns;
    }

    /// <summary>/pk2/server_dep/silkroad/textdata/LevelData.txt per-level EXP thresholds.</summary>
    [Serializable]
    public class RensarenLevelEntry
    {
        /// <summary>
        /// The levels array is not keyed by level, and nothing here stops gaps or repeats, so a
        /// lookup should compare this field rather than use the array index.
        /// </summary>
        public int level;
        /// <summary>
        /// expMax, expMastery and the three job columns are long, so values above int's
        /// 2,147,483,647 fit; spExpMax is an int and tops out there.
        /// </summary>
        public long expMax;
        public long expMastery;
        public int spExpMax;
        public long jobExpTrader;
        public long jobExpRobber;
        public long jobExpHunter;
    }

    [Serializable]
    public class RensarenLevelTableJson
    {
        public RensarenLevelEntry[] levels;
    }

    /// <summary>Rare-item FX from client-resource/integrated/refine/setrare_effectdata.txt.</summary>
    [Serializable]
    public class RensarenItemRareEfpPart
    {
        public string          efp;
        /// <summary>
        /// scale is an int here but a float in RensarenEfpEmitterDef and RensarenSkillShotFx, so
        /// readers must convert it before mixing the two.
        /// </summary>
        public int scale;
        public string          bone;
    }

    [Serializable]
    public class RensarenItemRareEfpEntry
    {
        /// <summary>
        /// Each code owns a list of effect parts, so one rare item can attach several effects at
        /// different bones.
        /// </summary>
        public string          code;
        public RensarenItemRareEfpPart[] effects;
    }

    /// <summary>Enchant/socket FX from client-resource/integrated/refine/setmagicop_effectdata.txt.</summary>
    [Serializable]
    public class RensarenItemEnchantEfpEntry
    {
        /// <summary>
        /// Unlike the rare entry, an enchant code carries one efp, scale and bone inline instead of
        /// a parts array.
        /// </summary>
        public string          code;
        public string          efp;
        public int scale;
        public string          bone;
    }

    [Serializable]
    public class RensarenItemRareEfpCatalogJson
    {
        public RensarenItemRareEfpEntry[] rareItems;
        public RensarenItemEnchantEfpEntry[] enchantItems;
    }

    /// <summary>MASTERY table row (masterydata.txt / SkillTable).</summary>
    [Serializable]
    public class RensarenMasteryDef
    {
        /// <summary>
        /// Matched by RensarenSkillGroupDef.masteryId and RensarenSkillDef.masteryId.
        /// </summary>
        public int id;
        public int race;
        public string          name;
        public string          desc;
        public string          cat; // warrior | thief | hunter | character | common
        public int tabId;
        /// <summary>
        /// Weapon requirements are a list of int codes here, while skills use the two single fields
        /// reqWeapon1 and reqWeapon2.
        /// </summary>
        public int[]       reqWeapons;
        public string          icon;     // Icon_<RENSAREN_Name> — skill-tree tab (Icon_Trading, Icon_Fire, …)
        public string          focusIcon; // Icon_Focus_Skill_<RENSAREN_Name> — dock when mastery sheet is open
    }

    /// <summary>SkillGroup tree node (MASTERYGROUP / knowledgedata.txt).</summary>
    [Serializable]
    public class RensarenSkillGroupDef
    {
        /// <summary>
        /// A group is placed by its masteryId and groupIdx pair; this class has no id field of its
        /// own.
        /// </summary>
        public int masteryId;
        public int groupIdx;
        public string          name;
        public string          desc;
        public string          icon;     // Icon_Skill_<RENSAREN_IconKey> — SKILLGROUP in knowledgedata.txt
    }

    /// <summary>Active skill from skilldata.txt + skilldata_en.txt.</summary>
    [Serializable]
    public class RensarenSkillDef
    {
        public int id;
        public int groupId;
        public string          code;
        public string          name;
        public string          desc;
        public int skillLevel;
        public int masteryId;
        public int reqMasteryLevel;
        public int spCost;
        public int mpCost;
        public int prepMs;
        public int castMs;
        public int cooldownMs;
        public float range;
        /// <summary>
        /// Two weapon requirements as separate ints, each reading 0 when unset.
        /// </summary>
        public int reqWeapon1;
        public int reqWeapon2;
        public string          icon;
        public string          aniGroup; // na | 1h | 2h | 1hp | ms | 0ts
        public bool hideWeapon;
        public int readyAid;
        public int waitAid;
        public int shotAid;
        // SkillSuccessEffect supplement (arcwindWB2, HitEffect_01, …)
        public string          mirageHex;
        public string          mirageTex;
        /// <summary>
        /// mirageLen starts at 120 and mirageAlpha at 0.65, so both hold values even when mirageHex
        /// and mirageTex are empty.
        /// </summary>
        public int mirageLen = 120;
        public float mirageAlpha = 0.65f;
        public bool bloodSplash;
        public string          castColorHex;
        public string          hitColorHex;
        // Rebuilt gameplay data from skilldata.txt + skilldata_en.txt
        public string          baseCode;
        public int durMs;
        public int tierRank;
        public bool isBasic;
        /// <summary>datakor.txt (or en) Skill_Type field 39: Active / Passive / Buff / Debuff / Resource / Physical / Magical.</summary>
        public string          skillType;
        /// <summary>
        /// Prerequisites come as id and level pairs, one for a skill and two for groups; a pair
        /// left unset reads as id 0, level 0.
        /// </summary>
        public int reqSkillId;
        public int reqSkillLevel;
        public int reqGroupId;
        public int reqGroupLevel;
        public int reqGroupId2;
        public int reqGroupLevel2;
        /// <summary>
        /// Holds another RensarenSkillDef.id; nothing here checks that the target exists.
        /// </summary>
        public int chainNextId;
        public bool actionOverlap;
        public int overlapSlot;
        public string          subKind;
        public string          buffFamily;
        public bool isMagic;
        public int dmgFactorPct;
        public int minBonusDmg;
        public int maxBonusDmg;
        public float aoeRadius;
        /// <summary>
        /// Defaults to true, unlike every other bool in this class, so a skill whose data leaves it
        /// out counts as needing a target wherever readers check it.
        /// </summary>
        public bool targetRequired = true;
        public int maxTargets;
        public int healAmount;
        public float buffDurationSec;
        public int defBonus;
        public int magDefBonus;
        public int atkBonus;
        public int magDmgBonusPct;
        public int speedBonusPct;
        public int mpShieldPct;
        public int phyAbsorbPct;
        public int dotDmgPerSec;
        public float knockbackDist;
        public int hpPassiveBonus;
        public int mpPassiveBonus;
        public int phyDefPassiveBonus;
        public int manaReducePct;
        public int phyDmgBonusPct;
        public int blockBonus;
        public int critBonus;
        public int rangeBonus;
        public int hitRateBonus;
        public int evadeBonus;
        public string          statusEffect;
        public int statusChancePct;
        /// <summary>
        /// Also starts at 1 rather than 0, matching the mob skill default.
        /// </summary>
        public int hitCount = 1;
        public string          buffTex;
        public string          castTex;
        public string          hitTex;
        public string          castEfp;
        public string          handEfp;
        public string          projEfp;
        public string          projForceEfp;
        public string          hitEfp;
        public string          buffEfp;
        public string          readyBone;
        /// <summary>
        /// The ready offsets default to 0 and readyScale to 1, so unset values stay neutral under
        /// addition and multiplication.
        /// </summary>
        public float readyOffX;
        public float readyOffY;
        public float readyOffZ;
        public float readyScale = 1f;
        public string          projMesh;
        public string          vfxKind;
        public string          sfxCast;
        public string          sfxHit;
        public string          sfxDefense;
        public int wallShieldHp;
        public int wallMpDrainPerTick;
        public bool reqShield;
        public bool reqWeaponStay;
        public float statusDurationSec;
        public int freezeChancePct;
        public bool reqKnockdown;
        public int downBonusPct;
        public string          aoeShape;
        public float aoeWidth;
        public int secondaryDmgPct;
        public string          targetScope;
        public int shakeCam;
        public int reflectDmgPct;
        public int debuffPhyDefPct;
        public int debuffMagDefPct;
        public int debuffAtkPct;
        public int dotIntervalMs;
        public string          specialTag;
        public int hpCostPct;
        public int hpPctPenalty;
        public int magAtkBonus;
        public int critResistPct;
        public int statusResistPct;
        public float stealthDurBonusSec;
        public int poisonDmgBonusPct;
        public int curseDurBonusPct;
        public int aggroModPct;
        public int mpStealPct;
        public int retaliateStunChance;
        public int blessBonusPct;
        public int curePower;
        public int cureCount;
        public int cureDegree;
        public int resTargetMaxLv;
        public int noiseProtectTier;
        public int resExpRestorePct;
        public int resHpMpPct;
        public int debuffFlatValue;
        public string          defenseEfp;
        public string          damageEfp;
        /// <summary>
        /// Both arrays are owned by the skill: shotSteps holds RensarenSkillShotFx stations and
        /// effectEvents holds RensarenSkillEffectEvent entries, and this class does not say which
        /// one readers prefer when both are filled.
        /// </summary>
        public RensarenSkillShotFx[] shotSteps;
        public RensarenSkillEffectEvent[] effectEvents;
        /// <summary>Skill list cell position; -1 = unknown.</summary>
        public int uiRow = -1;
        public int uiCol = -1;
    }

    /// <summary>Generic effect/action event (access-skills.blk EffectList — effdata.txt).</summary>
    [Serializable]
    public class RensarenSkillEffectEvent
    {
        public string          phase;        // skill | action | def
        public int startEvent;
        public bool dmgEvent;
        public int effId;
        public int killId;
        /// <summary>
        /// Starts at 1 rather than 0; scale further down also starts at 1.
        /// </summary>
        public int createCnt = 1;
        public int fadeInMs;
        public int fadeOutMs;
        public string          actType;
        public string          movType;
        public int movDelayMs;
        public float movSpeed;
        public float movSpeedEnd;
        public string          efpPath;
        public string          obj2Efp;
        public string          projMesh;
        public string          startBone;
        /// <summary>
        /// offX..offZ go with startBone and the tgtOff fields with targetBone; each set is three
        /// plain floats, not a vector.
        /// </summary>
        public float offX;
        public float offY;
        public float offZ;
        public string          targetBone;
        public float tgtOffX;
        public float tgtOffY;
        public float tgtOffZ;
        public float scale = 1f;
        public float rotSpeed;
        public float slashRotDeg;
        public bool isArrow;
        public int shakeCam;
        public float optAngleDeg;
        public float optRadius;
        public float optStep;
        public int optLifeMs;
        public string          sndBegin;
        public string          sndEnd;
    }

    /// <summary>Generic multi-station CAniSwingAction (Geisha/Alchemist-style).</summary>
    [Serializable]
    public class RensarenSkillShotFx
    {
        /// <summary>
        /// Many fields share names and types with RensarenSkillEffectEvent (event, movement,
        /// option, arrow, shake, rotation and scale values), and scale again defaults to 1.
        /// </summary>
        public string          followEfp;
        public string          bone;
        public float offX;
        public float offY;
        public float offZ;
        public string          slashEfp;
        public float slashRotDeg;
        public string          swingSfx;
        public int startEvent;
        public bool dmgEvent;
        public string          actType;
        public string          movType;
        public float movSpeed;
        public string          hitEfp2;
        public float optAngleDeg;
        public float optRadius;
        public float optStep;
        public int optLifeMs;
        public bool isArrow;
        public int shakeCam;
        public float rotSpeed;
        public float scale = 1f;
    }

    /// <summary>
    /// These small vector and key types are classes, so an unset field such as
    /// RensarenEfpEmitterDef.pos is null until assigned, not a zero vector.
    /// </summary>
    [Serializable]
    public class RensarenEfpVec3
    {
        public float x;
        public float y;
        public float z;
    }

    /// <summary>
    /// Four raw floats; nothing here normalizes them.
    /// </summary>
    [Serializable]
    public class RensarenEfpQuat
    {
        public float x;
        public float y;
        public float z;
        public float w;
    }

    /// <summary>
    /// Each key stores its own time value beside the scale values, and the arrays that hold keys
    /// are not sorted or checked by any class here.
    /// </summary>
    [Serializable]
    public class RensarenEfpScaleKey
    {
        public float t;
        public float x;
        public float y;
        public float z;
    }

    [Serializable]
    public class RensarenEfpColorKey
    {
        public float t;
        public float r;
        public float g;
        public float b;
        public float a;
    }

    [Serializable]
    public class RensarenEfpBanKey
    {
        public float t;
        public float x;
        public float y;
        public float z;
        public float qx;
        public float qy;
        public float qz;
        public float qw;
    }

    [Serializable]
    public class RensarenEfpBanClip
    {
        public string          name;
        /// <summary>
        /// duration is stored apart from keys, so it need not match the time of the last key.
        /// </summary>
        public float duration;
        public RensarenEfpBanKey[] keys;
    }

    [Serializable]
    public class RensarenEfpEmitterDef
    {
        public string          nodeName;
        public string          kind;
        public string          blend;
        public bool billboard;
        public bool vbillboard;
        public bool ybillboard;
        public bool isCone;
        public bool uvSlide;
        /// <summary>
        /// uvCols and uvRows default to 0, so readers that divide by them need a guard.
        /// </summary>
        public int uvCols;
        public int uvRows;
        public float uvFps;
        public string          orbitBan;
        public float orbitDeg;
        public float orbitRadius;
        public float orbitSpeedDeg;
        public float offsetY;
        public float tiltDeg;
        public float yawDeg;
        public float rotX;
        public float rotY;
        public float rotZ;
        public float delay;
        public float life;
        public float emitLife;
        public int emitCount;
        public float emitInterval;
        /// <summary>
        /// Each vector field below can be null on its own, so readers check each one before use.
        /// </summary>
        public RensarenEfpVec3 pos;
        public RensarenEfpVec3 parentPos;
        public RensarenEfpVec3 parentRot;
        public RensarenEfpQuat shapeRot;
        public RensarenEfpVec3 spherePos;
        public RensarenEfpVec3 conePos;
        public RensarenEfpVec3 vel;
        public RensarenEfpVec3 rvel;
        public RensarenEfpVec3 coneVel;
        public float rotVel;
        public RensarenEfpVec3 rotAxis;
        public int linkMode;
        public bool loopEmit;
        public RensarenEfpVec3 force;
        public RensarenEfpVec3 coneForce;
        public float attraction;
        public float colorBoost;
        public string          mesh;
        public string          tex;
        /// <summary>
        /// scaleKeys and emitterScaleKeys share the key type but are separate arrays.
        /// </summary>
        public RensarenEfpScaleKey[] scaleKeys;
        public RensarenEfpScaleKey[] emitterScaleKeys;
        public RensarenEfpColorKey[] colorKeys;
        /// <summary>
        /// randScaleMin (1) and colorOp (4) are the only emitter fields with initializers, so an
        /// emitter whose data leaves them out keeps these values.
        /// </summary>
        public float randScaleMin = 1f;
        public float colorOp = 4f;
    }

    [Serializable]
    public class RensarenEfpDef
    {
        /// <summary>
        /// Effects and ban clips sit in separate arrays of the catalog with no id linking one to
        /// the other.
        /// </summary>
        public string          path;
        public string          col;
        public string          tex;
        public string          mesh;
        public RensarenEfpEmitterDef[] emitters;
    }

    [Serializable]
    public class RensarenEfpCatalogJson
    {
        public RensarenEfpDef[] efps;
        public RensarenEfpBanClip[] banClips;
    }

    /// <summary>
    /// Three flat arrays linked by masteryId and group fields; none is nested inside another.
    /// </summary>
    [Serializable]
    public class RensarenSkillsCatalogJson
    {
        public RensarenMasteryDef[] masteries;
        public RensarenSkillGroupDef[] skillGroups;
        public RensarenSkillDef[] skills;
    }

    /// <summary>ItemData.txt row (Media.pk2 desc/itemdata.txt).</summary>
    [Serializable]
    public class RensarenGameItemDef
    {
        public int id;
        public string          code;
        public string          name;
        public string          desc;
        public int race;
        public int typeId3;
        public int typeId4;
        public string          slot;        // weapon | shield | hat | body | leg | glove | boots | potion | misc
        public string          subType;     // Sword, Hat_STR, …
        public int armorStyle;
        public int reqGender;
        public int reqLevel;
        /// <summary>
        /// price and sellPrice are stored separately, and nothing here derives one from the other.
        /// </summary>
        public int price;
        public int sellPrice;
        public int maxStack;
        public int durability;
        public int phyAtkMin;
        public int phyAtkMinMax;
        public int phyAtkMax;
        public int phyAtkMaxMax;
        public int magAtkMin;
        public int magAtkMinMax;
        public int magAtkMax;
        public int magAtkMaxMax;
        public int phyDef;
        public int magDef;
        public int hitRate;
        public int parryRate;
        public int blockRatio;
        public int hpRestore;
        public int hpRestorePct;
        public int mpRestore;
        public int mpRestorePct;
        public int curePower;
        public int cureCount;
        public int castTimeMs;
        public int speedBonusPct;
        public float range;
        public string          icon;
        public string          bsr;
        public int rarity;        // 0-4: white/blue/purple/green/gold(SetTable)
        // ── Sealing Study (SealTemplate) ───────────────────
        public int sealTier;      // 0..4 (W/B/$/G/Gg) — quality before sealing
        public int degree;        // 0..4 sealing tier = DegreeCount
        public int durabilityMax; // High limit (item not sealed)
        public int critRate;      // Value (not sealed)
        public int critMax;       // High limit
        public int hitRateMax;
        public int parryRateMax;
        public int blockRatioMax;
        public int phyDefMax;
        public int magDefMax;
        public float phyAtkInc;   // WpPhyAtk5_Inc +2.5%/step
        public float magAtkInc;   // WpMagAtk5_Inc
        public float phyDefInc;   // ArmorPhyDef20_Inc
        public float magDefInc;   // MagicMagDef20_Inc
        public float phyReinfMin;        // basic reinf; Min_Max when sealed
        public float phyReinfMinMax;
        public float phyReinfMax;
        public float phyReinfMaxMax;
        public float magReinfMin;
        public float magReinfMinMax;
        public float magReinfMax;
        public float magReinfMaxMax;
        public float phyAbsorb;      // AssemblyPhyAbsorb_Value (not sealed)
        public float phyAbsorbMax;
        public float magAbsorb;      // AssemblyMagAbsorb_Value
        public float magAbsorbMax;
        public float absorbInc;          // Abs1/2/3_Inc (+2.5%)
        public int maxMagicOpt;          // MaxOption (sealed)
        public bool expendable;
        /// <summary>
        /// The @ prefix lets the C# keyword params serve as a field name; in reflection the field
        /// is named params.
        /// </summary>
        public string[] @params;
        public int petHgpKind;
        public string quality;
        /// <summary>
        /// A reference that stays null unless set, so readers check it before reading action.
        /// </summary>
        public RensarenItemEffectDef effect;
    }

    /// <summary>What using a consumable does (e.g. action "teleport_to_town").</summary>
    [Serializable]
    public class RensarenItemEffectDef
    {
        public string action;
    }

    [Serializable]
    public class RensarenShopGoodsEntry
    {
        /// <summary>
        /// Holds a RensarenGameItemDef.id; the price lives on the shop entry, apart from the item's
        /// own price, so one item can sell at different prices in different shops.
        /// </summary>
        public int itemId;
        public int price;
        /// <summary>
        /// Starts at -1 so an unset slot is distinct from slot 0.
        /// </summary>
        public int slotIndex = -1;
        /// <summary>
        /// Starts at 1 rather than 0; the meaning of each value is not defined here.
        /// </summary>
        public int paymentDevice = 1;
    }

    [Serializable]
    public class RensarenShopTabDef
    {
        public string          groupName;
        public string          groupMenuLabel;
        public string          tabCode;
        public string          tabName;
        public RensarenShopGoodsEntry[] goods;
    }

    /// <summary>shop_clothes.txt per-NPC (root ShopArr → Shops → Tabs → Goods).</summary>
    [Serializable]
    public class RensarenShopDef
    {
        /// <summary>
        /// Same kind of key as RensarenNpcSpawnDef.shopGroup; a spawn and a shop line up only when
        /// the two strings agree.
        /// </summary>
        public string          shopGroup;
        public RensarenShopTabDef[] tabs;
    }

    [Serializable]
    public class RensarenItemsShopsCatalogJson
    {
        /// <summary>
        /// Items and shops share one catalog, so every itemId in the shops can be resolved within
        /// it.
        /// </summary>
        public RensarenGameItemDef[] items;
        public RensarenShopDef[] shops;
    }

    /// <summary>Magic option from client-resource media/ini/magicoption.txt + desc_eng_magicoption.txt.</summary>
    [Serializable]
    public class RensarenMagicOptionDef
    {
        public int id;
        public string          code;
        public string          statKey;
        public string          nameVi;
        public string          fmtVi;
        public int degree;
        /// <summary>
        /// Nothing keeps minVal at or below maxVal.
        /// </summary>
        public int minVal;
        public int maxVal;
        /// <summary>
        /// Slot names should match RensarenGameItemDef.slot strings exactly, since matching is done on
        /// the text.
        /// </summary>
        public string[]        allowedSlots;
    }

    [Serializable]
    public class RensarenMagicOptionsCatalogJson
    {
        public RensarenMagicOptionDef[] options;
    }

    /// <summary>Trunk quest chain (traders_journey_3 .. traders_journey_8).</summary>
    [Serializable]
    public class RensarenQuestRewardItem
    {
        public int itemId;
        public int count;
    }

    [Serializable]
    public class RensarenQuestDef
    {
        public int id;
        public string          code;
        public string          title;
        public int minLevel;
        public int race;
        /// <summary>
        /// Holds another quest id, with 0 as the default; nothing here checks that the target
        /// exists.
        /// </summary>
        public int prereqQuestId;
        /// <summary>
        /// Giver and deliverer are named by code string, not objId, matching
        /// RensarenNpcSpawnDef.code.
        /// </summary>
        public string          giverNpcCode;
        public string          deliverNpcCode;
        public string          questType;
        /// <summary>
        /// Holds a RensarenMobDef.id; targetCount defaults to 0.
        /// </summary>
        public int targetMobId;
        public int targetCount;
        public string          objectiveText;
        public string          offerDialogue;
        public string          progressDialogue;
        public string          completeDialogue;
        public int expReward;
        public int spReward;
        public int goldReward;
        public RensarenQuestRewardItem[] itemRewards;
        public int invSlotExpansion;
        public string          deliverNpcName;
        public string          targetMapKey;
    }

    [Serializable]
    public class RensarenQuestsCatalogJson
    {
        public RensarenQuestDef[] quests;
    }

    /// <summary>ExecutiveBook/Resource/CollectionBook data.txt rows + CollectionBook.txt string probe.</summary>
    [Serializable]
    public class RensarenCollectionBookItemDef
    {
        public int itemId;
        public string          code;
        public string          name;
        public int slot;         // 0..11 body icon order
        public string          icon;
    }

    [Serializable]
    public class RensarenCollectionBookThemeDef
    {
        public string          themeCode;  // BARBADOS, MEDINA, …
        public string          title;      // TRADERS, BANDITS, HUNTERS, …
        public string          rewardDesc; // English probe (EXP/SP/Gold/ItemData)
        public int degree;
        public RensarenCollectionBookItemDef[] items;
    }

    /// <summary>Fortress.txt + World.ifo + Mall.txt + Alchemist.txt + CraftTalisman tab catalogs.</summary>
    [Serializable]
    public class RensarenFortressDef
    {
        public int id;
        public string          code;
        public string          name;
        public int cityId;
        public int taxRate;
        public string          ownerGuild;
        public string          schedule;
        public int maxLevel;
        public int fee;
        /// <summary>
        /// The position is three separate floats rather than a float array like most positions in
        /// this file.
        /// </summary>
        public float worldX;
        public float worldY;
        public float worldZ;
    }

    [Serializable]
    public class RensarenCraftRecipeDef
    {
        public int id;
        public string          name;
        public string          category;  // Sun | Moon | Runes | …
        public int resultItemId;
        public int resultCount;
        public int goldCost;
        public int degree;
        /// <summary>
        /// Four element costs as separate ints; RensarenTabletFormulaDef repeats the same four
        /// fields.
        /// </summary>
        public int earthCost;
        public int waterCost;
        public int fireCost;
        public int windCost;
        public string          tabletCode;
        public string          desc;
        /// <summary>
        /// requiresLearn, reqLevel and learnCostGold are independent; nothing here sets a cost only
        /// when learning is required.
        /// </summary>
        public bool requiresLearn;
        public int reqLevel;
        public int learnCostGold;
    }

    [Serializable]
    public class RensarenTabletFormulaDef
    {
        /// <summary>
        /// Ties a tablet to a result by both code and item id, and nothing here checks that the two
        /// pairs agree.
        /// </summary>
        public string          tabletCode;  // t_sun / t_moon / …
        public int tabletItemId;
        public string          resultCode;  // s14_red_rune_sun
        public int resultItemId;
        public int degree;
        public int earthCost;
        public int waterCost;
        public int fireCost;
        public int windCost;
    }

    [Serializable]
    public class RensarenItemMallEntryDef
    {
        /// <summary>
        /// The item is named by both itemId and code; the price field here is silkPrice, not price
        /// as on items.
        /// </summary>
        public string          tab;
        public int itemId;
        public string          code;
        public int silkPrice;
        public int count;
    }

    [Serializable]
    public class RensarenMenuSystemsCatalogJson
    {
        public RensarenCollectionBookThemeDef[] collectionBooks;
        public RensarenFortressDef[] fortresses;
        public RensarenCraftRecipeDef[] craftRecipes;
        public RensarenItemMallEntryDef[] itemMallEntries;
        public RensarenTabletFormulaDef[] tabletFormulas;
    }

    /// <summary>
    /// ReverseReturn.json point from decoded ReverseReturn.bin MapInfo entries.
    /// Coordinates are already converted into the Unity world space used by PlayerController.
    /// </summary>
    [Serializable]
    public class RensarenReverseReturnPointDef
    {
        public int id;
        public string          zoneKey;
        public string          name;
        public int cityId;
        public int regionId;
        public int regionGroup;
        public int mapPoint;
        /// <summary>
        /// Defaults to 0 like the other ints here.
        /// </summary>
        public int minLevel;
        /// <summary>
        /// u/v floats, rensarenX/rensarenY ints and the world triple travel together, and this
        /// class keeps them separate and never converts between them.
        /// </summary>
        public float u;
        public float v;
        public int rensarenX;
        public int rensarenY;
        /// <summary>
        /// World coordinates are already converted, so they are used directly without a second
        /// transform from rensarenX/rensarenY.
        /// </summary>
        public float worldX;
        public float worldY;
        public float worldZ;
    }

    [Serializable]
    public class RensarenReverseReturnPointsJson
    {
        public RensarenReverseReturnPointDef[] points;
    }
}

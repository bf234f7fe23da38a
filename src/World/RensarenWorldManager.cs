/*
 * Serves as the single world manager. It holds references to the current city, nav grid, player
 * stats, combat, controllers and HUD, and the timers that gate combat lock, revive untouchability,
 * job suit activation and pet fatigue. Damage and combat notifications stamp times on shared
 * fields, and the read-only properties turn those times into remaining seconds, reading as idle
 * inside safe zones. For items, GetItemCooldownGroup maps a definition to a shared group key and
 * duration, StartItemCooldown stores the ready time, and TryGetItemCooldown reads it back for slot
 * overlays. Potion heal-over-time entries are queued and then ticked. Static collider-name and
 * raycast helpers decide what entities may walk onto.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RENSAREN.World
{
    /// <summary>
    /// Master orchestrator for the RENSAREN 3D third-person open-world simulation.
    /// Bootstraps and controls all world components:
    /// Navmesh, Player, Companion, NPCs, Enemy AI, Camera, HUD, Combat, Job & Trade.
    /// </summary>
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; any later copy destroys its own GameObject, so static callers such as
        /// GetItemCooldownGroup read this first manager's Stats.
        /// </summary>
        public static RensarenWorldManager Instance { get; private set; }

        /// <summary>
        /// Null until a city is loaded; IsWorldActive, IsInSafeZoneNow and TriggerRegionViewBanner
        /// all treat null as no active world.
        /// </summary>
        public RensarenCityDef CurrentCity { get; private set; }
        public RensarenWorldNavGrid ActiveNavGrid { get; private set; }
        public RensarenPlayerStats Stats { get; private set; }
        public RensarenCombatSystem Combat { get; private set; }
        public RensarenPlayerController PlayerCtrl { get; private set; }
        public RensarenCompanionController CompanionCtrl { get; private set; }
        public RensarenJobTradeSystem JobTrade { get; private set; }
        public RensarenRemotePlayerManager RemotePlayers { get; private set; }
        public RensarenWorldCamera WorldCam { get; private set; }
        public Canvas WorldHudCanvas { get; private set; }

        /// <summary>World-space UI root that receives all player nameplates.
        /// Each child GameObject will thus have local space exactly matching world scale.</summary>
        public Transform WorldNameplateLayer { get; private set; }
        public RensarenWorldHudUI Hud { get; private set; }

        public const int MaxInventorySlots = 32;
        public const int MaxPetInventorySlots = 28;
        private static Dictionary<string, RensarenPk2AlchemyMaterialEntry> _pk2AlchemyMaterials;
        public const int QuickSlotsPerRow = 4;
        public const int QuickSkillSlotsPerPage = 8;
        public const int QuickItemSlotsPerPage = 4;
        /// <summary>
        /// Twelve slots per page, made of QuickSkillSlotsPerPage (8) plus QuickItemSlotsPerPage
        /// (4).
        /// </summary>
        public const int QuickSlotsPerPage = 12;
        public const int QuickSlotsLayoutVersionCurrent = 1204;
        /// <summary>
        /// Matches three pages of QuickSlotsPerPage: 3 × 12 = 36 slots, indexed 0 to 35.
        /// </summary>
        public const int MaxQuickSlotIndex = 35;

        // ─── Teleport return scroll ──────────────────────────────────────────
        public bool IsCastingReturn { get; private set; }
        /// <summary>
        /// While a return cast runs, TryGetItemCooldown shows these values on return-group slots
        /// instead of the stored item cooldown.
        /// </summary>
        public float ReturnCastRemaining { get; private set; }
        public float ReturnCastDuration { get; private set; }

        /// <summary>Global cast bar for COS summon/unsummon — player stands still and completes channeling.</summary>
        public bool IsCastingCos { get; private set; }
        /// <summary>
        /// Counts down toward zero during a COS cast; CosCastElapsed is derived as duration minus
        /// this value.
        /// </summary>
        public float CosCastRemaining { get; private set; }
        public float CosCastDuration { get; private set; }
        /// <summary>Elapsed seconds inside the current COS cast (0 when idle). Used for the cast bar UI.</summary>
        public float CosCastElapsed => IsCastingCos
            ? Mathf.Max(0f, CosCastDuration - CosCastRemaining)
            : 0f;
        /// <summary>True when the pending COS cast will unsummon on completion; false when summoning Gorib.</summary>
        public bool IsCosCastUnsummon => IsCastingCos && _pendingCosUnsummon;
        /// <summary>
        /// Item definition captured when the COS cast starts, kept until the cast completes or is
        /// cancelled.
        /// </summary>
        private RensarenGameItemDef _pendingCosDef;
        /// <summary>
        /// Read through IsCosCastUnsummon; it only matters while IsCastingCos is true.
        /// </summary>
        private bool _pendingCosUnsummon;
        private GameObject _activeCosCastVfx;

        // ─── Combat lock-out ────────────────────────────────────────────────
        public bool IsInSafeZoneNow => CurrentCity != null
            && _playerGo != null
            && RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, _playerGo.transform.position);

        /// <summary>
        /// The combat clock has three cases: 999 inside a safe zone, which pushes both lock timers
        /// to zero; 0 while in combat stance, which keeps the lock full; otherwise the time since
        /// the later of the last activity and the last damage.
        /// </summary>
        public float SecondsSinceLastCombat
        {
            get
            {
                if (IsInSafeZoneNow) return 999f; // No expiring timer inside safe zones
                // If in combat stance (autoformance locked), report 0 so UI shows solid red stance color
                if (Combat != null && Combat.IsInCombatStance) return 0f;
                // Example: activity at t=100, damage at t=105, now t=112 gives 112 − 105 = 7
                // seconds.
                return Mathf.Max(0f, Time.time - Mathf.Max(_lastCombatActivityTime, _lastDamageTakenTime));
            }
        }

        /// <summary>
        /// Unlike SecondsSinceLastCombat, combat stance does not force this to 0; only the safe
        /// zone overrides it.
        /// </summary>
        public float SecondsSinceLastDamageTaken
        {
            get
            {
                if (IsInSafeZoneNow) return 999f;
                return Mathf.Max(0f, Time.time - _lastDamageTakenTime);
            }
        }

        /// <summary>
        /// Example: 7 seconds since combat gives 20 − 7 = 13 seconds of lock; 25 seconds gives 0,
        /// because of the clamp.
        /// </summary>
        public float CombatLockRemaining
        {
            get
            {
                if (IsInSafeZoneNow) return 0f;
                const float COMBAT_LOCK_SECONDS = 20f;
                return Mathf.Max(0f, COMBAT_LOCK_SECONDS - SecondsSinceLastCombat);
            }
        }

        /// <summary>
        /// Same clock as CombatLockRemaining with one extra second, so 7 seconds since combat
        /// leaves 14 seconds before transport is allowed.
        /// </summary>
        public float TransportCombatLockRemaining
        {
            get
            {
                if (IsInSafeZoneNow) return 0f;
                const float TRANSPORT_COMBAT_LOCK_SECONDS = 21f; // 20s lock plus 1s channel start
                return Mathf.Max(0f, TRANSPORT_COMBAT_LOCK_SECONDS - SecondsSinceLastCombat);
            }
        }

        /// <summary>
        /// Counts down to zero from the end time set by ActivateReviveUntouchable.
        /// </summary>
        public float ReviveUntouchableRemaining => Mathf.Max(0f, _reviveUntouchableUntil - Time.time);
        /// <summary>
        /// The 0.02 s margin stops a frame-sized leftover from counting as still untouchable.
        /// </summary>
        public bool IsReviveUntouchable => ReviveUntouchableRemaining > 0.02f;

        /// <summary>
        /// Applies only while a job suit id above zero is equipped. Example: equipped at t=50, now
        /// t=53 gives 10 − 3 = 7 seconds locked.
        /// </summary>
        public float JobSuitActivationLockRemaining
        {
            get
            {
                if (Stats?.CharData == null || Stats.CharData.jobSuitId <= 0) return 0f;
                const float LOCK_SEC = 10f;
                return Mathf.Max(0f, LOCK_SEC - (Time.time - _jobSuitEquippedAt));
            }
        }

        public bool IsJobSuitActivationLocked => JobSuitActivationLockRemaining > 0.02f;

        /// <summary>
        /// Set to true whenever untouchability is activated; nothing shown here clears it.
        /// </summary>
        private bool _wasReviveUntouchable;
        /// <summary>
        /// Destroyed and cleared at the start of each ActivateReviveUntouchable call, so a repeat
        /// activation never leaves a stale effect object behind.
        /// </summary>
        private GameObject _untouchableVfxGo;
        /// <summary>
        /// Seconds left until the end time that NotifyAttackPetFatigue only ever extends; clamped
        /// at 0.
        /// </summary>
        public float AttackPetFatigueRemaining => Mathf.Max(0f, _attackPetFatigueUntil - Time.time);

        /// <summary>Records PvE activity; resets autoformance timer unless the zone starts disarmed.</summary>
        public void NotifyCombatActivity(bool tookDamage = false)
        {
            // Does nothing inside safe zones, so entering one never restarts the combat clock from
            // this path.
            if (IsInSafeZoneNow) return;
            _lastCombatActivityTime = Time.time;
            if (tookDamage) _lastDamageTakenTime = Time.time;
            Hud?.RequestStateIconsRefresh();
        }

        /// <summary>
        /// Has no safe-zone check, so damage taken anywhere refreshes both timestamps and
        /// interrupts casts.
        /// </summary>
        public void NotifyPlayerTookDamage(int dmg)
        {
            // Zero or negative damage is ignored entirely, so neither timers nor casts are
            // affected.
            if (dmg <= 0) return;
            _lastDamageTakenTime = Time.time;
            _lastCombatActivityTime = Time.time;
            // Cancels both channelled casts; the message strings go to the cancel routines.
            if (IsCastingCos)
                CancelCosCast("Bị gián đoạn triệu hồi thú do dính sát thương!");
            if (IsCastingReturn)
                CancelReturnCast("Bị gián đoạn sử dụng bùa dịch chuyển do dính sát thương!");
            Hud?.RequestStateIconsRefresh();
        }

        /// <summary>
        /// Setting both stamps to −999 makes the elapsed time huge, so both lock timers read 0;
        /// combat stance still makes SecondsSinceLastCombat report 0.
        /// </summary>
        public void ClearCombatLock()
        {
            _lastCombatActivityTime = -999f;
            _lastDamageTakenTime = -999f;
            Hud?.RequestStateIconsRefresh();
        }

        /// <summary>
        /// Max keeps the later end time. Example: ending at t=130, a 10-second call at t=100 would
        /// end at 110, so 130 is kept.
        /// </summary>
        public void NotifyAttackPetFatigue(float seconds = 30f)
        {
            _attackPetFatigueUntil = Mathf.Max(_attackPetFatigueUntil, Time.time + seconds);
            Hud?.RequestStateIconsRefresh();
        }

        public void ActivateReviveUntouchable(float seconds = 5f, bool isResurrection = true)
        {
            if (_playerGo == null) return;
            // Clamped so that 0.5 becomes 1 and 45 becomes 30.
            float effective = Mathf.Clamp(seconds, 1f, 30f);
            _reviveUntouchableUntil = Time.time + effective;
            _wasReviveUntouchable = true;
            // Revival also wipes the combat lock, so the player can act right away.
            ClearCombatLock();
            
            if (_untouchableVfxGo != null) {
                Destroy(_untouchableVfxGo);
                _untouchableVfxGo = null;
            }
            
            // Race value 1 selects the first effect path and a violet tint; any other race gets
            // the other path and a yellow tint. The effect is placed 2 units above the player and
            // parented to the player transform.
            if (isResurrection) {
                bool resRaceIsCh = Stats?.CharData != null && Stats.CharData.race == 1;
                string resEfpPath = resRaceIsCh ? "skill/europe/cleric_resurrection_rebirth_a.efp" : "skill/china/water_resurrection_effect_a.efp";
                Color resCol = resRaceIsCh ? new Color(0.75f, 0.52f, 1f) : new Color(1f, 0.92f, 0.45f);
                RensarenEfpRuntime.SpawnPhaseEfp(resEfpPath, _playerGo.transform.position + Vector3.up * 2.0f, Quaternion.identity, resCol, 2.2f, _playerGo.transform);
            }

            Vector3 safeP = _playerGo.transform.position;
            // Clears aggro on living, non-unique mobs within 120 units; unique bosses and mobs
            // farther away keep their targets.
            for (int i = 0; i < ActiveMobs.Count; i++)
            {
                RensarenMonsterAI m = ActiveMobs[i];
                if (m != null && !m.IsDead && !m.IsUniqueBoss && Vector3.Distance(safeP, m.transform.position) <= 120f)
                {
                    m.ClearAggro();
                }
            }
            Hud?.RequestStateIconsRefresh();
        }

        /// <summary>Notice line for unique boss appearance (maps typical respawn MOB codes to a clear place hint).</summary>
        public static string FormatUniqueAppearNotice(RensarenMobDef d)
        {
            // A null definition returns an empty string; a null code is treated as empty, so it
            // falls through to the name-based line.
            if (d == null) return "";
            // Upper-casing once lets each Contains check match any casing; the first matching
            // branch wins.
            string codeU = (d.code ?? "").ToUpperInvariant();
            if (codeU.Contains("TIGERGIRL") || codeU.Contains("TIGER_GIRL"))
                return "Hổ Tinh Nữ Chúa xuất hiện ở Hổ Huyệt Sơn";
            if (codeU.Contains("URUCHI") || codeU.Contains("URRUCHI"))
                return "Ô Lỗ Tề từ Tháp Lý Mộc đã xuất hiện";
            if (codeU.Contains("ISYUTARU") || codeU.Contains("IYUTARU"))
                return "Băng Chúa Nhi xuất hiện ở Karakoram";
            if (codeU.Contains("LORD_YARKAN") || codeU.Contains("BONELORD") || codeU.Contains("YARKAN"))
                return "Chúa tể Yarkan xuất hiện ở Taklamakan";
            if (codeU.Contains("TAHOMET") || codeU.Contains("DEMON_SHAITAN"))
                return "Sa Y Thần xuất hiện ở Lạc Khắc Sơn";
            // The fallback wraps the mob's display name in brackets.
            return "[" + d.name + "] đã xuất hiện";
        }

        public void TriggerRegionViewBanner(string overrideSubZone = null)
        {
            // Needs a city, a player and a HUD; if any is missing, no banner is shown.
            if (CurrentCity == null || _playerGo == null || Hud == null) return;
            Vector3 pos = _playerGo.transform.position;
            bool isSafe = RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, pos);
            // A non-empty override wins over the tracked sub-zone name.
            string subZone = !string.IsNullOrEmpty(overrideSubZone) ? overrideSubZone : _currentSubZoneName;
            // In a safe zone the title is the city name; outside, it is the sub-zone, or a
            // prefixed city name when no sub-zone is known.
            string regionName = isSafe ? CurrentCity.name : (!string.IsNullOrEmpty(subZone) ? subZone : "Vùng Ngoại Ô " + CurrentCity.name);
            // City id 75 uses its own status text when outside the safe area; the safe-zone text
            // takes priority over it.
            string status = isSafe 
                ? "Khu vực An Toàn — Không thể tấn công • Có thể mặc đồ nghề & triệu hồi thú ngay"
                : (CurrentCity.id == 75 ? "Sào Huyệt Đạo Tặc — Khu vực chợ đen tiêu thụ hàng cướp" : "Khu vực Giao Tranh — Quái vật & Đạo Tặc có thể tấn công!");
            // City id 75 always gets its own subtitle. Otherwise the recommended level comes from
            // a fixed id table: 1→1, 2→20, 5→45, 25→25, 20→1, any other id→70. For example, id 5
            // outside the safe zone shows "Lv.45+".
            string sub = CurrentCity.id == 75 ? "Làng Đạo Tặc • Chỉ Đạo Tặc được phép giao dịch hàng cướp" : (isSafe ? $"Thành phố {CurrentCity.name} • Khu vực bảo vệ tuyệt đối" : $"Vùng đất {CurrentCity.name} • Cấp đề xuất: Lv.{Mathf.Max(1, (CurrentCity.id == 1 ? 1 : CurrentCity.id == 2 ? 20 : CurrentCity.id == 5 ? 45 : CurrentCity.id == 25 ? 25 : CurrentCity.id == 20 ? 1 : 70))}+");
            
            Hud.ShowRegionViewBanner(regionName, status, sub);
        }

        public RensarenWorldLootDrop SpawnTradeCargoDropOnGround(Vector3 center, RensarenGameItemDef def, int qty, int originCityId, int unitPrice, bool isStolen)
        {
            // Returns null for a missing definition or a quantity of zero or less, so nothing is
            // spawned or registered.
            if (def == null || qty <= 0) return null;
            // Parents under the entity root when it exists, otherwise under this manager.
            Transform parent = _worldEntitiesRoot != null ? _worldEntitiesRoot.transform : transform;
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            float dist = UnityEngine.Random.Range(6f, 14f);
            // Picks a random point on a ring 6 to 14 units from the center. Example: angle 0 and
            // distance 10 give center + (10, 0, 0).
            Vector3 cargoPos = center + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
            // The height is resampled at the new XZ, with the center height passed as the
            // reference.
            cargoPos.y = SampleTerrainY(cargoPos, center.y);
            var drop = RensarenWorldLootDrop.SpawnTradePackDrop(parent, cargoPos, def, qty, originCityId, unitPrice, isStolen, center);
            // Only a successfully spawned drop is added to ActiveLootDrops.
            if (drop != null) ActiveLootDrops.Add(drop);
            return drop;
        }

        // ─── Runtime state ────────────────────────────────────────────────────
        private GameObject _worldEntitiesRoot;
        /// <summary>
        /// Null means no world: IsWorldActive is false and most player-dependent methods return
        /// early.
        /// </summary>
        private GameObject _playerGo;
        private bool _isTeleporting;
        private bool _inFieldZone;
        private float _saveTimer;
        private float _streamPollAt;
        private Coroutine _deferredEntityCo;

        /// <summary>
        /// Return-cast state is captured at cast start and read when the cast completes.
        /// </summary>
        private int _returnItemId;
        /// <summary>
        /// Exposed through IsCastingInstantReturn; it only counts while a return cast is active.
        /// </summary>
        private bool _returnIsInstant;
        private bool _returnIsReverse = false;
        private bool _returnIsThiefDen = false;
        /// <summary>
        /// Target city and position for the reverse-return variant, used only when _returnIsReverse
        /// is set.
        /// </summary>
        private int _reverseTargetCityId = 0;
        private Vector3 _reverseTargetPos = Vector3.zero;
        private GameObject _activeReturnScrollVfx;

        public bool IsWorldActive => _playerGo != null && CurrentCity != null;
        public bool IsTeleporting => _isTeleporting;
        public GameObject PlayerGo => _playerGo;
        public string CurrentSubZoneName => _currentSubZoneName;
        public bool IsCastingInstantReturn => IsCastingReturn && _returnIsInstant;
        public bool IsCastingThiefDenReturn => IsCastingReturn && _returnIsThiefDen;
        /// <summary>
        /// Measured from a stored start time, unlike CosCastElapsed, which is derived from duration
        /// minus remaining.
        /// </summary>
        public float ReturnCastElapsed => IsCastingReturn
            ? Mathf.Max(0f, Time.time - _returnCastStartedAt)
            : 0f;

        /// <summary>RENSAREN-style shared item cooldown key for on-screen quickslot vs inventory.
        /// raceOverride: -1 = Instance.Stats (in-world); 0 = EU; 1 = CH (menu / offline preview).</summary>
        public static string GetItemCooldownGroup(RensarenGameItemDef def, out float durationSec, int raceOverride = -1)
        {
            // Starts at 1 second. A null definition returns an empty group, which
            // StartItemCooldown and TryGetItemCooldown treat as having no cooldown.
            durationSec = 1f;
            if (def == null) return "";

            // The race comes from the override when it is 0 or above, otherwise from live stats,
            // otherwise defaults to 0; only race 1 sets forceCh.
            bool forceCh = (raceOverride >= 0
                ? raceOverride
                : (Instance?.Stats?.CharData != null ? Instance.Stats.CharData.race : 0)) == 1;
            // Bad-status extra time is added only for the in-world call with live stats, never for
            // menu previews using an override.
            bool useLiveStats = raceOverride < 0 && Instance?.Stats != null;

            string code = def.code ?? "";

            // Return scrolls (classic 3s)
            if (def.subType == "return" || code.IndexOf("RETURN", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                durationSec = 3f;
                return "return";
            }

            // Speed pills / cola → Drug timer (1s)
            if (def.subType == "speed" || code.IndexOf("SPEED", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("DRUG", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                durationSec = 1f;
                return "speed";
            }

            // Alchemy Detect / Monster Radar — independent 1s cooldown
            if (code.IndexOf("DETECT", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                durationSec = 1f;
                return "detect";
            }

            // Pet consumables
            if (def.subType == "pet_revive" || code.IndexOf("COS_P_REVIVAL", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                durationSec = 1f;
                return "pet_revive";
            }
            if (def.subType == "pet_hp" || code.IndexOf("COS_P_RECOVERY", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("COS_C_RECOVERY", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("ETC_COS_HP_POTION", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                durationSec = 1f;
                return "pet_hp";
            }
            if (def.subType == "pet_food" || code.IndexOf("HGP_POTION", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                durationSec = 1f;
                return "pet_food";
            }
            if (def.subType == "pet_cure" || code.IndexOf("COS_P_CURE", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                durationSec = 1f;
                return "pet_cure";
            }

            // Cure pills: super = 2s, purify-all = 1s, random cure = 20s.
            if (def.subType == "pill" || code.IndexOf("CURE_ALL", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("CURE_RANDOM", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("CURE_SUPER", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // CURE_SUPER is tested before CURE_ALL. A pill with neither code, matched only by
                // subType, falls into the 20-second random group.
                if (code.IndexOf("CURE_SUPER", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    durationSec = 2f;
                    return "pill_super";
                }
                bool curePurify = code.IndexOf("CURE_ALL", StringComparison.OrdinalIgnoreCase) >= 0;
                durationSec = curePurify ? 1f : 20f;
                return curePurify ? "pill_all" : "pill_rand";
            }

            // HP / MP / vigor potions

            float baseSpotDur = (code.IndexOf("_SPOTION", StringComparison.OrdinalIgnoreCase) >= 0 || def.hpRestorePct > 0 || def.mpRestorePct > 0)
                ? 4f // High-tier potion (Knight's Elixir HP %, MP %, STR, INT, etc.) -> 4s
                : (forceCh ? 15f : 1f); // European potions -> 1s, Chinese potions -> 15s

            // Also matches any item restoring both HP and MP, by flat or percentage amount,
            // regardless of its code.
            if (def.subType == "vigor" || code.IndexOf("ALL_POTION", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("ALL_SPOTION", StringComparison.OrdinalIgnoreCase) >= 0
                || ((def.hpRestore > 0 || def.hpRestorePct > 0) && (def.mpRestore > 0 || def.mpRestorePct > 0)))
            {
                durationSec = baseSpotDur;
                return "vigor";
            }
            if (def.subType == "hp" || code.IndexOf("HP_POTION", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("HP_SPOTION", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // Combust or disease adds 4 seconds. Example: a race-1 plain HP potion while
                // combusted gives 15 + 4 = 19 seconds.
                float hpExtra = (useLiveStats && (Instance.Stats.HasBadStatus("combust") || Instance.Stats.HasBadStatus("disease"))) ? 4f : 0f;
                durationSec = baseSpotDur + hpExtra;
                return "hp";
            }
            if (def.subType == "mp" || code.IndexOf("MP_POTION", StringComparison.OrdinalIgnoreCase) >= 0
                || code.IndexOf("MP_SPOTION", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // For MP the extra 4 seconds comes from combust or panic instead of disease.
                float mpExtra = (useLiveStats && (Instance.Stats.HasBadStatus("combust") || Instance.Stats.HasBadStatus("panic"))) ? 4f : 0f;
                durationSec = baseSpotDur + mpExtra;
                return "mp";
            }

            // Unknown consumable — short item spam guard
            durationSec = 1f;
            // Each unknown item gets its own key, so item id 512 becomes "item_512" and shares no
            // cooldown with others.
            return $"item_{def.id}";
        }

        private void QueuePotionHoT(bool isHp, float remainingAmount, int remainingTicks, float intervalSec)
        {
            // Ignores zero ticks or a negligible total, so no entry with a zero or near-zero
            // per-tick amount is created.
            if (remainingTicks <= 0 || remainingAmount <= 0.1f) return;

            // Remove existing HoT of same type (e.g. stacking multiple HP potions, last one overrides)
            for (int i = _activePotionHoTs.Count - 1; i >= 0; i--)
            {
                if (_activePotionHoTs[i].isHp == isHp)
                    _activePotionHoTs.RemoveAt(i);
            }

            // Example: 300 over 5 ticks at a 1-second interval heals 60 per tick, with the first
            // tick 1 second after queueing.
            float perTick = remainingAmount / remainingTicks;
            _activePotionHoTs.Add(new ActivePotionHoT
            {
                isHp = isHp,
                perTick = perTick,
                ticksLeft = remainingTicks,
                interval = Mathf.Max(0.2f, intervalSec),
                nextTickAt = Time.time + Mathf.Max(0.2f, intervalSec),
            });
        }

        private void TickActivePotionHoT(float dt)
        {
            // With no entries or no stats, nothing ticks; death additionally discards every
            // pending entry.
            if (_activePotionHoTs.Count == 0 || Stats == null || Stats.CharData == null || Stats.IsDead)
            {
                if (Stats != null && Stats.IsDead && _activePotionHoTs.Count > 0)
                    _activePotionHoTs.Clear();
                return;
            }

            var ch = Stats.CharData;
            float now = Time.time;
            bool changed = false;

            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = _activePotionHoTs.Count - 1; i >= 0; i--)
            {
                var hot = _activePotionHoTs[i];
                if (now < hot.nextTickAt) continue;

                // Apply one tick
                if (hot.isHp)
                {
                    // Combust halves each HP tick. Under zombie no HP is added, yet the tick is
                    // still used up below.
                    float tickAmt = Stats.HasBadStatus("combust") ? hot.perTick * 0.5f : hot.perTick;
                    if (!Stats.HasBadStatus("zombie"))
                        ch.hp = Mathf.Min(ch.maxHp, ch.hp + tickAmt);
                }
                else
                {
                    // Both MP and HP are capped at their maximum.
                    ch.mp = Mathf.Min(ch.maxMp, ch.mp + hot.perTick);
                }
                changed = true;

                hot.ticksLeft--;
                if (hot.ticksLeft <= 0)
                {
                    _activePotionHoTs.RemoveAt(i);
                }
                else
                {
                    // The next tick is scheduled from the current time, so a late frame pushes the
                    // rest of the schedule back rather than catching up.
                    hot.nextTickAt = now + hot.interval;
                    // The updated tick count and time must be stored back at the same index to
                    // persist.
                    _activePotionHoTs[i] = hot;
                }
            }

            if (changed)
            {
                // The HUD is refreshed only when at least one tick was applied this frame.
                Hud?.RefreshPlayerMiniInfo();
            }
        }

        private void StartItemCooldown(string group, float durationSec)
        {
            // Empty groups and durations of 0.01 seconds or less are ignored.
            if (string.IsNullOrEmpty(group) || durationSec <= 0.01f) return;
            // Overwrites any existing entry for the group, so a new use replaces the old ready
            // time even when the old one was later.
            _itemCooldowns[group] = (Time.time + durationSec, durationSec);
        }

        /// <summary>Remaining seconds & total for the slot overlay; shows return cast while active.</summary>
        public bool TryGetItemCooldown(RensarenGameItemDef def, out float remaining, out float total)
        {
            remaining = 0f;
            total = 0f;
            if (def == null) return false;

            // Uses live stats, so bad-status extras and the race-based potion timing match what
            // StartItemCooldown was given.
            string group = GetItemCooldownGroup(def, out float _, raceOverride: -1);

            // A running return cast takes over every return-group slot, showing the channel time
            // rather than the stored cooldown.
            if (group == "return" && IsCastingReturn && ReturnCastRemaining > 0.001f)
            {
                remaining = ReturnCastRemaining;
                total = Mathf.Max(0.1f, ReturnCastDuration);
                return true;
            }

            if (!string.IsNullOrEmpty(group) && _itemCooldowns.TryGetValue(group, out (float readyAt, float totalSec) cd))
            {
                remaining = Mathf.Max(0f, cd.readyAt - Time.time);
                if (remaining > 0.001f)
                {
                    // Total is at least the remaining time, so the overlay fraction
                    // remaining/total never exceeds 1.
                    total = Mathf.Max(remaining, cd.totalSec);
                    return true;
                }
            }
            return false;
        }

        // ─── Boot sequence ────────────────────────────────────────────────────
        private void Awake()
        {
            // A second manager removes its whole GameObject and leaves Instance unchanged.
            if (Instance != null && Instance != this) { Destroy(gameObject); return; }
            Instance = this;
        }

        // ─── Wall/Obstacle guard ─────────────────────────────────────────────

        /// <summary>Walkable paths & bridges use bricks/walls — never treat as peddler/NPC blockers.</summary>
        public static bool IsBridgeOrWalkwayCollider(Collider col)
        {
            if (col == null) return false;
            Transform t = col.transform;
            // Checks the collider's own transform and up to two parents; empty names are skipped
            // and the first level with any match decides.
            for (int depth = 0; depth < 3 && t != null; depth++, t = t.parent)
            {
                string nm = t.name;
                if (string.IsNullOrEmpty(nm)) continue;
                // Castle/fort walls, private shops facades and wagon awnings often sit beside bridges — never treat as crossable deck.
                if (nm.IndexOf("wall", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (nm.IndexOf("bottle", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (nm.IndexOf("wagon", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (nm.IndexOf("private", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (nm.IndexOf("support", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (nm.IndexOf("portal", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (nm.IndexOf("transport", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (nm.IndexOf("trunkcollider", StringComparison.OrdinalIgnoreCase) >= 0) return false;

                // The keyword list is broad and substring-based, so names containing "step",
                // "arch", "ship" or "brg" all count as walkways.
                if (nm.IndexOf("bridge", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                // Truncated names: X_BRDGP01, naru bridges, _brdg props
                if (nm.IndexOf("brdg", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("brig", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("brg", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("brid", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("pier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("dock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("ferry", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("naru", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("wharf", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("ship", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("boat", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("stair", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("step", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("arch", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// European & generic scenery: trunks/stumps/palms → block like Chinese trees.
        /// Skip "bridgetree" and "street" names.
        /// </summary>
        private static bool IsTreePropName(string n)
        {
            if (string.IsNullOrEmpty(n)) return false;
            // Exclusions come first, so "streettree" returns false while "pine_01" returns true.
            if (n.IndexOf("bridgetree", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            if (n.IndexOf("street", StringComparison.OrdinalIgnoreCase) >= 0) return false;
            return n.IndexOf("tree", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("pine", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("palm", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("willow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("bamboo", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("trunk", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("cypress", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("poplar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("cedar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("cactus", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Static solids that must NOT be passable by walking chains.</summary>
        public static bool IsNonWalkableObstaclePropName(Collider col)
        {
            // Triggers and objects whose own name starts with "Region_" are never obstacles;
            // walkway names checked next override any prop keyword.
            if (col == null || col.isTrigger) return false;
            if (col.gameObject.name.StartsWith("Region_", StringComparison.Ordinal)) return false;
            if (IsBridgeOrWalkwayCollider(col)) return false;

            Transform t = col.transform;
            // Scans the same three levels as the walkway check, blocking on trunk colliders, tree
            // names or any listed prop keyword.
            for (int depth = 0; depth < 3 && t != null; depth++, t = t.parent)
            {
                string nm = t.name;
                if (string.IsNullOrEmpty(nm)) continue;

                // Any *trunkcollider* mesh blocks.
                if (nm.IndexOf("trunkcollider", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;

                if (IsTreePropName(nm)) return true;

                if (nm.IndexOf("rock", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("boulder", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("pebble", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("statue", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("tomb", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("grave", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("lantern", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("lamp", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("streetlight", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("stall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("tent", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("cart", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("wagon", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("barrel", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("crate", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("fence", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("railing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("parapet", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("pillar", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("column", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("roof", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("banner", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    nm.IndexOf("brazier", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Entire capsule column must be clear of ceilings, overpasses and portal lintels.</summary>
        private static bool HasWalkableHeadroom(Vector3 surfacePoint, float requiredClearHeight = 9.5f)
        {
            // Casts straight up from 1.4 above the surface for the requested height, covering up
            // to 10.9 units by default; hits beyond the buffer's length are not returned.
            int n = Physics.RaycastNonAlloc(
                surfacePoint + Vector3.up * 1.4f,
                Vector3.up,
                _wmHeadroomRayBuf,
                requiredClearHeight);

            for (int i = 0; i < n; i++)
            {
                var h = _wmHeadroomRayBuf[i];
                // Triggers and anything belonging to the player, mobs, NPCs, companions or loot
                // are ignored; any other hit means the column is blocked.
                if (h.collider == null || h.collider.isTrigger) continue;
                if (h.collider.GetComponentInParent<RensarenPlayerController>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenCompanionActorMarker>() != null) continue;
                if (h.collider.GetComponentInParent<RensarenWorldLootDrop>() != null) continue;
                return false;
            }
            return true;
        }

        /// <summary>Legit walkway / slab the entity may step onto?</summary>
        public static bool CanStepOntoWalkableLip(RaycastHit h, Vector3 refPos, float maxLipHeight = 3.2f)
        {
            // The checks run in order: a trigger fails, a "Region_" name or walkway passes with no
            // height limit, and an obstacle prop fails.
            if (h.collider == null || h.collider.isTrigger) return false;
            if (h.collider.name.StartsWith("Region_", StringComparison.Ordinal)) return true;
            if (IsBridgeOrWalkwayCollider(h.collider)) return true;
            if (IsNonWalkableObstaclePropName(h.collider)) return false;
            // Any non-prop surface with walkable normal can be treated like a slab.
            if (h.normal.y < 0.72f) return false;

            // Example: with reference y 10 and the default 3.2 lip, a hit at 12.5 passes and one
            // at 13.5 fails.
            return h.point.y <= refPos.y + maxLipHeight;
        }

        /// <summary>Ray ground height at XZ (reject trunk-meshed hits / props).</summary>
        public static bool TrySampleEntityWalkableGroundY(Vector3 nextXZ, float refY, out float outY,
            float maxStepUp = 10.5f, float maxDrop = 28f)
            => TrySampleEntityWalkableGroundY(nextXZ, refY, out outY, out _,
                maxStepUp, maxDrop);
    }
}

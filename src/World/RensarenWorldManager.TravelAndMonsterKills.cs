/*
 * Handles three flows on the world manager: travel by gate or ferry, the rewards for killing a
 * monster, and quest acceptance with NPC quest badges. TravelByFerryDock turns a dock into a city
 * id, a landing point and a toast, then hands off to TeleportToCity. TeleportToCity charges the
 * fee and either warps inside the current city through SameCityWarpRoutine or loads another city,
 * normally through the game flow manager's transition. OnMonsterKilled grants experience, pet
 * experience and Berserk points, spawns loot around the corpse and advances kill quests. The quest
 * methods share the character's quest list, where state 1 means in progress and state 2 means
 * ready to hand in.
 */
using System;
using System.Collections;
using UnityEngine;
using RENSAREN.Data;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        // --------------------------------------------------------
        // 1. Chức năng Dịch Chuyển Cổng và Phà (/gate & /ferry)
        // --------------------------------------------------------
        public bool TravelByFerryDock(RensarenFerryDockDef srcDock, RensarenFerryDockDef dstDock, int fee, int minLevel = 0)
        {
            // Rejects the trip when there is no destination, no character data, or a warp is
            // already under way; the same guards are repeated in TeleportToCity, which does the
            // real work.
            if (dstDock == null || Stats?.CharData == null || _isTeleporting)
                return false;

            // Không kích hoạt dịch chuyển trực tiếp khi Game Flow Manager đang chuyển cảnh
            RENSAREN.Outer.RensarenGameFlowManager flow = RENSAREN.Outer.RensarenGameFlowManager.Instance;
            if (flow != null && flow.IsTransitioning)
                return false;

            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            // Yêu cầu cấp độ thuyền/buồm
            if (minLevel > 0 && Stats.CharData.level < minLevel)
            {
                // The level and gold checks here exist only to show dock-specific messages.
                // TeleportToCity checks both again with the same values, and the fee is deducted
                // only there.
                RensarenAudioManager.Instance?.PlayUiError();
                Hud?.ShowToast($"Yêu cầu Cấp {minLevel} trở lên để đi chuyến tới {dstDock.name}!", true);
                return false;
            }

            // Trừ Vàng
            if (fee > 0 && Stats.CharData.gold < fee)
            {
                RensarenAudioManager.Instance?.PlayUiError();
                Hud?.ShowToast($"Cần {fee:N0} Vàng để mua vé tới {dstDock.name}!", true);
                return false;
            }

            // Lấy thành phố tương ứng với Bến cảng để cập nhật CurrentCity
            int cityId = dstDock.primaryCityId;
            // Uses the dock's own landing point when primaryPos has at least three values; for
            // example {10, 2, -5} becomes (10, 2, -5). Otherwise it falls back to the starter
            // spawn of the dock's primary city.
            Vector3 landingPos = (dstDock.primaryPos != null && dstDock.primaryPos.Length >= 3)
                ? new Vector3(dstDock.primaryPos[0], dstDock.primaryPos[1], dstDock.primaryPos[2])
                : RensarenWorldDatabase.GetCityStarterSpawn(db.GetCity(cityId));

            // Picks the transport name from dock.kind: "flyship" and "harbor" get their own names,
            // and any other value, including null, gets the boat name.
            string dockKindName = dstDock.kind == "flyship" ? "phi thuyền" : (dstDock.kind == "harbor" ? "tàu viễn dương" : "đò/thuyền");
            // The toast mentions the pack animal only when the companion controller reports a
            // transport pet.
            string transportToast = (CompanionCtrl != null && CompanionCtrl.HasTransportPet)
                ? $"Đã cập bến [{dstDock.name}] bằng {dockKindName} cùng Thú Thồ Hàng!"
                : $"Đã cập bến [{dstDock.name}] bằng {dockKindName}!";

            // Passing fee and minLevel on lets TeleportToCity do the one gold deduction; the last
            // argument, 0, means no mob is focused after landing.
            return TeleportToCity(cityId, fee, minLevel, landingPos, transportToast, 0);
        }

        /// <summary>
        /// Validates the destination and the character, charges the fee, then starts either a
        /// same-city warp or a city change. It returns true as soon as the transition has been
        /// started, not when it finishes.
        /// </summary>
        public bool TeleportToCity(int targetCityId, int fee = 0, int minLevel = 0, Vector3? customLandingPos = null, string customToast = null, int focusMobId = 0)
        {
            // _isTeleporting is set by SameCityWarpRoutine, so a second request during a same-city
            // warp is refused here.
            if (Stats?.CharData == null || _isTeleporting)
                return false;

            // Không kích hoạt dịch chuyển trực tiếp khi Game Flow Manager đang chuyển cảnh
            RENSAREN.Outer.RensarenGameFlowManager flow = RENSAREN.Outer.RensarenGameFlowManager.Instance;
            if (flow != null && flow.IsTransitioning)
                return false;

            // Kiểm tra khu vực bị khóa theo phiên bản
            if (!RensarenWorldDatabase.IsCityAllowed(targetCityId))
            {
                RensarenAudioManager.Instance?.PlayUiError();
                Hud?.ShowToast($"Khu vực này chưa mở trong phiên bản Cap {80}!", true);
                return false;
            }

            // The city must pass IsCityAllowed before it is looked up, and an unknown id ends the
            // call silently without any toast.
            RensarenCityDef dst = RensarenWorldDatabase.Instance.GetCity(targetCityId);
            if (dst == null) return false;

            // Kiểm tra điều kiện level
            if (minLevel > 0 && Stats.CharData.level < minLevel)
            {
                RensarenAudioManager.Instance?.PlayUiError();
                Hud?.ShowToast($"Yêu cầu Cấp {minLevel} trở lên để dịch chuyển tới {dst.name}!", true);
                return false;
            }

            // Kiểm tra & trừ Vàng
            if (fee > 0 && Stats.CharData.gold < fee)
            {
                RensarenAudioManager.Instance?.PlayUiError();
                Hud?.ShowToast($"Cần {fee:N0} Vàng để dùng Cổng Dịch Chuyển!", true);
                return false;
            }

            // The gold is deducted only after every check has passed, so a rejected request never
            // costs the player anything.
            if (fee > 0)
                Stats.CharData.gold -= fee;
            // Stops pending movement and the normal attack and closes open modals before the warp
            // begins, so none of them carries over to the new position.
            PlayerCtrl?.CancelMovement();
            Combat?.CancelNormalAttack();
            Hud?.CloseAllModals();

            // Hiệu ứng âm thanh Cổng dịch chuyển mờ ảo
            RensarenAudioManager.Instance?.PlayGateIn();

            // Spawn hiệu ứng Visual Effect ánh sáng tọa điểm
            SpawnConsumableCharacterVfx("system/item_returnscroll_use.efp", new UnityEngine.Color(0.48f, 0.9f, 1f), 1.4f, false);

            // customLandingPos takes priority, which is how ferry docks land at their own point
            // instead of the city's starter spawn.
            Vector3 targetSpawn = customLandingPos ?? RensarenWorldDatabase.GetCityStarterSpawn(dst);
            string toastMsg = !string.IsNullOrEmpty(customToast) ? customToast : ("Đã dịch chuyển tới " + dst.name + "!");

            // When the target is the city already loaded and a player object exists, no scene load
            // is needed and the player is only moved.
            if (CurrentCity != null && CurrentCity.id == dst.id && _playerGo != null)
            {
                // Khu vực tương tự (chung sân khấu): Kích hoạt tiệm biến mượt qua RensarenGameFlowManager
                if (flow != null)
                {
                    // The lambda hands back the warp routine. The onStatus callback from the flow
                    // manager is not used on this path, while the cross-city path forwards it to
                    // EnterCityAsync.
                    flow.RunAuthenticTeleportTransition(0, "", false, (onStatus) =>
                        SameCityWarpRoutine(targetSpawn, dst.spawnYaw, focusMobId, toastMsg)
                    );
                }
                else
                {
                    // Fallback tức thời nếu không có flow manager
                    TeleportToPositionInCurrentCity(targetSpawn, focusMobId, toastMsg);
                }
            }
            else
            {
                // Gọi dịch chuyển thành phố khác chìm dọn cảnh, chạy EnterCityAsync
                if (flow != null)
                {
                    // Race value 1 is passed to the transition as the isFemale flag.
                    bool isFemale = Stats?.CharData != null && Stats.CharData.race == 1;
                    flow.RunAuthenticTeleportTransition(dst.id, dst.name, isFemale, (onStatus) =>
                        EnterCityAsync(dst.id, targetSpawn, dst.spawnYaw, null, false, focusMobId, onStatus, toastMsg)
                    );
                }
                else
                {
                    // Fallback tức thời nếu không có flow manager
                    EnterCity(dst.id, targetSpawn, dst.spawnYaw, null, false, focusMobId);
                    // Without a flow manager the city is entered at once, so the position sync,
                    // save and toast happen here. On the flow path the toast text is handed to
                    // EnterCityAsync instead.
                    SyncCharWorldPos();
                    RensarenSaveProfileStore.Save();
                    Hud?.ShowToast(toastMsg, true);
                }
            }

            return true;
        }

        /// <summary>
        /// Runs inside the flow manager's teleport transition and moves the player within the
        /// current city. It waits one frame before the move and one frame after it.
        /// </summary>
        private IEnumerator SameCityWarpRoutine(Vector3 targetSpawn, float yawDeg, int focusMobId, string toastMsg)
        {
            // While this flag is set, TeleportToCity and TravelByFerryDock refuse new requests.
            _isTeleporting = true;
            try
            {
                yield return null; // Đợi một khung hình đồ họa để tiệm đen
                if (_playerGo != null && CurrentCity != null)
                {
                    TeleportToPositionInCurrentCity(targetSpawn, focusMobId, toastMsg);
                    // Sets the player's facing and the camera only when no mob is focused; with a
                    // focus id, the player stays as TeleportToPositionInCurrentCity left them.
                    if (focusMobId <= 0 && _playerGo != null)
                    {
                        _playerGo.transform.rotation = Quaternion.Euler(0f, yawDeg, 0f);
                        if (WorldCam != null)
                        {
                            // The camera yaw is set to the facing plus 180 degrees; for example, a
                            // spawn yaw of 90 gives a camera yaw of 270. SnapNow applies it
                            // without easing.
                            WorldCam.YawDeg = yawDeg + 180f;
                            WorldCam.SnapNow();
                        }
                    }
                }
                yield return null; // Đợi thêm một khung hình nữa trước khi sáng trở lại
            }
            finally
            {
                // The finally block clears the flag when the routine ends or an exception escapes
                // its body, so travel is not left blocked.
                _isTeleporting = false;
            }
        }

        // --------------------------------------------------------
        // 2. Hệ Thống Kinh Nghiệm, Tiêu Diệt Quái, Drop Đồ & Quest
        // --------------------------------------------------------
        public void OnMonsterKilled(RensarenMonsterAI mob)
        {
            // With no mob or no character data the kill is ignored entirely: no rewards, no drops
            // and no quest progress.
            if (mob == null || Stats == null || Stats.CharData == null) return;

            RensarenMobDef def = mob.Def;
            // Mobs with a job NPC role are also reported to the job trade system before any
            // rewards are given.
            if (mob.JobNpcRole > 0)
                JobTrade?.OnJobMobKilled(mob);

            long baseExp;
            int baseSpPts2, totalSpPts;
            // CalculateKillRewards produces the base experience and skill-experience values. The
            // class multipliers below apply on top of them, except for unique bosses.
            Stats.CalculateKillRewards(def, mob.IsUniqueBoss, out baseExp, out baseSpPts2, out totalSpPts);
            // Only the first matching flag applies, checked in this order: PartyGiant,
            // PartyChampion, Giant, SubBoss, Elite, Party, Champion. A plain mob keeps its base
            // values.
            if (!mob.IsUniqueBoss)
            {
                // Thưởng XP cao cho mục tiêu chính của đảng; giữ phó bản khó nhưng đã đồng bộ điểm SP Skill.
                if (mob.IsPartyGiant)
                {
                    // The (long) cast truncates the result. For example, baseExp 1000 and
                    // baseSpPts2 30 on a PartyGiant become 14000 and 300, and on a PartyChampion
                    // 8000 and 195.
                    baseExp = (long)(baseExp * 14.0);
                    baseSpPts2 = Mathf.RoundToInt(baseSpPts2 * 10f);
                }
                else if (mob.IsPartyChampion)
                {
                    baseExp = (long)(baseExp * 8.0);
                    baseSpPts2 = Mathf.RoundToInt(baseSpPts2 * 6.5f);
                }
                else if (mob.IsGiant)
                {
                    baseExp = (long)(baseExp * 6.0);
                    baseSpPts2 = Mathf.RoundToInt(baseSpPts2 * 5f);
                }
                else if (mob.IsSubBoss)
                {
                    baseExp = (long)(baseExp * 4.5);
                    baseSpPts2 = Mathf.RoundToInt(baseSpPts2 * 4f);
                }
                else if (mob.IsElite)
                {
                    baseExp = (long)(baseExp * 4.5);
                    baseSpPts2 = Mathf.RoundToInt(baseSpPts2 * 4f);
                }
                else if (mob.IsParty)
                {
                    baseExp = (long)(baseExp * 4.0);
                    baseSpPts2 = Mathf.RoundToInt(baseSpPts2 * 3.6f);
                }
                else if (mob.IsChampion)
                {
                    baseExp = (long)(baseExp * 2.0);
                    baseSpPts2 = Mathf.RoundToInt(baseSpPts2 * 2f);
                }
            }

            int spPts2;
            int spPtsEarned;
            // The adjusted values are granted here. They are also the ones shown in the system log
            // and passed to the orb effect; spPts2 decides which log line is written.
            Stats.AddRewards(baseExp, baseSpPts2, 0L, out spPts2, out spPtsEarned);
            int dockPassLevel;
            // Pet experience is kept in petExpPct on a scale of 10000 per level and is gained only
            // while an attack pet item is active.
            if (Stats.CharData.activeAttackPetItemId > 0)
            {
                int petLv = RensarenCompanionController.GetEffectiveAttackPetLevel(Stats.CharData);
                // The pet cannot level past the character's level, which is itself held between 1
                // and 80.
                int petMax = Mathf.Clamp(Mathf.Max(1, Stats.CharData.level), 1, 80);
                int petMobBonus = Mathf.Clamp((def.level - petLv) * 45, 0, 1800);
                // For example, a level-20 pet killing a level-25 normal mob with under 18000 max
                // HP gains 8*40 + 5*45 = 545. Mobs at or below the pet's level add no bonus, and
                // the bonus is capped at 1800.
                int petGain = 8 * (mob.IsUniqueBoss ? 300 : def.maxHp >= 18000 ? 85 : 40) + petMobBonus;
                int petTotal = Stats.CharData.petExpPct + petGain;
                // For example, 9800 + 545 = 10345 raises a pet at level 20 to level 21 and keeps
                // 345. The levels gained never pass the cap, and a pet already at the cap is held
                // at 9999.
                if (petTotal >= 10000 && petLv < petMax)
                {
                    int petOldLevel = petLv;
                    int petLevelsGained = Mathf.Min(petTotal / 10000, petMax - petLv);
                    Stats.CharData.petExpPct = petTotal % 10000;
                    Stats.CharData.attackPetLevel = petLv + petLevelsGained;
                    CompanionCtrl?.SpawnAttackPetLevelUpVfx();
                    CompanionCtrl?.OnAttackPetLevelChanged(petOldLevel, Stats.CharData.attackPetLevel);
                    Hud?.ShowToast($"Thú chiến đấu đã thăng lên Cấp {Stats.CharData.attackPetLevel}!", true);
                }
                else
                    Stats.CharData.petExpPct = petLv >= petMax ? 9999 : petTotal % 10000;
            }
            // Điểm Berserk: quái thường tăng nhanh, boss/vượt giới tăng vừa.
            dockPassLevel = mob.IsUniqueBoss ? 160 : mob.IsPartyGiant ? 100 : mob.IsGiant ? 85 : mob.IsPartyChampion ? 75 : (mob.IsElite || mob.IsSubBoss || mob.IsParty) ? 60 : mob.IsChampion ? 45 : 25;
            // Berserk points per kill, highest first: unique boss 160, PartyGiant 100, Giant 85,
            // PartyChampion 75, Elite/SubBoss/Party 60, Champion 45, any other mob 25. The same
            // amount is passed to the orb effect.
            Stats.AddBerserkPoints(dockPassLevel);

            // Tạo hiệu ứng bùng nổ các cụm Năng lượng Tâm thờ bay về phía nhân vật
            if (_playerGo != null)
            {
                // The orbs start above the corpse, higher for a unique boss, and fly to the
                // player's transform. They are skipped when there is no player object.
                RensarenVfxPlayer.SpawnKillSpiritOrbs(mob.transform.position + Vector3.up * (mob.IsUniqueBoss ? 14.0f : 8.5f), _playerGo.transform, baseExp, baseSpPts2, dockPassLevel, mob.IsUniqueBoss);
            }

            // In thông báo Log hệ thống
            if (spPts2 > 0)
                Hud?.AppendSystemLog($"Bạn nhận được {baseExp:N0} điểm kinh nghiệm, {baseSpPts2:N0} điểm kinh nghiệm kỹ năng <color=#ffe46b>(+{spPts2:N0} Điểm KN)</color>.", "#82dcff");
            else
                Hud?.AppendSystemLog($"Bạn nhận được {baseExp:N0} điểm kinh nghiệm và {baseSpPts2:N0} điểm kinh nghiệm kỹ năng.", "#82dcff");

            // ======================================================
            // Drop Loots: Vàng, Thuốc Hồi Máu/MP, Đồ Set Auto, Đá Luyện Khí
            // ======================================================
            Vector3 dropBase = mob.transform.position;
            // Drops are parented under the world entities root when it exists. Every spawned drop
            // is recorded in ActiveLootDrops.
            Transform dropRoot = _worldEntitiesRoot != null ? _worldEntitiesRoot.transform : null;
            // A random starting angle between 0 and 2π lets each kill scatter its loot in a
            // different direction.
            float baseAng = UnityEngine.Random.Range(0f, 6.2831855f);
            int dropSlot = 0;
            // Every drop in this kill takes the next slot, whatever its category. Slots turn 2.1
            // radians apart with a jitter of ±0.25, and the distance cycles 6.5, 8.9, 11.3, then
            // 6.5 again from slot 3.
            Vector3 NextDropSpot()
            {
                float ang = baseAng + dropSlot * 2.1f + UnityEngine.Random.Range(-0.25f, 0.25f);
                float dist = 6.5f + (dropSlot % 3) * 2.4f;
                dropSlot++;
                Vector3 p = dropBase + new Vector3(Mathf.Cos(ang) * dist, 0f, Mathf.Sin(ang) * dist);
                // The height is resampled from the terrain at the offset point, with the mob's
                // height passed in as well, so loot sits on uneven ground.
                p.y = SampleTerrainY(p, dropBase.y, false);
                return p;
            }

            // A unique boss kill removes every boss summon before the loot is rolled.
            if (mob.IsUniqueBoss)
            {
                DespawnAllBossSummons();
            }

            if (mob.IsUniqueBoss)
            {
                RensarenAudioManager.Instance?.PlayLevelUp();
                Hud?.ShowNoticeBanner($"[{Stats.CharData.characterName}] đã tiêu diệt [{def.name}] (Cấp {def.level})!", "unique", true);
            }

            int levelDiff = Stats.CharData.level - def.level;
            // Out-levelled mobs drop less. With the character 15 or more levels above the mob
            // every chance is multiplied by 0.18, with 10 to 14 levels by 0.40; for example, 45
            // against 32 gives 0.40. Unique bosses are never reduced.
            float penalty = mob.IsUniqueBoss ? 1.0f : (levelDiff >= 15 ? 0.18f : (levelDiff >= 10 ? 0.40f : 1.0f));
            // Rarity goes from 0 for a plain mob to 4 for a unique boss. It sets several drop
            // chances and is passed to the equipment roll.
            int rarity = mob.IsUniqueBoss ? 4 : (mob.IsPartyGiant ? 3 : (mob.IsGiant || mob.IsPartyChampion || mob.IsSubBoss ? 2 : ((mob.IsChampion || mob.IsParty || mob.IsElite) ? 1 : 0)));
            // The degree for the mob's level becomes the two-digit suffix of the tablet and stone
            // codes; for example, degree 3 gives "_03".
            int degreeCap = RensarenWorldDatabase.GetDegreeForMobLevel(def.level);
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;

            // 1. DROP VÀNG
            float goldChance = Mathf.Clamp01((mob.IsUniqueBoss ? 1.0f : (rarity >= 2 ? 0.9f : (rarity == 1 ? 0.52f : 0.28f))) * penalty * RensarenServerRates.GoldDropRate);
            // Each drop chance is the class base times penalty times the server rate, clamped to
            // 0..1. Gold also needs a positive goldDrop on the mob.
            if (def.goldDrop > 0 && UnityEngine.Random.value < goldChance)
            {
                // goldMult has no entry for Elite or SubBoss, so those use 1.0 unless another flag
                // in the chain also matches.
                float goldMult = mob.IsUniqueBoss ? 1.0f : (mob.IsPartyGiant ? 10.0f : (mob.IsPartyChampion ? 6.0f : (mob.IsGiant ? 5.0f : (mob.IsParty ? 3.5f : (mob.IsChampion ? 2.0f : 1.0f)))));
                int goldParts = mob.IsUniqueBoss ? 6 : (mob.IsPartyGiant ? 3 : ((mob.IsGiant || mob.IsPartyChampion) ? 2 : 1));
                // Socket Vàng từ Stones
                float bonusMult = (!mob.IsUniqueBoss && Stats.SocketGoldBonusPct > 0) ? (1.0f + Stats.SocketGoldBonusPct * 0.01f) : 1.0f;
                float totalGold = def.goldDrop * goldMult * bonusMult * RensarenServerRates.GoldAmountRate;
                for (int g = 0; g < goldParts; g++)
                {
                    // For example, goldDrop 100 on a Giant with no socket bonus and a rate of 1
                    // gives a total of 500 split into 2 piles of 250, each scaled by a random 0.8
                    // to 1.22 (about 200 to 305). Every pile is at least 1.
                    int amount = Mathf.Max(1, Mathf.RoundToInt((totalGold / goldParts) * UnityEngine.Random.Range(0.8f, 1.22f)));
                    RensarenWorldLootDrop goldDrop = RensarenWorldLootDrop.SpawnGoldDrop(dropRoot, NextDropSpot(), amount, dropBase);
                    if (goldDrop != null) ActiveLootDrops.Add(goldDrop);
                }
            }

            // 2. DROP THUỐC & PHỤ PHẨM CỬU THỦ
            float potionChance = Mathf.Clamp01((mob.IsUniqueBoss ? 1.0f : (rarity >= 2 ? 0.55f : (rarity == 1 ? 0.24f : 0.12f))) * penalty * RensarenServerRates.PotionDropRate);
            // A successful roll gives 1, 2 or 3 potion drops, depending on class.
            if (UnityEngine.Random.value < potionChance)
            {
                int potionRolls = mob.IsUniqueBoss ? 3 : (rarity >= 2 ? 2 : 1);
                // The potion tier follows mob level: 1 below 14, 2 from 14, 3 from 28, 4 from 42,
                // 5 from 60. The tier fills the single digit after "_0" in the code.
                int potTier = def.level >= 60 ? 5 : (def.level >= 42 ? 4 : (def.level >= 28 ? 3 : (def.level >= 14 ? 2 : 1)));
                for (int p = 0; p < potionRolls; p++)
                {
                    float random = UnityEngine.Random.value;
                    string potionCode;
                    int potAmount;
                    // A unique boss's first roll is always the all-in-one potion. Later rolls use
                    // the random bands: below 0.36 HP, below 0.70 MP, below 0.84 cure, below 0.94
                    // all-in-one, and ammo for the rest.
                    if (mob.IsUniqueBoss && p == 0)
                    {
                        potionCode = $"ITEM_ETC_ALL_POTION_0{potTier}";
                        potAmount = UnityEngine.Random.Range(6, 15);
                    }
                    else if (random < 0.36f)
                    {
                        potionCode = $"ITEM_ETC_HP_POTION_0{potTier}";
                        // The integer Random.Range excludes its upper bound, so Range(1, 3) gives
                        // 1 or 2 and Range(1, 2) always gives 1.
                        potAmount = mob.IsUniqueBoss ? UnityEngine.Random.Range(8, 16) : UnityEngine.Random.Range(1, 3);
                    }
                    else if (random < 0.7f)
                    {
                        potionCode = $"ITEM_ETC_MP_POTION_0{potTier}";
                        potAmount = mob.IsUniqueBoss ? UnityEngine.Random.Range(8, 16) : UnityEngine.Random.Range(1, 3);
                    }
                    else if (random < 0.84f)
                    {
                        potionCode = $"ITEM_ETC_CURE_ALL_0{potTier}";
                        potAmount = mob.IsUniqueBoss ? UnityEngine.Random.Range(4, 10) : UnityEngine.Random.Range(1, 2);
                    }
                    else if (random < 0.94f)
                    {
                        potionCode = $"ITEM_ETC_ALL_POTION_0{potTier}";
                        potAmount = mob.IsUniqueBoss ? UnityEngine.Random.Range(4, 9) : 1;
                    }
                    else
                    {
                        // The ammo drop is bolts only in city id 20 and arrows everywhere else,
                        // with 15 to 44 pieces.
                        potionCode = (CurrentCity != null && CurrentCity.id == 20) ? "ITEM_ETC_AMMO_BOLT_01" : "ITEM_ETC_AMMO_ARROW_01";
                        potAmount = UnityEngine.Random.Range(15, 45);
                    }

                    RensarenGameItemDef potionDef = db.GetItemByCode(potionCode);
                    // If the tiered code does not exist, the tier-1 HP or MP potion is used
                    // instead, chosen by the same random value. Nothing drops if that lookup also
                    // fails.
                    if (potionDef == null)
                        potionDef = db.GetItemByCode(random < 0.5f ? "ITEM_ETC_HP_POTION_01" : "ITEM_ETC_MP_POTION_01");
                    if (potionDef != null)
                    {
                        RensarenWorldLootDrop potDrop = RensarenWorldLootDrop.SpawnItemDrop(dropRoot, NextDropSpot(), new RensarenInvItemEntry { itemId = potionDef.id, count = potAmount }, potionDef, dropBase);
                        if (potDrop != null) ActiveLootDrops.Add(potDrop);
                    }
                }
            }

            // 3. DROP TRANG BỊ (EQUIPMENT)
            float equipChance = Mathf.Clamp01((mob.IsUniqueBoss ? 1.0f : (mob.IsPartyGiant ? 0.65f : (mob.IsPartyChampion ? 0.35f : (mob.IsGiant ? 0.28f : (mob.IsParty ? 0.09f : (mob.IsChampion ? 0.06f : 0.025f)))))) * penalty * RensarenServerRates.EquipDropRate);
            // Equipment odds run from 2.5% for a plain mob up to a certain drop for a unique boss,
            // before the penalty and server rate are applied.
            if (UnityEngine.Random.value < equipChance)
            {
                // A unique boss drops 2 or 3 pieces. A PartyGiant drops a second piece 45% of the
                // time, and every other mob drops one.
                int equipCount = mob.IsUniqueBoss ? UnityEngine.Random.Range(2, 4) : (mob.IsPartyGiant ? (UnityEngine.Random.value < 0.45f ? 2 : 1) : 1);
                for (int e = 0; e < equipCount; e++)
                {
                    // Uses city id 1 when no city is loaded. A roll that returns null, or an item
                    // id with no definition, produces no drop.
                    RensarenInvItemEntry loot = db.RollMonsterDropEquipment(def, CurrentCity != null ? CurrentCity.id : 1, Stats.CharData.race, rarity);
                    RensarenGameItemDef lootDef = loot != null ? db.GetItem(loot.itemId) : null;
                    if (loot != null && lootDef != null)
                    {
                        RensarenWorldLootDrop equipDrop = RensarenWorldLootDrop.SpawnItemDrop(dropRoot, NextDropSpot(), loot, lootDef, dropBase);
                        if (equipDrop != null) ActiveLootDrops.Add(equipDrop);

                        // Hệ thống broadcast thông báo hiếm cho đồ Seal Rare hiếm có rớt xuống
                        if (lootDef.sealTier > 0)
                        {
                            // Seal tier 3 and tier 2 each have their own name, and any other
                            // positive tier uses the third. Every sealed drop shows a toast, and
                            // only boss drops or tier 2 and above also go to the system log.
                            string sName = lootDef.sealTier == 3 ? "Nhật Ấn" : (lootDef.sealTier == 2 ? "Nguyệt Ấn" : "Khuê Ấn");
                            Hud?.ShowToast($"Rơi trang bị hiếm [{sName}]: {lootDef.name}!", true);

                            // Chỉ hiển thị thông báo Log khi rớt từ Boss hoặc nếu là sealTier cao (Nguyệt Ấn/Nhật Ấn)
                            if (mob.IsUniqueBoss || lootDef.sealTier >= 2)
                            {
                                Hud?.AppendSystemLog($"★ Chúc mừng! Nhặt được trang bị hiếm [{sName}] (Bậc {lootDef.degree}): {lootDef.name}!", "#ffd85a");
                            }
                        }
                    }
                }
            }

            // 4. DROP ĐÁ LUYỆN KHÍ (ALCHEMY MATERIALS)
            float alchChance = Mathf.Clamp01((mob.IsUniqueBoss ? 1.0f : (rarity >= 2 ? 0.75f : (rarity == 1 ? 0.32f : 0.18f))) * penalty * RensarenServerRates.AlchemyDropRate);
            // Alchemy materials come from the mob's own material list, picked uniformly at random.
            if (UnityEngine.Random.value < alchChance)
            {
                System.Collections.Generic.List<RensarenGameItemDef> monsterMats = db.GetMonsterAlchemyMaterials(def);
                // A mob with an empty material list drops nothing here, even when the chance roll
                // succeeds.
                if (monsterMats.Count > 0)
                {
                    int alchRolls = mob.IsUniqueBoss ? 2 : 1;
                    for (int a = 0; a < alchRolls; a++)
                    {
                        RensarenGameItemDef mat = monsterMats[UnityEngine.Random.Range(0, monsterMats.Count)];
                        // Counts per material drop: unique boss 3 to 6, rarity 2 or higher 2 to 3,
                        // otherwise 1 to 2.
                        int alchAmount = mob.IsUniqueBoss ? UnityEngine.Random.Range(3, 7) : (rarity >= 2 ? UnityEngine.Random.Range(2, 4) : UnityEngine.Random.Range(1, 3));
                        RensarenWorldLootDrop alchDrop = RensarenWorldLootDrop.SpawnItemDrop(dropRoot, NextDropSpot(), new RensarenInvItemEntry { itemId = mat.id, count = alchAmount }, mat, dropBase);
                        if (alchDrop != null) ActiveLootDrops.Add(alchDrop);
                    }
                }
            }

            // 5. DROP BÙA LUYỆN KHÍ (TABLET)
            float tabletChance = Mathf.Clamp01((mob.IsUniqueBoss ? 1.0f : (mob.IsPartyGiant ? 0.25f : (rarity >= 2 ? 0.12f : (rarity == 1 ? 0.035f : 0.015f)))) * penalty * RensarenServerRates.AlchemyDropRate);
            // Tablets use the alchemy drop rate as well. A unique boss rolls 1 or 2 tablets, each
            // of a random type.
            if (UnityEngine.Random.value < tabletChance)
            {
                string[] potTablets = new[] { "MAGICTABLET_STR", "MAGICTABLET_INT", "MAGICTABLET_HP", "MAGICTABLET_MP", "MAGICTABLET_LUCK", "MAGICTABLET_SOLID", "ATTRTABLET_PA", "ATTRTABLET_MA", "ATTRTABLET_PD", "ATTRTABLET_MD" };
                int tabletRolls = mob.IsUniqueBoss ? UnityEngine.Random.Range(1, 3) : 1;
                for (int t = 0; t < tabletRolls; t++)
                {
                    // The tablet code is the chosen type plus the two-digit degree for the mob's
                    // level. If no item has that code, the roll drops nothing.
                    string tabletCode = $"ITEM_ETC_ARCHEMY_{potTablets[UnityEngine.Random.Range(0, potTablets.Length)]}_{degreeCap:00}";
                    RensarenGameItemDef tabletDef = db.GetItemByCode(tabletCode);
                    if (tabletDef != null)
                    {
                        RensarenWorldLootDrop tabletDrop = RensarenWorldLootDrop.SpawnItemDrop(dropRoot, NextDropSpot(), new RensarenInvItemEntry { itemId = tabletDef.id, count = 1 }, tabletDef, dropBase);
                        if (tabletDrop != null) ActiveLootDrops.Add(tabletDrop);
                    }
                }
            }

            // 6. DROP KIM TIÊU LUYỆN KHÍ
            float elixirChance = Mathf.Clamp01((mob.IsUniqueBoss ? 1.0f : (mob.IsPartyGiant ? 0.12f : (rarity >= 2 ? 0.05f : (rarity == 1 ? 0.012f : 0.0045f)))) * penalty * RensarenServerRates.ElixirDropRate);
            if (UnityEngine.Random.value < elixirChance)
            {
                // Recipe codes take no degree suffix, so the same four items can drop at any mob
                // level.
                string[] potElixirs = new[] { "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_WEAPON_B", "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_SHIELD_B", "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ARMOR_B", "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ACCESSARY_B" };
                int elixirRolls = mob.IsUniqueBoss ? UnityEngine.Random.Range(1, 3) : 1;
                for (int e = 0; e < elixirRolls; e++)
                {
                    RensarenGameItemDef elixirDef = db.GetItemByCode(potElixirs[UnityEngine.Random.Range(0, potElixirs.Length)]);
                    if (elixirDef != null)
                    {
                        RensarenWorldLootDrop elixirDrop = RensarenWorldLootDrop.SpawnItemDrop(dropRoot, NextDropSpot(), new RensarenInvItemEntry { itemId = elixirDef.id, count = 1 }, elixirDef, dropBase);
                        if (elixirDrop != null) ActiveLootDrops.Add(elixirDrop);
                    }
                }
            }

            // 7. DROP ĐÁ TINH LUYỆN KHÍ
            float stoneChance = Mathf.Clamp01((mob.IsUniqueBoss ? 0.65f : (mob.IsPartyGiant ? 0.06f : (rarity >= 2 ? 0.025f : 0f))) * penalty * RensarenServerRates.StoneDropRate);
            // Plain and rarity-1 mobs have a zero chance here, and the stoneChance > 0 check skips
            // the random draw for them.
            if (stoneChance > 0f && UnityEngine.Random.value < stoneChance)
            {
                // Unique bosses draw from the larger pool, which adds two stone types that other
                // mobs cannot drop.
                string[] potStones = mob.IsUniqueBoss ? new[] { "MAGICSTONE_STR", "MAGICSTONE_INT", "MAGICSTONE_LUCK", "MAGICSTONE_SOLID", "MAGICSTONE_ASTRAL", "MAGICSTONE_ATHANASIA", "ATTRSTONE_PA", "ATTRSTONE_MA", "ATTRSTONE_PD", "ATTRSTONE_MD" } : new[] { "MAGICSTONE_STR", "MAGICSTONE_INT", "MAGICSTONE_LUCK", "MAGICSTONE_SOLID", "ATTRSTONE_PA", "ATTRSTONE_MA", "ATTRSTONE_PD", "ATTRSTONE_MD" };
                int stoneRolls = mob.IsUniqueBoss ? UnityEngine.Random.Range(1, 3) : 1;
                for (int s = 0; s < stoneRolls; s++)
                {
                    string typeAndSuffix = $"ITEM_ETC_ARCHEMY_{potStones[UnityEngine.Random.Range(0, potStones.Length)]}_{degreeCap:00}";
                    RensarenGameItemDef stoneDef = db.GetItemByCode(typeAndSuffix);
                    if (stoneDef != null)
                    {
                        RensarenWorldLootDrop stoneDrop = RensarenWorldLootDrop.SpawnItemDrop(dropRoot, NextDropSpot(), new RensarenInvItemEntry { itemId = stoneDef.id, count = 1 }, stoneDef, dropBase);
                        if (stoneDrop != null) ActiveLootDrops.Add(stoneDrop);
                    }
                }
            }

            // ======================================================
            // Cập nhật tiến độ Nhiệm Vụ quái vật
            // ======================================================
            bool questChanged = false;
            // Only quests in state 1 advance, and one kill can advance every matching kill quest
            // at the same time.
            foreach (RensarenQuestProgressEntry q in Stats.CharData.quests)
            {
                if (q.state == 1) // Đang tiến hành
                {
                    RensarenQuestDef qDef = RensarenWorldDatabase.Instance.GetQuest(q.questId);
                    if (qDef != null && qDef.questType == "kill")
                    {
                        RensarenMobDef targetMob = RensarenWorldDatabase.Instance.GetMob(qDef.targetMobId);
                        // Removing "_CLON" on both sides lets a clone count for its base mob; for
                        // example, "ABC_CLON" counts toward a quest that targets "ABC".
                        string targetMobCodeBase = targetMob != null ? targetMob.code.Replace("_CLON", "") : "";
                        if ((qDef.targetMobId == def.id || (!string.IsNullOrEmpty(targetMobCodeBase) && def.code.Replace("_CLON", "") == targetMobCodeBase)) && q.progress < qDef.targetCount)
                        {
                            q.progress++;
                            // Reaching the target count moves the quest to state 2, where it waits
                            // to be handed in. The progress check above stops it from counting
                            // past the target.
                            if (q.progress >= qDef.targetCount)
                            {
                                q.state = 2; // Hoàn thành mục tiêu, chờ trả nhiệm vụ
                                RensarenAudioManager.Instance?.PlayQuestOpen();
                                Hud?.ShowToast($"Hoàn thành mục tiêu: {qDef.title} ({q.progress}/{qDef.targetCount})!", true);
                            }
                            questChanged = true;
                        }
                    }
                }
            }

            // NPC badges and the tracker are refreshed only when some quest changed, but the
            // profile is saved after every kill.
            if (questChanged)
            {
                RefreshAllNpcQuestBadges();
                Hud?.RefreshQuestTracker();
            }

            RensarenSaveProfileStore.Save();
        }

        // --------------------------------------------------------
        // 3. Quản lý Nhiệm Vụ & Nhãn Dấu Chấm Than Vàng Quests (!, ?, +)
        // --------------------------------------------------------
        public int GetNpcQuestBadgeState(string npcCode)
        {
            // Returns 2 when this NPC can take a quest hand-in, 1 when it has a quest to give, and
            // 0 when it has neither. A 2 returns at once, so it wins over a 1.
            if (Stats?.CharData == null) return 0;
            RensarenSavedCharacter sc = Stats.CharData;
            int eligible = 0;

            foreach (RensarenQuestDef q in RensarenWorldDatabase.Instance.Quests)
            {
                if (!RensarenWorldDatabase.IsQuestEligibleForRace(q, sc)) continue;
                RensarenQuestProgressEntry qp = sc.quests.Find(p => p.questId == q.id);
                // Quests whose progress entry is in state 3 play no part in the badge.
                if (qp?.state == 3) continue;

                // Two cases count as a hand-in: any quest in state 2, or a talk quest in state 1
                // that is delivered to this NPC. NPC codes are compared ignoring case.
                if (qp != null && (qp.state == 2 || (q.questType == "talk" && qp.state == 1 && string.Equals(q.deliverNpcCode, npcCode, StringComparison.OrdinalIgnoreCase))))
                {
                    if (string.Equals(q.deliverNpcCode, npcCode, StringComparison.OrdinalIgnoreCase)) return 2; // Sẵn sàng trả nhiệm vụ
                }
                else if (qp == null && sc.level >= q.minLevel && RensarenWorldDatabase.IsQuestPrereqMet(q, sc))
                {
                    // Only quests not yet started, with the level and prerequisite met, can set
                    // the "can accept" badge.
                    if (string.Equals(q.giverNpcCode, npcCode, StringComparison.OrdinalIgnoreCase)) eligible = 1; // Có nhiệm vụ để nhận
                }
            }

            return eligible;
        }

        /// <summary>
        /// Entries in ActiveNpcs may be null, which the null-conditional call skips.
        /// </summary>
        public void RefreshAllNpcQuestBadges()
        {
            foreach (RensarenNpcInteractable npc in ActiveNpcs)
            {
                npc?.RefreshQuestBadge();
            }
        }

        public bool AcceptQuest(int questId)
        {
            RensarenSavedCharacter sc = Stats?.CharData;
            RensarenQuestDef qdef = RensarenWorldDatabase.Instance.GetQuest(questId);
            if (sc == null || qdef == null) return false;

            // A quest already in the list, in any state, cannot be accepted again.
            if (sc.quests.Exists(p => p.questId == questId)) return false;

            if (!RensarenWorldDatabase.IsQuestEligibleForRace(qdef, sc))
            {
                // The message depends on the quest's race value: 0 shows the first message, and
                // any other value shows the second.
                Hud?.ShowToast((qdef.race == 0) ? "Nhiệm vụ này chỉ dành cho nhân vật Châu Á!" : "Nhiệm vụ này chỉ dành cho nhân vật Châu Âu!", true);
                return false;
            }

            if (sc.level < qdef.minLevel)
            {
                Hud?.ShowToast($"Yêu cầu nhân vật đạt Cấp {qdef.minLevel} mới có thể nhận nhiệm vụ này!", true);
                return false;
            }

            if (!RensarenWorldDatabase.IsQuestPrereqMet(qdef, sc))
            {
                RensarenQuestDef prev = RensarenWorldDatabase.Instance.GetQuest(qdef.prereqQuestId);
                Hud?.ShowToast($"Cần hoàn thành nhiệm vụ [{(prev?.title ?? "trước đó")}] trước khi nhận!", true);
                return false;
            }

            // A talk quest that is handed back to the NPC who gave it starts in state 2, ready to
            // hand in. Other talk quests start in state 1 with progress 1, and all remaining
            // quests start in state 1 with progress 0.
            sc.quests.Add(new RensarenQuestProgressEntry
            {
                questId = questId,
                state = (qdef.questType == "talk" && qdef.deliverNpcCode == qdef.giverNpcCode) ? 2 : 1,
                progress = (qdef.questType == "talk") ? 1 : 0
            });

            RensarenAudioManager.Instance?.PlayQuestOpen();

            RefreshAllNpcQuestBadges();
            Hud?.RefreshQuestTracker();
            // Badges and the tracker are refreshed before the save, so the new quest shows up at
            // once.
            RensarenSaveProfileStore.Save();
            return true;
        }
    }
}

/*
 * Runs a character's quest and bag actions against the saved character data in `Stats.CharData`:
 * completing or abandoning quests, guiding the player to a quest's NPC or monster, moving items
 * between the pet bag and the character bag, and picking up gold, items or trade cargo from the
 * ground. Each action that changes the character checks its limits first, then changes the lists
 * in place. It then refreshes the HUD parts that show that data and saves the profile. Bag
 * capacity always comes from `GetEffectiveMaxInventorySlots`. The static equip-meta helpers keep
 * per-slot item details such as option level, white stats, magic options and sockets while an item
 * is equipped, and rebuild a bag entry from them when it is unequipped.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>Hoàn thành nhiệm vụ: trao thưởng, cập nhật theo dõi nhiệm vụ và lưu hồ sơ.</summary>
        public bool CompleteQuest(int questId)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            RensarenQuestDef qDef = RensarenWorldDatabase.Instance.GetQuest(questId);
            // The progress entry is only looked up when a character exists; a missing entry means
            // the quest was never accepted, so completion is refused below.
            RensarenQuestProgressEntry prog = ch != null ? ch.quests.Find(p => p.questId == questId) : null;
            // State 3 marks a completed quest; refusing it here keeps rewards from being paid
            // twice for the same quest.
            if (ch == null || qDef == null || prog == null || prog.state == 3) return false;
            int prevState = prog.state;
            prog.state = 3;
            // The quest is set to state 3 before this sync runs, and the sync runs again after a
            // rollback, so any slot count it derives matches the quest state in effect when
            // `QuestItemRewardsFit` measures capacity.
            if (qDef.invSlotExpansion > 0) RensarenWorldDatabase.Instance.SyncExpandedInventorySlots(ch);
            if (!QuestItemRewardsFit(ch, qDef))
            {
                // Restores the previous state so the quest stays open and can be turned in again
                // once the bag has room.
                prog.state = prevState;
                if (qDef.invSlotExpansion > 0) RensarenWorldDatabase.Instance.SyncExpandedInventorySlots(ch);
                Hud?.ShowToast($"Hành trang đã đầy ({ch.inventory.Count}/{GetEffectiveMaxInventorySlots(ch)}), không thể nhận thưởng nhiệm vụ!");
                return false;
            }
            int skillPointsAwarded;
            int skillLevelBefore;
            // Pays experience, skill points and gold in one call; the two out values decide the
            // message style and sound further down.
            Stats.AddRewards(qDef.expReward, qDef.spReward, qDef.goldReward, out skillPointsAwarded, out skillLevelBefore);
            if (qDef.itemRewards != null)
                foreach (var itr in qDef.itemRewards) AddInventoryItem(itr.itemId, itr.count);
            // Clears the tracker only if it points at this quest, so a different tracked quest
            // stays tracked.
            if (ch.trackedQuestId == questId) ch.trackedQuestId = 0;
            // A skill level of zero or less before the reward gets the quest sound and, further
            // down, a banner on top of the log line; otherwise only the log line is written.
            if (skillLevelBefore <= 0) RensarenAudioManager.Instance?.PlayQuestOpen();

            // Shows the points gained from SXP only when `AddRewards` reports more than zero, e.g.
            // "+1,200 SXP (+2 Điểm KN)" versus "+1,200 SXP".
            string spLine = skillPointsAwarded > 0 ? $"+{qDef.spReward:N0} SXP (+{skillPointsAwarded} Điểm KN)" : $"+{qDef.spReward:N0} SXP";
            string slotLine = qDef.invSlotExpansion > 0 ? $", +{qDef.invSlotExpansion} ô Hành trang" : "";
            string rewardLog = $"Hoàn thành '{qDef.title}': +{qDef.expReward:N0} KN, {spLine}, +{qDef.goldReward:N0} Vàng{slotLine}!";
            if (skillLevelBefore > 0)
            {
                Hud?.AppendSystemLog(rewardLog, "#88ff99");
            }
            else
            {
                Hud?.ShowNoticeBanner(
                    $"★ Hoàn thành nhiệm vụ [{qDef.title}]! (+{qDef.expReward:N0} KN, {spLine}, +{qDef.goldReward:N0} Vàng{slotLine}) ★",
                    "milestone", false);
                Hud?.AppendSystemLog(rewardLog, "#88ff99");
            }
            // The NPC badges, the quest tracker and open windows all read the quest list, so each
            // is refreshed after the change and before saving.
            RefreshAllNpcQuestBadges();
            Hud?.RefreshQuestTracker();
            Hud?.Windows?.RefreshOpenWindows();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Counts how many new bag slots the reward items would take and checks them against the
        /// effective capacity. A stackable item only needs a slot when neither the bag nor an
        /// earlier reward already holds that id. Unknown items and counts of zero or less are
        /// ignored. Example: rewards of potion ×5 (stackable, already in the bag), potion ×3 and
        /// two separate swords need 2 slots; with 30 of 32 slots used, this returns true.
        /// </summary>
        public bool QuestItemRewardsFit(RensarenSavedCharacter ch, RensarenQuestDef qDef)
        {
            if (qDef.itemRewards == null) return true;
            int needed = 0;
            HashSet<int> stackIds = new HashSet<int>();
            foreach (var itr in qDef.itemRewards)
            {
                RensarenGameItemDef def = RensarenWorldDatabase.Instance.GetItem(itr.itemId);
                if (def == null || itr.count <= 0) continue;
                if (def.maxStack > 1)
                {
                    // `HashSet.Add` returns false for a repeated id, so two reward lines of the
                    // same stackable item share one slot.
                    if (!stackIds.Add(itr.itemId)) continue;
                    if (ch.inventory.Exists(i => i.itemId == itr.itemId)) continue;
                }
                needed++;
            }
            // Uses `<=` so the rewards may fill the bag exactly to its last slot.
            return ch.inventory.Count + needed <= GetEffectiveMaxInventorySlots(ch);
        }

        /// <summary>Hủy nhiệm vụ đang nhận (chỉ bản local).</summary>
        public bool AbandonQuest(int questId)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null) return false;
            // Only removes quests that are not completed (state 3), so a finished quest cannot be
            // reset by abandoning it.
            int removed = ch.quests.RemoveAll(p => p.questId == questId && p.state != 3);
            if (removed <= 0) return false;
            if (ch.trackedQuestId == questId) ch.trackedQuestId = 0;
            RensarenQuestDef qaDef = RensarenWorldDatabase.Instance.GetQuest(questId);
            RensarenAudioManager.Instance?.PlayUiClose();
            // Falls back to the numeric id when the quest definition is missing, so the toast
            // still names something.
            Hud?.ShowToast($"Đã hủy nhiệm vụ '{qaDef?.title ?? questId.ToString()}'.");
            RefreshAllNpcQuestBadges();
            Hud?.RefreshQuestTracker();
            Hud?.Windows?.RefreshOpenWindows();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Dẫn đường tới mục tiêu nhiệm vụ: NPC giao/nhận nhiệm vụ, hoặc quái vật mục tiêu gần nhất (đang sống, bãi đang tải, hoặc bãi spawn trong dữ liệu).
        /// </summary>
        public bool NavigateToQuestTarget(int questId)
        {
            var ch = Stats?.CharData;
            var wdb = RensarenWorldDatabase.Instance;
            var q = wdb.GetQuest(questId);
            if (ch == null || q == null || PlayerCtrl == null) return false;

            var prog = ch.quests.Find(p => p.questId == questId);
            // Guidance goes to an NPC when the quest was never accepted, is in state 2, or is a
            // talk quest; every other accepted quest is treated as a hunt.
            bool deliver = (prog == null || prog.state == 2 || q.questType == "talk");

            Vector3 playerPos = PlayerCtrl.transform.position;

            if (deliver)
            {
                // A quest in progress (state 1 or higher) goes to the NPC who takes the quest in,
                // if one is set; otherwise, or before accepting, it goes to the quest giver.
                string npcCode = (prog != null && prog.state >= 1 && !string.IsNullOrEmpty(q.deliverNpcCode)) ? q.deliverNpcCode : q.giverNpcCode;
                // NPC codes are matched case-insensitively, both here and in the city spawn data
                // below.
                var liveNpc = ActiveNpcs.Find(n => n != null && n.NpcDef != null && string.Equals(n.NpcDef.code, npcCode, StringComparison.OrdinalIgnoreCase));
                if (liveNpc != null)
                {
                    Hud?.CloseAllModals();
                    // Aims 12 units in front of the NPC, then snaps to flat ground within 28
                    // units, so the player stops facing the NPC rather than inside it.
                    Vector3 front = liveNpc.transform.position + liveNpc.transform.forward * 12f;
                    Vector3 safeFront = FindSafeFlatGroundNear(front, 28f, true);
                    // Targets within 340 units are reached by walking with auto-approach; farther
                    // targets are teleported to within the current city.
                    if (Vector3.Distance(playerPos, safeFront) <= 340f)
                    {
                        PlayerCtrl.ApproachTarget(safeFront, 15f, () =>
                        {
                            // Checked again because the NPC object may be destroyed before the
                            // player arrives; Unity objects compare equal to null once destroyed.
                            if (liveNpc != null) OpenNpcInteraction(liveNpc);
                        });
                        Hud?.ShowToast($"Đang tự chạy tới gặp {liveNpc.NpcDef.name}...");
                    }
                    else
                    {
                        TeleportToPositionInCurrentCity(safeFront, 0, $"Đã tới gặp {liveNpc.NpcDef.name}!");
                        PlayerCtrl.FaceTowards(liveNpc.transform.position);
                        OpenNpcInteraction(liveNpc);
                    }
                    return true;
                }

                // When the NPC is not loaded, the first city whose NPC spawn data has that code
                // with a full x, y, z position is used, and the player is teleported there.
                foreach (var cityDef in wdb.Cities)
                {
                    var spawns = wdb.GetCityNpcs(cityDef.id);
                    var sp = spawns.Find(n => string.Equals(n.code, npcCode, StringComparison.OrdinalIgnoreCase));
                    if (sp != null && sp.pos != null && sp.pos.Length >= 3)
                    {
                        Vector3 dest = new Vector3(sp.pos[0], sp.pos[1], sp.pos[2]);
                        return TeleportToCity(cityDef.id, 0, 0, dest, $"Đã dịch chuyển tới gặp {sp.name} ({cityDef.name})!");
                    }
                }
                Hud?.ShowToast("Không tìm thấy NPC mục tiêu.");
                return false;
            }

            // --- HUNT: TÌM MỤC TIÊU ĐANG SỐNG TRƯỚC (live mob) ---
            var targetMob = wdb.GetMob(q.targetMobId);
            // Monsters of rarity 3 are handled by `TeleportToBossById` instead of the three-step
            // search below.
            if (targetMob != null && targetMob.rarity == 3)
            {
                Hud?.CloseAllModals();
                return TeleportToBossById(q.targetMobId, true);
            }
            // Removing "_CLON" lets clone variants of the target count as the same monster; when
            // the target is unknown, the empty base code turns off name matching and only the
            // exact id matches.
            string baseT = targetMob != null ? targetMob.code.Replace("_CLON", "") : "";

            // 1. Tìm quái vật mục tiêu đang sống gần nhất trong danh sách quái đang hoạt động
            RensarenMonsterAI nearestMob = null;
            float minDist = float.MaxValue;
            foreach (var m in ActiveMobs)
            {
                // Skips dead mobs, mobs without a definition and mobs whose game object is
                // inactive, so the player is never sent to one that cannot be fought.
                if (m == null || m.IsDead || m.Def == null || !m.gameObject.activeInHierarchy) continue;
                bool matchQ = (m.Def.id == q.targetMobId) || (!string.IsNullOrEmpty(baseT) && m.Def.code.Replace("_CLON", "") == baseT);
                if (matchQ)
                {
                    float d = Vector3.Distance(playerPos, m.transform.position);
                    if (d < minDist) { minDist = d; nearestMob = m; }
                }
            }

            // Nếu mục tiêu đang sống cách dưới 320m: chạy tới ngay lập tức!
            if (nearestMob != null && minDist <= 320f)
            {
                Hud?.CloseAllModals();
                PlayerCtrl.SelectMonster(nearestMob);
                // The target is selected both before moving and again on arrival, so it is still
                // selected once the approach ends.
                PlayerCtrl.ApproachTarget(nearestMob, 18f, () =>
                {
                    PlayerCtrl?.SelectMonster(nearestMob); // Đảm bảo khi tới nơi, mục tiêu đang được chọn
                });
                Hud?.ShowToast($"Đang chạy tới mục tiêu [{nearestMob.Def.name}]!");
                return true;
            }

            // 2. Quái chưa spawn trực tiếp: Tìm bãi quái (Streaming Pack Cache) gần nhất
            RensarenWorldManager.RensarenMobStreamPack nearestPack = null;
            float minPackDist = float.MaxValue;
            // Mob stream packs are searched by distance to each pack's centre, using the same
            // id-or-base-code match as the live mobs.
            for (int i = 0; i < _mobStreamPacks.Count; i++)
            {
                var pk = _mobStreamPacks[i];
                if (pk == null || pk.mobDef == null) continue;
                bool matchQ = (pk.mobDef.id == q.targetMobId) || (!string.IsNullOrEmpty(baseT) && pk.mobDef.code.Replace("_CLON", "") == baseT);
                if (matchQ)
                {
                    float d = Vector3.Distance(playerPos, pk.centerPos);
                    if (d < minPackDist) { minPackDist = d; nearestPack = pk; }
                }
            }

            // Teleporting to a pack needs a current city, since the move stays within it.
            if (nearestPack != null && CurrentCity != null)
            {
                Hud?.CloseAllModals();
                // Lands 24 units south of the pack centre along z, so the player arrives beside
                // the group rather than in it.
                Vector3 dest = nearestPack.centerPos + new Vector3(0f, 0f, -24f);
                return TeleportToPositionInCurrentCity(dest, nearestPack.mobDef.id, $"Đã tới bãi mục tiêu [{nearestPack.mobDef.name}]!");
            }

            // 3. Toàn bộ thế giới DB: Tìm bãi spawn tĩnh đầu tiên của mục tiêu
            foreach (var cityDef in wdb.Cities)
            {
                var spawns = wdb.GetCityMobSpawns(cityDef.id);
                // Last resort: the first city, in database order, whose static spawn list has a
                // matching mob with a full position; this is the first match found, not the
                // nearest.
                var s = spawns.Find(spw => spw != null && spw.pos != null && spw.pos.Length >= 3 && (spw.mobId == q.targetMobId
                    || (!string.IsNullOrEmpty(baseT) && (wdb.GetMob(spw.mobId)?.code.Replace("_CLON", "") == baseT))));
                if (s != null)
                {
                    Vector3 dest = new Vector3(s.pos[0], s.pos[1], s.pos[2] - 24f);
                    string zoneName = !string.IsNullOrEmpty(s.zoneName) ? s.zoneName : cityDef.name;
                    // The zone name of the spawn is used when present, otherwise the city name;
                    // passing the mob id lets the teleport know which target it is for.
                    return TeleportToCity(cityDef.id, 0, 0, dest, $"Đã dịch chuyển tới bãi [{targetMob?.name ?? "Mục tiêu"}] ({zoneName})!", q.targetMobId);
                }
            }
            Hud?.ShowToast($"Không tìm thấy vị trí xuất hiện của [{targetMob?.name ?? "quái vật mục tiêu"}].");
            return false;
        }

        /// <summary>
        /// Adds bonus slots to the base `MaxInventorySlots`, with up to 22 extra and up to 42 mall
        /// slots, then clamps the sum between the base and 96. For example, with a base of 40,
        /// extra 30 and mall 50 become 22 and 42, giving 104, which is capped to 96. A null
        /// character yields the base.
        /// </summary>
        public static int GetEffectiveMaxInventorySlots(RensarenSavedCharacter ch)
            => Mathf.Clamp(MaxInventorySlots + Mathf.Clamp(ch?.extraInvSlots ?? 0, 0, 22) + Mathf.Clamp(ch?.mallInvSlots ?? 0, 0, 42), MaxInventorySlots, 96);

        // ---------------------------------------------------------
        // [REQ 4] Phân hệ Hành trang Thú & Nhập/Xuất (Transfer System)
        // ---------------------------------------------------------
        /// <summary>Thêm vật phẩm mới tinh vào Hành trang Thú Cưỡi (28 ô dùng chung).</summary>
        public bool AddPetInventoryItemEntry(RensarenInvItemEntry entry)
        {
            var ch = Stats?.CharData;
            if (ch == null || entry == null) return false;
            if (ch.petInventory == null) ch.petInventory = new System.Collections.Generic.List<RensarenInvItemEntry>();

            var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);
            if (def == null) return false;

            // A stackable item with an existing stack in the pet bag is merged even when the bag
            // is full; the count added is at least 1.
            if (def.maxStack > 1)
            {
                var existing = ch.petInventory.Find(i => i.itemId == entry.itemId);
                if (existing != null)
                {
                    existing.count += Mathf.Max(1, entry.count);
                    return true;
                }
            }

            // Only a new stack or a non-stackable item needs a free pet slot.
            if (ch.petInventory.Count >= MaxPetInventorySlots)
                return false; // Quá giới hạn 28 ô của Thú

            // The entry object itself is stored, not a copy.
            ch.petInventory.Add(entry);
            return true;
        }

        /// <summary>Chuyển 1 vật phẩm từ Hành trang Thú (petInventory) trả ngược về Hành trang Nhân vật (inventory) theo index.</summary>
        public bool MovePetBagItemToPlayer(int petBagIdx)
        {
            var ch = Stats?.CharData;
            if (ch == null || ch.petInventory == null || petBagIdx < 0 || petBagIdx >= ch.petInventory.Count) return false;

            var entry = ch.petInventory[petBagIdx];
            var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);

            // The item is added to the character bag before it is removed from the pet bag, so a
            // full character bag leaves the pet bag unchanged.
            if (!AddInventoryItemEntry(entry)) return false; // Hành trang nhân vật cũng đầy

            ch.petInventory.RemoveAt(petBagIdx);
            RensarenAudioManager.Instance?.PlayItemPickup(false);
            if (def != null)
            {
                Hud?.ShowToast($"Đã chuyển [{def.name}] từ Hành trang Thú về túi nhân vật.");
            }

            Hud?.NotifyEquipmentChanged();
            Hud?.RefreshQuickBar();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>Chuyển toàn bộ vật phẩm trong Hành trang Thú về Hành trang Nhân vật (nếu Hành trang nhân vật còn trống).</summary>
        public int MoveAllPetBagToPlayer()
        {
            var ch = Stats?.CharData;
            if (ch == null || ch.petInventory == null || ch.petInventory.Count == 0) return 0;

            int successCount = 0;
            // Duyệt ngược từ cuối lên đầu để xóa an toàn trong vòng lặp
            for (int i = ch.petInventory.Count - 1; i >= 0; i--)
            {
                var entry = ch.petInventory[i];
                // Failures do not stop the loop, so stackable items can still merge into existing
                // stacks after the character bag fills up.
                if (AddInventoryItemEntry(entry))
                {
                    ch.petInventory.RemoveAt(i);
                    successCount++;
                }
            }

            if (successCount > 0)
            {
                RensarenAudioManager.Instance?.PlayItemPickup(false);
                Hud?.ShowToast($"Đã chuyển {successCount} vật phẩm từ Hành trang Thú về túi nhân vật!");
                Hud?.NotifyEquipmentChanged();
                Hud?.RefreshQuickBar();
                RensarenSaveProfileStore.Save();
            }
            else
            {
                // No item moved at all, so the full-bag message shows the current count against
                // the effective capacity.
                int maxInvSlots = GetEffectiveMaxInventorySlots(ch);
                Hud?.ShowToast($"Hành trang nhân vật đã đầy ({ch.inventory.Count}/{maxInvSlots}), không thể chuyển thêm!");
            }
            return successCount;
        }

        /// <summary>
        /// Builds a fresh entry with only id and count, so the item has no option level, magic
        /// options or sockets. Counts of zero or less and unknown ids are ignored. When the bag is
        /// full, the item is not added and only a toast is shown.
        /// </summary>
        public void AddInventoryItem(int itemId, int count) {
            RensarenSavedCharacter ch = Stats?.CharData;
            RensarenGameItemDef def = RensarenWorldDatabase.Instance.GetItem(itemId);
            if (ch == null || def == null || count <= 0) return;
            // A stackable item merges into the first stack with the same id, with no per-stack
            // limit checked, and needs no free slot.
            if (def.maxStack > 1) { var ex = ch.inventory.Find(i => i.itemId == itemId); if (ex != null) { ex.count += count; Hud?.RefreshQuickBar(); return; } }
            int maxInvSlots = GetEffectiveMaxInventorySlots(ch); if (ch.inventory.Count >= maxInvSlots) { Hud?.ShowToast($"Hành trang đã đầy ({ch.inventory.Count}/{maxInvSlots})!"); return; }
            ch.inventory.Add(new RensarenInvItemEntry { itemId = itemId, count = count }); Hud?.RefreshQuickBar();
        }
        /// <summary>
        /// Stores the given entry object so its per-item details are kept, and returns false when
        /// the character, the definition or a slot is missing, which lets callers keep the item
        /// where it was.
        /// </summary>
        public bool AddInventoryItemEntry(RensarenInvItemEntry entry) {
            RensarenSavedCharacter ch = Stats?.CharData; if (ch == null || entry == null) return false;
            RensarenGameItemDef def = RensarenWorldDatabase.Instance.GetItem(entry.itemId); if (def == null) return false;
            // The added count is at least 1, so an entry whose count is zero or negative still
            // adds one unit to an existing stack.
            if (def.maxStack > 1) { var ex = ch.inventory.Find(i => i.itemId == entry.itemId); if (ex != null) { ex.count += Mathf.Max(1, entry.count); Hud?.RefreshQuickBar(); return true; } }
            { int maxInvSlots = GetEffectiveMaxInventorySlots(ch); if (ch.inventory.Count >= maxInvSlots) { Hud?.ShowToast($"Hành trang đã đầy ({ch.inventory.Count}/{maxInvSlots})!"); return false; } }
            ch.inventory.Add(entry); Hud?.RefreshQuickBar(); return true;
        }

        /// <summary>
        /// Picks up one ground drop, trying gold, then trade cargo, then a normal item. On success,
        /// the drop is marked picked up, removed from `ActiveLootDrops` and the profile saved. It
        /// returns false, leaving the drop in place, when a rule or a full bag blocks it. `byPet`
        /// only changes which bag is tried first and the effects.
        /// </summary>
        public bool PickupLootDrop(RensarenWorldLootDrop drop, bool byPet = false)
        {
            if (drop == null || drop.IsPickedUp || Stats?.CharData == null) return false;
            Vector3 dropPos = drop.transform.position;
            // A drop with any gold is handled as gold only; it never checks for an item.
            if (drop.GoldAmount > 0)
            {
                Stats.CharData.gold += drop.GoldAmount;
                drop.MarkPickedUp(); ActiveLootDrops.Remove(drop); RensarenAudioManager.Instance?.PlayItemPickup(true);
                if (byPet) RensarenVfxPlayer.SpawnHitBurst(dropPos + Vector3.up * 3.5f, new Color(1.0f, 0.88f, 0.35f), 4.2f);
                Hud?.AppendChatLog(byPet ? $"[Thú nhặt đồ] Nhặt {drop.GoldAmount:N0} Vàng." : $"Đã nhặt {drop.GoldAmount:N0} Vàng.");
                Hud?.NotifyEquipmentChanged();
                RensarenSaveProfileStore.Save();
                return true;
            }
            if (drop.ItemEntry != null && drop.ItemDef != null)
            {
                // Hàng đặc sản thả ra từ thú vận chuyển (Làng Thương Nhân/Đạo Tặc)
                if (drop.IsTradeCargoPack)
                {
                    var chTc = Stats.CharData;
                    int tcSuitType = RensarenJobTradeSystem.GetEquippedJobSuitType(chTc);
                    // Only job suit types 1 and 2 may collect trade cargo; type 2 also makes all
                    // collected cargo stolen, as set below.
                    if (tcSuitType != 1 && tcSuitType != 2)
                    {
                        Hud?.ShowToast("Chỉ Thương Nhân hoặc Đạo Tặc đang mặc Trang phục Nghề mới có thể nhặt hàng đặc sản!");
                        return false;
                    }
                    // A transport item id of zero or less means no pack animal is active, so there
                    // is nowhere to put the cargo.
                    if (chTc.activeTransportItemId <= 0)
                    {
                        Hud?.ShowToast("Không thể nhận được đặc sản nếu không có thú vận chuyển!");
                        return false;
                    }
                    int tcCapacity = RensarenJobTradeSystem.GetTransportCargoCapacity(chTc);
                    int tcCurUnits = RensarenJobTradeSystem.GetTotalCargoUnits(chTc, null);
                    // Loads as many units as fit. Example: capacity 100, 90 units carried and a
                    // drop of 15 loads 10.
                    int tcSpace = Mathf.Min(drop.ItemEntry.count, Mathf.Max(0, tcCapacity - tcCurUnits));
                    if (tcSpace <= 0)
                    {
                        Hud?.ShowToast($"Khoang hàng Thú thồ hàng đã đầy ({tcCurUnits:N0}/{tcCapacity:N0})!");
                        return false;
                    }
                    if (chTc.tradeCargo == null) chTc.tradeCargo = new System.Collections.Generic.List<RensarenTradeCargoEntry>();
                    // Cargo counts as stolen when a suit type 2 collects it or when the drop is
                    // already flagged as stolen.
                    bool willBeStolen = tcSuitType == 2 || drop.TradeIsStolen;
                    // Stacks merge only on the same item id and the same stolen flag, so stolen
                    // and legitimate cargo of one item stay separate.
                    var existingTc = chTc.tradeCargo.Find(x => x.itemId == drop.ItemDef.id && x.isStolen == willBeStolen);
                    // A new cargo entry takes the drop's origin city when it is set, otherwise the
                    // current city's id, or 1 when there is no city.
                    if (existingTc != null) existingTc.count += tcSpace;
                    else chTc.tradeCargo.Add(new RensarenTradeCargoEntry
                    {
                        itemId = drop.ItemDef.id,
                        originCityId = drop.TradeOriginCityId > 0 ? drop.TradeOriginCityId : (CurrentCity?.id ?? 1),
                        count = tcSpace,
                        unitBuyPrice = drop.TradeUnitPrice,
                        isStolen = willBeStolen
                    });
                    drop.MarkPickedUp();
                    ActiveLootDrops.Remove(drop);
                    RensarenAudioManager.Instance?.PlayItemPickup(false);
                    Hud?.ShowToast(willBeStolen
                        ? $"[Hàng Cướp] Đã chất +{tcSpace} [{drop.ItemDef.name}] lên thú thồ hàng! Mang về Làng Đạo Tặc để tiêu thụ!"
                        : $"[Thu Hồi Hàng] Đã nhặt +{tcSpace} [{drop.ItemDef.name}] lên thú thồ hàng!");
                    Hud?.RequestStateIconsRefresh();
                    Hud?.RefreshOpenWindowsIfAny();
                    RensarenSaveProfileStore.Save();
                    return true;
                }

                bool addedToPetBag = false;
                // A pet tries the pet bag first and falls back to the character bag; only when
                // both refuse is the drop left on the ground.
                if (byPet)
                {
                    addedToPetBag = AddPetInventoryItemEntry(drop.ItemEntry);
                    if (!addedToPetBag)
                    {
                        // Hành trang Thú đầy => rơi vào túi player
                        if (!AddInventoryItemEntry(drop.ItemEntry)) return false;
                    }
                }
                else
                {
                    if (!AddInventoryItemEntry(drop.ItemEntry)) return false;
                }

                // The definition and entry are kept in locals before the drop is marked picked up,
                // so the log line below can still use them.
                var def = drop.ItemDef; var entry = drop.ItemEntry; drop.MarkPickedUp(); ActiveLootDrops.Remove(drop); RensarenAudioManager.Instance?.PlayItemPickup(false);
                if (byPet) RensarenVfxPlayer.SpawnHitBurst(dropPos + Vector3.up * 3.5f, new Color(0.7f, 0.92f, 1f), 4.5f);
                string optStr = entry.optLevel > 0 ? $" (+{entry.optLevel})" : "";
                // Seal tiers 1 to 3 each add a bracketed tag to the log line; other tiers add
                // nothing.
                string sealStr = def.sealTier == 1 ? " [Khuê Ấn]" : def.sealTier == 2 ? " [Nguyệt Ấn]" : def.sealTier == 3 ? " [Nhật Ấn]" : "";
                int magicCount = entry.magicOpts != null ? entry.magicOpts.Count : 0;
                string setStr = magicCount > 0 ? $" • {magicCount} dòng xanh" : "";
                
                // The prefix shows where the item ended up: the pet bag, the character bag through
                // the pet, or a normal pickup.
                string pickPrefix = byPet ? (addedToPetBag ? "[Hành trang Thú] " : "[Thú nhặt đồ] ") : "Đã nhặt: ";
                Hud?.AppendChatLog(pickPrefix + def.name + optStr + sealStr + setStr);
                Hud?.NotifyEquipmentChanged();
                Hud?.RefreshQuickBar();
                RensarenSaveProfileStore.Save();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes destroyed and picked-up drops first, then finds the nearest drop strictly closer
        /// than `radius`.
        /// </summary>
        public bool PickupNearestLoot(float radius = 140f)
        {
            if (_playerGo == null) return false;
            ActiveLootDrops.RemoveAll(d => d == null || d.IsPickedUp);
            RensarenWorldLootDrop best = null; float bestD = radius;
            for (int i = 0; i < ActiveLootDrops.Count; i++)
            {
                float d = Vector3.Distance(_playerGo.transform.position, ActiveLootDrops[i].transform.position);
                if (d < bestD) { bestD = d; best = ActiveLootDrops[i]; }
            }
            if (best == null) { Hud?.ShowToast("Không có vật phẩm rơi nào xung quanh."); return false; }
            // With a player controller present, the pickup is handed to it and true means only
            // that it was requested; without one, the drop is picked up at once.
            if (PlayerCtrl != null) { PlayerCtrl.RequestPickupLoot(best); return true; }
            return PickupLootDrop(best);
        }

        /// <summary>
        /// Returns the first non-null meta whose slot key matches, ignoring case, without removing
        /// it; a null list or empty key gives null.
        /// </summary>
        public static RensarenItemInstanceMeta GetEquipMeta(RensarenSavedCharacter ch, string slotKey)
        {
            if (ch?.equippedMeta == null || string.IsNullOrEmpty(slotKey)) return null;
            for (int i = 0; i < ch.equippedMeta.Count; i++)
                if (ch.equippedMeta[i] != null && string.Equals(ch.equippedMeta[i].slotKey, slotKey, StringComparison.OrdinalIgnoreCase))
                    return ch.equippedMeta[i];
            return null;
        }

        /// <summary>
        /// Like `GetEquipMeta`, but removes the matching meta from the list, so the slot no longer
        /// has stored details once this is called.
        /// </summary>
        static RensarenItemInstanceMeta ExtractEquipMeta(RensarenSavedCharacter ch, string slotKey)
        {
            if (ch?.equippedMeta == null) return null;
            int idx = ch.equippedMeta.FindIndex(m => string.Equals(m.slotKey, slotKey, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return null;
            RensarenItemInstanceMeta m = ch.equippedMeta[idx];
            ch.equippedMeta.RemoveAt(idx);
            return m;
        }

        /// <summary>
        /// Copies each socket into a new object so edits to the copy do not reach the source; null
        /// entries are dropped, and a null source gives an empty list.
        /// </summary>
        public static List<RensarenItemSocketOpt> CloneSocketList(List<RensarenItemSocketOpt> src)
        {
            List<RensarenItemSocketOpt> outList = new();
            if (src == null) return outList;
            for (int i = 0; i < src.Count; i++)
            {
                RensarenItemSocketOpt s = src[i];
                if (s == null) continue;
                outList.Add(new RensarenItemSocketOpt
                {
                    slotIndex = s.slotIndex,
                    stoneItemId = s.stoneItemId,
                    stoneCode = s.stoneCode,
                    skillLevel = s.skillLevel,
                    statKey = s.statKey,
                    nameVi = s.nameVi,
                    effectVi = s.effectVi,
                    value = s.value
                });
            }
            return outList;
        }

        /// <summary>
        /// Keeps at most one meta per slot key by removing every existing match first. A null `src`
        /// therefore only clears the slot. Lists are copied into new ones so later changes to the
        /// bag entry's lists do not change the stored meta.
        /// </summary>
        static void StoreEquipMeta(RensarenSavedCharacter ch, string slotKey, RensarenInvItemEntry src)
        {
            if (ch == null) return;
            ch.equippedMeta ??= new List<RensarenItemInstanceMeta>();
            ch.equippedMeta.RemoveAll(m => string.Equals(m.slotKey, slotKey, StringComparison.OrdinalIgnoreCase));
            if (src == null) return;
            ch.equippedMeta.Add(new RensarenItemInstanceMeta
            {
                slotKey = slotKey,
                optLevel = src.optLevel,
                whitePct = src.whitePct,
                whiteStats = RensarenItemVarianceUtil.CloneOrNull(src.whiteStats),
                magicOpts = src.magicOpts != null ? new List<RensarenItemMagicOpt>(src.magicOpts) : new List<RensarenItemMagicOpt>(),
                socketSlotCount = src.socketSlotCount,
                socketStones = CloneSocketList(src.socketStones)
            });
        }

        /// <summary>
        /// Turns an equipped item back into a bag entry of count 1, using its stored meta when
        /// there is one, otherwise option level 0, white percent 50 and empty option and socket
        /// lists; an item id of zero or less means the slot was empty.
        /// </summary>
        void ReturnEquippedToBag(RensarenSavedCharacter ch, int itemId, string slotKey)
        {
            if (itemId <= 0) return;
            RensarenItemInstanceMeta m = ExtractEquipMeta(ch, slotKey);
            RensarenInvItemEntry entry = new RensarenInvItemEntry
            {
                itemId = itemId,
                count = 1,
                optLevel = m?.optLevel ?? 0,
                whitePct = m?.whitePct ?? 50,
                whiteStats = RensarenItemVarianceUtil.CloneOrNull(m?.whiteStats),
                magicOpts = m?.magicOpts != null ? new List<RensarenItemMagicOpt>(m.magicOpts) : new List<RensarenItemMagicOpt>(),
                socketSlotCount = m?.socketSlotCount ?? 0,
                socketStones = CloneSocketList(m?.socketStones)
            };
            AddInventoryItemEntry(entry);
        }
        /// <summary>
        /// Maps a payment device code to a currency name; any other value, including zero, falls
        /// back to "Vàng".
        /// </summary>
        public static string GetCurrencyNameVi(int paymentDevice) => paymentDevice switch { 8 => "Điểm Bang hội", 32 => "Điểm Danh dự", 64 => "Xu Đồng", 128 => "Xu Bạc", 256 => "Xu Vàng", 512 => "Xu Sắt", 1024 => "Xu Đấu trường", _ => "Vàng" };
    }
}

/*
 * Carries out the player's actions on the saved character: upgrading equipment with catalyst
 * stones, learning and crafting recipes, buying mall items with silk, refreshing the look of worn
 * gear, managing the quick-slot bar and handling death. Most methods read the character from
 * Stats.CharData, validate their inputs, change inventory, gold, silk or quick-slot lists in
 * place, then persist through RensarenSaveProfileStore.Save and update the HUD. Item definitions
 * come from RensarenWorldDatabase.Instance, looked up by id or by code. Each quick-slot page has
 * skill columns followed by item columns. NormalizeQuickSlotRows migrates and repairs saved binds
 * to fit that split, which the assign, swap and use methods then rely on.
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
        // ================================================================
        // ALCHEMY: ARMOR AWAKENING & CLASS UP
        // ================================================================
        public bool TryAlchemyAwakenOrClassUp(int equipInvIdx, int stoneInvIdx, out bool succeeded, out string msg)
        {
            // succeeded stays false on every early return, so it is only true after a roll. The
            // returned bool means the attempt was valid and a stone was spent, not that the
            // upgrade worked.
            succeeded = false;
            msg = "";
            RensarenSavedCharacter ch = Stats?.CharData;
            var db = RensarenWorldDatabase.Instance;
            // Equipment and stone are given by position in the character's inventory list, and
            // both positions must be inside it.
            if (ch == null || equipInvIdx < 0 || equipInvIdx >= ch.inventory.Count || stoneInvIdx < 0 || stoneInvIdx >= ch.inventory.Count)
            {
                msg = "Hãy đặt Trang bị (+7 trở lên) và Đá Thức Tỉnh / Đá Quý Tăng Hạng vào ô tương ứng!";
                return false;
            }

            var invEquip = ch.inventory[equipInvIdx];
            var invStone = ch.inventory[stoneInvIdx];
            var defEquip = db.GetItem(invEquip.itemId);
            var defStone = db.GetItem(invStone.itemId);

            // A missing definition for either entry gets the same message as a stone that is not
            // an accepted catalyst.
            if (defEquip == null || defStone == null || !IsAwakenOrClassUpStone(defStone))
            {
                msg = "Vật phẩm xúc tác phải là Đá Thức Tỉnh hoặc Đá Quý Tăng Hạng!";
                return false;
            }

            // 1. Level requirement (>= +7)
            if (invEquip.optLevel < 7)
            {
                msg = $"Trang bị cần đạt ít nhất (+7) mới có thể Thức Tỉnh / Tăng Hạng (hiện tại: +{invEquip.optLevel})!";
                return false;
            }

            // Upper-casing makes the marker checks ignore case. A stone whose code contains
            // CLASSUP takes the class-up path, and any other accepted stone takes the awakening
            // path.
            string stoneCode = (defStone.code ?? "").ToUpperInvariant();
            bool isClassUp = stoneCode.Contains("CLASSUP");

            // 2. Category match
            string slotGroup = RensarenWorldDatabase.GetMagicOptionSlotGroup(defEquip.slot);
            if (!isClassUp)
            {
                bool categoryMatch = false;
                // For awakening, the equipment degree must equal the stone degree, with a floor of
                // 11. A degree-12 stone needs degree-12 gear, and a stone of degree 0 or 10 is
                // treated as degree 11.
                int reqStoneDegree = Mathf.Max(11, defStone.degree);

                if (defEquip.degree != reqStoneDegree)
                {
                    msg = $"Đá Thức Tỉnh Cấp {reqStoneDegree} chỉ dùng cho trang bị Cấp {reqStoneDegree} (đang đặt Cấp {defEquip.degree})!";
                    return false;
                }

                // The category marker in the stone code must match the slot group of the
                // equipment. For example, a code containing _SH_ only accepts gear whose slot maps
                // to shield. A code with none of the four markers leaves categoryMatch false and
                // is rejected.
                if (stoneCode.Contains("_WE_") && slotGroup == "weapon") categoryMatch = true;
                else if (stoneCode.Contains("_SH_") && slotGroup == "shield") categoryMatch = true;
                else if (stoneCode.Contains("_AR_") && slotGroup == "armor") categoryMatch = true;
                else if (stoneCode.Contains("_AC_") && slotGroup == "accessory") categoryMatch = true;

                if (!categoryMatch)
                {
                    msg = $"{defStone.name} không khớp loại trang bị ({defEquip.name})!";
                    return false;
                }
            }
            else
            {
                // Class-up only raises sealTier, which is capped at 3, so gear already at tier 3
                // is turned away before any stone is spent.
                if (defEquip.sealTier >= 3)
                {
                    msg = $"{defEquip.name} đã đạt hạng cao nhất (Nhật Ấn / Seal of Sun)!";
                    return false;
                }
            }

            // 3. Find next tier
            RensarenGameItemDef nextDef = null;
            // Awakening moves to the next degree at the same seal tier, while class-up keeps the
            // degree and asks for the next seal tier. Example: degree 11 tier 1 awakens to degree
            // 12 tier 1, or classes up to degree 11 tier 2.
            int targetDegree = isClassUp ? defEquip.degree : defEquip.degree + 1;
            int targetSealTier = isClassUp ? Mathf.Min(3, defEquip.sealTier + 1) : defEquip.sealTier;

            // A candidate must have the same slot and the target degree. It must also match race
            // and gender unless either side has a negative value, which counts as unrestricted. It
            // must match subType only when the source item has one.
            foreach (var p in db.Items)
            {
                if (p == null) continue;
                if (p.id == defEquip.id) continue;
                if (p.slot != defEquip.slot) continue;
                if (p.degree != targetDegree) continue;
                if (p.race != defEquip.race && p.race >= 0 && defEquip.race >= 0) continue;
                if (p.reqGender != defEquip.reqGender && p.reqGender >= 0 && defEquip.reqGender >= 0) continue;
                if (!string.IsNullOrEmpty(defEquip.subType) && p.subType != defEquip.subType) continue;

                // Priority match for specific seal tier & SoX upgrade
                if (p.sealTier == targetSealTier)
                {
                    nextDef = p;
                    break;
                }
                else if (nextDef == null && isClassUp && p.sealTier > defEquip.sealTier)
                {
                    nextDef = p; // Fallback (e.g. climbing to SoO)
                }
                else if (nextDef == null && !isClassUp)
                {
                    nextDef = p; // Fallback general
                }
            }

            // Every failure up to here leaves the inventory untouched. The stone is only consumed
            // once a target item has been found.
            if (nextDef == null)
            {
                if (isClassUp)
                    msg = $"Không tìm thấy phiên bản thăng hạng cao hơn của {defEquip.name} trong dữ liệu Cấp {defEquip.degree}!";
                else
                    msg = $"Không tìm thấy trang bị Cấp {targetDegree} tương ứng để thức tỉnh {defEquip.name}!";
                return false;
            }

            // The stone is spent whether the roll succeeds or fails. A stack that drops to zero or
            // below is removed from the inventory.
            invStone.count--;
            if (invStone.count <= 0) ch.inventory.Remove(invStone);

            // Random.value lies between 0 and 1 inclusive, so this gives a 30% chance of success,
            // matching the rate named in the failure message.
            succeeded = UnityEngine.Random.value <= 0.3f;
            if (succeeded)
            {
                invEquip.itemId = nextDef.id;
                // Success trades 7 enhancement levels for the new item, so +9 becomes +2 and +7
                // becomes +0. Since +7 was required above, the floor at 0 only guards the range.
                invEquip.optLevel = Mathf.Max(0, invEquip.optLevel - 7);
                RensarenAudioManager.Instance?.PlayAlchemySuccess();

                if (_playerGo != null)
                    RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 10f, new Color(1f, 0.85f, 0.32f), 11f);

                string actionDesc = isClassUp ? "TĂNG HẠNG" : "THỨC TỈNH";
                msg = $"{actionDesc} THÀNH CÔNG! [{defEquip.name}] đã hóa thân thành [{nextDef.name}] (+{invEquip.optLevel})!";
                Hud?.ShowNoticeBanner($"CHÚC MỪNG! {ch.characterName} {actionDesc.ToLower()} thành công [{nextDef.name}]!", "alchemy", true);
            }
            else
            {
                RensarenAudioManager.Instance?.PlayAlchemyFailure();
                string actionDesc = isClassUp ? "Tăng hạng" : "Thức tỉnh";
                msg = $"{actionDesc} thất bại (tỉ lệ 30%). {defStone.name} tan vỡ, trang bị [{defEquip.name}] được bảo toàn!";
            }

            // The save runs after both outcomes because the stone was consumed in either case.
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Recipes without requiresLearn are always usable. Other recipes need their id in
        /// learnedRecipeIds, and a null character or null list counts as not learned.
        /// </summary>
        public static bool IsRecipeLearned(RensarenSavedCharacter ch, RensarenCraftRecipeDef recipe)
        {
            if (recipe == null) return false;
            if (!recipe.requiresLearn) return true;
            return ch?.learnedRecipeIds != null && ch.learnedRecipeIds.Contains(recipe.id);
        }

        public bool TryLearnAlchemyRecipe(RensarenCraftRecipeDef recipe, out string msg)
        {
            msg = "";
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || recipe == null)
            {
                msg = "Không tìm thấy công thức hợp lệ!";
                return false;
            }

            // Creating the list here lets the recipe id be appended later without another null
            // check.
            if (ch.learnedRecipeIds == null) ch.learnedRecipeIds = new List<int>();
            if (IsRecipeLearned(ch, recipe))
            {
                msg = $"Bạn đã học công thức [{recipe.name}] rồi!";
                return false;
            }

            if (recipe.reqLevel > 0 && ch.level < recipe.reqLevel)
            {
                msg = $"Không thể học công thức! Yêu cầu nhân vật đạt Cấp {recipe.reqLevel} (Hiện tại: Cấp {ch.level}).";
                return false;
            }

            // A negative learn cost is clamped to 0, so learning never adds gold. The value is
            // widened to long before it is compared with the gold balance.
            long learnCost = Math.Max(0L, (long)recipe.learnCostGold);
            if (ch.gold < learnCost)
            {
                msg = $"Không đủ Vàng để học công thức! Cần {learnCost:N0} Vàng.";
                return false;
            }

            // Gold is only deducted, and the id recorded, after the duplicate, level and gold
            // checks pass. Both changes are saved together.
            ch.gold -= learnCost;
            ch.learnedRecipeIds.Add(recipe.id);
            RensarenAudioManager.Instance?.PlayAlchemySuccess();
            RensarenSaveProfileStore.Save();
            msg = $"Bạn đã học thành công công thức [{recipe.name}] (-{learnCost:N0} Vàng)! Mở Chế tạo (phím A) hoặc Giả Kim Thuật (phím Y → Chế tạo công thức) để thực hiện.";
            return true;
        }

        public bool TryCraftRecipe(RensarenCraftRecipeDef recipe, int batchCount = 1)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            // These local helpers capture ch and are only called after the null check below.
            // CountBag adds up counts across every stack with the item's id, so several split
            // stacks together can cover a cost. A null definition counts as zero.
            int CountBag(RensarenGameItemDef p)
            {
                if (p == null) return 0;
                int n = 0;
                for (int i = 0; i < ch.inventory.Count; i++)
                    if (ch.inventory[i].itemId == p.id) n += ch.inventory[i].count;
                return n;
            }
            void ConsumeBag(RensarenGameItemDef p, int qty)
            {
                if (p == null || qty <= 0) return;
                // The loop walks backwards so that RemoveAt on an emptied stack does not skip the
                // next entry, and it takes from the last stacks first. Example: stacks of 3 and 5
                // in that order with qty 6 take all 5 from the later stack and remove it, then 1
                // from the first.
                for (int i = ch.inventory.Count - 1; i >= 0 && qty > 0; i--)
                {
                    if (ch.inventory[i].itemId != p.id) continue;
                    int rem = Mathf.Min(qty, ch.inventory[i].count);
                    ch.inventory[i].count -= rem;
                    qty -= rem;
                    if (ch.inventory[i].count <= 0) ch.inventory.RemoveAt(i);
                }
            }

            var db = RensarenWorldDatabase.Instance;
            if (ch == null || recipe == null || db == null) return false;
            if (!IsRecipeLearned(ch, recipe))
            {
                Hud?.ShowToast($"Bạn chưa học công thức [{recipe.name}]! Hãy gặp Chủ Tiệm Tạp Hóa → [Học công thức] trước.", true);
                RensarenAudioManager.Instance?.PlayUiError();
                return false;
            }

            // Nothing is paid when the result has no room: as in AddInventoryItem, it needs a free
            // slot unless a stack of it already exists.
            var resDef = db.GetItem(recipe.resultItemId);
            // The full-bag bypass needs a stackable result and any existing stack of it, however
            // full that stack is.
            if (!(resDef != null && resDef.maxStack > 1 && ch.inventory.Exists(x => x.itemId == resDef.id)) && ch.inventory.Count >= GetEffectiveMaxInventorySlots(ch))
            {
                Hud?.ShowToast($"Hành trang đã đầy ({ch.inventory.Count}/{GetEffectiveMaxInventorySlots(ch)}), không thể chế tạo!", true);
                return false;
            }

            // The batch size is limited to 1 through 20 and multiplies every cost and the output
            // count.
            batchCount = Mathf.Clamp(batchCount, 1, 20);
            // The element tier follows the recipe degree; 0 or below is treated as 1, and the cap
            // is 12. It is formatted with two digits, so tier 3 looks up codes ending in _03.
            int tier = Mathf.Clamp(recipe.degree > 0 ? recipe.degree : 1, 1, 12);
            // A recipe with no element costs goes straight to gold payment.
            bool usedElement = recipe.earthCost + recipe.waterCost + recipe.fireCost + recipe.windCost > 0;
            bool paidWithElements = false;
            if (usedElement)
            {
                var elE = db.GetItemByCode($"ITEM_ETC_ARCHEMY_ELEMENT_EARTH_{tier:00}");
                var elW = db.GetItemByCode($"ITEM_ETC_ARCHEMY_ELEMENT_WATER_{tier:00}");
                var elF = db.GetItemByCode($"ITEM_ETC_ARCHEMY_ELEMENT_FIRE_{tier:00}");
                var elN = db.GetItemByCode($"ITEM_ETC_ARCHEMY_ELEMENT_WIND_{tier:00}");
                int needE = recipe.earthCost * batchCount;
                int needW = recipe.waterCost * batchCount;
                int needF = recipe.fireCost * batchCount;
                int needN = recipe.windCost * batchCount;
                // Element payment is all or nothing. If any of the four amounts is short, nothing
                // is consumed and the recipe falls back to gold. A missing element definition
                // counts as zero held, which only passes when that element's requirement is 0.
                if (CountBag(elE) >= needE && CountBag(elW) >= needW && CountBag(elF) >= needF && CountBag(elN) >= needN)
                {
                    ConsumeBag(elE, needE);
                    ConsumeBag(elW, needW);
                    ConsumeBag(elF, needF);
                    ConsumeBag(elN, needN);
                    paidWithElements = true;
                }
            }

            // When elements were paid the gold cost is zero. Otherwise the gold cost scales with
            // the batch in long arithmetic, for example 1,500 gold times 4 gives 6,000.
            long goldCost = paidWithElements ? 0L : (long)recipe.goldCost * batchCount;
            // Only a positive cost is checked against the balance.
            if (goldCost > 0 && ch.gold < goldCost)
            {
                Hud?.ShowToast($"Cần đủ 4 Nguyên Tố Bậc {tier} hoặc {goldCost:N0} Vàng để tinh luyện!", true);
                return false;
            }

            ch.gold -= goldCost;
            // At least one item is produced per batch, so resultCount 0 with a batch of 3 yields
            // 3.
            int totalOut = Mathf.Max(1, recipe.resultCount) * batchCount;
            AddInventoryItem(recipe.resultItemId, totalOut);
            RensarenAudioManager.Instance?.PlayUiOpen();

            if (_playerGo != null)
                RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 8f, new Color(0.95f, 0.78f, 0.3f), 6f);

            // The message names the element tier when elements were used, and the gold spent
            // otherwise.
            Hud?.ShowToast(paidWithElements
                ? $"Tinh luyện chuẩn PK2 thành công: {recipe.name} x{totalOut} (dùng Nguyên Tố Bậc {tier})!"
                : $"Chế tạo thành công: {recipe.name} x{totalOut} (-{goldCost:N0} Vàng)!", true);
            RensarenSaveProfileStore.Save();
            return true;
        }

        // ================================================================
        // ITEM MALL
        // ================================================================
        public bool TryBuyItemMall(RensarenItemMallEntryDef entry)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || entry == null) return false;
            // The item must exist in the database before any payment is attempted.
            var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);
            if (def == null) return false;
            if (ch.silkBalance < entry.silkPrice)
            {
                Hud?.ShowToast($"Không đủ Silk (cần {entry.silkPrice:N0} Silk)!", true);
                return false;
            }
            // An entry with a count of 0 or less still gives one item.
            int buyQty = Mathf.Max(1, entry.count);
            // Here the free-slot bypass needs an existing stack below maxStack, and null inventory
            // entries are skipped. The balance check above uses the locally stored silk.
            bool hasStackableSlot = def.maxStack > 1 && ch.inventory.Exists(x => x != null && x.itemId == def.id && x.count < def.maxStack);
            int effSlots = GetEffectiveMaxInventorySlots(ch);
            if (!hasStackableSlot && ch.inventory.Count >= effSlots)
            {
                Hud?.ShowToast($"Hành trang đã đầy ({ch.inventory.Count}/{effSlots}), hãy dọn bớt ô trống trước khi mua!", true);
                return false;
            }

            var online = RensarenOnlineClient.Instance;
            // When authenticated, the server charges the silk, and the method returns true at
            // once, before the result arrives. The inventory and balance only change inside the
            // callback.
            if (online != null && online.IsAuthenticated)
            {
                online.SpendSilkOnline(entry.silkPrice, $"Mua {def.name} x{buyQty}", def.id, (ok, msgServer, newSilk) =>
                {
                    if (!ok)
                    {
                        Hud?.ShowToast(!string.IsNullOrEmpty(msgServer) ? msgServer : "Thanh toán Silk thất bại!", true);
                        return;
                    }

                    // The balance reported by the server replaces the local one instead of being
                    // subtracted. The item is added only after the charge succeeded.
                    ch.silkBalance = newSilk;
                    AddInventoryItem(def.id, buyQty);
                    RensarenAudioManager.Instance?.PlayUiOpen();
                    string qtySuf = buyQty > 1 ? $" x{buyQty}" : "";
                    Hud?.ShowToast($"Đã mua [{def.name}{qtySuf}] (-{entry.silkPrice:N0} Silk) — kiểm tra trong Hành trang (I)!", true);
                    RensarenSaveProfileStore.Save();
                });
                return true;
            }

            // Không kết nối VPS: giữ hành vi ngoại tuyến như cũ
            ch.silkBalance -= entry.silkPrice;
            AddInventoryItem(def.id, buyQty);
            RensarenAudioManager.Instance?.PlayUiOpen();
            string qtySufOff = buyQty > 1 ? $" x{buyQty}" : "";
            Hud?.ShowToast($"Đã mua [{def.name}{qtySufOff}] (-{entry.silkPrice:N0} Silk) — kiểm tra trong Hành trang (I)!", true);
            RensarenSaveProfileStore.Save();
            return true;
        }

        // ================================================================
        // EQUIPPED ARMOR VISUALS
        // ================================================================
        public void RefreshPlayerEquipmentVisuals(bool updatePose = true)
        {
            // Both the character data and the spawned player object are needed. Without either,
            // nothing happens, not even the HUD notice or the server broadcast.
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || _playerGo == null) return;

            var asm = _playerGo.GetComponent<RensarenCharacterAssembler>();
            if (asm != null)
            {
                asm.ApplyEquippedArmor((RensarenRace)ch.race, (RensarenGender)ch.gender, 
                    ch.headItemId, ch.shoulderItemId, ch.chestItemId, 
                    ch.legsItemId, ch.handsItemId, ch.feetItemId, 
                    0);
                asm.ApplyAvatarVisuals(ch.avatarHatId, ch.avatarDressId, ch.avatarAttachId, ch.avatarSpiritId, ch.avatarFlagId, Stats != null && Stats.IsNasrunAwakened, false);
                asm.ApplyJobSuitVisual(ch.jobSuitId, Stats != null && Stats.IsNasrunAwakened);

                // Weapon and shield enhancement levels come from the equippedMeta entries whose
                // slot key matches, ignoring case. A missing list or entry gives 0.
                int wDeg = ch.equippedMeta?.Find(m => string.Equals(m.slotKey, "weapon", StringComparison.OrdinalIgnoreCase))?.optLevel ?? 0;
                int sDeg = ch.equippedMeta?.Find(m => string.Equals(m.slotKey, "shield", StringComparison.OrdinalIgnoreCase))?.optLevel ?? 0;
                asm.ApplyWeaponAndShield((RensarenGender)ch.gender, ch.weaponId, ch.shieldId, wDeg, sDeg);

                // The stance is replayed only when updatePose is set and no cast is in progress;
                // while casting, this step is skipped.
                if (updatePose && (Combat == null || !Combat.IsCasting))
                {
                    bool isMounted = CompanionCtrl != null && CompanionCtrl.IsMounted;
                    // Priority runs mounted, then sitting, then the Nasrun awakened idle,
                    // otherwise the normal idle. While mounted, weapon id 0 is passed instead of
                    // the equipped weapon.
                    string pStanceState = isMounted ? "ride_idle" : (Stats != null && Stats.IsSitting ? "sit" : (Stats != null && Stats.IsNasrunAwakened ? "nasrun_idle" : "idle"));
                    asm.PlayActionState(pStanceState, isMounted ? 0 : ch.weaponId, true, -1f);
                }
            }
            Hud?.NotifyEquipmentChanged();

            // Broadcast appearance change to the server
            var online = RensarenOnlineClient.Instance;
            // Appearance is only broadcast over a connected WebSocket. When no current city is
            // set, the city id falls back to the saved cityId.
            if (online != null && online.IsWebSocketConnected)
            {
                online.SendEquipUpdate(ch, CurrentCity != null ? CurrentCity.id : ch.cityId, _playerGo.transform.position, _playerGo.transform.eulerAngles.y);
            }
        }

        // ================================================================
        // QUICK SLOT BAR
        // ================================================================

        /// <summary>Ô 8–11 của mỗi trang: 4 nút túi trên thanh.</summary>
        public static bool IsQuickSlotItemRow(int slot)
        {
            // The double modulo keeps the column within the page even for negative slots. Columns
            // at or above QuickSkillSlotsPerPage form the item row. If a page had 12 slots and 8
            // skill columns, slot 20 would be column 8 and therefore an item slot.
            return (((slot % QuickSlotsPerPage) + QuickSlotsPerPage) % QuickSlotsPerPage) >= QuickSkillSlotsPerPage;
        }

        /// <summary>Chuyển bố cục cũ và đưa mỗi bind về đúng hàng (kỹ năng ô 0–7, vật phẩm ô 8–11).</summary>
        public static void NormalizeQuickSlotRows(RensarenSavedCharacter ch)
        {
            if (ch == null || ch.quickSlots == null) return;
            bool changed = false;

            // Searches three pages, starting firstOffset pages after startPage and wrapping modulo
            // 3. It returns the first unused column in the requested row, or -1 when there is
            // none. With firstOffset 1 the starting page is tried last: from page 2 the order is
            // pages 0, 1, 2.
            int FindFreeSlot(HashSet<int> used, int startPage, int firstOffset, bool itemRow)
            {
                int colStart = itemRow ? QuickSkillSlotsPerPage : 0;
                int colEnd = itemRow ? QuickSlotsPerPage : QuickSkillSlotsPerPage;
                for (int offset = firstOffset; offset < firstOffset + 3; offset++)
                {
                    int page = (startPage + offset) % 3;
                    for (int col = colStart; col < colEnd; col++)
                    {
                        int candidate = page * QuickSlotsPerPage + col;
                        if (!used.Contains(candidate)) return candidate;
                    }
                }
                return -1;
            }

            // Any stored layout version other than the current one is treated as migrated. Only
            // version 15 has its entries remapped; other versions just get the new number and then
            // pass through the row repair below.
            if (ch.quickSlotsLayoutVersion != QuickSlotsLayoutVersionCurrent)
            {
                if (ch.quickSlotsLayoutVersion == 15)
                {
                    // Bố cục cũ: 15 ô mỗi trang
                    var kept = new List<RensarenQuickSlotEntry>(ch.quickSlots.Count);
                    var taken = new HashSet<int>();
                    var overflowSkills = new List<(int page, RensarenQuickSlotEntry entry)>();
                    var overflowItems = new List<(int page, RensarenQuickSlotEntry entry)>();
                    foreach (var q in ch.quickSlots)
                    {
                        if (q == null || q.slot < 0) continue;
                        // Old slots are split into pages of 15. The page is clamped to 0 through
                        // 2, so entries beyond page 2 compete for page 2 positions and may
                        // overflow.
                        int oldPage = Mathf.Clamp(q.slot / 15, 0, 2);
                        int oldCol = q.slot % 15;
                        if (string.Equals(q.kind, "item", StringComparison.OrdinalIgnoreCase))
                        {
                            // Old item columns of 10 and above map to column minus 10, and lower
                            // ones wrap by QuickItemSlotsPerPage. Example: old slot 27 is page 1
                            // column 12, which gives item column 2. It is kept there only if that
                            // column fits the item row and is still free.
                            int itemCol = oldCol >= 10 ? oldCol - 10 : oldCol % QuickItemSlotsPerPage;
                            int target = oldPage * QuickSlotsPerPage + QuickSkillSlotsPerPage + itemCol;
                            // taken.Add returns false for a target already claimed, so the first
                            // entry in list order keeps it and later ones overflow.
                            if (itemCol < QuickItemSlotsPerPage && taken.Add(target))
                            {
                                q.slot = target;
                                kept.Add(q);
                            }
                            else overflowItems.Add((oldPage, q));
                        }
                        else
                        {
                            // Skills keep their old column if it lies in the skill row and is
                            // free. Columns beyond the skill row overflow.
                            int target = oldPage * QuickSlotsPerPage + oldCol;
                            if (oldCol < QuickSkillSlotsPerPage && taken.Add(target))
                            {
                                q.slot = target;
                                kept.Add(q);
                            }
                            else overflowSkills.Add((oldPage, q));
                        }
                    }

                    // Overflow entries are placed starting from the page after their old page,
                    // skills before items. Entries that find no free slot are dropped.
                    foreach (var (page, entry) in overflowSkills)
                    {
                        int free = FindFreeSlot(taken, page, 1, false);
                        if (free < 0) continue;
                        entry.slot = free;
                        taken.Add(free);
                        kept.Add(entry);
                    }
                    foreach (var (page, entry) in overflowItems)
                    {
                        int free = FindFreeSlot(taken, page, 1, true);
                        if (free < 0) continue;
                        entry.slot = free;
                        taken.Add(free);
                        kept.Add(entry);
                    }

                    // The list is rebuilt from kept only, so dropped overflow entries are removed
                    // from the save.
                    ch.quickSlots.Clear();
                    ch.quickSlots.AddRange(kept);
                }
                // The version is updated and marked changed even when no entries were remapped.
                ch.quickSlotsLayoutVersion = QuickSlotsLayoutVersionCurrent;
                changed = true;
            }

            // An empty bar needs no row repair, but a migrated version number still has to be
            // saved.
            if (ch.quickSlots.Count == 0)
            {
                if (changed) RensarenSaveProfileStore.Save();
                return;
            }

            var used = new HashSet<int>();
            var misplacedSkills = new List<RensarenQuickSlotEntry>();
            var misplacedItems = new List<RensarenQuickSlotEntry>();
            // The loop runs backwards so RemoveAt does not skip entries. Null or out-of-range
            // binds are deleted, and binds in the wrong row are pulled out to be placed again. A
            // second bind on a slot already seen is deleted, so for duplicates the entry later in
            // the list wins.
            for (int i = ch.quickSlots.Count - 1; i >= 0; i--)
            {
                var q = ch.quickSlots[i];
                if (q == null || q.slot < 0 || q.slot > MaxQuickSlotIndex)
                {
                    ch.quickSlots.RemoveAt(i);
                    changed = true;
                    continue;
                }

                bool inItemRow = IsQuickSlotItemRow(q.slot);
                bool isItem = string.Equals(q.kind, "item", StringComparison.OrdinalIgnoreCase);
                if (inItemRow && !isItem)
                {
                    misplacedSkills.Add(q);
                    ch.quickSlots.RemoveAt(i);
                }
                else if (!inItemRow && isItem)
                {
                    misplacedItems.Add(q);
                    ch.quickSlots.RemoveAt(i);
                }
                else if (!used.Add(q.slot))
                {
                    ch.quickSlots.RemoveAt(i);
                    changed = true;
                }
            }

            // Pulled-out binds count as a change even if they are put back in the same place.
            if (misplacedSkills.Count > 0 || misplacedItems.Count > 0) changed = true;

            // Misplaced binds look for space starting on their own page (offset 0), then the
            // following pages. Binds with no room anywhere are dropped.
            foreach (var q in misplacedSkills)
            {
                int free = FindFreeSlot(used, Mathf.Clamp(q.slot / QuickSlotsPerPage, 0, 2), 0, false);
                if (free < 0) continue;
                q.slot = free;
                used.Add(free);
                ch.quickSlots.Add(q);
            }
            foreach (var q in misplacedItems)
            {
                int free = FindFreeSlot(used, Mathf.Clamp(q.slot / QuickSlotsPerPage, 0, 2), 0, true);
                if (free < 0) continue;
                q.slot = free;
                used.Add(free);
                ch.quickSlots.Add(q);
            }

            // The save happens once, at the end, and only when something was altered.
            if (changed) RensarenSaveProfileStore.Save();
        }

        public void AssignQuickSlot(int slot, string kind, int refId)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || slot < 0 || slot > MaxQuickSlotIndex) return;
            bool wantsItemRow = IsQuickSlotItemRow(slot);
            bool isItem = string.Equals(kind, "item", StringComparison.OrdinalIgnoreCase);
            // A bind is refused when its kind does not fit the row: kind item only goes in item
            // columns, and any other kind only in skill columns. The kind comparison ignores case.
            if (wantsItemRow != isItem) return;
            // Existing binds on the slot are removed first so the slot ends up holding exactly one
            // entry.
            ch.quickSlots.RemoveAll(q => q.slot == slot);
            ch.quickSlots.Add(new RensarenQuickSlotEntry { slot = slot, kind = kind, refId = refId });
            RensarenSaveProfileStore.Save();
            Hud?.RefreshQuickBar();
        }

        /// <summary>Hoán đổi bind (kéo–thả trên thanh nhanh).</summary>
        public void SwapQuickSlots(int fromSlot, int toSlot)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || fromSlot < 0 || fromSlot > MaxQuickSlotIndex || toSlot < 0 || toSlot > MaxQuickSlotIndex ||
                fromSlot == toSlot) return;
            // A swap stays within one row type. Either side may be empty, in which case the single
            // bind simply moves.
            if (IsQuickSlotItemRow(fromSlot) != IsQuickSlotItemRow(toSlot)) return;
            var ea = ch.quickSlots.Find(q => q.slot == fromSlot);
            var eb = ch.quickSlots.Find(q => q.slot == toSlot);
            if (ea == null && eb == null) return;
            if (ea != null) ea.slot = toSlot;
            if (eb != null) eb.slot = fromSlot;
            RensarenSaveProfileStore.Save();
            Hud?.RefreshQuickBar();
        }

        public void ClearQuickSlot(int slot)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || slot < 0 || slot > MaxQuickSlotIndex) return;
            ch.quickSlots.RemoveAll(q => q.slot == slot);
            RensarenSaveProfileStore.Save();
            Hud?.RefreshQuickBar();
        }

        public void UseQuickSlot(int slot)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null) return;
            var entry = ch.quickSlots.Find(q => q.slot == slot);
            if (entry == null) return;
            // Kinds are compared exactly here. Skills are cast at the player controller's selected
            // monster, which may be null.
            if (entry.kind == "skill")
                Combat?.TryCastSkill(entry.refId, PlayerCtrl?.SelectedMonster, false);
            else if (entry.kind == "item")
            {
                // Item binds hold an item id, not an inventory position, so the first stack with
                // that id is used or equipped. If no stack is left, a toast reports it.
                int invIdx = ch.inventory.FindIndex(i => i.itemId == entry.refId);
                if (invIdx >= 0) UseOrEquipInventoryIndex(invIdx);
                else Hud?.ShowToast("Đã hết vật phẩm!", true);
            }

            Hud?.RefreshQuickBar();
        }

        // ================================================================
        // DEATH HANDLING
        // ================================================================
        public void HandlePlayerDeath()
        {
            // The pending return cast and the normal attack are stopped before either the revive
            // or the death path runs.
            CancelReturnCast(null);
            Combat?.CancelNormalAttack();
            var ch = Stats?.CharData;
            // The death position is only recorded when a city and the player object both exist;
            // otherwise the previous values stay.
            if (ch != null && CurrentCity != null && _playerGo != null)
            {
                // Ghi nhận tọa độ vị trí tử vong cuối cùng
                ch.lastDeathCityId = CurrentCity.id;
                ch.lastDeathX = _playerGo.transform.position.x;
                ch.lastDeathY = _playerGo.transform.position.y;
                ch.lastDeathZ = _playerGo.transform.position.z;
            }

            // Check for Special Talisman Resurrection (100% Full Revive)
            if (Stats != null && Stats.ActiveBuffs != null)
            {
                // A buff with skill id -997 acts as a one-time full revive. It is removed, the
                // player is restored, and the normal death path is skipped entirely.
                int specialIdx = Stats.ActiveBuffs.FindIndex(b => b != null && b.skillId == -997);
                if (specialIdx >= 0)
                {
                    // Remove the consumed resurrection buff
                    Stats.ActiveBuffs.RemoveAt(specialIdx);

                    // Revive completely (100% HP/MP)
                    Stats.ReviveFull();

                    // Reset character animations immediately
                    PlayerCtrl?.Assembler?.SetAnimFrozen(false);
                    // The eyes are reopened, and idle is played with the current weapon id, using
                    // weapon 0 when there is no character.
                    PlayerCtrl?.Assembler?.SetEyesForcedClosed(false);
                    PlayerCtrl?.Assembler?.PlayActionState("idle", ch != null ? ch.weaponId : 0, true, 0.06f);

                    // Play item_life blessing effect on the character
                    SpawnConsumableCharacterVfx("system/item_life.efp", new Color(1.0f, 0.92f, 0.52f), 2.4f, false);

                    // Play revive sound
                    RensarenAudioManager.Instance?.PlayRevive();

                    // Grant 5s immunity with emotion sparkle
                    ActivateReviveUntouchable(5.0f, true);

                    Hud?.ShowToast("Hộ Mệnh Hồi Sinh 100% kích hoạt: Đã hồi sinh đầy 100% HP & MP (Bất khả xâm phạm 5 giây)!", true);
                    Hud?.RefreshPlayerMiniInfo();
                    // Saving here stores the consumed buff and the restored state before
                    // returning.
                    RensarenSaveProfileStore.Save();
                    return;
                }
            }

            // This point is reached only when no revive buff was found.
            CancelReturnCast(null);
            RensarenEfpRuntime.ClearHarmonySanctuaryField(true);
            // Knockdown is read before statuses are cleared, and it selects the downdie animation
            // over die.
            bool wasKnockedDown = Stats != null && Stats.IsKnockedDown;
            PlayerCtrl?.ClearTarget();

            PlayerCtrl?.Assembler?.SetAnimFrozen(false);
            PlayerCtrl?.Assembler?.SetEyesForcedClosed(true);
            PlayerCtrl?.Assembler?.PlayActionState(wasKnockedDown ? "downdie" : "die", Stats.CharData.weaponId, false, 0.05f);
            Stats?.ClearAllBadStatuses();
            Stats?.ClearSkillBuffsOnDeath();
            if (Stats?.CharData != null)
            {
                RensarenAudioManager.Instance?.PlayCharVoice(Stats.CharData.charRefId, Stats.CharData.race, Stats.CharData.gender, "die", true, 0.95f);
            }

            // Handling of trade cargo on death is handed to JobTrade when one is present.
            JobTrade?.OnPlayerDiedWithCargo();

            // The save runs before the revive modal opens, so the death position and cleared buffs
            // are already stored when the player chooses how to revive.
            RensarenSaveProfileStore.Save();
            Hud?.ShowDeathReviveModal();
        }
    }
}

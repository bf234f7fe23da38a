/*
 * Handles the player's trading and utility actions on the current character's data. It covers shop
 * purchases in gold, guild points or honor points, selling into a five-entry buyback list and
 * buying back, repairs, moving items and gold between the bag and the warehouse, and four weapon
 * quick slots. It also runs two timed casts, a pet or mount summon and a return-scroll teleport,
 * through fields that a Begin method fills and a Complete or Cancel method clears. Most actions
 * check first, then change Stats.CharData, refresh the HUD, recalculate stats and save the
 * profile. Most failures show a toast and return false before anything changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.EventSystems;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine.Serialization;

namespace RENSAREN.World
{
    /// <summary>
    /// <c>RensarenWorldManager.cs</c> — logic cửa hàng, trang bị, bán đồ.
    /// Phần còn lại trong cùng namespace: RensarenWorldManager.*.cs
    /// </summary>
    public partial class RensarenWorldManager
    {
        // --- Trading Logic ---
        public bool BuyShopItem(int itemId, int price, int qty = 1, int paymentDevice = 1)
        {
            // A missing Stats gives a null ch here, so the later Stats.Recalculate call is only
            // reached when Stats exists.
            var ch = Stats?.CharData;
            var def = RensarenWorldDatabase.Instance.GetItem(itemId);
            if (ch == null || def == null) return false;

            // --- CHỈ HỖ TRỢ 1 TRONG 3 ĐỒNG TIỀN CỦA GAME RENSAREN ---
            // paymentDevice = 1: Tiền Vàng truyền thống (Mặc định cho NPC thường)
            // paymentDevice = 8: Tiền Điểm Bang Hội (Guild Points)
            // paymentDevice = 32: Tiền Điểm Danh Vọng (Honor Points)

            qty = Mathf.Max(1, qty);
            // Price and quantity are each floored at 1 and multiplied in long, so a bulk purchase
            // cannot overflow int. For example, price 250 and qty 4 give 1000, and price 0 and qty
            // 3 give 3.
            long totalCost = (long)Mathf.Max(1, price) * qty;
            // The currency name only appears in the guild-point and honor-point toasts. The gold
            // toast has its own wording.
            string currencyNameVi = GetCurrencyNameVi(paymentDevice);

            // 32 selects honor points and 8 selects guild points. Any other value, including the
            // default 1, is charged in gold.
            if (paymentDevice == 32)
            {
                if (ch.honorPoints < totalCost)
                {
                    Hud?.ShowToast($"Không đủ {currencyNameVi} (cần {totalCost:N0}, hiện có {ch.honorPoints:N0})!", true);
                    return false;
                }
            }
            else if (paymentDevice == 8)
            {
                if (ch.guildPoints < totalCost)
                {
                    Hud?.ShowToast($"Không đủ {currencyNameVi} (cần {totalCost:N0}, hiện có {ch.guildPoints:N0})!", true);
                    return false;
                }
            }
            else
            {
                if (totalCost > ch.gold)
                {
                    Hud?.ShowToast($"Không đủ Vàng (cần {totalCost:N0} Vàng)!", true);
                    return false;
                }
            }

            // A stackable item the bag already holds merges into that stack, so no free slot is
            // needed. In every other case the bag must have at least one free slot, judged by the
            // effective slot limit.
            var stackIdx = def.maxStack > 1 ? ch.inventory.FindIndex(i => i.itemId == itemId) : -1;
            if (stackIdx < 0 && ch.inventory.Count >= GetEffectiveMaxInventorySlots(ch))
            {
                Hud?.ShowToast("Hành trang đã đầy!", true);
                return false;
            }

            // Trừ tiền theo loại đồng tiền tương ứng
            if (paymentDevice == 32)
            {
                // This deduction runs only after the affordability check above has passed, so the
                // balance stays at zero or above.
                ch.honorPoints -= (int)totalCost;
            }
            else if (paymentDevice == 8)
            {
                ch.guildPoints -= (int)totalCost;
            }
            else
            {
                ch.gold -= totalCost;
            }

            // Non-stackable items are added as one entry per unit, each with count 1, upgrade
            // level 0, a fresh seven-element white-stat array and no magic options. Stackable
            // items go through AddInventoryItem with the whole quantity.
            if (def.maxStack <= 1)
            {
                for (var i = 0; i < qty; i++)
                    AddInventoryItemEntry(new RensarenInvItemEntry { itemId = itemId, count = 1, optLevel = 0, whitePct = 0, whiteStats = new int[7], magicOpts = new List<RensarenItemMagicOpt>() });
            }
            else
            {
                AddInventoryItem(itemId, qty);
            }

            // Stats are recalculated and the profile saved only after both payment and delivery
            // are done, so the saved state includes both.
            RensarenAudioManager.Instance?.PlayUiClick();
            Stats.Recalculate();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Buys at the item's own list price, always in gold, and then refreshes the HUD, because
        /// the shop window may not be the one on screen.
        /// </summary>
        public bool BuyRemoteItem(int itemId, int qty = 1, bool silentToast = false)
        {
            var ch = Stats?.CharData;
            var def = RensarenWorldDatabase.Instance.GetItem(itemId);
            if (ch == null || def == null) return false;

            // Non-stackable items are forced to a quantity of 1 whatever qty asks for. Stackable
            // quantities are clamped to 1..500, so a request for 900 buys 500.
            var stackMax = def.maxStack <= 1 ? 1 : Mathf.Clamp(qty, 1, 500);
            var unitPrice = Mathf.Max(1, def.price);
            // This total is used only for the success toast. It matches what BuyShopItem charges,
            // because unitPrice is already at least 1.
            var totalCost = (long)unitPrice * stackMax;

            // BuyShopItem does all the checks, the deduction, the delivery and the save. Its own
            // failure toasts explain why this returns false.
            if (!BuyShopItem(itemId, unitPrice, stackMax, paymentDevice: 1)) return false;

            // The quick bar and open windows are redrawn so that new counts and gold show up right
            // away.
            Hud?.RefreshQuickBar();
            Hud?.Windows?.RefreshOpenWindows();
            if (!silentToast) Hud?.ShowToast($"[Mua từ xa] Đã mua x{stackMax} {def.name} (-{totalCost:N0} Vàng)!", true);
            return true;
        }

        /// <summary>
        /// Sells an entire inventory entry, whatever its count, and records it for buyback.
        /// </summary>
        public bool SellInventoryItem(int idx)
        {
            var ch = Stats?.CharData;
            // The index is checked against the live inventory, so a stale UI index is rejected and
            // nothing is removed.
            if (ch == null || idx < 0 || idx >= ch.inventory.Count) return false;

            var entry = ch.inventory[idx];
            var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);
            if (def == null) return false;

            // The unit price is the definition's sellPrice when it is positive. Otherwise it is a
            // quarter of the buy price, with a minimum of 5, using integer division. For price 100
            // and count 3 that is 25 × 3 = 75, and for price 12 it is 5 per unit.
            var sellPrice = (long)(def.sellPrice > 0 ? def.sellPrice : Mathf.Max(5, def.price / 4)) * Mathf.Max(1, entry.count);
            // Gold is credited before the entry is removed. The entry object is still needed for
            // the buyback snapshot and the toast.
            ch.gold += sellPrice;

            // The newest sale goes to index 0. White stats and magic options are copied, so a
            // later buyback restores the same rolled values.
            ShopBuybackHistory.Insert(0, new RensarenBuybackEntry
            {
                itemId = entry.itemId,
                count = Mathf.Max(1, entry.count),
                totalSellPrice = (int)Mathf.Clamp(sellPrice, 1, 2_147_483_647L),
                optLevel = entry.optLevel,
                whitePct = entry.whitePct,
                whiteStats = RensarenItemVarianceUtil.CloneOrNull(entry.whiteStats),
                magicOpts = entry.magicOpts != null ? new List<RensarenItemMagicOpt>(entry.magicOpts) : new List<RensarenItemMagicOpt>()
            });
            // Only the five most recent sales are kept. The oldest entry, at the end of the list,
            // is dropped.
            if (ShopBuybackHistory.Count > 5) ShopBuybackHistory.RemoveAt(ShopBuybackHistory.Count - 1);

            // Removing by index shifts every later inventory index down by one.
            ch.inventory.RemoveAt(idx);
            RensarenAudioManager.Instance?.PlayUiClick();
            Hud?.ShowToast($"Đã bán {def.name} x{entry.count} (+{sellPrice:N0} Vàng)", true);

            Stats.Recalculate();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Buys back an entry at exactly the price it was sold for.
        /// </summary>
        public bool BuybackShopItem(int buybackIdx)
        {
            var ch = Stats?.CharData;
            if (ch == null || buybackIdx < 0 || buybackIdx >= ShopBuybackHistory.Count) return false;

            var entry = ShopBuybackHistory[buybackIdx];
            var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);
            if (def == null) return false;

            // The check uses the stored totalSellPrice, which was clamped to the int range when
            // the item was sold.
            if (ch.gold < entry.totalSellPrice)
            {
                Hud?.ShowToast($"Cần {entry.totalSellPrice:N0} Vàng để mua lại!", true);
                return false;
            }
            // A free slot is always required here, even for a stackable item whose stack is still
            // in the bag.
            if (ch.inventory.Count >= GetEffectiveMaxInventorySlots(ch))
            {
                Hud?.ShowToast("Hành trang đã đầy!", true);
                return false;
            }

            // Gold is deducted and the snapshot restored as a new inventory entry that copies the
            // stored lists.
            ch.gold -= entry.totalSellPrice;
            AddInventoryItemEntry(new RensarenInvItemEntry
            {
                itemId = entry.itemId,
                count = entry.count,
                optLevel = entry.optLevel,
                whitePct = entry.whitePct,
                whiteStats = RensarenItemVarianceUtil.CloneOrNull(entry.whiteStats),
                magicOpts = entry.magicOpts != null ? new List<RensarenItemMagicOpt>(entry.magicOpts) : new List<RensarenItemMagicOpt>()
            });

            // Removing this entry shifts later buyback indices down, so UI indices must be reread
            // after every buyback.
            ShopBuybackHistory.RemoveAt(buybackIdx);
            RensarenAudioManager.Instance?.PlayUiClick();
            Hud?.ShowToast($"Đã mua lại {def.name} x{entry.count} (-{entry.totalSellPrice:N0} Vàng)!", true);

            Stats.Recalculate();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Durability is one character-wide percentage, so repairing one labelled piece resets it
        /// for all equipment.
        /// </summary>
        public bool RepairSingleEquipment(string slotKey, string labelVi)
        {
            var ch = Stats?.CharData;
            if (ch == null) return false;
            // The cost is the larger of 10 and level × 5. Level 1 pays 10, and level 30 pays 150.
            var repairCost = Mathf.Max(10, ch.level * 5);
            if (ch.gold < repairCost)
            {
                Hud?.ShowToast($"Cần {repairCost:N0} Vàng để sửa {labelVi}!", true);
                return false;
            }
            ch.gold -= repairCost;
            ch.equipDurabilityPct = 100;
            RensarenAudioManager.Instance?.PlayUiOpen();
            Hud?.ShowToast($"Đã sửa {labelVi} về 100% độ bền (-{repairCost:N0} Vàng)!", true);
            Stats.Recalculate();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Normalises the quick-slot array to exactly four entries while keeping up to the first
        /// four existing values. For example, [5, 7] becomes [5, 7, 0, 0], a six-element array
        /// keeps its first four, and null becomes four zeros.
        /// </summary>
        public void EnsureWeaponQuickSlots(RensarenSavedCharacter ch)
        {
            if (ch == null) return;
            // A correctly sized array is left as it is, so calling this repeatedly is harmless.
            if (ch.weaponQuickSlots == null || ch.weaponQuickSlots.Length != 4)
            {
                var next = new int[4];
                if (ch.weaponQuickSlots != null)
                {
                    for (var i = 0; i < Mathf.Min(4, ch.weaponQuickSlots.Length); i++) next[i] = ch.weaponQuickSlots[i];
                }
                ch.weaponQuickSlots = next;
            }
        }

        public void AssignWeaponQuickSlot(int slotIdx, int itemId)
        {
            var ch = Stats?.CharData;
            // Slot indices 0..3 are shown to the player as F1..F4. Any other index is ignored
            // without a toast.
            if (ch == null || slotIdx < 0 || slotIdx >= 4) return;
            var def = RensarenWorldDatabase.Instance.GetItem(itemId);
            // Only weapon or shield definitions are accepted. An unknown item id is rejected with
            // the same toast.
            if (def == null || (def.slot != "weapon" && def.slot != "shield"))
            {
                Hud?.ShowToast($"Ô F{slotIdx + 1} chỉ dùng để gán Vũ khí hoặc Khiên!", true);
                return;
            }
            // The array is normalised before the indexed write, so an old save with a short or
            // missing array cannot throw here.
            EnsureWeaponQuickSlots(ch);
            ch.weaponQuickSlots[slotIdx] = itemId;
            RensarenAudioManager.Instance?.PlayUiClick();
            Hud?.ShowToast($"Đã gán [{def.name}] vào ô vũ khí F{slotIdx+1}!", true);
            RensarenSaveProfileStore.Save();
            Hud?.RefreshQuickBar();
        }

        /// <summary>
        /// Zero marks an empty slot, matching the itemId &lt;= 0 test in UseWeaponQuickSlot.
        /// </summary>
        public void ClearWeaponQuickSlot(int slotIdx)
        {
            var ch = Stats?.CharData;
            if (ch == null || slotIdx < 0 || slotIdx >= 4) return;
            EnsureWeaponQuickSlots(ch);
            ch.weaponQuickSlots[slotIdx] = 0;
            RensarenSaveProfileStore.Save();
            Hud?.RefreshQuickBar();
        }

        /// <summary>
        /// Switches gear to the item bound to a quick slot by equipping the first bag entry with
        /// that item id.
        /// </summary>
        public void UseWeaponQuickSlot(int slotIdx)
        {
            var ch = Stats?.CharData;
            if (ch == null || slotIdx < 0 || slotIdx >= 4) return;
            EnsureWeaponQuickSlots(ch);
            // A slot keeps only an item id, not a bag position, so the item is looked up again on
            // each use.
            var itemId = ch.weaponQuickSlots[slotIdx];
            if (itemId <= 0)
            {
                Hud?.ShowToast($"Ô vũ khí F{slotIdx+1} đang trống — kéo thả Vũ khí từ Hành trang (I) vào để đổi nhanh!", true);
                return;
            }
            var def = RensarenWorldDatabase.Instance.GetItem(itemId);
            if (def == null) return;

            // Check if the item is already equipped
            if ((def.slot == "weapon" && ch.weaponId == itemId) || (def.slot == "shield" && ch.shieldId == itemId))
            {
                Hud?.ShowToast($"Đang trang bị sẵn [{def.name}] (F{slotIdx+1}).", true);
                return;
            }

            // Find the item in inventory to equip/switch to
            var invIdx = ch.inventory.FindIndex(e => e.itemId == itemId);
            // An assigned item that has been sold, stored or moved out of the bag shows a toast
            // and is not equipped.
            if (invIdx < 0)
            {
                Hud?.ShowToast($"Không tìm thấy [{def.name}] trong Hành trang!", true);
                return;
            }

            // Equipping is delegated to UseOrEquipInventoryIndex. The confirmation toast here is
            // shown after it, whatever it did.
            UseOrEquipInventoryIndex(invIdx);
            Hud?.ShowToast($"[F{slotIdx+1}] Đã chuyển nhanh sang [{def.name}]!", true);
            Hud?.RefreshQuickBar();
        }

        /// <summary>
        /// With isRemoteAuto, a repair hammer in the bag is spent first and no gold is charged.
        /// Without a hammer, or for a manual repair, the gold price applies.
        /// </summary>
        public bool RepairAllEquipment(bool silentToast = false, bool isRemoteAuto = false)
        {
            var ch = Stats?.CharData;
            if (ch == null) return false;

            // Nếu là Remote Repair (Auto Sửa Đồ tự động), kiểm tra xem người chơi có Búa sửa trong hành trang hay chưa!
            if (isRemoteAuto && ch.inventory != null)
            {
                var wdb = RensarenWorldDatabase.Instance;
                // A hammer is the first bag entry, in bag order, whose item code contains REPAIR
                // or HAMMER in any letter case. Entries that are null or empty are skipped.
                var hammerIdx = ch.inventory.FindIndex(x => 
                {
                    if (x == null || x.count <= 0) return false;
                    var d = wdb.GetItem(x.itemId);
                    return d != null && !string.IsNullOrEmpty(d.code) && 
                           (d.code.IndexOf("REPAIR", StringComparison.OrdinalIgnoreCase) >= 0 || d.code.IndexOf("HAMMER", StringComparison.OrdinalIgnoreCase) >= 0);
                });

                if (hammerIdx >= 0)
                {
                    // Tiêu hao 1 Búa sửa chữa trong túi
                    ch.inventory[hammerIdx].count -= 1;
                    // An entry whose count reaches zero is removed, so no empty stack is left in
                    // the bag.
                    if (ch.inventory[hammerIdx].count <= 0) ch.inventory.RemoveAt(hammerIdx);

                    ch.equipDurabilityPct = 100;
                    if (!silentToast) Hud?.ShowToast("[Auto Sửa Đồ] Đã dùng Búa sửa chữa — khôi phục 100% độ bền trang bị!", true);

                    Stats.Recalculate();
                    RensarenSaveProfileStore.Save();
                    return true;
                }
            }

            // The full repair costs the larger of 25 and level × 15. Level 1 pays 25, and level 10
            // pays 150.
            var repairCost = Mathf.Max(25, ch.level * 15);
            if (ch.gold < repairCost)
            {
                if (!silentToast) Hud?.ShowToast($"Cần {repairCost:N0} Vàng để sửa trang bị!", true);
                return false;
            }
            ch.gold -= repairCost;
            ch.equipDurabilityPct = 100;
            // The UI sound plays only for a manual repair. Automatic repairs stay quiet and pick
            // their own toast text.
            if (!isRemoteAuto) RensarenAudioManager.Instance?.PlayUiOpen();
            if (!silentToast) Hud?.ShowToast(isRemoteAuto ? 
                $"[Auto Sửa Đồ] Đã tự sửa toàn bộ trang bị về 100% (-{repairCost:N0} Vàng)!" : 
                $"Đã sửa toàn bộ trang bị đang mặc (-{repairCost:N0} Vàng)!", true);
            Stats.Recalculate();
            RensarenSaveProfileStore.Save();

            return true;
        }

        /// <summary>
        /// Moves a whole inventory entry into the warehouse.
        /// </summary>
        public bool StoreItemToWarehouse(int invIdx)
        {
            var ch = Stats?.CharData;
            if (ch == null || invIdx < 0 || invIdx >= ch.inventory.Count) return false;
            var entry = ch.inventory[invIdx];
            var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);
            if (def == null) return false;

            // Stackable items merge into an existing warehouse stack of the same id. The merge
            // needs no free warehouse slot, plays no sound and returns early.
            if (def.maxStack > 1)
            {
                var existing = ch.storageItems.Find(s => s.itemId == entry.itemId);
                if (existing != null)
                {
                    existing.count += entry.count;
                    ch.inventory.RemoveAt(invIdx);
                    RensarenSaveProfileStore.Save();
                    return true;
                }
            }
            // Otherwise the warehouse holds at most 150 entries.
            if (ch.storageItems.Count >= 150)
            {
                Hud?.ShowToast("Kho chứa đã đầy (150/150 ô)!", true);
                return false;
            }
            // The stored copy keeps upgrade, white stats, magic options and socket data, with the
            // lists cloned.
            ch.storageItems.Add(new RensarenInvItemEntry
            {
                itemId = entry.itemId,
                count = entry.count,
                optLevel = entry.optLevel,
                whitePct = entry.whitePct,
                whiteStats = RensarenItemVarianceUtil.CloneOrNull(entry.whiteStats),
                magicOpts = entry.magicOpts != null ? new List<RensarenItemMagicOpt>(entry.magicOpts) : new List<RensarenItemMagicOpt>(),
                socketSlotCount = entry.socketSlotCount,
                socketStones = CloneSocketList(entry.socketStones)
            });
            // The bag entry is removed only after the warehouse copy exists.
            ch.inventory.RemoveAt(invIdx);
            RensarenAudioManager.Instance?.PlayUiClick();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Moves one warehouse entry back into the bag.
        /// </summary>
        public bool WithdrawItemFromWarehouse(int storeIdx)
        {
            var ch = Stats?.CharData;
            if (ch == null || storeIdx < 0 || storeIdx >= ch.storageItems.Count) return false;
            var entry = ch.storageItems[storeIdx];
            var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);

            // If the definition is missing, the item is not treated as stackable for the space
            // check. It still goes through AddInventoryItem below.
            var existingInvStack = def != null && def.maxStack > 1 ? ch.inventory.Exists(i => i.itemId == entry.itemId) : false;
            // A free bag slot is needed unless a stack of the same stackable item is already in
            // the bag.
            if (!existingInvStack && ch.inventory.Count >= GetEffectiveMaxInventorySlots(ch))
            {
                Hud?.ShowToast("Hành trang đã đầy!", true);
                return false;
            }
            // Non-stackable items are restored as a single entry with count 1, keeping all their
            // rolled data and socket data.
            if (def != null && def.maxStack <= 1)
            {
                AddInventoryItemEntry(new RensarenInvItemEntry
                {
                    itemId = entry.itemId,
                    count = 1,
                    optLevel = entry.optLevel,
                    whitePct = entry.whitePct,
                    whiteStats = RensarenItemVarianceUtil.CloneOrNull(entry.whiteStats),
                    magicOpts = entry.magicOpts != null ? new List<RensarenItemMagicOpt>(entry.magicOpts) : new List<RensarenItemMagicOpt>(),
                    socketSlotCount = entry.socketSlotCount,
                    socketStones = CloneSocketList(entry.socketStones)
                });
            }
            else
            {
                // Stackable items, or items without a definition, are added by id and count only.
                AddInventoryItem(entry.itemId, entry.count);
            }
            // Removing the warehouse entry shifts later storage indices down.
            ch.storageItems.RemoveAt(storeIdx);
            RensarenAudioManager.Instance?.PlayUiClick();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// The amount must be positive and no more than the carried gold. A missing character shows
        /// the same toast.
        /// </summary>
        public bool DepositGoldToWarehouse(long amount)
        {
            var ch = Stats?.CharData;
            if (ch == null || amount <= 0 || ch.gold < amount)
            {
                Hud?.ShowToast("Không đủ Vàng!", true);
                return false;
            }
            ch.gold -= amount;
            ch.storageGold += amount;
            RensarenAudioManager.Instance?.PlayUiClick();
            Stats.Recalculate();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// This mirrors the deposit: the amount must be positive and covered by warehouse gold.
        /// </summary>
        public bool WithdrawGoldFromWarehouse(long amount)
        {
            var ch = Stats?.CharData;
            if (ch == null || amount <= 0 || ch.storageGold < amount)
            {
                Hud?.ShowToast("Không đủ Vàng trong Kho!", true);
                return false;
            }
            ch.storageGold -= amount;
            ch.gold += amount;
            RensarenAudioManager.Instance?.PlayUiClick();
            Stats.Recalculate();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Plays an item-use effect on the player. When attachPelvis is set, it anchors to the
        /// Bip01 bone.
        /// </summary>
        private void SpawnConsumableCharacterVfx(string efpPath, Color fallbackTint, float lifeSec = 1.8f, bool attachPelvis = false)
        {
            if (_playerGo == null) return;
            var anchor = _playerGo.transform;
            var pos = _playerGo.transform.position;
            if (attachPelvis)
            {
                var pelvis = PlayerCtrl?.Assembler?.GetSkillBoneTransform("Bip01", out _, out _);
                if (pelvis != null)
                {
                    anchor = pelvis;
                    pos = pelvis.position;
                }
                else
                {
                    // If the bone is not found, the effect is placed 9.5 units above the player's
                    // origin and stays anchored to the player.
                    pos += Vector3.up * 9.5f;
                }
            }

            // The final argument is true only when the effect really sits on the bone instead of
            // the player's root.
            var ok = RensarenEfpRuntime.SpawnPhaseEfp(
                efpPath,
                pos,
                _playerGo.transform.rotation,
                fallbackTint,
                lifeSec,
                anchor,
                1f,
                0f,
                1f,
                attachPelvis && anchor != _playerGo.transform);

            // If the effect file fails to spawn, a hit burst in the fallback tint is shown
            // instead.
            if (!ok)
                RensarenVfxPlayer.SpawnHitBurst(pos, fallbackTint, 5.5f);
        }

        /// <summary>
        /// The summon VFX is destroyed even when no cast is active. The state reset and the reason
        /// toast happen only while a summon cast is active.
        /// </summary>
        public void CancelCosCast(string reason = null)
        {
            if (_activeCosCastVfx != null)
            {
                Destroy(_activeCosCastVfx);
                _activeCosCastVfx = null;
            }

            if (!IsCastingCos)
                return;

            IsCastingCos = false;
            CosCastRemaining = 0f;
            CosCastName = "";
            _pendingCosDef = null;
            _pendingCosUnsummon = false;

            if (!string.IsNullOrEmpty(reason))
                Hud?.ShowToast(reason, true);
        }

        /// <summary>
        /// The pending definition and unsummon flag are read before CancelCosCast clears them. That
        /// is why the cancel call can run first.
        /// </summary>
        private void CompleteCosSummonCast()
        {
            var def = _pendingCosDef;
            var un = _pendingCosUnsummon;
            CancelCosCast();
            if (def == null)
                return;
            ExecuteToggleSummonPetOrMountImmediate(def, un);
        }

        /// <summary>
        /// The reason is passed to the summon cancel only while a summon cast is active. The
        /// return-cast part then shows it again if a return cast is also active.
        /// </summary>
        public void CancelReturnCast(string reason = null)
        {
            CancelCosCast(IsCastingCos ? reason : null);
            if (_activeReturnScrollVfx != null)
            {
                Destroy(_activeReturnScrollVfx);
                _activeReturnScrollVfx = null;
            }

            if (!IsCastingReturn)
                return;

            IsCastingReturn = false;
            ReturnCastRemaining = 0f;
            ReturnCastName = "";
            _returnInvIdx = -1;
            _returnItemId = 0;
            _returnIsInstant = false;
            _returnIsReverse = false;
            _returnIsThiefDen = false;
            if (!string.IsNullOrEmpty(reason))
                Hud?.ShowToast(reason, true);
        }

        /// <summary>
        /// Finishes a return cast: spends one scroll, plays the result effect, saves, then
        /// teleports according to the captured flags.
        /// </summary>
        private void CompleteReturnScrollCast()
        {
            if (_activeReturnScrollVfx != null)
            {
                Destroy(_activeReturnScrollVfx);
                _activeReturnScrollVfx = null;
            }

            // Branch flags and reverse targets are copied into locals before the fields are reset
            // below.
            var isReverse = _returnIsReverse;
            var isThiefDen = _returnIsThiefDen;
            var revCityId = _reverseTargetCityId;
            var revPos = _reverseTargetPos;
            var revLabel = _reverseTargetLabel;

            IsCastingReturn = false;
            ReturnCastRemaining = 0f;
            ReturnCastName = "";

            var ch = Stats?.CharData;
            // Only a normal return records the current city and position as the last return point.
            // A reverse teleport leaves that record unchanged.
            if (!isReverse && ch != null && CurrentCity != null && _playerGo != null)
            {
                ch.lastReturnCityId = CurrentCity.id;
                var p = _playerGo.transform.position;
                ch.lastReturnX = p.x;
                ch.lastReturnY = p.y;
                ch.lastReturnZ = p.z;
            }

            // Resolve inventory slot safely + consume one scroll (Slot được chỉ định hoặc Auto-Scan an toàn)
            if (ch != null && ch.inventory != null)
            {
                // The scroll to spend is found in three stages: first the clicked slot if it still
                // holds a return item, then the first entry with the cast's item id, then any
                // return-type item at all.
                var consumeIdx = -1;

                // 1. Dùng slot đã chỉ định khi nhấp chuột (nếu phù hợp)
                if (_returnInvIdx >= 0 && _returnInvIdx < ch.inventory.Count)
                {
                    var cur = ch.inventory[_returnInvIdx];
                    // A stored item id of 0 or less accepts whatever return item sits in the
                    // clicked slot.
                    if (cur != null && cur.count > 0 && (_returnItemId <= 0 || cur.itemId == _returnItemId))
                    {
                        var defCheck = RensarenWorldDatabase.Instance.GetItem(cur.itemId);
                        if (defCheck != null && (defCheck.subType == "return" || defCheck.subType == "reverse_return" || defCheck.code.Contains("RETURN")))
                        {
                            consumeIdx = _returnInvIdx;
                        }
                    }
                }

                // 2. Dùng theo ItemID chính xác
                if (consumeIdx < 0 && _returnItemId > 0)
                {
                    consumeIdx = ch.inventory.FindIndex(x => x != null && x.itemId == _returnItemId && x.count > 0);
                }

                // 3. Tự động quét toàn bộ Hành trang tìm Cuộn Trở Về để tiêu hao
                if (consumeIdx < 0)
                {
                    var wdb = RensarenWorldDatabase.Instance;
                    consumeIdx = ch.inventory.FindIndex(x =>
                    {
                        if (x == null || x.count <= 0) return false;
                        var d = wdb.GetItem(x.itemId);
                        return d != null && (d.subType == "return" || d.subType == "reverse_return" || d.code.Contains("RETURN"));
                    });
                }

                // The index is bounds-checked again before the count is lowered and an emptied
                // entry removed.
                if (consumeIdx >= 0 && consumeIdx < ch.inventory.Count)
                {
                    var closure = ch.inventory[consumeIdx];
                    closure.count--;
                    if (closure.count <= 0) ch.inventory.RemoveAt(consumeIdx);
                }
            }

            // Reset consumption state
            _returnInvIdx = -1;
            // The consumption fields are cleared so that the next cast starts from a clean state.
            _returnItemId = 0;
            _returnIsInstant = false;
            _returnIsReverse = false;
            _returnIsThiefDen = false;

            // Puts the return item group on a 2-second cooldown.
            StartItemCooldown("return", 2.0f);

            // The effect file and tint depend on the branch: red for the thief den, green for a
            // reverse teleport, and the default result effect otherwise.
            var efp = isThiefDen ? "system/item_returnscroll_use_red.efp"
                : isReverse ? "system/item_returnscroll_use_green.efp"
                    : "system/system_returnscroll_result.efp";
            var tint = isThiefDen ? new Color(1f, 0.35f, 0.16f)
                : isReverse ? new Color(0.55f, 0.96f, 0.35f)
                    : new Color(0.95f, 0.94f, 0.55f);
            SpawnConsumableCharacterVfx(efp, tint, 1.6f, false);

            Hud?.RefreshQuickBar();
            Hud?.Windows?.RefreshOpenWindows();
            RensarenSaveProfileStore.Save();

            // If city 75 is missing, the thief-den flag does not stop the checks that follow.
            if (isThiefDen)
            {
                var denCity = RensarenWorldDatabase.Instance.GetCity(75);
                if (denCity != null)
                {
                    TeleportToCity(denCity.id, 0, 0, null, $"Đã trở về Làng Đạo Tặc (Sào Huyệt Chợ Đen)!");
                    return;
                }
            }

            // 2. Dịch Chuyển Ngược
            if (isReverse)
            {
                // A target city id of 0 means the cast was started with toNearestMob, so it goes
                // to the nearest mob cluster instead of a saved point.
                if (revCityId > 0)
                {
                    TeleportToCity(revCityId, 0, 0, revPos, $"Dịch Chuyển Ngược thành công tới {revLabel}!");
                }
                else
                {
                    TeleportToNearestMobCluster();
                }
                return;
            }

            // 3. Về thành gần nhất (Mặc định)
            var resCity = GetResurrectCity();
            // A normal return goes to the resurrect city. If there is none, nothing teleports, but
            // the scroll has already been spent.
            if (resCity != null)
            {
                TeleportToCity(resCity.id, 0, 0, null, $"Đã hồi thành về {resCity.name}!");
            }
        }

        /// <summary>
        /// Starts a one-second reverse-teleport cast. It is refused while another return cast or a
        /// teleport is in progress.
        /// </summary>
        public bool BeginReverseReturnCast(int invIdx, int itemId, int targetCityId, Vector3 targetPos, string targetLabel, bool toNearestMob = false)
        {
            var ch = Stats?.CharData;
            if (ch == null || _playerGo == null || IsCastingReturn || _isTeleporting) return false;

            // Resolve item slot safely (Slot được chỉ định khi bấm hoặc quét auto 100% an toàn)
            var resolvedIdx = -1;
            // The clicked slot is used only if it still holds the same item id with a positive
            // count.
            if (invIdx >= 0 && invIdx < ch.inventory.Count)
            {
                var slotInv = ch.inventory[invIdx];
                if (slotInv != null && slotInv.count > 0 && slotInv.itemId == itemId)
                {
                    resolvedIdx = invIdx;
                }
            }

            if (resolvedIdx < 0)
            {
                // Otherwise the first reverse-return item in the bag is used, matched by subType
                // or by a code containing REVERSE_RETURN in any case.
                resolvedIdx = ch.inventory.FindIndex(x =>
                {
                    if (x == null || x.count <= 0) return false;
                    var d = RensarenWorldDatabase.Instance.GetItem(x.itemId);
                    return d != null && (d.subType == "reverse_return" || (d.code != null && d.code.IndexOf("REVERSE_RETURN", StringComparison.OrdinalIgnoreCase) >= 0));
                });
            }

            if (resolvedIdx < 0)
            {
                Hud?.ShowToast($"Không còn Cuộn Dịch Chuyển Ngược trong Hành trang! Mua thêm tại Cửa hàng vật phẩm (F10 → Hỗ trợ).", true);
                return false;
            }

            // The definition may be missing, in which case the cast name falls back to a fixed
            // label.
            var entry = ch.inventory[resolvedIdx];
            var def = RensarenWorldDatabase.Instance.GetItem(entry.itemId);

            // Dừng di chuyển, hủy tấn công, bỏ mục tiêu và tắt hỗ trợ chiến đấu trước khi Cast
            PlayerCtrl?.CancelMovement();
            // The attack, target and combat assist are all stopped so that nothing else acts on
            // the character during the cast.
            Combat?.CancelNormalAttack();
            PlayerCtrl?.ClearTarget();
            if (PlayerCtrl != null && PlayerCtrl.IsCombatAssistActive)
                PlayerCtrl.SetCombatAssistActive(false);

            if (Stats != null) Stats.IsSitting = false;
            PlayerCtrl?.Assembler?.PlayActionState("idle", ch.weaponId, forceRestart: true);

            // Setting the city id to 0 is what tells CompleteReturnScrollCast to go to the nearest
            // mob cluster.
            _reverseTargetCityId = toNearestMob ? 0 : targetCityId;
            _reverseTargetPos = targetPos;
            _reverseTargetLabel = string.IsNullOrEmpty(targetLabel) ? "Điểm đã chọn" : targetLabel;

            // Cast for 1.0s before teleporting
            IsCastingReturn = true;
            // These flags make CompleteReturnScrollCast take the reverse branch and skip
            // overwriting the last-return record.
            _returnIsInstant = true;
            _returnIsReverse = true;
            _returnCastStartedAt = Time.time;
            ReturnCastDuration = 1.0f;
            ReturnCastRemaining = ReturnCastDuration;
            ReturnCastName = def != null && !string.IsNullOrEmpty(def.name) ? def.name : "Dịch Chuyển Ngược";

            _returnInvIdx = resolvedIdx;
            // The item id is stored as well as the slot, so the completion step can still find the
            // scroll by id if the bag order changes.
            _returnItemId = ch.inventory[resolvedIdx].itemId;

            // Any earlier cast effect is destroyed first, so that only one handle is ever tracked.
            if (_activeReturnScrollVfx != null) Destroy(_activeReturnScrollVfx);
            // The effect lasts 0.4 s longer than the cast, 1.4 s in total, and follows the
            // player's transform.
            _activeReturnScrollVfx = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                "system/item_returnscroll.efp",
                _playerGo.transform.position,
                _playerGo.transform.rotation,
                new Color(0.92f, 0.45f, 1f),
                ReturnCastDuration + 0.4f,
                _playerGo.transform,
                1f,
                0f,
                1f,
                false,
                true);

            RensarenAudioManager.Instance?.PlayUiOpen();
            Hud?.ShowToast($"Đang Dịch Chuyển Ngược → {_reverseTargetLabel} (1.0 giây)...", true);
            Hud?.RefreshQuickBar();
            return true;
        }

        /// <summary>
        /// Saves the current position as a reverse-teleport bookmark.
        /// </summary>
        public bool SaveCurrentReverseBookmark(string customLabel = null)
        {
            var ch = Stats?.CharData;
            if (ch == null || CurrentCity == null || _playerGo == null) return false;

            if (ch.reverseBookmarks == null) ch.reverseBookmarks = new List<RensarenReverseBookmark>();
            // At most six bookmarks are kept. Once the list is full, a new one is refused instead
            // of replacing the oldest.
            if (ch.reverseBookmarks.Count >= 6)
            {
                Hud?.ShowToast("Đã đạt tối đa 6 điểm lưu tùy chỉnh! Hãy xóa bớt 1 điểm trước.", true);
                return false;
            }

            var pos = _playerGo.transform.position;
            var areaName = !string.IsNullOrEmpty(_currentSubZoneName) ? _currentSubZoneName : CurrentCity.name;

            // Calculate in-game map coordinates (origin region 135, 92; 192 units per region)
            float worldRx = CurrentCity.originRx + pos.x / 1920f;
            // Positions are scaled by 1920 onto the region grid and then converted. For example,
            // with originRx 136 and x 960, worldRx is 136.5 and gameX is round(1.5 × 192) = 288.
            float worldRy = CurrentCity.originRy + pos.z / 1920f;
            int gameX = Mathf.RoundToInt((worldRx - 135f) * 192f);
            int gameY = Mathf.RoundToInt((worldRy - 92f) * 192f);

            // A non-blank custom label is trimmed and used as the name. Otherwise the name is the
            // sub-zone or city name plus the computed coordinates.
            var name = !string.IsNullOrWhiteSpace(customLabel) ? customLabel.Trim() : $"{areaName} (X:{gameX}, Y:{gameY})";
            // The newest bookmark goes first. The raw world position is stored, not the displayed
            // map coordinates.
            ch.reverseBookmarks.Insert(0, new RensarenReverseBookmark
            {
                name = name,
                cityId = CurrentCity.id,
                x = pos.x,
                y = pos.y,
                z = pos.z
            });

            RensarenSaveProfileStore.Save();
            RensarenAudioManager.Instance?.PlayUiClick();
            Hud?.ShowToast($"Đã lưu mốc Dịch Chuyển Ngược: {name}", true);
            return true;
        }
    }
}

/*
 * Handles a player's request to use or equip the inventory entry at a given index: it looks up the
 * item definition, then dispatches on its slot, subtype and code to one of many branches. Each
 * consumable branch checks its own preconditions, starts a cooldown, takes one from the stack,
 * applies its effect to the character data or the active buff list, plays a VFX and sound,
 * refreshes the HUD and saves the profile. Gear branches move the chosen piece into its equipment
 * field and send the piece it replaces back to the bag. Once any gear branch has run, a shared
 * tail refreshes visuals, recalculates stats, plays the equip sound and saves. The branches are
 * tested in order and each one returns, so an item is handled by the first branch whose test it
 * passes.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>
        /// Entry point used by inventory and quick-bar clicks; idx is a position in
        /// charData.inventory and stays valid through each branch because nothing removes from the
        /// list before that branch's own RemoveAt.
        /// </summary>
        public void UseOrEquipInventoryIndex(int idx)
        {
            // Stats may be absent, so the null-conditional gives a null charData and the guard
            // below exits before anything is touched.
            var charData = Stats?.CharData;
            // Rejects negative and past-the-end indices, so an index from a stale UI slot after
            // the list shrank is ignored.
            if (charData == null || idx < 0 || idx >= charData.inventory.Count) return;
            var invEntry = charData.inventory[idx];
            // Items whose id has no definition in the database are left alone and nothing is
            // consumed.
            var itemDef = RensarenWorldDatabase.Instance.GetItem(invEntry.itemId);
            if (itemDef == null) return;

            // Alchemy items are not used up here; the item stays in the bag and only the alchemy
            // window is opened with a toast naming the item.
            if (itemDef.slot == "alchemy")
            {
                Hud?.ToggleWindow("alchemy");
                Hud?.ShowToast($"Đã mở Giả kim để sử dụng {itemDef.name}.");
                return;
            }
            // Talisman and pet-summon items are handed off whole to their own routines, which get
            // the index or definition and do their own bookkeeping.
            if (itemDef.slot == "talisman")
            {
                TryRegisterTalisman(idx);
                return;
            }
            if (itemDef.slot == "pet")
            {
                ToggleSummonPetOrMount(itemDef);
                return;
            }
            // Pet gear goes into one of four fields on charData chosen by subType; any subtype
            // other than claw, scale or saddle falls into the tattoo field.
            if (itemDef.slot == "pet_equip")
            {
                int oldId = 0;
                if (itemDef.subType == "pet_claw") { oldId = charData.petEquipClawId; charData.petEquipClawId = itemDef.id; }
                else if (itemDef.subType == "pet_scale") { oldId = charData.petEquipScaleId; charData.petEquipScaleId = itemDef.id; }
                else if (itemDef.subType == "pet_saddle") { oldId = charData.petEquipSaddleId; charData.petEquipSaddleId = itemDef.id; }
                else { oldId = charData.petEquipTattoId; charData.petEquipTattoId = itemDef.id; }
                // The new piece leaves the bag before the old one is added back, so the list no
                // longer holds it when AddInventoryItem runs; an old id of 0 means the slot was
                // empty and nothing is returned.
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) AddInventoryItem(oldId, 1);
                // Pet gear can change the attack pet's HP limits, so the companion controller
                // re-syncs them from charData right after the swap.
                CompanionCtrl?.SyncAttackPetHpBounds(charData);
                RensarenAudioManager.Instance?.PlayUiOpen();
                Hud?.ShowToast($"Đã trang bị [{itemDef.name}] cho Thú chiến đấu!");
                Hud?.Windows?.RefreshOpenWindows();
                RensarenSaveProfileStore.Save();
                return;
            }
            if (itemDef.slot == "booth")
            {
                // Booth items act as a toggle: using the one already chosen resets the id to 0
                // (the default stall look), and using any other one selects it. The item is never
                // consumed.
                charData.stallBoothItemId = charData.stallBoothItemId == itemDef.id ? 0 : itemDef.id;
                RensarenAudioManager.Instance?.PlayUiOpen();
                Hud?.ShowToast(charData.stallBoothItemId > 0 ? $"Đã chọn mẫu Gian hàng 3D: [{itemDef.name}]!" : "Đã chuyển về mẫu Gian hàng Cổ Điển mặc định.");
                // The stall model only needs rebuilding while the player is standing in their own
                // stall; otherwise the choice is just stored and saved.
                if (PlayerCtrl != null && PlayerCtrl.IsInPersonalStall)
                {
                    Hud?.Windows?.MenuFeatures?.RefreshStallBoothVisual();
                }
                RensarenSaveProfileStore.Save();
                Hud?.Windows?.RefreshOpenWindows();
                return;
            }
            if (itemDef.slot == "consumable")
            {
                // Works out the cooldown group key and duration for this consumable up front; most
                // branches below start the cooldown with this pair, while some use fixed keys and
                // durations of their own.
                string potionCooldownKey = GetItemCooldownGroup(itemDef, out float potionCooldownDur, -1);
                // While the item is still cooling down nothing happens; the toast is only shown
                // when more than 1.2 s remain, so a click near the end of the cooldown is dropped
                // without a message.
                if (TryGetItemCooldown(itemDef, out float rem, out _))
                {
                    if (rem > 1.2f) Hud?.ShowToast($"{itemDef.name} đang hồi ({rem:0.0}s)...");
                    return;
                }

                // 1. Attack Pet potions
                if (itemDef.subType == "pet_hp" || itemDef.code.IndexOf("COS_P_RECOVERY", StringComparison.OrdinalIgnoreCase) >= 0 || itemDef.code.IndexOf("COS_C_RECOVERY", StringComparison.OrdinalIgnoreCase) >= 0 || itemDef.code.IndexOf("ETC_COS_HP_POTION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Pet HP potions need either an attack pet or a transport pet out; with
                    // neither summoned the item is kept.
                    if (charData.activeAttackPetItemId <= 0 && charData.activeTransportItemId <= 0)
                    {
                        Hud?.ShowToast("Hãy triệu hồi Thú chiến đấu hoặc Thú thồ hàng để dùng Thuốc hồi Sinh lực Thú!");
                        return;
                    }
                    // Items with no hpRestore value heal a flat 1200. The same amount is offered
                    // to both pets.
                    int healHp = itemDef.hpRestore > 0 ? itemDef.hpRestore : 1200;
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    // Decrement-then-remove is the consume pattern used throughout: the entry is
                    // only removed from the list when its count reaches zero, so stacks shrink in
                    // place.
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    bool healedAtk = CompanionCtrl != null && CompanionCtrl.HealAttackPet(healHp);
                    bool healedTrans = CompanionCtrl != null && CompanionCtrl.HealTransportPet(healHp);
                    if (!healedAtk && !healedTrans)
                    {
                        CompanionCtrl?.HealAttackPet(healHp);
                        CompanionCtrl?.HealTransportPet(healHp);
                    }
                    SpawnConsumableCharacterVfx("system/item_hpotion.efp", new Color(1f, 0.36f, 0.36f), 1.6f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    // The toast target follows the two heal results: only transport healed names
                    // the transport pet, both healed names both, and every other outcome names the
                    // attack pet.
                    string targetName = (healedTrans && !healedAtk) ? "Thú thồ hàng" : (healedAtk && healedTrans) ? "Thú chiến đấu & Thú thồ hàng" : "Thú chiến đấu";
                    Hud?.ShowToast($"Đã hồi +{healHp:N0} HP cho {targetName}!");
                    Hud?.RefreshCosHud();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }
                // Pet food is matched by subtype or an HGP code, and only an attack pet can eat
                // it.
                if (itemDef.subType == "pet_food" || itemDef.code.IndexOf("HGP_POTION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (charData.activeAttackPetItemId <= 0)
                    {
                        Hud?.ShowToast("Chỉ Thú chiến đấu (Sói, Gấu) mới tiêu thụ độ no HGP!");
                        return;
                    }
                    // Food is refused while HGP is 990 or more, so an almost-full pet doesn't use
                    // up an item; when accepted, HGP is set straight to 1000 rather than
                    // increased.
                    if (charData.petHgp >= 990)
                    {
                        Hud?.ShowToast("Thú nuôi chưa đói, không thể dùng thuốc hồi HGP!");
                        return;
                    }
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    charData.petHgp = 1000;
                    SpawnConsumableCharacterVfx("system/item_hgppotion.efp", new Color(0.96f, 0.85f, 0.4f), 1.8f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    Hud?.ShowToast("Đã cho Thú chiến đấu ăn (độ no HGP 1000/1000)!");
                    Hud?.RefreshCosHud();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }
                // Revival herbs need an attack pet summoned; they set HGP to 1000 as well as
                // calling the controller's full revive.
                if (itemDef.subType == "pet_revive" || itemDef.code.IndexOf("COS_P_REVIVAL", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (charData.activeAttackPetItemId <= 0)
                    {
                        Hud?.ShowToast("Hãy triệu hồi Thú chiến đấu để sử dụng Cỏ Hồi Sinh!");
                        return;
                    }
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    charData.petHgp = 1000;
                    CompanionCtrl?.ReviveAttackPetFull();
                    SpawnConsumableCharacterVfx("system/item_life.efp", new Color(0.65f, 1f, 0.72f), 1.8f);
                    RensarenAudioManager.Instance?.PlayCosSummon("attack_pet", "");
                    Hud?.ShowToast("Đã dùng Cỏ Hồi Sinh: Thú chiến đấu hồi phục 100% HP & HGP!");
                    Hud?.RefreshCosHud();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }
                // Pet cure items need an attack pet summoned; this branch only consumes the item
                // and plays effects and messages, with no charData change of its own.
                if (itemDef.subType == "pet_cure" || itemDef.code.IndexOf("COS_P_CURE", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (charData.activeAttackPetItemId <= 0)
                    {
                        Hud?.ShowToast("Hãy triệu hồi Thú chiến đấu để dùng Thảo Dược Giải Độc!");
                        return;
                    }
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    SpawnConsumableCharacterVfx("skill/china/water_cure_effect_a.efp", new Color(0.45f, 0.96f, 0.88f), 1.8f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    Hud?.ShowToast("Đã hóa giải dị trạng và hồi phục cho Thú chiến đấu!");
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }
                // Extension, clock and growth items share this branch; the growth potion is split
                // out first, and the rest extend the grab pet's rental.
                if (itemDef.subType == "pet_extend" || itemDef.subType == "pet_clock" || itemDef.code.IndexOf("COS_P_EXTENSION", StringComparison.OrdinalIgnoreCase) >= 0 || itemDef.code.IndexOf("PET_GROWTH_POTION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (itemDef.code.IndexOf("PET_GROWTH_POTION", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        if (charData.activeAttackPetItemId <= 0)
                        {
                            Hud?.ShowToast("Hãy triệu hồi Thú chiến đấu để dùng Bình Tăng Trưởng Thú!");
                            return;
                        }
                        StartItemCooldown(potionCooldownKey, potionCooldownDur);
                        invEntry.count--;
                        if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                        // Growth target: the level ceiling is the character level raised to at
                        // least 40 and capped at 80, and the pet gains up to 3 levels toward it.
                        // Example: pet at 10 with a level-30 character gives ceiling 40 and new
                        // level 13; pet at 79 with a level-95 character gives ceiling 80 and new
                        // level 80.
                        int curLvl = RensarenCompanionController.GetEffectiveAttackPetLevel(charData);
                        int bonusLvl = Mathf.Clamp(Mathf.Max(40, charData.level), 1, 80);
                        int newLvl = Mathf.Min(bonusLvl, curLvl + 3);
                        charData.attackPetLevel = newLvl;
                        charData.petHgp = 1000;
                        CompanionCtrl?.SpawnAttackPetLevelUpVfx();
                        // The controller gets both old and new levels so it can react to the
                        // change; charData already holds the new level when it is called.
                        CompanionCtrl?.OnAttackPetLevelChanged(curLvl, newLvl);
                        RensarenAudioManager.Instance?.PlayLevelUp();
                        Hud?.ShowToast($"Dùng {itemDef.name}: Thú chiến đấu tăng từ Cấp {curLvl} lên Cấp {newLvl} & đầy HGP!");
                        Hud?.RefreshCosHud();
                        Hud?.Windows?.RefreshOpenWindows();
                        RensarenSaveProfileStore.Save();
                        return;
                    }
                    // Non-growth extension items need a grab pet summoned; without one the item is
                    // kept.
                    if (charData.activeGrabPetItemId <= 0)
                    {
                        Hud?.ShowToast("Hãy triệu hồi Thú nhặt đồ (Khỉ, Thỏ, Mèo, Sóc...) để gia hạn thời gian sử dụng!");
                        return;
                    }
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    // Time is added on top of whichever is later, the current expiry or now, so
                    // unused time is kept and an expired rental restarts from now. Example: 3 days
                    // left becomes 31 days; already expired becomes exactly 28 days from now.
                    long now = DateTime.UtcNow.Ticks;
                    long baseTicks = charData.grabPetExpireUtcTicks > now ? charData.grabPetExpireUtcTicks : now;
                    charData.grabPetExpireUtcTicks = new DateTime(baseTicks, DateTimeKind.Utc).AddDays(28).Ticks;
                    charData.grabPetRentalDays = Mathf.Max(MaxPetInventorySlots, (int)Math.Ceiling(RensarenCompanionController.GetGrabPetRemainingTime(charData).TotalDays));
                    SpawnConsumableCharacterVfx("system/system_apear.efp", new Color(0.6f, 0.95f, 1f), 1.8f);
                    RensarenAudioManager.Instance?.PlayUiOpen();
                    Hud?.ShowToast($"Đã gia hạn +28 ngày cho Thú nhặt đồ (Còn {RensarenCompanionController.FormatGrabPetRemainingTime(charData)})!");
                    Hud?.RefreshCosHud();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // 2. Reverse Return Scroll
                if (itemDef.subType == "reverse_return" || itemDef.code.IndexOf("REVERSE_RETURN", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A return cast already under way blocks a second one without a message.
                    if (IsCastingReturn) return;
                    // When the window system exists the player picks the destination in a modal,
                    // which receives the index and item id; the automatic choice below only runs
                    // without that UI.
                    if (Hud?.Windows != null)
                    {
                        Hud.Windows.OpenReverseReturnModal(idx, invEntry.itemId);
                        return;
                    }

                    // Fallback destination order: the last death point if a death city is stored,
                    // else the last return point, else a nearest-hunting-ground lookup signalled
                    // by city 0, a zero position and the final true flag.
                    int deathCity = charData.lastDeathCityId;
                    if (deathCity > 0)
                    {
                        BeginReverseReturnCast(idx, invEntry.itemId, deathCity, new Vector3(charData.lastDeathX, charData.lastDeathY, charData.lastDeathZ), "Điểm vừa chết", false);
                    }
                    else if (charData.lastReturnCityId > 0)
                    {
                        BeginReverseReturnCast(idx, invEntry.itemId, charData.lastReturnCityId, new Vector3(charData.lastReturnX, charData.lastReturnY, charData.lastReturnZ), "Điểm hồi thành trước đó", false);
                    }
                    else
                    {
                        BeginReverseReturnCast(idx, invEntry.itemId, 0, Vector3.zero, "Bãi quái gần nhất", true);
                    }
                    return;
                }


                // Damage-up buff: a code containing "10P" gives 10%, anything else 20%, applied to
                // both physical and magic damage for 30 minutes.
                if (itemDef.subType == "buff_dmg_inc" || itemDef.code.IndexOf("DAMAGE_INC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    int pct = itemDef.code.IndexOf("10P", StringComparison.OrdinalIgnoreCase) >= 0 ? 10 : 20;
                    // The buff is keyed by a fixed negative id; removing any buff with that id
                    // first means using the item again replaces and refreshes the buff instead of
                    // stacking a second copy. The same pattern is used by every buff branch below,
                    // each with its own id.
                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -993);
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff
                    {
                        skillId = -993,
                        name = itemDef.name,
                        icon = itemDef.icon,
                        remainingSec = 30 * 60f,
                        totalSec = 30 * 60f,
                        phyDmgBonusPct = pct,
                        magDmgBonusPct = pct
                    });
                    SpawnConsumableCharacterVfx("system/item_charge_damage_up.efp", new Color(1f, 0.45f, 0.25f), 2.2f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    // Recalculate folds the new buff into derived stats, and SyncBuffsToCharData
                    // copies the buff list into charData so the save below includes it.
                    Stats.Recalculate();
                    Stats.SyncBuffsToCharData();
                    Hud?.RefreshBuffStrip();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    Hud?.ShowToast($"{itemDef.name}: +{pct}% Sát thương Vật lý & Phép thuật (30 phút)!");
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Damage-absorb buff: same 10%/20% rule from the "10P" code text, applied to
                // physical and magic absorption for 30 minutes under its own id, so it can run
                // alongside the damage-up buff.
                if (itemDef.subType == "buff_dmg_abs" || itemDef.code.IndexOf("DAMAGE_ABS", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    int pct = itemDef.code.IndexOf("10P", StringComparison.OrdinalIgnoreCase) >= 0 ? 10 : 20;
                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -994);
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff
                    {
                        skillId = -994,
                        name = itemDef.name,
                        icon = itemDef.icon,
                        remainingSec = 30 * 60f,
                        totalSec = 30 * 60f,
                        phyAbsorbPct = pct,
                        magAbsorbPct = pct
                    });
                    SpawnConsumableCharacterVfx("system/item_charge_damage_down.efp", new Color(0.35f, 0.78f, 1f), 2.2f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    Stats.Recalculate();
                    Stats.SyncBuffsToCharData();
                    Hud?.RefreshBuffStrip();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    Hud?.ShowToast($"{itemDef.name}: +{pct}% Hấp thụ sát thương Vật lý & Phép (30 phút)!");
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // 3. Buff Tăng Tối đa Sinh lực & Nội lực
                if (itemDef.subType == "buff_hp_inc" || itemDef.code.IndexOf("MALL_HP_INC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Max-HP buffs check the item's required level before anything is consumed or
                    // cooled down.
                    if (charData.level < itemDef.reqLevel)
                    {
                        Hud?.ShowToast($"Yêu cầu nhân vật đạt Cấp {itemDef.reqLevel}!");
                        return;
                    }
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    // The bonus amount is read from digits in the code, largest first; testing
                    // "2800" before "800" matters because "2800" contains "800". Example: a code
                    // with "1900" gives 1900; a code with none of the numbers gives 430.
                    int bonus = itemDef.code.Contains("4100") ? 4100 : itemDef.code.Contains("2800") ? 2800 : itemDef.code.Contains("1900") ? 1900 : itemDef.code.Contains("1300") ? 1300 : itemDef.code.Contains("800") ? 800 : 430;
                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -995);
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff
                    {
                        skillId = -995,
                        name = itemDef.name,
                        icon = itemDef.icon,
                        remainingSec = 30 * 60f,
                        totalSec = 30 * 60f,
                        hpBonus = bonus
                    });
                    SpawnConsumableCharacterVfx("system/item_charge_hp.efp", new Color(1f, 0.28f, 0.32f), 2.2f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    Stats.Recalculate();
                    Stats.SyncBuffsToCharData();
                    // After Recalculate has raised maxHp, current HP also rises by the bonus,
                    // capped at the new maximum, so the buff fills some of the extra room straight
                    // away.
                    charData.hp = Mathf.Min(charData.maxHp, charData.hp + bonus);
                    Hud?.RefreshBuffStrip();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    Hud?.ShowToast($"{itemDef.name}: +{bonus:N0} Sinh lực tối đa (30 phút)!");
                    RensarenSaveProfileStore.Save();
                    return;
                }
                // Max-MP buff mirrors the HP branch: same level gate, same digit ladder, own buff
                // id, and current MP raised by the bonus up to the new maxMp.
                if (itemDef.subType == "buff_mp_inc" || itemDef.code.IndexOf("MALL_MP_INC", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (charData.level < itemDef.reqLevel)
                    {
                        Hud?.ShowToast($"Yêu cầu nhân vật đạt Cấp {itemDef.reqLevel}!");
                        return;
                    }
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    int bonus = itemDef.code.Contains("4100") ? 4100 : itemDef.code.Contains("2800") ? 2800 : itemDef.code.Contains("1900") ? 1900 : itemDef.code.Contains("1300") ? 1300 : itemDef.code.Contains("800") ? 800 : 430;
                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -996);
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff
                    {
                        skillId = -996,
                        name = itemDef.name,
                        icon = itemDef.icon,
                        remainingSec = 30 * 60f,
                        totalSec = 30 * 60f,
                        mpBonus = bonus
                    });
                    SpawnConsumableCharacterVfx("system/item_charge_mp.efp", new Color(0.28f, 0.68f, 1f), 2.2f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    Stats.Recalculate();
                    Stats.SyncBuffsToCharData();
                    charData.mp = Mathf.Min(charData.maxMp, charData.mp + bonus);
                    Hud?.RefreshBuffStrip();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    Hud?.ShowToast($"{itemDef.name}: +{bonus:N0} Nội lực tối đa (30 phút)!");
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // 4. Resurrection Scroll
                if (itemDef.subType == "resurrect" || itemDef.subType == "resurrect_scroll" || itemDef.code.IndexOf("MALL_RESURRECTION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Resurrection scrolls use a fixed "resurrect" key with a 2 s cooldown instead
                    // of the group key, and are consumed before the branch checks whether the
                    // player is dead.
                    StartItemCooldown("resurrect", 2f);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    SpawnConsumableCharacterVfx("system/item_life.efp", new Color(1f, 0.92f, 0.56f), 2.4f);
                    RensarenAudioManager.Instance?.PlayLevelUp();

                    // When the player is dead the scroll revives at once and resets the animation
                    // to idle; otherwise it grants a 30-minute +40 defence and magic-defence buff.
                    if (Stats != null && Stats.IsDead)
                    {
                        Stats.ReviveFull();
                        PlayerCtrl?.Assembler?.PlayActionState("idle", charData.weaponId, loop: true);
                        Hud?.ShowToast($"{itemDef.name}: Đã hồi sinh tức thì 100% HP & MP (0% mất EXP)!");
                    }
                    else
                    {
                        Stats.ActiveBuffs.RemoveAll(b => b.skillId == -997);
                        Stats.ActiveBuffs.Add(new RensarenActiveBuff
                        {
                            skillId = -997,
                            name = "Hộ Mệnh Hồi Sinh 100%",
                            icon = itemDef.icon,
                            remainingSec = 30 * 60f,
                            totalSec = 30 * 60f,
                            defBonus = 40,
                            magDefBonus = 40
                        });
                        Stats.Recalculate();
                        Hud?.ShowToast($"{itemDef.name}: Kích hoạt Hộ Mệnh Hồi Sinh 100% (+40 Thủ, 30 phút)!");
                    }
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // 5. Global Chatting Scroll
                if (itemDef.subType == "global_chat" || itemDef.code.IndexOf("GLOBAL_CHATTING", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // The world-chat scroll has its own "global" key with 3 s, is consumed, then
                    // posts a fixed message as a notice banner and as a system log line carrying
                    // the character name.
                    StartItemCooldown("global", 3f);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    SpawnConsumableCharacterVfx("system/item_qt_hwan.efp", new Color(1f, 0.84f, 0.28f), 2.0f);
                    RensarenAudioManager.Instance?.PlayUiOpen();

                    // Location shown in the message: the current sub-zone name when set, else the
                    // current city's name, else a fixed default city name.
                    string locName = string.IsNullOrEmpty(_currentSubZoneName) ? (CurrentCity?.name ?? "Trường An") : _currentSubZoneName;
                    Hud?.ShowNoticeBanner($"★ [LOA THẾ GIỚI] {charData.characterName} ({locName}): Chúc anh em Con Đường Tơ Lụa săn Boss may mắn! ★", "system");
                    Hud?.AppendSystemLog($"<color=#ffe066>[Loa Thế Giới] [{charData.characterName}]: Chúc anh em Con Đường Tơ Lụa săn Boss may mắn!</color>", "#ffe066");
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // This test is case-sensitive Contains("RETURN"), unlike most tests here;
                // reverse-return items never reach it because their branch above returns first.
                if (itemDef.subType == "return" || itemDef.code.Contains("RETURN"))
                {
                    if (IsCastingReturn) return;
                    if (PlayerCtrl != null && PlayerCtrl.IsMurderModeActive)
                    {
                        Hud?.ShowToast("Không thể sử dụng bùa dịch chuyển trong tình trạng sát nhân!");
                        return;
                    }
                    bool isThiefDen = itemDef.code.IndexOf("THIEFDEN", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Thief-den scrolls need the job suit checked by IsWearingJobSuit with type 2,
                    // while the other return scrolls are refused when a transport pet is active.
                    if (isThiefDen && !RensarenJobTradeSystem.IsWearingJobSuit(charData, 2))
                    {
                        Hud?.ShowToast("Món đồ được chọn chỉ sử dụng được khi làm Đạo Tặc!");
                        return;
                    }
                    if (!isThiefDen && charData.activeTransportItemId > 0)
                    {
                        Hud?.ShowToast("Không thể dịch chuyển khi đang có thú vận chuyển!");
                        return;
                    }
                    // Before the cast starts, movement, the normal attack, the target, combat
                    // assist and sitting are all cleared and the idle animation is played, so the
                    // cast begins from a standing, idle state.
                    PlayerCtrl?.CancelMovement();
                    Combat?.CancelNormalAttack();
                    PlayerCtrl?.ClearTarget();
                    if (PlayerCtrl != null && PlayerCtrl.IsCombatAssistActive) PlayerCtrl.SetCombatAssistActive(false);
                    if (Stats != null) Stats.IsSitting = false;
                    PlayerCtrl?.Assembler?.PlayActionState("idle", charData.weaponId, loop: true);

                    // Code flags pick the scroll kind: HIGH_SPEED, thief-den and RETURN_03 count
                    // as instant, RETURN_02 as long.
                    bool isHighSpeed = itemDef.code.IndexOf("HIGH_SPEED", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isInstant = isHighSpeed || isThiefDen || itemDef.code.IndexOf("RETURN_03", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool isLong = itemDef.code.IndexOf("RETURN_02", StringComparison.OrdinalIgnoreCase) >= 0;

                    // These fields hold the running cast for the rest of the class; this method
                    // only starts it, and the bag index and item id are stored so the scroll can
                    // be taken later rather than here.
                    IsCastingReturn = true;
                    _returnIsInstant = isInstant;
                    _returnIsReverse = false;
                    _returnIsThiefDen = isThiefDen;
                    _returnCastStartedAt = Time.time;
                    // Cast time: thief-den scrolls always take 5 s; otherwise castTimeMs is used
                    // when set, clamped to 1–30 s, else 1 s for high speed, 5 s for other instant
                    // scrolls, 15 s for long and 30 s by default. Example: castTimeMs 8000 gives 8
                    // s; 500 gives 1 s.
                    ReturnCastDuration = isThiefDen ? 5f : (itemDef.castTimeMs > 0 ? Mathf.Clamp(itemDef.castTimeMs * 0.001f, 1f, 30f) : (isHighSpeed ? 1f : (isInstant ? 5f : (isLong ? 15f : 30f))));
                    ReturnCastRemaining = ReturnCastDuration;
                    ReturnCastName = !string.IsNullOrEmpty(itemDef.name) ? itemDef.name : (isThiefDen ? "Cuộn về Sào Huyệt Đạo Tặc" : "Cuộn Hồi Thành");
                    _returnInvIdx = idx;
                    _returnItemId = invEntry.itemId;

                    // An effect left over from an earlier cast is destroyed before the new one is
                    // spawned, so only one return effect follows the player.
                    if (_activeReturnScrollVfx != null) UnityEngine.Object.Destroy(_activeReturnScrollVfx);
                    string efpName = isThiefDen ? "system/item_returnscroll_use_red.efp" : "system/item_returnscroll.efp";
                    Color efpColor = isThiefDen ? new Color(1f, 0.34f, 0.16f) : new Color(0.28f, 0.82f, 1f);
                    // The effect is parented to the player transform and lives 0.4 s longer than
                    // the cast.
                    _activeReturnScrollVfx = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                        efpName, _playerGo.transform.position, _playerGo.transform.rotation,
                        efpColor, ReturnCastDuration + 0.4f, _playerGo.transform, 1f, 0f, 1f, false, true);
                    RensarenAudioManager.Instance?.PlayUiOpen();
                    // The destination name only affects the toast: thief-den scrolls look up city
                    // 75, others ask GetResurrectCity, and a fixed name is used when the lookup
                    // comes back null.
                    var cdZ = isThiefDen ? RensarenWorldDatabase.Instance.GetCity(75) : GetResurrectCity();
                    string cityName = cdZ != null ? cdZ.name : (isThiefDen ? "Làng Đạo Tặc" : "Thành");
                    Hud?.ShowToast($"Đang sử dụng {ReturnCastName} về {cityName} ({ReturnCastDuration:0.#} giây — không di chuyển/dính sát thương)...");
                    Hud?.RefreshQuickBar();
                    return;
                }

                // Speed branch matches the subtype or any code containing SPEED or DRUG.
                if (itemDef.subType == "speed" || itemDef.code.Contains("SPEED") || itemDef.code.Contains("DRUG"))
                {
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    // Mall speed items last 3600 s and all others 1800 s; the minute count in the
                    // toast is derived from that, giving 60 or 30.
                    bool isMallSpeed = itemDef.code.IndexOf("MALL_MOVE_SPEED", StringComparison.OrdinalIgnoreCase) >= 0
                        || itemDef.code.IndexOf("SPEED_UP_BASIC", StringComparison.OrdinalIgnoreCase) >= 0;
                    // isLong only chooses which of the two speed buff ids is used; the code ladder
                    // below picks the percentage.
                    bool isLong = itemDef.code.IndexOf("SPEED_08", StringComparison.OrdinalIgnoreCase) >= 0
                        || itemDef.code.IndexOf("SPEED_11", StringComparison.OrdinalIgnoreCase) >= 0
                        || itemDef.code.IndexOf("SPEED_UP_100", StringComparison.OrdinalIgnoreCase) >= 0
                        || itemDef.code.IndexOf("SPEED_UP_BASIC", StringComparison.OrdinalIgnoreCase) >= 0
                        || itemDef.speedBonusPct >= 75;
                    // Percentage ladder by code: SPEED_11, SPEED_UP_100 or SPEED_UP_BASIC give
                    // 100, SPEED_08 gives 75, SPEED_05 or SPEED_UP_50 give 50, SPEED_02 gives 20,
                    // otherwise the item's speedBonusPct or 50 when that is zero.
                    int pct = itemDef.code.IndexOf("SPEED_11", StringComparison.OrdinalIgnoreCase) >= 0
                        || itemDef.code.IndexOf("SPEED_UP_100", StringComparison.OrdinalIgnoreCase) >= 0
                        || itemDef.code.IndexOf("SPEED_UP_BASIC", StringComparison.OrdinalIgnoreCase) >= 0 ? 100
                        : (itemDef.code.IndexOf("SPEED_08", StringComparison.OrdinalIgnoreCase) >= 0 ? 75
                        : (itemDef.code.IndexOf("SPEED_05", StringComparison.OrdinalIgnoreCase) >= 0 || itemDef.code.IndexOf("SPEED_UP_50", StringComparison.OrdinalIgnoreCase) >= 0 ? 50
                        : (itemDef.code.IndexOf("SPEED_02", StringComparison.OrdinalIgnoreCase) >= 0 ? 20
                        : (itemDef.speedBonusPct > 0 ? itemDef.speedBonusPct : 50))));
                    float durationSec = isMallSpeed ? 3600f : 1800f;
                    int durationMin = Mathf.RoundToInt(durationSec / 60f);
                    // Both speed ids are removed, so only one speed buff is active at a time
                    // whichever kind was used before.
                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -991 || b.skillId == -992);
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff
                    {
                        skillId = isLong ? -992 : -991,
                        name = itemDef.name,
                        icon = itemDef.icon,
                        remainingSec = durationSec,
                        totalSec = durationSec,
                        speedBonusPct = pct
                    });
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    Stats.Recalculate();
                    Stats.SyncBuffsToCharData();
                    // Speed buffs also make sure the looping buff effect is running on this
                    // manager.
                    RensarenEfpRuntime.EnsureLoopingBuffEfp(this);
                    Hud?.RefreshBuffStrip();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    Hud?.ShowToast($"{itemDef.name}: Tốc độ di chuyển +{pct}% ({durationMin} phút)!");
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Detection items add a 15 s buff under their own id; the buff carries no stat
                // fields, so no Recalculate is run here.
                if (itemDef.code.IndexOf("DETECT", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -998);
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff { skillId = -998, name = itemDef.name, icon = itemDef.icon, remainingSec = 15f, totalSec = 15f });
                    SpawnConsumableCharacterVfx("skill/europe/wizard_fire_detect_a.efp", new Color(1f, 0.72f, 0.25f), 2.2f, attachPelvis: true);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    Hud?.ShowToast($"{itemDef.name}: Kích hoạt dò tàng hình (15 giây)!");
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Cuồng Nộ Extension Scrolls
                if (itemDef.code.IndexOf("SECOND_HWAN_SCROLL_", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Berserk time scrolls can't be used during berserk, and need the item's
                    // required level (95 when unset) plus a Hwan level of at least 1.
                    if (Stats != null && Stats.IsBerserkActive)
                    {
                        Hud?.ShowToast("Không thể sử dụng khi đang trong trạng thái Cuồng Nộ!");
                        return;
                    }
                    int req = itemDef.reqLevel > 0 ? itemDef.reqLevel : 95;
                    if (charData.level < req || (Stats != null && Stats.HwanLevel < 1))
                    {
                        Hud?.ShowToast($"Cần đạt Cấp {req} (Cuồng Nộ Xanh) để sử dụng {itemDef.name}!");
                        return;
                    }
                    // Tier comes first from the required level in steps of 5 from 100 to 120, then
                    // a code ending in _01 to _06 overrides it. Extension seconds are 2 + 3 ×
                    // tier. Example: req 110 gives tier 4 and 14 s; a code ending _06 gives 20 s.
                    int tier = req >= 120 ? 6 : req >= 115 ? 5 : req >= 110 ? 4 : req >= 105 ? 3 : req >= 100 ? 2 : 1;
                    if (itemDef.code.EndsWith("_06")) tier = 6;
                    else if (itemDef.code.EndsWith("_05")) tier = 5;
                    else if (itemDef.code.EndsWith("_04")) tier = 4;
                    else if (itemDef.code.EndsWith("_03")) tier = 3;
                    else if (itemDef.code.EndsWith("_02")) tier = 2;
                    else if (itemDef.code.EndsWith("_01")) tier = 1;
                    int extSec = 2 + tier * 3;

                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -984);
                    // The one-hour buff carries hwanTimeBonusSec, and 500 berserk points are added
                    // at once.
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff { skillId = -984, name = itemDef.name, icon = itemDef.icon, remainingSec = 3600f, totalSec = 3600f, hwanTimeBonusSec = extSec });
                    Stats.AddBerserkPoints(500);
                    SpawnConsumableCharacterVfx("system/item_qt_hwan.efp", Color.white, 1f);
                    RensarenAudioManager.Instance?.PlayBerserkReady();
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    Stats.Recalculate();
                    Stats.SyncBuffsToCharData();
                    Hud?.RefreshBuffStrip();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    Hud?.ShowToast($"{itemDef.name}: +{extSec}s thời gian Cuồng Nộ (60 phút) & đầy 5/5 viên Nộ!");
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Berserk potions are refused during berserk or when berserkPoints are already 500
                // or more, so a full bar doesn't use up an item.
                if (itemDef.subType == "berserk" || itemDef.code.IndexOf("HWAN_POTION", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    if (Stats != null && Stats.IsBerserkActive)
                    {
                        Hud?.ShowToast("Không thể sử dụng khi đang trong trạng thái Cuồng Nộ!");
                        return;
                    }
                    if (Stats != null && charData.berserkPoints >= 500)
                    {
                        Hud?.ShowToast("Thanh Cuồng Nộ đã đầy 5/5 viên!");
                        return;
                    }
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    Stats?.AddBerserkPoints(500);
                    SpawnConsumableCharacterVfx("system/item_qt_hwan.efp", Color.white, 1f);
                    RensarenAudioManager.Instance?.PlayBerserkReady();
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    Hud?.ShowToast($"{itemDef.name}: Đã lấp đầy 5/5 viên Cuồng Nộ!");
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Cure pills remove bad statuses up to a count: the item's cureCount when set,
                // else 1 for CURE_ALL codes and 6 for the rest. The toast reports the count
                // returned when it is above zero.
                if (itemDef.subType == "pill" || itemDef.code.IndexOf("CURE_", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    StartItemCooldown(potionCooldownKey, potionCooldownDur);
                    bool isCureAll = itemDef.code.IndexOf("CURE_ALL", StringComparison.OrdinalIgnoreCase) >= 0;
                    int cureTotal = itemDef.cureCount > 0 ? itemDef.cureCount : isCureAll ? 1 : 6;
                    int cured = Stats != null ? Stats.CureBadStatuses(cureTotal, null) : 0;
                    SpawnConsumableCharacterVfx("skill/china/water_cure_effect_a.efp", new Color(0.45f, 0.96f, 0.88f), 1.8f, attachPelvis: true);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    Hud?.ShowToast(cured > 0 ? $"{itemDef.name}: Đã hóa giải {cured} dị trạng bất lợi!" : $"{itemDef.name}: Đã thanh lọc trạng thái bất lợi!");
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    Stats.Recalculate();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // From here on the tests use an upper-cased copy of the code, so they ignore case;
                // a null code becomes an empty string.
                string code = (itemDef.code ?? "").ToUpperInvariant();

                // Balloon scrolls: DMG_UP gives +5% damage, DMG_ABS +5% absorb, a _STR ending +2
                // STR and +260 HP, an _INT ending +2 INT and +260 MP, all under one id for an
                // hour.
                if (itemDef.subType == "buff_scroll" || code.Contains("BALLOON_"))
                {
                    StartItemCooldown("mall_balloon", 1.5f);
                    bool isDmg = code.Contains("DMG_UP");
                    bool isAbs = code.Contains("DMG_ABS");
                    bool isStr = code.EndsWith("_STR");
                    bool isInt = code.EndsWith("_INT");

                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -985);
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff
                    {
                        skillId = -985,
                        name = itemDef.name,
                        desc = !string.IsNullOrEmpty(itemDef.desc) ? itemDef.desc : "Khí cầu cường hóa chỉ số chiến đấu (60 phút).",
                        icon = itemDef.icon,
                        remainingSec = 3600f,
                        totalSec = 3600f,
                        phyDmgBonusPct = isDmg ? 5 : 0,
                        magDmgBonusPct = isDmg ? 5 : 0,
                        phyAbsorbPct = isAbs ? 5 : 0,
                        magAbsorbPct = isAbs ? 5 : 0,
                        strBonus = isStr ? 2 : 0,
                        intBonus = isInt ? 2 : 0,
                        hpBonus = isStr ? 260 : 0,
                        mpBonus = isInt ? 260 : 0,
                        dmgBonus = isStr ? MaxPetInventorySlots : 0,
                        magAtkBonus = isInt ? MaxPetInventorySlots : 0
                    });

                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    SpawnConsumableCharacterVfx("system/item_charge_damage_up.efp", isDmg ? new Color(1f, 0.55f, 0.25f) : isAbs ? new Color(0.38f, 0.82f, 1f) : new Color(1f, 0.88f, 0.35f), 2.0f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    Stats.Recalculate();
                    Stats.SyncBuffsToCharData();

                    // The toast names the first effect that applies in the order damage, absorb,
                    // STR; anything else is reported as the INT text.
                    string effText = isDmg ? "+5% Sát thương" : isAbs ? "+5% Hấp thụ sát thương" : isStr ? "+2 Sức mạnh (STR)" : "+2 Trí tuệ (INT)";
                    Hud?.ShowToast($"Kích hoạt {itemDef.name}: {effText} (60 phút)!");
                    Hud?.RefreshBuffStrip();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Premium branch covers VIP packages, time-service tickets and the event item;
                // GOLD or PLUS in the code marks the gold tier.
                if (itemDef.subType == "premium_vip" || code.Contains("PREMIUM_") || code.Contains("TIME_SERVICE_TICKET") || code.Contains("E091216_PINE"))
                {
                    StartItemCooldown("mall_vip", 2f);
                    bool isGoldPremium = code.Contains("GOLD") || code.Contains("PLUS");
                    bool isEvent = code.Contains("E091216_PINE");
                    bool isSkillTimeTicket = code.Contains("SKILL_GOLD_TIME") || code.Contains("SKILL_SILVER_TIME");
                    // Duration comes from ResolveTimedTicketDurationSec using the code and name;
                    // the label shows whole days from 86400 s upward, minutes below that. Example:
                    // 604800 s shows 7 days, 3600 s shows 60 minutes.
                    float buffDurationSec = ResolveTimedTicketDurationSec(code, itemDef.name);
                    string durLabel = buffDurationSec >= 86400f ? $"{Mathf.RoundToInt(buffDurationSec / 86400f)} ngày" : $"{Mathf.RoundToInt(buffDurationSec / 60f)} phút";

                    // Skill-time tickets use a separate id from the VIP package, so both buffs can
                    // be active at once; gold gives +100% SP and silver +50%.
                    if (isSkillTimeTicket)
                    {
                        int spPct = isGoldPremium ? 100 : 50;
                        Stats.ActiveBuffs.RemoveAll(b => b.skillId == -987);
                        Stats.ActiveBuffs.Add(new RensarenActiveBuff
                        {
                            skillId = -987,
                            name = itemDef.name,
                            desc = $"Vé Kỹ Năng Giờ {(isGoldPremium ? "Vàng" : "Bạc")} ({durLabel}): +{spPct}% Điểm Kỹ năng (SP) khi săn quái (dùng song song với Vé Giờ Vàng).",
                            icon = itemDef.icon,
                            remainingSec = buffDurationSec,
                            totalSec = buffDurationSec,
                            spBonusPct = spPct
                        });
                        invEntry.count--;
                        if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                        SpawnConsumableCharacterVfx("system/item_qt_hwan.efp", new Color(0.55f, 0.9f, 1f), 2.2f);
                        RensarenAudioManager.Instance?.PlayLevelUp();
                        Stats.Recalculate();
                        Stats.SyncBuffsToCharData();
                        Hud?.ShowToast($"Đã kích hoạt {itemDef.name} ({durLabel}): +{spPct}% Điểm Kỹ năng (SP)!");
                        Hud?.RefreshBuffStrip();
                        Hud?.RefreshPlayerMiniInfo();
                        Hud?.RefreshQuickBar();
                        Hud?.Windows?.RefreshOpenWindows();
                        RensarenSaveProfileStore.Save();
                        return;
                    }

                    // Package strengths: gold gives 10% attack/absorb, 10 STR/INT and 100% EXP/SP;
                    // silver 5, 5 and 50; the event item 5, 3 and no EXP.
                    int atkDef = isEvent ? 5 : (isGoldPremium ? 10 : 5);
                    int strInt = isEvent ? 3 : (isGoldPremium ? 10 : 5);
                    int expPct = isEvent ? 0 : (isGoldPremium ? 100 : 50);

                    Stats.ActiveBuffs.RemoveAll(b => b.skillId == -986);
                    Stats.ActiveBuffs.Add(new RensarenActiveBuff
                    {
                        skillId = -986,
                        name = itemDef.name,
                        desc = isEvent ? "Lá Thông Sự Kiện (Hiệu lực 60 phút): Cường hóa toàn diện Công, Thủ, STR/INT & Tốc độ di chuyển." :
                            isGoldPremium ? $"Gói VIP Vàng Con Đường Tơ Lụa ({durLabel}): +{expPct}% Kinh nghiệm & SP, +{strInt} STR/INT, tăng mạnh Công/Thủ, Sinh lực, Nội lực & Tốc chạy." :
                            $"Gói VIP Bạc Con Đường Tơ Lụa ({durLabel}): +{expPct}% Kinh nghiệm & SP, +{strInt} STR/INT, tăng Công/Thủ, Sinh lực, Nội lực & Tốc chạy.",
                        icon = itemDef.icon,
                        remainingSec = buffDurationSec,
                        totalSec = buffDurationSec,
                        expBonusPct = expPct,
                        spBonusPct = expPct,
                        strBonus = strInt,
                        intBonus = strInt,
                        phyDmgBonusPct = atkDef,
                        magDmgBonusPct = atkDef,
                        phyAbsorbPct = atkDef,
                        magAbsorbPct = atkDef,
                        hpBonus = strInt * 90,
                        mpBonus = strInt * 90,
                        defBonus = strInt * 4,
                        magDefBonus = strInt * 4,
                        speedBonusPct = isEvent ? 10 : 5
                    });
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    SpawnConsumableCharacterVfx("system/item_qt_hwan.efp", new Color(1f, 0.88f, 0.32f), 2.4f);
                    RensarenAudioManager.Instance?.PlayLevelUp();
                    Stats.Recalculate();
                    Stats.SyncBuffsToCharData();
                    Hud?.ShowToast(isEvent ? $"Đã kích hoạt {itemDef.name} ({durLabel}): +{atkDef}% Công/Thủ, +{strInt} STR/INT, +10% Tốc chạy!" : $"Đã kích hoạt {itemDef.name} ({durLabel}): +{expPct}% EXP/SP, +{strInt} STR/INT, +{atkDef}% Công/Hấp thụ!");
                    Hud?.RefreshBuffStrip();
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                if (code.Contains("HP_SUPERSET_") || code.Contains("MP_SUPERSET_"))
                {
                    // Supply bags refill HP or MP to full, then grant 50 of the first hp- or
                    // mp-subtype consumable whose combined restore is 300 or more; if no such item
                    // exists only the refill happens.
                    StartItemCooldown("mall_bag", 1f);
                    bool isHpBag = code.Contains("HP_SUPERSET_");
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    if (isHpBag) charData.hp = charData.maxHp; else charData.mp = charData.maxMp;
                    var spamPotion = RensarenWorldDatabase.Instance.Items.Find(x => x != null && x.slot == "consumable" && x.subType == (isHpBag ? "hp" : "mp") && x.hpRestore + x.mpRestore >= 300);
                    if (spamPotion != null) AddInventoryItem(spamPotion.id, 50);
                    SpawnConsumableCharacterVfx(isHpBag ? "system/item_hpotion.efp" : "system/item_mpotion.efp", isHpBag ? new Color(1f, 0.32f, 0.32f) : new Color(0.32f, 0.72f, 1f), 2.0f);
                    RensarenAudioManager.Instance?.PlayPotionDrink();
                    Hud?.ShowToast($"Đã mở {itemDef.name}: Hồi 100% {(isHpBag ? "Sinh lực" : "Nội lực")} & nhận +50 bình {(isHpBag ? "HP" : "MP")}!");
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Repair hammers set one durability percentage on charData to 100.
                if (code.Contains("REPAIR_HAMMER"))
                {
                    StartItemCooldown("mall_util", 1.5f);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    charData.equipDurabilityPct = 100;
                    SpawnConsumableCharacterVfx("system/system_apear.efp", new Color(1f, 0.82f, 0.35f), 2.0f);
                    RensarenAudioManager.Instance?.PlayUiOpen();
                    Hud?.ShowToast("Búa Sửa Chữa: Đã phục hồi 100% độ bền toàn bộ trang bị đang mặc!");
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Nasrun extension stones reset the Nasrun cooldown through Stats and refresh the
                // combat-assist HUD rather than the quick bar.
                if (code.Contains("NASRUN_EXTENSION"))
                {
                    StartItemCooldown("mall_util", 1.5f);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    if (Stats != null) Stats.ResetNasrunCooldown();
                    SpawnConsumableCharacterVfx("system/avatar_nasrun01_equip01.efp", new Color(1f, 0.32f, 0.38f), 2.2f, attachPelvis: true);
                    RensarenAudioManager.Instance?.PlayLevelUp();
                    Hud?.ShowToast("Đá Gia Hạn Linh Hồn Ác Quỷ: Đã làm mới hồi chiêu & nạp đầy năng lượng Nasrun!");
                    Hud?.RefreshCombatAssistHud();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Gacha cards pick one of four codes with equal chance (Random.Range with an int
                // upper bound is exclusive); the ALL_POTION result grants 10, the others 1, and a
                // code missing from the database grants nothing.
                if (code.Contains("GACHA_CARD"))
                {
                    StartItemCooldown("mall_util", 1f);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    string[] poolCodes = new[] { "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_WEAPON_B", "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ARMOR_B", "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_SHIELD_B", "ITEM_ETC_ALL_POTION_05" };
                    var reward = RensarenWorldDatabase.Instance.GetItemByCode(poolCodes[UnityEngine.Random.Range(0, poolCodes.Length)]);
                    string rName = reward != null ? reward.name : "Luyện Kim Dược";
                    if (reward != null) AddInventoryItem(reward.id, reward.code.Contains("ALL_POTION") ? 10 : 1);
                    SpawnConsumableCharacterVfx("system/item_qt_hwan.efp", new Color(1f, 0.85f, 0.25f), 2.4f);
                    RensarenAudioManager.Instance?.PlayLevelUp();
                    Hud?.ShowToast($"★ Thẻ Magic POP trúng thưởng: {rName}!");
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Skill restoration adds 25000 SP and opens the skill window.
                if (code.Contains("SKILL_RESTORATION"))
                {
                    StartItemCooldown("mall_util", 1.5f);
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    charData.sp += 25000;
                    SpawnConsumableCharacterVfx("system/item_life.efp", new Color(0.45f, 0.9f, 1f), 2.2f);
                    RensarenAudioManager.Instance?.PlayLevelUp();
                    Hud?.ShowToast("Thuốc Tẩy Điểm Kỹ Năng: Nhận +25.000 SP để nâng lại kỹ năng!");
                    Hud?.ToggleWindow("skill");
                    Hud?.RefreshPlayerMiniInfo();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // Catch-all for utility and support items; inventory additions are the only ones
                // with their own state change here, and the others are consumed and reported.
                if (code.Contains("INVENTORY_ADDITION") || code.Contains("WAREHOUSE_ADDITION") || code.Contains("MAGIC_CUBE_") || code.Contains("OPEN_MARKET_TICKET") || code.Contains("QUIVER") || code.Contains("BOLT") || code.Contains("TRANSGENDER") || code.Contains("SKIN_CHANGE") || itemDef.subType == "mall_support" || itemDef.subType == "scroll")
                {
                    StartItemCooldown("mall_util", 1f);
                    // When the bag is already at 96 slots the item is kept and a toast is shown,
                    // though the mall_util cooldown has already started.
                    if (code.Contains("INVENTORY_ADDITION"))
                    {
                        if (GetEffectiveMaxInventorySlots(charData) >= 96)
                        {
                            Hud?.ShowToast("Hành trang đã mở rộng tối đa 96/96 ô!");
                            return;
                        }
                        // The added mall slots are clamped to the range 0–42.
                        charData.mallInvSlots = Mathf.Clamp(charData.mallInvSlots + MaxInventorySlots, 0, 42);
                    }
                    invEntry.count--;
                    if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                    SpawnConsumableCharacterVfx("system/system_apear.efp", new Color(0.95f, 0.86f, 0.42f), 2.0f);
                    RensarenAudioManager.Instance?.PlayUiOpen();
                    // Toast text is picked by code in the same order as the checks above; magic
                    // cubes also open the alchemy window and market tickets the stall network
                    // window.
                    string id = code.Contains("INVENTORY_ADDITION") ? $"Đã mở rộng Hành trang lên {GetEffectiveMaxInventorySlots(charData)}/96 ô!" :
                        code.Contains("WAREHOUSE_ADDITION") ? "Đã kích hoạt Vé Mở Rộng Kho Đồ (+30 ô kho)!" :
                        code.Contains("MAGIC_CUBE_") ? $"Đã kích hoạt {itemDef.name}: Mở Giả kim & tăng +15% tỷ lệ thành công!" :
                        code.Contains("OPEN_MARKET_TICKET") ? "Đã kích hoạt Thẻ Thương Nhân VIP: Mở Mạng Lưới Gian Hàng!" :
                        code.Contains("QUIVER") || code.Contains("BOLT") ? $"Đã nạp đầy đạn/tên: {itemDef.name}!" : $"Đã kích hoạt vật phẩm: {itemDef.name}!";
                    if (code.Contains("MAGIC_CUBE_")) Hud?.ToggleWindow("alchemy");
                    else if (code.Contains("OPEN_MARKET_TICKET")) Hud?.ToggleWindow("stallnet");
                    Hud?.ShowToast(id);
                    Hud?.RefreshQuickBar();
                    Hud?.Windows?.RefreshOpenWindows();
                    RensarenSaveProfileStore.Save();
                    return;
                }

                // 6. Fallback to base potions — also share the global cooldown.
                StartItemCooldown(potionCooldownKey, potionCooldownDur);
                // Restore amounts add a flat value and a percent of the maximum. Example:
                // hpRestore 200 and hpRestorePct 25 with maxHp 2000 gives 200 + 500 = 700.
                int baseHp = itemDef.hpRestore + (itemDef.hpRestorePct > 0 ? Mathf.RoundToInt(charData.maxHp * itemDef.hpRestorePct * 0.01f) : 0);
                int baseMp = itemDef.mpRestore + (itemDef.mpRestorePct > 0 ? Mathf.RoundToInt(charData.maxMp * itemDef.mpRestorePct * 0.01f) : 0);

                // Vigor covers both-stat potions by subtype, ALL_POTION/ALL_SPOTION codes, or any
                // item restoring both HP and MP.
                bool isVigorPotion = itemDef.subType == "vigor" || itemDef.code.IndexOf("ALL_POTION", StringComparison.OrdinalIgnoreCase) >= 0 || itemDef.code.IndexOf("ALL_SPOTION", StringComparison.OrdinalIgnoreCase) >= 0 || (baseHp > 0 && baseMp > 0);
                // Phát hiện các loại Bình Hồi Tức Thì (Spot Potion) dựa trên mã hoặc tỷ lệ %
                bool isSpotPotion = itemDef.code.IndexOf("_SPOTION", StringComparison.OrdinalIgnoreCase) >= 0 || itemDef.hpRestorePct > 0 || itemDef.mpRestorePct > 0;

                // isMpPotion only chooses the effect and color; the amounts restored come from
                // baseHp and baseMp.
                bool isMpPotion = !isVigorPotion && (itemDef.subType == "mp" || itemDef.code.IndexOf("MP_POTION", StringComparison.OrdinalIgnoreCase) >= 0 || itemDef.code.IndexOf("MP_SPOTION", StringComparison.OrdinalIgnoreCase) >= 0 || (baseMp > 0 && !(baseHp > 0)));

                // Pot potions (neither vigor nor spot) heal partly over time; spot and vigor
                // potions heal in full at once.
                bool isPotPotion = !isVigorPotion && !isSpotPotion;

                if (baseHp > 0)
                {
                    // Under the zombie status an HP potion damages instead: 45% of baseHp, at
                    // least 15, with HP kept at 1 or more. Example: baseHp 1000 deals 450; baseHp
                    // 20 deals 15.
                    if (Stats != null && Stats.HasBadStatus("zombie"))
                    {
                        int dmg = Mathf.Max(15, Mathf.RoundToInt(baseHp * 0.45f));
                        charData.hp = Mathf.Max(1f, charData.hp - dmg);
                        if (_playerGo != null) RensarenVfxPlayer.SpawnPk2HitCount(_playerGo.transform.position, dmg, RensarenVfxPlayer.RensarenHitCountKind.MobToPlayerNormal);
                        Hud?.ShowToast("Dị trạng Xác Sống: Uống bình Sinh lực gây sát thương ngược!");
                    }
                    else
                    {
                        // Combust halves the heal, keeping at least 1. Example: 1200 becomes 600.
                        int effHp = (Stats != null && Stats.HasBadStatus("combust")) ? Mathf.Max(1, baseHp / 2) : baseHp;
                        if (isPotPotion)
                        {
                            // A pot potion gives one sixth at once and queues the rest for
                            // QueuePotionHoT with 5 and 0.5. Example: 1200 gives 200 now and 1000
                            // queued.
                            float immHp = effHp / 6f;
                            charData.hp = Mathf.Min(charData.maxHp, charData.hp + immHp);
                            QueuePotionHoT(true, effHp - immHp, 5, 0.5f);
                        }
                        else
                        {
                            // Spot Potion / Vigor Potion hồi tức thì 100%
                            charData.hp = Mathf.Min(charData.maxHp, charData.hp + effHp);
                        }
                    }
                }
                if (baseMp > 0)
                {
                    // MP follows the same split without the zombie or combust checks.
                    if (isPotPotion)
                    {
                        float immMp = baseMp / 6f;
                        charData.mp = Mathf.Min(charData.maxMp, charData.mp + immMp);
                        QueuePotionHoT(false, baseMp - immMp, 5, 0.5f);
                    }
                    else
                    {
                        // Spot Potion / Vigor Potion hồi tức thì 100%
                        charData.mp = Mathf.Min(charData.maxMp, charData.mp + baseMp);
                    }
                }
                // An item that reaches this point with no HP or MP restore still heals a flat 150
                // HP, capped at maxHp.
                if (baseHp == 0 && baseMp == 0) charData.hp = Mathf.Min(charData.maxHp, charData.hp + 150);

                string efpToLoad = isVigorPotion ? "system/item_life.efp" : isMpPotion ? "system/item_mpotion.efp" : "system/item_hpotion.efp";
                Color potionColor = isVigorPotion ? new Color(0.95f, 0.45f, 1f) : isMpPotion ? new Color(0.28f, 0.62f, 1f) : new Color(1f, 0.28f, 0.28f);
                SpawnConsumableCharacterVfx(efpToLoad, potionColor, 1.8f);

                RensarenAudioManager.Instance?.PlayPotionDrink();

                invEntry.count--;
                if (invEntry.count <= 0) charData.inventory.RemoveAt(idx);
                Stats.Recalculate();
                Hud?.RefreshPlayerMiniInfo();
                Hud?.RefreshQuickBar();
                Hud?.Windows?.RefreshOpenWindows();
                RensarenSaveProfileStore.Save();
                return;
            }

            // Gear compatibility is only checked for items that reach here; every branch above has
            // already returned, and eqErr carries the message shown on refusal.
            if (!ValidateEquipCompatibility(charData, itemDef, out string eqErr))
            {
                Hud?.ShowToast(eqErr);
                return;
            }

            // Gear
            if (itemDef.slot == "weapon")
            {
                int oldId = charData.weaponId;
                // The bag space check runs before any field changes, so a refused swap leaves
                // weapon, shield and bag as they were.
                if (!WeaponSwapFitsBag(charData, itemDef))
                {
                    Hud?.ShowToast("Hành trang đã đầy, không thể tháo trang bị!", true);
                    return;
                }
                charData.weaponId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "weapon");

                // invEntry is still held locally after RemoveAt, so its data can be passed to
                // StoreEquipMeta for the slot.
                StoreEquipMeta(charData, "weapon", invEntry);

                // A weapon that is not one-handed sends an equipped shield back to the bag and
                // clears the shield field.
                bool isOneHanded = IsOneHandWeaponType(itemDef.typeId4);
                if (!isOneHanded && charData.shieldId > 0)
                {
                    int shId = charData.shieldId;
                    charData.shieldId = 0;
                    ReturnEquippedToBag(charData, shId, "shield");
                    Hud?.ShowToast("Đã tháo Khiên (đang trang bị vũ khí hai tay).");
                }
            }
            else if (itemDef.slot == "shield")
            {
                int oldId = charData.shieldId;
                charData.shieldId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "shield");
                StoreEquipMeta(charData, "shield", invEntry);
            }
            else if (itemDef.slot == "chest")
            {
                int oldId = charData.chestItemId;
                charData.chestItemId = itemDef.id;
                // A chest piece with an armorStyle above zero also changes the armor index; style
                // 0 keeps the current index.
                if (itemDef.armorStyle > 0) charData.armorIndex = itemDef.armorStyle;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "chest");
                StoreEquipMeta(charData, "chest", invEntry);
            }
            else if (itemDef.slot == "head")
            {
                int oldId = charData.headItemId;
                charData.headItemId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "head");
                StoreEquipMeta(charData, "head", invEntry);
            }
            else if (itemDef.slot == "shoulder")
            {
                int oldId = charData.shoulderItemId;
                charData.shoulderItemId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "shoulder");
                StoreEquipMeta(charData, "shoulder", invEntry);
            }
            else if (itemDef.slot == "legs")
            {
                int oldId = charData.legsItemId;
                charData.legsItemId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "legs");
                StoreEquipMeta(charData, "legs", invEntry);
            }
            else if (itemDef.slot == "hands")
            {
                int oldId = charData.handsItemId;
                charData.handsItemId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "hands");
                StoreEquipMeta(charData, "hands", invEntry);
            }
            else if (itemDef.slot == "feet")
            {
                int oldId = charData.feetItemId;
                charData.feetItemId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "feet");
                StoreEquipMeta(charData, "feet", invEntry);
            }
            else if (itemDef.slot == "earring")
            {
                int oldId = charData.earringItemId;
                charData.earringItemId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "earring");
                StoreEquipMeta(charData, "earring", invEntry);
            }
            else if (itemDef.slot == "necklace")
            {
                int oldId = charData.necklaceItemId;
                charData.necklaceItemId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "necklace");
                StoreEquipMeta(charData, "necklace", invEntry);
            }
            else if (itemDef.slot == "ring")
            {
                // Rings fill ring1 first, then ring2; when both are filled the new ring replaces
                // ring1 and the old ring1 goes back to the bag.
                if (charData.ring1ItemId <= 0)
                {
                    charData.ring1ItemId = itemDef.id;
                    charData.inventory.RemoveAt(idx);
                    StoreEquipMeta(charData, "ring1", invEntry);
                }
                else if (charData.ring2ItemId <= 0)
                {
                    charData.ring2ItemId = itemDef.id;
                    charData.inventory.RemoveAt(idx);
                    StoreEquipMeta(charData, "ring2", invEntry);
                }
                else
                {
                    int oldId = charData.ring1ItemId;
                    charData.ring1ItemId = itemDef.id;
                    charData.inventory.RemoveAt(idx);
                    if (oldId > 0) ReturnEquippedToBag(charData, oldId, "ring1");
                    StoreEquipMeta(charData, "ring1", invEntry);
                }
            }
            else if (itemDef.slot == "avatar_hat")
            {
                int oldId = charData.avatarHatId;
                charData.avatarHatId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "avatar_hat");
                StoreEquipMeta(charData, "avatar_hat", invEntry);
                Hud?.ShowToast($"Đã trang bị Thời trang: {itemDef.name}!");
            }
            else if (itemDef.slot == "avatar_dress")
            {
                int oldId = charData.avatarDressId;
                charData.avatarDressId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "avatar_dress");
                StoreEquipMeta(charData, "avatar_dress", invEntry);
                Hud?.ShowToast($"Đã trang bị Thời trang: {itemDef.name}!");
            }
            else if (itemDef.slot == "avatar_attach")
            {
                int oldId = charData.avatarAttachId;
                charData.avatarAttachId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "avatar_attach");
                StoreEquipMeta(charData, "avatar_attach", invEntry);
                Hud?.ShowToast($"Đã trang bị Phụ kiện Thời trang: {itemDef.name}!");
            }
            else if (itemDef.slot == "avatar_spirit")
            {
                int oldId = charData.avatarSpiritId;
                charData.avatarSpiritId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "avatar_spirit");
                StoreEquipMeta(charData, "avatar_spirit", invEntry);
                // The spirit effect is tinted yellow when the code contains YELLOW, red otherwise.
                bool isYellowSpirit = (itemDef.code ?? "").IndexOf("YELLOW", StringComparison.OrdinalIgnoreCase) >= 0;
                SpawnConsumableCharacterVfx(
                    "system/avatar_nasrun01_equip01.efp",
                    isYellowSpirit ? new Color(1f, 0.8f, 0.22f) : new Color(1f, 0.28f, 0.32f),
                    1.8f,
                    attachPelvis: true);
                Hud?.ShowToast($"Đã trang bị {itemDef.name} (+15% HP/MP bị động • Bấm phím N để kích hoạt Ác Quỷ Giáng Thế)!");
            }
            else if (itemDef.slot == "avatar_flag")
            {
                int oldId = charData.avatarFlagId;
                charData.avatarFlagId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "avatar_flag");
                StoreEquipMeta(charData, "avatar_flag", invEntry);
                Hud?.ShowToast($"Đã gắn Chiến Kỳ: {itemDef.name}!");
            }
            else if (itemDef.slot == "job_suit")
            {
                // Job suits must pass every one of these gates in order: level 20 or more, in a
                // safe zone, no mount, not in murder mode, not in a personal stall and not in free
                // PvP. The first gate that fails shows its toast and stops.
                if (charData.level < 20)
                {
                    Hud?.ShowToast("Phải có cấp độ từ 20 trở lên mới được phép hành nghề!");
                    return;
                }
                if (!IsInSafeZoneNow)
                {
                    Hud?.ShowToast("Chỉ có thể mang đồ nghề khi ở trong thành!");
                    return;
                }
                if (charData.activeMountItemId > 0)
                {
                    Hud?.ShowToast("Không thể mang đồ nghề khi đang sử dụng thú di chuyển!");
                    return;
                }
                if (PlayerCtrl != null && PlayerCtrl.IsMurderModeActive)
                {
                    Hud?.ShowToast("Không thể mang đồ nghề khi ở trong tình trạng sát nhân!");
                    return;
                }
                if (PlayerCtrl != null && PlayerCtrl.IsInPersonalStall)
                {
                    Hud?.ShowToast("Không thể mở gian hàng hoặc mặc đồ nghề khi đang bán hàng!");
                    return;
                }
                if (PlayerCtrl != null && PlayerCtrl.IsFreePvpActive)
                {
                    Hud?.ShowToast("Không thể tham gia nghề nghiệp khi đang đeo khăn chiến đấu tự do!");
                    return;
                }
                // A wanted character can only wear the type-2 suit, and a suit of another job is
                // blocked during the penalty window reported by IsInOppositeJobPenalty.
                int suitJobType = RensarenJobTradeSystem.GetSuitJobType(itemDef);
                if (charData.jobWantedPoints > 0 && suitJobType != 2)
                {
                    Hud?.ShowToast("Chỉ có thể làm Đạo tặc vì bạn đang trong tình trạng bị truy nã!");
                    return;
                }
                if (RensarenJobTradeSystem.IsInOppositeJobPenalty(charData, suitJobType, out TimeSpan rem))
                {
                    Hud?.ShowToast($"Không thể đeo trang bị nghề nghiệp khác trong 10 phút kể từ lúc tháo ra! (Còn {RensarenJobTradeSystem.FormatDurationVi(rem)})");
                    return;
                }
                // A character with a job can only wear that job's suit or a suit of type 0; a
                // character with no job takes the suit's job and gets an alias from the job name
                // and character name if none is set.
                if (charData.jobType != 0 && suitJobType != 0 && charData.jobType != suitJobType)
                {
                    Hud?.ShowToast($"Trang phục này thuộc nghề {RensarenJobTradeSystem.GetJobNameVi(suitJobType)} (bạn đang là {RensarenJobTradeSystem.GetJobNameVi(charData.jobType)})!");
                    return;
                }
                if (charData.jobType == 0 && suitJobType != 0)
                {
                    charData.jobType = suitJobType;
                    if (string.IsNullOrWhiteSpace(charData.jobAlias))
                    {
                        charData.jobAlias = RensarenJobTradeSystem.GetJobNameVi(suitJobType) + "_" + charData.characterName;
                    }
                }

                int oldId = charData.jobSuitId;
                charData.jobSuitId = itemDef.id;
                charData.inventory.RemoveAt(idx);
                if (oldId > 0) ReturnEquippedToBag(charData, oldId, "job_suit");
                StoreEquipMeta(charData, "job_suit", invEntry);

                // The time of equipping is recorded in _jobSuitEquippedAt, and the effect and
                // color depend on the suit's job type.
                _jobSuitEquippedAt = Time.time;
                string efpJobSuit = suitJobType == 3 ? "system/system_trade_hunt_shield.efp" : (suitJobType == 2 ? "system/system_trade_thief_shield.efp" : "system/system_trade_safemode.efp");
                Color jsColor = suitJobType == 3 ? new Color(0.38f, 0.62f, 1f) : (suitJobType == 2 ? new Color(0.74f, 0.36f, 1f) : new Color(0.28f, 0.78f, 1f));
                SpawnConsumableCharacterVfx(efpJobSuit, jsColor, 2.2f, attachPelvis: true);
                Hud?.RequestStateIconsRefresh();
                Hud?.ShowToast($"Đã mặc {itemDef.name}! Bí danh: [{charData.jobAlias}] (Chờ kích hoạt 10 giây trước khi tấn công/tháo đồ).");
            }

            // Shared tail for all gear branches; the flag tells the visual refresh whether a
            // weapon or shield changed. A slot that matched no branch above still runs this tail
            // with nothing changed.
            RefreshPlayerEquipmentVisuals(itemDef.slot == "weapon" || itemDef.slot == "shield");
            Stats.Recalculate();
            Hud?.Windows?.RefreshOpenWindows();

            // The equip sound is chosen from the item definition, and the save comes last so it
            // captures the finished swap.
            RensarenAudioManager.Instance?.PlayItemEquipSfx(itemDef);

            RensarenSaveProfileStore.Save();
        }
    }
}

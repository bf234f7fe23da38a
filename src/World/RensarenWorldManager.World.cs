/*
 * Handles the player's equipment, companions and some crafting helpers, working on the saved
 * character taken from Stats.CharData. Weapon swaps and slot removals move item ids between the
 * equip fields and the inventory. They check bag capacity first, then refresh visuals and
 * recalculate stats. Summoning a pet, mount or transport goes through ToggleSummonPetOrMount,
 * which either records a pending timed cast in the shared cast fields or calls
 * ExecuteToggleSummonPetOrMountImmediate to change the active companion ids. Talisman registration
 * feeds the collection-book reward, and the static alchemy helpers find luck powders and catalysts
 * in the bag and turn enhancement, elixir and powder grades into success percentages.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldManager
    {
        /// <summary>
        /// True when the bag, once the new weapon's entry leaves it, has room for the old weapon
        /// and, for a two-handed weapon, the shield that comes off with it.
        /// </summary>
        private static bool WeaponSwapFitsBag(RensarenSavedCharacter ch, RensarenGameItemDef d)
        {
            // Items going back to the bag: 1 for an existing weapon, plus 1 for the shield when
            // the new weapon's type is not one-handed. A one-handed weapon leaves the shield on,
            // so the shield is not counted.
            int returningCount = (ch.weaponId > 0 ? 1 : 0) + (!IsOneHandWeaponType(d.typeId4) && ch.shieldId > 0 ? 1 : 0);
            // The minus one is the new weapon's own entry leaving the bag. Example: 10 items,
            // limit 10, with weapon and shield both returning for a two-handed weapon: 10 - 1 + 2
            // = 11, over the limit, so false. With a one-handed weapon it is 10 - 1 + 1 = 10,
            // which fits.
            return ch.inventory.Count - 1 + returningCount <= GetEffectiveMaxInventorySlots(ch);
        }

        /// <summary>
        /// Equips the first bag entry whose itemId matches, and returns true with no change if that
        /// weapon is already equipped. Toasts and the equip sound play only when silent is false.
        /// Every refusal returns false before the character is touched.
        /// </summary>
        public bool TryAutoSwapWeapon(int targetWeaponItemId, bool silent = true)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || targetWeaponItemId <= 0) return false;
            if (ch.weaponId == targetWeaponItemId) return true;

            if (ch.inventory == null) return false;

            int invIdx = -1;
            // Linear scan that skips null entries. If the bag holds several copies, the first
            // match wins.
            for (int i = 0; i < ch.inventory.Count; i++)
            {
                if (ch.inventory[i] != null && ch.inventory[i].itemId == targetWeaponItemId)
                {
                    invIdx = i;
                    break;
                }
            }

            if (invIdx < 0) return false;

            RensarenInvItemEntry e = ch.inventory[invIdx];
            RensarenGameItemDef d = RensarenWorldDatabase.Instance?.GetItem(e.itemId);
            // Only items whose definition slot is exactly "weapon" can be swapped in. A missing
            // definition also refuses.
            if (d == null || d.slot != "weapon") return false;

            string errorMsg;
            // Equip rules are checked before any state changes, so a refusal leaves the weapon and
            // bag untouched.
            if (!ValidateEquipCompatibility(ch, d, out errorMsg))
            {
                if (!silent) Hud?.ShowToast(errorMsg, true);
                return false;
            }

            if (!WeaponSwapFitsBag(ch, d))
            {
                if (!silent) Hud?.ShowToast("Hành trang đã đầy, không thể tháo trang bị!", true);
                return false;
            }

            // The old weapon id is saved before the new one is written. The new weapon's inventory
            // entry is removed before the old one is returned, so the bag never holds both at
            // once. The full-bag check above counts every item that goes back to the bag.
            int oldWpn = ch.weaponId;
            ch.weaponId = d.id;
            ch.inventory.RemoveAt(invIdx);

            if (oldWpn > 0) ReturnEquippedToBag(ch, oldWpn, "weapon");

            // e was removed from the bag above but is still held in this local, so its entry data
            // can be passed to StoreEquipMeta for the weapon slot.
            StoreEquipMeta(ch, "weapon", e);

            // A weapon type that is not one-handed clears and returns the shield. The bag check
            // above already counted this extra item.
            if (!IsOneHandWeaponType(d.typeId4) && ch.shieldId > 0)
            {
                int oldShield = ch.shieldId;
                ch.shieldId = 0;
                ReturnEquippedToBag(ch, oldShield, "shield");
            }

            // Visuals, derived stats and the quick bar are refreshed once, after both the weapon
            // change and the shield change are applied.
            RefreshPlayerEquipmentVisuals(true);
            Stats.Recalculate();
            Hud?.RefreshQuickBar();

            if (!silent)
            {
                RensarenAudioManager.Instance?.PlayItemEquipSfx(d);
            }

            return true;
        }

        /// <summary>
        /// Moves the item in the named slot back to the bag. Returns false for an unknown key, an
        /// empty slot, a full bag or a blocked job-suit removal. On success it refreshes visuals,
        /// stats and open windows, plays a sound and saves.
        /// </summary>
        public bool UnequipSlot(string slotKey)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || string.IsNullOrEmpty(slotKey)) return false;

            // The capacity check runs before the switch, so a full bag refuses every slot key,
            // even one naming an empty slot.
            if (ch.inventory.Count >= GetEffectiveMaxInventorySlots(ch))
            {
                Hud?.ShowToast("Hành trang đã đầy, không thể tháo trang bị!", true);
                return false;
            }

            int itemId = 0;
            // Each case reads the equipped id and zeroes the field in one step. An empty slot
            // reads 0 and is caught by the check after the switch.
            switch (slotKey)
            {
                case "weapon": itemId = ch.weaponId; ch.weaponId = 0; break;
                case "shield": itemId = ch.shieldId; ch.shieldId = 0; break;
                case "head": itemId = ch.headItemId; ch.headItemId = 0; break;
                case "shoulder": itemId = ch.shoulderItemId; ch.shoulderItemId = 0; break;
                case "chest": itemId = ch.chestItemId; ch.chestItemId = 0; break;
                case "legs": itemId = ch.legsItemId; ch.legsItemId = 0; break;
                case "hands": itemId = ch.handsItemId; ch.handsItemId = 0; break;
                case "feet": itemId = ch.feetItemId; ch.feetItemId = 0; break;
                case "earring": itemId = ch.earringItemId; ch.earringItemId = 0; break;
                case "necklace": itemId = ch.necklaceItemId; ch.necklaceItemId = 0; break;
                case "ring1": itemId = ch.ring1ItemId; ch.ring1ItemId = 0; break;
                case "ring2": itemId = ch.ring2ItemId; ch.ring2ItemId = 0; break;

                case "avatar_hat": itemId = ch.avatarHatId; ch.avatarHatId = 0; break;
                case "avatar_dress": itemId = ch.avatarDressId; ch.avatarDressId = 0; break;
                case "avatar_attach": itemId = ch.avatarAttachId; ch.avatarAttachId = 0; break;
                // Removing the spirit force-cancels any Nasrun awakening and plays the unequip
                // effect before the item goes back to the bag.
                case "avatar_spirit":
                    itemId = ch.avatarSpiritId;
                    ch.avatarSpiritId = 0;
                    Stats?.ForceCancelNasrunAwakening();
                    SpawnConsumableCharacterVfx("system/avatar_nasrun01_unequip01.efp", new Color(0.95f, 0.42f, 0.35f), 1.6f, true);
                    break;
                case "avatar_flag": itemId = ch.avatarFlagId; ch.avatarFlagId = 0; break;
                // The job suit has three guards, checked in order before any field changes: an
                // active transport pet, a 10-second lock after equipping, and the combat lock.
                case "job_suit":
                    if (ch.activeTransportItemId > 0)
                    {
                        Hud?.ShowToast("Bạn không thể tháo bỏ trang phục nghề nghiệp khi đang triệu tập thú thồ hàng!", true);
                        return false;
                    }
                    // Seconds since _jobSuitEquippedAt. A negative value (a timestamp ahead of
                    // Time.time) skips the lock. Example: equipped 3.2 s ago leaves 6.8 s, shown
                    // as CeilToInt = 7.
                    float equippedSec = Time.time - _jobSuitEquippedAt;
                    if (equippedSec >= 0f && equippedSec < 10f)
                    {
                        int secLeft = Mathf.CeilToInt(10f - equippedSec);
                        Hud?.ShowToast($"Không thể cởi trang bị nghề nghiệp trong vòng 10 giây kể từ lúc đeo vào! (Còn {secLeft} giây)", true);
                        return false;
                    }
                    float combatRem = CombatLockRemaining;
                    // A remaining lock below 0.05 s counts as over. The shown seconds are rounded
                    // up and never go below 1, so 0.3 s displays as 1.
                    if (combatRem > 0.05f)
                    {
                        int combatSec = Mathf.Max(1, Mathf.CeilToInt(combatRem));
                        Hud?.ShowToast($"Bạn chỉ có thể bỏ trang bị nghề nghiệp sau 20 giây kể từ trận chiến cuối cùng! (Còn {combatSec} giây)", true);
                        return false;
                    }

                    // The suit type is read while jobSuitId is still set. It is kept as the last
                    // detached type, with a penalty ending 10 minutes from now, stored as UTC
                    // ticks.
                    int equippedJobType = RensarenJobTradeSystem.GetEquippedJobSuitType(ch);
                    ch.lastDetachedJobType = equippedJobType;
                    ch.jobPenaltyEndUtcTicks = DateTime.UtcNow.AddMinutes(10.0).Ticks;

                    itemId = ch.jobSuitId;
                    ch.jobSuitId = 0;
                    Hud?.RequestStateIconsRefresh();
                    break;
                default:
                    return false;
            }

            // An empty slot ends here with false; nothing is refreshed or saved.
            if (itemId <= 0) return false;

            ReturnEquippedToBag(ch, itemId, slotKey);
            RensarenGameItemDef def = RensarenWorldDatabase.Instance.GetItem(itemId);

            // The flag passed to the visual refresh is true only for the weapon and shield slots.
            RefreshPlayerEquipmentVisuals(slotKey == "weapon" || slotKey == "shield");
            Stats.Recalculate();
            Hud?.Windows?.RefreshOpenWindows();
            RensarenAudioManager.Instance?.PlayItemEquipSfx(def);
            RensarenSaveProfileStore.Save();

            // The toast names the item only when its definition is found. The removal has already
            // happened either way.
            if (def != null)
                Hud?.ShowToast($"Đã tháo {def.name} về hành trang.", true);
            return true;
        }

        /// <summary>
        /// Entry point for summoning or dismissing a companion from its item definition. It
        /// classifies the item and applies state and mode restrictions. Then it either starts a
        /// timed cast and returns true at once, or calls ExecuteToggleSummonPetOrMountImmediate. A
        /// true result means the request was accepted, not that the companion has changed yet.
        /// </summary>
        public bool ToggleSummonPetOrMount(RensarenGameItemDef petDef)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || petDef == null) return false;
            if (Stats.IsDead)
            {
                Hud?.ShowToast("Không thể triệu hồi thú khi nhân vật đang tử vong!", true);
                return false;
            }

            // Classification is exclusive and ordered: transport first, then mount, then attack
            // pet by subType. Anything else is treated as a grab pet by the immediate step.
            bool isTransport = RensarenCompanionController.IsTransportPetItem(petDef);
            bool isMount = !isTransport && RensarenCompanionController.IsMountPetItem(petDef);
            bool isAttackPet = !isTransport && !isMount && petDef.subType == "attack_pet";

            // The stall, murder mode and free PvP checks apply only when PlayerCtrl exists. Mounts
            // and transports are blocked in the first two; attack pets are blocked in the third.
            if (PlayerCtrl != null && PlayerCtrl.IsInPersonalStall && (isMount || isTransport))
            {
                Hud?.ShowToast("Không thể triệu hồi thú cưỡi / thú thồ hàng khi đang mở Gian hàng Cá nhân!", true);
                return false;
            }

            if (PlayerCtrl != null && PlayerCtrl.IsMurderModeActive && (isMount || isTransport))
            {
                Hud?.ShowToast("Không thể dùng thú vận chuyển / thú cưỡi trong tình trạng sát nhân!", true);
                return false;
            }

            if (PlayerCtrl != null && PlayerCtrl.IsFreePvpActive && isAttackPet)
            {
                Hud?.ShowToast("Trong khi đối kháng tự do, bạn không thể gọi thú nuôi!", true);
                return false;
            }

            // Slot migration runs before any active companion field is read below.
            RensarenCompanionController.EnsureCosSlotsMigrated(ch);

            if (isAttackPet)
            {
                // Whether this press dismisses the attack pet decides which combat-lock message
                // shows and whether fatigue applies.
                bool isCurrentlyActive = (ch.activeAttackPetItemId == petDef.id);

                // The combat lock blocks attack pets in both directions, summoning and dismissing.
                float curCombatRem = CombatLockRemaining;
                if (curCombatRem > 0.05f)
                {
                    int rCombat = Mathf.Max(1, Mathf.CeilToInt(curCombatRem));
                    if (isCurrentlyActive)
                        Hud?.ShowToast($"Trong trạng thái chiến đấu không thể thu hồi thú nuôi! (Chờ không dính sát thương {rCombat} giây)", true);
                    else
                        Hud?.ShowToast($"Không thể triệu hồi thú nuôi khi đang chiến đấu! (Chờ không dính sát thương {rCombat} giây)", true);
                    return false;
                }

                float curFatigueRem = AttackPetFatigueRemaining;
                // Fatigue blocks only summoning; dismissing an active pet ignores it.
                if (!isCurrentlyActive && curFatigueRem > 0.05f)
                {
                    int rFatigue = Mathf.Max(1, Mathf.CeilToInt(curFatigueRem));
                    Hud?.ShowToast($"Thú triệu hồi đang bị mệt. Bạn không thể triệu hồi lần nữa trong vòng 30 giây! (Còn {rFatigue} giây)", true);
                    return false;
                }

                bool isInSafeZone = IsInSafeZoneNow;

                // Summoning outside a safe zone needs a 2-second cast. Dismissing, or summoning
                // inside a safe zone, skips this block and reaches the immediate toggle at the
                // end.
                if (!isCurrentlyActive && !isInSafeZone)
                {
                    float castDuration = 2f;
                    // Pressing again for the same pet while its summon cast runs returns true
                    // without restarting the timer.
                    if (IsCastingCos && _pendingCosDef != null && _pendingCosDef.id == petDef.id && !_pendingCosUnsummon)
                        return true;

                    // Starting a cast cancels any return cast and stops movement. It then fills
                    // the shared cast fields with the duration, target pet and direction; this
                    // path changes none of the character's active companions.
                    CancelReturnCast(null);
                    PlayerCtrl?.CancelMovement();
                    IsCastingCos = true;
                    CosCastDuration = castDuration;
                    CosCastRemaining = castDuration;
                    _pendingCosDef = petDef;
                    _pendingCosUnsummon = false;
                    CosCastName = "Đang triệu hồi " + petDef.name;
                    if (_playerGo != null)
                    {
                        // The cast effect is parented to the player and lasts 0.35 s longer than
                        // the cast.
                        _activeCosCastVfx = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                            "system/item_returnscroll.efp",
                            _playerGo.transform.position,
                            _playerGo.transform.rotation,
                            new Color(0.5f, 0.96f, 0.72f),
                            castDuration + 0.35f,
                            _playerGo.transform,
                            0.72f,
                            0f,
                            1f,
                            false,
                            true,
                            1f);
                    }
                    RensarenAudioManager.Instance?.PlayUiClick();
                    Hud?.ShowToast($"{CosCastName} ({castDuration:0.#} giây — không bị dính sát thương)...", true);
                    return true;
                }
            }

            if (isMount || isTransport)
            {
                // wouldRemove is true when this same item is already the active transport or
                // mount, so the press dismisses it.
                bool wouldRemove = isTransport ? (ch.activeTransportItemId == petDef.id) : (ch.activeMountItemId == petDef.id);

                // A loaded transport cannot be dismissed outside the current city's safe zone. The
                // check is skipped when there is no cargo, no current city or no player
                // controller.
                if (isTransport && wouldRemove)
                {
                    int totalCargoUnits = RensarenJobTradeSystem.GetTotalCargoUnits(ch, null);
                    if (totalCargoUnits > 0 && CurrentCity != null && PlayerCtrl != null)
                    {
                        bool inSafe = RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, PlayerCtrl.transform.position);
                        if (!inSafe)
                        {
                            Hud?.ShowToast("Không thể thu hồi Thú thồ hàng ngoài thành khi đang chở hàng buôn!", true);
                            return false;
                        }
                    }
                }

                if (!wouldRemove)
                {
                    // Job suit rules for summoning a transport: suit type 3 is refused everywhere,
                    // and suit type 2 is refused inside the safe zone of any city whose id is not
                    // 75.
                    if (isTransport)
                    {
                        int equippedSuitType = RensarenJobTradeSystem.GetEquippedJobSuitType(ch);
                        if (equippedSuitType == 3)
                        {
                            Hud?.ShowToast("Chỉ Thương Nhân hoặc Đạo Tặc mới có thể triệu hồi Thú thồ hàng!", true);
                            return false;
                        }
                        if (equippedSuitType == 2 && CurrentCity != null && CurrentCity.id != 75 && PlayerCtrl != null)
                        {
                            bool inSafeZone = RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, PlayerCtrl.transform.position);
                            if (inSafeZone)
                            {
                                Hud?.ShowToast("Không thể triệu hồi phương tiện chuyên chở khi đang ở thành phố bình thường! Hãy ra ngoài thành hoặc về Làng Đạo Tặc.", true);
                                return false;
                            }
                        }
                    }

                    // The level requirement applies only when reqLevel is positive.
                    if (petDef.reqLevel > 0 && ch.level < petDef.reqLevel)
                    {
                        Hud?.ShowToast($"Cần đạt tối thiểu Cấp {petDef.reqLevel} để triệu hồi {petDef.name}!", true);
                        return false;
                    }

                    // Transports use their own lock, TransportCombatLockRemaining; mounts use the
                    // shared combat lock.
                    float mountCombatRem = isTransport ? TransportCombatLockRemaining : CombatLockRemaining;
                    if (mountCombatRem > 0.05f)
                    {
                        int rCombat = Mathf.Max(1, Mathf.CeilToInt(mountCombatRem));
                        if (isTransport)
                            Hud?.ShowToast($"Không thể sử dụng thú vận chuyển trong vòng 21 giây kể từ khi kết thúc trận chiến! (Còn {rCombat} giây)", true);
                        else
                            Hud?.ShowToast($"Không triệu tập thú cưỡi trong vòng 20 giây kể từ khi kết thúc trận chiến / dính sát thương! (Còn {rCombat} giây)", true);
                        return false;
                    }
                }

                // Cast length is 5 s for a transport in both directions, 3 s to summon a mount and
                // 0 s to dismount. A 0 s cast skips the block below, so getting off a mount
                // happens at once.
                float castSec = isTransport ? 5f : (wouldRemove ? 0f : 3f);
                if (castSec > 0.05f)
                {
                    // A repeat press is ignored only when it matches both the pet and the
                    // direction. A press in the other direction restarts the cast with the new
                    // direction.
                    if (IsCastingCos && _pendingCosDef != null && _pendingCosDef.id == petDef.id && _pendingCosUnsummon == wouldRemove)
                        return true;

                    CancelReturnCast(null);
                    PlayerCtrl?.CancelMovement();
                    IsCastingCos = true;
                    CosCastDuration = castSec;
                    CosCastRemaining = castSec;
                    _pendingCosDef = petDef;
                    _pendingCosUnsummon = wouldRemove;
                    CosCastName = wouldRemove ? "Đang thu hồi " + petDef.name : (isTransport ? "Đang triệu hồi " + petDef.name : "Đang gọi thú cưỡi " + petDef.name);
                    if (_playerGo != null)
                    {
                        // Dismissing tints the cast effect orange and summoning tints it blue. As
                        // with the attack-pet cast, the effect outlasts the cast by 0.35 s.
                        _activeCosCastVfx = RensarenEfpRuntime.SpawnPhaseEfpHandle(
                            "system/item_returnscroll.efp",
                            _playerGo.transform.position,
                            _playerGo.transform.rotation,
                            wouldRemove ? new Color(1f, 0.72f, 0.32f) : new Color(0.45f, 0.92f, 1f),
                            castSec + 0.35f,
                            _playerGo.transform,
                            0.8f,
                            0f,
                            1f,
                            false,
                            true,
                            1f);
                    }
                    RensarenAudioManager.Instance?.PlayUiClick();
                    Hud?.ShowToast($"{CosCastName} ({castSec:0.#} giây — không di chuyển hoặc nhận sát thương)...", true);
                    return true;
                }
            }

            // Reached by dismounts, attack-pet dismissals, attack-pet summons in a safe zone, and
            // every item of none of the three kinds, which the next step treats as a grab pet.
            return ExecuteToggleSummonPetOrMountImmediate(petDef, false);
        }

        /// <summary>
        /// Applies the toggle to the saved character right away. forceUnsummon affects only
        /// transports: it makes the call dismiss even when this item is not the active one. Cargo
        /// and level rules are checked again here, so they hold however this method is reached.
        /// </summary>
        private bool ExecuteToggleSummonPetOrMountImmediate(
            RensarenGameItemDef petDef,
            bool forceUnsummon)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || petDef == null) return false;
            if (Stats.IsDead) return false;
            bool isTransport = RensarenCompanionController.IsTransportPetItem(petDef);
            bool isMount = !isTransport && RensarenCompanionController.IsMountPetItem(petDef);

            RensarenCompanionController.EnsureCosSlotsMigrated(ch);
            bool resummoned = false;

            if (isTransport)
            {
                bool removeTransport = forceUnsummon || (ch.activeTransportItemId == petDef.id);
                if (removeTransport)
                {
                    int totalCargoUnits = RensarenJobTradeSystem.GetTotalCargoUnits(ch, null);
                    if (totalCargoUnits > 0 && CurrentCity != null && PlayerCtrl != null)
                    {
                        bool inSafe = RensarenWorldDatabase.IsInsideSafeZone(CurrentCity, PlayerCtrl.transform.position);
                        if (!inSafe)
                        {
                            Hud?.ShowToast("Không thể thu hồi Thú thồ hàng ngoài thành khi đang chở hàng buôn!", true);
                            return false;
                        }
                    }

                    ch.activeTransportItemId = 0;
                    Hud?.ShowToast($"Đã thu hồi Thú thồ hàng {petDef.name}.", true);
                }
                else
                {
                    if (petDef.reqLevel > 0 && ch.level < petDef.reqLevel)
                    {
                        Hud?.ShowToast($"Cần đạt tối thiểu Cấp {petDef.reqLevel} để triệu hồi {petDef.name}!", true);
                        return false;
                    }

                    // Summoning sets the transport to follow and fills its HP to the computed
                    // maximum, so each summon starts at full HP.
                    ch.activeTransportItemId = petDef.id;
                    ch.transportFollowEnabled = true;
                    RensarenCompanionController.RensarenCosAuthenticStats stats = RensarenCompanionController.ComputeAuthenticStats(petDef, ch.level, 1000, MaxPetInventorySlots, ch);
                    ch.activeTransportHp = stats.maxHp;
                    resummoned = true;
                    Hud?.ShowToast($"Đã triệu hồi Thú thồ hàng {petDef.name} (Cấp {stats.level} • HP {stats.maxHp:N0} • Sức chứa {stats.cargoSlots} ô / {stats.cargoMaxUnits:N0} kiện • Tốc độ {stats.runSpeedMs:0.0} m/s)!", true);
                }
            }
            else if (isMount)
            {
                if (ch.activeMountItemId == petDef.id)
                {
                    ch.activeMountItemId = 0;
                    Hud?.ShowToast($"Đã xuống thú cưỡi {petDef.name}.", true);
                }
                else
                {
                    if (petDef.reqLevel > 0 && ch.level < petDef.reqLevel)
                    {
                        Hud?.ShowToast($"Cần đạt tối thiểu Cấp {petDef.reqLevel} để cưỡi {petDef.name}!", true);
                        return false;
                    }

                    ch.activeMountItemId = petDef.id;
                    resummoned = true;
                    RensarenCompanionController.RensarenCosAuthenticStats stats = RensarenCompanionController.ComputeAuthenticStats(petDef, ch.level, 1000, MaxPetInventorySlots, ch);
                    Hud?.ShowToast($"Đã triệu hồi & cưỡi {petDef.name} (Cấp {stats.level} • HP {stats.maxHp:N0} • Tốc độ chạy {stats.runSpeedMs:0.0} m/s)!", true);
                }
            }
            else if (petDef.subType == "attack_pet")
            {
                if (ch.activeAttackPetItemId == petDef.id)
                {
                    ch.activeAttackPetItemId = 0;
                    Hud?.ShowToast($"Đã thu hồi Thú chiến đấu {petDef.name}.", true);
                }
                else
                {
                    // Switching from a different active attack pet resets the level to 1 and
                    // experience to 0. Re-summoning after a dismissal keeps the stored level,
                    // because the active id is 0 then. A level of 0 or less is also raised to 1.
                    bool isSwitchingPet = (ch.activeAttackPetItemId > 0 && ch.activeAttackPetItemId != petDef.id);
                    ch.activeAttackPetItemId = petDef.id;
                    if (ch.attackPetLevel <= 0 || isSwitchingPet)
                    {
                        ch.attackPetLevel = 1;
                        ch.petExpPct = 0;
                    }
                    resummoned = true;
                    Hud?.ShowToast($"Đã triệu hồi Thú chiến đấu {petDef.name} (Cấp {ch.attackPetLevel})!", true);
                }
            }
            else
            {
                // Items that are not a transport, mount or attack pet act as grab pets.
                if (ch.activeGrabPetItemId == petDef.id)
                {
                    ch.activeGrabPetItemId = 0;
                    Hud?.ShowToast($"Đã thu hồi Thú nhặt đồ {petDef.name}.", true);
                }
                else
                {
                    ch.activeGrabPetItemId = petDef.id;
                    // Rental length and expiry are filled in only when unset, so re-summoning does
                    // not extend an existing expiry. Example: a first summon with 0 rental days
                    // sets 28 days and an expiry 28 days from now.
                    if (ch.grabPetRentalDays <= 0) ch.grabPetRentalDays = 28;
                    if (ch.grabPetExpireUtcTicks <= 0) ch.grabPetExpireUtcTicks = DateTime.UtcNow.AddDays(ch.grabPetRentalDays).Ticks;
                    resummoned = true;
                    Hud?.ShowToast($"Đã triệu hồi Thú nhặt đồ {petDef.name} (28 ô • Còn {RensarenCompanionController.FormatGrabPetRemainingTime(ch)})!", true);
                }
            }

            // resummoned is true only when something was summoned or mounted. Dismissals play the
            // close sound instead of the summon effect and HUD selection.
            if (resummoned)
            {
                SpawnConsumableCharacterVfx("system/system_apear.efp", new Color(0.96f, 1f, 0.56f), 1.4f, false);
                RensarenAudioManager.Instance?.PlayCosSummon(isTransport ? "transport_pet" : petDef.subType, petDef.code);
                Hud?.SelectCosHudItem(petDef.id);
            }
            else
            {
                RensarenAudioManager.Instance?.PlayUiClose();
            }

            // Stats are recalculated before the companion controller syncs from the saved data.
            Stats.Recalculate();
            CompanionCtrl?.SyncFromSaved(false, resummoned);
            // After getting off a mount, the player goes back to the idle state, or to nasrun_idle
            // while awakened, with the current weapon.
            if (isMount && ch.activeMountItemId <= 0)
            {
                PlayerCtrl?.Assembler?.PlayActionState(Stats.IsNasrunAwakened ? "nasrun_idle" : "idle", ch.weaponId, true, -1f);
            }
            Hud?.RefreshCosHud();
            Hud?.RefreshOpenWindowsIfAny();
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Toggles the Nasrun awakening through Stats, which decides success and supplies the
        /// message. This method adds effects, visual refreshes and HUD updates. A non-empty message
        /// is shown both on failure and on success.
        /// </summary>
        public bool TryToggleNasrunAwakening()
        {
            if (Stats == null || Stats.CharData == null || Stats.IsDead) return false;

            if (!Stats.TryToggleNasrunAwakening(out bool enabled, out string message))
            {
                if (!string.IsNullOrEmpty(message)) Hud?.ShowToast(message, true);
                return false;
            }

            if (enabled)
            {
                RensarenGameItemDef spiritDef = RensarenWorldDatabase.Instance?.GetItem(Stats.CharData.avatarSpiritId);
                // The aura is gold when the equipped spirit's code contains YELLOW in any case,
                // and red otherwise. A missing definition or code also gives red.
                Color auraColor = spiritDef != null && (spiritDef.code ?? "").IndexOf("YELLOW", StringComparison.OrdinalIgnoreCase) >= 0
                    ? new Color(1f, 0.8f, 0.22f)
                    : new Color(1f, 0.24f, 0.3f);
                SpawnConsumableCharacterVfx("system/avatar_nasrun01_skill01_ready01.efp", auraColor, 2.2f, true);
                SpawnConsumableCharacterVfx("system/avatar_nasrun01_skill01_ready02.efp", auraColor, 2.2f, false);
                // Entering the awakening refreshes visuals with false and plays nasrun_shot with
                // weapon id 0; leaving it refreshes visuals with true.
                RefreshPlayerEquipmentVisuals(false);
                PlayerCtrl?.Assembler?.PlayActionState("nasrun_shot", 0, false, 0.05f);
            }
            else
            {
                SpawnConsumableCharacterVfx("system/avatar_nasrun01_unequip01.efp", new Color(0.95f, 0.4f, 0.35f), 1.5f, true);
                RefreshPlayerEquipmentVisuals(true);
            }

            Hud?.RefreshPlayerMiniInfo();
            Hud?.Windows?.RefreshOpenWindows();
            if (!string.IsNullOrEmpty(message)) Hud?.ShowToast(message, true);
            return true;
        }
        /// <summary>
        /// Consumes one talisman from the bag entry at invIdx and adds its definition id to the
        /// collection. An id already collected is refused without using up the item.
        /// </summary>
        public bool TryRegisterTalisman(int invIdx)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            if (ch == null || invIdx < 0 || invIdx >= ch.inventory.Count) return false;

            RensarenInvItemEntry e = ch.inventory[invIdx];
            RensarenGameItemDef d = RensarenWorldDatabase.Instance.GetItem(e.itemId);
            if (d == null || d.slot != "talisman") return false;

            if (ch.collectedTalismans == null) ch.collectedTalismans = new List<int>();
            if (ch.collectedTalismans.Contains(d.id))
            {
                Hud?.ShowToast($"Bùa [{d.name}] đã có trong Bộ sưu tập rồi!", true);
                return false;
            }

            ch.collectedTalismans.Add(d.id);
            // The stack shrinks by one, and the entry is removed only when it reaches zero. After
            // a removal, later entries shift down one index.
            e.count--;
            if (e.count <= 0) ch.inventory.RemoveAt(invIdx);

            RensarenAudioManager.Instance?.PlayUiOpen();
            if (_playerGo != null)
            {
                // The hit burst is placed 9 units above the player's position.
                RensarenVfxPlayer.SpawnHitBurst(_playerGo.transform.position + Vector3.up * 9.0f, new Color(1f, 0.85f, 0.35f), 8f);
            }
            Hud?.ShowToast($"Đã ghi nhận Bùa [{d.name}] vào Bộ sưu tập!", true);
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Grants a collection book's reward once per theme code, after checking that every item
        /// listed in the theme is in collectedTalismans. The collected talismans are not consumed.
        /// </summary>
        public bool TryClaimCollectionTheme(string themeCode)
        {
            RensarenSavedCharacter ch = Stats?.CharData;
            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            if (ch == null || string.IsNullOrEmpty(themeCode)) return false;

            if (ch.claimedCollectionThemes == null) ch.claimedCollectionThemes = new List<string>();
            // Claimed codes are matched exactly, so each theme pays out at most once.
            if (ch.claimedCollectionThemes.Contains(themeCode))
            {
                Hud?.ShowToast("Đã nhận phần thưởng bộ sưu tập này rồi!", true);
                return false;
            }

            RensarenCollectionBookThemeDef theme = db.CollectionBooks.Find(b => b.themeCode == themeCode);
            // An unknown code, or a theme without an item list, returns false with no toast.
            if (theme == null || theme.items == null) return false;

            // Every listed item id must be collected. The first missing one ends the claim with
            // nothing granted.
            for (int i = 0; i < theme.items.Length; i++)
            {
                if (ch.collectedTalismans == null || !ch.collectedTalismans.Contains(theme.items[i].itemId))
                {
                    Hud?.ShowToast("Chưa đủ 8 lá bùa trong bộ sưu tập này!", true);
                    return false;
                }
            }

            // The claim is recorded and the gold and honor are added before the weapon lookup, so
            // they are granted even if no weapon code matches.
            ch.claimedCollectionThemes.Add(themeCode);
            ch.gold += 2000000L;
            ch.honorPoints += 100;

            // Weapon degree is theme.degree when positive, otherwise ActiveMaxDegree, then clamped
            // to 1..ActiveMaxDegree. Example: degree 0 with ActiveMaxDegree 11 gives 11, and
            // degree 14 is clamped to 11.
            int maxLevel = Mathf.Clamp(theme.degree > 0 ? theme.degree : RensarenWorldDatabase.ActiveMaxDegree, 1, RensarenWorldDatabase.ActiveMaxDegree);
            // race 1 picks the EU code and any other race the CH code. The :00 format pads the
            // degree, so 7 becomes 07 in ITEM_EU_SWORD_07_C_RARE.
            string wpnCode = ch.race == 1
                ? $"ITEM_EU_SWORD_{maxLevel:00}_C_RARE"
                : $"ITEM_CH_SWORD_{maxLevel:00}_C_RARE";

            RensarenGameItemDef wpn = db.GetItemByCode(wpnCode);
            if (wpn != null) AddInventoryItemEntry(db.RollItemInstance(wpn, false, 5, 80));

            RensarenAudioManager.Instance?.PlayLevelUp();
            Hud?.ShowToast($"Hoàn thành Bộ sưu tập [{theme.title}]! Nhận +2,000,000 Vàng & Vũ khí Nhật Ấn!", true);
            RensarenSaveProfileStore.Save();
            return true;
        }

        /// <summary>
        /// Overload that treats the elixir as grade 2, which uses the base2Rates table.
        /// </summary>
        public static void GetAuthenticAlchemyRates(int curOpt, int powderGrade, out int baseRatePct, out int powderBonusPct)
        {
            GetAuthenticAlchemyRates(curOpt, powderGrade, out baseRatePct, out powderBonusPct, 2);
        }

        /// <summary>
        /// Returns the base success rate and the powder bonus separately, as percentages; combining
        /// them is left to the caller. curOpt is clamped to 0..11 to index the tables, so +15 reads
        /// the last column and a negative value reads the first.
        /// </summary>
        public static void GetAuthenticAlchemyRates(int curOpt, int powderGrade, out int baseRatePct, out int powderBonusPct, int elixirGrade)
        {
            int idx = Mathf.Clamp(curOpt, 0, 11);

            // Không viên tăng: [80, 70, 60, 50, 40, 30, 25, 25, 25, 25, 25, 25]
            // TH1: [25, 20, 15, 10, 10, 10, 10, 10, 10, 5, 5, 5]
            // TH2: [50, 40, 30, 19, 17, 17, 17, 17, 17, 12, 12, 12]
            int[] baseRates = new int[]   { 80, 70, 60, 50, 40, 30, 25, 25, 25, 25, 25, 25 };
            int[] base1Rates = new int[]  { 25, 20, 15, 10, 10, 10, 10, 10, 10, 5,  5,  5  };
            int[] base2Rates = new int[]  { 50, 40, 30, 19, 17, 17, 17, 17, 17, 12, 12, 12 };

            // bonus1 (phấn may mắn A) [50, 30, 20, 8, 8, 8, 8, 8, 8, 8, 8, 8]
            // bonus2 (phấn may mắn B) [50, 40, 30, 20, 20, 20, 20, 20, 20, 10, 10, 10]
            int[] bonus1Rates = new int[] { 50, 30, 20, 8,  8,  8,  8,  8,  8,  8,  8,  8  };
            int[] bonus2Rates = new int[] { 50, 40, 30, 20, 20, 20, 20, 20, 20, 10, 10, 10 };

            int baseRate;
            // Elixir grade 3 gives a flat 20. Grades 1 and 0 use their own tables, and grade 2 or
            // any other value falls to base2Rates.
            if (elixirGrade == 3) baseRate = 20;
            else if (elixirGrade == 1) baseRate = base1Rates[idx];
            else if (elixirGrade == 0) baseRate = baseRates[idx];
            else baseRate = base2Rates[idx];

            baseRatePct = baseRate;

            // With elixir grade 0, powder adds nothing, whatever powderGrade is.
            if (elixirGrade == 0)
            {
                powderBonusPct = 0;
                return;
            }

            // Grade 4 fills the gap to 100: a base of 30 gives 70. Grade 3 is a flat 30, grades 2
            // and 1 use the per-level tables, and any other value gives 0. Example: curOpt 3,
            // elixir 2, powder 2 gives base 19 and bonus 20.
            if (powderGrade == 4)
            {
                powderBonusPct = Mathf.Max(0, 100 - baseRatePct);
            }
            else if (powderGrade == 3)
            {
                powderBonusPct = 30;
            }
            else if (powderGrade == 2)
            {
                powderBonusPct = bonus2Rates[idx];
            }
            else if (powderGrade == 1)
            {
                powderBonusPct = bonus1Rates[idx];
            }
            else
            {
                powderBonusPct = 0;
            }
        }

        /// <summary>
        /// Maps an enhancement level to a rich-text label, checking from the highest threshold down
        /// so the first match wins. Example: 12 hits the &gt;= 11 tier, and anything under 3,
        /// including negatives, gets the not-glowing label.
        /// </summary>
        public static string GetAlchemyGlowTierLabel(int optLevel)
        {
            if (optLevel >= 13) return "<color=#ff9cff>Hào quang Huyền Thoại (+13+)</color>";
            if (optLevel >= 11) return "<color=#ff6464>Hào quang Đỏ Rực (+11/+12)</color>";
            if (optLevel >= 9)  return "<color=#ffd858>Hào quang Vàng Kim (+9/+10)</color>";
            if (optLevel >= 7)  return "<color=#c888ff>Hào quang Tím Huyền (+7/+8)</color>";
            if (optLevel >= 5)  return "<color=#66d4ff>Hào quang Xanh Lam (+5/+6)</color>";
            if (optLevel >= 3)  return "<color=#e6f2ff>Ánh sáng Trắng Bạc (+3/+4)</color>";
            return "<color=#a8a69e>Chưa phát sáng (từ +3 trở lên)</color>";
        }

        /// <summary>
        /// Finds a luck powder in the bag for equipment of the given degree. It reports the entry
        /// index, a grade (3, 2 or 1, matching GetAuthenticAlchemyRates' powderGrade branches) and
        /// the definition. Returns false with index -1 and grade 0 when none is found.
        /// </summary>
        public static bool FindLuckyPowderForDegree(
            RensarenSavedCharacter ch,
            int equipDegree,
            out int invIdx,
            out int powderGrade,
            out RensarenGameItemDef lpDef)
        {
            invIdx = -1;
            powderGrade = 0;
            lpDef = null;
            if (ch?.inventory == null) return false;

            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            // The degree is clamped to 1..15 and written with two digits, so degree 7 looks for
            // codes ending in _07.
            int degreeSuffix = Mathf.Clamp(equipDegree, 1, 15);
            string codeA = "ITEM_ETC_ARCHEMY_REINFORCE_PROB_UP_ALL_0";
            // Both degree codes are matched as whole codes, ignoring case, not as prefixes.
            string codeBscPrefix = $"ITEM_ETC_ARCHEMY_REINFORCE_PROB_UP_B_{degreeSuffix:00}";
            string codeAscPrefix = $"ITEM_ETC_ARCHEMY_REINFORCE_PROB_UP_A_{degreeSuffix:00}";

            // Each tier rescans the whole bag, so a higher grade anywhere beats a lower grade in
            // an earlier slot. Tier 0 is the all-degree code (grade 3), tier 1 the B code (grade
            // 2) and tier 2 the A code (grade 1).
            for (int tier = 0; tier < 3; tier++)
            {
                if (tier == 0 && degreeSuffix > 12) continue; // Ultimate is only for Degree <= 12 equip

                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    // Entries with no items left are skipped, as are items without a definition or
                    // code.
                    if (ch.inventory[i].count <= 0) continue;
                    RensarenGameItemDef d = db.GetItem(ch.inventory[i].itemId);
                    if (d == null || string.IsNullOrEmpty(d.code)) continue;

                    if (tier == 0 && string.Equals(d.code, codeA, StringComparison.OrdinalIgnoreCase))
                    {
                        invIdx = i;
                        powderGrade = 3;
                        lpDef = d;
                        return true;
                    }

                    if (tier == 1 && string.Equals(d.code, codeBscPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        invIdx = i;
                        powderGrade = 2;
                        lpDef = d;
                        return true;
                    }

                    if (tier == 2 && string.Equals(d.code, codeAscPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        invIdx = i;
                        powderGrade = 1;
                        lpDef = d;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first bag entry with a positive count whose item code contains
        /// REINFORCE_RATIO_100, ignoring case, together with its index and definition. Otherwise it
        /// returns false with -1 and null.
        /// </summary>
        public static bool FindRatio100Catalyst(RensarenSavedCharacter ch, out int invIdx, out RensarenGameItemDef catDef)
        {
            invIdx = -1;
            catDef = null;
            if (ch?.inventory == null) return false;

            RensarenWorldDatabase db = RensarenWorldDatabase.Instance;
            for (int i = 0; i < ch.inventory.Count; i++)
            {
                if (ch.inventory[i].count <= 0) continue;
                RensarenGameItemDef d = db.GetItem(ch.inventory[i].itemId);
                if (d == null || string.IsNullOrEmpty(d.code)) continue;

                // This is a substring match, so any code containing the text qualifies, and bag
                // order decides which entry is used.
                if (d.code.IndexOf("REINFORCE_RATIO_100", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    invIdx = i;
                    catDef = d;
                    return true;
                }
            }
            return false;
        }
    }
}

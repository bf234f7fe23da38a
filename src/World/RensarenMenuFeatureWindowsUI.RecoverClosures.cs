/*
 * Holds the captured state and click handlers for the Auto Bot (recover), community, fortress and
 * job-trade windows. Each handler object links upward to a parent scope, usually ending at
 * RecoverRootScope or an owner reference, which gives it the window and the saved character. A
 * typical handler changes a window field or a character setting, calls
 * RensarenSaveProfileStore.Save, and then calls a Refresh method so the rebuilt UI reads the new
 * value. Some handlers skip the save, such as tab, category, quantity, region and tax-rate
 * changes, which only touch window fields.
 */
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace RENSAREN.World
{
public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour{
// State of one Auto Bot (recover) window build that its click handlers share.
private sealed class RecoverRootScope
{
/// <summary>
/// Window whose picker, tab and shop fields the handlers change, and whose RefreshRecover rebuilds
/// the panel.
/// </summary>
internal RensarenMenuFeatureWindowsUI window;
/// <summary>
/// Saved character whose auto settings the handlers write before each profile save.
/// </summary>
internal RensarenSavedCharacter ch;
/// <summary>
/// May be null; handlers that use it check for null first.
/// </summary>
internal RensarenPlayerController pc;
internal RensarenWorldDatabase wdb;
internal RectTransform inner;
internal System.Action toggleBuffOnly;
internal System.Action toggleBasicAttack;
}
private sealed class RecoverScope
{
/// <summary>
/// Shared link that lets several handler objects reach the same root state.
/// </summary>
internal RecoverRootScope root;
}
private sealed partial class WeaponAssignClosure
{
/// <summary>
/// Writes capId to the secondary slot when the picker is for secondary, otherwise to the primary
/// slot. It then sets picker kind 0 to close the picker, saves, shows a toast and rebuilds the
/// panel.
/// </summary>
internal void AssignWeapon()
{
if (picker.isSec)
{
picker.panel.root.ch.autoSecondaryWeaponItemId = capId;
}
else
{
picker.panel.root.ch.autoPrimaryWeaponItemId = capId;
}
picker.panel.root.window._recoverPickerKind = 0;
RensarenSaveProfileStore.Save();
picker.panel.root.window._hud.ShowToast($"Đã gán {(picker.isSec ? "Vũ khí phụ" : "Vũ khí chính")}: {wd.name}!", true);
picker.panel.root.window.RefreshRecover();
}
}
private sealed class ShopJumpClosure
{
internal int jumpShopCat;

internal RecoverScope recover;

/// <summary>
/// Closes any open picker and stores the category to show. It then switches the window to tab index
/// 3, so the refresh opens that tab with the category already selected.
/// </summary>
internal void JumpToShop()
{
recover.root.window._recoverPickerKind = 0;
recover.root.window._recoverShopCat = jumpShopCat;
recover.root.window._recoverTab = 3;
recover.root.window.RefreshRecover();
}
}
private sealed class PotionPickClosure
{
internal int capId;

internal ShopJumpClosure shopJump;

/// <summary>
/// Reads the open picker kind to pick the slot: 3 writes the HP item, 4 MP, 5 vigor, and any other
/// kind writes the pill item. The kind is reset to 0 only after this, because resetting it first
/// would always send the item to the pill slot.
/// </summary>
internal void AssignPotion()
{
if (shopJump.recover.root.window._recoverPickerKind == 3)
{
shopJump.recover.root.ch.autoPotHpItemId = capId;
}
else if (shopJump.recover.root.window._recoverPickerKind == 4)
{
shopJump.recover.root.ch.autoPotMpItemId = capId;
}
else if (shopJump.recover.root.window._recoverPickerKind == 5)
{
shopJump.recover.root.ch.autoPotVigorItemId = capId;
}
else
{
shopJump.recover.root.ch.autoPotPillItemId = capId;
}
shopJump.recover.root.window._recoverPickerKind = 0;
RensarenSaveProfileStore.Save();
shopJump.recover.root.window.RefreshRecover();
}
}
private sealed class LootClosure
{
/// <summary>
/// Current minimum loot degree, read when the panel was built. The buttons step from this value
/// rather than from the live character field.
/// </summary>
internal int minDeg;

internal int maxAutoDeg;

internal int curLootRng;

internal int petBagUsed;

internal RecoverRootScope root;

/// <summary>
/// Lowers the captured degree by one and clamps it to 0..maxAutoDeg. With minDeg 0 the result stays
/// 0, and with minDeg 3 it becomes 2.
/// </summary>
internal void DecreaseMinDegree()
{
root.ch.autoLootMinDegree = Mathf.Clamp(minDeg - 1, 0, maxAutoDeg);
RensarenSaveProfileStore.Save();
root.window.RefreshRecover();
}

internal void IncreaseMinDegree()
{
// Clamped to the same range: with maxAutoDeg 5 and minDeg 5, the value stays 5.
root.ch.autoLootMinDegree = Mathf.Clamp(minDeg + 1, 0, maxAutoDeg);
RensarenSaveProfileStore.Save();
root.window.RefreshRecover();
}

internal void PickupNearestLoot()
{
// The search range is at least 220. A stored range of 150 searches 220, and 300 searches 300. A
// null controller counts as no match.
if (root.pc != null && root.pc.TryPickupNearestMatchingLoot(Mathf.Max(curLootRng, 220)))
{
root.window._hud.ShowToast("Đang chạy tới nhặt vật phẩm hợp lệ gần nhất!", true);
}
else
{
root.window._hud.ShowToast("Không có vật phẩm rơi nào khớp bộ lọc nhặt đồ quanh đây!", true);
}
}

/// <summary>
/// Does nothing when there is no world. Otherwise it moves the pet bag into the player inventory
/// and rebuilds the panel whether or not anything moved.
/// </summary>
internal void MovePetBagToPlayer()
{
if (!(root.window._hud.World == null))
{
int num = root.window._hud.World.MoveAllPetBagToPlayer();
// The "empty" toast shows only when nothing moved and the bag count captured at build time was
// also 0.
if (num <= 0 && petBagUsed == 0)
{
root.window._hud.ShowToast("Túi Thú nhặt đồ hiện đang trống.", true);
}
root.window.RefreshRecover();
}
}
}
private sealed class LootRangeClosure
{
internal int rv;

internal LootClosure loot;

internal void SetLootRange()
{
// Stores the chosen loot range rv as given; no clamping happens here.
loot.root.ch.autoLootRange = rv;
RensarenSaveProfileStore.Save();
loot.root.window.RefreshRecover();
}
}
private sealed class PartyRangeClosure
{
internal int curRadPt;

internal RecoverRootScope root;

/// <summary>
/// Sets the party anchor at the controller's position when a controller exists. It also switches
/// party range on if it was off, so placing an anchor turns the feature on.
/// </summary>
internal void SetPartyAnchor()
{
root.pc?.SetAutoHuntPartyAnchorHere();
if (!root.ch.autoHuntPartyRange)
{
root.ch.autoHuntPartyRange = true;
}
RensarenSaveProfileStore.Save();
// The toast shows the captured radius divided by 10 with integer division: 305 shows 30.
root.window._hud.ShowToast($"Đã đặt tâm phạm vi Party ({curRadPt / 10}m) tại vị trí nhân vật đang đứng!", true);
root.window.RefreshRecover();
}
}
private sealed class LiveNamesClosure
{
internal HashSet<string> liveNames;

internal PartyRangeClosure partyRange;

/// <summary>
/// Returns true for names that are not in the live set, so it can act as a predicate for removing
/// names that are no longer present.
/// </summary>
internal bool IsNotLive(string n)
{
return !liveNames.Contains(n);
}
}
private sealed class BuffNameClosure
{
internal string capName;

internal LiveNamesClosure liveScope;

internal System.Predicate<string> namePredicate;

internal bool MatchesName(string x)
{
return string.Equals(x, capName, System.StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Searches the priority list case-insensitively for capName. The first match is removed; when
/// there is none, capName is appended to the end, so a click toggles membership.
/// </summary>
internal void ToggleBuff()
{
RensarenAudioManager.Instance?.PlayUiClick();
// The predicate is created on the first click and kept in namePredicate, so later clicks reuse it.
int num = liveScope.partyRange.root.ch.autoPartyBuffPriority.FindIndex(namePredicate ?? (namePredicate = new System.Predicate<string>(MatchesNameInList)));
if (num >= 0)
{
liveScope.partyRange.root.ch.autoPartyBuffPriority.RemoveAt(num);
}
else
{
liveScope.partyRange.root.ch.autoPartyBuffPriority.Add(capName);
}
RensarenSaveProfileStore.Save();
liveScope.partyRange.root.window.RefreshRecover();
}

internal bool MatchesNameInList(string x)
{
return string.Equals(x, capName, System.StringComparison.OrdinalIgnoreCase);
}
}
private sealed class BuffPriorityClosure
{
internal int capPri;

internal BuffNameClosure buffName;

/// <summary>
/// Swaps the entry at capPri with the one above it. The guard skips index 0 and any index at or
/// past Count. Example: [A,B,C] with capPri 2 becomes [A,C,B].
/// </summary>
internal void MoveUp()
{
if (!(capPri <= 0) && capPri < buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority.Count)
{
string text = buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority[capPri - 1];
buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority[capPri - 1] = buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority[capPri];
buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority[capPri] = text;
RensarenSaveProfileStore.Save();
buffName.liveScope.partyRange.root.window.RefreshRecover();
}
}

internal void MoveDown()
{
// Swaps with the entry below. The last index is excluded because it has no next entry. Example:
// [A,B,C] with capPri 0 becomes [B,A,C].
if (capPri >= 0 && capPri < buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority.Count - 1)
{
string text = buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority[capPri + 1];
buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority[capPri + 1] = buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority[capPri];
buffName.liveScope.partyRange.root.ch.autoPartyBuffPriority[capPri] = text;
RensarenSaveProfileStore.Save();
buffName.liveScope.partyRange.root.window.RefreshRecover();
}
}
}
private sealed class SkillGroupClosure
{
internal string title;

internal int pickerKind;

internal List<int> slotList;

internal int wpnId;

internal int wpnPickerKind;

internal bool isSupportGroup;

internal RensarenGameItemDef wpnDef;

internal bool wpnOwned;

internal RecoverScope recover;

/// <summary>
/// Null-safe inventory predicate that matches entries whose item id equals this group's weapon id.
/// </summary>
internal bool IsWeaponEntry(RensarenInvItemEntry x)
{
if (x != null)
{
return x.itemId == wpnId;
}
return false;
}

/// <summary>
/// Opens the weapon picker for this group with slot index 0 and the mastery dropdown collapsed,
/// then rebuilds so the picker renders.
/// </summary>
internal void OpenWeaponPicker()
{
RensarenAudioManager.Instance?.PlayUiClick();
recover.root.window._recoverPickerKind = wpnPickerKind;
recover.root.window._recoverPickerSlotIdx = 0;
recover.root.window._recoverPickerDropdownOpen = false;
recover.root.window.RefreshRecover();
}

/// <summary>
/// Support groups clear the secondary weapon and the other groups clear the primary, by writing
/// item id 0.
/// </summary>
internal void ClearWeapon()
{
if (isSupportGroup)
{
recover.root.ch.autoSecondaryWeaponItemId = 0;
}
else
{
recover.root.ch.autoPrimaryWeaponItemId = 0;
}
RensarenSaveProfileStore.Save();
recover.root.window.RefreshRecover();
}

/// <summary>
/// Without a weapon definition this returns a placeholder label for the group type; otherwise it
/// returns the slot label followed by the weapon name.
/// </summary>
internal string GetWeaponTitle()
{
if (wpnDef == null)
{
if (!isSupportGroup)
{
return "Ô Vũ khí chính (Chiến đấu)";
}
return "Ô Vũ khí phụ (Buff / Hỗ trợ)";
}
return (isSupportGroup ? "Vũ khí phụ" : "Vũ khí chính") + ": " + wpnDef.name;
}

internal string GetWeaponTooltip()
{
if (wpnDef == null)
{
if (!isSupportGroup)
{
return "Nhấp để chọn Vũ khí chính — Auto Bot tự động đổi về vũ khí chính khi đánh quái!";
}
return "Nhấp để chọn Vũ khí phụ (ví dụ: Trượng Mục Sư / Đàn Hạc / Khiên Kiếm) — Auto Bot tự động đổi sang vũ khí phụ để Buff rồi đổi lại vũ khí chính!";
}
// Green text when the weapon was found as owned when the panel was built, red otherwise.
string text = (wpnOwned ? "<color=#88ff99>Sẵn sàng tự động đổi vũ khí khi thi triển kỹ năng</color>" : "<color=#ff8878>Không tìm thấy trong hành trang / đang trang bị!</color>");
return text + "\nNhấp trái: Đổi vũ khí • Nhấp phải: Bỏ chọn.";
}
}
private sealed class AutoBuyClosure
{
internal int batchNow;

internal RecoverRootScope root;

/// <summary>
/// Flips the remote auto-buy flag and saves. The toast wording depends on the new state, and when
/// the flag turns on it includes batchNow.
/// </summary>
internal void ToggleAutoBuy()
{
root.ch.autoBuyPotions = !root.ch.autoBuyPotions;
RensarenSaveProfileStore.Save();
root.window._hud.ShowToast(root.ch.autoBuyPotions ? $"Đã bật Tự động mua thuốc từ xa (tự mua x{batchNow} khi còn ≤5 bình)!" : "Đã tắt Tự động mua thuốc từ xa.", true);
root.window.RefreshRecover();
}
}
private sealed class ShopCategoryClosure
{
internal int capCat;

internal AutoBuyClosure autoBuy;

/// <summary>
/// Only changes which shop category is shown; nothing is saved.
/// </summary>
internal void SelectCategory()
{
autoBuy.root.window._recoverShopCat = capCat;
autoBuy.root.window.RefreshRecover();
}
}
private sealed class ShopQtyClosure
{
internal int capQ;

internal AutoBuyClosure autoBuy;

internal void SelectQty()
{
// Only changes the chosen purchase quantity; nothing is saved.
autoBuy.root.window._recoverShopQty = capQ;
autoBuy.root.window.RefreshRecover();
}
}
private sealed class ShopBuyClosure
{
internal int capId;

internal int effQty;

internal AutoBuyClosure autoBuy;

internal void BuyItem()
{
// Buys effQty of item capId through the world. The panel is rebuilt only when a world exists and
// the purchase succeeds, so a failed buy leaves the view as it was.
if (!(autoBuy.root.window._hud.World == null) && autoBuy.root.window._hud.World.BuyRemoteItem(capId, effQty, false))
{
autoBuy.root.window.RefreshRecover();
}
}
}
private sealed class SkillSlotClosure
{
internal int sid;

internal RensarenSkillDef sk;

internal bool onHudBar;

internal int capIdx;

internal SkillGroupClosure group;

/// <summary>
/// Matches quick-slot entries of kind "skill" whose ref id is this slot's skill, and is used to
/// tell whether the skill is also on the HUD bar.
/// </summary>
internal bool IsSkillOnBar(RensarenQuickSlotEntry q)
{
if (q != null && q.kind == "skill")
{
return q.refId == sid;
}
return false;
}

internal string GetSkillTitle()
{
return sk.name;
}

internal string GetSkillTooltip()
{
// The cooldown is shown in seconds with one decimal: 2500 ms shows 2.5s. The green sync line
// appears only when the skill is on the HUD bar.
return $"MP: {sk.mpCost} • Hồi chiêu: {(float)sk.cooldownMs / 1000f:0.0}s{(onHudBar ? "\n<color=#88ff99>Đang đồng bộ với ô thao tác HUD</color>" : "")}\nNhấp trái: Đổi kỹ năng • Nhấp phải: Xóa ô.";
}

internal string GetEmptyTitle()
{
// Shows a 1-based slot number, so index 0 reads as #1.
return $"Ô {group.title} #{capIdx + 1}";
}

/// <summary>
/// Records which picker to open and which slot it fills. SkillPickClosure.AssignSkill later writes
/// into that slot index, so this must run before a pick.
/// </summary>
internal void OpenSkillPicker()
{
RensarenAudioManager.Instance?.PlayUiClick();
group.recover.root.window._recoverPickerKind = group.pickerKind;
group.recover.root.window._recoverPickerSlotIdx = capIdx;
group.recover.root.window._recoverPickerDropdownOpen = false;
group.recover.root.window.RefreshRecover();
}

internal void ClearSlot()
{
// Writing 0 empties the slot at capIdx in this group's list.
group.slotList[capIdx] = 0;
RensarenSaveProfileStore.Save();
group.recover.root.window.RefreshRecover();
}
}
private sealed class HuntRadiusClosure
{
internal int rv;

internal RecoverScope recover;

internal void SetHuntRadius()
{
// Stores the radius rv unclamped. The toast divides by 10 with integer division, so 155 shows 15m.
recover.root.ch.autoHuntRadius = rv;
RensarenSaveProfileStore.Save();
recover.root.window._hud.ShowToast($"Đã đặt phạm vi tự động tìm quái: {rv / 10}m!", true);
recover.root.window.RefreshRecover();
}
}
private sealed class PotionRowClosure
{
internal int pickerKind;

internal RensarenGameItemDef def;

internal int cnt;

internal string title;

/// <summary>
/// Callback that stores the new percent; the step handlers only compute the value.
/// </summary>
internal System.Action<int> onPct;

internal int pctVal;

internal int minP;

internal int maxP;

internal RecoverScope recover;

internal void OpenPotionPicker()
{
RensarenAudioManager.Instance?.PlayUiClick();
recover.root.window._recoverPickerKind = pickerKind;
recover.root.window._recoverPickerSlotIdx = 0;
recover.root.window._recoverPickerDropdownOpen = false;
recover.root.window.RefreshRecover();
}

internal string GetPotionTitle()
{
if (def == null)
{
return title;
}
return $"{def.name} (x{cnt})";
}

internal void DecreasePct()
{
// Steps down by 5 within minP..maxP. With pctVal 12 and minP 10 the result is 10. Nothing happens
// when no callback is set.
onPct?.Invoke(Mathf.Clamp(pctVal - 5, minP, maxP));
}

internal void IncreasePct()
{
// Steps up by 5: with pctVal 88 and maxP 90 the result is 90, not 93.
onPct?.Invoke(Mathf.Clamp(pctVal + 5, minP, maxP));
}
}
private sealed class PickerTargetClosure
{
/// <summary>
/// Slot list of the skill group whose picker is open; AssignSkill writes into it.
/// </summary>
internal List<int> targetSlots;

internal RecoverScope recover;
}
private sealed class SkillPickClosure
{
internal int capId;

internal RensarenSkillDef sk;

internal PickerTargetClosure target;

internal bool IsSkillOnBar(RensarenQuickSlotEntry q)
{
if (q != null && q.kind == "skill")
{
return q.refId == capId;
}
return false;
}

internal bool IsSkillMastery(RensarenMasteryDef m)
{
// Matches the mastery that this candidate skill belongs to.
return m.id == sk.masteryId;
}

internal void AssignSkill()
{
// The index comes from the window's picker slot, which OpenSkillPicker set. The picker is then
// closed, along with the dropdown, before saving and rebuilding.
target.targetSlots[target.recover.root.window._recoverPickerSlotIdx] = capId;
target.recover.root.window._recoverPickerKind = 0;
target.recover.root.window._recoverPickerDropdownOpen = false;
RensarenSaveProfileStore.Save();
target.recover.root.window.RefreshRecover();
}
}
private sealed class MasteryTabClosure
{
internal int capMastId;

internal RecoverRootScope root;

/// <summary>
/// Switches the picker to the chosen mastery and collapses the dropdown.
/// </summary>
internal void SelectMastery()
{
RensarenAudioManager.Instance?.PlayUiClick();
root.window._recoverPickerMasteryId = capMastId;
root.window._recoverPickerDropdownOpen = false;
root.window.RefreshRecover();
}
}
private sealed class CommunityClosure
{
internal RensarenMenuFeatureWindowsUI owner;

internal RensarenSavedCharacter ch;

/// <summary>
/// The three tab handlers set community tab 0, 1 or 2 and rebuild the window; nothing is saved.
/// </summary>
internal void ShowFriendsTab()
{
owner._commuTab = 0;
owner.RefreshCommunity();
}

internal void ShowBlockedTab()
{
owner._commuTab = 1;
owner.RefreshCommunity();
}

internal void ShowOtherTab()
{
owner._commuTab = 2;
owner.RefreshCommunity();
}

internal void AddName()
{
// Trims the input. Null or blank text, including whitespace only, shows a prompt and stops.
string text = owner._commuNameInput.text?.Trim();
if (string.IsNullOrEmpty(text))
{
owner._hud.ShowToast("Hãy nhập tên nhân vật!", true);
return;
}
// Tab 0 adds to friends and any other tab adds to the blocked list. A name already in the list is
// not added again, but the save and toast still happen.
List<string> list = ((owner._commuTab != 0) ? ch.blockedPlayers : ch.friends);
if (!list.Contains(text))
{
list.Add(text);
}
RensarenSaveProfileStore.Save();
owner._hud.ShowToast((owner._commuTab == 0) ? ("Đã thêm [" + text + "] vào Bạn bè!") : ("Đã chặn [" + text + "]."), true);
owner.RefreshCommunity();
}

internal void OpenMailbox()
{
owner.SetOpen("mailbox", true);
}

internal void ShowGreeting()
{
owner._hud.ShowToast("Chúc bạn phiêu lưu vui vẻ!", true);
}

internal void OpenCollection()
{
owner.SetOpen("collection", true);
}
}
private sealed class FriendRemoveClosure
{
internal string fn;

internal CommunityClosure community;

internal void RemoveFriend()
{
// Removes the first exact match of fn from the friends list and then saves.
community.ch.friends.Remove(fn);
RensarenSaveProfileStore.Save();
community.owner._hud.ShowToast("Đã xóa [" + fn + "] khỏi Bạn bè.", true);
community.owner.RefreshCommunity();
}
}
private sealed class UnblockClosure
{
internal string bn;

internal CommunityClosure community;

internal void Unblock()
{
// Removes the first exact match of bn from the blocked list and then saves.
community.ch.blockedPlayers.Remove(bn);
RensarenSaveProfileStore.Save();
community.owner._hud.ShowToast("Đã bỏ chặn [" + bn + "].", true);
community.owner.RefreshCommunity();
}
}
private sealed class FortressClosure
{
internal RensarenMenuFeatureWindowsUI owner;

internal RensarenSavedCharacter ch;

internal RectTransform panel;
internal Sprite tileE;

internal void ShowFirstTab()
{
owner._fortTab = 0;
owner.RefreshFortress();
}

internal void ShowSecondTab()
{
owner._fortTab = 1;
owner.RefreshFortress();
}

internal void ShowThirdTab()
{
owner._fortTab = 2;
owner.RefreshFortress();
}

/// <summary>
/// Builds a 22-unit-high column header at x, 4 units below the top of the table box. When the
/// header bar sprite is null, a dark fill is used instead. Raycasts are turned off so the header
/// does not catch clicks meant for the rows.
/// </summary>
internal void MakeTableHeader(string n, float x, float w, string lbl, ref FortTableHeaderScope a)
{
RectTransform hdr = owner._hud.MakeBox(a.tableBox, n, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -4f), new Vector2(w, 22f), Color.white, 1f, false);
Image component = hdr.GetComponent<Image>();
component.sprite = a.hdrBarSp;
if (a.hdrBarSp == null)
{
component.color = new Color(0.14f, 0.14f, 0.16f, 0.96f);
}
component.raycastTarget = false;
Text obj = owner._hud.MakeText(hdr, "T", Vector2.zero, new Vector2(w, 22f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.72f, 1f), true);
obj.fontStyle = FontStyle.Bold;
obj.text = lbl;
}

/// <summary>
/// Draws a label at y and a value box 18 units lower. For y = 40 the label sits at -40 and the box
/// at -58. The box background is tiled only when tileE is set.
/// </summary>
internal void MakeInfoRow(string n, float y, string label, string val)
{
owner._hud.MakeText(panel, n + "_L", new Vector2(24f, 0f - y), new Vector2(360f, 16f), 10, TextAnchor.MiddleLeft, new Color(0.86f, 0.86f, 0.8f, 1f), true).text = label;
RectTransform valueBox = owner._hud.MakeBox(panel, n + "_B", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(24f, 0f - (y + 18f)), new Vector2(376f, 24f), new Color(0.04f, 0.044f, 0.055f, 0.96f), 1f, false);
if (tileE != null)
{
Image boxImage = valueBox.GetComponent<Image>();
boxImage.sprite = tileE;
boxImage.type = Image.Type.Tiled;
}
RensarenMenuFeatureWindowsUI.AddInnerFrame(valueBox, "interface/ifcommon/com_blacksquare_");
owner._hud.MakeText(valueBox, "V", new Vector2(10f, -3f), new Vector2(356f, 18f), 10, TextAnchor.MiddleLeft, Color.white, true).text = val;
}

/// <summary>
/// Same layout as MakeTableHeader, but placed in the guild box and without bold text.
/// </summary>
internal void MakeGroupHeader(string n, float x, float w, string lbl, ref FortGuildHeaderScope a)
{
RectTransform hdr = owner._hud.MakeBox(a.gBox, n, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -4f), new Vector2(w, 22f), Color.white, 1f, false);
Image component = hdr.GetComponent<Image>();
component.sprite = a.hdrBarSp;
if (a.hdrBarSp == null)
{
component.color = new Color(0.14f, 0.14f, 0.16f, 0.96f);
}
component.raycastTarget = false;
owner._hud.MakeText(hdr, "T", Vector2.zero, new Vector2(w, 22f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.72f, 1f), true).text = lbl;
}
}
private sealed class FortressRowClosure
{
internal bool isReg;

internal RensarenFortressDef fort;

internal int fi;

internal FortressClosure fortress;

/// <summary>
/// A registered fortress is unregistered without a refund or a save. Otherwise the fee for index fi
/// is checked against gold; too little gold stops here and leaves the selection unchanged. With no
/// character, registration goes ahead without charging a fee.
/// </summary>
internal void ToggleRegistration()
{
if (isReg)
{
fortress.owner._fortRegisteredIds.Remove(fort.id);
fortress.owner._hud.ShowToast("Đã hủy đăng ký Công Thành Chiến [" + fort.name + "].", true);
}
else
{
long fortressRegFee = RensarenMenuFeatureWindowsUI.GetFortressRegFee(fi);
if (fortress.ch != null && fortress.ch.gold < fortressRegFee)
{
fortress.owner._hud.ShowToast($"Không đủ {fortressRegFee:N0} Vàng phí đăng ký [{fort.name}]!", true);
return;
}
if (fortress.ch != null)
{
fortress.ch.gold -= fortressRegFee;
}
fortress.owner._fortRegisteredIds.Add(fort.id);
RensarenSaveProfileStore.Save();
fortress.owner._hud.ShowToast($"Đã đăng ký Công Thành Chiến [{fort.name}] (-{fortressRegFee:N0} Vàng)!", true);
}
// Both paths select the toggled fortress so the rebuilt view shows it.
fortress.owner._fortSelectedIdx = fi;
fortress.owner.RefreshFortress();
}

internal void SelectFortress()
{
RensarenAudioManager.Instance?.PlayUiClick();
fortress.owner._fortSelectedIdx = fi;
fortress.owner.RefreshFortress();
}
}
private sealed class FortressTeleportClosure
{
internal RensarenFortressDef selFort;

internal FortressClosure fortress;

internal void TeleportToFortress()
{
// Teleports to the fortress city using default values for the other arguments.
fortress.owner._hud.World.TeleportToCity(selFort.cityId, 0, 0, default(Vector3?), null, 0);
fortress.owner._hud.ShowToast("Đã dịch chuyển về cổng thành " + selFort.name + "!", true);
}
}
private sealed class FortressTaxClosure
{
internal int fi;

internal string regionName;

internal FortressClosure fortress;

internal void DecreaseTax()
{
// Steps the region rate by 5 within 0..20: 20 + 5 stays 20, and 5 - 5 gives 0. Nothing is saved
// here.
fortress.owner._fortCustomTaxRate[fi] = Mathf.Clamp(fortress.owner._fortCustomTaxRate[fi] - 5, 0, 20);
fortress.owner.RefreshFortress();
}

internal void IncreaseTax()
{
fortress.owner._fortCustomTaxRate[fi] = Mathf.Clamp(fortress.owner._fortCustomTaxRate[fi] + 5, 0, 20);
fortress.owner.RefreshFortress();
}

/// <summary>
/// Only shows the rate already stored by the step buttons.
/// </summary>
internal void ShowTaxRate()
{
fortress.owner._hud.ShowToast($"Đã cập nhật Thuế suất khu vực {regionName}: {fortress.owner._fortCustomTaxRate[fi]}%!", true);
}

internal void CollectTax()
{
// An empty or negative vault shows a toast and stops, so no gold changes.
if (fortress.owner._fortTaxVault[fi] <= 0)
{
fortress.owner._hud.ShowToast("Ngân khố thuế hiện đang trống.", true);
return;
}
long num = fortress.owner._fortTaxVault[fi];
// The vault is zeroed before the gold is added, so the whole balance moves exactly once. With no
// character the amount is cleared without being paid out.
fortress.owner._fortTaxVault[fi] = 0L;
if (fortress.ch != null)
{
fortress.ch.gold += num;
}
RensarenSaveProfileStore.Save();
RensarenAudioManager.Instance?.PlayUiOpen();
fortress.owner._hud.ShowToast($"Đã thu ngân sách thuế {regionName}: +{num:N0} Vàng!", true);
// Open windows are rebuilt before the fortress view, so other windows also show the new gold.
fortress.owner._owner.RefreshOpenWindows();
fortress.owner.RefreshFortress();
}
}
private sealed class RegionSelectClosure
{
internal int capR;

internal FortressTaxClosure tax;

internal void SelectRegion()
{
tax.fortress.owner._fortSelectedIdx = capR;
tax.fortress.owner.RefreshFortress();
}
}
private sealed class TaxTargetClosure
{
internal int capT;

internal FortressTaxClosure tax;

internal void ToggleTarget()
{
// Flips the on/off state of tax target capT.
tax.fortress.owner._fortTaxTargets[capT] = !tax.fortress.owner._fortTaxTargets[capT];
tax.fortress.owner.RefreshFortress();
}
}
private sealed partial class JobTradeScope
{
internal RensarenMenuFeatureWindowsUI owner;

internal RensarenSavedCharacter ch;

internal RensarenJobTradeSystem jt;

internal Sprite bar02Mid;

internal UnityAction cachedAction;

internal void OpenJobRanking()
{
// Maps job type 3 to ranking index 1, type 2 to index 2, and anything else to 0, then opens
// ranking tab 1 at that index.
int rkIdx = ((ch.jobType == 3) ? 1 : ((ch.jobType == 2) ? 2 : 0));
owner.OpenRankingTab(1, rkIdx);
}

internal void ToggleJobSuit()
{
string msg;
// Success shows the returned message in green. Failure shows a red fixed message, or an empty red
// string when there is no job system.
if (jt != null && jt.TryToggleJobSuitEquip(out msg))
{
owner._jobLastMsg = "<color=#7cff98>" + msg + "</color>";
}
else
{
owner._jobLastMsg = "<color=#ff9880>" + (jt != null ? "Không thể đổi trạng thái Áo Nghề." : "") + "</color>";
}
owner.RefreshJobTrade();
owner._owner.RefreshOpenWindows();
}

internal void ApplyAlias()
{
// Runs only when both the alias input and the job system exist. The outcome message is coloured
// green or red, and only the job-trade view is rebuilt.
if (!(owner._jobAliasInput == null) && !(jt == null))
{
string msg;
if (jt.TryCreateOrModifyAlias(owner._jobAliasInput.text, out msg))
{
owner._jobLastMsg = "<color=#7cff98>" + msg + "</color>";
}
else
{
owner._jobLastMsg = "<color=#ff8278>" + msg + "</color>";
}
owner.RefreshJobTrade();
}
}

internal void LeaveJob()
{
string msg;
// The result message is coloured yellow on success and red on failure. Both the job view and the
// other open windows are then rebuilt.
if (jt.TryLeaveJob(out msg))
{
owner._jobLastMsg = "<color=#ffd870>" + msg + "</color>";
}
else
{
owner._jobLastMsg = "<color=#ff8278>" + msg + "</color>";
}
owner.RefreshJobTrade();
owner._owner.RefreshOpenWindows();
}
}
}
}

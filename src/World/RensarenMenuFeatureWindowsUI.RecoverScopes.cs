/*
 * Builds the recover settings panel out of UI boxes, and lets the player change the settings
 * through handlers that write to root.ch. DrawSkillGroup lays out a ten-slot skill grid backed by
 * a caller-owned List<int>, followed by one weapon slot. DrawPotionRow lays out one potion row,
 * with either a checkbox or a plain label and either a threshold bar or a fixed note. Left clicks
 * on slots change no data: they store a picker kind and a slot index on root.window and call
 * RefreshRecover. Most other handlers change a field on root.ch, call
 * RensarenSaveProfileStore.Save and then call RefreshRecover. WeaponPickerScope adds weapon rows
 * that are deduplicated by item id, and gives each row its own WeaponRowScope so that the row's
 * callback is bound to one weapon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        private sealed partial class RecoverPanelScope
        {
            /// <summary>
            /// Draws a 283x152 box at horizontal offset gx. slotList must hold at least ten
            /// entries, because indexes 0 to 9 are read, and a value of zero or less means an empty
            /// slot. The right-click handler writes into this same list, so the caller's list
            /// changes in place. isSupportGroup selects the weapon field, the weapon picker kind (8
            /// or 7), the weapon label and which extra checkbox is drawn.
            /// </summary>
            internal void DrawSkillGroup(string gName, float gx, string title, bool enabled, Action onToggleEnable, List<int> slotList, int pickerKind, bool isSupportGroup)
            {
                RectTransform box = root.window._hud.MakeBox(root.inner, gName, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(gx, -29f), new Vector2(283f, 152f), new Color(0.05f, 0.055f, 0.068f, 0.94f), 1f, false);
                AddInnerFrame(box, "interface/option/opt_inner_box_");
                root.window.DrawPk2Check(box, gName + "_Chk", new Vector2(10f, -5f), 262f, title, enabled, onToggleEnable, 11);
                // Only the non-support group is greyed out when autoHuntBuffOnly is set, and the
                // support group is never dimmed.
                bool buffOnlyDim = !isSupportGroup && root.ch.autoHuntBuffOnly;
                for (int s = 0; s < 10; s++)
                {
                    // A C# for-loop variable is shared across iterations, so the closures below
                    // capture this copy; capturing s directly would make every handler see 10.
                    int capIdx = s;
                    // Slot s goes to column s % 5 and row s / 5. For example, s = 7 gives column 2
                    // and row 1, which places the slot at (18 + 2*51, -27 - 43) = (120, -70).
                    int col = s % 5;
                    int rowIdx = s / 5;
                    int sid = slotList[s];
                    RensarenSkillDef sk = sid > 0 ? root.wdb.GetSkill(sid) : null;
                    // True when a non-null quick slot of kind "skill" refers to this id. The flag
                    // drives the green border, the HUD tag and the extra tooltip line.
                    bool onHudBar = sid > 0 && root.ch.quickSlots.Exists(q => q != null && q.kind == "skill" && q.refId == sid);
                    float slotX = 18f + col * 51f;
                    float slotY = -27f - rowIdx * 43f;
                    RectTransform slot = root.window._hud.MakeBox(box, $"{gName}_S{s}", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(slotX, slotY), new Vector2(40f, 40f), Color.white, 1f, false);
                    Image slotImg = slot.GetComponent<Image>();
                    // If latLU is null, the slot falls back to a flat dark tint instead of a
                    // sprite.
                    slotImg.sprite = latLU;
                    if (slotImg.sprite == null)
                    {
                        slotImg.color = new Color(0.04f, 0.045f, 0.055f, 0.96f);
                    }
                    // Border colour priority: the grey dimmed colour wins over the green HUD
                    // colour, which wins over the default gold.
                    root.window._hud.AddGoldBorder(slot, buffOnlyDim ? new Color(0.32f, 0.32f, 0.36f, 0.65f) : onHudBar ? new Color(0.5f, 0.9f, 0.56f, 0.85f) : new Color(0.48f, 0.42f, 0.25f, 0.72f));
                    if (sk != null)
                    {
                        RectTransform icon = root.window._hud.MakeBox(slot, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, buffOnlyDim ? new Color(0.55f, 0.55f, 0.58f, 0.72f) : Color.white, 1f, false);
                        icon.offsetMin = new Vector2(3f, 3f);
                        icon.offsetMax = new Vector2(-3f, -3f);
                        Image iconImg = icon.GetComponent<Image>();
                        iconImg.sprite = UiSp(sk.icon + ".ddj");
                        iconImg.preserveAspect = true;
                        iconImg.raycastTarget = false;
                        if (onHudBar)
                        {
                            root.window._hud.MakeText(slot, "HudTag", new Vector2(1f, -25f), new Vector2(38f, 13f), 8, TextAnchor.LowerRight, new Color(0.62f, 1f, 0.7f, 1f), true).text = "HUD";
                        }
                        // The tooltip text is built by lambdas over the sk and onHudBar values of
                        // this iteration. The cooldown is shown in seconds with one decimal, so
                        // 2500 ms becomes 2.5.
                        slot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(root.window._hud, () => sk.name,
                            () => string.Format("MP: {0} • Hồi chiêu: {1:0.0}s{2}\nNhấp trái: Đổi kỹ năng • Nhấp phải: Xóa ô.", sk.mpCost, sk.cooldownMs / 1000f, onHudBar ? "\n<color=#88ff99>Đang đồng bộ với ô thao tác HUD</color>" : ""),
                            null);
                    }
                    else
                    {
                        root.window._hud.MakeText(slot, "Plus", Vector2.zero, new Vector2(40f, 40f), 16, TextAnchor.MiddleCenter, new Color(0.55f, 0.56f, 0.6f, 0.78f), false).text = "+";
                        slot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(root.window._hud,
                            () => string.Format("Ô {0} #{1}", title, capIdx + 1),
                            () => "Nhấp để chọn kỹ năng đưa vào danh sách Auto.",
                            null);
                    }
                    // A left click does not touch slotList. It records which picker kind and which
                    // slot index the picker should target, clears the dropdown flag and calls
                    // RefreshRecover.
                    slot.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                    {
                        RensarenAudioManager.Instance?.PlayUiClick();
                        root.window._recoverPickerKind = pickerKind;
                        root.window._recoverPickerSlotIdx = capIdx;
                        root.window._recoverPickerDropdownOpen = false;
                        root.window.RefreshRecover();
                    });
                    slot.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () =>
                    {
                        // A right click zeroes the captured entry of the caller's list, marking
                        // the slot empty, and then saves the profile and calls RefreshRecover.
                        slotList[capIdx] = 0;
                        RensarenSaveProfileStore.Save();
                        root.window.RefreshRecover();
                    };
                }

                // An id of zero or less means no weapon is assigned, and in that case wdb is not
                // queried.
                int wpnId = isSupportGroup ? root.ch.autoSecondaryWeaponItemId : root.ch.autoPrimaryWeaponItemId;
                RensarenGameItemDef wpnDef = wpnId > 0 ? root.wdb.GetItem(wpnId) : null;
                int wpnPickerKind = isSupportGroup ? 8 : 7;
                string wpnLabel = isSupportGroup ? "Vũ khí phụ:" : "Vũ khí chính:";
                // Owned means either the equipped weaponId matches or an inventory entry has this
                // itemId. A null inventory counts as not owned, and the check is skipped entirely
                // when wpnDef is null.
                bool wpnOwned = wpnDef != null && (root.ch.weaponId == wpnId || root.ch.inventory != null && root.ch.inventory.Exists(it => it != null && it.itemId == wpnId));
                if (isSupportGroup)
                {
                    // Both groups place their checkbox at (10, -121), which works because each
                    // group draws only one of the two.
                    root.window.DrawPk2Check(box, "ChkBuffOnly", new Vector2(10f, -121f), 130f, "Chỉ Buff", root.ch.autoHuntBuffOnly, root.toggleBuffOnly, 10);
                }
                else
                {
                    root.window.DrawPk2Check(box, "ChkBasicAtk", new Vector2(10f, -121f), 116f, "Đánh thường", root.ch.autoHuntBasicAttack, root.toggleBasicAttack, 10);
                }
                root.window._hud.MakeSharpText(box, gName + "_WpnLbl", new Vector2(138f, -121f), new Vector2(96f, 22f), 10, TextAnchor.MiddleRight, new Color(1f, 0.92f, 0.6f, 1f), true).text = wpnLabel;
                RectTransform wpnSlot = root.window._hud.MakeBox(box, gName + "_WpnSlot", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(239f, -115f), new Vector2(32f, 32f), Color.white, 1f, false);
                Image wpnImg = wpnSlot.GetComponent<Image>();
                wpnImg.sprite = latLU;
                if (wpnImg.sprite == null)
                {
                    wpnImg.color = new Color(0.04f, 0.045f, 0.055f, 0.96f);
                }
                // Border colour: bright gold when a weapon is assigned and owned, red when it is
                // assigned but not owned, and muted gold when no weapon is assigned.
                root.window._hud.AddGoldBorder(wpnSlot, wpnDef != null ? wpnOwned ? new Color(0.95f, 0.8f, 0.32f, 0.95f) : new Color(0.92f, 0.36f, 0.32f, 0.9f) : new Color(0.54f, 0.48f, 0.28f, 0.8f));
                if (wpnDef != null)
                {
                    RectTransform wpnIcon = root.window._hud.MakeBox(wpnSlot, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, wpnOwned ? Color.white : new Color(0.55f, 0.45f, 0.45f, 0.72f), 1f, false);
                    wpnIcon.offsetMin = new Vector2(2f, 2f);
                    wpnIcon.offsetMax = new Vector2(-2f, -2f);
                    Image wpnIconImg = wpnIcon.GetComponent<Image>();
                    wpnIconImg.sprite = UiSp(wpnDef.icon + ".ddj");
                    wpnIconImg.preserveAspect = true;
                    wpnIconImg.raycastTarget = false;
                }
                else
                {
                    root.window._hud.MakeText(wpnSlot, "Plus", Vector2.zero, new Vector2(32f, 32f), 14, TextAnchor.MiddleCenter, new Color(0.84f, 0.76f, 0.48f, 0.82f), false).text = "+";
                }
                wpnSlot.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    root.window._recoverPickerKind = wpnPickerKind;
                    // The slot index is 0 because each group has a single weapon slot.
                    root.window._recoverPickerSlotIdx = 0;
                    root.window._recoverPickerDropdownOpen = false;
                    root.window.RefreshRecover();
                });
                // A right click clears only this group's weapon field, either secondary or
                // primary.
                wpnSlot.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () =>
                {
                    if (isSupportGroup)
                    {
                        root.ch.autoSecondaryWeaponItemId = 0;
                    }
                    else
                    {
                        root.ch.autoPrimaryWeaponItemId = 0;
                    }
                    RensarenSaveProfileStore.Save();
                    root.window.RefreshRecover();
                };
                // Both tooltip texts depend on wpnDef and wpnOwned as they were when the slot was
                // drawn.
                wpnSlot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(root.window._hud, () =>
                {
                    if (wpnDef == null)
                    {
                        return isSupportGroup ? "Ô Vũ khí phụ (Buff / Hỗ trợ)" : "Ô Vũ khí chính (Chiến đấu)";
                    }
                    return (isSupportGroup ? "Vũ khí phụ" : "Vũ khí chính") + ": " + wpnDef.name;
                }, () =>
                {
                    if (wpnDef == null)
                    {
                        return isSupportGroup
                            ? "Nhấp để chọn Vũ khí phụ (ví dụ: Trượng Mục Sư / Đàn Hạc / Khiên Kiếm) — Auto Bot tự động đổi sang vũ khí phụ để Buff rồi đổi lại vũ khí chính!"
                            : "Nhấp để chọn Vũ khí chính — Auto Bot tự động đổi về vũ khí chính khi đánh quái!";
                    }
                    return (wpnOwned ? "<color=#88ff99>Sẵn sàng tự động đổi vũ khí khi thi triển kỹ năng</color>" : "<color=#ff8878>Không tìm thấy trong hành trang / đang trang bị!</color>") + "\nNhấp trái: Đổi vũ khí • Nhấp phải: Bỏ chọn.";
                }, null);
            }

            /// <summary>
            /// Flips autoHuntPartyRange and sets the anchor only when the flag turns on. If pc is
            /// null, the flag still flips but no anchor is set. The toast shows curRad divided by
            /// 10 as its radius figure.
            /// </summary>
            internal void TogglePartyRange()
            {
                root.ch.autoHuntPartyRange = !root.ch.autoHuntPartyRange;
                if (root.ch.autoHuntPartyRange)
                {
                    root.pc?.SetAutoHuntPartyAnchorHere();
                }
                RensarenSaveProfileStore.Save();
                root.window._hud.ShowToast(root.ch.autoHuntPartyRange ? string.Format("Đã bật Đánh quái trong phạm vi Party ({0}m quanh vị trí hiện tại)!", curRad / 10) : "Đã tắt giới hạn phạm vi Party.", true);
                root.window.RefreshRecover();
            }

            /// <summary>
            /// Always re-anchors at the character's position and forces the range flag on; it never
            /// turns the flag off.
            /// </summary>
            internal void SetPartyRangeAnchor()
            {
                root.pc?.SetAutoHuntPartyAnchorHere();
                if (!root.ch.autoHuntPartyRange)
                {
                    root.ch.autoHuntPartyRange = true;
                }
                RensarenSaveProfileStore.Save();
                root.window._hud.ShowToast(string.Format("Đã đặt tâm phạm vi Party ({0}m) tại vị trí nhân vật đang đứng!", curRad / 10), true);
                root.window.RefreshRecover();
            }

            /// <summary>
            /// The direction of the toggle comes from berserkAutoEffective, not from
            /// autoHuntAutoBerserk. Turning the setting off writes mode 4, and turning it on
            /// replaces mode 4 with 0 but leaves any other mode as it is. A cycle of off then on
            /// therefore ends at mode 0.
            /// </summary>
            internal void ToggleAutoBerserk()
            {
                if (berserkAutoEffective)
                {
                    root.ch.autoHuntAutoBerserk = false;
                    root.ch.autoHuntBerserkMode = 4;
                }
                else
                {
                    root.ch.autoHuntAutoBerserk = true;
                    if (root.ch.autoHuntBerserkMode == 4)
                    {
                        root.ch.autoHuntBerserkMode = 0;
                    }
                }
                RensarenSaveProfileStore.Save();
                root.window.RefreshRecover();
            }

            /// <summary>
            /// Adds one 40-high row to potBox at vertical offset ry, spanning the full width minus
            /// 20. def is null when no item is shown. cnt is the count displayed, and a value of 0
            /// or less greys the icon and turns the count red. hasToggle chooses between a checkbox
            /// and a bold label, and hasPct chooses between a threshold bar with buttons and a
            /// fixed note.
            /// </summary>
            internal void DrawPotionRow(string rName, float ry, string title, Color accent, string gaugeSpriteKey, RensarenGameItemDef def, int cnt, bool isAssignedExact, int pickerKind, bool hasToggle, bool toggleVal, Action onToggle, bool hasPct, int pctVal, int minP, int maxP, Action<int> onPct)
            {
                RectTransform row = root.window._hud.MakeBox(potBox, rName, new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, ry), new Vector2(-20f, 40f), new Color(0.078f, 0.072f, 0.062f, 0.96f), 1f, true);
                root.window._hud.AddGoldBorder(row, new Color(0.46f, 0.39f, 0.22f, 0.82f));
                // The stripe uses vertical stretch anchors with a -4 height inset, so it is 3 wide
                // and 4 shorter than the row. Its colour keeps the accent's RGB but forces alpha
                // to 0.88.
                RectTransform stripe = root.window._hud.MakeBox(row, "Stripe", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 0f), new Vector2(3f, -4f), new Color(accent.r, accent.g, accent.b, 0.88f), 0.5f, false);
                stripe.anchoredPosition = new Vector2(1f, 0f);
                stripe.GetComponent<Image>().raycastTarget = false;
                RectTransform slot = root.window._hud.MakeBox(row, "Slot", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(32f, 32f), Color.white, 0.5f, false);
                Image slotImg = slot.GetComponent<Image>();
                slotImg.sprite = latLU;
                if (slotImg.sprite == null)
                {
                    slotImg.color = new Color(0.04f, 0.042f, 0.05f, 1f);
                }
                // isAssignedExact only brightens the slot border; it changes nothing else in the
                // row.
                root.window._hud.AddGoldBorder(slot, isAssignedExact ? new Color(0.86f, 0.72f, 0.32f, 0.95f) : new Color(0.58f, 0.5f, 0.28f, 0.85f));
                if (def != null)
                {
                    RectTransform icon = root.window._hud.MakeBox(slot, "Ic", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, cnt > 0 ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.7f), 1f, false);
                    icon.offsetMin = new Vector2(2f, 2f);
                    icon.offsetMax = new Vector2(-2f, -2f);
                    Image iconImg = icon.GetComponent<Image>();
                    iconImg.sprite = UiSp(def.icon + ".ddj");
                    iconImg.preserveAspect = true;
                    iconImg.raycastTarget = false;
                    // The quantity label is built at 64x24 with font size 18 and then scaled by
                    // half. It therefore appears about 32x12, anchored at the bottom-right corner
                    // of the 32x32 slot.
                    GameObject qtyGo = new GameObject("Q");
                    qtyGo.transform.SetParent(slot, false);
                    RectTransform qtyRt = qtyGo.AddComponent<RectTransform>();
                    qtyRt.anchorMin = new Vector2(1f, 0f);
                    qtyRt.anchorMax = new Vector2(1f, 0f);
                    qtyRt.pivot = new Vector2(1f, 0f);
                    qtyRt.anchoredPosition = new Vector2(-2f, 1f);
                    qtyRt.sizeDelta = new Vector2(64f, 24f);
                    qtyRt.localScale = new Vector3(0.5f, 0.5f, 1f);
                    Text qtyText = qtyGo.AddComponent<Text>();
                    RensarenUiFactory.ApplyAuthenticOverheadTextStyle(qtyText, 18, cnt > 0 ? RensarenUiFactory.RensarenPlayerNameColor : (Color)new Color32(255, 114, 107, 255));
                    qtyText.alignment = TextAnchor.LowerRight;
                    qtyText.text = cnt.ToString();
                }
                // Same picker pattern as the skill slots, with slot index 0 because each row has a
                // single slot.
                slot.gameObject.AddComponent<Button>().onClick.AddListener(() =>
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    root.window._recoverPickerKind = pickerKind;
                    root.window._recoverPickerSlotIdx = 0;
                    root.window._recoverPickerDropdownOpen = false;
                    root.window.RefreshRecover();
                });
                slot.gameObject.AddComponent<RensarenHudSimpleTooltip>().Configure(root.window._hud,
                    () => def != null ? string.Format("{0} (x{1})", def.name, cnt) : title,
                    () => "Nhấp để chọn loại thuốc cụ thể từ Hành trang (chỉ tính riêng loại thuốc đã chọn).",
                    null);
                if (hasToggle)
                {
                    root.window.DrawPk2Check(row, rName + "_Tog", new Vector2(50f, -2f), 258f, title, toggleVal, onToggle, 11);
                }
                else
                {
                    root.window._hud.MakeText(row, "T", new Vector2(50f, -2f), new Vector2(258f, 18f), 11, TextAnchor.MiddleLeft, accent, true).text = "<b>" + title + "</b>";
                }
                // The subtitle shows the item name with the remaining count, or a red out-of-stock
                // note when cnt is 0 or less. When def is null, it shows a not-in-inventory
                // message instead.
                string sub = def != null
                    ? def.name + "  •  " + (cnt > 0 ? string.Format("Còn <color=#a5e0ce><b>x{0}</b></color>", cnt) : "<color=#ff8787><b>Hết (x0)</b></color>")
                    : "<color=#ff9888>Chưa có trong Hành trang</color>";
                root.window._hud.MakeText(row, "Sub", new Vector2(50f, -21f), new Vector2(258f, 17f), 10, TextAnchor.MiddleLeft, new Color(0.86f, 0.88f, 0.92f, 1f), true).text = sub;
                if (hasPct)
                {
                    RectTransform bar = root.window._hud.MakeBox(row, "Bar", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(312f, 0f), new Vector2(134f, 16f), new Color(0.035f, 0.032f, 0.04f, 0.98f), 0.5f, false);
                    root.window._hud.AddGoldBorder(bar, new Color(0.56f, 0.47f, 0.26f, 0.92f));
                    RectTransform groove = root.window._hud.MakeBox(bar, "Groove", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0.015f, 0.014f, 0.018f, 0.92f), 1f, false);
                    groove.offsetMin = new Vector2(1.5f, 1.5f);
                    groove.offsetMax = new Vector2(-1.5f, -1.5f);
                    groove.GetComponent<Image>().raycastTarget = false;
                    // pctVal is read as a percentage and clamped to 0..1. For example, 40 gives
                    // 0.4 and 130 gives 1.
                    float fillPct = Mathf.Clamp01(pctVal / 100f);
                    Image fill = root.window._hud.MakeBox(groove, "Fl", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, Color.white, 1f, false).GetComponent<Image>();
                    fill.sprite = RensarenUiFactory.GetTargetWindowSprite(gaugeSpriteKey);
                    fill.type = Image.Type.Filled;
                    fill.fillMethod = Image.FillMethod.Horizontal;
                    fill.fillOrigin = (int)Image.OriginHorizontal.Left;
                    fill.fillAmount = fillPct;
                    fill.color = fill.sprite != null ? Color.white : accent;
                    fill.raycastTarget = false;
                    // The groove is 134 minus 1.5 inset on each side, which is 131 wide. The ticks
                    // fall at 25, 50 and 75 percent of that width: x = 32.75, 65.5 and 98.25.
                    for (int t = 1; t <= 3; t++)
                    {
                        float tickX = 131f * (t * 0.25f);
                        RectTransform tick = root.window._hud.MakeBox(groove, string.Format("Tick{0}", t), new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(tickX, 0f), new Vector2(1f, 0f), new Color(1f, 1f, 1f, 0.14f), 0.5f, false);
                        tick.anchoredPosition = new Vector2(tickX, 0f);
                        tick.GetComponent<Image>().raycastTarget = false;
                    }
                    // The edge marker is drawn only when the fill is strictly between 2% and 98%.
                    // For example, pctVal 40 places it at 131 * 0.4 = 52.4.
                    if (fillPct > 0.02f && fillPct < 0.98f)
                    {
                        float edgeX = 131f * fillPct;
                        RectTransform edge = root.window._hud.MakeBox(groove, "EdgeMark", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(edgeX, 0f), new Vector2(1.5f, 0f), new Color(1f, 0.95f, 0.78f, 0.85f), 0.5f, false);
                        edge.anchoredPosition = new Vector2(edgeX, 0f);
                        edge.GetComponent<Image>().raycastTarget = false;
                    }
                    // The label is built at 268x32 and scaled by half, so it matches the 134x16
                    // bar.
                    GameObject pctGo = new GameObject("PV");
                    pctGo.transform.SetParent(bar, false);
                    RectTransform pctRt = pctGo.AddComponent<RectTransform>();
                    pctRt.anchorMin = new Vector2(0.5f, 0.5f);
                    pctRt.anchorMax = new Vector2(0.5f, 0.5f);
                    pctRt.pivot = new Vector2(0.5f, 0.5f);
                    pctRt.anchoredPosition = Vector2.zero;
                    pctRt.sizeDelta = new Vector2(268f, 32f);
                    pctRt.localScale = new Vector3(0.5f, 0.5f, 1f);
                    Text pctText = pctGo.AddComponent<Text>();
                    RensarenUiFactory.ApplyAuthenticOverheadTextStyle(pctText, 21, Color.white);
                    pctText.text = string.Format("Dưới {0}%", pctVal);
                    // The buttons pass a clamped value to onPct and do not change pctVal or redraw
                    // the row themselves. For example, with pctVal 10 and minP 10, pressing -5%
                    // sends 10 again. If onPct is null, a press does nothing.
                    root.window.MakePk2Btn(row, "M", new Vector2(452f, -9f), new Vector2(42f, 22f), "-5%", () => onPct?.Invoke(Mathf.Clamp(pctVal - 5, minP, maxP)), null, 11, "interface/ifcommon/com_button.png");
                    root.window.MakePk2Btn(row, "P", new Vector2(498f, -9f), new Vector2(42f, 22f), "+5%", () => onPct?.Invoke(Mathf.Clamp(pctVal + 5, minP, maxP)), null, 11, "interface/ifcommon/com_button.png");
                    // Returning here skips the fixed note, so each row shows either the bar or the
                    // note, never both.
                    return;
                }
                root.window._hud.MakeText(row, "AutoNote", new Vector2(310f, -10f), new Vector2(232f, 20f), 10, TextAnchor.MiddleRight, new Color(0.76f, 0.94f, 0.82f, 1f), true).text = "Tự uống ngay khi dính Đóng băng / Độc / Cháy";
            }

            /// <summary>
            /// Flips autoBuyPotions, saves, and shows a toast that includes the current curBatch
            /// quantity.
            /// </summary>
            internal void ToggleAutoBuyPotions()
            {
                root.ch.autoBuyPotions = !root.ch.autoBuyPotions;
                RensarenSaveProfileStore.Save();
                root.window._hud.ShowToast(root.ch.autoBuyPotions ? string.Format("Đã bật Tự mua thuốc từ xa (tự mua x{0} khi còn ≤5 bình, kể cả ngoài thành / đang chiến đấu)!", curBatch) : "Đã tắt Tự động mua thuốc từ xa.", true);
                root.window.RefreshRecover();
            }

            /// <summary>
            /// Cycles the batch quantity 20 → 50 → 100 → 200. Any other value, including 200 and 0,
            /// goes back to 20, so 200 → 20 and 35 → 20. The current value is read from curBatch,
            /// not directly from autoBuyPotionBatchQty.
            /// </summary>
            internal void CycleAutoBuyBatch()
            {
                int next;
                switch (curBatch)
                {
                    case 20:
                        next = 50;
                        break;
                    case 50:
                        next = 100;
                        break;
                    case 100:
                        next = 200;
                        break;
                    default:
                        next = 20;
                        break;
                }
                root.ch.autoBuyPotionBatchQty = next;
                RensarenSaveProfileStore.Save();
                root.window.RefreshRecover();
            }

            internal void ToggleAutoRepairRemote()
            {
                root.ch.autoRepairRemote = !root.ch.autoRepairRemote;
                // The repair call runs only when the setting has just turned on and durPct is
                // below 100. It is skipped when World is null.
                if (root.ch.autoRepairRemote && durPct < 100)
                {
                    root.window._hud.World?.RepairAllEquipment(false, true);
                }
                RensarenSaveProfileStore.Save();
                root.window._hud.ShowToast(root.ch.autoRepairRemote ? "Đã bật Tự sửa đồ từ xa (tự sửa khi độ bền thấp, kể cả ngoài thành / đang chiến đấu)!" : "Đã tắt Tự sửa đồ từ xa.", true);
                root.window.RefreshRecover();
            }
        }

        private sealed partial class WeaponPickerScope
        {
            /// <summary>
            /// Holds the item ids already listed, so that a weapon seen both equipped and in the
            /// inventory is shown once.
            /// </summary>
            public HashSet<int> seenW;
            /// <summary>
            /// Counts the rows that were actually added; skipped items are not counted.
            /// </summary>
            public int shownW;
            public Transform pickList;
            /// <summary>
            /// Selects which field ClearAssignedWeapon resets: secondary when true, primary
            /// otherwise.
            /// </summary>
            public bool isSec;
            /// <summary>
            /// A row whose id equals this value is passed true for its final argument.
            /// </summary>
            public int curAssignedWpn;
            public RecoverPanelScope panel;

            /// <summary>
            /// Skips null items, items whose slot is not "weapon", and ids already in seenW. The
            /// order of checks matters: the null test comes before wd.slot is read, and seenW.Add
            /// runs only after the slot check passes, so non-weapons are never recorded. Because
            /// each row gets a new WeaponRowScope, the AssignWeapon delegate of each row refers to
            /// its own weapon.
            /// </summary>
            internal void AddWeaponRow(RensarenGameItemDef wd, int optLv, bool equippedNow)
            {
                WeaponRowScope entry = new WeaponRowScope();
                entry.picker = this;
                entry.wd = wd;
                if (entry.wd == null || entry.wd.slot != "weapon" || !seenW.Add(entry.wd.id))
                {
                    return;
                }
                shownW++;
                entry.capId = entry.wd.id;
                // An optLv of 3 gives " (+3)", and an optLv of 0 or less adds nothing.
                string plusText = optLv > 0 ? string.Format(" (+{0})", optLv) : "";
                string whereText = equippedNow ? " <color=#88ff99>[Đang trang bị]</color>" : " <color=#ffd866>[Trong hành trang]</color>";
                // The degree is shown as at least 1, and both attack ranges are printed as min-max
                // pairs.
                panel.root.window._owner.CreateSharedRowAction(pickList, UiSp(entry.wd.icon + ".ddj"), entry.wd.name + plusText,
                    string.Format("Bậc {0} • VL:{1}-{2} • PT:{3}-{4}{5}", Mathf.Max(1, entry.wd.degree), entry.wd.phyAtkMin, entry.wd.phyAtkMax, entry.wd.magAtkMin, entry.wd.magAtkMax, whereText),
                    "Chọn", new Action(entry.AssignWeapon), true, curAssignedWpn == entry.capId);
            }

            /// <summary>
            /// Zeroes the secondary or primary assigned weapon according to isSec, sets the picker
            /// kind to 0, saves the profile and calls RefreshRecover.
            /// </summary>
            internal void ClearAssignedWeapon()
            {
                if (isSec)
                {
                    panel.root.ch.autoSecondaryWeaponItemId = 0;
                }
                else
                {
                    panel.root.ch.autoPrimaryWeaponItemId = 0;
                }
                panel.root.window._recoverPickerKind = 0;
                RensarenSaveProfileStore.Save();
                panel.root.window.RefreshRecover();
            }
        }

        private sealed partial class WeaponRowScope
        {
            /// <summary>
            /// A copy of wd.id taken when the row is added; it is compared with curAssignedWpn.
            /// </summary>
            public int capId;
            public RensarenGameItemDef wd;
            public WeaponPickerScope picker;
        }
    }
}

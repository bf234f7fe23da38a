/*
 * Builds the Auto Bot settings window from the character's saved auto-play fields and the world
 * database, wiping and rebuilding it on every change. RefreshRecover draws the tab chosen by
 * _recoverTab. When _recoverPickerKind is non-zero, BuildRecoverPicker lays a modal list over the
 * tab for choosing a skill, potion or weapon. Handlers either flip a character field, save the
 * profile store and rebuild, or are methods on small scope objects that carry the values captured
 * for that control. The AutoPotKinds filters are shared by the recovery rows (by slot), the potion
 * picker (kind minus 3) and the remote shop (by category), so one index means the same potion
 * class in all three.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        // Potion kinds of the Auto Bot: picker kind (3 HP, 4 MP, 5 vigor, 6 pill) minus 3 is the
        // shop category.
        private static readonly Func<RensarenGameItemDef, bool>[] AutoPotKinds =
        {
            d => d.slot == "consumable" && (d.hpRestore > 0 || d.hpRestorePct > 0) && d.mpRestore <= 0 && d.mpRestorePct <= 0,
            d => d.slot == "consumable" && (d.mpRestore > 0 || d.mpRestorePct > 0) && d.hpRestore <= 0 && d.hpRestorePct <= 0,
            d => d.slot == "consumable" && (d.subType == "vigor" || ((d.hpRestore > 0 || d.hpRestorePct > 0) && (d.mpRestore > 0 || d.mpRestorePct > 0))),
            d => d.slot == "consumable" && (d.subType == "pill" || (d.code ?? "").IndexOf("CURE_", StringComparison.OrdinalIgnoreCase) >= 0)
        };

        /// <summary>
        /// Rebuilds the Auto Bot window: four tabs (skills, recovery, hunting and loot, remote
        /// shop) and, over them, the picker that _recoverPickerKind names (1 attack skill, 2
        /// support skill, 3–6 potion, 7/8 weapon). Every control saves the profile and redraws
        /// through the handler scopes of MF.RecoverScopes and MF.RecoverClosures.
        /// </summary>
        private void RefreshRecover()
        {
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            // Nothing is drawn unless the character, the database singleton and the content root
            // all exist. Clear runs only after this check.
            if (ch == null || wdb == null || _recoverContent == null) return;
            Clear(_recoverContent);
            // Both auto skill lists go through EnsureAutoSkillSlotCount with 10 before any tab or
            // the picker reads them.
            EnsureAutoSkillSlotCount(ch.autoAttackSkillIds, 10);
            EnsureAutoSkillSlotCount(ch.autoSupportSkillIds, 10);

            string[] tabs = { "Kỹ năng", "Hồi phục", "Săn & Nhặt đồ", "Mua thuốc từ xa" };
            for (int i = 0; i < tabs.Length; i++)
            {
                int capTab = i;
                // Each tab button captures its own index. Switching tabs also resets
                // _recoverPickerKind to 0, so an open picker closes with the switch.
                MakeTabBtn(_recoverContent, "RcTab" + i, new Vector2(2 + i * 150, -2), new Vector2(146, 25), tabs[i], _recoverTab == i, () => { _recoverTab = capTab; _recoverPickerKind = 0; RefreshRecover(); }, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
            }
            RectTransform inner = _hud.MakeBox(_recoverContent, "RcInner", new Vector2(0, 1), new Vector2(0, 1), new Vector2(2, -30), new Vector2(596, 610), new Color(0.05f, 0.055f, 0.066f, 0.96f), 1f, false);
            AddInnerFrame(inner, "interface/inventory/int_window_");

            // The root scope bundles the character, player controller, database and inner panel
            // for the scope objects. Its two toggles use the same flip, save and rebuild pattern
            // as the inline handlers.
            var root = new RecoverRootScope { window = this, ch = ch, pc = _hud.World.PlayerCtrl, wdb = wdb, inner = inner };
            root.toggleBuffOnly = () => { ch.autoHuntBuffOnly = !ch.autoHuntBuffOnly; RensarenSaveProfileStore.Save(); RefreshRecover(); };
            root.toggleBasicAttack = () => { ch.autoHuntBasicAttack = !ch.autoHuntBasicAttack; RensarenSaveProfileStore.Save(); RefreshRecover(); };
            var recover = new RecoverScope { root = root };
            // Radius, batch size and durability are copied here once per rebuild. The berserk box
            // shows checked only when the auto flag is set and autoHuntBerserkMode is not 4.
            var panel = new RecoverPanelScope
            {
                root = root, latLU = UiSp("interface/ifcommon/com_slot.png"), curRad = ch.autoHuntRadius, curBatch = ch.autoBuyPotionBatchQty,
                durPct = ch.equipDurabilityPct, berserkAutoEffective = ch.autoHuntAutoBerserk && ch.autoHuntBerserkMode != 4
            };

            if (_recoverTab == 0)
            {
                // The trailing 1 and 2 match the picker kinds for attack and support skills.
                panel.DrawSkillGroup("GrpAtk", 8, "Kỹ năng tấn công", ch.autoHuntUseSkills, () => { ch.autoHuntUseSkills = !ch.autoHuntUseSkills; RensarenSaveProfileStore.Save(); RefreshRecover(); }, ch.autoAttackSkillIds, 1, false);
                panel.DrawSkillGroup("GrpSup", 302, "Kỹ năng hỗ trợ (Buff)", ch.autoHuntUseBuffs, () => { ch.autoHuntUseBuffs = !ch.autoHuntUseBuffs; RensarenSaveProfileStore.Save(); RefreshRecover(); }, ch.autoSupportSkillIds, 2, true);
                DrawPk2Check(inner, "ChkBerserk", new Vector2(12, -192), 280, "Tự kích hoạt Cuồng nộ", panel.berserkAutoEffective, panel.ToggleAutoBerserk, 11);
                MakePk2Btn(inner, "BtnSyncHud", new Vector2(12, -224), new Vector2(180, 26), "Lấy từ thanh HUD", () => { SyncAutoSlotsFromQuickBar(ch, wdb); RefreshRecover(); }, null, 10);
                MakePk2Btn(inner, "BtnPushHud", new Vector2(200, -224), new Vector2(180, 26), "Đưa lên thanh HUD", () => { PushAutoSlotsToQuickBar(ch, wdb); RefreshRecover(); }, null, 10);
            }
            else if (_recoverTab == 1)
            {
                panel.potBox = _hud.MakeBox(inner, "PotBox", new Vector2(0, 1), new Vector2(1, 1), new Vector2(0, -10), new Vector2(-16, 190), new Color(0, 0, 0, 0.001f), 1f, false);
                // The four slots follow the order of AutoPotKinds and of the picker kinds 3–6
                // passed to each row.
                int[] assigned = { ch.autoPotHpItemId, ch.autoPotMpItemId, ch.autoPotVigorItemId, ch.autoPotPillItemId };
                string[] titles = { "Thuốc HP", "Thuốc MP", "Thuốc Sức sống", "Thuốc giải" };
                Color[] accents = { new Color(1f, 0.42f, 0.4f, 1f), new Color(0.42f, 0.62f, 1f, 1f), new Color(1f, 0.72f, 0.3f, 1f), new Color(0.56f, 1f, 0.6f, 1f) };
                for (int k = 0; k < 4; k++)
                {
                    // A positive assigned id is looked up and counted with CountItemByCode. When
                    // no id is set or the lookup returns null, FindBestConsumable supplies an item
                    // and count matching the slot's filter. The assigned[k] > 0 flag is still
                    // passed separately.
                    RensarenGameItemDef def = assigned[k] > 0 ? wdb.GetItem(assigned[k]) : null;
                    int cnt = def != null ? CountItemByCode(ch, def.code) : 0;
                    if (def == null) (def, cnt) = FindBestConsumable(ch, AutoPotKinds[k]);
                    // Rows step down by 46, landing at -4, -50, -96 and -142 for k 0 to 3.
                    float ry = -4 - k * 46;
                    // The HP, MP and vigor rows carry a threshold with bounds 10 and 90 whose
                    // callback saves and rebuilds. The vigor and pill rows also carry an on/off
                    // toggle, and the pill row has no threshold.
                    if (k == 0) panel.DrawPotionRow("PotHp", ry, titles[k], accents[k], "gauge_amber_gloss", def, cnt, assigned[k] > 0, 3, false, false, null, true, ch.autoPotHpPct, 10, 90, v => { ch.autoPotHpPct = v; RensarenSaveProfileStore.Save(); RefreshRecover(); });
                    else if (k == 1) panel.DrawPotionRow("PotMp", ry, titles[k], accents[k], "gauge_amber_gloss", def, cnt, assigned[k] > 0, 4, false, false, null, true, ch.autoPotMpPct, 10, 90, v => { ch.autoPotMpPct = v; RensarenSaveProfileStore.Save(); RefreshRecover(); });
                    else if (k == 2) panel.DrawPotionRow("PotVigor", ry, titles[k], accents[k], "gauge_amber_gloss", def, cnt, assigned[k] > 0, 5, true, ch.autoPotVigor, () => { ch.autoPotVigor = !ch.autoPotVigor; RensarenSaveProfileStore.Save(); RefreshRecover(); }, true, ch.autoPotVigorPct, 10, 90, v => { ch.autoPotVigorPct = v; RensarenSaveProfileStore.Save(); RefreshRecover(); });
                    else panel.DrawPotionRow("PotPill", ry, titles[k], accents[k], "gauge_amber_gloss", def, cnt, assigned[k] > 0, 6, true, ch.autoPotCurePill, () => { ch.autoPotCurePill = !ch.autoPotCurePill; RensarenSaveProfileStore.Save(); RefreshRecover(); }, false, 0, 0, 0, null);
                }
                DrawPk2Check(inner, "ChkAutoBuy", new Vector2(12, -210), 300, "Tự mua thuốc từ xa khi còn ≤5 bình", ch.autoBuyPotions, panel.ToggleAutoBuyPotions, 11);
                MakePk2Btn(inner, "BtnBatch", new Vector2(320, -208), new Vector2(150, 24), $"Mỗi lần mua: x{ch.autoBuyPotionBatchQty}", panel.CycleAutoBuyBatch, null, 10);
                DrawPk2Check(inner, "ChkRepair", new Vector2(12, -238), 440, $"Tự sửa đồ từ xa khi độ bền thấp (hiện {ch.equipDurabilityPct}%)", ch.autoRepairRemote, panel.ToggleAutoRepairRemote, 11);
                DrawPk2Check(inner, "ChkReturn", new Vector2(12, -266), 440, $"Tự dùng Cuộn Hồi Thành khi HP dưới {ch.autoReturnHpPct}%", ch.autoReturnEmergency, () => { ch.autoReturnEmergency = !ch.autoReturnEmergency; RensarenSaveProfileStore.Save(); RefreshRecover(); }, 11);
                DrawPk2Check(inner, "ChkPetHgp", new Vector2(12, -294), 440, $"Tự cho Thú chiến đấu ăn khi HGP dưới {ch.autoPotPetHgpPct}%", ch.autoPotPetHgp, () => { ch.autoPotPetHgp = !ch.autoPotPetHgp; RensarenSaveProfileStore.Save(); RefreshRecover(); }, 11);
            }
            else if (_recoverTab == 2)
            {
                // The radius is shown in metres by integer division by 10, so 150 reads 15m and
                // 2000 reads 200m.
                _hud.MakeText(inner, "RadLbl", new Vector2(14, -10), new Vector2(560, 20), 11, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.62f, 1f), true).text = $"Phạm vi tự động tìm quái: {ch.autoHuntRadius / 10}m";
                int[] radii = { 150, 300, 500, 1000, 2000 };
                for (int i = 0; i < radii.Length; i++)
                {
                    // Each preset gets its own closure object holding its value. A button is
                    // highlighted only when the saved radius equals that preset exactly, so a
                    // radius outside the list highlights none.
                    var rad = new HuntRadiusClosure { rv = radii[i], recover = recover };
                    MakePk2Btn(inner, "Rad_" + radii[i], new Vector2(14 + i * 92, -34), new Vector2(86, 24), $"{radii[i] / 10}m", rad.SetHuntRadius, ch.autoHuntRadius == radii[i] ? new Color(0.76f, 1f, 0.84f, 1f) : (Color?)null, 10);
                }
                DrawPk2Check(inner, "ChkPartyRange", new Vector2(12, -68), 320, "Chỉ đánh quái quanh tâm Party", ch.autoHuntPartyRange, panel.TogglePartyRange, 11);
                // The anchor closure receives the radius as read at this rebuild.
                MakePk2Btn(inner, "BtnPartyAnchor", new Vector2(340, -66), new Vector2(150, 24), "Đặt tâm tại đây", new PartyRangeClosure { curRadPt = ch.autoHuntRadius, root = root }.SetPartyAnchor, null, 10);
                DrawPk2Check(inner, "ChkBasicAtk", new Vector2(12, -96), 320, "Đánh thường khi hết kỹ năng", ch.autoHuntBasicAttack, root.toggleBasicAttack, 11);
                DrawPk2Check(inner, "ChkWalkBack", new Vector2(12, -124), 320, "Quay về tâm khi đi quá xa", ch.autoHuntWalkBackCenter, () => { ch.autoHuntWalkBackCenter = !ch.autoHuntWalkBackCenter; RensarenSaveProfileStore.Save(); RefreshRecover(); }, 11);

                // The loot scope holds the minimum degree, the database's ActiveMaxDegree, the
                // loot range and the pet bag's entry count. That count is 0 when the pet inventory
                // is null.
                var loot = new LootClosure { minDeg = ch.autoLootMinDegree, maxAutoDeg = RensarenWorldDatabase.ActiveMaxDegree, curLootRng = ch.autoLootRange, petBagUsed = ch.petInventory?.Count ?? 0, root = root };
                DrawPk2Check(inner, "ChkPickup", new Vector2(12, -164), 320, "Tự nhặt vật phẩm rơi", ch.autoHuntPickup, () => { ch.autoHuntPickup = !ch.autoHuntPickup; RensarenSaveProfileStore.Save(); RefreshRecover(); }, 11);
                // A minimum degree of 0 selects the label for picking up every degree.
                _hud.MakeText(inner, "MinDeg", new Vector2(14, -192), new Vector2(240, 24), 10, TextAnchor.MiddleLeft, Color.white, true).text = ch.autoLootMinDegree > 0 ? $"Chỉ nhặt trang bị từ Bậc {ch.autoLootMinDegree}" : "Nhặt trang bị mọi Bậc";
                MakePk2Btn(inner, "BtnDegMinus", new Vector2(260, -192), new Vector2(40, 24), "-", loot.DecreaseMinDegree, null, 11);
                MakePk2Btn(inner, "BtnDegPlus", new Vector2(304, -192), new Vector2(40, 24), "+", loot.IncreaseMinDegree, null, 11);
                // Range presets use the same divide-by-10 display, so 220 reads 22m.
                int[] ranges = { 100, 150, 220, 300 };
                for (int i = 0; i < ranges.Length; i++)
                {
                    var lr = new LootRangeClosure { rv = ranges[i], loot = loot };
                    MakePk2Btn(inner, "LootRng_" + ranges[i], new Vector2(14 + i * 92, -222), new Vector2(86, 24), $"Nhặt {ranges[i] / 10}m", lr.SetLootRange, ch.autoLootRange == ranges[i] ? new Color(0.76f, 1f, 0.84f, 1f) : (Color?)null, 10);
                }
                MakePk2Btn(inner, "BtnPickNear", new Vector2(14, -254), new Vector2(200, 26), "Nhặt vật phẩm gần nhất", loot.PickupNearestLoot, null, 10);
                MakePk2Btn(inner, "BtnPetBag", new Vector2(222, -254), new Vector2(200, 26), $"Lấy túi Thú nhặt đồ ({loot.petBagUsed})", loot.MovePetBagToPlayer, null, 10);

                // The buff priority section is built only when a party is active.
                if (HasActiveParty)
                {
                    _hud.MakeText(inner, "BuffHdr", new Vector2(14, -292), new Vector2(560, 20), 11, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.62f, 1f), true).text = "Ưu tiên Buff cho đồng đội (trên cùng trước):";
                    // Names of the active members, with null entries skipped, go into a set. The
                    // saved priority list is then filtered with live.IsNotLive before any index is
                    // read, so the #n labels number the list as it stands after that pass.
                    var live = new LiveNamesClosure { liveNames = new HashSet<string>(), partyRange = new PartyRangeClosure { curRadPt = ch.autoHuntRadius, root = root } };
                    foreach (RensarenPartyMemberInfo m in ActivePartyMembers) if (m != null) live.liveNames.Add(m.name);
                    ch.autoPartyBuffPriority.RemoveAll(live.IsNotLive);
                    float by = -316;
                    // Rows follow the set's enumeration order, not priority order, stepping down
                    // 26 from -316. Index 0 in the priority list is labelled #1, and only names
                    // with a priority get up and down buttons.
                    foreach (string n in live.liveNames)
                    {
                        var bn = new BuffNameClosure { capName = n, liveScope = live };
                        int pri = ch.autoPartyBuffPriority.FindIndex(bn.MatchesName);
                        DrawPk2Check(inner, "Buff_" + n, new Vector2(14, by), 300, pri >= 0 ? $"#{pri + 1} {n}" : n, pri >= 0, bn.ToggleBuff, 10);
                        if (pri >= 0)
                        {
                            var bp = new BuffPriorityClosure { capPri = pri, buffName = bn };
                            MakePk2Btn(inner, "BuffUp_" + n, new Vector2(330, by + 2), new Vector2(30, 22), "▲", bp.MoveUp, null, 9);
                            MakePk2Btn(inner, "BuffDn_" + n, new Vector2(364, by + 2), new Vector2(30, 22), "▼", bp.MoveDown, null, 9);
                        }
                        by -= 26;
                    }
                }
            }
            else
            {
                // The shop tab's category tabs, quantity buttons and buy rows all share one
                // AutoBuyClosure created with the current batch size.
                var autoBuy = new AutoBuyClosure { batchNow = ch.autoBuyPotionBatchQty, root = root };
                DrawPk2Check(inner, "ChkShopAutoBuy", new Vector2(12, -8), 400, $"Tự mua thuốc từ xa (x{ch.autoBuyPotionBatchQty} khi còn ≤5 bình)", ch.autoBuyPotions, autoBuy.ToggleAutoBuy, 11);
                for (int i = 0; i < 4; i++)
                {
                    var cat = new ShopCategoryClosure { capCat = i, autoBuy = autoBuy };
                    MakeTabBtn(inner, "ShopCat" + i, new Vector2(12 + i * 120, -36), new Vector2(116, 24), new[] { "Thuốc HP", "Thuốc MP", "Sức sống", "Thuốc giải" }[i], _recoverShopCat == i, cat.SelectCategory, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 10);
                }
                int[] qtys = { 10, 50, 100 };
                // A stored quantity of 0 or less falls back to 10, the first preset, for both
                // highlighting and buying.
                int qty = _recoverShopQty > 0 ? _recoverShopQty : qtys[0];
                for (int i = 0; i < qtys.Length; i++)
                {
                    var q = new ShopQtyClosure { capQ = qtys[i], autoBuy = autoBuy };
                    MakePk2Btn(inner, "ShopQty" + qtys[i], new Vector2(12 + i * 80, -66), new Vector2(74, 24), $"x{qtys[i]}", q.SelectQty, qty == qtys[i] ? new Color(0.76f, 1f, 0.84f, 1f) : (Color?)null, 10);
                }
                _hud.MakeText(inner, "ShopGold", new Vector2(260, -66), new Vector2(320, 24), 10, TextAnchor.MiddleRight, new Color(1f, 0.92f, 0.5f, 1f), true).text = $"Vàng: {ch.gold:N0}";
                _owner.CreateSharedScrollList(inner, new Vector2(8, -96), new Vector2(578, 500), out Transform shopList, true);
                // The category is clamped to 0–3 before indexing AutoPotKinds, so an out-of-range
                // value still selects a valid filter.
                Func<RensarenGameItemDef, bool> kind = AutoPotKinds[Mathf.Clamp(_recoverShopCat, 0, 3)];
                foreach (RensarenGameItemDef d in wdb.Items)
                {
                    // Null items, items with a price of 0 or less and items outside the category
                    // are skipped.
                    if (d == null || d.price <= 0 || !kind(d)) continue;
                    var buy = new ShopBuyClosure { capId = d.id, effQty = qty, autoBuy = autoBuy };
                    // The total is computed as long. A price of 30,000,000 at x100 gives
                    // 3,000,000,000, which is beyond the int range.
                    _owner.CreateSharedRowAction(shopList, UiSp(d.icon + ".ddj"), d.name, $"Cấp {Mathf.Max(1, d.reqLevel)} • {d.price:N0} Vàng/bình • x{qty} = {(long)d.price * qty:N0} Vàng", $"Mua x{qty}", buy.BuyItem, true);
                }
            }

            // The picker is built last so its overlay draws above the tab contents.
            if (_recoverPickerKind != 0) BuildRecoverPicker(ch, wdb, recover, panel);
        }

        /// <summary>The picker over the Auto Bot tabs for the slot that opened it.</summary>
        private void BuildRecoverPicker(RensarenSavedCharacter ch, RensarenWorldDatabase wdb, RecoverScope recover, RecoverPanelScope panel)
        {
            // The overlay stretches over the whole content root, and zeroed offsets make it fill
            // it exactly.
            RectTransform dim = _hud.MakeBox(_recoverContent, "RcPickDim", Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero, new Color(0, 0, 0, 0.56f), 0.5f, false);
            dim.offsetMin = Vector2.zero;
            dim.offsetMax = Vector2.zero;
            RectTransform dlg = _hud.MakeBox(dim, "RcPickDlg", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(420, 420), new Color(0.06f, 0.065f, 0.078f, 0.99f), 0.5f, false);
            _hud.AddGoldBorder(dlg, new Color(0.72f, 0.62f, 0.3f, 0.95f));
            int kind = _recoverPickerKind;
            // Kinds up to 2 are skills, 3–6 are potions and anything higher is weapons. For skills
            // the list starts lower, leaving a row for the mastery tabs.
            string head = kind <= 2 ? "Chọn kỹ năng" : (kind <= 6 ? "Chọn thuốc trong Hành trang" : "Chọn vũ khí");
            _hud.MakeText(dlg, "T", new Vector2(10, -4), new Vector2(360, 22), 11, TextAnchor.MiddleLeft, new Color(1f, 0.93f, 0.62f, 1f), true).text = head;
            MakePk2Btn(dlg, "CloseP", new Vector2(388, -4), new Vector2(26, 20), "X", () => { _recoverPickerKind = 0; RefreshRecover(); }, new Color(1f, 0.78f, 0.76f, 1f), 9);
            _owner.CreateSharedScrollList(dlg, new Vector2(6, kind <= 2 ? -60 : -30), new Vector2(408, kind <= 2 ? 354 : 350), out Transform list, true);

            if (kind <= 2)
            {
                // Unknown mastery ids are skipped but still take their index i, so each tab sits
                // at 6 + i × 82.
                for (int i = 0; i < ch.masteries.Count; i++)
                {
                    RensarenMasteryDef md = wdb.GetMastery(ch.masteries[i].masteryId);
                    if (md == null) continue;
                    var mt = new MasteryTabClosure { capMastId = md.id, root = recover.root };
                    MakeTabBtn(dlg, "RcMast" + i, new Vector2(6 + i * 82, -30), new Vector2(80, 24), md.name, _recoverPickerMasteryId == md.id, mt.SelectMastery, "interface/ifcommon/com_tab_on.png", "interface/ifcommon/com_tab_off.png", 9);
                }
                // With no mastery selected (id 0 or less), every eligible skill is listed.
                RensarenMasteryDef selMast = _recoverPickerMasteryId > 0 ? wdb.GetMastery(_recoverPickerMasteryId) : null;
                var target = new PickerTargetClosure { targetSlots = kind == 1 ? ch.autoAttackSkillIds : ch.autoSupportSkillIds, recover = recover };
                foreach (int sid in ch.learnedSkillIds)
                {
                    RensarenSkillDef sk = wdb.GetSkill(sid);
                    // Basic skills are never listed. Attack and debuff types go only to the attack
                    // picker (kind 1), and every other type only to the support picker.
                    if (sk == null || sk.isBasic) continue;
                    bool attackKind = sk.skillType == "attack" || sk.skillType == "debuff";
                    if (attackKind != (kind == 1)) continue;
                    var pick = new SkillPickClosure { capId = sid, sk = sk, target = target };
                    if (selMast != null && !pick.IsSkillMastery(selMast)) continue;
                    // Cooldown is shown in seconds to one decimal, so 1500 ms reads 1.5s. The
                    // final argument marks skills already in the target slot list.
                    _owner.CreateSharedRowAction(list, UiSp(sk.icon + ".ddj"), sk.name, $"MP {sk.mpCost} • Hồi chiêu {sk.cooldownMs / 1000f:0.0}s", "Chọn", pick.AssignSkill, true, target.targetSlots.Contains(sid));
                }
                return;
            }

            if (kind <= 6)
            {
                // Kind minus 3 selects the category, so kind 4 lists MP potions and its shop jump
                // targets category 1.
                var shopJump = new ShopJumpClosure { jumpShopCat = kind - 3, recover = recover };
                var seen = new HashSet<int>();
                foreach (RensarenInvItemEntry e in ch.inventory)
                {
                    RensarenGameItemDef d = e != null ? wdb.GetItem(e.itemId) : null;
                    // seen.Add returns false for an id already listed, so an item held in several
                    // stacks appears once, with its count from CountItemByCode.
                    if (d == null || !AutoPotKinds[kind - 3](d) || !seen.Add(d.id)) continue;
                    var pick = new PotionPickClosure { capId = d.id, shopJump = shopJump };
                    _owner.CreateSharedRowAction(list, UiSp(d.icon + ".ddj"), $"{d.name} (x{CountItemByCode(ch, d.code)})", d.desc ?? "", "Chọn", pick.AssignPotion, true);
                }
                // The buy row is always appended, even when no held potion matches.
                _owner.CreateSharedRowAction(list, null, "Mua thêm thuốc", "Mở cửa hàng mua thuốc từ xa", "Mua", shopJump.JumpToShop, true);
                return;
            }

            // Kind 8 edits the secondary weapon assignment; any other kind here edits the primary.
            bool isSec = kind == 8;
            var wp = new WeaponPickerScope { seenW = new HashSet<int>(), pickList = list, isSec = isSec, curAssignedWpn = isSec ? ch.autoSecondaryWeaponItemId : ch.autoPrimaryWeaponItemId, panel = panel };
            if (ch.weaponId > 0) wp.AddWeaponRow(wdb.GetItem(ch.weaponId), 0, true);
            foreach (RensarenInvItemEntry e in ch.inventory)
                if (e != null) wp.AddWeaponRow(wdb.GetItem(e.itemId), e.optLevel, false);
            // If the scope's shownW is still 0 after the equipped weapon and every inventory entry
            // have been offered, a notice row is added. The clear option below is appended in
            // either case.
            if (wp.shownW == 0)
                _hud.MakeText(list, "Emp", Vector2.zero, new Vector2(380, 44), 10, TextAnchor.MiddleCenter, new Color(0.84f, 0.82f, 0.76f, 1f), false).text = "Không có vũ khí nào trong Hành trang.";
            _owner.CreateSharedRowAction(list, null, "Bỏ chọn vũ khí", "Auto Bot không đổi vũ khí cho nhóm này", "Bỏ chọn", wp.ClearAssignedWeapon, true);
        }
    }
}

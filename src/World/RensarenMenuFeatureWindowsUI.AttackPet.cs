/*
 * Rebuilds the attack pet page from scratch: the content is cleared, then everything is redrawn
 * from the saved character and the live companion controller. The viewed pet id lives in
 * _petAttackSelectedId between rebuilds. Controls that change state (portrait cycling, rename,
 * combat toggle, summon) update that state and then call RefreshAttackPetWindow again instead of
 * patching widgets in place. The target and charm commands only forward to the companion
 * controller.
 */
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the attack pet window: the viewed pet (cycled by its portrait), its name and
        /// rename, its stats and HP, and the commands combat on/off, attack target, charm and
        /// summon/dismiss. Without an attack pet it points to the Item Mall.
        /// </summary>
        private void RefreshAttackPetWindow()
        {
            RensarenSavedCharacter ch = _hud.World?.Stats?.CharData;
            // This returns before Clear, so with no world, character or content root, whatever was
            // drawn earlier stays on screen.
            if (ch == null || _petAttackContent == null) return;
            // Runs before the owned list is collected, so that list sees any change the call makes
            // to the character's slots.
            RensarenCompanionController.EnsureCosSlotsMigrated(ch);
            Clear(_petAttackContent);

            var owned = CollectOwnedCosBySubType(ch, "attack_pet", ch.activeAttackPetItemId);
            // Fallback order: the pet viewed last time if it is still owned, else the summoned
            // pet, else the first owned pet, else null. On first open the id is 0, so with
            // summoned pet 500 owned, 500 is shown.
            RensarenGameItemDef selDef = owned.Find(d => d.id == _petAttackSelectedId) ?? owned.Find(d => d.id == ch.activeAttackPetItemId) ?? (owned.Count > 0 ? owned[0] : null);
            // Stores the resolved id (0 when none), so a stale id for a pet no longer owned is
            // dropped before the next rebuild.
            _petAttackSelectedId = selDef?.id ?? 0;
            // Viewing an owned pet that is not the summoned one shows it as in inventory, with an
            // empty HP bar.
            bool isActive = selDef != null && ch.activeAttackPetItemId == selDef.id;
            RensarenCompanionController comp = _hud.World?.CompanionCtrl;

            RectTransform cosPanel = _hud.MakeBox(_petAttackContent, "AtkCosPanel", new Vector2(0, 1), new Vector2(0, 1), new Vector2(1, -2), new Vector2(336, 440), new Color(0.055f, 0.06f, 0.072f, 0.98f));
            AddInnerFrame(cosPanel, "interface/inventory/int_window_");
            // With no attack pet, only the prompt and mall button are built, so none of the name,
            // stat or command controls exist.
            if (selDef == null)
            {
                _hud.MakeText(cosPanel, "NoAtkPet", new Vector2(26, -120), new Vector2(284, 88), 11, TextAnchor.MiddleCenter, new Color(0.86f, 0.88f, 0.9f, 1f), true).text =
                    "<color=#ff9c7a>Chưa sở hữu Thú chiến đấu</color>\n\nSở hữu Sói, Hổ hoặc Chim Ưng tại Item Mall (F10) để cùng chiến đấu và nhận thêm EXP!";
                MakePk2Btn(cosPanel, "BtnMallAtk", new Vector2(90, -230), new Vector2(154, 26), "Mở Item Mall (F10)", () => { _hud.ToggleItemMallWindow(this); }, null, 10, "interface/ifcommon/com_button.png");
                return;
            }

            RectTransform portrait = _hud.MakeBox(cosPanel, "Portrait", new Vector2(0, 1), new Vector2(0, 1), new Vector2(18, -22), new Vector2(36, 36), new Color(0.04f, 0.045f, 0.058f, 0.96f));
            _hud.AddGoldBorder(portrait, isActive ? new Color(0.62f, 0.98f, 0.72f, 0.95f) : new Color(0.52f, 0.46f, 0.28f, 0.85f));
            Image icon = _hud.MakeBox(portrait, "Ic", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(30, 30), Color.white, 0.5f).GetComponent<Image>();
            // If the level-based portrait path gives no sprite, the item icon path with ".ddj"
            // appended is tried.
            icon.sprite = UiSp(RensarenCompanionController.ResolveCosPortraitIconPath(selDef, ch.attackPetLevel)) ?? UiSp(selDef.icon + ".ddj");
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            if (owned.Count > 1)
            {
                // Advances to the next owned pet, wrapping around: with 3 pets and index 2 viewed
                // it goes to index 0. A missing id gives FindIndex -1, so it moves to index 0.
                portrait.gameObject.AddComponent<Button>().onClick.AddListener(() => { _petAttackSelectedId = owned[(owned.FindIndex(d => d.id == _petAttackSelectedId) + 1) % owned.Count].id; RefreshAttackPetWindow(); });
            }

            // Rename mode swaps the name box for an input field; saving trims the text, leaves
            // rename mode, saves the profile, updates the nameplate and rebuilds.
            if (_petAttackRenaming)
            {
                _petAttackRenameInput = MakeInput(cosPanel, "AtkRenameInp", new Vector2(60, -28), new Vector2(180, 24), "Nhập tên Thú chiến đấu...", ch.attackPetCustomName ?? "", "interface/pet/pt_messagebox.png");
                _petAttackRenameInput.characterLimit = 18;
                MakePk2Btn(cosPanel, "BtnSaveAtkName", new Vector2(244, -28), new Vector2(72, 24), "Lưu tên", () =>
                {
                    // The trimmed text is stored even when empty; GetPetDisplayName then decides
                    // what label is shown.
                    ch.attackPetCustomName = _petAttackRenameInput.text.Trim();
                    _petAttackRenaming = false;
                    RensarenSaveProfileStore.Save();
                    comp?.RefreshPetNameplateText();
                    RefreshAttackPetWindow();
                }, null, 10, "interface/ifcommon/com_mall_button.png");
            }
            else
            {
                RectTransform nbox = _hud.MakeBox(cosPanel, "NameBox", new Vector2(0, 1), new Vector2(0, 1), new Vector2(60, -28), new Vector2(180, 24), new Color(0.05f, 0.055f, 0.07f, 0.96f));
                nbox.GetComponent<Image>().raycastTarget = false;
                Text ntxt = _hud.MakeText(nbox, "Name", new Vector2(8, -2), new Vector2(164, 20), 11, TextAnchor.MiddleCenter, new Color(1f, 0.78f, 0.62f, 1f), true);
                ntxt.fontStyle = FontStyle.Bold;
                ntxt.text = RensarenCompanionController.GetPetDisplayName(ch, selDef);
                MakePk2Btn(cosPanel, "BtnMakeAtkName", new Vector2(244, -28), new Vector2(72, 24), "Đặt tên", () => { _petAttackRenaming = true; RefreshAttackPetWindow(); }, null, 10, "interface/ifcommon/com_mall_button.png");
            }

            // Stats are computed from the viewed pet and character data whether or not it is
            // summoned, so an unsummoned pet still shows figures.
            var stats = RensarenCompanionController.ComputeAuthenticStats(selDef, ch.level, ch.petHgp, 28, ch);
            // Live HP is used only when the viewed pet is summoned and max HP is positive, which
            // also avoids a divide by zero; 450 of 900 fills 0.5.
            float hpFill = isActive && comp != null && comp.AttackPetMaxHp > 0 ? (float)comp.AttackPetCurrentHp / comp.AttackPetMaxHp : 0f;
            string hpText = isActive && comp != null ? $"{comp.AttackPetCurrentHp:N0} / {comp.AttackPetMaxHp:N0}" : $"0 / {stats.maxHp:N0} (Chưa triệu hồi)";
            DrawCosStatGaugeRow(cosPanel, "RowAtkHP", new Vector2(24, -70), "HP", "interface/pet/pt_hp.png", hpFill, hpText, new Color(1f, 0.72f, 0.72f, 1f));

            Text st = _hud.MakeText(cosPanel, "AtkStats", new Vector2(24, -110), new Vector2(288, 110), 10, TextAnchor.UpperLeft, new Color(0.9f, 0.92f, 0.94f, 1f), true);
            // The level comes from the character, not from selDef, so every viewed pet shows the
            // same level.
            st.text = $"Cấp độ: <color=#ffd866>{RensarenCompanionController.GetEffectiveAttackPetLevel(ch)}</color>\n" +
                      $"Công vật lý: {stats.phyAtkMin}~{stats.phyAtkMax}   Công phép: {stats.magAtkMin}~{stats.magAtkMax}\n" +
                      $"Thủ vật lý: {stats.phyDef}   Thủ phép: {stats.magDef}\n" +
                      $"Chính xác: {stats.hitRate}   Né tránh: {stats.parryRate}\n" +
                      $"Trạng thái: {(isActive ? "<color=#88ff99>Đang triệu hồi</color>" : "Trong hành trang")}  •  Chiến đấu: {(ch.petCombatEnabled ? "<color=#88ff99>Bật</color>" : "<color=#ff8878>Tắt</color>")}";

            // Four slots 37 px apart at x 93, 130, 167 and 204, with front, middle, middle and end
            // sprites forming one strip.
            float cbX = 93;
            // Passes the negated flag and then rebuilds so the icon and label follow; if there is
            // no controller, only the rebuild happens.
            DrawPk2CosCmdSlot(cosPanel, "AtkCmdCombat", new Vector2(cbX, -236), "interface/animal/am_ctrl_window_front.png", ch.petCombatEnabled ? "icon/action/cos_cmd_attack.png" : "icon/action/cos_cmd_follower.png",
                ch.petCombatEnabled ? "Chiến đấu: Bật" : "Chiến đấu: Tắt", "Nhấp để bật / tắt chế độ tự động tấn công quái.", () => { comp?.SetAttackPetCombatEnabled(!ch.petCombatEnabled); RefreshAttackPetWindow(); }, ch.petCombatEnabled);
            DrawPk2CosCmdSlot(cosPanel, "AtkCmdTarget", new Vector2(cbX + 37, -236), "interface/animal/am_ctrl_window_middle.png", "icon/action/cos_cmd_attack.png",
                "Tấn công mục tiêu", "Thú chiến đấu tấn công mục tiêu đang chọn.", () => { comp?.CommandPetAttackCurrentTarget(); }, false);
            // Sends the viewed pet's id even when that pet is not summoned.
            DrawPk2CosCmdSlot(cosPanel, "AtkCmdCharm", new Vector2(cbX + 74, -236), "interface/animal/am_ctrl_window_middle.png", "icon/action/cos_cmd_charm.png",
                "Làm nũng", "Thú chiến đấu làm động tác dễ thương bên cạnh chủ nhân.", () => { comp?.CommandPetCharm(selDef.id); }, false);
            DrawPk2CosCmdSlot(cosPanel, "AtkCmdSum", new Vector2(cbX + 111, -236), "interface/animal/am_ctrl_window_end.png", isActive ? "icon/action/cos_cmd_unsummon.png" : "icon/action/cos_cmd_summon.png",
                isActive ? "Thu hồi Thú chiến đấu" : "Triệu hồi Thú chiến đấu", isActive ? "Thu hồi Thú chiến đấu về lại hành trang." : "Triệu hồi Thú chiến đấu ra chiến đấu bên cạnh.", () =>
                {
                    // This slot and the summon button below call the same toggle with the viewed
                    // pet, then rebuild, so either one flips isActive.
                    _hud.World?.ToggleSummonPetOrMount(selDef);
                    RefreshAttackPetWindow();
                }, isActive);

            MakePk2Btn(cosPanel, "BtnAtkSummon", new Vector2(26, -300), new Vector2(138, 26), isActive ? "Thu hồi" : "Triệu hồi", () =>
            {
                _hud.World?.ToggleSummonPetOrMount(selDef);
                RefreshAttackPetWindow();
            }, isActive ? new Color(1f, 0.8f, 0.72f, 1f) : new Color(0.75f, 1f, 0.82f, 1f), 10, "interface/ifcommon/com_button.png");
            MakePk2Btn(cosPanel, "BtnAtkMall", new Vector2(170, -300), new Vector2(138, 26), "Cửa hàng Thú (F10)", () => { _hud.ToggleItemMallWindow(this); }, null, 10, "interface/ifcommon/com_button.png");
        }
    }
}

using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>
    /// The COS pet window as the companion bar of the HUD drives it: a handle on the menu's pet
    /// windows (attack, grab, transport) that selects a pet there and applies the bar's toggles.
    /// </summary>
    public class RensarenCosPetWindowUI
    {
        /// <summary>The grab pet's first tab (information).</summary>
        public const int PetTabGau = 0;

        private readonly RensarenMenuFeatureWindowsUI _menu;
        private readonly RensarenWorldHudUI _hud;

        /// <summary>The COS category (item subType) the quick equip toggle acts on.</summary>
        public string EquippedCosCategory { get; private set; }

        public RensarenCosPetWindowUI(RensarenMenuFeatureWindowsUI menu, RensarenWorldHudUI hud)
        {
            _menu = menu;
            _hud = hud;
        }

        public void SetDiaCuSelectedItemId(int itemId)
        {
            _menu.OpenPetWindowTab(PetTabGau, itemId);
        }

        public void SetSelectedTransportItemId(int itemId)
        {
            _menu.OpenPetWindowTab(0, itemId);
        }

        public void SetEquippedCosCategory(string subType)
        {
            EquippedCosCategory = subType;
        }

        /// <summary>Combat on or off for the attack pet.</summary>
        public void PerformAttackPetToggle()
        {
            RensarenSavedCharacter ch = _hud?.World?.Stats?.CharData;
            RensarenCompanionController comp = _hud?.World?.CompanionCtrl;
            if (ch == null || comp == null) return;
            comp.SetAttackPetCombatEnabled(!ch.petCombatEnabled);
            _menu.RefreshWindow("pet_attack");
        }

        /// <summary>Automatic pickup on or off for the grab pet.</summary>
        public void PerformDiaCuToggle()
        {
            RensarenSavedCharacter ch = _hud?.World?.Stats?.CharData;
            if (ch == null) return;
            ch.petAutoGrabEnabled = !ch.petAutoGrabEnabled;
            RensarenSaveProfileStore.Save();
            _hud.ShowToast(ch.petAutoGrabEnabled ? "Thú nhặt đồ: Đã BẬT tự động nhặt đồ." : "Thú nhặt đồ: Đã TẮT tự động nhặt đồ.", true);
            _menu.RefreshWindow("pet_grab");
        }

        /// <summary>The bar's toggle of a transport: follow the player or hold its place.</summary>
        public void PerformQuickCosEquipToggle()
        {
            _hud?.World?.CompanionCtrl?.ToggleTransportFollow();
            _menu.RefreshWindow("pet_transport");
        }
    }
}

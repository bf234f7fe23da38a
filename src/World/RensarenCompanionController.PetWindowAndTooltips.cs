using System.Text;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>The grab-pet window's commands and the COS HUD tooltip lines.</summary>
    public partial class RensarenCompanionController : MonoBehaviour
    {
        /// <summary>True while a grab pet is summoned.</summary>
        public bool IsPetEnabled => _stats?.CharData != null && _stats.CharData.activeGrabPetItemId > 0;

        /// <summary>Summons the grab pet of this item through the world's summon rules.</summary>
        public void TrySummonCompanionPet(int itemId)
        {
            var ch = _stats?.CharData;
            var def = RensarenWorldDatabase.Instance?.GetItem(itemId);
            if (ch == null || def == null || ch.activeGrabPetItemId == itemId) return;
            RensarenWorldManager.Instance?.ToggleSummonPetOrMount(def);
        }

        /// <summary>Dismisses the summoned grab pet.</summary>
        public void UnsummonCompanionPet()
        {
            var ch = _stats?.CharData;
            var def = ch != null && ch.activeGrabPetItemId > 0 ? RensarenWorldDatabase.Instance?.GetItem(ch.activeGrabPetItemId) : null;
            if (def != null) RensarenWorldManager.Instance?.ToggleSummonPetOrMount(def);
        }

        /// <summary>A grab-pet gesture; "charm" is the only one the window offers.</summary>
        public void PlayActionEffect(string action)
        {
            if (action == "charm") CommandPetCharm(SummonedGrabPetId);
        }

        /// <summary>The attack pet's name with its level.</summary>
        public static string GetCosEquipDisplayName(RensarenGameItemDef def, RensarenSavedCharacter ch)
        {
            return $"{GetPetDisplayName(ch, def)} (Cấp {GetEffectiveAttackPetLevel(ch)})";
        }

        /// <summary>The attack pet's level, HP and combat setting; the hint to open its window is left out while that window is open.</summary>
        public static string GetCosAttackPetInfoLine(RensarenSavedCharacter ch, bool mountWindowOpen)
        {
            if (ch == null) return "";
            var def = RensarenWorldDatabase.Instance?.GetItem(ch.activeAttackPetItemId);
            var st = ComputeAuthenticStats(def, ch.level, ch.petHgp, 28, ch);
            string line = $"Cấp {GetEffectiveAttackPetLevel(ch)} • HP {st.maxHp:N0} • Công {st.phyAtkMin:N0}~{st.phyAtkMax:N0} • "
                + (ch.petCombatEnabled ? "Đang chiến đấu" : "Không chiến đấu");
            return mountWindowOpen ? line : line + "\nNhấp để mở cửa sổ Thú chiến đấu.";
        }

        /// <summary>Wraps a description at word breaks into lines of at most width characters; empty text gives the fallback.</summary>
        public static string FormatDescriptionWrapped(string text, int width, string fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            var sb = new StringBuilder();
            int lineLen = 0;
            foreach (string word in text.Split(' '))
            {
                if (word.Length == 0) continue;
                if (lineLen > 0 && lineLen + 1 + word.Length > width)
                {
                    sb.Append('\n');
                    lineLen = 0;
                }
                else if (lineLen > 0)
                {
                    sb.Append(' ');
                    lineLen++;
                }
                sb.Append(word);
                lineLen += word.Length;
            }
            return sb.ToString();
        }
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    /// <summary>World-manager entry points the windows call: saving, reverse return, travel, crafting and party checks.</summary>
    public partial class RensarenWorldManager : MonoBehaviour
    {
        /// <summary>The player's controller, as the action window reaches it.</summary>
        public RensarenPlayerController Player => PlayerCtrl;

        /// <summary>The bag the job window hands to the transport-cargo sync.</summary>
        public List<RensarenInvItemEntry> Inventory => Stats?.CharData?.inventory;

        /// <summary>Saves the character now (buffs included), as the windows do after a change.</summary>
        public void RequestManualSave()
        {
            Stats?.PersistCharacter();
        }

        /// <summary>A party member's attack: the player is in an active party when attacking this monster.</summary>
        public bool IsPlayerPartyAttackParticipant(RensarenMonsterAI mob)
        {
            RensarenMenuFeatureWindowsUI menu = Hud?.Windows?.MenuFeatures;
            return mob != null && menu != null && menu.HasActiveParty;
        }

        /// <summary>Moves to another area after its fee was paid; spawnPoint -1 is the area's own spawn.</summary>
        public void SetLocation(int cityId, int spawnPoint)
        {
            TeleportToCity(cityId);
        }

        /// <summary>The crafting window (key A).</summary>
        public void ToggleCraft()
        {
            Hud?.Windows?.MenuFeatures?.Toggle("making");
        }

        /// <summary>
        /// Starts a reverse-return cast from the reverse-return window. The position belongs to the
        /// last return point, the last death point or a bookmark, whose city is used; any other
        /// point is in the current area. toPosition false goes to the nearest monster cluster.
        /// </summary>
        public bool UseReverseReturn(bool toPosition, Vector3 pos)
        {
            var ch = Stats?.CharData;
            if (ch == null) return false;
            int cityId = CurrentCity != null ? CurrentCity.id : 0;
            string label = null;
            if (ch.lastReturnCityId > 0 && SamePoint(pos, ch.lastReturnX, ch.lastReturnY, ch.lastReturnZ))
            {
                cityId = ch.lastReturnCityId;
                label = "Điểm hồi thành gần nhất";
            }
            else if (ch.lastDeathCityId > 0 && SamePoint(pos, ch.lastDeathX, ch.lastDeathY, ch.lastDeathZ))
            {
                cityId = ch.lastDeathCityId;
                label = "Vị trí vừa tử trận";
            }
            else if (ch.reverseBookmarks != null)
            {
                var bm = ch.reverseBookmarks.Find(b => b != null && SamePoint(pos, b.x, b.y, b.z));
                if (bm != null)
                {
                    cityId = bm.cityId;
                    label = bm.name;
                }
            }
            return BeginReverseReturnCast(-1, 0, cityId, pos, label, !toPosition);
        }

        static bool SamePoint(Vector3 p, float x, float y, float z)
        {
            return Mathf.Abs(p.x - x) < 0.5f && Mathf.Abs(p.y - y) < 0.5f && Mathf.Abs(p.z - z) < 0.5f;
        }

        /// <summary>
        /// Reverse return to a map point: the scrolls left after this one when the cast starts,
        /// -1000 without a scroll, or minus the required level when the character is below it.
        /// </summary>
        public int TryReverseReturnInventory(int pointId)
        {
            var ch = Stats?.CharData;
            var pt = RensarenWorldDatabase.Instance?.ReverseReturnPoints?.Find(p => p != null && p.id == pointId);
            if (ch == null || pt == null) return -1000;
            if (pt.minLevel > 0 && ch.level < pt.minLevel) return -pt.minLevel;
            int scrolls = 0;
            foreach (var e in ch.inventory)
            {
                var d = e != null && e.count > 0 ? RensarenWorldDatabase.Instance.GetItem(e.itemId) : null;
                if (d != null && (d.subType == "reverse_return" || (d.code != null && d.code.IndexOf("REVERSE_RETURN", StringComparison.OrdinalIgnoreCase) >= 0)))
                    scrolls += e.count;
            }
            if (scrolls <= 0) return -1000;
            return BeginReverseReturnCast(-1, 0, pt.cityId, new Vector3(pt.worldX, pt.worldY, pt.worldZ), pt.name) ? scrolls - 1 : -1000;
        }
    }
}

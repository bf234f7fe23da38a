using System;
using RENSAREN.Core;
using UnityEngine;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>Animator on the player root that the action window sets emote parameters on.</summary>
        public Animator Animator => TryGetComponent(out Animator animator) ? animator : gameObject.AddComponent<Animator>();

        /// <summary>Time the last social emote started.</summary>
        public float SocialEmoteStartedAt { get; private set; } = -1f;

        public void MarkSocialEmoteStarted()
        {
            SocialEmoteStartedAt = Time.time;
        }

        /// <summary>
        /// Inventory index of the potion the auto-pot uses: the item chosen in the settings when the
        /// bag holds it, else the matching item with the highest score (the first match when no
        /// score is given); -1 when nothing matches.
        /// </summary>
        private int FindPotionIndex(int preferredItemId, Func<RensarenGameItemDef, bool> match, Func<RensarenGameItemDef, float> score = null)
        {
            var inv = Stats?.CharData?.inventory;
            var wdb = RensarenWorldDatabase.Instance;
            if (inv == null || wdb == null) return -1;
            if (preferredItemId > 0)
            {
                int chosen = inv.FindIndex(e => e != null && e.itemId == preferredItemId && e.count > 0);
                if (chosen >= 0) return chosen;
            }
            int best = -1;
            float bestScore = float.MinValue;
            for (int i = 0; i < inv.Count; i++)
            {
                if (inv[i] == null || inv[i].count <= 0) continue;
                var def = wdb.GetItem(inv[i].itemId);
                if (def == null || !match(def)) continue;
                float s = score != null ? score(def) : 0f;
                if (best < 0 || s > bestScore)
                {
                    best = i;
                    bestScore = s;
                }
            }
            return best;
        }

        /// <summary>
        /// Auto-buy of one preset: the chosen item (or the level default when none is chosen) is
        /// bought from the remote store in one batch once the bag holds fewer than minStock.
        /// </summary>
        private bool TryCheckoutPresetBatch(int presetItemId, int defaultItemId, int minStock, int batchQty)
        {
            var wm = RensarenWorldManager.Instance;
            var inv = Stats?.CharData?.inventory;
            int itemId = presetItemId > 0 ? presetItemId : defaultItemId;
            if (wm == null || inv == null || itemId <= 0) return false;
            int have = 0;
            foreach (var e in inv)
                if (e != null && e.itemId == itemId) have += e.count;
            if (have >= minStock) return false;
            return wm.BuyRemoteItem(itemId, batchQty);
        }
    }
}

/*
 * Picks a price text colour for a gold amount by magnitude tier, with higher amounts getting
 * distinct colours.
 */
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        private static Color GetAuthenticGoldPriceColor(long gold)
        {
            // Thresholds are checked from largest down, so the first match wins: 2,500,000 fails
            // here and takes the next tier.
            if (gold >= 10000000L) return new Color(1f, 0.62f, 0.88f, 1f);
            if (gold >= 1000000L) return new Color(1f, 0.72f, 0.34f, 1f);
            if (gold >= 100000L) return new Color(1f, 0.94f, 0.46f, 1f);
            // Anything below 100,000, including zero and negative amounts, falls through to this
            // default.
            return new Color(0.95f, 0.96f, 0.98f, 1f);
        }
    }
}

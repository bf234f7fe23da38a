/*
 * Holds process-wide gameplay multipliers that start at built-in defaults and are replaced as a
 * set whenever a rates DTO is applied. FetchFromVpsCoroutine downloads server_rates.json from a
 * base URL, parses it with JsonUtility and passes the result to ApplyDto. ApplyDto runs every
 * float through ClampRate, trims the banner text, records whether the values came from the server
 * and then raises OnRatesUpdated. The coroutine has to be started by a MonoBehaviour, and a
 * failure at any step leaves the previous values in place.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace RENSAREN.Core
{
    /// <summary>
    /// Server-wide rates from the VPS server_rates.json (same for every player).
    /// </summary>
    public static class RensarenServerRates
    {
        public static float ExpRate { get; private set; } = 1f;
        public static float SpRate { get; private set; } = 1f;
        public static float GoldDropRate { get; private set; } = 1f;
        /// <summary>
        /// Gold amount defaults to 0.55 rather than 1, and ApplyDto falls back to the same 0.55
        /// when the incoming field is invalid.
        /// </summary>
        public static float GoldAmountRate { get; private set; } = 0.55f;
        public static float EquipDropRate { get; private set; } = 1f;
        public static float SealDropRate { get; private set; } = 1f;
        public static float PotionDropRate { get; private set; } = 1f;
        public static float AlchemyDropRate { get; private set; } = 1f;
        public static float ElixirDropRate { get; private set; } = 1f;
        public static float StoneDropRate { get; private set; } = 1f;
        public static string EventBanner { get; private set; } = "";
        /// <summary>
        /// Stays false until ApplyDto runs, then takes the fromVps argument, so a later ApplyDto
        /// call with false sets it back to false.
        /// </summary>
        public static bool LoadedFromVps { get; private set; }

        /// <summary>
        /// Raised once per successful ApplyDto, after every property has been written, so listeners
        /// read a complete and consistent set.
        /// </summary>
        public static event Action OnRatesUpdated;

        private static float ClampRate(float v, float fallback)
        {
            // Zero, negative, NaN and infinite values all take the fallback. Valid values are held
            // to 0.05–50, so 120 becomes 50 and 0.01 becomes 0.05.
            if (float.IsNaN(v) || float.IsInfinity(v) || v <= 0f) return fallback;
            return Mathf.Clamp(v, 0.05f, 50f);
        }

        public static void ApplyDto(RensarenServerRatesDto dto, bool fromVps)
        {
            if (dto == null) return;
            ExpRate = ClampRate(dto.expRate, 1f);
            SpRate = ClampRate(dto.spRate, 1f);
            GoldDropRate = ClampRate(dto.goldDropRate, 1f);
            GoldAmountRate = ClampRate(dto.goldAmountRate, 0.55f);
            EquipDropRate = ClampRate(dto.equipDropRate, 1f);
            SealDropRate = ClampRate(dto.sealDropRate, 1f);
            PotionDropRate = ClampRate(dto.potionDropRate, 1f);
            AlchemyDropRate = ClampRate(dto.alchemyDropRate, 1f);
            ElixirDropRate = ClampRate(dto.elixirDropRate, 1f);
            StoneDropRate = ClampRate(dto.stoneDropRate, 1f);
            EventBanner = (dto.eventBanner ?? "").Trim();
            LoadedFromVps = fromVps;
            OnRatesUpdated?.Invoke();
        }

        public static IEnumerator FetchFromVpsCoroutine(string patchBaseUrl, int timeoutSec = 8)
        {
            if (string.IsNullOrWhiteSpace(patchBaseUrl)) yield break;
            var url0 = patchBaseUrl.ToLowerInvariant();
            // Returns without sending a request when the lower-cased URL contains either of these
            // host names.
            if (url0.Contains("your-vps-domain.com") || url0.Contains("example.com")) yield break;
            if (!url0.StartsWith("http://") && !url0.StartsWith("https://")) yield break;
            // Trailing slashes are trimmed so the path has a single separator. The Unix-seconds
            // query value makes each request URL different, so a cache is not hit for an older
            // copy of the file.
            string url = $"{patchBaseUrl.TrimEnd('/')}/server_rates.json?t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
            using (var req = UnityWebRequest.Get(url))
            {
                // The caller's timeout is held to 4–20 seconds; UnityWebRequest.timeout is
                // measured in seconds.
                req.timeout = Mathf.Clamp(timeoutSec, 4, 20);
                req.SetRequestHeader("Cache-Control", "no-cache");
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                    yield break;
                string raw = req.downloadHandler?.text ?? "";
                // Strips a leading UTF-8 byte order mark and surrounding whitespace so the text
                // handed to JsonUtility starts with the JSON itself.
                raw = raw.TrimStart('\uFEFF').Trim();
                if (string.IsNullOrWhiteSpace(raw)) yield break;
                // Malformed JSON throws inside FromJson; the catch logs a warning and the current
                // rates stay unchanged.
                try
                {
                    var dto = JsonUtility.FromJson<RensarenServerRatesDto>(raw);
                    if (dto != null)
                    {
                        ApplyDto(dto, true);
                        Debug.Log($"[RensarenServerRates] Synced from VPS: EXP={ExpRate:F2}x SP={SpRate:F2}x GoldDrop={GoldDropRate:F2}x EquipDrop={EquipDropRate:F2}x SealDrop={SealDropRate:F2}x Elixir={ElixirDropRate:F2}x");
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[RensarenServerRates] Failed parsing server_rates.json: " + e.Message);
                }
            }
        }
    }
}

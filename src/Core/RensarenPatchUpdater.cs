using System.IO;
using UnityEngine;

namespace RENSAREN.Core
{
    /// <summary>
    /// Patch settings and the local bundle markers. The config is read from patch_config.json in
    /// the data folder when the player put one there, else from the copy shipped in Resources,
    /// whose empty gameServerApiUrl keeps the client in its own local mode.
    /// </summary>
    public static class RensarenPatchUpdater
    {
        public const string ConfigFileName = "patch_config.json";

        public static RensarenPatchConfig LoadConfig()
        {
            string path = Path.Combine(Application.persistentDataPath, ConfigFileName);
            string json = File.Exists(path) ? File.ReadAllText(path) : Resources.Load<TextAsset>("RENSAREN/patch_config")?.text;
            RensarenPatchConfig cfg = string.IsNullOrWhiteSpace(json) ? null : JsonUtility.FromJson<RensarenPatchConfig>(json);
            return cfg ?? new RensarenPatchConfig();
        }

        public static string ResolveEffectiveGameApiUrl(RensarenPatchConfig cfg)
        {
            return (cfg?.gameServerApiUrl ?? "").Trim();
        }

        /// <summary>
        /// Writes the "&lt;file&gt;.lz4ok" marker that RensarenAssetCatalog.IsUnityFsFastLz4File
        /// looks for, so a recompressed bundle is not recompressed again.
        /// </summary>
        public static void MarkBundleLocallyOptimizedLz4(string bundleName, string bundlePath)
        {
            File.WriteAllText(bundlePath + ".lz4ok", bundleName ?? "");
        }
    }
}

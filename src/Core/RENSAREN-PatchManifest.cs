using System.Collections.Generic;

namespace RENSAREN.Core
{
    /// <summary>
    /// Plain serializable settings with field initializers, so a missing key in loaded data keeps
    /// the default shown here rather than null.
    /// </summary>
    [System.Serializable]
    public class RensarenPatchConfig
    {
        public bool enabled = true;

        /// <summary>CDN / file host base (files = baseUrl + manifest paths)</summary>
        public string patchBaseUrl = "";

        /// <summary>Patch web / game host, e.g. http://127.0.0.1:7780 — phase patch download comes from here (manifest + files).</summary>
        public string gameServerApiUrl = "";

        public bool allowOfflineFallback = true;
        public int connectTimeoutSec = 12;
        public int maxRetriesPerFile = 3;

        /// <summary>
        /// Per-platform installer links; an empty string means none is set.
        /// </summary>
        public string clientDownloadUrlAndroid = "";
        public string clientDownloadUrlWindows = "";
        public string clientDownloadUrlIos = "";
    }

    [System.Serializable]
    public class RensarenPatchFileEntry
    {
        /// <summary>Relative path, e.g. Data/Data_000.pk2 (all res at repo / StreamingAssets root)</summary>
        public string path;
        public string category;
        public long size;
        /// <summary>SHA256 hex (64 chars), lowercase.</summary>
        public string sha256;
    }

    [System.Serializable]
    public class RensarenPatchManifest
    {
        public string platform;
        public string patchVersion;
        public string minClientVersion;
        public string clientDownloadUrl;
        public string releaseNotes;
        public long totalBytes;
        /// <summary>
        /// Initialized so an empty manifest yields zero files instead of a null list.
        /// </summary>
        public List<RensarenPatchFileEntry> files = new List<RensarenPatchFileEntry>();
    }

    [System.Serializable]
    public class RensarenLocalPatchState
    {
        public string patchVersion = "";
        /// <summary>
        /// Entries here record files already checked for patchVersion; when the installed version
        /// differs from a new manifest, this list does not describe the current files.
        /// </summary>
        public List<RensarenPatchFileEntry> verifiedFiles = new List<RensarenPatchFileEntry>();
    }
}

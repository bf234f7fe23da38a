using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace RENSAREN.Core
{
    /// <summary>
    /// Scene-wide lookup from RENSAREN original asset paths to Unity prefabs / sprites / clips configured in the Inspector.
    /// </summary>
    public class RensarenAssetCatalog : ScriptableObject
    {
        // ------------------------------------------------------------------
        // LZ4 "fast-load" promotion for user bundles
        // ------------------------------------------------------------------
        // Bundles that are not yet in a load-fast layout are recompressed once
        // to BuildCompression.LZ4Runtime into persistentDataPath, so later
        // loads skip the slow decompression.
        //
        // The bootstrap bundles listed in KnownAlreadyLz4Bundles are never
        // promoted.
        private sealed class PendingLz4Upgrade
        {
            /// <summary>
            /// Requested bundle name; it is the key in _pendingLz4Upgrades and also the file name
            /// of dstPath under PersistentBundleRootDir.
            /// </summary>
            public string bundleName;
            /// <summary>
            /// Path the recompression reads, as picked by TryResolveBundlePath; when a patched copy
            /// already exists this is the same file as dstPath.
            /// </summary>
            public string srcPath;
            public string dstPath;
            /// <summary>
            /// dstPath plus ".lz4tmp"; the recompressed output is written here and only moved onto
            /// dstPath after a successful, non-empty write, so a partly written result never sits
            /// at the path loads resolve to.
            /// </summary>
            public string tmpPath;
            /// <summary>
            /// Recompression operation polled through isDone and progress; the wait loops treat a
            /// job whose op is null as already done.
            /// </summary>
            public AssetBundleRecompressOperation op;
            /// <summary>
            /// Set once by FinalizeLz4UpgradeIfDone so that several coroutines waiting on the same
            /// job do not move or delete the files twice.
            /// </summary>
            public bool finalized;
        }

        // Bundles that are skipped by the LZ4 promotion.
        private static readonly HashSet<string> KnownAlreadyLz4Bundles = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "RensarenBundles",
            "ui_outer",
            "ui_hud",
            "ui_maps",
            "tex_prim",
            "tex_map_shared",
            "models_chars_ch",
            "models_chars_eu",
            "audio_sfx",
            "audio_music",
            "mob_hd_extras",
        };

        /// <summary>
        /// Cheap header probe to decide whether a UnityFS bundle can be loaded
        /// as it is, without promotion.
        /// Returns true when the file looks already-fast, looks unrecognised or
        /// cannot be read.
        /// </summary>
        public static bool IsUnityFsFastLz4File(string filePath)
        {
            // A null, empty or missing path counts as fast, so StartOrGetLz4Upgrade skips
            // promotion rather than trying to recompress something it cannot read.
            if (string.IsNullOrEmpty(filePath) || !System.IO.File.Exists(filePath)) return true;
            // Cheap sentinel: marker file alongside the cached target means
            // we already promoted this bundle on a previous run.
            if (System.IO.File.Exists(filePath + ".lz4ok")) return true;

            // Best-effort header probe: read up to 128 B once, parse the
            // signature, skip the two null-terminated version strings and the
            // size fields, then read the big-endian flags word.
            try
            {
                // FileShare.ReadWrite lets the probe open a file that another handle already holds
                // open.
                using (var fs = new System.IO.FileStream(
                    filePath, System.IO.FileMode.Open,
                    System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    // A file under 48 bytes, or a read returning under 40 bytes, is too short for
                    // the fields parsed below and is treated as fast.
                    if (fs.Length < 48) return true;
                    byte[] buf = new byte[128];
                    int n = fs.Read(buf, 0, buf.Length);
                    if (n < 40) return true;
                    // Bytes 0 to 7 must be the ASCII signature followed by a zero byte; anything
                    // else returns true below.
                    bool sig = buf[0] == (byte)'U' && buf[1] == (byte)'n' && buf[2] == (byte)'i' &&
                               buf[3] == (byte)'t' && buf[4] == (byte)'y' && buf[5] == (byte)'F' &&
                               buf[6] == (byte)'S' && buf[7] == 0;
                    if (!sig) return true; // not a UnityFS bundle we know
                    // Offset 12 lies past the 8-byte signature and a 4-byte field. Worked example:
                    // if the two skipped strings take 6 and 13 bytes including their terminators,
                    // p ends at 12 + 6 + 13 + 16 = 47, and the flags word is read from bytes 47 to
                    // 50, which needs at least 51 bytes read.
                    int p = 12;
                    while (p < n && buf[p] != 0) p++;   // unityVersion
                    p++;                                 // skip \0
                    while (p < n && buf[p] != 0) p++;   // unityRevision
                    p++;
                    p += 16;                             // size + compressedSize + uncompressedSize
                    // If a string has no terminator within the bytes read, p runs past n and this
                    // check returns true instead of reading outside the buffer.
                    if (p + 4 > n) return true;
                    // Big-endian assembly: buf[p] becomes the most significant byte, so bytes 00
                    // 00 00 80 give flags 0x80.
                    uint flags = (uint)((buf[p] << 24) | (buf[p + 1] << 16) |
                                        (buf[p + 2] << 8) | buf[p + 3]);
                    // Bit 0x80 of the flags word marks a bundle treated as load-fast.
                    return (flags & 0x80u) != 0;
                }
            }
            catch
            {
                // If we cannot tell, skip the recompress.
                return true;
            }
        }
        // ------------------------------------------------------------------
        // Native UI (menus / HUD / in-game overlays)
        // ------------------------------------------------------------------
        [Header("Shared shaders (editor references so RENSAREN/* survive URP stripping)")]
        [Tooltip("Drag Assets/RENSAREN/Shaders/RensarenTerrainURP (and friends) here — not just via Graphics settings, or IL2CPP drops the shaders.")]
        public List<Material> shaderKeepMats = new List<Material>();

        /// <summary>
        /// EnsureBuilt copies only entries whose sprite is set into _spriteMap under the normalized
        /// key; when two entries normalize to the same key, the later one wins.
        /// </summary>
        [Tooltip("These Textures are included in the IL2CPP/runtime build (not StreamingAssets). Editor UI + RensarenNativeUi both read this list.")]
        public List<RensarenSpriteEntry> uiSprites = new List<RensarenSpriteEntry>();

        // ------------------------------------------------------------------
        // Audio
        // ------------------------------------------------------------------
        [Tooltip("AudioClips compiled from .wav/.mp3 (keys like \"ui_ok.wav\").")]
        public List<RensarenAudioEntry> sfxClips = new List<RensarenAudioEntry>();

        /// <summary>
        /// GetSfx and GetMusic normalize only the file name of the requested path, so entries in
        /// sfxClips and musicClips match only when their key is a bare file name such as
        /// "ui_ok.wav".
        /// </summary>
        [Tooltip("Long-form music clips (e.g. back_Login.ogg).")]
        public List<RensarenAudioEntry> musicClips = new List<RensarenAudioEntry>();

        // ------------------------------------------------------------------
        // 3D prefabs
        // ------------------------------------------------------------------
        [Tooltip("3D prefabs for player characters / NPCs / mobs (auto-populated by Tools > RENSAREN > Build Asset Catalog).")]
        public List<RensarenPrefabEntry> modelPrefabs = new List<RensarenPrefabEntry>();

        /// <summary>
        /// Entries here are served directly by GetMapPrefab and GetMapPrefabAsync under the
        /// normalized cluster name, before any bundle is consulted.
        /// </summary>
        [Tooltip("3D prefabs for terrain / parts / buildings (auto-populated by Tools > RENSAREN > Build Asset Catalog).")]
        public List<RensarenPrefabEntry> mapPrefabs = new List<RensarenPrefabEntry>();

        /// <summary>
        /// GetFxPrefab reads only this list; effects have no bundle index.
        /// </summary>
        [Tooltip("Particle / effect prefabs from .efc / .eft.")]
        public List<RensarenPrefabEntry> fxPrefabs = new List<RensarenPrefabEntry>();

        [Header("Cursors (procedural if left empty)")]
        public Texture2D cursorTex;
        public Texture2D cursorMoveTex;
        public Texture2D cursorAttackTex;
        public Texture2D cursorTalkTex;
        public Texture2D cursorHandTex;

        [Header("Sky and selection")]
        public Texture2D skyCloudTex;
        public Texture2D skyMoonTex;
        public Texture2D skyGlowTex;
        public Material selectionRingMat;
        public Material skyboxMat;

        [Header("Fonts — assign in Inspector (Tools > RENSAREN > Import UI Fonts…) so TMP does not use placeholders")]
        [Tooltip("System font for English / digits (Arial Bold on Windows). Required for GameOverText and other TMP UI.")]
        public Font englishFont;
        [Tooltip("Default UI text font (e.g. MS Gothic for CJK samples).")]
        public Font defaultFont;

        // ------------------------------------------------------------------
        // Bundle-backed indexes (populated by Tools > RENSAREN > Build Resource Bundles…)
        // ------------------------------------------------------------------
        // Editor builds may still use compiled asset lists above. Player builds load
        // these bundles read-only via AssetBundle.LoadFromFile / LoadFromFileAsync.
        [Header("Bundles (optional, populated by Tools > RENSAREN > Build Resource Bundles)")]
        public bool useAssetBundles;

        /// <summary>
        /// EnsureBuilt indexes these rows by normalized key into _uiIdx; LoadFromIndex then opens
        /// entry.bundle and loads entry.assetPath from it. Rows with an empty key are skipped.
        /// </summary>
        [Tooltip("Sprite assets per UI bundle: key = original .ddj / .png path, value = bundle + Unity asset path.")]
        public List<RensarenBundleIndexEntry> uiBundleIndex = new List<RensarenBundleIndexEntry>();

        [Tooltip("AudioClip asset paths (.wav), grouped by Resources/RensarenBundles/audio_sfx.")]
        public List<RensarenBundleIndexEntry> sfxBundleIndex = new List<RensarenBundleIndexEntry>();

        [Tooltip("Long-form music asset paths (.ogg), grouped by Resources/RensarenBundles/audio_music.")]
        public List<RensarenBundleIndexEntry> musicBundleIndex = new List<RensarenBundleIndexEntry>();

        [Tooltip("Optional .bsr / .obj prefab asset paths, grouped by Resources/RensarenBundles/models_*.")]
        public List<RensarenBundleIndexEntry> modelBundleIndex = new List<RensarenBundleIndexEntry>();

        /// <summary>
        /// Keys are normalized like the cluster names passed to GetMapBundleName, GetMapPrefab and
        /// GetMapPrefabAsync, so case and slashes do not matter.
        /// </summary>
        [Tooltip("Editor MapSim: serverCluster (no extension, lower-case) -> Resources/RensarenBundles/maps_* catalog row.")]
        public List<RensarenBundleIndexEntry> mapBundleIndex = new List<RensarenBundleIndexEntry>();

        /// <summary>
        /// Caches of resolved assets, created by EnsureBuilt; _spriteMap being null is the signal
        /// that nothing is built yet. Besides Inspector entries they also hold assets loaded from
        /// bundles, and a null stored for an indexed key is returned as it is, without a new load.
        /// </summary>
        [NonSerialized] Dictionary<string, Sprite> _spriteMap;
        [NonSerialized] Dictionary<string, AudioClip> _sfxMap;
        [NonSerialized] Dictionary<string, AudioClip> _musicMap;
        [NonSerialized] Dictionary<string, GameObject> _modelMap;
        [NonSerialized] Dictionary<string, GameObject> _mapMap;
        [NonSerialized] Dictionary<string, GameObject> _fxMap;

        /// <summary>
        /// Normalized-key views over the bundle index lists; when keys collide, the later row wins.
        /// </summary>
        [NonSerialized] Dictionary<string, RensarenBundleIndexEntry> _uiIdx;
        [NonSerialized] Dictionary<string, RensarenBundleIndexEntry> _sfxIdx;
        [NonSerialized] Dictionary<string, RensarenBundleIndexEntry> _musicIdx;
        [NonSerialized] Dictionary<string, RensarenBundleIndexEntry> _modelIdx;
        [NonSerialized] Dictionary<string, RensarenBundleIndexEntry> _mapIdx;

        // -----------------------------------------------------------------------
        // Path resolver — every bundle lookup goes through this single chokepoint.
        // -----------------------------------------------------------------------
        // Bundle replacements can be placed in
        // Application.persistentDataPath/RensarenBundles/. This resolver gives
        // persistentDataPath precedence (patched content wins) while also
        // accepting the built-in StreamingAssets copy when no patched copy is
        // present yet.
        //
        // Returns the path strings the caller passes into File.Exists /
        // AssetBundle.LoadFromFileAsync / RecompressAssetBundleAsync etc. The
        // resolved path is a plain string (not a Uri) so it plays well with
        // File.Exists on every Unity platform.
        public static string PersistentBundleRootDir
        {
            // Patched bundles and LZ4 promotion output both live under this root, which
            // TryResolveBundlePath checks first.
            get { return System.IO.Path.Combine(Application.persistentDataPath, "RensarenBundles"); }
        }
        public static string StreamingBundleRootDir
        {
            get { return System.IO.Path.Combine(Application.streamingAssetsPath, "RensarenBundles"); }
        }

        // Returns the StreamingAssets root (the baseline used when no patched
        // copy is present).
        private static string BundleRootDir { get { return StreamingBundleRootDir; } }

        /// <summary>
        /// Example: for "ui_hud" it checks persistentDataPath/RensarenBundles/ui_hud, then
        /// streamingAssetsPath/RensarenBundles/ui_hud. If neither exists it returns false but still
        /// hands back the StreamingAssets path for warning text; for an empty name the path is
        /// null.
        /// </summary>
        private static bool TryResolveBundlePath(string bundleName, out string resolvedPath)
        {
            if (string.IsNullOrEmpty(bundleName))
            {
                resolvedPath = null;
                return false;
            }
            string patched = System.IO.Path.Combine(PersistentBundleRootDir, bundleName);
            if (System.IO.File.Exists(patched))
            {
                resolvedPath = patched;
                return true;
            }
            string baseline = System.IO.Path.Combine(StreamingBundleRootDir, bundleName);
            if (System.IO.File.Exists(baseline))
            {
                resolvedPath = baseline;
                return true;
            }
            // We still surface the StreamingAssets path so the warning text
            // points at the canonical bundle layout.
            resolvedPath = baseline;
            return false;
        }

        /// <summary>
        /// Open bundles by name, case-insensitive. Synchronous loads and PumpPendingAsyncBundles
        /// fill it, and every load path checks it before opening a file.
        /// </summary>
        [NonSerialized] Dictionary<string, AssetBundle> _loadedBundles;
        /// <summary>
        /// In-flight LoadFromFileAsync requests by bundle name; StartOrGetAsyncBundle and
        /// JoinOrLoadBundleSync join these rather than opening the same file a second time.
        /// </summary>
        [NonSerialized] Dictionary<string, AssetBundleCreateRequest> _pendingAsyncBundles;
        [NonSerialized] Dictionary<string, PendingLz4Upgrade> _pendingLz4Upgrades;
        /// <summary>
        /// PumpPendingAsyncBundles collects finished keys here and removes them after the loop,
        /// since a dictionary cannot be changed while it is being enumerated.
        /// </summary>
        [NonSerialized] List<string> _completedAsyncScratch;
        [NonSerialized] AssetBundle _manifestBundle;
        [NonSerialized] AssetBundleManifest _manifest;
        /// <summary>
        /// Set on the first manifest attempt whether or not it succeeds; only ResetAfterPatchUpdate
        /// clears it, so a failed load is not retried before then.
        /// </summary>
        [NonSerialized] bool _manifestTried;
        /// <summary>
        /// Bundle names that have already produced a warning, so each missing or failing bundle is
        /// logged once per build.
        /// </summary>
        [NonSerialized] HashSet<string> _missingBundleWarned;
        /// <summary>
        /// Shader name to Shader object used by RebindMaterialShader; built from shaderKeepMats and
        /// Shader.Find in EnsureBuilt.
        /// </summary>
        [NonSerialized] Dictionary<string, Shader> _playerShaders;
        /// <summary>
        /// Materials RebindMaterialShader has already handled; created fresh by each EnsureBuilt,
        /// so a reset lets every material be handled again.
        /// </summary>
        [NonSerialized] HashSet<Material> _reboundMaterials;
        /// <summary>
        /// Reused buffers for RebindPlayerShaders, cleared before and after each call.
        /// </summary>
        [NonSerialized] List<Renderer> _rebindRendScratch;
        [NonSerialized] List<Material> _rebindMatScratch;

        /// <summary>Bundle name holding a map cluster, or null when the cluster is not indexed.</summary>
        public string GetMapBundleName(string clusterName)
        {
            // The cluster name is normalized, so "Maps\\Town" and "maps/town" find the same row;
            // an unknown cluster or a row with a null entry gives null.
            if (string.IsNullOrEmpty(clusterName)) return null;
            EnsureBuilt();
            RensarenBundleIndexEntry e;
            if (_mapIdx != null && _mapIdx.TryGetValue(NormalizeKey(clusterName), out e) && e != null)
                return e.bundle;
            return null;
        }

        /// <summary>Bundle name holding a model, or null when the model is not indexed.</summary>
        public string GetModelBundleName(string bsrKey)
        {
            if (string.IsNullOrEmpty(bsrKey)) return null;
            EnsureBuilt();
            RensarenBundleIndexEntry e;
            if (_modelIdx != null && _modelIdx.TryGetValue(NormalizeKey(bsrKey), out e) && e != null)
                return e.bundle;
            return null;
        }

        /// <summary>
        /// Tries the manifest at most once per build, so a false result stays false until
        /// ResetAfterPatchUpdate clears _manifestTried.
        /// </summary>
        public bool HasAnyBundleManifest()
        {
            EnsureBuilt();
            EnsureManifestLoaded();
            return _manifest != null;
        }

        /// <summary>Unload every open bundle and clear the caches so patched bundles are read from disk again.</summary>
        public void ResetAfterPatchUpdate()
        {
            // Unload(false) closes the bundle files but keeps any assets already loaded from them
            // alive for objects still using them.
            if (_loadedBundles != null)
            {
                foreach (var kv in _loadedBundles)
                {
                    if (kv.Value == null) continue;
                    try { kv.Value.Unload(false); } catch { }
                }
                _loadedBundles.Clear();
            }
            if (_mobExtrasBundle != null)
            {
                try { _mobExtrasBundle.Unload(false); } catch { }
                _mobExtrasBundle = null;
            }
            // Clearing the flag lets the next GetMobExtraTexture call open mob_hd_extras again,
            // now from whichever path resolves after the patch.
            _mobExtrasTried = false;
            _mobExtraTexCache?.Clear();
            if (_manifestBundle != null)
            {
                try { _manifestBundle.Unload(false); } catch { }
                _manifestBundle = null;
            }
            _manifest = null;
            _manifestTried = false;
            // Lets bundles that were missing before the patch warn again if they are still
            // missing.
            _missingBundleWarned?.Clear();
            // The maps are cleared and then rebuilt from the inspector lists; in-flight async
            // opens and promotions are carried over into the rebuilt state.
            _spriteMap?.Clear();
            _sfxMap?.Clear();
            _musicMap?.Clear();
            _modelMap?.Clear();
            _mapMap?.Clear();
            _fxMap?.Clear();
            // EnsureBuilt below replaces these dictionaries with empty ones, so the references are
            // held here and put back afterwards.
            var keepAsync = _pendingAsyncBundles;
            var keepLz4 = _pendingLz4Upgrades;
            // Nulling _spriteMap is what makes EnsureBuilt rebuild; the rebuild also creates fresh
            // _loadedBundles, index maps, warning set, rebound-material set and shader cache.
            _spriteMap = null;
            EnsureBuilt();
            // Restoring the old dictionaries means requests started before the reset are still
            // memoized by the next PumpPendingAsyncBundles call.
            if (keepAsync != null) _pendingAsyncBundles = keepAsync;
            if (keepLz4 != null) _pendingLz4Upgrades = keepLz4;
        }

        // ------------------------------------------------------------------
        // Extra mob textures
        // ------------------------------------------------------------------
        // Extras (wings, buddy hair, ...) live in mob_hd_extras and load
        // synchronously on demand, with a Resources/RENSAREN/ fallback.
        [NonSerialized] AssetBundle _mobExtrasBundle;
        [NonSerialized] bool _mobExtrasTried;
        [NonSerialized] Dictionary<string, Texture2D> _mobExtraTexCache;

        /// <summary>Resolve a 100%-res extra mob texture (e.g. eu_buddy_hair_807, wing_m_can …).</summary>
        public Texture2D GetMobExtraTexture(string subFolder, string assetName)
        {
            // A null or empty argument returns null at once and leaves the cache untouched.
            if (string.IsNullOrEmpty(subFolder) || string.IsNullOrEmpty(assetName)) return null;
            EnsureBuilt();
            if (_mobExtraTexCache == null)
                _mobExtraTexCache = new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

            // The cache key is not normalized, but the dictionary is case-insensitive. Both hits
            // and misses are stored, so a texture that was null once stays null until
            // ResetAfterPatchUpdate clears the cache.
            string key = subFolder + "/" + assetName;
            Texture2D cached;
            if (_mobExtraTexCache.TryGetValue(key, out cached)) return cached;

            Texture2D tex = null;
            if (useAssetBundles)
            {
                // The bundle is opened at most once per reset; if that fails, later calls go
                // straight to the Resources fallback.
                if (!_mobExtrasTried)
                {
                    _mobExtrasTried = true;
                    string bpath;
                    if (TryResolveBundlePath("mob_hd_extras", out bpath))
                        _mobExtrasBundle = AssetBundle.LoadFromFile(bpath);
                }
                if (_mobExtrasBundle != null)
                {
                    // The lookup tries the full asset path inside the bundle first, for example
                    // "Assets/Resources/RENSAREN/wings/wing_m_can.png", and then the bare asset
                    // name.
                    string bundlePath = "Assets/Resources/RENSAREN/" + subFolder + "/" + assetName + ".png";
                    tex = _mobExtrasBundle.LoadAsset<Texture2D>(bundlePath);
                    if (tex == null)
                        tex = _mobExtrasBundle.LoadAsset<Texture2D>(assetName);
                }
            }
            if (tex == null)
            {
                // Editor / mirror: loose file under Resources/RENSAREN/
                tex = Resources.Load<Texture2D>("RENSAREN/" + subFolder + "/" + assetName);
            }
            _mobExtraTexCache[key] = tex;
            return tex;
        }

        void EnsureBuilt()
        {
            // Once _spriteMap exists every other map and set below exists too, because they are
            // all created in this single call; callers can use them directly after it returns.
            if (_spriteMap != null) return;
            _spriteMap = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
            // Entries with a null row or a null asset are skipped; keys go through NormalizeKey,
            // so lookups must normalize the same way.
            foreach (var e in uiSprites)
            {
                if (e == null || e.sprite == null) continue;
                _spriteMap[NormalizeKey(e.key)] = e.sprite;
            }
            _sfxMap = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in sfxClips)
            {
                if (e == null || e.clip == null) continue;
                _sfxMap[NormalizeKey(e.key)] = e.clip;
            }
            _musicMap = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in musicClips)
            {
                if (e == null || e.clip == null) continue;
                _musicMap[NormalizeKey(e.key)] = e.clip;
            }
            _modelMap = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in modelPrefabs)
            {
                if (e == null || e.prefab == null) continue;
                _modelMap[NormalizeKey(e.key)] = e.prefab;
            }
            _mapMap = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in mapPrefabs)
            {
                if (e == null || e.prefab == null) continue;
                _mapMap[NormalizeKey(e.key)] = e.prefab;
            }
            _fxMap = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in fxPrefabs)
            {
                if (e == null || e.prefab == null) continue;
                _fxMap[NormalizeKey(e.key)] = e.prefab;
            }
            // Index rows need a non-empty key; unlike the Inspector asset lists, rows are kept
            // even when their bundle or asset path is empty, and the loaders check those fields
            // later.
            _uiIdx = new Dictionary<string, RensarenBundleIndexEntry>(uiBundleIndex.Count + 16, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < uiBundleIndex.Count; i++)
            {
                if (uiBundleIndex[i] == null || string.IsNullOrEmpty(uiBundleIndex[i].key)) continue;
                _uiIdx[NormalizeKey(uiBundleIndex[i].key)] = uiBundleIndex[i];
            }
            _sfxIdx = new Dictionary<string, RensarenBundleIndexEntry>(sfxBundleIndex.Count + 16, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < sfxBundleIndex.Count; i++)
            {
                if (sfxBundleIndex[i] == null || string.IsNullOrEmpty(sfxBundleIndex[i].key)) continue;
                _sfxIdx[NormalizeKey(sfxBundleIndex[i].key)] = sfxBundleIndex[i];
            }
            _musicIdx = new Dictionary<string, RensarenBundleIndexEntry>(musicBundleIndex.Count + 8, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < musicBundleIndex.Count; i++)
            {
                if (musicBundleIndex[i] == null || string.IsNullOrEmpty(musicBundleIndex[i].key)) continue;
                _musicIdx[NormalizeKey(musicBundleIndex[i].key)] = musicBundleIndex[i];
            }
            _modelIdx = new Dictionary<string, RensarenBundleIndexEntry>(modelBundleIndex.Count + 16, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < modelBundleIndex.Count; i++)
            {
                if (modelBundleIndex[i] == null || string.IsNullOrEmpty(modelBundleIndex[i].key)) continue;
                _modelIdx[NormalizeKey(modelBundleIndex[i].key)] = modelBundleIndex[i];
            }
            _mapIdx = new Dictionary<string, RensarenBundleIndexEntry>(mapBundleIndex.Count + 4, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < mapBundleIndex.Count; i++)
            {
                if (mapBundleIndex[i] == null || string.IsNullOrEmpty(mapBundleIndex[i].key)) continue;
                _mapIdx[NormalizeKey(mapBundleIndex[i].key)] = mapBundleIndex[i];
            }
            // Bundle bookkeeping starts empty on every build; ResetAfterPatchUpdate puts in-flight
            // requests and promotion jobs back after this.
            _loadedBundles = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);
            _pendingAsyncBundles = new Dictionary<string, AssetBundleCreateRequest>(StringComparer.OrdinalIgnoreCase);
            _pendingLz4Upgrades = new Dictionary<string, PendingLz4Upgrade>(StringComparer.OrdinalIgnoreCase);
            _completedAsyncScratch = new List<string>(16);
            _missingBundleWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            _reboundMaterials = new HashSet<Material>();
            // Player shader cache: shaders referenced by shaderKeepMats, plus
            // the core RENSAREN shaders found by name.
            _playerShaders = new Dictionary<string, Shader>(StringComparer.OrdinalIgnoreCase);
            // Shaders are keyed by their full name, such as "RENSAREN/ModelURP", the same name
            // RebindMaterialShader reads from a loaded material.
            if (shaderKeepMats != null)
            {
                for (int i = 0; i < shaderKeepMats.Count; i++)
                {
                    Material m = shaderKeepMats[i];
                    if (m == null || m.shader == null || string.IsNullOrEmpty(m.shader.name)) continue;
                    _playerShaders[m.shader.name] = m.shader;
                }
            }
            // Shader.Find is used only for these names when shaderKeepMats did not supply them;
            // names it cannot find are left out, and materials using them are then left unchanged.
            string[] fallbackRensaren = { "RENSAREN/TerrainURP", "RENSAREN/ModelURP", "RENSAREN/Water", "RENSAREN/SkyDome" };
            for (int i = 0; i < fallbackRensaren.Length; i++)
            {
                if (_playerShaders.ContainsKey(fallbackRensaren[i])) continue;
                Shader sh = Shader.Find(fallbackRensaren[i]);
                if (sh != null) _playerShaders[fallbackRensaren[i]] = sh;
            }
        }

        /// <summary>
        /// This does nothing until the operation reports isDone, and does nothing a second time
        /// once finalized. Removing the job from _pendingLz4Upgrades means a later
        /// StartOrGetLz4Upgrade for the same bundle starts from the path and header checks again.
        /// </summary>
        void FinalizeLz4UpgradeIfDone(PendingLz4Upgrade job)
        {
            if (job == null || job.finalized || job.op == null || !job.op.isDone) return;
            job.finalized = true;
            _pendingLz4Upgrades?.Remove(job.bundleName);

            try
            {
                // Success needs op.success and a non-empty temp file; otherwise the temp file is
                // deleted and dstPath is left as it was.
                if (job.op.success && System.IO.File.Exists(job.tmpPath) &&
                    new System.IO.FileInfo(job.tmpPath).Length > 0)
                {
                    // Move the old target out of the way first, then place the
                    // recompressed bundle.
                    string dstDir = System.IO.Path.GetDirectoryName(job.dstPath);
                    if (!string.IsNullOrEmpty(dstDir)) System.IO.Directory.CreateDirectory(dstDir);
                    // File.Move throws when the destination already exists, so an older target,
                    // which may be the file that was just recompressed, is deleted first.
                    if (System.IO.File.Exists(job.dstPath))
                        System.IO.File.Delete(job.dstPath);
                    System.IO.File.Move(job.tmpPath, job.dstPath);
                    // Because dstPath is under PersistentBundleRootDir, TryResolveBundlePath
                    // resolves to the recompressed file from now on.
                    RensarenPatchUpdater.MarkBundleLocallyOptimizedLz4(job.bundleName, job.dstPath);
                }
                else if (System.IO.File.Exists(job.tmpPath))
                {
                    System.IO.File.Delete(job.tmpPath);
                }
            }
            catch
            {
                // Any IO error ends in a best-effort temp cleanup and is swallowed, so the waiting
                // coroutine goes on to load whichever file resolves.
                try { if (System.IO.File.Exists(job.tmpPath)) System.IO.File.Delete(job.tmpPath); } catch { }
            }
        }

        /// <summary>
        /// Returns null when no promotion is needed or possible, and the caller simply loads the
        /// bundle; returns an existing unfinished job so that concurrent callers wait on one
        /// recompression.
        /// </summary>
        PendingLz4Upgrade StartOrGetLz4Upgrade(string bundleName)
        {
            if (string.IsNullOrEmpty(bundleName) || !useAssetBundles) return null;
            // Known-already-LZ4 bundles skip the header probe by checking a
            // tiny static set first.
            if (KnownAlreadyLz4Bundles.Contains(bundleName)) return null;
            // Already loaded or loading — promotion buys nothing for THIS run.
            AssetBundle already;
            // A bundle that is already open or being opened is not promoted, since recompressing
            // would target a file that is in use for this session.
            if (_loadedBundles != null && _loadedBundles.TryGetValue(bundleName, out already) && already != null)
                return null;
            if (_pendingAsyncBundles != null && _pendingAsyncBundles.ContainsKey(bundleName))
                return null;
            if (_pendingLz4Upgrades == null)
                _pendingLz4Upgrades = new Dictionary<string, PendingLz4Upgrade>(StringComparer.OrdinalIgnoreCase);
            PendingLz4Upgrade existing;
            if (_pendingLz4Upgrades.TryGetValue(bundleName, out existing))
            {
                // Drain the worker once it has finished so the dictionary never
                // builds a backlog on long-running sessions.
                if (existing.op != null && existing.op.isDone)
                {
                    FinalizeLz4UpgradeIfDone(existing);
                    return null;
                }
                return existing;
            }

            string srcPath;
            // The source may be the persistent copy itself; then srcPath equals dstPath, and the
            // finished output replaces it through the temp file.
            if (!TryResolveBundlePath(bundleName, out srcPath) || string.IsNullOrEmpty(srcPath) || !System.IO.File.Exists(srcPath))
                return null;
            // The header probe returns true for fast, unrecognised or unreadable files; none of
            // those are promoted.
            if (IsUnityFsFastLz4File(srcPath)) return null;

            string dstDir = PersistentBundleRootDir;
            if (!string.IsNullOrEmpty(dstDir))
            {
                // If the persistent bundle directory cannot be created, dstDir becomes null and no
                // promotion is attempted.
                try { System.IO.Directory.CreateDirectory(dstDir); }
                catch { dstDir = null; }
            }
            if (string.IsNullOrEmpty(dstDir)) return null;

            string dstPath = System.IO.Path.Combine(dstDir, bundleName);
            string tmpPath = dstPath + ".lz4tmp";
            // Stale tmp from a crashed run — drop and restart cleanly.
            try
            {
                if (System.IO.File.Exists(tmpPath)) System.IO.File.Delete(tmpPath);
            }
            catch { /* ignore */ }

            AssetBundleRecompressOperation op = null;
            try
            {
                // Recompression runs off the main thread into tmpPath; callers poll op, and a
                // throw here cleans up the temp file and skips promotion.
                op = AssetBundle.RecompressAssetBundleAsync(
                    srcPath, tmpPath,
                    BuildCompression.LZ4Runtime, 0, ThreadPriority.High);
            }
            catch
            {
                try { if (System.IO.File.Exists(tmpPath)) System.IO.File.Delete(tmpPath); } catch { }
                return null;
            }
            if (op == null) return null;

            var job = new PendingLz4Upgrade
            {
                bundleName = bundleName,
                srcPath = srcPath,
                dstPath = dstPath,
                tmpPath = tmpPath,
                op = op
            };
            // Registering the job under the bundle name is what lets later StartOrGetLz4Upgrade
            // calls find and join it.
            _pendingLz4Upgrades[bundleName] = job;
            return job;
        }

        /// <summary>
        /// Kick (or join) the LZ4 promotion for one bundle and yield until the
        /// recompressed output is in place.
        /// </summary>
        public IEnumerator EnsureFastLz4BundleAsync(string bundleName, Action<float> onProgress = null)
        {
            // EnsureBuilt must come first because StartOrGetLz4Upgrade reads _loadedBundles and
            // _pendingAsyncBundles. onProgress always ends at 1, including when there was nothing
            // to promote.
            EnsureBuilt();
            PendingLz4Upgrade job = StartOrGetLz4Upgrade(bundleName);
            if (job == null)
            {
                if (onProgress != null) onProgress(1f);
                yield break;
            }

            while (job.op != null && !job.op.isDone)
            {
                // Reports the raw operation progress once per frame, clamped to 0..1.
                if (onProgress != null) onProgress(Mathf.Clamp01(job.op.progress));
                yield return null;
            }
            FinalizeLz4UpgradeIfDone(job);
            if (onProgress != null) onProgress(1f);
        }

        /// <summary>
        /// Optimize, then preload, the bundle of an upcoming map cluster.
        /// </summary>
        public IEnumerator PrewarmMapClusterAsync(string clusterName)
        {
            EnsureBuilt();
            if (!useAssetBundles || string.IsNullOrEmpty(clusterName)) yield break;
            // A cluster already cached, from the Inspector list or an earlier load, needs no
            // prewarm.
            string normalized = NormalizeKey(clusterName);
            GameObject alreadyMem;
            if (_mapMap != null && _mapMap.TryGetValue(normalized, out alreadyMem) && alreadyMem != null)
                yield break;
            string bundleName = GetMapBundleName(clusterName);
            if (string.IsNullOrEmpty(bundleName)) yield break;

            // Promote first, then load the bundle and its dependencies.
            yield return EnsureFastLz4BundleAsync(bundleName);
            yield return PreloadBundlesAsync(new[] { bundleName });
        }

        /// <summary>Preload AssetBundles in the background (main bundle + manifest dependencies) without UnityWebRequest.</summary>
        public IEnumerator PreloadBundlesAsync(params string[] bundleNames)
        {
            EnsureBuilt();
            if (!useAssetBundles || bundleNames == null || bundleNames.Length == 0) yield break;
            // The manifest supplies dependency names; without it only the bundles named by the
            // caller are loaded.
            EnsureManifestLoaded();

            HashSet<string> toLoad = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < bundleNames.Length; i++)
            {
                string bundleName = bundleNames[i];
                if (string.IsNullOrEmpty(bundleName)) continue;

                // Check if already loaded synchronously
                AssetBundle loaded;
                // Names not yet open are collected, including transitive dependencies; the set
                // removes duplicates. Example: requesting A and B, both depending on C, loads {A,
                // B, C} with C once.
                if (!_loadedBundles.TryGetValue(bundleName, out loaded) || loaded == null)
                    toLoad.Add(bundleName);

                if (_manifest != null)
                {
                    string[] deps = _manifest.GetAllDependencies(bundleName);
                    if (deps != null && deps.Length > 0)
                    {
                        for (int d = 0; d < deps.Length; d++)
                        {
                            string dep = deps[d];
                            if (string.IsNullOrEmpty(dep)) continue;
                            AssetBundle dl;
                            if (!_loadedBundles.TryGetValue(dep, out dl) || dl == null)
                                toLoad.Add(dep);
                        }
                    }
                }
            }

            if (toLoad.Count == 0) yield break;

            // First run the LZ4 promotion for every bundle about to be loaded
            // and wait for all of them to finish.
            List<PendingLz4Upgrade> upJobs = new List<PendingLz4Upgrade>(toLoad.Count);
            // Promotion runs before any open for the same reason as in PrewarmMapClusterAsync;
            // bundles that need none return null and are not waited on.
            foreach (string bundleName in toLoad)
            {
                PendingLz4Upgrade j = StartOrGetLz4Upgrade(bundleName);
                if (j != null) upJobs.Add(j);
            }
            // Waits a frame at a time until every job's operation is done; jobs with a null op
            // count as done.
            while (upJobs.Count > 0)
            {
                bool allDone = true;
                for (int i = 0; i < upJobs.Count; i++)
                {
                    if (upJobs[i].op != null && !upJobs[i].op.isDone)
                    {
                        allDone = false;
                        break;
                    }
                }
                if (allDone) break;
                yield return null;
            }
            for (int i = 0; i < upJobs.Count; i++) FinalizeLz4UpgradeIfDone(upJobs[i]);

            // Start main bundle AND all dependencies asynchronously
            List<(string name, AssetBundleCreateRequest req)> pending = new List<(string, AssetBundleCreateRequest)>(toLoad.Count);
            foreach (string bName in toLoad)
            {
                // StartOrGetAsyncBundle returns null for bundles already open or missing on disk,
                // so only real requests are waited on; requests already in flight are joined.
                var req = StartOrGetAsyncBundle(bName);
                if (req != null) pending.Add((bName, req));
            }

            // Wait for all of them to complete.
            while (pending.Count > 0)
            {
                bool allDone = true;
                for (int i = 0; i < pending.Count; i++)
                {
                    if (!pending[i].req.isDone) { allDone = false; break; }
                }
                if (allDone) break;
                yield return null;
            }
            // Finalize: memoize into _loadedBundles
            PumpPendingAsyncBundles();
        }

        /// <summary>
        /// Full loading-pipeline for a map cluster:
        ///   1. promote the map's primary AssetBundle to its LZ4 cached
        ///      artifact (async, uses AssetBundle.RecompressAssetBundleAsync
        ///      so the main thread doesn't freeze);
        ///   2. start async loads of the primary bundle AND all its
        ///      dependencies;
        ///   3. wait for those AssetBundleCreateRequest operations to finish
        ///      together;
        ///   4. asynchronously load the map prefab through the bundle's own
        ///      LoadAssetAsync pipeline so the loading bar keeps moving.
        /// Per-stage Stopwatch timings are logged to console under
        /// [RensarenLoadProf].
        /// </summary>
        public IEnumerator GetMapPrefabAsync(
            string clusterName,
            Action<float> onProgress,
            Action<GameObject> onDone)
        {
            // onDone is invoked exactly once on every path, with null for an empty or unindexed
            // cluster; onProgress is not always driven to 1 on the early failure paths.
            EnsureBuilt();
            if (string.IsNullOrEmpty(clusterName))
            {
                if (onDone != null) onDone(null);
                yield break;
            }
            string normalized = NormalizeKey(clusterName);
            GameObject memory;
            if (_mapMap.TryGetValue(normalized, out memory) && memory != null)
            {
                if (onProgress != null) onProgress(1f);
                if (onDone != null) onDone(memory);
                yield break;
            }

            RensarenBundleIndexEntry entry;
            // A cluster must have an index row with an asset path; clusters present only in
            // mapPrefabs were already answered by the memory check above.
            if (!_mapIdx.TryGetValue(normalized, out entry) || entry == null || string.IsNullOrEmpty(entry.assetPath))
            {
                if (onDone != null) onDone(null);
                yield break;
            }

            if (useAssetBundles && !string.IsNullOrEmpty(entry.bundle))
            {
                EnsureManifestLoaded();
                var overallSw = Stopwatch.StartNew();

                // Stage 1: main bundle LZ4 promotion.
                var upSw = Stopwatch.StartNew();
                // Stage 1 maps into 0.02 to about 0.3464 of the bar, since the pumped value is
                // capped at 0.96.
                PendingLz4Upgrade mainUpgrade = StartOrGetLz4Upgrade(entry.bundle);
                if (mainUpgrade != null)
                {
                    // Translate the recompress op progress into the 0.02..0.36 range.
                    while (mainUpgrade.op != null && !mainUpgrade.op.isDone)
                    {
                        float raw = mainUpgrade.op.progress;
                        // Smooth toward 0.96 with a soft elapsed-time pump so the
                        // bar never appears frozen during slow worker-thread work.
                        float elapsedSec = (float)upSw.Elapsed.TotalSeconds;
                        // Worked example: after 1 s with raw progress 0.1, 1 - e^-0.8 is about
                        // 0.551, which beats 0.1; times 0.96 gives 0.529, and the bar shows 0.02 +
                        // 0.34 * 0.529, about 0.20.
                        float pumped = Mathf.Max(raw, 1f - Mathf.Exp(-elapsedSec * 0.8f)) * 0.96f;
                        if (onProgress != null) onProgress(0.02f + 0.34f * Mathf.Clamp01(pumped));
                        yield return null;
                    }
                    FinalizeLz4UpgradeIfDone(mainUpgrade);
                }
                long lz4Ms = upSw.ElapsedMilliseconds;

                var openSw = Stopwatch.StartNew();
                var pendingBatch = new List<(string name, AssetBundleCreateRequest req)>();

                // Stage 2
                var toOpen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Dependencies are queued before the main bundle; toOpen removes duplicates,
                // including the main bundle if the manifest lists it among its dependencies.
                if (_manifest != null)
                {
                    string[] deps = _manifest.GetAllDependencies(entry.bundle);
                    if (deps != null)
                    {
                        for (int d = 0; d < deps.Length; d++)
                        {
                            string dep = deps[d];
                            if (string.IsNullOrEmpty(dep)) continue;
                            if (!toOpen.Add(dep)) continue;
                            var r = StartOrGetAsyncBundle(dep);
                            if (r != null) pendingBatch.Add((dep, r));
                        }
                    }
                }
                if (toOpen.Add(entry.bundle))
                {
                    var mainReq = StartOrGetAsyncBundle(entry.bundle);
                    if (mainReq != null) pendingBatch.Add((entry.bundle, mainReq));
                }

                // Wait for all bundle opens with per-frame progress reporting.
                while (pendingBatch.Count > 0)
                {
                    float sumProg = 0f;
                    bool allDone = true;
                    for (int i = 0; i < pendingBatch.Count; i++)
                    {
                        var req = pendingBatch[i].req;
                        // A finished request counts as 1. Example: three requests at 1, 0.5 and 0
                        // average 0.5, so the bar shows 0.36 + 0.16 * 0.5 = 0.44.
                        sumProg += req.isDone ? 1f : req.progress;
                        if (!req.isDone) allDone = false;
                    }
                    if (onProgress != null)
                    {
                        // 0.36..0.52 covers bundle open.
                        onProgress(0.36f + 0.16f * (sumProg / pendingBatch.Count));
                    }
                    if (allDone) break;
                    yield return null;
                }
                // After this call _loadedBundles holds every open that succeeded; a failed main
                // bundle leaves b null below.
                PumpPendingAsyncBundles();
                long openMs = openSw.ElapsedMilliseconds;

                // Stage 3: LoadAssetAsync for the prefab so the loading bar
                // keeps moving while the asset is resolved.
                AssetBundle b;
                // If the main bundle did not open, this block is skipped and the synchronous
                // fallback below tries again.
                _loadedBundles.TryGetValue(entry.bundle, out b);
                if (b != null)
                {
                    var loadSw = Stopwatch.StartNew();
                    var assetReq = b.LoadAssetAsync<GameObject>(entry.assetPath);
                    float loadStarted = Time.realtimeSinceStartup;
                    while (assetReq != null && !assetReq.isDone)
                    {
                        float raw = assetReq.progress;
                        float elapsed = Time.realtimeSinceStartup - loadStarted;
                        // Worked example: after 2 s, 1 - e^-2.3 is about 0.90, times 0.94 gives
                        // about 0.846, and the bar shows 0.52 + 0.46 * 0.846, about 0.91.
                        float pumped = Mathf.Max(raw, 1f - Mathf.Exp(-elapsed * 1.15f)) * 0.94f;
                        if (onProgress != null) onProgress(0.52f + 0.46f * Mathf.Clamp01(pumped));
                        yield return null;
                    }
                    long loadMs = loadSw.ElapsedMilliseconds;
                    Debug.Log(string.Format(
                        "[RensarenLoadProf] Catalog '{0}': lz4Upgrade={1}ms, open={2}ms, loadAsset={3}ms",
                        clusterName, lz4Ms, openMs, loadMs));
                    // A null or non-GameObject asset falls through to the synchronous fallback,
                    // which loads the asset again through LoadFromIndex.
                    GameObject asyncGo = assetReq?.asset as GameObject;
                    if (asyncGo != null)
                    {
                        _mapMap[normalized] = asyncGo;
                        if (onProgress != null) onProgress(1f);
                        if (onDone != null) onDone(asyncGo);
                        yield break;
                    }
                }
            }

            // Fallback for editor mode / non-bundle clusters / partial bundle
            // failure — never leave the map without its terrain.
            GameObject syncGo = GetMapPrefab(clusterName);
            if (onProgress != null) onProgress(1f);
            if (onDone != null) onDone(syncGo);
        }

        void EnsureManifestLoaded()
        {
            // Runs once per build. When neither bundle path exists it returns without a warning;
            // the warning fires only when a file resolves but fails to open. It uses
            // _missingBundleWarned, so EnsureBuilt has to have run first.
            if (_manifestTried) return;
            _manifestTried = true;
            // The manifest bundle is resolved through the same path chokepoint,
            // so a patched copy in persistentDataPath is preferred over the
            // StreamingAssets baseline.
            string resolved;
            if (!TryResolveBundlePath("RensarenBundles", out resolved)) return;
            _manifestBundle = AssetBundle.LoadFromFile(resolved);
            if (_manifestBundle != null)
            {
                // "AssetBundleManifest" is the name Unity gives the manifest asset inside the root
                // bundle written by a bundle build.
                _manifest = _manifestBundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");
            }
            else if (_missingBundleWarned.Add("RensarenBundles"))
            {
                Debug.LogWarning("[RensarenAssetCatalog] RensarenBundles manifest not found at: " + resolved
                                 + " (or " + RensarenAssetCatalog.PersistentBundleRootDir + ")");
            }
        }

        void PumpPendingAsyncBundles()
        {
            // With nothing pending, the finished-key scratch list is left untouched.
            if (_pendingAsyncBundles == null || _pendingAsyncBundles.Count == 0) return;
            _completedAsyncScratch.Clear();
            foreach (var kv in _pendingAsyncBundles)
            {
                // Null and finished requests are removed; only a non-null assetBundle is memoized,
                // so a failed open can be retried by the next StartOrGetAsyncBundle call.
                if (kv.Value == null || kv.Value.isDone)
                {
                    if (kv.Value != null && kv.Value.assetBundle != null)
                        _loadedBundles[kv.Key] = kv.Value.assetBundle;
                    _completedAsyncScratch.Add(kv.Key);
                }
            }
            for (int i = 0; i < _completedAsyncScratch.Count; i++)
                _pendingAsyncBundles.Remove(_completedAsyncScratch[i]);
        }

        /// <summary>
        /// Returns null for an empty name, a bundle already open, a finished request (memoized here
        /// first) or a missing file; otherwise it returns the pending or newly started request.
        /// </summary>
        AssetBundleCreateRequest StartOrGetAsyncBundle(string bundleName)
        {
            if (string.IsNullOrEmpty(bundleName)) return null;
            AssetBundle loaded;
            if (_loadedBundles.TryGetValue(bundleName, out loaded) && loaded != null) return null;
            AssetBundleCreateRequest pending;
            if (_pendingAsyncBundles.TryGetValue(bundleName, out pending) && pending != null)
            {
                if (pending.isDone)
                {
                    if (pending.assetBundle != null) _loadedBundles[bundleName] = pending.assetBundle;
                    _pendingAsyncBundles.Remove(bundleName);
                    return null;
                }
                return pending;
            }
            // persistentDataPath wins over StreamingAssets so a patched bundle
            // becomes the runtime truth.
            string resolved;
            if (!TryResolveBundlePath(bundleName, out resolved))
            {
                if (_missingBundleWarned.Add(bundleName))
                    Debug.LogWarning("[RensarenAssetCatalog] Missing bundle: " + resolved);
                return null;
            }
            // Registering the request lets JoinOrLoadBundleSync and other coroutines join it
            // instead of opening the file again.
            var req = AssetBundle.LoadFromFileAsync(resolved);
            if (req != null) _pendingAsyncBundles[bundleName] = req;
            return req;
        }

        /// <summary>
        /// Synchronous open used by LoadBundleWithDeps; pumping first picks up requests that have
        /// finished since the last frame.
        /// </summary>
        AssetBundle JoinOrLoadBundleSync(string bundleName)
        {
            if (string.IsNullOrEmpty(bundleName)) return null;
            PumpPendingAsyncBundles();

            AssetBundle loaded;
            if (_loadedBundles.TryGetValue(bundleName, out loaded) && loaded != null) return loaded;

            AssetBundleCreateRequest pendingReq;
            if (_pendingAsyncBundles.TryGetValue(bundleName, out pendingReq) && pendingReq != null)
            {
                // Join existing async request on main thread so the asset is not loaded twice
                // and we avoid competing writes to _loadedBundles.
                AssetBundle joined = pendingReq.assetBundle;
                _pendingAsyncBundles.Remove(bundleName);
                if (joined != null) _loadedBundles[bundleName] = joined;
                return joined;
            }

            string resolved;
            if (!TryResolveBundlePath(bundleName, out resolved))
            {
                if (_missingBundleWarned.Add(bundleName))
                    Debug.LogWarning("[RensarenAssetCatalog] Missing bundle: " + resolved);
                return null;
            }
            // A failed synchronous load is logged once and not cached, so the next call tries the
            // file again.
            var b = AssetBundle.LoadFromFile(resolved);
            if (b != null) _loadedBundles[bundleName] = b;
            else if (_missingBundleWarned.Add(bundleName))
                Debug.LogWarning("[RensarenAssetCatalog] Failed to load bundle: " + resolved);
            return b;
        }

        /// <summary>
        /// Tries the normalized path, then the same path with "res/" in front, for example
        /// "char/a.bsr" then "res/char/a.bsr". It reads _modelIdx directly, so EnsureBuilt must
        /// have run.
        /// </summary>
        RensarenBundleIndexEntry ResolveModelEntry(string bsrPath)
        {
            if (string.IsNullOrEmpty(bsrPath)) return null;
            string k = NormalizeKey(bsrPath);
            RensarenBundleIndexEntry e;
            if (_modelIdx.TryGetValue(k, out e) && e != null) return e;
            // Try the res/ prefixed form.
            RensarenBundleIndexEntry e2;
            if (!k.StartsWith("res/"))
            {
                string tr = "res/" + k;
                if (_modelIdx.TryGetValue(tr, out e2) && e2 != null) return e2;
            }
            return null;
        }

        /// <summary>Non-blocking check whether a model's bundle and its dependencies are loaded.</summary>
        public bool IsModelBundleReady(string bsrPath)
        {
            EnsureBuilt();
            // Empty paths, models already cached, bundles disabled and unindexed models all count
            // as ready because there is nothing to wait for; false means the main bundle or one of
            // its dependencies is not open yet.
            if (string.IsNullOrEmpty(bsrPath)) return true;
            string k = NormalizeKey(bsrPath);
            GameObject mem;
            if (_modelMap.TryGetValue(k, out mem) && mem != null) return true;
            GameObject tryMem;
            if (!k.StartsWith("res/") && _modelMap.TryGetValue("res/" + k, out tryMem) && tryMem != null) return true;

            if (!useAssetBundles) return true;
            // Pumping first lets requests that finished since the last frame count as loaded.
            PumpPendingAsyncBundles();

            RensarenBundleIndexEntry e = ResolveModelEntry(bsrPath);
            if (e == null || string.IsNullOrEmpty(e.bundle)) return true;

            AssetBundle b;
            if (!_loadedBundles.TryGetValue(e.bundle, out b) || b == null) return false;

            EnsureManifestLoaded();
            if (_manifest != null)
            {
                string[] deps = _manifest.GetAllDependencies(e.bundle);
                if (deps != null)
                {
                    for (int i = 0; i < deps.Length; i++)
                    {
                        string dep = deps[i];
                        if (string.IsNullOrEmpty(dep)) continue;
                        AssetBundle db;
                        if (!_loadedBundles.TryGetValue(dep, out db) || db == null) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>Fire-and-forget async kickoff for a model bundle (+ manifest deps). Never blocks.</summary>
        public void RequestPrewarmModelBundleAsync(string bsrPath)
        {
            // Only starts asynchronous opens: there is no LZ4 promotion and no waiting; callers
            // poll IsModelBundleReady.
            EnsureBuilt();
            if (!useAssetBundles || string.IsNullOrEmpty(bsrPath)) return;
            PumpPendingAsyncBundles();

            RensarenBundleIndexEntry e = ResolveModelEntry(bsrPath);
            if (e == null || string.IsNullOrEmpty(e.bundle)) return;
            EnsureManifestLoaded();
            if (_manifest != null)
            {
                string[] deps = _manifest.GetAllDependencies(e.bundle);
                if (deps != null)
                {
                    for (int i = 0; i < deps.Length; i++)
                        if (!string.IsNullOrEmpty(deps[i])) StartOrGetAsyncBundle(deps[i]);
                }
            }
            // Dependencies are started before the main bundle; calls for bundles already open or
            // in flight do nothing new.
            StartOrGetAsyncBundle(e.bundle);
        }

        /// <summary>
        /// Synchronous counterpart of PreloadBundlesAsync: every dependency is opened, or joined if
        /// it is in flight, before the requested bundle, and the result is cached in
        /// _loadedBundles.
        /// </summary>
        AssetBundle LoadBundleWithDeps(string bundleName)
        {
            if (string.IsNullOrEmpty(bundleName)) return null;
            PumpPendingAsyncBundles();

            AssetBundle already;
            if (_loadedBundles.TryGetValue(bundleName, out already) && already != null) return already;

            EnsureManifestLoaded();
            if (_manifest != null)
            {
                string[] deps = _manifest.GetAllDependencies(bundleName);
                if (deps != null)
                {
                    for (int i = 0; i < deps.Length; i++)
                    {
                        string dep = deps[i];
                        if (string.IsNullOrEmpty(dep)) continue;
                        // Skip the requested bundle itself and any dependency
                        // that is already loaded.
                        if (string.Equals(dep, bundleName, StringComparison.OrdinalIgnoreCase))
                            continue;
                        AssetBundle depAlready;
                        if (_loadedBundles.TryGetValue(dep, out depAlready) && depAlready != null)
                            continue;
                        // The return value is ignored: a failed dependency is logged by
                        // JoinOrLoadBundleSync, and the main bundle is still attempted.
                        JoinOrLoadBundleSync(dep);
                    }
                }
            }
            return JoinOrLoadBundleSync(bundleName);
        }

        /// <summary>
        /// Returns null when bundles are disabled, when the entry has no bundle or asset path, when
        /// the bundle fails to open or when the asset is absent; there is no Resources fallback
        /// here.
        /// </summary>
        T LoadFromIndex<T>(RensarenBundleIndexEntry entry) where T : UnityEngine.Object
        {
            if (entry == null || string.IsNullOrEmpty(entry.assetPath)) return null;
            if (useAssetBundles && !string.IsNullOrEmpty(entry.bundle))
            {
                // Dependencies are loaded first so shared assets resolve.
                var b = LoadBundleWithDeps(entry.bundle);
                if (b != null)
                {
                    T fromBundle = b.LoadAsset<T>(entry.assetPath);
                    if (fromBundle != null) return fromBundle;
                }
            }
            return null;
        }

        /// <summary>Drop one map cluster's bundle and prefab handles so the next load re-reads disk.</summary>
        public void UnloadMapBundle(string clusterName)
        {
            // The map cache entry is dropped even when no bundle is open. Unload(true) also
            // destroys the assets loaded from the bundle, while dependency bundles and in-flight
            // requests are left as they are.
            EnsureBuilt();
            if (string.IsNullOrEmpty(clusterName)) return;
            string k = NormalizeKey(clusterName);
            _mapMap.Remove(k);
            RensarenBundleIndexEntry e;
            if (_mapIdx.TryGetValue(k, out e) && !string.IsNullOrEmpty(e.bundle))
            {
                AssetBundle b;
                if (_loadedBundles.TryGetValue(e.bundle, out b))
                {
                    _loadedBundles.Remove(e.bundle);
                    if (b != null) b.Unload(true);
                }
            }
        }

        /// <summary>
        /// Worked example: " \\Res\\\\Char//a.BSR " is trimmed, backslashes become slashes,
        /// repeated slashes collapse and the leading slash goes, giving "res/char/a.bsr". Null or
        /// empty input gives "".
        /// </summary>
        public static string NormalizeKey(string k)
        {
            if (string.IsNullOrEmpty(k)) return "";
            k = k.Trim().Replace('\\', '/');
            while (k.Contains("//")) k = k.Replace("//", "/");
            return k.TrimStart('/').ToLowerInvariant();
        }

        /// <summary>
        /// Expects a key that is already normalized and maps built by EnsureBuilt.
        /// </summary>
        Sprite TryGetOrLoadSprite(string normKey)
        {
            Sprite s;
            if (_spriteMap.TryGetValue(normKey, out s)) return s;
            RensarenBundleIndexEntry e;
            if (_uiIdx.TryGetValue(normKey, out e))
            {
                Sprite fromBundle = LoadFromIndex<Sprite>(e);
                // Indexed keys are cached even when the load returns null, so a failed bundle
                // sprite keeps returning null without a new attempt.
                _spriteMap[normKey] = fromBundle;
                return fromBundle;
            }
            // Do not cache misses under normKey: HUD icon names map to several
            // candidate paths (itn/hpn/icon/logo); caching null here would hide a
            // later successful resolve.
            return null;
        }

        /// <summary>Sprite made from an image file on disk, cached by its path; null when it does not decode.</summary>
        public Sprite EnsureRuntimeSprite(string filePath)
        {
            // The "file:" prefix keeps these entries apart from normalized asset keys; the path is
            // used verbatim, so two spellings of one file give two sprites.
            EnsureBuilt();
            string key = "file:" + filePath;
            if (_spriteMap.TryGetValue(key, out Sprite s)) return s;
            // LoadImage resizes the 2x2 placeholder to the decoded image; when decoding fails,
            // null is cached under the key.
            var tex = new Texture2D(2, 2);
            if (tex.LoadImage(System.IO.File.ReadAllBytes(filePath)))
                s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
            _spriteMap[key] = s;
            return s;
        }

        /// <summary>Lookup a menu / HUD sprite by its original RENSAREN path (case-insensitive), including fallbacks stripped by catalog builds.</summary>
        public Sprite GetUiSprite(string ddjOrPngPath)
        {
            EnsureBuilt();
            if (string.IsNullOrEmpty(ddjOrPngPath)) return null;
            string k = NormalizeKey(ddjOrPngPath);
            // Example: "UI\\Btn_OK.ddj" becomes "ui/btn_ok.png" before any lookup.
            if (k.EndsWith(".ddj")) k = k.Substring(0, k.Length - 4) + ".png";

            // The fallbacks below then try "interface/", "interface/outer/", "interface/ifcommon/"
            // and "icon/" in front of the key, each only when the key does not already start with
            // that prefix, and the first hit wins.
            Sprite s = TryGetOrLoadSprite(k);
            if (s != null) return s;
            // Retry under the common folder prefixes.
            if (!k.StartsWith("interface/"))
            {
                s = TryGetOrLoadSprite("interface/" + k);
                if (s != null) return s;
            }
            if (!k.StartsWith("interface/outer/"))
            {
                s = TryGetOrLoadSprite("interface/outer/" + k);
                if (s != null) return s;
            }
            if (!k.StartsWith("interface/ifcommon/"))
            {
                s = TryGetOrLoadSprite("interface/ifcommon/" + k);
                if (s != null) return s;
            }
            if (!k.StartsWith("icon/"))
            {
                s = TryGetOrLoadSprite("icon/" + k);
                if (s != null) return s;
            }
            return null;
        }

        /// <summary>Lookup a sound effect clip by file name (e.g. "ui_ok.wav").</summary>
        public AudioClip GetSfx(string wavName)
        {
            EnsureBuilt();
            if (string.IsNullOrEmpty(wavName)) return null;
            // Only the file name is looked up: "Sound/UI/UI_OK.wav" becomes "ui_ok.wav".
            string key = NormalizeKey(System.IO.Path.GetFileName(wavName));
            AudioClip clip;
            if (_sfxMap.TryGetValue(key, out clip)) return clip;
            RensarenBundleIndexEntry e;
            if (_sfxIdx.TryGetValue(key, out e))
            {
                clip = LoadFromIndex<AudioClip>(e);
                // The result is cached even when null, so a failed load is not retried until a
                // rebuild.
                _sfxMap[key] = clip;
                return clip;
            }
            return null;
        }

        /// <summary>Lookup a music clip by file name (e.g. "back_Login.ogg").</summary>
        public AudioClip GetMusic(string oggName)
        {
            EnsureBuilt();
            if (string.IsNullOrEmpty(oggName)) return null;
            string key = NormalizeKey(System.IO.Path.GetFileName(oggName));
            AudioClip clip;
            if (_musicMap.TryGetValue(key, out clip)) return clip;
            RensarenBundleIndexEntry e;
            if (_musicIdx.TryGetValue(key, out e))
            {
                // Same lookup and caching rules as GetSfx, against the music map and index.
                clip = LoadFromIndex<AudioClip>(e);
                _musicMap[key] = clip;
                return clip;
            }
            return null;
        }

        GameObject TryGetOrLoadModel(string normKey)
        {
            GameObject g;
            // A null cached for an indexed key is returned as it is; GetModelPrefab then goes on
            // to the "res/" form.
            if (_modelMap.TryGetValue(normKey, out g)) return g;
            RensarenBundleIndexEntry e;
            if (_modelIdx.TryGetValue(normKey, out e))
            {
                var go = LoadFromIndex<GameObject>(e);
                if (go != null)
                    RebindPlayerShaders(go);
                _modelMap[normKey] = go;
                return go;
            }
            // Do NOT cache null for keys missing from the index: GetModelPrefab
            // re-tries with the "res/" prefix, and caching the first miss would
            // block that second attempt.
            return null;
        }

        /// <summary>
        /// Reports availability without loading: an index row counts as true even if loading it
        /// would fail, while a cached null returns false without trying the "res/" form.
        /// </summary>
        public bool HasModelPrefab(string bsrPath)
        {
            EnsureBuilt();
            if (string.IsNullOrEmpty(bsrPath)) return false;
            string k = NormalizeKey(bsrPath);
            GameObject go;
            if (_modelMap.TryGetValue(k, out go)) return go != null;
            if (_modelIdx.ContainsKey(k)) return true;
            if (!k.StartsWith("res/"))
            {
                string tr = "res/" + k;
                if (_modelMap.TryGetValue(tr, out go)) return go != null;
                if (_modelIdx.ContainsKey(tr)) return true;
            }
            return false;
        }

        public GameObject GetModelPrefab(string bsrPath)
        {
            EnsureBuilt();
            if (string.IsNullOrEmpty(bsrPath)) return null;
            string k = NormalizeKey(bsrPath);
            // First the key as given, then with a "res/" prefix; the second attempt works because
            // misses outside the index are not cached.
            GameObject g = TryGetOrLoadModel(k);
            if (g != null) return g;
            if (!k.StartsWith("res/"))
            {
                GameObject t = TryGetOrLoadModel("res/" + k);
                if (t != null) return t;
            }
            return null;
        }

        public GameObject GetMapPrefab(string clusterName)
        {
            EnsureBuilt();
            if (string.IsNullOrEmpty(clusterName)) return null;

            // Fast path: already-loaded map cluster, return immediately.
            string normalized = NormalizeKey(clusterName);
            GameObject memoized;
            // Only non-null prefabs are stored in _mapMap on this path.
            if (_mapMap.TryGetValue(normalized, out memoized) && memoized != null)
                return memoized;

            RensarenBundleIndexEntry e;
            if (_mapIdx.TryGetValue(normalized, out e))
            {
                GameObject loaded = LoadFromIndex<GameObject>(e);
                if (loaded != null)
                {
                    // Fix shaders here once; the rebind cache
                    // (_reboundMaterials) prevents double-touching material
                    // handles shared across clusters.
                    RebindPlayerShaders(loaded);
                    _mapMap[normalized] = loaded;
                }
                // A failed load is not cached, so the next call tries the bundle again.
                return loaded;
            }
            return null;
        }

        public GameObject GetFxPrefab(string fxName)
        {
            EnsureBuilt();
            GameObject g;
            // A null fxName normalizes to "" and simply misses.
            if (!_fxMap.TryGetValue(NormalizeKey(fxName), out g)) return null;
            return g;
        }

        public void RebindMaterialShader(Material mat)
        {
            // The shader can be missing on materials whose shader was not found; such materials
            // are skipped.
            if (mat == null || mat.shader == null) return;
            EnsureBuilt();
            if (_playerShaders == null) return;
            // Each material handle is processed at most once per catalog build, including non-RENSAREN
            // materials that return early below. Handles already marked here are never looked at
            // again.
            if (_reboundMaterials != null && !_reboundMaterials.Add(mat)) return;

            string shaderName = mat.shader.name;
            // Only shaders named RENSAREN/... are swapped; every other shader is left as loaded.
            if (string.IsNullOrEmpty(shaderName) || !shaderName.StartsWith("RENSAREN/", StringComparison.OrdinalIgnoreCase))
                return;

            Shader playerShader;
            if (_playerShaders.TryGetValue(shaderName, out playerShader) && playerShader != null)
            {
                // Bundle-loaded materials carry their own shader object with the same name, so the
                // swap is made only when the objects differ.
                if (mat.shader != playerShader)
                {
                    // Keywords and render queue are read before the assignment and written back
                    // after it, so the material keeps them; a queue of zero or below is not
                    // written back.
                    int originalQueue = mat.renderQueue;
                    string[] keywords = mat.shaderKeywords;
                    
                    mat.shader = playerShader;
                    
                    if (keywords != null && keywords.Length > 0)
                        mat.shaderKeywords = keywords;
                    
                    if (originalQueue > 0)
                        mat.renderQueue = originalQueue;
                }
            }
        }

        /// <summary>
        /// Re-assign materials whose shader was stripped from all catalog bundles (RensarenModelURP, Glow, MirrorSurf, …).
        /// Bundles serialize a dedup Unity shader name; the player loads the exact RENSAREN/* asset from shaderKeepMats.
        /// </summary>
        public void RebindPlayerShaders(GameObject root)
        {
            // Rebinds every material of every renderer under root, inactive ones included, in one
            // frame; RebindPlayerShadersAsync spreads the same work over frames.
            if (root == null) return;
            EnsureBuilt();
            if (_playerShaders == null || _playerShaders.Count == 0) return;

            // Reuse per-catalog scratch buffers instead of allocating a fresh
            // list per call.
            if (_rebindRendScratch == null) _rebindRendScratch = new List<Renderer>(256);
            if (_rebindMatScratch == null) _rebindMatScratch = new List<Material>(4);
            _rebindRendScratch.Clear();
            // The true argument includes inactive children.
            root.GetComponentsInChildren<Renderer>(true, _rebindRendScratch);

            // RebindMaterialShader already memoizes via _reboundMaterials, so
            // already-seen materials are skipped here.
            for (int rendIdx = 0, rendCount = _rebindRendScratch.Count; rendIdx < rendCount; rendIdx++)
            {
                Renderer r = _rebindRendScratch[rendIdx];
                if (r == null) continue;
                _rebindMatScratch.Clear();
                // GetSharedMaterials fills the list with the shared material handles, so no
                // per-renderer copies are made.
                r.GetSharedMaterials(_rebindMatScratch);
                for (int mi = 0, mc = _rebindMatScratch.Count; mi < mc; mi++)
                {
                    Material m = _rebindMatScratch[mi];
                    if (m == null) continue;
                    // The Contains check only avoids the call; RebindMaterialShader itself skips
                    // materials it has already seen.
                    if (_reboundMaterials == null || !_reboundMaterials.Contains(m))
                        RebindMaterialShader(m);
                }
            }
            _rebindRendScratch.Clear();
            _rebindMatScratch.Clear();
        }
        /// <summary>
        /// Same work as RebindPlayerShaders, with a local seen set to skip materials shared by
        /// several renderers within one pass.
        /// </summary>
        public IEnumerator RebindPlayerShadersAsync(GameObject root, Action<float> onProgress = null)
        {
            if (root == null) yield break;
            EnsureBuilt();
            if (_playerShaders == null || _playerShaders.Count == 0) yield break;

            var renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers == null || renderers.Length == 0) yield break;

            var seen = new HashSet<Material>();
            var sw = Stopwatch.StartNew();
            const float budgetMs = 22f;
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer r = renderers[i];
                if (r != null)
                {
                    // IMPORTANT: renderer.materials CLONES every shared material
                    // when touched. Use sharedMaterials so the original handles
                    // survive.
                    Material[] mats = r.sharedMaterials;
                    if (mats != null)
                    {
                        for (int mi = 0; mi < mats.Length; mi++)
                        {
                            Material m = mats[mi];
                            if (m == null || !seen.Add(m)) continue;
                            RebindMaterialShader(m);
                        }
                    }
                }

                // Checked once every 256 renderers (i = 255, 511, ...): if 22 ms have passed it
                // reports progress and yields. Example: with 1000 renderers the check at i = 255
                // reports 256 / 1000 = 0.256.
                if ((i & 0xFF) == 0xFF && sw.ElapsedMilliseconds >= budgetMs)
                {
                    if (onProgress != null) onProgress((i + 1f) / renderers.Length);
                    yield return null;
                    sw.Restart();
                }
            }
            if (onProgress != null) onProgress(1f);
        }
    }
}

/*
 * Keeps all local character profiles in one JSON file, loaded lazily into a static cache that
 * every accessor shares. Load reads the file, adopts the newest profile from a sibling folder when
 * the canonical file is absent, and purges characters whose timed deletion has expired. Routine
 * saves hand serialized JSON to a single background flusher that writes only the latest pending
 * snapshot, while SaveImmediate and the purge write synchronously. All three take the same lock,
 * so writes never overlap, and Save and SaveImmediate also queue a cloud sync of the active
 * character when the online client is authenticated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using RENSAREN.Data;
using UnityEngine;

namespace RENSAREN.Core
{
    /// <summary>Local multi-character profiles.</summary>
    public static class RensarenSaveProfileStore
    {
        /// <summary>
        /// Added to the current UTC time when a delete is requested; the character stays listed and
        /// restorable until that moment passes and a purge runs.
        /// </summary>
        public const int DeleteDelayMinutes = 10080;

        private static string _cachedSavePath;

        /// <summary>Single canonical file — not version-stamped so updates never orphan character lists.</summary>
        public static string SavePath
        {
            get
            {
                // The path is resolved once and cached, so it does not change for the rest of the
                // run.
                if (!string.IsNullOrEmpty(_cachedSavePath))
                    return _cachedSavePath;

                try
                {
                    // Preferred location is a fixed-name folder under the parent of
                    // persistentDataPath, created if missing; any failure here drops through to
                    // the fallback below.
                    DirectoryInfo arRensarenParent = Directory.GetParent(Application.persistentDataPath);
                    if (arRensarenParent != null)
                    {
                        string canonical = Path.Combine(arRensarenParent.FullName, "RENSAREN Mobile 3D Preview");
                        Directory.CreateDirectory(canonical);
                        _cachedSavePath = Path.Combine(canonical, "rensaren_profiles.json");
                        return _cachedSavePath;
                    }
                }
                catch { }

                try
                {
                    // Fallback puts the file directly in persistentDataPath; creation errors are
                    // ignored here and surface later as read or write failures.
                    Directory.CreateDirectory(Application.persistentDataPath);
                }
                catch { }

                _cachedSavePath = Path.Combine(Application.persistentDataPath, "rensaren_profiles.json");
                return _cachedSavePath;
            }
        }

        private static RensarenSaveAccountStore _cache;

        /// <summary>
        /// Loads on first access; every method reads and mutates this same instance, and the save
        /// methods serialize it.
        /// </summary>
        public static RensarenSaveAccountStore Store => _cache ?? (_cache = Load());

        public static RensarenSaveAccountStore Load()
        {
            try
            {
                string savePath = SavePath;
                RensarenSaveAccountStore store = null;
                bool loaded = false;

                if (File.Exists(savePath))
                {
                    store = JsonUtility.FromJson<RensarenSaveAccountStore>(File.ReadAllText(savePath));
                    loaded = true;
                }

                // Because loaded is set whenever the file exists, the sibling search runs only
                // when the canonical file is missing.
                if (!loaded && (store == null || store.characters == null || store.characters.Count == 0))
                {
                    RensarenSaveAccountStore sibling = TryLoadNewestSiblingProfile(savePath);
                    // Adopted sibling data is written to the canonical path at once, so the next
                    // start reads it directly; a failed write is ignored and the data is still
                    // returned.
                    if (sibling != null && (sibling.characters?.Count > 0 || (store == null && !string.IsNullOrEmpty(sibling.lastLoginId))))
                    {
                        store = sibling;
                        try
                        {
                            File.WriteAllText(savePath, JsonUtility.ToJson(store, true));
                        }
                        catch { }
                    }
                }

                if (store != null)
                {
                    // Expired deletions are removed before the store is handed out, so callers
                    // never see them.
                    PurgeExpiredDeletes(store);
                    return store;
                }
            }
            catch (Exception e)
            {
                // After any read or parse failure an empty store is returned, and the next save
                // would write it over the file.
                Debug.LogWarning("RensarenSaveProfileStore load fallback: " + e.Message);
                try
                {
                    // The unreadable file is kept aside so the next save does not erase it.
                    if (File.Exists(SavePath))
                        File.Copy(SavePath, SavePath + "." + DateTime.UtcNow.Ticks + ".bak", false);
                }
                catch { }
            }

            // Also reached when the file exists but parsing yields null.
            return new RensarenSaveAccountStore();
        }

        /// <summary>Copies profile data from the newest previous build folder (e.g. a numbered version folder).</summary>
        private static RensarenSaveAccountStore TryLoadNewestSiblingProfile(string canonicalPath)
        {
            try
            {
                DirectoryInfo arRensarenParent = Directory.GetParent(Application.persistentDataPath);
                if (arRensarenParent == null || !arRensarenParent.Exists)
                    return null;

                // The pattern matches the canonical folder and any folder whose name starts with
                // the same text.
                DirectoryInfo[] roots = arRensarenParent.GetDirectories("RENSAREN Mobile 3D Preview*");
                // Folders are sorted newest first, but the winner is chosen by the profile file's
                // own write time below.
                Array.Sort(roots, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));

                RensarenSaveAccountStore best = null;
                DateTime bestWrite = DateTime.MinValue;
                foreach (DirectoryInfo root in roots)
                {
                    string path = Path.Combine(root.FullName, "rensaren_profiles.json");
                    // The canonical file is excluded with a case-insensitive path comparison,
                    // since only other folders are candidates.
                    if (!File.Exists(path) || string.Equals(path, canonicalPath, StringComparison.OrdinalIgnoreCase))
                        continue;

                    DateTime w = File.GetLastWriteTimeUtc(path);
                    // Files not newer than the current best are skipped without parsing. Example:
                    // files written at times 5, 9 and 7, all holding characters, leave the one at
                    // 9 as best.
                    if (best != null && w <= bestWrite)
                        continue;

                    try
                    {
                        RensarenSaveAccountStore store = JsonUtility.FromJson<RensarenSaveAccountStore>(File.ReadAllText(path));
                        // Only stores with at least one character count; unreadable or empty files
                        // are passed over and the search continues.
                        if (store?.characters != null
                            && store.characters.Count > 0)
                        {
                            best = store;
                            bestWrite = w;
                        }
                    }
                    catch { }
                }

                return best;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>Serializes the in-memory cache and queues disk I/O off the main thread without cloud sync.</summary>
        public static void SaveLocalOnly()
        {
            if (_cache == null)
                _cache = new RensarenSaveAccountStore();
            try
            {
                string path = SavePath;
                // JSON is built on the calling thread before queuing, so the written snapshot
                // reflects the cache at call time even if it changes afterwards.
                string json = JsonUtility.ToJson(_cache, false);
                bool startFlush = false;
                lock (_diskWriteLock)
                {
                    // Only the newest pending JSON is kept. Saves that arrive before the flusher
                    // picks it up overwrite earlier pending ones, so bursts of saves collapse into one
                    // or two writes.
                    _pendingPath = path;
                    _pendingJson = json;
                    // The flag keeps at most one flusher task running; a running flusher picks up
                    // the new JSON on its next loop.
                    if (!_flushRunning)
                    {
                        _flushRunning = true;
                        startFlush = true;
                    }
                }
                if (startFlush)
                    Task.Run(FlushDiskQueue);
            }
            catch (Exception e)
            {
                Debug.LogWarning("RensarenSaveProfileStore save warning: " + e.Message);
            }
        }

        public static void Save()
        {
            SaveLocalOnly();
            QueueCloudSyncActiveCharacter();
        }

        /// <summary>
        /// Full-account save written synchronously, then a cloud sync of the active character is queued.
        /// </summary>
        public static void SaveImmediate()
        {
            if (_cache == null)
                _cache = new RensarenSaveAccountStore();
            try
            {
                string path = SavePath;
                string json = JsonUtility.ToJson(_cache, false);
                lock (_diskWriteLock)
                {
                    // Queued JSON is dropped because it is older than what is about to be written,
                    // and holding the lock keeps the flusher from writing between these steps.
                    _pendingJson = null;
                    WriteAtomic(path, json);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("RensarenSaveProfileStore immediate save warning: " + e.Message);
            }
            QueueCloudSyncActiveCharacter();
        }

        /// <summary>Queues a cloud push for the active character only.</summary>
        private static void QueueCloudSyncActiveCharacter()
        {
            if (_cache?.characters == null || _cache.characters.Count == 0)
                return;
            var online = RensarenOnlineClient.Instance;
            if (online == null || !online.IsAuthenticated)
                return;
            // Prefers the world manager's current character data; otherwise the last character in
            // the list is synced.
            var character = RENSAREN.World.RensarenWorldManager.Instance?.Stats?.CharData
                ?? _cache.characters[_cache.characters.Count - 1];
            online.QueueCloudSync(character);
        }

        private static readonly object _diskWriteLock = new object();
        private static string _pendingJson;
        private static string _pendingPath;
        private static bool _flushRunning;

        /// <summary>
        /// Loops until nothing is pending, writing each snapshot while holding the lock. Clearing
        /// _flushRunning inside the lock means a save arriving right after the loop ends starts a
        /// fresh task instead of being stranded. Write errors are swallowed, so a failed snapshot
        /// is lost unless a later save replaces it.
        /// </summary>
        private static void FlushDiskQueue()
        {
            while (true)
            {
                string path;
                string json;
                lock (_diskWriteLock)
                {
                    if (_pendingJson == null)
                    {
                        _flushRunning = false;
                        return;
                    }
                    path = _pendingPath;
                    json = _pendingJson;
                    _pendingJson = null;
                    try
                    {
                        WriteAtomic(path, json);
                    }
                    catch { }
                }
            }
        }

        private static void WriteAtomic(string path, string json)
        {
            // Writing to a temp file first leaves the previous file intact if the write fails
            // partway; File.Replace then swaps it over the existing file with no backup, or Move
            // is used when there is no file yet.
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, json);
            if (File.Exists(path))
                File.Replace(tmp, path, null);
            else
                File.Move(tmp, path);
            try
            {
                // Removes a leftover temp file; failure here is ignored because the main file is
                // already in place.
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch { }
        }

        public static List<RensarenSavedCharacter> GetServerCharacters(string serverName)
        {
            PurgeExpiredDeletes(Store);
            List<RensarenSavedCharacter> list = new List<RensarenSavedCharacter>();
            bool chestMigrated = false;
            RensarenWorldDatabase wd = RensarenWorldDatabase.Instance;
            foreach (RensarenSavedCharacter c in Store.characters)
            {
                // A null or empty server name returns every character; otherwise server names
                // match case-insensitively.
                if (string.IsNullOrEmpty(serverName)
                    || string.Equals(c.serverName, serverName, StringComparison.OrdinalIgnoreCase))
                {
                    if (wd != null)
                    {
                        // World initialization may assign a new chest item id; any such change
                        // triggers a single Save after the loop rather than one per character.
                        int chestBefore = c.chestItemId;
                        wd.EnsureCharacterWorldInitialized(c);
                        if (c.chestItemId != chestBefore)
                            chestMigrated = true;
                    }
                    list.Add(c);
                }
            }
            if (chestMigrated)
                Save();
            return list;
        }

        public static bool CharacterNameExists(string charName)
        {
            foreach (RensarenSavedCharacter c in Store.characters)
            {
                // Names are compared case-insensitively across all servers.
                if (string.Equals(c.characterName, charName, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static void AddCharacter(RensarenSavedCharacter ch)
        {
            if (ch == null)
                return;
            // The character is initialized before insertion so the saved record already carries
            // its world data; this step is skipped when no world database instance exists.
            RensarenWorldDatabase.Instance?.EnsureCharacterWorldInitialized(ch);
            Store.characters.Add(ch);
            Save();
        }

        public static void RequestDelete(RensarenSavedCharacter ch)
        {
            if (ch == null)
                return;
            // Example: a request at tick T stores T plus the delay in ticks, and the first purge
            // at or after that tick removes the record.
            ch.deleteCompleteUtcTicks = DateTime.UtcNow.AddMinutes(DeleteDelayMinutes).Ticks;
            Save();
        }

        public static void RestoreCharacter(RensarenSavedCharacter ch)
        {
            if (ch == null)
                return;
            // Zero marks no pending deletion for both the purge and GetRemainingDeleteTime.
            ch.deleteCompleteUtcTicks = 0;
            Save();
        }

        public static TimeSpan GetRemainingDeleteTime(RensarenSavedCharacter ch)
        {
            if (ch == null || ch.deleteCompleteUtcTicks <= 0)
                return TimeSpan.Zero;
            DateTime complete = new DateTime(ch.deleteCompleteUtcTicks, DateTimeKind.Utc);
            TimeSpan remaining = complete - DateTime.UtcNow;
            // Clamped so an overdue but not yet purged character reports zero instead of a
            // negative span.
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        private static void PurgeExpiredDeletes(RensarenSaveAccountStore store)
        {
            long now = DateTime.UtcNow.Ticks;
            // Only positive completion ticks qualify, so characters with no pending deletion are
            // kept.
            int removed = store.characters.RemoveAll(c =>
                c.deleteCompleteUtcTicks > 0 && now >= c.deleteCompleteUtcTicks);
            if (removed > 0)
            {
                try
                {
                    // Written synchronously under the disk lock so it cannot interleave with the
                    // background flusher; no cloud sync is queued here.
                    lock (_diskWriteLock)
                        WriteAtomic(SavePath, JsonUtility.ToJson(store, true));
                }
                catch { }
            }
        }
    }
}

/*
 * Keeps one persistent connection between the game and its server and surfaces server results to
 * the rest of the game as properties and events. Login, registration, character sync, character
 * deletion and Silk spending are HTTP POST coroutines against an origin resolved from the patch
 * config. The world stream runs on a background WebSocket task that only touches two concurrent
 * queues. Update drains incoming text on the main thread, so every event fires there. Update also
 * runs the debounced cloud sync, reconnects every 5 s and pings every 20 s. EnterOnlineWorld must
 * follow a successful login, because nearly every path checks IsAuthenticated first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using RENSAREN.Data;

namespace RENSAREN.Core
{
    /// <summary>
    /// Persistent online client for the game server.
    /// Handles HTTPS auth, remote character cloud sync, authoritative Silk, and a
    /// dedicated WebSocket /ws stream for non-blocking real-time world packets.
    /// </summary>
    public class RensarenOnlineClient : MonoBehaviour
    {
        /// <summary>
        /// Backing field for the singleton. Either the lazy getter or Awake sets it, and Awake
        /// destroys any later duplicate.
        /// </summary>
        private static RensarenOnlineClient _instance;

        /// <summary>
        /// Lazily creates a hidden GameObject that survives scene loads, so callers can use the
        /// client without placing it in a scene first.
        /// </summary>
        public static RensarenOnlineClient Instance
        {
            get
            {
                if (_instance == null)
                {
                    var go = new GameObject("RensarenOnlineClient");
                    DontDestroyOnLoad(go);
                    _instance = go.AddComponent<RensarenOnlineClient>();
                }
                return _instance;
            }
        }

        // =====================================================================
        // State
        // =====================================================================
        public string AuthToken { get; private set; } = "";
        /// <summary>
        /// Set from the login response. The kick handler does not clear it, unlike AuthToken.
        /// </summary>
        public string Username { get; private set; } = "";
        /// <summary>
        /// Kept at 0 or above by every writer. ApplyAuthoritativeSilk also copies it onto every
        /// stored character.
        /// </summary>
        public int SilkBalance { get; private set; }
        /// <summary>
        /// Starts at 1 and every writer clamps it to at least 1, so the count always includes the
        /// local player.
        /// </summary>
        public int OnlineCount { get; private set; } = 1;

        /// <summary>
        /// Authentication means only that a token string is held. An offline-fallback login or a
        /// kick leaves it empty, which turns off sync, spending and the world socket.
        /// </summary>
        public bool IsAuthenticated => !string.IsNullOrEmpty(AuthToken);
        /// <summary>
        /// Reports only the socket's own state, so it is false while a connection is still
        /// Connecting.
        /// </summary>
        public bool IsWebSocketConnected => _ws != null && _ws.State == WebSocketState.Open;

        // =====================================================================
        // Events (main-thread dispatch)
        // =====================================================================
        public event Action<int, List<RensarenRemotePlayerState>> OnSnapshotReceived;
        /// <summary>
        /// All events below are raised from Update through DispatchIncomingMessage or from
        /// coroutines, both on the Unity main thread, never from the socket task.
        /// </summary>
        public event Action<RensarenRemotePlayerState> OnPlayerJoined;
        public event Action<string> OnPlayerLeft;
        public event Action<RensarenRemotePlayerState> OnPlayerMoved;
        public event Action<RensarenRemotePlayerState> OnPlayerEquipChanged;
        /// <summary>
        /// Arguments are channel, sender, guild name and text. Null strings from the server arrive
        /// as empty strings.
        /// </summary>
        public event Action<int, string, string, string> OnRemoteChatReceived;
        /// <summary>
        /// Arguments are the new balance, the signed change (0 for a plain refresh, minus the price
        /// for a purchase) and a toast text that is never null.
        /// </summary>
        public event Action<int, int, string> OnSilkBalanceChanged;
        public event Action<int> OnOnlineCountChanged;
        public event Action<string> OnSystemMessageReceived;

        // =====================================================================
        // WebSocket plumbing
        // =====================================================================
        private readonly ConcurrentQueue<string> _incomingQueue = new ConcurrentQueue<string>();
        /// <summary>
        /// The background socket task fills the incoming queue and the main thread drains it. For
        /// the outgoing queue the roles are reversed: the main thread fills it and the send loop
        /// drains it.
        /// </summary>
        private readonly ConcurrentQueue<string> _outgoingQueue = new ConcurrentQueue<string>();
        private ClientWebSocket _ws;
        private CancellationTokenSource _wsCts;
        /// <summary>
        /// True between EnterOnlineWorld and DisconnectWebSocket. Update reconnects only while it
        /// is set.
        /// </summary>
        private bool _wantWorldSocket;
        /// <summary>
        /// Earliest unscaled time for the next connection attempt. Setting it to 0 makes the next
        /// Update connect at once.
        /// </summary>
        private float _nextReconnectAt;
        private float _lastPingAt;

        /// <summary>
        /// The last character, city, position and yaw sent to the world. StartWebSocketLoop uses
        /// them to rebuild the enter packet, so a reconnect puts the player back where they last
        /// were.
        /// </summary>
        private RensarenSavedCharacter _activeWorldChar;
        private int _activeCityId;
        private Vector3 _activeSpawnPos;
        private float _activeYaw;

        /// <summary>
        /// Debounce state for QueueCloudSync. A negative due time means nothing is scheduled. The
        /// pending character is the latest one queued.
        /// </summary>
        private float _syncDueTime = -1f;
        private RensarenSavedCharacter _pendingSyncChar;
        /// <summary>
        /// True while a sync request is outstanding. Update holds back the debounced sync until it
        /// clears.
        /// </summary>
        private bool _syncInFlight;

        // =====================================================================
        // Server URL resolution (game API URL without a trailing "/rensaren")
        // =====================================================================
        public static string ResolveServerOrigin()
        {
            // Strips the trailing slash before the suffix check, so a value ending in "/rensaren/"
            // (any letter case) becomes the bare origin. An empty or blank config value yields "",
            // which callers treat as no server.
            string raw = RensarenPatchUpdater.ResolveEffectiveGameApiUrl(RensarenPatchUpdater.LoadConfig());

            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }

            raw = raw.Trim().TrimEnd('/');

            if (raw.EndsWith("/rensaren", StringComparison.OrdinalIgnoreCase))
            {
                raw = raw.Substring(0, raw.Length - "/rensaren".Length);
            }

            return raw;
        }

        public string GetTopUpPortalUrl()
        {
            string origin = ResolveServerOrigin();
            // With no origin configured, a fixed fallback address is returned instead of a
            // server-relative path.
            return string.IsNullOrEmpty(origin) ? "https://www.topup-portal.example/" : origin + "/nap-silk";
        }

        // =====================================================================
        // Lifecycle
        // =====================================================================
        private void Awake()
        {
            // A second instance, such as one placed in a later scene, destroys itself so the
            // existing connection and its queues stay the only ones.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }

        private void Update()
        {
            int processed = 0;
            // At most 64 messages are handled per frame to bound frame time. Any backlog stays
            // queued in order and is handled over later frames.
            while (processed < 64 && _incomingQueue.TryDequeue(out var raw))
            {
                processed++;
                DispatchIncomingMessage(raw);
            }

            // Fires the debounced sync only when it is due, no other sync is running and the
            // player is still logged in. Clearing the pending fields before starting lets a
            // QueueCloudSync made during the request schedule a fresh one. Example: queued at t=10
            // and again at t=11 gives one sync at t=12.5 carrying the t=11 character.
            if (_syncDueTime > 0f && !_syncInFlight && Time.unscaledTime >= _syncDueTime &&
                _pendingSyncChar != null && IsAuthenticated)
            {
                var snapshot = _pendingSyncChar;
                _pendingSyncChar = null;
                _syncDueTime = -1f;
                StartCoroutine(SyncCharacterCoroutine(snapshot, null));
            }

            if (_wantWorldSocket && IsAuthenticated)
            {
                // Reconnects when there is no socket or it has closed or failed. Connecting counts
                // as busy so attempts do not overlap. The 5 s gate limits retries against a server
                // that is down.
                if (_ws == null || (_ws.State != WebSocketState.Open && _ws.State != WebSocketState.Connecting))
                {
                    if (Time.unscaledTime >= _nextReconnectAt)
                    {
                        _nextReconnectAt = Time.unscaledTime + 5f;
                        StartWebSocketLoop();
                    }
                }
                else if (_ws.State == WebSocketState.Open && Time.unscaledTime - _lastPingAt >= 20f)
                {
                    _lastPingAt = Time.unscaledTime;
                    EnqueueWsJson("{\"type\":\"ping\"}");
                }
            }
        }

        /// <summary>
        /// Both teardown paths cancel the background task and dispose the socket, so no send or
        /// receive loop outlives the component.
        /// </summary>
        private void OnDestroy() => DisconnectWebSocket();

        private void OnApplicationQuit() => DisconnectWebSocket();

        // =====================================================================
        // HTTPS auth
        // =====================================================================
        public void RegisterAsync(string username, string password, Action<bool, string> onDone)
        {
            // Registration never falls back to offline mode, so a missing or unreachable server
            // always reports failure.
            StartCoroutine(AuthCoroutine("/api/auth/register", username, password, allowOfflineFallback: false, onDone));
        }

        public void LoginAsync(string username, string password, Action<bool, string> onDone)
        {
            var cfg = RensarenPatchUpdater.LoadConfig();
            // Only login honours the config's offline-fallback switch.
            StartCoroutine(AuthCoroutine("/api/auth/login", username, password, allowOfflineFallback: cfg.allowOfflineFallback, onDone));
        }

        /// <summary>
        /// Calls onDone exactly once with success and a user-facing message. Success with an empty
        /// AuthToken means local offline mode rather than an online session.
        /// </summary>
        private IEnumerator AuthCoroutine(string endpoint, string username, string password, bool allowOfflineFallback, Action<bool, string> onDone)
        {
            string origin = ResolveServerOrigin();
            if (string.IsNullOrEmpty(origin))
            {
                // With no server configured and fallback allowed, the callback reports success
                // without a token, so later online calls quietly do nothing.
                if (allowOfflineFallback)
                {
                    Debug.Log("[RensarenOnlineClient] No server origin configured — continuing in local offline mode.");
                    onDone?.Invoke(true, "Chế độ cục bộ");
                }
                else
                {
                    onDone?.Invoke(false, "Chưa cấu hình địa chỉ máy chủ game.");
                }
                yield break;
            }

            string url = origin + endpoint;
            string json = JsonUtility.ToJson(new RensarenAuthRequestDto { username = username, password = password });

            using var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.timeout = 10;

            yield return req.SendWebRequest();

            string responseBody = req.downloadHandler?.text ?? "";
            // Counts as unreachable a connection error, no HTTP status at all, or a gateway or
            // availability status of 502 and above. Other 4xx/5xx responses fall through so their
            // JSON error message can be shown.
            bool transportFailure = req.result == UnityWebRequest.Result.ConnectionError ||
                                    req.responseCode == 0 ||
                                    req.responseCode >= 502;

            if (transportFailure)
            {
                Debug.LogWarning($"[RensarenOnlineClient] {endpoint} unreachable ({req.error}). allowOfflineFallback={allowOfflineFallback}");
                if (allowOfflineFallback)
                {
                    // Clears any token from an earlier session so the offline session is not
                    // treated as authenticated.
                    AuthToken = "";
                    onDone?.Invoke(true, "Máy chủ đang bảo trì — tạm vào chế độ cục bộ.");
                }
                else
                {
                    onDone?.Invoke(false, "Không thể kết nối máy chủ Thiên Bình. Vui lòng kiểm tra kết nối mạng.");
                }
                yield break;
            }

            RensarenAuthResponseDto response = null;
            try
            {
                // A non-JSON body, such as an HTML error page, leaves response null. The generic
                // message below then includes the HTTP status.
                response = JsonUtility.FromJson<RensarenAuthResponseDto>(responseBody);
            }
            catch
            {
                // handled below
            }

            // A body that parses but lacks ok or a token also counts as failure, and the server's
            // own message is preferred when present.
            if (response == null || !response.ok || string.IsNullOrEmpty(response.token))
            {
                string msg = !string.IsNullOrEmpty(response?.message) ? response.message : $"Lỗi đăng nhập (HTTP {req.responseCode}).";
                onDone?.Invoke(false, msg);
                yield break;
            }

            AuthToken = response.token;
            Username = response.username;
            SilkBalance = Mathf.Max(0, response.silkBalance);
            OnlineCount = Mathf.Max(1, response.onlineCount);

            // The server's character list replaces the local profile's list completely. A missing
            // list becomes empty rather than keeping stale local characters.
            var store = RensarenSaveProfileStore.Store;
            store.lastLoginId = response.username;
            store.lastPassword = password;
            store.selectedServer = "Thiên Bình";
            store.characters = response.characters ?? new List<RensarenSavedCharacter>();
            for (int i = 0; i < store.characters.Count; i++)
            {
                if (store.characters[i] != null)
                {
                    // Every character shares the account-wide Silk balance.
                    store.characters[i].silkBalance = SilkBalance;
                }
            }

            // Writes the profile to disk only. The characters just came from the server, so
            // nothing is pushed back.
            RensarenSaveProfileStore.SaveLocalOnly();

            Debug.Log($"[RensarenOnlineClient] Authenticated '{Username}' on {origin} (chars={store.characters.Count}, silk={SilkBalance}, online={OnlineCount})");

            onDone?.Invoke(true, response.message);
        }

        // =====================================================================
        // Cloud character sync (HTTPS) — source of truth lives on server
        // =====================================================================
        public void SyncCharacterImmediate(RensarenSavedCharacter ch, Action<bool, string> onDone = null)
        {
            // Offline or with nothing to send, this reports success with no message, so callers
            // can treat a local save as complete.
            if (ch == null || !IsAuthenticated)
            {
                onDone?.Invoke(true, "");
                return;
            }
            StartCoroutine(SyncCharacterCoroutine(ch, onDone));
        }

        public void QueueCloudSync(RensarenSavedCharacter ch)
        {
            if (ch == null || !IsAuthenticated)
            {
                return;
            }
            // Replaces any pending character but keeps an existing due time, so repeated calls
            // send only the newest state 2.5 s after the first call in the burst.
            _pendingSyncChar = ch;
            if (_syncDueTime < 0f)
            {
                _syncDueTime = Time.unscaledTime + 2.5f;
            }
        }

        /// <summary>
        /// Uploads the whole character as JSON. On success it takes the server's Silk balance as
        /// the truth, overriding whatever the client sent.
        /// </summary>
        private IEnumerator SyncCharacterCoroutine(RensarenSavedCharacter ch, Action<bool, string> onDone)
        {
            string origin = ResolveServerOrigin();
            if (string.IsNullOrEmpty(origin) || !IsAuthenticated || ch == null)
            {
                onDone?.Invoke(true, "");
                yield break;
            }

            // Set only after the early exits and cleared right after the response, so Update's
            // debounced sync never overlaps a request that is actually in flight.
            _syncInFlight = true;

            string url = origin + "/api/characters/sync";
            string json = JsonUtility.ToJson(ch);

            using var req = new UnityWebRequest(url, UnityWebRequest.kHttpVerbPOST);
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + AuthToken);
            req.timeout = 10;

            yield return req.SendWebRequest();

            _syncInFlight = false;
            string responseBody = req.downloadHandler?.text ?? "";
            // Unlike login, only a connection error or status 0 counts as a transport failure
            // here. It is reported as success so the player keeps playing on the local save.
            bool transportFailure = req.result == UnityWebRequest.Result.ConnectionError || req.responseCode == 0;

            if (transportFailure)
            {
                onDone?.Invoke(true, "");
                yield break;
            }

            RensarenSyncCharResponseDto response = null;
            try
            {
                response = JsonUtility.FromJson<RensarenSyncCharResponseDto>(responseBody);
            }
            catch
            {
                // ignore
            }

            if (response != null && response.ok)
            {
                // An added amount of 0 marks this as a refresh rather than a purchase.
                ApplyAuthoritativeSilk(response.silkBalance, 0, null);
                onDone?.Invoke(true, response.message);
            }
            else
            {
                string msg = !string.IsNullOrEmpty(response?.message) ? response.message : "Không thể đồng bộ nhân vật lên máy chủ.";
                onDone?.Invoke(false, msg);
            }
        }

        public void DeleteCharacterCloud(string characterName)
        {
            if (string.IsNullOrWhiteSpace(characterName) || !IsAuthenticated)
            {
                return;
            }
            // The request is fire-and-forget. Neither the result nor the response body is read,
            // and the local deletion stays as it is.
            StartCoroutine(DeleteCharCoroutine(characterName));
        }

        private IEnumerator DeleteCharCoroutine(string characterName)
        {
            string origin = ResolveServerOrigin();
            if (string.IsNullOrEmpty(origin))
            {
                yield break;
            }

            string json = JsonUtility.ToJson(new RensarenDeleteCharRequestDto { characterName = characterName });

            using var req = new UnityWebRequest(origin + "/api/characters/delete", UnityWebRequest.kHttpVerbPOST);
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + AuthToken);
            req.timeout = 8;

            yield return req.SendWebRequest();
        }

        // =====================================================================
        // Authoritative Silk spend (Item Mall)
        // =====================================================================
        public void SpendSilkOnline(int amount, string reason, int itemId, Action<bool, string, int> onDone)
        {
            if (!IsAuthenticated)
            {
                onDone?.Invoke(false, "Vui lòng đăng nhập trực tuyến để giao dịch Item Mall.", SilkBalance);
                return;
            }
            StartCoroutine(SpendSilkCoroutine(amount, reason, itemId, onDone));
        }

        /// <summary>
        /// Reports success, message and resulting balance. On failure it passes the server's
        /// balance when a response parsed, otherwise the cached SilkBalance.
        /// </summary>
        private IEnumerator SpendSilkCoroutine(int amount, string reason, int itemId, Action<bool, string, int> onDone)
        {
            string origin = ResolveServerOrigin();
            // The item id is sent as a string.
            string json = JsonUtility.ToJson(new RensarenSpendSilkRequestDto { amount = amount, reason = reason, itemId = itemId.ToString() });

            using var req = new UnityWebRequest(origin + "/api/silk/spend", UnityWebRequest.kHttpVerbPOST);
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + AuthToken);
            req.timeout = 10;

            yield return req.SendWebRequest();

            string responseBody = req.downloadHandler?.text ?? "";
            RensarenSpendSilkResponseDto response = null;
            try
            {
                response = JsonUtility.FromJson<RensarenSpendSilkResponseDto>(responseBody);
            }
            catch
            {
                // ignore
            }

            if (response != null && response.ok)
            {
                // Passes minus the price as the change, so listeners can show the deduction.
                // Example: a 50-Silk item taking the balance from 200 to 150 raises (150, -50,
                // "").
                ApplyAuthoritativeSilk(response.silkBalance, -amount, null);
                onDone?.Invoke(true, response.message, response.silkBalance);
            }
            else
            {
                string msg = !string.IsNullOrEmpty(response?.message) ? response.message : "Không thể kết nối máy chủ để thanh toán Silk.";
                onDone?.Invoke(false, msg, response != null ? response.silkBalance : SilkBalance);
            }
        }

        // =====================================================================
        // WebSocket world stream
        // =====================================================================
        public void EnterOnlineWorld(RensarenSavedCharacter ch, int cityId, Vector3 pos, float yaw)
        {
            if (ch == null || !IsAuthenticated)
            {
                return;
            }

            // Remembered even before a socket exists so that StartWebSocketLoop can send the enter
            // packet once connected.
            _activeWorldChar = ch;
            _activeCityId = cityId;
            _activeSpawnPos = pos;
            _activeYaw = yaw;
            _wantWorldSocket = true;

            if (IsWebSocketConnected)
            {
                // On a live socket the enter packet is queued directly. Otherwise clearing the
                // reconnect gate lets the next Update open the socket, which then sends the stored
                // enter packet itself.
                EnqueueWsJson(BuildEnterPacketJson("enter", ch, cityId, pos, yaw));
            }
            else
            {
                _nextReconnectAt = 0f;
            }
        }

        public void SendMoveUpdate(int cityId, Vector3 pos, float yaw, string anim, int level, int hp, int maxHp)
        {
            // Position is recorded even when offline, so a reconnect re-enters at the latest spot
            // rather than the original spawn.
            _activeCityId = cityId;
            _activeSpawnPos = pos;
            _activeYaw = yaw;

            if (!IsWebSocketConnected)
            {
                return;
            }

            var pkt = new RensarenWsMoveOutgoing
            {
                type = "move",
                cityId = cityId,
                x = pos.x,
                y = pos.y,
                z = pos.z,
                yaw = yaw,
                anim = anim ?? "idle",
                level = level,
                hp = hp,
                maxHp = Mathf.Max(1, maxHp)
            };
            EnqueueWsJson(JsonUtility.ToJson(pkt));
        }

        /// <summary>
        /// Uses the full enter packet shape with type "equip", so remote clients get the complete
        /// appearance rather than a diff.
        /// </summary>
        public void SendEquipUpdate(RensarenSavedCharacter ch, int cityId, Vector3 pos, float yaw)
        {
            if (ch == null || !IsWebSocketConnected)
            {
                return;
            }
            // Later reconnects will announce the new equipment.
            _activeWorldChar = ch;
            EnqueueWsJson(BuildEnterPacketJson("equip", ch, cityId, pos, yaw));
        }

        /// <summary>
        /// Blank text is dropped. A null target becomes an empty string, which is what a
        /// non-whisper channel is given by default.
        /// </summary>
        public void SendChat(int channel, string text, string target = "")
        {
            if (!IsWebSocketConnected || string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            var pkt = new RensarenWsChatOutgoing
            {
                type = "chat",
                channel = channel,
                text = text,
                target = target ?? ""
            };
            EnqueueWsJson(JsonUtility.ToJson(pkt));
        }

        public void DisconnectWebSocket()
        {
            // Clearing the flag first stops Update from reopening the socket. Cancel stops the
            // background loops before Dispose releases the socket, and errors from either step are
            // swallowed.
            _wantWorldSocket = false;
            try
            {
                _wsCts?.Cancel();
            }
            catch
            {
                // ignore
            }

            try
            {
                _ws?.Dispose();
            }
            catch
            {
                // ignore
            }

            _ws = null;
            _wsCts = null;
        }

        /// <summary>
        /// Builds the packet that fully describes a character to other players: appearance,
        /// equipment, guild and vitals. Used for both enter and equip.
        /// </summary>
        private static string BuildEnterPacketJson(string type, RensarenSavedCharacter ch, int cityId, Vector3 pos, float yaw)
        {
            var pkt = new RensarenWsEnterOutgoing
            {
                type = type,
                characterName = ch.characterName ?? "",
                cityId = cityId,
                x = pos.x,
                y = pos.y,
                z = pos.z,
                yaw = yaw,
                anim = "idle",
                level = Mathf.Max(1, ch.level),

                race = ch.race,
                gender = ch.gender,
                bodyIndex = ch.bodyIndex,
                heightIndex = ch.heightIndex,
                volumeIndex = ch.volumeIndex,

                armorIndex = ch.armorIndex,
                weaponId = ch.weaponId,
                shieldId = ch.shieldId,

                headItemId = ch.headItemId,
                shoulderItemId = ch.shoulderItemId,
                chestItemId = ch.chestItemId,
                legsItemId = ch.legsItemId,
                handsItemId = ch.handsItemId,
                feetItemId = ch.feetItemId,

                avatarHatId = ch.avatarHatId,
                avatarDressId = ch.avatarDressId,

                jobSuitId = ch.jobSuitId,
                jobType = ch.jobType,

                guildName = ch.guildName ?? "",

                hp = Mathf.Max(1, Mathf.RoundToInt(ch.hp)),
                maxHp = Mathf.Max(1, Mathf.RoundToInt(ch.maxHp))
            };

            return JsonUtility.ToJson(pkt);
        }

        /// <summary>
        /// Drops the oldest queued packets once more than 64 are waiting, so a stalled connection
        /// keeps only the most recent traffic instead of growing without bound.
        /// </summary>
        private void EnqueueWsJson(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            while (_outgoingQueue.Count > 64 && _outgoingQueue.TryDequeue(out _)) { }
            _outgoingQueue.Enqueue(json);
        }

        /// <summary>
        /// Replaces any previous socket and starts a background task that connects, then runs a
        /// send loop and a receive loop until cancellation, a close frame or an error.
        /// </summary>
        private void StartWebSocketLoop()
        {
            string origin = ResolveServerOrigin();
            if (string.IsNullOrEmpty(origin) || !IsAuthenticated)
            {
                return;
            }

            // Upgrade https:// → wss:// / http:// → ws://.
            string wsOrigin = origin.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? "wss://" + origin.Substring(8)
                : origin.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                    ? "ws://" + origin.Substring(7)
                    : origin;
            // The token goes in the query string, escaped so its characters survive URL parsing.
            string wsUrl = wsOrigin + "/ws?token=" + Uri.EscapeDataString(AuthToken);

            // Cancels the old task before disposing its socket, so the old loops end on
            // cancellation rather than on use after dispose.
            try
            {
                _wsCts?.Cancel();
            }
            catch
            {
                // ignore
            }

            try
            {
                _ws?.Dispose();
            }
            catch
            {
                // ignore
            }

            _wsCts = new CancellationTokenSource();
            // The task captures local copies of the socket and token source. A later reconnect
            // replaces the fields without redirecting this task's loops.
            var cts = _wsCts;
            var ws = new ClientWebSocket();
            _ws = ws;

            // Built here on the main thread from the stored world state, before the background
            // task starts.
            string initialEnterJson = _activeWorldChar != null
                ? BuildEnterPacketJson("enter", _activeWorldChar, _activeCityId, _activeSpawnPos, _activeYaw)
                : null;

            _ = Task.Run(async () =>
            {
                try
                {
                    await ws.ConnectAsync(new Uri(wsUrl), cts.Token);
                    Debug.Log("[RensarenOnlineClient] WebSocket connected -> " + wsOrigin + "/ws");

                    if (!string.IsNullOrEmpty(initialEnterJson))
                    {
                        // Queued only after the connection succeeds, so a failed attempt leaves no
                        // stale enter packet behind.
                        EnqueueWsJson(initialEnterJson);
                    }

                    // Polls the outgoing queue every 15 ms when idle and sends one whole text
                    // frame per queued JSON string.
                    var sendLoop = Task.Run(async () =>
                    {
                        while (!cts.IsCancellationRequested && ws.State == WebSocketState.Open)
                        {
                            if (_outgoingQueue.TryDequeue(out var outJson))
                            {
                                byte[] outBytes = Encoding.UTF8.GetBytes(outJson);
                                await ws.SendAsync(new ArraySegment<byte>(outBytes), WebSocketMessageType.Text, true, cts.Token);
                            }
                            else
                            {
                                await Task.Delay(15, cts.Token);
                            }
                        }
                    }, cts.Token);

                    // A message larger than the 16 KB buffer arrives in several reads. The builder
                    // joins them until EndOfMessage, so only complete messages reach the incoming
                    // queue.
                    var recvBuffer = new byte[16 * 1024];
                    var sb = new StringBuilder();
                    while (!cts.IsCancellationRequested && ws.State == WebSocketState.Open)
                    {
                        var result = await ws.ReceiveAsync(new ArraySegment<byte>(recvBuffer), cts.Token);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A server close frame ends the receive loop. The task then waits for
                            // the send loop, which stops once the socket is no longer open.
                            break;
                        }

                        sb.Append(Encoding.UTF8.GetString(recvBuffer, 0, result.Count));
                        if (result.EndOfMessage)
                        {
                            _incomingQueue.Enqueue(sb.ToString());
                            sb.Clear();
                        }
                    }

                    try
                    {
                        await sendLoop;
                    }
                    catch
                    {
                        // send loop cancelled on disconnect
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation from DisconnectWebSocket or a reconnect is silent. Only
                    // unexpected drops are logged, and Update's reconnect timer handles recovery.
                    if (!cts.IsCancellationRequested)
                    {
                        Debug.LogWarning("[RensarenOnlineClient] WebSocket disconnected: " + ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Parses every message into one flat DTO holding the fields of all message types, then
        /// switches on its type. Empty, malformed or unknown messages are ignored.
        /// </summary>
        private void DispatchIncomingMessage(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return;
            }

            RensarenWsBaseMsg baseMsg;
            try
            {
                baseMsg = JsonUtility.FromJson<RensarenWsBaseMsg>(raw);
            }
            catch
            {
                return;
            }

            if (baseMsg == null || string.IsNullOrEmpty(baseMsg.type))
            {
                return;
            }

            switch (baseMsg.type)
            {
                case "snapshot":
                    // A snapshot carries the online count and Silk balance along with the city's
                    // player list. A missing list is passed as an empty list so handlers can
                    // rebuild without null checks.
                    OnlineCount = Mathf.Max(1, baseMsg.onlineCount);
                    ApplyAuthoritativeSilk(baseMsg.silkBalance, 0, null);
                    OnOnlineCountChanged?.Invoke(OnlineCount);
                    OnSnapshotReceived?.Invoke(baseMsg.cityId, baseMsg.players ?? new List<RensarenRemotePlayerState>());
                    break;

                case "join":
                    if (baseMsg.player != null)
                    {
                        OnPlayerJoined?.Invoke(baseMsg.player);
                    }
                    break;

                case "leave":
                    if (!string.IsNullOrEmpty(baseMsg.characterName))
                    {
                        OnPlayerLeft?.Invoke(baseMsg.characterName);
                    }
                    break;

                case "move":
                    // Move packets are flat, so a partial player state is built from them.
                    // Appearance fields keep their defaults, and handlers should update only
                    // position, animation and vitals.
                    OnPlayerMoved?.Invoke(new RensarenRemotePlayerState
                    {
                        characterName = baseMsg.characterName,
                        cityId = baseMsg.cityId,
                        x = baseMsg.x,
                        y = baseMsg.y,
                        z = baseMsg.z,
                        yaw = baseMsg.yaw,
                        anim = baseMsg.anim,
                        level = baseMsg.level,
                        hp = baseMsg.hp,
                        maxHp = baseMsg.maxHp
                    });
                    break;

                case "equip":
                    if (baseMsg.player != null)
                    {
                        OnPlayerEquipChanged?.Invoke(baseMsg.player);
                    }
                    break;

                case "chat":
                    OnRemoteChatReceived?.Invoke(baseMsg.channel, baseMsg.sender ?? "", baseMsg.guildName ?? "", baseMsg.text ?? "");
                    break;

                case "silk_update":
                    // Server-pushed balance changes, such as a top-up, carry their own amount and
                    // toast text.
                    ApplyAuthoritativeSilk(baseMsg.silkBalance, baseMsg.addedSilk, baseMsg.message);
                    break;

                case "rates_update":
                    if (baseMsg.rates != null)
                    {
                        // Applies the server's new rates first, then announces them from the
                        // applied values, each formatted with one decimal place.
                        RensarenServerRates.ApplyDto(baseMsg.rates, fromVps: true);
                        OnSystemMessageReceived?.Invoke($"[Máy chủ Thiên Bình] Tỉ lệ mới: EXP {RensarenServerRates.ExpRate:F1}x • SP {RensarenServerRates.SpRate:F1}x • Rớt đồ {RensarenServerRates.EquipDropRate:F1}x");
                    }
                    break;

                case "online_count":
                    OnlineCount = Mathf.Max(1, baseMsg.count);
                    OnOnlineCountChanged?.Invoke(OnlineCount);
                    break;

                case "system":
                    if (!string.IsNullOrEmpty(baseMsg.text))
                    {
                        OnSystemMessageReceived?.Invoke(baseMsg.text);
                    }
                    break;

                case "kicked":
                    // A kick disconnects, which also clears _wantWorldSocket, and drops the token,
                    // so no reconnect or further online call happens until the next login.
                    DisconnectWebSocket();
                    AuthToken = "";
                    OnSystemMessageReceived?.Invoke(baseMsg.reason ?? "Phiên đăng nhập đã bị ngắt kết nối.");
                    break;
            }
        }

        /// <summary>
        /// Makes the server's balance the single value shown everywhere. It clamps the balance at
        /// 0, copies it onto every stored character and the active world character, then raises the
        /// change event with a toast that is never null.
        /// </summary>
        private void ApplyAuthoritativeSilk(int newBalance, int addedSilk, string toastMessage)
        {
            SilkBalance = Mathf.Max(0, newBalance);

            var store = RensarenSaveProfileStore.Store;
            if (store?.characters != null)
            {
                for (int i = 0; i < store.characters.Count; i++)
                {
                    if (store.characters[i] != null)
                    {
                        store.characters[i].silkBalance = SilkBalance;
                    }
                }
            }

            if (_activeWorldChar != null)
            {
                _activeWorldChar.silkBalance = SilkBalance;
            }

            OnSilkBalanceChanged?.Invoke(SilkBalance, addedSilk, toastMessage ?? "");
        }
    }
}

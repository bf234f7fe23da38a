/*
 * Shows the other players in the current zone and keeps them in step with the online client. Bind
 * must run first: it creates a scene root, subscribes once to the client's events, and clears any
 * old avatars. The event handlers spawn, update or remove entries in the case-insensitive avatar
 * dictionary, and rebuild appearance when equipment or a full snapshot arrives. Each frame, Update
 * sends the local player's position at a limited rate, then eases each remote avatar toward its
 * latest network target and places its screen-space nameplate. Chat, Silk and system events are
 * also passed to the HUD.
 */
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public class RensarenRemotePlayerManager : MonoBehaviour
    {
        /// <summary>
        /// Holds one remote player: the latest network state, the scene object it moves, its easing
        /// targets and its nameplate and chat bubble UI. The nameplate sits under the world
        /// nameplate layer, not under root, so every removal path has to destroy both objects.
        /// </summary>
        private class RemoteAvatar
        {
            public string characterName;
            public RensarenRemotePlayerState state;
            public GameObject root;
            public RensarenCharacterAssembler assembler;
            /// <summary>
            /// The latest network position and yaw. Update moves root toward these values instead
            /// of jumping to them.
            /// </summary>
            public Vector3 targetPos;
            public float targetYaw;
            public RectTransform nameplateRt;
            public Text nameplateTxt;
            public GameObject bubbleGo;
            public Text bubbleTxt;
            /// <summary>
            /// This is measured in unscaled time, the same clock Update uses to hide the bubble.
            /// </summary>
            public float bubbleHideAt;
            /// <summary>
            /// This holds the last animation passed to the assembler. It is reset to empty after a
            /// rebuild so that the next Update plays the animation again on the new model.
            /// </summary>
            public string currentAnim = "";
        }

        /// <summary>
        /// Keys ignore case, so "Ana" and "ana" refer to the same avatar. This matches the
        /// case-insensitive self-name checks in the join and spawn paths.
        /// </summary>
        private readonly Dictionary<string, RemoteAvatar> _avatars =
            new Dictionary<string, RemoteAvatar>(System.StringComparer.OrdinalIgnoreCase);

        private RensarenWorldManager _world;
        private Transform _remoteRoot;
        private float _nextMoveSendAt;
        /// <summary>
        /// This starting value is very far from any real spot, so the first position check always
        /// counts as changed and the first packet goes out at once.
        /// </summary>
        private Vector3 _lastSentPos = new Vector3(1e9f, 0f, 1e9f);
        private float _lastSentYaw = -999f;
        private string _lastSentAnim = "";
        /// <summary>
        /// Any send resets this timer. A heartbeat therefore goes out only after 2.5 seconds with
        /// no other send.
        /// </summary>
        private float _lastForceHeartbeatAt;
        /// <summary>
        /// This stops a second Bind call from adding the same handlers twice.
        /// </summary>
        private bool _subscribed;

        /// <summary>Số người chơi thật đang hiển thị trong Zone hiện tại (không bao gồm chính mình).</summary>
        public int RemotePlayerCount => _avatars.Count;

        /// <summary>
        /// Calling Bind again keeps the existing subscription and root, but it removes every avatar
        /// that is shown now.
        /// </summary>
        public void Bind(RensarenWorldManager world)
        {
            _world = world;
            EnsureRoot();
            Subscribe();
            ClearAllRemotePlayers();
        }

        /// <summary>
        /// The root is made at the top level of the scene and not as a child of this component. For
        /// that reason OnDestroy destroys it on its own.
        /// </summary>
        private void EnsureRoot()
        {
            if (_remoteRoot == null)
            {
                GameObject root = new GameObject("OnlineRemotePlayers");
                _remoteRoot = root.transform;
            }
        }

        private void Subscribe()
        {
            if (_subscribed) return;
            RensarenOnlineClient client = RensarenOnlineClient.Instance;
            client.OnSnapshotReceived += HandleSnapshot;
            client.OnPlayerJoined += HandlePlayerJoined;
            client.OnPlayerLeft += HandlePlayerLeft;
            client.OnPlayerMoved += HandlePlayerMoved;
            client.OnPlayerEquipChanged += HandlePlayerEquipChanged;
            client.OnRemoteChatReceived += HandleRemoteChat;
            client.OnSilkBalanceChanged += HandleSilkChanged;
            client.OnSystemMessageReceived += HandleSystemMessage;
            _subscribed = true;
        }

        /// <summary>
        /// Handlers are removed only while the client instance still exists. The avatars and the
        /// root are destroyed in either case.
        /// </summary>
        private void OnDestroy()
        {
            if (_subscribed && RensarenOnlineClient.Instance != null)
            {
                RensarenOnlineClient client = RensarenOnlineClient.Instance;
                client.OnSnapshotReceived -= HandleSnapshot;
                client.OnPlayerJoined -= HandlePlayerJoined;
                client.OnPlayerLeft -= HandlePlayerLeft;
                client.OnPlayerMoved -= HandlePlayerMoved;
                client.OnPlayerEquipChanged -= HandlePlayerEquipChanged;
                client.OnRemoteChatReceived -= HandleRemoteChat;
                client.OnSilkBalanceChanged -= HandleSilkChanged;
                client.OnSystemMessageReceived -= HandleSystemMessage;
                _subscribed = false;
            }
            ClearAllRemotePlayers();
            if (_remoteRoot != null)
                Destroy(_remoteRoot.gameObject);
        }

        /// <summary>
        /// This destroys both the avatar object and its nameplate for each entry, because they live
        /// under different parents.
        /// </summary>
        public void ClearAllRemotePlayers()
        {
            foreach (KeyValuePair<string, RemoteAvatar> kv in _avatars)
            {
                if (kv.Value.root != null)
                    Destroy(kv.Value.root);
                if (kv.Value.nameplateRt != null)
                    Destroy(kv.Value.nameplateRt.gameObject);
            }
            _avatars.Clear();
        }

        /// <summary>
        /// Each frame does two jobs: it sends the local player's movement, then it animates every
        /// remote avatar and places its nameplate.
        /// </summary>
        private void Update()
        {
            // Nothing runs until Bind has supplied a world whose character data is loaded.
            if (_world == null || _world.Stats?.CharData == null) return;

            RensarenOnlineClient client = RensarenOnlineClient.Instance;
            if (client != null && client.IsWebSocketConnected && _world.PlayerCtrl != null)
            {
                float now = Time.unscaledTime;
                // _nextMoveSendAt moves forward only when a packet is sent, so while nothing
                // changes the checks below run every frame.
                if (now >= _nextMoveSendAt)
                {
                    Transform playerTr = _world.PlayerCtrl.transform;
                    Vector3 pos = playerTr.position;
                    float yaw = playerTr.eulerAngles.y;
                    string anim = ResolveLocalAnimState();
                    // The thresholds are 0.04 squared, which is 0.2 units, and 2.5 degrees.
                    // DeltaAngle wraps around, so a yaw of 359 against 1 is a 2 degree change and
                    // does not trigger a send.
                    bool posChanged = (pos - _lastSentPos).sqrMagnitude > 0.04f;
                    bool yawChanged = Mathf.Abs(Mathf.DeltaAngle(yaw, _lastSentYaw)) > 2.5f;
                    bool animChanged = anim != _lastSentAnim;
                    bool heartbeatDue = now - _lastForceHeartbeatAt >= 2.5f;

                    if (posChanged || yawChanged || animChanged || heartbeatDue)
                    {
                        _lastSentPos = pos;
                        _lastSentYaw = yaw;
                        _lastSentAnim = anim;
                        _lastForceHeartbeatAt = now;
                        _nextMoveSendAt = now + 0.125f; // tối đa 8 gói/giây

                        RensarenSavedCharacter save = _world.Stats.CharData;
                        // The id of the loaded city wins. The saved city id is used only when no
                        // city is loaded.
                        int cityId = _world.CurrentCity != null ? _world.CurrentCity.id : save.cityId;
                        // HP is rounded to an integer, and max HP is kept at 1 or more. For
                        // example, a max HP of 0.4 rounds to 0 and is sent as 1.
                        client.SendMoveUpdate(
                            cityId,
                            pos,
                            yaw,
                            anim,
                            save.level,
                            Mathf.RoundToInt(save.hp),
                            Mathf.Max(1, Mathf.RoundToInt(save.maxHp)));
                    }
                }
            }

            // The world camera is preferred, with the main camera as the fallback. If both are
            // null, nameplate placement skips itself.
            Camera cam = _world.WorldCam != null ? _world.WorldCam.GetComponent<Camera>() : Camera.main;
            float dt = Time.deltaTime;
            float unscaledTime = Time.unscaledTime;
            foreach (KeyValuePair<string, RemoteAvatar> kv in _avatars)
            {
                RemoteAvatar av = kv.Value;
                if (av.root == null) continue;

                Vector3 current = av.root.transform.position;
                // This is a squared distance. It is compared with 900, which means 30 units, to
                // choose between a snap and an eased move.
                float dist = (av.targetPos - current).sqrMagnitude;
                // Teleport ngay nếu quá xa (đổi zone / lag spike)
                if (dist > 30f * 30f)
                    av.root.transform.position = av.targetPos;
                else
                    av.root.transform.position = Vector3.Lerp(current, av.targetPos, Mathf.Clamp01(dt * 11f));

                // The step is dt*12, clamped to 1. At 60 fps that turns the avatar about a fifth
                // of the way toward the target yaw each frame. On long frames the clamp stops it
                // from overshooting.
                Quaternion targetRot = Quaternion.Euler(0f, av.targetYaw, 0f);
                av.root.transform.rotation = Quaternion.Slerp(av.root.transform.rotation, targetRot, Mathf.Clamp01(dt * 12f));

                // When the avatar is still more than 0.5 units behind its target, it plays "run"
                // whatever the network says. Otherwise it plays the network animation, or "idle"
                // if that is empty.
                string desiredAnim = dist > 0.5f * 0.5f ? "run" : string.IsNullOrEmpty(av.state.anim) ? "idle" : av.state.anim;
                if (av.assembler != null && desiredAnim != av.currentAnim)
                {
                    av.currentAnim = desiredAnim;
                    // The flag is false only for "attack"; every other state passes true.
                    bool oneShot = desiredAnim != "attack";
                    av.assembler.PlayActionState(desiredAnim, av.state.weaponId, oneShot, -1f);
                }

                // This hides a bubble once its deadline passes. Showing a new message moves the
                // deadline forward.
                if (av.bubbleGo != null && av.bubbleGo.activeSelf && unscaledTime >= av.bubbleHideAt)
                    av.bubbleGo.SetActive(false);

                UpdateNameplateScreenPos(av, cam);
            }
        }

        /// <summary>
        /// Returns "attack" while the player is in combat stance and the last combat action was
        /// under 0.7 seconds ago. Otherwise it returns "run" when the player is more than 0.3 units
        /// from the last sent position. Because the check uses the last sent position and not last
        /// frame's, movement adds up across throttled frames. For example, if the last send was at
        /// x=0 and the player is now at x=0.35, the result is "run".
        /// </summary>
        private string ResolveLocalAnimState()
        {
            if (_world.Combat != null && _world.Combat.IsInCombatStance && _world.SecondsSinceLastCombat < 0.7f)
                return "attack";
            float dist = (_world.PlayerCtrl.transform.position - _lastSentPos).sqrMagnitude;
            if (dist > 0.3f * 0.3f)
                return "run";
            return "idle";
        }

        /// <summary>
        /// A snapshot replaces the whole set. Every avatar is destroyed first, so a null list
        /// leaves the zone empty.
        /// </summary>
        private void HandleSnapshot(int cityId, List<RensarenRemotePlayerState> players)
        {
            ClearAllRemotePlayers();
            if (players == null) return;
            for (int i = 0; i < players.Count; i++)
                SpawnOrUpdateAvatar(players[i], true);
        }

        /// <summary>
        /// Joins for the local character's own name are dropped, so the player never sees a copy of
        /// themselves.
        /// </summary>
        private void HandlePlayerJoined(RensarenRemotePlayerState st)
        {
            if (st == null || string.IsNullOrEmpty(st.characterName)) return;
            if (_world?.Stats?.CharData != null && string.Equals(st.characterName, _world.Stats.CharData.characterName, System.StringComparison.OrdinalIgnoreCase))
                return;
            SpawnOrUpdateAvatar(st, true);
        }

        private void HandlePlayerLeft(string characterName)
        {
            if (string.IsNullOrEmpty(characterName)) return;
            if (_avatars.TryGetValue(characterName, out RemoteAvatar av))
            {
                if (av.root != null)
                    Destroy(av.root);
                if (av.nameplateRt != null)
                    Destroy(av.nameplateRt.gameObject);
                _avatars.Remove(characterName);
            }
        }

        /// <summary>
        /// Only players that already have an avatar are updated. A move for an unknown name is
        /// ignored until a snapshot, join or equip event creates the avatar. Fields are copied into
        /// the stored state object instead of replacing it, so appearance fields are kept.
        /// </summary>
        private void HandlePlayerMoved(RensarenRemotePlayerState st)
        {
            if (st == null || string.IsNullOrEmpty(st.characterName)) return;
            if (!_avatars.TryGetValue(st.characterName, out RemoteAvatar av))
                return;
            av.state.x = st.x;
            av.state.y = st.y;
            av.state.z = st.z;
            av.state.yaw = st.yaw;
            av.state.anim = st.anim;
            av.state.level = st.level;
            av.targetPos = new Vector3(st.x, st.y, st.z);
            av.targetYaw = st.yaw;
            // The level may have changed, so the label is rebuilt on each move.
            if (av.nameplateTxt != null)
                av.nameplateTxt.text = FormatNameplateLabel(av.state);
        }

        /// <summary>
        /// An equip change always rebuilds the model. If the name is unknown, it creates the
        /// avatar.
        /// </summary>
        private void HandlePlayerEquipChanged(RensarenRemotePlayerState st)
        {
            if (st == null || string.IsNullOrEmpty(st.characterName)) return;
            SpawnOrUpdateAvatar(st, true);
        }

        /// <summary>
        /// Every message goes to the HUD chat. A bubble appears only when the sender's name matches
        /// a visible avatar.
        /// </summary>
        private void HandleRemoteChat(int channel, string sender, string guildName, string text)
        {
            _world?.Hud?.AppendRemoteChat(channel, sender, guildName, text);
            if (!string.IsNullOrEmpty(sender) && _avatars.TryGetValue(sender, out RemoteAvatar av))
                ShowRemoteChatBubble(av, text);
        }

        private void HandleSilkChanged(int newSilk, int addedSilk, string message)
        {
            // Only additions greater than zero are announced. A falling balance shows nothing
            // here.
            if (addedSilk > 0)
            {
                // Hiển thị thông báo nhận Silk rực rỡ trên màn hình của chính người chơi
                if (_world?.Hud != null)
                {
                    // The server's message is used when present. The fallback formats both numbers
                    // with N0, which gives digit grouping by the current culture and no decimals.
                    string msg = !string.IsNullOrEmpty(message) ? message : $"Nạp thành công +{addedSilk:N0} Silk! Số dư hiện tại: {newSilk:N0} Silk.";
                    _world.Hud.ShowNoticeBanner(msg, "system", true);
                    _world.Hud.ShowToast(msg, true);
                    RensarenAudioManager.Instance?.PlayUiOpen();
                }
            }
        }

        private void HandleSystemMessage(string msg)
        {
            if (!string.IsNullOrEmpty(msg))
            {
                _world?.Hud?.ShowNoticeBanner(msg, "system", true);
            }
        }

        /// <summary>
        /// A new name creates a scene object at the reported position, registers it, builds its
        /// nameplate, and forces a full rebuild. A known name only swaps in the new state and
        /// targets, and Update eases root to them. A rebuild copies the appearance fields into a
        /// saved-character record for the assembler.
        /// </summary>
        private void SpawnOrUpdateAvatar(RensarenRemotePlayerState st, bool fullRebuild)
        {
            if (st == null || string.IsNullOrEmpty(st.characterName)) return;
            if (_world?.Stats?.CharData != null && string.Equals(st.characterName, _world.Stats.CharData.characterName, System.StringComparison.OrdinalIgnoreCase))
                return;

            // The root is recreated if needed, because events can arrive after the root was
            // destroyed or before one was made.
            EnsureRoot();
            if (!_avatars.TryGetValue(st.characterName, out RemoteAvatar av))
            {
                GameObject go = new GameObject("RemotePlayer_" + st.characterName);
                go.transform.SetParent(_remoteRoot, false);
                go.transform.position = new Vector3(st.x, st.y, st.z);
                go.transform.rotation = Quaternion.Euler(0f, st.yaw, 0f);
                RensarenCharacterAssembler assembler = go.AddComponent<RensarenCharacterAssembler>();
                av = new RemoteAvatar
                {
                    characterName = st.characterName,
                    state = st,
                    root = go,
                    assembler = assembler,
                    targetPos = new Vector3(st.x, st.y, st.z),
                    targetYaw = st.yaw
                };
                // The avatar is registered before the nameplate is built, so it is already in the
                // dictionary when the label is created.
                _avatars[st.characterName] = av;
                CreateRemoteNameplate(av);
                fullRebuild = true;
            }
            else
            {
                // The incoming object itself is stored. Later move events then write their fields
                // into this same object.
                av.state = st;
                av.targetPos = new Vector3(st.x, st.y, st.z);
                av.targetYaw = st.yaw;
            }

            if (fullRebuild && av.assembler != null)
            {
                RensarenSavedCharacter save = new RensarenSavedCharacter
                {
                    characterName = st.characterName,
                    race = st.race,
                    gender = st.gender,
                    bodyIndex = st.bodyIndex,
                    heightIndex = st.heightIndex,
                    volumeIndex = st.volumeIndex,
                    armorIndex = st.armorIndex,
                    weaponId = st.weaponId,
                    shieldId = st.shieldId,
                    headItemId = st.headItemId,
                    shoulderItemId = st.shoulderItemId,
                    chestItemId = st.chestItemId,
                    legsItemId = st.legsItemId,
                    handsItemId = st.handsItemId,
                    feetItemId = st.feetItemId,
                    avatarHatId = st.avatarHatId,
                    avatarDressId = st.avatarDressId,
                    jobSuitId = st.jobSuitId,
                    jobType = st.jobType,
                    level = st.level
                };
                av.assembler.ApplyCharacterFromSaved(save, -1, -1, false, false, false);
                // Clearing this makes the next Update push an animation to the rebuilt model even
                // if the state name did not change.
                av.currentAnim = "";
            }

            if (av.nameplateTxt != null)
                av.nameplateTxt.text = FormatNameplateLabel(av.state);
        }

        /// <summary>
        /// Builds a rich-text label with an optional guild line above "[Lv.N] Name". Both names
        /// pass through EscapeChatMarkup first. The level is shown as at least 1, so a level of 0
        /// appears as "[Lv.1]".
        /// </summary>
        private static string FormatNameplateLabel(RensarenRemotePlayerState st)
        {
            string guild = !string.IsNullOrWhiteSpace(st.guildName)
                ? $"<color=#ffcf68>&lt;{RensarenWorldHudUI.EscapeChatMarkup(st.guildName)}&gt;</color>\n"
                : "";
            return $"{guild}<color=#8be9ff>[Lv.{Mathf.Max(1, st.level)}]</color> <color=#ffffff><b>{RensarenWorldHudUI.EscapeChatMarkup(st.characterName)}</b></color>";
        }

        /// <summary>
        /// If the world has no nameplate layer, no nameplate or bubble is made. The null fields
        /// then make the bubble and placement code skip this avatar.
        /// </summary>
        private void CreateRemoteNameplate(RemoteAvatar av)
        {
            Transform layer = _world?.WorldNameplateLayer;
            if (layer == null) return;
            GameObject npObj = new GameObject("NP_Remote_" + av.characterName);
            npObj.transform.SetParent(layer, false);
            RectTransform npRt = npObj.AddComponent<RectTransform>();
            npRt.sizeDelta = new Vector2(220f, 38f);
            Text txt = npObj.AddComponent<Text>();
            txt.font = RensarenUiFactory.DefaultFont;
            txt.fontSize = 12;
            txt.alignment = TextAnchor.LowerCenter;
            txt.supportRichText = true;
            txt.horizontalOverflow = HorizontalWrapMode.Overflow;
            txt.verticalOverflow = VerticalWrapMode.Overflow;
            txt.raycastTarget = false;
            txt.text = FormatNameplateLabel(av.state);
            Outline outline = npObj.AddComponent<Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.92f);
            outline.effectDistance = new Vector2(1.1f, -1.1f);

            GameObject bubbleGo = new GameObject("ChatBubble");
            // The bubble is a child of the nameplate, so it moves and hides with it. It sits 34
            // pixels above the label.
            bubbleGo.transform.SetParent(npRt, false);
            RectTransform bubbleRt = bubbleGo.AddComponent<RectTransform>();
            bubbleRt.anchoredPosition = new Vector2(0f, 34f);
            bubbleRt.sizeDelta = new Vector2(210f, 30f);
            Image bubbleBg = bubbleGo.AddComponent<Image>();
            bubbleBg.color = new Color(0.06f, 0.07f, 0.10f, 0.88f);
            bubbleBg.raycastTarget = false;

            GameObject bubbleTxtGo = new GameObject("Txt");
            bubbleTxtGo.transform.SetParent(bubbleRt, false);
            RectTransform bubbleTxtRt = bubbleTxtGo.AddComponent<RectTransform>();
            bubbleTxtRt.anchorMin = Vector2.zero;
            bubbleTxtRt.anchorMax = Vector2.one;
            bubbleTxtRt.offsetMin = new Vector2(6f, 2f);
            bubbleTxtRt.offsetMax = new Vector2(-6f, -2f);
            Text bubbleTxt = bubbleTxtGo.AddComponent<Text>();
            bubbleTxt.font = RensarenUiFactory.DefaultFont;
            bubbleTxt.fontSize = 11;
            bubbleTxt.alignment = TextAnchor.MiddleCenter;
            bubbleTxt.color = new Color(1f, 0.96f, 0.82f, 1f);
            // Another player's chat is shown as typed, so markup in it forms no tags.
            bubbleTxt.supportRichText = false;
            bubbleTxt.raycastTarget = false;
            // The bubble starts hidden until a chat message arrives from this player.
            bubbleGo.SetActive(false);

            av.nameplateRt = npRt;
            av.nameplateTxt = txt;
            av.bubbleGo = bubbleGo;
            av.bubbleTxt = bubbleTxt;
        }

        /// <summary>
        /// Text longer than 48 characters is cut to 48 characters plus "...". For example, a
        /// 60-character message becomes 51 characters. Each message restarts the 5.5 second display
        /// time.
        /// </summary>
        private void ShowRemoteChatBubble(RemoteAvatar av, string text)
        {
            if (av.bubbleGo == null || av.bubbleTxt == null || string.IsNullOrWhiteSpace(text)) return;
            av.bubbleTxt.text = text.Length > 48 ? text.Substring(0, 48) + "..." : text;
            av.bubbleGo.SetActive(true);
            av.bubbleHideAt = Time.unscaledTime + 5.5f;
        }

        /// <summary>
        /// The anchor point is 22.5 units above the avatar root. The label is shown only when that
        /// point is between 0.5 and 650 units in front of the camera and within 100 pixels of the
        /// screen edges sideways or 60 pixels up and down.
        /// </summary>
        private void UpdateNameplateScreenPos(RemoteAvatar av, Camera cam)
        {
            if (av.nameplateRt == null || cam == null || av.root == null) return;
            Vector3 worldPos = av.root.transform.position + Vector3.up * 22.5f;
            Vector3 sp = cam.WorldToScreenPoint(worldPos);
            bool visible = sp.z > 0.5f && sp.z < 650f
                && sp.x >= -100f && sp.x <= Screen.width + 100f
                && sp.y >= -60f && sp.y <= Screen.height + 60f;
            // Active state is changed only when visibility flips, so there are no SetActive calls
            // every frame.
            if (av.nameplateRt.gameObject.activeSelf != visible)
                av.nameplateRt.gameObject.SetActive(visible);
            if (visible)
                av.nameplateRt.position = new Vector3(sp.x, sp.y, 0f);
        }
    }
}

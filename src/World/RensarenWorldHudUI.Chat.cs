/*
 * Runs the world HUD's chat panel and the binding step that fills the rest of the HUD when a world
 * is entered. Typed text goes from SubmitChatInput through local slash commands, then prefix-based
 * channel routing and membership checks, then into AppendChatEntry and, for some channels, the
 * online client. Remote lines arrive through AppendRemoteChat with their markup escaped. Every
 * line lives in the shared _chatEntries list, which is capped at 80, and RebuildChatLogDisplay
 * re-renders the whole log from it using the active tab and the five category filter flags.
 * BindWorld sets World and the event subscriptions, and the chat, zone and minimap methods read
 * World.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Object = UnityEngine.Object;
using System.Linq;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Index i of the five filter flags pairs with index i of the check-image, thumb and label
        /// arrays, so each array needs at least five slots in the order gain, battle, status,
        /// party, system. If a track sprite fails to load, a flat green (on) or grey (off) tint is
        /// shown instead; when the sprite exists the tint is white.
        /// </summary>
        private void SyncChatFilterSprites()
        {
            Sprite onSprite = MobileHudSp("chat_sw_track_on");
            Sprite offSprite = MobileHudSp("chat_sw_track_off");
            bool[] filterStates =
            {
                _chatFiltGain,
                _chatFiltBattle,
                _chatFiltStatus,
                _chatFiltParty,
                _chatFiltSystem
            };

            for (int i = 0; i < 5; i++)
            {
                bool isOn = filterStates[i];

                if (_chatFilterCheckImgs[i] != null)
                {
                    _chatFilterCheckImgs[i].sprite = isOn ? onSprite : offSprite;
                    _chatFilterCheckImgs[i].color = isOn
                        ? (onSprite != null ? Color.white : new Color(0.14f, 0.76f, 0.42f, 1f))
                        : (offSprite != null ? Color.white : new Color(0.22f, 0.25f, 0.31f, 0.95f));
                }

                if (_chatFilterThumbs[i] != null)
                {
                    // The thumb moves between x=9 (off) and x=39 (on) inside the track, so a wider
                    // or narrower track needs both values changed.
                    _chatFilterThumbs[i].anchoredPosition = new Vector2(isOn ? 39f : 9f, 0f);
                }

                if (_chatFilterStateLabels[i] != null)
                {
                    _chatFilterStateLabels[i].text = isOn ? "Bật" : "Tắt";
                    // The label sits on the side opposite the thumb: left-aligned when the thumb
                    // is at 39, right-aligned when it is at 9.
                    _chatFilterStateLabels[i].alignment = isOn ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
                    _chatFilterStateLabels[i].color = isOn
                        ? Color.white
                        : new Color(0.76f, 0.80f, 0.86f, 0.92f);
                }
            }
        }
        /// <summary>
        /// Height comes from _chatSizeStage clamped into the three-entry table. For example, stage
        /// 1 gives 208, while stage 7 clamps to index 2 and gives 336, and a negative stage gives
        /// 108. Minimal mode forces 108 whatever the stage is, and the width is fixed at 384.
        /// </summary>
        private void ApplyChatWindowGeometry()
        {
            // Both the root and body transforms are required; if either is missing, nothing is
            // resized, including the background and popups.
            if (_chatRootRt == null || _chatBodyRt == null) return;

            float[] dynamicDims = { 108f, 208f, 336f };
            float targetR = _chatMinimalMode ? 108f : dynamicDims[Mathf.Clamp(_chatSizeStage, 0, dynamicDims.Length - 1)];

            _chatRootRt.sizeDelta = new Vector2(384f, targetR);
            if (_chatInputBarRt != null) _chatInputBarRt.gameObject.SetActive(true);

            // The body is inset 8 on each side, 30 from the bottom and 29 from the top. At the 108
            // height this leaves 49 units of body between the input bar band and the top strip.
            _chatBodyRt.offsetMin = new Vector2(8f, 30f);
            _chatBodyRt.offsetMax = new Vector2(-8f, -29f);

            if (_chatPanelBgImg != null)
            {
                // A sliced sprite with a 12-unit border keeps its corners fixed as the height
                // changes between stages. Minimal mode drops the alpha to 0.86 with the sprite;
                // without it, the flat tint uses 0.56 instead of 0.72.
                var bgSp = MobileHudSlicedSp("chat_glass_panel", 12f);
                if (bgSp != null)
                {
                    _chatPanelBgImg.sprite = bgSp;
                    _chatPanelBgImg.type = Image.Type.Sliced;
                    _chatPanelBgImg.color = _chatMinimalMode
                        ? new Color(1f, 1f, 1f, 0.86f)
                        : Color.white;
                }
                else
                {
                    _chatPanelBgImg.color = _chatMinimalMode
                        ? new Color(0.045f, 0.055f, 0.075f, 0.56f)
                        : new Color(0.045f, 0.055f, 0.075f, 0.72f);
                }
            }

            // Minimal mode closes the mode and filter popups. Leaving minimal mode does not reopen
            // them.
            if (_chatMinimalMode)
            {
                if (_chatModePopupGo != null) _chatModePopupGo.SetActive(false);
                if (_chatFilterPopupGo != null) _chatFilterPopupGo.SetActive(false);
            }
        }

        private void SelectChatTab(int tabIdx)
        {
            // Clamping to 0..4 makes an out-of-range index select the nearest end tab instead of
            // throwing. _chatTabLabels must be at least as long as _chatTabBgs, and the five text
            // colors below line up with tabs 0..4.
            _chatActiveTab = Mathf.Clamp(tabIdx, 0, 4);
            Sprite onSp = MobileHudSlicedSp("chat_pill_on", 9f);
            Sprite offSp = MobileHudSlicedSp("chat_pill_off", 9f);
            Color[] baseTextColors =
            {
                new Color(0.84f, 0.87f, 0.92f, 1f),
                new Color(0.64f, 0.90f, 1f, 1f),
                new Color(1f, 0.82f, 0.54f, 1f),
                new Color(0.90f, 0.72f, 1f, 1f),
                new Color(0.68f, 0.96f, 0.80f, 1f)
            };

            for (int i = 0; i < _chatTabBgs.Length; i++)
            {
                bool isTabOn = (i == _chatActiveTab);
                if (_chatTabBgs[i] != null)
                {
                    _chatTabBgs[i].sprite = isTabOn ? onSp : offSp;
                    // The tint depends on whether the pill sprite loaded: white over the sliced
                    // sprite, or else a dark gold (active) or dark slate (inactive) fill.
                    if (_chatTabBgs[i].sprite != null)
                    {
                        _chatTabBgs[i].type = Image.Type.Sliced;
                        _chatTabBgs[i].color = Color.white;
                    }
                    else
                    {
                        _chatTabBgs[i].color = isTabOn
                            ? new Color(0.32f, 0.27f, 0.16f, 0.88f)
                            : new Color(0.09f, 0.11f, 0.14f, 0.62f);
                    }
                }
                if (_chatTabLabels[i] != null)
                {
                    _chatTabLabels[i].fontStyle = isTabOn ? FontStyle.Bold : FontStyle.Normal;
                    _chatTabLabels[i].color = isTabOn
                        ? new Color(1f, 0.96f, 0.78f, 1f)
                        : baseTextColors[i];
                }
            }

            // The tab index doubles as the send channel. Tabs 1 to 4 (party, guild, union,
            // academy) map to channels 1 to 4, and tab 0 selects general channel 0.
            if (_chatActiveTab > 0)
            {
                SetChatSendChannel(_chatActiveTab);
            }
            else
            {
                SetChatSendChannel(0); // Reset về Chung
            }
            // Re-rendering here is what applies the new tab's entry filter to the visible log.
            RebuildChatLogDisplay();
        }

        private void SetChatSendChannel(int chan)
        {
            // The channel is clamped to 0..6, and each value picks a badge label, icon name and
            // tint in the switch. The defaults above match case 0, so the value is never left
            // unset.
            _chatSendChannel = Mathf.Clamp(chan, 0, 6);
            if (_chatModeBadgeText == null) return;

            string iconName = "chat_ic_all";
            Color txtColor = Color.white;
            string badge = "Chung ▾";

            switch (_chatSendChannel)
            {
                case 0: badge = "Chung ▾"; iconName = "chat_ic_all"; txtColor = Color.white; break;
                case 1: badge = "#Tổ đội"; iconName = "chat_ic_party"; txtColor = new Color(0.45f, 0.86f, 1f, 1f); break;
                case 2: badge = "@Bang"; iconName = "chat_ic_guild"; txtColor = new Color(1f, 0.74f, 0.32f, 1f); break;
                case 3: badge = "%L.Minh"; iconName = "chat_ic_union"; txtColor = new Color(0.86f, 0.58f, 1f, 1f); break;
                case 4: badge = "&H.Viện"; iconName = "chat_ic_academy"; txtColor = new Color(0.47f, 0.96f, 0.74f, 1f); break;
                case 5: badge = "$Thầm"; iconName = "chat_ic_whisper"; txtColor = new Color(1f, 0.56f, 0.86f, 1f); break;
                case 6: badge = "!T.Cầu"; iconName = "chat_ic_global"; txtColor = new Color(1f, 0.90f, 0.38f, 1f); break;
            }

            // The badge is translated from its Vietnamese source string. The localization tag on
            // the same object is then given that source, the applied text and the current language
            // id, so the tag matches what was just set.
            _chatModeBadgeText.text = RensarenLocalization.TranslateUiText(badge);

            var locTag = _chatModeBadgeText.GetComponent<RensarenLocalizedTextTag>();
            if (locTag != null)
            {
                locTag.originalVi = badge;
                locTag.lastApplied = _chatModeBadgeText.text;
                locTag.lastLangId = RensarenLocalization.CurrentLanguageId;
            }

            _chatModeBadgeText.color = txtColor;
            if (_chatModeBadgeIcon != null)
            {
                _chatModeBadgeIcon.sprite = MobileHudSp(iconName);
                _chatModeBadgeIcon.color = txtColor;
            }
        }

        public void FocusChatInput(bool preserveHeight = true)
        {
            // With preserveHeight false, a minimal-mode window is first expanded back to its size
            // stage. The default true leaves the height alone.
            if (!preserveHeight && _chatMinimalMode)
            {
                _chatMinimalMode = false;
                ApplyChatWindowGeometry();
            }
            if (_chatInputField == null) return;

            _chatInputField.ActivateInputField();
            _chatInputField.Select();
            // The caret is put at the end of any text already in the field, so typing appends.
            _chatInputField.caretPosition = _chatInputField.text.Length;
        }

        private void SubmitChatInput(string raw)
        {
            // Hạ tiêu điểm nhập liệu xuống
            if (_chatInputField != null)
            {
                // The field is cleared and deactivated before parsing. It is therefore released
                // even when the text turns out to be empty, a command, or blocked by a channel
                // check.
                _chatInputField.text = "";
                _chatInputField.DeactivateInputField();
            }

            // Giải phóng Selectable focus của Unity
            if (EventSystem.current != null && _chatInputField != null && EventSystem.current.currentSelectedGameObject == _chatInputField.gameObject)
            {
                // Selection is cleared only when the chat field is the selected object, so focus
                // held by another control is left as it is.
                EventSystem.current.SetSelectedGameObject(null);
            }

            // Null input becomes empty, and whitespace-only input stops here, after the field has
            // already been reset.
            string text = (raw ?? "").Trim();
            if (string.IsNullOrEmpty(text)) return;

            // 2. Lệnh Local Client
            var charD = World?.Stats?.CharData;
            // The player name falls back to a default label when the character data or its name is
            // missing.
            string playerName = charD != null && !string.IsNullOrWhiteSpace(charD.characterName) ? charD.characterName : "Lữ Khách";

            // Commands compare the whole lower-cased line, so "/CLEAR" matches but "/clear now"
            // does not. Unmatched slash lines fall through to channel routing and are sent as
            // ordinary text on the current channel.
            if (text.StartsWith("/"))
            {
                string cmd = text.ToLowerInvariant();
                if (cmd == "/clear")
                {
                    _chatEntries.Clear();
                    RebuildChatLogDisplay();
                    return;
                }
                if (cmd == "/sit")
                {
                    World?.PlayerCtrl?.ToggleSit();
                    return;
                }
                if (cmd == "/stall")
                {
                    ToggleWindow("stall");
                    return;
                }
                // /dismount only matches when a mount item id above 0 is set; otherwise
                // "/dismount" falls through and is sent as chat.
                if (cmd == "/dismount" && charD != null && charD.activeMountItemId > 0)
                {
                    var myM = RensarenWorldDatabase.Instance.GetItem(charD.activeMountItemId);
                    if (myM != null) World?.ToggleSummonPetOrMount(myM);
                    return;
                }
                if (cmd.StartsWith("/notice ") && text.Length > 8)
                {
                    // "/notice " is eight characters long, so Substring(8) removes exactly the
                    // prefix, and the Length > 8 guard needs some text after it. Matching uses the
                    // lower-cased cmd, but the banner keeps the original casing from text.
                    ShowNoticeBanner(text.Substring(8).Trim(), "system", true);
                    return;
                }
                if (cmd == "/testmob" || cmd == "/quaitest")
                {
                    // If the spawn returns an empty code, or there is no World, nothing is posted,
                    // but the command is still consumed.
                    string devCode = World != null ? World.SpawnTestGradeShowcase() : "";
                    if (!string.IsNullOrEmpty(devCode))
                    {
                        AppendChatEntry("all", "system", "<color=#a5e0ce>[Test Quái] Đã triệu hồi đủ 6 cấp bậc [" + devCode + "] ngay phía trước: Quái thường • Thủ lĩnh • Khổng lồ • Quái nhóm • Thủ lĩnh nhóm • Khổng lồ nhóm.</color>", false);
                    }
                    return;
                }
                if (cmd == "/help")
                {
                    AppendChatEntry("all", "system", "<color=#ffe87a>[Trợ giúp] Kênh: #Tổ đội • @Bang • %Liên minh • &Học viện • $Tên Thầm • !Toàn cầu • Lệnh: /sit /stall /dismount /testmob /clear</color>", false);
                    return;
                }
            }

            // 3. Routing Kênh
            int targetChan = _chatSendChannel;
            // A leading sigil sets the channel for this message only and is stripped off. For
            // example, "@hi" goes to guild channel 2 with body "hi", and _chatSendChannel stays
            // unchanged.
            if (text.StartsWith("#")) { targetChan = 1; text = text.Substring(1).Trim(); }
            else if (text.StartsWith("@")) { targetChan = 2; text = text.Substring(1).Trim(); }
            else if (text.StartsWith("%")) { targetChan = 3; text = text.Substring(1).Trim(); }
            else if (text.StartsWith("&")) { targetChan = 4; text = text.Substring(1).Trim(); }
            else if (text.StartsWith("$")) { targetChan = 5; text = text.Substring(1).Trim(); }
            else if (text.StartsWith("!")) { targetChan = 6; text = text.Substring(1).Trim(); }

            // A bare sigil such as "#" leaves an empty body, and the message is dropped with no
            // toast.
            if (string.IsNullOrEmpty(text)) return;

            switch (targetChan)
            {
                case 0: // CHUNG
                    // General chat echoes the line locally, shows a 4.5-second bubble over the
                    // player, and sends on channel 0.
                    AppendChatEntry("all", "none", "<color=#ffffff><b>" + playerName + ":</b> " + text + "</color>", isPlayerChat: true);
                    World?.PlayerCtrl?.ShowChatBubble(text, 4.5f);
                    RensarenOnlineClient.Instance?.SendChat(0, text, "");
                    break;
                case 1: // TỔ ĐỘI
                    // Party membership is read from the windows menu's HasActiveParty, and a
                    // missing menu counts as having no party.
                    if (_windows?.MenuFeatures == null || !_windows.MenuFeatures.HasActiveParty)
                    {
                        ShowToast("Bạn chưa tham gia Tổ đội nào!", true);
                        return;
                    }
                    AppendChatEntry("party", "party", "<color=#72d4ff>[Tổ đội] " + playerName + ": " + text + "</color>", isPlayerChat: true);
                    break;
                case 2: // BANG HỘI
                    if (charD == null || string.IsNullOrWhiteSpace(charD.guildName))
                    {
                        ShowToast("Bạn chưa gia nhập Bang hội nào!", true);
                        return;
                    }
                    AppendChatEntry("guild", "none", "<color=#ffba4d>[Bang hội] " + playerName + ": " + text + "</color>", isPlayerChat: true);
                    RensarenOnlineClient.Instance?.SendChat(2, text, "");
                    break;
                case 3: // LIÊN MINH
                    // The union channel uses the same guild-name check as the guild channel.
                    if (charD == null || string.IsNullOrWhiteSpace(charD.guildName))
                    {
                        ShowToast("Cần gia nhập Bang hội để trò chuyện kênh Liên minh!", true);
                        return;
                    }
                    AppendChatEntry("union", "none", "<color=#98f582>[Liên minh] " + playerName + ": " + text + "</color>", isPlayerChat: true);
                    break;
                case 4: // HỌC VIỆN
                    if (charD == null || string.IsNullOrWhiteSpace(charD.academyName))
                    {
                        ShowToast("Bạn chưa tạo hoặc tham gia Học viện nào!", true);
                        return;
                    }
                    AppendChatEntry("academy", "none", "<color=#78f0d8>[Học viện] " + playerName + ": " + text + "</color>", isPlayerChat: true);
                    break;
                case 5: // $THẦM $TÊN_NV NỘI_DUNG
                    // Text before the first space is the target and text after it is the body. For
                    // example, "Knight hi there" (with the "$" already stripped) gives dst
                    // "Knight" and wb "hi there". Text with no space leaves wb empty and only
                    // shows the syntax toast.
                    int whisperSp = text.IndexOf(' ');
                    string dst = whisperSp > 0 ? text.Substring(0, whisperSp) : text;
                    string wb = whisperSp > 0 ? text.Substring(whisperSp + 1).Trim() : "";
                    if (string.IsNullOrEmpty(wb))
                    {
                        ShowToast("Cú pháp Thì thầm: $TênNhânVật NộiDung", true);
                        return;
                    }
                    // The last whisper target is stored only once a non-empty body has been
                    // confirmed.
                    _chatLastWhisperTarget = dst;
                    AppendChatEntry("all", "none", "<color=#ff88d8>[Thì thầm → " + dst + "]: " + wb + "</color>", isPlayerChat: true);
                    RensarenOnlineClient.Instance?.SendChat(5, wb, dst);
                    break;
                case 6: // TOÀN CẦU
                    AppendChatEntry("all", "system", "<color=#ffe65a>[Toàn cầu] " + playerName + ": " + text + "</color>", isPlayerChat: true);
                    // Outgoing global lines also raise a notice banner, with true as the final
                    // argument. AppendRemoteChat passes false for the same banner.
                    ShowNoticeBanner("[Toàn cầu] " + playerName + ": " + text, "global", true);
                    RensarenOnlineClient.Instance?.SendChat(6, text, ""); // Gửi tin nhắn lên Server
                    break;
            }
            // The click sound plays only for routed messages. Commands, empty bodies and failed
            // membership checks all return before it.
            RensarenAudioManager.Instance?.PlayUiClick();
        }

        public void AppendRemoteChat(int channel, string sender, string guildName, string text)
        {
            // Sender and text are escaped before being placed inside the rich-text color tags.
            // Channel 2 goes to the guild tab, 5 shows as an incoming whisper, and 6 also raises a
            // banner. Any other number, such as 1, 3 or 4, lands in the general tab.
            if (string.IsNullOrWhiteSpace(text)) return;
            string name = string.IsNullOrWhiteSpace(sender) ? "Lữ Khách" : EscapeChatMarkup(sender);
            text = EscapeChatMarkup(text);

            switch (channel)
            {
                case 2: AppendChatEntry("guild", "none", "<color=#ffba4d>[Bang hội] " + name + ": " + text + "</color>", isPlayerChat: true); break;
                case 5: AppendChatEntry("all", "none", "<color=#ff88d8>[Thì thầm ← " + name + "]: " + text + "</color>", isPlayerChat: true); break;
                case 6: AppendChatEntry("all", "system", "<color=#ffe65a>[Toàn cầu] " + name + ": " + text + "</color>", isPlayerChat: true); ShowNoticeBanner("[Toàn cầu] " + name + ": " + text, "global", false); break;
                case 0:
                default:
                    AppendChatEntry("all", "none", "<color=#d8f3ff><b>" + name + ":</b> " + text + "</color>", isPlayerChat: true);
                    break;
            }
        }

        // A zero-width space after each '<' keeps text from other players from forming rich-text tags.
        internal static string EscapeChatMarkup(string s)
        {
            // For example, "<b>" becomes "<", a zero-width space, then "b>"; null and empty
            // strings are returned unchanged.
            return string.IsNullOrEmpty(s) ? s : s.Replace("<", "<\u200B");
        }

        private void AppendChatEntry(string tabKey, string sysCat, string richLine, bool isPlayerChat = false)
        {
            // Empty lines are ignored. A null tab or category falls back to "all" and "none".
            if (string.IsNullOrEmpty(richLine)) return;
            _chatEntries.Add(new ChatEntry { tabKey = tabKey ?? "all", sysCat = sysCat ?? "none", richLine = richLine, isPlayerChat = isPlayerChat });

            while (_chatEntries.Count > 80) _chatEntries.RemoveAt(0);
            RebuildChatLogDisplay();
        }

        private void RebuildChatLogDisplay()
        {
            // Without a log text component nothing is rebuilt, though the entries are still kept
            // in the list.
            if (_chatLogText == null) return;

            // CHỐT CHẶN ĐA TAB: Tab 0 (Chung) bỏ qua filter kênh, hiện tất cả.
            // Tab 1-4 chỉ hiện kênh riêng.
            string tabTarget = _chatActiveTab switch { 1 => "party", 2 => "guild", 3 => "union", 4 => "academy", _ => "all" };
            var sb = new System.Text.StringBuilder();
            // Non-player lines are passed through TranslateUiText unless the current language id
            // is 5. Player chat is never translated.
            bool translateRuntimeSystemLogs = RensarenLocalization.CurrentLanguageId != 5;

            for (int i = 0; i < _chatEntries.Count; i++)
            {
                var e = _chatEntries[i];
                // On tab 0 every entry passes; the other tabs keep only entries whose tabKey
                // matches, so the guild tab shows only "guild" entries.
                if (tabTarget != "all" && e.tabKey != tabTarget) continue;

                // LỌC NHÓM NHẬT KÝ HỆ THỐNG
                if (e.sysCat == "gain" && !_chatFiltGain) continue;
                // Category "none" is never filtered, but global player chat is stored as "system",
                // so it follows the system filter.
                if (e.sysCat == "battle" && !_chatFiltBattle) continue;
                if (e.sysCat == "status" && !_chatFiltStatus) continue;
                if (e.sysCat == "party" && !_chatFiltParty) continue;
                if (e.sysCat == "system" && !_chatFiltSystem) continue;

                if (sb.Length > 0) sb.Append('\n');
                sb.Append(translateRuntimeSystemLogs && !e.isPlayerChat
                    ? RensarenLocalization.TranslateUiText(e.richLine)
                    : e.richLine);
            }

            // The scroll is pinned to the bottom (0) after every rebuild, so the newest line is in
            // view.
            _chatLogText.text = sb.ToString();
            if (_chatScrollRect != null)
                _chatScrollRect.verticalNormalizedPosition = 0;
        }

        public void AppendChatLog(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return;
            // A party line goes to the party tab and anything else to the general tab. A "gain"
            // line gets the system tag prefix, because the tag chain has no gain case, but it
            // still keeps "gain" as its filter category.
            string cat = ClassifySystemChatCategory(msg);
            string routedColor = cat == "party" ? "<color=#72d4ff>[Tổ đội]</color>" :
                                 cat == "battle" ? "<color=#ff9860>[Chiến đấu]</color>" :
                                 cat == "status" ? "<color=#ffcf68>[Trạng thái]</color>" :
                                 "<color=#78e08f>[Hệ thống]</color>";
            AppendChatEntry(cat == "party" ? "party" : "all", cat, routedColor + " " + msg, isPlayerChat: false);
        }

        public void AppendSystemLog(string msg, string hexColor = "#82dcff")
        {
            // The whole line is dropped when the system-message option is off. On top of the
            // shared keywords, "nhận được" also counts as gain here, and every result goes to the
            // general tab, even a party classification.
            if (string.IsNullOrEmpty(msg) || !RensarenWorldWindowsUI.OptCommSystemMsg) return;
            string cat = msg.Contains("kinh nghiệm") || msg.Contains("nhặt được") || msg.Contains("nhận được") || msg.Contains("Vàng") ? "gain" : ClassifySystemChatCategory(msg);
            AppendChatEntry("all", cat, "<color=" + hexColor + ">" + msg + "</color>", isPlayerChat: false);
        }

        private static string ClassifySystemChatCategory(string msg)
        {
            if (string.IsNullOrEmpty(msg)) return "system";
            // The first match wins in the order gain, party, battle, status. A line containing
            // both "Vàng" and "Tổ đội" is therefore "gain". Matching is a case-sensitive substring
            // test, and empty or unmatched text becomes "system".
            if (msg.Contains("kinh nghiệm") || msg.Contains("nhặt được") || msg.Contains("Vàng")) return "gain";
            if (msg.Contains("Tổ đội") || msg.Contains("đồng đội")) return "party";
            if (msg.Contains("Cuồng Nộ") || msg.Contains("sát thương") ||
                msg.Contains("Auto Bot") || msg.Contains("Auto Sửa Đồ") || msg.Contains("Hỗ trợ chiến đấu") ||
                msg.Contains("tấn công") || msg.Contains("hạ gục")) return "battle";
            if (msg.Contains("Trói") || msg.Contains("Choáng") || msg.Contains("HGP") ||
                msg.Contains("dị trạng") || msg.Contains("Xác Sống") || msg.Contains("tốc độ")) return "status";
            return "system";
        }

        // ================= VÒNG ĐỜI KHỞI TẠO =================
        public void BindWorld(RensarenWorldManager wm)
        {
            // World is set first because every refresh below reads it. The cached main-attack
            // weapon id and the selected cosmetic item are reset, so a previous binding's values
            // are not carried over.
            World = wm;
            gameObject.SetActive(true);
            _lastMainAttackWeaponId = -999;
            _selectedCosHudItemId = 0;
            RensarenCityDef c = wm.CurrentCity;
            if (c != null && _mmMapRaw != null)
            {
                // The map texture tries ".png" and then ".ddj" under the city's mapTex. If neither
                // loads, the texture is cleared and a dark green tint shows instead.
                Sprite raw = string.IsNullOrEmpty(c.mapTex) ? null : (UiSp(c.mapTex + ".png") ?? UiSp(c.mapTex + ".ddj"));
                _mmMapRaw.texture = raw != null ? raw.texture : null;
                _mmMapRaw.uvRect = GetCityMapUvRect(c, false);
                _mmMapRaw.color = raw != null ? Color.white : new Color(0.18f, 0.22f, 0.16f);
                if (_mmMapImgRt != null) _mmMapImgRt.sizeDelta = ComputeMinimapImageSize(c);
            }
            // Unsubscribing before subscribing keeps repeated BindWorld calls on the same manager
            // from attaching each handler twice.
            wm.Stats.OnStatsChanged -= RefreshStatsBar;
            wm.Stats.OnStatsChanged += RefreshStatsBar;
            wm.PlayerCtrl.OnTargetChanged -= RefreshTargetWindow;
            wm.PlayerCtrl.OnTargetChanged += RefreshTargetWindow;
            _lastTrackedHp = -1;
            _lastTrackedLevel = -1;
            RefreshZoneHeader();
            RebuildMinimapPins();
            RefreshStatsBar();
            RefreshTargetWindow();
            RefreshQuickBar();
            RefreshQuestTracker();
            RefreshQuickPartyHud();
            RefreshCosHud();
            RefreshCombatAssistHud();
            // The death modal follows the current stats, so binding while dead shows it right
            // away.
            if (wm.Stats.IsDead) ShowDeathReviveModal();
            else HideDeathReviveModal();
            if (c != null) AppendChatLog($"Đã vào {c.name} (Cấp {wm.Stats.CharData.level}).");
            _windows?.ReapplyOptionsToWorld();
        }

        public void RefreshZoneHeader()
        {
            // This returns quietly until a city, a player controller and the zone text exist.
            // Inside the safe zone the city name shows in gold; outside, it gets the outskirts
            // prefix in orange.
            if (World?.CurrentCity == null || World.PlayerCtrl == null || _mmZoneText == null) return;
            RensarenCityDef c = World.CurrentCity;
            bool safe = RensarenWorldDatabase.IsInsideSafeZone(c, World.PlayerCtrl.transform.position);
            _mmZoneText.text = safe ? c.name : "Ngoại thành " + c.name;
            _mmZoneText.color = safe ? new Color(1f, 0.9f, 0.55f, 1f) : new Color(1f, 0.62f, 0.42f, 1f);
        }

        public void RebuildMinimapPins()
        {
            if (_mmMarkersParent == null || World?.CurrentCity == null) return;
            // Every existing pin child is destroyed before new pins are made, so repeated calls do
            // not stack markers.
            for (int k = _mmMarkersParent.childCount - 1; k >= 0; k--) Object.Destroy(_mmMarkersParent.GetChild(k).gameObject);
            RensarenCityDef c = World.CurrentCity;
            var cat = RensarenDatabase.Instance.Catalog;
            Sprite spNpc = UiSp("interface/minimap/mm_sign_npc.png");
            Sprite spQuestNpc = UiSp("interface/minimap/mm_sign_questnpc.png");
            Sprite spF = cat?.GetUiSprite("interface/worldmap/map/xy_ferry.ddj");

            foreach (RensarenNpcInteractable npc in World.ActiveNpcs)
            {
                if (npc == null || npc.NpcDef == null) continue;
                // Each pin is placed by setting both anchors to the NPC's map UV, with a zero
                // offset, so its position follows the minimap image size.
                Vector2 uv = WorldToCityMapUv(c, npc.transform.position, false);
                // Teleport gates skip the quest-badge lookup and always use badge state 0.
                int qb = npc.IsTeleportGate ? 0 : World.GetNpcQuestBadgeState(npc.NpcDef.code);
                GameObject pinGo = new GameObject("Pin_" + npc.NpcDef.code);
                pinGo.transform.SetParent(_mmMarkersParent, false);
                RectTransform pr = pinGo.AddComponent<RectTransform>();
                pr.anchorMin = uv; pr.anchorMax = uv; pr.pivot = new Vector2(0.5f, 0.5f); pr.anchoredPosition = Vector2.zero;
                // Pin sizes are 13 for gates, 14 for NPCs with a quest badge above 0, and 9 for
                // all other NPCs.
                pr.sizeDelta = npc.IsTeleportGate ? new Vector2(13, 13) : qb > 0 ? new Vector2(14, 14) : new Vector2(9, 9);
                Image pimg = pinGo.AddComponent<Image>();
                // Each kind falls back to the plain NPC sprite, or to the catalog's world-map NPC
                // sprite for plain NPCs. A flat cyan, yellow or blue color shows when no sprite
                // loads.
                if (npc.IsTeleportGate) { pimg.sprite = spF ?? spNpc; pimg.color = pimg.sprite != null ? Color.white : Color.cyan; }
                else if (qb > 0) { pimg.sprite = spQuestNpc ?? spNpc; pimg.color = pimg.sprite != null ? Color.white : new Color(1f, 0.9f, 0.22f); }
                else { pimg.sprite = spNpc ?? cat?.GetUiSprite("interface/worldmap/map/xy_npc.ddj"); pimg.color = pimg.sprite != null ? Color.white : new Color(0.32f, 0.62f, 1f); }
                // Pins ignore raycasts, so clicks go through to whatever lies beneath them.
                pimg.raycastTarget = false;
            }
        }

        private void OnTargetActionClick()
        {
            RensarenPlayerController p = World?.PlayerCtrl;
            if (p == null) return;

            // A selected monster takes priority: the live portrait gets TriggerCombat(3.2) and a
            // normal attack is attempted. The NPC interaction runs only when no monster is
            // selected.
            if (p.SelectedMonster != null)
            {
                _pmiLivePortrait?.TriggerCombat(3.2f);
                World.Combat?.TryNormalAttack(p.SelectedMonster);
                return;
            }

            if (p.SelectedNpc != null)
            {
                p.InteractWithNpcOrGate(World, p.SelectedNpc);
            }
        }

        /// <summary>
        /// This reruns RefreshStatsBar and has no other effect.
        /// </summary>
        public void RefreshPlayerMiniInfo() { RefreshStatsBar(); }
    }
}

/*
 * Drives part of the world HUD: minimap markers for party members, a centre notice banner with a
 * small pending queue, a region-entry banner, a centre countdown, a stacked system feed, the death
 * revive modal and window closing. ShowToast sorts free text by substring and passes it either to
 * ShowNoticeBanner or to ShowSystemFeed. ShowNoticeBanner logs to chat, then skips, queues or
 * calls DisplayNoticeBannerImmediate. That choice reads the _toastActive* and _toast*At fields
 * that DisplayNoticeBannerImmediate writes. The show methods record start and hide times rather
 * than animate anything, and raise their objects with SetAsLastSibling while keeping the tooltip
 * above them.
 */
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>Khung HUD Canvas trong thế giới game.</summary>
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Uses one slot per eligible party member, taken in list order. The local character,
        /// members without a world position and members in other cities are skipped. Each slot
        /// shows either a dot inside the radar or an edge arrow outside it. When canShow is false
        /// no slot is used, so the final loop hides every dot and arrow.
        /// </summary>
        void UpdateMinimapPartyMarkers(RensarenCityDef city)
        {
            var grp = _windows?.MenuFeatures;
            bool canShow = grp != null && grp.HasActiveParty && _mmMapImgRt != null && city != null;
            string selfName = World?.Stats?.CharData?.characterName ?? "";

            // Layout the party dots
            int slotIdx = 0;
            if (canShow)
            {
                var list = grp!.ActivePartyMembers;
                float mW = _mmMapImgRt!.sizeDelta.x;
                float mH = _mmMapImgRt!.sizeDelta.y;
                Vector2 anchor = _mmMapImgRt!.anchoredPosition;
                
                // Tìm đường kính mặt nạ để tính toán biên an toàn
                float maxRadius = _mmMaskRt != null ? _mmMaskRt!.sizeDelta.x * 0.5f - 8f : 60f;

                // Stops when the dot slots run out. _mmPartyArrows is indexed with the same
                // slotIdx, so it must be at least as long as _mmPartyDots.
                for (int i = 0; i < list.Count && slotIdx < _mmPartyDots.Length; i++)
                {
                    var m = list[i];
                    if (m == null || m.name == selfName) continue;
                    if (!m.hasWorldPos) continue;
                    // City names are compared case-insensitively, so "Town" and "town" count as
                    // the same city.
                    if (!string.Equals(m.cityName, city.name, System.StringComparison.OrdinalIgnoreCase)) continue;

                    // Tính toán tọa độ UV trên bản đồ thành phố
                    Vector2 uv = WorldToCityMapUv(city, m.worldPos);

                    // Centres the UV on the map image. With mW = 400 and uv.x = 0.75, posRel.x =
                    // (0.75 - 0.5) * 400 = 100.
                    Vector2 posRel = new Vector2((uv.x - 0.5f) * mW, (uv.y - 0.5f) * mH);
                    // Adding the map image's anchored position measures the range test from its
                    // parent's origin, while the dot itself is still placed at posRel.
                    Vector2 worldOffset = posRel + anchor;
                    
                    float dist = worldOffset.magnitude;
                    RectTransform? dotRt = _mmPartyDots[slotIdx];
                    RectTransform? arrowRt = _mmPartyArrows[slotIdx];

                    // The range test uses the offset that includes the anchor, so scrolling the
                    // map image can move a member between dot and arrow.
                    if (dist <= maxRadius)
                    {
                        // TRONG PHẠM VI RADAR -> Render điểm chấm
                        if (dotRt != null)
                        {
                            dotRt.anchoredPosition = posRel;
                            if (!dotRt.gameObject.activeSelf) { dotRt.gameObject.SetActive(true); }
                        }
                        if (arrowRt != null && arrowRt.gameObject.activeSelf) { arrowRt.gameObject.SetActive(false); }
                    }
                    else
                    {
                        // NGOÀI PHẠM VI RADAR -> Ghim mũi tên ở mép rìa xoay về phía đồng đội
                        if (dotRt != null && dotRt.gameObject.activeSelf) { dotRt.gameObject.SetActive(false); }
                        if (arrowRt != null)
                        {
                            // Vector hướng từ tâm radar đến đồng đội
                            Vector2 dir = worldOffset / Mathf.Max(0.001f, dist);
                            // Neo tại biên max radius trừ nhẹ 2px
                            arrowRt.anchoredPosition = dir * (maxRadius - 2f);

                            // Xoay mũi tên hướng ra ngoài rìa (mũi tên mặc định hướng lên Z=0)
                            float rotationZ = Mathf.Atan2(dir.y, dir.x) * Mathf.Rad2Deg - 90f;
                            arrowRt.localRotation = Quaternion.Euler(0, 0, rotationZ);

                            if (!arrowRt.gameObject.activeSelf) { arrowRt.gameObject.SetActive(true); }
                        }
                    }
                    // Only members that reached this point use up a slot, so skipped members leave
                    // no gaps.
                    slotIdx++;
                }
            }

            // Ẩn nốt các điểm dots/mũi tên dư thừa
            for (int i = slotIdx; i < _mmPartyDots.Length; i++)
            {
                if (_mmPartyDots[i] != null && _mmPartyDots[i]!.gameObject.activeSelf)
                    _mmPartyDots[i]!.gameObject.SetActive(false);
                if (_mmPartyArrows[i] != null && _mmPartyArrows[i]!.gameObject.activeSelf)
                    _mmPartyArrows[i]!.gameObject.SetActive(false);
            }
        }

        /// <summary>Phát hiệu ứng bị thương trên chân dung nhân vật.</summary>
        public void TriggerPortraitHurt(float duration = 0.72f)
        {
            _pmiLivePortrait?.TriggerHurt(duration);
        }

        /// <summary>Thông báo giữa màn (Boss, cảnh báo giao kinh doanh) — near-center, hiện nhanh mờ dần.</summary>
        public void ShowNoticeBanner(string msg, string kind = "system", bool logToChat = true)
        {
            // Blank text is dropped before any chat logging or translation.
            if (string.IsNullOrWhiteSpace(msg)) return;

            // A null or empty kind becomes "system". Other kinds are trimmed and lower-cased, so "
            // Warning " matches "warning".
            string rawKind = string.IsNullOrEmpty(kind) ? "system" : kind.Trim().ToLowerInvariant();
            
            // Dịch thông báo khi ngôn ngữ hiện tại không phải tiếng Việt (trừ thông báo thế giới 'global' của người chơi)
            if (rawKind != "global" && RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangVI)
            {
                msg = RensarenLocalization.TranslateUiText(msg);
            }

            if (logToChat)
            {
                // The tag and colour are used only for the chat line. Kinds not listed, such as
                // "milestone" or "system", get the default tag.
                var (tag, hex) = rawKind switch
                {
                    "unique" => ("[Boss Đặc Biệt]", "#ffb8f2"),
                    "warning" => ("[Cảnh Báo]", "#ff7870"),
                    "ambush" => ("[Phục Kích]", "#ff665c"),
                    "fortress" => ("[Công Thành]", "#ffae52"),
                    "wanted" => ("[Truy Nã]", "#ff6e6e"),
                    "alchemy" => ("[Giả Kim]", "#ffe65a"),
                    "levelup" => ("[Thăng Cấp]", "#ffee66"),
                    "trade" => ("[Thương Đoàn]", "#ffd44d"),
                    "job" => ("[Nghề Nghiệp]", "#7ce6ff"),
                    "berserk" => ("[Cuồng Nộ]", "#ffb84d"),
                    "quest" => ("[Nhiệm Vụ]", "#98b4ff"),
                    "global" => ("[Thế Giới]", "#ff8cff"),
                    "state" => ("[Trạng Thái]", "#88ff99"),
                    _ => ("[Thông Báo]", "#ffe46b")
                };
                
                string localizedTag = RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangVI ? RensarenLocalization.TranslateUiText(tag) : tag;
                AppendChatEntry("all", "system", $"<color={hex}>{localizedTag} {msg}</color>");
            }

            // Chat logging has already happened, so a missing toast object still leaves the chat
            // entry.
            if (_toastGo == null || _toastText == null)
                return;

            // Nếu người chơi tắt quyền hiển thị thông báo giữa màn hình phía trên thì bỏ qua banner
            if (!RensarenWorldWindowsUI.OptDispNotice && rawKind != "unique" && rawKind != "warning" && rawKind != "ambush" && rawKind != "fortress")
                return;

            // Drops a repeat of the exact text that is already on screen with more than 0.6s left.
            if (_toastGo.activeSelf && string.Equals(_toastActiveMsg, msg, System.StringComparison.Ordinal) && (_toastHideAt - Time.time) > 0.6f)
                return;

            bool isPriorityNotice = rawKind == "unique" || rawKind == "warning" || rawKind == "ambush" || rawKind == "fortress" || rawKind == "levelup";
            bool currentIsPriority = _toastActiveKind == "unique" || _toastActiveKind == "warning" || _toastActiveKind == "ambush" || _toastActiveKind == "fortress" || _toastActiveKind == "levelup";
            // A priority notice cuts in only over a non-priority one that has been up for more
            // than 1.1s. For example, a "levelup" arriving 2s into a "quest" banner preempts, but
            // one arriving 0.5s in does not.
            bool preempt = isPriorityNotice && !currentIsPriority && (Time.time - _toastStartAt > 1.1f);

            // While the current banner has more than 1s left and there is no preempt, the notice
            // waits in a queue capped at 10 with duplicate text rejected. When the queue is full
            // the notice is dropped. A banner with 1s or less left is replaced at once.
            if (_toastGo.activeSelf && !preempt && (_toastHideAt - Time.time) > 1.0f)
            {
                if (_noticeQueue.Count < 10)
                {
                    foreach (var item in _noticeQueue) { if (string.Equals(item.Item1, msg, System.StringComparison.Ordinal)) return; }
                    _noticeQueue.Enqueue((msg, rawKind));
                }
                return;
            }

            DisplayNoticeBannerImmediate(msg, rawKind);
        }

        /// <summary>Banner khi vào vùng mới: tên vùng, mô tả và gợi ý cấp độ.</summary>
        public void ShowRegionViewBanner(string regionName, string regionExplain, string levelHint = "")
        {
            // Needs both the banner object and a non-blank region name. A null explain or hint
            // becomes an empty line.
            if (_regionViewGo == null || string.IsNullOrWhiteSpace(regionName))
                return;
            if (_regionViewNameTxt != null)
                _regionViewNameTxt.text = RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangVI ? RensarenLocalization.TranslateUiText(regionName) : regionName;
            if (_regionViewExplainTxt != null)
                _regionViewExplainTxt.text = RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangVI ? RensarenLocalization.TranslateUiText(regionExplain ?? "") : (regionExplain ?? "");
            if (_regionViewLvTxt != null)
                _regionViewLvTxt.text = RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangVI ? RensarenLocalization.TranslateUiText(levelHint ?? "") : (levelHint ?? "");

            // Starts almost transparent, at 0.02 alpha, and records a 4.05s life.
            _regionViewStartAt = Time.time;
            const float regViewLife = 4.05f;
            _regionViewHideAt = Time.time + regViewLife;
            if (_regionViewCg != null)
                _regionViewCg.alpha = 0.02f;
            _regionViewGo.SetActive(true);
            // Raising the tooltip afterwards keeps it drawn above the new banner.
            _regionViewGo.transform.SetAsLastSibling();
            if (_tooltipGo != null)
                _tooltipGo.transform.SetAsLastSibling();
        }

        /// <summary>Đồng hồ đếm ngược giữa màn.</summary>
        public void ShowCenterCountdown(string title, float seconds, string? goLabel = null)
        {
            // Counts of 0.1s or less are ignored. Longer counts are clamped to 1–9 seconds, so 0.5
            // becomes 1 and 12 becomes 9.
            if (_timerWndGo == null || seconds <= 0.1f)
                return;
            if (_timerWndTitleTxt != null)
                _timerWndTitleTxt.text = title ?? "";
            // Without a goLabel, the final label reuses the title.
            _timerWndGoLabel = string.IsNullOrEmpty(goLabel) ? (title ?? "") : goLabel!;
            float sec = Mathf.Clamp(seconds, 1f, 9f);
            _timerWndEndAt = Time.time + sec;
            // The final "go" phase lasts 1.15s past the end of the count.
            _timerWndGoUntil = _timerWndEndAt + 1.15f;
            // Reset to a value no countdown second can take.
            _timerWndLastSec = -1;
            if (_timerWndCg != null)
                _timerWndCg.alpha = 1f;
            // Each countdown starts with the digit image showing and the go image hidden.
            if (_timerWndGoImg != null)
                _timerWndGoImg.gameObject.SetActive(false);
            if (_timerWndDigitImg != null)
                _timerWndDigitImg.gameObject.SetActive(true);
            _timerWndGo.SetActive(true);
            _timerWndGo.transform.SetAsLastSibling();
            if (_tooltipGo != null)
                _tooltipGo.transform.SetAsLastSibling();
        }

        /// <summary>
        /// Applies a notice at once. It records the text and kind that ShowNoticeBanner later reads
        /// for duplicate and preempt checks, and sets the colour, frame sprites, position, life and
        /// sound by kind.
        /// </summary>
        void DisplayNoticeBannerImmediate(string msg, string kind)
        {
            if (_toastGo == null || _toastText == null)
                return;

            _toastActiveKind = kind;
            _toastActiveMsg = msg;

            _toastText.text = msg;
            bool unique = kind == "unique";
            // Caution also covers "wanted", "danger" and "pk". These get the warning frame, the
            // 4.6s life and the alarm sound.
            bool caution = kind == "warning" || kind == "ambush" || kind == "fortress" || kind == "wanted" || kind == "danger" || kind == "pk";
            bool isQuest = kind == "quest";
            bool isJob = kind == "job";
            _toastText.color = kind switch
            {
                "unique" => new Color32(236, 174, 252, 255),
                "warning" => new Color32(255, 130, 122, 255),
                "ambush" => new Color32(255, 114, 102, 255),
                "wanted" => new Color32(255, 120, 112, 255),
                "fortress" => new Color32(255, 184, 92, 255),
                "quest" => new Color32(164, 204, 255, 255),
                "job" => new Color32(136, 226, 255, 255),
                "alchemy" => new Color32(255, 234, 122, 255),
                "levelup" => new Color32(255, 238, 128, 255),
                "trade" => new Color32(255, 220, 120, 255),
                "berserk" => new Color32(255, 196, 114, 255),
                "global" => new Color32(255, 140, 255, 255),
                "state" => new Color32(142, 255, 168, 255),
                _ => new Color32(255, 244, 210, 255)
            };
            // Each sprite is looked up through a ?? chain. The first lookup that is not null wins,
            // and caution kinds try the warning artwork before the notice artwork.
            Sprite? cornerSp = unique
                ? (AuthUiSp("com_notice_corner") ?? UiSp("interface/ifcommon/com_notice_corner.png"))
                : (caution
                    ? (UiSp("interface/ifcommon/com_warning_corner.png")
                        ?? AuthUiSp("com_notice_corner")
                        ?? UiSp("interface/ifcommon/com_notice_corner.png"))
                    : (AuthUiSp("com_notice_corner") ?? UiSp("interface/ifcommon/com_notice_corner.png")));
            Sprite? edgeSp = unique
                ? (AuthUiSp("com_notice_edge") ?? UiSp("interface/ifcommon/com_notice_edge.png"))
                : (caution
                    ? (UiSp("interface/ifcommon/com_warning_edge.png")
                        ?? AuthUiSp("com_notice_edge")
                        ?? UiSp("interface/ifcommon/com_notice_edge.png"))
                    : (AuthUiSp("com_notice_edge") ?? UiSp("interface/ifcommon/com_notice_edge.png")));
            // Quest and job frames get a blue tint whose blue component exceeds 1. Every other
            // kind stays white.
            Color cornerTint = unique
                ? Color.white
                : (caution
                    ? Color.white
                    : ((isQuest || isJob) ? new Color(0.62f, 0.84f, 1.35f, 1f) : Color.white));
            // Parts 0 and 2 take the corner sprite and part 1 the edge sprite.
            if (_toastNoticeParts[0] != null)
                _toastNoticeParts[0]!.sprite = cornerSp;
            if (_toastNoticeParts[1] != null)
                _toastNoticeParts[1]!.sprite = edgeSp;
            if (_toastNoticeParts[2] != null)
                _toastNoticeParts[2]!.sprite = cornerSp;

            for (int p = 0; p < _toastNoticeParts.Length; p++)
            {
                // A part with no sprite becomes a half-transparent scaled tint. With a white tint
                // that is (0.5, 0.176, 0.263, 0.5).
                if (_toastNoticeParts[p] != null)
                    _toastNoticeParts[p]!.color = _toastNoticeParts[p]!.sprite != null
                        ? cornerTint
                        : new Color(0.5f * cornerTint.r, 0.176f * cornerTint.g, 0.263f * cornerTint.b, 0.5f);
            }

            if (_toastCg != null)
                _toastCg.alpha = 0.05f;

            // The combat target counts as visible only when both the target window and its special
            // row are active.
            bool isCombatTargetVisible = _targetWin != null && _targetWin.activeSelf &&
                                         _targetSpecialRowGo != null && _targetSpecialRowGo.activeSelf;
            
            if (_toastRt != null)
            {
                // Dời thông báo toast xuống dưới để tránh che cửa sổ Target Monster
                if (isCombatTargetVisible)
                    _toastRt.anchoredPosition = new Vector2(0f, -142f);
                else
                    _toastRt.anchoredPosition = new Vector2(0f, -114f);
            }

            if (_sysFeedStackRt != null)
            {
                // The feed stack moves by the same 28px, so it stays 46px below the toast in both
                // layouts.
                if (isCombatTargetVisible)
                    _sysFeedStackRt.anchoredPosition = new Vector2(0f, -188f);
                else
                    _sysFeedStackRt.anchoredPosition = new Vector2(0f, -160f);
            }

            _toastStartAt = Time.time;
            const float toastLife = 5.2f;
            float endAt;
            // Life is 5.2s for unique, 4.6s for caution, levelup, trade and global, and 3.9s for
            // all other kinds.
            if (unique)
                endAt = Time.time + toastLife;
            else if (caution || kind == "levelup" || kind == "trade" || kind == "global")
                endAt = Time.time + 4.6f;
            else
                endAt = Time.time + 3.9f;
            _toastHideAt = endAt;
            _toastGo.SetActive(true);
            // Sibling order ends toast, then feed stack, then tooltip, so the tooltip stays on
            // top.
            _toastGo.transform.SetAsLastSibling();
            if (_sysFeedStackRt != null)
                _sysFeedStackRt.SetAsLastSibling();
            if (_tooltipGo != null)
                _tooltipGo.transform.SetAsLastSibling();

            // Phát âm thanh thông báo
            if (unique || caution)
            {
                RensarenAudioManager.Instance?.PlayAlarmSound();
            }
            else if (kind == "milestone" || isQuest || kind == "alchemy" || kind == "trade" || kind == "job" || kind == "global" || kind == "levelup")
            {
                RensarenAudioManager.Instance?.PlayNoticeBanner(false);
            }
        }

        /// <summary>Dòng thông báo hệ thống xếp chồng; tin mới nhất ở ô đầu tiên.</summary>
        public void ShowSystemFeed(string msg, string kind = "info", bool logToChat = true)
        {
            if (string.IsNullOrWhiteSpace(msg)) return;
            if (RensarenLocalization.CurrentLanguageId != RensarenLocalization.LangVI)
            {
                msg = RensarenLocalization.TranslateUiText(msg);
            }
            // The same text within 1.25s adds no new line. It only renews the top slot to a full
            // 3.6s at full alpha, and the repeat is not logged to chat again.
            if (string.Equals(_lastFeedMsg, msg, System.StringComparison.Ordinal) && Time.time - _lastFeedAt < 1.25f)
            {
                if (_sysFeedSlots.Count > 0 && _sysFeedSlots[0].go != null && _sysFeedSlots[0].go.activeSelf)
                {
                    _sysFeedSlots[0].expireAt = Time.time + 3.6f;
                    if (_sysFeedSlots[0].cg != null) _sysFeedSlots[0].cg.alpha = 1f;
                }
                return;
            }

            _lastFeedMsg = msg;
            _lastFeedAt = Time.time;

            if (logToChat) AppendChatLog(msg);
            // With no feed slots, the message only reaches the chat log.
            if (_sysFeedSlots.Count == 0) return;

            Color col = kind switch
            {
                "error" => new Color(1f, 0.44f, 0.42f, 1f),
                "warn" => new Color(1f, 0.72f, 0.34f, 1f),
                "success" => new Color(0.54f, 1f, 0.66f, 1f),
                _ => new Color(1f, 0.94f, 0.64f, 1f)
            };

            // Walks from the last slot toward slot 1 so each slot copies its newer neighbour
            // before that neighbour is overwritten. A neighbour that is inactive or expired hides
            // the slot instead. With three slots holding A, B and C, they become new, A and B, and
            // C is dropped.
            for (int k = _sysFeedSlots.Count - 1; k > 0; k--)
            {
                var prev = _sysFeedSlots[k];
                var older = _sysFeedSlots[k - 1];
                bool play = older.go != null && older.go.activeSelf && older.expireAt > Time.time;
                if (play)
                {
                    prev.txt.text = older.txt.text;
                    prev.txt.color = older.txt.color;
                    prev.expireAt = older.expireAt;
                    prev.lifeSec = older.lifeSec;
                    if (prev.cg != null && older.cg != null) prev.cg.alpha = older.cg.alpha;
                    prev.go.SetActive(true);
                }
                else
                {
                    prev.go.SetActive(false);
                }
            }

            // The newest message always takes slot 0, with a fresh 3.6s life.
            var dst = _sysFeedSlots[0];
            dst.txt.text = msg;
            dst.txt.color = col;
            dst.lifeSec = 3.6f;
            dst.expireAt = Time.time + dst.lifeSec;
            if (dst.cg != null) dst.cg.alpha = 1f;
            dst.go.SetActive(true);
        }

        /// <summary>Đưa vào lịch sử chat; tin quan trọng hiện giữa màn, còn lại vào dòng thông báo hệ thống.</summary>
        public void ShowToast(string msg, bool logToChat = true)
        {
            if (string.IsNullOrWhiteSpace(msg))
                return;

            // KIỂM TRA THÔNG BÁO GIỮA MÀN (Boss, Cường Hóa, Thăng Cấp, Thương Đoàn, Cảnh báo cướp, Nghề, Cuồng Nộ, Nhiệm Vụ)
            bool isBoss = msg.Contains("QUÁI VẬT ĐẶC BIỆT") || msg.Contains("Ô Lỗ Tề") || msg.Contains("Isyutaru") || msg.Contains("Hổ Nữ") || msg.Contains("Chúa Tể") || msg.Contains("hạ gục Boss");
            bool isEnhance = msg.Contains("CƯỜNG HÓA THÀNH CÔNG") || msg.Contains("CƯỜNG HÓA THẤT BẠI");
            bool isLevelUp = msg.Contains("thăng lên Cấp") || msg.Contains("THĂNG CẤP");
            bool isCaution = msg.Contains("CẢNH BÁO CƯỚP") || msg.Contains("CƯỚP THƯƠNG ĐOÀN") || msg.Contains("PHÁ HỦY") || msg.Contains("TỔN THẤT");
            bool isTrade = msg.Contains("THƯƠNG ĐOÀN 5 SAO") || msg.Contains("HOÀN THÀNH CHUYẾN BUÔN");
            bool isJob = msg.Contains("HỘ TỐNG HOÀN TẤT") || msg.Contains("TẨU TÁN HÀNG CƯỚP") || msg.Contains("Gia nhập [");
            bool isBerserk = msg.Contains("KÍCH HOẠT CUỒNG NỘ") || msg.Contains("SIÊU XAYDA") || msg.Contains("ÁC QUỶ GIÁNG THẾ") || msg.Contains("Ác Quỷ Giáng Thế");
            bool isQuest = msg.Contains("Hoàn thành nhiệm vụ") || msg.Contains("Đã nhận nhiệm vụ") || msg.Contains("Cập nhật nhiệm vụ") || msg.Contains("Trả NV");
            bool isMilestone = msg.Contains("Đã đến ") || msg.Contains("CHÚC MỪNG");

            // Tin quan trọng được hiển thị bằng banner giữa màn
            if (isBoss || isCaution || isEnhance || isLevelUp || isTrade || isJob || isBerserk || isQuest || isMilestone)
            {
                // When several groups match, the earliest in this chain wins. A message matching
                // both the level-up and quest substrings becomes "levelup", and one matching only
                // the milestone substrings becomes "milestone".
                string kind = isBoss ? "unique" : (isCaution ? "warning" : (isEnhance ? "alchemy" : (isLevelUp ? "levelup" : (isTrade ? "trade" : (isJob ? "job" : (isBerserk ? "berserk" : (isQuest ? "quest" : "milestone")))))));
                ShowNoticeBanner(RensarenLocalization.TranslateUiText(msg), kind, logToChat: logToChat);
                return;
            }

            // Error is tested before warn and success. A message containing both an error
            // substring and a success substring is shown in the error colour.
            bool isError = msg.Contains("Không thể") || msg.Contains("Không đủ") || msg.Contains("Chưa ") || msg.Contains("Hết ") || msg.Contains("đã đầy") || 
                           msg.Contains("không thể") || msg.Contains("đang hồi") || msg.Contains("Cần đủ") || msg.Contains("Cần ") || msg.Contains("ngoài tầm") || msg.Contains("Hãy ") || msg.Contains("Chỉ ") || msg.Contains("thất bại");
            bool isWarn = msg.Contains("Cảnh báo") || msg.Contains("dưới 30%") || msg.Contains("bị Trói") || msg.Contains("Dị trạng") || msg.Contains("gián đoạn");
            bool isSuccess = msg.Contains("Đã triệu hồi") || msg.Contains("Đã mở") || msg.Contains("Đã học") || msg.Contains("Đã trang bị") || msg.Contains("Đã lưu") || msg.Contains("Đã tạo") || msg.Contains("Đã gia hạn") || msg.Contains("Đã BẬT") || msg.Contains("Đã cho Thú") || msg.Contains("Đã nhận") || msg.Contains("Đã chọn mẫu") || msg.Contains("Đã mặc") || msg.Contains("thành công") || msg.Contains("Đã chất");
            
            string typeKind = isError ? "error" : (isWarn ? "warn" : (isSuccess ? "success" : "info"));

            ShowSystemFeed(RensarenLocalization.TranslateUiText(msg), typeKind, logToChat: logToChat);
        }

        public void HideDeathReviveModal()
        {
            if (_deathModal != null) _deathModal.SetActive(false);
            if (_deathWaitBtnGo != null) _deathWaitBtnGo.SetActive(false);
        }

        public void ShowDeathReviveModal()
        {
            if (_deathWaitBtnGo != null) _deathWaitBtnGo.SetActive(false);
            if (_deathCityHintText != null)
            {
                // Prefers the resurrect city, then the current city, then a fixed default name.
                string cityName = World?.GetResurrectCity()?.name ?? World?.CurrentCity?.name ?? "Trường An";
                _deathCityHintText.text = "Điểm chỉ định: " + cityName;
            }
            if (_deathModal != null)
            {
                _deathModal.SetActive(true);
                _deathModal.transform.SetAsLastSibling();
                // Marks the UI dirty only when the modal is actually shown.
                RensarenLocalization.MarkUiDirty();
            }
        }

        public void ToggleWindow(string key)
        {
            _windows?.Toggle(key);
        }

        /// <summary>
        /// An open main menu is closed first and counts as the single close. Otherwise the result
        /// comes from _windows.CloseTop, and is false when there is no _windows.
        /// </summary>
        public bool CloseTopWindowIfAny()
        {
            if (_mainMenuPanel != null && _mainMenuPanel.activeSelf)
            {
                _mainMenuPanel.SetActive(false);
                return true;
            }
            return _windows != null && _windows.CloseTop();
        }

        /// <summary>
        /// Hides the hover tooltip and the main menu before closing every window.
        /// </summary>
        public void CloseAllModals()
        {
            HideHoverTooltip();
            if (_mainMenuPanel != null) _mainMenuPanel.SetActive(false);
            _windows?.CloseAll();
        }
    }
}

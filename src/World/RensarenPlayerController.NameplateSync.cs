/*
 * Keeps the local player's overhead nameplate in step with the character each frame. It pins the
 * plate above the head in screen space on every call, then at most every quarter second rebuilds
 * the name, job, rank, honor, beginner, guild and stall-sign content. UI elements are written only
 * when a value differs, and a layout rebuild is forced only when a size or visibility actually
 * changed. Static helpers measure label width and crop small badge textures into cached tight
 * sprites. Grid helpers map world coordinates to path-grid cells and classify each cell lazily,
 * caching the result in the grid.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Cropped badge sprites keyed by crop name, ignoring case; an entry is reused only while
        /// it still wraps the same texture as the source sprite passed in.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _tightBadgeSpriteCache =
            new Dictionary<string, Sprite>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Eight semi-transparent stall-sign backgrounds; the index is clamped when read, so an
        /// out-of-range banner index picks the first or last color.
        /// </summary>
        public static readonly Color[] AuthenticStallSignColors = new[]
        {
            new Color(0.14f, 0.11f, 0.07f, 0.90f),
            new Color(0.42f, 0.08f, 0.10f, 0.90f),
            new Color(0.08f, 0.18f, 0.42f, 0.90f),
            new Color(0.08f, 0.30f, 0.16f, 0.90f),
            new Color(0.28f, 0.10f, 0.38f, 0.90f),
            new Color(0.42f, 0.24f, 0.06f, 0.90f),
            new Color(0.44f, 0.12f, 0.28f, 0.90f),
            new Color(0.06f, 0.26f, 0.30f, 0.90f)
        };
        /// <summary>
        /// Angles in degrees, alternating left and right with growing magnitude up to 88, so nearer
        /// directions come first in the order.
        /// </summary>
        private static readonly float[] _slideProbeAngles = { 25f, -25f, 50f, -50f, 75f, -75f, 88f, -88f };

        private readonly List<Vector3> _navWaypoints = new List<Vector3>(64);
        private readonly List<Vector3> _navMacroWaypoints = new List<Vector3>(64);
        private readonly Collider[] _navOverlapBuf = new Collider[32];
        private readonly RaycastHit[] _navHitBuf = new RaycastHit[48];
        private float _approachStopDist = 2.5f;
        private string _lastFootstepClip = "";
        private readonly Dictionary<int, float> _skipLootUntil = new Dictionary<int, float>();
        private Vector3 _fearRunDir = Vector3.forward;
        private int _spawnedStallBoothId = -1;
        /// <summary>
        /// Title text for the stall sign; while it is still empty, a stall that is not selling
        /// shows only the prefix.
        /// </summary>
        private string _stallSignTitleCache = "";
        private readonly Dictionary<string, float> _partyMemberBuffUntil =
            new Dictionary<string, float>(System.StringComparer.OrdinalIgnoreCase);
        private float _lastRingBaseSize = 16.5f;
        private readonly RaycastHit[] _stepProbeHits = new RaycastHit[16];
        private readonly Collider[] _stepHeadBuf = new Collider[12];
        private readonly Collider[] _wallOvBuf = new Collider[24];
        private readonly RaycastHit[] _wallHitBuf = new RaycastHit[32];

        /// <summary>
        /// Requires the world manager, saved character data and a camera, and creates the plate
        /// lazily on first use. Position and chat-bubble expiry are handled on every call;
        /// everything after the throttle check runs only when the quarter-second content timer has
        /// elapsed.
        /// </summary>
        public void SyncPlayerNameplate(Camera cam)
        {
            var wm = RensarenWorldManager.Instance;
            RensarenSavedCharacter data = Stats?.CharData;
            if (wm == null || data == null || cam == null) return;
            if (_playerPlateRt == null)
                EnsurePlayerNameplate();
            if (_playerPlateRt == null) return;

            // With the self-name option off, the plate is hidden and no position or content work
            // is done.
            if (!RensarenWorldWindowsUI.OptShowSelfName)
            {
                if (_playerPlateRt.gameObject.activeSelf) _playerPlateRt.gameObject.SetActive(false);
                return;
            }

            bool mounted = wm.CompanionCtrl != null && wm.CompanionCtrl.IsMounted;
            // Base head height is picked in priority order: mounted 31, sitting 16.5, berserk
            // 25.5, otherwise 22.8. Example: standing at y=10 gives an anchor of 32.8; if the
            // assembled head sits at y=28, then 28+6.4=34.4 is higher and wins.
            float baseHeadY = mounted ? 31f : (Stats.IsSitting ? 16.5f :
                (Stats.IsBerserkActive ? 25.5f : 22.8f));
            float anchorY = transform.position.y + baseHeadY;
            Vector3? headPos = Assembler != null ? Assembler.GetHeadWorldPosition() : (Vector3?)null;
            if (headPos.HasValue)
                anchorY = Mathf.Max(anchorY, headPos.Value.y + (mounted ? 7.8f : (Stats.IsBerserkActive ? 7.2f : 6.4f)));

            // Only the height comes from the anchor; x and z stay at the player's root so the
            // plate does not sway with head animation.
            Vector3 screenPos = cam.WorldToScreenPoint(new Vector3(transform.position.x, anchorY, transform.position.z));
            // Screen z is the distance in front of the camera, so points behind it or closer than
            // 0.5 units hide the plate.
            bool onScreen = screenPos.z > 0.5f;
            if (_playerPlateRt.gameObject.activeSelf != onScreen) _playerPlateRt.gameObject.SetActive(onScreen);
            if (!onScreen) return;

            // Rounds to whole pixels to keep text crisp, and writes the position only when it
            // moved more than 0.1, which avoids dirtying the canvas every frame.
            float px = Mathf.Round(screenPos.x);
            float py = Mathf.Round(screenPos.y);
            Vector3 cur = _playerPlateRt.position;
            if (Mathf.Abs(cur.x - px) > 0.1f || Mathf.Abs(cur.y - py) > 0.1f)
                _playerPlateRt.position = new Vector3(px, py, 0f);

            // Checked before the throttle so an expired bubble is hidden on time rather than up to
            // 0.25 s late; this uses scaled game time, unlike the throttle below.
            if (_chatBubbleGo != null && _chatBubbleGo.activeSelf && Time.time >= _chatBubbleHideAt)
                _chatBubbleGo.SetActive(false);

            // Uses unscaled time so content keeps refreshing even when the time scale is zero.
            if (Time.unscaledTime < _nextPlayerPlateContentAt)
                return;
            _nextPlayerPlateContentAt = Time.unscaledTime + 0.25f;

            RensarenAssetCatalog cat = RensarenDatabase.Instance?.Catalog;
            // A value of 0 means no job suit; 1 and 3 choose the merchant and hunter styles, and
            // any other nonzero value falls to the thief style.
            int profTypeForLbl = RensarenJobTradeSystem.GetEquippedJobSuitType(data);
            if (_playerNameLabel != null)
            {
                string str = ""; Color tarColor = Color.white; Sprite subSp = null;
                Sprite mainNameIconSp = null; Vector2 mainNameIconSize = new Vector2(14f, 14f);
                Sprite rightNameIconSp = null;
                // A blank alias falls back to the character name.
                string jobAliasRaw = string.IsNullOrWhiteSpace(data.jobAlias) ? data.characterName : data.jobAlias;
                if (profTypeForLbl != 0)
                {
                    // Adds the star prefix only once, so an alias that already starts with "*" is
                    // left unchanged.
                    string jaFinal = jobAliasRaw.StartsWith("*", System.StringComparison.Ordinal) ? jobAliasRaw : "*" + jobAliasRaw;
                    if (profTypeForLbl == 1)
                    {
                        // A single star sprite is shown whenever the rating is above zero; the
                        // rating's size does not change the icon.
                        int tStar = RensarenJobTradeSystem.GetTradeStarRating(RensarenJobTradeSystem.GetTotalCargoUnits(data, false));
                        str = jaFinal; tarColor = new Color32(255, 216, 122, 255);
                        mainNameIconSp = cat?.GetUiSprite("interface/ifcommon/com_job_merchant.png");
                        mainNameIconSize = new Vector2(13f, 13f);
                        if (tStar > 0) rightNameIconSp = cat?.GetUiSprite("interface/ifcommon/com_star.png");
                    }
                    else if (profTypeForLbl == 3)
                    {
                        str = jaFinal; tarColor = new Color32(26, 186, 255, 255);
                        // The second path is tried only when the first sprite is missing from the
                        // catalog.
                        mainNameIconSp = cat?.GetUiSprite("interface/ifcommon/com_job_hunter.png") ?? cat?.GetUiSprite("interface/ifcommon/com_hunter_icon.png");
                        mainNameIconSize = new Vector2(13f, 13f);
                        if (data.hunterLevel >= 5) rightNameIconSp = cat?.GetUiSprite("interface/ifcommon/com_job_wanted_rank.png");
                    }
                    else
                    {
                        str = jaFinal; tarColor = new Color32(255, 98, 98, 255);
                        mainNameIconSp = cat?.GetUiSprite("interface/ifcommon/com_job_thief.png") ?? cat?.GetUiSprite("interface/ifcommon/com_thief_icon.png");
                        mainNameIconSize = new Vector2(13f, 13f);
                        if (data.thiefLevel >= 5) rightNameIconSp = cat?.GetUiSprite("interface/ifcommon/com_job_wanted_rank.png");
                    }
                }
                else
                {
                    // Uses a default display name when the character name is blank.
                    string uName = string.IsNullOrWhiteSpace(data.characterName) ? "Lữ Khách" : data.characterName;
                    string hwanTitle = Stats != null ? Stats.HwanTitleVi : "";
                    // The title is passed through UI translation unless language id 5 is active.
                    if (!string.IsNullOrEmpty(hwanTitle) && RensarenLocalization.CurrentLanguageId != 5)
                        hwanTitle = RensarenLocalization.TranslateUiText(hwanTitle);
                    int hLv = Stats != null ? Stats.HwanLevel : 0;
                    if (hLv > 0)
                    {
                        // Levels above 5 reuse icon 05; the crop helper also returns the icon's
                        // display size.
                        int rIdx = Mathf.Clamp(hLv, 1, 5);
                        Sprite rawRank = cat?.GetUiSprite($"interface/ifcommon/com_ranking_icon_0{rIdx}.png");
                        mainNameIconSp = GetTightRankIconSprite(rawRank, rIdx, out mainNameIconSize);
                    }
                    // The berserk branch takes precedence over PK modes; its title uses plain
                    // brackets without the yellow color tag, and the name color depends on whether
                    // the berserk link is active.
                    if (Stats != null && Stats.IsBerserkActive && hLv >= 1)
                    {
                        str = string.IsNullOrEmpty(hwanTitle) ? uName : "[" + hwanTitle + "] " + uName;
                        tarColor = Stats.IsBerserkLinkActive
                            ? new Color32(255, 174, 82, 255)
                            : new Color32(121, 215, 255, 255);
                    }
                    else if (PkCombatMode == RensarenPkCombatMode.Murder)
                    {
                        // Murder readout: fighting red name + fighting icon.
                        str = string.IsNullOrEmpty(hwanTitle)
                            ? uName
                            : "<color=#FFE65B>[" + hwanTitle + "]</color> " + uName;
                        tarColor = new Color32(255, 56, 56, 255);
                        mainNameIconSp = RensarenWorldHudUI.AuthUiSp("stwin_pk");
                        mainNameIconSize = new Vector2(14f, 14f);
                    }
                    else if (PkCombatMode == RensarenPkCombatMode.FreePvp)
                    {
                        str = string.IsNullOrEmpty(hwanTitle)
                            ? uName
                            : "<color=#FFE65B>[" + hwanTitle + "]</color> " + uName;
                        tarColor = new Color32(255, 140, 66, 255);
                        mainNameIconSp = RensarenWorldHudUI.AuthUiSp("frpvp_red");
                        mainNameIconSize = new Vector2(14f, 14f);
                    }
                    else
                    {
                        str = string.IsNullOrEmpty(hwanTitle) ? uName : "<color=#FFE65B>[" + hwanTitle + "]</color> " + uName;
                        tarColor = Color.white;
                    }
                }

                // Collects whether any visibility or size changed, so the row is rebuilt at most
                // once per pass.
                bool needsRebuild = false;
                if (_playerNameLabel.text != str)
                {
                    _playerNameLabel.text = str;
                    // Resetting the cached width to -1 forces the re-measure just below.
                    _lastMeasuredNameW = -1f;
                }
                if (_lastMeasuredNameW < 0f)
                {
                    // Width is clamped between 8 and 300 and applied both to the label's parent
                    // rect (18 tall) and its wrapper layout element, so the row layout sees the
                    // new size.
                    float w = MeasureTightOverheadWidth(_playerNameLabel, str, 8f, 300f);
                    _lastMeasuredNameW = w;
                    if (_playerNameLabel.transform.parent is RectTransform mpRt) mpRt.sizeDelta = new Vector2(w, 18f);
                    if (_playerNameWrapLe != null) { _playerNameWrapLe.minWidth = w; _playerNameWrapLe.preferredWidth = w; }
                    needsRebuild = true;
                }
                if (_playerNameLabel.color != tarColor) _playerNameLabel.color = tarColor;
                if (_playerMainIconImg != null)
                {
                    bool hasMainIcon = mainNameIconSp != null;
                    if (_playerMainIconImg.gameObject.activeSelf != hasMainIcon)
                    {
                        _playerMainIconImg.gameObject.SetActive(hasMainIcon);
                        needsRebuild = true;
                    }
                    if (hasMainIcon)
                    {
                        if (_playerMainIconImg.sprite != mainNameIconSp) _playerMainIconImg.sprite = mainNameIconSp;
                        // A 0.2 tolerance avoids rewriting the layout element and triggering a
                        // rebuild on float noise.
                        if (_playerMainIconLe != null &&
                            (Mathf.Abs(_playerMainIconLe.preferredWidth - mainNameIconSize.x) > 0.2f ||
                             Mathf.Abs(_playerMainIconLe.preferredHeight - mainNameIconSize.y) > 0.2f))
                        {
                            _playerMainIconImg.rectTransform.sizeDelta = mainNameIconSize;
                            _playerMainIconLe.minWidth = mainNameIconSize.x; _playerMainIconLe.preferredWidth = mainNameIconSize.x;
                            _playerMainIconLe.minHeight = mainNameIconSize.y; _playerMainIconLe.preferredHeight = mainNameIconSize.y;
                            needsRebuild = true;
                        }
                    }
                }
                if (_playerSubIconImg != null)
                {
                    bool hasSub = rightNameIconSp != null;
                    if (_playerSubIconImg.gameObject.activeSelf != hasSub)
                    {
                        _playerSubIconImg.gameObject.SetActive(hasSub);
                        needsRebuild = true;
                    }
                    if (hasSub && _playerSubIconImg.sprite != rightNameIconSp) _playerSubIconImg.sprite = rightNameIconSp;
                }
                if (_playerHonorMedalImg != null)
                {
                    // Honor medals appear only when no job suit is equipped; tier 0 means no
                    // medal, so a null sprite hides the image.
                    int honorMedalTier = profTypeForLbl == 0 ? GetHonorMedalTier(data.honorPoints) : 0;
                    Sprite rawMedalSp = honorMedalTier > 0 ? cat?.GetUiSprite($"interface/ifcommon/com_honor_level_{honorMedalTier}.png") : null;
                    Vector2 medalDisplaySize;
                    Sprite medalSp = GetTightHonorMedalSprite(rawMedalSp, honorMedalTier, out medalDisplaySize);
                    bool hasHonorMedal = medalSp != null;
                    if (_playerHonorMedalImg.gameObject.activeSelf != hasHonorMedal)
                    {
                        _playerHonorMedalImg.gameObject.SetActive(hasHonorMedal);
                        needsRebuild = true;
                    }
                    if (hasHonorMedal)
                    {
                        if (_playerHonorMedalImg.sprite != medalSp)
                            _playerHonorMedalImg.sprite = medalSp;
                        if (_playerHonorMedalLe != null &&
                            (Mathf.Abs(_playerHonorMedalLe.preferredWidth - medalDisplaySize.x) > 0.2f ||
                             Mathf.Abs(_playerHonorMedalLe.preferredHeight - medalDisplaySize.y) > 0.2f))
                        {
                            _playerHonorMedalImg.rectTransform.sizeDelta = medalDisplaySize;
                            _playerHonorMedalLe.minWidth = medalDisplaySize.x;
                            _playerHonorMedalLe.preferredWidth = medalDisplaySize.x;
                            _playerHonorMedalLe.minHeight = medalDisplaySize.y;
                            _playerHonorMedalLe.preferredHeight = medalDisplaySize.y;
                            needsRebuild = true;
                        }
                    }
                }
                if (_playerBeginnerBadgeImg != null)
                {
                    // The beginner badge needs no job suit, level 20 or below, and the option
                    // enabled; the .ddj path is tried before the .png one.
                    Sprite badgeSp = (profTypeForLbl == 0 && data.level <= 20 && RensarenWorldWindowsUI.OptShowBeginnerMark)
                        ? (cat?.GetUiSprite("icon/etc/icon_rudiment.ddj") ?? cat?.GetUiSprite("icon/etc/icon_rudiment.png"))
                        : null;
                    bool hasBadge = badgeSp != null;
                    if (_playerBeginnerBadgeImg.gameObject.activeSelf != hasBadge)
                    {
                        _playerBeginnerBadgeImg.gameObject.SetActive(hasBadge);
                        needsRebuild = true;
                    }
                    if (hasBadge && _playerBeginnerBadgeImg.sprite != badgeSp)
                        _playerBeginnerBadgeImg.sprite = badgeSp;
                }
                // Forced immediately so the row has its final size in the same frame as the
                // change.
                if (needsRebuild && _playerNameRowRt != null)
                    LayoutRebuilder.ForceRebuildLayoutImmediate(_playerNameRowRt);
            }
            if (_playerGuildLabel != null)
            {
                // The guild line shows only with no job suit, the option on and a non-blank guild
                // name.
                bool showG = profTypeForLbl == 0 && RensarenWorldWindowsUI.OptShowGuildName && !string.IsNullOrWhiteSpace(data.guildName);
                // The label's grandparent is toggled as a whole, which hides the emblems together
                // with the text.
                var go = _playerGuildLabel.transform.parent?.parent?.gameObject;
                if (go != null && go.activeSelf != showG) go.SetActive(showG);
                if (showG)
                {
                    bool needsGuildRebuild = false;
                    string glStr = "<" + data.guildName + ">";
                    if (_playerGuildLabel.text != glStr)
                    {
                        _playerGuildLabel.text = glStr;
                        _lastMeasuredGuildW = -1f;
                    }
                    if (_lastMeasuredGuildW < 0f)
                    {
                        // Same measure-once scheme as the name, clamped to 8..240 and applied at a
                        // height of 15.
                        float w = MeasureTightOverheadWidth(_playerGuildLabel, glStr, 8f, 240f);
                        _lastMeasuredGuildW = w;
                        if (_playerGuildLabel.transform.parent is RectTransform mpRt) mpRt.sizeDelta = new Vector2(w, 15f);
                        if (_playerGuildWrapLe != null) { _playerGuildWrapLe.minWidth = w; _playerGuildWrapLe.preferredWidth = w; }
                        needsGuildRebuild = true;
                    }

                    if (_playerGuildEmblemImg != null)
                    {
                        // Picks emblem letter a to d from the guild name's hash; for example, a
                        // hash of 10 gives 10 % 4 = 2, which is 'c'. Falls back to a generic mark
                        // when that sprite is missing.
                        char mkChar = (char)('a' + Mathf.Abs(data.guildName.GetHashCode()) % 4);
                        Sprite gMarkSp = cat?.GetUiSprite($"interface/ifcommon/com_guildmark_{mkChar}.png") ?? cat?.GetUiSprite("interface/guild/gil_mark01.png");
                        bool hasGuildIcon = gMarkSp != null;
                        if (_playerGuildEmblemImg.gameObject.activeSelf != hasGuildIcon)
                        {
                            _playerGuildEmblemImg.gameObject.SetActive(hasGuildIcon);
                            needsGuildRebuild = true;
                        }
                        if (hasGuildIcon && _playerGuildEmblemImg.sprite != gMarkSp)
                            _playerGuildEmblemImg.sprite = gMarkSp;
                    }
                    if (_playerUnionEmblemImg != null)
                    {
                        // The second emblem is shown only for guild level 2 or higher.
                        Sprite unSp = data.guildLevel >= 2 ? (cat?.GetUiSprite("interface/guild/gil_mark01.png") ?? cat?.GetUiSprite("icon/etc/fort_jangan.png")) : null;
                        bool hasUnionIcon = unSp != null;
                        if (_playerUnionEmblemImg.gameObject.activeSelf != hasUnionIcon)
                        {
                            _playerUnionEmblemImg.gameObject.SetActive(hasUnionIcon);
                            needsGuildRebuild = true;
                        }
                        if (hasUnionIcon && _playerUnionEmblemImg.sprite != unSp)
                            _playerUnionEmblemImg.sprite = unSp;
                    }

                    if (needsGuildRebuild && _playerGuildRowRt != null)
                        LayoutRebuilder.ForceRebuildLayoutImmediate(_playerGuildRowRt);
                }
            }
            if (_stallSignGo != null && _stallSignText != null)
            {
                // The sign's visibility follows the stall state on each content pass.
                bool inStall = IsInPersonalStall;
                if (_stallSignGo.activeSelf != inStall)
                    _stallSignGo.SetActive(inStall);
                if (inStall)
                {
                    if (_stallSignBgImg != null)
                        _stallSignBgImg.color = AuthenticStallSignColors[Mathf.Clamp(_stallBannerColorIdx, 0, AuthenticStallSignColors.Length - 1)];
                    // When not selling, the same cached title is shown with a prefix, and a cooler
                    // grey-blue text color is used instead of the warm yellow.
                    string txt = IsPersonalStallSelling ? _stallSignTitleCache : "[Đang sửa] " + _stallSignTitleCache;
                    if (_stallSignText.text != txt) _stallSignText.text = txt;
                    // The color is assigned on every pass without a comparison check, unlike the
                    // text above it.
                    _stallSignText.color = IsPersonalStallSelling ? new Color(1f, 0.94f, 0.62f, 1f) : new Color(0.84f, 0.88f, 0.94f, 1f);
                }
            }
            if (_chatBubbleGo != null && _chatBubbleGo.activeSelf && Time.time >= _chatBubbleHideAt)
                _chatBubbleGo.SetActive(false);
        }

        /// <summary>
        /// A value of -1 means "not measured"; it is reset whenever the label text changes.
        /// </summary>
        private float _lastMeasuredNameW = -1f, _lastMeasuredGuildW = -1f;

        /// <summary>
        /// Asks the label's layout text generator for the preferred width with rich text matching
        /// the label. That width is divided by pixels per unit (at least 1), halved, padded by 1
        /// and clamped. Example: 120 units at 1 ppu gives 120/1*0.5+1 = 61. Null or empty text
        /// returns the minimum.
        /// </summary>
        private static float MeasureTightOverheadWidth(UnityEngine.UI.Text lbl, string text, float minW, float maxW)
        {
            if (lbl == null || string.IsNullOrEmpty(text)) return minW;
            var settings = lbl.GetGenerationSettings(Vector2.zero);
            settings.richText = lbl.supportRichText;
            float unscaledWidth = lbl.cachedTextGeneratorForLayout.GetPreferredWidth(text, settings);
            float ppu = Mathf.Max(1f, lbl.pixelsPerUnit);
            return Mathf.Clamp((unscaledWidth / ppu) * 0.5f + 1f, minW, maxW);
        }

        /// <summary>
        /// Crop coordinates are given against a reference image of origW x origH with y measured
        /// from the top, then scaled to the sprite's real texture rect and flipped to Unity's
        /// bottom-up origin. Example: rank 1 on a 28x28 rect at (0,0) with box (3,4)-(26,25) gives
        /// x=3, y=28-25=3, width 23, height 21; on a 56x56 rect every value doubles. A null sprite
        /// or texture is returned unchanged.
        /// </summary>
        private static Sprite GetTightCroppedSubSprite(
            Sprite sp, string key, int origW, int origH,
            int x0, int y0Top, int x1, int y1Top)
        {
            if (sp == null || sp.texture == null) return sp;
            if (_tightBadgeSpriteCache.TryGetValue(key, out Sprite cached) &&
                cached != null && cached.texture == sp.texture)
                return cached;

            Rect r = sp.textureRect;
            float sx = r.width / Mathf.Max(1, origW);
            float sy = r.height / Mathf.Max(1, origH);
            float newX = r.x + x0 * sx;
            float newY = r.y + (origH - y1Top) * sy;
            float newW = Mathf.Max(1f, (x1 - x0) * sx);
            float newH = Mathf.Max(1f, (y1Top - y0Top) * sy);
            Sprite tightened = Sprite.Create(
                sp.texture,
                new Rect(newX, newY, newW, newH),
                new Vector2(0.5f, 0.5f),
                sp.pixelsPerUnit);
            // The new sprite is named after its key and stored, so later calls with the same key
            // and texture return it without creating another.
            tightened.name = key;
            _tightBadgeSpriteCache[key] = tightened;
            return tightened;
        }

        /// <summary>
        /// Returns null with a default 17x17 size when there is no sprite or the tier is 0 or
        /// below. A texture rect 48 wide or more is used uncropped, with 18x17 for tier 1 and 17x17
        /// otherwise. Smaller textures are cropped against a 20x20 reference per tier, and any tier
        /// above 4 uses the fifth crop.
        /// </summary>
        private static Sprite GetTightHonorMedalSprite(Sprite rawSp, int honorLv, out Vector2 displaySize)
        {
            // Set first because the out parameter must be assigned even on the early null return.
            displaySize = new Vector2(17f, 17f);
            if (rawSp == null || honorLv <= 0) return null;
            Rect tr = rawSp.textureRect;
            if (tr.width >= 48f)
            {
                // Native 48x48 icon
                displaySize = honorLv == 1 ? new Vector2(18f, 17f) : new Vector2(17f, 17f);
                return rawSp;
            }
            switch (honorLv)
            {
                case 1:
                    // Tier 1 keeps a wider box (17x15) than tiers 2 to 4 (13x14), and each crop
                    // has its own cache key.
                    return SetSizeAndCrop(rawSp, "honor_crop_1", 20, 20, x0: 0, y0: 0, x1: 17, y1: 15, new Vector2(16f, 14f), out displaySize);
                case 2:
                    return SetSizeAndCrop(rawSp, "honor_crop_2", 20, 20, x0: 0, y0: 0, x1: 13, y1: 14, new Vector2(13f, 14f), out displaySize);
                case 3:
                    return SetSizeAndCrop(rawSp, "honor_crop_3", 20, 20, x0: 0, y0: 0, x1: 13, y1: 14, new Vector2(13f, 14f), out displaySize);
                case 4:
                    return SetSizeAndCrop(rawSp, "honor_crop_4", 20, 20, x0: 0, y0: 0, x1: 13, y1: 14, new Vector2(13f, 14f), out displaySize);
                default:
                    return SetSizeAndCrop(rawSp, "honor_crop_5", 20, 20, x0: 0, y0: 0, x1: 15, y1: 13, new Vector2(14f, 13f), out displaySize);
            }
        }

        /// <summary>
        /// Same scheme as the honor medals but against a 28x28 reference; a texture 48 wide or more
        /// is returned as is and keeps the 16x16 default size.
        /// </summary>
        private static Sprite GetTightRankIconSprite(Sprite rawSp, int rIdx, out Vector2 displaySize)
        {
            displaySize = new Vector2(16f, 16f);
            if (rawSp == null || rIdx <= 0) return null;
            Rect tr = rawSp.textureRect;
            if (tr.width >= 48f) return rawSp;
            switch (rIdx)
            {
                case 1: return SetSizeAndCrop(rawSp, "rank_crop_1", 28, 28, 3, 4, 26, 25, new Vector2(14f, 13f), out displaySize);
                case 2: return SetSizeAndCrop(rawSp, "rank_crop_2", 28, 28, 5, 4, 23, 24, new Vector2(13f, 14f), out displaySize);
                case 3: return SetSizeAndCrop(rawSp, "rank_crop_3", 28, 28, 6, 5, 23, 24, new Vector2(13f, 14f), out displaySize);
                case 4: return SetSizeAndCrop(rawSp, "rank_crop_4", 28, 28, 6, 4, 23, 24, new Vector2(13f, 14f), out displaySize);
                default: return SetSizeAndCrop(rawSp, "rank_crop_5", 28, 28, 5, 5, 23, 24, new Vector2(13f, 14f), out displaySize);
            }
        }

        /// <summary>
        /// Bundles the display size with the crop so each switch case fits on one line; the size is
        /// returned even if the crop falls back to the raw sprite.
        /// </summary>
        private static Sprite SetSizeAndCrop(Sprite rawSp, string key, int ow, int oh, int x0, int y0, int x1, int y1, Vector2 sz, out Vector2 outSz)
        {
            outSz = sz;
            return GetTightCroppedSubSprite(rawSp, key, ow, oh, x0, y0, x1, y1);
        }

        /// <summary>
        /// Lower tier numbers mean more honor: 500+ is 1, 200+ is 2, 60+ is 3, 10+ is 4, and below
        /// 10 is 0 (no medal). Example: 250 points gives tier 2.
        /// </summary>
        private static int GetHonorMedalTier(int honorPts)
        {
            if (honorPts >= 500) return 1;
            if (honorPts >= 200) return 2;
            if (honorPts >= 60) return 3;
            if (honorPts >= 10) return 4;
            return 0;
        }

        /// <summary>
        /// Destroys the stall booth and the nameplate explicitly, so these objects are removed
        /// along with the controller.
        /// </summary>
        private void OnDestroy()
        {
            if (_stallBoothGo != null) Destroy(_stallBoothGo);
            if (_playerPlateRt != null) Destroy(_playerPlateRt.gameObject);
        }

        /// <summary>
        /// Rounds to the nearest cell and clamps, so any point outside the grid maps to an edge
        /// cell. Example: minX 100 with cell size 2 and x=105.4 gives 2.7, which becomes cell 3.
        /// </summary>
        private int NavCellX(float wx, ref PathGrid grid)
        {
            return Mathf.Clamp(Mathf.RoundToInt((wx - grid.minX) / grid.cell), 0, grid.gw - 1);
        }

        private int NavCellZ(float wz, ref PathGrid grid)
        {
            return Mathf.Clamp(Mathf.RoundToInt((wz - grid.minZ) / grid.cell), 0, grid.gh - 1);
        }

        /// <summary>
        /// Inverse of the cell mapping; it returns the cell's grid point, not a center offset, with
        /// the caller supplying the height.
        /// </summary>
        private Vector3 NavCellToWorld(int cx, int cz, float y, ref PathGrid grid)
        {
            return new Vector3(grid.minX + cx * grid.cell, y, grid.minZ + cz * grid.cell);
        }

        /// <summary>
        /// Lazily classifies a cell and caches the result in grid.state, where 0 means
        /// unclassified. Results: 4 is bridge ground, 1 is blocked (nav flag 0, water more than 4.2
        /// above the ground, or an obstruction within the tight radius), 2 is an obstruction within
        /// 5.5, and 3 is open. Ground height is cached in cellY for bridge and sampled ground cells
        /// only.
        /// </summary>
        private byte ClassifyNavCell(int cx, int cz, float refY, ref PathGrid grid)
        {
            int idx = cz * grid.gw + cx;
            if (grid.state[idx] != 0) return grid.state[idx];

            float wx = grid.minX + cx * grid.cell;
            float wz = grid.minZ + cz * grid.cell;
            // Bridges are tested first, so a bridge deck counts as walkable even over water or
            // cells whose nav flag is 0.
            if (TrySampleBridgeGroundY(wx, wz, refY, out float bridgeY))
            {
                grid.cellY[idx] = bridgeY;
                grid.state[idx] = 4;
                return 4;
            }
            if (grid.wm?.ActiveNavGrid != null && grid.wm.ActiveNavGrid.GetCellFlag(wx, wz) == 0)
            {
                grid.state[idx] = 1;
                return 1;
            }
            float groundY = SampleLocalNavGroundY(wx, wz, refY, grid.wm);
            if (grid.wm?.ActiveNavGrid != null && grid.wm.ActiveNavGrid.TryGetWaterLevel(wx, wz, out float waterY) && waterY - groundY > 4.2f)
            {
                grid.state[idx] = 1;
                return 1;
            }
            grid.cellY[idx] = groundY;
            Vector3 probe = new Vector3(wx, groundY, wz);
            // wideBypass shrinks the clearance radius from 1.9 to 1.55, letting paths squeeze
            // through tighter gaps.
            if (IsLocalPointBlocked(probe, grid.wideBypass ? 1.55f : 1.9f))
            {
                grid.state[idx] = 1;
                return 1;
            }
            grid.state[idx] = IsLocalPointBlocked(probe, 5.5f) ? (byte)2 : (byte)3;
            return grid.state[idx];
        }
    }
}

/*
 * Drives the per-frame visual state of the world HUD: quick-bar drag highlights, the
 * combat-assist, PK-mode and Nasrun buttons, the cooldown overlays on slots and items, and the
 * minimap with its markers. Many UI writes go through the SetColorIfChanged/SetTextIfChanged
 * helpers, and others sit behind explicit comparisons or small thresholds. Skill and item
 * cooldowns are read from World or World.Combat and drawn by one shared renderer,
 * ApplyCooldownVisual, which gets its countdown text from FormatQuickSlotCd. UpdateMinimap caches
 * the last coordinates, offsets and yaw in fields. It moves the map image before
 * UpdateMinimapEntityMarkers reads that image's anchoredPosition, and it polls markers at most
 * every 0.1 seconds of unscaled time.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Quick slots at indices 0–7 accept only non-item drags, indices 8 and up accept only item
        /// drags, and weapon slots accept only item drags. For example, an "item" drag over slot 3
        /// gives secondary false and dragIsItem true, so kindMatch is false and slot 3 never
        /// highlights.
        /// </summary>
        private void UpdateQuickBarDragHighlights(Vector2 screenPos)
        {
            // A null drag kind becomes empty, so it counts as a non-item drag.
            var kind = RensarenUiDragManager.DragKind ?? "";
            bool dragIsItem = string.Equals(kind, "item", StringComparison.OrdinalIgnoreCase);
            var hov = _quickSlotHandlers;
            for (int i = 0; i < hov.Count; i++)
            {
                var qh = hov[i];
                bool secondary = i >= 8;
                bool kindMatch = secondary == dragIsItem;
                // Null handlers are skipped. A slot of the wrong kind is told false, which also
                // clears a stale highlight.
                qh?.SetDragHover(kindMatch && qh.ContainsScreenPoint(screenPos));
            }

            var wh = _weaponQuickSlotHandlers;
            for (int i = 0; i < wh.Count; i++)
            {
                var be = wh[i];
                be?.SetDragHover(dragIsItem && be.ContainsScreenPoint(screenPos));
            }
        }

        /// <summary>
        /// Clears the hover state on both handler lists and skips null entries.
        /// </summary>
        public void ResetAllQuickBarDragHighlights()
        {
            var hov = _quickSlotHandlers;
            for (int i = 0; i < hov.Count; i++)
                hov[i]?.ResetHighlight();
            var wh = _weaponQuickSlotHandlers;
            for (int i = 0; i < wh.Count; i++)
                wh[i]?.ResetHighlight();
        }

        /// <summary>
        /// Each button group is updated only when its required images exist, and the Nasrun group
        /// also needs stats and character data. Animation uses unscaled time, so the pulses keep
        /// moving while Time.timeScale is 0.
        /// </summary>
        public void RefreshCombatAssistHud()
        {
            var p = World?.PlayerCtrl;
            var st = World?.Stats;
            var ch = st?.CharData;
            float t = Time.unscaledTime;
            RefreshMainAttackWeaponIcon(ch);
            if (_hudAutoBg != null && _hudAutoRing != null && _hudAutoLabel != null)
            {
                bool on = p != null && p.IsCombatAssistActive;
                // Mirrors the assist state into a field for other HUD code to read.
                _hudAutoAttack = on;
                bool buffOnly = ch != null && ch.autoHuntBuffOnly;
                // Pulse swings between 0.62 and 1.0, one cycle about every 1.05 s, so the ring
                // alpha (pulse × 0.85) runs from about 0.53 to 0.85.
                float pulse = on ? 0.62f + 0.38f * (0.5f + 0.5f * Mathf.Sin(t * 6f)) : 0f;
                // Buff-only is checked first, so it takes precedence over the plain ON look
                // whenever assist is active.
                if (on && buffOnly)
                {
                    SetColorIfChanged(_hudAutoBg, new Color(0.75f, 1.25f, 1.25f, 1f));
                    SetColorIfChanged(_hudAutoRing, new Color(0.38f, 0.9f, 1f, pulse * 0.85f));
                    SetColorIfChanged(_hudAutoIcon, new Color(0.68f, 0.96f, 1f, 1f));
                    SetTextIfChanged(_hudAutoLabel, "BUFF");
                    SetColorIfChanged(_hudAutoLabel, new Color(0.66f, 0.95f, 1f, 1f));
                }
                else if (on)
                {
                    SetColorIfChanged(_hudAutoBg, new Color(0.78f, 1.22f, 0.85f, 1f));
                    SetColorIfChanged(_hudAutoRing, new Color(0.32f, 1f, 0.56f, pulse * 0.85f));
                    SetColorIfChanged(_hudAutoIcon, new Color(0.68f, 1f, 0.76f, 1f));
                    SetTextIfChanged(_hudAutoLabel, "ON");
                    SetColorIfChanged(_hudAutoLabel, new Color(0.64f, 1f, 0.74f, 1f));
                }
                else
                {
                    // In the off state the ring is hidden and the label emptied. The label colour
                    // is left as it was.
                    SetColorIfChanged(_hudAutoBg, Color.white);
                    SetColorIfChanged(_hudAutoRing, Color.clear);
                    SetColorIfChanged(_hudAutoIcon, Color.white);
                    SetTextIfChanged(_hudAutoLabel, "");
                }
            }

            if (_hudBerserkBg != null && _hudBerserkRing != null && _hudBerserkLabel != null)
            {
                // Reads the mode through an int cast and falls back to enum value 0 when there is
                // no player controller.
                var mode = (RensarenPkCombatMode)(World?.PlayerCtrl != null ? (int)World.PlayerCtrl.PkCombatMode : 0);
                _combatModeUiIndex = (int)mode;
                // Icons must exist before a sprite is chosen. A null choice leaves the current
                // sprite in place.
                EnsurePkMinimalistIcons();
                var modeSprite = mode == RensarenPkCombatMode.FreePvp ? _pkIconFreePvp : (mode == RensarenPkCombatMode.Murder ? _pkIconMurder : _pkIconPeace);
                if (_hudBerserkIcon != null)
                {
                    if (modeSprite != null && _hudBerserkIcon.sprite != modeSprite)
                        _hudBerserkIcon.sprite = modeSprite;
                    var iconColor = mode == RensarenPkCombatMode.FreePvp ? new Color(1f, 0.84f, 0.36f, 0.98f)
                        : (mode == RensarenPkCombatMode.Murder ? new Color(1f, 0.38f, 0.4f, 0.98f)
                            : new Color(0.95f, 0.97f, 1f, 0.95f));
                    SetColorIfChanged(_hudBerserkIcon, iconColor);
                }

                // Pulse runs from 0.55 to 1.0 for the non-Peace modes, and the ring alpha is that
                // value × 0.78. Peace clears the ring.
                float pulsePk = mode == RensarenPkCombatMode.Peace ? 0f : 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(t * 6f));
                var ringPk = mode == RensarenPkCombatMode.Murder ? new Color(1f, 0.22f, 0.26f, 1f)
                    : (mode == RensarenPkCombatMode.FreePvp ? new Color(1f, 0.72f, 0.2f, 1f) : new Color(0.76f, 0.84f, 0.92f, 1f));
                SetColorIfChanged(_hudBerserkBg, Color.white);
                SetColorIfChanged(_hudBerserkRing, mode == RensarenPkCombatMode.Peace ? Color.clear : new Color(ringPk.r, ringPk.g, ringPk.b, pulsePk * 0.78f));
                if (_hudBerserkFlameA != null)
                {
                    if (mode != RensarenPkCombatMode.Peace)
                    {
                        // Murder flickers at 0.2–0.4 alpha and FreePvp at 0.12–0.32, with scale
                        // breathing between 0.98 and 1.06. The Peace branch only clears the colour
                        // and leaves the last scale.
                        float baseA = mode == RensarenPkCombatMode.Murder ? 0.3f : 0.22f;
                        float pulseA = baseA + 0.1f * Mathf.Sin(t * 7.5f);
                        float pulseS = 1.02f + 0.04f * Mathf.Sin(t * 7.5f);
                        SetColorIfChanged(_hudBerserkFlameA, new Color(ringPk.r, ringPk.g, ringPk.b, Mathf.Clamp01(pulseA)));
                        _hudBerserkFlameA.rectTransform.localScale = new Vector3(pulseS, pulseS, 1f);
                    }
                    else
                    {
                        SetColorIfChanged(_hudBerserkFlameA, Color.clear);
                    }
                }
                SetTextIfChanged(_hudBerserkLabel, mode == RensarenPkCombatMode.FreePvp ? RensarenLocalization.TranslateUiText("Đ.Kháng") : (mode == RensarenPkCombatMode.Murder ? RensarenLocalization.TranslateUiText("Đồ sát") : "PK"));
                var labelColor = mode == RensarenPkCombatMode.FreePvp ? new Color(1f, 0.86f, 0.42f, 1f) : (mode == RensarenPkCombatMode.Murder ? new Color(1f, 0.44f, 0.44f, 1f) : new Color(0.9f, 0.92f, 0.96f, 0.94f));
                SetColorIfChanged(_hudBerserkLabel, labelColor);
                // Option backgrounds are matched to modes by enum int value, so the option order
                // must follow the enum order. The active index 2 is tinted red, index 1 amber and
                // anything else blue-grey, while inactive options share one dark colour.
                for (int i = 0; i < _hudPkOptionBgs.Length; i++)
                {
                    if (_hudPkOptionBgs[i] == null)
                        continue;
                    bool active = ((int)mode == i);
                    SetColorIfChanged(_hudPkOptionBgs[i], active
                        ? (i == 2 ? new Color(0.42f, 0.1f, 0.12f, 0.92f) : (i == 1 ? new Color(0.38f, 0.25f, 0.08f, 0.92f) : new Color(0.16f, 0.26f, 0.36f, 0.92f)))
                        : new Color(0.08f, 0.1f, 0.12f, 0.72f));
                }
            }

            if (_hudNasrunBg != null && _hudNasrunRing != null && _hudNasrunLabel != null && st != null && ch != null)
            {
                // The button counts as available only once the character has an avatar spirit id
                // above 0.
                bool spLv1 = ch.avatarSpiritId > 0;
                bool awakened = st.IsNasrunAwakened;
                // A cooldown counts only while not awakened and with more than 0.1 s left, so tiny
                // remainders don't show as a cooldown.
                bool onNasrunCd = !awakened && st.NasrunCooldownSec > 0.1f;
                bool active = spLv1 && !awakened && !onNasrunCd;
                // Awakened state pulses between 0.55 and 1.0. Ready state holds steady at 0.78,
                // and every other state has no ring.
                float pulse = awakened ? 0.55f + 0.45f * (0.5f + 0.5f * Mathf.Sin(t * 5.8f)) : (active ? 0.78f : 0f);
                SetColorIfChanged(_hudNasrunBg, Color.white);
                if (awakened)
                    SetColorIfChanged(_hudNasrunRing, new Color(1f, 0.24f, 0.42f, pulse * 0.92f));
                else if (active)
                    SetColorIfChanged(_hudNasrunRing, new Color(1f, 0.68f, 0.3f, pulse * 0.62f));
                else
                    SetColorIfChanged(_hudNasrunRing, Color.clear);

                if (_hudNasrunIcon != null)
                {
                    // Awakened state prefers the demon sprite and falls back to the idle one. A
                    // null result leaves the current sprite in place.
                    Sprite icon = !awakened
                        ? _nasrunIdleSprite
                        : (_nasrunDemonSprite ?? _nasrunIdleSprite);
                    if (_hudNasrunIcon.sprite != icon && icon != null)
                        _hudNasrunIcon.sprite = icon;
                    SetColorIfChanged(_hudNasrunIcon, awakened ? Color.white
                        : (active ? new Color(1f, 0.96f, 0.98f, 0.98f) : new Color(0.68f, 0.66f, 0.72f, 0.88f)));
                }

                if (_hudNasrunFlame != null)
                {
                    if (awakened)
                    {
                        // Flame alpha runs 0.32–0.92, scale 0.90–1.02 and tilt ±3.8°, each on its
                        // own frequency so the motion doesn't look looped.
                        float af = 0.62f + 0.3f * Mathf.Sin(t * 11.5f);
                        float scl = 0.96f + 0.06f * Mathf.Sin(t * 8.4f);
                        SetColorIfChanged(_hudNasrunFlame, new Color(1f, 0.26f, 0.54f, af));
                        _hudNasrunFlame.rectTransform.localScale = Vector3.one * scl;
                        _hudNasrunFlame.rectTransform.localEulerAngles = new Vector3(0f, 0f, 3.8f * Mathf.Sin(t * 6.2f));
                    }
                    else
                    {
                        SetColorIfChanged(_hudNasrunFlame, Color.clear);
                    }
                }

                if (_hudNasrunCdMask != null)
                {
                    // Fill is the remaining share of the full cooldown constant, so 30 s left of a
                    // 60 s cooldown gives 0.5. Fill is 0 when not cooling down.
                    float maskFill = onNasrunCd ? Mathf.Clamp01(st.NasrunCooldownSec / RensarenPlayerStats.NasrunHunCooldownSec) : 0f;
                    if (Mathf.Abs(_hudNasrunCdMask.fillAmount - maskFill) > 0.001f)
                        _hudNasrunCdMask.fillAmount = maskFill;
                }

                // Shows the remaining awakened time first, then the remaining cooldown, and
                // otherwise nothing.
                SetTextIfChanged(_hudNasrunLabel, awakened ? FormatCompactSec(st.NasrunRemainingSec)
                    : (onNasrunCd ? FormatCompactSec(st.NasrunCooldownSec) : ""));
                SetColorIfChanged(_hudNasrunLabel, awakened
                    ? new Color(1f, 0.9f, 0.56f, 1f) : new Color(0.9f, 0.92f, 0.96f, 0.94f));
            }
        }
        
        /// <summary>
        /// Picks text and font size by tier. 754 s gives "13p" at size 12. 125.3 s rounds up to 126
        /// and gives "2:06". 12.2 s gives "13" at size 16. 3.42 s rounds up to tenths, giving
        /// "3.5". Anything at 0.01 s or below gives an empty string.
        /// </summary>
        private static string FormatQuickSlotCd(float rem, out int fontSize)
        {
            if (rem >= 600f)
            {
                fontSize = 12;
                return $"{Mathf.CeilToInt(rem / 60f)}p";
            }

            if (rem >= 60f)
            {
                fontSize = 11;
                int t = Mathf.CeilToInt(rem);
                return $"{t / 60}:{(t % 60):00}";
            }

            // From 9.95 s up to 60 s the time is shown as whole seconds rounded up.
            if (rem >= 9.95f)
            {
                fontSize = 16;
                return $"{Mathf.CeilToInt(rem)}";
            }

            if (rem > 0.01f)
            {
                fontSize = 14;
                // The floor of 0.1 keeps the last moments showing "0.1" rather than "0.0".
                float tenthsCeil = Mathf.Max(0.1f, Mathf.Ceil(rem * 10f) * 0.1f);
                return $"{tenthsCeil:0.0}";
            }

            fontSize = 15;
            return "";
        }

        /// <summary>
        /// Returns early without a mask. A null item or missing World takes the not-on-cooldown
        /// path, which clears the overlay.
        /// </summary>
        public void UpdateItemCooldownVisual(RensarenGameItemDef item, Image cdMask, RectTransform cdHand, Text cdText)
        {
            if (cdMask == null)
                return;

            float rem = 0f, total = 0f;
            // rem and total start at 0 because short-circuiting can skip the call that would set
            // them.
            bool onCd = item != null && World != null && World.TryGetItemCooldown(item, out rem, out total);
            ApplyCooldownVisual(onCd, rem, total, cdMask, cdHand, cdText);
        }

        /// <summary>
        /// Resolves the slot entry and queries the skill cooldown through World.Combat or the item
        /// cooldown through World. The kind strings are compared case-sensitively here, and any
        /// other kind or a missing entry clears the overlay.
        /// </summary>
        private void UpdateSlotCd(RensarenSavedCharacter ch, int slotIdx, Image cdMask, RectTransform cdHand, Text cdText)
        {
            if (cdMask == null)
                return;

            var qe = FindQuickSlotEntry(ch, slotIdx);
            float rem = 0f, total = 0f;
            bool onCd = false;
            if (qe != null && qe.kind == "skill" && World?.Combat != null)
            {
                var def = RensarenWorldDatabase.Instance.GetSkill(qe.refId);
                onCd = World.Combat.TryGetSkillCooldown(def, out rem, out total);
            }
            else if (qe != null && qe.kind == "item" && World != null)
            {
                var it = RensarenWorldDatabase.Instance.GetItem(qe.refId);
                onCd = World.TryGetItemCooldown(it, out rem, out total);
            }

            ApplyCooldownVisual(onCd, rem, total, cdMask, cdHand, cdText);
        }

        private static void ApplyCooldownVisual(bool onCd, float rem, float total, Image cdMask, RectTransform cdHand, Text cdText)
        {
            // Both values must exceed 0.01, which keeps the division away from a near-zero total.
            if (onCd && rem > 0.01f && total > 0.01f)
            {
                // f is the fraction remaining, so 15 s left of 60 s gives 0.25.
                float f = Mathf.Clamp01(rem / total);
                if (Mathf.Abs(cdMask.fillAmount - f) > 0.001f)
                    cdMask.fillAmount = f;
                if (cdHand != null)
                {
                    // The hand is hidden at the very start and end, where it would overlap the
                    // mask edge.
                    bool show = f > 0.004f && f < 0.996f;
                    if (cdHand.gameObject.activeSelf != show)
                        cdHand.gameObject.SetActive(show);
                    if (show)
                        cdHand.localRotation = Quaternion.Euler(0f, 0f, -(1f - f) * 360f);
                }

                if (cdText != null)
                {
                    string txt = FormatQuickSlotCd(rem, out int fz);
                    if (cdText.fontSize != fz)
                        cdText.fontSize = fz;
                    if (cdText.text != txt)
                        cdText.text = txt;
                }
                return;
            }

            // Not on cooldown: empties the mask, hides the hand and clears the text, writing only
            // when something is still showing.
            if (cdMask.fillAmount != 0f)
                cdMask.fillAmount = 0f;
            if (cdHand != null && cdHand.gameObject.activeSelf)
                cdHand.gameObject.SetActive(false);
            if (cdText != null && !string.IsNullOrEmpty(cdText.text))
                cdText.text = "";
        }

        void UpdateMinimap()
        {
            var city = World.CurrentCity;
            var pt = World.PlayerCtrl != null ? World.PlayerCtrl.transform : null;
            if (city == null || pt == null)
                return;
            
            Vector3 pos = pt.position;
            // Adds the local position, divided by 1920, to the city origin. With originRx 135 and
            // pos.x 960, globalX becomes 135.5 and the displayed X becomes round(0.5 × 192) = 96.
            float globalX = city.originRx + pos.x / 1920f;
            float globalY = city.originRy + pos.z / 1920f;
            
            int rensarenX = Mathf.RoundToInt((globalX - 135f) * 192f);
            int rensarenY = Mathf.RoundToInt((globalY - 92f) * 192f);

            // Zone lookup and text formatting run only when the displayed coordinates or the city
            // change.
            if (rensarenX != _lastMmRensarenX || rensarenY != _lastMmRensarenY || city.id != _lastMmCityId)
            {
                _lastMmRensarenX = rensarenX;
                _lastMmRensarenY = rensarenY;
                _lastMmCityId = city.id;
                
                var ZoneName = RensarenWorldDatabase.Instance.GetZoneNameAtWorldPos(city, pos);
                // A named zone wins. Otherwise the city name is used inside the safe zone, or the
                // prefixed city name outside it.
                string text = !string.IsNullOrEmpty(ZoneName) ? ZoneName :
                    (RensarenWorldDatabase.IsInsideSafeZone(city, pos) ? city.name : ("Ngoại thành " + city.name));

                SetTextIfChanged(_mmZoneText, text);
                SetTextIfChanged(_mmCoordText, $"X:{rensarenX}  Y:{rensarenY}");
            }

            float mapYawDeg = ComputeMapArrowAngleDeg(pt);
            if (_mmMapImgRt != null)
            {
                Vector2 uv = WorldToCityMapUv(city, pos, false);
                float mw = _mmMapImgRt.sizeDelta.x;
                float mh = _mmMapImgRt.sizeDelta.y;
                // Offsets the map image opposite to the player's uv from the map centre, so the
                // player's spot sits at the view centre. A uv.x of 0.75 gives -0.25 × mw.
                Vector2 playerMapLocal = new Vector2((0.5f - uv.x) * mw, (0.5f - uv.y) * mh);
                // Half the mask width is the view radius, with a fixed fallback when there is no
                // mask.
                float viewHalf = _mmMaskRt != null ? _mmMaskRt.sizeDelta.x * 0.5f : 58.8f;
                // The clamp keeps the map edge from scrolling into view. When the image is no
                // larger than the view, the limit is 0 and the map stays centred.
                float limX = Mathf.Max(0f, mw * 0.5f - viewHalf);
                float limY = Mathf.Max(0f, mh * 0.5f - viewHalf);
                Vector2 clamped = new Vector2(Mathf.Clamp(playerMapLocal.x, -limX, limX), Mathf.Clamp(playerMapLocal.y, -limY, limY));
                // The NaN sentinel forces the first write. After that, moves under 0.05 units are
                // ignored.
                if (float.IsNaN(_lastMmClampedOff.x) || (clamped - _lastMmClampedOff).sqrMagnitude > 0.0025f)
                {
                    _lastMmClampedOff = clamped;
                    _mmMapImgRt.anchoredPosition = clamped;
                }

                if (_mmPlayerDot != null)
                {
                    // The dot absorbs whatever offset the clamp removed. With playerMapLocal.x 300
                    // and limX 200, the map sits at 200 and the dot at -100, so the dot leaves the
                    // centre near map edges.
                    Vector2 dotOff = clamped - playerMapLocal;
                    if (float.IsNaN(_lastMmDotOff.x) || (dotOff - _lastMmDotOff).sqrMagnitude > 0.0025f)
                    {
                        _lastMmDotOff = dotOff;
                        _mmPlayerDot.anchoredPosition = dotOff;
                    }
                    // DeltaAngle handles the wrap at 360°, so 359.9° to 0.1° counts as a 0.2°
                    // change.
                    if (Mathf.Abs(Mathf.DeltaAngle(_lastMmVisualYaw, mapYawDeg)) > 0.15f)
                    {
                        _lastMmVisualYaw = mapYawDeg;
                        _mmPlayerDot.localRotation = Quaternion.Euler(0f, 0f, mapYawDeg);
                    }
                }
            }
            else if (_mmPlayerDot != null && Mathf.Abs(Mathf.DeltaAngle(_lastMmVisualYaw, mapYawDeg)) > 0.15f)
            {
                // With no map image, the dot still turns to follow the player's heading.
                _lastMmVisualYaw = mapYawDeg;
                _mmPlayerDot.localRotation = Quaternion.Euler(0f, 0f, mapYawDeg);
            }

            if (Time.unscaledTime >= _mmRadarPollAt)
            {
                // Marker refresh runs about ten times per second, independent of Time.timeScale.
                _mmRadarPollAt = Time.unscaledTime + 0.1f;
                UpdateMinimapEntityMarkers(city, pos);
                UpdateMinimapPartyMarkers(city);
            }
        }

        /// <summary>
        /// Each marker's target is relative to the map image centre and is written directly as the
        /// dot position. Adding the map's current offset gives its position relative to the view
        /// centre, which is used only for the circular cull. Dots come from fixed pools filled in
        /// order, and the unused tail of each pool is hidden afterwards.
        /// </summary>
        void UpdateMinimapEntityMarkers(RensarenCityDef city, Vector3 playerPos)
        {
            if (_mmMapImgRt == null || city == null || World == null)
                return;

            float mw = _mmMapImgRt.sizeDelta.x;
            float mh = _mmMapImgRt.sizeDelta.y;
            Vector2 mapOff = _mmMapImgRt.anchoredPosition;
            // Adds a 2-unit margin to the mask radius, with a fallback of 60 when there is no
            // mask.
            float viewRad = _mmMaskRt != null ? _mmMaskRt.sizeDelta.x * 0.5f + 2f : 60f;
            float viewRadSq = viewRad * viewRad;

            int usedMob = 0, usedUnique = 0;
            var mobs = World.ActiveMobs;
            if (mobs != null)
            {
                for (int i = 0; i < mobs.Count; i++)
                {
                    var m = mobs[i];
                    // Null, dead or inactive mobs get no dot.
                    if (m == null || m.IsDead || !m.gameObject.activeInHierarchy)
                        continue;
                    Vector2 uv = WorldToCityMapUv(city, m.transform.position, false);
                    Vector2 target = new Vector2((uv.x - 0.5f) * mw, (uv.y - 0.5f) * mh);
                    Vector2 projected = target + mapOff;
                    if (projected.sqrMagnitude > viewRadSq)
                        continue;

                    if (m.IsUniqueBoss)
                    {
                        // Unique bosses beyond the eighth are dropped, not moved into the mob
                        // pool.
                        if (usedUnique >= 8)
                            continue;
                        var ur = _mmUniqueDots[usedUnique++];
                        if (ur != null)
                        {
                            var od = ur.anchoredPosition - target;
                            // Dots are moved only when the squared distance to the target exceeds
                            // 0.25, that is half a unit.
                            if (od.sqrMagnitude > 0.25f)
                                ur.anchoredPosition = target;
                            if (!ur.gameObject.activeSelf)
                                ur.gameObject.SetActive(true);
                        }
                    }
                    else
                    {
                        if (usedMob >= MaxMmMobDots)
                            continue;
                        var rt = _mmMobDots[usedMob++];
                        if (rt != null)
                        {
                            var od = rt.anchoredPosition - target;
                            if (od.sqrMagnitude > 0.25f)
                                rt.anchoredPosition = target;
                            // Spawn grades 4 and 20 get the largest dot, grades 1 and 17 a medium
                            // one, and all others the base size.
                            float mSz = ((m.SpawnGrade == 4 || m.SpawnGrade == 20) ? 10.2f : ((m.SpawnGrade == 1 || m.SpawnGrade == 17) ? 9.2f : 8.2f));
                            if (Mathf.Abs(rt.sizeDelta.x - mSz) > 0.1f)
                                rt.sizeDelta = new Vector2(mSz, mSz);
                            if (!rt.gameObject.activeSelf)
                                rt.gameObject.SetActive(true);
                        }
                    }
                }
            }

            // Free mob slots are filled with unawakened mob positions, but only when the view
            // covers more than 820 world units. With no mask, viewRad 60 and zoom scale 1 give
            // 60/136 × 1920 + 90 ≈ 937, so the query runs. At zoom scale 2 the result is about
            // 514, and the query is skipped.
            if (usedMob < MaxMmMobDots)
            {
                float gzoom = Mathf.Max(40f, 136f * _mmZoomScale);
                float viewRadiusWorld = viewRad / gzoom * 1920f + 90f;
                if (viewRadiusWorld > 820f)
                {
                    _mmUnawakenedRadarScratch.Clear();
                    // The scratch list is cleared for reuse, and the request is capped at the
                    // number of free mob slots.
                    World.FillUnawakenedMobRadarPositions(playerPos, viewRadiusWorld, _mmUnawakenedRadarScratch, MaxMmMobDots - usedMob);
                    for (int i = 0; i < _mmUnawakenedRadarScratch.Count && usedMob < MaxMmMobDots; i++)
                    {
                        Vector2 uv = WorldToCityMapUv(city, _mmUnawakenedRadarScratch[i], false);
                        Vector2 target = new Vector2((uv.x - 0.5f) * mw, (uv.y - 0.5f) * mh);
                        Vector2 projected = target + mapOff;
                        if (projected.sqrMagnitude > viewRadSq)
                            continue;
                        var rt = _mmMobDots[usedMob++];
                        if (rt != null)
                        {
                            // These dots are placed without the movement threshold and always use
                            // the base size.
                            rt.anchoredPosition = target;
                            if (Mathf.Abs(rt.sizeDelta.x - 8.2f) > 0.1f)
                                rt.sizeDelta = new Vector2(8.2f, 8.2f);
                            if (!rt.gameObject.activeSelf)
                                rt.gameObject.SetActive(true);
                        }
                    }
                }
            }

            // Hides the mob and unique dots that received no marker this pass.
            for (int i = usedMob; i < MaxMmMobDots; i++)
            {
                if (_mmMobDots[i] != null && _mmMobDots[i].gameObject.activeSelf)
                    _mmMobDots[i].gameObject.SetActive(false);
            }
            for (int i = usedUnique; i < 8; i++)
            {
                if (_mmUniqueDots[i] != null && _mmUniqueDots[i].gameObject.activeSelf)
                    _mmUniqueDots[i].gameObject.SetActive(false);
            }

            int petUsed = 0;
            // The local function shares petUsed, the map size and the map offset with the
            // enclosing method, and it fills at most 3 pet dots.
            void PlotPet(Transform tf)
            {
                if (tf == null || petUsed >= 3)
                    return;
                Vector2 uv = WorldToCityMapUv(city, tf.position, false);
                Vector2 target = new Vector2((uv.x - 0.5f) * mw, (uv.y - 0.5f) * mh);
                if ((target + mapOff).sqrMagnitude > viewRadSq)
                    return;
                var pr = _mmPetDots[petUsed++];
                if (pr != null)
                {
                    pr.anchoredPosition = target;
                    if (!pr.gameObject.activeSelf)
                        pr.gameObject.SetActive(true);
                }
            }

            var pet = World.CompanionCtrl;
            if (pet != null)
            {
                // The attack pet is plotted first, so it takes the first pet dot whenever it is in
                // view.
                PlotPet(pet.AttackPetTransform);
                PlotPet(pet.GrabPetTransform);
            }
            // Hides pet dots left unused, including all of them when there is no companion
            // controller.
            for (int i = petUsed; i < 3; i++)
            {
                if (_mmPetDots[i] != null && _mmPetDots[i].gameObject.activeSelf)
                    _mmPetDots[i].gameObject.SetActive(false);
            }
        }
    }
}

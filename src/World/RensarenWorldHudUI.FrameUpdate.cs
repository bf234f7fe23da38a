/*
 * Drives the world HUD once per frame, refreshing many widgets from the shared World state. Each
 * widget has its own rate. FPS and bottom telemetry use accumulators, and cooldowns, badges,
 * party, pet and combat-assist panels use "poll at" deadlines that each block pushes forward when
 * it runs. Timed widgets such as the toast, system feed, cast bar, region banner and countdown
 * fade and hide themselves by comparing stored start and end times with the current time.
 * LateUpdate runs after every Update has handled pointer events. There it ends a drag whose
 * pointer was released, trying a quick-slot drop when no drop target handled it. It also runs a
 * one-shot check that hides a hover tooltip once no provider is under the cursor.
 */
using System;
using RENSAREN.Core;
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// HUD: Update() runs every frame for polling and UI animation; while dragging it refreshes quick bar highlights.
    /// LateUpdate() completes a drop that no target handled once the pointer is released.
    /// </summary>
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Nothing below runs until World is set. Until then, every accumulator, poll deadline and
        /// fade keeps its previous value.
        /// </summary>
        private void Update()
        {
            if (World == null)
                return;

            // FPS and telemetry use unscaled time, so pausing or slowing Time.timeScale doesn't
            // distort the readout.
            _fpsFrameCount++;
            _fpsAccum += Time.unscaledDeltaTime;
            _bottomTelemetryAccum += Time.unscaledDeltaTime;

            // FPS is sampled every half second. Frames divided by elapsed time gives an instant
            // rate clamped to 1..240. On the first sample (_curFps still 0) that rate is used
            // directly. After that it is blended 35% toward the new value, so a smoothed 40 and an
            // instant 60 give 47.
            if (_fpsAccum >= 0.5f)
            {
                float instant = Mathf.Clamp(_fpsFrameCount / _fpsAccum, 1f, 240f);
                _smoothedFps = _curFps <= 0 ? instant : Mathf.Lerp(_smoothedFps, instant, 0.35f);
                _curFps = Mathf.Clamp(Mathf.RoundToInt(_smoothedFps), 1, 240);
                // Both counters restart from zero, so each sample covers only the frames since the
                // previous one.
                _fpsFrameCount = 0;
                _fpsAccum = 0f;
            }

            // Bottom bar telemetry refreshes at most once per second of unscaled time.
            if (_bottomTelemetryAccum >= 1f)
            {
                _bottomTelemetryAccum = 0f;
                // Internet reachability is re-read only every 20 seconds. In between, the cached
                // flag is reused.
                if (Time.unscaledTime >= _netReachPollAt)
                {
                    _netReachPollAt = Time.unscaledTime + 20f;
                    _cachedNetOnline = Application.internetReachability != NetworkReachability.NotReachable;
                }

                // The displayed ping is a simulated value. The online base is 21 and the offline
                // base is 8. Random.Range(-4, 9) on ints gives -4..8, so online shows 17..29 and
                // offline shows 5..16 after the 5..199 clamp.
                int baseP = _cachedNetOnline ? 21 : 8;
                _simPingMs = Mathf.Clamp(baseP + UnityEngine.Random.Range(-4, 9), 5, 199);
                RefreshBottomBarTelemetry();
            }
            if (_hudMailboxHasUnread && _hudMailboxIcon != null)
            {
                const float breathHz = 0.42f;
                // Floor(time * 10) makes the phase step ten times a second. The red channel swings
                // between 0.72 and 1.0, and green follows it slightly.
                float wave = 0.86f + 0.14f * Mathf.Sin(Mathf.Floor(Time.unscaledTime * 10f) * breathHz);
                Color target = new Color(wave, 0.94f + 0.06f * wave, 1f, 1f);
                // The icon colour is written only when red moves more than 0.008, so most frames
                // skip the assignment.
                if (Mathf.Abs(_hudMailboxIcon.color.r - target.r) > 0.008f)
                    _hudMailboxIcon.color = target;
            }

            // Toast and system feed move down while the target's special row is shown.
            bool _targetSpecialRowActive = _targetWin != null
                                           && _targetWin.activeSelf
                                           && _targetSpecialRowGo != null
                                           && _targetSpecialRowGo.activeSelf;

            // Toast notification
            if (_toastGo != null)
            {
                // The toast hides itself once _toastHideAt passes. While visible, its alpha is the
                // lower of a 0.22 s fade-in and a 0.65 s fade-out.
                if (_toastGo.activeSelf)
                {
                    float remain = _toastHideAt - Time.time;
                    if (remain <= 0f)
                    {
                        _toastGo.SetActive(false);
                    }
                    else
                    {
                        float fadeIn = Mathf.Clamp01((Time.time - _toastStartAt) / 0.22f);
                        float fadeOut = Mathf.Clamp01(remain / 0.65f);
                        float aToast = Mathf.Min(fadeIn, fadeOut);
                        if (_toastCg != null && Mathf.Abs(_toastCg.alpha - aToast) > 0.002f)
                            _toastCg.alpha = aToast;
                        // When the target window's special row is showing, the toast sits 26 units
                        // lower (-156 instead of -130) so it doesn't overlap it.
                        float toastY = _targetSpecialRowActive ? -156f : -130f;
                        if (_toastRt != null && Mathf.Abs(_toastRt.anchoredPosition.y - toastY) > 0.1f)
                            _toastRt.anchoredPosition = new Vector2(0f, toastY);
                    }
                }
                // A queued notice is shown only when the toast is hidden. That includes the frame
                // it hides, so back-to-back notices appear one at a time, each for its full
                // duration.
                if (!_toastGo.activeSelf && _noticeQueue.Count > 0)
                {
                    var next = _noticeQueue.Dequeue();
                    DisplayNoticeBannerImmediate(next.Item1, next.Item2);
                }
            }

            if (_sysFeedStackRt != null)
            {
                // The feed stack is placed by two flags. With the toast visible it sits at -168,
                // or -194 with the special row. With no toast it sits at -132, or -158 with the
                // special row.
                float sysFeedY = _toastGo != null && _toastGo.activeSelf
                    ? (_targetSpecialRowActive ? -194f : -168f)
                    : (_targetSpecialRowActive ? -158f : -132f);
                if (Mathf.Abs(_sysFeedStackRt.anchoredPosition.y - sysFeedY) > 0.1f)
                    _sysFeedStackRt.anchoredPosition = new Vector2(0f, sysFeedY);

                // Each active feed slot hides once expireAt passes. During its last 0.75 s its
                // alpha equals the remaining time over 0.75, so 0.3 s left gives 0.3.
                for (int ti = 0; ti < _sysFeedSlots.Count; ti++)
                {
                    var slot = _sysFeedSlots[ti];
                    if (slot == null || slot.go == null || !slot.go.activeSelf)
                        continue;
                    float rel = slot.expireAt - Time.time;
                    if (rel <= 0f)
                    {
                        slot.go.SetActive(false);
                        continue;
                    }
                    if (slot.cg != null)
                    {
                        float fade = Mathf.Clamp01(rel / 0.75f);
                        if (Mathf.Abs(slot.cg.alpha - fade) > 0.005f)
                            slot.cg.alpha = fade;
                    }
                }
            }

            // Return scroll / transport cast bar
            bool isCasting = World.IsCastingReturn || World.IsCastingCos;
            if (_castBarGo != null)
            {
                // The bar is toggled only when its state differs from isCasting. When casting
                // ends, the cached second and title are cleared so the next cast always rewrites
                // the label.
                if (_castBarGo.activeSelf != isCasting)
                {
                    _castBarGo.SetActive(isCasting);
                    if (!isCasting) { _lastCastSec = -1; _lastCastTitle = ""; }
                }

                if (isCasting)
                {
                    // A return cast takes priority. The pet-summon values are used only when a
                    // return cast isn't running.
                    bool cosCast = !World.IsCastingReturn && World.IsCastingCos;
                    float rem = cosCast ? World.CosCastRemaining : World.ReturnCastRemaining;
                    // The duration floor of 0.1 keeps the division finite. With 2 s left of 5 s
                    // the fill is 1 - 0.4 = 0.6.
                    float dur = Mathf.Max(0.1f, cosCast ? World.CosCastDuration : World.ReturnCastDuration);
                    float fill = 1f - Mathf.Clamp01(rem / dur);
                    if (Mathf.Abs(_castFill.fillAmount - fill) > 0.001f)
                        _castFill.fillAmount = fill;

                    // The colour marks the cast kind: amber for a pet unsummon, cyan for a summon,
                    // red-orange for the thief-den return and white for a plain return.
                    _castFill.color = cosCast
                        ? (World.IsCosCastUnsummon
                            ? new Color(1f, 0.76f, 0.34f, 1f)
                            : new Color(0.45f, 0.92f, 1f, 1f))
                        : (World.IsCastingThiefDenReturn
                            ? new Color(1f, 0.38f, 0.28f, 1f)
                            : Color.white);

                    // The key is remaining time in tenths of a second, rounded up. The label text
                    // is rebuilt only when that key or the title changes, not on every frame.
                    int ceilSec = Mathf.Max(0, Mathf.CeilToInt(rem * 10f));
                    string title = cosCast
                        ? (string.IsNullOrEmpty(World.CosCastName) ? "Triệu hồi Thú thồ hàng" : World.CosCastName)
                        : (string.IsNullOrEmpty(World.ReturnCastName) ? "Cuộn Hồi Thành" : World.ReturnCastName);
                    if (ceilSec != _lastCastSec || !string.Equals(title, _lastCastTitle, StringComparison.Ordinal))
                    {
                        _lastCastSec = ceilSec;
                        _lastCastTitle = title;
                        // At 10 s or more the label shows whole seconds rounded up, so 12.3 shows
                        // "13s". Below 10 s it shows one decimal, such as "3.4s".
                        string rStr = rem >= 10f ? $"{Mathf.CeilToInt(rem)}s" : $"{rem:0.0}s";
                        _castLabel.text = RensarenLocalization.TranslateUiText(title) + " (" + rStr + ")";
                    }
                }
            }

            // The region banner uses the same pattern as the toast. Its alpha is the lower of a
            // 0.45 s fade-in and a 0.85 s fade-out, and it hides at _regionViewHideAt.
            if (_regionViewGo != null && _regionViewGo.activeSelf)
            {
                float rvRemain = _regionViewHideAt - Time.time;
                if (rvRemain <= 0f)
                {
                    _regionViewGo.SetActive(false);
                }
                else if (_regionViewCg != null)
                {
                    float fadeInRv = Mathf.Clamp01((Time.time - _regionViewStartAt) / 0.45f);
                    float fadeOutRv = Mathf.Clamp01(rvRemain / 0.85f);
                    float aRv = Mathf.Min(fadeInRv, fadeOutRv);
                    if (Mathf.Abs(_regionViewCg.alpha - aRv) > 0.004f)
                        _regionViewCg.alpha = aRv;
                }
            }

            if (_timerWndGo != null && _timerWndGo.activeSelf)
            {
                // The countdown has three phases: digits while time remains, a "go" image until
                // _timerWndGoUntil, and then hidden.
                float timerRemain = _timerWndEndAt - Time.time;
                if (timerRemain > 0f)
                {
                    // The shown digit is remaining seconds rounded up and clamped to 1..9, so 4.2
                    // s shows 5. It also indexes _timerDigitSprites, so that array needs entries
                    // up to index 9.
                    int currentSec = Mathf.Clamp(Mathf.CeilToInt(timerRemain), 1, 9);
                    // The sprite swap and tick sound happen only when the digit changes, so one
                    // tick plays per second.
                    if (currentSec != _timerWndLastSec)
                    {
                        _timerWndLastSec = currentSec;
                        if (_timerWndDigitImg != null)
                        {
                            _timerWndDigitImg.gameObject.SetActive(true);
                            if (_timerDigitSprites[currentSec] != null)
                                _timerWndDigitImg.sprite = _timerDigitSprites[currentSec];
                        }
                        if (_timerWndGoImg != null)
                            _timerWndGoImg.gameObject.SetActive(false);

                        RensarenAudioManager.Instance?.PlayCountdownTick();
                    }

                    // frac drops from near 1 to 0 over each second. The digit pops to 1.16 scale
                    // right after it changes and shrinks back to 1 by frac 0.65. For example, frac
                    // 0.825 gives 1.08.
                    float frac = timerRemain - Mathf.Floor(timerRemain);
                    float popScale = 1f + 0.16f * Mathf.Clamp01((frac - 0.65f) / 0.35f);
                    if (_timerWndDigitImg != null)
                        _timerWndDigitImg.rectTransform.localScale = new Vector3(popScale, popScale, 1f);
                }
                else if (Time.time < _timerWndGoUntil)
                {
                    // _timerWndLastSec is set to 0 as a sentinel, so the switch to "go" and the
                    // alarm happen only once.
                    if (_timerWndLastSec != 0)
                    {
                        _timerWndLastSec = 0;
                        if (_timerWndDigitImg != null)
                            _timerWndDigitImg.gameObject.SetActive(false);
                        if (_timerWndGoImg != null && _timerGoSprite != null)
                            _timerWndGoImg.gameObject.SetActive(true);
                        if (_timerWndTitleTxt != null && !string.IsNullOrEmpty(_timerWndGoLabel))
                            _timerWndTitleTxt.text = _timerWndGoLabel;
                        RensarenAudioManager.Instance?.PlayAlarmSound();
                    }

                    if (_timerWndCg != null)
                        _timerWndCg.alpha = Mathf.Clamp01((_timerWndGoUntil - Time.time) / 0.45f);
                }
                else
                {
                    // Hiding the window here ends the sequence. The digit and go images keep
                    // whatever state they were left in.
                    _timerWndGo.SetActive(false);
                }
            }

            // Everything in this block depends on character data. Without it, cooldowns, caution
            // frames and berserk visuals stay frozen.
            var cd = World.Stats?.CharData;
            if (cd != null)
            {
                // Per-slot cooldown refresh every 50 ms, plus inventory windows.
                if (Time.unscaledTime >= _cdUiPollAt)
                {
                    // Cooldown overlays refresh on a 50 ms deadline rather than every frame. Each
                    // button's global slot is the current page times QuickSlotsPerPage plus the
                    // button's in-page index in Item8.
                    _cdUiPollAt = Time.unscaledTime + 0.05f;
                    for (int i = 0; i < _quickBtns.Count; i++)
                        UpdateSlotCd(cd, _quickPage * RensarenWorldManager.QuickSlotsPerPage + _quickBtns[i].Item8, _quickBtns[i].Item3, _quickBtns[i].Item4, _quickBtns[i].Item5);
                    _windows?.UpdateInvCooldowns();
                }

                // Low-HP warning glow pulse
                if (_pmiLowHpWarnGlow != null && _pmiLowHpWarnGlow.gameObject.activeSelf)
                {
                    // The low-HP glow alpha follows a sine between 0.28 and 0.72.
                    float warningAlpha = 0.28f + 0.44f * (0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 6.5f));
                    _pmiLowHpWarnGlow.color = new Color(1f, 1f, 1f, warningAlpha);
                }

                // Frame cua Caution hieu ung
                if (_pmiHpCautionImg != null && _pmiHpCautionImg.gameObject.activeSelf && _pmiHpCautionFrames != null && _pmiHpCautionFrames.Length > 0)
                {
                    // The caution animations step at 10 frames per second of unscaled time and
                    // wrap with modulo over their frame arrays.
                    int f = Mathf.FloorToInt(Time.unscaledTime * 10f) % _pmiHpCautionFrames.Length;
                    _pmiHpCautionImg.sprite = _pmiHpCautionFrames[f];
                }
                if (_pmiMpCautionImg != null && _pmiMpCautionImg.gameObject.activeSelf && _pmiMpCautionFrames != null && _pmiMpCautionFrames.Length > 0)
                {
                    int f = Mathf.FloorToInt(Time.unscaledTime * 10f) % _pmiMpCautionFrames.Length;
                    _pmiMpCautionImg.sprite = _pmiMpCautionFrames[f];
                }

                // The frame delta is clamped to 0.001..0.08 s, so after a hitch the fades and
                // flame ticks advance at most 0.08 s.
                float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.001f, 0.08f);
                bool berserkNow =
                    World.Stats != null && World.Stats.IsBerserkActive;
                // On the frame berserk starts, the flame tick resets. Each of the five orbs gets a
                // random start frame from 0..11 (int Range excludes 12), starts fully opaque and
                // has its flame alpha cleared.
                if (berserkNow && !_pmiWasBerserkActive)
                {
                    _pmiBurnAnimAccum = 0f;
                    _pmiBurnAnimTick = 0;
                    for (int z = 0; z < 5; z++)
                    {
                        _pmiFlameStartFrame[z] = UnityEngine.Random.Range(0, 12);
                        _pmiOrbAlpha[z] = 1f;
                        _pmiFlameAlpha[z] = 0f;
                    }
                }

                _pmiWasBerserkActive = berserkNow;

                _pmiHwanGlowAlpha =
                    Mathf.MoveTowards(_pmiHwanGlowAlpha, berserkNow ? 1f : 0f, dt / 3f);
                // Glow layers are deactivated once their alpha is near zero, and reactivated only
                // while it is above the threshold.
                bool showHwanLayers = _pmiHwanGlowAlpha > 0.002f;
                if (_pmiZerkFaceGlow != null)
                {
                    if (_pmiZerkFaceGlow.gameObject.activeSelf != showHwanLayers)
                        _pmiZerkFaceGlow.gameObject.SetActive(showHwanLayers);
                    if (showHwanLayers)
                        _pmiZerkFaceGlow.color = new Color(1f, 1f, 1f, _pmiHwanGlowAlpha * 0.85f);
                }

                if (_pmiHwanFrameGlow != null)
                {
                    if (_pmiHwanFrameGlow.gameObject.activeSelf != showHwanLayers)
                        _pmiHwanFrameGlow.gameObject.SetActive(showHwanLayers);
                    if (showHwanLayers)
                        _pmiHwanFrameGlow.color = new Color(1f, 1f, 1f, _pmiHwanGlowAlpha * 0.95f);
                }

                // Berserk orbs: filled count while charging, burning flames while active
                if (World.Stats != null)
                {
                    int haveO = World.Stats.BerserkOrbs;
                    // The orb button is shown only when berserk isn't running and at least 5 orbs
                    // are held. The flag's value is passed straight to SetActive.
                    bool hideOrbButton = !berserkNow && haveO >= 5;
                    if (_zerkBtn != null && _zerkBtn.gameObject.activeSelf != hideOrbButton)
                        _zerkBtn.gameObject.SetActive(hideOrbButton);

                    if (berserkNow)
                    {
                        _pmiBurnAnimAccum += dt;
                        // Flame animation advances in fixed 0.05 s steps, which is 20 ticks a
                        // second over a 12-tick cycle. A large dt can add several ticks in one
                        // frame.
                        while (_pmiBurnAnimAccum >= 0.05f)
                        {
                            _pmiBurnAnimAccum -= 0.05f;
                            _pmiBurnAnimTick = (_pmiBurnAnimTick + 1) % 12;
                        }

                        float maxC = Mathf.Max(1f, World.Stats.BerserkDurationSec);
                        // Lit orbs follow the remaining share of the berserk duration, rounded up
                        // and clamped to 1..5. With 9 s left of 20 s, ceil(2.25) gives 3. The
                        // duration floor of 1 prevents division by zero.
                        int shownW = Mathf.Clamp(Mathf.CeilToInt(5f * (World.Stats.BerserkRemainingSec / maxC)), 1, 5);
                        Sprite[] flFrames = _pmiAppliedHwanStyle == 1 ? _pmiBurnFrames2 : _pmiBurnFrames1;

                        const float skillTransition = 1f;
                        for (int z = 0; z < _zerkOrbs.Length; z++)
                        {
                            // Orbs fill from the right end, so 3 lit orbs means indices 2, 3 and
                            // 4. Orb and flame alpha move toward that target at 1 per second.
                            bool targetFill = z >= (5 - shownW);
                            _pmiOrbAlpha[z] = Mathf.MoveTowards(
                                _pmiOrbAlpha[z],
                                targetFill ? 1f : 0f,
                                dt / skillTransition);
                            _pmiFlameAlpha[z] = Mathf.MoveTowards(
                                _pmiFlameAlpha[z],
                                targetFill ? 1f : 0f,
                                dt / skillTransition);

                            if (_zerkOrbs[z] != null)
                            {
                                // The orb image is disabled near zero alpha, so a faded-out orb
                                // costs no draw.
                                bool showCore = _pmiOrbAlpha[z] > 0.005f;
                                if (_zerkOrbs[z].enabled != showCore)
                                    _zerkOrbs[z].enabled = showCore;
                                if (showCore)
                                    _zerkOrbs[z].color = new Color(1f, 1f, 1f, _pmiOrbAlpha[z]);
                            }

                            if (_zerkOrbFlames[z] != null)
                            {
                                bool showFlame = _pmiFlameAlpha[z] > 0.005f;
                                if (_zerkOrbFlames[z].gameObject.activeSelf != showFlame)
                                    _zerkOrbFlames[z].gameObject.SetActive(showFlame);
                                if (showFlame)
                                {
                                    _zerkOrbFlames[z].color =
                                        new Color(1f, 1f, 1f, _pmiFlameAlpha[z] * 0.95f);
                                    if (flFrames != null && flFrames.Length > 0)
                                    {
                                        // Each orb adds its own random start frame to the shared
                                        // tick, so the flames animate out of step with each other.
                                        _zerkOrbFlames[z].sprite = flFrames[(_pmiBurnAnimTick + _pmiFlameStartFrame[z]) % flFrames.Length];
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        for (int z = 0; z < _zerkOrbs.Length; z++)
                        {
                            // Outside berserk the orbs show the held count, also filled from the
                            // right. With 2 orbs only indices 3 and 4 are lit, and flames are
                            // always hidden.
                            bool onCnt = z >= (5 - haveO);
                            if (_zerkOrbs[z] != null)
                            {
                                if (_zerkOrbs[z].enabled != onCnt)
                                    _zerkOrbs[z].enabled = onCnt;
                                if (onCnt && _zerkOrbs[z].color != Color.white)
                                    _zerkOrbs[z].color = Color.white;
                            }

                            if (_zerkOrbFlames[z] != null && _zerkOrbFlames[z].gameObject.activeSelf)
                                _zerkOrbFlames[z].gameObject.SetActive(false);
                        }
                    }
                }
            }

            // Target HP bar
            if (_targetWin.activeSelf)
            {
                // The HP fraction uses EffectiveMaxHp floored at 1, so a zero max gives a finite
                // ratio.
                if (World.PlayerCtrl?.SelectedMonster != null)
                {
                    var ms = World.PlayerCtrl.SelectedMonster;
                    float fillVal = Mathf.Clamp01((float)ms.CurrentHp / Mathf.Max(1, ms.EffectiveMaxHp));
                    if (Mathf.Abs(_targetHpFill.fillAmount - fillVal) > 0.0005f)
                        _targetHpFill.fillAmount = fillVal;

                    // A dead target is cleared after its bar is updated, so the bar ends at its
                    // final fill.
                    if (ms.IsDead) World.PlayerCtrl.ClearTarget();
                }
            }

            // Buff, state and debuff timers every 0.2 s
            if (Time.unscaledTime >= _uiBadgePollAt)
            {
                // Badge timers, bad statuses, the target debuff strip and quick-slot item counts
                // all share this 0.2 s deadline.
                _uiBadgePollAt = Time.unscaledTime + 0.2f;
                // While berserk runs, an open character window is refreshed on the same 0.2 s
                // beat.
                if (World?.Stats != null && World.Stats.IsBerserkActive)
                    Windows?.RefreshCharWindowIfOpen();

                for (int ti = 0; ti < _buffTimerItems.Count; ti++)
                {
                    var tt = _buffTimerItems[ti];
                    var bf = tt.Item3;
                    if (bf == null) continue;
                    if (tt.Item1 != null)
                        SetTextIfChanged(tt.Item1, FormatCompactSec(bf.remainingSec));
                    if (tt.Item2 != null)
                    {
                        // A buff whose total is 0.1 s or less is drawn as a full ring rather than
                        // divided by a near-zero total.
                        float fillRatio = bf.totalSec > 0.1f
                            ? Mathf.Clamp01(bf.remainingSec / bf.totalSec)
                            : 1f;
                        if (Mathf.Abs(tt.Item2.fillAmount - fillRatio) > 0.002f)
                            tt.Item2.fillAmount = fillRatio;
                        // Only running buffs that are at or below 15% and have 15 s or less
                        // remaining are tinted red-orange.
                        if (!bf.isPaused && fillRatio <= 0.15f && bf.remainingSec <= 15f)
                            tt.Item2.color = new Color(1f, 0.42f, 0.28f, 0.96f);
                    }
                }

                // When the system state signature changes, or a refresh is forced, the whole strip
                // is rebuilt. Otherwise only the existing icons' texts, fills and warnings are
                // updated in place.
                int sysSig = ComputeSystemStateSignature();
                if (_forceStateIconsRefresh || sysSig != _lastSysStateSignature)
                    RefreshBuffStrip();
                else
                {
                    for (int ti = 0; ti < _sysStateTimers.Count; ti++)
                    {
                        var tt = _sysStateTimers[ti];
                        if (tt.Item1 == null || tt.Item4 == null) continue;
                        // The remaining time comes from a stored delegate per icon, so each state
                        // supplies its own time source. At 0.05 s or less the label is blank.
                        float rem = tt.Item4();
                        SetTextIfChanged(tt.Item1, rem > 0.05f ? FormatCompactSec(rem) : "");
                        // A fill is drawn only when the stored total (Item5) exceeds 0.1 s.
                        if (tt.Item3 != null && tt.Item5 > 0.1f)
                        {
                            float fillRatio = Mathf.Clamp01(rem / tt.Item5);
                            if (Mathf.Abs(tt.Item3.fillAmount - fillRatio) > 0.002f)
                                tt.Item3.fillAmount = fillRatio;
                        }
                        float warningSec = tt.Item6;
                        if (tt.Item2 != null && warningSec > 0f && rem > 0.05f && rem <= warningSec)
                        {
                            // Within the warning window the icon background pulses between 0.45
                            // and 1.0 of its red level at a fixed rate.
                            float pulse = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(Time.unscaledTime * 8f));
                            tt.Item2.color = new Color(0.28f * pulse, 0.12f, 0.12f, 0.92f);
                        }
                    }
                }

                // Bad status timers
                for (int ti = 0; ti < _badStatusTimerItems.Count; ti++)
                {
                    var tt = _badStatusTimerItems[ti];
                    var bad = tt.Item3;
                    if (bad == null) continue;
                    if (tt.Item2 != null)
                        SetTextIfChanged(tt.Item2, FormatCompactSec(bad.remainingSec));
                    if (tt.Item1 != null)
                    {
                        // The bad-status fill divides by maxSec floored at 0.1, so a zero maximum
                        // yields a full or empty bar rather than an error.
                        float fillRatio = Mathf.Clamp01(bad.remainingSec / Mathf.Max(0.1f, bad.maxSec));
                        if (Mathf.Abs(tt.Item1.fillAmount - fillRatio) > 0.002f)
                            tt.Item1.fillAmount = fillRatio;
                    }
                }

                // Target debuff strip
                if (_targetWin.activeSelf)
                {
                    if (World.PlayerCtrl?.SelectedMonster != null)
                        RefreshTargetDebuffs(World.PlayerCtrl.SelectedMonster);
                }

                // Item counts on quick slots
                if (cd != null)
                {
                    // Only slots whose entry kind is "item" get a count. The total comes from the
                    // whole inventory, and a zero count tints the text red and greys the icon.
                    for (int i = 0; i < _quickBtns.Count; i++)
                    {
                        var item = _quickBtns[i];
                        var entry = FindQuickSlotEntry(cd, _quickPage * RensarenWorldManager.QuickSlotsPerPage + _quickBtns[i].Item8);
                        if (entry != null && entry.kind == "item")
                        {
                            int total = CountInventoryItemTotal(cd, entry.refId);
                            string countStr = total.ToString();
                            if (item.Item6 != null) {
                                SetTextIfChanged(item.Item6, countStr);
                                SetColorIfChanged(item.Item6,
                                    total > 0 ? new Color(1f, 0.96f, 0.74f, 1f) : new Color(1f, 0.45f, 0.42f, 1f));
                            }
                            if (item.Item2 != null && item.Item2.sprite != null)
                                SetColorIfChanged(item.Item2, total > 0 ? Color.white : new Color(0.45f, 0.45f, 0.45f, 0.65f));
                        }
                    }
                }
            }

            // Party widgets poll only while the quick party panel is visible.
            if (_quickPartyRoot != null && _quickPartyRoot.activeSelf)
            {
                // Distance sync runs at 0.25s — roster UI refresh only on manual events.
                if (Time.unscaledTime >= _partyProxPollAt)
                {
                    _partyProxPollAt = Time.unscaledTime + 0.25f;
                    // Proximity is updated every 0.25 s, and that interval is passed along. Vitals
                    // text is then refreshed without rebuilding the roster.
                    _windows?.MenuFeatures?.UpdatePartyMemberProximity(0.25f);
                    UpdateQuickPartyVitalsOnly();
                }

                // Simulated party vitals tick every 1.4 s.
                if (Time.unscaledTime >= _partyVitalPollAt)
                {
                    // Simulated party vitals advance every 1.4 s, followed by the same vitals-only
                    // refresh.
                    _partyVitalPollAt = Time.unscaledTime + 1.4f;
                    _windows?.MenuFeatures?.TickSimulatedPartyVitals();
                    UpdateQuickPartyVitalsOnly();
                }
            }

            if (_cosHudRoot != null && _cosHudRoot.activeSelf && Time.unscaledTime >= _cosHudPollAt)
            {
                _cosHudPollAt = Time.unscaledTime + 0.5f;
                if (_cosHudActiveHgpFill != null && cd != null)
                {
                    // The pet HGP bar is petHgp over 1000, clamped to 0..1, so 250 fills a
                    // quarter. It refreshes every 0.5 s while the pet HUD is shown.
                    float hgpF = Mathf.Clamp01(cd.petHgp / 1000f);
                    if (Mathf.Abs(_cosHudActiveHgpFill.fillAmount - hgpF) > 0.001f)
                        _cosHudActiveHgpFill.fillAmount = hgpF;
                }
            }

            if (Time.unscaledTime >= _combatAssistPollAt)
            {
                // The combat assist HUD polls faster (0.16 s instead of 0.3 s) while assist is on,
                // PK mode isn't Peace, or the awakened state is active.
                bool combatHudBusy =
                    (World.PlayerCtrl != null &&
                     (World.PlayerCtrl.IsCombatAssistActive || World.PlayerCtrl.PkCombatMode != RensarenPkCombatMode.Peace)) ||
                    (World.Stats != null && World.Stats.IsNasrunAwakened);
                _combatAssistPollAt = Time.unscaledTime + (combatHudBusy ? 0.16f : 0.3f);
                RefreshCombatAssistHud();
            }

            UpdateMinimap();

            // During a drag, the dragged visual follows the pointer and the quick bar highlights
            // track it. Deferred window refreshes are flushed only when no drag is running.
            if (RensarenUiDragManager.IsDragging)
            {
                RensarenUiDragManager.TickLivePosition();
                UpdateQuickBarDragHighlights(RensarenUiDragManager.GetPointerScreenPos());
            }
            else
                _windows?.FlushDeferredRefreshes();
        }

        // ==============================================================
        // FALLBACK: pointer released while dragging and no target handled the drop
        // ==============================================================
        private void LateUpdate()
        {
            // LateUpdate runs after every Update and UI event for the frame, so a drop target has
            // already had its chance to set DropHandled. A drag that is still open with the
            // pointer up is a release nobody handled.
            if (RensarenUiDragManager.IsDragging && !RensarenUiDragManager.IsPointerHeld())
            {
                if (!RensarenUiDragManager.DropHandled)
                {
                    // The fallback tries the quick slots at the release point. Whatever it
                    // returns, the highlights are cleared, the drag is ended and pending refreshes
                    // are flushed in that order.
                    Vector2 fbDropPos = RensarenUiDragManager.GetPointerScreenPos();
                    TryCompleteFallbackDrop(fbDropPos);
                }

                ResetAllQuickBarDragHighlights();
                RensarenUiDragManager.EndDrag();
                _windows?.FlushDeferredRefreshes();
            }

            // The flag is cleared before the check, so one request causes exactly one
            // verification.
            if (_verifyTooltipNextLateUpdate)
            {
                _verifyTooltipNextLateUpdate = false;
                VerifyActiveHoverTooltipAtCursor();
            }
        }

        /// <summary>Raycasts at the cursor; keeps the hover tooltip only while a tooltip provider is under it.</summary>
        private void VerifyActiveHoverTooltipAtCursor()
        {
            // The tooltip is hidden outright when it isn't showing, a drag is running, or there is
            // no EventSystem.
            if (_tooltipGo == null || !_tooltipGo.activeSelf || RensarenUiDragManager.IsDragging)
            {
                HideHoverTooltip();
                return;
            }

            var es = UnityEngine.EventSystems.EventSystem.current;
            if (es == null)
            {
                HideHoverTooltip();
                return;
            }

            Vector2 screen = RensarenUiDragManager.GetPointerScreenPos();
            var ev = new UnityEngine.EventSystems.PointerEventData(es)
            {
                position = screen
            };
            // The shared buffer is cleared and reused, so no new list is allocated for each check.
            _tipRaycastBuf.Clear();
            es.RaycastAll(ev, _tipRaycastBuf);
            if (_tipRaycastBuf.Count > 0)
            {
                // Only the first raycast hit is checked. EventSystem.RaycastAll sorts its results,
                // so that is the frontmost element under the cursor.
                var hit = _tipRaycastBuf[0].gameObject;
                if (hit != null)
                {
                    // The provider may sit on the hit object or any ancestor. When one is found it
                    // refreshes the tooltip for this point and keeps it open.
                    var provider = hit.GetComponentInParent<IRensarenHoverTooltipProvider>();
                    if (provider != null)
                    {
                        provider.RefreshHoverTooltip(screen);
                        return;
                    }
                }
            }

            HideHoverTooltip();
        }

        /// <summary>True when the screen point lies over any quick bar or weapon quick slot.</summary>
        public bool IsScreenPointOverQuickBar(Vector2 screenPos)
        {
            // Regular quick slots are checked before weapon slots, and the first slot that
            // contains the point decides the result.
            for (int i = 0; i < _quickSlotHandlers.Count; i++)
            {
                if (_quickSlotHandlers[i] != null && _quickSlotHandlers[i].ContainsScreenPoint(screenPos))
                    return true;
            }
            for (int i = 0; i < _weaponQuickSlotHandlers.Count; i++)
            {
                if (_weaponQuickSlotHandlers[i] != null && _weaponQuickSlotHandlers[i].ContainsScreenPoint(screenPos))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The drop goes to the first regular quick slot, then weapon slot, that contains the
        /// point. Its ExecuteDropFromDragManager result is returned after the highlights are reset.
        /// </summary>
        public bool TryCompleteFallbackDrop(Vector2 screenPos)
        {
            // False comes back without touching any slot when no drag is running or another target
            // already handled the drop.
            if (!RensarenUiDragManager.IsDragging || RensarenUiDragManager.DropHandled)
                return false;

            for (int i = 0; i < _quickSlotHandlers.Count; i++)
            {
                var h = _quickSlotHandlers[i];
                if (h != null && h.ContainsScreenPoint(screenPos))
                {
                    bool ok = h.ExecuteDropFromDragManager();
                    ResetAllQuickBarDragHighlights();
                    return ok;
                }
            }

            for (int i = 0; i < _weaponQuickSlotHandlers.Count; i++)
            {
                var h = _weaponQuickSlotHandlers[i];
                if (h != null && h.ContainsScreenPoint(screenPos))
                {
                    bool ok = h.ExecuteDropFromDragManager();
                    ResetAllQuickBarDragHighlights();
                    return ok;
                }
            }

            // False here means the point was over no quick slot, so nothing was dropped.
            return false;
        }
    }
}

/*
 * Builds and refreshes two HUD pieces: the quick-party slots and the target window.
 * ApplyQuickPartySlotProximityVisuals restyles one slot from a member's near flag, faraway ratio
 * and HP/MP fractions. UpdateQuickPartyVitalsOnly walks the slot array and reapplies that styling
 * to each visible, bound slot, marking the slot whose member name matches the active party leader.
 * BuildTargetWindow creates the target window hierarchy under _hudRoot, stores its parts in
 * fields, wires the frame click and the close button, and leaves both the window and its
 * special-mob row hidden.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
    /// <summary>
    /// Every tint here depends on mem.isNear, while the faraway ratio only shapes the portrait tint
    /// and the overlay tier. A null slot or member returns without touching anything.
    /// </summary>
    private void ApplyQuickPartySlotProximityVisuals(QuickPartySlotUi ui, RensarenMenuFeatureWindowsUI.RensarenPartyMemberInfo mem, bool isLead)
    {
        if (ui == null || mem == null) return;
        bool near = mem.isNear;
        // Clamped so the Lerp and the thresholds below see a value in 0..1; a ratio of 1.4 acts as
        // 1.
        float fr = Mathf.Clamp01(mem.farawayRatio);
        if (ui.frameImg != null)
            ui.frameImg.color = near
                ? Color.white
                : new Color(0.76f, 0.80f, 0.88f, 0.92f);
        // A near portrait moves from white toward blue-grey as the ratio grows, so 0.5 gives the
        // midpoint colour. A far portrait gets a fixed darker tint whatever the ratio.
        if (ui.portraitImg != null)
            ui.portraitImg.color = near
                ? Color.Lerp(Color.white, new Color(0.78f, 0.84f, 0.92f, 1f), fr)
                : new Color(0.58f, 0.65f, 0.76f, 1f);
        if (ui.raceMarkImg != null)
            ui.raceMarkImg.color = near ? Color.white : new Color(0.70f, 0.74f, 0.82f, 0.85f);
        if (ui.leaderFlagImg != null)
            ui.leaderFlagImg.color = near ? Color.white : new Color(0.72f, 0.76f, 0.84f, 0.85f);
        if (ui.selectGlow != null)
            ui.selectGlow.color = near ? Color.white : new Color(0.55f, 0.72f, 0.95f, 0.65f);

        if (ui.farawayOverlayImg != null)
        {
            // The overlay is hidden only for a near member whose ratio is at most 0.01. Checking
            // activeSelf first skips redundant SetActive calls.
            if (near && fr <= 0.01f)
            {
                if (ui.farawayOverlayImg.gameObject.activeSelf)
                    ui.farawayOverlayImg.gameObject.SetActive(false);
            }
            else
            {
                // A far member always gets the _100 overlay. A near member takes the first
                // threshold its ratio reaches, testing from highest to lowest: 0.7 fails 0.82 but
                // passes 0.60, so it gets _80. A ratio of 0.05 falls through to the base sprite.
                string ovPath =
                    !near ? "interface/quickparty/qpt_face_faraway_100.png"
                    : fr >= 0.82f ? "interface/quickparty/qpt_face_faraway_90.png"
                    : fr >= 0.60f ? "interface/quickparty/qpt_face_faraway_80.png"
                    : fr >= 0.35f ? "interface/quickparty/qpt_face_faraway_70.png"
                    : fr >= 0.12f ? "interface/quickparty/qpt_face_faraway_60.png"
                    : "interface/quickparty/qpt_face_faraway.png";
                // If the tiered sprite does not load, the base overlay is used instead. If that is
                // also null, the overlay keeps its previous sprite and active state.
                Sprite ov = UiSp(ovPath) ?? UiSp("interface/quickparty/qpt_face_faraway.png");
                if (ov != null)
                {
                    ui.farawayOverlayImg.sprite = ov;
                    ui.farawayOverlayImg.color = near
                        ? new Color(1f, 1f, 1f, 0.72f)
                        : new Color(1f, 1f, 1f, 0.86f);
                    if (!ui.farawayOverlayImg.gameObject.activeSelf)
                        ui.farawayOverlayImg.gameObject.SetActive(true);
                }
            }
        }

        // A far member's name is grey even when it is the leader; only a near leader's name turns
        // gold.
        if (ui.nameText != null)
            ui.nameText.color = !near
                ? new Color(0.56f, 0.62f, 0.72f, 1f)
                : isLead
                    ? new Color(1f, 0.92f, 0.50f, 1f)
                    : new Color(0.96f, 0.97f, 0.99f, 1f);

        // Far members get the disabled bar sprites from the party folder, falling back to the
        // normal quick-party sprites if those are missing.
        Sprite hpSp;
        if (!near)
            hpSp = UiSp("interface/party/pt_hp_disable.png") ?? UiSp("interface/quickparty/qpt_hp.png");
        else
            hpSp = UiSp("interface/quickparty/qpt_hp.png");
        Sprite mpSp;
        if (!near)
            mpSp = UiSp("interface/party/pt_mp_disable.png") ?? UiSp("interface/quickparty/qpt_mp.png");
        else
            mpSp = UiSp("interface/quickparty/qpt_mp.png");
        if (ui.hpFill != null)
        {
            ui.hpFill.sprite = hpSp;
            // With no sprite, a solid colour stands in: red when near, dark grey when far. The
            // fill fraction is clamped, so an hpPct of 1.2 shows a full bar.
            ui.hpFill.color = hpSp != null ? Color.white :
                near ? new Color(0.88f, 0.16f, 0.16f, 1f) : new Color(0.32f, 0.34f, 0.38f, 1f);
            ui.hpFill.fillAmount = Mathf.Clamp01(mem.hpPct);
        }
        if (ui.mpFill != null)
        {
            ui.mpFill.sprite = mpSp;
            ui.mpFill.color = mpSp != null ? Color.white :
                near ? new Color(0.20f, 0.50f, 0.96f, 1f) : new Color(0.24f, 0.26f, 0.30f, 1f);
            ui.mpFill.fillAmount = Mathf.Clamp01(mem.mpPct);
        }
        // Uses the unclamped hpPct. The warning shows only for a near member below 0.35: 0.30
        // shows it, while a far member never does.
        if (ui.lowHpWarnImg != null)
            ui.lowHpWarnImg.gameObject.SetActive(near && mem.hpPct < 0.35f);
    }
    /// <summary>
    /// Refreshes visuals on the existing slots without rebuilding them. It does nothing when the
    /// root is missing, hidden or collapsed.
    /// </summary>
    private void UpdateQuickPartyVitalsOnly()
    {
        if (_quickPartyRoot == null || !_quickPartyRoot.activeSelf || _quickPartyCollapsed) return;
        // Falls back to an empty leader name when the window chain or the leader is missing.
        string lead = _windows != null && _windows.MenuFeatures != null
            ? (_windows.MenuFeatures.ActivePartyLeader ?? "")
            : "";
        for (int i = 0; i < _quickPartySlots.Length; i++)
        {
            QuickPartySlotUi ui = _quickPartySlots[i];
            // Skips null slots, slots whose root is inactive and slots with no bound member;
            // ui.root itself is not null-checked.
            if (ui == null || !ui.root.activeSelf || ui.boundMember == null) continue;
            // The leader is matched by plain string equality on the member name.
            bool isLead = ui.boundMember.name == lead;
            ApplyQuickPartySlotProximityVisuals(ui, ui.boundMember, isLead);
        }
    }
        /// <summary>
        /// Creates the whole target window once, using sizes in parent units, and stores references
        /// in fields for later updates. _hudRoot must already exist.
        /// </summary>
        private void BuildTargetWindow()
        {
            GameObject win = new GameObject("TargetWindow");
            win.transform.SetParent(_hudRoot.transform, false);
            RectTransform wr = win.AddComponent<RectTransform>();
            wr.anchorMin = new Vector2(0.5f, 1f);
            wr.anchorMax = new Vector2(0.5f, 1f);
            wr.pivot = new Vector2(0.5f, 1f);
            // Anchored to the top centre of the HUD, 8 units below the top edge.
            wr.anchoredPosition = new Vector2(0f, -8f);
            wr.sizeDelta = new Vector2(247.8f, 53.55f);
            Image wBg = win.AddComponent<Image>();
            // Gives the root an almost invisible graphic covering its rect before the window is
            // made draggable.
            wBg.color = new Color(0f, 0f, 0f, 0.001f);
            MakeHudDraggable(wr, "HUD_TargetWindow");
            _targetWin = win;

            _targetFrameRt = CreateChildRect(wr, "TwFrame", 0f, 0f, 247.8f, 53.55f);
            _targetFrameImg = _targetFrameRt.gameObject.AddComponent<Image>();
            // Tries the factory's target-window sprite first, then the loose interface file.
            _targetFrameImg.sprite = RENSAREN.Core.RensarenUiFactory.GetTargetWindowSprite("tw_common_2009")
                                  ?? UiSp("interface/targetwindow/tw_type1.png");
            _targetFrameImg.color = Color.white;
            _targetFrameImg.raycastTarget = true;
            // The whole frame is a button, which is why its image keeps raycastTarget on.
            Button actionBtn = _targetFrameRt.gameObject.AddComponent<Button>();
            actionBtn.onClick.AddListener(OnTargetActionClick);

            RectTransform gemRt = CreateChildRect(_targetFrameRt, "Gem", 7.56f, 4.83f, 21.42f, 21.42f);
            _targetGemImg = gemRt.gameObject.AddComponent<Image>();
            _targetGemImg.sprite = RENSAREN.Core.RensarenUiFactory.GetTargetWindowSprite("tw_gem_normal")
                                ?? UiSp("interface/targetwindow/tw_gem_normal.png");
            _targetGemImg.preserveAspect = true;
            // Turned off so clicks on the gem pass through to the frame button underneath.
            _targetGemImg.raycastTarget = false;

            _targetNameText = MakeSharpText(_targetFrameRt, "Name",
                new Vector2(35.7f, -6.3f), new Vector2(182.7f, 19.95f), 11,
                TextAnchor.MiddleCenter, Color.white);
            // Restyles the name text at size 22 after MakeSharpText created it at 11.
            RENSAREN.Core.RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_targetNameText, 22, Color.white);
            if (_targetNameText != null)
                _targetNameText.gameObject.AddComponent<RENSAREN.Core.RensarenSkipLocalizationTag>();

            RectTransform closeRt = CreateChildRect(_targetFrameRt, "Close", 226.275f, 9.03f, 16.8f, 16.8f);
            Image closeImg = AddRensarenSprite(closeRt,
                RENSAREN.Core.RensarenUiFactory.GetTargetWindowSprite("com_windowclose") ?? UiSp("interface/ifcommon/com_windowclose.png"),
                Color.white);
            Button closeBtn = closeRt.gameObject.AddComponent<Button>();
            closeBtn.targetGraphic = closeImg;
            RENSAREN.Core.RensarenUiFactory.ApplyButtonSpriteState(closeBtn, "interface/ifcommon/com_windowclose.ddj");
            // Plays the click sound, then clears the player's target. Both calls are
            // null-conditional, so a missing audio manager or world just skips that step.
            closeBtn.onClick.AddListener(() =>
            {
                RENSAREN.Core.RensarenAudioManager.Instance?.PlayUiClick();
                World?.PlayerCtrl?.ClearTarget();
            });

            RectTransform hpRt = CreateChildRect(_targetFrameRt, "TargetHp", 14.7f, 38.85f, 218.4f, 4.2f);
            _targetHpFill = hpRt.gameObject.AddComponent<Image>();
            _targetHpFill.sprite = RENSAREN.Core.RensarenUiFactory.GetTargetWindowSprite("tw_hp_208")
                                ?? UiSp("interface/targetwindow/tw_hp.png");
            _targetHpFill.type = Image.Type.Filled;
            _targetHpFill.fillMethod = Image.FillMethod.Horizontal;
            _targetHpFill.fillOrigin = 0;
            // Falls back to solid red when neither HP sprite source loaded.
            _targetHpFill.color = _targetHpFill.sprite != null ? Color.white : new Color(0.88f, 0.16f, 0.16f, 1f);
            _targetHpFill.raycastTarget = false;

            // Starts at y 51.45 on a frame that is 53.55 tall, so the row hangs below the frame's
            // bottom edge.
            RectTransform specialRt = CreateChildRect(_targetFrameRt, "SpecialMobRow", 6.3f, 51.45f, 235.2f, 25.2f);
            _targetSpecialRowGo = specialRt.gameObject;
            _targetLevelText = MakeSharpText(specialRt, "MobLevel",
                new Vector2(7.95f, -5.25f), new Vector2(45.15f, 14.7f), 10,
                TextAnchor.MiddleLeft, new Color(0.90f, 0.92f, 0.95f, 1f));
            RENSAREN.Core.RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_targetLevelText, 20, Color.white);
            // Set again after the style call so the level text stays left-aligned.
            _targetLevelText.alignment = TextAnchor.MiddleLeft;
            GameObject gradeRowGo = new GameObject("GradeCenterRow");
            gradeRowGo.transform.SetParent(specialRt, false);
            _targetGradeCenterRowRt = gradeRowGo.AddComponent<RectTransform>();
            _targetGradeCenterRowRt.anchorMin = new Vector2(0.5f, 0.5f);
            _targetGradeCenterRowRt.anchorMax = new Vector2(0.5f, 0.5f);
            _targetGradeCenterRowRt.pivot = new Vector2(0.5f, 0.5f);
            _targetGradeCenterRowRt.anchoredPosition = new Vector2(23.625f, -0.525f);
            _targetGradeCenterRowRt.sizeDelta = new Vector2(168f, 18.9f);
            // The layout plus the size fitter give the row its children's preferred width: 16.8 +
            // 5.25 + 92.4 = 114.45. Because the pivot is centred, the row grows evenly on both
            // sides.
            HorizontalLayoutGroup gradeLayout = gradeRowGo.AddComponent<HorizontalLayoutGroup>();
            gradeLayout.spacing = 5.25f;
            gradeLayout.childAlignment = TextAnchor.MiddleCenter;
            gradeLayout.childControlWidth = false;
            gradeLayout.childControlHeight = false;
            gradeLayout.childForceExpandWidth = false;
            gradeLayout.childForceExpandHeight = false;
            ContentSizeFitter gradeFitter = gradeRowGo.AddComponent<ContentSizeFitter>();
            gradeFitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            gradeFitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
            GameObject iconGo = new GameObject("GradeIcon");
            iconGo.transform.SetParent(gradeRowGo.transform, false);
            RectTransform iconRt = iconGo.AddComponent<RectTransform>();
            iconRt.sizeDelta = new Vector2(16.8f, 16.8f);
            LayoutElement iconLe = iconGo.AddComponent<LayoutElement>();
            iconLe.preferredWidth = 16.8f;
            iconLe.preferredHeight = 16.8f;
            _targetGradeIconImg = iconGo.AddComponent<Image>();
            _targetGradeIconImg.preserveAspect = true;
            _targetGradeIconImg.raycastTarget = false;
            GameObject gradeWrapGo = new GameObject("GradeTextWrap");
            gradeWrapGo.transform.SetParent(gradeRowGo.transform, false);
            RectTransform gradeWrapRt = gradeWrapGo.AddComponent<RectTransform>();
            gradeWrapRt.sizeDelta = new Vector2(92.4f, 16.8f);
            LayoutElement gradeWrapLe = gradeWrapGo.AddComponent<LayoutElement>();
            gradeWrapLe.preferredWidth = 92.4f;
            gradeWrapLe.preferredHeight = 16.8f;
            GameObject gradeGo = new GameObject("GradeText");
            gradeGo.transform.SetParent(gradeWrapGo.transform, false);
            RectTransform gradeRt = gradeGo.AddComponent<RectTransform>();
            gradeRt.anchorMin = new Vector2(0.5f, 0.5f);
            gradeRt.anchorMax = new Vector2(0.5f, 0.5f);
            gradeRt.pivot = new Vector2(0.5f, 0.5f);
            gradeRt.anchoredPosition = Vector2.zero;
            gradeRt.sizeDelta = new Vector2(360f, 36f);
            // The text rect is 360x36 at half scale, so it covers 180x18 on screen. That is wider
            // than its 92.4 wrapper, and the centred anchors let any overflow spread equally both
            // ways.
            gradeRt.localScale = new Vector3(0.5f, 0.5f, 1f);
            _targetSubText = gradeGo.AddComponent<Text>();
            RENSAREN.Core.RensarenUiFactory.ApplyAuthenticOverheadTextStyle(_targetSubText, 21, Color.white);

            // Hidden until other code decides the target needs the special-mob row.
            _targetSpecialRowGo.SetActive(false);

            GameObject debuffStrip = new GameObject("TargetDebuffs");
            // Parented to the window root rather than the frame. At y -55.65 it sits just under
            // the frame's 53.55 height.
            debuffStrip.transform.SetParent(wr, false);
            _targetDebuffRt = debuffStrip.AddComponent<RectTransform>();
            _targetDebuffRt.anchorMin = new Vector2(0f, 1f);
            _targetDebuffRt.anchorMax = new Vector2(0f, 1f);
            _targetDebuffRt.pivot = new Vector2(0f, 1f);
            _targetDebuffRt.anchoredPosition = new Vector2(8.4f, -55.65f);
            _targetDebuffRt.sizeDelta = new Vector2(231f, 26f);
            HorizontalLayoutGroup dbHl = debuffStrip.AddComponent<HorizontalLayoutGroup>();
            dbHl.spacing = 3f;
            dbHl.childAlignment = TextAnchor.MiddleLeft;
            // The strip sizes its children from their layout sizes without stretching them, and
            // left-aligns them 3 units apart.
            dbHl.childControlWidth = true;
            dbHl.childControlHeight = true;
            dbHl.childForceExpandWidth = false;
            dbHl.childForceExpandHeight = false;
            _targetDebuffStrip = debuffStrip.transform;

            // The finished window stays hidden until a target is shown.
            _targetWin.SetActive(false);
        }
    }
}

/*
 * Builds two world HUD panels from the saved character data: a row of companion slots, one per
 * active companion item, and a quick party list of the other members with optional buff strips.
 * RefreshCosHud destroys and recreates every slot widget on each call, and its click handlers call
 * it again so the row re-reads state after a change; the selected item id and the attack pet Hgp
 * fill image live in class fields. RefreshQuickPartyHud instead reuses a fixed pool of prebuilt
 * slots, binding visible ones to members and hiding the rest. It hands each filled slot to
 * PopulateQuickPartyMemberBuffIcons. Both methods size their panel from the number of rows they
 * filled.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;
using UIButton = UnityEngine.UI.Button;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        /// <summary>
        /// Rebuilds the companion row from scratch: it collects the active companion defs, picks a
        /// selected one, destroys the old widgets, then creates per slot a portrait, bars, a click
        /// button, a tooltip and a toggle chip underneath.
        /// </summary>
        public void RefreshCosHud()
        {
            // Without both containers there is nothing to build into, so the panel is left exactly
            // as it was.
            if (_cosHudRoot == null || _cosHudBody == null) return;

            RensarenSavedCharacter ch = World?.Stats?.CharData;
            RensarenWorldDatabase wdb = RensarenWorldDatabase.Instance;
            // No character or world database means no companion data to show, so the whole panel
            // is hidden.
            if (ch == null || wdb == null)
            {
                _cosHudRoot.SetActive(false);
                return;
            }

            // Runs before the four active id fields are read, so the slots below see whatever
            // values it leaves in them.
            RensarenCompanionController.EnsureCosSlotsMigrated(ch);

            // Slot order follows these calls (attack pet, grab pet, mount, transport), which fixes
            // each slot's left-to-right position and makes entry 0 the default selection.
            List<RensarenGameItemDef> activeList = new List<RensarenGameItemDef>();
            AddActiveCosDef(activeList, ch.activeAttackPetItemId);
            AddActiveCosDef(activeList, ch.activeGrabPetItemId);
            AddActiveCosDef(activeList, ch.activeMountItemId);
            AddActiveCosDef(activeList, ch.activeTransportItemId);

            // With nothing active the panel is hidden and the selection reset to 0, so the next
            // rebuild with companions falls back to the first entry.
            if (activeList.Count == 0)
            {
                _cosHudRoot.SetActive(false);
                _cosHudActiveHgpFill = null; // HP fill ref is tied to the widget we're destroying — don't leave a dangling ref
                _selectedCosHudItemId = 0;
                return;
            }

            // Keeps the previous selection only while it is still active; for example, if the
            // selected mount was just dismissed, the first remaining entry becomes selected.
            if (_selectedCosHudItemId <= 0 || !activeList.Exists(x => x.id == _selectedCosHudItemId))
                _selectedCosHudItemId = activeList[0].id;

            _cosHudRoot.SetActive(true);
            _cosHudActiveHgpFill = null; // repopulated below only if the selected companion is the attack pet

            // Removes every old slot and toggle chip under the body; Unity's Destroy takes effect
            // at end of frame, so this is safe even when called from a handler on one of these
            // buttons.
            for (int i = _cosHudBody.childCount - 1; i >= 0; i--)
                Destroy(_cosHudBody.GetChild(i).gameObject);

            // Each sprite has a fallback: the frame falls back to the plain window background, and
            // the glow ring tries a second path and may still end up null, in which case no aura
            // is drawn.
            Sprite barBg = UiSp("interface/animal/am_window.png");
            Sprite frameSleek = UiSp("interface/animal/am_cos_window.png") ?? barBg;
            Sprite hoverGlowRing = UiSp("icon/etc/cos_outline_clean.png") ?? UiSp("icon/etc/cos_outline_2.png");

            Sprite spHp = UiSp("interface/animal/am_hp.png");
            Sprite spHgp = UiSp("interface/animal/am_hgp.png");

            // Hgp is kept in 0..1000 and later divided by 1000 for the fill; for example, 750
            // gives 0.75, 1200 gives 1 and a negative value gives 0.
            int curHgp = Mathf.Clamp(ch.petHgp, 0, 1000);

            // Slots sit side by side, 54px apart; each slot is 44x68 with its toggle chip below
            const float slotH = 68f;
            for (int i = 0; i < activeList.Count; i++)
            {
                RensarenGameItemDef captured = activeList[i];
                // The four kinds are mutually exclusive with priority transport, then mount, then
                // subType "attack_pet"; anything left over counts as the grab pet.
                bool capIsTransport = RensarenCompanionController.IsTransportPetItem(captured);
                bool capIsMount = !capIsTransport && RensarenCompanionController.IsMountPetItem(captured);
                bool capIsAtk = !capIsTransport && !capIsMount && captured.subType == "attack_pet";
                bool capIsGrab = !capIsTransport && !capIsMount && !capIsAtk;
                bool isSelected = captured.id == _selectedCosHudItemId;

                // Slots are 54px apart starting at x=10, so slot 0 sits at 10 and slot 2 at 118.
                float slotX = 10f + i * 54f;

                RectTransform slotRt = CreateChildRect(_cosHudBody, $"CosHudSlot_{i}", slotX, 8f, 44f, slotH);
                Image slotBg = slotRt.gameObject.AddComponent<Image>();
                // An almost fully transparent image gives the slot a graphic that can receive
                // pointer events for its Button and tooltip without being visible.
                slotBg.color = new Color(0f, 0f, 0f, 0.001f);

                if (isSelected)
                {
                    if (hoverGlowRing != null)
                    {
                        // The aura is 64x83 at (-10,-10), so it spills past the 44x68 slot; it is
                        // created before the frame and icon, so it is drawn behind them.
                        Image auraRingImg = CreateChildRect(slotRt, "SelectAura", -10f, -10f, 64f, 83f).gameObject.AddComponent<Image>();
                        auraRingImg.sprite = hoverGlowRing;
                        auraRingImg.color = Color.white;
                        auraRingImg.raycastTarget = false;
                    }
                }

                Image frameImg = CreateChildRect(slotRt, "Frame", 0f, 0f, 44f, slotH).gameObject.AddComponent<Image>();
                frameImg.sprite = frameSleek ?? barBg;
                frameImg.color = Color.white;
                // Child images turn off raycasting so clicks fall through to the slot's own
                // background and Button.
                frameImg.raycastTarget = false;

                Image iconImg = CreateChildRect(slotRt, "Icon", 6f, 7f, 32f, 32f).gameObject.AddComponent<Image>();
                // Only the attack pet's portrait depends on its effective level; every other kind
                // asks for level 1. If no portrait resolves, the item's icon with ".ddj" appended
                // is tried.
                int portraitLevel = capIsAtk ? RensarenCompanionController.GetEffectiveAttackPetLevel(ch) : 1;
                iconImg.sprite = UiSp(RensarenCompanionController.ResolveCosPortraitIconPath(captured, portraitLevel)) ?? UiSp(captured.icon + ".ddj");
                iconImg.preserveAspect = true;
                iconImg.raycastTarget = false;

                // Grab pets get no bars; every other kind gets an HP bar, and attack pets and
                // transports get a second bar under it.
                if (!capIsGrab)
                {
                    Image hpFill = CreateChildRect(slotRt, "HpBar", 4f, 47f, 36f, 4f).gameObject.AddComponent<Image>();
                    hpFill.sprite = spHp;
                    hpFill.type = Image.Type.Filled; hpFill.fillMethod = Image.FillMethod.Horizontal;

                    if (capIsAtk)
                    {
                        // Fill is current over max HP, clamped to 0..1; for example, 300/1200
                        // gives 0.25. Without a controller or with a max of 0 the bar shows full
                        // rather than dividing by zero.
                        if (World?.CompanionCtrl != null && World.CompanionCtrl.AttackPetMaxHp > 0)
                            hpFill.fillAmount = Mathf.Clamp01((float)World.CompanionCtrl.AttackPetCurrentHp / World.CompanionCtrl.AttackPetMaxHp);
                        else
                            hpFill.fillAmount = 1f;
                    }
                    else if (capIsTransport)
                    {
                        if (World?.CompanionCtrl != null && World.CompanionCtrl.TransportMaxHp > 0)
                            hpFill.fillAmount = Mathf.Clamp01((float)World.CompanionCtrl.TransportCurrentHp / World.CompanionCtrl.TransportMaxHp);
                        else
                            hpFill.fillAmount = 1f;
                    }
                    else
                    {
                        // Mounts always show a full HP bar.
                        hpFill.fillAmount = 1f;
                    }
                    hpFill.raycastTarget = false;

                    if (capIsAtk)
                    {
                        Image hgpFill = CreateChildRect(slotRt, "HgpBar", 4f, 56f, 36f, 4f).gameObject.AddComponent<Image>();
                        hgpFill.sprite = spHgp;
                        hgpFill.type = Image.Type.Filled; hgpFill.fillMethod = Image.FillMethod.Horizontal;
                        hgpFill.fillAmount = curHgp / 1000f;
                        hgpFill.raycastTarget = false;
                        // This is the only place the shared Hgp fill field is set, and it was
                        // cleared at the top, so it never points at an image destroyed by this
                        // rebuild.
                        _cosHudActiveHgpFill = hgpFill;
                    }
                    else if (capIsTransport)
                    {
                        int transCargoUsed = RensarenJobTradeSystem.GetTotalCargoUnits(ch);
                        // Capacity is floored at 1 so the division below cannot be by zero; for
                        // example, 45 cargo units in a capacity of 60 gives 0.75, and anything
                        // over capacity clamps to 1.
                        int transCap = Mathf.Max(1, RensarenJobTradeSystem.GetTransportItemCapacity(captured.code));
                        Image cargoFill = CreateChildRect(slotRt, "CargoBar", 4f, 56f, 36f, 4f).gameObject.AddComponent<Image>();
                        cargoFill.sprite = spHgp;
                        cargoFill.color = new Color(1f, 0.85f, 0.35f, 1f);
                        cargoFill.type = Image.Type.Filled; cargoFill.fillMethod = Image.FillMethod.Horizontal;
                        cargoFill.fillAmount = Mathf.Clamp01((float)transCargoUsed / transCap);
                        cargoFill.raycastTarget = false;
                    }
                }

                // Each lambda closes over this iteration's captured values. A click selects the
                // slot and rebuilds the row; for the grab pet it first opens the companion window
                // on its tab and passes the item id along.
                slotRt.gameObject.AddComponent<UIButton>().onClick.AddListener(() =>
                {
                    _selectedCosHudItemId = captured.id;
                    if (capIsGrab && (_windows != null))
                    {
                        RensarenCosPetWindowUI dcw = _windows.OpenCosPetWindow(RensarenCosPetWindowUI.PetTabGau);
                        dcw?.SetDiaCuSelectedItemId(captured.id);
                        RefreshCosHud();
                    }
                    else
                    {
                        RefreshCosHud();
                    }
                });

                // Right-click on the grab pet portrait opens its gold pickup mode menu directly
                if (capIsGrab)
                    slotRt.gameObject.AddComponent<RensarenPointerRightClick>().OnRightClick = () =>
                    {
                        // The selection is recorded without a rebuild, so the aura moves only on
                        // the next RefreshCosHud.
                        _selectedCosHudItemId = captured.id;
                        _windows?.MenuFeatures?.OpenGoldPickupMenu(captured);
                    };

                RensarenHudSimpleTooltip slotTip = slotRt.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                // Title and body are lambdas, so they read character and controller state each
                // time they run, not when the slot is built. The transport title gains a status
                // suffix that depends on whether the player is mounted.
                slotTip.Configure(this, () =>
                {
                    if (capIsAtk)
                        return RensarenCompanionController.GetCosEquipDisplayName(captured, ch);
                    string status = (capIsTransport && World?.CompanionCtrl != null && World.CompanionCtrl.IsMounted)
                        ? " (Kỵ xong lại về theo)"
                        : capIsTransport ? " (Theo)" : null;
                    return status != null
                        ? captured.name + status
                        : captured.name;
                }, () =>
                {
                    if (capIsAtk)
                        return RensarenCompanionController.GetCosAttackPetInfoLine(ch, mountWindowOpen: _windows?.IsMountWindowOpen == true);
                    // Non-attack companions show their item description, passed with a width of 32
                    // and a default line.
                    return RensarenCompanionController.FormatDescriptionWrapped(captured.desc, 32, "Vật phẩm sưu tầm Co-Op trao đổi.");
                }, null);

                // The chip's on/off state comes from a different source per kind; for a mount it
                // is whether the controller reports the player as mounted, not a saved flag.
                bool tChecked;
                if (capIsAtk)
                    tChecked = ch.petCombatEnabled;
                else if (capIsGrab)
                    tChecked = ch.petAutoGrabEnabled;
                else if (capIsTransport)
                    tChecked = ch.transportFollowEnabled;
                else
                    tChecked = World?.CompanionCtrl != null && World.CompanionCtrl.IsMounted;

                // The chip shares the slot's x and sits 4px below it, at y = 8 + 68 + 4 = 80.
                RectTransform togRt = CreateChildRect(_cosHudBody, $"CosHudTog_{i}", slotX, 8f + slotH + 4f, 44f, 18f);
                Image togBg = togRt.gameObject.AddComponent<Image>();
                // On is drawn with green background, border and dot colours, off with red ones;
                // the label below uses matching tints.
                togBg.color = tChecked ? new Color(0.11f, 0.36f, 0.20f, 0.96f) : new Color(0.28f, 0.13f, 0.14f, 0.95f);
                AddGoldBorder(togRt, tChecked ? new Color(0.46f, 0.92f, 0.56f, 0.92f) : new Color(0.76f, 0.42f, 0.40f, 0.85f));

                Image togDot = CreateChildRect(togRt, "Dot", 4f, 6f, 6f, 6f).gameObject.AddComponent<Image>();
                togDot.color = tChecked ? new Color(0.45f, 1f, 0.58f, 1f) : new Color(1f, 0.42f, 0.40f, 1f);
                togDot.raycastTarget = false;

                Text togLbl = MakeSharpText(togRt, "Lbl", new Vector2(11f, 0f), new Vector2(31f, 18f), 10, TextAnchor.MiddleCenter,
                    tChecked ? new Color(0.84f, 1f, 0.86f, 1f) : new Color(1f, 0.76f, 0.74f, 1f), true);
                // Anchor the label to the left edge, just right of the dot
                togLbl.rectTransform.anchorMin = new Vector2(0f, 0.5f); togLbl.rectTransform.anchorMax = new Vector2(0f, 0.5f);
                togLbl.rectTransform.pivot = new Vector2(0f, 0.5f);
                togLbl.rectTransform.anchoredPosition = new Vector2(11f, 0f);
                // Transports get follow/stop wording and every other kind gets on/off wording,
                // passed through the UI translator.
                string tLabel = capIsTransport ? (tChecked ? "Theo" : "Dừng")
                                               : (tChecked ? "Bật" : "Tắt");
                togLbl.text = RensarenLocalization.TranslateUiText(tLabel);

                // Using the background as the target graphic lets the Button tint the chip on
                // hover and press.
                UIButton togBtn = togRt.gameObject.AddComponent<UIButton>(); togBtn.targetGraphic = togBg;
                togBtn.onClick.AddListener(() =>
                {
                    // A mount toggle goes straight to TryToggleMountBell without opening any
                    // window.
                    if (!capIsAtk && !capIsGrab && !capIsTransport)
                    {
                        TryToggleMountBell();
                        return;
                    }
                    // Other kinds are toggled through the companion window; if it can't be opened,
                    // nothing changes and no rebuild happens.
                    RensarenCosPetWindowUI wcm = _windows?.OpenCosPetWindow();
                    if (wcm != null)
                    {
                        // The final else branch below only ever runs for a transport, so its id is
                        // set as the selected transport before the quick equip toggle for its
                        // subType.
                        if (capIsTransport)
                            wcm.SetSelectedTransportItemId(captured.id);
                        if (capIsAtk)
                            wcm.PerformAttackPetToggle();
                        else if (capIsGrab)
                            wcm.PerformDiaCuToggle();
                        else
                        {
                            wcm.SetEquippedCosCategory(captured.subType);
                            wcm.PerformQuickCosEquipToggle();
                        }
                        RefreshCosHud();
                    }
                });

                RensarenHudSimpleTooltip togTip = togRt.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                // The title is recomputed from live state whenever the tooltip shows, so it stays
                // correct even if the chip's colours are stale.
                togTip.Configure(this, () =>
                {
                    bool on = capIsAtk ? ch.petCombatEnabled
                        : capIsGrab ? ch.petAutoGrabEnabled
                        : capIsTransport ? ch.transportFollowEnabled
                        : World?.CompanionCtrl != null && World.CompanionCtrl.IsMounted;
                    return on ? "Chế độ Đã mở" : "Chế độ Đã đóng";
                }, () =>
                {
                    if (capIsAtk) return "Trạng thái: Tự động tấn công/triệu hồi.\nBấm để chuyển đổi nhanh!";
                    if (capIsGrab) return "Trạng thái: Hoạt động tự động rà Vật phẩm.\nBấm để bật/ngắt cường độ rà quét!";
                    if (capIsTransport) return ch.transportFollowEnabled
                        ? "Trạng thái: Vật vận chuyển đã SẴN SÀNG & sẽ\nđi theo nhân vật, tự động nạp/trả\nhàng hóa thương mại qua lại NPC Air Port Hàng Châu & Azzurra!"
                        : "Trạng thái: Đã neo vận chuyển & tạm dừng di chuyển theo nhân vật.";
                    return "Trạng thái: Triệu hồi / Xuống ngựa thú la.";
                }, null);
            }

            // Width is 10px of left margin, 54px per slot and 4px of padding, scaled by 0.84; for
            // example, 3 slots give 176 × 0.84 = 147.84, and the height is (68 + 38) × 0.84 =
            // 89.04.
            float rowW = 10f + activeList.Count * 54f + 4f;
            _cosHudRt.sizeDelta = new Vector2(rowW * 0.84f, (slotH + 38f) * 0.84f);
        }

        /// <summary>
        /// Updates the quick party panel by binding the prebuilt slot pool to the other party
        /// members in list order, hiding unused slots and resizing the panel to fit.
        /// </summary>
        public void RefreshQuickPartyHud()
        {
            if (_quickPartyRoot == null)
                return;

            RensarenMenuFeatureWindowsUI mf = _windows?.MenuFeatures;
            // With no menu features or no active party, the panel is hidden and the slots keep
            // their previous bindings.
            if (mf == null || !mf.HasActiveParty)
            {
                _quickPartyRoot.SetActive(false);
                return;
            }

            // Proximity is refreshed before the member list is read, so the near/far visuals and
            // buff strips below use current values.
            mf.UpdatePartyMemberProximity(0f);

            RensarenSavedCharacter ch = World?.Stats?.CharData;
            // An empty name stands in when there is no character; it is only used to skip the
            // local player's own entry.
            string selfName = ch != null ? (ch.characterName ?? "") : "";

            IReadOnlyList<RensarenMenuFeatureWindowsUI.RensarenPartyMemberInfo> members = mf.ActivePartyMembers;
            int count = members.Count;
            int maxMembers = mf.ActivePartyMaxMembers;
            string leaderName = mf.ActivePartyLeader;
            string selectedName = mf.SelectedQuickPartyMember;

            _quickPartyRoot.SetActive(true);

            if (_quickPartyHdrText != null)
                _quickPartyHdrText.text = "Tổ đội (" + count + "/" + maxMembers + ")";

            if (_quickPartyModeImg != null)
                _quickPartyModeImg.sprite = UiSp(mf.ActivePartyExpShare ? "interface/party/pt_association.png" : "interface/party/pt_eachone.png");

            if (_quickPartyCollapseTxt != null)
                _quickPartyCollapseTxt.text = _quickPartyCollapsed ? "▼" : "▲";

            Sprite zhanSprite = UiSp("interface/ifcommon/com_kindred_china16.png") ?? UiSp("interface/ifcommon/com_kindred_china.png");
            Sprite ouSprite = UiSp("interface/ifcommon/com_kindred_europe16.png") ?? UiSp("interface/ifcommon/com_kindred_europe.png");

            bool showBuffStrip = RensarenWorldWindowsUI.OptShowPartyBuffs;
            // Row spacing depends on whether buff strips are shown, and it feeds both slot
            // positions and panel height.
            float slotStride = showBuffStrip ? QuickPartySlotStrideWithBuffs : QuickPartySlotStrideCompact;

            int used = 0;
            // While collapsed no slot is filled, so used stays 0 and every slot is hidden by the
            // loop further down.
            if (!_quickPartyCollapsed)
            {
                // Members beyond the pool size are not shown.
                for (int i = 0; i < count && used < _quickPartySlots.Length; i++)
                {
                    RensarenMenuFeatureWindowsUI.RensarenPartyMemberInfo mem = members[i];
                    // Skipped entries do not consume a slot, so slot index differs from member
                    // index; for example, members [self, A, B] put A in slot 0 at y = -22 and B in
                    // slot 1 at y = -(22 + stride).
                    if (mem == null || mem.name == selfName)
                        continue;

                    QuickPartySlotUi ui = _quickPartySlots[used];
                    if (ui.rootRt != null) ui.rootRt.anchoredPosition = new Vector2(4f, -(22f + used * slotStride));
                    used++;

                    ui.boundMember = mem;
                    ui.boundMemberName = mem.name;
                    ui.root.SetActive(true);

                    bool isLeader = mem.name == leaderName;
                    bool selected = !string.IsNullOrEmpty(selectedName) && mem.name == selectedName;

                    ui.selectGlow.gameObject.SetActive(selected);
                    ui.leaderFlagImg.gameObject.SetActive(isLeader);
                    // Race 1 gets the europe mark; any other race value gets the china mark.
                    ui.raceMarkImg.sprite = mem.race == 1 ? ouSprite : zhanSprite;
                    ui.portraitImg.sprite = RensarenMenuFeatureWindowsUI.GetPartyMemberPortrait(mem, ch);
                    ui.nameText.text = mem.name;
                    if (ui.levelText != null)
                        ui.levelText.text = $"Lv.{mem.level}";

                    ApplyQuickPartySlotProximityVisuals(ui, mem, isLeader);
                    PopulateQuickPartyMemberBuffIcons(ui, mem, showBuffStrip);
                }
            }

            // Unused slots are unbound as well as hidden, so no stale member reference survives a
            // member leaving.
            for (int i = used; i < _quickPartySlots.Length; i++)
            {
                _quickPartySlots[i].boundMember = null;
                _quickPartySlots[i].boundMemberName = null;
                _quickPartySlots[i].root.SetActive(false);
            }

            // The solo hint shows only when the panel is expanded and no other member got a slot.
            bool soloHintVisible = !_quickPartyCollapsed && used == 0;
            if (_quickPartySoloHintGo != null)
                _quickPartySoloHintGo.SetActive(soloHintVisible);

            if (_quickPartyRt != null)
            {
                // Height is 20 when collapsed, 46 with the solo hint, otherwise a 24px header, one
                // stride per row and 4px of padding; for example, two rows give 28 + 2 × stride.
                float h = _quickPartyCollapsed
                    ? 20f
                    : (soloHintVisible ? 46f : (24f + used * slotStride + 4f));
                _quickPartyRt.sizeDelta = new Vector2(158f, h);
            }
        }

        /// <summary>
        /// Fills the teammate's buff icon strip: the local player's active buffs while the member is nearby,
        /// plus class-typical support skills, plus a few active consumables. Entries that don't fit go into
        /// a final "+N" slot whose tooltip lists them.
        /// </summary>
        private void PopulateQuickPartyMemberBuffIcons(QuickPartySlotUi ui, RensarenMenuFeatureWindowsUI.RensarenPartyMemberInfo mem, bool showBuffs)
        {
            // When strips are turned off, the strip is hidden and returns early, so its icons keep
            // whatever the last populate left there.
            if (ui == null || ui.buffStripGo == null || ui.buffIcons == null) return;
            ui.buffStripGo.SetActive(showBuffs);
            if (!showBuffs) return;

            // Up to 14 entries are collected, but only 7 slots exist; the surplus goes into the
            // overflow marker.
            const int MaxIcons = 14;
            const int VisibleBuffSlots = 7;
            var entries = new System.Collections.Generic.List<(Sprite sprite, string title, string body, bool isItem)>(MaxIcons);

            // Entries are rejected when the list is full, when the sprite fails to load, or when
            // the title already exists; duplicates are detected by title, not by path.
            void AddIcon(string path, string title, string body, bool isItem)
            {
                if (entries.Count >= MaxIcons) return;
                Sprite sp = UiSp(path);
                if (sp == null) return;
                for (int k = 0; k < entries.Count; k++)
                    if (entries[k].title == title) return;
                entries.Add((sp, title, body, isItem));
            }

            RensarenPlayerStats ws = World?.Stats;
            // The local player's own active buffs are shown only while this member is near, and at
            // most 3 of them, since they are the first entries added. Buffs with no icon or 0.1s
            // or less remaining are skipped.
            if (ws != null && ws.ActiveBuffs != null && mem.isNear)
            {
                for (int bi = 0; bi < ws.ActiveBuffs.Count && entries.Count < 3; bi++)
                {
                    RensarenActiveBuff ab = ws.ActiveBuffs[bi];
                    if (ab == null || string.IsNullOrEmpty(ab.icon) || ab.remainingSec <= 0.1f) continue;
                    string n = ab.name ?? "Kỹ năng hỗ trợ";
                    float remMs = Mathf.Max(0f, ab.remainingSec);
                    // Times of a minute or more split into minutes and seconds; for example,
                    // 125.4s becomes "2p 5s", while 42.3s rounds up to "43s".
                    string timeStr = remMs >= 60f ? $"{Mathf.FloorToInt(remMs / 60f)}p {Mathf.FloorToInt(remMs % 60f)}s" : $"{Mathf.CeilToInt(remMs)}s";
                    // ".png" is appended unless the icon already ends in ".png" or ".ddj",
                    // compared case-insensitively.
                    AddIcon(ab.icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || ab.icon.EndsWith(".ddj", StringComparison.OrdinalIgnoreCase) ? ab.icon : ab.icon + ".png", n, "Kỹ năng Tổ đội đang kích hoạt\nThời gian còn lại: " + timeStr, false);
                }
            }

            // Role matching is by lowercase substring. For race 1, the first matching class branch
            // wins and unmatched roles get the last set.
            string lr = (mem.role ?? "").ToLowerInvariant();
            if (mem.race == 1)
            {
                if (lr.Contains("mục sư") || lr.Contains("cleric"))
                {
                    AddIcon("icon/skill/europe/cleric_recoverya_group_a.png", "Vòng Thánh Hồi Phục (Recovery Division)", "Kỹ năng Mục Sư: Liên tục hồi sinh lực cho đồng đội trong Tổ đội.", false);
                    AddIcon("icon/skill/europe/cleric_blessa_magical_a.png", "Phúc Lành Thánh Thần (Bless Spell)", "Kỹ năng Mục Sư: Tăng mạnh Phòng thủ Vật lý & Phép thuật.", false);
                    AddIcon("icon/skill/europe/cleric_blessa_int_a.png", "Thánh Thể (Holy Word)", "Kỹ năng Mục Sư: Kháng hiệu ứng dị trạng & tăng Trí tuệ.", false);
                }
                else if (lr.Contains("nhạc công") || lr.Contains("bard"))
                {
                    AddIcon("icon/skill/europe/bard_speedupa_attspeed_a.png", "Hành Khúc Tốc Độ (Moving March)", "Kỹ năng Nhạc Công: Tăng tốc độ di chuyển cho toàn Tổ đội.", false);
                    AddIcon("icon/skill/europe/bard_danacep_defense_a.png", "Khúc Hộ Vệ (Guard Tambour)", "Kỹ năng Nhạc Công: Hấp thụ sát thương Vật lý cho Tổ đội.", false);
                    AddIcon("icon/skill/europe/bard_danacep_mana_a.png", "Khúc Pháp Lực (Mana Tambour)", "Kỹ năng Nhạc Công: Giảm tiêu hao MP & tăng kháng Phép.", false);
                }
                else if (lr.Contains("pháp sư") || lr.Contains("wizard"))
                {
                    AddIcon("icon/skill/europe/wizard_eartha_area_a.png", "Thuẫn Địa (Earth Barrier)", "Kỹ năng Pháp Sư: Hấp thụ một phần sát thương nhận vào.", false);
                    AddIcon("icon/skill/europe/cleric_blessa_int_a.png", "Thánh Thể Trí Tuệ (Holy Word)", "Kỹ năng phụ trợ: Gia tăng sát thương Phép & kháng dị trạng.", false);
                }
                else
                {
                    AddIcon("icon/skill/europe/warrior_frenzya_defense_a.png", "Khiên Sắt (Iron Skin)", "Kỹ năng Chiến Binh: Tăng mạnh Phòng thủ Vật lý.", false);
                    AddIcon("icon/skill/europe/warrior_guarda_divide_a.png", "San Sẻ Sát Thương (Pain Quota)", "Kỹ năng Chiến Binh: San sẻ sát thương bảo vệ đồng đội.", false);
                }
            }
            else
            {
                // For other races the checks are independent, so a role matching both groups gets
                // both shields; the movement skill is added for every role.
                if (lr.Contains("băng") || lr.Contains("kiếm"))
                    AddIcon("icon/skill/china/cold_shield_a.png", "Hộ Thể Băng (Snow Shield)", "Nội công Băng: Hấp thụ sát thương bằng Nội lực (MP).", false);
                if (lr.Contains("hỏa") || lr.Contains("thương") || lr.Contains("đao"))
                {
                    AddIcon("icon/skill/china/fire_shield_a.png", "Hỏa Thuẫn (Fire Shield)", "Nội công Hỏa: Tăng phòng thủ & kháng hiệu ứng dị trạng.", false);
                    AddIcon("icon/skill/china/fire_ganggi_a.png", "Hỏa Khí Hộ Thể (Fire Protection)", "Nội công Hỏa: Tăng Phòng thủ Phép thuật.", false);
                }
                AddIcon("icon/skill/china/lightning_gyeonggong_a.png", "Thảo Thượng Phi (Grass Walk)", "Nội công Lôi: Tăng tốc độ di chuyển nhanh trên mọi địa hình.", false);
            }

            // A value derived from the name's hash decides which consumables show, so the same
            // member name picks the same mix while the hash stays the same. For example, 12 gives
            // the speed drug, the damage increase scroll and, at level 40 or above, the avatar; 5
            // gives only the absorb scroll after the premium item.
            int variantHash = Mathf.Abs((mem.name ?? "").GetHashCode());
            AddIcon("icon/item/etc/mall_premium_global_goldtime_plus.png", "Premium Gold Time Plus", "Vật phẩm kích hoạt: Tăng EXP +100%, SP +100%, STR/INT +10, Tỷ lệ rơi đồ +20%.", true);
            if (variantHash % 3 != 2)
                AddIcon("icon/item/etc/mall_move_speed_up_100.png", "Thuốc Tăng Tốc 100% (Speed Drug)", "Vật phẩm kích hoạt: Tăng +100% tốc độ di chuyển.", true);
            if (variantHash % 2 == 0)
                AddIcon("icon/item/etc/mall_damage_inc_20p_scroll.png", "Cuộn Tăng 20% Sát Thương", "Vật phẩm kích hoạt: Tăng +20% sát thương Vật lý & Phép thuật.", true);
            else
                AddIcon("icon/item/etc/mall_damage_abs_20p_scroll.png", "Cuộn Hấp Thụ 20% Sát Thương", "Vật phẩm kích hoạt: Giảm 20% sát thương nhận từ quái vật.", true);
            if (mem.level >= 40 && variantHash % 3 == 0)
                AddIcon("icon/item/avatar/mall_avatar_m_nasrun.png", "Ác Quỷ Giáng Thế (Nasrun)", "Vật phẩm đặc biệt: Tăng HP/MP +15% & Sát thương +20%.", true);

            // When the row is full, the last slot becomes a "+N" marker whose tooltip lists the remaining entries
            bool hasOverflow = entries.Count > VisibleBuffSlots;
            int visibIcons = hasOverflow ? VisibleBuffSlots - 1 : entries.Count;

            for (int j = 0; j < VisibleBuffSlots; j++)
            {
                bool isOverflow = hasOverflow && j == VisibleBuffSlots - 1;
                bool active = j < visibIcons || isOverflow;

                // Comparing activeSelf before SetActive avoids redundant activation changes on
                // every refresh.
                GameObject btf = ui.buffBorders[j] != null ? ui.buffBorders[j].gameObject : null;
                if (btf != null && btf.activeSelf != active) btf.SetActive(active);

                if (active)
                {
                    if (isOverflow)
                    {
                        if (ui.buffIcons[j] != null && ui.buffIcons[j].gameObject.activeSelf) ui.buffIcons[j].gameObject.SetActive(false);
                        // The marker slot hides its icon image and shows its "more" dots instead,
                        // so it has no sprite of its own.
                        if (ui.buffMoreDots != null && ui.buffMoreDots[j] != null && !ui.buffMoreDots[j].activeSelf) ui.buffMoreDots[j].SetActive(true);
                        ui.buffBorders[j].color = new Color(0.11f, 0.10f, 0.08f, 0.96f);
                        int remainingMore = entries.Count - visibIcons;
                        ui.buffTitles[j] = $"Còn +{remainingMore} kỹ năng & hiệu ứng khác";
                        var overflowList = new StringBuilder();
                        for (int l = visibIcons; l < entries.Count; l++)
                        {
                            // Overflow titles are bulleted and joined with newlines, with no
                            // trailing newline.
                            if (l > visibIcons) overflowList.Append('\n');
                            overflowList.Append("• ").Append(entries[l].title);
                        }
                        ui.buffBodies[j] = overflowList.ToString();
                    }
                    else
                    {
                        var e = entries[j];
                        if (ui.buffIcons[j] != null)
                        {
                            if (!ui.buffIcons[j].gameObject.activeSelf) ui.buffIcons[j].gameObject.SetActive(true);
                            ui.buffIcons[j].sprite = e.sprite;
                            // Icons are dimmed when the member is not near.
                            ui.buffIcons[j].color = mem.isNear ? Color.white : new Color(0.68f, 0.72f, 0.80f, 0.88f);
                        }
                        if (ui.buffMoreDots != null && ui.buffMoreDots[j] != null && ui.buffMoreDots[j].activeSelf) ui.buffMoreDots[j].SetActive(false);
                        // Border colour tells consumable items apart from skills.
                        ui.buffBorders[j].color = e.isItem ? new Color(0.08f, 0.18f, 0.24f, 0.94f) : new Color(0.16f, 0.13f, 0.08f, 0.94f);
                        ui.buffTitles[j] = e.title;
                        ui.buffBodies[j] = e.body;
                    }
                }
            }
        }
    }
}

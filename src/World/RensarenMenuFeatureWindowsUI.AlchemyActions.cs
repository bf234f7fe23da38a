/*
 * Builds the alchemy window's left rail of module buttons, animates its sprite-sheet effects each
 * frame, and runs a timed fuse that ends by carrying out one pending alchemy action.
 * BeginAlchemyFuse stores an action kind and sets _alchFusing. While the window is active, Update
 * adds frame time until progress reaches 1, then clears the flag and calls
 * ExecuteAlchemyActionNow. That method sends the kind to the matching world call, records the
 * outcome and coloured result text, starts the outcome effect and refreshes the windows. If the
 * window is hidden mid-fuse, Update clears _alchFusing and the pending action never runs. Two
 * helpers decide which items the window accepts and which elixir code an item uses.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.World;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Finds the window title by exact text match and puts a background plate behind the
        /// window's children. It then adds two medallion buttons, one per module, each with a hover
        /// tooltip. Slots 0 and 1 of _alchSideMedallionImgs and _alchSideMedallionModules are
        /// written, so both arrays need at least two entries.
        /// </summary>
        private void AttachAlchemyLeftSideRail(GameObject winGo)
        {
            if (winGo == null) return;
            
            // The true argument includes inactive children, so the title is found even while it is
            // hidden; the loop keeps the first exact match.
            var titleTexts = winGo.GetComponentsInChildren<Text>(true);
            for (int i = 0; i < titleTexts.Length; i++)
            {
                if (titleTexts[i] != null && string.Equals(titleTexts[i].text, "Giả Kim Thuật", StringComparison.Ordinal))
                {
                    _alchWinTitleText = titleTexts[i];
                    break;
                }
            }
            
            RectTransform side = _hud.MakeBox(winGo.transform, "AlchMenuBg", new Vector2(0, 1), new Vector2(0, 1), new Vector2(-16f, -56f), new Vector2(22f, 122f), Color.white, 1f, false);
            Image sideImg = side.GetComponent<Image>();
            sideImg.sprite = UiSp("interface/alchemy/alcm_menu_bg.png");
            sideImg.color = Color.white;
            sideImg.raycastTarget = false;
            // As the first sibling the plate draws under every other child, and with raycastTarget
            // off it never takes clicks meant for controls above it.
            side.SetAsFirstSibling();

            // Per button: mod is the module id stored in _alchModule on click, png is the idle
            // sprite, ddj goes to the button sprite-state setup, ay is the y offset from the
            // top-left anchor, and t and d are the tooltip title and body.
            var menus = new (int mod, string png, string ddj, float ay, string t, string d)[]
            {
                (0, "interface/alchemy/alcm_menu_button1.png", "interface/alchemy/alcm_menu_button1.ddj", -68f,  "Giả Kim Thuật", "Hệ thống Giả Kim Thuật gồm 4 thẻ:\n• Dỡ bỏ (Búa): Dùng Đơn dược trừ tà tách phụ phẩm quái thành 4 Nguyên Tố\n• Tháo rời (Mũi tên): Dùng Đơn dược phân ly để thu hồi Nguyên Tố và Đá cùng bậc\n• Sản xuất (Ngôi sao): Hợp Tấm Lót Bích Ngọc / Hồng Ngọc + 4 Nguyên Tố (hoặc Công thức)\n• Tăng cường (Luyện kim): Dùng Luyện Kim Dược, Bột May Mắn, Đá Luyện Kim, Đá Thuộc Tính, LKD Cao Cấp (+1/+2)"),
                (1, "interface/alchemy/alcm_menu_button2.png", "interface/alchemy/alcm_menu_button2.ddj", -112f, "Khảm Kim Thuật", "Hệ thống Khảm Kim Thuật: Tạo lỗ (tối đa 3 lỗ: 100%/75%/50% bằng Đá Khắc Lỗ), khảm Đá Khảm vào Vũ khí / Giáp trụ, và Xóa bỏ lỗ bằng Đơn dược khảm đá.")
            };

            for (int i = 0; i < menus.Length; i++)
            {
                var m = menus[i];
                RectTransform medRt = _hud.MakeBox(winGo.transform, $"AlchLeftBtn_{i}", new Vector2(0, 1), new Vector2(0, 1), new Vector2(-36f, m.ay), new Vector2(40f, 40f), Color.white, 1f, false);
                Image medImg = medRt.GetComponent<Image>();
                medImg.sprite = UiSp(m.png);
                medImg.preserveAspect = true;
                _alchSideMedallionImgs[i] = medImg;
                _alchSideMedallionModules[i] = m.mod;

                var btn = medRt.gameObject.AddComponent<Button>();
                btn.targetGraphic = medImg;
                RensarenUiFactory.ApplyButtonSpriteState(btn, m.ddj);
                // The click closure reads this local, so each button switches to its own module.
                int capMod = m.mod;
                btn.onClick.AddListener(() => {
                    // Clicks are ignored during a fuse, so the module cannot change under a
                    // pending action. A switch resets the picker, guide popup, confirm state and
                    // last result, so nothing from the previous module stays on screen.
                    if (_alchFusing) return;
                    RensarenAudioManager.Instance?.PlayUiClick();
                    _alchModule = capMod;
                    _alchPickerMode = 0;
                    _alchShowGuidePopup = false;
                    _alchConfirmActionKind = 0;
                    _alchLastOutcome = 0;
                    _alchLastResult = "";
                    RefreshAlchemy();
                });
                RensarenHudSimpleTooltip t = medRt.gameObject.AddComponent<RensarenHudSimpleTooltip>();
                string capTT = m.t;
                string capTD = m.d;
                // The tooltip gets getter delegates that always return the same captured strings.
                t.Configure(_hud, () => capTT, () => capTD, null);
            }
        }

        /// <summary>
        /// All timing uses unscaled time, so the animations and the fuse keep running when
        /// Time.timeScale is zero.
        /// </summary>
        private void Update()
        {
            if (_hud?.World?.PlayerCtrl != null &&
                _hud.World.PlayerCtrl.IsInPersonalStall &&
                _wins.TryGetValue("stall", out var stO) &&
                stO != null &&
                !stO.activeSelf)
            {
                // The stall window was hidden some other way while the booth was up.
                DeactivatePersonalStallVisual();
            }

            // A missing or inactive window ends any fuse without running its action;
            // _alchPendingActionKind stays set until the next BeginAlchemyFuse overwrites it.
            if (!_wins.TryGetValue("alchemy", out var win) || win == null || !win.activeSelf)
            {
                _alchFusing = false;
                return;
            }

            if (_alchAuraRaw != null && _alchAuraRaw.gameObject.activeSelf)
            {
                float speed = _alchFusing ? 18f : 8f;
                // The aura sheet is a 4×4 grid of 16 frames, looped at speed frames per second.
                // Example: at 8 fps and time 2.3 s, floor(18.4) = 18, and 18 % 16 = 2, so col 2,
                // rowTop 3 and uv (0.5, 0.75). The row is flipped because UV v starts at the
                // bottom, which puts frame 0 at the top left.
                float cyc = Mathf.FloorToInt(Time.unscaledTime * speed) % 16;
                int col = (int)(cyc % 4);
                int rowTop = 3 - (int)(cyc / 4);
                _alchAuraRaw.uvRect = new Rect(col * 0.25f, rowTop * 0.25f, 0.25f, 0.25f);

                // When idle, alpha pulses between 0.34 and 0.70; during a fuse it holds at 0.96.
                float alpha = _alchFusing ? 0.96f : (0.52f + 0.18f * Mathf.Sin(Time.unscaledTime * 3.5f));
                _alchAuraRaw.color = new Color(1f, 0.94f, 0.72f, alpha);
            }

            // The stuff images show only during a fuse, and each is shifted by si*3 frames so they
            // cycle out of step (image 1 runs three frames ahead of image 0).
            for (int si = 0; si < _alchStuffRaws.Count; si++)
            {
                RawImage ri = _alchStuffRaws[si];
                if (ri == null) continue;
                bool show = _alchFusing;
                if (ri.gameObject.activeSelf != show) ri.gameObject.SetActive(show);
                if (show)
                {
                    float cyc = Mathf.FloorToInt(Time.unscaledTime * 18f + si * 3) % 16;
                    int col = (int)(cyc % 4);
                    int rowTop = 3 - (int)(cyc / 4);
                    ri.uvRect = new Rect(col * 0.25f, rowTop * 0.25f, 0.25f, 0.25f);
                }
            }

            if (_alchOutcomeRaw != null)
            {
                // Visible only while a kind is set and its end time has not passed;
                // TriggerAlchemyOutcomeVfx with kind 0 sets the end to 0, which hides the effect
                // at once.
                bool active = _alchOutcomeVfxKind != 0 && Time.unscaledTime < _alchOutcomeVfxUntil;
                if (_alchOutcomeRaw.gameObject.activeSelf != active) _alchOutcomeRaw.gameObject.SetActive(active);
                if (active)
                {
                    // Progress runs from 0 to 1 over 1.15 s, the same span
                    // TriggerAlchemyOutcomeVfx sets, and the sheet plays once rather than looping.
                    float prog = Mathf.Clamp01((Time.unscaledTime - _alchOutcomeVfxStart) / 1.15f);
                    if (_alchOutcomeIsSocket)
                    {
                        int fullCols = 4;
                        int fullRows = 6;
                        // The socket sheet is 4 columns by 6 rows, 24 frames. The clamp holds
                        // frame 23 when prog is 1, since floor(24) = 24. Example: prog 0.5 gives
                        // step 12, so col 0 and rTop 5 - 3 = 2, and v = 2/6.
                        float cycSocket = Mathf.FloorToInt(prog * 24f);
                        int fStep = Mathf.Clamp((int)cycSocket, 0, fullCols * fullRows - 1);
                        int fCol = fStep % fullCols;
                        int rTop = (fullRows - 1) - (fStep / fullCols);
                        float vCell = 1f / fullRows; // = 0.16666667
                        _alchOutcomeRaw.uvRect = new Rect(fCol * 0.25f, rTop * vCell, 0.25f, vCell);
                    }
                    else
                    {
                        // The other outcome sheet is 4×4; clamping to 15 holds the last frame at
                        // the end.
                        int cyc = Mathf.Clamp(Mathf.FloorToInt(prog * 16f), 0, 15);
                        int oCol = cyc % 4;
                        int oRow = 3 - cyc / 4;
                        _alchOutcomeRaw.uvRect = new Rect(oCol * 0.25f, oRow * 0.25f, 0.25f, 0.25f);
                    }
                    // Fully opaque until 78% progress, then fades linearly to zero over the last
                    // 22%. Example: prog 0.89 gives 1 - 0.11/0.22 = 0.5.
                    float alpha = prog < 0.78f ? 1f : 1f - (prog - 0.78f) / 0.22f;
                    // A positive kind gets a warm tint; a negative kind, used for failures and
                    // stone removal, gets violet.
                    _alchOutcomeRaw.color = _alchOutcomeVfxKind > 0
                        ? new Color(1f, 0.96f, 0.78f, alpha)
                        : new Color(0.88f, 0.80f, 0.96f, alpha);
                }
            }

            if (_alchFusing)
            {
                _alchFuseElapsed += Time.unscaledDeltaTime;
                float prog = Mathf.Clamp01(_alchFuseElapsed / AlchFuseDuration);
                if (_alchProgressFill != null) _alchProgressFill.fillAmount = prog;
                
                // The flag is cleared before the action runs, so the action runs once and
                // RefreshAlchemy inside it sees the fuse as finished.
                if (prog >= 1f)
                {
                    _alchFusing = false;
                    ExecuteAlchemyActionNow();
                }
            }
        }

        /// <summary>
        /// outcomeKind is +1, -1 or 0 (none); isSocketFx picks the 4×6 socket sheet over the 4×4
        /// sheet.
        /// </summary>
        private void TriggerAlchemyOutcomeVfx(int outcomeKind, bool isSocketFx = false)
        {
            _alchOutcomeVfxKind = outcomeKind;
            _alchOutcomeIsSocket = isSocketFx;
            _alchOutcomeVfxStart = Time.unscaledTime;
            _alchOutcomeVfxUntil = outcomeKind != 0 ? Time.unscaledTime + 1.15f : 0f;
        }

        /// <summary>
        /// Clears the last result so the old message is gone during the fuse. The fuse button shows
        /// cancelLabel, and turning the aura on lets Update animate it at fuse speed.
        /// </summary>
        private void BeginAlchemyFuse(int actionKind, string cancelLabel = "Hủy bỏ")
        {
            _alchPendingActionKind = actionKind;
            _alchLastOutcome = 0;
            _alchLastResult = "";
            _alchFusing = true;
            _alchFuseElapsed = 0f;
            RensarenAudioManager.Instance?.PlayAlchemyUse();
            if (_alchProgressFill != null) _alchProgressFill.fillAmount = 0f;
            if (_alchFuseBtnLabel != null) _alchFuseBtnLabel.text = cancelLabel;
            if (_alchAuraRaw != null) _alchAuraRaw.gameObject.SetActive(true);
        }

        /// <summary>
        /// The pending kind is read and cleared first, so a repeat call does nothing beyond
        /// RefreshAlchemy. Kinds: 1 enhance, 2 disjoint a material, 3 dismantle, 4 manufacture from
        /// a tablet, 5 make a socket hole, 6 insert a socket stone, 7 remove a socket stone, 8
        /// awaken or class up. A failed call records outcome 0, shows the message as a toast and
        /// does not refresh the owner's windows.
        /// </summary>
        private void ExecuteAlchemyActionNow()
        {
            int act = _alchPendingActionKind;
            _alchPendingActionKind = 0;

            if (act == 1)
            {
                // Stone enhancing is used only when stone mode is on and a stone slot is picked;
                // otherwise the equipment is reinforced.
                if (_alchUseStoneMode && _alchStoneInvIdx >= 0)
                {
                    bool ok = _hud.World.TryAlchemyEnchantStone(_alchEquipInvIdx, _alchStoneInvIdx, out string msg);
                    if (ok)
                    {
                        // ok only means the attempt went ahead; whether the enchant took is read
                        // from the returned message text.
                        bool bs = msg.Contains("thành công", StringComparison.OrdinalIgnoreCase) || msg.Contains("THÀNH CÔNG");
                        _alchLastOutcome = bs ? 1 : -1;
                        TriggerAlchemyOutcomeVfx(bs ? 1 : -1, false);
                        _alchLastResult = bs ? "<color=#70ff94><b>" + msg + "</b></color>" : "<color=#ff7b73><b>" + msg + "</b></color>";
                        _hud.ShowToast(msg, true);
                        _owner.RefreshOpenWindows();
                    }
                    else
                    {
                        _alchLastOutcome = 0;
                        _alchLastResult = "<color=#ffd278>" + msg + "</color>";
                        _hud.ShowToast(msg, true);
                    }
                }
                else
                {
                    bool bAnyMod;
                    bool bPowderUsed;
                    bool ok = _hud.World.TryAlchemyReinforce(_alchEquipInvIdx, _alchUsePowder, _alchUseRatio100, out bAnyMod, out bPowderUsed, out string msg);
                    if (ok)
                    {
                        // Once powder is used, the equipment slot is cleared and kept empty.
                        if (bPowderUsed)
                        {
                            _alchEquipInvIdx = -1;
                            _alchKeepEquipSlotEmpty = true;
                        }
                        if (_alchUseRatio100)
                        {
                            // If no ratio-100 catalyst is left in the character data, the option
                            // is switched off so the next attempt does not ask for it.
                            bool hasCat = RensarenWorldManager.FindRatio100Catalyst(_hud.World.Stats?.CharData, out _, out _);
                            if (!hasCat) _alchUseRatio100 = false;
                        }
                        _alchLastOutcome = bAnyMod ? 1 : -1;
                        TriggerAlchemyOutcomeVfx(bAnyMod ? 1 : -1, false);
                        _alchLastResult = bAnyMod ? "<color=#70ff94><b>" + msg + "</b></color>" : "<color=#ff7b73><b>" + msg + "</b></color>";
                        _hud.ShowToast(msg, true);
                        _owner.RefreshOpenWindows();
                    }
                    else
                    {
                        _alchLastOutcome = 0;
                        _alchLastResult = "<color=#ffd278>" + msg + "</color>";
                        _hud.ShowToast(msg, true);
                    }
                }
            }
            else if (act == 2)
            {
                // _alchDisjointAllMode is passed on to the world call as given.
                bool ok = _hud.World.TryAlchemyDisjoint(_alchMatInvIdx, _alchDisjointAllMode, out string msg);
                if (ok)
                {
                    _alchLastOutcome = 1;
                    TriggerAlchemyOutcomeVfx(1, false);
                    _alchLastResult = "<color=#70ff94><b>" + msg + "</b></color>";
                    _hud.ShowToast(msg, true);
                    _owner.RefreshOpenWindows();
                }
                else
                {
                    _alchLastOutcome = 0;
                    _alchLastResult = "<color=#ffd278>" + msg + "</color>";
                    _hud.ShowToast(msg, true);
                }
            }
            else if (act == 3)
            {
                bool ok = _hud.World.TryAlchemyDismantle(_alchEquipInvIdx, out string msg);
                if (ok)
                {
                    // The dismantled item has left the inventory, so its index is dropped and the
                    // slot is kept empty.
                    _alchEquipInvIdx = -1;
                    _alchKeepEquipSlotEmpty = true;
                    _alchLastOutcome = 1;
                    TriggerAlchemyOutcomeVfx(1, false);
                    _alchLastResult = "<color=#c8a8ff><b>" + msg + "</b></color>";
                    _hud.ShowToast(msg, true);
                    _owner.RefreshOpenWindows();
                }
                else
                {
                    _alchLastOutcome = 0;
                    _alchLastResult = "<color=#ffd278>" + msg + "</color>";
                    _hud.ShowToast(msg, true);
                }
            }
            else if (act == 4)
            {
                bool ok = _hud.World.TryAlchemyManufacture(_alchTabletInvIdx, out bool bSuccess, out string msg);
                if (ok)
                {
                    _alchLastOutcome = bSuccess ? 1 : -1;
                    TriggerAlchemyOutcomeVfx(bSuccess ? 1 : -1, false);
                    _alchLastResult = bSuccess ? "<color=#70ff94><b>" + msg + "</b></color>" : "<color=#ff7b73><b>" + msg + "</b></color>";
                    _hud.ShowToast(msg, true);
                    _owner.RefreshOpenWindows();
                }
                else
                {
                    _alchLastOutcome = 0;
                    _alchLastResult = "<color=#ffd278>" + msg + "</color>";
                    _hud.ShowToast(msg, true);
                }
            }
            else if (act == 5)
            {
                // The last argument true plays the 4×6 socket animation, warm on success and
                // violet on failure.
                bool ok = _hud.World.TrySocketMakeHole(_alchEquipInvIdx, out bool bSuccess, out string msg);
                if (ok)
                {
                    _alchLastOutcome = bSuccess ? 1 : -1;
                    TriggerAlchemyOutcomeVfx(bSuccess ? 1 : -1, true);
                    _alchLastResult = bSuccess ? "<color=#70ff94><b>" + msg + "</b></color>" : "<color=#ff7b73><b>" + msg + "</b></color>";
                    _hud.ShowToast(msg, true);
                    _owner.RefreshOpenWindows();
                }
                else
                {
                    _alchLastOutcome = 0;
                    _alchLastResult = "<color=#ffd278>" + msg + "</color>";
                    _hud.ShowToast(msg, true);
                }
            }
            else if (act == 6)
            {
                bool ok = _hud.World.TrySocketInsertStone(_alchEquipInvIdx, _alchSocketStoneInvIdx, _alchSelectedSocketSlot, out string msg);
                if (ok)
                {
                    _alchLastOutcome = 1;
                    TriggerAlchemyOutcomeVfx(1, true);
                    _alchLastResult = "<color=#d89eff><b>" + msg + "</b></color>";
                    _hud.ShowToast(msg, true);
                    _owner.RefreshOpenWindows();
                }
                else
                {
                    _alchLastOutcome = 0;
                    _alchLastResult = "<color=#ffd278>" + msg + "</color>";
                    _hud.ShowToast(msg, true);
                }
            }
            else if (act == 7)
            {
                bool ok = _hud.World.TrySocketRemoveStone(_alchEquipInvIdx, _alchSelectedSocketSlot, out string msg);
                if (ok)
                {
                    _alchLastOutcome = 1;
                    // A successful removal records outcome 1 but plays the negative (violet)
                    // socket effect.
                    TriggerAlchemyOutcomeVfx(-1, true);
                    _alchLastResult = "<color=#ffd278><b>" + msg + "</b></color>";
                    _hud.ShowToast(msg, true);
                    _owner.RefreshOpenWindows();
                }
                else
                {
                    _alchLastOutcome = 0;
                    _alchLastResult = "<color=#ff7b73>" + msg + "</color>";
                    _hud.ShowToast(msg, true);
                }
            }
            else if (act == 8)
            {
                bool ok = _hud.World.TryAlchemyAwakenOrClassUp(_alchEquipInvIdx, _alchUpgradeStoneInvIdx, out bool bSuccess, out string msg);
                if (ok)
                {
                    _alchLastOutcome = bSuccess ? 1 : -1;
                    TriggerAlchemyOutcomeVfx(bSuccess ? 1 : -1, false);
                    _alchLastResult = bSuccess ? "<color=#70ff94><b>" + msg + "</b></color>" : "<color=#ff7b73><b>" + msg + "</b></color>";
                    _hud.ShowToast(msg, true);
                    _owner.RefreshOpenWindows();
                }
                else
                {
                    _alchLastOutcome = 0;
                    _alchLastResult = "<color=#ffd278>" + msg + "</color>";
                    _hud.ShowToast(msg, true);
                }
            }
            
            // Runs on every path, including an unknown or zero kind, so the window always redraws
            // after the action.
            RefreshAlchemy();
        }

        /// <summary>
        /// Excludes the consumable, alchemy, talisman and pet slots and every slot starting with
        /// avatar_, except avatar_spirit.
        /// </summary>
        private bool IsEquippableForAlchemy(RensarenGameItemDef def)
        {
            if (def == null) return false;
            return def.slot != "consumable" &&
                   def.slot != "alchemy" &&
                   def.slot != "talisman" &&
                   def.slot != "pet" &&
                   (!def.slot.StartsWith("avatar_") || def.slot == "avatar_spirit");
        }

        /// <summary>
        /// Tries in order: special handling for avatar_spirit, then an elixir found in the
        /// character's inventory, then a code built from the slot and degree.
        /// </summary>
        private string GetElixirCodeForEquip(RensarenGameItemDef def, RensarenSavedCharacter ch = null)
        {
            var db = RensarenWorldDatabase.Instance;
            if (def != null && def.slot == "avatar_spirit")
            {
                // An upgrade stone the character owns always wins. Otherwise the stone is returned
                // if the database defines it and the character has no accessory B recipe (or no
                // character is given); failing both, the accessory B recipe is returned.
                if (ch != null && CountItemByCode(ch, "ITEM_ETC_NASRUN_ARCHEMY_UPGRADE_STONE") > 0)
                {
                    return "ITEM_ETC_NASRUN_ARCHEMY_UPGRADE_STONE";
                }
                if (db.GetItemByCode("ITEM_ETC_NASRUN_ARCHEMY_UPGRADE_STONE") != null)
                {
                    if (ch == null || CountItemByCode(ch, "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ACCESSARY_B") == 0)
                    {
                        return "ITEM_ETC_NASRUN_ARCHEMY_UPGRADE_STONE";
                    }
                }
                return "ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_ACCESSARY_B";
            }

            // A null def or a degree of 0 or less counts as degree 1, and a null def counts as the
            // weapon slot.
            int targetDegree = def != null && def.degree > 0 ? def.degree : 1;
            string subslot = def != null ? def.slot : "weapon";

            if (ch != null)
            {
                RensarenGameItemDef _rec;
                int _recCount;
                // Returns the code of the elixir the inventory search picks, if it has a non-empty
                // code.
                RensarenWorldManager.FindElixirInInventory(ch, db, subslot, targetDegree, out _rec, out _recCount);
                if (_rec != null && !string.IsNullOrEmpty(_rec.code))
                    return _rec.code;
            }

            // Fallback: derived mapping — prefer cheap (B) single recipe; D12–15 ⇒ high enhancer (N)
            string sub = subslot == "weapon" ? "WE" : subslot == "shield" ? "SH" : (subslot == "ring" || subslot == "earring" || subslot == "necklace") ? "AC" : "AR";
            // Example: a shield of degree 13 gives ITEM_ETC_ARCHEMY_ENHANCER_SH_13_N; the clamp
            // turns a degree above 15 into 15.
            if (targetDegree >= 12)
                return $"ITEM_ETC_ARCHEMY_ENHANCER_{sub}_{Mathf.Clamp(targetDegree, 12, 15)}_N";

            string wherePart = subslot == "weapon" ? "WEAPON" : subslot == "shield" ? "SHIELD" : (subslot == "ring" || subslot == "earring" || subslot == "necklace") ? "ACCESSARY" : "ARMOR";
            
            // Degrees 8 to 11 use a two-digit level recipe, so an armor piece of degree 9 gives
            // ..._ARMOR_09; degrees below 8 fall through to the B recipe.
            if (targetDegree >= 8 && targetDegree <= 11)
            {
                return $"ITEM_ETC_ARCHEMY_LEVEL_REINFORCE_RECIPE_{wherePart}_{targetDegree:00}";
            }
            return $"ITEM_ETC_ARCHEMY_REINFORCE_RECIPE_{wherePart}_B";
        }
    }
}

/*
 * Turns each frame's keyboard and mouse input into player actions in the world. HandleHotkeys
 * checks the current keyboard against bindings named in RensarenKeybindStore and against fixed
 * keys, then calls the world manager, its HUD, the player's stats and the companion controller.
 * HandleMouseInteraction decides what lies under the cursor in a fixed order: UI, loot found on
 * screen, gate nameplates, and then a 3D raycast sorted by distance. It sets the cursor mode and
 * the hovered loot, and a click picks up loot, talks to an NPC or gate, selects or attacks a
 * monster, or walks. The targeting helpers share SelectedMonster and _autoAttackTarget with the
 * rest of the partial class, and every distance check in them ignores height.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using RENSAREN.Core;
using RENSAREN.Outer;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>
        /// Each check is independent, so several keys pressed in the same frame are all handled in
        /// the order written. Only the returns in the Enter and Escape branches cut off the checks
        /// that follow them.
        /// </summary>
        private void HandleHotkeys(RensarenWorldManager wm)
        {
            // Block game hotkeys while rebinding a key in the System window.
            if (RensarenWorldWindowsUI.IsRebindingKey) return;

            var kb = Keyboard.current;
            // With no keyboard device there is nothing to poll, so the method exits before any
            // binding lookup.
            if (kb == null) return;

            // Khi người dùng đang focus gõ Chat, chặn toàn bộ các phím tắt gameplay 
            if (UnityEngine.EventSystems.EventSystem.current != null &&
                UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null &&
                UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<UnityEngine.UI.InputField>() != null)
            {
                // A focused InputField means the player is typing, and letters typed into chat
                // would otherwise also fire their gameplay bindings.
                return;
            }

            // The binding name also serves as the window id passed to ToggleWindow. The
            // null-conditional skips the call when no HUD exists.
            if (RensarenKeybindStore.WasPressed(kb, "char")) wm.Hud?.ToggleWindow("char");
            if (RensarenKeybindStore.WasPressed(kb, "inv")) wm.Hud?.ToggleWindow("inv");
            if (RensarenKeybindStore.WasPressed(kb, "skill")) wm.Hud?.ToggleWindow("skill");
            if (RensarenKeybindStore.WasPressed(kb, "quest")) wm.Hud?.ToggleWindow("quest");
            if (RensarenKeybindStore.WasPressed(kb, "map")) wm.Hud?.ToggleWindow("map");
            if (RensarenKeybindStore.WasPressed(kb, "action")) wm.Hud?.ToggleWindow("action");
            if (RensarenKeybindStore.WasPressed(kb, "ptm")) wm.Hud?.ToggleWindow("ptm");
            if (RensarenKeybindStore.WasPressed(kb, "alchemy")) wm.Hud?.ToggleWindow("alchemy");
            if (RensarenKeybindStore.WasPressed(kb, "guild")) wm.Hud?.ToggleWindow("guild");
            if (RensarenKeybindStore.WasPressed(kb, "academy")) wm.Hud?.ToggleWindow("academy");
            if (RensarenKeybindStore.WasPressed(kb, "party")) wm.Hud?.ToggleWindow("party");
            if (RensarenKeybindStore.WasPressed(kb, "stallnet")) wm.Hud?.ToggleWindow("stallnet");
            if (RensarenKeybindStore.WasPressed(kb, "job")) wm.Hud?.ToggleWindow("job");

            // Debugging teleport shortcut to the nearest monster cluster
            if (RensarenKeybindStore.WasPressed(kb, "warp_mob")) wm.TeleportToNearestMobCluster(true, true);

            // Weapon quick slots 1-4 (F1-F4) — equip weapon from inventory / equipped slots
            if (kb.f1Key.wasPressedThisFrame) wm.UseWeaponQuickSlot(0);
            // F1–F4 are read directly from the keyboard instead of through the keybind store, so
            // rebinding cannot move them. They map to weapon slots 0–3.
            if (kb.f2Key.wasPressedThisFrame) wm.UseWeaponQuickSlot(1);
            if (kb.f3Key.wasPressedThisFrame) wm.UseWeaponQuickSlot(2);
            if (kb.f4Key.wasPressedThisFrame) wm.UseWeaponQuickSlot(3);
            if (kb.f7Key.wasPressedThisFrame) wm.Stats?.DebugTriggerLevelUp();
            if (RensarenKeybindStore.WasPressed(kb, "boss40")) wm.TeleportToUniqueBoss(40, true);
            if (RensarenKeybindStore.WasPressed(kb, "boss60")) wm.TeleportToUniqueBoss(60, true);

            // Mall toggle shortcut
            if (RensarenKeybindStore.WasPressed(kb, "mall")) wm.Hud?.ToggleWindow("mall");

            // The target key only selects a monster, within the 380 default radius. The attack key
            // goes through TryTargetNearestAndAttack, which uses its own 260 default radius.
            if (RensarenKeybindStore.WasPressed(kb, "target")) SelectNearestMonster();
            if (RensarenKeybindStore.WasPressed(kb, "attack")) TargetNearestAndAttack();
            
            if (RensarenKeybindStore.WasPressed(kb, "walk"))
            {
                Stats.IsWalkMode = !Stats.IsWalkMode;
                // The toast reflects the value just toggled: walk mode shows the walking text, and
                // run mode shows the running text.
                wm.Hud?.ShowToast(Stats.IsWalkMode ? "Chế độ Đi bộ" : "Chế độ Chạy", true);
            }

            if (RensarenKeybindStore.WasPressed(kb, "sit")) ToggleSit();

            // Nhặt đồ gần nhất (PickUp)
            if (RensarenKeybindStore.WasPressed(kb, "pickup"))
            {
                wm.PickupNearestLoot(140f);
            }

            if (RensarenKeybindStore.WasPressed(kb, "nasrun")) wm.TryToggleNasrunAwakening();

            // Enter or numpad Enter focuses the chat input and returns. None of the later keys
            // (pet, Delete, PageDown, Home, PageUp, berserk, Escape, quick slots) are read in that
            // frame.
            if (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame)
            {
                wm.Hud?.FocusChatInput(true);
                return;
            }

            // Bật tắt bảng quản lý Thú cưng & Cưỡi
            if (RensarenKeybindStore.WasPressed(kb, "pet")) wm.Hud?.ToggleWindow("pet");

            // Thú cưng chiến đấu — Delete = follow / hold
            if (kb.deleteKey.wasPressedThisFrame && wm.CompanionCtrl != null && wm.CompanionCtrl.HasSummonedPet)
            {
                // When no HUD exists, 0 is passed as the HUD pet id.
                int hudPetId = wm.Hud != null ? wm.Hud.SelectedCosHudItemId : 0;
                wm.CompanionCtrl.TogglePetFollowHold(hudPetId);
                wm.Hud?.Windows?.RefreshOpenWindows();
            }

            // Toggle Attack Pet Aggressiveness (PageDown)
            if (kb.pageDownKey.wasPressedThisFrame)
            {
                if (Stats?.CharData != null && Stats.CharData.activeAttackPetItemId > 0)
                {
                    // The flag is only flipped while an attack pet item id above 0 is set. The new
                    // value is saved at once, so it persists without any other save point.
                    Stats.CharData.petAggressive = !Stats.CharData.petAggressive;
                    RensarenSaveProfileStore.Save();
                    wm.Hud?.ShowToast(Stats.CharData.petAggressive ? "Thú chiến đấu: Chế độ Chủ động (PgDn)" : "Thú chiến đấu: Chế độ Phòng thủ (PgDn)", true);
                    // Both the COS HUD and any open windows are refreshed so they show the new
                    // mode.
                    wm.Hud?.RefreshCosHud();
                    wm.Hud?.Windows?.RefreshOpenWindows();
                }
            }

            // Trao đổi Réo gọi thú cưỡi (Home)
            if (kb.homeKey.wasPressedThisFrame)
            {
                if (Stats?.CharData != null && Stats.CharData.activeMountItemId > 0)
                {
                    // Home only uses the active mount id. Nothing happens if that id is 0 or if
                    // the database returns no item for it.
                    var mountDef = RensarenWorldDatabase.Instance.GetItem(Stats.CharData.activeMountItemId);
                    if (mountDef != null)
                    {
                        wm.ToggleSummonPetOrMount(mountDef);
                        wm.Hud?.Windows?.RefreshOpenWindows();
                    }
                }
            }

            // Trao đổi Réo gọi thú cưng nhanh thông minh (PageUp, ưu tiên đang chọn trên HUD)
            if (kb.pageUpKey.wasPressedThisFrame)
            {
                if (Stats?.CharData != null)
                {
                    // The chosen id comes from the first positive value among: the HUD selection,
                    // the attack pet, the grab pet, then the mount. For example, HUD 0, attack pet
                    // 0 and grab pet 17 give 17. If all four are 0, smartId is 0 and the check
                    // below skips the call.
                    int smartId = (wm.Hud != null && wm.Hud.SelectedCosHudItemId > 0) ? wm.Hud.SelectedCosHudItemId :
                                  (Stats.CharData.activeAttackPetItemId > 0) ? Stats.CharData.activeAttackPetItemId :
                                  (Stats.CharData.activeGrabPetItemId > 0) ? Stats.CharData.activeGrabPetItemId :
                                  Stats.CharData.activeMountItemId;

                    if (smartId > 0)
                    {
                        var def = RensarenWorldDatabase.Instance.GetItem(smartId);
                        if (def != null)
                        {
                            wm.ToggleSummonPetOrMount(def);
                            wm.Hud?.Windows?.RefreshOpenWindows();
                        }
                    }
                }
            }

            // Berserk trigger
            if (RensarenKeybindStore.WasPressed(kb, "berserk"))
            {
                // A success toast appears when activation succeeds. The shortfall toast appears
                // only when berserk is not already active, so pressing the key during berserk
                // shows nothing.
                if (Stats.TryActivateBerserk())
                {
                    wm.Hud?.ShowToast(Stats.GetBerserkActivateToast(), true);
                }
                else if (!Stats.IsBerserkActive)
                {
                    wm.Hud?.ShowToast($"Cần đủ 5 Cầu Cuồng Nộ ({Stats.CharData.berserkPoints}/500)!", true);
                }
            }

            // Escape: đóng UI trên đầu (ưu tiên hơn hủy target).
            if (kb.escapeKey.wasPressedThisFrame)
            {
                // Escape does exactly one thing per press, in priority order: close the top HUD
                // window, else clear the current monster or NPC target, else toggle the system
                // window.
                if (wm.Hud != null && wm.Hud.CloseTopWindowIfAny()) return;
                if (SelectedMonster != null || SelectedNpc != null) { ClearTarget(); return; }
                wm.Hud?.ToggleWindow("system");
            }

            // Quick slots 1–0, -, = (+ page offset)
            int pageOffset = wm.Hud != null ? wm.Hud.CurrentQuickPage * 12 : 0;
            // Quick slots are paged in blocks of 12. On page 2, the key 1 uses slot 24 and the
            // equals key uses slot 35.
            if (kb.digit1Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 0);
            if (kb.digit2Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 1);
            if (kb.digit3Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 2);
            if (kb.digit4Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 3);
            if (kb.digit5Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 4);
            if (kb.digit6Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 5);
            if (kb.digit7Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 6);
            if (kb.digit8Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 7);
            if (kb.digit9Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 8);
            if (kb.digit0Key.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 9);
            if (kb.minusKey.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 10);
            if (kb.equalsKey.wasPressedThisFrame) wm.UseQuickSlot(pageOffset + 11);
        }

        /// <summary>
        /// Ignored while the stats are missing, while the player is dead, or while BlockIfInStall
        /// reports true.
        /// </summary>
        public void ToggleSit()
        {
            if (Stats == null || Stats.IsDead) return;
            if (BlockIfInStall()) return;
            
            Stats.IsSitting = !Stats.IsSitting;
            if (Stats.IsSitting)
            {
                // Sitting down cancels movement and auto-attack. Standing up restores neither, so
                // the player stays idle until given a new order.
                CancelMovement();
                _autoAttackTarget = null; // Ngắt đòn đánh tự động khi ngồi thiền
            }

            // The animation and voice key off the new IsSitting value: "sit" for both when sitting
            // down, "idle" and "stand" when getting up.
            Assembler?.PlayActionState(Stats.IsSitting ? "sit" : "idle", Stats.CharData.weaponId, true, -1f);
            RensarenAudioManager.Instance?.PlayCharVoice(Stats.CharData.charRefId, Stats.CharData.race, Stats.CharData.gender, Stats.IsSitting ? "sit" : "stand", false, 0.82f);
        }

        /// <summary>
        /// Ranks candidates by horizontal distance from the player. When an anchor is given, the
        /// radius filters mobs around the anchor instead of around the player.
        /// </summary>
        public void SelectNearestMonster(float searchRadius = 380f, Vector3? anchorCenter = null)
        {
            var wm = RensarenWorldManager.Instance;
            if (wm == null) return;

            // With an anchor, the radius is already enforced by the anchor filter below. Each best
            // distance therefore starts at float.MaxValue, so any mob that passes the filter can
            // win, however far it is from the player.
            float startDist = anchorCenter.HasValue ? float.MaxValue : searchRadius;
            RensarenMonsterAI bestEngaged = null;
            float bestDistEngaged = startDist;
            RensarenMonsterAI bestCombatPillarWhenWhitelist = null;
            float distBestWhitelistPillar = startDist;
            RensarenMonsterAI bestAny = null;
            float bestDist = startDist;

            // The pillar and boss whitelist only applies while combat assist is active and the
            // character's autoHuntAttackPillars flag is set.
            bool wantPillarWhitelist = IsCombatAssistActive && Stats?.CharData != null && Stats.CharData.autoHuntAttackPillars;

            foreach (var mob in wm.ActiveMobs)
            {
                // Dead, allied job NPC, inactive, returning and safe-zone mobs are never
                // candidates in any of the three groups.
                if (mob == null || mob.IsDead || mob.IsAlliedJobNpc || !mob.gameObject.activeInHierarchy) continue;
                if (mob.IsReturning) continue;

                if (wm.CurrentCity != null &&
                    RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, mob.transform.position))
                    continue;

                if (anchorCenter.HasValue && HorizontalDist(anchorCenter.Value, mob.transform.position) > searchRadius)
                    continue;

                // Distance is always measured from the player, even when an anchor decided which
                // mobs are eligible.
                float dist = HorizontalDist(transform.position, mob.transform.position);

                if (wantPillarWhitelist)
                {
                    // Whitelist matches are unique bosses and mobs whose Def.code contains PILLAR
                    // or DIMENSION, ignoring case. A null code is treated as empty, so it never
                    // matches.
                    bool isWhitelistTarget = mob.IsUniqueBoss
                        || (mob.Def != null && ((mob.Def.code ?? "").IndexOf("PILLAR", System.StringComparison.OrdinalIgnoreCase) >= 0
                            || (mob.Def.code ?? "").IndexOf("DIMENSION", System.StringComparison.OrdinalIgnoreCase) >= 0));
                    if (isWhitelistTarget && dist < distBestWhitelistPillar)
                    {
                        distBestWhitelistPillar = dist;
                        bestCombatPillarWhenWhitelist = mob;
                    }
                }

                // One mob can be the current best in all three groups at once. The groups are
                // ranked only after the loop ends.
                if (mob.IsEngaged && dist < bestDistEngaged)
                {
                    bestDistEngaged = dist;
                    bestEngaged = mob;
                }

                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestAny = mob;
                }
            }

            // The order of priority is a boss, pillar or dimension mob when the whitelist is
            // wanted, then the nearest engaged mob, then the nearest mob of any kind. Without an
            // anchor, each best distance starts at searchRadius, so a mob only counts when it is
            // strictly inside the radius.
            RensarenMonsterAI target = bestCombatPillarWhenWhitelist != null ? bestCombatPillarWhenWhitelist
                : bestEngaged != null ? bestEngaged : bestAny;
            // If no mob qualifies, the selection is left as it was.
            if (target != null)
                SelectMonster(target);
        }

        /// <summary>
        /// Same as TryTargetNearestAndAttack, but the success flag is dropped.
        /// </summary>
        public void TargetNearestAndAttack(float searchRadius = 260f, Vector3? anchorCenter = null)
        {
            TryTargetNearestAndAttack(searchRadius, anchorCenter);
        }

        /// <summary>
        /// Keeps the current target if it is still valid, otherwise picks a new one. It then sets
        /// the auto-attack target and returns true only when a live, active monster ends up
        /// selected.
        /// </summary>
        public bool TryTargetNearestAndAttack(float searchRadius = 260f, Vector3? anchorCenter = null)
        {
            if (Stats != null && Stats.IsDead) return false;

            var wm = RensarenWorldManager.Instance;

            // The current target is kept only if it is alive, active, not returning, outside any
            // safe zone and within the radius. The radius is measured from the anchor when one is
            // given, else from the player. This check uses <= while the fresh search uses strict
            // <.
            bool sameTarget = SelectedMonster != null && !SelectedMonster.IsDead && SelectedMonster.gameObject.activeInHierarchy &&
                              !SelectedMonster.IsReturning && (wm?.CurrentCity == null ||
                               !RensarenWorldDatabase.IsInsideSafeZone(wm.CurrentCity, SelectedMonster.transform.position)) &&
                              (!anchorCenter.HasValue ||
                               HorizontalDist(anchorCenter.Value, SelectedMonster.transform.position) <= searchRadius) &&
                              (anchorCenter.HasValue ||
                               HorizontalDist(transform.position, SelectedMonster.transform.position) <= searchRadius);
            if (!sameTarget)
            {
                // The target is cleared before searching. If the search finds nothing,
                // SelectedMonster stays null and the method returns false.
                ClearTarget();
                SelectNearestMonster(searchRadius, anchorCenter);
            }

            if (SelectedMonster != null && !SelectedMonster.IsDead && SelectedMonster.gameObject.activeInHierarchy)
            {
                _autoAttackTarget = SelectedMonster;
                // With combat assist active, no attack is fired here; only an auto-patrol walk is
                // cancelled. Without assist, one normal attack is fired at once.
                if (IsCombatAssistActive)
                {
                    if (_isAutoPatrolWalk)
                        CancelMovement();
                }
                else
                {
                    Combat?.TryNormalAttack(SelectedMonster);
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Distance on the XZ plane only. For example, (0,0,0) and (3,50,4) give 5, whatever the
        /// height gap.
        /// </summary>
        private static float HorizontalDist(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Opens the interaction at once when close enough: 135 for a gate, 42 for other NPCs.
        /// Otherwise the player walks over and the interaction opens on arrival.
        /// </summary>
        public void InteractWithNpcOrGate(RensarenWorldManager wm, RensarenNpcInteractable npc)
        {
            if (wm == null || npc == null) return;

            SelectNpc(npc);

            Vector3 npcPos = npc.transform.position;
            float openRange = npc.IsTeleportGate ? 135f : 42f;
            float stopDist = npc.IsTeleportGate ? 95f : 28f;

            if (HorizontalDist(transform.position, npcPos) <= openRange)
            {
                CancelMovement();
                wm.OpenNpcInteraction(npc);
                return;
            }

            // For a gate, the player aims 52 units out from the gate on their own side, snapped by
            // FindSafeFlatGroundNear, and stops 52 from that point. When the player is almost
            // directly over the gate (squared offset of 1 or less), Vector3.back is used as the
            // direction.
            Vector3 approachAim = npcPos;
            if (npc.IsTeleportGate)
            {
                Vector3 dirFromGate = transform.position - npcPos;
                dirFromGate.y = 0f;
                Vector3 n = dirFromGate.sqrMagnitude > 1f ? dirFromGate.normalized : Vector3.back;
                approachAim = wm.FindSafeFlatGroundNear(npcPos + n * 52f, 56f, true, true);
                stopDist = 52f;
            }

            ApproachTarget(approachAim, stopDist, () =>
            {
                // The callback runs later, so the NPC is checked again. A destroyed Unity object
                // compares equal to null here.
                if (npc != null) wm.OpenNpcInteraction(npc);
            });
            _approachTargetNpc = npc;
        }

        /// <summary>Teisha dùng collider cột không khớp nameplate — ray có thể thấy mặt cột, sphere đúng chân.</summary>
        private static RensarenNpcInteractable FindTeleportGateNearWorldPoint(RensarenWorldManager wm, Vector3 worldPt, float maxHoriz = 64f)
        {
            if (wm == null) return null;
            // The search works in squared distances to avoid square roots. For example, a hit 30
            // and 40 units off on X and Z gives 2500, which is within 64², or 4096.
            float bestSq = maxHoriz * maxHoriz;
            RensarenNpcInteractable best = null;
            for (int i = 0; i < wm.ActiveNpcs.Count; i++)
            {
                var n = wm.ActiveNpcs[i];
                if (n == null || !n.IsTeleportGate) continue;
                Vector3 p = n.transform.position;
                float yDiff = worldPt.y - p.y;
                // The point may be at most 16 units below the gate origin or 98 above it. Hits
                // outside that band are ignored whatever their horizontal distance.
                if (yDiff < -16f || yDiff > 98f) continue;
                float dx = worldPt.x - p.x;
                float dz = worldPt.z - p.z;
                float sq = dx * dx + dz * dz;
                // Because the comparison is <=, a later gate at exactly the same distance replaces
                // an earlier one.
                if (sq <= bestSq)
                {
                    bestSq = sq;
                    best = n;
                }
            }

            return best;
        }

        /// <summary>
        /// Considers every active NPC, gates included, and requires a distance strictly below the
        /// radius. If none qualifies, a toast is shown instead.
        /// </summary>
        public void InteractNearestNpc(float searchRadius = 135f)
        {
            var wm = RensarenWorldManager.Instance;
            if (wm == null) return;
            RensarenNpcInteractable nearest = null;
            float best = searchRadius;
            foreach (var n in wm.ActiveNpcs)
            {
                if (n == null) continue;
                float d = HorizontalDist(transform.position, n.transform.position);
                if (d < best) { best = d; nearest = n; }
            }

            if (nearest == null)
            {
                wm.Hud?.ShowToast("Không có NPC nào ở gần.", true);
                return;
            }

            InteractWithNpcOrGate(wm, nearest);
        }

        /// <summary>
        /// Only one drop is highlighted at a time. The previous drop is cleared before the next is
        /// set, and passing the same drop again does nothing.
        /// </summary>
        private void SetHoveredLoot(RensarenWorldLootDrop next)
        {
            if (_hoveredLootDrop == next) return;
            if (_hoveredLootDrop != null)
                _hoveredLootDrop.SetHovered(false);
            _hoveredLootDrop = next;
            if (_hoveredLootDrop != null)
                _hoveredLootDrop.SetHovered(true);
        }

        private void HandleMouseInteraction(RensarenWorldManager wm)
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            // Releasing the left button ends drag-steering. It resumes only after a new click on
            // walkable ground.
            if (!mouse.leftButton.isPressed)
                _mouseSteerHeld = false;

            // While mouse is over any UI (inventory/skill/char window…), never retarget a monster in the 3D scene.
            if (UnityEngine.EventSystems.EventSystem.current != null &&
                UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject())
            {
                // The hover highlight is cleared and the cursor reset, so no world highlight stays
                // visible while the pointer is over UI.
                SetHoveredLoot(null);
                RensarenGameFlowManager.SetCursorMode("normal");
                return;
            }

            Vector2 mousePos = mouse.position.ReadValue();
            // Loot is found in screen space before any raycast, so a visible drop wins over
            // anything under it in 3D.
            var lootHit = RensarenWorldLootDrop.FindDropAtScreenPos(mousePos);
            if (lootHit != null && !lootHit.IsPickedUp)
            {
                SetHoveredLoot(lootHit);
                RensarenGameFlowManager.SetCursorMode("hand");
                if (mouse.leftButton.wasPressedThisFrame)
                    RequestPickupLoot(lootHit);
                return;
            }

            // Gate nameplates are checked next, also in screen space, before the 3D scene is
            // considered.
            var gateHit = RensarenNpcInteractable.FindGateByNameplateAtScreenPos(mousePos);
            if (gateHit != null)
            {
                SetHoveredLoot(null);
                RensarenGameFlowManager.SetCursorMode("talk");
                if (mouse.leftButton.wasPressedThisFrame)
                    InteractWithNpcOrGate(wm, gateHit);
                return;
            }

            var cameraCtrl = RensarenGameFlowManager.Instance?.CameraCtrl;
            Camera cam = cameraCtrl?.UnityCamera;
            if (cam == null) return;

            Ray ray = cam.ScreenPointToRay(mousePos);
            // RaycastAll does not return hits in distance order, which is why they are sorted just
            // below.
            var hits = Physics.RaycastAll(ray, 900f);
            if (hits == null || hits.Length == 0)
            {
                SetHoveredLoot(null);
                RensarenGameFlowManager.SetCursorMode("normal");
                return;
            }
            System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            string hoverCursor = "normal";
            RensarenWorldLootDrop hoverLoot = null;
            foreach (var h in hits)
            {
                // Trigger colliders and the player's own colliders are skipped in both the hover
                // and the click loops.
                if (h.collider == null || h.collider.isTrigger || h.collider.transform.IsChildOf(transform)) continue;
                var dropH = h.collider.GetComponentInParent<RensarenWorldLootDrop>();
                if (dropH != null && !dropH.IsPickedUp)
                {
                    hoverCursor = "hand";
                    hoverLoot = dropH;
                    break;
                }
                if (h.collider.GetComponentInParent<RensarenNpcInteractable>() != null)
                {
                    hoverCursor = "talk";
                    break;
                }
                var mh = h.collider.GetComponentInParent<RensarenMonsterAI>();
                if (mh != null && !mh.IsDead)
                {
                    hoverCursor = "attack";
                    break;
                }

                // Teisha: collider gate có thể là cột gần nameplate nhưng đứng chân → ray đụng đất trước → hover thành "Move".
                if (!h.collider.name.StartsWith("Region_", System.StringComparison.Ordinal))
                {
                    // Colliders named with the Region_ prefix are excluded. Any other hit point
                    // within 62 units of a gate counts as hovering that gate.
                    var tpNear = FindTeleportGateNearWorldPoint(wm, h.point, 62f);
                    if (tpNear != null)
                    {
                        hoverCursor = "talk";
                        break;
                    }
                }

                // A surface whose normal has a y of 0.35 or more counts as ground. Steeper hits,
                // such as walls, fall through to the next hit. If no hit matches, the cursor stays
                // "normal".
                if (h.normal.y >= 0.35f)
                {
                    hoverCursor = "move";
                    break;
                }
            }
            SetHoveredLoot(hoverLoot);
            RensarenGameFlowManager.SetCursorMode(hoverCursor);

            // Drag-steering applies only to a button held from an earlier frame, after a click
            // that started a walk. The destination is updated only when the new point is more than
            // 2 units away. The return keeps the click handling from running.
            if (_mouseSteerHeld && mouse.leftButton.isPressed && !mouse.leftButton.wasPressedThisFrame)
            {
                if (TryFindWalkableHit(ray, hits, out Vector3 drag) &&
                    Vector3.Distance(drag, transform.position) > 2f)
                {
                    SetMoveDestination(drag);
                }
                return;
            }

            if (!mouse.leftButton.wasPressedThisFrame) return;

            // The first hit that matches decides the click, checked in this order: loot, NPC, live
            // monster, point near a gate. Unlike the hover loop, ground and walls do not end this
            // loop.
            foreach (var hit in hits)
            {
                if (hit.collider == null || hit.collider.isTrigger || hit.collider.transform.IsChildOf(transform)) continue;
                var loot = hit.collider.GetComponentInParent<RensarenWorldLootDrop>();
                if (loot != null && !loot.IsPickedUp)
                {
                    RequestPickupLoot(loot);
                    return;
                }
                var npc = hit.collider.GetComponentInParent<RensarenNpcInteractable>();
                if (npc != null) { InteractWithNpcOrGate(wm, npc); return; }
                var mob = hit.collider.GetComponentInParent<RensarenMonsterAI>();
                if (mob != null && !mob.IsDead)
                {
                    // Clicking the monster that is already selected, or any monster within 130
                    // units, also attacks it at once. A farther monster that was not selected is
                    // only selected.
                    bool wasSelected = SelectedMonster == mob;
                    SelectMonster(mob);
                    // Một lần chạm quái / click: chọn mục tiêu + đòn ngay nếu đã ở vùng đánh (đòn sau vẫn là thủ công hoặc dạt vào đánh).
                    if (wasSelected || Vector3.Distance(transform.position, mob.transform.position) <= 130f)
                    {
                        _autoAttackTarget = mob;
                        Combat?.TryNormalAttack(mob);
                    }
                    return;
                }
                // Phủ đề "NPC ảo ở khẩu địa giới" (TeishaCasino): nếu tia bắn ra trước, nhưng điểm đất ở gần cột gate → tương tác.
                if (!hit.collider.name.StartsWith("Region_", System.StringComparison.Ordinal))
                {
                    var tpNear = FindTeleportGateNearWorldPoint(wm, hit.point, 62f);
                    if (tpNear != null)
                    {
                        InteractWithNpcOrGate(wm, tpNear);
                        return;
                    }
                }
            }

            // Reached only when no object was clicked. Walking sets _mouseSteerHeld, so holding
            // the button keeps steering in the frames that follow.
            if (TryFindWalkableHit(ray, hits, out Vector3 walkPoint))
            {
                _mouseSteerHeld = true;
                SetMoveDestination(walkPoint);
                RensarenVfxPlayer.SpawnMoveIndicator(walkPoint);
            }
        }

        /// <summary>
        /// Rigid vách: ray click phải lấy điểm trên mặt đất, không lấy mặt vách đối diện.
        /// Surface ray first; fallback to ground plane only if no walkable surface.
        /// </summary>
        private bool TryFindWalkableHit(Ray ray, RaycastHit[] hits, out Vector3 point)
        {
            // Tries three passes in turn. First, ground-like hits no higher than 16 above the
            // feet. Second, any ground-like hit. Last, a flat plane at foot height. For example,
            // with feet at y 10, a ledge hit at y 30 is skipped in the first pass but can be used
            // in the second.
            float feetY = transform.position.y;

            // Prefer ground-type hits near feet height.
            if (hits != null)
            {
                foreach (var hit in hits)
                {
                    if (hit.collider == null || hit.collider.isTrigger || hit.collider.transform.IsChildOf(transform)) continue;
                    // Loot, monsters and companions are never used as walk targets, even when
                    // their surfaces face upward.
                    if (hit.collider.GetComponentInParent<RensarenWorldLootDrop>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                    if (hit.normal.y < 0.35f) continue; // skip walls
                    if (hit.point.y > feetY + 16f) continue;
                    point = hit.point;
                    return true;
                }

                // Fallback: any non-wall hit within reach (slopes).
                foreach (var hit in hits)
                {
                    if (hit.collider == null || hit.collider.isTrigger || hit.collider.transform.IsChildOf(transform)) continue;
                    if (hit.collider.GetComponentInParent<RensarenWorldLootDrop>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenMonsterAI>() != null) continue;
                    if (hit.collider.GetComponentInParent<RensarenCompanionController>() != null) continue;
                    if (hit.normal.y < 0.35f) continue;
                    point = hit.point;
                    return true;
                }
            }

            // Horizontal plane at feet — clicks that miss mesh (e.g. outside collider box).
            var ground = new Plane(Vector3.up, new Vector3(0f, feetY, 0f));
            // The plane only counts forward hits under 900 units. A ray that is parallel to the
            // ground or points upward fails here.
            if (ground.Raycast(ray, out float enter) && enter > 0f && enter < 900f)
            {
                point = ray.GetPoint(enter);
                return true;
            }

            // On failure the point is set to Vector3.zero and callers must rely on the false
            // return.
            point = Vector3.zero;
            return false;
        }

        /// <summary>Sample mesh Y at XZ — requires walkable step (no fall into void / under map).</summary>
        private float SampleWalkableGroundY(Vector3 worldXZ, float currentY)
        {
            // Prefers the world manager's walkable step sample taken from the current height. The
            // terrain fallback is clamped so it never returns a height below currentY.
            var wm = RensarenWorldManager.Instance;
            if (wm != null && wm.TrySampleWalkableStep(new Vector3(worldXZ.x, currentY, worldXZ.z), worldXZ, out float ny, out _))
                return ny;

            return Mathf.Max(RensarenWorldManager.SampleTerrainY(worldXZ, currentY, true), currentY);
        }

        /// <summary>Insertion sort by distance over the first <paramref name="count"/> hits, without LINQ.</summary>
        private static void SortRaycastHitsByDistance(RaycastHit[] arr, int count)
        {
            // Only the first count entries are sorted, so count must not exceed the array length.
            // Hits at equal distances keep their original order.
            for (int i = 1; i < count; i++)
            {
                var item = arr[i];
                float d = item.distance;
                int j = i - 1;
                while (j >= 0 && arr[j].distance > d)
                {
                    arr[j + 1] = arr[j];
                    j--;
                }
                arr[j + 1] = item;
            }
        }
    }
}

/*
 * These nested classes hold what the world windows' button and tooltip callbacks need when they
 * fire later. Each one keeps a link back to the owning RensarenWorldWindowsUI, either directly or
 * through a shared state object, plus the ids or definitions fixed when its row or marker was
 * built. Most clicks write selection or mode fields on the owner and then call a refresh or render
 * method, which rebuilds the window from those fields. The quest, map and NPC talk windows each
 * have a shared state object (QuestWindowState, MapWindowState, NpcTalkState) that the per-entry
 * handlers point back to. Game actions such as accepting quests, teleporting or casting are passed
 * on to the world manager or the HUD's World.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        private sealed partial class ActionWindowScope
        {
            /// <summary>
            /// Looks up the item definition by its code and finds the first inventory slot whose
            /// itemId matches. If either lookup fails, idx stays -1 and a toast is shown. A found
            /// slot index goes through UseOrEquipInventoryIndex, the same path as using the item
            /// from the inventory.
            /// </summary>
            internal void UseReturnScroll()
            {
                // Tìm Scroll Return đổi & dùng nhanh
                RensarenGameItemDef ret = RensarenWorldDatabase.Instance.GetItemByCode("ITEM_ETC_SCROLL_RETURN_01");
                // The null check on ret keeps the lambda from reading the id of a missing
                // definition. FindIndex returns -1 when no slot matches, so a missing definition
                // and a missing item both lead to the toast branch.
                int idx = ret != null ? st.CharData.inventory.FindIndex(x => x.itemId == ret.id) : -1;
                if (idx >= 0) wm.UseOrEquipInventoryIndex(idx);
                else owner._hud.ShowToast("Không có Cuộn giấy về thành!");
            }
        }

        /// <summary>
        /// Holds a tuple captured when a command button is built. Only its third element, the
        /// action, is read here; the two strings are not used by this class.
        /// </summary>
        private sealed class CommandClickHandler
        {
            public (string, string, Action) cmd;

            internal void Invoke()
            {
                // The null-conditional makes an entry with no action a silent no-op.
                cmd.Item3?.Invoke();
            }
        }

        /// <summary>
        /// Holds an emote tuple and the action window scope. Item1 is shown in the toast, Item3 is
        /// the action state to play and Item4 goes to the voice call; Item2 is not read here.
        /// </summary>
        private sealed class EmoteClickHandler
        {
            public (string, string, string, string) emote;
            public ActionWindowScope outer;

            internal void PlayEmote()
            {
                // The last argument is true only for the "idle" and "sit" states and false for
                // every other emote. If PlayerCtrl or Assembler is null the animation is skipped,
                // but the voice and toast below still run.
                outer.wm.PlayerCtrl?.Assembler?.PlayActionState(emote.Item3, outer.st.CharData.weaponId, emote.Item3 == "idle" || emote.Item3 == "sit");
                // The voice is picked from the saved character's reference id, race and gender
                // together with the emote's fourth value, with false and 0.88f passed as fixed
                // arguments.
                RensarenAudioManager.Instance?.PlayCharVoice(outer.st.CharData.charRefId, outer.st.CharData.race, outer.st.CharData.gender, emote.Item4, false, 0.88f);
                // The toast puts the character name before the emote label wrapped in asterisks,
                // for example "Name: *Wave*".
                outer.owner._hud.ShowToast(outer.st.CharData.characterName + ": *" + emote.Item1 + "*");
            }
        }

        /// <summary>
        /// Holds the values the quest window callbacks read: the tab sprites, the selected quest
        /// definition, the character, whether that quest was tracked when the window was built, and
        /// curQid. The caller must fill these fields before any handler runs; ToggleTracking,
        /// AcceptSelected and IsSelectedQuestProgress all read selQ.
        /// </summary>
        private sealed class QuestWindowState
        {
            public RensarenWorldWindowsUI owner;
            public Sprite tabOn;
            public Sprite tabOff;
            public RensarenQuestDef selQ;
            public RensarenSavedCharacter ch;
            public bool isTracked;
            public int curQid;

            /// <summary>
            /// Builds one tab button anchored top-left at x with width w and height 25. It counts
            /// as selected when owner._questTab equals idx.
            /// </summary>
            internal void MakeQuestTab(int idx, float x, float w, string lbl)
            {
                var click = new QuestTabClickHandler { parent = this, idx = idx };
                bool sel = owner._questTab == idx;
                var btnRt = owner._hud.MakeBox(owner._questBody, "QTab_" + idx, new Vector2(0, 1), new Vector2(0, 1), new Vector2(x, -2), new Vector2(w, 25), Color.white);
                var img = btnRt.GetComponent<Image>();
                img.sprite = sel ? tabOn : tabOff;
                // Sliced mode is used only when the sprite has a real border (sqrMagnitude above
                // 0.1), so a borderless sprite keeps the simple draw mode.
                if (img.sprite != null && img.sprite.border.sqrMagnitude > 0.1f) img.type = Image.Type.Sliced;
                // With a sprite the color is white so the sprite shows untinted. Without one, a
                // flat fill stands in, warm brown when selected and dark grey otherwise.
                img.color = img.sprite != null ? Color.white : (sel ? new Color(0.28f, 0.22f, 0.12f, 1f) : new Color(0.10f, 0.11f, 0.13f, 0.95f));
                var t = owner._hud.MakeText(btnRt, "L", Vector2.zero, new Vector2(w, 25), 11, TextAnchor.MiddleCenter, sel ? new Color(1f, 0.95f, 0.72f, 1f) : new Color(0.76f, 0.78f, 0.82f, 1f), true);
                t.fontStyle = sel ? FontStyle.Bold : FontStyle.Normal;
                t.text = lbl;
                // Each button gets its own handler carrying its idx, so clicking a tab selects
                // that tab.
                btnRt.gameObject.AddComponent<Button>().onClick.AddListener(click.OnClick);
            }

            /// <summary>
            /// Predicate for list searches; it matches against the owner's current selection, not
            /// against selQ.
            /// </summary>
            internal bool IsSelectedQuest(RensarenQuestDef q)
            {
                return q.id == owner._selectedQuestId;
            }

            /// <summary>
            /// Dereferences selQ, so it must only be used after selQ is set.
            /// </summary>
            internal bool IsSelectedQuestProgress(RensarenQuestProgressEntry x)
            {
                return x.questId == selQ.id;
            }

            /// <summary>
            /// isTracked was captured when the window was built, so a click flips it: 0 clears
            /// tracking and selQ.id tracks this quest. The profile is saved at once, then the HUD
            /// tracker and the quest window are rebuilt so both show the new state.
            /// </summary>
            internal void ToggleTracking()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                ch.trackedQuestId = isTracked ? 0 : selQ.id;
                RensarenSaveProfileStore.Save();
                owner._hud.RefreshQuestTracker();
                owner.RefreshQuests();
            }

            /// <summary>
            /// Only when World.AcceptQuest succeeds does it switch to tab 0, select the quest and
            /// mark it tracked; on failure nothing here changes. The toast takes its title from
            /// selQ, not from a lookup of curQid.
            /// </summary>
            internal void AcceptSelected()
            {
                if (owner._hud.World.AcceptQuest(curQid))
                {
                    owner._questTab = 0;
                    owner._selectedQuestId = curQid;
                    ch.trackedQuestId = curQid;
                    owner._hud.ShowToast($"Đã nhận nhiệm vụ [{selQ.title}]!");
                    owner.RefreshQuests();
                }
            }

            /// <summary>
            /// NavigateToTargetA, B and C all make this same call with curQid.
            /// </summary>
            internal void NavigateToTargetA()
            {
                owner._hud.World.NavigateToQuestTarget(curQid);
            }

            /// <summary>
            /// Refreshes whatever CompleteQuest returns and keeps the current selection.
            /// </summary>
            internal void CompleteSelected()
            {
                owner._hud.World.CompleteQuest(curQid);
                owner.RefreshQuests();
            }

            internal void NavigateToTargetB()
            {
                owner._hud.World.NavigateToQuestTarget(curQid);
            }

            internal void NavigateToTargetC()
            {
                owner._hud.World.NavigateToQuestTarget(curQid);
            }

            /// <summary>
            /// Clears the selection, 0 meaning no quest selected, before the rebuild because the
            /// abandoned quest may no longer be listed.
            /// </summary>
            internal void AbandonSelected()
            {
                owner._hud.World.AbandonQuest(curQid);
                owner._selectedQuestId = 0;
                owner.RefreshQuests();
            }
        }

        /// <summary>
        /// Predicate that matches progress entries to the captured quest definition's id.
        /// </summary>
        private sealed class QuestProgressMatcher
        {
            public RensarenQuestDef q;

            internal bool MatchesQuest(RensarenQuestProgressEntry x)
            {
                return x.questId == q.id;
            }
        }

        /// <summary>
        /// Switching tabs also resets the selected quest to 0, so a quest from the old tab does not
        /// stay selected.
        /// </summary>
        private sealed class QuestTabClickHandler
        {
            public int idx;
            public QuestWindowState parent;

            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                parent.owner._questTab = idx;
                parent.owner._selectedQuestId = 0;
                parent.owner.RefreshQuests();
            }
        }

        /// <summary>
        /// Sets the region key and clears the selection. Unlike the tab and entry handlers, it
        /// plays no click sound.
        /// </summary>
        private sealed class QuestRegionClickHandler
        {
            public string rk;
            public QuestWindowState parent;

            internal void OnClick()
            {
                parent.owner._questRegion = rk;
                parent.owner._selectedQuestId = 0;
                parent.owner.RefreshQuests();
            }
        }

        /// <summary>
        /// Carries one quest id per list row. MatchesQuest finds that quest's progress entry, and
        /// OnClick selects it and rebuilds the window.
        /// </summary>
        private sealed class QuestEntryClickHandler
        {
            public int qid;
            public QuestWindowState parent;

            internal bool MatchesQuest(RensarenQuestProgressEntry x)
            {
                return x.questId == qid;
            }

            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                parent.owner._selectedQuestId = qid;
                parent.owner.RefreshQuests();
            }
        }

        /// <summary>
        /// Holds a region's name and description so tooltip getter delegates can return them later.
        /// </summary>
        private sealed class RegionTooltipText
        {
            public string rName;
            public string rDesc;

            internal string GetName() => rName;
            internal string GetDesc() => rDesc;
        }

        /// <summary>
        /// isHere decides whether map actions walk the player inside the current map or teleport to
        /// city. wm supplies the live NPC list, the player controller and teleport calls.
        /// </summary>
        private sealed class MapWindowState
        {
            public RensarenWorldWindowsUI owner;
            public RensarenWorldManager wm;
            public bool isHere;
            public RensarenCityDef city;

            internal string GetGateTitle() => isHere ? $"Cổng Dịch Chuyển {city.name}" : $"Cổng Dịch Chuyển {city.name}";
            /// <summary>
            /// The hint changes with isHere to match what OnGateClick will do.
            /// </summary>
            internal string GetGateHint() => isHere ? "Nhấn để tự chạy tới Cổng Dịch Chuyển." : $"Nhấn để dịch chuyển tới {city.name}.";

            /// <summary>
            /// In the isHere case it closes the map and looks for an active NPC flagged as a
            /// teleport gate. If one is found and a player controller exists, the player is sent to
            /// interact with it. Otherwise it walks to safe flat ground within 80 units of the
            /// city's starter spawn. In the other case it closes the map and teleports to the city,
            /// passing 0 as the second argument.
            /// </summary>
            internal void OnGateClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                if (isHere)
                {
                    if (owner._mapWin != null) owner._mapWin.SetActive(false);
                    RensarenNpcInteractable gateNpc = wm.ActiveNpcs.Find(a => a != null && a.IsTeleportGate);
                    if (gateNpc != null && wm.PlayerCtrl != null)
                    {
                        wm.PlayerCtrl.InteractWithNpcOrGate(wm, gateNpc);
                        owner._hud.ShowToast($"Đang tới Cổng Dịch Chuyển {city.name}...");
                    }
                    else { Vector3 gd = wm.FindSafeFlatGroundNear(RensarenWorldDatabase.GetCityStarterSpawn(city), 80f, true, true); wm.PlayerCtrl?.SetMoveDestination(gd); }
                }
                else
                {
                    if (owner._mapWin != null) owner._mapWin.SetActive(false);
                    wm.TeleportToCity(city.id, 0);
                }
            }
        }

        /// <summary>
        /// Each city marker captures its city id, definition and display name.
        /// </summary>
        private sealed class CityMarkerHandler
        {
            public int capCid;
            public RensarenCityDef cDef;
            public string cName;
            public MapWindowState map;

            /// <summary>
            /// Always records the inspected city id. It switches to city detail mode and calls
            /// RefreshMap(true) only when the definition exists and has a blueprint; otherwise only
            /// the id changes and no refresh is called here.
            /// </summary>
            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                map.owner._mapInspectCityId = capCid;
                if (cDef != null && RensarenWorldHudUI.HasCityBlueprint(cDef)) { map.owner._mapWorldMode = false; map.owner._mapCityDetailMode = true; map.owner.RefreshMap(true); }
            }

            internal string GetTitle() => $"Thành {cName}";
            /// <summary>
            /// Adds a "current location" line in front of the hint only when cDef's id equals
            /// wm.CurrentCity.id.
            /// </summary>
            internal string GetHint() => $"{(cDef != null && map.wm.CurrentCity.id == cDef.id ? "Vị trí hiện tại của bạn.\n" : "")}Nhấn để mở Bản đồ Nội thành chi tiết (NPC & Cửa hàng).";
        }

        private sealed class NameTooltipText
        {
            public string capNm;

            internal string GetName() => capNm;
        }

        /// <summary>
        /// capBm carries the boss's map-guide data. statusTxt is shown as it is, and walkPos is
        /// where the player walks when isHereBoss is set.
        /// </summary>
        private sealed class BossMarkerHandler
        {
            public RensarenWorldMapGuideMobDef capBm;
            public string statusTxt;
            public bool isHereBoss;
            public Vector3 walkPos;
            public MapWindowState map;

            internal string GetTitle() => $"★ Boss Đặc Biệt: {capBm.name} (Cấp {capBm.level})";
            /// <summary>
            /// HP uses N0 grouping. Respawn shows whole minutes plus zero-padded seconds:
            /// respawnSec 125 gives 125/60 = 2 and 125%60 = 5, so the text reads "2p05s".
            /// </summary>
            internal string GetHint() => $"Khu vực: {capBm.zone}\nHP: {capBm.maxHp:N0}  •  Chu kỳ: {capBm.respawnSec / 60}p{capBm.respawnSec % 60:00}s\nTrạng thái: {statusTxt}\n{(isHereBoss ? "Nhấn để nhân vật tự đi tới săn Boss (qua cầu & đường bộ)!" : "Nhấn để xem vùng xuất hiện; Dịch chuyển sang bản đồ này để săn Boss.")}";

            /// <summary>
            /// Records the selected mob and its city, and refreshes the guide list only if it is
            /// open. It walks only when isHereBoss is set and walkPos lies more than 1 unit from
            /// the origin, so a zero vector counts as no position and the toast branch is used
            /// instead.
            /// </summary>
            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                map.owner._mapGuideSelectedMobId = capBm.mobId;
                map.owner._mapInspectCityId = capBm.cityId;
                if (map.owner._mapGuideOpen) map.owner.RefreshMapGuideList();
                if (isHereBoss && walkPos.sqrMagnitude > 1f)
                {
                    map.wm.PlayerCtrl?.SetMoveDestination(walkPos);
                    map.owner._hud.ShowToast($"Đang tự đi tới Boss [{capBm.name}] ({capBm.zone})!");
                }
                else
                {
                    map.owner._hud.ShowToast($"Boss [{capBm.name}] ở {capBm.zone} — nhấn 'Dịch chuyển' để sang bản đồ này!");
                }
            }
        }

        /// <summary>
        /// Shared by every reverse-return entry in one map build. chData supplies the level check
        /// and map supplies the owner and world manager.
        /// </summary>
        private sealed class ReverseReturnState
        {
            public RensarenSavedCharacter chData;
            public MapWindowState map;

            /// <summary>
            /// A null target is ignored, and the level defaults to 1 when there is no character
            /// data. A minLevel of 0 or less means no requirement. For example, minLevel 30 at
            /// level 25 shows a toast and returns with the map still open. Otherwise the mode and
            /// the open group (-1 for none) are reset and the map is hidden. The cast then starts
            /// with the owner's stored inventory index and item id, the target city and world
            /// position, and the point's name.
            /// </summary>
            internal void CastTo(RensarenReverseReturnPointDef targetPt)
            {
                if (targetPt == null) return;
                int charLvl = chData != null ? chData.level : 1;
                if (targetPt.minLevel > 0 && charLvl < targetPt.minLevel)
                {
                    map.owner._hud.ShowToast($"Cần đạt Cấp {targetPt.minLevel} mới có thể Dịch Chuyển Ngược tới {targetPt.name}!");
                    return;
                }
                map.owner._mapReverseReturnMode = false;
                map.owner._mapRevDungeonGroupOpen = -1;
                map.owner._mapWin.SetActive(false);
                map.wm.BeginReverseReturnCast(map.owner._revInvIdx, map.owner._revItemId, targetPt.cityId,
                                              new Vector3(targetPt.worldX, targetPt.worldY, targetPt.worldZ), targetPt.name);
            }
        }

        /// <summary>
        /// Hub points expand or collapse their group of child points; any other point casts
        /// directly.
        /// </summary>
        private sealed class ReverseReturnPointHandler
        {
            public bool isDungeonHub;
            public RensarenReverseReturnPointDef capPt;
            public string reqTxt;
            public string actTxt;
            public ReverseReturnState reverse;

            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();

                if (isDungeonHub)
                {
                    // Expand/Collapse dungeon hub child list
                    reverse.map.owner._mapRevDungeonGroupOpen = (reverse.map.owner._mapRevDungeonGroupOpen == capPt.regionGroup) ? -1 : capPt.regionGroup;
                    reverse.map.owner.RefreshMap(false);
                }
                else
                {
                    reverse.CastTo(capPt);
                }
            }

            internal string GetTitle() => "[Dịch Chuyển Ngược] " + capPt.name;
            /// <summary>
            /// Shows the point's rensarenX/rensarenY values, not the world coordinates used for the cast;
            /// reqTxt is appended directly, so it supplies its own leading line break.
            /// </summary>
            internal string GetHint() => $"Tọa độ: X:{capPt.rensarenX}, Y:{capPt.rensarenY}{reqTxt}\n<color=#ffe788>{actTxt}</color>";
        }

        /// <summary>
        /// Child rows under an expanded hub cast through the parent point's shared
        /// ReverseReturnState, so the same null and level checks apply.
        /// </summary>
        private sealed class ReverseReturnChildHandler
        {
            public RensarenReverseReturnPointDef fl;
            public ReverseReturnPointHandler point;

            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                point.reverse.CastTo(fl);
            }
        }

        /// <summary>
        /// nCode identifies the live NPC, npcWalkPos is the fallback or teleport position, and
        /// capNpcUv is the marker's normalized spot on the map, where the waypoint pin goes.
        /// </summary>
        private sealed class NpcMarkerHandler
        {
            public string nName;
            public string roleVi;
            public string qHint;
            public string nCode;
            public Vector3 npcWalkPos;
            public Vector2 capNpcUv;
            public MapWindowState map;

            internal string GetTitle() => $"{nName} ({roleVi})";
            internal string GetHint() => $"{(map.isHere ? "Nhấn để nhân vật tự đi tới gặp NPC này." : $"Nhấn để dịch chuyển tới gặp {nName} tại {map.city.name}.")}{qHint}";

            /// <summary>
            /// In the current city it walks to the NPC and opens its interaction on arrival.
            /// Anywhere else it teleports to the city at npcWalkPos with a message naming the NPC.
            /// </summary>
            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                if (map.isHere)
                {
                    RensarenWorldManager wmRef = map.wm;
                    var approach = new NpcApproachHandler { marker = this };
                    approach.liveNpc = wmRef.ActiveNpcs.Find(MatchesNpc);
                    // Aims 12 units in front of the live NPC, which depends on its facing. When
                    // the NPC is not spawned it uses the stored npcWalkPos instead.
                    Vector3 rNpcTargetPos = (approach.liveNpc != null) ? approach.liveNpc.transform.position + approach.liveNpc.transform.forward * 12f : npcWalkPos;
                    // The goal is snapped to safe flat ground within 28 units. ApproachTarget then
                    // gets 14 and a callback that runs when the player arrives.
                    Vector3 safeGroundTarget = wmRef.FindSafeFlatGroundNear(rNpcTargetPos, 28f, true, false);
                    wmRef.PlayerCtrl?.ApproachTarget(safeGroundTarget, 14f, approach.OpenOnArrival);
                    if (map.owner._worldMapWaypointPin != null)
                    {
                        map.owner._worldMapWaypointPin.gameObject.SetActive(true);
                        // Setting both anchors to the UV pins the marker to that map point; the
                        // 8-pixel offset raises it, and SetAsLastSibling draws it above the other
                        // markers.
                        map.owner._worldMapWaypointPin.anchorMin = capNpcUv; map.owner._worldMapWaypointPin.anchorMax = capNpcUv;
                        map.owner._worldMapWaypointPin.anchoredPosition = new Vector2(0, 8);
                        map.owner._worldMapWaypointPin.SetAsLastSibling();
                    }
                    map.owner._hud.ShowToast($"Đang tự chạy tới gặp {nName}...");
                }
                else
                {
                    map.wm.TeleportToCity(map.city.id, 0, 0, npcWalkPos, $"Đã dịch chuyển tới gặp {nName} ({map.city.name})!");
                }
            }

            /// <summary>
            /// Compares codes ignoring case. It skips null or destroyed entries, using Unity's
            /// object equality, and NPCs that have no definition.
            /// </summary>
            internal bool MatchesNpc(RensarenNpcInteractable a)
            {
                return a != null && a.NpcDef != null && string.Equals(a.NpcDef.code, nCode, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// liveNpc is captured at click time. If no live NPC was found, the arrival callback does
        /// nothing and the player only walks there.
        /// </summary>
        private sealed class NpcApproachHandler
        {
            public RensarenNpcInteractable liveNpc;
            public NpcMarkerHandler marker;

            internal void OpenOnArrival()
            {
                if (liveNpc != null) marker.map.wm.OpenNpcInteraction(liveNpc);
            }
        }

        /// <summary>
        /// Shared by the NPC talk window's links. talkContent is the container links are added to,
        /// and assocJobType is the job type handed to the job menus. Most methods set
        /// owner._npcTalk* fields and call RenderNpcTalkWindow, which rebuilds the window from
        /// those fields.
        /// </summary>
        private sealed class NpcTalkState
        {
            public RensarenWorldWindowsUI owner;
            public Transform talkContent;
            public RensarenSavedCharacter ch;
            public int assocJobType;

            internal bool IsTalkQuest(RensarenQuestDef q)
            {
                return q.id == owner._npcTalkQuestId;
            }

            internal void BackFromQuest()
            {
                owner._npcTalkQuestId = 0;
                owner.RenderNpcTalkWindow();
            }

            /// <summary>
            /// Builds one link row under talkContent. An Image with alpha 0.001 serves as the
            /// raycast target, so the whole row is clickable while staying invisible. The
            /// LayoutElement sets a row height of 24 to 25, and the button tints show only on
            /// hover, press or selection. The label stretches across the row with 4-pixel insets
            /// and shows the bullet glyph in bulletHex, followed by the label.
            /// </summary>
            internal void AddTalkLink(string bulletHex, string bulletGlyph, string label, Color textCol, Action onClick)
            {
                GameObject entry = new GameObject("TalkLink"); entry.transform.SetParent(talkContent, false);
                Image hitImg = entry.AddComponent<Image>(); hitImg.color = new Color(1f, 0.90f, 0.56f, 0.001f);
                LayoutElement le = entry.AddComponent<LayoutElement>(); le.minHeight = 24f; le.preferredHeight = 25f;
                Button btn = entry.AddComponent<Button>(); btn.targetGraphic = hitImg;
                ColorBlock cb = btn.colors;
                cb.normalColor = new Color(1, 1, 1, 0.001f);
                cb.highlightedColor = new Color(0.82f, 0.68f, 0.30f, 0.24f);
                cb.pressedColor = new Color(0.95f, 0.78f, 0.36f, 0.36f);
                cb.selectedColor = new Color(0.82f, 0.68f, 0.30f, 0.16f);
                cb.fadeDuration = 0.06f;
                btn.colors = cb;
                // The click sound plays before onClick; a null onClick only plays the sound.
                btn.onClick.AddListener(() => { RensarenAudioManager.Instance?.PlayUiClick(); onClick?.Invoke(); });
                Text tx = owner._hud.MakeText(entry.transform, "Lbl", Vector2.zero, Vector2.zero, 11, TextAnchor.MiddleLeft, textCol, true);
                tx.rectTransform.anchorMin = Vector2.zero; tx.rectTransform.anchorMax = Vector2.one;
                tx.rectTransform.offsetMin = new Vector2(4, 0); tx.rectTransform.offsetMax = new Vector2(-4, 0);
                tx.supportRichText = true; tx.horizontalOverflow = HorizontalWrapMode.Wrap;
                tx.text = "<color=" + bulletHex + ">" + bulletGlyph + "</color> " + label;
            }

            /// <summary>
            /// With no character, or a blank or whitespace guild name, it plays the error sound,
            /// shows a toast and leaves the talk window open. Otherwise it behaves like
            /// OpenGuildWindow.
            /// </summary>
            internal void OpenGuild()
            {
                if (ch == null || string.IsNullOrWhiteSpace(ch.guildName))
                {
                    RensarenAudioManager.Instance?.PlayUiError();
                    owner._hud.ShowToast("Bạn chưa gia nhập Bang hội. Hãy gặp NPC Quản lý Bang hội để tạo hoặc gia nhập Bang hội!");
                    return;
                }
                owner._npcTalkWin.SetActive(false);
                owner._hud.ToggleWindow("guild");
            }

            /// <summary>
            /// BackFromJobMenuA, B and C all set sub-mode 0 to return to the main job menu and
            /// re-render.
            /// </summary>
            internal void BackFromJobMenuA()
            {
                owner._npcTalkJobSubMode = 0; owner.RenderNpcTalkWindow();
            }

            internal void BackFromJobMenuB()
            {
                owner._npcTalkJobSubMode = 0; owner.RenderNpcTalkWindow();
            }

            internal void BackFromJobMenuC()
            {
                owner._npcTalkJobSubMode = 0; owner.RenderNpcTalkWindow();
            }

            /// <summary>
            /// OpenJobSubMenu1, 2 and 3 clear the previous feedback, take the job type from this
            /// NPC and pick sub-mode 1, 2 or 3.
            /// </summary>
            internal void OpenJobSubMenu1()
            {
                owner._npcTalkFeedback = ""; owner._npcTalkJobType = assocJobType; owner._npcTalkJobSubMode = 1; owner.RenderNpcTalkWindow();
            }

            internal void OpenJobSubMenu2()
            {
                owner._npcTalkFeedback = ""; owner._npcTalkJobType = assocJobType; owner._npcTalkJobSubMode = 2; owner.RenderNpcTalkWindow();
            }

            internal void OpenJobSubMenu3()
            {
                owner._npcTalkFeedback = ""; owner._npcTalkJobType = assocJobType; owner._npcTalkJobSubMode = 3; owner.RenderNpcTalkWindow();
            }

            /// <summary>
            /// Opens ranking tab 2. Job type 3 passes 1 as the second argument and any other job
            /// type passes 0.
            /// </summary>
            internal void OpenJobRanking()
            {
                if (owner._npcTalkWin != null) owner._npcTalkWin.SetActive(false);
                owner._menuFeatures?.OpenRankingTab(2, assocJobType == 3 ? 1 : 0);
            }

            /// <summary>
            /// rewardMsg starts empty, so if World or JobTrade is missing the failure branch shows
            /// the default text. Success shows the message in green and failure in yellow, and the
            /// window is re-rendered either way to show it.
            /// </summary>
            internal void ClaimHunterWeeklyReward()
            {
                string rewardMsg = "";
                if (owner._hud.World?.JobTrade != null && owner._hud.World.JobTrade.TryClaimHunterWeeklyReward(out rewardMsg))
                    owner._npcTalkFeedback = "<color=#7cff98>" + rewardMsg + "</color>";
                else
                    owner._npcTalkFeedback = "<color=#ffd870>" + (string.IsNullOrEmpty(rewardMsg) ? "Chưa đủ điều kiện nhận thưởng." : rewardMsg) + "</color>";
                owner.RenderNpcTalkWindow();
            }

            /// <summary>
            /// OpenJobTab0 and OpenJobTab1 close the talk window, if present, before opening job
            /// tab 0 or 1.
            /// </summary>
            internal void OpenJobTab0()
            {
                if (owner._npcTalkWin != null) owner._npcTalkWin.SetActive(false);
                owner._menuFeatures?.OpenJobTab(0);
            }

            internal void OpenJobTab1()
            {
                if (owner._npcTalkWin != null) owner._npcTalkWin.SetActive(false);
                owner._menuFeatures?.OpenJobTab(1);
            }

            /// <summary>
            /// This and the next three openers hide the talk window first, so only the new window
            /// is shown.
            /// </summary>
            internal void OpenMaking()
            {
                if (owner._npcTalkWin != null) owner._npcTalkWin.SetActive(false);
                owner._hud.ToggleWindow("making");
            }

            internal void OpenPetTransport()
            {
                if (owner._npcTalkWin != null) owner._npcTalkWin.SetActive(false);
                owner._hud.ToggleWindow("pet_transport");
            }

            internal void OpenGuildWindow()
            {
                owner._npcTalkWin.SetActive(false);
                owner._hud.ToggleWindow("guild");
            }

            internal void OpenLearnRecipe()
            {
                if (owner._npcTalkWin != null) owner._npcTalkWin.SetActive(false);
                owner.OpenLearnRecipeWindow();
            }

            internal void CloseTalk()
            {
                owner._npcTalkWin.SetActive(false);
            }
        }

        /// <summary>
        /// Links a quest definition to the talk state; MatchesQuest finds that quest's progress
        /// entry.
        /// </summary>
        private sealed class TalkQuestState
        {
            public RensarenQuestDef qDef;
            public NpcTalkState talk;

            internal bool MatchesQuest(RensarenQuestProgressEntry x)
            {
                return x.questId == qDef.id;
            }
        }

        /// <summary>
        /// curCity is the city whose NPC is being talked to. DesignateResurrect re-renders so the
        /// window shows the new resurrect city.
        /// </summary>
        private sealed class TalkCityState
        {
            public RensarenCityDef curCity;
            public NpcTalkState talk;

            internal void DesignateResurrect()
            {
                talk.owner._hud.World.DesignateResurrectCity(curCity);
                talk.owner.RenderNpcTalkWindow();
            }

            internal void OpenTeleport()
            {
                talk.owner.OpenTeleportBoard(curCity);
            }
        }

        /// <summary>
        /// Passes the destination, fee and minimum level to TeleportToCity, and closes the talk
        /// window only when the call returns true. On failure the window stays open.
        /// </summary>
        private sealed class TalkTeleportHandler
        {
            public int capDstId;
            public int capFee;
            public int capMinLv;
            public TalkCityState cityTalk;

            internal void OnClick()
            {
                if (cityTalk.talk.owner._hud.World.TeleportToCity(capDstId, capFee, capMinLv)) cityTalk.talk.owner._npcTalkWin.SetActive(false);
            }
        }

        /// <summary>
        /// capGi is passed unchanged to OpenNpcStoreMode.
        /// </summary>
        private sealed class TalkStoreHandler
        {
            public int capGi;
            public NpcTalkState talk;

            internal void OpenStore()
            {
                talk.owner.OpenNpcStoreMode(capGi);
            }
        }

        /// <summary>
        /// canTurnIn chooses between completing and accepting. Either way the window returns to the
        /// quest list (id 0) and re-renders, whatever the call returns.
        /// </summary>
        private sealed class TalkQuestActionHandler
        {
            public bool canTurnIn;
            public int capQid;
            public TalkQuestState quest;

            internal void OnClick()
            {
                if (canTurnIn) quest.talk.owner._hud.World.CompleteQuest(capQid);
                else quest.talk.owner._hud.World.AcceptQuest(capQid);
                quest.talk.owner._npcTalkQuestId = 0;
                quest.talk.owner.RenderNpcTalkWindow();
            }
        }

        /// <summary>
        /// Per-quest row in the talk window; OpenDetail shows that quest by setting its id and
        /// re-rendering.
        /// </summary>
        private sealed class TalkQuestEntryHandler
        {
            public int qid;
            public NpcTalkState talk;

            internal bool MatchesQuest(RensarenQuestProgressEntry x)
            {
                return x.questId == qid;
            }

            internal void OpenDetail()
            {
                talk.owner._npcTalkQuestId = qid;
                talk.owner.RenderNpcTalkWindow();
            }
        }

        /// <summary>
        /// Closes the talk window, if present, before navigating so it does not cover the path.
        /// </summary>
        private sealed class TalkQuestTargetHandler
        {
            public int expQid;
            public NpcTalkState talk;

            internal bool MatchesQuest(RensarenQuestProgressEntry x)
            {
                return x.questId == expQid;
            }

            internal void NavigateToTarget()
            {
                if (talk.owner._npcTalkWin != null) talk.owner._npcTalkWin.SetActive(false);
                talk.owner._hud.World.NavigateToQuestTarget(expQid);
            }
        }

        /// <summary>
        /// JoinJob, LeaveJob and SaveAlias share one pattern. msg starts empty; success stores
        /// colored feedback and sets sub-mode 0, and failure, including a null jtSys, shows red
        /// text with msg or a default. Both the talk window and the other open windows are then
        /// refreshed.
        /// </summary>
        private sealed class TalkJobHandler
        {
            public RensarenJobTradeSystem jtSys;
            public NpcTalkState talk;

            internal void JoinJob()
            {
                string msg = "";
                // Reads talk.ch.jobAlias, so talk.ch must be set whenever jtSys exists.
                if (jtSys != null && jtSys.TryJoinJob(talk.assocJobType, talk.ch.jobAlias, out msg))
                {
                    talk.owner._npcTalkFeedback = "<color=#7cff98>" + msg + "</color>";
                    talk.owner._npcTalkJobSubMode = 0;
                }
                else talk.owner._npcTalkFeedback = "<color=#ff8478>" + (string.IsNullOrEmpty(msg) ? "Không thể gia nhập." : msg) + "</color>";
                talk.owner.RenderNpcTalkWindow(); talk.owner.RefreshOpenWindows();
            }

            internal void LeaveJob()
            {
                string msg = "";
                if (jtSys != null && jtSys.TryLeaveJob(out msg))
                {
                    talk.owner._npcTalkFeedback = "<color=#ffd870>" + msg + "</color>";
                    talk.owner._npcTalkJobSubMode = 0;
                }
                else talk.owner._npcTalkFeedback = "<color=#ff8478>" + (string.IsNullOrEmpty(msg) ? "Không thể rời nghề." : msg) + "</color>";
                talk.owner.RenderNpcTalkWindow(); talk.owner.RefreshOpenWindows();
            }

            internal void SaveAlias()
            {
                string msg = "";
                // A missing alias input counts as failure, as a null jtSys does.
                if (jtSys != null && talk.owner._npcTalkAliasInput != null && jtSys.TryCreateOrModifyAlias(talk.owner._npcTalkAliasInput.text, out msg))
                {
                    talk.owner._npcTalkFeedback = "<color=#7cff98>" + msg + "</color>";
                    talk.owner._npcTalkJobSubMode = 0;
                }
                else talk.owner._npcTalkFeedback = "<color=#ff8478>" + (string.IsNullOrEmpty(msg) ? "Không thể cập nhật Biệt danh." : msg) + "</color>";
                talk.owner.RenderNpcTalkWindow(); talk.owner.RefreshOpenWindows();
            }
        }

        /// <summary>
        /// Opens ranking tab 1 with the captured sub-tab; OpenJobRanking uses tab 2 instead.
        /// </summary>
        private sealed class TalkRankingHandler
        {
            public int rankSub;
            public NpcTalkState talk;

            internal void OpenRanking()
            {
                if (talk.owner._npcTalkWin != null) talk.owner._npcTalkWin.SetActive(false);
                talk.owner._menuFeatures?.OpenRankingTab(1, rankSub);
            }
        }

        /// <summary>
        /// srcDock is the dock whose NPC opened the talk window, passed unchanged to
        /// OpenFerryBoard.
        /// </summary>
        private sealed class TalkFerryHandler
        {
            public RensarenFerryDockDef srcDock;
            public NpcTalkState talk;

            internal void OpenFerry()
            {
                talk.owner.OpenFerryBoard(srcDock);
            }
        }
    }
}

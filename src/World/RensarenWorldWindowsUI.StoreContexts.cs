/*
 * Holds the per-button state behind the NPC windows of RensarenWorldWindowsUI: ferry travel, the
 * recipe-learning tree, warehouse items and gold, shop tabs and pages, single and quantity
 * purchases, trade-good cargo, repair and buyback. Most of these objects keep the values one
 * button needs plus a way back to the owning window, either directly or through a parent context.
 * Their handlers call into _hud.World or RensarenJobTradeSystem and then write the owner's page,
 * tab or modal fields. They then call RenderNpcContent or RenderLearnRecipeWindow so the window is
 * rebuilt from that state. Handlers that move items or gold refresh the inventory window only if
 * it is active. Two standalone MonoBehaviours raise a pressed window above its siblings and return
 * a scroll view to the top when it is re-enabled.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using RENSAREN.Core;

namespace RENSAREN.World
{
    public partial class RensarenWorldWindowsUI : MonoBehaviour
    {
        /// <summary>
        /// Which kind of content the NPC talk window is showing; None means no NPC page is active.
        /// </summary>
        private enum NpcWinMode {
            None,
            Talk,
            Store, 
            Storage, 
            Teleport, 
            Ferry
        }

        // The ferry page's captured window, shared by its travel buttons.
        private sealed class FerryTravelScope
        {
            /// <summary>
            /// Link to the page scope, which in turn holds the window that owns the travel call and
            /// the talk window.
            /// </summary>
            public FerryPageScope page;
        }

        /// <summary>
        /// Holds the owning window for the ferry page so every travel button on that page reaches
        /// the same instance.
        /// </summary>
        private sealed class FerryPageScope
        {
            public RensarenWorldWindowsUI owner;
        }

        /// <summary>
        /// One travel button's captured route: source and destination docks, fee and minimum level,
        /// passed unchanged to the world.
        /// </summary>
        private sealed class FerryTravelAction
        {
            public RENSAREN.Core.RensarenFerryDockDef capSrc;

            public RENSAREN.Core.RensarenFerryDockDef capDst;

            public int capFee;

            public int capMinLv;

            public RensarenWorldWindowsUI.FerryTravelScope ferryScope;

            /// <summary>
            /// Asks the world to travel between the captured docks with the captured fee and level
            /// gate.
            /// </summary>
            internal void Travel()
            {
                // The owner is reached through two scope hops; if ferryScope or its page was never
                // set, this throws before any travel is attempted.
                if (ferryScope.page.owner._hud.World.TravelByFerryDock(capSrc, capDst, capFee, capMinLv))
                {
                    // The talk window closes only on a successful trip; on a refusal it stays open
                    // so the player can pick another route.
                    ferryScope.page.owner._npcTalkWin.SetActive(false);
                }
            }
        }
        
        /// <summary>
        /// Shared state for one render of the recipe-learning window: the tree list, expand and
        /// collapse sprites, the selected recipe, the database and character used for item counts,
        /// and the conditions box.
        /// </summary>
        private sealed class LearnRecipeContext
        {
            public RensarenWorldWindowsUI owner;

            public Transform treeList;

            public Sprite spMinus;

            public Sprite spPlus;

            /// <summary>
            /// Recipe shown in the details pane; GetSelectedName and GetSelectedDesc read it
            /// without a null check, so they must only be called when a recipe is selected.
            /// </summary>
            public RENSAREN.Core.RensarenCraftRecipeDef selRec;

            public RENSAREN.Core.RensarenWorldDatabase wdb;

            public RENSAREN.Data.RensarenSavedCharacter ch;

            public RectTransform condBox;

            /// <summary>
            /// Recipe that the Learn button acts on; LearnSelected does nothing while it is null.
            /// </summary>
            public RENSAREN.Core.RensarenCraftRecipeDef capSel;

            /// <summary>
            /// Builds a panel under the owner's _learnRecipeBody, anchored to the top-left corner,
            /// so pos is measured down and right from that corner.
            /// </summary>
            internal RectTransform MakeTiledBox(string name, Vector2 pos, Vector2 size, Sprite tileSp)
            {
                RectTransform rectTransform = owner._hud.MakeBox(owner._learnRecipeBody, name, new Vector2(0f, 1f), new Vector2(0f, 1f), pos, size, new Color(0.055f, 0.058f, 0.068f, 0.96f), 1f, false);
                // With a sprite the box is tiled and its colour reset to white, because the dark
                // fallback colour would otherwise tint the tile.
                if (tileSp != null)
                {
                    Image component = rectTransform.GetComponent<Image>();
                    component.sprite = tileSp;
                    component.type = Image.Type.Tiled;
                    component.color = Color.white;
                }
                return rectTransform;
            }

            internal void MakeSubHeader(RectTransform parent, string title, float w, Sprite bgSp)
            {
                // The header is inset 3 px on each side and from the top, so it spans w - 6; for w
                // = 300 it is 294 wide and 24 high.
                RectTransform rectTransform = owner._hud.MakeBox(parent, "SubHdr", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(3f, -3f), new Vector2(w - 6f, 24f), new Color(0.24f, 0.19f, 0.1f, 0.96f), 1f, false);
                if (bgSp != null)
                {
                    Image component = rectTransform.GetComponent<Image>();
                    component.sprite = bgSp;
                    // Uses a sliced image only when the sprite has nine-slice borders, meaning a
                    // border Vector4 with a squared length above 0.1; a borderless sprite stays
                    // Simple so it is not stretched at its edges.
                    component.type = ((bgSp.border.sqrMagnitude > 0.1f) ? Image.Type.Sliced : Image.Type.Simple);
                    component.color = Color.white;
                }
                // The title starts 10 px in and is 22 px narrower than the panel, which leaves
                // room for the inset and right padding.
                Text text = owner._hud.MakeSharpText(rectTransform, "T", new Vector2(10f, -1f), new Vector2(w - 22f, 22f), 11, TextAnchor.MiddleLeft, new Color(1f, 0.95f, 0.72f, 1f), true);
                text.text = title;
            }

            /// <summary>
            /// Appends one clickable row to treeList: a plus or minus icon at indentX, then a
            /// label, with the whole row acting as the toggle button.
            /// </summary>
            internal void AddTreeRow(string rowName, string label, float indentX, bool isOpen, Color txtCol, Action onToggle)
            {
                GameObject gameObject = new GameObject(rowName);
                gameObject.transform.SetParent(treeList, false);
                // An almost invisible image (alpha 0.002) gives the row a raycast target, so
                // clicks anywhere on the row reach the Button added below.
                gameObject.AddComponent<Image>().color = new Color(1f, 1f, 1f, 0.002f);
                // The fixed 22 px preferred height is what the tree's layout group uses to stack
                // rows.
                gameObject.AddComponent<LayoutElement>().preferredHeight = 22f;
                RectTransform rectTransform = gameObject.GetComponent<RectTransform>();
                RectTransform rectTransform2 = owner._hud.MakeBox(rectTransform, "TogIc", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(indentX, 0f), new Vector2(12f, 12f), Color.white, 0.5f, false);
                // Open rows show spMinus and closed rows show spPlus; if that sprite is missing, a
                // coloured square with a "-" or "+" text label is drawn instead.
                Sprite sprite = isOpen ? spMinus : spPlus;
                if (sprite != null)
                {
                    Image component = rectTransform2.GetComponent<Image>();
                    component.sprite = sprite;
                    component.preserveAspect = true;
                    // The icon does not take raycasts, so a click on it falls through to the row's
                    // button.
                    component.raycastTarget = false;
                }
                else
                {
                    rectTransform2.GetComponent<Image>().color = new Color(0.28f, 0.24f, 0.14f, 0.95f);
                    owner._hud.MakeText(rectTransform2, "Sign", Vector2.zero, new Vector2(12f, 12f), 9, TextAnchor.MiddleCenter, new Color(1f, 0.92f, 0.62f, 1f), false).text = (isOpen ? "-" : "+");
                }
                // The label width shrinks with indentation but never drops below 60: indentX 20
                // gives 180 - 20 - 18 = 142, while indentX 120 would give 42 and is raised to 60.
                Text text = owner._hud.MakeSharpText(rectTransform, "Lbl", new Vector2(indentX + 16f, -1f), new Vector2(UnityEngine.Mathf.Max(60f, 180f - indentX - 18f), 20f), 10, TextAnchor.MiddleLeft, txtCol, true);
                text.horizontalOverflow = HorizontalWrapMode.Wrap;
                // Long labels wrap onto new lines but are cut at the 20 px height rather than
                // growing the row.
                text.verticalOverflow = VerticalWrapMode.Truncate;
                text.text = label;
                gameObject.AddComponent<Button>().onClick.AddListener(delegate
                {
                    // The click sound plays even when onToggle is null.
                    RensarenAudioManager.Instance?.PlayUiClick();
                    if (onToggle != null)
                    {
                        onToggle();
                    }
                });
            }

            /// <summary>
            /// Flips the owner's root-node open flag and rebuilds the whole window, so the tree is
            /// redrawn from the flag rather than patched in place.
            /// </summary>
            internal void ToggleRoot()
            {
                owner._learnRootOpen = !owner._learnRootOpen;
                owner.RenderLearnRecipeWindow();
            }

            internal string GetSelectedName()
            {
                return selRec.name;
            }

            internal string GetSelectedDesc()
            {
                return selRec.desc;
            }

            /// <summary>
            /// Returns how many of an item, looked up by code, the character holds across all
            /// inventory stacks; an unknown code gives 0.
            /// </summary>
            internal int CountItemByCode(string code)
            {
                RENSAREN.Core.RensarenGameItemDef itemByCode = wdb.GetItemByCode(code);
                if (itemByCode == null)
                {
                    return 0;
                }
                int total = 0;
                // Every stack with a matching id is summed, so stacks of 5 and 3 give 8.
                for (int i = 0; i < ch.inventory.Count; i++)
                {
                    if (ch.inventory[i].itemId == itemByCode.id)
                    {
                        total += ch.inventory[i].count;
                    }
                }
                return total;
            }

            /// <summary>
            /// Writes one label and value pair into condBox at height yTop: the grey label covers x
            /// 12 to 138 and the bold value, right-aligned in rightCol, covers x 138 to 288.
            /// </summary>
            internal void AddConditionRow(string nm, float yTop, string leftLbl, string rightVal, Color rightCol)
            {
                owner._hud.MakeText(condBox, nm + "_L", new Vector2(12f, yTop), new Vector2(126f, 18f), 10, TextAnchor.MiddleLeft, new Color(0.84f, 0.84f, 0.8f, 1f), false).text = leftLbl;
                Text text = owner._hud.MakeText(condBox, nm + "_R", new Vector2(138f, yTop), new Vector2(150f, 18f), 10, TextAnchor.MiddleRight, rightCol, true);
                text.fontStyle = FontStyle.Bold;
                text.text = rightVal;
            }

            /// <summary>
            /// Hides the learn window before toggling the HUD's "making" window, so the two are not
            /// open together.
            /// </summary>
            internal void OpenMakingWindow()
            {
                owner._learnRecipeWin.SetActive(false);
                owner._hud.ToggleWindow("making");
            }

            /// <summary>
            /// Tries to learn capSel through the world, stores the result message in the owner's
            /// _learnRecipeMsg and also shows it as a toast.
            /// </summary>
            internal void LearnSelected()
            {
                if (capSel == null)
                {
                    return;
                }
                string message;
                bool ok = owner._hud.World.TryLearnAlchemyRecipe(capSel, out message);
                if (ok)
                {
                    // The message is wrapped in a green colour tag on success and a red one on
                    // failure, for the window's rich-text display.
                    owner._learnRecipeMsg = "<color=#78ff98>" + message + "</color>";
                    owner._hud.ShowToast(message, true);
                    // Only a successful learn refreshes the other open windows, because a failed
                    // attempt changes nothing.
                    owner.RefreshOpenWindows();
                }
                else
                {
                    owner._learnRecipeMsg = "<color=#ff8478>" + message + "</color>";
                    owner._hud.ShowToast(message, true);
                    RensarenAudioManager.Instance?.PlayUiError();
                }
                // The rebuild runs on both paths, so the new message and the learned state appear
                // in the window.
                owner.RenderLearnRecipeWindow();
            }

            internal void Close()
            {
                owner._learnRecipeWin.SetActive(false);
            }
        }

        /// <summary>
        /// One category node of the recipe tree; capCat is the key kept in the owner's
        /// _learnClosedCats.
        /// </summary>
        private sealed class LearnCategoryContext
        {
            public string capCat;

            public LearnRecipeContext context;

            /// <summary>
            /// Categories are open by default: membership in _learnClosedCats marks a category as
            /// collapsed, and each call adds or removes capCat before the rebuild.
            /// </summary>
            internal void ToggleCategory()
            {
                if (context.owner._learnClosedCats.Contains(capCat))
                {
                    context.owner._learnClosedCats.Remove(capCat);
                }
                else
                {
                    context.owner._learnClosedCats.Add(capCat);
                }
                context.owner.RenderLearnRecipeWindow();
            }
        }
        
        /// <summary>
        /// One recipe row in the tree, reaching the owner through its category's context.
        /// </summary>
        private sealed class LearnRecipeRowContext
        {
            public RENSAREN.Core.RensarenCraftRecipeDef capRec;

            public LearnCategoryContext category;

            internal void Select()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                // Selection is stored as a recipe id on the owner, and the old message is cleared,
                // so the next render shows the new recipe without a stale result.
                category.context.owner._learnSelectedRecipeId = capRec.id;
                category.context.owner._learnRecipeMsg = "";
                category.context.owner.RenderLearnRecipeWindow();
            }

            internal string GetName()
            {
                return capRec.name;
            }

            internal string GetTooltip()
            {
                // Builds the hover text from the recipe's description, required level, learning
                // cost and four element costs; the degree shown is raised to at least 1, so a
                // degree of 0 displays as 1.
                return $"{capRec.desc}\n• Yêu cầu học: Cấp {capRec.reqLevel}, Phí {capRec.learnCostGold:N0} Vàng\n• Bậc {Mathf.Max(1, capRec.degree)}: Đất {capRec.earthCost} • Nước {capRec.waterCost} • Lửa {capRec.fireCost} • Gió {capRec.windCost}";
            }
        }

        /// <summary>
        /// LayoutKind.Auto lets the runtime choose the field order and packing of this struct.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct NamedBox {
            public string prefix;

            public RectTransform box;
        }

        /// <summary>
        /// Shared context for one render of the NPC content pane: the owner, the character and the
        /// number of shop pages, used by the storage, gold, shop, repair and modal buttons.
        /// </summary>
        private sealed class NpcContentContext
        {
            public RensarenWorldWindowsUI owner;

            public RENSAREN.Data.RensarenSavedCharacter ch;

            /// <summary>
            /// Number of pages in the current shop tab; NextShopPage uses it as the upper bound.
            /// </summary>
            public int totalPages;

            /// <summary>
            /// Each page change clamps the index and then re-renders; storage pages are kept within
            /// 0 to 4.
            /// </summary>
            internal void PrevStoragePage()
            {
                owner._storagePage = Mathf.Max(0, owner._storagePage - 1);
                owner.RenderNpcContent();
            }

            internal void NextStoragePage()
            {
                // The storage index is capped at 4, so from page 4 this call leaves it unchanged.
                owner._storagePage = Mathf.Min(4, owner._storagePage + 1);
                owner.RenderNpcContent();
            }

            /// <summary>
            /// The small and large gold buttons move fixed amounts of 10000 or 100000 between the
            /// character and the warehouse; a false result leaves the view unchanged.
            /// </summary>
            internal void DepositGoldSmall()
            {
                if (owner._hud.World.DepositGoldToWarehouse(10000L))
                {
                    owner.RenderNpcContent();
                    // The inventory window is refreshed only when it is visible, because a hidden
                    // window is rebuilt when it is opened.
                    if (owner._invWin.activeSelf)
                    {
                        owner.RefreshInventory();
                    }
                }
            }

            internal void DepositGoldLarge()
            {
                if (owner._hud.World.DepositGoldToWarehouse(100000L))
                {
                    owner.RenderNpcContent();
                    if (owner._invWin.activeSelf)
                    {
                        owner.RefreshInventory();
                    }
                }
            }

            internal void WithdrawGoldSmall()
            {
                if (owner._hud.World.WithdrawGoldFromWarehouse(10000L))
                {
                    owner.RenderNpcContent();
                    if (owner._invWin.activeSelf)
                    {
                        owner.RefreshInventory();
                    }
                }
            }

            internal void WithdrawGoldLarge()
            {
                if (owner._hud.World.WithdrawGoldFromWarehouse(100000L))
                {
                    owner.RenderNpcContent();
                    if (owner._invWin.activeSelf)
                    {
                        owner.RefreshInventory();
                    }
                }
            }

            /// <summary>
            /// Returning to the dialogue reopens it for the owner's _activeNpc; the store and
            /// specialty variants below do the same.
            /// </summary>
            internal void ReturnToDialogue()
            {
                owner.OpenNpcDialogue(owner._activeNpc);
            }

            internal void OpenStore()
            {
                owner.OpenNpcStoreMode(0);
            }
            
            internal void PrevShopPage()
            {
                owner._activeShopPage = Mathf.Max(0, owner._activeShopPage - 1);
                owner.RenderNpcContent();
            }

            internal void NextShopPage()
            {
                // The shop index is capped at totalPages - 1: with 3 pages, moving next from page
                // 2 stays on 2.
                owner._activeShopPage = Mathf.Min(totalPages - 1, owner._activeShopPage + 1);
                owner.RenderNpcContent();
            }

            internal void ReturnToDialogueFromStore()
            {
                owner.OpenNpcDialogue(owner._activeNpc);
            }

            internal void OpenTransport()
            {
                // Does nothing if the owner has no _menuFeatures.
                owner._menuFeatures?.OpenTransportBesideSpecialtyShop();
            }

            internal void ReturnToDialogueFromSpecialty()
            {
                owner.OpenNpcDialogue(owner._activeNpc);
            }
            
            /// <summary>
            /// Opening or closing the repair picker always closes the buy modal, so the two
            /// overlays are never shown at once.
            /// </summary>
            internal void ToggleRepairPicker()
            {
                owner._shopRepairPickerOpen = !owner._shopRepairPickerOpen;
                owner._shopBuyModalOpen = false;
                owner.RenderNpcContent();
            }

            internal void RepairAll()
            {
                // Re-renders only when the world reports a repair, so a refused repair-all leaves
                // the pane as it was.
                if (owner._hud.World.RepairAllEquipment(false, false))
                {
                    owner.RenderNpcContent();
                }
            }

            /// <summary>
            /// Close and Cancel both just drop the modal flag and re-render; no purchase is made on
            /// either.
            /// </summary>
            internal void CloseBuyModal()
            {
                owner._shopBuyModalOpen = false;
                owner.RenderNpcContent();
            }

            internal void CancelBuyModal()
            {
                owner._shopBuyModalOpen = false;
                owner.RenderNpcContent();
            }

            internal void CloseRepairPicker()
            {
                owner._shopRepairPickerOpen = false;
                owner.RenderNpcContent();
            }
        }

        /// <summary>
        /// One storage page tab; capPi is the page index it selects.
        /// </summary>
        private sealed class StoragePageTab
        {
            public int capPi;

            public NpcContentContext context;

            internal void Select()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                context.owner._storagePage = capPi;
                context.owner.RenderNpcContent();
            }
        }

        /// <summary>
        /// One entry in the repair picker; capKey and capNm are passed to the world's single-item
        /// repair.
        /// </summary>
        private sealed class RepairItemAction
        {
            public string capKey;

            public string capNm;

            public NpcContentContext context;

            internal void Repair()
            {
                if (context.owner._hud.World.RepairSingleEquipment(capKey, capNm))
                {
                    // The picker closes only after a successful repair; on refusal it stays open
                    // for another choice.
                    context.owner._shopRepairPickerOpen = false;
                    context.owner.RenderNpcContent();
                }
            }
        }

        /// <summary>
        /// One warehouse item cell: its tooltip title and body are built before the cell is created
        /// and returned unchanged on hover.
        /// </summary>
        private sealed class StorageItemSlot
        {
            public string tTitle;

            public string tBody;

            /// <summary>
            /// Warehouse slot index passed to the world on withdrawal.
            /// </summary>
            public int capIdx;

            public Action wdrAct;

            public NpcContentContext context;

            internal string GetTitle()
            {
                return tTitle;
            }

            internal string GetBody()
            {
                return tBody;
            }

            /// <summary>
            /// Withdraws the item at capIdx; the pane and a visible inventory window are redrawn
            /// only on success.
            /// </summary>
            internal void Withdraw()
            {
                if (context.owner._hud.World.WithdrawItemFromWarehouse(capIdx))
                {
                    context.owner.RenderNpcContent();
                    if (context.owner._invWin.activeSelf)
                    {
                        context.owner.RefreshInventory();
                    }
                }
            }

            /// <summary>
            /// Calls the stored wdrAct delegate; if it was never assigned, this throws a
            /// NullReferenceException.
            /// </summary>
            internal void InvokeWithdraw()
            {
                wdrAct();
            }
        }
        
        /// <summary>
        /// One shop tab button; capTi is the tab index, capTip its display name and cnt the item
        /// count shown in its tooltip.
        /// </summary>
        private sealed class ShopTab
        {
            public int capTi;

            public string capTip;

            public int cnt;

            public NpcContentContext context;

            internal void Select()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                // Switching tabs resets the page to 0 and closes the buy modal, because a page
                // index or an open purchase from the old tab would not match the new tab's items.
                context.owner._activeShopTab = capTi;
                context.owner._activeShopPage = 0;
                context.owner._shopBuyModalOpen = false;
                context.owner.RenderNpcContent();
            }

            internal string GetTip()
            {
                return capTip;
            }

            internal string GetTooltip()
            {
                return $"Gian hàng {capTip} ({cnt} vật phẩm)";
            }
        }
        
        /// <summary>
        /// One item cell in the shop grid, holding the item, its price and currency, the tax and
        /// hint lines for the tooltip, whether it is a trade good, and the capDev value passed on
        /// to BuyShopItem.
        /// </summary>
        private sealed class ShopItemSlot
        {
            public RENSAREN.Core.RensarenGameItemDef capIt;

            public int capPr;

            public string capCur;

            public string taxLine;

            public string buyHint;

            public bool isTradeGood;

            public int capDev;

            public NpcContentContext context;

            internal string GetTitle()
            {
                return RensarenWorldWindowsUI.BuildItemTooltipTitle(capIt, 0, 1, false);
            }

            /// <summary>
            /// The tooltip body is the item's normal stats text, built with zero upgrade level and
            /// zero white stats, followed by the price line, the tax line and the buy hint.
            /// </summary>
            internal string GetBody()
            {
                return RensarenWorldWindowsUI.BuildItemTooltipBody(context.ch, capIt, false, 0, 0, RensarenWorldWindowsUI.ZeroWhiteStats, null, 0, null) + $"\n\n<color=#ffe46b>Giá mua: <b>{capPr:N0} {capCur}</b></color>{taxLine}\n{buyHint}";
            }

            /// <summary>
            /// Trade goods and stackable items open the quantity modal with a preset amount; other
            /// items are bought one at a time at once.
            /// </summary>
            internal void OnClick()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                if (isTradeGood || capIt.maxStack > 1)
                {
                    context.owner._shopBuyModalOpen = true;
                    context.owner._shopBuyModalItemId = capIt.id;
                    context.owner._shopBuyModalPrice = capPr;
                    context.owner._shopBuyModalPayDev = capDev;
                    if (isTradeGood)
                    {
                        // For trade goods the room left in the cargo hold sets the ceiling, but
                        // never below 1, and 40 is used when there is no character. With capacity
                        // 100 and 80 units loaded the ceiling is 20.
                        int maxBuy = ((context.ch != null) ? Mathf.Max(1, RensarenJobTradeSystem.GetTransportCargoCapacity(context.ch) - RensarenJobTradeSystem.GetTotalCargoUnits(context.ch, null)) : 40);
                        // The preset quantity is 40 limited by that ceiling, so the example above
                        // opens the modal at 20.
                        context.owner._shopBuyModalQty = Mathf.Clamp(40, 1, maxBuy);
                    }
                    else
                    {
                        // Stackable consumables start at 10, or at maxStack if that is smaller, so
                        // a maxStack of 5 gives 5; other stackables start at 1.
                        context.owner._shopBuyModalQty = ((capIt.slot == "consumable") ? Mathf.Min(10, capIt.maxStack) : 1);
                    }
                    context.owner.RenderNpcContent();
                    return;
                }
                // Direct purchase of a single non-stackable item; on success the quick bar is
                // refreshed too, because the new item may belong on it.
                if (context.owner._hud.World.BuyShopItem(capIt.id, capPr, 1, capDev))
                {
                    context.owner._hud.ShowToast($"Đã mua {capIt.name} (-{capPr:N0} {capCur})!", true);
                    if (context.owner._invWin.activeSelf)
                    {
                        context.owner.RefreshInventory();
                    }
                    context.owner._hud.RefreshQuickBar();
                    context.owner.RenderNpcContent();
                }
            }

            /// <summary>
            /// Buys without opening the modal: trade goods go through RensarenJobTradeSystem for 40
            /// units, other items through BuyShopItem.
            /// </summary>
            internal void OnQuickBuy()
            {
                if (isTradeGood)
                {
                    RensarenJobTradeSystem jobTrade = context.owner._hud.World?.JobTrade;
                    if (jobTrade != null)
                    {
                        string msg;
                        // The success flag is not checked; any message the trade system returns is
                        // shown, and the panels are refreshed either way.
                        jobTrade.TryBuyTradeGood(capIt.id, 40, out msg);
                        if (!string.IsNullOrEmpty(msg))
                        {
                            context.owner._hud.ShowToast(msg, true);
                        }
                        // The pet transport window is refreshed because its cargo display changes
                        // after a trade-good purchase.
                        context.owner._menuFeatures?.RefreshWindow("pet_transport");
                        if (context.owner._invWin.activeSelf)
                        {
                            context.owner.RefreshInventory();
                        }
                        context.owner.RenderNpcContent();
                    }
                    return;
                }
                // Consumables that stack are bought up to 10 at a time, or maxStack if that is
                // smaller; everything else is bought singly.
                int qty = ((capIt.maxStack > 1 && capIt.slot == "consumable") ? Mathf.Min(10, capIt.maxStack) : 1);
                if (context.owner._hud.World.BuyShopItem(capIt.id, capPr, qty, capDev))
                {
                    // The total in the toast is computed in long, so a large unit price times the
                    // quantity cannot overflow int.
                    context.owner._hud.ShowToast($"Đã mua {capIt.name}{((qty > 1) ? $" x{qty}" : "")} (-{(long)capPr * (long)qty:N0} {capCur})!", true);
                    if (context.owner._invWin.activeSelf)
                    {
                        context.owner.RefreshInventory();
                    }
                    context.owner._hud.RefreshQuickBar();
                    context.owner.RenderNpcContent();
                }
            }
        }

        /// <summary>
        /// Sell-all button for carried cargo; thiefDen is passed to the trade system and selects
        /// which selling rule it applies.
        /// </summary>
        private sealed class CargoSellAction
        {
            public bool thiefDen;

            public NpcContentContext context;

            internal void SellAll()
            {
                RensarenJobTradeSystem jobTrade = context.owner._hud.World?.JobTrade;
                if (jobTrade != null)
                {
                    string msg;
                    // The two long results of the sale are discarded; only the message is shown.
                    jobTrade.TrySellAllCargo(thiefDen, out long _, out long _, out msg);
                    if (!string.IsNullOrEmpty(msg))
                    {
                        context.owner._hud.ShowToast(msg, true);
                    }
                    context.owner._menuFeatures?.RefreshWindow("pet_transport");
                    if (context.owner._invWin.activeSelf)
                    {
                        context.owner.RefreshInventory();
                    }
                    context.owner.RenderNpcContent();
                }
            }
        }

        /// <summary>
        /// One buyback cell: bdef is the item definition, bbe the stored sale record with its
        /// upgrade level, white stats and magic options, and capBi its index in the buyback list.
        /// </summary>
        private sealed class BuybackSlot
        {
            public RENSAREN.Core.RensarenGameItemDef bdef;

            public RensarenWorldManager.RensarenBuybackEntry bbe;

            public int capBi;

            public NpcContentContext context;

            internal string GetBody()
            {
                // The tooltip is built from the stored sale record, so it shows the item as it was
                // sold, followed by the buyback price.
                return RensarenWorldWindowsUI.BuildItemTooltipBody(context.ch, bdef, false, bbe.optLevel, bbe.whitePct, bbe.whiteStats, bbe.magicOpts, 0, null) + $"\n\n<color=#ffe46b>Giá mua lại: <b>{bbe.totalSellPrice:N0} Vàng</b></color>\n<color=#88ff99>Nhấp để mua lại vật phẩm này</color>";
            }

            internal void Buyback()
            {
                // The world is given only the buyback index, so that index must still match the
                // list shown to the player.
                if (context.owner._hud.World.BuybackShopItem(capBi))
                {
                    context.owner.RenderNpcContent();
                    if (context.owner._invWin.activeSelf)
                    {
                        context.owner.RefreshInventory();
                    }
                    context.owner._hud.RefreshQuickBar();
                }
            }
        }
        
        /// <summary>
        /// Hover title for a buyback cell; bbHasBlue is passed to the title builder together with
        /// the stored upgrade level and count.
        /// </summary>
        private sealed class BuybackTitle
        {
            public bool bbHasBlue;

            public BuybackSlot slot;

            internal string GetTitle()
            {
                return "[Mua lại] " + RensarenWorldWindowsUI.BuildItemTooltipTitle(slot.bdef, slot.bbe.optLevel, slot.bbe.count, bbHasBlue);
            }
        }
        
        /// <summary>
        /// Quantity modal for trade goods, which previews the cost, expected sale value, profit and
        /// star grade as the quantity changes.
        /// </summary>
        private sealed class TradeBuyModal
        {
            public RectTransform mod;

            public Sprite bbSp;

            public int maxBuy;

            public InputField qtyInp;

            public int unitPr;

            /// <summary>
            /// Cargo units already carried, added to the chosen quantity when grading the load.
            /// </summary>
            public int curCargo;

            /// <summary>
            /// curCid and nextCid identify the current and next stop of the route, and jLv is
            /// passed with them to the profit multiplier.
            /// </summary>
            public int curCid;

            public int nextCid;

            public int jLv;

            public Text buySumT;

            public Text profitSumT;

            public Text sellSumT;

            public Text gradeT;

            /// <summary>
            /// Total cargo capacity, shown as the denominator of the grade line.
            /// </summary>
            public int capCargo;

            public int capItemId;

            public NpcContentContext context;

            /// <summary>
            /// Adds a right-aligned label at x 18 and a value box at x 122 on row y, and returns
            /// the value Text so SetQuantity can update it later.
            /// </summary>
            internal Text MakeSummaryRow(string id, float y, string lbl, Color valCol)
            {
                Text text = context.owner._hud.MakeText(mod, "L_" + id, new Vector2(18f, y), new Vector2(96f, 22f), 10, TextAnchor.MiddleRight, new Color(0.92f, 0.9f, 0.8f, 1f), true);
                text.text = lbl;
                RectTransform rectTransform = context.owner._hud.MakeBox(mod, "B_" + id, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(122f, y), new Vector2(174f, 22f), new Color(0.03f, 0.035f, 0.045f, 0.96f), 1f, false);
                // Without the sliced background sprite, the value box gets a gold border instead.
                if (bbSp != null)
                {
                    Image image2 = rectTransform.GetComponent<Image>();
                    image2.sprite = bbSp;
                    image2.type = Image.Type.Sliced;
                    image2.color = Color.white;
                }
                else
                {
                    context.owner._hud.AddGoldBorder(rectTransform, new Color(0.52f, 0.45f, 0.24f, 0.85f));
                }
                Text text2 = context.owner._hud.MakeText(rectTransform, "V", new Vector2(6f, 0f), new Vector2(162f, 22f), 10, TextAnchor.MiddleRight, valCol, true);
                text2.fontStyle = FontStyle.Bold;
                return text2;
            }

            /// <summary>
            /// Clamps the quantity to 1 through maxBuy, stores it on the owner, and recomputes
            /// every summary line from it.
            /// </summary>
            internal void SetQuantity(int newQ, bool syncText)
            {
                context.owner._shopBuyModalQty = Mathf.Clamp(newQ, 1, maxBuy);
                // The input is rewritten only when asked and only if it differs, without firing
                // the change callback, so the edit does not start a loop.
                if (syncText && qtyInp.text != context.owner._shopBuyModalQty.ToString())
                {
                    qtyInp.SetTextWithoutNotify(context.owner._shopBuyModalQty.ToString());
                }
                // For example, unit price 100 times quantity 40 gives a buy total of 4000.
                long buyTotal = (long)unitPr * context.owner._shopBuyModalQty;
                // The grade is taken from the whole load after purchase, meaning carried cargo
                // plus the new quantity, not from the new quantity alone.
                int tradeStarRating = RensarenJobTradeSystem.GetTradeStarRating(curCargo + context.owner._shopBuyModalQty);
                float routeProfitMultiplier = RensarenJobTradeSystem.GetRouteProfitMultiplier(curCid, nextCid, tradeStarRating, jLv, false);
                // The sale value is the buy total times the route multiplier, rounded: 4000 at
                // 1.25 gives 5000 and a profit of 1000.
                long sellTotal = (long)System.Math.Round((double)((float)buyTotal * routeProfitMultiplier));
                // A multiplier below 1 would make the profit negative, so it is floored at 0 and
                // shown as "+0".
                long profit = System.Math.Max(0L, sellTotal - buyTotal);
                buySumT.text = $"{buyTotal:N0} Vàng";
                profitSumT.text = $"+{profit:N0} Vàng";
                sellSumT.text = $"{sellTotal:N0} Vàng";
                gradeT.text = $"{RensarenJobTradeSystem.FormatStars(tradeStarRating)} ({curCargo + context.owner._shopBuyModalQty:N0}/{capCargo:N0})";
            }

            /// <summary>
            /// Only whole numbers of 1 or more are applied while typing; the text is rewritten only
            /// when the value exceeds maxBuy, so typing 500 with a limit of 120 snaps it to 120.
            /// </summary>
            internal void OnQtyChanged(string v)
            {
                int result;
                if (int.TryParse(v, out result) && result >= 1)
                {
                    SetQuantity(result, result > maxBuy);
                }
            }

            internal void OnQtyEndEdit(string v)
            {
                // On end of edit an unparsable entry leaves result at 0, which the clamp raises to
                // 1.
                int.TryParse(v, out var result);
                SetQuantity(result, true);
            }

            internal void AddBatch()
            {
                // Adds 40 units per press, still limited by maxBuy.
                SetQuantity(context.owner._shopBuyModalQty + 40, true);
            }

            internal void SetMax()
            {
                SetQuantity(maxBuy, true);
            }

            /// <summary>
            /// Buys the current quantity through the trade system; the modal stays open on failure
            /// so the quantity can be changed.
            /// </summary>
            internal void Confirm()
            {
                RensarenJobTradeSystem jobTrade = context.owner._hud.World?.JobTrade;
                if (jobTrade != null)
                {
                    string msg;
                    bool purchased = jobTrade.TryBuyTradeGood(capItemId, context.owner._shopBuyModalQty, out msg);
                    if (!string.IsNullOrEmpty(msg))
                    {
                        context.owner._hud.ShowToast(msg, true);
                    }
                    if (purchased)
                    {
                        context.owner._shopBuyModalOpen = false;
                    }
                    context.owner._menuFeatures?.RefreshWindow("pet_transport");
                    if (context.owner._invWin.activeSelf)
                    {
                        context.owner.RefreshInventory();
                    }
                    context.owner.RenderNpcContent();
                }
            }
        }
        
        /// <summary>
        /// Quantity modal for ordinary stackable shop items, showing the total price as the
        /// quantity changes.
        /// </summary>
        private sealed class ShopBuyModal
        {
            public int maxBuy;

            public InputField qtyInput;

            public Text prValT;

            public int unitPr;

            public RectTransform mod;

            public int capId;

            public int capPr;

            public int capDev;

            public string capNm;

            public string capCur;

            public NpcContentContext context;

            /// <summary>
            /// Clamps to 1 through maxBuy, stores the value on the owner, and shows unitPr times
            /// the quantity as a long, so large totals do not overflow.
            /// </summary>
            internal void SetQuantity(int newQ, bool syncInputText)
            {
                context.owner._shopBuyModalQty = Mathf.Clamp(newQ, 1, maxBuy);
                if (syncInputText && qtyInput.text != context.owner._shopBuyModalQty.ToString())
                {
                    qtyInput.SetTextWithoutNotify(context.owner._shopBuyModalQty.ToString());
                }
                prValT.text = ((long)unitPr * context.owner._shopBuyModalQty).ToString("N0");
            }

            internal void OnQtyChanged(string val)
            {
                int result;
                if (int.TryParse(val, out result) && result >= 1)
                {
                    // While typing, the input is rewritten only when the value exceeds maxBuy, as
                    // in the trade modal.
                    SetQuantity(result, result > maxBuy);
                }
                else
                {
                    // An empty, non-numeric or below-1 entry shows the price of a single unit but
                    // leaves the stored quantity unchanged.
                    prValT.text = unitPr.ToString("N0");
                }
            }

            internal void OnQtyEndEdit(string val)
            {
                // On end of edit an unparsable entry is treated as 1.
                if (!int.TryParse(val, out var result))
                {
                    result = 1;
                }
                SetQuantity(result, true);
            }

            /// <summary>
            /// Builds a small 22.4 by 13.44 step button on the modal from the sprite at ddjPath;
            /// without that sprite it falls back to a dark box with fallbackTxt as its text.
            /// </summary>
            internal void MakeStepButton(string sName, Vector2 sPos, string ddjPath, string fallbackTxt, Action onClick)
            {
                RectTransform rectTransform = context.owner._hud.MakeBox(mod, sName, new Vector2(0f, 1f), new Vector2(0f, 1f), sPos, new Vector2(22.4f, 13.440001f), Color.white, 1f, false);
                Image component = rectTransform.GetComponent<Image>();
                Sprite sprite = RensarenWorldWindowsUI.UiSp(ddjPath);
                if (sprite != null)
                {
                    component.sprite = sprite;
                }
                else
                {
                    component.color = new Color(0.22f, 0.19f, 0.13f, 0.96f);
                    context.owner._hud.MakeText(rectTransform, "T", Vector2.zero, new Vector2(22.4f, 13.440001f), 8, TextAnchor.MiddleCenter, Color.white, false).text = fallbackTxt;
                }
                Button button = rectTransform.gameObject.AddComponent<Button>();
                button.targetGraphic = component;
                if (sprite != null)
                {
                    // Pressed and hover states are looked up under the same path with ".png"
                    // replaced by ".ddj".
                    RensarenUiFactory.ApplyButtonSpriteState(button, ddjPath.Replace(".png", ".ddj"));
                }
                button.onClick.AddListener(delegate
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    onClick?.Invoke();
                });
            }

            /// <summary>
            /// Each step moves the quantity by one, and SetQuantity keeps it between 1 and maxBuy.
            /// </summary>
            internal void Increment()
            {
                SetQuantity(context.owner._shopBuyModalQty + 1, true);
            }

            internal void Decrement()
            {
                SetQuantity(context.owner._shopBuyModalQty - 1, true);
            }

            internal void SetMax()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                SetQuantity(maxBuy, true);
            }

            internal void Confirm()
            {
                // The quantity is clamped again at confirm time, so a value left out of range by
                // the owner's state is never sent.
                int qty = Mathf.Clamp(context.owner._shopBuyModalQty, 1, maxBuy);
                if (context.owner._hud.World.BuyShopItem(capId, capPr, qty, capDev))
                {
                    // The modal closes and the panels refresh only after the world accepts the
                    // purchase; on refusal it stays open.
                    context.owner._hud.ShowToast($"Đã mua {capNm} x{qty} (-{(long)capPr * (long)qty:N0} {capCur})!", true);
                    context.owner._shopBuyModalOpen = false;
                    if (context.owner._invWin.activeSelf)
                    {
                        context.owner.RefreshInventory();
                    }
                    context.owner._hud.RefreshQuickBar();
                    context.owner.RenderNpcContent();
                }
            }
        }
    }
        
        // Brings the configured window root to the front of its siblings when it is pressed.
        public class RensarenWindowBringToFront : MonoBehaviour, UnityEngine.EventSystems.IPointerDownHandler
        {
            /// <summary>
            /// Window root to raise; it stays null until Configure is called, and while it is null
            /// a press does nothing.
            /// </summary>
            private RectTransform _target;

            public void Configure(RectTransform target)
            {
                _target = target;
            }

            public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
            {
                if (_target != null)
                {
                    // The last sibling is drawn last by uGUI, so the window appears above the
                    // others under the same parent.
                    _target.SetAsLastSibling();
                }
            }
        }

        // When a window is disabled and re-enabled (e.g. the user closes and reopens Menu),
        // reset its scroll content back to the top instead of remembering the last scroll Y.
        public class RensarenWindowScrollTopOnEnable : MonoBehaviour
        {
            /// <summary>
            /// Scroll view to reset; it stays null until Bind is called, and while it is null
            /// enabling does nothing.
            /// </summary>
            private UnityEngine.UI.ScrollRect _sr;

            public void Bind(UnityEngine.UI.ScrollRect sr)
            {
                _sr = sr;
            }

            private void OnEnable()
            {
                if (_sr != null)
                {
                    // A vertical normalized position of 1 is the top of a ScrollRect.
                    _sr.verticalNormalizedPosition = 1f;
                }
            }
        }
}

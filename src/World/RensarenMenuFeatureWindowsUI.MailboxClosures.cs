/*
 * Supports the feature-windows UI with small value structs that group captured values for its
 * builders, closure classes that back button callbacks, and two drop-target components for
 * dragging inventory items into alchemy and stall slots. The job/trade callbacks change state on
 * the window (current tab, selected city, status message) and then call RefreshJobTrade so the
 * window redraws from that state. The mailbox callbacks work the same way: they set the mode,
 * draft fields, selection or sort flags and then call RefreshMailbox. The mode has four values: 0
 * is the inbox, 1 reads a letter, 2 writes one and 3 picks group recipients. Any callback that
 * changes a letter list saves the profile and refreshes the HUD mailbox badge before the redraw.
 */
using RENSAREN.Core;
using RENSAREN.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RENSAREN.World
{
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        private struct InnerFrameScope
        {
            public string prefix;

            public RectTransform box;
        }

        private struct GuideListScope
        {
            public Transform gList;
        }

        private struct OptGroupTabScope
        {
            public Sprite optTabSp;
        }

        /// <summary>
        /// Holds two seller tables, a shared random generator, a running id counter and the world
        /// database, so offer-seeding code can take them as one value. Because this is a struct,
        /// assigning it gives the copy its own nextId, so code that hands out ids has to pass it by
        /// ref or write the counter back.
        /// </summary>
        private struct MarketOfferSeedScope
        {
            public (string, string)[] euSellers;

            public (string, string)[] chSellers;

            public System.Random rng;

            public RensarenMenuFeatureWindowsUI window;

            public int nextId;

            public RensarenWorldDatabase wdb;
        }

        private struct DropdownPanelScope
        {
            public RectTransform ddPanel;

            public float rowH;
        }

        private struct FortTableHeaderScope
        {
            public RectTransform tableBox;

            public Sprite hdrBarSp;
        }

        private struct FortGuildHeaderScope
        {
            public RectTransform gBox;

            public Sprite hdrBarSp;
        }

        private struct JobRightColumnScope
        {
            public RectTransform rightCol;
        }

        private sealed partial class JobTradeScope
        {
            /// <summary>
            /// Builds a 23px-tall header cell anchored to the top-left of the right column at (x,
            /// -5). It uses the sliced bar sprite when one is set and a flat dark fill when it is
            /// not. The label is inset 3px on each side, so w = 100 gives a 94px-wide centred text.
            /// The scope is taken by ref so the struct is not copied on each call.
            /// </summary>
            internal void MakeRightColumnHeader(string hName, float x, float w, string lbl, ref JobRightColumnScope a)
            {
                RectTransform rect = owner._hud.MakeBox(a.rightCol, hName, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -5f), new Vector2(w, 23f), Color.white, 1f, false);
                Image component = rect.GetComponent<Image>();
                if (bar02Mid != null)
                {
                    component.sprite = bar02Mid;
                    component.type = Image.Type.Sliced;
                }
                else
                {
                    component.color = new Color(0.14f, 0.16f, 0.2f, 0.96f);
                }

                owner._hud.MakeText(rect, "T", new Vector2(3f, -2f), new Vector2(w - 6f, 19f), 9, TextAnchor.MiddleCenter, new Color(1f, 0.93f, 0.64f, 1f), true).text = lbl;
            }

            /// <summary>
            /// Closes the job window first and then asks the outer owner to open the current city's
            /// shop. When _owner is null, the window still closes but no shop opens.
            /// </summary>
            internal void OpenSpecialtyShop()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                owner.SetOpen("job", false);
                owner._owner?.OpenCurrentCitySpecialtyShop();
            }

            /// <summary>
            /// Only sets the status line and rebuilds the window, and the rebuild is what redraws
            /// the table. Nothing here recalculates prices.
            /// </summary>
            internal void RefreshPriceTable()
            {
                owner._jobLastMsg = "<color=#88e8ff>Đã cập nhật bảng giá đặc sản liên thành mới nhất!</color>";
                owner.RefreshJobTrade();
            }

            /// <summary>
            /// Does the same as OpenSpecialtyShop but plays no click sound.
            /// </summary>
            internal void OpenSpecialtyShopQuietly()
            {
                owner.SetOpen("job", false);
                owner._owner?.OpenCurrentCitySpecialtyShop();
            }

            internal void OpenPetTransport()
            {
                owner.SetOpen("pet_transport", true);
            }

            /// <summary>
            /// Sells all cargo without the rune bonus; SellAllCargoAtThiefDen below is the same call with the bonus.
            /// Both refresh the other open windows, since gold and xp may change.
            /// </summary>
            internal void SellAllCargo()
            {
                string msg;
                // The gold and xp outputs are discarded. Only the message text and the success
                // flag decide what is shown.
                if (jt.TrySellAllCargo(atThiefDen: false, out long gold, out long xp, out msg))
                {
                    owner._jobLastMsg = "<color=#7cff98><b>" + msg + "</b></color>";
                }
                else
                {
                    owner._jobLastMsg = "<color=#ff8278>" + msg + "</color>";
                }

                owner.RefreshJobTrade();
                owner._owner.RefreshOpenWindows();
            }

            /// <summary>
            /// On success the job window closes, but the message is still stored in _jobLastMsg, so
            /// it shows the next time the window is drawn.
            /// </summary>
            internal void StartHunterPatrol()
            {
                string msg;
                if (jt.TryStartHunterPatrol(out msg))
                {
                    owner._jobLastMsg = "<color=#78e8ff>" + msg + "</color>";
                    owner.SetOpen("job", false);
                }
                else
                {
                    owner._jobLastMsg = "<color=#ff8278>" + msg + "</color>";
                }

                // Runs on both branches, so a failed start redraws the still-open window with the
                // red error message.
                owner.RefreshJobTrade();
            }

            internal void HireAlliedHunterEscort()
            {
                string msg;
                if (jt.TryHireAlliedHunterEscort(out msg))
                {
                    owner._jobLastMsg = "<color=#68ffc2>" + msg + "</color>";
                    owner.SetOpen("job", false);
                }
                else
                {
                    owner._jobLastMsg = "<color=#ff8278>" + msg + "</color>";
                }

                owner.RefreshJobTrade();
            }

            /// <summary>
            /// A failed claim is shown in yellow rather than the red used for other failures, and
            /// the window stays open on both results.
            /// </summary>
            internal void ClaimHunterWeeklyReward()
            {
                string msg;
                if (jt.TryClaimHunterWeeklyReward(out msg))
                {
                    owner._jobLastMsg = "<color=#7cff98>" + msg + "</color>";
                }
                else
                {
                    owner._jobLastMsg = "<color=#ffd870>" + msg + "</color>";
                }

                owner.RefreshJobTrade();
            }

            /// <summary>
            /// Follows the same pattern as StartHunterPatrol: on success it closes the window, and
            /// on failure it keeps it open with a red message.
            /// </summary>
            internal void StartThiefAmbush()
            {
                string msg;
                if (jt.TryStartThiefAmbush(out msg))
                {
                    owner._jobLastMsg = "<color=#ff9878>" + msg + "</color>";
                    owner.SetOpen("job", false);
                }
                else
                {
                    owner._jobLastMsg = "<color=#ff8278>" + msg + "</color>";
                }

                owner.RefreshJobTrade();
            }

            internal void SellAllCargoAtThiefDen()
            {
                string msg;
                if (jt.TrySellAllCargo(atThiefDen: true, out long gold, out long xp, out msg))
                {
                    owner._jobLastMsg = "<color=#7cff98><b>" + msg + "</b></color>";
                }
                else
                {
                    owner._jobLastMsg = "<color=#ff8278>" + msg + "</color>";
                }

                owner.RefreshJobTrade();
                owner._owner.RefreshOpenWindows();
            }
        }

        /// <summary>
        /// Each tab button gets its own instance, so each callback keeps its own tab index instead
        /// of sharing one loop variable.
        /// </summary>
        private sealed class JobTabClosure
        {
            public int capTi;

            public JobTradeScope jobTrade;

            public JobTabClosure()
            {
            }

            internal void SelectTab()
            {
                jobTrade.owner._jobTab = capTi;
                jobTrade.owner.RefreshJobTrade();
            }
        }

        private sealed class JobJoinClosure
        {
            public bool isCur;

            public int capJob;

            public JobTradeScope jobTrade;

            public JobJoinClosure()
            {
            }

            /// <summary>
            /// When the job is already the current one, this only switches tabs: capJob 1 opens tab
            /// 1 and any other job, such as 2, opens tab 2. Otherwise it tries to join and then
            /// refreshes every open window, since joining can change shared character state.
            /// </summary>
            internal void JoinOrShowJob()
            {
                if (isCur)
                {
                    jobTrade.owner._jobTab = ((capJob == 1) ? 1 : 2);
                    jobTrade.owner.RefreshJobTrade();
                }
                else
                {
                    // The character name is used only when the alias input field does not exist.
                    // An existing field with empty text passes the empty string through to
                    // TryJoinJob.
                    string alias = ((jobTrade.owner._jobAliasInput != null) ? jobTrade.owner._jobAliasInput.text : jobTrade.ch.characterName);
                    if (jobTrade.jt.TryJoinJob(capJob, alias, out var msg))
                    {
                        jobTrade.owner._jobLastMsg = "<color=#7cff98>" + msg + "</color>";
                    }
                    else
                    {
                        jobTrade.owner._jobLastMsg = "<color=#ff8278>" + msg + "</color>";
                    }

                    jobTrade.owner.RefreshJobTrade();
                    jobTrade.owner._owner.RefreshOpenWindows();
                }
            }
        }

        private sealed class TradeCityClosure
        {
            public int capCid;

            public JobTradeScope jobTrade;

            public TradeCityClosure()
            {
            }

            /// <summary>
            /// Stores the chosen city id on the window, and the rebuild reads it to show that
            /// city's data.
            /// </summary>
            internal void SelectCity()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                jobTrade.owner._jobTradeSelectedCityId = capCid;
                jobTrade.owner.RefreshJobTrade();
            }
        }

        /// <summary>
        /// Shared state for all the mailbox callbacks built in one redraw: the window, the
        /// character whose letters are shown, the inbox container and the column sprite. The two
        /// predicate fields are created on first use and then reused.
        /// </summary>
        private sealed class MailboxScope
        {
            public RensarenMenuFeatureWindowsUI window;

            public RensarenSavedCharacter ch;

            public RectTransform inboxBox;

            public Sprite colSp;

            public Predicate<RensarenLetterEntry> letterToReadPredicate;

            public Predicate<RensarenLetterEntry> letterToDeletePredicate;

            public MailboxScope()
            {
            }

            /// <summary>
            /// Checks for null, so it can be used on lists that may hold null entries.
            /// </summary>
            internal bool IsOpenLetter(RensarenLetterEntry x)
            {
                return x != null && x.id == window._mailSelectedId;
            }

            internal void CloseReadPage()
            {
                window._mailMode = 0;
                window.RefreshMailbox();
            }

            /// <summary>
            /// Each field is taken from its input control when that control exists, otherwise from
            /// the stored draft, then trimmed, with null becoming "". The checks run in order:
            /// recipient, then body, then a default title for an empty title, then the mailbox
            /// capacity. The first check that fails shows a toast and stops the send without
            /// changing anything.
            /// </summary>
            internal void SendLetter()
            {
                string recipientName = ((window._mailToInput != null) ? window._mailToInput.text : window._mailDraftTo)?.Trim() ?? "";
                string titleText = ((window._mailTitleInput != null) ? window._mailTitleInput.text : window._mailDraftTitle)?.Trim() ?? "";
                string bodyText = ((window._mailBodyInput != null) ? window._mailBodyInput.text : window._mailDraftBody)?.Trim() ?? "";
                if (string.IsNullOrEmpty(recipientName))
                {
                    window._hud.ShowToast("Hãy nhập tên nhân vật nhận thư!", true);
                    return;
                }

                if (string.IsNullOrEmpty(bodyText))
                {
                    window._hud.ShowToast("Hãy nhập nội dung thư!", true);
                    return;
                }

                if (string.IsNullOrEmpty(titleText))
                {
                    titleText = "Thư cá nhân";
                }

                if (ch.letters.Count >= MaxMailboxCapacity)
                {
                    window._hud.ShowToast("Hộp thư đã đầy (tối đa 50 thư), hãy xóa bớt thư cũ!", true);
                    return;
                }

                // Compared with OrdinalIgnoreCase, so a recipient typed in different letter case
                // from the character's name still counts as mail to self.
                bool isSelfMail = string.Equals(recipientName, ch.characterName, StringComparison.OrdinalIgnoreCase);
                // The new letter goes only into this character's own list, at index 0. Mail to
                // self keeps the character's name as sender and is unread. Any other recipient
                // produces a read entry whose sender field is a sent-to label holding the
                // recipient name. attachmentClaimed is true, so this entry never offers anything
                // to claim.
                ch.letters.Insert(0, new RensarenLetterEntry
                {
                    id = window.NextLetterId(ch),
                    sender = (isSelfMail ? ch.characterName : ("[Đã gửi → " + recipientName + "]")),
                    senderRace = ch.race,
                    title = titleText,
                    body = bodyText,
                    receivedTime = FormatAuthenticLetterTime(DateTime.Now),
                    isRead = !isSelfMail,
                    attachmentClaimed = true
                });
                // Saves before the drafts are cleared and the mode goes back to inbox, so the next
                // write starts from empty fields.
                RensarenSaveProfileStore.Save();
                window._hud.RefreshMailboxHudBadge();
                window._mailDraftTo = "";
                window._mailDraftTitle = "";
                window._mailDraftBody = "";
                window._mailMode = 0;
                window._hud.ShowToast("Đã gửi thư thành công đến [" + recipientName + "]!", true);
                window.RefreshMailbox();
            }

            internal void CancelWrite()
            {
                window._mailMode = 0;
                window.RefreshMailbox();
            }

            /// <summary>
            /// Joins all selected names with ", " into one recipient string, for example "An,
            /// Binh". SendLetter later treats that string as one name, so it is not checked name by
            /// name and it makes a single sent entry. The title tag depends on whether union or
            /// guild mode was picked.
            /// </summary>
            internal void ComposeGroupMail()
            {
                if (window._mailMultiSelected.Count == 0)
                {
                    window._hud.ShowToast("Hãy chọn ít nhất 1 người nhận!", true);
                    return;
                }

                window._mailDraftTo = string.Join(", ", window._mailMultiSelected);
                window._mailDraftTitle = (window._mailMultiIsUnion ? "[Thư Liên minh]" : "[Thư Bang hội]");
                window._mailDraftBody = "";
                window._mailMode = 2;
                window.RefreshMailbox();
            }

            internal void BackToInbox()
            {
                window._mailMode = 0;
                window.RefreshMailbox();
            }

            /// <summary>
            /// Makes a 22px-tall clickable header cell at (x, -4) inside the inbox box. When colSp
            /// is null the Image has no sprite and gets a flat dark colour instead. The click plays
            /// the UI sound before calling onClick, which may be null.
            /// </summary>
            internal void MakeColumnButton(string n, float x, float w, string lbl, Action onClick)
            {
                RectTransform rect = window._hud.MakeBox(inboxBox, n, new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(x, -4f), new Vector2(w, 22f), Color.white, 1f, false);
                Image component = rect.GetComponent<Image>();
                component.sprite = colSp;
                if (colSp == null)
                {
                    component.color = new Color(0.14f, 0.14f, 0.16f, 0.96f);
                }

                Text text = window._hud.MakeText(rect, "T", Vector2.zero, new Vector2(w, 22f), 10, TextAnchor.MiddleCenter, new Color(1f, 0.94f, 0.72f, 1f), true);
                text.fontStyle = FontStyle.Bold;
                text.text = lbl;
                Button button = rect.gameObject.AddComponent<Button>();
                button.onClick.AddListener(delegate
                {
                    RensarenAudioManager.Instance?.PlayUiClick();
                    onClick?.Invoke();
                });
            }

            /// <summary>
            /// Sets ascending to !(bySender &amp;&amp; asc). Clicking again while already sorting
            /// by sender flips the direction, and switching over from id sort always starts
            /// ascending.
            /// </summary>
            internal void SortBySender()
            {
                window._mailSortAsc = ((!window._mailSortBySender || !window._mailSortAsc));
                window._mailSortBySender = true;
                window.RefreshMailbox();
            }

            /// <summary>
            /// Sets ascending to (!bySender &amp;&amp; !asc). Clicking again while already sorting
            /// by id flips the direction, and switching over from sender sort always starts
            /// descending.
            /// </summary>
            internal void SortById()
            {
                window._mailSortAsc = ((!window._mailSortBySender && !window._mailSortAsc));
                window._mailSortBySender = false;
                window.RefreshMailbox();
            }

            /// <summary>
            /// For descending order the arguments are swapped rather than the result negated. The
            /// comparison is ordinal and ignores case, so "an" and "An" compare equal.
            /// </summary>
            internal int CompareBySender(RensarenLetterEntry a, RensarenLetterEntry b)
            {
                if (!window._mailSortAsc)
                {
                    return string.Compare(b.sender, a.sender, StringComparison.OrdinalIgnoreCase);
                }

                return string.Compare(a.sender, b.sender, StringComparison.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Uses the same swapped-argument approach as CompareBySender, applied to the numeric
            /// id.
            /// </summary>
            internal int CompareById(RensarenLetterEntry a, RensarenLetterEntry b)
            {
                if (!window._mailSortAsc)
                {
                    return b.id.CompareTo(a.id);
                }

                return a.id.CompareTo(b.id);
            }

            /// <summary>
            /// Unlike IsOpenLetter, this reads x.id directly and expects non-null entries.
            /// </summary>
            internal bool IsSelectedLetter(RensarenLetterEntry x)
            {
                return x.id == window._mailSelectedId;
            }

            internal void WriteNewLetter()
            {
                window._mailDraftTo = "";
                window._mailDraftTitle = "";
                window._mailDraftBody = "";
                window._mailMode = 2;
                window.RefreshMailbox();
            }

            /// <summary>
            /// A selected id of zero or below means nothing is selected, and the delete paths set
            /// it to -1 when the list empties. A positive id must also match a letter that still
            /// exists before read mode (1) opens. The predicate is created once and kept in
            /// letterToReadPredicate.
            /// </summary>
            internal void ReadSelectedLetter()
            {
                if (window._mailSelectedId <= 0 || !ch.letters.Exists(letterToReadPredicate ?? (letterToReadPredicate = new Predicate<RensarenLetterEntry>(IsLetterToRead))))
                {
                    window._hud.ShowToast("Hãy chọn 1 thư cần đọc!", true);
                }
                else
                {
                    window._mailMode = 1;
                    window.RefreshMailbox();
                }
            }

            internal bool IsLetterToRead(RensarenLetterEntry x)
            {
                return x.id == window._mailSelectedId;
            }

            internal void DeleteSelectedLetter()
            {
                // Find returns the first letter whose id equals the selection, and null means no
                // selection or a stale id.
                RensarenLetterEntry item = ch.letters.Find(letterToDeletePredicate ?? (letterToDeletePredicate = new Predicate<RensarenLetterEntry>(IsLetterToDelete)));
                if (item == null)
                {
                    window._hud.ShowToast("Hãy chọn thư cần xóa!", true);
                    return;
                }

                ch.letters.Remove(item);
                // Selection moves to whichever letter is now first in the list. Deleting the only
                // remaining letter sets -1, so a later read or delete reports that nothing is
                // selected.
                window._mailSelectedId = ((ch.letters.Count > 0) ? ch.letters[0].id : (-1));
                RensarenSaveProfileStore.Save();
                window._hud.RefreshMailboxHudBadge();
                window._hud.ShowToast("Đã xóa thư khỏi Hộp thư.", true);
                window.RefreshMailbox();
            }

            internal bool IsLetterToDelete(RensarenLetterEntry x)
            {
                return x.id == window._mailSelectedId;
            }

            /// <summary>
            /// Clearing the selected set means switching between guild and union picking always
            /// starts with no recipients.
            /// </summary>
            internal void OpenGuildMail()
            {
                window._mailMultiIsUnion = false;
                window._mailMultiSelected.Clear();
                window._mailMode = 3;
                window.RefreshMailbox();
            }

            internal void OpenUnionMail()
            {
                window._mailMultiIsUnion = true;
                window._mailMultiSelected.Clear();
                window._mailMode = 3;
                window.RefreshMailbox();
            }
        }

        /// <summary>
        /// Pairs one letter with its mailbox scope, so the buttons on the read page act on that
        /// letter.
        /// </summary>
        private sealed class LetterScope
        {
            public RensarenLetterEntry letter;

            public MailboxScope mailbox;

            public LetterScope()
            {
            }

            /// <summary>
            /// attachmentClaimed blocks a second claim. Gold, silk and items are each added only
            /// when their amount or id is positive. The item count is raised to at least 1, so a
            /// stored count of 0 gives 1 item. When the HUD has no World, no item is added, but the
            /// letter is still marked claimed and saved.
            /// </summary>
            internal void ClaimAttachment()
            {
                if (letter.attachmentClaimed)
                {
                    return;
                }

                if (letter.attachGold > 0)
                {
                    mailbox.ch.gold += letter.attachGold;
                }

                if (letter.attachSilk > 0)
                {
                    mailbox.ch.silkBalance += letter.attachSilk;
                }

                if (letter.attachItemId > 0)
                {
                    mailbox.window._hud.World?.AddInventoryItem(letter.attachItemId, Mathf.Max(1, letter.attachItemCount));
                }

                letter.attachmentClaimed = true;
                RensarenSaveProfileStore.Save();
                RensarenAudioManager.Instance?.PlayLevelUp();
                mailbox.window._hud.ShowToast("Đã nhận toàn bộ quà đính kèm trong thư!", true);
                mailbox.window._owner.RefreshOpenWindows();
                mailbox.window.RefreshMailbox();
            }

            /// <summary>
            /// The reply is addressed to the letter's sender field. "Re: " is added only when the
            /// title does not already start with "Re:", so replying to "Re: Hello" keeps "Re:
            /// Hello" instead of stacking prefixes.
            /// </summary>
            internal void Reply()
            {
                mailbox.window._mailDraftTo = letter.sender ?? "";
                mailbox.window._mailDraftTitle = (letter.title.StartsWith("Re:") ? letter.title : ("Re: " + letter.title));
                mailbox.window._mailDraftBody = "";
                mailbox.window._mailMode = 2;
                mailbox.window.RefreshMailbox();
            }

            /// <summary>
            /// Removes this exact letter object and then resets the selection the same way
            /// DeleteSelectedLetter does. It also returns to the inbox, because the read page would
            /// otherwise show a deleted letter.
            /// </summary>
            internal void DeleteAndReturnToInbox()
            {
                mailbox.ch.letters.Remove(letter);
                mailbox.window._mailSelectedId = ((mailbox.ch.letters.Count > 0) ? mailbox.ch.letters[0].id : (-1));
                mailbox.window._mailMode = 0;
                RensarenSaveProfileStore.Save();
                mailbox.window._hud.RefreshMailboxHudBadge();
                mailbox.window._hud.ShowToast("Đã xóa thư.", true);
                mailbox.window.RefreshMailbox();
            }
        }

        /// <summary>
        /// Holds the candidate recipients for group mail. Only each tuple's first item, the name,
        /// is used here.
        /// </summary>
        private sealed class RecipientListClosure
        {
            public List<(string, int, string)> targets;

            public MailboxScope mailbox;

            public RecipientListClosure()
            {
            }

            /// <summary>
            /// Compares by count only. With 3 targets, 3 selected names clears the selection, while
            /// 2 selected adds every target name.
            /// </summary>
            internal void ToggleSelectAll()
            {
                if (mailbox.window._mailMultiSelected.Count >= targets.Count)
                {
                    mailbox.window._mailMultiSelected.Clear();
                }
                else
                {
                    foreach (var target in targets)
                    {
                        mailbox.window._mailMultiSelected.Add(target.Item1);
                    }
                }

                mailbox.window.RefreshMailbox();
            }
        }

        private sealed class RecipientToggleClosure
        {
            public string cap;

            public RecipientListClosure recipientList;

            public RecipientToggleClosure()
            {
            }

            /// <summary>
            /// Flips one name in the selection and redraws, so the row's checked state follows the
            /// set.
            /// </summary>
            internal void ToggleRecipient()
            {
                if (recipientList.mailbox.window._mailMultiSelected.Contains(cap))
                {
                    recipientList.mailbox.window._mailMultiSelected.Remove(cap);
                }
                else
                {
                    recipientList.mailbox.window._mailMultiSelected.Add(cap);
                }

                recipientList.mailbox.window.RefreshMailbox();
            }
        }

        private sealed class LetterRowClosure
        {
            public int capId;

            public MailboxScope mailbox;

            public LetterRowClosure()
            {
            }

            /// <summary>
            /// The first click on a row selects it, and a second click on the row that is already
            /// selected opens read mode (1).
            /// </summary>
            internal void SelectOrOpen()
            {
                RensarenAudioManager.Instance?.PlayUiClick();
                if (mailbox.window._mailSelectedId == capId)
                {
                    mailbox.window._mailMode = 1;
                }
                else
                {
                    mailbox.window._mailSelectedId = capId;
                }

                mailbox.window.RefreshMailbox();
            }
        }

        /// <summary>
        /// Plain value record for one ranking row. The three col fields are already strings, so
        /// formatting happens before a row is built, and sortKey is kept as a separate long.
        /// </summary>
        private struct RankRowData
        {
            public int rank;
            public string name;
            public int race;
            public int level;
            public string col3;
            public string col4;
            public string col5;
            public long sortKey;
            public string badgeSprite;
            public bool isPlayer;
        }
    }
}

namespace RENSAREN.World
{
    /// <summary>
    /// Ô luyện dược — thả vật phẩm từ rương đồ vào ô tương ứng.
    /// </summary>
    public class RensarenAlchemySlotDropTarget : MonoBehaviour, IDropHandler, IEventSystemHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Set only through Configure. When it is null, a drop is still consumed but nothing else
        /// happens.
        /// </summary>
        private RensarenMenuFeatureWindowsUI _owner;
        /// <summary>
        /// Passed unchanged to HandleInventoryDropOnAlchemySlot, which decides what each role value
        /// means.
        /// </summary>
        private int _targetRole;
        private Image _bg;

        public void Configure(RensarenMenuFeatureWindowsUI owner, int targetRole, Image bg = null)
        {
            _owner = owner;
            _targetRole = targetRole;
            _bg = bg;
        }

        /// <summary>
        /// Highlights only while an inventory item drag with a valid index is in progress, so
        /// hovering during other drags, or with no background set, changes nothing.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!RensarenUiDragManager.IsDragging || RensarenUiDragManager.DragKind != "item" || RensarenUiDragManager.DragInvIdx < 0 || _bg == null)
            {
                return;
            }

            _bg.color = new Color(1.26f, 1.18f, 0.84f, 1f);
        }

        /// <summary>
        /// Resets the tint without checking the drag state, so a highlight never stays behind after
        /// the pointer leaves.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            if (_bg != null)
            {
                _bg.color = Color.white;
            }
        }

        /// <summary>
        /// Clears the highlight first, so it is reset even when the drag turns out not to be an
        /// item drag.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            if (_bg != null)
            {
                _bg.color = Color.white;
            }

            if (!RensarenUiDragManager.IsDragging || RensarenUiDragManager.DragKind != "item" || RensarenUiDragManager.DragInvIdx < 0)
            {
                return;
            }

            // The inventory index is read into a local before the drag is ended, and that stored
            // value is what gets passed on.
            int idx = RensarenUiDragManager.DragInvIdx;
            RensarenUiDragManager.DropHandled = true;
            RensarenUiDragManager.EndDrag();
            _owner?.HandleInventoryDropOnAlchemySlot(idx, _targetRole);
        }
    }

    /// <summary>
    /// Ô gian hàng — thả từ rương đồ để đặt vào vị trí đó.
    /// </summary>
    public class RensarenStallSlotDropTarget : MonoBehaviour, IDropHandler, IEventSystemHandler, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Like the alchemy target, this is filled in only by Configure. The background is a
        /// required argument here, but it is still null-checked before use.
        /// </summary>
        private RensarenMenuFeatureWindowsUI _owner;
        private int _slotIdx;
        private Image _bg;
        public void Configure(RensarenMenuFeatureWindowsUI owner, int slotIdx, Image bg)
        {
            _owner = owner; _slotIdx = slotIdx; _bg = bg;
        }
        /// <summary>
        /// Uses the same highlight rule as the alchemy slot: only an inventory item drag with a
        /// valid index tints the background.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData)
        {
            if (!RensarenUiDragManager.IsDragging || RensarenUiDragManager.DragKind != "item" || RensarenUiDragManager.DragInvIdx < 0 || _bg == null) return;
            _bg.color = new Color(1.26f, 1.18f, 0.84f, 1f);
        }
        public void OnPointerExit(PointerEventData eventData)
        {
            if (_bg != null) _bg.color = Color.white;
        }
        /// <summary>
        /// Works the same way as the alchemy slot drop, but hands the owner the dragged inventory
        /// index together with this stall slot's index.
        /// </summary>
        public void OnDrop(PointerEventData eventData)
        {
            if (_bg != null) _bg.color = Color.white;
            if (!RensarenUiDragManager.IsDragging || RensarenUiDragManager.DragKind != "item" || RensarenUiDragManager.DragInvIdx < 0) return;
            int iSlot = RensarenUiDragManager.DragInvIdx;
            RensarenUiDragManager.DropHandled = true;
            RensarenUiDragManager.EndDrag();
            _owner?.HandleInventoryDropOnStallSlot(iSlot, _slotIdx);
        }
    }
}

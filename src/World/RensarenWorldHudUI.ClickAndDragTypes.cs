/*
 * Builds and drives small HUD interaction pieces: top-bar icon buttons and chat controls that act
 * on the owning HUD's chat state, click-handler objects that carry a captured index, a quest
 * tracker text formatter, and pointer components for minimap clicks, right and double clicks, and
 * a virtual joystick. Dragging runs through the static RensarenUiDragManager, which holds one drag
 * at a time. A drag source calls BeginDrag and moves the ghost image with UpdateDrag or
 * TickLivePosition. A drop target may set DropHandled, and EndDrag clears the drag.
 * RensarenDraggableSkillIcon is one such source: it refuses unlearned or passive skills and
 * briefly marks itself as recently dragged so clicks can be ignored.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using RENSAREN.Core;
using RENSAREN.Data;
using System.Linq;

namespace RENSAREN.World
{
    public partial class RensarenWorldHudUI : MonoBehaviour
    {
        private sealed partial class TopBarScope
        {
            /// <summary>
            /// Creates a 20x20 button pinned to the right middle of the top bar. Because the
            /// anchors and pivot sit on the right edge, rightOffset is the gap from the bar's right
            /// edge to the button's right side; for example, 28 puts the button 28 units in from
            /// the edge. A click plays the UI click sound when an audio manager exists, then runs
            /// onClick if it is non-null.
            /// </summary>
            internal void AddTopBarIconButton(string n, float rightOffset, string icName, string tipTitle, string tipDesc, Action onClick)
            {
                GameObject btnGo = new GameObject(n);
                btnGo.transform.SetParent(this.topBar, false);
                RectTransform btnRt = btnGo.AddComponent<RectTransform>();
                btnRt.anchorMin = new Vector2(1f, 0.5f);
                btnRt.anchorMax = new Vector2(1f, 0.5f);
                btnRt.pivot = new Vector2(1f, 0.5f);
                btnRt.anchoredPosition = new Vector2(-rightOffset, 0f);
                btnRt.sizeDelta = new Vector2(20f, 20f);
                Image btnImg = btnGo.AddComponent<Image>();
                btnImg.sprite = this.pillOffSp;
                // Without the pill sprite, the button falls back to a flat translucent dark fill
                // instead of a sliced, white-tinted sprite.
                if (btnImg.sprite != null)
                {
                    btnImg.type = Image.Type.Sliced;
                    btnImg.color = Color.white;
                }
                else
                {
                    btnImg.color = new Color(0.1f, 0.12f, 0.16f, 0.72f);
                }
                GameObject icGo = new GameObject("Ic");
                icGo.transform.SetParent(btnRt, false);
                RectTransform icRt = icGo.AddComponent<RectTransform>();
                icRt.anchorMin = new Vector2(0.5f, 0.5f);
                icRt.anchorMax = new Vector2(0.5f, 0.5f);
                icRt.pivot = new Vector2(0.5f, 0.5f);
                icRt.sizeDelta = new Vector2(12f, 12f);
                Image icImg = icGo.AddComponent<Image>();
                icImg.sprite = RensarenWorldHudUI.MobileHudSp(icName);
                icImg.preserveAspect = true;
                icImg.color = new Color(0.92f, 0.91f, 0.86f, 0.94f);
                // The icon ignores raycasts, so pointer events land on the button image, which is
                // the Button's target graphic.
                icImg.raycastTarget = false;
                Button btn = btnGo.AddComponent<Button>();
                btn.targetGraphic = btnImg;
                ColorBlock colors = btn.colors;
                colors.normalColor = Color.white;
                colors.highlightedColor = new Color(1.22f, 1.15f, 0.95f, 1f);
                colors.pressedColor = new Color(0.85f, 0.8f, 0.7f, 1f);
                btn.colors = colors;
                btn.onClick.AddListener(delegate ()
                {
                    RENSAREN.Core.RensarenAudioManager instance = RENSAREN.Core.RensarenAudioManager.Instance;
                    if (instance != null)
                    {
                        instance.PlayUiClick();
                    }
                    Action onClick2 = onClick;
                    if (onClick2 != null)
                    {
                        onClick2();
                    }
                });
                // The tooltip gets its text through lambdas over the captured title and
                // description strings.
                btnGo.AddComponent<RensarenHudSimpleTooltip>().Configure(this.owner, () => tipTitle, () => tipDesc, null);
            }

            /// <summary>
            /// Advances the chat size stage through 0, 1, 2 and back to 0; for example, stage 2
            /// becomes (2+1)%3 = 0. Minimal mode is on only at stage 0, and the window geometry is
            /// reapplied so the new stage shows.
            /// </summary>
            internal void CycleChatSize()
            {
                this.owner._chatSizeStage = (this.owner._chatSizeStage + 1) % 3;
                this.owner._chatMinimalMode = (this.owner._chatSizeStage == 0);
                this.owner.ApplyChatWindowGeometry();
            }

            /// <summary>
            /// Runs the same cycle as CycleChatSize: the stage wraps modulo 3, minimal mode is on
            /// only at stage 0, and the geometry is reapplied.
            /// </summary>
            internal void CycleChatSizeAlt()
            {
                this.owner._chatSizeStage = (this.owner._chatSizeStage + 1) % 3;
                this.owner._chatMinimalMode = (this.owner._chatSizeStage == 0);
                this.owner.ApplyChatWindowGeometry();
            }

            /// <summary>
            /// Closes the mode popup before flipping the filter popup, so this call never leaves
            /// both open.
            /// </summary>
            internal void ToggleChatFilterPopup()
            {
                if (this.owner._chatModePopupGo != null)
                {
                    this.owner._chatModePopupGo.SetActive(false);
                }
                if (this.owner._chatFilterPopupGo != null)
                {
                    this.owner._chatFilterPopupGo.SetActive(!this.owner._chatFilterPopupGo.activeSelf);
                }
            }

            /// <summary>
            /// Sets the send channel to 5 even when there is no input field. With an input field,
            /// it prefills "$" plus the last whisper target and a space, or the text "$Tên " when
            /// no target is remembered, then focuses the input.
            /// </summary>
            internal void StartWhisper()
            {
                this.owner.SetChatSendChannel(5);
                if (this.owner._chatInputField != null)
                {
                    this.owner._chatInputField.text = string.IsNullOrEmpty(this.owner._chatLastWhisperTarget) ? "$Tên " : ("$" + this.owner._chatLastWhisperTarget + " ");
                    this.owner.FocusChatInput(true);
                }
            }

            /// <summary>
            /// Mirrors ToggleChatFilterPopup with the roles swapped and adds a click sound: the
            /// filter popup closes and the mode popup flips.
            /// </summary>
            internal void ToggleChatModePopup()
            {
                RENSAREN.Core.RensarenAudioManager instance = RENSAREN.Core.RensarenAudioManager.Instance;
                if (instance != null)
                {
                    instance.PlayUiClick();
                }
                if (this.owner._chatFilterPopupGo != null)
                {
                    this.owner._chatFilterPopupGo.SetActive(false);
                }
                if (this.owner._chatModePopupGo != null)
                {
                    this.owner._chatModePopupGo.SetActive(!this.owner._chatModePopupGo.activeSelf);
                }
            }

            internal void SubmitChatFromInput()
            {
                // Sends an empty string when there is no input field.
                this.owner.SubmitChatInput((this.owner._chatInputField != null) ? this.owner._chatInputField.text : "");
            }
        }

        /// <summary>
        /// Carries a tab index captured when the tab button was built. owner is the top-bar scope,
        /// and owner.owner is the HUD whose chat tab gets selected.
        /// </summary>
        private sealed class ChatTabClickHandler
        {
            internal void OnTabClicked()
            {
                RENSAREN.Core.RensarenAudioManager instance = RENSAREN.Core.RensarenAudioManager.Instance;
                if (instance != null)
                {
                    instance.PlayUiClick();
                }
                this.owner.owner.SelectChatTab(this.captured);
            }

            public int captured;

            public RensarenWorldHudUI.TopBarScope owner;
        }

        /// <summary>
        /// On click, sets the send channel to the captured index, hides the scope's mPop popup and
        /// returns focus to the chat input.
        /// </summary>
        private sealed class ChatModeClickHandler
        {
            internal void OnModeClicked()
            {
                RENSAREN.Core.RensarenAudioManager instance = RENSAREN.Core.RensarenAudioManager.Instance;
                if (instance != null)
                {
                    instance.PlayUiClick();
                }
                this.owner.owner.SetChatSendChannel(this.capIdx);
                this.owner.mPop.gameObject.SetActive(false);
                this.owner.owner.FocusChatInput(true);
            }

            public int capIdx;

            public RensarenWorldHudUI.TopBarScope owner;
        }

        /// <summary>
        /// capFi picks one of five filter flags to flip: 0 gain, 1 battle, 2 status, 3 party, 4
        /// system. Any other value flips nothing but still resyncs the sprites and rebuilds the
        /// log.
        /// </summary>
        private sealed class ChatFilterClickHandler
        {
            internal void OnFilterClicked()
            {
                RENSAREN.Core.RensarenAudioManager instance = RENSAREN.Core.RensarenAudioManager.Instance;
                if (instance != null)
                {
                    instance.PlayUiClick();
                }
                switch (this.capFi)
                {
                    case 0:
                        this.owner.owner._chatFiltGain = !this.owner.owner._chatFiltGain;
                        break;
                    case 1:
                        this.owner.owner._chatFiltBattle = !this.owner.owner._chatFiltBattle;
                        break;
                    case 2:
                        this.owner.owner._chatFiltStatus = !this.owner.owner._chatFiltStatus;
                        break;
                    case 3:
                        this.owner.owner._chatFiltParty = !this.owner.owner._chatFiltParty;
                        break;
                    case 4:
                        this.owner.owner._chatFiltSystem = !this.owner.owner._chatFiltSystem;
                        break;
                }
                this.owner.owner.SyncChatFilterSprites();
                this.owner.owner.RebuildChatLogDisplay();
            }

            public int capFi;

            public RensarenWorldHudUI.TopBarScope owner;
        }

        /// <summary>
        /// Builds tracker text from a quest's progress entry and its definition. hud resolves NPC
        /// names, wdb looks up mobs, and ch supplies the tracked quest id.
        /// </summary>
        private sealed class QuestTrackerFormatter
        {
            /// <summary>
            /// Returns two lines. The first holds the bullet, the bold title and the progress; the
            /// second holds a two-space indent and an arrow detail line. Pinned quests get a star
            /// bullet. Progress reads "(progress/targetCount)", so 3 of 10 gives "(3/10)", except
            /// in state 2, where a green hand-in marker replaces it.
            /// </summary>
            internal string FormatQuestLine(RensarenQuestProgressEntry qp, RensarenQuestDef qd, bool pinned)
            {
                string bullet = pinned ? "<color=#ffd859>★</color>" : "<color=#e8d290>•</color>";
                string progress = (qp.state == 2) ? "<color=#7cff8a>[Trả NV!]</color>" : string.Format("<color=#ffd87a>({0}/{1})</color>", qp.progress, qd.targetCount);
                string detailLine;
                // The detail line follows a priority. State 2 names the delivery NPC. Otherwise a
                // non-blank objectiveText is shown. Otherwise kill quests with a positive
                // targetMobId show the count and mob name. Everything else falls back to meeting
                // the delivery NPC.
                if (qp.state == 2)
                {
                    string npcName = this.hud.ResolveQuestNpcDisplayName(qd.deliverNpcCode);
                    detailLine = "<color=#88ff9c>↳ Trả NV: " + npcName + "</color>";
                }
                else if (!string.IsNullOrWhiteSpace(qd.objectiveText))
                {
                    detailLine = "<color=#d8e6f4>↳ " + qd.objectiveText + "</color>";
                }
                else if (qd.questType == "kill" && qd.targetMobId > 0)
                {
                    RensarenMobDef mob = this.wdb.GetMob(qd.targetMobId);
                    // Uses a generic monster word when the mob id is not found in the database.
                    string mobName = (mob != null) ? mob.name : "quái vật";
                    detailLine = string.Format("<color=#d8e6f4>↳ Tiêu diệt {0} {1}</color>", qd.targetCount, mobName);
                }
                else
                {
                    string npcName = this.hud.ResolveQuestNpcDisplayName(qd.deliverNpcCode);
                    detailLine = "<color=#d8e6f4>↳ Gặp " + npcName + "</color>";
                }
                return string.Concat(new string[] { bullet, " <b>", qd.title, "</b> ", progress, "\n  ", detailLine });
            }

            /// <summary>
            /// A quest counts as tracked when its id equals the character's trackedQuestId and its
            /// state is anything other than 3.
            /// </summary>
            internal bool IsTrackedQuest(RensarenQuestProgressEntry x)
            {
                return x.questId == this.ch.trackedQuestId && x.state != 3;
            }

            public RensarenWorldHudUI hud;

            public RensarenWorldDatabase wdb;

            public RensarenSavedCharacter ch;
        }

        /// <summary>
        /// One stored chat log line: its tab key, system category, prebuilt rich-text line and a
        /// flag for player-sent chat.
        /// </summary>
        private struct ChatEntry
        {
            public string tabKey;

            public string sysCat;

            public string richLine;

            public bool isPlayerChat;
        }
    }

    public static class RensarenUiClickExt
    {
        /// <summary>
        /// Reuses the object's Button or adds one, then appends a listener that plays the UI click
        /// sound when an audio manager exists and runs onClick if non-null. Each call adds another
        /// listener, so calling it twice on one object runs both callbacks per click.
        /// </summary>
        public static Button AddListenerOrAddClick(this GameObject go, Action onClick)
        {
            Button b = go.GetComponent<Button>();
            if (b == null) b = go.AddComponent<Button>();
            b.onClick.AddListener(delegate ()
            {
                RENSAREN.Core.RensarenAudioManager instance = RENSAREN.Core.RensarenAudioManager.Instance;
                if (instance != null)
                {
                    instance.PlayUiClick();
                }
                Action onClick2 = onClick;
                if (onClick2 != null)
                {
                    onClick2();
                }
            });
            return b;
        }
    }

    /// <summary>
    /// Turns left or right clicks on a map rectangle into normalized coordinates and passes them to
    /// the configured callback.
    /// </summary>
    public class RensarenMinimapClickMove : MonoBehaviour, IPointerClickHandler, IEventSystemHandler
    {
        public void Configure(RectTransform mapRt, Action<Vector2> onClickUv)
        {
            this._mapRt = mapRt;
            this._onClickUv = onClickUv;
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Clicks are ignored until Configure has supplied a map rect.
            if (eventData == null || this._mapRt == null)
            {
                return;
            }
            if (eventData.button != PointerEventData.InputButton.Left && eventData.button != PointerEventData.InputButton.Right)
            {
                return;
            }
            Vector2 vector;
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(this._mapRt, eventData.position, eventData.pressEventCamera, out vector))
            {
                Rect rect = this._mapRt.rect;
                // Rects of 1 unit or less in either size are skipped, so the divisions below never
                // divide by a near-zero size.
                if (rect.width > 1f && rect.height > 1f)
                {
                    // Maps the local point to 0..1 measured from the rect's bottom-left corner,
                    // clamped at both ends. For example, xMin -100, width 200 and local x 50 give
                    // (50+100)/200 = 0.75.
                    Vector2 obj = new Vector2(Mathf.Clamp01((vector.x - rect.xMin) / rect.width), Mathf.Clamp01((vector.y - rect.yMin) / rect.height));
                    Action<Vector2> onClickUv = this._onClickUv;
                    if (onClickUv == null)
                    {
                        return;
                    }
                    onClickUv(obj);
                }
            }
        }

        private RectTransform _mapRt;

        private Action<Vector2> _onClickUv;
    }

    /// <summary>
    /// A right click raises OnRightClick. A left click with clickCount of 2 or more raises
    /// OnDoubleClick, so a triple click fires it too. Single left clicks and other buttons do
    /// nothing.
    /// </summary>
    public class RensarenPointerRightClick : MonoBehaviour, IPointerClickHandler, IEventSystemHandler
    {
        public Action OnRightClick;

        public Action OnDoubleClick;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData == null)
            {
                return;
            }
            if (eventData.button == PointerEventData.InputButton.Right)
            {
                Action onRightClick = this.OnRightClick;
                if (onRightClick == null)
                {
                    return;
                }
                onRightClick();
                return;
            }
            else
            {
                if (eventData.button == PointerEventData.InputButton.Left && eventData.clickCount >= 2)
                {
                    Action onDoubleClick = this.OnDoubleClick;
                    if (onDoubleClick == null)
                    {
                        return;
                    }
                    onDoubleClick();
                }
                return;
            }
        }
    }

    /// <summary>
    /// On-screen stick: pointer down and drag move the knob within a radius of the background's
    /// center and report the offset as a vector of length at most 1. Releasing recenters the knob
    /// and reports zero.
    /// </summary>
    public class RensarenVirtualJoystick : MonoBehaviour, IPointerDownHandler, IEventSystemHandler, IDragHandler, IPointerUpHandler
    {
        private RectTransform _bg;

        private RectTransform _knob;

        private Action<Vector2> _onChange;

        private float _radius;

        public void Initialize(RectTransform bg, RectTransform knob, Action<Vector2> onChange)
        {
            this._bg = bg;
            this._knob = knob;
            this._onChange = onChange;
            // The radius is 36% of the background's sizeDelta width, so 200 gives 72. The value 50
            // is used only when no background is given, and in that case UpdateDrag returns early
            // anyway.
            this._radius = ((this._bg != null) ? (this._bg.sizeDelta.x * 0.36f) : 50f);
        }

        public void OnPointerDown(PointerEventData eventData)
        {
            this.UpdateDrag(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            this.UpdateDrag(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            if (this._knob != null)
            {
                this._knob.anchoredPosition = Vector2.zero;
            }
            Action<Vector2> onChange = this._onChange;
            if (onChange == null)
            {
                return;
            }
            onChange(Vector2.zero);
        }

        private void UpdateDrag(PointerEventData eventData)
        {
            // Without both rects, nothing moves and no value is reported.
            if (this._bg == null || this._knob == null)
            {
                return;
            }
            Vector2 vector;
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(this._bg, eventData.position, eventData.pressEventCamera, out vector))
            {
                return;
            }
            // The offset from the background's rect center is clamped to the radius; with radius
            // 72, a pointer at (144, 0) leaves the knob at (72, 0).
            Vector2 vector2 = Vector2.ClampMagnitude(vector - this._bg.rect.center, this._radius);
            this._knob.anchoredPosition = vector2;
            // Dividing by the radius normalizes the output, so (72, 0) reports (1, 0) and (36, 0)
            // reports (0.5, 0). A radius of 1 or less reports zero instead of dividing.
            Vector2 vector3 = (this._radius > 1f) ? (vector2 / this._radius) : Vector2.zero;
            Action<Vector2> onChange = this._onChange;
            if (onChange == null)
            {
                return;
            }
            onChange(vector3);
        }
    }

    /// <summary>
    /// Shared static state for one drag at a time. Public getters expose what is being dragged, and
    /// DropHandled has a public setter so whoever accepts the drop can mark it.
    /// </summary>
    public static class RensarenUiDragManager
    {
        /// <summary>
        /// -1 means the drag did not start from a quick slot; EndDrag restores this value.
        /// </summary>
        public static int DragFromQuickSlot { get; private set; } = -1;

        /// <summary>
        /// Inventory index of the drag source; -1 when there is none or after EndDrag.
        /// </summary>
        public static int DragInvIdx { get; private set; } = -1;

        /// <summary>Kéo từ túi — false khi chỉ là icono thả reset để xóa key.</summary>
        public static bool DragCanBindQuick { get; private set; } = true;

        public static bool IsDragging { get; private set; }

        public static string DragKind { get; private set; }

        public static int DragRefId { get; private set; }

        /// <summary>
        /// Cleared by BeginDrag but not by EndDrag, so it keeps its last value after a drag ends.
        /// </summary>
        public static bool DropHandled { get; set; }

        /// <summary>
        /// The ghost object and its RectTransform are created together in BeginDrag and cleared
        /// together in EndDrag.
        /// </summary>
        private static GameObject _ghostGo;

        private static RectTransform _ghostRt;

        /// <summary>Vị trí pointer thực (mouse hoặc touch) — dùng khi event drag kẹt ở toạ độ 0.</summary>
        public static Vector2 GetPointerScreenPos()
        {
            // A present mouse always wins, whether or not a button is down. Otherwise the first
            // pressed touch is used, and zero is returned when neither applies.
            Mouse mouse = Mouse.current;
            if (mouse != null)
                return mouse.position.ReadValue();
            var touch = Touchscreen.current;
            if (touch != null)
            {
                foreach (var t in touch.touches)
                {
                    if (t.press.isPressed)
                        return t.position.ReadValue();
                }
            }
            return Vector2.zero;
        }

        /// <summary>
        /// True when the left mouse button is down or any touch is pressed.
        /// </summary>
        public static bool IsPointerHeld()
        {
            Mouse mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.isPressed)
                return true;
            var touch = Touchscreen.current;
            if (touch != null)
            {
                foreach (var t in touch.touches)
                {
                    if (t.press.isPressed)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls EndDrag first so any previous ghost is destroyed and stale fields are reset, then
        /// records the new drag. The drag state is set even when no ghost can be built for lack of
        /// a HUD, canvas or sprite.
        /// </summary>
        public static void BeginDrag(RensarenWorldHudUI hud, string kind, int refId, Sprite sprite, int fromQuickSlot,
            PointerEventData ev, int invIdx = -1, bool canBindQuick = true)
        {
            EndDrag();
            IsDragging = true;
            DragKind = kind;
            DragRefId = refId;
            DragFromQuickSlot = fromQuickSlot;
            DragInvIdx = invIdx;
            DragCanBindQuick = canBindQuick;
            DropHandled = false;
            if (hud != null && hud.CanvasComp != null && sprite != null)
            {
                _ghostGo = new GameObject("RensarenDragGhost");
                _ghostGo.transform.SetParent(hud.CanvasComp.transform, false);
                // As the last sibling, the ghost draws above the other canvas children.
                _ghostGo.transform.SetAsLastSibling();
                _ghostRt = _ghostGo.AddComponent<RectTransform>();
                _ghostRt.sizeDelta = new Vector2(40f, 40f);
                _ghostRt.pivot = new Vector2(0.5f, 0.5f);
                Image gi = _ghostGo.AddComponent<Image>();
                gi.sprite = sprite;
                // The ghost neither blocks nor receives raycasts, so whatever is under the pointer
                // still gets hover and drop events.
                gi.raycastTarget = false;
                CanvasGroup cg = _ghostGo.AddComponent<CanvasGroup>();
                cg.blocksRaycasts = false;
                cg.interactable = false;
                cg.alpha = 0.9f;
                // Without an event, the live pointer position places the ghost.
                Vector2 p = ev != null ? ev.position : GetPointerScreenPos();
                _ghostRt.position = new Vector3(p.x, p.y, 0f);
            }
        }

        /// <summary>
        /// Moves the ghost to the event position; nothing happens without both a ghost and an
        /// event.
        /// </summary>
        public static void UpdateDrag(PointerEventData ev)
        {
            if (_ghostRt != null && ev != null)
                _ghostRt.position = new Vector3(ev.position.x, ev.position.y, 0f);
        }

        /// <summary>Gọi mỗi frame lúc kéo — bám đúng chỗ chuột kể cả khi Unity event position sai lệch.</summary>
        public static void TickLivePosition()
        {
            // Positions near the origin are ignored, because GetPointerScreenPos returns zero when
            // it finds no pointer, and that would jump the ghost to (0,0).
            if (!IsDragging || _ghostRt == null) return;
            Vector2 p = GetPointerScreenPos();
            if (p.sqrMagnitude > 0.01f)
                _ghostRt.position = new Vector3(p.x, p.y, 0f);
        }

        /// <summary>
        /// Works with no drag active: it destroys the ghost only if one exists, then resets every
        /// field except DropHandled to its idle value.
        /// </summary>
        public static void EndDrag()
        {
            if (_ghostGo != null)
                UnityEngine.Object.Destroy(_ghostGo);
            _ghostGo = null;
            _ghostRt = null;
            IsDragging = false;
            DragKind = null;
            DragRefId = 0;
            DragFromQuickSlot = -1;
            DragInvIdx = -1;
            DragCanBindQuick = true;
        }
    }

    /// <summary>Skill icon trong bảng kỹ năng — kéo thả vào skillbar.</summary>
    public class RensarenDraggableSkillIcon : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler,
        IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IRensarenHoverTooltipProvider
    {
        /// <summary>
        /// Configure fills these fields. _suppressClickUntil is an unscaled-time deadline that
        /// WasRecentlyDragged compares against.
        /// </summary>
        private RensarenWorldHudUI _hud;
        private int _skillId;
        private Sprite _sprite;
        private bool _isLearned;
        private bool _isPassive;
        private bool _isFuture;
        private string _tipTitle;
        private string _tipBody;
        private float _suppressClickUntil;

        /// <summary>
        /// True until the deadline set by the drag handlers: 0.35 s after a drag begins, 0.25 s
        /// after each drag move and 0.18 s after the drag ends. For example, ending at 10.00 s
        /// suppresses until 10.18 s. Unscaled time keeps this independent of the time scale.
        /// </summary>
        public bool WasRecentlyDragged() => Time.unscaledTime < _suppressClickUntil;

        public void Configure(RensarenWorldHudUI hud, int skillId, Sprite sprite, bool isLearned,
            bool isPassive, bool isFuture, string tipTitle = "", string tipBody = "")
        {
            _hud = hud;
            _skillId = skillId;
            _sprite = sprite;
            _isLearned = isLearned;
            _isPassive = isPassive;
            _isFuture = isFuture;
            _tipTitle = tipTitle;
            _tipBody = tipBody;
        }

        public void RefreshHoverTooltip(Vector2 screenPos)
        {
            // No tooltip is shown while any drag is active, without a HUD, or when the title is
            // null or empty.
            if (RensarenUiDragManager.IsDragging || _hud == null || string.IsNullOrEmpty(_tipTitle)) return;
            _hud.ShowHoverTooltip(_tipTitle, _tipBody, screenPos, null);
        }

        /// <summary>
        /// Falls back to the live pointer position when no event data is passed.
        /// </summary>
        public void OnPointerEnter(PointerEventData eventData) =>
            RefreshHoverTooltip(eventData != null ? eventData.position : RensarenUiDragManager.GetPointerScreenPos());

        public void OnPointerDown(PointerEventData eventData)
        {
            // Không tắt tooltip — click kỹ năng vẫn xem tên/mô tả
        }

        /// <summary>
        /// Leaving the icon and disabling it both ask the HUD to check the tooltip instead of
        /// hiding it outright.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData) => _hud?.RequestTooltipVerifyOrHide();

        private void OnDisable() => _hud?.RequestTooltipVerifyOrHide();

        public void OnBeginDrag(PointerEventData eventData)
        {
            // The tooltip is hidden before the button check, so even a non-left drag hides it.
            _hud?.HideHoverTooltip();
            // With null event data, the button check is skipped and the drag may start.
            if (eventData != null && eventData.button != PointerEventData.InputButton.Left)
                return;
            // Unlearned or passive skills show a toast and start no drag. The toast reason is
            // picked in this order: level-locked (_isFuture) first, then passive, then unlearned.
            if (!_isLearned || _isPassive)
            {
                if (_isFuture)
                    _hud?.ShowToast("Chưa đạt cấp độ nhân vật yêu cầu!", true);
                else if (_isPassive)
                    _hud?.ShowToast("Kỹ năng bị động tự kích hoạt, không cần gán phím!", true);
                else
                    _hud?.ShowToast("Hãy học kỹ năng này trước khi kéo vào ô thao tác!", true);
                return;
            }
            _suppressClickUntil = Time.unscaledTime + 0.35f;
            // Skill drags record no quick-slot source (-1) and use BeginDrag's defaults for the
            // inventory index and binding flag.
            RensarenUiDragManager.BeginDrag(_hud, "skill", _skillId, _sprite, -1, eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Moves the ghost only while a drag is active, so a refused begin leaves nothing to
            // move.
            if (!RensarenUiDragManager.IsDragging) return;
            _suppressClickUntil = Time.unscaledTime + 0.25f;
            RensarenUiDragManager.UpdateDrag(eventData);
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            _suppressClickUntil = Time.unscaledTime + 0.18f;
            // If no drop target set DropHandled, the HUD tries a fallback drop at the release
            // position. With null event data there is no position, so the fallback is skipped.
            if (RensarenUiDragManager.IsDragging && !RensarenUiDragManager.DropHandled)
            {
                if (eventData != null)
                    _hud?.TryCompleteFallbackDrop(eventData.position);
            }
            _hud?.ResetAllQuickBarDragHighlights();
            // Ends the drag here only when its source is not a quick slot; a drag with a
            // quick-slot source stays active after this handler.
            if (RensarenUiDragManager.IsDragging && RensarenUiDragManager.DragFromQuickSlot < 0)
                RensarenUiDragManager.EndDrag();
            // Deferred window refreshes are flushed once the drag handling has finished.
            _hud?.Windows?.FlushDeferredRefreshes();
        }
    }
}

// Stand-in for the Unity engine: the EventSystem with a pointer input module. Each frame the mouse
// is raycast against the UI (see GraphicRaycaster) and enter/exit, down/up/click, drag, drop, move
// and scroll are delivered the way uGUI delivers them (the first handler up the hierarchy).
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// Update runs on the first enabled EventSystem only. It raycasts the mouse once, then feeds
    /// the three button PointerEventData through Press, Release, enter/exit (left button only) and
    /// Drag, in that order. After that it sends move and scroll events and passes keyboard input to
    /// a selected InputField. ExecuteEvents finds and calls the handlers.
    /// </summary>
    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerMoveHandler : IEventSystemHandler { void OnPointerMove(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IDropHandler : IEventSystemHandler { void OnDrop(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is ignored and not stored, unlike Unity's BaseEventData, which
        /// keeps it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }

        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        // Overlay canvases are pressed without a camera.
        public Camera pressEventCamera => null;

        internal GameObject pointerEnter, pointerPress, pointerDrag, lastPress;
        internal readonly List<GameObject> hovered = new List<GameObject>();
        internal Vector2 pressPosition;
        internal float clickTime;
        internal bool eligibleForClick, dragging;
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
    }

    public class EventSystem : UIBehaviour
    {
        /// <summary>
        /// Fixed at 10 pixels; Unity's pixelDragThreshold has the same default but can be changed.
        /// </summary>
        const float DragThreshold = 10f;
        static readonly List<EventSystem> s_Systems = new List<EventSystem>();

        public static EventSystem current
        {
            get
            {
                s_Systems.RemoveAll(s => s == null);
                return s_Systems.Count > 0 ? s_Systems[0] : null;
            }
        }

        GameObject _selected;
        readonly PointerEventData[] _pointers = new PointerEventData[3];
        readonly List<RaycastResult> _hits = new List<RaycastResult>();

        public GameObject currentSelectedGameObject => _selected;
        internal bool alreadySelecting { get; private set; }

        void OnEnable()
        {
            s_Systems.Add(this);
        }

        void OnDisable()
        {
            s_Systems.Remove(this);
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            // A call made during another selection change is dropped silently, where Unity logs an
            // error before returning.
            if (alreadySelecting || selected == _selected)
                return;
            alreadySelecting = true;
            // Only Selectable components get OnDeselect and OnSelect here; Unity sends these
            // events to every component implementing IDeselectHandler or ISelectHandler.
            ExecuteEvents.Execute<Selectable>(_selected, null, (s, e) => s.OnDeselect());
            _selected = selected;
            ExecuteEvents.Execute<Selectable>(_selected, null, (s, e) => s.OnSelect());
            alreadySelecting = false;
        }

        public bool IsPointerOverGameObject() => IsPointerOverGameObject(-1);

        // Only the mouse (pointer id -1) exists here.
        public bool IsPointerOverGameObject(int pointerId)
        {
            return pointerId < 0 && _pointers[0] != null && _pointers[0].pointerEnter != null;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            GraphicRaycaster.RaycastAll(eventData.position, raycastResults);
        }

        void Update()
        {
            if (current != this)
                return;
            Mouse mouse = Mouse.current;
            for (int i = 0; i < 3; i++)
                _pointers[i] ??= new PointerEventData(this) { button = (PointerEventData.InputButton)i };
            PointerEventData left = _pointers[0];
            left.position = mouse.position.ReadValue();
            left.delta = mouse.delta.ReadValue();
            // The Input System's UI module hands on the wheel in lines of 20 pixels.
            left.scrollDelta = mouse.scroll.ReadValue() / 20f;
            RaycastAll(left, _hits);
            GameObject over = _hits.Count > 0 ? _hits[0].gameObject : null;

            ButtonControl[] buttons = { mouse.leftButton, mouse.rightButton, mouse.middleButton };
            for (int i = 0; i < 3; i++)
            {
                PointerEventData data = _pointers[i];
                data.position = left.position;
                data.delta = left.delta;
                if (buttons[i].wasPressedThisFrame)
                    Press(data, over);
                if (buttons[i].wasReleasedThisFrame)
                    Release(data, over);
                if (i == 0)
                    HandleEnterExit(data, over);
                if (buttons[i].isPressed)
                    Drag(data);
            }
            if (left.delta != Vector2.zero)
                foreach (GameObject go in left.hovered.ToArray())
                    ExecuteEvents.Execute<IPointerMoveHandler>(go, left, (h, e) => h.OnPointerMove(e));
            if (left.scrollDelta != Vector2.zero)
                ExecuteEvents.ExecuteHierarchy<IScrollHandler>(over, left, (h, e) => h.OnScroll(e));

            // Keyboard text reaches the selected InputField only through this call, once per
            // frame; in Unity the field handles it itself through the update-selected event.
            InputField field = _selected != null ? _selected.GetComponent<InputField>() : null;
            if (field != null)
                field.ProcessKeyboard(Keyboard.current);
        }

        void Press(PointerEventData data, GameObject over)
        {
            data.eligibleForClick = true;
            data.dragging = false;
            data.pressPosition = data.position;
            if (ExecuteEvents.GetEventHandler<Selectable>(over) != _selected)
                SetSelectedGameObject(null);
            GameObject pressed = ExecuteEvents.ExecuteHierarchy<IPointerDownHandler>(over, data, (h, e) => h.OnPointerDown(e))
                ?? ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            float time = Time.unscaledTime;
            data.clickCount = pressed == data.lastPress && time - data.clickTime < 0.3f ? data.clickCount + 1 : 1;
            data.clickTime = time;
            data.lastPress = pressed;
            data.pointerPress = pressed;
            data.pointerDrag = ExecuteEvents.GetEventHandler<IDragHandler>(over);
        }

        void Release(PointerEventData data, GameObject over)
        {
            ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, data, (h, e) => h.OnPointerUp(e));
            GameObject clickHandler = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
            if (data.pointerPress != null && data.pointerPress == clickHandler && data.eligibleForClick)
                ExecuteEvents.Execute<IPointerClickHandler>(data.pointerPress, data, (h, e) => h.OnPointerClick(e));
            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.ExecuteHierarchy<IDropHandler>(over, data, (h, e) => h.OnDrop(e));
            data.eligibleForClick = false;
            data.pointerPress = null;
            if (data.pointerDrag != null && data.dragging)
                ExecuteEvents.Execute<IEndDragHandler>(data.pointerDrag, data, (h, e) => h.OnEndDrag(e));
            data.dragging = false;
            data.pointerDrag = null;
        }

        void Drag(PointerEventData data)
        {
            if (data.pointerDrag == null || data.delta == Vector2.zero)
                return;
            if (!data.dragging && (data.pressPosition - data.position).sqrMagnitude >= DragThreshold * DragThreshold)
            {
                ExecuteEvents.Execute<IBeginDragHandler>(data.pointerDrag, data, (h, e) => h.OnBeginDrag(e));
                data.dragging = true;
            }
            if (!data.dragging)
                return;
            if (data.pointerPress != data.pointerDrag)
            {
                ExecuteEvents.Execute<IPointerUpHandler>(data.pointerPress, data, (h, e) => h.OnPointerUp(e));
                data.eligibleForClick = false;
                data.pointerPress = null;
            }
            ExecuteEvents.Execute<IDragHandler>(data.pointerDrag, data, (h, e) => h.OnDrag(e));
        }

        static void HandleEnterExit(PointerEventData data, GameObject newEnter)
        {
            if (newEnter == null || data.pointerEnter == null)
            {
                foreach (GameObject go in data.hovered.ToArray())
                    ExecuteEvents.Execute<IPointerExitHandler>(go, data, (h, e) => h.OnPointerExit(e));
                data.hovered.Clear();
                if (newEnter == null)
                {
                    data.pointerEnter = null;
                    return;
                }
            }
            if (data.pointerEnter == newEnter)
                return;
            GameObject commonRoot = null;
            for (Transform a = data.pointerEnter != null ? data.pointerEnter.transform : null; a != null && commonRoot == null; a = a.parent)
                for (Transform b = newEnter.transform; b != null; b = b.parent)
                    if (a == b)
                    {
                        commonRoot = a.gameObject;
                        break;
                    }
            for (Transform t = data.pointerEnter != null ? data.pointerEnter.transform : null; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                ExecuteEvents.Execute<IPointerExitHandler>(t.gameObject, data, (h, e) => h.OnPointerExit(e));
                data.hovered.Remove(t.gameObject);
            }
            data.pointerEnter = newEnter;
            for (Transform t = newEnter.transform; t != null && t.gameObject != commonRoot; t = t.parent)
            {
                ExecuteEvents.Execute<IPointerEnterHandler>(t.gameObject, data, (h, e) => h.OnPointerEnter(e));
                data.hovered.Add(t.gameObject);
            }
        }
    }

    // ExecuteEvents' rules: a handler is a component of the object, active and enabled if it is a
    // Behaviour; an exception in one handler is logged and the others still run.
    internal static class ExecuteEvents
    {
        internal static bool Execute<T>(GameObject target, PointerEventData data, Action<T, PointerEventData> functor) where T : class
        {
            if (target == null)
                return false;
            bool found = false;
            foreach (Component c in target.m_Components.ToArray())
            {
                if (!(c is T handler) || (c is Behaviour b && !b.isActiveAndEnabled))
                    continue;
                found = true;
                try
                {
                    functor(handler, data);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return found;
        }

        internal static GameObject ExecuteHierarchy<T>(GameObject root, PointerEventData data, Action<T, PointerEventData> functor) where T : class
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                if (Execute(t.gameObject, data, functor))
                    return t.gameObject;
            return null;
        }

        internal static GameObject GetEventHandler<T>(GameObject root) where T : class
        {
            for (Transform t = root != null ? root.transform : null; t != null; t = t.parent)
                foreach (Component c in t.gameObject.m_Components)
                    if (c is T && (!(c is Behaviour b) || b.isActiveAndEnabled))
                        return t.gameObject;
            return null;
        }
    }

    public enum EventTriggerType
    {
        PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll,
        BeginDrag = 13, EndDrag = 14,
    }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler,
        IPointerUpHandler, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler, IScrollHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData>
        {
        }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers { get; set; } = new List<Entry>();

        void Run(EventTriggerType id, BaseEventData eventData)
        {
            foreach (Entry entry in triggers.ToArray())
                if (entry.eventID == id && entry.callback != null)
                    entry.callback.Invoke(eventData);
        }

        public void OnPointerEnter(PointerEventData eventData) => Run(EventTriggerType.PointerEnter, eventData);
        public void OnPointerExit(PointerEventData eventData) => Run(EventTriggerType.PointerExit, eventData);
        public void OnPointerDown(PointerEventData eventData) => Run(EventTriggerType.PointerDown, eventData);
        public void OnPointerUp(PointerEventData eventData) => Run(EventTriggerType.PointerUp, eventData);
        public void OnPointerClick(PointerEventData eventData) => Run(EventTriggerType.PointerClick, eventData);
        public void OnBeginDrag(PointerEventData eventData) => Run(EventTriggerType.BeginDrag, eventData);
        public void OnDrag(PointerEventData eventData) => Run(EventTriggerType.Drag, eventData);
        public void OnEndDrag(PointerEventData eventData) => Run(EventTriggerType.EndDrag, eventData);
        public void OnDrop(PointerEventData eventData) => Run(EventTriggerType.Drop, eventData);
        public void OnScroll(PointerEventData eventData) => Run(EventTriggerType.Scroll, eventData);
    }
}

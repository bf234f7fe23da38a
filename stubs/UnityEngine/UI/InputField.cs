// Stand-in for the Unity engine: the legacy uGUI InputField. Focus comes from a click, Select or
// ActivateInputField (taking effect at the end of the frame, as in uGUI); while focused, the text
// typed on the stand-in keyboard is inserted at the caret, Enter ends the edit of a single-line
// field (onSubmit, then onEndEdit), Backspace deletes before the caret and Escape cancels it.
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace UnityEngine.UI
{
    public class InputField : Selectable, IPointerClickHandler, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        /// <summary>
        /// Unity's ContentType also has Autocorrected, DecimalNumber, Alphanumeric, Name,
        /// EmailAddress, Pin and Custom.
        /// </summary>
        public enum ContentType { Standard = 0, IntegerNumber = 2, Password = 7 }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        string _text = "";
        int _caret;
        Text _textComponent;
        Graphic _placeholder;
        bool _allowInput, _shouldActivate, _wasCanceled;
        string _originalText = "";

        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public Color caretColor { get; set; } = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        public Color selectionColor { get; set; } = new Color(168f / 255f, 206f / 255f, 255f / 255f, 192f / 255f);
        public bool isFocused => _allowInput;

        public string text
        {
            get => _text;
            set => SetText(value, true);
        }

        public Text textComponent { get => _textComponent; set { _textComponent = value; UpdateLabel(); } }
        public Graphic placeholder { get => _placeholder; set { _placeholder = value; UpdateLabel(); } }
        public int caretPosition { get => _caret; set => _caret = Mathf.Clamp(value, 0, _text.Length); }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        void SetText(string value, bool notify)
        {
            value ??= "";
            if (value == _text)
                return;
            if (lineType == LineType.SingleLine)
                value = value.Replace("\n", "").Replace("\t", "");
            string accepted = "";
            foreach (char c in value)
                if (Validate(accepted, accepted.Length, c))
                    accepted += c;
            if (characterLimit > 0 && accepted.Length > characterLimit)
                accepted = accepted.Substring(0, characterLimit);
            _text = accepted;
            _caret = Mathf.Clamp(_caret, 0, _text.Length);
            if (notify)
                onValueChanged.Invoke(_text);
            UpdateLabel();
        }

        // Integer fields take digits, and a minus sign only in front.
        bool Validate(string current, int pos, char c)
        {
            if (c == '\0')
                return false;
            if (contentType != ContentType.IntegerNumber)
                return true;
            if (pos == 0 && current.Length > 0 && current[0] == '-')
                return false;
            return (c >= '0' && c <= '9') || (c == '-' && pos == 0);
        }

        void UpdateLabel()
        {
            if (_placeholder != null)
                _placeholder.enabled = string.IsNullOrEmpty(_text);
            if (_textComponent != null)
                _textComponent.text = contentType == ContentType.Password ? new string('*', _text.Length) : _text;
        }

        public void ActivateInputField()
        {
            // Unity also returns when the text component has no font; this stub does not check the
            // font.
            if (_textComponent == null || !IsActive() || !IsInteractable())
                return;
            _shouldActivate = true;
        }

        public void DeactivateInputField()
        {
            if (!_allowInput)
                return;
            _allowInput = false;
            if (_wasCanceled)
                text = _originalText;
            _wasCanceled = false;
            onEndEdit.Invoke(_text);
            UpdateLabel();
        }

        void LateUpdate()
        {
            if (!_shouldActivate)
                return;
            _shouldActivate = false;
            if (_allowInput)
                return;
            EventSystem es = EventSystem.current;
            if (es == null)
                return;
            if (es.currentSelectedGameObject != gameObject)
                es.SetSelectedGameObject(gameObject);
            _allowInput = true;
            _originalText = _text;
            _wasCanceled = false;
            // Unity selects all the text on focus by default, so the first typed character
            // replaces it; this stub has no selection, so typing appends at the end.
            _caret = _text.Length;
        }

        void OnDisable()
        {
            DeactivateInputField();
        }

        internal override void OnSelect() => ActivateInputField();

        internal override void OnDeselect() => DeactivateInputField();

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left)
                ActivateInputField();
        }

        /// <summary>
        /// The drag handlers are empty here; Unity's InputField selects text by dragging.
        /// </summary>
        public void OnBeginDrag(PointerEventData eventData)
        {
        }

        public void OnDrag(PointerEventData eventData)
        {
        }

        public void OnEndDrag(PointerEventData eventData)
        {
        }

        // Called by the EventSystem each frame while this field is selected.
        internal void ProcessKeyboard(Keyboard keyboard)
        {
            if (!_allowInput)
                return;
            // Within one frame keys are taken in a fixed order (Escape, Backspace, typed
            // characters, Enter), not in the order they came; arrow keys, Home, End, Delete, copy
            // and paste are not handled, unlike Unity.
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                _wasCanceled = true;
                DeactivateInputField();
                return;
            }
            if (keyboard[Key.Backspace].wasPressedThisFrame && _caret > 0)
            {
                _text = _text.Remove(_caret - 1, 1);
                _caret--;
                onValueChanged.Invoke(_text);
                UpdateLabel();
            }
            foreach (char c in keyboard.typedThisFrame)
            {
                if ((c == '\n' || c == '\r' || c == '\t') && lineType == LineType.SingleLine)
                    continue;
                if (characterLimit > 0 && _text.Length >= characterLimit)
                    break;
                if (!Validate(_text, _caret, c))
                    continue;
                _text = _text.Insert(_caret, c.ToString());
                _caret++;
                onValueChanged.Invoke(_text);
                UpdateLabel();
            }
            if (keyboard.enterKey.wasPressedThisFrame || keyboard.numpadEnterKey.wasPressedThisFrame)
            {
                if (lineType == LineType.MultiLineNewline)
                {
                    _text = _text.Insert(_caret, "\n");
                    _caret++;
                    onValueChanged.Invoke(_text);
                    UpdateLabel();
                }
                else
                {
                    onSubmit.Invoke(_text);
                    DeactivateInputField();
                }
            }
        }
    }
}
